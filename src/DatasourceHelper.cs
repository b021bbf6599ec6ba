/*
 * Static helpers that check, test, create and convert the database settings held in
 * ProjectModuleSelectionData, for either a PostGIS server or a SpatiaLite file, and that read
 * shapefile features into tables or shapes. Validate checks that the fields the chosen DBType
 * needs are filled in, and ValidateSelfReflection rejects a target that points at the same
 * database as the source. CreateDatabase runs Validate, builds an IDataSource through AsDataSource
 * and creates its tables. Failures come back through an out error string holding a resource text
 * or an exception message, not as exceptions.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.ProjectNodeData.Interface;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.Amelia.Tools.SubmodelManager
{
    /// <summary>
    /// Holds no state between calls; each method that opens a data source or shapefile layer also
    /// closes it.
    /// </summary>
    public static class DatasourceHelper
    {
        /// <summary>
        /// Checks run in a fixed order and the first failing field decides the error, e.g. a
        /// PostGIS target with a blank server and a blank user reports only the blank server. Any
        /// DBType other than PostGIS or SpatiaLite passes with no checks and error left null.
        /// </summary>
        public static bool Validate(ProjectModuleSelectionData target, out string error, bool checkDbName = false)
        {
            error = null;

            switch (target.DBType)
            {
                case DBTypes.PostGIS:
                    if (string.IsNullOrEmpty(target.ServerName))
                    {
                        error = Properties.Resources.CloneDatabaseErrorServerBlank;
                        return false;
                    }

                    if (string.IsNullOrEmpty(target.DBName))
                    {
                        error = Properties.Resources.CloneDatabaseErrorDatabaseBlank;
                        return false;
                    }

                    // Zero and negative ports are rejected; there is no upper bound check here.
                    if (target.Port < 1)
                    {
                        error = Properties.Resources.CloneDatabaseErrorPortInvalid;
                        return false;
                    }

                    if (string.IsNullOrEmpty(target.UserName))
                    {
                        error = Properties.Resources.CloneDatabaseErrorUserBlank;
                        return false;
                    }

                    if (string.IsNullOrEmpty(target.Password))
                    {
                        error = Properties.Resources.CloneDatabaseErrorPasswordBlank;
                        return false;
                    }

                    if (checkDbName && string.IsNullOrEmpty(target.DBName))
                    {
                        error = Properties.Resources.CloneDatabaseErrorPasswordBlank;
                        return false;
                    }

                    break;

                // A file database needs only its path; AsDataSource adds the .sqlite extension
                // later when the path has none.
                case DBTypes.SpatiaLite:
                    if (string.IsNullOrEmpty(target.DBFilePath))
                    {
                        error = Properties.Resources.CloneDatabaseErrorFilenameBlank;
                        return false;
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Guards against cloning a database onto itself. A target of a different DBType always
        /// passes, and only the fields that locate the database are compared, so user name and
        /// password play no part.
        /// </summary>
        public static bool ValidateSelfReflection(ProjectModuleSelectionData source, ProjectModuleSelectionData target, out string error)
        {
            error = null;

            if (source.DBType != target.DBType)
            {
                return true;
            }

            switch (target.DBType)
            {
                case DBTypes.PostGIS:
                    // Server and database names compare without regard to case, so "Host1" with
                    // "Model" and "host1" with "model" on the same port count as one database.
                    if (string.Compare(source.ServerName, target.ServerName, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                        string.Compare(source.DBName, target.DBName, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                        source.Port == target.Port)
                    {
                        error = Properties.Resources.CloneDatabaseErrorSelfRelection;
                        return false;
                    }

                    break;

                case DBTypes.SpatiaLite:
                    // Paths are compared as plain strings, ignoring case, with no conversion to
                    // full paths.
                    if (string.Compare(source.DBFilePath, target.DBFilePath, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        error = Properties.Resources.CloneDatabaseErrorSelfRelectionFilename;
                        return false;
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Any exception from building or querying the data source, including the null reference
        /// when AsDataSource gives null for an unknown DBType, becomes false with its message in
        /// error. False with a null error means DbExists itself returned false.
        /// </summary>
        public static bool Exists(ProjectModuleSelectionData target, out string error)
        {
            error = null;
            try
            {
                return target.AsDataSource().DbExists();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Connects with server, port and credentials only, with no database name set. The data
        /// source is closed in the finally block whether the test succeeds, fails or throws, and an
        /// exception becomes false with its message.
        /// </summary>
        public static bool TestConnectionDefaultDatabase(string server, int port, string userName, string password, out string error)
        {
            error = null;
            var dataSource = new DataSourcePostGIS(true)
            {
                DbServer = server,
                DbPort = port,
                DbUsername = userName,
                DbPasswd = password
            };
            try
            {
                return dataSource.TestConnectionDefaultDatabase();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                dataSource.CloseDatabase();
            }
        }

        /// <summary>
        /// Same pattern as TestConnectionDefaultDatabase, but with DbName set, so the named
        /// database itself is tested.
        /// </summary>
        public static bool TestConnectionDatabase(string server, int port, string userName, string password, string database,
    out string error)
        {
            error = null;
            var dataSource = new DataSourcePostGIS(true)
            {
                DbServer = server,
                DbPort = port,
                DbUsername = userName,
                DbPasswd = password,
                DbName = database
            };
            try
            {
                return dataSource.TestConnectionDatabase();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                dataSource.CloseDatabase();
            }
        }

        /// <summary>
        /// Builds a data source from the selection without opening it; the caller opens and closes
        /// it. Gives null for a DBType other than PostGIS or SpatiaLite.
        /// </summary>
        public static IDataSource AsDataSource(this ProjectModuleSelectionData target)
        {
            IDataSource database = null;
            switch (target.DBType)
            {
                case DBTypes.PostGIS:
                    database = new DataSourcePostGIS(false)
                    {
                        DbServer = target.ServerName,
                        DbName = target.DBName,
                        DbPort = target.Port,
                        DbUsername = target.UserName,
                        DbPasswd = target.Password
                    };
                    break;

                case DBTypes.SpatiaLite:
                    string path = target.DBFilePath;
                    // A path with no extension gets .sqlite, e.g. "model" becomes "model.sqlite";
                    // a path that already has any extension is kept as it is.
                    if (!Path.HasExtension(path))
                    {
                        path = Path.ChangeExtension(path, "sqlite");
                    }

                    database = new DataSourceSpatiaLite(false) { DbFileName = path };
                    break;
            }

            return database;
        }

        /// <summary>
        /// Inverse of AsDataSource for the two known data source types; any other type, or null,
        /// gives null.
        /// </summary>
        public static ProjectModuleSelectionData AsProjectModuleSelectionData(this IDataSource dataSource)
        {
            var ds = dataSource as DataSourceSpatiaLite;
            if (ds != null)
            {
                return new ProjectModuleSelectionData
                {
                    DBType = DBTypes.SpatiaLite,
                    DBFilePath = ds.DbFileName
                };
            }

            var pg = dataSource as DataSourcePostGIS;
            if (pg != null)
            {
                return new ProjectModuleSelectionData()
                {
                    DBType = DBTypes.PostGIS,
                    ServerName = pg.DbServer,
                    Port = pg.DbPort,
                    UserName = pg.DbUsername,
                    Password = pg.DbPasswd,
                    DBName = pg.DbName
                };
            }

            return null;
        }

        /// <summary>
        /// Gives a closed data source on success, or null on failure. A failed Validate gives null
        /// with its resource message, an unknown DBType gives null with error still null, and an
        /// exception from any step gives null with the exception message.
        /// </summary>
        public static IDataSource CreateDatabase(ProjectModuleSelectionData target, int srid, out string error)
        {
            bool errorExists = false;
            IDataSource database = null;
            if (Validate(target, out error))
            {
                database = target.AsDataSource();
                if (database != null)
                {
                    // The tables are built with the given SRID only after the database has been
                    // created and opened.
                    try
                    {
                        database.CreateDatabase();
                        database.OpenDatabase();
                        database.CreateAllTables(srid, null, true);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        errorExists = true;
                    }
                    finally
                    {
                        // Runs on success as well, so the returned data source is closed and the
                        // caller must open it again before use.
                        database.CloseDatabase();
                    }
                }
            }

            if (errorExists)
            {
                database = null;
            }

            return database;
        }

        /// <summary>
        /// Opens the shapefile without requiring an index, reads it through the overload below and
        /// closes the layer even when reading throws.
        /// </summary>
        public static DataTable GetAllFeatureData(string shapeFileName)
        {
            ShapeFileFeatureLayer shapeFileFeatureLayer = new ShapeFileFeatureLayer(shapeFileName);
            shapeFileFeatureLayer.RequireIndex = false;
            shapeFileFeatureLayer.Open();
            DataTable featureTable;
            try
            {
                featureTable = GetAllFeatureData(shapeFileFeatureLayer);
            }
            finally
            {
                shapeFileFeatureLayer.Close();
            }
            return featureTable;
        }

        /// <summary>
        /// Builds a string-typed table with an "ID" column for the feature id, then one column per
        /// shapefile column; a shapefile column named "ID" holds its own values in place of the
        /// feature id. The layer must already be open.
        /// </summary>
        public static DataTable GetAllFeatureData(ShapeFileFeatureLayer shapeFileFeatureLayer)
        {
            DataTable featureTable = new DataTable();
            Collection<FeatureSourceColumn> columns = shapeFileFeatureLayer.QueryTools.GetColumns();
            if (columns.All(column => column.ColumnName != "ID"))
            {
                featureTable.Columns.Add("ID");
            }
            foreach (FeatureSourceColumn column in columns)
            {
                featureTable.Columns.Add(column.ColumnName);
            }
            Collection<Feature> features = shapeFileFeatureLayer.QueryTools.GetAllFeatures(ReturningColumnsType.AllColumns);
            // Columns were added by name only, so they hold strings; one row is added per feature,
            // in the order GetAllFeatures returns them.
            for (int i = 0; i < features.Count; i++)
            {
                DataRow dr = featureTable.NewRow();
                dr["ID"] = features[i].Id;
                foreach (FeatureSourceColumn column in columns)
                {
                    dr[column.ColumnName] = features[i].ColumnValues[column.ColumnName];
                }
                featureTable.Rows.Add(dr);
            }

            return featureTable;
        }

        /// <summary>
        /// Turns a zero-based record number into a one-based feature id, e.g. record 0 reads
        /// feature "1". No columns are fetched, and the shape comes back as a MultipolygonShape, or
        /// null when the cast fails.
        /// </summary>
        public static  MultipolygonShape GetPolygonShape(string shapeFileName, int record)
        {
            var shapeFileFeatureLayer = new ShapeFileFeatureLayer(shapeFileName)
                                            {
                                                RequireIndex = false
                                            };
            shapeFileFeatureLayer.Open();
            Feature feature;
            try
            {
                feature = shapeFileFeatureLayer.QueryTools.GetFeatureById( (record+1).ToString(), ReturningColumnsType.NoColumns);
            }
            finally
            {
                shapeFileFeatureLayer.Close();
            }
            return feature.GetShape() as MultipolygonShape;
        }
    }
}
