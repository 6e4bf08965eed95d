/*
 * Turns server snapshots into rows of the Servers table and rebuilds them from query rows. The
 * calls must come in order on one command: CreateInsertCommand sets the SQL text and the typed
 * parameters once, and then SetInsertValues fills those parameters by name for each row before the
 * caller runs the command. ConvertRowToObject goes the other way and reads a reader row back into
 * a new ServerSnapshot.
 */
using System;
using System.Data;
using System.Data.Common;

namespace GarroZo.DataLayer
{
    using GarroZo.ClimateXml;

    /// <summary>
    /// Maps ServerSnapshot objects to Servers rows and back, using provider-neutral DbCommand and
    /// DbDataReader.
    /// </summary>
    internal class ServerSnapshotORMapper
    {
        /// <summary>
        /// The caller owns the command and supplies it. This method sets only CommandText and
        /// appends parameters, never clearing the collection, so a command that already has
        /// parameters keeps them. It does not set a connection or transaction, and it runs nothing.
        /// </summary>
        internal static void CreateInsertCommand(DbCommand insertCommand)
        {
            // Placeholder {0} takes the column list and {1} takes the matching parameter list, so
            // the text begins "INSERT INTO Servers (ServerType, State, ..." and ends "VALUES
            // (@ServerType, @State, ...)".
            string insertCommandSqlFormat = "INSERT INTO Servers ({0}) VALUES ({1})";
            // These 23 columns, the 23 parameter names and varList must stay aligned in name and
            // order, because SetInsertValues addresses parameters by name.
            string insertColumns = "ServerType, State, FetchTime, Timeout, Message, Host, HostPort, Address, AddressBackup, Name, Version, PVersion, ProductVersion, MacAddress, Company, CompanyURL, SupportEmail, SupportPhone, ConsoleID, Buzzer, TemperatureUnit, PreviousServerId, NextServerId";
            // Each name is its column's name with an @ prefix, which keeps the pairing easy to
            // check by eye.
            string insertParameters = "@ServerType, @State, @FetchTime, @Timeout, @Message, @Host, @HostPort, @Address, @AddressBackup, @Name, @Version, @PVersion, @ProductVersion, @MacAddress, @Company, @CompanyURL, @SupportEmail, @SupportPhone, @ConsoleID, @Buzzer, @TemperatureUnit, @PreviousServerId, @NextServerId";
            // Only the two constant lists are spliced into the SQL text. Every runtime value
            // reaches the database through a parameter, never through this string.
            string insertCommandSql = String.Format(insertCommandSqlFormat, insertColumns, insertParameters);
            insertCommand.CommandText = insertCommandSql;

            // Each entry gives the name, DbType and size for one parameter. For example, @Message
            // becomes a String parameter of size 300, while the MaxSize of 0 on the numeric, date
            // and Boolean entries is never read.
            var varList = new[] 
            {    
                new { Name = "@ServerType",         Type = DbType.String,   MaxSize = 10 },
                new { Name = "@State",              Type = DbType.String,   MaxSize = 15 },
                new { Name = "@FetchTime",          Type = DbType.DateTime, MaxSize = 0 },
                new { Name = "@Timeout",            Type = DbType.Int32,    MaxSize = 0 },
                new { Name = "@Message",            Type = DbType.String,   MaxSize = 300 },
                new { Name = "@Host",               Type = DbType.String,   MaxSize = 100 },
                new { Name = "@HostPort",           Type = DbType.Int32,    MaxSize = 0 },
                new { Name = "@Address",            Type = DbType.String,   MaxSize = 100 },
                new { Name = "@AddressBackup",      Type = DbType.String,   MaxSize = 100 },
                new { Name = "@Name",               Type = DbType.String,   MaxSize = 100 },
                new { Name = "@Version",            Type = DbType.String,   MaxSize = 10 },
                new { Name = "@PVersion",           Type = DbType.String,   MaxSize = 10 },
                new { Name = "@ProductVersion",     Type = DbType.String,   MaxSize = 10 },
                new { Name = "@MacAddress",         Type = DbType.String,   MaxSize = 20 },
                new { Name = "@Company",            Type = DbType.String,   MaxSize = 100 },
                new { Name = "@CompanyURL",         Type = DbType.String,   MaxSize = 100 },
                new { Name = "@SupportEmail",       Type = DbType.String,   MaxSize = 40 },
                new { Name = "@SupportPhone",       Type = DbType.String,   MaxSize = 20 },
                new { Name = "@ConsoleID",          Type = DbType.String,   MaxSize = 15 },
                new { Name = "@Buzzer",             Type = DbType.Boolean,  MaxSize = 0 },
                new { Name = "@TemperatureUnit",    Type = DbType.String,   MaxSize = 100 },
                new { Name = "@PreviousServerId",   Type = DbType.Int32,    MaxSize = 0 },
                new { Name = "@NextServerId",       Type = DbType.Int32,    MaxSize = 0 }
            };

            // Parameters are added in varList order, one per entry, so the collection ends up with
            // 23 parameters.
            foreach (var v in varList)
            {
                // CreateParameter returns the provider's own parameter type for this command,
                // which keeps this method provider-neutral.
                var param = insertCommand.CreateParameter();
                param.ParameterName = v.Name;
                // The type is fixed here, before any value is assigned, so every row uses the same
                // declared type.
                param.DbType = v.Type;
                param.Direction = ParameterDirection.Input;
                // Only string parameters get a size. Int32, DateTime and Boolean parameters keep
                // the provider's default.
                if (v.Type == DbType.String)
                    param.Size = v.MaxSize;
                // The parameter is added only after its name, type, direction and size are set.
                insertCommand.Parameters.Add(param);
            }
        }

        /// <summary>
        /// Address and HostPort come from the arguments, not from the snapshot, while Host still
        /// comes from the snapshot. PreviousServerId is supplied by the caller, and NextServerId is
        /// written as -1 for every new row.
        /// </summary>
        internal static void SetInsertValues(ServerSnapshot server, int previousServerId, string hostAddress, int hostPort, DbCommand insertCommand)
        {
            // ConvertRowToObject reads ServerType and Servers_State back with Enum.Parse. The
            // values stored here must therefore read back as member names of ServerTypeEnum and
            // ClimateXmlState, or Enum.Parse throws on the read.
            insertCommand.Parameters["@ServerType"].Value = server.ServerType;
            insertCommand.Parameters["@State"].Value = server.State;
            // FetchTime comes back through a direct DateTime cast, so the stored value must be a
            // non-null date.
            insertCommand.Parameters["@FetchTime"].Value = server.FetchTime;
            insertCommand.Parameters["@Timeout"].Value = server.Timeout;
            insertCommand.Parameters["@Message"].Value = server.Message;
            insertCommand.Parameters["@Host"].Value = server.Host;
            insertCommand.Parameters["@HostPort"].Value = hostPort;
            insertCommand.Parameters["@Address"].Value = hostAddress;
            insertCommand.Parameters["@AddressBackup"].Value = server.AddressBackup;
            insertCommand.Parameters["@Name"].Value = server.Name;
            insertCommand.Parameters["@Version"].Value = server.Version;
            insertCommand.Parameters["@PVersion"].Value = server.PVersion;
            insertCommand.Parameters["@ProductVersion"].Value = server.ProductVersion;
            insertCommand.Parameters["@MacAddress"].Value = server.MacAddress;
            insertCommand.Parameters["@Company"].Value = server.Company;
            insertCommand.Parameters["@CompanyURL"].Value = server.CompanyURL;
            insertCommand.Parameters["@SupportEmail"].Value = server.SupportEmail;
            insertCommand.Parameters["@SupportPhone"].Value = server.SupportPhone;
            insertCommand.Parameters["@ConsoleID"].Value = server.ConsoleID;
            // Buzzer is stored as a Boolean and read back with a bool cast.
            insertCommand.Parameters["@Buzzer"].Value = server.Buzzer;
            insertCommand.Parameters["@TemperatureUnit"].Value = server.TemperatureUnit;
            insertCommand.Parameters["@PreviousServerId"].Value = previousServerId;
            insertCommand.Parameters["@NextServerId"].Value = -1;
        }

        /// <summary>
        /// SourceAddress comes from the caller, not from the row. State and Name are read from
        /// Servers_State and Servers_Name, so the query must alias them that way. HostPort,
        /// PreviousServerId and NextServerId are written on insert but not read back here. Every
        /// column read must be non-null, because casting DBNull throws InvalidCastException.
        /// </summary>
        internal static ServerSnapshot ConvertRowToObject(ClimateAddr sourceAddress, DbDataReader row)
        {
            // Every field is filled from a single row within one object initializer. A failed cast
            // or Enum.Parse throws before any snapshot is returned, so the caller gets either a
            // complete snapshot or an exception.
            return new ServerSnapshot(
                  new ServerEntity
                      {
                          SourceAddress = sourceAddress,
                          ServerType = (ServerTypeEnum)Enum.Parse(typeof(ServerTypeEnum), (string)row["ServerType"]),
                          State = (ClimateXmlState)Enum.Parse(typeof(ClimateXmlState), (string)row["Servers_State"]),
                          FetchTime = (DateTime)row["FetchTime"],
                          Timeout = (int)row["Timeout"],
                          Message = (string)row["Message"],
                          Host = (string)row["Host"],
                          Address = (string)row["Address"],
                          AddressBackup = (string)row["AddressBackup"],
                          Name = (string)row["Servers_Name"],
                          Version = (string)row["Version"],
                          PVersion = (string)row["PVersion"],
                          ProductVersion = (string)row["ProductVersion"],
                          MacAddress = (string)row["MacAddress"],
                          Company = (string)row["Company"],
                          CompanyURL = (string)row["CompanyURL"],
                          SupportEmail = (string)row["SupportEmail"],
                          SupportPhone = (string)row["SupportPhone"],
                          ConsoleID = (string)row["ConsoleID"],
                          Buzzer = (bool)row["Buzzer"],
                          TemperatureUnit = (string)row["TemperatureUnit"]
                      });
        }
    }
}
