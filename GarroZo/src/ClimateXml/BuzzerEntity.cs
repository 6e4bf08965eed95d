namespace GarroZo.ClimateXml
{
    /// <summary>
    /// Buzzer of an Owl device: its action index as the raw string of the XML.
    /// </summary>
    internal class BuzzerEntity
    {
        internal BuzzerEntity(DeviceSnapshot parentDevice, string actionIndex)
        {
            ActionIndex = actionIndex;
        }

        public string ActionIndex { get; private set; }
    }
}
