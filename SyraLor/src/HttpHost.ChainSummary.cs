/*
 * Builds the extra JSON fragments of a chain summary and keeps a file-backed list of chain alerts.
 * ChainSumExtraText loads daily report records for roughly the last month and resolves their
 * product keys once through ChainSumResolve. It then appends span comparisons (ChainCmpSpanJson),
 * an hourly analysis (ChainSumAnJson), cash counts (ChainSumCashJson), yesterday's top sellers and
 * a restock count, while ChainCmpOneJson gives one span's comparison on demand. The alert half
 * loads chain-alerts.json once into fields guarded by _chalLock, and ChalAdd appends alerts
 * deduplicated by kind, shop and day. ChainAlertTick runs the checks at most once a minute and
 * saves dirty state once more than 30 seconds have passed since the last save.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace SyraLor
{
    public sealed partial class HttpHost
    {

    /// <summary>Resol claus «codi|nom» a productes de l'índex, en
    /// tandes de 2000 per no retenir el bloqueig massa estona.</summary>
    Dictionary<string, ProdLite> ChainSumResolve(IEnumerable<string> keys)
    {
        // The result is keyed by the original "code|name" key, so callers can look it up with the
        // same keys that RptDay.Prods uses.
        var res = new Dictionary<string, ProdLite>(StringComparer.Ordinal);
        var todo = new List<string>();
        foreach (string k in keys)
            if (k.Length > 0 && k[0] != '~') todo.Add(k);
        // A failure while building the index is swallowed, and the readiness check below then
        // returns an empty map instead of throwing.
        try { EnsureProductIndex(); } catch { }
        if (!_prodIdxReady || _prodById == null) return res;
        int i = 0;
        while (i < todo.Count)
        {
            // Keys are handled in batches of 2000 and the lock is released between batches; for
            // example, 4500 keys take three passes of 2000, 2000 and 500.
            int end = Math.Min(todo.Count, i + 2000);
            lock (_prodIdxLock)
            {
                // The outer index i advances inside this loop, so the while loop resumes exactly
                // where the previous batch stopped.
                for (; i < end; i++)
                {
                    string key = todo[i];
                    // The key is split at the first '|': "123|Milk" gives head "123" and tail
                    // "Milk", and a key without a bar gives the whole key as head and an empty
                    // tail.
                    int bar = key.IndexOf('|');
                    string head = bar >= 0 ? key.Substring(0, bar) : key;
                    string tail = bar >= 0 ? key.Substring(bar + 1) : "";
                    ProdLite p = null;
                    try { p = FindProdLiteLocked(tail, head); } catch { p = null; }
                    // Products that are not found, throw during lookup or are marked Gone are left
                    // out, so callers treat them as having no cost.
                    if (p != null && !p.Gone) res[key] = p;
                }
            }
            // Si el caixer ha treballat fa poc, cedeix una mica de temps.
            Thread.Sleep(CashierQuietTicks() < TimeSpan.FromSeconds(5).Ticks ? 10 : 0);
        }
        return res;
    }

    /// <summary>
    /// Totals every report day whose key lies between from and to inclusive, which relies on day
    /// keys sorting in date order under ordinal comparison.
    /// </summary>
    string ChainCmpSpanJson(Dictionary<string, List<RptDay>> days, string from, string to,
        Dictionary<string, ProdLite> prodOf)
    {
        var agg = new RptAgg();
        // cost sums quantity times unit cost over the resolved lines that have a positive cost,
        // and cov sums the sales amount of those same lines. For example, 3 units costing 1.20 and
        // sold for 6.00 add 3.60 to cost and 6.00 to cov.
        double cost = 0, cov = 0;
        foreach (var d in days)
        {
            if (string.CompareOrdinal(d.Key, from) < 0 || string.CompareOrdinal(d.Key, to) > 0) continue;
            foreach (RptDay day in d.Value)
            {
                RptAddDay(agg, day);
                // Without prodOf, only ticket totals are gathered and the cost fields are not
                // emitted.
                if (prodOf == null) continue;
                foreach (var pr in day.Prods)
                {
                    ProdLite p;
                    if (prodOf.TryGetValue(pr.Key, out p) && p.Cost > 0)
                    {
                        cost += pr.Value.Qty * p.Cost;
                        cov += pr.Value.Amt;
                    }
                }
            }
        }
        var sb = new StringBuilder();
        sb.Append("{\"tkn\":").Append(agg.TkN).Append(",\"tka\":").Append(RptM(agg.TkAmt));
        if (prodOf != null)
            sb.Append(",\"cost\":").Append(RptM(cost)).Append(",\"cov\":").Append(RptM(cov));
        // The snapshot is read into a local once, so every day in the loop comes from the same
        // snapshot object.
        AiSnap snap = _aiSnap;
        if (snap != null && snap.Days != null)
        {
            var emps = new Dictionary<string, AiEmp>(StringComparer.Ordinal);
            DateTime d0 = RptDate(from), d1 = RptDate(to);
            // Walks each calendar day from from to to inclusive and skips days that are missing
            // from the snapshot or have no employee data.
            for (DateTime dt = d0; dt <= d1; dt = dt.AddDays(1))
            {
                AiDay ad;
                if (!snap.Days.TryGetValue(RptYmd(dt), out ad) || ad.Emps == null) continue;
                foreach (var e in ad.Emps)
                {
                    AiEmp acc;
                    // Totals are accumulated per employee key, and the first name seen for a key
                    // is kept.
                    if (!emps.TryGetValue(e.Key, out acc))
                    {
                        acc = new AiEmp();
                        acc.Name = e.Value.Name;
                        emps[e.Key] = acc;
                    }
                    acc.TkN += e.Value.TkN;
                    acc.Amt += e.Value.Amt;
                    acc.RetN += e.Value.RetN;
                    acc.RetAmt += e.Value.RetAmt;
                }
            }
            var list = new List<AiEmp>(emps.Values);
            // Employees are sorted by amount in descending order, the top 50 are emitted, and
            // names are cut to 40 characters.
            list.Sort((x, y) => y.Amt.CompareTo(x.Amt));
            sb.Append(",\"staff\":[");
            for (int r = 0; r < list.Count && r < 50; r++)
            {
                string u = list[r].Name ?? "";
                if (u.Length > 40) u = u.Substring(0, 40);
                if (r > 0) sb.Append(',');
                sb.Append("{\"u\":").Append(JsonQuote(u))
                  .Append(",\"n\":").Append(list[r].TkN)
                  .Append(",\"t\":").Append(RptM(list[r].Amt))
                  .Append(",\"rn\":").Append(list[r].RetN)
                  .Append(",\"ra\":").Append(RptM(list[r].RetAmt)).Append('}');
            }
            sb.Append(']');
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// The key selects a span through ChainSpanRange. An unknown span or missing day data gives
    /// null, and when cost is true, every product key in the span is resolved first so that the
    /// cost fields are included.
    /// </summary>
    string ChainCmpOneJson(string key, bool cost)
    {
        DateTime today = DateTime.Now.Date;
        string[] span = ChainSpanRange(key, today);
        if (span == null) return null;
        var days = ChainSumDays(span[0], span[1]);
        if (days == null) return null;
        Dictionary<string, ProdLite> prodOf = null;
        if (cost)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (List<RptDay> l in days.Values)
                foreach (RptDay d in l)
                    foreach (string k in d.Prods.Keys) keys.Add(k);
            prodOf = ChainSumResolve(keys);
        }
        return ChainCmpSpanJson(days, span[0], span[1], prodOf);
    }

    /// <summary>Extres del resum de la cadena: comparatives, anàlisi
    /// horària, arqueigs, més venuts i reposicions. Corre amb
    /// prioritat baixa per no frenar la caixa.</summary>
    string ChainSumExtraText()
    {
        // The current priority is kept so the finally block can restore it even when building
        // fails; priority changes that throw are ignored.
        ThreadPriority prio = Thread.CurrentThread.Priority;
        try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
        try
        {
            DateTime now = DateTime.Now;
            DateTime today = now.Date;
            string to = RptYmd(today);
            // Data is loaded from whichever is earlier, the start of the "lmonth" span or 28 days
            // back, so a single load serves every comparison span and the four previous
            // same-weekday samples.
            string from = ChainSpanRange("lmonth", today)[0];
            string from28 = RptYmd(today.AddDays(-28));
            if (string.CompareOrdinal(from28, from) < 0) from = from28;
            var days = ChainSumDays(from, to);
            if (days == null) return "";
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (List<RptDay> l in days.Values)
                foreach (RptDay d in l)
                    foreach (string k in d.Prods.Keys) keys.Add(k);
            // Products are resolved once and the result is shared by every comparison span and by
            // the top-seller list.
            var prodOf = ChainSumResolve(keys);
            var sb = new StringBuilder();
            sb.Append(",\"cmp\":{");
            // Each span named in ChainCmpSpans becomes a member of the "cmp" object, keyed by its
            // name.
            for (int n = 0; n < ChainCmpSpans.Length; n++)
            {
                string[] span = ChainSpanRange(ChainCmpSpans[n], today);
                if (n > 0) sb.Append(',');
                sb.Append(JsonQuote(ChainCmpSpans[n])).Append(':')
                  .Append(ChainCmpSpanJson(days, span[0], span[1], prodOf));
            }
            sb.Append('}');
            sb.Append(",\"an\":").Append(ChainSumAnJson(days, now));
            sb.Append(",\"cnt\":").Append(ChainSumCashJson(today));
            // The top-seller list is built for yesterday, not today.
            sb.Append(",\"top\":").Append(ChainSumTopJson(days, RptYmd(today.AddDays(-1)), prodOf));
            sb.Append(",\"rs\":").Append(ChainSumRestockN());
            return sb.ToString();
        }
        catch
        {
            // Any failure gives an empty string, so the caller appends no extra fields at all.
            return "";
        }
        finally
        {
            try { Thread.CurrentThread.Priority = prio; } catch { }
        }
    }

    /// <summary>
    /// Sums tickets, return count and absolute return amount over one day's records. The hour
    /// arrays are added into rather than reset, either array may be null to skip it, and a null
    /// list gives zeros.
    /// </summary>
    static void ChainDaySums(List<RptDay> l, double[] hourAmt, out int tkn, out int nret,
        out double ret, int[] hourN)
    {
        tkn = 0;
        nret = 0;
        ret = 0;
        if (l == null) return;
        foreach (RptDay d in l)
        {
            tkn += d.TkN;
            nret += d.NReturn;
            // Math.Abs makes the return total positive whichever sign the stored amount has.
            ret += Math.Abs(d.ReturnAmt);
            for (int h = 0; h < 24; h++)
            {
                if (hourAmt != null) hourAmt[h] += d.HourAmt[h];
                if (hourN != null) hourN[h] += d.HourN[h];
            }
        }
    }

    /// <summary>
    /// Expects at least 24 entries and writes them as a JSON array of money values, one per hour.
    /// </summary>
    static string ChainHours(double[] v)
    {
        var sb = new StringBuilder();
        sb.Append('[');
        for (int h = 0; h < 24; h++)
        {
            if (h > 0) sb.Append(',');
            sb.Append(RptM(v[h]));
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>Avui per hores, mitjana del mateix dia de les quatre
    /// setmanes anteriors, horari habitual per dia de la setmana i
    /// devolucions dels darrers dies.</summary>
    static string ChainSumAnJson(Dictionary<string, List<RptDay>> days, DateTime now)
    {
        DateTime today = now.Date;
        double[] ht = new double[24];
        int tkn, nret;
        double ret;
        List<RptDay> l;
        days.TryGetValue(RptYmd(today), out l);
        ChainDaySums(l, ht, out tkn, out nret, out ret, null);

        double[] h4 = new double[24];
        int n4 = 0;
        // Looks at the same weekday one to four weeks back. Only weeks with tickets count toward
        // n4, so a closed day does not pull the average down; for example, hour amounts 100, 80
        // and 120 with one empty week give 300 / 3 = 100.
        for (int w = 1; w <= 4; w++)
        {
            List<RptDay> wl;
            if (!days.TryGetValue(RptYmd(today.AddDays(-7 * w)), out wl)) continue;
            double[] wh = new double[24];
            int wt, wn;
            double wr;
            ChainDaySums(wl, wh, out wt, out wn, out wr, null);
            if (wt > 0)
            {
                n4++;
                for (int h = 0; h < 24; h++) h4[h] += wh[h];
            }
        }
        if (n4 > 0)
            for (int h = 0; h < 24; h++) h4[h] /= n4;

        int[][] open = new int[7][];
        int[] dayCnt = new int[7];
        for (int d = 0; d < 7; d++) open[d] = new int[24];
        int rd = 0, retN = 0;
        double retAmt = 0;
        // Looks back AmMinDays days, excluding today. Days outside the loaded window or with no
        // tickets are skipped.
        for (int i = 1; i <= AmMinDays; i++)
        {
            DateTime day = today.AddDays(-i);
            List<RptDay> dl;
            if (!days.TryGetValue(RptYmd(day), out dl)) continue;
            int[] hn = new int[24];
            int dt, dn;
            double dr;
            ChainDaySums(dl, null, out dt, out dn, out dr, hn);
            if (dt <= 0) continue;
            // DayOfWeek runs from Sunday = 0 to Saturday = 6 and indexes both open and dayCnt.
            int dow = (int)day.DayOfWeek;
            dayCnt[dow]++;
            for (int h = 0; h < 24; h++)
                if (hn[h] > 0) open[dow][h]++;
            rd++;
            retN += dn;
            retAmt += dr;
        }

        var sb = new StringBuilder();
        sb.Append("{\"h\":").Append(now.Hour).Append(",\"m\":").Append(now.Minute)
          .Append(",\"dow\":").Append((int)now.DayOfWeek)
          .Append(",\"ht\":").Append(ChainHours(ht))
          .Append(",\"h4\":").Append(ChainHours(h4))
          .Append(",\"n4\":").Append(n4)
          .Append(",\"oh\":[");
        for (int d = 0; d < 7; d++)
        {
            int first = -1, last = -1;
            if (dayCnt[d] > 0)
            {
                for (int h = 0; h < 24; h++)
                {
                    // hora oberta si hi ha hagut vendes almenys la meitat dels dies
                    if (open[d][h] * 2 >= dayCnt[d])
                    {
                        // The result is the first open hour and one past the last open hour, so
                        // gaps in between are not shown. For example, with 4 trading days an hour
                        // seen on 2 of them counts as open because 2 * 2 >= 4, and a weekday with
                        // no data gives [-1,-1].
                        if (first < 0) first = h;
                        last = h + 1;
                    }
                }
            }
            if (d > 0) sb.Append(',');
            sb.Append('[').Append(first).Append(',').Append(last).Append(']');
        }
        // Returns are averaged per trading day with tickets, and rd = 0 gives 0 instead of
        // dividing by zero.
        sb.Append("],\"rd\":").Append(rd)
          .Append(",\"r28n\":").Append(RptQ(rd > 0 ? (double)retN / rd : 0))
          .Append(",\"r28a\":").Append(RptM(rd > 0 ? retAmt / rd : 0)).Append('}');
        return sb.ToString();
    }

    /// <summary>Els deu productes més venuts (per quantitat) d'un dia.</summary>
    static string ChainSumTopJson(Dictionary<string, List<RptDay>> days, string ymd,
        Dictionary<string, ProdLite> prodOf)
    {
        List<RptDay> l;
        // A day with no records gives an empty array.
        if (!days.TryGetValue(ymd, out l)) return "[]";
        var sums = new Dictionary<string, double[]>(StringComparer.Ordinal);
        var info = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (RptDay d in l)
        {
            foreach (var pr in d.Prods)
            {
                ProdLite p = null;
                if (prodOf != null) prodOf.TryGetValue(pr.Key, out p);
                // Lines are grouped by barcode: the trimmed index barcode is preferred, then the
                // line's own barcode. The barcode is lowercased so case variants merge, and lines
                // without a barcode fall back to the product key.
                string bc = p != null && !string.IsNullOrEmpty(p.Barcode) ? p.Barcode.Trim() : pr.Value.Bc;
                string key = bc.Length > 0 ? bc.ToLowerInvariant() : pr.Key;
                double[] v;
                if (!sums.TryGetValue(key, out v))
                {
                    v = new double[2];
                    sums[key] = v;
                    // The barcode and name shown for a group come from the first line seen for
                    // that group.
                    info[key] = new[] { bc, RptProdName(p, pr.Value.Name) };
                }
                v[0] += pr.Value.Qty;
                v[1] += pr.Value.Amt;
            }
        }
        var list = new List<KeyValuePair<string, double[]>>();
        foreach (var kv in sums)
            if (kv.Value[0] > 0) list.Add(kv);
        list.Sort((x, y) => y.Value[0].CompareTo(x.Value[0]));
        var sb = new StringBuilder();
        sb.Append('[');
        // Takes the top ten by quantity and cuts names to 60 characters.
        for (int m = 0; m < list.Count && m < 10; m++)
        {
            string[] it = info[list[m].Key];
            string name = it[1] ?? "";
            if (name.Length > 60) name = name.Substring(0, 60);
            if (m > 0) sb.Append(',');
            sb.Append("{\"b\":").Append(JsonQuote(it[0] ?? ""))
              .Append(",\"n\":").Append(JsonQuote(name))
              .Append(",\"q\":").Append(RptQ(list[m].Value[0]))
              .Append(",\"a\":").Append(RptM(list[m].Value[1])).Append('}');
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>Últim arqueig d'avui i d'ahir (cash-logs.json), amb
    /// memòria cau per mida, data d'escriptura i dia.</summary>
    string ChainSumCashJson(DateTime d0)
    {
        try
        {
            // The cached JSON is reused while the file size, write time and day all match. A new
            // day rebuilds it even when the file is unchanged, because today and yesterday have
            // moved.
            string path = Path.Combine(StoreDir(), "cash-logs.json");
            var fi = new FileInfo(path);
            if (!fi.Exists) return "[]";
            if (fi.Length == _csxCashBytes && fi.LastWriteTimeUtc.Ticks == _csxCashTicks
                && _csxCashDay == RptYmd(d0))
                return _csxCashJson;
            // Files larger than KbOutboxMax are not parsed and give an empty array.
            if (fi.Length > KbOutboxMax) return "[]";
            object root = MiniJson.Parse(File.ReadAllText(path, Encoding.UTF8));
            var logs = root as List<object>;
            // Accepts either a bare array or an object that holds the array under "cashLogs".
            if (logs == null)
                logs = WsArr(WsGet(root as Dictionary<string, object>, "cashLogs"));
            string today = RptYmd(d0);
            string yesterday = RptYmd(d0.AddDays(-1));
            var last = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            var lastAt = new Dictionary<string, string>(StringComparer.Ordinal);
            int n = 0;
            foreach (object o in logs)
            {
                // At most 5000 entries are examined.
                if (++n > 5000) break;
                var row = o as Dictionary<string, object>;
                if (row == null || WsStr(row, "type") != "count") continue;
                string day = WsStr(row, "date");
                if (day != today && day != yesterday) continue;
                string at = WsStr(row, "created_at");
                string prev;
                // For each day, keeps the "count" row with the greatest created_at by ordinal
                // comparison; for equal stamps the earlier row wins.
                if (!lastAt.TryGetValue(day, out prev) || string.CompareOrdinal(prev, at) < 0)
                {
                    lastAt[day] = at;
                    last[day] = row;
                }
            }
            var sb = new StringBuilder();
            sb.Append('[');
            int c = 0;
            foreach (var kv in last)
            {
                if (c++ > 0) sb.Append(',');
                string at = WsStr(kv.Value, "created_at");
                // Keeps the first 19 characters of the stamp, which for ISO-style stamps drops
                // anything after the seconds.
                if (at.Length > 19) at = at.Substring(0, 19);
                sb.Append("{\"d\":").Append(JsonQuote(kv.Key))
                  .Append(",\"diff\":").Append(RptM(WsNum(kv.Value, "diff")))
                  .Append(",\"exp\":").Append(RptM(WsNum(kv.Value, "expected")))
                  .Append(",\"tot\":").Append(RptM(WsNum(kv.Value, "total")))
                  .Append(",\"at\":").Append(JsonQuote(at)).Append('}');
            }
            sb.Append(']');
            // The cache is updated only after a successful build, so an exception returns "[]" and
            // leaves the old cache in place.
            _csxCashJson = sb.ToString();
            _csxCashBytes = fi.Length;
            _csxCashTicks = fi.LastWriteTimeUtc.Ticks;
            _csxCashDay = today;
            return _csxCashJson;
        }
        catch
        {
            return "[]";
        }
    }

    int ChainSumRestockN()
    {
        try
        {
            // Returns -1 when restocking is off, no result exists yet or an error occurs;
            // otherwise returns the number of live rows.
            if (!AirLoadSet().On) return -1;
            AirRes res = _airRes;
            if (res == null) return -1;
            return AirLiveRows(res).Count;
        }
        catch
        {
            return -1;
        }
    }

    string ChainAlertFile()
    {
        return Path.Combine(StoreDir(), "chain-alerts.json");
    }

    /// <summary>
    /// Alert texts are stored in the order zh, es, ca, and ChalItemJson reads them by that index.
    /// </summary>
    static string[] ChalT(string zh, string es, string ca)
    {
        return new[] { zh, es, ca };
    }

    static string ChalEuro(double v)
    {
        // Swaps the dot for a decimal comma, so "12.50" from RptM becomes "12,50 €".
        return RptM(v).Replace('.', ',') + " €";
    }

    static long ChalLocalMs(DateTime local)
    {
        // Converts a local time to milliseconds since the Unix epoch in UTC.
        return (long)(local.ToUniversalTime()
            - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    void ChainAlertEnsureLoaded()
    {
        lock (_chalLock)
        {
            if (_chalLoaded) return;
            // The flag is set before reading, so a missing or unreadable file is not read again
            // and the defaults stay in place.
            _chalLoaded = true;
            var root = WsReadJsonFile(ChainAlertFile());
            var set = WsGet(root, "set") as Dictionary<string, object>;
            if (set != null) _chalSet = ChalParseSet(set, new ChalSet());
            foreach (object o in WsArr(WsGet(root, "items")))
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var it = new ChalItem();
                it.Id = WsStr(d, "id");
                it.Kind = WsStr(d, "kind");
                it.Shop = WsStr(d, "shop");
                it.Name = WsStr(d, "name");
                it.Day = WsStr(d, "day");
                it.At = (long)WsNum(d, "at");
                var t = WsGet(d, "t") as Dictionary<string, object>;
                if (t != null) it.T = ChalT(WsStr(t, "zh"), WsStr(t, "es"), WsStr(t, "ca"));
                // Items without an id are dropped.
                if (it.Id.Length > 0) _chalItems.Add(it);
            }
            var sent = WsGet(root, "sent") as Dictionary<string, object>;
            if (sent != null)
                foreach (var kv in sent) _chalSent[kv.Key] = kv.Value as string ?? "";
            foreach (object o in WsArr(WsGet(root, "briefs")))
            {
                var b = o as Dictionary<string, object>;
                if (b == null) continue;
                string day = WsStr(b, "day");
                string data = WsStr(b, "data");
                // Briefs are kept only when their day is 10 characters long and their data is not
                // empty, and each is stored as [day, at, data].
                if (day.Length == 10 && data.Length > 0)
                    _chalBriefs.Add(new[] { day,
                        ((long)WsNum(b, "at")).ToString(CultureInfo.InvariantCulture), data });
            }
        }
    }

    /// <summary>Llegeix la configuració; el que falta es pren de
    /// <paramref name="basis"/>.</summary>
    static ChalSet ChalParseSet(Dictionary<string, object> st, ChalSet basis)
    {
        // Each flag is taken from st when present, otherwise from basis. BriefAt is normalised to
        // two-digit hours and minutes, so "7:5" becomes "07:05", and an invalid time keeps
        // basis.BriefAt.
        var s = new ChalSet();
        s.Low = st.ContainsKey("low") ? WsBool(st, "low") : basis.Low;
        s.Ret = st.ContainsKey("ret") ? WsBool(st, "ret") : basis.Ret;
        s.Cash = st.ContainsKey("cash") ? WsBool(st, "cash") : basis.Cash;
        s.Off = st.ContainsKey("off") ? WsBool(st, "off") : basis.Off;
        s.Brief = st.ContainsKey("brief") ? WsBool(st, "brief") : basis.Brief;
        string at = st.ContainsKey("briefAt") ? WsStr(st, "briefAt").Trim() : basis.BriefAt;
        int hh, mm;
        if (ChalParseHm(at, out hh, out mm))
            s.BriefAt = hh.ToString("00") + ":" + mm.ToString("00");
        else
            s.BriefAt = basis.BriefAt;
        return s;
    }

    static bool ChalParseHm(string at, out int hh, out int mm)
    {
        hh = 0;
        mm = 0;
        if (string.IsNullOrEmpty(at)) return false;
        string[] p = at.Split(':');
        if (p.Length != 2) return false;
        // Requires exactly one colon and an in-range time, so "9:30" passes while "24:00" and
        // "9:30:00" fail.
        return int.TryParse(p[0], out hh) && int.TryParse(p[1], out mm)
            && hh >= 0 && hh < 24 && mm >= 0 && mm < 60;
    }

    static string ChalSetJson(ChalSet s)
    {
        return "{\"low\":" + (s.Low ? "true" : "false") +
            ",\"ret\":" + (s.Ret ? "true" : "false") +
            ",\"cash\":" + (s.Cash ? "true" : "false") +
            ",\"off\":" + (s.Off ? "true" : "false") +
            ",\"brief\":" + (s.Brief ? "true" : "false") +
            ",\"briefAt\":" + JsonQuote(s.BriefAt) + "}";
    }

    static void ChalItemJson(StringBuilder sb, ChalItem it)
    {
        sb.Append("{\"id\":").Append(JsonQuote(it.Id))
          .Append(",\"kind\":").Append(JsonQuote(it.Kind))
          .Append(",\"shop\":").Append(JsonQuote(it.Shop))
          .Append(",\"name\":").Append(JsonQuote(it.Name))
          .Append(",\"day\":").Append(JsonQuote(it.Day))
          .Append(",\"at\":").Append(it.At.ToString(CultureInfo.InvariantCulture))
          .Append(",\"t\":{\"zh\":").Append(JsonQuote(it.T[0]))
          .Append(",\"es\":").Append(JsonQuote(it.T[1]))
          .Append(",\"ca\":").Append(JsonQuote(it.T[2])).Append("}}");
    }

    void ChainAlertSave()
    {
        var sb = new StringBuilder();
        // The JSON is built under the lock and written after it is released, so file I/O does not
        // block ChalAdd. The dirty flag is cleared and the save time recorded before the write.
        lock (_chalLock)
        {
            if (!_chalDirty) return;
            _chalDirty = false;
            _chalSavedMs = ChainNowMs();
            sb.Append("{\"v\":1,\"set\":").Append(ChalSetJson(_chalSet)).Append(",\"items\":[");
            for (int i = 0; i < _chalItems.Count; i++)
            {
                if (i > 0) sb.Append(',');
                ChalItemJson(sb, _chalItems[i]);
            }
            sb.Append("],\"sent\":{");
            int c = 0;
            foreach (var kv in _chalSent)
            {
                if (c++ > 0) sb.Append(',');
                sb.Append(JsonQuote(kv.Key)).Append(':').Append(JsonQuote(kv.Value));
            }
            sb.Append("},\"briefs\":[");
            for (int i = 0; i < _chalBriefs.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // "at" is written unquoted because it holds the number string stored at load time.
                sb.Append("{\"day\":").Append(JsonQuote(_chalBriefs[i][0]))
                  .Append(",\"at\":").Append(_chalBriefs[i][1])
                  .Append(",\"data\":").Append(JsonQuote(_chalBriefs[i][2])).Append('}');
            }
            sb.Append("]}");
        }
        try
        {
            WriteAtomic(ChainAlertFile(), Encoding.UTF8.GetBytes(sb.ToString()));
        }
        catch { }
    }

    /// <summary>Afegeix una alerta si no s'ha enviat ja per a aquesta
    /// tenda i dia; poda les antigues.</summary>
    void ChalAdd(string kind, string shop, string name, string day, string[] t)
    {
        // The deduplication key is kind|shop|day, so only the first alert per kind, shop and day
        // is kept, whatever its name.
        string key = kind + "|" + shop + "|" + day;
        lock (_chalLock)
        {
            string prev;
            if (_chalSent.TryGetValue(key, out prev)) return;
            _chalSent[key] = day;
            var it = new ChalItem();
            it.At = ChainNowMs();
            // The id combines the timestamp with a running counter, so two alerts created in the
            // same millisecond still get different ids.
            it.Id = it.At.ToString(CultureInfo.InvariantCulture) + "-" + (++_chalSeq);
            it.Kind = kind;
            it.Shop = shop;
            it.Name = name ?? "";
            it.Day = day;
            it.T = t;
            // The newest alert goes first, then alerts older than OffinKeepRowMs are removed and
            // the list is capped at the 300 newest.
            _chalItems.Insert(0, it);
            long cut = it.At - OffinKeepRowMs;
            _chalItems.RemoveAll(x => x.At < cut);
            if (_chalItems.Count > 300)
                _chalItems.RemoveRange(300, _chalItems.Count - 300);
            // Sent keys whose day sorts before three days ago are forgotten, which again relies on
            // ordinal date order.
            string oldDay = RptYmd(DateTime.Now.Date.AddDays(-3));
            var drop = new List<string>();
            foreach (var kv in _chalSent)
                if (string.CompareOrdinal(kv.Value, oldDay) < 0) drop.Add(kv.Key);
            foreach (string k in drop) _chalSent.Remove(k);
            _chalDirty = true;
        }
    }

    void ChainAlertTick(long now)
    {
        ChainAlertEnsureLoaded();
        // The time of the first tick is recorded once.
        if (_chalStartMs == 0) _chalStartMs = now;
        if (now - _chalCheckMs >= 60000)
        {
            _chalCheckMs = now;
            ChalSet set;
            lock (_chalLock) set = _chalSet;
            // Each step swallows its own exceptions, so one failing step does not stop the others;
            // ChainPushTick runs on every tick, not just once a minute.
            try { ChalCheckAll(set, now); } catch { }
            try { ChainBriefTick(set, now); } catch { }
        }
        try { ChainPushTick(now); } catch { }
        if (_chalDirty && now - _chalSavedMs > 30000)
            ChainAlertSave();
    }

    }
}
