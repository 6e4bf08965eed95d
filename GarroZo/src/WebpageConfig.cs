/*
 * Serves the configuration page: one method first applies a posted form, then renders every
 * settings form with the current values. On a post it picks a single branch by which form field is
 * present. That branch checks the values through the parsing helpers on Config, WebServer, Login
 * and others, updates those shared static settings and saves the config file, all inside a lock on
 * this type. Parse and check messages are kept in local strings and printed in red under the
 * matching field during the render that follows. A licence that was entered but did not install is
 * kept in an instance field until the next render shows it, and the test email is sent on its own
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace GarroZo
{
	/// <summary>
	/// Page responder for the settings screen. Every form it writes posts back to its own KeyPath,
	/// so each setting is handled and rendered by the same WriteResponse call.
	/// </summary>
	public class WebpageConfig : WebServer.IPageResponder
	{
		/// <summary>
		/// Licence entered on the last post that did not install. It is kept so the licence form
		/// can show it again. It is replaced with an empty LicenseGroup after a successful install
		/// and again right after each render, so it lasts for one page only.
		/// </summary>
		private LicenseGroup newLicense = new LicenseGroup();
		/// <summary>
		/// Form field names used both when reading the post and when writing the input names, so
		/// each pair always matches. The two archive ages, the size limit, the log directory and
		/// the camera checkbox all travel in the one log settings form.
		/// </summary>
		private const string DATA_DIR_PARM = "dataDir";
		private const string IMAGE_DIR_PARM = "imageDir";
		private const string MEMORY_MODEL_PARM = "memoryModel";
		private const string EVENT_LOG_ARCHIVE_AGE_PARM = "eventLogArchiveAge";
		private const string DATA_LOG_ARCHIVE_AGE_PARM = "dataLogArchiveAge";
		private const string LOG_ARCHIVE_SIZE_LIMIT_MB_PARM = "logArchiveSizeLimitMB";
		private const string LOG_CAMERAS_PARM = "logCameras";
		private const string LOG_ARCHIVE_DIR_PARM = "logArchiveDir";

		#region IPageResponder Members
		public string Title { get { return "Configuration"; } }
		public string Heading { get { return "Config"; } }
		/// <summary>
		/// Every form on the page posts to this path, so each submit comes back through
		/// WriteResponse with methodPost set.
		/// </summary>
		public string KeyPath { get { return "/config"; } }
		public int Order { get { return 8; } }

		/// <summary>
		/// Handles an optional post and then writes the page body. The first part runs only when
		/// methodPost is present and changes at most one group of settings. The render part always
		/// runs, post or not, and reads the values just stored, so the page shows what was saved.
		/// </summary>
		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body)
		{
			bool ConfigChanged;
			int offset, storedValue;
			// Message slots filled while handling the post and read by the render. A null or empty
			// value means no message for that field; a non-null one adds a red row under it.
			string rStr = null, tStr = null, cvStr = null, vcStr = null, gmtOffsetStr = null;
			string wcnStr = null, wpStr = null, wpsStr = null, dStr = null, emailStr = null;
			string eventLogAgeStr = null, archAgeStr = null, sizeLimStr = null, logDirStr = null;
			string webCurrPW;
			string webNewPW1, webNewPW2, controlNewPW1, controlNewPW2, viewNewPW1, viewNewPW2, MemoryModelChoice, valueHolder;
			string updateCnxsStr = null, dirStr = null, camStr = null, imageStr = null;
			// Changes to the shared static settings and the config file happen under a lock on the
			// type object, so two posts are applied one after the other. The render below runs
			// outside the lock.
			lock (typeof(WebpageConfig))
			{
				// Settings change only for the administrator; other realms keep the camera form the page leaves them, and a licence as on the licence page.
				bool admin = querystringParms["Realm"].Equals("0");
				// Only posts change anything; a plain page load goes straight to rendering. Each
				// form carries a field the others lack, and the else-if chain takes the first
				// branch whose field is present, so one post changes one group. Every branch
				// except the licence and camera ones also needs admin, so a non-admin post of any
				// other form falls through and changes nothing.
				if (querystringParms.ContainsKey("methodPost"))
				{
					// Needs all three licence fields together; this branch does not test the
					// realm.
					if (querystringParms.ContainsKey("licRegTo")
					&& (querystringParms.ContainsKey("licEmail"))
					&& (querystringParms.ContainsKey("licCode")))
					{
						string licnewRegTo = querystringParms["licRegTo"];
						string licnewEmail = querystringParms["licEmail"];
						string licnewCode = querystringParms["licCode"];
						// A licence is tried only when it differs from the installed one in at
						// least one of the three fields, so resubmitting the installed licence
						// does nothing.
						if ((licnewRegTo != Config.InstalledLicense.RegisteredTo) || (licnewEmail != Config.InstalledLicense.Email) || (licnewCode != Config.InstalledLicense.Code))
						{
							// Stored in the field before the install attempt. If InstallNewLicense
							// returns false the field keeps it, and the licence form below shows
							// the rejected values again.
							newLicense = new LicenseGroup(licnewRegTo, licnewEmail, licnewCode);
							if (Config.InstallNewLicense(newLicense))
								newLicense = new LicenseGroup();
						}
					}
					else if (admin && (querystringParms.ContainsKey("tempUnit")))
					{
						// Values 1 to 4 come from the temperature radios below. A value that is
						// not a number makes int.Parse throw, which leaves the method before any
						// HTML is written; the same holds for the other int.Parse calls in these
						// branches.
						Config.TemperatureUnit = int.Parse(querystringParms["tempUnit"]);
						Config.SaveConfigFile();
					}
					else if (admin && (querystringParms.ContainsKey("defaultHomepage")))
					{
						// 0, 1 or 2 from the homepage radios. The page tells the user this change
						// only takes effect after a restart.
						Config.NewHomepage = int.Parse(querystringParms["defaultHomepage"]);
						Config.SaveConfigFile();
					}
					else if (admin && querystringParms.ContainsKey(IMAGE_DIR_PARM))
					{
						// The posted path is taken relative to the installation directory, and a
						// change is kept only when that file exists there. With a missing file,
						// imageStr holds the message, the stored path stays as it was, and the
						// message appears under the image field.
						string newOverviewImgDirValue = querystringParms[IMAGE_DIR_PARM];
						if (newOverviewImgDirValue != Config.OverviewImagePath)
						{
							// only change this value if something has actually changed
							if (File.Exists(Util.InstallationDirectory + '\\' + querystringParms[IMAGE_DIR_PARM]))
							{
								imageStr = null;
							}
							else
							{
								imageStr = "Image file " + Util.InstallationDirectory + '\\' + querystringParms[IMAGE_DIR_PARM] + " does not exist.";
							}
							if (string.IsNullOrEmpty(imageStr)) // if everything is fine, save it to the Config file.
							{
								Config.OverviewImagePath = newOverviewImgDirValue;
							}
						}
						// The config file is saved on every submit of this form, even when the
						// path is unchanged or rejected.
						Config.SaveConfigFile();
					}
					else if (admin && (querystringParms.ContainsKey("xyLocation")))
					{
						// Setting 1 also forces the overview cameras to "never", the same pair of
						// values the reset branch sets.
						Config.Draggable = int.Parse(querystringParms["xyLocation"]);
						if (1 == Config.Draggable)
						{
							Config.ShowOverviewCameras = "never";
						}
						Config.SaveConfigFile();
					}
					else if (admin && querystringParms.ContainsKey("resetOverview"))
					{
						// Lays the servers out left to right in steps of 100 pixels, five per row,
						// with rows 30 apart. Offset 0 gives (100, 300), 100 gives (200, 300) and
						// 400 gives (500, 300). Then 500 wraps to (100, 330) and 900 gives (500,
						// 330).
						offset = 0;
						foreach (ClimateAddr c in ClimateAddr.ClimateAddrs)
						{
							c.overview_x = (offset % 500) + 100;
							c.overview_y = 30 * (offset / 500) + 300;
							offset += 100;
						}
						// Positions are written to every ClimateAddr first, then saved once.
						ClimateAddr.SaveClimateAddrs();
						// After a reset the overview is left draggable with cameras hidden, the
						// same state as posting xyLocation 1.
						Config.Draggable = 1;
						Config.ShowOverviewCameras = "never";
						Config.SaveConfigFile();
					}
					else if (admin && (querystringParms.ContainsKey("webPortHTTP")) && (querystringParms.ContainsKey("webPortHTTPS")) && (querystringParms.ContainsKey("webCnxs")) && (querystringParms.ContainsKey("webTimeout")) && (querystringParms.ContainsKey("webUsePassword")) && (querystringParms.ContainsKey("connectionType")))
					{
						// Set by any part of this branch that actually changes a value. The config
						// file is saved once at the end, and only if it is true.
						ConfigChanged = false;

						int m = 0;
						// Each parse helper returns null when it accepts the text and writes the
						// number through its ref argument; a returned string is the message for
						// that field. A value is stored only when it parses and differs from the
						// current one.
						wcnStr = WebServer.ParseMaxConnectionsStr(querystringParms["webCnxs"], ref m);
						if ((wcnStr == null) && (m != WebServer.MaxConnections))
						{
							WebServer.MaxConnections = m;
							ConfigChanged = true;
						}
						int t = 0;
						tStr = WebServer.ParseMaxConnectionTimeoutStr(querystringParms["webTimeout"], ref t);
						if ((tStr == null) && (t != WebServer.MaxConnectionTimeout))
						{
							WebServer.MaxConnectionTimeout = t;
							ConfigChanged = true;
						}
						int p = 0;
						// The HTTP port is checked with the current HTTPS port as the third
						// argument. The HTTPS port below is checked against ListenPortHTTP, which
						// by then already holds any new HTTP port stored here.
						rStr = WebServer.ParseListenPortStr(querystringParms["webPortHTTP"], ref p, WebServer.ListenPortHTTPS);
						if ((rStr == null) && (p != WebServer.ListenPortHTTP))
						{
							WebServer.ListenPortHTTP = p;
							ConfigChanged = true;
						}
						int s = 0;
						string sStr = WebServer.ParseListenPortStr(querystringParms["webPortHTTPS"], ref s, WebServer.ListenPortHTTP);
						if ((sStr == null) && (s != WebServer.ListenPortHTTPS))
						{
							WebServer.ListenPortHTTPS = s;
							ConfigChanged = true;
						}
						// Both ports share one message row on the page, so only one message is
						// kept, and the HTTP one wins when both fail.
						rStr = rStr ?? sStr;
						string sPW = querystringParms["webUsePassword"];
						// Only an actual switch between yes and no clears the login state. Posting
						// the current choice again leaves keys, realms and the cookie flag
						// untouched.
						if ((sPW == "yes") && (!WebServer.UsePassword))
						{
							WebServer.UsePassword = true;
							// Clear old Keys and realm whenever changing pw
							Login.Keys = null;
							Login.realm.Clear();
							Login.LoggedInWithCookie = false;
							ConfigChanged = true;
						}
						else if ((sPW == "no") && (WebServer.UsePassword))
						{
							WebServer.UsePassword = false;
							// Clear old Keys and realm whenever changing pw
							Login.Keys = null;
							Login.realm.Clear();
							Login.LoggedInWithCookie = false;
							ConfigChanged = true;
						}
						// Radio values map to stored numbers: http is 1, https is 2 and both is 0.
						// The same numbers pick the checked radio and the restart banner's port
						// text below.
						string cType = querystringParms["connectionType"];
						if ((cType == "http") && (WebServer.ConnectionType != 1))
						{
							WebServer.ConnectionType = 1;
							ConfigChanged = true;
						}
						else if ((cType == "https") && (WebServer.ConnectionType != 2))
						{
							WebServer.ConnectionType = 2;
							ConfigChanged = true;
						}
						else if ((cType == "both") && (WebServer.ConnectionType != 0))
						{
							WebServer.ConnectionType = 0;
							ConfigChanged = true;
						}

						//begin get password value posted from the form
						webCurrPW = querystringParms["webCurrPassword"];
						webNewPW1 = querystringParms["webNewPassword1"];
						webNewPW2 = querystringParms["webNewPassword2"];
						// Computed once and shared by the admin, control and view blocks. The
						// posted current password is hashed with ConvertToMD5 and compared with
						// the stored Login.Password, which holds a hash made the same way.
						bool CurrPWMatches = false;
						controlNewPW1 = querystringParms["webControlNewPassword1"];
						controlNewPW2 = querystringParms["webControlNewPassword2"];
						viewNewPW1 = querystringParms["webViewNewPassword1"];
						viewNewPW2 = querystringParms["webViewNewPassword2"];
						//end posted form password value

						if (Login.ConvertToMD5(webCurrPW) == Login.Password)
							CurrPWMatches = true;

						// change the def 'admin' password
						if ((webCurrPW != "") && (WebServer.UsePassword))
						{
							// Success needs a matching current password and two equal, non-empty
							// new entries; otherwise the else-ifs pick one message, checked in
							// that order. The three blocks run independently, and only when the
							// current box is filled and protection is on. That test sees a switch
							// made earlier in this same post. With a correct admin password and
							// only the control pair filled, the control password changes while the
							// admin and view blocks each report the blank-password message.
							if ((CurrPWMatches) && (webNewPW1 == webNewPW2) && (webNewPW1 != ""))
							{
								ConfigChanged = true;
								// Stores the hash, not the text, matching how the current password
								// is compared above. Setting ConfigChanged makes sure the new hash
								// reaches the config file.
								Login.Password = Login.ConvertToMD5(webNewPW1);
								wpStr = "Admin Password successfully changed";
							}
							else if (!CurrPWMatches)
							{
								wpStr = "Admin: The given administrator password is incorrect, password not changed.";
							}
							else if ((webNewPW1 == "") || (webNewPW2 == ""))
							{
								wpStr = "Admin: The new admin password cannot be blank, password not changed.";
							}
							else if (webNewPW1 != webNewPW2)
							{
								wpStr = "Admin: The new admin password must be identical in both boxes, password not changed.";
							}
						}

						//change the control setting
						if ((webCurrPW != "") && (WebServer.UsePassword))
						{
							// Same rule as the admin block but stores ControlPassword. The admin
							// password only authorises the change here and is not replaced.
							if ((CurrPWMatches) && (controlNewPW1 == controlNewPW2) && (controlNewPW1 != ""))
							{
								ConfigChanged = true;
								Login.ControlPassword = Login.ConvertToMD5(controlNewPW1);
								cvStr = "Control Password successfully changed";
							}
							else if (!CurrPWMatches)
							{
								cvStr = "Control: The given administrator password is incorrect, password not changed.";
							}
							else if ((controlNewPW1 == "") || (controlNewPW2 == ""))
							{
								cvStr = "Control: The new control password cannot be blank, password not changed.";
							}
							else if (controlNewPW1 != controlNewPW2)
							{
								cvStr = "Control: The new control password must be identical in both boxes, password not changed.";
							}
						}

						// change the view setting
						if ((webCurrPW != "") && (WebServer.UsePassword))
						{
							// Same rule again for ViewPassword, with its own message slot.
							if ((CurrPWMatches) && (viewNewPW1 == viewNewPW2) && (viewNewPW1 != ""))
							{
								ConfigChanged = true;
								Login.ViewPassword = Login.ConvertToMD5(viewNewPW1);
								vcStr = "View Password successfully changed";
							}
							else if (!CurrPWMatches)
							{
								vcStr = "View: The given administrator password is incorrect, password not changed.";
							}
							else if ((viewNewPW1 == "") || (viewNewPW2 == ""))
							{
								vcStr = "View: The new view password cannot be blank, password not changed.";
							}
							else if (viewNewPW1 != viewNewPW2)
							{
								vcStr = "View: The new view password must be identical in both boxes, password not changed.";
							}
						}

						int sst = 0;
						// Same null-or-message contract as the web server parsers. The page text
						// tells the user that 0 means an indefinite session.
						wpsStr = Login.ParseSessionTimeoutStr(querystringParms["webSessionTimeout"], ref sst);
						if ((wpsStr == null) && (sst != Login.SessionTimeout))
						{
							Login.SessionTimeout = sst;
							ConfigChanged = true;
						}

						// One save covers every change above, so a post that only repeats current
						// values writes nothing.
						if (ConfigChanged)
						{
							Config.SaveConfigFile();
						}
					}
					else if (admin && querystringParms.ContainsKey("gmtOffset"))
					{
						ConfigChanged = false;
						// WebUpdateGMTOffset takes the posted (+/-)hh:mm text and returns null
						// when it accepts it; the file is saved only in that case.
						gmtOffsetStr = TimeKeeper.WebUpdateGMTOffset(querystringParms["gmtOffset"]);
						if (gmtOffsetStr == null)
						{
							ConfigChanged = true;
						}
						if (ConfigChanged)
						{
							Config.SaveConfigFile();
						}
					}
					else if (admin && querystringParms.ContainsKey("camPerRow"))
					{
						// Values outside 3 to 7, the options the select offers, are ignored
						// without a message.
						int newCamPerRow = int.Parse(querystringParms["camPerRow"]);
						if (newCamPerRow >= 3 && newCamPerRow <= 7)
						{
							Config.DashboardCamerasPerRow = newCamPerRow;
							Config.SaveConfigFile();
						}
					}
					else if ((querystringParms.ContainsKey("camPass")) && (querystringParms.ContainsKey("camUser")))
					{
						ConfigChanged = false;
						// The hidden id field names the camera. An unknown id leaves every camera
						// untouched and sets a message.
						CameraAddr cam = CameraAddr.GetById(int.Parse(querystringParms["id"]));
						if (cam == null)
						{
							camStr = "Can not get the Camera";
						}
						else
						{
							// TryGetValue overwrites this initial value. Both keys are known to be
							// present from the branch condition.
							valueHolder = "";		// used for TryGetValue results
							querystringParms.TryGetValue("camUser", out valueHolder);
							// The username is always written and the camera list saved, even when
							// the name is unchanged.
							ConfigChanged = true;
							cam.Username = valueHolder;

							// The password box is filled with Util.MaskAstring of the stored
							// password, so an untouched box posts that mask back and the old
							// password stays.
							querystringParms.TryGetValue("camPass", out valueHolder);
							// only update the password if the value is not a mask, i.e. it has been changed
							if (!Util.StringIsMask(valueHolder))
							{
								cam.Password = valueHolder;
							}
						}
						if (ConfigChanged)
						{
							CameraAddr.SaveCameraAddr();
						}
					}
					else if (admin && (querystringParms.ContainsKey("fwUpdateCnxs")) && (querystringParms.ContainsKey("fwDir")))
					{
						ConfigChanged = false;
						int u = 0;
						// Same null-or-message contract; the update connection count is stored
						// only when accepted and different.
						updateCnxsStr = ClimateFirmware.ParseUpdateConnections(querystringParms["fwUpdateCnxs"], ref u);
						if ((updateCnxsStr == null) && (u != ClimateFirmware.UpdateConnections))
						{
							ClimateFirmware.UpdateConnections = u;
							ConfigChanged = true;
						}
						string dir = querystringParms["fwDir"];
						// ParseArchiveDirectory returns null when it accepts the directory text;
						// otherwise its message is shown under the field.
						dirStr = FirmwareArchive.ParseArchiveDirectory(dir);
						if ((dirStr == null) && (dir != FirmwareArchive.ArchiveDirectory))
						{
							FirmwareArchive.ArchiveDirectory = dir;
							ConfigChanged = true;
						}
						// Runs on every submit of this form, changed or not, which the "Click
						// 'Update' to rescan" hint next to the field relies on.
						FirmwareArchive.RefreshKnownArchives();
						if (ConfigChanged)
						{
							Config.SaveConfigFile();
						}
					}
					else if (admin && querystringParms.ContainsKey(DATA_DIR_PARM))
					{
						// A valid new path goes into NewDataPath, not DataPath. The page says the
						// change waits for a restart, and the field below shows NewDataPath until
						// then. A rejected path leaves both unchanged and shows dStr.
						dStr = Config.ParseDirectoryNameValidity(querystringParms[DATA_DIR_PARM]);

						string newDataPath = querystringParms[DATA_DIR_PARM];
						if (string.IsNullOrEmpty(dStr) && newDataPath != Config.DataPath)
						{
							Config.NewDataPath = newDataPath;
							Config.SaveConfigFile();
						}
					}
					else if (admin && querystringParms.ContainsKey(MEMORY_MODEL_PARM))
					{
						MemoryModelChoice = querystringParms[MEMORY_MODEL_PARM];
						// The radios post the enum member names, written by formatting the enum
						// values, so Enum.Parse maps them back. Any other text makes Enum.Parse
						// throw.
						Config.MemoryModel = (Config.MemoryModels)Enum.Parse(typeof(Config.MemoryModels), MemoryModelChoice);
						Config.SaveConfigFile();
					}
					else if (admin && querystringParms.ContainsKey(EVENT_LOG_ARCHIVE_AGE_PARM))
					{
						// Set when any log setting changes, and the file is saved once at the end
						// only then. All the log fields arrive in this one form, and storedValue
						// is reused as the out value of each parse in turn.
						bool bNonRestartChange = false;
						eventLogAgeStr = Config.ParseEventLogArchiveAge(querystringParms[EVENT_LOG_ARCHIVE_AGE_PARM], out storedValue);
						if (null == eventLogAgeStr && storedValue != Config.EventLogArchiveAge)
						{
							Config.EventLogArchiveAge = storedValue;
							bNonRestartChange = true;
						}
						archAgeStr = Config.ParseDataLogArchiveAge(querystringParms[DATA_LOG_ARCHIVE_AGE_PARM], out storedValue);
						if (null == archAgeStr && storedValue != Config.DataLogArchiveAge)
						{
							Config.DataLogArchiveAge = storedValue;
							bNonRestartChange = true;
						}
						sizeLimStr = Config.ParseLogArchiveSizeLimitMB(querystringParms[LOG_ARCHIVE_SIZE_LIMIT_MB_PARM], out storedValue);
						if (null == sizeLimStr && storedValue != Config.LogArchiveSizeLimitMB)
						{
							Config.LogArchiveSizeLimitMB = storedValue;
							bNonRestartChange = true;
						}
						// An unchecked checkbox is left out of the post entirely, so a missing
						// logCameras key means off. Only a real change, from 0 to 1 or from 1 to
						// 0, counts.
						if (querystringParms.ContainsKey(LOG_CAMERAS_PARM))
						{
							if (0 == Config.LogCameras)
							{
								Config.LogCameras = 1;
								bNonRestartChange = true;
							}
						}
						else
						{
							if (1 == Config.LogCameras)
							{
								Config.LogCameras = 0;
								bNonRestartChange = true;
							}
						}

						// Same directory check as the data path, but a valid new path is stored
						// straight into LogArchiveBasePath.
						logDirStr = Config.ParseDirectoryNameValidity(querystringParms[LOG_ARCHIVE_DIR_PARM]);

						string newLogArchiveBasePathValue = querystringParms[LOG_ARCHIVE_DIR_PARM];
						if (logDirStr == null && newLogArchiveBasePathValue != Config.LogArchiveBasePath)
						{
							Config.LogArchiveBasePath = newLogArchiveBasePathValue;
							bNonRestartChange = true;
						}

						if (bNonRestartChange)
						{
							Config.SaveConfigFile();
						}
					}
					else if (admin && querystringParms.ContainsKey("vender"))
					{
						// The radio value picks a preset. Nothing happens when the stored choice
						// is posted again, so a repeat submit does not reset edited email
						// settings.
						int vendor = int.Parse(querystringParms["vender"]);
						if (vendor != Config.EmailVendor)
						{
							Config.EmailVendor = vendor;

							// Presets 1 to 3 set the server, port, SSL flag and a sample username,
							// and clear the password and sender address. Choice 4 clears server,
							// port, SSL, username and password but keeps the sender address, which
							// only that choice lets the user edit. Any other number is stored and
							// saved with no other change.
							if (vendor == 1)// set values for gmail server
							{
								Config.EmailSMTPServer = "smtp.gmail.com";
								Config.EmailSMTPPort = 587;
								Config.EmailSSLEnabled = 1;
								Config.EmailUsername = "JohnDoe@gmail.com";
								Config.EmailPassword = "";
								Config.EmailFromAddress = "";
							}
							else if (vendor == 2) // set values for Yahoo server
							{
								Config.EmailSMTPServer = "smtp.mail.yahoo.com";
								Config.EmailSMTPPort = 587;
								Config.EmailSSLEnabled = 0;
								Config.EmailUsername = "JohnDoe@yahoo.com";
								Config.EmailPassword = "";
								Config.EmailFromAddress = "";
							}
							else if (vendor == 3) // set values for Hotmail server
							{
								Config.EmailSMTPServer = "smtp.live.com";
								Config.EmailSMTPPort = 25;
								Config.EmailSSLEnabled = 1;
								Config.EmailUsername = "JohnDoe@hotmail.com";
								Config.EmailPassword = "";
								Config.EmailFromAddress = "";
							}
							else if (vendor == 4) // others, clear the server settings
							{
								Config.EmailSMTPServer = "";
								Config.EmailSMTPPort = 0;
								Config.EmailSSLEnabled = 0;
								Config.EmailUsername = "";
								Config.EmailPassword = "";
							}
							Config.SaveConfigFile();
						}
					}
					else if (admin && querystringParms.ContainsKey("SMTP"))
					{
						bool emailSettingsChanged = false;
						// Each field is compared with its stored value and written only when it
						// differs; emailSettingsChanged then decides the single save.
						string tempstr = querystringParms["SMTP"];
						if (tempstr != Config.EmailSMTPServer)
						{
							Config.EmailSMTPServer = tempstr;
							emailSettingsChanged = true;
						}

						int tempint = 0;

						try
						{
							// A port that is not a number sets emailStr and leaves tempint at 0,
							// so the comparison below then stores 0 as the port.
							tempint = int.Parse(querystringParms["Port"]);
						}
						catch
						{
							emailStr = "port number is not valid";
						}

						if (tempint != Config.EmailSMTPPort)
						{
							Config.EmailSMTPPort = tempint;
							emailSettingsChanged = true;
						}
						// SSL comes from the 1 or 0 radio pair. Unlike the port it has no try, so
						// a missing or non-numeric value throws out of the method.
						tempint = int.Parse(querystringParms["SSL"]);
						if (tempint != Config.EmailSSLEnabled)
						{
							Config.EmailSSLEnabled = tempint;
							emailSettingsChanged = true;
						}

						tempstr = querystringParms["emailUser"];
						if (tempstr != Config.EmailUsername)
						{
							Config.EmailUsername = tempstr;
							emailSettingsChanged = true;
						}

						tempstr = querystringParms["emailPass"];
						// The password box shows the masked stored password, so a posted mask
						// means the box was untouched and it is skipped.
						if (!Util.StringIsMask(tempstr) && tempstr != Config.EmailPassword)
						{
							Config.EmailPassword = tempstr;
							emailSettingsChanged = true;
						}

						tempstr = querystringParms["dest1"];
						if (tempstr != Config.EmailToAddress1)
						{
							Config.EmailToAddress1 = tempstr;
							emailSettingsChanged = true;
						}

						tempstr = querystringParms["dest2"];
						if (tempstr != Config.EmailToAddress2)
						{
							Config.EmailToAddress2 = tempstr;
							emailSettingsChanged = true;
						}

						tempstr = querystringParms["dest3"];
						if (tempstr != Config.EmailToAddress3)
						{
							Config.EmailToAddress3 = tempstr;
							emailSettingsChanged = true;
						}

						tempstr = querystringParms["title"];
						if (tempstr != Config.EmailTitle)
						{
							Config.EmailTitle = tempstr;
							emailSettingsChanged = true;
						}

						// The sender field is on the form only when the provider is 4, so it is
						// read only then; for other providers the preset value stays.
						if (Config.EmailVendor == 4) // others, fromaddress can be configured.
						{
							tempstr = querystringParms["fromaddr"];
							if (tempstr != Config.EmailFromAddress)
							{
								Config.EmailFromAddress = tempstr;
								emailSettingsChanged = true;
							}
						}

						if (emailSettingsChanged)
						{
							Config.SaveConfigFile();
						}
					}
					else if (admin && querystringParms.ContainsKey("testemail")) // test email from here.
					{
						// Sending runs on a new thread so the page is written without waiting for
						// the mail server. The button named testemail is what selects this branch.
						Thread testEmail = new Thread(this.SendTestEmail);	//Thread
						testEmail.Name = "send a test email";  //naming it
						testEmail.Start();
					}
					else if (admin && querystringParms.ContainsKey("emailalert"))
					{
						// Called on every submit of the alert form, before the new values are
						// stored; the button label "Update & Restart Counter" refers to this.
						Util.PurgeTimeList();
						string checkboxvalue = querystringParms["emailalert"];
						// The radios post "on" or "off"; any value other than "on" turns alerts
						// off.
						if (checkboxvalue == "on")
						{
							Config.EmailAlert = true;
						}
						else
						{
							Config.EmailAlert = false;
						}

						// alertnumber comes from the 1-to-10 select and alerttimespan from the
						// minute values of the select below.
						Config.AlertNumber = int.Parse(querystringParms["alertnumber"]);

						Config.AlertTimeSpan = int.Parse(querystringParms["alerttimespan"]);

						Config.SaveConfigFile();
					}
				}
			}


			body.WriteLine("<hr>");
			// After a change that schedules a restart, the page names the port or ports to
			// reconnect on, using the settings as just stored. ConnectionType 1 gives the HTTP
			// port, 2 the HTTPS port and 0 both. For example, HTTP 8080 and HTTPS 8443 with type 0
			// give "8080 by HTTP or 8443 by HTTPS".
			if (WebServer.RestartInitiated)
			{
				String portNumbers = String.Empty;
				if (WebServer.ConnectionType == 1)
				{
					portNumbers = WebServer.ListenPortHTTP + " by HTTP";
				}
				if (WebServer.ConnectionType == 2)
				{
					portNumbers = WebServer.ListenPortHTTPS + " by HTTPS";
				}
				if (WebServer.ConnectionType == 0)
				{
					portNumbers = WebServer.ListenPortHTTP + " by HTTP or " + WebServer.ListenPortHTTPS + " by HTTPS";
				}

				body.WriteLine("<h2><span style='color: green; font-weight: bold;'>The WebServer is scheduled to restart in {0} seconds.<br>Please connect to the WebServer using the port {1} after this time. If no response, please do a manual restart in Windows Services.</span></h2>", WebServer.RestartDelaySecs, portNumbers);
			}
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>WebServer Settings</td></tr>");
			body.WriteLine("<tr>");
			// The trailing 5 fills {3}, the input box width. The range shown comes from the
			// server's own bounds, the same ones the parse helpers apply.
			body.WriteLine("<td style='text-align: right;'>Listening Port HTTP:</td><td><input size={3} type=text name='webPortHTTP' value='{0}'/></td><td>Valid Range [{1}, {2}]</td>", WebServer.ListenPortHTTP, WebServer.MinListenPort, WebServer.MaxListenPort, 5);
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Listening Port HTTPS:</td><td><input size={3} type=text name='webPortHTTPS' value='{0}'/></td><td>Valid Range [{1}, {2}]</td>", WebServer.ListenPortHTTPS, WebServer.MinListenPort, WebServer.MaxListenPort, 5);
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Connection Type:</td><td colspan='2'><input type='radio' name='connectionType' id='connectionTypeHTTP' value='http' {0} /><label for='connectionTypeHTTP'> HTTP only</label><br />" +
				"<input type='radio' name='connectionType' id='connectionTypeHTTPS' value='https' {1} /><label for='connectionTypeHTTPS'> HTTPS only</label><br />" +
				"<input type='radio' name='connectionType' id='connectionTypeBOTH' value='both' {2} /><label for='connectionTypeBOTH'> Both HTTP and HTTPS </label></td>", (WebServer.ConnectionType == 1 ? "checked='checked' " : ""), (WebServer.ConnectionType == 2 ? "checked='checked' " : ""), (WebServer.ConnectionType == 0 ? "checked='checked' " : ""));
			body.WriteLine("</tr>");
			// rStr holds the message for either port, so it sits under both port rows.
			if ((rStr != null))
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", rStr);
			}
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Concurrent Connections:</td><td><input size={3} type=text name='webCnxs' value='{0}'/></td><td>Valid Range [{1}, {2}]</td>", WebServer.MaxConnections, WebServer.MinMaxConnections, WebServer.MaxMaxConnections, 5);
			body.WriteLine("</tr>");
			if ((wcnStr != null))
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", wcnStr);
			}
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Connection Timeout:</td><td><input size={3} type=text name='webTimeout' value='{0}'/></td><td>Valid Range [{1}, {2}] (Seconds)</td>", WebServer.MaxConnectionTimeout, WebServer.MinMaxConnectionTimeout, WebServer.MaxMaxConnectionTimeout, 5);
			body.WriteLine("</tr>");
			if ((tStr != null))
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", tStr);
			}
			// The password rows appear for the admin realm, and for everyone in lock mode. The
			// Update button is enabled only for admin outside lock mode, so other viewers see the
			// fields but cannot submit them.
			if (Util.LockMode || (querystringParms["Realm"].Equals("0")))
			{
				body.WriteLine("<tr>");
				body.WriteLine("<td style='text-align: right;'>Password Protected:</td><td colspan='2'><input type='radio' name='webUsePassword' id='webUsePasswordYes' value='yes' {0} /><label for='webUsePasswordYes'> Yes</label><br /><input type='radio' name='webUsePassword' id='webUsePasswordNo' value='no' {1} /><label for='webUsePasswordNo'> No</label></td>", (WebServer.UsePassword ? "checked='checked' " : ""), (WebServer.UsePassword ? "" : "checked='checked' "));
				body.WriteLine("</tr>");
				// Change for password access.
				body.WriteLine("<tr>");
				// Change the default 'admin' password
				body.WriteLine("<td style='text-align: right; vertical-align: top; padding-bottom: 1em;'>Administrator Password:<br /><br /><small><i>(To change, type the admin<br />password into the top box<br />and then a new password<br />into the right two boxes.)</i></small></td><td colspan='2' style='vertical-align: top;'><input size='20' type='password' name='webCurrPassword' /><br /><br /><input size='20' type='password' name='webNewPassword1' /><br /><input size='20' type='password' name='webNewPassword2' /></td>");
				body.WriteLine("</tr>");
				body.WriteLine("<tr>");
				// Change default 'control' password
				body.WriteLine("<td style='text-align: right; vertical-align: top; padding-bottom: 1em;'>Control Password:<br /><br /><small><i>(To change, type the admin<br />password into the top box<br />and then a new password<br />into the right two boxes.)</i></small></td><td colspan='2' style='vertical-align: top;'><br /><br /><input size='20' type='password' name='webControlNewPassword1' /><br /><input size='20' type='password' name='webControlNewPassword2' /></td>");
				body.WriteLine("</tr>");
				body.WriteLine("<tr>");
				// Change default 'view' password
				body.WriteLine("<td style='text-align: right; vertical-align: top; padding-bottom: 1em;'>View Password:<br /><br /><small><i>(To change, type the admin<br />password into the top box<br />and then a new password<br />into the right two boxes.)</i></small></td><td colspan='2' style='vertical-align: top;'><br /><br /><input size='20' type='password' name='webViewNewPassword1' /><br /><input size='20' type='password' name='webViewNewPassword2' /></td>");
				body.WriteLine("</tr>");
				// Each of the three password results has its own row, so one submit can show up to
				// three messages.
				if ((wpStr != null))
				{
					body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", wpStr);
				}
				if ((cvStr != null))
				{
					body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", cvStr);
				}
				if ((vcStr != null))
				{
					body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", vcStr);
				}
			}
			// Session timeout value.
			body.WriteLine("<tr>");
			// {0} is the current value, {1} and {2} the bounds, and {3} the box width of 5, the
			// same layout as the port rows.
			body.WriteLine("<td style='text-align: right;'>Login Session Timeout:</td><td><input type='text' name='webSessionTimeout' value='{0}' size='{3}' /></td><td>Valid Range [{1}, {2}] (Minutes; \"0\" will be interpreted as \"indefinitely\")</td>", Login.SessionTimeout, Login.MinSessionTimeout, Login.MaxSessionTimeout, 5);
			body.WriteLine("</tr>");
			if ((wpsStr != null))
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", wpsStr);
			}

			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			// Every form's submit is disabled unless the viewer is admin and lock mode is off; the
			// same test repeats for the forms below.
			body.WriteLine("<tr><td><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			body.WriteLine("<hr>");

			// Time Settings Editing
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Time Settings</td></tr>");
			body.WriteLine("<tr>");
			// Shows the current offset in the same text format that the gmtOffset branch expects
			// back.
			body.WriteLine("<td style='text-align: right;'>Offset from GMT/UTC:</td><td><input size='6' type=text name='gmtOffset' value='{0}'/></td><td>Format (+/-)hh:mm</td>", TimeKeeper.GMTOffsetString);
			body.WriteLine("</tr>");
			if ((gmtOffsetStr != null))
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", gmtOffsetStr);
			}
			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");

			body.WriteLine("</form>");
			body.WriteLine("<hr>");
			// Time Settings editor code above

			// Email Setting Editing
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3> Email Settings</td></tr>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3> 1. choose an email account</td></tr>");
			body.WriteLine("<tr>");
			// The radios are named vender, the exact key the preset branch tests, so both sides
			// must keep that spelling.
			body.WriteLine(
			"<td colspan='2'><input type='radio' name='vender' id='gmail' value='1' {0} /><label for='gmail'> Gmail</label><input type='radio' name='vender' id='yahoo' value='2' {1} /><label for='yahoo'> Yahoo Mail </label><input type='radio' name='vender' id='hotmail' value='3' {2} /><label for='hotmail'> Hotmail</label><input type='radio' name='vender' id='others' value='4' {3} /><label for='others'> Others</label></td>",
			Config.EmailVendor == 1 ? "checked='checked' " : "",
			Config.EmailVendor == 2 ? "checked='checked' " : "",
			Config.EmailVendor == 3 ? "checked='checked' " : "",
			Config.EmailVendor == 4 ? "checked='checked' " : "");
			body.WriteLine("</tr>");
			body.WriteLine("</table>");
			// Submit pressed will save the default newSelection.
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");

			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3> 2. account and email settings </td></tr>");
			body.WriteLine("<tr>");
			// Stored strings are HTML-encoded before going into value attributes, so a quote or
			// angle bracket in a stored value stays inside the attribute.
			body.WriteLine(
			"<td style='text-align: right;'>From Email SMTP Server:<input size=35 type=text name='SMTP' value='{0}' /></td><td colspan='2'>Port:<input size=5 type=text name='Port' value='{1}' /></td>",
			WebUtility.HtmlEncode(Config.EmailSMTPServer), Config.EmailSMTPPort);
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine(
			"<td style='text-align: right;' ><input type='radio' name='SSL' value='1' {0} /><label for='gmail'>SSL enabled</label><input type='radio' name='SSL' value='0' {1} /><label for='yahoo'> SSL not enabled</label></td>",
			Config.EmailSSLEnabled == 1 ? "checked='checked' " : "",
			Config.EmailSSLEnabled == 0 ? "checked='checked' " : "");
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			// The password box gets MaskAstring of the stored password, never the password itself,
			// and the post handler treats that mask as "unchanged".
			body.WriteLine(
			"<td style='text-align: right;'>From Email Username: <input size='35' type=text name='emailUser' value='{0}'/></td><td colspan='2'>Password: <input size='15' type=password name='emailPass' value='{1}'/></td>",
			WebUtility.HtmlEncode(Config.EmailUsername), Util.MaskAstring(Config.EmailPassword));
			body.WriteLine("</tr>");
			body.WriteLine("<tr><td style='text-align: right;'>Config your own email title :<input size='35' type=text name='title' value='{0}' /></td></tr>", WebUtility.HtmlEncode(Config.EmailTitle));
			// The sender field exists only for provider 4, matching the branch that reads fromaddr
			// only then.
			if (Config.EmailVendor == 4) //others
			{
				body.WriteLine("<tr><td style='text-align: right;'>From Email address :<input size='35' type=text name='fromaddr' value='{0}' /></td></tr>", WebUtility.HtmlEncode(Config.EmailFromAddress));
			}
			body.WriteLine("<tr><td style='text-align: right;'>To address 1 :<input size='35' type=text name='dest1' value='{0}' /></td></tr>", WebUtility.HtmlEncode(Config.EmailToAddress1));
			body.WriteLine("<tr><td style='text-align: right;'>To address 2 :<input size='35' type=text name='dest2' value='{0}' /></td></tr>", WebUtility.HtmlEncode(Config.EmailToAddress2));
			body.WriteLine("<tr><td style='text-align: right;'>To address 3 :<input size='35' type=text name='dest3' value='{0}' /></td></tr>", WebUtility.HtmlEncode(Config.EmailToAddress3));
			if (emailStr != null)
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", emailStr);
			}
			body.WriteLine("</table>");
			// Submit pressed will save the default newSelection.
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");

			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3> 3. send a test email</td></tr>");
			body.WriteLine("</table>");
			// Submit pressed will save the default newSelection.
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			// This submit is named testemail, and its presence alone selects the test-email
			// branch; the form has no other fields.
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit name='testemail' value='Send' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			body.WriteLine("<hr>");
			// Start Alerts Code
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Alert Frequency Settings</td></tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Email Alerts:</td><td colspan='1'><input type='radio' name='emailalert' value='on' {0} /><label> On</label><br /><input type='radio' name='emailalert' value='off' {1} /><label> Off</label></td>", (Config.EmailAlert ? "checked='checked' " : ""), (Config.EmailAlert ? "" : "checked='checked' "));
			body.WriteLine("<td nowrap='nowrap' style='text-align:right'>&nbsp; &nbsp; &nbsp; &nbsp; &nbsp; No more than </td><td><select style='text-align:left' name='alertnumber' >");
			// The stored count marks the selected option; a stored value outside 1 to 10 leaves
			// none marked.
			body.WriteLine("<option value='1' {0}>1</option>", (Config.AlertNumber == 1 ? "selected" : String.Empty));
			body.WriteLine("<option value='2' {0}>2</option>", (Config.AlertNumber == 2 ? "selected" : String.Empty));
			body.WriteLine("<option value='3' {0}>3</option>", (Config.AlertNumber == 3 ? "selected" : String.Empty));
			body.WriteLine("<option value='4' {0}>4</option>", (Config.AlertNumber == 4 ? "selected" : String.Empty));
			body.WriteLine("<option value='5' {0}>5</option>", (Config.AlertNumber == 5 ? "selected" : String.Empty));
			body.WriteLine("<option value='6' {0}>6</option>", (Config.AlertNumber == 6 ? "selected" : String.Empty));
			body.WriteLine("<option value='7' {0}>7</option>", (Config.AlertNumber == 7 ? "selected" : String.Empty));
			body.WriteLine("<option value='8' {0}>8</option>", (Config.AlertNumber == 8 ? "selected" : String.Empty));
			body.WriteLine("<option value='9' {0}>9</option>", (Config.AlertNumber == 9 ? "selected" : String.Empty));
			body.WriteLine("<option value='10' {0}>10</option>", (Config.AlertNumber == 10 ? "selected" : String.Empty));
			body.WriteLine("</select></td>");
			body.WriteLine("<td nowrap='nowrap' style='text-align:right'>email alert(s) in </td><td><select style='text-align:left' name='alerttimespan' >");
			// Spans are in minutes: 60 is an hour, 480 eight hours, 1440 a day and 7200 five days.
			// {1} carries the posted number, so the label and the value sit in one call.
			body.WriteLine("<option value={1} {0}>10 minutes</option>", (Config.AlertTimeSpan == 10 ? "selected" : String.Empty), 10);
			body.WriteLine("<option value={1} {0}>1 hour</option>", (Config.AlertTimeSpan == 60 ? "selected" : String.Empty), 60);
			body.WriteLine("<option value={1} {0}>8 hours</option>", (Config.AlertTimeSpan == 480 ? "selected" : String.Empty), 480);
			body.WriteLine("<option value={1} {0}>1 day</option>", (Config.AlertTimeSpan == 1440 ? "selected" : String.Empty), 1440);
			body.WriteLine("<option value={1} {0}>5 days</option>", (Config.AlertTimeSpan == 7200 ? "selected" : String.Empty), 7200);
			body.WriteLine("</select></td><td> ( to ignore spammer alerts ) </td>");
			body.WriteLine("</tr>");
			body.WriteLine("</table>");
			// Submit pressed will save the default newSelection.
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update & Restart Counter' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			// End Alert Code
			body.WriteLine("<hr>");
			// overview settings.
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Overview Settings</td></tr>");
			// Values 0, 1 and 2 are the NewHomepage codes stored by the defaultHomepage branch.
			body.WriteLine(
			"<tr><td colspan='2'><input type='radio' name='defaultHomepage' id='dashboard' value='0' {0} /><label for='tempUnitF'> Dashboard as default homepage</label><input type='radio' name='defaultHomepage' id='overview' value='1' {1} /><label for='overview'> Overview as default homepage</label><input type='radio' name='defaultHomepage' id='onlyone' value='2' {2} /><label for='onlyone'> Only Dashboard as homepage, no Overview</label></td></tr>",
			Config.NewHomepage == 0 ? "checked='checked' " : "",
			Config.NewHomepage == 1 ? "checked='checked' " : "",
			Config.NewHomepage == 2 ? "checked='checked' " : "");
			body.WriteLine("<tr><td colspan=4 style='color: blue; text-align: center; font-weight: bold'>Changes to the default homepage only take effect after you reboot or restart the service manually.<br></td></tr>");
			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			// Close the first part
			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("</form>");

			// Second part: changing the background image
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>change the background image file (put your image in the directory and update)</td></tr>");
			// The label shows the installation directory, plus the backslash the existence check
			// adds, that the posted image path is resolved against.
			body.WriteLine("<tr><td style='text-align: right;'>{2}</td><td><input size='60' type=text name='{0}' value='{1}' /></tr>", IMAGE_DIR_PARM, WebUtility.HtmlEncode(Config.OverviewImagePath), Util.InstallationDirectory + '\\');
			if (!string.IsNullOrEmpty(imageStr))
			{
				// imageStr is encoded here because it contains the path the user typed.
				body.WriteLine("<tr><td colspan=4 style='color: red; text-align: center;'>{0}</td></tr>", WebUtility.HtmlEncode(imageStr));
			}
			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("</form>");
			// Third part: reset locations
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: center;' colspan=3>reset server locations to default.</td></tr>");
			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			// The submit is named resetOverview, which selects the reset branch; no other field is
			// sent.
			body.WriteLine("<tr><td><input {0} type=submit name='resetOverview' value='Reset' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("</form>");
			body.WriteLine("<hr>");

			// Display temperature unit
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Display Temperature Unit</td></tr>");
			body.WriteLine("<tr>");
			// The four radio values, 1 to 4, are the TemperatureUnit codes stored by the tempUnit
			// branch.
			body.WriteLine(
			"<td colspan='2'><input type='radio' name='tempUnit' id='tempUnitF' value='1' {0} /><label for='tempUnitF'> Fahrenheit</label><input type='radio' name='tempUnit' id='tempUnitC' value='2' {1} /><label for='tempUnitC'> Celsius</label><input type='radio' name='tempUnit' id='tempUnitU' value='3' {2} /><label for='tempUnitU'> Same as the Climate Monitor</label><input type='radio' name='tempUnit' id='tempUnitB' value='4' {3} /><label for='tempUnitB'> Both Fahrenheit and Celsius</label></td>",
			Config.TemperatureUnit == 1 ? "checked='checked' " : "",
			Config.TemperatureUnit == 2 ? "checked='checked' " : "",
			Config.TemperatureUnit == 3 ? "checked='checked' " : "",
			Config.TemperatureUnit == 4 ? "checked='checked' " : "");
			body.WriteLine("</tr>");
			body.WriteLine("</table>");
			// Submit pressed will save the default newSelection.
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			body.WriteLine("<hr>");

			// Firmware Updating Setting Editing
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Firmware Settings</td></tr>");
			body.WriteLine("<tr>");
			// Same width-5 pattern in {3}, with the bounds taken from ClimateFirmware.
			body.WriteLine("<td style='text-align: right;'>Concurrent Update Connections:</td><td><input size={3} type=text name='fwUpdateCnxs' value='{0}'/></td><td>Valid Range [{1}, {2}]</td>", ClimateFirmware.UpdateConnections, ClimateFirmware.UpdateConnectionsLowerBound, ClimateFirmware.UpdateConnectionsUpperBound, 5);
			body.WriteLine("</tr>");
			if ((updateCnxsStr != null))
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", updateCnxsStr);
			}
			body.WriteLine("<tr><td style='text-align: right;'>Archive Directory:</td><td><input type=text name='fwDir' value='{0}' /></td><td style='color:green;'>Click 'Update' to rescan</td></tr>", WebUtility.HtmlEncode(FirmwareArchive.ArchiveDirectory));
			if ((dirStr != null))
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", dirStr);
			}
			body.WriteLine("</table>");
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			body.WriteLine("<hr>");

			// Dashboard page settings
			// Change number of cameras per row.
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			// show cameras per row.
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Dashboard Page Settings</td></tr>");
			body.WriteLine("<tr>");
			// Options 3 to 7 are exactly the range the camPerRow branch accepts.
			body.WriteLine("<tr><td nowrap='nowrap' style='text-align:right'>Cameras Per Row:&nbsp;</td><td><select style='text-align:left' name='camPerRow' >");
			body.WriteLine("<option value='3' {0}>3</option>", (Config.DashboardCamerasPerRow == 3 ? "selected" : String.Empty));
			body.WriteLine("<option value='4' {0}>4</option>", (Config.DashboardCamerasPerRow == 4 ? "selected" : String.Empty));
			body.WriteLine("<option value='5' {0}>5</option>", (Config.DashboardCamerasPerRow == 5 ? "selected" : String.Empty));
			body.WriteLine("<option value='6' {0}>6</option>", (Config.DashboardCamerasPerRow == 6 ? "selected" : String.Empty));
			body.WriteLine("<option value='7' {0}>7</option>", (Config.DashboardCamerasPerRow == 7 ? "selected" : String.Empty));
			body.WriteLine("</select></td>");
			body.WriteLine("</tr>");
			body.WriteLine("</table>");
			// Submit pressed will save the default newSelection.
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			body.WriteLine("<hr>");

			// Data Storage Settings

			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Data Storage Settings</td></tr>");
			// Shows the pending NewDataPath when one is set, otherwise the path in use, so a saved
			// change is visible before the restart applies it.
			body.WriteLine("<tr><td style='text-align: right;'>Data Storage Directory:</td><td colspan='2'><input size='100' type=text name='{0}' value='{1}' /></tr>", DATA_DIR_PARM, WebUtility.HtmlEncode(String.IsNullOrEmpty(Config.NewDataPath) ? Config.DataPath : Config.NewDataPath));
			if (!String.IsNullOrEmpty(dStr))
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", dStr);
			}
			body.WriteLine("<tr><td colspan=3 style='color: blue; text-align: center; font-weight: bold'>Changes to the Data Storage Directory only take effect after you reboot or restart the service manually.<br/>Only applies to SQL CE version of Console. For SQL Express version, please use SSMS.</td></tr>");
			body.WriteLine("</table>");
			body.WriteLine("</br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			body.WriteLine("<hr>");

			// Memory Usage Settings

			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Memory Usage Settings</td></tr>");
			body.WriteLine("<tr><td style='text-align: left;' colspan=3></td></tr>");
			body.WriteLine("<tr><td style='text-align: left;' colspan=3>You can use this setting to adjust the amount of memory that the console uses.  Larger memory settings give you better overall console performance but consume more system memory.");
			body.WriteLine("The three options below are designed to give reasonable performance on computers with the memory size shown on the right side of each.</td></tr>");
			// The enum value in {1} is written as its member name, the text Enum.Parse reads back
			// in the memoryModel branch.
			body.WriteLine("<tr><td style='text-align: right;'>Small</td><td><input type='radio' name='{0}' value='{1}' {2} /></td><td>(for use on systems with &lt; 256 MB memory)", MEMORY_MODEL_PARM, Config.MemoryModels.Small, (Config.MemoryModel == Config.MemoryModels.Small ? "checked" : String.Empty));
			body.WriteLine("<tr><td style='text-align: right;'>Medium</td><td><input type='radio' name='{0}' value='{1}' {2} /></td><td>(for use on systems with &gt; 256MB and &lt; 1 GB memory)", MEMORY_MODEL_PARM, Config.MemoryModels.Medium, (Config.MemoryModel == Config.MemoryModels.Medium ? "checked" : String.Empty));
			body.WriteLine("<tr><td style='text-align: right;'>Large</td><td><input type='radio' name='{0}' value='{1}' {2} /></td><td>(for use on systems with &gt; 1 GB memory)", MEMORY_MODEL_PARM, Config.MemoryModels.Large, (Config.MemoryModel == Config.MemoryModels.Large ? "checked" : String.Empty));
			body.WriteLine("<tr><td colspan=3 style='color: blue; text-align: center; font-weight: bold'><br/>Changes to the Memory Usage Settings only take effect after you reboot or manually restart the service.</td></tr>");
			body.WriteLine("</table>");
			body.WriteLine("</br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");
			body.WriteLine("<hr>");
			// Log Settings
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<table>");
			
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=3>Log Settings</td></tr>");

			// Shows the stored archive directory. After a rejected post the field shows the old
			// value, with logDirStr below it.
			body.WriteLine("<tr><td style='text-align: right;'>Log Archive Directory:</td><td colspan='2'><input size='60' type=text name='{0}' value='{1}' /></tr>", LOG_ARCHIVE_DIR_PARM, WebUtility.HtmlEncode(Config.LogArchiveBasePath));
			if (null != logDirStr)
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", logDirStr);
			}

			body.WriteLine("<tr>");
			// Ranges come from the Config bounds that ParseEventLogArchiveAge applies.
			body.WriteLine("<td style='text-align: right;'>Archive event logs after this many days:</td><td><input size=2 type=text name='{0}' value='{1}'/></td><td>Valid Range [{2}, {3}]</td>",
				EVENT_LOG_ARCHIVE_AGE_PARM,
				Config.EventLogArchiveAge,
				Config.EventLogArchiveAgeLowerBound, Config.EventLogArchiveAgeUpperBound);
			body.WriteLine("</tr>");
			if (null != eventLogAgeStr)
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", eventLogAgeStr);
			}

			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Archive data logs after this many days:</td><td><input size=2 type=text name='{0}' value='{1}'/></td><td>Valid Range [{2}, {3}]</td>",
				DATA_LOG_ARCHIVE_AGE_PARM,
				Config.DataLogArchiveAge,
				Config.DataLogArchiveAgeLowerBound, Config.DataLogArchiveAgeUpperBound);
			body.WriteLine("</tr>");
			if (null != archAgeStr)
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", archAgeStr);
			}

			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Log archive size limit (in MB):</td><td><input size=2 type=text name='{0}' value='{1}'/></td>",
				LOG_ARCHIVE_SIZE_LIMIT_MB_PARM,
				Config.LogArchiveSizeLimitMB);
			body.WriteLine("</tr>");
			if (null != sizeLimStr)
			{
				body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", sizeLimStr);
			}


			body.WriteLine("<tr>");
			// The checkbox posts value 1 only when checked; when unchecked the key is absent,
			// which the log branch reads as 0.
			body.WriteLine("<td style='text-align: right;'>Store camera images:</td><td><input type='checkbox' name='{0}' value='1'{1} /></td>",
				LOG_CAMERAS_PARM,
				(1 == Config.LogCameras) ? " checked='checked'" : "");
			body.WriteLine("</tr>");

			body.WriteLine("</table>");
			// Submit pressed will save the default newSelection.
			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td style='text-align:center;'><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");

			// Camera Setting Editing
			if (CameraAddr.GetCamList().Count > 0)
			{
				body.WriteLine("<hr>");
				body.WriteLine("<div style='font-weight: bold; text-align: left;' colspan=3>Camera Password Setting</div>");
				foreach (CameraAddr cameraAddr in CameraAddr.GetCamList())
				{
					body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");
					body.WriteLine("<table cellpadding='5px'>");
					body.WriteLine("<tr>");
					body.WriteLine("<td style='text-align: right;'>{0}</td><td>Username: <input size='6' type=text name='camUser' value='{2}'/></td><td>Password: <input size='6' type=password name='camPass' value='{3}'/></td><td><input size='6' type=hidden name='id' value='{1}'/></td>", cameraAddr.HostIPAddress, cameraAddr.Id, WebUtility.HtmlEncode(cameraAddr.Username), Util.MaskAstring(cameraAddr.Password));
					body.WriteLine("<td><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode) ? "" : "disabled");
					// camStr is not tied to any camera id, so a failed lookup shows its message
					// under every camera's form.
					if ((camStr != null))
					{
						body.WriteLine("<tr><td colspan=3 style='color: red; text-align: center;'>{0}</td></tr>", camStr);
					}
					body.WriteLine("</table>");
					body.WriteLine("</form>");
				}
			}
			body.WriteLine("<hr>");

			// License Settings
			body.WriteLine("<form action='/config' enctype='application/x-www-form-urlencoded' method='post'>");

			// The licence fields come from WebpageLicense. The licence branch above expects
			// licRegTo, licEmail and licCode together.
			WebpageLicense.EmitInstalledLicense(body);

			body.WriteLine("<br>");

			// Passes the pending licence so a rejected entry appears again. Clearing the field
			// right after means the next load starts with an empty form.
			WebpageLicense.EmitNewLicenseOptions(body, newLicense);

			newLicense = new LicenseGroup();

			body.WriteLine("<br>");
			body.WriteLine("<table align='center'>");
			body.WriteLine("<tr><td><input {0} type=submit value='Update' /></td></tr>", (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled"));
			body.WriteLine("</table>");
			body.WriteLine("</form>");

		}

		/// <summary>
		/// Runs on the worker thread started by the testemail branch and sends a fixed test text
		/// through Util.sendEMailSSL.
		/// </summary>
		public void SendTestEmail()
		{
			Util.sendEMailSSL("This is a test.");
			Thread.CurrentThread.Abort();
		}
		#endregion
	}
}
