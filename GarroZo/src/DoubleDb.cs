/*
 * Keeps a sorted set of distinct doubles in one flat file of raw 8-byte values, so a value's
 * position in the file serves as its index. Lookup binary-searches the file for an existing value.
 * Commit runs the same search and, when the value is absent, inserts it in order by rewriting
 * everything after the insertion point. The value count is derived from the file length at
 * construction and then kept in memory, so writes by anything else would leave it out of step. A
 * lock on the instance serialises file access, while a separate lock guards a one-entry cache of
 * the last found value and index.
 */
namespace GarroZo {
using System;
using System.IO;

using GarroZo.Logging;

   public class DoubleDb
      {
      private string basePath;
      private object cacheLock = new Object();
      /// <summary>
      /// Cache of the last value found. An index of -1 marks it empty.
      /// </summary>
      private double lastLookupValue;
      private int lastLookupIndex;
      
      private string name;
      private int indexCount;

      private string BasePath
         {
         get
            {
            // Reading the path creates the directory if needed, so the first file open finds it
            // present.
            if (!Directory.Exists (basePath))
               {
               Directory.CreateDirectory (basePath);
               }
            return (basePath);
            }
         }

      private string DataFile
         {
         get { return Path.Combine (BasePath, this.name); }
         }

      private void InitIndex()
         {
         lock(this)
            {
            lock(cacheLock)
               {
               lastLookupValue = Double.MinValue;
               lastLookupIndex = -1;
               }

            if (!File.Exists (DataFile))
               {
               indexCount = 0;
               return;
               }

            FileInfo fi = new FileInfo (DataFile);
            // Trailing bytes short of a whole value are dropped by the integer division.
            // Convert.ToInt32 throws for files longer than int.MaxValue bytes.
            indexCount = Convert.ToInt32 (fi.Length) / RawDouble.Size;
            }
         }

      public DoubleDb (string TheBasePath, string TheName)
         {
         this.basePath = TheBasePath;
         this.name = TheName;
         InitIndex ();
         }

      // Return index of TheValue, or -1 if not in the database
      public int Lookup (double TheValue)
         {
         // The cache is checked before taking the instance lock, so a hit returns without opening
         // the file.
         lock(cacheLock)
            {
            if (lastLookupIndex >= 0 && lastLookupValue == TheValue)
               return lastLookupIndex; // Lucky guess...
            }

         lock(this)
            {
            if (indexCount == 0)
               return -1; // Empty Database

            Stream TheStream = null;
            try
               {
               TheStream = File.Open (DataFile,FileMode.Open);
               int TheMinimumIndex = 0;
               int TheMaximumIndex = indexCount-1;
               
               // Narrows [min, max] until one candidate is left. The guess is always below max, so
               // min never passes indexCount - 1 and the final read stays inside the file. For
               // stored {1, 3, 5}, looking up 4 reads 3 and moves min to 2, then reads 5 and
               // returns -1. Looking up 5 returns 2.
               while (TheMinimumIndex < TheMaximumIndex)
                  {
                  int TheGuesstimate = TheMinimumIndex + ((TheMaximumIndex - TheMinimumIndex)/2);
                  TheStream.Position = TheGuesstimate*RawDouble.Size;
                  double TheNextValue = GarroZo.RawDouble.DeserializeFromStream(TheStream);
                  if (TheValue < TheNextValue)
                     TheMaximumIndex = (TheGuesstimate-1);
                  else if (TheValue > TheNextValue)
                     TheMinimumIndex = (TheGuesstimate+1);
                  else // Exit the loop (Found!)
                     {
                     TheStream.Close();
                     lock(cacheLock)
                        {
                        lastLookupValue = TheNextValue;
                        lastLookupIndex = TheGuesstimate;
                        }
                     return TheGuesstimate;
                     }
                  }
               TheStream.Position = TheMinimumIndex * RawDouble.Size;
               double TheLastValue = GarroZo.RawDouble.DeserializeFromStream (TheStream);
               TheStream.Close();
               if (TheLastValue == TheValue)
                  {
                  lock(cacheLock)
                     {
                     lastLookupValue = TheLastValue;
                     lastLookupIndex = TheMinimumIndex;
                     }
                  return TheMinimumIndex;
                  }
               return -1; // Not Found
               }
            catch (System.Exception e)
               {
               // Any I/O or read failure is logged and reported as -1, the same as a missing
               // value.
               Logger.Log (LogLevel.Low, "DoubleDb [ {0} ] Lookup exception : {1}",name, e.Message);
               }
            finally
               {
               if (TheStream != null)
                  TheStream.Close();
               }
            return -1;
            }
         }

      // Always Return Index of TheValue
      // Commit will serialize TheValue into the stream if it doesn't already exist
      // Note : if the value is already present, we leave the file unidified since it is 
      //          cheaper to do so
      public int Commit (double TheValue)
         {
         lock(this)
            {
            int result = -666;
            Stream TheStream = null;
            try
               {
               if (indexCount == 0)
                  {
                  // FileMode.Create truncates any existing file, which matches an index count of
                  // 0.
                  TheStream = File.Open (DataFile, FileMode.Create);
                  RawDouble.SerializeToStream (TheStream, TheValue);
                  TheStream.Close();
                  ++indexCount;
                  result = 0;
                  }
               else
                  {
                  lock(cacheLock)
                     {
                     // A cache hit is still valid here, because an insert that shifts entries
                     // clears the cache.
                     if (lastLookupIndex != -1 && lastLookupValue == TheValue)
                        {
                        return lastLookupIndex;
                        }
                     }

                  // The Magic happens here
                  int TheMinimumIndex = 0;
                  int TheMaximumIndex = indexCount-1;
                  TheStream = File.Open (DataFile, FileMode.Open);
                  // Same search as Lookup. An exact match returns its index without touching the
                  // file or refreshing the cache.
                  while (TheMinimumIndex < TheMaximumIndex)
                     {
                     int TheGuesstimate = TheMinimumIndex + ((TheMaximumIndex-TheMinimumIndex)/2);
                     TheStream.Position = TheGuesstimate*RawDouble.Size;
                     double TheNextValue = GarroZo.RawDouble.DeserializeFromStream(TheStream);
                     if (TheValue < TheNextValue)
                        TheMaximumIndex = (TheGuesstimate-1);
                     else if (TheValue > TheNextValue)
                        TheMinimumIndex = (TheGuesstimate+1);
                     else // Value already exists in this stream, we don't want it twice!
                        {
                        TheStream.Close();
                        return TheGuesstimate;
                        }
                     }
                  TheStream.Position = TheMinimumIndex * RawDouble.Size;
                  double NextValue = GarroZo.RawDouble.DeserializeFromStream(TheStream);
                  if (NextValue == TheValue) // Exact Hit : Even if we already exists, no need to rewrite the file
                     {
                     TheStream.Close();
                     return TheMinimumIndex;
                     }
                  // OK..Not in the database...
                  int IndexToInsertAt = TheMinimumIndex ;// Don't ask me why
                  // A value below the final candidate takes that candidate's slot; a value above
                  // it takes the next slot. Inserting 4 into {1, 3, 5} gives index 2, 6 gives 3,
                  // and 0 gives 0.
                  if (TheValue > NextValue) IndexToInsertAt = TheMinimumIndex+1 ;
                  if (IndexToInsertAt < indexCount)
                     { // We are not inserting at the end...
                     // Everything from the insertion point to the end is read into memory, the new
                     // value is written in its place, and the saved bytes are written back one
                     // value further on. For {1, 3, 5} and 4, the 8 bytes of 5 are saved and
                     // rewritten after 4.
                     int TheRestBytesLength = (this.indexCount - IndexToInsertAt) * RawDouble.Size;
                     TheStream.Position = IndexToInsertAt*RawDouble.Size;

                     byte[] TheRestBytes = new byte[TheRestBytesLength];
                     for (int Index = 0; Index < TheRestBytesLength; ++Index)
                        TheRestBytes[Index] = (byte)TheStream.ReadByte();

                     TheStream.Position = IndexToInsertAt *RawDouble.Size;
                     RawDouble.SerializeToStream (TheStream, TheValue);// Insert 
                     for (int Index = 0; Index < TheRestBytesLength; ++Index)
                        TheStream.WriteByte (TheRestBytes[Index]); // Reimplement the file...
                     TheStream.Close();
                     // The values after the new one moved up one place, so a cached index may be
                     // stale.
                     lock(cacheLock)
                        {
                        lastLookupIndex = -1;
                        }
                     }
                  else
                     { // Inserting at the end...
                     // No seek is needed. An append only happens when the final candidate was the
                     // last entry, and reading it left the stream at the end of the file. No
                     // earlier entry moves, so the cache is kept.
                     RawDouble.SerializeToStream (TheStream, TheValue);// Stick value on the end of the file
                     TheStream.Close();
                     }
                  ++indexCount; // We've added to the database...
                  result = IndexToInsertAt;
                  }

               return result;
               }
            catch (System.Exception e)
               {
               // Failures are logged and -1 is returned instead of an index.
               Logger.Log (LogLevel.Low, "DoubleDb [ {0} ] Commit exception : {1}",name, e.Message);
               }
            finally
               {
               if (TheStream != null)
                  TheStream.Close();
               }
            return -1;
            }
         }

      public void Dump()
         {
         lock(this) // We don't want anyone making changes while we dump...
            {
            Stream TheStream = null;
            try
               {
               if (indexCount == 0)
                  return;

               TheStream = File.Open (DataFile,FileMode.Open);
               // Each value and each separator goes to the logger as its own entry, followed by a
               // closing empty entry.
               for (int Index = 0; Index < indexCount; ++Index)
                  {
                  double TheValue = GarroZo.RawDouble.DeserializeFromStream(TheStream);
                  Logger.Log (LogLevel.Low, "{0}",TheValue.ToString());
                  if (Index < indexCount-1) Logger.Log (LogLevel.Low, ", ");
                  }
               Logger.Log (LogLevel.Low, "");
               }
            catch (System.Exception e)
               {
               Logger.Log (LogLevel.Low, "DoubleDb [ {0} ] Dump exception : {1}",name, e.Message);
               }
            finally
               {
               if (TheStream != null)
                  TheStream.Close();
               }
            }
         }
      } // End class definition
   } // End namespace
