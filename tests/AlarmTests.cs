/*
 * Drives the alarm and alert features end to end against peer servers. Each test serves a unit's
 * data.xml from a DeviceHttp, registers the unit as a ClimateAddr and polls it once, then renders
 * the alarms or config page with name/value pairs, as a browser form post would. An accepted
 * change is queued on the unit, and Refresh runs the refresh thread's step, so the device's
 * requests.log shows the exact request each device family receives. The mail tests send alert
 * e-mail through the config page to an SMTP peer and count the .eml files it writes. Every wait
 * polls files every 100 ms until a deadline.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GarroZo;
using GarroZo.ClimateXml;
using Xunit;

namespace Tests
{
	public class AlarmTests
	{
		// {0}: root attributes, {1}: device id, {2}: device index, {3}: fields, {4}: alarms.
		const string Unit = "<server host='unit' address='127.0.0.1' name='Unit' tempunit='C' {0}><devices><device id='{1}' name='Rack' type='climate' available='1' index='{2}'>{3}</device></devices><alarms>{4}</alarms></server>";
		/// <summary>
		/// Every unit serves these same readings, TempC 21.5 and Humidity 41; the trip checks below
		/// compare against 21.5.
		/// </summary>
		const string Fields = "<field key='TempC' value='21.5' niceName='Temperature' type='2' order='0'/><field key='Humidity' value='41' niceName='Humidity' type='2' order='3'/>";

		// A device stand-in serving data.xml and the unit the console polled once.
		static ClimateAddr Device(out Peers.DeviceHttp http, string root, string id, int index, string alarms, string selEmail = "True")
		{
			// A fresh folder per call keeps each peer's data.xml and requests.log apart from other
			// units and from earlier runs.
			string folder = Path.Combine(ConsoleHost.Home, "alarm-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "data.xml"), String.Format(Unit, root, id, index, Fields, alarms));
			http = Peers.DeviceHttp.Start(folder, 0);
			var addr = ClimateAddr.AddClimateAddr("127.0.0.1", TypeOfAddress.HTTP, http.Port, "Unit " + http.Port, "", "", selEmail, 0, 0);
			// This first poll is the "GET /data.xml" that opens every requests.log below, and it
			// fills LastSnapshot, which the pages and the trip rules read.
			addr.Xml.Update(30);
			Assert.Equal(ClimateXmlState.OK, addr.Xml.LastSnapshot.State);
			return addr;
		}

		static string Alarms(params string[] parms)
		{
			return ConsoleHost.Render(new WebpageAlarms(), parms);
		}

		// The refresh thread's step for a unit with queued alarm updates (ClimateAddr.RefreshRoutine).
		static void Refresh(ClimateAddr addr)
		{
			// An accepted post puts the unit in AlarmUpdate, so this fails at once when the page
			// queued nothing.
			Assert.Equal(ClimateState.AlarmUpdate, addr.State);
			// The poll after UpdateAlarms is what puts the final "GET /data.xml" in the log. As a
			// background thread it cannot keep the test process alive, and the test goes on to
			// watch requests.log meanwhile.
			new Thread(() => { addr.AlarmUpdate.UpdateAlarms(); addr.Xml.Update(30); addr.AlarmUpdate.Reset(); }) { IsBackground = true }.Start();
		}

		// The requests.log lines of a stand-in, once one of them satisfies the condition.
		static string[] Requests(Peers.DeviceHttp http, Func<string[], bool> done, int seconds = 10)
		{
			string path = Path.Combine(http.Folder, "requests.log");
			for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(100))
			{
				string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
				// On timeout the lines are returned anyway, so the assert that follows fails
				// showing what the device did receive.
				if (done(lines) || DateTime.UtcNow > end)
					return lines;
			}
		}

		static string[] Posted(Peers.DeviceHttp http)
		{
			// More than one line means a request came after the initial poll; callers read that
			// request as [1].
			return Requests(http, l => l.Length > 1);
		}

		[Fact]
		public void FentetorLimitChangeIsSentAndTheUnitPolledAgain()
		{
			Peers.DeviceHttp http;
			var addr = Device(out http, "version='3.2.1' console-id='mx' buzzer='0'", "00112233445566f0", 0, "<alarm device-id='00112233445566f0' field='TempC' min='10' max='30' enabled='1' cid='1'/>");
			// The checkbox name joins the unit's Id, the device id and the device index 0; sending
			// it as "on" ticks this row.
			string box = "device_" + addr.Id + "_00112233445566f0_0";
			try
			{
				Assert.Contains("name='" + box + "'", Alarms("key", "tempc"));
				Alarms("methodPost", "", "updatesection", "fentetor", "upkey", "tempc", "uptriptype", "High", "uptriplimit", "35", "updiginoti", "1", box, "on");
				Refresh(addr);
				// Waits up to 40 s for three lines ending in the re-poll, since the send and the
				// poll run on Refresh's thread.
				string[] log = Requests(http, l => l.Length > 2 && l.Last() == "GET /data.xml", 40);
				Assert.Equal(new[] { "GET /data.xml", "POST /Forms/alarms_1 sensorHighTrip-0-0-0=35&alarmEnabled-0-0-0=1", "GET /data.xml" }, log);
			}
			finally { http.Stop(); }
		}

		[Fact]
		public void EachFamilyGetsItsRequest()
		{
			Peers.DeviceHttp owl, bb, em2, emx;
			// The Owl unit starts with alarms numbered 1 and 2, which the modify and disable posts
			// below tick.
			string owlAlarms = "<alarm device-id='00112233445566a0' field='Humidity' alarmnum='1' limit='70' limtype='High' status='Clear' act='1'/><alarm device-id='00112233445566a0' field='Humidity' alarmnum='2' limit='20' limtype='Low' status='Clear'/>";
			var owlAddr = Device(out owl, "owl-version='3.4.0' product-version='3.4.0' console-id='owl'", "00112233445566a0", 0, owlAlarms);
			var bbAddr = Device(out bb, "owl-version='3.4.0' product-version='3.4.0' console-id='bbx'", "00112233445566b0", 2, "<alarm device-id='00112233445566b0' field='Humidity' alarmnum='0' limit='70' limtype='High' status='Clear'/>");
			// em2 and emx share a version and differ only in console-id, yet each gets a different
			// request below.
			var em2Addr = Device(out em2, "version='1.50' console-id='em2'", "00112233445566c0", 0, "<alarm device-id='00112233445566c0' field='Humidity' emwarn='50' emtrip='60' cid='712'/>");
			var emxAddr = Device(out emx, "version='1.50' console-id='emx'", "00112233445566d0", 0, "<alarm device-id='00112233445566d0' field='Humidity' emwarn='50' emtrip='60' cid='812'/>");
			try
			{
				// The last part of the box name picks the alarm: "add" for a new one, or 1 or 2
				// for an existing alarmnum.
				string owlBox = "device_" + owlAddr.Id + "_00112233445566a0_1_";
				string[] owlForm = { "methodPost", "", "updatesection", "owl", "upkey", "humidity", "uptriptype", "Low", "uptriplimit", "5", "upnotiem1", "on", "delay", "5", "repeat", "10min" };
				Alarms(owlForm.Concat(new[] { owlBox + "add", "on" }).ToArray());
				// Indexes 7 and 9 hold the uptriptype and uptriplimit values, so the next two
				// posts set High 33.
				owlForm[7] = "High"; owlForm[9] = "33";
				Alarms(owlForm.Concat(new[] { owlBox + "1", "on" }).ToArray());
				Alarms(owlForm.Concat(new[] { owlBox + "2", "on", "disablebutton", "Disable" }).ToArray());
				// The bbx unit takes the same Owl form section, adding a High 75 alarm with no
				// delay and no repeat.
				Alarms("methodPost", "", "updatesection", "owl", "upkey", "humidity", "uptriptype", "High", "uptriplimit", "75", "upnotitr1", "on", "delay", "", "repeat", "No repeat", "device_" + bbAddr.Id + "_00112233445566b0_1_add", "on");
				foreach (var unit in new[] { em2Addr, emxAddr })
				{
					string id = unit == em2Addr ? "00112233445566c0" : "00112233445566d0";
					Alarms("methodPost", "", "updatesection", "fentetor", "upkey", "humidity", "uptriptype", "Low", "uptriplimit", "55", "updiginoti", "0", "device_" + unit.Id + "_" + id + "_1", "on");
				}
				// All four units must now be in AlarmUpdate; their steps run at once, each on its
				// own thread.
				foreach (var unit in new[] { owlAddr, bbAddr, em2Addr, emxAddr })
					Refresh(unit);

				// All three Owl changes leave in one POST of indexed entries: Low 5 and High 33 go
				// out as limtype 0 and 1, with adelay 5 and arepeat 10 from "10min", and the
				// disabled alarm as devsen -1--1 with limit -999.0.
				Assert.Equal("POST /dyn_alarms.htm devsen-0=0-3&act-0=0&limtype-0=0&limit-0=5&adelay-0=5&arepeat-0=10"
					+ "&devsen-1=0-3&act-1=0&limtype-1=1&limit-1=33&adelay-1=5&arepeat-1=10"
					+ "&devsen-2=-1--1&limtype-2=0&limit-2=-999.0", Posted(owl)[1]);
				Assert.Equal("POST /alarms.htm a_dev=00112233445566b0&a_index=1&a_meas=3&a_trip=1&a_lim=75&a_act=3&a_close=1&a_new=Add New Alarm", Posted(bb)[1]);
				// On em2 the 55 goes out as the warning value of the alarm with cid 712. On emx it
				// goes out as a GET with a query, which DeviceHttp answers as an alarm update.
				Assert.Equal("POST /alarms.htm a_warn-712=55", Posted(em2)[1]);
				Assert.Equal("GET /5?D12=55&05=Save+Changes", Posted(emx)[1]);
			}
			finally { owl.Stop(); bb.Stop(); em2.Stop(); emx.Stop(); }
		}

		[Fact]
		public void TablesFilterSortAndRefuseWhatThePageSays()
		{
			Peers.DeviceHttp fen, owl;
			var fenAddr = Device(out fen, "version='3.2.1' console-id='mx'", "00112233445566e0", 0, "<alarm device-id='00112233445566e0' field='TempC' min='11.25' max='31.25' enabled='5' cid='1'/>");
			var owlAddr = Device(out owl, "owl-version='2.4.0' product-version='2.4.0' console-id='owl'", "00112233445566e1", 0, "<alarm device-id='00112233445566e1' field='TempC' alarmnum='1' limit='32.25' limtype='High' status='Clear' act='0 8'/>");
			try
			{
				// Fentetor rows: notifications from the enabled bitmask; sorted by limit, either way.
				string page = Alarms("key", "tempc", "digicat", "triplimit", "digiord", "dsc");
				// enabled='5' is Email 1 plus Buzzer 4, hence "Buzzer, Email".
				Assert.Contains("<td class='alarmMain'>Buzzer, Email</td>", page);
				// The alarm's min 11.25 and max 31.25 are both limits in the table, so their order
				// on the page shows the sort direction.
				Assert.True(page.IndexOf("31.25") < page.IndexOf("11.25"));
				page = Alarms("key", "tempc", "digicat", "triplimit", "digiord", "asc");
				Assert.True(page.IndexOf("11.25") < page.IndexOf("31.25"));
				// The Owl row is in the same table, so key tempc selects the rows of both
				// families.
				Assert.Contains("name='device_" + owlAddr.Id + "_00112233445566e1_0_1'", page);

				// "Rack" is not the unit's host name, so the sensors are external.
				Assert.Contains("name='device_" + fenAddr.Id + "_00112233445566e0_0'", Alarms("key", "tempc", "loc", "ext"));
				page = Alarms("key", "tempc", "loc", "int");
				Assert.DoesNotContain("_00112233445566e0_", page);
				Assert.DoesNotContain("_00112233445566e1_", page);

				page = Alarms("key", "tempc", "Realm", "2");
				Assert.Contains("<input disabled type=submit value='Modify Alarm(s)'", page);
				Assert.Contains("<input disabled type=submit name='addbutton'", page);
				Assert.Contains("<input disabled type=submit value='Disable Selected", page);

				// "warm" is not a number, so the page refuses the Owl post with its message.
				page = Alarms("methodPost", "", "key", "tempc", "updatesection", "owl", "upkey", "tempc", "uptriptype", "High", "uptriplimit", "warm", "delay", "", "repeat", "No repeat", "device_" + owlAddr.Id + "_00112233445566e1_0_1", "on");
				Assert.Contains("Trip Limit value is invalid", page);
				// Indexes 11 and 13 hold the uptriplimit and updiginoti values; the empty
				// notification is the one refused here.
				string[] fenForm = { "methodPost", "", "key", "tempc", "updatesection", "fentetor", "upkey", "tempc", "uptriptype", "High", "uptriplimit", "30", "updiginoti", "", "device_" + fenAddr.Id + "_00112233445566e0_0", "on" };
				Assert.Contains("Notification value is invalid", Alarms(fenForm));
				fenForm[11] = "warm"; fenForm[13] = "1";
				Assert.Contains("Trip Limit value is invalid", Alarms(fenForm));
				// Realm 2 has the buttons disabled, so its post changes nothing.
				fenForm[11] = "30";
				Alarms(fenForm.Concat(new[] { "Realm", "2" }).ToArray());
				// The sum is zero only if neither the realm-2 post nor any of the three refused
				// posts queued an update on either unit.
				Assert.Equal(0, owlAddr.AlarmUpdate.UpdateCount + fenAddr.AlarmUpdate.UpdateCount);
			}
			finally { fen.Stop(); owl.Stop(); }
		}

		[Fact]
		public void NotificationAndTripRules()
		{
			var owl = Util.ExtractNotifications(new GarroZo.ClimateXml.OwlXml.serverAlarmsAlarm { act = "0 4,8;10 12", adelay = "5" });
			Assert.Equal(new[] { 0, 4 }, owl.EmailList.Keys);
			Assert.Equal(new[] { 8 }, owl.SnmpTrapList.Keys);
			Assert.Equal(new[] { 10 }, owl.BuzzerList.Keys);
			Assert.Equal(new[] { 12 }, owl.RelayList.Keys);
			// adelay 5 becomes remainTrippedFor, and with no arepeat given, repeatEvery stays -1.
			Assert.Equal(new[] { 5, -1 }, new[] { owl.remainTrippedFor, owl.repeatEvery });

			// The Fentetor "enabled" bitmask (Email 1, SNMP 2, Buzzer 4) reads and writes back alike;
			// an Owl-style disable (key -1) notifies nothing.
			for (int bits = 0; bits < 8; bits++)
				Assert.Equal(bits.ToString(), Util.ConvertAlarmNotificationToFentetorString(Util.ExtractNotifications(bits.ToString())));
			var disabled = new AlarmNotificationType();
			disabled.EmailList.Add(-1, (byte)TargetName.Disable);
			Assert.Equal("0", Util.ConvertAlarmNotificationToFentetorString(disabled));

			// 21.5 against each limit: past it trips, within 10% of it is near.
			Peers.DeviceHttp http;
			// A unit with no alarms is enough to get a parsed TempC sensor, so its peer is stopped
			// right after the first poll.
			var addr = Device(out http, "version='3.2.1'", "00112233445566f1", 0, "");
			http.Stop();
			var sensor = addr.Xml.LastSnapshot.Devices["00112233445566f1"].Sensors["TempC"];
			// Traced for 21.5: High 21 is passed; High 22 is near, since 10% of 22 is 2.2 and 21.5
			// is at least 19.8; High 30 would need 27. Low mirrors this: Low 22 is passed, Low 21
			// is near because 21.5 is at most 23.1, and Low 10 is clear.
			Assert.Equal(AlarmState.Trip, Util.DetermineTripState(LimitType.High, 21, sensor, false));
			Assert.Equal(AlarmState.NearTrip, Util.DetermineTripState(LimitType.High, 22, sensor, false));
			Assert.Equal(AlarmState.Clear, Util.DetermineTripState(LimitType.High, 30, sensor, false));
			Assert.Equal(AlarmState.Trip, Util.DetermineTripState(LimitType.Low, 22, sensor, false));
			Assert.Equal(AlarmState.NearTrip, Util.DetermineTripState(LimitType.Low, 21, sensor, false));
			Assert.Equal(AlarmState.Clear, Util.DetermineTripState(LimitType.Low, 10, sensor, false));
			// With the last argument true, the same High 21 case that tripped above reads Clear.
			Assert.Equal(AlarmState.Clear, Util.DetermineTripState(LimitType.High, 21, sensor, true));
		}

		// The unit stops answering for three polls in a row.
		static void Outage(ClimateAddr addr, Peers.DeviceHttp http)
		{
			// The mail tests look for alert mail as soon as this returns, with no wait.
			http.Stop();
			for (int i = 0; i < 3; i++)
				addr.Xml.Update(30);
		}

		static string ConfigPage(params string[] parms)
		{
			return ConsoleHost.Render(new WebpageConfig(), new[] { "methodPost", "" }.Concat(parms).ToArray());
		}

		// Alert e-mail to an SMTP stand-in (set on the config page, as a user does); the mails it got.
		static void WithMail(Action<Func<string[]>> test)
		{
			// Each test gets its own mail folder, so mail from earlier runs never counts.
			string folder = Path.Combine(ConsoleHost.Home, "mail-" + Guid.NewGuid().ToString("N"));
			var smtp = Peers.SmtpServer.Start(folder, 0);
			try
			{
				// SSL is 0 because the SMTP peer offers plain SMTP only; the mail has one
				// destination.
				ConfigPage("SMTP", "127.0.0.1", "Port", smtp.Port.ToString(), "SSL", "0", "emailUser", "console@example.com", "emailPass", "",
					"dest1", "ops@example.com", "dest2", "", "dest3", "", "title", "Alert", "fromaddr", "console@example.com");
				// Allows at most one alert per 10-minute span; posting this again restarts the
				// count, as the last test shows.
				ConfigPage("emailalert", "on", "alertnumber", "1", "alerttimespan", "10");
				// Sorting by name would put mail-10 before mail-2; the tests stay under ten mails.
				test(() => Directory.GetFiles(folder, "mail-*.eml").OrderBy(f => f).Select(File.ReadAllText).ToArray());
			}
			finally
			{
				// Alerts are switched off again even when the test fails, and before the SMTP peer
				// stops.
				ConfigPage("emailalert", "off", "alertnumber", "1", "alerttimespan", "10");
				smtp.Stop();
			}
		}

		[Fact]
		public void OfflineUnitSendsOneAlertAndTheConfigPageATestMail()
		{
			WithMail(mails =>
			{
				Peers.DeviceHttp http;
				var addr = Device(out http, "version='3.2.1'", "00112233445566f2", 0, "");
				Outage(addr, http);
				// The leading "\r\n\r\n" ties the match to the first body line after the headers;
				// the state after "to : " is left unchecked.
				Assert.Contains("\r\n\r\n" + addr + " status changed from OK to : ", Assert.Single(mails()));

				ConfigPage("testemail", "Send");
				// The test mail can arrive after the post returns, so this waits up to 10 s for a
				// second file.
				for (DateTime end = DateTime.UtcNow.AddSeconds(10); mails().Length < 2 && DateTime.UtcNow < end; )
					Thread.Sleep(100);
				// The subject comes from the title set in WithMail.
				Assert.Contains("Subject: Alert", mails()[1]);
				Assert.Contains("\r\n\r\nThis is a test.", mails()[1]);
			});
		}

		[Fact]
		public void AlertsKeepToOnePerOutageTheCountAndTheUnitsSetting()
		{
			WithMail(mails =>
			{
				Peers.DeviceHttp a, b, c;
				var addrA = Device(out a, "version='3.2.1'", "00112233445566f3", 0, "");
				var addrB = Device(out b, "version='3.2.1'", "00112233445566f4", 0, "");
				var addrC = Device(out c, "version='3.2.1'", "00112233445566f5", 0, "", "False");
				Outage(addrA, a);
				// This further failed poll must not send a second alert for the same outage.
				addrA.Xml.Update(30);   // the outage goes on
				Outage(addrB, b);   // past one alert in 10 minutes
				// Only A's mail exists, because B's outage fell inside A's 10-minute span after
				// the one allowed alert was used.
				Assert.Contains(addrA + " status changed", Assert.Single(mails()));

				ConfigPage("emailalert", "on", "alertnumber", "1", "alerttimespan", "10");   // starts the count again
				Outage(addrC, c);   // its alert is off
				// Still one mail even though the count was reset, because C was added with
				// selEmail "False".
				Assert.Single(mails());
			});
		}
	}
}
