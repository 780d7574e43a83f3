/*
 * Serves the code-stock HTTP endpoints: per-code sold quantities, a stored on/off "pick" option,
 * purchase-order numbering, saving, listing and emailing, and routing for product splits. When
 * HubKind() is "slave", most handlers forward the request to the master host instead of touching
 * local files. Otherwise they read and write JSON files under StoreDir(). The option lives in
 * _mcsPick, _mcsPickAt and _mcsPickBy, guarded by _mcsOptLock and loaded lazily. Orders share
 * po-orders.json under _poOrdLock, with one sequence counter per year. The two Try*Route methods
 * pick a handler from path and method, and return null when nothing matches so the caller can try
 * other routes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor {
  public sealed partial class HttpHost {
    /// <summary>
    /// Builds {"ok":true,"days":30,"items":{id:{...}}} from CodeSoldMap(true), falling back to an
    /// empty map when that returns null. The days field is always the constant 30. An optional
    /// "ids" query keeps only the listed keys: "3,x,7" keeps 3 and 7 and drops "x". If no token
    /// parses, as with ids=x, the filter set is empty and items comes out as {}.
    /// </summary>
    private HttpHost.HttpRes CodeStockSoldRes(HttpHost.HttpReq req) {
      Dictionary<int, Dictionary<string, double>> map = CodeSoldMap(true) ?? new Dictionary<int, Dictionary<string, double>>();
      string idxStr = QueryVal(req.Path, "ids") ?? "";
      HashSet<int> only = null;
      if (idxStr.Length > 0) {
        only = new HashSet<int>();
        foreach (string t in idxStr.Split(',')) { int j; if (int.TryParse(t.Trim(), out j)) only.Add(j); }
      }
      StringBuilder o = new StringBuilder("{\"ok\":true,\"days\":" + 30 + ",\"items\":{");
      // True until the first item is written, so a comma goes before every item except the first.
      bool fist = true;
      foreach (KeyValuePair<int, Dictionary<string, double>> kv in map) {
        if (only != null && !only.Contains(kv.Key)) continue;
        if (!fist) o.Append(',');
        fist = false;
        o.Append('\"').Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append("\":").Append(MapJson(kv.Value, null));
      }
      o.Append("}}");
      return Json(200, o.ToString());
    }
    private string McsOptFile() { return Path.Combine(StoreDir(), "codestock-opts.json"); }
    private string PoOrdFile() { return Path.Combine(StoreDir(), "po-orders.json"); }
    /// <summary>
    /// Must be called with _mcsOptLock held. It returns at once when a value was already read from
    /// the file. A negative _mcsPick, or a value taken from the IndEffBool default (_mcsPickDef),
    /// makes it load again, so a file written later or a changed default is still picked up.
    /// </summary>
    private void McsOptLoadLocked() {
      if (_mcsPick >= 0 && !_mcsPickDef) return;
      // Preset to on and not-default, so a file that parses to a non-object, or a read that
      // throws, leaves pick on and cached with no further reloads.
      _mcsPick = 1;
      _mcsPickDef = false;
      try {
        string f = McsOptFile();
        if (!File.Exists(f)) {
          _mcsPick = IndEffBool("mcsPick", true) ? 1 : 0;
          _mcsPickDef = true;
          return;
        }
        Dictionary<string, object> o = WsParse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
        if (o == null) return;
        object p = WsGet(o, "pick");
        // A missing or non-bool "pick" falls back to the default and marks it as default, so later
        // calls read the file again.
        if (p is bool) _mcsPick = (bool)p ? 1 : 0;
        else { _mcsPick = IndEffBool("mcsPick", true) ? 1 : 0; _mcsPickDef = true; }
        _mcsPickAt = WsStr(o, "pickAt") ?? "";
        _mcsPickBy = WsStr(o, "pickBy") ?? "";
      } catch {
        _mcsPick = 1;
      }
    }
    /// <summary>
    /// Reports whether the option is on; any nonzero _mcsPick counts as on.
    /// </summary>
    internal bool McsPickOn() {
      lock (_mcsOptLock) { McsOptLoadLocked(); return _mcsPick != 0; }
    }
    private string McsOptJson() {
      lock (_mcsOptLock) {
        McsOptLoadLocked();
        return "{\"ok\":true,\"pick\":" + (_mcsPick != 0 ? "true" : "false")
          + ",\"pickAt\":" + JsonQuoteStr(_mcsPickAt)
          + ",\"pickBy\":" + JsonQuoteStr(_mcsPickBy) + "}";
      }
    }
    /// <summary>
    /// On a master this returns the local option. On a slave it serves the master's reply, cached
    /// for 600000000 ticks (60 seconds at 100 ns per tick). The cache is read once into o, so the
    /// age check and the returned body agree.
    /// </summary>
    private HttpHost.HttpRes McsOptGet(string user) {
      if (HubKind() != "slave") {
        return Json(200, McsOptJson());
      }
      long now = DateTime.UtcNow.Ticks;
      string o = _mcsSlaveOpt;
      if (o != null && now - _mcsSlaveOptAt < 600000000L) {
        return Json(200, o);
      }
      string body = McsMasterFetch("GET", "/api/codestock-opts", "", user);
      // A reply is accepted only if it starts with "{" after leading whitespace (an empty trim
      // array means whitespace) and contains a "pick" key. Otherwise the stale cache is served, or
      // the local option if no cache exists.
      if (!string.IsNullOrEmpty(body) && body.TrimStart(new char[0]).StartsWith("{")
        && body.IndexOf("\"pick\"", StringComparison.Ordinal) >= 0) {
        _mcsSlaveOpt = body;
        _mcsSlaveOptAt = now;
        return Json(200, body);
      }
      return Json(200, o != null ? o : McsOptJson());
    }
    private string McsMasterFetch(string method, string api, string body, string user) {
      string host = (_masterHost != null ? _masterHost : "").Replace("http://", "").Replace("https://", "").Trim().TrimEnd(new char[] { '/' });
      int slash = host.IndexOf('/');
      if (slash >= 0) host = host.Substring(0, slash);
      if (host.Length == 0) return null;
      if (host.IndexOf(':') < 0) host = host + ":18765";
      try {
        return FetchRemoteJson(method, "http://" + host + api, body != null ? body : "", "", _deviceId, "pc", user != null ? user : "", 10000);
      } catch {
        return null;
      }
    }
    /// <summary>
    /// Rejects a non-object body with 400. On a slave it clears the cached option, so the next GET
    /// fetches again, and forwards the request. On a master it checks permission and requires a
    /// bool "pick". The actor is req.UserName, then the body's "user", then the user argument.
    /// </summary>
    private HttpHost.HttpRes McsOptSet(HttpHost.HttpReq req, string user) {
      string body = BodyText(req != null ? req.Body : null);
      Dictionary<string, object> o = WsParse(body) as Dictionary<string, object>;
      if (o == null) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
      if (HubKind() == "slave") {
        _mcsSlaveOpt = null;
        return CodeStockViaMaster(req, user, "/api/codestock-opts");
      }
      if (!CrOwnerAllowed(req, o)) return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
      object p = WsGet(o, "pick");
      if (!(p is bool)) return Json(400, "{\"ok\":false,\"error\":\"pick\"}");
      string actor = (req != null && !string.IsNullOrEmpty(req.UserName)) ? req.UserName : (WsStr(o, "user") ?? user ?? "");
      lock (_mcsOptLock) {
        McsOptLoadLocked();
        // The old values are kept so memory can be put back if the atomic write fails, keeping the
        // in-memory state equal to the file.
        int oldPick = _mcsPick;
        string oldAt = _mcsPickAt;
        string oldBy = _mcsPickBy;
        _mcsPick = (bool)p ? 1 : 0;
        // A UTC timestamp with milliseconds and a trailing Z.
        _mcsPickAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        _mcsPickBy = actor ?? "";
        string json = "{\"pick\":" + (_mcsPick != 0 ? "true" : "false") + ",\"pickAt\":" + JsonQuoteStr(_mcsPickAt) + ",\"pickBy\":" + JsonQuoteStr(_mcsPickBy) + "}";
        if (!WriteAtomicOk(McsOptFile(), new UTF8Encoding(false).GetBytes(json), true)) {
          _mcsPick = oldPick;
          _mcsPickAt = oldAt;
          _mcsPickBy = oldBy;
          return Json(200, "{\"ok\":false,\"error\":\"write\"}");
        }
      }
      // Built after the lock is released; McsOptJson takes the lock again and returns the state
      // just saved.
      return Json(200, McsOptJson());
    }
    /// <summary>
    /// Turns a stocktake item's absolute per-code counts ("codeReal") into deltas against the
    /// current allocation S. It writes them into the item as "codeAdd" and sets add to their sum.
    /// Example: S={A:5,B:2} and codeReal {A:3,B:4} give codeAdd {A:-2,B:2} and add=0. It returns
    /// true only when the number of codes matched reaches the size of the product's code list.
    /// </summary>
    private bool CodeStockRealPrepLocked(HttpHost.ProdLite p, ref string item, ref double add) {
      if (!_codeAllocOn || p == null || string.IsNullOrEmpty(item) || item.IndexOf("\"codeReal\"", StringComparison.Ordinal) < 0) return false;
      if (!CodeMulti(p)) return false;
      Dictionary<string, object> it = WsParse(item) as Dictionary<string, object>;
      Dictionary<string, object> cr = it != null ? WsGet(it, "codeReal") as Dictionary<string, object> : null;
      if (cr == null || cr.Count == 0) return false;
      CodeAlloc cur = CodeAllocLocked(p, true, p.StockShop, p.StockWh);
      if (cur == null) return false;
      // The allocation is normalized before its S values are used as the baseline for the deltas.
      CodeNormLocked(p, cur, p.StockShop, p.StockWh, null, "untracked", true);
      List<string> codes = CodeListOf(p);
      StringBuilder ab = new StringBuilder("{");
      double newSum = 0;
      int np = 0;
      HashSet<string> pairDone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (KeyValuePair<string, object> kv in cr) {
        string cn = CodeIn(codes, kv.Key);
        // Skips keys that CodeIn cannot resolve, null values, and keys that resolve to a code
        // already handled; codes are compared ignoring case, and the first key wins.
        if (cn == null || kv.Value == null || !pairDone.Add(cn)) continue;
        double rq;
        // Values that cannot be converted to a number are skipped. Negative counts are clamped to
        // 0, so the delta becomes -s0.
        try { rq = CodeR(Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture)); } catch { continue; }
        if (rq < 0) rq = 0;
        double s0 = 0; cur.S.TryGetValue(cn, out s0);
        double diff = CodeR(rq - s0);
        newSum += diff;
        np++;
        if (ab.Length > 1) ab.Append(',');
        ab.Append(JsonQuoteStr(cn)).Append(':').Append(NumInv(diff));
      }
      // When no code was usable, item and add are left unchanged and the caller gets false.
      if (np == 0) return false;
      ab.Append('}');
      add = CodeR(newSum);
      // Removes any earlier codeAdd, then inserts the new one before the closing brace, with a
      // comma unless the object is empty. If no '}' is found past index 0, item stays as it was
      // but add is still set.
      string tr = DropJsonObjectKey(item, "codeAdd").TrimEnd();
      int cb = tr.LastIndexOf('}');
      if (cb > 0)
        item = tr.Substring(0, cb) + (tr.Substring(0, cb).TrimEnd().EndsWith("{") ? "" : ",") + "\"codeAdd\":" + ab.ToString() + "}";
      return np >= codes.Count;
    }
    /// <summary>
    /// Runs after a codeReal stocktake has been applied. It clears estimates on the allocation,
    /// records a "real" fix note and schedules a save. It does nothing when CodeAllocLocked, called
    /// with false as its second argument, returns null.
    /// </summary>
    private void CodeStockRealDoneLocked(HttpHost.ProdLite p) {
      CodeAlloc a = CodeAllocLocked(p, false, p.StockShop, p.StockWh);
      if (a == null) return;
      CodeEstClearLocked(a, null);
      CodeFixNoteLocked(p, "real", null, a, "stocktake codeReal");
      CodeSaveSoonLocked();
    }
    /// <summary>
    /// Returns the parsed orders file. If the file is missing, does not parse to an object, or the
    /// read throws, it returns a new structure with an empty "seq" map and "orders" list.
    /// </summary>
    private Dictionary<string, object> PoOrdReadLocked() {
      try {
        string f = PoOrdFile();
        if (File.Exists(f)) {
          Dictionary<string, object> o = WsParse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
          if (o != null) return o;
        }
      } catch { }
      Dictionary<string, object> d = new Dictionary<string, object>();
      d["seq"] = new Dictionary<string, object>();
      d["orders"] = new List<object>();
      return d;
    }
    /// <summary>
    /// Null or values that cannot be converted give 0, so a missing year counter starts numbering
    /// at 1.
    /// </summary>
    private static long PoNum(object v) { try { return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; } }
    /// <summary>
    /// The sequence number is zero-padded to at least six digits: 42 becomes 000042, and 1234567
    /// keeps all seven digits.
    /// </summary>
    private static string PoNo(int year, long n) { return "PED-" + year.ToString(CultureInfo.InvariantCulture) + "-" + n.ToString("D6", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Previews the next number for the current local year without changing the counter. Another
    /// save in between can take that number, so the number PoOrdSave assigns may differ.
    /// </summary>
    private HttpHost.HttpRes PoOrdNoRes() {
      if (HubKind() == "slave") {
        string m = McsMasterFetch("GET", "/api/codestock-order-no", "", "");
        return Json(200, (!string.IsNullOrEmpty(m) && m.TrimStart(new char[0]).StartsWith("{")) ? m : "{\"ok\":false,\"error\":\"master\"}");
      }
      int year = DateTime.Now.Year;
      lock (_poOrdLock) {
        Dictionary<string, object> d = PoOrdReadLocked();
        Dictionary<string, object> seq = WsGet(d, "seq") as Dictionary<string, object>;
        long cur = (seq != null) ? PoNum(WsGet(seq, year.ToString(CultureInfo.InvariantCulture))) : 0;
        return Json(200, "{\"ok\":true,\"no\":" + JsonQuoteStr(PoNo(year, cur + 1)) + "}");
      }
    }
    /// <summary>
    /// Saves an order and gives it the next per-year number. A non-empty "uid" makes the save
    /// idempotent: a repeat returns the stored number and time with "same":true, and the counter
    /// does not move.
    /// </summary>
    private HttpHost.HttpRes PoOrdSave(HttpHost.HttpReq req, string user, string device) {
      if (HubKind() == "slave") return CodeStockViaMaster(req, user, "/api/codestock-order");
      string body = BodyText(req != null ? req.Body : null);
      Dictionary<string, object> o = WsParse(body) as Dictionary<string, object>;
      List<object> olines = (o != null) ? WsGet(o, "lines") as List<object> : null;
      if (o == null || olines == null || olines.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"empty\"}");
      string uid = (WsStr(o, "uid") ?? "").Trim();
      int year = DateTime.Now.Year;
      lock (_poOrdLock) {
        Dictionary<string, object> d = PoOrdReadLocked();
        List<object> alist = WsGet(d, "orders") as List<object>;
        if (alist == null) { alist = new List<object>(); d["orders"] = alist; }
        if (uid.Length > 0) {
          for (int i = 0; i < alist.Count; i++) {
            Dictionary<string, object> e = alist[i] as Dictionary<string, object>;
            if (e == null) continue;
            if (string.Equals(WsStr(e, "uid") ?? "", uid, StringComparison.Ordinal))
              return Json(200, "{\"ok\":true,\"same\":true,\"no\":" + JsonQuoteStr(WsStr(e, "no") ?? "") + ",\"at\":" + JsonQuoteStr(WsStr(e, "at") ?? "") + "}");
          }
        }
        Dictionary<string, object> seq = WsGet(d, "seq") as Dictionary<string, object>;
        if (seq == null) { seq = new Dictionary<string, object>(); d["seq"] = seq; }
        string yks = year.ToString(CultureInfo.InvariantCulture);
        // The counter for the year is read, incremented and stored before the number is formatted.
        // For example, a stored 41 gives number 42.
        long s = PoNum(WsGet(seq, yks)) + 1; seq[yks] = s;
        string no = PoNo(year, s);
        string atIso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        o["no"] = no; o["at"] = atIso;
        o["by"] = (req != null && !string.IsNullOrEmpty(req.UserName)) ? req.UserName : (WsStr(o, "user") ?? user ?? "");
        o["dev"] = device ?? "";
        // The "pdf" field is not stored with the order. The list is then capped at 1000 entries by
        // dropping the oldest from the front.
        o.Remove("pdf");
        alist.Add(o);
        while (alist.Count > 1000) alist.RemoveAt(0);
        string json = KbJson(d);
        // If the write fails, the in-memory counter is put back and a write error is returned
        // instead of the number.
        if (!WriteAtomicOk(PoOrdFile(), new UTF8Encoding(false).GetBytes(json), true)) { seq[yks] = s - 1; return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
        return Json(200, "{\"ok\":true,\"no\":" + JsonQuoteStr(no) + ",\"at\":" + JsonQuoteStr(atIso) + "}");
      }
    }
    /// <summary>
    /// Returns up to 200 orders, newest first. A slave forwards the full request path, query
    /// included, to the master.
    /// </summary>
    private HttpHost.HttpRes PoOrdList(HttpHost.HttpReq req) {
      if (HubKind() == "slave") {
        string m = McsMasterFetch("GET", req.Path ?? "/api/codestock-orders", "", "");
        return Json(200, (!string.IsNullOrEmpty(m) && m.TrimStart(new char[0]).StartsWith("{")) ? m : "{\"ok\":false,\"error\":\"master\"}");
      }
      string flt = (QueryVal(req.Path, "supplier") ?? "").Trim();
      // When TryParse fails it sets oDays to 0, which the next line turns into the 60-day default,
      // as it does any non-positive value.
      int oDays = 60; int.TryParse(QueryVal(req.Path, "days") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out oDays);
      if (oDays <= 0) oDays = 60;
      DateTime oCut = DateTime.UtcNow.AddDays(-oDays);
      StringBuilder o = new StringBuilder("{\"ok\":true,\"orders\":[");
      int n = 0;
      lock (_poOrdLock) {
        Dictionary<string, object> d = PoOrdReadLocked();
        List<object> alist = WsGet(d, "orders") as List<object>;
        // Walks from the end because orders are appended, so later entries are newer.
        for (int i = (alist == null) ? -1 : alist.Count - 1; i >= 0; i--) {
          Dictionary<string, object> e = alist[i] as Dictionary<string, object>;
          if (e == null) continue;
          DateTime oAt;
          // Stops at the first order older than the cutoff rather than skipping it, because
          // everything before it is older. An order whose "at" does not parse is never cut off.
          if (DateTime.TryParse(WsStr(e, "at") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out oAt) && oAt < oCut) break;
          if (flt.Length > 0) {
            Dictionary<string, object> sup = WsGet(e, "supplier") as Dictionary<string, object>;
            // The supplier can be an object with "code" and "name", or a plain string. The filter
            // matches either the code or the name, ignoring case.
            string sc = (sup != null) ? (WsStr(sup, "code") ?? "") : (WsStr(e, "supplier") ?? "");
            string sn = (sup != null) ? (WsStr(sup, "name") ?? "") : "";
            if (!string.Equals(sc, flt, StringComparison.OrdinalIgnoreCase) && !string.Equals(sn, flt, StringComparison.OrdinalIgnoreCase)) continue;
          }
          if (n > 0) o.Append(',');
          o.Append(KbJson(e));
          if (++n >= 200) break;
        }
      }
      o.Append("]}");
      return Json(200, o.ToString());
    }
    /// <summary>
    /// Emails an order PDF through SMTP, using mail.json. The recipient needs at least three
    /// characters with an '@' after the first. The PDF arrives base64-encoded in "pdf" and may be
    /// at most 15 MiB (15728640 bytes).
    /// </summary>
    private HttpHost.HttpRes PoOrdMail(HttpHost.HttpReq req, string user) {
      if (HubKind() == "slave") return CodeStockViaMaster(req, user, "/api/codestock-order-mail");
      string body = BodyText(req != null ? req.Body : null);
      Dictionary<string, object> o = WsParse(body) as Dictionary<string, object>;
      if (o == null) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
      string to = (WsStr(o, "to") ?? "").Trim();
      if (to.Length < 3 || to.IndexOf('@') < 1) return Json(200, "{\"ok\":false,\"error\":\"to\"}");
      string pass; Dictionary<string, object> cfg = PoMailCfg(out pass);
      string mhost = (cfg != null) ? (WsStr(cfg, "host") ?? "").Trim() : "";
      // The sender address falls back to the SMTP "user" when "from" is missing.
      string mfrom = (cfg != null) ? (WsStr(cfg, "from") ?? WsStr(cfg, "user") ?? "").Trim() : "";
      if (mhost.Length == 0 || mfrom.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"no_mail\"}");
      byte[] pdf = null; try { string b = WsStr(o, "pdf") ?? ""; if (b.Length > 0) pdf = Convert.FromBase64String(b); } catch { pdf = null; }
      if (pdf == null || pdf.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"pdf\"}");
      if (pdf.Length > 15 * 1024 * 1024) return Json(200, "{\"ok\":false,\"error\":\"pdf_big\"}");
      try {
        // The port goes through Convert.ToString so it can be a number or a string in the config.
        // It defaults to 587, which is also used when the value is not positive.
        int port; if (!int.TryParse(Convert.ToString(WsGet(cfg, "port") ?? 587, CultureInfo.InvariantCulture), out port)) port = 587;
        using (System.Net.Mail.MailMessage m = new System.Net.Mail.MailMessage()) {
        using (System.Net.Mail.SmtpClient cli = new System.Net.Mail.SmtpClient(mhost, port > 0 ? port : 587)) {
          string mfn = WsStr(cfg, "fromName") ?? "";
          m.From = (mfn.Length > 0) ? new System.Net.Mail.MailAddress(mfrom, mfn) : new System.Net.Mail.MailAddress(mfrom);
          m.To.Add(to);
          m.Subject = WsStr(o, "subject") ?? ("Pedido " + (WsStr(o, "no") ?? ""));
          m.Body = WsStr(o, "text") ?? "";
          m.SubjectEncoding = Encoding.UTF8; m.BodyEncoding = Encoding.UTF8;
          string fn = WsStr(o, "file") ?? ((WsStr(o, "no") ?? "pedido") + ".pdf");
          m.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(pdf), fn, "application/pdf"));
          // SSL is on unless the config holds a literal false for "ssl".
          object sslV = WsGet(cfg, "ssl"); cli.EnableSsl = !(sslV is bool) || (bool)sslV;
          string mu = WsStr(cfg, "user") ?? "";
          // Credentials are set only when a user is configured; the password comes from PoMailCfg.
          if (mu.Length > 0) cli.Credentials = new NetworkCredential(mu, pass ?? "");
          cli.Timeout = 30000;
          cli.Send(m);
        }}
      } catch (Exception ex) { try { BootLog.Mark("[host] po-order mail " + ex.GetType().Name); } catch { } return Json(200, "{\"ok\":false,\"error\":\"send\",\"why\":" + JsonQuoteStr(ex.Message ?? "") + "}"); }
      return Json(200, "{\"ok\":true}");
    }
    /// <summary>
    /// Loads mail.json and returns the password separately. A plaintext "pass" is encrypted with
    /// DPAPI at LocalMachine scope using PoMailEntropy, saved back as base64 "passEnc", and the
    /// ".bak" file beside it is deleted. Otherwise "passEnc" is decrypted. Any failure leaves pass
    /// empty but still returns the config.
    /// </summary>
    private Dictionary<string, object> PoMailCfg(out string pass) {
      pass = "";
      string file = Path.Combine(StoreDir(), "mail.json");
      Dictionary<string, object> cfg = null;
      try { if (File.Exists(file)) cfg = WsParse(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>; } catch { cfg = null; }
      if (cfg == null) return null;
      try {
        string pl = WsStr(cfg, "pass") ?? "";
        if (cfg.ContainsKey("pass")) {
          byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(pl), PoMailEntropy, DataProtectionScope.LocalMachine);
          cfg.Remove("pass"); cfg["passEnc"] = Convert.ToBase64String(enc);
          WriteAtomicOk(file, new UTF8Encoding(false).GetBytes(KbJson(cfg)), true);
          try { if (File.Exists(file + ".bak")) File.Delete(file + ".bak"); } catch { }
          pass = pl;
        } else {
          string pe = WsStr(cfg, "passEnc") ?? "";
          if (pe.Length > 0) { byte[] encp = Convert.FromBase64String(pe); byte[] raw = ProtectedData.Unprotect(encp, PoMailEntropy, DataProtectionScope.LocalMachine); pass = Encoding.UTF8.GetString(raw); }
        }
      } catch (Exception ex) { pass = ""; try { BootLog.Mark("[host] po-order mail pass " + ex.GetType().Name); } catch { } }
      return cfg;
    }
    /// <summary>
    /// Any method other than POST on codestock-opts is treated as a read. The order routes match
    /// only their exact method; anything else returns null so other routers can handle it.
    /// </summary>
    private HttpHost.HttpRes TryMcsOptOrderRoute(HttpHost.HttpReq req, string path, string method, string user, string device) {
      if (path == "/api/codestock-opts") {
        if (method == "POST") return McsOptSet(req, user);
        return McsOptGet(user);
      }
      if (path == "/api/codestock-order-no" && method == "GET") return PoOrdNoRes();
      if (path == "/api/codestock-order" && method == "POST") return PoOrdSave(req, user, device);
      if (path == "/api/codestock-orders" && method == "GET") return PoOrdList(req);
      if (path == "/api/codestock-order-mail" && method == "POST") return PoOrdMail(req, user);
      return null;
    }
    private string SplitLogFile() { return Path.Combine(StoreDir(), "product-splits.jsonl"); }
    /// <summary>
    /// Builds, once, a map from split uid to the reply for a duplicate request, using only log
    /// lines with "side":"from". The map is assigned before reading, so a missing file or a read
    /// error leaves it empty or partial, and it is never loaded again. fromId and newId are copied
    /// as raw JSON values.
    /// </summary>
    private void SplitLoadLocked() {
      if (_splitDone != null) return;
      _splitDone = new Dictionary<string, string>(StringComparer.Ordinal);
      try {
        string f = SplitLogFile();
        if (!File.Exists(f)) return;
        foreach (string ln in File.ReadAllLines(f, Encoding.UTF8)) {
          if (ln.IndexOf("\"side\":\"from\"", StringComparison.Ordinal) < 0) continue;
          string suid = ShopTicketSync.JsonStr(ln, "uid") ?? "";
          if (suid.Length > 0) _splitDone[suid] = "{\"ok\":true,\"dup\":true,\"uid\":" + JsonQuoteStr(suid) + ",\"fromId\":" + ShopTicketSync.JsonBare(ln, "id") + ",\"newId\":" + ShopTicketSync.JsonBare(ln, "newId") + "}";
        }
      } catch { }
    }
    /// <summary>
    /// A GET on codestock-splits lists splits. A POST on codestock-split is forwarded by a slave;
    /// on a master it needs merge permission unless loop is set, and is refused with 403 otherwise.
    /// </summary>
    private HttpHost.HttpRes TryCodeSplitRoute(HttpHost.HttpReq req, string path, string method, bool loop, string device, string user, string kind) {
      if (path == "/api/codestock-splits" && method == "GET") return SplitListRes(req);
      if (path != "/api/codestock-split" || method != "POST") return null;
      if (HubKind() == "slave") return CodeStockViaMaster(req, user, "/api/codestock-split");
      if (!loop && !ProdMergePermOk(user, kind)) return Json(403, "{\"ok\":false,\"error\":\"perm\"}");
      return HandleCodeSplit(req, user, device, kind);
    }
  }
}
