/*
 * Serves the "zs-" request kinds and tracks when each product's stock was last set. GET kinds read
 * cached sale events and action state under _zsLock to return a count, a one-per-product 30-day
 * sum, or a ten-row report with sentences in three languages. POST kinds check permission and body
 * size, then resolve a product. The zs-set kind applies the new stock through HandleStocktakeApply
 * under an import id and records history; the other POST kinds only append an action line. The
 * second half keeps a map from product id to last-set host time. It is loaded lazily from a JSON
 * file and saved after a short delay, and it is compared with sale times shifted by the device
 * clock offset that SsBeginIngest stores in static fields before the other Ss methods read them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
  /// <summary>
  /// 零售贾维斯：库存归零还卖得动。
  /// zs-list 异常清单 / zs-count 总数 / zs-one 单品30天已卖+最近一单 / zs-ask 报表。
  /// 动作 ignore/order/set/unorder 进日志，set 走盘点同一套写库存。
  /// 请求体限 64 KB。
  /// </summary>
  public sealed partial class HttpHost
  {
    /// <summary>零售贾维斯计数：库存 0 还在卖的商品数与多卖的总量。</summary>
    HttpRes ZsCountJson()
    {
      // A null from ZsRows means the data could not be read; that is reported as ok:false with
      // HTTP 200, not as an error status.
      List<ZsRow> rows = ZsRows(false);
      if (rows == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
      double sold = 0;
      for (int i = 0; i < rows.Count; i++) sold += rows[i].Vis;
      return Json(200, "{\"ok\":true,\"n\":" + rows.Count + ",\"sold\":" + RptQ(sold)
          + ",\"day\":" + JsonQuote(AirYmd(AirDn(DateTime.Now))) + "}");
    }

    /// <summary>零售贾维斯：单品 30 天已卖 + 最近一单。ids/bcs 逗号分隔成对下发，最多 40 个。</summary>
    HttpRes ZsOneJson(HttpReq req)
    {
      // A null request is treated as an empty path; a missing ids or bcs parameter becomes an
      // empty string before splitting.
      string q = req != null ? req.Path : "";
      string[] ids = (QueryVal(q, "ids") ?? "").Split(',');
      string[] bcs = (QueryVal(q, "bcs") ?? "").Split(',');
      // The 30-day lower bound is nowDn - 29, so with nowDn 1000 the bound passed to ZsSumLocked
      // is 971.
      int nowDn = AirDn(DateTime.Now), mk30 = nowDn - 29;
      StringBuilder sb = new StringBuilder(256);
      sb.Append("{\"ok\":true,\"items\":{");
      int ok = 0;
      lock (_zsLock)
      {
        // If the events cannot be loaded, every requested item is still emitted, with z30 0 and an
        // empty last.
        bool avail = ZsLoadLocked();
        // ids and bcs are paired by position; the longer list sets the count and a missing partner
        // becomes an empty string.
        int m = Math.Max(ids.Length, bcs.Length);
        // Only the first 40 positions are read, and skipped keys still use up positions.
        for (int i = 0; i < m && i < 40; i++)
        {
          string id = i < ids.Length ? ids[i].Trim() : "", bc = i < bcs.Length ? bcs[i].Trim() : "";
          string k = ZsKey(id, bc);
          // Pairs whose key is empty or longer than 70 characters produce no entry at all.
          if (k.Length == 0 || k.Length > 70) continue;
          double sold30 = 0;
          string last = "";
          List<ZsEv> evs;
          if (avail && _zsEv.TryGetValue(k, out evs))
            sold30 = ZsSumLocked(evs, mk30, "", out last);
          // ok counts emitted entries only, so commas go between entries that were actually
          // written.
          if (ok++ > 0) sb.Append(',');
          // Each entry is keyed by the id, or by "b:" plus the barcode when the id is empty.
          sb.Append(JsonQuote(id.Length > 0 ? id : "b:" + bc)).Append(":{\"z30\":").Append(RptQ(sold30))
            .Append(",\"last\":").Append(JsonQuote(last)).Append('}');
        }
      }
      sb.Append("}}");
      return Json(200, sb.ToString());
    }

    /// <summary>
    /// Builds the report answer: the total count and sum over all rows, details for up to ten rows,
    /// a fixed route to open, and a say object with Chinese, Spanish and Catalan sentences that
    /// name up to three rows in the order ZsRows returns them.
    /// </summary>
    HttpRes ZsAskJson()
    {
      List<ZsRow> rows = ZsRows(false);
      if (rows == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
      double sold = 0;
      for (int i = 0; i < rows.Count; i++) sold += rows[i].Vis;
      string zh; string es; string ca;
      string soldS = RptQ(sold);
      // With no rows, each language gets a fixed sentence and items stays an empty array.
      if (rows.Count == 0)
      {
        zh = "现在没有库存 0 还在卖的商品。";
        es = "Ahora no hay productos con stock 0 que se sigan vendiendo.";
        ca = "Ara no hi ha productes amb estoc 0 que es continuïn venent.";
      }
      else
      {
        StringBuilder zh2 = new StringBuilder(), ca2 = new StringBuilder();
        // The Chinese list uses 、 and full-width brackets with 件. The second list, with comma
        // separators, is shared by the Spanish and Catalan sentences.
        for (int i = 0; i < rows.Count && i < 3; i++)
        {
          if (i > 0) { zh2.Append("、"); ca2.Append(", "); }
          zh2.Append(rows[i].Name).Append("（").Append(RptQ(rows[i].Vis)).Append(" 件）");
          ca2.Append(rows[i].Name).Append(" (").Append(RptQ(rows[i].Vis)).Append(')');
        }
        zh = rows.Count + " 件商品库存是 0 还在卖，30 天里一共多卖了 " + soldS + " 件，最多的是 " + zh2
          + "。建议补货，或者当盘点把库存改对。";
        es = rows.Count + " productos con stock 0 se siguen vendiendo: " + soldS + " unidades en 30 días. Los que más: " + ca2
          + ". Conviene reponer o ajustar el stock como recuento.";
        ca = rows.Count + " productes amb estoc 0 es continuen venent: " + soldS + " unitats en 30 dies. Els que més: " + ca2
          + ". Convé reposar o ajustar l'estoc com a recompte.";
      }
      StringBuilder body = new StringBuilder(1024);
      body.Append("{\"ok\":true,\"n\":").Append(rows.Count).Append(",\"sold\":").Append(soldS).Append(",\"items\":[");
      // n and sold cover every row, but only the first ten rows are written as items.
      for (int i = 0; i < rows.Count && i < 10; i++)
      {
        if (i > 0) body.Append(',');
        body.Append("{\"id\":").Append(JsonQuote(rows[i].Id)).Append(",\"bc\":").Append(JsonQuote(rows[i].Bc))
          .Append(",\"name\":").Append(JsonQuote(rows[i].Name)).Append(",\"z7\":").Append(RptQ(rows[i].Z7))
          .Append(",\"z30\":").Append(RptQ(rows[i].Z30)).Append('}');
      }
      body.Append("],\"open\":\"#/ai/restock\",\"say\":{\"zh\":").Append(JsonQuote(zh)).Append(",\"es\":")
        .Append(JsonQuote(es)).Append(",\"ca\":").Append(JsonQuote(ca)).Append("}}");
      return Json(200, body.ToString());
    }

    /// <summary>零售贾维斯写操作的权限：本机与 owner 恒放，其余要 restock 权限；查权限出错按拒绝。</summary>
    bool ZsPermOk(HttpReq req)
    {
      // A null request and any loopback caller pass without a user lookup.
      if (req == null || IsLoopbackIp(req.RemoteIp)) return true;
      string u = KbReqUser(req);
      if (KbOwnerOk(u)) return true;
      // Any exception while checking the restock right counts as denial.
      try { return HaiUserCan(u, KbReqKind(req), "restock"); } catch { return false; }
    }

    /// <summary>零售贾维斯查询 kind 优先取自查询串 kind=（zs- 开头且短于 20）；没有就返回空串。</summary>
    static string ZsKindIn(string path)
    {
      // A null path is treated as empty; past this check path is non-null because a '?' was found.
      int qi = (path ?? "").IndexOf('?');
      if (qi < 0) return "";
      string[] kvs = path.Substring(qi + 1).Split('&');
      for (int i = 0; i < kvs.Length; i++)
      {
        if (!kvs[i].StartsWith("kind=", StringComparison.Ordinal)) continue;
        // The value is unescaped, trimmed and lowercased. A kind= value that fails the zs- or
        // length test is skipped, and a later kind= pair may still match.
        string v = Uri.UnescapeDataString(kvs[i].Substring(5)).Trim().ToLowerInvariant();
        if (v.StartsWith("zs-", StringComparison.Ordinal) && v.Length < 20) return v;
      }
      return "";
    }

    /// <summary>
    /// Routes a zs request; a kind from the query string overrides the kind passed in, and null is
    /// returned when the kind is not a zs kind.
    /// </summary>
    HttpRes ZsHandle(HttpReq req, string method, string kind)
    {
      string qk = ZsKindIn(req != null ? req.Path : "");
      if (qk.Length > 0) kind = qk;
      if (kind.Length < 3 || !kind.StartsWith("zs-", StringComparison.Ordinal)) return null;
      if (method == "GET")
      {
        if (kind == "zs-list") return ZsListJson(req);
        if (kind == "zs-count") return ZsCountJson();
        if (kind == "zs-one") return ZsOneJson(req);
        if (kind == "zs-ask") return ZsAskJson();
        return Json(400, "{\"ok\":false,\"error\":\"kind\"}");
      }
      // Methods other than GET and POST get 405. Only POST writes pass through ZsPermOk.
      if (method != "POST") return Json(405, "{\"ok\":false}");
      if (!ZsPermOk(req)) return Json(403, "{\"ok\":false,\"error\":\"perm\"}");
      byte[] b = req != null ? req.Body : null;
      // The body must be 2 to 65536 bytes.
      if (b == null || b.Length < 2 || b.Length > 65536) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
      string raw = Encoding.UTF8.GetString(b);
      // The id is read first as a JSON string, then as a bare value with quotes trimmed, so both
      // {"id":"42"} and {"id":42} yield "42".
      string id = ShopTicketSync.JsonStr(raw, "id").Trim();
      if (id.Length == 0) id = ShopTicketSync.JsonBare(raw, "id").Trim().Trim('"');
      string bc = ShopTicketSync.JsonStr(raw, "bc").Trim();
      ProdLite p = FindProdLite(bc, id);
      // A product that is not found, or one marked Gone, is refused before any kind-specific work.
      if (p == null || p.Gone) return Json(200, "{\"ok\":false,\"error\":\"product\"}");
      if (kind == "zs-set") return ZsSet(req, raw, p);
      if (kind == "zs-ignore") return ZsSimple(req, p, "ignore", 0);
      if (kind == "zs-unorder") return ZsSimple(req, p, "unorder", 0);
      if (kind == "zs-order")
      {
        double qq;
        // Quotes are stripped so "3" and 3 both parse. !(qq > 0) rejects NaN as well as zero and
        // negatives. Rounding keeps three decimals, so 2.34567 becomes 2.346.
        string qs = ShopTicketSync.JsonBare(raw, "qty").Trim().Trim('"');
        if (!double.TryParse(qs, NumberStyles.Float, CultureInfo.InvariantCulture, out qq)
            || !(qq > 0) || qq > 1e6) return Json(200, "{\"ok\":false,\"error\":\"qty\"}");
        return ZsSimple(req, p, "order", Math.Round(qq, 3));
      }
      // An unknown POST kind gets 400 only after the product lookup has succeeded.
      return Json(400, "{\"ok\":false,\"error\":\"kind\"}");
    }

    /// <summary>取该键的建议 uid 与 7 天 / 30 天已卖。</summary>
    void ZsPeek(string k, out string sugUid, out double z7, out double z30)
    {
      // The outputs start empty or zero, so a failed load or a missing key leaves them that way.
      sugUid = "";
      z7 = 0;
      z30 = 0;
      int nowDn = AirDn(DateTime.Now);
      lock (_zsLock)
      {
        ZsSt st;
        // The suggested uid comes from the action state and is looked up independently of the
        // event load below.
        if (ZsActLoadLocked() && _zsSt.TryGetValue(k, out st)) sugUid = st.SugUid;
        List<ZsEv> evs;
        string last;
        if (ZsLoadLocked() && _zsEv.TryGetValue(k, out evs))
        {
          // The bounds nowDn - 6 and nowDn - 29 give the 7-day and 30-day sums; the last-sale text
          // is not used here.
          z7 = ZsSumLocked(evs, nowDn - 6, "", out last);
          z30 = ZsSumLocked(evs, nowDn - 29, "", out last);
        }
      }
    }

    /// <summary>ignore / order / unorder：只记动作日志，不改库存。</summary>
    HttpRes ZsSimple(HttpReq req, ProdLite p, string act, double qty)
    {
      string id = p.Id.ToString(CultureInfo.InvariantCulture);
      string bc = p.Barcode ?? "";
      string name = AcName(p);
      string k = ZsKey(id, bc);
      string sugUid;
      double z7, z30;
      ZsPeek(k, out sugUid, out z7, out z30);
      string by = KbUserCode(KbReqUser(req));
      // The uid joins the first two letters of act ("ig", "or", "un"), the current UTC ticks, and
      // the key with '#' replaced by 'i' and passed through AlzSafe.
      string uid = act.Substring(0, 2) + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)
        + "-" + AlzSafe(k.Replace("#", "i"));
      // Each fragment starts with a comma so it can be appended inside the action line's object.
      // qty appears only when positive, which is never the case for ignore or unorder, since they
      // pass 0.
      string extra = (qty > 0 ? ",\"qty\":" + NumInv(qty) : "")
        + (sugUid.Length > 0 ? ",\"ref\":" + JsonQuote(sugUid) : "")
        + (by.Length > 0 ? ",\"by\":" + JsonQuote(by) : "");
      List<string> lines = new List<string>();
      lines.Add(ZsActLine(uid, act, id, bc, name, extra));
      lock (_zsLock)
      {
        // If the log write fails, the method returns before any review or note is sent.
        if (!ZsActAppendLocked(lines)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
      }
      // ignore reports the suggestion as "wrong"; order reports it as "right" with the ordered
      // qty; unorder sends no review.
      if (act == "ignore") ZsRevRv(sugUid, bc, name, z7, z30, "wrong", "", 0, req);
      else if (act == "order") ZsRevRv(sugUid, bc, name, z7, z30, "right", "order", qty, req);
      if (act != "unorder")
      {
        // Errors from KbNoteAi are swallowed, so a failed note cannot change the response.
        try { KbNoteAi("zerosold", act, bc.Length > 0 ? bc : id, req, "ai"); } catch { }
      }
      return Json(200, "{\"ok\":true" + (qty > 0 ? ",\"qty\":" + NumInv(qty) : "") + "}");
    }

    /// <summary>set：按盘点把库存改成 qty（rid 幂等），写盘点历史并记动作日志。</summary>
    HttpRes ZsSet(HttpReq req, string raw, ProdLite p)
    {
      // rid is sanitized first and must still be at least 4 characters.
      string rid = AlzSafe(ShopTicketSync.JsonStr(raw, "rid").Trim());
      if (rid.Length < 4) return Json(200, "{\"ok\":false,\"error\":\"rid\"}");
      string qs = ShopTicketSync.JsonBare(raw, "qty").Trim().Trim('"');
      double qty;
      // Zero is accepted, which sets the stock to nothing; NaN, infinities, negatives and values
      // over 1e6 are refused.
      if (!double.TryParse(qs, NumberStyles.Float, CultureInfo.InvariantCulture, out qty)
          || double.IsNaN(qty) || double.IsInfinity(qty) || qty < 0 || qty > 1e6)
        return Json(200, "{\"ok\":false,\"error\":\"qty\"}");
      qty = Math.Round(qty, 3);
      string bc = (p.Barcode ?? "").Trim();
      // The stocktake item is keyed by barcode, so a product without one is refused with nobc.
      if (bc.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"nobc\"}");
      // The import id makes retries with the same rid idempotent: a repeat finds the id already
      // done and returns dup:true with the current stock, without applying the change again.
      string importId = "aizs-" + rid;
      double before = 0, after = 0, add = 0;
      // _stkImportLock is held across the check, the apply and the remember step, so two requests
      // with the same rid cannot both apply. _prodIdxLock is taken only inside it.
      lock (_stkImportLock)
      {
        if (StkImportDoneLocked(importId) != null)
        {
          double cur;
          lock (_prodIdxLock) cur = p.StockShop;
          return Json(200, "{\"ok\":true,\"dup\":true,\"stock\":" + NumInv(cur) + "}");
        }
        lock (_prodIdxLock) before = p.StockShop;
        // The stocktake applies a delta: before 3 and qty 10 give add 7, and before 5 and qty 0
        // give add -5.
        add = qty - before;
        string item = "{\"barcode\":" + JsonQuote(bc) + ",\"id\":" + p.Id.ToString(CultureInfo.InvariantCulture)
          + ",\"add\":" + NumInv(add) + "}";
        List<string> items = new List<string>();
        items.Add(item);
        string body = "{\"importId\":" + JsonQuote(importId) + ",\"items\":[" + item + "]}";
        HttpRes res = HandleStocktakeApply(body, items, req);
        string resText = res != null && res.Body != null ? Encoding.UTF8.GetString(res.Body) : "";
        // Success needs status 200 plus the substrings "ok":true and "count":1 in the response
        // text.
        if (res == null || res.Code != 200 || resText.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0
            || resText.IndexOf("\"count\":1", StringComparison.Ordinal) < 0)
          return Json(200, "{\"ok\":false,\"error\":\"stocktake\"}");
        // The import id is remembered only after success, so a failed attempt can be retried with
        // the same rid.
        StkImportRememberLocked(importId, resText);
        // after is read back from the product rather than assumed to equal qty.
        lock (_prodIdxLock) after = p.StockShop;
      }
      string user = KbReqUser(req);
      StringBuilder sb = new StringBuilder(PlRingN);
      // The history record uses the import id as uid; arriveSum and arriveQty carry the delta, not
      // the new total.
      sb.Append("{\"uid\":").Append(JsonQuote(importId)).Append(",\"at\":")
        .Append(JsonQuote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
      sb.Append(",\"source\":\"ai-zerosold\",\"user\":").Append(JsonQuote(user))
        .Append(",\"count\":1,\"supCode\":\"\",\"supName\":\"\",\"arriveSum\":").Append(NumInv(add));
      sb.Append(",\"items\":[{\"barcode\":").Append(JsonQuote(bc)).Append(",\"name\":").Append(JsonQuote(p.Name ?? ""))
        .Append(",\"nameZh\":").Append(JsonQuote(p.NameZh ?? ""));
      sb.Append(",\"before\":").Append(NumInv(before)).Append(",\"add\":").Append(NumInv(add))
        .Append(",\"after\":").Append(NumInv(after));
      sb.Append(",\"arriveQty\":").Append(NumInv(add)).Append(",\"productId\":")
        .Append(p.Id.ToString(CultureInfo.InvariantCulture)).Append("}]}");
      byte[] rec = Encoding.UTF8.GetBytes(sb.ToString());
      // If StkHistFixMoment throws, the record is kept as built.
      try { rec = StkHistFixMoment(rec); } catch { }
      lock (_stocktakeHistLock)
      {
        bool dup;
        // QxStkNote runs only when the append succeeded and the record was not already present.
        if (StocktakeHist.Append(StocktakeHistoryFile(), rec, importId, out dup) && !dup)
        {
          try { QxStkNote(rec); } catch { }
        }
      }
      string id = p.Id.ToString(CultureInfo.InvariantCulture);
      string name = AcName(p);
      string k = ZsKey(id, bc);
      string sugUid;
      double z7, z30;
      ZsPeek(k, out sugUid, out z7, out z30);
      string by = KbUserCode(user);
      List<string> lines = new List<string>();
      // The action log uses "st-" plus rid as uid, separate from the "aizs-" id used in the
      // history.
      lines.Add(ZsActLine("st-" + rid, "set", id, bc, name,
        ",\"qty\":" + NumInv(qty) + ",\"before\":" + NumInv(before) + ",\"after\":" + NumInv(after)
        + (sugUid.Length > 0 ? ",\"ref\":" + JsonQuote(sugUid) : "")
        + (by.Length > 0 ? ",\"by\":" + JsonQuote(by) : "")));
      bool logged;
      // By this point the stock has already changed, so a failed log write does not fail the
      // request; it only adds warn:"write" to the reply.
      lock (_zsLock) logged = ZsActAppendLocked(lines);
      // A set is always reported as "right" with kind "qty" and the stock value read back
      // afterwards.
      ZsRevRv(sugUid, bc, name, z7, z30, "right", "qty", after, req);
      try { KbNoteAi("zerosold", "set", bc, req, "ai"); } catch { }
      return Json(200, "{\"ok\":true,\"stock\":" + NumInv(after) + (logged ? "" : ",\"warn\":\"write\"") + "}");
    }

    /// <summary>当前 UTC 毫秒（Unix 纪元起）。</summary>
    static long SsNowMs()
    {
      return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    /// <summary>SetAt 静默卡的落盘文件（服务目录）。</summary>
    string SsFile()
    {
      return Path.Combine(StoreDir(), "stock-set-at.json");
    }

    /// <summary>按月的跳过日志文件（jsonl）。</summary>
    string SsSkipFile(DateTime d)
    {
      return Path.Combine(StoreDir(), "stkset-skip-" + d.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl");
    }

    /// <summary>收令入口记当刻 host ms 并标定设备钟差：app 请求体带 {"clientNow":N} 首键
    /// （限 16 位数字）就是设备标定值。只读 raw。</summary>
    static void SsBeginIngest(string raw)
    {
      // Both static fields are reset on every call, so a body without clientNow clears the
      // previous calibration.
      _ssRecvMs = SsNowMs();
      _ssClientNow = 0;
      if (String.IsNullOrEmpty(raw)) return;
      int p = 0;
      while (p < raw.Length && Char.IsWhiteSpace(raw[p])) p++;
      const string pfx = "{\"clientNow\":";
      // The prefix must be the very first key after leading whitespace, with no space after the
      // colon. {"clientNow":5,...} yields 5, while {"a":1,"clientNow":5} leaves calibration off.
      if (String.CompareOrdinal(raw, p, pfx, 0, pfx.Length) != 0) return;
      int s = p + pfx.Length, e = s;
      while (e < raw.Length && e - s < 16 && raw[e] >= '0' && raw[e] <= '9') e++;
      long cv;
      // NumberStyles.None allows no sign, and a parsed 0 leaves calibration off.
      if (e > s && long.TryParse(raw.Substring(s, e - s), NumberStyles.None,
          CultureInfo.InvariantCulture, out cv) && cv > 0) _ssClientNow = cv;
    }

    /// <summary>
    /// Loads the set-time maps once; callers hold _ssLock. A missing file gives empty maps and
    /// counts as loaded. An exception returns false without setting _ssLoaded, so the next call
    /// retries.
    /// </summary>
    bool SsLoadLocked()
    {
      if (_ssLoaded) return true;
      Dictionary<string, long> at = new Dictionary<string, long>(StringComparer.Ordinal);
      Dictionary<string, string> bc = new Dictionary<string, string>(StringComparer.Ordinal);
      try
      {
        string f = SsFile();
        if (File.Exists(f))
        {
          string raw = File.ReadAllText(f, Encoding.UTF8);
          // 只读顶层逐键（见 SsSave）；遇到残坏就停，保留已读到的
          int pos = 0;
          while (true)
          {
            // Each entry is the next quoted string followed by the span from the next '{' to the
            // next '}', which matches the flat objects SsSave writes.
            int q1 = raw.IndexOf('"', pos);
            if (q1 < 0) break;
            int q2 = raw.IndexOf('"', q1 + 1);
            if (q2 < 0) break;
            string key = raw.Substring(q1 + 1, q2 - q1 - 1);
            int ob = raw.IndexOf('{', q2);
            int cb = ob < 0 ? -1 : raw.IndexOf('}', ob);
            if (ob < 0 || cb < 0) break;
            string obj = raw.Substring(ob, cb - ob + 1);
            long t;
            // An entry whose t is missing or not positive, or whose key is empty, is skipped, and
            // scanning goes on.
            if (long.TryParse(JsonNumber(obj, "t"), NumberStyles.Integer,
                  CultureInfo.InvariantCulture, out t) && t > 0 && key.Length > 0)
            {
              at[key] = t;
              string b = PrinterBridge.JsonStr(obj, "bc");
              if (b.Length > 0) bc[key] = b;
            }
            pos = cb + 1;
          }
        }
      }
      catch { return false; }
      _ssAt = at; _ssBc = bc; _ssLoaded = true;
      return true;
    }

    /// <summary>
    /// Records a product's set time only if it is later than the stored one. With 5000 stored, a
    /// new 4000 or 5000 is ignored and 6000 replaces it.
    /// </summary>
    void SsNoteSet(long id, string barcode, long t)
    {
      if (id <= 0 || t <= 0) return;
      string k = id.ToString(CultureInfo.InvariantCulture);
      long later;
      lock (_ssLock)
      {
        // If the file cannot be loaded, the note is dropped.
        if (!SsLoadLocked()) return;
        if (_ssAt.TryGetValue(k, out later) && later >= t) return;
        _ssAt[k] = t;
        if (!String.IsNullOrEmpty(barcode)) _ssBc[k] = barcode;
      }
      // The flag batches saves: the first note queues one pool task that sleeps two seconds,
      // clears the flag and saves. Notes within that window are included, because SsSave snapshots
      // the map under the lock.
      if (Interlocked.Exchange(ref _ssSaveQueued, 1) == 0)
        ThreadPool.QueueUserWorkItem(delegate
        {
          try { Thread.Sleep(2000); } catch { }
          // The flag is cleared before saving, so a note that arrives during the write queues
          // another save.
          Interlocked.Exchange(ref _ssSaveQueued, 0);
          try { SsSave(); } catch { }
        });
    }

    /// <summary>落盘：写成 {"id":{"t":..,"bc":..},...}，原子替换原文件。</summary>
    void SsSave()
    {
      string body;
      lock (_ssLock)
      {
        // Nothing is written until the file has been loaded, so an unloaded empty map never
        // overwrites the file.
        if (!_ssLoaded || _ssAt == null) return;
        StringBuilder sb = new StringBuilder(64 + _ssAt.Count * 48);
        sb.Append('{');
        bool first = true;
        foreach (KeyValuePair<string, long> kv in _ssAt)
        {
          if (!first) sb.Append(',');
          first = false;
          string b;
          // A product with no recorded barcode is written with "bc":"".
          _ssBc.TryGetValue(kv.Key, out b);
          sb.Append(JsonQuote(kv.Key)).Append(":{\"t\":")
            .Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append(",\"bc\":")
            .Append(JsonQuote(b ?? "")).Append('}');
        }
        sb.Append('}');
        body = sb.ToString();
      }
      Directory.CreateDirectory(StoreDir());
      // The text is serialized under the lock, but the file is written outside it, as UTF-8
      // without a BOM.
      WriteAtomic(SsFile(), new UTF8Encoding(false).GetBytes(body));
    }

    /// <summary>code 的最近一次改库存 host ms（0 表示该 code 从未被改过库存）。</summary>
    long SsSetAt(long id)
    {
      // Returns 0 for a non-positive id, a failed load, or an id never set.
      if (id <= 0) return 0;
      lock (_ssLock)
      {
        if (!SsLoadLocked()) return 0;
        long v;
        return _ssAt.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out v) ? v : 0;
      }
    }

    /// <summary>dev 时刻拉成 host 时刻：有设备标定值时按收料那刻（_ssRecvMs）与 clientNow
    /// 之差平移，否则原样返回。</summary>
    static long SsToHost(long devMs)
    {
      if (devMs <= 0) return 0;
      // The shift is receive time minus clientNow. With receive 10000 and clientNow 9000, a device
      // time of 8500 becomes 9500.
      long now = _ssRecvMs > 0 ? _ssRecvMs : SsNowMs();
      if (_ssClientNow > 0) return devMs + (now - _ssClientNow);
      return devMs;
    }

    /// <summary>sale_lines.created_ms（dev 钟、毫秒）拉成 host 钟，不超过收料时刻。无设备标定值
    /// 时晚于收料时刻的返回 0。margin：有标定值 1 分钟，否则 10 分钟。</summary>
    static long SsSaleHostMs(string saleJson, out long margin)
    {
      margin = _ssClientNow > 0 ? SsMarginClientMs : SsMarginRawMs;
      long dev;
      if (!long.TryParse(JsonNumber(saleJson, "created_ms"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out dev) || dev <= 0) return 0;
      long now = _ssRecvMs > 0 ? _ssRecvMs : SsNowMs();
      // Without calibration, a device time after the receive moment cannot be placed, so 0 is
      // returned and the line is not skipped.
      if (_ssClientNow <= 0 && dev > now) return 0;
      long h = SsToHost(dev);
      // The result is capped at the receive moment: a shifted 10200 with receive 10000 returns
      // 10000.
      return h > now ? now : h;
    }

    /// <summary>行的销售时刻（host）早于该商品最近改库存时刻，且早出 margin 之外才跳过。</summary>
    bool SsSkipLine(string saleJson, ProdLite p, out long saleAt, out long setAt)
    {
      saleAt = 0; setAt = 0;
      if (p == null || p.Id <= 0) return false;
      setAt = SsSetAt(p.Id);
      if (setAt <= 0) return false;
      long now = _ssRecvMs > 0 ? _ssRecvMs : SsNowMs();
      // If the set time is not before the receive moment, nothing is skipped.
      if (now <= setAt) return false;
      long margin;
      saleAt = SsSaleHostMs(saleJson, out margin);
      if (saleAt <= 0) return false;
      // With setAt 100000 and margin 60000, a sale at 30000 is skipped and one at 50000 is kept.
      return saleAt < setAt - margin;
    }

    /// <summary>批里有销售早于最早一次改库存（减 margin），且含改过库存的商品（按 id 或条码），
    /// 才需要逐行核对。</summary>
    bool SsBatchNeedsIndex(List<string> sales)
    {
      if (sales == null || sales.Count == 0) return false;
      Dictionary<string, long> at;
      Dictionary<string, string> bc;
      lock (_ssLock)
      {
        if (!SsLoadLocked() || _ssAt.Count == 0) return false;
        // Copies are taken under the lock so the scan below runs without holding it.
        at = new Dictionary<string, long>(_ssAt, StringComparer.Ordinal);
        bc = new Dictionary<string, string>(_ssBc, StringComparer.Ordinal);
      }
      HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // earliest is the smallest set time across all products; a sale counts only if it is older
      // than that minus its margin.
      long earliest = long.MaxValue;
      foreach (KeyValuePair<string, string> kv in bc)
        if (!String.IsNullOrEmpty(kv.Value)) codes.Add(kv.Value.Trim());
      foreach (KeyValuePair<string, long> kv in at)
        if (kv.Value < earliest) earliest = kv.Value;
      for (int i = 0; i < sales.Count; i++)
      {
        long margin;
        long saleAt = SsSaleHostMs(sales[i], out margin);
        if (saleAt > 0 && saleAt < earliest - margin)
        {
          List<string> items = null;
          // A sale whose items cannot be parsed is treated as having none.
          try { items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sales[i]), "items"); }
          catch { items = null; }
          if (items != null)
            for (int j = 0; j < items.Count; j++)
            {
              string pid = ShopTicketSync.JsonBare(items[j], "product_id");
              string bca = PrinterBridge.JsonStr(items[j], "barcode");
              // An item matches by product_id against the set map, or by trimmed barcode compared
              // case-insensitively against the recorded barcodes; the first match returns true.
              if ((pid.Length > 0 && at.ContainsKey(pid)) || (bca.Length > 0 && codes.Contains(bca.Trim())))
                return true;
            }
        }
      }
      return false;
    }

    /// <summary>收令前扫描：products/stocks 里标了 stockSet（或 loop 时无 stockAdd、非 hostMirror 的
    /// 商品行）、未删且带库存值的行，记下改前库存。一条都没有就返回 null。</summary>
    List<SsCand> SsCaptureSets(List<string> products, List<string> stocks, bool loop)
    {
      // Products are scanned first, then stocks. In loop mode, product rows without stockAdd and
      // not marked hostMirror also count as sets; this applies only in the products pass.
      List<SsCand> cands = null;
      for (int pass = 0; pass < 2; pass++)
      {
        List<string> src = pass == 0 ? products : stocks;
        if (src == null) continue;
        for (int i = 0; i < src.Count; i++)
        {
          string o = src[i];
          if (String.IsNullOrEmpty(o)) continue;
          bool isSet = JsonFlagTrue(o, "stockSet")
            || (loop && pass == 0 && JsonNumber(o, "stockAdd").Length == 0 && !JsonFlagTrue(o, "hostMirror"));
          if (!isSet) continue;
          string del = ShopTicketSync.JsonBare(o, "deleted");
          // Rows whose deleted value is "true" or "1" are skipped.
          if (del == "true" || del == "1") continue;
          if (JsonNumber(o, "stockShop").Length == 0 && JsonNumber(o, "stock").Length == 0) continue;
          SsCand c = new SsCand();
          c.Id = ShopTicketSync.JsonBare(o, "id");
          c.Bc = PrinterBridge.JsonStr(o, "barcode");
          c.At = PrinterBridge.JsonStr(o, "stockUpdatedAt");
          ProdLite p = null;
          // If the lookup fails or finds nothing, Has is false and Before is NaN.
          try { p = IndexStockProd(c.Bc, c.Id); } catch { p = null; }
          c.Has = p != null;
          c.Before = p != null ? p.StockShop : double.NaN;
          // The list is created on the first match, so null means no candidates.
          if (cands == null) cands = new List<SsCand>(2);
          cands.Add(c);
        }
      }
      return cands;
    }

    /// <summary>收令后：库存确实变了（或原先没有该商品）就记改库存时刻；设备带 stockUpdatedAt
    /// 且可标定时用它拉成的 host 时刻（须早于收料时刻）。</summary>
    void SsNoteCaptured(List<SsCand> cands)
    {
      if (cands == null || cands.Count == 0) return;
      long now = _ssRecvMs > 0 ? _ssRecvMs : SsNowMs();
      for (int i = 0; i < cands.Count; i++)
      {
        SsCand c = cands[i];
        ProdLite p = null;
        try { p = IndexStockProd(c.Bc, c.Id); } catch { p = null; }
        if (p == null) continue;
        // A product that existed before and whose stock changed by less than CodeEps is not noted;
        // a product that was new is noted whenever it is found now.
        if (c.Has && Math.Abs(p.StockShop - c.Before) < CodeEps) continue;
        // The default set time is the receive moment.
        long t = now;
        DateTime at;
        // The device's stockUpdatedAt is used only with calibration. It is parsed as UTC, shifted,
        // and accepted only if it is positive and earlier than the receive moment.
        if (_ssClientNow > 0 && c.At.Length > 0 && DateTime.TryParse(c.At, CultureInfo.InvariantCulture,
              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at))
        {
          long dev = (long)(at - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
          long h = SsToHost(dev);
          if (h > 0 && h < now) t = h;
        }
        SsNoteSet(p.Id, p.Barcode, t);
      }
    }
  }
}
