using System.IO;
using GarroZo.DataLayer;

namespace GarroZo.DataLayer {
    /// <summary>
    /// Provides access methods to store event log records.
    /// </summary>
    public interface IEventLoggerLayer {
        /// <summary>
        /// Each event is recorded with a category and a message type from the enums in Logger.
        /// </summary>
        void Register(EventCategory category, EventMsgType messageType, string message);
        void StreamRecords(StreamWriter streamToWriteTo);
    }
}
