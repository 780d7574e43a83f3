using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>The whole-catalogue cloud photo download (/api/yun-all).</summary>
        sealed class YunAllJob
        {
            public readonly object Gate = new object();
            /// <summary>idle, checking, ready, running, paused, done or error.</summary>
            public string Phase = "idle";
            public string Err = "";
            public string PauseWhy = "";
            public bool PauseReq;
            public bool StopReq;
            public bool Yielding;
            public int Workers;
            /// <summary>Barcodes the cloud has, shop barcodes among them, those already on disk.</summary>
            public int CloudN, ShopN, HaveN;
            /// <summary>Photos to fetch when the check ended.</summary>
            public int Need;
            public int Done, Miss, Fail;
            public long FreeBytes, MinFreeBytes;
            public long StartedAt, EndedAt;
            public Queue<string> Todo = new Queue<string>();
            public Dictionary<string, int> Tries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A batch of cloud photos for given barcodes or one supplier (/api/yun-img barcodes).</summary>
        sealed class YunBcJob
        {
            public readonly object Gate = new object();
            public string Key = "";
            public List<string> Input;
            public string SupCode = "";
            public string SupName = "";
            /// <summary>"ok" limits a supplier batch to products in stock.</summary>
            public string Mode = "";
            public bool Running;
            public bool Checking;
            public int Total, Done, Miss, Have;
            public string Err = "";
            public long EndedAt;
            public Queue<string> Todo = new Queue<string>();
            public Queue<string> Reval = new Queue<string>();
            public List<string> Got = new List<string>();
            /// <summary>How many fetches ended with each status (200 = stored).</summary>
            public Dictionary<int, int> Codes = new Dictionary<int, int>();
            public Dictionary<string, int> Tries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>An own photo that may go to the shared cloud library.</summary>
        sealed class YsCand
        {
            public string Bc = "";
            public string File = "";
            /// <summary>"length-lastWriteTicks" of the file, so a new photo is offered again.</summary>
            public string Sig = "";
            public string Name = "";
            public string Sup = "";
        }

        /// <summary>yun-submit\config.json: sharing switched on, and who agreed to which terms.</summary>
        sealed class YsCfg
        {
            public bool On;
            public string AgreedAt = "";
            public string AgreedBy = "";
            public string Terms = "";
        }

        private readonly object _yunAllGate = new object();
        private readonly object _yunJobGate = new object();
        private readonly Dictionary<string, YunBcJob> _yunJobs = new Dictionary<string, YunBcJob>(StringComparer.Ordinal);

        private readonly object _ysLock = new object();
        private readonly object _ysRunGate = new object();
        private string _ysAnon = "";
        private string _ysLastAt = "";
        private string _ysLastErr = "";

        /// <summary>When _ylkSub was built (UTC ticks).</summary>
        private long _ylkSubAt;

        // ==============================================================
        // /api/yun-lookup, /api/sup-aicat: the product library of the AI cloud (same cloud and
        // signature as the knowledge uploads). A barcode gives what the library knows of it
        // (name, its classes c1/c2/es2 and the catalogue rows of YlkKeys); names of a supplier
        // give their classes. Classes are matched to this shop's categories (cat/sub).
        // ==============================================================

        private HttpRes HandleYunLookup(HttpReq req, string method, string user)
        {
            string path = req != null ? (req.Path ?? "") : "";
            bool aicat = path.StartsWith("/api/sup-aicat", StringComparison.Ordinal);
            if (!aicat && method != "GET") return Json(405, "{\"ok\":false}");
            if (aicat && method != "POST") return Json(405, "{\"ok\":false}");
            List<string> bcs = new List<string>();
            string body;
            if (!aicat)
            {
                foreach (string raw in (QueryVal(path, "b") ?? "").Split(','))
                {
                    string bc = YunImg.NormBarcode(raw);
                    if (bc.Length > 0 && !bcs.Contains(bc) && bcs.Count < 50) bcs.Add(bc);
                }
                if (bcs.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"b\"}");
                StringBuilder q = new StringBuilder("{\"b\":[");
                for (int i = 0; i < bcs.Count; i++) { if (i > 0) q.Append(','); q.Append(JsonQuote(bcs[i])); }
                body = q.Append("]}").ToString();
            }
            else
            {
                Dictionary<string, object> d = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
                List<object> items = WsArr(WsGet(d, "items"));
                if (d == null || items.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"items\"}");
                List<object> send = new List<object>();
                for (int i = 0; i < items.Count && send.Count < 200; i++)
                {
                    Dictionary<string, object> it = items[i] as Dictionary<string, object>;
                    string nm = it == null ? "" : (WsStr(it, "name") ?? "").Trim();
                    if (nm.Length == 0) continue;
                    Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
                    o["b"] = YunImg.NormBarcode(WsStr(it, "b"));
                    o["name"] = nm.Length > 120 ? nm.Substring(0, 120) : nm;
                    send.Add(o);
                }
                if (send.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"items\"}");
                Dictionary<string, object> root = new Dictionary<string, object>(StringComparer.Ordinal);
                root["sup"] = (WsStr(d, "sup") ?? "").Trim();
                root["items"] = send;
                StringBuilder sb0 = new StringBuilder();
                WsWrite(sb0, root);
                body = sb0.ToString();
            }
            string machine, key;
            if (!KbUpCreds(out machine, out key)) return Json(200, "{\"ok\":false,\"error\":\"lic\"}");
            // One lookup at a time per till keeps the cashier's line free.
            if (Interlocked.CompareExchange(ref _ylkBusy, 1, 0) != 0) return Json(200, "{\"ok\":false,\"error\":\"busy\"}");
            string resp;
            int st;
            try { resp = KbUpPost(aicat ? "/kb/supcat" : "/kb/lookup", body, machine, key, out st); }
            finally { Interlocked.Exchange(ref _ylkBusy, 0); }
            Dictionary<string, object> res = resp == null ? null : WsParse(resp) as Dictionary<string, object>;
            if (res == null || st != 200)
                return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(resp == null ? "net" : st == 403 ? "key" : st == 429 || st == 503 ? "busy" : "err") + "}");
            List<object> rows = WsArr(WsGet(res, "rows"));
            List<object> outRows = new List<object>();
            bool yunOn = false;
            if (!aicat) { try { yunOn = YlkYunOn(); } catch { } }
            for (int i = 0; i < rows.Count; i++)
            {
                Dictionary<string, object> r = rows[i] as Dictionary<string, object>;
                if (r == null) continue;
                Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
                string bc = YunImg.NormBarcode(WsStr(r, "b"));
                o["b"] = bc;
                o["name"] = WsStr(r, "name") ?? "";
                o["c1"] = WsStr(r, "c1") ?? "";
                o["c2"] = WsStr(r, "c2") ?? "";
                o["es2"] = WsStr(r, "es2") ?? "";
                if (WsGet(r, "p") != null) o["p"] = WsNum(r, "p");
                string[] sc = null;
                try { sc = YlkShopCat(r); } catch { sc = null; }
                o["cat"] = sc != null ? sc[0] : "";
                o["sub"] = sc != null ? sc[1] : "";
                if (!aicat)
                {
                    // Only the known catalogue rows are passed on.
                    for (int k = 0; k < YlkKeys.Length; k++)
                        if (WsGet(r, YlkKeys[k]) is Dictionary<string, object>) o[YlkKeys[k]] = WsGet(r, YlkKeys[k]);
                    o["img"] = yunOn && bc.Length > 0 && YunImg.HasCache(_dataDir, bc);
                }
                outRows.Add(o);
            }
            Dictionary<string, object> reply = new Dictionary<string, object>(StringComparer.Ordinal);
            reply["ok"] = true;
            reply["rows"] = outRows;
            if (!aicat) reply["yun"] = yunOn;
            StringBuilder sb = new StringBuilder();
            WsWrite(sb, reply);
            return Json(200, sb.ToString());
        }

        /// <summary>Cloud photos are on for this till (a slave takes its photos from the main till).</summary>
        private bool YlkYunOn()
        {
            if (YunImg.IsSlaveDir(_dataDir)) return false;
            if (YunImg.IsOn(_dataDir)) return true;
            try { YunImg.EnsureAuthFromKv(_dataDir); } catch { }
            return YunImg.IsOn(_dataDir);
        }

        /// <summary>Category names compare without case, accents or extra spaces.</summary>
        private static bool YlkEq(string a, string b)
        {
            string x = YlkNorm(a);
            return x.Length > 0 && x == YlkNorm(b);
        }

        private static string YlkNorm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string d = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(d.Length);
            bool sp = false;
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsWhiteSpace(c)) { sp = sb.Length > 0; continue; }
                if (sp) { sb.Append(' '); sp = false; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// This shop's category and sub for a class of the library or the AI ({c1, c2, es2}):
        /// the shop's category named c1 and, inside it, the sub named c2 or es2; with no such
        /// category, the first category that has such a sub. {"", ""} when none matches.
        /// </summary>
        private string[] YlkShopCat(Dictionary<string, object> q)
        {
            string c1 = YlkNorm(WsStr(q, "c1")), c2 = YlkNorm(WsStr(q, "c2")), es2 = YlkNorm(WsStr(q, "es2"));
            Dictionary<string, Dictionary<string, object>> idx = YlkSubIndex();
            Dictionary<string, object> subs;
            object v;
            if (c1.Length > 0 && idx.TryGetValue(c1, out subs))
            {
                string sub = "";
                if (c2.Length > 0 && subs.TryGetValue(c2, out v)) sub = (string)v;
                else if (es2.Length > 0 && subs.TryGetValue(es2, out v)) sub = (string)v;
                return new string[] { (string)subs[""], sub };
            }
            if (c2.Length == 0 && es2.Length == 0) return new string[] { "", "" };
            foreach (KeyValuePair<string, Dictionary<string, object>> kv in idx)
            {
                if ((c2.Length > 0 && kv.Value.TryGetValue(c2, out v)) || (es2.Length > 0 && kv.Value.TryGetValue(es2, out v)))
                    return new string[] { (string)kv.Value[""], (string)v };
            }
            return new string[] { "", "" };
        }

        /// <summary>
        /// The shop's categories by normalised name, each with its subs by normalised name
        /// ("" holds the category's own spelling). Rebuilt from the catalogue every 5 minutes.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> YlkSubIndex()
        {
            long now = DateTime.UtcNow.Ticks;
            Dictionary<string, Dictionary<string, object>> idx = _ylkSub;
            if (idx != null && now - Interlocked.Read(ref _ylkSubAt) < 5L * TimeSpan.TicksPerMinute) return idx;
            idx = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            List<ProdLite> all = AcSnapshot();
            for (int i = 0; i < all.Count; i++)
            {
                ProdLite p = all[i];
                if (p == null || p.Gone) continue;
                string cn = YlkNorm(p.Category);
                if (cn.Length == 0) continue;
                Dictionary<string, object> subs;
                if (!idx.TryGetValue(cn, out subs))
                {
                    subs = new Dictionary<string, object>(StringComparer.Ordinal);
                    subs[""] = p.Category.Trim();
                    idx[cn] = subs;
                }
                string sn = YlkNorm(p.Sub);
                if (sn.Length > 0 && !subs.ContainsKey(sn)) subs[sn] = p.Sub.Trim();
            }
            _ylkSub = idx;
            Interlocked.Exchange(ref _ylkSubAt, now);
            return idx;
        }
    }
}
