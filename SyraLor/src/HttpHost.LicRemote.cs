/*
 * Keeps this host registered with a cloud licence service and hands out licence codes to paired
 * devices. A GET to LicRemoteJson throttles a cycle and lets only one run at a time. The cycle
 * registers at /reg once a day or when shop, role or version changes, keeps the returned key
 * sealed, and, when due, pulls codes from /pull at a spacing set by how many licence days remain.
 * A POST records a code that has been applied. Each cloud request is signed with HMAC-SHA256 over
 * a prefix, machine id, random nonce and seconds timestamp, and the same key signs remote-assist
 * token requests. Shared cloud state is guarded by _licRemoteLock, and the cached device-code
 * table by _licDevLock.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Milliseconds since the Unix epoch from the UTC clock; drives the cycle throttle, the
        /// pull timing and the one-minute back-off after a bad file read.
        /// </summary>
        static long LicRemoteNowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>GET 按间隔向云端注册、取码后回报待用码；POST 记下已用的码。</summary>
        string LicRemoteJson(string method, string body, bool now)
        {
            // POST path. The body carries "applied", "how" and "exp". Parse errors are swallowed,
            // which leaves code empty, so nothing is recorded but the reply is still ok.
            if (method == "POST")
            {
                var code = "";
                var how = "";
                var exp = "";
                try
                {
                    if (MiniJson.Parse(body ?? "") is Dictionary<string, object> o)
                    {
                        // Normalized so it compares equal to _licRemoteLastCode, which
                        // LicRemoteCycle also normalizes.
                        code = LicenseCrypto.Normalize(MiniJson.Str(o, "applied") ?? "");
                        how = MiniJson.Str(o, "how");
                        exp = MiniJson.Str(o, "exp");
                    }
                }
                catch
                {
                }
                if (code.Length > 0)
                {
                    // 记下已用的码；待回报的正是这个码就清掉。
                    lock (_licRemoteLock)
                    {
                        // Rewrites the record with the same registration day and key and only the
                        // applied code changed. It runs under the lock so a concurrent cycle
                        // cannot interleave its own write.
                        LicRemoteWrite(LicRemoteRead("regDay"), LicRemoteRead("regKey"), code);
                        // Clearing the pending code stops LicRemoteReply from handing back a code
                        // that has already been used.
                        if (_licRemoteLastCode == code)
                        {
                            _licRemoteLastCode = "";
                        }
                    }
                    // The directory entry is updated only when the caller said how the code was
                    // applied.
                    if (how.Length > 0) LicDirApplied(code, how, exp);
                }
                return "{\"ok\":true}";
            }
            var t = LicRemoteNowMs();
            // now shortens the minimum spacing between cycles from 120 s to 20 s. For example,
            // with now=false a GET 90 000 ms after the last contact skips the cycle and returns
            // only the cached reply.
            var gap = now ? 20000L : 120000L;
            // Only one cycle runs at a time. A caller that finds the flag already set returns the
            // current reply at once instead of waiting.
            if (Interlocked.CompareExchange(ref _licRemoteBusy, 1, 0) != 0)
            {
                return LicRemoteReply();
            }
            try
            {
                if (t - _licRemoteAt >= gap)
                {
                    // A pull is forced by now or runs when the plan gap has passed. _licRemoteAt
                    // advances only when the cycle really contacted the cloud, so a cycle that did
                    // nothing is retried on the next GET.
                    if (LicRemoteCycle(now || LicRemotePullDue(t)))
                    {
                        _licRemoteAt = t;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Cleared in finally so an exception in the cycle cannot leave the busy flag stuck
                // at 1.
                Interlocked.Exchange(ref _licRemoteBusy, 0);
            }
            return LicRemoteReply();
        }

        /// <summary>
        /// Builds the GET reply from a snapshot, taken under the lock, of the pending code and
        /// key-pending flag, plus the directory's pending codes.
        /// </summary>
        string LicRemoteReply()
        {
            string code;
            bool keyPending;
            lock (_licRemoteLock)
            {
                code = _licRemoteLastCode;
                keyPending = _licRemoteKeyPending;
            }
            // 反射保护：回报的 code 若就是本地已生效的 code，则不再回报（避免旧码遗留导致反射）。
            if (code.Length > 0 && code == LicRemoteRead("applied"))
            {
                code = "";
            }
            // The JSON is built by hand: the code is escaped by JsonQuote, and LicDirPendingJson
            // is inserted as a raw JSON value.
            return "{\"ok\":true,\"code\":" + JsonQuote(code)
                + ",\"keyPending\":" + (keyPending ? "true" : "false")
                + ",\"codes\":" + LicDirPendingJson() + "}";
        }

        /// <summary>
        /// 16 random bytes become 32 lowercase hex characters. Each request gets a fresh nonce, and
        /// the same nonce is used to verify any signed server time in its reply.
        /// </summary>
        static string LicRemoteNonce()
        {
            var b = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) { rng.GetBytes(b); }
            var sb = new StringBuilder(32);
            for (var i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>HMAC-SHA256，hex 小写。</summary>
        static string LicRemoteSign(string keyHex, string msg)
        {
            try
            {
                // The key must be even-length hex of at least 32 characters (16 bytes). A shorter
                // or odd key, or a non-hex pair that makes byte.Parse throw, yields "", meaning no
                // signature.
                if (string.IsNullOrEmpty(keyHex) || keyHex.Length < 32 || keyHex.Length % 2 != 0) return "";
                var key = new byte[keyHex.Length / 2];
                for (var i = 0; i < key.Length; i++)
                    key[i] = byte.Parse(keyHex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture);
                using (var h = new HMACSHA256(key))
                {
                    var mac = h.ComputeHash(Encoding.UTF8.GetBytes(msg));
                    var sb = new StringBuilder(mac.Length * 2);
                    for (var i = 0; i < mac.Length; i++) sb.Append(mac[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns null for empty input, a parse failure or a top-level value that is not an
        /// object, so callers need only one null test.
        /// </summary>
        static Dictionary<string, object> LicRemoteParse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return MiniJson.Parse(json) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only when the key holds a real boolean true. A missing key, a null object or the
        /// string "true" all give false.
        /// </summary>
        static bool LicRemoteBool(Dictionary<string, object> o, string k)
        {
            var v = o == null ? null : MiniJson.Get(o, k);
            return v is bool && (bool)v;
        }

        /// <summary>云端回包里带签名的时间；验签通过后用来校时钟。</summary>
        static void LicRemoteServerTime(Dictionary<string, object> o, string machine, string nonce)
        {
            try
            {
                // Expected shape is "time": {"t": ms, "sig": hex}. The time is applied only when t
                // is positive and the signature verifies against this machine and this request's
                // nonce. ApplyServer receives the milliseconds multiplied by 1000.
                var t = o == null ? null : MiniJson.Get(o, "time") as Dictionary<string, object>;
                if (t == null) return;
                var nowMs = MiniJson.Long(t, "t");
                var sig = MiniJson.Str(t, "sig") ?? "";
                if (nowMs <= 0 || !LicenseCrypto.VerifyServerTime(machine, nonce, nowMs, sig)) return;
                LicClock.ApplyServer(nowMs * 1000L);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Whole seconds since the epoch; this is the ts value placed in and signed into every
        /// request.
        /// </summary>
        static long LicRemoteTs()
        {
            return LicRemoteNowMs() / 1000;
        }

        /// <summary>每天或店名/角色/版本变了就向 /reg 注册一次；pull 为 true 时再向 /pull 取码。
        /// 返回这一轮是否问过云端。</summary>
        bool LicRemoteCycle(bool pull)
        {
            var machine = WsLicMachine();
            // The machine id must be exactly 8 characters. Otherwise the cycle returns false
            // without contacting the cloud, and the caller does not advance _licRemoteAt.
            if (machine == null || machine.Length != 8) return false;
            var asked = false;
            // Uses the local date, so a fresh registration follows the first cycle after local
            // midnight.
            var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var shop = "";
            try
            {
                shop = ReadOfficeShopName() ?? "";
            }
            catch
            {
            }
            var role = DeviceRole();
            var version = "3.9.558.73";
            // Shop, role and version joined with '|'. Any change, such as renaming the shop, makes
            // it differ from the stored regKey and forces re-registration.
            var regKey = shop + "|" + role + "|" + version;
            var regDay = LicRemoteRead("regDay");
            var oldKey = LicRemoteRead("regKey");
            var key = LicClock.SealGet("pullkey");
            // Registration also runs when no sealed key exists, because pulls cannot be signed
            // without one.
            if (regDay != today || oldKey != regKey || key.Length == 0)
            {
                asked = true;
                var rNonce = LicRemoteNonce();
                var rTs = LicRemoteTs();
                // Before the first successful registration the key is empty, so this signature is
                // empty.
                var rSig = LicRemoteSign(key, "reg|" + machine + "|" + rNonce + "|" + rTs.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var reg = LicRemoteParse(LicenseCrypto.CloudCall("/reg", "{\"machine\":" + JsonQuote(machine)
                    + ",\"shop\":" + JsonQuote(shop) + ",\"role\":" + JsonQuote(role)
                    + ",\"version\":" + JsonQuote(version) + ",\"nonce\":" + JsonQuote(rNonce)
                    + ",\"ts\":" + rTs.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ",\"sig\":" + JsonQuote(rSig) + "}"));
                // Server time is checked before ok, so the clock can be corrected even when
                // registration is refused.
                LicRemoteServerTime(reg, machine, rNonce);
                if (LicRemoteBool(reg, "ok"))
                {
                    var newKey = MiniJson.Str(reg, "key") ?? "";
                    // A returned key replaces the sealed one only if it has at least 32
                    // characters. The key in use is also updated so the pull in this same cycle
                    // signs with it.
                    if (newKey.Length >= 32)
                    {
                        LicClock.SealPut("pullkey", newKey);
                        key = newKey;
                    }
                    lock (_licRemoteLock)
                    {
                        _licRemoteKeyPending = LicRemoteBool(reg, "keyPending");
                        // Storing today and regKey makes later cycles skip /reg until the day or
                        // details change; the applied code is carried over. A failed registration
                        // stores nothing, so the next cycle tries again.
                        LicRemoteWrite(today, regKey, LicRemoteRead("applied"));
                    }
                }
            }
            // Stops here when no pull was requested or no key exists; the return value tells
            // whether /reg was called.
            if (!pull || key.Length == 0) return asked;

            var nonce = LicRemoteNonce();
            var ts = LicRemoteTs();
            var sig = LicRemoteSign(key, "pull|" + machine + "|" + nonce + "|" + ts.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // done is passed to LicDirDoneJson when the request is built and to LicDirTake when
            // the reply is handled.
            var done = new List<string>();
            var res = LicRemoteParse(LicenseCrypto.CloudCall("/pull", "{\"machine\":" + JsonQuote(machine)
                + ",\"nonce\":" + JsonQuote(nonce) + ",\"ts\":" + ts.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ",\"sig\":" + JsonQuote(sig) + ",\"v\":3,\"done\":" + LicDirDoneJson(done) + "}"));
            // An unreachable or unparsable reply still counts as having asked, so the caller
            // advances its throttle time.
            if (res == null) return true;
            LicRemoteServerTime(res, machine, nonce);
            if (!LicRemoteBool(res, "ok"))
            {
                // 云端不认这把密钥：清掉注册记录，下一轮重新注册。
                if ((MiniJson.Str(res, "reason") ?? "") == "key")
                {
                    lock (_licRemoteLock)
                    {
                        LicRemoteWrite("", "", LicRemoteRead("applied"));
                    }
                }
                return true;
            }
            // The reply's keyPending replaces the cached flag. While it is true, the pull time is
            // not advanced and no codes are taken.
            var pending = LicRemoteBool(res, "keyPending");
            lock (_licRemoteLock)
            {
                _licRemoteKeyPending = pending;
            }
            var regVal = MiniJson.Get(res, "reg");
            // Only an explicit "reg": false means unregistered; a missing reg field does not.
            // Clearing the record makes the next cycle register again.
            var unregistered = regVal is bool && !(bool)regVal;
            if (unregistered)
            {
                lock (_licRemoteLock)
                {
                    LicRemoteWrite("", "", LicRemoteRead("applied"));
                }
            }
            // Only a normal pull moves the pull timestamp that LicRemotePullDue measures from. The
            // record is rewritten with its current values alongside it.
            if (!pending && !unregistered)
            {
                lock (_licRemoteLock)
                {
                    _licRemotePullAt = LicRemoteNowMs();
                    LicRemoteWrite(LicRemoteRead("regDay"), LicRemoteRead("regKey"), LicRemoteRead("applied"));
                }
                LicDirTake(res, machine, done);
            }
            // When the reply carries a "codes" array, the single "code" field is ignored.
            if (MiniJson.Get(res, "codes") is List<object>) return true;
            var code = LicenseCrypto.Normalize(MiniJson.Str(res, "code") ?? "");
            if (code.Length == 0) return true;
            var hit = LicenseCrypto.Parse(code, machine);
            // A lone code is kept only if it parses as a pack with items for this exact machine. A
            // code that is already applied is dropped so it is not offered again.
            if (!hit.Ok || hit.Kind != "pack" || hit.Items == null || hit.Machine != machine) return true;
            if (code == LicRemoteRead("applied")) return true;
            lock (_licRemoteLock)
            {
                // Held here for LicRemoteReply to return until a POST reports the code as used.
                _licRemoteLastCode = code;
            }
            return true;
        }

        /// <summary>
        /// Caller must hold _licRemoteLock. A negative value means not loaded yet; the stored
        /// pullAt is read once, and a missing, unparsable or non-positive value becomes 0, meaning
        /// never pulled.
        /// </summary>
        long LicRemotePullAtLocked()
        {
            if (_licRemotePullAt < 0)
            {
                long v;
                _licRemotePullAt = long.TryParse(LicRemoteRead("pullAt"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 ? v : 0;
            }
            return _licRemotePullAt;
        }

        /// <summary>距上次取码是否已过 gap。</summary>
        bool LicRemotePullDue(long t)
        {
            var at = 0L;
            lock (_licRemoteLock)
            {
                at = LicRemotePullAtLocked();
            }
            // 上次取码时刻远在未来（时钟倒退）就当没取过。
            if (at > t + 600000L) at = 0;
            // With a 600 000 ms tolerance: a stored time of now + 700 000 resets to 0, so a pull
            // is due immediately.
            return t - at >= LicRemotePlanGap();
        }

        /// <summary>按授权剩余天数定取码间隔；间隔变了才记一句日志。</summary>
        long LicRemotePlanGap()
        {
            // 120000 ms is the fallback when working out the days or the gap throws.
            var gap = 120000L;
            var days = int.MinValue;
            try
            {
                days = LicRemoteMinDays();
                gap = LicPollPlan.GapMs(days, 120000L);
            }
            catch
            {
                gap = 120000L;
            }
            // Interlocked.Exchange stores the new gap and returns the previous one. Logging
            // happens only when they differ, so a steady gap is logged once.
            if (gap != Interlocked.Exchange(ref _licRemotePlanLog, gap))
            {
                try
                {
                    // days is still int.MinValue when LicRemoteMinDays threw, and is then logged
                    // as urgent.
                    BootLog.Mark("[licremote] plan days="
                        + (days == int.MinValue ? "urgent" : days == int.MaxValue ? "forever" : days.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        + " gapMin=" + (gap / 60000L).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                catch
                {
                }
            }
            return gap;
        }

        /// <summary>这台机的授权（含附加授权）还剩几天；int.MinValue 表示需尽快取码，int.MaxValue 表示不过期。</summary>
        int LicRemoteMinDays()
        {
            // A blocked or unread licence, a slave whose slave state is not ok, and a known
            // licence that is not ok all return int.MinValue early. A master licence counts as
            // int.MaxValue, and an unknown state falls back to the kv file.
            var today = LicClock.LocalYmd();
            var slave = DeviceRole() == "slave";
            var cur = HostLicense.Get(_dataDir);
            var blk = HostLicense.BlockCodeOf(cur, slave, true);
            if (blk != null) return int.MinValue;
            if (cur.Unread) return int.MinValue;
            int days;
            if (cur.Master)
            {
                days = int.MaxValue;
            }
            else if (slave)
            {
                if (!(cur.Slave == "ok")) return int.MinValue;
                days = LicPollPlan.DaysLeft(today, cur.SlaveExpiresAt);
            }
            else if (cur.Known && cur.Ok)
            {
                days = string.IsNullOrEmpty(cur.ExpiresAt) ? int.MaxValue : LicPollPlan.DaysLeft(today, cur.ExpiresAt);
            }
            else if (cur.Known)
            {
                return int.MinValue;
            }
            else
            {
                days = LicRemoteKvOpenDays(today);
            }
            // A slave counts only its own slave expiry and adds no add-on licences.
            if (slave) return days;

            string eKv, eName, eExVal;
            try
            {
                YunImg.ReadAuth(_dataDir, out eKv, out eName, out eExVal);
                // Each add-on's remaining days are combined through LicPollPlan.AddOn. Each source
                // has its own catch, so a failure in one still lets the others count.
                if (YunImg.IsRealCode(eKv)) days = LicPollPlan.AddOn(days, LicPollPlan.DaysLeft(today, eExVal));
            }
            catch
            {
            }

            // WebShop 额外授权：license.json 的 code。
            string code;
            try
            {
                lock (_wsLicLock) code = WsStr(WsLicLoadLocked(), "code");
                if (code.Length > 0)
                {
                    // Parsed against this machine for the add-on purpose. A master code parsed
                    // this way is not counted.
                    var wp = LicenseCrypto.ParseFor(code, WsLicMachine(), "webshop");
                    // 额外授权可过期；过期（reason=expired）的剩余日期也加上。
                    if ((wp.Ok && wp.Kind != "master" && wp.Purpose == "webshop")
                        || wp.Reason == "expired")
                        days = LicPollPlan.AddOn(days, LicPollPlan.DaysLeft(today, wp.ExpiresAt));
                }
            }
            catch
            {
            }

            try
            {
                ChainEnsureLoaded();
                string ce, cr;
                // The chain licence counts when valid or expired, the same rule as the add-on
                // above.
                if (ChainLicOk(out ce, out cr) || cr == "expired")
                    days = LicPollPlan.AddOn(days, LicPollPlan.DaysLeft(today, ce));
            }
            catch
            {
            }
            return days;
        }

        /// <summary>本机授权状态未知时，按 kv.json 里 torrelor_license 的到期日算剩余天数。</summary>
        int LicRemoteKvOpenDays(string today)
        {
            try
            {
                // Prefers the store directory and falls back to the data directory. A missing file
                // gives int.MinValue, which means urgent.
                var kv = Path.Combine(StoreDir(), "kv.json");
                if (!File.Exists(kv)) kv = Path.Combine(_dataDir, "kv.json");
                if (!File.Exists(kv)) return int.MinValue;
                var raw = PrinterBridge.JsonStr(File.ReadAllText(kv, Encoding.UTF8), "torrelor_license") ?? "";
                var kind = PrinterBridge.JsonStr(raw, "kind") ?? "";
                // kind "legacy" never expires. An empty kind is treated as urgent; any other kind
                // counts down to expiresAt.
                if (kind == "legacy") return int.MaxValue;
                if (kind.Length == 0) return int.MinValue;
                return LicPollPlan.DaysLeft(today, PrinterBridge.JsonStr(raw, "expiresAt") ?? "");
            }
            catch
            {
                return int.MinValue;
            }
        }

        /// <summary>本机专用。op=can 查当前用户能否远程协助；op=token 为 9 位远程设备号向云端取协助门禁。</summary>
        HttpRes HandleRemoteAssist(HttpReq req, string method)
        {
            // Only loopback callers are allowed, and others get 403 before the body is read. The
            // checks run in this order: origin, then method, then op.
            if (req == null || !IsLoopbackIp(req.RemoteIp))
                return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            if (method != "POST")
                return Json(405, "{\"ok\":false}");
            var ra = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
            string opRaw = ra != null ? (WsStr(ra, "op") ?? "") : "";
            var op = opRaw;
            if (op == "can")
            {
                return Json(200, "{\"ok\":true,\"can\":" + (RaUserCan(req) ? "true" : "false") + "}");
            }
            if (op != "token")
                return Json(400, "{\"ok\":false,\"error\":\"op\"}");
            if (!RaUserCan(req))
                return Json(403, "{\"ok\":false,\"error\":\"perm\"}");
            var rdev = (WsStr(ra, "rdev") ?? "").Trim();
            // rdev must be exactly 9 ASCII digits with no leading zero. For example, "123456789"
            // passes, while "012345678" and "12345678a" return the rdev error.
            if (rdev.Length != 9 || rdev[0] == '0')
                return Json(400, "{\"ok\":false,\"error\":\"rdev\"}");
            for (var ri = 0; ri < rdev.Length; ri++)
            {
                if (rdev[ri] < '0' || rdev[ri] > '9')
                    return Json(400, "{\"ok\":false,\"error\":\"rdev\"}");
            }
            return Json(200, RaTokenJson(rdev));
        }

        /// <summary>
        /// The owner is allowed outright. Other users need the remoteAssist permission in their
        /// user pack, and a missing pack or any exception means denied.
        /// </summary>
        bool RaUserCan(HttpReq req)
        {
            var uname = req != null ? (req.UserName ?? "").Trim() : "";
            try
            {
                if (KbOwnerOk(uname)) return true;
                bool h;
                var pk = HaiUserPack(uname, KbReqKind(req), out h);
                if (pk == null) return false;
                return HaiPermBool(pk, "remoteAssist", false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>用注册得来的机号与密钥签名，向云端为远程设备取协助门禁。</summary>
        string RaTokenJson(string rdev)
        {
            string cloud = "", machine, key;
            // In test mode with an override URL set, the target URL, machine id and key all come
            // from environment variables instead of registration.
            if (TestMode.On && (Environment.GetEnvironmentVariable("TORRELOR_TEST_RA_URL") ?? "").Trim().Length > 0)
            {
                // 测试用：把云端换成自备的，机号/密钥由夹具直接塞进来。
                cloud = (Environment.GetEnvironmentVariable("TORRELOR_TEST_RA_URL") ?? "").Trim();
                machine = (Environment.GetEnvironmentVariable("TORRELOR_TEST_RA_MACHINE") ?? "").Trim();
                key = (Environment.GetEnvironmentVariable("TORRELOR_TEST_RA_KEY") ?? "").Trim();
            }
            else
            {
                machine = WsLicMachine() ?? "";
                key = LicClock.SealGet("pullkey");
                // With no key yet, a forced GET cycle is run to register, and the key is read
                // again. If a cycle ran less than 20 s earlier, the throttle skips it and the
                // no_reg reply follows.
                if (key.Length == 0 && machine.Length == 8)
                {
                    // 先跑一轮注册拿密钥；异常吞掉、拿不到下面照旧回 no_reg。
                    try { LicRemoteJson("GET", "", true); } catch { }
                    key = LicClock.SealGet("pullkey");
                }
            }
            if (machine.Length != 8)
                return "{\"ok\":false,\"error\":\"no_machine\"}";
            if (key.Length == 0)
                return "{\"ok\":false,\"error\":\"no_reg\"}";

            var nonce = LicRemoteNonce();
            var ts = LicRemoteTs();
            // rdev is part of the signed message, so the token request is bound to that device.
            var sig0 = LicRemoteSign(key, "rtok|" + machine + "|" + rdev + "|" + nonce + "|" + ts.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (sig0.Length == 0)
                return "{\"ok\":false,\"error\":\"no_reg\"}";
            var body = "{\"machine\":" + JsonQuote(machine) + ",\"rdev\":" + JsonQuote(rdev)
                + ",\"nonce\":" + JsonQuote(nonce) + ",\"ts\":" + ts.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ",\"sig\":" + JsonQuote(sig0) + "}";
            var resp = cloud.Length > 0 ? RaTestPost(cloud, body) : LicenseCrypto.CloudCall("/remote/token", body);
            var o = LicRemoteParse(resp);
            if (o == null) return "{\"ok\":false,\"error\":\"net\"}";
            var lic = MiniJson.Str(o, "lic") ?? "";
            // Success requires ok, a lic starting with "HR1." and a lic shorter than 4096
            // characters. exp from the cloud reply is passed through as a number.
            if (LicRemoteBool(o, "ok") && lic.StartsWith("HR1.", StringComparison.Ordinal) && lic.Length < 4096)
            {
                try { BootLog.Mark("[remote] token ok rdev=" + rdev); } catch { }
                return "{\"ok\":true,\"lic\":" + JsonQuote(lic) + ",\"exp\":" + MiniJson.Long(o, "exp").ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
            }
            var reason = MiniJson.Str(o, "reason") ?? "";
            // Empty reasons, or reasons longer than 20 characters, become "server", which keeps
            // the returned error short.
            if (reason.Length == 0 || reason.Length > 20) reason = "server";
            // 云端不认这台机的注册：清掉注册记录，下一轮重新注册。
            if (reason == "unknown")
            {
                lock (_licRemoteLock)
                {
                    LicRemoteWrite("", "", LicRemoteRead("applied"));
                }
            }
            try { BootLog.Mark("[remote] token refused " + reason); } catch { }
            return "{\"ok\":false,\"error\":" + JsonQuote(reason) + "}";
        }

        /// <summary>测试模式下把请求发到自备的地址。</summary>
        static string RaTestPost(string url, string body)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // A 4 s timeout applies to the request.
                req.Timeout = 4000;
                var data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (WebException wx)
            {
                // 错误状态的回包也原样交出去、不要当网断了。
                try
                {
                    // The body of an error-status reply is returned as-is so the caller can read
                    // its reason; without a body the result is "", which the caller reports as
                    // net.
                    if (wx.Response != null)
                        using (var r = new StreamReader(wx.Response.GetResponseStream(), Encoding.UTF8))
                            return r.ReadToEnd();
                }
                catch { }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>StoreDir() 下的 lic-phone-codes.json：本机发给各设备的授权码清单。</summary>
        string LicDevFile()
        {
            return Path.Combine(StoreDir(), "lic-phone-codes.json");
        }

        static string LicDevNowIso()
        {
            // UTC time to the second in ISO form; stored as sentAt when a row is first served.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps the first n ASCII digits and drops everything else. For example, "12-34 5678 9"
        /// with n=8 gives "12345678".
        /// </summary>
        static string LicDevDigits(string s, int n)
        {
            var sb = new StringBuilder(n);
            if (s != null)
            {
                for (var i = 0; i < s.Length && sb.Length < n; i++)
                    if (s[i] >= '0' && s[i] <= '9') sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Trims, then drops control characters, quotes and backslashes, and stops at n characters.
        /// For example, a\"b gives ab.
        /// </summary>
        static string LicDevClip(string s, int n)
        {
            s = (s ?? "").Trim();
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length && sb.Length < n; i++)
                if (s[i] >= 0x20 && s[i] != '"' && s[i] != '\\') sb.Append(s[i]);
            return sb.ToString();
        }

        /// <summary>内存里这一份表。文件不在时给个空表（一个字节不写）；
        /// bad=true 表示文件读不准，这一轮不写盘、下一轮再读。</summary>
        List<LicDevRow> LicDevRowsLocked(out bool bad)
        {
            // Caller must hold _licDevLock. Once loaded, the cached list is returned. A missing
            // file caches an empty list with bad=false, so a later save creates the file.
            bad = false;
            if (_licDevRows != null) return _licDevRows;
            var f = LicDevFile();
            var list = new List<LicDevRow>();
            if (!File.Exists(f))
            {
                _licDevRows = list;
                return list;
            }
            // 一分钟内刚读坏过就先不读。
            if (LicRemoteNowMs() - _licDevBadAt < 60000L)
            {
                bad = true;
                return list;
            }
            // 读失败就隔 100 毫秒再试，最多三次。
            for (var pass = 0; pass < 3; pass++)
            {
                try
                {
                    var o = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                    var arr = o == null ? null : MiniJson.Get(o, "list") as List<object>;
                    if (arr == null) throw new FormatException("list");
                    for (var i = 0; i < arr.Count; i++)
                    {
                        var m = arr[i] as Dictionary<string, object>;
                        if (m == null) continue;
                        var row = new LicDevRow();
                        row.Code = LicenseCrypto.Normalize(MiniJson.Str(m, "code"));
                        row.Dev = LicDevDigits(MiniJson.Str(m, "dev"), 8);
                        // Rows without a code, or whose dev does not reduce to 8 digits, are
                        // skipped and so disappear at the next save.
                        if (row.Code.Length == 0 || row.Dev.Length != 8) continue;
                        row.Kind = MiniJson.Str(m, "kind");
                        row.Exp = MiniJson.Str(m, "exp");
                        row.At = MiniJson.Str(m, "at");
                        row.Got = MiniJson.Str(m, "got");
                        row.State = MiniJson.Str(m, "state");
                        // A missing state defaults to wait, so the first serve marks the row as
                        // sent.
                        if (row.State.Length == 0) row.State = "wait";
                        row.SentAt = MiniJson.Str(m, "sentAt");
                        row.SentTo = MiniJson.Str(m, "sentTo");
                        row.DoneAt = MiniJson.Str(m, "doneAt");
                        row.How = MiniJson.Str(m, "how");
                        row.DoneExp = MiniJson.Str(m, "doneExp");
                        row.Rep = MiniJson.Str(m, "rep");
                        list.Add(row);
                    }
                    _licDevRows = list;
                    return list;
                }
                catch
                {
                    // 读不出就丢掉半截结果，不把它当成完整的表。
                    list.Clear();
                }
                try { Thread.Sleep(100); } catch { }
            }
            // After three failed reads the failure time is recorded. The list is not cached, so a
            // read is tried again once the minute has passed.
            bad = true;
            _licDevBadAt = LicRemoteNowMs();
            try { BootLog.Mark("[licdev] lic-phone-codes.json unreadable, not writing this time"); } catch { }
            return list;
        }

        /// <summary>
        /// Rewrites the whole table through WriteAtomic and does nothing if the table was never
        /// loaded. Write errors are ignored, leaving the in-memory copy ahead of the file.
        /// </summary>
        void LicDevSaveLocked()
        {
            var rows = _licDevRows;
            if (rows == null) return;
            var sb = new StringBuilder("{\"v\":1,\"list\":[");
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (i > 0) sb.Append(",\n");
                sb.Append("{\"code\":").Append(JsonQuote(r.Code))
                    .Append(",\"dev\":").Append(JsonQuote(r.Dev))
                    .Append(",\"kind\":").Append(JsonQuote(r.Kind))
                    .Append(",\"exp\":").Append(JsonQuote(r.Exp))
                    .Append(",\"at\":").Append(JsonQuote(r.At))
                    .Append(",\"got\":").Append(JsonQuote(r.Got))
                    .Append(",\"state\":").Append(JsonQuote(r.State))
                    .Append(",\"sentAt\":").Append(JsonQuote(r.SentAt))
                    .Append(",\"sentTo\":").Append(JsonQuote(r.SentTo))
                    .Append(",\"doneAt\":").Append(JsonQuote(r.DoneAt))
                    .Append(",\"how\":").Append(JsonQuote(r.How))
                    .Append(",\"doneExp\":").Append(JsonQuote(r.DoneExp))
                    .Append(",\"rep\":").Append(JsonQuote(r.Rep))
                    .Append('}');
            }
            sb.Append("]}\n");
            try
            {
                Directory.CreateDirectory(StoreDir());
                WriteAtomic(LicDevFile(), new UTF8Encoding(false).GetBytes(sb.ToString()));
            }
            catch
            {
            }
        }

        /// <summary>设备授权码。?list=1 的清单只给本机看；配对设备 POST 回报、GET 按机号取码。</summary>
        HttpRes HandleLicDev(HttpReq req, string method, bool loop, string device)
        {
            // The list branch is checked before pairing and is open only to loopback callers.
            if (QueryVal(req.Path, "list") == "1")
            {
                if (!loop) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                // pull=1 时叫醒拉取计时器。
                if (QueryVal(req.Path, "pull") == "1") LicDevKick(QueryVal(req.Path, "now") == "1");
                return Json(200, LicDevListJson());
            }
            // Non-loopback callers must be paired and not blocked before any code is served or
            // reported.
            if (!loop && (IsBlocked(req, device) || !KeyPaired(req)))
                return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            // 从端不发码。
            if (DeviceRole() == "slave") return Json(200, "{\"ok\":true,\"codes\":[],\"role\":\"slave\"}");

            if (method == "POST") return Json(200, LicDevReport(BodyText(req.Body)));
            if (method != "GET") return Json(405, "{\"ok\":false}");

            var m = LicDevDigits(QueryVal(req.Path, "m"), 8);
            if (m.Length != 8) return Json(400, "{\"ok\":false,\"error\":\"m\"}");
            // The device label is clipped by LicDevClip to StkExtraDays characters before being
            // stored as sentTo.
            return Json(200, LicDevServe(m, LicDevClip(device, StkExtraDays), QueryVal(req.Path, "now") == "1"));
        }

        /// <summary>把发给机号 m、未作废且未过期的码交出去；首次交出的记为已送。</summary>
        string LicDevServe(string m, string device, bool fast)
        {
            var today = LicClock.LocalYmd();
            var nowIso = LicDevNowIso();
            var sb = new StringBuilder("{\"ok\":true,\"machine\":");
            sb.Append(JsonQuote(LicDevMachine())).Append(",\"codes\":[");
            var n = 0;
            lock (_licDevLock)
            {
                bool bad;
                var rows = LicDevRowsLocked(out bad);
                var dirty = false;
                // Walks from the end of the list, so the last rows appear first in the reply.
                for (var i = rows.Count - 1; i >= 0; i--)
                {
                    var r = rows[i];
                    // Expiry is compared with today as ordinal strings in the same yyyy-MM-dd
                    // form, so a code that expires today is still served.
                    if (r.Dev != m || r.State == "gone" || string.CompareOrdinal(r.Exp, today) < 0) continue;
                    if (n++ > 0) sb.Append(',');
                    sb.Append("{\"code\":").Append(JsonQuote(r.Code))
                        .Append(",\"kind\":").Append(JsonQuote(r.Kind))
                        .Append(",\"exp\":").Append(JsonQuote(r.Exp))
                        .Append('}');
                    if (r.State == "wait")
                    {
                        r.State = "sent";
                        r.SentAt = nowIso;
                        r.SentTo = device;
                        dirty = true;
                    }
                }
                // The file is saved only when a row changed and the table was read properly.
                if (dirty && !bad) LicDevSaveLocked();
            }
            sb.Append("]}");
            // Serving codes also wakes the pull timer, quickly when the caller passed now=1.
            LicDevKick(fast);
            return sb.ToString();
        }

        /// <summary>本机机号，缓存一分钟。</summary>
        string LicDevMachine()
        {
            var now = LicRemoteNowMs();
            var m = _licDevMachine;
            // The cached id is reused for 60 s, and _licDevMachineAt is read through Interlocked
            // so the 64-bit value is not torn. A failed lookup is not cached, so the next call
            // retries.
            if (m != null && m.Length == 8 && now - Interlocked.Read(ref _licDevMachineAt) < 60000L) return m;
            try
            {
                m = WsLicMachine() ?? "";
            }
            catch
            {
                m = "";
            }
            if (m.Length == 8)
            {
                _licDevMachine = m;
                Interlocked.Exchange(ref _licDevMachineAt, now);
            }
            return m;
        }
    }
}
