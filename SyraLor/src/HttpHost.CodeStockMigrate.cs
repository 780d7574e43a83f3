/*
 * Converts legacy per-product shop and warehouse stock into per-barcode allocations, stamps those
 * allocations onto product JSON, and prepares state around backup imports. CodeStockMigrate
 * replays the merge log to learn which barcodes each surviving product's stock came from. Under
 * _prodIdxLock it scales that history onto each eligible product's current totals, validates every
 * sum, and only then swaps in _codeAlloc and switches allocation on. The stamping methods read
 * _codeAllocOn and _codeAlloc under the same lock to inject per-code keys into rows and payloads.
 * CodeStockBeforeImport turns allocation off and sets _codeRestoring, and CodeStockAfterImport
 * clears that flag and later runs the index-ready hook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SyraLor
{
    public partial class HttpHost
    {
        /// <summary>Spread legacy per-product stockShop/stockWarehouse across barcode lines.
        /// Reads the in-memory product catalog.</summary>
        private void CodeStockMigrate()
        {
            // --- pass 1 (outside _prodIdxLock): collect merge history from the merge log,
            //     unless a restore left no code stock behind.
            List<CodeMigMerge> merges = new List<CodeMigMerge>();
            // Malformed log lines are counted in badLines and reported in the migration summary
            // rather than stopping the pass.
            string mergeLog = ProdMergeLogFile();
            int badLines = 0;
            string restoreNone = Path.Combine(StoreDir(), "codestock-restore-none.txt");
            // When the marker exists, merges stays empty, so every product takes the "none" path
            // and all its stock goes onto its first code.
            bool restoredWithout = File.Exists(restoreNone);
            if (File.Exists(mergeLog) && !restoredWithout)
            {
                string[] lines;
                // An unreadable log is treated as empty instead of aborting the migration.
                try { lines = File.ReadAllLines(mergeLog, Encoding.UTF8); }
                catch { lines = new string[0]; }
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = (lines[i] ?? "").Trim();
                    // Blank or one-character lines are skipped without counting as bad.
                    if (ln.Length < 2) continue;
                    object mv = WsParse(ln);
                    Dictionary<string, object> mo = mv as Dictionary<string, object>;
                    if (mo == null) { badLines++; continue; }
                    Dictionary<string, object> into = WsGet(mo, "into") as Dictionary<string, object>;
                    Dictionary<string, object> from = WsGet(mo, "from") as Dictionary<string, object>;
                    if (into == null || from == null) { badLines++; continue; }
                    CodeMigMerge g = new CodeMigMerge();
                    // Top-level intoId/fromId win; each nested object's "id" is only a fallback
                    // when those are zero or negative.
                    g.IntoId = (int)WsNum(mo, "intoId");
                    g.FromId = (int)WsNum(mo, "fromId");
                    if (g.IntoId <= 0) g.IntoId = (int)WsNum(into, "id");
                    if (g.FromId <= 0) g.FromId = (int)WsNum(from, "id");
                    g.IntoBc = (WsStr(into, "barcode") ?? "").Trim();
                    g.FromBc = (WsStr(from, "barcode") ?? "").Trim();
                    g.IntoName = (WsStr(into, "name") ?? "").Trim();
                    g.FromName = (WsStr(from, "name") ?? "").Trim();
                    // Negative recorded stock is clamped to zero so it can never subtract from a
                    // merged total.
                    g.IntoShop = Math.Max(0, WsNum(into, "stockShop"));
                    g.FromShop = Math.Max(0, WsNum(from, "stockShop"));
                    g.IntoWh = Math.Max(0, WsNum(into, "stockWarehouse"));
                    g.FromWh = Math.Max(0, WsNum(from, "stockWarehouse"));
                    // Only a missing positive id on either side rejects a line; empty barcodes and
                    // names are allowed.
                    if (g.IntoId <= 0 || g.FromId <= 0) { badLines++; continue; }
                    merges.Add(g);
                }
            }

            // Keyed by surviving product id, each value maps barcodes to the quantity that product
            // inherited through merges; absorbed ids are removed as they fold in.
            Dictionary<int, Dictionary<string, double>> shopByAbsorbed = new Dictionary<int, Dictionary<string, double>>();
            Dictionary<int, Dictionary<string, double>> whByAbsorbed = new Dictionary<int, Dictionary<string, double>>();
            Dictionary<int, Dictionary<string, string>> namesByAbsorbed = new Dictionary<int, Dictionary<string, string>>();
            // Merges are replayed in file order, so a product absorbed later carries everything it
            // had already absorbed.
            for (int gi = 0; gi < merges.Count; gi++)
            {
                CodeMigMerge g = merges[gi];
                Dictionary<string, string> nm;
                // Names are kept per barcode, case-insensitively, and the first name seen for a
                // barcode is never overwritten.
                if (!namesByAbsorbed.TryGetValue(g.IntoId, out nm))
                {
                    nm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    namesByAbsorbed[g.IntoId] = nm;
                }
                Dictionary<string, string> fromNm;
                // The absorbed product's collected names move into the survivor's map, and its own
                // entry is dropped.
                if (namesByAbsorbed.TryGetValue(g.FromId, out fromNm))
                {
                    foreach (KeyValuePair<string, string> kv in fromNm)
                        if (!nm.ContainsKey(kv.Key)) nm[kv.Key] = kv.Value;
                    namesByAbsorbed.Remove(g.FromId);
                }
                if (g.IntoBc.Length > 0 && g.IntoName.Length > 0 && !nm.ContainsKey(g.IntoBc)) nm[g.IntoBc] = g.IntoName;
                if (g.FromBc.Length > 0 && g.FromName.Length > 0 && !nm.ContainsKey(g.FromBc)) nm[g.FromBc] = g.FromName;
                // CodeMigSide rescales a side's existing breakdown to the stock recorded at merge
                // time. For example, {x:3, y:1} with a logged stockShop of 8 becomes {x:6, y:2}.
                Dictionary<string, double> mShop = CodeMigSide(shopByAbsorbed, g.IntoId, g.IntoBc, g.IntoShop);
                Dictionary<string, double> aShop = CodeMigSide(shopByAbsorbed, g.FromId, g.FromBc, g.FromShop);
                Dictionary<string, double> mWh = CodeMigSide(whByAbsorbed, g.IntoId, g.IntoBc, g.IntoWh);
                Dictionary<string, double> aWh = CodeMigSide(whByAbsorbed, g.FromId, g.FromBc, g.FromWh);
                // Absorbed quantities are added into the survivor's map by barcode, so a barcode
                // present on both sides is summed.
                foreach (KeyValuePair<string, double> kv in aShop) CodeAddTo(mShop, kv.Key, kv.Value);
                foreach (KeyValuePair<string, double> kv in aWh) CodeAddTo(mWh, kv.Key, kv.Value);
                // Storing the survivor and removing the absorbed id means only the latest owner of
                // each history remains.
                shopByAbsorbed[g.IntoId] = mShop;
                whByAbsorbed[g.IntoId] = mWh;
                shopByAbsorbed.Remove(g.FromId);
                whByAbsorbed.Remove(g.FromId);
            }

            // --- pass 2: build allocation from in-memory catalog.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // The new allocation is built to the side and is published only if every check below
            // passes.
            Dictionary<int, CodeAlloc> nextMap = new Dictionary<int, CodeAlloc>();
            StringBuilder items = new StringBuilder();
            int n = 0, nMerge = 0, nNone = 0;
            double sumBefore = 0, sumAfter = 0, whBefore = 0, whAfter = 0;
            // Holds the first failure reason; once it is set, the loop stops.
            string skip = null;
            lock (_prodIdxLock)
            {
                if (_prodList != null)
                    for (int pi = 0; pi < _prodList.Count && skip == null; pi++)
                    {
                        ProdLite p = _prodList[pi];
                        // Deleted products, products without codes and products without a positive
                        // id are skipped. Only products CodeMulti accepts get an allocation.
                        if (p == null || p.Gone || p.Codes == null || p.Codes.Length == 0 || p.Id <= 0) continue;
                        if (!CodeMulti(p)) continue;
                        // If an id appears twice in _prodList, the first occurrence wins.
                        if (nextMap.ContainsKey(p.Id)) continue;
                        List<string> codes = CodeListOf(p);
                        double prodShop = Math.Max(0, p.StockShop), prodWh = Math.Max(0, p.StockWh);
                        Dictionary<string, double> mShop;
                        shopByAbsorbed.TryGetValue(p.Id, out mShop);
                        Dictionary<string, double> mWh;
                        whByAbsorbed.TryGetValue(p.Id, out mWh);
                        // History counts only when it holds positive shop stock; otherwise the
                        // product is labelled "none".
                        bool merge = (mShop != null && CodeSum(mShop) > 0);
                        // per-code stock keys must be exactly the product's codes
                        CodeAlloc a = new CodeAlloc();
                        a.Id = p.Id;
                        a.Main = codes[0];
                        // The history proportions are applied to today's totals; without history,
                        // the whole total lands on codes[0].
                        a.S = CodeMigScale(merge ? mShop : null, codes, prodShop);
                        // Warehouse history is judged on its own, so warehouse stock can be spread
                        // even when the shop path is "none".
                        a.W = CodeMigScale(mWh != null && CodeSum(mWh) > 0 ? mWh : null, codes, prodWh);
                        a.How = merge ? "merge" : "none";
                        a.Est = new List<string>(codes);
                        a.EstWhy = "migrate";
                        a.EstAt = now;
                        Dictionary<string, string> nm;
                        // Remembered names are kept only for barcodes that are still among the
                        // product's codes, and each is cut to 60 characters.
                        if (namesByAbsorbed.TryGetValue(p.Id, out nm))
                            foreach (KeyValuePair<string, string> kv in nm)
                            {
                                string ck = CodeIn(codes, kv.Key);
                                if (ck != null && kv.Value.Length > 0)
                                    a.N[ck] = kv.Value.Length > 60 ? kv.Value.Substring(0, 60) : kv.Value;
                            }
                        // The allocation must sum to the rounded totals within CodeEps, hold only
                        // non-negative keys that are product codes, and hold exactly one entry per
                        // code. One failure aborts the whole migration.
                        double sbS = CodeSum(a.S), sbW = CodeSum(a.W);
                        if (Math.Abs(sbS - CodeR(prodShop)) > CodeEps || Math.Abs(sbW - CodeR(prodWh)) > CodeEps)
                            skip = "sum id=" + p.Id;
                        foreach (KeyValuePair<string, double> kv in a.S)
                            if (kv.Value < 0 || CodeIn(codes, kv.Key) == null)
                                skip = "code id=" + p.Id;
                        if (a.S.Count != codes.Count) skip = "count id=" + p.Id;
                        if (skip != null) break;
                        nextMap[p.Id] = a;
                        n++;
                        if (merge) nMerge++; else nNone++;
                        sumBefore += prodShop; sumAfter += sbS;
                        whBefore += prodWh; whAfter += sbW;
                        // Builds a comma-separated JSON array with one summary object per
                        // allocated product.
                        if (items.Length > 0) items.Append(',');
                        items.Append("{\"id\":").Append(p.Id);
                        items.Append(",\"barcode\":").Append(JsonQuoteStr(codes[0]));
                        string nm2 = (p.Name ?? "").Length > 0 ? p.Name : (p.NameEs ?? "");
                        items.Append(",\"name\":").Append(JsonQuoteStr(nm2));
                        if ((p.NameZh ?? "").Length > 0) items.Append(",\"nameZh\":").Append(JsonQuoteStr(p.NameZh));
                        items.Append(",\"how\":").Append(JsonQuoteStr(a.How));
                        // "total" is shop stock only; the "w" map is written only when warehouse
                        // stock is positive.
                        items.Append(",\"total\":").Append(NumInv(prodShop));
                        items.Append(",\"s\":").Append(MapJson(a.S, codes));
                        if (prodWh > 0) items.Append(",\"w\":").Append(MapJson(a.W, codes));
                        items.Append('}');
                    }
                // A final grand-total check compares all shop stock before and after, with a 0.01
                // tolerance.
                if (skip == null && Math.Abs(CodeR(sumBefore) - CodeR(sumAfter)) > 0.01) skip = "grand";
                if (skip == null)
                {
                    // The new map and flags are published together under the lock. Boot notes are
                    // then reconciled while the lock is still held, and the map is marked dirty
                    // for saving.
                    _codeAlloc = nextMap;
                    _codeMigratedAt = now;
                    _codeAllocOn = true;
                    _codeAnyOn = true;
                    List<string[]> boot = CodeTakeBootNotes();
                    if (boot.Count > 0) CodeReconcileAllLocked("load", boot);
                    _codeAllocDirty = true;
                }
            }
            // On failure, _codeAlloc and the flags keep their previous values. A boot log line and
            // a fail file with time and reason are written. The method returns before the summary,
            // the save and the marker retirement.
            if (skip != null)
            {
                try { BootLog.Mark("[codestock] migrate aborted (" + skip + "), nothing written; per-code stock off this run"); }
                catch { }
                try
                {
                    File.WriteAllText(Path.Combine(StoreDir(), "codestock-migrate-fail.json"),
                        "{\"at\":" + JsonQuoteStr(now) + ",\"why\":" + JsonQuoteStr(skip) + "}", new UTF8Encoding(false));
                }
                catch { }
                return;
            }
            // The summary records counts, merge-line statistics and before/after totals, with
            // "seen" starting false.
            string outJson = "{\"at\":" + JsonQuoteStr(now) + ",\"local\":" + JsonQuoteStr(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                + ",\"ok\":true,\"n\":" + n + ",\"nMerge\":" + nMerge + ",\"nNone\":" + nNone
                + ",\"mergeLines\":" + merges.Count + ",\"badLines\":" + badLines
                + ",\"before\":" + NumInv(CodeR(sumBefore)) + ",\"after\":" + NumInv(CodeR(sumAfter))
                + ",\"beforeWh\":" + NumInv(CodeR(whBefore)) + ",\"afterWh\":" + NumInv(CodeR(whAfter))
                + ",\"seen\":false,\"items\":[" + items.ToString() + "]}";
            // A write failure is swallowed; the allocation is already live in memory.
            try { Directory.CreateDirectory(StoreDir()); WriteAtomicOk(CodeStockMigFile(), new UTF8Encoding(false).GetBytes(outJson), true); }
            catch { }
            // Persists the newly published allocation right away instead of waiting on the dirty
            // flag.
            try { CodeSaveNow(); }
            catch { }
            // retire the restore marker after migrate succeeded
            if (restoredWithout)
                try { File.Move(restoreNone,
                    restoreNone + ".done-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)); }
                catch { }
            try
            {
                BootLog.Mark("[codestock] migrated n=" + n + " merge=" + nMerge + " none=" + nNone + " total=" + NumInv(CodeR(sumBefore)));
            }
            catch { }
        }
        /// <summary>
        /// Returns one side's per-barcode breakdown. A stored breakdown with a positive sum is
        /// rescaled to qty over its own keys. Otherwise it returns a map of bc to the rounded qty,
        /// which is empty when bc is empty and then adds nothing.
        /// </summary>
        private static Dictionary<string, double> CodeMigSide(Dictionary<int, Dictionary<string, double>> st, int id, string bc, double qty)
        {
            Dictionary<string, double> mb;
            if (st.TryGetValue(id, out mb) && mb != null && CodeSum(mb) > 0)
            {
                List<string> codes = new List<string>(mb.Keys);
                return CodeMigScale(mb, codes, qty);
            }
            Dictionary<string, double> one = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(bc)) one[bc] = CodeR(Math.Max(0, qty));
            return one;
        }
        /// <summary>Output keys are exactly codes.</summary>
        private static Dictionary<string, double> CodeMigScale(Dictionary<string, double> basis, List<string> codes, double total)
        {
            // Every code starts at zero, so codes missing from the basis still appear in the
            // output.
            Dictionary<string, double> o = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < codes.Count; i++) o[codes[i]] = 0.0;
            // The total is clamped to zero or more and rounded by CodeR before it is split.
            double T = CodeR(Math.Max(0, total));
            if (codes.Count == 0) return o;
            // With no basis or a zero total, everything goes to the first code.
            if (basis == null || T <= 0) { o[codes[0]] = T; return o; }
            Dictionary<string, double> b = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < codes.Count; i++) b[codes[i]] = 0.0;
            foreach (KeyValuePair<string, double> kv in basis)
            {
                // Basis keys that match none of the codes fold into the first code rather than
                // being lost.
                string ck = CodeIn(codes, kv.Key) ?? codes[0];
                b[ck] = b[ck] + Math.Max(0, kv.Value);
            }
            double B = 0;
            foreach (KeyValuePair<string, double> kv in b) B += kv.Value;
            if (B <= 0) { o[codes[0]] = T; return o; }
            // Uses largest-remainder apportionment of the integer part, with the fraction added to
            // the first code. A value within 1e-7 of a whole number counts as whole, so 4.99999999
            // splits as 5.
            bool whole = Math.Abs(T - Math.Round(T)) < 1e-7;
            double floorT = whole ? Math.Round(T) : Math.Floor(T);
            // For example, 10.5 over an equal basis {a,b,c} gives floorT 10 and frac 0.5.
            double frac = CodeR(T - floorT);
            double fsum = 0;
            List<KeyValuePair<string, double>> rem = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < codes.Count; i++)
            {
                double qi = b[codes[i]] * floorT / B;
                // The 1e-7 nudge keeps 2.9999999999 from flooring to 2. In the example, each share
                // is 3.333, so the floors are 3, 3, 3 and fsum is 9.
                double fl = Math.Floor(qi + 1e-7);
                o[codes[i]] = fl;
                fsum += fl;
                rem.Add(new KeyValuePair<string, double>(codes[i], qi - fl));
            }
            // Remainders sort descending, and ties follow code order, so the result is
            // deterministic.
            rem.Sort(delegate (KeyValuePair<string, double> x, KeyValuePair<string, double> y)
            {
                int c = y.Value.CompareTo(x.Value);
                if (c == 0) return codes.IndexOf(x.Key).CompareTo(codes.IndexOf(y.Key));
                return c;
            });
            // The units still unassigned go one per code in remainder order. In the example need
            // is 1, so a gets 4, and then the 0.5 fraction makes a 4.5.
            double need = Math.Round(floorT - fsum);
            for (int i = 0; i < rem.Count && need > 0; need--, i++) o[rem[i].Key] = o[rem[i].Key] + 1;
            if (frac > 0) o[codes[0]] = CodeR(o[codes[0]] + frac);
            return o;
        }

        /// <summary>
        /// Builds a fragment to splice into a product object; a non-empty fragment starts with a
        /// comma. It adds a pending flag when SplitPendPeek reports one, plus the stock-link part.
        /// Products without a split allocation get at most the codeShare flags. Split products get
        /// their maps, serialized in the product's code order.
        /// </summary>
        private string CodeStockJsonPart(ProdLite p)
        {
            string mc = p != null && p.Id > 0 && SplitPendPeek(p.Id) ? ",\"stkPend\":true" : "";
            string stockLink = StockLinkJsonPart(p);
            if (!_codeAllocOn || p == null || !CodeMulti(p))
            {
                // A shared code is flagged only when other products also carry it.
                if (_codeAllocOn && CodeShared(p) && CodeHasOthers(p))
                    return mc + stockLink + ",\"codeShare\":true,\"codeSplit\":false";
                return mc + stockLink;
            }
            CodeAlloc g;
            lock (_prodIdxLock)
            {
                g = CodeAllocLocked(p, true, p.StockShop, p.StockWh);
                // Without an allocation, the product is rendered as if it were not split.
                if (g == null) return mc + stockLink;
                // The allocation is normalized against the current totals, still under the lock,
                // before its maps are serialized.
                CodeNormLocked(p, g, p.StockShop, p.StockWh, null, "untracked", true);
                List<string> C = CodeListOf(p);
                StringBuilder sb = new StringBuilder(stockLink);
                sb.Append(",\"codeStock\":").Append(MapJson(g.S, C));
                sb.Append(",\"codeWh\":").Append(MapJson(g.W, C));
                sb.Append(",\"codeEst\":").Append(ListJson(g.Est));
                sb.Append(",\"codeNames\":").Append(NameMapJson(g.N, C));
                sb.Append(",\"codeShare\":false");
                sb.Append(",\"codeSplit\":true");
                return mc + sb.ToString();
            }
        }

        // ---------- backup import ----------
        /// <summary>Quiesce the writer and drop the current state before a backup import.</summary>
        private void CodeStockBeforeImport(ZipArchive zip)
        {
            try
            {
                // Pending allocation changes are flushed before the in-memory state is dropped.
                try { CodeSaveNow(); } catch { }
                _codeRestoring = true;
                lock (_prodIdxLock)
                {
                    // Allocation is switched off and emptied, and the dirty flag is cleared so the
                    // empty map is not marked for saving.
                    _codeAllocOn = false;
                    _codeAlloc = new Dictionary<int, CodeAlloc>();
                    _codeAllocDirty = false;
                }
                bool zipHas = false;
                if (zip != null)
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        // Empty entries are ignored. A match is by file name at any folder depth,
                        // ignoring case.
                        if (e == null || e.Length <= 0) continue;
                        string name = ZipEntryNorm(e.FullName);
                        if (string.Equals(ZipFileName(name), "codestock.json", StringComparison.OrdinalIgnoreCase))
                        { zipHas = true; break; }
                    }
                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string codeDir = StoreDir();
                // keep timestamped copies for audit
                string[] files = { "codestock-fix.jsonl", "codestock-migrate.json", "product-merges.jsonl" };
                for (int i = 0; i < files.Length; i++)
                {
                    string p = Path.Combine(codeDir, files[i]);
                    try { if (File.Exists(p)) File.Copy(p, p + ".before-restore-" + ts, false); }
                    catch { }
                }
                string cur = CodeStockFile();
                // If the backup holds codestock.json, the current file is only copied, because the
                // import replaces it. Otherwise the file is moved aside and the marker is written,
                // which makes the next migration ignore the merge log.
                if (zipHas)
                {
                    // codestock.json will be replaced by import; give it a timestamp copy first
                    try { if (File.Exists(cur)) File.Copy(cur, cur + ".before-restore-" + ts); }
                    catch { }
                }
                else
                {
                    try { if (File.Exists(cur)) File.Move(cur, cur + ".before-restore-" + ts); }
                    catch { }
                    try { File.WriteAllText(Path.Combine(codeDir, "codestock-restore-none.txt"), ts, new UTF8Encoding(false)); }
                    catch { }
                }
                try { BootLog.Mark("[codestock] before import zipHas=" + zipHas); }
                catch { }
            }
            catch { }
        }

        /// <summary>Post-restore: re-enable saving and, once the product index is ready,
        /// run the index-ready hook.</summary>
        private void CodeStockAfterImport()
        {
            _codeRestoring = false;
            // A pool thread polls up to 600 times at 100 ms, about 60 seconds, for the index. If
            // it never becomes ready, the hook is skipped; the caller is not blocked.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    for (int w = 0; w < 600 && !_prodIdxReady; w++)
                        System.Threading.Thread.Sleep(100);
                    if (_prodIdxReady) CodeStockOnIndexReady();
                }
                catch { }
            });
        }

        // ---------- row stamping ----------
        /// <summary>Keeps a scanned secondary code of the product on the row when the row carries no code yet.</summary>
        private static string CodeKeepScanCode(string row, ProdLite p, string scanned)
        {
            // Returns the row unchanged unless the trimmed scan is one of p.Codes other than the
            // primary barcode and the row has no non-blank "code" yet.
            if (p == null || string.IsNullOrEmpty(row) || string.IsNullOrEmpty(scanned)) return row;
            string sc = scanned.Trim();
            if (sc.Length == 0 || SameCode(sc, p.Barcode) || !CodesContain(p.Codes, sc)) return row;
            if ((PrinterBridge.JsonStr(row, "code") ?? "").Trim().Length > 0) return row;
            return PutJsonString(row, "code", sc);
        }

        /// <summary>Removes the per-code stock keys from a product row.</summary>
        private static string DropCodeStockKeys(string row)
        {
            // If the text "code never appears, none of the keys can be present, so the nine
            // removals are skipped.
            if (string.IsNullOrEmpty(row) || row.IndexOf("\"code", StringComparison.Ordinal) < 0) return row;
            row = DropJsonObjectKey(row, "codeStock");
            row = DropJsonObjectKey(row, "codeWh");
            row = DropJsonObjectKey(row, "codeEst");
            row = DropJsonObjectKey(row, "codeStockSet");
            row = DropJsonObjectKey(row, "codeStockUid");
            row = DropJsonObjectKey(row, "codeCounted");
            row = DropJsonObjectKey(row, "codeNames");
            row = DropJsonObjectKey(row, "codeNamesSet");
            row = DropJsonObjectKey(row, "codeAdd");
            return row;
        }

        private string CodeStockStampRow(string row, ProdLite p)
        {
            if (string.IsNullOrEmpty(row)) return row;
            // The fragment is built before cleaning so it reflects current allocation state.
            string add = CodeStockJsonPart(p); // leading ", \"codeStock\"…"
            string clean = DropCodeShareKeys(DropCodeStockKeys(row));
            if (add.Length == 0) return clean;
            int br = clean.LastIndexOf('}');
            // Without a closing brace, the original row is returned untouched, not the cleaned
            // one.
            if (br < 0) return row;
            string body = clean.Substring(0, br).TrimEnd();
            // For an emptied object such as "{}", the leading comma is dropped to keep the JSON
            // valid.
            if (body.EndsWith("{")) add = add.Substring(1);
            return body + add + clean.Substring(br);
        }

        private List<string> CodeStockStampRows(List<string> rows)
        {
            // Uses copy-on-write: the same list instance is returned when no row changes, and
            // callers test this by reference.
            if (rows == null || rows.Count == 0 || !_codeAllocOn) return rows;
            List<string> outl = null;
            for (int i = 0; i < rows.Count; i++)
            {
                string row = rows[i];
                // Deleted rows are left exactly as they are.
                if (string.IsNullOrEmpty(row) || ProdLiteIsDeleted(row)) continue;
                string bc = PrinterBridge.JsonStr(row, "barcode");
                // The id is read as a bare value, then as a string; "0" counts as missing.
                string idRaw = ShopTicketSync.JsonBare(row, "id");
                if (idRaw.Length == 0) idRaw = ShopTicketSync.JsonStr(row, "id");
                if (idRaw == "0") idRaw = "";
                ProdLite p;
                lock (_prodIdxLock)
                {
                    p = FindProdLiteLocked(bc, idRaw);
                    // Products that are not split, not shared with others and not stock-linked
                    // have their code keys removed instead.
                    if (p != null && !CodeMulti(p) && !(CodeShared(p) && CodeHasOthers(p))
                        && !StockLinkAny(p.Id)) p = null;
                }
                string upd = p == null ? DropCodeShareKeys(DropCodeStockKeys(row)) : CodeStockStampRow(row, p);
                if (string.Equals(upd, row, StringComparison.Ordinal)) continue;
                if (outl == null) outl = new List<string>(rows);
                outl[i] = upd;
            }
            return outl ?? rows;
        }

        /// <summary>Stamps per-code stock onto the product rows of a JSON payload (bounded size).</summary>
        private string CodeStockStampPayload(string payload)
        {
            // Payloads over 4,000,000 characters, or any payload while allocation is off, pass
            // through unchanged.
            if (!_codeAllocOn || string.IsNullOrEmpty(payload) || payload.Length > 4000000)
                return payload;
            // Returns early when there are no allocations, no _slChildMain entries and no stale
            // codeStock keys to strip.
            lock (_prodIdxLock)
                if (_codeAlloc.Count == 0 && _slChildMain.Count == 0
                    && payload.IndexOf("\"codeStock\"", StringComparison.Ordinal) < 0)
                    return payload;
            try
            {
                // Both arrays are processed in turn, each only if present.
                string[] arrays = { "stocks", "products" };
                for (int a = 0; a < arrays.Length; a++)
                    if (FindIngestArrayAt(payload, arrays[a]) >= 0)
                    {
                        List<string> objs = ShopTicketSync.ObjectsInArray(System.Text.Encoding.UTF8.GetBytes(payload), arrays[a]);
                        if (objs == null || objs.Count == 0) continue;
                        List<string> next = CodeStockStampRows(objs);
                        // The payload is rewritten only when stamping produced a new list.
                        if (!object.ReferenceEquals(next, objs))
                            payload = ReplaceIngestArrayJson(payload, arrays[a], next);
                    }
            }
            catch { }
            // If an exception occurs, any array rewrite already applied stays in the returned
            // payload.
            return payload;
        }
    }
}
