namespace OEM { public static class variables {} }
