/*
 * Serves the help page. It reads the installed web-interface manual, keeps only the text between
 * the SNIP START and SNIP END markers, and fills in the console-name and short-company
 * placeholders.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GarroZo {
	public class WebpageHelp : WebServer.IPageResponder {
		#region IPageResponder Members

		public string Title {
			get { return "Help Topics"; }
		}

		public string Heading {
			get { return "Help"; }
		}

		public string KeyPath {
			get { return "/help"; }
		}

		public int Order {
			get { return 9; }
		}

		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body) {
			// Any exception, such as a missing file or end marker, is swallowed, and nothing is
			// written because body.Write runs only at the end.
			try {
				string dir = Util.InstallationDirectory;
				string fname = dir + "\\static\\manual\\web-interface.html";
				StreamReader sr = File.OpenText(fname);
				string str = sr.ReadToEnd();
				sr.Close();
				int startPos = str.IndexOf("<!-- SNIP START -->", 0, str.Length);
				str = str.Remove(0, startPos + "<!-- SNIP START -->".Length);
				int endPos = str.IndexOf("<!-- SNIP END -->", 0, str.Length);
				str = str.Remove(endPos, str.Length-endPos);
				str = str.Replace("[CONSOLE_NAME]", OEM.variables.productConsoleName);
				str = str.Replace("[COMPANY_SHORT]", OEM.variables.productCompanyShort);
				body.Write(str);
			}
			catch {
			}
		}

		#endregion
	}
}
