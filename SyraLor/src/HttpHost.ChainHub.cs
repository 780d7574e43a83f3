using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// Chain head office board (/api/chain-hub): every shop reports a trading summary (HubSum)
    /// each 15 minutes; head office builds the comparison, alerts, morning brief and transfer
    /// suggestions from them, and can ask the shops about stock and sales of some barcodes.
    /// Summary = {op:"sum",from,ts,name,day,at,per:{today,yday,yd7,...},cmp,an,cnt,top,rs,items?}.
    /// </summary>
    public sealed partial class HttpHost
    {
        /// <summary>Barcode queries sent to the branches (op=ask), newest last, by qid.</summary>
        private readonly Dictionary<string, HubQuery> _chainHubAsks = new Dictionary<string, HubQuery>(StringComparer.Ordinal);
        /// <summary>1 while a summary is being built, so a burst of requests builds it once.</summary>
        private int _chainHubSumBusy;

        private HttpRes HandleChainHub(HttpReq req, string method, bool loop)
        {
            ChainEnsureLoaded();
            // Like the other chain routes, the hub lives in the master daemon only.
            if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"slave\"}");
            // A device may always withdraw its own push registration, owner or not.
            HttpRes un = ChainPushUnregNonOwner(req, method);
            if (un != null) return un;
            string op = (QueryVal(req.Path, "op") ?? "").Trim();
            Dictionary<string, object> body = null;
            if (method == "POST")
            {
                if (req.Body == null || req.Body.Length > 256 * 1024) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                body = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
                if (body == null) return Json(400, "{\"ok\":false,\"error\":\"bad_json\"}");
                if (WsStr(body, "op").Length > 0) op = WsStr(body, "op");
            }
            else if (method != "GET") return Json(405, "{\"ok\":false}");
            // Figures of every shop are the owner's: a relayed or remote call needs an owner.
            if (!loop || req.Relay) { if (!KbOwnerOk(req.UserName)) return Json(403, "{\"ok\":false,\"error\":\"owner_only\"}"); }
            string role; bool on;
            lock (_chainLock) { role = _chainRole; on = _chainOn; }
            if (!on || role != "hq") return Json(200, "{\"ok\":false,\"error\":\"not_hq\"}");
            if (!ChainLicOk()) return Json(200, "{\"ok\":false,\"error\":\"chain_license\"}");
            HttpRes res;
            if (op == "" || op == "state") res = Json(200, ChainHubStateJson());
            else if (op == "transfer") res = Json(200, ChainHubTransferJson());
            else if (op == "refresh") { ChainHubAskSums(WsBool(body, "lists") || QueryVal(req.Path, "lists") == "1"); res = Json(200, ChainHubStateJson()); }
            else if (op == "ask" && body != null) res = Json(200, ChainHubAskJson(WsStr(body, "q"), WsArr(WsGet(body, "bcs"))));
            else if (op == "ask") res = Json(200, ChainHubAnswersJson(QueryVal(req.Path, "qid") ?? ""));
            else
            {
                res = ChainAlertApi(op, body, req);
                if (res == null) res = Json(400, "{\"ok\":false,\"error\":\"op\"}");
            }
            res.NoStore = true;
            return res;
        }

        // Shops of the group: [0] = this shop, then the branches (head office) or head office (branch).
        private List<string[]> ChainHubShops()
        {
            string me = ChainMyShop() ?? "";
            string myName = "";
            try { myName = ReadOfficeShopName() ?? ""; } catch { }
            List<string[]> l = new List<string[]>();
            l.Add(new string[] { me, myName });
            lock (_chainLock)
            {
                if (_chainRole == "hq")
                {
                    foreach (ChainMember m in _chainMembers)
                        if (m.Shop != me) l.Add(new string[] { m.Shop, m.Name ?? "" });
                }
                else if (_chainRole == "branch" && _chainHq.Length > 0 && _chainHq != me)
                    l.Add(new string[] { _chainHq, _chainHqName ?? "" });
            }
            return l;
        }

        private string ChainHubStateJson()
        {
            List<string[]> shops = ChainHubShops();
            long now = ChainNowMs();
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"now\":").Append(now.ToString(CultureInfo.InvariantCulture)).Append(",\"shops\":[");
            lock (_hubLock)
            {
                for (int i = 0; i < shops.Count; i++)
                {
                    HubSum s;
                    _hubSums.TryGetValue(shops[i][0], out s);
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"shop\":").Append(JsonQuote(shops[i][0]))
                      .Append(",\"name\":").Append(JsonQuote(s != null && s.Name.Length > 0 && i > 0 ? s.Name : shops[i][1]))
                      .Append(",\"me\":").Append(i == 0 ? "true" : "false");
                    if (s != null)
                    {
                        sb.Append(",\"day\":").Append(JsonQuote(s.Day))
                          .Append(",\"at\":").Append(s.AtMs.ToString(CultureInfo.InvariantCulture))
                          .Append(",\"recv\":").Append(s.RecvMs.ToString(CultureInfo.InvariantCulture))
                          .Append(",\"items\":").Append(s.Items.Count);
                        HubPer p;
                        if (s.Per.TryGetValue("today", out p))
                            sb.Append(",\"today\":{\"n\":").Append(p.N).Append(",\"t\":").Append(ChainMoney(p.T))
                              .Append(",\"cash\":").Append(ChainMoney(p.Cash)).Append(",\"card\":").Append(ChainMoney(p.Card))
                              .Append(",\"ret\":").Append(ChainMoney(Math.Abs(p.Ret))).Append(",\"nr\":").Append(p.Nr).Append('}');
                    }
                    // A shop counts as online if it reported within 20 minutes (one hub cycle plus
                    // grace), the same rule as the comparison.
                    sb.Append(",\"online\":").Append(i == 0 || s != null && now - s.RecvMs < 20 * 60000 ? "true" : "false").Append('}');
                }
                sb.Append("],\"reqAt\":").Append(_hubSumReqMs.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Asks every branch for a fresh summary ("sumreq", with the product lists when lists is
        /// set) and rebuilds this shop's own summary in the background.
        /// </summary>
        private void ChainHubAskSums(bool lists)
        {
            long now = ChainNowMs();
            lock (_hubLock)
            {
                _hubSumReqMs = now; _hubSumReqUrgentMs = now;
                if (lists) _hubListsMs = now;
            }
            List<string[]> msgs = new List<string[]>();
            foreach (string[] m in CsMemberList())
                msgs.Add(new string[] { m[0], "sumreq", ",\"lists\":" + (lists ? "true" : "false") });
            ThreadPool.QueueUserWorkItem(delegate (object st)
            {
                try { if (msgs.Count > 0) ChainTrPush(msgs); } catch { }
                try { ChainHubSelfSum(lists); } catch { }
            });
            try { _hubWake.Set(); } catch { }
        }

        // This shop's own summary goes into _hubSums without the relay.
        private void ChainHubSelfSum(bool lists)
        {
            string text = ChainHubSumText(lists);
            if (text == null) return;
            Dictionary<string, object> d = MiniJson.Parse(text) as Dictionary<string, object>;
            if (d != null) ChainHubTakeSum(ChainMyShop() ?? "", d, text);
        }

        // This shop's summary; null while another one is being built.
        private string ChainHubSumText(bool lists)
        {
            if (Interlocked.CompareExchange(ref _chainHubSumBusy, 1, 0) != 0) return null;
            try
            {
                string me = ChainMyShop() ?? "";
                string name = "";
                try { name = ReadOfficeShopName() ?? ""; } catch { }
                long now = ChainNowMs();
                StringBuilder sb = new StringBuilder(4096);
                sb.Append("{\"op\":\"sum\",\"from\":").Append(JsonQuote(me))
                  .Append(",\"ts\":").Append(now.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"name\":").Append(JsonQuote(name))
                  .Append(",\"day\":").Append(JsonQuote(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
                  .Append(",\"at\":").Append(now.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"per\":").Append(ChainHubPerText());
                sb.Append(ChainSumExtraText());
                if (lists) sb.Append(",\"items\":").Append(ChainHubListText());
                sb.Append('}');
                return sb.ToString();
            }
            finally { Interlocked.Exchange(ref _chainHubSumBusy, 0); }
        }

        private void ChainHubTakeSum(string shop, Dictionary<string, object> d, string raw)
        {
            if (string.IsNullOrEmpty(shop) || d == null) return;
            HubSum s = new HubSum();
            s.Shop = shop;
            s.Name = WsStr(d, "name");
            s.Day = WsStr(d, "day");
            s.AtMs = (long)WsNum(d, "at");
            s.Ts = (long)WsNum(d, "ts");
            s.RecvMs = ChainNowMs();
            s.Raw = raw ?? "";
            Dictionary<string, object> per = WsGet(d, "per") as Dictionary<string, object>;
            if (per != null)
                foreach (KeyValuePair<string, object> kv in per)
                {
                    Dictionary<string, object> p = kv.Value as Dictionary<string, object>;
                    if (p == null) continue;
                    HubPer hp = new HubPer();
                    hp.N = (int)WsNum(p, "n"); hp.Nr = (int)WsNum(p, "nr");
                    hp.T = WsNum(p, "t"); hp.Cash = WsNum(p, "cash"); hp.Card = WsNum(p, "card"); hp.Ret = WsNum(p, "ret");
                    s.Per[kv.Key] = hp;
                }
            bool hasItems = d.ContainsKey("items");
            if (hasItems)
                foreach (object o in WsArr(WsGet(d, "items")))
                {
                    HubItem it = ChainHubItemOf(o as Dictionary<string, object>);
                    if (it != null && it.B.Length > 0) s.Items[it.B] = it;
                }
            lock (_hubLock)
            {
                HubSum old;
                if (_hubSums.TryGetValue(shop, out old))
                {
                    // A summary older than the one held (a late duplicate from the relay) is dropped.
                    if (old.Ts > s.Ts) return;
                    // The product lists come only every HubListsEveryMs; in between the last lists stay.
                    if (!hasItems) s.Items = old.Items;
                }
                _hubSums[shop] = s;
                _hubDirty = true;
            }
        }

        private static HubItem ChainHubItemOf(Dictionary<string, object> m)
        {
            if (m == null) return null;
            HubItem it = new HubItem();
            it.B = WsStr(m, "b").Trim(); it.N = WsStr(m, "n"); it.L = WsStr(m, "l");
            it.S = WsNum(m, "s"); it.Q7 = WsNum(m, "q7"); it.Q28 = WsNum(m, "q28"); it.Q56 = WsNum(m, "q56");
            it.P = WsNum(m, "p"); it.Pk = (int)WsNum(m, "pk");
            it.Fast = WsBool(m, "fast"); it.Slow = WsBool(m, "slow");
            return it;
        }

        private static void ChainHubItemJson(StringBuilder sb, ProdLite p, HubAgg a, string flag)
        {
            string name = p.Name ?? "";
            if (name.Length > 60) name = name.Substring(0, 60);
            sb.Append("{\"b\":").Append(JsonQuote((p.Barcode ?? "").Trim()))
              .Append(",\"n\":").Append(JsonQuote(name))
              .Append(",\"l\":").Append(JsonQuote(a != null ? a.Last : ""))
              .Append(",\"s\":").Append(CsNum(p.StockShop + p.StockWh))
              .Append(",\"q7\":").Append(CsNum(a != null ? a.Q7 : 0))
              .Append(",\"q28\":").Append(CsNum(a != null ? a.Q28 : 0))
              .Append(",\"q56\":").Append(CsNum(a != null ? a.Q56 : 0))
              .Append(",\"p\":").Append(ChainMoney(p.Price))
              .Append(",\"pk\":").Append(p.PackQty > 1 ? p.PackQty : 0);
            if (flag.Length > 0) sb.Append(",\"").Append(flag).Append("\":true");
            sb.Append('}');
        }

        // Rows {b,n,l,s,q7,q28,q56,p,pk} of the asked barcodes and of the products whose name contains q.
        private string ChainHubRowsText(List<string> bcs, string q)
        {
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return "[]";
            HashSet<ProdLite> want = new HashSet<ProdLite>();
            List<ProdLite> order = new List<ProdLite>();
            string qq = (q ?? "").Trim().ToLowerInvariant();
            lock (_prodIdxLock)
            {
                if (bcs != null)
                    foreach (string b in bcs)
                    {
                        string bc = (b ?? "").Trim();
                        if (bc.Length == 0 || bc.Length > 64) continue;
                        ProdLite p = FindProdLiteLocked(bc, "");
                        if (p != null && !p.Gone && !string.IsNullOrEmpty(p.Barcode) && want.Add(p)) order.Add(p);
                    }
                // A name search returns at most 50 products.
                if (qq.Length >= 2 && _prodList != null)
                    foreach (ProdLite p in _prodList)
                    {
                        if (order.Count >= 50 + (bcs != null ? bcs.Count : 0)) break;
                        if (p == null || p.Gone || string.IsNullOrEmpty(p.Barcode)) continue;
                        if ((p.Name ?? "").ToLowerInvariant().IndexOf(qq, StringComparison.Ordinal) < 0
                            && (p.NameEs ?? "").ToLowerInvariant().IndexOf(qq, StringComparison.Ordinal) < 0
                            && (p.NameZh ?? "").IndexOf(qq, StringComparison.Ordinal) < 0) continue;
                        if (want.Add(p)) order.Add(p);
                    }
            }
            if (order.Count == 0) return "[]";
            Dictionary<ProdLite, HubAgg> aggs = null;
            try { aggs = ChainHubSoldAggs(want); } catch { aggs = null; }
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < order.Count; i++)
            {
                HubAgg a = null;
                if (aggs != null) aggs.TryGetValue(order[i], out a);
                if (i > 0) sb.Append(',');
                ChainHubItemJson(sb, order[i], a, "");
            }
            return sb.Append(']').ToString();
        }

        // Summary lists: best sellers (fast) and products with stock that do not move (slow).
        private string ChainHubListText()
        {
            Dictionary<ProdLite, HubAgg> aggs = ChainHubSoldAggs(null) ?? new Dictionary<ProdLite, HubAgg>();
            List<KeyValuePair<ProdLite, HubAgg>> fast = new List<KeyValuePair<ProdLite, HubAgg>>();
            foreach (KeyValuePair<ProdLite, HubAgg> kv in aggs)
                if (kv.Value.Q28 > 0 && !string.IsNullOrEmpty(kv.Key.Barcode)) fast.Add(kv);
            fast.Sort(delegate (KeyValuePair<ProdLite, HubAgg> a, KeyValuePair<ProdLite, HubAgg> b) { return b.Value.Q28.CompareTo(a.Value.Q28); });
            List<ProdLite> slow = new List<ProdLite>();
            lock (_prodIdxLock)
            {
                if (_prodList != null)
                    foreach (ProdLite p in _prodList)
                    {
                        if (p == null || p.Gone || string.IsNullOrEmpty(p.Barcode) || p.StockShop + p.StockWh < 1) continue;
                        HubAgg a;
                        // Slow: stock on hand and no sale in the last 30 days.
                        if (aggs.TryGetValue(p, out a) && a.Q30 > 0) continue;
                        slow.Add(p);
                    }
            }
            // The slow list keeps the stock worth the most money first.
            slow.Sort(delegate (ProdLite a, ProdLite b) { return ((b.StockShop + b.StockWh) * b.Price).CompareTo((a.StockShop + a.StockWh) * a.Price); });
            StringBuilder sb = new StringBuilder("[");
            HashSet<ProdLite> seen = new HashSet<ProdLite>();
            int n = 0;
            for (int i = 0; i < fast.Count && i < HubListMax; i++)
            {
                if (n++ > 0) sb.Append(',');
                seen.Add(fast[i].Key);
                ChainHubItemJson(sb, fast[i].Key, fast[i].Value, "fast");
            }
            for (int i = 0, k = 0; i < slow.Count && k < HubListMax; i++)
            {
                if (!seen.Add(slow[i])) continue;
                HubAgg a; aggs.TryGetValue(slow[i], out a);
                if (n++ > 0) sb.Append(',');
                ChainHubItemJson(sb, slow[i], a, "slow");
                k++;
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Units sold per product over the last 7, 28, 30 and 56 days (today included) and the
        /// last day with a sale in that window, from the report day table. only = null takes every
        /// product that sold; null when the day table cannot be read.
        /// </summary>
        private Dictionary<ProdLite, HubAgg> ChainHubSoldAggs(HashSet<ProdLite> only)
        {
            DateTime today = DateTime.Now.Date;
            string d7 = ChainYmd(today.AddDays(-6)), d28 = ChainYmd(today.AddDays(-27)), d30 = ChainYmd(today.AddDays(-29));
            Dictionary<string, List<RptDay>> days = ChainSumDays(ChainYmd(today.AddDays(-55)), ChainYmd(today));
            if (days == null) return null;
            Dictionary<string, double[]> byKey = new Dictionary<string, double[]>(StringComparer.Ordinal);
            Dictionary<string, string> lastOf = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<RptDay>> d in days)
            {
                string ymd = d.Key;
                foreach (RptDay day in d.Value)
                    foreach (KeyValuePair<string, RptProd> pr in day.Prods)
                    {
                        double q = pr.Value.Qty;
                        if (q == 0) continue;
                        double[] v;
                        if (!byKey.TryGetValue(pr.Key, out v)) { v = new double[4]; byKey[pr.Key] = v; }
                        v[3] += q;
                        if (string.CompareOrdinal(ymd, d28) >= 0) v[1] += q;
                        if (string.CompareOrdinal(ymd, d30) >= 0) v[2] += q;
                        if (string.CompareOrdinal(ymd, d7) >= 0) v[0] += q;
                        string l;
                        if (q > 0 && (!lastOf.TryGetValue(pr.Key, out l) || string.CompareOrdinal(ymd, l) > 0)) lastOf[pr.Key] = ymd;
                    }
            }
            Dictionary<string, ProdLite> prodOf = ChainSumResolve(byKey.Keys);
            Dictionary<ProdLite, HubAgg> res = new Dictionary<ProdLite, HubAgg>();
            foreach (KeyValuePair<string, double[]> kv in byKey)
            {
                ProdLite p;
                if (!prodOf.TryGetValue(kv.Key, out p)) continue;
                if (only != null && !only.Contains(p)) continue;
                // Several keys (id|barcode forms) can name one product; they add up.
                HubAgg a;
                if (!res.TryGetValue(p, out a)) { a = new HubAgg(); a.P = p; res[p] = a; }
                a.Q7 += kv.Value[0]; a.Q28 += kv.Value[1]; a.Q30 += kv.Value[2]; a.Q56 += kv.Value[3];
                string l;
                if (lastOf.TryGetValue(kv.Key, out l) && string.CompareOrdinal(l, a.Last) > 0) a.Last = l;
            }
            return res;
        }

        /// <summary>
        /// Units a day: the last week weighs most, the last 4 and 8 weeks keep one good or bad
        /// week from deciding alone. 0 when nothing sold in 8 weeks.
        /// </summary>
        private double ChainHubRate(HubItem x)
        {
            if (x == null) return 0;
            double r = 0.5 * Math.Max(0, x.Q7) / 7.0 + 0.3 * Math.Max(0, x.Q28) / 28.0 + 0.2 * Math.Max(0, x.Q56) / 56.0;
            return r > 0 ? r : 0;
        }

        /// <summary>Days from a yyyy-MM-dd (or longer) stamp to today; 9999 when there is none.</summary>
        private static int ChainHubDaysSince(string ymd)
        {
            if (string.IsNullOrEmpty(ymd) || ymd.Length < 10) return 9999;
            DateTime d;
            if (!DateTime.TryParseExact(ymd.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return 9999;
            int n = (int)(DateTime.Now.Date - d.Date).TotalDays;
            return n < 0 ? 0 : n;
        }

        /// <summary>A new id of lower-case letters and digits: the time in base 36 plus 4 random characters.</summary>
        private string ChainHubQid()
        {
            const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
            long v = ChainNowMs();
            StringBuilder sb = new StringBuilder();
            while (v > 0) { sb.Insert(0, digits[(int)(v % 36)]); v /= 36; }
            byte[] r = new byte[4];
            using (System.Security.Cryptography.RNGCryptoServiceProvider g = new System.Security.Cryptography.RNGCryptoServiceProvider()) g.GetBytes(r);
            for (int i = 0; i < r.Length; i++) sb.Append(digits[r[i] % 36]);
            return sb.ToString();
        }

        // Branch → head office: a message sealed with this branch's key, over the "send" channel.
        private bool ChainHubSendToHq(string inner)
        {
            byte[] mk; string gid;
            lock (_chainLock)
            {
                if (_chainRole != "branch" || _chainMyKey == null) return false;
                mk = _chainMyKey; gid = _chainGid;
            }
            string env = ChainSeal('A', mk, inner);
            int st;
            string r = ChainCall("send", "{\"gid\":" + JsonQuote(gid) + ",\"env\":" + JsonQuote(env) + "}", 30000, out st);
            if (st != 200 || r == null)
            {
                lock (_chainLock) { _chainErr = st == 402 ? "chain_license" : "send " + st + ChainErrWhy(r); }
                return false;
            }
            return true;
        }

        // Head office: what a branch sends to the board (a summary or the answer to a query).
        private void ChainHubOnAsk(ChainMember cm, Dictionary<string, object> ask, string plain)
        {
            string op = WsStr(ask, "op");
            if (op == "sum") { ChainHubTakeSum(cm.Shop, ask, plain); return; }
            if (op == "qr")
            {
                string qid = WsStr(ask, "qid");
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                foreach (object o in WsArr(WsGet(ask, "rows")))
                {
                    Dictionary<string, object> m = o as Dictionary<string, object>;
                    if (m != null && rows.Count < 200) rows.Add(m);
                }
                lock (_hubLock)
                {
                    HubQuery hq;
                    if (!_chainHubAsks.TryGetValue(qid, out hq)) return;
                    hq.Rows[cm.Shop] = rows;
                    hq.RowsAt[cm.Shop] = ChainNowMs();
                }
            }
        }

        // Branch: head office asks for the summary (sumreq) or about some barcodes (q).
        private void ChainHubOnHqMsg(Dictionary<string, object> msg)
        {
            string kind = WsStr(msg, "kind");
            long age = ChainNowMs() - (long)WsNum(msg, "ts");
            // A request that waited more than 15 minutes in the relay is answered by the next one.
            if (age > HubReqEveryMs) return;
            if (kind == "sumreq")
            {
                bool lists = WsBool(msg, "lists");
                // Built off the pull thread: the summary reads the report tables and takes seconds.
                ThreadPool.QueueUserWorkItem(delegate (object st)
                {
                    try
                    {
                        string s = ChainHubSumText(lists);
                        if (s != null) ChainHubSendToHq(s);
                    }
                    catch { }
                });
                return;
            }
            if (kind != "q") return;
            HubAsk a = new HubAsk();
            a.Qid = WsStr(msg, "qid");
            a.Q = WsStr(msg, "q");
            foreach (object o in WsArr(WsGet(msg, "b")))
            {
                string b = WsS(o).Trim();
                if (b.Length > 0 && b.Length <= 64 && a.Bcs.Count < 60) a.Bcs.Add(b);
            }
            if (a.Qid.Length == 0) return;
            ThreadPool.QueueUserWorkItem(delegate (object st)
            {
                try
                {
                    string rows = ChainHubRowsText(a.Bcs, a.Q);
                    ChainHubSendToHq("{\"op\":\"qr\",\"from\":" + JsonQuote(ChainMyShop() ?? "") + ",\"ts\":" + ChainNowMs().ToString(CultureInfo.InvariantCulture)
                        + ",\"qid\":" + JsonQuote(a.Qid) + ",\"rows\":" + rows + "}");
                }
                catch { }
            });
        }

        // Head office: a new query to every shop; this shop answers at once.
        private string ChainHubAskJson(string q, List<object> bcsIn)
        {
            HubQuery hq = new HubQuery();
            hq.Qid = ChainHubQid();
            hq.Q = TrClip((q ?? "").Trim(), 60);
            hq.AtMs = ChainNowMs();
            foreach (object o in bcsIn)
            {
                string b = WsS(o).Trim();
                if (b.Length > 0 && b.Length <= 64 && !hq.Bcs.Contains(b) && hq.Bcs.Count < 60) hq.Bcs.Add(b);
            }
            if (hq.Bcs.Count == 0 && hq.Q.Length < 2) return "{\"ok\":false,\"error\":\"q\"}";
            string me = ChainMyShop() ?? "";
            List<Dictionary<string, object>> mine = new List<Dictionary<string, object>>();
            foreach (object o in WsArr(MiniJson.Parse(ChainHubRowsText(hq.Bcs, hq.Q))))
            {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m != null) mine.Add(m);
            }
            hq.Rows[me] = mine;
            hq.RowsAt[me] = hq.AtMs;
            lock (_hubLock)
            {
                // Answers are kept 30 minutes, and at most 20 queries.
                List<string> drop = new List<string>();
                foreach (KeyValuePair<string, HubQuery> kv in _chainHubAsks)
                    if (hq.AtMs - kv.Value.AtMs > 1800000) drop.Add(kv.Key);
                foreach (string k in drop) _chainHubAsks.Remove(k);
                while (_chainHubAsks.Count >= 20)
                {
                    string oldest = null; long at = long.MaxValue;
                    foreach (KeyValuePair<string, HubQuery> kv in _chainHubAsks) if (kv.Value.AtMs < at) { at = kv.Value.AtMs; oldest = kv.Key; }
                    _chainHubAsks.Remove(oldest);
                }
                _chainHubAsks[hq.Qid] = hq;
            }
            StringBuilder m2 = new StringBuilder();
            m2.Append(",\"qid\":").Append(JsonQuote(hq.Qid)).Append(",\"q\":").Append(JsonQuote(hq.Q)).Append(",\"b\":[");
            for (int i = 0; i < hq.Bcs.Count; i++) { if (i > 0) m2.Append(','); m2.Append(JsonQuote(hq.Bcs[i])); }
            m2.Append(']');
            List<string[]> msgs = new List<string[]>();
            foreach (string[] m in CsMemberList()) msgs.Add(new string[] { m[0], "q", m2.ToString() });
            // The branches are asked off the request thread; their rows arrive through the relay.
            ThreadPool.QueueUserWorkItem(delegate (object st) { try { if (msgs.Count > 0) ChainTrPush(msgs); } catch { } });
            return ChainHubAnswersJson(hq.Qid);
        }

        private string ChainHubAnswersJson(string qid)
        {
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string[] s in ChainHubShops()) names[s[0]] = s[1];
            StringBuilder sb = new StringBuilder();
            lock (_hubLock)
            {
                HubQuery hq;
                if (!_chainHubAsks.TryGetValue(qid ?? "", out hq)) return "{\"ok\":false,\"error\":\"qid\"}";
                sb.Append("{\"ok\":true,\"qid\":").Append(JsonQuote(hq.Qid)).Append(",\"q\":").Append(JsonQuote(hq.Q))
                  .Append(",\"at\":").Append(hq.AtMs.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"shops\":").Append(names.Count).Append(",\"answered\":").Append(hq.Rows.Count).Append(",\"rows\":[");
                int n = 0;
                foreach (KeyValuePair<string, List<Dictionary<string, object>>> kv in hq.Rows)
                {
                    if (n++ > 0) sb.Append(',');
                    string nm;
                    long at;
                    hq.RowsAt.TryGetValue(kv.Key, out at);
                    sb.Append("{\"shop\":").Append(JsonQuote(kv.Key))
                      .Append(",\"name\":").Append(JsonQuote(names.TryGetValue(kv.Key, out nm) ? nm : ""))
                      .Append(",\"at\":").Append(at.ToString(CultureInfo.InvariantCulture)).Append(",\"items\":");
                    WsWrite(sb, kv.Value);
                    sb.Append('}');
                }
                sb.Append("]}");
            }
            return sb.ToString();
        }

        // ---- This shop's figures by period: per = {today,yday,yd7,week,...} -> {n,t,cash,card,ret,nr} ----
        private string ChainHubPerText()
        {
            DateTime today = DateTime.Now.Date;
            StringBuilder sb = new StringBuilder("{");
            // The single days carry the payment split from the day-cash totals (live sales included).
            sb.Append("\"today\":").Append(ChainHubDayPer(today))
              .Append(",\"yday\":").Append(ChainHubDayPer(today.AddDays(-1)))
              .Append(",\"yd7\":").Append(ChainHubDayPer(today.AddDays(-7)));
            // Longer spans come from the report day table, which has no payment split.
            string from = ChainYmd(today);
            List<string[]> spans = new List<string[]>();
            foreach (string key in ChainCmpSpans)
            {
                if (key == "today") continue;
                string[] sp = ChainSpanRange(key, today);
                if (sp == null) continue;
                spans.Add(new string[] { key, sp[0], sp[1] });
                if (string.CompareOrdinal(sp[0], from) < 0) from = sp[0];
            }
            Dictionary<string, List<RptDay>> days = null;
            try { days = ChainSumDays(from, ChainYmd(today)); } catch { days = null; }
            if (days != null)
                foreach (string[] sp in spans)
                {
                    int n = 0, nr = 0; double t = 0, ret = 0;
                    foreach (KeyValuePair<string, List<RptDay>> d in days)
                    {
                        if (string.CompareOrdinal(d.Key, sp[1]) < 0 || string.CompareOrdinal(d.Key, sp[2]) > 0) continue;
                        foreach (RptDay rd in d.Value) { n += rd.TkN; nr += rd.NReturn; t += rd.Turnover; ret += Math.Abs(rd.ReturnAmt); }
                    }
                    sb.Append(',').Append(JsonQuote(sp[0])).Append(":{\"n\":").Append(n).Append(",\"t\":").Append(ChainMoney(t))
                      .Append(",\"cash\":0,\"card\":0,\"ret\":").Append(ChainMoney(ret)).Append(",\"nr\":").Append(nr).Append('}');
                }
            return sb.Append('}').ToString();
        }

        private string ChainHubDayPer(DateTime day)
        {
            HttpReq r = new HttpReq();
            r.Method = "GET";
            r.Path = "/api/day-cash?d=" + ChainYmd(day);
            r.RemoteIp = System.Net.IPAddress.Loopback;
            Dictionary<string, object> o = null;
            try
            {
                HttpRes res = HandleDayCash(r);
                if (res != null && res.Code == 200 && res.Body != null) o = MiniJson.Parse(Encoding.UTF8.GetString(res.Body)) as Dictionary<string, object>;
            }
            catch { o = null; }
            return "{\"n\":" + (int)WsNum(o, "n") + ",\"t\":" + ChainMoney(WsNum(o, "turnover"))
                + ",\"cash\":" + ChainMoney(WsNum(o, "cash")) + ",\"card\":" + ChainMoney(WsNum(o, "card"))
                + ",\"ret\":" + ChainMoney(Math.Abs(WsNum(o, "returnAmt"))) + ",\"nr\":" + (int)WsNum(o, "nReturn") + "}";
        }

        private static string ChainYmd(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        /// <summary>
        /// {from, to} (yyyy-MM-dd, both inclusive) of a comparison span ending today at the
        /// latest: today, yday, week (Monday to today), lastWeek, lastMonth (also "lmonth"),
        /// lastYear (the calendar year before), q1-q4 (quarters of this year) and custom (this
        /// month so far). null for any other key.
        /// </summary>
        private string[] ChainSpanRange(string key, DateTime today)
        {
            DateTime t = today.Date;
            DateTime a, b;
            int dow = ((int)t.DayOfWeek + 6) % 7; // Monday = 0
            switch (key ?? "")
            {
                case "today": a = t; b = t; break;
                case "yday": a = t.AddDays(-1); b = a; break;
                case "week": a = t.AddDays(-dow); b = t; break;
                case "lastWeek": a = t.AddDays(-dow - 7); b = a.AddDays(6); break;
                case "lmonth":
                case "lastMonth": a = new DateTime(t.Year, t.Month, 1).AddMonths(-1); b = a.AddMonths(1).AddDays(-1); break;
                case "lastYear": a = new DateTime(t.Year - 1, 1, 1); b = new DateTime(t.Year - 1, 12, 31); break;
                case "q1": case "q2": case "q3": case "q4":
                    a = new DateTime(t.Year, (key[1] - '1') * 3 + 1, 1); b = a.AddMonths(3).AddDays(-1);
                    // A quarter still running ends today; one still to come is an empty span.
                    if (b > t) b = t;
                    break;
                case "custom": a = new DateTime(t.Year, t.Month, 1); b = t; break;
                default: return null;
            }
            return new string[] { ChainYmd(a), ChainYmd(b) };
        }

        /// <summary>
        /// Report days of this shop from..to by day; a day held both in the day table and in the
        /// live overlay gives two entries. null when the sales cannot be read at all.
        /// </summary>
        private Dictionary<string, List<RptDay>> ChainSumDays(string from, string to)
        {
            Dictionary<string, List<RptDay>> res = new Dictionary<string, List<RptDay>>(StringComparer.Ordinal);
            // Reports share the cached day table, so they are built one at a time.
            if (!Monitor.TryEnter(_rptGate, 30000)) return null;
            try
            {
                int scanned;
                bool fresh = RptRefreshDays(out scanned);
                // A failed refresh still serves the previous day table when there is one.
                if (!fresh && _rptDays == null) return null;
                Dictionary<string, RptDay> live = RptLiveOverlay();
                foreach (RptDay d in RptDaysIn(from, to, live))
                {
                    if (d == null || string.IsNullOrEmpty(d.Ymd)) continue;
                    List<RptDay> l;
                    if (!res.TryGetValue(d.Ymd, out l)) { l = new List<RptDay>(); res[d.Ymd] = l; }
                    l.Add(d);
                }
            }
            finally { Monitor.Exit(_rptGate); }
            return res;
        }
    }
}
