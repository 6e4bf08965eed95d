namespace GarroZo.ClimateXml {
    /// <summary>
    /// Notification targets of an alarm, as action numbers on the unit. The value is used both as
    /// key and value of the AlarmNotificationType lists; Disable is stored under key -1.
    /// </summary>
    public enum TargetName : byte {
        Email1 = 0,
        Email2 = 1,
        Email3 = 2,
        Email4 = 3,
        Email5 = 4,
        SNMPTrap1 = 8,
        SNMPTrap2 = 9,
        Buzzer = 10,
        Relay1 = 11,
        Relay2 = 12,
        Relay3 = 13,
        Relay4 = 14,
        Relay5 = 15,
        Relay6 = 16,
        Disable = 255
    }
}
