namespace GarroZo {
    /// <summary>
    /// Thread State of ClimateAddr thread
    /// </summary>
    public enum ClimateState {
        /// <summary>
        /// AlarmUpdate is zero, so it is the default for an unset field.
        /// </summary>
        AlarmUpdate = 0,
        FirmwareEvent,
        XmlRefresh,
        Idle
    }
}
