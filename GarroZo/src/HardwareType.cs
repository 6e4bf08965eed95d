/*
 * Enumerates hardware families a unit can belong to, UNKNOWN by default.
 */
namespace GarroZo {
    public enum HardwareType {
        UNKNOWN = 0,
        EM,
        EM2,
        OWL,
        FENTETOR,
        NANO
    }
}
