/*
 * Keeps an on-disk history of images fetched from one camera and serves it back by record id or by
 * time. Update fetches an image through CameraSnapshot.GetNewSnapshot. If no image arrives, it
 * retries once with a hand-built Basic Authorization header. CommitRecord then serializes the
 * snapshot into an assembly file and writes a fixed-size entry, made of the fetch time and the
 * record's byte offset, to a time index file. Readers seek into the index, either directly by id
 * or by binary search on time, then jump to the stored offset in the assembly file. All file work
 * and recordCount are guarded by lock(this); the two cached snapshots use the separate cacheLock.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Data;
using System.Data.SqlServerCe;
using System.Security.Cryptography;
using GarroZo.Logging;

namespace GarroZo
{
	public class CameraHistory
	{
		#region Private Fields

		/// <summary>
		/// Subfolder of Config.DataPath; each camera gets its own folder below it, named from its
		/// host address and web port.
		/// </summary>
		private const string cameraDirectory = "camera";

		/// <summary>
		/// FetchTime of the last committed snapshot. Update refuses any snapshot that is not
		/// strictly later, so a fetch that failed before its time was stamped (FetchTime still
		/// MinValue) is never stored.
		/// </summary>
		private DateTime lastUpdateTime = DateTime.MinValue;

		/// <summary>
		/// Guards only lastSnapshot and lastGoodSnapshot, so their getters do not wait for
		/// lock(this) while a commit or file read holds it.
		/// </summary>
		private readonly object cacheLock = new object();
		/// <summary>
		/// Selects which file pair is primary: 0 makes index0/assembly0 primary and
		/// index1/assembly1 secondary; InitDb and CheckLogClearFreq reset it to 0.
		/// </summary>
		private int switchState = 0;

		private readonly CameraAddr sourceAddress;
		/// <summary>
		/// Number of entries in the primary time index. A record's id is its position in that
		/// index, so valid ids run from 0 to recordCount-1.
		/// </summary>
		private int recordCount = 0;
		/// <summary>
		/// Most recent committed snapshot in any state; InitDb does not load it from disk, so it
		/// stays null until this instance commits.
		/// </summary>
		private CameraSnapshot lastSnapshot = null;
		/// <summary>
		/// Most recent committed snapshot whose State is OK, so a caller can still show an image
		/// after later fetches fail.
		/// </summary>
		private CameraSnapshot lastGoodSnapshot = null;

		#endregion Private Fields

		#region Public Classes

		/// <summary>
		/// Result of a single fetch attempt. Its constructor is private, so instances come only
		/// from GetNewSnapshot or DeserializeFromStream and cannot be changed from outside.
		/// </summary>
		public class CameraSnapshot
		{
			#region Public Properties

			private CameraState state;
			public CameraState State
			{
				get
				{
					return state;
				}
			}

			private DateTime fetchTime;
			public DateTime FetchTime
			{
				get
				{
					return fetchTime;
				}
			}

			private int timeout;
			public int Timeout
			{
				get
				{
					return timeout;
				}
			}

			private string errorMsg;
			public string ErrorMsg
			{
				get
				{
					return errorMsg;
				}
			}

			private byte[] image;
			public byte[] Image
			{
				get
				{
					return image;
				}
			}

			#endregion Public Properties

			#region Private Methods

			private CameraSnapshot()//for serialization
			{
			}

			#endregion Private Methods

			#region Public Methods

			/// <summary>
			/// Record layout: state byte, fetch time, timeout, error message, and then, only for
			/// OK, an int length followed by the image bytes. An OK snapshot must therefore have a
			/// non-null image.
			/// </summary>
			public static void SerializeToStream(Stream TheStream, CameraSnapshot TheSnapshot)
			{
				// The state is stored as a single byte, so only CameraState values from 0 to 255
				// survive a round trip.
				TheStream.WriteByte((byte)TheSnapshot.state);
				RawDateTime.SerializeToStream(TheStream, TheSnapshot.fetchTime);
				RawInt.SerializeToStream(TheStream, TheSnapshot.timeout);
				RawString.SerializeToStream(TheStream, TheSnapshot.errorMsg);
				// Failed snapshots carry no image. DeserializeFromStream tests the same condition,
				// which keeps consecutive records aligned when GetSnapshotRange reads them back to
				// back.
				if (TheSnapshot.state != CameraState.OK)
					return;

				RawInt.SerializeToStream(TheStream, TheSnapshot.image.Length);
				for (int i = 0; i < TheSnapshot.image.Length; ++i)
					TheStream.WriteByte(TheSnapshot.image[i]);
			}

			/// <summary>
			/// Reads one record starting at the stream's current position and leaves the stream at
			/// the start of the next record; callers set Position to an offset taken from the time
			/// index.
			/// </summary>
			public static CameraSnapshot DeserializeFromStream(Stream TheStream)
			{
				CameraSnapshot snapshot = new CameraSnapshot();
				snapshot.state = (CameraState)TheStream.ReadByte();
				snapshot.fetchTime = RawDateTime.DeserializeFromStream(TheStream);
				snapshot.timeout = RawInt.DeserializeFromStream(TheStream);
				snapshot.errorMsg = RawString.DeserializeFromStream(TheStream);
				if (snapshot.state != CameraState.OK)
					return snapshot;

				int imageln = RawInt.DeserializeFromStream(TheStream);
				snapshot.image = new byte[imageln];
				for (int i = 0; i < imageln; ++i)
					snapshot.image[i] = (byte)TheStream.ReadByte();

				return snapshot;
			}

			/// <summary>
			/// Performs one HTTP fetch of TheAddress.ImageURI. Every exception is turned into a
			/// non-OK snapshot with errorMsg set, so the caller always gets a snapshot. TheAttempt
			/// 0 supplies Basic credentials through a CredentialCache, 1 writes the Authorization
			/// header directly, and any other value sends no credentials.
			/// </summary>
			public static CameraSnapshot GetNewSnapshot(CameraAddr TheAddress, int TheTimeout,int TheAttempt)
			{
				CameraSnapshot snapshot = new CameraSnapshot();
				// Defaults apply if anything throws before the request is sent: fetchTime stays
				// MinValue, so Update will not store that result.
				snapshot.state = CameraState.Unknown;
				snapshot.fetchTime = DateTime.MinValue;
				snapshot.timeout = TheTimeout;
				snapshot.errorMsg = "";
				snapshot.image = null;

				HttpWebResponse response = null;

				try
				{
					Uri uri = new Uri(TheAddress.ImageURI);

					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);

					if (TheAddress.HasLoginInfo && TheAttempt == 0)
					{
						CredentialCache myCredentialCache = new CredentialCache();
						myCredentialCache.Add(uri, "Basic", new NetworkCredential(TheAddress.Username, TheAddress.Password));

						request.Credentials = myCredentialCache;
					}

					if(TheAddress.HasLoginInfo && TheAttempt == 1)
					{
						// Example: user "u" and password "p" give "u:p", which base64-encodes to
						// "dTpw" and yields the header "Basic dTpw".
						string usernamePassword = string.Format("{0}:{1}", TheAddress.Username, TheAddress.Password);

						// ASCII encoding turns any non-ASCII character in the credentials into
						// '?'.
						usernamePassword = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(usernamePassword));

						request.Headers.Add("Authorization", "Basic " + usernamePassword) ;
					}
					// Redirects are not followed, so a 3xx reply is not OK and ends in the
					// NotAvailable default below.
					request.AllowAutoRedirect = false;
					request.KeepAlive = false;			
					request.UserAgent = OEM.variables.productConsoleName;
					request.PreAuthenticate = true;
					// TheTimeout is in seconds; Update passes 30, which becomes 30000 ms.
					request.Timeout = TheTimeout * 1000;

					// Stamped just before the request, so a snapshot that times out or errors
					// afterwards still has a real fetch time and will be committed as a failed
					// record.
					snapshot.fetchTime = DateTime.UtcNow;

					response = (HttpWebResponse)request.GetResponse();

					if (response.StatusCode == HttpStatusCode.OK)
					{
						Stream stream = response.GetResponseStream();

						// ContentLength is -1 when the server sends no length header, which sends
						// control to the read-until-end branch.
						int ln = (int)response.ContentLength;
						if (ln > 0)
						{
							//for efficiency, if we know length, allocate the right amount of memory
							//and read the data in
							snapshot.image = new byte[ln];

							int bytesRead = 0;
							// Read may return fewer bytes than requested, so it loops until ln
							// bytes have arrived or the stream reports end with 0.
							while (bytesRead != ln)
							{
								int read = stream.Read(snapshot.image, bytesRead, ln - bytesRead);
								if (read <= 0)
									break;
								bytesRead += read;
							}
						}
						else
						{
							//if we don't know length, read the data byte-by-byte and add it to
							//an ArrayList
							ArrayList bytes = new ArrayList();
							int nextByte;
							do
							{
								// ReadByte returns -1 only at end of stream, which ends the loop.
								nextByte = stream.ReadByte();
								if (nextByte != -1)
									bytes.Add((byte)nextByte);
							}
							while (nextByte != -1);

							//copy the ArrayList data over to snapshot.image
							snapshot.image = (byte[])bytes.ToArray(typeof(byte));
						}
						response.Close();
						// Reached only with status 200. An empty body gives a zero-length image
						// rather than null, so Update does not retry.
						snapshot.state = CameraState.OK;
						return snapshot;
					}	
				
					// A reply other than 200 that did not throw ends up here and falls through to
					// the NotAvailable default at the end.
					response.Close();
				}
				catch(Exception e)
				{
					snapshot.errorMsg = e.Message;
					// The failure is classified by the exception's message text, so the result
					// depends on the runtime's wording; any unmatched message goes to the last
					// branch.
					if(e.Message.StartsWith("The operation has timed out"))
					{
						snapshot.state = CameraState.Timeout;
					}
					else if(e.Message.StartsWith("The server committed a protocol violation"))
					{
						// Only a false return from Util.ToggleAllowUnsafeHeaderParsing is logged.
						// This attempt is still reported as NotAvailable, and a fixed message
						// replaces the exception text.
						if(!Util.ToggleAllowUnsafeHeaderParsing(true))
						{
							Logger.Log(LogLevel.Low,"The server committed a protocol violation. ToggleAllowUnsafeHeaderParsing failed.");
						}

						snapshot.state = CameraState.NotAvailable;
						snapshot.errorMsg = "Waiting for camera image update.";
					}
					else
					{
						// IndexOf > 0 means "404" must appear after the first character. Example:
						// "The remote server returned an error: (404) Not Found." gives
						// NotAvailable, and everything else gives Other.
						snapshot.state = e.Message.IndexOf("404")>0 ? CameraState.NotAvailable : CameraState.Other;
					}
					snapshot.image = null;
					return snapshot;
				}
				finally
				{
					if (response != null)
						response.Close();
				}

				// Only a reply that did not throw and was not 200 still has Unknown state here.
				if (snapshot.state == CameraState.Unknown)
					snapshot.state = CameraState.NotAvailable;

				return snapshot;
			}

			#endregion Public Methods
		}
		#endregion Public Classes

		#region Private Properties

		/// <summary>
		/// Creates both folder levels on every access, and every file-path property goes through
		/// it. Result: &lt;DataPath&gt;/camera/&lt;HostIPAddress&gt;#&lt;WebPort&gt;.
		/// </summary>
		private string CameraPath
		{
			get
			{
				string path = Path.Combine(Config.DataPath, cameraDirectory);
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
				path = Path.Combine(path, string.Concat(sourceAddress.HostIPAddress, "#", sourceAddress.WebPort));
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);

				return path;
			}
		}

		/// <summary>
		/// The primary pair is the live store that every read and CommitRecord use.
		/// </summary>
		private string PrimaryTimeIndexFile
		{
			get
			{
				if (switchState == 0)
					return Path.Combine(CameraPath, "time.index0");
				return Path.Combine(CameraPath, "time.index1");
			}
		}

		private string PrimaryAssemblyFile
		{
			get
			{
				if (switchState == 0)
					return Path.Combine(CameraPath, "assembly0");
				return Path.Combine(CameraPath, "assembly1");
			}
		}

		/// <summary>
		/// InitDb and CheckLogClearFreq only delete the secondary pair.
		/// </summary>
		private string SecondaryTimeIndexFile
		{
			get
			{
				if (switchState == 0)
					return Path.Combine(CameraPath, "time.index1");
				return Path.Combine(CameraPath, "time.index0");
			}
		}

		private string SecondaryAssemblyFile
		{
			get
			{
				if (switchState == 0)
					return Path.Combine(CameraPath, "assembly1");
				return Path.Combine(CameraPath, "assembly0");
			}
		}

		private string SwitchFile
		{
			get
			{
				return Path.Combine(CameraPath, "switch");
			}
		}

		private string TempSwitchFile
		{
			get
			{
				return Path.Combine(CameraPath, "switch.temp");
			}
		}

		/// <summary>
		/// Each index entry is one RawDateTime followed by one RawInt offset, so entry i starts at
		/// i * TimeIndexEntrySize.
		/// </summary>
		private static int TimeIndexEntrySize
		{
			get
			{
				return RawDateTime.Size + RawInt.Size;
			}
		}

		#endregion Private Properties

		#region Public Properties

		public CameraSnapshot LastSnapshot
		{
			get
			{
				CameraSnapshot ret;
				lock (cacheLock)
				{
					ret = lastSnapshot;
				}
				return ret;
			}
		}

		public CameraSnapshot LastGoodSnapshot
		{
			get
			{
				CameraSnapshot ret;
				lock (cacheLock)
				{
					ret = lastGoodSnapshot;
				}
				return ret;
			}
		}

		#endregion Public Properties

		#region Private Methods

		/// <summary>
		/// If either primary file is missing, the history is treated as empty and the other file is
		/// deleted so the pair stays consistent. Otherwise the record count comes from the index
		/// length, and leftover secondary and temp-switch files are removed. Any failure is only
		/// logged, and recordCount keeps its value.
		/// </summary>
		private void InitDb()
		{
			lock (this)
			{
				try
				{
					if (!File.Exists(PrimaryTimeIndexFile) || !File.Exists(PrimaryAssemblyFile))
					{
						switchState = 0;
						recordCount = 0;

						try { File.Delete(PrimaryTimeIndexFile); }
						catch { }
						try { File.Delete(PrimaryAssemblyFile); }
						catch { }

						return;
					}

					// how many are there?
					FileInfo fileInfo = new FileInfo(PrimaryTimeIndexFile);
					// Integer division ignores a trailing partial entry. Example: with an entry
					// size of S, an index of 3S+5 bytes gives 3 records.
					recordCount = Convert.ToInt32(fileInfo.Length) / TimeIndexEntrySize;

					try { File.Delete(TempSwitchFile); }
					catch { }
					try { File.Delete(SecondaryTimeIndexFile); }
					catch { }
					try { File.Delete(SecondaryAssemblyFile); }
					catch { }
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.Low, "CameraHistory {0} InitDb : Exception : {1}", sourceAddress.ToString(), e.Message);
				}
			}
		}

		/// <summary>
		/// Writes the assembly record before the index entry, so an index entry only points at data
		/// that has been written. The cached snapshots change only if both writes succeed.
		/// </summary>
		private void CommitRecord(CameraSnapshot TheSnapshot)
		{
			lock (this)
			{
				Stream outStream = null;

				try
				{
					// write asm
					if (Config.LogCameras == 1)
						outStream = File.Open(PrimaryAssemblyFile, FileMode.Append);
					else
						outStream = File.Open(PrimaryAssemblyFile, FileMode.Create);
					
					// In Append mode the position is the end of the file, which becomes this
					// record's offset; in Create mode it is 0. The int cast limits offsets to the
					// int range.
					int offset = (int)outStream.Position;
					CameraSnapshot.SerializeToStream(outStream, TheSnapshot);
					outStream.Close();

					// write ind
					if (Config.LogCameras == 1)
						outStream = File.Open(PrimaryTimeIndexFile, FileMode.Append);
					else
						outStream = File.Open(PrimaryTimeIndexFile, FileMode.Create);

					RawDateTime.SerializeToStream(outStream, TheSnapshot.FetchTime);
					RawInt.SerializeToStream(outStream, offset);
					outStream.Close();
                    
					// With LogCameras 1 the history grows. Otherwise both files were just
					// recreated, hold only this snapshot, and its id is 0.
					if (Config.LogCameras == 1)
						++recordCount; 
					else
						recordCount = 1; 

					// Locks are always taken as lock(this) then cacheLock; the getters take
					// cacheLock alone.
					lock (cacheLock)
					{
						lastSnapshot = TheSnapshot;
						if (TheSnapshot.State == CameraState.OK)
							lastGoodSnapshot = TheSnapshot;
					}
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.Low, "CameraHistory {0} CommitRecord : Exception : {1}", sourceAddress.ToString(), e.Message);
				}
				finally
				{
					if (outStream != null)
						outStream.Close();
				}
			}
		}

		/// <summary>
		/// Deletes the whole history, not just old entries, once the oldest record is at least
		/// Config.DataLogArchiveAge days old. Example: with an age of 7 and a first record 7.5 days
		/// old, every file is removed and the next commit gets id 0. If GetGeneralInfo cannot read
		/// the index, firstTime stays MinValue and the test passes.
		/// </summary>
		private void CheckLogClearFreq()
		{
			lock (this)
			{
				if (recordCount == 0)
					return;

				int rc;
				DateTime firstTime, lastTime;
				GetGeneralInfo(out rc, out firstTime, out lastTime);

				if (DateTime.UtcNow.Subtract(firstTime).TotalDays >= Config.DataLogArchiveAge)
				{
					try { File.Delete(SwitchFile); }
					catch { }
					try { File.Delete(PrimaryTimeIndexFile); }
					catch { }
					try { File.Delete(PrimaryAssemblyFile); }
					catch { }
					try { File.Delete(SecondaryTimeIndexFile); }
					catch { }
					try { File.Delete(SecondaryAssemblyFile); }
					catch { }

					recordCount = 0;
					switchState = 0;
				}
			}
		}

		#endregion Private Methods

		#region Public Methods

		/// <summary>
		/// InitDb must run here so that recordCount matches the files on disk before any read.
		/// </summary>
		public CameraHistory(CameraAddr TheSourceAddress)
		{
			sourceAddress = TheSourceAddress;
			InitDb();
		}

		/// <summary>
		/// Reads the first and last index entries and relies on the entries being in fetch-time
		/// order. An empty history returns a count of 0 and MinValue for both times.
		/// </summary>
		public void GetGeneralInfo(out int TheRecordCount, out DateTime TheFirstTimeUTC, out DateTime TheLastTimeUTC)
		{
			TheFirstTimeUTC = DateTime.MinValue;
			TheLastTimeUTC = DateTime.MinValue;

			lock (this)
			{
				TheRecordCount = recordCount;
				if (recordCount == 0)
					return;

				Stream inStream = null;

				try
				{
					inStream = File.Open(PrimaryTimeIndexFile, FileMode.Open);

					TheFirstTimeUTC = RawDateTime.DeserializeFromStream(inStream);

					// The last entry starts at (recordCount-1) * entry size; with 5 records that
					// is 4 * size.
					inStream.Position = (recordCount - 1) * TimeIndexEntrySize;

					TheLastTimeUTC = RawDateTime.DeserializeFromStream(inStream);

					inStream.Close();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.Low, "CameraHistory {0} GetGeneralInfo : Exception : {1}", sourceAddress.ToString(), e.Message);
				}
				finally
				{
					if (inStream != null)
						inStream.Close();
				}
			}
		}

		/// <summary>
		/// With 3 records: prev(2)=1, prev(0)=-1 and prev(3)=-1; -1 means there is no such record.
		/// </summary>
		public int GetPrevSnapshotId(int TheId)
		{
			lock (this)
			{
				return (TheId > 0 && TheId <= recordCount - 1) ? TheId - 1 : -1;
			}
		}

		/// <summary>
		/// With 3 records: next(1)=2 and next(2)=-1, because the newest id has no successor.
		/// </summary>
		public int GetNextSnapshotId(int TheId)
		{
			lock (this)
			{
				return (TheId >= 0 && TheId < recordCount - 1) ? TheId + 1 : -1;
			}
		}

		/// <summary>
		/// Because ids are index positions, the next commit takes id recordCount. When LogCameras
		/// is not 1, it stays 1 after the first commit.
		/// </summary>
		public int GetNextExpectedSnapshotId()
		{
			lock (this)
			{
				return recordCount;
			}
		}

		/// <summary>
		/// Looks up the assembly offset in the index, then deserializes the record there. Returns
		/// null for an id out of range or a read failure.
		/// </summary>
		public CameraSnapshot GetSnapshotById(int TheId)
		{
			lock (this)
			{
				if (TheId < 0 || TheId > recordCount - 1)
					return null;

				Stream inStream = null;
				CameraSnapshot snapshot = null;

				try
				{
					inStream = File.Open(PrimaryTimeIndexFile, FileMode.Open);
					
					inStream.Position = (long)TheId * TimeIndexEntrySize;

					RawDateTime.DeserializeFromStream(inStream);
					int offset = RawInt.DeserializeFromStream(inStream);
					inStream.Close();

					inStream = File.Open(PrimaryAssemblyFile, FileMode.Open);
					inStream.Position = offset;
					snapshot = CameraSnapshot.DeserializeFromStream(inStream);
					inStream.Close();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.Low, "CameraHistory {0} GetSnapshotById : Exception : {1}", sourceAddress.ToString(), e.Message);
				}
				finally
				{
					if (inStream != null)
						inStream.Close();
				}

				return snapshot;
			}
		}

		/// <summary>
		/// Finds the index range of records timed inside [start, end] with two binary searches,
		/// then returns exactly SampleCount snapshots spread evenly over it, repeating records when
		/// SampleCount exceeds the range. Returns an empty array for bad arguments, no match or an
		/// error.
		/// </summary>
		public CameraSnapshot[] GetSampledSnapshotRange(DateTime TheStartTimeUTC, DateTime TheEndTimeUTC, int SampleCount)
		{
			CameraSnapshot[] noSnapshots = new CameraSnapshot[0];

			lock (this)
			{
				Stream timeFile = null;
				Stream asmFile = null;

				try
				{
					if (recordCount == 0)
						return noSnapshots;

					if (SampleCount <= 0)
						return noSnapshots;

					if (TheStartTimeUTC.CompareTo(TheEndTimeUTC) > 0)
						return noSnapshots;

					timeFile = File.Open(PrimaryTimeIndexFile, FileMode.Open);

					// binary search for start time
					int startPos = -1;
					int endPos = -1;
					int curPos = -1;
					int startInd = -1;
					int endInd = -1;
					{
						// Lower-bound search for the first entry with time >= start; each such hit
						// is recorded and the search continues to the left. Example: times
						// [10,20,30] and start 15 give startInd 1.
						int l = 0;
						int h = recordCount - 1;
						while (l <= h)
						{
							int mid = l + (h - l) / 2;
							timeFile.Position = mid * TimeIndexEntrySize;
							DateTime dt = RawDateTime.DeserializeFromStream(timeFile);
							curPos = RawInt.DeserializeFromStream(timeFile);

							if (TheStartTimeUTC.CompareTo(dt) <= 0)
							{
								startInd = mid;
								startPos = curPos;
								h = mid - 1;
							}
							else if (TheStartTimeUTC.CompareTo(dt) > 0)
							{
								l = mid + 1;
							}
							else // dt == TheStartTimeUTC
							{
								startInd = mid;
								startPos = curPos;
								break;
							}
						}
					}

					// No entry is at or after the start time.
					if (startPos == -1)
					{
						timeFile.Close();
						return noSnapshots;
					}

					// binary search for ending time
					{
						// Upper-bound search for the last entry with time <= end. Example: times
						// [10,20,30] and end 25 give endInd 1.
						int l = 0;
						int h = recordCount - 1;
						while (l <= h)
						{
							int mid = l + (h - l) / 2;
							timeFile.Position = mid * TimeIndexEntrySize;
							DateTime dt = RawDateTime.DeserializeFromStream(timeFile);
							curPos = RawInt.DeserializeFromStream(timeFile);

							if (TheEndTimeUTC.CompareTo(dt) < 0)
							{
								h = mid - 1;
							}
							else if (TheEndTimeUTC.CompareTo(dt) > 0)
							{
								endInd = mid;
								endPos = curPos;
								l = mid + 1;
							}
							else // if (TheEndTimeUTC.CompareTo(dt) == 0)
							{
								endInd = mid;
								endPos = curPos;
								break;
							}
						}
					}

					// endInd < startInd when the range falls between two records. Example:
					// [10,20,30] with start 12 and end 18 gives startInd 1 and endInd 0.
					if (endPos == -1 || endInd < startInd)
					{
						timeFile.Close();
						return noSnapshots;
					}

					// now we know the exact indices to sample
					int indexBracketSize = endInd - startInd + 1;
					int[] indices;
					if (SampleCount == indexBracketSize)
					{
						indices = new int[indexBracketSize];
						for (int i = 0; i < indexBracketSize; ++i)
							indices[i] = startInd + i;
					}
					else
					{
						indices = new int[SampleCount];
						// Example: a range of 10 records and SampleCount 4 give a step of 2.5 and
						// offsets 0, 2, 5, 7. A range of 2 and SampleCount 4 give 0, 0, 1, 1.
						double sampleStep = (double)indexBracketSize / (double)SampleCount;
						for (int i = 0; i < SampleCount; ++i)
							indices[i] = startInd + (int)Math.Floor(sampleStep * i);
					}

					ArrayList snapshots = new ArrayList();
					int last = -1;
					asmFile = File.Open(PrimaryAssemblyFile, FileMode.Open);
					for (int i = 0; i < indices.Length; ++i)
					{
						// Indices never decrease, so repeats are always adjacent. A repeat reuses
						// the previous object, so duplicates share one reference.
						if (indices[i] == last)
						{
							snapshots.Add(snapshots[snapshots.Count - 1]);
						}
						else
						{
							// found it
							timeFile.Position = indices[i] * TimeIndexEntrySize;
							RawDateTime.DeserializeFromStream(timeFile); //discard
							int offset = RawInt.DeserializeFromStream(timeFile);

							asmFile.Position = offset;
							snapshots.Add(CameraSnapshot.DeserializeFromStream(asmFile));

							last = indices[i];
						}
					}

					timeFile.Close();
					asmFile.Close();
					return (CameraSnapshot[])snapshots.ToArray(typeof(CameraSnapshot));
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.Low, "CameraSnapshot {0} GetSampledSnapshotRange : Exception : {1}", sourceAddress.ToString(), e.Message);
				}
				finally
				{
					if (timeFile != null) timeFile.Close();
					if (asmFile != null) asmFile.Close();
				}
			}

			return noSnapshots;
		}

		/// <summary>
		/// Start and end are the same, so only a record whose fetch time exactly equals TheTimeUTC
		/// is returned; otherwise the range is empty and the result is null.
		/// </summary>
		public CameraSnapshot GetSnapshotByTimeUTC(DateTime TheTimeUTC)
		{
			CameraSnapshot[] range = GetSnapshotRange(TheTimeUTC, TheTimeUTC);
			if (range.Length > 0)
				return range[0];
			return null;
		}

		/// <summary>
		/// Uses the same two searches but keeps the assembly offsets, then reads records one after
		/// another from startPos. This relies on assembly records being contiguous and in index
		/// order.
		/// </summary>
		public CameraSnapshot[] GetSnapshotRange(DateTime TheStartTimeUTC, DateTime TheEndTimeUTC)
		{
			CameraSnapshot[] noSnapshots = new CameraSnapshot[0];

			lock (this)
			{
				Stream stream = null;

				try
				{
					if (recordCount == 0)
						return noSnapshots;

					if (TheStartTimeUTC.CompareTo(TheEndTimeUTC) > 0)
						return noSnapshots;

					stream = File.Open(PrimaryTimeIndexFile, FileMode.Open);

					// binary search for start time
					int startPos = -1;
					int endPos = -1;
					int curPos = -1;
					{
						int l = 0;
						int h = recordCount - 1;
						while (l <= h)
						{
							int mid = l + (h - l) / 2;
							stream.Position = mid * TimeIndexEntrySize;
							DateTime dt = RawDateTime.DeserializeFromStream(stream);
							curPos = RawInt.DeserializeFromStream(stream);

							if (TheStartTimeUTC.CompareTo(dt) <= 0)
							{
								startPos = curPos;
								h = mid - 1;
							}
							else if (TheStartTimeUTC.CompareTo(dt) > 0)
							{
								l = mid + 1;
							}
							else // dt == TheStartTimeUTC
							{
								startPos = curPos;
								break;
							}
						}
					}

					if (startPos == -1)
					{
						stream.Close();
						return noSnapshots;
					}

					// binary search for ending time
					{
						int l = 0;
						int h = recordCount - 1;
						while (l <= h)
						{
							int mid = l + (h - l) / 2;
							stream.Position = mid * TimeIndexEntrySize;
							DateTime dt = RawDateTime.DeserializeFromStream(stream);
							curPos = RawInt.DeserializeFromStream(stream);

							if (TheEndTimeUTC.CompareTo(dt) < 0)
							{
								h = mid - 1;
							}
							else if (TheEndTimeUTC.CompareTo(dt) > 0)
							{
								endPos = curPos;
								l = mid + 1;
							}
							else // if (TheEndTimeUTC.CompareTo(dt) == 0)
							{
								endPos = curPos;
								break;
							}
						}
					}

					if (endPos == -1)
					{
						stream.Close();
						return noSnapshots;
					}

					stream.Close();

					stream = File.Open(PrimaryAssemblyFile, FileMode.Open);
					stream.Position = startPos;
					ArrayList snapshots = new ArrayList();
					// Continues while the next record starts at or before the last matching
					// record's offset. If no record lies inside the range, endPos is below
					// startPos and nothing is read.
					while(stream.Position <= endPos)
						snapshots.Add(CameraSnapshot.DeserializeFromStream(stream));
					stream.Close();

					return (CameraSnapshot[])snapshots.ToArray(typeof(CameraSnapshot));
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.Low, "CameraHistory {0} GetSnapshotRange : Exception : {1}", sourceAddress.ToString(), e.Message);
				}
				finally
				{
					if (stream != null)
						stream.Close();
				}
			}
		
			return noSnapshots;
		}

		/// <summary>
		/// Returns the id of the newest stored record, or -1 when the history is empty. The network
		/// fetch runs outside lock(this), so readers are not blocked while it waits.
		/// </summary>
		public int Update(int TheTimeout)
		{
			CheckLogClearFreq();
			CameraSnapshot snapshot = 
				CameraSnapshot.GetNewSnapshot(
				sourceAddress, TheTimeout,0);

			// A null image means any failure, including a rejected login; the second try sends the
			// Authorization header directly.
			if(snapshot.Image == null)
				snapshot = 
					CameraSnapshot.GetNewSnapshot(
					sourceAddress, TheTimeout,1);

			lock (this)
			{
				// Drops results that are not newer than the last commit: failures before the time
				// stamp (MinValue) and overlapping Update calls that finish out of order.
				if (snapshot.FetchTime.CompareTo(lastUpdateTime) <= 0)
					return recordCount - 1;

				lastUpdateTime = snapshot.FetchTime;

				CommitRecord(snapshot);
				return recordCount - 1;
			}
		}
		#endregion Public Methods
	}
}
