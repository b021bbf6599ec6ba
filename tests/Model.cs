/*
 * Creates a fresh SpatiaLite model database in a temporary folder of its own and opens it for two
 * kinds of use: raw SQL through Sql and Muids, and the helpers through a DataTableContainer. The
 * constructor creates the folder, the database file, the open connection and the table container,
 * in that order. Dispose closes the database and then deletes the folder with all its contents.
 * Removed builds the expected removal lists per table, which tests can compare with the rows that
 * remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataTables;
using LANNOLOR.Amelia.ProjectNodeData.Interface;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using LANNOLOR.Amelia.Tools.SubmodelManager;

namespace SubmodelManager.Tests
{
    /// <summary>
    /// A SpatiaLite model made by DatasourceHelper.CreateDatabase in a folder of its own, open for
    /// plain SQL (the host's part) and for the helpers through a DataTableContainer.
    /// </summary>
    public sealed class Model : IDisposable
    {
        // The tables that the helpers read and that CreateAllTables must make.
        public static readonly string[] SchemaTables =
        {
            "msm_Node", "msm_Link", "msm_Pump", "msm_Weir", "msm_Orifice", "msm_Valve", "msm_CurbInlet", "msm_Catchment",
            "msm_CatchCon", "m_Station", "m_StationCon", "m_Measurement", "msm_BBoundary", "msm_LoadPoint",
            "msm_LoadPointConnection", "m_Selection", "msm_RTCSensor", "msm_RTC", "msm_ADComponentIni", "msm_ADDispersionLocal",
            "msm_LTSJobStart", "msm_LTSRunS", "msm_LTSResultLocal", "msm_ECOLABTemplate", "msm_ECOLABComponent",
            "msm_ECOLABForcing", "msm_ECOLABCoeff", "msm_SWQPollutant", "msm_LID", "m_Domain"
        };

        public Model()
        {
            // A GUID in "N" format, 32 hex digits without dashes, gives each model its own folder,
            // so separate instances never share a database file.
            Folder = Path.Combine(Path.GetTempPath(), "submodel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Selection = new ProjectModuleSelectionData { DBType = DBTypes.SpatiaLite, DBFilePath = Path.Combine(Folder, "model.sqlite") };
            string error;
            Database = (BaseDataSource)DatasourceHelper.CreateDatabase(Selection, 4326, out error);
            Database.OpenDatabase();
            Tables = new DataTableContainer { DataSource = Database };
        }

        public string Folder { get; private set; }
        public ProjectModuleSelectionData Selection { get; private set; }
        public BaseDataSource Database { get; private set; }
        public DataTableContainer Tables { get; private set; }

        public void Sql(string sql)
        {
            Database.Execute(sql);
        }

        public List<string> Muids(string table)
        {
            // Ordinal ordering compares by character code, whatever the culture, so N1, N2 and N10
            // come back as N1, N10, N2.
            return Database.Query("SELECT MUID FROM " + table).Select(row => (string)row[0]).OrderBy(muid => muid, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The removed MUIDs per table from text such as "msm_Node=N1,N2; msm_Link=L1"; every table
        /// that the helpers look up is present.
        /// </summary>
        public static Dictionary<string, List<string>> Removed(string text)
        {
            // Each listed table starts with an empty list, so looking up a table that the text
            // never names gives an empty list rather than a missing key.
            var removed = new[] { "msm_Node", "msm_Link", "msm_Pump", "msm_Weir", "msm_Orifice", "msm_Valve", "msm_CurbInlet", "msm_Catchment", "msm_LoadPoint", "m_Station" }
                .ToDictionary(table => table, table => new List<string>());
            foreach (string part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split('=');
                // For "msm_Node=N1,N2; msm_Link=L1" the second part's name is trimmed to msm_Link,
                // which maps to [L1]. If the text names a table twice, the last list wins.
                removed[pair[0].Trim()] = pair[1].Split(',').Select(muid => muid.Trim()).ToList();
            }
            return removed;
        }

        public void Dispose()
        {
            // The database is closed before the recursive delete because its file sits inside the
            // folder.
            Database.CloseDatabase();
            Directory.Delete(Folder, true);
        }
    }
}
