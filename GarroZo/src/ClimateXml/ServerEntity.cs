/*
 * A plain property bag for one server: its identity, version, contact and display settings, and
 * the result of its last fetch (state, time, message). It has no behaviour beyond creating its two
 * collections, so any rule on these values lives in the code that fills or reads the object.
 */
using System;
using System.Collections.Generic;

namespace GarroZo.ClimateXml
{
    /// <summary>
    /// Server attributes read back from the database, set through an object initializer. The
    /// camera and device collections start empty and are filled by the data layer.
    /// </summary>
    public class ServerEntity
    {
        public ServerEntity()
        {
            Cameras = new List<CameraSnapshot>();
            Devices = new Dictionary<string, DeviceSnapshot>();
        }

        public ClimateAddr SourceAddress { get; set; }
        public ServerTypeEnum ServerType { get; set; }
        public ClimateXmlState State { get; set; }
        public DateTime FetchTime { get; set; }
        public int Timeout { get; set; }
        public string Message { get; set; }
        public string Host { get; set; }
        public string Address { get; set; }
        public string AddressBackup { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string PVersion { get; set; }
        public string ProductVersion { get; set; }
        public string MacAddress { get; set; }
        public string Company { get; set; }
        public string CompanyURL { get; set; }
        public string SupportEmail { get; set; }
        public string SupportPhone { get; set; }
        public string ConsoleID { get; set; }
        public bool Buzzer { get; set; }
        public string TemperatureUnit { get; set; }
        /// <summary>
        /// The private setters keep both collections the ones made in the constructor, so they are
        /// never null and callers fill them in place. Adding a second device under a key already in
        /// Devices with Add throws ArgumentException, while assigning through the indexer replaces
        /// the entry.
        /// </summary>
        public List<CameraSnapshot> Cameras { get; private set; }
        public Dictionary<string, DeviceSnapshot> Devices { get; private set; }
    }
}
