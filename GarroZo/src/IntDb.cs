/*
 * Keeps a sorted set of Int32 values in one file of fixed-size RawInt entries, where a value's
 * index is its position in the file. The entry count is read from the file length at construction
 * and afterwards kept in memory by Commit. Lookup and Commit both binary-search the file, and
 * Commit inserts a missing value in place by rewriting every entry after it. A one-entry cache of
 * the last found value and index sits under its own lock, separate from the instance lock that
 * every file-touching method holds.
 */
using System;
using System.IO;

using GarroZo.Logging;

namespace GarroZo
{
    public class IntDb
    {
        private string basePath;
        private string name;

        /// <summary>
        /// Guards only lastLookupValue and lastLookupIndex; Lookup checks the cache before taking
        /// the instance lock, so a cache hit opens no file.
        /// </summary>
        private object cacheLock = new object();

        private int lastLookupValue;
        /// <summary>
        /// -1 marks the cache as empty; it is set that way at construction and after any middle
        /// insert.
        /// </summary>
        private int lastLookupIndex;

        /// <summary>
        /// Number of entries in the file; it bounds the binary search and is not reread from disk
        /// after construction.
        /// </summary>
        private int indexCount;

        private string BasePath
        {
            get
            {
                // Every path built from BasePath creates the directory first if it is missing, so
                // a fresh base path needs no setup.
                if (!Directory.Exists(basePath))
                {
                    Directory.CreateDirectory(basePath);
                }
                return basePath;
            }
        }

        private string DataFile
        {
            get { return Path.Combine(BasePath, name); }
        }

        private void InitIndex()
        {
            lock (this)
            {
                lock (cacheLock)
                {
                    lastLookupValue = Int32.MinValue;
                    lastLookupIndex = -1;
                }
                if (!File.Exists(DataFile))
                {
                    indexCount = 0;
                    return;
                }
                FileInfo fileInfo = new FileInfo(DataFile);
                // Integer division leaves any trailing partial entry out of the count.
                indexCount = Convert.ToInt32(fileInfo.Length) / RawInt.Size;
            }
        }

        public IntDb(string TheBasePath, string TheName)
        {
            basePath = TheBasePath;
            name = TheName;
            InitIndex();
        }

        // Searches the first four bytes of each index entry
        // Returns the int index of the sorted value, or -1 if not found
        public int Lookup (Int32 TheValue)
        {
            lock (cacheLock)
            {
                if ((lastLookupIndex >= 0) && (lastLookupValue == TheValue))
                {
                    return lastLookupIndex;
                }
            }
            lock (this)
            {
                // An empty set returns -1 without opening the file, which may not exist yet.
                if (indexCount == 0)
                {
                    return -1;
                }
                Stream stream = null;
                try
                {
                    stream = File.Open(DataFile, FileMode.Open);
                    int low = 0;
                    int high = indexCount - 1;
                    // Worked: for entries [2, 5, 9] and value 9, middle is 1 (value 5), low
                    // becomes 2 and the loop ends; entry 2 is read after the loop and matches. For
                    // value 4, high drops to 0 and entry 0 (value 2) fails to match, giving -1.
                    while (low < high)
                    {
                        int middle = (low + (high - low) / 2);
                        stream.Position = middle * RawInt.Size;
                        Int32 middleValue = RawInt.DeserializeFromStream(stream);
                        if (TheValue < middleValue)
                        {
                            high = middle - 1;
                        }
                        else if (TheValue > middleValue)
                        {
                            low = middle + 1;
                        }
                        else
                        {
                            stream.Close();
                            lock (cacheLock)
                            {
                                lastLookupValue = middleValue;
                                lastLookupIndex = middle;
                            }
                            return middle;
                        }
                    }
                    // low and high have converged on insertion point of value
                    stream.Position = low * RawInt.Size;
                    Int32 lowValue = RawInt.DeserializeFromStream(stream);
                    stream.Close();
                    if (lowValue == TheValue)
                    {
                        lock (cacheLock)
                        {
                            lastLookupValue = lowValue;
                            lastLookupIndex = low;
                        }
                        return low;  // matches
                    }
                    // value doesn't exist
                    return -1;
                }
                catch (Exception e)
                {
                    // Any I/O or read error is logged and ends in the -1 below, the same result as
                    // a missing value, so callers cannot tell the two apart.
                    Logger.Log(LogLevel.Low, "IntDb [ {0} ] Lookup exception : {1}", name, e.Message);
                    // ignore exceptions during lookups
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
                return -1;  // indicates error
            }
        }

        // Searches for TheValue, adds it in sorted order if it does not exist
        // Returns index of requested Value
        public int Commit(Int32 TheValue)
        {
            lock (this)
            {
                Stream stream = null;
                try
                {
                    // The first value creates or truncates the file, so any bytes left in a file
                    // counted as empty are dropped.
                    if (indexCount == 0)
                    {
                        stream = File.Open(DataFile, FileMode.Create);
                        RawInt.SerializeToStream(stream, TheValue);
                        stream.Close();
                        // update increment and return index
                        indexCount++;
                        return 0;
                    }
                    lock (cacheLock)
                    {
                        // A cached hit returns without opening the file; only Lookup fills the
                        // cache, so a value that Commit itself adds is not cached here.
                        if ((lastLookupIndex != -1) && (lastLookupValue == TheValue))
                        {
                            return lastLookupIndex;
                        }
                    }
                    int low = 0;
                    int high = indexCount - 1;
                    stream = File.Open(DataFile, FileMode.Open);
                    while (low < high)
                    {
                        int middle = (low + (high - low) / 2);
                        stream.Position = middle * RawInt.Size;
                        Int32 middleValue = RawInt.DeserializeFromStream(stream);
                        if (TheValue < middleValue)
                        {
                            high = middle - 1;
                        }
                        else if (TheValue > middleValue)
                        {
                            low = middle + 1;
                        }
                        else
                        {
                            stream.Close();
                            return middle;
                        }
                    }
                    // low and high have converged on insertion point of value
                    stream.Position = low * RawInt.Size;
                    Int32 lowValue = RawInt.DeserializeFromStream(stream);
                    if (lowValue == TheValue)
                    {
                        // we found a match
                        stream.Close();
                        return low;  // matches
                    }
                    // low is the converged position, and a value above the entry there goes one
                    // place after it. Worked: for [2, 5, 9], value 7 converges on low 2 (value 9)
                    // and inserts at 2; value 12 also converges on 2 and inserts at 3.
                    int insertIndex = low;
                    if (TheValue > lowValue)
                    {
                        insertIndex++;
                    }
                    // insert value in the middle of the file
                    if (insertIndex < indexCount)
                    {
                        // Entries from insertIndex on are buffered, the new value is written over
                        // the first of them, and the buffer is written back after it, moving each
                        // entry up one place: [2, 5, 9] plus 7 becomes [2, 5, 7, 9].
                        int tailSize = (indexCount - insertIndex) * RawInt.Size;
                        stream.Position = insertIndex * RawInt.Size;
                        byte[] tail = new byte[tailSize];
                        for (int i = 0; i < tailSize; i++)
                        {
                            tail[i] = (byte)stream.ReadByte();
                        }
                        stream.Position = insertIndex * RawInt.Size;
                        RawInt.SerializeToStream(stream, TheValue);
                        for (int i = 0; i < tailSize; i++)
                        {
                            stream.WriteByte(tail[i]);
                        }
                        stream.Close();
                        // The entries after the new one moved up one place, so a cached index may
                        // be stale.
                        lock (cacheLock)
                        {
                            lastLookupIndex = -1;
                        }
                    }
                    else
                    {
                        // insertIndex equals indexCount only when low is the last entry, and
                        // reading that entry left the stream at the end of the file, so this write
                        // appends.
                        RawInt.SerializeToStream(stream, TheValue);
                        stream.Close();
                    }
                    // update count and return index
                    indexCount++;
                    return insertIndex;
                }
                catch (Exception e)
                {
                    // On failure the count is not incremented and -1 is returned.
                    Logger.Log(LogLevel.Low, "IntDb [ {0} ] Commit exception : {1}", name, e.Message);
                    // ignore exceptions during lookups
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
                return -1;  // indicates error
            }
        }
        
        public void Dump()
        {
            lock (this)
            {
                Stream dataStream = null;
                try
                {
                    // Each value is logged in file order as its own LogLevel.Low call, with a
                    // separate ", " call between values; an empty set logs nothing.
                    if (indexCount <= 0)
                    {
                        return;
                    }
                    dataStream = File.Open(DataFile, FileMode.Open);
                    for (int idx = 0; idx < indexCount; idx++)
                    {
                        int dataValue = RawInt.DeserializeFromStream(dataStream);
                        Logger.Log(LogLevel.Low, "{0}", dataValue.ToString());
                        if (idx != (indexCount - 1))
                        {
                            Logger.Log(LogLevel.Low, ", ");
                        }
                    }
                    Logger.Log(LogLevel.Low, ""); // flush
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Low, "IntDb [ {0} ] Dump exception : {1}", name, e.Message);
                }
                finally
                {
                    if (dataStream != null)
                    {
                        dataStream.Close();
                    }
                }
            }
        }

    }
}
