/*
 * Keeps a per-sender supplier mapping for office inbox items, runs the long-poll pull of inbox
 * items from the main server, and drives a background AI analysis loop over the sales file.
 * OffinMapKey links an item to a map entry by address or normalized name. OffinMapEnsureLocked
 * loads the JSON map file, OffinSupMap edits it and rewrites the file, and OffinMapListJsonLocked
 * emits the entries for a list of rows. OffinPullLp makes one long-poll request, and OffinLpSlow
 * sets the back-off deadline that OffinLpNow checks and OffinLpReset clears. AiLoop repeatedly
 * asks AiTick how long to sleep, and AiTick decides when AiBuild rebuilds the day snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Media;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Diagnostics.Eventing.Reader;

namespace SyraLor {
  public sealed partial class HttpHost {
    // 供应商映射键：优先邮箱地址，否则用归一化的发件人名（"n:" 前缀）
    static string OffinMapKey(OffinItem x) {
      // An empty key means "no mapping": OffinMapListJsonLocked skips such rows and OffinNoteJson
      // omits mapKey.
      if (x == null) {
        return "";
      }
      if (x.FromAddr.Length > 0) {
        return x.FromAddr;
      }
      string addr = OffinAddr(x.From);
      if (addr.Length > 0) {
        return addr;
      }
      // Name fallback: runs of whitespace collapse to one space, and leading whitespace is dropped
      // because sb is still empty. For example "  ACME   Foods " becomes "n:acme foods" after the
      // final Trim removes the trailing space.
      string raw = OffinClip(x.From, 160).ToLowerInvariant();
      if (raw.Length == 0) {
        return "";
      }
      var sb = new StringBuilder(raw.Length);
      bool inSpace = false;
      foreach (char ch in raw) {
        if (char.IsWhiteSpace(ch)) {
          if (!inSpace && sb.Length > 0) {
            sb.Append(' ');
          }
          inSpace = true;
        } else {
          inSpace = false;
          sb.Append(ch);
        }
      }
      return "n:" + sb.ToString().Trim();
    }
    /// <summary>
    /// Checks keys that come from disk or from a client. Length must be 1..260, a name key needs
    /// text after "n:", and any other key must already be in the form OffinAddr returns for it.
    /// </summary>
    static bool OffinMapKeyOk(string k) {
      if (string.IsNullOrEmpty(k) || k.Length > 260) {
        return false;
      }
      if (k.StartsWith("n:", StringComparison.Ordinal)) {
        return k.Length > 2;
      }
      return OffinAddr(k) == k;
    }
    /// <summary>
    /// Reads the flat disk form written by OffinNoteJson with disk=true.
    /// </summary>
    static void OffinNoteParse(Dictionary<string, object> r, OffinItem x) {
      x.FromAddr = OffinAddr(MiniJson.Str(r, "fromAddr"));
      x.FromAlias = OffinClip(MiniJson.Str(r, "fromAlias"), ProdCodeMaxLen);
      x.OffSupName = OffinClip(MiniJson.Str(r, "offSupName"), ProdCodeMaxLen);
      x.OffSupFrom = OffinClip(MiniJson.Str(r, "offSupFrom"), 12);
      x.OffSupConf = (int)MiniJson.Long(r, "offSupConf");
    }
    /// <summary>
    /// Applies note fields in the server form and returns true only when at least one of the five
    /// stored fields changes, so callers can tell whether anything needs saving.
    /// </summary>
    static bool OffinNoteMerge(Dictionary<string, object> r, OffinItem x) {
      string addr = OffinAddr(MiniJson.Str(r, "fromAddr"));
      string alias = OffinClip(MiniJson.Str(r, "fromAlias"), ProdCodeMaxLen);
      if (alias.Length == 0) {
        alias = OffinClip(MiniJson.Str(r, "fromNote"), ProdCodeMaxLen);
      }
      string supName = OffinClip(MiniJson.Str(r, "supName"), ProdCodeMaxLen);
      string supFrom = "";
      int supConf = 0;
      var supplier = MiniJson.Get(r, "supplier") as Dictionary<string, object>;
      // An explicit supName wins with source "note" and confidence 100. Otherwise the nested
      // supplier object is used, and its fraction is scaled to a percent, e.g. 0.874 rounds to 87.
      // If conf is not a double, confidence stays 0.
      if (supName.Length > 0) {
        supFrom = "note";
        supConf = 100;
      } else if (supplier != null) {
        supName = OffinClip(MiniJson.Str(supplier, "name"), ProdCodeMaxLen);
        supFrom = supName.Length > 0 ? OffinClip(MiniJson.Str(supplier, "from"), 12) : "";
        object conf = MiniJson.Get(supplier, "conf");
        if (supName.Length > 0 && conf is double confVal) {
          supConf = (int)Math.Round(confVal * 100d);
        }
      }
      if (x.FromAddr == addr && x.FromAlias == alias && x.OffSupName == supName && x.OffSupFrom == supFrom && x.OffSupConf == supConf) {
        return false;
      }
      x.FromAddr = addr;
      x.FromAlias = alias;
      x.OffSupName = supName;
      x.OffSupFrom = supFrom;
      x.OffSupConf = supConf;
      return true;
    }
    /// <summary>
    /// Every field starts with a comma, so the caller must already have written the opening brace
    /// and at least one property.
    /// </summary>
    static void OffinNoteJson(StringBuilder sb, OffinItem x, bool disk) {
      if (x.FromAddr.Length > 0) {
        sb.Append(",\"fromAddr\":").Append(JsonQuote(x.FromAddr));
      }
      if (x.FromAlias.Length > 0) {
        sb.Append(",\"fromAlias\":").Append(JsonQuote(x.FromAlias));
      }
      // The disk form stores the supplier as flat fields with an integer percent, which
      // OffinNoteParse reads back.
      if (disk) {
        if (x.OffSupName.Length > 0) {
          sb.Append(",\"offSupName\":").Append(JsonQuote(x.OffSupName)).Append(",\"offSupFrom\":").Append(JsonQuote(x.OffSupFrom));
          sb.Append(",\"offSupConf\":").Append(x.OffSupConf.ToString(CultureInfo.InvariantCulture));
        }
        return;
      }
      if (x.OffSupName.Length > 0) {
        sb.Append(",\"offSup\":{\"name\":").Append(JsonQuote(x.OffSupName)).Append(",\"from\":").Append(JsonQuote(x.OffSupFrom));
        // The percent is turned back into a fraction: 87 becomes "0.87" and 100 becomes "1".
        sb.Append(",\"conf\":").Append((x.OffSupConf / 100d).ToString("0.##", CultureInfo.InvariantCulture)).Append('}');
      }
      string key = OffinMapKey(x);
      if (key.Length > 0) {
        sb.Append(",\"mapKey\":").Append(JsonQuote(key));
      }
    }
    // 读盘失败→标记坏状态，拒写直到重新加载成功
    void OffinMapEnsureLocked() {
      // A good map is loaded only once. While the bad flag is set, the file is re-read on every
      // call.
      if (_offinMap != null && !_offinMapBad) {
        return;
      }
      var loaded = new Dictionary<string, OffinMap>(StringComparer.Ordinal);
      string file = OffinMapFile();
      bool bad = false;
      // A missing file is not an error and yields an empty map. An unreadable file, or one without
      // an "items" object, counts as bad.
      if (File.Exists(file)) {
        try {
          var root = MiniJson.Parse(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
          var items = MiniJson.Get(root, "items") as Dictionary<string, object>;
          if (items == null) {
            bad = true;
          } else {
            foreach (var kv in items) {
              var row = kv.Value as Dictionary<string, object>;
              // Rows with an invalid key or a non-object value are skipped. Entries whose code and
              // name are both empty are dropped.
              if (row == null || !OffinMapKeyOk(kv.Key)) {
                continue;
              }
              var m = new OffinMap();
              m.Code = OffinClip(MiniJson.Str(row, "code"), 20);
              m.Name = OffinClip(MiniJson.Str(row, "name"), ProdCodeMaxLen);
              m.By = OffinClip(MiniJson.Str(row, "by"), 40);
              m.Dev = OffinClip(MiniJson.Str(row, "dev"), ProdCodeMaxLen);
              m.At = MiniJson.Long(row, "at");
              if (m.Code.Length != 0 || m.Name.Length != 0) {
                loaded[kv.Key] = m;
              }
            }
          }
        } catch {
          bad = true;
        }
      }
      // On a bad read the in-memory map is kept (or an empty one installed the first time) so
      // listing still works, while the flag makes OffinSupMap refuse edits.
      if (bad) {
        if (_offinMap == null) {
          _offinMap = loaded;
        }
        _offinMapBad = true;
        return;
      }
      // After a good read, disk values win for shared keys, and entries that exist only in memory
      // are kept.
      if (_offinMap != null) {
        foreach (var kv in _offinMap) {
          if (!loaded.ContainsKey(kv.Key)) {
            loaded[kv.Key] = kv.Value;
          }
        }
      }
      _offinMap = loaded;
      _offinMapBad = false;
    }
    /// <summary>
    /// The dev field is written only to disk and never sent to clients.
    /// </summary>
    static void OffinMapItemJson(StringBuilder sb, OffinMap m, bool disk) {
      sb.Append("{\"code\":").Append(JsonQuote(m.Code)).Append(",\"name\":").Append(JsonQuote(m.Name));
      sb.Append(",\"by\":").Append(JsonQuote(m.By)).Append(",\"at\":").Append(m.At.ToString(CultureInfo.InvariantCulture));
      if (disk) {
        sb.Append(",\"dev\":").Append(JsonQuote(m.Dev));
      }
      sb.Append('}');
    }
    void OffinMapListJsonLocked(StringBuilder sb, List<OffinItem> rows) {
      // Load failures are swallowed here, and listing uses whatever map is in memory.
      try {
        OffinMapEnsureLocked();
      } catch { }
      sb.Append(",\"supmap\":{");
      bool first = true;
      // Several rows can share one key. Each mapped key is emitted once, and rows without a
      // mapping add nothing.
      var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
      for (int i = 0; _offinMap != null && i < rows.Count; i++) {
        string key = OffinMapKey(rows[i]);
        if (key.Length == 0 || seen.ContainsKey(key) || !_offinMap.TryGetValue(key, out OffinMap m)) {
          continue;
        }
        seen[key] = true;
        if (!first) {
          sb.Append(',');
        }
        first = false;
        sb.Append(JsonQuote(key)).Append(':');
        OffinMapItemJson(sb, m, false);
      }
      sb.Append('}');
    }
    HttpRes OffinSupMap(Dictionary<string, object> o, string dev) {
      // Address keys are lowercased. Name keys keep their case, since OffinMapKey already
      // lowercases them.
      string key = (MiniJson.Str(o, "key") ?? "").Trim();
      if (!key.StartsWith("n:", StringComparison.Ordinal)) {
        key = key.ToLowerInvariant();
      }
      if (!OffinMapKeyOk(key)) {
        return Json(200, "{\"ok\":false,\"error\":\"bad_key\"}");
      }
      string code = OffinClip(MiniJson.Str(o, "code"), 20);
      string name = OffinClip(MiniJson.Str(o, "name"), ProdCodeMaxLen);
      OffinWho(o, dev, out string by, out _, out _, out _);
      // Sending an empty code and an empty name removes the mapping instead of storing an empty
      // entry.
      bool clear = code.Length == 0 && name.Length == 0;
      string diskJson, reply;
      lock (_offinLock) {
        OffinMapEnsureLocked();
        // Refusing while the map is bad keeps a partially loaded map from overwriting the file.
        if (_offinMapBad) {
          return Json(200, "{\"ok\":false,\"error\":\"busy\"}");
        }
        OffinMap entry = null;
        if (clear) {
          _offinMap.Remove(key);
        } else {
          // 满 3000 条时淘汰最旧的一条
          if (!_offinMap.ContainsKey(key) && _offinMap.Count >= OffinMapMax) {
            // Linear scan for the smallest At value. On a tie, the first entry met in enumeration
            // order is evicted.
            string oldest = null;
            long oldestAt = long.MaxValue;
            foreach (var kv in _offinMap) {
              if (kv.Value.At < oldestAt) {
                oldestAt = kv.Value.At;
                oldest = kv.Key;
              }
            }
            if (oldest != null) {
              _offinMap.Remove(oldest);
            }
          }
          entry = new OffinMap();
          entry.Code = code;
          entry.Name = name;
          entry.By = by;
          entry.Dev = dev ?? "";
          entry.At = OfficeUnixMs();
          _offinMap[key] = entry;
        }
        // The whole map is serialized inside the lock but written outside it, so disk I/O does not
        // hold _offinLock.
        var disk = new StringBuilder();
        disk.Append("{\"v\":1,\"items\":{");
        bool first = true;
        foreach (var kv in _offinMap) {
          if (!first) {
            disk.Append(',');
          }
          first = false;
          disk.Append(JsonQuote(kv.Key)).Append(':');
          OffinMapItemJson(disk, kv.Value, true);
        }
        disk.Append("}}");
        diskJson = disk.ToString();
        var res = new StringBuilder();
        res.Append("{\"ok\":true,\"key\":").Append(JsonQuote(key)).Append(",\"map\":");
        if (entry == null) {
          res.Append("null");
        } else {
          OffinMapItemJson(res, entry, false);
        }
        res.Append('}');
        reply = res.ToString();
      }
      try {
        Directory.CreateDirectory(OffinDir());
      } catch { }
      // A failed write sets the bad flag. The next OffinMapEnsureLocked then re-reads the file,
      // and edits are refused until that read succeeds.
      if (!WriteAtomicOk(OffinMapFile(), Encoding.UTF8.GetBytes(diskJson), true)) {
        lock (_offinLock) {
          _offinMapBad = true;
        }
        return Json(200, "{\"ok\":false,\"error\":\"write\"}");
      }
      OffinLogOnce("[office-inbox] supmap " + (clear ? "clear" : "set"));
      return Json(200, reply);
    }
    /// <summary>
    /// Long-poll wait in seconds: always 25 outside test mode. Tests may set 1..25 through the
    /// environment.
    /// </summary>
    static int OffinLpReadWait() {
      if (!TestMode.On) {
        return 25;
      }
      if (int.TryParse((Environment.GetEnvironmentVariable("TORRELOR_TEST_OFFIN_LPWAIT") ?? "").Trim(), out int wait) && wait >= 1 && wait <= 25) {
        return wait;
      }
      return 25;
    }
    /// <summary>
    /// Test-only override in milliseconds, accepted in the range 1000..1800000. It is 0 otherwise.
    /// </summary>
    static int OffinLpReadSlow() {
      if (!TestMode.On) {
        return 0;
      }
      if (int.TryParse((Environment.GetEnvironmentVariable("TORRELOR_TEST_OFFIN_SLOWMS") ?? "").Trim(), out int slow) && slow >= 1000 && slow <= 1800000) {
        return slow;
      }
      return 0;
    }
    bool OffinLpNow() {
      // Long polling is allowed once the slow-until deadline has passed. A deadline of 0 allows it
      // immediately.
      return OfficeUnixMs() >= Interlocked.Read(ref _offinSlowUntil);
    }
    void OffinLpReset() {
      // Bumping the generation makes an in-flight OffinPullLp discard the version it receives.
      Interlocked.Increment(ref _offinLpGen);
      Interlocked.Exchange(ref _offinSlowUntil, 0L);
      _offinVer = "";
      _offinLpFast = 0;
      _offinLpYield = 0;
    }
    void OffinLpSlow(string why, long longMs) {
      long now = OfficeUnixMs();
      // The default back-off is 180000 ms plus now mod 120001, so 3 to 5 minutes. For example, now
      // mod 120001 = 50000 gives 230000. A positive OffinLpSlowFix overrides both this and longMs.
      long ms = longMs > 0L ? longMs : 180000L + now % 120001L;
      if (OffinLpSlowFix > 0) {
        ms = OffinLpSlowFix;
      }
      Interlocked.Exchange(ref _offinSlowUntil, now + ms);
      // Clearing the version makes the next pull a full one without "since".
      _offinVer = "";
      _offinLpFast = 0;
      OffinLogOnce("[office-inbox] lp slow why=" + why + " ms=" + ms.ToString(CultureInfo.InvariantCulture));
    }
    // 有待确认或待下载的条目时让路（连续最多 3 次）
    bool OffinLpShouldYield() {
      long now = OfficeUnixMs();
      bool pending = false;
      lock (_offinLock) {
        if (_offinItems != null) {
          // Done but unacknowledged items count only once the next ack time is reached.
          bool ackDue = now >= Interlocked.Read(ref _offinNextAck);
          for (int i = 0; i < _offinItems.Count && !pending; i++) {
            OffinItem it = _offinItems[i];
            if (ackDue && it.DoneAt > 0L && !it.Acked) {
              pending = true;
            } else if (_offinErr.Length == 0 && !it.Gone && it.DoneAt == 0L && it.SrvDoneAt == 0L && it.File.Length == 0
                && (it.At <= 0L || now - it.At <= 604800000L) && it.Size <= 31457280L) {
              pending = true;
            }
          }
        }
      }
      // At most 3 consecutive yields. The 4th call lets a poll through and resets the counter.
      if (pending && _offinLpYield < 3) {
        _offinLpYield++;
        return true;
      }
      _offinLpYield = 0;
      return false;
    }
    /// <summary>
    /// Returns the milliseconds to wait before the next call. A return of 0 means poll again
    /// immediately.
    /// </summary>
    int OffinPullLp(OfficePosState st) {
      if (OffinLpShouldYield()) {
        return QxWaitFirstMs;
      }
      string since = _offinVer ?? "";
      int gen = Interlocked.CompareExchange(ref _offinLpGen, 0, 0);
      string query = "&wait=" + OffinLpWaitS.ToString(CultureInfo.InvariantCulture)
        + (since.Length > 0 ? "&since=" + Uri.EscapeDataString(since) : "");
      Interlocked.Exchange(ref _offinTryAt, OfficeUnixMs());
      long started = OfficeUnixMs();
      // The timeout is the server hold time plus 5 seconds, so a full long-poll hold does not hit
      // the client timeout.
      string body = OfficeHttp("GET", OffinUrl(st, "/posinbox/pull", query), null, st.PosCode, OffinLpWaitS * 1000 + 5000, out int http);
      long took = OfficeUnixMs() - started;
      if (http == 200 && OfficeBodyOk(body)) {
        Dictionary<string, object> res = null;
        try {
          res = MiniJson.Parse(body) as Dictionary<string, object>;
        } catch {
          res = null;
        }
        body = null;
        if (res == null) {
          OffinLpSlow("parse", 0L);
          return 2000;
        }
        object changed = MiniJson.Get(res, "changed");
        var items = MiniJson.Get(res, "items") as List<object>;
        if (!(changed is bool)) {
          // 旧版主端：不支持长轮询
          if (items == null) {
            OffinLpSlow("old_bad", 0L);
            return 2000;
          }
          OffinMerge(items);
          _offinErr = "";
          Interlocked.Exchange(ref _offinOkAt, OfficeUnixMs());
          OffinLpSlow("old_server", 1800000L);
          return OffinMin;
        }
        string ver = MiniJson.Str(res, "ver") ?? "";
        if ((bool)changed) {
          if (items == null) {
            OffinLpSlow("no_items", 0L);
            return 2000;
          }
          OffinMerge(items);
        }
        // The version is discarded if OffinLpReset ran during the request or if it is longer than
        // 256 characters.
        _offinVer = gen != Interlocked.CompareExchange(ref _offinLpGen, 0, 0) || ver.Length > 256 ? "" : ver;
        _offinErr = "";
        Interlocked.Exchange(ref _offinOkAt, OfficeUnixMs());
        object busy = MiniJson.Get(res, "busy");
        if (busy is bool && (bool)busy) {
          // retryMs is clamped to 60000..600000, and the slow window is at least 180000. For
          // example, retryMs 30000 becomes 60000, giving a 180000 ms window and a 60000 ms return
          // capped by OffinMin.
          long retry = MiniJson.Long(res, "retryMs");
          if (retry < 60000L) {
            retry = 60000L;
          }
          if (retry > 600000L) {
            retry = 600000L;
          }
          OffinLpSlow("busy", Math.Max(180000L, retry));
          return (int)Math.Min(retry, OffinMin);
        }
        object kicked = MiniJson.Get(res, "kicked");
        if (kicked is bool && (bool)kicked) {
          long now = OfficeUnixMs();
          // _offinKickA and _offinKickB hold the two previous kick times. With kicks at 100 s, 110
          // s and 120 s, the third sees prev = 100 s, which is under 60 s back, so it slows down.
          long prev = Interlocked.Read(ref _offinKickA);
          Interlocked.Exchange(ref _offinKickA, Interlocked.Read(ref _offinKickB));
          Interlocked.Exchange(ref _offinKickB, now);
          if (prev > 0L && now - prev < 60000L) {
            OffinLpSlow("kicked", 0L);
            return OffinMin;
          }
        }
        // For a 25 s wait the limit is 2000 ms, and for 2 s it is 1000 ms. Six consecutive replies
        // faster than that mean the server is not holding requests.
        long fastLimit = Math.Min(2000L, OffinLpWaitS * 500L);
        if (took < fastLimit) {
          if (++_offinLpFast >= 6) {
            OffinLpSlow("fast", 0L);
            return OffinMin;
          }
        } else {
          _offinLpFast = 0;
        }
        return 0;
      }
      string err = OffinErrOf(http, body);
      OffinLogOnce("[office-inbox] lp http=" + http.ToString(CultureInfo.InvariantCulture) + " err=" + err);
      // Stop errors mark the stop and clear the version so a later pull starts fresh.
      if (OfficeErrStops(err)) {
        OffinMarkStop(st, err);
        _offinErr = err;
        _offinVer = "";
        return OffinMin;
      }
      // Network failures and other results mapped to "net" back off and retry in 2 seconds without
      // recording an error.
      if (err == "net") {
        OffinLpSlow(http == 0 ? "net" : "http" + http.ToString(CultureInfo.InvariantCulture), 0L);
        return 2000;
      }
      _offinErr = err;
      OffinLpSlow(err, 0L);
      // "unbound" waits 10 times OffinMin and "expired" waits 60 times OffinMin. Other errors wait
      // OffinMin.
      if (err == "unbound") {
        return OffinMin * 10;
      }
      if (err == "expired") {
        return OffinMin * 60;
      }
      return OffinMin;
    }
    string AiCacheFile() {
      return Path.Combine(_dataDir, "ai-days.cache");
    }
    void StartAiAnaAgent() {
      // A below-normal background thread, so analysis does not compete with foreground work.
      new Thread(AiLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "TORRELOR-AI-ANA" }.Start();
    }
    void AiLoop() {
      // The first pass waits SlvMirFirstMs or until _aiWake is signalled. A slave hub, or one
      // whose role is unknown, only sleeps 60 s per round.
      _aiWake.WaitOne(SlvMirFirstMs);
      while (_running) {
        int ms = 60000;
        try {
          if (_roleKnown && HubKind() != "slave") {
            ms = AiTick();
          }
        } catch { }
        _aiWake.WaitOne(ms);
      }
    }
    int AiTick() {
      string f = SalesFile();
      // If the sales file cannot be inspected, the tick retries in 30 seconds.
      if (
        !SalesStat(f, out long sb, out long st, out bool ex)
      ) {
        return 30000;
      }
      AiSnap snap = _aiSnap;
      // A missing file is compared as -1/0, matching what AiBuild stores in that case.
      bool dirty =
        snap == null
        || snap.SB != (ex ? sb : -1L)
        || snap.ST != (ex ? st : 0L);
      if (dirty) {
        long now = DateTime.UtcNow.Ticks;
        // Remembers when a pending change was first seen. After 3 minutes the build goes ahead
        // even while the cashier keeps writing.
        if (_aiSeenChangeAt == 0) {
          _aiSeenChangeAt = now;
        }
        bool forceFirst =
          now - _aiSeenChangeAt
          > TimeSpan.FromMinutes(3).Ticks;
        // The first build is never delayed. Later builds wait in 4-second steps until the cashier
        // has been quiet for 8 seconds.
        if (snap != null && !forceFirst) {
          long adv = CashierQuietTicks();
          if (adv < TimeSpan.FromSeconds(8).Ticks) {
            return 4000;
          }
        }
        _aiSeenChangeAt = 0L;
        AiBuild();
        snap = _aiSnap;
      }
      // The "now" view is rebuilt when it was made from another snapshot generation or is over 20
      // minutes old.
      if (
        snap != null
        && (
          snap.NowGen != snap.Gen
          || DateTime.Now - snap.NowAt > TimeSpan.FromMinutes(20)
        )
      ) {
        bool writing =
          CashierQuietTicks() < TimeSpan.FromSeconds(8).Ticks;
        // While the cashier is active, the refresh is deferred 5 seconds, but only if some "now"
        // JSON already exists.
        if (writing && snap.NowJson.Length > 0) {
          return 5000;
        }
        try {
          AiBuildNow(snap);
        } catch { }
      }
      return 60000;
    }
    /// <summary>
    /// Interns a key to a stable index equal to its position in _aiKeys. A name is filled in later
    /// if the first call gave none.
    /// </summary>
    int AiKey(string k, string name) {
      lock (_aiKeyLock) {
        int id;
        if (_aiKeyId.TryGetValue(k, out id)) {
          if (_aiKeyNames[id].Length == 0 && !string.IsNullOrEmpty(name)) {
            _aiKeyNames[id] = name;
          }
          return id;
        }
        id = _aiKeys.Count;
        _aiKeys.Add(k);
        _aiKeyNames.Add(name ?? "");
        _aiKeyId[k] = id;
        return id;
      }
    }
    void AiBuild() {
      // _aiBuildLock serializes builds, so _aiDays and _aiGen are changed by only one builder at a
      // time.
      lock (_aiBuildLock) {
        var sw = Stopwatch.StartNew();
        if (_aiDays == null) {
          _aiDays = new Dictionary<string, AiDay>(StringComparer.Ordinal);
          // The disk cache is tried at most once per process. If loading fails, an empty day set
          // is used.
          if (!_aiDiskTried) {
            _aiDiskTried = true;
            try {
              AiLoadCache();
            } catch {
              _aiDays = new Dictionary<string, AiDay>(StringComparer.Ordinal);
            }
          }
        }
        string f = SalesFile();
        if (
          !SalesStat(f, out long sb, out long st, out bool ex)
        ) {
          return;
        }
        int dirty = 0;
        if (!ex) {   // 销售文件消失不得复用旧付款/AI前视图
          if (_aiDays.Count > 0) {
            _aiDays = new Dictionary<string, AiDay>(StringComparer.Ordinal);
            dirty = 1;
          }
          // -1/0 match the values AiTick compares against for a missing file.
          sb = -1L; st = 0L;
        } else if (!AiRefreshDays(f, out dirty)) {
          return;
        }
        AiSnap snap = new AiSnap();
        snap.Days = new Dictionary<string, AiDay>(_aiDays, StringComparer.Ordinal);   // 只读快照
        // Collection data is folded into the snapshot copy, not into _aiDays, and its errors are
        // ignored.
        try { WhCobroAiDays(snap.Days); } catch { }
        snap.Ymds = new List<string>(snap.Days.Keys);
        snap.Ymds.Sort(StringComparer.Ordinal);
        lock (_aiKeyLock) {
          // Keys and names are copied under the same lock, so both arrays stay index-aligned with
          // AiKey ids.
          snap.Keys = _aiKeys.ToArray();
          snap.KeyName = _aiKeyNames.ToArray();
        }
        snap.Prod = AiResolve(snap.Keys);
        snap.SB = sb; snap.ST = st;
        snap.Built = DateTime.Now;
        snap.Gen = ++_aiGen;
        AiSnap prev = _aiSnap;
        // The previous "now" view is carried over. Because NowGen no longer equals the new Gen,
        // AiTick rebuilds it.
        if (prev != null) { snap.NowJson = prev.NowJson; snap.NowAt = prev.NowAt; snap.NowGen = prev.NowGen; }
        _aiSnap = snap;
        // The cache is rewritten only when the day data changed.
        if (dirty > 0) {
          try { AiSaveCache(); } catch { }
        }
        BootLog.Mark("ai-ana build days=" + snap.Days.Count + " dirty=" + dirty + " keys=" + snap.Keys.Length
          + " ms=" + sw.ElapsedMilliseconds);
      }
    }
    ProdLite[] AiResolve(string[] keys) {
      // The result array is parallel to keys, and slots stay null for keys that are skipped,
      // unresolved or gone.
      ProdLite[] arr = new ProdLite[keys.Length];
      try { EnsureProductIndex(); } catch { }
      if (!_prodIdxReady || _prodById == null) {
        return arr;
      }
      // The product index lock is held for at most 3000 keys at a time. Thread.Sleep(0) between
      // chunks lets other threads take it.
      const int chunk = 3000;
      int i = 0;
      while (i < keys.Length) {
        int end = Math.Min(keys.Length, i + chunk);
        lock (_prodIdxLock) {
          for (; i < end; i++) {
            string k = keys[i];
            // Empty keys and keys starting with '~' are not product keys and are skipped.
            if (k.Length == 0 || k[0] == '~') {
              continue;
            }
            // A key splits at its first '|'. The part before it is passed as the second argument
            // and the rest as the first. A key without '|' passes an empty first argument.
            int bar = k.IndexOf('|');
            string back = bar >= 0 ? k.Substring(0, bar) : k;
            string xin = bar >= 0 ? k.Substring(bar + 1) : "";
            ProdLite pr = null;
            try { pr = FindProdLiteLocked(xin, back); } catch { pr = null; }
            if (pr != null && !pr.Gone) {
              arr[i] = pr;
            }
          }
        }
        Thread.Sleep(0);
      }
      return arr;
    }
  }
}
