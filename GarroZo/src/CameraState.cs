/*
 * Enumerates camera status outcomes, with OK as the zero default.
 */
namespace GarroZo {
    public enum CameraState {
        OK = 0,
        Timeout,
        NotFound,
        NotAvailable,
        Other,
        Unknown
    }
}
