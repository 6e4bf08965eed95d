/*
 * Holds one alarm read from a server: its slot number, device, field, limit type and value, state,
 * notifications and post key. Only Add_Alarm can change after construction.
 */
using GarroZo.ClimateXml;

namespace GarroZo.ClimateXml
{
    class AlarmEntity
    {
        /// <summary>
        /// Keeps callers on the full constructor, so every instance gets all its values at once.
        /// </summary>
        private AlarmEntity()
        { }

        internal AlarmEntity(int alarmNumber, string deviceId, string sensorField,
                            LimitType limitType, double limit, AlarmState state, AlarmNotificationType notificationType, string postcid)
        {
            AlarmNumber = alarmNumber;
            DeviceId = deviceId;
            SensorField = sensorField;

            LimitType = limitType;
            Limit = limit;

            State = state;

            NotificationType = notificationType;
            Postcid = postcid;
        }

        internal int AlarmNumber
        {
            get;
            private set;
        }

        internal string DeviceId
        {
            get;
            private set;
        }

        internal string SensorField
        {
            get;
            private set;
        }

        internal LimitType LimitType
        {
            get;
            private set;
        }

        internal double Limit
        {
            get;
            private set;
        }

        internal AlarmState State
        {
            get;
            private set;
        }

        internal AlarmNotificationType NotificationType
        {
            get;
            private set;
        }
        internal string Postcid
        {
            get;
            private set;
        }

        /// <summary>
        /// The only writable member, set by AlarmUpdate's constructor to mark a new alarm rather
        /// than an update.
        /// </summary>
        internal bool Add_Alarm
        {
            get;
            set;
        }
    }
}
