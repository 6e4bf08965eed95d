namespace GarroZo {
    /// <summary>
    /// State of this firmware when last probed.
    /// </summary>
    public enum ClimateFirmwareState {
        /// <summary>
        /// Unidentified is zero, so it is the default for an unset field.
        /// </summary>
        Unidentified = 0,
        NotApplicable,
        Unreachable,
        CredentialFailed,
        Ready,
        Update,
        Restart,
        UpdateFail,
        RestartFail
    }
}
