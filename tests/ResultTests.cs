/*
 * Tests read a tab-separated result table, written by the constructor into a fresh temporary
 * folder, and check how SubmodelManagerHelper lists element ids, extracts node and link series,
 * writes series to a boundary file and names series types. xUnit builds a new instance for each
 * test, so each test gets its own folder and file, and Dispose deletes the folder with its
 * contents. Each header column names quantity, item type, unit, element kind and element id, and
 * link ids carry a -0 suffix and one more field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.Tools.SubmodelManager;
using LANNOLOR.Services.Provider.MIKE;
using LANNOLOR.Services.TimeSeries;
using Xunit;

namespace SubmodelManager.Tests
{
    public sealed class ResultTests : IDisposable
    {
        /// <summary>
        /// Guid format N gives 32 hex digits with no hyphens, so separate runs never share a
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "submodel-" + Guid.NewGuid().ToString("N"));
        private readonly string path;

        // Two nodes and two links at three time steps; only link L1 has a discharge.
        public ResultTests()
        {
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "result.txt");
            // The first line is the header, and each following line holds a time and then one
            // value per header column in the same order.
            File.WriteAllLines(path, new[]
            {
                "Time\tWaterLevel;eumIWaterLevel;eumUmeter;Node;N1\tWaterLevel;eumIWaterLevel;eumUmeter;Node;N2\t" +
                "WaterLevel;eumIWaterLevel;eumUmeter;Link;L1-0;0\tWaterLevel;eumIWaterLevel;eumUmeter;Link;L1-0;10\t" +
                "Discharge;eumIDischarge;eumUm3PerSec;Link;L1-0;5\tWaterLevel;eumIWaterLevel;eumUmeter;Link;L2-0;0",
                "2026-06-01T00:00:00\t1.5\t2.5\t3.5\t4.5\t0.25\t5.5",
                "2026-06-01T00:05:00\t1.6\t2.6\t3.6\t4.6\t0.5\t5.6",
                "2026-06-01T00:10:00\t1.7\t2.7\t3.7\t4.7\t0.75\t5.7"
            });
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void GetNodeIdsAndGetLinkIdsListTheElements()
        {
            // Ids come in column order, each once: L1 has three columns but is listed once,
            // without its -0 suffix.
            Assert.Equal(new[] { "N1", "N2" }, SubmodelManagerHelper.GetNodeIds(path));
            Assert.Equal(new[] { "L1", "L2" }, SubmodelManagerHelper.GetLinkIds(path));
        }

        [Fact]
        public void GetNodeTsDataGivesTheWaterLevelOfEachKnownNode()
        {
            // N9 has no column in the file and so gets no entry at all.
            var series = SubmodelManagerHelper.GetNodeTsData(path, new List<string> { "N2", "N9" });
            var n2 = Assert.Single(series).Value;
            Assert.Equal("N2", series.Keys.Single());
            // These are the values of the second data column, the N2 water level.
            Assert.Equal(new[] { 2.5, 2.6, 2.7 }, n2.Data.Values);
            Assert.Equal(new DateTime(2026, 6, 1, 0, 10, 0), n2.Data.DateTimes[2]);
            Assert.Equal("eumIWaterLevel", n2.Metadata["ItemType"]);
        }

        [Fact]
        public void GetLinkTsDataGivesTheFirstWaterLevelOfLinksWithADischarge()
        {
            // L2 has a water level but no discharge column, so it is skipped; L1 yields its first
            // water level column, the one ending in ;0 with 3.5, not the one ending in ;10.
            var series = SubmodelManagerHelper.GetLinkTsData(path, new List<string> { "L1", "L2" });
            Assert.Equal("L1", series.Keys.Single());
            Assert.Equal(new[] { 3.5, 3.6, 3.7 }, series["L1"].Data.Values);
            Assert.Equal("eumIWaterLevel", series["L1"].Metadata["ItemType"]);
        }

        [Fact]
        public void WriteTsDataWritesEachSeriesUnderItsItemName()
        {
            var series = SubmodelManagerHelper.GetNodeTsData(path, new List<string> { "N1" });
            // Adds the discharge series read straight from the repository under the key L1.
            series.Add("L1", new Res1DTimeSeriesRepository(path).Get("Discharge;eumIDischarge;eumUm3PerSec;Link;L1-0;5").Single());
            string file = Path.Combine(folder, "boundary.dfs0");
            SubmodelManagerHelper.WriteTsData(file, series);

            string[] lines = File.ReadAllLines(file);
            // Each series is written as a block that opens with its name, unit and quantity, and
            // the name is WL_ or Q_ followed by the dictionary key.
            Assert.Equal(new[] { "Name\tWL_N1", "Unit\teumUmeter", "Quantity\tWaterLevel" }, lines.Take(3));
            Assert.Contains("ModelApplication\tSubmodel manager", lines);
            Assert.Contains("TimeAxisType\tNonEquidistantCalendar", lines);
            Assert.Contains("2026-06-01T00:10:00\t1.7", lines);
            var discharge = lines.SkipWhile(line => line != "Name\tQ_L1").ToList();
            Assert.Equal("Unit\teumUm3PerSec", discharge[1]);
            // The discharge block, written last, ends with its three time rows and then an empty
            // line.
            Assert.Equal(new[] { "2026-06-01T00:00:00\t0.25", "2026-06-01T00:05:00\t0.5", "2026-06-01T00:10:00\t0.75", "" }, discharge.Skip(discharge.Count - 4));

            string none = Path.Combine(folder, "none.dfs0");
            // An empty dictionary produces no file.
            SubmodelManagerHelper.WriteTsData(none, new Dictionary<string, TimeSeries<string, double>>());
            Assert.False(File.Exists(none));
        }

        [Fact]
        public void GetTsDataTypeNameGivesReadableNames()
        {
            // Enum names are split into spaced words, so WaterLevel reads as Water Level.
            Assert.Equal("Water Level", SubmodelManagerHelper.GetTsDataTypeName(TsType.WaterLevel));
            Assert.Equal("Discharge", SubmodelManagerHelper.GetTsDataTypeName(TsType.Discharge));
        }
    }
}
