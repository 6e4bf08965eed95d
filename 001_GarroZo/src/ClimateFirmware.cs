namespace GarroZo { public class ClimateFirmware { public ClimateFirmware(ClimateAddr a){} } }
