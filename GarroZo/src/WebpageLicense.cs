/*
 * Serves the license page. A posted name, e-mail and code that differ from the installed license
 * are tried with Config.InstallNewLicense, and the page then shows the installed license and a
 * form for a new one. When the installed license is valid, the browser is sent to /config, though
 * the form is still written. The newLicense field carries a rejected attempt into the form for one
 * rendering and is then cleared. WriteResponse locks the instance so concurrent requests can't
 * interleave on that field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace GarroZo {
	public class WebpageLicense : WebServer.IPageResponder {
		/// <summary>
		/// Holds the last rejected license so its fields and error appear once in the new-license
		/// form.
		/// </summary>
		private LicenseGroup newLicense = new LicenseGroup();

		private static string Html(object value) {
			return SecurityElement.Escape(Convert.ToString(value));
		}

		#region IPageResponder Members

		public string Title {
			get { return "License Information for " + OEM.variables.productConsoleName; }
		}

		public string Heading {
			get { return "License"; }
		}

		public string KeyPath {
			get { return "/lic"; }
		}

		public int Order {
			get { return -1; }
		}

		/// <summary>
		/// Product, version, expiry and upgrade dates appear only for a valid license. A valid
		/// license shows the obscured code; an invalid one shows the raw code and its error in red.
		/// </summary>
		public static void EmitInstalledLicense(StreamWriter body) {
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=2>Installed License</td></tr>");
			LicenseGroup lg = Config.InstalledLicense;
			if (lg.Valid) {
				body.WriteLine("<tr>");
				body.WriteLine("<td style='text-align: right;'>Product:</td><td>{0}</td>", lg.Product);
				body.WriteLine("</tr>");
				body.WriteLine("<tr>");
				body.WriteLine("<td style='text-align: right;'>Version:</td><td>{0}</td>", lg.Version);
				body.WriteLine("</tr>");
				body.WriteLine("<tr>");
				body.WriteLine("<td style='text-align: right;'>Expires On:</td><td>{0}</td>", lg.Expires);
				body.WriteLine("</tr>");
				body.WriteLine("<tr>");
				body.WriteLine("<td style='text-align: right;'>Upgrades Until:</td><td>{0}</td>", lg.Upgrades);
				body.WriteLine("</tr>");
			}
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Registered To:</td><td>{0}</td>", Html(lg.RegisteredTo));
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>E-mail Address:</td><td>{0}</td>", Html(lg.Email));
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>License Code:</td><td>{0}</td>", Html(lg.Valid ? lg.CodeObscured : lg.Code));
			body.WriteLine("</tr>");
			body.WriteLine("</table>");

			if (!lg.Valid)
				body.WriteLine("<br><span style='color: red;'>{0}</span><br>", Html(lg.Error));
		}

		/// <summary>
		/// Prefills the three inputs, escaped, under the names WriteResponse reads back. An invalid
		/// license adds its error in red.
		/// </summary>
		public static void EmitNewLicenseOptions(StreamWriter body, LicenseGroup newLicense) {
			body.WriteLine("<table>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;' colspan=2>New License</td></tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>Registered To:</td><td><input type=text name='licRegTo' value='{0}' size={1} /></td>", Html(newLicense.RegisteredTo), 45);
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>E-mail Address:</td><td><input type=text name='licEmail' value='{0}' size={1} /></td>", Html(newLicense.Email), 45);
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td style='text-align: right;'>License Code:</td><td><input type=text name='licCode' value='{0}' size={1} /></td>", Html(newLicense.Code), 45);
			body.WriteLine("</tr>");
			body.WriteLine("</table>");

			if (!newLicense.Valid)
				body.WriteLine("<br><span style='color: red;'>{0}</span><br>", Html(newLicense.Error));
		}

		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body) {
			lock (this) {
				//----------------------------------------------------
				// Decode any QueryString options, including ones
				// from a POST method login.
				//----------------------------------------------------
				if (querystringParms.ContainsKey("methodPost") && querystringParms.ContainsKey("licRegTo") &&
				    querystringParms.ContainsKey("licEmail") && querystringParms.ContainsKey("licCode")) {
					string licRegTo = querystringParms["licRegTo"];
					string licEmail = querystringParms["licEmail"];
					string licCode = querystringParms["licCode"];
					// Resubmitting the installed values unchanged skips installation entirely.
					if (licRegTo != Config.InstalledLicense.RegisteredTo || licEmail != Config.InstalledLicense.Email ||
					    licCode != Config.InstalledLicense.Code) {
						newLicense = new LicenseGroup(licRegTo, licEmail, licCode);
						// On success the field is emptied so the form comes back blank; on failure
						// it keeps the attempt and its error.
						if (Config.InstallNewLicense(newLicense))
							newLicense = new LicenseGroup(); // Empty
					}
				}

				//----------------------------------------------------
				// If we have a valid license, go directly to the
				// configuration page.
				//----------------------------------------------------

				if (Config.InstalledLicense.Valid) {
					// Jump directly to the config page
					body.WriteLine("<script>document.location = \"/config\";</script>");
					// The META refresh repeats the redirect for browsers without script.
					body.WriteLine("<META HTTP-EQUIV=\"Refresh\" CONTENT=\"0;URL=/config\">");
				}


				//----------------------------------------------------
				// Emit the HTML.
				//----------------------------------------------------
				body.WriteLine("<hr>");
				body.WriteLine("<form action='/lic' enctype='application/x-www-form-urlencoded' method='post'>");
				WebpageLicense.EmitInstalledLicense(body);
				body.WriteLine("<br>");
				WebpageLicense.EmitNewLicenseOptions(body, newLicense);
				// Cleared after emitting, so a rejected attempt is shown only on this one
				// response.
				newLicense = new LicenseGroup();

				// Do the form buttons at the bottom
				body.WriteLine("<br>");
				body.WriteLine("<table align='center'>");
				body.WriteLine("<tr><td><input type=submit value='Submit' /></td></tr>");
				body.WriteLine("</table>");

				body.WriteLine("</form>");
			}
		}

		#endregion
	}
}
