/*
 * Reads firmware packages stored as zip files in one archive directory and works out, for each, a
 * hardware type, a version string and a build. RefreshKnownArchives scans the directory for *.zip
 * files and builds one FirmwareArchive per file; the private constructor runs Init, which reads
 * only the identifying entries, and any file whose Init throws is skipped. The results go into a
 * shared hashtable: the key "all" holds the distinct version strings, and each build's ToString()
 * holds the archives of that build. The static directory and table are guarded by a lock on
 * typeof(FirmwareArchive). The image bytes are read only when LoadImage is called, and are then
 * cached per instance.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;
using GarroZo.Logging;

namespace GarroZo
{
	// -------------------------------------------------------------------------
	#region FirmwareArchiveException
	public class FirmwareArchiveException : ApplicationException
	{
		public FirmwareArchiveException(string TheMessage) : base(TheMessage) {}
	}
	#endregion

	// -------------------------------------------------------------------------
	#region FirmwareArchive
	public class FirmwareArchive
	{
		// ---------------------------------------------------------------------
		private static string archiveDirectory = "C:\\";
		public static string ArchiveDirectory
		{
			get
			{
				lock (typeof(FirmwareArchive))
				{
					return archiveDirectory;
				}
			}
			// A rejected value is ignored without an exception and the previous directory stays; a
			// null value is rejected too, because ParseArchiveDirectory returns "" rather than
			// null for it.
			set
			{
				if (ParseArchiveDirectory(value) == null)	// if archive directory is valid
				{
					lock (typeof(FirmwareArchive))
					{
						archiveDirectory = value;
					}
				}
			}
		}
		/// <summary>
		/// Returns null when the directory is accepted, otherwise a message; null input yields "",
		/// so callers that test for null treat it as invalid with an empty message.
		/// </summary>
		public static string ParseArchiveDirectory(string TheArchiveDirectoryString)
		{
			string message = null;
	
			if (TheArchiveDirectoryString == null)
				return "";

			// TEST THAT ARCHIVE DIRECTORY EXISTS
			if (!Util.IsDirectoryValid(TheArchiveDirectoryString))
				message = string.Format("Directory '{0}' does not exist.", TheArchiveDirectoryString);

			return message;
		}

		// ---------------------------------------------------------------------
		// stores in a hash which is flushed and rebuilt by RefreshKnownArchives()
		private static readonly Hashtable knownArchives = new Hashtable();
		public static Hashtable KnownArchives
		{
			get
			{
				lock(typeof(FirmwareArchive))
				{
					// Returns a shallow copy so callers can enumerate it outside the lock; the
					// ArrayList values in it are the same objects the table holds.
					return new Hashtable(knownArchives);
				}
			}
		}
		public static void RefreshKnownArchives()
		{
			try
			{
				// The whole clear-and-rebuild runs under the same lock the KnownArchives getter
				// takes, so a reader gets either the old table or the finished new one.
				lock (typeof(FirmwareArchive))
				{
					ArrayList list;
					// Clearing comes first, so if the directory cannot be listed the exception is
					// only logged and the table is left empty.
					knownArchives.Clear();
					DirectoryInfo archive = new DirectoryInfo(archiveDirectory);
					FileInfo[] files = archive.GetFiles("*.zip");
					foreach (FileInfo file in files)
					{
						FirmwareArchive fa;
						// An archive that Init cannot identify throws here and is dropped from the
						// table without being logged.
						try
						{
							fa = new FirmwareArchive(archiveDirectory + "\\" + file.Name);
						}
						catch
						{
							fa = null;
						}
						if (fa != null)
						{
							// add this firmware archive version
							if (knownArchives.ContainsKey("all"))
							{
								list = (ArrayList)knownArchives["all"];
								if (!list.Contains(fa.version))
								{
									list.Add(fa.version);
									list.Sort(new FirmwareVersionReverseComparer());
								}
							}
							else
							{
								list = new ArrayList();
								list.Add(fa.version);
								knownArchives["all"] = list;
							}

							// add the firmware archive
							if (knownArchives.ContainsKey(fa.build.ToString()))
							{
								list = (ArrayList)knownArchives[fa.build.ToString()];
								list.Add(fa);
								list.Sort(new FirmwareArchiveVersionReverseComparer());
							}
							else
							{
								list = new ArrayList();
								list.Add(fa);
								knownArchives[fa.build.ToString()] = list;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Low, "RefreshKnownArchives Exception : {0}", ex.ToString());
			}
		}

		// ---------------------------------------------------------------------
		private readonly string filename;	// this is also the Firmware Id
		private string buildStr;
		private FirmwareBuild build;
		private byte[] image;
		private bool tagged;
		private string version;

		// ---------------------------------------------------------------------
		private FirmwareArchive(string TheFilename)
		{
			filename = TheFilename;
			image = null;
			Init();
		}

		// ---------------------------------------------------------------------
		public string Filename
		{
			get { return filename; }
		}
		public string BuildStr
		{
			get { return buildStr; }
		}
		public FirmwareBuild Build
		{
			get { return build; }
		}
		public string Version
		{
			get { return version; }
		}
		public byte[] Image
		{
			get { return image; }
		}
		public bool Tagged
		{
			get { return tagged; }
		}

		// ---------------------------------------------------------------------
		private void Init()
		{
			ZipInputStream zis = null;
			ZipInputStream zis2 = null;

			HardwareType type = HardwareType.UNKNOWN;
			buildStr = string.Empty;

			try
			{
				zis = new ZipInputStream(File.OpenRead(filename));
				ZipEntry entry;

				// PROCESS THE ARCHIVE

				string fileName = string.Empty;

				// Tests run in order and the first hit ends the scan, so a name holding both
				// "firmware.img" and ".bb" counts as EM. fileName keeps the lowercased name of the
				// matching entry, which the OWL and NANO branches use below to choose the build.
				while ((entry = zis.GetNextEntry()) != null)
				{
					// CHANGE ALL STRINGS TO LOWER CASE FOR THE BUILD TAG
					fileName = entry.Name.ToLower();

					// GET FIRMWARE TYPE FOR VERSION IDENTIFICATION LATER
					if (fileName.Contains("firmware.img"))
					{
						type = HardwareType.EM;
						break;
					}
					else if (fileName.Contains("webdata") && fileName.Contains(".bn2"))
					{
						type = HardwareType.EM2;
						break;
					}
					else if (fileName.Contains("firmware.pkg"))
					{
						type = HardwareType.OWL;
						break;
					}
					else if (fileName.Contains("image.bin"))
					{
						type = HardwareType.FENTETOR;
						break;
					}
					else if (fileName.Contains(".bb"))
					{
						type = HardwareType.NANO;
						break;
					}
				}

				// RETRIEVE THE TAG CHUNK
				byte[] header = new byte[1024];
				int headLen = 0;
				// The tag chunk is the start of the matched entry. Every type reads it, though
				// only FENTETOR parses it.
				while (headLen != 1024)
				{
					int bytes = zis.Read(header, headLen, 1024 - headLen);
					if (bytes <= 0)
						break;
					headLen += bytes;
				}
				zis.Close();

				// Any matching entry shorter than 1024 bytes makes the archive rejected, whatever
				// its type.
				if (headLen != 1024)
				{
					throw new FirmwareArchiveException(string.Format("Failed to read tag chunk from firmware archive {0}", filename));
				}

				// PARSE IT

				if (type == HardwareType.FENTETOR)
				{
					if (!tagged)
					{
						string headerText = "";
						headerText = new ASCIIEncoding().GetString(header);
						Match match = Regex.Match(headerText, @"@@@(\d\.\d\d+?\S{0,})@@@(\S.+)@@@");
						if (match.Success)
						{
							// VERSION : @@@(\d\.\d\d(.\d){0,2})
							version = match.Groups[1].Value;

							// BUILD : @@@(\d\.\d(_)\d{3}_)(.+)
							buildStr = match.Groups[2].Value;

							// SUBSTRING AFTER THE FIRST UNDERSCORE
							int startOfBuild = match.Groups[2].Value.IndexOf('_') + 1;
							buildStr = match.Groups[2].Value.Substring(startOfBuild, match.Groups[2].Value.Length - startOfBuild);

							// THE BUILD NAMED AFTER THE THREE DIGITS, WHEN IT IS ONE WE KNOW
							Match buildMatch = Regex.Match(buildStr, @"^\d{3}_(.+)$");
							// Enum.IsDefined is case sensitive; a name that is not exactly a
							// FirmwareBuild member leaves build unassigned, without an error.
							if (buildMatch.Success && Enum.IsDefined(typeof(FirmwareBuild), buildMatch.Groups[1].Value))
								build = (FirmwareBuild)Enum.Parse(typeof(FirmwareBuild), buildMatch.Groups[1].Value);
						}
						else
							throw new FirmwareArchiveException(string.Format("Could not determine firmware version of {0}.", filename));
					}
				}
				else if (type == HardwareType.EM)
				{
					// The original-case entry name is matched here with IgnoreCase. For
					// firmware.img.em8_ab_cd.3.05, group 1 is 8, group 2 is ab, group 3 is _cd and
					// groups 4 and 5 are 3 and 05, giving version 3.05 and buildStr EM8/AB-CD.
					Match match = Regex.Match
						(
							entry.Name,
							@"firmware\.img\.em(8|40)_([A-Za-z]{1,3})(.+)\.(\d)\.(\d\d)",
							RegexOptions.IgnoreCase
						);
					if (!match.Success)
						throw new FirmwareArchiveException(string.Format("Could not determine EM firmware type of {0}.", filename));

					version = match.Groups[4].Value + "." + match.Groups[5].Value;
					buildStr = string.Format
						(
							"EM{0}/{1}{2}",
							match.Groups[1].Value,
							match.Groups[2].Value,
							match.Groups[3].Value
						).ToUpper().Replace('_', '-');
					// EM40 is tested before EM8. A buildStr containing neither leaves build
					// unassigned.
					if (buildStr.Contains("EM40"))
						build = FirmwareBuild.EM40_ZALBEZO;
					else if (buildStr.Contains("EM8"))
						build = FirmwareBuild.EM8_ZALBEZO;
				}
				else if (type == HardwareType.EM2)
				{
					// For webdata.pg.bn2.17, group 1 is pg and groups 2 and 3 are 2 and 17, giving
					// version 2.17 and buildStr PG.
					Match match = Regex.Match
						(
							entry.Name,
							@"webdata\.([A-Za-z]{1,3})\.bn(\d)\.(\d+)",
							RegexOptions.IgnoreCase
						);
					if (!match.Success)
						throw new FirmwareArchiveException(string.Format("Could not determine EM firmware type of {0}.", filename));
					version = match.Groups[2].Value + "." + match.Groups[3].Value;
					buildStr = match.Groups[1].Value.ToUpper();
					// The first code found as a substring wins, in this order, so a three-letter
					// code containing an earlier two-letter code takes that build. Any other code
					// gives EM2_UNKNOWN.
					if (buildStr.ToLower().Contains("pg"))
						build = FirmwareBuild.EM2_PG;
					else if (buildStr.ToLower().Contains("pm"))
						build = FirmwareBuild.EM2_PM;
					else if (buildStr.ToLower().Contains("od"))
						build = FirmwareBuild.EM2_OD;
					else if (buildStr.ToLower().Contains("it"))
						build = FirmwareBuild.EM2_IT;
					else if (buildStr.ToLower().Contains("hm"))
						build = FirmwareBuild.EM2_HM;
					else if (buildStr.ToLower().Contains("dps"))
						build = FirmwareBuild.EM2_DPS;
					else if (buildStr.ToLower().Contains("dm"))
						build = FirmwareBuild.EM2_DM;
					else if (buildStr.ToLower().Contains("cpi"))
						build = FirmwareBuild.EM2_CPI;
					else if (buildStr.ToLower().Contains("gm"))
						build = FirmwareBuild.EM2_GM;
					else
						build = FirmwareBuild.EM2_UNKNOWN;
				}
				else if (type == HardwareType.OWL)
				{
					// OWL PROCESSING... Version, Build in readme.txt
					zis2 = new ZipInputStream(File.OpenRead(filename));
					// The first stream has already been read and closed, so the archive is opened
					// again to find readme.txt, which may sit anywhere in the archive.
					while ((entry = zis2.GetNextEntry()) != null)
					{
						string name = entry.Name.ToLower();
						if (name.Contains("readme.txt"))
							break;
					}
					byte[] data = new byte[entry.Size];
					int len = 0;
					// Read can return fewer bytes than asked for, so reading repeats until the
					// entry's full size is in or the stream ends.
					while (len < data.Length)
					{
						int bytes = zis2.Read(data, len, data.Length - len);
						if (bytes <= 0)
							break;
						len += bytes;
					}
					if (len != (int)entry.Size)
					{
						throw new IOException(string.Format("Failed to read data from file \"{0}\"", entry.Name));
					}
					zis2.Close();
					string readmeText = "";
					readmeText = new ASCIIEncoding().GetString(data);
					Match match = Regex.Match(readmeText, @"Version\s+(\d)\.(\d+)\.(\d+)", RegexOptions.IgnoreCase);
					if (match.Success)
					{
						// Each part goes through an int, so leading zeros drop out: Version 1.02.3
						// in the readme gives version 1.2.3.
						int m1 = Convert.ToInt32(match.Groups[1].Value);
						int m2 = Convert.ToInt32(match.Groups[2].Value);
						int m3 = Convert.ToInt32(match.Groups[3].Value);
						version = m1 + "." + m2 + "." + m3;
					}
					else
					{
						throw new System.FormatException("Could not determine OWL firmware type of \"" + filename + "\".");
					}

					// The build comes from the name of the firmware.pkg entry that set the type,
					// not from the readme; the first keyword found, in this order, wins, and none
					// gives OWL_UNKNOWN.
					if (fileName.Contains("itw"))
					{
						buildStr = "itw";
						build = FirmwareBuild.OWL_ITW;
					}
					else if (fileName.Contains("zalbezo"))
					{
						buildStr = "zalbezo";
						build = FirmwareBuild.OWL_ZALBEZO;
					}
					else if (fileName.Contains("nmr"))
					{
						buildStr = "nmr";
						build = FirmwareBuild.OWL_NMR;
					}
					else if (fileName.Contains("ods"))
					{
						buildStr = "ods";
						build = FirmwareBuild.OWL_ODS;
					}
					else if (fileName.Contains("pgep"))
					{
						buildStr = "pgep";
						build = FirmwareBuild.OWL_PGEP;
					}
					else if (fileName.Contains("swift"))
					{
						buildStr = "swift";
						build = FirmwareBuild.OWL_SWIFTBASE;
					}
					else if (fileName.Contains("dalneto"))
					{
						buildStr = "dalneto";
						build = FirmwareBuild.OWL_DALNETO;
					}
					else if (fileName.Contains("blackbox"))
					{
						buildStr = "blackbox";
						build = FirmwareBuild.OWL_BLACKBOX;
					}
					else if (fileName.Contains("dpps"))
					{
						buildStr = "dpps";
						build = FirmwareBuild.OWL_DPPS;
					}
					else
					{
						buildStr = "unknown";
						build = FirmwareBuild.OWL_UNKNOWN;
					}
				}
				else if (type == HardwareType.NANO)
				{
					// NANO PROCESSING... Version, Build in readme.txt
					zis2 = new ZipInputStream(File.OpenRead(filename));
					// Reads the version from readme.txt exactly as the OWL branch does.
					while ((entry = zis2.GetNextEntry()) != null)
					{
						//create another string
						string name = entry.Name.ToLower();

						if (name.Contains("readme.txt"))
							break;
					}

					//create data array to read in zip entry of size in bytes
					byte[] data = new byte[entry.Size];

					//read in zip data
					int len = 0;
					while (len < data.Length)
					{
						int bytes = zis2.Read(data, len, data.Length - len);
						if (bytes <= 0)
							break;
						len += bytes;
					}

					//if < zip entry size throw error
					if (len != (int)entry.Size)
					{
						throw new IOException(string.Format("Failed to read data from file \"{0}\"", entry.Name));
					}

					//done with zp file
					zis2.Close();

					//create another string
					string readmeText = "";

					//get string of read in data
					readmeText = new ASCIIEncoding().GetString(data);

					//parse string for version data in readme.txt
					Match match = Regex.Match(readmeText, @"Version\s+(\d)\.(\d+)\.(\d+)", RegexOptions.IgnoreCase);

					//if success then concatentate data together of format 0.0.0
					if (match.Success)
					{
						int m1 = Convert.ToInt32(match.Groups[1].Value);
						int m2 = Convert.ToInt32(match.Groups[2].Value);
						int m3 = Convert.ToInt32(match.Groups[3].Value);
						version = m1 + "." + m2 + "." + m3;
					}
					else
					{
						throw new System.FormatException("Could not determine OWL firmware type of \"" + filename + "\".");
					}

					// The product keyword picks buildStr, then the board size picks the build:
					// bb015 is tested before bb1. For example, an entry named firmware.bb100_itw
					// gives itw and NANO_ITW100.
					if (fileName.Contains("itw"))
					{
						buildStr = "itw";
						if (fileName.Contains("bb015"))
						{
							build = FirmwareBuild.NANO_ITW15;
						}
						else if (fileName.Contains("bb1"))
						{
							build = FirmwareBuild.NANO_ITW100;
						}
						else
						{
							build = FirmwareBuild.NANO_UNKNOWN;
						}
					}
					else if (fileName.Contains("zalbezo"))
					{
						buildStr = "zalbezo";
						if (fileName.Contains("bb015"))
						{
							build = FirmwareBuild.NANO_ZALBEZO15;
						}
						else if (fileName.Contains("bb1"))
						{
							build = FirmwareBuild.NANO_ZALBEZO100;
						}
						else
						{
							build = FirmwareBuild.NANO_UNKNOWN;
						}
					}
					else if (fileName.Contains("swiftbase"))
					{
						buildStr = "swiftbase";
						if (fileName.Contains("bb015"))
						{
							build = FirmwareBuild.NANO_SWIFTBASE15;
						}
						else if (fileName.Contains("bb1"))
						{
							build = FirmwareBuild.NANO_SWIFTBASE100;
						}
						else
						{
							build = FirmwareBuild.NANO_UNKNOWN;
						}
					}
					else if (fileName.Contains("jalrevia"))
					{
						buildStr = "jalrevia";
						if (fileName.Contains("bb015"))
						{
							build = FirmwareBuild.NANO_JALREVIA15;
						}
						else if (fileName.Contains("bb1"))
						{
							build = FirmwareBuild.NANO_JALREVIA100;
						}
						else
						{
							build = FirmwareBuild.NANO_UNKNOWN;
						}
					}
					else
					{
						buildStr = "unknown";
						build = FirmwareBuild.NANO_UNKNOWN;
					}
				}
				else
				{
					// Reached when no entry matched a type pattern during the first scan.
					throw new FirmwareArchiveException(string.Format("Unabled to identify build from firmware archive {0}", filename));
				}
			}
			finally
			{
				// Closes whichever streams are still open when an exception leaves the parse
				// early.
				if (zis != null)
					zis.Close();
				if (zis2 != null)
					zis2.Close();
			}
		}

		// ---------------------------------------------------------------------
		public void LoadImage()
		{
			lock (filename)
			{
				if (image != null)
					return;

				ZipInputStream zis = null;
				try
				{
					// The file is checked again because it may have been removed from the archive
					// directory since RefreshKnownArchives identified it.
					if (!File.Exists(filename))
						throw new FirmwareArchiveException(string.Format("Firmware archive {0} no longer exists", filename));

					// PROCESS THE ARCHIVE

					zis = new ZipInputStream(File.OpenRead(filename));
					ZipEntry entry;
					while ((entry = zis.GetNextEntry()) != null)
					{
						// Unlike Init, these names are matched case-sensitively and image.bin must
						// be the whole entry name. An EM2 archive therefore needs its own entry
						// containing firmware.em2. besides the webdata entry that identified it.
						if ((entry.Name == "image.bin") ||
							(entry.Name.Contains("firmware.img")) ||
							(entry.Name.Contains("firmware.pkg")) ||
							(entry.Name.Contains("firmware.em2.")) ||
							(entry.Name.Contains("firmware.bb")))
							break;
					}
					if (entry == null)
						throw new FirmwareArchiveException(string.Format("No firmware image found in firmware archive {0}", filename));
					// Convert.ToInt32 throws OverflowException for an entry larger than
					// int.MaxValue bytes, so such an image is never loaded.
					int fwSize = Convert.ToInt32(entry.Size);
					byte[] data = new byte[fwSize];

					// RETRIEVE THE FIRMWARE IMAGE
					int len = 0;
					while (len != fwSize)
					{
						int bytes = zis.Read(data, len, fwSize - len);
						if (bytes <= 0)
							break;
						len += bytes;
					}
					zis.Close();

					if (len != fwSize)
					{
						throw new FirmwareArchiveException(string.Format("Failed to read complete image from firmware archive {0}", filename));
					}
					// Kept only once complete, so a failed read is tried again on the next call.
					image = data;
				}
				finally
				{
					if (zis != null)
						zis.Close();
				}
			}
		}
	}
	#endregion
}
