/*
 * Keeps backups of the shop data. A background thread builds one zip per local date when the till
 * is idle and the disk has room, holding `_backupGate`. Each zip holds shop.json, store modules,
 * users, verifactu files, images and a device id. Older managed backups are then trimmed, and the
 * same builder serves an on-demand export to a user-chosen .zip. Data is flushed from live tickets
 * first, then copied into a temp folder, zipped to a .part file and swapped into place.
 * Restore-side helpers read the shop entry, verifactu files and device id back from a zip and drop
 * in-memory product caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Builds a product JSON object by appending fields in a fixed order. Strings go through
        /// `PrinterBridge.JsonQuote` with null turned into "", and numbers go through `NumInv`.
        /// Optional fields (stockUpdatedAt, maxStock, packQty, shortCode, discount, noDiscount,
        /// scanQty, createdAt) are left out when empty, zero, false or at their default.
        /// </summary>
        static string CatalogMoveNoteJson(ProdLite p, string now)
        {
            StringBuilder o = new StringBuilder();
            o.Append("{\"id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture));
            o.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(p.Uid ?? ""));
            o.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(p.Barcode ?? ""));
            o.Append(",\"name\":").Append(PrinterBridge.JsonQuote(p.Name ?? ""));
            o.Append(",\"nameZh\":").Append(PrinterBridge.JsonQuote(p.NameZh ?? ""));
            // An empty or null Spanish name falls back to Name, so NameEs "" with Name "Pan" emits
            // "nameEs":"Pan".
            o.Append(",\"nameEs\":").Append(PrinterBridge.JsonQuote((p.NameEs ?? "").Length > 0 ? p.NameEs : (p.Name ?? "")));
            o.Append(",\"price\":").Append(NumInv(p.Price));
            o.Append(",\"cost\":").Append(NumInv(p.Cost));
            // Both "stock" and the following "stockShop" carry the shop stock; warehouse stock has
            // its own key.
            o.Append(",\"stock\":").Append(NumInv(p.StockShop));
            o.Append(",\"stockShop\":").Append(NumInv(p.StockShop));
            o.Append(",\"stockWarehouse\":").Append(NumInv(p.StockWh));
            if (!string.IsNullOrEmpty(p.StockUpdatedAt))
                o.Append(",\"stockUpdatedAt\":").Append(PrinterBridge.JsonQuote(p.StockUpdatedAt));
            o.Append(",\"minStock\":").Append(NumInv(p.MinStock));
            if (p.HasMaxStock) o.Append(",\"maxStock\":").Append(NumInv(p.MaxStock));
            if (p.PackQty > 0)
                o.Append(",\"packQty\":").Append(p.PackQty.ToString(CultureInfo.InvariantCulture));
            o.Append(",\"shopBin\":").Append(PrinterBridge.JsonQuote(p.ShopBin ?? ""));
            o.Append(",\"supplier\":").Append(PrinterBridge.JsonQuote(p.Supplier ?? ""));
            o.Append(",\"category\":").Append(PrinterBridge.JsonQuote(p.Category ?? ""));
            o.Append(",\"subcategory\":").Append(PrinterBridge.JsonQuote(p.Sub ?? ""));
            if (!string.IsNullOrEmpty(p.ShortCode))
                o.Append(",\"shortCode\":").Append(PrinterBridge.JsonQuote(p.ShortCode));
            if (p.Discount != 0)
                o.Append(",\"discount\":").Append(NumInv(p.Discount));
            if (p.NoDiscount) o.Append(",\"noDiscount\":true");
            // A scan quantity of 1 or less is treated as the default and is not written.
            if (p.ScanQty > 1)
                o.Append(",\"scanQty\":").Append(p.ScanQty.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(p.CreatedAt))
                o.Append(",\"createdAt\":").Append(PrinterBridge.JsonQuote(p.CreatedAt));
            // The caller's timestamp is always written as updatedAt; any stored value on the
            // product is not used.
            o.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(now));
            o.Append('}');
            return o.ToString();
        }

        string BackupDir() { return Path.Combine(_dataDir, "backups"); }
        string RestoreMarkFile() { return Path.Combine(_dataDir, "restore-mark.json"); }

        /// <summary>
        /// Returns the environment variable as a positive integer, or `dflt` when it is unset,
        /// non-numeric, zero or negative, or when reading it throws; "abc", "0" and "-5" all give
        /// `dflt`. The value is returned as-is, so callers decide the unit.
        /// </summary>
        static int EnvMs(string name, int dflt)
        {
            try
            {
                string v = Environment.GetEnvironmentVariable(name);
                int n;
                if (!string.IsNullOrEmpty(v)
                    && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                    && n > 0)
                    return n;
            }
            catch { }
            return dflt;
        }

        /// <summary>
        /// Starts the backup thread once; later calls see `_backupThread` set and return. It is a
        /// background thread, so it does not keep the process alive, and it runs below normal
        /// priority.
        /// </summary>
        void StartBackupAgent()
        {
            if (_backupThread != null) return;
            Thread t = new Thread(BackupLoop);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Name = "TORRELOR-BACKUP";
            _backupThread = t;
            t.Start();
        }

        /// <summary>
        /// Waits `firstMs` (default 600000 ms), trims upgrade backups to five under the gate, then
        /// ticks while `_running`. An error in a tick is logged and the loop goes on; an exception
        /// from Sleep ends the thread.
        /// </summary>
        void BackupLoop()
        {
            int firstMs = EnvMs("TORRELOR_BK_FIRST_MS", 600000);
            int everyMs = EnvMs("TORRELOR_BK_EVERY_MS", 600000);
            int busyMs = EnvMs("TORRELOR_BK_BUSY_MS", 60000);
            try { Thread.Sleep(firstMs); } catch { return; }
            try { lock (_backupGate) PruneUpgradeBackups(BackupDir(), 5); } catch { }
            while (_running)
            {
                int nextMs = everyMs;
                try
                {
                    int r = DailyBackupTick();
                    // A negative result means the till was busy, so the next try comes sooner:
                    // with defaults min(600000, 60000) gives 60000 ms.
                    if (r < 0) nextMs = Math.Min(everyMs, busyMs);
                }
                catch (Exception ex)
                {
                    try { BootLog.Mark("backup error " + ex.Message); } catch { }
                }
                try { Thread.Sleep(nextMs); }
                catch { break; }
            }
        }

        /// <summary>
        /// Returns 0 when nothing was needed or allowed (no shop file, today's zip recent enough,
        /// or no room), -1 when the till is busy, and 1 after a zip was built. Only one zip exists
        /// per local date, so a rebuild on the same day overwrites it.
        /// </summary>
        int DailyBackupTick()
        {
            string shop = ShopFile();
            if (!File.Exists(shop)) return 0;
            string dir = BackupDir();
            DateTime now = DateTime.Now;
            string dz = Path.Combine(dir, DailyZipPrefix
                + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".zip");
            if (File.Exists(dz))
            {
                DateTime lw = File.GetLastWriteTime(dz);
                // Today's zip is rebuilt only when at least six hours old and when data files
                // changed after it; a zip written at 09:00 is left alone at 14:00.
                if ((now - lw).TotalHours < 6) return 0;
                if (LastDataWriteUtc() <= File.GetLastWriteTimeUtc(dz)) return 0;
            }
            // The busy check runs before taking `_backupGate`, so a busy till gets -1 quickly
            // without waiting on an export in progress.
            if (TillBusy()) return -1;
            lock (_backupGate)
            {
                // Pending live tickets are merged into the data files first so the snapshot
                // includes them.
                try { FlushLiveForBackup(); } catch { }
                // Passing 1 when today's zip exists lets space-making stop one file earlier, since
                // that zip will be overwritten rather than added.
                if (!MakeRoomForBackup(dir, File.Exists(dz) ? 1 : 0)) return 0;
                int t0 = Environment.TickCount;
                BuildShopZip(dz, false, CompressionLevel.Fastest);
                // The unchecked subtraction keeps the elapsed time right across an
                // `Environment.TickCount` wraparound.
                try { BootLog.Mark("daily-backup ms=" + unchecked(Environment.TickCount - t0)
                    + " bytes=" + new FileInfo(dz).Length); } catch { }
                PruneBackups(dir, 30);
                try { PruneUpgradeBackups(dir, 5); } catch { }
            }
            return 1;
        }

        /// <summary>
        /// Busy means a live merge is pending, or any data file was written within the last
        /// `TORRELOR_BK_IDLE_S` seconds (default 60); a write 30 seconds ago counts as busy.
        /// </summary>
        bool TillBusy()
        {
            lock (_liveLock)
            {
                if (LiveMergePendingLocked()) return true;
            }
            DateTime last = LastDataWriteUtc();
            int idleSec = EnvMs("TORRELOR_BK_IDLE_S", 60);
            return (DateTime.UtcNow - last).TotalSeconds < idleSec;
        }

        /// <summary>
        /// Returns the newest UTC write time among the six data files, skipping missing or
        /// unreadable ones. If none exist it returns `DateTime.MinValue`, which never counts as
        /// newer than an existing zip.
        /// </summary>
        DateTime LastDataWriteUtc()
        {
            DateTime t = DateTime.MinValue;
            string[] paths = { ShopFile(), SalesFile(), LiveTicketsFile(),
                InvoicesFile(), Path.Combine(StoreDir(), "vouchers.json"), UsersFile() };
            for (int i = 0; i < paths.Length; i++)
            {
                try
                {
                    if (string.IsNullOrEmpty(paths[i]) || !File.Exists(paths[i])) continue;
                    DateTime w = File.GetLastWriteTimeUtc(paths[i]);
                    if (w > t) t = w;
                }
                catch { }
            }
            return t;
        }

        /// <summary>
        /// Compacts the inventory journal, then runs up to four merge rounds. It stops early when
        /// nothing is pending or a merge reports failure. The pending check holds `_liveLock`, but
        /// the merge itself is called outside it.
        /// </summary>
        void FlushLiveForBackup()
        {
            try { InvJournalCompact(); } catch { }
            for (int i = 0; i < 4; i++)
            {
                bool more;
                lock (_liveLock) { more = LiveMergePendingLocked(); }
                if (!more) return;
                if (!MergeLiveTickets()) return;
            }
        }

        /// <summary>
        /// Decides which files in the backup folder belong to rotation, ignoring case: zips with
        /// the daily, before-restore or before-upgrade prefix, shop-before-restore.json, and any
        /// 20-character "shop-….json" name. Only the length is checked, not that the middle is a
        /// date. Other files are never listed, so pruning and space-making never delete them.
        /// </summary>
        static bool IsManagedBackupName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.StartsWith(DailyZipPrefix, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith(BeforeRestorePrefix, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith(BeforeUpgradePrefix, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("shop-before-restore.json", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Length == "shop-yyyy-MM-dd.json".Length
                && name.StartsWith("shop-", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Lists managed backups newest first by UTC write time. A missing folder or listing error
        /// gives an empty or partial list. Pruning relies on this order, since the last entries are
        /// the oldest.
        /// </summary>
        List<FileInfo> ListManagedBackups(string dir)
        {
            List<FileInfo> list = new List<FileInfo>();
            try
            {
                if (!Directory.Exists(dir)) return list;
                string[] files = Directory.GetFiles(dir);
                for (int i = 0; i < files.Length; i++)
                {
                    string name = Path.GetFileName(files[i]);
                    if (IsManagedBackupName(name))
                    {
                        try { list.Add(new FileInfo(files[i])); } catch { }
                    }
                }
            }
            catch { }
            list.Sort(delegate(FileInfo a, FileInfo b)
            {
                return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
            });
            return list;
        }

        /// <summary>
        /// Deletes every managed backup beyond the newest `keep`, with at least three always kept.
        /// With keep 30 and 33 files, indexes 30–32, the three oldest, are removed. All kinds,
        /// including before-restore and before-upgrade zips, share this one count.
        /// </summary>
        void PruneBackups(string dir, int keep)
        {
            if (keep < 3) keep = 3;
            List<FileInfo> list = ListManagedBackups(dir);
            for (int i = keep; i < list.Count; i++)
            {
                try { list[i].Delete(); } catch { }
            }
        }

        /// <summary>
        /// Uses the size of the newest non-empty managed zip as the expected size. Without one, it
        /// takes a quarter of shop.json plus the store files (excluding .bak) and adds 1 MiB; 40
        /// MiB of raw data gives 11 MiB.
        /// </summary>
        long EstimateBackupBytes(string dir)
        {
            List<FileInfo> ex = ListManagedBackups(dir);
            for (int i = 0; i < ex.Count; i++)
                if (ex[i].Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && ex[i].Length > 0)
                    return ex[i].Length;
            long sum = 0;
            try { sum += new FileInfo(ShopFile()).Length; } catch { }
            try
            {
                string[] files = Directory.GetFiles(StoreDir());
                for (int i = 0; i < files.Length; i++)
                    if (!files[i].EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                        try { sum += new FileInfo(files[i]).Length; } catch { }
            }
            catch { }
            return (sum / 4) + 1024 * 1024;
        }

        /// <summary>
        /// Returns the free space on the volume holding `dir`. If that cannot be read it returns
        /// `long.MaxValue`, so the space checks pass.
        /// </summary>
        static long FreeBytes(string dir)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(dir));
                DriveInfo di = new DriveInfo(root);
                return di.AvailableFreeSpace;
            }
            catch { return long.MaxValue; }
        }

        /// <summary>
        /// While free space is below twice the estimate plus a 512 MiB reserve, deletes the oldest
        /// managed backup. It stops when three (plus the one being replaced) would remain, or when
        /// a delete fails. It then refuses to back up below the estimate plus 64 MiB; for an 11 MiB
        /// estimate the thresholds are 534 MiB and 75 MiB.
        /// </summary>
        bool MakeRoomForBackup(string dir, int replacing)
        {
            Directory.CreateDirectory(dir);
            long need = EstimateBackupBytes(dir);
            const long reserve = 512 * 1024 * 1024;
            while (FreeBytes(dir) < need * 2 + reserve)
            {
                // The list is rebuilt each round because the previous round deleted its last
                // entry.
                List<FileInfo> ex = ListManagedBackups(dir);
                if (ex.Count - replacing <= 3) break;
                try { ex[ex.Count - 1].Delete(); }
                catch { break; }
            }
            if (FreeBytes(dir) < need + 64 * 1024 * 1024)
            {
                try { BootLog.Mark("backup skipped: disk full"); } catch { }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the source so that other handles may keep reading, writing or deleting it while it
        /// is copied. The destination is created or overwritten exclusively, and data moves in 64
        /// KiB chunks.
        /// </summary>
        static void CopyShared(string src, string dst)
        {
            using (FileStream inp = new FileStream(src, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (FileStream outp = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
                inp.CopyTo(outp, 64 * 1024);
        }

        /// <summary>
        /// Retries only `IOException`, sleeping 100 ms between tries, so a file is attempted six
        /// times before the last error is rethrown. Any other exception propagates on the first
        /// failure.
        /// </summary>
        static void CopySharedRetry(string src, string dst)
        {
            int tries = 0;
            while (true)
            {
                try { CopyShared(src, dst); return; }
                catch (IOException)
                {
                    if (tries >= 5) throw;
                    Thread.Sleep(100);
                }
                tries++;
            }
        }

        /// <summary>
        /// Copies everything into a fresh temp folder first so the zip is built from a fixed
        /// snapshot. It writes `dest + ".part"` and only then swaps that into `dest`. On any
        /// failure the .part is removed and the error rethrown, and the temp folder is deleted in
        /// every case. Yun images are added only when `withYunImg` is set, which the daily backup
        /// passes as false.
        /// </summary>
        void BuildShopZip(string dest, bool withYunImg, CompressionLevel level)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "torrelor-exp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            string part = dest + ".part";
            try
            {
                string tmpShop = Path.Combine(tmp, "shop.json");
                string tmpStore = Path.Combine(tmp, "store");
                Directory.CreateDirectory(tmpStore);
                // shop.json is copied under `_shopWriteLock`, and an invalid copy aborts the build
                // so an existing good zip is not replaced.
                lock (_shopWriteLock)
                    CopySharedRetry(ShopFile(), tmpShop);
                if (!ShopFileLooksOk(tmpShop)) throw new IOException("shop.json");
                try { CodeSaveNow(); } catch { }
                CopyStoreModules(tmpStore);
                string tmpUsers = null;
                try
                {
                    string uf = UsersFile();
                    // A users file of two bytes or fewer is left out, and any error copying it
                    // drops users from the zip without failing the build.
                    if (File.Exists(uf) && new FileInfo(uf).Length > 2)
                    {
                        tmpUsers = Path.Combine(tmp, "users.json");
                        CopySharedRetry(uf, tmpUsers);
                    }
                }
                catch { tmpUsers = null; }
                string tmpVf = Path.Combine(tmp, "verifactu");
                CopyVerifactuFiles(tmpVf);

                // Creating a zip in Create mode fails if the file exists, so a leftover .part is
                // removed first.
                if (File.Exists(part)) File.Delete(part);
                using (ZipArchive zip = ZipFile.Open(part, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(tmpShop, "shop.json", level);
                    AddCopiedStoreToZip(zip, tmpStore, level);
                    if (tmpUsers != null) zip.CreateEntryFromFile(tmpUsers, "users.json", level);
                    if (Directory.Exists(tmpVf))
                    {
                        string[] vfs = Directory.GetFiles(tmpVf);
                        for (int i = 0; i < vfs.Length; i++)
                            zip.CreateEntryFromFile(vfs[i], "verifactu/" + Path.GetFileName(vfs[i]), level);
                    }
                    AddJpegDirToZip(zip, ProductImages.Dir(_dataDir), "images");
                    if (withYunImg) AddJpegDirToZip(zip, YunImg.Dir(_dataDir), "yun-img");
                    AddDeviceIdToZip(zip, DeviceId(), level);
                }
                // An existing target is swapped with `File.Replace`; if that throws, the .part is
                // copied over the target and then deleted.
                if (File.Exists(dest))
                {
                    try { File.Replace(part, dest, null); }
                    catch { File.Copy(part, dest, true); try { File.Delete(part); } catch { } }
                }
                else File.Move(part, dest);
            }
            catch
            {
                try { if (File.Exists(part)) File.Delete(part); } catch { }
                throw;
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        /// <summary>
        /// Accepts a bare file name, with no path separators, that is in `VerifactuZipNames` or
        /// starts with "verifactu" and ends in .db, .db-wal or .db-shm, ignoring case. So
        /// "Verifactu2.db-wal" passes and "a/verifactu.db" does not.
        /// </summary>
        static bool IsVerifactuBackupName(string name)
        {
            if (string.IsNullOrEmpty(name)
                || name.IndexOf('\\') >= 0 || name.IndexOf('/') >= 0) return false;
            for (int i = 0; i < VerifactuZipNames.Length; i++)
                if (string.Equals(VerifactuZipNames[i], name, StringComparison.OrdinalIgnoreCase))
                    return true;
            string l = name.ToLowerInvariant();
            return l.StartsWith("verifactu")
                && (l.EndsWith(".db") || l.EndsWith(".db-wal") || l.EndsWith(".db-shm"));
        }

        /// <summary>
        /// Copies each accepted verifactu file into the staging folder. The folder is created only
        /// when a matching name is reached, and a file that fails to copy is skipped.
        /// </summary>
        void CopyVerifactuFiles(string tmpVf)
        {
            string vdir = Path.Combine(_dataDir, "verifactu");
            if (!Directory.Exists(vdir)) return;
            string[] files;
            try { files = Directory.GetFiles(vdir); }
            catch { return; }
            for (int i = 0; i < files.Length; i++)
            {
                string fn = Path.GetFileName(files[i]);
                if (!IsVerifactuBackupName(fn)) continue;
                try
                {
                    Directory.CreateDirectory(tmpVf);
                    CopySharedRetry(files[i], Path.Combine(tmpVf, fn));
                }
                catch { }
            }
        }

        /// <summary>
        /// Does nothing when a non-empty live verifactu.db exists. Otherwise it extracts accepted,
        /// non-empty entries found directly under a "verifactu" folder of the zip. An existing
        /// non-empty target is never overwritten, and each entry's errors are ignored.
        /// </summary>
        static void RestoreVerifactuFromZip(ZipArchive zip, string dataDir)
        {
            string vdir = Path.Combine(dataDir, "verifactu");
            string live = Path.Combine(vdir, "verifactu.db");
            if (File.Exists(live) && new FileInfo(live).Length > 0) return;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                if (e == null || e.Length <= 0) continue;
                string n = ZipEntryNorm(e.FullName);
                if (!string.Equals(ZipParent(n), "verifactu", StringComparison.OrdinalIgnoreCase)) continue;
                string fn = ZipFileName(n);
                if (!IsVerifactuBackupName(fn)) continue;
                try
                {
                    Directory.CreateDirectory(vdir);
                    string dst = Path.Combine(vdir, fn);
                    if (File.Exists(dst) && new FileInfo(dst).Length > 0) continue;
                    e.ExtractToFile(dst, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Records the restore source, local time, byte count and current product count as JSON,
        /// written with `WriteAtomic`; any failure is swallowed.
        /// </summary>
        void WriteRestoreMark(string from, long bytes)
        {
            try
            {
                int nProd = 0;
                try { nProd = _shopProdCount; } catch { }
                string j = "{\"from\":" + JsonQuote(from ?? "") + ",\"at\":"
                    + JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                    + ",\"bytes\":" + bytes.ToString(CultureInfo.InvariantCulture)
                    + ",\"products\":" + nProd.ToString(CultureInfo.InvariantCulture) + "}";
                WriteAtomic(RestoreMarkFile(), Encoding.UTF8.GetBytes(j));
            }
            catch { }
        }

        bool HasRestoreMark()
        {
            try { return File.Exists(RestoreMarkFile()); }
            catch { return false; }
        }

        /// <summary>
        /// Full paths of managed zips only, newest first; the .json backups are left out.
        /// </summary>
        List<string> ListBackupZips()
        {
            List<string> outp = new List<string>();
            List<FileInfo> list = ListManagedBackups(BackupDir());
            for (int i = 0; i < list.Count; i++)
                if (list[i].Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    outp.Add(list[i].FullName);
            return outp;
        }

        /// <summary>
        /// Extracts the shop.json entry to a uniquely named temp file, checks it, and passes it to
        /// `RestoreShopFromLocked`. A missing or invalid entry, or any exception, yields false. The
        /// temp file is removed in every case.
        /// </summary>
        bool RestoreShopFromZipLocked(string zipPath)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "torrelor-rec-"
                + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveEntry shopEntry = FindShopJsonEntry(zip);
                    if (shopEntry == null) return false;
                    shopEntry.ExtractToFile(tmp, true);
                }
                if (!ShopFileLooksOk(tmp)) return false;
                return RestoreShopFromLocked(tmp);
            }
            catch { return false; }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Under `_liveLock`, empties the live and recent product, stock, catalog and supplier
        /// lists. It then rebuilds the key indexes from the now-empty lists, saves live tickets,
        /// and resets the recent-sales cache. Outside the lock it resets the shop and sales stat
        /// markers to 0 and -1 and rewarms the product index on the thread pool.
        /// </summary>
        void DropProductMemoryAfterRestore()
        {
            lock (_liveLock)
            {
                _liveProducts.Clear();
                _liveStocks.Clear();
                _liveCatalog.Clear();
                _liveSuppliers.Clear();
                _recentProducts.Clear();
                _recentStocks.Clear();
                _recentCatalog.Clear();
                _recentSuppliers.Clear();
                try { LiveKeyRebuild(_liveProdKeys, _liveProducts); } catch { }
                try { LiveKeyRebuild(_liveStockKeys, _liveStocks); } catch { }
                try { SaveLiveTicketsLocked(); } catch { }
                _recentSalesFromDisk = false;
                _recentSalesCache = null;
                _recentSalesTicks = 0;
                _recentSalesBytes = -1;
            }
            InvalidateProdIndexAfterShopFile();
            _shopStatTicks = 0;
            _shopStatBytes = -1;
            _salesStatTicks = 0;
            _salesStatBytes = -1;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try { WarmProductIndex(); } catch { }
            });
        }

        static bool IsShopZipPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds `_backupGate` so an export never overlaps a daily build. It uses Optimal
        /// compression with Yun images included, and reports the written path and size as JSON.
        /// </summary>
        string ExportShopZipTo(string dest)
        {
            lock (_backupGate)
            {
                try { FlushLiveForBackup(); } catch { }
                BuildShopZip(dest, true, CompressionLevel.Optimal);
            }
            return "{\"ok\":true,\"file\":" + JsonQuote(dest)
                + ",\"bytes\":" + new FileInfo(dest).Length + "}";
        }

        /// <summary>
        /// Returns error JSON "empty" when there is no shop file, "cancelled" for an empty
        /// destination and "zip only" for a non-.zip path, checked in that order. It creates the
        /// parent folder, and any exception becomes error JSON carrying its message.
        /// </summary>
        public string ExportShopTo(string dest)
        {
            try
            {
                string src = ShopFile();
                if (!File.Exists(src)) return "{\"ok\":false,\"error\":\"empty\"}";
                if (string.IsNullOrEmpty(dest)) return "{\"ok\":false,\"error\":\"cancelled\"}";
                string full = Path.GetFullPath(dest);
                if (!IsShopZipPath(full))
                    return "{\"ok\":false,\"error\":\"zip only\"}";
                string parent = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                return ExportShopZipTo(full);
            }
            catch (Exception ex)
            {
                return "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}";
            }
        }

        /// <summary>
        /// Adds each file in `dir` that passes `ProductImages.SafeFileName` under `entryDir` with
        /// Fastest compression. A missing folder adds nothing, and a file that fails is skipped.
        /// </summary>
        static void AddJpegDirToZip(ZipArchive zip, string dir, string entryDir)
        {
            if (zip == null || string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch { return; }
            for (int i = 0; i < files.Length; i++)
            {
                string fn = Path.GetFileName(files[i]);
                if (!ProductImages.SafeFileName(fn)) continue;
                try { zip.CreateEntryFromFile(files[i], entryDir + "/" + fn, CompressionLevel.Fastest); }
                catch { }
            }
        }

        /// <summary>
        /// Writes the trimmed id as UTF-8 into the `ZipDeviceIdName` entry; an empty id adds no
        /// entry.
        /// </summary>
        static void AddDeviceIdToZip(ZipArchive zip, string id, CompressionLevel level)
        {
            id = (id ?? "").Trim();
            if (zip == null || id.Length == 0) return;
            ZipArchiveEntry e = zip.CreateEntry(ZipDeviceIdName, level);
            using (Stream s = e.Open())
            {
                byte[] b = Encoding.UTF8.GetBytes(id);
                s.Write(b, 0, b.Length);
            }
        }

        /// <summary>
        /// Looks for the device-id entry next to the shop.json entry first, then at the zip root;
        /// copies elsewhere are ignored, and among duplicates the last in entry order wins. It
        /// returns "" for an entry of 0 or over 512 bytes, a trimmed id empty or longer than 128,
        /// any character other than a letter, digit, '-', '_' or '.', or any error.
        /// </summary>
        static string ReadZipDeviceId(ZipArchive zip, ZipArchiveEntry shopEntry)
        {
            try
            {
                string shopParent = shopEntry != null
                    ? ZipParent(ZipEntryNorm(shopEntry.FullName)) : "";
                ZipArchiveEntry root = null, sibling = null;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string n = ZipEntryNorm(e.FullName);
                    if (!string.Equals(ZipFileName(n), ZipDeviceIdName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string dir = ZipParent(n);
                    if (dir.Length == 0) root = e;
                    else if (string.Equals(dir, shopParent, StringComparison.OrdinalIgnoreCase)) sibling = e;
                }
                ZipArchiveEntry pick = sibling ?? root;
                if (pick == null || pick.Length <= 0 || pick.Length > 512) return "";
                using (Stream s = pick.Open())
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                {
                    string id = (sr.ReadToEnd() ?? "").Trim();
                    if (id.Length == 0 || id.Length > 128) return "";
                    for (int i = 0; i < id.Length; i++)
                    {
                        char c = id[i];
                        if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.') return "";
                    }
                    return id;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Ignores an empty id or one equal to the current id. It writes a .tmp file and replaces
        /// or moves it into place, and only after that succeeds does it update `_deviceId` and log.
        /// File errors propagate to the caller.
        /// </summary>
        void AdoptZipDeviceId(string id)
        {
            if (string.IsNullOrEmpty(id) || string.Equals(id, _deviceId, StringComparison.Ordinal)) return;
            string path = Path.Combine(_dataDir, ZipDeviceIdName);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, id, Encoding.UTF8);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            _deviceId = id;
            try { BootLog.Mark("[restore] device-id <- zip " + id); } catch { }
        }

        /// <summary>
        /// Forwards to the two-argument overload with an empty second argument.
        /// </summary>
        string ImportShopFromZip(string src)
        {
            return ImportShopFromZip(src, "");
        }
    }
}
