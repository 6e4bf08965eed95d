using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

using GarroZo.ClimateXml;
using GarroZo.Logging;

namespace GarroZo
{
    /// <summary>
    /// Shared helpers: product strings, install and settings folders, parsing, text encoding,
    /// network and socket helpers, alert e-mail, and the alarm helpers for the unit families.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Demo (read-only) mode. Nothing turns it on.
        /// </summary>
        public static readonly bool LockMode = false;

        #region Product
        private const string preferenceFolder = "ClimateConsole";

        public static string ProductConsoleName { get { return OEM.variables.productConsoleName; } }
        public static string ProductConsoleNameHtml { get { return WebUtility.HtmlEncode(ProductConsoleName); } }
        public static string ProductVersion { get { return Config.ConsoleVersion; } }
        /// <summary>
        /// Image of the page header, as a URL path under /static/.
        /// </summary>
        public static string ProductLogoName { get { return "/static/logo.png"; } }
        public static string ProductCompanyName { get { return OEM.variables.productCompanyShort; } }
        public static string ProductCompanyShortName { get { return OEM.variables.productCompanyShort; } }
        public static string ProductCopyright { get { return "Copyright &copy; " + ProductCompanyName + ". All rights reserved."; } }
        /// <summary>
        /// PFX file without password, in InstallationDirectory.
        /// </summary>
        public static string ProductCertificate { get { return "console.pfx"; } }

        /// <summary>
        /// The folder the program runs from, without a trailing separator.
        /// </summary>
        public static string InstallationDirectory { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); } }

        /// <summary>
        /// Settings folder of the current user. Created when missing, because config.xml,
        /// servers.xml and cameras.xml are written straight into it.
        /// </summary>
        public static string ProductPreferencePath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), preferenceFolder);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Settings folder of earlier versions; only read from.
        /// </summary>
        public static string OldProductPreferencePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), preferenceFolder); } }

        public static string ReadStaticFileAsString(string fileName)
        {
            return File.ReadAllText(InstallationDirectory + "\\static\\" + fileName);
        }

        public static string GetContentTypeFromPath(string path)
        {
            return System.Web.MimeMapping.GetMimeMapping(path);
        }

        public static bool IsDirectoryValid(string path)
        {
            return !String.IsNullOrEmpty(path) && Directory.Exists(path);
        }

        /// <summary>
        /// One instance, built with its parameterless constructor, of every concrete class of
        /// this assembly that implements the interface.
        /// </summary>
        public static ICollection GetConstructedClassesByInterface(Type interfaceType)
        {
            ArrayList list = new ArrayList();
            foreach (Type t in typeof(Util).Assembly.GetTypes())
            {
                if (t.IsClass && !t.IsAbstract && interfaceType.IsAssignableFrom(t))
                    list.Add(Activator.CreateInstance(t));
            }
            return list;
        }
        #endregion

        #region Status colours
        public static readonly string defaultBackgroundColor = "#ffffff";
        public static readonly string defaultForegroundColor = "#000000";
        public static readonly string notTrippedBackgroundColor = "#90ee90";
        public static readonly string notTrippedForegroundColor = "#000000";
        public static readonly string closeTrippedBackgroundColor = "#fffacd";
        public static readonly string closeTrippedForegroundColor = "#000000";
        public static readonly string trippedBackgroundColor = "#f08080";
        public static readonly string trippedForegroundColor = "#000000";
        #endregion

        #region Parsing and text
        public static int TryParseInt(string s, int fallback)
        {
            int v;
            return Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public static double TryParseDouble(string s, double fallback)
        {
            double v;
            return Double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public static bool TryParseBool(string s, bool fallback)
        {
            return ProbeParseBool(s, fallback);
        }

        /// <summary>
        /// true/false, yes/no, on/off, or a number (non-zero is true); anything else gives the
        /// fallback.
        /// </summary>
        public static bool ProbeParseBool(string s, bool fallback)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "on": return true;
                case "false": case "no": case "off": return false;
            }
            int v = TryParseInt(s, Int32.MinValue);
            return v == Int32.MinValue ? fallback : v != 0;
        }

        /// <summary>
        /// Owl limtype: "1", "high" or "max" is High (as posted by the alarm form); anything else is Low.
        /// </summary>
        public static LimitType ParseLimitType(string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "1": case "high": case "max": return LimitType.High;
                default: return LimitType.Low;
            }
        }

        public static TypeOfAddress ParseAddressType(string s)
        {
            return String.Equals(s, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? TypeOfAddress.HTTPS : TypeOfAddress.HTTP;
        }

        public static double FtoC(double f)
        {
            return (f - 32.0) * 5.0 / 9.0;
        }

        /// <summary>
        /// Console-local time (TimeKeeper's GMT offset) as "yyyy-MM-dd HH:mm", which
        /// DateTime.TryParse reads back.
        /// </summary>
        public static string GetLocalDateString(DateTime utc)
        {
            return TimeKeeper.ConvertUTCToLocalTime(utc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        public static string GetUtcDateString(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        }

        /// <summary>
        /// RFC 1123, for the Date and Expires headers.
        /// </summary>
        public static string HTTPDate(DateTime utc)
        {
            return utc.ToString("r", CultureInfo.InvariantCulture);
        }

        public static string UrlEncode(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        /// <summary>
        /// Decodes "+" and %xx sequences (UTF-8).
        /// </summary>
        public static string UrlUTF8Decode(string s)
        {
            return WebUtility.UrlDecode(s);
        }

        /// <summary>
        /// The hex form servers.xml, cameras.xml and config.xml keep credentials in: CameraAddr's,
        /// with null taken as empty.
        /// </summary>
        public static string StringToHexString(string text)
        {
            return CameraAddr.StringToHexString(text ?? String.Empty);
        }

        public static string HexStringToString(string hex)
        {
            return String.IsNullOrEmpty(hex) ? String.Empty : CameraAddr.HexStringToString(hex);
        }

        private const char maskChar = '*';

        /// <summary>
        /// The pre-filled value of a password field: one mask character per character.
        /// </summary>
        public static string MaskAstring(string s)
        {
            return new string(maskChar, String.IsNullOrEmpty(s) ? 0 : s.Length);
        }

        public static bool StringIsMask(string s)
        {
            return !String.IsNullOrEmpty(s) && s.Trim(maskChar).Length == 0;
        }
        #endregion

        #region Network
        public static bool ValidHostIPAddress(string address)
        {
            // A dotted quad or an IPv6 address; IPAddress.TryParse alone also takes "1" or "1.2".
            IPAddress ip;
            string t = (address ?? "").Trim(' ', '\t', '\n', '\r', '\f');
            return IPAddress.TryParse(t, out ip) && (ip.AddressFamily == AddressFamily.InterNetworkV6 || t.Split('.').Length == 4);
        }

        public static bool ValidHostName(string name)
        {
            return Uri.CheckHostName(name) == UriHostNameType.Dns;
        }

        /// <summary>
        /// First IPv4 address of the name (else the first address); String.Empty on failure.
        /// </summary>
        public static string ResolveHostName(string name)
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(name);
                foreach (IPAddress a in addresses)
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                        return a.ToString();
                }
                return addresses.Length > 0 ? addresses[0].ToString() : String.Empty;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Host name of the address; String.Empty when it has none.
        /// </summary>
        public static string ReverseResolveHostName(string address)
        {
            try
            {
                string name = Dns.GetHostEntry(IPAddress.Parse(address.Trim())).HostName;
                return name == address.Trim() ? String.Empty : name;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Turns the HttpWebRequest unsafe header parsing setting on or off; false when the
        /// runtime does not offer it.
        /// </summary>
        public static bool ToggleAllowUnsafeHeaderParsing(bool enable)
        {
            try
            {
                Type t = typeof(System.Net.Configuration.SettingsSection).Assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                object section = t.InvokeMember("Section", BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[0]);
                t.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(section, enable);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private const int httpTimeoutMs = 60000;

        /// <summary>
        /// POSTs a form body; true when the unit answers without an error status.
        /// </summary>
        public static bool HttpPost(string url, string body, NetworkCredential credential)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.UserAgent = ProductConsoleName;
                request.KeepAlive = false;
                request.Timeout = httpTimeoutMs;
                if (credential != null && !String.IsNullOrEmpty(credential.UserName))
                {
                    CredentialCache cache = new CredentialCache();
                    cache.Add(new Uri(url), "Basic", credential);
                    request.Credentials = cache;
                    request.PreAuthenticate = true;
                }
                byte[] data = Encoding.UTF8.GetBytes(body ?? String.Empty);
                request.ContentLength = data.Length;
                using (Stream s = request.GetRequestStream())
                    s.Write(data, 0, data.Length);
                using (request.GetResponse())
                    return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "HttpPost {0} failed: {1}", url, ex.Message);
                return false;
            }
        }

        public static bool HttpGet(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = ProductConsoleName;
                request.KeepAlive = false;
                request.Timeout = httpTimeoutMs;
                using (request.GetResponse())
                    return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "HttpGet {0} failed: {1}", url, ex.Message);
                return false;
            }
        }

        public static void MakeSocketLinger(Socket socket, int seconds)
        {
            socket.LingerState = new LingerOption(true, seconds);
        }

        public static void MakeSocketKeepAlive(Socket socket)
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        }

        /// <summary>
        /// 0 means no timeout.
        /// </summary>
        public static void SetSocketRecvTimeout(Socket socket, int seconds)
        {
            socket.ReceiveTimeout = seconds * 1000;
        }

        public static void SetSocketSendTimeout(Socket socket, int seconds)
        {
            socket.SendTimeout = seconds * 1000;
        }

        /// <summary>
        /// Shuts down and closes the socket; null or already closed sockets are ignored.
        /// </summary>
        public static void SocketKill(Socket socket)
        {
            if (socket == null)
                return;
            try { socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            try { socket.Close(); } catch (Exception) { }
        }
        #endregion

        #region Alert e-mail
        // Send times of the alert e-mails inside the current window (UTC).
        private static readonly List<DateTime> emailTimes = new List<DateTime>();

        /// <summary>
        /// True while fewer than Config.AlertNumber alert e-mails went out in the last
        /// Config.AlertTimeSpan minutes.
        /// </summary>
        public static bool CanSendEmail()
        {
            lock (emailTimes)
            {
                DateTime start = DateTime.UtcNow.AddMinutes(-Config.AlertTimeSpan);
                emailTimes.RemoveAll(t => t < start);
                return emailTimes.Count < Config.AlertNumber;
            }
        }

        public static void InsertTimeStamp()
        {
            lock (emailTimes)
                emailTimes.Add(DateTime.UtcNow);
        }

        /// <summary>
        /// Forgets every recorded send, so the count starts again (alert settings changed).
        /// </summary>
        public static void PurgeTimeList()
        {
            lock (emailTimes)
                emailTimes.Clear();
        }

        /// <summary>
        /// Sends the message to the configured To addresses over SMTP (SSL when
        /// EmailSSLEnabled is 1). The From address is the configured one for the "others"
        /// provider (4) and the user name otherwise. Failures are logged, never thrown.
        /// </summary>
        public static void sendEMailSSL(string message)
        {
            try
            {
                string from = (Config.EmailVendor == 4 && !String.IsNullOrEmpty(Config.EmailFromAddress)) ? Config.EmailFromAddress : Config.EmailUsername;
                using (MailMessage mail = new MailMessage())
                using (SmtpClient client = new SmtpClient(Config.EmailSMTPServer, Config.EmailSMTPPort > 0 ? Config.EmailSMTPPort : 25))
                {
                    mail.From = new MailAddress(from);
                    foreach (string to in new string[] { Config.EmailToAddress1, Config.EmailToAddress2, Config.EmailToAddress3 })
                    {
                        if (!String.IsNullOrEmpty(to) && to.Trim().Length > 0)
                            mail.To.Add(to.Trim());
                    }
                    if (mail.To.Count == 0)
                    {
                        Logger.Log(LogLevel.Warn, "E-mail not sent: no To address is configured.");
                        return;
                    }
                    mail.Subject = String.IsNullOrEmpty(Config.EmailTitle) ? ProductConsoleName : Config.EmailTitle;
                    mail.Body = message;
                    client.EnableSsl = Config.EmailSSLEnabled == 1;
                    client.Timeout = httpTimeoutMs;
                    if (!String.IsNullOrEmpty(Config.EmailUsername))
                        client.Credentials = new NetworkCredential(Config.EmailUsername, Config.EmailPassword);
                    client.Send(mail);
                }
                Logger.Log(LogLevel.Info, "E-mail sent: {0}", message);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "E-mail not sent: {0}", ex.Message);
            }
        }
        #endregion

        #region Sensors and alarms
        private static bool IsEmConsole(string consoleId)
        {
            return consoleId == "em2" || consoleId == "emx";
        }

        /// <summary>
        /// EM-family unit (console id "em2" or "emx"): Warn/Trip limits only, no disable.
        /// </summary>
        public static bool IsEmDevice(ServerSnapshot server)
        {
            return server != null && IsEmConsole(server.ConsoleID);
        }

        public static bool IsEmDevice(DeviceSnapshot device)
        {
            return device != null && IsEmDevice(device.ParentServer);
        }

        public static bool IsEmDevice(SensorSnapshot sensor)
        {
            return sensor != null && IsEmDevice(sensor.ParentDevice);
        }

        /// <summary>
        /// The selected key is a lower-cased sensor name, so names match case-insensitively. EM
        /// units name their temperature sensors without the unit letter ("Temp"); there the
        /// key with an "f" or "c" suffix ("tempf") also matches.
        /// </summary>
        public static bool FentetorSensorNameMatches(string selKey, string sensorName, string consoleId)
        {
            if (selKey == null || sensorName == null)
                return false;
            if (String.Compare(selKey, sensorName, true) == 0)
                return true;
            string k = selKey.ToLowerInvariant();
            return IsEmConsole(consoleId) && k.Length == sensorName.Length + 1 && k.StartsWith(sensorName.ToLowerInvariant())
                && (k.EndsWith("f") || k.EndsWith("c"));
        }

        /// <summary>
        /// Trip when the value is past the limit (below a Low limit, above a High one), NearTrip
        /// when it is within 10% of the limit's magnitude, otherwise Clear. Disabled alarms are Clear.
        /// </summary>
        public static AlarmState DetermineTripState(LimitType limitType, double limit, SensorSnapshot sensor, bool disabled)
        {
            if (disabled || sensor == null)
                return AlarmState.Clear;
            double margin = Math.Abs(limit) * 0.1;
            double past = limitType == LimitType.Low ? limit - sensor.Value : sensor.Value - limit;
            if (past > 0)
                return AlarmState.Trip;
            return (past > -margin) ? AlarmState.NearTrip : AlarmState.Clear;
        }

        private static readonly Dictionary<string, bool> shownCache = new Dictionary<string, bool>();

        private static string ShownKey(DeviceSnapshot device, SensorSnapshot sensor)
        {
            ServerSnapshot ss = device.ParentServer;
            string server = ss == null ? "" : ss.SourceAddress != null ? ss.SourceAddress.Id.ToString() : ss.Host + "/" + ss.Address;
            return String.Format("{0}|{1}|{2}", server, device.DeviceId, sensor.Name);
        }

        /// <summary>
        /// Applies the Shown flags saved for this server, device and sensor during this run.
        /// </summary>
        public static void LoadSensorShownStatusFromCache(DeviceSnapshot device)
        {
            lock (shownCache)
            {
                bool shown;
                foreach (SensorSnapshot sensor in device.Sensors.Values)
                {
                    if (shownCache.TryGetValue(ShownKey(device, sensor), out shown))
                        sensor.Shown = shown;
                }
            }
        }

        public static void SaveSensorShownStatusToCache(DeviceSnapshot device)
        {
            lock (shownCache)
            {
                foreach (SensorSnapshot sensor in device.Sensors.Values)
                    shownCache[ShownKey(device, sensor)] = sensor.Shown;
            }
        }

        /// <summary>
        /// Owl alarm actions. "act" lists action indexes as the alarm form posts them (act-N):
        /// 0-4 e-mail 1-5, 8-9 SNMP trap 1-2, 10 the default buzzer, any other index a relay
        /// (or a device buzzer, moved to BuzzerList by the alarm page). "adelay" and "arepeat"
        /// are minutes; missing means -1 (not set).
        /// </summary>
        public static AlarmNotificationType ExtractNotifications(ClimateXml.OwlXml.serverAlarmsAlarm alarm)
        {
            AlarmNotificationType n = new AlarmNotificationType();
            n.remainTrippedFor = -1;
            n.repeatEvery = -1;
            if (alarm == null)
                return n;
            foreach (string a in (alarm.act ?? "").Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = TryParseInt(a, -1);
                if (i < 0)
                    continue;
                if (i <= (int)TargetName.Email5)
                    n.EmailList[i] = (byte)i;
                else if (i == (int)TargetName.SNMPTrap1 || i == (int)TargetName.SNMPTrap2)
                    n.SnmpTrapList[i] = (byte)i;
                else if (i == (int)TargetName.Buzzer)
                    n.BuzzerList[i] = (byte)i;
                else
                    n.RelayList[i] = unchecked((byte)i);
            }
            n.remainTrippedFor = TryParseInt(alarm.adelay, -1);
            n.repeatEvery = TryParseInt(alarm.arepeat, -1);
            return n;
        }

        /// <summary>
        /// Fentetor "enabled" bitmask: Email=1, SNMP=2, Buzzer=4, each stored under key 0.
        /// "0" (disabled) gives no notifications.
        /// </summary>
        public static AlarmNotificationType ExtractNotifications(string enabled)
        {
            AlarmNotificationType n = new AlarmNotificationType();
            int bits = TryParseInt(enabled, 0);
            if ((bits & 1) != 0) n.EmailList[0] = 0;
            if ((bits & 2) != 0) n.SnmpTrapList[0] = 0;
            if ((bits & 4) != 0) n.BuzzerList[0] = 0;
            return n;
        }

        private static bool HasTarget(IDictionary<int, byte> list)
        {
            foreach (int key in list.Keys)
            {
                if (key >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Inverse of ExtractNotifications(string): "0" when nothing is to be notified. The
        /// delete key -1 does not count.
        /// </summary>
        public static string ConvertAlarmNotificationToFentetorString(AlarmNotificationType n)
        {
            if (n == null)
                return "0";
            int bits = (HasTarget(n.EmailList) ? 1 : 0) + (HasTarget(n.SnmpTrapList) ? 2 : 0) + (HasTarget(n.BuzzerList) ? 4 : 0);
            return bits.ToString(CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
