using System;

namespace SyraLor
{
    // SHAPE ONLY (foundation): WP1 writes the real bodies.
    public static class StoreFile
    {
        public static bool Exists(string path) { throw new NotImplementedException(); }
        public static byte[] ReadBytes(string path) { throw new NotImplementedException(); }
        public static string ReadText(string path) { throw new NotImplementedException(); }
    }
}
