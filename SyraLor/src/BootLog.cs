using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// Start-up and trouble log shared by the UI and the host process: one line per mark in
    /// &lt;data&gt;\boot-log.txt, "yyyy-MM-dd HH:mm:ss.fff proc text". The system-status page reads
    /// the error lines back from its tail (HttpHost.SysStatusErrors). A log past 2 MiB is moved to
    /// boot-log.old.txt and started again. A failed write is dropped, never thrown.
    /// </summary>
    public static class BootLog
    {
        private const long MaxBytes = 2L * 1024 * 1024;
        private static readonly object Gate = new object();
        private static string s_proc = "ui";

        /// <summary>Names the process in every later line: "ui" until the host sets "host".</summary>
        public static void SetProc(string proc)
        {
            s_proc = string.IsNullOrEmpty(proc) ? "ui" : proc.Trim();
        }

        public static void Mark(string what)
        {
            try
            {
                string dir = AppPaths.Data;
                if (string.IsNullOrEmpty(dir)) return;
                string text = (what ?? "").Replace("\r", " ").Replace("\n", " ");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " " + s_proc + " " + text + "\r\n";
                byte[] bytes = new UTF8Encoding(false).GetBytes(line);
                lock (Gate)
                {
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, "boot-log.txt");
                    try
                    {
                        FileInfo fi = new FileInfo(file);
                        if (fi.Exists && fi.Length > MaxBytes)
                        {
                            string old = Path.Combine(dir, "boot-log.old.txt");
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(file, old);
                        }
                    }
                    catch { }
                    // The other process may be appending at the same moment; a short retry
                    // covers the brief sharing clash.
                    for (int a = 0; a < 3; a++)
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                                fs.Write(bytes, 0, bytes.Length);
                            return;
                        }
                        catch (IOException) { Thread.Sleep(15); }
                    }
                }
            }
            catch { }
        }
    }
}
