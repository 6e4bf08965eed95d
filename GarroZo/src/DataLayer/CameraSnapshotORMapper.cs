/*
 * Maps camera snapshots to and from the Cameras table. CreateInsertCommand prepares the SQL and
 * named parameters once, and SetInsertValues refills them for each camera of a server.
 * ConvertRowToObject rebuilds a snapshot from a row of the camera lookup query and attaches it to
 * a parent server the caller has already built.
 */
using System.Data;
using System.Data.Common;

using GarroZo.ClimateXml;

namespace GarroZo.DataLayer {
    class CameraSnapshotORMapper {
        internal static void CreateInsertCommand(DbCommand insertCommand) {
            string InsertSql = string.Format(
                "INSERT INTO Cameras ({0}) VALUES ({1})",
                "ParentServerID, ImageURI, Model, RecordId",
                "@ParentServerID, @ImageURI, @Model, @RecordId"
            );
            insertCommand.CommandText = InsertSql;
            var ArrangeLikeSqlValues = new[] {
                new { Name = "@ParentServerID", Type = DbType.Int32, MaxSize = 0 },
                new { Name = "@ImageURI", Type = DbType.String, MaxSize = 1024 },
                new { Name = "@Model", Type = DbType.String, MaxSize = 100 },
                new { Name = "@RecordId", Type = DbType.Int32, MaxSize = 0 }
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
        /// parentServerID is the identity of the server row inserted in the same transaction.
        /// ImageURI is sized for up to 1024 characters.
        /// </summary>
        internal static void SetInsertValues(CameraSnapshot camera, int parentServerID, DbCommand insertCommand) {
            insertCommand.Parameters["@ParentServerID"].Value = parentServerID;
            insertCommand.Parameters["@ImageURI"].Value = camera.ImageURI;
            insertCommand.Parameters["@Model"].Value = camera.Model;
            insertCommand.Parameters["@RecordId"].Value = camera.RecordId;
        }

        /// <summary>
        /// The parent comes from the caller rather than from the row's ParentServerId column, so
        /// the returned camera points at the same ServerSnapshot object that lists it.
        /// </summary>
        internal static CameraSnapshot ConvertRowToObject(DbDataReader row, ServerSnapshot parentServer) {
            return new CameraSnapshot(
                parentServer,
                (string)row["ImageURI"],
                (string)row["Model"],
                (int)row["RecordId"]
            );
        }
    }
}
