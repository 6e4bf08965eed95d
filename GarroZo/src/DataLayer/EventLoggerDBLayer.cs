/*
 * Keeps an event log in the Events table of a SQL Server Compact database and moves expired rows
 * into a separate archive database. The constructor opens the connection, prepares all commands
 * once and counts the existing rows. Each Register call inserts one event and, at most once a
 * minute, first runs ArchiveOldRecords. That pass copies expired rows in timestamp order, deletes
 * them from the live table and commits both sides. StreamRecords writes the whole live table out
 * as comma-separated text.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Threading;

namespace GarroZo.DataLayer
{
    internal class EventLoggerDbLayer : IEventLoggerLayer, IDisposable
    {
        /// <summary>
        /// Opened once in the constructor and shared by every prepared command below.
        /// </summary>
        private readonly SqlCeConnection _dbConnection;
        /// <summary>
        /// Cached count of rows in Events, so an archive check needs no query. It is seeded by
        /// SetInitialValues, raised after each committed insert and lowered by the number of rows
        /// each archive pass moves.
        /// </summary>
        private int _recordCount;
        /// <summary>
        /// Local time of the last archive pass that moved rows. It starts at DateTime.MinValue, so
        /// the first Register always checks. Because it is set only when a pass moves rows, every
        /// Register call keeps entering ArchiveOldRecords until one does.
        /// </summary>
        private DateTime _lastArchiveTime;
        private SqlCeCommand _getInitialValuesCommand;
        private SqlCeCommand _eventInsertCommand;
        private SqlCeCommand _clearOldEventsCommand;
        private SqlCeCommand _expiredEventCountCommand;
        private SqlCeCommand _fetchExpiredEventsCommand;
        private SqlCeCommand _retrieveAllEventsCommand;

        /// <summary>
        /// Any failure while opening, preparing or counting is logged and not rethrown, so
        /// construction always returns an instance.
        /// </summary>
        public EventLoggerDbLayer()
        {
            try
            {
                _dbConnection = SqlCeDataLayerUtilities.OpenDb(Config.FullDatabasePathName);
                CreateDbCommands();
                SetInitialValues();
                _lastArchiveTime = DateTime.MinValue;
            }
            catch (Exception e)
            {
                Logging.Logger.Log(Logging.LogLevel.Low, "Event Logger Init : Exception : {0}", e.Message);
            }

        }

        /// <summary>
        /// Builds each command once against the shared connection. Callers later only set parameter
        /// values, and each command is reused on every call.
        /// </summary>
        private void CreateDbCommands()
        {
            _getInitialValuesCommand = new SqlCeCommand(@"SELECT count(*) AS RecordCount FROM Events", _dbConnection);

            _eventInsertCommand = new SqlCeCommand(@"INSERT INTO Events (Timestamp, MessageCategory, MessageType, Message) VALUES (@Timestamp, @MessageCategory, @MessageType, @Message)", _dbConnection);
            _eventInsertCommand.Parameters.Add("@Timestamp", System.Data.SqlDbType.DateTime);
            _eventInsertCommand.Parameters.Add("@MessageCategory", System.Data.SqlDbType.NVarChar, 100);
            _eventInsertCommand.Parameters.Add("@MessageType", System.Data.SqlDbType.NVarChar, 100);
            _eventInsertCommand.Parameters.Add("@Message", System.Data.SqlDbType.NVarChar, 4000);

            _clearOldEventsCommand = new SqlCeCommand(@"DELETE FROM Events WHERE Timestamp <= @Timestamp", _dbConnection);
            _clearOldEventsCommand.Parameters.Add("@Timestamp", System.Data.SqlDbType.DateTime);

            _expiredEventCountCommand = new SqlCeCommand(@"SELECT count(*) AS RecordCount FROM Events WHERE TimeStamp < @ExpirationTime", _dbConnection);
            _expiredEventCountCommand.Parameters.Add("@ExpirationTime", System.Data.SqlDbType.DateTime);

            _fetchExpiredEventsCommand = new SqlCeCommand(@"SELECT Timestamp, MessageCategory, MessageType, Message FROM Events WHERE TimeStamp < @ExpirationTime ORDER BY Timestamp", _dbConnection);
            _fetchExpiredEventsCommand.Parameters.Add("@ExpirationTime", System.Data.SqlDbType.DateTime);

            _retrieveAllEventsCommand = new SqlCeCommand(@"SELECT Timestamp, MessageCategory, MessageType, Message FROM Events ORDER BY Timestamp", _dbConnection);
        }

        /// <summary>
        /// Reads the single count(*) row into _recordCount. A failure is logged and rethrown here,
        /// and the constructor then catches it.
        /// </summary>
        private void SetInitialValues()
        {
            SqlCeDataReader reader = null;
            try
            {
                // Fetch the current count of records.
                reader = _getInitialValuesCommand.ExecuteReader();
                reader.Read();
                _recordCount = (int)reader["RecordCount"];
            }
            catch (Exception e)
            {
                Logging.Logger.Log(Logging.LogLevel.Error, "Unable to complete database record count lookup.  Exception: {0}", e.ToString());
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }
        }

        /// <summary>
        /// Releases the six prepared commands; each null check covers a constructor that failed
        /// before CreateDbCommands finished.
        /// </summary>
        public void Dispose()
        {
            if (_getInitialValuesCommand != null)
                _getInitialValuesCommand.Dispose();

            if (_eventInsertCommand != null)
                _eventInsertCommand.Dispose();

            if (_clearOldEventsCommand != null)
                _clearOldEventsCommand.Dispose();

            if (_expiredEventCountCommand != null)
                _expiredEventCountCommand.Dispose();

            if (_fetchExpiredEventsCommand != null)
                _fetchExpiredEventsCommand.Dispose();

            if (_retrieveAllEventsCommand != null)
                _retrieveAllEventsCommand.Dispose();
        }

        /// <summary>
        /// Takes a lock on this instance, so inserts through one logger never interleave. The
        /// optional archive pass and the insert both run after BeginTransaction. _recordCount is
        /// raised only after Commit succeeds. On any error the event is logged, the transaction is
        /// rolled back and the exception is rethrown.
        /// </summary>
        public void Register(EventCategory category, EventMsgType messageType, string message)
        {
            lock (this)
            {
                SqlCeTransaction trx = null;
                try
                {
                    trx = _dbConnection.BeginTransaction();

                    // Perform occasional archive of old data.
                    if ((DateTime.Now - _lastArchiveTime).TotalSeconds > 60)
                        ArchiveOldRecords();

                    // Events are stamped in UTC, the same clock that ArchiveOldRecords uses to
                    // pick expired rows.
                    _eventInsertCommand.Parameters["@Timestamp"].Value = DateTime.UtcNow;
                    _eventInsertCommand.Parameters["@MessageCategory"].Value = category;
                    _eventInsertCommand.Parameters["@MessageType"].Value = messageType;
                    _eventInsertCommand.Parameters["@Message"].Value = message;
                    _eventInsertCommand.ExecuteNonQuery();

                    if (trx != null)
                        trx.Commit();

                    _recordCount++;
                }
                catch (Exception e)
                {
                    var errorMsg = string.Format("Got error while writing event record to database.  Exception: {0}\nMessage: {1}, {2}, {3}", e, category, messageType, message);
                    Logging.Logger.Log(Logging.LogLevel.Error, errorMsg);
                    
                    if (trx != null)
                        trx.Rollback();

                    throw;
                }
            }
        }

        /// <summary>
        /// With fewer than 100 live rows the pass returns at once.
        /// </summary>
        private void ArchiveOldRecords()
        {
            if (_recordCount < 100)
                return;

            String infoMessage = string.Empty;
            SqlCeTransaction sourceTrx = _dbConnection.BeginTransaction();
            SqlCeTransaction destTrx = null;
            SqlCeDataReader oldRecords = null;
            SqlCeConnection destConnection = null;
            SqlCeCommand eventLogInsertCommand = null;
            bool lockTaken = false;

            try
            {
                // Need to use a shared lock for file access because multiple threads may call gate Register() but the call
                // to save messages should be done by one thread at a time.
                if (!Monitor.TryEnter(typeof (EventLoggerDbLayer)))
                    return;
                // Records that the type-wide monitor is held, so the finally block releases it
                // only in that case. When TryEnter fails, the pass just returns without archiving.
                lockTaken = true;

                // Rows older than EventLogArchiveAge days expire. For example, an age of 7 gives a
                // cutoff of UtcNow minus 7 days.
                DateTime expirationTime = DateTime.UtcNow.AddDays(-1 * Config.EventLogArchiveAge);

                _expiredEventCountCommand.Parameters["@ExpirationTime"].Value = expirationTime;
                int oldRecordCount = (int) _expiredEventCountCommand.ExecuteScalar();

                // A pass runs only when more than 50 rows have expired, so small batches are left
                // for later.
                if (oldRecordCount > 50)
                {
                    _fetchExpiredEventsCommand.Parameters["@ExpirationTime"].Value = expirationTime;
                    oldRecords = _fetchExpiredEventsCommand.ExecuteReader();

                    String archiveDatabasePathName = Config.CurrentLogArchiveDatabasePathName;
                    // Makes sure the archive file exists before it is opened. The archive gets its
                    // own Events insert, with the same columns and sizes as the live one.
                    SqlCeDataLayerUtilities.EnsureDatabaseFileExists(archiveDatabasePathName);

                    destConnection = SqlCeDataLayerUtilities.OpenDb(archiveDatabasePathName);

                    eventLogInsertCommand = new SqlCeCommand(@"INSERT INTO Events (Timestamp, MessageCategory, MessageType, Message) VALUES (@Timestamp, @MessageCategory, @MessageType, @Message)", destConnection);
                    eventLogInsertCommand.Parameters.Add("@Timestamp", System.Data.SqlDbType.DateTime);
                    eventLogInsertCommand.Parameters.Add("@MessageCategory", System.Data.SqlDbType.NVarChar, 100);
                    eventLogInsertCommand.Parameters.Add("@MessageType", System.Data.SqlDbType.NVarChar, 100);
                    eventLogInsertCommand.Parameters.Add("@Message", System.Data.SqlDbType.NVarChar, 4000);

                    destTrx = destConnection.BeginTransaction();

                    // One pass copies the 5000 oldest rows, and any more stamped the same as the
                    // 5000th. Expired rows beyond that wait for a later pass.
                    const int MAXRECORDSPERARCHIVEFILE = 5000;
                    int recordsArchived = 0;
                    DateTime lastRecordTime = DateTime.MinValue;
                    while (oldRecords.Read())
                    {
                        // The cap stops only between two timestamps, so the delete below, up to and
                        // including the last row copied, removes exactly the rows copied.
                        if (recordsArchived >= MAXRECORDSPERARCHIVEFILE && (DateTime) oldRecords["Timestamp"] != lastRecordTime)
                            break;

                        eventLogInsertCommand.Parameters["@Timestamp"].Value = oldRecords["Timestamp"];
                        eventLogInsertCommand.Parameters["@MessageCategory"].Value = oldRecords["MessageCategory"];
                        eventLogInsertCommand.Parameters["@MessageType"].Value = oldRecords["MessageType"];
                        eventLogInsertCommand.Parameters["@Message"].Value = oldRecords["Message"];
                        eventLogInsertCommand.ExecuteNonQuery();

                        lastRecordTime = (DateTime) oldRecords["Timestamp"];
                        recordsArchived++;
                    }

                    // Deletes up to and including the timestamp of the last row copied.
                    _clearOldEventsCommand.Parameters["@Timestamp"].Value = lastRecordTime;
                    _clearOldEventsCommand.ExecuteNonQuery();

                    // The archive copy commits before the deletion. If a failure comes between the
                    // two commits, the rows stay in both databases rather than in neither.
                    destTrx.Commit();
                    sourceTrx.Commit();
                    _recordCount -= recordsArchived;

                    infoMessage = string.Format("{0} old event records archived to File: {1}", recordsArchived, archiveDatabasePathName);

                    destConnection.Close();

                    // Runs only after a pass that actually moved rows.
                    SqlCeDataLayerUtilities.ClearExcessArchiveFiles();

                    // Only a pass that moved rows restarts the one-minute wait in Register.
                    _lastArchiveTime = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                Logging.Logger.Log(Logging.LogLevel.Error, "Unable to complete old event log record archiving.  Exception: {0}", e.ToString());
                throw;
            }
            finally
            {
                if (oldRecords != null)
                    oldRecords.Dispose();

                if (destConnection != null)
                    destConnection.Dispose();

                if (eventLogInsertCommand != null)
                    eventLogInsertCommand.Dispose();

                if (sourceTrx != null)
                    sourceTrx.Dispose();

                if (destTrx != null)
                    destTrx.Dispose();

                if (lockTaken)
                    Monitor.Exit(typeof(EventLoggerDbLayer));
            }

            // The summary event is raised only after the monitor is released and all resources are
            // disposed. It is raised only when a pass moved rows.
            if (!string.IsNullOrEmpty(infoMessage))
                Event.Register(EventCategory.FileAccess, EventMsgType.InformVerbose, infoMessage);
        }

        /// <summary>
        /// Writes a header line, then one line per live event, oldest first. The timestamp uses the
        /// "u" format, such as 2020-01-02 03:04:05Z. The other three columns are written as read.
        /// Read errors are logged and rethrown, and the reader is always disposed.
        /// </summary>
        public void StreamRecords(StreamWriter streamToWriteTo)
        {
            streamToWriteTo.WriteLine("DateTime, Category, Message Type, Message");

            SqlCeDataReader reader = null;
            try
            {
                reader = _retrieveAllEventsCommand.ExecuteReader();
                while (reader.Read())
                {
                    streamToWriteTo.WriteLine("{0},{1},{2},{3}",
                                              ((DateTime) reader["Timestamp"]).ToString("u"),
                                              reader["MessageCategory"],
                                              reader["MessageType"],
                                              reader["Message"]);
                }
            }
            catch (Exception e)
            {
                Logging.Logger.Log(Logging.LogLevel.Error, "Unable to complete database event stream lookup.  Exception: {0}", e.ToString());
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }
        }
    }
}
