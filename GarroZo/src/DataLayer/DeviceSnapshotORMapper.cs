/*
 * Maps device snapshots to and from the Devices table. CreateInsertCommand sets up the INSERT and
 * its named parameters once per command, and SetInsertValues fills them for one device before each
 * execution. ConvertRowToObject turns a row of the joined server lookup back into a DeviceSnapshot
 * under a server that is already built.
 */
using System;
using System.Data;
using System.Data.Common;

using GarroZo.ClimateXml;

namespace GarroZo.DataLayer {
    class DeviceSnapshotORMapper {
        internal static void CreateInsertCommand(DbCommand insertCommand) {
            // Index is bracketed because it is a reserved word in SQL.
            string InsertSql = string.Format(
                "INSERT INTO Devices ({0}) VALUES ({1})",
                "ParentServerID, DeviceId, Name, Type, Available, [Index]",
                "@ParentServerID, @DeviceId, @Name, @Type, @Available, @Index"
            );
            insertCommand.CommandText = InsertSql;
            var ArrangeLikeSqlValues = new[] {
                new { Name = "@ParentServerID", Type = DbType.Int32, MaxSize = 0 },
                new { Name = "@DeviceId", Type = DbType.String, MaxSize = 100 },
                new { Name = "@Name", Type = DbType.String, MaxSize = 100 },
                new { Name = "@Type", Type = DbType.String, MaxSize = 100 },
                new { Name = "@Available", Type = DbType.Boolean, MaxSize = 0 },
                new { Name = "@Index", Type = DbType.Int32, MaxSize = 0 }
            };
            // MaxSize is applied only to the String parameters, so the Int32 and Boolean entries
            // keep the provider's default size.
            foreach (var column in ArrangeLikeSqlValues) {
                var p = insertCommand.CreateParameter();
                p.ParameterName = column.Name;
                p.DbType = column.Type;
                p.Direction = ParameterDirection.Input;
                if (column.Type == DbType.String) {
                    p.Size = column.MaxSize;
                }
                insertCommand.Parameters.Add(p);
            }
        }

        /// <summary>
        /// parentServerID is the identity of the server row just inserted. Available is written to
        /// a Boolean parameter, and Index to an Int32 one.
        /// </summary>
        internal static void SetInsertValues(DeviceSnapshot device, int parentServerID, DbCommand insertCommand) {
            insertCommand.Parameters["@ParentServerID"].Value = parentServerID;
            insertCommand.Parameters["@DeviceId"].Value = device.DeviceId;
            insertCommand.Parameters["@Name"].Value = device.Name;
            insertCommand.Parameters["@Type"].Value = device.Type;
            insertCommand.Parameters["@Available"].Value = device.Available;
            insertCommand.Parameters["@Index"].Value = device.Index;
        }

        /// <summary>
        /// Reads the unaliased Name, Type, Available and Index columns, which belong to the device
        /// because the lookup query renames the server and sensor columns that share those names.
        /// Available and Index are turned back into text for DeviceEntity, e.g. true and 3 become
        /// "True" and "3".
        /// </summary>
        internal static DeviceSnapshot ConvertRowToObject(DbDataReader row, ServerSnapshot parentServer) {
            var tempDevice = new DeviceEntity(
                (string)row["Devices_DeviceId"],
                (string)row["Name"],
                (string)row["Type"],
                ((bool)row["Available"]).ToString(),
                ((int)row["Index"]).ToString()
            );
            return new DeviceSnapshot(
                parentServer,
                tempDevice
            );
        }
    }
}
