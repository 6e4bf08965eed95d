/*
 * Renders the Logs page: a notice giving the archive cutoff dates, fixed links for downloading all
 * sensor and event data as CSV, and one link per archived database file found on disk. The
 * IPageResponder properties return constants, and WriteResponse writes all of the HTML directly to
 * the supplied StreamWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static GarroZo.WebServer;

namespace GarroZo
{
	public class WebpageLogs : IPageResponder
	{
		private static string dbId = string.Empty;

		public string Title {
			get { return "Logs"; }
		}

		public string Heading {
			get { return "Logs"; }
		}

		public string KeyPath {
			get { return "/logs"; }
		}

		public int Order {
			get { return 5; }
		}
		
		public void WriteResponse(Dictionary<string,string> querystringParms, StreamWriter body)
		{
			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.Write("<tr><td style='font-weight: bold; text-align: left; color: red;'>");
			// Each cutoff is the current UTC time minus a configured number of days, so an age of
			// 30 shows the date 30 days back; Util.GetLocalDateString formats the date.
			body.Write("Server log history prior to {0} and event log history prior to {1} have been archived.<br>", Util.GetLocalDateString(DateTime.UtcNow.AddDays(-Config.DataLogArchiveAge)), Util.GetLocalDateString(DateTime.UtcNow.AddDays(-Config.EventLogArchiveAge)));
			body.Write("You may download logs later than this date using the links below.");
			body.WriteLine("</td></tr>");
			body.WriteLine("</table>");
			body.WriteLine("<hr>");

			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;'>Sensor Log</td></tr>");
			body.WriteLine("</table>");
			body.WriteLine("<h4><a href='/sensorlog-all.csv'>Click here to download all sensor data for all servers</a></h4>");

			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.WriteLine("<tr><td style='font-weight: bold; text-align: left;'>Event Log</td></tr>");
			body.WriteLine("</table>");
			body.WriteLine("<h4><a href='/eventlog-all.csv'>Click here to download event history</a></h4>");

			body.WriteLine("<hr>");

			body.WriteLine("<table border=0 cellspacing=0 cellpadding=0>");
			body.Write("<tr><td style='font-weight: bold; text-align: left; color: red;'>");
			body.Write("You may download old archived data by selecting the list below.");
			body.WriteLine("</td></tr>");

			body.Write("<tr><td style='font-size: 100%; text-align: left; color: black;'>");
			body.Write("We also have example C# code to read our database files (*.sdf). For more info please call technical support.");
			body.WriteLine("</td></tr>");

			body.WriteLine("</table>");

			DirectoryInfo d = new DirectoryInfo(Config.LogArchiveBasePath);

			List<string> sdfFileBaseList = new List<string>();
			List<string> csvFileBaseList = new List<string>();
			// Only files named archive-*.sdf directly in Config.LogArchiveBasePath are listed.
			FileInfo[] archiveFiles = d.GetFiles("archive-*.sdf");
			foreach(FileInfo file in archiveFiles)
			{
				// For archive-x.sdf, the display name becomes archive-x and the link target
				// becomes archive-x.csv, because every occurrence of "sdf" in the name is
				// replaced.
				sdfFileBaseList.Add(file.Name.Replace(".sdf", ""));
				csvFileBaseList.Add(file.Name.Replace("sdf", "csv"));
			}

			// When no archive exists, a single message is written and the method returns before
			// any links are produced.
			if(archiveFiles.Length == 0)
			{
				body.WriteLine("<table border=0 cellspacing=20 cellpadding=0>");
				body.WriteLine("<tr><td style='font-weight: bold; text-align: left;'>No archived data base file.</td>");
				body.WriteLine("</table>");
				return;
			}

			int index = 0;
			// Both lists are filled in the same order, so index pairs each display name with its
			// CSV link target.
			foreach(string sdfFile in sdfFileBaseList)
			{
				body.WriteLine("<h4><a href='/{0}'>{1}</a></h4>", csvFileBaseList[index], sdfFile);
				index++;
			}
		}
	}
}
