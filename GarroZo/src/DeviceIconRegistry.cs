/*
 * Picks a web-relative icon path under "static/" for a device snapshot, first by availability and
 * then by lower-cased type, with several type groups sharing one icon. If the chosen file is
 * missing from the installation directory's static folder, the general sensor icon is returned
 * instead.
 */
using System;
using System.IO;

namespace GarroZo
{
    public class DeviceIconRegistry
    {
        public static string GetIconFile(ClimateXml.DeviceSnapshot TheDeviceSnapshot)
        {
            string iconFile = String.Empty;
            // Unavailable devices get the x icon whatever their type; the type tests below compare
            // lower-cased, so any casing of a listed type matches.
            if (!TheDeviceSnapshot.Available)
            {
                iconFile = "static/x-icon.png";
            } 
            else if (TheDeviceSnapshot.Type.ToLower() == "poweregg2")
            {
                iconFile = "static/powermonitor2-icon.png";
            }
            else if (TheDeviceSnapshot.Type.ToLower() == "minirse"
                || TheDeviceSnapshot.Type.ToLower() == "vsfc"
                || TheDeviceSnapshot.Type.ToLower() == "rcugroupamps"
                || TheDeviceSnapshot.Type.ToLower() == "dpugroupamps"
                || ((TheDeviceSnapshot.Type.Length >= 2) && (TheDeviceSnapshot.Type.ToLower().Substring(0, 2) == "em"))
                || TheDeviceSnapshot.Type.ToLower() == "finchjpm"
                || TheDeviceSnapshot.Type.ToLower() == "epdu")
            {
                // Also reached by any type starting with "em"; the length test before Substring
                // keeps one-character types from throwing.
                iconFile = "static/powerstrip-icon.png";
            }
            else if (TheDeviceSnapshot.Type.ToLower() == "citypower"
                || TheDeviceSnapshot.Type.ToLower() == "dewpointsensor"
                || TheDeviceSnapshot.Type.ToLower() == "digitalsensor"
                || TheDeviceSnapshot.Type.ToLower() == "mvmonitor"
                || TheDeviceSnapshot.Type.ToLower() == "-48vdc"
                || TheDeviceSnapshot.Type.ToLower() == "30vdc"
                || TheDeviceSnapshot.Type.ToLower() == "smokealarm")
            {
                iconFile = "static/generalsensor-icon.png";
            }
            else
            {
                // Any other type names its own file: "ABC" gives "static/abc-icon.png".
                iconFile = String.Format("static/{0}-icon.png", TheDeviceSnapshot.Type.ToLower());
            }

            // Substring(7) drops the 7-character "static/" prefix, so "static/x-icon.png" is
            // looked for as InstallationDirectory + "\static\x-icon.png".
            string installationDirectoryIconFile = Util.InstallationDirectory + "\\static\\" + iconFile.Substring(7);
            // just make sure the device's icon exists in the installation directory
            if (File.Exists(installationDirectoryIconFile))
            {
                return iconFile;
            }
            else
            {
                return "static/generalsensor-icon.png";
            }
        }
    }
}
