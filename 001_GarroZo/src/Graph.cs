namespace GarroZo { public static class Graph {} }
