/*
 * Holds a device's id, name, type, availability and index as unparsed strings, together with
 * sensor, relay and buzzer dictionaries for the caller to fill. DeviceSnapshot later parses the
 * strings and takes over the dictionaries.
 */
using System;
using System.Collections.Generic;

namespace GarroZo.ClimateXml
{
    public class DeviceEntity
    {
        private DeviceEntity() { }

        public DeviceEntity(string deviceId, string name, 
            string type, string available, string index)
        {
            DeviceId = deviceId;
            Name = name;
            Type = type;
            Available = available;
            Index = index;
            // Each instance gets its own new, empty dictionaries, so none of the three is null
            // after construction.
            Sensors = new Dictionary<string, SensorSnapshot>();
            Relays = new Dictionary<string, RelaySnapshot>();
            Buzzers = new Dictionary<string, BuzzerSnapshot>();
        }

        public string DeviceId { get; private set; }

        public string Name { get; private set; }

        public string Type { get; private set; }

        public string Available { get; private set; }

        public string Index { get; private set; }

        public Dictionary<string, SensorSnapshot> Sensors { get; private set; }

        public Dictionary<string, RelaySnapshot> Relays { get; private set; }

        public Dictionary<string, BuzzerSnapshot> Buzzers { get; private set; }
    }
}
