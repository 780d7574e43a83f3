/*
 * Finds an Edge WebView2 runtime, either a fixed-version copy bundled next to the host or one
 * installed on the machine. FindBundled tries searchDir and then the executing assembly's folder.
 * For each root, FindIn tries the two folder names in order, and FolderWithExe accepts a folder
 * that holds msedgewebview2.exe directly or in one of its subfolders. IsSystemInstalled checks a
 * registry client key in three places, then two EdgeWebView Application folders. No state is kept,
 * and every I/O or registry error is swallowed and treated as not found.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace DorveBex
{
  // Runtime WebView2: usa el `WebView2Runtime\` empaquetado junto al host.
  internal static class WebView2Runtime
  {
    // Busca el Fixed Version Runtime (WebView2Runtime\ o WebView2\, directamente o en
    // una subcarpeta) primero en searchDir y luego junto al ensamblado.
    public static string FindBundled(string searchDir)
    {
      // selfDir stays empty if the assembly location can't be read. Empty roots are skipped below,
      // so a null or empty searchDir simply falls through to the assembly folder.
      string selfDir = "";
      try { selfDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } catch { }
      string[] roots = { searchDir, selfDir };
      for (int i = 0; i < roots.Length; i++) {
        if (string.IsNullOrEmpty(roots[i])) continue;
        // The first hit wins, so a runtime under searchDir takes priority over one beside the
        // assembly.
        string f = FindIn(roots[i]);
        if (f != null) return f;
      }
      return null;
    }

    static string FindIn(string root)
    {
      // Order matters: under the same root, WebView2Runtime is preferred over WebView2.
      string[] names = { "WebView2Runtime", "WebView2" };
      for (int n = 0; n < names.Length; n++) {
        string d = Path.Combine(root, names[n]);
        string fw = FolderWithExe(d);
        if (fw != null) return fw;
      }
      return null;
    }

    static string FolderWithExe(string dir)
    {
      if (string.IsNullOrEmpty(dir)) return null;
      try {
        if (!Directory.Exists(dir)) return null;
        // The folder itself is checked before its subfolders. Among several version subfolders,
        // the first one returned by GetDirectories that holds the exe is chosen.
        if (File.Exists(Path.Combine(dir, "msedgewebview2.exe"))) return dir;
        string[] subs = Directory.GetDirectories(dir);
        for (int i = 0; i < subs.Length; i++) {
          if (File.Exists(Path.Combine(subs[i], "msedgewebview2.exe"))) return subs[i];
        }
      } catch { }
      return null;
    }

    public static bool IsSystemInstalled()
    {
      // The same EdgeUpdate client key is checked in the 64-bit machine view, the 32-bit machine
      // view and the current user hive; the first one with a usable pv value wins.
      const string guid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
      if (HasPv(RegistryHive.LocalMachine, RegistryView.Registry64,
        @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + guid)) return true;
      if (HasPv(RegistryHive.LocalMachine, RegistryView.Registry32,
        @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + guid)) return true;
      if (HasPv(RegistryHive.CurrentUser, RegistryView.Default,
        @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + guid)) return true;

      // Folder fallback used when no registry key qualifies. Only subfolders of Application are
      // searched, unlike FolderWithExe, which also accepts the folder itself.
      string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
      if (HasMsEdgeWebView(Path.Combine(pf86, "Microsoft", "EdgeWebView", "Application"))) return true;
      string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      if (HasMsEdgeWebView(Path.Combine(local, "Microsoft", "EdgeWebView", "Application"))) return true;
      return false;
    }

    static bool HasPv(RegistryHive hive, RegistryView view, string path)
    {
      try {
        RegistryKey b = RegistryKey.OpenBaseKey(hive, view);
        if (b == null) return false;
        RegistryKey k = b.OpenSubKey(path);
        if (k == null) { b.Close(); return false; }
        object o = k.GetValue("pv");
        k.Close();
        b.Close();
        if (o == null) return false;
        string s = o.ToString();
        return s.Length > 0 && s != "0.0.0.0";
      } catch { return false; }
    }

    static bool HasMsEdgeWebView(string appDir)
    {
      try {
        if (!Directory.Exists(appDir)) return false;
        string[] subs = Directory.GetDirectories(appDir);
        for (int i = 0; i < subs.Length; i++)
          if (File.Exists(Path.Combine(subs[i], "msedgewebview2.exe"))) return true;
      } catch { }
      return false;
    }
  }
}
