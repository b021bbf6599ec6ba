/*
 * Tests write a polygon shapefile with NetTopologySuite into a fresh temporary folder and check
 * that DatasourceHelper reads its attribute rows and its polygons back. The constructor builds two
 * multipolygons from WKT, the first with a hole and the second of two parts, each with a NAME and
 * a PERSONS field. Dispose removes the folder after each test.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.Tools.SubmodelManager;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace SubmodelManager.Tests
{
    public sealed class ShapefileTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "submodel-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The source geometries are kept so that the shapes read back can be compared with them.
        /// </summary>
        private readonly Geometry[] polygons;
        private readonly string path;

        // Writes two polygon records, the second of two parts, with a text and a number field.
        public ShapefileTests()
        {
            Directory.CreateDirectory(folder);
            var reader = new WKTReader();
            polygons = new[]
            {
                reader.Read("MULTIPOLYGON (((0 0, 0 10, 10 10, 10 0, 0 0), (2 2, 4 2, 4 4, 2 4, 2 2)))"),
                reader.Read("MULTIPOLYGON (((20 0, 20 5, 25 5, 25 0, 20 0)), ((30 0, 30 5, 35 5, 35 0, 30 0)))")
            };
            path = Path.Combine(folder, "catchments.shp");
            Shapefile.WriteAllFeatures(new[]
            {
                new Feature(polygons[0], new AttributesTable { { "NAME", "North" }, { "PERSONS", 120 } }),
                new Feature(polygons[1], new AttributesTable { { "NAME", "South" }, { "PERSONS", 75 } })
            }, path);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void GetAllFeatureDataGivesARowPerRecord()
        {
            var table = DatasourceHelper.GetAllFeatureData(path);
            // An ID column comes first, ahead of the shapefile's own fields in their written
            // order.
            Assert.Equal(new[] { "ID", "NAME", "PERSONS" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            // Every cell is a string, including the numeric PERSONS value, and the ID counts
            // records from 1.
            Assert.Equal(new object[] { "1", "North", "120" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "2", "South", "75" }, table.Rows[1].ItemArray);

            // A shapefile column named ID takes the place of the feature id.
            string withIds = Path.Combine(folder, "ids.shp");
            Shapefile.WriteAllFeatures(new[] { new Feature(polygons[0], new AttributesTable { { "ID", 101 }, { "NAME", "North" } }) }, withIds);
            table = DatasourceHelper.GetAllFeatureData(withIds);
            Assert.Equal(new object[] { "101", "North" }, table.Rows[0].ItemArray);
        }

        [Fact]
        public void GetPolygonShapeGivesThePolygonsOfARecord()
        {
            var reader = new WKTReader();
            for (int record = 0; record < polygons.Length; record++)
            {
                /// <summary>
                /// Records are indexed from 0 here; the result goes through WKT and is read again,
                /// so that plain geometries can be compared.
                /// </summary>
                Geometry shape = reader.Read(DatasourceHelper.GetPolygonShape(path, record).GetWellKnownText());
                Assert.Equal(polygons[record].NumGeometries, shape.NumGeometries);
                Assert.Equal(polygons[record].NumPoints, shape.NumPoints);
                /// <summary>
                /// Topological equality accepts the same shape even if ring start points or
                /// orientation differ, while the counts catch lost parts or holes.
                /// </summary>
                Assert.True(shape.EqualsTopologically(polygons[record]));
            }

            string points = Path.Combine(folder, "points.shp");
            Shapefile.WriteAllFeatures(new[] { new Feature(new Point(1, 2), new AttributesTable { { "NAME", "P" } }) }, points);
            // A shapefile of points yields null instead of a polygon.
            Assert.Null(DatasourceHelper.GetPolygonShape(points, 0));
        }
    }
}
