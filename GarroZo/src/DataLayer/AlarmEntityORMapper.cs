/*
 * Maps alarm records to and from the Alarms table through provider-neutral ADO.NET commands.
 * CreateInsertCommand must run once on a command before SetInsertValues, because SetInsertValues
 * looks up parameters by the names CreateInsertCommand creates. The caller then executes the
 * filled command under its own connection and transaction. ConvertRowToObject reads one row of the
 * joined server lookup, where the alarm columns keep their plain names.
 */
using System.Data;
using System.Data.Common;

using GarroZo.ClimateXml;
namespace GarroZo.DataLayer {
    class AlarmEntityORMapper {
        internal static void CreateInsertCommand(DbCommand insertCommand) {
            string InsertSql = string.Format(
                "INSERT INTO Alarms ({0}) VALUES ({1})",
                "ParentSensorID, AlarmNumber, LimitType, Limit, State, NotificationType, DeviceID, SensorField",
                "@ParentSensorID, @AlarmNumber, @LimitType, @Limit, @State, @NotificationType, @DeviceID, @SensorField"
            );
            insertCommand.CommandText = InsertSql;
            // Each entry pairs a parameter name with its type and maximum length. MaxSize reaches
            // the parameter only for DbType.String entries, and other types keep the provider's
            // default size.
            var ArrangeLikeSqlValues = new[] {
                new { Name = "@ParentSensorID", Type = DbType.Int32, MaxSize = 0 },
                new { Name = "@AlarmNumber", Type = DbType.Int32, MaxSize = 0 },
                new { Name = "@LimitType", Type = DbType.String, MaxSize = 10 },
                new { Name = "@Limit", Type = DbType.Double, MaxSize = 0 },
                new { Name = "@State", Type = DbType.String, MaxSize = 10 },
                new { Name = "@NotificationType", Type = DbType.StringFixedLength, MaxSize = 20 },
                new { Name = "@DeviceID", Type = DbType.String, MaxSize = 100 },
                new { Name = "@SensorField", Type = DbType.String, MaxSize = 100 }
            };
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
        /// Overwrites the values on a command prepared by CreateInsertCommand, so one command can
        /// insert many alarms in turn; parentSensorID is the identity of the sensor row just
        /// inserted. The notification type is stored as a 9-character flag string. For example,
        /// email slot 0 plus buzzer slot 1 gives 'X', then seven spaces, then a final 'X'.
        /// </summary>
        internal static void SetInsertValues(AlarmEntity alarm, int parentSensorID, DbCommand insertCommand) {
            insertCommand.Parameters["@ParentSensorID"].Value = parentSensorID;
            insertCommand.Parameters["@AlarmNumber"].Value = alarm.AlarmNumber;
            insertCommand.Parameters["@LimitType"].Value = alarm.LimitType.ToString();
            insertCommand.Parameters["@Limit"].Value = alarm.Limit;
            insertCommand.Parameters["@State"].Value = alarm.State;
            insertCommand.Parameters["@NotificationType"].Value = DataLayerUtilities.NotificationTypeToString(alarm.NotificationType);
            insertCommand.Parameters["@DeviceID"].Value = alarm.DeviceId;
            insertCommand.Parameters["@SensorField"].Value = alarm.SensorField;
        }

        /// <summary>
        /// LimitType and State are parsed case-insensitively from the stored text, and
        /// SetInsertValues wrote LimitType with ToString. Text that names no enum member makes
        /// Enum.Parse throw. The caller calls this only when the row's Alarms_ID is not DBNull.
        /// </summary>
        internal static AlarmEntity ConvertRowToObject(DbDataReader alarmRow) {
            return new AlarmEntity(
                (int)alarmRow["AlarmNumber"],
                (string)alarmRow["DeviceID"],
                (string)alarmRow["SensorField"],
                (LimitType)System.Enum.Parse(typeof(LimitType), (string)alarmRow["LimitType"], true),
                (double)alarmRow["Limit"],
                (AlarmState)System.Enum.Parse(typeof(AlarmState), (string)alarmRow["State"], true),
                DataLayerUtilities.StringToNotificationType((string)alarmRow["NotificationType"]),
                string.Empty
            );
        }
    }
}
