/*
 * Runs alert checks and a daily morning brief over per-shop hub summaries, and serves them as
 * JSON. ChalSumJson parses each shop's raw summary once per timestamp and caches the result under
 * _chalLock. ChalCheckAll and ChainBriefBuild read those parsed objects and pass messages in
 * Chinese, Spanish and Catalan to ChalAdd. ChainBriefTick first sets an urgent request time and
 * signals _hubWake. It then waits for fresh summaries, or ten minutes, before it builds and stores
 * the brief. Index 0 of the shop list is this shop ("me"), and some checks skip it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace SyraLor {
  public sealed partial class HttpHost {
      /// <summary>
      /// Returns the parsed summary object for a shop and also hands back the HubSum through s. A
      /// cached parse is reused only while its stored Ts equals the summary's current Ts. Parsing
      /// runs outside both locks. A parse failure or a non-object result returns null and is not
      /// cached, so the next call tries again; s is still set in that case.
      /// </summary>
      private Dictionary<string, object> ChalSumJson(string shop, out HubSum s) {
        lock (_hubLock) { _hubSums.TryGetValue(shop, out s); }
        if (s == null) return null;
        lock (_chalLock) {
          KeyValuePair<long, Dictionary<string, object>> ent;
          if (_chalParsed.TryGetValue(shop, out ent) && ent.Key == s.Ts) return ent.Value;
        }
        Dictionary<string, object> j = null;
        try { j = MiniJson.Parse(s.Raw) as Dictionary<string, object>; } catch { j = null; }
        if (j == null) return null;
        lock (_chalLock) { _chalParsed[shop] = new KeyValuePair<long, Dictionary<string, object>>(s.Ts, j); }
        return j;
      }
      /// <summary>
      /// Reads the first n numbers of a JSON list into a fixed-size array. Missing trailing entries
      /// stay 0 and extra entries are ignored. A value that is not a list gives null.
      /// </summary>
      private static double[] ChalNums(object v, int n) {
        double[] a = new double[n];
        List<object> l = v as List<object>;
        if (l == null) return null;
        for (int i = 0; i < n && i < l.Count; i++) a[i] = WsD(l[i]);
        return a;
      }
      /// <summary>
      /// Looks up the open and close hours for a weekday in the "oh" list, truncated to int. It
      /// returns false when dow is outside the list or the entry is not a list. A true result can
      /// still carry a negative opening hour, which callers treat as closed that day.
      /// </summary>
      private static bool ChalOpenHours(Dictionary<string, object> an, int dow, out int o, out int c) {
        o = -1; c = -1;
        List<object> oh = WsArr(WsGet(an, "oh"));
        if (dow < 0 || dow >= oh.Count) return false;
        double[] h = ChalNums(oh[dow], 2);
        if (h == null) return false;
        o = (int)h[0]; c = (int)h[1];
        return true;
      }
      /// <summary>
      /// Runs the enabled checks for each hub shop. The offline check runs even when the shop has
      /// no parsed summary, because missing data is what it reports. The cash check needs a parsed
      /// summary. The low-sales and returns checks also need a summary for today received within
      /// 2,400,000 ms (40 minutes).
      /// </summary>
      private void ChalCheckAll(ChalSet set, long now) {
        DateTime local = DateTime.Now;
        string today = RptYmd(local.Date);
        List<string[]> hs = ChainHubShops();
        for (int si = 0; si < hs.Count; si++) {
          string id = hs[si][0];
          HubSum s;
          Dictionary<string, object> j = ChalSumJson(id, out s);
          string name = hs[si][1];
          // The hub summary's own name replaces the listed name only for other shops, never for
          // index 0; an empty result falls back to the shop id.
          if (s != null && s.Name.Length > 0 && si > 0) name = s.Name;
          if (name.Length == 0) name = id;
          try { name = ShopDirLabel(id, name); } catch { /* el chequeo de fuera debe correr aunque falle la voz */ }
          Dictionary<string, object> an = WsGet(j, "an") as Dictionary<string, object>;
          if (si > 0 && set.Off) ChalCheckOff(id, name, s, an, local, now, today);
          if (j == null || s == null) continue;
          if (set.Cash) ChalCheckCash(id, name, j);
          bool tod = s.Day == today && now - s.AtMs < 2400000;
          if (tod && an != null) {
            if (set.Low) ChalCheckLow(id, name, an, today);
            if (set.Ret) ChalCheckRet(id, name, j, an, today);
          }
        }
      }
      /// <summary>
      /// Raises a "low" alert when today's cumulative sales fall below 70% of the average for the
      /// same weekday up to the same minute. ht holds today's sales by hour and h4 holds the
      /// average over the last n4 matching weekdays. At least two past weekdays are required.
      /// </summary>
      private void ChalCheckLow(string shop, string name, Dictionary<string, object> an, string today) {
        int h = (int)WsNum(an, "h"), m = (int)WsNum(an, "m"), dow = (int)WsNum(an, "dow");
        int n4 = (int)WsNum(an, "n4");
        double[] ht = ChalNums(WsGet(an, "ht"), 24), h4 = ChalNums(WsGet(an, "h4"), 24);
        if (ht == null || h4 == null || n4 < 2 || h < 0 || h > 23) return;
        int oo, cc;
        if (!ChalOpenHours(an, dow, out oo, out cc) || oo < 0 || cc <= oo) return; // hoy cerrada
        int now2 = h * 60 + m;
        // Checks only between the midpoint of opening hours and one hour after closing. Example:
        // open 10, close 20 gives (10+20)*60 = 1800, so it runs while now2 >= 900 (15:00) and now2
        // <= 1260 (21:00).
        if (now2 * 2 < (oo + cc) * 60 || now2 > cc * 60 + 60) return;
        double cToday = 0, cMed = 0;
        int i;
        // Today counts the current hour's bucket in full, since it already holds only what has
        // been sold so far. The average counts hour h scaled by m/60 so both sides cover the same
        // span.
        for (i = 0; i < h; i++) { cToday += ht[i]; cMed += h4[i]; }
        cToday += ht[h];
        cMed += h4[h] * Math.Min(60, m) / 60.0;
        // The negated comparison also rejects a NaN average. Example: cToday 120 against cMed 200
        // is below 140, so pct = round((1 - 0.6) * 100) = 40.
        if (!(cMed >= 30) || cToday >= cMed * 0.7) return;
        int pct = (int)Math.Round((1 - cToday / cMed) * 100);
        string hm = h.ToString("00") + ":" + m.ToString("00");
        // ChalDow rows hold the weekday name per language, in the same order as the three
        // messages: Chinese, Spanish, Catalan.
        string[] dn = dow >= 0 && dow < 7 ? ChalDow[dow] : new string[] {"", "", ""};
        ChalAdd("low", shop, name, today,
          ChalT(name + " 今天到 " + hm + " 销售额 " + ChalEuro(cToday) + "，比最近 " + n4 + " 个" + dn[0] + "同一时间平均 " + ChalEuro(cMed) + " 少 " + pct + "%。",
                name + ": hoy hasta las " + hm + " " + ChalEuro(cToday) + ", un " + pct + "% menos que la media de los últimos " + n4 + " " + dn[1] + " a la misma hora (" + ChalEuro(cMed) + ").",
                name + ": avui fins a les " + hm + " " + ChalEuro(cToday) + ", un " + pct + "% menys que la mitjana dels darrers " + n4 + " " + dn[2] + " a la mateixa hora (" + ChalEuro(cMed) + ")."));
      }
      /// <summary>
      /// Raises a "ret" alert when today's returns are unusually high by count or by amount,
      /// compared with the averages r28n and r28a. It does nothing while "rd" is below 7.
      /// </summary>
      private void ChalCheckRet(string shop, string name, Dictionary<string, object> j,
                                Dictionary<string, object> an, string today) {
        Dictionary<string, object> per = WsGet(j, "per") as Dictionary<string, object>;
        Dictionary<string, object> tod = WsGet(per, "today") as Dictionary<string, object>;
        if (tod == null) return;
        int n = (int)WsNum(tod, "nr");
        double amt = Math.Abs(WsNum(tod, "ret"));
        double medN = WsNum(an, "r28n");
        if (WsNum(an, "rd") < 7) return; // sin suelo fiable
        double medA = WsNum(an, "r28a");
        // Both tests need an absolute floor and a multiple of the average. Example: medN 1.2 gives
        // 1.2*2.5+0.5 = 3.5, so at least 4 returns. medA 40 gives 120, so at least 120 in amount.
        bool byCount = n >= 3 && n >= medN * 2.5 + 0.5;
        bool byAmt = amt >= 50 && amt >= medA * 2.5 + 20;
        if (!byCount && !byAmt) return;
        // The usual count is rounded to one decimal and shown with a comma as the decimal
        // separator in all three messages.
        string u = RptQ(Math.Round(medN, 1)).Replace('.', ',');
        ChalAdd("ret", shop, name, today,
          ChalT(name + " 今天退货 " + n + " 单、" + ChalEuro(amt) + "，平时每天大约 " + u + " 单、" + ChalEuro(medA) + "。",
                name + ": hoy " + n + " devoluciones (" + ChalEuro(amt) + "); lo normal es unas " + u + " al día (" + ChalEuro(medA) + ").",
                name + ": avui " + n + " devolucions (" + ChalEuro(amt) + "); el normal és unes " + u + " al dia (" + ChalEuro(medA) + ")."));
      }
      /// <summary>
      /// Raises a "cash" alert for each cash count in "cnt" whose difference is at least 1 either
      /// way. Each alert is filed under the count's own day rather than today.
      /// </summary>
      private void ChalCheckCash(string shop, string name, Dictionary<string, object> j) {
        foreach (object o in WsArr(WsGet(j, "cnt"))) {
          Dictionary<string, object> c = o as Dictionary<string, object>;
          if (c == null) continue;
          double diff = WsNum(c, "diff");
          if (Math.Abs(diff) < 1) continue;
          string day = WsStr(c, "d");
          if (day.Length != 10) continue;
          // Day strings must be exactly 10 characters. Characters 8-9 and 5-6 are rearranged into
          // a day/month label.
          string f = day.Substring(8, 2) + "/" + day.Substring(5, 2);
          // Only positive differences get an explicit plus sign. Negative values rely on
          // ChalEuro's formatting.
          string sg = diff > 0 ? "+" : "";
          ChalAdd("cash", shop, name, day,
            ChalT(name + " " + f + " 钱箱实点对不上：差 " + sg + ChalEuro(diff) + "（应有 " + ChalEuro(WsNum(c, "exp")) + "，实点 " + ChalEuro(WsNum(c, "tot")) + "）。",
                  name + " " + f + ": el arqueo de caja no cuadra, diferencia " + sg + ChalEuro(diff) + " (esperado " + ChalEuro(WsNum(c, "exp")) + ", contado " + ChalEuro(WsNum(c, "tot")) + ").",
                  name + " " + f + ": l'arqueig de caixa no quadra, diferència " + sg + ChalEuro(diff) + " (esperat " + ChalEuro(WsNum(c, "exp")) + ", comptat " + ChalEuro(WsNum(c, "tot")) + ")."));
        }
      }
      /// <summary>
      /// Raises an "off" alert when a shop has sent nothing for OfficeRetryMs during today's
      /// opening hours. It uses 9:00 to AmShopCloseH unless the summary's "oh" table gives hours
      /// for today. Note that local.DayOfWeek numbers Sunday as 0.
      /// </summary>
      private void ChalCheckOff(string shop, string name, HubSum s, Dictionary<string, object> an, DateTime local, long now, string today) {
        int oh = 9, ch = AmShopCloseH; // fallback: hueco entre aperturas (9:00-21:00)
        int o2, c2;
        if (an != null && ChalOpenHours(an, (int)local.DayOfWeek, out o2, out c2)) {
          if (o2 < 0) return; // hoy cerrada (festivo/vacaciones): no avisar de nada
          oh = o2;
          ch = c2;
        }
        long openMs = ChalLocalMs(local.Date.AddHours(oh));
        long closeMs = ChalLocalMs(local.Date.AddHours(ch));
        // After closing there is no alert.
        if (now > closeMs) return;
        // The silence is measured from the latest of: the last receive, today's opening, and
        // _chalStartMs. So no alert fires before opening or straight after this process starts.
        // Before opening, now - endure is negative and the check returns.
        long endure = Math.Max(s != null ? s.RecvMs : 0L, Math.Max(openMs, _chalStartMs));
        if (now - endure < OfficeRetryMs) return;
        string hm = s != null && s.RecvMs > 0 ? ChalHmOf(s.RecvMs) : "";
        ChalAdd("off", shop, name, today,
          ChalT(name + " 超过 1 小时没交数据" + (hm.Length > 0 ? "（最后一次 " + hm + "）" : "") + "：可能没开机、断网，也可能总店自己断网。",
                name + ": más de 1 hora sin enviar datos" + (hm.Length > 0 ? " (último: " + hm + ")" : "") + ". Puede estar apagada o sin internet (o la central).",
                name + ": més d'1 hora sense enviar dades" + (hm.Length > 0 ? " (darrer: " + hm + ")" : "") + ". Pot estar apagada o sense internet (o la central)."));
      }
      /// <summary>
      /// Formats Unix milliseconds in local time as HH:mm when the time is today, otherwise as
      /// dd/MM HH:mm.
      /// </summary>
      private static string ChalHmOf(long ms) {
        DateTime t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
        string hm = t.Hour.ToString("00") + ":" + t.Minute.ToString("00");
        return t.Date == DateTime.Now.Date ? hm : t.Day.ToString("00") + "/" + t.Month.ToString("00") + " " + hm;
      }
      /// <summary>
      /// Builds the morning brief at most once per local day, at or after BriefAt (9:00 if it does
      /// not parse). _chalBriefs is kept newest first, so checking row 0 is enough to see whether
      /// today is done.
      /// </summary>
      private void ChainBriefTick(ChalSet set, long now) {
        if (!set.Brief) return;
        DateTime local = DateTime.Now;
        string today = RptYmd(local.Date);
        lock (_chalLock) { if (_chalBriefs.Count > 0 && _chalBriefs[0][0] == today) return; }
        int bh, bm;
        if (!ChalParseHm(set.BriefAt, out bh, out bm)) { bh = 9; bm = 0; }
        if (local < local.Date.AddHours(bh).AddMinutes(bm)) return;
        List<string[]> shops = ChainHubShops();
        // The first tick of the day only asks the hub for urgent summaries and returns. Later
        // ticks then measure freshness against _chalBriefKickMs.
        if (_chalBriefKickDay != today) {
          _chalBriefKickDay = today;
          _chalBriefKickMs = now;
          lock (_hubLock) { _hubSumReqUrgentMs = now; }
          _hubWake.Set();
          return;
        }
        bool allFresh = true;
        lock (_hubLock) {
          foreach (string[] h in shops) {
            HubSum s;
            // A shop counts as fresh only with a summary dated today whose Ts is no older than the
            // kick time minus OffinClaimMs.
            if (!_hubSums.TryGetValue(h[0], out s) || s.Day != today || s.Ts < _chalBriefKickMs - OffinClaimMs) { allFresh = false; break; }
          }
        }
        // Waits at most ten minutes after the kick for every shop to be fresh, then builds with
        // whatever has arrived.
        if (!allFresh && now - _chalBriefKickMs < 10 * 60000) return;
        string day = ChainBriefBuild(shops, today, now);
        lock (_chalLock) {
          // Each row is day, creation time in ms and the brief JSON. Only the 30 newest rows are
          // kept, and _chalDirty marks them for ChainAlertSave.
          _chalBriefs.Insert(0, new string[] {today, now.ToString(CultureInfo.InvariantCulture), day});
          if (_chalBriefs.Count > 30) _chalBriefs.RemoveRange(30, _chalBriefs.Count - 30);
          _chalDirty = true;
        }
        // Reads the totals back from the brief just built. "t7" is present only when every shop
        // had last week's figure, and otherwise the weekly comparison is left out.
        Dictionary<string, object> d = MiniJson.Parse(day) as Dictionary<string, object>;
        Dictionary<string, object> tot = WsGet(d, "tot") as Dictionary<string, object>;
        double R = WsNum(tot, "t"), p7 = WsNum(tot, "t7"); int n = (int)WsNum(tot, "n");
        string of = WsStr(d, "of");
        string ofF = of.Length == 10 ? of.Substring(8, 2) + "/" + of.Substring(5, 2) : of;
        string cmpZh = "", cmpEs = "", cmpCa = "";
        if (p7 > 0) {
          // Example: total 1100 against 1000 the same day last week gives round(100 / 1000 * 100)
          // = +10%.
          int pct = (int)Math.Round((R - p7) / p7 * 100);
          string sg = pct > 0 ? "+" : "";
          cmpZh = "，比上周同一天 " + sg + pct + "%";
          cmpEs = ", " + sg + pct + "% frente a la semana anterior";
          cmpCa = ", " + sg + pct + "% respecte a la setmana anterior";
        }
        string t0 = "brief", t1 = "", t2 = "";
        string t3 = today;
        string t4 = "早报 " + ofF + "：各店合计 " + ChalEuro(R) + "（" + n + " 单）" + cmpZh + "。点开看完整早报。";
        string t5 = "Resumen del " + ofF + ": total tiendas " + ChalEuro(R) + " (" + n + " tickets)" + cmpEs + ". Abre para verlo entero.";
        string t6 = "Resum del " + ofF + ": total botigues " + ChalEuro(R) + " (" + n + " tiquets)" + cmpCa + ". Obre per veure'l sencer.";
        // The brief alert is filed under today with empty shop and name fields.
        ChalAdd(t0, t1, t2, t3, ChalT(t4, t5, t6));
        ChainAlertSave();
      }
      /// <summary>
      /// Builds yesterday's brief JSON. A shop already reporting for today supplies "yday" and
      /// "yd7". A shop whose summary is still dated yesterday supplies its "today" block, marked
      /// partial. Any other shop is written as ok:false.
      /// </summary>
      private string ChainBriefBuild(List<string[]> shops, string today, long now) {
        string of = RptYmd(DateTime.Now.Date.AddDays(-1));
        double R = 0, p7 = 0;
        int n = 0, n7 = 0, rs = 0, rsShops = 0;
        // wk stays true only if every shop has both a full day and a week-earlier figure. The
        // total "t7" depends on it.
        bool wk = true;
        Dictionary<string, double[]> top = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> topName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, List<string>> topBy = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"day\":").Append(JsonQuote(today)).Append(",\"of\":").Append(JsonQuote(of))
          .Append(",\"at\":").Append(now.ToString(CultureInfo.InvariantCulture)).Append(",\"shops\":[");
        for (int si = 0; si < shops.Count; si++) {
          HubSum s;
          Dictionary<string, object> j = ChalSumJson(shops[si][0], out s);
          string name = shops[si][1];
          if (s != null && s.Name.Length > 0 && si > 0) name = s.Name;
          if (si > 0) sb.Append(',');
          sb.Append("{\"shop\":").Append(JsonQuote(shops[si][0])).Append(",\"name\":").Append(JsonQuote(name))
            .Append(",\"me\":").Append(si == 0 ? "true" : "false");
          Dictionary<string, object> per = WsGet(j, "per") as Dictionary<string, object>;
          Dictionary<string, object> tody = null, y7 = null;
          bool partial = false;
          if (s != null && s.Day == today) {
            tody = WsGet(per, "yday") as Dictionary<string, object>;
            y7 = WsGet(per, "yd7") as Dictionary<string, object>;
          } else if (s != null && s.Day == of) {
            tody = WsGet(per, "today") as Dictionary<string, object>;
            partial = true;
          }
          if (tody == null) { sb.Append(",\"ok\":false}"); wk = false; continue; }
          double R1 = WsNum(tody, "t"); int n1 = (int)WsNum(tody, "n");
          R += R1; n += n1;
          sb.Append(",\"ok\":true,\"partial\":").Append(partial ? "true" : "false")
            .Append(",\"t\":").Append(RptM(R1)).Append(",\"n\":").Append(n1)
            .Append(",\"ret\":").Append(RptM(Math.Abs(WsNum(tody, "ret")))).Append(",\"nr\":").Append((int)WsNum(tody, "nr"));
          if (y7 != null) {
            double p71 = WsNum(y7, "t"); int np71 = (int)WsNum(y7, "n");
            p7 += p71; n7 += np71;
            sb.Append(",\"t7\":").Append(RptM(p71)).Append(",\"n7\":").Append(np71);
          } else wk = false;
          // Restock counts below zero are echoed but left out of the sum. The total is -1 when no
          // shop reported one.
          if (j.ContainsKey("rs")) {
            int x = (int)WsNum(j, "rs");
            sb.Append(",\"rs\":").Append(x);
            if (x >= 0) { rs += x; rsShops++; }
          }
          sb.Append('}');
          // Top products are merged only from complete days. They are keyed by trimmed barcode, or
          // by "~" plus the name when there is no barcode, ignoring case. Quantity and amount are
          // summed, and each shop's share is listed.
          if (!partial) {
            foreach (object o in WsArr(WsGet(j, "top"))) {
              Dictionary<string, object> it = o as Dictionary<string, object>;
              if (it == null) continue;
              string b = WsStr(it, "b").Trim();
              string key = b.Length > 0 ? b : "~" + WsStr(it, "n");
              double[] agg;
              if (!top.TryGetValue(key, out agg)) { agg = new double[2]; top[key] = agg; topName[key] = WsStr(it, "n"); topBy[key] = new List<string>(); }
              agg[0] += WsNum(it, "q"); agg[1] += WsNum(it, "a");
              topBy[key].Add(ShopDirLabel(shops[si][0], name) + " " + RptQ(WsNum(it, "q")));
            }
          }
        }
        sb.Append("],\"tot\":{\"t\":").Append(RptM(R)).Append(",\"n\":").Append(n);
        if (wk && p7 > 0) sb.Append(",\"t7\":").Append(RptM(p7)).Append(",\"n7\":").Append(n7);
        sb.Append("},\"top\":[");
        List<KeyValuePair<string, double[]>> sortedList = new List<KeyValuePair<string, double[]>>(top);
        // Sorted by merged quantity, largest first. At most 10 are written, and "~" keys are
        // written with an empty barcode.
        sortedList.Sort(delegate(KeyValuePair<string, double[]> a, KeyValuePair<string, double[]> b) { return b.Value[0].CompareTo(a.Value[0]); });
        for (int i2 = 0; i2 < sortedList.Count && i2 < 10; i2++) {
          if (i2 > 0) sb.Append(',');
          sb.Append("{\"b\":").Append(JsonQuote(sortedList[i2].Key.StartsWith("~", StringComparison.Ordinal) ? "" : sortedList[i2].Key))
            .Append(",\"n\":").Append(JsonQuote(topName[sortedList[i2].Key]))
            .Append(",\"q\":").Append(RptQ(sortedList[i2].Value[0]))
            .Append(",\"a\":").Append(RptM(sortedList[i2].Value[1]))
            .Append(",\"by\":").Append(JsonQuote(string.Join(" · ", topBy[sortedList[i2].Key].ToArray())))
            .Append('}');
        }
        // moves is the length of the transfer "list", or -1 when the list is missing or reading it
        // throws.
        int moves = -1;
        try {
          Dictionary<string, object> tr = MiniJson.Parse(ChainHubTransferJson()) as Dictionary<string, object>;
          if (tr != null && WsGet(tr, "list") is List<object>) moves = WsArr(WsGet(tr, "list")).Count;
        } catch { moves = -1; }
        sb.Append("],\"moves\":").Append(moves).Append(",\"restock\":").Append(rsShops > 0 ? rs : -1)
          .Append(",\"restockShops\":").Append(rsShops).Append('}');
        return sb.ToString();
      }
      /// <summary>
      /// Routes chain alert operations. "alerts" is answered before the push operations, and the
      /// push handler gets the next chance. Unknown ops return null so the caller can try other
      /// handlers.
      /// </summary>
      private HttpRes ChainAlertApi(string op, Dictionary<string, object> body, HttpReq req) {
        if (op == "alerts") return Json(200, ChainPushAddAt(ChainAlertsJson(), req));
        HttpRes pr = ChainPushApi(op, body, req);
        if (pr != null) return pr;
        if (op == "brief") return Json(200, ChainBriefJson((QueryVal(req.Path, "day") ?? "").Trim()));
        if (op == "alertset" && body != null) {
          ChainAlertEnsureLoaded();
          Dictionary<string, object> s = WsGet(body, "set") as Dictionary<string, object>;
          if (s == null) return Json(400, "{\"ok\":false,\"error\":\"set\"}");
          // ChalParseSet receives the current settings as well as the posted object.
          lock (_chalLock) { _chalSet = ChalParseSet(s, _chalSet); _chalDirty = true; }
          ChainAlertSave();
          return Json(200, ChainAlertsJson());
        }
        if (op == "compare") {
          string per = (QueryVal(req.Path, "per") ?? "").Trim();
          // An unknown span falls back to "today". A cost value of exactly "1" includes cost
          // figures.
          if (Array.IndexOf(ChainCmpSpans, per) < 0) per = "today";
          return Json(200, ChainCompareJson(per, QueryVal(req.Path, "cost") == "1"));
        }
        return null;
      }
      /// <summary>
      /// Lists the settings, at most the first 50 alert items, and only the day and time of each
      /// stored brief. The time is inserted raw because it was stored as an invariant-culture
      /// number.
      /// </summary>
      private string ChainAlertsJson() {
        ChainAlertEnsureLoaded();
        StringBuilder sb = new StringBuilder();
        lock (_chalLock) {
          sb.Append("{\"ok\":true,\"now\":").Append(ChainNowMs().ToString(CultureInfo.InvariantCulture))
            .Append(",\"set\":").Append(ChalSetJson(_chalSet))
            .Append(",\"items\":[");
          for (int i = 0; i < _chalItems.Count && i < 50; i++) {
            if (i > 0) sb.Append(',');
            ChalItemJson(sb, _chalItems[i]);
          }
          sb.Append("],\"briefs\":[");
          for (int bi = 0; bi < _chalBriefs.Count; bi++) {
            if (bi > 0) sb.Append(',');
            sb.Append("{\"day\":").Append(JsonQuote(_chalBriefs[bi][0])).Append(",\"at\":").Append(_chalBriefs[bi][1]).Append('}');
          }
          sb.Append("]}");
        }
        return sb.ToString();
      }
      /// <summary>
      /// An empty day returns the newest stored brief, otherwise the first one for that day. The
      /// stored JSON is embedded verbatim.
      /// </summary>
      private string ChainBriefJson(string day) {
        ChainAlertEnsureLoaded();
        lock (_chalLock) {
          foreach (string[] row in _chalBriefs)
            if (day.Length == 0 || row[0] == day) return "{\"ok\":true,\"brief\":" + row[2] + "}";
        }
        return "{\"ok\":false,\"error\":\"none\"}";
      }
      /// <summary>
      /// Builds the per-shop comparison for one span. This shop (index 0) reads its own period text
      /// and ChainCmpOneJson. Other shops read their hub summary.
      /// </summary>
      private string ChainCompareJson(string per, bool cost) {
        List<string[]> shops = ChainHubShops();
        long now = ChainNowMs();
        string today = RptYmd(DateTime.Now);
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"ok\":true,\"per\":").Append(JsonQuote(per))
          .Append(",\"cost\":").Append(cost ? "true" : "false")
          .Append(",\"today\":").Append(JsonQuote(today)).Append(",\"shops\":[");
        for (int i = 0; i < shops.Count; i++) {
          if (i > 0) sb.Append(',');
          sb.Append("{\"shop\":").Append(JsonQuote(shops[i][0]))
            .Append(",\"me\":").Append(i == 0 ? "true" : "false");
          string po = null, co = null;
          string nm = shops[i][1];
          bool stale = false, online = true;
          long at = now;
          if (i == 0) {
            Dictionary<string, object> per0 = MiniJson.Parse(ChainHubPerText() ?? "{}") as Dictionary<string, object>;
            Dictionary<string, object> p = WsGet(per0, per) as Dictionary<string, object>;
            if (p != null) po = ChalPerOut(p);
            co = ChainCmpOneJson(per, cost);
          } else {
            HubSum s;
            Dictionary<string, object> j = ChalSumJson(shops[i][0], out s);
            if (s != null && s.Name.Length > 0) nm = s.Name;
            // A shop counts as online if its last receive is under 20 minutes old.
            online = s != null && now - s.RecvMs < 20 * 60000; // un ciclo de hub + gracia
            at = s != null ? s.AtMs : 0;
            if (j != null) {
              // j is non-null only when s is, so reading s.Day is sound here. For "today" and
              // "yday", a summary from an earlier day is withheld because those spans would refer
              // to the wrong dates. Other spans are still shown and marked stale.
              stale = s.Day != today;
              bool dayRead = per == "today" || per == "yday";
              if (!stale || !dayRead) {
                Dictionary<string, object> pp = WsGet(WsGet(j, "per") as Dictionary<string, object>, per) as Dictionary<string, object>;
                if (pp != null) po = ChalPerOut(pp);
                Dictionary<string, object> cc = WsGet(WsGet(j, "cmp") as Dictionary<string, object>, per) as Dictionary<string, object>;
                if (cc != null) co = ChalCmpOut(cc, cost);
              }
            }
          }
          sb.Append(",\"name\":").Append(JsonQuote(nm))
            .Append(",\"online\":").Append(online ? "true" : "false")
            .Append(",\"at\":").Append(at.ToString(CultureInfo.InvariantCulture))
            .Append(",\"stale\":").Append(stale ? "true" : "false")
            .Append(",\"per\":").Append(po == null ? "null" : po)
            .Append(",\"cmp\":").Append(co == null ? "null" : co)
            .Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
      }
      /// <summary>
      /// Copies the period fields used by the comparison view, with the return amount made
      /// positive.
      /// </summary>
      private static string ChalPerOut(Dictionary<string, object> p) {
        return "{\"n\":" + (int)WsNum(p, "n")
          + ",\"t\":" + RptM(WsNum(p, "t"))
          + ",\"cash\":" + RptM(WsNum(p, "cash"))
          + ",\"card\":" + RptM(WsNum(p, "card"))
          + ",\"ret\":" + RptM(Math.Abs(WsNum(p, "ret")))
          + ",\"nr\":" + (int)WsNum(p, "nr") + "}";
      }
      /// <summary>
      /// Cost and coverage are written only when asked for and present.
      /// </summary>
      private static string ChalCmpOut(Dictionary<string, object> c, bool cost) {
        StringBuilder o = new StringBuilder();
        o.Append("{\"tkn\":").Append((int)WsNum(c, "tkn"))
         .Append(",\"tka\":").Append(RptM(WsNum(c, "tka")));
        if (cost && c.ContainsKey("cost"))
          o.Append(",\"cost\":").Append(RptM(WsNum(c, "cost"))).Append(",\"cov\":").Append(RptM(WsNum(c, "cov")));
        if (c.ContainsKey("staff")) {
          o.Append(",\"staff\":[");
          int n = 0;
          foreach (object so in WsArr(WsGet(c, "staff"))) {
            Dictionary<string, object> st = so as Dictionary<string, object>;
            // Staff output stops after 50 entries, and names are cut to 40 characters.
            if (st == null || n >= 50) continue;
            string u = WsStr(st, "u");
            if (u.Length > 40) u = u.Substring(0, 40);
            if (n++ > 0) o.Append(',');
            o.Append("{\"u\":").Append(JsonQuote(u))
             .Append(",\"n\":").Append((int)WsNum(st, "n"))
             .Append(",\"t\":").Append(RptM(WsNum(st, "t")))
             .Append(",\"rn\":").Append((int)WsNum(st, "rn"))
             .Append(",\"ra\":").Append(RptM(WsNum(st, "ra"))).Append('}');
          }
          o.Append(']');
        }
        o.Append('}');
        return o.ToString();
      }
      /// <summary>
      /// Path of the push settings file inside the store directory.
      /// </summary>
      private string ChainPushFile() { return Path.Combine(StoreDir(), "chain-push.json"); }
  }
}
