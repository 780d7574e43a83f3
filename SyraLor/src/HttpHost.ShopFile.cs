/*
 * Guards the main shop JSON file on disk. Candidate bytes are checked cheaply by looking only at
 * the head and tail. A damaged file can be restored from sibling or dated backups. Writes are
 * refused when they would shrink sales, invoices, customers, suppliers, barcodes or the access
 * code. Module arrays are moved out of the main file into per-module store files. WriteShopRaw is
 * the write path: under _shopWriteLock it recovers and splits first, merges incoming data with
 * disk, runs the protection checks, patches stock from the product index and writes atomically.
 * Cached counters are keyed by last-write ticks and length, so a file is rescanned only when it
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyraLor {
public sealed partial class HttpHost {
    /// <summary>
    /// Order matters: sibling .bak, then .tmp, then dated snapshots newest first, then the
    /// pre-restore copy. Paths are not checked for existence here. Directory errors are swallowed,
    /// so the list always holds at least the two sibling paths.
    /// </summary>
    private List<string> ListShopRecoveryCandidates() {
        List<string> list = new List<string>();
        string main = ShopFile();
        list.Add(main + ".bak");
        list.Add(main + ".tmp");
        // Новейший дневной снимок (.bak сам — дневной; backup/shop-YYYY-MM-DD.json тоже резерв)
        try {
            string bdir = BackupDir();
            if (Directory.Exists(bdir)) {
                // The fixed-width date in the name makes an ordinal sort chronological, so walking
                // the array backwards adds the newest snapshot first.
                string[] daily = Directory.GetFiles(bdir, "shop-????-??-??.json");
                Array.Sort(daily, StringComparer.OrdinalIgnoreCase);
                for (int i = daily.Length - 1; i >= 0; i--)
                    list.Add(daily[i]);
                string before = Path.Combine(bdir, "shop-before-restore.json");
                // This path is added even when the file is absent, so callers must test
                // File.Exists on every entry.
                list.Add(before);
            }
        } catch { }
        return list;
    }

    /// <summary>
    /// Validates the source bytes before touching anything. The current file is then moved aside to
    /// .bad, replacing any older .bad. The data is written atomically and re-checked on disk. The
    /// result is true only if the new file passes the head and tail check.
    /// </summary>
    private bool RestoreShopFromLocked(string src) {
        if (string.IsNullOrEmpty(src) || !File.Exists(src)) return false;
        byte[] data;
        try { data = File.ReadAllBytes(src); } catch { return false; }
        if (!ShopBytesLookOk(data)) return false;
        string dest = ShopFile();
        if (File.Exists(dest)) {
            try {
                string bad = dest + ".bad";
                if (File.Exists(bad)) { try { File.Delete(bad); } catch { } }
                File.Move(dest, bad);
            } catch { }
            // If the move failed, the current file is still in place. Returning false leaves it
            // untouched rather than overwriting it with no .bad copy kept.
            if (File.Exists(dest)) return false;
        }
        WriteAtomic(dest, data);
        return ShopFileLooksOk(dest);
    }

    /// <summary>
    /// True as soon as any recovery candidate exists with more than 30 bytes. WriteShopRaw uses
    /// this to refuse creating a fresh main file while a non-trivial backup is still available to
    /// restore.
    /// </summary>
    private bool ShopBackupHasWeight() {
        try {
            List<string> cand = ListShopRecoveryCandidates();
            for (int i = 0; i < cand.Count; i++) {
                if (File.Exists(cand[i]) && new FileInfo(cand[i]).Length > 30)
                    return true;
            }
        } catch { }
        return false;
    }

    /// <summary>Дешёвая проверка без чтения 40 MB; только голова+хвост.</summary>
    private static bool ShopFileLooksOk(string path) {
        // Reads at most 4096 head bytes and 256 tail bytes. The ReadWrite and Delete share flags
        // let the check run while another handle is writing or deleting the file.
        try {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            FileInfo fi = new FileInfo(path);
            if (fi.Length < 30) return false;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // For a 100-byte file the head is all 100 bytes and the tail seek goes to offset
                // 0, so small files are read whole twice.
                int hn = (int)Math.Min(4096L, fi.Length);
                byte[] head = new byte[hn];
                // Read may return fewer bytes than asked, so the actual count hr is passed on, not
                // the buffer size.
                int hr = fs.Read(head, 0, hn);
                if (!ShopHeadLooksOk(head, hr)) return false;
                int tn = (int)Math.Min(256L, fi.Length);
                byte[] tail = new byte[tn];
                fs.Seek(fi.Length - tn, SeekOrigin.Begin);
                int tr = fs.Read(tail, 0, tn);
                return ShopTailLooksOk(tail, tr);
            }
        } catch { return false; }
    }

    /// <summary>
    /// In-memory twin of ShopFileLooksOk with the same 4096-byte head window and 256-byte tail
    /// window.
    /// </summary>
    private static bool ShopBytesLookOk(byte[] data) {
        if (data == null || data.Length < 30) return false;
        if (!ShopHeadLooksOk(data, Math.Min(4096, data.Length))) return false;
        // For 1000 bytes start is 744 and n is 256; for 40 bytes start is 0 and n is 40.
        int start = data.Length - Math.Min(256, data.Length);
        int n = data.Length - start;
        byte[] tail = new byte[n];
        Buffer.BlockCopy(data, start, tail, 0, n);
        return ShopTailLooksOk(tail, n);
    }

    /// <summary>
    /// A window shorter than 30 bytes fails. The check skips a UTF-8 BOM and any bytes up to 32
    /// (space and control characters), then requires '{'. At least one quoted "products", "sales"
    /// or "settings" token must appear anywhere in the window, not necessarily as a key.
    /// </summary>
    private static bool ShopHeadLooksOk(byte[] head, int n) {
        if (head == null || n < 30) return false;
        int i = 0;
        if (n >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) i = 3;
        while (i < n && head[i] <= 32) i++;
        if (i >= n || head[i] != (byte)'{') return false;
        return CountAsciiRange(head, n, "\"products\"") > 0
            || CountAsciiRange(head, n, "\"sales\"") > 0
            || CountAsciiRange(head, n, "\"settings\"") > 0;
    }

    /// <summary>
    /// Walks back over bytes up to 32 and requires the last remaining byte to be '}', so a write
    /// truncated before the closing brace fails.
    /// </summary>
    private static bool ShopTailLooksOk(byte[] tail, int n) {
        if (tail == null || n <= 0) return false;
        int i = n - 1;
        while (i >= 0 && tail[i] <= 32) i--;
        return i >= 0 && tail[i] == (byte)'}';
    }

    /// <summary>
    /// Counts non-overlapping matches within the first len bytes; after a hit the index jumps past
    /// the token. For example, "aa" is counted twice in "aaaa", not three times. len is clamped to
    /// the array so the inner loop cannot overrun.
    /// </summary>
    private static int CountAsciiRange(byte[] data, int len, string token) {
        if (data == null || token == null || token.Length == 0) return 0;
        if (len > data.Length) len = data.Length;
        byte[] t = Encoding.ASCII.GetBytes(token);
        int cnt = 0;
        // When len is shorter than the token, max is negative, the loop never runs and the result
        // is 0.
        int max = len - t.Length;
        for (int i = 0; i <= max; i++) {
            bool ok = true;
            for (int j = 0; j < t.Length; j++)
                if (data[i + j] != t[j]) { ok = false; break; }
            if (ok) {
                cnt++;
                i += t.Length - 1;
            }
        }
        return cnt;
    }

    /// <summary>
    /// Walks each product object in the shop bytes and looks it up in the in-memory product index.
    /// Where the stored stock differs, it queues a small patch row carrying id, barcode, stock,
    /// stockShop and stockWarehouse, and applies all rows in one batch. The input array is returned
    /// unchanged when the index is not ready, nothing differs, anything throws or the batch result
    /// is under 30 bytes.
    /// </summary>
    private byte[] ShopBytesWithIndexStock(byte[] shop) {
        if (shop == null || shop.Length < 30 || !_prodIdxReady) return shop;
        List<string> rows = new List<string>();
        try {
            byte[] snap = shop;
            // The callback's e is an inclusive end offset, hence the length e - s + 1.
            ShopTicketSync.ForEachProduct(snap, delegate (int s, int e) {
                if (e <= s) return;
                string wire;
                try { wire = Encoding.UTF8.GetString(snap, s, e - s + 1); } catch { return; }
                if (ProdLiteIsDeleted(wire)) return;
                string barcode = ShopTicketSync.JsonStr(wire, "barcode");
                string fileId = ShopTicketSync.JsonBare(wire, "id");
                // The id is tried as a bare JSON value first, then as a quoted string. An id of
                // "0" is treated as no id.
                if (fileId.Length == 0) fileId = ShopTicketSync.JsonStr(wire, "id");
                if (fileId == "0") fileId = "";
                if (barcode.Length == 0 && fileId.Length == 0) return;
                double inv, wh; long pid; string idxBarcode;
                // The index values are copied out under _prodIdxLock so the JSON work below runs
                // without holding the lock.
                lock (_prodIdxLock) {
                    ProdLite li = FindProdLiteLocked(barcode, fileId);
                    // If the entry found carries a different barcode, it is kept only when its
                    // ShortCode equals the file's barcode. Otherwise it is dropped, so one
                    // product's stock is never written onto another.
                    if (li != null && barcode.Length > 0 && li.Barcode.Length > 0
                        && !string.Equals(li.Barcode, barcode, StringComparison.OrdinalIgnoreCase)) {
                        if (!string.Equals(li.ShortCode ?? "", barcode, StringComparison.OrdinalIgnoreCase))
                            li = null;
                    }
                    if (li == null) return;
                    inv = li.StockShop; wh = li.StockWh;
                    pid = li.Id; idxBarcode = li.Barcode ?? "";
                }
                // Stock values are compared as text, so a match depends on NumInv and the file
                // using the same number formatting.
                string invS = NumInv(inv), whS = NumInv(wh);
                string hasShop = JsonNumber(wire, "stockShop");
                string hasStock = JsonNumber(wire, "stock");
                string hasWh = JsonNumber(wire, "stockWarehouse");
                // Если снимок уже совпадает — не трогаем (без лишнего JSON-патча).
                if (hasShop == invS && (hasStock.Length == 0 || hasStock == invS)
                    && (hasWh.Length == 0 || hasWh == whS)) return;
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"id\":");
                // Prefers the file's own id text, appended unquoted as found, and falls back to
                // the index Id.
                if (fileId.Length > 0) sb.Append(fileId); else sb.Append(pid);
                sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(barcode.Length > 0 ? barcode : idxBarcode));
                sb.Append(",\"stock\":").Append(invS);
                sb.Append(",\"stockShop\":").Append(invS);
                sb.Append(",\"stockWarehouse\":").Append(whS);
                sb.Append('}');
                rows.Add(sb.ToString());
            });
        } catch { return shop; }
        if (rows.Count == 0) return shop;
        try { MergeLog("page-shop stock from index rows=" + rows.Count); } catch { }
        byte[] n;
        try { n = ShopTicketSync.ApplyStocksBatch(shop, rows); } catch { return shop; }
        if (n == null || n.Length < 30) return shop;
        return n;
    }

    /// <summary>
    /// Entry point for saving the whole shop JSON. Input shorter than 30 characters is ignored with
    /// no signal to the caller.
    /// </summary>
    public void WriteShopRaw(string json) {
        if (string.IsNullOrEmpty(json) || json.Length < 30) return;
        EnsureShopRecovered();
        lock (_shopWriteLock) {
            // EnsureShopSplit takes _shopWriteLock again. Monitor locks are reentrant, so this
            // nested lock on the same thread does not block.
            EnsureShopSplit();
            string file = ShopFile();
            byte[] data = ShopTicketSync.UnwrapShopEnvelope(Encoding.UTF8.GetBytes(json));
            // Routing module arrays out of the incoming data is best effort; a failure does not
            // stop the product write.
            try { RouteIncomingModulesLocked(data); } catch { }
            data = ShopTicketSync.KeepProductCore(data);
            if (File.Exists(file)) {
                try {
                    byte[] disk = File.ReadAllBytes(file);
                    data = ShopTicketSync.MergeIncomingWithDisk(data, disk);
                    // KeepProductCore is applied again because the merge with disk can bring back
                    // members it had removed.
                    data = ShopTicketSync.KeepProductCore(data);
                    long dl = disk.Length;
                    // Size-cliff guard: if disk is over 40000 bytes and the merged result is under
                    // 3000, the write is dropped silently. A 2 MB disk file against a 2 KB result
                    // is rejected.
                    if (dl > 40000 && data.Length < 3000) return;
                    if (ShopTicketSync.IncomingProductsTooThin(data, disk)) return;
                    if (ShopProtectError(data, disk) != null) return;
                } catch { return; }
            } else if (ShopBackupHasWeight()) {
                return;
            }
            // Stock is patched only after the protection checks, so those checks compared the
            // unpatched data.
            data = ShopBytesWithIndexStock(data);
            WriteAtomic(file, data);
            try {
                DateTime wt = File.GetLastWriteTimeUtc(file);
                ScanShopStats(data, wt.Ticks, data.Length);
            } catch { _shopStatBytes = data.Length; }
            try { PruneLiveContained(data); } catch { }
            // A local copy is captured so the queued push sends exactly these bytes. The push runs
            // on the thread pool after the lock is released.
            byte[] snapshot = data;
            if (HubKind() == "slave") ThreadPool.QueueUserWorkItem(delegate {
                try { PushRecentToMaster(snapshot); } catch { }
            });
        }
        // Runs outside _shopWriteLock.
        RefreshProdLitesFromLive();
    }

    /// <summary>
    /// Skips the read when ticks and size are unchanged. A file over 2,000,000 bytes is only marked
    /// as seen, without being scanned, so its counts and remembered values are not refreshed. A
    /// failed read is also marked as seen and is not retried until the file changes.
    /// </summary>
    private void RefreshShopStats(string file, long ticks, long bytes) {
        if (ticks == _shopStatTicks && bytes == _shopStatBytes) return;
        if (bytes > 2000000L) {
            _shopStatTicks = ticks; _shopStatBytes = bytes;
            return;
        }
        try {
            byte[] data = File.ReadAllBytes(file);
            ScanShopStats(data, ticks, bytes);
        } catch { _shopStatTicks = ticks; _shopStatBytes = bytes; }
    }

    private void RefreshSalesCount() {
        try {
            string file = SalesFile();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) {
                // When the sales file is absent, counters are zeroed only if _salesStatBytes is
                // negative; otherwise the last count is kept.
                if (_salesStatBytes < 0) { _shopSalesCount = 0; _salesStatTicks = 0; _salesStatBytes = 0; }
                return;
            }
            FileInfo fi = new FileInfo(file);
            if (_salesStatBytes == fi.Length && _salesStatTicks == fi.LastWriteTimeUtc.Ticks) return;
            int c = 0;
            if (fi.Length >= 2L) {
                byte[] data = File.ReadAllBytes(file);
                // Distinct sales are counted first. If none are found, the raw count of
                // "ticket_number" keys is used instead.
                c = ShopTicketSync.CountDistinctSales(data, "sales");
                if (c == 0) c = CountAscii(data, "\"ticket_number\"");
            }
            // The cached count only grows: a file rewritten with fewer sales keeps the earlier,
            // higher figure.
            if (c > _shopSalesCount) _shopSalesCount = c;
            _salesStatTicks = fi.LastWriteTimeUtc.Ticks;
            _salesStatBytes = fi.Length;
        } catch { }
    }

    private void ScanShopStats(byte[] data, long ticks, long bytes) {
        ScanShopStats(data, ticks, bytes, false);
    }

    /// <summary>
    /// Products are counted by "barcode" occurrences only while the index is not ready and the
    /// caller has not supplied the count. Both the shop stat keys and the index keys are set to the
    /// same ticks and bytes.
    /// </summary>
    private void ScanShopStats(byte[] data, long ticks, long bytes, bool countKnown) {
        if (data == null) return;
        if (!_prodIdxReady && !countKnown)
            _shopProdCount = CountAscii(data, "\"barcode\"");
        _shopStatTicks = ticks; _shopStatBytes = bytes;
        lock (_prodIdxLock) {
            _prodIdxTicks = ticks;
            _prodIdxBytes = bytes;
        }
        RememberNextIdFrom(data);
        RememberAccessFrom(data);
        RememberRecentSales(data, ticks, bytes);
    }

    /// <summary>
    /// Same matching as CountAsciiRange but over the whole array.
    /// </summary>
    private static int CountAscii(byte[] data, string token) {
        if (data == null || token == null || token.Length == 0) return 0;
        byte[] t = Encoding.ASCII.GetBytes(token);
        int cnt = 0, max = data.Length - t.Length;
        for (int i = 0; i <= max; i++) {
            bool ok = true;
            for (int j = 0; j < t.Length; j++)
                if (data[i + j] != t[j]) { ok = false; break; }
            if (ok) { cnt++; i += t.Length - 1; }
        }
        return cnt;
    }

    /// <summary>Почему новый shop.json опасен. null = можно писать.</summary>
    private static string ShopProtectError(byte[] incoming, byte[] disk) {
        // Checks run in order and the first failure wins. Fewer sales or invoices gives
        // keep_sales. Customers or suppliers dropping to zero or below half gives keep_products,
        // as does losing more than half of over 40 barcodes or losing a non-empty accessCode. A
        // null on either side allows the write.
        if (incoming == null || disk == null) return null;
        int ds = ShopTicketSync.CountArrayObjects(disk, "sales");
        int inS = ShopTicketSync.CountArrayObjects(incoming, "sales");
        if (ds > inS) return "keep_sales";
        int di = ShopTicketSync.CountArrayObjects(disk, "invoices");
        int ii = ShopTicketSync.CountArrayObjects(incoming, "invoices");
        if (di > ii) return "keep_sales";
        int dcu = ShopTicketSync.CountArrayObjects(disk, "customers");
        int icu = ShopTicketSync.CountArrayObjects(incoming, "customers");
        // With 100 customers on disk, 49 incoming fails (98 < 100) while 50 passes (100 is not
        // below 100).
        if (dcu > 0) {
            if (icu == 0 || icu * 2 < dcu) return "keep_products";
        }
        int dsu = ShopTicketSync.CountArrayObjects(disk, "suppliers");
        int isu = ShopTicketSync.CountArrayObjects(incoming, "suppliers");
        if (dsu > 0) {
            if (isu == 0 || isu * 2 < dsu) return "keep_products";
        }
        int dbc = CountAscii(disk, "\"barcode\"");
        int ibc = CountAscii(incoming, "\"barcode\"");
        // Disk counts of 40 or fewer skip this check. With 41, dbc / 2 is 20 by integer division,
        // so 19 incoming fails and 20 passes.
        if (dbc > 40) {
            if (ibc == 0 || ibc < dbc / 2) return "keep_products";
        }
        if (ShopTicketSync.HasNonEmptyQuoted(disk, "accessCode") && !ShopTicketSync.HasNonEmptyQuoted(incoming, "accessCode"))
            return "keep_products";
        return null;
    }

    /// <summary>
    /// Rewrites the file only when unwrapping returns a different array. That array must survive
    /// the size cliff, the head and tail check and the products check. Getting the same reference
    /// back means there was no envelope.
    /// </summary>
    private void UnwrapShopEnvelopeLocked() {
        string file = ShopFile();
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
        byte[] data;
        try { data = File.ReadAllBytes(file); } catch { return; }
        if (data == null || data.Length < 30) return;
        byte[] unwrapped = ShopTicketSync.UnwrapShopEnvelope(data);
        if (unwrapped == null || ReferenceEquals(unwrapped, data)) return;
        if (unwrapped.Length < 30) return;
        if (data.Length > 40000 && unwrapped.Length < 3000) return;
        if (!ShopBytesLookOk(unwrapped)) return;
        if (!ShopTicketSync.HasShopProducts(unwrapped)) return;
        WriteAtomic(file, unwrapped);
        try {
            DateTime wt = File.GetLastWriteTimeUtc(file);
            ScanShopStats(unwrapped, wt.Ticks, unwrapped.Length);
        } catch { }
    }

    /// <summary>
    /// All per-module store files live in the "store" folder under _dataDir.
    /// </summary>
    private string StoreDir() { return Path.Combine(_dataDir, "store"); }
    private string SplitDoneFile() { return Path.Combine(StoreDir(), "split-done.txt"); }
    private string SalesFile() { return Path.Combine(StoreDir(), "sales.json"); }
    private string SuppliersStoreFile() { return Path.Combine(StoreDir(), "suppliers.json"); }
    private string CatalogStoreFile() { return Path.Combine(StoreDir(), "catalog.json"); }
    private string VouchersStoreFile() { return Path.Combine(StoreDir(), "vouchers.json"); }
    private string TransfersStoreFile() { return Path.Combine(StoreDir(), "transfers.json"); }
    private string PurchasesStoreFile() { return Path.Combine(StoreDir(), "purchases.json"); }
    private string ShopSettingsFile() { return Path.Combine(StoreDir(), "shop-settings.json"); }
    private string CashLogsFile() { return Path.Combine(StoreDir(), "cash-logs.json"); }
    private string CashDrawerStoreFile() { return Path.Combine(StoreDir(), "cash-drawer.json"); }

    /// <summary>
    /// The first call on an instance always attempts a split. Later calls attempt one only while
    /// the tail peek still finds module arrays. The sales count is refreshed outside the lock.
    /// </summary>
    public void EnsureShopSplit() {
        lock (_shopWriteLock) {
            EnsureShopRecovered();
            // Дешёвый path: маркер есть и shop.json без массивов -> ничего не парсим
            if (Volatile.Read(ref _shopSplitTried) == 0 || ShopStillBundledPeek()) {
                // The flag is set before the attempt, so a split that throws is retried only if
                // the peek still sees bundled arrays.
                Interlocked.Exchange(ref _shopSplitTried, 1);
                try { RunShopSplitLocked(); } catch { }
            }
        }
        try { RefreshSalesCount(); } catch { }
    }

    private bool ShopSplitMarked() {
        try { return File.Exists(SplitDoneFile()); } catch { return false; }
    }

    /// <summary>
    /// Only the last 256 KiB is scanned, so module arrays that end earlier in a larger file are not
    /// detected. Files under 40 bytes report false.
    /// </summary>
    private bool ShopStillBundledPeek() {
        try {
            string file = ShopFile();
            if (!File.Exists(file)) return false;
            long len = new FileInfo(file).Length;
            if (len < 40) return false;
            // A 1 MB file reads its last 262144 bytes; a 10 KB file is read whole.
            int tail = len > 256 * 1024L ? 256 * 1024 : (int)len;
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                fs.Seek(len - tail, SeekOrigin.Begin);
                byte[] text = new byte[tail];
                int n = fs.Read(text, 0, tail);
                if (n <= 0) return false;
                return ShopTicketSync.ShopHasModuleArray(text, "sales")
                    || ShopTicketSync.ShopHasModuleArray(text, "invoices")
                    || ShopTicketSync.ShopHasModuleArray(text, "suppliers")
                    || ShopTicketSync.ShopHasModuleArray(text, "catalog")
                    || ShopTicketSync.ShopHasModuleArray(text, "purchases")
                    || ShopTicketSync.ShopHasModuleArray(text, "customers")
                    || ShopTicketSync.ShopHasModuleArray(text, "vouchers");
            }
        } catch { return false; }
    }

    private void RunShopSplitLocked() {
        // Already split with nothing bundled left: only trailing-comma repair and removal of the
        // empty store/shop.json.
        if (ShopSplitMarked() && !ShopStillBundledPeek()) {
            RepairShopTrailingCommaLocked();
            DeleteJunkStoreShop();
            return;
        }
        string file = ShopFile();
        if (!File.Exists(file)) return;
        try { CopyShopBeforeSplit(file); } catch { }
        byte[] shop;
        try { shop = File.ReadAllBytes(file); } catch { return; }
        if (shop == null || shop.Length < 30) return;
        shop = ShopTicketSync.UnwrapShopEnvelope(shop);
        int beforeProds = ShopTicketSync.ProductCount(shop);
        // A large file in which no products are found is not split, since its parse is in doubt.
        if (beforeProds <= 0 && shop.Length > 40000) return;
        Directory.CreateDirectory(StoreDir());
        List<string> strip = new List<string>();
        // Each migration adds its source key to strip only when the module is judged stored, or a
        // store file already exists.
        MigrateArrayLocked(shop, "sales", SalesFile(), "sales", strip);
        MigrateArrayLocked(shop, "invoices", InvoicesFile(), "invoices", strip);
        MigrateArrayLocked(shop, "customers", CustomersFile(), "customers", strip);
        MigrateArrayLocked(shop, "suppliers", SuppliersStoreFile(), "suppliers", strip);
        MigrateArrayLocked(shop, "vouchers", VouchersStoreFile(), "vouchers", strip);
        MigrateArrayLocked(shop, "transfers", TransfersStoreFile(), "transfers", strip);
        MigrateArrayLocked(shop, "purchases", PurchasesStoreFile(), "purchases", strip);
        MigrateArrayLocked(shop, "cashLogs", CashLogsFile(), "cashLogs", strip);
        MigrateCatalogLocked(shop, strip);
        MigrateSettingsLocked(shop, strip);
        MigrateHoldsLocked(shop, strip);
        MigrateCashDraftLocked(shop, strip);
        MigrateSeriesLocked(shop, strip);
        // With nothing to strip, the split is still marked done.
        if (strip.Count == 0) { MarkSplitDone(); DeleteJunkStoreShop(); return; }
        byte[] slim = ShopTicketSync.StripMembers(shop, strip.ToArray());
        int afterProds = ShopTicketSync.ProductCount(slim);
        // A product loss means the slim file is not written and the split is not marked. For
        // example, 100 products before and 49 after aborts here; any loss at all aborts on the
        // next check.
        if (beforeProds > 40) {
            if (afterProds == 0 || afterProds < beforeProds / 2) return;
        }
        if (beforeProds > 0 && afterProds < beforeProds) return;
        if (slim == null || slim.Length < 30) return;
        if (!ShopTicketSync.HasShopProducts(slim)) return;
        slim = ShopTicketSync.DropTrailingComma(slim);
        WriteAtomic(file, slim);
        // The marker is written only after the slim file has been written.
        MarkSplitDone();
        DeleteJunkStoreShop();
    }

    /// <summary>
    /// Writes only when DropTrailingComma returns a new array and the product count does not fall.
    /// </summary>
    private void RepairShopTrailingCommaLocked() {
        try {
            string file = ShopFile();
            if (!File.Exists(file)) return;
            byte[] data = File.ReadAllBytes(file);
            byte[] fixedB = ShopTicketSync.DropTrailingComma(data);
            if (fixedB == null || ReferenceEquals(fixedB, data)) return;
            if (ShopTicketSync.ProductCount(fixedB) < ShopTicketSync.ProductCount(data)) return;
            WriteAtomic(file, fixedB);
        } catch { }
    }

    /// <summary>
    /// If shop.json lacks srcKey, the key is still stripped when the destination file already
    /// exists.
    /// </summary>
    private void MigrateArrayLocked(byte[] shop, string srcKey, string destPath, string destKey, List<string> strip) {
        byte[] module = ShopTicketSync.CopyArrayWrapped(shop, srcKey, destKey);
        if (module == null) {
            if (File.Exists(destPath)) strip.Add(srcKey);
            return;
        }
        if (WriteModuleIfBetter(destPath, destKey, module, shop, srcKey)) strip.Add(srcKey);
    }

    private bool WriteModuleIfBetter(string destPath, string destKey, byte[] incoming, byte[] shop, string srcKey) {
        // Short or empty incoming counts as success exactly when the destination already exists.
        if (incoming == null || incoming.Length < 2) return File.Exists(destPath);
        // Global lock: supplier/catalog/shopSettings may write catalog.json concurrently
        // (UpsertSupplierLocked vs BridgeModuleFetchLocked vs page bundle save).
        // Without it all branches read the same RO snapshot and last writer wipes the list.
        if (string.Equals(Path.GetFileName(destPath), "catalog.json", StringComparison.OrdinalIgnoreCase)) {
            lock (_storeModuleLock)
                return WriteModuleIfBetterCore(destPath, destKey, incoming, shop, srcKey);
        }
        return WriteModuleIfBetterCore(destPath, destKey, incoming, shop, srcKey);
    }

    /// <summary>
    /// True means srcKey may be stripped from shop.json, whether or not the file was written. An
    /// existing store is kept when the guarded catalog is unchanged or is an existing
    /// suppliers.json. It is also kept when KeepExistingStore says so, or when disk still has
    /// objects and is not thinner. Otherwise the incoming bytes are written.
    /// </summary>
    private bool WriteModuleIfBetterCore(string destPath, string destKey, byte[] incoming, byte[] shop, string srcKey) {
        try {
            if (File.Exists(destPath)) {
                byte[] disk = File.ReadAllBytes(destPath);
                string fname = Path.GetFileName(destPath);
                if (fname.Equals("catalog.json", StringComparison.OrdinalIgnoreCase)
                    && disk != null && disk.Length >= 2) {
                    incoming = ShopTicketSync.GuardWholeCatalog(incoming, disk, false);
                    if (incoming == null || incoming.Length < 2) return true;
                    if (SameBytes(incoming, disk)) return true;
                }
                // Order: delete is never undone by page/shop sync — not max-union, not auto-restore.
                if (fname.Equals("suppliers.json", StringComparison.OrdinalIgnoreCase)
                    && disk != null && disk.Length >= 2) {
                    // Any existing suppliers.json of 2 or more bytes wins. The incoming copy is
                    // discarded but the key is still stripped.
                    return true;
                }
                if ((fname.Equals("sales.json", StringComparison.OrdinalIgnoreCase)
                     || (destKey != null && destKey.Equals("sales", StringComparison.OrdinalIgnoreCase)))) {
                    // Sales are merged with disk so that entries present only on disk survive the
                    // overwrite.
                    incoming = ShopTicketSync.MergeIncomingWithDisk(incoming, disk);
                }
                if (KeepExistingStore(fname, incoming, disk)) return true;
                if (!ShopTicketSync.ModuleThinner(disk, destKey, shop, srcKey)
                    && disk.Length >= 8 && ShopTicketSync.CountArrayObjects(disk, destKey) > 0)
                    return true;
                // Disk is also kept when it is at least as large and holds at least as many
                // objects as the shop array.
                if (disk.Length >= incoming.Length && ShopTicketSync.CountArrayObjects(disk, destKey) >= ShopTicketSync.CountArrayObjects(shop, srcKey))
                    return true;
            }
            WriteAtomic(destPath, incoming);
            // Success means the written file exists with at least 2 bytes; an exception returns
            // false, so the key stays in shop.json.
            return File.Exists(destPath) && new FileInfo(destPath).Length >= 2;
        } catch { return false; }
    }

    /// <summary>
    /// The four catalog-related values are bundled into one object for catalog.json and are
    /// stripped together or not at all.
    /// </summary>
    private void MigrateCatalogLocked(byte[] shop, List<string> strip) {
        byte[] cat = ShopTicketSync.CopyValueRaw(shop, "catalog");
        byte[] gone = ShopTicketSync.CopyValueRaw(shop, "catalogGone");
        byte[] pack = ShopTicketSync.CopyValueRaw(shop, "catalogPack");
        byte[] assign = ShopTicketSync.CopyValueRaw(shop, "catalogAssignPack");
        if (cat == null && gone == null && pack == null && assign == null) {
            if (File.Exists(CatalogStoreFile())) {
                strip.Add("catalog");
                strip.Add("catalogGone");
                strip.Add("catalogPack");
                strip.Add("catalogAssignPack");
            }
            return;
        }
        string[] names = new string[] { "catalog", "catalogGone", "catalogPack", "catalogAssignPack" };
        byte[][] vals = new byte[][] { cat, gone, pack, assign };
        byte[] module = ShopTicketSync.BuildObject(names, vals);
        if (WriteModuleIfBetter(CatalogStoreFile(), "catalog", module, shop, "catalog")) {
            strip.Add("catalog");
            strip.Add("catalogGone");
            strip.Add("catalogPack");
            strip.Add("catalogAssignPack");
        }
    }

    /// <summary>
    /// Settings are wrapped as an object with "ok" set to true before comparing or writing.
    /// </summary>
    private void MigrateSettingsLocked(byte[] shop, List<string> strip) {
        byte[] st = ShopTicketSync.CopyValueRaw(shop, "settings");
        if (st == null) {
            if (File.Exists(ShopSettingsFile())) strip.Add("settings");
            return;
        }
        string[] names = new string[] { "ok", "settings" };
        byte[] module = ShopTicketSync.BuildObject(names, new byte[][] { Encoding.UTF8.GetBytes("true"), st });
        string dest = ShopSettingsFile();
        try {
            if (File.Exists(dest)) {
                byte[] disk = File.ReadAllBytes(dest);
                if (KeepExistingStore("shop-settings.json", module, disk)) { strip.Add("settings"); return; }
            }
            WriteAtomic(dest, module);
            if (File.Exists(dest)) strip.Add("settings");
        } catch { }
    }

    /// <summary>
    /// The shop key supplierHolds is stored under the key "holds".
    /// </summary>
    private void MigrateHoldsLocked(byte[] shop, List<string> strip) {
        byte[] holds = ShopTicketSync.CopyArrayWrapped(shop, "supplierHolds", "holds");
        if (holds == null) {
            if (File.Exists(HeldVendorReturnsFile())) strip.Add("supplierHolds");
            return;
        }
        if (WriteModuleIfBetter(HeldVendorReturnsFile(), "holds", holds, shop, "supplierHolds"))
            strip.Add("supplierHolds");
    }

    /// <summary>
    /// The raw cashDraft value is written as is, not wrapped.
    /// </summary>
    private void MigrateCashDraftLocked(byte[] shop, List<string> strip) {
        byte[] draft = ShopTicketSync.CopyValueRaw(shop, "cashDraft");
        if (draft == null) { if (File.Exists(CashDrawerStoreFile())) strip.Add("cashDraft"); return; }
        string dest = CashDrawerStoreFile();
        try {
            if (File.Exists(dest)) {
                byte[] disk = File.ReadAllBytes(dest);
                if (KeepExistingStore("cash-drawer.json", draft, disk)) { strip.Add("cashDraft"); return; }
            }
            WriteAtomic(dest, draft);
            if (File.Exists(dest)) strip.Add("cashDraft");
        } catch { }
    }

    private void MigrateSeriesLocked(byte[] shop, List<string> strip) {
        byte[] ns = ShopTicketSync.CopyValueRaw(shop, "nextSeries");
        // nextSeries is stripped whether or not WriteSeriesRaw succeeds.
        if (ns != null) {
            try { WriteSeriesRaw(Encoding.UTF8.GetString(ns)); } catch { }
            strip.Add("nextSeries");
        }
        string[] keys = new string[] {
            "nextOfficialNum", "nextOfficialByDate", "nextOfficialByMonth", "nextTicketNum",
            "ticketDay", "ticketDaySeq", "nextVoucherNum", "nextTransferId", "nextCustomerId"
        };
        List<string> names = new List<string>();
        List<byte[]> vals = new List<byte[]>();
        // Each counter key present is collected and stripped, then all are merged in a single
        // call.
        for (int i = 0; i < keys.Length; i++) {
            byte[] v = ShopTicketSync.CopyValueRaw(shop, keys[i]);
            if (v == null) continue;
            names.Add(keys[i]);
            vals.Add(v);
            strip.Add(keys[i]);
        }
        if (names.Count == 0) return;
        MergeSeriesExtrasLocked(names.ToArray(), vals.ToArray());
    }

    private void MarkSplitDone() {
        try {
            Directory.CreateDirectory(StoreDir());
            // Only the marker's existence is checked; its timestamp text is not read back in this
            // code.
            File.WriteAllText(SplitDoneFile(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Encoding.UTF8);
        } catch { }
    }

    /// <summary>
    /// Deletes store/shop.json, together with its .bak and .tmp, only when it is 8 bytes or
    /// smaller.
    /// </summary>
    private void DeleteJunkStoreShop() {
        try {
            string legacy = Path.Combine(StoreDir(), "shop.json");
            if (!File.Exists(legacy)) return;
            long len = new FileInfo(legacy).Length;
            if (len > 8) return;
            File.Delete(legacy);
            try { File.Delete(legacy + ".bak"); } catch { }
            try { File.Delete(legacy + ".tmp"); } catch { }
        } catch { }
    }
}
}
