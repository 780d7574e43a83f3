/*
 * Collects each shop's restock suggestion across a chain, sums them at head office into purchase
 * orders, and later splits a received order into one transfer per branch; it also exchanges stock
 * figures for lists of barcodes. A branch builds rows from its live AI restock result
 * (ChainBuyMineRows), writes them with ChainBuyRowJson and sends them. Head office reads them back
 * with ChainBuyRowOf and keeps the newest answer per shop in _buyRs. ChainBuyAggs then merges
 * those answers with head office's own rows into one row per barcode. ChainBuySave stores that sum
 * as JSON in _buyPos, and ChainBuyToTransfers parses the JSON back to create transfers once per
 * order. Shared fields are read and changed inside _trLock, member lists are fetched before that
 * lock is taken, and each change sets _buyDirty before ChainTrSave persists it through
 * ChainBuySaveLocked and ChainBuyLoadLocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor
{
    /// <summary>
    /// Chain joint buying (head office): asks every shop for its AI restock suggestion (rsreq ->
    /// rs), adds them up into one purchase order (BuyPo) and, once the goods are in, turns each
    /// shop's share into a transfer. Also the stock query before a transfer (trhave -> trhaver).
    /// chain-buy.json = {v,reqAt,rs:{shop:{at,recv,on,rows}},po:[{id,at,n,trDone,trNos,rows}]}.
    /// </summary>
    public sealed partial class HttpHost
    {
        /// <summary>Latest restock answer of each branch (under _trLock).</summary>
        private readonly Dictionary<string, BuyRs> _buyRs = new Dictionary<string, BuyRs>(StringComparer.Ordinal);
        /// <summary>Saved purchase orders, newest first (under _trLock).</summary>
        private readonly List<BuyPo> _buyPos = new List<BuyPo>();
        /// <summary>
        /// Caps the saved orders at 100. On save the newest order is inserted at index 0 and the
        /// tail is trimmed; on load, entries past the first 100 in the file are skipped.
        /// </summary>
        const int BuyPoKeep = 100;

        // ---- Stock of some barcodes: head office asks (trhave), the branch answers ----
        private void ChainTrAnswerHave(Dictionary<string, object> m, string me)
        {
            // The product index is built on demand, and a failure to build it is swallowed. If the
            // index is still not ready, no answer is sent at all, rather than a list of zeros.
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return;
            StringBuilder s = new StringBuilder("{");
            int n = 0;
            lock (_prodIdxLock)
            {
                foreach (object o in WsArr(WsGet(m, "b")))
                {
                    string bc = WsS(o).Trim();
                    // Empty codes and codes over 64 characters are skipped. At most 60 barcodes
                    // are answered per request; the rest are simply left out of the reply.
                    if (bc.Length == 0 || bc.Length > 64 || n >= 60) continue;
                    ProdLite p = FindProdLiteLocked(bc, "");
                    // A barcode this shop does not sell is answered as 0, so head office stops
                    // asking for it.
                    double q = p != null && !p.Gone ? p.StockShop + p.StockWh : 0;
                    if (n++ > 0) s.Append(',');
                    s.Append(JsonQuote(bc)).Append(':').Append(CsNum(q));
                }
            }
            s.Append('}');
            // When no barcode qualified, no trhaver is sent for this request.
            if (n == 0) return;
            // The reply echoes the request's hid. ts is this branch's clock in ms, which
            // ChainTrTakeHave clamps to head office's time.
            ChainHubSendToHq("{\"op\":\"trhaver\",\"from\":" + JsonQuote(me) + ",\"ts\":" + ChainNowMs().ToString(CultureInfo.InvariantCulture)
                + ",\"hid\":" + JsonQuote(WsStr(m, "hid")) + ",\"s\":" + s + "}");
        }

        /// <summary>
        /// Head office side: stores each reported figure in _trHave[barcode][shop], replacing that
        /// shop's earlier figure for the barcode.
        /// </summary>
        private void ChainTrTakeHave(string shop, Dictionary<string, object> a)
        {
            Dictionary<string, object> s = WsGet(a, "s") as Dictionary<string, object>;
            if (s == null || string.IsNullOrEmpty(shop)) return;
            long at = (long)WsNum(a, "ts");
            long now = ChainNowMs();
            // The branch clock only dates the figure when it is not in the future.
            if (at <= 0 || at > now) at = now;
            lock (_trLock)
            {
                foreach (KeyValuePair<string, object> kv in s)
                {
                    // Keys get the same trim and 64-character bound as on the branch side, so an
                    // over-long key is dropped.
                    string bc = (kv.Key ?? "").Trim();
                    if (bc.Length == 0 || bc.Length > 64) continue;
                    Dictionary<string, double[]> byShop;
                    if (!_trHave.TryGetValue(bc, out byShop))
                    {
                        // The table is cleared once it holds more than 20000 barcodes.
                        if (_trHave.Count > 20000) _trHave.Clear();
                        byShop = new Dictionary<string, double[]>(StringComparer.Ordinal);
                        _trHave[bc] = byShop;
                    }
                    // Index 0 holds the quantity and index 1 the time in ms (the branch time, or
                    // head office's own time when the branch time was unusable).
                    byShop[shop] = new double[] { WsD(kv.Value), at };
                }
            }
        }

        // ---- Joint buying ----
        // Rows of this shop's restock suggestion (null = the AI restock is off).
        private List<BuyRow> ChainBuyMineRows(out bool pending)
        {
            pending = false;
            AirSet set = AirLoadSet();
            // Returning null means the AI restock is off. Callers treat this differently from an
            // empty list, which means on but nothing to suggest or not ready yet.
            if (!set.On) return null;
            AirRes res = _airRes;
            List<BuyRow> rows = new List<BuyRow>();
            // With no computed result yet, an empty list with pending set is returned and a
            // computation is started. An exception from starting it is ignored, so the caller
            // still gets an answer.
            if (res == null) { pending = true; try { AirKickNow(); } catch { } return rows; }
            foreach (AirLive l in AirLiveRows(res))
            {
                // Only rows with a product and a suggestion above zero are kept; the negated test
                // also drops a NaN suggestion.
                if (l.R == null || l.R.P == null || !(l.Sug > 0)) continue;
                string bc = (l.R.P.Barcode ?? "").Trim();
                if (bc.Length == 0 || bc.Length > 64) continue;
                BuyRow r = new BuyRow();
                r.B = bc;
                // The row name falls back to the product name when it is empty, and is clipped to
                // ProdCodeMaxLen.
                r.N = TrClip(l.R.Name.Length > 0 ? l.R.Name : (l.R.P.Name ?? ""), ProdCodeMaxLen);
                r.Sup = TrClip(l.R.SupName, 60); r.Supc = TrClip(l.R.SupCode, 20);
                r.Sug = l.Sug; r.Raw = l.Raw; r.S = l.Stock; r.Left = l.Left;
                // Pk is 0 unless the pack holds more than one unit. ChainBuyAggs rounds orders up
                // to whole packs only when Pk is above 1.
                r.P = l.R.P.Price; r.Pk = l.R.P.PackQty > 1 ? l.R.P.PackQty : 0;
                rows.Add(r);
                // Stops at 2000 rows, the same cap ChainBuyTake applies on receipt.
                if (rows.Count >= 2000) break;
            }
            return rows;
        }

        /// <summary>
        /// The field names written here are the ones ChainBuyRowOf reads, both on the wire and in
        /// chain-buy.json, so the two must change together. Left is capped on output: 200 is
        /// written as 91.
        /// </summary>
        private static void ChainBuyRowJson(StringBuilder sb, BuyRow r)
        {
            sb.Append("{\"b\":").Append(JsonQuote(r.B)).Append(",\"n\":").Append(JsonQuote(r.N))
              .Append(",\"sup\":").Append(JsonQuote(r.Sup)).Append(",\"supc\":").Append(JsonQuote(r.Supc))
              .Append(",\"sug\":").Append(CsNum(r.Sug)).Append(",\"raw\":").Append(CsNum(r.Raw))
              .Append(",\"s\":").Append(CsNum(r.S)).Append(",\"left\":").Append(CsNum(Math.Min(r.Left, 91)))
              .Append(",\"p\":").Append(ChainMoney(r.P)).Append(",\"pk\":").Append(r.Pk).Append('}');
        }

        /// <summary>
        /// Returns null for an empty barcode or a suggestion outside (0, BhStockMax]. The caller
        /// then drops that row, whether it came from a message or from the file. pk is truncated to
        /// an int.
        /// </summary>
        private static BuyRow ChainBuyRowOf(Dictionary<string, object> m)
        {
            if (m == null) return null;
            BuyRow r = new BuyRow();
            r.B = TrClip(WsStr(m, "b").Trim(), 64); r.N = TrClip(WsStr(m, "n"), ProdCodeMaxLen);
            r.Sup = TrClip(WsStr(m, "sup"), 60); r.Supc = TrClip(WsStr(m, "supc"), 20);
            r.Sug = WsNum(m, "sug"); r.Raw = WsNum(m, "raw"); r.S = WsNum(m, "s"); r.Left = WsNum(m, "left");
            r.P = WsNum(m, "p"); r.Pk = (int)WsNum(m, "pk");
            return r.B.Length > 0 && r.Sug > 0 && r.Sug <= BhStockMax ? r : null;
        }

        // Branch: head office asks for the restock suggestion (rsreq); the answer is "rs".
        private void ChainBuyOnReq(Dictionary<string, object> m)
        {
            // When the restock is off, the reply carries on false and an empty rows array. While
            // the result is still computing, it carries pending true and no rows. The rid from the
            // request is echoed.
            bool pending;
            List<BuyRow> rows = ChainBuyMineRows(out pending);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"op\":\"rs\",\"from\":").Append(JsonQuote(ChainMyShop() ?? ""))
              .Append(",\"ts\":").Append(ChainNowMs().ToString(CultureInfo.InvariantCulture))
              .Append(",\"rid\":").Append(JsonQuote(WsStr(m, "rid")))
              .Append(",\"on\":").Append(rows != null ? "true" : "false")
              .Append(",\"pending\":").Append(pending ? "true" : "false")
              .Append(",\"rows\":[");
            if (rows != null)
                for (int i = 0; i < rows.Count; i++) { if (i > 0) sb.Append(','); ChainBuyRowJson(sb, rows[i]); }
            sb.Append("]}");
            ChainHubSendToHq(sb.ToString());
        }

        // Head office: keeps the suggestion a branch sent.
        private void ChainBuyTake(string shop, Dictionary<string, object> a)
        {
            ChainTrEnsureLoaded();
            BuyRs rs = new BuyRs();
            rs.AtMs = (long)WsNum(a, "ts");
            rs.On = WsBool(a, "on");
            foreach (object o in WsArr(WsGet(a, "rows")))
            {
                BuyRow r = ChainBuyRowOf(o as Dictionary<string, object>);
                // Invalid rows are skipped, and rows past 2000 are dropped.
                if (r != null && rs.Rows.Count < 2000) rs.Rows.Add(r);
            }
            // A branch still computing its suggestion is asked again by ChainBuyTick, so its
            // answer does not count as received yet.
            rs.RecvMs = WsBool(a, "pending") ? 0 : ChainNowMs();
            lock (_trLock)
            {
                BuyRs old;
                // An answer with an older branch ts than the stored one is ignored, so a late
                // reply to an earlier request cannot replace a newer answer. An equal ts replaces
                // it.
                if (_buyRs.TryGetValue(shop, out old) && old.AtMs > rs.AtMs) return;
                _buyRs[shop] = rs;
                _buyDirty = true;
            }
            ChainTrSave();
        }

        // Head office: asks every branch for its suggestion.
        private string ChainBuyRequest()
        {
            // Every member gets an rsreq with one shared rid. In the result, asked counts all
            // members and sent counts only the pushes reported as successful.
            List<string[]> mem = CsMemberList();
            long now = ChainNowMs();
            string rid = ChainHubQid();
            List<string[]> msgs = new List<string[]>();
            foreach (string[] m in mem) msgs.Add(new string[] { m[0], "rsreq", ",\"rid\":" + JsonQuote(rid) });
            // With no members, CsPushMsgs is not called and sent stays 0.
            bool[] ok = msgs.Count > 0 ? CsPushMsgs(msgs) : new bool[0];
            int sent = 0;
            foreach (bool b in ok) if (b) sent++;
            lock (_trLock)
            {
                // _buyReqMs dates the request: any stored answer received before it counts as
                // missing. _buyPendMs opens the window that ChainBuyTick watches, and clearing
                // _buyPendKicked allows one resend.
                _buyReqMs = now; _buyPendMs = now; _buyPendKicked = false; _buyDirty = true;
            }
            ChainTrSave();
            // Head office's own suggestion is computed here if it is not ready yet.
            bool pending;
            // The rows are discarded. The call is made only so that a missing local result starts
            // being computed.
            try { ChainBuyMineRows(out pending); } catch { }
            return "{\"ok\":true,\"asked\":" + mem.Count + ",\"sent\":" + sent + ",\"reqAt\":" + now.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// Head office, each chain-tr tick: branches that have not answered 2 minutes after a
        /// request are asked once more; after 10 minutes the request is no longer pending.
        /// </summary>
        private void ChainBuyTick(string role, string me)
        {
            if (role != "hq") return;
            long now = ChainNowMs();
            List<string[]> miss = new List<string[]>();
            bool resend = false;
            // Members are read first: _chainLock is never taken inside _trLock.
            List<string[]> mem = CsMemberList();
            lock (_trLock)
            {
                // A _buyPendMs of 0 means no request is outstanding, so ticks do nothing.
                if (_buyPendMs == 0) return;
                foreach (string[] m in mem)
                {
                    BuyRs rs;
                    // A member is missing if it never answered or its last answer was received
                    // before the current request. Pending answers have RecvMs 0, so they stay
                    // missing.
                    if (!_buyRs.TryGetValue(m[0], out rs) || rs.RecvMs < _buyReqMs) miss.Add(m);
                }
                // Example: for a request at t, a tick at t+601000 ms closes the window even if
                // branches are still missing. So does a tick at which nobody is missing.
                if (miss.Count == 0 || now - _buyPendMs > 600000) { _buyPendMs = 0; _buyDirty = true; return; }
                // Only one resend per request: a tick at t+130000 sets the flag and resends, and
                // later ticks skip it.
                if (!_buyPendKicked && now - _buyPendMs > 120000) { _buyPendKicked = true; resend = true; }
            }
            // The resend is pushed outside _trLock.
            if (!resend) return;
            List<string[]> msgs = new List<string[]>();
            // Each resent message gets a fresh qid, not the rid of the original request.
            foreach (string[] m in miss) msgs.Add(new string[] { m[0], "rsreq", ",\"rid\":" + JsonQuote(ChainHubQid()) });
            CsPushMsgs(msgs);
        }

        // Sum of the suggestions: one row per barcode with each shop's share.
        private List<BuyAgg> ChainBuyAggs(out List<string[]> shopsOut)
        {
            // Head office's own rows come first, then each member whose stored answer is On. Each
            // shopsOut entry is {shop, name, on, waiting, row count, time ms} as strings, and
            // index 0 is always this shop.
            string me = ChainMyShop() ?? "";
            bool pending;
            List<BuyRow> mine = ChainBuyMineRows(out pending);
            // Barcodes are merged case-insensitively: "abc" and "ABC" become one row, keyed by the
            // spelling seen first.
            Dictionary<string, BuyAgg> by = new Dictionary<string, BuyAgg>(StringComparer.OrdinalIgnoreCase);
            List<BuyAgg> order = new List<BuyAgg>();
            shopsOut = new List<string[]>();
            List<KeyValuePair<string, List<BuyRow>>> all = new List<KeyValuePair<string, List<BuyRow>>>();
            if (mine != null) all.Add(new KeyValuePair<string, List<BuyRow>>(me, mine));
            shopsOut.Add(new string[] { me, "", mine != null ? "1" : "0", pending ? "1" : "0", (mine != null ? mine.Count : 0).ToString(CultureInfo.InvariantCulture), ChainNowMs().ToString(CultureInfo.InvariantCulture) });
            List<string[]> mem = CsMemberList();
            lock (_trLock)
            {
                foreach (string[] m in mem)
                {
                    BuyRs rs;
                    // A member with no stored answer is listed as off and waiting, with zero rows
                    // and time 0.
                    if (!_buyRs.TryGetValue(m[0], out rs)) { shopsOut.Add(new string[] { m[0], m[1], "0", "1", "0", "0" }); continue; }
                    shopsOut.Add(new string[] { m[0], m[1], rs.On ? "1" : "0", rs.RecvMs < _buyReqMs ? "1" : "0", rs.Rows.Count.ToString(CultureInfo.InvariantCulture), rs.AtMs.ToString(CultureInfo.InvariantCulture) });
                    // Rows are copied under the lock so that the summing below can run outside it.
                    if (rs.On) all.Add(new KeyValuePair<string, List<BuyRow>>(m[0], new List<BuyRow>(rs.Rows)));
                }
            }
            foreach (KeyValuePair<string, List<BuyRow>> kv in all)
                foreach (BuyRow r in kv.Value)
                {
                    BuyAgg a;
                    if (!by.TryGetValue(r.B, out a))
                    {
                        a = new BuyAgg(); a.B = r.B; a.N = r.N; a.Sup = r.Sup; a.Supc = r.Supc; a.P = r.P; a.Pk = r.Pk;
                        by[r.B] = a; order.Add(a);
                    }
                    // Head office's own data (name, supplier, price, pack) wins over a branch's.
                    if (kv.Key == me) { a.Mine = true; a.N = r.N; a.Sup = r.Sup; a.Supc = r.Supc; a.P = r.P; if (r.Pk > 1) a.Pk = r.Pk; }
                    else if (a.Pk <= 1 && r.Pk > 1) a.Pk = r.Pk;
                    double cur;
                    // cur stays 0 for a shop new to this barcode; a shop listing a barcode twice
                    // gets both amounts added. Example: shop A sends 4 and shop B sends 9, giving
                    // Per {A:4, B:9} and Sum 13.
                    a.Per.TryGetValue(kv.Key, out cur);
                    a.Per[kv.Key] = cur + r.Sug;
                    a.Sum += r.Sug;
                }
            // Sum keeps the unrounded total and Tot the quantity to order. Without a pack size,
            // the sum is only rounded up to whole units: 7.2 becomes 8.
            foreach (BuyAgg a in order)
            {
                // The order is rounded up to whole packs: 25 units in packs of 12 order 36.
                a.Tot = a.Pk > 1 ? Math.Ceiling(a.Sum / a.Pk) * a.Pk : Math.Ceiling(a.Sum);
            }
            // Sorting by supplier name and then product name, both case-insensitive, groups the
            // order list per supplier.
            order.Sort(delegate (BuyAgg x, BuyAgg y)
            {
                int c = string.Compare(x.Sup, y.Sup, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(x.N, y.N, StringComparison.OrdinalIgnoreCase);
            });
            return order;
        }

        /// <summary>
        /// This array is what ChainBuySave stores as BuyPo.Json and what ChainBuyToTransfers parses
        /// back, reading b, n, p, pk and per from it.
        /// </summary>
        private static string ChainBuyRowsJson(List<BuyAgg> rows)
        {
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < rows.Count; i++)
            {
                BuyAgg a = rows[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"b\":").Append(JsonQuote(a.B)).Append(",\"n\":").Append(JsonQuote(a.N))
                  .Append(",\"sup\":").Append(JsonQuote(a.Sup)).Append(",\"supc\":").Append(JsonQuote(a.Supc))
                  .Append(",\"p\":").Append(ChainMoney(a.P)).Append(",\"pk\":").Append(a.Pk)
                  .Append(",\"sum\":").Append(CsNum(a.Sum)).Append(",\"tot\":").Append(CsNum(a.Tot))
                  .Append(",\"mine\":").Append(a.Mine ? "true" : "false").Append(",\"per\":{");
                int n = 0;
                foreach (KeyValuePair<string, double> kv in a.Per)
                {
                    if (n++ > 0) sb.Append(',');
                    sb.Append(JsonQuote(kv.Key)).Append(':').Append(CsNum(kv.Value));
                }
                sb.Append("}}");
            }
            return sb.Append(']').ToString();
        }

        private string ChainBuyJson()
        {
            List<string[]> shops;
            List<BuyAgg> rows = ChainBuyAggs(out shops);
            // A name from ChainTrNames wins over the member name carried in shops[i][1].
            Dictionary<string, string> names = ChainTrNames();
            StringBuilder sb = new StringBuilder();
            long reqAt; bool pend;
            // reqAt and the pending flag are read together under the lock, so they describe the
            // same request.
            lock (_trLock) { reqAt = _buyReqMs; pend = _buyPendMs > 0; }
            sb.Append("{\"ok\":true,\"reqAt\":").Append(reqAt.ToString(CultureInfo.InvariantCulture))
              .Append(",\"pending\":").Append(pend ? "true" : "false").Append(",\"shops\":[");
            // me is true only for entry 0, which ChainBuyAggs always fills with this shop; n and
            // at are inserted as the invariant-culture number strings held in shops.
            for (int i = 0; i < shops.Count; i++)
            {
                string nm;
                if (i > 0) sb.Append(',');
                sb.Append("{\"shop\":").Append(JsonQuote(shops[i][0]))
                  .Append(",\"name\":").Append(JsonQuote(names.TryGetValue(shops[i][0], out nm) ? nm : shops[i][1]))
                  .Append(",\"me\":").Append(i == 0 ? "true" : "false")
                  .Append(",\"on\":").Append(shops[i][2] == "1" ? "true" : "false")
                  .Append(",\"wait\":").Append(shops[i][3] == "1" ? "true" : "false")
                  .Append(",\"n\":").Append(shops[i][4])
                  .Append(",\"at\":").Append(shops[i][5]).Append('}');
            }
            sb.Append("],\"rows\":").Append(ChainBuyRowsJson(rows)).Append('}');
            return sb.ToString();
        }

        // Saves the current sum as a purchase order.
        private string ChainBuySave()
        {
            List<string[]> shops;
            List<BuyAgg> rows = ChainBuyAggs(out shops);
            // An empty sum returns an error and saves no order.
            if (rows.Count == 0) return "{\"ok\":false,\"error\":\"empty\"}";
            BuyPo po = new BuyPo();
            po.At = ChainNowMs();
            // The id is the local time to the second, while At uses ChainNowMs.
            po.Id = "B" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            po.Json = ChainBuyRowsJson(rows);
            po.N = rows.Count;
            lock (_trLock)
            {
                // Two saves within the same second get distinct ids.
                string id = po.Id; int k = 1;
                while (_buyPos.Exists(delegate (BuyPo x) { return x.Id == id; })) id = po.Id + "-" + (k++).ToString(CultureInfo.InvariantCulture);
                po.Id = id;
                // The newest order goes first. With 101 orders, the oldest at index 100 is
                // removed.
                _buyPos.Insert(0, po);
                if (_buyPos.Count > BuyPoKeep) _buyPos.RemoveRange(BuyPoKeep, _buyPos.Count - BuyPoKeep);
                _buyDirty = true;
            }
            ChainTrSave();
            return "{\"ok\":true,\"id\":" + JsonQuote(po.Id) + ",\"n\":" + po.N + "}";
        }

        /// <summary>
        /// Leaves the object unclosed, so callers can append rows or just a closing brace.
        /// </summary>
        private static void ChainBuyPoHead(StringBuilder sb, BuyPo p)
        {
            sb.Append("{\"id\":").Append(JsonQuote(p.Id)).Append(",\"at\":").Append(p.At.ToString(CultureInfo.InvariantCulture))
              .Append(",\"n\":").Append(p.N).Append(",\"trDone\":").Append(p.TrDone ? "true" : "false")
              .Append(",\"trNos\":").Append(JsonQuote(p.TrNos));
        }

        private string ChainBuyListJson()
        {
            ChainTrEnsureLoaded();
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"list\":[");
            lock (_trLock)
            {
                // The list carries order heads only, without rows.
                for (int i = 0; i < _buyPos.Count; i++) { if (i > 0) sb.Append(','); ChainBuyPoHead(sb, _buyPos[i]); sb.Append('}'); }
            }
            return sb.Append("]}").ToString();
        }

        private string ChainBuyPoJson(string id)
        {
            ChainTrEnsureLoaded();
            StringBuilder sb = new StringBuilder();
            lock (_trLock)
            {
                BuyPo p = _buyPos.Find(delegate (BuyPo x) { return x.Id == id; });
                if (p == null) return "{\"ok\":false,\"error\":\"none\"}";
                sb.Append("{\"ok\":true,\"po\":");
                ChainBuyPoHead(sb, p);
                // An order whose Json is empty is shown with an empty rows array.
                sb.Append(",\"rows\":").Append(p.Json.Length > 0 ? p.Json : "[]").Append("}}");
            }
            return sb.ToString();
        }

        // With the purchase received at head office: one transfer per branch with its share.
        private string ChainBuyToTransfers(string id)
        {
            ChainTrEnsureLoaded();
            string json;
            // The first lock only checks the order and copies its JSON; the transfers are created
            // outside the lock.
            lock (_trLock)
            {
                BuyPo p = _buyPos.Find(delegate (BuyPo x) { return x.Id == id; });
                if (p == null) return "{\"ok\":false,\"error\":\"none\"}";
                // An order becomes transfers only once. A second call reports done, together with
                // the transfer numbers.
                if (p.TrDone) return "{\"ok\":false,\"error\":\"done\",\"trNos\":" + JsonQuote(p.TrNos) + "}";
                json = p.Json;
            }
            string me = ChainMyShop() ?? "";
            List<object> lines = new List<object>();
            foreach (object o in WsArr(MiniJson.Parse(json)))
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                Dictionary<string, object> per = WsGet(r, "per") as Dictionary<string, object>;
                if (per == null) continue;
                foreach (KeyValuePair<string, object> kv in per)
                {
                    // Head office's own share simply stays in its stock.
                    if (kv.Key == me) continue;
                    // Shares are rounded to whole units with Math.Round's default to-even rule:
                    // 2.5 gives 2 and 0.4 gives 0, which is skipped.
                    double q = Math.Round(WsD(kv.Value));
                    if (q < 1) continue;
                    Dictionary<string, object> l = new Dictionary<string, object>(StringComparer.Ordinal);
                    l["from"] = me; l["to"] = kv.Key;
                    l["b"] = WsStr(r, "b"); l["n"] = WsStr(r, "n");
                    l["q"] = q; l["p"] = WsNum(r, "p"); l["pk"] = WsNum(r, "pk");
                    lines.Add(l);
                }
            }
            // When no branch has a share, nothing is created and the order stays open.
            if (lines.Count == 0) return "{\"ok\":false,\"error\":\"lines\"}";
            string res = ChainTrCreateJson(lines, "buy " + id);
            Dictionary<string, object> ro = MiniJson.Parse(res) as Dictionary<string, object>;
            // A failed creation result is returned as is, and the order stays open for another
            // try.
            if (!WsBool(ro, "ok")) return res;
            List<string> nos = new List<string>();
            // The transfer numbers from "made" are joined with spaces into TrNos.
            foreach (object o in WsArr(WsGet(ro, "made"))) nos.Add(WsStr(o as Dictionary<string, object>, "no"));
            lock (_trLock)
            {
                // The order is looked up again because the lock was released in between. If it is
                // gone, nothing is marked, but the save still runs.
                BuyPo p = _buyPos.Find(delegate (BuyPo x) { return x.Id == id; });
                if (p != null) { p.TrDone = true; p.TrNos = string.Join(" ", nos.ToArray()); }
                _buyDirty = true;
            }
            ChainTrSave();
            return res;
        }

        // chain-buy.json -> memory (called with _trLock held).
        private void ChainBuyLoadLocked(Dictionary<string, object> o)
        {
            // Entries are added to the existing collections, and a shop already in _buyRs is
            // replaced. _buyPendMs is not restored here, so no pending window is reopened by a
            // load.
            _buyReqMs = (long)WsNum(o, "reqAt");
            Dictionary<string, object> rs = WsGet(o, "rs") as Dictionary<string, object>;
            if (rs != null)
                foreach (KeyValuePair<string, object> kv in rs)
                {
                    Dictionary<string, object> m = kv.Value as Dictionary<string, object>;
                    if (m == null || kv.Key.Length == 0) continue;
                    BuyRs b = new BuyRs();
                    b.AtMs = (long)WsNum(m, "at"); b.RecvMs = (long)WsNum(m, "recv"); b.On = WsBool(m, "on");
                    foreach (object r in WsArr(WsGet(m, "rows")))
                    {
                        // Rows pass through ChainBuyRowOf again, so rows outside its limits are
                        // dropped on load.
                        BuyRow row = ChainBuyRowOf(r as Dictionary<string, object>);
                        if (row != null) b.Rows.Add(row);
                    }
                    _buyRs[kv.Key] = b;
                }
            foreach (object x in WsArr(WsGet(o, "po")))
            {
                Dictionary<string, object> m = x as Dictionary<string, object>;
                if (m == null || WsStr(m, "id").Length == 0) continue;
                BuyPo p = new BuyPo();
                p.Id = WsStr(m, "id"); p.At = (long)WsNum(m, "at"); p.N = (int)WsNum(m, "n");
                p.TrDone = WsBool(m, "trDone"); p.TrNos = WsStr(m, "trNos");
                StringBuilder j = new StringBuilder();
                // The rows are written back to a JSON string with WsWrite, so Json keeps the same
                // array form that ChainBuyRowsJson produces.
                WsWrite(j, WsArr(WsGet(m, "rows")));
                p.Json = j.ToString();
                // Only the first BuyPoKeep entries of the file are kept; since saving writes the
                // newest first, the oldest are the ones left out.
                if (_buyPos.Count < BuyPoKeep) _buyPos.Add(p);
            }
        }

        // memory -> chain-buy.json: appends the fields after "{\"v\":1" (called with _trLock held).
        private void ChainBuySaveLocked(StringBuilder sb)
        {
            // Writes reqAt, every stored answer with its rows, and every order with its rows.
            // _buyPendMs and _buyPendKicked are not written.
            sb.Append(",\"reqAt\":").Append(_buyReqMs.ToString(CultureInfo.InvariantCulture)).Append(",\"rs\":{");
            int n = 0;
            foreach (KeyValuePair<string, BuyRs> kv in _buyRs)
            {
                if (n++ > 0) sb.Append(',');
                sb.Append(JsonQuote(kv.Key)).Append(":{\"at\":").Append(kv.Value.AtMs.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"recv\":").Append(kv.Value.RecvMs.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"on\":").Append(kv.Value.On ? "true" : "false").Append(",\"rows\":[");
                for (int i = 0; i < kv.Value.Rows.Count; i++) { if (i > 0) sb.Append(','); ChainBuyRowJson(sb, kv.Value.Rows[i]); }
                sb.Append("]}");
            }
            sb.Append("},\"po\":[");
            for (int i = 0; i < _buyPos.Count; i++)
            {
                if (i > 0) sb.Append(',');
                ChainBuyPoHead(sb, _buyPos[i]);
                // An order with empty Json is written with an empty rows array, so the file always
                // holds a valid array there.
                sb.Append(",\"rows\":").Append(_buyPos[i].Json.Length > 0 ? _buyPos[i].Json : "[]").Append('}');
            }
            sb.Append(']');
        }
    }
}
