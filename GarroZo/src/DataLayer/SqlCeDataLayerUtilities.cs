/*
 * Manages the files behind an encrypted SQL Server Compact store: it relocates the data folder
 * when a new path is configured, seeds a missing database from an embedded snapshot, opens
 * connections sized by the memory model, and trims or rolls over log archive files.
 * EnsureDataFileNewLocation and OpenDb take the same type-wide lock, so a connection cannot be
 * opened while the folder is being moved. Config is the shared state throughout: its paths decide
 * where every file operation lands. EnsureDataFileNewLocation updates DataPath, which the
 * database-path helpers then read.
 */
#region using...
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GarroZo;
using GarroZo.Logging;
using System.Xml.XPath;
using System.Data.SqlServerCe;
using System.Collections.Generic;

#endregion
namespace GarroZo.DataLayer
{
    public static class SqlCeDataLayerUtilities
    {
        /// <summary>
        /// Holds the connection opened by OpenDBConnection; each call to that method replaces it
        /// with a new connection.
        /// </summary>
        public static SqlCeConnection dbOnlyConnection;

        public static void EnsureDataFileNewLocation()
        {
            lock(typeof(SqlCeDataLayerUtilities))
            {
                // A null or empty new path, or one equal to the current path, means there is
                // nothing to relocate.
                if (Config.NewDataPath == null || Config.NewDataPath.Length <= 0 || Config.NewDataPath == Config.DataPath)
                {
                    return;
                }

                try
                {
                    // Config is updated and saved only after the move completes, so if the move
                    // throws, the saved configuration still names the old path and the new one.
                    MoveFolder(Config.DataPath, Config.NewDataPath);
                    Config.DataPath = Config.NewDataPath;
                    Config.NewDataPath = Config.EmptyNewDataPath;
                    Config.SaveConfigFile();
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Process of moving data files to new location during startup failed.  Reason: {0}", new object[] { e.Message });
                    // Rethrown after logging so that startup sees the failure instead of carrying
                    // on with a half-moved folder.
                    throw;
                }
            }
        }
        private static void MoveFolder(string folderToMove, string destination)
        {
            DirectoryInfo source = new DirectoryInfo(folderToMove);

            RecursivelyMoveFolder(source, destination);
        }

        /// <summary>
        /// Works depth-first: it moves this folder's files, then recurses into each subfolder, then
        /// deletes the emptied source tree.
        /// </summary>
        private static void RecursivelyMoveFolder(DirectoryInfo sourceFolder, string destinationFolder)
        {
            FileInfo[] sourceFiles = sourceFolder.GetFiles();
            Directory.CreateDirectory(destinationFolder);
            foreach (FileInfo file in sourceFiles)
            {
                // Copying with overwrite and then deleting, rather than moving, lets an existing
                // file of the same name at the destination be replaced.
                file.CopyTo(destinationFolder + @"\" + file.Name, true);
                file.Delete();
            }

            DirectoryInfo[] subFolders = sourceFolder.GetDirectories();
            foreach (DirectoryInfo subFolder in subFolders)
            {
                RecursivelyMoveFolder(subFolder, destinationFolder + @"\" + subFolder.Name);
            }

            // Runs after every file and subfolder has been handled, so the recursive delete only
            // clears what is left of the tree.
            sourceFolder.Delete(true);
        }

        public static void ForcedToCreateNewSchemaDB(string databaseFileName)
        {
            String filePath = Path.Combine(Config.DataPath, databaseFileName);
            String rename = Path.Combine(Config.DataPath, "old_" + databaseFileName);
            // Directory.Move also renames files; it throws if an "old_" copy already exists, so a
            // second forced reset fails until that file is removed.
            Directory.Move(filePath, rename);
        }

        public static void EnsureDatabaseFileExists(string databaseFileName)
        {
            try
            {

                string databaseFilePath = Path.Combine(Config.DataPath, databaseFileName);

                // An existing file is left untouched, whatever its schema or contents.
                if (File.Exists(databaseFilePath))
                    return;
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(databaseFilePath));
                // Seeds the database from the embedded snapshot resource; the directory is created
                // first so the copy has somewhere to land.
                DataLayerUtilities.CopyResourceToFile("GarroZo.DataLayer.SnapshotStore.sdf", databaseFilePath);

            }
            catch (Exception e)
            {
                // Failures are only logged at low level and not rethrown, so the caller gets no
                // sign that the file may still be missing.
                Logger.Log(LogLevel.Low, "Ensure SQL CE Database File Exists: Exception : {0}", new object[] { e.Message });
            }

        }

        public static object _objLock = new object();

        /// <summary>
        /// The caller owns the returned open connection and must close it.
        /// </summary>
        public static SqlCeConnection OpenDb(string dbPath)
        {
            lock (typeof(SqlCeDataLayerUtilities))
            {
                string maxBufferSizeModifier = string.Empty;

                // A memory model outside the three cases leaves the modifier empty, so the
                // connection string carries no buffer size setting.
                switch (Config.MemoryModel)
                {
                    case Config.MemoryModels.Small:
                        maxBufferSizeModifier = "Max Buffer Size=640";
                        break;
                    case Config.MemoryModels.Medium:
                        maxBufferSizeModifier = "Max Buffer Size=3000";
                        break;
                    case Config.MemoryModels.Large:
                        maxBufferSizeModifier = "Max Buffer Size=20000";
                        break;
                }

                String connectionStr = string.Format("Data Source={0};Encrypt Database=True;Password=DB_PASSWORD_PLACEHOLDER;{1};Max Database Size=4000;Default Lock Timeout=10000;Persist Security Info=False", dbPath, maxBufferSizeModifier);
                SqlCeConnection conn = new SqlCeConnection(connectionStr);

                // Opened under the lock, so it cannot overlap a data-folder move in
                // EnsureDataFileNewLocation.
                conn.Open();
                return conn;
            }
        }

        private class ArchiveFileInfo
        {
            public string FilePath { get; set; }
            public long Size { get; set; }
        }

        public static void ClearExcessArchiveFiles()
        {
            // Fills the configured archive filename pattern with "*" to get a wildcard search
            // pattern.
            string fileNameSearchPattern = String.Format(Config.LogArchiveDatabaseFilenamePattern, "*");

            //Get Files in DB Folder
            SortedList<string, ArchiveFileInfo> sortedArchiveFilesByDateDesc = new SortedList<string, ArchiveFileInfo>();
            long allFilesSize = 0;
            foreach (var filePath in Directory.GetFiles(Config.LogArchiveBasePath, fileNameSearchPattern))
            {
                FileInfo fi = new FileInfo(filePath);

                allFilesSize += fi.Length;

                int year, month;
                string day;
                Config.GetYearMonthDayFromLogArchiveDatabaseFilename(Path.GetFileName(filePath), out year, out month, out day);

                // Builds a sort key from the date in the name: year 2023, month 4 and day "07"
                // give "20230407". A year or month of -1 becomes empty.
                string archiveFileYear = (year != -1) ? year.ToString("0000") : string.Empty;
                string archiveFileMonth = (month != -1) ? month.ToString("00") : string.Empty;
                string archiveFileDay = string.Format("{0}", day);
                string archiveFileOrderBy = string.Format("{0}{1}{2}", archiveFileYear, archiveFileMonth, archiveFileDay);

                // A file whose key is already present is still counted in the total but never
                // queued for deletion.
                if (!sortedArchiveFilesByDateDesc.ContainsKey(archiveFileOrderBy))
                {
                    sortedArchiveFilesByDateDesc.Add(archiveFileOrderBy, new ArchiveFileInfo() { FilePath = filePath, Size = fi.Length });
                }
            }
            // SortedList enumerates keys in ascending order, so the oldest archives are deleted
            // first.
            foreach (var archiveFile in sortedArchiveFilesByDateDesc)
            {
                // Total size is rechecked in whole megabytes before each deletion. For example,
                // with a 100 MB limit and 150 MB of archives, deleting a 60 MB file leaves 90 MB,
                // and the next pass stops.
                long allFilesSizeMB = allFilesSize / (1024 * 1024);
                if (allFilesSizeMB < Config.LogArchiveSizeLimitMB)
                {
                    break;
                }

                string filePath = archiveFile.Value.FilePath;

                // The archive currently being written to is never deleted, even when the folder is
                // over quota.
                if (Path.GetFileName(filePath) == Path.GetFileName(Config.CurrentLogArchiveDatabasePathName))
                    continue;

                File.Delete(filePath);
                allFilesSize -= archiveFile.Value.Size;
                Event.Register(EventCategory.FileAccess, EventMsgType.InformVerbose, string.Format("Deleting Log Archive File: {0}, Size: {1}, Total remaining archive size: {2} ({3}MB), Quota: {4}", filePath, archiveFile.Value.Size, allFilesSize, (allFilesSize / (1024 * 1024)), Config.LogArchiveSizeLimitMB));
            }
        }

        public static void OpenDBConnection()
        {
            try
            {
                String dbPath = Config.FullDatabasePathName;
                // The exception from OpenDb is logged and rethrown, and the static field keeps its
                // previous value.
                dbOnlyConnection = OpenDb(dbPath);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Low, "DataLayerUtilities DBInit : Exception : {0}", new object[] { e.Message });
                throw;
            }
        }

        /// <summary>
        /// Checks the size of the file designated by archiveFilePathName.  
        /// If the file exists and the size is at least 3500M (3670016000 bytes), 
        /// moves the file to a new file name.
        /// </summary>
        internal static void RenameArchiveFileIfNearlyFull(string archiveFilePathName)
        {
            if (!File.Exists(archiveFilePathName))
                return;

            FileInfo fi = new FileInfo(archiveFilePathName);
            if (fi.Length < 3670016000L)
                return;

            // Picks a free sibling name before the move, so an earlier rolled-over archive is
            // never overwritten.
            string oldArchiveFilePathName = GetNextOldArchiveFileName(archiveFilePathName);

            fi.MoveTo(oldArchiveFilePathName);
        }

        internal static long GetFileSize(string filePathName)
        {
            FileInfo fi = new FileInfo(filePathName);
            return fi.Length;
        }

        /// <summary>
        /// Tries suffixes of up to three letters, with the last letter changing fastest: the plain
        /// name first (taken, since the file exists), then "namea", "nameb" and so on up to
        /// "namezzz".
        /// </summary>
        private static string GetNextOldArchiveFileName(string archiveFilePathName)
        {
            string directory = Path.GetDirectoryName(archiveFilePathName);
            string filenameWithoutExtension = Path.GetFileNameWithoutExtension(archiveFilePathName);
            string extension = Path.GetExtension(archiveFilePathName);

            // The leading empty entry lets each position drop out, so shorter suffixes are tried
            // before longer ones.
            string[] lpad = new string[] { string.Empty, 
                                           "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z"
                                         };

            foreach (string lpad1 in lpad)
            {
                foreach (string lpad2 in lpad)
                {
                    foreach (string lpad3 in lpad)
                    {
                        // The backslash separator is hard-coded rather than built with
                        // Path.Combine.
                        string newFileName = string.Format("{0}\\{1}{2}{3}{4}{5}", directory, filenameWithoutExtension, lpad1, lpad2, lpad3, extension);

                        if (File.Exists(newFileName))
                            continue;

                        return newFileName;
                    }
                }
            }

            //Since we couldn't find a file name to rename it to, throw an exception
            throw new ApplicationException("Unable to find a new archive file name to archive data to.");
        }
    }
}
