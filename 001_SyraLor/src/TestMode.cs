using System;

namespace SyraLor
{
    // SHAPE ONLY (foundation): WP1 writes the real bodies.
    public static class TestMode
    {
        public static bool On { get { throw new NotImplementedException(); } }
        public static string Suffix { get { throw new NotImplementedException(); } }
        public static string TitleTag { get { throw new NotImplementedException(); } }
        public static int FirstPort { get { throw new NotImplementedException(); } }
        public static bool RelayOk { get { throw new NotImplementedException(); } }
        public static string RelayUrl { get { throw new NotImplementedException(); } }
        public static bool WebShopOk { get { throw new NotImplementedException(); } }
        public static int[] HostPorts() { throw new NotImplementedException(); }
        public static bool LocalPortOk(int port) { throw new NotImplementedException(); }
        public static bool PeerPortOk(int port) { throw new NotImplementedException(); }
        public static bool BlocksRealHostPort(int port) { throw new NotImplementedException(); }
    }
}
