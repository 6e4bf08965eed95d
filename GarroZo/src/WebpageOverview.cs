/*
 * Renders the overview page: a background picture with one positioned marker per climate address,
 * colored by its latest reading, and settings that change how the markers look. WriteResponse
 * first applies any setting changes from the GET form and any marker move from the drag POST,
 * saving config or addresses. It then builds an Overview for each ClimateAddr and sorts them into
 * alarm, error and normal lists. Each list is emitted as absolutely placed divs, with the Emit
 * helpers adding the label, hover tables and, in edit mode, the drag script that posts new
 * coordinates back. Config.Draggable is read throughout and picks between edit and display output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GarroZo.ClimateXml;

namespace GarroZo
{
    public class WebpageOverview : WebServer.IPageResponder
    {
        public string Title { get { return "Consolidated Home View"; } }
        public string Heading { get { return "Overview"; } }
        /// <summary>
        /// The URL depends on Config.DefaultHomepage. When it is 0 the page is served at
        /// "/overview"; any other value puts it at the root "/". Both forms on the page use this as
        /// their action, so their submissions always return to the URL the page was served from.
        /// </summary>
        public string KeyPath
        {
            get
            {
                if (Config.DefaultHomepage == 0)
                {
                    return "/overview";
                }

                return "/";
            }
        }
        /// <summary>
        /// Gives 1 when Config.DefaultHomepage is 0, -1 when it is 2, and 0 for any other value.
        /// The value comes from the same setting as KeyPath, so the two change together.
        /// </summary>
        public int Order
        {
            get
            {
                if (Config.DefaultHomepage == 0)
                {
                    return 1;
                }
                else if (Config.DefaultHomepage == 2)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Size of the camera image shown under a marker when camera images are set to "always".
        /// </summary>
        private const int imageWidth = 177;
        private const int imageHeight = 132;

        /// <summary>
        /// A smaller camera image size, used inside the hover table. It fits within that table's
        /// fixed 179px width.
        /// </summary>
        private const int smallimageWidth = 166;
        private const int smallimageHeight = 124;

        ///<summary>
        /// This method is called when the web server reads a request for this
        /// web page.
        /// </summary>
        /// <param name="querystringParms">The query string</param>
        /// <param name="body">Text output stream to write the HTML.</param>
        public void WriteResponse(Dictionary<string, string> querystringParms, StreamWriter body)
        {
            // These are the settings radios from form1. Each setting is written and the config
            // file saved only when the requested value differs from the stored one. The meta
            // refresh reloads the same URL with its query string every minute, so without this
            // check each reload would save the file again. Values other than the listed ones are
            // ignored.
            if (querystringParms.ContainsKey("methodGet"))
            {
                if (querystringParms.ContainsKey("cameras"))
                {
                    if (querystringParms["cameras"] == "always" && Config.ShowOverviewCameras != "always")
                    {
                        Config.ShowOverviewCameras = "always";
                        Config.SaveConfigFile();                        
                    }

                    else if (querystringParms["cameras"] == "never" && Config.ShowOverviewCameras != "never")
                    {
                        Config.ShowOverviewCameras = "never";
                        Config.SaveConfigFile();
                    }
                    else if (querystringParms["cameras"] == "mouseover" && Config.ShowOverviewCameras != "mouseover")
                    {
                        Config.ShowOverviewCameras = "mouseover";
                        Config.SaveConfigFile();
                    }
                }

                if (querystringParms.ContainsKey("mode") && !Util.LockMode && querystringParms["Realm"].Equals("0"))  // the mode is the administrator's, as its buttons show
                {
                    // Draggable 0 is display mode and 1 is edit mode. Every later branch on this
                    // page tests the same field.
                    if (querystringParms["mode"] == "display" && Config.Draggable != 0)
                    {
                        Config.Draggable = 0;
                        Config.SaveConfigFile();
                    }
                    else if (querystringParms["mode"] == "edit" && Config.Draggable != 1)
                    {
                        Config.Draggable = 1;
                        Config.SaveConfigFile();
                    }
                }

                if (querystringParms.ContainsKey("alarms"))
                {
                    // "yes" makes tripped readings show at all times, and "no" shows them only on
                    // hover. This matches the stylesheet rules emitted further down.
                    if (querystringParms["alarms"] == "yes" && Config.ShowOverviewAlarms == false)
                    {
                        Config.ShowOverviewAlarms = true;
                        Config.SaveConfigFile();
                    }
                    else if (querystringParms["alarms"] == "no" && Config.ShowOverviewAlarms == true)
                    {
                        Config.ShowOverviewAlarms = false;
                        Config.SaveConfigFile();
                    }
                }
            }

            // Comes from form2, which the drag script submits on mouse-up with the dragged div's
            // id and its CSS left and top. Addresses are saved on every POST, even one without
            // coordinates.
            if (querystringParms.ContainsKey("methodPost"))
            {
                if (querystringParms.ContainsKey("left"))
                {
                    ClimateAddr currca = ClimateAddr.GetById(int.Parse(querystringParms["id"]));
                    // The drag script sends CSS lengths, so the "px" suffix is removed before
                    // parsing. For example, left "240px" and top "-12px" store 240 and -12. The id
                    // is the ClimateAddr Id, because every marker div is written with id={ca.Id}.
                    currca.overview_x = int.Parse(querystringParms["left"].Replace("px", ""));
                    currca.overview_y = int.Parse(querystringParms["top"].Replace("px", ""));

                }
                ClimateAddr.SaveClimateAddrs();
            }

            // Makes the browser reload the page every 60 seconds so the markers follow new
            // snapshots.
            body.WriteLine("<meta http-equiv='refresh' content='{0}' />", 60);


            // Edit mode forces camera images off and saves this, so that only the small marker and
            // label are dragged. The stored value stays "never" after going back to display mode,
            // until a user picks another option.
            if (Config.Draggable == 1)
            {
                Config.ShowOverviewCameras = "never";
                Config.SaveConfigFile(); 
            }
                   
            // form1 uses GET, so every radio click submits the whole form and lands in the
            // methodGet branch above. Disabled inputs are not sent. In edit mode only the mode
            // choice travels, and for users other than the admin, or in lock mode, the mode choice
            // is left out.
            body.WriteLine("<form id='form1' name='form1' action='{0}' enctype='application/x-www-form-urlencoded' method='get'>", KeyPath);
            body.WriteLine("<div style='text-align: right;'>");
            // {0} and {1} check the current mode and {2} marks the edit label while editing. {3}
            // disables both radios unless lock mode is off and Realm is "0", which is the same
            // test the server applies before it changes the mode.
            body.WriteLine("Mode:&nbsp;&nbsp;&nbsp;<input {3} type='radio' name='mode' id='display' value='display' {0} onclick='this.form.submit();' /><label for='display'><i>Display</i></label>&nbsp;<input {3} type='radio' name='mode' id='edit' value='edit' {1} onclick='this.form.submit();' /><label for='edit'><i>{2}</i></label>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;",
                (Config.Draggable == 0 ? "checked='checked'" : ""),
                (Config.Draggable == 1 ? "checked='checked'" : ""),
                (Config.Draggable == 1 ? "<span style='color: rgb(240, 28, 28);'>Edit*</span>" : "Edit&nbsp;"), 
                (!Util.LockMode && querystringParms["Realm"].Equals("0") ? "" : "disabled")); 

            // {3} disables all three camera choices in edit mode. There they would have no effect,
            // because edit mode resets cameras to "never" on every request.
            body.WriteLine("Show Camera Images:&nbsp;&nbsp;&nbsp;<input {3} type='radio' name='cameras' id='camerasYes' value='always' {0} onclick='this.form.submit();' /><label for='camerasYes'><i>Always</i></label>&nbsp;<input {3} type='radio' name='cameras' id='camerasNo' value='never' {1} onclick='this.form.submit();' /><label for='camerasNo'><i>Never</i></label>&nbsp;<input {3} type='radio' name='cameras' id='camerasOver' value='mouseover' {2} onclick='this.form.submit();' /><label for='camerasOver'><i>Mouse Over</i></label>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;",
                (Config.ShowOverviewCameras == "always" ? "checked='checked'" : ""),
                (Config.ShowOverviewCameras == "never" ? "checked='checked'" : ""),
                (Config.ShowOverviewCameras == "mouseover" ? "checked='checked'" : ""),
                (Config.Draggable == 1 ? "disabled" : ""));

            body.WriteLine("Show <span style='color: rgb(240, 28, 28); font-weight: bold;'>Alarm</span> Readings:&nbsp;&nbsp;&nbsp;<input {2} type='radio' name='alarms' id='alarmsYes' value='yes' {0} onclick='this.form.submit();' /><label for='alarmsYes'><i>Always</i></label>&nbsp;<input {2} type='radio' name='alarms' id='alarmsNo' value='no' {1} onclick='this.form.submit();' /><label for='alarmsNo'><i>Mouse Over</i></label><br />",
                (Config.ShowOverviewAlarms == true ? "checked='checked'" : ""),
                (Config.ShowOverviewAlarms == false ? "checked='checked'" : ""),
                (Config.Draggable == 1 ? "disabled" : "")
                );
            
            body.WriteLine("</div></form>");

            // Addresses are split three ways. Error snapshots go to errorList. Ones never
            // contacted, or whose highest sensor state is Clear, go to normalList. Every other OK
            // address, meaning any state above Clear, goes to alarmList.
            List<Overview> alarmList = new List<Overview>();
            List<Overview> errorList = new List<Overview>();
            List<Overview> normalList = new List<Overview>();

            // Gives each Overview a running number in ClimateAddrs order, starting at 0. It
            // becomes ImageId and the "img0", "img1"… element ids of the camera images.
            int currentOrder = 0;

            String strClimateAddrsAllCameras = "var count = new Array();\n";
            strClimateAddrsAllCameras = strClimateAddrsAllCameras + "var imgs = new Array();\n";

            foreach (ClimateAddr address in ClimateAddr.ClimateAddrs)
            {                
                Overview overview = new Overview(address, currentOrder);
                currentOrder++;

                if (overview.DataState == Overview.ServerDataState.OK)
                {
                    if (overview.Snapshot.Cameras != null)
                    {
                        if (overview.Snapshot.Cameras.Count < 2)
                        {
                            strClimateAddrsAllCameras = strClimateAddrsAllCameras + string.Format("count[{0}]=-1;\n", overview.ImageId);
                        }
                        else
                        {
                            int curr = 0;
                            strClimateAddrsAllCameras = strClimateAddrsAllCameras + string.Format("imgs[{0}]=new Array();\n", overview.ImageId);
                            foreach (CameraSnapshot cs in overview.Snapshot.Cameras)
                            {
                                if (cs.ImageFile != null) { 
                                    strClimateAddrsAllCameras = strClimateAddrsAllCameras + string.Format("imgs[{0}][{1}]='{2}';\n", overview.ImageId, curr, cs.ImageFile);
                                    curr++;
                                }
                            }
                            if (curr == 0) { 
                                strClimateAddrsAllCameras = strClimateAddrsAllCameras + string.Format("count[{0}]=-1;\n", overview.ImageId);
                            }
                            else
                            {
                                strClimateAddrsAllCameras = strClimateAddrsAllCameras + string.Format("count[{0}]=0;\n", overview.ImageId);
                            }
                        }
                    }                        
                }
                else
                {
                    strClimateAddrsAllCameras = strClimateAddrsAllCameras + string.Format("count[{0}]=-1;\n", overview.ImageId);
                }                             

                // The Error case must be tested first, because an errored Overview keeps
                // HighestAlarmState at Clear and would otherwise land in normalList.
                if (overview.DataState == Overview.ServerDataState.Error)
                {
                    errorList.Add(overview);
                }
                else if (overview.DataState == Overview.ServerDataState.NotContacted || overview.HighestAlarmState == AlarmState.Clear)
                {
                    normalList.Add(overview);
                }                
                else
                {
                    alarmList.Add(overview);
                }
            }

            body.WriteLine("<style type='text/css'>");
            body.WriteLine("a {text-decoration:none; color:black;}");


            // Every marker is an absolutely positioned .drag div inside pageContainer. Hovering
            // raises its z-index to 25 so its popup table sits above nearby markers.
            body.WriteLine(".drag {border: 1px hidden; background-color: transparent; position: absolute; padding: 0.5em; margin: 0 0 0.5em 1.5em; cursor: move;}");
            body.WriteLine(".drag:hover{z-index:25; background-color:transparent;}");

            // Display mode only. table1 holds every shown sensor and appears on hover. table2
            // holds only tripped sensors; it is always visible when ShowOverviewAlarms is set and
            // is hidden on hover so it does not overlap table1. In edit mode no tables are
            // written, so no rules are needed.
            if (Config.Draggable != 1)
            {
                if (Config.ShowOverviewAlarms)
                    body.WriteLine(".drag table.table2{display:block; position:absolute; border:2px outset #BBB; color:#000; background:#FF9; text-align:center; }");
                else
                    body.WriteLine(".drag table.table2{display:none; }");
                body.WriteLine(".drag:hover table.table2{display:none; }");

                body.WriteLine(".drag table.table1{display:none; }");
                body.WriteLine(".drag:hover table.table1{ display:block; position:absolute; border:2px outset #BBB; color:#000; background:#FF9; text-align:center; }");
            }

            body.WriteLine("</style>");

            {
                // The background file is opened only to read its pixel size, which sets the
                // container's width and height so the marker coordinates line up with the picture.
                // Backslashes in the stored path are turned into the platform's separator for the
                // disk read, and into "/" for the CSS url.
                Image image = Image.FromFile((Util.InstallationDirectory + "\\" + Config.OverviewImagePath).Replace('\\', Path.DirectorySeparatorChar));

                body.WriteLine("<div id='pageContainer' style='width: {0}px; height: {1}px; background:url(\"{2}\") no-repeat left top; background-size: {0}px {1}px'>", image.Width, image.Height, Config.OverviewImagePath.Replace('\\', '/'));
                image.Dispose();

                {
                    // In display mode the inline cursor:default overrides the move cursor from the
                    // .drag class, so markers do not look draggable.
                    string ds = (Config.Draggable == 1 ? "" : "cursor:default;");

                        // Alarm markers are written first, then errors, then normal ones.
                        // Positioned siblings with the same z-index paint in document order, so a
                        // later marker lies over an earlier one where they overlap.
                        foreach (Overview o in alarmList)
                        {
                            ClimateAddr ca = o.Address;

                            if (ca != null)
                            {
                                body.WriteLine("<div id={0} style=' left: {1}px; top: {2}px; width: auto; position: absolute; {3}' class='drag'><img src='static/red_dot.png' alt='red_dot'>", ca.Id, ca.overview_x, ca.overview_y, ds);
                                EmitDescriptionBlock(body, ca, o, "rgb(255,38,14)", true);
                                // Takes the first camera that has an ImageFile and falls back to a
                                // gray camera picture when there is none. Snapshot is never null
                                // here, because only OK overviews reach alarmList.
                                if (Config.ShowOverviewCameras == "always") {
                                    string img = "static/cam_gray.png";
                                    if (o.Snapshot.Cameras != null && o.Snapshot.Cameras.Count > 0) {
                                        foreach(CameraSnapshot cs in o.Snapshot.Cameras) {
                                            if (cs.ImageFile != null) {
                                                img = cs.ImageFile;
                                                break; //to get cam image only
                                            }
                                        }
                                    }

                                    // The image links to the address's WebURI. Its id is the "img"
                                    // + ImageId label.
                                    body.WriteLine("<div><a href='{0}'><img src='{1}' style='border: 1px solid black; margin-top: 0px;' width='{2}' height='{3}' id='{4}' /></a></div>", ca.WebURI, img, imageWidth, imageHeight, "img" + o.ImageId);
                                    
                                }
                                // Hover tables are left out while editing, so dragging only moves
                                // the dot and label.
                                if (Config.Draggable != 1){
                                    EmitTableBlock(body, o);
                                }
                                body.WriteLine("</div>");//div dragable
                            }
                        }

                        // Error markers show no camera image and no sensor tables. Their hover
                        // table holds only the snapshot's message.
                        foreach (Overview o in errorList)
                        {
                            ClimateAddr ca = o.Address;

                            if (ca != null)
                            {
                                body.WriteLine("<div id={0} style=' left: {1}px; top: {2}px; width: auto; position: absolute; {3}' class='drag'><img src='static/yellow_dot.png' alt='yellow_dot'>", ca.Id, ca.overview_x, ca.overview_y, ds);
                                EmitDescriptionBlock(body, ca, o, "rgb(255,255,50)", true);
                                if (Config.Draggable != 1) { 
                                        EmitMessageTableBlock(body, ca);
                                }
                                body.WriteLine("</div>");//div dragable
                            }
                        }

                        foreach (Overview o in normalList)
                        {
                            ClimateAddr ca = o.Address;

                            if (ca != null)
                            {
                                // An address never contacted sits in normalList but is drawn like
                                // an error, with the yellow dot and a message table. It has no
                                // snapshot, so it cannot take the camera or sensor branch.
                                if (o.DataState == Overview.ServerDataState.NotContacted)
                                {
                                    body.WriteLine("<div id={0} style='left: {1}px; top: {2}px; width: auto; position: absolute;{3}' class='drag'><img src='static/yellow_dot.png' alt='yellow_dot'>", ca.Id, ca.overview_x, ca.overview_y, ds);
                                    EmitDescriptionBlock(body, ca, o, "rgb(255,255,50)", true);
                                    if (Config.Draggable != 1) { 
                                            EmitMessageTableBlock(body, ca);
                                    }
                                    body.WriteLine("</div>");//div dragable
                                                
                                }
                                else
                                {
                                    // Only OK addresses with every shown sensor Clear reach this
                                    // branch, so Snapshot is not null for the camera lookup below.
                                    body.WriteLine("<div id={0} style='left: {1}px; top: {2}px; width: auto; position: absolute;{3}' class='drag'><img src='static/green_dot.png' alt='green_dot'>", ca.Id, ca.overview_x, ca.overview_y, ds);
                                    EmitDescriptionBlock(body, ca, o, "rgb(0,180,0)", false);
                                    if (Config.ShowOverviewCameras == "always") {

                                        string img = "static/cam_gray.png";
                                        if (o.Snapshot.Cameras != null && o.Snapshot.Cameras.Count > 0) {
                                            foreach (CameraSnapshot cs in o.Snapshot.Cameras) {
                                                if (cs.ImageFile != null) {
                                                    img = cs.ImageFile;
                                                    break; //to get cam image only
                                                }
                                            }
                                        }

                                        body.WriteLine("<div><a href='{0}'><img src='{1}' style='border: 1px solid black; margin-top: 0px;' width='{2}' height='{3}' id='{4}' /></a></div>", ca.WebURI, img, imageWidth, imageHeight, "img" + o.ImageId);
                                    }
                                    if (Config.Draggable != 1) { 
                                    EmitTableBlock(body, o);
                                    }
                                    body.WriteLine("</div>");//div dragable
                                }


                        }
                    }
                }
                
                body.WriteLine("</div>");

                // form2 starts empty. The drag script finds it by id, adds hidden id, left and top
                // inputs, and submits it. That request is handled by the methodPost branch at the
                // top.
                if (Config.Draggable == 1)
                {
                    body.WriteLine("<form id='form2' name='form2' action='{0}' enctype='application/x-www-form-urlencoded' method='post'></form>", KeyPath);
                    body.WriteLine("");
                    EmitDragBlock(body);
                }

                body.WriteLine("<br>");

                if (Config.Draggable == 1)
                {
                    // Edit mode is stored in Config and shared by all users. A user whose Realm is
                    // not "0" can only be told to ask the admin to switch it back.
                    if (querystringParms["Realm"].Equals("0"))
                    {
                        body.WriteLine("<span style='color: rgb(240, 28, 28); font-weight: bold;'>* You are in Edit mode, please switch to Display mode when finish.</span><br>");
                    }
                    else
                    {
                        body.WriteLine("<span style='color: rgb(240, 28, 28); font-weight: bold;'>* Edit mode was set by admin user, please let admin user switch to Display mode when finish.</span><br>");
                    }
                }

                // Shown only while the background is still the bundled sample path, compared as
                // the exact stored string.
                if(Config.OverviewImagePath=="static\\sample1.png")
                    body.WriteLine("You can upload your own background image in Config Page Overview Settings.");
            }
        }

        /// <summary>
        /// Writes the hover tables for one OK overview. table1 lists the tripped sensors first and
        /// then all the others, and is shown on hover. table2 repeats only the tripped ones and is
        /// written only if at least one trip was seen. Both loops walk AllSensors, which the
        /// Overview constructor has already limited to shown sensors. Each loop then applies its
        /// own temperature-unit filter by sensor name.
        /// </summary>
        private static void EmitTableBlock(StreamWriter body, Overview oe)
        {
            // Works as a flag, not a count. It is set to 1 on the first trip, before the unit
            // filter runs, so a trip counts here even if that sensor is then skipped.
            int trippedsensors = 0;
            body.WriteLine("<table class='table1' border='0' cellspacing='0' cellpadding='5' style='border: 1px solid black; margin-top: 0px; width:179px;' >");

            // In "mouseover" camera mode the image appears only inside the hover table, at the
            // smaller size. It uses the same first-image-or-gray-picture rule as the "always"
            // mode.
            if (Config.ShowOverviewCameras == "mouseover")
            {
                String img = "static/cam_gray.png";
                if (oe.Snapshot.Cameras != null && oe.Snapshot.Cameras.Count > 0)
                {
                    foreach (CameraSnapshot cs in oe.Snapshot.Cameras)
                    {
                        if (cs.ImageFile != null)
                        {
                            img = cs.ImageFile;
                            break; //to get cam image only
                        }
                    }
                }
                body.WriteLine("<tr><td colspan='2'>");
                body.WriteLine("<div><a href='{0}'><img src='{1}' style='border: 1px solid black; margin-top: 0px;' width='{2}' height='{3}' id='{4}' /></a></div>", oe.Address.WebURI, img, smallimageWidth, smallimageHeight, "img" + oe.ImageId);
                body.WriteLine("</td></tr>");
            }
              

            foreach (SensorSnapshot ss in oe.AllSensors)
            {
                AlarmState state = ss.State;
                if (state == AlarmState.Trip)
                {
                    string deviceinfo = string.Empty;
                    if (trippedsensors == 0) { 
                        trippedsensors = 1;
                    }

                    // TemperatureUnit 1 drops names containing "tempc" or "dewptc", and 2 drops
                    // "tempf" or "dewptf". With 3 the snapshot's own unit decides. For example,
                    // with unit "C" a sensor named "DewPtF" is skipped and "DewPtC" is kept. Any
                    // other setting drops nothing.
                    if (Config.TemperatureUnit == 1)
                    {
                        if (ss.Name.ToLower().Contains("tempc"))
                            continue;
                        if (ss.Name.ToLower().Contains("dewptc"))
                            continue;
                    }
                    else if (Config.TemperatureUnit == 2)
                    {
                        if (ss.Name.ToLower().Contains("tempf"))
                            continue;
                        if (ss.Name.ToLower().Contains("dewptf"))
                            continue;
                    }
                    else if (Config.TemperatureUnit == 3)
                    {
                        if (ss.Name.ToLower().Contains("tempf") && oe.Snapshot.TemperatureUnit == "C")
                            continue;
                        if (ss.Name.ToLower().Contains("dewptf") && oe.Snapshot.TemperatureUnit == "C")
                            continue;

                        if (ss.Name.ToLower().Contains("tempc") && oe.Snapshot.TemperatureUnit == "F")
                            continue;
                        if (ss.Name.ToLower().Contains("dewptc") && oe.Snapshot.TemperatureUnit == "F")
                            continue;

                    }

                    // The device name is added below the sensor name only when it differs from the
                    // server host, so a device named after its host adds no extra line.
                    if (ss.ParentDevice.Name != ss.ParentDevice.ParentServer.Host)
                    {
                        deviceinfo = "<br /><i style='font-size: 85%; margin-left: 10px;'> on " + ss.ParentDevice.Name + "</i>";
                    }

                    // Tripped rows and other rows get different backgrounds. All tripped rows come
                    // before the others because this loop runs first.
                    string color = "240, 128, 128";
                    body.WriteLine("<tr style='background: rgb({3}); width:179px;'><td style='text-align: left; font-size: 90%; white-space: normal; width:179px;'><b>{0}</b>{1}</td><td style='text-align: right; vertical-align: top;'>{2}</td></tr>", ss.NiceName, deviceinfo, ss.Value, color);                    
                }
            }


            // This second pass writes every sensor not in the Trip state, including near-trip
            // ones, under the tripped rows. It uses the same unit filter.
            foreach (SensorSnapshot ss in oe.AllSensors)
            {
                AlarmState state = ss.State;
                if (state != AlarmState.Trip)
                {
                    string deviceinfo = string.Empty;

                    if (Config.TemperatureUnit == 1)
                    {
                        if (ss.Name.ToLower().Contains("tempc"))
                            continue;
                        if (ss.Name.ToLower().Contains("dewptc"))
                            continue;
                    }
                    else if (Config.TemperatureUnit == 2)
                    {
                        if (ss.Name.ToLower().Contains("tempf"))
                            continue;
                        if (ss.Name.ToLower().Contains("dewptf"))
                            continue;
                    }
                    else if (Config.TemperatureUnit == 3)
                    {
                        if (ss.Name.ToLower().Contains("tempf") && oe.Snapshot.TemperatureUnit == "C")
                            continue;
                        if (ss.Name.ToLower().Contains("dewptf") && oe.Snapshot.TemperatureUnit == "C")
                            continue;

                        if (ss.Name.ToLower().Contains("tempc") && oe.Snapshot.TemperatureUnit == "F")
                            continue;
                        if (ss.Name.ToLower().Contains("dewptc") && oe.Snapshot.TemperatureUnit == "F")
                            continue;

                    }

                    if (ss.ParentDevice.Name != ss.ParentDevice.ParentServer.Host)
                    {
                        deviceinfo = "<br /><i style='font-size: 85%; margin-left: 10px;'> on " + ss.ParentDevice.Name + "</i>";
                    }

                    string color = "144, 238, 144";
                    body.WriteLine("<tr style='background: rgb({3}); width:179px;'><td style='text-align: left; font-size: 90%; white-space: normal; width:179px;'><b>{0}</b>{1}</td><td style='text-align: right; vertical-align: top;'>{2}</td></tr>", ss.NiceName, deviceinfo, ss.Value, color);
                }
            }


            body.WriteLine("</table>");


            //if there are no tripped sensors, return - we skip the rest of this method (only create a yellow/red table when there is something to show)
            if (trippedsensors == 0) { 
                return;
            }

            // The tripped-only table shares the .drag table.table2 rules, so whether it is visible
            // follows ShowOverviewAlarms and hover.
            body.WriteLine("<table class='table2' border='0' cellspacing='0' cellpadding='5' style='border: 1px solid black; margin-top: 0px; width:179px;' >");


            foreach (SensorSnapshot ss in oe.AllSensors) 
            { 
                AlarmState state = ss.State;
                if (state == AlarmState.Trip)
                {
                    string deviceinfo = string.Empty;                   

                    if (Config.TemperatureUnit == 1)
                    {
                        if (ss.Name.ToLower().Contains("tempc"))
                            continue;
                        if (ss.Name.ToLower().Contains("dewptc"))
                            continue;
                    }
                    else if (Config.TemperatureUnit == 2)
                    {
                        if (ss.Name.ToLower().Contains("tempf"))
                            continue;
                        if (ss.Name.ToLower().Contains("dewptf"))
                            continue;
                    }
                    else if (Config.TemperatureUnit == 3)
                    {
                        if (ss.Name.ToLower().Contains("tempf") && oe.Snapshot.TemperatureUnit == "C")
                            continue;
                        if (ss.Name.ToLower().Contains("dewptf") && oe.Snapshot.TemperatureUnit == "C")
                            continue;

                        if (ss.Name.ToLower().Contains("tempc") && oe.Snapshot.TemperatureUnit == "F")
                            continue;
                        if (ss.Name.ToLower().Contains("dewptc") && oe.Snapshot.TemperatureUnit == "F")
                            continue;

                    }

                    if (ss.ParentDevice.Name != ss.ParentDevice.ParentServer.Host)
                    {
                        deviceinfo = "<br /><i style='font-size: 85%; margin-left: 10px;'> on " + ss.ParentDevice.Name + "</i>";
                    }

                    string color = "240, 128, 128";
                    body.WriteLine("<tr style='background: rgb({3}); width:179px;'><td style='text-align: left; font-size: 90%; white-space: normal; width:179px;'><b>{0}</b>{1}</td><td style='text-align: right; vertical-align: top;'>{2}</td></tr>", ss.NiceName, deviceinfo, ss.Value, color);
                }                            
            }           
         
            body.WriteLine("</table>");
        }


        /// <summary>
        /// Writes the hover table for an errored or never-contacted address. It reads the address's
        /// latest snapshot again and shows that snapshot's message, or "Trying to contact" when no
        /// snapshot exists yet. The table uses class table1, so it appears only on hover in display
        /// mode.
        /// </summary>
        private static void EmitMessageTableBlock(StreamWriter body, ClimateAddr ca)
        {
            string message;
            ServerSnapshot ss = ca.Xml.LastSnapshot;
            if (ss != null)
            {                
                message = ss.Message;
            }
            else
            {                
                message = "Trying to contact";                
            }

            body.WriteLine("<table class='table1' border='0' cellspacing='0' cellpadding='5' style='border: 1px solid black; margin-top: 0px; width:179px;' >");
            
            string color = "255, 255, 150";
            body.WriteLine("<tr style='background: rgb({1}); width:179px;'><td style='text-align: left; font-size: 90%; white-space: normal; width:179px;'><b>{0}</b></td></tr>", message, color);            
            
            body.WriteLine("</table>");
        }

        /// <summary>
        /// Writes the marker's label in the given color. In edit mode the anchor has no href, so
        /// pressing on it starts a drag instead of following the link. Otherwise it links to the
        /// address's WebURI, with blink decoration when blink is true, which the alarm, error and
        /// not-contacted markers pass. Text selection is turned off in every case so that dragging
        /// does not highlight text.
        /// </summary>
        private static void EmitDescriptionBlock(StreamWriter body, ClimateAddr ca, Overview oe, String color, Boolean blink)
        {
            string desc = "";
            if (Config.Draggable == 1)
            {
                desc = "<a style='-webkit-user-select: none;-moz-user-select: none;-ms-user-select: none;user-select: none;color:"+color+";'>" + ca.Description + "</a>";
            }
            else if (blink)
            {
                desc = "<a href='" + oe.Address.WebURI + "' style='-webkit-user-select: none;-moz-user-select: none;-ms-user-select: none;user-select: none;text-decoration: blink; color:"+color+";'>" + ca.Description + "</a>";
            }
            else
            {
                desc = "<a href='" + oe.Address.WebURI + "' style='-webkit-user-select: none;-moz-user-select: none;-ms-user-select: none;user-select: none;text-decoration: none; color:" + color + ";'>" + ca.Description + "</a>";
            }
            body.WriteLine("{0}", desc);           

        }

        private static void EmitDragBlock(StreamWriter body)
        {
            // The drag script. A left press on an element whose class is exactly "drag", or on a
            // direct child of one, records the mouse and element start positions and lifts the
            // element. Each mouse move sets left and top to the start offset plus the mouse delta.
            // Mouse-up posts the element's id, left and top through form2, so even a click without
            // movement submits and reloads the page. Presses on deeper children, such as the image
            // inside a link, start no drag.
            string script =
@"
<!--

// this is simply a shortcut for the eyes and fingers
function $(id)
{
	return document.getElementById(id);
}

var _startX = 0;			// mouse starting positions
var _startY = 0;
var _offsetX = 0;			// current element offset
var _offsetY = 0;
var _dragElement;			// needs to be passed from OnMouseDown to OnMouseMove
var _oldZIndex = 0;			// we temporarily increase the z-index during drag
//var _debug = $('debug');	// makes life easier


InitDragDrop();

function submitForm(id, left, top) {
    var form2 = document.getElementById('form2');

        var input1 = document.createElement('input');
        input1.type = 'hidden';
        input1.name = 'id';
        input1.value = id;
        form2.appendChild(input1);

        var input2 = document.createElement('input');
        input2.type = 'hidden';       
	    input2.name = 'left';
        input2.value = left;
        form2.appendChild(input2);


        var input3 = document.createElement('input');
        input3.type = 'hidden';         
	    input3.name = 'top';
        input3.value = top;
        form2.appendChild(input3);
	

    form2.submit();

}

function InitDragDrop()
{
	document.onmousedown = OnMouseDown;
	document.onmouseup = OnMouseUp;
}

function OnMouseDown(e)
{
	// IE is retarded and doesn't pass the event object
	if (e == null) 
		e = window.event; 
	
	// IE uses srcElement, others use target
	var target = e.target != null ? e.target : e.srcElement;
	
//	_debug.innerHTML = target.className == 'drag' 
//		? 'draggable element clicked' 
//		: 'NON-draggable element clicked';

	// for IE, left click == 1
	// for Firefox, left click == 0
	if ((e.button == 1 && window.event != null || 
		e.button == 0) && 
		target.className == 'drag')
	{
		// grab the mouse position
		_startX = e.clientX;
		_startY = e.clientY;
		
		// grab the clicked element's position
		_offsetX = ExtractNumber(target.style.left);
		_offsetY = ExtractNumber(target.style.top);
		
		// bring the clicked element to the front while it is being dragged
		_oldZIndex = target.style.zIndex;
		target.style.zIndex = 10000;
		
		// we need to access the element in OnMouseMove
		_dragElement = target;

		// tell our code to start moving the element with the mouse
		document.onmousemove = OnMouseMove;
		
		// cancel out any text selections
		document.body.focus();
		
		// prevent text selection in IE
		document.onselectstart = function () { return false; };
		// prevent IE from trying to drag an image
		target.ondragstart = function() { return false; };
		
		// prevent text selection (except IE)
		return false;
	}

	// for IE, left click == 1
	// for Firefox, left click == 0
	else if ((e.button == 1 && window.event != null || 
		e.button == 0) && 
		target.parentNode.className == 'drag')
	{
		// grab the mouse position
		_startX = e.clientX;
		_startY = e.clientY;
		
		// grab the clicked element's position
		_offsetX = ExtractNumber(target.parentNode.style.left);
		_offsetY = ExtractNumber(target.parentNode.style.top);
		
		// bring the clicked element to the front while it is being dragged
		_oldZIndex = target.parentNode.style.zIndex;
		target.parentNode.style.zIndex = 10000;
		
		// we need to access the element in OnMouseMove
		_dragElement = target.parentNode;

		// tell our code to start moving the element with the mouse
		document.onmousemove = OnMouseMove;
		
		// cancel out any text selections
		document.body.focus();
		
		// prevent text selection in IE
		document.onselectstart = function () { return false; };
		// prevent IE from trying to drag an image
		target.ondragstart = function() { return false; };
		
		// prevent text selection (except IE)
		return false;
	}
}

function ExtractNumber(value)
{
	var n = parseInt(value);
	
	return n == null || isNaN(n) ? 0 : n;
}

function OnMouseMove(e)
{
	if (e == null) 
		var e = window.event; 

	// this is the actual 'drag code'
	_dragElement.style.left = (_offsetX + e.clientX - _startX) + 'px';
	_dragElement.style.top = (_offsetY + e.clientY - _startY) + 'px';
	
//	_debug.innerHTML = 'id='+_dragElement.id + ' (' + _dragElement.style.left + ', ' + _dragElement.style.top + ')';	
}

function OnMouseUp(e)
{
//	_debug.innerHTML = 'id='+_dragElement.id + ' (' + _dragElement.style.left + ', ' + _dragElement.style.top + ')';	

	if (_dragElement != null)
	{
		submitForm(_dragElement.id, _dragElement.style.left, _dragElement.style.top);
		_dragElement.style.zIndex = _oldZIndex;

		// we're done with these events until the next OnMouseDown
		document.onmousemove = null;
		document.onselectstart = null;
		_dragElement.ondragstart = null;

		// this is how we know we're not dragging
		_dragElement = null;
		
//		_debug.innerHTML = 'send http-post';
	}
}
";
            // Written after pageContainer and form2, so the script can find them. The handlers are
            // attached to document as soon as the script runs.
            body.WriteLine("<script type='text/javascript'>\n{0}</script>", script);

        }


        ///<summary>
        /// One climate monitoring device as it is to be displayed on web page.
        ///</summary>
        private class Overview
        {
            /// <summary>
            /// All fields are fixed in the constructor, so each Overview is a snapshot of its
            /// address taken at page-build time.
            /// </summary>
            private readonly ClimateAddr address;
            private readonly SensorSnapshot[] allSensors;
            private readonly ServerDataState dataState;
            private readonly AlarmState highestAlarmState;
            private readonly int imageId;
            private readonly ServerSnapshot snapshot;

            ///<summary>
            /// Constructor for Overview.
            ///</summary>
            ///<param name="TheAddress">The climate address for this object.</param>
            ///<param name="TheImageId">The web page label for the image in the page.</param>
            public Overview(ClimateAddr TheAddress, int TheImageId)
            {
                // LastSnapshot is read once and kept, so the state, the sensor list and the camera
                // lookups all refer to the same snapshot even if a newer one arrives while the
                // page is being built.
                this.address = TheAddress;
                this.imageId = TheImageId;
                this.snapshot = address.Xml.LastSnapshot;
                this.highestAlarmState = AlarmState.Clear;

                List<SensorSnapshot> nearTrippedSensors = new List<SensorSnapshot>();
                List<SensorSnapshot> clearSensors = new List<SensorSnapshot>();
                List<SensorSnapshot> trippedSensors = new List<SensorSnapshot>();

                List<SensorSnapshot> allSensorsList = new List<SensorSnapshot>();

                // No snapshot means NotContacted, and a snapshot not in the OK state means Error.
                // In both cases no sensors are collected and highestAlarmState stays Clear.
                if (snapshot == null)
                    this.dataState = ServerDataState.NotContacted;
                else if (snapshot.State != ClimateXmlState.OK)
                    this.dataState = ServerDataState.Error;
                else
                {
                    this.dataState = ServerDataState.OK;
                    foreach (KeyValuePair<string, DeviceSnapshot> ds in snapshot.Devices)
                        foreach (KeyValuePair<string, SensorSnapshot> ss in ds.Value.Sensors)
                        {
                            // Only sensors marked Shown count toward the marker's alarm state, so
                            // a hidden tripped sensor cannot turn a marker into an alarm.
                            if (ss.Value.Shown)  //if shown on overview, only those have to be caught
                            {
                                // This filter uses the dictionary key and checks only the
                                // "tempc"/"tempf" pair. The dew-point names are filtered later,
                                // when the tables are written.
                                if (Config.TemperatureUnit == 1)
                                {
                                    if (ss.Key.ToLower().Contains("tempc"))
                                        continue; //do not even show it on the diagram
                                }
                                else if (Config.TemperatureUnit == 2)
                                {
                                    if (ss.Key.ToLower().Contains("tempf"))
                                        continue;
                                }
                                else if (Config.TemperatureUnit == 3)
                                {
                                    if (ss.Key.ToLower().Contains("tempf") && snapshot.TemperatureUnit == "C")
                                        continue;

                                    if (ss.Key.ToLower().Contains("tempc") && snapshot.TemperatureUnit == "F")
                                        continue;

                                }



                                AlarmState state = ss.Value.State;

                                allSensorsList.Add(ss.Value);                                

                                // Keeps the largest AlarmState by enum order. That largest value
                                // decides whether the address goes to alarmList.
                                if (state > highestAlarmState)
                                    highestAlarmState = state;

                                if (state == AlarmState.Trip)
                                    trippedSensors.Add(ss.Value);
                                else if (state == AlarmState.NearTrip)
                                    nearTrippedSensors.Add(ss.Value);
                                else
                                    clearSensors.Add(ss.Value);

                            }
                        }
                }                

                // The array is empty for NotContacted and Error overviews, so code that loops over
                // AllSensors does nothing for them.
                this.allSensors = allSensorsList.ToArray();
            }

            public ClimateAddr Address { get { return address; } }
            public int ImageId { get { return imageId; } }
            public ServerSnapshot Snapshot { get { return snapshot; } }
            public ServerDataState DataState { get { return dataState; } }
            public AlarmState HighestAlarmState { get { return highestAlarmState; } }
            public SensorSnapshot[] AllSensors { get { return allSensors; } }  

            /// <summary>
            /// Sets how the page treats an address. NotContacted and Error both get the message
            /// table instead of sensor tables, and only OK has a snapshot with sensors and cameras.
            /// </summary>
            public enum ServerDataState
            {
                NotContacted = 0,
                Error = 1,
                OK = 2
            }
        }
    }
}
