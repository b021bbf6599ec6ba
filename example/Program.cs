using System;
using System.Collections.Generic;
using System.IO;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataTables;
using LANNOLOR.Amelia.ProjectNodeData.Interface;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using LANNOLOR.Amelia.Tools.SubmodelManager;

namespace Example
{
    /// <summary>
    /// Creates a small SpatiaLite model in the given folder, then prints its name, its end nodes
    /// and the Sub_ boundaries that the submodel manager proposes to remove.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var selection = new ProjectModuleSelectionData { DBType = DBTypes.SpatiaLite, DBFilePath = Path.Combine(args[0], "model") };
            string error;
            var database = DatasourceHelper.Validate(selection, out error) ? (BaseDataSource)DatasourceHelper.CreateDatabase(selection, 4326, out error) : null;
            if (database == null)
            {
                Console.WriteLine(error);
                return 1;
            }

            // The host's part: a network N1 -> N2 -> N3 -> N4 with branches N5 -> N2 and N3 -> N7,
            // a pump from N4 to N6, and a Sub_ water-level boundary at N3.
            database.OpenDatabase();
            database.Execute("INSERT INTO msm_Node (MUID) VALUES ('N1'), ('N2'), ('N3'), ('N4'), ('N5'), ('N6'), ('N7')");
            database.Execute("INSERT INTO msm_Link (MUID, _FromNodeID, _ToNodeID) VALUES ('L1', 'N1', 'N2'), ('L2', 'N2', 'N3'), ('L3', 'N3', 'N4'), ('L4', 'N5', 'N2'), ('L5', 'N3', 'N7')");
            database.Execute("INSERT INTO msm_Pump (MUID, _FromNodeID, _ToNodeID) VALUES ('P1', 'N4', 'N6')");
            database.Execute("INSERT INTO msm_BBoundary (MUID, TypeNo, NodeID) VALUES ('Sub_N3', 9, 'N3')");
            database.Execute("INSERT INTO m_Domain (MUID, TableName, FieldName, Code, Description) VALUES ('D9', 'msm_BBoundary', 'TypeNo', 9, 'Water level')");

            var tables = new DataTableContainer { DataSource = database };
            List<string> upstreamEdges, upstreamNodes, downstreamNodes;
            SubmodelManagerHelper.EndNodes(tables, false, out upstreamEdges, out upstreamNodes, out downstreamNodes);
            database.CloseDatabase();

            Console.WriteLine("Database: " + selection.GetDatabaseName());
            Console.WriteLine("Upstream end edges: " + string.Join(", ", upstreamEdges));
            Console.WriteLine("Upstream end nodes: " + string.Join(", ", upstreamNodes));
            Console.WriteLine("Downstream end nodes: " + string.Join(", ", downstreamNodes));
            foreach (var candidate in SubmodelManagerHelper.GetBoundaryCandidateses(selection, tables))
            {
                Console.WriteLine(string.Format("Boundary {0} ({1}): remove {2}", candidate.Muid, candidate.Type, candidate.Remove));
            }

            return 0;
        }
    }
}
