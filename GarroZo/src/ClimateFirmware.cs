/*
 * Tracks and drives firmware updates for one climate unit as a small state machine: Identify reads
 * version and build from FTP and the XML snapshot, ScheduleFirmwareUpdate picks a matching
 * archive, UpdateFirmware starts a background upload, and Restarting, UpdateFirmwareRetry and
 * IdentifyRestartFail move the unit on after an upload, a failure or a lost restart. The stepping
 * methods are called again and again, and each acts on the current state. Upload runs on its own
 * thread and writes state, progress, retryTime and restartTime, which is why state is volatile. A
 * static counter guarded by slotLock caps uploads across all units, and every state change is
 * logged through Register.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Threading;
using GarroZo.ClimateXml;

namespace GarroZo
{
    /// <summary>
    /// Firmware state of one unit, stepped by the refresh thread (ClimateAddr.RefreshRoutine). An
    /// upload runs on its own thread, and at most UpdateConnections uploads run at once.
    /// </summary>
    public class ClimateFirmware
    {
        private const int retryWait = 60;       // seconds from a failed upload to the next try
        private const int probePeriod = 15;     // seconds between polls of a restarting unit
        /// <summary>
        /// Passed as the timeout of every fresh snapshot taken by Poll.
        /// </summary>
        private const int probeTimeout = 10;
        private const int restartTimeout = 300; // seconds a unit may take to come back

        /// <summary>
        /// Guards updateConnections and activeUpdates, which all units share, and is the monitor
        /// that uploads waiting for a slot sleep on.
        /// </summary>
        private static readonly object slotLock = new object();
        private static int updateConnections = UpdateConnectionsDefault;
        /// <summary>
        /// Uploads that now hold a slot; Upload raises it once the limit allows and lowers it in
        /// its finally block, so it drops back even when an upload throws.
        /// </summary>
        private static int activeUpdates;

        private readonly ClimateAddr address;
        /// <summary>
        /// Volatile because the upload thread sets it while other threads read it through State and
        /// Active.
        /// </summary>
        private volatile ClimateFirmwareState state = ClimateFirmwareState.Waiting;
        private FirmwareBuild build;
        /// <summary>
        /// The archive the pending update installs; set by ScheduleFirmwareUpdate and cleared only
        /// by Finish or Stop, and every update step after scheduling reads its Version.
        /// </summary>
        private FirmwareArchive scheduled;
        private double progress;
        private int retryAttempts;
        private DateTime retryTime, restartTime, lastProbe;
        /// <summary>
        /// The snapshot Identify last handled, compared by reference so each snapshot is probed
        /// over FTP at most once; Stop clears it to force a new probe.
        /// </summary>
        private ServerSnapshot probed;

        public ClimateFirmware(ClimateAddr TheAddress)
        {
            address = TheAddress;
            // Empty until Identify or Finish sets it from the unit.
            Version = String.Empty;
        }

        public static int UpdateConnectionsDefault { get { return 5; } }
        public static int UpdateConnectionsLowerBound { get { return 1; } }
        public static int UpdateConnectionsUpperBound { get { return 10; } }

        public static int UpdateConnections
        {
            get { lock (slotLock) { return updateConnections; } }
            set
            {
                // The value is checked through its own text: an out-of-range value such as 11
                // makes ParseUpdateConnections return a message, and the assignment is then
                // dropped with the old limit kept.
                if (ParseUpdateConnections(value.ToString(), ref value) == null)
                {
                    lock (slotLock)
                    {
                        updateConnections = value;
                        // Wakes waiting uploads so a raised limit takes effect at once; lowering
                        // it stops no running upload, and new ones wait until activeUpdates falls
                        // below it.
                        Monitor.PulseAll(slotLock);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null on success with TheResult set, or an error message with TheResult set to
        /// -1; "abc" gives the not-a-number message and "0" the out-of-range one, since only 1 to
        /// 10 inclusive pass.
        /// </summary>
        public static string ParseUpdateConnections(string TheUpdateConnectionsStr, ref int TheResult)
        {
            if (!Int32.TryParse(TheUpdateConnectionsStr, out TheResult))
            {
                TheResult = -1;
                return String.Format("'{0}' is not a number", TheUpdateConnectionsStr);
            }
            if ((TheResult < UpdateConnectionsLowerBound) || (TheResult > UpdateConnectionsUpperBound))
            {
                TheResult = -1;
                return String.Format("The value '{0}' is out of range", TheUpdateConnectionsStr);
            }
            return null;
        }

        /// <summary>
        /// Waiting reads as Trying while the unit's last XML poll failed or none has been made, so
        /// Identify runs only once the unit answers.
        /// </summary>
        public ClimateFirmwareState State
        {
            get
            {
                ServerSnapshot ss = address.Xml.LastSnapshot;
                if ((state == ClimateFirmwareState.Waiting) && ((ss == null) || (ss.State != ClimateXmlState.OK)))
                    return ClimateFirmwareState.Trying;
                return state;
            }
        }

        public FirmwareArchive ScheduledFirmwareArchive { get { return scheduled; } }
        public bool UpdateScheduled { get { return scheduled != null; } }
        public bool Active { get { return (state == ClimateFirmwareState.Update) || (state == ClimateFirmwareState.Restart); } }
        public string Version { get; set; }
        public double FirmwareUpdateProgress { get { return progress; } }
        public int RetryAttempts { get { return retryAttempts; } }
        public bool ResetFlag { get; set; }

        public TimeSpan RemainingRetryWait
        {
            get
            {
                // Zero outside UpdateFail or once retryTime has passed, which is the test
                // UpdateFirmwareRetry makes; 20 s after a failure this gives 40 s, and zero from
                // 60 s on.
                TimeSpan ts = retryTime - DateTime.UtcNow;
                return ((state == ClimateFirmwareState.UpdateFail) && (ts > TimeSpan.Zero)) ? ts : TimeSpan.Zero;
            }
        }

        public FirmwareArchive[] AvailableFirmwareArchives
        {
            get
            {
                ArrayList list = new ArrayList();
                // Every known archive except the "all" entry is checked against the build Identify
                // set, so the list depends on Identify having run.
                foreach (DictionaryEntry entry in FirmwareArchive.KnownArchives)
                {
                    if ((string)entry.Key == "all")
                        continue;
                    foreach (FirmwareArchive fa in (ArrayList)entry.Value)
                    {
                        // Same family, and the same build unless one side has only its family's
                        // unknown build (Fentetor units, which give no tag, always have UNKNOWN).
                        string a = fa.Build.ToString(), d = build.ToString();
                        // Family takes the leading EM2, EM, OWL or NANO of the name, so a unit on
                        // EM2_UNKNOWN is offered every EM2 archive but never an OWL one.
                        if ((Family(fa.Build) == Family(build)) && ((a == d) || a.EndsWith("UNKNOWN") || d.EndsWith("UNKNOWN")))
                            list.Add(fa);
                    }
                }
                // Sorted with FirmwareArchiveVersionReverseComparer, then copied into a typed
                // array.
                list.Sort(new FirmwareArchiveVersionReverseComparer());
                return (FirmwareArchive[])list.ToArray(typeof(FirmwareArchive));
            }
        }

        /// <summary>
        /// Ignored unless the unit is Ready with nothing scheduled, or when the version is the one
        /// installed or no fitting archive has it.
        /// </summary>
        public void ScheduleFirmwareUpdate(string TheVersion)
        {
            // Locked so two calls at once cannot both find scheduled empty and schedule different
            // archives.
            lock (this)
            {
                if ((state != ClimateFirmwareState.Ready) || (scheduled != null) || (TheVersion == Version))
                    return;
                foreach (FirmwareArchive fa in AvailableFirmwareArchives)
                {
                    if (fa.Version == TheVersion)
                    {
                        // A new schedule starts with no retries counted and no pending reset; the
                        // state stays Ready, and the upload starts only when UpdateFirmware is
                        // called.
                        retryAttempts = 0;
                        ResetFlag = false;
                        scheduled = fa;
                        Register(EventMsgType.InformTerse, "update to v{0} scheduled", TheVersion);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Logs in to the unit's FTP service once per new good XML snapshot. Version and build
        /// come from the unit's tag when it gives one, otherwise from the XML.
        /// </summary>
        public void Identify()
        {
            ServerSnapshot ss = address.Xml.LastSnapshot;
            // Returns without work when the last snapshot is missing, already handled or not OK,
            // so a unit that stops answering keeps the state of its last identification.
            if ((ss == null) || (ss == probed) || (ss.State != ClimateXmlState.OK))
                return;
            probed = ss;

            ClimateFirmwareState result = ClimateFirmwareState.Ready;
            string tag = String.Empty, reason = String.Empty;
            FTP ftp = new FTP();
            try
            {
                // A refused login is reported as CredentialFailed and any thrown error as
                // Unreachable; Close runs either way, and its own errors are ignored so they
                // cannot replace that result.
                if (ftp.Open(address.HostIPAddress, address.Username, address.Password, true))
                    tag = ftp.GetTag(ss.ServerType == ServerTypeEnum.Fentetor);
                else
                {
                    result = ClimateFirmwareState.CredentialFailed;
                    reason = "FTP login refused";
                }
            }
            catch (Exception ex)
            {
                result = ClimateFirmwareState.Unreachable;
                reason = ex.Message;
            }
            finally
            {
                try { ftp.Close(); } catch (Exception) { }
            }

            if (result == ClimateFirmwareState.Ready)
            {
                string version = ss.ProductVersion;
                // Fallback build from the XML when no tag is given: an Owl unit whose console ID
                // contains "bb" is NANO_UNKNOWN, other Owl units OWL_UNKNOWN, a console ID of
                // "em2" EM2_UNKNOWN, and anything else UNKNOWN.
                FirmwareBuild b = (ss.ServerType == ServerTypeEnum.Owl)
                    ? (ss.ConsoleID.Contains("bb") ? FirmwareBuild.NANO_UNKNOWN : FirmwareBuild.OWL_UNKNOWN)
                    : ((ss.ConsoleID == "em2") ? FirmwareBuild.EM2_UNKNOWN : FirmwareBuild.UNKNOWN);
                try
                {
                    // A tag overrides both version and build; if parsing it throws, Version and
                    // build keep their previous values and the state becomes Unidentified.
                    if (!String.IsNullOrEmpty(tag))
                        FirmwareTag.Parse(tag, out version, out b);
                    Version = version;
                    build = b;
                    reason = String.Format("v{0} {1}", version, b);
                }
                catch (FirmwareTagException ex)
                {
                    result = ClimateFirmwareState.Unidentified;
                    reason = ex.Message;
                }
            }

            // Logged only when the state changes, so the same result on later snapshots stays
            // silent.
            if (result != state)
                Register((result == ClimateFirmwareState.Ready) ? EventMsgType.InformTerse : EventMsgType.Warning, "{0} : {1}", result, reason);
            state = result;
        }

        public void UpdateFirmware()
        {
            // Needs scheduled to be set, since Upload reads it on the new thread; state becomes
            // Update before the thread starts, so Active is true from this call on, even while the
            // upload still waits for a slot.
            progress = 0;
            state = ClimateFirmwareState.Update;
            Thread thread = new Thread(Upload);
            thread.Name = String.Format("ClimateFirmware [{0}]", address.HostIPAddress);
            // Background so a waiting or running upload does not keep the process alive at exit.
            thread.IsBackground = true;
            thread.Start();
        }

        public void UpdateFirmwareRetry()
        {
            // A reset request abandons the update instead of retrying it.
            if (ResetFlag)
            {
                Stop();
            }
            else if (RemainingRetryWait == TimeSpan.Zero)
            {
                // Counted before the retry starts; only ScheduleFirmwareUpdate, Finish or Stop set
                // the count back to zero.
                retryAttempts++;
                Register(EventMsgType.InformTerse, "retry {0} of the update to v{1}", retryAttempts, scheduled.Version);
                UpdateFirmware();
            }
        }

        /// <summary>
        /// Polls the unit until it reports the new version; after restartTimeout a unit that still
        /// answers goes to UpdateFail (the upload is retried), one that does not to RestartFail.
        /// </summary>
        public void Restarting()
        {
            // Poll returns null for 15 s after the last probe, and Upload sets lastProbe when the
            // upload ends, so the first check comes 15 s after the restart began.
            ServerSnapshot ss = Poll();
            if (ss == null)
                return;
            if ((ss.State == ClimateXmlState.OK) && (ss.ProductVersion == scheduled.Version))
            {
                Finish(ss, EventMsgType.InformTerse);
            }
            else if ((DateTime.UtcNow - restartTime).TotalSeconds > restartTimeout)
            {
                if (ss.State == ClimateXmlState.OK)
                {
                    // A unit that answers with the old version gets the normal retry wait, so
                    // UpdateFirmwareRetry uploads again after 60 s.
                    retryTime = DateTime.UtcNow.AddSeconds(retryWait);
                    state = ClimateFirmwareState.UpdateFail;
                    Register(EventMsgType.Error, "still runs v{0} after the restart", ss.ProductVersion);
                }
                else
                {
                    state = ClimateFirmwareState.RestartFail;
                    Register(EventMsgType.Error, "did not come back after the restart : {0}", ss.Message);
                }
            }
        }

        /// <summary>
        /// Keeps polling the unit; once it answers, the update ends with whatever version it runs.
        /// </summary>
        public void IdentifyRestartFail()
        {
            if (ResetFlag)
            {
                Stop();
                return;
            }
            ServerSnapshot ss = Poll();
            // Anything but an OK snapshot, including none inside the probe period, leaves the
            // state at RestartFail for the next step.
            if ((ss != null) && (ss.State == ClimateXmlState.OK))
                Finish(ss, (ss.ProductVersion == scheduled.Version) ? EventMsgType.InformTerse : EventMsgType.Warning);
        }

        private void Upload()
        {
            // Read once so the whole upload uses one archive even if scheduled changes on another
            // thread.
            FirmwareArchive archive = scheduled;
            // True for both EM and EM2, since an EM2 family name also starts with EM; it is passed
            // to UploadImage and Close.
            bool isEM = Family(archive.Build).StartsWith("EM");
            lock (slotLock)
            {
                // Until a connection is free the unit shows Update at 0%.
                while (activeUpdates >= updateConnections)
                    Monitor.Wait(slotLock);
                activeUpdates++;
            }
            FTP ftp = new FTP();
            try
            {
                archive.LoadImage();
                if (!ftp.Open(address.HostIPAddress, address.Username, address.Password, true))
                    throw new FTPException(String.Format("FTP login failed on {0}", address.HostIPAddress));
                ftp.UploadImage(archive.Image, ImageName(archive.Build), out progress, isEM);
                // restartTime starts the restart timeout, and setting lastProbe delays the first
                // poll by probePeriod.
                lastProbe = restartTime = DateTime.UtcNow;
                state = ClimateFirmwareState.Restart;
                Register(EventMsgType.InformTerse, "v{0} uploaded, unit restarting", archive.Version);
            }
            catch (Exception ex)
            {
                // Any failure, from loading the image to the upload itself, leads to UpdateFail
                // with the 60 s retry wait.
                retryTime = DateTime.UtcNow.AddSeconds(retryWait);
                state = ClimateFirmwareState.UpdateFail;
                Register(EventMsgType.Error, "update to v{0} failed : {1}", archive.Version, ex.Message);
            }
            finally
            {
                try { ftp.Close(isEM); } catch (Exception) { }
                lock (slotLock)
                {
                    activeUpdates--;
                    // Wakes uploads waiting for a slot; done in finally so a failed upload frees
                    // its slot too.
                    Monitor.PulseAll(slotLock);
                }
            }
        }

        /// <summary>
        /// A fresh snapshot (not stored) at most every probePeriod seconds, otherwise null.
        /// </summary>
        private ServerSnapshot Poll()
        {
            // With probePeriod 15, a call 10 s after the last probe returns null and one 15 s
            // after it polls.
            if ((DateTime.UtcNow - lastProbe).TotalSeconds < probePeriod)
                return null;
            lastProbe = DateTime.UtcNow;
            // The result goes only to the caller; Finish commits the one that ends an update.
            return ServerSnapshot.GetNewSnapshot(address, probeTimeout);
        }

        private void Finish(ServerSnapshot TheSnapshot, EventMsgType TheType)
        {
            Register(TheType, "update to v{0} ended, unit runs v{1}", scheduled.Version, TheSnapshot.ProductVersion);
            // The snapshot that ends the update becomes the unit's record, and the installed
            // version is taken from it.
            address.Xml.CommitRecord(TheSnapshot);
            Version = TheSnapshot.ProductVersion;
            retryAttempts = 0;
            ResetFlag = false;
            state = ClimateFirmwareState.Ready;
            scheduled = null;
        }

        private void Stop()
        {
            Register(EventMsgType.Warning, "update to v{0} stopped", scheduled.Version);
            retryAttempts = 0;
            ResetFlag = false;
            // Cleared so the next Identify probes the unit again even if its XML snapshot has not
            // changed.
            probed = null;
            state = ClimateFirmwareState.Waiting;
            scheduled = null;
        }

        private void Register(EventMsgType TheType, string TheFormat, params object[] TheArgs)
        {
            // The event logger logs its own failures, and an upload thread must not die of one.
            try
            {
                Event.Register(EventCategory.ServerFirmware, TheType,
                    String.Format("Firmware {0} : {1}", address, String.Format(TheFormat, TheArgs)));
            }
            catch (Exception) { }
        }

        private static string Family(FirmwareBuild TheBuild)
        {
            // EM2 is tried before EM so an EM2 build is not read as EM; a name starting with none
            // of them falls to the default case in ImageName.
            return Regex.Match(TheBuild.ToString(), "^(EM2|EM|OWL|NANO)").Value;
        }

        /// <summary>
        /// The name the image is stored under on the unit, after the image entries LoadImage reads.
        /// </summary>
        private static string ImageName(FirmwareBuild TheBuild)
        {
            switch (Family(TheBuild))
            {
                case "EM": return "firmware.img";
                case "EM2": return "firmware.em2";
                case "OWL": return "firmware.pkg";
                case "NANO": return "firmware.bb";
                default: return "image.bin";
            }
        }
    }
}
