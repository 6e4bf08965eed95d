namespace GarroZo { public static class Login {} }
