/*
 * Renders the alarm page for every registered climate server and applies alarm changes posted back
 * from it. WriteResponse first has BuildLists sort servers into usable snapshots and a problem
 * table. ProcessArguments then reads the filter and sort parameters and, for an allowed post
 * naming an update section, queues alarm changes on each server's AlarmUpdate. After that the page
 * writes a filter form, the inline script, one form for Owl-type servers, one for Fentetor-type
 * servers and the problem table. The two alarm forms share a row index and a form number, passed
 * by ref, so checkbox ids and the script's document.forms index stay unique.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Data.SqlServerCe;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace GarroZo
{
    /// <summary>
    /// Page responder for the alarm page. Apart from constants, its only state is two static
    /// timestamps shared by every request and every client.
    /// </summary>
    public class WebpageAlarms : WebServer.IPageResponder
    {
        /// <summary>
        /// Inline script used by the Select None/All/Invert links. highlight_entry finds checkbox
        /// "ecb"+n and row "er"+n: v=2 inverts the checkbox, 1 checks it and 0 clears it, and the
        /// row is tinted only while checked. highlight_all_entries applies the same v to every
        /// element whose id matches ecbN, so emitted rows must use exactly these id patterns.
        /// formNum indexes document.forms, so it must match the order in which forms appear on the
        /// page.
        /// </summary>
        private static string jsCode =
@"
function highlight_entry(entry_num, v, formNum)
{
  var entry_cb = ""ecb"" + entry_num;
  var entry_row = ""er"" + entry_num;

  var state = document.forms[formNum].elements[entry_cb].checked;
  var color = document.getElementById(entry_row).style.backgroundColor;

  if ( v == 2 )
    state = state == true ? false : true;
  else if ( v == 1 )
    state = true;
  else if ( v == 0 )
    state = false;

  if ( state == true )
    color = ""ffffcc"";
  else
    color = ""ffffff"";

  document.forms[formNum].elements[entry_cb].checked = state;
  document.getElementById(entry_row).style.backgroundColor = color;
}

function highlight_all_entries(v, formNum)
{
  var reg = new RegExp(/^ecb(\d+)/);
  for ( var i = 0; i < document.forms[formNum].elements.length; ++i )
    if ( reg.test( document.forms[formNum].elements[i].id ) )
    {
      if ( v == 2 )
        highlight_entry(RegExp.$1, 2, formNum);
      else if ( v == 1 ) 
        highlight_entry(RegExp.$1, 1, formNum);
      else
        highlight_entry(RegExp.$1, 0, formNum);
    }
}
";
        /// <summary>
        /// Field names of the alarm update forms. The Emit methods write these names and the
        /// Harvest methods read the same names back, so both sides must be renamed together.
        /// </summary>
        private const string UPKEY = "upkey";
        private const string DELAY = "delay";
        private const string REPEAT = "repeat";

        /// <summary>
        /// Trip type select (parsed with Enum.Parse) and trip limit text box (parsed with
        /// Double.TryParse); both sections use them.
        /// </summary>
        private const string UPTRIPTYPE = "uptriptype";
        private const string UPTRIPLIMIT = "uptriplimit";

        /// <summary>
        /// Owl notification checkboxes. HarvestCheckbox counts one only when the posted value is
        /// "on", and it maps the field to a ClimateXml.TargetName code.
        /// </summary>
        private const string UPNOTIBUZ1 = "upnotibuz1";

        /// <summary>
        /// Five email target checkboxes, mapped one-to-one onto TargetName.Email1 through Email5.
        /// </summary>
        private const string UPNOTIEM1 = "upnotiem1";
        private const string UPNOTIEM2 = "upnotiem2";
        private const string UPNOTIEM3 = "upnotiem3";
        private const string UPNOTIEM4 = "upnotiem4";
        private const string UPNOTIEM5 = "upnotiem5";

        /// <summary>
        /// Two SNMP trap target checkboxes, mapped onto TargetName.SNMPTrap1 and SNMPTrap2.
        /// </summary>
        private const string UPNOTITR1 = "upnotitr1";
        private const string UPNOTITR2 = "upnotitr2";

        /// <summary>
        /// Six relay target checkboxes, mapped onto TargetName.Relay1 through Relay6.
        /// </summary>
        private const string UPNOTIRL1 = "upnotirl1";
        private const string UPNOTIRL2 = "upnotirl2";
        private const string UPNOTIRL3 = "upnotirl3";
        private const string UPNOTIRL4 = "upnotirl4";
        private const string UPNOTIRL5 = "upnotirl5";
        private const string UPNOTIRL6 = "upnotirl6";

        /// <summary>
        /// Fentetor notification select. Its value is a sum of flags (buzzer 4, SNMP 2, email 1),
        /// which HarvestFentetorArguments splits back into lists.
        /// </summary>
        private const string UPDIGINOTI = "updiginoti";

        /// <summary>
        /// Sort categories accepted for owlcat and digicat. They are stored lowercase, so the
        /// exact-match switches in the Emit methods find them.
        /// </summary>
        private const string NAME = "name";
        private const string VALUE = "value";
        private const string TRIPTYPE = "triptype";
        private const string TRIPLIMIT = "triplimit";
        private const string NOTITYPE = "notitype";

        /// <summary>
        /// Sort order values. Any order other than ASCENDING is sorted in reverse.
        /// </summary>
        private const string ASCENDING = "asc";
        private const string DESCENDING = "dsc";

        /// <summary>
        /// Location filter values. Internal means the device name equals its server's host name,
        /// compared without case.
        /// </summary>
        private const string INTERNAL = "int";
        private const string EXTERNAL = "ext";

        /// <summary>
        /// Values of updatesection, which choose which Harvest method handles a post. Any other
        /// value throws in ProcessArguments.
        /// </summary>
        private const string UPDATESECTION = "updatesection";
        private const string OWL = "owl";
        private const string FENTETOR = "fentetor";

        /// <summary>
        /// Default location, meaning no location filter.
        /// </summary>
        private const string ANY = "any";

        /// <summary>
        /// Query names for the selected sensor key and location, shared by the filter form, the
        /// sort links and the hidden fields.
        /// </summary>
        private const string KEY = "key";
        private const string LOC = "loc";

        /// <summary>
        /// Separate sort parameters for each section. Each form and link carries the other
        /// section's pair unchanged, so both sorts survive any click.
        /// </summary>
        private const string OWLCAT = "owlcat";
        private const string OWLORD = "owlord";
        private const string DIGICAT = "digicat";
        private const string DIGIORD = "digiord";

        /// <summary>
        /// This key must be present in the parameters before ProcessArguments applies any update.
        /// </summary>
        private const string METHODPOST = "methodPost";
        /// <summary>
        /// Submit button names. When DISABLEBUTTON is present in an Owl post, the harvest takes the
        /// disable path instead of reading new alarm settings.
        /// </summary>
        private const string DISABLEBUTTON = "disablebutton";
        private const string ADDBUTTON = "addbutton";

        #region IPageResponder Members

        public string Title
        { get { return "Alarms"; } }

        public string Heading
        { get { return "Alarms"; } }

        /// <summary>
        /// Both alarm forms and all sort links post or link back to this path.
        /// </summary>
        public string KeyPath
        { get { return "/alarms"; } }

        public int Order
        { get { return 7; } }

        /// <summary>
        /// Notice shown for up to ten seconds after alarms are queued, matching the 10.0 second
        /// checks in both Emit methods.
        /// </summary>
        private const string WaitMsg = "Wait for 10 sec and refresh the screen to see update taking effect.";
        /// <summary>
        /// Times of the last queued Owl and Fentetor updates. They start at DateTime.MinValue, so
        /// no wait notice appears until the first update, and being static they affect every later
        /// request.
        /// </summary>
        private static DateTime owl_alarm_update_dt = new DateTime();
        private static DateTime fentetor_alarm_update_dt = new DateTime();

        /// <summary>
        /// Builds the whole page. Updates are queued before any table is emitted, so the tables
        /// already show pending values, and the postedAlarms flag set here makes the emitted form
        /// redirect.
        /// </summary>
        public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body)
        {
            // first see if any addresses have been registered
            ClimateAddr[] addrList = ClimateAddr.ClimateAddrs;
            // With no servers registered there is nothing to classify, so the problem table is
            // skipped as well.
            if (addrList.Length == 0) {
                body.WriteLine("<p>No servers are currently available.  Use the \"Servers\" tab above to add and remove servers.</p>");
                return;
            }

            // build a map of valid sensor names to keys for the dropdown menu
            // also build a list of OWL sensors for the update form
            List<ClimateXml.ServerSnapshot> snapshots;
            Dictionary<string, string> sensorNameToKeyMap;
            List<string> sensorNames;
            // Returns one problem message per server that can't be used. The out lists hold only
            // servers that passed every check and have at least one sensor.
            Dictionary<ClimateAddr, string> problems = BuildLists(addrList, out snapshots, out sensorNameToKeyMap, out sensorNames);

            // When no sensors are found, no forms are written, but the problem list below is still
            // emitted.
            if (sensorNames.Count == 0) {
                body.WriteLine("<p>No alarmable sensors found</p>");
            }
            else {
                // process arguments
                string selSensorKey, selSensorLocation, selOwlSortCategory, selOwlSortOrder, selFentetorSortCategory, selFentetorSortOrder;
                bool postedAlarms;
                // Must run before any Emit call, because it may queue updates and it sets
                // postedAlarms and the error message that the forms display.
                string alarmSettingErrMsg = ProcessArguments(querystringParms, sensorNameToKeyMap,
                    out selSensorKey, out selSensorLocation, out selOwlSortCategory, out selOwlSortOrder, out selFentetorSortCategory, out selFentetorSortOrder,
                    out postedAlarms);

                // emit the filter form
                EmitFilterOptions(selSensorKey, sensorNameToKeyMap, sensorNames, selSensorLocation, body,
                    selOwlSortCategory, selOwlSortOrder, selFentetorSortCategory, selFentetorSortOrder);

                // emit the javascript function to highlight checkboxes in update forms
                EmitJavascript(body);

                // emit OWL alarm update form
                int alarmIndex = 0, alarmFormNumber = 1;
                // Form number starts at 1 because the filter form above is document.forms[0]. Both
                // counters pass by ref so the Fentetor form continues after the Owl form.
                EmitOwlAlarmEntries(body, querystringParms, sensorNames, sensorNameToKeyMap, selSensorKey, snapshots, selSensorLocation, selOwlSortCategory, selOwlSortOrder,
                    selFentetorSortCategory, selFentetorSortOrder, postedAlarms, alarmSettingErrMsg, ref alarmIndex, ref alarmFormNumber);

                // emit FENTETOR alarm update form
                EmitFentetorAlarmEntries(body, querystringParms, sensorNames, sensorNameToKeyMap, selSensorKey, snapshots, selSensorLocation, selFentetorSortCategory, selFentetorSortOrder,
                    selOwlSortCategory, selOwlSortOrder, postedAlarms, alarmSettingErrMsg, ref alarmIndex, ref alarmFormNumber);
            }

            // emit problem list
            EmitProblems(body, problems);
        } // End of WriteResponse

        /// <summary>
        /// Sorts servers into usable ones and ones with a problem, and gathers the sensor dropdown
        /// entries. The checks run in a fixed priority order: firmware activity, then missing
        /// snapshot, then bad state, then an excluded server name, then the firmware version floor.
        /// Each server therefore gets at most one problem message. A server is added to snapshots
        /// only once, and only when it has at least one sensor on a device with a non-negative
        /// Index.
        /// </summary>
        private static Dictionary<ClimateAddr, string> BuildLists(ClimateAddr[] addrList,
            out List<ClimateXml.ServerSnapshot> snapshots,
            out Dictionary<string, string> sensorNameToKeyMap,
            out List<string> sensorNames)
        {
            snapshots = new List<ClimateXml.ServerSnapshot>();
            sensorNameToKeyMap = new Dictionary<string, string>();
            Dictionary<ClimateAddr, string> problems = new Dictionary<ClimateAddr, string>();

            foreach (ClimateAddr addr in addrList) {
                // LastSnapshot is null until the server has first been contacted, which is handled
                // two branches below.
                ClimateXml.ServerSnapshot ss = addr.Xml.LastSnapshot;
                if (addr.Firmware.Active) {
                    problems[addr] = "Server is undergoing a firmware update";
                }
                else if (addr.Firmware.UpdateScheduled) {
                    problems[addr] = "Server is scheduled for a firmware update";
                }
                else if (ss == null) {
                    problems[addr] = "Server is being contacted";
                }
                else if (ss.State != ClimateXml.ClimateXmlState.OK) {
                    problems[addr] = "Server is busy or cannot be contacted. See 'Servers' tab for details";
                }
                else if (ss.Name == "WeatherDuck Server") {
                    problems[addr] = "Alarm updates not supported for WeatherDuck servers";
                }
                else {
                    // Version floors apply only to Owl-type servers. A negative Compare result
                    // means ProductVersion is older than the floor, and continue then skips sensor
                    // collection so the server's sensors never reach the dropdown.
                    if (ss.ServerType == ClimateXml.ServerTypeEnum.Owl) {  // Only Firmware 2.52 seem can support set alarm (OWL-2 only)
                        FirmwareVersionComparer comparer = new FirmwareVersionComparer();
                        if (ss.ConsoleID == "wxg" && comparer.Compare(ss.ProductVersion, "2.52") < 0)
                        {
                            problems[addr] = "Alarm update feature requires at least firmware version 2.52";
                            continue;
                        }
                        else if (Util.IsEmDevice(ss) && comparer.Compare(ss.ProductVersion, "1.48") < 0)
                        {
                            problems[addr] = "Alarm update feature requires at least firmware version 1.48";
                            continue;
                        }
                    }

                    // Guards against adding the same snapshot more than once. It also keeps
                    // servers whose devices report no sensors out of the list.
                    bool haveSnapshot = false;
                    foreach (KeyValuePair<string, ClimateXml.DeviceSnapshot> snPair in ss.Devices) {
                        // Devices with a negative Index are ignored entirely.
                        if (snPair.Value.Index >= 0) {
                            foreach (KeyValuePair<string, ClimateXml.SensorSnapshot> sPair in snPair.Value.Sensors) {
                                if (!haveSnapshot) {
                                    snapshots.Add(ss);
                                    haveSnapshot = true;
                                }

                                // Maps human-readable names to lowercase sensor keys. When two
                                // keys share a human name, the first key seen wins and the other
                                // gets no dropdown entry.
                                string humanName = DuckMeasurement.GetMeasurement(sPair.Value.Name.ToLower()).HumanName;
                                if (!sensorNameToKeyMap.ContainsKey(humanName)) {
                                    sensorNameToKeyMap.Add(humanName, sPair.Value.Name.ToLower());
                                }
                            }
                        }
                    }
                }
            }

            // The sorted names fix the dropdown order. The key of sensorNames[0] becomes the
            // default selection when no valid key is given.
            sensorNames = new List<string>(sensorNameToKeyMap.Keys);
            sensorNames.Sort();
            return problems;
        }

        /// <summary>
        /// Reads the filter and sort selections, then applies an alarm update when the request
        /// allows one. Returns the harvest's error message, or null when nothing failed or nothing
        /// was posted.
        /// </summary>
        private static string ProcessArguments(Dictionary<string, string> querystringParms, Dictionary<string, string> sensorNameToKeyMap,
            out string selSensorKey, out string selSensorLocation, out string selOwlSortCategory, out string selOwlSortOrder, out string selFentetorSortCategory, out string selFentetorSortOrder,
            out bool postedAlarms)
        {
            selSensorKey = HarvestSelectionAndSortParameters(querystringParms, sensorNameToKeyMap,
                out selSensorLocation, out selOwlSortCategory, out selOwlSortOrder, out selFentetorSortCategory, out selFentetorSortOrder,
                out postedAlarms);

            string alarmErrorMsg = null;

            // An update needs the post marker and a section name, with lock mode off and a Realm
            // value other than "2". The same lock and Realm conditions disable the submit buttons
            // on the page. The Realm parameter is read directly, so it must be present in the
            // parameters.
            if (querystringParms.ContainsKey(METHODPOST) && querystringParms.ContainsKey(UPDATESECTION)
                && !Util.LockMode && !querystringParms["Realm"].Equals("2")) {
                switch (querystringParms[UPDATESECTION]) {
                    case OWL:
                        alarmErrorMsg = HarvestOwlArguments(querystringParms, sensorNameToKeyMap, out postedAlarms);
                        break;
                    case FENTETOR:
                        alarmErrorMsg = HarvestFentetorArguments(querystringParms, sensorNameToKeyMap, out postedAlarms);
                        break;
                    default:
                        // A section value other than owl or fentetor aborts the whole response.
                        throw new Exception("Unrecognized update section type.");
                }
            }

            return alarmErrorMsg;
        }

        /// <summary>
        /// Starts from defaults (no key, any location, name ascending for both sections). Each
        /// default is replaced only by a recognised value, so bad parameters fall back silently
        /// instead of failing. Returns the key, or null when the key is absent or unknown.
        /// </summary>
        private static string HarvestSelectionAndSortParameters(Dictionary<string, string> querystringParms, Dictionary<string, string> sensorNameToKeyMap,
            out string selSensorLocation, out string selOwlSortCategory, out string selOwlSortOrder, out string selFentetorSortCategory, out string selFentetorSortOrder,
            out bool postedAlarms)
        {
            string selSensorKey = null;
            selSensorLocation = ANY;
            selOwlSortCategory = NAME;
            selOwlSortOrder = ASCENDING;
            selFentetorSortCategory = NAME;
            selFentetorSortOrder = ASCENDING;
            postedAlarms = false;

            string key;
            if (querystringParms.ContainsKey(KEY)) {
                key = querystringParms[KEY].ToLower();
                // A key is accepted only if it is one of the map's lowercase values. An unknown
                // key leaves null, and the Emit methods then use the first sorted sensor.
                if (sensorNameToKeyMap.ContainsValue(key)) { selSensorKey = key; }
            }

            string loc;
            if (querystringParms.ContainsKey(LOC)) {
                loc = querystringParms[LOC].ToLower();
                // Any location value other than int or ext, such as "foo", becomes any.
                switch (loc) {
                    case INTERNAL: selSensorLocation = INTERNAL; break;
                    case EXTERNAL: selSensorLocation = EXTERNAL; break;
                    default: selSensorLocation = ANY; break;
                }
            }

            string owlCat;
            if (querystringParms.ContainsKey(OWLCAT)) {
                owlCat = querystringParms[OWLCAT].ToLower();
                // The category is checked without case but stored lowercased. For example,
                // "TripLimit" becomes "triplimit", which the later switch matches exactly.
                if (AreEqual(owlCat, NAME) || AreEqual(owlCat, VALUE) || AreEqual(owlCat, TRIPTYPE) || AreEqual(owlCat, TRIPLIMIT) || AreEqual(owlCat, NOTITYPE)) { selOwlSortCategory = owlCat; }
            }

            string owlOrd;
            if (querystringParms.ContainsKey(OWLORD)) {
                owlOrd = querystringParms[OWLORD].ToLower();
                if (AreEqual(owlOrd, ASCENDING) || AreEqual(owlOrd, DESCENDING)) { selOwlSortOrder = owlOrd; }
            }

            string fentetorCat;
            if (querystringParms.ContainsKey(DIGICAT)) {
                fentetorCat = querystringParms[DIGICAT].ToLower();
                if (AreEqual(fentetorCat, NAME) || AreEqual(fentetorCat, VALUE) || AreEqual(fentetorCat, TRIPTYPE) || AreEqual(fentetorCat, TRIPLIMIT) || AreEqual(fentetorCat, NOTITYPE)) { selFentetorSortCategory = fentetorCat; }
            }

            string fentetorOrd;
            if (querystringParms.ContainsKey(DIGIORD)) {
                fentetorOrd = querystringParms[DIGIORD].ToLower();
                if (AreEqual(fentetorOrd, ASCENDING) || AreEqual(fentetorOrd, DESCENDING)) { selFentetorSortOrder = fentetorOrd; }
            }

            return selSensorKey;
        } // End of HarvestSelection

        /// <summary>
        /// Case-insensitive string equality used for validating the sort parameters.
        /// </summary>
        private static bool AreEqual(string str1, string str2)
        {
            return (String.Compare(str1, str2, true) == 0);
        }

        /// <summary>
        /// Turns an Owl post into queued AlarmUpdate entries, one per posted device_ field. Without
        /// the disable button it parses trip type, limit, notification targets, delay and repeat.
        /// With it, each target list becomes a single Disable entry. postedAlarms is true only if
        /// at least one update was queued on an existing server.
        /// </summary>
        private static string HarvestOwlArguments(Dictionary<string, string> querystringParms, Dictionary<string, string> sensorNameToKeyMap, out bool postedAlarms)
        {
            /* require "updatesection=owl" */
            string alarmError = null;
            postedAlarms = false;
            // updatingAlarmStatus is overwritten for every matched parameter: true for "add" rows
            // and false for numbered ones.
            bool settingNewAlarm = true;
            bool updatingAlarmStatus = true;
            // The presence of the button name in the post is enough; its value is not checked.
            if (querystringParms.ContainsKey(DISABLEBUTTON)) {
                settingNewAlarm = false;
            }

            // retrieve the items in the form
            if (querystringParms.ContainsKey(UPKEY) &&
                sensorNameToKeyMap.ContainsValue(querystringParms[UPKEY]) &&
                querystringParms.ContainsKey(UPTRIPTYPE) &&
                querystringParms.ContainsKey(UPTRIPLIMIT)) {

                // Reached only when upkey is a known sensor key and both trip fields were posted.
                // Otherwise nothing is queued and null is returned, even on the disable path.
                string key = querystringParms[UPKEY];
                // These defaults are what the disable path sends, because it never parses the
                // posted trip fields.
                ClimateXml.LimitType tripType = ClimateXml.LimitType.Low;
                Double tripLimit = -999.0;
                // Notification targets keyed by their own TargetName code. SortedList keeps them
                // in code order when they are copied into the notification object.
                SortedList<int, byte> buzzerList = new SortedList<int, byte>();
                SortedList<int, byte> emailList = new SortedList<int, byte>();
                SortedList<int, byte> snmpTrapList = new SortedList<int, byte>();
                SortedList<int, byte> relayList = new SortedList<int, byte>();

                // -1 marks delay and repeat as unset. It stays -1 when the delay doesn't parse or
                // the repeat text matches no option.
                int remainTrippedFor = -1;
                int repeatEvery = -1;

                if (settingNewAlarm) {
                    try {
                        // The parse ignores case. On failure it only records a message and parsing
                        // continues, so when both trip fields are bad, the trip limit message is
                        // the one returned.
                        tripType = (ClimateXml.LimitType)Enum.Parse(typeof(ClimateXml.LimitType), querystringParms[UPTRIPTYPE], true);
                    }
                    catch { alarmError = "Trip Type value is invalid"; }

                    if (!Double.TryParse(querystringParms[UPTRIPLIMIT], out tripLimit)) {
                        alarmError = "Trip Limit value is invalid";
                    }

                    // Each checked box adds its target code. Unchecked boxes are not posted at
                    // all, so they add nothing.
                    HarvestCheckbox(querystringParms, buzzerList, UPNOTIBUZ1, (byte)ClimateXml.TargetName.Buzzer);

                    HarvestCheckbox(querystringParms, emailList, UPNOTIEM1, (byte)ClimateXml.TargetName.Email1);
                    HarvestCheckbox(querystringParms, emailList, UPNOTIEM2, (byte)ClimateXml.TargetName.Email2);
                    HarvestCheckbox(querystringParms, emailList, UPNOTIEM3, (byte)ClimateXml.TargetName.Email3);
                    HarvestCheckbox(querystringParms, emailList, UPNOTIEM4, (byte)ClimateXml.TargetName.Email4);
                    HarvestCheckbox(querystringParms, emailList, UPNOTIEM5, (byte)ClimateXml.TargetName.Email5);

                    HarvestCheckbox(querystringParms, snmpTrapList, UPNOTITR1, (byte)ClimateXml.TargetName.SNMPTrap1);
                    HarvestCheckbox(querystringParms, snmpTrapList, UPNOTITR2, (byte)ClimateXml.TargetName.SNMPTrap2);

                    HarvestCheckbox(querystringParms, relayList, UPNOTIRL1, (byte)ClimateXml.TargetName.Relay1);
                    HarvestCheckbox(querystringParms, relayList, UPNOTIRL2, (byte)ClimateXml.TargetName.Relay2);
                    HarvestCheckbox(querystringParms, relayList, UPNOTIRL3, (byte)ClimateXml.TargetName.Relay3);
                    HarvestCheckbox(querystringParms, relayList, UPNOTIRL4, (byte)ClimateXml.TargetName.Relay4);
                    HarvestCheckbox(querystringParms, relayList, UPNOTIRL5, (byte)ClimateXml.TargetName.Relay5);
                    HarvestCheckbox(querystringParms, relayList, UPNOTIRL6, (byte)ClimateXml.TargetName.Relay6);

                    string tmpStr = String.Empty;
                    // Delay is read as whole minutes. An empty or non-numeric entry gives -1.
                    tmpStr = querystringParms[DELAY];
                    try { remainTrippedFor = Int32.Parse(tmpStr); }
                    catch { remainTrippedFor = -1; }

                    // Repeat strings must match the option values written in EmitOwlAlarmEntries
                    // exactly. For example, "30min" gives 30 and "No repeat" gives 0.
                    tmpStr = querystringParms[REPEAT];
                    if (tmpStr == "No repeat") { repeatEvery = 0; }
                    else if (tmpStr == "10min") { repeatEvery = 10; }
                    else if (tmpStr == "30min") { repeatEvery = 30; }
                    else if (tmpStr == "60min") { repeatEvery = 60; }
                }
                else {
                    // On the disable path every target list holds one entry under key -1 with the
                    // Disable code. The trip type and limit keep the defaults above.
                    buzzerList.Clear(); buzzerList.Add(-1, (byte)ClimateXml.TargetName.Disable);
                    emailList.Clear(); emailList.Add(-1, (byte)ClimateXml.TargetName.Disable);
                    snmpTrapList.Clear(); snmpTrapList.Add(-1, (byte)ClimateXml.TargetName.Disable);
                    relayList.Clear(); relayList.Add(-1, (byte)ClimateXml.TargetName.Disable);
                }

                // Any parse error stops the update, so nothing is queued and the message is shown
                // in the form.
                if (String.IsNullOrEmpty(alarmError)) {
                    // Create an alarm Notification
                    ClimateXml.AlarmNotificationType alarmNotificationType = new ClimateXml.AlarmNotificationType();

                    // A single notification object is built and shared by every AlarmEntity queued
                    // in this post.
                    foreach (KeyValuePair<int, byte> p in buzzerList) {
                        alarmNotificationType.BuzzerList.Add(p.Key, p.Value);
                    }

                    foreach (KeyValuePair<int, byte> p in emailList) {
                        alarmNotificationType.EmailList.Add(p.Key, p.Value);
                    }

                    foreach (KeyValuePair<int, byte> p in snmpTrapList) {
                        alarmNotificationType.SnmpTrapList.Add(p.Key, p.Value);
                    }

                    foreach (KeyValuePair<int, byte> p in relayList) {
                        alarmNotificationType.RelayList.Add(p.Key, p.Value);
                    }

                    alarmNotificationType.remainTrippedFor = remainTrippedFor;
                    alarmNotificationType.repeatEvery = repeatEvery;


                    // iterate through the set of query parameters
                    foreach (string queryParm in querystringParms.Keys) {
                        // see if we've found a sensor parameter
                        Match m = Regex.Match(queryParm, @"^device_(\d+)_([0-9a-f]{16})_(\d+)_([0-9ad]+)$");
                        // Matches field names of the form device_<serverId>_<16 hex device
                        // id>_<sensor index>_<alarm number or add>, for example
                        // device_3_<id>_2_add. Other parameters are ignored.
                        if (m.Success) {
                            // found one.  Get the server instance
                            int serverId = Int32.Parse(m.Groups[1].Value);
                            // An unknown server id yields null, and that field queues nothing.
                            ClimateAddr serverInstance = ClimateAddr.GetById(serverId);

                            // get the device ID
                            string devId = m.Groups[2].Value;

                            // get the index of the sensor within the device
                            int sensorIndex = Int32.Parse(m.Groups[3].Value);

                            int alarmNumber;
                            // For "add", waits for pending updates on that server to finish, then
                            // picks a free alarm number from the server's latest snapshot.
                            if (String.Compare(m.Groups[4].Value, "add", true) == 0) {
                                // find a number that's not in use
                                updatingAlarmStatus = true;
                                if (serverInstance != null) {
                                    serverInstance.AlarmUpdate.WaitForUpdateToFinish(120);
                                    alarmNumber = FindEmptyAlarmNumber(serverInstance.Xml.LastSnapshot);
                                }
                                else {
                                    alarmNumber = -1;
                                }
                            }
                            else {
                                // For an existing alarm, the number in the field name is reused
                                // and the update changes that alarm instead of adding one.
                                alarmNumber = Int32.Parse(m.Groups[4].Value);
                                updatingAlarmStatus = false;
                            }

                            if (serverInstance != null) {
                                // Every queued alarm starts in the Clear state and carries the
                                // shared notification object.
                                ClimateXml.AlarmEntity a = new ClimateXml.AlarmEntity(alarmNumber, devId, String.Empty,
                                    tripType, tripLimit, ClimateXml.AlarmState.Clear, alarmNotificationType, null);
                                // Queues the change on the server's update queue. postedAlarms
                                // then makes the emitted form redirect.
                                serverInstance.AlarmUpdate.QueueUpdate(devId, key, sensorIndex, a, updatingAlarmStatus);
                                postedAlarms = true;
                            }
                        }
                        // Runs on every parameter scanned, so the timestamp ends at the time of
                        // the last one and starts the ten-second wait notice.
                        owl_alarm_update_dt = System.DateTime.UtcNow;
                    } // End of foreach(string queryParm)
                } // End of if (String.IsNullOrEmpty(alarmError))
            }

            return alarmError;
        } // End of HarvestOwlArguments

        /// <summary>
        /// Returns the smallest non-negative alarm number not used by any sensor on the server.
        /// With n distinct used numbers, some value in 0..n must be free. For example, used {0,1,3}
        /// returns 2 and used {0,1,2} returns 3. The chosen number is also added as a placeholder
        /// alarm on the last sensor, so a later call on the same snapshot treats it as used.
        /// </summary>
        private static int FindEmptyAlarmNumber(ClimateXml.ServerSnapshot serverSnapshot)
        {
            SortedList<int, byte> usedAlarmNumbers = new SortedList<int, byte>(50);
            ClimateXml.SensorSnapshot configurableSensor = null;

            foreach (KeyValuePair<string, ClimateXml.DeviceSnapshot> device in serverSnapshot.Devices) {
                foreach (KeyValuePair<string, ClimateXml.SensorSnapshot> sensor in device.Value.Sensors) {
                    foreach (ClimateXml.AlarmEntity a in sensor.Value.Alarms) {
                        // SortedList.Add is keyed by alarm number, so every number must appear
                        // only once across the server's sensors.
                        usedAlarmNumbers.Add(a.AlarmNumber, 0);
                    }
                    // After the loops this holds the last sensor of the last device. It stays null
                    // only when the server has no sensors at all.
                    configurableSensor = sensor.Value;  // last configurable sensor in server
                }
            }

            for (int i = 0; i <= usedAlarmNumbers.Count; ++i) {
                if (!usedAlarmNumbers.ContainsKey(i)) {
                    if (configurableSensor != null) {   // The unused alarm number has to "exist" on the server before the update.
                        configurableSensor.Alarms.Add(new ClimateXml.AlarmEntity(i, String.Empty, String.Empty,  ClimateXml.LimitType.Low, 0, ClimateXml.AlarmState.Clear, new ClimateXml.AlarmNotificationType(), null));
                    }
                    return i;
                }
            }

            // Reached only if every number from 0 to Count is already taken.
            return -1;
        } // End of FindEmptyAlarmNumber

        /// <summary>
        /// Adds the target code when the checkbox was posted with the value "on", compared without
        /// case. The code serves as both key and value.
        /// </summary>
        private static void HarvestCheckbox(Dictionary<string, string> querystringParms, SortedList<int, byte> updateList, string checkboxName, byte valueToAdd)
        {
            if (querystringParms.ContainsKey(checkboxName) && (String.Compare(querystringParms[checkboxName], "on", true) == 0)) {
                updateList.Add(valueToAdd, valueToAdd);
            }
        }

        /// <summary>
        /// Turns a Fentetor post into queued updates. Unlike the Owl path it has no disable mode
        /// and uses no alarm numbers, and it also requires the notification select. All matched
        /// sensors get the same trip type, limit and notification set.
        /// </summary>
        private static string HarvestFentetorArguments(Dictionary<string, string> querystringParms, Dictionary<string, string> sensorNameToKeyMap, out bool postedAlarms)
        {
            /* require "updatesection=fentetor" */
            string alarmError = null;
            postedAlarms = false;
            if (querystringParms.ContainsKey(UPKEY) &&
                sensorNameToKeyMap.ContainsValue(querystringParms[UPKEY]) &&
                querystringParms.ContainsKey(UPTRIPTYPE) &&
                querystringParms.ContainsKey(UPTRIPLIMIT) &&
                querystringParms.ContainsKey(UPDIGINOTI)) {

                string key = querystringParms[UPKEY];
                ClimateXml.LimitType tripType = ClimateXml.LimitType.Low;

                try {
                    // As on the Owl path, a failed parse only records a message, and a later
                    // failure overwrites it.
                    tripType = (ClimateXml.LimitType)Enum.Parse(typeof(ClimateXml.LimitType), querystringParms[UPTRIPTYPE], true);
                }
                catch { alarmError = "Trip Type value is invalid"; }

                double tripLimit;
                if (!Double.TryParse(querystringParms[UPTRIPLIMIT], out tripLimit)) {
                    alarmError = "Trip Limit value is invalid";
                }

                // Create an alarm Notification (note: [0] is current device. Passed in XML always be zero for Fentetor Update)
                ClimateXml.AlarmNotificationType alarmNotificationType = new ClimateXml.AlarmNotificationType();
                // -1 is treated as an invalid notification choice.
                int fentetorNoti = Util.TryParseInt(querystringParms[UPDIGINOTI], -1);
                if (fentetorNoti == -1) { alarmError = "Notification value is invalid"; }
                else {
                    // TempNoti = Buzzer + SNMP + EMAIL = 4 + 2 + 1
                    if (fentetorNoti >= 4) {
                        alarmNotificationType.BuzzerList.Add(0, 0);
                        fentetorNoti -= 4;
                    }
                    if (fentetorNoti >= 2) {
                        alarmNotificationType.SnmpTrapList.Add(0, 0);
                        fentetorNoti -= 2;
                    }
                    if (fentetorNoti >= 1) {
                        alarmNotificationType.EmailList.Add(0, 0);
                    }
                }

                if (String.IsNullOrEmpty(alarmError)) {
                    // iterate through the set of query parameters
                    foreach (string queryParm in querystringParms.Keys) {
                        // see if we've found a sensor parameter
                        Match m = Regex.Match(queryParm, @"^device_(\d+)_([0-9a-fm]{16})_(\d+)$");
                        // Matches device_<serverId>_<16 chars of hex digits or m>_<sensor index>.
                        // There is no alarm number part, so each update is queued with alarm
                        // number -1 and a false final argument.
                        if (m.Success) {
                            // found one.  Get the server instance
                            int serverId = Int32.Parse(m.Groups[1].Value);
                            ClimateAddr serverInstance = ClimateAddr.GetById(serverId);

                            // get the device ID
                            string devId = m.Groups[2].Value;

                            // get the index of the sensor within the device
                            int sensorIndex = Int32.Parse(m.Groups[3].Value);

                            if (serverInstance != null) {
                                ClimateXml.AlarmEntity a = new ClimateXml.AlarmEntity(-1, devId, String.Empty,
                                    tripType, tripLimit, ClimateXml.AlarmState.Clear, alarmNotificationType, null);
                                serverInstance.AlarmUpdate.QueueUpdate(devId, key, sensorIndex, a, false);
                                postedAlarms = true;
                            }
                        }
                    } // End of foreach(string queryParm)

                    // Set once after the scan, even when no field matched a known server.
                    fentetor_alarm_update_dt = System.DateTime.UtcNow;
                }
            }

            return alarmError;
        } // End of HarvestFentetorArguments

        /// <summary>
        /// Collects one row per alarm of the selected sensor key on every Owl server, after
        /// applying the location filter. It sorts the rows, then writes the table, the disable
        /// button, the add/modify panel and hidden fields that keep every selection across the
        /// post. Nothing is written when no rows match, and the form number then stays unchanged.
        /// </summary>
        private static void EmitOwlAlarmEntries(StreamWriter body, Dictionary<string, string> querystringParms,
            List<string> sensorNames, Dictionary<string, string> sensorNameToKeyMap, string selSensorKey,
            List<ClimateXml.ServerSnapshot> snapshots, string selSensorLocation,
            string selOwlSortCategory, string selOwlSortOrder, string selFentetorSortCategory, string selFentetorSortOrder,
            bool postedAlarms, string alarmSettingErrMsg, ref int alarmIndex, ref int formNumber)
        {
            // WriteResponse calls this only when sensorNames is non-empty, so index 0 exists.
            if (selSensorKey == null) { selSensorKey = sensorNameToKeyMap[sensorNames[0]]; }

            List<AlarmEntryBase> alarmEntries = new List<AlarmEntryBase>();
            foreach (ClimateXml.ServerSnapshot snapshot in snapshots) {
                if (snapshot.ServerType == ClimateXml.ServerTypeEnum.Owl) {
                    foreach (ClimateXml.DeviceSnapshot device in snapshot.Devices.Values) {
                        foreach (ClimateXml.SensorSnapshot sensor in device.Sensors.Values) {
                            if (String.Compare(sensor.Name, selSensorKey, true) == 0) {
                                // Inside the switch, continue skips to the next sensor. Internal
                                // keeps devices whose name equals the server host without case,
                                // external keeps all others, and any filters nothing.
                                switch (selSensorLocation) {
                                    case INTERNAL: if (!(device.Name.ToLower() == device.ParentServer.Host.ToLower())) { continue; } break;
                                    case EXTERNAL: if (  device.Name.ToLower() == device.ParentServer.Host.ToLower())  { continue; } break;
                                }

                                // Accessing sourceAddress.  because it also is used in the AlarmUpdate and its property is a private and can only be read-only.
                                ClimateAlarmUpdate aUpdate = sensor.ParentDevice.ParentServer.SourceAddress.AlarmUpdate;

                                // A sensor with no alarms still gets one row, with alarm number -1
                                // and no notification, so alarms can be added to it.
                                if (sensor.Alarms.Count == 0) {
                                    alarmEntries.Add(new AlarmEntryOwl(sensor,
                                        false, ClimateXml.LimitType.Low, 0, null, true, -1));
                                }
                                else {
                                    foreach (ClimateXml.AlarmEntity alarm in sensor.Alarms) {
                                        // find the appropriate update
                                        AlarmUpdate a = aUpdate.FindOwlUpdate(sensor.ParentDevice.DeviceId, sensor.Name, sensor.Index, alarm.LimitType, alarm.AlarmNumber);
                                        if (a == null) {
                                            alarmEntries.Add(new AlarmEntryOwl(sensor,
                                                false, alarm.LimitType, alarm.Limit, alarm.NotificationType, false, alarm.AlarmNumber));
                                        } else {
                                            alarmEntries.Add(new AlarmEntryOwl(sensor,
                                                true, a.AlarmToUpdate.LimitType, a.AlarmToUpdate.Limit, a.AlarmToUpdate.NotificationType, false, alarm.AlarmNumber));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (alarmEntries.Count != 0) {
                // emit the form
                body.WriteLine("<form action='/alarms' enctype='application/x-www-form-urlencoded' method='post'>");
                // Tells HarvestOwlArguments which sensor key the posted rows belong to.
                body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", UPKEY, selSensorKey);
                {
                    // sort the alarm entries
                    if (selOwlSortOrder == ASCENDING) {
                        switch (selOwlSortCategory) {
                            case NAME: alarmEntries.Sort(new AlarmEntrySensorNameComparer()); break;
                            case VALUE: alarmEntries.Sort(new AlarmEntryCurrentValueComparer()); break;
                            case TRIPTYPE: alarmEntries.Sort(new AlarmEntryTripTypeComparer()); break;
                            case TRIPLIMIT: alarmEntries.Sort(new AlarmEntryTripLimitComparer()); break;
                            default: alarmEntries.Sort(new AlarmEntryNotiTypeComparer()); break;
                        }
                    }
                    else {
                        switch (selOwlSortCategory) {
                            case NAME: alarmEntries.Sort(new AlarmEntrySensorNameReverseComparer()); break;
                            case VALUE: alarmEntries.Sort(new AlarmEntryCurrentValueReverseComparer()); break;
                            case TRIPTYPE: alarmEntries.Sort(new AlarmEntryTripTypeReverseComparer()); break;
                            case TRIPLIMIT: alarmEntries.Sort(new AlarmEntryTripLimitReverseComparer()); break;
                            default: alarmEntries.Sort(new AlarmEntryNotiTypeReverseComparer()); break;
                        }
                    }

                    // build the table
                    string nSort = ASCENDING, oSort = ASCENDING, tySort = ASCENDING, tlSort = ASCENDING, ntSort = ASCENDING;
                    switch (selOwlSortCategory) {
                        case NAME: nSort = (selOwlSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                        case VALUE: oSort = (selOwlSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                        case TRIPTYPE: tySort = (selOwlSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                        case TRIPLIMIT: tlSort = (selOwlSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                        default: ntSort = (selOwlSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                    }

                    body.WriteLine("<br>");
                    body.WriteLine("<span>Select:&nbsp;</span>");
                    // formNumber is this form's index in document.forms, which the script uses to
                    // find its checkboxes.
                    body.WriteLine("<span style='cursor: pointer; cursor: hand; color: #00e;' onclick=\"highlight_all_entries(0, {0})\">None,</span>", formNumber);
                    body.WriteLine("<span style='cursor: pointer; cursor: hand; color: #00e;' onclick=\"highlight_all_entries(1, {0})\">All,</span>", formNumber);
                    body.WriteLine("<span style='cursor: pointer; cursor: hand; color: #00e;' onclick=\"highlight_all_entries(2, {0})\">Invert</span>", formNumber);
                    body.WriteLine("<table class='alarmMain' cellpadding=0 cellspacing=0>");
                    body.WriteLine("<tr><th style='text-align: center;'><br />&nbsp;</th>");
                    // Shared part of every header link: key, location, the Fentetor sort pair and
                    // updatesection=owl. Each link then appends its own Owl sort pair.
                    string linkQuery = string.Format("{0}={1}&{2}={3}&{4}={5}&{6}={7}&{8}={9}", KEY, Util.UrlEncode(selSensorKey), LOC, selSensorLocation, DIGICAT, selFentetorSortCategory, DIGIORD, selFentetorSortOrder, UPDATESECTION, OWL);
                    // After a successful post, a script redirect and a zero-second meta refresh
                    // both reload the page as a GET of the same view.
                    if (postedAlarms) {
                        body.WriteLine("<script>document.location = \"/alarms?{0}&{1}={2}&{3}={4}\";</script>", linkQuery, OWLCAT, selOwlSortCategory, OWLORD, selOwlSortOrder);
                        body.WriteLine("<META HTTP-EQUIV=\"Refresh\" CONTENT=\"0;URL=/alarms?{0}&{1}={2}&{3}={4}\">", linkQuery, OWLCAT, selOwlSortCategory, OWLORD, selOwlSortOrder);
                    }
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>{0}<a href='/alarms?{1}&{2}={3}&{4}={5}'>Sensor</a>{6}</th>",
                        selOwlSortCategory == NAME ? "[ " : String.Empty, linkQuery, OWLCAT, NAME, OWLORD, nSort, selOwlSortCategory == NAME ? " ]" : String.Empty);
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>{0}<a href='/alarms?{1}&{2}={3}&{4}={5}'>Current Value</a>{6}</th>",
                        selOwlSortCategory == VALUE ? "[ " : String.Empty, linkQuery, OWLCAT, VALUE, OWLORD, oSort, selOwlSortCategory == VALUE ? " ]" : String.Empty);
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>{0}<a href='/alarms?{1}&{2}={3}&{4}={5}'>Trip Type</a>{6}</th>",
                        selOwlSortCategory == TRIPTYPE ? "[ " : String.Empty, linkQuery, OWLCAT, TRIPTYPE, OWLORD, tySort, selOwlSortCategory == TRIPTYPE ? " ]" : String.Empty);
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>{0}<a href='alarms?{1}&{2}={3}&{4}={5}'>Trip Limit</a>{6}</th>",
                        selOwlSortCategory == TRIPLIMIT ? "[ " : String.Empty, linkQuery, OWLCAT, TRIPLIMIT, OWLORD, tlSort, selOwlSortCategory == TRIPLIMIT ? " ]" : String.Empty);
                    body.WriteLine("<th nowrap='nowrap' colspan='5' style='text-align: center;'>{0}<a href='/alarms?{1}&{2}={3}&{4}={5}'>Notifications</a>{6}<br/></th>",
                        selOwlSortCategory == NOTITYPE ? "[ " : String.Empty, linkQuery, OWLCAT, NOTITYPE, OWLORD, ntSort, selOwlSortCategory == NOTITYPE ? " ]" : String.Empty);
                    body.WriteLine("</tr>");

                    body.WriteLine("<tr>");
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>Add<br />Alarm</th>");
                    body.WriteLine("<th nowrap='nowrap' colspan='1' style='text-align: center;'>&nbsp;</th>");
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>Modify/<br/>Disable<br/>Alarm</th>");
                    body.WriteLine("<th nowrap='nowrap' colspan='2' style='text-align: center;'>&nbsp;</th>");
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>Buzzer</th>");
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>Email</th>");
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>SNMP</th>");
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>Remain<br/>Tripped<br/>For*</th>");
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>Repeat<br/>Every*</th>");
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>Relay*</th>");
                    body.WriteLine("</tr>");

                    // emit table rows
                    AlarmEntryOwl.EmitHTML(alarmEntries, body, selSensorKey, ref alarmIndex, formNumber);

                    // emit the alarm set line
                    body.WriteLine("<tr>");
                    // Posting through this button sends DISABLEBUTTON, which puts the harvest on
                    // the disable path. It is disabled under the same lock mode and Realm
                    // conditions that block updates.
                    body.WriteLine("<td class='alarmMain' colspan='10'><input {0} type=submit value='Disable Selected\nAlarm(s)' name='{1}' onclick=''/></td>",
                        (Util.LockMode || querystringParms["Realm"].Equals("2")? "disabled" : ""), DISABLEBUTTON);
                    body.WriteLine("</tr>");
                    
                    body.WriteLine("<tr>");
                    body.WriteLine("<td colspan='10'>");

                    body.WriteLine("<table class='alarmSet' align=center>");
                    // A parse error from this request's harvest is shown above the panel.
                    if (alarmSettingErrMsg != null) {
                        body.WriteLine("<tr><td colspan='5' class='NoticeMsg' style='text-align: center;'>{0}</td></tr>", alarmSettingErrMsg);
                    }
                    // Shows the wait notice for ten seconds after the last Owl update from any
                    // request.
                    DateTime now = System.DateTime.UtcNow;
                    TimeSpan ts = now.Subtract(owl_alarm_update_dt);
                    if(ts.TotalSeconds <= 10.0)
                    {
                        body.WriteLine("<tr><td colspan=5 class='NoticeMsg' style='text-align: center;'>{0}</td></tr>", WaitMsg);
                    }
                    body.WriteLine("<tr>");
                    body.WriteLine("<td style='text-align:center; font-weight:bold;'>Trip Type</td>");
                    body.WriteLine("<td style='text-align:center; font-weight:bold;'>Trip Limit</td>");
                    body.WriteLine("<td colspan='5' style='text-align:center; font-weight:bold;'>Notifications</td>");
                    body.WriteLine("</tr>");

                    body.WriteLine("<tr>");
                    body.WriteLine("<td colspan='2'>&nbsp;</td>");
                    body.WriteLine("<td style='text-align:center; '>Buzzer</td>");
                    body.WriteLine("<td style='text-align:center; '>Email</td>");
                    body.WriteLine("<td style='text-align:center; '>SNMP</td>");
                    body.WriteLine("<td style='text-align:center; '>Remain<br/>Tripped<br/>For*</td>");
                    body.WriteLine("<td style='text-align:center; '>Repeat<br/>Every*</td>");
                    body.WriteLine("<td style='text-align:center; '>Relay*</td>");
                    body.WriteLine("</tr>");

                    body.WriteLine("<tr>");
                    // Option values are the enum names, which Enum.Parse reads back ignoring case.
                    // Low is preselected.
                    body.WriteLine("<td style='text-align:center; padding: 5px 5px 5px 5px;'><select name='{0}'/>", UPTRIPTYPE);
                    body.WriteLine("<option value='{0}' selected >{0}</option>", ClimateXml.LimitType.Low);
                    body.WriteLine("<option value='{0}'>{0}</option>", ClimateXml.LimitType.High);
                    body.WriteLine("</select></td>");
                    // A blank limit fails Double.TryParse and returns the trip limit error, except
                    // on the disable path, which doesn't read it.
                    body.WriteLine("<td style='text-align:center; padding: 5px 5px 5px 5px;'><input size='4' type='text' name='{0}'/></td>", UPTRIPLIMIT);
                    body.WriteLine("<td class='alarmMain' style='border-bottom:0px'><input id='{0}' type='checkbox' name='{0}'/></td>", UPNOTIBUZ1);
                    body.WriteLine("<td class='alarmMain' style='border-bottom:0px'><input id='{0}' type='checkbox' name='{0}'/><input id='{1}' type='checkbox' name='{1}'/><input id='{2}' type='checkbox' name='{2}'/><input id='{3}' type='checkbox' name='{3}'/><input id='{4}' type='checkbox' name='{4}'/></td>", UPNOTIEM1, UPNOTIEM2, UPNOTIEM3, UPNOTIEM4, UPNOTIEM5);
                    body.WriteLine("<td class='alarmMain' style='border-bottom:0px'><input id='{0}' type='checkbox' name='{0}'/><input id='{1}' type='checkbox' name='{1}'/></td>", UPNOTITR1, UPNOTITR2);
                    // The delay is posted as minutes and read with Int32.Parse.
                    body.WriteLine("<td style='text-align:center; padding: 5px 5px 5px 5px;'><input size='2' type='text' name='{0}'/>&nbsp;min</td>", DELAY);
                    body.WriteLine("<td style='text-align:center; padding: 5px 5px 5px 5px;'><select name='{0}'/>", REPEAT);
                    body.WriteLine("<option value='{0}' selected >{0}</option>", "No repeat");
                    body.WriteLine("<option value='{0}'>{0}</option>", "10min");
                    body.WriteLine("<option value='{0}'>{0}</option>", "30min");
                    body.WriteLine("<option value='{0}'>{0}</option>", "60min");
                    body.WriteLine("</select></td>");
                    body.WriteLine("<td class='alarmMain' style='border-bottom:0px'><input id='{0}' type='checkbox' name='{0}'/><input id='{1}' type='checkbox' name='{1}'/><input id='{2}' type='checkbox' name='{2}'/><input id='{3}' type='checkbox' name='{3}'/><input id='{4}' type='checkbox' name='{4}'/><input id='{5}' type='checkbox' name='{5}'/></td>", UPNOTIRL1, UPNOTIRL2, UPNOTIRL3, UPNOTIRL4, UPNOTIRL5, UPNOTIRL6);
                    body.WriteLine("</tr>");

                    body.WriteLine("<tr><td colspan='7' style='text-align: center;'><input {0} type=submit name='{1}' value='Add/Modify Selected Alarm(s)' onclick=''/></td></tr>", 
                        (Util.LockMode || querystringParms["Realm"].Equals("2")? "disabled" : ""), ADDBUTTON);
                    body.WriteLine("</table>");
                    body.WriteLine("</td>");
                    body.WriteLine("</tr>");

                    body.WriteLine("</table>");
                    // Hidden fields carry the filter and both sort pairs through the post.
                    // updatesection=owl sends the post to HarvestOwlArguments.
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", KEY, selSensorKey);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", LOC, selSensorLocation);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", OWLCAT, selOwlSortCategory);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", OWLORD, selOwlSortOrder);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", DIGICAT, selFentetorSortCategory);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", DIGIORD, selFentetorSortOrder);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}'/>", UPDATESECTION, OWL);
                    body.WriteLine("</form>");
                    // The footnote product label depends on Util.ProductCompanyShortName.
                    body.WriteLine("* Only available on {0} products with firmware 3.4.0 or newer. Relay is only effective on relay units.", (Util.ProductCompanyShortName == "Zalbezo" ? "Zalbezo R-Series v3" : "Series II") );
                    // Incremented only after a form is written, so the next form's script index
                    // stays correct.
                    formNumber++;
                }
            }

        } // End of EmitOwlAlarmEntries


        /// <summary>
        /// Works like the Owl emitter, with these differences. Sensors match through
        /// Util.FentetorSensorNameMatches using the server's console id. Temperature keys must
        /// match the server's unit. Sensors without alarms produce no row. Whether contributing
        /// servers are Em devices decides the trip labels and which notification choices are
        /// offered.
        /// </summary>
        private static void EmitFentetorAlarmEntries(StreamWriter body, Dictionary<string, string> querystringParms,
            List<string> sensorNames, Dictionary<string, string> sensorNameToKeyMap, string selSensorKey,
            List<ClimateXml.ServerSnapshot> snapshots, string selSensorLocation,
            string selFentetorSortCategory, string selFentetorSortOrder, string selOwlSortCategory, string selOwlSortOrder,
            bool postedAlarms, string alarmSettingErrMsg, ref int alarmIndex, ref int formNumber)
        {
            if (selSensorKey == null) { selSensorKey = sensorNameToKeyMap[sensorNames[0]]; }

            List<AlarmEntryBase> alarmEntries = new List<AlarmEntryBase>();
            // allowWarn is set when any contributing server is an Em device and allowTrip when any
            // is not, so both can be true.
            bool allowTrip = false, allowWarn = false;

            foreach (ClimateXml.ServerSnapshot snapshot in snapshots)
            {
                if (snapshot.ServerType == ClimateXml.ServerTypeEnum.Fentetor)
                {
                    foreach (KeyValuePair<string, ClimateXml.DeviceSnapshot> device in snapshot.Devices)
                    {
                        foreach (ClimateXml.SensorSnapshot sensor in device.Value.Sensors.Values)
                        {
                            if (Util.FentetorSensorNameMatches(selSensorKey, sensor.Name, snapshot.ConsoleID))
                            {
                                // A key starting with "temp" is kept only when the rest of it
                                // equals the server's TemperatureUnit without case. For example,
                                // "tempf" is kept only on servers whose unit lowercases to "f".
                                if (selSensorKey.ToLower().StartsWith("temp") && (selSensorKey.ToLower().Substring(4) != snapshot.TemperatureUnit.ToLower()))
                                {
                                    continue;
                                }
                                if (selSensorLocation == INTERNAL)
                                {
                                    if (device.Value.Name.ToLower() != device.Value.ParentServer.Host.ToLower())
                                    {
                                        continue;
                                    }
                                }
                                else if (selSensorLocation == EXTERNAL)
                                {
                                    if (device.Value.Name.ToLower() == device.Value.ParentServer.Host.ToLower())
                                    {
                                        continue;
                                    }
                                }

                                // Accessing sourceAddress.  because it also is used in the AlarmUpdate and its property is a private and can only be read-only.
                                ClimateAlarmUpdate aUpdate = sensor.ParentDevice.ParentServer.SourceAddress.AlarmUpdate;

                                // Every alarm on a matched sensor becomes a row. A matched sensor
                                // with no alarms adds nothing, so it leaves the flags unchanged.
                                foreach (ClimateXml.AlarmEntity alarm in sensor.Alarms)
                                {
                                    // Pending Fentetor updates are matched by limit type, not by
                                    // alarm number.
                                    AlarmUpdate a = aUpdate.FindFentetorUpdate(sensor.ParentDevice.DeviceId, sensor.Name, sensor.Index, alarm.LimitType);
                                    if (a == null)
                                    {
                                        alarmEntries.Add(new AlarmEntryFentetor(sensor,
                                            false, alarm.LimitType, alarm.Limit, alarm.NotificationType));
                                    }
                                    else
                                    {
                                        alarmEntries.Add(new AlarmEntryFentetor(sensor,
                                            true, a.AlarmToUpdate.LimitType, a.AlarmToUpdate.Limit, a.AlarmToUpdate.NotificationType));
                                    }

                                    if (Util.IsEmDevice(snapshot))
                                    {
                                        allowWarn = true;
                                    }
                                    else
                                    {
                                        allowTrip = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (alarmEntries.Count != 0)
            {
                // emit the form
                body.WriteLine("<form action='/alarms' enctype='application/x-www-form-urlencoded' method='post'>");
                // Tells HarvestFentetorArguments which sensor key applies to the posted rows.
                body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", UPKEY, selSensorKey);
                {
                    // sort the alarm entries
                    if (selFentetorSortOrder == ASCENDING)
                    {
                        switch (selFentetorSortCategory)
                        {
                            case NAME: alarmEntries.Sort(new AlarmEntrySensorNameComparer()); break;
                            case VALUE: alarmEntries.Sort(new AlarmEntryCurrentValueComparer()); break;
                            case TRIPTYPE: alarmEntries.Sort(new AlarmEntryTripTypeComparer()); break;
                            case TRIPLIMIT: alarmEntries.Sort(new AlarmEntryTripLimitComparer()); break;
                            default: alarmEntries.Sort(new AlarmEntryNotiTypeComparer()); break;
                        }
                    }
                    else
                    {
                        switch (selFentetorSortCategory)
                        {
                            case NAME: alarmEntries.Sort(new AlarmEntrySensorNameReverseComparer()); break;
                            case VALUE: alarmEntries.Sort(new AlarmEntryCurrentValueReverseComparer()); break;
                            case TRIPTYPE: alarmEntries.Sort(new AlarmEntryTripTypeReverseComparer()); break;
                            case TRIPLIMIT: alarmEntries.Sort(new AlarmEntryTripLimitReverseComparer()); break;
                            default: alarmEntries.Sort(new AlarmEntryNotiTypeReverseComparer()); break;
                        }
                    }

                    // build the table
                    string nSort = ASCENDING, oSort = ASCENDING, tySort = ASCENDING, tlSort = ASCENDING, ntSort = ASCENDING;
                    // As in the Owl table, only the active header links to the opposite order.
                    switch (selFentetorSortCategory)
                    {
                        case NAME: nSort = (selFentetorSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                        case VALUE: oSort = (selFentetorSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                        case TRIPTYPE: tySort = (selFentetorSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                        case TRIPLIMIT: tlSort = (selFentetorSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                        default: ntSort = (selFentetorSortOrder == ASCENDING ? DESCENDING : ASCENDING); break;
                    }

                    body.WriteLine("<br>");
                    body.WriteLine("<span>Select:&nbsp;</span>");
                    body.WriteLine("<span style='cursor: pointer; cursor: hand; color: #00e;' onclick=\"highlight_all_entries(0, {0})\">None,</span>", formNumber);
                    body.WriteLine("<span style='cursor: pointer; cursor: hand; color: #00e;' onclick=\"highlight_all_entries(1, {0})\">All,</span>", formNumber);
                    body.WriteLine("<span style='cursor: pointer; cursor: hand; color: #00e;' onclick=\"highlight_all_entries(2, {0})\">Invert</span>", formNumber);
                    body.WriteLine("<table class='alarmMain' cellpadding=0 cellspacing=0>");
                    body.WriteLine("<tr><th style='text-align: center;'>&nbsp;</th>");
                    // Carries the Owl sort pair and updatesection=fentetor. Each link adds the
                    // Fentetor sort pair.
                    string linkQuery = string.Format("{0}={1}&{2}={3}&{4}={5}&{6}={7}&{8}={9}", KEY, Util.UrlEncode(selSensorKey), LOC, selSensorLocation, OWLCAT, selOwlSortCategory, OWLORD, selOwlSortOrder, UPDATESECTION, FENTETOR);
                    // A successful post reloads this view as a GET, as the Owl form does.
                    if (postedAlarms)
                    {
                        body.WriteLine("<script>document.location = \"/alarms?{0}&{1}={2}&{3}={4}\";</script>", linkQuery, DIGICAT, selFentetorSortCategory, DIGIORD, selFentetorSortOrder);
                        body.WriteLine("<META HTTP-EQUIV=\"Refresh\" CONTENT=\"0;URL=/alarms?{0}&{1}={2}&{3}={4}\">", linkQuery, DIGICAT, selFentetorSortCategory, DIGIORD, selFentetorSortOrder);
                    }
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>{0}<a href='/alarms?{1}&{2}={3}&{4}={5}'>Sensor</a>{6}</th>",
                        selFentetorSortCategory == NAME ? "[ " : String.Empty, linkQuery, DIGICAT, NAME, DIGIORD, nSort, selFentetorSortCategory == NAME ? " ]" : String.Empty);
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>{0}<a href='/alarms?{1}&{2}={3}&{4}={5}'>Current Value</a>{6}</th>",
                        selFentetorSortCategory == VALUE ? "[ " : String.Empty, linkQuery, DIGICAT, VALUE, DIGIORD, oSort, selFentetorSortCategory == VALUE ? " ]" : String.Empty);
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>{0}<a href='/alarms?{1}&{2}={3}&{4}={5}'>Trip Type</a>{6}</th>",
                        selFentetorSortCategory == TRIPTYPE ? "[ " : String.Empty, linkQuery, DIGICAT, TRIPTYPE, DIGIORD, tySort, selFentetorSortCategory == TRIPTYPE ? " ]" : String.Empty);
                    body.WriteLine("<th nowrap='nowrap' style='text-align: center;'>{0}<a href='alarms?{1}&{2}={3}&{4}={5}'>Trip Limit</a>{6}</th>",
                        selFentetorSortCategory == TRIPLIMIT ? "[ " : String.Empty, linkQuery, DIGICAT, TRIPLIMIT, DIGIORD, tlSort, selFentetorSortCategory == TRIPLIMIT ? " ]" : String.Empty);
                    body.WriteLine("<th nowrap='nowrap' colspan='3' style='text-align: center;'>{0}<a href='/alarms?{1}&{2}={3}&{4}={5}'>Notifications</a>{6}<br/></th>",
                        selFentetorSortCategory == NOTITYPE ? "[ " : String.Empty, linkQuery, DIGICAT, NOTITYPE, DIGIORD, ntSort, selFentetorSortCategory == NOTITYPE ? " ]" : String.Empty);
                    body.WriteLine("</tr>");

                    // emit table rows
                    AlarmEntryFentetor.EmitHTML(alarmEntries, body, selSensorKey, ref alarmIndex, formNumber);

                    body.WriteLine("<br>");
                    body.WriteLine("<tr>");
                    body.WriteLine("<td colspan='8'>");
                    body.WriteLine("<table class='alarmSet' align=center>");
                    if (alarmSettingErrMsg != null)
                    {
                        body.WriteLine("<tr><td colspan=3 class='NoticeMsg' style='text-align: center;'>{0}</td></tr>", alarmSettingErrMsg);
                    }
                    DateTime now = System.DateTime.UtcNow;
                    TimeSpan ts = now.Subtract(fentetor_alarm_update_dt);
                    // Shows the wait notice for ten seconds after the last Fentetor update from
                    // any request.
                    if (ts.TotalSeconds <= 10.0)
                    {
                        body.WriteLine("<tr><td colspan=3 class='NoticeMsg' style='text-align: center;'>{0}</td></tr>", WaitMsg);
                    }

                    body.WriteLine("<tr><td style='text-align:center; font-weight:bold;'>Trip Type</td>");
                    body.WriteLine("<td style='text-align:center; font-weight:bold;'>Trip Limit</td>");
                    body.WriteLine("<td style='text-align:center; font-weight:bold;'>Notifications</td></tr>");
                    body.WriteLine("<tr><td style='text-align:center; padding: 5px 5px 5px 5px;'><select name='{0}'/>", UPTRIPTYPE);
                    // Only the labels change. The values stay the enum names, so parsing is the
                    // same. With both server kinds present the labels become "Low/Warn" and
                    // "High/Trip", and with only Em devices they become "Warn" and "Trip".
                    string high = ClimateXml.LimitType.High.ToString();
                    string low = ClimateXml.LimitType.Low.ToString();
                    if (allowWarn && (allowTrip == true))
                    {
                        high = ClimateXml.LimitType.High + "/Trip";
                        low = ClimateXml.LimitType.Low + "/Warn";
                    }
                    else if (allowWarn && (allowTrip == false))
                    {
                        high = "Trip";
                        low = "Warn";
                    }
                    body.WriteLine("<option value='{0}' selected >{1}</option>", ClimateXml.LimitType.Low, low);
                    body.WriteLine("<option value='{0}'>{1}</option>", ClimateXml.LimitType.High, high);
                    body.WriteLine("</select></td>");

                    body.WriteLine("<td style='text-align:center; padding: 5px 5px 5px 5px;'><input size=3 type=text name='{0}'/></td>", UPTRIPLIMIT);

                    body.WriteLine("<td style='text-align:center; padding: 5px 5px 5px 5px;'><select name='{0}'/>", UPDIGINOTI);
                    // When any non-Em server contributes, values 0 to 7 are the flag sums decoded
                    // in HarvestFentetorArguments. For example, 6 gives buzzer and SNMP. The blank
                    // first option submits an empty value.
                    if (allowTrip == true)
                    {
                        body.WriteLine("<option value=''>&nbsp;</option>");
                        body.WriteLine("<option value='0'>Disabled</option>");
                        body.WriteLine("<option value='1'>Email</option>");
                        body.WriteLine("<option value='2'>SNMP Trap</option>");
                        body.WriteLine("<option value='3'>Email, SNMP Trap</option>");
                        body.WriteLine("<option value='4'>Buzzer</option>");
                        body.WriteLine("<option value='5'>Buzzer, Email</option>");
                        body.WriteLine("<option value='6'>Buzzer, SNMP Trap</option>");
                        body.WriteLine("<option value='7'>Buzzer, Email, SNMP Trap</option>");
                    }
                    else
                    {
                        // With only Em devices, the single choice posts 0, which decodes to empty
                        // notification lists.
                        body.WriteLine("<option value='0'>Enabled</option>");
                    }

                    body.WriteLine("</select></td></tr>");
                    // updatesection=fentetor sends the post to HarvestFentetorArguments. The other
                    // fields keep the filter and both sorts.
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", KEY, selSensorKey);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", LOC, selSensorLocation);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", OWLCAT, selOwlSortCategory);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", OWLORD, selOwlSortOrder);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", DIGICAT, selFentetorSortCategory);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", DIGIORD, selFentetorSortOrder);
                    body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", UPDATESECTION, FENTETOR);

                    // This submit has no name, so posts from this form carry no button field.
                    body.WriteLine("<tr><td colspan=3 style='text-align: center;'><input {0} type=submit value='Modify Alarm(s)' onclick=''/></td></tr>",
                        (Util.LockMode || querystringParms["Realm"].Equals("2") ? "disabled" : ""));

                    body.WriteLine("</table>");
                    body.WriteLine("</td>");
                    body.WriteLine("</tr>");
                    body.WriteLine("</table>");
                    body.WriteLine("</form>");
                    formNumber++;
                }
            }
        } // End of EmitFentetorAlarmEntries

        /// <summary>
        /// Orders by AlarmOption and puts entries without one first. The reverse comparer below
        /// puts them last.
        /// </summary>
        private class AlarmEntryNotiTypeComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                if ((ae1.AlarmOption == null) && (ae2.AlarmOption == null)) { return 0; }
                if ((ae1.AlarmOption == null) && (ae2.AlarmOption != null)) { return -1; }
                if ((ae1.AlarmOption != null) && (ae2.AlarmOption == null)) { return 1; }
                return ae1.AlarmOption.CompareTo(ae2.AlarmOption);
            }

            #endregion
        } // End of AlarmEntryNotiTypeComparer

        private class AlarmEntryNotiTypeReverseComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                if ((ae1.AlarmOption == null) && (ae2.AlarmOption == null)) { return 0; }
                if ((ae1.AlarmOption == null) && (ae2.AlarmOption != null)) { return 1; }
                if ((ae1.AlarmOption != null) && (ae2.AlarmOption == null)) { return -1; }
                return ae2.AlarmOption.CompareTo(ae1.AlarmOption);
            }

            #endregion
        } // End of AlarmEntryNotiTypeReverseComparer

        /// <summary>
        /// Orders by CurrentValue through its CompareTo. The reverse version swaps the operands.
        /// </summary>
        private class AlarmEntryCurrentValueComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                return ae1.CurrentValue.CompareTo(ae2.CurrentValue);
            }

            #endregion
        } // End of AlarmEntryCurrentValueComparer

        private class AlarmEntryCurrentValueReverseComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                return ae2.CurrentValue.CompareTo(ae1.CurrentValue);
            }

            #endregion
        } // End of AlarmEntryCurrentValueReverseComparer

        /// <summary>
        /// Orders by trip type through TripType.CompareTo. The reverse version swaps the operands.
        /// </summary>
        private class AlarmEntryTripTypeComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                return ae1.TripType.CompareTo(ae2.TripType);
            }

            #endregion
        } // End of AlarmEntryTripTypeComparer

        private class AlarmEntryTripTypeReverseComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                return ae2.TripType.CompareTo(ae1.TripType);
            }

            #endregion
        } // End of AlarmEntryTripTypeReverseComparer

        /// <summary>
        /// Orders by trip limit. The reverse version swaps the operands.
        /// </summary>
        private class AlarmEntryTripLimitComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                return ae1.TripLimit.CompareTo(ae2.TripLimit);
            }

            #endregion
        } // End of AlarmEntryTripLimitComparer

        private class AlarmEntryTripLimitReverseComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                return ae2.TripLimit.CompareTo(ae1.TripLimit);
            }

            #endregion
        } // End of AlarmEntryTripLimitReverseComparer

        /// <summary>
        /// Orders by sensor name, then by the server's source address name, then by device name.
        /// This keeps rows for the same sensor grouped by server and device.
        /// </summary>
        private class AlarmEntrySensorNameComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                int result = ae1.SensorName.CompareTo(ae2.SensorName);
                if (result == 0)
                {
                    result = ae1.SensorRecord.ParentDevice.ParentServer.SourceAddress.Name.CompareTo(ae2.SensorRecord.ParentDevice.ParentServer.SourceAddress.Name);
                    if (result == 0) { result = ae1.SensorRecord.ParentDevice.Name.CompareTo(ae2.SensorRecord.ParentDevice.Name); }
                }
                return result;
            }

            #endregion
        } // End of AlarmEntrySensorNameComparer

        /// <summary>
        /// Applies the same three-level order with every comparison reversed.
        /// </summary>
        private class AlarmEntrySensorNameReverseComparer : IComparer<AlarmEntryBase>
        {
            #region IComparer<AlarmEntryBase> Members

            public int Compare(AlarmEntryBase ae1, AlarmEntryBase ae2)
            {
                int result = ae2.SensorName.CompareTo(ae1.SensorName);
                if (result == 0)
                {
                    result = ae2.SensorRecord.ParentDevice.ParentServer.SourceAddress.Name.CompareTo(ae1.SensorRecord.ParentDevice.ParentServer.SourceAddress.Name);
                    if (result == 0) { result = ae2.SensorRecord.ParentDevice.Name.CompareTo(ae1.SensorRecord.ParentDevice.Name); }
                }
                return result;
            }

            #endregion
         } // End of AlarmEntrySensorNameReverseComparer

        /// <summary>
        /// Writes one row per problem server, linking to its web address. The reported host is
        /// prefixed only when the server's last snapshot is OK, as with the excluded-name and
        /// firmware floor cases. Otherwise only the description is shown.
        /// </summary>
        private static void EmitProblems(StreamWriter body, Dictionary<ClimateAddr, string> problems)
        {
            if (problems.Count > 0) {
                body.WriteLine("<p><br><span class=heading>Problems encountered:</span>");
                body.WriteLine("<table class=status cellpadding=0 cellspacing=0>");
                foreach (ClimateAddr addr in problems.Keys) {
                    string host = null;
                    ClimateXml.ServerSnapshot ss = addr.Xml.LastSnapshot;
                    if (ss != null && ss.State == ClimateXml.ClimateXmlState.OK) {
                        host = ss.Host;
                    }
                    body.WriteLine("<tr>");
                    // WebURI serves as the link target and is also printed below the name.
                    body.WriteLine("<td class=statusName valign=top><a href='{0}' target=_blank>{1}{2}</a><br><span class=statusDescription>{0}</span></td>", addr.WebURI, host != null ? host + ": " : String.Empty, addr.Description);
                    body.WriteLine("<td class=statusBad>{0}</td>", problems[addr]);
                    body.WriteLine("</tr>");
                }
                body.WriteLine("</table>");
            }
        } // End of EmitProblems

        /// <summary>
        /// Writes the GET filter form. Changing either select submits it at once, and the hidden
        /// fields keep both sort pairs. When no valid key was chosen, no option is marked selected,
        /// so the browser shows the first name, which is also the default key the Emit methods use.
        /// </summary>
        private static void EmitFilterOptions(string selSensorKey, Dictionary<string, string> sensorNameToKeyMap, List<string> sensorNames,
            string selSensorLocation, StreamWriter body,
            string selOwlSortCategory, string selOwlSortOrder, string selFentetorSortCategory, string selFentetorSortOrder)
        {
            body.WriteLine("<form action='/alarms' enctype='application/x-www-form-urlencoded' method='get'>");
            body.WriteLine("<table class='alarmFilter' align=center cellpadding=0 cellspacing=0>");
            body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", OWLCAT, selOwlSortCategory);
            body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", OWLORD, selOwlSortOrder);
            body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", DIGICAT, selFentetorSortCategory);
            body.WriteLine("<input type='hidden' name='{0}' value='{1}' />", DIGIORD, selFentetorSortOrder);
            
            body.WriteLine("<tr><td nowrap='nowrap' style='text-align:right'>Sensor location:&nbsp;</td><td><select style='text-align:left' name='{0}' onChange='this.form.submit()'>", LOC);
            body.WriteLine("<option value='{0}' {1}>Internal</option>", INTERNAL, selSensorLocation == INTERNAL ? "selected" : string.Empty);
            body.WriteLine("<option value='{0}' {1}>External</option>", EXTERNAL, selSensorLocation == EXTERNAL ? "selected" : string.Empty);
            body.WriteLine("<option value='{0}' {1}>Any</option>", ANY, selSensorLocation == ANY ? "selected" : string.Empty);
            body.WriteLine("</select></td>");
            body.WriteLine("<td nowrap='nowrap' style='text-align:right; padding: 0px 0px 0px 20px;'>Sensor type:&nbsp;</td><td style='text-align:left;'><select name='{0}' onChange='this.form.submit()'>", KEY);
            foreach (string name in sensorNames)
            {
                body.WriteLine("<option value='{0}' {1}>{2}</option>", sensorNameToKeyMap[name],
                    sensorNameToKeyMap[name]==selSensorKey ? "selected" : string.Empty, name);
            }
            body.WriteLine("</select></td></tr>");

            body.WriteLine("</table>");
            body.WriteLine("</form>");
        } // End of EmitFilterOptions

        /// <summary>
        /// Wraps the script in HTML comment markers inside the script element.
        /// </summary>
        private static void EmitJavascript(StreamWriter body)
        {
            body.WriteLine("<script language='javascript'><!-- {0} --></script>", jsCode);
        } // End of EmitJavascript

        #endregion
    } // End of WebpageAlarms
} // End of GarroZo
