/*
 * Keeps a sorted set of strings across two files: the data file holds serialized strings, and the
 * ".idx" file holds one RawInt byte offset into it per entry, in sorted string order. An entry's
 * index is therefore its position in the index file. Strings sit in the data file in the same
 * order as their index entries, which lets Commit insert by shifting the tails of both files.
 * Lookup and Commit binary-search through the index, reading each probed string from its offset. A
 * one-entry cache of the last found string and index sits under its own lock, apart from the
 * instance lock held for all file access.
 */
using System;
using System.IO;

using GarroZo.Logging;

namespace GarroZo
{
    public class StringDb
    {
        private string basePath;
        private string name;

        /// <summary>
        /// Guards only lastLookupValue and lastLookupIndex, so Lookup can answer a repeated value
        /// before waiting on the instance lock.
        /// </summary>
        private object cacheLock = new object();

        private string lastLookupValue;
        /// <summary>
        /// -1 means no cached entry; lastLookupValue only counts while this is 0 or more.
        /// </summary>
        private int lastLookupIndex;

        /// <summary>
        /// Entry count, taken at construction from the index file length alone and then kept up to
        /// date by Commit; the data file's length is never used for it.
        /// </summary>
        private int indexCount;

        private string BasePath
        {
            get
            {
                if (!Directory.Exists(basePath))
                {
                    Directory.CreateDirectory(basePath);
                }
                return basePath;
            }
        }

        /// <summary>
        /// Built from name, so two instances with the same base path and name share both files but
        /// not the in-memory count or cache.
        /// </summary>
        private string IndexFile
        {
            get { return Path.Combine(BasePath, name + ".idx"); }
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
                    lastLookupValue = null;
                    lastLookupIndex = -1;
                }
                if (!File.Exists(IndexFile))
                {
                    indexCount = 0;
                    return;
                }
                FileInfo fileInfo = new FileInfo(IndexFile);
                // Integer division leaves any trailing partial index entry out of the count.
                indexCount = Convert.ToInt32(fileInfo.Length) / RawInt.Size;
            }
        }

        public StringDb(string TheBasePath, string TheName)
        {
            basePath = TheBasePath;
            name = TheName;
            InitIndex();
        }

        // Searches in the sorted Sorter index file for TheValue
        // Returns the int index of the sorted value, or -1 if not found
        public int Lookup (String TheValue)
        {
            lock (cacheLock)
            {
                // String == compares by value, so an equal string passed as a different instance
                // still hits the cache.
                if ((lastLookupIndex >= 0) && (lastLookupValue == TheValue))
                {
                    return lastLookupIndex;
                }
            }
            lock (this)
            {
                if (indexCount == 0)
                {
                    return -1;
                }
                Stream indexStream = null;
                Stream dataStream = null;
                try
                {
                    indexStream = File.Open(IndexFile, FileMode.Open);
                    dataStream = File.Open(DataFile, FileMode.Open);
                    int low = 0;
                    int high = indexCount - 1;
                    String middleValue = null;
                    // Each probe costs two seeks: the offset is read from the index, then the
                    // string at that offset is read from the data file.
                    while (low < high)
                    {
                        int middle = (low + (high - low) / 2);
                        indexStream.Position = middle * RawInt.Size;
                        Int64 middleOffset = RawInt.DeserializeFromStream(indexStream);
                        dataStream.Position = middleOffset;
                        middleValue = RawString.DeserializeFromStream(dataStream);
                        // CompareTo is culture-sensitive, so the order kept on disk follows the
                        // current culture's string rules; a null TheValue throws at its first
                        // comparison and is caught below, returning -1.
                        if (TheValue.CompareTo(middleValue) < 0)
                        {
                            high = middle - 1;
                        }
                        else if (TheValue.CompareTo(middleValue) > 0)
                        {
                            low = middle + 1;
                        }
                        else
                        {
                            lock (cacheLock)
                            {
                                lastLookupIndex = middle;
                                lastLookupValue = TheValue;
                            }
                            indexStream.Close();
                            dataStream.Close();
                            return middle;
                        }
                    }
                    // low and high have converged on insertion point of value
                    indexStream.Position = low * RawInt.Size;
                    Int64 lowOffset = RawInt.DeserializeFromStream(indexStream);
                    dataStream.Position = lowOffset;
                    String lowValue = RawString.DeserializeFromStream(dataStream);
                    indexStream.Close();
                    dataStream.Close();
                    if (TheValue.CompareTo(lowValue) == 0)
                    {
                        lock (cacheLock)
                        {
                            lastLookupIndex = low;
                            lastLookupValue = TheValue;
                        }
                        return low;  // matches
                    }
                    // value doesn't exist
                    return -1;
                }
                catch (Exception e)
                {
                    // Errors are logged and fall through to -1, which looks the same as a missing
                    // string.
                    Logger.Log(LogLevel.Low, "StringDb [ {0} ] Lookup exception : {1}", name, e.Message);
                    // ignore exceptions during lookups
                }
                finally
                {
                    if (indexStream != null)
                    {
                        indexStream.Close();
                    }
                    if (dataStream != null)
                    {
                        dataStream.Close();
                    }
                }

                return -1;  // indicates error
            }
        }

        // Searches for TheValue, adds it in sorted order if it does not exist
        // Returns index of requested Value
        public int Commit(String TheValue)
        {
            lock (this)
            {
                Stream indexStream = null;
                Stream dataStream = null;
                Stream tailStream = null;
                try
                {
                    // For the first string both files are created or truncated, and its index
                    // entry is offset 0, where the data file starts.
                    if (indexCount == 0)
                    {
                        indexStream = File.Open(IndexFile, FileMode.Create);
                        dataStream = File.Open(DataFile, FileMode.Create);
                        RawInt.SerializeToStream(indexStream, 0);
                        RawString.SerializeToStream(dataStream, TheValue);
                        indexStream.Close();
                        dataStream.Close();
                        // update increment and return index
                        indexCount++;
                        return 0;
                    }
                    else
                    {
                        lock (cacheLock)
                        {
                            // Only Lookup fills the cache, so this shortcut returns early only for
                            // a string that Lookup has found.
                            if ((lastLookupIndex >= 0) && (lastLookupValue == TheValue))
                            {
                                return lastLookupIndex;
                            }
                        }
                    }
                    indexStream = File.Open(IndexFile, FileMode.Open);
                    dataStream = File.Open(DataFile, FileMode.Open);
                    int low = 0;
                    int high = indexCount - 1;
                    String middleValue = null;
                    while (low < high)
                    {
                        int middle = (low + (high - low) / 2);
                        indexStream.Position = middle * RawInt.Size;
                        Int64 middleOffset = RawInt.DeserializeFromStream(indexStream);
                        dataStream.Position = middleOffset;
                        middleValue = RawString.DeserializeFromStream(dataStream);
                        if (TheValue.CompareTo(middleValue) < 0)
                        {
                            high = middle - 1;
                        }
                        else if (TheValue.CompareTo(middleValue) > 0)
                        {
                            low = middle + 1;
                        }
                        else
                        {
                            indexStream.Close();
                            dataStream.Close();
                            return middle;
                        }
                    }
                    // low and high have converged on insertion point of value
                    indexStream.Position = low * RawInt.Size;
                    Int64 lowOffset = RawInt.DeserializeFromStream(indexStream);
                    dataStream.Position = lowOffset;
                    String lowValue = RawString.DeserializeFromStream(dataStream);
                    if (TheValue.CompareTo(lowValue) == 0)
                    {
                        // we found a match
                        indexStream.Close();
                        dataStream.Close();
                        return low;  // matches
                    }
                    // The new string goes at the converged low, or one place after it when it
                    // sorts after the string there. Worked: for "ant", "cat", "emu", adding "bee"
                    // probes "cat", converges on low 0 ("ant") and inserts at 1.
                    int insertIndex = low;
                    if (TheValue.CompareTo(lowValue) > 0)
                    {
                        insertIndex++;
                    }
                    // insert value in the middle of the file
                    if (insertIndex < indexCount)
                    {
                        indexStream.Position = insertIndex * RawInt.Size;
                        // get current offset
                        Int64 insertOffset = RawInt.DeserializeFromStream(indexStream);
                        // Bytes taken by the serialized new string; every offset from insertIndex
                        // on grows by this amount.
                        int tailSize = RawString.Size(TheValue);
                        FileInfo fileInfo = new FileInfo(DataFile);
                        int tailDataSize = (int)(fileInfo.Length - insertOffset);
                        byte[] tailData = new byte[tailDataSize];
                        dataStream.Position = insertOffset;
                        for (int i = 0; i < tailDataSize; i++)
                        {
                            tailData[i] = (byte)dataStream.ReadByte();
                        }
                        // The new string overwrites the start of the buffered data tail, and the
                        // buffer is then written back right after it.
                        dataStream.Position = insertOffset;
                        RawString.SerializeToStream(dataStream, TheValue);
                        for (int i = 0; i < tailDataSize; i++)
                        {
                            dataStream.WriteByte(tailData[i]);
                        }

                        indexStream.Position = insertIndex * RawInt.Size;
                        int tailIndexSize = (indexCount - insertIndex) * RawInt.Size;
                        byte[] tailIndex = new byte[tailIndexSize];
                        for (int i = 0; i < tailIndexSize; i++)
                        {
                            tailIndex[i] = (byte) indexStream.ReadByte();
                        }
                        indexStream.Position = insertIndex * RawInt.Size;
                        // The new entry takes the old offset of the string it displaced, since the
                        // new string now sits there.
                        RawInt.SerializeToStream(indexStream, (int)insertOffset);
                        // The MemoryStream wraps tailIndex itself, so each read, step-back and
                        // write pass adds tailSize to one buffered offset in the array. Worked:
                        // with "ant" at 0 and "cat" at offset c, adding "bee" of serialized size s
                        // gives entries 0, c and c + s.
                        tailStream = new MemoryStream(tailIndex);
                        for (int i = 0; i < tailIndexSize / RawInt.Size; i++)
                        {
                            int tailIndexOffset = RawInt.DeserializeFromStream(tailStream);
                            tailIndexOffset += tailSize;
                            tailStream.Position = tailStream.Position - RawInt.Size;
                            RawInt.SerializeToStream(tailStream, tailIndexOffset);
                        }
                        tailStream.Close();
                        // The adjusted entries are written after the new one, so the index file
                        // grows by one entry.
                        for (int i = 0; i < tailIndexSize; i++)
                        {
                            indexStream.WriteByte(tailIndex[i]);
                        }
                        indexStream.Close();
                        dataStream.Close();
                        // The entries after the new one moved up one place, so a cached index may
                        // be stale.
                        lock (cacheLock)
                        {
                            lastLookupIndex = -1;
                        }
                    }
                    else
                    {
                        // In the append case the stream sits at the end of the last string just
                        // read, which the ordering rule makes the end of the data file, so that
                        // position becomes the new string's offset.
                        RawInt.SerializeToStream(indexStream, (int) dataStream.Position);
                        RawString.SerializeToStream(dataStream, TheValue);
                        indexStream.Close();
                        dataStream.Close();
                    }
                    // update count and return index
                    indexCount++;
                    return insertIndex;
                }
                catch (Exception e)
                {
                    // A failure leaves indexCount unchanged and returns -1 after the streams are
                    // closed below.
                    Logger.Log(LogLevel.Low, "StringDb [ {0} ] Commit exception : {1}", name, e.Message);
                    // ignore exceptions during lookups
                }
                finally
                {
                    if (indexStream != null)
                    {
                        indexStream.Close();
                    }
                    if (dataStream != null)
                    {
                        dataStream.Close();
                    }
                    if (tailStream != null)
                    {
                        tailStream.Close();
                    }
                }
                return -1;  // indicates error
            }
        }

        public void Dump()
        {
            lock (this)
            {
                Stream indexStream = null;
                Stream dataStream = null;
                try
                {
                    if (indexCount <= 0)
                    {
                        return;
                    }
                    // The index is read straight through from its start, one offset per entry,
                    // while the data stream seeks to each offset.
                    indexStream = File.Open(IndexFile, FileMode.Open);
                    dataStream = File.Open(DataFile, FileMode.Open);
                    for (int idx = 0; idx < indexCount; idx++)
                    {
                        int dataOffset = RawInt.DeserializeFromStream(indexStream);
                        dataStream.Position = dataOffset;
                        string dataValue = RawString.DeserializeFromStream(dataStream);
                        // Each string is logged as a separate LogLevel.Low call, with ", " logged
                        // as its own call between them.
                        Logger.Log(LogLevel.Low, "{0}", dataValue);
                        if (idx != (indexCount - 1))
                        {
                            Logger.Log(LogLevel.Low, ", ");
                        }
                    }
                    Logger.Log(LogLevel.Low, ""); // flush
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Low, "StringDb [ {0} ] Dump exception : {1}", name, e.Message);
                }
                finally
                {
                    if (indexStream != null)
                    {
                        indexStream.Close();
                    }
                    if (dataStream != null)
                    {
                        dataStream.Close();
                    }
                }
            }
        }
    }
}
