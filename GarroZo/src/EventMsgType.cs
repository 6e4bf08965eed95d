namespace GarroZo {
    /// <summary>
    /// Message type of a logged event.
    /// </summary>
    public enum EventMsgType {
        /// <summary>
        /// Debug is zero, so an unset message type reads as Debug.
        /// </summary>
        Debug = 0,
        InformTerse,
        InformVerbose,
        Warning,
        Error
    }
}
