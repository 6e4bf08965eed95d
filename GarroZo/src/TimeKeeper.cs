using System;
using System.Text.RegularExpressions;
namespace GarroZo
{
	/// <summary>
	/// Site offset from UTC, shared by the whole process and stored as a sign plus hours and
	/// minutes. It starts at +00:00.
	/// </summary>
	public class TimeKeeper
	{
		static int gmtOffsetDir=1;	// + or -1
		static int gmtHourOffset;
		static int gmtMinuteOffset;

		public static int GmtOffsetDir { get { return gmtOffsetDir; } }
		public static int GMTHourOffset	{ get { return gmtHourOffset; } }
		public static int GMTMinuteOffset	{ get { return gmtMinuteOffset; } }

		/// <summary>
		/// Always signed and zero-padded. Sign -1 with 5 hours and 30 minutes gives "-05:30".
		/// </summary>
		public static string GMTOffsetString
		{
			get
			{
				string timeOffsetString = "";

				//make sure the hour alway gets a plus or minus
				if (gmtOffsetDir > 0) 
				{ 
					timeOffsetString += "+"; 
				}
				else
				{
					timeOffsetString += "-";
				}
				timeOffsetString += String.Format(
					"{0:00}:{1:00}",
					gmtHourOffset,
					gmtMinuteOffset
					);
				return timeOffsetString;
			}
		}

		public static string WebUpdateGMTOffset(string WebInputString)
		{
			// Hours and minutes must each be exactly two digits. The sign is optional, and a
			// missing sign counts as positive.
			Match timeMatch = Regex.Match(WebInputString, @"^([+-])?([0-9]{2}):([0-9]{2})$");
			if (!timeMatch.Success)
			{
				return "Invalid format";
			}

			//at this point we have a string which looks like it matches a GMT offset

			int tempGmtOffsetDir=0;
			//if we're coming in from the webpage, we can be reasonably sure that there will be a + or - 
			if ((timeMatch.Groups[1].Value == "+")
				||(timeMatch.Groups[1].Value == "")
				)
			{ 
				tempGmtOffsetDir = 1; 
			}
			else if (timeMatch.Groups[1].Value == "-")
			{
				tempGmtOffsetDir = -1;
			}
			int tempGmtHourOffset = Convert.ToInt32(timeMatch.Groups[2].Value);
			int tempGmtMinuteOffset = Convert.ToInt32(timeMatch.Groups[3].Value);
			// Accepts hours 00-12 and minutes 00-59. A rejected input returns before the stored
			// offset is touched, so the old offset stays. Returns null on success.
			if (tempGmtHourOffset > 12)
			{
				return "Invalid hour";
			}

			if (tempGmtMinuteOffset > 59)
			{
				return "Invalid minutes";
			}

			//if we make it this far then we've got a valid offset
			gmtOffsetDir = tempGmtOffsetDir;
			gmtHourOffset = tempGmtHourOffset;
			gmtMinuteOffset = tempGmtMinuteOffset;

			return null;
		}

		/// <summary>
		/// Use this to convert DateTimes that are in UTC time to local time.
		/// </summary>
		public static DateTime ConvertUTCToLocalTime(DateTime utcTime)
		{
			// A negative offset subtracts, so with -05:30, 12:00 UTC becomes 06:30 local.
			if (gmtOffsetDir>0) { return utcTime+new TimeSpan(gmtHourOffset,gmtMinuteOffset,0); }
			return utcTime-new TimeSpan(gmtHourOffset,gmtMinuteOffset,0);
		}

		public static DateTime ConvertLocalTimeToUTC(DateTime LocalTime)
		{
			if (gmtOffsetDir>0) { return LocalTime-new TimeSpan(gmtHourOffset,gmtMinuteOffset,0); }
			return LocalTime+new TimeSpan(gmtHourOffset,gmtMinuteOffset,0);
		}
	}
}
