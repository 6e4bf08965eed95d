/*
 * Keeps a process-wide, lock-guarded registry of climate unit addresses, each with its resolved
 * host name and IP, web port, scheme, optional login, overview position and its own XML, firmware
 * and alarm-update helpers. Init loads the registry once from servers.xml, copying the file over
 * from the older preference folder when only that one exists. AddClimateAddr, RemoveClimateAddr
 * and SaveClimateAddrs keep the list and the file in step, and every lookup works on copies or ids
 * taken under the list lock. StartRefresh launches one worker thread that repeatedly sorts a copy
 * of the list by each unit's State and LastRefreshTime and services only the unit at the head.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using GarroZo.ClimateXml;
using GarroZo.Logging;

namespace GarroZo
{
    /// <summary>
    /// Instances come only from AddClimateAddr, because the constructor is private, so every live
    /// address is also an entry in addrList.
    /// </summary>
    public class ClimateAddr
    {
        /// <summary>
        /// Resolved under Util.ProductPreferencePath for loading and saving, and under
        /// Util.OldProductPreferencePath only for the one-time copy in Init.
        /// </summary>
        private const string addrFile = "servers.xml";
        private const int minTimeout = 30;
        /// <summary>
        /// Seconds used twice: as the staleness limit in State and as the timeout handed to
        /// xml.Update by the refresh loop.
        /// </summary>
        private const int refreshPeriod = 30;

        /// <summary>
        /// Shared registry in insertion order, which GetPrevId and GetNextId walk; every static
        /// member locks on this list before touching it.
        /// </summary>
        private static readonly List<ClimateAddr> addrList = new List<ClimateAddr>();
        /// <summary>
        /// Read and set only under the lock on typeof(ClimateAddr), so Init does its work once per
        /// process.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Doubles as the loop condition of RefreshRoutine, which keeps running while this is
        /// non-null.
        /// </summary>
        private static Thread refreshThread;
        /// <summary>
        /// Only ever incremented, so ids stay unique for the process and are not reused after a
        /// removal.
        /// </summary>
        private static int idCounter;

        /// <summary>
        /// Overview position, overwritten by AddClimateAddr and saved as the left and top
        /// attributes.
        /// </summary>
        public int overview_x = 300;
        public int overview_y = 300;

        private int ftpPort = 21;

        /// <summary>
        /// Each helper is built with this instance and lives exactly as long as the address does.
        /// </summary>
        private readonly ClimateAlarmUpdate alarmUpdate;
        private readonly ClimateFirmware firmware;
        private readonly ClimateXml.ClimateXml xml;
        private int webPort = 80;
        private bool selGraph;
        private bool selEmail; 

        /// <summary>
        /// AssignId runs before ParseAddress, so an address that fails to parse still uses up an
        /// id; the ClimateAddrException from ParseAddress means no instance exists and nothing is
        /// added to the list.
        /// </summary>
        private ClimateAddr(string TheAddress, TypeOfAddress addressType, int TheWebPort)
        {
            AssignId();
            ParseAddress(TheAddress);
            AddressType = addressType;
            webPort     = TheWebPort;

            // MinValue makes the elapsed time in State huge, so a new unit counts as overdue and
            // sorts ahead of refreshed units in the same state.
            LastRefreshTime = DateTime.MinValue;
            // The helpers are created after the address, type and port fields are set.
            xml             = new ClimateXml.ClimateXml(this);
            firmware        = new ClimateFirmware(this);
            alarmUpdate     = new ClimateAlarmUpdate(this);
        }

        public int Id { get; private set; }
        public string HostName { get; private set; }
        internal TypeOfAddress AddressType { get; private set; }
        public string HostIPAddress { get; private set; }
        public string Description { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        /// <summary>
        /// Only null counts as missing, so the empty strings LoadClimateAddrs supplies for absent
        /// attributes still make this true.
        /// </summary>
        public bool   HasLoginInfo { get { return (Username != null) && (Password != null); } }
        public int WebPort { get { return webPort; } }
        public bool GetSelGraphStatus()
        {
            return selGraph;
        }

        public bool GetSelEmailStatus()
        {
            return selEmail;
        }

        public void SetSelGraphStatus(bool TheStatus)
        {
            selGraph = TheStatus;
        }
        public void SetSelEmailStatus(bool TheStatus)
        {
            selEmail = TheStatus;
        }
		public string WebURI {
			get { 
				return String.Format("http{0}://{1}{2}", 
					(AddressType == TypeOfAddress.HTTP) ? String.Empty : "s", 
					String.IsNullOrEmpty(HostName) ? HostIPAddress : HostName,
					HostIPAddress.Contains("111.111.111.") ? "" : ":" + webPort);
			}
		}

        public int FtpPort { get { return ftpPort; } }
        public DateTime LastRefreshTime { get; private set; }
        public ClimateXml.ClimateXml Xml { get { return xml; } }
        public ClimateFirmware Firmware { get { return firmware; } }
        public ClimateAlarmUpdate AlarmUpdate { get { return alarmUpdate; } }  

        /// <summary>
        /// Falls back to the IP only when HostName is exactly empty, matching the check ToString
        /// uses.
        /// </summary>
        public string Name
        {
            get
            {
                if (!String.IsNullOrEmpty(Description))
                    return Description;
                if (HostName != String.Empty)
                    return HostName;
                return HostIPAddress;
            }
        }

        /// <summary>
        /// The list is copied under the lock so callers can sort or iterate without holding it; the
        /// elements are still the shared instances.
        /// </summary>
        public static ArrayList AddrListCopy
        { get { lock (addrList) { return new ArrayList(addrList); } } }

        public static ClimateAddr[] ClimateAddrs
        { get { lock (addrList) { return addrList.ToArray(); } } }

        /// <summary>
        /// Locks on the type, the same lock Init uses, not on addrList, so ids stay unique even
        /// when instances are built from different threads.
        /// </summary>
        private void AssignId()
        { lock (typeof(ClimateAddr)) { Id = idCounter++; } }




        
        /// <summary>
        /// Validity is tested on the raw input, but only the IP branch trims whitespace before
        /// storing. An IP gets its host name by reverse lookup, and that may come back empty. A
        /// host name must resolve, or the method throws, because WebURI and the duplicate checks
        /// need an IP.
        /// </summary>
        private void ParseAddress(string TheAddress)
        {
            char[] trimSpecial = { ' ', '\t', '\n', '\r', '\f' };

            if (Util.ValidHostIPAddress(TheAddress))
            {
                HostIPAddress = TheAddress.TrimStart(trimSpecial).TrimEnd(trimSpecial);
                HostName      = Util.ReverseResolveHostName(HostIPAddress);
            }
            else if(Util.ValidHostName(TheAddress))
            {
                HostName      = TheAddress;
                HostIPAddress = Util.ResolveHostName(TheAddress);

                if (HostIPAddress == String.Empty)
                    throw new ClimateAddrException(String.Format("Unable to resolve IP address for {0}", TheAddress));
            }
            else
            {
                throw new ClimateAddrException(String.Format("Invalid Address {0}", TheAddress));
            }
        }
        public override string ToString()
        {
           StringBuilder sb = new StringBuilder(256);

            if(!String.IsNullOrEmpty(Description)) sb.AppendFormat("{0} / ", Description);
            if (HostName != String.Empty) sb.AppendFormat("{0} / ", HostName);
            sb.AppendFormat("{0}:{1}", HostIPAddress, webPort);

            return sb.ToString();
        }
        /// <summary>
        /// Probes WebURI plus ThePath, so the path should start with a slash. It returns true only
        /// for a plain 200 answer. Any exception, whether a bad URI, a timeout or an error status,
        /// leaves the result false. TheTimeout is in seconds.
        /// </summary>
        public bool IsURIPresent(string ThePath, int TheTimeout)
        {
            HttpWebResponse response = null;
            bool result = false;

            try
            {
                Uri uri = new Uri(WebURI + ThePath);

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);

                if (HasLoginInfo)
                {
                    // Basic credentials are registered for this exact URI, and PreAuthenticate
                    // below sends them with the request.
                    CredentialCache cache = new CredentialCache();
                    cache.Add(uri, "Basic", new NetworkCredential(Username, Password));
                    webRequest.Credentials = cache;
                }

                // With redirects not followed, a 3xx answer reaches the status check and counts as
                // not present.
                webRequest.AllowAutoRedirect = false;
                webRequest.KeepAlive = false;
                webRequest.UserAgent = OEM.variables.productConsoleName;
                webRequest.PreAuthenticate = true;
                webRequest.Timeout = TheTimeout * 1000;

                // GetResponse throws WebException for error status codes; the empty catch turns
                // that into false.
                response = (HttpWebResponse)webRequest.GetResponse();

                result = (response.StatusCode == HttpStatusCode.OK);

                response.Close();
            }
            catch
            {
            }
            finally
            {
                if (response != null)
                    response.Close();
            }

            return result;
        }

        /// <summary>
        /// Recomputed on every read, in priority order: pending alarm updates, then a firmware step
        /// that is due or failed or restarting, then an XML poll, otherwise Idle. A poll is due
        /// when there are no records yet, or when firmware is not active and the last service was
        /// more than refreshPeriod seconds ago. Example: 5 records and the last service 45 s ago
        /// gives XmlRefresh, while 10 s ago gives Idle. The record summary is fetched even when an
        /// earlier branch decides.
        /// </summary>
        public ClimateState State
        {
            get
            {
                int recordCount;
                DateTime firstTime, lastTime;

                xml.GetRecordSummary(out recordCount, out firstTime, out lastTime);

                if (alarmUpdate.UpdateCount > 0)
                    return ClimateState.AlarmUpdate;
                else if (((firmware.State == ClimateFirmwareState.Ready) && (firmware.ScheduledFirmwareArchive != null)) ||
                         ((firmware.State == ClimateFirmwareState.UpdateFail) || (firmware.State == ClimateFirmwareState.Restart) ||
                          (firmware.State == ClimateFirmwareState.RestartFail)))
                {
                    return ClimateState.FirmwareEvent;
                }
                else if ((recordCount == 0) || (!firmware.Active && DateTime.UtcNow.Subtract(LastRefreshTime).TotalSeconds > refreshPeriod))
                    return ClimateState.XmlRefresh;

                return ClimateState.Idle;
            }
        }



        /// <summary>
        /// Only the first call does any work; later calls return at once. A failed copy from the
        /// old folder is ignored, and with no file the list simply stays empty.
        /// </summary>
        public static void Init()
        {
            lock (typeof(ClimateAddr))
            {
                if (!initialized)
                    initialized = true;
                else
                    return;

                if(File.Exists(Path.Combine(Util.OldProductPreferencePath, addrFile)) &&
                   !File.Exists(Path.Combine(Util.ProductPreferencePath, addrFile)))
                {
                    try { File.Copy(Path.Combine(Util.OldProductPreferencePath, addrFile), Path.Combine(Util.ProductPreferencePath, addrFile)); }
                    catch {}
                }

                if (File.Exists(Path.Combine(Util.ProductPreferencePath, addrFile)))
                    LoadClimateAddrs();
            }
        }

        /// <summary>
        /// Returns the existing entry when its host name matches case-insensitively or its IP
        /// matches exactly, and its port equals webPort as passed. The port default below is
        /// applied only after this check, and a match keeps its old description, login and
        /// position. A failure to parse or resolve the address comes out of the constructor as
        /// ClimateAddrException.
        /// </summary>
        public static ClimateAddr AddClimateAddr(string address, TypeOfAddress addressType, int webPort, string description, string username, string password, string selEmail, int position_x, int position_y)
        {
            lock (addrList)
            {
                foreach (ClimateAddr cl in addrList)
                {
                    if ( ((!String.IsNullOrEmpty(cl.HostName)) && (cl.HostName.ToLower() == address.ToLower())) ||
                         ((!String.IsNullOrEmpty(cl.HostIPAddress)) && (cl.HostIPAddress == address)) )
                    {
                        if (cl.webPort == webPort)
                            return cl;
                    }
                }

                // Ports below 1 mean the default for the scheme: 80 for HTTP and 443 otherwise.
                if (webPort < 1)
                    webPort = (addressType == TypeOfAddress.HTTP) ? 80 : 443;

                ClimateAddr TheAddress = new ClimateAddr(address, addressType, webPort);
                // The entry is added before its other fields are set, but the whole method holds
                // the list lock, so other lock holders never see it half filled.
                addrList.Add(TheAddress);
                TheAddress.Description = description;
                TheAddress.Username = username;
                TheAddress.Password = password;
                TheAddress.overview_x = position_x;
                TheAddress.overview_y = position_y;
                // Null or empty means selected, exactly "True" means selected, and anything else,
                // lowercase "true" included, means not selected. SaveClimateAddrs writes
                // bool.ToString(), so a saved "True" or "False" reads back the same.
                if ((selEmail==null)||(selEmail==""))
                    TheAddress.SetSelEmailStatus(true);
                else
                {
                    if (selEmail == "True")
                        TheAddress.SetSelEmailStatus(true);
                    else
                        TheAddress.SetSelEmailStatus(false);
                }

                return TheAddress;
            }
        }

        /// <summary>
        /// Removes the first entry that matches by host name or IP and has the same port, which
        /// need not be the same instance that was passed in. The break is required, because the
        /// foreach enumerator would throw on its next step after the list changes.
        /// </summary>
        public static void RemoveClimateAddr(ClimateAddr TheAddress)
        {
            if (TheAddress == null)
                return;

            lock (addrList)
            {
                foreach (ClimateAddr cl in addrList)
                {
                    if ( (((!String.IsNullOrEmpty(cl.HostName)) && (!String.IsNullOrEmpty(TheAddress.HostName))) &&
                          cl.HostName.ToLower() == TheAddress.HostName.ToLower()) || 
                         ((!String.IsNullOrEmpty(cl.HostIPAddress)) && (!String.IsNullOrEmpty(TheAddress.HostIPAddress)) && 
                          cl.HostIPAddress == TheAddress.HostIPAddress) )
                    {
                        if (cl.webPort == TheAddress.webPort)
                        {
                            addrList.Remove(cl);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs without the list lock and doesn't save; call SaveClimateAddrs to persist.
        /// AddressType is always replaced. A port of 0 or less and null strings leave their fields
        /// unchanged, while an empty string clears them.
        /// </summary>
        public static void ChangeClimateAddrInfo(
                        ClimateAddr     TheAddress,
                        TypeOfAddress   addressType,
                        int             TheNewWebPort,
                        string          TheNewDescription,
                        string          TheNewUsername,
                        string          TheNewPassword)
        {
            if (TheAddress == null)
                return;

            TheAddress.AddressType = addressType;

            if (TheNewWebPort > 0)
                TheAddress.webPort = TheNewWebPort;

            if (TheNewDescription != null)
                TheAddress.Description = TheNewDescription;

            if (TheNewUsername != null)
                TheAddress.Username = TheNewUsername;

            if (TheNewPassword != null)
                TheAddress.Password = TheNewPassword;
        }

        #region Get Id

        /// <summary>
        /// Walks the list in insertion order. Example: with ids [3, 7, 9], 7 gives 3. It returns -1
        /// for the first entry, an unknown or negative id, or an empty list.
        /// </summary>
        public static int GetPrevId(int TheServerId)
        {
            int i;
            ClimateAddr addr;

            lock (addrList)
            {
                if (TheServerId < 0)
                    return -1;

                if (addrList.Count == 0)
                    return -1;

                for (i = 0; i < addrList.Count; i++)
                {
                    addr = addrList[i];

                    if (addr.Id == TheServerId)
                    {
                        if ((i - 1) >= 0)
                        {
                            addr = addrList[i - 1];
                            return addr.Id;
                        }
                        else
                            return -1;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Mirror of GetPrevId. Example: with ids [3, 7, 9], 7 gives 9 and 9 gives -1.
        /// </summary>
        public static int GetNextId(int TheServerId)
        {
            int i;
            ClimateAddr addr;

            lock (addrList)
            {
                if (TheServerId < 0)
                    return -1;

                if (addrList.Count == 0)
                    return -1;

                for (i = 0; i < addrList.Count; i++)
                {
                    addr = addrList[i];

                    if (addr.Id == TheServerId)
                    {
                        if ((i + 1) < addrList.Count)
                        {
                            addr = addrList[i + 1];
                            return addr.Id;
                        }
                        else
                            return -1;
                    }
                }

                return -1;
            }
        }

        #endregion Get Id

        /// <summary>
        /// Linear search under the lock; a negative or unknown id gives null.
        /// </summary>
        public static ClimateAddr GetById(int TheId)
        {
            lock (addrList)
            {
                if (TheId < 0)
                    return null;

                foreach (ClimateAddr addr in addrList)
                {
                    if (addr.Id == TheId)
                        return addr;
                }

                return null;
            }
        }

        /// <summary>
        /// Appends to the current list without clearing it; entries already present with the same
        /// host and port come back from AddClimateAddr instead of being added twice. AddClimateAddr
        /// takes the same lock again, which works because Monitor locks are re-entrant for the
        /// owning thread.
        /// </summary>
        public static void LoadClimateAddrs()
        {
            lock (addrList)
            {
                FileStream fileStream = null;
                XmlTextReader textReader = null;

                int x = 0;
                try
                {
                    fileStream = File.OpenRead(Path.Combine(Util.ProductPreferencePath, addrFile));
                    textReader = new XmlTextReader(new StreamReader(fileStream, Encoding.UTF8));

                    while (textReader.Read())
                    {
                        if ((textReader.NodeType == XmlNodeType.Element) && (textReader.Name == "server"))
                        {
                            string host = textReader.GetAttribute("host");
                            TypeOfAddress addrType = Util.ParseAddressType(textReader.GetAttribute("addrType"));
                            int port  = 80;
                            int pos_x, pos_y;

                            // A missing or non-numeric port leaves 80; AddClimateAddr still turns
                            // a parsed value below 1 into the scheme default.
                            try { port = int.Parse(textReader.GetAttribute("port")); }
                            catch { }

                            try
                            {                                
                                pos_x = int.Parse(textReader.GetAttribute("left"));
                                pos_y = int.Parse(textReader.GetAttribute("top"));
                            }
                            catch
                            {
                                // If either coordinate fails, both come from this grid. The
                                // counter x starts at 0 and grows by 100 for each such entry: x=0
                                // gives (100,300), x=400 gives (500,300), and x=500 wraps to
                                // (100,330).
                                pos_x = (x % 500) + 100;
                                pos_y = (30 * (x / 500)) + 300;
                                x += 100;
                            }

                            string TheDescription = textReader.GetAttribute("description");
                            string TheSelEmail = textReader.GetAttribute("selEmail");

                            string username = string.Empty, password = string.Empty, attribute;

                            // The capitalised attribute is hex text, decoded with
                            // Util.HexStringToString, and wins over the lowercase one, which is
                            // taken as plain text. With neither present the value stays an empty
                            // string.
                            attribute = textReader.GetAttribute("Username");
                            if (attribute != null)
                                username = Util.HexStringToString(attribute);
                            else
                            {
                                attribute = textReader.GetAttribute("username");
                                if (attribute != null)
                                    username = attribute;
                            }

                            attribute = textReader.GetAttribute("Password");
                            if (attribute != null)
                                password = Util.HexStringToString(attribute);
                            else
                            {
                                attribute = textReader.GetAttribute("password");
                                if (attribute != null)
                                    password = attribute;
                            }

                            // A bad entry is logged and skipped, so one unresolvable host doesn't
                            // stop the rest from loading.
                            try
                            {
                                AddClimateAddr(host, addrType, port, TheDescription, username, password, TheSelEmail, pos_x, pos_y);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(LogLevel.Low, "LoadClimateAddrs.AddClimateAddr Exception {0} : {1}", host, ex.ToString());
                            }
                        }
                    }

                    textReader.Close();
                    fileStream.Close();
                }
                catch (Exception ex)
                {
                    // Entries added before a file-level failure stay in the list.
                    Event.Register(EventCategory.FileAccess, EventMsgType.Error, string.Format("Failed to load climate address file : {0}", ex.Message));
                }
                finally
                {
                    if (textReader != null)
                        textReader.Close();
                    if (fileStream != null)
                        fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current list in list order. The host attribute holds
        /// the name when known, otherwise the IP, so loading resolves it again. The login is always
        /// written under the capitalised hex attributes that LoadClimateAddrs decodes first.
        /// </summary>
        public static void SaveClimateAddrs()
        {
            lock (addrList)
            {
                XmlTextWriter textWriter = null;
                try
                {
                    textWriter = new XmlTextWriter(Path.Combine(Util.ProductPreferencePath, addrFile), Encoding.UTF8);

                    textWriter.Formatting = Formatting.Indented;
                    textWriter.WriteStartDocument(true);
                    textWriter.WriteStartElement("servers");

                    foreach (ClimateAddr addr in addrList)
                    {
                        textWriter.WriteStartElement("server");
                        textWriter.WriteAttributeString("host", (!String.IsNullOrEmpty(addr.HostName)) ? addr.HostName : addr.HostIPAddress);
                        // Writes the URI scheme strings "https" or "http", which LoadClimateAddrs
                        // reads back through Util.ParseAddressType.
                        textWriter.WriteAttributeString("addrType", (addr.AddressType == TypeOfAddress.HTTPS) ? Uri.UriSchemeHttps : Uri.UriSchemeHttp);
                        textWriter.WriteAttributeString("port", addr.WebPort.ToString());
                        textWriter.WriteAttributeString("description", addr.Description);
                        textWriter.WriteAttributeString("selEmail", addr.GetSelEmailStatus().ToString());
                        textWriter.WriteAttributeString("Username", Util.StringToHexString(addr.Username));
                        textWriter.WriteAttributeString("Password", Util.StringToHexString(addr.Password));
                        textWriter.WriteAttributeString("left", addr.overview_x.ToString());
                        textWriter.WriteAttributeString("top", addr.overview_y.ToString());
                        textWriter.WriteEndElement();
                    }

                    textWriter.WriteEndElement();
                    textWriter.WriteEndDocument();
                    textWriter.Close();
                }
                catch (Exception ex)
                {
                    Event.Register(EventCategory.FileAccess, EventMsgType.Error, string.Format("Failed to save climate address file : {0}", ex.Message));
                }
                finally
                {
                    if (textWriter != null)
                        textWriter.Close();
                }
            }
        }

        #region Refresh Routine

        /// <summary>
        /// Sorts lower ClimateState values first, with FirmwareEvent treated as XmlRefresh. Within
        /// a state, except AlarmUpdate, the unit with the oldest LastRefreshTime comes first. State
        /// is re-evaluated on every comparison, so the order reflects each unit's state at the
        /// moment it is compared.
        /// </summary>
        class RefreshComparer : IComparer
        {
            #region IComparer Members

            public int Compare(object Obj1, object Obj2)
            {
                ClimateAddr addr1 = (ClimateAddr)Obj1;
                ClimateAddr addr2 = (ClimateAddr)Obj2;

                int state1 = (int)addr1.State;
                int state2 = (int)addr2.State;
                // A unit waiting in a firmware state (retry wait, restart) takes turns with the
                // units due for a poll, by the time of its last step, so it holds none of them back.
                if (state1 == (int)ClimateState.FirmwareEvent) state1 = (int)ClimateState.XmlRefresh;
                if (state2 == (int)ClimateState.FirmwareEvent) state2 = (int)ClimateState.XmlRefresh;

                // Example: two units both due for a poll, last serviced 40 s and 90 s ago, tie on
                // state, and the one serviced 90 s ago sorts first.
                int result = state1.CompareTo(state2);

                if (result == 0)
                {
                    if (state1 != (int)ClimateState.AlarmUpdate)
                        return addr1.LastRefreshTime.CompareTo(addr2.LastRefreshTime);
                    else
                        return result;
                }
                else
                    return result;
            }

            #endregion
        }

        /// <summary>
        /// Starts the worker at most once; later calls see a non-null refreshThread and return.
        /// </summary>
        public static void StartRefresh()
        {
            if (refreshThread == null)
            {
                refreshThread = new Thread(RefreshRoutine);

                refreshThread.Name = "ClimateRefresh [Main]";
                refreshThread.Start();
            }
        }

        /// <summary>
        /// Each pass sleeps 100 ms, sorts a fresh copy and services only the head unit, so units
        /// take turns one step at a time. State is read again after sorting and drives the switch.
        /// After any non-idle step the unit is stamped with the current time, which sends it behind
        /// the others in its state. If a step throws, the stamp is skipped and the error only
        /// logged, and the loop carries on.
        /// </summary>
        private static void RefreshRoutine()
        {
            while (refreshThread != null)
            {
                try
                {
                    Thread.Sleep(100);

                    ArrayList sortedAddrs = ClimateAddr.AddrListCopy;
                    sortedAddrs.Sort(new RefreshComparer());

                    if (sortedAddrs.Count == 0)
                        continue;

                    ClimateAddr addr = (ClimateAddr)sortedAddrs[0];

                    int timeout = refreshPeriod;
                    ClimateState state = addr.State;

                    if (state != ClimateState.Idle)
                    {
                        switch (state)
                        {
                            // Alarms are pushed first, then the XML is polled, and Reset comes
                            // last, after the poll.
                            case ClimateState.AlarmUpdate:
                                addr.alarmUpdate.UpdateAlarms();
                                addr.xml.Update(timeout);
                                addr.alarmUpdate.Reset();
                                break;

                            case ClimateState.FirmwareEvent:
                                // These branches mirror the firmware conditions in State, so a
                                // unit classed as FirmwareEvent always reaches one of them.
                                if ((addr.firmware.State == ClimateFirmwareState.Ready) && (addr.firmware.ScheduledFirmwareArchive != null))
                                {
                                    addr.firmware.UpdateFirmware();
                                }
                                else if (addr.firmware.State == ClimateFirmwareState.UpdateFail)
                                {
                                    addr.firmware.UpdateFirmwareRetry();
                                }
                                else if (addr.firmware.State == ClimateFirmwareState.RestartFail)
                                {
                                    addr.firmware.IdentifyRestartFail();
                                }
                                else if (addr.firmware.State == ClimateFirmwareState.Restart)
                                {
                                    addr.firmware.Restarting();
                                }
                                break;

                            case ClimateState.XmlRefresh:
                                addr.xml.Update(timeout);
                                break;

                            default:
                                break;
                        }

                        addr.LastRefreshTime = DateTime.UtcNow;
                    }

                    // Runs for the head unit on every pass, Idle included, so unreachable, waiting
                    // or credential-failed units keep being identified again.
                    if ((addr.firmware.State == ClimateFirmwareState.Unreachable) ||
                        (addr.firmware.State == ClimateFirmwareState.Waiting) ||
                        (addr.firmware.State == ClimateFirmwareState.CredentialFailed))
                    {
                        addr.firmware.Identify();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Low, "ClimateAddr RefreshRoutine Exception : {0}", ex.Message);
                }
            }
        }

        #endregion

        #region Sort ClimateAddr     
        /// <summary>
        /// Orders by Name, meaning the description, then the host name, then the IP, using
        /// string.CompareTo.
        /// </summary>
        class ClimateNameComparer : IComparer<ClimateAddr>
            {
                #region IComparer<ClimateAddr> Members
                public int Compare(ClimateAddr addr1, ClimateAddr addr2)
                {
                    return addr1.Name.CompareTo(addr2.Name);
                }
                #endregion
            }

        /// <summary>
        /// Sorts a copy made under the lock, so the shared list keeps its insertion order for
        /// GetPrevId and GetNextId.
        /// </summary>
        public static ClimateAddr[] NameSortedAddrs
        {
            get
            {
                lock (addrList)
                {
                    List<ClimateAddr> tempList = new List<ClimateAddr>(addrList);
                    tempList.Sort(new ClimateNameComparer());
                    return tempList.ToArray();
                }
            }
        }
        #endregion Sort ClimateAddr    
    }
}
