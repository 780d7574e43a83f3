/*
 * Two features share this partial class: chain-alert Web Push to registered device tokens, and
 * on-disk storage for loyalty settings and loyalty state. Push state is a device list plus a
 * global millisecond watermark, loaded lazily by ChainPushEnsureLoaded, guarded by _chpLock and
 * written back by ChainPushSave. ChainPushApi registers or revokes devices. ChainPushTick, called
 * from polling, collects buffered alerts newer than the watermark and hands them to ChainPushRun
 * on a thread-pool worker. That worker sends merged per-device messages in batches, drops rejected
 * tokens and advances watermarks through ChainPushMark. The loyalty half reads loosely typed JSON
 * fields into in-memory collections on first use, and its serializers write back the same keys the
 * loader reads.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ServiceProcess;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== 现代页：链管 Web Push =====
        // 链告警由桌面经推送中继直发到已注册的设备标记（存于 ChainPushFile()）。

        // 只在尚未加载时读盘；首启（无文件）从当前时刻起算。
        private void ChainPushEnsureLoaded()
        {
            lock (_chpLock)
            {
                // The flag is set before the file is read, so this method does not read the file
                // again, even when it is missing or holds nothing usable.
                if (_chpLoaded) return;
                _chpLoaded = true;
                var o = WsReadJsonFile(ChainPushFile());
                if (o == null) { _chpLast = ChainNowMs(); return; }   // 首启起算（不补投旧窗）
                // last is the global watermark in milliseconds; buffered alerts with At greater
                // than it have not yet been considered for delivery.
                _chpLast = (long)WsNum(o, "last");
                foreach (object dx in WsArr(WsGet(o, "devs")))
                {
                    var d = dx as Dictionary<string, object>;
                    if (d == null) continue;
                    var dev = new ChpDev();
                    dev.Dev = WsStr(d, "dev"); dev.Tok = WsStr(d, "tok");
                    dev.Lang = ChpLang(WsStr(d, "lang"));
                    dev.User = WsStr(d, "user");
                    dev.Since = (long)WsNum(d, "since");
                    dev.Ok = (long)WsNum(d, "ok");
                    dev.Reg = (long)WsNum(d, "reg");
                    // Entries without a token are dropped on load, while an empty device id is
                    // kept.
                    if (dev.Tok.Length > 0) _chpDevs.Add(dev);
                }
            }
        }

        /// <summary>
        /// The JSON is built under the lock so it is a consistent snapshot, and it is written after
        /// the lock is released; write errors are swallowed, so the in-memory list stays
        /// authoritative until a later save succeeds.
        /// </summary>
        private void ChainPushSave()
        {
            var sb = new StringBuilder();
            lock (_chpLock)
            {
                // The v field is written but not read back by ChainPushEnsureLoaded.
                sb.Append("{\"v\":1,\"last\":").Append(_chpLast.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"devs\":[");
                for (int i = 0; i < _chpDevs.Count; i++)
                {
                    var d = _chpDevs[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"dev\":").Append(JsonQuote(d.Dev))
                      .Append(",\"tok\":").Append(JsonQuote(d.Tok))
                      .Append(",\"lang\":").Append(JsonQuote(d.Lang))
                      .Append(",\"user\":").Append(JsonQuote(d.User))
                      .Append(",\"since\":").Append(d.Since.ToString(CultureInfo.InvariantCulture))
                      .Append(",\"ok\":").Append(d.Ok.ToString(CultureInfo.InvariantCulture))
                      .Append(",\"reg\":").Append(d.Reg.ToString(CultureInfo.InvariantCulture))
                      .Append('}');
                }
                sb.Append("]}");
            }
            try { WriteAtomic(ChainPushFile(), Encoding.UTF8.GetBytes(sb.ToString())); } catch { }
        }

        private static string ChpLang(string l)
        {
            l = (l ?? "").Trim().ToLowerInvariant();
            // Anything other than zh or ca, including null or empty, becomes es; for example " ZH
            // " gives zh and "en" gives es.
            return (l == "zh" || l == "ca") ? l : "es";
        }

        // POST /hapi/chain/push：op=pushreg 注册（on:true）或撤销（on:false）本设备的推送标记。
        private HttpRes ChainPushApi(string op, Dictionary<string, object> body, HttpReq req)
        {
            // Null means this handler does not apply, so the caller can fall through to other
            // handling.
            if (op != "pushreg" || body == null) return null;
            ChainPushEnsureLoaded();
            string tok = WsStr(body, "token").Trim();
            // A missing on field means register; only an explicit false revokes.
            bool on = !body.ContainsKey("on") || WsBool(body, "on");
            string did = (req.DeviceId ?? "").Trim();
            // An empty token is allowed so a revoke can go by device id alone, but a non-empty
            // token must match ChpTokRe or the request gets a 400.
            if (tok.Length > 0 && !ChpTokRe.IsMatch(tok))
                return Json(400, "{\"ok\":false,\"error\":\"token\"}");
            if (did.Length == 0)
                did = tok.Length > 0 ? "tok-" + Sha256Hex(Encoding.UTF8.GetBytes(tok)).Substring(0, 16) : "";
            long now = ChainNowMs();
            int n;
            lock (_chpLock)
            {
                // 同一 token（设备换号/重注册）或 同一设备改 token：先摘掉旧条，避免重复投达
                ChpDev keep = null;
                // The loop runs backwards so RemoveAt does not shift entries still to be visited.
                // When registering, the first same-device entry found is reused; every other
                // same-device entry and any entry with the same token is removed. When revoking,
                // all of them are removed.
                for (int i = _chpDevs.Count - 1; i >= 0; i--)
                {
                    ChpDev d = _chpDevs[i];
                    bool dup = d.Dev == did && did.Length > 0;
                    if (dup && on && tok.Length > 0 && keep == null) keep = d;   // 复用条，保 since/ok 游标
                    else if (dup || (tok.Length > 0 && d.Tok == tok)) _chpDevs.RemoveAt(i);
                }
                if (on && tok.Length > 0)
                {
                    if (keep == null)
                    {
                        keep = new ChpDev();
                        // A new entry starts Since and Ok at now, so ChainPushRun never sends it
                        // alerts older than its registration.
                        keep.Dev = did; keep.Since = now; keep.Ok = now;
                        _chpDevs.Add(keep);
                    }
                    keep.Tok = tok; keep.Lang = ChpLang(WsStr(body, "lang"));
                    // Reg is refreshed on every registration; expiry and the size cap below both
                    // rank entries by it.
                    keep.User = (req.UserName ?? "").Trim(); keep.Reg = now;
                    // 60 天未续期的标记丢弃；总量封顶
                    _chpDevs.RemoveAll(x => now - x.Reg > (long)60 * 24 * 3600 * 1000);
                    // Above 20 entries, the one with the smallest Reg is removed each time, with
                    // ties going to the lower index; the entry just registered has Reg = now, so
                    // it is among the newest.
                    while (_chpDevs.Count > 20)
                    {
                        int oi = 0;
                        for (int i = 1; i < _chpDevs.Count; i++) if (_chpDevs[i].Reg < _chpDevs[oi].Reg) oi = i;
                        _chpDevs.RemoveAt(oi);
                    }
                }
                n = _chpDevs.Count;
            }
            // The save runs even when the call changed nothing.
            ChainPushSave();
            // on reports whether a registration actually happened, n is the device count after the
            // change, and err carries the last relay error text.
            return Json(200, "{\"ok\":true,\"on\":" + (on && tok.Length > 0 ? "true" : "false")
                + ",\"n\":" + n + ",\"err\":" + JsonQuote(_chpErr) + "}");
        }

        // 只处理 on:false 的撤销请求（需带设备号或 token）；其余返回 null，走常规路径。
        private HttpRes ChainPushUnregNonOwner(HttpReq req, string method)
        {
            // Only a POST whose body is at most 4096 bytes is examined here.
            if (method != "POST" || req.Body == null || req.Body.Length > 4096) return null;
            var body = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
            // Registrations and anything without an explicit on:false return null, so they follow
            // the normal path.
            if (body == null || WsStr(body, "op") != "pushreg" || !body.ContainsKey("on") || WsBool(body, "on"))
                return null;
            if ((req.DeviceId ?? "").Trim().Length == 0 && WsStr(body, "token").Trim().Length == 0)
                return null;
            var resp = ChainPushApi("pushreg", body, req);
            // The revoke response is marked NoStore.
            if (resp != null) resp.NoStore = true;
            return resp;
        }

        // 清掉该设备的链推送标记。
        private void ChainPushDropDev(string devId)
        {
            string dev = (devId ?? "").Trim();
            if (dev.Length == 0) return;
            ChainPushEnsureLoaded();
            int n;
            lock (_chpLock)
            {
                n = _chpDevs.RemoveAll(d => d.Dev == dev);
            }
            // The file is rewritten only when at least one entry was removed.
            if (n > 0) ChainPushSave();
        }

        // 在 JSON 对象开头注入本设备的 pushAt（毫秒，= ok 水位）。
        private string ChainPushAddAt(string json, HttpReq req)
        {
            ChainPushEnsureLoaded();
            string dev = (req.DeviceId ?? "").Trim();
            long ok = 0;
            if (dev.Length > 0)
            {
                lock (_chpLock)
                    foreach (ChpDev d in _chpDevs) if (d.Dev == dev) ok = d.Ok;
            }
            if (ok <= 0 || json == null || !json.StartsWith("{", StringComparison.Ordinal)) return json;
            // For example, with ok 5000 and json {"a":1}, the result is {"pushAt":5000,"a":1}.
            return "{\"pushAt\":" + ok.ToString(CultureInfo.InvariantCulture) + "," + json.Substring(1);
        }

        // 轮询里调：把环形缓冲里 > last 的条目按设备包成消息投出去；节流 15 s；
        // 整批失败指数退避，「未知 token」摘掉；投送后推进全局 last 与本机 ok。
        private void ChainPushTick(long now)
        {
            // Skips while a worker is running or until _chpWaitMs has passed since the last
            // attempt; that wait is 15 s after a completed run and grows on retryable failures.
            if (_chpBusy || now - _chpTryMs < _chpWaitMs) return;
            ChainPushEnsureLoaded();
            var fresh = new List<ChalItem>();
            long since; lock (_chpLock) since = _chpLast;
            lock (_chalLock)
                foreach (ChalItem c in _chalItems) if (c.At > since) fresh.Add(c);
            if (fresh.Count == 0) return;
            // newest is taken before the age filter, so the watermark also moves past stale items
            // that are never sent.
            long newest = fresh[0].At;                       // 缓冲头是最新
            var devs = new List<ChpDev>();
            // The list is copied, but the ChpDev objects stay shared, so Ok updates from the
            // worker reach the live entries.
            lock (_chpLock) foreach (ChpDev d in _chpDevs) devs.Add(d);
            // 2 h is 7,200,000 ms.
            fresh.RemoveAll(c => now - c.At > 2L * 3600 * 1000);   // 超过 2 h 的旧告警不投
            if (devs.Count == 0 || fresh.Count == 0) { ChainPushMark(newest, null); return; }
            // Busy and the try time are set before queuing, so the next tick does not start a
            // second worker.
            _chpBusy = true;
            _chpTryMs = now;
            ThreadPool.QueueUserWorkItem(delegate (object st)
            {
                // If the worker throws, the wait becomes 60 s; finally always clears the busy
                // flag.
                try { ChainPushRun(fresh, devs, newest); }
                catch { _chpWaitMs = 60000; }
                finally { _chpBusy = false; }
            });
        }

        // 水位推进 + 持久化：没有设备或没有可投条目时也把全局 last 推到最新，
        // 免得旧条目日后被当新事件补投。
        private void ChainPushMark(long newest, List<ChpDev> okDevs)
        {
            lock (_chpLock)
            {
                // Watermarks only move forward; with okDevs null, only the global one is advanced.
                if (newest > _chpLast) _chpLast = newest;
                if (okDevs != null) foreach (ChpDev d in okDevs) if (newest > d.Ok) d.Ok = newest;
            }
            ChainPushSave();
        }

        private void ChainPushRun(List<ChalItem> fresh, List<ChpDev> devs, long newest)
        {
            var msgs = new List<string>();
            var order = new List<ChpDev>();                  // msgs[i] ↔ order[i]
            foreach (ChpDev d in devs)
            {
                // Devices whose user fails KbOwnerOk get no message, and their Ok is not advanced.
                if (!KbOwnerOk(d.User)) continue;
                var its = new List<ChalItem>();
                // Each device gets only items newer than both Since and Ok; for example, with
                // Since 1000 and Ok 5000, items at 4000 and 6000 yield only the 6000 one.
                foreach (ChalItem c in fresh) if (c.At > Math.Max(d.Since, d.Ok)) its.Add(c);
                if (its.Count == 0) continue;
                msgs.Add(ChpMsgJson(d, its));
                order.Add(d);
            }
            if (msgs.Count == 0) { ChainPushMark(newest, null); return; }
            var okDevs = new List<ChpDev>();
            var bad = new List<string>();
            // Messages go to the relay 20 per call; 45 messages make three calls carrying 20, 20
            // and 5.
            for (int i = 0; i < msgs.Count; i += 20)
            {
                var req = new StringBuilder("{\"msgs\":[");
                for (int j = i; j < msgs.Count && j < i + 20; j++)
                {
                    if (j > i) req.Append(',');
                    req.Append(msgs[j]);
                }
                req.Append("]}");
                int http;
                string resp = ChainCall("fcm", req.ToString(), 30000, out http);
                // No response, 429, or 5xx other than 503 count as retryable. The wait doubles
                // with a 30 s floor and a 600 s ceiling, so 15000 becomes 30000, then 60000,
                // 120000 and so on, up to 600000.
                if (http == 0 || http == 429 || http >= 500 && http != 503)
                {
                    _chpErr = http == 0 ? "net" : "http " + http;
                    _chpWaitMs = Math.Min(Math.Max(_chpWaitMs * 2, 30000), 600000);
                    // Devices from earlier successful batches keep their progress, so when the
                    // global watermark holds and the next run rebuilds messages, their Ok filter
                    // skips alerts they already received.
                    if (okDevs.Count > 0) ChainPushMarkDevs(okDevs, newest);   // 先前批次别被撤回
                    return;                                  // 整批失败：全局 last 不推进 ⇒ 下个周期重投
                }
                Dictionary<string, object> o = null;
                try { o = MiniJson.Parse(resp ?? "") as Dictionary<string, object>; } catch { o = null; }
                // Any other failure, including 503, a non-200 status, an unparsable body or
                // ok:false, skips only this batch; the loop goes on, and ChainPushMark at the end
                // still advances the global watermark.
                if (http != 200 || o == null || !WsBool(o, "ok"))
                {
                    _chpErr = o != null ? WsStr(o, "error") : "http " + http;
                    continue;                                // 这批没投出去：这些设备的 ok 不推进
                }
                // bad lists tokens the relay rejected; those devices are left out of okDevs and
                // removed below.
                foreach (object b in WsArr(WsGet(o, "bad"))) { string t = b as string; if (!string.IsNullOrEmpty(t)) bad.Add(t); }
                // order[j] is the device for msgs[j], so a batch's devices are found by the same
                // indexes.
                for (int j = i; j < msgs.Count && j < i + 20; j++) if (bad.IndexOf(order[j].Tok) < 0) okDevs.Add(order[j]);
                _chpErr = "";
            }
            // Reaching here resets the throttle to 15 s, even if some batches were skipped.
            _chpWaitMs = 15000;
            if (bad.Count > 0)
                lock (_chpLock) _chpDevs.RemoveAll(x => bad.IndexOf(x.Tok) >= 0);
            ChainPushMark(newest, okDevs);
        }

        /// <summary>
        /// Advances only the given devices' Ok and saves, leaving the global watermark unchanged so
        /// the alerts are offered again next cycle.
        /// </summary>
        private void ChainPushMarkDevs(List<ChpDev> okDevs, long newest)
        {
            lock (_chpLock) foreach (ChpDev d in okDevs) if (newest > d.Ok) d.Ok = newest;
            ChainPushSave();
        }

        // 一条设备合并消息（tab alerts|brief、kind 合并时 multi）。
        // 几条告警合一条：一条 = 一次系统通知
        private static string ChpMsgJson(ChpDev d, List<ChalItem> its)
        {
            // Language index 0 is zh, 1 is es and 2 is ca, matching the argument order of ChalT
            // and the layout of each item's T array.
            int li = d.Lang == "zh" ? 0 : d.Lang == "ca" ? 2 : 1;
            // The daily-summary head and tab are used only when there is exactly one item and its
            // kind is brief.
            bool brief = its.Count == 1 && its[0].Kind == "brief";
            string[] head = brief ? ChalT("恒达连锁早报", "Resumen diario TORRELOR", "Resum diari TORRELOR")
                                  : ChalT("恒达连锁提醒", "Aviso de cadena TORRELOR", "Avís de cadena TORRELOR");
            // Several items add a count to the title, for example " (3)" for three.
            string title = head[li] + (its.Count > 1 ? " (" + its.Count + ")" : "");
            var sb = new StringBuilder();
            // At most the first four items become body lines; each uses the device's language,
            // then falls back to index 1, then index 0, then empty.
            for (int i = 0; i < its.Count && i < 4; i++)
            {
                string[] T = its[i].T ?? new string[0];
                string s = T.Length > li && !string.IsNullOrEmpty(T[li]) ? T[li]
                         : T.Length > 1 && !string.IsNullOrEmpty(T[1]) ? T[1]
                         : T.Length > 0 ? T[0] : "";
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(s);
            }
            // Bodies longer than 390 chars are cut to 390 and end in an ellipsis.
            string body = sb.Length > 390 ? sb.ToString(0, 390) + "…" : sb.ToString();
            // kind 只放行 [a-z]{0,12}，其余清空。
            string kind = its.Count == 1 ? its[0].Kind : "multi";
            if (!Regex.IsMatch(kind ?? "", "^[a-z]{0,12}$")) kind = "";
            return "{\"to\":" + JsonQuote(d.Tok) + ",\"title\":" + JsonQuote(title)
                + ",\"body\":" + JsonQuote(body) + ",\"tab\":" + JsonQuote(brief ? "brief" : "alerts")
                + ",\"kind\":" + JsonQuote(kind) + ",\"ttl\":" + (brief ? "43200" : "21600") + "}";
        }

        // ================================================================
        // ===== 会员积分（loyalty / loyalty-settings） ==================
        // ================================================================
        //
        //   loyalty-settings.json — 开关、积分汇率、兑换、等级奖励、有效期、更新时间
        //   loyalty.json          — 会员档案 + 销售账本（按 uid 去重）+ 兑换记录 + 全局版本号
        //   loyalty-log.jsonl     — 积分日志

        private string LoySettingsFile()
        {
            // All three loyalty files live in the StoreDir() directory.
            return Path.Combine(StoreDir(), "loyalty-settings.json");
        }

        private string LoyFile()
        {
            return Path.Combine(StoreDir(), "loyalty.json");
        }

        private string LoyLogFile()
        {
            return Path.Combine(StoreDir(), "loyalty-log.jsonl");
        }

        private static string LoyNum(double n)
        {
            // Rounds to two decimals and drops trailing zeros in invariant format: 3.456 gives
            // "3.46", 2.0 gives "2" and 2.5 gives "2.5".
            return Math.Round(n, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static double LoyDbl(string json, string key, double def)
        {
            string raw = ShopTicketSync.JsonBare(json, key);
            // A missing or unparsable value, NaN or infinity all give def.
            if (string.IsNullOrEmpty(raw)) return def;
            double v;
            if (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v))
                return v;
            return def;
        }

        private static int LoyInt(string json, string key, int def)
        {
            // NaN as the default marks a missing value apart from a real zero. Values are clamped
            // to the range from -1073741824 to 1073741823, and Math.Round rounds half to even, so
            // 2.5 gives 2 and 3.5 gives 4.
            double v = LoyDbl(json, key, double.NaN);
            if (double.IsNaN(v)) return def;
            if (v > 1073741823) return 1073741823;
            if (v < -1073741824) return -1073741824;
            return (int)Math.Round(v);
        }

        private static bool LoyBool(string json, string key)
        {
            string raw = ShopTicketSync.JsonBare(json, key);
            // Only the bare tokens true or 1 count as true; any other value, or a missing key, is
            // false.
            return raw == "true" || raw == "1";
        }

        // 取前 10 位并校验为 yyyy-MM-dd，否则返回空。
        private static string LoyDay(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length < 10) return "";
            s = s.Substring(0, 10);
            DateTime t;
            // The exact format check also rejects impossible calendar days, such as month 13.
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                return "";
            return s;
        }

        private static string LoyNow()
        {
            // Local time without a zone, formatted as text.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // 只在尚未加载时读盘；读盘失败记下 _loyLoadBad，下次成功加载前先清掉内存里的残留状态。
        private void LoyEnsureLoaded()
        {
            if (_loyLoaded) return;
            byte[] setBytes, stateBytes;
            // If either file cannot be read, loading is marked bad and _loyLoaded stays false, so
            // the next call tries again.
            if (!ReadStoreForWrite(LoySettingsFile(), out setBytes) || !ReadStoreForWrite(LoyFile(), out stateBytes))
            {
                _loyLoadBad = true;
                return;
            }
            // Clears leftover state from before the failure, so that state is not merged with what
            // is read now.
            if (_loyLoadBad)
            {
                _loyCust.Clear();
                _loySales.Clear();
                _loySaleOrder.Clear();
                _loyByTno.Clear();
                _loyWebDrop.Clear();
                _loyReqDone.Clear();
                _loyReqOrder.Clear();
                _loyRev = 0;
                _loyLoadBad = false;
            }
            // Marked loaded before parsing, so a parse error is not retried; whatever was read
            // before the error is kept.
            _loyLoaded = true;
            try
            {
                string setText = setBytes != null ? Encoding.UTF8.GetString(setBytes) : "";
                // Strips a UTF-8 byte order mark so the text starts at the JSON.
                if (setText.Length > 0 && setText[0] == '\uFEFF') setText = setText.Substring(1);
                _loySet = LoyParseSettings(setText);
            }
            catch { _loySet = new LoySettings(); }
            try
            {
                // With no state data, everything stays empty while the parsed settings still
                // apply.
                if (stateBytes == null) return;
                string text = Encoding.UTF8.GetString(stateBytes);
                long rev;
                // rev is read only from the first 200 chars, near the top-level key; if parsing
                // fails, rev is 0.
                long.TryParse(ShopTicketSync.JsonBare(text.Length > 200 ? text.Substring(0, 200) : text, "rev"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out rev);
                _loyRev = rev;

                List<string> custs = ShopTicketSync.ObjectsInArray(stateBytes, "customers");
                for (int i = 0; i < custs.Count; i++)
                {
                    var c = new LoyCust();
                    c.Id = LoyInt(custs[i], "id", 0);
                    // Customers with id 0 or less are skipped; a later record with the same id
                    // replaces the earlier one.
                    if (c.Id <= 0) continue;
                    c.Spent = LoyDbl(custs[i], "spent", 0);
                    c.Visits = LoyInt(custs[i], "visits", 0);
                    c.Last = ShopTicketSync.JsonStr(custs[i], "last");
                    c.Points = LoyInt(custs[i], "points", 0);
                    c.PtsAt = ShopTicketSync.JsonStr(custs[i], "ptsAt");
                    c.CKey = ShopTicketSync.JsonStr(custs[i], "ckey");
                    c.Web = ShopTicketSync.JsonStr(custs[i], "web");
                    c.WebHash = ShopTicketSync.JsonStr(custs[i], "webHash");
                    _loyCust[c.Id] = c;
                }

                List<string> sales = ShopTicketSync.ObjectsInArray(stateBytes, "sales");
                for (int i = 0; i < sales.Count; i++)
                {
                    var s = new LoySale();
                    s.Uid = ShopTicketSync.JsonStr(sales[i], "uid");
                    // Sales without a uid, or with a uid already seen, are skipped, so the first
                    // record wins.
                    if (s.Uid.Length == 0 || _loySales.ContainsKey(s.Uid)) continue;
                    s.Cid = LoyInt(sales[i], "cid", 0);
                    s.Tno = ShopTicketSync.JsonStr(sales[i], "tno");
                    s.Time = ShopTicketSync.JsonStr(sales[i], "time");
                    s.Total = LoyDbl(sales[i], "tot", 0);
                    s.Basis = LoyDbl(sales[i], "basis", 0);
                    s.Base = LoyInt(sales[i], "base", 0);
                    s.Bonus = LoyInt(sales[i], "bonus", 0);
                    s.TierMin = LoyDbl(sales[i], "tier", 0);
                    s.Refunded = LoyDbl(sales[i], "refd", 0);
                    s.BaseBack = LoyInt(sales[i], "baseBack", 0);
                    s.BonusBack = LoyBool(sales[i], "bonusBack");
                    s.Refund = LoyBool(sales[i], "rf");
                    s.Pts = LoyInt(sales[i], "pts", 0);
                    LoyIndexSale(s);
                }

                List<string> redeems = ShopTicketSync.ObjectsInArray(stateBytes, "redeems");
                for (int i = 0; i < redeems.Count; i++)
                {
                    string reqId = ShopTicketSync.JsonStr(redeems[i], "req");
                    string resp = ShopTicketSync.JsonStr(redeems[i], "resp");
                    // Only cached responses that look like JSON objects are kept, and only the
                    // first one per request id; _loyReqOrder keeps the order they are written back
                    // in.
                    if (reqId.Length == 0 || resp.Length < 2 || resp[0] != '{' || _loyReqDone.ContainsKey(reqId)) continue;
                    _loyReqDone[reqId] = resp;
                    _loyReqOrder.Add(reqId);
                }

                // webDrop is read as the text between the first [ after the key and the next ],
                // split on commas, with quotes trimmed; each entry must pass LoyTokOk and appear
                // only once.
                int at = text.IndexOf("\"webDrop\"", StringComparison.Ordinal);
                if (at >= 0)
                {
                    int open = text.IndexOf('[', at);
                    int close = open >= 0 ? text.IndexOf(']', open) : -1;
                    if (open >= 0 && close > open)
                    {
                        string inner = text.Substring(open + 1, close - open - 1);
                        foreach (string part in inner.Split(','))
                        {
                            string tok = part.Trim().Trim('"');
                            if (LoyTokOk(tok) && !_loyWebDrop.Contains(tok)) _loyWebDrop.Add(tok);
                        }
                    }
                }
            }
            catch { }
        }

        private void LoyIndexSale(LoySale s)
        {
            _loySales[s.Uid] = s;
            _loySaleOrder.Add(s);
            // Refund records and sales without a ticket number stay out of the ticket index; a
            // later sale with the same compact key replaces the earlier mapping.
            if (!s.Refund && s.Tno.Length > 0)
                _loyByTno[ShopTicketSync.CompactTicketKey(s.Tno)] = s.Uid;
        }

        private static LoySettings LoyParseSettings(string raw)
        {
            var s = new LoySettings();
            if (string.IsNullOrEmpty(raw)) return s;
            // Top-level fields come from the stripped copy, but the tiers are read from the raw
            // text.
            string flat = LoyStripTiers(raw);
            s.On = LoyBool(flat, "on");
            s.EurPerPt = LoyDbl(flat, "eurPerPt", 1);
            // Out-of-range rates fall back to their defaults; for example, eurPerPt 0 becomes 1
            // and redeemEur 0 becomes 5.
            if (s.EurPerPt < 0.01 || s.EurPerPt > BhStockMax) s.EurPerPt = 1;
            s.RedeemPts = LoyInt(flat, "redeemPts", 100);
            if (s.RedeemPts < 1) s.RedeemPts = 1;
            s.RedeemEur = LoyDbl(flat, "redeemEur", 5);
            if (s.RedeemEur < 0.01 || s.RedeemEur > BhStockMax) s.RedeemEur = 5;
            s.MinPts = LoyInt(flat, "minPts", 100);
            if (s.MinPts < 0) s.MinPts = 0;
            s.ExpireMonths = LoyInt(flat, "expireMonths", 0);
            if (s.ExpireMonths < 0) s.ExpireMonths = 0;
            // ExpireMonths is clamped to the range from 0 to StkExtraDays.
            if (s.ExpireMonths > StkExtraDays) s.ExpireMonths = StkExtraDays;
            s.UpdatedAt = ShopTicketSync.JsonStr(flat, "updatedAt");
            List<string> tiers = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(raw), "tiers");
            // At most 10 tiers are kept; a tier whose min or bonus is not above 0 and at most
            // 1000000 is skipped and does not count toward the 10.
            for (int i = 0; i < tiers.Count && s.Tiers.Count < 10; i++)
            {
                var t = new LoyTier();
                t.Min = LoyDbl(tiers[i], "min", 0);
                t.Bonus = LoyInt(tiers[i], "bonus", 0);
                t.From = LoyDay(ShopTicketSync.JsonStr(tiers[i], "from"));
                t.To = LoyDay(ShopTicketSync.JsonStr(tiers[i], "to"));
                if (t.Min > 0 && t.Min <= 1000000 && t.Bonus > 0 && t.Bonus <= 1000000)
                    s.Tiers.Add(t);
            }
            return s;
        }

        // 把 "tiers":[…] 换成占位，免得顶层取值读到等级里的同名字段。
        private static string LoyStripTiers(string raw)
        {
            // Counts bracket depth from the first [ after the key and replaces the key and its
            // array with "tiers_":0; for example, {"on":true,"tiers":[{"min":50}],"minPts":10}
            // becomes {"on":true,"tiers_":0,"minPts":10}. Unbalanced brackets leave the text
            // unchanged.
            int at = raw.IndexOf("\"tiers\"", StringComparison.Ordinal);
            if (at < 0) return raw;
            int open = raw.IndexOf('[', at);
            if (open < 0) return raw;
            int depth = 0;
            for (int i = open; i < raw.Length; i++)
            {
                if (raw[i] == '[') depth++;
                else if (raw[i] == ']')
                {
                    depth--;
                    if (depth == 0) return raw.Substring(0, at) + "\"tiers_\":0" + raw.Substring(i + 1);
                }
            }
            return raw;
        }

        /// <summary>
        /// Writes the same keys LoyParseSettings reads, so saved settings load back into the same
        /// values, apart from the two-decimal rounding of LoyNum.
        /// </summary>
        private static string LoySettingsJson(LoySettings s)
        {
            var sb = new StringBuilder();
            sb.Append("{\"on\":").Append(s.On ? "true" : "false");
            sb.Append(",\"eurPerPt\":").Append(LoyNum(s.EurPerPt));
            sb.Append(",\"redeemPts\":").Append(s.RedeemPts);
            sb.Append(",\"redeemEur\":").Append(LoyNum(s.RedeemEur));
            sb.Append(",\"minPts\":").Append(s.MinPts);
            sb.Append(",\"expireMonths\":").Append(s.ExpireMonths);
            sb.Append(",\"updatedAt\":").Append(JsonQuote(s.UpdatedAt ?? ""));
            sb.Append(",\"tiers\":[");
            for (int i = 0; i < s.Tiers.Count; i++)
            {
                LoyTier t = s.Tiers[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"min\":").Append(LoyNum(t.Min))
                  .Append(",\"bonus\":").Append(t.Bonus)
                  .Append(",\"from\":").Append(JsonQuote(t.From))
                  .Append(",\"to\":").Append(JsonQuote(t.To))
                  .Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Reads the shared loyalty collections without taking a lock itself. Customers come out in
        /// dictionary enumeration order, while sales keep _loySaleOrder order.
        /// </summary>
        private string LoyStateJsonLocked()
        {
            var sb = new StringBuilder();
            sb.Append("{\"rev\":").Append(_loyRev).Append(",\"customers\":[");
            bool first = true;
            foreach (LoyCust c in _loyCust.Values)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":").Append(c.Id)
                  .Append(",\"spent\":").Append(LoyNum(c.Spent))
                  .Append(",\"visits\":").Append(c.Visits)
                  .Append(",\"last\":").Append(JsonQuote(c.Last))
                  .Append(",\"points\":").Append(c.Points)
                  .Append(",\"ptsAt\":").Append(JsonQuote(c.PtsAt))
                  .Append(",\"ckey\":").Append(JsonQuote(c.CKey))
                  .Append(",\"web\":").Append(JsonQuote(c.Web))
                  .Append(",\"webHash\":").Append(JsonQuote(c.WebHash))
                  .Append('}');
            }
            sb.Append("],\"sales\":[");
            for (int i = 0; i < _loySaleOrder.Count; i++)
            {
                LoySale s = _loySaleOrder[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"uid\":").Append(JsonQuote(s.Uid))
                  .Append(",\"cid\":").Append(s.Cid)
                  .Append(",\"tno\":").Append(JsonQuote(s.Tno))
                  .Append(",\"time\":").Append(JsonQuote(s.Time))
                  .Append(",\"tot\":").Append(LoyNum(s.Total))
                  .Append(",\"basis\":").Append(LoyNum(s.Basis))
                  .Append(",\"base\":").Append(s.Base)
                  .Append(",\"bonus\":").Append(s.Bonus)
                  .Append(",\"tier\":").Append(LoyNum(s.TierMin))
                  .Append(",\"refd\":").Append(LoyNum(s.Refunded))
                  .Append(",\"baseBack\":").Append(s.BaseBack)
                  .Append(",\"bonusBack\":").Append(s.BonusBack ? "true" : "false")
                  .Append(",\"rf\":").Append(s.Refund ? "true" : "false")
                  .Append(",\"pts\":").Append(s.Pts)
                  .Append('}');
            }
            sb.Append("],\"webDrop\":[");
            for (int i = 0; i < _loyWebDrop.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonQuote(_loyWebDrop[i]));
            }
            sb.Append("]");
            sb.Append(",\"redeems\":[");
            for (int i = 0; i < _loyReqOrder.Count; i++)
            {
                string reqId = _loyReqOrder[i];
                string resp;
                if (!_loyReqDone.TryGetValue(reqId, out resp)) continue;
                // A comma is added unless the text so far still ends at the opening bracket,
                // because skipped request ids make the loop index unreliable for spotting the
                // first entry.
                if (sb[sb.Length - 1] != '[') sb.Append(',');
                sb.Append("{\"req\":").Append(JsonQuote(reqId))
                  .Append(",\"resp\":").Append(JsonQuote(resp))
                  .Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private void LoySaveLocked()
        {
            LoySaveLockedOk();
        }
    }
}
