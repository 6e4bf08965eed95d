/*
 * Renders the HTML detail page for one camera's snapshot history, driven by the id and snapshotId
 * query parameters. It looks up the camera, writes a summary of the history's snapshot count and
 * time range, then fetches the chosen snapshot. If the snapshot exists, the page adds
 * previous/next navigation links and that snapshot's metadata. An image tag follows only when the
 * snapshot's state is OK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlServerCe;
using System.Drawing.Imaging;

namespace GarroZo
{
	public class WebpageCameraDetails : WebServer.IPageResponder
	{
		#region IPageResponder Members

		public string Title
		{
			get { return "Camera Details"; }
		}

		public string Heading
		{
			get { return "Camera Details"; }
		}

		public string KeyPath
		{
			get { return "/cameradetails"; }
		}

		public int Order
		{
			get { return -1; }
		}

		public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body)
		{
			// Resolve parms:
			int id;
			// A missing "id" key and non-numeric text both land in the catch-all, so either one
			// leaves id at -1.
			try
			{
				id = int.Parse(querystringParms["id"]);
			}
			catch
			{
				id = -1;
			}
			CameraAddr ca = CameraAddr.GetById(id);

			// With no snapshotId parameter the page shows snapshot 0. Text that is present but
			// cannot be parsed becomes -1 instead.
			int snapshotId = 0;
			if (querystringParms.ContainsKey("snapshotId"))
			{
						try
						{
							snapshotId = int.Parse(querystringParms["snapshotId"]);
						}
						catch
						{
							snapshotId = -1;
						}
			}

			// Write data to browser:

			body.WriteLine("<hr><div class=heading>Camera History Information</div><br>");

			// General metadata summary:
			int count;
			DateTime minDT, maxDT;
			ca.History.GetGeneralInfo(out count, out minDT, out maxDT);

			body.WriteLine("<div class=heading>Summary</div>");
			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.WriteLine("<tr><td style='text-align:right;'>Address:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", ca);
			body.WriteLine("<tr><td style='text-align:right;'>Snapshots Found:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", count);
			// The timestamp rows are written only when at least one snapshot was counted.
			if (count > 0)
			{
				body.WriteLine("<tr><td style='text-align:right;'>First Timestamp:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Util.GetUtcDateString(minDT));
				body.WriteLine("<tr><td style='text-align:right;'>Last Timestamp:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Util.GetUtcDateString(maxDT));			
			}
			body.WriteLine("</table>");
			body.WriteLine("<br>");

			CameraHistory.CameraSnapshot cs = ca.History.GetSnapshotById(snapshotId);
			// If the lookup returns null, the page ends after the summary table, with no
			// navigation, metadata or image.
			if (cs == null)
			{
				body.WriteLine("No valid record selected");
				return;
			}

			// Prev/next shortcut links:
			body.WriteLine("<table width='100%'><tr>");
			// A negative id from the prev/next lookups means there is no neighbour, so the label
			// is written as plain text without a link.
			int prev = ca.History.GetPrevSnapshotId(snapshotId);
			body.WriteLine("<td align=left>{0}</td>", prev >= 0 ? string.Format("<a href='cameradetails?id={0}&snapshotId={1}'>Prev Snapshot</a>", ca.Id, prev) : "Prev Snapshot");
			// The position is shown one-based: snapshotId 0 with 5 snapshots reads "1 / 5".
			body.WriteLine("<td align=center>Viewing snapshot {0} / {1}</td>", snapshotId + 1, count);
			int next = ca.History.GetNextSnapshotId(snapshotId);
			body.WriteLine("<td align=right>{0}</td>", next >= 0 ? string.Format("<a href='cameradetails?id={0}&snapshotId={1}'>Next Snapshot</a>", ca.Id, next) : "Next Snapshot");
			body.WriteLine("</tr></table>");
			body.WriteLine("<br>");
			

			// Metadata for current item:
			body.WriteLine("<div class=heading>Snapshot Metadata</div>");
			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.WriteLine("<tr><td style='text-align:right;'>Status:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", cs.State);
			body.WriteLine("<tr><td style='text-align:right;'>Timestamp:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", Util.GetUtcDateString(cs.FetchTime));
			body.WriteLine("<tr><td style='text-align:right;'>Timeout:</td><td style='padding-left: 0.5em;'>{0} second{1}</td></tr>", cs.Timeout, cs.Timeout > 1 ? "s" : "");
			if (cs.State != CameraState.OK)
			{
				body.WriteLine("<tr><td style='text-align:right;'>Error Message:</td><td style='padding-left: 0.5em;'>{0}</td></tr>", cs.ErrorMsg);
			}
			body.WriteLine("</table>");

			// Write image:
			if (cs.State != CameraState.OK)
			{
				return;
			}
			body.WriteLine("<br>");
			// The relative image URL joins the camera id and the snapshot id: camera 3, snapshot 7
			// gives "cam3-7".
			string imgUrl = string.Format("cam{0}-{1}", ca.Id, snapshotId);
			body.WriteLine("<table style='{0}' cellspacing=0>", "border: 1px solid #c0c0c0; margin-top: 1ex; margin-bottom: 1ex;");
			body.WriteLine("<tr><td style='text-align:center;'><img style='border: 1px solid #000000;' src='{0}' border=0 width=240 height=160 /></td></tr>", imgUrl);
			body.WriteLine("</table>");
		}
		
		#endregion
	}
}
