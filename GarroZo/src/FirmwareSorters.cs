/*
 * Orders firmware version strings for non-generic sorts. One comparer sorts "major.minor[suffix]"
 * strings ascending. The reverse comparer sorts them descending and also accepts a four-part
 * "major.minor[suffix].official[suffix]" form. The two archive comparers cast their arguments to
 * FirmwareArchive, then compare their Version strings through a new string comparer built on every
 * call.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace GarroZo
{
    public class FirmwareVersionComparer : IComparer
    {
        public int Compare(Object Obj1, Object Obj2)
        {
            string version1 = (string)Obj1;
            string version2 = (string)Obj2;
            Match match1 = Regex.Match(version1, @"^(\d+)\.(\d+)([a-zA-Z_]*)$");
            Match match2 = Regex.Match(version2, @"^(\d+)\.(\d+)([a-zA-Z_]*)$");

            // A string not of this form leaves every group empty, and Convert.ToInt32 then throws
            // FormatException; a non-string argument already fails the cast above.
            int major1 = Convert.ToInt32(match1.Groups[1].Value);
            int minor1 = Convert.ToInt32(match1.Groups[2].Value);
            string suffix1 = match1.Groups[3].Value;

            int major2 = Convert.ToInt32(match2.Groups[1].Value);
            int minor2 = Convert.ToInt32(match2.Groups[2].Value);
            string suffix2 = match2.Groups[3].Value;

          
            // Major and minor compare as numbers, so "4.9" sorts before "4.12", an order that a
            // plain string compare would reverse.
            if (major1 < major2) 
            {
                return -1;
            }
            else if (major1 > major2) 
            {
                return 1;
            }
         
            if (minor1 < minor2) 
            {
                return -1;
            }
            else if (minor1 > minor2) 
            {
                return 1;
            }

            // Equal numbers fall to the suffix, where an empty suffix sorts first: "4.12" comes
            // before "4.12b".
            return String.Compare(suffix1, suffix2);
        }
    }

    public class FirmwareVersionReverseComparer : IComparer
    {
        public int Compare(Object Obj1, Object Obj2)
        {
            string version1 = (string)Obj1;
            string version2 = (string)Obj2;
            Match match1 = Regex.Match(version1, @"^(\d+)\.(\d+)([a-zA-Z_]*)$");
            Match match2 = Regex.Match(version2, @"^(\d+)\.(\d+)([a-zA-Z_]*)$");
            Match officialMatch1 = Regex.Match(version1, @"^(\d+)\.(\d+)([a-zA-Z_]*)\.(\d+)([a-zA-Z_]*)$");
            Match officialMatch2 = Regex.Match(version2, @"^(\d+)\.(\d+)([a-zA-Z_]*)\.(\d+)([a-zA-Z_]*)$");
            // Each argument is tried against both forms; the two-part pattern cannot match a
            // string with a second dot, so at most one of match1 and officialMatch1 succeeds.
            if (match1.Success && match2.Success)
            {
                int major1 = Convert.ToInt32(match1.Groups[1].Value);
                int minor1 = Convert.ToInt32(match1.Groups[2].Value);
                string suffix1 = match1.Groups[3].Value;

                int major2 = Convert.ToInt32(match2.Groups[1].Value);
                int minor2 = Convert.ToInt32(match2.Groups[2].Value);
                string suffix2 = match2.Groups[3].Value;


                // Each result is the negation of the ascending comparer's, so higher versions come
                // first: "4.12" sorts before "4.9".
                if (major1 < major2)
                {
                    return 1;
                }
                else if (major1 > major2)
                {
                    return -1;
                }

                if (minor1 < minor2) 
                {
                    return 1;
                }
                else if (minor1 > minor2) 
                {
                    return -1;
                }

                // The arguments are swapped so a suffixed version precedes the bare one: "4.12b"
                // comes before "4.12".
                return String.Compare(suffix2, suffix1);
            }
            else if (officialMatch1.Success && officialMatch2.Success)
            {
                // The suffix groups are not used in this branch, so "3.5a.7" and "3.5b.7" compare
                // equal; only major, minor and the third number decide.
                int major1 = Convert.ToInt32(officialMatch1.Groups[1].Value);
                int minor1 = Convert.ToInt32(officialMatch1.Groups[2].Value);
                int official1 = Convert.ToInt32(officialMatch1.Groups[4].Value);

                int major2 = Convert.ToInt32(officialMatch2.Groups[1].Value);
                int minor2 = Convert.ToInt32(officialMatch2.Groups[2].Value);
                int official2 = Convert.ToInt32(officialMatch2.Groups[4].Value);


                if (major1 < major2)
                {
                    return 1;
                }
                else if (major1 > major2)
                {
                    return -1;
                }

                if (minor1 < minor2) 
                {
                    return 1;
                }
                else if (minor1 > minor2) 
                {
                    return -1;
                }

                if (official1 < official2)
                {
                    return 1;
                }
                else if (official1 > official2)
                {
                    return -1;
                }

                return 0;

            }
            else if ((match1.Success || officialMatch1.Success) && (match2.Success || officialMatch2.Success))
            {
                // Mixed forms compare the four-part one by its major and minor, and at a tie the
                // four-part one comes first, so the order stays the same whatever the list holds.
                int order = match1.Success
                    ? Compare(version1, officialMatch2.Groups[1].Value + "." + officialMatch2.Groups[2].Value)
                    : Compare(officialMatch1.Groups[1].Value + "." + officialMatch1.Groups[2].Value, version2);
                // Worked: "3.5" against "3.5b.7" compares "3.5" with the shortened "3.5", ties,
                // and returns 1, which puts "3.5b.7" first; the four-part suffix is dropped when
                // shortening.
                return (order != 0) ? order : (match1.Success ? 1 : -1);
            }
            else
            {
                // Strings matching neither pattern compare as equal and keep no defined order.
                return 0;
            }           
        }
    }

    public class FirmwareArchiveVersionComparer : IComparer
    {
        public int Compare(Object Obj1, Object Obj2)
        {
            // Throws InvalidCastException unless both arguments are FirmwareArchive; a null
            // argument passes the cast but makes the Version read throw.
            FirmwareArchive archive1 = (FirmwareArchive) Obj1;
            FirmwareArchive archive2 = (FirmwareArchive) Obj2;
            FirmwareVersionComparer versionSort = new FirmwareVersionComparer();
            return versionSort.Compare(archive1.Version, archive2.Version);
        }
    }

    public class FirmwareArchiveVersionReverseComparer : IComparer
    {
        public int Compare(Object Obj1, Object Obj2)
        {
            // Works like the ascending archive comparer but delegates to the reverse comparer, so
            // archives come newest first.
            FirmwareArchive archive1 = (FirmwareArchive)Obj1;
            FirmwareArchive archive2 = (FirmwareArchive)Obj2;
            FirmwareVersionReverseComparer versionSort = new FirmwareVersionReverseComparer();
            return versionSort.Compare(archive1.Version, archive2.Version);
        }
    }
}
