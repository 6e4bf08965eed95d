/*
 * Enumerates the firmware builds a unit can report. UNKNOWN is zero, and every other member's
 * value is its position in declaration order.
 */
namespace GarroZo {
    public enum FirmwareBuild {
        UNKNOWN = 0,
        /// <summary>
        /// Blank lines only group related builds; values keep counting across them, so CYNEZA is 1
        /// and VSFC_ZALBEZO is 2.
        /// </summary>
        CYNEZA,

        VSFC_ZALBEZO,
        RCM_ZALBEZO,
        RSM_ZALBEZO,
        RSMH2_ZALBEZO,
        RSP_ZALBEZO,
        RSE_ZALBEZO,

        RSM_DRAROTIX,
        RSP_DRAROTIX,
        RSE_DRAROTIX,

        RSM_TELRADEX,
        RSE_TELRADEX,
        RSP_TELRADEX,

        RSM_VELVAREN,
        RSE_VELVAREN,
        RSP_VELVAREN,

        SPOOK,

        TORLENIA,
        RENVETRO,
        PRIREVEX,
        BRIBETRA,
        DORVIRO,
        BLACKBOX,
        COOPER,
        CYTAREX,
        RENNEVIA,
        WRIGHT,
        APW,

        RSM_RALTATRA,
        RCM_RALTATRA,
        RSE_RALTATRA,
        RSP_RALTATRA,

        RSP_LEVELER,
        RSM_LEVELER,

        EM40_ZALBEZO,
        EM8_ZALBEZO,
        OWL_ODS,
        OWL_CYNEZA,
        OWL_ZALBEZO,
        OWL_NMR,
        OWL_GARBEZO,
        OWL_BRIBETRA,
        OWL_DALNETO,
        OWL_BLACKBOX,
        OWL_ALDALOR,
        OWL_UNKNOWN,

        EM2_GM,
        EM2_DRAROTIX,
        EM2_DM,
        EM2_DPS,
        EM2_HM,
        EM2_IT,
        EM2_OD,
        EM2_PG,
        EM2_PM,
        EM2_UNKNOWN,
        NANO_CYNEZA100,
        NANO_CYNEZA15,
        NANO_ZALBEZO100,
        NANO_ZALBEZO15,
        NANO_BRIBETRA100,
        NANO_BRIBETRA15,
        NANO_JALREVIA100,
        NANO_JALREVIA15,
        NANO_UNKNOWN,
        // Appended so the members above keep their values.
        EM2_CPI,
        /// <summary>
        /// The OWL_ and NANO_ members from here on sit apart from their families above, so a
        /// numeric range per prefix would not include them.
        /// </summary>
        OWL_ITW,
        OWL_PGEP,
        OWL_SWIFTBASE,
        OWL_DPPS,
        NANO_ITW15,
        NANO_ITW100,
        NANO_SWIFTBASE15,
        NANO_SWIFTBASE100
    }
}
