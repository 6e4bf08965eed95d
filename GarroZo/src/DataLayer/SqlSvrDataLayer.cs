/*
 * Stores and reads climate-monitor snapshots in a SQL Server database for one source address and
 * web port, and moves old rows into SQL Server Compact archive files. Static helpers wait for the
 * server, create the database from an embedded script and open connections. The constructor then
 * builds reusable SqlCommand fields and loads a cached summary (record count, first and last id
 * and timestamp), which SerializeServer advances and SetInitialValues reloads. Most methods open a
 * fresh connection, attach it to a command field, fill its parameters, run it and detach the
 * connection in a finally block, so those fields hold no connection between calls. The reading
 * methods find snapshot ids by link, time or range, rebuild snapshots through
 * CommonDatabaseMethods, and write CSV exports or down-sampled value arrays.
 */
using System.Data.SqlServerCe;
using GarroZo;
using GarroZo.ClimateXml;
using GarroZo.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Threading;

namespace GarroZo.DataLayer {
    public class SqlSvrDataLayer : IDataLayer, System.IDisposable {
        /// <summary>
        /// Does the row-to-snapshot mapping in both directions; every save and deserialize in this
        /// class goes through it, with a connection supplied per call.
        /// </summary>
        private readonly CommonDatabaseMethods<SqlCommand> _commonDb
            = new CommonDatabaseMethods<SqlCommand>();

        // sql server has a 4gb database cap, will
        // start archiving data when 3.5 is reached
        private const Int64 MaxDbSize = 3670016000;

        /// <summary>
        /// Holds the server part of the connection string; OpenDb appends ";Initial Catalog=" and
        /// the configured database name to it on every open.
        /// </summary>
        private readonly string _dbConnectionString;
        // variables for tracking the properties of the log
        // database, needed by the main UI to populate its
        // "database" tab
        private int _recordCount;
        /// <summary>
        /// The first and last timestamps stay DateTime.MinValue, and the ids stay -1, while no row
        /// exists for this source; GetRecordSummary treats a MinValue timestamp as the cue to
        /// reload.
        /// </summary>
        private DateTime _firstTimestamp;
        private DateTime _lastTimestamp;
        /// <summary>
        /// Only SetInitialValues sets _firstServerId, while _lastServerId, _lastTimestamp and
        /// _recordCount are also advanced by reference in SerializeServer.
        /// </summary>
        private int _firstServerId;
        private int _lastServerId;

        // the climate
        private readonly ClimateAddr _sourceAddress;

        // commands that are operating on the log database
        private SqlCommand _initialValuesCommand;
        /// <summary>
        /// The count and fetch commands filter on Address and HostPort, so they only see rows of
        /// this source; the purge deletes by ID alone and takes its ids from that filtered fetch.
        /// </summary>
        private SqlCommand _checkExpiredRecordCountCommand;
        private SqlCommand _fetchExpiredRecordsCommand;
        private SqlCommand _purgeCommand;
        /// <summary>
        /// Has no parameters; sp_spaceused reports on whichever database the attached connection
        /// opened.
        /// </summary>
        private SqlCommand _fetchDatabaseSizeCommand;
        /// <summary>
        /// Handed to CommonDatabaseMethods.SerializeServer on every save, so the commands it holds
        /// are reused across calls and released in Dispose.
        /// </summary>
        private CommonDatabaseSerializerCommands<SqlCommand> _saveCommands;

        // commands for navigating and exporting snapshots
        private SqlCommand _getPrevSnapshotIdCommand;
        /// <summary>
        /// Both read the PreviousServerId or NextServerId column stored on a row, so navigation
        /// follows those stored links rather than comparing ids.
        /// </summary>
        private SqlCommand _getNextSnapshotIdCommand;

        // Search til the first match within the probe time range.
        private SqlCommand _getPriorClosestIdCommandProbe;

        // Scan all records if PriorClosestIdCommandProbe cannot find a match
        private SqlCommand _getPriorClosestIdCommandScan;

        // Search til the first match within the probe time range.
        private SqlCommand _getNextClosestIdCommandProbe;

        // Scan all records if NextClosestIdCommandProbe cannot find a match
        private SqlCommand _getNextClosestIdCommandScan;

        /// <summary>
        /// Selects the IDs inside an inclusive BETWEEN range; the full snapshots are then loaded
        /// through _commonDb.
        /// </summary>
        private SqlCommand _getSnapshotRangeCommand;
        /// <summary>
        /// The export commands are not limited to this source: they list every host with a
        /// non-empty Host, then match names and values on the concatenation Host + Address plus
        /// HostPort.
        /// </summary>
        private SqlCommand _getAllHostNamesCommand;
        private SqlCommand _getDeviceSensorNamesByHostNameCommand;
        private SqlCommand _getAllSensorValuesByHostNameCommand;
        /// <summary>
        /// Its CommandText is built at run time in GetSampledSensorData, because the list of server
        /// ids goes inline into an IN clause; only the device id and sensor name are parameters.
        /// </summary>
        private SqlCommand _getSampledSnapshotRangeCommand;
        /// <summary>
        /// Returns id and time sorted by FetchTime, which the sampling loop needs in order to step
        /// through the window.
        /// </summary>
        private SqlCommand _getIdAndFetchTimeCommand;

        // allows refreshing the DB count
        public int GetRecordCount() {
            // Cached value; it only changes through SerializeServer or SetInitialValues, so rows
            // written by other instances show up only after a reload.
            return this._recordCount;
        }

        /// <summary>
        /// Blocks until a connection to the master database opens, retrying every 10 seconds. There
        /// is no retry limit: the loop ends on a successful open, or on an exception that is not a
        /// SqlException, which the outer catch logs at Warn and swallows. Nothing is rethrown, so a
        /// caller cannot tell the two outcomes apart.
        /// </summary>
        public static void EnsureSqlSvrIsAccessible(string dbConnectionString) {
            SqlConnection connection = null;
            try {
                int iteration = 0;
                DateTime releaseTime = DateTime.Now;
                bool needToWait = false;
                // open the master database as it doesn't require
                // a specific user other than the one specified in
                // the connection string
                while (true) {
                    try {
                        string connectionString
                        = String.Format(
                        "{0};Initial Catalog=master",
                        dbConnectionString);
                        connection
                        = new SqlConnection(connectionString);
                        connection.Open();
                        // Leaving the loop keeps the open connection in the local variable; the
                        // finally block closes it.
                        break;
                    } catch (SqlException sqlException) {
                        // these exceptions are expected so don't log them
                        if (sqlException.Message.IndexOf(
                                "The server was not found or was not accessible",
                                StringComparison.InvariantCultureIgnoreCase
                             ) == -1
                             && sqlException.Message.IndexOf(
                                 "timeout period elapsed prior to completion",
                                 StringComparison.InvariantCultureIgnoreCase
                             ) == -1
                             && sqlException.Message.IndexOf(
                                 "No process is on the other end of the pipe",
                                 StringComparison.InvariantCultureIgnoreCase
                             ) == -1) {
                            // Only messages matching none of the three substrings reach here,
                            // compared case-insensitively; ToString puts the full exception with
                            // its stack trace in the log.
                            Logger.Log(
                              LogLevel.Warn,
                              "Recieved unexpected SqlException while checking connection to SQL Server: {0}",
                              sqlException.ToString());
                        }
                    }
                    // The failed connection is disposed before the next attempt creates a new one;
                    // a successful attempt never reaches this line because of the break.
                    if (connection != null) { connection.Dispose(); }
                    needToWait = true;
                    // Each failed attempt waits 10 seconds on top of however long the failed open
                    // took.
                    Thread.Sleep(10000);
                    // Warns on every third failure. Example: with attempts failing at once,
                    // iterations 3, 6 and 9 log about 30, 60 and 90 seconds, measured from
                    // releaseTime, the moment the method started.
                    if (++iteration % 3 == 0) {
                        Logger.Log(
                          LogLevel.Warn,
                          "Have not been able to contact SQL Server for {0:###} seconds.",
                          (DateTime.Now - releaseTime).TotalSeconds);
                    }
                }
                // needToWait is true only if at least one attempt failed, so a server reachable on
                // the first try adds no extra delay.
                if (needToWait) {
                    // wait 10 seconds more in the hopes that SQL Server really is alive
                    Thread.Sleep(10000);
                }
            } catch (Exception e) {
                Logger.Log(LogLevel.Warn, "EnsureSqlSvrIsAccessible: Exception : {0}", e.Message);
            } finally {
                // Closes the connection left open by the successful attempt; on the retry path it
                // was already disposed.
                if (connection != null) { CloseDb(ref connection); }
            }
        }

        /// <summary>
        /// Creates the application database from an embedded script when db_id on master reports it
        /// missing. Every exception, including one partway through the script, is logged at Warn
        /// and swallowed; batches that already ran are not undone.
        /// </summary>
        public static void EnsureDatabaseExists(string connectionString) {
            SqlConnection connection = null;
            try {
                // open the master database as it doesn't require
                // a specific user other than the one specified in
                // the connection string
                connection = OpenDb(connectionString, "master");
                // db_id returns NULL for an unknown name, which ExecuteScalar gives back as
                // DBNull.Value; any other value means the database exists and no script runs.
                using (SqlCommand command = new SqlCommand(string.Format("select db_id('{0}')", Config.DatabaseName), connection)) {
                    object result = command.ExecuteScalar();
                    if (result == DBNull.Value) {
                        string script = DataLayerUtilities.GetResourceContents("GarroZo.DataLayer.SqlSvrDatabaseCreationScript-V2009-06-30.sql");
                        // The script is split into batches on the literal "GO;", and each batch
                        // runs as its own ExecuteNonQuery on this same command object after its
                        // placeholders are filled in.
                        string[] commands = script.Split(new string[] { "GO;" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string commandText in commands) {
                            if (!string.IsNullOrEmpty(commandText)) {
                                // replace the database name/path with the right values
                                command.CommandText =
                                  commandText.Replace("{$DatabaseName$}", Config.DatabaseName).Replace("{$DataFilePath$}", Config.DataPath);
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Logger.Log(LogLevel.Warn, "Ensure SQL Database Exists: Exception : {0}", e.Message);
            } finally {
                if (connection != null) { CloseDb(ref connection); }
            }
        }
        /// <summary>
        /// Instance form: connects to the configured application database with this instance's
        /// server connection string.
        /// </summary>
        private SqlConnection OpenDb() {
            return OpenDb(this._dbConnectionString, Config.DatabaseName);
        }
        /// <summary>
        /// Appends the catalog to the given string and returns a connection that is already open;
        /// the caller owns it and must close it, which this class does through CloseDb. An open
        /// failure throws from SqlConnection.Open.
        /// </summary>
        public static SqlConnection OpenDb(string dbConnectionString, string defaultDatabase) {
            string connectionString
              = String.Format(
                "{0};Initial Catalog={1}",
                dbConnectionString,
                defaultDatabase);
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Closes the connection and sets the caller's variable to null through ref, so a later
        /// call on the same variable, such as one in a finally block, does nothing.
        /// </summary>
        private static void CloseDb(ref SqlConnection connection) {
            if (connection == null) { return; }
            connection.Close();
            connection = null;
        }
        /// <summary>
        /// Command form: closes the connection a reusable command field holds and detaches it, so
        /// the next call can attach a fresh one; it does nothing for a null command or one without
        /// a connection.
        /// </summary>
        private static void CloseDb(SqlCommand command) {
            if (command == null) { return; }
            if (command.Connection == null) { return; }
            command.Connection.Close();
            command.Connection = null;
        }

        /// <summary>
        /// Width of the window tried on each side of a timestamp before falling back to a full
        /// scan: 15 seconds.
        /// </summary>
        private readonly TimeSpan PROBE_TIME_RANGE = new TimeSpan(0, 0, 15);

        private SqlSvrDataLayer() {
        }

        /// <summary>
        /// CreateCommands must run before SetInitialValues, which uses _initialValuesCommand. A
        /// failure in either is logged at Low with the source address and rethrown, so the
        /// constructor never returns a half-built instance.
        /// </summary>
        public SqlSvrDataLayer(ClimateAddr sourceAddress, string dbConnectionString) {
            this._sourceAddress = sourceAddress;
            try {
                // save our context
                this._dbConnectionString = dbConnectionString;
                // create the database commands we will use on all calls
                CreateCommands();
                // get the count and range of values that are in our
                // database for the main UI's "databases" tab
                SetInitialValues();
            } catch (Exception e) {
                Logger.Log(LogLevel.Low, "ClimateXml {0} Init : Exception : {1}", sourceAddress, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds every reusable command without a connection; each method attaches one only for
        /// the length of its own call.
        /// </summary>
        private void CreateCommands() {
            // Aggregates over all rows of this source in one pass; COUNT(*) yields one row even
            // when nothing matches, which SetInitialValues relies on.
            _initialValuesCommand = new SqlCommand(@"SELECT count(*) AS RecordCount, MIN(ID) AS FirstServerId, MIN(FetchTime) AS FirstTimestamp, MAX(ID) AS LastServerId, MAX(FetchTime) AS LastTimestamp FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort)");
            this._initialValuesCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._initialValuesCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            // Deletes by ID only; ArchiveOldLogRecords supplies ids that came from the
            // source-filtered fetch.
            _purgeCommand = new SqlCommand(@"DELETE FROM Servers WHERE ID = @Id");
            this._purgeCommand.Parameters.Add("@Id", SqlDbType.Int);

            _checkExpiredRecordCountCommand = new SqlCommand(@"SELECT COUNT(*) FROM Servers WHERE (FetchTime < @FetchTime) AND (Address = @Address) AND (HostPort = @HostPort)");
            this._checkExpiredRecordCountCommand.Parameters.Add("@FetchTime", SqlDbType.DateTime);
            this._checkExpiredRecordCountCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._checkExpiredRecordCountCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            // TOP(300) caps one archiving pass at 300 rows; the remaining expired rows wait for a
            // later call.
            _fetchExpiredRecordsCommand = new SqlCommand(@"SELECT TOP(300) * FROM Servers WHERE (FetchTime < @FetchTime) AND (Address = @Address) AND (HostPort = @HostPort)");
            this._fetchExpiredRecordsCommand.Parameters.Add("@FetchTime", SqlDbType.DateTime);
            this._fetchExpiredRecordsCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._fetchExpiredRecordsCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            // sp_spaceused returns two result sets; GetCurrentDatabaseSize reads the data column
            // of the second one.
            _fetchDatabaseSizeCommand = new SqlCommand(@"exec sp_spaceused");

            this._saveCommands = new CommonDatabaseSerializerCommands<SqlCommand>();

            _getPrevSnapshotIdCommand = new SqlCommand(@"SELECT PreviousServerId FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (ID = @ID)");
            this._getPrevSnapshotIdCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getPrevSnapshotIdCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getPrevSnapshotIdCommand.Parameters.Add("@ID", SqlDbType.Int);

            _getNextSnapshotIdCommand = new SqlCommand(@"SELECT NextServerId FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (ID = @ID)");
            this._getNextSnapshotIdCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getNextSnapshotIdCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getNextSnapshotIdCommand.Parameters.Add("@ID", SqlDbType.Int);

            _getPriorClosestIdCommandProbe = new SqlCommand(@"SELECT MIN(ID) AS Id, MIN(FetchTime) AS FetchTime FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (FetchTime >= @FetchTime) AND (FetchTime > @LowerBoundFetchTime)");
            this._getPriorClosestIdCommandProbe.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getPriorClosestIdCommandProbe.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getPriorClosestIdCommandProbe.Parameters.Add("@FetchTime", SqlDbType.DateTime);
            this._getPriorClosestIdCommandProbe.Parameters.Add("@LowerBoundFetchTime", SqlDbType.DateTime);

            _getPriorClosestIdCommandScan = new SqlCommand(@"SELECT MIN(ID) AS Id, MIN(FetchTime) AS FetchTime FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (FetchTime >= @FetchTime)");
            this._getPriorClosestIdCommandScan.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getPriorClosestIdCommandScan.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getPriorClosestIdCommandScan.Parameters.Add("@FetchTime", SqlDbType.DateTime);

            _getNextClosestIdCommandProbe = new SqlCommand(@"SELECT MAX(ID) AS Id, MAX(FetchTime) AS FetchTime FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (FetchTime < @FetchTime) AND (FetchTime > @UpperBoundFetchTime)");
            this._getNextClosestIdCommandProbe.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getNextClosestIdCommandProbe.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getNextClosestIdCommandProbe.Parameters.Add("@FetchTime", SqlDbType.DateTime);
            this._getNextClosestIdCommandProbe.Parameters.Add("@UpperBoundFetchTime", SqlDbType.DateTime);

            _getNextClosestIdCommandScan = new SqlCommand(@"SELECT MAX(ID) AS Id, MAX(FetchTime) AS FetchTime FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (FetchTime < @FetchTime)");
            this._getNextClosestIdCommandScan.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getNextClosestIdCommandScan.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getNextClosestIdCommandScan.Parameters.Add("@FetchTime", SqlDbType.DateTime);

            _getSnapshotRangeCommand = new SqlCommand(@"SELECT * FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (ID BETWEEN @IDStart AND @IDEnd)");
            this._getSnapshotRangeCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getSnapshotRangeCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getSnapshotRangeCommand.Parameters.Add("@IDStart", SqlDbType.Int);
            this._getSnapshotRangeCommand.Parameters.Add("@IDEnd", SqlDbType.Int);

            // Lists each device and sensor name pair once for a host, sorted by device and then
            // sensor, and becomes the CSV header in StreamAllSensorData.
            String query1 = @"SELECT DISTINCT Devices.Name AS DeviceName, Sensors.NiceName AS SensorNiceName";
            String query2 = @"FROM Servers INNER JOIN Devices ON Servers.ID = Devices.ParentServerId INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
            String query3 = @"WHERE (Servers.Host + Servers.Address = @HostAndAddress) AND (Servers.HostPort = @HostPort)";
            string query = string.Format("{0} {1} {2} ORDER BY DeviceName, SensorNiceName", query1, query2, query3);
            _getDeviceSensorNamesByHostNameCommand = new SqlCommand(query);
            this._getDeviceSensorNamesByHostNameCommand.Parameters.Add("@HostAndAddress", SqlDbType.NVarChar, 100);
            this._getDeviceSensorNamesByHostNameCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            // Returns one row per sensor value, sorted by time and then in the same device and
            // sensor order as the header query, so the values of one snapshot come out in header
            // order.
            query1 = @"SELECT Servers.FetchTime, Servers.ID AS ServerID, Devices.Name AS DeviceName, Sensors.Value, Sensors.NiceName AS SensorNiceName";
            query2 = @"FROM Servers INNER JOIN Devices ON Servers.ID = Devices.ParentServerId INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
            query3 = @"WHERE (Servers.Host + Servers.Address = @HostAndAddress) AND (HostPort = @HostPort)";
            query = string.Format("{0} {1} {2} ORDER BY Servers.FetchTime, DeviceName, SensorNiceName", query1, query2, query3);
            _getAllSensorValuesByHostNameCommand = new SqlCommand(query);
            this._getAllSensorValuesByHostNameCommand.Parameters.Add("@HostAndAddress", SqlDbType.NVarChar, 100);
            this._getAllSensorValuesByHostNameCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            // Lists every source in the database, skipping rows with a null or empty Host; Host +
            // Address becomes the key the two queries above filter on.
            _getAllHostNamesCommand = new SqlCommand(@"SELECT DISTINCT  Host, Address, HostPort, Host + Address AS HostAndAddress FROM Servers WHERE (Host IS NOT NULL) AND (Host <> '') ORDER BY HostAndAddress");



            // Only ID and FetchTime are needed for the sampling window; BETWEEN includes both
            // ends.
            query1 = @"SELECT ID,FetchTime";
            query2 = @"FROM Servers";
            query3 = @"WHERE (FetchTime BETWEEN @FetchTimeStart AND @FetchTimeEnd) AND (Address = @Address) AND (HostPort = @HostPort)";
            query = string.Format("{0} {1} {2} ORDER BY FetchTime", query1, query2, query3);
            this._getIdAndFetchTimeCommand = new SqlCommand(query);
            this._getIdAndFetchTimeCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getIdAndFetchTimeCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getIdAndFetchTimeCommand.Parameters.Add("@FetchTimeStart", SqlDbType.DateTime);
            this._getIdAndFetchTimeCommand.Parameters.Add("@FetchTimeEnd", SqlDbType.DateTime);

            // Left without CommandText here; GetSampledSensorData sets it before each run.
            this._getSampledSnapshotRangeCommand = new SqlCommand();
            this._getSampledSnapshotRangeCommand.Parameters.Add("@DeviceId", SqlDbType.NVarChar, 100);
            this._getSampledSnapshotRangeCommand.Parameters.Add("@Name", SqlDbType.NVarChar, 100);
        }

        /// <summary>
        /// Reloads the cached summary for this source. No rows gives count 0, ids -1 and timestamps
        /// DateTime.MinValue, since MIN and MAX over nothing are NULL. Errors are logged at Error
        /// and rethrown, and the connection is closed and detached on both paths.
        /// </summary>
        private void SetInitialValues() {
            try {
                this._initialValuesCommand.Connection = OpenDb();

                this._initialValuesCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                this._initialValuesCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;

                using (SqlDataReader summaryReader = _initialValuesCommand.ExecuteReader()) {
                    if (summaryReader != null) {
                        // Read's result is not checked, because the aggregate query always
                        // produces exactly one row.
                        summaryReader.Read();

                        // COUNT(*) comes back as int, so the direct cast holds; the MIN and MAX
                        // columns need the DBNull checks below.
                        this._recordCount = (int)summaryReader["RecordCount"];
                        this._firstServerId = summaryReader["FirstServerId"] == DBNull.Value ? -1 : (int)summaryReader["FirstServerId"];
                        this._firstTimestamp = summaryReader["FirstTimestamp"] == DBNull.Value ? DateTime.MinValue : (DateTime)summaryReader["FirstTimestamp"];
                        this._lastServerId = summaryReader["LastServerId"] == DBNull.Value ? -1 : (int)summaryReader["LastServerId"];
                        this._lastTimestamp = summaryReader["LastTimestamp"] == DBNull.Value ? DateTime.MinValue : (DateTime)summaryReader["LastTimestamp"];
                    }
                }
            } catch (Exception e) {
                Logger.Log(
                    LogLevel.Error,
                    "Unable to complete database record count lookup.  Exception: {0}",
                    e.ToString());
                throw;
            } finally {
                SqlConnection connection = this._initialValuesCommand.Connection;
                CloseDb(ref connection);
                this._initialValuesCommand.Connection = null;
            }
        }

        /// <summary>
        /// Disposes the reusable commands and the shared save command set; connections are closed
        /// by the methods that open them, so none are closed here.
        /// </summary>
        public void Dispose() {
            if (this._purgeCommand != null) { this._purgeCommand.Dispose(); }
            if (this._checkExpiredRecordCountCommand != null) { this._checkExpiredRecordCountCommand.Dispose(); }
            if (this._fetchExpiredRecordsCommand != null) { this._fetchExpiredRecordsCommand.Dispose(); }
            if (this._initialValuesCommand != null) { this._initialValuesCommand.Dispose(); }
            if (this._getPrevSnapshotIdCommand != null) { this._getPrevSnapshotIdCommand.Dispose(); }
            if (this._getNextSnapshotIdCommand != null) { this._getNextSnapshotIdCommand.Dispose(); }
            if (this._getPriorClosestIdCommandProbe != null) { this._getPriorClosestIdCommandProbe.Dispose(); }
            if (this._getPriorClosestIdCommandScan != null) { this._getPriorClosestIdCommandScan.Dispose(); }
            if (this._getNextClosestIdCommandProbe != null) { this._getNextClosestIdCommandProbe.Dispose(); }
            if (this._getNextClosestIdCommandScan != null) { this._getNextClosestIdCommandScan.Dispose(); }
            if (this._getSnapshotRangeCommand != null) { this._getSnapshotRangeCommand.Dispose(); }
            if (this._getDeviceSensorNamesByHostNameCommand != null) { this._getDeviceSensorNamesByHostNameCommand.Dispose(); }
            if (this._getAllSensorValuesByHostNameCommand != null) { this._getAllSensorValuesByHostNameCommand.Dispose(); }
            if (this._getAllHostNamesCommand != null) { this._getAllHostNamesCommand.Dispose(); }
            if (this._getIdAndFetchTimeCommand != null) { this._getIdAndFetchTimeCommand.Dispose(); }
            if (this._getSampledSnapshotRangeCommand != null) { this._getSampledSnapshotRangeCommand.Dispose(); }
            if (this._saveCommands != null) { this._saveCommands.Dispose(); }
        }
        /// <summary>
        /// Returns the data size in bytes that sp_spaceused reports for the connection's database.
        /// The data column holds text such as "2048 KB", split into number and unit: KB multiplies
        /// by 1024, giving 2097152, MB multiplies by 1048576, and any other unit leaves the number
        /// as it is. A reply not made of exactly two tokens, or any exception, returns
        /// Int32.MaxValue.
        /// </summary>
        private Int64 GetCurrentDatabaseSize(SqlConnection dbConnection) {
            try {
                string[] tokens;
                this._fetchDatabaseSizeCommand.Connection = dbConnection;
                using (SqlDataReader reader = this._fetchDatabaseSizeCommand.ExecuteReader()) {
                    // Skips the first result set (database name and size) to reach the one with
                    // reserved, data, index_size and unused.
                    reader.NextResult();
                    reader.Read();
                    tokens = ((string)reader["data"]).Split(' ');
                }
                if (tokens.Length != 2) { return Int32.MaxValue; }
                Int64 dbSize = Int64.Parse(tokens[0]);
                switch (tokens[1].ToUpper()) {
                    case "KB":
                        dbSize *= 1024;
                        break;
                    case "MB":
                        dbSize *= 1024 * 1024;
                        break;
                }
                return dbSize;
            } catch (Exception ex) {
                Logger.Log(LogLevel.Warn, "Got exception while trying to get database size.  Defaulting to maximum.  Exceptiion: {0}", ex.ToString());
                return Int32.MaxValue;
            } finally {
                // Only detaches: the connection belongs to the caller, ArchiveOldLogRecords, which
                // closes it.
                this._fetchDatabaseSizeCommand.Connection = null;
            }
        }


        /// <summary>
        /// Moves a batch of old rows for this source from SQL Server into the current SQL Server
        /// Compact archive file. It runs when more than 50 rows are older than
        /// Config.DataLogArchiveAge days, or when the database is over MaxDbSize, which is 3500 MB
        /// (3500 × 1048576 = 3670016000 bytes). Rows are copied into the archive first and then
        /// deleted from SQL Server inside a transaction, and the cached summary is reloaded at the
        /// end. Errors are logged, the delete transaction is rolled back, and the exception is
        /// rethrown, which skips the reload.
        /// </summary>
        public void ArchiveOldLogRecords() {
            SqlConnection readingSqlConnection = null;
            try {
                readingSqlConnection = this.OpenDb();
                SqlTransaction transaction = null;
                SqlCeConnection writingSqlCeConnection = null;
                CommonDatabaseSerializerCommands<SqlCeCommand> sqlCeCommands = null;
                try {
                    Int64 currentDBSize = this.GetCurrentDatabaseSize(readingSqlConnection);
                    // Cutoff in UTC: with an archive age of 30 days, rows fetched more than 30
                    // days before this call count as expired.
                    DateTime oldRecordExpirationDate = DateTime.UtcNow.AddDays(-Config.DataLogArchiveAge);
                    // find out how may old records there are we should archive
                    this._checkExpiredRecordCountCommand.Connection = readingSqlConnection;
                    this._checkExpiredRecordCountCommand.Parameters["@FetchTime"].Value = oldRecordExpirationDate;
                    this._checkExpiredRecordCountCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._checkExpiredRecordCountCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                    // COUNT(*) returns an int, so the scalar casts directly.
                    int expiredRecordCount = (int)this._checkExpiredRecordCountCommand.ExecuteScalar();
                    // Example: 50 expired rows on a small database skips archiving and 51 runs it.
                    // Over the size cap it runs even with no expired rows, because
                    // GetServerIdsToBeArchived then moves the cutoff past the present.
                    if ((expiredRecordCount > 50) || (currentDBSize > MaxDbSize)) {
                        // there are enough expired records to make it worth going through the archiving process
                        List<int> idsToRemove = this.GetServerIdsToBeArchived(oldRecordExpirationDate, currentDBSize, readingSqlConnection);
                        string archiveDatabasePathName = Config.CurrentLogArchiveDatabasePathName;
                        SqlCeDataLayerUtilities.RenameArchiveFileIfNearlyFull(archiveDatabasePathName);
                        SqlCeDataLayerUtilities.EnsureDatabaseFileExists(archiveDatabasePathName);
                        writingSqlCeConnection = SqlCeDataLayerUtilities.OpenDb(archiveDatabasePathName);
                        sqlCeCommands = new CommonDatabaseSerializerCommands<SqlCeCommand>();
                        CommonDatabaseMethods<SqlCeCommand> commonDatabaseOperations = new CommonDatabaseMethods<SqlCeCommand>();
                        // get the last server Id and fetch time from the archive database if there is one
                        string initialValueQuery = @"SELECT COUNT(*) AS RecordCount, MAX(ID) AS LastServerId, MAX(FetchTime) AS LastTimestamp FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort)";
                        SqlCeCommand GetInitialValueCommand = new SqlCeCommand(initialValueQuery, writingSqlCeConnection);
                        GetInitialValueCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
                        GetInitialValueCommand.Parameters.Add("@HostPort", SqlDbType.Int);
                        GetInitialValueCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                        GetInitialValueCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                        SqlCeDataReader summaryReader = GetInitialValueCommand.ExecuteReader();
                        summaryReader.Read();
                        int recordCount = (int)summaryReader["RecordCount"];
                        // An archive with no rows for this source gives -1 and DateTime.MinValue,
                        // the same defaults as SetInitialValues.
                        int lastServerId = summaryReader["LastServerId"] == DBNull.Value ? -1 : (int)summaryReader["LastServerId"];
                        DateTime lastTimestamp = summaryReader["LastTimestamp"] == DBNull.Value ? DateTime.MinValue : (DateTime)summaryReader["LastTimestamp"];
                        summaryReader.Close();
                        summaryReader.Dispose();
                        GetInitialValueCommand.Dispose();
                        int archivedRecordCount = 0;
                        // Snapshots are read over the SQL Server connection before anything is
                        // deleted, so a failure while copying leaves every source row in place.
                        IEnumerable<ServerSnapshot> snapshots = this._commonDb.DeserializeServer(idsToRemove.ToArray(), this._sourceAddress, readingSqlConnection);
                        // Serialize old sql server databases to a new sqlcompact format then remove it
                        foreach (ServerSnapshot snapshot in snapshots) {
                            commonDatabaseOperations.SerializeServer(
                              snapshot,
                              this._sourceAddress,
                              ref recordCount,
                              ref lastServerId,
                              ref lastTimestamp,
                              sqlCeCommands,
                              writingSqlCeConnection);
                        }
                        // The transaction covers only the SQL Server deletes; rows already written
                        // to the archive file are not part of it.
                        transaction = readingSqlConnection.BeginTransaction();
                        this._purgeCommand.Connection = readingSqlConnection;
                        // SqlClient refuses to run a command on a connection with a pending local
                        // transaction unless the command is enlisted in it, so the purge command
                        // must carry this transaction.
                        this._purgeCommand.Transaction = transaction;
                        // Remove old sql server database records
                        foreach (int recordToRemove in idsToRemove) {
                            this._purgeCommand.Parameters["@Id"].Value = recordToRemove;
                            this._purgeCommand.ExecuteNonQuery();
                            // Counts deletions for the event message only.
                            archivedRecordCount++;
                        }
                        transaction.Commit();
                        writingSqlCeConnection.Close();
                        Event.Register(
                          EventCategory.FileAccess,
                          EventMsgType.InformVerbose,
                          string.Format("{0} old data log records archived to File: {1}", archivedRecordCount, archiveDatabasePathName));
                        SqlCeDataLayerUtilities.ClearExcessArchiveFiles();
                    }
                } catch (Exception e) {
                    Logger.Log(
                        LogLevel.Error,
                        "Unable to complete database archive.  Exception: {0}",
                        e.ToString());
                    // Rollback runs only if BeginTransaction was reached; before that point
                    // nothing has been deleted.
                    if (transaction != null) { transaction.Rollback(); }
                    throw;
                } finally {
                    // Releases the inner block's resources whether archiving ran, was skipped or
                    // failed; the SQL Server connection is handled by the outer finally.
                    if (writingSqlCeConnection != null) { writingSqlCeConnection.Dispose(); }
                    if (sqlCeCommands != null) { sqlCeCommands.Dispose(); }
                    if (transaction != null) { transaction.Dispose(); }
                }
            } finally {
                // Detaches every command that may have used the reading connection, even ones this
                // run never reached, so the next call starts with none attached.
                CloseDb(ref readingSqlConnection);
                this._checkExpiredRecordCountCommand.Connection = null;
                this._checkExpiredRecordCountCommand.Transaction = null;
                this._fetchExpiredRecordsCommand.Connection = null;
                this._fetchExpiredRecordsCommand.Transaction = null;
                this._purgeCommand.Connection = null;
                this._purgeCommand.Transaction = null;
            }
            // update our record keeping properties after deleting records from database
            SetInitialValues();
        }
        /// <summary>
        /// Collects the ids to move, using the same source filter as the count. When the database
        /// is over MaxDbSize the cutoff becomes one hour after now, so every row of this source
        /// qualifies, still capped at 300 per call by the query. The connection belongs to the
        /// caller and is only detached here.
        /// </summary>
        private List<int> GetServerIdsToBeArchived(DateTime oldRecordExpirationDate, Int64 currentDatabaseSize, SqlConnection dbConnection) {
            // if the database is close to its max size, start archiving
            // early
            if (currentDatabaseSize > MaxDbSize) {
                oldRecordExpirationDate = DateTime.UtcNow.AddHours(1);
            }
            List<int> idsToRemove = new List<int>();
            try {
                this._fetchExpiredRecordsCommand.Connection = dbConnection;
                this._fetchExpiredRecordsCommand.Parameters["@FetchTime"].Value = oldRecordExpirationDate;
                this._fetchExpiredRecordsCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                this._fetchExpiredRecordsCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                using (SqlDataReader recordReader = this._fetchExpiredRecordsCommand.ExecuteReader()) {
                    if (recordReader != null) {
                        while (recordReader.Read()) { idsToRemove.Add((int)recordReader["ID"]); }
                        recordReader.Close();
                    }
                }
            }
            finally{
                this._fetchExpiredRecordsCommand.Connection = null;
            }
            return idsToRemove;
        }
        /// <summary>
        /// Saves one snapshot through _commonDb on a fresh connection, passing the cached count,
        /// last id and last timestamp by reference so they advance with each save. The first id and
        /// timestamp are left alone, so after a save into an empty database they stay at -1 and
        /// MinValue, which makes GetRecordSummary reload. A save failure propagates after the
        /// connection is closed.
        /// </summary>
        public void SerializeServer(ServerSnapshot snapshot) {
            SqlConnection connection = null;
            try {
                connection = OpenDb();
                // update the start and end values of the database
                _commonDb.SerializeServer(
                    snapshot,
                    this._sourceAddress,
                    ref this._recordCount,
                    ref this._lastServerId,
                    ref this._lastTimestamp,
                    _saveCommands,
                    connection);
            } finally {
                CloseDb(ref connection);
            }
        }

        /// <summary>
        /// Returns the cached summary, reloading it first when either timestamp is still
        /// DateTime.MinValue. For a source with no rows that reload happens on every call, and a
        /// failed reload throws out of this method.
        /// </summary>
        public void GetRecordSummary(out int recordCount, out DateTime firstTimestamp, out DateTime lastTimestamp) {
            // this can happen if we start scanning in the process of adding data
            if ((this._firstTimestamp == DateTime.MinValue)
                || (this._lastTimestamp == DateTime.MinValue)) {
                SetInitialValues();
            }
            recordCount = this._recordCount;
            firstTimestamp = this._firstTimestamp;
            lastTimestamp = this._lastTimestamp;
        }
        /// <summary>
        /// Cached; -1 when the source had no rows at the last reload.
        /// </summary>
        public int GetFirstSnapshotId() {
            return this._firstServerId;
        }
        public int GetLastSnapshotId() {
            return this._lastServerId;
        }
        /// <summary>
        /// Reads the PreviousServerId stored on the given row. -1 comes back both when no row with
        /// that id exists for this source (ExecuteScalar yields null) and when the column is NULL.
        /// Errors are logged and rethrown; the finally closes and detaches the connection.
        /// </summary>
        public int GetPrevSnapshotId(int currentServerId) {
            try {
                _getPrevSnapshotIdCommand.Connection = this.OpenDb();
                this._getPrevSnapshotIdCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                this._getPrevSnapshotIdCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                this._getPrevSnapshotIdCommand.Parameters["@ID"].Value = currentServerId;
                object obj = _getPrevSnapshotIdCommand.ExecuteScalar();
                if (obj != null && obj != DBNull.Value) {
                    return (int)obj;
                }
                return -1;
            } catch (Exception e) {
                Logger.Log(
                    LogLevel.Error,
                    "Unable to complete server prev record Id lookup.  Exception: {0}",
                    e.ToString());
                throw;
            } finally {
                CloseDb(this._getPrevSnapshotIdCommand);
            }
        }
        /// <summary>
        /// Mirror of GetPrevSnapshotId over NextServerId, with the same -1 and error rules.
        /// </summary>
        public int GetNextSnapshotId(int currentServerId) {
            try {
                _getNextSnapshotIdCommand.Connection = this.OpenDb();
                this._getNextSnapshotIdCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                this._getNextSnapshotIdCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                this._getNextSnapshotIdCommand.Parameters["@ID"].Value = currentServerId;
                object obj = _getNextSnapshotIdCommand.ExecuteScalar();
                if (obj != null && obj != DBNull.Value) {
                    return (int)obj;
                }
                return -1;
            } catch (Exception e) {
                Logger.Log(
                    LogLevel.Error,
                    "Unable to complete server next record Id lookup.  Exception: {0}",
                    e.ToString());
                throw;
            } finally {
                CloseDb(this._getNextSnapshotIdCommand);
            }
        }
        /// <summary>
        /// Finds the stored snapshot nearest in time to timeStamp. Each side first tries its probe
        /// query and falls back to the scan only when the probe returns no id. Each command gets
        /// its own connection, because a SqlDataReader keeps its connection busy until closed and
        /// this method opens later readers without closing the earlier ones.
        /// </summary>
        public int GetClosestIdByTimeStamp(DateTime timeStamp) {
            try {
                _getPriorClosestIdCommandProbe.Connection = this.OpenDb();
                _getPriorClosestIdCommandScan.Connection = this.OpenDb();
                _getNextClosestIdCommandProbe.Connection = this.OpenDb();
                _getNextClosestIdCommandScan.Connection = this.OpenDb();
                int priorClosestId = -1;
                int nextClosestId = -1;
                DateTime priorClosestTimestamp = DateTime.MinValue;
                DateTime nextClosestTimestamp = DateTime.MinValue;


                // Clamped because subtracting 15 seconds from a time less than 15 seconds after
                // DateTime.MinValue would throw ArgumentOutOfRangeException.
                DateTime lowerTimestampBound = ((timeStamp < DateTime.MinValue + PROBE_TIME_RANGE) ? DateTime.MinValue : (timeStamp - PROBE_TIME_RANGE));
                this._getPriorClosestIdCommandProbe.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                this._getPriorClosestIdCommandProbe.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
				this._getPriorClosestIdCommandProbe.Parameters["@FetchTime"].Value = timeStamp;
				this._getPriorClosestIdCommandProbe.Parameters["@LowerBoundFetchTime"].Value = lowerTimestampBound;

                SqlDataReader closestIdReader = this._getPriorClosestIdCommandProbe.ExecuteReader();
                if (closestIdReader != null) {
                    closestIdReader.Read();
                    // MIN over no rows still returns one row with a NULL Id, so an empty match
                    // shows up as DBNull rather than as a missing row.
                    if (closestIdReader["Id"] != DBNull.Value) {
                        priorClosestId = (int)closestIdReader["Id"];
                        priorClosestTimestamp = (DateTime)closestIdReader["FetchTime"];
                    } else {
                        _getPriorClosestIdCommandScan.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                        _getPriorClosestIdCommandScan.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                        _getPriorClosestIdCommandScan.Parameters["@FetchTime"].Value = timeStamp;
                        closestIdReader = this._getPriorClosestIdCommandScan.ExecuteReader();
                        closestIdReader.Read();
                        if (closestIdReader["Id"] != DBNull.Value) {
                            priorClosestId = (int)closestIdReader["Id"];
                            priorClosestTimestamp = (DateTime)closestIdReader["FetchTime"];
                        }
                    }
                }

                // Same clamp at the top end: adding 15 seconds within 15 seconds of
                // DateTime.MaxValue would throw.
                DateTime upperTimestampBound = ((timeStamp > DateTime.MaxValue - PROBE_TIME_RANGE) ? DateTime.MaxValue : (timeStamp + PROBE_TIME_RANGE));

                _getNextClosestIdCommandProbe.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                _getNextClosestIdCommandProbe.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
				_getNextClosestIdCommandProbe.Parameters["@FetchTime"].Value = timeStamp;
				_getNextClosestIdCommandProbe.Parameters["@UpperBoundFetchTime"].Value = upperTimestampBound;

                closestIdReader = this._getNextClosestIdCommandProbe.ExecuteReader();
                closestIdReader.Read();
                if (closestIdReader["Id"] != DBNull.Value) {
                    nextClosestId = (int)closestIdReader["Id"];
                    nextClosestTimestamp = (DateTime)closestIdReader["FetchTime"];
                } else {
                    _getNextClosestIdCommandScan.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    _getNextClosestIdCommandScan.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
					_getNextClosestIdCommandScan.Parameters["@FetchTime"].Value = timeStamp;
                    closestIdReader = this._getNextClosestIdCommandScan.ExecuteReader();
                    closestIdReader.Read();
                    if (closestIdReader["Id"] != DBNull.Value) {
                        nextClosestId = (int)closestIdReader["Id"];
                        nextClosestTimestamp = (DateTime)closestIdReader["FetchTime"];
                    }
                }
                // priorClosestTimestamp is at or after timeStamp, because the "prior" queries use
                // FetchTime >= @FetchTime. nextClosestTimestamp is before it, because the "next"
                // queries use FetchTime < @FetchTime. The id with the smaller gap is returned, and
                // an equal gap returns priorClosestId. With nothing at or after timeStamp, the
                // earlier snapshot (or -1 when there is none) is the only candidate.
                if (priorClosestId == -1) { return nextClosestId; }
                // Example: timeStamp 12:00:10, later snapshot at 12:00:14 (gap 4 s), earlier one
                // at 12:00:03 (gap 7 s); 4 s > 7 s is false, so the later id is returned. With no
                // earlier snapshot its time stays DateTime.MinValue, that gap is enormous, and
                // priorClosestId is returned.
                if ((priorClosestTimestamp - timeStamp) > (timeStamp - nextClosestTimestamp)) {
                    // the next server's time gap is less than the prior one.
                    return nextClosestId;
                } else {
                    return priorClosestId;
                }
            } catch (Exception e) {
                Logger.Log(
                    LogLevel.Error,
                    "Unable to complete closest Id to timestamp lookup.  Exception: {0}",
                    e.ToString());
                throw;
            } finally {
                // All four connections are closed here, including those of commands whose queries
                // never ran.
                CloseDb(this._getPriorClosestIdCommandProbe);
                CloseDb(this._getPriorClosestIdCommandScan);
                CloseDb(this._getNextClosestIdCommandProbe);
                CloseDb(this._getNextClosestIdCommandScan);
            }
        }
        /// <summary>
        /// Loads one full snapshot through _commonDb. Any result count other than exactly one
        /// raises ConsoleException, with that count in the message.
        /// </summary>
        public ServerSnapshot GetSnapshotById(int serverId) {
            SqlConnection connection = OpenDb();
            try {
                ServerSnapshot[] snapshots
                    = _commonDb.DeserializeServer(
                        new int[] { serverId },
                        this._sourceAddress,
                        connection);
                if (snapshots.Length != 1) {
                    throw new ConsoleException(
                      string.Format(
                        "Expecting exactly 1 deserialized server with ID of {0} but recieved {1}",
                        serverId,
                        snapshots.Length));
                }
                return snapshots[0];
            } finally {
                CloseDb(ref connection);
            }
        }
        /// <summary>
        /// Writes the snapshots with ids from startId to endId as CSV: a Date column, then one
        /// column per distinct device and sensor. Columns are keyed on DeviceId:Name, while the
        /// header shows Name:NiceName. Exceptions are logged at Low and swallowed, so a failure can
        /// leave partial output in the stream.
        /// </summary>
        public void StreamSensorData(StreamWriter outputStream, int startId, int endId) {
            try {
                List<ServerSnapshot> serverSnapshots = GetSnapshotRange(startId, endId);
                // exit if there are no snapshots to process
                if (serverSnapshots.Count == 0) { return; }
                // get an OS index for our virtual 2D array (time value * total sensor count)
                List<string> allSensorNames = new List<string>();
                Dictionary<string, int> deviceSensorIdsToOsIndex = new Dictionary<string, int>();
                Dictionary<string, string> deviceSensorIdsToNames = new Dictionary<string, string>();
                int currentIndex = 0;
                // Columns are numbered in first-seen order while walking from the last snapshot to
                // the first. Example: if the last snapshot has sensors a and b and an earlier one
                // adds c, the columns are a, b, c; a sensor seen only in older snapshots still
                // gets a column.
                for (int serverSnapshotIndex = serverSnapshots.Count - 1; serverSnapshotIndex >= 0; serverSnapshotIndex--) {
                    if (serverSnapshots[serverSnapshotIndex].Devices != null) {
                        foreach (var deviceSnapshotById in serverSnapshots[serverSnapshotIndex].Devices) {
                            foreach (var sensorSnapshotByKey in deviceSnapshotById.Value.Sensors) {
                                string internalSensorKey = string.Format("{0}:{1}", deviceSnapshotById.Value.DeviceId, sensorSnapshotByKey.Value.Name);
                                string fullSensorDescription = string.Format("{0}:{1}", deviceSnapshotById.Value.Name, sensorSnapshotByKey.Value.NiceName);
                                if (deviceSensorIdsToOsIndex.ContainsKey(internalSensorKey) == false) {
                                    deviceSensorIdsToOsIndex.Add(internalSensorKey, currentIndex);
                                    deviceSensorIdsToNames.Add(internalSensorKey, fullSensorDescription);
                                    allSensorNames.Add(internalSensorKey);
                                    currentIndex++;
                                }
                            }
                        }
                    }
                }
                // dump the OS index into an easily indexable array (all data values are doubles assumption forced by IGrAF)
                double[] currentSensorValues = new double[allSensorNames.Count];
                // put the graph description at the top
                outputStream.Write("Date");
                foreach (string sensorName in allSensorNames) {
                    // Commas are stripped from descriptions so that they cannot split a header
                    // cell.
                    string sensorDescriptionFixed = deviceSensorIdsToNames[sensorName].Replace(",", "");
                    outputStream.Write(",{0}", sensorDescriptionFixed);
                }
                outputStream.WriteLine();
                // loop through all server nodes populating the OS index
                for (int serverSnapshotIndex = 0; serverSnapshotIndex < serverSnapshots.Count; serverSnapshotIndex++) {
                    // first column of the output is the server time
                    outputStream.Write("{0},", Util.GetLocalDateString(serverSnapshots[serverSnapshotIndex].FetchTime));
                    // initialize this time to MinValue to know if a sensor was not sampled
                    for (int arrayIndex = 0; arrayIndex < allSensorNames.Count; arrayIndex++) {
                        // double.MinValue marks a sensor missing from this snapshot and is written
                        // as an empty cell; double.MaxValue, set below for devices marked
                        // unavailable, is written as "unavailable".
                        currentSensorValues[arrayIndex] = double.MinValue;
                    }
                    // populate the array with the sensors in the device / sensor nesting
                    foreach (KeyValuePair<string, DeviceSnapshot> deviceSnapshotById in serverSnapshots[serverSnapshotIndex].Devices) {
                        foreach (KeyValuePair<string, SensorSnapshot> sensorSnapshotByKey in deviceSnapshotById.Value.Sensors) {
                            string key = string.Format("{0}:{1}", deviceSnapshotById.Value.DeviceId, sensorSnapshotByKey.Value.Name);
                            // Every key was registered in the first pass over the same snapshots,
                            // so the lookup finds an index.
                            int internalIdToOsIndex = deviceSensorIdsToOsIndex[key];
                            currentSensorValues[internalIdToOsIndex]
                            = (deviceSnapshotById.Value.Available == false) ? double.MaxValue : sensorSnapshotByKey.Value.Value;
                        }
                    }
                    // dump the array to the output, breaking out the sensors
                    for (int arrayIndex = 0; arrayIndex < allSensorNames.Count; arrayIndex++) {
                        if (currentSensorValues[arrayIndex] == double.MaxValue) {
                            outputStream.Write("unavailable");
                        } else if (currentSensorValues[arrayIndex] == double.MinValue) {
                            // keep empty values empty
                        } else outputStream.Write(currentSensorValues[arrayIndex].ToString());
                        // The separator goes only between cells, so each row ends without a
                        // trailing comma; the date cell already wrote its own comma.
                        if (arrayIndex != (allSensorNames.Count - 1)) { outputStream.Write(","); }
                    }
                    outputStream.WriteLine();
                }
            } catch (Exception e) {
                Logger.Log(LogLevel.Low, "ClimateXml {0} StreamSensorData : Exception : {1}", this._sourceAddress, e);
            }
        }
        /// <summary>
        /// Returns full snapshots for this source with ids in the inclusive range. Negative or
        /// reversed bounds return an empty list without touching the database. The ids are read
        /// first and the reader is closed before _commonDb deserializes them over the separate
        /// connection held in connection.
        /// </summary>
        private List<ServerSnapshot> GetSnapshotRange(int startRecordId, int endRecordId) {
            List<ServerSnapshot> snapshots = new List<ServerSnapshot>();
            if (startRecordId < 0 || endRecordId < 0) {
                return snapshots;
            }
            if (startRecordId > endRecordId) {
                return snapshots;
            }
            SqlDataReader recordReader = null;
            SqlConnection connection = null;
            try {
                connection = OpenDb();
                _getSnapshotRangeCommand.Connection = this.OpenDb();
                this._getSnapshotRangeCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                this._getSnapshotRangeCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                this._getSnapshotRangeCommand.Parameters["@IDStart"].Value = startRecordId;
                this._getSnapshotRangeCommand.Parameters["@IDEnd"].Value = endRecordId;
                recordReader = _getSnapshotRangeCommand.ExecuteReader();
                List<int> ids = new List<int>();
                while (recordReader.Read()) {
                    ids.Add((int)recordReader["ID"]);
                }
                recordReader.Close();
                recordReader.Dispose();
                recordReader = null;
                snapshots.AddRange(_commonDb.DeserializeServer(ids.ToArray(), this._sourceAddress, connection));
                return snapshots;
            } catch (Exception e) {
                Logger.Log(
                    LogLevel.Error,
                    "Unable to complete server get snapshot range lookup by ID.  Exception: {0}",
                    e.ToString());
                throw;
            } finally {
                if (recordReader != null) {
                    recordReader.Close();
                    recordReader.Dispose();
                }
                CloseDb(ref connection);
                CloseDb(this._getSnapshotRangeCommand);
            }
        }
        /// <summary>
        /// Exports every source in the database, not only this instance's, as CSV blocks: a
        /// Server/Address line, a Date header with DeviceName:SensorNiceName columns, then one line
        /// per snapshot. Each of the three commands gets its own connection and a 300-second
        /// timeout, because the host reader stays open while the two per-host queries run.
        /// Exceptions are logged at Low and swallowed.
        /// </summary>
        public void StreamAllSensorData(StreamWriter streamToWrite) {

            SqlDataReader climateReader = null;
            SqlDataReader deviceSensorReader = null;
            SqlDataReader sensorValuesReader = null;

            try {
                this._getAllHostNamesCommand.Connection = this.OpenDb();
                this._getAllHostNamesCommand.CommandTimeout = 300;
                this._getDeviceSensorNamesByHostNameCommand.Connection = this.OpenDb();
                this._getDeviceSensorNamesByHostNameCommand.CommandTimeout = 300;
                this._getAllSensorValuesByHostNameCommand.Connection = this.OpenDb();
                this._getAllSensorValuesByHostNameCommand.CommandTimeout = 300;

                climateReader = this._getAllHostNamesCommand.ExecuteReader();

                while (climateReader != null && climateReader.Read()) {

                    // Each host block is built in memory before being written; 512000 is only the
                    // starting capacity.
                    StringBuilder climateBuilder = new StringBuilder(512000);

                    string hostAndAddress = (string)climateReader["HostAndAddress"];
                    int hostPort = (int)climateReader["HostPort"];

                    climateBuilder.AppendFormat("Server,{0},Address,{1}", climateReader["Host"], climateReader["Address"]);
                    climateBuilder.Append(Environment.NewLine);

                    this._getDeviceSensorNamesByHostNameCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                    this._getDeviceSensorNamesByHostNameCommand.Parameters["@HostPort"].Value = hostPort;
                    deviceSensorReader = this._getDeviceSensorNamesByHostNameCommand.ExecuteReader();

                    climateBuilder.Append("Date");

                    // Unlike StreamSensorData, names here keep any commas they contain.
                    while (deviceSensorReader != null && deviceSensorReader.Read()) {
                        climateBuilder.AppendFormat(
                         ",{0}:{1}",
                         deviceSensorReader["DeviceName"],
                         deviceSensorReader["SensorNiceName"]);
                    }

                    climateBuilder.Append(Environment.NewLine);

                    this._getAllSensorValuesByHostNameCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                    this._getAllSensorValuesByHostNameCommand.Parameters["@HostPort"].Value = hostPort;

                    sensorValuesReader = this._getAllSensorValuesByHostNameCommand.ExecuteReader();

                    // The reader is advanced once before the loop, so the inner do-while always
                    // starts on a row.
                    if (sensorValuesReader != null && sensorValuesReader.Read()) {

                        bool isReaderDone = false;

                        while (!isReaderDone) {
                            climateBuilder.Append(Util.GetLocalDateString((DateTime)sensorValuesReader["FetchTime"]));

                            // Consecutive rows with the same ServerId make up one output line.
                            // Example: rows (t1, id 7, 1.5), (t1, id 7, 2.0), (t2, id 8, 1.6)
                            // produce "t1,1.5,2.0" and "t2,1.6".
                            int serverID = (int)sensorValuesReader["ServerId"];
                            do {
                                climateBuilder.AppendFormat(",{0}", sensorValuesReader["Value"]);
                                isReaderDone = !sensorValuesReader.Read();
                            }
                            while (!isReaderDone && serverID == (int)sensorValuesReader["ServerId"]);

                            climateBuilder.Append(Environment.NewLine);
                        }
                    }
                    // The block already ends in a newline, so WriteLine leaves an empty line
                    // between hosts.
                    streamToWrite.WriteLine(climateBuilder.ToString());
                    // Per-host readers are closed before the next host runs their commands again
                    // on the same connections.
                    if (deviceSensorReader != null) { deviceSensorReader.Close(); }
                    if (sensorValuesReader != null) { sensorValuesReader.Close(); }
                }
            } catch (Exception e) {
                Logger.Log(LogLevel.Low, "ClimateXml {0} StreamSensorData : Exception : {1}", this._sourceAddress, e);
            } finally {

                if (climateReader != null) { climateReader.Dispose(); }
                if (deviceSensorReader != null) { deviceSensorReader.Dispose(); }
                if (sensorValuesReader != null) { sensorValuesReader.Dispose(); }
                CloseDb(this._getAllHostNamesCommand);
                CloseDb(this._getDeviceSensorNamesByHostNameCommand);
                CloseDb(this._getAllSensorValuesByHostNameCommand);
            }
        }

        /// <summary>
        /// Returns sampleCount values of one sensor between two UTC times. It walks id and time in
        /// order and keeps the first record at or after each step mark, then reads the sensor's
        /// value for those records, then stretches or thins that list to exactly sampleCount
        /// entries. An empty database, a non-positive sampleCount, a start after the end, no record
        /// in the window, or no matching sensor value returns an empty array.
        /// </summary>
        public double[] GetSampledSensorData(string deviceId, string sensorKey, DateTime startTimeUTC, DateTime endTimeUTC, int sampleCount) {
            List<double> sampledValues = new List<double>();

            if (GetRecordCount() == 0) { return sampledValues.ToArray(); }
            // This check also keeps the division by sampleCount below from dividing by zero.
            if (sampleCount <= 0) { return sampledValues.ToArray(); }
            if (startTimeUTC.CompareTo(endTimeUTC) > 0) { return sampledValues.ToArray(); }

            SqlDataReader recordReader = null;

            try {
                this._getIdAndFetchTimeCommand.Connection
                = this.OpenDb();
                this._getIdAndFetchTimeCommand.CommandTimeout
                = 300; // 5 minutes
                this._getSampledSnapshotRangeCommand.Connection
                = this.OpenDb();
                this._getSampledSnapshotRangeCommand.CommandTimeout
                = 300; // 5 minutes


                // Step between marks: a 10-minute window with sampleCount 5 gives 2 minutes.
                TimeSpan incrementalTime = new TimeSpan((endTimeUTC - startTimeUTC).Ticks / sampleCount);


                this._getIdAndFetchTimeCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                this._getIdAndFetchTimeCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                this._getIdAndFetchTimeCommand.Parameters["@FetchTimeStart"].Value = startTimeUTC;
                this._getIdAndFetchTimeCommand.Parameters["@FetchTimeEnd"].Value = endTimeUTC;

                DateTime lastWaitTime = startTimeUTC;
                recordReader = this._getIdAndFetchTimeCommand.ExecuteReader();
                List<double> fullDbSampledValues = new List<double>();
                List<int> sampledRecordIds = new List<int>();

                if (recordReader != null) {
                    while (recordReader.Read()) {

                        // Example with 2-minute steps from 12:00: records at 12:00, 12:01, 12:02,
                        // 12:03 and 12:05 keep 12:00 (mark moves to 12:02), skip 12:01, keep 12:02
                        // (mark 12:04), skip 12:03, keep 12:05. The mark moves one step per kept
                        // record, not to the record's time, so after a gap several records in a
                        // row are kept.
                        if (((DateTime)recordReader["FetchTime"]) < lastWaitTime) {
                            continue;
                        }

                        sampledRecordIds.Add((int)recordReader["ID"]);
                        lastWaitTime += incrementalTime;
                    }
                    recordReader.Close();
                }
                // No record in the window: an empty IN list would not parse.
                if (sampledRecordIds.Count == 0) { return sampledValues.ToArray(); }


                // The ids are joined with ", " into the text of an IN list; 14 characters per id
                // is only the starting capacity.
                StringBuilder idRanges = new StringBuilder(sampledRecordIds.Count * 14);

                foreach (int id in sampledRecordIds) {
                    idRanges.AppendFormat("{0}{1}", idRanges.Length > 0 ? ", " : string.Empty, id);
                }

                // UPPER on both sides matches the device id and sensor name regardless of case;
                // the id list fills the {0} placeholder.
                string query1 = @"WHERE (UPPER(Devices.DeviceId) = UPPER(@DeviceId)) AND (Devices.ParentServerId IN ({0})) AND (UPPER(Sensors.Name) = UPPER(@Name))";
                string query2 = @"SELECT Sensors.Value AS Value";
                string query3 = @"FROM Devices INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
                query1 = string.Format(query1, idRanges);
                string query = string.Format("{0} {1} {2} ORDER BY ParentServerId", query2, query3, query1);



                this._getSampledSnapshotRangeCommand.CommandText = query;
                this._getSampledSnapshotRangeCommand.Parameters["@DeviceId"].Value = deviceId;
                this._getSampledSnapshotRangeCommand.Parameters["@Name"].Value = sensorKey;


                recordReader = this._getSampledSnapshotRangeCommand.ExecuteReader();

                while (recordReader.Read()) {

                    object val = recordReader["Value"];
                    double sampleValue = 0;
                    // A NULL value repeats the previous value, or 0 when it comes first, so the
                    // list keeps one entry per returned row.
                    if (val == DBNull.Value || val == null) {
                        if (fullDbSampledValues.Count > 0) {
                            sampleValue = fullDbSampledValues[fullDbSampledValues.Count - 1];
                        }
                    } else {
                        sampleValue = (double)val;
                    }

                    fullDbSampledValues.Add(sampleValue);
                }

                // When the count already matches, the values are returned as read.
                if (sampleCount == fullDbSampledValues.Count) {
                    return fullDbSampledValues.ToArray();
                }

                if (fullDbSampledValues.Count <= 0) {
                    return sampledValues.ToArray();
                }


                // Resampling picks index floor(i × count / sampleCount). Example: 7 values into 5
                // gives step 1.4 and indexes 0, 1, 2, 4, 5; 3 values into 5 gives step 0.6 and
                // indexes 0, 0, 1, 1, 2, so some values repeat.
                int[] offsets = new int[sampleCount];
                double incr = ((double)fullDbSampledValues.Count / sampleCount);
                for (int offsetIndex = 0; offsetIndex < sampleCount; offsetIndex++) {
                    offsets[offsetIndex] = (int)Math.Floor(offsetIndex * incr);
                }

                int lastUsedOffset = -1;
                for (int idIndex = 0; idIndex < offsets.Length; idIndex++) {
                    // A repeated index copies the last added value, which is the same entry of the
                    // full list.
                    if (offsets[idIndex] == lastUsedOffset) {
                        sampledValues.Add(sampledValues[sampledValues.Count - 1]);
                    } else {
                        sampledValues.Add(fullDbSampledValues[offsets[idIndex]]);
                        lastUsedOffset = offsets[idIndex];
                    }
                }
                return sampledValues.ToArray();
            } catch (Exception e) {
                Logger.Log(
                    LogLevel.Error,
                    "Unable to complete sample range lookup.  Exception: {0}",
                    e.ToString());
                throw;
            } finally {
                if (recordReader != null) {
                    recordReader.Close();
                    recordReader.Dispose();
                }
                // Both commands had their own connections, and both are closed here on every path,
                // including the early returns inside the try.
                CloseDb(this._getIdAndFetchTimeCommand);
                CloseDb(this._getSampledSnapshotRangeCommand);
            }
        }

        /// <summary>
        /// Runs the same export as StreamAllSensorData against the SQL Server Compact archive file
        /// at dbPath, using commands created on one connection and disposed within this call. The
        /// connection and commands are created before the try, so a failure to open the file
        /// propagates to the caller, while later errors are logged at Low and swallowed.
        /// </summary>
        public void StreamAllArchiveSensorData(System.IO.StreamWriter streamToWrite, string dbPath) {
            SqlCeConnection connection = null;
            SqlCeDataReader climateReader = null;
            SqlCeDataReader deviceSensorReader = null;
            SqlCeDataReader sensorValuesReader = null;
            SqlCeCommand getAllHostNamesCommand = null;
            SqlCeCommand getDeviceSensorNamesByHostNameCommand = null;
            SqlCeCommand getAllSensorValuesByHostNameCommand = null;
            connection = SqlCeDataLayerUtilities.OpenDb(dbPath);
            getAllHostNamesCommand = new SqlCeCommand(@"SELECT DISTINCT  Host, Address, HostPort, Host + Address AS HostAndAddress FROM Servers WHERE (Host IS NOT NULL) AND (Host <> '') ORDER BY HostAndAddress", connection);
            String query1 = @"SELECT DISTINCT Devices.Name AS DeviceName, Sensors.NiceName AS SensorNiceName";
            String query2 = @"FROM Servers INNER JOIN Devices ON Servers.ID = Devices.ParentServerId INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
            String query3 = @"WHERE (Servers.Host + Servers.Address = @HostAndAddress) AND (Servers.HostPort = @HostPort)";
            string query = string.Format("{0} {1} {2} ORDER BY DeviceName, SensorNiceName", query1, query2, query3);
            getDeviceSensorNamesByHostNameCommand = new SqlCeCommand(query, connection);
            getDeviceSensorNamesByHostNameCommand.Parameters.Add("@HostAndAddress", SqlDbType.NVarChar, 100);
            getDeviceSensorNamesByHostNameCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            query1 = @"SELECT Servers.FetchTime, Servers.ID AS ServerID, Devices.Name AS DeviceName, Sensors.Value, Sensors.NiceName AS SensorNiceName";
            query2 = @"FROM Servers INNER JOIN Devices ON Servers.ID = Devices.ParentServerId INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
            query3 = @"WHERE (Servers.Host + Servers.Address = @HostAndAddress) AND (HostPort = @HostPort)";
            query = string.Format("{0} {1} {2} ORDER BY Servers.FetchTime, DeviceName, SensorNiceName", query1, query2, query3);
            getAllSensorValuesByHostNameCommand = new SqlCeCommand(query, connection);
            getAllSensorValuesByHostNameCommand.Parameters.Add("@HostAndAddress", SqlDbType.NVarChar, 100);
            getAllSensorValuesByHostNameCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            try {
                climateReader = getAllHostNamesCommand.ExecuteReader();
                while (climateReader.Read()) {
                    // Each host block is built while holding SqlCeDataLayerUtilities._objLock, so
                    // it does not overlap other code that locks the same object.
                    lock(SqlCeDataLayerUtilities._objLock) {
                        StringBuilder climateBuilder = new StringBuilder(512000);
                        string hostAndAddress = (string)climateReader["HostAndAddress"];
                        int hostPort = (int)climateReader["HostPort"];

                        climateBuilder.AppendFormat("Server,{0},Address,{1}", climateReader["Host"], climateReader["Address"]);
                        climateBuilder.Append(Environment.NewLine);

                        getDeviceSensorNamesByHostNameCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                        getDeviceSensorNamesByHostNameCommand.Parameters["@HostPort"].Value = hostPort;
                        deviceSensorReader = getDeviceSensorNamesByHostNameCommand.ExecuteReader();

                        climateBuilder.Append("Date");

                        while (deviceSensorReader.Read()) {
                            climateBuilder.AppendFormat(",{0}:{1}",deviceSensorReader["DeviceName"],deviceSensorReader["SensorNiceName"]);
                        }
                        // Closed as soon as the header is built, before the values query runs on
                        // the same connection.
                        deviceSensorReader.Close();

                        climateBuilder.Append(Environment.NewLine);

                        getAllSensorValuesByHostNameCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                        getAllSensorValuesByHostNameCommand.Parameters["@HostPort"].Value = hostPort;


                        sensorValuesReader = getAllSensorValuesByHostNameCommand.ExecuteReader();
                        if (sensorValuesReader.Read()) {
                            bool isReaderDone = false;
                            while (!isReaderDone) {
                                climateBuilder.Append(Util.GetLocalDateString((DateTime)sensorValuesReader["FetchTime"]));
                                int serverID = (int)sensorValuesReader["ServerId"];
                                do {
                                    climateBuilder.AppendFormat(",{0}", sensorValuesReader["Value"]);
                                    isReaderDone = !sensorValuesReader.Read();
                                } while (!isReaderDone && serverID == (int)sensorValuesReader["ServerId"]);
                                climateBuilder.Append(Environment.NewLine);
                            }
                        }
                        sensorValuesReader.Close();
                        streamToWrite.WriteLine(climateBuilder.ToString());
                    }
                }
                // Closed on success; the finally disposes it on every path.
                connection.Close();

            } catch (Exception e) {
                Logger.Log(LogLevel.Low, "ClimateXml {0} StreamAllArchiveSensorData : Exception : {1}", this._sourceAddress, e);
            } finally {
                if (climateReader != null) {
                    climateReader.Dispose();
                }
                if (deviceSensorReader != null) {
                    deviceSensorReader.Dispose();
                }
                if (sensorValuesReader != null) {
                    sensorValuesReader.Dispose();
                }
                if (getAllHostNamesCommand != null) { getAllHostNamesCommand.Dispose(); }
                if (getDeviceSensorNamesByHostNameCommand != null) { getDeviceSensorNamesByHostNameCommand.Dispose(); }
                if (getAllSensorValuesByHostNameCommand != null) { getAllSensorValuesByHostNameCommand.Dispose(); }
                if (connection != null) {
                    connection.Dispose();
                }
            }
        }
    }
}
