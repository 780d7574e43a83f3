/*
 * Serves the /api/merma write-off endpoint and the /api/outbound and /api/held-outbounds
 * endpoints, each of which first checks pairing, the access code and the HTTP method. When
 * HubKind() is "slave", the request is relayed to the master's URL; otherwise it is handled here.
 * For merma, the caller is resolved once into an MmWho whose flags (Rec, Rpt, Cost, Pdf, All)
 * decide which ops are allowed and which cost fields are written. Held outbound orders live in one
 * {"holds":[...]} file that is read and rewritten under _ckHoldLock, and a failed or suspicious
 * read blocks every write. OutboundMonthJson sums this month's outbound orders by reason and adds
 * supplier returns read from the store folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Path of the merma JSON Lines file inside the store directory.
        /// </summary>
        string MermaFile() { return Path.Combine(StoreDir(), "merma.jsonl"); }

        /// <summary>
        /// Exactly five reason codes pass, and the match is case-sensitive, so an upper-case
        /// variant is rejected.
        /// </summary>
        static bool MermaReasonOk(string r) { return r == "rot" || r == "exp" || r == "brk" || r == "tas" || r == "oth"; }
        /// <summary>
        /// Returns the trimmed uid when it is 6 to 64 characters of ASCII letters, digits, '-' or
        /// '_', and "" otherwise, null included; for example "  ab-123 " gives "ab-123" and "ab12"
        /// (4 chars) gives "".
        /// </summary>
        static string MermaUidOk(string u)
        {
            u = (u ?? "").Trim();
            if (u.Length < 6 || u.Length > 64) return "";
            for (int i = 0; i < u.Length; i++)
            {
                char c = u[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_';
                if (!ok) return "";
            }
            return u;
        }
        /// <summary>
        /// Formats a quantity with at most three decimals in invariant culture, rounding half away
        /// from zero: 0.0625 becomes 62.5 thousandths, rounds to 63 and prints "0.063", while 3.0
        /// prints "3". NaN, infinities and anything that rounds to zero print "0", so a tiny
        /// negative never shows a sign.
        /// </summary>
        static string MmNum(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            double r = Math.Round(v, 3, MidpointRounding.AwayFromZero);
            if (r == 0) return "0";
            return r.ToString("0.###", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Uses local time, not UTC. The yyyy-MM-dd form sorts chronologically under ordinal string
        /// comparison, which MermaReport relies on when it swaps from and to.
        /// </summary>
        static string MmToday() { return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        // /api/merma：废品报废（GET op=cfg/prod/today/report，POST op=add/undo）；分店转发到主店。
        HttpRes TryMermaRoute(HttpReq req, string path, string method, bool loop, string device, string user, string kind)
        {
            // Returning null lets the caller try its other routes for any other path.
            if (path != "/api/merma") return null;
            // Pairing is only enforced when loop is false, but the access-code check below applies
            // to every request.
            if (!loop)
            {
                if (IsBlocked(req, device) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            if (method != "GET" && method != "POST") return Json(405, "{\"ok\":false}");
            // A non-null block reason ends the request with that text as the error value.
            string block = ServeBlockReason();
            if (block != null) return Json(403, "{\"ok\":false,\"error\":" + JsonQuote(block) + "}");
            // Forwarding happens before the supermarket check and identity resolution, so the
            // master applies its own rules to relayed requests.
            if (HubKind() == "slave")
                return MermaToMaster(req, method, device, user, kind);
            if (!SmOn()) return Json(404, "{\"ok\":false,\"error\":\"not_supermarket\"}");
            // The identity is resolved once here and passed to every op, which checks its own
            // flags.
            MmWho who = MermaWhoOf(req, loop, user, kind, device);
            HttpRes r;
            try
            {
                if (method == "POST")
                {
                    // A body that does not parse to a JSON object yields null, so op is left empty
                    // and the answer is 400 bad_body.
                    Dictionary<string, object> d = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
                    string op = d != null ? WsStr(d, "op") : "";
                    if (d == null) r = Json(400, "{\"ok\":false,\"error\":\"bad_body\"}");
                    else if (op == "add") r = MermaAdd(d, who);
                    else if (op == "undo") r = MermaUndo(d, who);
                    else r = Json(400, "{\"ok\":false,\"error\":\"op\"}");
                }
                else
                {
                    // A missing op becomes "" and falls through to the 400 "op" answer.
                    string op = (QueryVal(req.Path, "op") ?? "").Trim();
                    if (op == "cfg") r = Json(200, MermaCfgJson(who));
                    else if (op == "prod") r = MermaProd(req, who);
                    else if (op == "today") r = MermaToday(req, who);
                    else if (op == "report") r = MermaReport(req, who);
                    else r = Json(400, "{\"ok\":false,\"error\":\"op\"}");
                }
            }
            catch (IOException) { r = Json(503, "{\"ok\":false,\"error\":\"store_read\"}"); }
            catch (Exception ex) { r = Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ex.GetType().Name) + "}"); }
            // Every op result reaching this point, the catch answers included, is marked NoStore.
            r.NoStore = true; return r;
        }

        /// <summary>
        /// Relays a merma request to the master and returns the master's JSON body as-is with
        /// status 200.
        /// </summary>
        HttpRes MermaToMaster(HttpReq req, string method, string device, string user, string kind)
        {
            string master = MasterBaseUrl();
            // With no master URL the client gets HTTP 200 and error "net" in the body, the same
            // answer as an empty reply.
            if (master.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"net\"}");
            string ac = PeerAccessCode();
            string hh = ProdMergeHandheldName(req);
            string qs = "";
            // Only these six query keys are copied, each URL-escaped; for example ?op=today&mine=1
            // becomes "&op=today&mine=1", and any other key is dropped.
            string[] keys = new[] { "op", "barcode", "id", "mine", "from", "to" };
            for (int i = 0; i < keys.Length; i++)
            {
                string v = QueryVal(req.Path, keys[i]);
                if (!string.IsNullOrEmpty(v)) qs += "&" + keys[i] + "=" + Uri.EscapeDataString(v);
            }
            // On GET the handheld name travels as a query value; on POST it is written into the
            // body by ProdMergeStampHandheld instead.
            if (hh != null && method == "GET") qs += "&handheld=" + Uri.EscapeDataString(hh);
            // MasterAuth output comes straight after '?', which is why every copied key above
            // starts with '&'.
            string url = master + "/api/merma?" + MasterAuth(ac) + qs;
            string body = method == "POST" ? ProdMergeStampHandheld(req, BodyText(req.Body)) : null;
            // An empty device falls back to this host's _deviceId and an empty kind to "pc", so
            // the master always receives both.
            string raw = FetchRemoteJson(method, url, body, ac,
                string.IsNullOrEmpty(device) ? _deviceId : device,
                string.IsNullOrEmpty(kind) ? "pc" : kind, user ?? "", SlvMirFirstMs);
            if (string.IsNullOrEmpty(raw)) return Json(200, "{\"ok\":false,\"error\":\"net\"}");
            // The master's reply is relayed unchanged, so its own ok and error fields reach the
            // client.
            HttpRes r = new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(raw));
            r.NoStore = true; return r;
        }

        // 手持身份（S60/V3/WEB）按手持报废开关；台式按账号权限，owner 全权。
        MmWho MermaWhoOf(HttpReq req, bool loop, string user, string kind, string device)
        {
            // Dev is kept for the mine=1 filter in MermaToday, which compares it with each
            // record's Dev for non-handheld callers.
            MmWho w = new MmWho();
            w.Dev = (device ?? "").Trim();
            // Handheld names are tried in order: a merged handheld name, then one forwarded by a
            // slave, then a web key; loop requests skip all three and are handled as desk or
            // phone.
            string hh = loop ? null : ProdMergeHandheldName(req);
            if (hh == null && !loop) hh = MermaHandheldViaSlave(req);
            if (hh == null && !loop) hh = MermaWebName(req);
            if (hh != null)
            {
                w.Hh = true;
                w.User = hh;
                // The source comes from the name prefix: "V3…" gives v3, "WEB…" gives web, and any
                // other name gives s60.
                w.Src = hh.StartsWith("V3", StringComparison.Ordinal) ? "v3" : hh.StartsWith("WEB", StringComparison.Ordinal) ? "web" : "s60";
                // For a handheld, recording follows only the shop-wide switch and cost is always
                // visible, while Rpt, Pdf and All stay false.
                w.Rec = MermaHandheldOn();
                w.Cost = true;
                return w;
            }
            w.User = (user ?? "").Trim();
            // A kind of "phone", in any letter case, gives phone; every other kind, empty
            // included, gives desk.
            w.Src = string.Equals((kind ?? "").Trim(), "phone", StringComparison.OrdinalIgnoreCase) ? "phone" : "desk";
            bool owner;
            Dictionary<string, object> pk = null;
            // An empty user counts as owner only for loop requests or while no users are
            // configured; a named user's owner status comes from HaiUserPack.
            if (w.User.Length == 0) owner = loop || (HaiUserList() ?? new List<object>()).Count == 0;
            else pk = HaiUserPack(w.User, kind, out owner);
            if (owner)
            {
                w.All = w.Rec = w.Rpt = w.Cost = w.Pdf = true;
                return w;
            }
            // A non-owner without a permission pack keeps every flag false, so all ops answer
            // perm.
            if (pk == null) return w;
            // stocktake is read with warehouse-or-pos as its fallback argument; Rec then also
            // needs stkMerma, whose fallback is that same value.
            bool take = HaiPermBool(pk, "stocktake", HaiPermBool(pk, "warehouse", false) || HaiPermBool(pk, "pos", false));
            w.Rec = take && HaiPermBool(pk, "stkMerma", take);
            bool rep = HaiPermBool(pk, "reports", false);
            // Reports need both reports and repMerma, and the PDF flag needs reports and repPdf;
            // cost visibility depends only on viewCost.
            w.Rpt = rep && HaiPermBool(pk, "repMerma", false);
            w.Cost = HaiPermBool(pk, "viewCost", false);
            w.Pdf = rep && HaiPermBool(pk, "repPdf", rep);
            return w;
        }

        /// <summary>
        /// Only keys of kind "web", in any letter case, get a name: the s60-style machine name with
        /// its first three characters replaced by "WEB", which MermaWhoOf then maps to source web.
        /// </summary>
        string MermaWebName(HttpReq req)
        {
            DevKey k = KeyRecOf(req);
            if (k == null || !string.Equals(k.Kind, "web", StringComparison.OrdinalIgnoreCase)) return null;
            string name = HhMergeMachineName("s60", k.Dev);
            return "WEB" + name.Substring(3);
        }

        // 分店转来的手持：只认配对为 pc 的分店机，且 handheld 参数合乎手持机名格式。
        string MermaHandheldViaSlave(HttpReq req)
        {
            // A handheld that ProdMergeHandheldViaSlave recognises wins; the code below is the
            // fallback for pc-kind keys.
            string hh = ProdMergeHandheldViaSlave(req);
            if (hh != null) return hh;
            DevKey k = KeyRecOf(req);
            if (k == null || !string.Equals(k.Kind, "pc", StringComparison.OrdinalIgnoreCase)) return null;
            string term = (k.Term ?? "").Trim().ToLowerInvariant();
            // A pc key whose Term is s60, v3, web or term is refused, so only desktop slave
            // machines can name a handheld this way.
            if (term == "s60" || term == "v3" || term == "web" || term == "term") return null;
            string name = (QueryVal(req != null ? req.Path : "", "handheld") ?? "").Trim();
            // The handheld query value must match the HhMergeName pattern, or no handheld identity
            // is taken.
            if (name.Length == 0 || !HhMergeName.IsMatch(name)) return null;
            return name;
        }

        /// <summary>
        /// Money counterpart of MmNum with two decimals: 0.125 becomes 12.5 cents, rounds away from
        /// zero to 13 and prints "0.13".
        /// </summary>
        static string MmMoney(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            double r = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            if (r == 0) return "0";
            return r.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads handheldMerma from the shop settings file, reparsing only when its stamp (write
        /// ticks XOR length shifted left 20) changes and otherwise answering from the cache.
        /// </summary>
        bool MermaHandheldOn()
        {
            try
            {
                FileInfo fi = new FileInfo(ShopSettingsFile());
                // When the file is absent, the cached value is kept only while StoreFile.Exists
                // still reports the path; otherwise the answer is false.
                if (!fi.Exists) return StoreFile.Exists(fi.FullName) && _hhMermaOn;
                DateTime t = fi.LastWriteTimeUtc;
                long stamp = t.Ticks ^ (fi.Length << 20);
                // Stamp and value are compared and updated together under _hhMermaLock, so a
                // thread never pairs a new stamp with an old value.
                lock (_hhMermaLock)
                {
                    if (stamp == _hhMermaStamp) return _hhMermaOn;
                    string raw = File.ReadAllText(fi.FullName, Encoding.UTF8);
                    // A plain text match: only a literal true after the key, with any whitespace
                    // around the colon, turns it on; a missing key or any other value means off.
                    _hhMermaOn = Regex.IsMatch(raw, "\"handheldMerma\"\\s*:\\s*true");
                    _hhMermaStamp = stamp;
                    return _hhMermaOn;
                }
            }
            catch { return _hhMermaOn; }
        }
        /// <summary>
        /// hhOn reports the shop-wide switch whatever the caller is, while rec, rpt, cost and pdf
        /// are the caller's own flags and owner mirrors All.
        /// </summary>
        string MermaCfgJson(MmWho w)
        {
            return "{\"ok\":true,\"sm\":true,\"hh\":" + (w.Hh ? "true" : "false")
                + ",\"hhOn\":" + (MermaHandheldOn() ? "true" : "false")
                + ",\"rec\":" + (w.Rec ? "true" : "false") + ",\"rpt\":" + (w.Rpt ? "true" : "false")
                + ",\"cost\":" + (w.Cost ? "true" : "false") + ",\"pdf\":" + (w.Pdf ? "true" : "false")
                + ",\"owner\":" + (w.All ? "true" : "false")
                + ",\"user\":" + JsonQuote(w.User) + ",\"today\":" + JsonQuote(MmToday()) + "}";
        }
        // 一律回真实原因：手持身份没开废品报废 / 台式上的账号没权限。
        static HttpRes MermaPermRes(MmWho w)
        {
            // Both answers use HTTP 200; only handheld callers get the handheld_off reason.
            return Json(200, w.Hh
                ? "{\"ok\":false,\"error\":\"perm\",\"reason\":\"handheld_off\"}"
                : "{\"ok\":false,\"error\":\"perm\"}");
        }

        /// <summary>
        /// Never returns null: an unreadable promo config or a null allow set gives an empty
        /// ordinal set. The rows output is not used.
        /// </summary>
        HashSet<string> MermaKgSet()
        {
            List<object> rows;
            HashSet<string> allow;
            if (!SmCfgPromos(out rows, out allow) || allow == null)
                return new HashSet<string>(StringComparer.Ordinal);
            return allow;
        }

        /// <summary>
        /// Loads live tickets, then builds the product index only when it is not ready, swallowing
        /// failures from both; the result is just the ready flag.
        /// </summary>
        bool MermaIndexReady()
        {
            try { EnsureLiveTicketsLoaded(); } catch { }
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            return _prodIdxReady;
        }

        /// <summary>
        /// Builds one record object. nameZh, note and devName are left out when empty and wh
        /// appears only when true.
        /// </summary>
        string MermaRecJson(MmRec r, MmWho who)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"uid\":").Append(JsonQuote(r.Uid));
            sb.Append(",\"at\":").Append(JsonQuote(r.At));
            sb.Append(",\"day\":").Append(JsonQuote(r.Day));
            sb.Append(",\"pid\":").Append(r.Pid.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"bc\":").Append(JsonQuote(r.Bc));
            sb.Append(",\"name\":").Append(JsonQuote(r.Name));
            if (r.NameZh.Length > 0) sb.Append(",\"nameZh\":").Append(JsonQuote(r.NameZh));
            sb.Append(",\"qty\":").Append(MmNum(r.Qty));
            sb.Append(",\"unit\":").Append(JsonQuote(r.Unit));
            sb.Append(",\"reason\":").Append(JsonQuote(r.Reason));
            if (r.Note.Length > 0) sb.Append(",\"note\":").Append(JsonQuote(r.Note));
            sb.Append(",\"user\":").Append(JsonQuote(r.User));
            sb.Append(",\"src\":").Append(JsonQuote(r.Src));
            if (r.DevName.Length > 0) sb.Append(",\"devName\":").Append(JsonQuote(r.DevName));
            sb.Append(",\"before\":").Append(MmNum(r.Before));
            sb.Append(",\"after\":").Append(MmNum(r.After));
            if (r.Wh) sb.Append(",\"wh\":true");
            // A null who, or one with Cost, gets the cost fields; amt is qty times cost rounded to
            // cents, so qty 1.5 at cost 2.4 gives "3.6".
            if (who == null || who.Cost)
            {
                sb.Append(",\"cost\":").Append(r.Cost.ToString("0.####", CultureInfo.InvariantCulture));
                sb.Append(",\"amt\":").Append(MmMoney(r.Qty * r.Cost));
                // noCost is set whenever cost is not above zero, NaN included.
                if (!(r.Cost > 0)) sb.Append(",\"noCost\":true");
            }
            if (r.Undone)
                sb.Append(",\"undone\":{\"at\":").Append(JsonQuote(r.UndoAt)).Append(",\"by\":").Append(JsonQuote(r.UndoBy)).Append('}');
            sb.Append(",\"canUndo\":").Append(MermaCanUndo(r, who) ? "true" : "false");
            sb.Append('}');
            return sb.ToString();
        }

        // 今日报废：从最新往回最多扫 3000 条、取 300 条；mine=1 只看本手持账号 / 本设备。
        HttpRes MermaToday(HttpReq req, MmWho who)
        {
            // Either recording or report permission is enough to list today's records.
            if (!who.Rec && !who.Rpt) return MermaPermRes(who);
            // Only the exact value "1" turns on the mine filter.
            bool mine = QueryVal(req.Path, "mine") == "1";
            string day = MmToday();
            List<MmRec> rows = new List<MmRec>();
            lock (_mmLock)
            {
                MermaLoadLocked();
                // Scans newest first under _mmLock; seen counts every record looked at, other days
                // included, so the loop stops after 3000 scanned or 300 kept.
                for (int i = _mmList.Count - 1, seen = 0; i >= 0 && seen < 3000 && rows.Count < 300; i--, seen++)
                {
                    MmRec r = _mmList[i];
                    if (r.Day != day) continue;
                    // Handheld callers match on the record's User; others match on Dev, and a
                    // caller with an empty Dev gets no rows under mine=1.
                    if (mine && !(who.Hh ? r.User == who.User : who.Dev.Length > 0 && r.Dev == who.Dev)) continue;
                    rows.Add(r);
                }
            }
            int n = 0;
            double amt = 0;
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"day\":");
            sb.Append(JsonQuote(day)).Append(",\"rows\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(MermaRecJson(rows[i], who));
                // Undone records are still listed but left out of the count and the total.
                if (!rows[i].Undone)
                {
                    n++;
                    // The total sums unrounded qty times cost and rounds once at the end, so it
                    // can differ by a cent from the sum of the rows' own amt values.
                    amt += rows[i].Qty * rows[i].Cost;
                }
            }
            sb.Append("],\"n\":").Append(n.ToString(CultureInfo.InvariantCulture));
            if (who.Cost) sb.Append(",\"amt\":").Append(MmMoney(amt));
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        // 报表：from/to 缺省为今天，颠倒则互换；以较低线程优先级生成。
        HttpRes MermaReport(HttpReq req, MmWho who)
        {
            // Only report permission allows the report.
            if (!who.Rpt) return MermaPermRes(who);
            string from = YmdQuery(QueryVal(req.Path, "from"));
            string to = YmdQuery(QueryVal(req.Path, "to"));
            // A from value that YmdQuery does not turn into 10 characters becomes today, and a bad
            // to copies from, so with no parameters the report covers today only.
            if (from.Length != 10) from = MmToday();
            if (to.Length != 10) to = from;
            // Ordinal comparison works because both values are yyyy-MM-dd, so a reversed range is
            // swapped instead of rejected.
            if (string.CompareOrdinal(from, to) > 0)
            {
                string t = from;
                from = to;
                to = t;
            }
            // If reading the priority throws, Normal is what gets restored in the finally block.
            ThreadPriority prio = ThreadPriority.Normal;
            try
            {
                prio = Thread.CurrentThread.Priority;
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            }
            catch { }
            // The finally block restores the pooled thread's priority even when building the
            // report throws.
            try { return Json(200, MermaReportJson(from, to, who)); }
            finally
            {
                try { Thread.CurrentThread.Priority = prio; } catch { }
            }
        }

        HttpRes TryOutboundRoute(HttpReq req, string path, string method, bool loop, string device, string user, string kind)
        {
            // Unlike merma, these paths skip ServeBlockReason and the supermarket check.
            if (path != "/api/outbound" && path != "/api/held-outbounds") return null;
            if (!loop)
            {
                if (IsBlocked(req, device) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            if (method != "GET" && method != "POST") return Json(405, "{\"ok\":false}");
            // Slaves forward before the permission check, so the master judges the user sent along
            // with the relay.
            if (HubKind() == "slave")
                return OutboundToMaster(req, path, method, device, user, kind);
            // owner 视角：实际用户能否下架
            if (!OutboundUserCan(user, kind, loop)) return Json(403, "{\"ok\":false,\"error\":\"perm\"}");
            HttpRes r;
            if (path == "/api/outbound")
            {
                if (method == "POST") r = HandleOutboundPost(req, user, loop);
                else
                {
                    // A missing op means "list"; any value other than "shops" lists, passing n and
                    // off through raw.
                    string op = (QueryVal(req.Path, "op") ?? "list").Trim();
                    if (op == "shops")
                        r = Json(200, OutboundShopsJson(user, loop));
                    else
                        r = new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(
                            OutboundListJson(QueryVal(req.Path, "n"), QueryVal(req.Path, "off"))));
                }
            }
            else
                r = HandleHeldOutbounds(method, req);
            r.NoStore = true; return r;
        }

        // 实际用户是否可做下架单：owner 全权，否则需库存与出库两个权限
        bool OutboundUserCan(string user, string kind, bool loop)
        {
            if (string.IsNullOrEmpty((user ?? "").Trim()))
                return loop || (HaiUserList() ?? new List<object>()).Count == 0;   // 本机 / 首配前本机超管
            bool iu;
            Dictionary<string, object> pk = HaiUserPack(user, kind, out iu);
            if (iu) return true;                            // owner 全权
            if (pk == null) return false;
            return HaiPermBool(pk, "warehouse", false) && HaiPermBool(pk, "supOut", false);
        }

        /// <summary>
        /// Same relay pattern as MermaToMaster, but it keeps the request path, copies only op, n
        /// and off, and sends a POST body unchanged without handheld stamping.
        /// </summary>
        HttpRes OutboundToMaster(HttpReq req, string path, string method, string device, string user, string kind)
        {
            string master = MasterBaseUrl();
            if (master.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"net\"}");
            string ac = PeerAccessCode();
            string qs = "";
            if ((req.Path ?? "").IndexOf('?') >= 0)
            {
                string[] keys = new[] { "op", "n", "off" };
                for (int i = 0; i < keys.Length; i++)
                {
                    string v = QueryVal(req.Path, keys[i]);
                    if (!string.IsNullOrEmpty(v)) qs += "&" + keys[i] + "=" + Uri.EscapeDataString(v);
                }
            }
            string url = master + path + "?" + MasterAuth(ac) + qs;
            string body = method == "POST" ? BodyText(req.Body) : null;
            string raw = FetchRemoteJson(method, url, body, ac,
                string.IsNullOrEmpty(device) ? _deviceId : device,
                string.IsNullOrEmpty(kind) ? "pc" : kind, user ?? "", MainPortWaitMs);
            if (string.IsNullOrEmpty(raw)) return Json(200, "{\"ok\":false,\"error\":\"net\"}");
            HttpRes r = new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(raw));
            r.NoStore = true; return r;
        }

        // ---- held 下架单（主机权威）----
        // 有文件但解不出 → okRead=false（别覆盖）；不存在 → okRead=true。
        List<string> ReadHeldOutboundsLocked(out bool okRead)
        {
            okRead = true;
            string f = HeldOutboundsFile();
            if (!File.Exists(f)) return new List<string>();
            byte[] raw;
            // A file that exists but cannot be read leaves okRead false, so callers must not write
            // an empty list over it.
            if (!ReadStoreForWrite(f, out raw)) { okRead = false; return new List<string>(); }
            // A null body or one shorter than two bytes counts as a real empty list.
            if (raw == null || raw.Length < 2) return new List<string>();
            List<string> list = ShopTicketSync.ObjectsInArray(raw, "holds");
            if (list.Count == 0 && Encoding.UTF8.GetString(raw).IndexOf("\"uid\"", StringComparison.Ordinal) >= 0)
                okRead = false;   // 疑似截断/损坏：别当成「空清单」写回把别人的单冲掉
            return list;
        }

        /// <summary>
        /// The caller must hold _ckHoldLock. Null or empty entries are skipped, with k placing
        /// commas only between written ones. The result is always true, so errors from WriteAtomic
        /// reach the caller as exceptions.
        /// </summary>
        bool WriteHeldOutboundsLocked(List<string> list)
        {
            string f = HeldOutboundsFile();
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            StringBuilder sb = new StringBuilder("{\"holds\":[");
            int k = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.IsNullOrEmpty(list[i])) continue;
                if (k++ > 0) sb.Append(',');
                sb.Append(list[i]);
            }
            sb.Append("]}");
            WriteAtomic(f, Encoding.UTF8.GetBytes(sb.ToString()));
            return true;
        }

        HttpRes HandleHeldOutbounds(string method, HttpReq req)
        {
            // The whole read-modify-write runs under _ckHoldLock, so two posts in this process
            // cannot drop each other's changes.
            lock (_ckHoldLock)
            {
                bool read;
                List<string> held = ReadHeldOutboundsLocked(out read);
                if (method == "GET")
                {
                    StringBuilder sb = new StringBuilder("{\"ok\":true,\"holds\":[");
                    for (int i = 0; i < held.Count; i++) { if (i > 0) sb.Append(','); sb.Append(held[i]); }
                    sb.Append("]}");
                    return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()));
                }
                // GET answers with whatever was read, but every change is refused after a failed
                // or suspicious read.
                if (!read) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                byte[] body = req != null ? req.Body : null;
                // Bodies that are empty or larger than 4 MiB are refused before any parsing.
                if (body == null || body.Length == 0 || body.Length > 4 * 1024 * 1024)
                    return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                string s = BodyText(body);
                // claim / drop
                string claim = PrinterBridge.JsonStr(s, "claim").Trim();
                string drop = PrinterBridge.JsonStr(s, "drop").Trim();
                if (claim.Length > 0 || drop.Length > 0)
                {
                    // If both fields are given, claim picks the uid but the drop branch shapes the
                    // reply: claim "A" with drop "B" removes A and returns only the count.
                    string pick = claim.Length > 0 ? claim : drop;
                    string hold = null;
                    List<string> keep = new List<string>();
                    for (int i = 0; i < held.Count; i++)
                    {
                        // Only the first entry with the uid is taken; later duplicates stay in
                        // keep.
                        if (hold == null && ShopTicketSync.JsonStr(held[i], "uid") == pick) hold = held[i];
                        else keep.Add(held[i]);
                    }
                    // An unknown uid writes nothing and answers error "claimed".
                    if (hold == null) return Json(200, "{\"ok\":false,\"error\":\"claimed\"}");
                    WriteHeldOutboundsLocked(keep);
                    if (drop.Length > 0) return Json(200, "{\"ok\":true,\"n\":" + keep.Count + "}");
                    return new HttpRes(200, "application/json; charset=utf-8",
                        Encoding.UTF8.GetBytes("{\"ok\":true,\"hold\":" + hold + ",\"n\":" + keep.Count + "}"));
                }
                // POST 新增：body 内嵌 {"hold":{...}}
                List<string> posted = ShopTicketSync.ObjectsInArray(body, "hold");
                string one = null;
                // The object starting at the first '{' after the first "hold" key is cut out with
                // MatchJsonSpan; the ObjectsInArray result is only the fallback.
                int hi = s.IndexOf("\"hold\"", StringComparison.Ordinal);
                if (hi >= 0)
                {
                    int p = s.IndexOf('{', hi);
                    if (p >= 0)
                    {
                        int q = MatchJsonSpan(s, p);
                        if (q > p) one = s.Substring(p, q - p + 1);
                    }
                }
                if (string.IsNullOrEmpty(one) && posted.Count > 0) one = posted[0];
                if (string.IsNullOrEmpty(one)) return Json(400, "{\"ok\":false,\"error\":\"hold\"}");
                string uid = ShopTicketSync.JsonStr(one, "uid").Trim();
                string reason = ShopTicketSync.JsonStr(one, "reason").Trim();
                // A new hold needs a uid, a reason that OutboundReasonOk accepts and at least one
                // object in its lines array.
                if (uid.Length == 0 || !OutboundReasonOk(reason)) return Json(400, "{\"ok\":false,\"error\":\"hold\"}");
                if (ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(one), "lines").Count == 0)
                    return Json(400, "{\"ok\":false,\"error\":\"lines\"}");
                // The new hold goes first and any stored hold with the same uid is replaced, so
                // posting again updates the order instead of duplicating it.
                List<string> out2 = new List<string>();
                out2.Add(one);
                for (int i = 0; i < held.Count; i++)
                    if (ShopTicketSync.JsonStr(held[i], "uid") != uid) out2.Add(held[i]);
                // The limit is checked after adding: 500 distinct holds plus a new uid give 501
                // and "full", while re-posting a stored uid keeps 500 and succeeds.
                if (out2.Count > 500) return Json(200, "{\"ok\":false,\"error\":\"full\"}");
                WriteHeldOutboundsLocked(out2);
                return Json(200, "{\"ok\":true,\"n\":" + out2.Count + "}");
            }
        }

        // 出库月报：本月下架单（created_at 前 7 位 = yyyy-MM，按原因归类）
        // + store/supplier-returns.json 中的本月退货（按 uid/number/id 去重）。只读、零副作用。
        string OutboundMonthJson(List<string> outbounds)
        {
            // The month key uses local time, matching the first seven characters of created_at.
            string ym = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            Dictionary<string, ObMonthAcc> acc = new Dictionary<string, ObMonthAcc>(StringComparer.Ordinal);
            try
            {
                // The loop stops at the first order from an earlier month, so it relies on the
                // list being newest first; entries with a later or unreadable created_at are
                // skipped, not counted.
                if (outbounds != null) for (int i = 0; i < outbounds.Count; i++)
                {
                    string o = outbounds[i];
                    if (string.IsNullOrEmpty(o)) continue;
                    int c = ObMonthCmp(PrinterBridge.JsonStr(o, "created_at"), ym);
                    if (c < 0) break;
                    if (c > 0) continue;
                    string rs = PrinterBridge.JsonStr(o, "reason").Trim();
                    // Reasons that OutboundReasonOk rejects are grouped under "other".
                    ObMonthAdd(acc, OutboundReasonOk(rs) ? rs : "other", o);
                }
                string rf = Path.Combine(_dataDir, "store", "supplier-returns.json");
                if (File.Exists(rf))
                {
                    byte[] raw = null;
                    try { raw = File.ReadAllBytes(rf); } catch { raw = null; }
                    if (raw != null && raw.Length > 2)
                    {
                        // The "returns" array is read first, and "supplierReturns" only when that
                        // yields nothing.
                        List<string> rets = ShopTicketSync.ObjectsInArray(raw, "returns");
                        if (rets.Count == 0)
                            rets = ShopTicketSync.ObjectsInArray(raw, "supplierReturns");
                        Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
                        // soft counts consecutive earlier-month returns, and 30 in a row end the
                        // scan; for example 29 older ones then one from this month reset it to 0.
                        int soft = 0;
                        for (int k = 0; k < rets.Count && soft < 30; k++)
                        {
                            string o = rets[k];
                            if (string.IsNullOrEmpty(o)) continue;
                            int c = ObMonthCmp(PrinterBridge.JsonStr(o, "created_at"), ym);
                            if (c < 0) { soft++; continue; }
                            soft = 0;
                            if (c > 0) continue;
                            string uid = PrinterBridge.JsonStr(o, "uid");
                            if (uid.Length == 0) uid = PrinterBridge.JsonStr(o, "number");
                            if (uid.Length == 0) uid = JsonNumber(o, "id");
                            // Returns with no uid, number or id are never deduplicated and are
                            // each counted.
                            if (uid.Length > 0)
                            {
                                if (seen.ContainsKey(uid)) continue;
                                seen[uid] = true;
                            }
                            ObMonthAdd(acc, "ret", o);
                        }
                    }
                }
            }
            catch { }
            StringBuilder sb = new StringBuilder("{\"ym\":");
            sb.Append(JsonQuote(ym));
            foreach (KeyValuePair<string, ObMonthAcc> kv in acc)
            {
                ObMonthAcc a = kv.Value;
                sb.Append(",\"").Append(kv.Key).Append("\":{\"n\":").Append(a.N);
                sb.Append(",\"kinds\":").Append(a.Kinds);
                sb.Append(",\"pcs\":").Append(Math.Round(a.Pcs, 3).ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(",\"cost\":").Append(Math.Round(a.Cost, 2).ToString("0.##", CultureInfo.InvariantCulture));
                sb.Append('}');
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Compares the first seven characters ordinally with ym; a missing or shorter created_at
        /// gives 1, so the caller skips it rather than stopping.
        /// </summary>
        static int ObMonthCmp(string createdAt, string ym)
        {
            if (string.IsNullOrEmpty(createdAt) || createdAt.Length < 7) return 1;
            int r = string.CompareOrdinal(createdAt.Substring(0, 7), ym);
            return r < 0 ? -1 : r > 0 ? 1 : 0;
        }

        /// <summary>
        /// N counts documents, Kinds counts item objects and Pcs sums qty, with unparseable or
        /// non-finite quantities counted as 0. Only costs that parse as positive and finite add
        /// cost times qty, and each document's cost is rounded half away from zero before it joins
        /// the total: quantities 3 at cost 0.5 and 1 at cost 0 add 4 to Pcs and 1.5 to Cost.
        /// </summary>
        static void ObMonthAdd(Dictionary<string, ObMonthAcc> acc, string kind, string doc)
        {
            ObMonthAcc a;
            if (!acc.TryGetValue(kind, out a)) { a = new ObMonthAcc(); acc[kind] = a; }
            a.N++;
            List<string> items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(doc), "items");
            a.Kinds += items.Count;
            double cost = 0;
            for (int i = 0; i < items.Count; i++)
            {
                double q;
                if (!double.TryParse(JsonNumber(items[i], "qty"), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out q) || double.IsNaN(q) || double.IsInfinity(q)) q = 0;
                a.Pcs += q;
                double c;
                if (double.TryParse(JsonNumber(items[i], "cost"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out c) && c > 0 && !double.IsInfinity(c))
                    cost += c * q;
            }
            a.Cost += Math.Round(cost, 2, MidpointRounding.AwayFromZero);
        }
    }
}
