namespace GarroZo.ClimateXml
{
    /// <summary>
    /// Snapshot of one buzzer, built from a BuzzerEntity.
    /// </summary>
    public class BuzzerSnapshot
    {
        internal BuzzerSnapshot(BuzzerEntity buzzerData)
        {
            ActionIndex = buzzerData.ActionIndex;
        }

        public string ActionIndex { get; private set; }
    }
}
