/*
 * Declares storage for server snapshots and their sensor readings. It covers writing snapshots and
 * archiving old log records, and counting and summarising records. It also covers moving between
 * snapshot ids by position or nearest timestamp and loading one snapshot. Sensor data can be
 * streamed as text for an id range, for everything, or from an archive database at a given path,
 * and one sensor's values can be sampled between two UTC times.
 */
using System;
using System.Data.SqlServerCe;
using GarroZo.ClimateXml;
using System.IO;

namespace GarroZo.DataLayer {
    /// <summary>
    /// Provides access methods to store Server XML information.
    /// </summary>
    internal interface IDataLayer {
        void ArchiveOldLogRecords();
        void SerializeServer(ServerSnapshot snapshot);
        void GetRecordSummary(out int recordCount, out DateTime firstTimestamp, out DateTime lastTimestamp);
        int GetFirstSnapshotId();
        int GetLastSnapshotId();
        int GetPrevSnapshotId(int currentServerId);
        int GetNextSnapshotId(int snapshotId);
        int GetClosestIdByTimeStamp(DateTime timeStamp);
        ServerSnapshot GetSnapshotById(int serverId);
        void StreamSensorData(StreamWriter outputStream, int startId, int endId);
        void StreamAllSensorData(StreamWriter streamToWrite);
        void StreamAllArchiveSensorData(StreamWriter streamToWrite, String dbPath);
        double[] GetSampledSensorData(String deviceId, String sensorKey, DateTime startTimeUTC, DateTime endTimeUTC, int sampleCount);
        int GetRecordCount();
    }
}
