namespace GarroZo.Logging { public static class Logger {} }
