/*
 * Static entry point for event logging: the static constructor creates one EventLoggerDbLayer, and
 * StreamRecords and Register pass their arguments to it unchanged.
 */
using System;
using System.IO;

using GarroZo.DataLayer;

namespace GarroZo
{
    public class Event
    {
        private static readonly IEventLoggerLayer _eventLogger;

        static Event()
        {
            _eventLogger = new EventLoggerDbLayer();
        }

        public static void StreamRecords(StreamWriter streamToWriteTo)
        {
            _eventLogger.StreamRecords(streamToWriteTo);
        }

        public static void Register(EventCategory category, EventMsgType messageType, String message)
        {
            _eventLogger.Register(category, messageType, message);
        }
    }
}
