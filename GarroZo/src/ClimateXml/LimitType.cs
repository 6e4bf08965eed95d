/*
 * Distinguishes a low limit from a high one; Low is the default.
 */
namespace GarroZo.ClimateXml {
    public enum LimitType {
        Low = 0,
        High
    }
}
