/*
 * Handles chain-store deliveries and transfers between shops over HTTP. A branch receiving a
 * central delivery has its lines turned into stock upserts and replayed through the local ingest
 * handler in batches, and then gets a purchase-log entry. A receipt reported by another shop is
 * copied onto the local record. The transfer API dispatches list, lookup, create and stock-query
 * operations, and only HQ may create or buy. Shared state lives in lock-guarded collections:
 * deliveries under _csLock, transfers and cached remote stock under _trLock, and hub summaries
 * under _hubLock. Changes are saved after the lock is released, and then _csWake or _trWake is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Receives a delivery addressed to this shop. Under _csLock the status moves to "recving",
        /// so a concurrent call gets 409 busy. A missing product or an ingest failure puts the
        /// status back to "wait" so the receive can be retried, and success sets "recv". The reply
        /// reports how many lines were stocked and how many differ from the shipped quantity.
        /// </summary>
        private HttpRes CsDlvReceive(Dictionary<string, object> body, HttpReq req)
        {
            string did = WsStr(body, "id");
            CsDlv d = null;
            lock (_csLock)
            {
                CsDlvEnsureLoadedLocked();
                // The loop keeps the last match. Only a delivery whose To is this shop qualifies,
                // so another shop's delivery id gets 404.
                foreach (CsDlv c in _csDlv)
                    if (c.Id == did && c.To == ChainMyShop()) d = c;
                if (d == null) return Json(404, "{\"ok\":false,\"error\":\"none\"}");
                // A repeated receive after success answers ok with already:true instead of
                // stocking twice.
                if (d.Status == "recv") return Json(200, "{\"ok\":true,\"already\":true}");
                if (d.Status == "recving") return Json(409, "{\"ok\":false,\"error\":\"busy\"}");
                d.Status = "recving";
            }
            // Maps the client's line index "i" to its adjustment object, and a duplicate index
            // keeps the last one. A delivery line with no entry here keeps its shipped quantity.
            Dictionary<int, Dictionary<string, object>> adj = new Dictionary<int, Dictionary<string, object>>();
            foreach (object o in WsArr(WsGet(body, "lines")))
            {
                Dictionary<string, object> lb = o as Dictionary<string, object>;
                if (lb != null) adj[(int)WsNum(lb, "i")] = lb;
            }
            List<string> ups = new List<string>();
            StringBuilder brs = new StringBuilder();
            int brn = 0;
            List<string> miss = new List<string>();
            foreach (CsDlvLine l in d.Lines)
            {
                double rq = l.Q;
                Dictionary<string, object> b;
                if (adj.TryGetValue(l.I, out b))
                {
                    // The client's received quantity is clamped to at least 0. The reason and note
                    // are clipped to 20 and 120 characters.
                    rq = Math.Max(0, WsNum(b, "q"));
                    l.Why = CsClip(WsStr(b, "why"), 20);
                    l.Note = CsClip(WsStr(b, "note"), 120);
                }
                // A reason is kept only when the received quantity differs from the shipped one by
                // at least 0.0001. With no reason given, it becomes "other". Example: shipped 10,
                // received 8, no reason gives "other"; received 10 clears any supplied reason.
                if (Math.Abs(rq - l.Q) < 0.0001) l.Why = ""; else if (l.Why.Length == 0) l.Why = "other";
                l.Rq = rq;
                // The negated test also skips NaN. Lines received as zero keep their Rq and reason
                // but are neither stocked nor logged.
                if (!(rq > 0)) continue;
                ProdLite p;
                // A product marked Gone is treated as not found.
                lock (_prodIdxLock) { p = FindProdLiteLocked(l.B, ""); if (p != null && p.Gone) p = null; }
                // Missing barcodes are only collected here, so the receive can abort before any
                // stock is added.
                if (p == null) { miss.Add(l.B); continue; }
                StringBuilder j = new StringBuilder();
                j.Append("{\"importUpsert\":true,\"id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"barcode\":").Append(JsonQuote(p.Barcode ?? l.B));
                if (!string.IsNullOrEmpty(p.Uid)) j.Append(",\"uid\":").Append(JsonQuote(p.Uid));
                // stockAddId gives each delivery line a stable identifier such as "dlv-D7-i-3",
                // built from the delivery id and the line index.
                j.Append(",\"stockAdd\":").Append(CsNum(rq)).Append(",\"stockAddId\":")
                    .Append(JsonQuote("dlv-" + d.Id + "-i-" + l.I));
                // Cost is sent to ingest only when the delivery price is positive.
                if (l.Dp > 0) j.Append(",\"cost\":").Append(ChainMoney(l.Dp));
                j.Append(",\"updatedAt\":").Append(JsonQuote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))).Append('}');
                ups.Add(j.ToString());
                // brn counts purchase-log items and decides when a comma separator is needed.
                if (brn++ > 0) brs.Append(',');
                brs.Append("{\"product_id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"barcode\":").Append(JsonQuote(l.B))
                    .Append(",\"name\":").Append(JsonQuote(p.Name ?? l.N))
                    .Append(",\"qty\":").Append(CsNum(rq))
                    .Append(",\"cost\":").Append(ChainMoney(l.Dp))
                    .Append(",\"price\":").Append(ChainMoney(p.Price)).Append('}');
            }
            // The status returns to "wait" before answering. At most 50 missing barcodes are
            // listed, while n carries the full count.
            if (miss.Count > 0)
            {
                lock (_csLock) d.Status = "wait";
                StringBuilder ms = new StringBuilder();
                for (int i = 0; i < miss.Count && i < 50; i++) { if (i > 0) ms.Append(','); ms.Append(JsonQuote(miss[i])); }
                return Json(409, "{\"ok\":false,\"error\":\"missing\",\"n\":" + miss.Count + ",\"miss\":[" + ms + "]}");
            }
            bool ok = true;
            // Upserts go to HandleIngest in chunks of 200, and the loop stops at the first non-200
            // reply or exception. Example: 450 lines are sent as 0–199, 200–399 and 400–449.
            for (int po = 0; po < ups.Count && ok; po += 200)
            {
                HttpReq rq2 = new HttpReq();
                rq2.Method = "POST"; rq2.Path = "/api/ingest";
                rq2.Body = Encoding.UTF8.GetBytes("{\"importUpsert\":true,\"products\":[" + string.Join(",", ups.GetRange(po, Math.Min(200, ups.Count - po)).ToArray()) + "]}");
                // The ingest request is built as a loopback request with device kind "chain".
                rq2.RemoteIp = System.Net.IPAddress.Loopback;
                rq2.DeviceKind = "chain";
                HttpRes r2 = null;
                try { r2 = HandleIngest(rq2); } catch { r2 = null; }
                ok = r2 != null && r2.Code == 200;
            }
            if (!ok)
            {
                lock (_csLock) d.Status = "wait";
                return Json(503, "{\"ok\":false,\"error\":\"ingest\"}");
            }
            // A purchase log is written only if at least one line was stocked. Its uid "po-dlv-"
            // plus the delivery id ties it to this delivery. Exceptions from HandlePurchaseLog are
            // swallowed, so a failed log does not undo the receive.
            if (brn > 0)
            {
                string bj = "{\"id\":" + ChainNowMs() + ",\"uid\":" + JsonQuote("po-dlv-" + d.Id)
                    + ",\"from\":\"chain-dlv\",\"dest\":\"shop\",\"supplier\":" + JsonQuote("总店配送 / Envío central " + d.Id)
                    + ",\"created_at\":" + JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                    + ",\"devKind\":\"pc\",\"dlv\":" + JsonQuote(d.Id) + ",\"items\":[" + brs + "]}";
                HttpReq po2 = new HttpReq(); po2.Method = "POST"; po2.Path = "/api/purchase-log";
                po2.Body = Encoding.UTF8.GetBytes(bj); po2.RemoteIp = System.Net.IPAddress.Loopback;
                try { HandlePurchaseLog(po2); } catch { }
            }
            // Acked is reset to false on each receive. The receiver's name is clipped to 40
            // characters.
            lock (_csLock) { d.Status = "recv"; d.RecvAt = ChainNowMs(); d.Acked = false; d.By = CsClip(WsStr(body, "byName"), 40); }
            CsDlvSave();
            // Set after saving, so any thread waiting on _csWake sees the stored state.
            _csWake.Set();
            int dffq = 0;
            // diff counts lines that still carry a reason, which after the step above are exactly
            // the lines whose received quantity differs.
            foreach (CsDlvLine l in d.Lines) if (l.Why.Length > 0) dffq++;
            return Json(200, "{\"ok\":true,\"id\":" + JsonQuote(d.Id) + ",\"lines\":" + brn + ",\"diff\":" + dffq + "}");
        }

        /// <summary>
        /// Applies a receipt that shop reported for one of its deliveries, without touching stock.
        /// It is ignored when the delivery is unknown, belongs to another shop, or is already
        /// "recv". Rq, reason and note are copied by line index: unknown indexes are skipped, lines
        /// absent from the message stay unchanged, and Rq is taken as sent without clamping.
        /// </summary>
        private void CsOnDlvRcv(string shop, Dictionary<string, object> a)
        {
            string id = WsStr(a, "id");
            lock (_csLock)
            {
                CsDlvEnsureLoadedLocked();
                CsDlv d = null;
                foreach (CsDlv c in _csDlv) if (c.Id == id && c.To == shop) d = c;
                if (d == null || d.Status == "recv") return;
                Dictionary<int, CsDlvLine> map = new Dictionary<int, CsDlvLine>();
                foreach (CsDlvLine l in d.Lines) map[l.I] = l;
                foreach (object o in WsArr(WsGet(a, "lines")))
                {
                    Dictionary<string, object> lb = o as Dictionary<string, object>;
                    if (lb == null) continue;
                    CsDlvLine l;
                    if (!map.TryGetValue((int)WsNum(lb, "i"), out l)) continue;
                    l.Rq = WsNum(lb, "rq");
                    l.Why = CsClip(WsStr(lb, "why"), 20);
                    l.Note = CsClip(WsStr(lb, "note"), 120);
                }
                d.Status = "recv";
                // RecvAt comes from the message, not the local clock.
                d.RecvAt = (long)WsNum(a, "recvAt");
            }
            CsDlvSave();
        }

        /// <summary>
        /// Lists at most 300 deliveries in _csDlv order, together with this shop's role.
        /// </summary>
        private string CsDlvListJson()
        {
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"role\":" + JsonQuote(CsRole()) + ",\"list\":[");
            lock (_csLock)
            {
                CsDlvEnsureLoadedLocked();
                int n = 0;
                foreach (CsDlv d in _csDlv)
                {
                    if (n >= 300) break;
                    if (n++ > 0) sb.Append(',');
                    CsDlvJson(sb, d, false, false);
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Counts deliveries needing attention. A branch counts "wait" and HQ counts "transit"; any
        /// other role yields 0. &amp;&amp; binds tighter than ||, so each role is paired with its
        /// own status.
        /// </summary>
        private int CsDlvWaitCount()
        {
            string role = CsRole();
            lock (_csLock)
            {
                if (!_csDlvLoaded) CsDlvEnsureLoadedLocked();
                int n = 0;
                foreach (CsDlv d in _csDlv)
                    if (role == "branch" && d.Status == "wait" || role == "hq" && d.Status == "transit") n++;
                return n;
            }
        }


        /// <summary>
        /// Transfer API entry point. It answers 409 on a slave hub and no_chain when chains are off
        /// or the role is neither hq nor branch. A GET takes op from the query string. A POST
        /// requires a JSON body of at most 256 KiB and takes op from the body, ignoring the query.
        /// The read ops mine, one, inroute and rcv are open to both roles; every other op needs the
        /// owner check, the hq role and a chain licence.
        /// </summary>
        private HttpRes HandleChainTr(HttpReq req, string method, bool loop)
        {
            ChainEnsureLoaded();
            if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"slave\"}");
            string role;
            bool on;
            lock (_chainLock) { role = _chainRole; on = _chainOn; }
            if (!on || (role != "hq" && role != "branch"))
                return Json(200, "{\"ok\":false,\"error\":\"no_chain\"}");
            ChainTrEnsureLoaded();
            string op = (QueryVal(req.Path, "op") ?? "").Trim();
            Dictionary<string, object> body = null;
            if (method == "POST")
            {
                // A null body and an oversized body both get the "empty" error.
                if (req.Body == null || req.Body.Length > 256 * 1024)
                    return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                body = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
                if (body == null) return Json(400, "{\"ok\":false,\"error\":\"bad_json\"}");
                op = WsStr(body, "op");
            }
            else if (method != "GET") return Json(405, "{\"ok\":false}");
            HttpRes res;
            if (op == "mine")
                res = Json(200, ChainTrMineJson(QueryVal(req.Path, "n"), QueryVal(req.Path, "off"), role));
            else if (op == "one")
                res = Json(200, ChainTrOneJson(QueryVal(req.Path, "trid") ?? ""));
            else if (op == "inroute")
                res = Json(200, ChainTrInrouteJson(QueryVal(req.Path, "bcs") ?? ""));
            else if (op == "rcv" && body != null)
                res = Json(200, ChainTrConfirmRcv(WsStr(body, "trid")));
            else
            {
                // The owner check runs when the request is not a loop call or is relayed. A direct
                // loop call skips it.
                if (!loop || req.Relay) { if (!KbOwnerOk(req.UserName)) return Json(403, "{\"ok\":false,\"error\":\"owner_only\"}"); }
                if (role != "hq")
                    return Json(200, "{\"ok\":false,\"error\":\"not_hq\"}");
                if (!ChainLicOk()) return Json(200, "{\"ok\":false,\"error\":\"chain_license\"}");
                if (op == "create" && body != null)
                    res = Json(200, ChainTrCreateJson(WsArr(WsGet(body, "lines")), WsStr(body, "src")));
                else if (op == "have" && body != null)
                    res = Json(200, ChainTrHaveJson(WsArr(WsGet(body, "bcs"))));
                else if (op == "buyreq") res = Json(200, ChainBuyRequest());
                else if (op == "buy") res = Json(200, ChainBuyJson());
                else if (op == "buysave") res = Json(200, ChainBuySave());
                else if (op == "buylist") res = Json(200, ChainBuyListJson());
                else if (op == "buypo") res = Json(200, ChainBuyPoJson(QueryVal(req.Path, "id") ?? ""));
                else if (op == "buytr" && body != null) res = Json(200, ChainBuyToTransfers(WsStr(body, "id")));
                else res = Json(400, "{\"ok\":false,\"error\":\"op\"}");
            }
            // NoStore is set on every dispatched reply. Early-return errors above do not set it.
            res.NoStore = true;
            return res;
        }

        /// <summary>
        /// Maps shop id to display name using the pairs from ChainHubShops. A non-empty hub summary
        /// name overrides an entry only for shops already listed, and never for the first listed
        /// shop. Shops seen only in summaries are not added.
        /// </summary>
        private Dictionary<string, string> ChainTrNames()
        {
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            List<string[]> hs = ChainHubShops();
            foreach (string[] pr in hs) names[pr[0]] = pr[1] ?? "";
            lock (_hubLock)
                foreach (HubSum s in _hubSums.Values)
                    if (s.Name.Length > 0 && names.ContainsKey(s.Shop) && s.Shop != hs[0][0]) names[s.Shop] = s.Name;
            return names;
        }

        /// <summary>
        /// Cuts the full transfer JSON just before its lines array and appends nl (line count) and
        /// tq (total quantity). Example: lines of 2, 5 and 1 give nl 3 and tq 8. Without the
        /// marker, trailing braces are trimmed and the fields appended.
        /// </summary>
        private static string ChainTrSummary(TrRec r)
        {
            double tq = 0;
            foreach (TrLine l in r.Lines) tq += l.Q;
            string j = ChainTrJson(r, true);
            int i = j.IndexOf(",\"lines\":[", StringComparison.Ordinal);
            string head = i > 0 ? j.Substring(0, i) : j.TrimEnd('}');
            return head + ",\"nl\":" + r.Lines.Count + ",\"tq\":" + RptQ(tq) + "}";
        }


        /// <summary>
        /// Reports quantities in transit per destination for up to 60 distinct barcodes. Barcodes
        /// come comma-separated, are trimmed, must be 1–64 characters and are compared
        /// case-insensitively. A transfer counts as in route when OutOk is set and InOk is not.
        /// Lines that are missing, short or non-positive are left out.
        /// </summary>
        private string ChainTrInrouteJson(string bcsRaw)
        {
            HashSet<string> want = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string x in (bcsRaw ?? "").Split(','))
            {
                string v = (x ?? "").Trim();
                if (v.Length > 0 && v.Length <= 64 && want.Count < 60) want.Add(v);
            }
            Dictionary<string, Dictionary<string, double>> by = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> route = new Dictionary<string, string>(StringComparer.Ordinal);
            if (want.Count > 0)
            {
                lock (_trLock)
                    foreach (TrRec r in _trList)
                    {
                        if (r == null || !r.OutOk || r.InOk) continue;
                        foreach (TrLine l in r.Lines)
                        {
                            if (l == null || l.Miss || l.Short || !(l.Q > 0) || !want.Contains(l.B ?? "")) continue;
                            Dictionary<string, double> m;
                            if (!by.TryGetValue(l.B, out m)) { m = new Dictionary<string, double>(StringComparer.Ordinal); by[l.B] = m; }
                            // Sums per destination. Example: two in-route transfers of 3 and 4
                            // units to the same shop give 7.
                            double cur; m.TryGetValue(r.To ?? "", out cur); m[r.To ?? ""] = cur + l.Q;
                            // Remembers the destination's display name, falling back to its id.
                            // The last transfer seen wins.
                            route[r.To ?? ""] = (r.ToName ?? "").Length > 0 ? r.ToName : (r.To ?? "");
                        }
                    }
            }
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"rows\":{");
            int n1 = 0;
            foreach (KeyValuePair<string, Dictionary<string, double>> kv in by)
            {
                if (n1++ > 0) sb.Append(',');
                sb.Append(JsonQuote(kv.Key)).Append(":[");
                int n2 = 0;
                foreach (KeyValuePair<string, double> q in kv.Value)
                {
                    if (n2++ > 0) sb.Append(',');
                    sb.Append("{\"to\":").Append(JsonQuote(q.Key)).Append(",\"toName\":").Append(JsonQuote(route[q.Key]))
                      .Append(",\"q\":").Append(RptQ(q.Value)).Append('}');
                }
                sb.Append(']');
            }
            return sb.Append("}}").ToString();
        }

        /// <summary>
        /// Returns one page of transfer summaries together with the total count. A failed parse
        /// leaves 0, so an absent or invalid n becomes 0 and then 50, and n=500 also becomes 50. A
        /// negative offset becomes 0, and an offset past the end gives an empty list.
        /// </summary>
        private string ChainTrMineJson(string nRaw, string offRaw, string role)
        {
            int n = 50, off = 0;
            int.TryParse(nRaw ?? "", out n); int.TryParse(offRaw ?? "", out off);
            if (n <= 0 || n > 200) n = 50;
            if (off < 0) off = 0;
            StringBuilder sb = new StringBuilder();
            string me = ChainMyShop();
            lock (_trLock)
            {
                sb.Append("{\"ok\":true,\"role\":").Append(JsonQuote(role)).Append(",\"me\":").Append(JsonQuote(me))
                  .Append(",\"total\":").Append(_trList.Count).Append(",\"list\":[");
                int outN = 0;
                for (int i = off; i < _trList.Count && outN < n; i++, outN++)
                {
                    if (outN > 0) sb.Append(',');
                    sb.Append(ChainTrSummary(_trList[i]));
                }
                sb.Append("]}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns one transfer with its lines, or error "trid" if the id is not found.
        /// </summary>
        private string ChainTrOneJson(string trid)
        {
            lock (_trLock)
            {
                TrRec r = ChainTrFindLocked(trid);
                if (r == null) return "{\"ok\":false,\"error\":\"trid\"}";
                return "{\"ok\":true,\"me\":" + JsonQuote(ChainMyShop()) + ",\"tr\":" + ChainTrJson(r, true) + "}";
            }
        }

        /// <summary>
        /// Produces numbers like "TR-&lt;year&gt;-000003", restarting at 1 when the calendar year
        /// changes. The counter has no lock of its own; ChainTrCreateJson calls it while holding
        /// _trLock.
        /// </summary>
        private string ChainTrNextNo()
        {
            int y = DateTime.Now.Year;
            if (_trSeqYear != y) { _trSeqYear = y; _trSeq = 0; }
            _trSeq++;
            return "TR-" + y.ToString(CultureInfo.InvariantCulture) + "-" + _trSeq.ToString("D6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds one transfer per (from, to) pair out of the submitted lines. Any line with an
        /// unknown shop, or with from equal to to, rejects the whole request. Other bad lines are
        /// skipped one by one. Within a pair, duplicate barcodes (ignoring case) merge their
        /// quantities, and once a transfer has 500 lines further new barcodes are dropped.
        /// </summary>
        private string ChainTrCreateJson(List<object> lines, string src)
        {
            if (lines.Count == 0 || lines.Count > 1000) return "{\"ok\":false,\"error\":\"lines\"}";
            Dictionary<string, string> names = ChainTrNames();
            string me = ChainMyShop();
            src = TrClip(src ?? "", 40);
            Dictionary<string, TrRec> byPair = new Dictionary<string, TrRec>(StringComparer.Ordinal);
            List<TrRec> made = new List<TrRec>();
            foreach (object o in lines)
            {
                Dictionary<string, object> l = o as Dictionary<string, object>;
                if (l == null) continue;
                string from = WsStr(l, "from"), to = WsStr(l, "to");
                if (!names.ContainsKey(from) || !names.ContainsKey(to) || from == to)
                    return "{\"ok\":false,\"error\":\"shop\"}";
                string b = WsStr(l, "b").Trim();
                // Quantities are floored: 2.7 becomes 2, and 0.9 becomes 0 and is skipped by the
                // test below.
                double q = Math.Floor(WsNum(l, "q"));
                if (b.Length == 0 || b.Length > 64 || !(q >= 1) || q > BhStockMax) continue;
                string key = from + "\n" + to;
                TrRec r;
                if (!byPair.TryGetValue(key, out r))
                {
                    r = new TrRec();
                    r.From = from; r.To = to;
                    r.FromName = TrClip(names[from], 60); r.ToName = TrClip(names[to], 60);
                    // MySide is "out" when this shop sends, "in" when it receives, and empty
                    // otherwise.
                    r.Src = src; r.MySide = from == me ? "out" : (to == me ? "in" : "");
                    byPair[key] = r; made.Add(r);
                }
                TrLine m = null;
                foreach (TrLine x in r.Lines) if (string.Equals(x.B, b, StringComparison.OrdinalIgnoreCase)) m = x;
                if (m != null) m.Q += q;
                else if (r.Lines.Count < 500)
                {
                    TrLine nl = new TrLine();
                    nl.B = b; nl.N = TrClip(WsStr(l, "n"), ProdCodeMaxLen); nl.Q = q;
                    nl.P = Math.Max(0, WsNum(l, "p"));
                    nl.Pk = Math.Max(0, (int)WsNum(l, "pk"));
                    r.Lines.Add(nl);
                }
            }
            // Pairs whose lines were all skipped are dropped. If none remain, the request fails
            // with "lines".
            made.RemoveAll(delegate (TrRec x) { return x.Lines.Count == 0; });
            if (made.Count == 0) return "{\"ok\":false,\"error\":\"lines\"}";
            // The product index is built on demand and failures are ignored. Lines then keep the
            // client's name, price and pack size.
            if (!_prodIdxReady)
                try { EnsureProductIndex(); } catch { }
            if (_prodIdxReady)
            {
                lock (_prodIdxLock)
                    foreach (TrRec r in made)
                        foreach (TrLine l in r.Lines)
                        {
                            ProdLite p = null;
                            try { p = FindProdLiteLocked(l.B, ""); } catch { p = null; }
                            if (p == null || p.Gone) continue;
                            // Catalogue data overrides the name, a positive price and a pack
                            // quantity above 1.
                            if (!string.IsNullOrEmpty(p.Name)) l.N = TrClip(p.Name, ProdCodeMaxLen);
                            if (p.Price > 0) l.P = p.Price;
                            if (p.PackQty > 1) l.Pk = p.PackQty;
                        }
            }
            long now = ChainNowMs();
            StringBuilder rs = new StringBuilder();
            rs.Append("{\"ok\":true,\"made\":[");
            lock (_trLock)
            {
                // Every transfer in the call shares one timestamp. Each is inserted at the front,
                // so the list stays newest-first and the last one made ends up on top.
                for (int i = 0; i < made.Count; i++)
                {
                    TrRec r = made[i]; r.Trid = ChainHubQid(); r.No = ChainTrNextNo(); r.At = now;
                    _trList.Insert(0, r);
                    if (i > 0) rs.Append(',');
                    rs.Append("{\"trid\":").Append(JsonQuote(r.Trid)).Append(",\"no\":").Append(JsonQuote(r.No))
                      .Append(",\"from\":").Append(JsonQuote(r.From)).Append(",\"to\":").Append(JsonQuote(r.To)).Append('}');
                }
                // The list is trimmed and marked dirty under the lock. Saving and waking the
                // worker happen after the lock is released.
                ChainTrTrimLocked(true);
                _trDirty = true;
            }
            rs.Append("]}");
            ChainTrSave();
            _trWake.Set();
            return rs.ToString();
        }

        /// <summary>
        /// Reports stock held at other shops for up to 60 distinct barcodes, deduplicated with
        /// exact case. For each shop other than this one, a cached _trHave value under 10 minutes
        /// old is used. Otherwise a hub summary under 30 minutes old is used and the barcode is
        /// flagged for a fresh query. Shops with an unknown quantity or less than 1 are omitted.
        /// Flagged barcodes are pushed to every other shop as one "trhave" message in the
        /// background.
        /// </summary>
        private string ChainTrHaveJson(List<object> bcsIn)
        {
            List<string> want = new List<string>();
            foreach (object o in bcsIn)
            {
                string v = WsS(o).Trim();
                if (v.Length > 0 && v.Length <= 64 && !want.Contains(v) && want.Count < 60) want.Add(v);
            }
            Dictionary<string, string> names = ChainTrNames();
            string me = ChainMyShop();
            long now = ChainNowMs();
            List<string> ask = new List<string>();
            StringBuilder rs = new StringBuilder();
            rs.Append("{\"ok\":true,\"rows\":{");
            // Takes _hubLock and then _trLock. Other code holding both must use the same order.
            lock (_hubLock)
            lock (_trLock)
            {
                int nb = 0;
                foreach (string b in want)
                {
                    Dictionary<string, double[]> mine;
                    // mine maps a shop id to a pair of [quantity, timestamp in ms].
                    if (!_trHave.TryGetValue(b, out mine)) mine = null;
                    bool miss = false;
                    StringBuilder s = new StringBuilder();
                    foreach (KeyValuePair<string, string> kv in names)
                    {
                        if (kv.Key == me) continue;
                        double v = double.NaN;
                        double[] e;
                        if (mine != null && mine.TryGetValue(kv.Key, out e) && now - (long)e[1] < 600000)
                            v = e[0];
                        else
                        {
                            // The barcode is flagged whenever the cache entry is absent or stale,
                            // even if a hub summary supplies a value.
                            miss = true;
                            HubSum h;
                            HubItem it;
                            if (_hubSums.TryGetValue(kv.Key, out h) && now - h.AtMs < 1800000 && h.Items.TryGetValue(b, out it))
                                v = it.S;
                        }
                        if (double.IsNaN(v) || v < 1) continue;
                        if (s.Length > 0) s.Append(',');
                        s.Append("{\"shop\":").Append(JsonQuote(kv.Key)).Append(",\"name\":").Append(JsonQuote(kv.Value))
                          .Append(",\"s\":").Append(RptQ(v)).Append('}');
                    }
                    if (miss)
                    {
                        long z;
                        // Re-asks for a barcode at most once per 30 seconds. Asked at t, it is
                        // skipped at t+20s and asked again at t+31s.
                        if (!_trHaveAsk.TryGetValue(b, out z) || now - z > 30000) { ask.Add(b); _trHaveAsk[b] = now; }
                    }
                    if (s.Length == 0) continue;
                    if (nb++ > 0) rs.Append(',');
                    rs.Append(JsonQuote(b)).Append(":[").Append(s).Append(']');
                }
                // The throttle map is cleared all at once when it grows past 20000 entries.
                if (_trHaveAsk.Count > 20000) _trHaveAsk.Clear();
            }
            // asked is the number of barcodes queried in this call. Their answers are not in this
            // reply.
            rs.Append("},\"asked\":").Append(ask.Count).Append('}');
            if (ask.Count > 0)
            {
                StringBuilder m = new StringBuilder();
                m.Append(",\"hid\":").Append(JsonQuote(ChainHubQid())).Append(",\"b\":[");
                for (int i = 0; i < ask.Count; i++) { if (i > 0) m.Append(','); m.Append(JsonQuote(ask[i])); }
                m.Append(']');
                List<string[]> msgs = new List<string[]>();
                foreach (string shop in names.Keys)
                    if (shop != me) msgs.Add(new string[] { shop, "trhave", m.ToString() });
                // The push runs on the thread pool with its exceptions swallowed, so the reply
                // does not wait for other shops.
                ThreadPool.QueueUserWorkItem(delegate (object st)
                {
                    try { ChainTrPush(msgs); } catch { }
                });
            }
            return rs.ToString();
        }
    }
}
