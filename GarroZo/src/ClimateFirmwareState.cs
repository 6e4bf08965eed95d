namespace GarroZo {
    /// <summary>
    /// State of this firmware when last probed.
    /// </summary>
    public enum ClimateFirmwareState {
        /// <summary>
        /// Unidentified is zero, so it is the default for an unset field.
        /// </summary>
        Unidentified = 0,
        /// <summary>
        /// Not yet identified; the refresh loop calls Identify. Reported as Trying while the unit's
        /// last XML poll failed or none has been made.
        /// </summary>
        Waiting,
        Trying,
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
