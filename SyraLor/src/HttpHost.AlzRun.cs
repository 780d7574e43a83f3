/*
 * Keeps a journal of low-stock suggestions and user decisions, one JSON object per line, and
 * replays it into per-product state held in memory. A timed step runs at most once per successful
 * day. It sums recent daily sales per product and keeps items with little or negative stock that
 * sold in each of the last four weeks. For those without an open suggestion it appends a "sug"
 * record. Journal reads and writes happen under _alzLock, and AlzLoadLocked must succeed before
 * any append so replayed state matches the file; AlzApply changes shop stock for given ops and
 * pushes the changed rows to live data and peers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---------------- 记录与状态 ----------------
        bool AlzLoadLocked()
        {
            // Returns at once after a load has succeeded; after a failed load, every call rereads
            // the whole file. Callers here hold _alzLock.
            if (_alzSt != null && !_alzLoadErr) return true;
            // New collections are filled first and swapped in only after the whole file is read,
            // so a read error leaves the fields as they were.
            Dictionary<string, AlzSt> st = new Dictionary<string, AlzSt>(StringComparer.Ordinal);
            List<AlzRec> recs = new List<AlzRec>();
            Dictionary<string, AlzRec> byUid = new Dictionary<string, AlzRec>(StringComparer.Ordinal);
            try
            {
                string path = AlzFile();
                if (File.Exists(path))
                {
                    // The share flags let other handles write or delete the file while it is being
                    // read.
                    using (StreamReader r = new StreamReader(
                        new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete), Encoding.UTF8))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            line = line.Trim();
                            // Blank lines, fragments and lines not starting with an object brace
                            // are skipped instead of failing the load.
                            if (line.Length < 2 || line[0] != '{') continue;
                            AlzRec x = AlzParse(line);
                            if (x == null) continue;
                            AlzReplay(st, recs, byUid, x);
                        }
                    }
                }
            }
            catch
            {
                // After a read exception, AlzAppendLocked and AlzRunNow return false, so nothing
                // is appended on top of a journal that could not be replayed.
                _alzLoadErr = true;
                return false;
            }
            _alzSt = st;
            _alzRecs = recs;
            _alzByUid = byUid;
            _alzLoadErr = false;
            return true;
        }

        /// <summary>
        /// Pulls fields out of one line by key lookup, not a full JSON parse. A record without
        /// "act", or any exception, yields null and the line is dropped. Dn is not stored in the
        /// line but recomputed from "at".
        /// </summary>
        static AlzRec AlzParse(string line)
        {
            try
            {
                AlzRec x = new AlzRec();
                x.Uid = ShopTicketSync.JsonStr(line, "uid");
                x.Act = ShopTicketSync.JsonStr(line, "act");
                if (x.Act.Length == 0) return null;
                x.At = ShopTicketSync.JsonStr(line, "at");
                x.Id = ShopTicketSync.JsonStr(line, "id");
                x.Bc = ShopTicketSync.JsonStr(line, "bc");
                x.Name = ShopTicketSync.JsonStr(line, "name");
                x.Ref = ShopTicketSync.JsonStr(line, "ref");
                x.By = ShopTicketSync.JsonStr(line, "by");
                x.Before = LoyDbl(line, "before", 0);
                x.After = LoyDbl(line, "after", 0);
                x.Sold28 = LoyDbl(line, "sold28", 0);
                x.Dn = AirDnOf(x.At);
                // The array is used only when it holds exactly four comma-separated values. A
                // value that fails to parse becomes 0, since TryParse writes 0 on failure. The
                // offset 6 is the length of the "wk":[ prefix.
                int wi = line.IndexOf("\"wk\":[", StringComparison.Ordinal);
                if (wi >= 0)
                {
                    int we = line.IndexOf(']', wi);
                    string[] wp = we > wi ? line.Substring(wi + 6, we - wi - 6).Split(',') : new string[0];
                    if (wp.Length == 4)
                    {
                        x.Wk = new double[4];
                        for (int q = 0; q < 4; q++)
                        {
                            double.TryParse(wp[q].Trim(), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out x.Wk[q]);
                        }
                    }
                }
                return x;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies one record to the running state. A record whose key is empty is ignored. A
        /// record whose non-empty uid was already seen is dropped entirely, so a duplicated line is
        /// not applied twice; records without a uid are not deduplicated.
        /// </summary>
        static void AlzReplay(Dictionary<string, AlzSt> st, List<AlzRec> recs,
            Dictionary<string, AlzRec> byUid, AlzRec x)
        {
            string key = AlzKey(x.Bc, x.Id);
            if (key.Length == 0) return;
            if (x.Uid.Length > 0)
            {
                if (byUid.ContainsKey(x.Uid)) return;
                byUid[x.Uid] = x;
            }
            AlzSt s;
            if (!st.TryGetValue(key, out s))
            {
                s = new AlzSt();
                st[key] = s;
            }
            // Identity fields overwrite only when non-empty, so a later record with a blank name
            // keeps the earlier name.
            if (x.Id.Length > 0) s.Id = x.Id;
            if (x.Bc.Length > 0) s.Bc = x.Bc;
            if (x.Name.Length > 0) s.Name = x.Name;
            // Each action moves one pointer. Zero and sug remember their uid and day. Undo marks
            // the referenced record undone and clears the zero pointer if it points there. Noauto
            // and ignore stop suggestions, and ignore also closes the matching suggestion; auto
            // re-enables them. Set closes the matching suggestion and records the day that
            // AlzRunNow uses for its 30-day quiet window. Other actions, such as negzero, only
            // update identity.
            if (x.Act == "zero")
            {
                s.ZeroUid = x.Uid;
                s.ZeroDn = x.Dn;
            }
            else if (x.Act == "undo")
            {
                AlzRec z;
                if (x.Ref.Length > 0 && byUid.TryGetValue(x.Ref, out z)) z.Undone = true;
                if (s.ZeroUid == x.Ref) s.ZeroUid = "";
            }
            else if (x.Act == "noauto" || x.Act == "ignore")
            {
                s.NoAuto = true;
                if (x.Act == "ignore" && s.SugUid == x.Ref) s.SugUid = "";
            }
            else if (x.Act == "auto") s.NoAuto = false;
            else if (x.Act == "sug")
            {
                s.SugUid = x.Uid;
                s.SugDn = x.Dn;
            }
            else if (x.Act == "set")
            {
                if (s.SugUid == x.Ref) s.SugUid = "";
                s.SetDn = x.Dn;
            }
            // Accepted records of every action, undo included, are kept in file order.
            recs.Add(x);
        }

        /// <summary>
        /// Serializes a record back into one JSON line. Which number fields are written depends on
        /// the action, and ref and by are left out when empty. Dn is not written because AlzParse
        /// derives it from "at".
        /// </summary>
        static string AlzRecJson(AlzRec x)
        {
            StringBuilder b = new StringBuilder(256);
            b.Append("{\"uid\":").Append(JsonQuote(x.Uid))
             .Append(",\"act\":").Append(JsonQuote(x.Act))
             .Append(",\"at\":").Append(JsonQuote(x.At))
             .Append(",\"id\":").Append(JsonQuote(x.Id))
             .Append(",\"bc\":").Append(JsonQuote(x.Bc))
             .Append(",\"name\":").Append(JsonQuote(x.Name));
            if (x.Act == "zero" || x.Act == "undo" || x.Act == "negzero" || x.Act == "set")
            {
                b.Append(",\"before\":").Append(NumInv(x.Before))
                 .Append(",\"after\":").Append(NumInv(x.After));
            }
            if (x.Act == "zero")
            {
                b.Append(",\"sold28\":").Append(NumInv(x.Sold28))
                 .Append(",\"why\":").Append(JsonQuote(AlzWhyZh));
            }
            if (x.Act == "sug")
            {
                b.Append(",\"before\":").Append(NumInv(x.Before))
                 .Append(",\"sold28\":").Append(NumInv(x.Sold28));
                // Wk is written in the order the record holds; AlzRunNow stores it oldest week
                // first.
                if (x.Wk != null && x.Wk.Length == 4)
                {
                    b.Append(",\"wk\":[").Append(NumInv(x.Wk[0])).Append(',')
                     .Append(NumInv(x.Wk[1])).Append(',')
                     .Append(NumInv(x.Wk[2])).Append(',')
                     .Append(NumInv(x.Wk[3])).Append(']');
                }
                b.Append(",\"why\":").Append(JsonQuote(AlzSugZh));
            }
            if (x.Ref.Length > 0) b.Append(",\"ref\":").Append(JsonQuote(x.Ref));
            if (x.By.Length > 0) b.Append(",\"by\":").Append(JsonQuote(x.By));
            b.Append('}');
            return b.ToString();
        }

        /// <summary>
        /// Writes all records in one append and only then replays them into memory, so memory holds
        /// no record whose write threw. The journal is loaded first because replay needs the
        /// dictionaries that loading builds.
        /// </summary>
        bool AlzAppendLocked(List<AlzRec> rs)
        {
            if (rs == null || rs.Count == 0) return true;
            if (!AlzLoadLocked()) return false;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rs.Count; i++)
                sb.Append(AlzRecJson(rs[i])).Append('\n');
            try
            {
                // Creating the store folder first lets the first append create the file.
                Directory.CreateDirectory(StoreDir());
                File.AppendAllText(AlzFile(), sb.ToString(), new UTF8Encoding(false));
            }
            catch
            {
                return false;
            }
            for (int i = 0; i < rs.Count; i++) AlzReplay(_alzSt, _alzRecs, _alzByUid, rs[i]);
            return true;
        }

        /// <summary>
        /// Answers from the set built by the last successful AlzRunNow; before any run, or for a
        /// product with no key, the answer is false.
        /// </summary>
        bool AlzIsLoose(ProdLite p)
        {
            if (p == null) return false;
            string key = AlzKeyOf(p);
            if (key.Length == 0) return false;
            lock (_alzLock)
            {
                return _alzLoose != null && _alzLoose.Contains(key);
            }
        }

        // ---------------- 定时一步 ----------------
        int HaiAlzStep()
        {
            // The return value is the delay in milliseconds before the next step.
            AirSet cfg = AirLoadSet();
            if (!cfg.On) return 60000;            // 为何：关着就只睡，别动别的
            AirRes res = _airRes;
            string todayYmd = RptYmd(DateTime.Now);
            // Goes on only when today's _airRes exists and no run has succeeded today; the manual
            // "run" action clears _alzLastDay to allow another run.
            if (res == null || res.Day != todayYmd
                || _alzLastDay == todayYmd) return 60000;
            long tk = DateTime.UtcNow.Ticks;
            // While the cashier has been active recently, polls every 4 seconds, but only for
            // 1,800,000,000 ticks (180 seconds) from the first busy poll, then runs anyway.
            // Example: busy first seen at t and still busy at t+200 s, so it runs.
            if (CashierQuietTicks() < HaiQuietTicks)
            {
                if (_alzBusySince == 0) _alzBusySince = tk;
                if (tk - _alzBusySince < 1800000000L) return 4000;
            }
            _alzBusySince = 0;
            bool ok = false;
            HaiRun("loose", () => { ok = AlzRunNow(); }, ThreadPriority.BelowNormal);
            if (ok) _alzLastDay = todayYmd;       // 当日成功过一次；失败留着下轮再试
            // A failed run is retried after 30 seconds instead of 60.
            return ok ? 60000 : 30000;
        }

        /// <summary>
        /// Builds the loose-stock list in three passes, each under its own lock. The sales, product
        /// and inbound locks are taken and released before _alzLock is taken in the last pass.
        /// Returns false when the product index is not ready, sales data or the journal cannot be
        /// loaded, or the append fails.
        /// </summary>
        bool AlzRunNow()
        {
            if (!_prodIdxReady || _prodById == null) return false;
            lock (_alzLock)
            {
                if (!AlzLoadLocked()) return false;
            }
            // --- ① 近 28 天逐日销量 ---
            DateTime now = DateTime.Now;
            int today = AirDn(now);
            // Row index 0 is the oldest day (today − W + 1) and W − 1 is today. The weekly split
            // below reads back 28 days, so W must be at least 28.
            const int W = AmMinDays;
            Dictionary<string, InsAgg> aggs = new Dictionary<string, InsAgg>(StringComparer.Ordinal);
            Dictionary<string, double[]> rows = new Dictionary<string, double[]>(StringComparer.Ordinal);
            lock (_insGate)
            {
                int years;
                // Falls back to the cached days when a refresh fails but data was loaded before.
                bool dataOk = InsRefreshDays(out years) || _insDays != null;
                if (!dataOk) return false;
                Dictionary<string, InsDay> live = InsLiveOverlay();
                List<InsDay> inDays = new List<InsDay>(2);
                for (int i = 0; i < W; i++)
                {
                    AirDaysOf(AirYmd(today - W + 1 + i), live, inDays);
                    for (int d = 0; d < inDays.Count; d++)
                    {
                        Dictionary<string, InsProd> bag = inDays[d].Prods;
                        foreach (KeyValuePair<string, InsProd> kv in bag)
                        {
                            InsProd v = kv.Value;
                            // Non-positive sold quantities add nothing. A key is first recorded on
                            // its first positive sale, and its id, barcode and name come from that
                            // entry.
                            if (v.SoldQty <= 0) continue;
                            double[] row;
                            if (!rows.TryGetValue(kv.Key, out row))
                            {
                                row = new double[W];
                                rows[kv.Key] = row;
                                InsAgg a = new InsAgg();
                                a.Key = kv.Key;
                                a.Id = v.Id;
                                a.Bc = v.Bc;
                                a.Name = v.Name;
                                aggs[kv.Key] = a;
                            }
                            row[i] += v.SoldQty;
                        }
                    }
                    // Yields the time slice after days i = 7, 15, 23 and so on.
                    if ((i & 7) == 7) Thread.Sleep(0);
                }
            }
            // InsResolve fills each aggregate's product. Several sales keys resolving to one
            // product are summed into one row, and unresolved or removed products drop out.
            InsResolve(aggs);
            Dictionary<ProdLite, double[]> sold = new Dictionary<ProdLite, double[]>();
            foreach (KeyValuePair<string, InsAgg> kv in aggs)
            {
                ProdLite p = kv.Value.P;
                if (p == null || p.Gone) continue;
                double[] row;
                if (!sold.TryGetValue(p, out row)) { row = new double[W]; sold[p] = row; }
                double[] src = rows[kv.Key];
                for (int i = 0; i < W; i++) row[i] += src[i];
            }
            // --- ② 当前库存（建候选前先读一遍，避免持 _alzLock 压 _prodIdxLock）---
            List<AlzCand> raw = new List<AlzCand>();
            List<ProdLite> soldKeys = new List<ProdLite>(sold.Keys);
            // Walks the sold products in batches of 2000 and releases _prodIdxLock between
            // batches. Products with more than 5 shop units are dropped here, before the finer
            // stock rule.
            for (int st = 0; st < soldKeys.Count; )
            {
                int e = Math.Min(soldKeys.Count, st + 2000);
                lock (_prodIdxLock)
                {
                    for (; st < e; st++)
                    {
                        ProdLite p = soldKeys[st];
                        if (p.Gone || p.StockShop > 5) continue;
                        AlzCand c = new AlzCand();
                        c.P = p;
                        c.Key = AlzKeyOf(p);
                        c.Stock = p.StockShop;
                        if (c.Key.Length == 0) continue;
                        raw.Add(c);
                    }
                }
                Thread.Sleep(0);
            }
            lock (_airLock)
            {
                AirInLoadLocked();
                for (int i = 0; i < raw.Count; i++)
                {
                    // Inbound records are matched by trimmed lower-case barcode, and the last day
                    // entry is taken as LastIn. Products without a barcode or match keep the
                    // default.
                    string bk = (raw[i].P.Barcode ?? "").Trim().ToLowerInvariant();
                    AirIn A;
                    if (bk.Length > 0 && _airIn.TryGetValue(bk, out A) && A.Day.Count > 0)
                    {
                        raw[i].LastIn = A.Day[A.Day.Count - 1];
                    }
                }
            }
            // --- ③ 过滤规则 + 落盘 ---
            Dictionary<string, AlzCand> looseC =
                new Dictionary<string, AlzCand>(StringComparer.Ordinal);
            HashSet<string> looseKeys = new HashSet<string>(StringComparer.Ordinal);
            List<AlzRec> decided = new List<AlzRec>();
            string isoNow = AlzNow();
            string ymdShort = AirYmd(today).Replace("-", "");
            lock (_alzLock)
            {
                // Checked again under this lock because _alzSt is read below; after a successful
                // load it returns at once.
                if (!AlzLoadLocked()) return false;
                for (int k = 0; k < raw.Count; k++)
                {
                    AlzCand c = raw[k];
                    AlzSt cur;
                    _alzSt.TryGetValue(c.Key, out cur);
                    if (cur != null && cur.NoAuto) continue;                // 用户说不再提示
                    // 30 天内手动改过库存 → 不报
                    if (cur != null && cur.SetDn >= today - 30) continue;
                    double[] row = sold[c.P];                                // 近 28 天逐日销量（不落盘）
                    bool everyWeek = true;
                    double minWk = double.MaxValue;
                    // Week w covers row indices W − 7(w+1) to W − 7w − 1, so Wk[0] is the latest
                    // seven days. With W = 28, w = 0 reads 21..27 and w = 3 reads 0..6. Any week
                    // with no sales drops the product.
                    for (int w = 0; w < 4; w++)
                    {
                        double ws = 0;
                        for (int d = W - 7 * (w + 1); d < W - 7 * w; d++) ws += row[d];
                        c.Wk[w] = ws;
                        c.Sold28 += ws;
                        if (ws <= 0) everyWeek = false;                      // 近 4 周每周都卖
                        if (ws < minWk) minWk = ws;
                    }
                    if (!everyWeek) continue;
                    if (c.LastIn >= today - 30) continue;                    // 30 天内刚入库 → 不报
                    // 建档不足 30 天 → 不报
                    int cdn = AirDnOf(c.P.CreatedAt);
                    if (cdn >= today - 30) continue;
                    // The product is kept when stock is zero or negative, or no more than the
                    // weakest week. Example: weekly sales 3, 5, 2, 4 give minWk 2, so stock 2 is
                    // kept and stock 3 is dropped.
                    if (c.Stock > 0 && c.Stock > minWk) continue;            // 要像真空洞：库存比最少那周销量还少
                    // Every product passing the filters enters the loose set, even with an open
                    // suggestion; in that case only the journal record is skipped.
                    looseC[c.Key] = c;
                    looseKeys.Add(c.Key);
                    if (cur == null || cur.SugUid.Length == 0)
                    {
                        AlzRec r = new AlzRec();
                        // The uid is "ls", the day and the product id, plus the sanitized key when
                        // the id is not positive; for example, id 42 gives ls<yyyymmdd>-42. A
                        // clash with a known uid tries suffixes -2 up to -99.
                        r.Uid = "ls" + ymdShort + "-" + c.P.Id.ToString(CultureInfo.InvariantCulture)
                            + (c.P.Id > 0 ? "" : "-" + AlzSafe(c.Key));
                        string baseU = r.Uid;
                        for (int n = 2; _alzByUid.ContainsKey(r.Uid) && n < 100; n++)
                            r.Uid = baseU + "-" + n.ToString(CultureInfo.InvariantCulture);
                        r.Act = "sug";
                        r.At = isoNow;
                        r.Dn = today;
                        r.Id = c.P.Id.ToString(CultureInfo.InvariantCulture);
                        r.Bc = c.P.Barcode ?? "";
                        r.Name = AcName(c.P);
                        r.Before = c.Stock;
                        r.Sold28 = c.Sold28;
                        r.Wk = new double[] { c.Wk[3], c.Wk[2], c.Wk[1], c.Wk[0] };  // 近 4 周由远到近
                        decided.Add(r);
                    }
                }
                // If the append fails, the previous loose set and candidates stay, and the step
                // reports failure so HaiAlzStep retries.
                if (decided.Count > 0 && !AlzAppendLocked(decided)) return false;
                _alzCand = looseC;
                _alzLoose = looseKeys;
            }
            // Suggestion events are published after _alzLock is released.
            for (int i = 0; i < decided.Count; i++) AlzRevEv(decided[i]);
            if (decided.Count > 0)
            {
                try { BootLog.Mark("[host] ai-loose sug n=" + decided.Count); } catch { }
            }
            return true;
        }

        /// <summary>
        /// Keeps ASCII letters, digits, '-' and '_', and cuts the result to 30 characters; null
        /// gives an empty string. Example: "ab c/12" becomes "abc12".
        /// </summary>
        static string AlzSafe(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < (s ?? "").Length; i++)
            {
                char c = s[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || c == '-' || c == '_') sb.Append(c);
            }
            return sb.Length > 30 ? sb.ToString(0, 30) : sb.ToString();
        }

        // ---------------- 改库存并推送 products[] + stocks[] ----------------
        void AlzApply(List<AlzOp> ops)
        {
            // Lock order is _stkImportLock, then _prodIdxLock. _liveLock is taken only after both
            // are released.
            if (ops == null || ops.Count == 0) return;
            List<string> products = new List<string>();
            List<string> stocks = new List<string>();
            string utc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            lock (_stkImportLock)
            {
                lock (_prodIdxLock)
                {
                    for (int i = 0; i < ops.Count; i++)
                    {
                        AlzOp o = ops[i];
                        ProdLite p = o.P;
                        if (p == null || p.Gone) continue;
                        // "ai-" plus the op uid is remembered as a finished import, so a repeated
                        // op is skipped.
                        string opId = "ai-" + o.Uid;
                        if (StkImportDoneLocked(opId) != null) continue;
                        double was = p.StockShop;
                        // A zero op acts only on negative stock, raising it to StockFloor(0); for
                        // example, was −3 gives delta +3. An add op uses its own amount. Zero, NaN
                        // or infinite deltas, and results equal to the old stock, are skipped.
                        double delta = o.Zero ? -was : o.Add;
                        if (o.Zero && was >= 0) continue;
                        if (delta == 0 || double.IsNaN(delta) || double.IsInfinity(delta)) continue;
                        double s = StockFloor(was + delta);
                        if (s == was) continue;
                        p.StockShop = s;
                        p.StockUpdatedAt = utc;
                        CodeStockOpLocked(p, null, was, s, "ai", o.Uid);
                        string ns = NumInv(s);
                        StringBuilder pb = new StringBuilder();
                        pb.Append("{\"importUpsert\":true,\"id\":").Append(p.Id);
                        pb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(p.Barcode ?? ""));
                        pb.Append(",\"stock\":").Append(ns);
                        pb.Append(",\"stockShop\":").Append(ns);
                        pb.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(utc));
                        pb.Append(",\"stockUpdatedAt\":").Append(PrinterBridge.JsonQuote(utc));
                        pb.Append('}');
                        products.Add(pb.ToString());
                        stocks.Add(StocktakeLiveFromLite(p, s, utc));
                        StkImportRememberLocked(opId, "{\"ok\":true}");
                        // Only applied ops get Done and their before, after and actual delta;
                        // skipped ops keep their fields.
                        o.Before = was;
                        o.After = s;
                        o.Add = delta;
                        o.Done = true;
                    }
                }
            }
            if (products.Count == 0) return;      // 没可动的就不动
            // The revision is bumped, and the rows are adopted into live data, saved and scheduled
            // for merge, so readers of live data see the new stock.
            try { TouchProdIdxRev(); } catch { }
            lock (_liveLock)
            {
                AdoptLiveProductsLocked(products);
                AdoptLiveStocksLocked(stocks);
                _liveMemRev++;
                RebuildRecentSalesCacheLocked();
            }
            SaveLiveTicketsOutside();
            try { ScheduleLiveMerge(); } catch { }
            // The same rows go out as one products-and-stocks payload to live listeners. Unless
            // this hub is a slave, they also go to peers on a pool thread, where push errors are
            // swallowed.
            StringBuilder sb = new StringBuilder("{\"products\":[");
            for (int i = 0; i < products.Count; i++) { if (i > 0) sb.Append(','); sb.Append(products[i]); }
            sb.Append("],\"stocks\":[");
            for (int i = 0; i < stocks.Count; i++) { if (i > 0) sb.Append(','); sb.Append(stocks[i]); }
            sb.Append("]}");
            string payload = sb.ToString();
            NotifyLiveIngest(payload);
            if (HubKind() != "slave")
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { PushIngestToPeers(payload, ""); } catch { }
                });
        }

        /// <summary>
        /// Local time in a fixed invariant format; this is the "at" value that AlzParse turns back
        /// into a day number through AirDnOf.
        /// </summary>
        static string AlzNow()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // ---------------- 接口 ----------------
        HttpRes AlzHandle(HttpReq req, string method, string kind)
        {
            if (kind == "run")
            {                                         // 手动：当日 _alzLastDay 清掉
                _alzLastDay = "";
                return null;
            }
            if (kind != "loose-log" && kind != "loose-undo" && kind != "loose-noauto"
                && kind != "loose-set" && kind != "loose-ignore") return null;
            if (kind == "loose-log")
            {
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return AlzLogJson(req);
            }
            // Changes need POST, owner permission and a body of 2 to 65536 bytes, decoded as
            // UTF-8. Any kind that is not set, ignore or undo goes to AlzNoAuto.
            if (method != "POST") return Json(405, "{\"ok\":false}");
            if (!AmPermOk(req, true))
                return Json(403, "{\"ok\":false,\"error\":\"owner\"}");
            byte[] bd = req != null ? req.Body : null;
            if (bd == null || bd.Length < 2 || bd.Length > 65536)
                return Json(400, "{\"ok\":false,\"error\":\"body\"}");
            string body = Encoding.UTF8.GetString(bd);
            if (kind == "loose-set") return AlzSet(req, body);
            if (kind == "loose-ignore") return AlzIgnore(req, body);
            if (kind == "loose-undo") return AlzUndo(req, body);
            return AlzNoAuto(req, body);
        }
    }
}
