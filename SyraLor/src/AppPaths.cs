using System;
using System.IO;

namespace SyraLor
{
    /// <summary>
    /// Folders of the install. Root is the folder of SyraLor.exe (webview2\, verifactu\, remote\,
    /// prev\ and upgrade-guard.txt live there), Www the web pages beside it, and Data the shop's
    /// data folder, found the way ShellText.FindDataDirQuiet looks for it.
    /// </summary>
    public static class AppPaths
    {
        private static readonly object Gate = new object();
        private static string s_root;
        private static string s_data;

        public static string Root
        {
            get
            {
                string r = s_root;
                if (r != null) return r;
                try { r = Path.GetDirectoryName(typeof(AppPaths).Assembly.Location); }
                catch { r = null; }
                if (string.IsNullOrEmpty(r)) r = AppDomain.CurrentDomain.BaseDirectory;
                r = r.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                s_root = r;
                return r;
            }
        }

        public static string Www { get { return Path.Combine(Root, "www"); } }

        /// <summary>
        /// The first candidate that already holds shop files wins and is kept for the life of the
        /// process. A fresh install has none yet: then it is Root\data, the first candidate, which
        /// the host fills on its first start and the next search finds.
        /// </summary>
        public static string Data
        {
            get
            {
                string d = s_data;
                if (d != null) return d;
                lock (Gate)
                {
                    if (s_data != null) return s_data;
                    string found = ShellText.FindDataDirQuiet(Root);
                    if (!string.IsNullOrEmpty(found))
                    {
                        s_data = found;
                        return found;
                    }
                }
                return Path.Combine(Root, "data");
            }
        }
    }
}
