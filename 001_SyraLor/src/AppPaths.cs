using System;

namespace SyraLor
{
    // SHAPE ONLY (foundation): WP1 writes the real bodies.
    public static class AppPaths
    {
        public static string Root { get { throw new NotImplementedException(); } }
        public static string Www { get { throw new NotImplementedException(); } }
        public static string Data { get { throw new NotImplementedException(); } }
    }
}
