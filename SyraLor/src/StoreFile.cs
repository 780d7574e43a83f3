using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// Reads a data file the way the host's atomic writer leaves it. WriteAtomicOk writes
    /// "x.tmp" and swaps it in with File.Replace, keeping the previous copy as "x.bak", so for a
    /// moment "x" can be missing while a write is in flight. A file counts as present while "x" or
    /// its ".bak" exists. A missing "x" is waited for briefly and then read from ".bak", the last
    /// complete copy. Reads share the file with writers.
    /// </summary>
    public static class StoreFile
    {
        public static bool Exists(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try { return File.Exists(path) || File.Exists(path + ".bak"); }
            catch { return false; }
        }

        /// <summary>
        /// Null when the file is really missing. A file that exists but stays locked or unreadable
        /// throws, so callers that must not take it for missing can retry.
        /// </summary>
        public static byte[] ReadBytes(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Exception last = null;
            for (int a = 0; a < 5; a++)
            {
                if (a > 0) Thread.Sleep(40);
                try { return ReadShared(path); }
                catch (FileNotFoundException) { last = null; if (!InFlight(path)) return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch (IOException ex) { last = ex; }
                catch (UnauthorizedAccessException ex) { last = ex; }
            }
            if (last != null) throw last;
            try { return ReadShared(path + ".bak"); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        /// <summary>UTF-8 text without a BOM; null when missing or unreadable.</summary>
        public static string ReadText(string path)
        {
            try
            {
                byte[] b = ReadBytes(path);
                if (b == null) return null;
                int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(b, skip, b.Length - skip);
            }
            catch { return null; }
        }

        private static bool InFlight(string path)
        {
            try { return File.Exists(path + ".tmp") || File.Exists(path + ".bak"); }
            catch { return false; }
        }

        private static byte[] ReadShared(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long len = fs.Length;
                byte[] buf = new byte[len];
                int got = 0;
                while (got < len)
                {
                    int n = fs.Read(buf, got, (int)(len - got));
                    if (n <= 0) break;
                    got += n;
                }
                if (got < len) Array.Resize(ref buf, got);
                return buf;
            }
        }
    }
}
