/*
 * Splits a firmware tag into its version string and a FirmwareBuild value. Any build text
 * containing EM40 or EM8 is first mapped onto a fixed name, then matched against the enum's member
 * names.
 */
using System;
using System.Text.RegularExpressions;

namespace GarroZo
{
    public class FirmwareTagException : ApplicationException
    {
        public FirmwareTagException(string TheMessage)
            : base(TheMessage)
        {
        }
    }

    public class FirmwareTag
    {
        public static void Parse(string TheTag, out string TheVersion, out FirmwareBuild TheBuild)
        {
            // ASSUMPTION:  In case of multiple build types, use last one (eg for EM40_ZALBEZO)
            TheBuild = FirmwareBuild.UNKNOWN;
            TheVersion = "";
            // The pattern is unanchored, so "@@@4.12b@@@EM40_A@@@" inside longer text still
            // matches, giving version "4.12b" and build text "EM40_A".
            Match match = Regex.Match(TheTag, @"@@@(\d+\.\d+[a-zA-Z]*)@@@([a-zA-Z0-9_//-]+)@@@");
            if (match.Success)
            {
                string build = match.Groups[2].Value;
                if (build.Contains("EM40"))
                {
                    build = "EM40_ZALBEZO";
                }
                // Checked after EM40, so a build containing both becomes EM8_ZALBEZO.
                if (build.Contains("EM8")) 
                {
                    build = "EM8_ZALBEZO";
                }
                string[] buildArray = Enum.GetNames(typeof (FirmwareBuild));
                foreach (string buildString in buildArray)
                {
                    // This is an exact, case-sensitive match on member names; build text naming no
                    // member leaves TheBuild as UNKNOWN and raises no error.
                    if (build == buildString) 
                    {
                        TheBuild = (FirmwareBuild)Enum.Parse(typeof(FirmwareBuild), buildString);
                    }
                }
                TheVersion = match.Groups[1].Value;
            }
            else
            {
                throw new FirmwareTagException("Invalid firmware tag");
            }
        }
    }
}
