/*
 * Turns one SensorEntity into a sensor view whose text fields (value, min, max, type) are parsed
 * to numbers, and whose Name comes from the entity's Key. Alarms are attached afterwards through
 * AddAlarm, and State reads them to summarise the sensor.
 */
using System.Collections.Generic;

namespace GarroZo.ClimateXml
{
    public class SensorSnapshot
    {
        private SensorSnapshot()
        {
        }

        internal SensorSnapshot(SensorEntity sensorData)
        {
            ParentDevice = sensorData.ParentDevice;
            Index = sensorData.Index;
            Shown = sensorData.Shown;
            Name = sensorData.Key;
            Value = Util.TryParseDouble( sensorData.Value, 0.0 );
            NiceName = sensorData.NiceName;
            Min = Util.TryParseDouble( sensorData.Min, 0.0 );
            Max = Util.TryParseDouble( sensorData.Max, 0.0 );
            Type = Util.TryParseInt( sensorData.Type, 0 );
            // Starts empty, so State reports Clear until AddAlarm is called.
            Alarms = new List<AlarmEntity>();
        }

        public DeviceSnapshot ParentDevice { get; set; }

        public int Index { get; private set; }
        public string Name { get; private set; }
        public double Value { get; private set; }
        public string NiceName { get; private set; }
        public double Min { get; private set; }
        public double Max { get; private set; }
        public int Type { get; private set; }
        public bool Shown { get; set; }

        public int Order { get; set; }
        internal List<AlarmEntity> Alarms { get; private set; }

        internal void AddAlarm(AlarmEntity alarmEntity)
        {
            Alarms.Add(alarmEntity);
        }

        public AlarmState State
        {
            get
            {
                foreach( var alarm in Alarms )
                {
                    // Returns the first alarm above Clear in insertion order, not the highest. For
                    // example, with alarms added as Clear, then X, then Y, the result is X even if
                    // Y ranks higher.
                    if (alarm.State > AlarmState.Clear)
                        return alarm.State;
                }
                return AlarmState.Clear;
            }
        }
    }
}
