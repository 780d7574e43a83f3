/*
 * Zeroes negative shop stock once per run, logging each change as an append-only JSON line, and
 * keeps an in-memory index of purchase costs by barcode and supplier. NzRun checks that the zero
 * log can be read and written, then runs up to three rounds. Each round collects negative products
 * from a snapshot of the product index, waits for the cashier to go quiet, zeroes them in batches
 * of 20, and appends one record per product. A done marker is written only when a round finds
 * nothing left. On the cost side, ChRecord builds history lines and starts one background load
 * through ChEnsureLoading; lines recorded during that load sit in _chLoadPending until ChLoadRun
 * replays them, and each line is applied to _chIdx under _chLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor {
    public sealed partial class HttpHost
    {
        // ====== 负库存一次归零 ======
        // 归零记录单独追加写入日志，永久留痕。

        private void NzRun()
        {
            // 记录读不出则本次暂缓，下次重试。
            lock (_nzLock) {
                // NzLoadLocked expects _nzLock to be held. It refreshes _nzDoneUids from the file
                // so products already logged are skipped; if it fails, the method returns before
                // any stock is touched.
                if (!NzLoadLocked()) { NzMark("record unreadable, next boot"); return; }
            }
            // 记录不可写：本次暂缓并写明原因，下次再试。
            if (!NzProbeWrite()) { NzMark("record not writable, next boot"); return; }
            // Counts records durably written across all rounds; the done marker reports this
            // total.
            int zeroed = 0;
            // Each round collects again, because sales during a round can push products negative
            // again. Clearing _running ends the loop early without a done marker.
            for (int round = 0; round < 3 && _running; round++) {
                List<ProdLite> bad = NzCollect();
                // A null result means the product index is not ready, which differs from an empty
                // list meaning nothing is negative.
                if (bad == null) { NzMark("index gone, next boot"); return; }
                if (bad.Count == 0) {
                    // 完成标记写不出则下次开机再看一遍。
                    if (NzWriteDone(zeroed)) { NzMark("done zeroed=" + zeroed); return; }
                    NzMark("done mark not written, next boot looks again"); return;
                }
                NzMark("round " + round + " negative=" + bad.Count);
                // Batches of 20: for 45 negatives the slices are 20, 20 and Math.Min(20, 45-40)=5.
                for (int i = 0; i < bad.Count; i += 20) {
                    NzWaitQuiet();
                    // Checked after the quiet wait, which can be long. If this host has become a
                    // slave, it stops without writing a marker, so the next run starts over.
                    if (!_running || HubKind() == "slave") { return; }
                    List<NzRec> made = NzApply(bad.GetRange(i, Math.Min(20, bad.Count - i)));
                    // A batch can produce nothing when every item was fixed or logged between
                    // collection and apply.
                    if (made.Count == 0) { continue; }
                    // 记录写入失败则每 3s 重试，最多 10 次。
                    bool wrote = NzAppend(made);
                    // Stock has already been changed in memory, so the log write gets one attempt
                    // plus up to ten retries, about 30 seconds of waiting.
                    for (int retry = 0; !wrote && retry < 10 && _running; retry++) { Thread.Sleep(3000); wrote = NzAppend(made); }
                    if (!wrote) { NzMark("record write failed n=" + made.Count + ", next boot"); return; }
                    zeroed += made.Count;
                }
            }
            // Reached only when all three rounds still found negatives; no done marker is written.
            NzMark("negative left after 3 rounds, next boot");
        }

        private List<ProdLite> NzCollect()
        {
            ProdLite[] snap;
            lock (_prodIdxLock) {
                if (!_prodIdxReady || _prodList == null) { return null; }
                // Copies the list under the lock so the scan below runs without holding
                // _prodIdxLock.
                snap = _prodList.ToArray();
            }
            HashSet<string> done;
            // Copies the done set under _nzLock so a concurrent NzAppend cannot change it during
            // the scan.
            lock (_nzLock) { done = new HashSet<string>(_nzDoneUids ?? new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal); }
            List<ProdLite> bad = new List<ProdLite>();
            for (int i = 0; i < snap.Length; i++) {
                ProdLite p = snap[i];
                // Only strictly negative, non-gone products qualify; zero stock is left alone.
                if (p == null || p.Gone || p.StockShop >= 0) { continue; }
                string uid = NzUidOf(p);
                // A product with neither an id nor a key cannot be logged, so it is skipped.
                if (uid.Length == 0 || done.Contains(uid)) { continue; }
                bad.Add(p);
                // Yields at i=4095, 8191 and every 4096 items after that, so long scans do not hog
                // the CPU.
                if ((i & 0xFFF) == 0xFFF) { Thread.Sleep(0); }
            }
            return bad;
        }

        // 身份键：优先 id；id 缺失则用 AlzKeyOf 的键。
        private static string NzUidOf(ProdLite p)
        {
            if (p == null) { return ""; }
            // Id 123 gives "nz-123", and a keyed product gives "nz-k-<key>". The different
            // prefixes keep id-based and key-based identities from colliding.
            if (p.Id > 0) { return "nz-" + p.Id.ToString(CultureInfo.InvariantCulture); }
            string k = AlzKeyOf(p);
            return k.Length > 0 ? "nz-k-" + k : "";
        }

        // 静默门：最近 8s 内有收银活动就等，最多等 3 分钟。
        private void NzWaitQuiet()
        {
            // Despite its name, this holds the start time; the loop compares elapsed ticks against
            // 1800000000, then proceeds even if the cashier is still busy.
            long deadline = DateTime.UtcNow.Ticks;
            while (_running && CashierQuietTicks() < HaiQuietTicks && DateTime.UtcNow.Ticks - deadline < 1800000000L) { Thread.Sleep(1000); }
        }

        // 一批改零+落缓存+打包推送（记录另由调用方落盘）。
        private List<NzRec> NzApply(List<ProdLite> part)
        {
            List<NzRec> made = new List<NzRec>();
            List<string> stocks = new List<string>();
            // nowIso is UTC and stamps the stock entries; at is local time in the same sortable
            // format that NzMergeLog compares as strings.
            string nowIso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            HashSet<string> done;
            // This is a local copy; done.Add below also stops a product that appears twice in one
            // batch from being zeroed twice.
            lock (_nzLock) { done = new HashSet<string>(_nzDoneUids ?? new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal); }
            lock (_prodIdxLock) {
                for (int i = 0; i < part.Count; i++) {
                    ProdLite p = part[i];
                    // Re-checked under _prodIdxLock because stock may have changed since NzCollect
                    // took its snapshot.
                    if (p == null || p.Gone || p.StockShop >= 0) { continue; }
                    string uid = NzUidOf(p);
                    if (uid.Length == 0 || done.Contains(uid)) { continue; }
                    done.Add(uid);
                    // Captured before the overwrite so the record keeps the negative value.
                    double before = p.StockShop;
                    p.StockShop = 0;
                    p.StockUpdatedAt = nowIso;
                    stocks.Add(StocktakeLiveFromLite(p, 0, nowIso));
                    NzRec r = new NzRec();
                    r.Uid = uid; r.At = at; r.Id = p.Id.ToString(CultureInfo.InvariantCulture);
                    r.Bc = p.Barcode ?? ""; r.Name = AcName(p); r.Before = before;
                    made.Add(r);
                }
            }
            if (stocks.Count > 0) {
                // Failures here are swallowed so the live-stock update below still happens.
                try { TouchProdIdxRev(); } catch { }
                lock (_liveLock) {
                    // Stock entries are adopted, the memory revision is bumped and recent sales
                    // are rebuilt under one _liveLock hold.
                    AdoptLiveStocksLocked(stocks);
                    _liveMemRev++;
                    RebuildRecentSalesCacheLocked();
                }
                SaveLiveTicketsOutside();
                try { ScheduleLiveMerge(); } catch { }
                // Payload shape is {"stocks":[e1,e2,...]}, with the entries already serialized by
                // StocktakeLiveFromLite.
                StringBuilder sb = new StringBuilder("{\"stocks\":[");
                for (int i = 0; i < stocks.Count; i++) { if (i > 0) { sb.Append(','); } sb.Append(stocks[i]); }
                sb.Append("]}");
                string payload = sb.ToString();
                NotifyLiveIngest(payload);
                // Only non-slave hosts push to peers. This runs on the thread pool so slow peers
                // do not stall the batch loop, and errors are dropped.
                if (HubKind() != "slave") {
                    ThreadPool.QueueUserWorkItem(delegate { try { PushIngestToPeers(payload, ""); } catch { } });
                }
            }
            // Records are returned unsaved; NzRun writes them, and stock is already zero whether
            // or not that succeeds.
            return made;
        }

        // 记录格式：单行 JSON，act 固定 "negzero"。
        private static string NzRecJson(NzRec r)
        {
            StringBuilder sb = new StringBuilder(220);
            // Field order is fixed, and after is always 0.
            sb.Append("{\"uid\":").Append(JsonQuote(r.Uid)).Append(",\"act\":\"negzero\",\"at\":").Append(JsonQuote(r.At));
            sb.Append(",\"id\":").Append(JsonQuote(r.Id)).Append(",\"bc\":").Append(JsonQuote(r.Bc)).Append(",\"name\":").Append(JsonQuote(r.Name));
            sb.Append(",\"before\":").Append(NumInv(r.Before)).Append(",\"after\":0,\"why\":").Append(JsonQuote(NzWhyZh)).Append('}');
            return sb.ToString();
        }

        private static NzRec NzParse(string line)
        {
            try {
                NzRec r = new NzRec();
                r.Uid = ShopTicketSync.JsonStr(line, "uid");
                // A line without a uid or with a different act yields null, which NzLoadLocked
                // skips.
                if (r.Uid.Length == 0 || ShopTicketSync.JsonStr(line, "act") != "negzero") { return null; }
                r.At = ShopTicketSync.JsonStr(line, "at");
                r.Id = ShopTicketSync.JsonStr(line, "id");
                r.Bc = ShopTicketSync.JsonStr(line, "bc");
                r.Name = ShopTicketSync.JsonStr(line, "name");
                r.Before = LoyDbl(line, "before", 0);
                return r;
            } catch { return null; }
        }

        // 按时间戳+大小判断是否需要重读记录文件。
        private bool NzLoadLocked()
        {
            string f = NzLogFile();
            // -1 marks a missing file; two consecutive misses compare equal and count as a cache
            // hit.
            long tk = -1, len = -1;
            try {
                if (File.Exists(f)) { FileInfo i = new FileInfo(f); tk = i.LastWriteTimeUtc.Ticks; len = i.Length; }
            } catch { return false; }
            // Reuses the cached records when the file's timestamp and size match the stamp from
            // the last load or append.
            if (_nzRecs != null && tk == _nzRecTicks && len == _nzRecBytes) { return true; }
            List<NzRec> rs = new List<NzRec>();
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            // A missing file yields empty sets, which is a valid state meaning nothing has been
            // zeroed yet.
            if (tk >= 0) {
                try {
                    // The share flags let NzAppend or another writer keep the file open while it
                    // is read.
                    using (StreamReader sr = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete), Encoding.UTF8)) {
                        string line;
                        while ((line = sr.ReadLine()) != null) {
                            line = line.Trim();
                            // Lines must start with { and end with }, which drops blank and torn
                            // partial lines.
                            if (line.Length < 2 || line[0] != '{' || line[line.Length - 1] != '}') { continue; }
                            NzRec r = NzParse(line);
                            // The first record per uid wins, and later duplicates are ignored.
                            if (r == null || !done.Add(r.Uid)) { continue; }
                            rs.Add(r);
                        }
                    }
                } catch { return false; } // 读失败：不用空集盖掉已知记录
            }
            // All four cache fields are set together, and only after a complete read.
            _nzRecs = rs; _nzDoneUids = done; _nzRecTicks = tk; _nzRecBytes = len;
            return true;
        }

        private bool NzProbeWrite()
        {
            try {
                Directory.CreateDirectory(StoreDir());
                // Opening in Append mode creates the file if needed and proves write access
                // without writing anything.
                using (FileStream fs = new FileStream(NzLogFile(), FileMode.Append, FileAccess.Write, FileShare.Read)) { }
                return true;
            } catch { return false; }
        }

        private bool NzAppend(List<NzRec> rs)
        {
            if (rs == null || rs.Count == 0) { return true; }
            StringBuilder sb = new StringBuilder(rs.Count * 220);
            for (int i = 0; i < rs.Count; i++) { sb.Append(NzRecJson(rs[i])).Append('\n'); }
            // UTF-8 without a BOM, so appended chunks never insert a BOM mid-file.
            byte[] data = new UTF8Encoding(false).GetBytes(sb.ToString());
            lock (_nzLock) {
                try {
                    Directory.CreateDirectory(StoreDir());
                    using (FileStream fs = new FileStream(NzLogFile(), FileMode.Append, FileAccess.Write, FileShare.Read)) {
                        // Flush(true) pushes the bytes to disk before the in-memory sets are
                        // updated.
                        fs.Write(data, 0, data.Length); fs.Flush(true);
                    }
                } catch { return false; }
                // Memory is updated only after a successful write, so a failed append leaves
                // _nzDoneUids unchanged.
                if (_nzRecs == null) { _nzRecs = new List<NzRec>(); _nzDoneUids = new HashSet<string>(StringComparer.Ordinal); }
                for (int i = 0; i < rs.Count; i++) { if (_nzDoneUids.Add(rs[i].Uid)) { _nzRecs.Add(rs[i]); } }
                // Re-stamping stops the next NzLoadLocked from rereading this process's own write.
                // -2 matches neither a real stamp nor -1, which forces a reread.
                try { FileInfo fi = new FileInfo(NzLogFile()); _nzRecTicks = fi.LastWriteTimeUtc.Ticks; _nzRecBytes = fi.Length; }
                catch { _nzRecTicks = -2; }
            }
            return true;
        }

        // 完成标记原子写入，写不出返回 false。
        private bool NzWriteDone(int zeroed)
        {
            string s = "{\"ok\":true,\"at\":" + JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                     + ",\"zeroed\":" + zeroed.ToString(CultureInfo.InvariantCulture)
                     + ",\"ver\":" + JsonQuote("3.9.558.73") + "}";
            // Any exception becomes false; NzRun then logs that the marker was not written.
            try { Directory.CreateDirectory(StoreDir()); return WriteAtomicOk(NzDoneFile(), new UTF8Encoding(false).GetBytes(s)); }
            catch { return false; }
        }

        // 库存账页合并：把归零记录按时间插回同一条记录流，只增不改。
        private List<AlzRec> NzMergeLog(List<AlzRec> rs)
        {
            List<NzRec> ns;
            lock (_nzLock) {
                // With nothing to merge, the input list instance is returned as is.
                if (!NzLoadLocked() || _nzRecs == null || _nzRecs.Count == 0) { return rs; }
                ns = new List<NzRec>(_nzRecs);
            }
            List<AlzRec> outs = new List<AlzRec>(rs.Count + ns.Count);
            // rs is walked from the front and ns from the back. The output is newest-first when rs
            // is already newest-first and ns is in append order.
            int i = 0, j = ns.Count - 1;
            while (i < rs.Count || j >= 0) {
                // Example: rs times T5,T3 and ns times T2,T4 give T5,T4,T3,T2. Equal timestamps
                // put the rs record first because the comparison is strict.
                if (j >= 0 && (i >= rs.Count || string.CompareOrdinal(ns[j].At, rs[i].At) > 0)) {
                    AlzRec a = new AlzRec();
                    a.Uid = ns[j].Uid; a.Act = "negzero"; a.At = ns[j].At; a.Id = ns[j].Id; a.Bc = ns[j].Bc; a.Name = ns[j].Name;
                    a.Before = ns[j].Before; a.After = 0;
                    outs.Add(a); j--; continue;
                }
                outs.Add(rs[i]); i++;
            }
            return outs;
        }

        // ====== 进价历史：按 条码+供应商 查历史进价 ======
        // 行状 {"bc","sup","cost","at",…}，只增追加。
        private string ChHistFile()
        {
            return Path.Combine(StoreDir(), "cost-history.jsonl");
        }

        private string ChLogFile()
        {
            return Path.Combine(StoreDir(), "cost-switch-log.jsonl");
        }

        private string ChCfgFile()
        {
            return Path.Combine(StoreDir(), "cost-compare.cfg");
        }

        private static string ChNowIso()
        {
            // Local time without a zone; ChParseTicks reads it back with AssumeLocal.
            return DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static long ChParseTicks(string at)
        {
            // Missing or unparsable times give 0, so such entries lose to any dated entry in
            // ChPut.
            if (string.IsNullOrEmpty(at)) { return 0; }
            DateTime t;
            if (DateTime.TryParse(at, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out t)) {
                return t.Ticks;
            }
            return 0;
        }

        // 供应商键：全数字=编号键（前导零归一比较）；
        // 非数字=名称小写键；空=未分配（不算同一供应商）。
        private static string ChSupKey(string code)
        {
            if (code == null) { return ""; }
            string t = code.Trim();
            if (IsUnassignedSupplierToken(t)) { return ""; }
            // An empty string is not numeric. A digit run too long for long fails TryParse and
            // falls through to the lowercase text key.
            bool digits = t.Length > 0;
            for (int i = 0; i < t.Length; i++) {
                if (t[i] < '0' || t[i] > '9') { digits = false; break; }
            }
            long num;
            if (digits && long.TryParse(t, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out num)) {
                // Examples: "007" becomes "7", "0" becomes unassigned, and " North Farm " becomes
                // "north farm".
                if (num == 0) { return ""; }
                return num.ToString(CultureInfo.InvariantCulture);
            }
            return t.ToLowerInvariant();
        }

        private ChSupMap ChSuppliers()
        {
            string f = SuppliersStoreFile();
            long tk = 0;
            long len = 0;
            try {
                FileInfo fi = new FileInfo(f);
                if (fi.Exists) {
                    tk = fi.LastWriteTimeUtc.Ticks;
                    len = fi.Length;
                }
            } catch { }
            // The cache is read once into a local, and the map is rebuilt only when the supplier
            // file's timestamp or size differs.
            ChSupMap cached = _chSup;
            if (cached.Ticks == tk && cached.Len == len) { return cached; }
            ChSupMap m = new ChSupMap();
            m.Ticks = tk;
            m.Len = len;
            // A missing or empty file produces an empty map that still carries the stamp, so it is
            // cached.
            if (len > 0) {
                try {
                    byte[] data = File.ReadAllBytes(f);
                    List<string> objs = ShopTicketSync.ObjectsInArray(data, "suppliers");
                    List<KeyValuePair<string, string>> alias = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < objs.Count; i++) {
                        string o = objs[i];
                        if (string.IsNullOrEmpty(o)) { continue; }
                        if (SupplierRowDeleted(o)) { continue; }
                        string name = PrinterBridge.JsonStr(o, "name").Trim();
                        string code = PrinterBridge.JsonStr(o, "code").Trim();
                        if (code.Length == 0) { code = PaGet(o, "code").Trim(); }
                        string k = ChSupKey(code);
                        // Rows whose code has no key, or that have no name, add nothing to the
                        // lookups.
                        if (k.Length == 0) { continue; }
                        if (name.Length == 0) { continue; }
                        // When several rows share a key, the first row's name and code are kept.
                        if (!m.NameByKey.ContainsKey(k)) { m.NameByKey[k] = name; }
                        if (!m.CodeByKey.ContainsKey(k)) { m.CodeByKey[k] = code; }
                        string nk = name.ToLowerInvariant();
                        if (!m.KeyByName.ContainsKey(nk)) { m.KeyByName[nk] = k; }
                        // Aliases are collected now and applied after all rows, so a real supplier
                        // name always takes precedence over an alias.
                        if (o.IndexOf("\"aliases\"", StringComparison.OrdinalIgnoreCase) >= 0) {
                            List<string> a = ShopTicketSync.StringsInArray(
                                Encoding.UTF8.GetBytes(o), "aliases");
                            if (a != null) {
                                for (int x = 0; x < a.Count; x++) {
                                    alias.Add(new KeyValuePair<string, string>(
                                        (a[x] ?? "").Trim().ToLowerInvariant(), k));
                                }
                            }
                        }
                    }
                    for (int y = 0; y < alias.Count; y++) {
                        if (alias[y].Key.Length == 0) { continue; }
                        if (!m.KeyByName.ContainsKey(alias[y].Key)) {
                            m.KeyByName[alias[y].Key] = alias[y].Value;
                        }
                    }
                } catch { }
            }
            _chSup = m;
            return m;
        }

        // 商品单上的供应商字段（可能是编号也可能是名称）→ 规则键
        private static string ChProdSupKey(ChSupMap m, string raw)
        {
            // Lookup order is name or alias first, then the key of a known code, then a bare
            // numeric key. Anything else gets the "n:" prefix so free text never equals a numeric
            // key.
            if (IsUnassignedSupplierToken(raw)) { return ""; }
            string t = raw.Trim();
            string low = t.ToLowerInvariant();
            string hit;
            if (m != null && m.KeyByName.TryGetValue(low, out hit)) { return hit; }
            string k = ChSupKey(t);
            if (m != null && m.NameByKey.ContainsKey(k)) { return k; }
            bool digits = t.Length > 0;
            for (int i = 0; i < t.Length; i++) {
                if (t[i] < '0' || t[i] > '9') { digits = false; break; }
            }
            // Example: an unknown "0012" becomes "12", while an unknown "North Farm" becomes
            // "n:north farm".
            if (digits) { return k; } // 编号但未建档：按编号值比较
            return "n:" + low; // 自由文本名
        }

        private static string ChSupName(ChSupMap m, string key, string fallback)
        {
            string nm;
            // Fallback order is the known name, then the caller's fallback, then free text with
            // "n:" removed, then the key itself.
            if (m != null && m.NameByKey.TryGetValue(key, out nm)) { return nm; }
            if (!string.IsNullOrEmpty(fallback)) { return fallback; }
            if (key.StartsWith("n:", StringComparison.Ordinal)) { return key.Substring(2); }
            return key;
        }

        private static string ChSupCode(ChSupMap m, string key)
        {
            string c;
            // The stored code is preferred, and text keys have no code.
            if (m != null && m.CodeByKey.TryGetValue(key, out c) && c.Length > 0) { return c; }
            if (key.StartsWith("n:", StringComparison.Ordinal)) { return ""; }
            long v;
            if (long.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                && v < 10) {
                // A numeric key below 10 is padded, so "7" shows as "07", while "12" stays "12".
                return "0" + key; // 恢复前导零展示
            }
            return key;
        }

        private int ChMonths()
        {
            // The config is read once per process, so later edits are not picked up. A value
            // outside 1 to 60 or a missing file leaves _chMonths at its existing value.
            lock (_chLock) {
                if (_chCfgLoaded) { return _chMonths; }
                _chCfgLoaded = true;
                try {
                    string f = ChCfgFile();
                    if (File.Exists(f)) {
                        string[] ln = File.ReadAllLines(f, Encoding.UTF8);
                        for (int i = 0; i < ln.Length; i++) {
                            string t = ln[i].Trim();
                            if (t.StartsWith("months=", StringComparison.Ordinal)) {
                                int n;
                                if (int.TryParse(t.Substring(7).Trim(), NumberStyles.Integer,
                                        CultureInfo.InvariantCulture, out n)
                                    && n >= 1 && n <= 60) {
                                    _chMonths = n;
                                }
                            }
                        }
                    }
                } catch { }
                return _chMonths;
            }
        }

        private long ChSinceTicks()
        {
            // With 12 months, this returns the ticks of now minus twelve months.
            return DateTime.Now.AddMonths(-ChMonths()).Ticks;
        }

        private void ChEnsureLoading()
        {
            if (_chReady) { return; }
            // Only the first caller starts the loader; the _chReady check skips the atomic call
            // once loading is done.
            if (Interlocked.CompareExchange(ref _chLoadStarted, 1, 0) != 0) { return; }
            lock (_chLock) {
                // The pending buffer exists before the thread starts, so ChRecord calls during the
                // load are captured rather than applied to a partial index.
                if (_chLoadPending == null) { _chLoadPending = new List<string>(); }
            }
            Thread th = new Thread(ChLoadRun);
            th.IsBackground = true;
            th.Priority = ThreadPriority.BelowNormal;
            th.Name = "cost-hist-load";
            th.Start();
        }

        private void ChLoadRun()
        {
            Dictionary<string, Dictionary<string, ChEntry>> built =
                new Dictionary<string, Dictionary<string, ChEntry>>(StringComparer.Ordinal);
            // Collects every aid already in the history file so replayed pending lines can be
            // deduplicated.
            HashSet<string> aids = new HashSet<string>(StringComparer.Ordinal);
            try {
                string f = ChHistFile();
                if (File.Exists(f)) {
                    using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read,
                               FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8)) {
                        string line;
                        int batch = 0;
                        while ((line = sr.ReadLine()) != null) {
                            ChApplyLine(built, line, aids);
                            // Yields briefly every 4096 lines to keep the background load light.
                            if (((++batch) & 0xFFF) == 0) { Thread.Sleep(1); }
                        }
                    }
                }
            } catch { }
            lock (_chLock) {
                foreach (string x in aids) { _chAids.Add(x); }
                // Entries recorded directly into _chIdx are merged through ChPut, so the newer
                // entry per supplier survives.
                foreach (var kv in built) {
                    Dictionary<string, ChEntry> dst;
                    if (!_chIdx.TryGetValue(kv.Key, out dst)) {
                        _chIdx[kv.Key] = kv.Value;
                    } else {
                        foreach (var e in kv.Value) { ChPut(dst, e.Key, e.Value); }
                    }
                }
                // 加载期间暂存的记录：补结构、入写队列
                if (_chLoadPending != null) {
                    for (int i = 0; i < _chLoadPending.Count; i++) {
                        string line = _chLoadPending[i];
                        string aid = PaGet(line, "aid");
                        if (aid.Length > 0) {
                            // A pending line whose aid is already known is dropped and not written
                            // again; lines without an aid are always applied.
                            if (_chAids.Contains(aid)) { continue; }
                            _chAids.Add(aid);
                        }
                        ChApplyLine(_chIdx, line);
                        _chWriteQ.Enqueue(line);
                    }
                    // Clearing the buffer and setting _chReady in the same lock hold sends every
                    // later ChRecord down the direct path.
                    _chLoadPending = null;
                }
                _chReady = true;
            }
            // Called outside _chLock to start writing the queued pending lines.
            ChWriteSoon();
        }

        // 同一供应商槽位按时间戳取较新
        private static void ChPut(Dictionary<string, ChEntry> bySup, string sup, ChEntry e)
        {
            ChEntry ex;
            // The incoming entry replaces an existing one with equal ticks, so on ties the later
            // call wins.
            if (bySup.TryGetValue(sup, out ex) && ex.Ticks > e.Ticks) { return; }
            bySup[sup] = e;
        }

        private static void ChApplyLine(Dictionary<string, Dictionary<string, ChEntry>> idx, string line)
        {
            ChApplyLine(idx, line, null);
        }

        private static void ChApplyLine(Dictionary<string, Dictionary<string, ChEntry>> idx, string line,
            HashSet<string> aids)
        {
            // Only lines starting with { are used; blank or malformed lines are ignored.
            if (string.IsNullOrEmpty(line) || line[0] != '{') { return; }
            if (aids != null) {
                string aid0 = PaGet(line, "aid");
                if (aid0.Length > 0) { aids.Add(aid0); }
            }
            // Barcodes are lowercased and suppliers normalized, so "007" and "7" share the same
            // slot.
            string bc = PaGet(line, "bc").Trim().ToLowerInvariant();
            string sup = ChSupKey(PaGet(line, "sup"));
            if (bc.Length == 0 || sup.Length == 0) { return; }
            double cost = PaParse(PaGet(line, "cost"));
            // The negated test also rejects NaN.
            if (!(cost > 0)) { return; }
            ChEntry e = new ChEntry();
            e.Cost = cost;
            e.At = PaGet(line, "at");
            e.Ticks = ChParseTicks(e.At);
            e.Src = PaGet(line, "src");
            Dictionary<string, ChEntry> bySup;
            if (!idx.TryGetValue(bc, out bySup)) {
                bySup = new Dictionary<string, ChEntry>(StringComparer.Ordinal);
                idx[bc] = bySup;
            }
            ChPut(bySup, sup, e);
        }

        // 登记进价：进价 >0 且有供应商才登记。
        // 加载未就绪时暂存，加载完成后由 ChLoadRun 一起入写队列。
        private void ChRecord(string bc, string supCode, double cost, string src, string pid, string aid)
        {
            // NaN fails cost > 0; infinity needs its own check.
            if (string.IsNullOrEmpty(bc) || !(cost > 0) ||
                double.IsInfinity(cost)) { return; }
            string s = (supCode ?? "").Trim();
            // The supplier is validated here but stored as trimmed raw text; ChApplyLine
            // normalizes it again when applying.
            if (ChSupKey(s).Length == 0) { return; }
            aid = (aid ?? "").Trim();
            // Loading starts before the lock below decides between buffering and applying.
            ChEnsureLoading();
            StringBuilder rs = new StringBuilder(160);
            rs.Append("{\"bc\":").Append(JsonQuote(bc.Trim()))
                .Append(",\"sup\":").Append(JsonQuote(s))
                .Append(",\"cost\":").Append(PaNum(cost))
                .Append(",\"at\":").Append(JsonQuote(ChNowIso()))
                .Append(",\"src\":").Append(JsonQuote(string.IsNullOrEmpty(src) ? "import" : src));
            if (!string.IsNullOrEmpty(pid)) { rs.Append(",\"id\":").Append(JsonQuote(pid)); }
            if (aid.Length > 0) { rs.Append(",\"aid\":").Append(JsonQuote(aid)); }
            rs.Append('}');
            string line = rs.ToString();
            lock (_chLock) {
                // During loading the line is buffered unchecked, since the history's aids are not
                // known yet; ChLoadRun deduplicates it later.
                if (!_chReady && _chLoadPending != null) {
                    _chLoadPending.Add(line);
                    return;
                }
                if (aid.Length > 0) {
                    // A repeated aid is dropped silently, with no index change and no write.
                    if (_chAids.Contains(aid)) { return; }
                    _chAids.Add(aid);
                }
                ChApplyLine(_chIdx, line);
                // Applied to the index now and queued for ChWriteSoon.
                _chWriteQ.Enqueue(line);
            }
            ChWriteSoon();
        }
    }
}
