/*
 * Keeps three kinds of in-memory state and the files behind them. Paired-device keys in _dkByHash
 * under _dkLock drive the peer lookups, the device list and the master key this host holds on
 * another host. Hashed user sessions in _sessByHash under _sessLock are issued on login and
 * checked by the owner-only users admin handler, which edits the users file under _usersWriteLock.
 * Tail reads of the shop file keep the next product id and the access code cached.
 * JoinBodyWithPushTok must run before NoteJoinReply so the same push token is saved with the
 * returned key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;

namespace SyraLor {
public sealed partial class HttpHost {
  /// <summary>peer นี้มีชื่อจาก "อุปกรณ์ที่จับคู่แล้ว" (เว็บ POS (-พิมพ์เอง) ยกเท่ากันด้วย เพราะผูกทุก URL
  /// ด้วย POST /api/auth พร้อมกัน) ไหม — ใช้แยกขอบ peer หลับ กับขอบ "ยังไม่จับคู่"
  /// (ดู PrinterBridge.IsPeerNuisance)</summary>
  /// <summary>ออนไลน์ = เห็น peer นี้ใน VerifyKey ภายใน 6 ชม. ล่าสุด (กัน peer ออนไลน์อยู่แต่ถูกแจ้ง
  /// "ยังไม่จับคู่อุปกรณ์นี้" รัวทุก 4 วิ) — ยิง peer คนละคน (คีย์ใหม่) ไม่กระทบประตู</summary>
  bool IsKeyedPeerIp(System.Net.IPAddress ip) {
    if (ip == null) return false;
    string p = ip.ToString();
    // The six-hour cutoff is compared with each record's SeenTicks; IPs are matched as strings,
    // and every device record is scanned under the lock.
    long keep = DateTime.UtcNow.AddHours(-6).Ticks;
    lock (_dkLock) {
      foreach (DevKey r in _dkByHash.Values) if (r.Ip == p && r.SeenTicks > keep) return true;
    }
    return false;
  }
  /// <summary>PUSH token ของ peer ตาม IP — mobileHeartbeat เอา PC2 ยิงปลุก (+token นี้)</summary>
  string PushTokForIp(string ip) {
    if (string.IsNullOrEmpty(ip)) return "";
    // Among records with this IP and a push token, the one seen most recently wins; best starts at
    // -1 so a record never seen (SeenTicks 0) can still be chosen.
    string bestTok = ""; long best = -1;
    lock (_dkLock) {
      foreach (DevKey r in _dkByHash.Values)
        if (r.Ip == ip && r.PushTok.Length > 0 && r.SeenTicks > best) { best = r.SeenTicks; bestTok = r.PushTok; }
    }
    return bestTok;
  }
  string DevicesJson() {
    StringBuilder sb = new StringBuilder("[");
    // Online here means seen in the last 120 seconds, a much shorter window than the six hours
    // used by IsKeyedPeerIp.
    long online = DateTime.UtcNow.AddSeconds(-120).Ticks;
    int n = 0;
    List<KeyValuePair<int, string>> webExtras = new List<KeyValuePair<int, string>>();
    lock (_dkLock) {
      foreach (DevKey r in _dkByHash.Values) {
        // The master record is the local entry SaveMyMasterKey creates, so it is left out of the
        // device list.
        if (r.Term == "master") continue;
        if (n++ > 0) sb.Append(',');
        string seen = r.SeenTicks > 0 ? new DateTime(r.SeenTicks, DateTimeKind.Utc).ToString("o") : "";
        sb.Append("{\"deviceId\":").Append(JsonQuote(r.Dev))
          .Append(",\"kind\":").Append(JsonQuote(r.Kind))
          .Append(",\"term\":").Append(JsonQuote(r.Term))
          .Append(",\"ip\":").Append(JsonQuote(r.Ip))
          .Append(",\"createdAt\":").Append(JsonQuote(r.Created))
          .Append(",\"seenAt\":").Append(JsonQuote(seen))
          .Append(",\"online\":").Append(r.SeenTicks > online ? "true" : "false");
        // The offset is taken before the closing brace, so the web POS extras are later spliced
        // inside that device's object.
        if (r.Kind == "webpos") webExtras.Add(new KeyValuePair<int, string>(sb.Length, r.Dev));
        sb.Append('}');
      }
    }
    // Inserting from the last offset back keeps earlier offsets valid: with offsets 100 and 250,
    // inserting at 250 first leaves position 100 unchanged.
    for (int i = webExtras.Count - 1; i >= 0; i--)
      sb.Insert(webExtras[i].Key, WebPosDevExtra(webExtras[i].Value));
    sb.Append(']');
    return sb.ToString();
  }

  string MyMasterKey() { lock (_mkLock) return _mkKey ?? ""; }
  string MyMasterKeyHost() { lock (_mkLock) return _mkHost ?? ""; }
  void SaveMyMasterKey(string hostPort, string masterId, string key, string pushTok) {
    // Memory is updated first, so readers see the new key even if the file write below fails.
    lock (_mkLock) { _mkHost = hostPort ?? ""; _mkMaster = masterId ?? ""; _mkKey = key ?? ""; _mkPush = pushTok ?? ""; }
    try {
      Directory.CreateDirectory(_dataDir);
      // One tab-separated line: host, master id, key, push token, each passed through CleanCell.
      string line = CleanCell(hostPort) + "\t" + CleanCell(masterId) + "\t" + CleanCell(key) + "\t" + CleanCell(pushTok);
      WriteAtomic(MasterKeyFile(), Encoding.UTF8.GetBytes(line));
    } catch { }
    // ให้ VerifyKey รับคีย์นี้เป็น master ทันที (กันรอบถัดไป)
    lock (_dkLock) {
      // Every earlier master record is removed, so at most one remains.
      List<string> drop = new List<string>();
      foreach (KeyValuePair<string, DevKey> kv in _dkByHash) if (kv.Value.Term == "master") drop.Add(kv.Key);
      for (int i = 0; i < drop.Count; i++) _dkByHash.Remove(drop[i]);
      // The new master record is keyed by the SHA-256 of the push token; with an empty token none
      // is added, leaving no master record.
      if (!string.IsNullOrEmpty(pushTok)) {
        DevKey m = new DevKey();
        m.Hash = Sha256Hex(pushTok); m.Dev = masterId ?? ""; m.Kind = "pc"; m.Term = "master";
        m.Created = DateTime.UtcNow.ToString("o"); _dkByHash[m.Hash] = m;
      }
    }
    // The device key store is saved after the lock is released.
    SaveDeviceKeys();
  }
  HttpRes HandleMyMasterKey(HttpReq req, string method) {
    // The loopback check comes first, so remote callers get 403 whatever the method.
    if (req == null || !IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
    if (method != "GET") return Json(405, "{\"ok\":false}");
    string k, h, m; lock (_mkLock) { k = _mkKey ?? ""; h = _mkHost ?? ""; m = _mkMaster ?? ""; }
    HttpRes r = Json(200, "{\"ok\":true,\"key\":" + JsonQuote(k) + ",\"host\":" + JsonQuote(h) + ",\"masterId\":" + JsonQuote(m) + "}");
    // NoStore is set because the body carries the key.
    r.NoStore = true;
    return r;
  }

  /// <summary>แทรก pushTok ต้น body /join ฝั่งโฮสต์ — ไคลเอนต์เก็บ token เอง ใช้ตอบรบตอนปลุก</summary>
  string JoinBodyWithPushTok(string body, out string pushTok) {
    // The out token is generated even when the body is not a JSON object, so the caller always
    // gets one.
    pushTok = NewDeviceSecret();
    string t = (body ?? "").Trim();
    // Anything that is not an object is returned unchanged, untrimmed.
    if (t.Length < 2 || t[0] != '{') return body;
    string inner = t.Substring(1).TrimStart();
    // Example: "{}" gives inner "}" and no comma, yielding {"pushTok":"…"}; {"a":1} yields
    // {"pushTok":"…","a":1}.
    return "{\"pushTok\":" + JsonQuote(pushTok) + (inner.StartsWith("}") ? "" : ",") + inner;
  }
  /// <summary>ดักคำตอบ /join:: key hk1.* = คีย์นี้ ไม่ใช่คีย์/ใบสั่ง PIN (การประชุม PIN คืน ok:true ด้วย)</summary>
  void NoteJoinReply(string hostPort, string reply, string pushTok) {
    // A cheap substring test skips replies with no key field before any parsing.
    if (string.IsNullOrEmpty(reply) || reply.IndexOf("\"key\"", StringComparison.Ordinal) < 0) return;
    string key = (PrinterBridge.JsonStr(reply, "key") ?? "").Trim();
    // Only keys carrying DevKeyPrefix are saved; other ok replies, such as PIN ones, are ignored.
    if (!key.StartsWith(DevKeyPrefix, StringComparison.Ordinal)) return;
    string hostId = (PrinterBridge.JsonStr(reply, "hostId") ?? "").Trim();
    SaveMyMasterKey(hostPort, hostId, key, pushTok);
  }

  /// <summary>login สำเร็จ: ออกคีย์ล็อกอิน u... ผูกเครื่องนี้ (อายุ 12 ชม.)</summary>
  string IssueUserSession(HttpReq req, string user) {
    // Loopback callers and unpaired peers get an empty string, meaning no session.
    if (req == null || IsLoopbackIp(req.RemoteIp)) return "";
    DevKey dk = KeyRecOf(req);
    if (dk == null) return "";
    // The token is a fresh device secret with DevKeyPrefix stripped and SessPrefix put in front;
    // only its SHA-256 is stored, and the raw value is returned once.
    string raw = SessPrefix + NewDeviceSecret().Substring(DevKeyPrefix.Length);
    UserSess s = new UserSess();
    s.User = user ?? "";
    s.Dev = dk.Dev;
    s.ExpTicks = DateTime.UtcNow.AddHours(12).Ticks;
    string hash = Sha256Hex(raw);
    lock (_sessLock) {
      long now = DateTime.UtcNow.Ticks;
      List<string> drop = new List<string>();
      // Expired sessions and any earlier session for the same device and user (name compared
      // case-insensitively) are dropped, so each user keeps one session per device.
      foreach (KeyValuePair<string, UserSess> kv in _sessByHash)
        if (kv.Value.ExpTicks < now || (kv.Value.Dev == s.Dev && string.Equals(kv.Value.User, s.User, StringComparison.OrdinalIgnoreCase)))
          drop.Add(kv.Key);  // หมดอายุ / login ซ้ำในเครื่องเดิม = session แทนที่
      for (int i = 0; i < drop.Count; i++) _sessByHash.Remove(drop[i]);
      _sessByHash[hash] = s;
    }
    return raw;
  }
  /// <summary>std ของเครื่องผู้เรียก + session ตรง → UserSess (คนละเครื่อง=null); หมด/ไม่รู้จัก=null</summary>
  UserSess SessOf(string tok, string dev) {
    // Length is checked before hashing, so oversized or wrongly prefixed tokens cost nothing.
    if (string.IsNullOrEmpty(tok) || tok.Length > 200 || !tok.StartsWith(SessPrefix, StringComparison.Ordinal)) return null;
    string hash = Sha256Hex(tok);
    lock (_sessLock) {
      UserSess s;
      if (!_sessByHash.TryGetValue(hash, out s)) return null;
      // Expired sessions are removed when looked up.
      if (s.ExpTicks < DateTime.UtcNow.Ticks) { _sessByHash.Remove(hash); return null; }
      // A token presented from another device returns null but stays stored for its own device.
      if (!string.Equals(s.Dev, dev ?? "", StringComparison.Ordinal)) return null;
      return s;
    }
  }

  /// <summary>ms เหมือน JS Date.now() (UTC epoch) — เวลารายการล่าสุดชนะ กันเครื่องเวลาไหล</summary>
  static long UsersNowMs() {
    // Milliseconds since the Unix epoch in UTC, stored as updatedAt.
    return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
  }
  /// <summary>owner เก็บได้ทั้ง true และ 1 (JSON มีทั้งรูปแบบปกติกับแบบย้ายจาก text) — จำสัญญาเดิม</summary>
  static bool UaTrue(object v) {
    // Accepts bool, nonzero double or long, and the strings "1" or "true"; anything else, null
    // included, counts as false.
    if (v is bool) return (bool)v;
    if (v is double) return (double)v != 0;
    if (v is long) return (long)v != 0;
    string s = v as string; return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
  }
  static string UaName(Dictionary<string, object> u) { return u == null ? "" : (WsStr(u, "username") ?? "").Trim(); }
  static Dictionary<string, object> UaFind(List<object> users, string name) {
    // A blank name never matches; names compare trimmed and case-insensitively, and the first
    // match is returned.
    name = (name ?? "").Trim(); if (name.Length == 0) return null;
    for (int i = 0; i < users.Count; i++) {
      Dictionary<string, object> u = users[i] as Dictionary<string, object>;
      if (u != null && string.Equals(UaName(u), name, StringComparison.OrdinalIgnoreCase)) return u;
    }
    return null;
  }
  /// <summary>merge เฉพาะ key ที่ผู้เรียกส่งเข้ามา; ข้าม navV / phNavV / owner เสมอ (กันยกตัว/หลุดเจ้าของ)</summary>
  static void UaMergePatch(Dictionary<string, object> dst, Dictionary<string, object> patch, int depth) {
    // Depth 0 to 4 is processed, so at most five levels of nested objects are merged.
    if (dst == null || patch == null || depth > 4) return;
    foreach (KeyValuePair<string, object> kv in patch) {
      // Empty keys and keys over 64 characters are skipped.
      string k = kv.Key ?? ""; if (k.Length == 0 || k.Length > 64) continue;
      if (string.Equals(k, "navV", StringComparison.OrdinalIgnoreCase) || string.Equals(k, "phNavV", StringComparison.OrdinalIgnoreCase)
        || string.Equals(k, "owner", StringComparison.OrdinalIgnoreCase)) continue;
      Dictionary<string, object> d = kv.Value as Dictionary<string, object>;
      if (d != null) {
        // If the existing value is not an object, it is replaced by a new empty one before
        // merging.
        Dictionary<string, object> cur = WsGet(dst, k) as Dictionary<string, object>;
        if (cur == null) { cur = new Dictionary<string, object>(StringComparer.Ordinal); dst[k] = cur; }
        UaMergePatch(cur, d, depth + 1);
      } else if (kv.Value is bool || kv.Value is double || kv.Value is long || kv.Value is int) {
        dst[k] = kv.Value;  // ค่าสิทธิ์เป็น bool หรือตัวเลข
      }
    }
  }
  /// <summary>งาน "ผู้ใช้" ที่ใช้ตรวจใน POS จริง ๆ — แก้สิทธิ์/เปลี่ยนชื่อ/สร้าง/ลบ ได้เฉพาะ owner
  /// ลบ/เปลี่ยนชื่อ ทิ้ง deletedUsers ให้ union (ไม่งั้นเครื่องอื่นดัน user เก่ากลับ)</summary>
  HttpRes HandleUsersAdmin(HttpReq req, string method) {
    // Checks run in order: method, hub role, loopback, pairing, body size up to 256 KiB, JSON,
    // then session.
    if (method != "POST") return Json(405, "{\"ok\":false}");
    if (HubKind() == "slave") return Json(403, "{\"ok\":false,\"error\":\"not_master\"}");
    if (req == null || IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"use_window\"}");
    DevKey dk = KeyRecOf(req);
    if (dk == null) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
    if (req.Body == null || req.Body.Length == 0 || req.Body.Length > 262144) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
    Dictionary<string, object> a = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
    if (a == null) return Json(400, "{\"ok\":false,\"error\":\"bad_json\"}");
    // The session must have been issued for the same device key that sent this request.
    UserSess sess = SessOf(WsStr(a, "sess"), dk.Dev);
    if (sess == null) return Json(401, "{\"ok\":false,\"error\":\"need_owner_login\"}");
    string op = (WsStr(a, "op") ?? "").Trim();
    string target = (WsStr(a, "username") ?? "").Trim();
    // The whole read, change and write runs under one lock, so concurrent admin calls in this
    // process cannot overwrite each other's edits.
    lock (_usersWriteLock) {
      string file = UsersFile();
      if (!File.Exists(file)) return Json(409, "{\"ok\":false,\"error\":\"no_users\"}");
      string raw; try { raw = File.ReadAllText(file, Encoding.UTF8); } catch { return Json(500, "{\"ok\":false,\"error\":\"read\"}"); }
      object root = WsParse(raw);
      Dictionary<string, object> obj = root as Dictionary<string, object>;
      // The file may be an object holding "users" or a bare array; deletedUsers is kept only in
      // the object form.
      List<object> users = obj != null ? WsGet(obj, "users") as List<object> : root as List<object>;
      if (users == null || users.Count == 0) return Json(409, "{\"ok\":false,\"error\":\"no_users\"}");
      Dictionary<string, object> sessU = UaFind(users, sess.User);
      // Owner status is read from the file, not from the session, so an owner flag removed on disk
      // takes effect at once.
      if (sessU == null || !UaTrue(WsGet(sessU, "owner"))) return Json(403, "{\"ok\":false,\"error\":\"owner_only\"}");
      long now = UsersNowMs();
      if (op == "perms") {
        Dictionary<string, object> t = UaFind(users, target);
        if (t == null) return Json(404, "{\"ok\":false,\"error\":\"no_user\"}");
        if (UaTrue(WsGet(t, "owner"))) return Json(403, "{\"ok\":false,\"error\":\"owner_locked\"}");
        Dictionary<string, object> patch = WsGet(a, "patch") as Dictionary<string, object>;
        // An empty patch reports same and writes nothing.
        if (patch == null || patch.Count == 0) return Json(200, "{\"ok\":true,\"same\":true}");
        Dictionary<string, object> perms = WsGet(t, "perms") as Dictionary<string, object>;
        if (perms == null) { perms = new Dictionary<string, object>(StringComparer.Ordinal); t["perms"] = perms; }
        UaMergePatch(perms, patch, 0);
        // updatedAt is stored as a double of milliseconds, matching UsersNowMs.
        t["updatedAt"] = (double)now;
      } else if (op == "account") {
        Dictionary<string, object> t = UaFind(users, target);
        if (t == null) return Json(404, "{\"ok\":false,\"error\":\"no_user\"}");
        if (UaTrue(WsGet(t, "owner"))) return Json(403, "{\"ok\":false,\"error\":\"owner_locked\"}");
        string nn = (WsStr(a, "newName") ?? "").Trim();
        string pw = WsStr(a, "password") ?? "";
        // An empty password means unchanged; a given one must already be a hash of at most 400
        // characters.
        if (pw.Length > 0 && (!Passwords.IsHash(pw) || pw.Length > 400)) return Json(400, "{\"ok\":false,\"error\":\"need_hash\"}");
        string oldName = UaName(t);
        // Rename compares ordinally, so "anna" to "Anna" counts as a rename; UaFind then finds the
        // same record, which ReferenceEquals lets through.
        bool rename = nn.Length > 0 && !string.Equals(nn, oldName, StringComparison.Ordinal);
        if (rename) {
          if (nn.Length > 64) return Json(400, "{\"ok\":false,\"error\":\"bad_name\"}");
          Dictionary<string, object> dup = UaFind(users, nn);
          if (dup != null && !ReferenceEquals(dup, t)) return Json(409, "{\"ok\":false,\"error\":\"name_taken\"}");
          t["username"] = nn;
          // The old name is marked deleted with the current time and the new name cleared from
          // that list, so other machines drop the old user but keep the new one.
          if (obj != null) { Dictionary<string, object> gone = WsDict(obj, "deletedUsers"); gone[oldName] = (double)now; gone.Remove(nn); }
        }
        if (pw.Length > 0) t["password"] = pw;
        // When neither name nor password changes, it returns before any write.
        if (!rename && pw.Length == 0) return Json(200, "{\"ok\":true,\"same\":true}");
        t["updatedAt"] = (double)now;
      } else if (op == "add") {
        Dictionary<string, object> src = WsGet(a, "user") as Dictionary<string, object>;
        // A missing user object gives an empty name, which fails the name check.
        string nm = UaName(src), pw = src != null ? (WsStr(src, "password") ?? "") : "";
        if (nm.Length == 0 || nm.Length > 64) return Json(400, "{\"ok\":false,\"error\":\"bad_name\"}");
        if (!Passwords.IsHash(pw) || pw.Length > 400) return Json(400, "{\"ok\":false,\"error\":\"need_hash\"}");
        if (UaFind(users, nm) != null) return Json(409, "{\"ok\":false,\"error\":\"name_taken\"}");
        Dictionary<string, object> perms = new Dictionary<string, object>(StringComparer.Ordinal);
        // New permissions go through the same filter as patches, so owner and nav keys never
        // enter; a missing perms object gives empty perms.
        UaMergePatch(perms, WsGet(src, "perms") as Dictionary<string, object>, 0);
        Dictionary<string, object> nu = new Dictionary<string, object>(StringComparer.Ordinal);
        // Added users are never owners.
        nu["username"] = nm; nu["password"] = pw; nu["owner"] = false; nu["perms"] = perms;
        nu["avatar"] = ""; nu["updatedAt"] = (double)now;
        users.Add(nu);
        // A deleted marker for the new name is removed only if the list already exists; none is
        // created.
        if (obj != null) { Dictionary<string, object> gone = WsGet(obj, "deletedUsers") as Dictionary<string, object>; if (gone != null) gone.Remove(nm); }
      } else if (op == "del") {
        Dictionary<string, object> t = UaFind(users, target);
        if (t == null) return Json(404, "{\"ok\":false,\"error\":\"no_user\"}");
        if (UaTrue(WsGet(t, "owner"))) return Json(403, "{\"ok\":false,\"error\":\"owner_locked\"}");
        if (string.Equals(UaName(t), sess.User, StringComparison.OrdinalIgnoreCase)) return Json(403, "{\"ok\":false,\"error\":\"self\"}");
        int owners = 0;
        for (int i = 0; i < users.Count; i++) {
          Dictionary<string, object> u = users[i] as Dictionary<string, object>;
          // Only other owners are counted, excluding the record being deleted.
          if (u != null && !ReferenceEquals(u, t) && UaTrue(WsGet(u, "owner"))) owners++;
        }
        if (owners < 1) return Json(409, "{\"ok\":false,\"error\":\"owner_missing\"}");
        string oldName = UaName(t);
        users.Remove(t);
        if (users.Count == 0) return Json(409, "{\"ok\":false,\"error\":\"owner_missing\"}");
        // Deleting marks the name with the current time so it is not pushed back by another
        // machine.
        if (obj != null) { Dictionary<string, object> gone = WsDict(obj, "deletedUsers"); gone[oldName] = (double)now; }
      } else return Json(400, "{\"ok\":false,\"error\":\"bad_op\"}");
      // Every operation ends with this check: no write happens if the result has no owner.
      int ownersNow = 0;
      for (int i = 0; i < users.Count; i++) {
        Dictionary<string, object> u = users[i] as Dictionary<string, object>;
        if (u != null && UaTrue(WsGet(u, "owner"))) ownersNow++;
      }
      if (ownersNow < 1) return Json(409, "{\"ok\":false,\"error\":\"owner_missing\"}");
      StringBuilder sb = new StringBuilder(raw.Length + 256);
      WsWrite(sb, obj != null ? (object)obj : users);
      byte[] outB = Encoding.UTF8.GetBytes(sb.ToString());
      // Output under 20 bytes counts as a write error and leaves the file untouched.
      if (outB.Length < 20) return Json(500, "{\"ok\":false,\"error\":\"write\"}");
      WriteAtomic(file, outB);
    }
    // Logging happens after the lock is released, and its failures are ignored.
    try { BootLog.Mark("users-admin " + op + " by owner from " + dk.Dev); } catch { }
    return Json(200, "{\"ok\":true}");
  }
  bool AllowDb(HttpReq req) {
    return KeyPaired(req);
  }

  /// <summary>
  /// Takes the last "accessCode" key and returns the trimmed text between the next two quote
  /// characters after its colon; "accessCode": " ab " gives "ab".
  /// </summary>
  static string ParseAccessCode(string raw) {
    if (string.IsNullOrEmpty(raw)) return "";
    string key = "\"accessCode\"";
    int i = raw.LastIndexOf(key, StringComparison.Ordinal); if (i < 0) return "";
    int colon = raw.IndexOf(':', i + key.Length); if (colon < 0) return "";
    int q0 = raw.IndexOf('"', colon + 1); if (q0 < 0) return "";
    int q1 = raw.IndexOf('"', q0 + 1); if (q1 < 0) return "";
    return raw.Substring(q0 + 1, q1 - q0 - 1).Trim();
  }

  void RememberNextIdFrom(byte[] json) {
    if (json == null || json.Length < 20) return;
    // Only the last MainPortWaitMs bytes, or the whole array if shorter, are decoded to find
    // nextId.
    int n = json.Length < MainPortWaitMs ? json.Length : MainPortWaitMs;
    string tail;
    try { tail = Encoding.UTF8.GetString(json, json.Length - n, n); } catch { return; }
    int id = 0;
    // nextId is only raised, never lowered, here.
    if (int.TryParse(ShopTicketSync.JsonBare(tail, "nextId"), out id) && id > _shopNextId) _shopNextId = id;
    NoteMaxProdIdFromShop(json);
    // Example: max product id 57 with _shopNextId 40 raises _shopNextId to 58.
    BumpNextIdPastMax();
  }

  void NoteMaxProdId(int id) {
    // Non-positive ids are ignored; otherwise the next id becomes at least id + 1.
    if (id <= 0) return;
    if (id > _shopMaxProdId) _shopMaxProdId = id;
    if (id + 1 > _shopNextId) _shopNextId = id + 1;
  }

  void BumpNextIdPastMax() {
    int need = _shopMaxProdId + 1;
    if (need > _shopNextId) _shopNextId = need;
  }

  void NoteMaxProdIdFromShop(byte[] json) {
    if (json == null || json.Length < 40) return;
    // The full product walk runs only while the max id is still unknown (zero).
    if (_shopMaxProdId > 0) return;
    int max = 0;
    try {
      ShopTicketSync.ForEachProduct(json, delegate(int start, int end) {
        // end is inclusive, hence the + 1 in the length.
        if (end < start) return;
        string seg = Encoding.UTF8.GetString(json, start, end - start + 1);
        int pid;
        if (int.TryParse(ShopTicketSync.JsonBare(seg, "id"), out pid) && pid > max) max = pid;
      });
    } catch { return; }
    if (max > _shopMaxProdId) _shopMaxProdId = max;
  }

  /// <summary>nextId ท้ายไฟล์ — ไม่กิน byte[] 2–4 MB ต่อคำขอ POST (กัน RAM พีค)</summary>
  static bool ShopTailNextId(string file, out int disk) {
    disk = 0;
    try {
      // The share flags let other writers replace or delete the file while this tail is read.
      using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
        long len = fs.Length;
        if (len < 30 || len > int.MaxValue) return false;
        // Files under 12000 bytes are read whole; larger ones read their last MainPortWaitMs
        // bytes.
        int n = len < 12000 ? (int)len : MainPortWaitMs;
        byte[] tail = new byte[n];
        fs.Seek(len - n, SeekOrigin.Begin);
        int got = 0;
        // Read may return fewer bytes than asked, so it loops until the tail is full; end of
        // stream gives false.
        while (got < n) {
          int r = fs.Read(tail, got, n - got);
          if (r <= 0) return false;
          got += r;
        }
        string t = Encoding.UTF8.GetString(tail, 0, n);
        // An unparsable nextId leaves disk at 0 but still returns true.
        int.TryParse(ShopTicketSync.JsonBare(t, "nextId"), out disk);
        return true;
      }
    } catch { return false; }
  }

  void PersistShopNextIdIfStale() {
    int mem = _shopNextId;
    if (mem < 1) return;
    try {
      lock (_shopWriteLock) {
        string file = ShopFile();
        if (!File.Exists(file)) return;
        int disk;
        // The cheap tail read decides first; the full file is read only if the disk value looks
        // older than memory.
        if (ShopTailNextId(file, out disk) && disk >= mem) return;
        byte[] data = ReadShopBytesShared(file);
        if (data == null || data.Length < 30) return;
        int n = data.Length < MainPortWaitMs ? data.Length : MainPortWaitMs;
        string tail;
        try { tail = Encoding.UTF8.GetString(data, data.Length - n, n); } catch { return; }
        int disk2 = 0;
        int.TryParse(ShopTicketSync.JsonBare(tail, "nextId"), out disk2);
        // Re-checked on the full bytes, so a newer value written in between is not overwritten.
        if (disk2 >= mem) return;
        byte[] next = PutShopNextId(data, mem);
        // Null or the same array from PutShopNextId means nothing changed, so no write.
        if (next == null || ReferenceEquals(next, data)) return;
        WriteAtomic(file, next);
        try {
          // The write time and length of what was just written are recorded with the write.
          DateTime t2 = File.GetLastWriteTimeUtc(file);
          _shopStatTicks = t2.Ticks;
          _shopStatBytes = next.Length;
        } catch { }
        // Span caches are rebuilt from the new bytes; failures there are ignored.
        try { RememberProdSpans(next); } catch { }
        try { NoteSpanFile(file); } catch { }
      }
    } catch { }
  }

  void RememberAccessFrom(byte[] json) {
    if (json == null || json.Length < 20) return;
    // The access code is searched in the last 400000 bytes at most.
    int n = json.Length < 400000 ? json.Length : 400000;
    string tail;
    try { tail = Encoding.UTF8.GetString(json, json.Length - n, n); } catch { return; }
    string code = ParseAccessCode(tail);
    if (code == null) code = "";
    // An empty code is cached as ready too, and its hash updated with it.
    _accessCodeCache = code;
    _accessCodeReady = true;
    _codeHash = Sha1Hex12(code);
  }

  string ReadAccessCode() {
    // After the first successful read the cached value is returned without touching the file.
    if (_accessCodeReady) return _accessCodeCache ?? "";
    try {
      string file = Path.Combine(_dataDir, "shop.json");
      // A missing or empty file caches "" as ready.
      if (!File.Exists(file)) { _accessCodeCache = ""; _accessCodeReady = true; return ""; }
      using (FileStream fs = File.OpenRead(file)) {
        long len = fs.Length;
        int n = (int)Math.Min(len, 400000);
        if (n <= 0) { _accessCodeCache = ""; _accessCodeReady = true; return ""; }
        if (len > n) fs.Seek(len - n, SeekOrigin.Begin);
        byte[] tail = new byte[n];
        // A single Read is used and only the bytes actually returned are decoded.
        int got = fs.Read(tail, 0, n);
        string s = Encoding.UTF8.GetString(tail, 0, got);
        _accessCodeCache = ParseAccessCode(s);
      }
      _accessCodeReady = true;
      _codeHash = Sha1Hex12(_accessCodeCache);
      return _accessCodeCache ?? "";
    } catch { return _accessCodeCache ?? ""; }
  }

  void RememberRecentSales(byte[] data, long ticks, long bytes) {
    if (data == null) return;
    try {
      int openPos = ShopTicketSync.FindSalesArrayOpen(data);
      List<string> list = openPos < 0 ? new List<string>() : ShopTicketSync.RecentSalesList(data, ProdCodeMaxLen);
      lock (_liveLock) {
        // An empty list from disk never wipes a list already held.
        if (list.Count == 0 && _recentSalesList.Count > 0) return;
        Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
        _recentSalesList.Clear();
        // Live sales go in first, then disk sales, deduplicated ordinally, so a sale in both keeps
        // its live position.
        AppendUniqueSalesLocked(_liveSales, seen, ProdCodeMaxLen);
        AppendUniqueSalesLocked(list, seen, ProdCodeMaxLen);
        _recentSalesTicks = ticks;
        _recentSalesBytes = bytes;
        RebuildRecentSalesCacheLocked();
        // The disk flag is set only when a sales array was actually found.
        if (openPos >= 0) _recentSalesFromDisk = true;
      }
    } catch { }
  }
}

} // namespace
