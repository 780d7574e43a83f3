using System;

namespace SyraLor
{
    // SHAPE ONLY (foundation): WP1 writes the real bodies.
    public static class BootLog
    {
        public static void SetProc(string proc) { throw new NotImplementedException(); }
        public static void Mark(string what) { throw new NotImplementedException(); }
    }
}
