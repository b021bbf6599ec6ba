/*
 * Tests how SubmodelManagerHelper reads a pipe network from a Model's tables: which links open or
 * close the network, which nodes lie at its ends, and which submodel boundaries it proposes to
 * keep or drop. Each test fills a fresh Model through SQL inserts, calls the helper, and compares
 * the ordered results. The Model is disposed when its using block ends.
 */
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Services.DataTables;
using LANNOLOR.Amelia.Tools.SubmodelManager;
using Xunit;

namespace SubmodelManager.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void EndNodesFindsTheEndsOfANetworkWithAPumpBesideItsLinks()
        {
            using (var model = new Model())
            {
                // A -L1-> B -L2-> C -L3-> D -P1(pump)-> E, F -L4-> B, C -L5-> G; L6 joins no nodes of the model.
                model.Sql("INSERT INTO msm_Node (MUID) VALUES ('A'), ('B'), ('C'), ('D'), ('E'), ('F'), ('G')");
                model.Sql("INSERT INTO msm_Link (MUID, _FromNodeID, _ToNodeID) VALUES ('L1', 'A', 'B'), ('L2', 'B', 'C'), ('L3', 'C', 'D'), ('L4', 'F', 'B'), ('L5', 'C', 'G'), ('L6', 'X', 'Y')");
                model.Sql("INSERT INTO msm_Pump (MUID, _FromNodeID, _ToNodeID) VALUES ('P1', 'D', 'E')");

                // L1 and L4 start at A and F, which no link or pump enters, so they are the
                // upstream ends; L2 and L3 start at nodes that other links enter.
                Assert.Equal(new[] { "L1", "L4" }, SubmodelManagerHelper.GetEndEdges(model.Tables, SubmodelManagerHelper.LinkNodeType.From));
                // L3 ends at D, which pump P1 leaves, so the pump counts as onward flow there and
                // only L5, ending at G, is a downstream end; L6 between X and Y appears in neither
                // list.
                Assert.Equal(new[] { "L5" }, SubmodelManagerHelper.GetEndEdges(model.Tables, SubmodelManagerHelper.LinkNodeType.To));

                List<string> upstreamEdges, upstreamNodes, downstreamNodes;
                // Called with true, EndNodes fills three out lists, and upstreamNodes holds the
                // from node of each upstream link at the same position.
                SubmodelManagerHelper.EndNodes(model.Tables, true, out upstreamEdges, out upstreamNodes, out downstreamNodes);
                Assert.Equal(new[] { "L1", "L4" }, upstreamEdges);
                Assert.Equal(new[] { "A", "F" }, upstreamNodes);
                Assert.Equal(new[] { "G" }, downstreamNodes);
            }
        }

        [Fact]
        public void BoundaryCandidatesProposeSubBoundariesThatAreNoLongerEnds()
        {
            using (var model = new Model())
            {
                model.Sql("INSERT INTO msm_Node (MUID) VALUES ('N1'), ('N2'), ('N3'), ('N4'), ('N5')");
                model.Sql("INSERT INTO msm_Link (MUID, _FromNodeID, _ToNodeID) VALUES ('L1', 'N1', 'N2'), ('L2', 'N2', 'N3'), ('L3', 'N3', 'N4'), ('L4', 'N4', 'N5')");
                // Type 9 and type 12 rows sit at both ends of the chain N1 to N5 and one or two
                // nodes in from them; Old shares node N3 and type 9 with Sub_Up3.
                model.Sql("INSERT INTO msm_BBoundary (MUID, TypeNo, NodeID) VALUES ('Sub_Up1', 9, 'N1'), ('Sub_Up2', 9, 'N2'), ('Sub_Up3', 9, 'N3'), ('Sub_Down5', 12, 'N5'), ('Sub_Down4', 12, 'N4'), ('Sub_Down2', 12, 'N2'), ('Sub_Other', 1, 'N3'), ('Old', 9, 'N3')");
                model.Sql("INSERT INTO m_Domain (MUID, TableName, FieldName, Code, Description) VALUES ('D9', 'msm_BBoundary', 'TypeNo', 9, 'Inflow level'), ('D12', 'msm_BBoundary', 'TypeNo', 12, 'Outlet level')");

                // Only the Sub_ rows come back as candidates, keyed here by MUID; Old is left out.
                var candidates = SubmodelManagerHelper.GetBoundaryCandidateses(model.Selection, new DataTableContainer()).ToDictionary(c => c.Muid);
                Assert.Equal(new[] { "Sub_Down2", "Sub_Down4", "Sub_Down5", "Sub_Other", "Sub_Up1", "Sub_Up2", "Sub_Up3" }, candidates.Keys.OrderBy(k => k));
                // Only Sub_Up3 and Sub_Down2 are flagged for removal, while Sub_Up2 and Sub_Down4,
                // one node in from their ends, stay unflagged.
                Assert.Equal(new[] { "Sub_Down2", "Sub_Up3" }, candidates.Values.Where(c => c.Remove).Select(c => c.Muid).OrderBy(k => k));
                // Type is the m_Domain description whose table, field and code match the row; code
                // 1 has no domain row, so Sub_Other gets an empty string.
                Assert.Equal("Inflow level", candidates["Sub_Up3"].Type);
                Assert.Equal("Outlet level", candidates["Sub_Down5"].Type);
                Assert.Equal(string.Empty, candidates["Sub_Other"].Type);

                // Only the named rows are deleted, so Old and the unflagged candidates remain.
                SubmodelManagerHelper.RemoveBoundariesFromMergedModel(model.Selection, new[] { "Sub_Down2", "Sub_Up3" }, new DataTableContainer());
                Assert.Equal(new[] { "Old", "Sub_Down4", "Sub_Down5", "Sub_Other", "Sub_Up1", "Sub_Up2" }, model.Muids("msm_BBoundary"));
            }
        }
    }
}
