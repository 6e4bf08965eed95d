/*
 * Loads and saves whole server snapshots for any ADO.NET command type, covering each server's
 * cameras, devices, sensors and alarms, and uses the ORMapper classes to move single records.
 * DeserializeServer runs one joined query and walks its ordered rows to rebuild the tree, then
 * runs a second query to attach cameras. SerializeServer inserts a server and its children inside
 * one transaction and chains the new server row to the previous one through NextServerId. The
 * caller supplies the prepared commands and carries the record count, last server ID and last
 * timestamp between calls. DatabaseVersion opens its own connection, chosen by the command type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Text;

using GarroZo.ClimateXml;
using GarroZo.Logging;

namespace GarroZo.DataLayer {
    public class CommonDatabaseMethods<DbCommandType> where DbCommandType : DbCommand, new() {

        #region Constructors

        /// <summary>
        /// Only the lookup command is created here; the insert commands are supplied per call in
        /// CommonDatabaseSerializerCommands.
        /// </summary>
        public CommonDatabaseMethods() {
            _serverLookupCommand = new DbCommandType();
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Returns the servers in ascending record ID order, as the query sorts them, not in the
        /// order of serverRecordIds. IDs with no Servers row are simply absent. A null array
        /// throws, and an empty one returns an empty array without touching the database.
        /// </summary>
        public ServerSnapshot[] DeserializeServer(int[] serverRecordIds, ClimateAddr sourceAddress, DbConnection connection) {
            if (serverRecordIds == null) {
                throw new ArgumentNullException("serverRecordIds");
            }
            if (serverRecordIds.Length == 0) {
                    //  This is not an error.
                return new ServerSnapshot[0];
            }

            DbDataReader Rows = null;
            var serversBeingBuilt = new List<ServerSnapshot>();

            // Builds the IN list used by both queries, e.g. {3, 5, 8} gives "3,5,8". The IDs are
            // integers, so they are written straight into the SQL text.
            var serverIdsSqlList = new StringBuilder();
            foreach (var serverId in serverRecordIds) {
                serverIdsSqlList.AppendFormat("{0}{1}", serverIdsSqlList.Length > 0 ? "," : string.Empty, serverId);
            }

            try {
                _serverLookupCommand.Connection = connection;

                    //  Fetch Device and Sensor and Alarms
                _serverLookupCommand.CommandText = string.Format(devicesLookupSql, serverIdsSqlList);
                Rows = _serverLookupCommand.ExecuteReader();

                // The rows are ordered by server, device, sensor and alarm ID, and the LEFT JOINs
                // repeat the parent columns on every child row, so each level's object is built
                // only when its ID differs from the previous row's. For example, server 5 with
                // device 7, sensors 9 and 10, and alarms 1 and 2 on sensor 9 gives rows (5,7,9,1),
                // (5,7,9,2) and (5,7,10,null). The first row builds all four levels, the second
                // adds only alarm 2, and the third adds sensor 10 with no alarm.
                int lastServerId = -1;
                int lastDeviceId = -1;
                int lastSensorId = -1;
                int lastAlarmId = -1;
                ServerSnapshot newServerSnapshot = null;
                DeviceSnapshot newDeviceSnapshot = null;
                SensorSnapshot newSensorSnapshot = null;
                // Lets the camera pass find a server by record ID without rescanning the list.
                var indexedServerById = new Dictionary<int, ServerSnapshot>();
                while (Rows.Read()) {
                    if ((int)Rows["Servers_ID"] != lastServerId) {
                        newServerSnapshot = ServerSnapshotORMapper.ConvertRowToObject(sourceAddress, Rows);
                        serversBeingBuilt.Add(newServerSnapshot);
                        indexedServerById.Add((int)Rows["Servers_ID"], newServerSnapshot);
                        lastServerId = (int)Rows["Servers_ID"];
                        // Resetting the lower IDs and current objects makes the first child row
                        // under a new parent always count as new, and keeps children from
                        // attaching to the previous parent.
                        lastDeviceId = lastSensorId = lastAlarmId = -1;
                        newDeviceSnapshot = null;
                        newSensorSnapshot = null;
                    }

                    // A DBNull ID means the LEFT JOIN found no row at this level, e.g. a server
                    // with no devices, so nothing is built.
                    if (DBNull.Value != Rows["Devices_ID"] && (int)Rows["Devices_ID"] != lastDeviceId) {
                            //  We know that a server was built or attached to, above. Use it now.
                        if (newServerSnapshot == null) {
                            throw new ConsoleException("newServerSnapshot is null when it should be set.");
                        }
                        newDeviceSnapshot = DeviceSnapshotORMapper.ConvertRowToObject(Rows, newServerSnapshot);
                        // Devices are keyed by DeviceId, so two device rows with the same DeviceId
                        // under one server make the dictionary Add throw.
                        newServerSnapshot.Devices.Add(newDeviceSnapshot.DeviceId, newDeviceSnapshot);
                        lastDeviceId = (int)Rows["Devices_ID"];
                        lastSensorId = lastAlarmId = -1;
                        newSensorSnapshot = null;
                    }

                    if (DBNull.Value != Rows["Sensors_ID"] && (int)Rows["Sensors_ID"] != lastSensorId) {
                        if (newDeviceSnapshot == null) {
                            throw new ConsoleException("newDeviceSnapshot is null when it should be set.");
                        }
                        newSensorSnapshot = SensorSnapshotORMapper.ConvertRowToObject(Rows, newDeviceSnapshot);
                        // Sensors are keyed by name within a device, so a repeated name throws
                        // here.
                        newDeviceSnapshot.Sensors.Add(newSensorSnapshot.Name, newSensorSnapshot);
                        lastSensorId = (int)Rows["Sensors_ID"];
                        lastAlarmId = -1;
                    }

                    if (DBNull.Value != Rows["Alarms_ID"] && (int)Rows["Alarms_ID"] != lastAlarmId) {
                        if (newSensorSnapshot == null) {
                            throw new ConsoleException("newSensorSnapshot is null when it should be set.");
                        }
                        AlarmEntity newAlarm = AlarmEntityORMapper.ConvertRowToObject(Rows);
                        newSensorSnapshot.Alarms.Add(newAlarm);
                        lastAlarmId = (int)Rows["Alarms_ID"];
                    }
                }

                    //  Fetch Cameras
                Rows.Close();
                Rows.Dispose();
                // The first reader is closed before the same command runs again, which frees the
                // command and connection for the camera query.
                _serverLookupCommand.CommandText = string.Format(camerasLookupSql, serverIdsSqlList);
                Rows = _serverLookupCommand.ExecuteReader();

                while (Rows.Read()) {
                    // Each camera is attached to the server object built in the first pass for its
                    // ParentServerId.
                    ServerSnapshot currentServerSnapshot = indexedServerById[(int)Rows["ParentServerId"]];
                    if (currentServerSnapshot == null) {
                        throw new ConsoleException("currentServerSnapshot is null when it should be set.");
                    }
                    currentServerSnapshot.Cameras.Add(CameraSnapshotORMapper.ConvertRowToObject(Rows, currentServerSnapshot));
                }
                return serversBeingBuilt.ToArray();

            } catch (Exception tryException) {
                // Failures are logged with the full exception and rethrown unchanged, and the
                // finally block still closes whichever reader is open.
                Logger.Log(LogLevel.Error, "Unable to complete server lookup.  Exception: {0}", tryException.ToString());
                throw;
            } finally {
                if (Rows != null) {
                    Rows.Close();
                    Rows.Dispose();
                }
            }
        }

        /// <summary>
        /// Needs the prepared commands and an open connection. lastServerId is the record the new
        /// server links from: the insert records it, and the update sets that record's NextServerId
        /// to the new identity. The ref values change only after Commit, so on failure the
        /// transaction is rolled back, the exception is rethrown and the caller's values stay as
        /// they were. An empty Address is filled from sourceAddress before saving.
        /// </summary>
        public void SerializeServer(ServerSnapshot snapshot, ClimateAddr sourceAddress, ref int recordCount, ref int lastServerId, ref DateTime lastTimestamp, CommonDatabaseSerializerCommands<DbCommandType> commands, DbConnection dbConnection) {
            if (string.IsNullOrEmpty(snapshot.Address)) {
                snapshot.Address = sourceAddress.HostIPAddress;
            }
            DbTransaction Transaction = null;
            try {
                Transaction = dbConnection.BeginTransaction();
                ServerSnapshotORMapper.SetInsertValues(snapshot, lastServerId, sourceAddress.HostIPAddress, sourceAddress.WebPort, commands.ServerInsertCommand);
                commands.ServerInsertCommand.Connection = dbConnection;
                commands.ServerInsertCommand.Transaction = Transaction;
                commands.ServerInsertCommand.ExecuteNonQuery();
                commands.FetchIdentityCommand.Connection = dbConnection;
                commands.FetchIdentityCommand.Transaction = Transaction;
                // The identity scalar is unboxed as decimal before conversion, so the provider
                // must return a decimal. The same command is reused for device and sensor
                // identities and keeps this connection and transaction until the finally block
                // below.
                int newServerId = Convert.ToInt32((decimal)commands.FetchIdentityCommand.ExecuteScalar());
                commands.ServerNextIdUpdateCommand.Connection = dbConnection;
                commands.ServerNextIdUpdateCommand.Transaction = Transaction;
                // For example, with lastServerId 41 and a new identity 42, @ID gets 41 and
                // @NextServerId gets 42, and 42 is handed back through lastServerId for the next
                // call.
                commands.ServerNextIdUpdateCommand.Parameters["@ID"].Value = lastServerId;
                commands.ServerNextIdUpdateCommand.Parameters["@NextServerId"].Value = newServerId;
                commands.ServerNextIdUpdateCommand.ExecuteNonQuery();

                // The children go in after the server so they can reference newServerId, all
                // inside the same transaction.
                SerializeCamerasToDB(snapshot.Cameras, newServerId, commands, dbConnection, Transaction);
                SerializeDevicesToDB(snapshot.Devices, newServerId, commands, dbConnection, Transaction);
                Transaction.Commit();
                recordCount = recordCount + 1;
                lastServerId = newServerId;
                lastTimestamp = snapshot.FetchTime;
            } catch (Exception tryException) {
                var errorMessage = string.Format("Got error while serializing server to database.  Exception: {0}", tryException);
                Logger.Log(LogLevel.Error, errorMessage);
                if (Transaction != null) {
                    Transaction.Rollback();
                }
                throw;
            } finally {
                if (Transaction != null) {
                    Transaction.Dispose();
                }
                // Detaching the shared commands lets the same CommonDatabaseSerializerCommands be
                // reused with another connection or transaction.
                commands.ServerNextIdUpdateCommand.Connection = null;
                commands.ServerNextIdUpdateCommand.Transaction = null;
                commands.ServerInsertCommand.Connection = null;
                commands.ServerInsertCommand.Transaction = null;
                commands.FetchIdentityCommand.Connection = null;
                commands.FetchIdentityCommand.Transaction = null;
            }
        }

        /// <summary>
        /// One insert command is refilled for each camera, and a null collection inserts nothing.
        /// </summary>
        private static void SerializeCamerasToDB(IEnumerable<CameraSnapshot> cameras, int serverRecordId, CommonDatabaseSerializerCommands<DbCommandType> commands, DbConnection dbConnection, DbTransaction transaction) {
            if (cameras == null) {
                return;
            }
            try {
                commands.CameraInsertCommand.Connection = dbConnection;
                commands.CameraInsertCommand.Transaction = transaction;
                foreach (var camera in cameras) {
                    CameraSnapshotORMapper.SetInsertValues(camera, serverRecordId, commands.CameraInsertCommand);
                    commands.CameraInsertCommand.ExecuteNonQuery();
                }
            } finally {
                commands.CameraInsertCommand.Connection = null;
                commands.CameraInsertCommand.Transaction = null;
            }
        }

        private static void SerializeDevicesToDB(Dictionary<string, DeviceSnapshot> devices, int serverRecordId, CommonDatabaseSerializerCommands<DbCommandType> commands, DbConnection dbConnection, DbTransaction transaction) {
            if (devices == null) {
                return;
            }
            try {
                commands.DeviceInsertCommand.Connection = dbConnection;
                commands.DeviceInsertCommand.Transaction = transaction;
                // Each device's identity is fetched right after its insert, before any sensor
                // insert runs, and becomes the parent ID of its sensors.
                foreach (var device in devices) {
                    DeviceSnapshotORMapper.SetInsertValues(device.Value, serverRecordId, commands.DeviceInsertCommand);
                    commands.DeviceInsertCommand.ExecuteNonQuery();
                    var deviceRecordId = Convert.ToInt32((decimal)commands.FetchIdentityCommand.ExecuteScalar());
                    SerializeSensorsToDB(device.Value.Sensors, deviceRecordId, commands, dbConnection, transaction);
                }
            } finally {
                commands.DeviceInsertCommand.Connection = null;
                commands.DeviceInsertCommand.Transaction = null;
            }
        }

        private static void SerializeSensorsToDB(Dictionary<string, SensorSnapshot> sensors, int deviceRecordId, CommonDatabaseSerializerCommands<DbCommandType> commands, DbConnection dbConnection, DbTransaction transaction) {
            if (sensors == null) {
                return;
            }
            try {
                commands.SensorInsertCommand.Connection = dbConnection;
                commands.SensorInsertCommand.Transaction = transaction;
                // The same pattern applies one level down: insert the sensor, read its identity,
                // then insert its alarms under it.
                foreach (var sensor in sensors) {
                    SensorSnapshotORMapper.SetInsertValues(sensor.Value, deviceRecordId, commands.SensorInsertCommand);
                    commands.SensorInsertCommand.ExecuteNonQuery();
                    var sensorRecordId = Convert.ToInt32((decimal)commands.FetchIdentityCommand.ExecuteScalar());
                    SerializeAlarmsToDB(sensor.Value.Alarms, sensorRecordId, commands, dbConnection, transaction);
                }
            } finally {
                commands.SensorInsertCommand.Connection = null;
                commands.SensorInsertCommand.Transaction = null;
            }
        }

        /// <summary>
        /// Alarms are leaves, so no identity is fetched, and each alarm row carries the sensor's
        /// record ID.
        /// </summary>
        private static void SerializeAlarmsToDB(IEnumerable<AlarmEntity> alarms, int sensorRecordId, CommonDatabaseSerializerCommands<DbCommandType> commands, DbConnection dbConnection, DbTransaction transaction) {
            if (alarms == null) {
                return;
            }
            try {
                commands.AlarmInsertCommand.Connection = dbConnection;
                commands.AlarmInsertCommand.Transaction = transaction;
                foreach (AlarmEntity alarm in alarms) {
                    AlarmEntityORMapper.SetInsertValues(alarm, sensorRecordId, commands.AlarmInsertCommand);
                    commands.AlarmInsertCommand.ExecuteNonQuery();
                }
            } finally {
                commands.AlarmInsertCommand.Connection = null;
                commands.AlarmInsertCommand.Transaction = null;
            }
        }

        /// <summary>
        /// Opens a separate connection for one query and picks the opener from the command type. A
        /// SQL Server Compact command uses the database file path, a SqlCommand uses the connection
        /// string and database name, and any other type throws. DBVersion must come back as an int
        /// for the cast.
        /// </summary>
        public static int DatabaseVersion() {
            DbConnection Connection = null;
            var command = new DbCommandType();
            try {
                if (typeof(DbCommandType) == typeof(SqlCeCommand)) {
                    Connection = SqlCeDataLayerUtilities.OpenDb(Config.FullDatabasePathName);
                } else if (typeof(DbCommandType) == typeof(SqlCommand)) {
                    Connection = SqlSvrDataLayer.OpenDb(Config.SqlSvrConnectionString, Config.DatabaseName);
                } else {
                    throw new ConsoleException("Unrecognized database command type: " + typeof(DbCommandType).FullName);
                }
                command.CommandText = "SELECT DBVersion FROM SystemInfo";
                command.Connection = Connection;
                return (int)command.ExecuteScalar();
            } finally {
                if (Connection != null) {
                    Connection.Dispose();
                }
                command.Dispose();
            }
        }
        #endregion Public Methods

            //  DevicesLimitedToServers requires {0} to be filled with a comma delimited list of Server record ID values.
        private const string devicesLookupSql = @"
SELECT
	Servers.ID AS Servers_ID, Servers.ServerType, Servers.State AS Servers_State, Servers.FetchTime, Servers.Timeout, Servers.Message, Servers.Host, Servers.Address, Servers.AddressBackup, Servers.Name AS Servers_Name, Servers.Version, Servers.PVersion, Servers.MacAddress, Servers.Company, Servers.CompanyUrl, Servers.SupportEmail, Servers.SupportPhone, Servers.ConsoleID, Servers.Buzzer, Servers.TemperatureUnit, Servers.ProductVersion, Servers.HostPort,
	Devices.ID AS Devices_ID, Devices.DeviceId AS Devices_DeviceId, Devices.Type, Devices.Available, Devices.[Index], Devices.ParentServerId AS Devices_ParentServerId, Devices.Name,
    Sensors.ID AS Sensors_ID, Sensors.Name AS Sensors_Name, Sensors.Value, Sensors.NiceName, Sensors.Min, Sensors.Max, Sensors.Type AS Sensors_Type, Sensors.ParentDeviceId, Sensors.[Index] AS Sensors_Index,
	Alarms.ID AS Alarms_ID, Alarms.ParentSensorID, Alarms.AlarmNumber, Alarms.LimitType, Alarms.Limit, Alarms.State, Alarms.NotificationType, Alarms.DeviceID, Alarms.SensorField
FROM Servers
	LEFT JOIN Devices ON Servers.ID = Devices.ParentServerId
	LEFT JOIN Sensors ON Devices.ID = Sensors.ParentDeviceId
	LEFT JOIN Alarms ON Sensors.ID = Alarms.ParentSensorId
WHERE (Servers.ID IN ({0}))
ORDER BY Servers_ID, Devices_ID, Sensors_ID, Alarms_ID";

        //  CamerasLimitedToServers requires {0} to be filled with a comma delimited list of Server record ID values.
        private const string camerasLookupSql = @"
SELECT Cameras.ID AS Cameras_ID, ImageURI, Model, RecordId, ParentServerId
FROM Cameras
WHERE (ParentServerId IN ({0}))
ORDER BY ParentServerId";

        /// <summary>
        /// Created in the constructor and reused for both lookup queries in DeserializeServer,
        /// which sets its connection and text each time.
        /// </summary>
        private readonly DbCommand _serverLookupCommand;
    }
}
