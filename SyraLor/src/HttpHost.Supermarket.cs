/*
 * Serves the supermarket and claw-machine HTTP endpoints and the helpers they use. Document-number
 * series are scanned from a store file and cached by file size and write time. Used invoice
 * numbers are merged from a disk table and the invoice journal. Supermarket config is stored with
 * a revision counter for optimistic locking, and client promo discounts are recomputed from that
 * config to check them. Claw state is loaded once under _clawLock, and every claw request is then
 * answered from it under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SyraLor {
  // DataHost 的 HTTP/WebSocket 服务
  public sealed partial class HttpHost {

    /// <summary>
    /// Returns the cached scan of the named store file, or rebuilds it when the file's byte length
    /// or last-write ticks differ. Returns null when the file is missing; if an exception occurs
    /// after the cache lookup, the earlier cached entry (if any) is returned.
    /// </summary>
    private HttpHost.SeriesFileNos SeriesFileNosOf(string name) {
      HttpHost.SeriesFileNos sfn = null;
      try {
        string fp = SnStoreFile(name);
        FileInfo fi = new FileInfo(fp);
        // The whole check-and-rebuild runs under the lock, so concurrent callers for the same name
        // cannot both rescan and overwrite each other.
        lock (_seriesFileNos) {
          _seriesFileNos.TryGetValue(name, out sfn);
          // Dropping the entry keeps a deleted file from answering with old numbers later.
          if (!fi.Exists) { _seriesFileNos.Remove(name); return null; }
          if (sfn != null && sfn.Bytes == fi.Length
            && sfn.Ticks == fi.LastWriteTimeUtc.Ticks) return sfn;
          HttpHost.SeriesFileNos nw = new HttpHost.SeriesFileNos();
          nw.Bytes = fi.Length; nw.Ticks = fi.LastWriteTimeUtc.Ticks;
          // ReadWrite and Delete sharing let other writers keep appending to or replacing the file
          // while it is being scanned.
          using (FileStream fs = new FileStream(fp, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
          using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false))) {
            string line;
            while ((line = sr.ReadLine()) != null) {
              // A cheap substring test skips lines that cannot carry a number before the JSON
              // field is extracted.
              if (line.IndexOf("\"no\"", StringComparison.Ordinal) < 0) continue;
              string no = ShopTicketSync.JsonStr(line, "no");
              string srcPre; int srcN;
              // Numbers that SeriesKeyOf cannot split into a prefix and an integer are ignored
              // entirely.
              if (!SeriesKeyOf(no, out srcPre, out srcN)) continue;
              // Lines are applied in file order, so for a given number the last line decides: an
              // unvoid line removes it from Open, any other line adds it back.
              if (line.IndexOf("\"unvoid\"", StringComparison.Ordinal) >= 0) nw.Open.Remove(no);
              else nw.Open.Add(no);
              HashSet<int> s;
              // Nos records every number ever seen per prefix, whatever its open state.
              if (!nw.Nos.TryGetValue(srcPre, out s)) { s = new HashSet<int>(); nw.Nos[srcPre] = s; }
              s.Add(srcN);
              int curMx;
              // Keeps the highest number per prefix; numbers 12 then 7 under one prefix leave Max
              // at 12.
              if (!nw.Max.TryGetValue(srcPre, out curMx) || srcN > curMx) nw.Max[srcPre] = srcN;
            }
          }
          // The cache is replaced only after the full scan succeeds.
          _seriesFileNos[name] = nw; sfn = nw;
        }
      } catch { }
      return sfn;
    }

    // 发票：候选号是否已被占用
    //   1. 磁盘发票号表
    //   2. inv_journal 行中的 invoice_number
    // 两处都读不到时返回 null 不拦截
    private Func<string, bool> InvNoTakenFn(string prefix) {
      // The returned predicate closes over a snapshot set taken now; later writes are not seen by
      // it.
      HashSet<string> have = InvNoSet(prefix);
      if (have == null) return null;
      return delegate (string cand) { return have.Contains(cand); };
    }

    // 全量已用发票号 HashSet；仅 FC/FS/FR，读不到时 null
    private HashSet<string> InvNoSet(string prefix) {
      // Only these three prefixes are checked; any other prefix gets null, meaning nothing is
      // blocked.
      if (prefix != "FC" && prefix != "FS" && prefix != "FR") return null;
      // Case-insensitive, so numbers differing only in letter case count as the same.
      HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      try {
        Dictionary<string, string> tm = InvNumbersOnDisk();
        if (tm != null) foreach (string k in tm.Keys) have.Add(k);
      } catch { }
      try {
        List<string> jl = InvJournalLines();
        if (jl != null && jl.Count > 0) {
          List<string> rows = new List<string>();
          // Collects matching journal rows as JSON text; only their invoice_number field is used
          // below.
          InvJournalCollect(jl, rows, null);
          for (int i = 0; i < rows.Count; i++) {
            string iv = ShopTicketSync.JsonStr(rows[i], "invoice_number");
            if (iv.Length > 0) have.Add(iv);
          }
        }
      } catch { }
      // An empty set becomes null so callers treat "nothing known" as "nothing taken".
      return have.Count > 0 ? have : null;
    }

    // /api/scale/*：仅本机访问；超市行业或从机可用
    // hello：设置数量提示开关
    private HttpHost.HttpRes HandleScale(string path, string method, HttpHost.HttpReq req, bool loop) {
      // loop marks a local request; everything else is refused before any other check.
      if (!loop) return Json(403, "{\"ok\":false,\"error\":\"local_only\"}");
      // A slave hub may use these endpoints even when its licence industry is not supermarket.
      bool slv = false; try { slv = HubKind() == "slave"; } catch { slv = false; }
      bool on = false;
      try { on = HostLicense.Industry(_dataDir) == "supermarket"; } catch { on = false; }
      if (!on && !slv) return Json(404, "{\"ok\":false,\"error\":\"not_supermarket\"}");
      if (method != "GET") return Json(405, "{\"ok\":false}");
      if (path == "/api/scale/hello") {
        // Any value other than "0", including a missing parameter, turns the hint on.
        SmQty.HintOn = QueryVal(req.Path, "on") != "0";
        return Json(200, "{\"ok\":true}");
      }
      // After hello, a non-supermarket slave can reach ports and read only while the hint is on.
      if (!on && !SmQty.HintOn) return Json(404, "{\"ok\":false,\"error\":\"not_supermarket\"}");
      if (path == "/api/scale/ports") {
        StringBuilder o = new StringBuilder("{\"ok\":true,\"ports\":[");
        string[] pp = ScaleReader.Ports();
        for (int i = 0; i < pp.Length; i++) {
          if (i > 0) o.Append(',');
          o.Append(JsonQuote(pp[i]));
        }
        o.Append("],\"brands\":[");
        string[] bb = ScaleProto.Brands();
        for (int i = 0; i < bb.Length; i++) {
          if (i > 0) o.Append(',');
          o.Append(JsonQuote(bb[i]));
        }
        o.Append("]}");
        return Json(200, o.ToString());
      }
      if (path == "/api/scale/read") {
        string brand = (QueryVal(req.Path, "brand") ?? "auto").Trim();
        string port = (QueryVal(req.Path, "port") ?? "").Trim();
        int baud;
        // Unparsable baud or wait fall back to 0.
        if (!int.TryParse(QueryVal(req.Path, "baud") ?? "0", out baud)) baud = 0;
        int wait;
        if (!int.TryParse(QueryVal(req.Path, "wait") ?? "0", out wait)) wait = 0;
        if (wait < 0) wait = 0;
        // wait is clamped to 0..3000 before being passed to the reader.
        if (wait > 3000) wait = 3000;
        ScaleReading r = ScaleReader.Read(brand, port, baud, wait);
        return Json(200, ScaleJson(r));
      }
      return Json(404, "{\"ok\":false}");
    }


    // ScaleReading 转成 JSON 文本，供 HTTP 客户端
    internal static string ScaleJson(ScaleReading r) {
      StringBuilder j = new StringBuilder();
      // ok is true only when the reading succeeded and carries no error text.
      bool good = r.Ok && r.Err.Length == 0;
      j.Append("{\"ok\":").Append(good ? "true" : "false");
      // Weight is still written when Ok is set with a non-overload error, so a client may see kg
      // alongside ok false; 1.5 prints as "1.5", 2.0 as "2".
      if (r.Ok && r.Err != "overload")
        j.Append(",\"kg\":")
         .Append(r.Kg.ToString("0.###", CultureInfo.InvariantCulture))
         .Append(",\"stable\":").Append(r.Stable ? "true" : "false");
      if (r.Err.Length > 0) j.Append(",\"error\":").Append(JsonQuote(r.Err));
      if (r.Proto.Length > 0)
        j.Append(",\"proto\":").Append(JsonQuote(r.Proto))
         .Append(",\"baud\":").Append(r.Baud.ToString(CultureInfo.InvariantCulture));
      // Raw text is cut to ProdCodeMaxLen characters to bound the reply.
      if (r.Raw.Length > 0)
        j.Append(",\"raw\":").Append(JsonQuote(r.Raw.Length > ProdCodeMaxLen
          ? r.Raw.Substring(0, ProdCodeMaxLen) : r.Raw));
      j.Append('}');
      return j.ToString();
    }

    // 超市应用配置 sm-config.json：{"rev":n,"cfg":{...}}
    private string SmCfgFile() {
      return Path.Combine(StoreDir(), "sm-config.json");
    }

    /// <summary>
    /// Any failure reading the licence counts as not supermarket.
    /// </summary>
    private bool SmOn() {
      try { return HostLicense.Industry(_dataDir) == "supermarket"; }
      catch { return false; }
    }

    private HttpHost.HttpRes HandleSmCfg(string method, HttpHost.HttpReq req) {
      // The access code is checked before the industry so unauthorised callers learn nothing about
      // it.
      if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
      if (!SmOn()) return Json(404, "{\"ok\":false,\"error\":\"not_supermarket\"}");
      if (method == "GET") return SmCfgGet(req);
      if (method == "POST") return SmCfgPost(req);
      return Json(405, "{\"ok\":false}");
    }

    /// <summary>
    /// Returns false only when the store read fails or the text does not match SmCfgBody; empty
    /// content yields rev 0 and cfg "{}".
    /// </summary>
    private bool SmCfgLoad(out long rev, out string cfg) {
      rev = 0;
      cfg = "{}";
      byte[] b;
      if (!ReadStoreForWrite(SmCfgFile(), out b)) return false;
      if (b == null || b.Length == 0) return true;
      string s = Encoding.UTF8.GetString(b).Trim();
      Match m = SmCfgBody.Match(s);
      if (!m.Success) return false;
      // An unparsable rev leaves rev at 0, since TryParse zeroes its out value on failure.
      long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out rev);
      cfg = m.Groups[2].Value;
      return true;
    }

    private HttpHost.HttpRes SmCfgGet(HttpHost.HttpReq req) {
      long rev; string cfg;
      lock (_smCfgLock) {
        if (!SmCfgLoad(out rev, out cfg)) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
      }
      long have;
      // Only a matching positive rev gets the short "same" reply; rev 0 always sends the full
      // config.
      if (long.TryParse(QueryVal(req.Path, "rev") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out have)
        && have == rev && rev > 0)
        return Json(200, "{\"ok\":true,\"same\":true,\"rev\":" + rev.ToString(CultureInfo.InvariantCulture) + "}");
      return Json(200, "{\"ok\":true,\"rev\":" + rev.ToString(CultureInfo.InvariantCulture) + ",\"cfg\":" + cfg + "}");
    }

    // 按 rev 乐观锁写入；新配置明显缩水时拒绝
    private HttpHost.HttpRes SmCfgPost(HttpHost.HttpReq req) {
      byte[] b = req != null ? req.Body : null;
      if (b == null || b.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
      // Bodies over 1 MiB are refused before any parsing.
      if (b.Length > 1024 * 1024) return Json(413, "{\"ok\":false,\"error\":\"too_big\"}");
      Match m = SmCfgBody.Match(Encoding.UTF8.GetString(b).Trim());
      if (!m.Success) return Json(400, "{\"ok\":false,\"error\":\"bad_body\"}");
      long baseRev;
      // An unparsable base rev becomes 0, which matches only a store that has never been written.
      long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out baseRev);
      string cfg = m.Groups[2].Value;
      // Fewer than three characters is refused, so an empty object "{}" cannot overwrite the
      // config.
      if (cfg.Length < 3) return Json(400, "{\"ok\":false,\"error\":\"empty_cfg\"}");
      object parsed;
      try { parsed = MiniJson.Parse(cfg); } catch { parsed = null; }
      if (!(parsed is Dictionary<string, object>)) return Json(400, "{\"ok\":false,\"error\":\"bad_cfg\"}");
      lock (_smCfgLock) {
        long rev; string cur;
        if (!SmCfgLoad(out rev, out cur)) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
        // Optimistic lock: the client must post the rev it started from; on conflict the current
        // rev and cfg are returned so it can merge and retry.
        if (baseRev != rev)
          return Json(409, "{\"ok\":false,\"error\":\"rev\",\"rev\":" + rev.ToString(CultureInfo.InvariantCulture) + ",\"cfg\":" + cur + "}");
        // Shrink guard: with 1000 stored characters, a 499-character config (998 < 1000) is
        // refused while 500 is accepted; stores of 400 or fewer characters are never guarded.
        if (cur.Length > 400 && cfg.Length * 2 < cur.Length)
          return Json(409, "{\"ok\":false,\"error\":\"shrink\",\"rev\":" + rev.ToString(CultureInfo.InvariantCulture) + ",\"cfg\":" + cur + "}");
        // The first write to an empty store produces rev 1.
        long next = rev + 1;
        string body = "{\"rev\":" + next.ToString(CultureInfo.InvariantCulture) + ",\"cfg\":" + cfg + "}";
        if (!WriteAtomicOk(SmCfgFile(), Encoding.UTF8.GetBytes(body)))
          return Json(503, "{\"ok\":false,\"error\":\"write\"}");
        // Logging failures must not turn a completed write into an error.
        try {
          BootLog.Mark("sm-config rev " + next.ToString(CultureInfo.InvariantCulture)
            + " bytes " + cfg.Length.ToString(CultureInfo.InvariantCulture));
        } catch { }
        return Json(200, "{\"ok\":true,\"rev\":" + next.ToString(CultureInfo.InvariantCulture) + "}");
      }
    }

    /// <summary>
    /// Non-zero numbers and non-empty strings are true; null and any other object type, such as
    /// lists or maps, are false.
    /// </summary>
    private static bool SmTruthy(object v) {
      if (v == null) return false;
      if (v is bool) return (bool)v;
      if (v is double) return (double)v != 0;
      if (v is long) return (long)v != 0;
      if (v is int) return (int)v != 0;
      string s = v as string;
      return s != null && s.Length > 0;
    }

    /// <summary>
    /// Halves round toward positive infinity: 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    private static double SmJsRound(double x) {
      return Math.Floor(x + 0.5);
    }

    /// <summary>
    /// Returns false only when the config cannot be read; a config that is not an object yields
    /// empty promos and kg with true.
    /// </summary>
    private bool SmCfgPromos(out List<object> promos, out HashSet<string> kg) {
      promos = new List<object>();
      kg = new HashSet<string>(StringComparer.Ordinal);
      long rev; string cfg;
      lock (_smCfgLock) {
        if (!SmCfgLoad(out rev, out cfg)) return false;
      }
      Dictionary<string, object> o = WsParse(cfg) as Dictionary<string, object>;
      if (o == null) return true;
      List<object> pl = WsGet(o, "promos") as List<object>;
      if (pl != null) promos = pl;
      List<object> kl = WsGet(o, "kg") as List<object>;
      if (kl != null) {
        // kg holds product ids that are excluded from promotions.
        for (int i = 0; i < kl.Count; i++) kg.Add(WsS(kl[i]));
      }
      return true;
    }

    /// <summary>
    /// Dates are compared as ordinal strings, so from and to must use today's yyyy-MM-dd form; both
    /// bounds are inclusive and an empty bound is open.
    /// </summary>
    private static bool SmPromoLive(Dictionary<string, object> pr, string today) {
      if (pr == null || SmTruthy(WsGet(pr, "del")) || SmTruthy(WsGet(pr, "off"))) return false;
      string from = WsS(WsGet(pr, "from"));
      string to = WsS(WsGet(pr, "to"));
      if (from.Length > 0 && string.CompareOrdinal(today, from) < 0) return false;
      if (to.Length > 0 && string.CompareOrdinal(today, to) > 0) return false;
      List<object> pids = WsGet(pr, "pids") as List<object>;
      return pids != null && pids.Count > 0;
    }

    // 按促销规则计算每行优惠（分），每行只参与一个促销
    private static Dictionary<int, long> SmPromoCalc(List<HttpHost.SmPrLine> lines, List<object> promos, string today) {
      Dictionary<int, long> off = new Dictionary<int, long>();
      HashSet<int> used = new HashSet<int>();
      for (int pi = 0; pi < promos.Count; pi++) {
        Dictionary<string, object> pr = promos[pi] as Dictionary<string, object>;
        if (!SmPromoLive(pr, today)) continue;
        HashSet<string> pids = new HashSet<string>(StringComparer.Ordinal);
        List<object> pl = (List<object>)WsGet(pr, "pids");
        for (int i = 0; i < pl.Count; i++) pids.Add(WsS(pl[i]));
        List<KeyValuePair<int, long>> units = new List<KeyValuePair<int, long>>();
        for (int i = 0; i < lines.Count; i++) {
          HttpHost.SmPrLine ln = lines[i];
          if (!pids.Contains(ln.Pid) || used.Contains(ln.Key)) continue;
          // Whole units only, with a small tolerance: 2.9999999999 counts as 3, while 2.5 counts
          // as 2.
          double q = Math.Floor(ln.Qty + 1e-9);
          // Unit price is taken in cents; lines with zero quantity or price add no units.
          long cents = (long)SmJsRound(ln.Unit * 100);
          if (q > 0 && cents > 0) {
            // At most 999 units are collected per promo.
            for (int k = 0; k < q && units.Count < 999; k++)
              units.Add(new KeyValuePair<int, long>(ln.Key, cents));
          }
        }
        string kind = WsS(WsGet(pr, "kind"));
        double size = kind == "bxgy" ? WsD(WsGet(pr, "buy")) + WsD(WsGet(pr, "get")) : WsD(WsGet(pr, "n"));
        // bxgy groups hold buy plus get units, other kinds hold n; a size below 2 or too few units
        // skips the promo.
        if (!(size >= 2 && units.Count >= size)) continue;
        int n = (int)size;
        // Descending sort groups the dearest units together, so each group's cheapest units sit at
        // its end; units left over after whole groups get nothing.
        units = units.OrderByDescending(x => x.Value).ToList();
        int groups = units.Count / n;
        Dictionary<int, long> part = new Dictionary<int, long>();
        List<int> keys = new List<int>();
        long total = 0;
        for (int gi = 0; gi < groups; gi++) {
          List<KeyValuePair<int, long>> grp = units.GetRange(gi * n, n);
          long sum = 0;
          for (int i = 0; i < grp.Count; i++) sum += grp[i].Value;
          long cut = 0;
          // Buy-x-get-y frees the last get units of each group: buy 2 get 1 on
          // 500,400,300,200,100,50 cents forms [500,400,300] and [200,100,50], cutting 300 and 50.
          if (kind == "bxgy") {
            int free = (int)WsD(WsGet(pr, "get"));
            for (int i = n - free; i < n; i++) {
              if (i >= 0) cut += grp[i].Value;
            }
          } else if (kind == "nth") {
            double pct = Math.Min(100, Math.Max(0, WsD(WsGet(pr, "pct"))));
            cut = (long)SmJsRound(grp[n - 1].Value * pct / 100);
          } else {
            long price = (long)SmJsRound(WsD(WsGet(pr, "price")) * 100);
            // Any other kind is a bundle price; a non-positive price skips the group, and a price
            // at or above the sum gives no cut.
            if (price <= 0) continue;
            cut = sum - price;
          }
          if (cut <= 0) continue;
          if (cut > sum) cut = sum;
          long left = cut;
          for (int i = 0; i < grp.Count; i++) {
            // The cut is shared by price and floored, and the last unit takes the remainder so
            // shares add up exactly: 300 over [500,400,300] (sum 1200) gives 125, 100 and 75.
            long share = i == grp.Count - 1 ? left : (long)Math.Floor((double)cut * grp[i].Value / sum);
            left -= share;
            long had;
            // keys keeps first-seen order; a line with several units accumulates its shares.
            if (!part.TryGetValue(grp[i].Key, out had)) { had = 0; keys.Add(grp[i].Key); }
            part[grp[i].Key] = had + share;
          }
          total += cut;
        }
        // Only a promo that cuts something claims its lines, so a promo that yields no discount
        // leaves them free for later promos.
        if (total > 0) {
          for (int i = 0; i < keys.Count; i++) {
            used.Add(keys[i]);
            off[keys[i]] = part[keys[i]];
          }
        }
      }
      return off;
    }

    // 校验客户端提交的促销优惠；通过返回 null
    private string WebPosPromoCheck(List<HttpHost.SmPrLine> lines, double[] offs, bool hasOff) {
      // A sale with no claimed discounts is not checked.
      if (!hasOff) return null;
      if (!SmOn()) return "sale_bad";
      List<object> promos; HashSet<string> kg;
      if (!SmCfgPromos(out promos, out kg)) return "sale_promo";
      List<HttpHost.SmPrLine> cand = new List<HttpHost.SmPrLine>();
      for (int i = 0; i < lines.Count; i++) {
        // Weighed products, null lines and non-positive quantities cannot earn promotions.
        if (lines[i] != null && !kg.Contains(lines[i].Pid) && lines[i].Qty > 0) cand.Add(lines[i]);
      }
      // Uses the host's local date, matching the string format used by from and to.
      string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      Dictionary<int, long> calc = SmPromoCalc(cand, promos, today);
      for (int i = 0; i < offs.Length; i++) {
        long want;
        // offs[i] is compared with the result stored for key i, so each line's Key must be its
        // index in offs; lines with no result must claim zero.
        if (!calc.TryGetValue(i, out want)) want = 0;
        // Claims are in currency units and the computed values in cents; any line off by more than
        // PfYunMin cents fails the whole sale.
        if (Math.Abs(offs[i] * 100 - want) > PfYunMin) return "sale_promo";
      }
      return null;
    }

    private string ClawDir() {
      return Path.Combine(StoreDir(), "claw");
    }

    private bool ClawOn() {
      try { return HostLicense.Industry(_dataDir) == "claw"; }
      catch { return false; }
    }

    /// <summary>
    /// Ids are 1 to 90 characters of ASCII letters, digits and - _ . : only.
    /// </summary>
    private static bool ClawUidOk(string uid) {
      if (string.IsNullOrEmpty(uid) || uid.Length > 90) return false;
      for (int i = 0; i < uid.Length; i++) {
        char c = uid[i];
        if (c >= '0' && c <= '9') continue;
        if (c >= 'a' && c <= 'z') continue;
        if (c >= 'A' && c <= 'Z') continue;
        if (c == '-' || c == '_' || c == '.' || c == ':') continue;
        return false;
      }
      return true;
    }

    // /api/claw/* 入口
    // GET: state / today / report / prod / cust / pdprep / docs；其余为 POST
    private HttpHost.HttpRes HandleClaw(string path, string method, HttpHost.HttpReq req) {
      // Checks run in order: access code, claw licence, then host role, since claw data is served
      // only by the host.
      if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
      if (!ClawOn()) return Json(404, "{\"ok\":false,\"error\":\"not_claw\"}");
      if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"not_host\"}");
      // The op is the path after the prefix with any query string removed.
      string op = path.Substring("/api/claw/".Length);
      int qi = op.IndexOf('?');
      if (qi >= 0) op = op.Substring(0, qi);
      Dictionary<string, object> o = null;
      if (method == "POST") {
        byte[] b = req != null ? req.Body : null;
        if (b == null || b.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
        // POST bodies over 2 MiB are refused before parsing.
        if (b.Length > 2 * 1024 * 1024) return Json(413, "{\"ok\":false,\"error\":\"too_big\"}");
        try {
          o = MiniJson.Parse(Encoding.UTF8.GetString(b)) as Dictionary<string, object>;
        } catch {
          o = null;
        }
        if (o == null) return Json(400, "{\"ok\":false,\"error\":\"bad_body\"}");
      } else if (method != "GET") {
        return Json(405, "{\"ok\":false}");
      }
      string qp = req != null ? req.Path : "";
      try {
        // Every claw operation, reads included, runs under _clawLock after the state is loaded.
        lock (_clawLock) {
          if (!ClawLoadLocked()) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
          if (method == "GET") {
            if (op == "state") return ClawStateLocked();
            if (op == "today") return ClawTodayLocked(QueryVal(qp, "day"));
            if (op == "report") return ClawReportLocked(QueryVal(qp, "from"),
              QueryVal(qp, "to"), QueryVal(qp, "mid"));
            if (op == "prod") return ClawProdInfoLocked(QueryVal(qp, "code"), QueryVal(qp, "id"));
            if (op == "cust") return ClawCustLocked(QueryVal(qp, "id"));
            if (op == "pdprep") return ClawPdPrepLocked(QueryVal(qp, "mid"));
            if (op == "docs") return ClawDocsLocked(QueryVal(qp, "t"),
              QueryVal(qp, "day"), QueryVal(qp, "mid"));
            return Json(404, "{\"ok\":false,\"error\":\"op\"}");
          }
          string uid = CS(o, "uid");
          // All POST ops except cfg and machine need a well-formed uid.
          if (op != "cfg" && op != "machine" && !ClawUidOk(uid))
            return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
          if (op == "cfg") return ClawCfgPostLocked(o);
          if (op == "machine") return ClawMachinePostLocked(o);
          if (op == "tr") return ClawTrLocked(o);
          if (op == "trvoid") return ClawTrVoidLocked(o);
          if (op == "pd") return ClawPdLocked(o);
          if (op == "prize") return ClawPrizeLocked(o);
          if (op == "cs") return ClawCoinSaleLocked(o);
          if (op == "take") return ClawTakeLocked(o);
          if (op == "cj") return ClawCjLocked(o);
          if (op == "cjvoid") return ClawCjVoidLocked(o);
          if (op == "re") return ClawReLocked(o);
          if (op == "adj") return ClawAdjLocked(o);
          return Json(404, "{\"ok\":false,\"error\":\"op\"}");
        }
      } catch (Exception e) {
        try { BootLog.Mark("claw " + op + " error " + e.GetType().Name + " " + e.Message); } catch { }
        return Json(500, "{\"ok\":false,\"error\":\"server\"}");
      }
    }

    // 首次访问时从 claw 目录载入配置、机台、位置、序号，以及 docs-*/led-* 流水
    private bool ClawLoadLocked() {
      // State is loaded only once; after a failure _clawLoaded stays false and the next request
      // retries from scratch, because each field is reassigned.
      if (_clawLoaded) return true;
      try {
        string dir = ClawDir();
        Directory.CreateDirectory(dir);
        _clawCfg = ClawReadObj(Path.Combine(dir, "cfg.json")) ?? new Dictionary<string, object>();
        Dictionary<string, object> mj = ClawReadObj(Path.Combine(dir, "machines.json"));
        _clawMachines = (mj != null ? MiniJson.Get(mj, "list") as List<object> : null) ?? new List<object>();
        Dictionary<string, object> lj = ClawReadObj(Path.Combine(dir, "loc.json"));
        _clawLoc = (lj != null ? MiniJson.Get(lj, "loc") as Dictionary<string, object> : null)
          ?? new Dictionary<string, object>();
        _clawSeq = ClawReadObj(Path.Combine(dir, "seq.json")) ?? new Dictionary<string, object>();
        _clawDocs = new List<Dictionary<string, object>>();
        _clawLed = new List<Dictionary<string, object>>();
        _clawDocByUid = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        _clawLedUids = new HashSet<string>(StringComparer.Ordinal);
        string[] files = Directory.GetFiles(dir, "*.jsonl");
        // Ordinal sort replays the files in name order, with docs and led files interleaved by
        // name.
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string fp in files) {
          string fn = Path.GetFileName(fp);
          bool isDoc = fn.StartsWith("docs-", StringComparison.Ordinal);
          bool isLed = fn.StartsWith("led-", StringComparison.Ordinal);
          if (!isDoc && !isLed) continue;
          foreach (string line in File.ReadAllLines(fp, Encoding.UTF8)) {
            // Lines shorter than two characters cannot be a JSON object and are skipped.
            if (line.Length < 2) continue;
            Dictionary<string, object> row;
            try { row = MiniJson.Parse(line) as Dictionary<string, object>; } catch { row = null; }
            if (row == null) continue;
            // Doc rows are handed to ClawDocAdoptLocked; only ledger rows are filtered here.
            if (isDoc) { ClawDocAdoptLocked(row); continue; }
            string uid = CS(row, "uid");
            // Ledger rows are de-duplicated by uid, keeping the first occurrence; rows without a
            // uid are dropped.
            if (uid.Length == 0 || _clawLedUids.Contains(uid)) continue;
            _clawLedUids.Add(uid);
            _clawLed.Add(row);
          }
        }
        _clawLoaded = true;
        // _clawRev is set to milliseconds (UTC ticks divided by 10000) at load time.
        _clawRev = DateTime.UtcNow.Ticks / 10000;
        return true;
      } catch (Exception e) {
        try { BootLog.Mark("claw load " + e.Message); } catch { }
        return false;
      }
    }
  }
}
