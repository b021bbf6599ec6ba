// Stand-in for the host program's map library: reads a shapefile's attributes and shapes,
// handing the reading on to NetTopologySuite.IO.Esri.Shapefile.
namespace ThinkGeo.MapSuite.Core
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using NetTopologySuite.Geometries;
    using NetTopologySuite.IO.Esri;
    using NetTopologySuite.IO.Esri.Shapefiles.Readers;

    public enum ReturningColumnsType
    {
        NoColumns,
        AllColumns
    }

    public class FeatureSourceColumn
    {
        public FeatureSourceColumn(string columnName)
        {
            ColumnName = columnName;
        }

        public string ColumnName { get; private set; }
    }

    /// <summary>
    /// A shape kept as well-known text.
    /// </summary>
    public class BaseShape
    {
        private readonly string wellKnownText;

        public BaseShape(string wellKnownText)
        {
            this.wellKnownText = wellKnownText;
        }

        public string GetWellKnownText()
        {
            return wellKnownText;
        }
    }

    /// <summary>
    /// One or more polygons with the rings of the shapefile record.
    /// </summary>
    public class MultipolygonShape : BaseShape
    {
        public MultipolygonShape(string wellKnownText) : base(wellKnownText)
        {
        }
    }

    public class Feature
    {
        public Feature(string id, Geometry geometry, Dictionary<string, string> columnValues)
        {
            Id = id;
            Geometry = geometry;
            ColumnValues = columnValues;
        }

        /// <summary>
        /// The one-based record number as text.
        /// </summary>
        public string Id { get; private set; }

        public Dictionary<string, string> ColumnValues { get; private set; }

        internal Geometry Geometry { get; private set; }

        public BaseShape GetShape()
        {
            if (Geometry is Polygon || Geometry is MultiPolygon)
            {
                return new MultipolygonShape(Geometry.AsText());
            }

            return new BaseShape(Geometry.AsText());
        }
    }

    public class QueryTools
    {
        private readonly ShapeFileFeatureLayer layer;

        internal QueryTools(ShapeFileFeatureLayer layer)
        {
            this.layer = layer;
        }

        public Collection<FeatureSourceColumn> GetColumns()
        {
            return new Collection<FeatureSourceColumn>(layer.ColumnNames.Select(name => new FeatureSourceColumn(name)).ToList());
        }

        public Collection<Feature> GetAllFeatures(ReturningColumnsType returningColumnsType)
        {
            return new Collection<Feature>(layer.Records.Select(record => Select(record, returningColumnsType)).ToList());
        }

        public Feature GetFeatureById(string id, ReturningColumnsType returningColumnsType)
        {
            Feature record = layer.Records.FirstOrDefault(feature => feature.Id == id);
            return record == null ? null : Select(record, returningColumnsType);
        }

        private static Feature Select(Feature record, ReturningColumnsType returningColumnsType)
        {
            var columnValues = returningColumnsType == ReturningColumnsType.AllColumns ? new Dictionary<string, string>(record.ColumnValues) : new Dictionary<string, string>();
            return new Feature(record.Id, record.Geometry, columnValues);
        }
    }

    public class ShapeFileFeatureLayer
    {
        private readonly string shapePathFileName;

        public ShapeFileFeatureLayer(string shapePathFileName)
        {
            this.shapePathFileName = shapePathFileName;
            QueryTools = new QueryTools(this);
        }

        /// <summary>
        /// Kept for the callers; this stand-in reads the records in order and needs no index.
        /// </summary>
        public bool RequireIndex { get; set; }

        public QueryTools QueryTools { get; private set; }

        internal List<string> ColumnNames { get; private set; }

        internal List<Feature> Records { get; private set; }

        public void Open()
        {
            ColumnNames = new List<string>();
            Records = new List<Feature>();
            using (ShapefileReader reader = Shapefile.OpenRead(shapePathFileName))
            {
                ColumnNames.AddRange(reader.Fields.Select(field => field.Name));
                while (reader.Read())
                {
                    var columnValues = reader.Fields.ToDictionary(field => field.Name, field => System.Convert.ToString(field.Value, CultureInfo.InvariantCulture) ?? string.Empty);
                    Records.Add(new Feature((Records.Count + 1).ToString(CultureInfo.InvariantCulture), reader.Geometry.Copy(), columnValues));
                }
            }
        }

        public void Close()
        {
            ColumnNames = null;
            Records = null;
        }
    }
}
