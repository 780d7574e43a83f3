/*
 * Restores a shop from a backup zip and supplies the store-file half of building one.
 * ImportShopFromZip extracts shop.json to a temp folder and vets it with CheckRestoreShop. It then
 * compares device ids and, holding _backupGate, snapshots the current shop, swaps shop.json in
 * through ReplaceShopJsonFrom, and merges store modules, users and image folders from the same
 * archive. The merge helpers union JSON object rows by a key (uid, code, id, or ticket plus time),
 * keep local rows first, and rewrite a file only when a row was added. CopyStoreModules followed
 * by AddCopiedStoreToZip copies the live store files to a temp folder and then adds them under
 * "store/", with sales.json and invoices.json required.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Returns a JSON reply string rather than throwing for expected failures. devMode "zip" is
        /// the only value that lets a zip whose device id differs from the local one go ahead.
        /// </summary>
        private string ImportShopFromZip(string src, string devMode) {
            // A unique folder per call, so concurrent imports cannot share the extracted
            // shop.json; the outer finally deletes it on every return path.
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torrelor-imp-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(tmp);
            // InvalidDataException from opening or reading the archive becomes "bad zip"; any
            // other exception still propagates after the temp folder is removed.
            try {
                using (var zip = System.IO.Compression.ZipFile.OpenRead(src)) {
                    var shopEntry = FindShopJsonEntry(zip);
                    if (shopEntry == null) return "{\"ok\":false,\"error\":\"no shop.json\"}";
                    var full = System.IO.Path.Combine(tmp, "shop.json");
                    shopEntry.ExtractToFile(full, true);
                    // A non-null value is a finished reply, either a rejection or "kept"; null
                    // means the extracted file may replace the local shop.
                    var rejected = CheckRestoreShop(full);
                    if (rejected != null) return rejected;
                    var zipDid = ReadZipDeviceId(zip, shopEntry);
                    var localDid = _deviceId ?? "";
                    // Both ids must be non-empty to count as differing, so a zip id "A" with no
                    // local id gives differ = false and is adopted at the device-id step below.
                    var differ = zipDid.Length > 0 && localDid.Length > 0
                        && !string.Equals(zipDid, localDid, StringComparison.Ordinal);
                    // The reply carries both ids and the source path so the caller can ask again
                    // with devMode "zip".
                    if (differ && devMode != "zip") return "{\"ok\":false,\"error\":\"device_id_differs\","
                        + "\"zipDeviceId\":" + JsonQuote(zipDid) + ",\"localDeviceId\":" + JsonQuote(localDid)
                        + ",\"file\":" + JsonQuote(src) + "}";
                    var gotLock = false; string preBackupPath = null;
                    try {
                        // Enter with ref gotLock lets the finally release only a lock that was
                        // really taken; the gate stays held across the snapshot, the replace and
                        // every merge step.
                        System.Threading.Monitor.Enter(_backupGate, ref gotLock);
                        // Flush failures are swallowed so a snapshot is still attempted from
                        // whatever is on disk.
                        try { FlushLiveForBackup(); } catch { }
                        // A pre-restore snapshot is made only when a local shop.json exists; its
                        // name is BeforeRestorePrefix plus a local timestamp with seconds, so two
                        // imports in the same second produce the same path.
                        if (System.IO.File.Exists(ShopFile())) {
                            var bdir = BackupDir();
                            System.IO.Directory.CreateDirectory(bdir);
                            preBackupPath = System.IO.Path.Combine(bdir,
                                BeforeRestorePrefix + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
                            try {
                                MakeRoomForBackup(bdir, 0);
                                BuildShopZip(preBackupPath, false, System.IO.Compression.CompressionLevel.Fastest);
                            } catch (Exception pe) {
                                // A failed snapshot aborts before anything is replaced, leaving
                                // the local shop as it was.
                                return "{\"ok\":false,\"error\":" + JsonQuote("snapshot: " + pe.Message) + "}";
                            }
                        }
                        // From here on the local shop.json has been overwritten; later steps
                        // cannot undo it.
                        var replaced = ReplaceShopJsonFrom(full);
                        if (!ShopZipRestoredOk(replaced)) return replaced;
                        var adoptedDid = false;
                        // Reached with differ true only when devMode is "zip", so the zip id is
                        // taken when the local id is empty or the caller accepted the mismatch; an
                        // adopt failure leaves adoptedDid false and the reply without the deviceId
                        // fields.
                        if (zipDid.Length > 0 && (localDid.Length == 0 || differ)) {
                            try { AdoptZipDeviceId(zipDid); adoptedDid = true; } catch { }
                        }
                        // CodeStockBeforeImport and CodeStockAfterImport bracket the store-module
                        // import, with product memory dropped in between.
                        CodeStockBeforeImport(zip);
                        DropProductMemoryAfterRestore();
                        // Each remaining step has its own catch, so one failing step neither stops
                        // the rest nor turns the reply into an error.
                        try { ImportStoreModulesFromZip(zip); } catch { }
                        CodeStockAfterImport();
                        try { MergeZipUsers(zip); } catch { }
                        try { RestoreVerifactuFromZip(zip, _dataDir); } catch { }
                        try { CopyZipJpegFolder(zip, "images", ProductImages.Dir(_dataDir)); } catch { }
                        try { CopyZipJpegFolder(zip, "yun-img", YunImg.Dir(_dataDir)); } catch { }
                        // Resetting _shopSplitTried first makes EnsureShopSplit run again against
                        // the new shop.json.
                        try { _shopSplitTried = 0; EnsureShopSplit(); } catch { }
                        try { RefreshSalesCount(); } catch { }
                        long importedBytes = 0;
                        // Falls back to 0 bytes for the restore mark if the file cannot be read.
                        try { importedBytes = new System.IO.FileInfo(ShopFile()).Length; } catch { }
                        WriteRestoreMark(System.IO.Path.GetFileName(src), importedBytes);
                        try { PruneBackups(BackupDir(), 30); } catch { }
                        NotifyShopChanged();
                        // The extra fields are spliced in before the closing brace, e.g.
                        // {"ok":true,"bytes":120} becomes
                        // {"ok":true,"bytes":120,"deviceId":"X","deviceIdChanged":true}.
                        if (adoptedDid && replaced.EndsWith("}", StringComparison.Ordinal))
                            replaced = replaced.Substring(0, replaced.Length - 1) + ",\"deviceId\":" + JsonQuote(zipDid) + ",\"deviceIdChanged\":true}";
                        return replaced;
                    } finally { if (gotLock) System.Threading.Monitor.Exit(_backupGate); }
                }
            } catch (System.IO.InvalidDataException) { return "{\"ok\":false,\"error\":\"bad zip\"}"; }
            finally {
                try { System.IO.Directory.Delete(tmp, true); } catch { }
            }
        }

        /// <summary>
        /// Decides whether an extracted shop.json may replace the local one; null means yes. An
        /// unreadable incoming file gives "missing". A local file over 40000 bytes counts as big,
        /// and a big local shop refuses any incoming file under 3000 bytes. On refusal, a local
        /// file over 30 bytes is reported as kept with ok true; otherwise the reply is "bad shop".
        /// Example: local 50000 bytes, incoming 2000 bytes gives kept; no local file and an
        /// incoming file that fails ShopFileLooksOk gives "bad shop".
        /// </summary>
        private string CheckRestoreShop(string tmpShop) {
            long incoming = 0; try { incoming = new System.IO.FileInfo(tmpShop).Length; } catch { return "{\"ok\":false,\"error\":\"missing\"}"; }
            var shop = ShopFile();
            long cur = 0; bool exists = System.IO.File.Exists(shop);
            if (exists) { try { cur = new System.IO.FileInfo(shop).Length; } catch { } }
            var bigLocal = exists && cur > 40000;
            if (!ShopFileLooksOk(tmpShop) || (bigLocal && incoming < 3000)) return (bigLocal || (exists && cur > 30)) ? "{\"ok\":true,\"kept\":true}" : "{\"ok\":false,\"error\":\"bad shop\"}";
            return null;
        }

        /// <summary>
        /// Copies the new file to shop.json.tmp beside the destination, then uses File.Replace,
        /// which keeps the old file as shop.json.bak; on a first restore it moves the tmp file into
        /// place instead. Success is judged by size alone, e.g. incoming 5120 bytes and dest still
        /// the old 4800 after a failed swap gives the "replace" error.
        /// </summary>
        private string ReplaceShopJsonFrom(string full) {
            long incoming = new System.IO.FileInfo(full).Length;
            var gotLock = false;
            try {
                // Runs nested inside _backupGate when called from ImportShopFromZip, so that path
                // takes both locks in the order gate, then shop write.
                System.Threading.Monitor.Enter(_shopWriteLock, ref gotLock);
                var dest = ShopFile(); var tmp = dest + ".tmp";
                System.IO.File.Copy(full, tmp, true);
                try {
                    if (System.IO.File.Exists(dest)) {
                        System.IO.File.Replace(tmp, dest, dest + ".bak");
                    } else {
                        System.IO.File.Move(tmp, dest);
                    }
                } catch {
                    // Fallback for when Replace or Move throws: the tmp file is moved in only if
                    // no destination exists; otherwise the size check below reports the failure.
                    try {
                        if (!System.IO.File.Exists(dest) && System.IO.File.Exists(tmp))
                            System.IO.File.Move(tmp, dest);
                    } catch { }
                }
                long destBytes = 0;
                try {
                    if (System.IO.File.Exists(dest))
                        destBytes = new System.IO.FileInfo(dest).Length;
                } catch { }
                if (destBytes != incoming)
                    return "{\"ok\":false,\"error\":\"replace\"}";
                // Stamps the current time so the file counts as freshly written even though its
                // content came from an older backup.
                try { System.IO.File.SetLastWriteTimeUtc(dest, DateTime.UtcNow); } catch { }
                _shopSplitTried = 0;
            } finally {
                if (gotLock) System.Threading.Monitor.Exit(_shopWriteLock);
            }
            return "{\"ok\":true,\"bytes\":" + incoming + "}";
        }

        /// <summary>
        /// Copies each StoreZipNames file that passes SafeStoreName from StoreDir into tmpStore,
        /// skipping files that are missing or under 2 bytes. sales.json is copied under
        /// _salesFileLock so it is read while no other sales write holds that lock. A failed copy
        /// of sales.json or invoices.json throws, while a merely absent one is replaced by an
        /// empty-array stub. The temp folder therefore always ends up with both files, which
        /// AddCopiedStoreToZip requires.
        /// </summary>
        private void CopyStoreModules(string tmpStore) {
            if (string.IsNullOrEmpty(tmpStore)) return;
            System.IO.Directory.CreateDirectory(tmpStore);
            var src = StoreDir();
            string saleErr = null, invErr = null;
            bool saleCopied = false, invCopied = false;
            if (!string.IsNullOrEmpty(src) && System.IO.Directory.Exists(src)) {
                for (var i = 0; i < StoreZipNames.Length; i++) {
                    var name = StoreZipNames[i];
                    if (!SafeStoreName(name)) continue;
                    var from = System.IO.Path.Combine(src, name);
                    var to = System.IO.Path.Combine(tmpStore, name);
                    try {
                        if (!System.IO.File.Exists(from) || new System.IO.FileInfo(from).Length < 2) continue;
                        if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase)) {
                            lock (_salesFileLock) { CopySharedRetry(from, to); }
                        } else {
                            CopySharedRetry(from, to);
                        }
                        if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase))
                            saleCopied = true;
                        else if (name.Equals("invoices.json", StringComparison.OrdinalIgnoreCase))
                            invCopied = true;
                    } catch (Exception ex) {
                        if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase))
                            saleErr = ex.Message;
                        else if (name.Equals("invoices.json", StringComparison.OrdinalIgnoreCase))
                            invErr = ex.Message;
                    }
                }
            }
            if (!saleCopied) {
                if (saleErr != null) throw new System.IO.IOException("sales.json: " + saleErr);
                // UTF8Encoding(false) writes the stub without a byte-order mark.
                System.IO.File.WriteAllText(System.IO.Path.Combine(tmpStore, "sales.json"), "{\"sales\":[]}",
                    new System.Text.UTF8Encoding(false));
            }
            if (!invCopied) {
                if (invErr != null) throw new System.IO.IOException("invoices.json: " + invErr);
                System.IO.File.WriteAllText(System.IO.Path.Combine(tmpStore, "invoices.json"), "{\"invoices\":[]}",
                    new System.Text.UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Adds the files CopyStoreModules left in tmpStore under the "store/" prefix, which
        /// ImportStoreModulesFromZip recognizes on the way back in. Errors on other files are
        /// ignored, but an error on sales.json or invoices.json is rethrown, and the archive fails
        /// if either of those two was not written.
        /// </summary>
        private void AddCopiedStoreToZip(System.IO.Compression.ZipArchive zip, string tmpStore, System.IO.Compression.CompressionLevel level) {
            if (zip == null) throw new System.IO.IOException("zip");
            if (string.IsNullOrEmpty(tmpStore) || !System.IO.Directory.Exists(tmpStore)) throw new System.IO.IOException("store");
            bool wroteSales = false, wroteInv = false;
            for (var i = 0; i < StoreZipNames.Length; i++) {
                var name = StoreZipNames[i];
                if (!SafeStoreName(name)) continue;
                var path = System.IO.Path.Combine(tmpStore, name);
                if (!System.IO.File.Exists(path)) continue;
                try {
                    zip.CreateEntryFromFile(path, "store/" + name, level);
                    if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase))
                        wroteSales = true;
                    else if (name.Equals("invoices.json", StringComparison.OrdinalIgnoreCase))
                        wroteInv = true;
                } catch {
                    if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("invoices.json", StringComparison.OrdinalIgnoreCase))
                        throw;
                }
            }
            if (!wroteSales) throw new System.IO.IOException("sales.json");
            if (!wroteInv) throw new System.IO.IOException("invoices.json");
        }

        /// <summary>
        /// Accepts an entry only as store/&lt;name&gt; with "store" at the zip root, or as a
        /// StoreZipNames file at the root itself. For example, "store/sales.json" and a root
        /// "sales.json" (if listed) are taken, while "backup/store/sales.json" and
        /// "other/sales.json" are skipped. Per-entry failures are swallowed so one bad entry does
        /// not stop the others.
        /// </summary>
        private void ImportStoreModulesFromZip(System.IO.Compression.ZipArchive zip) {
            if (zip == null) return;
            System.IO.Directory.CreateDirectory(StoreDir());
            foreach (var entry in zip.Entries) {
                if (entry == null || entry.Length <= 0) continue;
                var norm = ZipEntryNorm(entry.FullName);
                if (string.IsNullOrEmpty(norm) || norm.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                var name = ZipFileName(norm);
                if (!SafeStoreName(name)) continue;
                var par = ZipParent(norm);
                var underStore = string.Equals(ZipFileName(par), "store", StringComparison.OrdinalIgnoreCase)
                    && ZipParent(par).Length == 0;
                if (!underStore) {
                    var listed = false;
                    for (var i = 0; i < StoreZipNames.Length; i++) {
                        if (string.Equals(StoreZipNames[i], name, StringComparison.OrdinalIgnoreCase)) { listed = true; break; }
                    }
                    if (!listed || par.Length != 0) continue;
                }
                var dest = System.IO.Path.Combine(StoreDir(), name);
                // Each entry is staged to its own temp file and read back as bytes; the finally
                // deletes it on every path, including the continue statements.
                var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torrelor-imp-store-" + Guid.NewGuid().ToString("N") + ".json");
                try {
                    entry.ExtractToFile(tmp, true);
                    var incoming = System.IO.File.ReadAllBytes(tmp);
                    // Entries under 2 bytes cannot hold a JSON object or array and are ignored.
                    if (incoming == null || incoming.Length < 2) continue;
                    // series.json is written raw, and the four ledger files are merged row by row.
                    // Every other file is overwritten whole unless the checks below keep the local
                    // copy.
                    if (name.Equals("series.json", StringComparison.OrdinalIgnoreCase)) {
                        WriteSeriesRaw(System.Text.Encoding.UTF8.GetString(incoming));
                        continue;
                    }
                    if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase)) {
                        MergeZipSalesFile(dest, incoming);
                        continue;
                    }
                    if (name.Equals("invoices.json", StringComparison.OrdinalIgnoreCase)) {
                        MergeZipInvoicesFile(dest, incoming);
                        continue;
                    }
                    if (name.Equals("vouchers.json", StringComparison.OrdinalIgnoreCase)) {
                        MergeZipArrayFile(dest, incoming, "vouchers");
                        continue;
                    }
                    if (name.Equals("purchases.json", StringComparison.OrdinalIgnoreCase)) {
                        MergeZipArrayFile(dest, incoming, "purchases");
                        continue;
                    }
                    if (System.IO.File.Exists(dest)) {
                        var existing = System.IO.File.ReadAllBytes(dest);
                        if (KeepExistingStore(name, incoming, existing)) continue;
                        string hKey = name.Equals("stocktake-history.json", StringComparison.OrdinalIgnoreCase) ? "hist"
                            : (name.Equals("promo-slips.json", StringComparison.OrdinalIgnoreCase) ? "slips" : null);
                        // For history and slip files, an incoming file with fewer objects is
                        // ignored, e.g. 3 incoming "hist" entries against 5 local keeps the local
                        // file.
                        if (hKey != null && ShopTicketSync.CountArrayObjects(incoming, hKey) < ShopTicketSync.CountArrayObjects(existing, hKey))
                            continue;
                    }
                    WriteAtomic(dest, incoming);
                } catch { }
                finally { try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { } }
            }
        }

        /// <summary>
        /// Keeps every local sale in its order and appends an incoming sale only when its
        /// ZipSaleKey is new, which also drops duplicates inside the incoming list. Nothing is
        /// written when the incoming list is empty or nothing new was added. A local file over 40
        /// bytes that yields no rows is left untouched rather than rebuilt from incoming rows
        /// alone.
        /// </summary>
        private void MergeZipSalesFile(string dest, byte[] incoming) {
            var inc = ShopTicketSync.ObjectsInArray(incoming, "sales");
            if (inc == null || inc.Count == 0) return;
            lock (_salesFileLock) {
                var cur = new List<string>();
                if (System.IO.File.Exists(dest)) {
                    var existing = System.IO.File.ReadAllBytes(dest);
                    cur = ShopTicketSync.ObjectsInArray(existing, "sales") ?? new List<string>();
                    if (cur.Count == 0 && existing.Length > 40) return;
                }
                var keys = new HashSet<string>(StringComparer.Ordinal);
                var sb = new System.Text.StringBuilder("{\"sales\":[");
                var wrote = 0;
                for (var i = 0; i < cur.Count; i++) {
                    keys.Add(ZipSaleKey(cur[i]));
                    if (wrote++ > 0) sb.Append(',');
                    sb.Append(cur[i]);
                }
                int added = 0;
                for (var i = 0; i < inc.Count; i++) {
                    if (!keys.Add(ZipSaleKey(inc[i]))) continue;
                    added++;
                    if (wrote++ > 0) sb.Append(',');
                    sb.Append(inc[i]);
                }
                sb.Append("]}");
                if (added == 0) return;
                WriteAtomic(dest, System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
            }
        }

        /// <summary>
        /// Merges the invoice store as a whole: rows are unioned and the official-number counters
        /// from both sides are combined. nextNum starts at the largest of 1, the local
        /// nextOfficialNum and the incoming one, e.g. local 12 and incoming 9 gives 12. It then
        /// goes by ref through ApplyInvoiceNumbersToCounters, so the merged rows can move it
        /// further.
        /// </summary>
        private void MergeZipInvoicesFile(string dest, byte[] incoming) {
            var incRows = ShopTicketSync.ObjectsInArray(incoming, "invoices") ?? new List<string>();
            var incRaw = System.Text.Encoding.UTF8.GetString(incoming);
            List<string> curRows = new List<string>();
            int nextNum = 1;
            var officialByDate = new Dictionary<string, int>(StringComparer.Ordinal);
            var officialByMonth = new Dictionary<string, int>(StringComparer.Ordinal);
            string curRaw = "";
            if (System.IO.File.Exists(dest)) {
                var existing = System.IO.File.ReadAllBytes(dest);
                curRaw = System.Text.Encoding.UTF8.GetString(existing);
                curRows = ShopTicketSync.ObjectsInArray(existing, "invoices") ?? new List<string>();
                // A local file that mentions invoice_number but yields no rows is left alone
                // instead of being overwritten.
                if (curRows.Count == 0 && curRaw.IndexOf("\"invoice_number\"", StringComparison.Ordinal) >= 0) return;
            }
            { int n; if (int.TryParse(ShopTicketSync.JsonBare(curRaw, "nextOfficialNum"), out n) && n > nextNum) nextNum = n; }
            { int n; if (int.TryParse(ShopTicketSync.JsonBare(incRaw, "nextOfficialNum"), out n) && n > nextNum) nextNum = n; }
            // Local maps are merged before incoming ones, for both the per-date and the per-month
            // counters.
            MergeOfficialByDate(officialByDate, ParseOfficialByDateJson(curRaw));
            MergeOfficialByDate(officialByDate, ParseOfficialByDateJson(incRaw));
            MergeOfficialByDate(officialByMonth, ParseOfficialByMonthJson(curRaw));
            MergeOfficialByDate(officialByMonth, ParseOfficialByMonthJson(incRaw));
            var merged = UnionInvoiceJsons(curRows, incRows);
            if (merged.Count == 0) return;
            ApplyInvoiceNumbersToCounters(merged, ref nextNum, officialByDate, officialByMonth);
            WriteAtomic(dest, BuildInvoicesStoreBytes(merged, nextNum, officialByDate, officialByMonth));
        }

        /// <summary>
        /// Generic row union for files holding one top-level array under key. When no local file
        /// exists, the incoming bytes are written unchanged, even with no rows. Otherwise local
        /// rows come first and incoming rows are appended if their ZipRowKey is new. Rows whose key
        /// is empty are always appended, because they cannot be matched.
        /// </summary>
        private void MergeZipArrayFile(string dest, byte[] incoming, string key) {
            var inc = ShopTicketSync.ObjectsInArray(incoming, key);
            if (!System.IO.File.Exists(dest)) {
                WriteAtomic(dest, incoming);
                return;
            }
            if (inc == null || inc.Count == 0) return;
            var existing = System.IO.File.ReadAllBytes(dest);
            var cur = ShopTicketSync.ObjectsInArray(existing, key) ?? new List<string>();
            if (cur.Count == 0 && existing.Length > 40) return;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var sb = new System.Text.StringBuilder("{\"").Append(key).Append("\":[");
            var wrote = 0;
            for (var i = 0; i < cur.Count; i++) {
                keys.Add(ZipRowKey(cur[i]));
                if (wrote++ > 0) sb.Append(',');
                sb.Append(cur[i]);
            }
            int added = 0;
            for (var i = 0; i < inc.Count; i++) {
                var k = ZipRowKey(inc[i]);
                if (k.Length > 0 && !keys.Add(k)) continue;
                added++;
                if (wrote++ > 0) sb.Append(',');
                sb.Append(inc[i]);
            }
            sb.Append("]}");
            if (added == 0) return;
            WriteAtomic(dest, System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Picks the first identifying field in the order uid, code, id, and tags it with a prefix
        /// so values from different fields never collide, e.g. uid "7" gives "u:7" while id 7 gives
        /// "i:7". id is tried as a bare value first, then as a quoted string; no field at all gives
        /// "".
        /// </summary>
        private static string ZipRowKey(string row) {
            var uid = ShopTicketSync.JsonStr(row, "uid");
            if (uid.Length > 0) return "u:" + uid;
            var code = ShopTicketSync.JsonStr(row, "code");
            if (code.Length > 0) return "c:" + code;
            var id = ShopTicketSync.JsonBare(row, "id");
            if (id.Length == 0) id = ShopTicketSync.JsonStr(row, "id");
            return id.Length > 0 ? "i:" + id : "";
        }

        /// <summary>
        /// Only a users.json at the zip root is considered. With no usable local file the incoming
        /// bytes are written as they are. Otherwise an incoming user is added only if the username
        /// is non-empty, not already local, and not among the keys of the local deletedUsers
        /// object. The file is rebuilt with the local lastUser and the local tombstones; the
        /// incoming file's tombstones play no part.
        /// </summary>
        private void MergeZipUsers(System.IO.Compression.ZipArchive zip) {
            System.IO.Compression.ZipArchiveEntry ue = null;
            foreach (var e in zip.Entries) {
                if (e == null || e.Length <= 0) continue;
                if (string.Equals(ZipEntryNorm(e.FullName), "users.json", StringComparison.OrdinalIgnoreCase)) { ue = e; break; }
            }
            if (ue == null) return;
            byte[] incoming;
            using (var s = ue.Open())
            using (var ms = new System.IO.MemoryStream()) { s.CopyTo(ms); incoming = ms.ToArray(); }
            var incList = ShopTicketSync.ObjectsInArray(incoming, "users");
            if (incList == null || incList.Count == 0) return;
            var dest = UsersFile();
            if (!System.IO.File.Exists(dest) || new System.IO.FileInfo(dest).Length < 2) {
                WriteAtomic(dest, incoming);
                return;
            }
            var existing = System.IO.File.ReadAllBytes(dest);
            var curRaw = System.Text.Encoding.UTF8.GetString(existing);
            var curList = ShopTicketSync.ObjectsInArray(existing, "users") ?? new List<string>();
            // A local file that mentions username but yields no rows is left alone rather than
            // rebuilt from incoming users.
            if (curList.Count == 0 && curRaw.IndexOf("\"username\"", StringComparison.Ordinal) >= 0) return;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < curList.Count; i++) keys.Add(ShopTicketSync.JsonStr(curList[i], "username"));
            var tomb = new HashSet<string>(StringComparer.Ordinal);
            byte[] tb = null;
            try { tb = ShopTicketSync.CopyValueRaw(existing, "deletedUsers"); } catch { tb = null; }
            // Any tombstone value that is not a JSON object is treated as an empty object, so the
            // rebuilt file always carries an object there.
            string tombObj = (tb != null && tb.Length >= 2) ? System.Text.Encoding.UTF8.GetString(tb).Trim() : "{}";
            if (tombObj.Length < 2 || tombObj[0] != '{') tombObj = "{}";
            ReadJsonObjectKeys(tombObj, tomb);
            var add = new List<string>();
            for (var i = 0; i < incList.Count; i++) {
                var un = ShopTicketSync.JsonStr(incList[i], "username");
                if (un.Length == 0 || keys.Contains(un) || tomb.Contains(un)) continue;
                keys.Add(un);
                add.Add(incList[i]);
            }
            if (add.Count == 0) return;
            var sb = new System.Text.StringBuilder("{\"ok\":true,\"users\":[");
            int n = 0;
            for (var i = 0; i < curList.Count; i++) { if (n++ > 0) sb.Append(','); sb.Append(curList[i]); }
            for (var i = 0; i < add.Count; i++) { if (n++ > 0) sb.Append(','); sb.Append(add[i]); }
            sb.Append("],\"lastUser\":").Append(JsonQuote(ShopTicketSync.JsonStr(TopLevelOnly(curRaw), "lastUser")));
            sb.Append(",\"deletedUsers\":").Append(tombObj).Append('}');
            WriteAtomic(dest, System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Cuts the text at the last "lastUser" key and prepends "{", so a field of that name
        /// inside an earlier user row is not the one read; returns "" when the key is absent.
        /// </summary>
        private static string TopLevelOnly(string usersJson) {
            var at = usersJson.LastIndexOf("\"lastUser\"", StringComparison.Ordinal);
            return at >= 0 ? "{" + usersJson.Substring(at) : "";
        }

        private static void ReadJsonObjectKeys(string obj, HashSet<string> keys) {
            if (string.IsNullOrEmpty(obj)) return;
            int depth = 0;
            for (int i = 0; i < obj.Length; i++) {
                char c = obj[i];
                if (c == '{' || c == '[') { depth++; continue; }
                if (c == '}' || c == ']') { depth--; continue; }
                if (c != '"') continue;
                var sb = new System.Text.StringBuilder();
                int j = i + 1;
                for (; j < obj.Length; j++) {
                    char d = obj[j];
                    if (d == '\\' && j + 1 < obj.Length) { sb.Append(obj[++j]); continue; }
                    if (d == '"') break;
                    sb.Append(d);
                }
                int k = j + 1;
                while (k < obj.Length && obj[k] <= ' ') k++;
                if (depth == 1 && k < obj.Length && obj[k] == ':') keys.Add(sb.ToString());
                i = j;
            }
        }

        /// <summary>
        /// Identifies a sale by uid, otherwise by ticket_number and created_at joined with '|'.
        /// Sales lacking all three share the key "t:|", so only the first of them survives a merge.
        /// </summary>
        private static string ZipSaleKey(string sale) {
            var uid = ShopTicketSync.JsonStr(sale, "uid");
            if (uid.Length > 0) return "u:" + uid;
            return "t:" + ShopTicketSync.JsonStr(sale, "ticket_number") + "|" + ShopTicketSync.JsonStr(sale, "created_at");
        }

        /// <summary>本机保留旧档（kept）时并没有真写进文件，不能当成恢复成功。</summary>
        private static bool ShopZipRestoredOk(string result) {
            if (string.IsNullOrEmpty(result)) return false;
            // Checked before "ok":true, because a kept reply contains both.
            if (result.IndexOf("\"kept\":true", StringComparison.Ordinal) >= 0) return false;
            return result.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// 拖入备份 zip 时，连同它带着的照片/云限货图一起还原。
        /// </summary>
        private static void CopyZipJpegFolder(System.IO.Compression.ZipArchive zip, string folder, string destDir) {
            // Extracts matching JPEG entries flat into destDir by file name only, overwriting
            // existing files. The resolved path must stay under the destination root, which is
            // given a trailing backslash so a sibling folder whose name shares the prefix does not
            // match. Single extract failures are ignored.
            if (zip == null || string.IsNullOrEmpty(destDir)) return;
            System.IO.Directory.CreateDirectory(destDir);
            var rootFull = System.IO.Path.GetFullPath(destDir);
            if (!rootFull.EndsWith("\\")) rootFull += "\\";
            foreach (var entry in zip.Entries) {
                if (entry == null || entry.Length <= 0) continue;
                var norm = ZipEntryNorm(entry.FullName);
                if (!IsShopZipJpegEntry(norm, folder)) continue;
                var name = ZipFileName(norm);
                if (!ProductImages.SafeFileName(name)) continue;
                var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(destDir, name));
                if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
                try { entry.ExtractToFile(full, true); } catch { }
            }
        }

        /// <summary>
        /// A shop.json at the zip root wins at once; otherwise the first one found one folder deep,
        /// in entry order, is used. Example: entries "x/shop.json" then "shop.json" return
        /// "shop.json"; only "x/shop.json" and "y/shop.json" returns the "x" one.
        /// </summary>
        private static System.IO.Compression.ZipArchiveEntry FindShopJsonEntry(System.IO.Compression.ZipArchive zip) {
            System.IO.Compression.ZipArchiveEntry nested = null;
            foreach (var e in zip.Entries) {
                if (e == null || e.Length <= 0) continue;
                var norm = ZipEntryNorm(e.FullName);
                if (!IsShopJsonEntry(norm)) continue;
                if (ZipParent(norm).Length == 0) return e;
                if (nested == null) nested = e;
            }
            return nested;
        }

        /// <summary>
        /// Accepts "shop.json" or "folder/shop.json" and nothing deeper, and refuses any path
        /// containing "..".
        /// </summary>
        private static bool IsShopJsonEntry(string norm) {
            if (string.IsNullOrEmpty(norm)) return false;
            if (norm.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            if (!string.Equals(ZipFileName(norm), "shop.json", StringComparison.OrdinalIgnoreCase)) return false;
            var par = ZipParent(norm);
            if (par.Length == 0) return true;
            if (par.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            return ZipParent(par).Length == 0;
        }

        /// <summary>
        /// Matches folder/name or top/folder/name, e.g. "images/a.jpg" or "backup/images/a.jpg",
        /// but not "a/b/images/a.jpg"; the file name must also pass ProductImages.SafeFileName.
        /// </summary>
        private static bool IsShopZipJpegEntry(string norm, string folder) {
            if (string.IsNullOrEmpty(norm) || string.IsNullOrEmpty(folder)) return false;
            if (norm.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            var name = ZipFileName(norm);
            if (!ProductImages.SafeFileName(name)) return false;
            var par = ZipParent(norm);
            if (!string.Equals(ZipFileName(par), folder, StringComparison.OrdinalIgnoreCase)) return false;
            var gpar = ZipParent(par);
            if (gpar.Length == 0) return true;
            if (gpar.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            return ZipParent(gpar).Length == 0;
        }

        /// <summary>
        /// Converts backslashes to slashes, then strips repeated leading "./" and leading slashes,
        /// e.g. ".\\a\\b" becomes "a/b".
        /// </summary>
        private static string ZipEntryNorm(string full) {
            if (string.IsNullOrEmpty(full)) return "";
            var n = full.Replace('\\', '/');
            while (n.StartsWith("./", StringComparison.Ordinal)) n = n.Substring(2);
            return n.TrimStart('/');
        }

        /// <summary>
        /// Text before the last slash: "a/b/c" gives "a/b", while "a" or "/a" gives "".
        /// </summary>
        private static string ZipParent(string norm) {
            if (string.IsNullOrEmpty(norm)) return "";
            var i = norm.LastIndexOf('/');
            if (i <= 0) return "";
            return norm.Substring(0, i);
        }

        /// <summary>
        /// Text after the last slash; a name ending in a slash, as directory entries do, gives "".
        /// </summary>
        private static string ZipFileName(string norm) {
            if (string.IsNullOrEmpty(norm)) return "";
            var i = norm.LastIndexOf('/');
            if (i < 0) return norm;
            if (i == norm.Length - 1) return "";
            return norm.Substring(i + 1);
        }

        /// <summary>去掉协议和末尾斜杠后，通过校验的主控地址才记下并写入 sync-host.txt。</summary>
        public void SetMasterHost(string host) {
            host = (host ?? "").Trim();
            host = host.Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
            if (!AcceptMasterHost(host)) return;
            SetMasterHostRaw(host);
        }

        /// <summary>
        /// Memory is updated before the file write, and a failed write is ignored, so the running
        /// value can differ from sync-host.txt until the next successful save.
        /// </summary>
        private void SetMasterHostRaw(string host) {
            host = (host ?? "").Trim();
            _masterHost = host;
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(_dataDir, "sync-host.txt"), _masterHost, System.Text.Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Leaves _masterHost unchanged when the file is missing or cannot be read.
        /// </summary>
        private void LoadMasterHost() {
            try {
                var f = System.IO.Path.Combine(_dataDir, "sync-host.txt");
                if (!System.IO.File.Exists(f)) return;
                _masterHost = System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8).Trim();
            } catch { }
        }
    }
}
