/*
 * Classes that XmlSerializer fills from the IxriLix server XML: cameras, devices with their
 * fields, and alarms, each a wrapper element that holds repeated child elements.
 */
namespace GarroZo.ClimateXml.IxriLix {
    using System.Xml.Serialization;
    using System.Xml.Schema;

    // The element classes that server.cs refers to, in the same xsd form.

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverCameras {
        /// <summary>
        /// XmlElement on an array maps each camera child straight to one entry with no further
        /// wrapper; the array stays null when no such child is present.
        /// </summary>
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
        [XmlElement("device", Form=XmlSchemaForm.Unqualified)]
        public serverDevicesDevice[] device { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevicesDevice {
        [XmlElement("field", Form=XmlSchemaForm.Unqualified)]
        public serverDevicesDeviceField[] field { get; set; }
        /// <summary>
        /// Every attribute is kept as text, numbers and flags included, so a malformed value does
        /// not fail deserialization here and must be parsed by whoever reads it.
        /// </summary>
        [XmlAttribute()] public string id { get; set; }
        [XmlAttribute()] public string name { get; set; }
        [XmlAttribute()] public string type { get; set; }
        [XmlAttribute()] public string available { get; set; }
        [XmlAttribute()] public string index { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverDevicesDeviceField {
        /// <summary>
        /// These are the same six strings SensorEntity keeps for each sensor.
        /// </summary>
        [XmlAttribute()] public string key { get; set; }
        [XmlAttribute()] public string value { get; set; }
        [XmlAttribute()] public string niceName { get; set; }
        [XmlAttribute()] public string min { get; set; }
        [XmlAttribute()] public string max { get; set; }
        [XmlAttribute()] public string type { get; set; }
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
        /// <summary>
        /// The hyphenated XML name is no valid C# identifier, so the attribute name is given
        /// explicitly.
        /// </summary>
        [XmlAttribute("device-id")] public string deviceid { get; set; }
        [XmlAttribute()] public string field { get; set; }
        [XmlAttribute()] public string emwarn { get; set; }
        [XmlAttribute()] public string emtrip { get; set; }
        [XmlAttribute()] public string min { get; set; }
        [XmlAttribute()] public string max { get; set; }
        [XmlAttribute()] public string enabled { get; set; }
        [XmlAttribute()] public string cid { get; set; }
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverEvents {
    }

    /// <remarks/>
    [XmlType(AnonymousType=true)]
    public class serverOutlets {
    }
}
