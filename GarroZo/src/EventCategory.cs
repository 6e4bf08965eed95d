namespace GarroZo {
    /// <summary>
    /// Category of a logged event.
    /// </summary>
    public enum EventCategory {
        /// <summary>
        /// Boot is zero, so an unset category reads as Boot.
        /// </summary>
        Boot = 0,
        FileAccess,
        WebServer,
        ServerXml,
        ServerFirmware,
        ServerAlarmUpdate
    }
}
