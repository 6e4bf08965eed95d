/*
 * Renders an HTML status page that compares one chosen sensor type across all monitored units.
 * WriteResponse gathers readings from each unit's latest successful snapshot, drops temperature
 * variants that the configured unit setting hides, and builds a sorted list of distinct sensor
 * keys for a selector. It then filters readings to the selected key and orders them with one of
 * three nested comparers. It writes a table with one row per reading, whose bar width and colours
 * come from the value's place in its range and its alarm state. The selected sensor and sort
 * persist between requests in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using GarroZo.ClimateXml;

namespace GarroZo
{
    /// <summary>
    /// Responsible for the sensor status page.
    /// </summary>
    public class WebpageStatus : WebServer.IPageResponder
    {
        /// <summary>
        /// These hold the last selected sensor key and sort code, lowercased. Being static, they
        /// are shared by every request and every instance, and they change only when a query
        /// carries a methodGet key.
        /// </summary>
        private static string selSensor = null;
        private static string selSort = null;

        public string Title
        {
            get
            {
                return "Sensor Status";
            }
        }

        /// <summary>
        /// Returns the Heading of the page.
        /// </summary>
        public string Heading
        {
            get
            {
                return "Status";
            }
        }

        /// <summary>
        /// Returns the keypath, or the last portion of the webpage.
        /// </summary>
        public string KeyPath
        {
            get
            {
                // Used as the form action and as the base of every column-header sort link written
                // below.
                return "/status";
            }
        }

        public int Order
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Writes the response for the sensor status page.
        /// </summary>
        public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body)
        {

            // Without a methodGet key the query is ignored and the previous selection stays in
            // force, even if sensor or sort are present.
            if (querystringParms.ContainsKey("methodGet"))
            {
                if (querystringParms.ContainsKey("sensor"))
                {
                    selSensor = querystringParms["sensor"].ToLower();
                }
                if (querystringParms.ContainsKey("sort"))
                {
                    selSort = querystringParms["sort"].ToLower();
                }
            }

            // Written before any early return, so even the no-sensors message reloads every 60
            // seconds and picks up units once they report.
            body.WriteLine("<meta http-equiv='refresh' content='{0}' />", 60);

            /* Compute the set of unique sensors available */
            ArrayList sensorList = new ArrayList();
            List<SensorSnapshot> sensors = new List<SensorSnapshot>();
            Hashtable sensorHash = new Hashtable();
            Boolean onlyMinMaxPropagated = false;
            // Only units whose last snapshot exists and is in the OK state contribute. sensors
            // holds every kept reading, while sensorHash and sensorList hold each lowercased key
            // once, so two units reporting tempf yield one selector entry and two readings.
            foreach (ClimateAddr climateAddr in ClimateAddr.ClimateAddrs)
            {
                ServerSnapshot snapshot = climateAddr.Xml.LastSnapshot;
                if (snapshot != null && snapshot.State == ClimateXmlState.OK)
                {
                    foreach (KeyValuePair<String, DeviceSnapshot> device in snapshot.Devices)
                    {
                        foreach (KeyValuePair<String, SensorSnapshot> sensor in device.Value.Sensors)
                        {
                            // TemperatureUnit 1 drops Celsius temperature and dew point keys, and
                            // 2 drops Fahrenheit ones. Setting 3 drops whichever variant differs
                            // from the unit's own reported unit, so a unit reporting C loses its
                            // tempf and dewptf keys. Any other setting keeps both. Matching is by
                            // substring of the lowercased key.
                            if (Config.TemperatureUnit == 1 && (sensor.Key.ToLower().Contains("tempc") || sensor.Key.ToLower().Contains("dewptc")))
                            {
                                continue;
                            }
                            if (Config.TemperatureUnit == 2 && (sensor.Key.ToLower().Contains("tempf") || sensor.Key.ToLower().Contains("dewptf")))
                            {
                                continue;
                            }
                            if (Config.TemperatureUnit == 3 && (((sensor.Key.ToLower().Contains("tempf") || sensor.Key.ToLower().Contains("dewptf")) && (snapshot.TemperatureUnit == "C")) || ((sensor.Key.ToLower().Contains("tempc") || sensor.Key.ToLower().Contains("dewptc")) && (snapshot.TemperatureUnit == "F"))))
                            {
                                continue;
                            }
                            sensors.Add(sensor.Value);
                            if (!sensorHash.ContainsKey(sensor.Key.ToLower()))
                            {
                                sensorHash.Add(sensor.Key.ToLower(), 1);
                                sensorList.Add(sensor.Key.ToLower());
                            }
                        }
                    }
                }
            }

            // Returns before the form and table are written, so the page then holds only the
            // refresh tag and this message.
            if (sensorList.Count == 0)
            {
                body.Write("<p>No sensors are currently available.  Use the \"Servers\" tab above to add and remove units.</p>");
                return;
            }

            /* Sort the sensor list alphabetically */
            sensorList.Sort();

            /* Make sure there's a valid sensor selected - default to the first sensor if not */
            if ((selSensor == null) || (!sensorHash.ContainsKey(selSensor)))
            {
                // This also covers a sensor selected earlier that no unit currently reports, for
                // example after its only unit goes offline; the first key in alphabetical order is
                // then used.
                selSensor = (string)sensorList[0];
            }

            /* Build a list of SensorSnapshots which apply to that sensor */
            ArrayList snapshots = new ArrayList();
            // Readings are matched by their Name, lowercased, against the already lowercased
            // selected key.
            foreach (SensorSnapshot sensor in sensors)
            {
                if (!(sensor.Name.ToLower().Equals(selSensor)))
                {
                    continue;
                }
                snapshots.Add(sensor);
            }

            /* If sorting is not specified or is invalid - sort by name by default */
            if ((selSort == null) || ((selSort != "namea") && (selSort != "named") && (selSort != "valuea") && (selSort != "valued") && (selSort != "servera") && (selSort != "serverd")))
            {
                // Accepted codes combine a column (name, value or server) with a direction suffix,
                // a for ascending or d for descending; any other value falls back to namea.
                selSort = "namea";
            }

            /* Do the correct sorting in here! */
            if (selSort.StartsWith("name"))
            {
                // Each comparer sorts ascending, and a d suffix then reverses the whole list, so
                // valued puts the highest value first. ArrayList.Sort is not stable, so readings
                // that compare equal may appear in any order.
                snapshots.Sort(new NameComparer());
            }
            else if (selSort.StartsWith("value"))
            {
                snapshots.Sort(new ValueComparer());
            }
            else if (selSort.StartsWith("server"))
            {
                snapshots.Sort(new ServerComparer());
            }

            /* For "D" sorts do it in reverse - for "A" sorts leave it the way it is... */
            if (selSort.EndsWith("d"))
            {
                snapshots.Reverse();
            }

            // The measurement's fixed bounds label the value column and scale the bars. A selected
            // key containing io instead switches both to each reading's own Min and Max.
            double sensorGlobalMinimum = DuckMeasurement.GetMeasurement(selSensor).Min;
            double sensorGlobalMaximum = DuckMeasurement.GetMeasurement(selSensor).Max;
            if (selSensor.Contains("io"))
            {
                onlyMinMaxPropagated = true;
            }

            /* Render out the form bits. */
            body.WriteLine("<form action='{0}' enctype='application/x-www-form-urlencoded' method='get'>", KeyPath);
            body.WriteLine("<table class=optionTable cellspacing=0 cellpadding=0><tr>");
            // Changing the selection submits the form with the new sensor key. Option values are
            // HTML-encoded keys, and labels are the measurement's human-readable names.
            body.WriteLine("<td class=optionLabel valign=baseline>Select Sensor:</td><td class=optionValue valign=baseline><select name='sensor' onChange='this.form.submit()'>");
            foreach (string s in sensorList)
            {
                body.WriteLine("<option value='{0}' {1}>{2}</option>", WebUtility.HtmlEncode(s), (selSensor == s.ToLower()) ? "selected" : "", DuckMeasurement.GetMeasurement(s).HumanName);
            }
            body.WriteLine("</select></td></tr></table>");

            /* Render out example table */
            body.WriteLine("<br><table width='100%' cellpadding=0 cellspacing=5><tr>");
            // The legend shows only the not-tripped and tripped colours, not the near-trip pair
            // used by the bars.
            body.WriteLine("<td align='left'><table style='width: 40px; background: {0}; border: 1px solid black;'><tr><td>&nbsp;</td></tr></table></td>", Util.notTrippedBackgroundColor);
            body.WriteLine("<td style='font-weight: bold; width: 33%;'>Not Tripped</td>");
            body.WriteLine("<td align='left'><table style='width: 40px; background: {0}; border: 1px solid black;'><tr><td>&nbsp;</td></tr></table></td>", Util.trippedBackgroundColor);
            body.WriteLine("<td style='font-weight: bold; width: 33%;'>Tripped</td>");
            body.WriteLine("</tr></table><br>");

            /* Render out the display */
            body.WriteLine("<table class='status' cellpadding=0 cellspacing=0>");
            body.WriteLine("<tr>");
            // A header links to the descending sort when its column is the current ascending sort,
            // and to the ascending sort otherwise. For example, while sort is servera the Server
            // link requests serverd, and from any other sort it requests servera.
            if (selSort == "servera")
            {
                body.WriteLine("<th nowrap='nowrap' style='text-align: center;'><a href='{0}?sensor={1}&sort=serverd'>Server</a></th>", KeyPath, Util.UrlEncode(selSensor));
            }
            else
            {
                body.WriteLine("<th nowrap='nowrap' style='text-align: center;'><a href='{0}?sensor={1}&sort=servera'>Server</a></th>", KeyPath, Util.UrlEncode(selSensor));
            }
            if (selSort == "namea")
            {
                body.WriteLine("<th nowrap='nowrap' style='text-align: center;'><a href='{0}?sensor={1}&sort=named'>Sensor</a></th>", KeyPath, Util.UrlEncode(selSensor));
            }
            else
            {
                body.WriteLine("<th nowrap='nowrap' style='text-align: center;'><a href='{0}?sensor={1}&sort=namea'>Sensor</a></th>", KeyPath, Util.UrlEncode(selSensor));
            }
            body.WriteLine("<th style='border-left: 1px solid black;'>");
            body.WriteLine("<table border=0 width=100%>");
            body.WriteLine("<tr>");
            // The value header is a nested table with the minimum label on the left, the sort link
            // in the centre and the maximum label on the right. For io sensors the bounds vary per
            // row, so the plain words Min and Max replace numbers.
            if (onlyMinMaxPropagated)
            {
                body.WriteLine("<td align=left>Min</td>");
            }
            else
            {
                body.WriteLine("<td align=left>{0}{1}</td>", sensorGlobalMinimum, DuckMeasurement.GetMeasurement(selSensor).MeasurementSuffix);
            }
            if (selSort == "valuea")
            {
                body.WriteLine("<td align=center><b><a href='{0}?sensor={1}&sort=valued'>{2}</a></b></td>", KeyPath, Util.UrlEncode(selSensor), DuckMeasurement.GetMeasurement(selSensor).HumanName);
            }
            else
            {
                body.WriteLine("<td align=center><b><a href='{0}?sensor={1}&sort=valuea'>{2}</a></b></td>", KeyPath, Util.UrlEncode(selSensor), DuckMeasurement.GetMeasurement(selSensor).HumanName);
            }
            if (onlyMinMaxPropagated)
            {
                body.WriteLine("<td align=right>Max</td>");
            }
            else
            {
                body.WriteLine("<td align=right>{0}{1}</td>", sensorGlobalMaximum, DuckMeasurement.GetMeasurement(selSensor).MeasurementSuffix);
            }
            body.WriteLine("</tr>");
            body.WriteLine("</table>");
            body.WriteLine("</th>");
            body.WriteLine("</tr>");
            foreach (SensorSnapshot sensor in snapshots)
            {
                // This check compares the full Name exactly rather than by substring, and under
                // setting 3 it uses the unit of the reading's parent server.
                if ((Config.TemperatureUnit == 1) && (sensor.Name.ToLower() == "tempc"))
                {
                    continue;
                }
                if ((Config.TemperatureUnit == 2) && (sensor.Name.ToLower() == "tempf"))
                {
                    continue;
                }
                if ((Config.TemperatureUnit == 3) && (((sensor.Name.ToLower() == "tempf") && (sensor.ParentDevice.ParentServer.TemperatureUnit == "C")) || ((sensor.Name.ToLower() == "tempc") && (sensor.ParentDevice.ParentServer.TemperatureUnit == "F"))))
                {
                    continue;
                }

                // Both branches place the value on a 0 to 100 scale. With global bounds 0 and 50,
                // a value of 20 gives (20 - 0) * 100 / 50 = 40, and the int cast truncates, so
                // 33.9 becomes 33.
                int bar_percent;
                if (onlyMinMaxPropagated)
                {
                    bar_percent = (int)(((sensor.Value - sensor.Min) * 100) / (sensor.Max - sensor.Min));
                }
                else
                {
                    bar_percent = (int)(((sensor.Value - sensorGlobalMinimum) * 100) / (sensorGlobalMaximum - sensorGlobalMinimum));
                }
                // Readings outside the range are clamped, so on a 0 to 50 scale a value of 60,
                // which computes to 120, draws a full bar, and -5 draws an empty one.
                if (bar_percent < 0)
                {
                    bar_percent = 0;
                }
                if (bar_percent > 100)
                {
                    bar_percent = 100;
                }

                // These defaults apply only if State holds none of the three named alarm values.
                String bar_bg = Util.defaultBackgroundColor;
                String bar_color = Util.defaultForegroundColor;
                switch (sensor.State)
                {
                    case AlarmState.Clear:
                        bar_bg = Util.notTrippedBackgroundColor;
                        bar_color = Util.notTrippedForegroundColor;
                        break;
                    case AlarmState.NearTrip:
                        bar_bg = Util.closeTrippedBackgroundColor;
                        bar_color = Util.closeTrippedForegroundColor;
                        break;
                    case AlarmState.Trip:
                        bar_bg = Util.trippedBackgroundColor;
                        bar_color = Util.trippedForegroundColor;
                        break;
                }

                String icon;
                String barLabel;
                // An unavailable device overrides the alarm colouring with a full-width bar on the
                // tripped background, keeping the foreground chosen above, and shows the last
                // value with its measurement suffix. Available devices show the bare value and a
                // device-specific icon.
                if (!sensor.ParentDevice.Available)
                {
                    bar_percent = 100;
                    bar_bg = Util.trippedBackgroundColor;
                    icon = "static/x-icon.png";
                    barLabel = String.Format("<tr><td style='text-align: center;'>DEVICE IS UNPLUGGED, Last known value {0}</td></tr>", sensor.Value + DuckMeasurement.GetMeasurement(sensor.Name.ToLower()).MeasurementSuffix);
                }
                else
                {
                    icon = DeviceIconRegistry.GetIconFile(sensor.ParentDevice);
                    barLabel = String.Format("<tr><td>{0}</td></tr>", sensor.Value);
                }

                body.WriteLine("<tr>");
                body.WriteLine("<td nowrap='nowrap' valign=center style='border-bottom: 1px solid #ccc;'>");
                body.WriteLine("<table class=statusIcon cellpadding=0 cellspacing=0>");
                body.WriteLine("<tr>");
                // The first cell links the server's source address name to its web URI. The format
                // uses only arguments 0 and 2, so the display name passed as argument 1 does not
                // appear here.
                body.WriteLine("<td nowrap='nowrap'><a href='{0}' target=_blank>{2}</a></td>", WebUtility.HtmlEncode(sensor.ParentDevice.ParentServer.SourceAddress.WebURI), WebUtility.HtmlEncode(sensor.ParentDevice.Name == sensor.ParentDevice.ParentServer.Host ? sensor.NiceName : sensor.ParentDevice.Name), WebUtility.HtmlEncode(sensor.ParentDevice.ParentServer.SourceAddress.Name));
                body.Write("</tr>");
                body.WriteLine("</table>");
                body.WriteLine("</td>");
                body.WriteLine("<td nowrap='nowrap' valign=center style='border-bottom: 1px solid #ccc;'>");
                body.WriteLine("<table class=statusIcon cellpadding=0 cellspacing=0>");
                body.WriteLine("<tr>");
                body.WriteLine("<td nowrap='nowrap' class=statusIcon align=center><img class=statusIcon src='{0}' alt='{1}'></td>", WebUtility.HtmlEncode(icon), WebUtility.HtmlEncode(sensor.ParentDevice.Name));
                // The label is the device name, or the reading's NiceName when the device is named
                // after its server's host, matching the key that NameComparer and ServerComparer
                // sort on.
                body.WriteLine("<td nowrap='nowrap'><a href='{0}' target=_blank>{1}</a></td>", WebUtility.HtmlEncode(sensor.ParentDevice.ParentServer.SourceAddress.WebURI), WebUtility.HtmlEncode(sensor.ParentDevice.Name == sensor.ParentDevice.ParentServer.Host ? sensor.NiceName : sensor.ParentDevice.Name), WebUtility.HtmlEncode(sensor.ParentDevice.ParentServer.SourceAddress.Name));
                body.Write("</tr>");
                body.WriteLine("</table>");
                body.WriteLine("</td>");
                // The bar is a table sized to bar_percent of the cell width, with the label row
                // built above inside it.
                body.WriteLine("<td class=statusGraph valign=center><table style='width: {0}%; background: {2}; color: {3}; border: 1px solid black; font-weight: bold;'>{1}</table></td>", bar_percent, barLabel, bar_bg, bar_color);
                body.Write("</tr>");
            }
            body.WriteLine("</table>");
            // The form element wraps the selector and the whole table.
            body.WriteLine("</form>");
        }

        /// <summary>
        /// Orders readings by display name (the device name, or NiceName when the device is named
        /// after the host), breaking ties by server address name. For two devices called Rack on
        /// servers North and South, North's comes first.
        /// </summary>
        class NameComparer : IComparer
        {
            public Int32 Compare(Object Obj1, Object Obj2)
            {
                SensorSnapshot sensor1 = (SensorSnapshot)Obj1;
                SensorSnapshot sensor2 = (SensorSnapshot)Obj2;

                // Use the device name, or the sensor's nice name when the device is named after the host, for sorting
                string parent1Name = sensor1.ParentDevice.Name != sensor1.ParentDevice.ParentServer.Host ? sensor1.ParentDevice.Name : sensor1.NiceName;
                string parent2Name = sensor2.ParentDevice.Name != sensor2.ParentDevice.ParentServer.Host ? sensor2.ParentDevice.Name : sensor2.NiceName;

                int compareValue = parent1Name.CompareTo(parent2Name);
                if (compareValue == 0)
                {
                    compareValue = sensor1.ParentDevice.ParentServer.SourceAddress.Name.CompareTo(sensor2.ParentDevice.ParentServer.SourceAddress.Name);
                }
                return compareValue;
            }
        }

        /// <summary>
        /// Reverses NameComparer's precedence: server address name first, then the same display
        /// name as tie-breaker, so one server's readings stay together.
        /// </summary>
        class ServerComparer : IComparer
        {
            public Int32 Compare(Object Obj1, Object Obj2)
            {
                SensorSnapshot sensor1 = (SensorSnapshot)Obj1;
                SensorSnapshot sensor2 = (SensorSnapshot)Obj2;

                int compareValue = sensor1.ParentDevice.ParentServer.SourceAddress.Name.CompareTo(sensor2.ParentDevice.ParentServer.SourceAddress.Name);
                if (compareValue == 0)
                {
                    // Use the device name, or the sensor's nice name when the device is named after the host, for sorting
                    string parent1Name = sensor1.ParentDevice.Name != sensor1.ParentDevice.ParentServer.Host ? sensor1.ParentDevice.Name : sensor1.NiceName;
                    string parent2Name = sensor2.ParentDevice.Name != sensor2.ParentDevice.ParentServer.Host ? sensor2.ParentDevice.Name : sensor2.NiceName;

                    compareValue = parent1Name.CompareTo(parent2Name);
                }
                return compareValue;
            }
        }

        /// <summary>
        /// Compares only the reading values, so readings with equal values have no defined relative
        /// order after the unstable sort.
        /// </summary>
        class ValueComparer : IComparer
        {
            public Int32 Compare(Object Obj1, Object Obj2)
            {
                SensorSnapshot sensor1 = (SensorSnapshot)Obj1;
                SensorSnapshot sensor2 = (SensorSnapshot)Obj2;
                return sensor1.Value.CompareTo(sensor2.Value);
            }
        }
    }
}
