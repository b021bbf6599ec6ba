/*
 * Static helpers for cutting a submodel out of a drainage network model and merging it back,
 * working on database tables addressed by name and on result files. ValidateReflection rejects a
 * source and target that point at the same database. GetEndEdges and AddNodeConnections count how
 * many network elements touch each node to find the network's open ends. The Remove* methods
 * delete rows that depend on MUIDs already removed, and they share a dictionary of removed MUIDs
 * keyed by table name: RemoveStations appends to "m_Station" for RemoveMeasurements, the
 * "msm_ECOLABTemplate" call of RemoveEcoLabItems fills that key for the later ECO Lab tables, and
 * RemoveSelectionItems yields the removed selection names that RemoveBoundaries, RemoveAdItems,
 * RemoveLtsItems and RemoveEcoLabItems take. The Keep* methods return records still referenced by
 * surviving elements, and the result methods read node and link series from result files and write
 * them to a dfs0 file.
 */
namespace LANNOLOR.Amelia.Tools.SubmodelManager
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using LANNOLOR.Amelia.DataModule.Interface.Services;
    using LANNOLOR.Amelia.DataModule.Services.DataTables;
    using LANNOLOR.Amelia.ProjectNodeData.Interface;
    using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
    using LANNOLOR.Generic.MikeZero;
    using LANNOLOR.Generic.MikeZero.DFS;
    using LANNOLOR.Generic.MikeZero.DFS.dfs123;
    using LANNOLOR.Mike1D.Generic;
    using LANNOLOR.Services;
    using LANNOLOR.Services.GIS;
    using LANNOLOR.Services.MultipleFiles;
    using LANNOLOR.Services.Provider.MIKE;
    using LANNOLOR.Services.TimeSeries;
    using DataSource = LANNOLOR.Amelia.DataModule.Services.DataSource;

    public static class SubmodelManagerHelper
    {
        #region LinkNodeType enum

        /// <summary>
        /// Chooses which end of a link GetEndEdges tests: From tests the link's "_FromNodeID" node,
        /// To tests its "_ToNodeID" node.
        /// </summary>
        public enum LinkNodeType
        {
            From,
            To
        }

        #endregion

        /// <summary>
        /// Returns true when the copy may go ahead and false, with error set to a resource message,
        /// when source and target are the same database. Different DBType values always pass.
        /// PostGIS counts as the same when server and database name match ignoring case and the
        /// ports are equal. SpatiaLite counts as the same when the file path strings match ignoring
        /// case. Any other DBType passes.
        /// </summary>
        public static bool ValidateReflection(ProjectModuleSelectionData source, ProjectModuleSelectionData target, out string error)
        {
            // Set up front so every path that returns true leaves error null.
            error = null;

            // A PostGIS source and a SpatiaLite target can never be one database, so no further
            // checks are needed.
            if (source.DBType != target.DBType)
                return true;

            switch (target.DBType)
            {
                case DBTypes.PostGIS:
                    // All three parts must match. The same server and database name on another
                    // port is treated as a different database and allowed.
                    if (string.Compare(source.ServerName, target.ServerName, StringComparison.InvariantCultureIgnoreCase) == 0 && string.Compare(source.DBName, target.DBName, StringComparison.InvariantCultureIgnoreCase) == 0 && source.Port == target.Port)
                    {
                        error = Properties.Resources.SubmodelManagerErrorRelection;
                        return false;
                    }
                    break;
                case DBTypes.SpatiaLite:
                    // Only the path strings are compared, ignoring case, so two spellings of one
                    // file that differ in form are treated as different files.
                    if (string.Compare(source.DBFilePath, target.DBFilePath, StringComparison.InvariantCultureIgnoreCase) == 0)
                    { 
                        error = Properties.Resources.SubmodelManagerErrorRelectionFilename;
                        return false;   
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Finds the open ends of the link network. upstreamEdges and upstreamNodes are filled in
        /// parallel: the link whose from-node is touched by exactly one element, and that node.
        /// downstreamNodes receives the to-nodes of links whose to-node is touched by exactly one
        /// element; no downstream edge list is returned. For example, if node N1 appears only as
        /// the from-node of link L1, then L1 goes into upstreamEdges and N1 into upstreamNodes at
        /// the same index.
        /// </summary>
        public static void EndNodes(IDataTableContainer dataTables, bool clipInside, out List<string> upstreamEdges, out List<string> upstreamNodes, out List<string> downstreamNodes)
        {
            upstreamEdges = new List<string>();
            upstreamNodes = new List<string>();
            downstreamNodes = new List<string>();

            // Both maps are keyed by link MUID, since the loops below look them up by the end-edge
            // ids that GetEndEdges returns.
            var fromNodeDict = dataTables["msm_Link"].GetMuidStringFieldsWhereOrder("_FromNodeID", null, null, true);
            var toNodeDict = dataTables["msm_Link"].GetMuidStringFieldsWhereOrder("_ToNodeID", null, null, true);

            var upstreamEndEdges = GetEndEdges(dataTables, LinkNodeType.From);
            
            foreach (var edgeId in upstreamEndEdges)
            {
                // Links absent from the map are skipped instead of raising KeyNotFoundException.
                // This also keeps upstreamEdges and upstreamNodes the same length.
                if (fromNodeDict.ContainsKey(edgeId))
                {
                    upstreamEdges.Add(edgeId);
                    upstreamNodes.Add(fromNodeDict[edgeId]);
                }
            }

            var downstreamEdges = GetEndEdges(dataTables, LinkNodeType.To);
            
            foreach (var edgeId in downstreamEdges)
            {
                if (toNodeDict.ContainsKey(edgeId))
                {
                    downstreamNodes.Add(toNodeDict[edgeId]);
                }
            }
        }

        /// <summary>
        /// dataTable is the selection-item table, whose rows hold a TableName and an ItemMUID. The
        /// method deletes every item pointing at a removed MUID of any table in muidDictionary. It
        /// also deletes items pointing at load point, station and catchment connection rows whose
        /// parent load point, station or catchment was removed. It returns as removedSelections the
        /// selections listed before the delete but not after. muidDictionary must hold the keys
        /// "msm_LoadPoint", "m_Station" and "msm_Catchment", or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public static void RemoveSelectionItems(IMUTable dataTable, IDictionary<string,List<string>> muidDictionary, out List<string> removedSelections)
        {
            // The selection list is read before any delete, so the set difference at the end can
            // show which selections disappeared.
            var allSelections = ((IMSSelectionTable)dataTable.DataTables["m_Selection"]).GetSelectionList();
            
            var removeMuids = new List<string>();
            foreach (var tableName in muidDictionary.Keys)
            {
                foreach (var muid in muidDictionary[tableName])
                {
                    // Matches rows on both TableName and ItemMUID, so an item with the same MUID
                    // in another table is left alone.
                    removeMuids.AddRange(dataTable.GetMUIDs("TableName", tableName, "ItemMUID", muid, false, null, false));    
                }
            }

            // Connection rows belong to their parent through LoadPointId. They are looked up in
            // the connection table first, and the selection items pointing at those connection
            // MUIDs are then collected.
            foreach (string loadPointMuid in muidDictionary["msm_LoadPoint"])
            {
                foreach (var loadPointConnectionMuid in dataTable.DataTables["msm_LoadPointConnection"].GetMUIDs("LoadPointId", loadPointMuid, false, null, false))
                {
                    removeMuids.AddRange(dataTable.GetMUIDs("TableName", "msm_LoadPointConnection", "ItemMUID", loadPointConnectionMuid, false, null, false));    
                }
            }

            // Only stations already in muidDictionary["m_Station"] when this runs are covered.
            // RemoveStations appends station MUIDs to that list, so a call made before it sees
            // fewer stations.
            foreach (string stationMuid in muidDictionary["m_Station"])
            {
                foreach (var stationConnectionMuid in dataTable.DataTables["m_StationCon"].GetMUIDs("StationId", stationMuid, false, null, false))
                {
                    removeMuids.AddRange(dataTable.GetMUIDs("TableName", "m_StationCon", "ItemMUID", stationConnectionMuid, false, null, false));    
                }
            }

            foreach (string subcatchmentMuid in muidDictionary["msm_Catchment"])
            {
                foreach (var catchmentConnectionMuid in dataTable.DataTables["msm_CatchCon"].GetMUIDs("CatchID", subcatchmentMuid, false, null, false))
                {
                    removeMuids.AddRange(dataTable.GetMUIDs("TableName", "msm_CatchCon", "ItemMUID", catchmentConnectionMuid, false, null, false));    
                }
            }

            // All collected items go out in one delete. Duplicates are not filtered here, unlike
            // in the other Remove methods.
            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);

            var newSelections = ((IMSSelectionTable)dataTable.DataTables["m_Selection"]).GetSelectionList();

            // Except gives the selections present before but not after, with duplicates removed.
            // Selections that existed after but not before are ignored.
            removedSelections = allSelections.Except(newSelections).ToList();
        }

        /// <summary>
        /// Deletes rows of the given table whose node, link, weir, orifice, valve or pump location
        /// column holds any removed MUID of that element type. All six keys must be present in
        /// muidDictionary.
        /// </summary>
        public static void RemoveRtcSensors(IMUTable dataTable, IDictionary<string, List<string>> muidDictionary)
        {
            var removeMuids = new List<string>();

            removeMuids.AddRange(dataTable.GetMUIDs("NodeLocationID", muidDictionary["msm_Node"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("LinkLocationID", muidDictionary["msm_Link"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("WeirLocationID", muidDictionary["msm_Weir"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("OrificeLocationID", muidDictionary["msm_Orifice"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("ValveLocationID", muidDictionary["msm_Valve"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("PumpLocationID", muidDictionary["msm_Pump"], null, false));
            
            // A row can match more than one location column, so duplicates are dropped before the
            // single delete.
            removeMuids = removeMuids.Distinct().ToList();

            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);
        }

        /// <summary>
        /// Deletes rows of the given table that reference a removed pump, weir, valve or orifice.
        /// Removed orifices are matched against two columns, "OrificeWeirID" and "OrifriceGateID",
        /// which is why the result is made distinct.
        /// </summary>
        public static void RemoveRtc(IMUTable dataTable, IDictionary<string, List<string>> muidDictionary)
        {
            var removeMuids = new List<string>();

            removeMuids.AddRange(dataTable.GetMUIDs("PumpID", muidDictionary["msm_Pump"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("WeirID", muidDictionary["msm_Weir"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("ValveID", muidDictionary["msm_Valve"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("OrificeWeirID", muidDictionary["msm_Orifice"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("OrifriceGateID", muidDictionary["msm_Orifice"], null, false));
            
            removeMuids = removeMuids.Distinct().ToList();

            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);
        }
  
        /// <summary>
        /// Collects rows tied to a removed catchment, node or link, plus rows whose "ListName" is
        /// one of the removed selections. Then it deletes them once, without duplicates.
        /// </summary>
        public static void RemoveBoundaries(IMUTable dataTable, IDictionary<string, List<string>> muidDictionary, List<string> removedSelections)
        {
            // This method must be called after removing selection items because some of the boundaries are connected there.

            var removeMuids = new List<string>();

            removeMuids.AddRange(dataTable.GetMUIDs("CatchID", muidDictionary["msm_Catchment"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("NodeID", muidDictionary["msm_Node"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("LinkID", muidDictionary["msm_Link"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("ListName", removedSelections, null, false));

            removeMuids = removeMuids.Distinct().ToList();

            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);
        }

        /// <summary>
        /// Deletes rows whose "NodeId" or "LinkId" is a removed node or link. A row matching both
        /// is deleted only once after Distinct.
        /// </summary>
        public static void RemoveLoadPoints(IMUTable dataTable, IDictionary<string,List<string>> muidDictionary)
        {
            var removeMuids = new List<string>();
            removeMuids.AddRange(dataTable.GetMUIDs("NodeId", muidDictionary["msm_Node"], null, false));
            removeMuids.AddRange(dataTable.GetMUIDs("LinkId", muidDictionary["msm_Link"], null, false));

            removeMuids = removeMuids.Distinct().ToList();

            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);
        }

        /// <summary>
        /// Deletes stations placed on removed nodes, links, pumps, weirs, orifices or valves. It
        /// matches each table to its LocationType code in the switch, the same mapping KeepStations
        /// uses. Keys for other tables are walked but add nothing. The deleted station MUIDs are
        /// then appended to removedMuids["m_Station"], which must already exist, so later steps see
        /// them.
        /// </summary>
        public static void RemoveStations(IMUTable dataTable, Dictionary<string, List<string>> removedMuids)
        {
            var removeStationMuids = new List<string>();
            foreach (string relatedTableName in removedMuids.Keys)
            {
                foreach (string loc in removedMuids[relatedTableName])
                {
                    switch (relatedTableName)
                    {
                        case "msm_Node":
                            removeStationMuids.AddRange(dataTable.GetMUIDs("LocationType", "1", "LocationID", loc, false, null, false));
                            break;
                        case "msm_Link":
                            removeStationMuids.AddRange(dataTable.GetMUIDs("LocationType", "2", "LocationID", loc, false, null, false));
                            break;
                        case "msm_Pump":
                            removeStationMuids.AddRange(dataTable.GetMUIDs("LocationType", "3", "LocationID", loc, false, null, false));
                            break;
                        case "msm_Weir":
                            removeStationMuids.AddRange(dataTable.GetMUIDs("LocationType", "4", "LocationID", loc, false, null, false));
                            break;
                        case "msm_Orifice":
                            removeStationMuids.AddRange(dataTable.GetMUIDs("LocationType", "5", "LocationID", loc, false, null, false));
                            break;
                        case "msm_Valve":
                            removeStationMuids.AddRange(dataTable.GetMUIDs("LocationType", "6", "LocationID", loc, false, null, false));
                            break;
                    }
                }
            }

            dataTable.MultiDeleteByCommand(removeStationMuids, null, true, false);

            // This appends to the list the caller's dictionary holds, so RemoveMeasurements and
            // other later readers of "m_Station" see these stations too. It must run before them.
            removedMuids["m_Station"].AddRange(removeStationMuids);
        }

        /// <summary>
        /// Deletes rows whose "MeasurementStationID" is in removedMuids["m_Station"]. That list
        /// includes the stations appended by RemoveStations, which therefore has to run first for
        /// measurements of those stations to go.
        /// </summary>
        public static void RemoveMeasurements(IMUTable dataTable, Dictionary<string, List<string>> removedMuids)
        {
            var removeMeasurementMuids = new List<string>();
            removeMeasurementMuids.AddRange(dataTable.GetMUIDs("MeasurementStationID", removedMuids["m_Station"], null, false));

            dataTable.MultiDeleteByCommand(removeMeasurementMuids, null, true, false);
        }

        /// <summary>
        /// Deletes AD rows tied to removed nodes, links or selections. Which rows depends on the
        /// table's name. Tables other than the two handled return without deleting anything.
        /// </summary>
        public static void RemoveAdItems(IMUTable dataTable, Dictionary<string, List<string>> removedMuids, List<string> removedSelections)
        {
            var removeMuids = new List<string>();

            switch (dataTable.TableName)
            {
                case "msm_ADComponentIni":
                    foreach (string nodeId in removedMuids["msm_Node"])
                    {
                        // In "msm_ADComponentIni", rows with ConnectionTypeNo "2" are matched on
                        // NodeID and rows with "3" on NodeListFile, which is compared with the
                        // removed selection names.
                        removeMuids.AddRange(dataTable.GetMUIDs("ConnectionTypeNo", "2", "NodeID", nodeId, false, null, false));
                    }

                    foreach (string selectionId in removedSelections)
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("ConnectionTypeNo", "3", "NodeListFile", selectionId, false, null, false));
                    }

                    break;
                case "msm_ADDispersionLocal":
                    foreach (string linkId in removedMuids["msm_Link"])
                    {
                        // In "msm_ADDispersionLocal", rows with ConnectionTypeNo "1" are matched
                        // on LinkID and rows with "2" on LinkListFile against the removed
                        // selection names.
                        removeMuids.AddRange(dataTable.GetMUIDs("ConnectionTypeNo", "1", "LinkID", linkId, false, null, false));
                    }

                    foreach (string selectionId in removedSelections)
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("ConnectionTypeNo", "2", "LinkListFile", selectionId, false, null, false));
                    }

                    break;
                default:
                    return;
            }

            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);
        }

        /// <summary>
        /// Deletes LTS rows tied to removed nodes, links or selections, chosen by the table's name.
        /// Unlisted tables return with nothing deleted. No Distinct is applied before the delete.
        /// </summary>
        public static void RemoveLtsItems(IMUTable dataTable, Dictionary<string, List<string>> removedMuids, List<string> removedSelections)
        {
            var removeMuids = new List<string>();

            switch (dataTable.TableName)
            {
                case "msm_LTSJobStart":
                    foreach (string nodeId in removedMuids["msm_Node"])
                    {
                        // For both job-start and run tables, LocationNo "3" pairs with a node MUID
                        // and "2" with a selection name in the same LocationID column.
                        removeMuids.AddRange(dataTable.GetMUIDs("LocationNo", "3", "LocationID", nodeId, false, null, false));
                    }

                    foreach (string selectionId in removedSelections)
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("LocationNo", "2", "LocationID", selectionId, false, null, false));
                    }

                    break;
                case "msm_LTSRunS":
                    foreach (string nodeId in removedMuids["msm_Node"])
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("LocationNo", "3", "LocationID", nodeId, false, null, false));
                    }

                    foreach (string selectionId in removedSelections)
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("LocationNo", "2", "LocationID", selectionId, false, null, false));
                    }

                    break;
                case "msm_LTSResultLocal":
                    foreach (string nodeId in removedMuids["msm_Node"])
                    {
                        // Result rows are filtered on three fields at once. ElementTypeNo "1" goes
                        // with nodes and "2" with links. StatLocationNo "3" means StatLocation
                        // holds the element MUID, and "2" means it holds a selection name.
                        removeMuids.AddRange(dataTable.GetMUIDs("ElementTypeNo", "1", "StatLocationNo", "3", "StatLocation", nodeId, false, null, false));
                    }

                    foreach (string linkId in removedMuids["msm_Link"])
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("ElementTypeNo", "2", "StatLocationNo", "3", "StatLocation", linkId, false, null, false));
                    }

                    foreach (string selectionId in removedSelections)
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("ElementTypeNo", "1", "StatLocationNo", "2", "StatLocation", selectionId, false, null, false));
                    }

                    foreach (string selectionId in removedSelections)
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("ElementTypeNo", "2", "StatLocationNo", "2", "StatLocation", selectionId, false, null, false));
                    }
                
                    break;
                default:
                    return;
            }

            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);
        }

        /// <summary>
        /// Deletes ECO Lab and pollutant rows chosen by the table's name; unlisted tables are left
        /// unchanged. The "msm_ECOLABTemplate" call stores the template MUIDs it deletes in
        /// removedMuids. The component, forcing and coefficient calls read that key, so they must
        /// come after it, or the indexer throws KeyNotFoundException when the key was never set.
        /// </summary>
        public static void RemoveEcoLabItems(IMUTable dataTable, Dictionary<string, List<string>> removedMuids, List<string> removedSelections = null)
        { 
            var removeMuids = new List<string>();

            switch (dataTable.TableName)
            {
                case "msm_ECOLABTemplate":
                    foreach (string nodeId in removedMuids["msm_Node"])
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("TypeNo", "2", "ConnectionTypeNo", "3", "NodeID", nodeId, false, null, false));
                    }

                    foreach (string linkId in removedMuids["msm_Link"])
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("TypeNo", "3", "ConnectionTypeNo", "3", "LinkID", linkId, false, null, false));
                    }

                    // removedSelections is optional. When it is null, only node- and link-based
                    // templates are matched.
                    if (removedSelections != null)
                    {
                        foreach (string selectionId in removedSelections)
                        {
                            removeMuids.AddRange(dataTable.GetMUIDs("TypeNo", "2", "ConnectionTypeNo", "2", "ListID", selectionId, false, null, false));
                        }

                        foreach (string selectionId in removedSelections)
                        {
                            removeMuids.AddRange(dataTable.GetMUIDs("TypeNo", "3", "ConnectionTypeNo", "2", "ListID", selectionId, false, null, false));
                        }
                    }

                    // The indexer adds the key or replaces an earlier list. The dictionary keeps
                    // the same list object that is passed to the delete below.
                    removedMuids["msm_ECOLABTemplate"] = removeMuids;
                    break;
                case "msm_ECOLABComponent":
                    // Components, forcings and coefficients are all linked to their template
                    // through "ECOLABTemplateID".
                    foreach (string templateId in removedMuids["msm_ECOLABTemplate"])
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("ECOLABTemplateID", templateId, false, null, false));
                    }

                    break;
                case "msm_ECOLABForcing":
                    foreach (string templateId in removedMuids["msm_ECOLABTemplate"])
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("ECOLABTemplateID", templateId, false, null, false));
                    }
                
                    break;
                case "msm_ECOLABCoeff":
                    foreach (string templateId in removedMuids["msm_ECOLABTemplate"])
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("ECOLABTemplateID", templateId, false, null, false));
                    }
                
                    break;
                case "msm_SWQPollutant":
                    // Pollutant rows are tied to a catchment through "CatchmentID" instead of a
                    // template.
                    foreach (string subcatchmentId in removedMuids["msm_Catchment"])
                    {
                        removeMuids.AddRange(dataTable.GetMUIDs("CatchmentID", subcatchmentId, false, null, false));
                    }
                
                    break;
                default:
                    return;
            }

            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);
        }

        /// <summary>
        /// Deletes rows of the given table whose "CatchmentID" is a removed catchment. The key
        /// "msm_Catchment" must exist in removedMuids.
        /// </summary>
        public static void RemoveLidItems(IMUTable dataTable, Dictionary<string, List<string>> removedMuids)
        {
            var removeMuids = new List<string>();
            foreach (string subcatchmentId in removedMuids["msm_Catchment"])
            {
                removeMuids.AddRange(dataTable.GetMUIDs("CatchmentID", subcatchmentId, false, null, false));
            }

            dataTable.MultiDeleteByCommand(removeMuids, null, true, false);
        }

        /// <summary>
        /// One boundary row offered to the caller. Muid identifies the row, Type holds the
        /// description of its TypeNo taken from the table's domain, and Remove is the proposed
        /// decision that GetBoundaryCandidateses sets.
        /// </summary>
        public class BoundaryRemoveCandidates
        {
            public bool Remove { get; set; }
            public string Muid { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// Opens a separate connection to the submodel database using the active model of the given
        /// container, and closes it when done, also when an exception is thrown.
        /// </summary>
        public static IList<BoundaryRemoveCandidates> GetBoundaryCandidateses(ProjectModuleSelectionData projectModuleSelectionData, IDataTableContainer dataTables)
        {
            // The active model is set only after the database is opened, and the finally block
            // closes it on every path.
            IDataSource dataSource = projectModuleSelectionData.AsDataSource();
            var submodelTables = new DataTableContainer { DataSource = dataSource };
            dataSource.OpenDatabase();
            try
            {
                submodelTables.SetActiveModel(dataTables.ActiveModel);

                var list = new List<BoundaryRemoveCandidates>();

                // Identify how many 'Sub_' starting boundary calculation items, which is connected to network and has height boundary type

                IMUTable boundaryTable = submodelTables["msm_BBoundary"];

                IMSMNodeTable nodeDataTable = (IMSMNodeTable)submodelTables["msm_Node"];

                // Requires the submodel container's data source to be a BaseDataSource, or the
                // cast throws. The connectivity is looked up by link MUID and gives each link's
                // upstream and downstream links.
                var connections = ((DataSource.BaseDataSource)(submodelTables.DataSource)).GetConnectivity();
                // Only boundaries whose MUID starts with "Sub_" are examined.
                foreach (var muid in boundaryTable.GetMUIDs("StartsWith([MUID],'Sub_')"))
                {
                    var boundaryItem = (DataSource.DataTypes.msm_BBoundary)boundaryTable.Get(muid, false, true);

                    // For TypeNo 9 the node's upstream links are checked. If any of them has
                    // upstream links of its own, the node is not a network end and the boundary is
                    // proposed for removal. A node with no upstream links keeps networkEnd true
                    // and is not proposed.
                    if (boundaryItem.TypeNo != null && boundaryItem.TypeNo.Value == 9)
                    {
                        bool networkEnd = true;
                        foreach (string linkMuid in nodeDataTable.GetUpstreamLinks(boundaryItem.NodeID))
                        {
                            if (connections[linkMuid].UpstreamLinks.Any())
                            {
                                networkEnd = false;
                                break;
                            }
                        }

                        if (!networkEnd)
                        {
                            list.Add(new BoundaryRemoveCandidates { Remove = true, Type = GetBoundaryType(submodelTables, boundaryItem.TypeNo), Muid = muid });
                        }
                    }
                    else if (boundaryItem.TypeNo != null && boundaryItem.TypeNo.Value == 12)
                    {
                        bool networkEnd = true;
                        foreach (string linkMuid in nodeDataTable.GetDownstreamLinks(boundaryItem.NodeID))
                        {
                            if (connections[linkMuid].DownstreamLinks.Any())
                            {
                                networkEnd = false;
                                break;
                            }
                        }

                        if (!networkEnd)
                        {
                            list.Add(new BoundaryRemoveCandidates { Remove = true, Type = GetBoundaryType(submodelTables, boundaryItem.TypeNo), Muid = muid });
                        }
                    }
                }
          
                // This second pass adds every "Sub_" boundary not flagged above with Remove false,
                // so the caller sees both sets. list.Find scans the list once for each MUID.
                foreach (string muid in boundaryTable.GetMUIDs("StartsWith([MUID],'Sub_')").Where(muid => list.Find(c => c.Muid == muid) == null))
                {
                    var boundaryItem = (DataSource.DataTypes.msm_BBoundary) boundaryTable.Get(muid, false, true);
                    list.Add(new BoundaryRemoveCandidates { Remove = false, Type = GetBoundaryType(submodelTables, boundaryItem.TypeNo), Muid = muid });
                }

                return list;
            }
            finally
            {
                dataSource.CloseDatabase();
            }
        }

        /// <summary>
        /// Deletes the given boundary MUIDs from "msm_BBoundary" through a separate connection
        /// built from projectModuleSelectionData. It uses the active model of dataTables, and the
        /// finally block closes the connection even when the delete throws. muids is enumerated
        /// once by ToList.
        /// </summary>
        public static void RemoveBoundariesFromMergedModel(ProjectModuleSelectionData projectModuleSelectionData, IEnumerable<string> muids, IDataTableContainer dataTables)
        {
            IDataSource dataSource = projectModuleSelectionData.AsDataSource();
            var submodelTables = new DataTableContainer { DataSource = dataSource };
            dataSource.OpenDatabase();
            try
            {
                submodelTables.SetActiveModel(dataTables.ActiveModel);

                var boundaryTable = submodelTables["msm_BBoundary"];
                boundaryTable.MultiDeleteByCommand(muids.ToList(), null, true, false);
            }
            finally
            {
                dataSource.CloseDatabase();
            }
        }
        #region Get results

        /// <summary>
        /// Returns the "ID" attribute of every feature in the "Node" layer of the result file, or
        /// an empty list when the file has no such layer. Get must yield exactly one layer, or
        /// Single throws.
        /// </summary>
        public static List<string> GetNodeIds(string filename)
        {
            List<string> nodeIds = new List<string>();
            var res = new Res1DGisRepository(filename);
            if (res.GetIds().Contains("Node"))
            {
                nodeIds.AddRange(res.Get("Node").Single().Features.Select(feature => feature.AttributeValues["ID"].ToString()));
            }

            return nodeIds;
        }

        /// <summary>
        /// Returns link IDs with everything from the last '-' removed: "L1-0" gives "L1" and
        /// "A-B-1" gives "A-B". An ID without '-' makes LastIndexOf return -1, and Substring then
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static List<string> GetLinkIds(string filename)
        {
            List<string> linkIds = new List<string>();
            var res = new Res1DGisRepository(filename);
            if (res.GetIds().Contains("Link"))
            {
                linkIds.AddRange(res.Get("Link").Single().Features.Select(feature => feature.AttributeValues["ID"].ToString()).Select(id => id.Substring(0, id.LastIndexOf('-'))));
            }

            return linkIds;
        }

        /// <summary>
        /// For each requested node ID found in the "Node" layer, picks its water-level quantity and
        /// reads the matching series. Nodes without a feature or a "Quantities" array are skipped.
        /// Dictionary.Add throws ArgumentException if one node yields two water-level quantities or
        /// is listed twice.
        /// </summary>
        public static Dictionary<string, TimeSeries<string, double>> GetNodeTsData(string filename, List<string> nodeIdList)
        {
            var timeSeriesDictionary = new Dictionary<string, TimeSeries<string, double>>();
            var res = new Res1DGisRepository(filename);
            var tsRepository = new Res1DTimeSeriesRepository(filename);

            foreach (var nodeId in nodeIdList)
            {
                // The layer is fetched again for every node and searched linearly, so the cost
                // grows with the number of nodes times features.
                var feature = res.Get("Node").Single().Features.Find(n => Convert.ToString(n.AttributeValues["ID"]) == nodeId);
                if (feature == null) continue;
                var attributes = feature.AttributeValues;
                if (!attributes.ContainsKey("Quantities")) continue;
                var quantities = attributes["Quantities"] as IQuantity[];
                if (quantities == null) continue;
                foreach (var quantity in quantities)
                {
                    if (quantity.EumQuantity.Item != eumItem.eumIWaterLevel)
                    {
                        continue;
                    }

                    // The series id is built as "quantityId;item;unit;Node;nodeId". With enum
                    // names for item and unit, for example
                    // "WaterLevel;eumIWaterLevel;eumUmeter;Node;N1". Get must return exactly one
                    // series.
                    timeSeriesDictionary.Add(nodeId, tsRepository.Get(string.Format("{0};{1};{2};{3};{4}", quantity.Id, quantity.EumQuantity.Item, quantity.EumQuantity.Unit,"Node",nodeId)).Single());
                }
            }

            return timeSeriesDictionary;
        }

        /// <summary>
        /// For each requested link ID matched against stripped feature IDs, reads one water-level
        /// series and stores it under the stripped link ID. Links without a feature or a
        /// "Quantities" array are skipped. A duplicate key makes Add throw.
        /// </summary>
        public static Dictionary<string, TimeSeries<string, double>> GetLinkTsData(string filename, List<string> linkIdList)
        {
            var timeSeriesDictionary = new Dictionary<string, TimeSeries<string, double>>();
            var res = new Res1DGisRepository(filename);
            var tsRepository = new Res1DTimeSeriesRepository(filename);
            var tsIds = tsRepository.GetIds();
            // Pre-filters the repository's ids to link water-level series, so the per-link search
            // below scans a shorter list.
            var waterLevelTypeIdList = tsIds.Where(id => id.Contains("WaterLevel;eumIWaterLevel;eumUmeter;Link;")).ToList();

            foreach (var linkId in linkIdList)
            {
                // Compares the feature ID with its suffix from the last '-' removed, the same way
                // as GetLinkIds. So "L1" matches the feature "L1-0".
                var feature = res.Get("Link").Single().Features.Find(n => Convert.ToString(n.AttributeValues["ID"]).Substring(0,Convert.ToString(n.AttributeValues["ID"]).LastIndexOf('-')) == linkId);
                if (feature == null) continue;
                var attributes = feature.AttributeValues;
                if (!attributes.ContainsKey("Quantities")) continue;
                var quantities = attributes["Quantities"] as IQuantity[];
                if (quantities == null) continue;
                foreach (var quantity in quantities)
                {
                    if (quantity.EumQuantity.Item != eumItem.eumIDischarge)
                    {
                        continue;
                    }
                    // The prefix uses the full feature ID with a trailing ';'. For feature "L1-0"
                    // it is "WaterLevel;eumIWaterLevel;eumUmeter;Link;L1-0;", and only ids longer
                    // than that prefix qualify.
                    string id = string.Format("WaterLevel;eumIWaterLevel;eumUmeter;Link;{0};", feature.AttributeValues["ID"]);

                    var ids = waterLevelTypeIdList.Where(tsId => (tsId.Length > id.Length) && (tsId.Substring(0, id.Length) == id));
                    // Takes the first match. ElementAt(0) throws ArgumentOutOfRangeException when
                    // no id qualifies.
                    timeSeriesDictionary.Add(linkId, tsRepository.Get(ids.ElementAt(0)).Single());

                }
            }

            return timeSeriesDictionary;
        }

        /// <summary>
        /// Copies each series into a new one named by its key and item type, tags it with fixed
        /// metadata and writes all of them to one dfs0 file. For key "N1" with a water-level item
        /// and file "out\res.dfs0", internalName is "WL_N1" and the id is "res.dfs0;WL_N1". An
        /// empty dictionary writes no file.
        /// </summary>
        public static void WriteTsData(string filename, Dictionary<string, TimeSeries<string, double>> timeSeriesDictionary)
        {
            var timeSeriesList = new List<TimeSeries<string, double>>();
            foreach (var tsKey in timeSeriesDictionary.Keys)
            {
                var oldTs = timeSeriesDictionary[tsKey];
                // Metadata must be a Dictionary<object, object> holding "ItemType", or the cast or
                // lookup throws.
                var itemType = ((Dictionary<object, object>)oldTs.Metadata)["ItemType"].ToString();
                var tsData = new TimeSeriesData<double>();
                // Pairs are copied by index over DateTimes, so Values must have at least as many
                // entries as DateTimes.
                for (int i = 0; i < oldTs.Data.DateTimes.Count; i++)
                {
                    tsData.DateTimes.Add(oldTs.Data.DateTimes[i]);
                    tsData.Values.Add(oldTs.Data.Values[i]);
                }

                string internalName = tsKey;
                // Discharge gets the prefix "Q_" and water level gets "WL_". Any other item type
                // keeps the bare key as its name.
                if (itemType == eumItem.eumIDischarge.ToString())
                {
                    internalName = string.Format("Q_{0}", tsKey);
                }
                else if (itemType == eumItem.eumIWaterLevel.ToString())
                {
                    internalName = string.Format("WL_{0}", tsKey);
                }

                var id = string.Format("{0};{1}", Path.GetFileName(filename), internalName);
                var newTs = new TimeSeries<string, double>(id, internalName, null, tsData) { Unit = oldTs.Unit, Quantity = oldTs.Quantity, DataType = oldTs.DataType };
                newTs.Metadata.Add(MetadataFileInfo.ModelApplication, "Submodel manager");
                newTs.Metadata.Add(MetadataFileInfo.ModelType, "MIKE URBAN");
                newTs.Metadata.Add(MetadataFileInfo.StatType, 1);
                newTs.Metadata.Add(MetadataFileInfo.FileType, 1);
                newTs.Metadata.Add(MetadataFileInfo.DataValueType, 2);
                newTs.Metadata.Add(MetadataFileInfo.TimeAxisType, TimeAxisType.NonEquidistantCalendar);

                timeSeriesList.Add(newTs);
            }

            if (timeSeriesList.Any())
            {
                timeSeriesList.WriteToDfs0File(filename);
            }
        }

        /// <summary>
        /// Gives the EUM description of the discharge or water-level item for the matching TsType.
        /// Any other value returns an empty string.
        /// </summary>
        public static string GetTsDataTypeName(TsType tstype)
        {
            switch (tstype)
            {
                case TsType.Discharge:
                    return eumUtil.Description(eumItem.eumIDischarge);
                case TsType.WaterLevel:
                    return eumUtil.Description(eumItem.eumIWaterLevel);
                default:
                    return string.Empty;
            }
        }

        #endregion

        #region Give Nodes from all dataTables deriving from model links
        /// <summary>
        /// Walks the non-removed elements of the given link-like table and returns the records of
        /// removed nodes that one of those elements still uses as its from-node or to-node. A node
        /// used by several kept elements, or at both ends of one, appears more than once.
        /// removedMuids needs the tableName key and "msm_Node". Table names other than the six
        /// handled throw a plain Exception.
        /// </summary>
        public static List<DataSource.DataTypes.msm_Node> KeepNodes(IDataTableContainer dataTables, string tableName, Dictionary<string, List<string>> removedMuids)
        {
            var nodes = new List<DataSource.DataTypes.msm_Node>();

            switch (tableName)
            {
                case "msm_Link":
                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }
                        var link = (DataSource.DataTypes.msm_Link)dataTables[tableName].Get(muid, false, true);
                        // Only nodes on the removed list are fetched. Kept elements that touch
                        // only kept nodes add nothing.
                        if (removedMuids["msm_Node"].Contains(link._FromNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(link._FromNodeID, false, true));
                        }

                        if (removedMuids["msm_Node"].Contains(link._ToNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(link._ToNodeID, false, true));
                        }
                    }
                    break;

                case "msm_Pump":

                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }

                        var pump = (DataSource.DataTypes.msm_Pump)dataTables[tableName].Get(muid, false, true);
                        if (removedMuids["msm_Node"].Contains(pump._FromNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(pump._FromNodeID, false, true));
                        }

                        if (removedMuids["msm_Node"].Contains(pump._ToNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(pump._ToNodeID, false, true));
                        }
                    }
                    break;
                case "msm_Weir":

                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }
                        var weir = (DataSource.DataTypes.msm_Weir)dataTables[tableName].Get(muid, false, true);
                        if (removedMuids["msm_Node"].Contains(weir._FromNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(weir._FromNodeID, false, true));
                        }

                        if (removedMuids["msm_Node"].Contains(weir._ToNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(weir._ToNodeID, false, true));
                        }
                    }
                    break;
                case "msm_Valve":
                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }
                        var valve = (DataSource.DataTypes.msm_Valve)dataTables[tableName].Get(muid, false, true);
                        if (removedMuids["msm_Node"].Contains(valve._FromNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(valve._FromNodeID, false, true));
                        }

                        if (removedMuids["msm_Node"].Contains(valve._ToNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(valve._ToNodeID, false, true));
                        }
                    }
                    break;
                case "msm_Orifice":
                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }
                        var orifice = (DataSource.DataTypes.msm_Orifice)dataTables[tableName].Get(muid, false, true);
                        if (removedMuids["msm_Node"].Contains(orifice._FromNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(orifice._FromNodeID, false, true));
                        }

                        if (removedMuids["msm_Node"].Contains(orifice._ToNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(orifice._ToNodeID, false, true));
                        }
                    }

                    break;
                case "msm_CurbInlet":
                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }
                        var curbinlet = (DataSource.DataTypes.msm_CurbInlet)dataTables[tableName].Get(muid, false, true);
                        if (removedMuids["msm_Node"].Contains(curbinlet._FromNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(curbinlet._FromNodeID, false, true));
                        }

                        if (removedMuids["msm_Node"].Contains(curbinlet._ToNodeID))
                        {
                            nodes.Add((DataSource.DataTypes.msm_Node)dataTables["msm_Node"].Get(curbinlet._ToNodeID, false, true));
                        }
                    }
                    break;
                default:
                    throw new Exception();
            }

            return nodes;
        }
        #endregion

        #region Keep stations in other datatables
        /// <summary>
        /// Returns the stations located on non-removed elements of the given table. It uses the
        /// same LocationType codes as RemoveStations. The switch runs inside the loop, so an
        /// unsupported table name throws only when the table has at least one non-removed MUID;
        /// otherwise an empty list comes back.
        /// </summary>
        public static List<DataSource.DataTypes.m_Station> KeepStations(IDataTableContainer dataTables, string tableName, Dictionary<string, List<string>> removedMuids)
        {
            var stations = new List<DataSource.DataTypes.m_Station>();
            foreach (var muid in dataTables[tableName].GetMUIDs())
            {
                if (removedMuids[tableName].Contains(muid))
                {
                    continue;
                }

                List<string> stationMuids;
                switch (tableName)
                {
                    case "msm_Node":
                        stationMuids = dataTables["m_Station"].GetMUIDs("LocationType", "1", "LocationID", muid, false, null, false);
                        break;
                    case "msm_Link":
                        stationMuids = dataTables["m_Station"].GetMUIDs("LocationType", "2", "LocationID", muid, false, null, false);
                        break;
                    case "msm_Pump":
                        stationMuids = dataTables["m_Station"].GetMUIDs("LocationType", "3", "LocationID", muid, false, null, false);
                        break;
                    case "msm_Weir":
                        stationMuids = dataTables["m_Station"].GetMUIDs("LocationType", "4", "LocationID", muid, false, null, false);
                        break;
                    case "msm_Orifice":
                        stationMuids = dataTables["m_Station"].GetMUIDs("LocationType", "5", "LocationID", muid, false, null, false);
                        break;
                    case "msm_Valve":
                        stationMuids = dataTables["m_Station"].GetMUIDs("LocationType", "6", "LocationID", muid, false, null, false);
                        break;
                    default:
                        throw new Exception("Invalid table name");
                }

                foreach (string stationMuid in stationMuids)
                {
                    stations.Add((DataSource.DataTypes.m_Station)dataTables["m_Station"].Get(stationMuid, false, true));
                }
            }
            return stations;
        }
        #endregion
        
        #region Keep boundary conditions in other datatables
        /// <summary>
        /// Only "msm_Link" is handled: for each kept link whose from-node is on the removed node
        /// list, the boundary rows on that node are returned. The to-node is not checked here. Any
        /// other table name returns an empty list without error. A node shared by several kept
        /// links yields its boundaries repeatedly.
        /// </summary>
        public static List<DataSource.DataTypes.msm_BBoundary> KeepBoundaryConditions(IDataTableContainer dataTables, string tableName, Dictionary<string, List<string>> removedMuids)
        {
            var boundaryConditions = new List<DataSource.DataTypes.msm_BBoundary>();
            switch (tableName)
            {
                case "msm_Link":
                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }
                        var link = (DataSource.DataTypes.msm_Link)dataTables[tableName].Get(muid, false, true);
                        if (removedMuids["msm_Node"].Contains(link._FromNodeID))
                        {
                            var boundaryConditionMuids = dataTables["msm_BBoundary"].GetMUIDs("NodeID", link._FromNodeID, false, null, false);
                            foreach (var boundaryConditionMuid in boundaryConditionMuids)
                            {
                                boundaryConditions.Add((DataSource.DataTypes.msm_BBoundary)dataTables["msm_BBoundary"].Get(boundaryConditionMuid, false, true));
                            }
                        }

                        
                    }
                    break;
            }
            return boundaryConditions;
        }
        #endregion

        
        #region Keep load point
        /// <summary>
        /// For kept nodes or links, returns the load points attached to them through "NodeId" or
        /// "LinkId" that are nonetheless on the removed load point list. removedMuids needs the
        /// tableName key and "msm_LoadPoint". Other table names throw a plain Exception.
        /// </summary>
        public static List<DataSource.DataTypes.msm_LoadPoint> KeepLoadPoints(IDataTableContainer dataTables, string tableName, Dictionary<string, List<string>> removedMuids)
        {
            var loadPoints = new List<DataSource.DataTypes.msm_LoadPoint>();
            
            switch (tableName)
            {
                case "msm_Node":
                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }
                        
                        // Single quotes in the MUID are doubled for the filter text. For example,
                        // "A'1" gives the filter NodeId='A''1'.
                        foreach (var loadPointMuid in dataTables["msm_LoadPoint"].GetMUIDsWhere(string.Format("{0}='{1}'", "NodeId", muid.Replace("'", "''"))))
                        {
                            if (removedMuids["msm_LoadPoint"].Contains(loadPointMuid))
                            {
                                loadPoints.Add((DataSource.DataTypes.msm_LoadPoint)dataTables["msm_LoadPoint"].Get(loadPointMuid, false, true));    
                            }
                        }
 
                    }
                    break;
                case "msm_Link":
                    foreach (var muid in dataTables[tableName].GetMUIDs())
                    {
                        if (removedMuids[tableName].Contains(muid))
                        {
                            continue;
                        }

                        foreach (var loadPointMuid in dataTables["msm_LoadPoint"].GetMUIDsWhere(string.Format("{0}='{1}'", "LinkId", muid.Replace("'", "''"))))
                        {
                            if (removedMuids["msm_LoadPoint"].Contains(loadPointMuid))
                            {
                                loadPoints.Add((DataSource.DataTypes.msm_LoadPoint)dataTables["msm_LoadPoint"].Get(loadPointMuid, false, true));
                            }
                        }
                    }
                    break;
                default:
                    throw new Exception();
            }
            return loadPoints;
        }
        #endregion

        /// <summary>
        /// Extension that builds a display name for the database. PostGIS gives
        /// "DBName@ServerName", so server "srv" with database "model" gives "model@srv". SpatiaLite
        /// gives the file path, and any other type gives an empty string.
        /// </summary>
        public static string GetDatabaseName(this ProjectModuleSelectionData projectModuleSelectionData)
        {
            switch (projectModuleSelectionData.DBType)
            {
                case DBTypes.PostGIS:
                    return string.Format("{1}@{0}", projectModuleSelectionData.ServerName, projectModuleSelectionData.DBName);
                case DBTypes.SpatiaLite:
                    return projectModuleSelectionData.DBFilePath;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Counts, for every node in "msm_Node", how many elements of the six link-like tables
        /// touch it. It then returns the MUIDs of links in "msm_Link" whose chosen end has a count
        /// of exactly 1, meaning that link is the only element there. Only links with both ends
        /// present in "msm_Node" are considered. Pumps, weirs and similar elements add to the
        /// counts but are never returned.
        /// </summary>
        public static List<string> GetEndEdges(IDataTableContainer tables, LinkNodeType linkEnum)
        {
            // Every node starts at zero, and node ids not in "msm_Node" never get an entry, so the
            // connection counting ignores them.
            Dictionary<string, int> nodeDictionary = tables["msm_Node"].GetMUIDs().ToDictionary(muid => muid, muid => 0);

            AddNodeConnections(tables, nodeDictionary, "msm_Link", "_FromNodeID", "_ToNodeID");
            AddNodeConnections(tables, nodeDictionary, "msm_Pump", "_FromNodeID", "_ToNodeID");
            AddNodeConnections(tables, nodeDictionary, "msm_Weir", "_FromNodeID", "_ToNodeID");
            AddNodeConnections(tables, nodeDictionary, "msm_Orifice", "_FromNodeID", "_ToNodeID");
            AddNodeConnections(tables, nodeDictionary, "msm_Valve", "_FromNodeID", "_ToNodeID");
            AddNodeConnections(tables, nodeDictionary, "msm_CurbInlet", "_FromNodeID", "_ToNodeID");

            var fromToFields = new List<string> { "_FromNodeID", "_ToNodeID" };

            Dictionary<string, List<object>> muidLinks = tables["msm_Link"].GetMuidAndFieldsWhereOrder(fromToFields);
            var endEdges = new List<string>();

            foreach (var muidVal in muidLinks)
            {
                if (muidVal.Value[0] != null && muidVal.Value[1] != null
                    && nodeDictionary.ContainsKey((string)muidVal.Value[0])
                    && nodeDictionary.ContainsKey((string)muidVal.Value[1]))
                {
                    // Worked case: node N touched only by link L as its from-node has count 1, so
                    // L is returned for From. If a pump also starts at N, the count becomes 2 and
                    // L is not returned.
                    if (nodeDictionary[(string)muidVal.Value[0]] == 1 && linkEnum == LinkNodeType.From)
                    {
                        endEdges.Add(muidVal.Key);
                    }

                    if (nodeDictionary[(string)muidVal.Value[1]] == 1 && linkEnum == LinkNodeType.To)
                    {
                        endEdges.Add(muidVal.Key);
                    }
                }
            }
            return endEdges;
        }

        /// <summary>
        /// Adds one to the count of each end node of every row in the given table. Null ends and
        /// nodes without an entry in nodeDictionary are skipped. A row whose two ends are the same
        /// node adds 2 to that node.
        /// </summary>
        internal static void AddNodeConnections(IDataTableContainer tables, Dictionary<string, int> nodeDictionary, string tableName, string fromNodeField, string toNodeField)
        {
            var selectField = new List<string> { fromNodeField, toNodeField };
            Dictionary<string, List<object>> muids = tables[tableName].GetMuidAndFieldsWhereOrder(selectField);

            foreach (var muidVal in muids)
            {

                if (muidVal.Value[0] != null && nodeDictionary.ContainsKey((string)muidVal.Value[0]))
                {
                    nodeDictionary[(string)muidVal.Value[0]] += 1;
                }

                if (muidVal.Value[1] != null && nodeDictionary.ContainsKey((string)muidVal.Value[1]))
                {
                    nodeDictionary[(string)muidVal.Value[1]] += 1;
                }
            }
        }

        /// <summary>
        /// Looks up the description of a boundary TypeNo in the "msm_BBoundary" domain. A null
        /// code, a missing domain or an unknown code gives an empty string.
        /// </summary>
        private static string GetBoundaryType(IDataTableContainer datatables, int? code)
        {
            var domain = datatables.GetDomain("msm_BBoundary", "TypeNo");
            if (code == null)
            {
                return string.Empty;
            }

            if (domain != null)
            {
                if (domain.ContainsKey(code.Value))
                {
                    return domain[code.Value];
                }
            }
            return string.Empty;
        }
    }
}
