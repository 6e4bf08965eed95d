/*
 * Builds the request strings that push one alarm change to a climate server, and writes alarm rows
 * into HTML tables. AlarmUpdate pairs a sensor snapshot with an AlarmEntity. Its PostString picks
 * an encoder by server type and console ID, and GetString builds a query path keyed by the
 * sensor's first alarm's Postcid. AlarmEntryFentetor and AlarmEntryOwl take their display state
 * from AlarmEntryBase. Their static EmitHTML walks an entry list, numbers rows through a ref
 * counter, and drops the device header when an entry has the same parent device as the entry
 * before it. Both AlarmUpdate's constructor and the Owl row writer change the notification lists
 * they are handed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using GarroZo.ClimateXml;

namespace GarroZo
{
    /// <summary>
    /// Holds one pending alarm change and turns it into the form fields or query string for the
    /// server type that owns the sensor.
    /// </summary>
    internal class AlarmUpdate
    {
        // Used to update an owl's single alarm or add a new alarm
        internal AlarmUpdate(SensorSnapshot TheTargetSensor, string sensorKey, AlarmEntity alarmToUpdate, bool addAlarm)
        {
            TargetSensor = TheTargetSensor;
            AlarmToUpdate = alarmToUpdate;
            SensorKey = sensorKey;
            // AlarmEntity is a class, so this sets the flag on the caller's own entity; later
            // readers of that entity see it.
            AlarmToUpdate.Add_Alarm = addAlarm;

            //If this is an Owl that doesn't have a buzzer, but Buzzers are configured, then remove those Buzzers
            if (TargetSensor.ParentDevice.ParentServer.Buzzer == false)
            {
                if (AlarmToUpdate.NotificationType.BuzzerList.Count > 0)
                {
                    // This clears the caller's list in place. Afterwards IsAlarmDelete can't
                    // return true for a buzzerless server, because it needs the buzzer list to
                    // hold exactly the key -1.
                    AlarmToUpdate.NotificationType.BuzzerList.Clear();
                }
            }
        }

        /// <summary>
        /// Supplies the device, the server, the sensor index and order, and the first alarm's
        /// Postcid that the encoders read.
        /// </summary>
        internal SensorSnapshot TargetSensor
        {
            get;
            private set;
        }
        /// <summary>
        /// Supplies the limit, the limit type, the alarm slot number and the notification lists for
        /// every encoder.
        /// </summary>
        internal AlarmEntity AlarmToUpdate
        {
            get;
            private set;
        }

        /// <summary>
        /// Comes from the sensor's device. The NanoGoose a_dev field uses AlarmToUpdate.DeviceId
        /// instead.
        /// </summary>
        internal string DeviceId
        {
            get { return TargetSensor.ParentDevice.DeviceId; }
        }

        // This is the unique identifier of the measurement on the target DEVICE
        internal string SensorKey
        {
            get;
            private set;
        }

        /// <summary>
        /// Stands in as the measurement position whenever the sensor's Order is -1.
        /// </summary>
        internal int SensorIndex
        {
            get { return TargetSensor.Index; }
        }

        /// <summary>
        /// Dispatch order matters. A Fentetor console ID must equal "em2" exactly to take the EM2 form.
        /// An Owl console ID containing "bb" anywhere goes to NanoGoose. Any other server type
        /// throws AlarmUpdateException.
        /// </summary>
        internal string PostString
        {
            get
            {
                ServerTypeEnum serverType = TargetSensor.ParentDevice.ParentServer.ServerType;

                // Each Form method appends into this builder. One that returns early leaves it
                // empty, so PostString yields "" when the server has no free alarm slot.
                StringBuilder postString = new StringBuilder(256);
                switch (serverType)
                {
                    case ServerTypeEnum.Fentetor:
                        if (TargetSensor.ParentDevice.ParentServer.ConsoleID == "em2")
                        {
                            FormEM2PostString(postString);
                        }
                        else
                        {                   
                            FormFentetorPostString(postString);
                        }                                   
                        break;
                    case ServerTypeEnum.Owl:
                        if (TargetSensor.ParentDevice.ParentServer.ConsoleID.Contains("bb"))
                        {
                            FormNanoGoosePostString(postString);
                        }
                        else
                        {
                            FormOwlPostString(postString);
                        }
                        break;
                    default:
                        throw new ClimateAlarmUpdate.AlarmUpdateException(string.Format("Unknown ServerType '{0}'", serverType));
                }
                return postString.ToString();
            }
        }

        /// <summary>
        /// Writes one field whose key comes from the sensor's first alarm rather than from
        /// AlarmToUpdate.
        /// </summary>
        private void FormEM2PostString(StringBuilder sb)
        {           
            string id = string.Empty;
            // When any link is null, id stays empty and the key becomes "a_warn-=" or "a_alarm-=".
            if (TargetSensor != null && TargetSensor.Alarms[0] != null && TargetSensor.Alarms[0].Postcid != null)
            {
                id = TargetSensor.Alarms[0].Postcid;                    
            }
            if (AlarmToUpdate.LimitType == LimitType.Low)
            {
                sb.AppendFormat("a_warn-{0}=", id);
            }
            else
            {
                sb.AppendFormat("a_alarm-{0}=", id);
            }
            // The cast truncates toward zero. With Postcid "x3", a High limit and a limit of 30.7,
            // the result is "a_alarm-x3=30".
            sb.Append(((int)AlarmToUpdate.Limit).ToString());
        }

        /// <summary>
        /// Encodes the change as a_* fields. Deleting sends measurement -1 and a close field;
        /// adding or updating sends the trip type, the limit and one a_act field per notification.
        /// </summary>
        private void FormNanoGoosePostString(StringBuilder sb)
        {

            var order = 0;
            var deviceType = 0;
            var disable = false;
            
            // A delete is recognised only from the notification lists, so the limit values are
            // ignored on this path.
            disable = IsAlarmDelete();
            if (disable)
            {
                order = -1;
            }
            else
            {
                deviceType = TargetSensor.ParentDevice.Index;
                // A sensor with no explicit Order falls back to its own index. For example, Order
                // -1 with index 3 sends a_meas=3.
                if (TargetSensor.Order == -1)
                {
                    order = SensorIndex;
                }
                else
                {
                    order = TargetSensor.Order;
                }
            }


            // This check comes after the delete decision, so a delete aimed at slot -1 is skipped
            // and logged too.
            if (AlarmToUpdate.AlarmNumber == -1) // Server's Out of Alarm Slots
            {
                 Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Warning, string.Format("UpdateAlarms {0} No alarm slots are available for new alarm {1}-{2}.  Addition skipped.", TargetSensor.ParentDevice.ParentServer.SourceAddress, DeviceId, SensorIndex));
                 return;
            }

            //Base post string
            sb.AppendFormat("a_dev={0}&a_index={1}&a_meas={2}", AlarmToUpdate.DeviceId, AlarmToUpdate.AlarmNumber, order);

            // For example, slot 4 on device "d1", order 2, High limit 30 and email key 1 give
            // "a_dev=d1&a_index=4&a_meas=2&a_trip=1&a_lim=30&a_act=1&a_close=4".
            if (!disable)
            {
                //Add alarm params
                sb.AppendFormat("&a_trip={0}", AlarmToUpdate.LimitType == LimitType.Low?"0":"1");
                sb.AppendFormat("&a_lim={0}", AlarmToUpdate.Limit);


                // Only email keys 0, 1 and 2 produce an action, with the same number as the key;
                // any other key is dropped.
                foreach (KeyValuePair<int, byte> entry in AlarmToUpdate.NotificationType.EmailList)
                {
                    if (entry.Key == 0)
                    {
                        sb.AppendFormat("&a_act={0}", 0);
                    }
                    else if (entry.Key == 1)
                    {
                        sb.AppendFormat("&a_act={0}", 1);
                    }
                    else if (entry.Key == 2)
                    {
                        sb.AppendFormat("&a_act={0}", 2);
                    }
                }

                // SNMP keys 0 and 8 both become action 3, and 1 and 9 both become action 4.
                // Holding both keys of a pair emits that action twice.
                foreach (KeyValuePair<int, byte> entry in AlarmToUpdate.NotificationType.SnmpTrapList)
                {
                    //These two indexes (0 or 8) refer to the Alaram Notification Action 'email #1' or 'SNMP 1'
                    if (entry.Key == 0 || entry.Key == 8)
                    {
                        sb.AppendFormat("&a_act={0}", 3);
                    }
                    //These two indexes (1 or 9) refer to the Alaram Notification Action 'email #2' or 'SNMP 2'
                    else if (entry.Key == 1 || entry.Key == 9)
                    {
                        sb.AppendFormat("&a_act={0}", 4);
                    }
                }

                // Only relay key 11 is sent, as action 5; every other relay key is dropped.
                foreach (KeyValuePair<int, byte> entry in AlarmToUpdate.NotificationType.RelayList)
                {
                    if (entry.Key == 11)
                    {
                       sb.AppendFormat("&a_act={0}", 5);
                    }
                }
            

                // On add or update, the close field repeats the alarm slot number.
                sb.AppendFormat("&a_close={0}", AlarmToUpdate.AlarmNumber);

                if (AlarmToUpdate.Add_Alarm)
                {
                    sb.AppendFormat("&a_new={0}", "Add New Alarm");
                }
            }
            else
            {
                // On delete, the close field is the constant 1 instead of the slot number.
                sb.AppendFormat("&a_close={0}", 1);
            }
        }

        /// <summary>
        /// Encodes the change as numbered fields suffixed with the alarm slot, so several alarms
        /// can share one post body.
        /// </summary>
        private void FormOwlPostString(StringBuilder sb)
        {

            var devNumber = 0;
            var addrIndex = 0;
            var disable = false;
            
            // A delete sets both the device number and the address index to -1.
            disable = IsAlarmDelete();
            if (disable)
            {
                devNumber = -1;
                addrIndex = -1;
            }
            else
            {
                // The device's Index and the sensor's Order (or its index when Order is -1)
                // together locate the measurement.
                devNumber = TargetSensor.ParentDevice.Index;
                if (TargetSensor.Order == -1)
                {
                    addrIndex = SensorIndex;
                }
                else
                {
                    addrIndex = TargetSensor.Order;
                }
            }


            // Same slot check as the NanoGoose path: the builder stays empty and a warning event
            // is registered.
            if (AlarmToUpdate.AlarmNumber == -1) // Server's Out of Alarm Slots
            {
                 Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Warning, string.Format("UpdateAlarms {0} No alarm slots are available for new alarm {1}-{2}.  Addition skipped.", TargetSensor.ParentDevice.ParentServer.SourceAddress, DeviceId, SensorIndex));
                 return;
            }

            //Base post string
            sb.AppendFormat("devsen-{0}={1}-{2}", AlarmToUpdate.AlarmNumber, devNumber, addrIndex);

            // Slot 2 on device 1, address 5 starts "devsen-2=1-5". A delete of slot 2 starts
            // "devsen-2=-1--1".
            if (!disable)
            {
                //Add alarm params
                if (AlarmToUpdate.NotificationType.BuzzerList.Count > 0)
                {
                    // Any buzzer entry selects one action. Its value comes from the device's
                    // buzzer, or is 10 when the device lists none.
                    if (TargetSensor.ParentDevice.Buzzers.Count > 0) // If the device has attached buzzers, get thier index in the nanogoose
                    {
                        foreach (var de in TargetSensor.ParentDevice.Buzzers)
                        {
                            //Currently only one buzzer is supported per nanogoose
                            sb.AppendFormat("&act-{0}={1}", AlarmToUpdate.AlarmNumber, de.Value.ActionIndex);
                            // Leaves after the first buzzer, so only one act field is written for
                            // buzzers.
                            break;
                        }
                       
                    }
                    else
                    {
                        sb.AppendFormat("&act-{0}=10", AlarmToUpdate.AlarmNumber); //use dafault buzzer index
                    }
                   
                }

                // Email and SNMP keys are sent unchanged as action numbers.
                foreach (KeyValuePair<int, byte> entry in AlarmToUpdate.NotificationType.EmailList)
                {
                    sb.AppendFormat("&act-{0}={1}", AlarmToUpdate.AlarmNumber, entry.Key);
                }

                foreach (KeyValuePair<int, byte> entry in AlarmToUpdate.NotificationType.SnmpTrapList)
                {
                    sb.AppendFormat("&act-{0}={1}", AlarmToUpdate.AlarmNumber, entry.Key);
                }
                // Collects relay action indexes from every device on the server in enumeration
                // order. The list position is what relay keys select below.
                var relays = new List<int>(10);
                foreach (var dev in TargetSensor.ParentDevice.ParentServer.Devices)
                {
                    if (dev.Value.Relays.Count > 0) // If the device has attached relays, get thier index in the nanogoose
                    {
                        foreach (var de in dev.Value.Relays)
                        {
                            // int.Parse throws FormatException if a relay's ActionIndex isn't a
                            // whole number.
                            relays.Add(int.Parse(de.Value.ActionIndex));
                        }
                    }
                }
                // Relay keys are offset by 11 into the collected list. With relays [21, 22], key
                // 11 sends 21, key 12 sends 22, and key 13 is skipped as out of range.
                foreach (KeyValuePair<int, byte> entry in AlarmToUpdate.NotificationType.RelayList)
                {
                    if (relays.Count > 0 && entry.Key - 11 >= 0 &&
                        entry.Key - 11 < relays.Count)
                    {
                        sb.AppendFormat("&act-{0}={1}", AlarmToUpdate.AlarmNumber, relays[entry.Key - 11]);
                    }
                }

                sb.AppendFormat("&limtype-{0}={1}", AlarmToUpdate.AlarmNumber, AlarmToUpdate.LimitType == LimitType.Low?"0":"1");
                // The #0.# pattern keeps at most one decimal: 72.46 is sent as "72.5" and 5.0 as
                // "5".
                sb.AppendFormat("&limit-{0}={1:#0.#}", AlarmToUpdate.AlarmNumber, AlarmToUpdate.Limit);

                // A value of -1 means unset, so the delay and repeat fields are left out.
                if (AlarmToUpdate.NotificationType.remainTrippedFor != -1)
                {
                    sb.AppendFormat("&adelay-{0}={1}", AlarmToUpdate.AlarmNumber, AlarmToUpdate.NotificationType.remainTrippedFor);
                }
                if (AlarmToUpdate.NotificationType.repeatEvery != -1)
                {
                    sb.AppendFormat("&arepeat-{0}={1}", AlarmToUpdate.AlarmNumber, AlarmToUpdate.NotificationType.repeatEvery);
                }
            }
            else
            {
                // A delete also resets the slot's limit type to 0 and its limit to -999.0.
                sb.AppendFormat("&limtype-{0}={1}", AlarmToUpdate.AlarmNumber, "0");
                sb.AppendFormat("&limit-{0}={1:#0.#}", AlarmToUpdate.AlarmNumber, "-999.0");
            }
        }

        /// <summary>
        /// Returns true only when the buzzer, email and SNMP lists each hold exactly one entry,
        /// keyed -1. The relay list isn't consulted.
        /// </summary>
        private bool IsAlarmDelete()
        {
            var buzzerDelete = AlarmToUpdate.NotificationType.BuzzerList.Count == 1 &&
                               AlarmToUpdate.NotificationType.BuzzerList.ContainsKey(-1);

            var emailDelete = AlarmToUpdate.NotificationType.EmailList.Count == 1 &&
                              AlarmToUpdate.NotificationType.EmailList.ContainsKey(-1);

            var snmpDelete = AlarmToUpdate.NotificationType.SnmpTrapList.Count == 1 &&
                              AlarmToUpdate.NotificationType.SnmpTrapList.ContainsKey(-1);

            if (buzzerDelete && emailDelete && snmpDelete) return true;
            return false;
        }

        /// <summary>
        /// Writes the trip field and, when there are any notifications, an alarmEnabled field for
        /// the same device and sensor index.
        /// </summary>
        private void FormFentetorPostString(StringBuilder sb)
        {
            // For example, a Low limit of 45 on device 2, sensor 3 gives "sensorLowTrip-2-3-0=45".
            sb.AppendFormat("sensor{0}Trip-{1}-{2}-0={3}", AlarmToUpdate.LimitType == LimitType.Low?"Low":"High", TargetSensor.ParentDevice.Index, TargetSensor.Index, AlarmToUpdate.Limit);

            // Util returns "0" when there are no notifications; in that case the alarmEnabled
            // field is left out.
            string alarmEnabled = Util.ConvertAlarmNotificationToFentetorString(AlarmToUpdate.NotificationType);
            if (alarmEnabled != "0") // Post this vaue only if there are notifications to be sent
            {
                if (sb.Length > 0)
                {
                    sb.Append('&');
                }
                sb.AppendFormat("alarmEnabled-{0}-{1}-0={2}", TargetSensor.ParentDevice.Index, TargetSensor.Index, alarmEnabled);
            }
        }

        // The wan device uses a workoff of this raw string to get the HTML.
        internal string GetString
        {
            // Builds "/5?" plus a key, the truncated limit and "&05=Save+Changes". The key comes
            // from the sensor's first alarm's Postcid, whatever the server type.
            get
            {
                StringBuilder postString = new StringBuilder(256);
                postString.Append("/5?");
                string postKey = string.Empty;
                string postcid = string.Empty;

                // With no sensor, no first alarm or no Postcid, postcid stays empty.
                if (TargetSensor != null && TargetSensor.Alarms[0] != null && TargetSensor.Alarms[0].Postcid != null)
                {
                    postcid = TargetSensor.Alarms[0].Postcid;
                }

                // An "em2" console gets no key at all, only the value.
                if (TargetSensor.ParentDevice.ParentServer.ConsoleID != "em2")
                {
                    if (AlarmToUpdate.LimitType == LimitType.Low)
                    {
                        // For a Low limit, a leading 7, 8, 9 or A is swapped for C, D, E or F.
                        // Postcid "712" with limit 45 gives "/5?C12=45&05=Save+Changes". Any other
                        // leading character leaves the key empty.
                        if (postcid.StartsWith("7")) { postKey = "C" + postcid.Substring(1) + "="; }
                        if (postcid.StartsWith("8")) { postKey = "D" + postcid.Substring(1) + "="; }
                        if (postcid.StartsWith("9")) { postKey = "E" + postcid.Substring(1) + "="; }
                        if (postcid.StartsWith("A")) { postKey = "F" + postcid.Substring(1) + "="; }
                    }
                    else
                    {
                        postKey = postcid + "=";
                    }
                }
                postString.Append(postKey);
                // The cast truncates, so a limit of 45.9 is sent as 45.
                postString.Append(((int)AlarmToUpdate.Limit).ToString());
                postString.Append("&05=Save+Changes");
                return postString.ToString();
            }
        }

        #region Debugging utility functions
        /// <summary>
        /// Throws AlarmUpdateException for an unknown server type, just as PostString does.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder(100);
            result.AppendFormat("({0},{1})", DeviceId, SensorKey);
            result.AppendFormat(" {0}Trip {1:#0.0}", AlarmToUpdate.LimitType == LimitType.Low?"Low":"High", AlarmToUpdate.Limit);

            ServerTypeEnum serverType = TargetSensor.ParentDevice.ParentServer.ServerType;
            switch (serverType)
            {
                case ServerTypeEnum.Fentetor:
                    result.AppendFormat(" AlarmOption {0}", Util.ConvertAlarmNotificationToFentetorString(AlarmToUpdate.NotificationType));
                    break;
                case ServerTypeEnum.Owl:
                    // Keys are joined with no separator, so email keys 0 and 2 print as "02".
                    StringBuilder emailList = new StringBuilder();
                    foreach (KeyValuePair<int, byte> entry in AlarmToUpdate.NotificationType.EmailList)
                    {
                        emailList.Append(entry.Key.ToString());
                    }
                    StringBuilder snmpTrapList = new StringBuilder();
                    foreach (KeyValuePair<int, byte> entry in AlarmToUpdate.NotificationType.SnmpTrapList)
                    {                        
                        snmpTrapList.Append(entry.Key.ToString());
                    }
                    result.AppendFormat(" AlarmOption {0} {1} {2}", emailList, snmpTrapList, (AlarmToUpdate.NotificationType.BuzzerList.Count > 0) ? "Buzzer" : string.Empty);
                    break;
                default:
                    throw new ClimateAlarmUpdate.AlarmUpdateException(string.Format("Unknown ServerType '{0}'", serverType));
            }
            return result.ToString();
        }
        #endregion
    }

    /// <summary>
    /// One displayed alarm on a Fentetor unit. Rows are written into an HTML table by EmitHTML.
    /// </summary>
    internal class AlarmEntryFentetor : AlarmEntryBase

    {
        /// <summary>
        /// Takes the sensor's value and trip state once, here; later changes to the snapshot don't
        /// show in the row.
        /// </summary>
        internal AlarmEntryFentetor(SensorSnapshot sensorSnapshot, bool isUpdating, LimitType tripType, double tripLimit, AlarmNotificationType notifications)
        {
            SensorRecord = sensorSnapshot;

            IsUpdating = isUpdating;
            TripType = tripType;
            TripLimit = tripLimit;
            AlarmOption = notifications;

            CurrentValue = sensorSnapshot.Value;
            Tripped = (sensorSnapshot.State == AlarmState.Trip);
        }

        /// <summary>
        /// Writes one row per entry and advances the caller's index by one for each. The device
        /// header is dropped only when an entry's device is the same object as the previous
        /// entry's, so entries must be grouped by device for the header to show once.
        /// </summary>
        internal static void EmitHTML(List<AlarmEntryBase> alarmEntries, StreamWriter body, string selSensorKey, ref int listIndexBase, int formNumber)
        {
            DeviceSnapshot currDevice = null;

            for (int sensorIndex = 0; sensorIndex < alarmEntries.Count; sensorIndex++)
            {
                // Only the first listing of a given device gets the icon and name
                AlarmEntryFentetor ae = (AlarmEntryFentetor)alarmEntries[sensorIndex];
                // The post-increment gives each row the current index, and the caller sees the
                // advanced counter when the method returns.
                ae.EmitHTML(body, selSensorKey, listIndexBase++, ReferenceEquals(currDevice, alarmEntries[sensorIndex].SensorRecord.ParentDevice), formNumber);
                
                currDevice = alarmEntries[sensorIndex].SensorRecord.ParentDevice;
            }
        }

        /// <summary>
        /// Writes one table row. The units come from selSensorKey, so every row in the call shows
        /// that measurement's suffix.
        /// </summary>
        private void EmitHTML(StreamWriter body, string selSensorKey, int listIndex, bool skipDescription, int formNumber)
        {
            // The code to display units on the web page; in the downselect object because nothing else seems to know about measurementSuffix strings
            string measurementUnits = DuckMeasurement.GetMeasurement(selSensorKey).MeasurementSuffix;

            // Row ids "er{n}" and checkbox ids "ecb{n}" share the same n, which ties the
            // highlight_entry call to its row.
            body.WriteLine("<tr id=\"er{0}\" style='background: {1};'>", listIndex, IsUpdating ? "#bbbbbb" : "white");

            // A repeated device gets one blank cell spanning the checkbox, device and value
            // columns.
            if (skipDescription)
            {
                body.WriteLine("<td class='alarmMain' colspan='3'>&nbsp;</td>");
            }
            else
            {
                if (IsUpdating)
                    body.WriteLine("<td class='alarmMain' style='font-weight: bold;'>Updating</td>");
                else
                    body.WriteLine("<td class='alarmMain'><input class='alarmMain' id='ecb{0}' type='checkbox' name='device_{1}_{2}_{3}' onclick='highlight_entry(\"{0}\",3, {4});'/></td>", listIndex, ClimateAddrId, WebUtility.HtmlEncode(DeviceId.ToLower()), SensorIndex, formNumber);

                body.WriteLine("<td class='alarmMain' style='text-align: left;' nowrap='nowrap' valign=center>");
                body.WriteLine("<table class='statusIcon' cellpadding=0 cellspacing=0>");
                body.WriteLine("<tr>");
                body.WriteLine("<td nowrap='nowrap' class='statusIcon' align=center><img class='statusIcon' src='{0}' alt='{1}'></td>", WebUtility.HtmlEncode(DeviceIconRegistry.GetIconFile(this.SensorRecord.ParentDevice)), WebUtility.HtmlEncode(DeviceDescription));
                body.WriteLine("<td nowrap='nowrap'><a href='{0}' target=_blank>{1} on {2}</a><br><span class='statusDescription'>{3}</span></td>", WebUtility.HtmlEncode(this.SensorRecord.ParentDevice.ParentServer.SourceAddress.WebURI), WebUtility.HtmlEncode(SensorName), WebUtility.HtmlEncode(SensorRecord.ParentDevice.Name), WebUtility.HtmlEncode(SensorRecord.ParentDevice.ParentServer.SourceAddress.Name));
                body.WriteLine("</tr>");
                body.WriteLine("</table>");
                body.WriteLine("</td>");

                // An unplugged device takes precedence over a tripped state, and both are shown in
                // red.
                if (!this.SensorRecord.ParentDevice.Available)
                    body.WriteLine("<td nowrap='nowrap' class='alarmMain' style='color: red; text-align: center;'>UNPLUGGED, Last known value {0}</td>", CurrentValue.ToString() + " " + measurementUnits);
                else if (Tripped)
                    body.WriteLine("<td nowrap='nowrap' class='alarmMain' style='color: red; text-align: center;'>TRIPPED, {0}</td>", CurrentValue.ToString() + " " + measurementUnits);
                else
                    body.WriteLine("<td nowrap='nowrap' class='alarmMain'>{0}</td>", CurrentValue.ToString() + " " + measurementUnits);
            }

            string tripTypeStr = TripType.ToString();
            // EM devices label the limit type Warn or Trip instead of the enum name.
            if (Util.IsEmDevice(this.SensorRecord))
                tripTypeStr = TripType == LimitType.Low ? "Warn" : "Trip";
            body.WriteLine("<td class='alarmMain'>{0}</td>", tripTypeStr);

            body.WriteLine("<td class='alarmMain'>{0}</td>", TripLimit.ToString() + " " + measurementUnits);

            // Repeated rows leave the options cell blank. EM devices always show "Enable" there.
            if (skipDescription)
                body.WriteLine("<td class='alarmMain'>&nbsp;</td>");
            else
            {
                if (Util.IsEmDevice(this.SensorRecord))
                {
                    body.WriteLine("<td class='alarmMain'>Enable</td>");
                }
                else
                    body.WriteLine("<td class='alarmMain'>{0}</td>", AlarmOptionDescription);
            }

            body.WriteLine("</tr>");
        }
    }

    // Separated this class from the fentetor support because we needed to add lots of extra fields for the owl
    internal class AlarmEntryOwl : AlarmEntryBase
    {
        /// <summary>
        /// True when the entry stands for a sensor with no alarm; only its header row is written.
        /// </summary>
        private readonly bool _isEmptyAlarm;

        internal AlarmEntryOwl(SensorSnapshot sensorSnapshot, bool isUpdating, LimitType tripType, double tripLimit,
                               AlarmNotificationType notifications, bool isEmptyAlarm, int alarmNumber)
        {
            SensorRecord = sensorSnapshot;

            IsUpdating = isUpdating;
            TripType = tripType;
            TripLimit = tripLimit;
            AlarmOption = notifications;

            CurrentValue = sensorSnapshot.Value;
            Tripped = (sensorSnapshot.State == AlarmState.Trip);

            _isEmptyAlarm = isEmptyAlarm;
            AlarmNumber = alarmNumber;
        }

        internal int AlarmNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Like the Fentetor version, except that the counter is passed on by ref, so each row
        /// decides for itself whether to use up an index.
        /// </summary>
        internal static void EmitHTML(List<AlarmEntryBase> alarmEntries, StreamWriter body, string selSensorKey, ref int elementNumber, int formNumber)
        {
            DeviceSnapshot currDevice = null;

            for (int sensorIndex = 0; sensorIndex < alarmEntries.Count; sensorIndex++)
            {
                // Only the first listing of a given device gets the icon and name
                // so skip the HTML header on device repeats

                AlarmEntryOwl ae = (AlarmEntryOwl)alarmEntries[sensorIndex];
                ae.EmitHTML(body, selSensorKey, ref elementNumber, ReferenceEquals(currDevice, alarmEntries[sensorIndex].SensorRecord.ParentDevice), formNumber);
                currDevice = alarmEntries[sensorIndex].SensorRecord.ParentDevice;
            }
        }

        // This is the Core code to emit the owl html
        private void EmitHTML(StreamWriter body, string selSensorKey, ref int listIndex, bool skipDescription, int formNumber)
        {
            // The code to display units on the web page; in the downselect object because nothing else seems to know about measurementSuffix strings
            string measurementUnits = DuckMeasurement.GetMeasurement(selSensorKey).MeasurementSuffix;
            // The header row is written only for the first entry of a device, and it uses up one
            // index.
            if (!skipDescription)
            {
                body.WriteLine("<tr id=\"er{0}\" style='background: {1};'>", listIndex, IsUpdating ? "#bbbbbb" : "white");

                // The header checkbox name ends in "_add". Alarm rows end in the alarm number
                // instead.
                body.WriteLine("<td class='alarmMain'><input class='alarmMain' id='ecb{0}' type='checkbox' name='device_{1}_{2}_{3}_add' onclick='highlight_entry(\"{0}\",3, {4});'/></td>", listIndex++, ClimateAddrId, WebUtility.HtmlEncode(DeviceId.ToLower()), SensorIndex, formNumber);

                body.WriteLine("<td class='alarmMain' style='text-align: left;' nowrap='nowrap' valign=center>");
                body.WriteLine("<table class='statusIcon' cellpadding=0 cellspacing=0>");
                body.WriteLine("<tr>");
                body.WriteLine("<td nowrap='nowrap' class='statusIcon' align=center><img class='statusIcon' src='{0}' alt='{1}'></td>", WebUtility.HtmlEncode(DeviceIconRegistry.GetIconFile(SensorRecord.ParentDevice)), WebUtility.HtmlEncode(DeviceDescription));
                body.WriteLine("<td nowrap='nowrap'><a href='{0}' target=_blank>{1} on {2}</a><br><span class='statusDescription'>{3}</span></td>", WebUtility.HtmlEncode(SensorRecord.ParentDevice.ParentServer.SourceAddress.WebURI), WebUtility.HtmlEncode(SensorName), WebUtility.HtmlEncode(SensorRecord.ParentDevice.Name), WebUtility.HtmlEncode(SensorRecord.ParentDevice.ParentServer.SourceAddress.Name));
                body.WriteLine("</tr>");
                body.WriteLine("</table>");
                body.WriteLine("</td>");

                if (!SensorRecord.ParentDevice.Available)
                    body.WriteLine("<td nowrap='nowrap' class='alarmMain' style='color: red; text-align: center;'>UNPLUGGED, Last known value {0}</td>", CurrentValue.ToString() + " " + measurementUnits);
                else if (Tripped)
                    body.WriteLine("<td nowrap='nowrap' class='alarmMain' style='color: red; text-align: center;'>TRIPPED, {0}</td>", CurrentValue.ToString() + " " + measurementUnits);
                else
                    body.WriteLine("<td nowrap='nowrap' class='alarmMain'>{0}</td>", CurrentValue.ToString() + " " + measurementUnits);

                body.WriteLine("</tr>");
            }

            // An empty alarm still writes its header, unless the previous entry had the same
            // device.
            if (_isEmptyAlarm)
            {
                // No need to print this row
                return;
            }

            // An updating row doesn't advance listIndex, so the next row reuses this id.
            body.WriteLine("<tr id=\"er{0}\" style='background: {1};'>", listIndex, IsUpdating ? "#bbbbbb" : "white");

            body.WriteLine("<td class='alarmMain' colspan='2'>&nbsp;</td>");
            if (IsUpdating)
                body.WriteLine("<td class='alarmMain' style='font-weight: bold;'>Updating</td>");
            else
                body.WriteLine("<td class='alarmMain'><input class='alarmMain' id='ecb{0}' type='checkbox' name='device_{1}_{2}_{3}_{4}' onclick='highlight_entry(\"{0}\",3,{5});'/></td>", listIndex++, ClimateAddrId, WebUtility.HtmlEncode(DeviceId.ToLower()), SensorIndex, AlarmNumber, formNumber);

            body.WriteLine("<td class='alarmMain'>{0}</td>", TripType);

            body.WriteLine("<td class='alarmMain'>{0}</td>", TripLimit.ToString() + " " + measurementUnits);

            body.WriteLine("<td nowrap='nowrap' class='alarmMain' style='text-align: center;'>");
            // When the device has buzzers but the options list none, the first buzzer's action
            // index is moved from RelayList to BuzzerList if it is there. This changes the shared
            // notification object, which later post strings and descriptions also read.
            if ((SensorRecord.ParentDevice.Buzzers.Count > 0) && (AlarmOption.BuzzerList.Count == 0))
            {
                var actions = new List<int>();
                foreach (var de in SensorRecord.ParentDevice.Buzzers)
                {
                    actions.Add(int.Parse(de.Value.ActionIndex));
                }
                if (actions.Count > 0 && AlarmOption.RelayList.ContainsKey(actions[0]))
                {
                    AlarmOption.BuzzerList.Add(actions[0], 0);
                    AlarmOption.RelayList.Remove(actions[0]);
                }
            }

            // These checkboxes are disabled and show state only; they are never submitted.
            body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", AlarmOption.BuzzerList.Count > 0 ? "checked" : string.Empty);

            body.WriteLine("</td>");
            body.WriteLine("<td nowrap='nowrap' class='alarmMain' style='text-align: center;'>");

            // There are always five email boxes, for keys 0 to 4; keys outside that range are
            // never shown.
            body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", AlarmOption.EmailList.ContainsKey(0) ? "checked" : string.Empty);
            body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", AlarmOption.EmailList.ContainsKey(1) ? "checked" : string.Empty);
            body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", AlarmOption.EmailList.ContainsKey(2) ? "checked" : string.Empty);
            body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", AlarmOption.EmailList.ContainsKey(3) ? "checked" : string.Empty);
            body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", AlarmOption.EmailList.ContainsKey(4) ? "checked" : string.Empty);

            body.WriteLine("</td>");

            body.WriteLine("<td nowrap='nowrap' class='alarmMain' style='text-align: center;'>");


            // Each SNMP box is ticked by either key of its pair, matching how the NanoGoose
            // encoder merges them.
            body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", AlarmOption.SnmpTrapList.ContainsKey(0) || AlarmOption.SnmpTrapList.ContainsKey(8) ? "checked" : string.Empty);
            body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", AlarmOption.SnmpTrapList.ContainsKey(1) || AlarmOption.SnmpTrapList.ContainsKey(9) ? "checked" : string.Empty);

            body.WriteLine("</td>");

            // When either timing value is set, both columns are filled. An unset delay then prints
            // as "-1min".
            if ((AlarmOption.repeatEvery != -1) || (AlarmOption.remainTrippedFor != -1))
            {
                body.WriteLine("<td class='alarmMain'>{0}min</td>", AlarmOption.remainTrippedFor);

                // A repeat of 0 shows as "No Repeat".
                if (AlarmOption.repeatEvery == 0)
                    body.WriteLine("<td class='alarmMain'>No Repeat</td>", AlarmOption.repeatEvery);
                else
                    body.WriteLine("<td class='alarmMain'>{0}min</td>", AlarmOption.repeatEvery);
            }
            else
            {
                body.WriteLine("<td class='alarmMain'></td>");
                body.WriteLine("<td class='alarmMain'></td>");
            }

            // Relays are gathered from every device on the server, in the same order as the Owl
            // post string uses.
            var relays = new List<int>();
            foreach (var dev in SensorRecord.ParentDevice.ParentServer.Devices)
            {
                if (dev.Value.Relays.Count > 0) // If the device has attached relays, get thier index in the nanogoose
                {
                    foreach (var de in dev.Value.Relays)
                    {
                        relays.Add(int.Parse(de.Value.ActionIndex));
                    }
                }
            }
            body.WriteLine("<td nowrap='nowrap' class='alarmMain' style='text-align: center;'>");
            // One box per relay, ticked when RelayList holds that relay's action index itself, not
            // its list position.
            for (int i = 0; i < relays.Count; i ++)
            {
                body.WriteLine("<input class='alarmMain' type='checkbox' {0} disabled />", (AlarmOption.RelayList.ContainsKey(relays[i])) ? "checked" : string.Empty);
            }

            body.WriteLine("</td>");
            body.WriteLine("</tr>");        
        }
    }

    /// <summary>
    /// Shared display state for an alarm row. Subclasses fill it in through the protected setters
    /// in their constructors.
    /// </summary>
    public class AlarmEntryBase
    {
        public SensorSnapshot SensorRecord {get; protected set;}

        public bool IsUpdating {get; protected set;}
        public double CurrentValue {get; protected set;}
        public LimitType TripType {get; protected set;}
        public double TripLimit {get; protected set;}
        public AlarmNotificationType AlarmOption { get; protected set; }
        public bool Tripped { get; protected set; }

        public string SensorName
        {
            get {return SensorRecord.NiceName; }
        }

        /// <summary>
        /// The server's source address id, which forms the first number in each row's checkbox
        /// name.
        /// </summary>
        protected int ClimateAddrId
        {
            get { return SensorRecord.ParentDevice.ParentServer.SourceAddress.Id; }
        }

        protected string DeviceId
        {
            get { return SensorRecord.ParentDevice.DeviceId; }
        }

        protected int SensorIndex
        {
            get { return SensorRecord.Index; }
        }

        /// <summary>
        /// Maps known device type names to display labels; any other name is returned as is.
        /// </summary>
        protected string DeviceDescription
        {
            get
            {
                string deviceTypeName = SensorRecord.ParentDevice.Type;
                switch (deviceTypeName)
                {
                    case "PowerEgg":
                        return "Power Egg";
                    case "TempSensor":
                        return "Remote Temp Sensor";
                    case "AirFlowSensor":
                        return "Remote Airflow Sensor";
                    case "DoorSensor":
                        return "Remote Door Sensor";
                    case "WaterSensor":
                        return "Remote Water Sensor";
                    case "CurrentMonitor":
                        return "Remote Current Monitor";
                    case "MVMonitor":
                        return "Remote Millivolt Monitor";
                    default:
                        return deviceTypeName;
                }
            }
        }

        protected string AlarmOptionDescription
        {
            get
            {
                // The text depends on the server type, so the same options can read differently on
                // Fentetor and Owl units.
                return AlarmOption.ToString(SensorRecord.ParentDevice.ParentServer.ServerType);
            }
        }
    }
}
