/*
 * Renders the details page for one registered climate server and applies the edits posted back to
 * it. WriteResponse first works out the server and which history record to show from the query. It
 * then handles a post either as a change of the server's connection settings or as a change of
 * which sensors are shown, and only after that writes HTML, so the page reflects the saved state.
 * The output is a server selector, a settings form, a history summary with record navigation, the
 * record's metadata and attributes, up to four camera tiles drawn by EmitCameraImageFromCameraXml,
 * and one sensor form per device.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Net;
using GarroZo.ClimateXml;
using GarroZo.Logging;

namespace GarroZo {
	/// <summary>
	/// Page responder for KeyPath; every form it writes sends its get or post back to that same
	/// path, so one WriteResponse call both takes the input and redraws the page.
	/// </summary>
	public class WebpageServerDetails : WebServer.IPageResponder {
		/// <summary>
		/// Script used by the connection-type radio buttons: switching type changes the port field
		/// only while it still holds the other type's usual port (80 or 443), so a custom port the
		/// user typed is kept.
		/// </summary>
		private const string _setDefaultPortForAddressTypeScriptBlock = @"
			<script language='Javascript'>
				function checkDefaultPort(addrType)
				{
					if ((addrType == 'http') && (document.UpdateForm.editPort.value == '443'))
					{
						document.UpdateForm.editPort.value = '80';
					}
					else if ((addrType == 'https') && (document.UpdateForm.editPort.value == '80'))
					{
						document.UpdateForm.editPort.value = '443';
					}
				}
			</script>";

		public string Title { get { return "Server Details"; } }
		public string Heading { get { return "Server Details"; } }
		public string KeyPath { get { return "/serverdetails"; } }
		public int Order { get { return -1; } }

		/// <summary>
		/// HTML-encodes any value for output; Convert.ToString turns null into an empty string, so
		/// null fields render as blank cells rather than throwing.
		/// </summary>
		private static string Html(object value) {
			return WebUtility.HtmlEncode(Convert.ToString(value));
		}

		/// <summary>
		/// Writes one camera tile as a small table with the camera address name on top. Below it
		/// comes an error row when the record id is missing from that camera's history, the fetch
		/// time plus state and error message when the state isn't OK, or otherwise the fetch time
		/// and a 240 by 160 image. Writes nothing at all when the snapshot has no source address.
		/// </summary>
		private static void EmitCameraImageFromCameraXml(
				CameraSnapshot TheCameraSnapshot,          // Place the record ID lives on this
				StreamWriter body) {
			if (TheCameraSnapshot.SourceAddress == null) {
				return;
			}
			string tableStyles = "border: 1px solid #c0c0c0;";
			string tsStyles = "color: inherit; background: #c0c0c0; padding-left: 10px; padding-right: 10px;";
			string errStyles = "color: #ffffff; background: #ff0000; padding-left: 10px; padding-right: 10px;";
			// The record id held by the server snapshot's camera entry is looked up in the
			// camera's own history, which may not hold it, giving null.
			CameraHistory.CameraSnapshot TheCameraHistorySnapshot =
				TheCameraSnapshot.SourceAddress.History.GetSnapshotById(TheCameraSnapshot.RecordId);
			body.WriteLine("<table style='{0}' cellspacing=0>", tableStyles);
			body.WriteLine("<tr><td style='{0}'>{1}</td></tr>", tsStyles, Html(TheCameraSnapshot.SourceAddress.Name));
			if (TheCameraHistorySnapshot == null) {
				body.WriteLine("<tr><td style='{0}'>Non-existent record ({1}) referenced</td></tr>", errStyles, TheCameraSnapshot.RecordId);
			} else {
				body.WriteLine("<tr><td style='{0}'>{1}</td></tr>", tsStyles, Util.GetLocalDateString(TheCameraHistorySnapshot.FetchTime));
				if (TheCameraHistorySnapshot.State != CameraState.OK) {
					body.WriteLine("<tr><td style='{0}'>{1}</td></tr>", errStyles, TheCameraHistorySnapshot.State);
					body.WriteLine("<tr><td style='{0}'>{1}</td></tr>", errStyles, Html(TheCameraHistorySnapshot.ErrorMsg));
				} else {
					body.WriteLine("<tr><td style='text-align:center;'>" +
							    "<img style='border: 1px solid #000000;' src='{0}' border=0 width=240 height=160 />" +
								 "</td></tr>",
							    TheCameraSnapshot.ImageFile);
				}
			}
			body.WriteLine("</table>");
		}

		/// <summary>
		/// Reads serverId, recordId or detailsTS, and the post fields from querystringParms. Realm
		/// is read with the indexer, not ContainsKey, whenever a server is found, so it must be
		/// present or a KeyNotFoundException ends the response.
		/// </summary>
		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body) {
			// check the parameters
			int serverId;
			// A missing or non-numeric serverId becomes -1; when GetById finds no address for the
			// id, the page shows only the selector and "No server selected".
			try { serverId = int.Parse(querystringParms["serverId"]); } catch { serverId = -1; }
			ClimateAddr addr = ClimateAddr.GetById(serverId);
			// lets get the query records:
			int recordId = 0;
			if (querystringParms.ContainsKey("recordId")) {
				try { recordId = int.Parse(querystringParms["recordId"]); } catch { recordId = -1; }
			} else if (querystringParms.ContainsKey("detailsTS")) {
				DateTime dt;
				// The typed timestamp is taken as local time, converted to UTC and mapped to the
				// nearest stored record; an unparsable value or a missing address gives -1, so the
				// latest record is shown.
				if (addr != null && DateTime.TryParse(querystringParms["detailsTS"], out dt)) {
					recordId = addr.Xml.GetClosestIdByTimeStamp(TimeKeeper.ConvertLocalTimeToUTC(dt));
				} else {
					recordId = -1;
				}
			}
			// get climate history record sum cx
			int recCnt = 0;
			DateTime firstTime = DateTime.MinValue, lastTime = DateTime.MinValue;
			// recCnt stays 0 without an address, and a count below 1 later stops the page right
			// after the summary.
			if (addr != null) addr.Xml.GetRecordSummary(out recCnt, out firstTime, out lastTime);
			int maxRecordId = (addr != null) ? addr.Xml.GetLastSnapshotId() : -1;
			// Example: with records up to 57, recordId 0, -1 or 80 all become 57, while 12 is
			// kept. Without an address maxRecordId is -1 and snapshot is null, but the page
			// returns before it is used.
			if ((recordId < 1) || (recordId > maxRecordId)) {
				recordId = maxRecordId;
			}
			ServerSnapshot snapshot = (addr != null) ? addr.Xml.GetSnapshotById(recordId) : null;
			// Was the save button pushed?
			ServerSnapshot lastFetchedResult = (addr != null) ? addr.Xml.LastSnapshot : null;
			// A post carrying all five edit fields comes from the settings form; any other post,
			// such as a device's sensor form, is treated as a change of shown sensors. When the
			// user and password boxes were not rendered (see the Realm test further down), a
			// settings post also lands in the sensor branch.
			if (addr != null && querystringParms.ContainsKey("methodPost")) {
				//edit server address info 
				if (querystringParms.ContainsKey("editPort")
					&& querystringParms.ContainsKey("editType")
					&& querystringParms.ContainsKey("editUser")
					&& querystringParms.ContainsKey("editPass")
					&& querystringParms.ContainsKey("editDesc")) {
					int newPort;
					// An invalid port is passed on to ChangeClimateAddrInfo as -1.
					try { newPort = int.Parse(querystringParms["editPort"]); } catch { newPort = -1; }
					if (!Util.LockMode && querystringParms["Realm"].Equals("0")) try {	// the administrator's, as its button shows
						string passwd = querystringParms["editPass"];
						// The password box is prefilled with a mask of the stored password, so
						// receiving that mask back means the password was left alone and the
						// stored one is kept.
						if (Util.StringIsMask(passwd)) passwd = addr.Password;
						ClimateAddr.ChangeClimateAddrInfo(addr, Util.ParseAddressType(querystringParms["editType"]), newPort, querystringParms["editDesc"], querystringParms["editUser"], passwd);
						// Saving happens before any HTML is written, so the form below already
						// shows the new values.
						ClimateAddr.SaveClimateAddrs();
					} catch (Exception ex) {
						// A failed change or save is only logged at Info level; the page still
						// renders with whatever state the address has.
						Logger.Log(LogLevel.Info, "In save climate addr, caught exception {0}", ex.ToString());
					}
				} else if (lastFetchedResult != null && lastFetchedResult.Devices != null) {
					//change sensor's status part
					bool foundDevice = false;
					ArrayList shownIndexes = new ArrayList();
					foreach (KeyValuePair<string, DeviceSnapshot> dv in lastFetchedResult.Devices) {
						foreach (KeyValuePair<string, SensorSnapshot> sn in dv.Value.Sensors) {
							// Example: device index 2 and sensor index 5 give the key d2-s5,
							// matching the checkbox names written in the sensor table.
							string htmlKey = "d" + dv.Value.Index + "-s" + sn.Value.Index;
							if (querystringParms.ContainsKey(htmlKey)) {
								sn.Value.Shown = false;
								foundDevice = true;
								shownIndexes.Add(sn.Value.Index);
							}
						}
						// Only the first device with any ticked sensor is updated: its ticked
						// sensors become shown and all its others hidden, the result is cached,
						// and the scan stops. Each device has its own form, so a post carries one
						// device's boxes.
						if (foundDevice) {
							foreach (KeyValuePair<string, SensorSnapshot> sn in dv.Value.Sensors) {
								if (shownIndexes.Contains(sn.Value.Index)) {
									sn.Value.Shown = true;
								} else {
									sn.Value.Shown = false;
								}
							}
							Util.SaveSensorShownStatusToCache(dv.Value);
							break;
						}
					}
				}
			}
			body.WriteLine("<hr>");
			body.WriteLine("<h3 style='text-align:center;'><a href='servers'>Return To Server List</a></h3>");
			// The server selector
			body.WriteLine(_setDefaultPortForAddressTypeScriptBlock);
			body.WriteLine("<form action='/serverdetails' enctype='application/x-www-form-urlencoded' method='get'>");
			body.WriteLine("<table align=center></tr>");
			body.WriteLine("<td style='text-align:right;'>Select Server:</td>");
			body.WriteLine("<td style='text-alisgn:left;'><select name='serverId' onChange='this.form.submit()'>");
			// -1 leaves no option selected when no server was found.
			int curServerId = -1;
			if (addr != null) {
				curServerId = addr.Id;
			}
			// Changing the selection submits the form at once, reloading the page for the chosen
			// id with the latest record.
			foreach (ClimateAddr a in ClimateAddr.NameSortedAddrs) {
				body.WriteLine("<option value={0} {1}>{2}</option>",
					a.Id,
					(curServerId == a.Id) ? "selected" : "",
					Html(a.Name));
			}
			body.WriteLine("</select></td>");
			body.WriteLine("</tr></table>");
			body.WriteLine("</form>");
			// Done with the server selector
			body.WriteLine("<br>");
			// Everything after this needs an address.
			if (addr == null) {
				body.WriteLine("<p>No server selected</p>");
				return;
			}
			// The address info form
			body.WriteLine("<form name='UpdateForm' action='/serverdetails' enctype='application/x-www-form-urlencoded' method='post'>");
			// The hidden id keeps the post on the same server.
			body.WriteLine("<input type=hidden name='serverId' value='{0}'/>", addr.Id);
			body.WriteLine("<div class=heading>Console Information</div>");
			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Server Name or IP Address:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'>{0}</td>", Html(addr.HostName ?? addr.HostIPAddress));
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Connection Type:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type='radio' name='editType' value='HTTP' {0} onclick=\"checkDefaultPort('http');\" />HTTP&nbsp;&nbsp;<INPUT type='radio' name='editType' value='HTTPS' {1} onclick=\"checkDefaultPort('https');\">HTTPS</td>",
				(addr.AddressType == TypeOfAddress.HTTP) ? "CHECKED" : string.Empty, (addr.AddressType == TypeOfAddress.HTTPS) ? "CHECKED" : string.Empty);
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Server Port:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type=text name='editPort' value='{0}' /></td>", addr.WebPort);
			body.WriteLine("</tr>");
			// Credential boxes appear in lock mode or for realm 0; in every other case the posted
			// form lacks editUser and editPass.
			if (Util.LockMode || querystringParms["Realm"].Equals("0")) {
				body.WriteLine("<tr>");
				body.WriteLine("<td align=right>Server Admin Log-In User Name:</td>");
				body.WriteLine("<td style='padding-left: 0.5em;'><input type=text name='editUser' value='{0}'/></td>", Html(addr.Username));
				body.WriteLine("</tr>");
				body.WriteLine("<tr>");
				body.WriteLine("<td align=right>Server Admin Log-In Password:</td>");
				body.WriteLine("<td style='padding-left: 0.5em;'><input type=password name='editPass' value='{0}'></td>", Util.MaskAstring(addr.Password));
				body.WriteLine("</tr>");
			}
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Server Description:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type=text name='editDesc' value='{0}'></td>", Html(addr.Description));
			body.WriteLine("</tr>");
			body.WriteLine("</table>");
			// Update is enabled only outside lock mode and for realm 0, the same test that guards
			// the save above.
			body.WriteLine("<table align=center><tr><td style='padding-top: 1ex;'><input {0} type=submit value='Update' /></td></tr></table>",
				(!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</form>");
			// The climate history record query form
			body.WriteLine("<hr><div class=heading>Climate History Information</div>");
			// allow history export to downloadable csv
			if (recCnt > 0) {
				// The CSV link puts the server id, 0 and the last record id into its path.
				body.WriteLine("<h3><a href='/sensorlog{0}-0-{1}.csv'>Click here to download server's sensor data</a></h3>", addr.Id, maxRecordId);
			}
			body.WriteLine("<div class=heading>Summary</div>");
			body.WriteLine("<table border=0 cellspacing=3 cellpadding=3 width='100%'>");
			if (recCnt > 0) {
				body.WriteLine("<tr>");
				body.WriteLine("<td width='30%' align=left><b>First Timestamp</b></td>");
				body.WriteLine("<td align='center'><b>Records Found</b></td>");
				body.WriteLine("<td width='30%' align='right'><b>Last Timestamp</b></td>");
				body.WriteLine("</tr>");
				body.WriteLine("<tr>");
				body.WriteLine("<td align=left>{0}</td>", Util.GetLocalDateString(firstTime));
				body.WriteLine("<td align=center>{0}</td>", recCnt);
				body.WriteLine("<td align=right>{0}</td>", Util.GetLocalDateString(lastTime));
				body.WriteLine("</tr>");
			} else {
				body.WriteLine("<tr><td colspan='3' align=center><b>No Detail Records Found.</b></td></tr>");
			}
			// Without records there is no snapshot to show, so the table is closed and the page
			// ends here.
			if (recCnt < 1) {
				body.WriteLine("</table>");
				return;
			}
			body.WriteLine("<tr></tr>");
			body.WriteLine("<form action='/serverdetails' enctype='application/x-www-form-urlencoded' method='get'>");
			body.WriteLine("<tr>");
			// A negative id from the neighbour lookups means there is no record in that direction,
			// and the label is shown without a link.
			int prevRecordId = addr.Xml.GetPrevSnapshotId(recordId);
			body.WriteLine("<td align=left>{0}</td>", (prevRecordId >= 0)
				? string.Format("<a href='serverdetails?serverId={0}&recordId={1}'>Prev Record</a>", addr.Id, prevRecordId)
				: "Prev Record");
			body.WriteLine("<td align=center><b>Viewing Details From</b><br>");
			body.WriteLine("<input type=hidden name=serverId value={0} />", addr.Id);
			// The box is prefilled with the viewed record's local time, so submitting it unchanged
			// reloads the same record through detailsTS.
			body.WriteLine("<input size=17 type=text name=detailsTS value='{0}' /><br>", Util.GetLocalDateString(snapshot.FetchTime));
			body.WriteLine("<input type=submit value='Show Different Time' />");
			body.WriteLine("</td>");
			int nextRecordId = addr.Xml.GetNextSnapshotId(recordId);
			body.WriteLine("<td align=right>{0}</td>", (nextRecordId >= 0)
				? string.Format("<a href='serverdetails?serverId={0}&recordId={1}'>Next Record</a>", addr.Id, nextRecordId)
				: "Next Record");
			body.WriteLine("</tr>");
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			body.WriteLine("<br>");
			body.WriteLine("<div class=heading>Record Metadata</div>");
			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.WriteLine("<tr><td style='text-align:right;'>Status:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", snapshot.State);
			body.WriteLine("<tr><td style='text-align:right;'>Timestamp:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Util.GetLocalDateString(snapshot.FetchTime));
			// The plural "s" is added only for timeouts above 1.
			body.WriteLine("<tr><td style='text-align:right;'>Timeout:</td><td style='padding-left: 0.5em;'>{0} second{1}</td></tr>", snapshot.Timeout, (snapshot.Timeout > 1) ? "s" : "");
			if (snapshot.State != ClimateXml.ClimateXmlState.OK) {
				body.WriteLine("<tr><td style='text-align:right;'>Message:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.Message));
			}
			body.WriteLine("</table>");
			// A failed fetch has no attributes, cameras or devices worth showing, so the page
			// stops after its message.
			if (snapshot.State != ClimateXml.ClimateXmlState.OK) {
				// Don't emit any more detail
				return;
			}
			// Server attributes
			body.WriteLine("<br>");
			body.WriteLine("<div class=heading>Server Attributes</div>");
			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.WriteLine("<tr><td style='text-align:right;'>Host:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.Host));
			body.WriteLine("<tr><td style='text-align:right;'>Address:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.Address));
			body.WriteLine("<tr><td style='text-align:right;'>Address Backup:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.AddressBackup));
			body.WriteLine("<tr><td style='text-align:right;'>Name:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.Name));
			body.WriteLine("<tr><td style='text-align:right;'>Version:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.ProductVersion));
			body.WriteLine("<tr><td style='text-align:right;'>PVersion:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.PVersion));
			body.WriteLine("<tr><td style='text-align:right;'>Mac Address:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.MacAddress));
			body.WriteLine("<tr><td style='text-align:right;'>Company:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.Company));
			body.WriteLine("<tr><td style='text-align:right;'>Company URL:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.CompanyURL));
			body.WriteLine("<tr><td style='text-align:right;'>Support Email:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.SupportEmail));
			body.WriteLine("<tr><td style='text-align:right;'>Support Phone:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.SupportPhone));
			body.WriteLine("<tr><td style='text-align:right;'>Buzzer:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.Buzzer));
			body.WriteLine("<tr><td style='text-align:right;'>Temp Unit:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Html(snapshot.TemperatureUnit));
			body.WriteLine("</table>");
			// Camera attributes
			body.WriteLine("<br>");
			// Cameras are laid out two per row in at most two rows, so only the first four are
			// drawn. Example: three cameras give cameras 0 and 1 on the first row and camera 2
			// beside a blank cell on the second.
			if (snapshot.Cameras.Count > 0) {
				//We have 4 camera  slots
				body.WriteLine("<div class=heading>Cameras</div>");
				body.WriteLine("<table border=0 cellspacing=3 cellpadding=0>");
				body.WriteLine("<tr><td>");
				// determine if there's a cam up top:
				if (snapshot.Cameras.Count > 0) {
					EmitCameraImageFromCameraXml(snapshot.Cameras[0], body);
				} else {
					body.WriteLine("&nbsp;");
				}
				body.WriteLine("</td><td>");
				if (snapshot.Cameras.Count > 1) {
					EmitCameraImageFromCameraXml(snapshot.Cameras[1], body);
				} else {
					body.WriteLine("&nbsp;");
				}
				body.WriteLine("</td></tr>");
				if (snapshot.Cameras.Count > 2) {
					body.WriteLine("<tr><td>");
					EmitCameraImageFromCameraXml(snapshot.Cameras[2], body);
					body.WriteLine("</td><td>");
					if (snapshot.Cameras.Count > 3) {
						EmitCameraImageFromCameraXml(snapshot.Cameras[3], body);
					} else {
						body.WriteLine("&nbsp;");
					}
					body.WriteLine("</td></tr>");
				}
				body.WriteLine("</table>");
			}
			// devices
			body.WriteLine("<br>");
			foreach (KeyValuePair<string, DeviceSnapshot> dev in snapshot.Devices) {
				DeviceSnapshot latestDeviceSnapshot = null;
				// The device is matched by key in the newest snapshot so its sensors' Shown flags
				// can set the checkboxes; it stays null when that snapshot no longer has the
				// device.
				if (lastFetchedResult != null && lastFetchedResult.Devices != null) lastFetchedResult.Devices.TryGetValue(dev.Key, out latestDeviceSnapshot);
				body.WriteLine("<div class=heading>Device {0}</div>", Html(dev.Value.DeviceId));
				// Each device gets its own form, so its Submit sends only its own checkboxes plus
				// serverId.
				body.WriteLine("<form action='/serverdetails' enctype='application/x-www-form-urlencoded' method='post'>");
				body.WriteLine("<table border=0 cellspacing=2>");
				body.WriteLine("<tr style='font-style: italic;'><td>Name</td><td>Type</td><td>Available</td><td>Index</td></tr>");
				body.WriteLine("<input type=hidden name='serverId' value='{0}'/>", addr.Id);
				body.WriteLine("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", Html(dev.Value.Name), Html(dev.Value.Type), Html(dev.Value.Available), dev.Value.Index);
				body.WriteLine("</table>");

				body.WriteLine("<div class=heading>Sensors</div>");
				body.WriteLine("<table border=0 cellspacing=2>");
				body.WriteLine("<tr style='font-style: italic;'><td>Show</td><td>Key</td><td>Value</td><td>Name</td><td>Min</td><td>Max</td><td>Type</td><td>Trip<br />Type</td><td>Trip<br />Threshold</td><td>Notification</td></tr>");
				foreach (KeyValuePair<string, SensorSnapshot> sSnapshot in dev.Value.Sensors) {
					SensorSnapshot latestSensorSnapshot = null;
					if (latestDeviceSnapshot != null) latestDeviceSnapshot.Sensors.TryGetValue(sSnapshot.Key, out latestSensorSnapshot);
					// Config.TemperatureUnit decides which temperature keys are skipped: 1 skips
					// keys containing tempc, 2 skips tempf, and 3 skips the one that does not
					// match the server's own unit. So under 3, a server reporting C shows its
					// tempc keys but not its tempf keys.
					if (Config.TemperatureUnit == 1 && sSnapshot.Key.ToLower().Contains("tempc")) {
						continue;
					} else if (Config.TemperatureUnit == 2 && sSnapshot.Key.ToLower().Contains("tempf")) {
						continue;
					} else if (Config.TemperatureUnit == 3 &&
							((sSnapshot.Key.ToLower().Contains("tempf") && snapshot.TemperatureUnit == "C") ||
							(sSnapshot.Key.ToLower().Contains("tempc") && snapshot.TemperatureUnit == "F"))) {
						continue;
					}
					// The row is left open after the Type cell; the alarm loop or the single empty
					// cell below closes it.
					body.Write("<tr><td><input type='checkbox' name='d{6}-s{7}' value='0' {8} /></td><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td>",
						Html(sSnapshot.Value.Name), Html(sSnapshot.Value.Value), Html(sSnapshot.Value.NiceName), Html(sSnapshot.Value.Min), Html(sSnapshot.Value.Max), Html(sSnapshot.Value.Type), dev.Value.Index, sSnapshot.Value.Index, (latestSensorSnapshot != null && latestSensorSnapshot.Shown)?" checked='checked'":"");
					if (sSnapshot.Value.Alarms.Count > 0) {
						bool firstRow = true;
						foreach (AlarmEntity al in sSnapshot.Value.Alarms) {
							string ltype=al.LimitType.ToString();
							//em alarm limitType differ from wd's, wd5000 DA fs500 ..., enums are different
							if (Util.IsEmDevice(dev.Value)) {
								//EMlimitType.Warn=0, limitType.Min=0
								//EMlimitType.Trip=1, limitType.Max=1
								ltype = (al.LimitType == LimitType.Low) ? "Warn" : "Trip";
							}
							// The first alarm fills the trip columns of the row already open; each
							// further alarm starts a new row padded with seven empty cells so its
							// values line up under the same three columns.
							string partialRow = "<tr><td></td><td></td><td></td><td></td><td></td><td></td><td></td><td>{0}</td><td>{1}</td><td>{2}</td></tr>";
							if (firstRow) {
								partialRow = "<td>{0}</td><td>{1}</td><td>{2}</td></tr>";
								firstRow = false;
							}
							// The notification text is rendered for the parent server's type.
							body.WriteLine(partialRow, Html(ltype), Html(al.Limit), Html(al.NotificationType.ToString(dev.Value.ParentServer.ServerType)));
						}
					} else {
						body.WriteLine("<td></td></tr>");
					}
				}
				body.WriteLine("</table><br>");
				body.WriteLine("<input type=submit value='Submit' />");
				body.WriteLine("</form><br><br>");
			}// end of for each device
		}
	}
}
