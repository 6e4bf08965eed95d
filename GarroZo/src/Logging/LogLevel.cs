namespace GarroZo.Logging {
    /// <summary>
    /// Different Logging Levels.
    /// </summary>
    public enum LogLevel {
        /// <summary>
        /// Members are implicitly numbered 0 to 3 in the order listed.
        /// </summary>
        Low,
        Info,
        Warn,
        Error
    }
}
