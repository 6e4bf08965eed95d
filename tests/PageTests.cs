/*
 * Renders the console's web pages in process through ConsoleHost.Render, which takes field names
 * and values in turn, and checks both the returned HTML and the preference files config.xml and
 * servers.xml. Devices registers three servers once and shares them with the dashboard, overview,
 * status and graph tests. Two of those servers are backed by local HTTP servers serving a data.xml
 * and are polled once, so the pages have readings. Config, WebServer and Login keep static state
 * that all tests share, so tests that change settings put them back in finally blocks. One test
 * starts the real web server and talks raw HTTP and TLS to it through Fetch.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GarroZo;
using Xunit;

namespace Tests
{
	public class PageTests
	{
		/// <summary>
		/// Devices creates these and every later call reuses them; owl is assigned last, so a
		/// non-null owl means all three exist.
		/// </summary>
		static ClimateAddr spare, fen, owl;

		// Added on the Servers page: a server never polled, then a Fentetor in alarm (TempC 35.5 over
		// 30) and an Owl in the clear, served by device stand-ins and polled once.
		static void Devices()
		{
			// The lock stops two tests from both creating the servers, and later callers see owl
			// set and skip the work.
			lock (typeof(PageTests))
				if (owl == null)
				{
					// A null server makes Add skip the data folder and the poll, so Spare points
					// at a free port with nothing listening.
					spare = Add(null, "Spare", "", "", "");
					fen = Add("host='lab-unit' version='3.2.1' console-id='mx' tempunit='C'", "Rack 1", "35.5", "41", "min='10' max='30' enabled='1' cid='1'");
					owl = Add("owl-version='2.4.0' host='owl-unit' product-version='2.4.0' console-id='owl' tempunit='C'", "Room", "22.0", "45", "alarmnum='1' limit='30' limtype='High' status='Clear' act='0 8' adelay='5' arepeat='10'");
				}
		}

		static ClimateAddr Add(string server, string device, string temp, string humidity, string alarm)
		{
			// This port is kept only for a server without data; otherwise the port the local
			// device server bound replaces it.
			int port = FreePort();
			if (server != null)
			{
				string dir = Path.Combine(ConsoleHost.Home, "page-" + device);
				Directory.CreateDirectory(dir);
				// Writes one climate device D1 with TempC and Humidity fields and one alarm on
				// TempC, whose limits come from the alarm argument, inside a server element that
				// carries the given attributes.
				File.WriteAllText(Path.Combine(dir, "data.xml"), "<server " + server + "><devices><device id='D1' name='" + device + "' type='climate' available='1' index='0'>" +
					"<field key='TempC' value='" + temp + "' niceName='Temperature (C)' min='-20' max='50' type='2'/><field key='Humidity' value='" + humidity + "' niceName='Humidity (%)' min='0' max='100' type='2'/>" +
					"</device></devices><alarms><alarm device-id='D1' field='TempC' " + alarm + "/></alarms></server>");
				// Port 0 is passed, and the port actually bound is read back.
				port = Peers.DeviceHttp.Start(dir, 0).Port;
			}
			// Posts the fields the Servers page add form sends, with the description prefixed by
			// PageTests so page assertions can find each server.
			Post(new WebpageServers(), "addName", "127.0.0.1", "addType", "http", "addPort", port.ToString(), "addUser", "", "addPass", "", "addDesc", "PageTests " + device);
			// Each server has its own port, so the new entry is found by port; Single throws if
			// the page refused the add.
			ClimateAddr added = ClimateAddr.ClimateAddrs.Single(a => a.WebPort == port);
			if (server != null)
				added.Xml.Update(30);
			return added;
		}

		static int FreePort()
		{
			// Binding to port 0 lets the system choose a free port, which is read and then
			// released for the caller.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static string Pref(string file)
		{
			return File.ReadAllText(Path.Combine(Util.ProductPreferencePath, file));
		}

		static string Post(WebServer.IPageResponder page, params string[] form)
		{
			// The leading methodPost pair with an empty value makes the page handle the request as
			// a form post.
			return ConsoleHost.Render(page, new[] { "methodPost", "" }.Concat(form).ToArray());
		}

		// The Config page's web server form; what is not given keeps its current value.
		static string[] WebForm(object http = null, object https = null, string type = null, string timeout = "30", string usePassword = "yes", string current = "", string admin = "")
		{
			// ConnectionType is an index into both, http and https, so with ConnectionType 1 an
			// omitted type posts http. The password fields are empty unless current and admin are
			// given, so by default no password changes.
			return new[] { "webPortHTTP", (http ?? WebServer.ListenPortHTTP).ToString(), "webPortHTTPS", (https ?? WebServer.ListenPortHTTPS).ToString(), "connectionType", type ?? new[] { "both", "http", "https" }[WebServer.ConnectionType],
				"webCnxs", "8", "webTimeout", timeout, "webUsePassword", usePassword, "webSessionTimeout", Login.SessionTimeout.ToString(), "webCurrPassword", current, "webNewPassword1", admin, "webNewPassword2", admin,
				"webControlNewPassword1", "", "webControlNewPassword2", "", "webViewNewPassword1", "", "webViewNewPassword2", "" };
		}

		// One request as a browser sends it, over TLS or not, the later parts in later packets; retried until the port answers.
		static string Fetch(int port, bool tls, string request, params string[] later)
		{
			// Retries every 300 ms; the exception filter lets a failure through only after 60
			// seconds, so a server that is still restarting is waited for.
			for (DateTime end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(300))
				try
				{
					using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 })
					{
						Stream stream = client.GetStream();
						if (tls)
						{
							// The callback returns true for any certificate, so the handshake does
							// not depend on the console's certificate chain.
							var ssl = new SslStream(stream, false, (a, b, c, d) => true);
							ssl.AuthenticateAsClient("localhost");
							stream = ssl;
						}
						// request.Length equals the byte count because ASCII writes one byte per
						// character.
						stream.Write(Encoding.ASCII.GetBytes(request), 0, request.Length);
						foreach (string part in later)
						{
							// The pause sends each later part in its own packet, so the server has
							// to read a body that arrives after the headers.
							Thread.Sleep(500);
							stream.Write(Encoding.ASCII.GetBytes(part), 0, part.Length);
						}
						// Reading to the end works because the server closes the connection after
						// an HTTP/1.0 response.
						return new StreamReader(stream).ReadToEnd();
					}
				}
				catch (Exception) when (DateTime.Now < end)
				{
				}
		}

		static string LogIn(int port, bool tls, string password)
		{
			// 23 is the length of username=user&password=, so with admin the Content-Length is 28,
			// the same value the split request in the HTTPS test sends by hand.
			return Fetch(port, tls, "POST /login HTTP/1.0\r\nContent-Length: " + (23 + password.Length) + "\r\n\r\nusername=user&password=" + password);
		}

		static int Stops()
		{
			var m = new MemoryStream();
			using (var w = new StreamWriter(m))
				Event.StreamRecords(w);
			// Splitting on the marker gives one piece more than the number of logged web server
			// stops, so only the difference between two calls has meaning.
			return Encoding.UTF8.GetString(m.ToArray()).Split(new[] { "Stopping WebServer" }, StringSplitOptions.None).Length;
		}

		[Fact]
		public void LicencePageShowsARefusedCodeAndKeepsTheInstalledOne()
		{
			Config.InstalledLicense.Validate();
			LicenseGroup installed = Config.InstalledLicense;
			string file = Pref("config.xml");
			// The refused code is echoed back in its field, and its error appears in the New
			// License part of the page.
			string page = Post(new WebpageLicense(), "licRegTo", "Test Site", "licEmail", "test@example.org", "licCode", "ABCD-1234");
			Assert.Contains("value='ABCD-1234'", page);
			Assert.Contains("This license code is invalid.", page.Substring(page.IndexOf("New License")));
			Post(new WebpageLicense(), "licRegTo", "", "licEmail", "", "licCode", "");
			// The Config page takes the same license fields and shows the error after the echoed
			// code.
			page = Post(new WebpageConfig(), "licRegTo", "Test Site", "licEmail", "test@example.org", "licCode", "ABCD-1234");
			Assert.Contains("This license code is invalid.", page.Substring(page.IndexOf("value='ABCD-1234'")));
			// The refused code neither replaced the installed license object nor rewrote
			// config.xml.
			Assert.Same(installed, Config.InstalledLicense);
			Assert.Equal(file, Pref("config.xml"));
		}

		[Fact]
		public void EachPasswordLogsInWithItsRealmUntilLogoutOrTimeout()
		{
			// The user name plays no part; the password alone picks the realm (admin 0, control 1,
			// view 2), and each call returns a session key.
			string admin = Login.Validate("any", "admin"), control = Login.Validate("any", "control"), view = Login.Validate("any", "view");
			Assert.Equal(new[] { 0, 1, 2 }, new[] { admin, control, view }.Select(k => Login.realm[k]));
			// Passwords are compared with case taken into account.
			Assert.Null(Login.Validate("any", "Admin"));
			Login.Logout(view);
			// Logout removes the key from both the session check and the realm map.
			Assert.False(Login.Validate(view) || Login.realm.ContainsKey(view));
			// Dating control's entry one minute past SessionTimeout makes it expire, while admin's
			// session stays valid.
			Login.Keys[control] = DateTime.UtcNow.AddMinutes(-Login.SessionTimeout - 1);
			Assert.False(Login.Validate(control));
			Assert.True(Login.Validate(admin));

			// Admin-only settings and buttons follow the realm the web server passes.
			int perRow = Config.DashboardCamerasPerRow, drag = Config.Draggable;
			// The posted value always differs from the current one (7 becomes 6, anything else
			// becomes 7), so any change would show; in realm 2 none is applied.
			string viewPage = ConsoleHost.Render(new WebpageConfig(), "Realm", "2", "methodPost", "", "camPerRow", perRow == 7 ? "6" : "7");
			Assert.Equal(perRow, Config.DashboardCamerasPerRow);
			// The camera form's fields, which every realm may post, carry no other setting with them.
			ConsoleHost.Render(new WebpageConfig(), "Realm", "2", "methodPost", "", "camPerRow", perRow == 7 ? "6" : "7", "id", "0", "camUser", "x", "camPass", "x");
			Assert.Equal(perRow, Config.DashboardCamerasPerRow);
			// The view realm gets a disabled Update button and no password fields, while the page
			// rendered with no Realm shows them.
			Assert.Contains("<input disabled type=submit value='Update' />", viewPage);
			Assert.DoesNotContain("webCurrPassword", viewPage);
			Assert.Contains("webCurrPassword", ConsoleHost.Render(new WebpageConfig()));
			// Realm 1 sees the mode radios disabled, and asking for the opposite of the current
			// mode leaves Draggable as it was.
			Assert.Contains("<input disabled type='radio' name='mode'", ConsoleHost.Render(new WebpageOverview(), "Realm", "1", "mode", drag == 1 ? "display" : "edit"));
			Assert.Equal(drag, Config.Draggable);
		}

		[Fact]
		public void ConfigPageMovesTheWebServerToHttpsAndLoginEndsPastTheForm()
		{
			int delay = WebServer.RestartDelaySecs;
			int http = FreePort(), http2 = FreePort(), https = FreePort();
			// With a zero restart delay the configuration change takes effect before the next
			// request.
			WebServer.RestartDelaySecs = 0;
			try
			{
				// Starts on HTTP only and allows one connection.
				WebServer.ConnectionType = 1;
				WebServer.ListenPortHTTP = http;
				WebServer.MaxConnections = 1;
				WebServer.Start();
				Assert.Contains("name='password'", Fetch(http, false, "GET / HTTP/1.0\r\n\r\n"));
				// Counted before the change so that the single restart below can be shown.
				int stops = Stops();

				// Three settings change at once; one restart takes them all.
				Assert.Contains("scheduled to restart", Post(new WebpageConfig(), WebForm(http2, https, "both")));
				// This first HTTPS request retries until the restart is done. A correct admin
				// login answers with the session cookie and a page that holds the configuration
				// form.
				string login = LogIn(https, true, "admin");
				Assert.Contains("Set-Cookie: login=", login);
				Assert.Contains("licRegTo", login);
				// Plain HTTP sent to the TLS port gets an empty reply.
				Assert.Equal("", Fetch(https, false, ""));
				// There is exactly one more stop, so one restart took all three changes.
				Assert.Equal(stops + 1, Stops());
				// The old HTTP port no longer listens.
				Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", http).Close());
				string wrong = LogIn(http2, false, "wrong");
				Assert.Contains("name='password'", wrong);
				Assert.DoesNotContain("Set-Cookie", wrong);
				// A repeated query parameter does not stop the static file from being served.
				Assert.Contains("200 OK", Fetch(http2, false, "GET /static/logo.png?v=1&v=2 HTTP/1.0\r\n\r\n"));
				// The name of the missing file is HTML-escaped in the reply.
				Assert.Contains("r&amp;d.png</body>", Fetch(http2, false, "GET /static/r&d.png HTTP/1.0\r\n\r\n"));
				// The headers go first and the body follows in a later packet, and the login still
				// succeeds.
				Assert.Contains("Set-Cookie: login=", Fetch(http2, false, "POST /login HTTP/1.0\r\nContent-Length: 28\r\n\r\n", "username=user&password=admin"));

				// Turning the password off is saved as False, and the next request gets the page
				// without logging in.
				Post(new WebpageConfig(), WebForm(http2, https, "both", "30", "no"));
				Assert.Contains("usepassword=\"False\"", Pref("config.xml"));
				Assert.Contains("licRegTo", Fetch(https, true, "GET / HTTP/1.0\r\n\r\n"));
			}
			finally
			{
				// Turns the password back on while keeping the new ports, then restores the
				// restart delay.
				Post(new WebpageConfig(), WebForm(http2, https, "both"));
				WebServer.RestartDelaySecs = delay;
			}
		}

		[Fact]
		public void ConfigSettingsAreSavedAndShownBack()
		{
			// One folder serves as the firmware, data and log archive directory.
			string dir = Path.Combine(ConsoleHost.Home, "page-dir");
			Directory.CreateDirectory(dir);
			// forms, saved and shown run in parallel. Each form is posted alone, then config.xml
			// must contain saved[i] and the returned page must contain shown[i]. For example,
			// gmtOffset -05:30 is saved as gmtoffset="-05:30" and shown as '-05:30'.
			string[][] forms = {
				new[] { "tempUnit", "2" }, new[] { "defaultHomepage", "0" }, new[] { "imageDir", "static\\logo.png" }, new[] { "gmtOffset", "-05:30" },
				new[] { "camPerRow", "5" }, new[] { "fwUpdateCnxs", "3", "fwDir", dir }, new[] { "dataDir", dir }, new[] { "memoryModel", "Medium" },
				new[] { "eventLogArchiveAge", "3", "dataLogArchiveAge", "9", "logArchiveSizeLimitMB", "500", "logCameras", "1", "logArchiveDir", dir },
				new[] { "vender", "1" }, new[] { "SMTP", "127.0.0.1", "Port", "2525", "SSL", "0", "emailUser", "me", "emailPass", "pw", "dest1", "a@example.org", "dest2", "", "dest3", "", "title", "T's" },
				new[] { "emailalert", "on", "alertnumber", "3", "alerttimespan", "480" },
				WebForm(timeout: "60", current: "admin", admin: "secret"),
			};
			// The vender form is matched by a preset SMTP host with port 587 rather than by posted
			// values, and the last form is matched by the new connection timeout.
			string[] saved = { "tempUnit=\"2\"", "defaultHomepage=\"0\"", "overviewImagePath=\"static\\logo.png\"", "gmtoffset=\"-05:30\"",
				"camerasperrow=\"5\"", "\"3\" archivedirectory=\"" + dir, "newdatapath=\"" + dir, "model=\"Medium\"",
				"\"9\" logarchivesizelimitmb=\"500\" logcameras=\"1\" archivedirectory=\"" + dir,
				"\"smtp.gmail.com\" emailSMTPPort=\"587\"", "\"127.0.0.1\" emailSMTPPort=\"2525\" emailSSLEnabled=\"0\" emailUsername=\"me\"",
				"\"True\" alertNumber=\"3\" alertTimeSpan=\"480\"", "connectiontimeout=\"60\"" };
			string[] shown = { "'tempUnitC' value='2' checked", "'dashboard' value='0' checked", "'static\\logo.png'", "'-05:30'", "'5' selected", "fwDir' value='" + dir,
				"dataDir' value='" + dir, "'Medium' checked", "'500'", "'smtp.gmail.com'", "'127.0.0.1'", "value=480 selected>8 hours", "Admin Password successfully changed" };
			// Written back in finally, and the settings are then reloaded from it.
			string before = Pref("config.xml");
			try
			{
				for (int i = 0; i < forms.Length; i++)
				{
					string page = Post(new WebpageConfig(), forms[i]);
					Assert.Contains(saved[i], Pref("config.xml"));
					Assert.Contains(shown[i], page);
				}
				// The apostrophe in the email title comes back escaped in the field value.
				Assert.Contains("name='title' value='T&#39;s'", ConsoleHost.Render(new WebpageConfig()));
				// An offset of -05:30 gives -(5*60+30) = -330 minutes between the converted local
				// time and UTC.
				Assert.Equal(-330, (int)Math.Round((TimeKeeper.ConvertUTCToLocalTime(DateTime.UtcNow) - DateTime.UtcNow).TotalMinutes));
				// The new admin password is stored as its MD5 value.
				Assert.Contains("password=\"" + Login.ConvertToMD5("secret") + "\"", Pref("config.xml"));
				// The login page's notice about the default administrator password disappears once
				// the password is changed, and it returns after the restore below.
				Assert.DoesNotContain("default administrator password", ConsoleHost.Render(new WebpageLogin()));
			}
			finally
			{
				File.WriteAllText(Path.Combine(Util.ProductPreferencePath, "config.xml"), before);
				// Reloading makes the settings in memory match the restored file.
				Config.LoadConfigFile(false);
			}
			Assert.Contains("default administrator password", ConsoleHost.Render(new WebpageLogin()));
		}

		[Fact]
		public void RefusedSettingsShowTheirMessageAndChangeNothing()
		{
			// Holding this listener keeps a port actually in use for the port check.
			var taken = new TcpListener(IPAddress.Loopback, 0);
			taken.Start();
			int port = ((IPEndPoint)taken.LocalEndpoint).Port;
			// Saving first makes the file match memory, so an unchanged file at the end shows that
			// no refused post saved anything.
			Config.SaveConfigFile();
			string before = Pref("config.xml");
			try
			{
				// 70000 is above the highest TCP port, 65535.
				Assert.Contains("The value '70000' is out of range", Post(new WebpageConfig(), WebForm("70000")));
				Assert.Contains("The port '" + port + "' is already in use", Post(new WebpageConfig(), WebForm(port)));
				// HTTP is given the port that HTTPS already uses.
				Assert.Contains("HTTP and HTTPS can not have the same port.", Post(new WebpageConfig(), WebForm(WebServer.ListenPortHTTPS)));
				// A timeout of 5 is refused, while 30 and 60 are accepted in other tests.
				Assert.Contains("The value '5' is out of range", Post(new WebpageConfig(), WebForm(timeout: "5")));
				Assert.Contains("Admin: The given administrator password is incorrect", Post(new WebpageConfig(), WebForm(current: "wrong", admin: "secret")));
				Assert.Contains("Invalid hour", Post(new WebpageConfig(), "gmtOffset", "13:00"));
				// Three connections are accepted in another test, but 99 is not; fwDir is posted
				// unchanged.
				Assert.Contains("The value '99' is out of range", Post(new WebpageConfig(), "fwUpdateCnxs", "99", "fwDir", FirmwareArchive.ArchiveDirectory));
				Assert.Contains("logo.pnx does not exist.", Post(new WebpageConfig(), "imageDir", "static\\logo.pnx"));
				// The & in the missing name is escaped in the message.
				Assert.Contains("R&amp;D.png does not exist.", Post(new WebpageConfig(), "imageDir", "static\\R&D.png"));
				Assert.Equal(before, Pref("config.xml"));
			}
			finally
			{
				taken.Stop();
			}
		}

		[Fact]
		public void DashboardShowsEachServerInItsBlockAndKeepsItsSwitches()
		{
			Devices();
			string page = ConsoleHost.Render(new WebpageDashboard());
			// Rack 1, which is in alarm, lies between the Alarm Notifications and Normal
			// Notifications headings, and Room, which is in the clear, comes after the second
			// heading.
			Assert.InRange(page.IndexOf("PageTests Rack 1"), page.IndexOf("Alarm Notifications"), page.IndexOf("Normal Notifications"));
			Assert.True(page.IndexOf("PageTests Room") > page.IndexOf("Normal Notifications"));
			// The TempC reading 35.5 sits right-aligned in the row that names Rack 1.
			Assert.Contains(" on Rack 1</i></td><td style='text-align: right; vertical-align: top;'>35.5</td>", page);
			// The Owl names no cameras; its block still has its place in the rotation script.
			Assert.Contains("count[" + Array.IndexOf(ClimateAddr.ClimateAddrs, owl) + "]=-1;", page);
			try
			{
				// Hiding cameras and normal readings is saved to config.xml and applied to the
				// page this render returns.
				page = ConsoleHost.Render(new WebpageDashboard(), "cameras", "no", "normals", "no");
				Assert.Contains("cameras=\"False\" normals=\"False\"", Pref("config.xml"));
				int owlAt = page.IndexOf("PageTests Room");
				// The block runs from 200 characters before Room's name up to its closing cell.
				string owlBlock = page.Substring(owlAt - 200, page.IndexOf("\n</td>", owlAt) - owlAt + 200);
				// The Owl block keeps its green background but loses its camera images and its
				// humidity reading of 45.
				Assert.Contains("background-color: rgb(144, 238, 144)", owlBlock);
				Assert.DoesNotContain("<img", owlBlock);
				Assert.DoesNotContain(">45</td>", owlBlock);
			}
			finally
			{
				// Shows cameras and normal readings again for the other tests.
				ConsoleHost.Render(new WebpageDashboard(), "cameras", "yes", "normals", "yes");
			}
		}

		[Fact]
		public void OverviewPairsEachMarkerWithItsServerAndSavesMoves()
		{
			Devices();
			// Removing a server listed before them moves their positions in the list.
			Post(new WebpageServers(), "remove", spare.Id.ToString());
			try
			{
				// In edit mode each marker div carries its server's Id: a red dot for Rack 1 in
				// alarm and a green dot for Room in the clear, each linked by its description.
				string page = ConsoleHost.Render(new WebpageOverview(), "mode", "edit");
				Assert.Matches("<div id=" + fen.Id + " [^\n]*red_dot'>\n<a [^>]*>PageTests Rack 1</a>", page);
				Assert.Matches("<div id=" + owl.Id + " [^\n]*green_dot'>\n<a [^>]*>PageTests Room</a>", page);

				// A posted move is applied to the page and saved to servers.xml with the px units
				// dropped.
				page = Post(new WebpageOverview(), "id", fen.Id.ToString(), "left", "123px", "top", "45px");
				Assert.Contains("<div id=" + fen.Id + " style=' left: 123px; top: 45px;", page);
				Assert.Matches("port=\"" + fen.WebPort + "\"[^>]* left=\"123\" top=\"45\"", Pref("servers.xml"));

				// Display mode, always-shown cameras and hidden alarms are saved; display mode
				// saves draggable 0 and hides the alarm tables through a style rule.
				page = ConsoleHost.Render(new WebpageOverview(), "mode", "display", "cameras", "always", "alarms", "no");
				Assert.Contains("alarms=\"False\" overviewcameras=\"always\"", Pref("config.xml"));
				Assert.Contains("draggable=\"0\"", Pref("config.xml"));
				Assert.Contains(".drag table.table2{display:none; }", page);
				// Rack 1's marker now carries the gray camera icon.
				Assert.Contains("<img src='static/cam_gray.png'", page.Substring(page.IndexOf("<div id=" + fen.Id + " ")));

				// Reset puts every marker back at its default position and turns dragging back on.
				Post(new WebpageConfig(), "resetOverview", "Reset");
				// The default position comes from the server's index: temp = 100*index, x = temp %
				// 500 + 100, y = 30*(temp / 500) + 300. For example, index 7 gives temp 700, x 300
				// and y 330.
				int temp = 100 * Array.IndexOf(ClimateAddr.ClimateAddrs, fen);
				Assert.Equal(new[] { temp % 500 + 100, 30 * (temp / 500) + 300 }, new[] { fen.overview_x, fen.overview_y });
				Assert.Matches("port=\"" + fen.WebPort + "\"[^>]* left=\"" + fen.overview_x + "\" top=\"" + fen.overview_y + "\"", Pref("servers.xml"));
				Assert.Contains("draggable=\"1\"", Pref("config.xml"));
			}
			finally
			{
				// Restores edit mode, cameras never shown and alarms shown.
				ConsoleHost.Render(new WebpageOverview(), "mode", "edit", "cameras", "never", "alarms", "yes");
			}
		}

		[Fact]
		public void StatusListsOneSensorOfEveryServerSortedEachWay()
		{
			Devices();
			// The chosen sensor's option is listed in lower case, Rack 1's 35.5 gets the alarm
			// colors, and the humidity reading 41 is not listed.
			string page = ConsoleHost.Render(new WebpageStatus(), "sensor", "TempC", "sort", "valuea");
			Assert.Contains("<option value='tempc' selected>", page);
			Assert.Contains("background: #f08080; color: #000000; border: 1px solid black; font-weight: bold;'><tr><td>35.5</td>", page);
			Assert.DoesNotContain("<td>41</td>", page);
			// The chosen sensor stays when only the order changes.
			foreach (var sort in new[] { "valuea:owl", "valued:fen", "namea:fen", "named:owl", "servera:fen", "serverd:owl" })
			{
				// Only sort is sent, so TempC stays chosen. The text after the colon names the
				// server that comes first. Ascending value puts 22.0 before 35.5, ascending name
				// and server put Rack 1 first, and the d variants reverse each order.
				page = ConsoleHost.Render(new WebpageStatus(), "sort", sort.Split(':')[0]);
				Assert.Equal(sort.EndsWith("fen"), page.IndexOf("PageTests Rack 1") < page.IndexOf("PageTests Room"));
			}
		}

		[Fact]
		public void GraphPlotsTheChosenServersIntoPlotPng()
		{
			Devices();
			// Deleting the plot first proves that this render wrote it.
			string plot = Path.Combine(Util.InstallationDirectory, "static", "plot.png");
			File.Delete(plot);
			// A server is chosen by posting s plus its Id with the Id as the value; only Rack 1 is
			// chosen.
			string page = ConsoleHost.Render(new WebpageGraph(), "sensor", "tempc", "hours", "4", "s" + fen.Id, fen.Id.ToString());
			Assert.Contains("<img src='/static/plot.png' width=550 height=400>", page);
			Assert.Contains(">Rack 1 on lab-unit</a>", page);
			Assert.DoesNotContain("Room on owl-unit", page);
			// Room is still offered, as an unchecked box.
			Assert.Contains("name='s" + owl.Id + "' value='" + owl.Id + "'  />", page);
			byte[] png = File.ReadAllBytes(plot);
			// A PNG starts with one byte followed by the letters PNG, and the IHDR width is a
			// big-endian integer in bytes 16 to 19, whose low two bytes give 550.
			Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
			Assert.Equal(550, png[18] << 8 | png[19]);

			// A time scale past the offered ones still plots.
			Assert.Contains("<img src='/static/plot.png'", ConsoleHost.Render(new WebpageGraph(), "hours", int.MaxValue.ToString()));
			// A unit moved to another port before its next poll has no history there yet.
			var moved = Add("host='moved-unit' version='3.2.1' console-id='mx' tempunit='C'", "Moved", "20.0", "40", "min='10' max='30' enabled='1' cid='1'");
			try
			{
				// Moving the unit to a fresh port without polling leaves no history under the new
				// address.
				ClimateAddr.ChangeClimateAddrInfo(moved, TypeOfAddress.HTTP, FreePort(), null, null, null);
				page = ConsoleHost.Render(new WebpageGraph(), "sensor", "tempc", "s" + moved.Id, moved.Id.ToString());
				Assert.Contains("<p>No sensor history is currently available.</p>", page);
			}
			finally { Post(new WebpageServers(), "remove", moved.Id.ToString()); }
		}

		[Fact]
		public void ServerDetailsOpensWithoutAServerAndShowsOlderRecords()
		{
			// A first visit names no server.
			Assert.Contains("<p>No server selected</p>", ConsoleHost.Render(new WebpageServerDetails()));
			// A record from before the unit's device changed shows the device it had then.
			var unit = Add("host='swap-unit' version='3.2.1' console-id='mx' tempunit='C'", "Swap", "20.0", "40", "min='10' max='30' enabled='1' cid='1'");
			try
			{
				// Renaming the device from D1 to D2 and polling again leaves the previous record
				// holding the old device.
				string data = Path.Combine(ConsoleHost.Home, "page-Swap", "data.xml");
				File.WriteAllText(data, File.ReadAllText(data).Replace("'D1'", "'D2'"));
				unit.Xml.Update(30);
				// The record before the last one shows device D1, with TempC 20.0 printed as 20.
				string page = ConsoleHost.Render(new WebpageServerDetails(), "serverId", unit.Id.ToString(), "recordId", unit.Xml.GetPrevSnapshotId(unit.Xml.GetLastSnapshotId()).ToString());
				Assert.Contains("<div class=heading>Device D1</div>", page);
				Assert.Contains("<td>TempC</td><td>20</td>", page);
			}
			finally { Post(new WebpageServers(), "remove", unit.Id.ToString()); }
		}

		[Fact]
		public void HelpShowsTheManualWithTheNamesFilledIn()
		{
			// The manual's placeholders are filled from OEM.variables, and no opening bracket may
			// remain.
			string page = ConsoleHost.Render(new WebpageHelp());
			Assert.Contains("<h2>The " + OEM.variables.productConsoleName + " Web Interface</h2>", page);
			Assert.Contains("from " + OEM.variables.productCompanyShort + " climate", page);
			Assert.DoesNotContain("[", page);
		}
	}
}
