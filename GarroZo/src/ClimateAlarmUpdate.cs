/*
 * Queues alarm changes for the sensors on one climate server and later sends them to that server
 * in one batch. QueueUpdate checks each request against the address's latest snapshot, builds an
 * AlarmUpdate and adds it to pendingUpdates, unless an update for the same sensor and alarm number
 * is already waiting. On Owl servers, a tempc or tempf alarm can also queue a twin update for a
 * sibling sensor. UpdateAlarms drains the queue into one HTTP POST body and one GET query, sends
 * them, and waits for the server to settle. Every method that reads or changes pendingUpdates
 * locks it first.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace GarroZo
{
    public class ClimateAlarmUpdate
    {
        // Embedded Class for Exception Handling
        public class AlarmUpdateException : ApplicationException
        {
            public AlarmUpdateException(string TheMessage) : base(TheMessage) { }
        }

        // Class Variables
        private readonly ClimateAddr sourceAddress;
        /// <summary>
        /// Holds AlarmUpdate objects between QueueUpdate and UpdateAlarms. It is also the lock
        /// object that keeps adding, searching and draining apart.
        /// </summary>
        private readonly ArrayList pendingUpdates = new ArrayList();
        /// <summary>
        /// UpdateAlarms sets this to true, and this class clears it only in Reset.
        /// WaitForUpdateToFinish polls it without taking a lock.
        /// </summary>
        private bool updateInProgress;

        // Lock to prevent multiple Updates interferring
        private readonly object updateLock = new object ();

        /// <summary>
        /// The address supplies everything the other methods need: the snapshot through its Xml
        /// member, the web URI and the credentials.
        /// </summary>
        public ClimateAlarmUpdate(ClimateAddr TheAddress)
        {
            // Remember the address
            this.sourceAddress = TheAddress;
            this.updateInProgress = false;

            return;
        }

        public int UpdateCount
        {
            get
            {
                int n;
                // Monitor locks are re-entrant, so UpdateAlarms can read this count while it
                // already holds the same lock.
                lock (this.pendingUpdates) { n = this.pendingUpdates.Count; }
                return n;
            }
        }

        /// <summary>
        /// Polls every 200 ms until updateInProgress is false or more than secondsToWait seconds
        /// have passed, and gives no sign of which happened. If the flag is already false, it
        /// returns at once. With secondsToWait 0 and the flag set, it returns after the first
        /// sleep. Because UpdateAlarms leaves the flag set, a wait after an update ends early only
        /// once Reset runs.
        /// </summary>
        public void WaitForUpdateToFinish(int secondsToWait)
        {
            DateTime startTime = DateTime.Now;
            while (updateInProgress)
            {
                Thread.Sleep(200);
                if ((DateTime.Now - startTime).TotalSeconds > secondsToWait)
                    return;
            }
        }

        /// <summary>
        /// Queue an alarm update for later execution
        /// </summary>
        /// <param name="TheDeviceId">Logical device ID of the device containing the sensor</param>
        /// <param name="TheSensorKey">Sensor name string</param>
        /// <param name="TheSensorIndex">Sensor index value</param>
        /// <param name="alarmInfo">Alarm settings to apply</param>
        /// <param name="addAlarm">True to add the alarm</param>
        internal void QueueUpdate(string TheDeviceId, string TheSensorKey, int TheSensorIndex,
            ClimateXml.AlarmEntity alarmInfo, bool addAlarm)
        {
            // Serializes whole QueueUpdate calls against each other and against Reset, which locks
            // the same object. The queue itself is guarded separately by pendingUpdates.
            lock (this)
            {

                // Make sure we received the params. required
                if (TheDeviceId == null || TheSensorKey == null)
                {
                    // Bad input is logged and ignored. The method returns nothing, so the caller
                    // cannot tell a rejected request from a queued one; this holds for every early
                    // return below.
                    Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                        string.Format("QueueUpdate {0} : Invalid sensor ({1},{2})", sourceAddress, TheDeviceId, TheSensorKey));
                    return;
                }

                // Get the CDL for this Update - lock down server data for the time when we are searching
                ClimateXml.ServerSnapshot s = sourceAddress.Xml.LastSnapshot;
                ClimateXml.SensorSnapshot sensor = null;
                if (s == null)
                {
                    Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                        string.Format("QueueUpdate {0} : Unable to find recent server data", sourceAddress));
                    return;
                }

                // Find the sensor
                foreach (System.Collections.Generic.KeyValuePair<string, ClimateXml.DeviceSnapshot> kd in s.Devices)
                {
                    // Device ids are compared case-insensitively.
                    if (kd.Value.DeviceId.ToLower() == TheDeviceId.ToLower())
                    {
                        foreach (System.Collections.Generic.KeyValuePair<string, ClimateXml.SensorSnapshot> ks in kd.Value.Sensors)
                        {
                            // A sensor matches when Util.FentetorSensorNameMatches accepts its
                            // name for the parent server's console id and its index equals
                            // TheSensorIndex. The first such sensor in dictionary order is used.
                            if (
                                Util.FentetorSensorNameMatches(TheSensorKey, ks.Value.Name, kd.Value.ParentServer.ConsoleID)
                                &&
                                ks.Value.Index == TheSensorIndex)
                            {
                                // Create the SensorUpdate object
                                sensor = ks.Value;
                                break;
                            }
                        }
                        // Leaves the device loop after the first device with a matching id, even
                        // when none of its sensors matched. In that case sensor is still null and
                        // the request is rejected below.
                        break; // the device was found - break out of the loop here
                    }
                }

                // Validate the sensor
                if (sensor == null)
                {
                    Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                        string.Format("QueueUpdate {0} : Unable to locate sensor ({1},{2})", sourceAddress, TheDeviceId, TheSensorKey));
                    return;
                }

                string version = s.ProductVersion;
                // On Owl servers, the first three dotted numbers in ProductVersion are compared
                // with 3.3.6. At or below it, remainTrippedFor and repeatEvery are set to -1
                // before the update is built. For example, "3.3.6", "3.2.10" and "2.9.1" get the
                // change, while "3.3.7" and "3.4.0" keep the values as given.
                if (s.ServerType == ClimateXml.ServerTypeEnum.Owl)
                {

                    bool status = false;

                    // The pattern matches anywhere in the string, so "v3.3.6-beta" yields 3, 3 and
                    // 6. A version with no match leaves alarmInfo unchanged. Convert.ToInt32
                    // throws on a group too large for int, and QueueUpdate does not catch that.
                    Match match = Regex.Match(version, @"(\d+)\.(\d+)\.(\d+)");
                    if (match.Success)
                    {
                        int major = Convert.ToInt32(match.Groups[1].Value);
                        int minor = Convert.ToInt32(match.Groups[2].Value);
                        int build = Convert.ToInt32(match.Groups[3].Value);

                        if (major < 3)
                        {
                            status = true;
                        }
                        else if (major == 3)
                        {
                            if (minor < 3)
                            {
                                status = true;
                            }
                            else if (minor == 3)
                            {
                                if (build <= 6)
                                {
                                    status = true;
                                }
                            }
                        }

                        if (status)
                        {
                            alarmInfo.NotificationType.remainTrippedFor = -1;
                            alarmInfo.NotificationType.repeatEvery = -1;
                        }
                    }
                }

                AlarmUpdate au;
                // Create the AlarmUpdate Object
                try
                {
                    // If AlarmUpdate cannot be built from these inputs, the failure is logged and
                    // nothing is queued.
                    au = new AlarmUpdate(sensor, TheSensorKey, alarmInfo, addAlarm);
                }
                catch (Exception exc)
                {
                    Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                        string.Format("QueueUpdate {0} : Failed to create alarm update for sensor ({1},{2}) : {3}", sourceAddress, TheDeviceId, TheSensorKey, exc.Message));
                    return;
                }

                // Hold the queue locked to prevent interference from event queuing and interation of the queue in the update process
                lock (this.pendingUpdates)
                {
                    // An update is rejected when a queued one has the same sensor key, device id
                    // and sensor index (text compared case-insensitively) and the same alarm
                    // number. Updates with different alarm numbers can wait side by side for one
                    // sensor.
                    foreach (AlarmUpdate existingAlarm in pendingUpdates)
                    {
                        if (
                            existingAlarm.SensorKey.ToLower() == TheSensorKey.ToLower()
                            &&
                            existingAlarm.DeviceId.ToLower() == TheDeviceId.ToLower()
                            &&
                            existingAlarm.SensorIndex == TheSensorIndex
                            &&
                            existingAlarm.AlarmToUpdate.AlarmNumber == alarmInfo.AlarmNumber
                            )
                        {
                            Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Warning,
                                string.Format("QueueUpdate {0} : An alarm update for sensor ({1},{2}) is already pending : {3}", sourceAddress, TheDeviceId, TheSensorKey, existingAlarm));
                            return;
                        }
                    }


                    // The update is queued before the twin lookup, so a failed twin can take it
                    // out again. Either both are queued or neither is.
                    pendingUpdates.Add(au);
                    Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.InformTerse,
                        string.Format("QueueUpdate {0} : Added alarm update {1}", sourceAddress, au));


                    // Check for TempF -> TempC corresponding alarm
                    if (sourceAddress.Xml.LastSnapshot.ServerType == ClimateXml.ServerTypeEnum.Owl)
                    {
                        // For a tempc key, this scans the sensors of the same device for one that
                        // passes the name test and has TheSensorIndex. It queues a second update
                        // for that sensor, and the twin skips the duplicate check that the first
                        // update went through.
                        if (TheSensorKey.ToLower() == "tempc")
                        {
                            // get the opposing unit first
                            foreach (System.Collections.Generic.KeyValuePair<string, ClimateXml.SensorSnapshot> kpss in sensor.ParentDevice.Sensors)
                            {
                                if (kpss.Value.Name.ToLower() == "tempc"
                                    && (kpss.Value.Name.ToLower() == "temp" + sourceAddress.Xml.LastSnapshot.TemperatureUnit.ToLower() ||
                                      sourceAddress.Xml.LastSnapshot.ServerType != ClimateXml.ServerTypeEnum.Owl))
                                {
                                    if (kpss.Value.Index == TheSensorIndex)
                                    {
                                        // Create the equivalent sensor update
                                        try
                                        {
                                            // The twin gets its own AlarmEntity, built field by
                                            // field from alarmInfo; NotificationType is passed
                                            // along as it is.
                                            ClimateXml.AlarmEntity aInfo = new ClimateXml.AlarmEntity(alarmInfo.AlarmNumber, alarmInfo.DeviceId, alarmInfo.SensorField, alarmInfo.LimitType, alarmInfo.Limit, alarmInfo.State, alarmInfo.NotificationType, alarmInfo.Postcid);
                                            // The twin keeps TheSensorKey as its key but targets
                                            // the sibling sensor kpss.Value.
                                            AlarmUpdate twin_au = new AlarmUpdate(kpss.Value, TheSensorKey, aInfo, addAlarm);

                                            // Insert in queue
                                            pendingUpdates.Add(twin_au);
                                            Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.InformTerse,
                                                string.Format("QueueUpdate {0} : Added alarm update {1}", sourceAddress, twin_au));

                                        }
                                        catch (Exception exc)
                                        {
                                            Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                                                string.Format("QueueUpdate {0} : Failed to create alarm update for ({1},TempC) sync : {2}", sourceAddress, TheDeviceId, exc.Message));
                                            // Remove the update
                                            pendingUpdates.Remove(au);
                                            Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Warning,
                                                string.Format("QueueUpdate {0} : Removed alarm update {1}", sourceAddress, au));
                                            return;
                                        }
                                        // Only the first matching sibling gets a twin.
                                        break;

                                    }
                                }
                            }

                        }


                        else if (TheSensorKey.ToLower() == "tempf")
                        {
                            // get the opposing unit first
                            foreach (System.Collections.Generic.KeyValuePair<string, ClimateXml.SensorSnapshot> kpss in sensor.ParentDevice.Sensors)
                            {
                                // The same twin step as the tempc branch, using this branch's own
                                // name test.
                                if (kpss.Value.Name.ToLower() == "temp"
                                    && (kpss.Value.Name.ToLower() == "temp" + sourceAddress.Xml.LastSnapshot.TemperatureUnit.ToLower() ||
                                      sourceAddress.Xml.LastSnapshot.ServerType != ClimateXml.ServerTypeEnum.Owl))
                                {
                                    if (kpss.Value.Index == TheSensorIndex)
                                    {
                                        // Create the equivalent sensor update
                                        try
                                        {
                                            ClimateXml.AlarmEntity aInfo = new ClimateXml.AlarmEntity(alarmInfo.AlarmNumber, alarmInfo.DeviceId, alarmInfo.SensorField, alarmInfo.LimitType, alarmInfo.Limit, alarmInfo.State, alarmInfo.NotificationType, alarmInfo.Postcid);
                                            AlarmUpdate twin_au = new AlarmUpdate(kpss.Value, TheSensorKey, aInfo, addAlarm);

                                            // Insert in queue
                                            pendingUpdates.Add(twin_au);
                                            Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.InformTerse,
                                                string.Format("QueueUpdate {0} : Added alarm update {1}", sourceAddress, twin_au));

                                        }
                                        catch (Exception exc)
                                        {
                                            Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                                                string.Format("QueueUpdate {0} : Failed to create alarm update for ({1},TempF) sync : {2}", sourceAddress, TheDeviceId, exc.Message));
                                            // Remove the update
                                            pendingUpdates.Remove(au);
                                            Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Warning,
                                                string.Format("QueueUpdate {0} : Removed alarm update {1}", sourceAddress, au));
                                            return;
                                        }
                                        break;

                                    }
                                }
                            }

                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Returns the first queued update whose device id and sensor key match ignoring case,
        /// whose index matches, and whose alarm has the given limit type; otherwise it returns
        /// null. If several alarm numbers are queued for one sensor and limit type, the earliest
        /// queued wins. The result stays in the queue, and UpdateAlarms may drain it once the lock
        /// is released.
        /// </summary>
        internal AlarmUpdate FindFentetorUpdate(string TheDeviceId, string TheSensorKey, int TheSensorIndex, ClimateXml.LimitType limitType)
        {
            lock (pendingUpdates)
            {
                foreach (AlarmUpdate au in pendingUpdates)
                {
                    if (
                        string.Compare(au.DeviceId, TheDeviceId, true) == 0
                        &&
                        string.Compare(au.SensorKey, TheSensorKey, true) == 0
                        &&
                        au.SensorIndex == TheSensorIndex
                        &&
                        au.AlarmToUpdate.LimitType == limitType
                        )
                    {
                        return au;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Same as FindFentetorUpdate, but the alarm number must also match, because the duplicate
        /// rule in QueueUpdate allows several alarm numbers per sensor.
        /// </summary>
        internal AlarmUpdate FindOwlUpdate(string TheDeviceId, string TheSensorKey, int TheSensorIndex, ClimateXml.LimitType limitType, int alarmNumber)
        {
            lock (pendingUpdates)
            {
                foreach (AlarmUpdate au in pendingUpdates)
                {
                    if (
                        string.Compare(au.DeviceId, TheDeviceId, true) == 0
                        &&
                        string.Compare(au.SensorKey, TheSensorKey, true) == 0
                        &&
                        au.SensorIndex == TheSensorIndex
                        &&
                        au.AlarmToUpdate.LimitType == limitType
                        &&
                        au.AlarmToUpdate.AlarmNumber == alarmNumber
                        )
                    {
                        // The first match in queue order is returned; null means nothing with
                        // these five values is waiting.
                        return au;
                    }
                }

                return null;
            }
        }


        /// <summary>
        /// Update the alarms on this server
        /// </summary>
        public void UpdateAlarms()
        {
            // Only one UpdateAlarms runs at a time. A second call waits here, then sends whatever
            // was queued in the meantime. The in-progress flag is set before the queue is read and
            // is not cleared by this method.
            lock (this.updateLock)
            {
                // Update in-progress...
                this.updateInProgress = true;

                // New strings are created during the loop process - were only going to use one of them...
                StringBuilder postString_Udp = null;
                // Both builders stay null when the queue is empty, so both send steps below are
                // skipped.
                StringBuilder getString_Emx = null;

                // The queue is locked only while it is read and cleared. The HTTP calls below run
                // after release, so updates queued during a slow send wait for the next call.
                lock (pendingUpdates)
                    if (UpdateCount > 0)
                    {
                        // Get the last known good data for the server where this alarm update is occuring
                        ClimateXml.ServerSnapshot s = sourceAddress.Xml.LastSnapshot;
                        // Without an OK snapshot the queued updates are discarded, not kept for a
                        // retry.
                        if (s == null || s.State != ClimateXml.ClimateXmlState.OK)
                        {
                            Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                                string.Format("UpdateAlarms {0} : Unable to find recent OK server data", sourceAddress));
                            // Throw away the updates
                            pendingUpdates.Clear();
                            return;
                        }

                        Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.InformTerse,
                            string.Format("UpdateAlarms {0} : update started", sourceAddress));

                        // Create the event string
                        StringBuilder sb = new StringBuilder(1024);
                        // sb only builds the log line listing each (device, key) pair that goes
                        // out.
                        sb.AppendFormat("UpdateAlarms {0} : updating alarms", sourceAddress);

                        // First HTTP POST all Fentetor Udp sensors
                        postString_Udp = new StringBuilder(1024);
                        getString_Emx = new StringBuilder(1024);

                        // Receives mixed list of sensors - divides up individually
                        foreach (AlarmUpdate au in pendingUpdates)
                        {
                            // Update alarms where the sensors are on Owl/Fentetor servers...
                            // Emx sensors require a deeper transformation/update before comm. of alarm
                            if (Util.IsEmDevice(au.TargetSensor) == false)
                            {
                                // For non-Em devices on a non-Owl server, a temp key whose suffix
                                // after "temp" differs from the server's unit is dropped. With
                                // unit "F", "tempc" gives "c" and is skipped, while "tempf" is
                                // sent. On an Owl server both are sent. Skipped updates are lost
                                // when the queue is cleared below.
                                if (
                                     au.SensorKey.ToLower().StartsWith("temp") &&
                                     au.SensorKey.ToLower().Substring(4) != s.TemperatureUnit.ToLower() &&
                                     s.ServerType != ClimateXml.ServerTypeEnum.Owl
                                     )
                                    continue;

                                sb.AppendFormat(" ({0},{1})", au.DeviceId, au.SensorKey);
                                // Entries are joined with '&' and no leading separator, e.g.
                                // "a&b&c".
                                if (postString_Udp.Length > 0)
                                    postString_Udp.Append('&');
                                postString_Udp.Append(au.PostString);
                            }
                            else
                            {
                                sb.AppendFormat(" ({0},{1})", au.DeviceId, au.SensorKey);
                                // Em devices on an "emx" console go into the GET query. Other Em
                                // devices join the POST body with the non-Em updates.
                                if (au.TargetSensor.ParentDevice.ParentServer.ConsoleID == "emx")
                                {
                                    if (getString_Emx.Length > 0)
                                        getString_Emx.Append('&');
                                    getString_Emx.Append(au.GetString);
                                }
                                else
                                {
                                    if (postString_Udp.Length > 0)
                                        postString_Udp.Append('&');
                                    postString_Udp.Append(au.PostString);
                                }
                            }
                        }

                        // Clear the updates
                        pendingUpdates.Clear();

                        Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.InformVerbose, sb.ToString());
                    }

                // Perform the POST, deferring to the server type for the POST uri
                if (postString_Udp != null && postString_Udp.Length > 0)
                {
                    string postUri;
                    int waitTime;
                    // The path and the settle time after a successful POST depend on the server
                    // type: 20 s for Owl and the default, 15 s for Fentetor. The console id chooses
                    // between the two paths within each type.
                    switch (sourceAddress.Xml.LastSnapshot.ServerType)
                    {
                        case ClimateXml.ServerTypeEnum.Owl:
                            if (sourceAddress.Xml.LastSnapshot.ConsoleID.Contains("bb"))
                                postUri = "/alarms.htm";
                            else
                                postUri = "/dyn_alarms.htm";
                            waitTime = 20000;
                            break;
                        case ClimateXml.ServerTypeEnum.Fentetor:
                            if (sourceAddress.Xml.LastSnapshot.ConsoleID == "em2")
                                postUri = "/alarms.htm";
                            else
                                postUri = "/Forms/alarms_1";
                            waitTime = 15000;
                            break;
                        default:
                            postUri = "/dyn_alarms.htm";
                            waitTime = 20000;
                            break;
                    }

                    System.Net.NetworkCredential cred = new System.Net.NetworkCredential();
                    cred.UserName = sourceAddress.Username;
                    cred.Password = sourceAddress.Password;
                    if (Util.HttpPost(string.Format("{0}{1}", sourceAddress.WebURI, postUri), postString_Udp.ToString(), cred))
                    {
                        System.Threading.Thread.Sleep(waitTime);
                        Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.InformTerse,
                            string.Format("UpdateAlarms {0} : update OK", sourceAddress));
                    }
                    else
                    {
                        Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                            string.Format("UpdateAlarms {0} : update FAILED", sourceAddress));
                    }
                }

                // Perform the HTTP GET for Emx Sensors
                if (getString_Emx != null && getString_Emx.ToString() != "")
                {
                    if (Util.HttpGet(string.Format("{0}{1}", sourceAddress.WebURI, getString_Emx)))
                    {
                        System.Threading.Thread.Sleep(15000);
                        Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.InformTerse,
                            string.Format("UpdateAlarms {0} : update OK", sourceAddress));
                    }
                    else
                    {
                        Event.Register(EventCategory.ServerAlarmUpdate, EventMsgType.Error,
                            string.Format("UpdateAlarms {0} : update FAILED", sourceAddress));
                    }
                }
            }
            return;

        }

        /// <summary>
        /// Clears updateInProgress under lock(this), the lock QueueUpdate uses rather than
        /// updateLock, so it does not wait for a running UpdateAlarms.
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                updateInProgress = false;
            }
        }

    }
}
