/*
 * XmlSerializer classes for an Owl unit's XML, nesting server, device list, device, and then
 * field, relay or buzzer entries. The root carries identity and version attributes. Devices add
 * relays and buzzers alongside the sensor fields.
 */
namespace GarroZo.ClimateXml.OwlXml {
    using System.Xml.Serialization;
    using System.Xml.Schema;

    // The data.xml document of Owl units, in the xsd form of IxriLix/server.cs. Cameras, devices
    // and alarms are element lists, of which the first is read.

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    [XmlRoot(Namespace="", IsNullable=false)]
    public class server {
        /// <summary>
        /// Unlike IxriLix, each cameras element, not each camera, becomes one array entry, so
        /// repeated wrappers are all kept; null when none is present.
        /// </summary>
        [XmlElement("cameras", Form=XmlSchemaForm.Unqualified)]
        public serverCameras[] cameras { get; set; }
        [XmlElement("devices", Form=XmlSchemaForm.Unqualified)]
        public serverDevices[] devices { get; set; }
        [XmlElement("alarms", Form=XmlSchemaForm.Unqualified)]
        public serverAlarms[] alarms { get; set; }
        [XmlAttribute()] public string host { get; set; }
        [XmlAttribute()] public string address { get; set; }
        [XmlAttribute()] public string name { get; set; }
        /// <summary>
        /// Owl units give owl-version and product-version where IxriLix gives version; both
        /// hyphenated names need explicit attribute names.
        /// </summary>
        [XmlAttribute("owl-version")] public string owlversion { get; set; }
        [XmlAttribute()] public string pversion { get; set; }
        [XmlAttribute("product-version")] public string productversion { get; set; }
        [XmlAttribute("mac-address")] public string macaddress { get; set; }
        [XmlAttribute()] public string company { get; set; }
        [XmlAttribute("company-url")] public string companyurl { get; set; }
        [XmlAttribute("support-email")] public string supportemail { get; set; }
        [XmlAttribute("support-phone")] public string supportphone { get; set; }
        [XmlAttribute("console-id")] public string consoleid { get; set; }
        [XmlAttribute()] public string tempunit { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverCameras {
        [XmlElement("camera", Form=XmlSchemaForm.Unqualified)]
        public serverCamerasCamera[] camera { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverCamerasCamera {
        [XmlAttribute()] public string url { get; set; }
        [XmlAttribute()] public string model { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevices {
        /// <summary>
        /// Device entries sit directly under each devices wrapper, one array entry per device
        /// element.
        /// </summary>
        [XmlElement("device", Form=XmlSchemaForm.Unqualified)]
        public serverDevicesDevice[] device { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevicesDevice {
        [XmlElement("field", Form=XmlSchemaForm.Unqualified)]
        public serverDevicesDeviceField[] field { get; set; }
        /// <summary>
        /// Relays and buzzers appear only in the Owl form; each is again a list of wrapper elements
        /// that hold the actual entries.
        /// </summary>
        [XmlElement("relays", Form=XmlSchemaForm.Unqualified)]
        public serverDevicesDeviceRelays[] relays { get; set; }
        [XmlElement("buzzers", Form=XmlSchemaForm.Unqualified)]
        public serverDevicesDeviceBuzzers[] buzzers { get; set; }
        [XmlAttribute()] public string id { get; set; }
        [XmlAttribute()] public string name { get; set; }
        [XmlAttribute()] public string type { get; set; }
        [XmlAttribute()] public string available { get; set; }
        [XmlAttribute()] public string index { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevicesDeviceField {
        [XmlAttribute()] public string key { get; set; }
        [XmlAttribute()] public string value { get; set; }
        [XmlAttribute()] public string niceName { get; set; }
        [XmlAttribute()] public string min { get; set; }
        [XmlAttribute()] public string max { get; set; }
        [XmlAttribute()] public string type { get; set; }
        /// <summary>
        /// order is the one field attribute that IxriLix fields lack.
        /// </summary>
        [XmlAttribute()] public string order { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevicesDeviceRelays {
        [XmlElement("relay", Form=XmlSchemaForm.Unqualified)]
        public serverDevicesDeviceRelaysRelay[] relay { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevicesDeviceRelaysRelay {
        /// <summary>
        /// All relay settings, timing values included, stay raw strings.
        /// </summary>
        [XmlAttribute()] public string name { get; set; }
        [XmlAttribute()] public string status { get; set; }
        [XmlAttribute()] public string act { get; set; }
        [XmlAttribute()] public string adelay { get; set; }
        [XmlAttribute()] public string arepeat { get; set; }
        [XmlAttribute()] public string mode { get; set; }
        [XmlAttribute()] public string hold { get; set; }
        /// <summary>
        /// Both state names are hyphenated in the XML and so name the attribute explicitly.
        /// </summary>
        [XmlAttribute("energized-name")] public string energizedname { get; set; }
        [XmlAttribute("deenergized-name")] public string deenergizedname { get; set; }
        [XmlAttribute("action-idx")] public string actionidx { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevicesDeviceBuzzers {
        [XmlElement("buzzer", Form=XmlSchemaForm.Unqualified)]
        public serverDevicesDeviceBuzzersBuzzer[] buzzer { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevicesDeviceBuzzersBuzzer {
        /// <summary>
        /// A buzzer holds only an action-idx, the same attribute name a relay has.
        /// </summary>
        [XmlAttribute("action-idx")] public string actionidx { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverAlarms {
        [XmlElement("alarm", Form=XmlSchemaForm.Unqualified)]
        public serverAlarmsAlarm[] alarm { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverAlarmsAlarm {
        [XmlAttribute()] public string field { get; set; }
        [XmlAttribute("device-id")] public string deviceid { get; set; }
        /// <summary>
        /// Owl alarms describe a limit by alarmnum, limit and limtype where IxriLix alarms give
        /// emwarn, emtrip, min and max, so code reading alarms must handle the two shapes apart.
        /// </summary>
        [XmlAttribute()] public string alarmnum { get; set; }
        [XmlAttribute()] public string limit { get; set; }
        [XmlAttribute()] public string limtype { get; set; }
        [XmlAttribute()] public string status { get; set; }
        [XmlAttribute()] public string act { get; set; }
        [XmlAttribute()] public string adelay { get; set; }
        [XmlAttribute()] public string arepeat { get; set; }
    }
}
