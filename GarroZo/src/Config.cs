/*
 * Keeps the console's settings in static fields of one sealed class and moves them to and from an
 * XML file under Util.ProductPreferencePath. Init records the start time and reads SqlType.txt
 * from the old preference folder. It then copies an old config file across when the new location
 * has none, loads the file if present, checks the overview image and saves, so the file is
 * rewritten with the values the run ended up with. LoadConfigFile walks the XML element by element
 * and hands attributes to the properties here and to WebServer, Login, TimeKeeper, ClimateFirmware
 * and FirmwareArchive, and SaveConfigFile writes the same elements back from those same sources.
 * The Parse methods return String.Empty for no input, a message for bad input and null for
 * success, and the loader applies a parsed value only when null comes back.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Timers;
using System.Reflection;

using GarroZo.Logging;

namespace GarroZo
{
    /// <summary>
    /// Static store for all console settings. Properties lock on typeof(Config), while file load
    /// and save lock on configFile.
    /// </summary>
    public sealed class Config
    {
        /// <summary>
        /// A public const is copied into every assembly that reads it when that assembly is
        /// compiled, so changing this value only reaches callers once they are rebuilt.
        /// </summary>
        public const int CurrentlySupportedDatabaseVersion = 2;

        /// <summary>
        /// Joined with Util.ProductPreferencePath, or with Util.OldProductPreferencePath during the
        /// copy in Init, to form the settings path. Because it is a string literal the runtime
        /// interns it, so every lock (configFile) in this class locks one shared object, which
        /// serialises load, save and license installation.
        /// </summary>
        private const string configFile = "config.xml";
        /// <summary>
        /// Only read in Init, and only from the old preference folder; nothing in this class writes
        /// it.
        /// </summary>
        private const string sqlTypeFile = "SqlType.txt";
        /// <summary>
        /// Feeds DatabaseFileName and, lower-cased, the archive filename pattern, so renaming it
        /// changes the names of both the main database file and every archive file.
        /// </summary>
        public const string DatabaseName = "SnapshotStore";
        /// <summary>
        /// Serves twice: as the folder name joined onto the preference path in DefaultDataPath, and
        /// as the XML element name for the data section on both save and load.
        /// </summary>
        private const string dataDirectory = "data";
        /// <summary>
        /// Used whenever the file gives no sqlsvrconnectionstring or an empty one.
        /// </summary>
        private const string DefaultSqlSvrConnectionString = @"Data Source=(local)\SQLEXPRESS;Integrated Security=SSPI;";

        /// <summary>
        /// Major.Minor.Build only; the revision is dropped.
        /// </summary>
        public static string ConsoleVersion
        {
            // Computed on every read from the executing assembly; nothing is cached.
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                // For example, an assembly version of 3.2.145.6789 yields "3.2.145".
                return String.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        /// <summary>
        /// Reads the build and revision the compiler stamps for automatic versions: days since the
        /// base date, then seconds since midnight divided by two. For example, Build 100 and
        /// Revision 3600 give 100 days and 2 hours after the base date.
        /// </summary>
        public static DateTime BuildDate
        {
            get
            {
                // The result has DateTimeKind.Unspecified, so callers must not treat it as UTC or
                // local by type alone.
                DateTime dt = new DateTime(2000, 1, 1);

                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                dt = dt.AddDays(v.Build);
                // Multiplying by two turns the stored half-seconds back into seconds before they
                // are added to the day offset.
                dt = dt.AddSeconds(v.Revision * 2);
                // The hour is added depending on whether daylight saving applies now, not at the
                // build time.
                if (TimeZone.IsDaylightSavingTime(DateTime.Now, TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year)))
                {
                    dt = dt.AddHours(1);
                }

                return dt;
            }
        }

        /// <summary>
        /// DateTime.MinValue is the "not yet started" sentinel that MarkStartDate tests. It is a
        /// public field read and written without any lock, and once set it holds a UTC time because
        /// Uptime subtracts it from DateTime.UtcNow.
        /// </summary>
        public static DateTime StartDate = DateTime.MinValue;
        /// <summary>
        /// Lists only nonzero parts. For example, 90061 seconds gives "1 Day 1 Hour 1 Minute 1
        /// Second". Under one second it gives an empty string, and before MarkStartDate the span
        /// counts from DateTime.MinValue.
        /// </summary>
        public static string Uptime
        {
            get
            {
                // 32 is only the starting capacity; the builder grows if the text is longer.
                StringBuilder sb = new StringBuilder(32);
                // Both operands are UTC, so a daylight-saving change during the run does not shift
                // the measured span.
                TimeSpan ts = DateTime.UtcNow - StartDate;
                // Days is a whole-day count with no upper limit, while Hours, Minutes and Seconds
                // below are the remaining components (0 to 23, 0 to 59, 0 to 59), so the parts
                // never overlap.
                if (ts.Days > 0)
                {
                    // The plural "s" is added only for counts above one, so 1 gives "Day" and 2
                    // gives "Days".
                    sb.AppendFormat("{0} Day{1} ", ts.Days, ts.Days > 1 ? "s" : "");
                }
                if (ts.Hours > 0)
                {
                    // Each of the first three parts ends with a space, so a span of exactly 3600
                    // seconds gives "1 Hour " with a trailing space, while only the seconds part
                    // ends without one.
                    sb.AppendFormat("{0} Hour{1} ", ts.Hours, ts.Hours > 1 ? "s" : "");
                }
                if (ts.Minutes > 0)
                {
                    sb.AppendFormat("{0} Minute{1} ", ts.Minutes, ts.Minutes > 1 ? "s" : "");
                }
                if (ts.Seconds > 0)
                {
                    sb.AppendFormat("{0} Second{1}", ts.Seconds, ts.Seconds > 1 ? "s" : "");
                }

                return sb.ToString();
            }
        }
        /// <summary>
        /// Called from Init in this class; the sentinel test makes repeated Init calls keep the
        /// first start time.
        /// </summary>
        private static void MarkStartDate()
        {
            // Only the first call records the start; later calls keep it.
            if (DateTime.MinValue == StartDate)
            {
                StartDate = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Parses the text from ConsoleVersion instead of reading the Version object directly, so
        /// it always agrees with the displayed string; for example "3.2.145" gives 3.
        /// </summary>
        public static uint ConsoleVersionMajor
        {
            get
            {
                // Returns 0 when the version text cannot be split or parsed.
                try
                {
                    String[] parts = ConsoleVersion.Split('.');
                    // parts[0] always exists after Split, but uint.Parse can still throw on an
                    // empty or non-numeric part, which the catch turns into 0.
                    return uint.Parse(parts[0]);
                }
                catch
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Same approach as ConsoleVersionMajor but taking the second part, so "3.2.145" gives 2;
        /// any exception, including a missing second part, yields 0.
        /// </summary>
        public static uint ConsoleVersionMinor
        {
            get
            {
                try
                {
                    String[] parts = ConsoleVersion.Split('.');
                    return uint.Parse(parts[1]);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Holds "CE" or "Express". Init sets it from SqlType.txt before the config file is loaded,
        /// and the data element handler in LoadConfigFile reads it to decide the store type. It is
        /// not guarded by either lock.
        /// </summary>
        private static String sqlType = "CE";

        /// <summary>
        /// Starts as a placeholder group with "none" in each field. It is replaced by assigning a
        /// new LicenseGroup, in InstallNewLicense and in the license element handler, and both
        /// assignments happen inside lock (configFile).
        /// </summary>
        private static LicenseGroup installedLicense = new LicenseGroup("none", "none", "none");
        public static LicenseGroup InstalledLicense
        {
            // Returns the current reference without taking a lock; a concurrent install or load
            // swaps the whole reference instead of editing the object returned here.
            get { return installedLicense; }
        }

        /// <summary>
        /// Seeded from the default property at type initialisation; that property returns a
        /// literal, so declaration order does not matter here.
        /// </summary>
        private static int _eventLogArchiveAge = EventLogArchiveAgeDefault;
        /// <summary>
        /// ParseEventLogArchiveAge and the setter both read these bounds, so changing them moves
        /// the accepted range for file input and for direct assignment together.
        /// </summary>
        public static int EventLogArchiveAgeLowerBound { get { return 1; } }
        public static int EventLogArchiveAgeUpperBound { get { return 30; } }
        public static int EventLogArchiveAgeDefault { get { return 1; } }
        /// <summary>
        /// Returns String.Empty for null or empty input, an error message for a non-number or a
        /// value outside 1 to 30, and null on success. result is -1 unless the return is null.
        /// </summary>
        public static String ParseEventLogArchiveAge(string logArchiveAgeString, out int result)
        {
            // Set first so that every early return, including the empty-input one, leaves result
            // at -1.
            result = -1;
            if (String.IsNullOrEmpty(logArchiveAgeString))
            {
                // String.Empty tells the caller "nothing supplied", which is distinct from the
                // null success value; LoadConfigFile tests only for null, so both empty and
                // invalid input leave the current age untouched.
                return String.Empty;
            }

            // int.TryParse sets result to 0 when it fails, which is why it is reset to -1 below.
            // It accepts surrounding whitespace and a leading sign, so " 5 " parses as 5 and then
            // passes the range check.
            if (!int.TryParse(logArchiveAgeString, out result))
            {
                result = -1;
                return String.Format("'{0}' is not a number", logArchiveAgeString);
            }
            else if (result < EventLogArchiveAgeLowerBound || result > EventLogArchiveAgeUpperBound)
            {
                result = -1;
                // For example "31" parses but exceeds the upper bound of 30, so the caller gets
                // this message and result -1.
                return String.Format("The value '{0}' is out of range", logArchiveAgeString);
            }

            // Only this path leaves a usable value in result; for example "3" returns null with
            // result 3.
            return null;
        }
        public static int EventLogArchiveAge
        {
            get
            {
                // Every property in this class locks the same typeof(Config) object, so reads and
                // writes of different settings also wait on each other.
                lock (typeof(Config))
                {
                    return _eventLogArchiveAge;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    // Out-of-range values store -1 instead of clamping. Saved as "-1", that value
                    // fails the range check on the next load, so the default is kept.
                    if (value < EventLogArchiveAgeLowerBound || value > EventLogArchiveAgeUpperBound)
                    {
                        _eventLogArchiveAge = -1;
                    }
                    else
                    {
                        _eventLogArchiveAge = value;
                    }
                }
            }
        }

        /// <summary>
        /// The data log default is 7, unlike the event log default of 1, while both share the range
        /// 1 to 30.
        /// </summary>
        private static int _dataLogArchiveAge = DataLogArchiveAgeDefault;
        public static int DataLogArchiveAgeLowerBound { get { return 1; } }
        public static int DataLogArchiveAgeUpperBound { get { return 30; } }
        public static int DataLogArchiveAgeDefault { get { return 7; } }
        /// <summary>
        /// Same conventions as ParseEventLogArchiveAge, with range 1 to 30.
        /// </summary>
        public static String ParseDataLogArchiveAge(string logArchiveAgeString, out int result)
        {
            // Mirrors ParseEventLogArchiveAge step for step, differing only in which bounds it
            // checks; for example "0" returns the out-of-range message and leaves result at -1.
            result = -1;
            if (String.IsNullOrEmpty(logArchiveAgeString))
            {
                return String.Empty;
            }

            if (!int.TryParse(logArchiveAgeString, out result))
            {
                result = -1;
                return String.Format("'{0}' is not a number", logArchiveAgeString);
            }
            else if (result < DataLogArchiveAgeLowerBound || result > DataLogArchiveAgeUpperBound)
            {
                result = -1;
                return String.Format("The value '{0}' is out of range", logArchiveAgeString);
            }

            return null;
        }
        public static int DataLogArchiveAge
        {
            get
            {
                lock (typeof(Config))
                {
                    return _dataLogArchiveAge;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    // As with the event log age, an out-of-range value stores -1.
                    if (value < DataLogArchiveAgeLowerBound || value > DataLogArchiveAgeUpperBound)
                    {
                        _dataLogArchiveAge = -1;
                    }
                    else
                    {
                        _dataLogArchiveAge = value;
                    }
                }
            }
        }

        /// <summary>
        /// In practice 0 or 1: LoadConfigFile resets it to 1 through the property and then may
        /// write this field directly with 0. The setter itself accepts any int.
        /// </summary>
        private static int _logCameras = 0;
        public static int LogCameras
        {
            get
            {
                lock (typeof(Config))
                {
                    return _logCameras;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    _logCameras = value;
                }
            }
        }

        /// <summary>
        /// The default is 10000 MB; the loader replaces it only when the logarchivesizelimitmb
        /// attribute parses as an int.
        /// </summary>
        private static int _logArchiveSizeLimitMB = LogArchiveSizeLimitMBDefault;
        public static int LogArchiveSizeLimitMBDefault { get { return 10000; } }
        /// <summary>
        /// No range check, so any int, including zero or a negative value, is accepted.
        /// </summary>
        public static String ParseLogArchiveSizeLimitMB(string logArchiveSizeLimitMBString, out int result)
        {
            // For example "abc" returns the "is not a number" message with result -1, while "-5"
            // returns null with result -5.
            result = -1;
            if (String.IsNullOrEmpty(logArchiveSizeLimitMBString))
            {
                return String.Empty;
            }

            if (!int.TryParse(logArchiveSizeLimitMBString, out result))
            {
                result = -1;
                return String.Format("'{0}' is not a number", logArchiveSizeLimitMBString);
            }

            return null;
        }
        public static int LogArchiveSizeLimitMB
        {
            get
            {
                lock (typeof(Config))
                {
                    return _logArchiveSizeLimitMB;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    _logArchiveSizeLimitMB = value;
                }
            }
        }

        /// <summary>
        /// Saved and loaded as a plain integer under the attribute name "emailVender"; the loader
        /// uses Int32.Parse with no range check, so any int read from the file is stored.
        /// </summary>
        private static int emailVendor = 4;
        public static int EmailVendor
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailVendor;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailVendor = value;
                }
            }
        }

        /// <summary>
        /// Starts at 0 and is read from the file with Int32.Parse and no port range check.
        /// </summary>
        private static int emailSMTPPort = 0;
        public static int EmailSMTPPort
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailSMTPPort;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailSMTPPort = value;
                }
            }
        }

        /// <summary>
        /// Starts empty, but LoadConfigFile assigns the raw GetAttribute result, so it becomes null
        /// when the emailSMTPserver attribute is absent. The same holds for the username, password,
        /// address and title fields below.
        /// </summary>
        private static string emailSMTPserver = String.Empty;
        public static string EmailSMTPServer
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailSMTPserver;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailSMTPserver = value;
                }
            }
        }

        private static string emailUsername = String.Empty;
        public static string EmailUsername
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailUsername;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailUsername = value;
                }
            }
        }

        /// <summary>
        /// Held in memory as entered; the hex conversion happens only in SaveConfigFile and
        /// LoadConfigFile.
        /// </summary>
        private static string emailPassword = String.Empty;
        public static string EmailPassword
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailPassword;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailPassword = value;
                }
            }
        }

        /// <summary>
        /// An int flag rather than a bool: it is written with ToString and read back with
        /// Int32.Parse, so the file holds a number such as "0" or "1".
        /// </summary>
        private static int emailSSLenabled = 0;
        public static int EmailSSLEnabled
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailSSLenabled;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailSSLenabled = value;
                }
            }
        }

        /// <summary>
        /// The three recipient fields are independent settings, each saved under its own attribute;
        /// none of them is checked for format here.
        /// </summary>
        private static string emailToAddress1 = String.Empty;
        public static string EmailToAddress1
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailToAddress1;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailToAddress1 = value;
                }
            }
        }

        private static string emailToAddress2 = String.Empty;
        public static string EmailToAddress2
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailToAddress2;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailToAddress2 = value;
                }
            }
        }

        private static string emailToAddress3 = String.Empty;
        public static string EmailToAddress3
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailToAddress3;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailToAddress3 = value;
                }
            }
        }

        /// <summary>
        /// Saved as the emailTitle attribute and replaced on load by the raw attribute value, null
        /// included.
        /// </summary>
        private static string emailTitle = "";
        public static string EmailTitle
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailTitle;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailTitle = value;
                }
            }
        }

        private static string emailFromAddress = "";
        public static string EmailFromAddress
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailFromAddress;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailFromAddress = value;
                }
            }
        }

        /// <summary>
        /// Saved as the "cameras" attribute of the overview element.
        /// </summary>
        private static bool showDashboardCameras = true;
        public static bool ShowDashboardCameras
        {
            get
            {
                lock (typeof(Config))
                {
                    return showDashboardCameras;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    showDashboardCameras = value;
                }
            }
        }

        /// <summary>
        /// The loader keeps this to "never", "always" or "mouseover".
        /// </summary>
        private static string showOverviewCameras = "never";
        public static string ShowOverviewCameras
        {
            get
            {
                lock (typeof(Config))
                {
                    return showOverviewCameras;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    showOverviewCameras = value;
                }
            }
        }

        /// <summary>
        /// Saved as the "normals" attribute. The loader treats it like cameras: only the exact text
        /// "True" turns it on.
        /// </summary>
        private static bool showDashboardNormals = true;
        public static bool ShowDashboardNormals
        {
            get
            {
                lock (typeof(Config))
                {
                    return showDashboardNormals;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    showDashboardNormals = value;
                }
            }
        }

        /// <summary>
        /// Saved as the "alarms" attribute. Unlike cameras and normals, a missing attribute on load
        /// turns it on.
        /// </summary>
        private static bool showOverviewAlarms = true;
        public static bool ShowOverviewAlarms
        {
            get
            {
                lock (typeof(Config))
                {
                    return showOverviewAlarms;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    showOverviewAlarms = value;
                }
            }
        }

        /// <summary>
        /// The setter has no range check. Only LoadConfigFile limits the value to 3 to 7.
        /// </summary>
        private static int dashboardCamerasPerRow = 3;
        public static int DashboardCamerasPerRow
        {
            get
            {
                lock (typeof(Config))
                {
                    return dashboardCamerasPerRow;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    dashboardCamerasPerRow = value;
                }
            }
        }

        /// <summary>
        /// Saved as the tempUnit attribute of the units element. The loader uses Int32.Parse with
        /// no range check, and a missing attribute throws and ends the load.
        /// </summary>
        private static int temperatureUnit = 4;
        public static int TemperatureUnit
        {
            get
            {
                lock (typeof(Config))
                {
                    return temperatureUnit;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    temperatureUnit = value;
                }
            }
        }

        /// <summary>
        /// Set only by LoadConfigFile, to the same value as newHomepage. SaveConfigFile writes
        /// newHomepage, not this field, so this keeps the value read at load time while NewHomepage
        /// may change until the next save.
        /// </summary>
        private static int defaultHomepage = 0;
        public static int DefaultHomepage
        {
            get
            {
                lock (typeof(Config))
                {
                    return defaultHomepage;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    defaultHomepage = value;
                }
            }
        }

        /// <summary>
        /// This is the value written as the "defaultHomepage" attribute, so a change made through
        /// NewHomepage is what persists.
        /// </summary>
        private static int newHomepage = 1;
        public static int NewHomepage
        {
            get
            {
                lock (typeof(Config))
                {
                    return newHomepage;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    newHomepage = value;
                }
            }
        }

        /// <summary>
        /// Written and loaded through the field, not the property; an absent attribute on load
        /// gives 1.
        /// </summary>
        private static int draggable = 1;
        public static int Draggable
        {
            get
            {
                lock (typeof(Config))
                {
                    return draggable;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    draggable = value;
                }
            }
        }

        /// <summary>
        /// A path relative to Util.InstallationDirectory; Init resets it to the bundled sample
        /// image when no file exists at InstallationDirectory joined with this path.
        /// </summary>
        private static string overviewImagePath = String.Empty;
        public static string OverviewImagePath
        {
            get
            {
                lock (typeof(Config))
                {
                    return overviewImagePath;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    overviewImagePath = value;
                }
            }
        }

        /// <summary>
        /// Starts false, but LoadConfigFile enables it unless the attribute reads exactly "False",
        /// so after a load a missing attribute means true.
        /// </summary>
        private static bool emailAlert = false;
        public static bool EmailAlert
        {
            get
            {
                lock (typeof(Config))
                {
                    return emailAlert;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    emailAlert = value;
                }
            }
        }

        /// <summary>
        /// Read with Int32.Parse and no range check; if alertNumber is missing the parse throws
        /// before alertTimeSpan is read.
        /// </summary>
        private static int alertNumber = 1;
        public static int AlertNumber
        {
            get
            {
                lock (typeof(Config))
                {
                    return alertNumber;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    alertNumber = value;
                }
            }
        }

        /// <summary>
        /// Read with Int32.Parse right after AlertNumber, so both must be present for the emails
        /// element to finish loading.
        /// </summary>
        private static int alertTimeSpan = 10;
        public static int AlertTimeSpan
        {
            get
            {
                lock (typeof(Config))
                {
                    return alertTimeSpan;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    alertTimeSpan = value;
                }
            }
        }

        /// <summary>
        /// Evaluated during type initialisation, so Util.ProductPreferencePath must already be
        /// usable when Config is first touched. It must stay declared above _logArchiveBasePath,
        /// whose initialiser reads it.
        /// </summary>
        private static String _dataPath = DefaultDataPath;

        /// <summary>
        /// Only stored, saved and loaded here; nothing in this class moves data when it changes.
        /// The loader maps an absent or empty attribute to EmptyNewDataPath.
        /// </summary>
        public static String NewDataPath
        {
            get
            {
                lock (typeof(Config))
                {
                    return _newDataPath;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    _newDataPath = value;
                }
            }
        }

        /// <summary>
        /// Names are saved with ToString and read back with Enum.Parse, so renaming members breaks
        /// existing config files.
        /// </summary>
        public enum DataStores
        {
            File, SqlCE, SqlSvr
        }

        /// <summary>
        /// Init may set this from SqlType.txt, and the data element handler in LoadConfigFile then
        /// sets it again.
        /// </summary>
        private static DataStores _dataStoreType = DataStores.SqlCE;
        public static DataStores DataStoreType
        {
            get
            {
                lock (typeof(Config))
                {
                    return _dataStoreType;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    _dataStoreType = value;
                }
            }
        }

        /// <summary>
        /// Yields "SnapshotStore.sdf" from DatabaseName.
        /// </summary>
        public static String DatabaseFileName { get { return String.Format("{0}.sdf", Config.DatabaseName); } }
        /// <summary>
        /// Goes through the DataPath getter, so reading this property also creates the data
        /// directory if it is missing.
        /// </summary>
        public static String FullDatabasePathName { get { return Path.Combine(Config.DataPath, Config.DatabaseFileName); } }

        /// <summary>
        /// Static initializers run in textual order, so _dataPath, declared above, is already set
        /// when this reads DataPath. The read also creates the data directory.
        /// </summary>
        static private String _logArchiveBasePath = DataPath;
        /// <summary>
        /// The initial value is the data path at type initialisation. It does not follow later
        /// DataPath changes: loading a new datapath leaves this unchanged unless the logs element
        /// supplies a valid archivedirectory.
        /// </summary>
        public static String LogArchiveBasePath
        {
            get
            {
                lock (typeof(Config))
                {
                    return _logArchiveBasePath;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    _logArchiveBasePath = value;
                }
            }
        }
        /// <summary>
        /// Yields "archive-snapshotstore-{0}.sdf", with {0} left for String.Format to fill with the
        /// month stamp.
        /// </summary>
        public static String LogArchiveDatabaseFilenamePattern { get { return String.Format("archive-{0}-{1}.sdf", Path.GetFileNameWithoutExtension(Config.DatabaseFileName).ToLowerInvariant(), "{0}"); } }
        public static void GetYearMonthDayFromLogArchiveDatabaseFilename(string archiveFilename, out int year, out int month, out string addOn)
        {
            // Takes the third dash-separated part, so DatabaseName must contain no '-'. The part
            // needs 4 characters, or at least 6. Fewer parts or other lengths make Split indexing
            // or Substring throw.
            string dateString = Path.GetFileNameWithoutExtension(archiveFilename).Split('-')[2];
            // The second argument, -1, is the same sentinel this method uses for a month it cannot
            // find; the first four characters of the third dash-separated part are treated as the
            // year.
            year = Util.TryParseInt(dateString.Substring(0, 4), -1);
            if (dateString.Length > 4)
            {
                // Characters 4 and 5 are the month, so a part of exactly five characters makes
                // Substring(4, 2) throw.
                month = Util.TryParseInt(dateString.Substring(4, 2), -1);
            }
            else
            {
                month = -1;
            }
            // Characters after yyyyMM are returned as addOn; a 4-character part gives month -1 and
            // an empty addOn.
            if (dateString.Length > 6)
            {
                // For a part of six digits followed by extra characters, those extra characters
                // become addOn, while six characters exactly give an empty addOn.
                addOn = dateString.Substring(6);
            }
            else
            {
                addOn = String.Empty;
            }
        }
        public static String CurrentLogArchiveDatabasePathName
        {
            get
            {
                // The month comes from UTC, so the archive file switches at the UTC month
                // boundary.
                String filename = String.Format(LogArchiveDatabaseFilenamePattern, DateTime.UtcNow.ToString("yyyyMM"));
                // Joined with LogArchiveBasePath rather than DataPath, so a separate archive
                // directory set from the logs element changes where this points.
                return Path.Combine(Config.LogArchiveBasePath, filename);
            }
        }

        /// <summary>
        /// Same convention as the parse methods: String.Empty for null or empty, a message when the
        /// directory is missing, and null when it exists.
        /// </summary>
        static public String ParseDirectoryNameValidity(string directoryPath)
        {
            if (String.IsNullOrEmpty(directoryPath))
            {
                return String.Empty;
            }

            if (!Util.IsDirectoryValid(directoryPath))
            {
                return String.Format("Directory '{0}' does not exist.", directoryPath);
            }

            return null;
        }

        /// <summary>
        /// The loader maps an absent or empty newdatapath to this value.
        /// </summary>
        public static string EmptyNewDataPath { get { return String.Empty; } }
        /// <summary>
        /// Joined with a literal backslash rather than Path.Combine, giving a Windows-style path
        /// with the data folder under Util.ProductPreferencePath.
        /// </summary>
        private static String DefaultDataPath { get { return Util.ProductPreferencePath + '\\' + dataDirectory; } }

        /// <summary>
        /// Every read creates the directory if it is missing, so a read can throw on an unusable
        /// path.
        /// </summary>
        public static String DataPath
        {
            get
            {
                lock (typeof(Config))
                {
                    // Copied to a local under the lock so the value checked, created and returned
                    // is the same one even if a setter runs right after.
                    String dataPath = _dataPath;
                    // The check and create happen under the lock so concurrent readers do not race
                    // on creation.
                    if (!Directory.Exists(dataPath))
                    {
                        Directory.CreateDirectory(dataPath);
                    }
                    return dataPath;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    // Setting the path does not create the directory; that happens on the next
                    // read of DataPath.
                    _dataPath = value;
                }
            }
        }

        /// <summary>
        /// Declared after the properties that use it; its initialiser is a constant-valued
        /// property, so its position among the static initialisers does not matter.
        /// </summary>
        private static String _newDataPath = EmptyNewDataPath;

        /// <summary>
        /// The loader also maps an empty or absent sqlsvrconnectionstring back to the default, so
        /// this field holds the default or a non-empty value taken from the file.
        /// </summary>
        private static String _sqlSvrConnectionString = DefaultSqlSvrConnectionString;
        public static String SqlSvrConnectionString
        {
            get
            {
                lock (typeof(Config))
                {
                    return _sqlSvrConnectionString;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    _sqlSvrConnectionString = value;
                }
            }
        }

        /// <summary>
        /// Returns true only when the license passed validation, and by then the new license has
        /// also been written to the config file.
        /// </summary>
        public static bool InstallNewLicense(LicenseGroup newLicense)
        {
            // Validate must run before Valid is read. An invalid license leaves the installed one
            // and the file unchanged.
            newLicense.Validate();
            if (newLicense.Valid)
            {
                // Monitor locks are reentrant, so SaveConfigFile taking the same lock again on
                // this thread does not block.
                lock (configFile)
                {
                    // Assigning and saving inside the same lock means a concurrent LoadConfigFile
                    // or SaveConfigFile cannot interleave between the swap and the write.
                    installedLicense = new LicenseGroup(newLicense);
                    SaveConfigFile();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Names are saved with ToString and read back with Enum.Parse, so renaming members breaks
        /// existing config files.
        /// </summary>
        public enum MemoryModels { Small, Medium, Large }
        /// <summary>
        /// Saved as the enum name and read back with Enum.Parse in the memory element handler.
        /// </summary>
        private static MemoryModels _memoryModel = MemoryModels.Large;
        public static MemoryModels MemoryModel
        {
            get
            {
                lock (typeof(Config))
                {
                    return _memoryModel;
                }
            }
            set
            {
                lock (typeof(Config))
                {
                    _memoryModel = value;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file from in-memory values, so any setting not written here is lost.
        /// Attribute names must match those LoadConfigFile reads.
        /// </summary>
        public static void SaveConfigFile()
        {
            // lock on the interned configFile string, which is a different lock from
            // typeof(Config). Property reads inside take that second lock, so both must be
            // acquired in this order everywhere to avoid deadlock.
            lock (configFile)
            {
                // Kept null until construction succeeds so the finally block can tell whether
                // there is a writer to close.
                XmlTextWriter configWriter = null;
                try
                {
                    // Opening the writer creates the file or empties an existing one, so the old
                    // contents are gone from this point on. UTF8Encoding.UTF8 writes a byte-order
                    // mark, and the loader reads the file as UTF-8.
                    configWriter = new XmlTextWriter(Path.Combine(Util.ProductPreferencePath, configFile), System.Text.UTF8Encoding.UTF8);
                    configWriter.Formatting = Formatting.Indented;
                    // true writes standalone="yes" in the XML declaration.
                    configWriter.WriteStartDocument(true);
                    // Root element; LoadConfigFile does not check the root name, only the names of
                    // the elements it visits.
                    configWriter.WriteStartElement("config");

                    // Written as "overview"; the loader accepts both this name and "dashboard" for
                    // the same settings.
                    configWriter.WriteStartElement("overview");
                    // Booleans are written as the exact texts "True" and "False", which match the
                    // exact comparisons the loader makes for cameras and normals.
                    configWriter.WriteAttributeString("cameras", ShowDashboardCameras ? "True" : "False");
                    configWriter.WriteAttributeString("normals", ShowDashboardNormals ? "True" : "False");
                    configWriter.WriteAttributeString("alarms", ShowOverviewAlarms ? "True" : "False");
                    configWriter.WriteAttributeString("overviewcameras", ShowOverviewCameras);
                    // The loader accepts only 3 to 7 from this attribute, so a value outside that
                    // range set in memory is saved here but becomes 3 on the next load.
                    configWriter.WriteAttributeString("camerasperrow", DashboardCamerasPerRow.ToString());
                    configWriter.WriteEndElement();

                    configWriter.WriteStartElement("webserver");
                    // The web server values are taken from WebServer's statics and, on load, pass
                    // through WebServer's own parse methods before being applied.
                    configWriter.WriteAttributeString("connectionType", WebServer.ConnectionType.ToString());
                    configWriter.WriteAttributeString("listenportHttp", WebServer.ListenPortHTTP.ToString());
                    configWriter.WriteAttributeString("listenportHttps", WebServer.ListenPortHTTPS.ToString());
                    configWriter.WriteAttributeString("maxconnections", WebServer.MaxConnections.ToString());
                    configWriter.WriteAttributeString("connectiontimeout", WebServer.MaxConnectionTimeout.ToString());
                    configWriter.WriteAttributeString("usepassword", WebServer.UsePassword ? "True" : "False");
                    // The three Login passwords are written unchanged and read back unchanged,
                    // unlike the e-mail password, which is hex-converted.
                    configWriter.WriteAttributeString("password", Login.Password);
                    configWriter.WriteAttributeString("controlpassword", Login.ControlPassword);
                    configWriter.WriteAttributeString("viewpassword", Login.ViewPassword);

                    configWriter.WriteAttributeString("sessiontimeout", Login.SessionTimeout.ToString());

                    // Writes the newHomepage field under the name "defaultHomepage"; the loader
                    // reads that attribute into both defaultHomepage and NewHomepage.
                    configWriter.WriteAttributeString("defaultHomepage", newHomepage.ToString());
                    configWriter.WriteAttributeString("overviewImagePath", OverviewImagePath);
                    // Uses the field directly, matching the loader, which also writes the field.
                    configWriter.WriteAttributeString("draggable", draggable.ToString());
                    configWriter.WriteEndElement();

                    configWriter.WriteStartElement("time");
                    // The offset is stored as text and handed back to
                    // TimeKeeper.WebUpdateGMTOffset on load.
                    configWriter.WriteAttributeString("gmtoffset", TimeKeeper.GMTOffsetString);
                    configWriter.WriteEndElement();

                    configWriter.WriteStartElement("units");
                    configWriter.WriteAttributeString("tempUnit", TemperatureUnit.ToString());
                    configWriter.WriteEndElement();

                    configWriter.WriteStartElement("emails");
                    // The attribute name is spelled "emailVender" here and in the loader; changing
                    // one spelling without the other makes Int32.Parse receive null and stop the
                    // load.
                    configWriter.WriteAttributeString("emailVender", EmailVendor.ToString());
                    configWriter.WriteAttributeString("emailSMTPserver", EmailSMTPServer);
                    configWriter.WriteAttributeString("emailSMTPPort", EmailSMTPPort.ToString());
                    configWriter.WriteAttributeString("emailSSLEnabled", EmailSSLEnabled.ToString());
                    configWriter.WriteAttributeString("emailUsername", EmailUsername);
                    // Stored hex-encoded. LoadConfigFile decodes it with
                    // Util.HexStringToString, so the two must change together.
                    configWriter.WriteAttributeString("emailPassword", Util.StringToHexString(EmailPassword));
                    // When null, the attribute is omitted, and the loader then reads it back as
                    // null.
                    if (EmailFromAddress != null)
                    {
                        configWriter.WriteAttributeString("emailFromAddress", EmailFromAddress);
                    }
                    configWriter.WriteAttributeString("emailToAddress1", EmailToAddress1);
                    configWriter.WriteAttributeString("emailToAddress2", EmailToAddress2);
                    configWriter.WriteAttributeString("emailToAddress3", EmailToAddress3);
                    configWriter.WriteAttributeString("emailTitle", EmailTitle);
                    configWriter.WriteAttributeString("emailAlert", EmailAlert ? "True" : "False");
                    configWriter.WriteAttributeString("alertNumber", AlertNumber.ToString());
                    configWriter.WriteAttributeString("alertTimeSpan", AlertTimeSpan.ToString());
                    configWriter.WriteEndElement();

                    configWriter.WriteStartElement("firmware");
                    // The firmware settings come from ClimateFirmware and FirmwareArchive; the
                    // loader gives them back through their own parse methods.
                    configWriter.WriteAttributeString("updateconnections", ClimateFirmware.UpdateConnections.ToString());
                    configWriter.WriteAttributeString("archivedirectory", FirmwareArchive.ArchiveDirectory);
                    configWriter.WriteEndElement();

                    // The element name comes from dataDirectory, and the loader matches on the
                    // same constant. Renaming either changes the file format.
                    configWriter.WriteStartElement(Config.dataDirectory);
                    // Reading DataPath here creates the data directory if it is missing, so saving
                    // the config can create a folder.
                    configWriter.WriteAttributeString("datapath", Config.DataPath);
                    configWriter.WriteAttributeString("newdatapath", Config.NewDataPath);
                    // Writes the enum name, such as "SqlCE"; on load only "SqlSvr" is kept and any
                    // other value becomes "SqlCE".
                    configWriter.WriteAttributeString("datastoretype", Config.DataStoreType.ToString());
                    configWriter.WriteAttributeString("sqlsvrconnectionstring", Config.SqlSvrConnectionString);
                    configWriter.WriteEndElement();

                    configWriter.WriteStartElement("logs");
                    // Can write -1 if an out-of-range value was assigned.
                    configWriter.WriteAttributeString("eventlogarchiveage", Config.EventLogArchiveAge.ToString());
                    configWriter.WriteAttributeString("datalogarchiveage", Config.DataLogArchiveAge.ToString());
                    configWriter.WriteAttributeString("logarchivesizelimitmb", Config.LogArchiveSizeLimitMB.ToString());
                    configWriter.WriteAttributeString("logcameras", Config.LogCameras.ToString());
                    // Shares the attribute name "archivedirectory" with the firmware element, but
                    // the loader reads each from its own element, so the two values do not
                    // collide.
                    configWriter.WriteAttributeString("archivedirectory", Config.LogArchiveBasePath);
                    configWriter.WriteEndElement();

                    configWriter.WriteStartElement("license");
                    configWriter.WriteAttributeString("registeredto", installedLicense.RegisteredTo);
                    configWriter.WriteAttributeString("email", installedLicense.Email);
                    configWriter.WriteAttributeString("code", installedLicense.Code);
                    configWriter.WriteEndElement();

                    configWriter.WriteStartElement("memory");
                    // Writes the enum name, which the loader parses case-sensitively.
                    configWriter.WriteAttributeString("model", MemoryModel.ToString());
                    configWriter.WriteEndElement();

                    configWriter.WriteEndElement();
                    configWriter.WriteEndDocument();
                    // Close flushes the indented text to disk; the finally block closes again when
                    // an exception skipped this call.
                    configWriter.Close();
                }
                catch (Exception e)
                {
                    // Only the exception message is logged and nothing is rethrown, so callers
                    // such as InstallNewLicense and Init carry on as if the save worked.
                    Event.Register(EventCategory.FileAccess, EventMsgType.Error, String.Format("Failed to save config file : {0}", e.Message));
                }
                finally
                {
                    // Releases the file when an exception skipped the Close in the try block.
                    if (configWriter != null)
                    {
                        configWriter.Close();
                    }
                }
            }
        }

        /// <summary>
        /// A failed parse stops the whole read at that point. Settings from elements already read
        /// stay applied, and everything after keeps its previous value. For example, an emails
        /// element without alertNumber makes Int32.Parse throw, so the firmware, data, logs,
        /// license and memory elements written after it are never read.
        /// </summary>
        public static void LoadConfigFile(bool logEvents)       // We may be starting up and database may not be ready yet.  A flag to prevent logging events that may not be able to be properly stored.
        {
            // The same lock as SaveConfigFile and InstallNewLicense, so a load never reads a file
            // that a save on another thread is still writing.
            lock (configFile)
            {
                FileStream configStream = null;
                XmlTextReader configReader = null;
                try
                {
                    // A missing file makes File.OpenRead throw, which the catch logs. Init avoids
                    // this by checking that the file exists first.
                    configStream = File.OpenRead(Path.Combine(Util.ProductPreferencePath, configFile));
                    configReader = new XmlTextReader(new StreamReader(configStream, System.Text.Encoding.UTF8));

                    // Read visits every node in document order, so elements may appear in any
                    // order and at any depth. A repeated element is processed again, and its
                    // values replace the earlier ones.
                    while (configReader.Read())
                    {
                        if (configReader.NodeType == XmlNodeType.Element)
                        {
                            // Either element name is read into the same settings.
                            if (configReader.Name == "dashboard" || configReader.Name == "overview")
                            {
                                // GetAttribute returns null for a missing attribute, which every
                                // branch below relies on for its defaults.
                                string cameras = configReader.GetAttribute("cameras");
                                // cameras and normals need exactly "True", and absent means false.
                                // alarms below compares case-insensitively, and absent means true.
                                ShowDashboardCameras = cameras == "True";
                                string normals = configReader.GetAttribute("normals");
                                ShowDashboardNormals = normals == "True";
                                // A missing attribute gives 3; for example "9" is out of range and
                                // also gives 3, while "5" is kept.
                                string camerasPerRow = configReader.GetAttribute("camerasperrow");
                                if (camerasPerRow == null)
                                {
                                    DashboardCamerasPerRow = 3;
                                }
                                else
                                {
                                    int newDashboardCamerasPerRow = Int32.Parse(camerasPerRow);
                                    // Only 3 to 7 per row is accepted from the file; anything else
                                    // becomes 3. Int32.Parse throws on a non-number and stops the
                                    // load.
                                    if (newDashboardCamerasPerRow >= 3 && newDashboardCamerasPerRow <= 7)
                                    {
                                        DashboardCamerasPerRow = newDashboardCamerasPerRow;
                                    }
                                    else
                                    {
                                        DashboardCamerasPerRow = 3;
                                    }
                                }

                                // For example "TRUE" and "true" both enable alarms, but any other
                                // text such as "yes" disables them.
                                string alarms = configReader.GetAttribute("alarms");
                                if (alarms == null)
                                {
                                    Config.ShowOverviewAlarms = true;
                                }
                                else if (alarms.ToLower() == "true")
                                {
                                    Config.ShowOverviewAlarms = true;
                                }
                                else
                                {
                                    Config.ShowOverviewAlarms = false;
                                }

                                // Matched case-insensitively, and anything unrecognised becomes
                                // "never".
                                String overviewCameras = configReader.GetAttribute("overviewcameras");
                                if (overviewCameras == null)
                                {
                                    Config.ShowOverviewCameras = "never";
                                }
                                else if (overviewCameras.ToLower() == "always")
                                {
                                    Config.ShowOverviewCameras = "always";
                                }
                                else if (overviewCameras.ToLower() == "mouseover")
                                {
                                    Config.ShowOverviewCameras = "mouseover";
                                }
                                else
                                {
                                    Config.ShowOverviewCameras = "never";
                                }
                            }
                            else if (configReader.Name == "webserver")
                            {
                                // Int32.Parse throws when connectionType is absent and stops the
                                // load. Values outside 0 to 2 fall back to the default.
                                int connectionType = Int32.Parse(configReader.GetAttribute("connectionType"));
                                // For example a connectionType of 5 is stored as
                                // WebServer.ConnectionTypeDefault rather than 5.
                                if (connectionType == 0 || connectionType == 1 || connectionType == 2)
                                {
                                    WebServer.ConnectionType = connectionType;
                                }
                                else
                                {
                                    WebServer.ConnectionType = WebServer.ConnectionTypeDefault;
                                }

                                // Seeded with the default and passed by ref; ListenPortHTTP is
                                // assigned only when the parse returns null.
                                int newListenPort = WebServer.ListenPortDefaultHTTP;
                                // If listenportHttp is absent or rejected, the older "listenport"
                                // attribute is tried. If both are rejected, ListenPortHTTP keeps
                                // its current value.
                                if (WebServer.ParseListenPortStr(configReader.GetAttribute("listenportHttp"), ref newListenPort, 0) == null)
                                {
                                    WebServer.ListenPortHTTP = newListenPort;
                                }
                                else if (WebServer.ParseListenPortStr(configReader.GetAttribute("listenport"), ref newListenPort, 0) == null)
                                {
                                    WebServer.ListenPortHTTP = newListenPort;
                                }
                                // Unlike the HTTP port, there is no second attribute name to try;
                                // if this one is rejected, ListenPortHTTPS keeps its current
                                // value.
                                int newListenPortHTTPS = WebServer.ListenPortDefaultHTTPS;
                                if (WebServer.ParseListenPortStr(configReader.GetAttribute("listenportHttps"), ref newListenPortHTTPS, 0) == null)
                                {
                                    WebServer.ListenPortHTTPS = newListenPortHTTPS;
                                }

                                // The same seed-then-assign-on-null pattern applies to max
                                // connections, connection timeout and, further down, session
                                // timeout.
                                int newMaxConnections = WebServer.MaxConnectionsDefault;
                                if (WebServer.ParseMaxConnectionsStr(configReader.GetAttribute("maxconnections"), ref newMaxConnections) == null)
                                {
                                    WebServer.MaxConnections = newMaxConnections;
                                }

                                int newMaxConnectionTimeout = WebServer.MaxConnectionTimeoutDefault;
                                if (WebServer.ParseMaxConnectionTimeoutStr(configReader.GetAttribute("connectiontimeout"), ref newMaxConnectionTimeout) == null)
                                {
                                    WebServer.MaxConnectionTimeout = newMaxConnectionTimeout;
                                }

                                // For example "false" in lower case still enables the password
                                // because the comparison is exact.
                                string usePassword = configReader.GetAttribute("usepassword");
                                // Anything other than exactly "False", including an absent
                                // attribute, turns the password on.
                                WebServer.UsePassword = (usePassword != "False" ? true : false);

                                // An absent attribute falls back to the default password. A
                                // present but empty value stays empty.
                                Login.Password = configReader.GetAttribute("password");
                                // Each Login password is assigned first and then checked through
                                // the Login property for null.
                                if (Login.Password == null)
                                {
                                    Login.Password = Login.DefaultPassword;
                                }
                                Login.ControlPassword = configReader.GetAttribute("controlpassword");
                                if (Login.ControlPassword == null)
                                {
                                    Login.ControlPassword = Login.DefaultControlPassword;
                                }
                                Login.ViewPassword = configReader.GetAttribute("viewpassword");
                                if (Login.ViewPassword == null)
                                {
                                    Login.ViewPassword = Login.DefaultViewPassword;
                                }

                                int newSessionTimeout = Login.SessionTimeoutDefault;
                                if (Login.ParseSessionTimeoutStr(configReader.GetAttribute("sessiontimeout"), ref newSessionTimeout) == null)
                                {
                                    Login.SessionTimeout = newSessionTimeout;
                                }

                                // int.Parse throws on non-numeric text and stops the load here;
                                // both homepage fields always end up equal after this branch.
                                String newDefaultHomepage = configReader.GetAttribute("defaultHomepage");
                                if (newDefaultHomepage != null)
                                    Config.defaultHomepage = Config.NewHomepage = int.Parse(newDefaultHomepage);
                                else
                                    Config.defaultHomepage = Config.NewHomepage = 1;

                                // A non-numeric value throws like the homepage parse; a missing
                                // one gives 1.
                                String newDraggable = configReader.GetAttribute("draggable");
                                if (newDraggable != null)
                                    Config.draggable = int.Parse(newDraggable);
                                else
                                    Config.draggable = 1;

                                // A missing attribute gives the bundled sample path; Init later
                                // replaces any path whose file does not exist.
                                String newOverviewImagePath = configReader.GetAttribute("overviewImagePath");
                                if (newOverviewImagePath != null)
                                    Config.OverviewImagePath = newOverviewImagePath;
                                else
                                    Config.OverviewImagePath = "static\\sample1.png";
                            }
                            else if (configReader.Name == "time")
                            {
                                // The raw attribute, possibly null, is passed straight to
                                // TimeKeeper.
                                TimeKeeper.WebUpdateGMTOffset(configReader.GetAttribute("gmtoffset"));
                            }
                            else if (configReader.Name == "units")
                            {
                                // A missing tempUnit hands null to Int32.Parse, which throws and
                                // ends the load before any later element is read.
                                TemperatureUnit = Int32.Parse(configReader.GetAttribute("tempUnit"));
                            }
                            else if (configReader.Name == "emails")
                            {
                                // The numeric attributes here must all be present and numeric, or
                                // parsing throws. Absent string attributes become null.
                                EmailVendor = Int32.Parse(configReader.GetAttribute("emailVender"));
                                // Assigned from GetAttribute without a null check, so this and the
                                // other string settings in this element become null when their
                                // attributes are absent.
                                EmailSMTPServer = configReader.GetAttribute("emailSMTPserver");
                                EmailSMTPPort = Int32.Parse(configReader.GetAttribute("emailSMTPPort"));
                                EmailSSLEnabled = Int32.Parse(configReader.GetAttribute("emailSSLEnabled"));
                                EmailUsername = configReader.GetAttribute("emailUsername");
                                // Decodes the hex form written by SaveConfigFile.
                                EmailPassword = Util.HexStringToString(configReader.GetAttribute("emailPassword"));
                                EmailFromAddress = configReader.GetAttribute("emailFromAddress");
                                EmailToAddress1 = configReader.GetAttribute("emailToAddress1");
                                EmailToAddress2 = configReader.GetAttribute("emailToAddress2");
                                EmailToAddress3 = configReader.GetAttribute("emailToAddress3");
                                EmailTitle = configReader.GetAttribute("emailTitle");
                                String newEmailAlert = configReader.GetAttribute("emailAlert");
                                // Anything other than exactly "False", including an absent
                                // attribute, enables e-mail alerts.
                                if (newEmailAlert == "False")
                                    Config.EmailAlert = false;
                                else
                                    Config.EmailAlert = true;
                                // These two parses come last in the emails element; if either
                                // throws, the string settings above are already applied.
                                AlertNumber = Int32.Parse(configReader.GetAttribute("alertNumber"));
                                AlertTimeSpan = Int32.Parse(configReader.GetAttribute("alertTimeSpan"));
                            }
                            else if (configReader.Name == "firmware")
                            {
                                // Seeded with the default and applied only when
                                // ParseUpdateConnections returns null, matching the pattern used
                                // for the web server settings.
                                int newUpdateConnections = ClimateFirmware.UpdateConnectionsDefault;
                                if (ClimateFirmware.ParseUpdateConnections(configReader.GetAttribute("updateconnections"), ref newUpdateConnections) == null)
                                {
                                    ClimateFirmware.UpdateConnections = newUpdateConnections;
                                }
                                // The firmware archive directory is set only when
                                // FirmwareArchive.ParseArchiveDirectory accepts it.
                                string newArchiveDirectory = configReader.GetAttribute("archivedirectory");
                                // Whatever ParseArchiveDirectory rejects, the current archive
                                // directory is kept.
                                if (FirmwareArchive.ParseArchiveDirectory(newArchiveDirectory) == null)
                                {
                                    FirmwareArchive.ArchiveDirectory = newArchiveDirectory;
                                }
                                // Runs every time a firmware element is read, even when the
                                // archive directory was rejected and left unchanged.
                                FirmwareArchive.RefreshKnownArchives();
                            }
                            else if (configReader.Name == Config.dataDirectory)
                            {
                                // Matched on the dataDirectory constant, so this branch follows
                                // the element name that SaveConfigFile writes.
                                string newDataPath = configReader.GetAttribute("datapath");
                                // An absent or empty datapath falls back to the default under the
                                // preference folder.
                                Config.DataPath = String.IsNullOrEmpty(newDataPath) ? DefaultDataPath : newDataPath;
                                newDataPath = configReader.GetAttribute("newdatapath");
                                // An empty string in the file and a missing attribute both end up
                                // as EmptyNewDataPath.
                                Config.NewDataPath = String.IsNullOrEmpty(newDataPath) ? EmptyNewDataPath : newDataPath;
                                string newDataStoreType = configReader.GetAttribute("datastoretype");
                                // The sqlType check must come after Init has read SqlType.txt.
                                // "Express" forces SqlSvr whatever the file says. Any other value
                                // except "SqlSvr" becomes SqlCE, so File is never loaded from the
                                // file and Enum.Parse below cannot fail.
                                if (sqlType == "Express")
                                {
                                    newDataStoreType = "SqlSvr";
                                }
                                else if (newDataStoreType != "SqlSvr")
                                {
                                    newDataStoreType = "SqlCE";
                                }
                                // Enum.Parse only ever sees "SqlSvr" or "SqlCE" here, so this line
                                // cannot throw.
                                Config.DataStoreType = (DataStores)Enum.Parse(typeof(DataStores), newDataStoreType);
                                string newSqlSvrConnectionString = configReader.GetAttribute("sqlsvrconnectionstring");
                                // For example sqlsvrconnectionstring="" restores
                                // DefaultSqlSvrConnectionString rather than storing an empty
                                // string.
                                Config.SqlSvrConnectionString = string.IsNullOrEmpty(newSqlSvrConnectionString) ? DefaultSqlSvrConnectionString : newSqlSvrConnectionString;
                            }
                            else if (configReader.Name == "logs")
                            {
                                // Seeded with -1 because the parse methods assign their out value
                                // on every path anyway; the seed is never used as a setting.
                                int newLogArchiveAge = -1;
                                if (Config.ParseEventLogArchiveAge(configReader.GetAttribute("eventlogarchiveage"), out newLogArchiveAge) == null)
                                {
                                    Config.EventLogArchiveAge = newLogArchiveAge;
                                }
                                // The same variable is reused; ParseDataLogArchiveAge overwrites
                                // it before it is read.
                                if (Config.ParseDataLogArchiveAge(configReader.GetAttribute("datalogarchiveage"), out newLogArchiveAge) == null)
                                {
                                    Config.DataLogArchiveAge = newLogArchiveAge;
                                }
                                int newLogArchiveSizeLimitMB = -1;
                                // Any int is accepted here, including 0 or a negative number.
                                if (Config.ParseLogArchiveSizeLimitMB(configReader.GetAttribute("logarchivesizelimitmb"), out newLogArchiveSizeLimitMB) == null)
                                {
                                    Config.LogArchiveSizeLimitMB = newLogArchiveSizeLimitMB;
                                }

                                // Reset first so that an absent attribute means logging on.
                                Config.LogCameras = 1;
                                string newLogCameras = configReader.GetAttribute("logcameras");
                                // Only an exact "0" turns camera logging off. An absent, empty or
                                // any other value leaves it at 1.
                                if (!string.IsNullOrEmpty(newLogCameras) && newLogCameras == "0")
                                {
                                    // Written to the field directly, after LogCameras was set to 1
                                    // through the property just above.
                                    _logCameras = 0;
                                }
                                string newArchiveDirectory = configReader.GetAttribute("archivedirectory");
                                // Only an existing directory replaces the archive path. An absent
                                // or empty attribute keeps the current one.
                                if (Config.ParseDirectoryNameValidity(newArchiveDirectory) == null)
                                {
                                    // Replaces the value that came from DataPath when the type was
                                    // initialised; from then on archive paths are built under this
                                    // directory.
                                    Config.LogArchiveBasePath = newArchiveDirectory;
                                }

                            }
                            else if (configReader.Name == "memory")
                            {
                                // A missing model attribute passes null to Enum.Parse, which
                                // throws; the memory element is the last one SaveConfigFile
                                // writes, so the other sections are already applied by then.
                                string memoryModel = configReader.GetAttribute("model");
                                // Enum.Parse is case-sensitive and throws on a missing or unknown
                                // name.
                                MemoryModel = (Config.MemoryModels)Enum.Parse(typeof(MemoryModels), memoryModel);
                            }
                            else if (configReader.Name == "license")
                            {
                                // Absent attributes are passed to LicenseGroup as null.
                                installedLicense = new LicenseGroup(configReader.GetAttribute("registeredto"),
                                    configReader.GetAttribute("email"),
                                    configReader.GetAttribute("code"));
                            }
                        }
                    }

                    // Closed here on success and again in finally; on failure only the finally
                    // block closes them.
                    configReader.Close();
                    configStream.Close();
                }
                catch (Exception e)
                {
                    // Only e.Message goes into the log text, not the stack trace.
                    String msg = String.Format("Failed to load config file : {0}", e.Message);
                    // Either way the exception is not rethrown, and callers see no failure.
                    if (logEvents)
                    {
                        // With logEvents true the failure goes through the event system; Init
                        // passes false because the event store may not be ready yet at startup.
                        Event.Register(EventCategory.FileAccess, EventMsgType.Error, msg);
                    }
                    else
                    {
                        // With logEvents false the failure goes only to the Logger, which Init
                        // uses at startup.
                        Logger.Log(LogLevel.Error, msg);
                    }
                }
                finally
                {
                    // Each object is closed only if its construction got far enough to assign it.
                    if (configReader != null)
                    {
                        configReader.Close();
                    }
                    if (configStream != null)
                    {
                        configStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the startup sequence in a fixed order. sqlType must be read before LoadConfigFile,
        /// the load before the image check, and the save comes last so the file is rewritten with
        /// every setting, including defaults for attributes the old file lacked.
        /// </summary>
        public static void Init()
        {
            // Records the start time first so Uptime counts from the beginning of initialisation.
            MarkStartDate();

            // This runs before LoadConfigFile because the data element consults sqlType. Any text
            // containing "Express" selects SQL Server; any other content selects SQL CE.
            if (File.Exists(Path.Combine(Util.OldProductPreferencePath, sqlTypeFile)))
            {
                // Reads the whole file; Contains is case-sensitive, so "express" in lower case
                // selects SQL CE.
                string type = File.ReadAllText(Path.Combine(Util.OldProductPreferencePath, sqlTypeFile));
                if (type.Contains("Express"))
                {
                    sqlType = "Express";
                    // Setting DataStoreType here matters when no config file exists; if one does,
                    // the data element may still override it. With "CE", a file saying "SqlSvr"
                    // still wins.
                    DataStoreType = DataStores.SqlSvr;
                }
                else
                {
                    sqlType = "CE";
                    DataStoreType = DataStores.SqlCE;
                }
            }

            // Move the configuration file from the old preference location to the new one.
            if (File.Exists(Path.Combine(Util.OldProductPreferencePath, configFile)) && !File.Exists(Path.Combine(Util.ProductPreferencePath, configFile)))
            {
                // Runs only when the old file exists and the new one does not, so an existing file
                // at the new location is never overwritten.
                try
                {
                    File.Copy(Path.Combine(Util.OldProductPreferencePath, configFile), Path.Combine(Util.ProductPreferencePath, configFile));
                }
                catch (Exception ce)
                {
                    // After a failed copy no file exists at the new location, so the load below is
                    // skipped and the final save writes a fresh file from defaults.
                    Logger.Log(LogLevel.Warn, "Unable to copy old config file to new location.  A new config file will be created.  Error: " + ce);
                }
            }

            // When no file exists, the in-memory defaults stay and are saved below.
            if (File.Exists(Path.Combine(Util.ProductPreferencePath, configFile)))
            {
                // Passes false so a load failure goes to the Logger rather than the event store.
                LoadConfigFile(false);
            }

            // Make sure the overview image path still exists.  If not, use what ships with the product.
            if (!File.Exists(Util.InstallationDirectory + '\\' + OverviewImagePath))
            {
                // Existence is checked under Util.InstallationDirectory, so any path that does not
                // resolve there is replaced with the bundled sample image.
                OverviewImagePath = "static\\sample1.png";
            }

            // Save the config file to refresh changes after initializing the software.
            Config.SaveConfigFile();
        }
    }
}
