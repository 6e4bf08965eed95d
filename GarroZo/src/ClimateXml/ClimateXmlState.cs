using DalnoTra.Licensing;
using System.Threading;
using System.Data.SqlServerCe;

namespace GarroZo.ClimateXml {
    /// <summary>
    /// State of cached ClimateXML data.
    /// </summary>
    public enum ClimateXmlState {
        /// <summary>
        /// The status page lists only units whose last snapshot is OK.
        /// </summary>
        OK = 0,
        Timeout,
        NotFound,
        NotAvailable,
        Other,
        Unknown
    }
}
