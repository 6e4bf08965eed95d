/*
 * Keeps a process-wide catalogue of measurement types, keyed by lowercase name, giving each a
 * display name, a unit suffix and a minimum and maximum range. InitMeasurements must run first. It
 * builds the static table that GetMeasurement reads, and until then the table is null, so any
 * lookup throws. GetMeasurement returns the shared entry for a name; for an unseen name it creates
 * and stores a placeholder with an unknown range. DynamicMeasurement goes through GetMeasurement
 * and then overwrites that entry's fields in place, so every holder of the entry sees the change.
 */
using System;
using System.Collections;

namespace GarroZo {
	/// <summary>
	/// Instances are created only inside this class, by InitMeasurements or GetMeasurement, and one
	/// instance per key is shared. Its public fields are mutable, so editing one changes what every
	/// later lookup of that key returns.
	/// </summary>
	public sealed class DuckMeasurement {
		/// <summary>
		/// Sentinel for a lower bound with no known value. ValidMin compares against it exactly, so
		/// a real minimum of -99999 would also read as unknown.
		/// </summary>
		public const double UnknownMin = -99999;
		/// <summary>
		/// Same sentinel value as UnknownMin, checked separately by ValidMax. Entries such as
		/// "version" use both to mark a range with no known bounds.
		/// </summary>
		public const double UnknownMax = -99999;

		/// <summary>
		/// Maps a lowercase measurement name to its shared entry. It is null until InitMeasurements
		/// runs, and each call to InitMeasurements replaces it wholesale, which discards entries
		/// added since by GetMeasurement or DynamicMeasurement.
		/// </summary>
		private static Hashtable measurements;

		/// <summary>
		/// Display name. For an entry created on demand by GetMeasurement, it is the name exactly
		/// as the caller passed it, before lowercasing.
		/// </summary>
		public string HumanName;
		/// <summary>
		/// Unit text kept verbatim, including any leading space (" V" versus "A") and HTML entity
		/// text such as "&amp;deg;" for the degree sign.
		/// </summary>
		public string MeasurementSuffix;
		/// <summary>
		/// Bounds are doubles. Either may hold the unknown sentinel, and DynamicMeasurement can
		/// overwrite each one on its own.
		/// </summary>
		public double Max;
		public double Min;

		/// <summary>
		/// Stores the arguments as given; nothing here checks that min is below max or that the
		/// strings are non-null.
		/// </summary>
		private DuckMeasurement(string humanName, string suffix, double min, double max) {
			HumanName = humanName;
			MeasurementSuffix = suffix;
			Min = min;
			Max = max;
		}

		/// <summary>
		/// True unless Min equals the sentinel exactly. A bound parsed by DynamicMeasurement from
		/// "-99999" therefore reads as unknown.
		/// </summary>
		public bool ValidMin => (Min != UnknownMin);

		/// <summary>
		/// Mirrors ValidMin for the upper bound. For "fan", Max 9999 is valid, and Min -1 is also
		/// valid, because only -99999 counts as unknown.
		/// </summary>
		public bool ValidMax => (Max != UnknownMax);

		/// <summary>
		/// Builds a fresh table and fills it with the fixed entries. Hashtable.Add throws
		/// ArgumentException on a key already present, so each key here must be unique or
		/// initialisation stops part-way. Keys must also be lowercase: GetMeasurement lowercases
		/// every name before lookup, so an uppercase key could never be found.
		/// </summary>
		public static void InitMeasurements() {
			/*
			 * measurement, displayMin, displayMax (use UnknownMin / UnknownMax when the range is unknown)
			 */
			measurements = new Hashtable();

			// The suffix may be empty, in which case the entry carries no unit text. A range of
			// 0..100 like this one makes both ValidMin and ValidMax true.
			measurements.Add("airflow", new DuckMeasurement("Air Flow", "", 0, 100));
			measurements.Add("amps*10", new DuckMeasurement("Amps", "*0.1amp", 0, 100));
			measurements.Add("humidity", new DuckMeasurement("Humidity", "%", 0, 100));
			measurements.Add("io1", new DuckMeasurement("IO1", "", 0, 99));
			measurements.Add("io2", new DuckMeasurement("IO2", "", 0, 99));
			measurements.Add("io3", new DuckMeasurement("IO3", "", 0, 99));
			measurements.Add("io4", new DuckMeasurement("IO4", "", 0, 99));
			measurements.Add("io5", new DuckMeasurement("IO5", "", 0, 99));
			measurements.Add("io6", new DuckMeasurement("IO6", "", 0, 99));
			measurements.Add("kwatt-hrs", new DuckMeasurement("KWatt-Hours", " KWh", 0, 300));
			measurements.Add("light", new DuckMeasurement("Light Level", "", 1, 99));
			measurements.Add("pwr-factor%", new DuckMeasurement("Power Factor", "%", 0, 100));
			// The Celsius bounds come from Util.FtoC applied to the same -4 and 122 used for
			// "tempf", so the Celsius and Fahrenheit ranges stay tied to one pair of numbers. The
			// same pattern repeats for the other C/F pairs below.
			measurements.Add("tempc", new DuckMeasurement("Temperature (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("tempf", new DuckMeasurement("Temperature (F)", "&deg;", -4, 122));
			// Both bounds are the sentinel, so ValidMin and ValidMax are false for this entry.
			// This is the same state GetMeasurement gives a name it has never seen.
			measurements.Add("version", new DuckMeasurement("Hardware Version", "", UnknownMin, UnknownMax));
			measurements.Add("volt-amps", new DuckMeasurement("Volt-Amps", " V-A", 0, 1000));
			measurements.Add("volt-max", new DuckMeasurement("Volt-Max", " V", 0, 200));
			measurements.Add("volt-min", new DuckMeasurement("Volt-Min", " V", 0, 200));
			measurements.Add("volt-pk", new DuckMeasurement("Volt-Peak", " V", 0, 250));
			measurements.Add("volts", new DuckMeasurement("Volts", " V", 0, 300));
			measurements.Add("watts", new DuckMeasurement("Watts", " W", 0, 1000));
			measurements.Add("sound", new DuckMeasurement("Sound Level", "", 0, 99));

			// Two keys can share one display name: "amps*10" and "amps" both show "Amps" but
			// differ in suffix and range (0..100 versus 0..30).
			measurements.Add("amps", new DuckMeasurement("Amps", " A", 0, 30));
			measurements.Add("amps-pk", new DuckMeasurement("Amps-Peak", " A", 0, 45));
			// The singular "amp-" and plural "amps-" spellings are stored as separate keys with
			// matching ranges, so either spelling resolves without creating a placeholder. The
			// "appower"/"apppower" pairs further down work the same way.
			measurements.Add("amp-pk", new DuckMeasurement("Amp-Peak", " A", 0, 45));
			measurements.Add("amps-pk-a", new DuckMeasurement("Amps-Peak [A]", " A", 0, 45));
			measurements.Add("amp-pk-a", new DuckMeasurement("Amp-Peak [A]", " A", 0, 45));
			measurements.Add("amps-pk-b", new DuckMeasurement("Amps-Peak [B]", " A", 0, 45));
			measurements.Add("amp-pk-b", new DuckMeasurement("Amp-Peak [B]", " A", 0, 45));
			measurements.Add("amps-pk-c", new DuckMeasurement("Amps-Peak [C]", " A", 0, 45));
			measurements.Add("amp-pk-c", new DuckMeasurement("Amp-Peak [C]", " A", 0, 45));
			measurements.Add("amps-grp", new DuckMeasurement("Amps-Group", " A", 0, 45));
			measurements.Add("amp-grp", new DuckMeasurement("Amp-Group", " A", 0, 45));
			measurements.Add("amps-grp-a", new DuckMeasurement("Amps-Group [A]", " A", 0, 45));
			measurements.Add("amp-grp-a", new DuckMeasurement("Amp-Group [A]", " A", 0, 45));
			measurements.Add("amps-grp-b", new DuckMeasurement("Amps-Group [B]", " A", 0, 45));
			measurements.Add("amp-grp-b", new DuckMeasurement("Amp-Group [B]", " A", 0, 45));
			measurements.Add("amps-grp-c", new DuckMeasurement("Amps-Group [C]", " A", 0, 45));
			measurements.Add("amp-grp-c", new DuckMeasurement("Amp-Group [C]", " A", 0, 45));
			measurements.Add("amps-grp-d", new DuckMeasurement("Amps-Group [D]", " A", 0, 45));
			measurements.Add("amp-grp-d", new DuckMeasurement("Amp-Group [D]", " A", 0, 45));
			measurements.Add("amps-grp-e", new DuckMeasurement("Amps-Group [E]", " A", 0, 45));
			measurements.Add("amp-grp-e", new DuckMeasurement("Amp-Group [E]", " A", 0, 45));
			measurements.Add("amps-grp-f", new DuckMeasurement("Amps-Group [F]", " A", 0, 45));
			measurements.Add("amp-grp-f", new DuckMeasurement("Amp-Group [F]", " A", 0, 45));
			measurements.Add("realpower", new DuckMeasurement("Real Power", " W", 0, 9000));
			measurements.Add("appower", new DuckMeasurement("Apparent Power", " W", 0, 9000));
			measurements.Add("outlet1", new DuckMeasurement("Outlet 1", "", 0, 99));
			measurements.Add("outlet2", new DuckMeasurement("Outlet 2", "", 0, 99));
			measurements.Add("outlet3", new DuckMeasurement("Outlet 3", "", 0, 99));
			measurements.Add("outlet4", new DuckMeasurement("Outlet 4", "", 0, 99));
			measurements.Add("outlet5", new DuckMeasurement("Outlet 5", "", 0, 99));
			measurements.Add("outlet6", new DuckMeasurement("Outlet 6", "", 0, 99));
			measurements.Add("outlet7", new DuckMeasurement("Outlet 7", "", 0, 99));
			measurements.Add("outlet8", new DuckMeasurement("Outlet 8", "", 0, 99));
			measurements.Add("outlet9", new DuckMeasurement("Outlet 9", "", 0, 99));
			measurements.Add("outlet10", new DuckMeasurement("Outlet 10", "", 0, 99));
			measurements.Add("outlet11", new DuckMeasurement("Outlet 11", "", 0, 99));
			measurements.Add("outlet12", new DuckMeasurement("Outlet 12", "", 0, 99));
			measurements.Add("outlet13", new DuckMeasurement("Outlet 13", "", 0, 99));
			measurements.Add("outlet14", new DuckMeasurement("Outlet 14", "", 0, 99));
			measurements.Add("outlet15", new DuckMeasurement("Outlet 15", "", 0, 99));
			measurements.Add("outlet16", new DuckMeasurement("Outlet 16", "", 0, 99));

			// The "outletN" keys above carry no unit and stop at 16, while these "outletN-amps"
			// keys use suffix "A" with no leading space and go up to 32. A name such as "outlet17"
			// is not in the table and would be created on demand with an unknown range.
			measurements.Add("outlet1-amps", new DuckMeasurement("Outlet 1", "A", 0, 99));
			measurements.Add("outlet2-amps", new DuckMeasurement("Outlet 2", "A", 0, 99));
			measurements.Add("outlet3-amps", new DuckMeasurement("Outlet 3", "A", 0, 99));
			measurements.Add("outlet4-amps", new DuckMeasurement("Outlet 4", "A", 0, 99));
			measurements.Add("outlet5-amps", new DuckMeasurement("Outlet 5", "A", 0, 99));
			measurements.Add("outlet6-amps", new DuckMeasurement("Outlet 6", "A", 0, 99));
			measurements.Add("outlet7-amps", new DuckMeasurement("Outlet 7", "A", 0, 99));
			measurements.Add("outlet8-amps", new DuckMeasurement("Outlet 8", "A", 0, 99));
			measurements.Add("outlet9-amps", new DuckMeasurement("Outlet 9", "A", 0, 99));
			measurements.Add("outlet10-amps", new DuckMeasurement("Outlet 10", "A", 0, 99));
			measurements.Add("outlet11-amps", new DuckMeasurement("Outlet 11", "A", 0, 99));
			measurements.Add("outlet12-amps", new DuckMeasurement("Outlet 12", "A", 0, 99));
			measurements.Add("outlet13-amps", new DuckMeasurement("Outlet 13", "A", 0, 99));
			measurements.Add("outlet14-amps", new DuckMeasurement("Outlet 14", "A", 0, 99));
			measurements.Add("outlet15-amps", new DuckMeasurement("Outlet 15", "A", 0, 99));
			measurements.Add("outlet16-amps", new DuckMeasurement("Outlet 16", "A", 0, 99));
			measurements.Add("outlet17-amps", new DuckMeasurement("Outlet 17", "A", 0, 99));
			measurements.Add("outlet18-amps", new DuckMeasurement("Outlet 18", "A", 0, 99));
			measurements.Add("outlet19-amps", new DuckMeasurement("Outlet 19", "A", 0, 99));
			measurements.Add("outlet20-amps", new DuckMeasurement("Outlet 20", "A", 0, 99));
			measurements.Add("outlet21-amps", new DuckMeasurement("Outlet 21", "A", 0, 99));
			measurements.Add("outlet22-amps", new DuckMeasurement("Outlet 22", "A", 0, 99));
			measurements.Add("outlet23-amps", new DuckMeasurement("Outlet 23", "A", 0, 99));
			measurements.Add("outlet24-amps", new DuckMeasurement("Outlet 24", "A", 0, 99));
			measurements.Add("outlet25-amps", new DuckMeasurement("Outlet 25", "A", 0, 99));
			measurements.Add("outlet26-amps", new DuckMeasurement("Outlet 26", "A", 0, 99));
			measurements.Add("outlet27-amps", new DuckMeasurement("Outlet 27", "A", 0, 99));
			measurements.Add("outlet28-amps", new DuckMeasurement("Outlet 28", "A", 0, 99));
			measurements.Add("outlet29-amps", new DuckMeasurement("Outlet 29", "A", 0, 99));
			measurements.Add("outlet30-amps", new DuckMeasurement("Outlet 30", "A", 0, 99));
			measurements.Add("outlet31-amps", new DuckMeasurement("Outlet 31", "A", 0, 99));
			measurements.Add("outlet32-amps", new DuckMeasurement("Outlet 32", "A", 0, 99));

			measurements.Add("kwatt-hrs-a", new DuckMeasurement("KWatt-Hours [A]", " KWh", 0, 300));
			measurements.Add("kwatt-hrs-b", new DuckMeasurement("KWatt-Hours [B]", " KWh", 0, 300));
			measurements.Add("kwatt-hrs-c", new DuckMeasurement("KWatt-Hours [C]", " KWh", 0, 300));
			measurements.Add("amps-a", new DuckMeasurement("Amps [A]", " A", 0, 30));
			measurements.Add("amps-b", new DuckMeasurement("Amps [B]", " A", 0, 30));
			measurements.Add("amps-c", new DuckMeasurement("Amps [C]", " A", 0, 30));
			measurements.Add("appower-a", new DuckMeasurement("Apparent Power [A]", " W", 0, 9000));
			measurements.Add("apppower-a", new DuckMeasurement("Apparent Power [A]", " W", 0, 9000));
			measurements.Add("appower-b", new DuckMeasurement("Apparent Power [B]", " W", 0, 9000));
			measurements.Add("apppower-b", new DuckMeasurement("Apparent Power [B]", " W", 0, 9000));
			measurements.Add("appower-c", new DuckMeasurement("Apparent Power [C]", " W", 0, 9000));
			measurements.Add("apppower-c", new DuckMeasurement("Apparent Power [C]", " W", 0, 9000));
			measurements.Add("pwr-factor%-a", new DuckMeasurement("Power Factor [A]", "%", 0, 100));
			measurements.Add("pwr-factor%-b", new DuckMeasurement("Power Factor [B]", "%", 0, 100));
			measurements.Add("pwr-factor%-c", new DuckMeasurement("Power Factor [C]", "%", 0, 100));
			// These keys drop the % of the "pwr-factor%-" keys above and carry a different suffix
			// and range (" VA", 0..9000 versus "%", 0..100), so the two spellings look up
			// different entries.
			measurements.Add("pwr-factor-a", new DuckMeasurement("Power Factor [A]", " VA", 0, 9000));
			measurements.Add("pwr-factor-b", new DuckMeasurement("Power Factor [B]", " VA", 0, 9000));
			measurements.Add("pwr-factor-c", new DuckMeasurement("Power Factor [C]", " VA", 0, 9000));
			measurements.Add("realpower-a", new DuckMeasurement("Real Power [A]", " W", 0, 9000));
			measurements.Add("realpower-b", new DuckMeasurement("Real Power [B]", " W", 0, 9000));
			measurements.Add("realpower-c", new DuckMeasurement("Real Power [C]", " W", 0, 9000));
			measurements.Add("volts-grp-a", new DuckMeasurement("Volts-Group [A]", " V", 0, 450));
			measurements.Add("volts-grp-b", new DuckMeasurement("Volts-Group [B]", " V", 0, 450));
			measurements.Add("volts-grp-c", new DuckMeasurement("Volts-Group [C]", " V", 0, 450));
			measurements.Add("volts-grp-d", new DuckMeasurement("Volts-Group [D]", " V", 0, 450));
			measurements.Add("volts-grp-e", new DuckMeasurement("Volts-Group [E]", " V", 0, 450));
			measurements.Add("volts-grp-f", new DuckMeasurement("Volts-Group [F]", " V", 0, 450));
			measurements.Add("volt-max-a", new DuckMeasurement("Volt-Max [A]", " V", 0, 200));
			measurements.Add("volt-max-b", new DuckMeasurement("Volt-Max [B]", " V", 0, 200));
			measurements.Add("volt-max-c", new DuckMeasurement("Volt-Max [C]", " V", 0, 200));
			measurements.Add("volt-min-a", new DuckMeasurement("Volt-Min [A]", " V", 0, 200));
			measurements.Add("volt-min-b", new DuckMeasurement("Volt-Min [B]", " V", 0, 200));
			measurements.Add("volt-min-c", new DuckMeasurement("Volt-Min [C]", " V", 0, 200));
			measurements.Add("volt-pk-a", new DuckMeasurement("Volt-Peak [A]", " V", 0, 450));
			measurements.Add("volt-pk-b", new DuckMeasurement("Volt-Peak [B]", " V", 0, 450));
			measurements.Add("volt-pk-c", new DuckMeasurement("Volt-Peak [C]", " V", 0, 450));
			measurements.Add("volts-a", new DuckMeasurement("Volts [A]", " V", 0, 300));
			measurements.Add("volts-b", new DuckMeasurement("Volts [B]", " V", 0, 300));
			measurements.Add("volts-c", new DuckMeasurement("Volts [C]", " V", 0, 300));

			// Keys here have no separator before the trailing letter ("feeda", "phasea"), unlike
			// the "-a" forms above. A lookup must match the key text exactly after lowercasing.
			measurements.Add("feeda", new DuckMeasurement("Feed A", "", 0, 300));
			measurements.Add("feedb", new DuckMeasurement("Feed B", "", 0, 300));
			measurements.Add("feedc", new DuckMeasurement("Feed C", "", 0, 300));
			measurements.Add("total", new DuckMeasurement("Amps Total", " A", 0, 30));
			measurements.Add("circuit1", new DuckMeasurement("Circuit 1", " A", 0, 30));
			measurements.Add("circuit2", new DuckMeasurement("Circuit 2", " A", 0, 30));
			measurements.Add("circuit3", new DuckMeasurement("Circuit 3", " A", 0, 30));
			measurements.Add("circuit4", new DuckMeasurement("Circuit 4", " A", 0, 30));
			measurements.Add("circuit5", new DuckMeasurement("Circuit 5", " A", 0, 30));
			measurements.Add("circuit6", new DuckMeasurement("Circuit 6", " A", 0, 30));
			measurements.Add("ct1", new DuckMeasurement("Amps [1]", " A", 0, 30));
			measurements.Add("ct2", new DuckMeasurement("Amps [2]", " A", 0, 30));
			measurements.Add("ct3", new DuckMeasurement("Amps [3]", " A", 0, 30));
			measurements.Add("ct4", new DuckMeasurement("Amps [4]", " A", 0, 30));
			measurements.Add("ct5", new DuckMeasurement("Amps [5]", " A", 0, 30));
			measurements.Add("ct6", new DuckMeasurement("Amps [6]", " A", 0, 30));
			measurements.Add("ct7", new DuckMeasurement("Amps [7]", " A", 0, 30));
			measurements.Add("ct8", new DuckMeasurement("Amps [8]", " A", 0, 30));
			measurements.Add("ct9", new DuckMeasurement("Amps [9]", " A", 0, 30));
			measurements.Add("ct10", new DuckMeasurement("Amps [10]", " A", 0, 30));
			measurements.Add("ct11", new DuckMeasurement("Amps [11]", " A", 0, 30));
			measurements.Add("ct12", new DuckMeasurement("Amps [12]", " A", 0, 30));
			measurements.Add("ct13", new DuckMeasurement("Amps [13]", " A", 0, 30));
			measurements.Add("ct14", new DuckMeasurement("Amps [14]", " A", 0, 30));
			measurements.Add("ct15", new DuckMeasurement("Amps [15]", " A", 0, 30));
			measurements.Add("ct16", new DuckMeasurement("Amps [16]", " A", 0, 30));
			measurements.Add("ct17", new DuckMeasurement("Amps [17]", " A", 0, 30));
			measurements.Add("ct18", new DuckMeasurement("Amps [18]", " A", 0, 30));
			measurements.Add("ct19", new DuckMeasurement("Amps [19]", " A", 0, 30));
			measurements.Add("ct20", new DuckMeasurement("Amps [20]", " A", 0, 30));
			measurements.Add("ct21", new DuckMeasurement("Amps [21]", " A", 0, 30));
			measurements.Add("ct22", new DuckMeasurement("Amps [22]", " A", 0, 30));
			measurements.Add("ct23", new DuckMeasurement("Amps [23]", " A", 0, 30));
			measurements.Add("ct24", new DuckMeasurement("Amps [24]", " A", 0, 30));
			measurements.Add("ct25", new DuckMeasurement("Amps [25]", " A", 0, 30));
			measurements.Add("ct26", new DuckMeasurement("Amps [26]", " A", 0, 30));
			measurements.Add("ct27", new DuckMeasurement("Amps [27]", " A", 0, 30));
			measurements.Add("ct28", new DuckMeasurement("Amps [28]", " A", 0, 30));
			measurements.Add("ct29", new DuckMeasurement("Amps [29]", " A", 0, 30));
			measurements.Add("ct30", new DuckMeasurement("Amps [30]", " A", 0, 30));
			measurements.Add("phasea", new DuckMeasurement("Amps [A]", " A", 0, 30));
			measurements.Add("phaseb", new DuckMeasurement("Amps [B]", " A", 0, 30));
			measurements.Add("phasec", new DuckMeasurement("Amps [C]", " A", 0, 30));
			measurements.Add("neutral", new DuckMeasurement("Amps [N]", " A", 0, 30));

			measurements.Add("exttempc1",
				new DuckMeasurement("External Temperature 1 (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("exttempc2",
				new DuckMeasurement("External Temperature 2 (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("exttempc3",
				new DuckMeasurement("External Temperature 3 (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("exttempc4",
				new DuckMeasurement("External Temperature 4 (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("exttempf1", new DuckMeasurement("External Temperature 1 (F)", "&deg;", -4, 122));
			measurements.Add("exttempf2", new DuckMeasurement("External Temperature 2 (F)", "&deg;", -4, 122));
			measurements.Add("exttempf3", new DuckMeasurement("External Temperature 3 (F)", "&deg;", -4, 122));
			measurements.Add("exttempf4", new DuckMeasurement("External Temperature 4 (F)", "&deg;", -4, 122));
			// A minimum of -1 is a real bound here, not the sentinel, so ValidMin is true.
			measurements.Add("fan", new DuckMeasurement("Fan Speed", "rpm", -1, 9999));
			measurements.Add("inttempc",
				new DuckMeasurement("Internal Temperature (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("inttempf", new DuckMeasurement("Internal Temperature (F)", "&deg;", -4, 122));
			measurements.Add("setpttempc", new DuckMeasurement("Set Point (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("setpttempf", new DuckMeasurement("Set Point (F)", "&deg;", -4, 122));

			measurements.Add("dewptc", new DuckMeasurement("Dewpoint (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("dewptf", new DuckMeasurement("Dewpoint (F)", "&deg;", -4, 122));

			measurements.Add("water", new DuckMeasurement("Water", "", 0, 99));
			measurements.Add("door", new DuckMeasurement("Door", "", 0, 99));
			measurements.Add("setpointtempc",
				new DuckMeasurement("Set Point (C)", "&deg;", Util.FtoC(-4), Util.FtoC(122)));
			measurements.Add("setpointtempf", new DuckMeasurement("Set Point (F)", "&deg;", -4, 122));

			// Keys may begin with a digit or a minus sign, since the table treats them as plain
			// strings. These monitor entries use ranges that run both ways, such as -999..999.
			measurements.Add("30vdc", new DuckMeasurement("30V DC Monitor", "", -999, 999));
			measurements.Add("-48vdc", new DuckMeasurement("-48V DC Monitor", "", -999, 999));
			measurements.Add("analog", new DuckMeasurement("Analog", "", -999, 999));
			measurements.Add("citypwr", new DuckMeasurement("City Power", "", -999, 999));
			measurements.Add("current", new DuckMeasurement("Current Monitor", "", -9999, 9999));
			measurements.Add("digital", new DuckMeasurement("Digital", "", 0, 99));
			measurements.Add("millivolt", new DuckMeasurement("Millivolt Monitor", "", -9999, 9999));
			measurements.Add("smokealm", new DuckMeasurement("Smoke Alarm", "", -99, 99));
			measurements.Add("airspeed", new DuckMeasurement("Air Speed", "", 1, 99));
			measurements.Add("capacity", new DuckMeasurement("Capacity", "", 0, 100));
			measurements.Add("capacitya", new DuckMeasurement("Capacity A", "", 0, 100));
			measurements.Add("capacityb", new DuckMeasurement("Capacity B", "", 0, 100));
			measurements.Add("fanendoflife", new DuckMeasurement("Fan End Of Life", "", 0, 100000));
			// These return-temperature entries set fixed Celsius and Fahrenheit ranges directly
			// rather than through Util.FtoC, and their suffix is empty.
			measurements.Add("tempcreturna", new DuckMeasurement("TempC return A", "", -40, 100));
			measurements.Add("tempcreturnb", new DuckMeasurement("TempC return B", "", -40, 100));
			measurements.Add("tempcreturn", new DuckMeasurement("TempC return", "", -40, 100));
			measurements.Add("tempfreturna", new DuckMeasurement("TempF return A", "", -40, 212));
			measurements.Add("tempfreturnb", new DuckMeasurement("TempF return B", "", -40, 212));
			measurements.Add("tempfreturn", new DuckMeasurement("TempF return", "", -40, 212));
			measurements.Add("oxygen-1", new DuckMeasurement("Oxygen A", "", 0, 100));
			measurements.Add("oxygen-2", new DuckMeasurement("Oxygen B", "", 0, 100));
			measurements.Add("ch1-1", new DuckMeasurement("CH1 A", "", 0, 100));
			measurements.Add("ch1-2", new DuckMeasurement("CH1 B", "", 0, 100));
			measurements.Add("ch2-1", new DuckMeasurement("CH2 A", "", 0, 100));
			measurements.Add("ch2-2", new DuckMeasurement("CH2 B", "", 0, 100));
			measurements.Add("co-1", new DuckMeasurement("CO A", "", 0, 100));
			measurements.Add("co-2", new DuckMeasurement("CO B", "", 0, 100));
			measurements.Add("contacta", new DuckMeasurement("Contact A", "", 0, 100));
			measurements.Add("contactb", new DuckMeasurement("Contact B", "", 0, 100));
			measurements.Add("contactc", new DuckMeasurement("Contact C", "", 0, 100));
			measurements.Add("voltsaca", new DuckMeasurement("Volts AC A", "", 0, 100));
			measurements.Add("voltsacb", new DuckMeasurement("Volts AC B", "", 0, 100));
			measurements.Add("voltsacc", new DuckMeasurement("Volts AC C", "", 0, 100));
			measurements.Add("voltsdca", new DuckMeasurement("Volts DC A", "", 0, 100));
			measurements.Add("voltsdcb", new DuckMeasurement("Volts DC B", "", 0, 100));
			measurements.Add("voltsdcc", new DuckMeasurement("Volts DC C", "", 0, 100));
			measurements.Add("dewpt-1", new DuckMeasurement("DewPoint A", "", 0, 100));
			measurements.Add("dewpt-2", new DuckMeasurement("DewPoint B", "", 0, 100));
			measurements.Add("dewpt", new DuckMeasurement("DewPoint", "", 0, 100));
			measurements.Add("temp", new DuckMeasurement("Temperature", "", -40, 212));
		}

		/// <summary>
		/// Returns the shared entry for a name and matches without regard to case by lowercasing
		/// first, so "Volts" finds the "volts" entry. A null name throws from ToLower. A call
		/// before InitMeasurements throws because the table is null.
		/// </summary>
		public static DuckMeasurement GetMeasurement(string measurement) {
			// The Hashtable indexer yields null for a missing key rather than throwing, and the
			// null test below relies on that.
			var result = (DuckMeasurement)measurements[measurement.ToLower()];
			if (result != null) return result;
			// An unknown name gets a placeholder. Its display name is the caller's original text,
			// so "MyProbe" stays "MyProbe"; its suffix is empty and both bounds are the sentinel.
			// ValidMin and ValidMax stay false until DynamicMeasurement sets the bounds.
			result = new DuckMeasurement(measurement, "", UnknownMin, UnknownMax);
			// The placeholder is stored under the lowercase key, so later lookups in any case
			// return this same object instead of creating another. A later InitMeasurements call
			// drops it.
			measurements.Add(measurement.ToLower(), result);

			return result;
		}

		/// <summary>
		/// Applies caller-supplied overrides to the entry for a name, creating the entry first
		/// through GetMeasurement if it is absent. Any argument left null keeps the current value,
		/// so a caller can change one field alone. The edits land on the shared object and persist
		/// for all later lookups.
		/// </summary>
		public static void DynamicMeasurement(string measurement, string niceName, string suffix, string min, string max) {
			var dm = GetMeasurement(measurement);
			// A bound that Double.Parse rejects is ignored and the previous value stays. For a
			// fresh entry, min "abc" leaves Min at the sentinel and ValidMin false, while "12.5"
			// sets Min to 12.5. Parsing follows the current culture's number format.
			if (min != null)
				try {
					dm.Min = Double.Parse(min);
				} catch (Exception) {
				}
			// The same rule applies to the upper bound. The two bounds are parsed independently,
			// so a good max is kept even when min fails, and nothing checks that Min stays below
			// Max.
			if (max != null)
				try {
					dm.Max = Double.Parse(max);
				} catch (Exception) {
				}
			// The display name is replaced as given, without the lowercasing applied to the key.
			if (niceName != null)
				try {
					dm.HumanName = niceName;
				} catch (Exception) {
				}
			// A non-null suffix replaces the old one entirely, so an empty string clears it.
			if (suffix != null)
				try {
					// Accepts "%deg;" as a spelling of the "&deg;" used by the built-in entries;
					// for example, "%deg;C" becomes "&deg;C". Other text passes through unchanged.
					dm.MeasurementSuffix = suffix.Replace("%deg;", "&deg;");
				} catch (Exception) {
				}
		}
	}
}
