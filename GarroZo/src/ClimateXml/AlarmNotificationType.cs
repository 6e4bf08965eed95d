using System;
using System.Collections.Generic;
using System.Text;

namespace GarroZo.ClimateXml
{
    /// <summary>
    /// The actions an alarm takes when it trips. Each list maps a target key to its TargetName
    /// value; key -1 marks the alarm as disabled. The timing fields are minutes, -1 = not set.
    /// </summary>
    public class AlarmNotificationType : IComparable<AlarmNotificationType>
    {
        public AlarmNotificationType()
        {
            EmailList = new SortedList<int, byte>();
            SnmpTrapList = new SortedList<int, byte>();
            RelayList = new SortedList<int, byte>();
            BuzzerList = new SortedList<int, byte>();
            remainTrippedFor = -1;
            repeatEvery = -1;
        }

        public SortedList<int, byte> EmailList { get; private set; }
        public SortedList<int, byte> SnmpTrapList { get; private set; }
        public SortedList<int, byte> RelayList { get; private set; }
        public SortedList<int, byte> BuzzerList { get; private set; }

        public int remainTrippedFor { get; set; }
        public int repeatEvery { get; set; }

        /// <summary>
        /// Fentetor units have one target of each kind (key 0); Owl units number them.
        /// </summary>
        public string ToString(ServerTypeEnum serverType)
        {
            if (EmailList.ContainsKey(-1) || SnmpTrapList.ContainsKey(-1) || BuzzerList.ContainsKey(-1))
                return "Disabled";
            var sb = new StringBuilder();
            if (BuzzerList.Count > 0)
                Append(sb, "Buzzer");
            foreach (int key in EmailList.Keys)
                Append(sb, serverType == ServerTypeEnum.Fentetor ? "Email" : "Email " + (key + 1));
            foreach (int key in SnmpTrapList.Keys)
                Append(sb, serverType == ServerTypeEnum.Fentetor ? "SNMP" : "SNMP " + (key % (int)TargetName.SNMPTrap1 + 1));
            foreach (int key in RelayList.Keys)
                Append(sb, "Relay " + (key - (int)TargetName.Relay1 + 1));
            return sb.Length == 0 ? "None" : sb.ToString();
        }

        private static void Append(StringBuilder sb, string text)
        {
            if (sb.Length > 0)
                sb.Append(", ");
            sb.Append(text);
        }

        public int CompareTo(AlarmNotificationType other)
        {
            return String.CompareOrdinal(ToString(ServerTypeEnum.Owl), other.ToString(ServerTypeEnum.Owl));
        }
    }
}
