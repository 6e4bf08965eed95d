/*
 * Checks how the console polls climate units over HTTP and how it stores, shows and archives what
 * it reads. Device starts a local HTTP server that serves files from a folder of its own, and
 * AddServer registers it through the Servers page form. Xml.Update or
 * ServerSnapshot.GetNewSnapshot then polls it, and Stored reads the newest snapshot by id. The
 * Fentetor template describes a unit with a camera and a min/max alarm; the Owl template takes its
 * console-id and temperature key through string.Format. Each test stops its device servers in
 * finally, and the last tests reach private members by reflection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using GarroZo;
using GarroZo.ClimateXml;
using GarroZo.DataLayer;
using Xunit;

namespace Tests
{
	public class PollingTests
	{
		const string Fentetor = "<server host='lab-unit' version='3.2.1'><cameras><camera url='http://127.0.0.1:1/cam.jpg' model='Cam'/></cameras><devices><device id='D1' name='Rack 1' type='climate' available='1' index='0'><field key='TempC' value='21.5' niceName='Temp' type='2'/><field key='Humidity' value='41' niceName='RH' type='2'/></device></devices><alarms><alarm device-id='D1' field='TempC' min='10' max='30' enabled='1'/></alarms></server>";
		/// <summary>
		/// {0} fills console-id and {1} fills the temperature key, which both the field and its
		/// alarm use.
		/// </summary>
		const string Owl = "<server owl-version='2.4.0' host='owl-unit' console-id='{0}' tempunit='C'><devices><device id='D1' name='Room' type='climate' available='1' index='0'><field key='{1}' value='22.0' niceName='Temp' type='2' order='0'/><field key='Humidity' value='45' niceName='RH' type='2' order='1'/></device></devices><alarms><alarm device-id='D1' field='{1}' alarmnum='1' limit='30' limtype='High' status='Clear' act='0 8'/></alarms></server>";

		// A device stand-in serving the given files from a fresh folder of its own.
		static Peers.DeviceHttp Device(params string[] namesAndTexts)
		{
			// A fresh name for each call keeps every device's files apart.
			string folder = Path.Combine(ConsoleHost.Home, "device-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// Arguments come as name and text pairs; with none the folder stays empty, so every
			// request finds nothing.
			for (int i = 0; i + 1 < namesAndTexts.Length; i += 2)
				File.WriteAllText(Path.Combine(folder, namesAndTexts[i]), namesAndTexts[i + 1]);
			return Peers.DeviceHttp.Start(folder, 0);
		}

		// Adds 127.0.0.1:port on the servers page, as its form posts it.
		static ClimateAddr AddServer(int port, string description, string user = "", string password = "", string name = "127.0.0.1")
		{
			ConsoleHost.Render(new WebpageServers(), "methodPost", "", "addName", name, "addType", "HTTP", "addPort", port.ToString(), "addUser", user, "addPass", password, "addDesc", description);
			// SingleOrDefault returns null when the page did not add the server.
			return ClimateAddr.ClimateAddrs.SingleOrDefault(a => a.WebPort == port);
		}

		static string Details(ClimateAddr addr, params string[] parms)
		{
			return ConsoleHost.Render(new WebpageServerDetails(), new[] { "serverId", addr.Id.ToString() }.Concat(parms).ToArray());
		}

		static ServerSnapshot Stored(ClimateAddr addr) { return addr.Xml.GetSnapshotById(addr.Xml.GetLastSnapshotId()); }

		static string ServersXml { get { return File.ReadAllText(Path.Combine(Util.ProductPreferencePath, "servers.xml")); } }

		static string Written(Action<StreamWriter> write)
		{
			var stream = new MemoryStream();
			using (var writer = new StreamWriter(stream))
				write(writer);
			// Carriage returns are dropped so the expected text uses \n alone.
			return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r", "");
		}

		[Fact]
		public void ServersPageAddsShowsTogglesAndRemovesAServer()
		{
			var device = Device("data.xml", Fentetor);
			try
			{
				var addr = AddServer(device.Port, "Lab 8");
				// A host under the reserved .invalid domain cannot resolve, so no server is added.
				Assert.Null(AddServer(1, "Nowhere", name: "no-such-host.invalid"));
				// The entry ends at selEmail= so its value can be checked before and after the
				// toggle.
				string entry = "port=\"" + device.Port + "\" description=\"Lab 8\" selEmail=";
				Assert.Contains(entry + "\"True\"", ServersXml);

				addr.Xml.Update(30);
				string page = ConsoleHost.Render(new WebpageServers()).Replace("\r", "");
				// The servers list shows the unit's version, the local time of the last fetch, and
				// OK.
				Assert.Contains("<td class=statusName>3.2.1</td>\n<td class=statusName nowrap='nowrap'>" + Util.GetLocalDateString(addr.Xml.LastSnapshot.FetchTime) + "</td>\n<td class=statusGood>OK</td>", page);

				// The alert checkbox posts its current state (1: on); the console flips it.
				ConsoleHost.Render(new WebpageServers(), "methodPost", "", "e" + addr.Id, "1");
				// Posting 1, the current on state, turns alerts off both in memory and in
				// servers.xml.
				Assert.False(addr.GetSelEmailStatus());
				Assert.Contains(entry + "\"False\"", ServersXml);

				// A restart loads servers.xml.
				ClimateAddr.RemoveClimateAddr(addr);
				// Reloading from servers.xml gives a new entry with the saved description and
				// alert state.
				ClimateAddr.LoadClimateAddrs();
				var loaded = ClimateAddr.ClimateAddrs.Single(a => a.WebPort == device.Port);
				Assert.Equal("Lab 8", loaded.Description);
				Assert.False(loaded.GetSelEmailStatus());

				// A realm 1 post cannot remove a server, while the same post without a Realm does.
				ConsoleHost.Render(new WebpageServers(), "methodPost", "", "Realm", "1", "remove", loaded.Id.ToString());
				Assert.Contains(loaded, ClimateAddr.ClimateAddrs);
				ConsoleHost.Render(new WebpageServers(), "methodPost", "", "remove", loaded.Id.ToString());
				Assert.DoesNotContain(ClimateAddr.ClimateAddrs, a => a.WebPort == device.Port);
				Assert.DoesNotContain("port=\"" + device.Port + "\"", ServersXml);
			}
			finally
			{
				device.Stop();
			}
		}

		[Fact]
		public void FentetorAndOwlDevicesArePolledAndEverySnapshotIsStored()
		{
			var fentetor = Device("data.xml", Fentetor);
			// An Owl unit with console-id owl and the TempC key.
			var owl = Device("data.xml", string.Format(Owl, "owl", "TempC"));
			try
			{
				var addr = AddServer(fentetor.Port, "Fentetor 17");
				var owlAddr = AddServer(owl.Port, "Owl 17");
				addr.Xml.Update(30);
				owlAddr.Xml.Update(30);

				// What was stored reads back whole: server, device, sensors, alarms, camera.
				var stored = Stored(addr);
				Assert.Equal(ServerTypeEnum.Fentetor, stored.ServerType);
				Assert.Equal(21.5, stored.Devices["D1"].Sensors["TempC"].Value);
				Assert.Equal("http://127.0.0.1:1/cam.jpg", stored.Cameras.Single().ImageURI);
				// The Fentetor minimum of 10 shows as a Low limit with Email, and the Owl's alarm
				// 1 with limit 30 shows as High with Email 1.
				Assert.Contains("<td>Low</td><td>10</td><td>Email</td>", Details(addr));
				Assert.Equal(ServerTypeEnum.Owl, Stored(owlAddr).ServerType);
				Assert.Contains("<td>High</td><td>30</td><td>Email 1</td>", Details(owlAddr));

				// A device that stops answering is recorded with its failure, and comes back.
				int port = fentetor.Port;
				fentetor.Stop();
				// When the unit is polled after the stop, the stored record has state Other and
				// the connection error as its message.
				addr.Xml.Update(5);
				Assert.Equal(ClimateXmlState.Other, Stored(addr).State);
				Assert.Contains("Connection refused", Stored(addr).Message);
				// Restarted on the same port and folder, the unit polls as OK again.
				fentetor = Peers.DeviceHttp.Start(fentetor.Folder, port);
				addr.Xml.Update(5);
				Assert.Equal(ClimateXmlState.OK, Stored(addr).State);
			}
			finally
			{
				fentetor.Stop();
				owl.Stop();
			}
		}

		[Fact]
		public void FetchFallsBackToIndexXmlSendsCredentialsAndRecordsEachFailure()
		{
			// An Owl "bb" unit answering on /index.xml only; its Temp field is read as TempC.
			var bb = Device("index.xml", string.Format(Owl, "bb-1", "Temp"));
			// This device also holds a credentials file; polling with admin and secret succeeds,
			// and a wrong password gives a message containing 401.
			var locked = Device("data.xml", Fentetor, "credentials", "admin:secret");
			// Truncated XML gives state Other with the XML serializer's error text.
			var broken = Device("data.xml", "<server><devices>");
			// A device with no files at all gives NotFound.
			var empty = Device();
			try
			{
				// GetNewSnapshot polls once; the bb unit is read as an Owl and its Temp sensor is
				// stored under TempC.
				var snapshot = ServerSnapshot.GetNewSnapshot(AddServer(bb.Port, "bb"), 5);
				Assert.Equal(ServerTypeEnum.Owl, snapshot.ServerType);
				Assert.True(snapshot.Devices["D1"].Sensors.ContainsKey("TempC"));

				var addr = AddServer(locked.Port, "locked", "admin", "secret");
				Assert.Equal(ClimateXmlState.OK, ServerSnapshot.GetNewSnapshot(addr, 5).State);
				ClimateAddr.ChangeClimateAddrInfo(addr, TypeOfAddress.HTTP, 0, null, "admin", "wrong");
				Assert.Contains("401", ServerSnapshot.GetNewSnapshot(addr, 5).Message);

				snapshot = ServerSnapshot.GetNewSnapshot(AddServer(broken.Port, "broken"), 5);
				Assert.Equal(ClimateXmlState.Other, snapshot.State);
				Assert.Contains("There is an error in XML document", snapshot.Message);
				Assert.Equal(ClimateXmlState.NotFound, ServerSnapshot.GetNewSnapshot(AddServer(empty.Port, "empty"), 5).State);

				// A unit that accepts the connection but never answers.
				var silent = new TcpListener(IPAddress.Loopback, 0);
				silent.Start();
				try
				{
					// The listener accepts connections but never replies, so a poll given 1 ends
					// in Timeout.
					Assert.Equal(ClimateXmlState.Timeout, ServerSnapshot.GetNewSnapshot(AddServer(((IPEndPoint)silent.LocalEndpoint).Port, "silent"), 1).State);
				}
				finally
				{
					silent.Stop();
				}
			}
			finally
			{
				foreach (var device in new[] { bb, locked, broken, empty })
					device.Stop();
			}
		}

		[Fact]
		public void ServerDetailsBrowsesEditsAndHidesSensors()
		{
			var device = Device("data.xml", Fentetor);
			try
			{
				var addr = AddServer(device.Port, "Lab 9");
				// Three polls make three consecutive records, whose ids are found by stepping back
				// from the last.
				for (int i = 0; i < 3; i++)
					addr.Xml.Update(30);
				int last = addr.Xml.GetLastSnapshotId(), middle = addr.Xml.GetPrevSnapshotId(last), first = addr.Xml.GetPrevSnapshotId(middle);

				// The middle record links to both neighbors, and its CSV link names the server Id,
				// 0 and the last id.
				string page = Details(addr, "recordId", middle.ToString());
				Assert.Contains("recordId=" + first + "'>Prev Record</a>", page);
				Assert.Contains("recordId=" + last + "'>Next Record</a>", page);
				Assert.Contains("<a href='/sensorlog" + addr.Id + "-0-" + last + ".csv'>", page);
				// Asking by the first record's time opens that record; it has no previous record,
				// so Prev Record is plain text.
				page = Details(addr, "detailsTS", Util.GetLocalDateString(addr.Xml.GetSnapshotById(first).FetchTime));
				Assert.Contains("<td align=left>Prev Record</td>", page);
				// A time one tick past a record still maps to that record.
				Assert.Equal(middle, addr.Xml.GetClosestIdByTimeStamp(addr.Xml.GetSnapshotById(middle).FetchTime.AddTicks(1)));

				// A posted password mask keeps the password.
				foreach (string password in new[] { "secret", Util.MaskAstring("secret") })
					Details(addr, "methodPost", "", "editPort", addr.WebPort.ToString(), "editType", "HTTP", "editUser", "admin", "editPass", password, "editDesc", "Edited 9");
				// Posting the masked form of the password after the real one keeps the real
				// password.
				Assert.Equal("secret", addr.Password);
				// The user name is saved as a hex string.
				Assert.Contains("description=\"Edited 9\" selEmail=\"True\" Username=\"" + Util.StringToHexString("admin") + "\"", ServersXml);
				Details(addr, "methodPost", "", "Realm", "1", "editPort", addr.WebPort.ToString(), "editType", "HTTP", "editUser", "admin", "editPass", "secret", "editDesc", "Viewer");
				// An edit posted in realm 1 changes nothing.
				Assert.Equal("Edited 9", addr.Description);

				// Only the checked sensors stay shown, also in the next fetch.
				Details(addr, "methodPost", "", "d0-s0", "0");
				addr.Xml.Update(30);
				Assert.False(addr.Xml.LastSnapshot.Devices["D1"].Sensors["Humidity"].Shown);
				Assert.Contains("name='d0-s1' value='0'  />", Details(addr));
				Details(addr, "methodPost", "", "d0-s0", "0", "d0-s1", "0");
				addr.Xml.Update(30);
				Assert.True(addr.Xml.LastSnapshot.Devices["D1"].Sensors["Humidity"].Shown);
			}
			finally
			{
				device.Stop();
			}
		}

		[Fact]
		public void SensorCsvDownloadsListWhatWasStored()
		{
			var device = Device("data.xml", Fentetor);
			try
			{
				var addr = AddServer(device.Port, "Lab 12");
				addr.Xml.Update(30);
				addr.Xml.Update(30);
				int last = addr.Xml.GetLastSnapshotId();
				// Each snapshot gives one row: local fetch time, RH 41, Temp 21.5. The RH column
				// comes first even though Humidity is second in the device XML.
				string rows = string.Concat(new[] { addr.Xml.GetPrevSnapshotId(last), last }.Select(i => Util.GetLocalDateString(addr.Xml.GetSnapshotById(i).FetchTime) + ",41,21.5\n"));

				string csv = Written(w => addr.Xml.StreamSensorData(w, 0, last));
				Assert.Equal("Server,lab-unit,Address,127.0.0.1\nDate,Rack 1:RH,Rack 1:Temp\n" + rows + "\n", csv);
				// Both rows have the same length, so the second half of rows is the last row
				// alone, the only record from last to last.
				Assert.Equal("Server,lab-unit,Address,127.0.0.1\nDate,Rack 1:RH,Rack 1:Temp\n" + rows.Substring(rows.Length / 2) + "\n", Written(w => addr.Xml.StreamSensorData(w, last, last)));
				// The download for all servers contains this server's block unchanged.
				Assert.Contains(csv, Written(ClimateAddr.ClimateAddrs[0].Xml.StreamAllSensorData));
			}
			finally
			{
				device.Stop();
			}
		}

		[Fact]
		public void OldSnapshotsMoveToTheMonthArchiveWhichLogsListsAndDownloads()
		{
			var device = Device("data.xml", Fentetor);
			int sizeLimit = Config.LogArchiveSizeLimitMB;
			try
			{
				var addr = AddServer(device.Port, "Lab 18");
				addr.Xml.Update(30);
				// One fetched snapshot is stored 51 more times through a separate store, one
				// minute apart, three days in the past.
				var old = ServerSnapshot.GetNewSnapshot(addr, 30);
				var store = new SqlCeDataLayer(addr);
				for (int i = 0; i < 51; i++)
				{
					old.FetchTime = DateTime.UtcNow.AddDays(-3).AddMinutes(i);
					store.SerializeServer(old);
				}
				// A second server whose store holds one old record; archiving the first store must
				// leave that record in place.
				var other = AddServer(2, "Lab 18b");
				new SqlCeDataLayer(other).SerializeServer(old);
				// A leftover archive file named by the same pattern, which is removed once the
				// size limit is 0.
				string stale = Path.Combine(Config.LogArchiveBasePath, string.Format(Config.LogArchiveDatabaseFilenamePattern, "200001"));
				File.WriteAllText(stale, "old");
				Config.DataLogArchiveAge = 1;
				// Records older than one day get archived, and a size limit of 0 leaves no room
				// for older archive files.
				Config.LogArchiveSizeLimitMB = 0;

				store.ArchiveOldLogRecords();
				store.Dispose();
				// Of the 52 records, only the fresh one from Update remains.
				Assert.Equal(1, new SqlCeDataLayer(addr).GetRecordCount());
				Assert.Equal(1, new SqlCeDataLayer(other).GetRecordCount());
				Assert.False(File.Exists(stale));

				// /logs links the archive; the web server maps the lower-cased link back to the file.
				string link = Regex.Match(ConsoleHost.Render(new WebpageLogs()), "<a href='/(archive-[^']*)'>").Groups[1].Value.ToLower();
				string file = Path.Combine(Config.LogArchiveBasePath, link.Replace("csv", "sdf"));
				Assert.Equal(Config.CurrentLogArchiveDatabasePathName, file);
				Assert.True(File.Exists(file));
				// The private method is reached by reflection and given the archive path.
				var stream = typeof(ClimateXml).GetMethod("StreamAllArchiveSensorData", BindingFlags.NonPublic | BindingFlags.Instance);
				string csv = Written(w => stream.Invoke(ClimateAddr.ClimateAddrs[0].Xml, new object[] { w, file }));
				// All 51 archived rows are listed, matched by the first eight characters of their
				// local date string.
				Assert.Equal(51, Regex.Matches(csv, "(?m)^" + Util.GetLocalDateString(old.FetchTime).Substring(0, 8) + @"\d\d \d\d:\d\d,41,21.5$").Count);
			}
			finally
			{
				Config.LogArchiveSizeLimitMB = sizeLimit;
				Config.DataLogArchiveAge = Config.DataLogArchiveAgeDefault;
				device.Stop();
			}
		}

		[Fact]
		public void EventsAreListedAndOldOnesMoveToTheArchive()
		{
			ConsoleHost.Start();
			Config.EventLogArchiveAge = 1;
			// Writes 60 events dated three days back straight into the database.
			using (var db = SqlCeDataLayerUtilities.OpenDb(Config.FullDatabasePathName))
				for (int i = 0; i < 60; i++)
				{
					var insert = new SqlCeCommand("INSERT INTO Events (Timestamp, MessageCategory, MessageType, Message) VALUES (@Timestamp, @Category, @Category, @Message)", db);
					insert.Parameters.Add("@Timestamp", SqlDbType.DateTime).Value = DateTime.UtcNow.AddDays(-3).AddMinutes(i);
					insert.Parameters.Add("@Category", SqlDbType.NVarChar, 100).Value = "Boot";
					insert.Parameters.Add("@Message", SqlDbType.NVarChar, 100).Value = "old event " + i;
					insert.ExecuteNonQuery();
				}

			// The logger archives once it holds 100 events of which more than 50 are old.
			for (int i = 0; i < 100; i++)
				Event.Register(EventCategory.Boot, EventMsgType.InformTerse, "event " + i);
			// After 100 new events, the 60 old ones have left the live log and the newest event is
			// listed.
			string events = Written(Event.StreamRecords);
			Assert.DoesNotMatch(@"old event \d", events);
			Assert.Contains(",Boot,InformTerse,event 99\n", events);
			using (var archive = SqlCeDataLayerUtilities.OpenDb(Config.CurrentLogArchiveDatabasePathName))
			{
				var count = new SqlCeCommand("SELECT COUNT(*) FROM Events WHERE Message LIKE @Message", archive);
				count.Parameters.Add("@Message", SqlDbType.NVarChar, 100).Value = "old event %";
				// All 60 old events are in the current archive.
				Assert.Equal(60, (int)count.ExecuteScalar());
			}
		}

		[Fact]
		public void SqlServerCreationScriptMakesEveryTableAndColumnItsQueriesUse()
		{
			// The SQL Server store's own commands, the shared insert commands and lookups.
			const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
			// Created without running its constructor, so no connection is opened; CreateCommands
			// then fills the command fields.
			var layer = FormatterServices.GetUninitializedObject(typeof(SqlSvrDataLayer));
			typeof(SqlSvrDataLayer).GetMethod("CreateCommands", any).Invoke(layer, null);
			// The text of every SqlCommand field joins the list, followed by the save commands'
			// texts and the lookup constants.
			var queries = typeof(SqlSvrDataLayer).GetFields(any).Where(f => f.FieldType == typeof(SqlCommand)).Select(f => ((SqlCommand)f.GetValue(layer)).CommandText).ToList();
			var saves = typeof(SqlSvrDataLayer).GetField("_saveCommands", any).GetValue(layer);
			queries.AddRange(saves.GetType().GetProperties(any).Select(p => ((System.Data.Common.DbCommand)p.GetValue(saves)).CommandText));
			queries.AddRange(new[] { "devicesLookupSql", "camerasLookupSql" }.Select(n => (string)typeof(CommonDatabaseMethods<SqlCommand>).GetField(n, any).GetRawConstantValue()));
			queries.Add("SELECT DBVersion FROM SystemInfo");

			// The creation script is split on GO; into batches, and one batch must set database
			// version 2.
			string script = DataLayerUtilities.GetResourceContents("GarroZo.DataLayer.SqlSvrDatabaseCreationScript-V2009-06-30.sql");
			var batches = script.Split(new[] { "GO;" }, StringSplitOptions.None);
			Assert.Contains(batches, b => b.Contains("INSERT INTO [dbo].[SystemInfo] ([DBVersion]) VALUES (2)"));
			// A name counts as created when it appears in brackets, with case ignored.
			Func<string, string, bool> has = (text, name) => text.IndexOf("[" + name + "]", StringComparison.OrdinalIgnoreCase) >= 0;
			var keywords = "SELECT DISTINCT TOP FROM WHERE AND AS COUNT MIN MAX INNER LEFT JOIN ON IN ORDER BY BETWEEN NOT NULL IS DELETE INSERT INTO VALUES UPDATE SET UPPER exec sp_spaceused IDENTITY".Split(' ');
			foreach (string query in queries)
			{
				// Names introduced by AS are aliases, not columns, and are skipped.
				var aliases = Regex.Matches(query, @"\bAS\s+(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
				// Captures an optional table prefix and an identifier, skipping @parameters and
				// matches inside words. For X.Name the name must appear in the batch that creates
				// [dbo].[X]; a bare name only has to appear somewhere in the script.
				foreach (Match m in Regex.Matches(query, @"(?<![@\w])(?:(\w+)\.)?\[?([A-Za-z_]\w*)\]?"))
				{
					string table = m.Groups[1].Value, name = m.Groups[2].Value;
					if (!keywords.Contains(name, StringComparer.OrdinalIgnoreCase) && !aliases.Contains(name))
						Assert.True(table == "" ? has(script, name) : batches.Any(b => has(b, name) && b.Contains("CREATE TABLE [dbo].[" + table + "]")), name + " in " + query);
				}
			}
		}
	}
}
