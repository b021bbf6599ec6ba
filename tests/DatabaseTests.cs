/*
 * Integration tests for DatasourceHelper and SubmodelManagerHelper against real databases. They
 * use SpatiaLite files in a temp folder and a PostgreSQL server on localhost:5432 with the
 * postgres account. Selections built by the PostGIS and SpatiaLite helpers are checked for field
 * validation, refusal of the same database as target, creation with the expected schema,
 * connection tests and boundary candidates. A test that creates a database removes it in a finally
 * block: it deletes the folder recursively, or drops the PostgreSQL database over a separate
 * unpooled connection.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataTables;
using LANNOLOR.Amelia.ProjectNodeData.Interface;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using LANNOLOR.Amelia.Tools.SubmodelManager;
using LANNOLOR.Amelia.Tools.SubmodelManager.Properties;
using Npgsql;
using Xunit;

namespace SubmodelManager.Tests
{
    public class DatabaseTests
    {
        // The local PostgreSQL server that .ci/run starts.
        private const string Server = "localhost";
        private const int Port = 5432;
        private const string User = "postgres";
        private const string Password = "postgres";

        /// <summary>
        /// Builds a complete PostGIS selection that Validate accepts; tests then change one field
        /// to provoke one error.
        /// </summary>
        private static ProjectModuleSelectionData PostGIS(string database)
        {
            return new ProjectModuleSelectionData { DBType = DBTypes.PostGIS, ServerName = Server, DBName = database, Port = Port, UserName = User, Password = Password };
        }

        /// <summary>
        /// A SpatiaLite selection needs only the file path.
        /// </summary>
        private static ProjectModuleSelectionData SpatiaLite(string path)
        {
            return new ProjectModuleSelectionData { DBType = DBTypes.SpatiaLite, DBFilePath = path };
        }

        [Fact]
        public void ValidateGivesTheMessageOfTheMissingField()
        {
            string error;
            // Both full selections pass, and error is expected to be null on success.
            Assert.True(DatasourceHelper.Validate(PostGIS("model"), out error));
            Assert.True(DatasourceHelper.Validate(SpatiaLite("model.sqlite"), out error));
            Assert.Null(error);

            // Each case breaks one field of a valid PostGIS selection and names the resource
            // message Validate must give. Port 0 counts as invalid, and both null and empty
            // strings are refused.
            var cases = new (Action<ProjectModuleSelectionData> Change, string Message)[]
            {
                (s => s.ServerName = "", Resources.CloneDatabaseErrorServerBlank),
                (s => s.DBName = null, Resources.CloneDatabaseErrorDatabaseBlank),
                (s => s.Port = 0, Resources.CloneDatabaseErrorPortInvalid),
                (s => s.UserName = "", Resources.CloneDatabaseErrorUserBlank),
                (s => s.Password = null, Resources.CloneDatabaseErrorPasswordBlank)
            };
            foreach (var c in cases)
            {
                // A fresh selection per case keeps one change from masking the next.
                var selection = PostGIS("model");
                c.Change(selection);
                Assert.False(DatasourceHelper.Validate(selection, out error));
                Assert.Equal(c.Message, error);
            }

            Assert.False(DatasourceHelper.Validate(SpatiaLite(""), out error));
            Assert.Equal(Resources.CloneDatabaseErrorFilenameBlank, error);
        }

        [Fact]
        public void ReflectionChecksRefuseOnlyTheSameDatabase()
        {
            string error;
            // Database and server names differ only in case, yet both checks treat the two as the
            // same target and each reports its own resource message.
            var same = PostGIS("MODEL");
            same.ServerName = "LOCALHOST";
            Assert.False(DatasourceHelper.ValidateSelfReflection(PostGIS("model"), same, out error));
            Assert.Equal(Resources.CloneDatabaseErrorSelfRelection, error);
            Assert.False(SubmodelManagerHelper.ValidateReflection(PostGIS("model"), same, out error));
            Assert.Equal(Resources.SubmodelManagerErrorRelection, error);
            // ValidateSelfReflection also compares SpatiaLite file paths without regard to case.
            Assert.False(DatasourceHelper.ValidateSelfReflection(SpatiaLite("a.sqlite"), SpatiaLite("A.sqlite"), out error));
            Assert.Equal(Resources.CloneDatabaseErrorSelfRelectionFilename, error);
            Assert.False(SubmodelManagerHelper.ValidateReflection(SpatiaLite("a.sqlite"), SpatiaLite("a.sqlite"), out error));
            Assert.Equal(Resources.SubmodelManagerErrorRelectionFilename, error);

            // A different port alone is enough for the two selections to count as different.
            var otherPort = PostGIS("model");
            otherPort.Port = 5433;
            Assert.True(DatasourceHelper.ValidateSelfReflection(PostGIS("model"), otherPort, out error));
            Assert.True(SubmodelManagerHelper.ValidateReflection(PostGIS("model"), otherPort, out error));
            Assert.True(DatasourceHelper.ValidateSelfReflection(SpatiaLite("a.sqlite"), SpatiaLite("b.sqlite"), out error));
            // A SpatiaLite source with a PostGIS target is allowed, and error is left null.
            Assert.True(SubmodelManagerHelper.ValidateReflection(SpatiaLite("model"), PostGIS("model"), out error));
            Assert.Null(error);
        }

        [Fact]
        public void CreateDatabaseMakesAClosedSpatiaLiteModel()
        {
            // A folder named with a new GUID keeps repeated runs from meeting each other's files.
            string folder = Path.Combine(Path.GetTempPath(), "submodel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string error;
                // The path has no extension; the asserts below expect .sqlite to be added, while a
                // path already ending in .db keeps its name.
                var selection = SpatiaLite(Path.Combine(folder, "model"));
                Assert.False(DatasourceHelper.Exists(selection, out error));
                var database = (DataSourceSpatiaLite)DatasourceHelper.CreateDatabase(selection, 4326, out error);
                Assert.Null(error);
                // The database comes back closed, so it must be opened before a query.
                Assert.Null(database.Connection);
                Assert.Equal(Path.Combine(folder, "model.sqlite"), database.DbFileName);
                Assert.Equal(database.DbFileName, database.AsProjectModuleSelectionData().DBFilePath);
                Assert.Equal(selection.DBFilePath, selection.GetDatabaseName());
                Assert.Equal("model.db", ((DataSourceSpatiaLite)SpatiaLite("model.db").AsDataSource()).DbFileName);
                Assert.True(DatasourceHelper.Exists(selection, out error));

                database.OpenDatabase();
                var tables = database.Query("SELECT name FROM sqlite_master WHERE type = 'table'").Select(row => (string)row[0]);
                // The file must hold exactly the tables that Model.SchemaTables lists.
                Assert.Equal(Model.SchemaTables.OrderBy(t => t), tables.OrderBy(t => t));
                database.CloseDatabase();

                // A second create on an existing file returns null, with an error containing
                // "already exists".
                Assert.Null(DatasourceHelper.CreateDatabase(selection, 4326, out error));
                Assert.Contains("already exists", error);
                Assert.Null(DatasourceHelper.CreateDatabase(SpatiaLite(null), 4326, out error));
                Assert.Equal(Resources.CloneDatabaseErrorFilenameBlank, error);
            }
            finally
            {
                // Removes the folder and the created file even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TestConnectionsLogInToThePostgreSqlServer()
        {
            string error;
            // Needs the local server to be running; the wrong-password and unknown-database errors
            // carry PostgreSQL's own message text.
            Assert.True(DatasourceHelper.TestConnectionDefaultDatabase(Server, Port, User, Password, out error));
            Assert.True(DatasourceHelper.TestConnectionDatabase(Server, Port, User, Password, "postgres", out error));
            Assert.Null(error);
            Assert.False(DatasourceHelper.TestConnectionDefaultDatabase(Server, Port, User, "wrong", out error));
            Assert.Contains("password authentication failed", error);
            Assert.False(DatasourceHelper.TestConnectionDatabase(Server, Port, User, Password, "no_such_model", out error));
            Assert.Contains("does not exist", error);
        }

        [Fact]
        public void CreateDatabaseMakesAPostgreSqlModel()
        {
            // A GUID in "N" format is 32 hex digits without hyphens, so each run gets a new
            // database name.
            var selection = PostGIS("submodel_" + Guid.NewGuid().ToString("N"));
            try
            {
                string error;
                Assert.False(DatasourceHelper.Exists(selection, out error));
                Assert.Null(error);
                var database = (DataSourcePostGIS)DatasourceHelper.CreateDatabase(selection, 25832, out error);
                Assert.Null(error);
                Assert.Null(database.Connection);
                Assert.True(DatasourceHelper.Exists(selection, out error));
                // For PostgreSQL, GetDatabaseName gives the database name followed by @localhost.
                Assert.Equal(selection.DBName + "@localhost", selection.GetDatabaseName());

                // Turned back into a selection, the data source still names its own database.
                var back = database.AsProjectModuleSelectionData();
                Assert.True(DatasourceHelper.Validate(back, out error));
                Assert.False(DatasourceHelper.ValidateSelfReflection(selection, back, out error));

                database.OpenDatabase();
                var tables = database.Query("SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'").Select(row => (string)row[0]);
                // PostgreSQL folds unquoted table names to lower case, so the expected names are
                // lowered before the comparison.
                Assert.Equal(Model.SchemaTables.Select(t => t.ToLowerInvariant()).OrderBy(t => t), tables.OrderBy(t => t));
                // The two rows differ only in MUID, and only Sub_N1 is expected back as a boundary
                // candidate.
                database.Execute("INSERT INTO msm_BBoundary (MUID, TypeNo, NodeID) VALUES ('Sub_N1', 12, 'N1'), ('B2', 12, 'N1')");
                // The database is closed before GetBoundaryCandidateses, which is given the
                // selection rather than this data source object.
                database.CloseDatabase();
                var candidate = Assert.Single(SubmodelManagerHelper.GetBoundaryCandidateses(selection, new DataTableContainer()));
                Assert.Equal("Sub_N1", candidate.Muid);

                Assert.Null(DatasourceHelper.CreateDatabase(selection, 25832, out error));
                Assert.Contains("already exists", error);
                selection.Password = "wrong";
                // With a wrong password, Exists returns false and passes the server's
                // authentication error through error.
                Assert.False(DatasourceHelper.Exists(selection, out error));
                Assert.Contains("password authentication failed", error);
            }
            finally
            {
                // Pooling is off so the connection really closes on dispose. It targets the
                // postgres database because PostgreSQL cannot drop a database that a session is
                // connected to.
                var builder = new NpgsqlConnectionStringBuilder { Host = Server, Port = Port, Username = User, Password = Password, Database = "postgres", Pooling = false };
                using (var connection = new NpgsqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    // IF EXISTS lets cleanup run even when creation failed, and the name is quoted
                    // as an identifier.
                    new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + selection.DBName + "\"", connection).ExecuteNonQuery();
                }
            }
        }
    }
}
