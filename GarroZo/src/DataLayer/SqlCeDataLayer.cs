namespace GarroZo.DataLayer
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlServerCe;
    using System.IO;
    using System.Text;

    using GarroZo.ClimateXml;
    using GarroZo.Logging;

    /// <summary>
    /// Encapsulates all SQL Server CE related database operations.
    /// </summary>
    public class SqlCeDataLayer : IDataLayer, IDisposable
    {
        #region Constants, Delegates, Enums
        /// <summary>
        /// 3.5 * 1024 * 1024 * 1000 = 3,670,016,000 bytes; the cast to long is taken after the
        /// double multiply.
        /// </summary>
        private const long MaxDbSize = (long)(3.5 * 1024 * 1024 * 1000);  // This is the hard-coded size limit for SQL CE
        #endregion

        #region Fields - Private

        private readonly SqlCeConnection _dbConnection;
        private readonly CommonDatabaseMethods<SqlCeCommand> _commonDb = new CommonDatabaseMethods<SqlCeCommand>();
        private readonly TimeSpan PROBE_TIME_RANGE = new TimeSpan(0, 0, 15); // 15 seconds - incorporated by GetPriorClosestIdCommandProbe and GetNextClosestIdCommandProbe to help reduce searches on the entirity of the dataset
        private int _recordCount;
        private DateTime _firstTimestamp;
        private DateTime _lastTimestamp;
        private int _firstServerId;
        private int _lastServerId;
        private readonly ClimateAddr _sourceAddress;
        #endregion

        #region Commands - Private

        private SqlCeCommand _initialValuesCommand;
        private SqlCeCommand _checkExpiredRecordCountCommand;
        private SqlCeCommand _fetchExpiredRecordsCommand;       // return recordset to archive as XML
        private SqlCeCommand _purgeCommand;                     // delete from servers table when tranfered to archive db
        private CommonDatabaseSerializerCommands<SqlCeCommand> _saveCommands;
        private SqlCeCommand _getPrevSnapshotIdCommand;
        private SqlCeCommand _getNextSnapshotIdCommand;
        private SqlCeCommand _getPriorClosestIdCommandProbe;    // mitigates the need for a full search - use with PROBE_TIME_RANGE
        private SqlCeCommand _getPriorClosestIdCommandScan;     // performs a (costly) full search if no records were found using the probe
        private SqlCeCommand _getNextClosestIdCommandProbe;     // mitigates the need for a full search - use with PROBE_TIME_RANGE
        private SqlCeCommand _getNextClosestIdCommandScan;      // performs a (costly) full search if no records were found using the probe
        private SqlCeCommand _getSnapshotRangeCommand;
        private SqlCeCommand _getAllHostNamesCommand;
        private SqlCeCommand _getDeviceSensorNamesByHostNameCommand;
        private SqlCeCommand _getAllSensorValuesByHostNameCommand;
        private SqlCeCommand _getSampledSnapshotRangeCommand;
        private SqlCeCommand _getIdAndFetchTimeCommand;
        #endregion

        /// <summary>
        /// Cached count as of the last refresh or serialize, not a live query.
        /// </summary>
        public int GetRecordCount()
        {
            return this._recordCount;
        }

        #region Public Constructors and C'Tors

        /// <summary>
        /// Private parameterless c-tor, for internal use only.
        /// </summary>
        private SqlCeDataLayer()
        {
        }

        #endregion

        #region Destructors and Dispose


        /// <summary>
        /// Constructs the Db Utilities class.
        /// </summary>
        /// <param name="sourceAddress">The address of the ESP-PC that supplied the serrver data</param>
        public SqlCeDataLayer(ClimateAddr sourceAddress)
        {
            this._sourceAddress = sourceAddress;
            try
            {
                this._dbConnection = SqlCeDataLayerUtilities.dbOnlyConnection;
                // Commands must exist before SetInitialValues, which runs _initialValuesCommand.
                this.CreateCommands();
                this.SetInitialValues();
            }
            catch (Exception e)
            {
                // Logged with the source address and rethrown, so a failed construction never
                // returns an instance.
                Logger.Log(LogLevel.Low, "ClimateXml {0} Init : Exception : {1}", sourceAddress, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Constructs the Db Utilities class.
        /// </summary>
        /// <param name="sourceAddress">The address of the ESP-PC that supplied the serrver data</param>
        /// <param name="dbConnection">An already open database connection.  Must contain, at a minimum, the Servers table and must survive the one instance of the DataLayer constructed by the caller.</param>
        public SqlCeDataLayer(ClimateAddr sourceAddress, SqlCeConnection dbConnection)
        {
            this._sourceAddress = sourceAddress;
            try
            {
                this._dbConnection = dbConnection;
                this.CreateCommands();
                this.SetInitialValues();
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Low, "ClimateXml {0} Init : Exception : {1}", sourceAddress, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Creates the static SqlCeCommand objects, one for
        /// each database update or query activity, for common usage
        /// throughout the lifetime of this class.
        /// </summary>
        private void CreateCommands()
        {
            this._initialValuesCommand = new SqlCeCommand("SELECT count(*) AS RecordCount, MIN(ID) AS FirstServerId, MIN(FetchTime) AS FirstTimestamp, MAX(ID) AS LastServerId, MAX(FetchTime) AS LastTimestamp FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort)", this._dbConnection);
            this._initialValuesCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._initialValuesCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            this._purgeCommand = new SqlCeCommand("DELETE FROM Servers WHERE ID = @Id", this._dbConnection);
            this._purgeCommand.Parameters.Add("@Id", SqlDbType.Int);

            this._checkExpiredRecordCountCommand = new SqlCeCommand("SELECT COUNT(*) FROM Servers WHERE (FetchTime < @FetchTime) AND (Address = @Address) AND (HostPort = @HostPort)", this._dbConnection);
            this._checkExpiredRecordCountCommand.Parameters.Add("@FetchTime", SqlDbType.DateTime);
            this._checkExpiredRecordCountCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._checkExpiredRecordCountCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            this._fetchExpiredRecordsCommand = new SqlCeCommand("SELECT TOP(300) * FROM Servers WHERE (FetchTime < @FetchTime) AND (Address = @Address) AND (HostPort = @HostPort)", this._dbConnection);
            this._fetchExpiredRecordsCommand.Parameters.Add("@FetchTime", SqlDbType.DateTime);
            this._fetchExpiredRecordsCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._fetchExpiredRecordsCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            this._saveCommands = new CommonDatabaseSerializerCommands<SqlCeCommand>();

            this._getPrevSnapshotIdCommand = new SqlCeCommand("SELECT PreviousServerId FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (ID = @ID)", this._dbConnection);
            this._getPrevSnapshotIdCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getPrevSnapshotIdCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getPrevSnapshotIdCommand.Parameters.Add("@ID", SqlDbType.Int);

            this._getNextSnapshotIdCommand = new SqlCeCommand("SELECT NextServerId FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (ID = @ID)", this._dbConnection);
            this._getNextSnapshotIdCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getNextSnapshotIdCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getNextSnapshotIdCommand.Parameters.Add("@ID", SqlDbType.Int);

            this._getPriorClosestIdCommandProbe = new SqlCeCommand("SELECT MIN(ID) AS Id, MIN(FetchTime) AS FetchTime FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (FetchTime >= @FetchTime) AND (FetchTime > @LowerBoundFetchTime)", this._dbConnection);
            this._getPriorClosestIdCommandProbe.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getPriorClosestIdCommandProbe.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getPriorClosestIdCommandProbe.Parameters.Add("@FetchTime", SqlDbType.DateTime);
            this._getPriorClosestIdCommandProbe.Parameters.Add("@LowerBoundFetchTime", SqlDbType.DateTime);

            this._getPriorClosestIdCommandScan = new SqlCeCommand("SELECT MIN(ID) AS Id, MIN(FetchTime) AS FetchTime FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (FetchTime >= @FetchTime)", this._dbConnection);
            this._getPriorClosestIdCommandScan.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getPriorClosestIdCommandScan.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getPriorClosestIdCommandScan.Parameters.Add("@FetchTime", SqlDbType.DateTime);

            this._getNextClosestIdCommandProbe = new SqlCeCommand("SELECT MAX(ID) AS Id, MAX(FetchTime) AS FetchTime FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (FetchTime < @FetchTime) AND (FetchTime > @UpperBoundFetchTime)", this._dbConnection);
            this._getNextClosestIdCommandProbe.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getNextClosestIdCommandProbe.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getNextClosestIdCommandProbe.Parameters.Add("@FetchTime", SqlDbType.DateTime);
            this._getNextClosestIdCommandProbe.Parameters.Add("@UpperBoundFetchTime", SqlDbType.DateTime);

            this._getNextClosestIdCommandScan = new SqlCeCommand("SELECT MAX(ID) AS Id, MAX(FetchTime) AS FetchTime FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (FetchTime < @FetchTime)", this._dbConnection);
            this._getNextClosestIdCommandScan.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getNextClosestIdCommandScan.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getNextClosestIdCommandScan.Parameters.Add("@FetchTime", SqlDbType.DateTime);

            this._getSnapshotRangeCommand = new SqlCeCommand("SELECT * FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort) AND (ID BETWEEN @IDStart AND @IDEnd)", this._dbConnection);
            this._getSnapshotRangeCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getSnapshotRangeCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getSnapshotRangeCommand.Parameters.Add("@IDStart", SqlDbType.Int);
            this._getSnapshotRangeCommand.Parameters.Add("@IDEnd", SqlDbType.Int);

            var part1 = "SELECT DISTINCT Devices.Name AS DeviceName, Sensors.NiceName AS SensorNiceName";
            var part2 = "FROM Servers INNER JOIN Devices ON Servers.ID = Devices.ParentServerId INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
            // Host and Address are matched as one concatenated string, bound as up to 100
            // characters.
            var part3 = "WHERE (Servers.Host + Servers.Address = @HostAndAddress) AND (Servers.HostPort = @HostPort)";
            var dbCommand = string.Format("{0} {1} {2} ORDER BY DeviceName, SensorNiceName", part1, part2, part3);
            this._getDeviceSensorNamesByHostNameCommand = new SqlCeCommand(dbCommand, this._dbConnection);
            this._getDeviceSensorNamesByHostNameCommand.Parameters.Add("@HostAndAddress", SqlDbType.NVarChar, 100);
            this._getDeviceSensorNamesByHostNameCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            part1 = "SELECT Servers.FetchTime, Servers.ID AS ServerID, Devices.Name AS DeviceName, Sensors.Value, Sensors.NiceName AS SensorNiceName";
            part2 = "FROM Servers INNER JOIN Devices ON Servers.ID = Devices.ParentServerId INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
            part3 = "WHERE (Servers.Host + Servers.Address = @HostAndAddress) AND (HostPort = @HostPort) AND (Servers.ID BETWEEN @IDStart AND @IDEnd)";
            dbCommand = string.Format("{0} {1} {2} ORDER BY Servers.FetchTime, DeviceName, SensorNiceName", part1, part2, part3);
            this._getAllSensorValuesByHostNameCommand = new SqlCeCommand(dbCommand, this._dbConnection);
            this._getAllSensorValuesByHostNameCommand.Parameters.Add("@HostAndAddress", SqlDbType.NVarChar, 100);
            this._getAllSensorValuesByHostNameCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getAllSensorValuesByHostNameCommand.Parameters.Add("@IDStart", SqlDbType.Int);
            this._getAllSensorValuesByHostNameCommand.Parameters.Add("@IDEnd", SqlDbType.Int);

            // Rows with a NULL or empty Host never appear, so they are left out of every CSV
            // export. Host + Address is the key the per-host queries match on.
            this._getAllHostNamesCommand = new SqlCeCommand("SELECT DISTINCT  Host, Address, HostPort, Host + Address AS HostAndAddress FROM Servers WHERE (Host IS NOT NULL) AND (Host <> '') ORDER BY HostAndAddress", this._dbConnection);

            part1 = "SELECT ID,FetchTime";
            part2 = "FROM Servers";
            part3 = "WHERE (FetchTime BETWEEN @FetchTimeStart AND @FetchTimeEnd) AND (Address = @Address) AND (HostPort = @HostPort)";
            dbCommand = string.Format("{0} {1} {2} ORDER BY FetchTime", part1, part2, part3);
            this._getIdAndFetchTimeCommand = new SqlCeCommand(dbCommand, this._dbConnection);
            this._getIdAndFetchTimeCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100);
            this._getIdAndFetchTimeCommand.Parameters.Add("@HostPort", SqlDbType.Int);
            this._getIdAndFetchTimeCommand.Parameters.Add("@FetchTimeStart", SqlDbType.DateTime);
            this._getIdAndFetchTimeCommand.Parameters.Add("@FetchTimeEnd", SqlDbType.DateTime);

            // partially constructed - see string dbCommand in GetSampledSensorData
            this._getSampledSnapshotRangeCommand = new SqlCeCommand { Connection = this._dbConnection };
            // Only the parameters are set up here. CommandText is rebuilt on every
            // GetSampledSensorData call because the ID list changes.
            this._getSampledSnapshotRangeCommand.Parameters.Add("@DeviceId", SqlDbType.NVarChar, 100);
            this._getSampledSnapshotRangeCommand.Parameters.Add("@Name", SqlDbType.NVarChar, 100);
        }

        /// <summary>
        /// Calculates and sets the initial values for this object.
        /// </summary>
        private void SetInitialValues()
        {
            // The lock is re-entrant, so callers that already hold _objLock (GetRecordSummary,
            // ArchiveOldLogRecords) can call this.
            lock (SqlCeDataLayerUtilities._objLock)
            {
                SqlCeDataReader reader = null;
                try
                {
                    this._initialValuesCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._initialValuesCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;

                    reader = this._initialValuesCommand.ExecuteReader();
                    reader.Read();

                    // On an empty result, COUNT is 0 and the MIN/MAX columns are NULL. The IDs
                    // then become -1 and the timestamps DateTime.MinValue, which other members
                    // treat as "no records".
                    this._recordCount = (int)reader["RecordCount"];
                    this._firstServerId = reader["FirstServerId"] == DBNull.Value ? -1 : (int)reader["FirstServerId"];
                    this._firstTimestamp = reader["FirstTimestamp"] == DBNull.Value ? DateTime.MinValue : (DateTime)reader["FirstTimestamp"];
                    this._lastServerId = reader["LastServerId"] == DBNull.Value ? -1 : (int)reader["LastServerId"];
                    this._lastTimestamp = reader["LastTimestamp"] == DBNull.Value ? DateTime.MinValue : (DateTime)reader["LastTimestamp"];
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Unable to complete database record count lookup.  Exception: {0}", e.ToString());
                    throw;
                }
            }

        }

        /// <summary>
        /// Implements the IDisposable pattern
        /// </summary>
        public void Dispose()
        {
            if (this._purgeCommand != null)
            {
                this._purgeCommand.Dispose();
            }
            if (this._checkExpiredRecordCountCommand != null)
            {
                this._checkExpiredRecordCountCommand.Dispose();
            }

            if (this._fetchExpiredRecordsCommand != null)
            {
                this._fetchExpiredRecordsCommand.Dispose();
            }

            if (this._initialValuesCommand != null)
            {
                this._initialValuesCommand.Dispose();
            }

            if (this._getPrevSnapshotIdCommand != null)
            {
                this._getPrevSnapshotIdCommand.Dispose();
            }

            if (this._getNextSnapshotIdCommand != null)
            {
                this._getNextSnapshotIdCommand.Dispose();
            }

            if (this._getPriorClosestIdCommandProbe != null)
            {
                this._getPriorClosestIdCommandProbe.Dispose();
            }

            if (this._getPriorClosestIdCommandScan != null)
            {
                this._getPriorClosestIdCommandScan.Dispose();
            }

            if (this._getNextClosestIdCommandProbe != null)
            {
                this._getNextClosestIdCommandProbe.Dispose();
            }

            if (this._getNextClosestIdCommandScan != null)
            {
                this._getNextClosestIdCommandScan.Dispose();
            }

            if (this._getSnapshotRangeCommand != null)
            {
                this._getSnapshotRangeCommand.Dispose();
            }

            if (this._getDeviceSensorNamesByHostNameCommand != null)
            {
                this._getDeviceSensorNamesByHostNameCommand.Dispose();
            }

            if (this._getAllSensorValuesByHostNameCommand != null)
            {
                this._getAllSensorValuesByHostNameCommand.Dispose();
            }

            if (this._getAllHostNamesCommand != null)
            {
                this._getAllHostNamesCommand.Dispose();
            }

            if (this._getIdAndFetchTimeCommand != null)
            {
                this._getIdAndFetchTimeCommand.Dispose();
            }

            if (this._getSampledSnapshotRangeCommand != null)
            {
                this._getSampledSnapshotRangeCommand.Dispose();
            }

            if (this._saveCommands != null)
            {
                this._saveCommands.Dispose();
            }

            // The connection is left open: it is the shared one or the caller's, and others still use it.
        }

        #endregion

        #region Data Layer funcitonality

        /// <summary>
        /// Moves older log recods to an archive database.  Should
        /// be run at startup, and every one minute thereafter.
        /// </summary>
        /// <exception cref="Exception">Throws Exception if an error occurs.</exception>
        public void ArchiveOldLogRecords()
        {
            lock (SqlCeDataLayerUtilities._objLock)
                {
                SqlCeTransaction dbTransaction = this._dbConnection.BeginTransaction();
                SqlCeTransaction archiveDbTransaction = null;
                SqlCeDataReader reader = null;
                SqlCeConnection archiveDbConnection = null;
                CommonDatabaseSerializerCommands<SqlCeCommand> archiveSaveCommands = null;

                try
                {
                    // Cutoff in UTC, DataLogArchiveAge days back. Example: an age of 30 archives
                    // rows fetched more than 30 days before now.
                    var oldRecordExpirationDate = DateTime.UtcNow.AddDays(-Config.DataLogArchiveAge);

                    this._checkExpiredRecordCountCommand.Parameters["@FetchTime"].Value = oldRecordExpirationDate;
                    this._checkExpiredRecordCountCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._checkExpiredRecordCountCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                    var expiredRecordCount = (int)this._checkExpiredRecordCountCommand.ExecuteScalar();

                    // Archiving starts only when more than 50 rows are past the cutoff, or when
                    // the database file is over the SQL CE limit. Both the count and the fetch
                    // take only this source's address and port, whose snapshots are copied.
                    if (expiredRecordCount > 50 || SqlCeDataLayerUtilities.GetFileSize(Config.FullDatabasePathName) > MaxDbSize)
                    {
                        // Fetches at most 300 rows per call, so a large backlog is drained over
                        // several runs.
                        reader = this.GetRecordsToBeArchived(oldRecordExpirationDate);

                        var archiveFileToWrite = Config.CurrentLogArchiveDatabasePathName;
                        // The rename step runs before the existence step, so the file at this path
                        // is checked or replaced before it is opened.
                        SqlCeDataLayerUtilities.RenameArchiveFileIfNearlyFull(archiveFileToWrite);
                        SqlCeDataLayerUtilities.EnsureDatabaseFileExists(archiveFileToWrite);

                        archiveDbConnection = SqlCeDataLayerUtilities.OpenDb(archiveFileToWrite);
                        archiveSaveCommands = new CommonDatabaseSerializerCommands<SqlCeCommand>();

                        // Obtain the insert data from the archive file
                        var archiveInitialValuesSql = "SELECT COUNT(*) AS RecordCount, MAX(ID) AS LastServerId, MAX(FetchTime) AS LastTimestamp FROM Servers WHERE (Address = @Address) AND (HostPort = @HostPort)";
                        var archiveInitialValuesCommand = new SqlCeCommand(archiveInitialValuesSql, archiveDbConnection);
                        archiveInitialValuesCommand.Parameters.Add("@Address", SqlDbType.NVarChar, 100).Value = this._sourceAddress.HostIPAddress;
                        archiveInitialValuesCommand.Parameters.Add("@HostPort", SqlDbType.Int).Value = this._sourceAddress.WebPort;
                        var archiveInitialValuesReader = archiveInitialValuesCommand.ExecuteReader();
                        archiveInitialValuesReader.Read();

                        int archiveRecordCount = (int)archiveInitialValuesReader["RecordCount"];
                        // An empty archive reports NULL aggregates, which become -1 and
                        // DateTime.MinValue, the same sentinels SetInitialValues uses.
                        int archiveLastServerId = archiveInitialValuesReader["LastServerId"] == DBNull.Value ? -1 : (int)archiveInitialValuesReader["LastServerId"];
                        DateTime archiveLastTimestamp = archiveInitialValuesReader["LastTimestamp"] == DBNull.Value ? DateTime.MinValue : (DateTime)archiveInitialValuesReader["LastTimestamp"];

                        archiveInitialValuesReader.Close();
                        archiveInitialValuesReader.Dispose();
                        archiveInitialValuesCommand.Dispose();
                        
                        archiveDbTransaction = archiveDbConnection.BeginTransaction();
                        var count = 0;

                        // The commit fails with a note saying the reader must be read to the end
                        var serverIdsToQuery = new List<int>();
                        // Reads the whole batch into a list first, so the reader is at its end
                        // before the transactions commit.
                        while (reader.Read())
                        {
                            var serverId = (int)reader["ID"];
                            serverIdsToQuery.Add(serverId);
                        }

                        // Send the snapshot to the archival server db
                        var archiveOldSnapshots = this._commonDb.DeserializeServer(serverIdsToQuery.ToArray(), this._sourceAddress, this._dbConnection);
                        foreach (var archiveSnapshot in archiveOldSnapshots)
                        {
                            // The archive's own count, last ID and last timestamp are passed by
                            // ref, so each write continues from the archive's state rather than
                            // the live database's.
                            this._commonDb.SerializeServer(
                                archiveSnapshot,
                                this._sourceAddress,
                                ref archiveRecordCount, // references to be updated in the archive db's state of affairs.
                                ref archiveLastServerId,
                                ref archiveLastTimestamp,
                                archiveSaveCommands,
                                archiveDbConnection);
                        }

                        // Now that everything has been successfully serialized, purge the archived records from the local DB.
                        foreach (var serverId in serverIdsToQuery)
                        {
                            this._purgeCommand.Parameters["@Id"].Value = serverId;
                            this._purgeCommand.ExecuteNonQuery();

                            count++;
                        }

                        // Commit the transactions
                        archiveDbTransaction.Commit();
                        dbTransaction.Commit();

                        archiveDbConnection.Close();
                        
                        Event.Register(EventCategory.FileAccess, EventMsgType.InformVerbose, string.Format("{0} old data log records archived to File: {1}", count, archiveFileToWrite));

                        // Runs only after both commits succeed.
                        SqlCeDataLayerUtilities.ClearExcessArchiveFiles();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, "Unable to complete database archive.  Exception: {0}", ex.ToString());
                    // Undoes any local deletes. The archive transaction exists only if execution
                    // got past its BeginTransaction.
                    dbTransaction.Rollback();
                    if (archiveDbTransaction != null)
                    {
                        archiveDbTransaction.Rollback();
                    }
                    throw;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                    if (archiveDbConnection != null)
                    {
                        archiveDbConnection.Dispose();
                    }
                    if (archiveSaveCommands != null)
                    {
                        archiveSaveCommands.Dispose();
                    }
                    if (dbTransaction != null)
                    {
                        dbTransaction.Dispose();
                    }
                    if (archiveDbTransaction != null)
                    {
                        archiveDbTransaction.Dispose();
                    }
                }
                // Refreshes the cached count, IDs and timestamps after rows may have been removed.
                // An exception above is rethrown, so this line is reached only on success or when
                // nothing needed archiving.
                this.SetInitialValues();
            }
        }

        /// <summary>
        /// Returns a reader over the next batch of records that are due to be archived.
        /// If the database file has already hit its size limit, all records are due.
        /// </summary>
        private SqlCeDataReader GetRecordsToBeArchived(DateTime oldRecordExpirationDate)
        {
            if (SqlCeDataLayerUtilities.GetFileSize(Config.FullDatabasePathName) > MaxDbSize)
            {
                // If the database has hit the limit earlier than the expected time, do the database archive now.  (IE: Fetch all of the records).
                oldRecordExpirationDate = DateTime.UtcNow.AddHours(1);
            }

            this._fetchExpiredRecordsCommand.Parameters["@FetchTime"].Value = oldRecordExpirationDate;
            this._fetchExpiredRecordsCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
            this._fetchExpiredRecordsCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
            return this._fetchExpiredRecordsCommand.ExecuteReader();
        }

        /// <summary>
        /// Serializes the server snapshot.
        /// </summary>
        /// <param name="snapshot">The snapshot.</param>
        public void SerializeServer(ServerSnapshot snapshot)
        {
            // Passes the cached count, last ID and last timestamp by ref so they are kept current
            // without another query; the first ID and timestamp are not touched here.
            this._commonDb.SerializeServer(snapshot, this._sourceAddress,
                ref this._recordCount, ref this._lastServerId, ref this._lastTimestamp, this._saveCommands, this._dbConnection);
        }

        /// <summary>
        /// Gets the record summary.
        /// </summary>
        /// <param name="recordCount">The record count.</param>
        /// <param name="firstTimestamp">The first time stamp.</param>
        /// <param name="lastTimestamp">The last time stamp.</param>
        public void GetRecordSummary(out int recordCount, out DateTime firstTimestamp, out DateTime lastTimestamp)
        {
            lock (SqlCeDataLayerUtilities._objLock)
            {
                // DateTime.MinValue means the bounds have not been loaded with data.
                // SerializeServer updates only the last values, so after the first insert into an
                // empty table the first timestamp is still MinValue and is re-queried here.
                if (this._firstTimestamp == DateTime.MinValue || this._lastTimestamp == DateTime.MinValue)
                {
                    this.SetInitialValues();
                }

                recordCount = this._recordCount;
                firstTimestamp = this._firstTimestamp;
                lastTimestamp = this._lastTimestamp;
            }
        }

        /// <summary>
        /// Gets the first snapshot id.
        /// </summary>
        /// <returns></returns>
        public int GetFirstSnapshotId()
        {
            // Cached; -1 when this source had no records at the last refresh.
            return this._firstServerId;
        }

        /// <summary>
        /// Gets the last snapshot id.
        /// </summary>
        /// <returns></returns>
        public int GetLastSnapshotId()
        {
            // Cached; -1 when this source had no records.
            return this._lastServerId;
        }

        /// <summary>
        /// Gets the previous snapshot id.
        /// </summary>
        /// <param name="currentServerId">The current server id.  If you ask for an invalid snapshot it will return -1.</param>
        /// <returns></returns>
        public int GetPrevSnapshotId(int currentServerId)
        {
            lock (SqlCeDataLayerUtilities._objLock)
            {
                try
                {
                    this._getPrevSnapshotIdCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._getPrevSnapshotIdCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                    this._getPrevSnapshotIdCommand.Parameters["@ID"].Value = currentServerId;

                    object val = this._getPrevSnapshotIdCommand.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches this ID for this source, and
                    // DBNull when the stored link is empty; both become -1.
                    return val != null && val != DBNull.Value ? (int)val : -1;
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Unable to complete server prev record Id lookup.  Exception: {0}", e.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the next snapshot id.
        /// </summary>
        /// <param name="currentServerId">The current server id.   If you ask for an invalid snapshot it will return -1.</param>
        /// <returns></returns>
        public int GetNextSnapshotId(int currentServerId)
        {
            lock (SqlCeDataLayerUtilities._objLock)
            {
                try
                {
                    this._getNextSnapshotIdCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._getNextSnapshotIdCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                    this._getNextSnapshotIdCommand.Parameters["@ID"].Value = currentServerId;

                    object val = this._getNextSnapshotIdCommand.ExecuteScalar();
                    // Null means no such ID for this source, and DBNull means no stored link; both
                    // become -1.
                    return val != null && val != DBNull.Value ? (int)val : -1;
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Unable to complete server next record Id lookup.  Exception: {0}", e.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the snapshot id closest to the supplied time stanp.
        /// </summary>
        /// <param name="timeStamp">The supplied time stamp.</param>
        /// <returns>Returns the snapshot id closest to the supplied time stanp.</returns>
        public int GetClosestIdByTimeStamp(DateTime timeStamp)
        {
            lock (SqlCeDataLayerUtilities._objLock)
            {
                try
                {
                    int idHigh = -1;
                    int idLow = -1;
                    var fetchTimeLow = DateTime.MinValue;
                    var fetchTimeHigh = DateTime.MinValue;
                    // Subtracting the probe range from a time within 15 seconds of
                    // DateTime.MinValue would throw ArgumentOutOfRangeException, so the bound is
                    // clamped. Example: 12:00:00 gives 11:59:45.
                    var lowerTimeBound = (timeStamp <= DateTime.MinValue + this.PROBE_TIME_RANGE) ? DateTime.MinValue : timeStamp - this.PROBE_TIME_RANGE;

                    this._getPriorClosestIdCommandProbe.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._getPriorClosestIdCommandProbe.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                    this._getPriorClosestIdCommandProbe.Parameters["@FetchTime"].Value = timeStamp;
                    this._getPriorClosestIdCommandProbe.Parameters["@LowerBoundFetchTime"].Value = lowerTimeBound;

                    SqlCeDataReader reader = this._getPriorClosestIdCommandProbe.ExecuteReader();
                    reader.Read();

                    // if there is at least one record at or after the target time
                    if (reader["Id"] != DBNull.Value)
                    {
                        idLow = (int)reader["Id"];
                        fetchTimeLow = (DateTime)reader["FetchTime"];
                    }
                    else
                    {
                        // The fallback without a time window runs only when the probe returned no
                        // row.
                        this._getPriorClosestIdCommandScan.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                        this._getPriorClosestIdCommandScan.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                        this._getPriorClosestIdCommandScan.Parameters["@FetchTime"].Value = timeStamp;

                        reader = this._getPriorClosestIdCommandScan.ExecuteReader();
                        reader.Read();

                        // note the fetch time on failure is indeterminite, as it will be set only if idLow is set
                        if (reader["Id"] != DBNull.Value)
                        {
                            idLow = (int)reader["Id"];
                            fetchTimeLow = (DateTime)reader["FetchTime"];
                        }
                    }

                    // The same clamp at the top of the DateTime range. Example: 12:00:00 gives
                    // 12:00:15.
                    var upperTimeBound = timeStamp >= DateTime.MaxValue - this.PROBE_TIME_RANGE ? DateTime.MaxValue : timeStamp + this.PROBE_TIME_RANGE;
                    this._getNextClosestIdCommandProbe.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._getNextClosestIdCommandProbe.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                    this._getNextClosestIdCommandProbe.Parameters["@FetchTime"].Value = timeStamp;
                    this._getNextClosestIdCommandProbe.Parameters["@UpperBoundFetchTime"].Value = upperTimeBound;

                    reader = this._getNextClosestIdCommandProbe.ExecuteReader();
                    reader.Read();

                    // if there is at least one record within the local time span of the target time
                    if (reader["Id"] != DBNull.Value)
                    {
                        idHigh = (int)reader["Id"];
                        fetchTimeHigh = (DateTime)reader["FetchTime"];
                    }
                    else
                    {
                        this._getNextClosestIdCommandScan.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                        this._getNextClosestIdCommandScan.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                        this._getNextClosestIdCommandScan.Parameters["@FetchTime"].Value = timeStamp;

                        reader = this._getNextClosestIdCommandScan.ExecuteReader();
                        reader.Read();

                        if (reader["Id"] != DBNull.Value)
                        {
                            idHigh = (int)reader["Id"];
                            fetchTimeHigh = (DateTime)reader["FetchTime"];
                        }
                    }

                    // With nothing at or after the target, the earlier neighbour is the only
                    // candidate; idHigh is itself -1 when this source has no records at all, so -1
                    // means "no snapshot".
                    if (idLow == -1)
                    {
                        return idHigh;
                    }

                    // Picks whichever neighbour is nearer in time, and a tie goes to idLow, the
                    // record at or after the target. Example: target 12:00:10, at-or-after record
                    // 12:00:20 (10 s away), earlier record 12:00:05 (5 s away), so idHigh is
                    // returned. If no earlier record exists, fetchTimeHigh stays
                    // DateTime.MinValue, the right side becomes enormous, and idLow wins. Both
                    // times must be in the same kind (UTC) for the subtraction to mean anything.
                    return fetchTimeLow - timeStamp > timeStamp - fetchTimeHigh ? idHigh : idLow; // return whichever had the closer fetch time - timestamps must be in UTC
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Unable to complete closest Id to timestamp lookup.  Exception: {0}", e.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the snapshot by id.
        /// </summary>
        /// <param name="serverId">The server id.</param>
        /// <returns></returns>
        /// <exception cref="ConsoleException">Throws ConsoleException if an error occurs.</exception>
        public ServerSnapshot GetSnapshotById(int serverId)
        {
            lock (SqlCeDataLayerUtilities._objLock)
            {
                var list = this._commonDb.DeserializeServer(new[] { serverId }, this._sourceAddress, this._dbConnection);
                // Zero results, meaning an unknown ID or one belonging to another source, is
                // reported as an error rather than returned as null.
                if (list.Length != 1)
                {
                    throw new ConsoleException(string.Format("Expecting exactly 1 deserialized server with ID {0} {1} but recieved {2}", serverId, this._sourceAddress, list.Length));
                }

                return list[0];
            }
        }

        /// <summary>
        /// Streams the sensor data.
        /// </summary>
        /// <param name="outputStream">The output stream.</param>
        /// <param name="startId">The start id.</param>
        /// <param name="endId">The end id.</param>
        public void StreamSensorData(StreamWriter outputStream, int startId, int endId)
        {
            lock (SqlCeDataLayerUtilities._objLock)
            {
                SqlCeDataReader hostAddressReader = null;
                SqlCeDataReader deviceSensorReader = null;
                SqlCeDataReader sensorReader = null;

                try
                {
                    hostAddressReader = this._getAllHostNamesCommand.ExecuteReader();
                    while (hostAddressReader.Read())
                    {
                        var streamBuffer = new StringBuilder(512000);
                        var hostAndAddress = (string)hostAddressReader["HostAndAddress"];
                        var hostPort = (int)hostAddressReader["HostPort"];

                        // ignore hosts that don't belong to this source address - we will get called once per host entry,
                        // this time for ALL web ports, so only write address/port who belong to us
                        if ((string)hostAddressReader["Address"] == this._sourceAddress.HostIPAddress && hostPort == this._sourceAddress.WebPort)
                        {
                            // print out the host and address
                            streamBuffer.AppendFormat("Server,{0},Address,{1}", hostAddressReader["Host"], hostAddressReader["Address"]);
                            streamBuffer.Append(Environment.NewLine);

                            // get all the device/sensors associated with the host and address
                            this._getDeviceSensorNamesByHostNameCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                            this._getDeviceSensorNamesByHostNameCommand.Parameters["@HostPort"].Value = hostPort;
                            deviceSensorReader = this._getDeviceSensorNamesByHostNameCommand.ExecuteReader();

                            // print out the column headers
                            streamBuffer.Append("Date");                // time stamp is the row header

                            while (deviceSensorReader.Read())
                            {
                                // Column headers are the distinct device:sensor pairs across every
                                // snapshot of this host. A data row holds only the values its own
                                // snapshot has, in the same name order.
                                streamBuffer.AppendFormat(",{0}:{1}", deviceSensorReader["DeviceName"], deviceSensorReader["SensorNiceName"]);  // sensors are JUST the column headers
                            }
                            streamBuffer.Append(Environment.NewLine);

                            // get all sensors for the host and address
                            this._getAllSensorValuesByHostNameCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                            this._getAllSensorValuesByHostNameCommand.Parameters["@HostPort"].Value = hostPort;
                            this._getAllSensorValuesByHostNameCommand.Parameters["@IDStart"].Value = startId;
                            this._getAllSensorValuesByHostNameCommand.Parameters["@IDEnd"].Value = endId;
                            sensorReader = this._getAllSensorValuesByHostNameCommand.ExecuteReader();
                            if (sensorReader.Read())
                            {
                                var done = false;
                                while (!done)
                                {
                                    streamBuffer.Append(Util.GetLocalDateString((DateTime)sensorReader["FetchTime"]));    // write the time stamp (row header)
                                    var serverId = (int)sensorReader["ServerId"];

                                    // this block reads a row from the database at a time and format each sensor value for streaming - this is designed to accomodate SQL-CE's lack of a PIVOT function (for rows <--> columns)
                                    do
                                    {
                                        streamBuffer.AppendFormat(",{0}", sensorReader["Value"]);     // write the sensor value

                                        // Reaching the end of the reader sets done. That ends this
                                        // inner loop and also the outer one, so the last
                                        // snapshot's row is still closed with a newline.
                                        done = !sensorReader.Read();    // try to get the next record - if there weren't any return False

                                    } while (!done && (serverId == (int)sensorReader["ServerId"]));     // only break out once you are done OR you read a value from a different record (meaning - you are done retrieving all the sensor values for this time stamp)

                                    streamBuffer.Append(Environment.NewLine);
                                }
                            }
                            // The buffer already ends with a newline, so WriteLine leaves one
                            // blank line between host blocks.
                            outputStream.WriteLine(streamBuffer.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed. Whatever host blocks were already written
                    // stay in the output stream.
                    Logger.Log(LogLevel.Low, "ClimateXml {0} StreamSensorData : Exception : {1}", this._sourceAddress, e);
                    return;
                }
                finally
                {
                    if (hostAddressReader != null)
                    {
                        hostAddressReader.Dispose();
                    }

                    if (deviceSensorReader != null)
                    {
                        deviceSensorReader.Dispose();
                    }

                    if (sensorReader != null)
                    {
                        sensorReader.Dispose();
                    }
                }
            }
        }

        private List<ServerSnapshot> GetSnapshotRange(int startRecordId, int endRecordId)
        {
            lock (SqlCeDataLayerUtilities._objLock)
            {
                var snapshots = new List<ServerSnapshot>();

                // Negative IDs, including the -1 "no record" sentinel, and a reversed range both
                // give an empty list without querying. BETWEEN includes both ends.
                if (startRecordId < 0 || endRecordId < 0)
                {
                    return snapshots;
                }
                if (startRecordId > endRecordId)
                {
                    return snapshots;
                }

                SqlCeDataReader reader = null;

                try
                {
                    this._getSnapshotRangeCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._getSnapshotRangeCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                    this._getSnapshotRangeCommand.Parameters["@IDStart"].Value = startRecordId;
                    this._getSnapshotRangeCommand.Parameters["@IDEnd"].Value = endRecordId;

                    reader = this._getSnapshotRangeCommand.ExecuteReader();

                    // Read all of the records and return a list of records to extract
                    var serversToSerialize = new List<int>();
                    while (reader.Read())
                    {
                        serversToSerialize.Add((int)reader["ID"]);
                    }

                    // Send the snapshots to get serialized
                    snapshots.AddRange(this._commonDb.DeserializeServer(serversToSerialize.ToArray(), this._sourceAddress, this._dbConnection));

                    return snapshots;
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Unable to complete server get snapshot range lookup by ID.  Exception: {0}", e.ToString());
                    throw;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Streams all of the sensor data to the Output stream for consumption.
        /// </summary>
        /// <param name="streamToWrite">The output stream.</param>
        public void StreamAllSensorData(StreamWriter streamToWrite)
        {
            lock (SqlCeDataLayerUtilities._objLock)
            {
                SqlCeDataReader hostAddressReader = null;
                SqlCeDataReader deviceSensorReader = null;
                SqlCeDataReader sensorReader = null;

                try
                {
                    hostAddressReader = this._getAllHostNamesCommand.ExecuteReader();
                    while (hostAddressReader.Read())
                    {
                        var streamBuffer = new StringBuilder(512000);
                        var hostAndAddress = (string)hostAddressReader["HostAndAddress"];
                        var hostPort = (int)hostAddressReader["HostPort"];

                        // print out the host and address
                        streamBuffer.AppendFormat("Server,{0},Address,{1}", hostAddressReader["Host"], hostAddressReader["Address"]);
                        streamBuffer.Append(Environment.NewLine);

                        // get all the device/sensors associated with the host and address
                        this._getDeviceSensorNamesByHostNameCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                        this._getDeviceSensorNamesByHostNameCommand.Parameters["@HostPort"].Value = hostPort;
                        deviceSensorReader = this._getDeviceSensorNamesByHostNameCommand.ExecuteReader();

                        // print out the column headers
                        streamBuffer.Append("Date");                // time stamp is the row header

                        while (deviceSensorReader.Read())
                        {
                            streamBuffer.AppendFormat(",{0}:{1}", deviceSensorReader["DeviceName"], deviceSensorReader["SensorNiceName"]);  // sensors are JUST the column headers
                        }
                        streamBuffer.Append(Environment.NewLine);

                        // get all sensors for the host and address
                        this._getAllSensorValuesByHostNameCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                        this._getAllSensorValuesByHostNameCommand.Parameters["@HostPort"].Value = hostPort;
                        this._getAllSensorValuesByHostNameCommand.Parameters["@IDStart"].Value = 0;
                        this._getAllSensorValuesByHostNameCommand.Parameters["@IDEnd"].Value = int.MaxValue;
                        sensorReader = this._getAllSensorValuesByHostNameCommand.ExecuteReader();
                        // A host with no sensor values still gets its server line and header row.
                        if (sensorReader.Read())
                        {
                            var done = false;
                            while (!done)
                            {
                                // Each group of rows sharing one ServerId becomes one CSV row
                                // headed by its local fetch time. Rows come ordered by FetchTime,
                                // then device and sensor name.
                                streamBuffer.Append(Util.GetLocalDateString((DateTime)sensorReader["FetchTime"]));    // write the time stamp (row header)
                                var serverId = (int)sensorReader["ServerId"];

                                // this block reads a row from the database at a time and format each sensor value for streaming - this is designed to accomodate SQL-CE's lack of a PIVOT function (for rows <--> columns)
                                do
                                {
                                    streamBuffer.AppendFormat(",{0}", sensorReader["Value"]);     // write the sensor value

                                    done = !sensorReader.Read();    // try to get the next record - if there weren't any return False

                                } while (!done && (serverId == (int)sensorReader["ServerId"]));     // only break out once you are done OR you read a value from a different record (meaning - you are done retrieving all the sensor values for this time stamp)

                                streamBuffer.Append(Environment.NewLine);
                            }
                        }

                        streamToWrite.WriteLine(streamBuffer.ToString());
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Low, "ClimateXml {0} StreamAllSensorData : Exception : {1}", this._sourceAddress, e);
                    return;
                }
                finally
                {
                    if (hostAddressReader != null)
                    {
                        hostAddressReader.Dispose();
                    }

                    if (deviceSensorReader != null)
                    {
                        deviceSensorReader.Dispose();
                    }

                    if (sensorReader != null)
                    {
                        sensorReader.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the sampled sensor data.
        /// </summary>
        /// <param name="deviceId">The device id.</param>
        /// <param name="sensorKey">The sensor key.</param>
        /// <param name="startTimeUTC">The start time in UTC.</param>
        /// <param name="endTimeUTC">The end time in UTC</param>
        /// <param name="sampleCount">The sample count.</param>
        /// <returns></returns>
        public double[] GetSampledSensorData(string deviceId, string sensorKey, DateTime startTimeUTC, DateTime endTimeUTC, int sampleCount)
        {
            var values = new List<double>();

            // Uses the cached count from the last refresh rather than a fresh query, so a source
            // that had no rows at that point returns an empty array without taking the lock.
            if (this.GetRecordCount() == 0)
            {
                return values.ToArray();
            }
            if (sampleCount <= 0)
            {
                return values.ToArray();
            }
            if (startTimeUTC.CompareTo(endTimeUTC) > 0)
            {
                return values.ToArray();
            }

            lock (SqlCeDataLayerUtilities._objLock)
            {
                SqlCeDataReader idListReader = null;
                try
                {
                    // Width of one sample slot. Example: a 10 minute range with sampleCount 5
                    // gives a 2 minute step. If start equals end the step is zero, and every
                    // record at that exact time is taken.
                    var step = new TimeSpan(((endTimeUTC - startTimeUTC).Ticks) / sampleCount);
                    this._getIdAndFetchTimeCommand.Parameters["@Address"].Value = this._sourceAddress.HostIPAddress;
                    this._getIdAndFetchTimeCommand.Parameters["@HostPort"].Value = this._sourceAddress.WebPort;
                    this._getIdAndFetchTimeCommand.Parameters["@FetchTimeStart"].Value = startTimeUTC;
                    this._getIdAndFetchTimeCommand.Parameters["@FetchTimeEnd"].Value = endTimeUTC;

                    var sampleItem = startTimeUTC;

                    idListReader = this._getIdAndFetchTimeCommand.ExecuteReader();
                    var sampleValues = new List<double>();
                    var ids = new List<int>();
                    while (idListReader.Read())
                    {
                        // Takes at most one record per sample point, namely the first one at or
                        // after it, and then moves the point by one step. After a gap longer than
                        // a step, the point moves forward only one step per record, so the next
                        // few records are each taken in turn.
                        if ((DateTime)idListReader["FetchTime"] >= sampleItem) // is this record at or after the current sample point?
                        {
                            ids.Add((int)idListReader["ID"]);
                            sampleItem = sampleItem + step;
                        }
                    }

                    // No record in the window: an empty IN list would not parse.
                    if (ids.Count == 0)
                    {
                        return values.ToArray();
                    }

                    // now we have the set of IDs we need, create a string to build the query
                    var idBuffer = new StringBuilder(ids.Count * 14);
                    foreach (var serverId in ids)
                    {
                        // IDs are written into the SQL text because an IN list cannot be bound as
                        // one parameter. They are ints formatted as numbers, so only digits and
                        // separators enter the text. Example: 3, 7, 12 becomes "3, 7, 12".
                        idBuffer.AppendFormat("{0}{1}", idBuffer.Length > 0 ? ", " : string.Empty, serverId);
                    }

                    var part1 = "SELECT Sensors.Value AS Value";
                    var part2 = "FROM Devices INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
                    // UPPER on both sides makes the device and sensor match case-insensitive.
                    var part3 = string.Format("WHERE (UPPER(Devices.DeviceId) = UPPER(@DeviceId)) AND (Devices.ParentServerId IN ({0})) AND (UPPER(Sensors.Name) = UPPER(@Name))", idBuffer);
                    // Values come out in snapshot ID order, which matches time order only while
                    // IDs rise with FetchTime.
                    var dbCommand = string.Format("{0} {1} {2} ORDER BY ParentServerId", part1, part2, part3);
                    this._getSampledSnapshotRangeCommand.CommandText = dbCommand;

                    this._getSampledSnapshotRangeCommand.Parameters["@DeviceId"].Value = deviceId;
                    this._getSampledSnapshotRangeCommand.Parameters["@Name"].Value = sensorKey;

                    using (var reader = this._getSampledSnapshotRangeCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var val = reader["Value"];
                            var dval = 0.0;
                            // A missing value repeats the previous sample so the series keeps its
                            // length. The very first value falls back to 0.0.
                            if (val == DBNull.Value || val == null)
                            {
                                if (sampleValues.Count > 0)
                                {
                                    dval = sampleValues[sampleValues.Count - 1];
                                }
                            }
                            else
                            {
                                // Unboxing needs the column to come back as a double; any other
                                // numeric type throws InvalidCastException here.
                                dval = (double)val;
                            }
                            sampleValues.Add(dval);
                        }
                    }

                    // the queried values already match the requested sample count
                    if (sampleCount == sampleValues.Count)
                    {
                        return sampleValues.ToArray();
                    }

                    // short-circuit if there's nothing matching this query in the database
                    if (sampleValues.Count <= 0)
                    {
                        return values.ToArray();
                    }

                    var indexes = new int[sampleCount];
                    // Spreads sampleCount picks evenly over the values read. Example: 10 values
                    // and 4 samples give tsStep 2.5, so indexes 0, 2, 5 and 7. 3 values and 5
                    // samples give tsStep 0.6, so indexes 0, 0, 1, 1 and 2. Because i <
                    // sampleCount, Math.Floor(i * tsStep) always stays below sampleValues.Count.
                    var tsStep = (double)sampleValues.Count / sampleCount;

                    for (var i = 0; i < sampleCount; i++)
                    {
                        indexes[i] = (int)Math.Floor(i * tsStep);
                    }

                    var lastIndex = -1;
                    for (var i = 0; i < indexes.Length; i++)
                    {
                        // When upsampling, consecutive indexes repeat, and the previous output
                        // value is copied instead of indexing again, so the result always has
                        // exactly sampleCount entries.
                        if (indexes[i] == lastIndex)
                        {
                            values.Add(values[values.Count - 1]);
                        }
                        else
                        {
                            values.Add(sampleValues[indexes[i]]);
                            lastIndex = indexes[i];
                        }
                    }

                    return values.ToArray();
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Unable to complete sample range lookup.  Exception: {0}", e.ToString());
                    throw;
                }
                finally
                {
                    if (idListReader != null)
                    {
                        idListReader.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Streams all of the archive sensor data to the Output stream for consumption.
        /// </summary>
        /// <param name="streamToWrite">The output stream.</param>
        /// <param name="dbPath">The path to the database.</param>
        public void StreamAllArchiveSensorData(StreamWriter streamToWrite, string dbPath)
        {
            SqlCeConnection con = null;
            SqlCeDataReader hostAddressReader = null;
            SqlCeDataReader deviceSensorReader = null;
            SqlCeDataReader sensorReader = null;
            SqlCeCommand hostAddressCommand = null;
            SqlCeCommand deviceSensorNamesCommand = null;
            SqlCeCommand sensorValuesCommand = null;

            // The archive file gets its own connection, so this export does not go through
            // _dbConnection.
            con = SqlCeDataLayerUtilities.OpenDb(dbPath);

            var part1 = "SELECT DISTINCT  Host, Address, HostPort, Host + Address AS HostAndAddress";
            var part2 = "FROM Servers";
            var part3 = "WHERE (Host IS NOT NULL) AND (Host <> '')";
            var part4 = "ORDER BY HostAndAddress";
            var dbCommand = string.Format("{0} {1} {2} {3}", part1, part2, part3, part4); 
            hostAddressCommand = new SqlCeCommand(dbCommand, con);

            part1 = "SELECT DISTINCT Devices.Name AS DeviceName, Sensors.NiceName AS SensorNiceName";
            part2 = "FROM Servers INNER JOIN Devices ON Servers.ID = Devices.ParentServerId INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
            part3 = "WHERE (Servers.Host + Servers.Address = @HostAndAddress) AND (Servers.HostPort = @HostPort)";
            dbCommand = string.Format("{0} {1} {2} ORDER BY DeviceName, SensorNiceName", part1, part2, part3);

            deviceSensorNamesCommand = new SqlCeCommand(dbCommand, con);
            deviceSensorNamesCommand.Parameters.Add("@HostAndAddress", SqlDbType.NVarChar, 100);
            deviceSensorNamesCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            part1 = "SELECT Servers.FetchTime, Servers.ID AS ServerID, Devices.Name AS DeviceName, Sensors.Value, Sensors.NiceName AS SensorNiceName";
            part2 = "FROM Servers INNER JOIN Devices ON Servers.ID = Devices.ParentServerId INNER JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId";
            part3 = "WHERE (Servers.Host + Servers.Address = @HostAndAddress) AND (HostPort = @HostPort)";
            dbCommand = string.Format("{0} {1} {2} ORDER BY Servers.FetchTime, DeviceName, SensorNiceName", part1, part2, part3);

            sensorValuesCommand = new SqlCeCommand(dbCommand, con);
            sensorValuesCommand.Parameters.Add("@HostAndAddress", SqlDbType.NVarChar, 100);
            sensorValuesCommand.Parameters.Add("@HostPort", SqlDbType.Int);

            try
            {
                hostAddressReader = hostAddressCommand.ExecuteReader();

                // for each host
                while (hostAddressReader.Read())
                {
                    // The lock is taken per host block; the host reader between blocks runs
                    // outside it.
                    lock (SqlCeDataLayerUtilities._objLock)
                    {
                        // Create a buffer to hold all the results
                        var streamBuffer = new StringBuilder(512000);

                        // device name
                        string hostAndAddress = (string)hostAddressReader["HostAndAddress"];

                        int hostPort = (int)hostAddressReader["HostPort"];

                        streamBuffer.AppendFormat("Server,{0},Address,{1}", hostAddressReader["Host"], hostAddressReader["Address"]);
                        streamBuffer.Append(Environment.NewLine);

                        // Hosts and device names are rows
                        deviceSensorNamesCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                        deviceSensorNamesCommand.Parameters["@HostPort"].Value = hostPort;

                        deviceSensorReader = deviceSensorNamesCommand.ExecuteReader();

                        streamBuffer.Append("Date");                // this is the row header

                        while (deviceSensorReader.Read())
                        {
                            streamBuffer.AppendFormat(",{0}:{1}", deviceSensorReader["DeviceName"], deviceSensorReader["SensorNiceName"]);  // these are just column headers
                        }
                        deviceSensorReader.Close();

                        streamBuffer.Append(Environment.NewLine);

                        sensorValuesCommand.Parameters["@HostAndAddress"].Value = hostAndAddress;
                        sensorValuesCommand.Parameters["@HostPort"].Value = hostPort;

                        sensorReader = sensorValuesCommand.ExecuteReader();

                        if (sensorReader.Read())
                        {
                            var done = false;
                            while (!done)
                            {
                                // Same grouping as the live export: consecutive rows with one
                                // ServerId form one CSV line.
                                streamBuffer.Append(Util.GetLocalDateString((DateTime)sensorReader["FetchTime"]));  // Row header
                                var id = (int)sensorReader["ServerId"];

                                // this block reads a row from the database at a time and format each sensor value for streaming - this is designed to accomodate SQL-CE's lack of a PIVOT function (for rows <--> columns)
                                do
                                {
                                    streamBuffer.AppendFormat(",{0}", sensorReader["Value"]);   // this is a column for the row started outside this loop

                                    done = !sensorReader.Read();

                                } while (!done && (id == (int)sensorReader["ServerId"]));   // only break out once you are done OR you read a value from a different record (meaning - you are done retrieving all the sensor values for this time stamp)

                                streamBuffer.Append(Environment.NewLine);
                            }
                        }
                        sensorReader.Close();

                        streamToWrite.WriteLine(streamBuffer.ToString());
                    }
                }

                // Closed only on success; the finally block disposes the connection in both cases.
                con.Close();
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Low, "ClimateXml {0} StreamAllArchiveSensorData : Exception : {1}", this._sourceAddress, e);
                // Errors are logged and swallowed, and host blocks written before the failure
                // remain in the stream.
                return;
            }
            finally
            {
                if (hostAddressReader != null)
                {
                    hostAddressReader.Dispose();
                }
                if (deviceSensorReader != null)
                {
                    deviceSensorReader.Dispose();
                }
                if (sensorReader != null)
                {
                    sensorReader.Dispose();
                }
                if (hostAddressCommand != null)
                {
                    hostAddressCommand.Dispose();
                }
                if (deviceSensorNamesCommand != null)
                {
                    deviceSensorNamesCommand.Dispose();
                }
                if (sensorValuesCommand != null)
                {
                    sensorValuesCommand.Dispose();
                }
                if (con != null)
                {
                    con.Dispose();
                }
            }
        }
        #endregion
    }
}
