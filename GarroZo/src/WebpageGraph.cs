/*
 * Serves the graph page. It turns the query into a chosen sensor name, a time scale and a set of
 * servers. It then gathers every matching sensor from the selected servers' last snapshots and
 * fetches 150 evenly spaced samples per sensor on parallel threads. Those samples fill a
 * DataTable, which Graph.GetBitmap draws to static/plot.png, and the page embeds that image beside
 * a colour legend. The sensor name and time scale are static, so a choice carries over to later
 * requests and to other instances. The sampling fields are per instance and are set before the
 * worker threads start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security;
using System.Threading;
using GarroZo.Logging;

namespace GarroZo {
	public class WebpageGraph : WebServer.IPageResponder {
		/// <summary>
		/// Hours of history to plot. It is static, so it persists across requests, and
		/// ProcessArguments keeps it between 2 and 672.
		/// </summary>
		private static int SelHours = 2;
		private const int ImageHeight = 400;
		private const int ImageWidth = 550;
		/// <summary>
		/// Lower-cased name of the sensor to plot, shared across requests. A null or unknown name
		/// is replaced by the first name in sorted order.
		/// </summary>
		private static string SelSensor;

		/// <summary>
		/// Set in WriteResponse before the GetSamples threads start and only read by them, so every
		/// thread uses the same window and row count.
		/// </summary>
		private DateTime _desiredLastTime;
		private DateTime _desiredFirstTime;
		private int _numRows;
		/// <summary>
		/// One list of samples per selected sensor. The dictionary is locked for inserts, and each
		/// list is locked while its thread appends to it.
		/// </summary>
		private Dictionary<ClimateXml.SensorSnapshot, List<double>> _samples;

		#region IPageResponder Members

		public string Title {
			get { return "Sensor Graph"; }
		}

		public string Heading {
			get { return "Graph"; }
		}

		public string KeyPath {
			get { return "/graph"; }
		}

		public int Order {
			get { return 3; }
		}

		/// <summary>
		/// ProcessArguments must run first because it updates the static selections and the
		/// per-server graph flags that the gathering loop below reads.
		/// </summary>
		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body) {
			ClimateAddr[] clAddrSort = ProcessArguments(querystringParms);

			// Reloads the page every 90 seconds so the plot picks up new samples.
			body.WriteLine("<meta http-equiv='refresh' content='{0}' />", 90); // This isn't xhtml strictly speaking, but it works

			// Build the sensor list
			ArrayList sensorList = new ArrayList();
			List<ClimateXml.SensorSnapshot> sensors = new List<ClimateXml.SensorSnapshot>();
			Hashtable seenKeys = new Hashtable();
			DateTime minTime = DateTime.MaxValue;
			DateTime maxTime = DateTime.MinValue;
            int rowCount;
            DateTime beginningTime, endingTime;
			// minTime and maxTime become the earliest start and latest end over all selected
			// servers that have records. If none do, maxTime stays MinValue, which the history
			// check below catches.
			foreach (ClimateAddr ca in ClimateAddr.ClimateAddrs)
				if (ca.GetSelGraphStatus()) {
					// Load this server's file
					ca.Xml.GetRecordSummary(out rowCount, out beginningTime, out endingTime);
					if (rowCount > 0) {
						if (beginningTime.CompareTo(minTime) < 0)
							minTime = beginningTime;
						if (endingTime.CompareTo(maxTime) > 0)
							maxTime = endingTime;
					}

					// Work with the contents of the last snapshot, not the current one, which might be in progress
					ClimateXml.ServerSnapshot ss = ca.Xml.LastSnapshot;
					if (ss != null && ss.Devices != null) {
						foreach (KeyValuePair<string, ClimateXml.DeviceSnapshot> d in ss.Devices) {
							foreach (KeyValuePair<string, ClimateXml.SensorSnapshot> s in d.Value.Sensors) {
								// Drops temperature and dew-point keys in the unused scale: unit 1
								// keeps the Fahrenheit keys, unit 2 keeps the Celsius keys, and
								// unit 3 keeps whichever matches the server's own unit. Any other
								// value filters nothing.
								if (Config.TemperatureUnit == 1) {
									if (s.Key.ToLower().Contains("tempc") || s.Key.ToLower().Contains("dewptc"))
										continue;
								}
								else if (Config.TemperatureUnit == 2) {
									if (s.Key.ToLower().Contains("tempf") || s.Key.ToLower().Contains("dewptf"))
										continue;
								}
								else if (Config.TemperatureUnit == 3) {
									// && binds tighter than ||, so this reads as (Fahrenheit key
									// on a C server) or (Celsius key on an F server).
									if ((s.Key.ToLower().Contains("tempf") || s.Key.ToLower().Contains("dewptf")) && ss.TemperatureUnit == "C" ||
									    (s.Key.ToLower().Contains("tempc") || s.Key.ToLower().Contains("dewptc")) && ss.TemperatureUnit == "F")
										continue;
								}
								// Every matching snapshot is kept, so one name can appear once per
								// device. seenKeys and sensorList hold each lower-cased key only once.
								sensors.Add(s.Value);
								if (!seenKeys.ContainsKey(s.Key.ToLower())) {
									seenKeys.Add(s.Key.ToLower(), 1);
									sensorList.Add(s.Key.ToLower());
								}
							}
						}
					}
				}
			if (sensorList.Count == 0) {
				body.WriteLine("<p>No sensors are currently available.  Use the \"Servers\" tab above to add and remove units.</p>");
				return;
			}
			// Sorting makes both the default sensor and the drop-down order alphabetical by
			// lower-cased key.
			sensorList.Sort();
			if (SelSensor == null || !seenKeys.ContainsKey(SelSensor))
				SelSensor = (string)sensorList[0];

			// Only include sensors with the selected name
			ArrayList selectedSensors = new ArrayList();
			// Matching is on the lower-cased name, and at most 20 snapshots are kept; the order of
			// servers, devices and sensors decides which ones.
			foreach (ClimateXml.SensorSnapshot sn in sensors)
				if (sn.Name.ToLower() == SelSensor && selectedSensors.Count < 20)
					selectedSensors.Add(sn);
			if (selectedSensors.Count == 0 || maxTime == DateTime.MinValue) {
				body.WriteLine("<p>No sensor history is currently available.</p>");
				return;
			}

			// Determine the time range
			if (minTime.CompareTo(maxTime) == 0)
				minTime = maxTime.Subtract(new TimeSpan(0, 1, 0));
			// The window ends at the newest record and reaches SelHours back, so it may start
			// before minTime.
			DateTime desiredFirstTime = maxTime.Subtract(TimeSpan.FromHours(SelHours));
			DateTime desiredLastTime = maxTime;

			// Prepare the table
			ArrayList catVal = new ArrayList();
			// Sixteen colours serve up to 20 lines. The index wraps, so the 17th line (index 16)
			// gets colours[0] again.
			Color[] colors = new Color[] {
				Color.FromArgb(0xFF, 0x00, 0x00),
				Color.FromArgb(0x00, 0x70, 0x00),
				Color.FromArgb(0x00, 0x00, 0xFF),
				Color.FromArgb(0xFF, 0x00, 0xFF),
				Color.FromArgb(0x80, 0x00, 0x00),
				Color.FromArgb(0x00, 0xC0, 0x00),
				Color.FromArgb(0x00, 0x00, 0x80),
				Color.FromArgb(0x80, 0x00, 0x80),
				Color.FromArgb(0x80, 0x80, 0x00),
				Color.FromArgb(0x00, 0x80, 0x80),
				Color.FromArgb(0x40, 0x00, 0x00),
				Color.FromArgb(0x00, 0x40, 0x00),
				Color.FromArgb(0x00, 0x00, 0x40),
				Color.FromArgb(0x40, 0x00, 0x40),
				Color.FromArgb(0x40, 0x40, 0x00),
				Color.FromArgb(0x00, 0x40, 0x40),
			};
			int indx = 0;
			Hashtable categoryValues = new Hashtable(); // Key = Category; Value = Ordering key
			foreach (ClimateXml.SensorSnapshot sn in selectedSensors) {
				string name;
				// The label is just the host when the device carries the host's name; otherwise it
				// is the device name followed by "on" and the host.
				if (sn.ParentDevice.Name == sn.ParentDevice.ParentServer.Host)
					name = string.Format("{0}", sn.ParentDevice.ParentServer.Host);
				else
					name = string.Format("{0} on {1}", (sn.ParentDevice.Name != sn.ParentDevice.ParentServer.Host ? sn.ParentDevice.Name : sn.NiceName),
					                     sn.ParentDevice.ParentServer.Host);
				if (!sn.ParentDevice.Available)
					name += " (UNPLUGGED)";
				// Colours are assigned here in selection order. The legend sort further down
				// reorders catVal but keeps these colours.
				catVal.Add(new DataTable.Category(name, sn.ParentDevice.ParentServer.SourceAddress.WebURI, colors[indx++ % colors.Length]));
				try {
					// Only the first snapshot with a given label stores its negated current value,
					// which is later handed to CategoryValueSorter. If Add throws, the exception
					// is logged and the category stays in catVal.
					if (!categoryValues.ContainsKey(name))
						categoryValues.Add(name, -sn.Value);
				}
				catch (Exception ex) {
					Logger.Log(LogLevel.Info, "CategoryVAlues.Add threw exception {0}", ex.ToString());
				}
			}

			// Assemble the samples
			TimeSpan interval = desiredLastTime.Subtract(desiredFirstTime);
			// Whole seconds only; the fraction is dropped before dividing.
			int timeRange = (int)interval.TotalSeconds;
			// There are 149 steps between 150 rows, so the first row lands on desiredFirstTime and
			// the last on desiredLastTime. For a 2-hour window, 7200 / 149 ≈ 48.3 seconds per
			// step.
			TimeSpan incrTS = TimeSpan.FromSeconds(timeRange / 149.0);
			DataTable.Row[] rows = new DataTable.Row[150];
			int count = 0;
			// Row times are converted from UTC to local time once. Each cell starts as
			// double.MinValue, which Graph treats as a gap.
			DateTime t = TimeKeeper.ConvertUTCToLocalTime(desiredFirstTime);
			while (count < 150) {
				rows[count] = new DataTable.Row(DataTable.DateToInt(t), new double[catVal.Count]);
				for (int i = 0; i < catVal.Count; i++)
					rows[count].y[i] = double.MinValue;
				count++;
				t = t.Add(incrTS);
			}

			// Get the sample data
			int pos = 0;
			List<Thread> threads = new List<Thread>(selectedSensors.Count);
			// These must be set before any thread starts, since GetSamples reads them.
			_desiredLastTime = desiredLastTime;
			_desiredFirstTime = desiredFirstTime;
			_numRows = count;
			_samples = new Dictionary<ClimateXml.SensorSnapshot, List<double>>();
			foreach (ClimateXml.SensorSnapshot sn in selectedSensors) {
				// Each sensor gets its entry before its thread runs; GetSamples repeats the check
				// under the same lock.
				lock (_samples) {
					if (!_samples.ContainsKey(sn))
						_samples.Add(sn, new List<double>());
				}
				Thread thread = new Thread(new ParameterizedThreadStart(GetSamples));
				thread.Start(sn);
				threads.Add(thread);
			}
			// Join waits for every worker, so _samples is complete before the rows are filled.
			foreach (Thread thread in threads)
				thread.Join();
			// Columns follow the dictionary's enumeration order, with pos counting from 0. A row
			// past the end of a sensor's list gets 0, so a sensor whose fetch was logged as failed
			// gets a column of zeros.
			foreach (KeyValuePair<ClimateXml.SensorSnapshot, List<double>> kvp in _samples) {
				for (count = 0; count < 150; count++)
					rows[count].y[pos] = count >= kvp.Value.Count ? 0 : kvp.Value[count];
				pos++;
			}

			// Form
			body.WriteLine("<form action='{0}' enctype='application/x-www-form-urlencoded' method='get'>", KeyPath);

			// Sensor and time-scale drop-downs
			double intervalHours = maxTime.Subtract(minTime).TotalHours;
			int intervalMinutes = (int)maxTime.Subtract(minTime).TotalMinutes;
			if (intervalMinutes == 0)
				intervalMinutes = 1;
			body.WriteLine("<table class=optionTable cellspacing=0 cellpadding=0><tr>");
			body.WriteLine("<td class=optionLabel valign=baseline>Select Sensor:</td><td class=optionValue valign=baseline><select name='sensor' onChange='this.form.submit()'>");
			foreach (string sname in sensorList)
				body.WriteLine("<option value='{0}'{1}>{2}</option>", Html(sname), SelSensor == sname.ToLower() ? " selected" : "",
				               Html(DuckMeasurement.GetMeasurement(sname).HumanName));
			body.WriteLine("</select></td>");
			body.WriteLine("<td class=optionLabel valign=baseline>Select Time Scale:</td><td class=optionValue valign=baseline><select name='hours' onChange='this.form.submit()'>");
			// Under two hours only one option appears: it has value 2 but is labelled with the
			// span in minutes, so a 45-minute span shows "45 Minutes". Each longer scale appears
			// once the span reaches it.
			if (intervalHours < 2)
				body.WriteLine("<option value=2 selected>{0} Minute{1}</option>", intervalMinutes, intervalMinutes > 1 ? "s" : "");
			if (intervalHours >= 2)
				body.WriteLine("<option value=2 {0}>2 Hours</option>", SelHours <= 2 ? "selected" : "");
			if (intervalHours >= 4)
				body.WriteLine("<option value=4 {0}>4 Hours</option>", SelHours == 4 ? "selected" : "");
			if (intervalHours >= 8)
				body.WriteLine("<option value=8 {0}>8 Hours</option>", SelHours == 8 ? "selected" : "");
			if (intervalHours >= 24)
				body.WriteLine("<option value={1} {0}>1 Day</option>", SelHours == 24 ? "selected" : "", 24);
			if (intervalHours >= 48)
				body.WriteLine("<option value={1} {0}>2 Days</option>", SelHours == 48 ? "selected" : "", 48);
			if (intervalHours >= 96)
				body.WriteLine("<option value={1} {0}>4 Days</option>", SelHours == 96 ? "selected" : "", 96);
			if (intervalHours >= 168)
				body.WriteLine("<option value={1} {0}>1 Week</option>", SelHours == 168 ? "selected" : "", 168);
			if (intervalHours >= 336)
				body.WriteLine("<option value={1} {0}>2 Weeks</option>", SelHours == 336 ? "selected" : "", 336);
			if (intervalHours >= 672)
				body.WriteLine("<option value={1} {0}>4 Weeks</option>", SelHours == 672 ? "selected" : "", 672);
			body.Write("</select></td></tr>");
			body.WriteLine("</tr></table>");
			DataTable dataTable = DataTable.AutoAxisDateInt("x", "y", catVal, rows);

			// Graph
			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0><tr>");
			body.WriteLine("<tr><td width={0} style='vertical-align: top;'>", ImageWidth);
			try {
				using (Bitmap bm = Graph.GetBitmap(dataTable, ImageWidth, ImageHeight, DuckMeasurement.GetMeasurement(SelSensor).MeasurementSuffix, Color.FromArgb(0xEE, 0xEE, 0xEE), Color.FromArgb(0xEE, 0xEE, 0xEE))) {
					// The path is built with backslashes and then switched to the platform
					// separator. The img tag refers to the same file as /static/plot.png.
					string fname = (Util.InstallationDirectory + "\\static\\plot.png").Replace('\\', Path.DirectorySeparatorChar);
					bm.Save(fname, System.Drawing.Imaging.ImageFormat.Png);
					body.WriteLine("<img src='/static/plot.png' width={0} height={1}>", ImageWidth, ImageHeight);
				}
			}
			catch (TypeInitializationException) {
				body.WriteLine("<br><br><b>Windows Service is not allowed to create graph.</b>");
				body.WriteLine("<br><br>To fix this problem, do the following:<ol>");
				body.WriteLine("<li>Open the \"Services\" Control Panel</li>");
				body.WriteLine("<li>Find the \"{0}\" Service</li>", OEM.variables.productConsoleName);
				body.WriteLine("<li>Right-click on the Service and select \"Properties\"</li>");
				body.WriteLine("<li>Switch to the \"Log On\" tab</li>");
				body.WriteLine("<li>Un-check the checkbox named \"Allow service to interact with the desktop\"</li>");
				body.WriteLine("<li>Click \"Apply\"</li>");
				body.WriteLine("<li>Check the checkbox named \"Allow service to interact with the desktop\"</li>");
				body.WriteLine("<li>Click \"OK\"</li>");
				body.WriteLine("<li>Restart the \"{0}\" Service by right-clicking and selecting \"Restart\"</li>", OEM.variables.productConsoleName);
				body.WriteLine("</ol>");
			}
			catch (Exception ex) {
				body.WriteLine("<b>Error Creating Graph:</b><p><pre>{0}</pre>", Html(ex.ToString()));
			}
			body.WriteLine("</td>");
			// Sorting happens after the image is drawn, so it changes only the legend order, and
			// each entry keeps the colour of its line.
			catVal.Sort(new DataTable.CategoryValueSorter(categoryValues));
			body.WriteLine("<td width='100%' style='vertical-align: top; font-size: 90%;'>");
			// Each swatch uses the category colour for both background and text, so the bullet
			// shows as a solid block beside a link to the server's address.
			foreach (DataTable.Category cat in catVal)
				body.WriteLine(
				               "<span style='border: 1px solid black; background: rgb({2}, {3}, {4}); color: rgb({2}, {3}, {4}); width: 25px; margin-right: 10px; float: left; text-align: right;'>&#8226;</span><a href='{1}' style='text-decoration: none; color: rgb(0, 0, 0);'>{0}</a><p />",
				               Html(cat.Label), Html(cat.Link), cat.Color.R, cat.Color.G, cat.Color.B);
			body.WriteLine("</td></tr></table>");
			body.WriteLine("<br>");

			// Server status table
			body.WriteLine("<br>");
			// clAddrSort holds every registered server, not only the selected ones, so each server
			// gets a checkbox.
			if (clAddrSort.Length == 0)
				body.WriteLine("No servers are registered");
			else {
				body.WriteLine("<table class='status' style='border:0' cellpadding=0 cellspacing=0>");
				body.WriteLine(
				               "<tr><td style='font-weight: bold; text-align: left;  padding-bottom:10px;' colspan=3>Select Servers to Graph</td></tr>");
				body.WriteLine("<tr>");
				body.WriteLine(
				               "<tr><th>URL</th><th>Version</th><th>Last Contacted</th><th>Status</th><th>checked <= 20</th></tr></th></tr>");
				foreach (ClimateAddr ca in clAddrSort) {
					body.WriteLine("<tr>");
					body.WriteLine("<td class=statusName nowrap='nowrap'><a href='{0}' target=_blank>{1}</a><br><span class=statusDescription>{0}</span></td>",
					               Html(ca.WebURI), Html(ca.Name));
					ClimateXml.ServerSnapshot ss = ca.Xml.LastSnapshot;
					// There are three status cases: no snapshot yet, a non-OK snapshot with its
					// message, and an OK snapshot with its product version.
					if (ss == null) {
						body.WriteLine("<td class=statusName valign=top>&nbsp;</td>");
						body.WriteLine("<td class=statusName nowrap='nowrap'>&nbsp;</td>");
						body.WriteLine("<td class=statusName>Trying to contact</td>");
					}
					else if (ss.State != ClimateXml.ClimateXmlState.OK) {
						body.WriteLine("<td class=statusName valign=top>&nbsp;</td>");
						body.WriteLine("<td class=statusName nowrap='nowrap'>{0}</td>", Util.GetLocalDateString(ss.FetchTime));
						body.WriteLine("<td class=statusBad>{0}</td>", Html(ss.Message));
					}
					else {
						body.WriteLine("<td class=statusName>{0}</td>", Html(ss.ProductVersion));
						body.WriteLine("<td class=statusName nowrap='nowrap'>{0}</td>", Util.GetLocalDateString(ss.FetchTime));
						body.WriteLine("<td class=statusGood>OK</td>");
					}
					// The checkbox name "s" plus Id is the key ProcessArguments looks up, and it
					// honours at most 20 checked boxes.
					body.WriteLine("<td class=statusName nowrap='nowrap' style='padding: 0.5ex 0.5ex 0.5ex 0.5ex;'><input type='checkbox' name='s{0}' value='{0}' {1} /></td>",
					               ca.Id, ca.GetSelGraphStatus() ? " checked='checked'" : "");
					body.WriteLine("</tr>");
				}
				body.WriteLine("</table>");
			}

			// Button
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td><input type=submit value='Update' /></td></tr>");
			body.WriteLine("</table>");

			body.WriteLine("</form>");
		}

		/// <summary>
		/// Escapes &amp;, &lt;, &gt;, quotes and apostrophes. A null value first becomes an empty
		/// string through Convert.ToString.
		/// </summary>
		private static string Html(object value) {
			return SecurityElement.Escape(Convert.ToString(value));
		}

		/// <summary>
		/// Selections change only when the parameters carry a methodGet key. A sensor parameter
		/// rewrites every server's flag: the first 20 checked servers in name order are set and the
		/// rest are cleared. Afterwards, if no server is selected, the first 20 in name order are
		/// switched on, so the page never starts with nothing to graph.
		/// </summary>
		private static ClimateAddr[] ProcessArguments(IDictionary<string, string> querystringParms) {
			int checkedCount = 0;
			ClimateAddr[] clAddrSort = ClimateAddr.NameSortedAddrs;
			if (querystringParms.ContainsKey("methodGet")) {
				if (querystringParms.ContainsKey("sensor")) {
					SelSensor = querystringParms["sensor"].ToLower();
					foreach (ClimateAddr ca in clAddrSort)
						if (querystringParms.ContainsKey("s" + ca.Id) && checkedCount < 20) {
							ca.SetSelGraphStatus(true);
							checkedCount++;
						}
						else
							ca.SetSelGraphStatus(false);
				}
				if (querystringParms.ContainsKey("hours")) {
					try {
						// A value that fails to parse resets to 2. Any other integer is held
						// to the drop-down's range, 2 hours to 4 weeks.
						SelHours = Math.Max(2, Math.Min(672, int.Parse(querystringParms["hours"])));
					}
					catch {
						SelHours = 2;
					}
				}
			}
			checkedCount = 0;
			foreach (ClimateAddr ca in clAddrSort)
				if (ca.GetSelGraphStatus())
					checkedCount++;
			if (checkedCount == 0) {
				foreach (ClimateAddr ca in clAddrSort)
					if (checkedCount < 20) {
						ca.SetSelGraphStatus(true);
						checkedCount++;
					}
			}

			return clAddrSort;
		}

		/// <summary>
		/// Runs on its own thread for each sensor. It asks that sensor's server for _numRows
		/// samples between the window's ends and appends them to the sensor's list. Any exception
		/// is logged and leaves the list unchanged.
		/// </summary>
		private void GetSamples(object sen) {
			ClimateXml.SensorSnapshot ss = (ClimateXml.SensorSnapshot)sen;
			ClimateXml.ClimateXml xml = ss.ParentDevice.ParentServer.SourceAddress.Xml;
			lock (_samples) {
				if (!_samples.ContainsKey(ss))
					_samples.Add(ss, new List<double>());
			}
			// Locking the list rather than the dictionary lets threads for different sensors fetch
			// at the same time.
			lock (_samples[ss]) {
				try {
					_samples[ss].AddRange(xml.GetSampledSensorData(ss.ParentDevice.DeviceId, ss.Name, _desiredFirstTime, _desiredLastTime, _numRows));
				}
				catch (Exception ex) {
					Logger.Log(LogLevel.Error, "Caught exception during sample range lookup.  Exception: {0}", ex.ToString());
				}
			}
		}

		#endregion
	}
}
