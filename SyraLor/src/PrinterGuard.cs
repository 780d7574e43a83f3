using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyraLor {
    /// <summary>
    /// Watches printing through the Windows spooler. Check refuses a queue that is offline, out of
    /// paper or open (WritePrinter "succeeds" on those and nothing comes out). Every print job gets
    /// a watch id; Watch follows the job the spooler created for it until it is printed, fails
    /// or hangs, and WatchJson reports that state to the page or phone that asked. Jobs are ours
    /// when their document name starts with SYRALOR or TORRELOR.
    /// </summary>
    internal static class PrinterGuard {
        sealed class W {
            public string State = "queued";
            public string Error = "";
            public string Printer = "";
            public int Job;
            public DateTime At = DateTime.UtcNow;
        }

        static readonly object Gate = new object();
        static readonly Dictionary<string, W> Watches = new Dictionary<string, W>(StringComparer.Ordinal);
        /// <summary>A job still in the queue after this long counts as stuck.</summary>
        const int StuckMs = 120000;
        /// <summary>No job showing up within this long: the spooler printed it before we looked.</summary>
        const int AppearMs = 8000;

        static bool Ours(string doc) {
            return doc != null && (doc.StartsWith("SYRALOR", StringComparison.OrdinalIgnoreCase) || doc.StartsWith("TORRELOR", StringComparison.OrdinalIgnoreCase));
        }

        // ---- watch ids ----

        /// <summary>"pw" + 16 hex; registered as queued until a job is attached.</summary>
        public static string NewWatchId() {
            string id = "pw" + Guid.NewGuid().ToString("N").Substring(0, 16);
            lock (Gate) { PruneLocked(); Watches[id] = new W(); }
            return id;
        }

        /// <summary>True for ids in the form NewWatchId makes (a page passes one back as its print token).</summary>
        public static bool IsWatchId(string s) {
            if (s == null || s.Length != 18 || !s.StartsWith("pw", StringComparison.Ordinal)) return false;
            for (int i = 2; i < s.Length; i++) {
                char c = s[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        static W TakeLocked(string id) {
            W w;
            if (!Watches.TryGetValue(id, out w)) { PruneLocked(); w = new W(); Watches[id] = w; }
            return w;
        }

        static void PruneLocked() {
            if (Watches.Count < 500) return;
            DateTime old = DateTime.UtcNow.AddMinutes(-30);
            List<string> gone = new List<string>();
            foreach (KeyValuePair<string, W> kv in Watches) if (kv.Value.At < old) gone.Add(kv.Key);
            foreach (string k in gone) Watches.Remove(k);
            if (Watches.Count >= 500) Watches.Clear();
        }

        /// <summary>The status token's job failed before or outside the spooler. An empty token is ignored.</summary>
        public static void MarkFailed(string id, string reason) {
            if (string.IsNullOrEmpty(id)) return;
            lock (Gate) {
                W w = TakeLocked(id);
                w.State = "failed";
                w.Error = string.IsNullOrEmpty(reason) ? "error" : reason;
            }
        }

        /// <summary>The token's job was written out without a spooler (TCP / serial).</summary>
        public static void MarkOk(string id) {
            if (string.IsNullOrEmpty(id)) return;
            lock (Gate) {
                W w = TakeLocked(id);
                w.State = "done";
                w.Error = "";
            }
        }

        static void Set(W w, string state, string err) {
            lock (Gate) { w.State = state; w.Error = err ?? ""; }
        }

        public static string WatchJson(string id) {
            id = (id ?? "").Trim();
            W w = null;
            lock (Gate) { if (id.Length > 0) Watches.TryGetValue(id, out w); }
            if (w == null) return "{\"ok\":true,\"id\":" + PrinterBridge.JsonQuote(id) + ",\"state\":\"unknown\"}";
            lock (Gate) {
                return "{\"ok\":true,\"id\":" + PrinterBridge.JsonQuote(id) + ",\"state\":" + PrinterBridge.JsonQuote(w.State)
                    + ",\"error\":" + PrinterBridge.JsonQuote(w.Error) + ",\"printer\":" + PrinterBridge.JsonQuote(w.Printer)
                    + ",\"job\":" + w.Job + "}";
            }
        }

        // ---- queue state ----

        /// <summary>
        /// "" when the queue may take a job, else why not: offline, paper_out, paper_jam,
        /// door_open, paused or error. A queue that cannot be read is not blocked.
        /// </summary>
        public static string Check(string printer) {
            int attr, status;
            if (!ReadPrinter(printer, out attr, out status)) return "";
            if ((attr & 0x400) != 0) return "offline";                    // WORK_OFFLINE
            if ((status & 0x80) != 0 || (status & 0x1000) != 0) return "offline";
            if ((status & 0x10) != 0) return "paper_out";
            if ((status & 0x8) != 0) return "paper_jam";
            if ((status & 0x400000) != 0) return "door_open";
            if ((status & 0x1) != 0) return "paused";
            if ((status & 0x2) != 0) return "error";
            return "";
        }

        static bool ReadPrinter(string printer, out int attributes, out int status) {
            attributes = 0; status = 0;
            if (string.IsNullOrEmpty(printer)) return false;
            IntPtr h = IntPtr.Zero, buf = IntPtr.Zero;
            try {
                if (!OpenPrinter(printer, out h, IntPtr.Zero) || h == IntPtr.Zero) return false;
                int needed;
                GetPrinter(h, 2, IntPtr.Zero, 0, out needed);
                if (needed <= 0 || needed > 1048576) return false;
                buf = Marshal.AllocHGlobal(needed);
                if (!GetPrinter(h, 2, buf, needed, out needed)) return false;
                // PRINTER_INFO_2: Attributes follows 13 pointers; Status is 20 bytes further on.
                int ps = IntPtr.Size;
                attributes = Marshal.ReadInt32(buf, 13 * ps);
                status = Marshal.ReadInt32(buf, 13 * ps + 20);
                return true;
            }
            catch { return false; }
            finally {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (h != IntPtr.Zero) { try { ClosePrinter(h); } catch { } }
            }
        }

        sealed class Job {
            public int Id;
            public string Doc = "";
            public int Status;
            public DateTime Submitted;
        }

        /// <summary>The jobs in the queue; null when the queue cannot be read.</summary>
        static List<Job> Jobs(string printer, out IntPtr handle, bool keepOpen) {
            handle = IntPtr.Zero;
            IntPtr h = IntPtr.Zero, buf = IntPtr.Zero;
            try {
                if (!OpenPrinter(printer, out h, IntPtr.Zero) || h == IntPtr.Zero) return null;
                int needed, returned;
                EnumJobs(h, 0, 999, 1, IntPtr.Zero, 0, out needed, out returned);
                List<Job> res = new List<Job>();
                if (needed > 0) {
                    buf = Marshal.AllocHGlobal(needed);
                    if (!EnumJobs(h, 0, 999, 1, buf, needed, out needed, out returned)) return null;
                    int size = Marshal.SizeOf(typeof(JOB_INFO_1));
                    for (int i = 0; i < returned; i++) {
                        JOB_INFO_1 ji = (JOB_INFO_1)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * size), typeof(JOB_INFO_1));
                        Job j = new Job();
                        j.Id = ji.JobId; j.Doc = ji.pDocument ?? ""; j.Status = ji.Status;
                        try { j.Submitted = new DateTime(ji.Submitted.wYear, ji.Submitted.wMonth, ji.Submitted.wDay, ji.Submitted.wHour, ji.Submitted.wMinute, ji.Submitted.wSecond, DateTimeKind.Utc); }
                        catch { j.Submitted = DateTime.UtcNow; }
                        res.Add(j);
                    }
                }
                if (keepOpen) { handle = h; h = IntPtr.Zero; }
                return res;
            }
            catch { return null; }
            finally {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (h != IntPtr.Zero) { try { ClosePrinter(h); } catch { } }
            }
        }

        /// <summary>Ids of our jobs already in the queue (taken before a send: none of them is the new job).</summary>
        public static HashSet<int> OurJobIds(string printer) {
            HashSet<int> ids = new HashSet<int>();
            IntPtr none;
            List<Job> jobs = Jobs(printer, out none, false);
            if (jobs != null) foreach (Job j in jobs) if (Ours(j.Doc)) ids.Add(j.Id);
            return ids;
        }

        /// <summary>
        /// Follows the job sent to printer after sent whose document name starts with docPrefix and
        /// whose id is not in before. States: sent → printing → done, or failed with the reason
        /// (job error, queue offline / out of paper, deleted, stuck). Runs in the background.
        /// </summary>
        public static void Watch(string id, string printer, HashSet<int> before, DateTime sent, string docPrefix) {
            if (string.IsNullOrEmpty(id)) return;
            W w;
            lock (Gate) {
                w = TakeLocked(id);
                w.State = "sent"; w.Error = ""; w.Printer = printer ?? ""; w.Job = 0; w.At = DateTime.UtcNow;
            }
            HashSet<int> skip = before ?? new HashSet<int>();
            string pre = string.IsNullOrEmpty(docPrefix) ? "" : docPrefix;
            Thread t = new Thread(delegate () {
                try { Follow(w, printer, skip, sent, pre); }
                catch { Set(w, "unknown", ""); }
            });
            t.IsBackground = true;
            t.Name = "TORRELOR-PrintWatch";
            t.Start();
        }

        static void Follow(W w, string printer, HashSet<int> before, DateTime sent, string pre) {
            DateTime start = DateTime.UtcNow;
            int jobId = 0;
            while (true) {
                IntPtr none;
                List<Job> jobs = Jobs(printer, out none, false);
                if (jobs == null) { Set(w, jobId == 0 ? "unknown" : "done", ""); return; }
                Job mine = null;
                foreach (Job j in jobs) {
                    if (jobId != 0 ? j.Id == jobId : (!before.Contains(j.Id) && Ours(j.Doc) && j.Doc.StartsWith(pre, StringComparison.OrdinalIgnoreCase) && j.Submitted >= sent.AddSeconds(-5))) { mine = j; break; }
                }
                double ms = (DateTime.UtcNow - start).TotalMilliseconds;
                if (mine == null) {
                    // Seen and gone: the spooler finished it. Never seen: either printed already,
                    // or the queue refused it.
                    if (jobId != 0) { Set(w, "done", ""); return; }
                    if (ms >= AppearMs) {
                        string q = Check(printer);
                        Set(w, q.Length > 0 ? "failed" : "done", q);
                        return;
                    }
                } else {
                    if (jobId == 0) { jobId = mine.Id; lock (Gate) w.Job = jobId; }
                    int s = mine.Status;
                    if ((s & 0x100) != 0 || (s & 0x4) != 0) { Set(w, "failed", "deleted"); return; }       // DELETED / DELETING
                    if ((s & 0x2) != 0) { Set(w, "failed", "error"); return; }                             // ERROR
                    if ((s & 0x40) != 0) { Set(w, "failed", "paper_out"); return; }                        // PAPEROUT
                    if ((s & 0x20) != 0) { Set(w, "failed", "offline"); return; }                          // OFFLINE
                    if ((s & 0x400) != 0 || (s & 0x200) != 0) {                                            // USER_INTERVENTION / BLOCKED_DEVQ
                        string why = Check(printer);
                        Set(w, "failed", why.Length > 0 ? why : "blocked");
                        return;
                    }
                    if ((s & 0x80) != 0 || (s & 0x1000) != 0) { Set(w, "done", ""); return; }            // PRINTED / COMPLETE
                    string q = Check(printer);
                    if (q.Length > 0 && ms >= AppearMs) { Set(w, "failed", q); return; }
                    Set(w, (s & 0x10) != 0 ? "printing" : "sent", "");
                    if (ms >= StuckMs) { Set(w, "failed", "stuck"); return; }
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// At host start: our jobs left in any queue for more than 10 minutes (say, a printer that
        /// was off all night) are deleted, so old tickets do not all come out when it is back.
        /// </summary>
        public static void PurgeOldOursInBackground() {
            Thread t = new Thread(delegate () {
                try {
                    DateTime old = DateTime.UtcNow.AddMinutes(-10);
                    foreach (string p in PrinterSettings.InstalledPrinters) {
                        IntPtr h;
                        List<Job> jobs = Jobs(p, out h, true);
                        if (jobs == null) continue;
                        try {
                            foreach (Job j in jobs)
                                if (Ours(j.Doc) && j.Submitted < old) SetJob(h, j.Id, 0, IntPtr.Zero, 5);   // JOB_CONTROL_DELETE
                        } finally { ClosePrinter(h); }
                    }
                } catch { }
            });
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Name = "TORRELOR-PrintPurge";
            t.Start();
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")] static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetPrinterW")] static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumJobsW")] static extern bool EnumJobs(IntPtr hPrinter, int firstJob, int noJobs, int level, IntPtr pJob, int cbBuf, out int pcbNeeded, out int pcReturned);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetJobW")] static extern bool SetJob(IntPtr hPrinter, int jobId, int level, IntPtr pJob, int command);

        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEMTIME {
            public short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct JOB_INFO_1 {
            public int JobId;
            public string pPrinterName;
            public string pMachineName;
            public string pUserName;
            public string pDocument;
            public string pDatatype;
            public string pStatus;
            public int Status;
            public int Priority;
            public int Position;
            public int TotalPages;
            public int PagesPrinted;
            public SYSTEMTIME Submitted;
        }
    }
}
