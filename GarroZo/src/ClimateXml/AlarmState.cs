namespace GarroZo.ClimateXml {
    /// <summary>
    /// Alarm state of a sensor reading.
    /// </summary>
    public enum AlarmState {
        /// <summary>
        /// The status page colours each bar by these three states; any other value gets the default
        /// colours.
        /// </summary>
        Clear = 0,
        NearTrip,
        Trip
    }
}
