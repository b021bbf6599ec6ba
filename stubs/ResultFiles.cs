// Stand-in for the host program's result-file and time-series-file libraries. No served package
// reads those binary formats, so this one reads and writes plain text: a result file is
// tab-separated, its first line "Time" and a column id per series
// (Quantity;Item;Unit;Node;NodeId or Quantity;Item;Unit;Link;LinkFeatureId;Chainage), then a line
// per time step with its ISO time and values. README.md shows both layouts.
namespace LANNOLOR.Generic.MikeZero
{
    using System.Text.RegularExpressions;

    public enum eumItem
    {
        eumIWaterLevel,
        eumIDischarge
    }

    public enum eumUnit
    {
        eumUmeter,
        eumUm3PerSec
    }

    public class eumQuantity
    {
        public eumQuantity(eumItem item, eumUnit unit)
        {
            Item = item;
            Unit = unit;
        }

        public eumItem Item { get; private set; }
        public eumUnit Unit { get; private set; }
    }

    public static class eumUtil
    {
        /// <summary>
        /// The readable name of an item: eumIWaterLevel gives "Water Level".
        /// </summary>
        public static string Description(eumItem item)
        {
            return Regex.Replace(item.ToString().Substring("eumI".Length), "(?<=[a-z])(?=[A-Z])", " ");
        }
    }
}

namespace LANNOLOR.Generic.MikeZero.DFS
{
    public enum TimeAxisType
    {
        NonEquidistantCalendar
    }
}

namespace LANNOLOR.Services
{
    using LANNOLOR.Generic.MikeZero;

    public interface IQuantity
    {
        string Id { get; }

        eumQuantity EumQuantity { get; }
    }
}

namespace LANNOLOR.Mike1D.Generic
{
    using LANNOLOR.Generic.MikeZero;
    using LANNOLOR.Services;

    internal class Quantity : IQuantity
    {
        public string Id { get; set; }
        public eumQuantity EumQuantity { get; set; }
    }
}

namespace LANNOLOR.Services.MultipleFiles
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The columns of a plain-text result file.
    /// </summary>
    internal class ResultFile
    {
        public ResultFile(string fileName)
        {
            string[][] lines = File.ReadAllLines(fileName).Where(line => line.Length > 0).Select(line => line.Split('\t')).ToArray();
            Ids = lines[0].Skip(1).ToList();
            Times = lines.Skip(1).Select(line => DateTime.Parse(line[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)).ToList();
            Values = Ids.Select((id, column) => lines.Skip(1).Select(line => double.Parse(line[column + 1], CultureInfo.InvariantCulture)).ToList()).ToList();
        }

        public List<string> Ids { get; private set; }
        public List<DateTime> Times { get; private set; }
        public List<List<double>> Values { get; private set; }
    }
}

namespace LANNOLOR.Services.GIS
{
    using System.Collections.Generic;

    public class Feature
    {
        public Dictionary<string, object> AttributeValues { get; } = new Dictionary<string, object>();
    }

    public class FeatureCollection
    {
        public List<Feature> Features { get; } = new List<Feature>();
    }
}

namespace LANNOLOR.Services.TimeSeries
{
    using System;
    using System.Collections.Generic;

    public class TimeSeriesData<TValue>
    {
        public List<DateTime> DateTimes { get; } = new List<DateTime>();
        public List<TValue> Values { get; } = new List<TValue>();
    }

    public class TimeSeries<TKey, TValue>
    {
        /// <summary>
        /// description is not kept by this stand-in.
        /// </summary>
        public TimeSeries(TKey id, string name, string description, TimeSeriesData<TValue> data)
        {
            Id = id;
            Name = name;
            Data = data;
        }

        public TKey Id { get; private set; }
        public string Name { get; private set; }
        public TimeSeriesData<TValue> Data { get; private set; }
        public string Unit { get; set; }
        public string Quantity { get; set; }
        public string DataType { get; set; }
        public IDictionary<object, object> Metadata { get; } = new Dictionary<object, object>();
    }

    /// <summary>
    /// Metadata keys of a time-series file.
    /// </summary>
    public static class MetadataFileInfo
    {
        public const string ModelApplication = "ModelApplication";
        public const string ModelType = "ModelType";
        public const string StatType = "StatType";
        public const string FileType = "FileType";
        public const string DataValueType = "DataValueType";
        public const string TimeAxisType = "TimeAxisType";
    }
}

namespace LANNOLOR.Services.Provider.MIKE
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using LANNOLOR.Generic.MikeZero;
    using LANNOLOR.Mike1D.Generic;
    using LANNOLOR.Services.GIS;
    using LANNOLOR.Services.MultipleFiles;
    using LANNOLOR.Services.TimeSeries;

    public class Res1DGisRepository
    {
        private readonly ResultFile file;

        public Res1DGisRepository(string fileName)
        {
            file = new ResultFile(fileName);
        }

        /// <summary>
        /// The kinds of element in the file: Node, Link.
        /// </summary>
        public List<string> GetIds()
        {
            return file.Ids.Select(id => id.Split(';')[3]).Distinct().ToList();
        }

        /// <summary>
        /// One collection with a feature per element of that kind, holding its id and quantities.
        /// </summary>
        public List<FeatureCollection> Get(string kind)
        {
            var collection = new FeatureCollection();
            foreach (var element in file.Ids.Select(id => id.Split(';')).Where(parts => parts[3] == kind).GroupBy(parts => parts[4]))
            {
                var feature = new Feature();
                feature.AttributeValues["ID"] = element.Key;
                feature.AttributeValues["Quantities"] = element.DistinctBy(parts => string.Join(";", parts.Take(3)))
                    .Select(parts => (IQuantity)new Quantity { Id = parts[0], EumQuantity = new eumQuantity(Enum.Parse<eumItem>(parts[1]), Enum.Parse<eumUnit>(parts[2])) }).ToArray();
                collection.Features.Add(feature);
            }
            return new List<FeatureCollection> { collection };
        }
    }

    public class Res1DTimeSeriesRepository
    {
        private readonly ResultFile file;

        public Res1DTimeSeriesRepository(string fileName)
        {
            file = new ResultFile(fileName);
        }

        public List<string> GetIds()
        {
            return file.Ids;
        }

        /// <summary>
        /// The series of that column id, or none when the file lacks it.
        /// </summary>
        public List<TimeSeries<string, double>> Get(string id)
        {
            var found = new List<TimeSeries<string, double>>();
            int column = file.Ids.IndexOf(id);
            if (column >= 0)
            {
                var data = new TimeSeriesData<double>();
                data.DateTimes.AddRange(file.Times);
                data.Values.AddRange(file.Values[column]);
                string[] parts = id.Split(';');
                var series = new TimeSeries<string, double>(id, id, null, data) { Quantity = parts[0], Unit = parts[2] };
                series.Metadata["ItemType"] = parts[1];
                found.Add(series);
            }
            return found;
        }
    }
}

namespace LANNOLOR.Generic.MikeZero.DFS.dfs123
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using LANNOLOR.Services.TimeSeries;

    public static class Dfs0File
    {
        /// <summary>
        /// Writes the series as plain text: per series its name, unit, quantity, data type and
        /// metadata, a line each as key, tab, value; then a line per time step; a blank line last.
        /// </summary>
        public static void WriteToDfs0File(this IEnumerable<TimeSeries<string, double>> timeSeriesList, string fileName)
        {
            using (var writer = new StreamWriter(fileName))
            {
                foreach (TimeSeries<string, double> series in timeSeriesList)
                {
                    writer.WriteLine("Name\t" + series.Name);
                    writer.WriteLine("Unit\t" + series.Unit);
                    writer.WriteLine("Quantity\t" + series.Quantity);
                    writer.WriteLine("DataType\t" + series.DataType);
                    foreach (var pair in series.Metadata)
                    {
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}", pair.Key, pair.Value));
                    }

                    for (int i = 0; i < series.Data.DateTimes.Count; i++)
                    {
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:s}\t{1}", series.Data.DateTimes[i], series.Data.Values[i]));
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
