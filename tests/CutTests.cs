/*
 * Unit tests for the cut step of SubmodelManagerHelper. Each test fills tables of a fresh Model
 * through SQL inserts and builds the removed ids per table with Model.Removed. It then calls one
 * helper method and asserts on the MUIDs left in the table or on the rows returned. The Remove
 * methods delete rows tied to removed elements or removed selections from the table passed in. The
 * Keep methods return rows that kept elements still need, such as end nodes or stations. Calls can
 * share state: RemoveStations adds to the removed set that RemoveMeasurements reads, and the
 * ECOLAB loop handles templates before the tables that point to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Amelia.Tools.SubmodelManager;
using Xunit;

namespace SubmodelManager.Tests
{
    /// <summary>
    /// Removing the items tied to removed elements, and keeping what kept elements need.
    /// </summary>
    public class CutTests
    {
        /// <summary>
        /// Selection names treated as removed. Rows whose list or location names "Gone" are
        /// expected to go, while rows naming "Kept" stay.
        /// </summary>
        private static readonly List<string> RemovedSelections = new List<string> { "Gone" };

        [Fact]
        public void RemoveSelectionItemsDeletesItemsOfRemovedElementsAndTheirConnections()
        {
            using (var model = new Model())
            {
                // LPC2 hangs on LP2, which stays, so row 7 that selects it is expected to survive.
                model.Sql("INSERT INTO msm_LoadPointConnection (MUID, LoadPointId) VALUES ('LPC1', 'LP1'), ('LPC2', 'LP2')");
                model.Sql("INSERT INTO m_StationCon (MUID, StationId) VALUES ('SC1', 'ST1')");
                model.Sql("INSERT INTO msm_CatchCon (MUID, CatchID) VALUES ('CC1', 'C1')");
                // Rows 1 and 6 point at removed node N1, and row 8 at removed load point LP1,
                // directly. Rows 3, 4 and 5 point at connection rows whose LoadPointId, StationId
                // or CatchID is a removed id, so these links must be followed as well.
                model.Sql("INSERT INTO m_Selection (MUID, SelectionID, TableName, ItemMUID) VALUES ('1', 'Nodes', 'msm_Node', 'N1'), ('2', 'Nodes', 'msm_Node', 'N2'), " +
                    "('3', 'Points', 'msm_LoadPointConnection', 'LPC1'), ('4', 'Stations', 'm_StationCon', 'SC1'), ('5', 'Catchments', 'msm_CatchCon', 'CC1'), " +
                    "('6', 'Mixed', 'msm_Node', 'N1'), ('7', 'Mixed', 'msm_LoadPointConnection', 'LPC2'), ('8', 'Loads', 'msm_LoadPoint', 'LP1')");

                List<string> removedSelections;
                // removedSelections names only selections left with no items. Nodes keeps row 2
                // and Mixed keeps row 7, so neither is reported even though both lost rows.
                SubmodelManagerHelper.RemoveSelectionItems(model.Tables["m_Selection"], Model.Removed("msm_Node=N1; msm_LoadPoint=LP1; m_Station=ST1; msm_Catchment=C1"), out removedSelections);
                Assert.Equal(new[] { "Catchments", "Loads", "Points", "Stations" }, removedSelections.OrderBy(s => s));
                Assert.Equal(new[] { "2", "7" }, model.Muids("m_Selection"));
            }
        }

        [Fact]
        public void RemoveRtcSensorsDeletesSensorsOnRemovedElements()
        {
            using (var model = new Model())
            {
                // Each sensor column is matched against the removed ids of its own element type.
                // S8 has N1 in LinkLocationID, and N1 is no removed link, so S8 stays. S7 goes
                // because one of its columns matches.
                model.Sql("INSERT INTO msm_RTCSensor (MUID, NodeLocationID, LinkLocationID, WeirLocationID, OrificeLocationID, ValveLocationID, PumpLocationID) VALUES " +
                    "('S1', 'N1', NULL, NULL, NULL, NULL, NULL), ('S2', NULL, 'L1', NULL, NULL, NULL, NULL), ('S3', NULL, NULL, 'W1', NULL, NULL, NULL), " +
                    "('S4', NULL, NULL, NULL, 'O1', NULL, NULL), ('S5', NULL, NULL, NULL, NULL, 'V1', NULL), ('S6', NULL, NULL, NULL, NULL, NULL, 'P1'), " +
                    "('S7', 'N1', 'L1', NULL, NULL, NULL, NULL), ('S8', 'N2', 'N1', NULL, NULL, NULL, NULL)");

                SubmodelManagerHelper.RemoveRtcSensors(model.Tables["msm_RTCSensor"], Model.Removed("msm_Node=N1; msm_Link=L1; msm_Weir=W1; msm_Orifice=O1; msm_Valve=V1; msm_Pump=P1"));
                Assert.Equal(new[] { "S8" }, model.Muids("msm_RTCSensor"));
            }
        }

        [Fact]
        public void RemoveRtcDeletesControlsOfRemovedStructures()
        {
            using (var model = new Model())
            {
                // OrificeWeirID and OrifriceGateID are both matched against removed msm_Orifice
                // ids, so R4 and R5 go. R6 holds removed pump P1 in its WeirID column and is kept,
                // because P1 is no removed weir.
                model.Sql("INSERT INTO msm_RTC (MUID, PumpID, WeirID, ValveID, OrificeWeirID, OrifriceGateID) VALUES ('R1', 'P1', NULL, NULL, NULL, NULL), " +
                    "('R2', NULL, 'W1', NULL, NULL, NULL), ('R3', NULL, NULL, 'V1', NULL, NULL), ('R4', NULL, NULL, NULL, 'O1', NULL), ('R5', NULL, NULL, NULL, NULL, 'O1'), " +
                    "('R6', 'P2', 'P1', NULL, NULL, NULL)");

                SubmodelManagerHelper.RemoveRtc(model.Tables["msm_RTC"], Model.Removed("msm_Weir=W1; msm_Orifice=O1; msm_Valve=V1; msm_Pump=P1"));
                Assert.Equal(new[] { "R6" }, model.Muids("msm_RTC"));
            }
        }

        [Fact]
        public void RemoveBoundariesDeletesBoundariesOnRemovedElementsAndSelections()
        {
            using (var model = new Model())
            {
                // B4 goes because its ListName is a removed selection. B5 names a selection that
                // stays, and B6 points only at elements that stay.
                model.Sql("INSERT INTO msm_BBoundary (MUID, CatchID, NodeID, LinkID, ListName) VALUES ('B1', 'C1', NULL, NULL, NULL), ('B2', NULL, 'N1', NULL, NULL), " +
                    "('B3', NULL, NULL, 'L1', NULL), ('B4', NULL, NULL, NULL, 'Gone'), ('B5', NULL, NULL, NULL, 'Kept'), ('B6', NULL, 'N2', 'L2', NULL)");

                SubmodelManagerHelper.RemoveBoundaries(model.Tables["msm_BBoundary"], Model.Removed("msm_Catchment=C1; msm_Node=N1; msm_Link=L1"), RemovedSelections);
                Assert.Equal(new[] { "B5", "B6" }, model.Muids("msm_BBoundary"));
            }
        }

        [Fact]
        public void RemoveLoadPointsDeletesLoadPointsOnRemovedNodesAndLinks()
        {
            using (var model = new Model())
            {
                model.Sql("INSERT INTO msm_LoadPoint (MUID, NodeId, LinkId) VALUES ('LP1', 'N1', NULL), ('LP2', NULL, 'L1'), ('LP3', 'N2', 'L2')");

                // LP1 matches on NodeId and LP2 on LinkId, while LP3 has kept ids in both columns.
                SubmodelManagerHelper.RemoveLoadPoints(model.Tables["msm_LoadPoint"], Model.Removed("msm_Node=N1; msm_Link=L1"));
                Assert.Equal(new[] { "LP3" }, model.Muids("msm_LoadPoint"));
            }
        }

        [Fact]
        public void RemoveStationsThenMeasurementsDeletesByLocationTypeAndStation()
        {
            using (var model = new Model())
            {
                // In this data, LocationType 1 to 6 pair with node, link, pump, weir, orifice and
                // valve ids. ST7 holds removed node N1 under type 2, so N1 is read as a link id
                // and ST7 stays.
                model.Sql("INSERT INTO m_Station (MUID, LocationType, LocationID) VALUES ('ST1', 1, 'N1'), ('ST2', 2, 'L1'), ('ST3', 3, 'P1'), ('ST4', 4, 'W1'), " +
                    "('ST5', 5, 'O1'), ('ST6', 6, 'V1'), ('ST7', 2, 'N1'), ('ST8', 1, 'N2')");
                // M0 points at ST0, which has no m_Station row and is removed only through the
                // removed set.
                model.Sql("INSERT INTO m_Measurement (MUID, MeasurementStationID) VALUES ('M0', 'ST0'), ('M1', 'ST1'), ('M6', 'ST6'), ('M8', 'ST8')");
                var removed = Model.Removed("msm_Node=N1; msm_Link=L1; msm_Pump=P1; msm_Weir=W1; msm_Orifice=O1; msm_Valve=V1; m_Station=ST0");

                // RemoveStations writes the ids it deletes into removed["m_Station"], next to the
                // ST0 already there; the next assertion checks this.
                SubmodelManagerHelper.RemoveStations(model.Tables["m_Station"], removed);
                Assert.Equal(new[] { "ST7", "ST8" }, model.Muids("m_Station"));
                Assert.Equal(new[] { "ST0", "ST1", "ST2", "ST3", "ST4", "ST5", "ST6" }, removed["m_Station"].OrderBy(s => s));

                // Must run after RemoveStations. M1 and M6 go only because ST1 and ST6 were added
                // to the removed set above.
                SubmodelManagerHelper.RemoveMeasurements(model.Tables["m_Measurement"], removed);
                Assert.Equal(new[] { "M8" }, model.Muids("m_Measurement"));
            }
        }

        [Fact]
        public void RemoveAdItemsDeletesByConnectionType()
        {
            using (var model = new Model())
            {
                // In msm_ADComponentIni, ConnectionTypeNo 2 is matched on NodeID alone and 3 on
                // NodeListFile alone. A3 (type 3) stays despite removed node N1, and A4 (type 2)
                // stays despite list Gone.
                model.Sql("INSERT INTO msm_ADComponentIni (MUID, ConnectionTypeNo, NodeID, NodeListFile) VALUES ('A1', 2, 'N1', NULL), ('A2', 3, NULL, 'Gone'), ('A3', 3, 'N1', 'Kept'), ('A4', 2, 'N2', 'Gone')");
                // In msm_ADDispersionLocal the numbers shift: 1 is matched on LinkID and 2 on
                // LinkListFile. D3 with type 2 therefore stays, although L1 is removed.
                model.Sql("INSERT INTO msm_ADDispersionLocal (MUID, ConnectionTypeNo, LinkID, LinkListFile) VALUES ('D1', 1, 'L1', NULL), ('D2', 2, NULL, 'Gone'), ('D3', 2, 'L1', 'Kept')");
                var removed = Model.Removed("msm_Node=N1; msm_Link=L1");

                SubmodelManagerHelper.RemoveAdItems(model.Tables["msm_ADComponentIni"], removed, RemovedSelections);
                SubmodelManagerHelper.RemoveAdItems(model.Tables["msm_ADDispersionLocal"], removed, RemovedSelections);
                Assert.Equal(new[] { "A3", "A4" }, model.Muids("msm_ADComponentIni"));
                Assert.Equal(new[] { "D3" }, model.Muids("msm_ADDispersionLocal"));
            }
        }

        [Fact]
        public void RemoveLtsItemsDeletesByLocationAndElementType()
        {
            using (var model = new Model())
            {
                // LocationNo 3 reads LocationID as a node and 2 as a selection name. J3 holds N1
                // under type 2 and stays, and J4 holds kept node N2.
                model.Sql("INSERT INTO msm_LTSJobStart (MUID, LocationNo, LocationID) VALUES ('J1', 3, 'N1'), ('J2', 2, 'Gone'), ('J3', 2, 'N1'), ('J4', 3, 'N2')");
                // R3 stays because Gone, read under LocationNo 3, is no removed node.
                model.Sql("INSERT INTO msm_LTSRunS (MUID, LocationNo, LocationID) VALUES ('R1', 3, 'N1'), ('R2', 2, 'Gone'), ('R3', 3, 'Gone')");
                // With StatLocationNo 3, ElementTypeNo 1 means node and 2 means link; with
                // StatLocationNo 2 the id is a selection for either type. E5 holds removed link L1
                // as a node and E6 holds removed node N1 as a link, so both stay.
                model.Sql("INSERT INTO msm_LTSResultLocal (MUID, ElementTypeNo, StatLocationNo, StatLocation) VALUES ('E1', 1, 3, 'N1'), ('E2', 2, 3, 'L1'), " +
                    "('E3', 1, 2, 'Gone'), ('E4', 2, 2, 'Gone'), ('E5', 1, 3, 'L1'), ('E6', 2, 3, 'N1')");
                var removed = Model.Removed("msm_Node=N1; msm_Link=L1");

                // One method serves all three tables, so it must choose its columns from the table
                // it is given.
                foreach (string table in new[] { "msm_LTSJobStart", "msm_LTSRunS", "msm_LTSResultLocal" })
                {
                    SubmodelManagerHelper.RemoveLtsItems(model.Tables[table], removed, RemovedSelections);
                }
                Assert.Equal(new[] { "J3", "J4" }, model.Muids("msm_LTSJobStart"));
                Assert.Equal(new[] { "R3" }, model.Muids("msm_LTSRunS"));
                Assert.Equal(new[] { "E5", "E6" }, model.Muids("msm_LTSResultLocal"));
            }
        }

        [Fact]
        public void RemoveEcoLabItemsDeletesTemplatesThenTheRowsOfThoseTemplates()
        {
            using (var model = new Model())
            {
                // When ConnectionTypeNo is 3, TypeNo 2 is matched on NodeID and 3 on LinkID;
                // ConnectionTypeNo 2 is matched on ListID. T6 has removed node N1 but TypeNo 3, so
                // only its kept LinkID L2 counts.
                model.Sql("INSERT INTO msm_ECOLABTemplate (MUID, TypeNo, ConnectionTypeNo, NodeID, LinkID, ListID) VALUES ('T1', 2, 3, 'N1', NULL, NULL), " +
                    "('T2', 3, 3, NULL, 'L1', NULL), ('T3', 2, 2, NULL, NULL, 'Gone'), ('T4', 3, 2, NULL, NULL, 'Gone'), ('T5', 2, 3, 'N2', NULL, NULL), ('T6', 3, 3, 'N1', 'L2', NULL)");
                // Child rows point at templates by ECOLABTemplateID. No template id is in the
                // removed set, so C1, F2, K3 and K4 can only go through the templates removed in
                // the same loop.
                model.Sql("INSERT INTO msm_ECOLABComponent (MUID, ECOLABTemplateID) VALUES ('C1', 'T1'), ('C5', 'T5')");
                model.Sql("INSERT INTO msm_ECOLABForcing (MUID, ECOLABTemplateID) VALUES ('F2', 'T2'), ('F5', 'T5')");
                model.Sql("INSERT INTO msm_ECOLABCoeff (MUID, ECOLABTemplateID) VALUES ('K3', 'T3'), ('K4', 'T4'), ('K6', 'T6')");
                model.Sql("INSERT INTO msm_SWQPollutant (MUID, CatchmentID) VALUES ('Q1', 'C1'), ('Q2', 'C2')");
                var removed = Model.Removed("msm_Node=N1; msm_Link=L1; msm_Catchment=C1");

                // msm_ECOLABTemplate comes first, ahead of the three tables that refer to
                // templates. msm_SWQPollutant is matched on removed catchments.
                foreach (string table in new[] { "msm_ECOLABTemplate", "msm_ECOLABComponent", "msm_ECOLABForcing", "msm_ECOLABCoeff", "msm_SWQPollutant" })
                {
                    SubmodelManagerHelper.RemoveEcoLabItems(model.Tables[table], removed, RemovedSelections);
                }
                Assert.Equal(new[] { "T5", "T6" }, model.Muids("msm_ECOLABTemplate"));
                Assert.Equal(new[] { "C5" }, model.Muids("msm_ECOLABComponent"));
                Assert.Equal(new[] { "F5" }, model.Muids("msm_ECOLABForcing"));
                Assert.Equal(new[] { "K6" }, model.Muids("msm_ECOLABCoeff"));
                Assert.Equal(new[] { "Q2" }, model.Muids("msm_SWQPollutant"));
            }
        }

        [Fact]
        public void RemoveLidItemsDeletesRowsOfRemovedCatchments()
        {
            using (var model = new Model())
            {
                model.Sql("INSERT INTO msm_LID (MUID, CatchmentID) VALUES ('X1', 'C1'), ('X2', 'C2')");

                // X1 goes for its removed catchment C1; X2 stays.
                SubmodelManagerHelper.RemoveLidItems(model.Tables["msm_LID"], Model.Removed("msm_Catchment=C1"));
                Assert.Equal(new[] { "X2" }, model.Muids("msm_LID"));
            }
        }

        [Fact]
        public void KeepNodesGivesRemovedNodesAtTheEndsOfKeptLinksAndStructures()
        {
            using (var model = new Model())
            {
                model.Sql("INSERT INTO msm_Node (MUID) VALUES ('N1'), ('N2'), ('N3'), ('N4'), ('N5')");
                model.Sql("INSERT INTO msm_Link (MUID, _FromNodeID, _ToNodeID) VALUES ('L1', 'N1', 'N2'), ('L2', 'N2', 'N3')");
                foreach (string table in new[] { "msm_Pump", "msm_Weir", "msm_Orifice", "msm_Valve", "msm_CurbInlet" })
                {
                    model.Sql("INSERT INTO " + table + " (MUID, _FromNodeID, _ToNodeID) VALUES ('S1', 'N5', 'N3'), ('S2', 'N4', 'N4')");
                }
                // Removing S2 from every structure table leaves only S1 (N5 to N3) there, and L1
                // (N1 to N2) is the only kept link.
                var removed = Model.Removed("msm_Node=N2, N3, N4; msm_Link=L2; msm_Pump=S2; msm_Weir=S2; msm_Orifice=S2; msm_Valve=S2; msm_CurbInlet=S2");

                // KeepNodes returns removed nodes that a kept row still ends on. L1 ends on kept
                // N1 and removed N2, which gives N2. N3 is also removed, but the only link
                // reaching it is L2, which is itself removed.
                Assert.Equal(new[] { "N2" }, SubmodelManagerHelper.KeepNodes(model.Tables, "msm_Link", removed).Select(n => n.MUID));
                foreach (string table in new[] { "msm_Pump", "msm_Weir", "msm_Orifice", "msm_Valve", "msm_CurbInlet" })
                {
                    // S1 ends on kept N5 and removed N3, which gives N3; removed S2 adds nothing
                    // for N4.
                    Assert.Equal(new[] { "N3" }, SubmodelManagerHelper.KeepNodes(model.Tables, table, removed).Select(n => n.MUID));
                }
                // A table other than links and the five structure tables raises an exception.
                Assert.ThrowsAny<Exception>(() => SubmodelManagerHelper.KeepNodes(model.Tables, "msm_Catchment", removed));
            }
        }

        [Fact]
        public void KeepStationsGivesStationsOnKeptElements()
        {
            using (var model = new Model())
            {
                model.Sql("INSERT INTO msm_Node (MUID) VALUES ('N1'), ('N2')");
                model.Sql("INSERT INTO msm_Link (MUID, _FromNodeID, _ToNodeID) VALUES ('L1', 'N1', 'N2')");
                // ST4 has type 2, so its N1 is taken as a link id; it matches neither the node
                // query nor the link query.
                model.Sql("INSERT INTO m_Station (MUID, LocationType, LocationID) VALUES ('ST1', 1, 'N1'), ('ST2', 1, 'N2'), ('ST3', 2, 'L1'), ('ST4', 2, 'N1')");
                model.Sql("INSERT INTO msm_Catchment (MUID) VALUES ('C1')");
                var removed = Model.Removed("msm_Node=N2");

                // Only stations on kept nodes come back, and ST2 sits on removed N2.
                Assert.Equal(new[] { "ST1" }, SubmodelManagerHelper.KeepStations(model.Tables, "msm_Node", removed).Select(s => s.MUID));
                Assert.Equal(new[] { "ST3" }, SubmodelManagerHelper.KeepStations(model.Tables, "msm_Link", removed).Select(s => s.MUID));
                // Assert.Throws, unlike the ThrowsAny above, requires exactly System.Exception and
                // not a subtype.
                Assert.Throws<Exception>(() => SubmodelManagerHelper.KeepStations(model.Tables, "msm_Catchment", removed));
            }
        }

        [Fact]
        public void KeepBoundaryConditionsGivesBoundariesOnRemovedFromNodesOfKeptLinks()
        {
            using (var model = new Model())
            {
                model.Sql("INSERT INTO msm_Link (MUID, _FromNodeID, _ToNodeID) VALUES ('L1', 'N1', 'N2'), ('L2', 'N3', 'N4')");
                model.Sql("INSERT INTO msm_BBoundary (MUID, TypeNo, NodeID) VALUES ('B1', 9, 'N1'), ('B2', 9, 'N3'), ('B3', 12, 'N2')");
                var removed = Model.Removed("msm_Node=N1, N2, N3; msm_Link=L2");

                // Only B1 comes back, with its TypeNo intact; it sits on N1, the removed from-node
                // of kept L1. B2 sits on the from-node of removed L2, and B3 sits on N2, the
                // to-node of L1.
                var kept = Assert.Single(SubmodelManagerHelper.KeepBoundaryConditions(model.Tables, "msm_Link", removed));
                Assert.Equal("B1", kept.MUID);
                Assert.Equal(9, kept.TypeNo);
                // Called with msm_Node, nothing is expected back.
                Assert.Empty(SubmodelManagerHelper.KeepBoundaryConditions(model.Tables, "msm_Node", removed));
            }
        }

        [Fact]
        public void KeepLoadPointsGivesRemovedLoadPointsOnKeptNodesAndLinks()
        {
            using (var model = new Model())
            {
                // 'N''3' is SQL for the id N'3, so an id with an apostrophe passes through the
                // helper.
                model.Sql("INSERT INTO msm_Node (MUID) VALUES ('N1'), ('N2'), ('N''3')");
                model.Sql("INSERT INTO msm_Link (MUID, _FromNodeID, _ToNodeID) VALUES ('L1', 'N1', 'N2')");
                model.Sql("INSERT INTO msm_LoadPoint (MUID, NodeId, LinkId) VALUES ('LP1', 'N1', NULL), ('LP2', 'N2', NULL), ('LP3', NULL, 'L1'), ('LP4', 'N1', NULL), ('LP5', 'N''3', NULL)");
                var removed = Model.Removed("msm_Node=N2; msm_LoadPoint=LP1, LP2, LP3, LP5");

                // The result holds removed load points whose node stays. LP2 is on removed N2 and
                // LP4 is not removed, which leaves LP1 and LP5. OrderBy makes the check
                // independent of row order.
                Assert.Equal(new[] { "LP1", "LP5" }, SubmodelManagerHelper.KeepLoadPoints(model.Tables, "msm_Node", removed).Select(p => p.MUID).OrderBy(m => m));
                // LP3 is returned because its link L1 stays.
                Assert.Equal(new[] { "LP3" }, SubmodelManagerHelper.KeepLoadPoints(model.Tables, "msm_Link", removed).Select(p => p.MUID));
            }
        }
    }
}
