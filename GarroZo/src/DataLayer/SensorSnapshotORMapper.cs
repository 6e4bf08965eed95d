/*
 * Maps sensor snapshots to and from rows of a Sensors table through provider-neutral ADO.NET
 * types. A caller runs CreateInsertCommand once on a command, then SetInsertValues for each sensor
 * before executing it. ConvertRowToObject rebuilds a snapshot from a query row for a given parent
 * device.
 */
using System.Data;
using System.Data.Common;
using GarroZo.ClimateXml;

namespace GarroZo.DataLayer
{
    internal class SensorSnapshotORMapper
    {
        /// <summary>
        /// Builds "INSERT INTO Sensors (...) VALUES (...)" with eight input parameters. Parameters
        /// are made through insertCommand.CreateParameter, so they suit whatever provider owns the
        /// command. The Index column is bracketed so the SQL parser reads it as a column name.
        /// </summary>
        internal static void CreateInsertCommand(DbCommand insertCommand)
        {
            string insertCommandSqlFormat = "INSERT INTO Sensors ({0}) VALUES ({1})";
            string insertColumns = "ParentDeviceID, [Index], Name, Value, NiceName, Min, Max, Type";
            string insertParameters = "@ParentDeviceID, @Index, @Name, @Value, @NiceName, @Min, @Max, @Type";
            string insertCommandSql = string.Format(insertCommandSqlFormat, insertColumns, insertParameters);
            insertCommand.CommandText = insertCommandSql;

            var varList = new[]
                              {
                                  new { Name = "@ParentDeviceID", Type = DbType.Int32, MaxSize = 0 },
                                  new { Name = "@Index", Type = DbType.Int32, MaxSize = 0 },
                                  new { Name = "@Name", Type = DbType.String, MaxSize = 100 },
                                  new { Name = "@Value", Type = DbType.Double, MaxSize = 0 },
                                  new { Name = "@NiceName", Type = DbType.String, MaxSize = 100 },
                                  new { Name = "@Min", Type = DbType.Double, MaxSize = 0 },
                                  new { Name = "@Max", Type = DbType.Double, MaxSize = 0 },
                                  new { Name = "@Type", Type = DbType.Int32, MaxSize = 0 }
                              };

            foreach (var v in varList)
            {
                var param = insertCommand.CreateParameter();
                param.ParameterName = v.Name;
                param.DbType = v.Type;
                param.Direction = ParameterDirection.Input;
                // Only the two string parameters get a size, 100. Numeric ones keep the provider
                // default.
                if (v.Type == DbType.String)
                    param.Size = v.MaxSize;
                insertCommand.Parameters.Add(param);
            }
        }

        /// <summary>
        /// Overwrites all eight parameter values, so one prepared command can be reused for each
        /// sensor of a device.
        /// </summary>
        internal static void SetInsertValues(SensorSnapshot sensor, int parentDeviceID, DbCommand insertCommand)
        {
            insertCommand.Parameters["@ParentDeviceID"].Value = parentDeviceID;
            insertCommand.Parameters["@Index"].Value = sensor.Index;
            insertCommand.Parameters["@Name"].Value = sensor.Name;
            insertCommand.Parameters["@Value"].Value = sensor.Value;
            insertCommand.Parameters["@NiceName"].Value = sensor.NiceName;
            insertCommand.Parameters["@Min"].Value = sensor.Min;
            insertCommand.Parameters["@Max"].Value = sensor.Max;
            insertCommand.Parameters["@Type"].Value = sensor.Type;
        }

        /// <summary>
        /// Reads Index, Name and Type from the aliased columns Sensors_Index, Sensors_Name and
        /// Sensors_Type, and the rest by their plain names. Numbers are turned back into strings
        /// with two decimals in the current culture, so 3.14159 becomes "3.14". A DBNull in any of
        /// these columns makes its cast throw.
        /// </summary>
        internal static SensorSnapshot ConvertRowToObject(DbDataReader row, DeviceSnapshot parentDevice)
        {
            var sensorEntity = new SensorEntity(
                   parentDevice,
                   (int)row["Sensors_Index"],
                   (string)row["Sensors_Name"],
                   ((double)row["Value"]).ToString("0.00"),
                   (string)row["NiceName"],
                   ((double)row["Min"]).ToString("0.00"),
                   ((double)row["Max"]).ToString("0.00"),
                   ((int)row["Sensors_Type"]).ToString(),
                   true);

            return new SensorSnapshot(sensorEntity);
        }
    }
}
