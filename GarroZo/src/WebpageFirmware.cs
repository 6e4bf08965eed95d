/*
 * Renders the firmware update page and applies its form posts, which either schedule firmware
 * versions or stop update retries. WriteResponse collects every ClimateAddr whose firmware state
 * is not NotApplicable and acts on posted fields only when Util.LockMode is off and Realm is "0".
 * It then sorts the devices with FirmwareStateComparer and writes one table row per device through
 * EmitClimateEntry, plus a shared row through EmitAllAvailableEntry. Each device's select is named
 * fwSel{Id}, so a later post maps back to its device through ClimateAddr.GetById. A second form
 * posts scheReset, which sets ResetFlag on devices that are updating or restarting.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using static GarroZo.WebServer;

namespace GarroZo
{
    /// <summary>
    /// HTTP Responder for firmware
    /// </summary>
    public class WebpageFirmware : IPageResponder
    {
        #region IPageResponder Members

        public string Title
        {
            get { return "Firmware Updates"; }
        }

        public string Heading
        {
            get { return "Firmware"; }
        }

        public string KeyPath
        {
            get { return "/firmware"; }
        }

        public int Order
        {
            get { return 6; }
        }

        /// <summary>
        /// Orders devices by the numeric value of their firmware state, highest first, because it
        /// compares iState2 against iState1. Devices with equal states are ordered by Name,
        /// ascending.
        /// </summary>
        private class FirmwareStateComparer : IComparer
        {
            public int Compare(Object Obj1, Object Obj2)
            {
                ClimateAddr A1 = (ClimateAddr)Obj1;
                ClimateAddr A2 = (ClimateAddr)Obj2;
                int iState1 = (int)A1.Firmware.State;
                int iState2 = (int)A2.Firmware.State;
                // The operands are swapped to give descending order. A device whose state value is
                // 3 sorts ahead of one whose value is 1.
                int comp = iState2.CompareTo(iState1);
                if (comp == 0)
                {
                    // compare by name
                    return A1.Name.CompareTo(A2.Name);
                }
                return comp;
            }
        }

        // Indivdual client/server entries
        public void EmitClimateEntry(ClimateAddr TheAddress, StreamWriter body)
        {
            string deviceName;
            // Only the last good snapshot is read, and only when it is in the OK state. Otherwise
            // deviceName stays "Unknown" and the stored firmware version is left as it is.
            ClimateXml.ServerSnapshot RepInfo = TheAddress.Xml.LastGoodSnapshot;
            deviceName = "Unknown";
            if ((RepInfo != null) && (RepInfo.State == ClimateXml.ClimateXmlState.OK))
            {
                deviceName = RepInfo.Name;
                // Copies the product version the device reported into Firmware.Version when it is
                // non-empty and differs from the stored one, so rendering the page updates the
                // model. The "selected" and "**" markers further down compare against this
                // refreshed value.
                if ((TheAddress.Firmware.Version != RepInfo.ProductVersion) && (RepInfo.ProductVersion != ""))
                {
                    TheAddress.Firmware.Version = RepInfo.ProductVersion;
                }
            }

            body.WriteLine("<tr>");

            // The first cell links to the device's web URI in a new tab. Under the name it shows
            // HostName, or HostIPAddress when HostName is empty.
            body.WriteLine("<td class='statusName' style='text-align: left;' valign=top><a href='{0}' target=_blank>{1}</a><br><span class=statusDescription>{2}</span></td>", 
                TheAddress.WebURI,
                TheAddress.Name,
                ((TheAddress.HostName != "")
                            ? TheAddress.HostName
                            : TheAddress.HostIPAddress)
                );

            // Each case writes the current-status cell and the update-status cell. There is no
            // default case, so a state not listed here leaves the row with only the name cell.
            // NotApplicable devices are already removed by WriteResponse.
            switch (TheAddress.Firmware.State)
            {
                case ClimateFirmwareState.Trying:
                    // Shows the message from the latest snapshot, whether or not that snapshot was
                    // good. "Trying to contact" appears only while no snapshot exists yet.
                    body.WriteLine("<td class='statusName'>{0}</td>",
                        ((TheAddress.Xml.LastSnapshot == null)
                            ? "Trying to contact"
                            : TheAddress.Xml.LastSnapshot.Message)
                        );
                    body.WriteLine("<td class='statusName'>&nbsp;</td>");
                    break;
                case ClimateFirmwareState.Unreachable:
                    body.WriteLine("<td class='statusName'>Firmware service not reachable</td>");
                    body.WriteLine("<td class='statusName'>&nbsp;</td>");
                    break;
                case ClimateFirmwareState.CredentialFailed:
                    body.WriteLine("<td class='statusName'>Credentials do not match the remote server</td>");
                    body.WriteLine("<td class='statusName'>&nbsp;</td>");
                    break;
                case ClimateFirmwareState.Ready:
                    body.WriteLine("<td class='statusName'>Ready<br>{0} {1}",
                        ("v" + TheAddress.Firmware.Version),
                        deviceName
                        );
                    body.WriteLine("</td>");
                    // Once an archive is scheduled, the row shows the target version and no
                    // selector is written, so this device posts no fwSel value.
                    if (TheAddress.Firmware.ScheduledFirmwareArchive != null)
                    {   // Firmware update scheduled
                        body.WriteLine("<td class='statusName'>Updating to {0} {1}</td>", 
                            ("v" +  TheAddress.Firmware.ScheduledFirmwareArchive.Version),
                            deviceName
                            );
                    }
                    else
                    {
                        FirmwareArchive[] FWArchives = TheAddress.Firmware.AvailableFirmwareArchives;
                        if (FWArchives.Length == 0)
                        {
                            body.WriteLine("<td class='statusName'>No applicable firmware found in Firmware Archive Directory</td>");
                        } 
                        else 
                        {
                            // WriteResponse matches this name with ^fwSel(\d+)$ and parses the
                            // digits back into the device Id.
                            body.WriteLine("<td class='statusName'><select style='width:160px;' name='fwSel{0}'>", 
                                TheAddress.Id);
                            // The blank "none" option is skipped during post handling, so leaving
                            // it selected changes nothing for this device.
                            body.WriteLine("<option value='none'>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</option>");
                            string DeviceTypeStr = string.Empty;
                            foreach (FirmwareArchive FWArchive in FWArchives)
                            {
                                // The label is deviceName when BuildStr is empty. Otherwise
                                // BuildStr is upper-cased and its underscores become slashes, so
                                // "ab_cd" becomes "AB/CD".
                                DeviceTypeStr = FWArchive.BuildStr.Equals("") ? deviceName : FWArchive.BuildStr.ToUpper().Replace("_", "/");
                                // A converted label containing "EM2" is replaced by deviceName.
                                // For example, "em2_x" becomes "EM2/X", which then falls back to
                                // deviceName.
                                if (DeviceTypeStr.Contains("EM2")) 
                                {
                                    DeviceTypeStr = deviceName;
                                }
                                // The archive whose version equals the installed version is
                                // preselected and gets a trailing "**", as the footnote below the
                                // form explains. If the installed version is 2.1, that option
                                // reads "v2.1 Name**".
                                body.Write("<option value='{0}' {1}>{2}{3}",
                                    FWArchive.Version,
                                    ((FWArchive.Version == TheAddress.Firmware.Version)
                                        ? "selected"
                                        : ""),
                                    "v" + FWArchive.Version + " " + DeviceTypeStr, 
                                    ((FWArchive.Version == TheAddress.Firmware.Version)
                                        ? "**"
                                        : "")
                                    );
                                body.WriteLine("</option>");
                            }
                            body.WriteLine("</select> {0} available</td>",
                                FWArchives.Length);
                        }
                    }
                    break;
                case ClimateFirmwareState.Update:
                    body.WriteLine("<td class='statusName'>Update in progress<br>{0} {1}", 
                        ("v" + TheAddress.Firmware.Version),
                        deviceName
                    );
                    body.WriteLine("</td>");
                    body.WriteLine("<td class='statusName'>{0:F2}% Complete<br>Updating to {1} {2}</td>",
                        TheAddress.Firmware.FirmwareUpdateProgress,
                        ("v" + TheAddress.Firmware.ScheduledFirmwareArchive.Version),
                        deviceName
                        );
                    break;
                case ClimateFirmwareState.Restart:
                    body.WriteLine("<td class='statusName'>Restarting</td>");
                    body.WriteLine("</td>");
                    body.WriteLine("<td class='statusName'>Updating to {0} {1}</td>",
                        ("v" + TheAddress.Firmware.ScheduledFirmwareArchive.Version),
                        deviceName
                        );
                    break;
                case ClimateFirmwareState.UpdateFail:
                    // Only the Minutes and Seconds components of the remaining wait are shown, and
                    // the minutes part appears only when it is above zero. A wait of 1:05 reads "1
                    // minute 5 seconds", and a wait of 0:01 reads "1 second".
                    TimeSpan ts = TheAddress.Firmware.RemainingRetryWait;
                    string remainingTimeStr = "";
                    if (ts.Minutes > 0) {
                        remainingTimeStr += String.Format("{0} minute{1} ", ts.Minutes, ((ts.Minutes != 1) ? "s" : ""));
                    }
                    remainingTimeStr += String.Format("{0} second{1}", ts.Seconds, ((ts.Seconds != 1) ? "s" : ""));
                    body.WriteLine("<td class='statusName'>Update Retry {0}<br>{1}</td>",
                        TheAddress.Firmware.RetryAttempts, (ts.TotalSeconds == 0) ? "Attempt pending" : "Attempt in " + remainingTimeStr);
                    body.WriteLine("<td class='statusName'>Updating to {0} {1}</td>",
                        ("v" + TheAddress.Firmware.ScheduledFirmwareArchive.Version),
                        deviceName
                        );
                    break;
                case ClimateFirmwareState.RestartFail:
                    body.WriteLine("<td class='statusName' style='color:red;'>Restart failed<br>Please contact Technical Support</td>");
                    body.WriteLine("<td class='statusName' style='color:red;'>&nbsp;</td>");
                    break;
            }

            body.WriteLine("</tr>");
        }

        /// <summary>
        /// Writes the row that applies one version to every listed device. The current-status cell
        /// is left empty, and the select is named fwSelAll with a "null" placeholder option.
        /// </summary>
        public void EmitAllAvailableEntry(StreamWriter body)
        {
            body.WriteLine("<tr>");

            body.WriteLine("<td class='statusName' style='text-align: left;' valign=top>All Available Servers</td>");

            // Empty current
            body.WriteLine("<td class='statusName'>&nbsp;</td>");

            body.WriteLine("<td class='statusName'><select style='width:160px;' name='fwSelAll'>");
            body.WriteLine("<option value='null'>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</option>");

            // Versions are read from the "all" entry of FirmwareArchive.KnownArchives, which is
            // cast to an ArrayList and enumerated as strings. When that entry is absent, the
            // select holds only the placeholder.
            Hashtable archiveTable = FirmwareArchive.KnownArchives;
            ArrayList fwVersions = null;
            if (archiveTable.ContainsKey("all"))
            {
                fwVersions = (ArrayList) archiveTable["all"];
                foreach (string fwVersion in fwVersions)
                {
                    body.WriteLine("<option value='{0}'>v{0}</option>", fwVersion);
                }
            }
            body.WriteLine("</select>");
            // fwVersions is non-null only if the "all" entry was found. Otherwise the count is
            // written as a literal 0.
            if (fwVersions != null)
            {
                body.WriteLine("&nbsp;{0} available</td>", fwVersions.Count);
            }
            else
            {
                body.WriteLine("&nbsp;0 available</td>");
            }

            body.WriteLine("</tr>");
        }

        public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body)
        {
            // Only do climate devices
            ArrayList FirmwareEnabledDevices = new ArrayList();
            // Only these filtered devices are shown and are eligible for scheduling.
            foreach (ClimateAddr ThisAddress in ClimateAddr.ClimateAddrs)
            {
                if (ThisAddress.Firmware.State != ClimateFirmwareState.NotApplicable)
                {
                    FirmwareEnabledDevices.Add(ThisAddress);
                }
            }

            // Returns before either form is written, so no post, including scheReset, is handled
            // while no device supports firmware updates.
            if (FirmwareEnabledDevices.Count == 0)
            {
                body.WriteLine("<p>No servers that support firmware updates are currently available.</p>");
                return;
            }

            // Process any updates
            bool Commit = false;
            // Scheduling runs only for requests that carry methodPost with Realm "0".
            if (querystringParms.ContainsKey("methodPost") && querystringParms["Realm"].Equals("0"))
            {
                // A real fwSelAll choice, meaning anything other than "null", takes priority.
                // Every listed device is scheduled with that version, and the per-device selects
                // are ignored.
                if (!Util.LockMode && querystringParms.ContainsKey("fwSelAll") && (querystringParms["fwSelAll"] != "null"))
                {   // Comparing against null to see if any selection has been made
                    foreach (ClimateAddr ThisAddress in FirmwareEnabledDevices)
                    {
                        ThisAddress.Firmware.ScheduleFirmwareUpdate(querystringParms[@"fwSelAll"]);
                        Commit = true;
                    }
                }
                else
                {
                    if (!Util.LockMode)
                    {
                        foreach (string key in querystringParms.Keys)
                        {
                            // The pattern is anchored, so only keys made of "fwSel" followed by
                            // digits alone are treated as per-device selections.
                            Match keyMatch = Regex.Match(key, @"^fwSel(\d+)$");
                            if (keyMatch.Success)
                            {
                                ClimateAddr ThisAddress = ClimateAddr.GetById(Int32.Parse(keyMatch.Groups[1].Value));
                                // Skips Ids that GetById cannot resolve, and selects left on
                                // "none".
                                if ((ThisAddress != null)
                                    && (querystringParms[key] != "none"))
                                {
                                    ThisAddress.Firmware.ScheduleFirmwareUpdate(querystringParms[key]);
                                    Commit = true;
                                }
                            }
                        }
                    }
                }
            }

            // Reset handling goes through all ClimateAddrs, not just the filtered list. It marks
            // only devices in Restart, RestartFail, Update or UpdateFail that do not already have
            // ResetFlag set. Per the page text, the flag takes effect when the next retry starts.
            if (querystringParms.ContainsKey("scheReset") && !Util.LockMode && querystringParms["Realm"].Equals("0"))
            {
                foreach (ClimateAddr ThisAddress in ClimateAddr.ClimateAddrs)
                {
                    if (!ThisAddress.Firmware.ResetFlag) 
                    {
                        if (ThisAddress.Firmware.State == ClimateFirmwareState.Restart
                            || ThisAddress.Firmware.State == ClimateFirmwareState.RestartFail
                            || ThisAddress.Firmware.State == ClimateFirmwareState.Update
                            || ThisAddress.Firmware.State == ClimateFirmwareState.UpdateFail)
                        {
                            ThisAddress.Firmware.ResetFlag = true;
                        }
                    }
                }

            }

            // After any scheduling, the script and the meta refresh both send the browser to
            // /firmware, replacing the page produced by the post. The rest of the page is still
            // written.
            if (Commit)
            {
                // Send a page pop, so that it doesn't look like an odd refresh
                body.WriteLine(@"<script>document.location = ""/firmware"";</script>");
                // The meta refresh repeats the redirect from the script with a delay of zero.
                body.WriteLine(@"<META HTTP-EQUIV=""Refresh"" CONTENT=""0;URL=/firmware"">");
            }

            // Sort the array list
            FirmwareEnabledDevices.Sort(new FirmwareStateComparer());

            // Start the form
            body.WriteLine(@"<form action='/firmware' enctype='application/x-www-form-urlencoded' method='post'>");

            // Header
            body.WriteLine(@"<table class='status' style='text-align: left;' cellpadding=0 cellspacing=0>");
            body.WriteLine(@"<tr style='text-align: left;'><th>Server</th><th>Current Status</th><th>Update Status</th></tr>");
            // Every submit of this form also posts a field named 'null' whose value is "null".
            body.WriteLine(@"<tr><td colspan=3><input type=hidden name='null' value='null'/></td></tr>");

            // Emit all the climate entries
            foreach (ClimateAddr ThisAddress in FirmwareEnabledDevices)
            {
                // Rows follow the sorted order, and the shared all-servers row always comes last.
                EmitClimateEntry(ThisAddress, body);
            }
            EmitAllAvailableEntry(body);

            body.WriteLine(@"</table>");

            // Button
            body.WriteLine(@"<table width=100% border=0 cellspacing=0 cellpadding=0>");
            // The Update button is disabled under the same conditions that block processing: lock
            // mode is on, or Realm is not "0".
            body.WriteLine(@"<tr><td colspan=4 style='text-align: center; padding: .5ex .5ex .5ex .5ex;'><input {0} type=submit value='Update' /></td></tr>",
                (!Util.LockMode && querystringParms["Realm"].Equals("0")) ? "" : "disabled");
            body.WriteLine(@"</table>");

            body.WriteLine(@"</form>");
            body.WriteLine("** denotes firmware currently installed. Can not update to version already installed.");
            body.WriteLine("<hr>");

            // This second form is separate, so pressing Stop Retry posts scheReset without any
            // firmware selections.
            body.WriteLine(@"<form action='/firmware' enctype='application/x-www-form-urlencoded' method='post'>");

            // Reset Schedule Entry
            // Header
            body.WriteLine(@"<table>");
            body.WriteLine(@"<tr><td style='font-weight: bold; text-align: left;' colspan=3>Schedule Reset</td></tr>");
            body.WriteLine(@"<tr>");
            body.WriteLine(@"<td style='text-align: center;'>This will stop scheduled firmware upload retry. It won't retry again and again in a loop. Will take effect when next retry starts.</td>",
 TimeKeeper.GMTOffsetString);
            body.WriteLine(@"</tr>");
            body.WriteLine(@"</table>");
            body.WriteLine(@"<br>");

            // Button
            body.WriteLine(@"<table align='center'>");
            // The button's name, scheReset, is the key that triggers the reset block above. Like
            // Update, it is disabled in lock mode or when Realm is not "0".
            body.WriteLine(@"<tr><td><input {0} type=submit name ='scheReset' value='Stop Retry' /></td></tr>",
                (!Util.LockMode && querystringParms["Realm"].Equals("0")) ? "" : "disabled");
            body.WriteLine(@"</table>");

            body.WriteLine(@"</form>");
        }

        #endregion
    }
}
