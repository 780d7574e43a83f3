/*
 * Finds a WebView2 runtime folder shipped with the program and checks whether a system-wide
 * runtime is installed. FindBundled tries the caller's directory first, then the executing
 * assembly's directory. Under each it looks in a WebView2Runtime or WebView2 subfolder for
 * msedgewebview2.exe, either directly or one level down. IsSystemInstalled reads a pv value from
 * three registry locations and then scans two versioned application folders on disk. Each probe
 * swallows its own IO or registry errors and reports not found.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;

namespace DorveBex
{
    internal static class WebView2Runtime
    {
        /// <summary>
        /// Registry key whose pv value HasPv reads. The same path is tried under each hive and
        /// view.
        /// </summary>
        private const string WebView2Guid = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        public static string FindBundled(string searchDir)
        {
            // Stays empty if the assembly location cannot be turned into a directory, and the loop
            // below skips empty roots.
            string installDir = "";
            try { installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
            catch { }
            // searchDir comes first, so a runtime next to the caller wins over one next to the
            // assembly. If both are the same folder, it is simply searched twice.
            string[] roots = new string[] { searchDir, installDir };
            for (int i = 0; i < roots.Length; i++)
            {
                if (String.IsNullOrEmpty(roots[i])) continue;
                string found = FindIn(roots[i]);
                // The first root with a hit ends the search, so later roots are never probed.
                if (found != null) return found;
            }
            return null;
        }

        private static string FindIn(string root)
        {
            // WebView2Runtime is checked before WebView2, so if both hold the exe the first one is
            // returned.
            string[] subs = new string[] { Path.Combine(root, "WebView2Runtime"), Path.Combine(root, "WebView2") };
            foreach (string sub in subs)
            {
                string hit = FolderWithExe(sub);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Returns the folder that holds msedgewebview2.exe, not the exe path. That is dir itself,
        /// or else the first immediate subfolder that contains it; for example,
        /// WebView2Runtime\x\msedgewebview2.exe yields WebView2Runtime\x. Deeper nesting is not
        /// searched, and any IO error yields null.
        /// </summary>
        private static string FolderWithExe(string dir)
        {
            if (String.IsNullOrEmpty(dir)) return null;
            try
            {
                if (!Directory.Exists(dir)) return null;
                if (File.Exists(Path.Combine(dir, "msedgewebview2.exe"))) return dir;
                string[] subs = Directory.GetDirectories(dir);
                for (int i = 0; i < subs.Length; i++)
                    if (File.Exists(Path.Combine(subs[i], "msedgewebview2.exe"))) return subs[i];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The first positive answer wins. The order is the 64-bit machine view, the 32-bit machine
        /// view, the current user, then the Program Files (x86) folder and the local app data
        /// folder.
        /// </summary>
        public static bool IsSystemInstalled()
        {
            if (HasPv(RegistryHive.LocalMachine, RegistryView.Registry64, WebView2Guid)) return true;
            if (HasPv(RegistryHive.LocalMachine, RegistryView.Registry32, WebView2Guid)) return true;
            if (HasPv(RegistryHive.CurrentUser, RegistryView.Default, WebView2Guid)) return true;
            string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (HasMsEdgeWebView(Path.Combine(x86, "Microsoft", "EdgeWebView", "Application"))) return true;
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (HasMsEdgeWebView(Path.Combine(local, "Microsoft", "EdgeWebView", "Application"))) return true;
            return false;
        }

        /// <summary>
        /// A key counts only when its pv value is non-empty and not 0.0.0.0. A missing key, a
        /// missing value or any exception gives false.
        /// </summary>
        private static bool HasPv(RegistryHive hive, RegistryView view, string path)
        {
            try
            {
                RegistryKey b = RegistryKey.OpenBaseKey(hive, view);
                if (b == null) return false;
                RegistryKey k = b.OpenSubKey(path);
                if (k == null) { b.Close(); return false; }
                object v = k.GetValue("pv");
                k.Close(); b.Close();
                if (v == null) return false;
                string s = v.ToString();
                return s.Length > 0 && s != "0.0.0.0";
            }
            catch { return false; }
        }

        /// <summary>
        /// True only when an immediate subfolder of appDir contains msedgewebview2.exe. An exe
        /// placed directly in appDir does not count.
        /// </summary>
        private static bool HasMsEdgeWebView(string appDir)
        {
            try
            {
                if (!Directory.Exists(appDir)) return false;
                string[] subs = Directory.GetDirectories(appDir);
                for (int i = 0; i < subs.Length; i++)
                    if (File.Exists(Path.Combine(subs[i], "msedgewebview2.exe"))) return true;
            }
            catch { }
            return false;
        }
    }
}
