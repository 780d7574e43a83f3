/*
 * Serves the QR-order HTTP API for food mode and runs a background worker that syncs that state
 * with a cloud service. HandleFoodQr checks access, then reads or updates the shared config _fqCfg
 * and order inbox _fqInbox under _fqLock. Before each read or write it reloads with FqLoadLocked,
 * and afterwards it persists with FqSaveLocked. Handlers set _fqMenuDirty and queue status changes
 * in _fqStOut. FqLoop repeatedly calls FqRound, which pushes the menu and images when dirty, then
 * long-polls "qrsync" and merges new orders into the inbox. Smaller helpers handle course firing,
 * kitchen and bill tagging, payments and a host-print loop.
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
  // ==================== Food / hospital kitchen QR ====================

  HttpRes HandleFoodQr(string path, string method, HttpReq req)
  {
    // Checks run in this order: access code (401), food mode (404), then a hub that is not the
    // host (409), all before the worker is started.
    if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
    if (!FoodOn()) return Json(404, "{\"ok\":false,\"error\":\"not_food\"}");
    if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"not_host\"}");

    // Expects the path to start with "/api/foodqr/"; "/api/foodqr/state?x=1" yields act "state".
    string act = path.Substring("/api/foodqr/".Length);
    int q = act.IndexOf('?');
    if (q >= 0) act = act.Substring(0, q);
    // Called on every allowed request, so the cloud sync starts on first use and is restarted if
    // its thread has ended.
    FqEnsureThread();
    try
    {
      // State is the only GET route; every other action needs a POST with a JSON object body.
      if (method == "GET" && act == "state") return Json(200, FqStateJson());
      if (method != "POST") return Json(404, "{\"ok\":false,\"error\":\"not_found\"}");
      byte[] body = req != null ? req.Body : null;
      if (body == null || body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
      // The whole menu fits under this (below 2 MB).
      if (body.Length > 2 * 1024 * 1024) return Json(413, "{\"ok\":false,\"error\":\"too_big\"}");
      Dictionary<string, object> d;
      // A parse exception and valid JSON that is not an object (array, string) both end as null
      // and return 400 bad_body.
      try { d = MiniJson.Parse(Encoding.UTF8.GetString(body)) as Dictionary<string, object>; }
      catch { d = null; }
      if (d == null) return Json(400, "{\"ok\":false,\"error\":\"bad_body\"}");

      if (act == "cfg")
      {
        // Check the code against this machine and the QR-order purpose BEFORE saving.
        if (d.ContainsKey("lic"))
        {
          // A present but empty "lic" skips validation and stores the empty string, which clears
          // the saved code.
          string lic = LicenseCrypto.Normalize(CS(d, "lic")) ?? "";
          if (lic.Length > 0)
          {
            var liv = LicenseCrypto.ParseFor(lic, WsLicMachine(), "qrorder");
            // Failures return HTTP 200 with ok false: "expired" maps to lic_expired, "purpose" to
            // lic_purpose, and any other reason to lic_bad.
            if (!liv.Ok) return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(liv.Reason == "expired" ? "lic_expired" : liv.Reason == "purpose" ? "lic_purpose" : "lic_bad") + "}");
            // Even a code that parses is refused if it is a master code or is issued for another
            // purpose.
            if (liv.Kind == "master" || liv.Purpose != "qrorder") return Json(200, "{\"ok\":false,\"error\":\"lic_purpose\"}");
            // Stores the code as returned by the parser rather than the raw input.
            lic = liv.Code;
          }
          lock (_fqLock) { FqLoadLocked(); _fqCfg["lic"] = lic; FqSaveLocked(false); }
        }
        lock (_fqLock)
        {
          FqLoadLocked();
          foreach (string k in new string[] { "on", "served", "drinksAuto" })
            if (d.ContainsKey(k) && d[k] is bool) _fqCfg[k] = d[k];
          FqSaveLocked(false);
        }
        // The worker thread reads this flag in FqRound and posts the menu on its next round.
        _fqMenuDirty = true; // →the cloud, right away
        return Json(200, FqStateJson());
      }

      if (act == "codes")
      {
        // Keep the codes that already exist (made public on the table) and mint new ones.
        lock (_fqLock)
        {
          FqLoadLocked();
          // Stored shape: code → {tb, lb, z, v}, where tb is the table id.
          var olds = MiniJson.Get(_fqCfg, "codes") as Dictionary<string, object> ?? new Dictionary<string, object>(StringComparer.Ordinal);
          var byTb = new Dictionary<string, string>(StringComparer.Ordinal);
          foreach (var kv in olds)
          {
            string tbx = CS(kv.Value as Dictionary<string, object>, "tb");
            // Reverse index from table id to code; if two codes share a table, the later one in
            // iteration wins.
            if (tbx.Length > 0) byTb[tbx] = kv.Key;
          }
          var regen = MiniJson.Get(d, "regen");
          var rg = new HashSet<string>(StringComparer.Ordinal);
          // regen is either the string "all" or a list of table ids; any other value regenerates
          // nothing.
          bool all = regen is string && (string)regen == "all";
          foreach (object x in regen as List<object> ?? new List<object>()) if (x != null) rg.Add(Convert.ToString(x, CultureInfo.InvariantCulture));
          var outc = new Dictionary<string, object>(StringComparer.Ordinal);
          foreach (object rawIt in CL(d, "tables"))
          {
            var it = rawIt as Dictionary<string, object>;
            string id = CS(it, "id");
            // Tables with an empty id or an id over 40 characters are skipped and so get no code.
            if (id.Length == 0 || id.Length > 40) continue;
            Dictionary<string, object> old = null;
            string code;
            // An existing table keeps its code unless "all" or its id is in regen; otherwise
            // FqNewT mints a new code.
            if (!all && !rg.Contains(id) && byTb.TryGetValue(id, out code)) { old = olds[code] as Dictionary<string, object>; }
            else code = FqNewT();
            var ent = new Dictionary<string, object>(StringComparer.Ordinal);
            ent["tb"] = id;
            ent["lb"] = ClawClip(CS(it, "lb"), 30);
            ent["z"] = ClawClip(CS(it, "z"), 30);
            // A kept code keeps its version, a regenerated code for a known table gets the old v
            // plus one, and a new table starts at 1. For example, table "T5" at v 2 regenerated
            // gets a new code with v 3.
            ent["v"] = old != null ? FqLong(old, "v") : (byTb.ContainsKey(id) ? FqLong(olds[byTb[id]] as Dictionary<string, object>, "v") + 1L : 1L);
            outc[code] = ent;
          }
          // Replaces the whole map, so tables missing from the request lose their codes.
          _fqCfg["codes"] = outc;
          FqSaveLocked(false);
        }
        _fqMenuDirty = true;
        return Json(200, FqStateJson());
      }

      if (act == "menu")
      {
        var it = MiniJson.Get(d, "menu") as Dictionary<string, object>;
        if (it == null) return Json(400, "{\"ok\":false,\"error\":\"menu\"}");
        lock (_fqLock)
        {
          FqLoadLocked();
          // Upload on save, and don't upload if the content is unchanged.
          string sig = Sha256Hex(Encoding.UTF8.GetBytes(ClawJ(it) + "|" + CS(d, "name")));
          if (CS(_fqCfg, "menuSig") != sig)
          {
            _fqCfg["menu"] = it;
            _fqCfg["name"] = ClawClip(CS(d, "name"), 60);
            _fqCfg["menuSig"] = sig;
            FqSaveLocked(false);
            _fqMenuDirty = true;
          }
        }
        // Answers ok whether or not the content changed.
        return Json(200, "{\"ok\":true}");
      }

      if (act == "done")
      {
        string oid = CS(d, "oid"), st = CS(d, "st");
        // Only ok, no, mk and sv are accepted as status; anything else returns 400.
        if (st != "ok" && st != "no" && st != "mk" && st != "sv") return Json(400, "{\"ok\":false,\"error\":\"st\"}");
        lock (_fqLock)
        {
          FqLoadLocked();
          var it = _fqInbox.Find(delegate(Dictionary<string, object> x) { return CS(x, "oid") == oid; });
          if (it == null) return Json(200, "{\"ok\":false,\"error\":\"no_order\"}");
          // Repeating the current status changes nothing and queues nothing, so each change is
          // sent to the cloud once.
          if (CS(it, "lst") == st) return Json(200, "{\"ok\":true,\"dup\":true}");
          it["lst"] = st;
          it["by"] = ClawClip(CS(d, "by"), 30);
          it["dat"] = FqNow();
          // A reason is kept only for "no", clipped to 20 characters.
          if (st == "no") it["why"] = ClawClip(CS(d, "why"), 20);
          var o = new Dictionary<string, object>(StringComparer.Ordinal);
          o["oid"] = oid; o["st"] = st;
          if (st == "no") o["why"] = CS(it, "why");
          // FqRound sends this under "st" and removes it only after a sync returns 200.
          _fqStOut.Add(o);
          FqSaveLocked(true);
        }
        return Json(200, "{\"ok\":true}");
      }

      return Json(404, "{\"ok\":false,\"error\":\"not_found\"}");
    }
    catch (Exception ex)
    {
      // Any exception becomes a 500 that carries only the exception type name.
      return Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ex.GetType().Name) + "}");
    }
  }

  string FqStateJson()
  {
    string why, exp;
    // The license check runs before taking _fqLock.
    bool okLic = FqLic(out why, out exp);
    lock (_fqLock)
    {
      FqLoadLocked();
      var o = new Dictionary<string, object>(StringComparer.Ordinal);
      o["ok"] = true;
      var lic = new Dictionary<string, object>(StringComparer.Ordinal);
      lic["ok"] = okLic; lic["why"] = why; lic["exp"] = exp; lic["machine"] = WsLicMachine();
      o["lic"] = lic;
      o["on"] = FqBool(_fqCfg, "on", false);
      o["served"] = FqBool(_fqCfg, "served", true);
      o["drinksAuto"] = FqBool(_fqCfg, "drinksAuto", false);
      o["qpub"] = CS(_fqCfg, "qpub");
      // Uses the test-server base plus "/m/q/" when one is set, otherwise the public default.
      o["base"] = FqTestBase().Length > 0 ? FqTestBase() + "/m/q/" : "https://qrmenu.example/m/q/";
      o["codes"] = MiniJson.Get(_fqCfg, "codes") ?? new Dictionary<string, object>();
      // Online means the last successful sync was under 60 s ago; _fqOkMs is read atomically
      // because the worker writes it.
      o["online"] = (FqNow() - Interlocked.Read(ref _fqOkMs)) < 60000;
      o["err"] = _fqErr;
      o["menuSig"] = CS(_fqCfg, "menuSig");
      var inb = new List<object>();
      // Lists orders with no status, "ok" or "mk"; orders marked "no" or "sv" stay in _fqInbox but
      // are not returned.
      foreach (var it in _fqInbox) if (CS(it, "lst").Length == 0 || CS(it, "lst") == "ok" || CS(it, "lst") == "mk") inb.Add(it);
      o["inbox"] = inb;
      return ClawJ(o);
    }
  }

  static string FqTestBase()
  {
    return LoyTestBase(); // same "test-server" setting for this too
  }

  /// <summary>
  /// Check and start happen under _fqLock, so two concurrent requests cannot both start a worker.
  /// </summary>
  void FqEnsureThread()
  {
    lock (_fqLock)
    {
      if (_fqThread != null && _fqThread.IsAlive) return;
      _fqThread = new Thread(FqLoop);
      // A background thread does not keep the process alive on exit.
      _fqThread.IsBackground = true;
      _fqThread.Name = "food-qr";
      _fqThread.Priority = ThreadPriority.BelowNormal;
      _fqThread.Start();
    }
  }

  void FqLoop()
  {
    while (true)
    {
      int wait = 0;
      // A return of 0 loops straight back, because the long-poll in FqRound paces the rounds. An
      // exception stores its type name in _fqErr and waits SlvMirFirstMs.
      try { wait = FqRound(); }
      catch (Exception ex) { _fqErr = ex.GetType().Name; wait = SlvMirFirstMs; }
      if (wait > 0) Thread.Sleep(wait);
    }
  }

  // one transaction with the cloud. returns the idle time for the next poll.
  int FqRound()
  {
    // Back-off times: 5 s when not in food mode or on a non-host hub, 3 s when switched off, 5 s
    // on a license failure, 30 s when no web key is registered.
    if (!FoodOn() || HubKind() == "slave") return 5000;
    bool on;
    lock (_fqLock) { FqLoadLocked(); on = FqBool(_fqCfg, "on", false); }
    // Switching off clears any earlier error so the state shows none.
    if (!on) { _fqErr = ""; return 3000; }
    string why, exp;
    if (!FqLic(out why, out exp)) { _fqErr = "lic_" + why; return 5000; }
    string shop, key;
    if (!LoyWebKey(out shop, out key)) { _fqErr = "register"; return 30000; }

    if (_fqMenuDirty)
    {
      // Clearing the flag before posting lets a change made during the upload set it again for
      // another push; a failed post sets it back.
      _fqMenuDirty = false;
      string b;
      List<object> items = null;
      lock (_fqLock)
      {
        var bd = new Dictionary<string, object>(StringComparer.Ordinal);
        bd["on"] = true;
        bd["name"] = CS(_fqCfg, "name");
        bd["served"] = FqBool(_fqCfg, "served", true);
        bd["codes"] = MiniJson.Get(_fqCfg, "codes") ?? new Dictionary<string, object>();
        bd["menu"] = MiniJson.Get(_fqCfg, "menu") ?? new Dictionary<string, object>();
        // The item list is captured under the lock so images can be uploaded later without holding
        // it.
        items = CL(MiniJson.Get(_fqCfg, "menu") as Dictionary<string, object>, "items");
        b = ClawJ(bd);
      }
      int rs;
      // The network call runs outside _fqLock so HTTP handlers are not blocked while it waits.
      string r = LoyWebPost("qrmenu", b, shop, key, out rs);
      if (rs != 200) { _fqMenuDirty = true; _fqErr = "menu_" + rs; return SlvMirFirstMs; }
      string pub = PrinterBridge.JsonStr(r, "qpub") ?? "";
      lock (_fqLock)
      {
        // The returned public id is stored only if it is exactly 10 characters and differs from
        // the saved one.
        if (pub.Length == 10 && CS(_fqCfg, "qpub") != pub) { _fqCfg["qpub"] = pub; FqSaveLocked(false); }
      }

      // Images: go to the cloud only for what it doesn't hold yet. Up to 40 per round; the
      // rest go in the next round. Thumbnails of 480 px — fine on a phone.
      FqUploadImages(items, shop, key);
    }

    // Collects the distinct non-empty table names from _foodTabs under _foodLock, to send as the
    // open tables.
    List<string> open = new List<string>();
    lock (_foodLock)
    {
      if (_foodTabs != null) foreach (var tb in _foodTabs) { string t = CS(tb, "table"); if (t.Length > 0 && !open.Contains(t)) open.Add(t); }
    }
    List<string> ack;
    List<Dictionary<string, object>> sts;
    // Snapshots of the ack and status queues; entries added during the call survive, because
    // removal below matches only these snapshots.
    lock (_fqLock) { ack = new List<string>(_fqAck); sts = new List<Dictionary<string, object>>(_fqStOut); }

    var req = new Dictionary<string, object>(StringComparer.Ordinal);
    req["open"] = open;
    req["ack"] = ack;
    req["st"] = sts;
    // Asks the server to hold the request for up to 10 s.
    req["wait"] = 10;
    int code;
    string res = LoyWebPost("qrsync", ClawJ(req), shop, key, out code);
    // A 409 marks the menu for re-upload and retries after 1 s.
    if (code == 409) { _fqMenuDirty = true; return 1000; }
    if (code != 200) { _fqErr = "sync_" + code; return SlvMirFirstMs; }
    Interlocked.Exchange(ref _fqOkMs, FqNow());
    _fqErr = "";

    var o = MiniJson.Parse(res) as Dictionary<string, object>;
    lock (_fqLock)
    {
      // Removes only what was sent; sts.Contains compares references, so it matches exactly the
      // dictionaries posted.
      _fqAck.RemoveAll(delegate(string x) { return ack.Contains(x); });
      _fqStOut.RemoveAll(delegate(Dictionary<string, object> x) { return sts.Contains(x); });
      bool dirty = false;
      foreach (object rawOr in CL(o, "orders"))
      {
        var a = rawOr as Dictionary<string, object>;
        string oid = CS(a, "oid");
        if (oid.Length == 0) continue;
        // Every returned oid is queued for acknowledgement in the next round, even one already in
        // the inbox, so repeated deliveries are acknowledged again.
        if (!_fqAck.Contains(oid)) _fqAck.Add(oid);
        // Orders are deduplicated by oid; a new one loses its "dev" field and gets a receive time.
        if (!_fqInbox.Exists(delegate(Dictionary<string, object> x) { return CS(x, "oid") == oid; }))
        {
          a.Remove("dev");
          a["rcv"] = FqNow();
          _fqInbox.Add(a);
          dirty = true;
        }
      }
      if (dirty) FqSaveLocked(true);
    }
    return 0; // poll on the longpoll's own 10 s
  }

  /// <summary>
  /// The cloud's key list is fetched once and cached in _fqImgHave, and later rounds only add
  /// successful uploads. If the list call fails, nothing is uploaded until a later dirty round.
  /// </summary>
  void FqUploadImages(List<object> items, string shop, string key)
  {
    // What the cloud already holds.
    if (_fqImgHave == null)
    {
      int rs;
      string lst = LoyWebPost("qrimg", "{\"list\":true}", shop, key, out rs);
      var have = new HashSet<string>(StringComparer.Ordinal);
      if (rs != 200) return;
      foreach (object k in CL(MiniJson.Parse(lst) as Dictionary<string, object>, "keys")) { if (k != null) have.Add(Convert.ToString(k, CultureInfo.InvariantCulture)); }
      _fqImgHave = have;
    }
    int n = 0;
    foreach (object raw in items)
    {
      var it = raw as Dictionary<string, object>;
      string img = CS(it, "img"), lf = CS(it, "lf");
      // Only items whose img is "q:<key>" and that have a local file are uploaded; the part after
      // "q:" is the cloud key.
      if (!img.StartsWith("q:", StringComparison.Ordinal) || lf.Length == 0) continue;
      string sha = img.Substring(2);
      if (_fqImgHave.Contains(sha)) continue;
      // The file name is passed to ProductImages.ReadFile without a leading "img/".
      if (lf.StartsWith("img/", StringComparison.Ordinal)) lf = lf.Substring(4);
      byte[] src = null;
      try { src = ProductImages.ReadFile(_dataDir, lf); } catch { src = null; }
      if (src == null || src.Length == 0) continue;
      byte[] jpg = FqThumb(src, 480);
      if (jpg == null) continue;
      int rs2;
      LoyWebPost("qrimg", "{\"k\":" + JsonQuote(sha) + ",\"jpg\":" + JsonQuote(Convert.ToBase64String(jpg)) + "}", shop, key, out rs2);
      // A failed upload is not recorded, so that image is tried again later.
      if (rs2 == 200) _fqImgHave.Add(sha);
      // Attempts count whether or not they succeed. After 40, the menu is flagged dirty so the
      // next round posts again and continues with the remaining images.
      if (++n >= 40) { _fqMenuDirty = true; return; }
    }
  }

  /// <summary>
  /// Scales to at most maxW wide, keeps the aspect ratio and never enlarges: 1200×900 becomes
  /// 480×360, while 300×200 stays 300×200. It paints on white, encodes JPEG at quality 80, and
  /// returns null for output over 280000 bytes or on any decode or encode error.
  /// </summary>
  static byte[] FqThumb(byte[] src, int maxW)
  {
    try
    {
      using (var ms0 = new MemoryStream(src))
      using (var im = System.Drawing.Image.FromStream(ms0))
      {
        // Max(1, …) guards a zero width and a height that rounds down to 0.
        int nw = Math.Min(maxW, im.Width), nh = Math.Max(1, im.Height * nw / Math.Max(1, im.Width));
        using (var bmp = new System.Drawing.Bitmap(nw, nh))
        {
          using (var g = System.Drawing.Graphics.FromImage(bmp))
          {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.Clear(System.Drawing.Color.White);
            g.DrawImage(im, 0, 0, nw, nh);
          }
          System.Drawing.Imaging.ImageCodecInfo jcodec = null;
          // Takes the last encoder whose MIME type is image/jpeg.
          foreach (var c in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") jcodec = c;
          var ep = new System.Drawing.Imaging.EncoderParameters(1);
          ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
          using (var ms = new MemoryStream())
          {
            bmp.Save(ms, jcodec, ep);
            byte[] o = ms.ToArray();
            return o.Length <= 280000 ? o : null;
          }
        }
      }
    }
    catch { return null; }
  }

  /// <summary>
  /// The fired course is at least 1; a missing or zero value counts as 1.
  /// </summary>
  static double Food10Fired(Dictionary<string, object> tb)
  {
    double f = CN(tb, "fired");
    return f >= 1 ? f : 1;
  }

  void Food10LineExtra(Dictionary<string, object> l, Dictionary<string, object> s)
  {
    // Course is set only on lines not yet sent and only when the source has one; it is rounded,
    // and values outside 0–9 become 0, so 2.6 gives 3 and 12 gives 0.
    if (CS(l, "sentAt").Length == 0 && MiniJson.Get(s, "course") != null)
    {
      double c = Math.Round(CN(s, "course"));
      if (c < 0 || c > 9) c = 0;
      l["course"] = c;
    }
    // Menu data is copied once, only if its group "g" is non-empty, with each field clipped.
    if (!l.ContainsKey("menu"))
    {
      var m = MiniJson.Get(s, "menu") as Dictionary<string, object>;
      if (m != null && CS(m, "g").Length > 0)
      {
        var mm = new Dictionary<string, object>();
        mm["g"] = ClawClip(CS(m, "g"), 60);
        mm["of"] = ClawClip(CS(m, "of"), 90);
        mm["name"] = ClawClip(CS(m, "name"), ProdCodeMaxLen);
        mm["c"] = ClawClip(CS(m, "c"), 40);
        l["menu"] = mm;
      }
    }
  }

  string Food10SendCheck(Dictionary<string, object> tb, Dictionary<string, object> r)
  {
    // Uses the higher of the table's fired course and the unrounded march value from the request.
    double fired = Math.Max(Food10Fired(tb), CN(r, "march"));
    foreach (object raw in CL(tb, "lines"))
    {
      var l = raw as Dictionary<string, object>;
      if (l == null || CS(l, "sentAt").Length > 0 || CN(l, "qty") <= 0) continue;
      // Returns null as soon as any unsent line with positive quantity is in a fired course or is
      // not held; "nothing" means every such line is beyond the fired course and already held.
      if (CN(l, "course") <= fired) return null;
      if (CS(l, "holdAt").Length == 0) return null;
    }
    return "nothing";
  }

  double Food10Fire(Dictionary<string, object> tb, Dictionary<string, object> r)
  {
    double fired = Food10Fired(tb);
    double m = Math.Round(CN(r, "march"));
    // Moves fired only forward and never past 9: with fired 1, a march of 2.4 becomes 2 and is
    // stored, while a march of 0 keeps 1.
    if (m > fired && m <= 9) { fired = m; tb["fired"] = fired; }
    return fired;
  }

  static bool Food10Hold(Dictionary<string, object> l, double fired, string at)
  {
    // Lines in a fired course are not held; later lines are, and the first holdAt time is kept.
    if (CN(l, "course") <= fired) return false;
    if (CS(l, "holdAt").Length == 0) l["holdAt"] = at;
    return true;
  }

  /// Tag the kitchen job only when it has a course (≥ 1).
  static void Food10JobItem(Dictionary<string, object> l, Dictionary<string, object> it)
  {
    double co = CN(l, "course");
    if (co > 0) it["course"] = co;
    var m = MiniJson.Get(l, "menu") as Dictionary<string, object>;
    // Attaches the menu name to the kitchen job when the line has menu data.
    if (m != null) it["menu"] = CS(m, "name");
  }

  static void Food10BillItem(Dictionary<string, object> l, Dictionary<string, object> it)
  {
    var m = MiniJson.Get(l, "menu") as Dictionary<string, object>;
    if (m == null) return;
    // A sub-line with a parent "of" is flagged sub with that parent; other menu lines carry their
    // lid instead.
    if (CS(m, "of").Length > 0)
    {
      it["sub"] = true;
      it["of"] = CS(m, "of");
    }
    else it["lid"] = CS(l, "lid");
  }

  static List<object> Food10Pays(Dictionary<string, object> r)
  {
    var o = new List<object>();
    foreach (object raw in CL(r, "pays"))
    {
      var p = raw as Dictionary<string, object>;
      if (p == null) continue;
      string m = CS(p, "m");
      // Only cash, card and bizum entries are kept; others and non-objects are skipped silently.
      if (m != "cash" && m != "card" && m != "bizum") continue;
      var x = new Dictionary<string, object>();
      // Covers are rounded and clamped to 0–99 and amounts clamped to 0–99999 before ClawR2; the
      // list stops at 20 entries.
      x["n"] = Math.Max(0, Math.Min(99, Math.Round(CN(p, "n"))));
      x["m"] = m;
      x["amt"] = ClawR2(Math.Max(0, Math.Min(99999, CN(p, "amt"))));
      x["name"] = ClawClip(CS(p, "name"), 40);
      o.Add(x);
      if (o.Count >= 20) break;
    }
    return o;
  }

  // ================== Food11 host print ============================
  void Food11Start()
  {
    var th = new Thread(Food11Loop);
    th.IsBackground = true;
    th.Name = "TORRELOR-FOOD-PRINT";
    th.Priority = ThreadPriority.BelowNormal;
    th.Start();
  }

  static string Food11Uid()
  {
    int q = Interlocked.Increment(ref _food11Seq);
    // The counter keeps ids distinct even within the same tick, e.g. "hp-<ticks>-7".
    return "hp-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "-" + q.ToString(CultureInfo.InvariantCulture);
  }

  void Food11Loop()
  {
    // Waits 3 s after start before the first pass.
    try { Thread.Sleep(3000); } catch { }
    bool first = true;
    string lastErr = "";
    while (_running)
    {
      try
      {
        int wait = Food11Pass(ref first);
        // A positive wait starts the next pass at once, skipping the 1.2 s pause; zero or less
        // falls through to the sleep.
        if (wait > 0) continue;
      }
      catch (Exception ex)
      {
        string m = ex.GetType().Name + " " + ex.Message;
        // An error is logged only when its text differs from the last one, so a repeating failure
        // is logged once.
        if (m != lastErr)
        {
          lastErr = m;
          try { BootLog.Mark("food hostprint " + m); } catch { }
        }
      }
      try { Thread.Sleep(1200); } catch { }
    }
  }

  static bool Food11Pending(Dictionary<string, object> j)
  {
    if (j == null) return false;
    if (CS(j, "printedAt").Length > 0 || CS(j, "err").Length > 0) return false;
    // A job printed by the host stays done while hpRe equals reAt; a changed reAt makes it pending
    // again.
    if (CS(j, "hpAt").Length > 0 && CS(j, "hpRe") == CS(j, "reAt")) return false;
    return true;
  }
}
}
