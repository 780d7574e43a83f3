/*
 * Serves two HTTP endpoints and runs one background agent. Per-user UI memory (column widths and
 * sort order) lives in a shared store that is read and rewritten under _userUiLock. A POST updates
 * either legacy top-level fields or a sub-entry keyed by the dk kind. The opt-in cloud submission
 * agent is a low-priority thread that wakes every 15 seconds. It refreshes contribution stats, and
 * once the cashier has been quiet it runs a cycle: collect local product JPEGs that carry standard
 * barcodes, ask the server which ones it needs, upload those one at a time, and record every
 * outcome in a tab-separated ledger. Config, ledger and stats are files in the yun-submit folder,
 * cached in fields guarded by _ysLock, and _ysRunGate lets only one cycle run at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ==============================================================
        // 同事账号 UI 记忆（列宽排序）
        // ==============================================================

        private HttpRes HandleUserUi(HttpReq req, string method)
        {
            // Slave hubs refuse both reads and writes, so UI memory is only ever served from the
            // hub that owns the store.
            if (HubKind() == "slave") { return Json(403, "{\"ok\":false,\"error\":\"slave\"}"); }
            if (method == "GET")
            {
                // The user comes from the u query value, with the authenticated user name as a
                // fallback; if both are empty the request fails with 400.
                string hu = UiUserClean(QueryVal(req.Path, "u"));
                if (hu.Length == 0 && req.UserName != null) { hu = UiUserClean(req.UserName); }
                if (hu.Length == 0) { return Json(400, "{\"ok\":false,\"error\":\"user\"}"); }
                string hk = UiKindClean(QueryVal(req.Path, "dk"));
                Dictionary<string, object> store; bool okRead;
                // The lock covers only the load. A failed read returns 503 instead of an empty
                // answer, so a broken store never looks like a user with no settings.
                lock (_userUiLock) { store = UserUiLoadLocked(out okRead); }
                if (!okRead) { return Json(503, "{\"ok\":false,\"error\":\"store_read\"}"); }
                // UiPickRow chooses the entry for kind hk from the user's row; the reply carries
                // the normalized settings, or null when nothing is stored.
                Dictionary<string, object> mine = UiPickRow(WsGet(store, hu) as Dictionary<string, object>, hk);
                return Json(200, UiReply(hu, mine != null ? UiNormalize(mine) : null, hk));
            }
            if (method != "POST") { return Json(405, "{\"ok\":false}"); }
            Dictionary<string, object> body = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
            if (body == null) { return Json(400, "{\"ok\":false,\"error\":\"body\"}"); }
            string u = UiUserClean(WsStr(body, "u"));
            if (u.Length == 0 && req.UserName != null) { u = UiUserClean(req.UserName); }
            if (u.Length == 0) { return Json(400, "{\"ok\":false,\"error\":\"user\"}"); }
            Dictionary<string, object> raw = WsGet(body, "ui") as Dictionary<string, object>;
            if (raw == null) { return Json(400, "{\"ok\":false,\"error\":\"ui\"}"); }
            string dk = UiKindClean(WsStr(body, "dk"));
            // The incoming settings are normalized once. curDef tells whether they equal the
            // defaults, which decides below whether anything is stored at all.
            Dictionary<string, object> cur = UiNormalize(raw);
            bool curDef = UiIsDefault(cur);
            // The whole read-modify-write runs under one lock, so two concurrent POSTs cannot each
            // load the old store and drop the other's change.
            lock (_userUiLock)
            {
                bool okR; Dictionary<string, object> st = UserUiLoadLocked(out okR);
                // Refusing to continue after a failed read keeps a partial or empty map from being
                // written over the real store.
                if (!okR) { return Json(503, "{\"ok\":false,\"error\":\"store_read\"}"); }
                Dictionary<string, object> row = WsGet(st, u) as Dictionary<string, object>;
                // The user's row is copied, and the copy is edited and then stored back as a
                // whole.
                Dictionary<string, object> nr = row != null
                    ? new Dictionary<string, object>(row, StringComparer.Ordinal)
                    : new Dictionary<string, object>(StringComparer.Ordinal);
                // With no dk, the legacy top-level fields are updated. No legacy data plus default
                // input means no write at all. Legacy data identical to a non-default input also
                // returns without writing. In every other case the legacy fields are cleared and,
                // if the input is not default, rewritten with a fresh timestamp.
                if (dk.Length == 0)
                {
                    bool hasLeg = UiHasLegacy(row);
                    if (!hasLeg)
                    {
                        if (curDef) { return Json(200, UiReply(u, null, "")); }
                    }
                    else if (!curDef)
                    {
                        // dk 为空时常见于「未知 dk」的参数错误；用户实改时仍须落盘，否则重开浏览器会弹回旧排序。
                        if (UiSameRaw(row, cur)) { return Json(200, UiReply(u, cur, "")); }
                    }
                    // Only the legacy fields and their at stamp are removed; per-dk sub-entries in
                    // the same row stay untouched.
                    for (int i = 0; i < UiFields.Length; i++) { nr.Remove(UiFields[i]); }
                    nr.Remove("at");
                    if (!curDef)
                    {
                        for (int i = 0; i < UiFields.Length; i++) { nr[UiFields[i]] = cur[UiFields[i]]; }
                        nr["at"] = UiNowStr();
                    }
                }
                else
                {
                    // For a given dk, an unchanged entry returns without touching the disk. A
                    // default input is still stored as a sub-entry, but the reply reports it as
                    // null.
                    Dictionary<string, object> same = WsGet(row, dk) as Dictionary<string, object>;
                    if (same != null && UiSameRaw(same, cur)) { return Json(200, UiReply(u, curDef ? null : cur, dk)); }
                    Dictionary<string, object> dr = new Dictionary<string, object>(cur, StringComparer.Ordinal);
                    dr["at"] = UiNowStr();
                    nr[dk] = dr;
                }
                // A row left empty, for example by resetting legacy-only settings to defaults,
                // removes the user from the store entirely.
                if (nr.Count == 0) { st.Remove(u); } else { st[u] = nr; }
                if (!UserUiWriteLocked(st))
                {
                    return Json(500, "{\"ok\":false,\"error\":\"store_write\"}");
                }
            }
            // Default settings are reported as null, so the client can treat them the same as
            // having no stored settings.
            return Json(200, UiReply(u, curDef ? null : cur, dk));
        }

        // ==============================================================
        // 云端提交（条码→图片资料共享）
        // ==============================================================

        private string YsDir() { return Path.Combine(StoreDir(), "yun-submit"); }
        /// <summary>
        /// The config, ledger, stats and anonymous id all live in the same yun-submit folder under
        /// the store directory.
        /// </summary>
        private string YsCfgFile() { return Path.Combine(YsDir(), "config.json"); }
        private string YsStateFile() { return Path.Combine(YsDir(), "state.tsv"); }

        private string YsStatsFile() { return Path.Combine(YsDir(), "stats.json"); }

        private static string YsNowIso()
        {
            // Local time formatted with the invariant culture and no offset. It is used for the
            // agreement time, each upload's at field and the last-sent display.
            return DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads the config lazily and keeps it in _ysCfg. A missing or unreadable file yields a
        /// default config with On false, and only a JSON boolean true turns the agent on.
        /// </summary>
        private YsCfg YsGetCfg()
        {
            lock (_ysLock)
            {
                if (_ysCfg != null) { return _ysCfg; }
                YsCfg c = new YsCfg();
                try
                {
                    string f = YsCfgFile();
                    if (File.Exists(f))
                    {
                        Dictionary<string, object> d = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8))
                            as Dictionary<string, object>;
                        if (d != null)
                        {
                            object on = MiniJson.Get(d, "on");
                            c.On = on is bool && (bool)on;
                            c.AgreedAt = MiniJson.Str(d, "agreedAt");
                            c.AgreedBy = MiniJson.Str(d, "agreedBy");
                            c.Terms = MiniJson.Str(d, "terms");
                        }
                    }
                }
                catch { }
                // The result is cached even when it is the default, so a broken file is not
                // re-read on every 15-second tick; only YsSaveCfg replaces the cache.
                _ysCfg = c;
                return c;
            }
        }

        // 配置文件小；整个文件原子重写。
        private bool YsSaveCfg(YsCfg c)
        {
            // The JSON is built by hand, and null strings are written as empty strings.
            StringBuilder b = new StringBuilder("{\"on\":");
            b.Append(c.On ? "true" : "false");
            b.Append(",\"agreedAt\":").Append(JsonQuote(c.AgreedAt ?? ""));
            b.Append(",\"agreedBy\":").Append(JsonQuote(c.AgreedBy ?? ""));
            b.Append(",\"terms\":").Append(JsonQuote(c.Terms ?? ""));
            b.Append('}');
            try
            {
                Directory.CreateDirectory(YsDir());
                // The cache is replaced only after the atomic write succeeds, so memory never
                // claims a state that the disk does not hold.
                if (!WriteAtomicOk(YsCfgFile(), Encoding.UTF8.GetBytes(b.ToString()), true)) { return false; }
                lock (_ysLock) { _ysCfg = c; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the persisted anonymous shop id. A stored value shorter than 12 characters is
        /// replaced by a new one: "sb-" plus 20 hex digits, 23 characters in all. If saving fails,
        /// the new id is returned but not cached, so the next call generates another; any exception
        /// yields "sb-unknown".
        /// </summary>
        private string YsAnonId()
        {
            if (_ysAnon.Length > 0) { return _ysAnon; }
            string f = Path.Combine(YsDir(), "anon-id.txt");
            try
            {
                if (File.Exists(f))
                {
                    string s = File.ReadAllText(f, Encoding.UTF8).Trim();
                    if (s.Length >= 12) { _ysAnon = s; return s; }
                }
                string id = "sb-" + Guid.NewGuid().ToString("N").Substring(0, 20);
                Directory.CreateDirectory(YsDir());
                if (WriteAtomicOk(f, Encoding.UTF8.GetBytes(id), false)) { _ysAnon = id; }
                return id;
            }
            catch { return "sb-unknown"; }
        }

        // ---- 本机账本：每条码一行  指纹\t状态\t时间\tid ----
        private Dictionary<string, string> YsStateLocked()
        {
            // Loads the ledger once and caches it. Each line is split at its first tab into the
            // barcode key and the rest. Lines without a tab, or starting with one, are skipped,
            // and a later duplicate overwrites an earlier one. Every caller shown holds _ysLock.
            if (_ysState != null) { return _ysState; }
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string f = YsStateFile();
                if (File.Exists(f))
                {
                    foreach (string ln in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        int tab = ln.IndexOf('\t');
                        if (tab > 0) { m[ln.Substring(0, tab)] = ln.Substring(tab + 1); }
                    }
                }
            }
            catch { }
            _ysState = m;
            return m;
        }

        private void YsSaveStateLocked()
        {
            // Nothing is saved before a load, so an unloaded ledger can never truncate the file.
            // Write failures are ignored, and memory then stays ahead of disk until the next save
            // succeeds.
            if (_ysState == null) { return; }
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in _ysState) { b.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n'); }
            try
            {
                Directory.CreateDirectory(YsDir());
                WriteAtomicOk(YsStateFile(), Encoding.UTF8.GetBytes(b.ToString()), false);
            }
            catch { }
        }

        /// <summary>
        /// Always returns four fields (signature, status, ticks, server id), filling missing ones
        /// with "". For example, "\texists\t5\t" gives "", "exists", "5", "".
        /// </summary>
        private static string[] YsSplit(string v)
        {
            string[] a = (v ?? "").Split('\t');
            string[] r = new string[4];
            for (int i = 0; i < 4; i++) { r[i] = i < a.Length ? a[i] : ""; }
            return r;
        }

        /// <summary>
        /// Accepts only 8- or 13-digit strings whose last digit matches the GS1 check digit.
        /// </summary>
        private static bool YsEan(string bc)
        {
            if (string.IsNullOrEmpty(bc)) { return false; }
            int n = bc.Length;
            if (n != 8 && n != 13) { return false; }
            int s = 0;
            for (int i = 0; i < n; i++) { if (bc[i] < '0' || bc[i] > '9') { return false; } }
            // GS1 校验：从右到左，交替 ×3 / ×1（校验位自己不参与）。
            for (int i = 0; i < n - 1; i++) { s += (bc[i] - '0') * (((n - 1 - i) % 2 == 1) ? 3 : 1); }
            // Worked EAN-8 example, 96385074: 9×3+6+3×3+8+5×3+0+7×3 = 86, and (10−6)%10 = 4, which
            // matches the last digit. The outer %10 turns a sum ending in 0 into check digit 0
            // rather than 10.
            return ((10 - s % 10) % 10) == (bc[n - 1] - '0');
        }

        private void StartYunSubmitAgent()
        {
            // Double-checked start: the quick test avoids the lock, and the test inside the lock
            // guarantees a single thread. Being a background thread, it does not keep the process
            // alive.
            if (_ysThread != null) { return; }
            Thread t;
            lock (_ysRunGate)
            {
                if (_ysThread != null) { return; }
                t = new Thread(YsLoop);
                t.IsBackground = true;
                t.Priority = ThreadPriority.Lowest;
                t.Name = "TORRELOR-YUN-SUBMIT";
                _ysThread = t;
                t.Start();
            }
        }

        /// <summary>
        /// The environment override has trailing slashes trimmed, so paths such as /submit/need
        /// append cleanly.
        /// </summary>
        private string YsBase()
        {
            // 测试钩子；默认用 YunImg 主站。
            string env = Environment.GetEnvironmentVariable("TORRELOR_YUN_SUBMIT_URL");
            if (!string.IsNullOrEmpty(env)) { return env.TrimEnd('/'); }
            return YunImg.Hosts[0];
        }

        // 正式：仅 https 或 127.0.0.1；测试模式只许本机。
        private bool YsNetAllowed()
        {
            string b = YsBase();
            if (!TestMode.On)
            {
                return b.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                       b.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase);
            }
            return b.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   b.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase);
        }

        private bool YsIsHost()
        {
            // Only a hub whose data directory is not a slave directory, and whose hub kind is not
            // slave, counts as host.
            if (YunImg.IsSlaveDir(_dataDir)) { return false; }
            return HubKind() != "slave";
        }

        private void YsLoop()
        {
            // The first wait is one minute after start, then the loop ticks every 15 seconds. Each
            // Sleep is wrapped so an interrupt cannot kill the thread.
            try { Thread.Sleep(60000); } catch { }
            while (true)
            {
                try { Thread.Sleep(15000); } catch { }
                try
                {
                    YsCfg cfg = YsGetCfg();
                    // Each tick re-reads the cached config, so turning the switch off takes effect
                    // within 15 seconds without stopping the thread.
                    if (!cfg.On || !YsIsHost() || !YsNetAllowed()) { continue; }
                    long now = DateTime.UtcNow.Ticks;
                    if (_ysKickStats || now - _ysLastStats >= YsStatsEvery)
                    {
                        _ysKickStats = false; // 先清再拉：拉的过程中又来新图就会重摆旗，还能赶上。
                        YsPullStats();
                    }
                    // Scans wait until the cashier has been quiet for YsQuietTicks. Stats pulls
                    // above are not held back by this gate.
                    if (CashierQuietTicks() < YsQuietTicks) { continue; }
                    // 6,000,000,000 ticks of 100 ns is 600 seconds, so an automatic scan runs at
                    // most every 10 minutes unless _ysKick is set.
                    if (_ysKick || now - _ysLastScan >= 6000000000L) // 10 分钟一轮（_ysLastScan 以 UTC ticks 算）。
                    {
                        _ysKick = false;
                        YsRunCycle(false);
                    }
                }
                catch { }
            }
        }

        // force=true 是“立即同步”按钮：不管 10 分钟间隔，也不管收银空闲 30 秒 —— 本来就得手动触发。
        private string YsRunCycle(bool force)
        {
            // TryEnter rather than lock, so a manual run during a background cycle returns "busy"
            // at once instead of waiting.
            if (!Monitor.TryEnter(_ysRunGate)) { return "busy"; }
            try
            {
                // The stamp is set before any early return, so an "index", "lic" or "net" outcome
                // still waits a full interval before the next automatic attempt.
                _ysLastScan = DateTime.UtcNow.Ticks;
                // Without a ready barcode index, candidates cannot be resolved; the cycle only
                // asks for the index to be built and reports "index".
                if (!_prodIdxReady || _prodByBc == null)
                {
                    try { KickProdIndexIfNeeded(); } catch { }
                    return "index";
                }
                string code, machine;
                OfferWebLicence(out code, out machine); // 授权码 + 本机指纹
                // A missing licence code, or a machine fingerprint that is not exactly 8
                // characters, stops the cycle before any network traffic.
                if (code.Length == 0 || machine.Length != 8) { _ysLastErr = "lic"; return "lic"; }

                List<YsCand> cand = YsCollect();
                _ysCand = cand.Count;
                List<YsCand> waiting = new List<YsCand>();
                long nowTicks = DateTime.UtcNow.Ticks;
                lock (_ysLock)
                {
                    Dictionary<string, string> st = YsStateLocked();
                    // A candidate is dropped when it was sent with the same signature, when it was
                    // judged exists or mine less than YsRecheckSkip ago, or when it is bad_bc. Any
                    // other skip reason, a changed image, or an expired recheck puts it back in
                    // the queue.
                    foreach (YsCand cdx in cand)
                    {
                        string prev;
                        if (st.TryGetValue(cdx.Bc, out prev))
                        {
                            string[] p = YsSplit(prev);
                            long at;
                            long.TryParse(p[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out at);
                            if (p[1] == "sent" && p[0] == cdx.Sig) { continue; } // 这张图传过了（指纹没变）
                            // If the stored ticks fail to parse, at stays 0, so the age check
                            // passes and the barcode is rechecked.
                            if ((p[1] == "exists" || p[1] == "mine") && nowTicks - at < YsRecheckSkip) { continue; } // 对面已有 —— 一周内不再探
                            if (p[1] == "bad_bc") { continue; } // 条码本身不合格，永久不送
                        }
                        waiting.Add(cdx);
                    }
                }
                _ysWaiting = waiting.Count;
                if (waiting.Count == 0) { _ysLastErr = ""; return "none"; }

                int sent = 0;
                // Barcodes go to the server in chunks of 200, and the loop ends once 60 uploads
                // are done. For example, 450 waiting gives chunks at 0, 200 and 400 (the last
                // holding 50), but the loop stops early if the first chunk already reaches 60.
                for (int s = 0; s < waiting.Count && sent < 60; s += 200) // 一轮最多 60 张
                {
                    // Unforced cycles abort as soon as the cashier becomes active; ledger updates
                    // already saved are kept.
                    if (!force && CashierQuietTicks() < YsQuietTicks) { return "busy"; }
                    List<YsCand> chunk = waiting.GetRange(s, Math.Min(200, waiting.Count - s));
                    StringBuilder nb = new StringBuilder("{\"barcodes\":[");
                    for (int i = 0; i < chunk.Count; i++)
                    {
                        if (i > 0) { nb.Append(','); }
                        nb.Append(JsonQuote(chunk[i].Bc));
                    }
                    nb.Append("]}");
                    int st1;
                    string need = YsPost("/submit/need", nb.ToString(), code, machine, out st1);
                    Dictionary<string, object> nd = YsParse(need);
                    // A 403 is reported as "lic" and anything else as "net". Either ends the whole
                    // cycle, and the next attempt waits for the following interval.
                    if (st1 != 200 || nd == null) { _ysLastErr = st1 == 403 ? "lic" : "net"; return _ysLastErr; }
                    HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
                    List<object> wl = MiniJson.Get(nd, "need") as List<object>;
                    // Only string entries of the need array count; anything else the server sends
                    // there is ignored.
                    if (wl != null) { foreach (object o in wl) { if (o is string) { wanted.Add((string)o); } } }
                    Dictionary<string, object> skip = MiniJson.Get(nd, "skip") as Dictionary<string, object>;
                    lock (_ysLock)
                    {
                        Dictionary<string, string> st = YsStateLocked();
                        if (skip != null)
                        {
                            foreach (KeyValuePair<string, object> kv in skip)
                            {
                                string why = (kv.Value as string) ?? "";
                                // Skip entries are stored with an empty signature and id, the
                                // server's reason as status, and the current ticks. That is how
                                // exists and mine later fall under the one-week recheck window.
                                st[kv.Key] = "\t" + why + "\t" + nowTicks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t";
                            }
                        }
                        // The ledger is saved after every chunk, so an abort later in the cycle
                        // does not lose the server's skip verdicts.
                        YsSaveStateLocked();
                    }
                    foreach (YsCand c in chunk)
                    {
                        if (!wanted.Contains(c.Bc)) { continue; }
                        if (sent >= 60) { break; }
                        if (!force && CashierQuietTicks() < YsQuietTicks) { return "busy"; }
                        string r = YsUploadOne(c, code, machine);
                        // A licence, rate-limit, network or server-off result ends the cycle and
                        // becomes the reported last error.
                        if (r == "lic" || r == "rate" || r == "net" || r == "off") { _ysLastErr = r; return r; }
                        sent++;
                        Interlocked.Increment(ref _ysSentRun);
                        // Forced runs upload back to back, while background runs pause 3 seconds
                        // between images.
                        if (!force) { try { Thread.Sleep(3000); } catch { } } // ≈20 张/分钟：礼貌 + 别挤占收银同链路
                    }
                }
                _ysLastErr = "";
                // Raising the stats flag makes the next loop tick refresh contribution stats.
                if (sent > 0) { _ysKickStats = true; } // 贡献分下个空闲期自然更新，不用干等 30 分钟。
                return "ok:" + sent.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            finally { Monitor.Exit(_ysRunGate); }
        }

        private string YsUploadOne(YsCand cd, string code, string machine)
        {
            byte[] jpg;
            // The file is read again at upload time and must be 32 to 600000 bytes and start with
            // FF D8, the JPEG start-of-image marker.
            try { jpg = File.ReadAllBytes(cd.File); } catch { return "file"; }
            if (jpg.Length < 32 || jpg.Length > 600000 || jpg[0] != 0xFF || jpg[1] != 0xD8) { return "file"; }

            // The capacity covers base64 growth of 4/3 plus room for the other fields.
            StringBuilder b = new StringBuilder(jpg.Length * 4 / 3 + 400);
            b.Append("{\"b\":").Append(JsonQuote(cd.Bc));
            b.Append(",\"name\":").Append(JsonQuote(cd.Name));
            b.Append(",\"sup\":").Append(JsonQuote(cd.Sup));
            // Only the anonymous id identifies the shop in the upload body.
            b.Append(",\"shop\":").Append(JsonQuote(YsAnonId()));
            b.Append(",\"at\":").Append(JsonQuote(YsNowIso()));
            b.Append(",\"jpeg\":\"").Append(Convert.ToBase64String(jpg)).Append("\"}");

            int st;
            string resp = YsPost("/submit/upload", b.ToString(), code, machine, out st);
            Dictionary<string, object> d = YsParse(resp);
            // Status mapping, in order: 403 is lic, 429 is rate, 503 with reason off is off, and
            // any other non-200 or unparsable reply is net.
            if (st == 403) { return "lic"; }
            if (st == 429) { return "rate"; }
            if (st == 503 && d != null && MiniJson.Str(d, "reason") == "off") { return "off"; }
            if (st != 200 || d == null) { return "net"; }

            long now = DateTime.UtcNow.Ticks; // 账本时间用 UTC，跟 YsLoop / 贡献分那边同一口径
            lock (_ysLock)
            {
                Dictionary<string, string> m = YsStateLocked();
                // The record stores the file signature, so an unchanged image is skipped from then
                // on, while a rewritten one (new size or mtime) is offered again.
                m[cd.Bc] = cd.Sig + "\tsent\t" + now.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + MiniJson.Str(d, "id");
                YsSaveStateLocked();
            }
            _ysLastAt = YsNowIso();
            return "ok";
        }

        /// <summary>
        /// Builds one candidate per barcode from the *.jpg files in the product image folder. The
        /// first letter of a file name picks the kind: b followed by a barcode, or p followed by a
        /// product id.
        /// </summary>
        private List<YsCand> YsCollect()
        {
            List<YsCand> res = new List<YsCand>();
            Dictionary<string, YsCand> bcDict = new Dictionary<string, YsCand>(StringComparer.Ordinal);
            string idir = ProductImages.Dir(_dataDir);
            if (!Directory.Exists(idir)) { return res; }
            Dictionary<string, string> supDisp = YsSupplierNames(); // 小写键 → 展示名
            List<string> files = new List<string>();
            try { files.AddRange(Directory.GetFiles(idir, "*.jpg")); } catch { return res; }
            foreach (string f in files)
            {
                string nm = Path.GetFileNameWithoutExtension(f) ?? "";
                if (nm.Length < 2) { continue; }
                char k = nm[0];
                string id = nm.Substring(1);
                ProdLite hit = null;
                bool isBcName = (k == 'b');
                lock (_prodIdxLock)
                {
                    // Barcode lookups use the lowercased id, while product-id lookups use the id
                    // as written.
                    if (isBcName && _prodByBc != null) { _prodByBc.TryGetValue(id.ToLowerInvariant(), out hit); }
                    else if (k == 'p' && _prodById != null) { _prodById.TryGetValue(id, out hit); }
                }
                // A b file takes its barcode from its name, and a p file takes it from the product
                // record; unresolved ids end up empty and fail the next check.
                string bc = isBcName ? id : ((hit != null) ? ((hit.Barcode ?? "").Trim()) : "");
                if (!StdBarcode.Is(bc)) { continue; }                 // 只有标准商品码进团队库，杜绝打小抄/抓拍污染
                if (hit != null && hit.Gone) { continue; }              // 软删商品不再贡献
                if (YunImg.HasCache(_dataDir, bc)) { continue; }    // **正门只拉不推**：收银时拉过的图不会再贡献回去，滚雪球/回音墙从源头截断
                YsCand prev;
                // A p file never replaces a barcode that is already collected, but a b file always
                // overwrites. With b123.jpg and p77.jpg both resolving to 123, the b file wins
                // whatever order the files are listed in.
                if (bcDict.TryGetValue(bc, out prev) && !isBcName) { continue; } // 更名 jpg 不抢条码锚定图
                FileInfo fi;
                try { fi = new FileInfo(f); } catch { continue; }
                if (fi.Length < 32 || fi.Length > 600000) { continue; }
                YsCand c = new YsCand();
                c.Bc = bc; c.File = f;
                // The signature is size, a dash, then UTC last-write ticks; a 48213-byte file
                // gives "48213-" followed by those ticks. Any rewrite of the file changes it and
                // triggers a resend.
                c.Sig = fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (hit != null)
                {
                    c.Name = (hit.Name ?? "").Trim();
                    if (c.Name.Length > StkExtraDays) { c.Name = c.Name.Substring(0, StkExtraDays); }
                    string su = (hit.Supplier ?? "").Trim();
                    string mapped;
                    // Supplier codes are mapped to display names through the lowercase key;
                    // unmapped codes are sent as they are.
                    if (su.Length > 0 && supDisp.TryGetValue(su.ToLowerInvariant(), out mapped)) { su = mapped; } // 供应商编号 → 展示名
                    if (su == "00" || su == "0") { su = ""; } // 哨兵值的残留
                    c.Sup = (su.Length > ProdCodeMaxLen) ? su.Substring(0, ProdCodeMaxLen) : su;
                }
                bcDict[bc] = c; // 条码命名优先；商品 id 命名只补没条码的
            }
            // The dictionary values hold at most one candidate per barcode.
            res.AddRange(bcDict.Values);
            return res;
        }

        /// <summary>
        /// Returns the lowercase supplier key to display name map filled by FillSupplierCanonMaps;
        /// the second map it fills is discarded. A missing file or any error gives an empty map.
        /// </summary>
        private Dictionary<string, string> YsSupplierNames()
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string sf = SuppliersStoreFile();
                if (!File.Exists(sf)) { return m; }
                Dictionary<string, string> c2c = new Dictionary<string, string>(StringComparer.Ordinal);
                FillSupplierCanonMaps(File.ReadAllBytes(sf), c2c, m);
            }
            catch { }
            return m;
        }

        // 拉贡献分：整张表存成 stats.json。
        private void YsPullStats()
        {
            // The stamp comes first, so a failed pull still waits a full YsStatsEvery interval
            // before the next automatic attempt.
            _ysLastStats = DateTime.UtcNow.Ticks;
            string code, machine;
            OfferWebLicence(out code, out machine); // 同 YsRunCycle
            if (code.Length == 0 || machine.Length != 8) { return; }
            int st;
            string resp = YsGet("/submit/stats", code, machine, out st);
            Dictionary<string, object> d = YsParse(resp);
            if (st != 200 || d == null) { return; } // 失败时保留上次缓存，别覆盖
            try
            {
                Directory.CreateDirectory(YsDir());
                // Only a reply that parsed as a JSON object reaches this point; it is embedded
                // verbatim beside the fetch time.
                string wrap = "{\"at\":" + JsonQuote(YsNowIso()) + ",\"stats\":" + resp.Trim() + "}";
                WriteAtomicOk(YsStatsFile(), Encoding.UTF8.GetBytes(wrap), false);
            }
            catch { }
        }

        /// <summary>
        /// Returns null for empty text, parse errors or non-object JSON, and callers treat that the
        /// same as a failed request.
        /// </summary>
        private static Dictionary<string, object> YsParse(string s)
        {
            if (string.IsNullOrEmpty(s)) { return null; }
            try { return MiniJson.Parse(s.Trim()) as Dictionary<string, object>; }
            catch { return null; }
        }

        // ---- 单连接 HTTPS（不走代理）；
        // 主机钉在 YsBase 域名，不会把授权码发到别处。----
        private string YsPost(string path, string body, string code, string machine, out int status)
        {
            // Thin wrappers over YsHttp; only POST sends a body.
            return YsHttp("POST", path, body, code, machine, out status);
        }

        private string YsGet(string path, string code, string machine, out int status)
        {
            return YsHttp("GET", path, null, code, machine, out status);
        }

        private string YsHttp(string method, string path, string body, string code, string machine, out int status)
        {
            status = 0;
            // When the base URL is not allowed, status stays 0, and every caller treats that as a
            // network failure.
            if (!YsNetAllowed()) { return null; }
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(YsBase() + path);
                r.Method = method;
                r.Timeout = 30000;
                r.ReadWriteTimeout = 30000;
                // A null proxy sends the request directly, bypassing any system proxy.
                r.Proxy = null;
                r.KeepAlive = true;
                r.ConnectionGroupName = "torrelor-yun-submit"; // 连接池复用：上传间隔 3 秒也不重新握手
                r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache); // 响应不进 HTTP 缓存
                // Turning Expect100Continue off sends the body at once rather than waiting for an
                // interim 100 response.
                try { r.ServicePoint.Expect100Continue = false; } catch { }
                // Every request carries the licence code, the machine fingerprint and the
                // anonymous shop id as headers.
                r.Headers["X-Torrelor-Lic"] = code;
                r.Headers["X-Torrelor-Machine"] = machine;
                r.Headers["X-Torrelor-Shop"] = YsAnonId();
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    r.ContentType = "application/json; charset=utf-8";
                    r.ContentLength = bytes.Length;
                    using (Stream rs = r.GetRequestStream()) { rs.Write(bytes, 0, bytes.Length); }
                }
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch (WebException we)
            {
                // HttpWebRequest throws for non-success statuses. The status and body are
                // recovered here so callers can tell 403, 429 and 503 apart, and the response is
                // closed in every case.
                HttpWebResponse fail = we.Response as HttpWebResponse;
                if (fail == null) { return null; } // 传输层失败（断网/TLS/超时）
                try
                {
                    status = (int)fail.StatusCode;
                    using (StreamReader sr = new StreamReader(fail.GetResponseStream(), Encoding.UTF8)) { return sr.ReadToEnd(); }
                }
                catch { return null; }
                finally { try { fail.Close(); } catch { } }
            }
            catch { return null; }
        }

        // ---- 收银台 HTTP：GET/POST /yun-submit ----
        // action=status 任何设备可读；
        // action=set    仅本机写开关；开启须带 agree:true + 店家登录口令；关闭随时可以；
        // action=run    仅本机回环立即同步。
        private HttpRes HandleYunSubmit(HttpReq req, string method, bool loop)
        {
            // A null request is tolerated for reading the action, which defaults to status.
            string path = req != null ? (req.Path ?? "") : "";
            string action = QueryVal(path, "action");
            try
            {
                if (action == "" || action == "status")
                {
                    // A status read with fresh=1 on the loop path raises the stats flag, so the
                    // agent refreshes stats on its next tick.
                    if (loop && QueryVal(path, "fresh") == "1") { _ysKickStats = true; } // 收银页打开时顺手刷一次（30min 照旧兜底）
                    return Json(200, YsStatusJson());
                }
                if (action == "set")
                {
                    if (!loop) { return Json(403, "{\"ok\":false,\"error\":\"local_only\"}"); }
                    if (method != "POST") { return Json(405, "{\"ok\":false}"); }
                    string b = BodyText(req.Body);
                    // On is taken as true when JsonStr returns "true" or the body contains the
                    // literal "on":true.
                    bool on = (PrinterBridge.JsonStr(b, "on") ?? "") == "true" || b.IndexOf("\"on\":true", StringComparison.Ordinal) >= 0;
                    YsCfg cur = YsGetCfg();
                    YsCfg n = new YsCfg();
                    // The agreement fields are carried over, so switching off keeps the record of
                    // the last agreement.
                    n.AgreedAt = cur.AgreedAt; n.AgreedBy = cur.AgreedBy; n.Terms = cur.Terms;
                    if (on)
                    {
                        // Enabling needs host status, explicit agreement and a valid owner
                        // password. Disabling needs none of these beyond the loop-only rule above.
                        if (!YsIsHost()) { return Json(200, "{\"ok\":false,\"error\":\"slave\"}"); }
                        // 未勾选同意时 agree 为 false。
                        bool agree = b.IndexOf("\"agree\":true", StringComparison.Ordinal) >= 0;
                        if (!agree) { return Json(200, "{\"ok\":false,\"error\":\"agree\"}"); }
                        string pass = ShopTicketSync.JsonStr(b, "pass") ?? "";
                        string who;
                        if (!LoyAnyOwnerPassOk(pass, out who)) { return Json(200, "{\"ok\":false,\"error\":\"auth\"}"); }
                        n.On = true;
                        n.AgreedAt = YsNowIso();
                        n.AgreedBy = who ?? "";
                        n.Terms = YsTermsVer;
                    }
                    else
                    {
                        n.On = false;
                    }
                    if (!YsSaveCfg(n)) { return Json(200, "{\"ok\":false,\"error\":\"disk\"}"); }
                    // Enabling flags a scan and a stats pull and starts the agent if needed. A
                    // newly started thread still waits its first minute, and the scan still waits
                    // for a quiet cashier.
                    if (n.On) { _ysKick = true; _ysKickStats = true; StartYunSubmitAgent(); }
                    return Json(200, YsStatusJson());
                }
                if (action == "run")
                {
                    // A manual run needs both the loop flag and a loopback remote address.
                    if (!loop || !IsLoopbackIp(req.RemoteIp)) { return Json(403, "{\"ok\":false}"); }
                    if (!YsGetCfg().On) { return Json(200, "{\"ok\":false,\"error\":\"off\"}"); }
                    // A forced run skips the interval and quiet-cashier checks, but still returns
                    // "busy" if another cycle holds the gate.
                    string r = YsRunCycle(true); // 手动=立即同步；回环才可触发
                    // Stats are pulled right after the run whatever its result, so the returned
                    // status shows current contribution figures.
                    YsPullStats();
                    return Json(200, "{\"ok\":true,\"run\":" + JsonQuote(r) + ",\"status\":" + YsStatusJson() + "}");
                }
            }
            catch (Exception ex) { return Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}"); }
            // Any unrecognized action falls through to 400.
            return Json(400, "{\"ok\":false,\"error\":\"action\"}");
        }
    }
}
