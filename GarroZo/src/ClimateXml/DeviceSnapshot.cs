/*
 * Typed form of a DeviceEntity that is linked to its ServerSnapshot. The constructor copies the
 * text fields, parses availability and index, and takes over the entity's sensor, relay and buzzer
 * dictionaries.
 */
using System;
using System.Collections.Generic;

namespace GarroZo.ClimateXml
{
    public class DeviceSnapshot
    {
        private DeviceSnapshot() { }

        public DeviceSnapshot(ServerSnapshot ss, DeviceEntity deviceEntity)
        {
            ParentServer = ss;
            DeviceId = deviceEntity.DeviceId;
            Name = deviceEntity.Name;
            Type = deviceEntity.Type;
            // The Util parsers get true for Available and -1 for Index alongside the entity's
            // text.
            Available = Util.TryParseBool(deviceEntity.Available, true);
            Index = Util.TryParseInt(deviceEntity.Index, -1);
            // The dictionary references are shared, not copied, so sensors added to the entity
            // later also appear here.
            Sensors = deviceEntity.Sensors;
            Relays = deviceEntity.Relays;
            Buzzers = deviceEntity.Buzzers;
        }

        public ServerSnapshot ParentServer { get; private set; }

        public string DeviceId { get; private set; }

        public string Name { get; private set; }

        public string Type { get; private set; }

        public bool Available { get; private set; }

        public int Index { get; private set; }

        public Dictionary<string, SensorSnapshot> Sensors { get; private set; }

        public Dictionary<string, RelaySnapshot> Relays { get; private set; }

        public Dictionary<string, BuzzerSnapshot> Buzzers { get; private set; }
    }
}
