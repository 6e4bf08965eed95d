/*
 * Builds the HTML dashboard page that summarises every climate server in ClimateAddr.ClimateAddrs.
 * WriteResponse first applies any camera or normal-reading toggles from the query string to Config
 * and saves them. It then wraps each address in a Dashboard snapshot and sorts the tiles into
 * alarm, error and normal groups. Each group is rendered as a table of EmitDashboardBlock cells,
 * camsPerRow per row. When cameras are shown, a generated script rotates each tile's image every
 * ten seconds, using the image id that the Dashboard was given.
 */
namespace GarroZo {
	public class WebpageDashboard : WebServer.IPageResponder {
		public WebpageDashboard() {
		}

		private readonly int camsPerRow = Config.DashboardCamerasPerRow;
		public string Title { get { return "Dashboard View"; } }
		public string Heading { get { return "Dashboard"; } }
		/// <summary>
		/// The dashboard is served at the root path when DefaultHomepage is 0 and at "/dashboard"
		/// otherwise, and the toggle form posts back to the same path.
		/// </summary>
		public string KeyPath { get { return (Config.DefaultHomepage == 0 ? "/" : "/dashboard"); } }
		/// <summary>
		/// Returns 1 only when DefaultHomepage is 1, and 0 for any other value.
		/// </summary>
		public int Order { get { return (Config.DefaultHomepage == 1 ? 1 : 0); } }

		public void WriteResponse(System.Collections.Generic.Dictionary<string, string> querystringParms, System.IO.StreamWriter body) {
			// Settings change only when the request carries a "methodGet" key, so a plain page
			// load or the 60-second refresh never rewrites the config. Each flag is saved only
			// when the submitted value differs from the current one, so resubmitting the same
			// choice causes no file write, and values other than "yes" or "no" are ignored.
			if (querystringParms.ContainsKey("methodGet")) {
				if (querystringParms.ContainsKey("cameras")) {
					if (querystringParms["cameras"] == "yes" && !Config.ShowDashboardCameras) {
						Config.ShowDashboardCameras = true;
						Config.SaveConfigFile();
					}
					else if (querystringParms["cameras"] == "no" && Config.ShowDashboardCameras) {
						Config.ShowDashboardCameras = false;
						Config.SaveConfigFile();
					}
				}
				if (querystringParms.ContainsKey("normals")) {
					if (querystringParms["normals"] == "yes" && !Config.ShowDashboardNormals) {
						Config.ShowDashboardNormals = true;
						Config.SaveConfigFile();
					}
					else if (querystringParms["normals"] == "no" && Config.ShowDashboardNormals) {
						Config.ShowDashboardNormals = false;
						Config.SaveConfigFile();
					}
				}
			}

			// The page reloads itself every 60 seconds, which rebuilds every Dashboard from each
			// address's latest snapshot.
			body.WriteLine("<meta http-equiv='refresh' content='{0}' />", 60);
			body.WriteLine("<form action='{0}' enctype='application/x-www-form-urlencoded' method='get'>", KeyPath);
			body.WriteLine("<div style='text-align: right;'>");
			// The two radio buttons share one name, so exactly one is checked: "Show" when the
			// flag is true, "Don't Show" otherwise; clicking either submits the form at once.
			body.WriteLine("Camera Images:&nbsp;&nbsp;&nbsp;<input type='radio' name='cameras' id='camerasYes' value='yes' {0} onclick='this.form.submit();' /><label for='camerasYes'><i>Show</i></label>&nbsp;" +
			               "<input type='radio' name='cameras' id='camerasNo' value='no' {1} onclick='this.form.submit();' /><label for='camerasNo'><i>Don't Show</i></label>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;",
			               Config.ShowDashboardCameras ? "checked='checked'" : "",
			               Config.ShowDashboardCameras ? "" : "checked='checked'");
			body.WriteLine("<span style='color: rgb(0, 128, 0); font-weight: bold;'>Normal</span> Readings:&nbsp;&nbsp;&nbsp;<input type='radio' name='normals' id='normalsYes' value='yes' {0} onclick='this.form.submit();' /><label for='normalsYes'><i>Show</i></label>&nbsp;" +
			               "<input type='radio' name='normals' id='normalsNo' value='no' {1} onclick='this.form.submit();' /> <label for='normalsNo'><i>Don't Show</i></label>&nbsp;<br/>",
			               Config.ShowDashboardNormals ? "checked='checked'" : "",
			               Config.ShowDashboardNormals ? "" : "checked='checked'");
			body.WriteLine("</div></form>");
			body.WriteLine("<hr />");

			// Untyped lists hold Dashboard objects and are cast back in the render loops below;
			// tiles keep the order of ClimateAddr.ClimateAddrs within each group.
			var alarmDashboards = new System.Collections.ArrayList();
			var errorDashboards = new System.Collections.ArrayList();
			var normalDashboards = new System.Collections.ArrayList();

			// Every address gets the next id starting at 0, so the ids are exactly 0 to
			// imageIdCount-1. The rotate loop relies on this to index count[] and to find 'img'+i.
			int imageIdCount = 0;
			int camsPerRow = Config.DashboardCamerasPerRow;
			// The script is always built, even when it is not written out; count[id] of -1 marks a
			// tile that must not rotate, and 0 starts rotation at its first image.
			string javascript = "var count = new Array();\n";
			javascript += "var imgs = new Array();\n";
			foreach (var addr in ClimateAddr.ClimateAddrs) {
				var dash = new Dashboard(addr, imageIdCount);
				imageIdCount++;
				if (dash.DataState == Dashboard.ServerDataState.OK) {
					if (dash.Snapshot.Cameras != null) {
						// A server with zero or one camera gets -1, so its single image stays put.
						if (dash.Snapshot.Cameras.Count < 2)
							javascript += string.Format("count[{0}]=-1;\n", dash.ImageId); // dont rotate with less than 2 cams
						else {
							int count = 0;
							javascript += string.Format("imgs[{0}]=new Array();\n", dash.ImageId);
							foreach (var camSnap in dash.Snapshot.Cameras) {
								// Only cameras with an image file are numbered, so imgs[id] is
								// dense; for example three cameras with the middle one lacking a
								// file give imgs[id][0] and imgs[id][1].
								if (camSnap.ImageFile != null) {
									javascript += string.Format("imgs[{0}][{1}]='{2}';\n", dash.ImageId, count, JsString(camSnap.ImageFile));
									count++;
								}
							}
							// All cameras lacking files leaves imgs[id] empty, so -1 stops rotate
							// from indexing into it.
							if (count == 0)
								javascript += string.Format("count[{0}]=-1;\n", dash.ImageId); // dont rotate without images
							else
								javascript += string.Format("count[{0}]=0;\n", dash.ImageId);
						}
					}
					else
						javascript += string.Format("count[{0}]=-1;\n", dash.ImageId); // dont rotate without cameras
				}
				else
					javascript += string.Format("count[{0}]=-1;\n", dash.ImageId); // dont rotate offline camera
				// sort into error, alarm or normal lists
				if (dash.DataState == Dashboard.ServerDataState.Error) {
					// Error takes priority, so a failed server is never treated as an alarm.
					errorDashboards.Add(dash);
				}
				else if (dash.DataState == Dashboard.ServerDataState.NotContacted || dash.HighestAlarmState == ClimateXml.AlarmState.Clear) {
					normalDashboards.Add(dash);
				}
				else {
					alarmDashboards.Add(dash);
				}
			}
			// Every 10 seconds rotate advances each active counter and wraps it at the array
			// length, so with three images the shown index goes 0, 1, 2, 0; the trailing
			// setTimeout starts the cycle and each run schedules the next.
			javascript += "\r\nfunction rotate(){\r\nfor(var i=0;i<" + imageIdCount + ";++i){\r\n" +
			              "if(count[i]!=-1){\r\n++count[i];\r\nif(count[i]>=imgs[i].length)count[i]=0;\r\n" +
			              "document.getElementById('img'+i).src=imgs[i][count[i]];}}\r\n" +
			              "setTimeout('rotate();',10000);}\r\nsetTimeout('rotate();',10000);\r\n";

			// Without camera images no img elements exist, so the script is left out so that it
			// does not touch missing elements.
			if (Config.ShowDashboardCameras)
				body.WriteLine("<script type='text/javascript'>\n{0}</script>", javascript);

			// Sections appear in the order alarms, errors, normals, and an empty group writes no
			// heading or table at all.
			if (alarmDashboards.Count > 0) {
				int count = 0;
				body.WriteLine("<div style='text-align: center;'>");
				body.WriteLine("<span style='font-size: 150%; font-weight: bold;'>Alarm Notifications</span>");
				body.WriteLine("<table border='0' style='margin-top: 30px;' cellspacing='10'>");
				foreach (Dashboard dash in alarmDashboards) {
					// A row opens before every camPerRow-th tile and closes after it; for example
					// with 3 per row, tiles 0 to 2 form the first row and tile 3 opens the second.
					if (count % camsPerRow == 0)
						body.Write("<tr>");
					EmitDashboardBlock(dash, body, Config.ShowDashboardCameras, Config.ShowDashboardNormals);
					count++;
					if (count % camsPerRow == 0)
						body.Write("</tr>");
				}
				body.WriteLine("</table>");
				body.WriteLine("</div><hr />");

			}
			if (errorDashboards.Count > 0) {
				int count = 0;
				body.WriteLine("<div style='text-align: center;'>");
				body.WriteLine("<span style='font-size: 150%; font-weight: bold;'>Error Notifications</span>");
				body.WriteLine("<table border='0' style='margin-top: 30px;' cellspacing='10'>");
				foreach (Dashboard dash in errorDashboards) {
					if (count % camsPerRow == 0)
						body.Write("<tr>");
					EmitDashboardBlock(dash, body, Config.ShowDashboardCameras, Config.ShowDashboardNormals);
					count++;
					if (count % camsPerRow == 0)
						body.Write("</tr>");
				}
				body.WriteLine("</table></div><hr />");
			}
			if (normalDashboards.Count > 0) {
				int count = 0;
				body.WriteLine("<div style='text-align: center;'>");
				body.WriteLine("<span style='font-size: 150%; font-weight: bold;'>Normal Notifications</span>");
				body.WriteLine("<table border='0' style='margin-top: 30px;' cellspacing='10'>");
				foreach (Dashboard dash in normalDashboards) {
					if (count % camsPerRow == 0)
						body.Write("<tr>");
					EmitDashboardBlock(dash, body, Config.ShowDashboardCameras, Config.ShowDashboardNormals);
					count++;
					if (count % camsPerRow == 0)
						body.Write("</tr>");
				}
				body.WriteLine("</table></div><hr />");
			}
		}

		// Represents state of the dashboard
		private class Dashboard {
			/// <summary>
			/// Numbered from least to most usable data; the order of the values is what
			/// NormalComparer compares.
			/// </summary>
			public enum ServerDataState {
				NotContacted = 0,	// Server not polled yet
				Error = 1,			// Error connecting to server
				OK = 2				// Got data
			}

			private readonly ClimateAddr address;
			private readonly ClimateXml.SensorSnapshot[] allSensors;
			private readonly ServerDataState dataState;
			private readonly ClimateXml.AlarmState highestAlarmState;
			private readonly int imageId; // for javascript camera rotation
			private readonly ClimateXml.ServerSnapshot snapshot;

			/// <summary>
			/// Captures the address's LastSnapshot once, so all properties describe a single point
			/// in time even if the address is polled again while the page is built.
			/// </summary>
			public Dashboard(ClimateAddr TheAddress, int TheImageId) {
				address = TheAddress;
				imageId = TheImageId;
				snapshot = address.Xml.LastSnapshot;
				highestAlarmState = ClimateXml.AlarmState.Clear;

				var clearSensors = new System.Collections.Generic.List<ClimateXml.SensorSnapshot>();
				var NearTrips = new System.Collections.Generic.List<ClimateXml.SensorSnapshot>();
				var Trips = new System.Collections.Generic.List<ClimateXml.SensorSnapshot>();
				var allSensorsList = new System.Collections.Generic.List<ClimateXml.SensorSnapshot>();

				// A null snapshot means the server was never polled, and any non-OK state means
				// the last poll failed; in both cases AllSensors stays empty and HighestAlarmState
				// stays Clear.
				if (snapshot == null)
					dataState = ServerDataState.NotContacted;
				else if (snapshot.State != ClimateXml.ClimateXmlState.OK)
					dataState = ServerDataState.Error;
				else {
					dataState = ServerDataState.OK;
					foreach (var dev in snapshot.Devices) {
						foreach (var sens in dev.Value.Sensors) {
							// Hidden sensors are skipped entirely and count towards neither the
							// alarm level nor the list.
							if (sens.Value.Shown) {
								// TemperatureUnit 1 drops keys containing "tempc", 2 drops
								// "tempf", and 3 keeps only the scale the server itself reports,
								// dropping tempf on a "C" server and tempc on an "F" server. The
								// match is on the lower-cased key.
								if (Config.TemperatureUnit == 1 && sens.Key.ToLower().Contains("tempc"))
									continue;
								if (Config.TemperatureUnit == 2 && sens.Key.ToLower().Contains("tempf"))
									continue;
								if (Config.TemperatureUnit == 3 && ((sens.Key.ToLower().Contains("tempf") && snapshot.TemperatureUnit == "C") || (sens.Key.ToLower().Contains("tempc") && snapshot.TemperatureUnit == "F")))
									continue;
								var state = sens.Value.State;
								allSensorsList.Add(sens.Value);
								// The worst state is taken as the largest enum value seen,
								// starting from Clear, so this relies on AlarmState being ordered
								// by severity.
								if (state > highestAlarmState)
									highestAlarmState = state;
								if (state == ClimateXml.AlarmState.Trip)
									Trips.Add(sens.Value);
								else if (state == ClimateXml.AlarmState.NearTrip)
									NearTrips.Add(sens.Value);
								else
									clearSensors.Add(sens.Value);
							}
						}
					}
				}

				allSensors = allSensorsList.ToArray();
			}

			#region Properties
			public ClimateAddr Address { get { return address; } }
			public int ImageId { get { return imageId; } }
			public ClimateXml.ServerSnapshot Snapshot { get { return snapshot; } }
			public ServerDataState DataState { get { return dataState; } }
			public ClimateXml.AlarmState HighestAlarmState { get { return highestAlarmState; } }
			public ClimateXml.SensorSnapshot[] AllSensors { get { return allSensors; } }
			#endregion
		}

		private class NormalComparer : System.Collections.IComparer {
			/// <summary>
			/// Orders by DataState ascending, so NotContacted sorts before Error and Error before
			/// OK.
			/// </summary>
			public int Compare(object Obj1, object Obj2) {
				var d1 = (Dashboard)Obj1;
				var d2 = (Dashboard)Obj2;
				return d1.DataState.CompareTo(d2.DataState);
			}
		}

		// compare two Dashboards by highest alarm state, most severe first
		private class TripComparer : System.Collections.IComparer {
			/// <summary>
			/// Returning 1 when the first is less severe puts higher alarm states earlier in an
			/// ascending sort.
			/// </summary>
			public int Compare(object Obj1, object Obj2) {
				var d1 = (Dashboard)Obj1;
				var d2 = (Dashboard)Obj2;
				if (d1.HighestAlarmState < d2.HighestAlarmState)
					return 1;
				else if (d1.HighestAlarmState > d2.HighestAlarmState)
					return -1;
				else
					return 0;
			}
		}

		private const int imageWidth = 240;
		private const int imageHeight = 180;

		/// <summary>
		/// Converts any value to text and HTML-encodes it so that names, hosts and URIs cannot
		/// break the surrounding markup or attribute quotes.
		/// </summary>
		private static string Html(object value) {
			return System.Net.WebUtility.HtmlEncode(System.Convert.ToString(value));
		}

		private static string JsString(string value) {
			var sb = new System.Text.StringBuilder();
			foreach (char c in value) {
				if (c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&' || c < 0x20 || c == '\u2028' || c == '\u2029')
					sb.AppendFormat("\\u{0:x4}", (int)c);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// showNormals is the "show normals" setting. When it is false, the header is coloured
		/// and only Trip and NearTrip rows are listed. When it is true, the header is plain and
		/// every row is listed.
		/// </summary>
		private static void EmitDashboardBlock(Dashboard TheDashboard, System.IO.StreamWriter body, bool showCameras, bool showNormals) {
			// The header colour follows the worst state, while the link URI and name always come
			// from the address.
			string Color;
			// Placeholder image for servers with no camera image, including every not-contacted or
			// error server, whose Snapshot is not read here.
			string URI = "static/cam_gray.png";
			string[] Label = new string[2];

			if (TheDashboard.DataState == Dashboard.ServerDataState.NotContacted) {
				Color = "250, 250, 20"; // yellow
				Label[0] = TheDashboard.Address.Name;
				Label[1] = string.Empty;
			}
			else if (TheDashboard.DataState == Dashboard.ServerDataState.Error) {
				Color = "250, 250, 20"; // yellow
				Label[0] = TheDashboard.Address.Name;
				Label[1] = string.Empty;
			}
			else if (TheDashboard.HighestAlarmState == ClimateXml.AlarmState.Trip) {
				Color = "240, 128, 128"; // red
				// Uses the first camera with an image file, matching imgs[id][0] in the rotation
				// script.
				if (TheDashboard.Snapshot.Cameras != null && TheDashboard.Snapshot.Cameras.Count > 0) {
					foreach (var cam in TheDashboard.Snapshot.Cameras) {
						if (cam.ImageFile != null) {
							URI = cam.ImageFile;
							break;
						}
					}
				}
				Label[0] = TheDashboard.Address.Name;
				Label[1] = TheDashboard.Snapshot.Host;
			}
			else if (TheDashboard.HighestAlarmState == ClimateXml.AlarmState.NearTrip) {
				Color = "255, 250, 205"; // yellow
				if (TheDashboard.Snapshot.Cameras != null && TheDashboard.Snapshot.Cameras.Count > 0) {
					foreach (var cam in TheDashboard.Snapshot.Cameras) {
						if (cam.ImageFile != null) {
							URI = cam.ImageFile;
							break;
						}
					}
				}
				Label[0] = TheDashboard.Address.Name;
				Label[1] = TheDashboard.Snapshot.Host;
			}
			else { // no alarm, show the first camera image
				Color = "144, 238, 144"; // green
				if (TheDashboard.Snapshot.Cameras != null && TheDashboard.Snapshot.Cameras.Count > 0) {
					foreach (var cam in TheDashboard.Snapshot.Cameras) {
						if (cam.ImageFile != null) {
							URI = cam.ImageFile;
							break;
						}
					}
				}
				Label[0] = TheDashboard.Address.Name;
				Label[1] = TheDashboard.Snapshot.Host;
			}

			body.WriteLine("<td style='vertical-align: top; text-align: center;' width='{0}'>", imageWidth);
			// The coloured background and border are applied only when normal readings are hidden;
			// with normals shown the header stays plain and the row colours carry the state.
			body.WriteLine("<div style='{3}'><a href='{2}' style='text-decoration: none; color: rgb(0, 0, 0);'><div style='font-size: 115%; font-weight: bold;'>{0}<br /><i style='font-size: 85%; font-weight: normal;'>{1}</i></div></a></div>", Html(Label[0]), Html(Label[1]), Html(TheDashboard.Address.WebURI), showNormals ? "" : "background-color: rgb(" + Color + "); border: 1px solid black;");
			// The id "img" plus ImageId is what the rotation script looks up to swap this image.
			if (showCameras)
				body.WriteLine("<div><a href='{0}'><img src='{1}' style='border: 1px solid black; margin-top: 5px;' width='{2}' height='{3}' id='{4}' /></a></div>", Html(TheDashboard.Address.WebURI), Html(URI), imageWidth, imageHeight, "img" + TheDashboard.ImageId);

			// First pass: the table is written only when normals are shown or at least one listed
			// sensor is in Trip, so a server whose worst state is NearTrip gets the empty
			// placeholder table when normals are hidden.
			bool anyTrip = false;
			foreach (var sens in TheDashboard.AllSensors) {
				var state = sens.State;
				// This filter also matches dew point names and tests the sensor Name rather than
				// the dictionary key that the Dashboard constructor used.
				if (Config.TemperatureUnit == 1 && (sens.Name.ToLower().Contains("tempc") || sens.Name.ToLower().Contains("dewptc")))
					continue;
				if (Config.TemperatureUnit == 2 && (sens.Name.ToLower().Contains("tempf") || sens.Name.ToLower().Contains("dewptf")))
					continue;
				if (Config.TemperatureUnit == 3 && (((sens.Name.ToLower().Contains("tempf") || sens.Name.ToLower().Contains("dewptf")) && TheDashboard.Snapshot.TemperatureUnit == "C") || ((sens.Name.ToLower().Contains("tempc") || sens.Name.ToLower().Contains("dewptc")) && TheDashboard.Snapshot.TemperatureUnit == "F")))
					continue;
				if (state == ClimateXml.AlarmState.Trip)
					anyTrip = true;
			}
			if (showNormals || anyTrip) {
				// The width is two pixels wider than the image, which lines up the table with the
				// image and its 1-pixel border.
				body.WriteLine("<table border='0' cellspacing='0' cellpadding='5' style='border: 1px solid black; margin-top: 5px;' width='{0}'>", imageWidth + 2);
				foreach (var sens in TheDashboard.AllSensors) {
					var state = sens.State;
					string innerlabel = string.Empty;
					if (Config.TemperatureUnit == 1 && (sens.Name.ToLower().Contains("tempc") || sens.Name.ToLower().Contains("dewptc")))
						continue;
					if (Config.TemperatureUnit == 2 && (sens.Name.ToLower().Contains("tempf") || sens.Name.ToLower().Contains("dewptf")))
						continue;
					if (Config.TemperatureUnit == 3 && (((sens.Name.ToLower().Contains("tempf") || sens.Name.ToLower().Contains("dewptf")) && TheDashboard.Snapshot.TemperatureUnit == "C") || ((sens.Name.ToLower().Contains("tempc") || sens.Name.ToLower().Contains("dewptc")) && TheDashboard.Snapshot.TemperatureUnit == "F")))
						continue;
					// The device name is added under the sensor only when it differs from the
					// server host, which keeps single-device servers uncluttered.
					if (sens.ParentDevice.Name != sens.ParentDevice.ParentServer.Host)
						innerlabel = "<br /><i style='font-size: 85%; margin-left: 10px;'> on " + Html(sens.ParentDevice.Name) + "</i>";

					string rowcolor;
					if (state == ClimateXml.AlarmState.Trip) {
						rowcolor = "240, 128, 128"; // red
					}
					else if (state == ClimateXml.AlarmState.NearTrip) {
						rowcolor = "255, 250, 205"; // yellow
					}
					else {
						// Clear readings are skipped when normals are hidden, so that table lists
						// only Trip and NearTrip rows.
						if (!showNormals)
							continue;
						rowcolor = "144, 238, 144"; // green
					}
					body.WriteLine("<tr style='background: rgb({3});'><td style='text-align: left; font-size: 90%; white-space: normal;'><b>{0}</b>{1}</td><td style='text-align: right; vertical-align: top;'>{2}</td></tr>",
					               Html(sens.NiceName), innerlabel, Html(sens.Value), rowcolor);
				}
				body.WriteLine("</table>");
			}
			else {
				// An empty table with the same margin and width keeps the cell layout consistent
				// when no readings are listed.
				body.WriteLine("<table border='0' cellspacing='0' cellpadding='5' style='margin-top: 5px;' width='{0}'></table>", imageWidth + 2);
			}
			body.WriteLine("</td>");
		}
	}
}
