/*
 * Tracks LAN peer devices for the hub: pairing terms, a block list, the one-time four-digit join
 * code and the hashed per-device keys, each persisted as a plain text file under `_dataDir`. A
 * browser first posts the join code to `HandlePeerJoin`, which counts failures per IP and
 * globally, mints a device secret through `IssueDeviceKey` and returns it once. After that,
 * requests authenticate through `KeyRecOf`, which hashes the presented key and looks it up in the
 * `_dkByHash` cache filled by `LoadDeviceKeys`. Admin reject and kick revoke those keys and clear
 * pairing rows. `_peerLock` guards peer lists, `_joinLock` guards join state, `_dkLock` guards the
 * key cache and `_mkLock` guards the master-key fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;


namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Loads the tab-separated device-to-term file into `_peerTerms` at most once per process;
        /// the caller is expected to hold the lock that guards `_peerTerms`.
        /// </summary>
        void EnsurePeerTermsLocked()
        {
            if (_peerTermsLoaded) return;
            // The flag is set before reading, so a missing or unreadable file is not retried on
            // later calls; entries added in memory are then the only source until the next save.
            _peerTermsLoaded = true;
            try
            {
                string f = PeerTermFile();
                if (!File.Exists(f)) return;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    string t = line == null ? "" : line.Trim();
                    if (t.Length == 0) continue;
                    // Each line is "device<TAB>term". Lines without a tab, or with an empty device
                    // or an empty normalized term, are skipped. A repeated device keeps its last
                    // line.
                    string[] parts = t.Split('\t');
                    if (parts.Length < 2) continue;
                    string dev = parts[0].Trim();
                    string term = NormalizeTerm(parts[1]);
                    if (dev.Length > 0 && term.Length > 0) _peerTerms[dev] = term;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the recorded term for a device, or "" for a blank id or an unknown device that
        /// does not match the legacy id shape.
        /// </summary>
        string PeerTermLocked(string device)
        {
            string d = device == null ? "" : device.Trim();
            if (d.Length == 0) return "";
            EnsurePeerTermsLocked();
            string t;
            if (_peerTerms.TryGetValue(d, out t)) return t;
            // 옛 페어링: 기록 없지만 기기카드 있으면 브라우저 term 으로 보정
            if (IsTermDeviceId(d)) return "term";
            return "";
        }

        /// <summary>
        /// Accepts exactly 16 lowercase hex characters. For example, "0a1b2c3d4e5f6789" passes,
        /// while an uppercase letter or a 15-character string fails.
        /// </summary>
        static bool IsTermDeviceId(string d)
        {
            if (d == null || d.Length != 16) return false;
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Snapshots `_peerTerms` under `_peerLock` and writes it outside the lock, so file I/O
        /// never blocks other peer operations.
        /// </summary>
        void SavePeerTerms()
        {
            try
            {
                Directory.CreateDirectory(_dataDir);
                List<string> lines = new List<string>();
                lock (_peerLock)
                {
                    foreach (KeyValuePair<string, string> kv in _peerTerms)
                        lines.Add(kv.Key + "\t" + kv.Value);
                }
                // An empty map writes nothing, which leaves any existing file on disk untouched.
                if (lines.Count == 0) return;
                File.WriteAllLines(PeerTermFile(), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Removes scanned and pending rows that match either the device id (column 2) or the IP
        /// (column 0). It walks backward so `RemoveAt` does not shift rows that are still
        /// unvisited. Callers hold `_peerLock`, and both arguments must be non-null.
        /// </summary>
        void RemovePeerRows(string device, string ip)
        {
            for (int i = _peers.Count - 1; i >= 0; i--)
            {
                bool hit = (device.Length > 0 && _peers[i][2] == device)
                    || (ip.Length > 0 && _peers[i][0] == ip);
                if (hit) _peers.RemoveAt(i);
            }
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                bool hit = (device.Length > 0 && _pending[i][2] == device)
                    || (ip.Length > 0 && _pending[i][0] == ip);
                if (hit) _pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Rebuilds `_blocked` from the file and drops blank and duplicate lines. If the file is
        /// missing or unreadable, the list stays empty.
        /// </summary>
        void LoadBlocked()
        {
            lock (_peerLock)
            {
                _blocked.Clear();
                try
                {
                    string f = BlockedFile();
                    if (!File.Exists(f)) return;
                    string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string t = lines[i] == null ? "" : lines[i].Trim();
                        if (t.Length > 0 && _blocked.IndexOf(t) < 0) _blocked.Add(t);
                    }
                }
                catch { }
            }
        }

        void SaveBlocked()
        {
            try
            {
                Directory.CreateDirectory(_dataDir);
                string[] snap;
                // Copies the list under the lock so the write works from a stable snapshot.
                lock (_peerLock) snap = _blocked.ToArray();
                File.WriteAllLines(BlockedFile(), snap, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Entries in `_blocked` are either bare device ids or "ip:"-prefixed addresses. A request
        /// is blocked if either its device id or its remote IP is listed.
        /// </summary>
        bool IsBlocked(HttpReq req, string device)
        {
            string d = device == null ? "" : device.Trim();
            string ip = "";
            if (req != null && req.RemoteIp != null) ip = req.RemoteIp.ToString();
            lock (_peerLock)
            {
                if (d.Length > 0 && _blocked.IndexOf(d) >= 0) return true;
                if (ip.Length > 0 && _blocked.IndexOf("ip:" + ip) >= 0) return true;
            }
            return false;
        }

        string BlockedJson()
        {
            StringBuilder sb = new StringBuilder("[");
            lock (_peerLock)
            {
                for (int i = 0; i < _blocked.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(JsonQuote(_blocked[i]));
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Handles the admin approve, reject, kick and allow actions for one target. The target
        /// `who` is the device id, or "ip:&lt;addr&gt;" when only an IP is given, which matches how
        /// `IsBlocked` stores entries.
        /// </summary>
        HttpRes HandlePeerAdmin(string path, byte[] body)
        {
            string sb = BodyText(body);
            string dev = PrinterBridge.JsonStr(sb, "deviceId").Trim();
            string ip = PrinterBridge.JsonStr(sb, "ip").Trim();
            string who = dev.Length > 0 ? dev : (ip.Length > 0 ? "ip:" + ip : "");
            // Approval alone never issues a key; only the join code path in `HandlePeerJoin` can
            // create one.
            if (path == "/api/peer/approve")    // 승인으로는 키를 못 굽는다 — 코드만
                return Json(200, "{\"ok\":false,\"error\":\"use_join_code\"}");
            if (path == "/api/peer/reject")     // 대기만이 아니라 스캔 목록·페어링을 모두 푼다
            {
                // Keys are revoked before the lists are changed, so the device's existing key
                // stops authenticating even if it is not on any list.
                RevokeDeviceKeys(dev, ip);      // 차단·대기 목록만 비워선 보안이 안 된다
                lock (_peerLock)
                {
                    if (who.Length > 0 && _blocked.IndexOf(who) < 0) _blocked.Add(who);
                    _paired.Remove(dev);
                    if (ip.Length > 0) _paired.Remove("ip:" + ip);
                    ForgetMemoryLocked(dev, ip);
                    RemovePeerRows(dev, ip);
                }
                // The files are written after `_peerLock` is released. Reject also persists the
                // block list, while kick leaves the device free to join again with a code.
                SavePaired(); SavePending(); SaveBlocked(); SaveMemory();
                return Json(200, "{\"ok\":true,\"rejected\":true}");
            }
            if (path == "/api/peer/kick")
            {
                RevokeDeviceKeys(dev, ip);
                lock (_peerLock)
                {
                    _paired.Remove(dev);
                    if (ip.Length > 0) _paired.Remove("ip:" + ip);
                    ForgetMemoryLocked(dev, ip);
                    RemovePeerRows(dev, ip);
                }
                SavePaired(); SavePending(); SaveMemory();
                return Json(200, "{\"ok\":true,\"kicked\":true}");
            }
            if (path == "/api/peer/allow")
            {
                lock (_peerLock)
                {
                    // Removes the device id, the IP form and the combined form, so an entry added
                    // by reject under either identifier is cleared.
                    if (dev.Length > 0) _blocked.Remove(dev);
                    if (ip.Length > 0) _blocked.Remove("ip:" + ip);
                    if (who.Length > 0) _blocked.Remove(who);
                }
                SaveBlocked();
                return Json(200, "{\"ok\":true}");
            }
            return Json(404, "{\"ok\":false}");
        }

        // ---- 조인 코드: 허브가 띄우는 4자리. 브라우저가 입력해 서버 발급(§평문 경로 분리·재사용 금지) ----
        static long JoinNowMs() { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; }
        /// <summary>
        /// Stores only the current code, so it survives restarts until it is rotated.
        /// </summary>
        string JoinCodeFile() { return Path.Combine(_dataDir, "join-code.txt"); }
        static bool JoinCodeOk(string c)
        {
            if (c == null || c.Length != 4) return false;
            for (int i = 0; i < 4; i++) if (c[i] < '0' || c[i] > '9') return false;
            // Limiting the first digit to non-zero matches the 1000–9999 range that
            // `RotateJoinCodeLocked` produces.
            return c[0] != '0'; // 1000~9999 (0123 같은 선행 0 코드는 칸막이에서 헷갈림)
        }
        string EnsureJoinCode()
        {
            lock (_joinLock)
            {
                // Resolution order is the in-memory code, then a valid code from the file, then a
                // freshly generated one.
                if (_joinCode != null && _joinCode.Length == 4) return _joinCode;
                try
                {
                    string f = JoinCodeFile();
                    if (File.Exists(f))
                    {
                        string c = File.ReadAllText(f, Encoding.UTF8).Trim();
                        if (JoinCodeOk(c)) { _joinCode = c; return _joinCode; }
                    }
                }
                catch { }
                RotateJoinCodeLocked();
                return _joinCode;
            }
        }
        // ``_joinLock`` 을 쥔 상태에서만 부릅니다(마지막 코드는 건너뛴다).
        void RotateJoinCodeLocked()
        {
            // Draws 32 random bits and maps them into 1000–9999. For example, v = 12345 gives
            // 12345 % 9000 = 3345, so the code is "4345".
            byte[] b = new byte[4];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            uint v = BitConverter.ToUInt32(b, 0);
            string code = (1000 + (int)(v % 9000)).ToString();
            // If the new code equals the current one, a second value is taken from the high part
            // of v. For v = 12345 with current "4345", 12345 / 9000 = 1, plus 1 is 2, so the code
            // becomes "1002".
            if (code == _joinCode) code = (1000 + (int)((v / 9000 + 1) % 9000)).ToString();
            _joinCode = code;
            try
            {
                Directory.CreateDirectory(_dataDir);
                // The memory copy is updated first, so a failed write still leaves a usable code
                // for this run.
                WriteAtomic(JoinCodeFile(), Encoding.UTF8.GetBytes(code));
            }
            catch { }
        }
        /// <summary>
        /// A manual rotation also clears the global lockout and the global failure window. Per-IP
        /// counters in `_joinTries` are left as they are.
        /// </summary>
        HttpRes HandleJoinRotate()
        {
            string code;
            lock (_joinLock)
            {
                RotateJoinCodeLocked();
                _joinGlobalLockUntilMs = 0;
                _joinGlobalFails.Clear();
                code = _joinCode;
            }
            return Json(200, "{\"ok\":true,\"joinCode\":" + JsonQuote(code) + "}");
        }
        /// <summary>
        /// Drops an IP record once its lock has expired and its last attempt is more than 30
        /// minutes old. It then trims global failures older than 10 minutes from the front, which
        /// works because `HandlePeerJoin` appends timestamps in arrival order.
        /// </summary>
        void PruneJoinTriesLocked(long now)
        {
            List<string> dead = new List<string>();
            foreach (KeyValuePair<string, JoinTry> kv in _joinTries)
                if (kv.Value.LockUntilMs < now && now - kv.Value.LastMs > 1800000) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) _joinTries.Remove(dead[i]);
            while (_joinGlobalFails.Count > 0 && now - _joinGlobalFails[0] > 600000)
                _joinGlobalFails.RemoveAt(0);
        }
        // 현재 시도·차단 요약 — 허브 창/트레이가 띄운다.
        string JoinTriesJson()
        {
            // The output starts with a comma and has no outer braces, so it appends `joinTries`,
            // `joinLockedSec` and `joinFails10m` fields inside an enclosing JSON object. Only
            // records with at least one failure are listed.
            StringBuilder sb = new StringBuilder();
            long now = JoinNowMs();
            lock (_joinLock)
            {
                PruneJoinTriesLocked(now);
                sb.Append(",\"joinTries\":[");
                int n = 0;
                foreach (JoinTry t in _joinTries.Values)
                {
                    if (t.Fails <= 0) continue;
                    if (n++ > 0) sb.Append(',');
                    // Rounds the remaining lock time up to whole seconds. For example, 1001 ms
                    // left reports 2 and 1000 ms reports 1, so a lock still in force never shows
                    // 0.
                    long lockedSec = t.LockUntilMs > now ? (t.LockUntilMs - now + 999) / 1000 : 0;
                    DateTime at = new DateTime(t.LastMs * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
                    sb.Append("{\"ip\":").Append(JsonQuote(t.Ip)).Append(",\"deviceId\":").Append(JsonQuote(t.Dev))
                      .Append(",\"kind\":").Append(JsonQuote(t.Kind)).Append(",\"fails\":").Append(t.Fails)
                      .Append(",\"at\":").Append(JsonQuote(at.ToString("o"))).Append(",\"lockedSec\":").Append(lockedSec).Append('}');
                }
                sb.Append(']');
                long gLock = _joinGlobalLockUntilMs > now ? (_joinGlobalLockUntilMs - now + 999) / 1000 : 0;
                sb.Append(",\"joinLockedSec\":").Append(gLock);
                sb.Append(",\"joinFails10m\":").Append(_joinGlobalFails.Count);
            }
            return sb.ToString();
        }

        // 원샷 조인(§보안 모델) — 빈 키의 첫 요청. 조인 코드가 일치하면 허브가 키를 굽고,
        // 응답으로만 1회 평문을 내려보낸다. 코드·토큰은 어떤 GET 에도 적히지 않는다. 동일 IP 5회 실패 잠금.
        HttpRes HandlePeerJoin(HttpReq req)
        {
            // Requests are rejected, in order, when they have no remote address, come from outside
            // loopback or LAN, reach a slave hub, or carry a blank or too-long device id. Body
            // fields fall back to request header values when absent.
            if (req == null || req.RemoteIp == null) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            if (!IsLoopbackIp(req.RemoteIp) && !IsLanIp(req.RemoteIp))
                return Json(403, "{\"ok\":false,\"error\":\"lan_only\"}");
            if (HubKind() == "slave")                       // 슬레이브는 키 저장소가 없다
                return Json(403, "{\"ok\":false,\"error\":\"not_master\"}");
            string b = BodyText(req.Body);
            string code = PrinterBridge.JsonStr(b, "code").Trim();
            string dev = PrinterBridge.JsonStr(b, "deviceId").Trim();
            if (dev.Length == 0 && req.DeviceId != null) dev = req.DeviceId.Trim();
            string kind = PrinterBridge.JsonStr(b, "kind").Trim();
            if (kind.Length == 0 && req.DeviceKind != null) kind = req.DeviceKind.Trim();
            // Any kind other than "phone" after normalization, including an empty one, is treated
            // as "pc".
            kind = NormalizeKind(kind); if (kind != "phone") kind = "pc";
            string term = PrinterBridge.JsonStr(b, "term").Trim();
            if (term.Length == 0 && req.DeviceTerm != null) term = req.DeviceTerm.Trim();
            // 푸시 토큰은 pc 종류이고 형식이 맞을 때만 받는다
            string pushTok = PrinterBridge.JsonStr(b, "pushTok").Trim();
            // A push token is kept only if it has `DevKeyPrefix`, is at most 200 characters long
            // and belongs to a pc. Otherwise it is dropped silently, and the join still proceeds.
            if (!pushTok.StartsWith(DevKeyPrefix, StringComparison.Ordinal)
                || pushTok.Length > 200 || kind != "pc") pushTok = "";
            string ip = req.RemoteIp.ToString();
            if (dev.Length == 0 || dev.Length > StkExtraDays)
                return Json(400, "{\"ok\":false,\"error\":\"empty\"}");

            DevKey existing = KeyRecOf(req);                 // 재페어링 — 이미 키 보유
            // A caller that already presents a valid key for the same device gets an "already"
            // success without a code check or a new key. Only its term is refreshed.
            if (existing != null && existing.Dev == dev)
            {
                NotePeerTerm(req, "/api/peer/join", dev, kind, term);
                return Json(200, "{\"ok\":true,\"approved\":true,\"already\":true,\"hostId\":" + JsonQuote(_deviceId ?? "") + "}");
            }

            // Makes sure `_joinCode` is populated before the comparison; otherwise the code could
            // be null and no attempt would match.
            EnsureJoinCode();
            long now = JoinNowMs();
            bool locked = false; bool ok = false;
            int left = 0; long lockedSec = 0; string scope = "";
            lock (_joinLock)
            {
                PruneJoinTriesLocked(now);
                JoinTry t;
                if (!_joinTries.TryGetValue(ip, out t)) { t = new JoinTry(); t.Ip = ip; _joinTries[ip] = t; }
                // Every attempt, locked ones included, refreshes `LastMs`. Repeated tries during a
                // lock therefore also postpone the 30-minute pruning of that IP's record.
                t.Dev = dev; t.Kind = (term.Length > 0 ? term : kind); t.LastMs = now;
                // Either an active per-IP lock or the global lock rejects the attempt before the
                // code is compared. Locked attempts do not add to any failure count.
                locked = t.LockUntilMs > now || _joinGlobalLockUntilMs > now;
                ok = !locked && code.Length == 4 && FixedTimeEq(code, _joinCode);
                if (!locked && !ok)
                {
                    t.Fails++;
                    // A fifth wrong code from one IP locks that IP for 10 minutes. Twenty failures
                    // within the 10-minute global window lock everyone for 2 minutes and replace
                    // the code, so further guessing targets a new value.
                    if (t.Fails >= 5) t.LockUntilMs = now + 600000;
                    _joinGlobalFails.Add(now);
                    if (_joinGlobalFails.Count >= 20)
                    {
                        _joinGlobalLockUntilMs = now + 120000;
                        _joinGlobalFails.Clear();
                        RotateJoinCodeLocked();
                    }
                }
                // A correct code wipes that IP's failure history.
                if (ok) _joinTries.Remove(ip);
                if (!ok)
                {
                    // `left` reports the remaining tries before the IP lock; for example, 3
                    // failures gives 5 - 3 = 2. `scope` names whichever lock ends later,
                    // preferring "ip" on a tie, and `lockedSec` is that lock's remaining time
                    // rounded up.
                    left = t.LockUntilMs > now ? 0 : Math.Max(0, 5 - t.Fails);
                    long ipLock = t.LockUntilMs > now ? (t.LockUntilMs - now + 999) / 1000 : 0;
                    long glLock = _joinGlobalLockUntilMs > now ? (_joinGlobalLockUntilMs - now + 999) / 1000 : 0;
                    if (ipLock > 0 || glLock > 0)
                    {
                        scope = ipLock >= glLock ? "ip" : "all";
                        lockedSec = Math.Max(ipLock, glLock);
                    }
                }
            }
            string extraFail = ",\"left\":" + left.ToString(CultureInfo.InvariantCulture)
                + ",\"scope\":" + JsonQuote(scope) + ",\"lockedSec\":" + lockedSec.ToString(CultureInfo.InvariantCulture);
            if (locked)
            {
                try { BootLog.Mark("peer join locked " + ip + " " + dev); } catch { }
                return Json(403, "{\"ok\":false,\"error\":\"busy\"" + extraFail + "}");
            }
            if (!ok)
            {
                try { BootLog.Mark("peer join bad code " + ip + " " + dev); } catch { }
                return Json(403, "{\"ok\":false,\"error\":\"bad_code\"" + extraFail + "}");
            }

            // The plaintext secret exists only in this response; only its hash is kept by
            // `IssueDeviceKey`. A successful join also lifts any block on the device or its IP.
            string secret = IssueDeviceKey(dev, kind, NormalizeTerm(term), ip, pushTok);
            lock (_peerLock)
            {
                _blocked.Remove(dev); _blocked.Remove("ip:" + ip);   // 승인됐으니 차단 해제
                UpsertMemoryLocked(dev, kind, ip);
                RemovePeerRows(dev, ip);                             // 대기→승인, 스캔 목록 정리
            }
            SavePending(); SaveBlocked(); SaveMemory();
            // The code is replaced right after a successful use, so each displayed code admits at
            // most the joins that complete before this rotation.
            lock (_joinLock) RotateJoinCodeLocked();             // 1회성 — 쓴 코드는 폐기
            RememberPeer(req, "", dev, kind);
            NotePeerTerm(req, "/api/peer/join", dev, kind, term);
            HttpRes rk = Json(200, "{\"ok\":true,\"approved\":true,\"key\":" + JsonQuote(secret)
                + ",\"hostId\":" + JsonQuote(_deviceId ?? "") + "}");
            // `NoStore` marks the response that carries the secret as not cacheable.
            rk.NoStore = true;
            return rk;
        }
        // ---- 기기 키(페어링 후 모든 LAN 요청이 인증) ----
        string DevKeyFile() { return Path.Combine(_dataDir, "device-keys.txt"); }
        string MasterKeyFile() { return Path.Combine(_dataDir, "master-key.txt"); }
        static string NewDeviceSecret()
        {
            // Random bytes are encoded as base64url without padding and prefixed with
            // `DevKeyPrefix`; the result is the only form of the key ever handed out.
            byte[] b = new byte[AiqTokMax];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            string s = Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return DevKeyPrefix + s;
        }
        static string Sha256Hex(string s)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
            StringBuilder sb = new StringBuilder(64);
            // Produces 64 lowercase hex characters, which is the hash length `LoadDeviceKeys`
            // requires in column 0.
            for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
        static bool FixedTimeEq(string a, string b)
        {
            if (a == null || b == null) return false;
            // Folds the length difference and every character difference over the shorter length
            // into `diff`. The result is true only when both strings have the same length and the
            // same characters, and the loop does not stop at the first mismatch.
            int diff = a.Length ^ b.Length;
            for (int i = Math.Min(a.Length, b.Length), j = 0; j < i; j++) diff |= a[j] ^ b[j];
            return diff == 0;
        }
        static string CleanCell(string s)
        {
            s = s ?? "";
            // Tabs and line breaks are replaced so that no value can add a column or a row to the
            // key file.
            return s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }
        // 부팅 중이거나 로드 실패면 잠깐 true 경로 금지 — host_starting + 짧은 재시도.
        bool DeviceKeysReady()
        {
            // Once keys have loaded, readiness is returned without locking. Before that, load
            // attempts are spaced at least 500 ms apart.
            if (_dkReady) return true;                 // true 는 캐시 — 락 없음
            long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            lock (_dkLock)
            {
                if (_dkReady) return true;
                if (now < _dkRetryAtMs) return false;  // 최근 실패 — 대기중 응답
                // The next retry time is set before loading, and the load runs outside the lock.
                // Concurrent callers during that window get false and can answer with
                // `HostStartingRes`.
                _dkRetryAtMs = now + 500;
            }
            try { LoadDeviceKeys(); } catch { }
            return _dkReady;
        }
        bool ReloadDeviceKeysThrottled()
        {
            long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            lock (_dkLock)
            {
                // Allows at most one reload per 3 seconds. It returns false when throttled or when
                // the load throws.
                if (now - _dkReloadAtMs < 3000) return false;
                _dkReloadAtMs = now;
            }
            try { LoadDeviceKeys(); } catch { return false; }
            return true;
        }
        static HttpRes HostStartingRes()
        {
            // A 503 response with a retry flag and no caching, which tells clients the key store
            // is not ready yet.
            HttpRes r = Json(503, "{\"ok\":false,\"error\":\"host_starting\",\"retry\":true}");
            r.NoStore = true;
            return r;
        }

        // 다른 스레드가 동시 저장·초기화 중에도 읽기 — 공유 read 로 연다.
        static string[] ReadLinesShared(string file)
        {
            // Opens the file with read/write/delete sharing so a concurrent writer does not block
            // the read. A missing file or directory yields an empty array.
            Exception last = null;
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    using (
                        FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true))
                    {
                        List<string> lines = new List<string>();
                        string line;
                        while ((line = sr.ReadLine()) != null) lines.Add(line);
                        return lines.ToArray();
                    }
                }
                catch (FileNotFoundException) { return new string[0]; }
                catch (DirectoryNotFoundException) { return new string[0]; }
                catch (Exception ex)
                {
                    last = ex;
                    // Up to 20 tries 25 ms apart gives roughly half a second for a transient
                    // sharing conflict to clear. After that, the last error is rethrown.
                    try { Thread.Sleep(25); } catch { }
                }
            }
            throw last ?? new IOException("read " + file);
        }

        void LoadDeviceKeys()
        {
            var map = new Dictionary<string, DevKey>(StringComparer.Ordinal);
            bool ioOk = true;
            try
            {
                string file = DevKeyFile();
                if (File.Exists(file))
                {
                    foreach (string line in ReadLinesShared(file))
                    {
                        string t = line == null ? "" : line.Trim();
                        if (t.Length == 0) continue;
                        string[] p = t.Split('\t');
                        // Rows need a 64-character hash and a device id. Later columns are
                        // optional and default to "", so shorter rows still load.
                        if (p.Length < 2 || p[0].Length != 64) continue;
                        DevKey k = new DevKey();
                        k.Hash = p[0]; k.Dev = p[1];
                        k.Kind = p.Length > 2 ? p[2] : ""; k.Term = p.Length > 3 ? p[3] : "";
                        k.Ip = p.Length > 4 ? p[4] : ""; k.Created = p.Length > 5 ? p[5] : "";
                        k.PushTok = p.Length > 6 ? p[6] : "";
                        map[k.Hash] = k;
                    }
                }
            }
            catch { ioOk = false; }
            // 성공한 스냅샷만 교체. 실패 시 빈 map 금지 — 저장 덮어쓰기 사고 방지.
            if (ioOk)
            {
                lock (_dkLock)
                {
                    // Merges with the live cache. Records present in both keep their in-memory
                    // `SeenTicks` and any non-empty `Ip`, and records only in memory are carried
                    // over, so a reload never drops a key the cache already holds.
                    foreach (KeyValuePair<string, DevKey> kv in _dkByHash)
                    {
                        DevKey nk;
                        if (map.TryGetValue(kv.Key, out nk))
                        {
                            nk.SeenTicks = kv.Value.SeenTicks;
                            if (kv.Value.Ip.Length > 0) nk.Ip = kv.Value.Ip;
                        }
                        else map[kv.Key] = kv.Value;
                    }
                    _dkByHash.Clear();
                    foreach (KeyValuePair<string, DevKey> kv in map) _dkByHash[kv.Key] = kv.Value;
                    // Readiness becomes true only after a successful read. A failed read leaves
                    // both the cache and the flag unchanged.
                    _dkReady = true;
                }
            }
            else
            {
                try { BootLog.Mark("device-keys read failed, answering host_starting"); } catch { }
            }
            lock (_mkLock)
            {
                try
                {
                    string mk = MasterKeyFile();
                    if (File.Exists(mk))
                    {
                        string[] mkl = ReadLinesShared(mk);
                        // Only the first line of the master-key file is used, split by tabs into
                        // host, master, key and push fields. Missing fields become "".
                        string[] mkp = (mkl.Length > 0 ? mkl[0] : "").Trim().Split('\t');
                        _mkHost = mkp.Length > 0 ? mkp[0].Trim() : "";
                        _mkMaster = mkp.Length > 1 ? mkp[1].Trim() : "";
                        _mkKey = mkp.Length > 2 ? mkp[2].Trim() : "";
                        _mkPush = mkp.Length > 3 ? mkp[3].Trim() : "";
                    }
                }
                catch { }
            }
        }

        void SaveDeviceKeys()
        {
            // Skipping the save until keys have loaded keeps an empty startup cache from
            // overwriting the stored keys.
            if (!_dkReady) return;   // 캐시가 비었으면 파일을 덮지 않는다
            try
            {
                StringBuilder sb = new StringBuilder();
                lock (_dkLock)
                {
                    foreach (DevKey k in _dkByHash.Values)
                    {
                        sb.Append(k.Hash).Append('\t').Append(CleanCell(k.Dev)).Append('\t')
                          .Append(CleanCell(k.Kind)).Append('\t').Append(CleanCell(k.Term)).Append('\t')
                          .Append(CleanCell(k.Ip)).Append('\t').Append(CleanCell(k.Created)).Append('\t')
                          .Append(CleanCell(k.PushTok)).Append("\r\n");
                    }
                }
                Directory.CreateDirectory(_dataDir);
                // An empty key set is written as one blank line, which `LoadDeviceKeys` skips, so
                // an empty store reloads as empty.
                if (sb.Length == 0) sb.Append("\r\n");
                WriteAtomic(DevKeyFile(), Encoding.UTF8.GetBytes(sb.ToString()));
            }
            catch { }
        }

        /// <summary>
        /// Resolves the caller's key record once per request and caches it on the request,
        /// including a null result. The key comes from the auth header and falls back to the "k"
        /// query value.
        /// </summary>
        DevKey KeyRecOf(HttpReq req)
        {
            if (req == null) return null;
            // credential 추출·IP 인식은 요청당 1회만(peers 목록처럼 다수 폴링이 붙는 경로의 핫패스).
            if (req.KeyDone) return req.KeyRec;
            req.KeyDone = true;
            string k = req.AuthCode != null ? req.AuthCode.Trim() : "";
            // 헤더에 키가 없으면 `k` 쿼리를 받는다.
            if (k.Length == 0) k = (QueryVal(req.Path, "k") ?? "").Trim();
            DevKey rec = KeyRecOfRaw(k);
            if (rec != null)
            {
                rec.SeenTicks = DateTime.UtcNow.Ticks;
                // Loopback and relayed requests do not overwrite the recorded IP, so the stored
                // address stays the device's own LAN address.
                if (req.RemoteIp != null && !IsLoopbackIp(req.RemoteIp) && !req.Relay)
                    rec.Ip = req.RemoteIp.ToString();          // 유지보수 테이블 표시용 IP 갱신
            }
            req.KeyRec = rec;
            return rec;
        }
        DevKey KeyRecOfRaw(string key)
        {
            // Keys shorter than 20 or longer than 200 characters are rejected before hashing.
            if (string.IsNullOrEmpty(key) || key.Length < 20 || key.Length > 200) return null;
            string h = Sha256Hex(key);
            lock (_dkLock)
            {
                DevKey rec;
                if (!_dkByHash.TryGetValue(h, out rec)) return null;
                // The lookup is by hash of the presented key, and the stored hash is then
                // confirmed with the fixed-time compare before the record is returned.
                if (!FixedTimeEq(rec.Hash, h)) return null;
                return rec;
            }
        }
        bool KeyPaired(HttpReq req)
        {
            if (req == null) return false;
            // Loopback callers count as paired without any key; every other caller needs a key
            // that resolves to a record.
            if (IsLoopbackIp(req.RemoteIp)) return true;   // 로컬은 키 없이 통과
            return KeyRecOf(req) != null;
        }
        // 발급 — 같은 디바이스의 기존 키는 교체한다(재페어링에서 키가 쌓이지 않음).
        string IssueDeviceKey(string dev, string kind, string term, string ip, string pushTok)
        {
            // Any previous keys for the same device are removed under the same lock before the new
            // hash is added, so re-pairing leaves exactly one key per device. The file is saved
            // afterward.
            string secret = NewDeviceSecret();
            DevKey k = new DevKey();
            k.Hash = Sha256Hex(secret); k.Dev = dev ?? ""; k.Kind = kind ?? "";
            k.Term = term ?? ""; k.Ip = ip ?? ""; k.Created = DateTime.UtcNow.ToString("o");
            k.PushTok = pushTok ?? ""; k.SeenTicks = DateTime.UtcNow.Ticks;
            lock (_dkLock)
            {
                RemoveDevKeysLocked(k.Dev, "");
                _dkByHash[k.Hash] = k;
            }
            SaveDeviceKeys();
            return secret;
        }
        // `_dkLock` 을 잡은 호출자만.
        int RemoveDevKeysLocked(string dev, string ip)
        {
            // A non-empty device id matches by device only. With no device id, records are matched
            // by IP, and records whose term is "master" are kept. The method returns the number of
            // records removed.
            dev = (dev ?? "").Trim(); ip = (ip ?? "").Trim();
            List<string> dead = new List<string>();
            foreach (KeyValuePair<string, DevKey> kv in _dkByHash)
                if (dev.Length > 0 ? kv.Value.Dev == dev
                    : (ip.Length > 0 && kv.Value.Ip == ip && kv.Value.Term != "master")) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) _dkByHash.Remove(dead[i]);
            return dead.Count;
        }
        int RevokeDeviceKeys(string dev, string ip)
        {
            int n;
            // The file is rewritten only when at least one key was actually removed.
            lock (_dkLock) n = RemoveDevKeysLocked(dev, ip);
            if (n > 0) SaveDeviceKeys();
            return n;
        }
    }
}
