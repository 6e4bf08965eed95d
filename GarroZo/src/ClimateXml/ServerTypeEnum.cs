namespace GarroZo.ClimateXml {
    public enum ServerTypeEnum {
        /// <summary>
        /// Fentetor is zero, so an unset server type reads as Fentetor.
        /// </summary>
        Fentetor = 0,
        Owl
    }
}
