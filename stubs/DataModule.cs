// Stand-in for the host program's data layer: the model database in a SQLite file (SpatiaLite,
// through Microsoft.Data.Sqlite) or in a PostgreSQL database (PostGIS, through Npgsql), both on
// one ADO.NET code path. It keeps no geometry columns, since nothing here reads geometry, so the
// SRID given to CreateAllTables changes nothing.
namespace LANNOLOR.Amelia.DataModule.Interface.Services
{
    using System.Collections.Generic;

    public interface IDataSource
    {
        bool DbExists();

        void CreateDatabase();

        void OpenDatabase();

        void CloseDatabase();

        void CreateAllTables(int srid, object options, bool option);
    }

    public interface IDataTableContainer
    {
        IMUTable this[string tableName] { get; }

        string ActiveModel { get; }

        Dictionary<int, string> GetDomain(string tableName, string fieldName);
    }

    /// <summary>
    /// One table of the model database. Filters are SQL conditions as the host writes them. The
    /// trailing options that every caller passes (false, null, false) are not read here.
    /// </summary>
    public interface IMUTable
    {
        string TableName { get; }

        IDataTableContainer DataTables { get; }

        List<string> GetMUIDs();

        List<string> GetMUIDs(string filter);

        List<string> GetMUIDsWhere(string where);

        List<string> GetMUIDs(string field, string value, bool option1, string option2, bool option3);

        List<string> GetMUIDs(string field1, string value1, string field2, string value2, bool option1, string option2, bool option3);

        List<string> GetMUIDs(string field1, string value1, string field2, string value2, string field3, string value3, bool option1, string option2, bool option3);

        List<string> GetMUIDs(string field, List<string> values, string option2, bool option3);

        object Get(string muid, bool option1, bool option2);

        Dictionary<string, string> GetMuidStringFieldsWhereOrder(string field, string where, string order, bool option);

        Dictionary<string, List<object>> GetMuidAndFieldsWhereOrder(List<string> fields, string where = null, string order = null);

        void MultiDeleteByCommand(List<string> muids, string option1, bool option2, bool option3);
    }

    public interface IMSSelectionTable : IMUTable
    {
        List<string> GetSelectionList();
    }

    public interface IMSMNodeTable : IMUTable
    {
        List<string> GetUpstreamLinks(string nodeId);

        List<string> GetDownstreamLinks(string nodeId);
    }
}

namespace LANNOLOR.Amelia.DataModule.Services.DataSource
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using LANNOLOR.Amelia.DataModule.Interface.Services;
    using Microsoft.Data.Sqlite;
    using Npgsql;

    public class LinkConnectivity
    {
        public List<string> UpstreamLinks { get; set; }
        public List<string> DownstreamLinks { get; set; }
    }

    public abstract class BaseDataSource : IDataSource
    {
        // Each entry is the body of a CREATE TABLE; MUID is the text key of every table.
        private static readonly string[] Schema =
        {
            "msm_Node (MUID TEXT PRIMARY KEY)",
            "msm_Link (MUID TEXT PRIMARY KEY, _FromNodeID TEXT, _ToNodeID TEXT)",
            "msm_Pump (MUID TEXT PRIMARY KEY, _FromNodeID TEXT, _ToNodeID TEXT)",
            "msm_Weir (MUID TEXT PRIMARY KEY, _FromNodeID TEXT, _ToNodeID TEXT)",
            "msm_Orifice (MUID TEXT PRIMARY KEY, _FromNodeID TEXT, _ToNodeID TEXT)",
            "msm_Valve (MUID TEXT PRIMARY KEY, _FromNodeID TEXT, _ToNodeID TEXT)",
            "msm_CurbInlet (MUID TEXT PRIMARY KEY, _FromNodeID TEXT, _ToNodeID TEXT)",
            "msm_Catchment (MUID TEXT PRIMARY KEY)",
            "msm_CatchCon (MUID TEXT PRIMARY KEY, CatchID TEXT)",
            "m_Station (MUID TEXT PRIMARY KEY, LocationType INTEGER, LocationID TEXT)",
            "m_StationCon (MUID TEXT PRIMARY KEY, StationId TEXT)",
            "m_Measurement (MUID TEXT PRIMARY KEY, MeasurementStationID TEXT)",
            "msm_BBoundary (MUID TEXT PRIMARY KEY, TypeNo INTEGER, NodeID TEXT, LinkID TEXT, CatchID TEXT, ListName TEXT)",
            "msm_LoadPoint (MUID TEXT PRIMARY KEY, NodeId TEXT, LinkId TEXT)",
            "msm_LoadPointConnection (MUID TEXT PRIMARY KEY, LoadPointId TEXT)",
            "m_Selection (MUID TEXT PRIMARY KEY, SelectionID TEXT, TableName TEXT, ItemMUID TEXT)",
            "msm_RTCSensor (MUID TEXT PRIMARY KEY, NodeLocationID TEXT, LinkLocationID TEXT, WeirLocationID TEXT, OrificeLocationID TEXT, ValveLocationID TEXT, PumpLocationID TEXT)",
            "msm_RTC (MUID TEXT PRIMARY KEY, PumpID TEXT, WeirID TEXT, ValveID TEXT, OrificeWeirID TEXT, OrifriceGateID TEXT)",
            "msm_ADComponentIni (MUID TEXT PRIMARY KEY, ConnectionTypeNo INTEGER, NodeID TEXT, NodeListFile TEXT)",
            "msm_ADDispersionLocal (MUID TEXT PRIMARY KEY, ConnectionTypeNo INTEGER, LinkID TEXT, LinkListFile TEXT)",
            "msm_LTSJobStart (MUID TEXT PRIMARY KEY, LocationNo INTEGER, LocationID TEXT)",
            "msm_LTSRunS (MUID TEXT PRIMARY KEY, LocationNo INTEGER, LocationID TEXT)",
            "msm_LTSResultLocal (MUID TEXT PRIMARY KEY, ElementTypeNo INTEGER, StatLocationNo INTEGER, StatLocation TEXT)",
            "msm_ECOLABTemplate (MUID TEXT PRIMARY KEY, TypeNo INTEGER, ConnectionTypeNo INTEGER, NodeID TEXT, LinkID TEXT, ListID TEXT)",
            "msm_ECOLABComponent (MUID TEXT PRIMARY KEY, ECOLABTemplateID TEXT)",
            "msm_ECOLABForcing (MUID TEXT PRIMARY KEY, ECOLABTemplateID TEXT)",
            "msm_ECOLABCoeff (MUID TEXT PRIMARY KEY, ECOLABTemplateID TEXT)",
            "msm_SWQPollutant (MUID TEXT PRIMARY KEY, CatchmentID TEXT)",
            "msm_LID (MUID TEXT PRIMARY KEY, CatchmentID TEXT)",
            "m_Domain (MUID TEXT PRIMARY KEY, TableName TEXT, FieldName TEXT, Code INTEGER, Description TEXT)"
        };

        public DbConnection Connection { get; private set; }

        public abstract bool DbExists();

        public abstract void CreateDatabase();

        protected abstract DbConnection NewConnection();

        /// <summary>
        /// Turns a filter as the host writes it into this database's SQL.
        /// </summary>
        internal virtual string ToSql(string filter)
        {
            return filter;
        }

        public virtual void OpenDatabase()
        {
            CloseDatabase();
            Connection = NewConnection();
            Connection.Open();
        }

        public void CloseDatabase()
        {
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        public void CreateAllTables(int srid, object options, bool option)
        {
            foreach (string table in Schema)
            {
                Execute("CREATE TABLE " + table);
            }
        }

        /// <summary>
        /// Runs a query with its values as parameters @p0, @p1, …; database NULL comes back as null.
        /// </summary>
        public List<object[]> Query(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (DbCommand command = Command(sql, values))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public int Execute(string sql, params object[] values)
        {
            using (DbCommand command = Command(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        private DbCommand Command(string sql, object[] values)
        {
            DbCommand command = Connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>
        /// For each link: the links whose to-node is its from-node (upstream) and the links whose
        /// from-node is its to-node (downstream).
        /// </summary>
        public Dictionary<string, LinkConnectivity> GetConnectivity()
        {
            List<object[]> links = Query("SELECT MUID, _FromNodeID, _ToNodeID FROM msm_Link");
            ILookup<object, string> byFromNode = links.Where(link => link[1] != null).ToLookup(link => link[1], link => (string)link[0]);
            ILookup<object, string> byToNode = links.Where(link => link[2] != null).ToLookup(link => link[2], link => (string)link[0]);
            return links.ToDictionary(link => (string)link[0], link => new LinkConnectivity
            {
                UpstreamLinks = link[1] == null ? new List<string>() : byToNode[link[1]].ToList(),
                DownstreamLinks = link[2] == null ? new List<string>() : byFromNode[link[2]].ToList()
            });
        }
    }

    public class DataSourcePostGIS : BaseDataSource
    {
        public DataSourcePostGIS(bool option)
        {
        }

        public string DbServer { get; set; }
        public int DbPort { get; set; }
        public string DbUsername { get; set; }
        public string DbPasswd { get; set; }
        public string DbName { get; set; }

        protected override DbConnection NewConnection()
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = DbServer,
                Port = DbPort,
                Username = DbUsername,
                Password = DbPasswd,
                Database = DbName,
                Pooling = false
            };
            return new NpgsqlConnection(builder.ConnectionString);
        }

        // PostgreSQL has no [name] quoting, and its StartsWith is called starts_with.
        internal override string ToSql(string filter)
        {
            return Regex.Replace(Regex.Replace(filter, @"\[(\w+)\]", "$1"), @"\bStartsWith\(", "starts_with(", RegexOptions.IgnoreCase);
        }

        public bool TestConnectionDefaultDatabase()
        {
            return OnDefaultDatabase(server => true);
        }

        public bool TestConnectionDatabase()
        {
            OpenDatabase();
            return true;
        }

        public override bool DbExists()
        {
            return OnDefaultDatabase(server => server.Query("SELECT 1 FROM pg_database WHERE datname = @p0", DbName).Count > 0);
        }

        public override void CreateDatabase()
        {
            OnDefaultDatabase(server => server.Execute("CREATE DATABASE \"" + DbName.Replace("\"", "\"\"") + "\""));
        }

        // Runs work on the server's default database postgres with the same login.
        private T OnDefaultDatabase<T>(Func<DataSourcePostGIS, T> work)
        {
            var server = new DataSourcePostGIS(false) { DbServer = DbServer, DbPort = DbPort, DbUsername = DbUsername, DbPasswd = DbPasswd, DbName = "postgres" };
            try
            {
                server.OpenDatabase();
                return work(server);
            }
            finally
            {
                server.CloseDatabase();
            }
        }
    }

    public class DataSourceSpatiaLite : BaseDataSource
    {
        public DataSourceSpatiaLite(bool option)
        {
        }

        public string DbFileName { get; set; }

        public override bool DbExists()
        {
            return File.Exists(DbFileName);
        }

        public override void CreateDatabase()
        {
            if (DbExists())
            {
                throw new IOException(string.Format("The database file {0} already exists.", DbFileName));
            }

            using (SqliteConnection connection = Connect(SqliteOpenMode.ReadWriteCreate))
            {
                connection.Open();
            }
        }

        public override void OpenDatabase()
        {
            base.OpenDatabase();
            ((SqliteConnection)Connection).CreateFunction("StartsWith", (string text, string start) => text != null && start != null && text.StartsWith(start, StringComparison.Ordinal));
        }

        protected override DbConnection NewConnection()
        {
            return Connect(SqliteOpenMode.ReadWrite);
        }

        private SqliteConnection Connect(SqliteOpenMode mode)
        {
            return new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbFileName, Mode = mode, Pooling = false }.ConnectionString);
        }
    }
}

namespace LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes
{
    public class DataObject
    {
        public string MUID { get; set; }
    }

    public class LinkObject : DataObject
    {
        public string _FromNodeID { get; set; }
        public string _ToNodeID { get; set; }
    }

    public class msm_Node : DataObject
    {
    }

    public class msm_Link : LinkObject
    {
    }

    public class msm_Pump : LinkObject
    {
    }

    public class msm_Weir : LinkObject
    {
    }

    public class msm_Orifice : LinkObject
    {
    }

    public class msm_Valve : LinkObject
    {
    }

    public class msm_CurbInlet : LinkObject
    {
    }

    public class m_Station : DataObject
    {
    }

    public class msm_BBoundary : DataObject
    {
        public string NodeID { get; set; }
        public int? TypeNo { get; set; }
    }

    public class msm_LoadPoint : DataObject
    {
    }
}

namespace LANNOLOR.Amelia.DataModule.Services.DataTables
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using LANNOLOR.Amelia.DataModule.Interface.Services;
    using LANNOLOR.Amelia.DataModule.Services.DataSource;
    using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;

    public class DataTableContainer : IDataTableContainer
    {
        public IDataSource DataSource { get; set; }

        public string ActiveModel { get; private set; }

        internal BaseDataSource Source
        {
            get { return (BaseDataSource)DataSource; }
        }

        public void SetActiveModel(string model)
        {
            ActiveModel = model;
        }

        public IMUTable this[string tableName]
        {
            get
            {
                switch (tableName)
                {
                    case "msm_Node":
                        return new MSMNodeTable(this, tableName);
                    case "m_Selection":
                        return new MSSelectionTable(this, tableName);
                    default:
                        return new MUTable(this, tableName);
                }
            }
        }

        public Dictionary<int, string> GetDomain(string tableName, string fieldName)
        {
            List<object[]> rows = Source.Query("SELECT Code, Description FROM m_Domain WHERE TableName = @p0 AND FieldName = @p1", tableName, fieldName);
            return rows.Count == 0 ? null : rows.ToDictionary(row => Convert.ToInt32(row[0]), row => (string)row[1]);
        }
    }

    public class MUTable : IMUTable
    {
        private readonly DataTableContainer container;

        public MUTable(DataTableContainer container, string tableName)
        {
            this.container = container;
            TableName = tableName;
        }

        public string TableName { get; private set; }

        public IDataTableContainer DataTables
        {
            get { return container; }
        }

        protected BaseDataSource Source
        {
            get { return container.Source; }
        }

        private List<string> Muids(string where, params object[] values)
        {
            string sql = "SELECT MUID FROM " + TableName + (where == null ? string.Empty : " WHERE " + where);
            return Source.Query(sql, values).Select(row => (string)row[0]).ToList();
        }

        // Values compare as text, so "1" finds the code 1.
        private List<string> MuidsWhereEqual(string[] fields, string[] values)
        {
            return Muids(string.Join(" AND ", fields.Select((field, i) => string.Format("CAST({0} AS TEXT) = @p{1}", field, i))), values);
        }

        public List<string> GetMUIDs()
        {
            return Muids(null);
        }

        public List<string> GetMUIDs(string filter)
        {
            return Muids(Source.ToSql(filter));
        }

        public List<string> GetMUIDsWhere(string where)
        {
            return GetMUIDs(where);
        }

        public List<string> GetMUIDs(string field, string value, bool option1, string option2, bool option3)
        {
            return MuidsWhereEqual(new[] { field }, new[] { value });
        }

        public List<string> GetMUIDs(string field1, string value1, string field2, string value2, bool option1, string option2, bool option3)
        {
            return MuidsWhereEqual(new[] { field1, field2 }, new[] { value1, value2 });
        }

        public List<string> GetMUIDs(string field1, string value1, string field2, string value2, string field3, string value3, bool option1, string option2, bool option3)
        {
            return MuidsWhereEqual(new[] { field1, field2, field3 }, new[] { value1, value2, value3 });
        }

        public List<string> GetMUIDs(string field, List<string> values, string option2, bool option3)
        {
            if (values.Count == 0)
            {
                return new List<string>();
            }

            return Muids(string.Format("CAST({0} AS TEXT) IN ({1})", field, string.Join(", ", values.Select((value, i) => "@p" + i))), values.ToArray());
        }

        /// <summary>
        /// The row as the DataTypes class named like the table, or null when there is no such row.
        /// </summary>
        public object Get(string muid, bool option1, bool option2)
        {
            Type type = typeof(DataObject).Assembly.GetType(typeof(DataObject).Namespace + "." + TableName);
            PropertyInfo[] properties = type.GetProperties();
            List<object[]> rows = Source.Query(string.Format("SELECT {0} FROM {1} WHERE MUID = @p0", string.Join(", ", properties.Select(property => property.Name)), TableName), muid);
            if (rows.Count == 0)
            {
                return null;
            }

            object item = Activator.CreateInstance(type);
            for (int i = 0; i < properties.Length; i++)
            {
                if (rows[0][i] != null)
                {
                    Type valueType = Nullable.GetUnderlyingType(properties[i].PropertyType) ?? properties[i].PropertyType;
                    properties[i].SetValue(item, Convert.ChangeType(rows[0][i], valueType));
                }
            }
            return item;
        }

        public Dictionary<string, string> GetMuidStringFieldsWhereOrder(string field, string where, string order, bool option)
        {
            var fields = new List<string> { string.Format("CAST({0} AS TEXT)", field) };
            return GetMuidAndFieldsWhereOrder(fields, where, order).ToDictionary(pair => pair.Key, pair => (string)pair.Value[0]);
        }

        public Dictionary<string, List<object>> GetMuidAndFieldsWhereOrder(List<string> fields, string where = null, string order = null)
        {
            string sql = string.Format("SELECT MUID, {0} FROM {1}", string.Join(", ", fields), TableName);
            if (where != null)
            {
                sql += " WHERE " + Source.ToSql(where);
            }

            if (order != null)
            {
                sql += " ORDER BY " + Source.ToSql(order);
            }

            return Source.Query(sql).ToDictionary(row => (string)row[0], row => row.Skip(1).ToList());
        }

        public void MultiDeleteByCommand(List<string> muids, string option1, bool option2, bool option3)
        {
            List<string> distinct = muids.Distinct().ToList();
            if (distinct.Count > 0)
            {
                Source.Execute(string.Format("DELETE FROM {0} WHERE MUID IN ({1})", TableName, string.Join(", ", distinct.Select((muid, i) => "@p" + i))), distinct.ToArray());
            }
        }
    }

    public class MSMNodeTable : MUTable, IMSMNodeTable
    {
        public MSMNodeTable(DataTableContainer container, string tableName) : base(container, tableName)
        {
        }

        public List<string> GetUpstreamLinks(string nodeId)
        {
            return Source.Query("SELECT MUID FROM msm_Link WHERE _ToNodeID = @p0", nodeId).Select(row => (string)row[0]).ToList();
        }

        public List<string> GetDownstreamLinks(string nodeId)
        {
            return Source.Query("SELECT MUID FROM msm_Link WHERE _FromNodeID = @p0", nodeId).Select(row => (string)row[0]).ToList();
        }
    }

    public class MSSelectionTable : MUTable, IMSSelectionTable
    {
        public MSSelectionTable(DataTableContainer container, string tableName) : base(container, tableName)
        {
        }

        public List<string> GetSelectionList()
        {
            return Source.Query("SELECT DISTINCT SelectionID FROM m_Selection").Select(row => (string)row[0]).ToList();
        }
    }
}
