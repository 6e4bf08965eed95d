namespace GarroZo { public class LicenseGroup {} }
