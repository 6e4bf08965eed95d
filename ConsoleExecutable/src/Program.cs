using System;
using System.Windows.Forms;
using System.Threading;
using GarroZo;
using GarroZo.DataLayer;
using GarroZo.Logging;

namespace ConsoleExecutable
{
	internal class Program
	{	
		public static void WorkerThreadHandler(object sender, UnhandledExceptionEventArgs args) {
			// Aborted threads raise this too; returning keeps a deliberate abort from ending the
			// process.
			if (args.ExceptionObject is ThreadAbortException) {
				return;
			}

			Exception ex = args.ExceptionObject as Exception;
			Logger.LogLine(LogLevel.Error, "Got unhandled exception.  Console will now terminate.  Exception: " + ex);
			// Any other unhandled exception on any thread exits with -1, because the main thread
			// is parked forever and could not notice the failure.
			Environment.Exit(-1);
		}

		private static void Main()
		{
			
			AppDomain.CurrentDomain.UnhandledException += WorkerThreadHandler;
			
			try
			{
				//name the main thread
				Thread.CurrentThread.Name = "Main";
				
				//read the config file
				Config.Init();
				Config.LoadConfigFile(false);
			
				int schemaVersion = -1;
				//make sure the database exists 
				SqlCeDataLayerUtilities.EnsureDataFileNewLocation();
				SqlCeDataLayerUtilities.EnsureDatabaseFileExists(Config.DatabaseFileName);

				// The embedded file is checked even when SQL Server is the configured store, so a
				// mismatched local file is always re-created first.
				schemaVersion = CommonDatabaseMethods<System.Data.SqlServerCe.SqlCeCommand>.DatabaseVersion();

				// If the schema version does not match, the database
				// is dropped and re-created.
				if (schemaVersion != Config.CurrentlySupportedDatabaseVersion)
				{
					// drop old db and re-create.
					SqlCeDataLayerUtilities.ForcedToCreateNewSchemaDB(Config.DatabaseFileName);
					// Re-creation drops the file, so it must be ensured again before the version
					// is re-read; if the new file is still not version 2, the SqlCE case
					// throws.
					SqlCeDataLayerUtilities.EnsureDatabaseFileExists(Config.DatabaseFileName);
					schemaVersion = CommonDatabaseMethods<System.Data.SqlServerCe.SqlCeCommand>.DatabaseVersion();
				}
				switch (Config.DataStoreType)
				{
					case Config.DataStores.SqlSvr:
					    SqlSvrDataLayer.EnsureDatabaseExists(Config.SqlSvrConnectionString);
						schemaVersion = CommonDatabaseMethods<System.Data.SqlClient.SqlCommand>.DatabaseVersion();
						// Falls through so the SQL Server version just read must also be 2 and the
						// same startup sequence runs; this only works because the SqlCE case
						// has no guard on the store type.
						goto case Config.DataStores.SqlCE;
						
					case Config.DataStores.SqlCE:
						// Check for A vanilla or running database. 
						if (schemaVersion != Config.CurrentlySupportedDatabaseVersion)
						{
							var errMsg = string.Format("Unsupported database schema version {0}.  Current Console supports database schema " +
								" version {1}.", schemaVersion, Config.CurrentlySupportedDatabaseVersion
							);
							throw new ConsoleException(errMsg);
						}
						Event.Register(EventCategory.Boot, EventMsgType.InformTerse, string.Format("Console version {0} - built on {1}", Config.ConsoleVersion, Config.BuildDate.ToLongDateString().Replace(",", "")));
                        Event.Register(EventCategory.Boot, EventMsgType.InformTerse, string.Format("Console started on {0} UTC", Config.StartDate));
                    
                        SqlCeDataLayerUtilities.OpenDBConnection();

						// Setup the measurement data structures.
						DuckMeasurement.InitMeasurements();
						
						//initialize the climate data
						ClimateAddr.Init();

						//start listening for incoming connections
						WebServer.Start();

						//start the mb climate refresh thread
                        ClimateAddr.StartRefresh();

                        //fire up the background thread that performs camera capture
                        CameraAddr.StartRefresh();

                        //sit here for ever until the console system is killed 
						Thread.Sleep(Timeout.Infinite);

						// Unreachable after the infinite sleep; kept so the case does not fall
						// into default.
						break;
					
					default:
						throw new ConsoleException("Unknown data store type.");	
				}
				
			}
			catch (System.Net.Sockets.SocketException) // port already in use.
			{
				string portNums = string.Empty;
				// ConnectionType 0 listens on both ports, so either may be the one taken; another
				// value leaves the port text empty.
				if (WebServer.ConnectionType == 1)
                    portNums = WebServer.ListenPortHTTP.ToString();
                if (WebServer.ConnectionType == 2)
                    portNums = WebServer.ListenPortHTTPS.ToString();
                if (WebServer.ConnectionType == 0)
                    portNums = WebServer.ListenPortHTTP + " or " + WebServer.ListenPortHTTPS;

				var msg = string.Format("It appears that {0} is already running.\n\nIf {0} is not running, it is possible that another application\nis already running on port {1}.", Util.ProductConsoleName, portNums);
				// Skips the dialog when running without a desktop, for example as a service, where
				// it would block; the log entry is always written.
				if (Environment.UserInteractive)
					MessageBox.Show(msg, Util.ProductConsoleName + " Error");
				Logger.Log(LogLevel.Error, msg);
				
			}
			catch (Exception e)
			{
				var msg = string.Format("An unexpected error occurred.  Please e-mail {1} with this text:\n\n{0}", e, OEM.variables.productSupport);
				if (Environment.UserInteractive)
					MessageBox.Show(msg, Util.ProductConsoleName + " Error");
				Logger.Log(LogLevel.Error, msg);
			}



		}
	}
}
