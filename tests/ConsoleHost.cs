using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GarroZo;
using GarroZo.DataLayer;
using Xunit;

// The console's state is static, so the tests share one in-process console and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Runs the console's start-up in this process, as Program.Main does, on fresh preference
	/// folders; the web server and the refresh threads are left to the tests that need them.
	/// </summary>
	public static class ConsoleHost
	{
		static readonly object sync = new object();
		static string home;

		public static string Home
		{
			get
			{
				Start();
				return home;
			}
		}

		public static void Start()
		{
			lock (sync)
			{
				if (home != null)
					return;
				home = Path.Combine(Path.GetTempPath(), "console-tests-" + Guid.NewGuid().ToString("N"));
				Environment.SetEnvironmentVariable("HOME", home);
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
				Config.Init();
				Config.LoadConfigFile(false);
				SqlCeDataLayerUtilities.EnsureDataFileNewLocation();
				SqlCeDataLayerUtilities.EnsureDatabaseFileExists(Config.DatabaseFileName);
				SqlCeDataLayerUtilities.OpenDBConnection();
				DuckMeasurement.InitMeasurements();
				ClimateAddr.Init();
			}
		}

		/// <summary>
		/// What the web server writes for a page between its header and footer, for the given
		/// query parameters (realm 0, admin, unless given).
		/// </summary>
		public static string Render(WebServer.IPageResponder page, params string[] keysAndValues)
		{
			Start();
			var parms = new Dictionary<string, string>();
			for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
				parms[keysAndValues[i]] = keysAndValues[i + 1];
			if (!parms.ContainsKey("methodPost"))
				parms["methodGet"] = String.Empty;
			if (!parms.ContainsKey("Realm"))
				parms["Realm"] = "0";
			var stream = new MemoryStream();
			using (var body = new StreamWriter(stream, new UTF8Encoding(false)))
				page.WriteResponse(parms, body);
			return Encoding.UTF8.GetString(stream.ToArray());
		}
	}
}
