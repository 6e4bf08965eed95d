namespace GarroZo { public static class Util {} }
