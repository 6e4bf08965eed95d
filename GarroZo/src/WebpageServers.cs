/*
 * Renders the server list page and applies the posts sent from it. Outside lock mode,
 * WriteResponse first handles a post as a removal, an addition or an email-alert toggle, then
 * re-reads the address list. After that it writes one table row per server with its last fetch
 * state, followed by the form for adding a server. FindAFreeLocation picks the overview position
 * handed to AddClimateAddr for a new server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Drawing;
using GarroZo.ClimateXml;

namespace GarroZo {
	public class WebpageServers : WebServer.IPageResponder {
		/// <summary>
		/// The same port-swapping script as on the details page, bound here to AddForm.addPort.
		/// </summary>
		private const string _setDefaultPortForAddressTypeScriptBlock = @"
			<script language='Javascript'>
				function checkDefaultPort(addrType)
				{
					if ((addrType == 'http') && (document.AddForm.addPort.value == '443'))
					{
						document.AddForm.addPort.value = '80';
					}
					else if ((addrType == 'https') && (document.AddForm.addPort.value == '80'))
					{
						document.AddForm.addPort.value = '443';
					}
				}
			</script>";

		public string Title { get { return "Servers"; } }
		public string Heading { get { return "Servers"; } }
		public string KeyPath { get { return "/servers"; } }
		public int Order { get { return 4; } }

		/// <summary>
		/// Encodes a value for HTML, rendering null as an empty string.
		/// </summary>
		private static string Html(object value) {
			return WebUtility.HtmlEncode(Convert.ToString(value));
		}


		/// <summary>
		/// Tries up to ten random grid cells and returns the first one that no existing address
		/// comes within 100 horizontally and 20 vertically of; if all ten collide, it returns (300,
		/// 300) whether occupied or not. x is a multiple of 100 from 100 to 800, and y is 30 times
		/// 1 to 12 plus 150, so 180 to 510.
		/// </summary>
		public Point FindAFreeLocation(ClimateAddr[] addrs) {
			Random r = new Random(Environment.TickCount); 
			// Nothing fancy, just go to a random location and search in a small diameter for cells that are occupied
			int 	additionalTries = 10;
			Point BestPoint = new Point(300, 300);
			// The post-decrement compares before subtracting, so the body runs at most ten times.
			while (additionalTries --> 0) {
				// Blocks are 100 by 30, so try to find a lateral that has no addr that is close to and is still contained in the screen image:

				// pick a grid:
				int x = r.Next(1,9) * 100;
				int y = r.Next(1,13) * 30 + 150;

				// check that grid for obstructions:
				bool intersect = false;
				foreach (ClimateAddr cAddr in addrs) {
					// Example: an address at (300, 210) blocks (300, 225), since dx is 0 and dy is
					// 15, but not (400, 210), because a dx of 100 is not below 100.
					if (cAddr.overview_x - x < 100 && x - cAddr.overview_x < 100 && cAddr.overview_y - y < 20 && y - cAddr.overview_y < 20) {
						intersect = true;
						break;
					}
				}
				if (!intersect) {
					BestPoint.X = x;
					BestPoint.Y = y;
					break; // so, use it
				}
			}
			return BestPoint;
		}
		
		/// <summary>
		/// Realm is read with the indexer to set the buttons' enabled state, so it must be present
		/// in every request, post or not.
		/// </summary>
		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body) {
			ClimateAddr[] addrs = ClimateAddr.NameSortedAddrs;

			// we may need to process 'remove' parms
			if (!Util.LockMode && querystringParms.ContainsKey("methodPost")) {
				if (querystringParms.ContainsKey("remove") && querystringParms["Realm"].Equals("0")) {	// remove and add are the administrator's, as their buttons show
					int removeId;
					try {
						removeId = int.Parse(querystringParms["remove"]);
					} catch {
						removeId = -1;
					}
					ClimateAddr removeAddr = ClimateAddr.GetById(removeId);
					if (removeAddr != null) {
						// we can't remove a server when its firmware update is in progress.
						if (removeAddr.Firmware.Active) {
							// The address is formatted into the message and the whole text encoded
							// before it is written above the table.
							body.Write("<span class='NoticeMsg'>{0}</span>", Html(string.Format("Unable to remove {0}. Firmware update in progress.", removeAddr)));
						} else {
							ClimateAddr.RemoveClimateAddr(removeAddr);
							ClimateAddr.SaveClimateAddrs();
						}
					}
				} else if (querystringParms["Realm"].Equals("0") && (querystringParms.ContainsKey("addName")) && (querystringParms.ContainsKey("addType")) && (querystringParms.ContainsKey("addPort")) && (querystringParms.ContainsKey("addUser")) && (querystringParms.ContainsKey("addPass")) && (querystringParms.ContainsKey("addDesc"))) {
					// we may need to process 'add' parms
					string newName = querystringParms["addName"];
					string newType = querystringParms["addType"];
					int newPort;
					try {
						newPort = int.Parse(querystringParms["addPort"]);
					} catch {
						// A non-numeric port falls back to 80, the form's default.
						newPort = 80;
					}
					string newDescription = querystringParms["addDesc"];
					string newUsername = querystringParms["addUser"];
					string newPassword = querystringParms["addPass"];
					try {
						// The position is checked against the list as it stood before this post.
						Point newLocation = FindAFreeLocation(addrs);
						ClimateAddr.AddClimateAddr(newName, Util.ParseAddressType(newType), newPort, newDescription, newUsername, newPassword, "", newLocation.X, newLocation.Y);
						ClimateAddr.SaveClimateAddrs();
					}
					catch (Exception e) {
						// An add failure is reported inline with the exception message; nothing is
						// saved.
						body.Write("<span class='NoticeMsg'>{0}</span>", Html(string.Format("Unable to add {0}. {1}", newName, e.Message)));
					}
				} else {
					// Any other post is taken as an email toggle; a remove post outside realm 0
					// also lands here, finds no e-key and changes nothing.
					foreach (ClimateAddr cAddr in addrs) {
						string paraName = "e" + cAddr.Id;
						if (querystringParms.ContainsKey(paraName)) {
							// The hidden field carries the current state, 1 when alerts are on and
							// 0 when off, so receiving 0 turns them on and anything else turns
							// them off: each checkbox change flips the stored flag.
							if (querystringParms[paraName] == "0") {
								cAddr.SetSelEmailStatus(true);
							} else {
								cAddr.SetSelEmailStatus(false);
							}
							ClimateAddr.SaveClimateAddrs();
						}
					}
				}
				addrs = ClimateAddr.NameSortedAddrs;	// list the servers as the post left them
			}
			if (addrs.Length == 0) {
				body.WriteLine("No servers are registered");
			} else {
				body.WriteLine("<table class='status' cellpadding=0 cellspacing=0>");
				body.WriteLine("<tr><th>URL</th><th>Version</th><th>Last Contacted</th><th>Status</th><th>Email Alert*</th><th></th></tr></th></tr>");
				foreach (ClimateAddr a in addrs) {
					body.WriteLine("<tr>");
					body.WriteLine("<td class=statusName nowrap='nowrap'><a href='{0}' target=_blank>{1}</a><br><span class=statusDescription>{0}</span></td>", Html(a.WebURI), Html(a.Name));
					ServerSnapshot lastFetched = a.Xml.LastSnapshot;
					if (lastFetched == null) {
						body.WriteLine("<td class=statusName valign=top>&nbsp;</td>");
						body.WriteLine("<td class=statusName nowrap='nowrap'>&nbsp;</td>");
						body.WriteLine("<td class=statusName>Trying to contact</td>");
					} else {
						if (lastFetched.State != ClimateXml.ClimateXmlState.OK) {
							body.WriteLine("<td class=statusName valign=top>&nbsp;</td>");
							body.WriteLine("<td class=statusName nowrap='nowrap'>{0}</td>", Util.GetLocalDateString(lastFetched.FetchTime));
							body.WriteLine("<td class=statusBad>{0}</td>", Html(lastFetched.Message));
						} else {
							body.WriteLine("<td class=statusName>{0}</td>", Html(lastFetched.ProductVersion));
							body.WriteLine("<td class=statusName nowrap='nowrap'>{0}</td>", Util.GetLocalDateString(lastFetched.FetchTime));
							body.WriteLine("<td class=statusGood>OK</td>");
						}
					}

					//add email notification clickable column
					body.WriteLine("<form action='/servers' enctype='application/x-www-form-urlencoded' method='post'>");
					bool emailSelected = a.GetSelEmailStatus();
					// The checkbox has no name, so only the hidden field is posted; onchange
					// submits the form as soon as it is clicked.
					body.WriteLine("<td class=statusName nowrap='nowrap' ><input type=hidden name='e{0}' value='{1}' /><input type='checkbox' onchange='this.form.submit();' {2}/></td>",
						a.Id,
						(emailSelected) ? 1 : 0,
						(emailSelected) ? " checked='checked'" : "");
					body.WriteLine("</form>");

					//allow user to view server's detail information
					body.WriteLine("<td style='padding: 0.5ex 0.5ex 0.5ex 0.5ex;'><a href='serverdetails?serverId={0}'>Details</a></td>", a.Id);

					// we might need to remove stuff
					body.WriteLine("<form action='/servers' enctype='application/x-www-form-urlencoded' method='post'>");
					// Remove is disabled in lock mode or outside realm 0, the same test that
					// guards removal above.
					body.WriteLine("<td style='padding: 0.5ex 0.5ex 0.5ex 0.5ex;'><input type=hidden name='remove' value='{0}' /><input {1} type=submit value='Remove' /></td>",
						a.Id, (!Util.LockMode && querystringParms["Realm"].Equals("0")) ? "" : "disabled");
					body.WriteLine("</form>");
					body.WriteLine("</tr>");
				}
				body.WriteLine("</table>");
			} // End of the has addrs section

			body.WriteLine("<br>*By configuring email and alert frequency in Config page, Console can send out email alerts on offline servers.");

			// The server inserter
			body.WriteLine(_setDefaultPortForAddressTypeScriptBlock);
			body.WriteLine("<form name='AddForm' action='/servers' enctype='application/x-www-form-urlencoded' method='post'>");
			body.WriteLine("<p><hr><div class=heading>Add New Server</div>");
			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Server Name or IP Address:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type=text name='addName'></input></td>");
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Connection Type:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type='radio' name='addType' value='HTTP' CHECKED onclick=\"checkDefaultPort('http');\" />HTTP&nbsp;&nbsp;<INPUT type='radio' name='addType' value='HTTPS' onclick=\"checkDefaultPort('https');\" >HTTPS</td>");
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Server Port:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type=text name='addPort' value='80'></input></td>");
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Server Admin Log-In User Name:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type=text name='addUser'></input></td>");
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Server Admin Log-In Password:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type=password name='addPass'></input></td>");
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td align=right>Server Description:</td>");
			body.WriteLine("<td style='padding-left: 0.5em;'><input type=text name='addDesc' value=''></input></td>");
			body.WriteLine("</tr>");
			body.WriteLine("<tr>");
			body.WriteLine("<td></td>");
			// Add Server uses the same lock-mode and realm test as Remove.
			body.WriteLine("<td style='padding-top: 1ex;'><input {0} type=submit value='Add Server' /></td>", (!Util.LockMode && querystringParms["Realm"].Equals("0")) ? "" : "disabled");
			body.WriteLine("</tr>");
			body.WriteLine("</table>");
			body.WriteLine("<br><span colspan=4 style='color: blue; text-align: center; font-weight: bold'>If the newly added servers do not show up in Overview Page, please restart the Console Service.");
			body.WriteLine("</form>");
		}
	}
}
