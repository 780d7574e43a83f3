/*
 * Builds the JSON bodies for the upgrade-feed panel, the system-status page and the per-product
 * extra-info query, and carries the pre-upgrade backup routine that can also run from a command
 * line. The feed status and the approve action share the staged desktop package from UpdatePkg and
 * the literal running version; approving writes pending.txt, which the status then reports as
 * approved. The backup routine writes a zip, checks it for shop.json, then prunes the daily and
 * pre-upgrade pools. The status handler chains helpers that each append comma-led fields to one
 * StringBuilder. The product query resolves ids or barcodes under the index lock, then enriches
 * the results step by step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SyraLor;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2;
using System.ServiceProcess;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 升级 feed 的状态 JSON：从机看升级代理的状态，主机看自己的 feed 状态。
        private string FeedJson()
        {
            // Loaded first so lastCheck, lastError and nextCheck all come from the same saved
            // record.
            FeedSaved saved = FeedLoad();
            // Until the role is known the role is reported as "booting", which also makes slave
            // false, so the host's own feed fields are shown.
            string role = _roleKnown ? HubKind() : "booting";
            long quiet = CashierQuietTicks();
            // On a slave, state, note and source come from the upgrade agent rather than the local
            // feed; kind, done and total always come from the feed fields.
            bool slave = role == "slave";
            var sb = new StringBuilder("{\"ok\":true");
            sb.Append(",\"role\":").Append(JsonQuote(role));
            sb.Append(",\"current\":").Append(JsonQuote("3.9.558.73"));
            sb.Append(",\"state\":").Append(JsonQuote(slave ? _updAgentState : _feedState));
            sb.Append(",\"note\":").Append(JsonQuote(slave ? _updAgentNote : _feedNote));
            sb.Append(",\"source\":").Append(JsonQuote(slave ? _updAgentSource : "server"));
            sb.Append(",\"kind\":").Append(JsonQuote(_feedKind));
            // The progress counters are read with Interlocked.Read, so a 64-bit value is never
            // read half-written while it is being updated.
            sb.Append(",\"done\":").Append(Interlocked.Read(ref _feedDone));
            sb.Append(",\"total\":").Append(Interlocked.Read(ref _feedTotal));
            sb.Append(",\"lastCheck\":").Append(JsonQuote(FeedWhen(saved.LastCheck)));
            sb.Append(",\"lastError\":").Append(JsonQuote(saved.LastError));
            sb.Append(",\"nextCheck\":").Append(JsonQuote(FeedWhen(FeedNextAuto(saved))));
            sb.Append(",\"everyDays\":").Append((int)ReleaseFeed.AutoCheckEvery.TotalDays);
            // long.MaxValue is reported as -1; any other value is converted from ticks to
            // milliseconds, e.g. 25,000,000 ticks gives 2500.
            sb.Append(",\"cashierQuietMs\":").Append(quiet == long.MaxValue ? -1L : quiet / TimeSpan.TicksPerMillisecond);
            UpdatePkg.Item cur = UpdatePkg.Current("desktop");
            // The desktop block is only built on a non-slave host whose staged desktop package is
            // strictly newer than the running version; an equal or older package gives
            // "desktop":null.
            if (cur != null && !slave && UpdatePkg.CompareVersion(cur.Version, "3.9.558.73") > 0)
            {
                string pending = PendingVersion();
                sb.Append(",\"desktop\":{\"version\":").Append(JsonQuote(cur.Version));
                sb.Append(",\"rolledBack\":").Append(UpgradeGuard.WasRolledBack(cur.Version) ? "true" : "false");
                sb.Append(",\"source\":").Append(JsonQuote(cur.Source == "feed" ? "server" : ""));
                // Approved only when pending.txt names exactly this staged version; an empty
                // pending version or a different one gives false.
                sb.Append(",\"approved\":").Append(pending.Length > 0 && UpdatePkg.CompareVersion(pending, cur.Version) == 0 ? "true" : "false");
                sb.Append(",\"notes\":{\"zh\":").Append(JsonQuote(cur.NotesZh))
                  .Append(",\"es\":").Append(JsonQuote(cur.NotesEs))
                  .Append(",\"ca\":").Append(JsonQuote(cur.NotesCa)).Append("}}");
            }
            else
            {
                sb.Append(",\"desktop\":null");
            }
            sb.Append('}');
            return sb.ToString();
        }

        // 本人点了"升级"：校验后写 pending.txt（已核准），清掉上次失败记录。
        private string FeedApprove()
        {
            // Checks run in order: not a slave, a strictly newer staged package, not a version
            // that was rolled back, and a setup file whose own version matches the package; the
            // first check to fail sets the error code.
            if (HubKind() == "slave") return "{\"ok\":false,\"error\":\"slave\"}";
            UpdatePkg.Item cur = UpdatePkg.Current("desktop");
            if (cur == null || UpdatePkg.CompareVersion(cur.Version, "3.9.558.73") <= 0)
                return "{\"ok\":false,\"error\":\"no_update\"}";
            if (UpgradeGuard.WasRolledBack(cur.Version))
                return "{\"ok\":false,\"error\":\"rolled_back\",\"version\":" + JsonQuote(cur.Version) + "}";
            string setupVer, setupInfo;
            // Reading the setup's version out of the package file guards against approving a file
            // that is not the installer it claims to be.
            if (!UpdatePkg.ReadDesktopSetup(cur.Path, out setupVer, out setupInfo)
                || UpdatePkg.CompareVersion(setupVer, cur.Version) != 0)
                return "{\"ok\":false,\"error\":\"not_setup\"}";
            try
            {
                Directory.CreateDirectory(UpdatePkg.IncomingDir);
                string pendingPath = Path.Combine(UpdatePkg.IncomingDir, "pending.txt");
                string tmp = pendingPath + ".tmp";
                // pending.txt is plain key=value lines; source=server is added only for packages
                // that came from the feed.
                File.WriteAllText(tmp,
                    "version=" + cur.Version
                    + "\nsha256=" + cur.Sha256
                    + "\nsize=" + cur.Size
                    + "\nfile=" + cur.Path
                    + "\napproved=1\n"
                    + (cur.Source == "feed" ? "source=server\n" : ""),
                    Encoding.UTF8);
                // The old file is deleted before the move because File.Move throws when the target
                // already exists; writing to .tmp first keeps a half-written pending.txt from ever
                // appearing under its real name.
                if (File.Exists(pendingPath)) File.Delete(pendingPath);
                File.Move(tmp, pendingPath);
                string lastFail = Path.Combine(UpdatePkg.IncomingDir, "last-fail.txt");
                // Clearing the last failure record lets the newly approved version be tried again.
                if (File.Exists(lastFail)) File.Delete(lastFail);
            }
            catch (Exception ex)
            {
                // Any IO failure is returned to the page as the exception message, and nothing is
                // logged.
                return "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}";
            }
            UpdatePkg.Log("host approved self upgrade ver=" + cur.Version);
            return "{\"ok\":true,\"version\":" + JsonQuote(cur.Version) + "}";
        }

        /// <summary>
        /// Deletes the oldest pre-upgrade zips in dir beyond the newest `keep` and returns how many
        /// were deleted; deletions that throw are not counted.
        /// </summary>
        internal static int PruneUpgradeBackups(string dir, int keep)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
            // At least one backup is always kept, so keep values of 0 or below act as 1.
            if (keep < 1) keep = 1;
            var fis = new List<FileInfo>();
            foreach (string p in Directory.GetFiles(dir, BeforeUpgradePrefix + "*.zip"))
            {
                try
                {
                    var fi = new FileInfo(p);
                    if (fi.Exists) fis.Add(fi);
                }
                catch { }
            }
            if (fis.Count <= keep) return 0;
            // Sorted newest first by last write time, so indices 0..keep-1 survive; e.g. 7 files
            // with keep=5 deletes indices 5 and 6.
            fis.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            // 最新一份看起来不完好就一个都不删。
            if (!UpgradeBackupLooksGood(fis[0])) return 0;
            int n = 0;
            for (int i = keep; i < fis.Count; i++)
            {
                try { fis[i].Delete(); n++; } catch { }
            }
            return n;
        }

        // 只看骨架（开得开 + 长度），不解压内容。
        private static bool UpgradeBackupLooksGood(FileInfo fi)
        {
            try
            {
                fi.Refresh();
                // Files under 4096 bytes fail without being opened; otherwise the zip must open
                // and hold a shop.json entry with a non-zero uncompressed length.
                if (!fi.Exists || fi.Length < 4096) return false;
                using (var z = ZipFile.OpenRead(fi.FullName))
                {
                    ZipArchiveEntry e = FindShopJsonEntry(z);
                    return e != null && e.Length > 0;
                }
            }
            catch { return false; }
        }

        // 升级前备份的 CLI 入口：--data=<abs> --from=<ver>
        // 返回 0 = 备份落好；其他 = 失败。
        public static int RunUpgradeBackupCli(string[] args)
        {
            // A missing argument comes back as "", which MakeUpgradeBackup turns into "no data
            // dir" (code 3) or the "unknown" version tag.
            string dataDir = CliArg(args, "--data");
            string from = CliArg(args, "--from");
            string zip, err;
            int rc = MakeUpgradeBackup(dataDir, from, out zip, out err);
            // A failure while logging is swallowed so it cannot change the exit code returned to
            // the caller.
            try
            {
                UpdatePkg.Log("upgrade-backup r=" + rc + " from=" + from
                              + " data=" + dataDir + (zip.Length > 0 ? " zip=" + zip : "")
                              + (err.Length > 0 ? " err=" + err : ""));
            }
            catch { }
            return rc;
        }

        /// <summary>
        /// The first argument whose prefix matches "name=" case-insensitively wins; the value is
        /// trimmed and stripped of surrounding quotes, e.g. --from="1.2" gives 1.2; without a match
        /// it returns "".
        /// </summary>
        private static string CliArg(string[] args, string name)
        {
            if (args == null) return "";
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return a.Substring(name.Length + 1).Trim().Trim('"');
            }
            return "";
        }

        /// <summary>
        /// Returns 3 when there is no data directory or shop.json, 1 on a full disk or any
        /// exception, and 0 on success; zipPath is set only after the zip has been checked, so it
        /// stays "" on failure.
        /// </summary>
        public static int MakeUpgradeBackup(string dataDir, string fromVer, out string zipPath, out string err)
        {
            zipPath = "";
            err = "";
            try
            {
                if (string.IsNullOrEmpty(dataDir) || !Directory.Exists(dataDir))
                { err = "no data dir"; return 3; }
                if (!File.Exists(Path.Combine(dataDir, "shop.json")))
                { err = "no shop.json"; return 3; }
                // A host instance is created only to reach the instance backup helpers for this
                // data directory.
                var h = new HttpHost("", dataDir);
                string bd = h.BackupDir();
                Directory.CreateDirectory(bd);
                if (!h.MakeRoomForBackup(bd, 0)) { err = "disk full"; return 1; }
                string tag = SafeName(string.IsNullOrEmpty(fromVer) ? "unknown" : fromVer);
                // The file name is the pre-upgrade prefix, the sanitized source version, a dash,
                // then a local-time yyyyMMdd-HHmmss stamp with the invariant culture, so the names
                // sort by time for any one version.
                string dest = Path.Combine(bd, BeforeUpgradePrefix + tag + "-"
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
                h.BuildShopZip(dest, false, CompressionLevel.Fastest);
                // The zip is reopened after being built, and one without a shop.json entry counts
                // as a failed backup (code 1).
                using (var z = ZipFile.OpenRead(dest))
                {
                    if (FindShopJsonEntry(z) == null) throw new IOException("zip has no shop.json");
                }
                zipPath = dest;
                // 分池限额：日常备份留 30 个；升级前备份自己最多 5 个。
                try { h.PruneBackups(bd, 30); } catch { }
                try { PruneUpgradeBackups(bd, 5); } catch { }
                return 0;
            }
            catch (Exception ex) { err = ex.Message; return 1; }
        }

        // 系统状态：一个只读的「状态 JSON」，页面直接拿来填数。
        // 错误面板从 boot-log.txt 末尾摘关键字行。
        private HttpRes HandleSysStatus(HttpReq req, string method)
        {
            // Any method other than GET gets a 405 with a bare {"ok":false} body.
            if (method != "GET") return Json(405, "{\"ok\":false}");
            var sb = new StringBuilder(4096);
            // Every helper below starts its output with a comma, so this opening field has to come
            // first and the closing brace last.
            sb.Append("{\"ok\":true");
            sb.Append(",\"version\":").Append(JsonQuote("3.9.558.73"));
            sb.Append(",\"role\":").Append(JsonQuote(HubKind()));
            sb.Append(",\"deviceId\":").Append(JsonQuote(_deviceId ?? ""));
            sb.Append(",\"now\":").Append(JsonQuote(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
            sb.Append(",\"dataDir\":").Append(JsonQuote(_dataDir ?? ""));
            SysStatusDisk(sb);
            SysStatusData(sb);
            SysStatusBackups(sb);
            sb.Append(",\"peers\":").Append(PeersJson());
            SysStatusErrors(sb);
            SysStatusPrinter(sb);
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        // 磁盘盘符：数据目录在哪儿看哪儿——不写死 C:，换机器/搬数据目录都对得上。
        private void SysStatusDisk(StringBuilder sb)
        {
            long free = -1, total = -1;
            string drive = "";
            try
            {
                // The drive is derived from the full path of the data directory; if that fails,
                // the drive stays empty and free and total stay -1.
                string root = Path.GetPathRoot(Path.GetFullPath(_dataDir));
                DriveInfo di = new DriveInfo(root);
                drive = root; free = di.AvailableFreeSpace; total = di.TotalSize;
            }
            catch { }
            sb.Append(",\"disk\":{\"drive\":").Append(JsonQuote(drive));
            sb.Append(",\"free\":").Append(free.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"total\":").Append(total.ToString(CultureInfo.InvariantCulture)).Append('}');
        }

        // shop.json 大小 + 商品数（索引已建好就以索引为准）+ 销售数。
        private void SysStatusData(StringBuilder sb)
        {
            int products = 0;
            long shopBytes = 0;
            try
            {
                string shop = Path.Combine(_dataDir, "shop.json");
                if (File.Exists(shop))
                {
                    var fi = new FileInfo(shop);
                    shopBytes = fi.Length;
                    // The file's write time and length are passed along with the path; the product
                    // count then comes from _shopProdCount.
                    RefreshShopStats(shop, fi.LastWriteTimeUtc.Ticks, shopBytes);
                    products = _shopProdCount;
                    // When the product index is ready, its list count replaces the file-based
                    // count, and it is read under _prodIdxLock.
                    if (_prodIdxReady)
                    {
                        lock (_prodIdxLock)
                        {
                            if (_prodList != null) products = _prodList.Count;
                        }
                    }
                }
            }
            catch { }
            // Kept in its own try so a failure reading shop.json does not stop the sales count
            // from being refreshed.
            try { RefreshSalesCount(); } catch { }
            sb.Append(",\"data\":{\"products\":").Append(products);
            sb.Append(",\"sales\":").Append(_shopSalesCount);
            sb.Append(",\"shopBytes\":").Append(shopBytes.ToString(CultureInfo.InvariantCulture)).Append('}');
        }

        private static string SysBackupKind(string name)
        {
            // The first matching prefix decides the kind, compared without case; a name matching
            // none of them is "old".
            if (name.StartsWith(DailyZipPrefix, StringComparison.OrdinalIgnoreCase)) return "daily";
            if (name.StartsWith(BeforeUpgradePrefix, StringComparison.OrdinalIgnoreCase)) return "upgrade";
            if (name.StartsWith(BeforeRestorePrefix, StringComparison.OrdinalIgnoreCase)) return "restore";
            return "old";
        }

        private static void SysBackupRow(StringBuilder sb, FileInfo f)
        {
            sb.Append("{\"name\":").Append(JsonQuote(f.Name));
            sb.Append(",\"kind\":").Append(JsonQuote(SysBackupKind(f.Name)));
            // The time is the file's local last-write time in the same format as "now" in the
            // status JSON.
            sb.Append(",\"at\":").Append(JsonQuote(f.LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
            sb.Append(",\"bytes\":").Append(f.Length.ToString(CultureInfo.InvariantCulture)).Append('}');
        }

        private void SysStatusBackups(StringBuilder sb)
        {
            // Index 0 is reported as the latest backup and the first daily one found as the latest
            // daily, so this relies on the list coming back newest first.
            List<FileInfo> all = ListManagedBackups(BackupDir());
            FileInfo latestDaily = null;
            for (int i = 0; i < all.Count; i++)
            {
                if (SysBackupKind(all[i].Name) == "daily") { latestDaily = all[i]; break; }
            }
            sb.Append(",\"backups\":{\"dir\":").Append(JsonQuote(BackupDir()));
            sb.Append(",\"count\":").Append(all.Count);
            sb.Append(",\"latest\":");
            if (all.Count > 0) SysBackupRow(sb, all[0]);
            else sb.Append("null");
            sb.Append(",\"latestDaily\":");
            if (latestDaily != null) SysBackupRow(sb, latestDaily);
            else sb.Append("null");
            sb.Append(",\"list\":[");
            // The list is capped at five entries, while count reports them all.
            for (int i = 0; i < all.Count && i < 5; i++)
            {
                if (i > 0) sb.Append(',');
                SysBackupRow(sb, all[i]);
            }
            sb.Append("]}");
        }

        // 只读 boot-log.txt 末尾 128KB，倒着捡最多 20 条匹配的错误行。
        private void SysStatusErrors(StringBuilder sb)
        {
            const int tailBytes = 131072;
            var found = new List<string>();
            try
            {
                string log = Path.Combine(AppPaths.Data, "boot-log.txt");
                if (File.Exists(log))
                {
                    byte[] buf;
                    // Shared read, write and delete access lets this read the log while other code
                    // is still writing to it or rotating it.
                    using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        long len = fs.Length;
                        // For a file under 128KB the whole file is read from offset 0.
                        int want = (int)Math.Min(len, tailBytes);
                        fs.Seek(len - want, SeekOrigin.Begin);
                        buf = new byte[want];
                        int got = 0;
                        // Read may return fewer bytes than asked for, so it loops until the buffer
                        // is full or the stream ends, then shrinks the buffer to what was actually
                        // read.
                        while (got < want)
                        {
                            int r = fs.Read(buf, got, want - got);
                            if (r <= 0) break;
                            got += r;
                        }
                        if (got < want) Array.Resize(ref buf, got);
                    }
                    string[] rows = Encoding.UTF8.GetString(buf).Split('\n');
                    // Scanning from the end keeps the newest matches first, and it stops once 20
                    // have been collected.
                    for (int i = rows.Length - 1; i >= 0 && found.Count < 20; i--)
                    {
                        string row = rows[i].TrimEnd('\r').Trim();
                        if (row.Length == 0) continue;
                        // 截断读入时第一行可能只有半行
                        if (i == 0 && buf.Length >= tailBytes) continue;
                        if (!SysErrRx.IsMatch(row)) continue;
                        // Rows longer than 300 characters are cut to their first 300.
                        if (row.Length > 300) row = row.Substring(0, 300);
                        found.Add(row);
                    }
                }
            }
            catch { }
            sb.Append(",\"errors\":[");
            for (int i = 0; i < found.Count; i++)
            {
                if (i > 0) sb.Append(',');
                string line = found[i];
                string at = "";
                string text = line;
                // A row counts as timestamped when character 4 is '-' and character 10 is a space;
                // its first 19 characters become "at".
                if (line.Length > 23 && line[4] == '-' && line[10] == ' ')
                {
                    at = line.Substring(0, 19);
                    // The text is whatever follows the first "] " after index 23; if there is
                    // none, it is everything after index 23, trimmed.
                    int close = line.IndexOf("] ", 23, StringComparison.Ordinal);
                    text = close > 0 ? line.Substring(close + 2) : line.Substring(23).Trim();
                    int open = line.IndexOf(" [", 23, StringComparison.Ordinal);
                    // When " [" comes before that "] ", the bracketed tag itself is kept in front
                    // of the text, so "... [net] timeout" becomes "[net] timeout".
                    if (open > 0 && close > open) text = line.Substring(open + 1, close - open) + " " + text;
                }
                sb.Append("{\"at\":").Append(JsonQuote(at)).Append(",\"text\":").Append(JsonQuote(text)).Append('}');
            }
            sb.Append(']');
        }

        /// <summary>
        /// Fills st as it goes: Exists from the installed-printer list, then port, attributes,
        /// status and jobs from the spooler. Read is set only once all of these have been read.
        /// </summary>
        private static void SysReadPrinter(string name, SysPrnState st)
        {
            try
            {
                foreach (string p in PrinterSettings.InstalledPrinters)
                {
                    if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) { st.Exists = true; break; }
                }
            }
            catch { }
            if (!st.Exists) return;
            IntPtr h = IntPtr.Zero;
            IntPtr buf = IntPtr.Zero;
            try
            {
                if (!SysOpenPrinter(name, out h, IntPtr.Zero) || h == IntPtr.Zero) return;
                int needed;
                // The first call passes no buffer so the spooler reports the size it needs; sizes
                // of zero or over 1MB are rejected before any memory is allocated.
                SysGetPrinter(h, 2, IntPtr.Zero, 0, out needed);
                if (needed <= 0 || needed > 1048576) return;
                buf = Marshal.AllocHGlobal(needed);
                int got;
                if (!SysGetPrinter(h, 2, buf, needed, out got)) return;
                // PRINTER_INFO_2：pPortName 是第 4 个指针；Attributes 紧跟 13 个指针，Status/cJobs 在其后 +20/+24。
                int ps = IntPtr.Size;
                IntPtr port = Marshal.ReadIntPtr(buf, 3 * ps);
                if (port != IntPtr.Zero) st.Port = Marshal.PtrToStringUni(port) ?? "";
                st.Attributes = Marshal.ReadInt32(buf, 13 * ps);
                st.Status = Marshal.ReadInt32(buf, 13 * ps + 20);
                st.Jobs = Marshal.ReadInt32(buf, 13 * ps + 24);
                st.Read = true;
            }
            catch { }
            finally
            {
                // The unmanaged buffer and the printer handle are released on every path,
                // including the early returns inside the try.
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (h != IntPtr.Zero)
                {
                    try { SysClosePrinter(h); } catch { }
                }
            }
        }

        /// <summary>
        /// The first matching check wins, so an offline printer that is also out of paper is
        /// reported as offline.
        /// </summary>
        private static string SysPrinterStateCode(SysPrnState st)
        {
            if (!st.Exists) return "missing";
            if (!st.Read) return "unknown";
            if ((st.Attributes & 0x400) != 0) return "offline";          // WORK_OFFLINE
            int s = st.Status;
            if ((s & 0x80) != 0 || (s & 0x1000) != 0) return "offline";  // OFFLINE / NOT_AVAILABLE
            // Paper out.
            if ((s & 0x10) != 0) return "paper_out";
            // Paper jam.
            if ((s & 0x8) != 0) return "paper_jam";
            // Door open.
            if ((s & 0x400000) != 0) return "door_open";
            // Paused.
            if ((s & 0x1) != 0) return "paused";
            // Error.
            if ((s & 0x2) != 0) return "error";
            return "ok";
        }

        // 打印机：优先已配对的，没有就看系统默认打印机。
        private void SysStatusPrinter(StringBuilder sb)
        {
            string name;
            string source = "";
            // A failure while reading the paired printer is treated like having none, so the
            // system default printer is used instead.
            try { name = _printers == null ? "" : (_printers.GetPaired() ?? ""); }
            catch { name = ""; }
            if (name.Length > 0)
            {
                source = "paired";
            }
            else
            {
                try { name = new PrinterSettings().PrinterName ?? ""; }
                catch { name = ""; }
                if (name.Length > 0) source = "default";
            }
            sb.Append(",\"printer\":{\"name\":").Append(JsonQuote(name));
            sb.Append(",\"source\":").Append(JsonQuote(source));
            // With no printer name there is nothing to query, so state is "none" and no thread is
            // started.
            if (name.Length == 0)
            {
                sb.Append(",\"state\":\"none\"}");
                return;
            }
            var st = new SysPrnState();
            string pn = name;
            // The spooler calls run on a background thread so that a hung call cannot block the
            // status page or keep the process alive; pn is a local copy captured by the lambda.
            var t = new Thread(() => SysReadPrinter(pn, st));
            t.IsBackground = true;
            t.Start();
            // 等打印机状态：超时就 state=unknown，不卡页面
            bool done = t.Join(QxWaitFirstMs);
            // After a timeout st is not read at all, since the thread may still be writing to it.
            sb.Append(",\"state\":").Append(JsonQuote(done ? SysPrinterStateCode(st) : "unknown"));
            // Status, jobs and port are added only when the spooler data was actually read.
            if (done && st.Read)
            {
                sb.Append(",\"status\":").Append(st.Status);
                sb.Append(",\"jobs\":").Append(st.Jobs);
                sb.Append(",\"port\":").Append(JsonQuote(st.Port));
            }
            sb.Append('}');
        }

        private HttpRes HandleQueryExtra(HttpReq req)
        {
            return HandleQueryExtra(req, false);
        }

        // 商品附加信息：ids/bcs 成对传入（最多 60 组），按 id 或条码查。
        private HttpRes HandleQueryExtra(HttpReq req, bool seeCost)
        {
            // The elapsed time is returned as "ms" at the end of the response.
            Stopwatch sw = Stopwatch.StartNew();
            string path = req != null ? req.Path : "";
            // ids and bcs are paired by position; when one list is shorter, its missing positions
            // count as empty.
            string[] ids = (QueryVal(path, "ids") ?? "").Split(',');
            string[] bcs = (QueryVal(path, "bcs") ?? "").Split(',');
            var asks = new List<QxAsk>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int rows = Math.Max(ids.Length, bcs.Length);
            for (int i = 0; i < rows && asks.Count < 60; i++)
            {
                string id = i < ids.Length ? ids[i].Trim() : "";
                string bc = i < bcs.Length ? bcs[i].Trim() : "";
                // An id of "0" is treated as no id, so that pair is looked up by barcode alone.
                if (id == "0") id = "";
                // Over-long values skip the pair, and pairs with neither id nor barcode are
                // dropped.
                if (id.Length > 40 || bc.Length > 64) continue;
                if (id.Length == 0 && bc.Length == 0) continue;
                // The key is the id if there is one, or else "b:" plus the barcode as typed; the
                // barcode used for lookups is lowercased, so "b:ABC" is looked up as "abc".
                string key = id.Length > 0 ? id : "b:" + bc;
                // Duplicate keys are skipped, so repeated items are resolved once and appear once
                // in the output.
                if (!seen.Add(key)) continue;
                var ask = new QxAsk();
                ask.Key = key;
                ask.Id = id;
                ask.Bc = bc.ToLowerInvariant();
                asks.Add(ask);
            }
            if (asks.Count == 0) return Json(200, "{\"ok\":true,\"items\":{}}");

            // The index-ready flag is read once, so the later short-code step uses the same answer
            // as this lookup.
            bool idxReady = _prodIdxReady;
            lock (_prodIdxLock)
            {
                foreach (QxAsk ask in asks)
                {
                    ProdLite p = null;
                    if (ask.Id.Length > 0 && _prodById != null) _prodById.TryGetValue(ask.Id, out p);
                    // The barcode fallback is used when the id is unknown or points to a removed
                    // product, and it is accepted only when the code really matches and, if an id
                    // was given, the id matches as well.
                    if (p == null || p.Gone)
                    {
                        ProdLite byBc;
                        if (ask.Bc.Length > 0 && _prodByBc != null && _prodByBc.TryGetValue(ask.Bc, out byBc)
                            && byBc != null && !byBc.Gone && SameCode(byBc.Barcode, ask.Bc)
                            && (ask.Id.Length == 0 || byBc.Id.ToString(CultureInfo.InvariantCulture) == ask.Id))
                            p = byBc;
                    }
                    if (p != null && p.Gone) p = null;
                    ask.P = p;
                    if (p == null) continue;
                    // Once a product is found, the missing barcode or id is filled in from it, so
                    // the later steps can key on either one.
                    if (ask.Bc.Length == 0) ask.Bc = (p.Barcode ?? "").Trim().ToLowerInvariant();
                    if (ask.Id.Length == 0 && p.Id > 0) ask.Id = p.Id.ToString(CultureInfo.InvariantCulture);
                    ask.Off = p.FileOff;
                    ask.Len = p.FileLen;
                    string sc = (p.ShortCode ?? "").Trim();
                    // A short code is recorded only when it differs from the product's barcode.
                    if (sc.Length > 0 && !SameCode(p.Barcode, sc)) ask.ScCode = sc;
                }
            }

            var bcSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (QxAsk ask in asks)
            {
                if (ask.Bc.Length > 0) bcSet.Add(ask.Bc);
            }
            try
            {
                var inAt = new Dictionary<string, string>(StringComparer.Ordinal);
                var inQty = new Dictionary<string, double>(StringComparer.Ordinal);
                // Intake date and quantity are looked up for all barcodes in one call; a failure
                // leaves every item without inAt and inQty.
                CiIntakeOf(bcSet, inAt, inQty);
                foreach (QxAsk ask in asks)
                {
                    string at;
                    double qty;
                    if (ask.Bc.Length > 0 && inAt.TryGetValue(ask.Bc, out at)) ask.InAt = at;
                    if (ask.Bc.Length > 0 && inQty.TryGetValue(ask.Bc, out qty))
                    {
                        ask.InQty = qty;
                        ask.HasInQty = true;
                    }
                }
            }
            catch { }
            // Each enrichment step has its own try, so one failing leaves only its own fields
            // empty; the flags tell the page whether stock, 30-day sales and web data were
            // available.
            bool hasStk;
            try { hasStk = QxStkFill(asks); } catch { hasStk = false; }
            bool hasS30;
            try { hasS30 = QxS30Fill(asks); } catch { hasS30 = false; }
            try { QxPriceAlerts(asks); } catch { }
            if (idxReady)
            {
                try { QxShortSharers(asks); } catch { }
            }
            bool hasWeb;
            try { hasWeb = QxWeb(asks); } catch { hasWeb = false; }
            try { QxUpdatedAt(asks); } catch { }
            // Cost history is added only when the caller allows cost and the query also asks for
            // cost=1, with up to 5 rows per barcode.
            if (seeCost && (QueryVal(path, "cost") ?? "") == "1")
            {
                foreach (QxAsk ask in asks)
                {
                    try { ask.Ch = ChRowsJson(ask.Bc, 5); } catch { ask.Ch = ""; }
                }
            }

            var sb = new StringBuilder(256 + asks.Count * 200);
            sb.Append("{\"ok\":true,\"stk\":").Append(hasStk ? "true" : "false");
            sb.Append(",\"s30\":").Append(hasS30 ? "true" : "false");
            sb.Append(",\"web\":").Append(hasWeb ? "true" : "false");
            sb.Append(",\"items\":{");
            for (int i = 0; i < asks.Count; i++)
            {
                QxAsk ask = asks[i];
                if (i > 0) sb.Append(',');
                // Items are keyed by the request key, so the page can match results to its own ids
                // or "b:" barcodes.
                sb.Append(JsonQuote(ask.Key)).Append(":{");
                sb.Append("\"found\":").Append(ask.P != null ? "true" : "false");
                if (ask.InAt.Length > 0) sb.Append(",\"inAt\":").Append(JsonQuote(ask.InAt));
                // Optional fields are written only when present, so a missing field means "no
                // data" rather than zero.
                if (ask.HasInQty) sb.Append(",\"inQty\":").Append(QxNum(ask.InQty));
                if (ask.HasStk)
                {
                    sb.Append(",\"stkAt\":").Append(JsonQuote(ask.StkAt));
                    sb.Append(",\"stkAdd\":").Append(QxNum(ask.StkAdd));
                }
                if (ask.HasS30) sb.Append(",\"s30\":").Append(QxNum(ask.S30));
                if (ask.M12 != null)
                {
                    sb.Append(",\"m12\":[");
                    for (int m = 0; m < 12; m++)
                    {
                        if (m > 0) sb.Append(',');
                        sb.Append(QxNum(ask.M12[m]));
                    }
                    sb.Append(']');
                }
                if (ask.A12 != null)
                {
                    sb.Append(",\"a12\":[");
                    for (int m = 0; m < 12; m++)
                    {
                        if (m > 0) sb.Append(',');
                        // Each of the 12 values is rounded to two decimals before QxNum formats
                        // it.
                        sb.Append(QxNum(Math.Round(ask.A12[m], 2)));
                    }
                    sb.Append(']');
                }
                if (ask.Ch.Length > 2) sb.Append(",\"ch\":").Append(ask.Ch);
                if (ask.Mk > 0d) sb.Append(",\"mk\":").Append(QxNum(ask.Mk));
                if (ask.Lbl) sb.Append(",\"lbl\":true");
                // The sharing list is shown only when at least two products share the short code;
                // scN gives the full count while scList shows at most 30.
                if (ask.Sc != null && ask.Sc.Count >= 2)
                {
                    sb.Append(",\"scCode\":").Append(JsonQuote(ask.ScCode));
                    sb.Append(",\"scN\":").Append(ask.Sc.Count);
                    sb.Append(",\"scList\":[");
                    int shown = Math.Min(ask.Sc.Count, 30);
                    for (int k = 0; k < shown; k++)
                    {
                        ProdLite sp = ask.Sc[k];
                        if (k > 0) sb.Append(',');
                        // The Spanish name is preferred, then the plain name, then the Chinese
                        // name.
                        string nm = (sp.NameEs ?? "").Length > 0 ? sp.NameEs : (sp.Name ?? "");
                        if (nm.Length == 0) nm = sp.NameZh ?? "";
                        sb.Append("{\"id\":").Append(sp.Id);
                        sb.Append(",\"name\":").Append(JsonQuote(nm));
                        sb.Append(",\"barcode\":").Append(JsonQuote(sp.Barcode ?? ""));
                        sb.Append(",\"price\":").Append(QxNum(sp.Price));
                        // Stock is the shop count plus the warehouse count.
                        sb.Append(",\"stock\":").Append(QxNum(sp.StockShop + sp.StockWh));
                        sb.Append('}');
                    }
                    sb.Append(']');
                }
                if (ask.Web)
                {
                    sb.Append(",\"webSold\":").Append(QxNum(ask.WebSold));
                    if (ask.HasWebStock) sb.Append(",\"webStock\":").Append(QxNum(ask.WebStock));
                }
                if (ask.Upd.Length > 0) sb.Append(",\"upd\":").Append(JsonQuote(ask.Upd));
                sb.Append('}');
            }
            sb.Append("},\"ms\":").Append(sw.ElapsedMilliseconds).Append('}');
            return Json(200, sb.ToString());
        }

        // 数字输出：最多三位小数，整数不带小数点；NaN/∞ 记 0。
        private static string QxNum(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            // Values are rounded away from zero to three decimals, e.g. 1.23456 gives "1.235" and
            // 2.50 gives "2.5"; a value within 0.0001 of a whole number is written as a long, so
            // 3.0 and -0.0004 give "3" and "0".
            double r = Math.Round(v, 3, MidpointRounding.AwayFromZero);
            if (Math.Abs(r - Math.Round(r)) < 0.0001)
                return ((long)Math.Round(r)).ToString(CultureInfo.InvariantCulture);
            return r.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
