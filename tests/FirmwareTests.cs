/*
 * Checks the firmware update flow. A folder of zip archives is scanned into FirmwareArchive
 * entries grouped by build, and the firmware page schedules versions for each unit. Uploads go
 * over FTP to a local server on port 21, and each unit's ClimateFirmware moves through states such
 * as Ready, UpdateFail, Restart and RestartFail as it is identified, retried and probed. Unit
 * bundles an HTTP device server with its ClimateAddr. Expire sets private timer fields to
 * DateTime.MinValue through reflection, so retry, restart and probe steps run at once. The archive
 * folder, UpdateConnections, the event log and port 21 are shared, so tests reset them or stop
 * their FTP servers in finally.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarroZo;
using ICSharpCode.SharpZipLib.Zip;
using Peers;
using Xunit;

namespace Tests
{
	public class FirmwareTests
	{
		/// <summary>
		/// SetVersion changes the version attribute, 3.2.1, to fake a unit that comes back with new
		/// firmware.
		/// </summary>
		const string FentetorXml = "<server host='lab-unit' address='127.0.0.1' name='Lab unit' version='3.2.1' pversion='2' mac-address='00:11:22:33:44:55' company='Example' console-id='mx' tempunit='C' buzzer='0'><devices><device id='D1' name='Rack 1' type='climate' available='1' index='0'><field key='TempC' value='21.5' niceName='Temperature (C)' min='-20' max='50' type='2'/></device></devices><alarms/></server>";
		/// <summary>
		/// The text version='2.4.0' occurs inside both owl-version and product-version, so one
		/// Replace in SetVersion changes both attributes.
		/// </summary>
		const string OwlXml = "<server owl-version='2.4.0' host='owl-unit' address='127.0.0.1' name='Owl unit' pversion='1' product-version='2.4.0' mac-address='00:11:22:33:44:66' company='Example' console-id='owl' tempunit='C'><devices><device id='D1' name='Room' type='climate' available='1' index='0'><field key='TempC' value='22.0' niceName='Temperature (C)' min='-20' max='50' type='2' order='0'/></device></devices><alarms/></server>";
		/// <summary>
		/// The tests assert that the scan reads version 3.30 and build string 123_RSM_ZALBEZO from
		/// the text at the start of this image.
		/// </summary>
		static readonly byte[] FentetorImage = Image("@@@3.30@@@1.0_123_RSM_ZALBEZO@@@", 4000);
		/// <summary>
		/// This image has no text at its start; the archive's readme supplies its version.
		/// </summary>
		static readonly byte[] OwlImage = Image("", 5000);

		static string NewFolder()
		{
			string folder = Path.Combine(ConsoleHost.Home, "fw-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		static byte[] Image(string tag, int length)
		{
			var image = new byte[length];
			// Bytes 1024 onward follow i*7 truncated to a byte, so the images are not uniform and
			// a damaged upload shows up in a byte comparison.
			for (int i = 1024; i < length; i++)
				image[i] = (byte)(i * 7);
			Encoding.ASCII.GetBytes(tag).CopyTo(image, 0);
			return image;
		}

		/// <summary>
		/// Arguments come in name and byte array pairs, one zip entry per pair; disposing the
		/// stream finishes the archive and closes the file.
		/// </summary>
		static void Zip(string path, params object[] namesAndBytes)
		{
			using (var zip = new ZipOutputStream(File.Create(path)))
				for (int i = 0; i < namesAndBytes.Length; i += 2)
				{
					var bytes = (byte[])namesAndBytes[i + 1];
					zip.PutNextEntry(new ZipEntry((string)namesAndBytes[i]));
					zip.Write(bytes, 0, bytes.Length);
				}
		}

		// The archive folder as a user sets it on the config page: a Fentetor 3.30 and an Owl 2.5.0.
		static string SetArchiveFolder()
		{
			string folder = NewFolder();
			Zip(Path.Combine(folder, "fentetor-3.30.zip"), "image.bin", FentetorImage);
			Zip(Path.Combine(folder, "owl-2.5.0.zip"), "firmware.pkg", OwlImage, "readme.txt", Encoding.ASCII.GetBytes("Owl firmware\r\nVersion 2.5.0\r\n"));
			// Posting fwDir makes this folder the archive directory, and posting fwUpdateCnxs sets
			// the connection count to 5.
			ConsoleHost.Render(new WebpageConfig(), "methodPost", "", "fwUpdateCnxs", "5", "fwDir", folder);
			return folder;
		}

		// Moves the firmware's timers (retry wait, restart timeout, probe period) to their end.
		static void Expire(ClimateFirmware firmware, params string[] fields)
		{
			// Fields are found by their private names, so renaming them breaks these tests.
			// DateTime.MinValue makes any check for elapsed time pass.
			foreach (string field in fields)
				typeof(ClimateFirmware).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(firmware, DateTime.MinValue);
		}

		static void WaitFor(Func<bool> condition, Func<object> state)
		{
			// The condition is polled every 50 ms for up to 30 seconds; on timeout, state() tells
			// what the code was doing.
			DateTime end = DateTime.UtcNow.AddSeconds(30);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < end, "timed out in " + state());
				Thread.Sleep(50);
			}
		}

		// The console's FTP client always goes to port 21: a listener of another process there
		// would take the uploads, so the stand-in starts once there is none.
		static bool Port21Free()
		{
			// The port is bound briefly on loopback only, and Stop in finally releases it whether
			// or not Start succeeded.
			var probe = new TcpListener(IPAddress.Loopback, 21);
			try { probe.Start(); return true; }
			catch (SocketException) { return false; }
			finally { probe.Stop(); }
		}

		// An FTP service on port 21 for one session, whose greeting runs over two lines and past one read, and which
		// answers QUIT with quitReply; it ends once the console closes the connection.
		static Task FtpSession(string quitReply)
		{
			var listener = new TcpListener(IPAddress.Loopback, 21);
			// The listener starts before the task runs, so port 21 is already bound when
			// FtpSession returns and the console's connection cannot come too early.
			listener.Start();
			return Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					// The listener stops after the first connection, so only one session is
					// served.
					listener.Stop();
					var reader = new StreamReader(client.GetStream());
					var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
					// The reply opens with a 220- line and ends with a 220 line; the client must
					// read both before it sends USER.
					writer.Write("220-Climate unit FTP service ready, firmware uploads are taken here\r\n220 ready\r\n");
					// USER, PASS and QUIT get their own replies and every other command gets 200.
					// The loop ends when ReadLine returns null, which happens when the console
					// closes the connection.
					for (string line; (line = reader.ReadLine()) != null; )
						writer.Write(line.StartsWith("USER") ? "331 password please\r\n" : line.StartsWith("PASS") ? "230 logged in\r\n" : line.StartsWith("QUIT") ? quitReply : "200 ok\r\n");
				}
			});
		}

		static DeviceFtp StartFtp(string folder)
		{
			WaitFor(Port21Free, () => "port 21 held by another process");
			return DeviceFtp.Start(folder, 21);
		}

		static string Page(params string[] keysAndValues)
		{
			return ConsoleHost.Render(new WebpageFirmware(), keysAndValues);
		}

		static string Events()
		{
			// Disposing the writer also closes the stream, but MemoryStream.ToArray still works on
			// a closed stream.
			var stream = new MemoryStream();
			using (var writer = new StreamWriter(stream))
				Event.StreamRecords(writer);
			return Encoding.UTF8.GetString(stream.ToArray());
		}

		/// <summary>A device stand-in (HTTP) and its server entry, polled and identified as the refresh loop does.</summary>
		sealed class Unit : IDisposable
		{
			public readonly string Folder = NewFolder();
			public DeviceHttp Http;
			public readonly ClimateAddr Addr;
			public ClimateFirmware Firmware { get { return Addr.Firmware; } }

			public Unit(string xml)
			{
				File.WriteAllText(Path.Combine(Folder, "data.xml"), xml);
				Http = DeviceHttp.Start(Folder, 0);
				// The name includes the port so that every unit has its own name, which Row uses
				// to find the unit's table row.
				Addr = ClimateAddr.AddClimateAddr("127.0.0.1", TypeOfAddress.HTTP, Http.Port, "Firmware unit " + Http.Port, null, null, "False", 0, 0);
				Identify();
			}

			public void Identify()
			{
				// A fresh poll comes first: in the credentials test, Identify alone kept
				// CredentialFailed, while Identify after a new snapshot reached Ready.
				Addr.Xml.Update(5);
				Firmware.Identify();
			}

			public void SetVersion(string from, string to)
			{
				string path = Path.Combine(Folder, "data.xml");
				File.WriteAllText(path, File.ReadAllText(path).Replace("version='" + from + "'", "version='" + to + "'"));
			}

			public string Row(string page)
			{
				// The row runs from the unit's name cell to the next </tr>.
				int start = page.IndexOf(">" + Addr.Name + "<");
				return page.Substring(start, page.IndexOf("</tr>", start) - start);
			}

			public void Dispose()
			{
				// The server entry is removed before the HTTP server stops.
				ClimateAddr.RemoveClimateAddr(Addr);
				Http.Stop();
			}
		}

		[Fact]
		public void ArchiveFolderIsScannedAndKnownByVersionAndBuild()
		{
			string folder = SetArchiveFolder();
			Assert.Equal(folder, FirmwareArchive.ArchiveDirectory);
			Hashtable known = FirmwareArchive.KnownArchives;
			// The all list holds every version found, across builds.
			Assert.Equal(new[] { "2.5.0", "3.30" }, ((ArrayList)known["all"]).Cast<string>().OrderBy(v => v));
			FirmwareArchive fentetor = (FirmwareArchive)((ArrayList)known["RSM_ZALBEZO"])[0];
			// An image named firmware.pkg is listed under OWL_UNKNOWN.
			FirmwareArchive owl = (FirmwareArchive)((ArrayList)known["OWL_UNKNOWN"])[0];
			Assert.Equal("3.30", fentetor.Version);
			Assert.Equal("123_RSM_ZALBEZO", fentetor.BuildStr);
			Assert.Equal(FirmwareBuild.RSM_ZALBEZO, fentetor.Build);
			Assert.Equal("2.5.0", owl.Version);
			owl.LoadImage();
			Assert.Equal(OwlImage, owl.Image);
		}

		[Fact]
		public void ArchivesThatAreNotFirmwareAreSkippedAndBuildsComeFromTheImageName()
		{
			string folder = NewFolder();
			// Of these archives only itw.zip is kept. The tiny tagged image, the archive without
			// an image, the readme without a version and the untagged image are all skipped.
			Zip(Path.Combine(folder, "short.zip"), "image.bin", Encoding.ASCII.GetBytes("@@@3.40@@@1.0_1_X@@@"));
			Zip(Path.Combine(folder, "notes.zip"), "notes.txt", new byte[2000]);
			Zip(Path.Combine(folder, "no-version.zip"), "firmware.pkg", OwlImage, "readme.txt", Encoding.ASCII.GetBytes("no version here"));
			Zip(Path.Combine(folder, "itw.zip"), "itw-firmware.pkg", OwlImage, "readme.txt", Encoding.ASCII.GetBytes("Version 1.02.3"));
			Zip(Path.Combine(folder, "untagged.zip"), "image.bin", new byte[2000]);
			FirmwareArchive.ArchiveDirectory = folder;
			FirmwareArchive.RefreshKnownArchives();
			Hashtable known = FirmwareArchive.KnownArchives;
			Assert.Equal(new[] { "OWL_ITW", "all" }, known.Keys.Cast<string>().OrderBy(k => k, StringComparer.Ordinal));
			// The readme's Version 1.02.3 is listed as 1.2.3.
			Assert.Equal("1.2.3", ((FirmwareArchive)((ArrayList)known["OWL_ITW"])[0]).Version);
			Assert.Equal(new[] { "1.2.3" }, ((ArrayList)known["all"]).Cast<string>());

			// A folder that does not exist is refused and the previous one stays.
			Assert.NotNull(FirmwareArchive.ParseArchiveDirectory(folder + "-missing"));
			FirmwareArchive.ArchiveDirectory = folder + "-missing";
			Assert.Equal(folder, FirmwareArchive.ArchiveDirectory);

			// An image in a subfolder, and an archive cut off half way: loading the image fails, every time.
			string other = NewFolder();
			// Both archives are still listed under RSM_ZALBEZO.
			Zip(Path.Combine(other, "folder.zip"), "fw/image.bin", FentetorImage);
			Zip(Path.Combine(other, "cut.zip"), "image.bin", FentetorImage);
			byte[] cut = File.ReadAllBytes(Path.Combine(other, "cut.zip"));
			File.WriteAllBytes(Path.Combine(other, "cut.zip"), cut.Take(cut.Length / 2).ToArray());
			FirmwareArchive.ArchiveDirectory = other;
			FirmwareArchive.RefreshKnownArchives();
			// Sorting by file name puts cut.zip first and folder.zip second.
			var archives = ((ArrayList)FirmwareArchive.KnownArchives["RSM_ZALBEZO"]).Cast<FirmwareArchive>().OrderBy(a => a.Filename).ToArray();
			Assert.Throws<FirmwareArchiveException>(() => archives[1].LoadImage());
			// The cut archive fails on every attempt, not only on the first.
			Assert.ThrowsAny<Exception>(() => archives[0].LoadImage());
			Assert.ThrowsAny<Exception>(() => archives[0].LoadImage());
		}

		[Fact]
		public void FirmwarePageUpdatesTheDevicesOverFtpAndFollowsThem()
		{
			string ftpFolder = NewFolder();
			DeviceFtp ftp = StartFtp(ftpFolder);
			SetArchiveFolder();
			using (var fentetor = new Unit(FentetorXml))
			using (var owl = new Unit(OwlXml))
			try
			{
				Assert.Contains("Ready<br>v3.2.1 Lab unit", fentetor.Row(Page()));
				Assert.Contains("<option value='2.5.0' >v2.5.0", owl.Row(Page()));
				Assert.Contains("<option value='3.30'>v3.30</option>", Page());

				// Only realm 0 schedules updates, as only it has the Update button.
				Page("methodPost", "", "Realm", "1", "fwSelAll", "3.30");
				Page("methodPost", "", "Realm", "1", "fwSelAll", "null", "fwSel" + owl.Addr.Id, "2.5.0");
				Assert.False(fentetor.Firmware.UpdateScheduled || owl.Firmware.UpdateScheduled);

				// "All" schedules 3.30 where an archive has it: the Fentetor only; the Owl gets 2.5.0 by itself.
				Page("methodPost", "", "fwSelAll", "3.30");
				// fwSelAll set to null leaves the choice to each unit's own fwSel field.
				Page("methodPost", "", "fwSelAll", "null", "fwSel" + owl.Addr.Id, "2.5.0");
				Assert.Equal("3.30", fentetor.Firmware.ScheduledFirmwareArchive.Version);
				Assert.Equal("2.5.0", owl.Firmware.ScheduledFirmwareArchive.Version);
				Assert.Equal(ClimateState.FirmwareEvent, owl.Addr.State);

				// One update connection: the second upload waits at 0% until the first is done.
				ClimateFirmware.UpdateConnections = 1;
				fentetor.Firmware.UpdateFirmware();
				WaitFor(() => fentetor.Firmware.FirmwareUpdateProgress == 100, () => fentetor.Firmware.State);
				owl.Firmware.UpdateFirmware();
				Thread.Sleep(1000);
				Assert.Contains("Update in progress<br>v3.2.1", fentetor.Row(Page()));
				// While the Owl unit waits for the connection, its row still shows 0% complete.
				Assert.Contains("0.00% Complete<br>Updating to v2.5.0", owl.Row(Page()));
				WaitFor(() => owl.Firmware.State == ClimateFirmwareState.Restart, () => owl.Firmware.State);
				Assert.Equal(ClimateFirmwareState.Restart, fentetor.Firmware.State);
				Assert.Equal(100, owl.Firmware.FirmwareUpdateProgress);
				// Each image arrives in the FTP folder under its entry name in the zip.
				Assert.Equal(FentetorImage, File.ReadAllBytes(Path.Combine(ftpFolder, "image.bin")));
				Assert.Equal(OwlImage, File.ReadAllBytes(Path.Combine(ftpFolder, "firmware.pkg")));
				Assert.Contains("Restarting", owl.Row(Page()));

				// The devices come back with the new versions.
				fentetor.SetVersion("3.2.1", "3.30");
				owl.SetVersion("2.4.0", "2.5.0");
				foreach (Unit unit in new[] { fentetor, owl })
				{
					// Expiring lastProbe makes Restarting probe at once; the unit then reads the
					// new version, becomes Ready and drops its schedule.
					Expire(unit.Firmware, "lastProbe");
					unit.Firmware.Restarting();
					Assert.Equal(ClimateFirmwareState.Ready, unit.Firmware.State);
					Assert.False(unit.Firmware.UpdateScheduled);
				}
				// Right away, before the next poll: the pages read the version the unit now runs.
				Assert.Contains("Ready<br>v3.30 Lab unit", fentetor.Row(Page()));
				Assert.Contains("Ready<br>v2.5.0", owl.Row(Page()));
				// The Owl unit's build is shown as UNKNOWN with a ** mark.
				Assert.Contains("v2.5.0 UNKNOWN**", owl.Row(Page()));
				// A unit that already runs 2.5.0 is not scheduled for 2.5.0 again.
				Page("methodPost", "", "fwSelAll", "null", "fwSel" + owl.Addr.Id, "2.5.0");
				Assert.False(owl.Firmware.UpdateScheduled);
				string events = Events();
				Assert.Contains(owl.Addr + " : v2.5.0 uploaded, unit restarting", events);
				Assert.Contains(fentetor.Addr + " : update to v3.30 ended, unit runs v3.30", events);
			}
			finally
			{
				ClimateFirmware.UpdateConnections = ClimateFirmware.UpdateConnectionsDefault;
				ftp.Stop();
			}
		}

		[Fact]
		public void RefusedFtpLoginFailsTheUpdateWhichRetriesUntilStopped()
		{
			string ftpFolder = NewFolder();
			DeviceFtp ftp = StartFtp(ftpFolder);
			// While this file exists, the FTP server asks for these credentials, which the console
			// does not send, so its login is refused.
			string credentials = Path.Combine(ftpFolder, "credentials");
			File.WriteAllText(credentials, "fw:secret");
			SetArchiveFolder();
			using (var unit = new Unit(FentetorXml))
			try
			{
				Assert.Contains("Credentials do not match", unit.Row(Page()));
				// Identified again only with a new snapshot.
				File.Delete(credentials);
				// Without a new snapshot, Identify keeps the CredentialFailed state.
				unit.Firmware.Identify();
				Assert.Equal(ClimateFirmwareState.CredentialFailed, unit.Firmware.State);
				unit.Identify();
				Assert.Equal(ClimateFirmwareState.Ready, unit.Firmware.State);

				Page("methodPost", "", "fwSelAll", "null", "fwSel" + unit.Addr.Id, "3.30");
				// The file is back, so the upload's login fails and the update ends in UpdateFail.
				File.WriteAllText(credentials, "fw:secret");
				unit.Firmware.UpdateFirmware();
				WaitFor(() => unit.Firmware.State == ClimateFirmwareState.UpdateFail, () => unit.Firmware.State);
				Assert.Contains("Update Retry 0<br>Attempt in", unit.Row(Page()));
				Assert.Contains(unit.Addr + " : update to v3.30 failed : FTP login failed", Events());

				// While it waits to retry, a unit due for a poll comes first in the refresh loop.
				using (var other = new Unit(OwlXml))
				{
					// A refresh time of now means this unit is not due, so RefreshComparer sorts
					// the other unit first.
					typeof(ClimateAddr).GetProperty("LastRefreshTime").SetValue(unit.Addr, DateTime.UtcNow);
					var order = new ArrayList { unit.Addr, other.Addr };
					order.Sort((IComparer)Activator.CreateInstance(typeof(ClimateAddr).GetNestedType("RefreshComparer", BindingFlags.NonPublic)));
					Assert.Same(other.Addr, order[0]);
				}

				// No retry before the wait has passed; then one.
				unit.Firmware.UpdateFirmwareRetry();
				Assert.Equal(0, unit.Firmware.RetryAttempts);
				Expire(unit.Firmware, "retryTime");
				unit.Firmware.UpdateFirmwareRetry();
				Assert.Equal(1, unit.Firmware.RetryAttempts);
				WaitFor(() => unit.Firmware.State == ClimateFirmwareState.UpdateFail, () => unit.Firmware.State);

				// "Stop Retry" ends them at the next step, and the unit is identified again; only realm 0 has the button.
				Page("methodPost", "", "Realm", "1", "scheReset", "Stop Retry");
				Assert.False(unit.Firmware.ResetFlag);
				Page("methodPost", "", "scheReset", "Stop Retry");
				Assert.True(unit.Firmware.ResetFlag);
				// With ResetFlag set, the next retry step clears the schedule and moves the unit
				// to Waiting.
				unit.Firmware.UpdateFirmwareRetry();
				Assert.False(unit.Firmware.UpdateScheduled);
				Assert.Equal(ClimateFirmwareState.Waiting, unit.Firmware.State);
				// From Waiting, Identify alone reaches Ready once the login succeeds.
				File.Delete(credentials);
				unit.Firmware.Identify();
				Assert.Equal(ClimateFirmwareState.Ready, unit.Firmware.State);
			}
			finally
			{
				ftp.Stop();
			}
		}

		[Fact]
		public void StoppedDeviceIsUnreachableOrFailsItsRestartUntilItAnswers()
		{
			SetArchiveFolder();
			// With no listener on port 21, the row reports the firmware service as not reachable.
			WaitFor(Port21Free, () => "port 21 held by another process");
			using (var unit = new Unit(OwlXml))
			{
				// No FTP service: unreachable.
				Assert.Contains("Firmware service not reachable", unit.Row(Page()));

				// A service with a long greeting is logged in to, and its connection is closed though QUIT fails.
				Task session = FtpSession("500 not now\r\n");
				unit.Identify();
				Assert.Equal(ClimateFirmwareState.Ready, unit.Firmware.State);
				Assert.True(session.Wait(10000));

				string ftpFolder = NewFolder();
				DeviceFtp ftp = StartFtp(ftpFolder);
				try
				{
					unit.Identify();
					unit.Firmware.ScheduleFirmwareUpdate("2.5.0");
					unit.Firmware.UpdateFirmware();
					WaitFor(() => unit.Firmware.State == ClimateFirmwareState.Restart, () => unit.Firmware.State);
				}
				finally
				{
					ftp.Stop();
				}

				// The device does not come back within the restart time.
				unit.Http.Stop();
				// Both the probe and the restart timeouts are expired, so Restarting gives up with
				// RestartFail.
				Expire(unit.Firmware, "lastProbe", "restartTime");
				unit.Firmware.Restarting();
				Assert.Equal(ClimateFirmwareState.RestartFail, unit.Firmware.State);
				Assert.Contains("Restart failed", unit.Row(Page()));
				Expire(unit.Firmware, "lastProbe");
				// While the unit is still down, IdentifyRestartFail keeps RestartFail.
				unit.Firmware.IdentifyRestartFail();
				Assert.Equal(ClimateFirmwareState.RestartFail, unit.Firmware.State);

				// Once it answers, the update ends with the version it runs.
				unit.Http = DeviceHttp.Start(unit.Folder, unit.Addr.WebPort);
				Expire(unit.Firmware, "lastProbe");
				unit.Firmware.IdentifyRestartFail();
				Assert.Equal(ClimateFirmwareState.Ready, unit.Firmware.State);
				// The data.xml was never changed, so the update ends reporting the 2.4.0 the unit
				// still runs.
				Assert.Equal("2.4.0", unit.Firmware.Version);
				Assert.Contains(unit.Addr + " : update to v2.5.0 ended, unit runs v2.4.0", Events());
			}
		}
	}
}
