/*
 * Builds the seven commands that SerializeServer reuses: five inserts whose SQL and parameters
 * come from the mapper classes, a parameterless @@IDENTITY query, and the UPDATE that links the
 * previous server row to the new one. Nothing here opens a connection or binds values.
 * SerializeServer and its helpers fill parameter values through the mappers and attach a
 * connection and transaction for each call. Dispose releases each command but no connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

using GarroZo.ClimateXml;

namespace GarroZo.DataLayer {
    /// <summary>
    /// Holds one prepared command per insert step, reused across SerializeServer calls. A
    /// connection and transaction are attached only while a call runs.
    /// </summary>
    public class CommonDatabaseSerializerCommands<DbCommandType> : IDisposable where DbCommandType : DbCommand, new() {

        #region Internal Fields
        /// <summary>
        /// One command serves the server, device and sensor inserts, and each read must follow its
        /// insert on the same connection and transaction to return that row's id.
        /// </summary>
        internal DbCommand FetchIdentityCommand { get; set; }
        internal DbCommand ServerInsertCommand { get; set; }
        internal DbCommand ServerNextIdUpdateCommand { get; set; }
        internal DbCommand CameraInsertCommand { get; set; }
        internal DbCommand DeviceInsertCommand { get; set; }
        internal DbCommand SensorInsertCommand { get; set; }
        internal DbCommand AlarmInsertCommand { get; set; }
        #endregion Internal Fields
        #region Internal Methods

        /// <summary>
        /// Each mapper's CreateInsertCommand sets the command text and adds typed parameters with
        /// no values, and a row's values are set later by that mapper's SetInsertValues.
        /// </summary>
        internal CommonDatabaseSerializerCommands() {
            var fetchIdentity = new DbCommandType();
            fetchIdentity.CommandText = "SELECT @@IDENTITY";
            FetchIdentityCommand = fetchIdentity;

            ServerInsertCommand = new DbCommandType();
            ServerSnapshotORMapper.CreateInsertCommand(ServerInsertCommand);

            var nextServerIdUpdate = new DbCommandType();
            nextServerIdUpdate.CommandText = "UPDATE Servers SET NextServerId = @NextServerId WHERE (ID = @ID)";
            ServerNextIdUpdateCommand = nextServerIdUpdate;
            // These names must match the "@ID" and "@NextServerId" that SerializeServer fills in.
            DbParameter p = ServerNextIdUpdateCommand.CreateParameter();
            // Both values are plain Int32 with no Size: @ID is the previous row in the chain and
            // @NextServerId is the row just inserted.
            p.DbType = DbType.Int32;
            p.ParameterName = "@NextServerId";
            ServerNextIdUpdateCommand.Parameters.Add(p);
            p = ServerNextIdUpdateCommand.CreateParameter();
            p.DbType = DbType.Int32;
            p.ParameterName = "@ID";
            ServerNextIdUpdateCommand.Parameters.Add(p);

            CameraInsertCommand = new DbCommandType();
            CameraSnapshotORMapper.CreateInsertCommand(CameraInsertCommand);

            DeviceInsertCommand = new DbCommandType();
            DeviceSnapshotORMapper.CreateInsertCommand(DeviceInsertCommand);

            SensorInsertCommand = new DbCommandType();
            SensorSnapshotORMapper.CreateInsertCommand(SensorInsertCommand);

            AlarmInsertCommand = new DbCommandType();
            AlarmEntityORMapper.CreateInsertCommand(AlarmInsertCommand);
        }

        /// <summary>
        /// Each property is null-checked, so any left null is skipped. SerializeServer and its
        /// helpers detach the commands after each call, so no connection is closed here.
        /// </summary>
        public void Dispose() {
            if (FetchIdentityCommand != null) {
                FetchIdentityCommand.Dispose();
            }
            if (ServerInsertCommand != null) {
                ServerInsertCommand.Dispose();
            }
            if (ServerNextIdUpdateCommand != null) {
                ServerNextIdUpdateCommand.Dispose();
            }
            if (CameraInsertCommand != null) {
                CameraInsertCommand.Dispose();
            }
            if (DeviceInsertCommand != null) {
                DeviceInsertCommand.Dispose();
            }
            if (SensorInsertCommand != null) {
                SensorInsertCommand.Dispose();
            }
            if (AlarmInsertCommand != null) {
                AlarmInsertCommand.Dispose();
            }
        }
        #endregion Internal Methods
    }
}
