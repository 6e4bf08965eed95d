namespace GarroZo.ClimateXml
{
    /// <summary>
    /// Relay attributes of an Owl device, as the raw strings of its XML.
    /// </summary>
    internal class RelayEntity
    {
        internal RelayEntity(DeviceSnapshot parentDevice, int relayIndex, string name, string status,
            string mode, string hold, string energizedName, string deenergizedName, string actionIndex)
        {
            ParentDevice = parentDevice;
            RelayIndex = relayIndex;
            Name = name;
            Status = status;
            Mode = mode;
            Hold = hold;
            EnergizedName = energizedName;
            DeenergizedName = deenergizedName;
            ActionIndex = actionIndex;
        }

        public DeviceSnapshot ParentDevice { get; private set; }
        public int RelayIndex { get; private set; }
        public string Name { get; private set; }
        public string Status { get; private set; }
        public string Mode { get; private set; }
        public string Hold { get; private set; }
        public string EnergizedName { get; private set; }
        public string DeenergizedName { get; private set; }
        public string ActionIndex { get; private set; }
    }
}
