/*
 * Serves the hub's HTTP information endpoints, static web files, and the background loop that
 * pushes point-of-sale data to an office service. The sales-range and prior-return handlers take a
 * snapshot of the in-memory sale lists under _liveLock, then scan the sales file on disk, so sales
 * still held only in memory are also seen. InfoJson builds the status object that clients poll. It
 * reads shop, catalog and supplier file metadata, and it hides peer, relay and join details unless
 * the caller is paired or local. The office loop runs on its own thread, woken by _officeWake or
 * by a timer whose length OfficeNextWaitMs computes. Every push goes through _officePushLock, so
 * the daily tick, the quick tick and the shutdown push never overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SyraLor {
  public sealed partial class HttpHost {
    // Ventas del rango: lista viva en memoria + archivo de ventas + cobros WH.
    HttpRes HandleRecentSalesRange(string from, string to, int max, bool wantSlow) {
      // A null bound becomes empty. If only one bound is a ten-character value, it is copied to
      // the other, so a single day requests a one-day range.
      if (from == null) from = "";
      if (to == null) to = "";
      if (from.Length == 10 && to.Length == 0) to = from;
      if (to.Length == 10 && from.Length == 0) from = to;
      max = ShopTicketSync.RangeListCap(from, to, max);
      var sum = new ShopTicketSync.DayCashSum();
      var arr = new System.Collections.Generic.List<string>();
      var seenRange = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.Ordinal);
      var rankBag = new ShopTicketSync.SaleRankBag();
      var slowBag = wantSlow ? new ShopTicketSync.SlowBag() : null;
      System.Collections.Generic.List<string> live = null;
      // Both lists are copied under the lock so that parsing happens outside it. Live sales are
      // collected before the file's sales, and the same arr, sum, seenRange and bag objects are
      // passed to both passes, so the file pass adds to what the live pass gathered.
      lock (_liveLock) {
        live = new System.Collections.Generic.List<string>(_liveSales.Count + _recentSalesList.Count);
        for (int li = 0; li < _liveSales.Count; li++) live.Add(_liveSales[li]);
        for (int li = 0; li < _recentSalesList.Count; li++) live.Add(_recentSalesList[li]);
      }
      if (live != null) {
        for (int li = 0; li < live.Count; li++)
          ShopTicketSync.CollectSaleInRange(live[li], from, to, max, arr, sum, seenRange, rankBag, slowBag);
      }
      // A failure reading or parsing the file is swallowed, so the response still carries whatever
      // the live lists produced.
      try {
        byte[] data = ReadSalesModuleBytes();
        if (data != null) ShopTicketSync.CollectSalesInRange(
          data, from, to, max, arr, sum, seenRange, rankBag, slowBag);
      } catch { }
      // The WhCobroSumInto totals are added to the same sum. If that call throws, the sales totals
      // are kept unchanged.
      try {
        WhCobroSumInto(sum, from, to);
      } catch { }
      return Json(200, ShopTicketSync.RecentSalesRangeJson(arr, max, sum, from, to, rankBag, slowBag));
    }

    // Devoluciones ya tramitadas sobre un ticket (?no=&sid=). Fuente: las mismas
    // ventas del bridge (lista viva + archivo), match en origin_ticket, fallback origin_sale_id.
    HttpRes HandleRetPrior(HttpReq req) {
      string p = req != null ? req.Path : "";
      string no = (QueryVal(p, "no") ?? "").Trim();
      string sid = (QueryVal(p, "sid") ?? "").Trim();
      string key = ShopTicketSync.CompactTicketKey(no);
      // A ticket number that normalizes to an empty key is rejected with 400 before any scanning.
      if (key.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"no\"}");
      List<string> live;
      lock (_liveLock) {
        live = new List<string>(_liveSales.Count + _recentSalesList.Count);
        live.AddRange(_liveSales);
        live.AddRange(_recentSalesList);
      }
      var seen = new HashSet<string>(StringComparer.Ordinal);
      var found = new List<string>();
      // Each candidate is deduplicated by its uid, or by its ticket_number when there is no uid. A
      // sale present in both a live list and the file is therefore listed only once, in the copy
      // met first.
      Action<string> consider = (sj) => {
        if (!RetPriorRefersTo(sj, key, sid)) return;
        string u = ShopTicketSync.JsonStr(sj, "uid");
        string k = u.Length > 0 ? "u:" + u : "t:" + ShopTicketSync.JsonStr(sj, "ticket_number");
        if (seen.Add(k)) found.Add(sj);
      };
      for (int i = 0; i < live.Count; i++) {
        string sj = live[i];
        if (string.IsNullOrEmpty(sj)) continue;
        // Live entries without the "origin_ substring cannot match, so they are skipped before any
        // JSON field is read.
        if (sj.IndexOf("\"origin_", StringComparison.Ordinal) < 0) continue;
        consider(sj);
      }
      byte[] data = null;
      try {
        // The sales file is preferred. The shop file is read only when the sales file path is
        // empty or missing, and any I/O error leaves no file data.
        string sf = SalesFile();
        if (!string.IsNullOrEmpty(sf) && File.Exists(sf)) data = File.ReadAllBytes(sf);
        else {
          string lg = ShopFile();
          if (!string.IsNullOrEmpty(lg) && File.Exists(lg)) data = File.ReadAllBytes(lg);
        }
      } catch { data = null; }
      if (data != null && data.Length > 2) {
        byte[] needle = Encoding.ASCII.GetBytes("\"origin_");
        var d = data;
        // For each sale span, the bytes are searched for the needle first. Only spans that contain
        // it are decoded to a string. The span is inclusive, hence en - st + 1. The callback
        // returns true after every sale.
        ShopTicketSync.ForEachSaleUid(d, (st, en, uid) => {
          if (RetPriorBytesHas(d, needle, st, en)) {
            string sj = Encoding.UTF8.GetString(d, st, en - st + 1);
            consider(sj);
          }
          return true;
        });
      }
      // The capacity is a rough guess of 512 characters per sale. Sales are appended as raw JSON
      // without re-encoding.
      StringBuilder sb = new StringBuilder(256 + found.Count * 512);
      sb.Append("{\"ok\":true,\"n\":").Append(found.Count).Append(",\"sales\":[");
      for (int j = 0; j < found.Count; j++) {
        if (j > 0) sb.Append(',');
        sb.Append(found[j]);
      }
      sb.Append("]}");
      return Json(200, sb.ToString());
    }

    // Devolución que apunta a este ticket: por origin_ticket (ambos lados normalizados
    // iguales, y el propio ticket siempre se excluye) o, como rescate, por origin_sale_id
    // cuando la venta no trae origin_ticket.
    static bool RetPriorRefersTo(string sj, string key, string sid) {
      if (string.IsNullOrEmpty(sj)) return false;
      // Both tickets pass through CompactTicketKey, so they compare in the same normalized form as
      // key.
      string o = ShopTicketSync.CompactTicketKey(ShopTicketSync.JsonStr(sj, "origin_ticket"));
      string t = ShopTicketSync.CompactTicketKey(ShopTicketSync.JsonStr(sj, "ticket_number"));
      // When origin_ticket is present, only that rule decides the result. origin_sale_id is never
      // consulted, even if the ticket does not match.
      if (o.Length > 0) return o == key && t != key;
      if (sid.Length == 0) return false;
      // The value is read bare and surrounding double quotes are stripped, so 123 and "123" both
      // compare equal to a sid of 123.
      string os = (ShopTicketSync.JsonBare(sj, "origin_sale_id") ?? "").Trim().Trim((char)34);
      return os.Length > 0 && os == sid;
    }

    // Sonda cruda: ¿la venta lleva "origin_?
    static bool RetPriorBytesHas(byte[] data, byte[] needle, int from, int to) {
      // Both from and to are inclusive. For example, with from 0, to 9 and an 8-byte needle, the
      // start positions checked are 0 to 2, and the last one ends exactly at byte 9. A span
      // shorter than the needle runs no iteration and returns false.
      for (int p = from, end = to - needle.Length + 1; p <= end; p++) {
        if (data[p] != needle[0]) continue;
        int k = 1;
        for (; k < needle.Length && data[p + k] == needle[k]; k++) { }
        if (k == needle.Length) return true;
      }
      return false;
    }

    HttpRes HandleStatic(string path) {
      // URL slashes become Windows separators and leading separators are dropped, so the path is
      // always combined under _www. Any path containing ".." is refused outright with 403.
      string rel = path.Replace('/', '\\').TrimStart('\\');
      if (rel.IndexOf("..") >= 0) return new HttpRes(403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("forbidden"));
      string full = Path.GetFullPath(Path.Combine(_www, rel));
      string rootDir = Path.GetFullPath(_www);
      // The trailing separator keeps a sibling folder whose name starts with the root name from
      // passing the prefix test. If rel is itself rooted, Path.Combine returns it unchanged, and
      // the test then answers 404.
      if (!rootDir.EndsWith("\\")) rootDir += "\\";
      if (!full.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) {
        return new HttpRes(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found"));
      }
      string ext = Path.GetExtension(full).ToLowerInvariant();
      // Extensions not listed here are served as application/octet-stream.
      string ct = "application/octet-stream";
      if (ext == ".html") ct = "text/html; charset=utf-8";
      else if (ext == ".js") ct = "application/javascript; charset=utf-8";
      else if (ext == ".css") ct = "text/css; charset=utf-8";
      else if (ext == ".json") ct = "application/json; charset=utf-8";
      else if (ext == ".png") ct = "image/png";
      else if (ext == ".jpg" || ext == ".jpeg") ct = "image/jpeg";
      else if (ext == ".svg") ct = "image/svg+xml";
      else if (ext == ".ico") ct = "image/x-icon";
      else if (ext == ".woff2") ct = "font/woff2";
      else if (ext == ".woff") ct = "font/woff";
      byte[] buf;
      // HTML is read as UTF-8 text so the login hint can be substituted. Every other type is sent
      // as raw bytes.
      if (ext == ".html") {
        string html = File.ReadAllText(full, Encoding.UTF8);
        html = InjectLoginHint(html);
        buf = Encoding.UTF8.GetBytes(html);
      } else {
        buf = File.ReadAllBytes(full);
      }
      HttpRes r = new HttpRes(200, ct, buf);
      // HTML, JS and CSS responses are marked NoStore. One reason is that the HTML carries
      // per-request login data.
      if (ext == ".html" || ext == ".js" || ext == ".css") r.NoStore = true;
      return r;
    }

    string LoginHintJson() {
      string last = "";
      List<string> users = new List<string>();
      // A missing users file or a read or parse failure leaves last empty and users as an empty
      // list. The result is then {"last":"","users":[]}.
      try {
        string uf = UsersFile();
        if (File.Exists(uf)) {
          string data = File.ReadAllText(uf, Encoding.UTF8);
          last = PrinterBridge.JsonStr(data, "lastUser").Trim();
          users = AllJsonStr(data, "username");
        }
      } catch { }
      // Without a stored lastUser, the first username in the file is suggested.
      if (last.Length == 0 && users.Count > 0) last = users[0];
      StringBuilder sb = new StringBuilder();
      sb.Append("{\"last\":").Append(PrinterBridge.JsonQuote(last)).Append(",\"users\":[");
      for (int j = 0; j < users.Count; j++) {
        if (j > 0) sb.Append(',');
        sb.Append(PrinterBridge.JsonQuote(users[j]));
      }
      sb.Append("]}");
      return sb.ToString();
    }

    string InjectLoginHint(string html) {
      if (html == null) return "";
      string json = LoginHintJson();
      string last = "";
      // last is read back from the JSON just built, so it holds the same value that gets injected.
      try { last = PrinterBridge.JsonStr(json, "last"); } catch { }
      // The check looks only for the marker, but the replacement needs the exact default literal
      // after it. A marker followed by other text leaves the page unchanged.
      if (html.IndexOf("/*TORRELOR_LOGIN_JSON*/", StringComparison.Ordinal) >= 0) {
        html = html.Replace("/*TORRELOR_LOGIN_JSON*/{ last: \"\", users: [] }", json);
      }
      if (last.Length > 0) {
        // This matches the exact attribute sequence of the username input. The ampersand is
        // escaped before the quote, so the &quot; produced is not escaped a second time.
        html = html.Replace("id=\"login-username\" autocomplete=\"off\" tabindex=\"-1\" value=\"\"",
          "id=\"login-username\" autocomplete=\"off\" tabindex=\"-1\" value=\"" + last.Replace("&", "&amp;").Replace("\"", "&quot;") + "\"");
      }
      return html;
    }

    string InfoJson(string device, IPAddress ip, bool paired) {
      // The IP lists are refreshed first, then copied under _ipLock so later JSON building does
      // not hold the lock.
      RefreshIpCache();
      List<string> ipsL;
      List<string> ipsO;
      lock (_ipLock) {
        ipsL = new List<string>(_cachedLan);
        ipsO = new List<string>(_cachedOther);
      }
      string shopFile = Path.Combine(_dataDir, "shop.json");
      bool hasData = File.Exists(shopFile);
      long fileUpdatedAt = 0;
      long bytes = 0;
      int salesCount = 0;
      int productCount = 0;
      try {
        if (hasData) {
          // Timestamps are milliseconds since the Unix epoch, taken from the file's UTC last-write
          // time. A missing file leaves 0.
          DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
          DateTime lastWrite = File.GetLastWriteTimeUtc(shopFile);
          TimeSpan span = lastWrite - epoch;
          fileUpdatedAt = (long)span.TotalMilliseconds;
          long shopLen = new FileInfo(shopFile).Length;
          bytes = shopLen;
          RefreshShopStats(shopFile, lastWrite.Ticks, shopLen);
          // The cached product count is used unless the product index is ready. In that case the
          // count of the in-memory list, read under its lock, wins.
          productCount = _shopProdCount;
          if (_prodIdxReady) {
            lock (_prodIdxLock) {
              if (_prodList != null) productCount = _prodList.Count;
            }
          }
        }
      } catch { }
      // A refresh failure is ignored, and the last cached sales count is reported.
      try { RefreshSalesCount(); } catch { }
      salesCount = _shopSalesCount;
      long catalogUpdatedAt = 0;
      long catalogBytes = 0;
      long suppliersUpdatedAt = 0;
      long suppliersBytes = 0;
      try {
        DateTime ep = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        string cf = CatalogStoreFile();
        if (!string.IsNullOrEmpty(cf) && File.Exists(cf)) {
          DateTime cw = File.GetLastWriteTimeUtc(cf);
          TimeSpan cs = cw - ep;
          catalogUpdatedAt = (long)cs.TotalMilliseconds;
          catalogBytes = new FileInfo(cf).Length;
        }
        string sf = SuppliersStoreFile();
        if (!string.IsNullOrEmpty(sf) && File.Exists(sf)) {
          DateTime sw = File.GetLastWriteTimeUtc(sf);
          TimeSpan ss = sw - ep;
          suppliersUpdatedAt = (long)ss.TotalMilliseconds;
          suppliersBytes = new FileInfo(sf).Length;
        }
      } catch { }
      // Loopback callers are always treated as paired. Only a non-loopback caller that is not
      // paired is reported as pending.
      paired = paired || IsLoopbackIp(ip);
      // «Pendiente» solo en LAN (no loopback, no aceptada): lo que el cliente PIN-ea.
      bool pending = !paired && !IsLoopbackIp(ip);
      // The join code, join attempts and device list are emitted only to local callers.
      string joinPart = IsLoopbackIp(ip)
        ? ",\"joinCode\":" + JsonQuote(EnsureJoinCode()) + JoinTriesJson() + ",\"devices\":" + DevicesJson()
        : "";
      // Unpaired callers get empty arrays for peers, pending peers and blocked, and null for
      // relay. The trailing updatedAt is the current UTC time in round-trip "o" format.
      return "{\"ok\":true,\"hub\":true,\"phone\":false,\"version\":\"3.9.558.73"
        + "\",\"port\":" + Port + ",\"deviceId\":" + JsonQuote(_deviceId)
        + ",\"role\":" + JsonQuote(HubKindPublic()) + ",\"bindAt\":" + BindAtMs()
        + ",\"shop\":" + JsonQuote(CodeHash()) + ",\"ips\":" + JsonStrArray(ipsL)
        + ",\"otherIps\":" + JsonStrArray(ipsO)
        + ",\"lanHubs\":" + LanHubsJson()
        + ",\"peers\":" + (paired ? PeersJson() : "[]")
        + ",\"pendingPeers\":" + (paired ? PendingJson() : "[]")
        + ",\"blocked\":" + (paired ? BlockedJson() : "[]") + ",\"paired\":" + (paired ? "true" : "false")
        + ",\"relay\":" + (paired ? RelayInfoJson() : "null")
        + ",\"vf\":" + VfsInfoJson(paired)
        + ",\"pending\":" + (pending ? "true" : "false") + joinPart
        + ",\"hasData\":" + (hasData ? "true" : "false")
        + ",\"salesCount\":" + salesCount + ",\"productCount\":" + productCount
        + ",\"nextId\":" + _shopNextId + ",\"fileUpdatedAt\":" + fileUpdatedAt
        + ",\"bytes\":" + bytes + ",\"catalogUpdatedAt\":" + catalogUpdatedAt
        + ",\"catalogBytes\":" + catalogBytes + ",\"suppliersUpdatedAt\":" + suppliersUpdatedAt
        + ",\"suppliersBytes\":" + suppliersBytes + ",\"liveEpoch\":" + JsonQuote(_liveEpoch ?? "")
        + ",\"liveSeq\":" + _liveNoteSeq.ToString(CultureInfo.InvariantCulture)
        + ",\"prodDigest\":1"
        + ",\"tamper\":" + (TamperState.Tripped ? "true" : "false")
        + ",\"tamperReason\":" + JsonQuote(TamperState.Tripped ? TamperState.Reason : "")
        + ",\"hostLicense\":" + HostLicenseInfoJson()
        + WhInfoJsonPart() + OfficeInfoJsonPart(paired) + VdInfoJsonPart(IsLoopbackIp(ip))
        + ",\"updatedAt\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
    }

        // Licencia persistida en la mother (hub_license.json): fuente autoritativa de
        // vigencia también para el panel LAN.
        string HostLicenseInfoJson() {
          // indLock appears only when true, and a null Slave is reported as "none". On any
          // exception, a reduced object without the slave fields is returned.
          try {
            HostLicense.State hs = HostLicense.Get(_dataDir);
            return "{\"known\":" + (hs.Known ? "true" : "false") + ",\"ok\":" + (hs.Ok ? "true" : "false")
              + ",\"reason\":" + JsonQuote(hs.Reason ?? "") + ",\"expiresAt\":" + JsonQuote(hs.ExpiresAt ?? "")
              + ",\"slave\":" + JsonQuote(hs.Slave ?? "none") + ",\"slaveExpiresAt\":" + JsonQuote(hs.SlaveExpiresAt ?? "")
              + ",\"slaveReq\":true" + (hs.IndLock ? ",\"indLock\":true" : "") + ",\"gate\":" + JsonQuote(LicenseGateNow(hs)) + "}";
          } catch { return "{\"known\":false,\"ok\":false,\"reason\":\"\",\"expiresAt\":\"\"}"; }
        }

        // ========== Office POS ==========
        void OfficePosLoop() {
          // The shutdown hooks are installed once, before the first wait, so a push can still be
          // attempted if the process ends during the first 20 s.
          OfficeHookShutdownEvents();
          int nextWaitMs = 20000;           // primer arranque: dejar levantar info/cola
          while (_running) {
            // WaitOne returns early when _officeWake is signaled. Otherwise it returns after
            // nextWaitMs.
            try { _officeWake.WaitOne(nextWaitMs); } catch { }
            nextWaitMs = 60000;             // tras un ciclo: techo ~60 s (diario + cierre)
            if (!_running) return;
            if (!_roleKnown) { nextWaitMs = 2000; continue; }  // reintento rápido del primer sondeo de rol
            // The force flag is read and reset in one atomic step, so one request causes exactly
            // one forced tick.
            bool force = Interlocked.Exchange(ref _officeForce, 0) == 1;
            try {
              if (HubKind() != "slave") {
                bool boot = Interlocked.Exchange(ref _officeBoot, 0) == 1;
                OfficeRefreshOn();
                OfficePosTick(force, boot);
                OfficeQuickTick(boot);
              } else {
                // On a slave hub the office push is disabled and any pending retry is cleared.
                _officeOn = false;
                Interlocked.Exchange(ref _officeRetryAt, 0);
              }
            } catch { }
            // If the wait calculation throws, the loop falls back to one minute.
            try { nextWaitMs = OfficeNextWaitMs(); } catch { nextWaitMs = 60000; }
          }
        }

        static bool OfficeErrStops(string err) {
          // These errors stop the automatic retries. The ticks skip them unless OfficeStopRetryDue
          // allows another attempt, and the shutdown push never retries them.
          return err == "auth" || err == "need_pos_code" || err == "pos_code_read"
            || err == "pos_code_bad" || err == "pos_code_off" || err == "pos_code_other_shop";
        }

        // Activo si hay Code+Company+PosCode.
        void OfficeRefreshOn() {
          OfficePosState st;
          lock (_officeLock) st = ReadOfficePos();
          // The office feature counts as on only when all three fields are non-empty. The close
          // time is recomputed on every refresh.
          _officeOn = !string.IsNullOrEmpty(st.Code) && !string.IsNullOrEmpty(st.Company) && !string.IsNullOrEmpty(st.PosCode);
          _officeCloseMin = OfficeCloseMinutes(st.CloseAt);
        }

        // "" si el formato no es H:MM/HH:MM válido (hora 0-23, minuto 0-59).
        static string NormOfficeCloseAt(string s) {
          if (string.IsNullOrEmpty(s)) return "";
          s = s.Trim();
          int c = s.IndexOf(':');
          // The colon must sit at index 1 or 2, with exactly two characters after it.
          // NumberStyles.None rejects signs and spaces. For example, "9:05" gives "09:05", while
          // "9:5" and "24:00" give "".
          if (c < 1 || c > 2 || s.Length - c - 1 != 2) return "";
          int hh, mm;
          if (!int.TryParse(s.Substring(0, c), NumberStyles.None, CultureInfo.InvariantCulture, out hh)) return "";
          if (!int.TryParse(s.Substring(c + 1), NumberStyles.None, CultureInfo.InvariantCulture, out mm)) return "";
          if (hh < 0 || hh > 23 || mm < 0 || mm > 59) return "";
          return hh.ToString("00", CultureInfo.InvariantCulture) + ":" + mm.ToString("00", CultureInfo.InvariantCulture);
        }

        static int OfficeCloseMinutes(string closeAt) {
          string ca = NormOfficeCloseAt(closeAt);
          // An invalid or empty time falls back to OfficeDefaultCloseAt. That value must itself be
          // in HH:MM form, because the substrings below assume it. For example, "21:30" gives
          // 21*60+30 = 1290.
          if (ca.Length == 0) ca = OfficeDefaultCloseAt;
          return int.Parse(ca.Substring(0, 2), CultureInfo.InvariantCulture) * 60 +
            int.Parse(ca.Substring(3, 2), CultureInfo.InvariantCulture);
        }

        // Pases: CierreCaja-5min y cierre exacto — siempre; sin gracia.
        static int[] OfficeSlotMinutes(int closeMin) {
          // For example, 1290 gives {1285, 1290} and 3 gives {0, 3}. A close time of 0 gives {0,
          // 0}, and both slots share the key "0".
          int softMin = closeMin - 5;
          if (softMin < 0) softMin = 0;
          return new int[] { softMin, closeMin };
        }

        int OfficeNextWaitMs() {
          long now = OfficeUnixMs();
          // The wait starts capped at 60 s from now. Each close slot still ahead today and not yet
          // done can shorten it.
          long nextWait = now + 60000;
          DateTime mNow = DateTime.Now;
          string day = mNow.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
          int[] slots = OfficeSlotMinutes(_officeCloseMin);
          for (int i = 0; i < slots.Length; i++) {
            DateTime sm = mNow.Date.AddMinutes(slots[i]);
            if (sm <= mNow) continue;
            bool done;
            // A slot counts as done only if the done set belongs to today. After midnight, a stale
            // set is treated as empty.
            lock (_officeSlotsDone) done = _officeSlotDay == day &&
              _officeSlotsDone.Contains(slots[i].ToString(CultureInfo.InvariantCulture));
            if (done) continue;
            // 300 ms is added so that the wake lands after the slot minute has begun. For example,
            // at 21:24:30 with a slot at 1285 the wait is 30300 ms.
            long at = now + (long)(sm - mNow).TotalMilliseconds + 300;
            if (at < nextWait) nextWait = at;
          }
          long retryAt = Interlocked.Read(ref _officeRetryAt);
          if (retryAt > 0 && retryAt < nextWait) nextWait = retryAt;
          long o15Next = Office15NextAt();
          if (o15Next > 0 && o15Next < nextWait) nextWait = o15Next;
          long wait = nextWait - now;
          // The wait is clamped to between 200 ms and 60 s, so past-due retry times give a short
          // wait rather than zero.
          if (wait < 200) wait = 200;
          if (wait > 60000) wait = 60000;
          return (int)wait;
        }

        void OfficePosTick(bool force, bool boot) {
          OfficePosState st;
          lock (_officeLock) st = ReadOfficePos();
          // This tick needs only Code and Company, unlike the quick tick, which also needs
          // PosCode.
          if (st.Code == null || st.Code.Length == 0) return;
          if (st.Company == null || st.Company.Length == 0) return;
          if (!force) {
            DateTime now0 = DateTime.Now;
            string today = now0.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Without force, the push runs at most once per local day, after DoneDay has been set
            // to today.
            if (string.Equals(st.DoneDay, today, StringComparison.Ordinal)) return;
            string le = st.LastError ?? "";
            bool stop = OfficeErrStops(le);
            if (stop && !OfficeStopRetryDue(st, boot)) return;
            if (!boot && !stop && le.Length > 0 && st.LastTry > 0) {
              long rawDiff = OfficeUnixMs() - st.LastTry;
              long wait = le == "expired" ? OfficeExpiredRetryMs : OfficeRetryMs;
              // A non-stop error waits OfficeRetryMs, or OfficeExpiredRetryMs for "expired",
              // measured from LastTry. A negative difference, meaning LastTry is in the future,
              // does not block the push.
              if (rawDiff >= 0 && rawDiff < wait) return;
            }
          }
          bool lk = false;
          try {
            // Monitor.Enter with the ref flag means the finally block releases the lock only if it
            // was actually taken.
            Monitor.Enter(_officePushLock, ref lk);
            string err;
            // The third argument is the time budget in milliseconds. The error returned is not
            // used here.
            OfficePushCore(st, false, 20000, out err);
          } finally {
            if (lk) Monitor.Exit(_officePushLock);
          }
        }

        // Arranque, pases de cierre (-5 min y exacto), reintento de error y Office15; errores de SERVIDOR 2 min; «expired» = no llegó caja — reintento lento 24 h.
        void OfficeQuickTick(bool boot) {
          long now = OfficeUnixMs();
          DateTime mNow = DateTime.Now;
          string day = mNow.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
          int[] slots = OfficeSlotMinutes(_officeCloseMin);
          bool dueSlot = false;
          int mm = mNow.Hour * 60 + mNow.Minute;
          lock (_officeSlotsDone) {
            // On a new local day the done set is cleared.
            if (_officeSlotDay != day) { _officeSlotDay = day; _officeSlotsDone.Clear(); }
            for (int i = 0; i < slots.Length; i++) {
              if (mm < slots[i]) continue;
              // Every slot already reached is marked done. A slot triggers a push only when it is
              // newly marked and this is not a boot tick, so slots passed before startup are
              // absorbed by the boot push.
              if (_officeSlotsDone.Add(slots[i].ToString(CultureInfo.InvariantCulture)) && !boot) dueSlot = true;
            }
          }
          long retryAt = Interlocked.Read(ref _officeRetryAt);
          bool dueErr = retryAt > 0 && now >= retryAt;
          bool dueO15 = Office15Due(boot, now, mm);
          // Nothing runs unless it is a boot tick or a slot, error retry or Office15 push is due.
          if (!boot && !dueSlot && !dueErr && !dueO15) return;
          OfficePosState st;
          lock (_officeLock) st = ReadOfficePos();
          if (string.IsNullOrEmpty(st.Code) || string.IsNullOrEmpty(st.Company) || string.IsNullOrEmpty(st.PosCode)) return;
          string le = st.LastError ?? "";
          bool stop = OfficeErrStops(le);
          if (stop && !OfficeStopRetryDue(st, boot)) {
            // A stop error that may not yet be retried clears the scheduled retry, so the loop
            // does not wake for it.
            Interlocked.Exchange(ref _officeRetryAt, 0);
            return;
          }
          // A pending non-stop error defers the push until its backoff ends. A newly reached slot
          // overrides this, except for "expired". If no retry is scheduled, one is stored from
          // LastTry plus the backoff.
          if (!boot && !dueErr && !stop && le.Length > 0 && (!dueSlot || le == "expired")) {
            long nextRetry = retryAt;
            if (nextRetry <= 0 && st.LastTry > 0)
              nextRetry = st.LastTry + (le == "expired" ? OfficeExpiredRetryMs : OfficeRetryMs);
            if (nextRetry > now) {
              if (retryAt <= 0) Interlocked.Exchange(ref _officeRetryAt, nextRetry);
              return;
            }
          }
          int status;
          string err;
          bool lk = false;
          try {
            Monitor.Enter(_officePushLock, ref lk);
            status = OfficePushCore(st, true, 20000, out err);
          } finally {
            if (lk) Monitor.Exit(_officePushLock);
          }
          long done = OfficeUnixMs();
          // A status of 0 or more counts as success. It resets the failure counter, clears the
          // retry and notifies Office15.
          if (status >= 0) {
            _officeQuickFails = 0;
            Interlocked.Exchange(ref _officeRetryAt, 0);
            try { Office15Pushed(done); } catch { }
          } else if (status == -2) {
            // Status -2 is always retried after 2 min and does not count toward the failure
            // backoff.
            Interlocked.Exchange(ref _officeRetryAt, done + 120000);
          } else if (OfficeErrStops(err)) {
            Interlocked.Exchange(ref _officeRetryAt, 0);
          } else {
            // Primer fallo: 2 min; después ~1 h por intento («expired»: 24 h).
            long backoff = _officeQuickFails == 0 ? 120000 : (err == "expired" ? OfficeExpiredRetryMs : OfficeRetryMs);
            _officeQuickFails++;
            Interlocked.Exchange(ref _officeRetryAt, done + backoff);
          }
        }

        // Última oportunidad síncrona: fin de sesión / salida del proceso — Thread directo.
        void OfficeHookShutdownEvents() {
          // The atomic exchange makes sure the handlers are attached only once, even if the loop
          // is restarted.
          if (Interlocked.Exchange(ref _officeHooked, 1) == 1) return;
          try {
            // SessionEnding is subscribed only in an interactive session.
            if (Environment.UserInteractive) SystemEvents.SessionEnding += OfficeOnSessionEnding;
          } catch { }
          try { AppDomain.CurrentDomain.ProcessExit += OfficeOnProcessExit; } catch { }
        }

        void OfficeOnSessionEnding(object sender, SessionEndingEventArgs e) {
          try { OfficeFinalJoin(OfficeFinalPushBegin(), OfficeFinalCapMs); } catch { }
        }

        void OfficeOnProcessExit(object sender, EventArgs e) {
          // The process-exit handler waits at most 1800 ms for the final push, while session end
          // waits up to OfficeFinalCapMs.
          try { OfficeFinalJoin(OfficeFinalPushBegin(), 1800); } catch { }
        }

        Thread OfficeFinalPushBegin() {
          // No thread is started when the office feature is off, the role is not yet known, or the
          // hub is a slave. The join then returns immediately.
          if (!_officeOn) return null;
          if (!_roleKnown || HubKind() == "slave") return null;
          Thread tf = new Thread(OfficeFinalPushRun);
          // As a background thread, the final push does not keep the process alive once the join
          // times out.
          tf.IsBackground = true;
          tf.Name = "TORRELOR-OFFICE-FINAL";
          tf.Start();
          return tf;
        }

        void OfficeFinalPushRun() {
          try {
            long t0 = OfficeUnixMs();
            OfficePosState st;
            lock (_officeLock) st = ReadOfficePos();
            if (string.IsNullOrEmpty(st.Code) || string.IsNullOrEmpty(st.Company) || string.IsNullOrEmpty(st.PosCode)) return;
            if (OfficeErrStops(st.LastError ?? "")) return;
            // The push lock is waited for at most 2.5 s, so a push already in progress cannot
            // block shutdown indefinitely.
            if (!Monitor.TryEnter(_officePushLock, 2500)) return;
            try {
              // The budget is the cap minus the time already spent, minus a 100 ms margin, with a
              // floor of 500 ms. For example, after a 2500 ms lock wait the budget is the cap less
              // 2600 ms.
              int rest = OfficeFinalCapMs - (int)(OfficeUnixMs() - t0) - 100;
              if (rest < 500) rest = 500;
              string err;
              OfficePushCore(st, true, rest, out err);
            } finally {
              Monitor.Exit(_officePushLock);
            }
          } catch { }
        }

        static void OfficeFinalJoin(Thread t, int ms) {
          if (t == null) return;
          // A negative timeout is passed as 0.
          try { t.Join(ms < 0 ? 0 : ms); } catch { }
        }

        static string OfficeCloudUrl() {
          try {
            // The environment override is accepted only when it starts with an http loopback
            // prefix. Trailing slashes are trimmed. Any other value, or any error, uses the fixed
            // address.
            string env = Environment.GetEnvironmentVariable("TORRELOR_TEST_OFFICE_URL");
            if (!string.IsNullOrEmpty(env) && env.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
              return env.TrimEnd('/');
          } catch { }
          return "https://pos-office.example/oficce/api";
        }

  }
}
