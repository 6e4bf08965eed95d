/*
 * Keeps the data history for one climate address. The constructor picks a SQL CE or SQL Server
 * data layer from Config. Update fetches a fresh ServerSnapshot, may send an alert e-mail, and
 * passes the snapshot to CommitRecord, which stores it and then caches it. Queries on stored
 * records are forwarded to the data layer under lock(this). The two cached snapshot references use
 * their own _cacheLock, so LastSnapshot readers never wait for store work.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using GarroZo.Logging;
using GarroZo.DataLayer;


namespace GarroZo.ClimateXml
{
    public class ClimateXml
    {
        // Store interface
        private readonly IDataLayer _dataStore;


        /// <summary>
        /// The 60-second archive throttle in Update; each instance archives its own unit's records.
        /// </summary>
        private DateTime _lastArchiveTime = DateTime.Now;

        // State
        private readonly ClimateAddr _sourceAddress;
        /// <summary>
        /// _lastGoodSnapshot is the newest committed snapshot with state OK, and _lastSnapshot is
        /// the newest whatever its state. Both stay null until the first commit succeeds.
        /// </summary>
        private ServerSnapshot _lastGoodSnapshot;
        private ServerSnapshot _lastSnapshot;

        // Synchronization
        private readonly object _cacheLock = new object();

        /// <summary>
        /// Being private, this constructor leaves callers only the one that takes an address and
        /// sets up a data store.
        /// </summary>
        private ClimateXml()
        {
        }

        public ClimateXml(ClimateAddr TheAddress)
        {
            // Remember the source address
            _sourceAddress = TheAddress;

            lock (this)
            {
                // An unknown store type throws, so no instance exists without a data store.
                switch (Config.DataStoreType)
                {
                    case Config.DataStores.SqlCE:
                        _dataStore = new SqlCeDataLayer(_sourceAddress);
                        break;
                    case Config.DataStores.SqlSvr:
                        _dataStore = new SqlSvrDataLayer(_sourceAddress, Config.SqlSvrConnectionString);
                        break;
                    default:
                        throw new ApplicationException("Unknown data store type.");
                }
            }

        }

        public void Update(int TheTimeout)
        {
            lock (this)
            {
                // Each unit archives its old log records at most once per 60 seconds,
                // and no sooner than 60 seconds after it is created.
                if ((DateTime.Now - _lastArchiveTime).TotalSeconds > 60)
                {
                    _lastArchiveTime = DateTime.Now;
                    _dataStore.ArchiveOldLogRecords();
                }
            }

            try
            {
                // Retrieve data from the server(s)
                ServerSnapshot dataSnapshot = ServerSnapshot.GetNewSnapshot(_sourceAddress, TheTimeout);

                // test for alert status for server error
                if (
                    dataSnapshot.PrevPrevPrevState == ClimateXmlState.OK
                    &&
                    dataSnapshot.PrevPrevState != ClimateXmlState.OK
                    &&
                    dataSnapshot.PrevState != ClimateXmlState.OK
                    &&
                    dataSnapshot.State != ClimateXmlState.OK
                    && !dataSnapshot.Message.Contains("There is an error in XML document")
                    &&
                    Config.EmailAlert
                    &&
                    Util.CanSendEmail()
                    &&
                    dataSnapshot.SourceAddress.GetSelEmailStatus()
                    )
                {
                    Util.InsertTimeStamp();
                    string error = dataSnapshot.SourceAddress.ToString() + " status changed from OK to : " + dataSnapshot.Message;
                    Util.sendEMailSSL(error);
                }

                // Record the data
                CommitRecord(dataSnapshot);
            }
            catch (Exception exc)
            {
                // Exceptions are logged, not rethrown, and the event below is registered either
                // way.
                Logger.Log(LogLevel.Low, "CameraAddr Update Exception : {0}", exc.Message);
            }

            // Register event
            Event.Register(EventCategory.ServerXml, EventMsgType.InformTerse,
                string.Format("Update {0}", _sourceAddress));
        }

        public ServerSnapshot LastSnapshot
        {
            get
            {
                ServerSnapshot s;
                // Only the reference is read under _cacheLock, so the lock is held briefly.
                lock (_cacheLock)
                {
                    s = _lastSnapshot;
                }

                return s;
            }
        }

        public ServerSnapshot LastGoodSnapshot
        {
            get
            {
                ServerSnapshot s;
                lock (_cacheLock)
                {
                    s = _lastGoodSnapshot;
                }

                return s;
            }
        }

        public void GetRecordSummary(out int TheRecordCount, out DateTime TheFirstTimestamp, out DateTime TheLastTimestamp)
        {
            lock (this)
            {
                _dataStore.GetRecordSummary(out TheRecordCount, out TheFirstTimestamp, out TheLastTimestamp);
            }

            return;
        }

        public int GetFirstSnapshotId()
        {
            lock(this)
            {
                return _dataStore.GetFirstSnapshotId();
            }
        }

        public int GetLastSnapshotId()
        {
            lock(this)
            {
                return _dataStore.GetLastSnapshotId();
            }
        }

        public int GetPrevSnapshotId(int TheId)
        {
            lock(this)
            {
                return _dataStore.GetPrevSnapshotId(TheId);
            }
        }

        public int GetNextSnapshotId(int TheId)
        {
            lock(this)
            {
                return _dataStore.GetNextSnapshotId(TheId);
            }
        }

        public ServerSnapshot GetSnapshotById(int TheId)
        {
            lock (this)
            {
                return _dataStore.GetSnapshotById(TheId);
            }
        }

        public int GetClosestIdByTimeStamp(DateTime timeStamp)
        {
            lock(this)
            {
                return _dataStore.GetClosestIdByTimeStamp(timeStamp);
            }
        }

        public void StreamSensorData(System.IO.StreamWriter TheStreamWriter, int TheStartId, int TheEndId)
        {
            lock (this)
            {
                _dataStore.StreamSensorData(TheStreamWriter, TheStartId, TheEndId);
            }
        }

        public void StreamAllSensorData(System.IO.StreamWriter TheStreamWriter)
        {
            lock (this)
            {
                _dataStore.StreamAllSensorData(TheStreamWriter);
            } 
        }

        /// <summary>
        /// Peer DB
        /// </summary>
        /// <param name="TheStreamWriter"></param>
        /// <param name="dbPath"></param>
        internal void StreamAllArchiveSensorData(System.IO.StreamWriter TheStreamWriter, string dbPath)
        {
            // Unlike the other store calls, this one runs without taking lock(this).
            _dataStore.StreamAllArchiveSensorData(TheStreamWriter, dbPath);
        }


        public double[] GetSampledSensorData(string deviceId, string sensorKey, 
            DateTime startTimeUtc, DateTime endTimeUtc, int sampleCount)
        {
            lock (this)
            {
                return _dataStore.GetSampledSensorData(deviceId, sensorKey, startTimeUtc, endTimeUtc, sampleCount);
            }
        }


        public int RecordCount
        {
            get
            {
                lock(this)
                {
                    return _dataStore.GetRecordCount();
                }
            }
        }

        /// <summary>
        /// Stores first and caches second. If SerializeServer throws, the error is logged and both
        /// cached references keep their older values, so LastSnapshot lags the server for as long
        /// as the store keeps failing.
        /// </summary>
        internal void CommitRecord(ServerSnapshot TheSnapshot)
        {
            lock (this)
            {
                try
                {
                    _dataStore.SerializeServer(TheSnapshot);
                    // The locks are nested in the order this, then _cacheLock.
                    lock (_cacheLock)
                    {
                        _lastSnapshot = TheSnapshot;
                        if (TheSnapshot.State == ClimateXmlState.OK)
                        {
                            _lastGoodSnapshot = TheSnapshot;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Logger.Log(LogLevel.Low, "ClimateXml [ {0} ] Update excepton : {1}", _sourceAddress, exc);
                }
            }
        }
    }
}
