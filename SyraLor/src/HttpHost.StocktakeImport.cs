/*
 * Applies stocktake rows to the in-memory product index, creates products for unknown barcodes
 * that carry a name, and answers with one JSON reply listing counts, missing or ambiguous barcodes
 * and short-code conflicts. A request's importId can make the import idempotent: earlier replies
 * are kept in a dictionary plus a queue holding the same ids in insertion order, loaded lazily
 * from a tab-separated file and written back by appends with periodic full rewrites. The Locked
 * helpers expect the caller to hold the matching lock, _stkImportLock for the import memory and
 * _prodIdxLock for product lookups. After the rows are applied, the changed products and stocks
 * are adopted into live state under _liveLock, broadcast locally and, unless this host is a slave,
 * pushed to peers on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>POST /api/stocktake/import 的 body.importId —— 只收「裸字符集」。
        /// 允许 [A-Za-z0-9_-]，长度 1-100；其它一律回空串，自动关闭幂等。</summary>
        private static string StkImportIdOf(string rawBody)
        {
            // A null body is read as empty text. A missing key is treated like a rejected id, so
            // the caller gets "" either way.
            string s = PrinterBridge.JsonStr(rawBody ?? "", "importId");
            if (s == null) return "";
            s = s.Trim();
            // The bounds are checked after trimming, so "  abc  " becomes "abc" and is accepted,
            // while a string of only spaces becomes empty and is rejected.
            if (s.Length == 0 || s.Length > 100) return "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Only ASCII letters, digits, '-' and '_' pass. "imp-01_A" is kept, but "imp.01"
                // or any non-ASCII letter makes the whole id "" instead of being stripped.
                bool ok = (ch >= '0' && ch <= '9')
                       || (ch >= 'a' && ch <= 'z')
                       || (ch >= 'A' && ch <= 'Z')
                       || ch == '-' || ch == '_';
                if (!ok) return "";
            }
            return s;
        }

        /// <summary>命中幂等缓存时的回包：若上次回包已含 "dup":true 直接返回，否则塞一个。</summary>
        private static string StkImportDupReply(string prev)
        {
            // A null earlier reply becomes "". Any text that is not a JSON object of at least two
            // characters is returned unchanged, without a dup marker.
            string body = (prev ?? "").Trim();
            if (body.Length < 2 || body[0] != '{') return body;
            // The check is a plain substring match. A reply holding "dup": true with a space is
            // not recognised and gets a second marker.
            if (body.IndexOf("\"dup\":true",
                StringComparison.Ordinal) >= 0) return body;
            // The marker is spliced in right after the opening brace. "{}" becomes {"dup":true},
            // and {"ok":true} becomes {"dup":true,"ok":true}.
            string rest = body.Substring(1).TrimStart();
            if (rest.StartsWith("}")) return "{\"dup\":true}";
            return "{\"dup\":true," + rest;
        }

        /// <summary>磁盘记忆文件路径 —— 每行 "importId \t ticks \t reply"（reply 去掉换行）。</summary>
        private string StkImportFile()
        {
            // The file sits in the same store directory that StkImportRememberLocked creates
            // before writing.
            return Path.Combine(StoreDir(), "stocktake-import-ids.txt");
        }

        /// <summary>首次命中时把磁盘上最近 60 天内的记忆加载到内存，过期的不再加载。
        /// 只在 _stkImportLock 内调用。</summary>
        private void StkImportLoadLocked()
        {
            // A null dictionary means not loaded yet. Once it is created, even when the file is
            // missing or reading fails halfway, the file is never read again in this process.
            if (_stkImportDone != null) return;
            _stkImportDone = new Dictionary<string, string>(
                StringComparer.Ordinal);
            _stkImportOrder = new Queue<string>();
            _stkImportAppended = 0;
            try
            {
                string file = StkImportFile();
                if (!File.Exists(file)) return;
                // Entries whose stored tick count is older than 60 days from now (UTC) are skipped
                // and never enter memory. They disappear from disk at the next full rewrite.
                long cutoff = DateTime.UtcNow.AddDays(-60).Ticks;
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                foreach (string ln in lines)
                {
                    if (string.IsNullOrEmpty(ln)) continue;
                    // A line must look like id, tab, ticks, tab, reply. Lines with an empty id
                    // (tab at position 0) or only one tab are skipped.
                    int p1 = ln.IndexOf('\t');
                    if (p1 <= 0) continue;
                    int p2 = ln.IndexOf('\t', p1 + 1);
                    if (p2 <= p1) continue;
                    string id = ln.Substring(0, p1);
                    long ss;
                    // A non-numeric tick field drops the line rather than keeping the entry
                    // without an age.
                    if (!long.TryParse(ln.Substring(p1 + 1, p2 - p1 - 1), out ss))
                        continue;
                    if (ss < cutoff) continue;
                    string reply = ln.Substring(p2 + 1);
                    // When the file repeats an id, the later line's value wins but the id keeps
                    // its first queue position. This keeps every id in the queue exactly once.
                    if (!_stkImportDone.ContainsKey(id)) _stkImportOrder.Enqueue(id);
                    // In memory the value is "ticks<TAB>reply", the same tail as a file line, so a
                    // full rewrite can write key, tab and value directly.
                    _stkImportDone[id] = ss.ToString(System.Globalization.CultureInfo
                            .InvariantCulture) + "\t" + reply;
                }
                // Loading can bring in more than StkImportKeep entries, so the oldest by queue
                // order are evicted straight away.
                StkImportTrimLocked();
            }
            catch { /* 记忆文件损坏也不影响主流程 */ }
        }

        /// <summary>
        /// Evicts from the head of the queue, the ids inserted earliest, until at most
        /// StkImportKeep remain. Each id is also removed from the dictionary so the two stay in
        /// step.
        /// </summary>
        private void StkImportTrimLocked()
        {
            while (_stkImportOrder.Count > StkImportKeep)
            {
                string oldId = _stkImportOrder.Dequeue();
                _stkImportDone.Remove(oldId);
            }
        }

        /// <summary>
        /// Returns the stored reply for an id, or null when it is unknown or evicted. The first
        /// call triggers the lazy load from disk.
        /// </summary>
        private string StkImportDoneLocked(string id)
        {
            StkImportLoadLocked();
            string v;
            if (!_stkImportDone.TryGetValue(id, out v) || v == null) return null;
            // The tick prefix is cut off at the first tab. Any tabs inside the reply stay because
            // only the first one is used.
            int p1 = v.IndexOf('\t');
            return p1 < 0 ? v : v.Substring(p1 + 1);
        }

        private void StkImportRememberLocked(string id, string reply)
        {
            StkImportLoadLocked();
            // Line breaks are removed so that each remembered reply takes exactly one line in the
            // tab-separated file.
            string line = (reply ?? "").Replace("\r", "").Replace("\n", "");
            string nowTicks = DateTime.UtcNow.Ticks.ToString(System.Globalization
                .CultureInfo.InvariantCulture);
            // Remembering an id that is already known refreshes its value and timestamp but does
            // not move it to the back of the queue. It is still evicted according to its first
            // insertion.
            if (!_stkImportDone.ContainsKey(id)) _stkImportOrder.Enqueue(id);
            _stkImportDone[id] = nowTicks + "\t" + line;
            StkImportTrimLocked();
            // 持久化一行；累计追加 1000 次则整体重写一次
            try
            {
                Directory.CreateDirectory(StoreDir());
                string file = StkImportFile();
                // The counter is in memory only and counts every remember call since load. A
                // restart starts it again at 0.
                _stkImportAppended++;
                // On the 1000th write the whole file is rebuilt from memory in queue order. This
                // drops lines for expired, evicted and overwritten ids that plain appends leave
                // behind.
                if (_stkImportAppended >= 1000)
                {
                    StringBuilder allBuf = new StringBuilder();
                    foreach (string k in _stkImportOrder)
                        if (_stkImportDone.TryGetValue(k, out string v) && v != null)
                            allBuf.Append(k).Append('\t').Append(v).Append('\n');
                    // The rebuilt content goes to a .tmp file first and then replaces the real
                    // file, so the old file is not cut short while writing.
                    string tmp = file + ".tmp";
                    File.WriteAllText(tmp, allBuf.ToString(),
                        new UTF8Encoding(false));
                    // File.Replace needs an existing destination, so a first-ever rewrite moves
                    // the temp file into place instead.
                    if (File.Exists(file)) File.Replace(tmp, file, null);
                    else File.Move(tmp, file);
                    _stkImportAppended = 0;
                }
                else
                {
                    // The normal path appends one id<TAB>ticks<TAB>reply line without a byte-order
                    // mark, the same layout the loader parses.
                    File.AppendAllText(file, id + "\t" + nowTicks + "\t"
                        + line + "\n", new UTF8Encoding(false));
                }
            }
            catch { }
        }

        /// <summary>盘点行里新建商品用的品名：优先 name，其次 ensureName。
        /// trim 后空串视为没提供。</summary>
        private static string StocktakeEnsureName(string it)
        {
            // A present but blank name falls through to ensureName. Returns "" when neither gives
            // non-blank text, and the caller then lists the barcode as missing.
            if (JsonHasField(it, "name"))
            {
                string n0 = PrinterBridge.JsonStr(it, "name").Trim();
                if (n0.Length > 0) return n0;
            }
            if (JsonHasField(it, "ensureName"))
            {
                string n1 = PrinterBridge.JsonStr(it, "ensureName").Trim();
                if (n1.Length > 0) return n1;
            }
            return "";
        }

        /// <summary>条码未命中的条目 —— 造一条新商品的 JSON line。
        /// priceEdited=1 时用盘点行的 price/cost，否则用 ensurePrice/ensureCost。
        /// 返回空字符串代表本条不可写（条码或品名缺失）。</summary>
        private string CreateMissingStocktakeJson(string it, string bc,
            string name, double stock, bool writeSupplier,
            string supplierVal, string now)
        {
            // Returns "" for a blank barcode or name, checked both before and after trimming. The
            // caller adds the barcode to missing when it gets "".
            if (string.IsNullOrEmpty(bc) || string.IsNullOrEmpty(name)) return "";
            name = name.Trim();
            bc = bc.Trim();
            if (name.Length == 0 || bc.Length == 0) return "";
            // The id is allocated only after the barcode and name checks pass.
            int newId = AllocNextProductId();
            // The uid is "p-" followed by the GUID's 32 hex digits with no hyphens.
            string newUid = "p-" + Guid.NewGuid().ToString("N");
            string pPrice = "0";
            string pCost = "0";
            // With priceEdited the row's price/cost are used; otherwise ensurePrice/ensureCost are
            // used. A value that is absent, negative or not a number (StocktakeNum gives "")
            // leaves the default "0".
            if (StocktakeFlag(it, "priceEdited"))
            {
                string ep = StocktakeNum(it, "price"); if (ep.Length > 0) pPrice = ep;
                string ec = StocktakeNum(it, "cost");  if (ec.Length > 0) pCost  = ec;
            }
            else
            {
                if (JsonHasField(it, "ensurePrice"))
                {
                    string ep = StocktakeNum(it, "ensurePrice");
                    if (ep.Length > 0) pPrice = ep;
                }
                if (JsonHasField(it, "ensureCost"))
                {
                    string ec = StocktakeNum(it, "ensureCost");
                    if (ec.Length > 0) pCost = ec;
                }
            }
            string pSup = "";
            // A supplier field in the row wins over writeSupplier even when it holds an unassigned
            // token, which then stores an empty supplier.
            if (JsonHasField(it, "supplier"))
            {
                pSup = PrinterBridge.JsonStr(it, "supplier");
                if (IsUnassignedSupplierToken(pSup)) pSup = "";
            }
            else if (writeSupplier) pSup = supplierVal ?? "";
            string pSc = "";
            if (JsonHasField(it, "shortCode"))
            {
                pSc = PrinterBridge.JsonStr(it, "shortCode").Trim();
            }
            // 新建行的货号也要先过合法性校验，不合法的丢弃
            if (pSc.Length > 0)
            {
                HttpHost.ProdLite conflict;
                // A null result rejects the code. The conflict is noted for the reply and the
                // product is created without a short code, rather than the row being dropped.
                string a = AllowedShortCode(pSc, bc, null, out conflict);
                if (a == null)
                {
                    // 不合法：清空并记一条冲突
                    NoteStocktakeScConflict(bc, pSc, conflict);
                    pSc = "";
                }
                else pSc = a;
            }
            // minStock defaults to 0, while maxStock is only written when the row gives a usable
            // value.
            string pMin = "0";
            if (JsonHasField(it, "minStock"))
            {
                string m = StocktakeNum(it, "minStock");
                if (m.Length > 0) pMin = m;
            }
            string pMax = "";
            if (JsonHasField(it, "maxStock"))
            {
                string m = StocktakeNum(it, "maxStock");
                if (m.Length > 0) pMax = m;
            }
            // With toWh the counted quantity goes to the warehouse and shop stock is 0. For stock
            // 5: stock 0, stockShop 0, stockWarehouse 5.
            string pStk = stock.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool toWh = StocktakeFlag(it, "toWh");
            string pStkWh = toWh ? pStk : "0";
            if (toWh) pStk = "0";

            // 手写 JSON line；createdAt 走 NewProductCreatedAt。
            StringBuilder sb2 = new StringBuilder();
            // Numeric fields are appended without quotes. They come from StocktakeNum, from double
            // formatting with the invariant culture, or from the literal "0".
            sb2.Append('{');
            sb2.Append("\"id\":").Append(newId);
            sb2.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(newUid));
            sb2.Append(",\"name\":").Append(PrinterBridge.JsonQuote(name));
            // Both name and nameEs get the same name, and nameZh starts empty.
            sb2.Append(",\"nameEs\":").Append(PrinterBridge.JsonQuote(name));
            sb2.Append(",\"nameZh\":\"\"");
            sb2.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(bc));
            sb2.Append(",\"shortCode\":").Append(PrinterBridge.JsonQuote(pSc));
            sb2.Append(",\"price\":").Append(pPrice);
            sb2.Append(",\"cost\":").Append(pCost);
            sb2.Append(",\"stock\":").Append(pStk);
            sb2.Append(",\"stockShop\":").Append(pStk);
            sb2.Append(",\"stockWarehouse\":").Append(pStkWh);
            sb2.Append(",\"supplier\":").Append(PrinterBridge.JsonQuote(pSup));
            // New products get a fixed category literal and empty subcategory, image and shopBin.
            sb2.Append(",\"category\":").Append(PrinterBridge.JsonQuote("未分配"));
            sb2.Append(",\"subcategory\":\"\"");
            sb2.Append(",\"image\":\"\"");
            sb2.Append(",\"scanQty\":1");
            sb2.Append(",\"discount\":0");
            sb2.Append(",\"shopBin\":\"\"");
            sb2.Append(",\"minStock\":").Append(pMin);
            if (pMax.Length > 0) sb2.Append(",\"maxStock\":").Append(pMax);
            if (JsonHasField(it, "packQty"))
            {
                // packQty is only written when it parses above 1. Smaller values leave the field
                // out instead of storing 0 or 1.
                int pq = ParsePackQty(JsonBareOrStr(it, "packQty"));
                if (pq > 1)
                    sb2.Append(",\"packQty\":")
                        .Append(pq.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // The caller's batch timestamp is used for both update stamps, while createdAt comes
            // from NewProductCreatedAt.
            sb2.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(now ?? ""));
            sb2.Append(",\"stockUpdatedAt\":").Append(PrinterBridge.JsonQuote(now ?? ""));
            sb2.Append(",\"createdAt\":")
               .Append(PrinterBridge.JsonQuote(NewProductCreatedAt()));
            sb2.Append('}');
            return sb2.ToString();
        }

        /// <summary>用内存索引直接处理盘点行。items 为 null 时返回 null。
        /// 行字段：barcode、arriveQty/add、priceEdited+price/cost、name、minStock、
        /// maxStock、packQty、supplier、shortCode、toWh、id/productId，
        /// 新条码用 name/ensureName/ensurePrice/ensureCost 新建。</summary>
        private HttpHost.HttpRes TryStocktakeFromIndex(
            List<string> items, bool writeSupplier, string supplierVal, string file)
        {
            // A null list gives a null result instead of an HTTP reply. An empty list reaches the
            // applied == 0 branch.
            if (items == null) return null;
            // 本次盘点的货号冲突收集器（线程内）
            _stkScConflicts = null;
            // rows holds product patches or new product JSON, and liveRows holds stock rows. Both
            // are adopted and broadcast after the loop. moBuf collects the per-row entries of the
            // reply's rows array.
            List<string> rows = new List<string>();
            List<string> liveRows = new List<string>();
            List<string> missing = new List<string>();
            List<string> ambiguous = new List<string>();
            int applied = 0;
            double qtyAdd = 0;
            StringBuilder moBuf = new StringBuilder();
            // One UTC timestamp is shared by every row of this import.
            string ts = DateTime.UtcNow.ToString(
                "yyyy-MM-ddTHH:mm:ss.fffZ");
            List<HttpHost.ProdLite> amHand = null;
            for (int i = 0; i < items.Count; i++)
            {
                string it = items[i];
                if (string.IsNullOrEmpty(it)) continue;
                // Rows without a barcode are skipped silently. They are counted neither as applied
                // nor as missing.
                string bc = PrinterBridge.JsonStr(it, "barcode");
                if (bc.Length == 0) continue;
                // arriveQty is preferred and add is the fallback. When neither parses, TryParse
                // leaves add at 0, so the row still touches stock with no change.
                string addS = JsonNumber(it, "arriveQty");
                if (addS.Length == 0) addS = JsonNumber(it, "add");
                double add = 0;
                double.TryParse(addS,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out add);
                bool appliedRow = false;
                // 同条码多条命中、却没能用 id 选定其中一条
                bool amb = false;
                // Lookup and all changes to the matched product happen under the index lock.
                // Creating a missing product happens after the lock is released.
                lock (_prodIdxLock)
                {
                    // 同条码多条命中：用 id / productId 定位行；定位不到记为 amb。
                    // 只有一条时走 FindProdLiteLocked
                    List<HttpHost.ProdLite> bcBucket = BcGroupLocked(bc);
                    HttpHost.ProdLite hit;
                    if (bcBucket != null)
                    {
                        hit = null;
                        string id = StocktakeRowId(it);
                        for (int b = 0; b < bcBucket.Count && id.Length > 0; b++)
                        {
                            if (bcBucket[b] == null) continue;
                            // The comparison is textual, so an id of "015" does not match product
                            // 15.
                            if (bcBucket[b].Id.ToString() == id) { hit = bcBucket[b]; break; }
                        }
                        if (hit == null) amb = true;
                    }
                    else hit = FindProdLiteLocked(bc, "");
                    if (hit != null)
                    {
                        bool toWh = StocktakeFlag(it, "toWh");
                        // Only shop rows with a codeReal key or a codeCounted flag record a
                        // stock-count note. Warehouse rows never do.
                        bool chk = !toWh && (it.IndexOf("\"codeReal\"",
                            StringComparison.Ordinal) >= 0
                            || StocktakeFlag(it, "codeCounted"));
                        // For shop rows CodeStockRealPrepLocked may rewrite the row text and the
                        // added quantity by reference. When it returns true,
                        // CodeStockRealDoneLocked must run after stock and ledger are updated.
                        bool prep = !toWh && CodeStockRealPrepLocked(hit, ref it, ref add);
                        double before = toWh ? hit.StockWh : hit.StockShop;
                        // The new level is before + add passed through StockFloor. For example,
                        // shop stock 3 with arriveQty 2 gives afterRaw 5.
                        double afterRaw = before + add;
                        double after = StockFloor(afterRaw);
                        if (toWh) hit.StockWh = after;
                        else      hit.StockShop = after;
                        hit.StockUpdatedAt = ts;
                        if (chk)
                            SsNoteSet(hit.Id, hit.Barcode, SsNowMs());
                        // 进销存流水：盘点自己写的库存变动
                        if (toWh) CodeStockOpLocked(hit,
                            CodeStockLineCode(it, bc, hit), hit.StockShop,
                            hit.StockShop, "stk-wh", null);
                        else if (!CodeStockStkPartsLocked(hit, it, before,
                            after, "stk", null))
                            CodeStockOpLocked(hit,
                                CodeStockLineCode(it, bc, hit), before, after,
                                StocktakeFlag(it, "codeCounted") ? "stk-count"
                                : StocktakeFlag(it, "codeEstMark") ? "stk-est"
                                : "stk", null);
                        if (prep) CodeStockRealDoneLocked(hit);
                        // Skipped only when the pending-split list exists and is empty. A null
                        // list still triggers the call.
                        if (_splitPend == null || _splitPend.Count > 0) SplitPendClearSoon(hit);
                        // For warehouse rows the patch's stock and stockShop keep the unchanged
                        // shop level, and the new level goes only into stockWarehouse.
                        string pStckStr = after.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        string pStkStr  = hit.StockShop.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // 聚合 patch：stock/stockShop/updatedAt/stockUpdatedAt +
                        // 可选 price/cost/name/minStock/maxStock/packQty/supplier/shortCode，
                        // id/barcode 作顶层字段。
                        StringBuilder pSb = new StringBuilder();
                        // importUpsert marks the patch. The product's own barcode is preferred and
                        // the row barcode is used when the product has none.
                        pSb.Append("{\"importUpsert\":true,\"id\":").Append(hit.Id);
                        pSb.Append(",\"barcode\":")
                           .Append(PrinterBridge.JsonQuote(hit.Barcode.Length > 0 ? hit.Barcode : bc));
                        pSb.Append(",\"stock\":").Append(pStkStr);
                        pSb.Append(",\"stockShop\":").Append(pStkStr);
                        if (toWh) pSb.Append(",\"stockWarehouse\":").Append(pStckStr);
                        pSb.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(ts));
                        pSb.Append(",\"stockUpdatedAt\":").Append(PrinterBridge.JsonQuote(ts));
                        // The price follows a chain: the row price, replaced by a non-empty
                        // PaStocktakePrice result, then by the HQ price when one exists. The HQ
                        // price only applies when a price is already present, so a row without a
                        // price is not given one. Exceptions in either lookup are swallowed.
                        if (StocktakeFlag(it, "priceEdited"))
                        {
                            string p = StocktakeNum(it, "price");
                            // 见 PaStocktakePrice：它给出价格时以它为准
                            try
                            {
                                string pa = PaStocktakePrice(hit, p,
                                    StocktakeNum(it, "cost"));
                                if (!string.IsNullOrEmpty(pa)) p = pa;
                            }
                            catch { }
                            // 总部价优先于盘点员填的价(见 CsHqPriceText)
                            try
                            {
                                string hq = CsHqPriceText(hit.Barcode.Length > 0 ? hit.Barcode : bc);
                                if (hq != null && p.Length > 0) p = hq;
                            }
                            catch { }
                            if (p.Length > 0)
                            {
                                pSb.Append(",\"price\":").Append(p);
                                try {
                                    // The chain note and price history both receive hit.Price as
                                    // the old price, so hit.Price must only be overwritten after
                                    // them.
                                    if (_chainOn) ChainNotePrice(hit.Barcode.Length > 0
                                        ? hit.Barcode : bc, hit.Name, hit.Price,
                                        ParseStocktakeNum(p), double.NaN);
                                } catch { }
                                // 改价历史：记一笔，带原价
                                try
                                {
                                    PhNote(
                                        hit.Id > 0 ? hit.Id.ToString(System.Globalization
                                            .CultureInfo.InvariantCulture) : "",
                                        hit.Barcode.Length > 0 ? hit.Barcode : bc,
                                        hit.Price, ParseStocktakeNum(p));
                                }
                                catch { }
                                hit.Price = ParseStocktakeNum(p);
                            }
                            // The row cost is replaced by the HQ cost under the same rule: only
                            // when the row gave a cost.
                            string c = StocktakeNum(it, "cost");
                            // 总部进价(CsHqCostText)同理
                            try
                            {
                                string hqc = CsHqCostText(hit.Barcode.Length > 0 ? hit.Barcode : bc);
                                if (hqc != null && c.Length > 0) c = hqc;
                            }
                            catch { }
                            if (c.Length > 0)
                            {
                                pSb.Append(",\"cost\":").Append(c);
                                hit.Cost = ParseStocktakeNum(c);
                            }
                        }
                        // A non-blank name updates both name and nameEs, in memory and in the
                        // patch.
                        if (JsonHasField(it, "name"))
                        {
                            string n = PrinterBridge.JsonStr(it, "name").Trim();
                            if (n.Length > 0)
                            {
                                pSb.Append(",\"name\":").Append(PrinterBridge.JsonQuote(n));
                                pSb.Append(",\"nameEs\":").Append(PrinterBridge.JsonQuote(n));
                                hit.Name = n; hit.NameEs = n;
                            }
                        }
                        if (JsonHasField(it, "minStock"))
                        {
                            string m = StocktakeNum(it, "minStock");
                            if (m.Length > 0)
                            {
                                pSb.Append(",\"minStock\":").Append(m);
                                // A change of more than 1e-9 puts the product on the list marked
                                // with "stk" after the loop. Setting the same value again does
                                // not.
                                if (Math.Abs(hit.MinStock - ParseStocktakeNum(m)) > 1e-9)
                                    amHand = AmHandAdd(amHand, hit);
                                hit.MinStock = ParseStocktakeNum(m);
                            }
                        }
                        if (JsonHasField(it, "maxStock"))
                        {
                            string m = StocktakeNum(it, "maxStock");
                            if (m.Length > 0)
                            {
                                pSb.Append(",\"maxStock\":").Append(m);
                                // Setting maxStock for the first time counts as a change even when
                                // the number equals the stored default.
                                if (!hit.HasMaxStock ||
                                    Math.Abs(hit.MaxStock - ParseStocktakeNum(m)) > 1e-9)
                                    amHand = AmHandAdd(amHand, hit);
                                hit.MaxStock = ParseStocktakeNum(m);
                                hit.HasMaxStock = true;
                            }
                        }
                        if (JsonHasField(it, "packQty"))
                        {
                            int pq = ParsePackQty(JsonBareOrStr(it, "packQty"));
                            // A pack quantity of 1 or less clears it: the patch carries null and
                            // the product stores 0.
                            if (pq <= 1) pq = 0;
                            pSb.Append(",\"packQty\":")
                               .Append(pq > 0
                                   ? pq.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                   : "null");
                            hit.PackQty = pq;
                        }
                        // A present supplier field wins over writeSupplier. Unassigned tokens are
                        // stored as an empty supplier.
                        if (JsonHasField(it, "supplier"))
                        {
                            string s = PrinterBridge.JsonStr(it, "supplier");
                            if (IsUnassignedSupplierToken(s)) s = "";
                            pSb.Append(",\"supplier\":").Append(PrinterBridge.JsonQuote(s));
                            hit.Supplier = s;
                        }
                        else if (writeSupplier)
                        {
                            pSb.Append(",\"supplier\":").Append(PrinterBridge.JsonQuote(supplierVal));
                            hit.Supplier = supplierVal;
                        }
                        if (JsonHasField(it, "shortCode"))
                        {
                            // A short code equal to the product's own barcode is dropped, since it
                            // adds nothing.
                            string sc = PrinterBridge.JsonStr(it, "shortCode").Trim();
                            if (sc.Length > 0 && SameCode(sc, hit.Barcode)) sc = "";
                            // 冲突校验：货号被别的品占用则保留原货号（不动），并记一条冲突
                            if (sc.Length > 0)
                            {
                                bool dup;
                                // When another product holds the code as a duplicate, the conflict
                                // is recorded and this product keeps its old short code.
                                HttpHost.ProdLite holder = CodeHolderLocked(sc, out dup);
                                if (holder != null && dup && !object.ReferenceEquals(holder, hit))
                                {
                                    NoteStocktakeScConflict(hit.Barcode, sc, holder);
                                    sc = ""; // 撞号 → 不更新，沿用该品原有货号
                                }
                            }
                            if (sc.Length > 0)
                            {
                                string oldSc = hit.ShortCode != null ? hit.ShortCode.Trim() : "";
                                // The index is only remapped when the code changes other than in
                                // letter case.
                                if (!string.Equals(sc, oldSc, StringComparison.OrdinalIgnoreCase))
                                {
                                    hit.ShortCode = sc;
                                    // 先摘老 key：别给别的品留个指向它的陈旧映射
                                    if (oldSc.Length > 0 && _prodByBc != null) UnmapShortKeyLocked(oldSc, hit);
                                    HttpHost.ProdLite cur;
                                    // If the index already maps the code to a different product
                                    // with a different barcode, that mapping is left alone. The
                                    // product still takes the code in memory and in the patch.
                                    bool occupied = _prodByBc != null && _prodByBc.TryGetValue(sc, out cur)
                                        && cur != null && !object.ReferenceEquals(cur, hit)
                                        && !string.Equals(cur.Barcode ?? "", hit.Barcode ?? "",
                                            StringComparison.OrdinalIgnoreCase);
                                    if (!occupied && _prodByBc != null) _prodByBc[sc] = hit;
                                }
                                if (sc.Length > 0) pSb.Append(",\"shortCode\":").Append(PrinterBridge.JsonQuote(sc));
                            }
                            else if (PrinterBridge.JsonStr(it, "shortCode").Trim().Length == 0
                                     && JsonHasField(it, "shortEdited"))
                            {
                                // shortCode 显式填空：清掉货号并从索引摘掉
                                string oldSc2 = hit.ShortCode != null ? hit.ShortCode.Trim() : "";
                                if (oldSc2.Length > 0)
                                {
                                    hit.ShortCode = "";
                                    if (_prodByBc != null) UnmapShortKeyLocked(oldSc2, hit);
                                    pSb.Append(",\"shortCode\":\"\"");
                                }
                            }
                        }
                        // The product is re-indexed for search after every change, including name
                        // and short code.
                        IndexProdLiteSearchLocked(hit);
                        pSb.Append('}');
                        rows.Add(pSb.ToString());
                        // The live stock row carries the shop level. For warehouse rows that is
                        // the unchanged shop stock, not the new warehouse level.
                        liveRows.Add(StocktakeLiveFromLite(hit,
                            toWh ? hit.StockShop : after, ts));
                        StkMomentNote(bc, before, add, after);
                        StkMomentRowJson(moBuf, bc, hit.Id, before, add, after);
                        qtyAdd += add;
                        applied++;
                        appliedRow = true;
                    }
                }
                // A row that matched nothing is either ambiguous, listed as missing, or, when it
                // has a name and the index is ready, created as a new product.
                if (!appliedRow)
                {
                    if (amb) ambiguous.Add(bc);
                    else
                    {
                        // 条码没命中：有品名（name / ensureName）就直接新建，否则记入 missing
                        string missName = StocktakeEnsureName(it);
                        // Creation is refused while the index is not ready, so those barcodes are
                        // reported as missing instead.
                        if (missName.Length == 0 || !_prodIdxReady)
                        {
                            missing.Add(bc);
                        }
                        else
                        {
                            string pJson = CreateMissingStocktakeJson(it, bc, missName,
                                StockFloor(add), writeSupplier, supplierVal, ts);
                            if (pJson.Length == 0) missing.Add(bc);
                            else
                            {
                                List<string> newOne = new List<string>();
                                newOne.Add(pJson);
                                // PatchProdLites 在锁外做
                                try { PatchProdLites(newOne, null, null); } catch { }
                                rows.Add(pJson);
                                // 锁内查一次拿 live row；miss 时退 pJson 本身保底
                                HttpHost.ProdLite fresh = null;
                                // The new product is looked up again under the lock. If it is not
                                // found, the product JSON itself stands in as the live row.
                                lock (_prodIdxLock) fresh = FindProdLiteLocked(bc, "");
                                if (fresh != null) liveRows.Add(StocktakeLiveFromLite(fresh, fresh.StockShop, ts));
                                else liveRows.Add(pJson);
                                // The stock is read back from the side the row targeted, and
                                // StockFloor(add) is used when the lookup failed.
                                double persistedStock = fresh != null
                                    ? (StocktakeFlag(it, "toWh") ? fresh.StockWh : fresh.StockShop)
                                    : StockFloor(add);
                                // Before is derived backwards. With add 4 and 4 stored, before is
                                // 0. A negative add also gives before 0.
                                double before2 = add < 0 ? 0 : persistedStock - add;
                                StkMomentNote(bc, before2, add, persistedStock);
                                StkMomentRowJson(moBuf, bc,
                                    fresh != null ? fresh.Id : 0,
                                    before2, add, persistedStock);
                                qtyAdd += add;
                                applied++;
                            }
                        }
                    }
                }
            }
            // The missing part always appears, while the ambiguous part appears only when there is
            // at least one ambiguous barcode.
            string missingJson = StocktakeMissingJson(missing)
                + StocktakeAmbiguousJson(ambiguous);
            // 最低/最高库存被盘点改过的货登记一下
            if (amHand != null)
            {
                try { AmMarkHandList(amHand, "stk"); }
                catch { }
            }
            // With nothing applied the reply is error "read" (500) when the index was not ready.
            // Otherwise it is ok:false with error "none", plus the missing lists and conflicts.
            if (applied == 0)
            {
                // 索引未就绪 → 500；索引在但全 miss → 直接告知
                if (!_prodIdxReady) return Json(500, "{\"ok\":false,\"error\":\"read\"}");
                return Json(200, "{\"ok\":false,\"error\":\"none\"" + missingJson
                    + StocktakeScConflictJson() + "}");
            }
            // The live product and stock rows are adopted and the revision bumped together under
            // _liveLock, so readers see one consistent update. Saving and merging run after the
            // lock is released.
            try { TouchProdIdxRev(); } catch { }
            lock (_liveLock)
            {
                AdoptLiveProductsLocked(rows);
                AdoptLiveStocksLocked(liveRows);
                _liveMemRev++;
                RebuildRecentSalesCacheLocked();
            }
            SaveLiveTicketsOutside();
            try { ScheduleLiveMerge(); } catch { }
            // 广播这次盘点的商品和库存变动
            StringBuilder blob = new StringBuilder();
            blob.Append("{\"products\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) blob.Append(',');
                blob.Append(rows[i]);
            }
            blob.Append("],\"stocks\":[");
            for (int i = 0; i < liveRows.Count; i++)
            {
                if (i > 0) blob.Append(',');
                blob.Append(liveRows[i]);
            }
            blob.Append("]}");
            string blobStr = blob.ToString();
            NotifyLiveIngest(blobStr);
            // 盘点也是一次端内写，推给伙伴店（见 PushIngestToPeers）
            if (HubKind() != "slave")
            {
                string push = blobStr;
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { PushIngestToPeers(push, ""); } catch { }
                });
            }
            // qtyAdd sums the raw parsed quantities of the applied rows, before StockFloor. rows
            // lists each row's before/add/after entry.
            return Json(200, "{\"ok\":true,\"count\":" + applied
                + ",\"qtyAdd\":" + qtyAdd.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + missingJson + StocktakeScConflictJson()
                + ",\"rows\":[" + moBuf.ToString() + "]}");
        }

        /// <summary>missing 数组 JSON —— 空时固定出 "missingCount":0 和空数组；
        /// 非空时另带 "partial":true。以逗号开头，接在回包前面的字段之后。</summary>
        private static string StocktakeMissingJson(List<string> missing)
        {
            // For ["A","B"] the result is ,"partial":true,"missingCount":2,"missing":["A","B"]. An
            // empty or null list still emits a zero count.
            if (missing == null || missing.Count == 0)
                return ",\"missingCount\":0,\"missing\":[]";
            StringBuilder sb = new StringBuilder();
            sb.Append(",\"partial\":true,\"missingCount\":").Append(missing.Count)
              .Append(",\"missing\":[");
            for (int i = 0; i < missing.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(PrinterBridge.JsonQuote(missing[i]));
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>盘点行里的 id / productId；"0" 视为没给。</summary>
        private static string StocktakeRowId(string it)
        {
            // Lookup order is bare id, string id, bare productId, string productId. If id yields
            // "0", productId is never checked and the result is "", so the row is treated as
            // having no id.
            string s = ShopTicketSync.JsonBare(it, "id");
            if (s.Length == 0) s = ShopTicketSync.JsonStr(it, "id");
            if (s.Length == 0) s = ShopTicketSync.JsonBare(it, "productId");
            if (s.Length == 0) s = ShopTicketSync.JsonStr(it, "productId");
            s = (s ?? "").Trim();
            return s == "0" ? "" : s;
        }

        /// <summary>amb 行的条码数组 JSON，带 ambiguousCount；没有 amb 行时返回空串。</summary>
        private static string StocktakeAmbiguousJson(List<string> rows)
        {
            // Unlike the missing part, this returns "" when empty, so the reply only has ambiguous
            // fields when needed.
            if (rows == null || rows.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append(",\"ambiguousCount\":").Append(rows.Count)
              .Append(",\"ambiguous\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(PrinterBridge.JsonQuote(rows[i]));
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>plain 数字解析（Invariant）。解析失败返回 0。</summary>
        private static double ParseStocktakeNum(string n)
        {
            double v;
            // NumberStyles.Any accepts thousands separators and surrounding spaces, so "1,234"
            // reads as 1234. Text that does not parse becomes 0 with no error.
            if (!double.TryParse(n,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v))
                return 0;
            return v;
        }

        /// <summary>盘点回包 liveRows 的 ProdLite 版本 —— 单行 JSON，
        /// 字段 id/uid/barcode/name/price/cost/stockShop/stock/stockWarehouse，
        /// now 非空时另带 updatedAt/stockUpdatedAt。</summary>
        private static string StocktakeLiveFromLite(HttpHost.ProdLite hit, double after, string now)
        {
            // The name falls back to NameEs when empty. The given level fills both stockShop and
            // stock, and the warehouse level comes from the product itself.
            StringBuilder b = new StringBuilder();
            b.Append("{\"id\":").Append(hit.Id);
            b.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(hit.Uid ?? ""));
            b.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(hit.Barcode ?? ""));
            string nm = hit.Name ?? "";
            if (nm.Length == 0) nm = hit.NameEs ?? "";
            b.Append(",\"name\":").Append(PrinterBridge.JsonQuote(nm));
            b.Append(",\"price\":").Append(hit.Price.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.Append(",\"cost\":").Append(hit.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture));
            string aStr = after.ToString(System.Globalization.CultureInfo.InvariantCulture);
            b.Append(",\"stockShop\":").Append(aStr);
            b.Append(",\"stock\":").Append(aStr);
            b.Append(",\"stockWarehouse\":").Append(hit.StockWh.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(now)) {
                b.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(now));
                b.Append(",\"stockUpdatedAt\":").Append(PrinterBridge.JsonQuote(now));
            }
            b.Append('}');
            return b.ToString();
        }

        /// <summary>由原商品行生成一行 live 字符串 —— 保留原行的
        /// raw price/cost/updatedAt（如有）；字段顺序
        /// 按 id/uid/barcode/name/price/cost/stockShop/stock/updatedAt 固定。
        /// raw 段用 JsonNumber 取出（非整数 token 完整保留，例如 "1e6" / "0.10"）。</summary>
        private static string StocktakeLiveRow(
            string obj, double before, double add, double after)
        {
            // Numeric tokens are copied as raw text. A missing id or price becomes "0", a missing
            // cost leaves the field out, and name falls back to name_es.
            string id = JsonNumber(obj, "id");
            string uid = PrinterBridge.JsonStr(obj, "uid");
            string bc2 = PrinterBridge.JsonStr(obj, "barcode");
            string name = PrinterBridge.JsonStr(obj, "name");
            if (name.Length == 0) name = PrinterBridge.JsonStr(obj, "name_es");
            string price = JsonNumber(obj, "price");
            string cost = JsonNumber(obj, "cost");
            StringBuilder b = new StringBuilder();
            b.Append("{\"id\":").Append(id.Length == 0 ? "0" : id);
            b.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(uid));
            b.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(bc2));
            b.Append(",\"name\":").Append(PrinterBridge.JsonQuote(name));
            b.Append(",\"price\":").Append(price.Length == 0 ? "0" : price);
            if (cost.Length > 0) b.Append(",\"cost\":").Append(cost);
            b.Append(",\"stockShop\":").Append(after.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            b.Append(",\"stock\":").Append(after.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            // Either stamp found in the original is copied into both updatedAt and stockUpdatedAt.
            // Without one, both fields are left out.
            string ua = PrinterBridge.JsonStr(obj, "updatedAt");
            if (ua.Length == 0) ua = PrinterBridge.JsonStr(obj, "stockUpdatedAt");
            if (ua.Length > 0) {
                b.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(ua));
                b.Append(",\"stockUpdatedAt\":").Append(PrinterBridge.JsonQuote(ua));
            }
            b.Append('}');
            return b.ToString();
        }

        /// <summary>JSON 字段是否"显式出现"（不区分 null/空串/0/false）。</summary>
        private static bool JsonHasField(string json, string key)
        {
            // Presence is decided only by whether FindJsonValueSpan finds a value span for the
            // key. The value itself does not matter.
            int s, e;
            return FindJsonValueSpan(json, key, out s, out e);
        }

        /// <summary>supplier 字段归一化 —— 空 / "0" / "00" / 未分配类占位文字 → 视为没有供应商。
        /// 真实供应商名字一律原值透传。</summary>
        private static bool IsUnassignedSupplierToken(string s)
        {
            // Null, blank, "0" and "00" count as unassigned. The word placeholders are compared
            // after lower-casing, so "Sin Proveedor" also matches.
            if (s == null) return true;
            s = s.Trim();
            if (s.Length == 0) return true;
            // 旧版占位符 "00" / "0"
            if (s == "00" || s == "0") return true;
            // 已知语言占位文字
            string lo = s.ToLowerInvariant();
            if (lo == "未分配供应商") return true;
            if (lo == "sin proveedor") return true;
            if (lo == "sense proveïdor") return true;
            return false;
        }

        /// <summary>盘点行 bool 字段：toWh/priceEdited 等开关。"1" / "true" / true 认。</summary>
        private static bool StocktakeFlag(string json, string key)
        {
            // Quotes are stripped, so "1", "\"1\"", true and "TRUE" are all on. Any other value,
            // such as 2 or "yes", is off.
            string v = JsonBareOrStr(json, key);
            if (string.IsNullOrEmpty(v)) return false;
            v = v.Trim().Trim('"');
            if (v == "1") return true;
            if (string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>盘点行 number 字段：优先 bare，回退字符串。返回 Invariant 归一化
        /// 后的非负数字串，失败、负数或空返回 ""。</summary>
        private static string StocktakeNum(string json, string key)
        {
            // Returns the invariant-formatted text of a non-negative finite number: "0.10" gives
            // "0.1", "1e3" gives "1000", and "-3", "NaN" or "abc" give "".
            string v = JsonNumber(json, key);
            if (v.Length == 0) v = JsonBareOrStr(json, key);
            if (v.Length == 0) return "";
            v = v.Trim().Trim('"');
            double dv;
            if (!double.TryParse(v,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out dv)) return "";
            if (double.IsNaN(dv) || double.IsInfinity(dv) || dv < 0) return "";
            return dv.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
