/*
 * Builds a point-in-time snapshot of a climate monitoring server by fetching its XML status
 * document over HTTP and mapping it into flat properties, cameras, devices, sensors, relays,
 * buzzers and alarms. GetNewSnapshot is the entry point: it calls FetchXmlFromServer up to twice,
 * which sets State and Message on the snapshot as a side effect, then DeserializeXml picks the Owl
 * or Fentetor schema through DetermineXmlVersion and runs the matching Parse overloads. Each parse
 * step gets the snapshot or device being built so children can refer to their parent. Devices must
 * be parsed before alarms, because alarms attach to sensors looked up in the device dictionary.
 * The last three states of the previous snapshot carry forward as a short history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using IxriLix = GarroZo.ClimateXml.IxriLix;
using OwlXml = GarroZo.ClimateXml.OwlXml;
using LogLevel = GarroZo.Logging.LogLevel;

namespace GarroZo.ClimateXml
{
    /// <summary>
    /// Outside code can change only ServerType, FetchTime and Address; instances come from the
    /// static factories or from copying a ServerEntity.
    /// </summary>
    public class ServerSnapshot
    {
        /// <summary>
        /// Used only by the factory methods. The string data properties start empty rather than
        /// null, so later string calls such as Contains do not fail, and Buzzer starts true. The
        /// state history, Cameras and Devices are left at their defaults, so Cameras and Devices
        /// are null here.
        /// </summary>
        private ServerSnapshot()
        {
            Host            = String.Empty;
            Address         = String.Empty;
            AddressBackup   = String.Empty;
            Name            = String.Empty;
            Version         = String.Empty;
            PVersion        = String.Empty;
            ProductVersion  = String.Empty;
            MacAddress      = String.Empty;
            Company         = String.Empty;
            CompanyURL      = String.Empty;
            SupportEmail    = String.Empty;
            SupportPhone    = String.Empty;
            ConsoleID       = String.Empty;
            Buzzer          = true;
            TemperatureUnit = String.Empty;
        }

        /// <summary>
        /// Copies every state and data value from a ServerEntity. All three previous-state slots
        /// are seeded with the entity's current State, so the history starts out flat. Cameras and
        /// Devices are assigned directly, without building new collections.
        /// </summary>
        public ServerSnapshot(ServerEntity initValues)
        {
            //States
            SourceAddress       = initValues.SourceAddress;
            ServerType          = initValues.ServerType;
            State               = initValues.State;
            PrevState           = initValues.State;
            PrevPrevState       = initValues.State;
            PrevPrevPrevState   = initValues.State;
            FetchTime           = initValues.FetchTime;
            Timeout             = initValues.Timeout;
            Message             = initValues.Message;

            //Data
            Host                = initValues.Host;
            Address             = initValues.Address;
            AddressBackup       = initValues.AddressBackup;
            Name                = initValues.Name;
            Version             = initValues.Version;
            PVersion            = initValues.PVersion;
            ProductVersion      = initValues.ProductVersion;
            MacAddress          = initValues.MacAddress;
            Company             = initValues.Company;
            CompanyURL          = initValues.CompanyURL;
            SupportEmail        = initValues.SupportEmail;
            SupportPhone        = initValues.SupportPhone;
            ConsoleID           = initValues.ConsoleID;
            Buzzer              = initValues.Buzzer;
            TemperatureUnit     = initValues.TemperatureUnit;
            Cameras             = initValues.Cameras;
            Devices             = initValues.Devices;
        }

        /// <summary>
        /// Builds a placeholder without any network call: NotAvailable, a fixed message and the
        /// current UTC time. Its previous states stay at the enum default and its data strings stay
        /// empty.
        /// </summary>
        public static ServerSnapshot GetFirmwareUpdateInProgressSnapshot(ClimateAddr TheAddress,
            int TheTimeout)
        {
            return new ServerSnapshot
                {
                    SourceAddress = TheAddress,
                    State = ClimateXmlState.NotAvailable,
                    Timeout = TheTimeout,
                    Message = "Firmware update in progress",
                    FetchTime = DateTime.UtcNow
                };
        }

        /// <summary>
        /// Parse failures and request failures inside the fetch loop are reported through State and
        /// Message rather than thrown, so callers check State instead of catching.
        /// </summary>
        public static ServerSnapshot GetNewSnapshot(ClimateAddr TheAddress, int TheTimeout)
        {
            string xmlData              = null;
            ClimateXmlState prevState   = ClimateXmlState.Unknown;
            ClimateXmlState prevPrevState = ClimateXmlState.Unknown;
            ClimateXmlState prevPrevPrevState = ClimateXmlState.Unknown;

            // The snapshot starts Unknown with an empty message; FetchXmlFromServer overwrites
            // both on this same object.
            ServerSnapshot snapshot = new ServerSnapshot
                                {
                                    SourceAddress   = TheAddress,
                                    State           = ClimateXmlState.Unknown,
                                    Timeout         = TheTimeout,
                                    Message         = ""
                                };
            // The history comes from the address's last snapshot before any fetch; without one,
            // all three slots stay Unknown. Example: a previous snapshot with State OK, PrevState
            // Timeout and PrevPrevState NotFound gives the new one PrevState OK, PrevPrevState
            // Timeout and PrevPrevPrevState NotFound, and the oldest entry is dropped.
            if (TheAddress.Xml != null && TheAddress.Xml.LastSnapshot != null)
            {
                prevState = TheAddress.Xml.LastSnapshot.State;
                prevPrevState = TheAddress.Xml.LastSnapshot.PrevState;
                prevPrevPrevState = TheAddress.Xml.LastSnapshot.PrevPrevState;
            }

            //try to fetch twice, right away
            xmlData = FetchXmlFromServer(snapshot, TheAddress, TheTimeout, xmlData);
            // The retry reuses the same snapshot, so a failure State from the first try stays set
            // unless the second try succeeds or records its own failure.
            if (snapshot.State != ClimateXmlState.OK)
            {
                xmlData = FetchXmlFromServer(snapshot, TheAddress, TheTimeout, xmlData);
            }

            if (snapshot.State != ClimateXmlState.OK)
            {
                // Unknown here means no attempt succeeded or threw, for example when both URLs
                // answer with a non-200 status that GetResponse returns without throwing, such as
                // a redirect, which is not followed. That case is reported as NotAvailable.
                if (snapshot.State == ClimateXmlState.Unknown)
                {
                    snapshot.State = ClimateXmlState.NotAvailable;
                }
                // Every return path copies the saved history onto the snapshot, so the history
                // advances even when the fetch or the parse fails.
                snapshot.PrevState = prevState;
                snapshot.PrevPrevState = prevPrevState;
                snapshot.PrevPrevPrevState = prevPrevPrevState;
                return snapshot;

            }
            else // OK
            {
                try
                {
                    // Any exception while deserializing lands below as State Other, including an
                    // unrecognised document, an alarm whose deviceid is not in the device
                    // dictionary, or alarms present without devices.
                    DeserializeXml(snapshot, xmlData, TheAddress.WebURI);
                }
                catch (Exception ex)
                {
                    // The full exception text goes to the log, while only its Message is kept on
                    // the snapshot.
                    Logging.Logger.Log(LogLevel.Low, "ServerSnapshot Exception {0} : {1}", TheAddress, ex.ToString());                    
                    snapshot.State = ClimateXmlState.Other;
                    snapshot.Message = ex.Message;
                    snapshot.PrevState = prevState;
                    snapshot.PrevPrevState = prevPrevState;
                    snapshot.PrevPrevPrevState = prevPrevPrevState;
                    return snapshot;
                }
                snapshot.PrevState = prevState;
                snapshot.PrevPrevState = prevPrevState;
                snapshot.PrevPrevPrevState = prevPrevPrevState;
                return snapshot;
            }
        }

        /// <summary>
        /// Chooses the schema, deserializes the whole document with XmlSerializer into that
        /// schema's class, keeps the result in a private property, then copies its values. Missing
        /// string values become empty strings. xmlSource is used only in the error message.
        /// </summary>
        private static void DeserializeXml(ServerSnapshot ss, string xmlData, string xmlSource)
        {
            ss.ServerType = DetermineXmlVersion(xmlData);
            switch (ss.ServerType)
            {
                case ServerTypeEnum.Fentetor:
                    // A new XmlSerializer is built on every call, and the document string is read
                    // from the start through a fresh StringReader.
                    var xs_fentetor = new XmlSerializer(typeof (IxriLix.server));
                    ss.FentetorServer = (IxriLix.server)xs_fentetor.Deserialize(new StringReader(xmlData));

                    ss.Host = ss.FentetorServer.host ?? String.Empty;
                    ss.Address = ss.FentetorServer.address ?? String.Empty;
                    ss.AddressBackup = ss.FentetorServer.addressbackup ?? String.Empty;
                    ss.Name = ss.FentetorServer.name ?? String.Empty;
                    ss.Version = ss.FentetorServer.version ?? String.Empty;
                    ss.PVersion = ss.FentetorServer.pversion ?? String.Empty;
                    // In this schema ProductVersion takes the same version value as Version;
                    // pversion goes to PVersion.
                    ss.ProductVersion = ss.FentetorServer.version ?? String.Empty;
                    ss.MacAddress = ss.FentetorServer.macaddress ?? String.Empty;
                    ss.Company = ss.FentetorServer.company ?? String.Empty;
                    ss.CompanyURL = ss.FentetorServer.companyurl ?? String.Empty;
                    ss.SupportEmail = ss.FentetorServer.supportemail ?? String.Empty;
                    ss.SupportPhone = ss.FentetorServer.supportphone ?? String.Empty;
                    ss.ConsoleID = ss.FentetorServer.consoleid ?? String.Empty;
                    // Buzzer is parsed from the document text with false as the fallback. The Owl
                    // branch never sets Buzzer, so an Owl snapshot keeps the true set by the
                    // private constructor.
                    ss.Buzzer = Util.ProbeParseBool(ss.FentetorServer.buzzer, false);
                    ss.TemperatureUnit = ss.FentetorServer.tempunit ?? String.Empty;
                    // Cameras and devices are parsed before alarms, because ParseAlarms looks
                    // sensors up in the dictionary built here.
                    ss.Cameras = ParseCameras(ss, ss.FentetorServer.cameras);
                    ss.Devices = ParseDevices(ss, ss.FentetorServer.devices);
                    // This ParseAlarms overload takes no snapshot, because it does no
                    // console-specific renaming of field names.
                    if (ss.FentetorServer.alarms != null)
                    {
                        ParseAlarms(ss.FentetorServer.alarms.alarm, ss.Devices);
                    }

                    break;

                case ServerTypeEnum.Owl:
                    var xs_owl = new XmlSerializer(typeof(OwlXml.server));
                    ss.OwlServer = (OwlXml.server)xs_owl.Deserialize(new StringReader(xmlData));

                    ss.Host = ss.OwlServer.host ?? String.Empty;
                    ss.Address = ss.OwlServer.address ?? String.Empty;
                    // AddressBackup has no Owl counterpart in this mapping and stays empty.
                    ss.Name = ss.OwlServer.name ?? String.Empty;
                    ss.Version = ss.OwlServer.owlversion ?? String.Empty;
                    ss.PVersion = ss.OwlServer.pversion ?? String.Empty;
                    ss.ProductVersion = ss.OwlServer.productversion ?? String.Empty;
                    ss.MacAddress = ss.OwlServer.macaddress ?? String.Empty;
                    ss.Company = ss.OwlServer.company ?? String.Empty;
                    ss.CompanyURL = ss.OwlServer.companyurl ?? String.Empty;
                    ss.SupportEmail = ss.OwlServer.supportemail ?? String.Empty;
                    ss.SupportPhone = ss.OwlServer.supportphone ?? String.Empty;
                    ss.ConsoleID = ss.OwlServer.consoleid ?? String.Empty;
                    ss.TemperatureUnit = ss.OwlServer.tempunit ?? String.Empty;

                    // The Owl schema exposes cameras, devices and alarms as arrays, and only the
                    // first element of each is read. When an array is absent, Cameras or Devices
                    // stays null rather than empty. If alarms exist without devices, ParseAlarms
                    // throws ArgumentNullException, which GetNewSnapshot reports as Other.
                    if (ss.OwlServer.cameras != null)
                    {
                        ss.Cameras = ParseCameras(ss, ss.OwlServer.cameras[0]);
                    }
                    if (ss.OwlServer.devices != null)
                    {
                        ss.Devices = ParseDevices(ss, ss.OwlServer.devices[0]);
                    }
                    if (ss.OwlServer.alarms != null)
                    {
                        ParseAlarms(ss, ss.OwlServer.alarms[0].alarm, ss.Devices);
                    }
                    break;

                default:
                    // Reached only for a ServerTypeEnum value other than the two handled above.
                    // The exception is caught in GetNewSnapshot and reported as Other.
                    throw new ConsoleException(string.Format("Received unrecognized Xml document from {0}", xmlSource));
            }
        }

        /// <summary>
        /// Holds the deserialized document for the schema that was used; only one of the two is set
        /// on a given snapshot.
        /// </summary>
        private IxriLix.server FentetorServer { get; set; }
        private OwlXml.server OwlServer { get; set; }

        public ServerTypeEnum ServerType { get; set; }

        public ClimateAddr SourceAddress { get; private set; }
        public ClimateXmlState State { get; private set; }
        /// <summary>
        /// State history: PrevState is the State of the snapshot before this one, and each further
        /// slot goes one step further back.
        /// </summary>
        public ClimateXmlState PrevState { get; private set; }
        public ClimateXmlState PrevPrevState { get; private set; }
        public ClimateXmlState PrevPrevPrevState { get; private set; }
        /// <summary>
        /// Stamped just before each HTTP request, so after a retry or a second URL it holds the
        /// time of the last attempt, not the first.
        /// </summary>
        public DateTime FetchTime { get; set; }
        /// <summary>
        /// Timeout is in seconds; FetchXmlFromServer multiplies it by 1000 for the request.
        /// </summary>
        public int Timeout { get; private set; }
        public string Message { get; private set; }

        public string Host { get; private set; }
        public string Address { get; set; }
        public string AddressBackup { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string PVersion { get; private set; }
        public string ProductVersion { get; private set; }
        public string MacAddress { get; private set; }
        public string Company { get; private set; }
        public string CompanyURL { get; private set; }
        public string SupportEmail { get; private set; }
        public string SupportPhone { get; private set; }
        public string ConsoleID { get; private set; }
        public bool Buzzer { get; private set; }

        public string TemperatureUnit { get; private set; }

        public List<CameraSnapshot> Cameras { get; private set; }
        /// <summary>
        /// Devices are keyed by DeviceId, so a duplicate id in the document makes Dictionary.Add
        /// throw and fails the whole parse.
        /// </summary>
        public Dictionary<string, DeviceSnapshot> Devices { get; private set; }

        /// <summary>
        /// Builds one DeviceSnapshot per Owl device element and fills its sensors keyed by name,
        /// its relays keyed by name and its buzzers keyed by ActionIndex.
        /// </summary>
        private static Dictionary<string, DeviceSnapshot> ParseDevices(ServerSnapshot ss, OwlXml.serverDevices serverDevices)
        {
            var devicesIndex = new Dictionary<string, DeviceSnapshot>();

            // A missing devices element or an empty device list gives an empty dictionary, not
            // null.
            if (serverDevices == null || serverDevices.device == null)
                return devicesIndex;

            foreach (OwlXml.serverDevicesDevice d in serverDevices.device) 
            {
                var deviceEntity = new DeviceEntity(d.id, d.name, d.type, d.available, d.index);
                var device = new DeviceSnapshot(ss, deviceEntity);
                // Sensors are parsed only after the DeviceSnapshot exists, because each sensor is
                // created with its parent device. ParseSensors reads the parent server's
                // ConsoleID, TemperatureUnit and Company, which DeserializeXml has already set
                // before it calls ParseDevices.
                foreach (var s in ParseSensors(device, d.field))
                    device.Sensors.Add(s.Name, s);

                foreach (var r in ParseRelays(device, d.relays))
                    device.Relays.Add(r.Name, r);

                // Buzzers are keyed by their action index, not by a name.
                foreach (var b in ParseBuzzers(device, d.buzzers))
                    device.Buzzers.Add(b.ActionIndex, b);

                devicesIndex.Add(device.DeviceId, device);
                
                // If this is a new device and neither the MX nor the console is restarted it will not update sensor 
                // visibility until the next fetch happens.  This code force the update on startup
                Util.LoadSensorShownStatusFromCache(device);                
            }
            return devicesIndex;
        }

        /// <summary>
        /// Owl alarm parsing: each alarm is matched to a sensor on its device and gets an
        /// AlarmEntity with number, limit, limit type, trip state and notifications. For console
        /// IDs containing "bb", the Temp and Dewpt field names get an F or C suffix from
        /// TemperatureUnit, matching the renaming ParseSensors applies to sensor keys, so alarm
        /// fields and sensor names line up.
        /// </summary>
        private static void ParseAlarms(ServerSnapshot ss,
            IEnumerable<OwlXml.serverAlarmsAlarm> serverAlarms,
            IDictionary<string, DeviceSnapshot> devices)
        {
            if (serverAlarms == null)
                return;
            // Devices is null when the Owl document had alarms but no devices array; this throw is
            // then caught in GetNewSnapshot.
            if (devices == null)
                throw new ArgumentNullException("devices");

            foreach (var serverAlarm in serverAlarms)
            {
                // The rename changes the deserialized alarm object in place. Example: with
                // TemperatureUnit "F", the field "Dewpt" becomes "DewPtF"; with any unit other
                // than F or C the name stays as it is.
                if (ss.ConsoleID.Contains("bb")) // is this a big blue?
                {
                    if (ss.TemperatureUnit == "F")
                    {
                        if (serverAlarm.field == "Temp")
                        {
                            serverAlarm.field = "TempF";
                        } 
                        else if (serverAlarm.field == "Dewpt")
                        {
                            serverAlarm.field = "DewPtF";
                        }
                    }
                    else if (ss.TemperatureUnit == "C")
                    {
                        if (serverAlarm.field == "Temp")
                        {
                            serverAlarm.field = "TempC";
                        } 
                        else if (serverAlarm.field == "Dewpt")
                        {
                            serverAlarm.field = "DewPtC";
                        }
                    }
                }
                // An alarm number that can't be parsed becomes 0, the fallback passed here.
                int alarmNumber  = Util.TryParseInt(serverAlarm.alarmnum, 0);
                // An unknown deviceid throws KeyNotFoundException from the indexer. A field with
                // no matching sensor is skipped, including one that ParseSensors filtered out.
                if (!devices[serverAlarm.deviceid].Sensors.ContainsKey(serverAlarm.field))
                    continue;
                var sensor       = devices[serverAlarm.deviceid].Sensors[serverAlarm.field];
                // An unparseable limit becomes 0.0, and limtype is turned into a LimitType by
                // Util.ParseLimitType.
                double limit     = Util.TryParseDouble(serverAlarm.limit, 0.0);
                LimitType ltype  = Util.ParseLimitType(serverAlarm.limtype);
                AlarmState state;
                // Status matching ignores case through ToLower, and a null status throws. Any
                // status other than the listed clear or trip words is resolved by
                // DetermineTripState from the limit type, the limit and the sensor.
                string status = serverAlarm.status.ToLower();
                if (status == "clear" || status == "untripped")
                    state = AlarmState.Clear;
                else if (status == "tripped" || status == "trip" || status == "alarm" || status == "alarmed")
                    state = AlarmState.Trip;
                else
                    state = Util.DetermineTripState(ltype, limit, sensor, false);

                // The last argument is an empty string here, where the Fentetor overload passes
                // the alarm's cid.
                sensor.AddAlarm(new AlarmEntity(alarmNumber, serverAlarm.deviceid, 
                    serverAlarm.field, ltype, limit, 
                    state, Util.ExtractNotifications(serverAlarm), ""));
            }
        }

        /// <summary>
        /// Fentetor alarm parsing: each alarm element becomes two AlarmEntity objects on its
        /// sensor, a Low one at the warn limit and a High one at the trip limit, both numbered 0.
        /// There is no field renaming. An unknown deviceid throws KeyNotFoundException, and the
        /// field is looked up without a ContainsKey check.
        /// </summary>
        private static void ParseAlarms(IEnumerable<IxriLix.serverAlarmsAlarm> serverAlarms,
            IDictionary<string, DeviceSnapshot> devices)
        {
            if (serverAlarms == null)
                return;
            if (devices == null)
                throw new ArgumentNullException("devices");

            foreach (var serverAlarm in serverAlarms)
            {
                var sensor = devices[serverAlarm.deviceid].Sensors[serverAlarm.field];

                double warnLimit;
                double tripLimit;
                bool alarmDisabled = false;
                // Otherwise min and max supply the two limits, and an enabled value of exactly "0"
                // marks both alarms disabled for DetermineTripState. Limits that can't be parsed
                // become 0.0.
                if (Util.IsEmDevice(sensor))
                {
                    //em device only has 2 alarms, warn and trip, *not* disable
                    warnLimit = Util.TryParseDouble(serverAlarm.emwarn, 0.0);
                    tripLimit = Util.TryParseDouble(serverAlarm.emtrip, 0.0);
                }
                else
                {
                    warnLimit = Util.TryParseDouble(serverAlarm.min, 0.0);
                    tripLimit = Util.TryParseDouble(serverAlarm.max, 0.0);
                    alarmDisabled = serverAlarm.enabled == "0";
                }

                // Both alarms share the notifications derived from enabled and the alarm's cid.
                // Example: min "10", max "30" and enabled "1" give a Low alarm at 10 and a High
                // alarm at 30, each with a trip state from DetermineTripState.
                sensor.AddAlarm(new AlarmEntity(0, serverAlarm.deviceid, 
                    serverAlarm.field, LimitType.Low, warnLimit,
                    Util.DetermineTripState(LimitType.Low, warnLimit, sensor, alarmDisabled),
                    Util.ExtractNotifications(serverAlarm.enabled), serverAlarm.cid));
                sensor.AddAlarm(new AlarmEntity(0, serverAlarm.deviceid, 
                    serverAlarm.field, LimitType.High, tripLimit,
                    Util.DetermineTripState(LimitType.High, tripLimit, sensor, alarmDisabled),
                    Util.ExtractNotifications(serverAlarm.enabled), serverAlarm.cid));
            }
        }

        /// <summary>
        /// Owl sensor parsing. When ordering is present, fields are emitted by ascending order
        /// value; otherwise they are emitted in document order with Order -1. Two filters can drop
        /// fields: a fixed key set is skipped when Company contains a fixed vendor string, and a
        /// field of type "0" is skipped unless it is a TempF, TempC, DewPtC or DewPtF key.
        /// </summary>
        private static SensorSnapshot[] ParseSensors(DeviceSnapshot parentDevice, IEnumerable<OwlXml.serverDevicesDeviceField> serverDevicesDeviceField)
        {
            if (parentDevice == null)
                throw new ArgumentNullException("parentDevice");
            var sensorsList = new List<SensorSnapshot>();
            int sensorCount = 0;
            bool useIndexField = false;
            if (serverDevicesDeviceField != null)
            {
                var indexList = new List<int>();

                // Collects the distinct non-negative order values and stops at the first field
                // without an order. Negative orders are ignored, and a non-numeric order makes
                // int.Parse throw. Example: orders 2, 0, 2 give indexList {2, 0} and set
                // useIndexField.
                foreach (OwlXml.serverDevicesDeviceField sensorField in serverDevicesDeviceField)
                {
                    if (sensorField.order == null)
                        break; // <field> and <order> go hand in hand so if there is no order we break
                    else if (int.Parse(sensorField.order) >= 0)
                    {
                        useIndexField = true;
                        if (!indexList.Contains(int.Parse(sensorField.order)))
                            indexList.Add(int.Parse(sensorField.order));
                    }
                }
                
                // Document-order path: every field is considered once, and sensorCount numbers
                // them 0, 1, 2 in document order. Fields dropped by the filters still use up a
                // number, since the increment happens before the filter.
                if (!useIndexField)
                {
                    foreach (OwlXml.serverDevicesDeviceField sensorField in serverDevicesDeviceField)
                    {
                        // Same F/C renaming as in the Owl ParseAlarms. It changes the field key in
                        // place, so the filters below and the sensor name both see the suffixed
                        // key.
                        if (parentDevice.ParentServer.ConsoleID.Contains("bb")) // is this a big blue?
                        {
                            if (parentDevice.ParentServer.TemperatureUnit == "F")
                            {
                                if (sensorField.key == "Temp")
                                {
                                    sensorField.key = "TempF";
                                }
                                else if (sensorField.key == "Dewpt")
                                {
                                    sensorField.key = "DewPtF";
                                }
                            }
                            else if (parentDevice.ParentServer.TemperatureUnit == "C")
                            {
                                if (sensorField.key == "Temp")
                                {
                                    sensorField.key = "TempC";
                                }
                                else if (sensorField.key == "Dewpt")
                                {
                                    sensorField.key = "DewPtC";
                                }
                            }
                        }

                        var sensorEntity = new SensorEntity(parentDevice, sensorCount++, sensorField.key, sensorField.value, 
                            sensorField.niceName, sensorField.min, sensorField.max, sensorField.type, true );
                        // For that company, DewPtC and DewPtF are in the skipped set, so they are
                        // dropped even though the next branch would keep them.
                        if ((parentDevice.ParentServer.Company.Contains("Pelletro")) && ((sensorField.key == "PressDiff") ||
                                (sensorField.key == "PressErr") || (sensorField.key == "SetPoint") || (sensorField.key == "RpmFanA") ||
                                (sensorField.key == "RpmFanB") || (sensorField.key == "CFM") || (sensorField.key == "MCH") || (sensorField.key == "DewPtC") ||
                                (sensorField.key == "DewPtF") || (sensorField.key == "TempCreturnA") || (sensorField.key == "TempFreturnA") ||
                                (sensorField.key == "TempCreturnB") || (sensorField.key == "TempFreturnB") || (sensorField.key == "CapacityA") ||
                                (sensorField.key == "CapacityB")))
                        {

                            // CoolSys should no enter a sensor - UBIWatchDog1.0 will orver write type to 0 for these sensors 
                            // so the only way to injext them is to inject, thier temperature equivelants
                        }
                        else if ((sensorField.type != "0") || (sensorField.key == "TempF") || (sensorField.key == "TempC") || (sensorField.key == "DewPtC") || (sensorField.key == "DewPtF"))
                        {
                            var sensorSnapshot = new SensorSnapshot( sensorEntity );
                            // Order -1 marks a sensor that came without ordering.
                            sensorSnapshot.Order = -1;
                            sensorsList.Add(sensorSnapshot);
                        }
                    }
                }
                else
                {
                    // Ordered path: for each sorted order value, all fields are scanned again and
                    // every field with that order is added with Order set to it. Fields sharing an
                    // order therefore appear together in document order, and fields with negative
                    // orders never match and are dropped. Every field must carry a numeric order
                    // here, since each one is parsed. Example: fields A, B, C with orders 2, 0, 2
                    // come out as B (0), A (2), C (2).
                    indexList.Sort();
                    foreach (int index in indexList)
                    {
                        foreach (OwlXml.serverDevicesDeviceField sensorField in serverDevicesDeviceField)
                        {
                            if (index == int.Parse(sensorField.order))
                            {
                                if (parentDevice.ParentServer.ConsoleID.Contains("bb")) // is this a big blue
                                {
                                    if (parentDevice.ParentServer.TemperatureUnit == "F")
                                    {
                                        if (sensorField.key == "Temp")
                                        {
                                            sensorField.key = "TempF";
                                        }
                                        else if (sensorField.key == "Dewpt")
                                        {
                                            sensorField.key = "DewPtF";
                                        }
                                    }
                                    else if (parentDevice.ParentServer.TemperatureUnit == "C")
                                    {

                                        if (sensorField.key == "Temp")
                                        {
                                            sensorField.key = "TempC";
                                        }
                                        else if (sensorField.key == "Dewpt")
                                        {
                                            sensorField.key = "DewPtC";
                                        }
                                    }
                                }
                                // Here sensorCount follows the emitted order, not the document
                                // order.
                                var sensorEntity = new SensorEntity(parentDevice, sensorCount++, sensorField.key, 
                                                   sensorField.value, sensorField.niceName, sensorField.min, sensorField.max, sensorField.type, true);
                                if ((parentDevice.ParentServer.Company.Contains("Pelletro")) && ((sensorField.key == "PressDiff") ||
                                        (sensorField.key == "PressErr") || (sensorField.key == "SetPoint") || (sensorField.key == "RpmFanA") ||
                                        (sensorField.key == "RpmFanB") || (sensorField.key == "CFM") || (sensorField.key == "MCH") || (sensorField.key == "DewPtC") ||
                                        (sensorField.key == "DewPtF") || (sensorField.key == "TempCreturnA") || (sensorField.key == "TempFreturnA") ||
                                        (sensorField.key == "TempCreturnB") || (sensorField.key == "TempFreturnB") || (sensorField.key == "CapacityA") ||
                                        (sensorField.key == "CapacityB")))
                                {

                                    // CoolSys should no enter a sensor - UBIWatchDog1.0 will orver write type to 0 for these sensors 
                                    // so the only way to injext them is to inject, thier temperature equivelants
                                }
                                else if ((sensorField.type != "0") || (sensorField.key == "TempF") || (sensorField.key == "TempC") || (sensorField.key == "DewPtC") || (sensorField.key == "DewPtF"))
                                {
                                    var sensorSnapshot = new SensorSnapshot(sensorEntity);
                                    sensorSnapshot.Order = index;
                                    sensorsList.Add( sensorSnapshot );
                                }
                            }
                        } 
                    }

                }
            }
            return sensorsList.ToArray();
        }

        /// <summary>
        /// Fentetor sensor parsing keeps every field in document order, with no renaming, no
        /// filtering and no Order assignment.
        /// </summary>
        private static SensorSnapshot[] ParseSensors(DeviceSnapshot parentDevice, IEnumerable<IxriLix.serverDevicesDeviceField> serverDevicesDeviceField)
        {
            if (parentDevice == null)
                throw new ArgumentNullException("parentDevice");
            var sensorsList = new List<SensorSnapshot>();
            int sensorCount = 0;
            if (serverDevicesDeviceField != null)
            {
                foreach (IxriLix.serverDevicesDeviceField sensorField in serverDevicesDeviceField)
                {
                    var sensorEntity = new SensorEntity(parentDevice, sensorCount++, sensorField.key, sensorField.value,
                                                        sensorField.niceName, sensorField.min, sensorField.max, sensorField.type, true );
                    sensorsList.Add( new SensorSnapshot(sensorEntity) );
                }
            }
            return sensorsList.ToArray();
        }

        /// <summary>
        /// Flattens every relay from every relays group into one array. relayCount numbers them 0,
        /// 1, 2 across groups, and groups without a relay list are skipped.
        /// </summary>
        private static RelaySnapshot[] ParseRelays(DeviceSnapshot parentDevice, IEnumerable<OwlXml.serverDevicesDeviceRelays> serverDevicesDeviceRelays)
        {
            if (parentDevice == null)
                throw new ArgumentNullException("parentDevice");
            var relaysList = new List<RelaySnapshot>();
            int relayCount = 0;
            if (serverDevicesDeviceRelays != null)
            {
                foreach (OwlXml.serverDevicesDeviceRelays r in serverDevicesDeviceRelays)
                {
                    if (r.relay != null) 
                    {
                        var relay = r.relay;
                        if (relay != null)
                        {
                            foreach(OwlXml.serverDevicesDeviceRelaysRelay rr in relay)
                            {
                                var relayEntity = new RelayEntity(parentDevice, relayCount++, rr.name, rr.status,
                                                                  rr.mode, rr.hold, rr.energizedname, rr.deenergizedname, rr.actionidx);
                                relaysList.Add( new RelaySnapshot(relayEntity) );
                            }
                        }
                    }
                }
            }
            return relaysList.ToArray();
        }

        /// <summary>
        /// Flattens the buzzer entries of every buzzers group. Each BuzzerSnapshot is built from
        /// its device and actionidx only, and ParseDevices uses that index as the key.
        /// </summary>
        private static BuzzerSnapshot[] ParseBuzzers(DeviceSnapshot parentDevice, IEnumerable<OwlXml.serverDevicesDeviceBuzzers> serverDevicesDeviceBuzzers)
        {
            if (parentDevice == null)
                throw new ArgumentNullException("parentDevice");
            var buzzersList = new List<BuzzerSnapshot>();
            if (serverDevicesDeviceBuzzers != null)
            {
                foreach (OwlXml.serverDevicesDeviceBuzzers b in serverDevicesDeviceBuzzers)
                {
                    if (b.buzzer != null) 
                    {
                        var buzzer = b.buzzer;
                        if (buzzer != null)
                        {
                            foreach(OwlXml.serverDevicesDeviceBuzzersBuzzer buzzerItem in buzzer)
                            {
                                var buzzerEntity = new BuzzerEntity(parentDevice,buzzerItem.actionidx);
                                buzzersList.Add(new BuzzerSnapshot(buzzerEntity));
                            }
                        }
                    }
                }
            }
            return buzzersList.ToArray();
        }

        /// <summary>
        /// Returns an empty list, never null, when there are no cameras. The list always goes to
        /// DataLayerUtilities.DoSpecialWeatherDuckCameraProcessing together with the snapshot
        /// before it is returned.
        /// </summary>
        private static List<CameraSnapshot> ParseCameras(ServerSnapshot ss, OwlXml.serverCameras serverCameras)
        {
            var camerasList = new List<CameraSnapshot>();

            if (serverCameras != null && serverCameras.camera != null)
            {
                foreach (OwlXml.serverCamerasCamera c in serverCameras.camera)
                {
                    camerasList.Add(new CameraSnapshot(ss, c.url, c.model));
                }
            }

            DataLayer.DataLayerUtilities.DoSpecialWeatherDuckCameraProcessing(camerasList, ss);

            return camerasList;
        }

        /// <summary>
        /// Fentetor counterpart of the Owl ParseDevices: only sensors are parsed, with no relays or
        /// buzzers, and a null snapshot throws.
        /// </summary>
        private static Dictionary<string, DeviceSnapshot> ParseDevices(ServerSnapshot ss, IxriLix.serverDevices serverDevices)
        {
            if (ss == null)
                throw new ArgumentNullException("ss");

            var devicesIndex = new Dictionary<string, DeviceSnapshot>();
            if (serverDevices == null || serverDevices.device == null)
                return devicesIndex;

            foreach (IxriLix.serverDevicesDevice d in serverDevices.device)
            {
                var deviceEntity = new DeviceEntity(d.id, d.name, d.type, d.available, d.index);
                var device = new DeviceSnapshot(ss, deviceEntity);

                foreach (var s in ParseSensors(device, d.field))
                    device.Sensors.Add(s.Name, s);
                devicesIndex.Add(device.DeviceId, device);

                // If this is a new device and neither the MX nor the console is restarted it will not update sensor 
                // visibility until the next fetch happens.  This code force the update on startup
                Util.LoadSensorShownStatusFromCache(device);
            }
            return devicesIndex;
        }

        /// <summary>
        /// Same as the Owl overload apart from the camera element types.
        /// </summary>
        private static List<CameraSnapshot> ParseCameras(ServerSnapshot ss, IxriLix.serverCameras serverCameras)
        {
            var camerasList = new List<CameraSnapshot>();
            if (serverCameras != null && serverCameras.camera != null)
            {
                foreach (IxriLix.serverCamerasCamera c in serverCameras.camera)
                {
                    camerasList.Add(new CameraSnapshot(ss, c.url, c.model));
                }
            }

            DataLayer.DataLayerUtilities.DoSpecialWeatherDuckCameraProcessing(camerasList, ss);

            return camerasList;
        }
        
        /// <summary>
        /// Classifies the document by its root server element. A console-id attribute containing
        /// "bb", or any owl-version attribute, means Owl; any other server root means Fentetor.
        /// Example: console-id "x-bb-1" gives Owl even without owl-version. A document that fails
        /// to load, or whose root is not server, is swallowed by the empty catch and falls back to
        /// Owl.
        /// </summary>
        private static ServerTypeEnum DetermineXmlVersion(string xmlData)
        {
            var xmlDoc = new XmlDocument();
            try
            {
            xmlDoc.LoadXml(xmlData);
            // The XPath /server matches only a root element named server with no namespace.
            XmlNode rootNode = xmlDoc.SelectSingleNode("/server");
                if (rootNode != null)
                {
                // owl has a console id attribute, it is optional, so if present and has 'bb'
                // within then it is an Owl Big Blue
                if (rootNode.Attributes["console-id"] != null && 
                    rootNode.Attributes["console-id"].Value.Contains("bb")) 
                {
                    return ServerTypeEnum.Owl;
                }

                // owl also has a owl-version attribute, all models have this
                if (rootNode.Attributes["owl-version"] != null)
                {
                        return ServerTypeEnum.Owl;
                }

                return ServerTypeEnum.Fentetor;
                }
            }
            catch
            {
            }

            return ServerTypeEnum.Owl;
        }

        /// <summary>
        /// Tries data.xml and then index.xml under the address's web URI, stopping at the first 200
        /// response, and records the outcome on ss: OK on success, Timeout when the request timed
        /// out, NotFound only when the last URL fails with a 404 message, and Other for any other
        /// exception. Returns the body with leading CR and LF removed, or the xmlData passed in
        /// when nothing succeeds.
        /// </summary>
        private static string FetchXmlFromServer(ServerSnapshot ss, ClimateAddr TheAddress, int TheTimeout, string xmlData)
        {
            HttpWebResponse response = null;

            string theWebURI = TheAddress.WebURI;
            // When the URI contains the fixed prefix and ends with that prefix plus digits, the
            // base URI is replaced by a fixed URL with those digits appended, and the request
            // paths below are added to that.
            Match fakeIp = Regex.Match(TheAddress.WebURI, "111.111.111.([0-9]*)$");
            if (TheAddress.WebURI.Contains("111.111.111."))
            {
                if (fakeIp.Success)
                {
                    theWebURI = "http://www.device-vendor.example/vendor_files/firmware/console/dummies/emdummy";
                    theWebURI += fakeIp.Groups[1].Value;
                }
            }


            // The Uri constructors run outside the try, so a malformed base URI throws
            // UriFormatException out of GetNewSnapshot instead of being recorded in State.
            Uri[] urls = new Uri[] { new Uri(theWebURI + "/data.xml"), new Uri(theWebURI + "/index.xml") };

            foreach (Uri url in urls)
            {
                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

                    // Basic credentials are registered for this exact URL only, and
                    // PreAuthenticate is set below.
                    if (TheAddress.HasLoginInfo)
                    {
                        var credentialCache = new CredentialCache();
                        credentialCache.Add(url, "Basic",
                                            new NetworkCredential(TheAddress.Username, TheAddress.Password));
                        httpWebRequest.Credentials = credentialCache;
                    }
                    // Redirects are not followed, so a 3xx response is not OK and falls through to
                    // the next URL without changing State.
                    httpWebRequest.AllowAutoRedirect = false;
                    httpWebRequest.KeepAlive = false;
                    httpWebRequest.UserAgent = OEM.variables.productConsoleName;
                    httpWebRequest.PreAuthenticate = true;
                    // TheTimeout is in seconds; for example 5 becomes 5000 ms.
                    httpWebRequest.Timeout = TheTimeout*1000;

                    System.Net.ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
                    {
                        return true;
                    };


                    ss.FetchTime = DateTime.UtcNow;
                    // GetResponse throws for error statuses such as 404 and for timeouts, and the
                    // catch below classifies these.
                    response = (HttpWebResponse)httpWebRequest.GetResponse();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Decodes with the response's Content-Encoding name when the header is
                        // present, and UTF-8 otherwise. A name that Encoding.GetEncoding does not
                        // know throws and is recorded as Other.
                        TextReader reader = new StreamReader(response.GetResponseStream(),
                                                              (response.ContentEncoding.Length > 0 ) ?
                                                              Encoding.GetEncoding(response.ContentEncoding) : Encoding.UTF8 );

                        xmlData = reader.ReadToEnd();
                        // Strips any leading run of CR and LF characters; for example
                        // "\r\n\r\n<server" becomes "<server". Leading spaces are kept.
                        while (xmlData.StartsWith("\r\n"))
                        {
                            xmlData = xmlData.TrimStart("\r\n".ToCharArray());
                        }
                        // State is set only on success. A non-200 response that does not throw
                        // leaves State as it was.
                        ss.State = ClimateXmlState.OK;
                        reader.Close();
                        response.Close();
                        break;
                    }
                    response.Close();
                }
                catch (Exception ex)
                {
                    // Errors are classified by exception message text, so these checks depend on
                    // the wording of the message.
                    if (ex.Message.StartsWith("The operation has timed out"))
                    {
                        ss.State = ClimateXmlState.Timeout;
                        ss.Message = ex.Message;
                    }
                    else 
                    {                        
                        // A 404 on data.xml leaves State unchanged and moves on to index.xml; only
                        // a 404 on the last URL sets NotFound. Example: 404 then success gives OK,
                        // and 404 then 404 gives NotFound. An earlier Timeout or Other is kept if
                        // the last URL then fails with a 404.
                        if (ex.Message.IndexOf("404") > 0) // is notfound?
                        {
                            if (url == urls[urls.Length - 1]) // last one in the loop
                            {
                                ss.State = ClimateXmlState.NotFound;
                                ss.Message = ex.Message;
                            }
                        }
                        else
                        {
                            ss.State = ClimateXmlState.Other;
                            ss.Message = ex.Message;
                        }
                    }
                }
                finally
                {
                    // Ensures the response is closed when GetResponse succeeded but reading or
                    // decoding then threw.
                    if (response != null)
                        response.Close();
                }
            }
            return xmlData;
        }
    }
}
