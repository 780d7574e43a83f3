/*
 * Keeps per-day sales aggregates for an analysis endpoint and answers queries about them.
 * AiRefreshDays indexes the sales file by day. It re-reads only days whose signature or object
 * count changed, folds each sale in through AiAddSale and AiPackProds, then swaps in a new _aiDays
 * dictionary. AiSaveCache and AiLoadCache store _aiDays and the product key table in a
 * tab-separated file of K, D, E and P records. HandleAiAnalysis answers from the _aiSnap snapshot,
 * caches JSON per parameter set, and wakes background work when the snapshot is missing or the
 * sales file changed. The remaining helpers format numbers, dates and labels in zh, es or ca,
 * chosen by L: 0 is zh, 1 is es, anything else is ca.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
public sealed partial class HttpHost
{
    /// <summary>
    /// Returns false on a bad stream, an out-of-range position, a hash mismatch or any exception,
    /// so the caller can fall back. On success dirty is the number of days rebuilt plus days
    /// dropped, and 0 means _aiDays was left untouched.
    /// </summary>
    private bool AiRefreshDays(string path, out int dirty)
    {
        dirty = 0;
        // 两阶段：先建整体说明（定位，不解析 JSON），再按位置读回。只读一次但不解析未命中的天。
        RptIndex hr = new RptIndex();
        hr.posByDay = new Dictionary<string, List<RptPos>>(StringComparer.Ordinal);
        hr.sigByDay = new Dictionary<string, ulong>(StringComparer.Ordinal);
        hr.nByDay = new Dictionary<string, int>(StringComparer.Ordinal);
        try
        {
            // Sharing ReadWrite and Delete lets other writers keep the file open while it is read;
            // the per-object hash check further down detects content that moved meanwhile.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
            {
                RptIndexScan hs = new RptIndexScan();
                hs.index = hr;
                long fileLen = fs.Length;
                hs.seenObj = 0;
                // The scan callback reaches hr through hs.index, and everything below reads the
                // posByDay, sigByDay and nByDay maps it leaves in hr.
                bool ok = RptStreamObjects(fs, hs.OnObject);
                if (!ok) return false;   // 坏文件 → 调用方回退
                List<string> stale = new List<string>(), gone = new List<string>();
                foreach (var kv in hr.posByDay)
                {
                    AiDay cv;
                    // A cached day is reused only when both its signature and its object count
                    // match the fresh scan; a day missing from the cache is always stale.
                    if (!_aiDays.TryGetValue(kv.Key, out cv) || cv.Sig != hr.sigByDay[kv.Key] || cv.ObjN != hr.nByDay[kv.Key]) stale.Add(kv.Key);
                }
                // Days still cached but absent from the file are collected so they can be removed.
                foreach (var kv in _aiDays)
                    if (!hr.posByDay.ContainsKey(kv.Key)) gone.Add(kv.Key);
                Dictionary<string, AiDay> build = new Dictionary<string, AiDay>(StringComparer.Ordinal);
                if (stale.Count > 0)
                {
                    List<RptPos> want = new List<RptPos>();
                    // Sorting mixes positions from different days, so each position is mapped back
                    // to its day here.
                    Dictionary<RptPos, string> ymdOf = new Dictionary<RptPos, string>();
                    Dictionary<string, Dictionary<int, double[]>> accByDay = new Dictionary<string, Dictionary<int, double[]>>(StringComparer.Ordinal);
                    for (int s = 0; s < stale.Count; s++)
                    {
                        foreach (RptPos p in hr.posByDay[stale[s]]) { want.Add(p); ymdOf[p] = stale[s]; }
                        AiDay fresh = new AiDay();
                        fresh.Ymd = stale[s];
                        fresh.Sig = hr.sigByDay[stale[s]];
                        fresh.ObjN = hr.nByDay[stale[s]];
                        build[stale[s]] = fresh;
                        accByDay[stale[s]] = new Dictionary<int, double[]>();
                    }
                    // Reading in ascending offset order keeps the seeks moving forward through the
                    // file.
                    want.Sort(delegate (RptPos a, RptPos b) { return a.Off.CompareTo(b.Off); });
                    // Each day gets its own dedupe set, which InsParseSale uses to skip repeated
                    // sales within that day.
                    Dictionary<string, HashSet<string>> seenByDay = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                    byte[] buf = new byte[65536];
                    List<string> scratch = new List<string>();
                    for (int wi = 0; wi < want.Count; wi++)
                    {
                        RptPos p = want[wi];
                        // Bounds are checked against the length captured at scan time; a position
                        // past it means the file shrank or the index is off.
                        if (p.Off < 0 || p.Off + p.Len > fileLen) return false;
                        // The buffer grows to at least double its size, e.g. 65536 bytes and Len
                        // 100000 give max(100000, 131072) = 131072.
                        if (buf.Length < p.Len) buf = new byte[Math.Max(p.Len, buf.Length * 2)];
                        fs.Seek(p.Off, SeekOrigin.Begin);
                        int rr = 0;
                        // Read can return fewer bytes than asked, so it loops until the object is
                        // complete or the stream ends.
                        while (rr < p.Len) { int k = fs.Read(buf, rr, p.Len - rr); if (k <= 0) break; rr += k; }
                        // A short read or a hash that differs from the one recorded at scan time
                        // aborts the whole refresh with false.
                        if (rr != p.Len || RptHash(buf, 0, p.Len) != p.Hash) return false;   // 位置错位/被动过 → 回退重扫
                        string full = Encoding.UTF8.GetString(buf, 0, p.Len);
                        string ymd = ymdOf[p];
                        HashSet<string> seen;
                        if (!seenByDay.TryGetValue(ymd, out seen)) { seen = new HashSet<string>(StringComparer.Ordinal); seenByDay[ymd] = seen; }
                        AiAddSale(build[ymd], accByDay[ymd], full, seen, scratch);
                        // Yields after every 256 objects (wi = 255, 511, …).
                        if ((wi & 255) == 255) AiYield();
                    }
                    // Accumulators are packed only after every sale of every stale day has been
                    // added.
                    foreach (KeyValuePair<string, AiDay> kv in build) AiPackProds(kv.Value, accByDay[kv.Key]);
                }
                if (stale.Count > 0 || gone.Count > 0)
                {
                    // The update is made on a copy and then assigned, so anyone holding the old
                    // _aiDays reference never sees a half-updated dictionary.
                    Dictionary<string, AiDay> nd = new Dictionary<string, AiDay>(_aiDays, StringComparer.Ordinal);
                    for (int gi = 0; gi < gone.Count; gi++) nd.Remove(gone[gi]);
                    foreach (KeyValuePair<string, AiDay> kv in build) nd[kv.Key] = kv.Value;
                    _aiDays = nd;
                }
                dirty = stale.Count + gone.Count;
            }
            return true;
        }
        catch { return false; }
    }

    // 让出 CPU 给主进程（收银刚有操作时多让一些）。
    static void AiYield()
    {
        // When the cashier was active less than 3 seconds ago this sleeps 15 ms; otherwise
        // Sleep(0) only gives the rest of the time slice to ready threads.
        if (CashierQuietTicks() < TimeSpan.FromSeconds(3).Ticks) Thread.Sleep(15);
        else Thread.Sleep(0);
    }

    /// <summary>
    /// Turns the key → [quantity, amount] map into the parallel arrays PK, PQ and PA in the
    /// dictionary's enumeration order, narrowing the doubles to float.
    /// </summary>
    static void AiPackProds(AiDay d, Dictionary<int, double[]> acc)
    {
        int L = acc.Count, p = 0;
        d.PK = new int[L]; d.PQ = new float[L]; d.PA = new float[L];
        foreach (KeyValuePair<int, double[]> kv in acc)
        {
            d.PK[p] = kv.Key; d.PQ[p] = (float)kv.Value[0]; d.PA[p] = (float)kv.Value[1]; p++;
        }
    }

    // 把一张 sale 累加进当天聚合与单品累计。
    void AiAddSale(AiDay d, Dictionary<int, double[]> acc, string full, HashSet<string> seen, List<string> scratch)
    {
        // Payment parts and counts are added for every parsed sale, returns and canceled ones
        // included. Ticket count, ticket amount and the hourly split cover only sales that are
        // neither returns nor canceled.
        string body; string itemsJ; bool isRet; bool canceled;
        if (!InsParseSale(full, seen, out body, out itemsJ, out isRet, out canceled)) return;
        ShopTicketSync.DayCashSum cs = new ShopTicketSync.DayCashSum();
        cs.Keys = null;   // 去重已由 InsParseSale 完成
        ShopTicketSync.AddSalePayParts(cs, body, null);
        d.N += cs.N; d.Turnover += cs.Turnover; d.Cash += cs.Cash; d.Card += cs.Card;
        d.Bizum += cs.Bizum; d.Voucher += cs.Voucher; d.NReturn += cs.NReturn; d.ReturnAmt += cs.ReturnAmt;
        double total = RptNum(ShopTicketSync.JsonBare(body, "total"));
        if (!isRet && !canceled)
        {
            d.TkN++; d.TkAmt += total;
            string ca = ShopTicketSync.JsonStr(body, "created_at");
            if (ca.Length == 0) ca = ShopTicketSync.JsonStr(body, "createdAt");
            int hh;
            // The hour is read from characters 11–12 of the timestamp; e.g. when those are "14",
            // total is added to HourAmt[14]. Short or non-numeric values are skipped.
            if (ca.Length >= 13 && int.TryParse(ca.Substring(11, 2), NumberStyles.Integer, Inv, out hh) && hh >= 0 && hh < 24)
                d.HourAmt[hh] += total;
        }
        string empRaw = ShopTicketSync.JsonStr(full, "cashier").Trim();
        AiEmp em = null;
        // The cashier "Web" (any case) is not counted. Employees are keyed by lowercase name, and
        // the spelling seen first is kept as Name.
        if (empRaw.Length > 0 && !string.Equals(empRaw, "Web", StringComparison.OrdinalIgnoreCase))
        {
            string ek = empRaw.ToLowerInvariant();
            if (!d.Emps.TryGetValue(ek, out em)) { em = new AiEmp(); em.Name = empRaw; d.Emps[ek] = em; }
            // Returns add the absolute total, so RetAmt grows even when the ticket total is
            // negative.
            if (isRet) { em.RetN++; em.RetAmt += Math.Abs(total); }
            else if (!canceled) { em.TkN++; em.Amt += total; }
        }
        if (canceled) return;   // 整单作废：不计单品
        InsEachItem(itemsJ, scratch);
        for (int it = 0; it < scratch.Count; it++)
        {
            string item = scratch[it];
            double q = RptNum(ShopTicketSync.JsonBare(item, "quantity"));
            double sub = RptNum(ShopTicketSync.JsonBare(item, "subtotal"));
            string qunn, barcode, torrelorBid;
            string hash = InsItemKey(item, out qunn, out barcode, out torrelorBid);
            // Lines on return tickets, or with a negative quantity, are forced negative in both
            // fields; e.g. a return line with q=2 and sub=5 adds -2 and -5.
            bool neg = isRet || q < 0;
            double qReal = neg ? -Math.Abs(q) : q, subReal = neg ? -Math.Abs(sub) : sub;
            // The product accumulator is keyed by the int AiKey returns for this line.
            int kk = AiKey(hash, torrelorBid);
            double[] pv;
            if (!acc.TryGetValue(kk, out pv)) { pv = new double[2]; acc[kk] = pv; }
            pv[0] += qReal; pv[1] += subReal;
            // Discount and price-change statistics use only non-return lines of a counted cashier.
            if (em != null && !isRet)
            {
                em.Lines++;
                // 折扣金额 = 原价×数量 − 实付。
                double dr = RptNum(ShopTicketSync.JsonBare(item, "discount"));
                string op = ShopTicketSync.JsonBare(item, "orig_price");
                double q2 = Math.Abs(q);
                double smPer = Math.Max(0, RptNum(ShopTicketSync.JsonBare(item, "sm_off")));
                // The effective unit price adds the per-unit share of sm_off; e.g. unit_price
                // 2.00, sm_off 1.00 and |q| 4 give 2.25.
                double fas = RptNum(ShopTicketSync.JsonBare(item, "unit_price")) + (q2 > 0 ? smPer / q2 : 0);
                // orig_price is used when present and not the literal "null"; otherwise the
                // effective price stands in.
                double orig = op.Length > 0 && op != "null" ? RptNum(op) : fas;
                sub = Math.Abs(sub) + smPer;   // 实付计入行内 sm_off
                // With a discount, e.g. orig 3, |q| 2 and paid 4.5, 1.5 is added and only positive
                // results count. Without a discount, a line with orig_price differing from the
                // effective price by more than 0.005 and a non-empty qunn counts as a price change
                // of (orig − fas) × |q|, which can be negative.
                if (dr > 0.0001)
                {
                    em.DiscN++;
                    double fixDisc = orig * Math.Abs(q) - Math.Abs(sub);
                    if (fixDisc > 0) em.DiscAmt += fixDisc;
                }
                else if (op.Length > 0 && op != "null" && Math.Abs(fas - orig) > 0.005 && qunn.Length > 0) { em.PriceN++; em.PriceAmt += (orig - fas) * q2; }
            }
        }
    }

    // 制表符/换行换成空格，免得破坏缓存行格式。
    static string AiClean(string s)
    {
        // Null and empty both give "".
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            sb.Append(c == '\t' || c == '\r' || c == '\n' ? ' ' : c);
        }
        return sb.ToString();
    }

    // R = shortest round-trip; exact for the integers/0.01-grid we store
    static string AiF(double v) { return Math.Round(v, 4).ToString("R", Inv); }

    /// <summary>
    /// Writes to a .tmp file and then replaces or renames it, so readers of the final path never
    /// see a half-written cache. The layout is a magic line, K lines in key-index order, and then
    /// for each day one D line, its E lines and one P line.
    /// </summary>
    private void AiSaveCache()
    {
        string final = AiCacheFile(); string tmp = final + ".tmp";
        // _aiDays is read once, so the whole save uses one consistent dictionary even if a refresh
        // swaps it meanwhile.
        Dictionary<string, AiDay> days = _aiDays;
        string[] keys, names;
        // Keys and names are copied under the same lock so index i means the same product in both
        // arrays; P records depend on that order.
        lock (_aiKeyLock) { keys = _aiKeys.ToArray(); names = _aiKeyNames.ToArray(); }
        using (StreamWriter sw = new StreamWriter(tmp, false, new UTF8Encoding(false), 64 * 1024))
        {
            sw.Write(AiCacheMagic); sw.Write('\n');
            for (int i = 0; i < keys.Length; i++)
            {
                sw.Write("K\t"); sw.Write(AiClean(keys[i])); sw.Write('\t'); sw.Write(AiClean(names[i])); sw.Write('\n');
            }
            foreach (KeyValuePair<string, AiDay> kv in days)
            {
                AiDay d = kv.Value;
                // A D line has 15 tab-separated fields: tag, day, signature, ObjN, N, NReturn,
                // TkN, seven amounts, and the hour list; AiLoadCache requires at least 15.
                sw.Write("D\t" + d.Ymd + "\t" + d.Sig.ToString(Inv) + "\t" + d.ObjN + "\t" + d.N + "\t" + d.NReturn + "\t" + d.TkN + "\t"
                    + AiF(d.Turnover) + "\t" + AiF(d.Cash) + "\t" + AiF(d.Card) + "\t" + AiF(d.Bizum) + "\t" + AiF(d.Voucher) + "\t"
                    + AiF(d.ReturnAmt) + "\t" + AiF(d.TkAmt) + "\t");
                // The 24 hourly amounts go in one field, comma-separated.
                for (int h = 0; h < 24; h++) { if (h > 0) sw.Write(','); sw.Write(AiF(d.HourAmt[h])); }
                sw.Write('\n');
                foreach (KeyValuePair<string, AiEmp> ev in d.Emps)
                {
                    AiEmp e = ev.Value;
                    sw.Write("E\t" + AiClean(e.Name) + "\t" + e.TkN + "\t" + AiF(e.Amt) + "\t" + e.RetN + "\t" + AiF(e.RetAmt) + "\t"
                        + e.DiscN + "\t" + AiF(e.DiscAmt) + "\t" + e.PriceN + "\t" + AiF(e.PriceAmt) + "\t" + e.Lines + "\n");
                }
                sw.Write("P\t");
                // Products are written as key:qty:amount and joined by ';', e.g.
                // "3:2:5.5;7:1:1.2".
                for (int i = 0; i < d.PK.Length; i++) { if (i > 0) sw.Write(';'); sw.Write(d.PK[i].ToString(Inv)); sw.Write(':'); sw.Write(AiF(d.PQ[i])); sw.Write(':'); sw.Write(AiF(d.PA[i])); }
                sw.Write('\n');
            }
            sw.Flush();
        }
        // 已存在则用 Replace 换掉旧文件，否则直接改名。
        if (File.Exists(final)) File.Replace(tmp, final, null);
        else File.Move(tmp, final);
    }

    /// <summary>
    /// The cost must be positive, which also rejects NaN. With a positive price it may be at most
    /// three times that price (price 10 allows up to 30); without a price it must be below 200.
    /// </summary>
    static bool AiCostOk(ProdLite p)
    {
        if (p == null || !(p.Cost > 0)) return false;
        return p.Price > 0 ? p.Cost <= p.Price * 3 : p.Cost < 200;
    }

    /// <summary>
    /// Unparsable text yields 0 instead of failing.
    /// </summary>
    static double AiPd(string s) { double v; return double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : 0; }

    // 文件缺失或标记不符就不载入。
    private void AiLoadCache()
    {
        // State is replaced only after the whole file has been read; a missing file or a wrong
        // first line returns early and leaves the current keys and days as they were.
        string path = AiCacheFile();
        if (!File.Exists(path)) return;
        Dictionary<string, AiDay> days = new Dictionary<string, AiDay>(StringComparer.Ordinal);
        List<string> keys = new List<string>(), names = new List<string>();
        using (StreamReader sr = new StreamReader(path, Encoding.UTF8, false, 1 << 16))
        {
            string line = sr.ReadLine();
            if (line != AiCacheMagic) return;
            AiDay cur = null;
            while ((line = sr.ReadLine()) != null)
            {
                // Lines shorter than two characters are skipped.
                if (line.Length < 2) continue;
                char t = line[0]; string[] f = line.Split('\t');
                // K lines define the product index by their order, and P entries refer to those
                // positions.
                if (t == 'K' && f.Length >= 3) { keys.Add(f[1]); names.Add(f[2]); }
                else if (t == 'D' && f.Length >= 15)
                {
                    cur = new AiDay(); cur.Ymd = f[1];
                    ulong sg; ulong.TryParse(f[2], NumberStyles.Integer, Inv, out sg); cur.Sig = sg;
                    // Failed number parses leave the field at 0.
                    int.TryParse(f[3], out cur.ObjN);
                    int.TryParse(f[4], out cur.N); int.TryParse(f[5], out cur.NReturn); int.TryParse(f[6], out cur.TkN);
                    cur.Turnover = AiPd(f[7]); cur.Cash = AiPd(f[8]); cur.Card = AiPd(f[9]); cur.Bizum = AiPd(f[10]); cur.Voucher = AiPd(f[11]);
                    cur.ReturnAmt = AiPd(f[12]); cur.TkAmt = AiPd(f[13]);
                    string[] hs = f[14].Split(',');
                    for (int i = 0; i < 24 && i < hs.Length; i++) cur.HourAmt[i] = AiPd(hs[i]);
                    days[cur.Ymd] = cur;
                }
                else if (t == 'E' && cur != null && f.Length >= 11)
                {
                    // E lines attach to the most recent D line; any that appear before the first D
                    // are ignored.
                    AiEmp e = new AiEmp(); e.Name = f[1]; int.TryParse(f[2], out e.TkN); e.Amt = AiPd(f[3]);
                    int.TryParse(f[4], out e.RetN); e.RetAmt = AiPd(f[5]); int.TryParse(f[6], out e.DiscN); e.DiscAmt = AiPd(f[7]);
                    int.TryParse(f[8], out e.PriceN); e.PriceAmt = AiPd(f[9]); int.TryParse(f[10], out e.Lines);
                    cur.Emps[e.Name.ToLowerInvariant()] = e;
                }
                else if (t == 'P' && cur != null)
                {
                    string body = f.Length > 1 ? f[1] : "";
                    string[] pr = body.Length > 0 ? body.Split(';') : new string[0];
                    cur.PK = new int[pr.Length]; cur.PQ = new float[pr.Length]; cur.PA = new float[pr.Length];
                    int p = 0;
                    for (int i = 0; i < pr.Length; i++)
                    {
                        string[] c = pr[i].Split(':');
                        int ki; if (c.Length < 3 || !int.TryParse(c[0], out ki) || ki < 0 || ki >= keys.Count) continue;
                        cur.PK[p] = ki; cur.PQ[p] = (float)AiPd(c[1]); cur.PA[p] = (float)AiPd(c[2]);
                        p++;
                    }
                    if (p < pr.Length) { Array.Resize(ref cur.PK, p); Array.Resize(ref cur.PQ, p); Array.Resize(ref cur.PA, p); }
                }
            }
        }
        lock (_aiKeyLock)
        {
            _aiKeys.Clear(); _aiKeyNames.Clear(); _aiKeyId.Clear();
            // For duplicate keys, _aiKeyId keeps the first index.
            for (int i = 0; i < keys.Count; i++) { _aiKeys.Add(keys[i]); _aiKeyNames.Add(names[i]); if (!_aiKeyId.ContainsKey(keys[i])) _aiKeyId[keys[i]] = i; }
        }
        _aiDays = days;
    }

    private HttpRes HandleAiAnalysis(HttpReq req)
    {
        string sub = req != null ? req.Path : "";
        // Any period outside the six known values becomes "day".
        string period = (QueryVal(sub, "period") ?? "day").Trim().ToLowerInvariant();
        if (period != "day" && period != "week" && period != "month" && period != "year" && period != "all" && period != "close") period = "day";
        string from = YmdQuery(QueryVal(sub, "from")), to = YmdQuery(QueryVal(sub, "to"));
        // With only one valid bound, the other copies it; if from sorts after to, the two are
        // swapped.
        if (from.Length == 10 && to.Length != 10) to = from;
        if (to.Length == 10 && from.Length != 10) from = to;
        string tmp;
        if (from.Length == 10 && string.CompareOrdinal(from, to) > 0) { tmp = from; from = to; to = tmp; }
        bool showCost = QueryVal(sub, "cost") == "1";
        bool lite = QueryVal(sub, "lite") == "1";
        // Loopback requests that are not relayed get boss from the query alone. Remote requests
        // also need a non-blank user name that passes KbOwnerOk or HaiStaffAnoOk.
        bool local = req != null && IsLoopbackIp(req.RemoteIp) && !req.Relay;
        bool boss;
        if (local) boss = QueryVal(sub, "boss") == "1";
        else
        {
            string u = req != null && !string.IsNullOrEmpty(req.UserName) ? req.UserName : "";
            string kd = req != null && !string.IsNullOrEmpty(req.DeviceKind) ? req.DeviceKind : "";
            boss = QueryVal(sub, "boss") == "1" && u.Trim().Length > 0 && (KbOwnerOk(u) || HaiStaffAnoOk(u, kd));
        }
        // With no snapshot yet, the background worker is woken and a loading reply is returned at
        // once.
        AiSnap s = _aiSnap; if (s == null) { _aiWake.Set(); return Json(200, "{\"ok\":true,\"loading\":true,\"engine\":\"torrelor-ai-stats-1\"}"); }
        // 销售文件已变：照常用旧快照作答并标 stale，同时唤醒后台重建。
        bool refreshing = false;
        try
        {
            long sz, mt; bool ex;
            // The snapshot records the sales file's size and mtime (-1 and 0 when absent); any
            // difference marks the answer as refreshing and wakes a rebuild.
            if (SalesStat(SalesFile(), out sz, out mt, out ex) && (s.SB != (ex ? sz : -1) || s.ST != (ex ? mt : 0))) { refreshing = true; _aiWake.Set(); }
        }
        catch { }
        // 结果按参数缓存，快照代数或分钟变化即失效。
        DateTime now = DateTime.Now;
        // The stamp includes the snapshot generations and the current minute, so a cached answer
        // expires on a new snapshot or once a minute.
        string stamp = period + "|" + from + "|" + to + "|" + (boss ? 1 : 0) + (showCost ? 1 : 0) + (lite ? 1 : 0) + "|" + s.Gen + "|" + s.NowGen + "|" + now.ToString("yyyyMMddHHmm", Inv);
        lock (_aiRes)
        {
            KeyValuePair<string, string> hit;
            // A cached entry is used only when its stored stamp equals the current one.
            if (_aiRes.TryGetValue(period + "|" + from + "|" + to + "|" + (boss ? 1 : 0) + (showCost ? 1 : 0) + (lite ? 1 : 0), out hit) && hit.Key == stamp)
                return Json(200, AiStale(hit.Value, refreshing));
        }
        // below-normal：分析时别拖慢主进程/其它线程
        ThreadPriority tp = ThreadPriority.Normal;
        // The thread's priority is lowered for the analysis and restored in finally.
        try { tp = Thread.CurrentThread.Priority; Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; }
        catch { }
        try
        {
            Stopwatch sw = Stopwatch.StartNew();
            string bodyJ = AiAnalyze(s, period, from, to, boss, showCost, lite, now);
            // Removes the closing brace and appends the elapsed ms, which relies on AiAnalyze
            // returning a JSON object.
            bodyJ = bodyJ.Substring(0, bodyJ.Length - 1) + ",\"ms\":" + sw.ElapsedMilliseconds + "}";
            lock (_aiRes)
            {
                // The cache is bounded by clearing it entirely once it holds more than 40 entries.
                if (_aiRes.Count > 40) _aiRes.Clear();
                _aiRes[period + "|" + from + "|" + to + "|" + (boss ? 1 : 0) + (showCost ? 1 : 0) + (lite ? 1 : 0)] = new KeyValuePair<string, string>(stamp, bodyJ);
            }
            return Json(200, AiStale(bodyJ, refreshing));
        }
        catch (Exception ex) { return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(ex.GetType().Name + ": " + ex.Message) + "}"); }
        finally { try { Thread.CurrentThread.Priority = tp; } catch { } }
    }

    // 末尾插 stale 标记。
    static string AiStale(string json, bool stale)
    {
        // Relies on json ending in '}' and adds the stale flag as the last member.
        return json.Substring(0, json.Length - 1) + ",\"stale\":" + (stale ? "true" : "false") + "}";
    }

    // ---- AI 统计：本地规则引擎，自然语言播报 -------------------------

    static DateTime AiDt(string ymd)
    {
        DateTime d;
        // A string that is not yyyy-MM-dd falls back to today's date.
        return DateTime.TryParseExact(ymd, "yyyy-MM-dd", Inv, DateTimeStyles.None, out d) ? d : DateTime.Now.Date;
    }
    static string AiAdd(string ymd, int days) { return RptYmd(AiDt(ymd).AddDays(days)); }
    /// <summary>
    /// Days from a to b, rounded so daylight-saving hour shifts don't truncate.
    /// </summary>
    static int AiDiff(string a, string b) { return (int)Math.Round((AiDt(b) - AiDt(a)).TotalDays); }

    // ---- 播报 i18n --------------------------------------------------
    // 三语文本：zh / es / ca。
    static string[] T3(string zh, string es, string ca) { return new string[] { zh, es, ca }; }

    // 数字格式：es/ca 小数点 → 逗号、千分位 → 点；zh 维持原点/逗号。
    static string AiNumTxt(int L, double v, int dec)
    {
        string neg = v < 0 ? "-" : "";
        double a = Math.Abs(v);
        // Formats with invariant grouping first; for es/ca the two separators are then swapped
        // through a placeholder, e.g. 1234.5 with 2 decimals becomes "1,234.50", then "1.234,50".
        string s = a.ToString(dec == 0 ? "#,0" : "#,0." + new string('0', dec), Inv);
        if (L != 0)   // es/ca：千分位 逗号→点、小数点 点→逗号
        {
            s = s.Replace(",", "\u0001").Replace(".", ",").Replace("\u0001", ".");
        }
        return neg + s;
    }
    static string AiEur(int L, double v)
    {
        double a = Math.Abs(v);
        // Amounts of 100 or more drop decimals, e.g. 1234.4 gives "1.234 €" in es and "1,234 欧" in
        // zh.
        string s = AiNumTxt(L, v, a >= 100 ? 0 : 2);
        return L == 0 ? s + " 欧" : s + " €";
    }
    // 件数：非整数（称重商品）保留一位小数。
    static string AiQty(int L, double v)
    {
        // Values within 0.05 of a whole number print as integers (2.96 → "3"); otherwise one
        // decimal (2.5 → "2.5").
        return Math.Abs(v - Math.Round(v)) < 0.05 ? AiNumTxt(L, Math.Round(v), 0) : AiNumTxt(L, v, 1);
    }
    // 概率/回头率 —— 不足 1% 统一说「不到 1%」。
    static string AiProbTxt(int L, double p)
    {
        // Below 0.01 a fixed "less than 1%" phrase is used; otherwise the percentage is prefixed
        // with "about", e.g. 0.234 → "~23%".
        if (p < 0.01) return L == 1 ? "menos del 1%" : (L == 0 ? "不到 1%" : "menys de l'1%");
        string pct = AiPctTxt(p);
        return (L == 0 ? "约 " : "~") + pct;
    }
    // 百分比取整，不带符号。
    static string AiPctTxt(double r)
    {
        // The sign is dropped and the value rounded to a whole percent.
        return Math.Round(System.Math.Abs(r) * 100).ToString("0", Inv) + "%";
    }

    /// <summary>
    /// The weekday tables are indexed by DayOfWeek, so index 0 is Sunday.
    /// </summary>
    static string AiWd(int L, string ymd) { int w = (int)AiDt(ymd).DayOfWeek; return L == 1 ? AiWdEs[w] : (L == 0 ? AiWdZh[w] : AiWdCa[w]); }

    static string AiShortDate(int L, string ymd)
    {
        DateTime d = AiDt(ymd);
        // zh gives month then day with 月/日; es and ca give day/month.
        return L == 0 ? d.Month + "月" + d.Day + "日" : d.Day.ToString(Inv) + "/" + d.Month.ToString(Inv);
    }
    // 天窗口播报头（今天/Ayer/El miércoles 21/1/6月21日（周三））。
    static string AiDayLabel(int L, string ymd, string today)
    {
        // Today and yesterday get words; other days get the weekday plus a short date.
        if (ymd == today) return L == 1 ? "Hoy" : (L == 0 ? "今天" : "Avui");
        if (ymd == AiAdd(today, -1)) return L == 1 ? "Ayer" : (L == 0 ? "昨天" : "Ahir");
        if (L == 0) return AiShortDate(0, ymd) + "（" + AiWd(0, ymd) + "）";
        return (L == 1 ? "El " : "El ") + AiWd(L, ymd) + " " + AiShortDate(L, ymd);
    }

    static string AiWinLabel(int L, string period, string from, string to, string today)
    {
        // from, to and today are yyyy-MM-dd strings, so ordinal comparison orders them as dates;
        // thisPeriod means today falls inside the window.
        bool thisPeriod = string.CompareOrdinal(from, today) <= 0 && string.CompareOrdinal(to, today) >= 0;
        if (period == "day" || period == "close") return AiDayLabel(L, from, today);
        if (period == "week") return thisPeriod ? (L == 1 ? "Esta semana" : (L == 0 ? "本周" : "Aquesta setmana")) :
            (L == 1 ? "La semana " + AiShortDate(L, from) + "–" + AiShortDate(L, to) : (L == 0 ? AiShortDate(L, from) + "–" + AiShortDate(L, to) + " 这一周" : "La setmana " + AiShortDate(L, from) + "–" + AiShortDate(L, to)));
        if (period == "month")
        {
            DateTime dt = AiDt(from);
            return thisPeriod ? (L == 1 ? "Este mes" : (L == 0 ? "本月" : "Aquest mes")) :
                (L == 0 ? dt.Year + "年" + dt.Month + "月" : (L == 1 ? AiMonEs[dt.Month] + " " + dt.Year : AiMonCa[dt.Month] + " " + dt.Year));
        }
        // A past year is labeled by the first four characters of from.
        if (period == "year") return thisPeriod ? (L == 1 ? "Este año" : (L == 0 ? "今年" : "Aquest any")) : (L == 0 ? from.Substring(0, 4) + "年" : from.Substring(0, 4));
        // "all" and any other unmatched period get the all-dates label.
        return L == 1 ? "Todas las fechas" : (L == 0 ? "全部日期" : "Totes les dates");
    }

    static string AiCap(string s) { return string.IsNullOrEmpty(s) ? s : (char.ToUpperInvariant(s[0]) + s.Substring(1)); }
    static string AiLow(string s) { return string.IsNullOrEmpty(s) ? s : (char.ToLowerInvariant(s[0]) + s.Substring(1)); }
    static string AiProdName(int L, AiSnap s, int k)
    {
        // The name lookup tries the zh name (only for L 0), then Name, then the stored key name,
        // and finally "?".
        ProdLite m = k >= 0 && k < s.Prod.Length ? s.Prod[k] : null;
        if (m != null)
        {
            if (L == 0 && !string.IsNullOrEmpty(m.NameZh)) return m.NameZh.Trim();
            if (!string.IsNullOrEmpty(m.Name)) return m.Name.Trim();
        }
        string f = k >= 0 && k < s.KeyName.Length ? s.KeyName[k] : "";
        return f.Length > 0 ? f : "?";
    }
    static string AiCatOf(AiSnap s, int k) { ProdLite m = k >= 0 && k < s.Prod.Length ? s.Prod[k] : null; return m == null ? "" : (m.Category ?? "").Trim(); }
    /// <summary>
    /// The two placeholder category names are treated as empty and shown as the localized
    /// "unassigned" label.
    /// </summary>
    static string AiCatName(int L, string c) { if (c == "未分配" || c == "未分类") c = ""; if (c.Length > 0) return c; return L == 1 ? "Sin asignar" : (L == 0 ? "未分配" : "Sense assignar"); }
    // JSON 转义 + 多语言 i18n。
    static string AiJs(string s) { return JsonQuote(s ?? ""); }
    /// <summary>
    /// Reads the array in T3's order: zh, es, ca.
    /// </summary>
    static string AiJ3(string[] t) { return "{\"zh\":" + AiJs(t[0]) + ",\"es\":" + AiJs(t[1]) + ",\"ca\":" + AiJs(t[2]) + "}"; }
}
}
