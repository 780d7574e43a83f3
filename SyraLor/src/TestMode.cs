using System;

namespace SyraLor
{
    /// <summary>
    /// Test mode, switched on by a "--test" argument anywhere on the command line (the UI passes
    /// it on to the host it starts). A test till keeps apart from a real one on the same PC: its
    /// own single-instance mutex and title tag, its own host ports 28765-28769 (the real ones,
    /// 18765-18769, are blocked), no network agents, and the TORRELOR_TEST_* hooks, which are read
    /// only in this mode. The relay and the web shops can be let in one by one:
    /// TORRELOR_TEST_RELAY_URL (a relay on http://127.0.0.1:port/) and TORRELOR_TEST_WEBSHOP=1.
    /// </summary>
    public static class TestMode
    {
        private static readonly int[] RealPorts = { 18765, 18766, 18767, 18768, 18769 };
        private static readonly int[] TestPorts = { 28765, 28766, 28767, 28768, 28769 };
        private static readonly bool s_on = ReadFlag();

        public static bool On { get { return s_on; } }

        public static string Suffix { get { return s_on ? "-TEST" : ""; } }

        public static string TitleTag { get { return s_on ? "  [TEST]" : ""; } }

        public static int FirstPort { get { return (s_on ? TestPorts : RealPorts)[0]; } }

        /// <summary>The host's ports in the order it tries them; the first is the main one.</summary>
        public static int[] HostPorts()
        {
            return (int[])(s_on ? TestPorts : RealPorts).Clone();
        }

        /// <summary>True for a port this till's own host may listen on.</summary>
        public static bool LocalPortOk(int port)
        {
            return Array.IndexOf(s_on ? TestPorts : RealPorts, port) >= 0;
        }

        /// <summary>
        /// Callers accept the real ports themselves and ask this only for any other port: a test
        /// till may reach a peer on a test port, a real till never.
        /// </summary>
        public static bool PeerPortOk(int port)
        {
            return s_on && Array.IndexOf(TestPorts, port) >= 0;
        }

        /// <summary>In test mode nothing may reach a real host's port.</summary>
        public static bool BlocksRealHostPort(int port)
        {
            return s_on && Array.IndexOf(RealPorts, port) >= 0;
        }

        public static bool RelayOk { get { return RelayUrl.Length > 0; } }

        /// <summary>The test relay's base URL with a trailing slash, or "" outside test mode.</summary>
        public static string RelayUrl
        {
            get
            {
                if (!s_on) return "";
                string u = Env("TORRELOR_TEST_RELAY_URL");
                if (!u.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)) return "";
                return u.EndsWith("/", StringComparison.Ordinal) ? u : u + "/";
            }
        }

        public static bool WebShopOk { get { return s_on && Env("TORRELOR_TEST_WEBSHOP") == "1"; } }

        private static bool ReadFlag()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // args[0] is the program itself.
                for (int i = 1; i < args.Length; i++)
                    if (string.Equals(args[i], "--test", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        private static string Env(string name)
        {
            try { return (Environment.GetEnvironmentVariable(name) ?? "").Trim(); }
            catch { return ""; }
        }
    }
}
