using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
	public class ConsoleStartTests
	{
		// Starts the console program as a user does (mono, MONO_IOMAP=all) with fresh preference
		// folders, so config.xml and the database are made from nothing.
		static Process StartConsole(string home)
		{
			var info = new ProcessStartInfo("mono", "ConsoleExecutable.exe")
			{
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables["HOME"] = home;
			info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
			info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
			return Process.Start(info);
		}

		// GET, or POST when a form body is given, keeping the login cookie; retries while the
		// console is still starting.
		static string Request(string url, CookieContainer cookies, string form = null)
		{
			for (int tries = 0; ; tries++)
			{
				try
				{
					var request = (HttpWebRequest)WebRequest.Create(url);
					request.CookieContainer = cookies;
					if (form != null)
					{
						request.Method = "POST";
						request.ContentType = "application/x-www-form-urlencoded";
						using (var writer = new StreamWriter(request.GetRequestStream()))
							writer.Write(form + "\r\n");
					}
					using (var response = request.GetResponse())
					using (var reader = new StreamReader(response.GetResponseStream()))
						return reader.ReadToEnd();
				}
				catch (WebException) when (tries < 120)
				{
					Thread.Sleep(500);
				}
			}
		}

		[Fact]
		public void ConsoleStartsServesTheLicencePageAndRecordsItsStart()
		{
			string home = Path.Combine(Path.GetTempPath(), "console-start-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(home);
			Process first = StartConsole(home);
			try
			{
				// The login page comes first; the default admin password logs in, and then every
				// page is the licence page, since no licence is installed.
				var cookies = new CookieContainer();
				Assert.Contains("name='password'", Request("http://127.0.0.1:8090/", cookies));
				Request("http://127.0.0.1:8090/login", cookies, "username=admin&password=admin");
				string page = Request("http://127.0.0.1:8090/", cookies);
				Assert.Contains("licRegTo", page);
				Assert.Single(Directory.GetFiles(home, "config.xml", SearchOption.AllDirectories));

				Process second = StartConsole(home);
				string output = second.StandardOutput.ReadToEnd() + second.StandardError.ReadToEnd();
				Assert.True(second.WaitForExit(60000));
				Assert.Contains("already running", output);
			}
			finally
			{
				first.Kill();
				first.WaitForExit();
			}

			string database = Assert.Single(Directory.GetFiles(home, "SnapshotStore.sdf", SearchOption.AllDirectories));
			using (var conn = new SqliteConnection("Data Source=" + database))
			{
				conn.Open();
				var cmd = new SqliteCommand("SELECT Message FROM Events ORDER BY rowid", conn);
				using (var reader = cmd.ExecuteReader())
				{
					Assert.True(reader.Read());
					Assert.StartsWith("Console version", (string)reader[0]);
					Assert.True(reader.Read());
					Assert.StartsWith("Console started on", (string)reader[0]);
				}
			}

			// A config file whose emails element lacks a string attribute is read and saved whole.
			ConsoleHost.Start();
			string config = Path.Combine(GarroZo.Util.ProductPreferencePath, "config.xml");
			string before = File.ReadAllText(config);
			try
			{
				File.WriteAllText(config, before.Replace(" emailTitle=", " title="));
				GarroZo.Config.Init();
				Assert.Contains("<memory", File.ReadAllText(config));
			}
			finally
			{
				File.WriteAllText(config, before);
				GarroZo.Config.LoadConfigFile(false);
			}
		}
	}
}
