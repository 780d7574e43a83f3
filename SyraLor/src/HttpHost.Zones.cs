/*
 * Builds the JSON and the review records for purchase-gap suggestions, and serves the zone manager
 * that tags products with named shelf areas. PgTailJson renders gap rows. PgVerdict records an
 * owner's right/wrong call in the action ledger, then writes a review record through AlzRevWrite
 * under the uid PgRevUid derives. PgRevEv writes the matching suggestion event under that same
 * uid. HandleZones forwards the request to the master on a slave, and otherwise dispatches on op.
 * Zone rules are cached in _znDefs under _znLock and saved as zones.json. Member counts and
 * preview products come from a copy of _prodList and are cached per index revision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
  // 进货缺货管家(purchase-gap)的输出与真人确认,以及品类区管家(卖场货架分区)。
  public sealed partial class HttpHost
  {
    /// <summary>
    /// Appends a "pg" member to an object the caller has already opened, so the text starts with a
    /// comma. It writes the summary, an optional stop block, then one row per gap entry, and closes
    /// only the pg object.
    /// </summary>
    void PgTailJson(StringBuilder sb, PgOut o)
    {
      int today = AirDn(DateTime.Now);
      sb.Append(",\"pg\":{\"ready\":").Append(o.Ready ? "true" : "false").Append(",\"products\":").Append(o.Products).Append(",\"n\":").Append(o.Gap.Count);
      if (o.Stop)
      {
        sb.Append(",\"stop\":{\"days\":").Append(o.StopDays).Append(",\"n\":").Append(o.StopN).Append(",\"moved\":").Append(o.StopMoved);
        sb.Append(",\"say\":{\"zh\":").Append(JsonQuote(o.StopZh)).Append(",\"es\":").Append(JsonQuote(o.StopEs)).Append(",\"ca\":").Append(JsonQuote(o.StopCa)).Append("}}");
      }
      sb.Append(",\"rows\":[");
      for (int i = 0; i < o.Gap.Count; i++)
      {
        PgInfo x = o.Gap[i];
        ProdLite p = x.P;
        if (i > 0) sb.Append(',');
        double min, max; int pack;
        // Min, max and pack are read together under the product-index lock so a row never mixes
        // old and new limits. Max counts as absent (0) when HasMaxStock is false.
        lock (_prodIdxLock)
        {
          min = p.MinStock;
          max = p.HasMaxStock ? p.MaxStock : 0d;
          pack = p.PackQty;
        }
        sb.Append("{\"id\":").Append(p.Id).Append(",\"barcode\":").Append(JsonQuote(p.Barcode ?? "")).Append(",\"name\":").Append(JsonQuote(PgName(p)));
        if ((p.NameZh ?? "").Length > 0) sb.Append(",\"nameZh\":").Append(JsonQuote(p.NameZh));
        if ((p.Image ?? "").Length > 0) sb.Append(",\"image\":").Append(JsonQuote(p.Image));
        sb.Append(",\"stock\":").Append(NumInv(x.Stock)).Append(",\"min\":").Append(NumInv(min));
        // Optional fields are left out rather than written as zero: max only when positive, pack
        // only above 1, and out only when OutDays is not negative.
        if (max > 0d) sb.Append(",\"max\":").Append(NumInv(max));
        if (pack > 1) sb.Append(",\"pack\":").Append(pack);
        sb.Append(",\"cost\":").Append(NumInv(p.Cost)).Append(",\"price\":").Append(NumInv(p.Price));
        sb.Append(",\"s30\":").Append(NumInv(Math.Round(x.Sold30, 3))).Append(",\"sug\":").Append(NumInv(x.Sug));
        if (x.OutDays >= 0) sb.Append(",\"out\":").Append(x.OutDays);
        sb.Append(",\"kind\":").Append(JsonQuote(x.Kind)).Append(",\"uid\":").Append(JsonQuote(x.Uid));
        if (x.Verdict.Length > 0) sb.Append(",\"rv\":").Append(JsonQuote(x.Verdict));
        if (x.OtherDn >= 0)
        {
          // d is the difference between the day number AirDn gives for now and OtherDn, e.g. 100 -
          // 93 gives 7.
          sb.Append(",\"other\":{\"sup\":").Append(JsonQuote(x.OtherSup)).Append(",\"at\":").Append(JsonQuote(x.OtherAt)).Append(",\"d\":").Append(today - x.OtherDn);
          if (x.OtherQty > 0d) sb.Append(",\"q\":").Append(NumInv(x.OtherQty));
          sb.Append('}');
        }
        PgPbJson(sb, x, today);
        sb.Append(",\"say\":{\"zh\":").Append(JsonQuote(x.Zh)).Append(",\"es\":").Append(JsonQuote(x.Es)).Append(",\"ca\":").Append(JsonQuote(x.Ca)).Append("}}");
      }
      sb.Append("]}");
    }
    // 复核账里的 uid:本机设备指纹前 8 位 + 固定前缀
    string PgRevUid(string uid)
    {
      // If hashing the device id throws, dev stays empty and the prefix falls back to "host". On
      // one machine the same gap uid always maps to the same review uid, so PgRevEv and PgVerdict
      // records pair up.
      string dev = "";
      try { dev = Sha1Hex(DeviceId() ?? ""); } catch { }
      return (dev.Length >= 8 ? dev.Substring(0, 8) : "host") + "-host-purchase-gap-" + uid;
    }
    /// <summary>
    /// Writes a comma-led fragment holding the inputs (in), the suggestion (ai) and the reasons
    /// (why), for the caller to place inside its own object.
    /// </summary>
    static void PgRevIn(StringBuilder sb, string sup, PgInfo x)
    {
      ProdLite p = x.P;
      sb.Append(",\"in\":{\"b\":").Append(JsonQuote(p.Barcode ?? "")).Append(",\"name\":").Append(JsonQuote(PgName(p))).Append(",\"sup\":").Append(JsonQuote(sup));
      sb.Append(",\"stock\":").Append(NumInv(x.Stock)).Append(",\"s30\":").Append(NumInv(Math.Round(x.Sold30, 3)));
      // The last-purchase fields are written as a group, only when LastDn is not negative.
      if (x.LastDn >= 0)
        sb.Append(",\"last\":").Append(JsonQuote(x.LastAt)).Append(",\"lq\":").Append(NumInv(x.LastQty)).Append(",\"since\":").Append(NumInv(Math.Round(x.Since, 3))).Append(",\"n\":").Append(x.N);
      if (x.OtherDn >= 0)
        sb.Append(",\"other\":").Append(JsonQuote(x.OtherSup)).Append(",\"otherAt\":").Append(JsonQuote(x.OtherAt));
      if (x.OutDays >= 0) sb.Append(",\"out\":").Append(x.OutDays);
      sb.Append('}');
      sb.Append(",\"ai\":{\"kind\":").Append(JsonQuote(x.Kind)).Append(",\"sug\":").Append(NumInv(x.Sug)).Append(",\"say\":").Append(JsonQuote(x.Zh)).Append('}');
      sb.Append(",\"why\":[\"short\",").Append(JsonQuote("gap:" + x.Kind)).Append(']');
      sb.Append(",\"model\":\"purchase-gap-rule@r67\",\"src\":\"SupPurGap\",\"ver\":").Append(JsonQuote("3.9.558.73"));
    }
    void PgRevEv(PgInfo x, string sup)
    {
      // The same timestamp feeds the aiAt field and the "ev" record write, so the two agree.
      string at = AlzNow();
      var sb = new StringBuilder(640);
      sb.Append("{\"v\":1,\"uid\":").Append(JsonQuote(PgRevUid(x.Uid))).Append(",\"kind\":\"purchase-gap\",\"dv\":\"host\"");
      sb.Append(",\"aiAt\":").Append(JsonQuote(AlzIso(at))).Append(",\"mode\":\"suggest\",\"score\":0.7");
      PgRevIn(sb, sup, x);
      sb.Append('}');
      AlzRevWrite("ev", at, sb.ToString());
    }
    // 业主对一条缺货建议的判定(right/wrong):记入确认账,再写一条复核记录
    HttpRes PgVerdict(HttpReq req)
    {
      string path = req != null ? req.Path : "";
      string uid = (QueryVal(path, "uid") ?? "").Trim();
      string verdict = (QueryVal(path, "v") ?? "").Trim();
      // Rejects empty uids, uids longer than StkExtraDays, uids without the "pg-" prefix, and any
      // verdict other than exactly "right" or "wrong", all before the owner check.
      if (uid.Length == 0 || uid.Length > StkExtraDays || !uid.StartsWith("pg-", StringComparison.Ordinal) || (verdict != "right" && verdict != "wrong"))
        return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
      string user = KbReqUser(req);
      if (!KbOwnerOk(user)) return Json(403, "{\"ok\":false,\"error\":\"owner\"}");
      string sugLine = "";
      lock (_pgLock)
      {
        // The ledger load, the uid lookup and the append all run under _pgLock, so a verdict is
        // only recorded for a uid known at append time.
        if (!PgActLoadLocked()) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
        if (!_pgAct.ContainsKey(uid)) return Json(200, "{\"ok\":false,\"error\":\"uid\"}");
        try
        {
          // Share flags let other writers keep the ledger file open while it is scanned.
          using (var rd = new StreamReader(new FileStream(PgActFile(), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete), Encoding.UTF8))
          {
            string line;
            while ((line = rd.ReadLine()) != null)
            {
              // Takes the first "sug" line whose uid matches. Its barcode, name, supplier and kind
              // fill the review record. If the read fails, sugLine stays empty and the review
              // simply has no "in" block.
              if (line.IndexOf("\"act\":\"sug\"", StringComparison.Ordinal) > 0 && ShopTicketSync.JsonStr(line, "uid") == uid) { sugLine = line; break; }
            }
          }
        }
        catch { sugLine = ""; }
        string by = KbUserCode(user);
        var rec = new StringBuilder(200);
        rec.Append("{\"uid\":").Append(JsonQuote(uid)).Append(",\"act\":").Append(JsonQuote(verdict)).Append(",\"at\":").Append(JsonQuote(AlzNow()));
        if (by.Length > 0) rec.Append(",\"by\":").Append(JsonQuote(by));
        rec.Append('}');
        var lines = new List<string>();
        lines.Add(rec.ToString());
        // Only a failed ledger append aborts the request. Everything after the lock is best
        // effort.
        if (!PgActAppendLocked(lines)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
      }
      string bc = sugLine.Length > 0 ? ShopTicketSync.JsonStr(sugLine, "bc") : "";
      try
      {
        string at = AlzNow();
        var sb = new StringBuilder(640);
        string revUid = PgRevUid(uid);
        // The review id hashes review uid, verdict and time, so repeated verdicts on one
        // suggestion get distinct ids.
        sb.Append("{\"v\":1,\"t\":\"rev\",\"id\":").Append(JsonQuote(Sha1Hex(revUid + "|" + verdict + "|" + at)));
        sb.Append(",\"uid\":").Append(JsonQuote(revUid)).Append(",\"kind\":\"purchase-gap\",\"dv\":").Append(JsonQuote(KbDevTag(req)));
        string code = KbUserCode(user);
        if (code.Length > 0) sb.Append(",\"by\":").Append(JsonQuote(code));
        sb.Append(",\"role\":\"owner\",\"at\":").Append(JsonQuote(AlzIso(at))).Append(",\"mode\":\"suggest\",\"verdict\":").Append(JsonQuote(verdict)).Append(",\"score\":0.7");
        if (sugLine.Length > 0)
          sb.Append(",\"in\":{\"b\":").Append(JsonQuote(bc)).Append(",\"name\":").Append(JsonQuote(ShopTicketSync.JsonStr(sugLine, "name"))).Append(",\"sup\":").Append(JsonQuote(ShopTicketSync.JsonStr(sugLine, "sup"))).Append(",\"kind\":").Append(JsonQuote(ShopTicketSync.JsonStr(sugLine, "kind"))).Append('}');
        sb.Append(",\"model\":\"purchase-gap-rule@r67\",\"src\":\"SupPurGap\",\"ver\":").Append(JsonQuote("3.9.558.73")).Append('}');
        AlzRevWrite("rv", at, sb.ToString());
      }
      catch { }
      // Failures in the AI note are swallowed, so the client still gets ok:true once the ledger
      // append succeeded.
      try { KbNoteAi("purchase-gap", verdict, bc, req, "ai"); } catch { }
      return Json(200, "{\"ok\":true,\"rv\":" + JsonQuote(verdict) + "}");
    }
    // ---------- 品类区管家(卖场货架分区) ----------
    string ZnFile() { return Path.Combine(StoreDir(), "zones.json"); }
    static bool ZnHasField(string obj)
    {
      // The plain substring test is a cheap pre-filter before the structural JsonHasField check.
      return obj != null && obj.IndexOf("\"zones\"", StringComparison.Ordinal) >= 0 && JsonHasField(obj, "zones");
    }
    static string ZnClean(string s)
    {
      // Control whitespace becomes spaces before trimming. Names are capped at 40 characters and
      // trimmed again, so no trailing space is left at the cut.
      s = (s ?? "").Replace("\n", " ").Replace("\r", " ").Replace("\t", " ").Trim();
      if (s.Length > 40) s = s.Substring(0, 40).Trim();
      return s;
    }
    static string[] ZnNorm(IEnumerable<string> src)
    {
      // Returns null for null input or when nothing survives. Duplicates are dropped
      // case-insensitively, keeping the first spelling, and at most 20 names are kept. For
      // example, [" Fruit ", "fruit", ""] gives ["Fruit"].
      if (src == null) return null;
      var outL = new List<string>();
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string item in src)
      {
        string z = ZnClean(item);
        if (z.Length == 0 || !seen.Add(z)) continue;
        outL.Add(z);
        if (outL.Count >= 20) break;
      }
      return outL.Count > 0 ? outL.ToArray() : null;
    }
    static string[] ZnParse(string obj)
    {
      if (obj == null || obj.IndexOf("\"zones\"", StringComparison.Ordinal) < 0) return null;
      int s, e;
      // Succeeds only when the zones value starts with '['. Otherwise the field counts as absent.
      if (!FindJsonValueSpan(obj, "zones", out s, out e) || s >= obj.Length || obj[s] != '[') return null;
      // Scans for the first ']' outside a string literal, skipping escaped characters, so a name
      // such as "a]b" does not end the span. For {"zones":["A","B"],"x":1}, the span is ["A","B"].
      // Non-string elements are then dropped before normalising.
      bool inStr = false; e = s + 1;
      for (; e < obj.Length; e++)
      {
        char c = obj[e];
        if (inStr) { if (c == '\\') e++; else if (c == '"') inStr = false; }
        else if (c == '"') inStr = true;
        else if (c == ']') { e++; break; }
      }
      if (e > obj.Length) return null;
      object v = null;
      try { v = MiniJson.Parse(obj.Substring(s, e - s)); } catch { v = null; }
      var arr = v as List<object>;
      if (arr == null) return null;
      var names = new List<string>();
      foreach (object o in arr) if (o is string) names.Add((string)o);
      return ZnNorm(names);
    }
    static bool ZnHas(string[] z, string name)
    {
      if (z == null) return false;
      for (int i = 0; i < z.Length; i++)
        if (string.Equals(z[i], name, StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }
    static string ZnText(string[] z) { return z != null ? string.Join("\n", z) : ""; }
    /// <summary>
    /// Splits on newlines, cleans each piece and skips blanks. ZnJsonPart round-trips p.Zones
    /// through ZnText so the emitted names go through the same cleaning.
    /// </summary>
    static string ZnArrayJson(string text)
    {
      var sb = new StringBuilder("["); int n = 0;
      foreach (string line in (text ?? "").Split('\n'))
      {
        string z = ZnClean(line);
        if (z.Length == 0) continue;
        if (n++ > 0) sb.Append(',');
        sb.Append(JsonQuote(z));
      }
      return sb.Append(']').ToString();
    }
    static string ZnJsonPart(ProdLite p)
    {
      return (p != null && p.Zones != null && p.Zones.Length > 0) ? ",\"zones\":" + ZnArrayJson(ZnText(p.Zones)) : "";
    }
    // ---------- 规则库存取(假定 _znLock 已持有) ----------
    List<Dictionary<string, object>> ZnDefsLocked()
    {
      // The parsed rules are cached; a missing file caches an empty list until _znDefs is reset,
      // while an unreadable or unparsable file is not cached.
      if (_znDefs != null) return _znDefs;
      var defs = new List<Dictionary<string, object>>();
      try
      {
        if (File.Exists(ZnFile()))
        {
          var root = WsParse(File.ReadAllText(ZnFile(), Encoding.UTF8)) as Dictionary<string, object>;
          if (root == null) return defs;
          var arr = root != null ? WsGet(root, "zones") as List<object> : null;
          if (arr != null) foreach (object o in arr)
          {
            var d = o as Dictionary<string, object>;
            if (d != null && ZnClean(WsStr(d, "name")).Length > 0) defs.Add(d);
          }
        }
      }
      catch { return defs; }
      _znDefs = defs;
      return defs;
    }
    bool ZnSaveLocked()
    {
      // Rules that could not be read are never saved over.
      if (_znDefs == null) return false;
      try
      {
        var sb = new StringBuilder("{\"v\":1,\"zones\":[");
        for (int i = 0; i < _znDefs.Count; i++)
        {
          if (i > 0) sb.Append(',');
          sb.Append(MiniJsonWrite(_znDefs[i]));
        }
        sb.Append("]}");
        // Writes to a .tmp file and then swaps it in. File.Replace is used when the target exists
        // and File.Move when it does not, so the real file is never left half written.
        Directory.CreateDirectory(StoreDir());
        string tmp = ZnFile() + ".tmp";
        File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
        if (File.Exists(ZnFile())) File.Replace(tmp, ZnFile(), null); else File.Move(tmp, ZnFile());
        return true;
      }
      catch { return false; }
    }
    /// <summary>
    /// The string and dictionary checks must come before the IEnumerable check, because both types
    /// are enumerable and would otherwise be written as arrays of chars or pairs.
    /// </summary>
    static string MiniJsonWrite(object v)
    {
      if (v == null) return "null";
      if (v is string) return JsonQuote((string)v);
      if (v is bool) return (bool)v ? "true" : "false";
      // Doubles keep at most six decimals with no trailing zeros: 1.5 gives "1.5" and 2.0 gives
      // "2".
      if (v is double) return ((double)v).ToString("0.######", CultureInfo.InvariantCulture);
      if (v is int || v is long) return Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture);
      var obj = v as Dictionary<string, object>;
      if (obj != null)
      {
        var b = new StringBuilder("{"); int n = 0;
        foreach (var kv in obj) { if (n++ > 0) b.Append(','); b.Append(JsonQuote(kv.Key)).Append(':').Append(MiniJsonWrite(kv.Value)); }
        return b.Append('}').ToString();
      }
      var list = v as System.Collections.IEnumerable;
      if (list != null)
      {
        var b = new StringBuilder("["); int n = 0;
        foreach (object it in list) { if (n++ > 0) b.Append(','); b.Append(MiniJsonWrite(it)); }
        return b.Append(']').ToString();
      }
      return JsonQuote(Convert.ToString(v, CultureInfo.InvariantCulture));
    }
    Dictionary<string, object> ZnFindLocked(string name)
    {
      // Compares the cleaned name case-insensitively and returns the first match. The caller must
      // hold _znLock, as ZnDefsLocked requires.
      foreach (var d in ZnDefsLocked())
        if (string.Equals(ZnClean(WsStr(d, "name")), name, StringComparison.OrdinalIgnoreCase)) return d;
      return null;
    }
    // ---------- 时间窗判定(本机时间;MM-dd / yyyy-MM-dd 字典序比较) ----------
    static string ZnState(Dictionary<string, object> d, DateTime today)
    {
      // Rules without mode "dates" are always on. Malformed from/to values also fall back to
      // "always" rather than hiding the zone.
      if (d == null || WsStr(d, "mode") != "dates") return "always";
      string from = WsStr(d, "from") ?? "", to = WsStr(d, "to") ?? "";
      bool yearly = WsGet(d, "yearly") is bool && (bool)WsGet(d, "yearly");
      // Yearly windows compare only the trailing MM-dd. When from sorts after to, the window wraps
      // the year end, so a day is live if it is on or after from or on or before to. Outside the
      // window it is "soon", never "off".
      if (yearly)
      {
        string td = today.ToString("MM-dd", CultureInfo.InvariantCulture);
        from = from.Length >= 5 ? from.Substring(from.Length - 5) : from;
        to = to.Length >= 5 ? to.Substring(to.Length - 5) : to;
        if (from.Length != 5 || to.Length != 5) return "always";
        bool onIfYear = String.CompareOrdinal(from, to) <= 0
          ? String.CompareOrdinal(td, from) >= 0 && String.CompareOrdinal(td, to) <= 0
          : String.CompareOrdinal(td, from) >= 0 || String.CompareOrdinal(td, to) <= 0;  // 升年段
        return onIfYear ? "live" : "soon";
      }
      // One-off windows compare full yyyy-MM-dd strings. These sort the same as the dates, which
      // gives "soon" before from, "off" after to, and "live" in between, both ends included.
      string td2 = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      if (from.Length != 10 || to.Length != 10) return "always";
      if (String.CompareOrdinal(td2, from) < 0) return "soon";
      if (String.CompareOrdinal(td2, to) > 0) return "off";
      return "live";
    }
    // 多分区支持:商品可同时挂多个分区
    // 成员计数与取成员都读 _prodList 快照;_znCnt 按快照修订号缓存。
    List<ProdLite> ZnSnapshot()
    {
      // Copies the list under the lock so callers can iterate without holding _prodIdxLock.
      lock (_prodIdxLock) { return _prodList == null ? new List<ProdLite>() : new List<ProdLite>(_prodList); }
    }
    Dictionary<string, int> ZnCounts()
    {
      // The revision is read first. Counting then runs outside both locks, and the result is
      // stored against the revision read at the start.
      string rev; lock (_prodIdxLock) { rev = ProdIdxRevLocked(); }
      lock (_znLock) { if (_znCnt != null && _znCntRev == rev) return _znCnt; }
      var cnt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      // 每区最多配几个代表商品图(有图优先)
      const int ZnPics = 3;
      var pvOf = new Dictionary<string, List<ProdLite>>(StringComparer.OrdinalIgnoreCase);  // 有图
      var pvNo = new Dictionary<string, List<ProdLite>>(StringComparer.OrdinalIgnoreCase);  // 无图
      foreach (ProdLite p in ZnSnapshot())
      {
        if (p == null || p.Gone || p.Zones == null) continue;
        foreach (string z in p.Zones)
        {
          // A product tagged with several zones counts once in each. Gone products are not
          // counted.
          int c2; cnt.TryGetValue(z, out c2); cnt[z] = c2 + 1;
          var dst = (p.Image ?? "").Length > 0 ? pvOf : pvNo;
          List<ProdLite> lst;
          if (!dst.TryGetValue(z, out lst)) { lst = new List<ProdLite>(); dst[z] = lst; }
          if (lst.Count < ZnPics) lst.Add(p);
        }
      }
      // 补位:有图不够 3 张时用无图补足
      foreach (var kv in pvNo)
      {
        // Each zone's preview gets image products first, then products without images until three
        // are filled. For example, 2 with images plus up to 3 without gives 2 + 1.
        List<ProdLite> lst;
        if (!pvOf.TryGetValue(kv.Key, out lst)) { lst = new List<ProdLite>(); pvOf[kv.Key] = lst; }
        for (int i = 0; i < kv.Value.Count && lst.Count < ZnPics; i++) lst.Add(kv.Value[i]);
      }
      // Counts and previews are replaced together so ZnPvJson matches the counts of the same
      // revision.
      lock (_znLock) { _znCnt = cnt; _znCntRev = rev; _znPv = pvOf; }
      return cnt;
    }
    // 区预览:ZnCounts 挑好的代表商品
    string ZnPvJson(string zone)
    {
      List<ProdLite> pics = null;
      // Previews exist only after ZnCounts has run. An unknown zone yields "[]".
      lock (_znLock) { if (_znPv != null) _znPv.TryGetValue(zone, out pics); }
      if (pics == null || pics.Count == 0) return "[]";
      var sb = new StringBuilder("[");
      // The chosen products are serialized under the product-index lock, because their fields may
      // change concurrently.
      lock (_prodIdxLock)
      {
        for (int i = 0; i < pics.Count; i++)
        {
          if (i > 0) sb.Append(',');
          sb.Append(ProdLiteObjectJson(pics[i]));
        }
      }
      return sb.Append(']').ToString();
    }
    // 从机把请求原样转给主机;主机按 op 分派
    HttpRes HandleZones(HttpReq req, string method, string user)
    {
      string path = req.Path ?? "";
      // On a slave the request and body go to the master as they are. Any reply not starting with
      // '{' is replaced by a master error.
      if (HubKind() == "slave")
      {
        string fwd = method == "POST" ? BodyText(req.Body) : "";
        string got = McsMasterFetch(method, path, fwd, user);
        return Json(200, !string.IsNullOrEmpty(got) && got.TrimStart().StartsWith("{") ? got : "{\"ok\":false,\"error\":\"master\"}");
      }
      // Returns 503 until the product index is ready, so counts and members are never built from a
      // partial list.
      if (!_prodIdxReady) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
      if (method == "GET")
      {
        // A missing or unknown GET op falls back to the zone list.
        string op = QueryVal(path, "op") ?? "list";
        if (op == "products") return ZnProductsJson(ZnClean(QueryVal(path, "zone")), QueryVal(path, "off"), QueryVal(path, "n"));
        if (op == "live") return ZnLiveJson(QueryVal(path, "items") == "1", QueryVal(path, "n"));
        if (op == "suggest") return ZnSuggestJson(ZnClean(QueryVal(path, "zone")));
        if (op == "pg") return ZnProdGroupsJson((QueryVal(path, "id") ?? "").Trim());
        return Json(200, ZnListJson());
      }
      if (method != "POST") return Json(405, "{\"ok\":false}");
      string body = BodyText(req.Body);
      // POST bodies must parse to a JSON object. The op field then picks the action, and unknown
      // ops get 400.
      var obj = WsParse(body) as Dictionary<string, object>;
      if (obj == null) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
      string act = WsStr(obj, "op") ?? "";
      if (act == "save") return ZnSave(obj, user);
      if (act == "del") return ZnDelete(ZnClean(WsStr(obj, "name")));
      if (act == "tag") return ZnTagApi(obj, false, req);
      if (act == "ai-apply") return ZnTagApi(obj, true, req);
      if (act == "undo") return ZnUndo(ZnClean(WsStr(obj, "zone")));
      if (act == "group") return ZnGroupApi(obj);
      return Json(400, "{\"ok\":false,\"error\":\"op\"}");
    }
    // 区清单:规则库里的区 + 只在商品上出现过的区(auto),各带计数、状态与预览
    string ZnListJson()
    {
      // ZnCounts runs first so it also refreshes the preview cache that ZnPvJson reads below.
      Dictionary<string, int> cnt = ZnCounts();
      DateTime today = DateTime.Now.Date;
      var sb = new StringBuilder("{\"ok\":true,\"today\":" + JsonQuote(today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + ",\"zones\":[");
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var rows = new List<KeyValuePair<string, string>>();
      int n = 0;
      lock (_znLock)
      {
        foreach (var d in ZnDefsLocked())
        {
          string name = ZnClean(WsStr(d, "name"));
          if (!seen.Add(name)) continue;
          int c; cnt.TryGetValue(name, out c);
          // Works on a copy so the cached rule is untouched. Internal keys no, gm and last are
          // removed, and last is reduced to lastN and lastAt.
          var o = new Dictionary<string, object>(d);
          o.Remove("no");
          o.Remove("gm");
          var last = WsGet(d, "last") as Dictionary<string, object>;
          o.Remove("last");
          if (last != null)
          {
            var ids = WsGet(last, "ids") as List<object>;
            o["lastN"] = (double)(ids != null ? ids.Count : 0);
            o["lastAt"] = WsStr(last, "at") ?? "";
          }
          o["n"] = (double)c;
          o["st"] = ZnState(d, today);
          string js = MiniJsonWrite(o);
          // The closing brace is dropped so pv can be appended before the object is closed below.
          rows.Add(new KeyValuePair<string, string>(name, js.Substring(0, js.Length - 1)));
        }
      }
      // Zones seen only on products are added after the defined zones as auto entries, and their
      // state is always "always".
      foreach (var kv in cnt)
      {
        if (!seen.Contains(kv.Key))
          rows.Add(new KeyValuePair<string, string>(kv.Key, "{\"name\":" + JsonQuote(kv.Key) + ",\"mode\":\"always\",\"auto\":true,\"n\":" + kv.Value + ",\"st\":\"always\""));
      }
      foreach (var kv in rows)
      {
        if (n++ > 0) sb.Append(',');
        sb.Append(kv.Value).Append(",\"pv\":").Append(ZnPvJson(kv.Key)).Append('}');
      }
      return sb.Append("]}").ToString();
    }
    List<ProdLite> ZnMembers(string zone)
    {
      var list = new List<ProdLite>();
      foreach (ProdLite p in ZnSnapshot())
      {
        if (p == null || p.Gone || !ZnHas(p.Zones, zone)) continue;
        list.Add(p);
      }
      // Members are ordered by AcName with the current culture, ignoring case, and gone products
      // are left out.
      list.Sort(delegate(ProdLite x, ProdLite y) { return String.Compare(AcName(x), AcName(y), StringComparison.CurrentCultureIgnoreCase); });
      return list;
    }
  }
}
