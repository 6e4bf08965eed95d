/*
 * Serves the login form, which posts a username and password back to /login. When lock mode is on,
 * passwords are off, or the request already carries a login cookie, it writes only a redirect to
 * the root page.
 */
using System.Collections.Generic;
using System.IO;
using GarroZo.Logging;

namespace GarroZo {
	public class WebpageLogin : WebServer.IPageResponder {
		#region IPageResponder Members

		public string Title {
			get { return "Login"; }
		}

		public string Heading {
			get { return "Login"; }
		}

		public string KeyPath {
			get { return "/login"; }
		}

		public int Order {
			get { return -1; }
		}

		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body) {
			// If no login is needed, or a cookie shows we are already logged in,
			// skip the login stuff and return to the root page.
			if (Util.LockMode || !WebServer.UsePassword || Login.LoggedInWithCookie) {
				// Script and META refresh together redirect the browser with or without
				// JavaScript.
				body.WriteLine("<script type='text/javascript'>document.location = \"/\";</script>");
				body.WriteLine("<META HTTP-EQUIV=\"Refresh\" CONTENT=\"0;URL=/\">");
				return;
			}
			// Shows the warning for as long as the password equals the default one.
			if (Login.Password == Login.DefaultPassword) {
				body.WriteLine("<br />");
				body.WriteLine(
				               "<div style='color: rgb(255, 0, 0); font-weight: bold; font-size: 110%;'>You are currently using the default administrator password.<br />Once you change it -- which you can do from the Config screen -- this message will go away.</div>");
			}

			body.WriteLine("<br />");
			body.WriteLine("<form action='/login' enctype='application/x-www-form-urlencoded' method='post' style='padding-left: 40px;'>");
			body.WriteLine("Username<br /><input type='text' name='username' /><br /><br />");
			body.WriteLine("Password<br /><input type='password' name='password' /><br /><br />");
			body.WriteLine("<input type='submit' name='submit' value='Log In' />");
			body.WriteLine("</form>");
			body.WriteLine("<br />");
			body.WriteLine("Forget your password? Email <a href='mailto:{0}'>{0}</a>.", OEM.variables.productSupport);
			// Puts the cursor in the username field; forms[0] relies on this form being the first
			// on the page.
			body.WriteLine("<script type='text/javascript'>window.document.forms[0].username.focus();</script>");
		}

		#endregion
	}
}
