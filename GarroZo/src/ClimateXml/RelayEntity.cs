namespace GarroZo.ClimateXml
{
    /// <summary>
    /// Relay of an Owl device, from its XML: the name and the action index the alarms use.
    /// </summary>
    internal class RelayEntity
    {
        internal RelayEntity(DeviceSnapshot parentDevice, int relayIndex, string name, string status,
            string mode, string hold, string energizedName, string deenergizedName, string actionIndex)
        {
            Name = name;
            ActionIndex = actionIndex;
        }

        public string Name { get; private set; }
        public string ActionIndex { get; private set; }
    }
}
