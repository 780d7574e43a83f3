/*
 * Serves the memo HTTP endpoint and runs a sales-spike detector that proposes temporary stock
 * top-ups, keeping its suggestions and verdicts in monthly append-only JSONL files.
 * AmSpkLoadLocked builds the in-memory list _amSpk and its uid index _amSpkByUid from the previous
 * and current month's files. Every reader and writer holds _amSpkLock and loads before touching
 * them. AmSpikeStep is polled by a loop and decides when to hand AmSpikeCheck to a background
 * runner. AmSpikeCheck reads today's sales, appends new suggestion lines and emits review events;
 * AmSpikeJson feeds the card page, and AmSpikeJudge records one verdict per card. The file also
 * zeroes negative stock fields in ingest rows and starts a boot thread that runs NzRun once the
 * product index is ready, unless a done marker exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Globalization;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Answers GET with the current memo state, or only an unchanged marker when the caller's
        /// rev matches, and passes a parsed JSON object from POST to MemoApply, which also sets the
        /// status code.
        /// </summary>
        private HttpRes HandleMemos(string method, HttpReq req, bool loop, string device)
        {
            // When loop is false, slave hubs and unpaired or blocked callers get 403; when loop is
            // true these checks are skipped.
            if (!loop)
            {
                if (HubKind() == "slave")
                    return Json(403, "{\"ok\":false,\"error\":\"not_host\"}");
                if (IsBlocked(req, device) || !KeyPaired(req))
                    return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }

            if (method == "GET")
            {
                // rev hit → 只回 {unchanged}。
                string rev = QueryVal(req != null ? req.Path : "", "rev") ?? "";
                // With no rev value, or an empty one, a full read always follows.
                if (rev.Length > 0)
                {
                    string cur;
                    // The revision is read under _memoLock; if it differs from rev, control falls
                    // through to the full read below.
                    lock (_memoLock) cur = MemoRev();
                    if (rev == cur)
                        return Json(200, "{\"ok\":true,\"unchanged\":true,\"rev\":" + MemoQuote(cur)
                                       + ",\"hostNow\":" + MemoNowMs().ToString(CultureInfo.InvariantCulture) + "}");
                }
                int sc;
                // A null argument makes MemoApply read rather than change anything.
                string body = MemoApply(null, out sc);
                return new HttpRes(sc, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body));
            }

            if (method == "POST")
            {
                byte[] raw = req != null ? req.Body : null;
                if (raw == null || raw.Length == 0)
                    return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                // 4 << 20 is 4,194,304 bytes, so bodies of 4 MiB or more are refused before they
                // are decoded.
                if (raw.Length > 4 << 20)
                    return Json(413, "{\"ok\":false,\"error\":\"too large\"}");
                Dictionary<string, object> o;
                try
                {
                    // Surrounding whitespace and a leading UTF-8 byte order mark are removed so
                    // the parser sees the JSON text itself.
                    string txt = Encoding.UTF8.GetString(raw).Trim().TrimStart('\uFEFF');
                    // The as cast turns a valid but non-object JSON value, such as an array, into
                    // null, which is reported as bad json just like a parse error.
                    o = MiniJson.Parse(txt) as Dictionary<string, object>;
                }
                catch { o = null; }
                if (o == null)
                    return Json(400, "{\"ok\":false,\"error\":\"bad json\"}");
                int sc;
                string body = MemoApply(o, out sc);
                return new HttpRes(sc, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body));
            }
            // Methods other than GET and POST get 405.
            return Json(405, "{\"ok\":false}");
        }

        /// <summary>
        /// One log file per calendar month, named by the date's year and month digits, in the store
        /// directory.
        /// </summary>
        private string AmSpkFile(DateTime d)
        {
            return Path.Combine(StoreDir(),
                "auto-minmax-spike-" + d.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl");
        }

        // 读上月 + 当月日志，重建 _amSpk + _amSpkByUid；只保留近两天的建议行。
        private bool AmSpkLoadLocked()
        {
            // Once loaded, the cached list is reused; the files are read again only while _amSpk
            // is still null.
            if (_amSpk != null) return true;
            List<AmSpk> list = new List<AmSpk>();
            Dictionary<string, AmSpk> map = new Dictionary<string, AmSpk>(StringComparer.Ordinal);
            DateTime now = AmClock();
            // Day strings are compared ordinally against keepDay, so suggestion lines dated
            // earlier than two days ago are dropped.
            string keepDay = RptYmd(now.Date.AddDays(-2));
            // Reading the previous month as well keeps a two-day window intact when today is the
            // first or second of a month.
            DateTime[] ms = new DateTime[] { now.AddMonths(-1), now };
            try
            {
                for (int q = 0; q < ms.Length; q++)
                {
                    string mf = AmSpkFile(ms[q]);
                    if (!File.Exists(mf)) continue;
                    foreach (string ln in File.ReadAllLines(mf, Encoding.UTF8))
                    {
                        // Blank, short or non-object lines are skipped instead of failing the
                        // whole load.
                        if (ln.Length < 10 || ln[0] != '{') continue;
                        string tk = ShopTicketSync.JsonStr(ln, "t");
                        if (tk == "sug")
                        {
                            AmSpk s = new AmSpk();
                            s.Uid = ShopTicketSync.JsonStr(ln, "uid");
                            s.Day = ShopTicketSync.JsonStr(ln, "day");
                            // Lines with no uid, or older than keepDay, never enter the list.
                            if (s.Uid.Length == 0 || string.CompareOrdinal(s.Day, keepDay) < 0) continue;
                            // If a uid appears twice, the first line read wins and later copies
                            // are ignored.
                            if (map.ContainsKey(s.Uid)) continue;
                            s.At = ShopTicketSync.JsonStr(ln, "at");
                            int.TryParse(ShopTicketSync.JsonBare(ln, "id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Id);
                            s.Bc = ShopTicketSync.JsonStr(ln, "bc");
                            s.Name = ShopTicketSync.JsonStr(ln, "name");
                            s.Why = ShopTicketSync.JsonStr(ln, "why");
                            s.Today = AmParse(ShopTicketSync.JsonBare(ln, "today"), 0);
                            s.Base = AmParse(ShopTicketSync.JsonBare(ln, "base"), 0);
                            s.Stock = AmParse(ShopTicketSync.JsonBare(ln, "stock"), 0);
                            s.Min = AmParse(ShopTicketSync.JsonBare(ln, "min"), 0);
                            string mx = ShopTicketSync.JsonBare(ln, "max");
                            // A missing or null max means the product had no maximum; Max is then
                            // parsed from the same text.
                            s.HasMax = mx.Length > 0 && mx != "null";
                            s.Max = AmParse(mx, 0);
                            s.Pace = AmParse(ShopTicketSync.JsonBare(ln, "pace"), 0);
                            s.TempMax = AmParse(ShopTicketSync.JsonBare(ln, "tempMax"), 0);
                            s.Buy = AmParse(ShopTicketSync.JsonBare(ln, "buy"), 0);
                            int.TryParse(ShopTicketSync.JsonBare(ln, "pack"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Pack);
                            s.Hand = ShopTicketSync.JsonBare(ln, "hand") == "true";
                            list.Add(s);
                            map[s.Uid] = s;
                        }
                        else if (tk == "ok" || tk == "no")
                        {
                            // Verdict lines are matched through ref to a suggestion already read,
                            // so a verdict is kept only if its suggestion came earlier in file
                            // order and survived the day filter.
                            AmSpk o;
                            if (!map.TryGetValue(ShopTicketSync.JsonStr(ln, "ref"), out o)) continue;
                            // Only the first verdict for a suggestion counts; later ok or no lines
                            // for it are ignored.
                            if (o.Verdict.Length != 0) continue;
                            o.Verdict = tk;
                            o.VAt = ShopTicketSync.JsonStr(ln, "at");
                            o.By = ShopTicketSync.JsonStr(ln, "by");
                        }
                    }
                }
            }
            catch { return false; }
            // Both collections are published together only after every file was read.
            _amSpk = list;
            _amSpkByUid = map;
            return true;
        }

        /// <summary>
        /// Appends one line to the file of the current month by AmClock, whatever Day the line
        /// carries; returns false on any I/O failure.
        /// </summary>
        private bool AmSpkAppendLocked(string line)
        {
            try
            {
                Directory.CreateDirectory(StoreDir());
                // The file is written without a byte order mark, and each call adds exactly one
                // newline-terminated line.
                File.AppendAllText(AmSpkFile(AmClock()), line + "\n",
                    new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Produces the sug line that AmSpkLoadLocked parses back, so the key names here must match
        /// the loader's keys.
        /// </summary>
        private static string AmSpkLine(AmSpk s)
        {
            StringBuilder dg = new StringBuilder(400);
            dg.Append("{\"t\":\"sug\",\"uid\":").Append(JsonQuote(s.Uid));
            dg.Append(",\"day\":").Append(JsonQuote(s.Day));
            dg.Append(",\"at\":").Append(JsonQuote(s.At));
            dg.Append(",\"id\":").Append(s.Id);
            dg.Append(",\"bc\":").Append(JsonQuote(s.Bc));
            dg.Append(",\"name\":").Append(JsonQuote(s.Name));
            dg.Append(",\"why\":").Append(JsonQuote(s.Why));
            dg.Append(",\"today\":").Append(NumInv(s.Today));
            // Base is stored at two decimals and pace at one, so reloaded rows carry these rounded
            // values rather than the full doubles.
            dg.Append(",\"base\":").Append(NumInv(Math.Round(s.Base, 2)));
            dg.Append(",\"stock\":").Append(NumInv(s.Stock));
            dg.Append(",\"min\":").Append(NumInv(s.Min));
            // Writes null when HasMax is false, which is the value the loader turns back into
            // HasMax false.
            dg.Append(",\"max\":").Append(s.HasMax ? NumInv(s.Max) : "null");
            dg.Append(",\"pace\":").Append(NumInv(Math.Round(s.Pace, 1)));
            dg.Append(",\"tempMax\":").Append(NumInv(s.TempMax));
            dg.Append(",\"buy\":").Append(NumInv(s.Buy));
            dg.Append(",\"pack\":").Append(s.Pack);
            dg.Append(",\"hand\":").Append(s.Hand ? "true" : "false").Append('}');
            return dg.ToString();
        }

        /// <summary>
        /// Counts today's suggestions that have no verdict yet. It returns 0 when the lock cannot
        /// be taken within 200 ms or the load fails, so 0 does not prove there are none.
        /// </summary>
        private int AmSpikeOpenN()
        {
            if (!Monitor.TryEnter(_amSpkLock, 200)) return 0;
            try
            {
                if (!AmSpkLoadLocked()) return 0;
                string today = RptYmd(AmClock());
                int n = 0;
                for (int i = 0; i < _amSpk.Count; i++)
                    if (_amSpk[i].Day == today && _amSpk[i].Verdict.Length == 0) n++;
                return n;
            }
            finally { Monitor.Exit(_amSpkLock); }
        }

        /// <summary>
        ///   侦察循环每一轮都调 AmSpikeStep —— 它返回下次等多久（毫秒）。
        /// </summary>
        private int AmSpikeStep()
        {
            // While the feature is off, the loop is told to come back in 300000 ms (five minutes).
            lock (_amLock)
            {
                AmEnsureLoadedLocked();
                if (!_amCfg.On) return 300000;
            }
            DateTime now = AmClock();
            // At night the loop waits 600000 ms (ten minutes) and nothing is checked.
            if (AmIsNight(now)) return 600000;
            // Ticks since the last check started; AmSpikeCheck stamps _amSpkLastTicks when it
            // begins.
            long gap = DateTime.UtcNow.Ticks - Interlocked.Read(ref _amSpkLastTicks);
            long iv = TimeSpan.FromMinutes(60).Ticks;
            if (gap < iv)
            {
                // A tick is 100 ns, so dividing by 10000 gives milliseconds, clamped to 60 to 600
                // seconds. With 45 minutes elapsed, the remaining 900000 ms becomes 600000; with
                // 59.5 minutes elapsed, 30000 ms is raised to 60000.
                int d = (int)Math.Max(60 * 1000L, Math.Min(600 * 1000L, (iv - gap) / 10000L));
                return d;
            }
            // When CashierQuietTicks is below eight seconds, the check is deferred by
            // SlvMirFirstMs; once 90 minutes have passed, it runs regardless.
            if (CashierQuietTicks() < TimeSpan.FromSeconds(8).Ticks
                    && gap < TimeSpan.FromMinutes(90).Ticks) return SlvMirFirstMs;
            // The check runs through HaiRun at below-normal priority, and the loop looks again in
            // a minute, when the fresh stamp makes the gap small.
            HaiRun("minmax", delegate () { AmSpikeCheck(); }, ThreadPriority.BelowNormal);
            return 60000;
        }

        /// <summary>
        /// Returns a short status: off, norep, index, busy, sales_read, spike_read, write, or ok:N
        /// with the number of new suggestions.
        /// </summary>
        private string AmSpikeCheck()
        {
            // The stamp is set before any early return, so a failed check also waits out the
            // hourly interval.
            Interlocked.Exchange(ref _amSpkLastTicks, DateTime.UtcNow.Ticks);
            DateTime now = AmClock();
            _amSpkLastAt = AmNow();
            double maxW;
            lock (_amLock)
            {
                AmEnsureLoadedLocked();
                if (!_amCfg.On) return "off";
                // MaxW is copied out so _amLock is not held during the rest of the check.
                maxW = _amCfg.MaxW;
            }
            AmRepCache rep = AmRepGet();
            if (rep == null) return "norep";
            // A failure to build the index is ignored here; the ready flag checked next decides
            // whether to go on.
            try { EnsureProductIndex(); } catch { }
            if (!_prodIdxReady || _prodById == null) return "index";
            string today = RptYmd(now);

            // 今日已售：按 id|bc 收集当日销量。
            List<KeyValuePair<string, double>> agg = new List<KeyValuePair<string, double>>();
            // Waits at most five seconds for the report gate and gives up with busy instead of
            // blocking.
            if (!Monitor.TryEnter(_rptGate, 5000)) return "busy";
            try
            {
                int minD;
                bool okm = RptRefreshDays(out minD);
                // A failed refresh is tolerated while previously loaded days still exist.
                if (!okm && _rptDays == null) return "sales_read";
                Dictionary<string, RptDay> liveM = RptLiveOverlay();
                foreach (RptDay d in RptDaysIn(today, today, liveM))
                {
                    foreach (KeyValuePair<string, RptProd> kv in d.Prods)
                    {
                        RptProd pr = kv.Value;
                        if (pr.Id.Length == 0 && pr.Bc.Length == 0) continue;  // 无 id 也无条码 —— 没法对应商品
                        // Sales are only collected as id|bc keys here, and products are resolved
                        // later under _prodIdxLock, so the report gate and the index lock are
                        // never held at once.
                        agg.Add(new KeyValuePair<string, double>(pr.Id + "|" + pr.Bc, pr.Qty));
                    }
                }
            }
            finally { Monitor.Exit(_rptGate); }

            // 按商品合并销量。
            Dictionary<ProdLite, double> sold = new Dictionary<ProdLite, double>();
            Monitor.Enter(_prodIdxLock);
            try
            {
                for (int i = 0; i < agg.Count; i++)
                {
                    string key = agg[i].Key;
                    // The first bar splits the key: the id is before it and the barcode after it,
                    // and FindProdLiteLocked takes the barcode first.
                    int cut = key.IndexOf('|');
                    ProdLite o = null;
                    try { o = FindProdLiteLocked(key.Substring(cut + 1), key.Substring(0, cut)); }
                    catch { o = null; }
                    // Rows that map to no product, a gone product or a non-positive id are
                    // dropped.
                    if (o == null || o.Gone || o.Id <= 0) continue;
                    double cur;
                    sold.TryGetValue(o, out cur);
                    // Several report rows that resolve to the same product are summed, since
                    // TryGetValue leaves cur at 0 for a new key.
                    sold[o] = cur + agg[i].Value;
                }
            }
            finally { Monitor.Exit(_prodIdxLock); }
            // 营业时段按 09:00–21:00 计：已过小时数（1..12）与剩余小时数。
            double hour = now.Hour + now.Minute / 60.0;
            // At 13:30, hour is 13.5, hrs is 4.5 and left is 7.5. Before 10:00, hrs is held at 1,
            // and after 21:00, left is 0.
            double hrs = Math.Max(1.0, Math.Min(12.0, hour - 9.0));
            double left = Math.Max(0.0, 21.0 - hour);

            Dictionary<string, string> hand;
            // Hand-marked ids are copied under _amLock so that lock is released before _amSpkLock
            // is taken.
            lock (_amLock) hand = new Dictionary<string, string>(_amHand, StringComparer.Ordinal);
            List<AmSpk> fresh = new List<AmSpk>();
            Monitor.Enter(_amSpkLock);
            try
            {
                if (!AmSpkLoadLocked()) return "spike_read";
                // Maps product id to its suggestion for today, so each product gets at most one
                // card per day.
                Dictionary<int, AmSpk> pre = new Dictionary<int, AmSpk>();
                for (int i = 0; i < _amSpk.Count; i++)
                    if (_amSpk[i].Day == today) pre[_amSpk[i].Id] = _amSpk[i];
                foreach (KeyValuePair<ProdLite, double> kv in sold)
                {
                    ProdLite o = kv.Key;
                    double t = kv.Value;
                    if (t <= 0) continue;
                    AmRepRow r;
                    // Products need a report row with a positive weekly figure and a status of
                    // auto or hand.
                    if (!rep.ById.TryGetValue(o.Id, out r) || r.Week <= 0) continue;
                    if (r.St != "auto" && r.St != "hand") continue;
                    // The daily baseline is one seventh of the weekly figure.
                    double b = r.Week / 7.0;

                    double estock, mn, mx; bool hasMx; int pk;
                    Monitor.Enter(_prodIdxLock);
                    try
                    {
                        // Stock, min and max are read in one step under the index lock; a pack
                        // size of 1 or less becomes 0.
                        estock = o.StockShop; mn = o.MinStock; mx = o.MaxStock; hasMx = o.HasMaxStock;
                        pk = (o.PackQty > 1 ? o.PackQty : 0);
                    }
                    finally { Monitor.Exit(_prodIdxLock); }

                    // Pace is sales per elapsed trading hour, and left2 projects it over the whole
                    // trading day. Twelve sold by 13:30 gives a pace of about 2.67 and a
                    // projection of 32.
                    double pace = t / hrs;
                    double left2 = pace * (hrs + left);
                    // A surge needs at least three times the baseline and at least five more units
                    // than it; with a baseline of 2, twelve sold qualifies because 12 ≥ 6 and 10 ≥
                    // 5.
                    bool surge = t >= 3.0 * b && (t - b) >= 5;
                    // The min rule fires when stock is still at or above a set minimum, the
                    // current pace would take it below the minimum by 21:00, and the day projects
                    // to at least twice the baseline and at least three units above it.
                    bool tempMin = mn > 0 && estock >= mn && (estock - pace * left) < mn
                                   && left2 >= 2.0 * b && (t - b) >= 3;

                    AmSpk tg;
                    // An existing card for today is only refreshed in memory; nothing is
                    // rewritten, so after a reload it shows the values from when it was created.
                    if (pre.TryGetValue(o.Id, out tg))
                    {
                        tg.Today = t; tg.Stock = estock; tg.Pace = left2;
                    }
                    else if (surge || tempMin)
                    {
                        // The temporary ceiling starts from the product's own maximum when one is
                        // set, otherwise from the weekly figure times MaxW, rounded by AmRound
                        // with the pack size.
                        double tempMax = hasMx && mx > 0 ? mx : AmRound(r.Week * maxW, pk);
                        // Projected sales above the baseline are added, so a maximum of 20, a
                        // projection of 32 and a baseline of 2 give AmRound(50, pk).
                        double wantMax = AmRound(tempMax + Math.Max(0.0, left2 - b), pk);
                        double buy = wantMax - estock;
                        // A purchase is suggested only when the ceiling exceeds current stock;
                        // otherwise buy is 0.
                        buy = buy > 0 ? AmRound(buy, pk) : 0;
                        AmSpk s = new AmSpk();
                        s.Day = today;
                        s.At = AmNow();
                        // The uid combines today without dashes and the product id, so it repeats
                        // for the same product on the same day.
                        s.Uid = "sp-" + today.Replace("-", "") + "-" + o.Id.ToString(CultureInfo.InvariantCulture);
                        s.Id = o.Id;
                        s.Bc = o.Barcode ?? "";
                        s.Name = (o.Name ?? "").Length > 0 ? o.Name : (o.NameZh ?? "");
                        s.Why = (surge && tempMin) ? "x3,min" : (surge ? "x3" : "min");
                        s.Today = t; s.Base = b; s.Stock = estock; s.Min = mn; s.Max = mx; s.HasMax = hasMx;
                        s.Pace = left2; s.TempMax = wantMax; s.Buy = buy; s.Pack = pk; s.Hand = hand.ContainsKey(o.Id.ToString(CultureInfo.InvariantCulture));
                        // A uid already present in the index is never written twice.
                        if (_amSpkByUid.ContainsKey(s.Uid)) continue;
                        // The line is appended before memory changes, so memory holds only cards
                        // that reached the file; a write failure stops the loop with write.
                        if (!AmSpkAppendLocked(AmSpkLine(s))) return "write";
                        _amSpk.Add(s); _amSpkByUid[s.Uid] = s; pre[o.Id] = s;
                        fresh.Add(s);
                    }
                }
                // 清掉两天前的行，同步移出按 uid 的索引。
                string keep = RptYmd(now.Date.AddDays(-2));
                _amSpk.RemoveAll(delegate (AmSpk x) {
                    if (string.CompareOrdinal(x.Day, keep) >= 0) return false;
                    _amSpkByUid.Remove(x.Uid); return true; });
            }
            finally { Monitor.Exit(_amSpkLock); }
            // I/O 在锁外。
            for (int i = 0; i < fresh.Count; i++) AmSpkRevEv(fresh[i]);
            try { if (fresh.Count > 0) BootLog.Mark("[host] minmax-spike new=" + fresh.Count + " sold=" + sold.Count); }
            catch { }
            return "ok:" + fresh.Count;
        }

        /// <summary>侦察卡页面的数据：当日 + 昨日未判定的行。</summary>
        private string AmSpikeJson()
        {
            // Rows are collected newest first: all of today's cards plus yesterday's cards that
            // still lack a verdict.
            List<AmSpk> rows = new List<AmSpk>();
            DateTime now = AmClock();
            string today = RptYmd(now);
            string yesterday = RptYmd(now.Date.AddDays(-1));
            Monitor.Enter(_amSpkLock);
            try
            {
                if (!AmSpkLoadLocked()) return "{\"ok\":false,\"error\":\"read\"}";
                for (int i = _amSpk.Count - 1; i >= 0; i--)
                {
                    AmSpk s = _amSpk[i];
                    if (s.Day == today || (s.Day == yesterday && s.Verdict.Length == 0)) rows.Add(s);
                }
            }
            finally { Monitor.Exit(_amSpkLock); }
            // 库存 / 最小 / 最大取商品当前值，找不到商品时用卡上记录的值。
            StringBuilder sb = new StringBuilder(4096);
            sb.Append("{\"ok\":true,\"day\":").Append(JsonQuote(today));
            sb.Append(",\"checkedAt\":").Append(JsonQuote(_amSpkLastAt ?? ""));
            sb.Append(",\"night\":").Append(AmIsNight(now) ? "true" : "false");
            sb.Append(",\"rows\":[");
            int sent = 0;
            // At most 300 rows are sent.
            for (int i = 0; i < rows.Count && sent < 300; i++)
            {
                AmSpk s = rows[i];
                if (sent > 0) sb.Append(',');
                sent++;
                string nameZh = "";
                ProdLite o = null;
                // Live product values replace the ones stored on the card when the product is
                // found and not gone; otherwise the card's own snapshot is shown.
                try { o = FindProdLite(s.Bc, s.Id.ToString(CultureInfo.InvariantCulture)); } catch { o = null; }
                double stock = s.Stock;
                double mn = s.Min;
                double mx = s.Max;
                bool hasMx = s.HasMax;
                if (o != null && !o.Gone)
                {
                    Monitor.Enter(_prodIdxLock);
                    try
                    {
                        nameZh = o.NameZh ?? "";
                        stock = o.StockShop;
                        mn = o.MinStock;
                        mx = o.MaxStock;
                        hasMx = o.HasMaxStock;
                    }
                    finally { Monitor.Exit(_prodIdxLock); }
                }
                sb.Append("{\"sid\":").Append(JsonQuote(s.Uid));
                sb.Append(",\"day\":").Append(JsonQuote(s.Day));
                sb.Append(",\"at\":").Append(JsonQuote(s.At));
                sb.Append(",\"id\":").Append(s.Id);
                sb.Append(",\"bc\":").Append(JsonQuote(s.Bc));
                sb.Append(",\"name\":").Append(JsonQuote(s.Name));
                sb.Append(",\"nameZh\":").Append(JsonQuote(nameZh));
                sb.Append(",\"why\":").Append(JsonQuote(s.Why));
                sb.Append(",\"today\":").Append(RptQ(s.Today));
                // The page shows base at one decimal and pace as a whole number.
                sb.Append(",\"base\":").Append(NumInv(Math.Round(s.Base, 1)));
                sb.Append(",\"stock\":").Append(RptQ(stock));
                sb.Append(",\"min\":").Append(RptQ(mn));
                sb.Append(",\"max\":").Append(hasMx ? RptQ(mx) : "null");
                sb.Append(",\"pace\":").Append(NumInv(Math.Round(s.Pace)));
                sb.Append(",\"tempMax\":").Append(RptQ(s.TempMax));
                sb.Append(",\"buy\":").Append(RptQ(s.Buy));
                sb.Append(",\"pack\":").Append(s.Pack);
                sb.Append(",\"hand\":").Append(s.Hand ? "true" : "false");
                sb.Append(",\"verdict\":").Append(JsonQuote(s.Verdict));
                sb.Append(",\"vAt\":").Append(JsonQuote(s.VAt));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// 侦察卡判定 —— 按 {"sid":"…"} 找卡，只追加判定行，不改商品数据。
        /// </summary>
        private HttpRes AmSpikeJudge(HttpReq req, string t, bool ok)
        {
            // The card id comes from the sid field of the request text t; surrounding spaces are
            // trimmed.
            string sid = ShopTicketSync.JsonStr(t, "sid").Trim();
            AmSpk s = null;
            string by = KbUserCode(KbReqUser(req));
            string at = AmNow();
            Monitor.Enter(_amSpkLock);
            try
            {
                if (!AmSpkLoadLocked()) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
                // Unknown sids, including cards already pruned, are answered with 200 and ok false
                // rather than an HTTP error.
                if (sid.Length == 0 || !_amSpkByUid.TryGetValue(sid, out s))
                    return Json(200, "{\"ok\":false,\"error\":\"none\"}");
                // A card already judged keeps its first verdict, and the reply is marked dup.
                if (s.Verdict.Length > 0)
                    return Json(200, "{\"ok\":true,\"dup\":true,\"verdict\":" + JsonQuote(s.Verdict) + "}");
                string line = "{\"t\":" + JsonQuote(ok ? "ok" : "no")
                    + ",\"ref\":" + JsonQuote(sid) + ",\"at\":" + JsonQuote(at)
                    + ",\"by\":" + JsonQuote(by) + "}";
                // The verdict line is appended first, and the card changes in memory only when
                // that append succeeds, so memory and file agree after a reload.
                if (!AmSpkAppendLocked(line))
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                s.Verdict = ok ? "ok" : "no"; s.VAt = at; s.By = by;
            }
            finally { Monitor.Exit(_amSpkLock); }
            // The review line and the AI note are written after the lock is released; ok maps to
            // right and anything else to wrong.
            AmSpkRevRv(s, ok ? "right" : "wrong", at, by, req);
            KbNoteAi("minmax-spike", ok ? "ok" : "no",
                s.Bc.Length > 0 ? s.Bc : s.Id.ToString(CultureInfo.InvariantCulture), req, "ai");
            return Json(200, "{\"ok\":true,\"verdict\":" + JsonQuote(s.Verdict) + "}");
        }

        /// <summary>
        /// Prefixes the first eight hex digits of the SHA-1 of the device id, or host when that is
        /// unavailable, so the event and review lines for one card share the same uid.
        /// </summary>
        private string AmSpkRevUid(string sid)
        {
            string did = "";
            try { did = Sha1Hex(DeviceId() ?? ""); } catch { }
            return (did.Length >= 8 ? did.Substring(0, 8) : "host")
                   + "-host-mmspike-" + sid;
        }

        /// <summary>
        /// Appends the fields shared by event and review lines, starting with a comma, so the
        /// caller must already have written at least one field.
        /// </summary>
        private static void AmSpkRevIn(StringBuilder sb, AmSpk s)
        {
            sb.Append(",\"in\":{\"b\":").Append(JsonQuote(s.Bc));
            sb.Append(",\"name\":").Append(JsonQuote(s.Name));
            sb.Append(",\"today\":").Append(NumInv(s.Today));
            sb.Append(",\"base\":").Append(NumInv(Math.Round(s.Base, 2)));
            sb.Append(",\"stock\":").Append(NumInv(s.Stock));
            sb.Append(",\"min\":").Append(NumInv(s.Min));
            sb.Append(",\"max\":").Append(s.HasMax ? NumInv(s.Max) : "null");
            sb.Append(",\"pace\":").Append(NumInv(Math.Round(s.Pace, 1)));
            sb.Append(",\"hand\":").Append(s.Hand ? "true" : "false").Append('}');
            sb.Append(",\"ai\":{\"spike\":true,\"tempMax\":").Append(NumInv(s.TempMax));
            sb.Append(",\"buy\":").Append(NumInv(s.Buy));
            // changesMinMax is written as false, since a spike card never alters the product's min
            // or max.
            sb.Append(",\"changesMinMax\":false}");
            sb.Append(",\"why\":[\"today:").Append(NumInv(s.Today));
            sb.Append("\",\"base:").Append(NumInv(Math.Round(s.Base, 2)));
            sb.Append("\",\"rule:").Append(s.Why).Append("\"]");
            sb.Append(",\"model\":\"minmax-spike@r67\",\"src\":\"AutoMinMaxSpike\",\"ver\":")
              .Append(JsonQuote("3.9.558.73"));
        }

        /// <summary>侦察卡 → ev 行。</summary>
        private void AmSpkRevEv(AmSpk s)
        {
            // Builds the suggest event for a new card, dated by the card's creation time, with a
            // fixed score of 0.6.
            StringBuilder sb = new StringBuilder(PlRingN);
            sb.Append("{\"v\":1,\"uid\":").Append(JsonQuote(AmSpkRevUid(s.Uid)));
            sb.Append(",\"kind\":\"minmax-spike\",\"dv\":\"host\"");
            sb.Append(",\"aiAt\":").Append(JsonQuote(AlzIso(s.At)));
            sb.Append(",\"mode\":\"suggest\",\"score\":0.6");
            AmSpkRevIn(sb, s);
            sb.Append('}');
            AlzRevWrite("ev", s.At, sb.ToString());
        }

        /// <summary>判定 → rv 行。</summary>
        private void AmSpkRevRv(AmSpk s, string verdict, string at, string by, HttpReq req)
        {
            // The review id is the SHA-1 of uid|verdict, so the same verdict on the same card
            // always gives the same id.
            string uid = AmSpkRevUid(s.Uid);
            string user = KbReqUser(req);
            StringBuilder sb = new StringBuilder(640);
            sb.Append("{\"v\":1,\"t\":\"rev\",\"id\":")
                .Append(JsonQuote(Sha1Hex(uid + "|" + verdict)));
            sb.Append(",\"uid\":").Append(JsonQuote(uid));
            sb.Append(",\"kind\":\"minmax-spike\",\"dv\":").Append(JsonQuote(KbDevTag(req)));
            // The by field is left out when no user code is known.
            if (by.Length > 0) sb.Append(",\"by\":").Append(JsonQuote(by));
            // An empty user or one accepted by KbOwnerOk is recorded as owner; everyone else is
            // recorded as staff.
            sb.Append(",\"role\":").Append(JsonQuote(
                user.Length == 0 || KbOwnerOk(user) ? "owner" : "staff"));
            sb.Append(",\"aiAt\":").Append(JsonQuote(AlzIso(s.At)));
            sb.Append(",\"at\":").Append(JsonQuote(AlzIso(at)));
            sb.Append(",\"mode\":\"suggest\",\"verdict\":").Append(JsonQuote(verdict));
            sb.Append(",\"score\":0.6");
            AmSpkRevIn(sb, s);
            sb.Append('}');
            AlzRevWrite("rv", at, sb.ToString());
        }

        // 库存底线：负数视为零。
        internal static double StockFloor(double v) { return v > 0 ? v : 0; }

        /// <summary>
        /// Rewrites raw only for arrays in which a row changed. Any exception returns raw with the
        /// replacements made up to that point, and the lists themselves are changed in place.
        /// </summary>
        private string NzClampIngest(string raw, List<string> products, List<string> stocks)
        {
            try
            {
                if (NzClampRows(products)) raw = ReplaceIngestArrayJson(raw, "products", products);
                if (NzClampRows(stocks)) raw = ReplaceIngestArrayJson(raw, "stocks", stocks);
            }
            catch { }
            return raw;
        }

        /// <summary>扫描 ingest 产品/库存行数组，把负的库存字段归零；有改动时返回 true。</summary>
        private static bool NzClampRows(List<string> rows)
        {
            if (rows == null || rows.Count == 0) return false;
            bool any = false;
            for (int i = 0; i < rows.Count; i++)
            {
                string r = rows[i];
                // Rows whose text lacks a stock key, in any letter case, are skipped without
                // parsing.
                if (string.IsNullOrEmpty(r) || r.IndexOf("\"stock", StringComparison.OrdinalIgnoreCase) < 0) continue;
                string nr = NzClampRow(r);
                // Only rows whose text really changed are replaced and counted.
                if (!string.Equals(nr, r, StringComparison.Ordinal)) { rows[i] = nr; any = true; }
            }
            return any;
        }

        /// <summary>把一个行 JSON 的负 stockShop/stock 换为 0；其余内容一质不动。</summary>
        private static string NzClampRow(string row)
        {
            string outRow = row;
            // stockShop is handled before stock; values that are missing or not numbers are left
            // as they are.
            string[] fields = new string[] { "stockShop", "stock" };
            for (int f = 0; f < fields.Length; f++)
            {
                string nv = JsonNumber(outRow, fields[f]);
                if (nv.Length == 0) continue;
                double v;
                if (!double.TryParse(nv.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                // A negative value such as -3 is replaced by the literal 0.
                if (v < 0) outRow = PutJsonNumber(outRow, fields[f], "0");
            }
            return outRow;
        }

        /// <summary>
        /// The done marker in the store directory is what NzLoop checks to skip the run.
        /// </summary>
        private string NzLogFile() { return Path.Combine(StoreDir(), "neg-zero-log.jsonl"); }
        private string NzDoneFile() { return Path.Combine(StoreDir(), "neg-zero-done.json"); }

        private void NzBootStart()
        {
            // A background thread does not keep the process alive, and below-normal priority keeps
            // it behind foreground work.
            Thread th = new Thread(new ThreadStart(NzLoop));
            th.IsBackground = true;
            th.Priority = ThreadPriority.BelowNormal;
            th.Name = "TORRELOR-NEG-ZERO";
            th.Start();
        }

        private void NzLoop()
        {
            try
            {
                // Waits about 20 seconds in one-second steps, leaving early when _running becomes
                // false.
                for (int i = 0; i < 20 && _running; i++) Thread.Sleep(1000);
                // Slave hubs never run this pass.
                if (!_running || HubKind() == "slave") return;
                bool done;
                // If the marker cannot be checked, the pass is abandoned rather than risking a
                // second run.
                try { done = File.Exists(NzDoneFile()); } catch { return; }
                if (done) return;
                try { EnsureProductIndex(); } catch { }
                // With no ready index, the pass is logged and left for the next boot.
                if (!_prodIdxReady) { NzMark("index not ready, next boot"); return; }
                // 等正在进行的索引构建结束。
                bool gate = false;
                // Taking and at once releasing the build gate blocks only until a build that holds
                // it has finished.
                try { Monitor.Enter(_prodIdxBuildGate, ref gate); }
                finally { if (gate) Monitor.Exit(_prodIdxBuildGate); }
                NzRun();
            }
            catch (Exception e) { NzMark("error " + e.GetType().Name); }
        }
        /// <summary>
        /// Logging errors are swallowed so a logging failure never ends the thread.
        /// </summary>
        private static void NzMark(string msg)
        {
            try { BootLog.Mark("[host] neg-zero " + msg); } catch { }
        }
    }
}
