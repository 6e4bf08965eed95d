/*
 * Redirects the browser to /login by script and by META refresh, and writes nothing else.
 */
using System.Collections.Generic;
using System.IO;

namespace GarroZo {
	public class WebpageLogout : WebServer.IPageResponder {
		#region IPageResponder Members

		public string Title {
			get { return "Logout"; }
		}

		public string Heading {
			get { return "Logout"; }
		}

		public string KeyPath {
			get { return "/logout"; }
		}

		public int Order {
			// Returns 10 when a login cookie is present and -1 otherwise.
			get { return Login.LoggedInWithCookie ? 10 : -1; }
		}

		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body) {
			body.WriteLine("<script type='text/javascript'>document.location = \"/login\";</script>");
			body.WriteLine("<META HTTP-EQUIV=\"Refresh\" CONTENT=\"0;URL=/login\">");
		}

		#endregion
	}
}
