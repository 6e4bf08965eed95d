namespace GarroZo.ClimateXml
{
    /// <summary>
    /// Snapshot of one relay, built from a RelayEntity.
    /// </summary>
    public class RelaySnapshot
    {
        internal RelaySnapshot(RelayEntity relayData)
        {
            Name = relayData.Name;
            ActionIndex = relayData.ActionIndex;
        }

        public string Name { get; private set; }
        public string ActionIndex { get; private set; }
    }
}
