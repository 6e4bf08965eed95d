/*
 * Holds one sensor of one device snapshot, filled once through the internal constructor and
 * read-only afterwards because every setter is private.
 */
namespace GarroZo.ClimateXml
{
    /// <summary>
    /// Sensor attributes kept as the raw strings of the XML or the database; SensorSnapshot
    /// parses them.
    /// </summary>
    internal class SensorEntity
    {
        internal SensorEntity(DeviceSnapshot parentDevice, int index, string key, string value,
            string niceName, string min, string max, string type, bool shown)
        {
            ParentDevice = parentDevice;
            // Stored as given, with no check of range or of uniqueness among the device's sensors.
            Index = index;
            Key = key;
            Value = value;
            NiceName = niceName;
            Min = min;
            Max = max;
            Type = type;
            // Passed in by the creator; this class does not derive it from the other values.
            Shown = shown;
        }

        public DeviceSnapshot ParentDevice { get; private set; }
        public int Index { get; private set; }
        public string Key { get; private set; }
        public string Value { get; private set; }
        public string NiceName { get; private set; }
        public string Min { get; private set; }
        public string Max { get; private set; }
        public string Type { get; private set; }
        public bool Shown { get; private set; }
    }
}
