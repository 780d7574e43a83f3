/*
 * Turns web-shop orders into POS sale tickets and posts them to the host's own ingest handler.
 * WsDeductOrderTail stores the order's first deduct ticket on its seen record and lands it, then
 * hands over to WsReturnOrder. WsReturnOrder compares what the till holds deducted per line (first
 * deduct plus additions minus returns) with the order's current quantities and refunds, and issues
 * return tickets and further deduct tickets. Each ticket is written to rec["pend"] and saved under
 * _wsLock before WsCommitPending posts it, so a failed post stays on disk for WsReplayPending.
 * WsSaleJson and WsItemJson build the JSON, WsShopName supplies the till's item name, and
 * WsNoteUnmatched logs lines that matched no product.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Record the order's first deduct ticket on its seen record, land it, then reconcile
        // returns and later additions against the order's current state.
        private bool WsDeductOrderTail(string plat, WsConn conn, Dictionary<string, object> st, WsOrder o,
            Dictionary<string, object> rec, Dictionary<string, object> ded, string items, string unm,
            int nItems, out string err)
        {
            err = "";
            // The uid and ticket use the order number and fall back to the id when the number is
            // empty; later return and deduct tickets append ":r1"/"-R1" and ":d1"/"-D1" to these
            // same bases.
            string uid = "web:" + plat + ":" + conn.Tag + ":" + o.Id;
            string ticket = "WEB-" + WsCleanNo(o.Number.Length > 0 ? o.Number : o.Id);
            string deduct = WsSaleJson(uid, ticket, plat, conn.Tag, o, "ticket", o.Total, items, unm);
            // The reconciliation counters are reset here and the ticket is stored as "pend" and
            // saved before posting, so an ingest failure or crash leaves it on disk. Counters are
            // stored as doubles and read back through WsNum casts.
            lock (_wsLock)
            {
                rec["st"] = "done"; rec["ded"] = ded;
                rec["ret"] = new Dictionary<string, object>(StringComparer.Ordinal);
                rec["retN"] = 0d; rec["total"] = o.Total; rec["retTotal"] = 0d;
                rec["refN"] = 0d; rec["refL"] = new Dictionary<string, object>(StringComparer.Ordinal);
                rec["add"] = new Dictionary<string, object>(StringComparer.Ordinal);
                rec["dedN"] = 0d; rec["refMoney"] = 0d; rec["pend"] = deduct; WsSaveSeenLocked();
            }
            if (!WsCommitPending(plat, rec)) { err = "ingest"; return false; }   // replay retries it
            try { BootLog.Mark("[webshop] " + plat + " order " + o.Number + " deducted lines=" + nItems); }
            catch { }
            return WsReturnOrder(plat, conn, st, o, rec, out err);
        }

        // Reconcile a deducted order against its current lines and refunds: what went away
        // (removed, cancelled or refunded) goes out as a return ticket together with the refunded
        // money, what was added since goes out as a further deduct ticket.
        private bool WsReturnOrder(string plat, WsConn conn, Dictionary<string, object> st, WsOrder o,
            Dictionary<string, object> rec, out string err)
        {
            err = "";
            Dictionary<string, object> done = WsDict(rec, "ded");
            Dictionary<string, object> doneRet = WsDict(rec, "ret");
            Dictionary<string, object> doneAdd = WsDict(rec, "add");
            Dictionary<string, double> refMap = o.Refunded;
            // A cancelled order never counts as sold, even when the shop still flags it sold.
            bool sold = o.Sold && !o.Cancelled;
            // Presta changes are detected from the modified stamp stored as "upd". Other platforms
            // compare refund counts: RefundN 2 against a stored refN of 1 means updated.
            bool updated = plat == "presta"
                ? !string.Equals(o.Modified, WsStr(rec, "upd"), StringComparison.Ordinal)
                : o.RefundN > (int)WsNum(rec, "refN");
            // Refund lines are fetched only for a live order that brought no refund map, and only
            // if it changed or it is sold and has never had refL recorded.
            if (!o.Cancelled && refMap == null && (updated || (sold && !rec.ContainsKey("refL"))))
            {
                if (plat == "woo") refMap = WooRefundLines(conn, o.Id, out err);
                else if (plat == "shopify") refMap = ShopifyRefundLines(conn, o.Id, out err);
                else refMap = PrestaRefundLines(conn, o.Id, out err);
                // err is set by the fetch; nothing on the record has changed yet.
                if (refMap == null) return false;       // transient; retried next poll
            }
            Dictionary<string, object> rfL;      // refunded qty per line key; "$amt" = refunded amount
            // A fresh refund map replaces the stored one. Otherwise the refL saved on the previous
            // pass is reused.
            if (refMap != null)
            {
                rfL = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, double> kv in refMap) rfL[kv.Key] = kv.Value;
            }
            else rfL = WsDict(rec, "refL");
            // Quantities are summed per LineId, so two lines with id "7" and qty 1 and 2 give
            // cur["7"] = 3.
            Dictionary<string, double> cur = new Dictionary<string, double>(StringComparer.Ordinal);   // current qty per shop line
            for (int i = 0; i < o.Lines.Count; i++)
            {
                double q;
                cur.TryGetValue(o.Lines[i].LineId, out q);
                cur[o.Lines[i].LineId] = q + o.Lines[i].Qty;
            }
            if (sold)
            {
                // Lines not deducted yet: the first pass remembers every such line as skipped;
                // lines that show up later are matched and deducted, unmatched ones reported.
                List<WsLine> live = new List<WsLine>();
                Dictionary<string, object> skipM;
                lock (_wsLock)
                {
                    // On the first pass, every current line with an id that is not in the deducted
                    // set goes into skipL and is never matched afterwards. Only lines that appear
                    // after that pass are matched.
                    bool hadSkip = rec.ContainsKey("skipL");
                    skipM = WsDict(rec, "skipL");
                    if (!hadSkip)
                    {
                        for (int i = 0; i < o.Lines.Count; i++)
                            if (o.Lines[i].LineId.Length > 0
                                    && !done.ContainsKey(o.Lines[i].LineId))
                                skipM[o.Lines[i].LineId] = 1d;
                        WsSaveSeenLocked();
                    }
                }
                for (int i = 0; i < o.Lines.Count; i++)
                {
                    WsLine l = o.Lines[i];
                    // Lines without an id, with a quantity of zero or less, or already deducted
                    // are left out. A repeated LineId is taken only once.
                    if (l.LineId.Length == 0 || l.Qty <= 0 || done.ContainsKey(l.LineId)) continue;
                    if (skipM.ContainsKey(l.LineId)) continue;   // already known unmatchable
                    bool dup = false;
                    for (int j = 0; j < live.Count; j++) if (live[j].LineId == l.LineId) { dup = true; break; }
                    if (!dup) live.Add(l);
                }
                if (live.Count > 0)
                {
                    // ms is indexed in step with live.
                    WsMatch[] ms = WsMatchLines(plat, st, live);
                    lock (_wsLock)
                    {
                        for (int i = 0; i < live.Count; i++)
                        {
                            WsMatch mt = ms[i];
                            // A line is unmatchable when there is no match, the match gives a
                            // reason, or it has neither a product id nor a barcode.
                            if (mt == null || mt.Why.Length > 0
                                    || mt.Pid.Length == 0 && mt.Bc.Length == 0)
                            {   // unmatchable on this till — remember once
                                skipM[live[i].LineId] = 1d;
                            }
                            else done[live[i].LineId] = WsDedEntry(mt, live[i], 0d);
                        }
                        WsSaveSeenLocked();
                    }
                    // Unmatched lines are noted after the lock is released; WsNoteUnmatched takes
                    // _wsLock itself.
                    for (int i = 0; i < live.Count; i++)
                    {
                        WsMatch mt = ms[i];
                        if (mt == null || mt.Why.Length > 0 || mt.Pid.Length == 0 && mt.Bc.Length == 0)
                            WsNoteUnmatched(plat, st, live[i], mt == null ? "none" : mt.Why, o.Number);
                    }
                }
            }
            StringBuilder ret = new StringBuilder();     // merged line return
            StringBuilder dedu = new StringBuilder();    // merged line deduct
            int retLines = 0, dedLines = 0;
            double retAmt = 0d, dedAmt = 0d;
            // The ret/add maps are copied so the record changes only at the point where a ticket
            // is stored.
            Dictionary<string, object> newRet = WsCopyOrdinal(doneRet);
            Dictionary<string, object> newAdd = WsCopyOrdinal(doneAdd);
            foreach (KeyValuePair<string, object> kv in done)
            {
                Dictionary<string, object> de = kv.Value as Dictionary<string, object>;
                if (de == null) continue;
                double dq = WsNum(de, "q");
                double added = WsNum(doneAdd, kv.Key);
                double returned = WsNum(doneRet, kv.Key);
                // Example: q 3, added 1, returned 2 gives held 2.
                double held = dq + added - returned;    // what the till currently holds deducted
                double nowQty;
                bool present = cur.TryGetValue(kv.Key, out nowQty);
                // A line counts as dropped only when the order still has lines but not this one.
                // If the order came with no lines at all, the first deducted quantity is taken as
                // current.
                bool dropped = !present && o.Lines.Count > 0;
                if (!present) nowQty = dropped ? 0d : dq;
                double refQ = 0d;
                object rv;
                // The refund is looked up by line key first, then by the entry's "rk" key with an
                // "rk:" prefix.
                if (rfL.TryGetValue(kv.Key, out rv) || rfL.TryGetValue("rk:" + WsStr(de, "rk"), out rv))
                    refQ = Math.Abs(WsD(rv));
                // keep is the current quantity less refunds, floored at 0: now 3 with 1 refunded
                // gives 2, and with 5 refunded gives 0.
                double keep = Math.Max(0d, nowQty - Math.Min(nowQty, refQ));
                double want;
                // Cancelled or dropped means nothing is held. A sold order follows the current or
                // refunded quantity, otherwise it stays at held. An unsold order can only go down.
                if (o.Cancelled || dropped) want = 0d;
                else if (o.Sold) want = present || refQ > 0 ? keep : held;
                else want = Math.Min(held, keep);
                if (want < 0) want = 0d;
                // A negative diff becomes a return, a positive one a further deduct. Differences
                // within 1e-9 are ignored.
                double diff = want - held;
                if (Math.Abs(diff) <= 1e-9) continue;
                WsMatch m = new WsMatch();
                m.Pid = WsStr(de, "pid");
                m.Bc = WsStr(de, "bc");
                WsLine ln = new WsLine();
                ln.Name = WsStr(de, "name");
                ln.Unit = WsNum(de, "unit");
                if (diff < 0)
                {
                    if (retLines > 0) ret.Append(',');
                    retLines++;
                    ret.Append(WsItemJson(m, ln, diff, WsShopName(m.Pid, m.Bc)));
                    // Example: diff -1 at unit 4.50 adds 4.50 to retAmt and raises the returned
                    // count by 1. The item line itself carries the negative quantity.
                    retAmt += -diff * ln.Unit;
                    newRet[kv.Key] = returned - diff;
                }
                else
                {
                    if (dedLines > 0) dedu.Append(',');
                    dedLines++;
                    dedu.Append(WsItemJson(m, ln, diff, WsShopName(m.Pid, m.Bc)));
                    dedAmt += diff * ln.Unit;
                    newAdd[kv.Key] = added + diff;
                }
            }
            // ourSum is everything deducted so far, and ourRet is the money already handed back in
            // return tickets.
            double ourSum = WsNum(rec, "total"), ourRet = WsNum(rec, "retTotal");
            double shopAmt = o.RefundAmt;
            object _amt;
            // A negative RefundAmt means the order carried no refund total, so the "$amt" entry of
            // the refund map is used when present.
            if (shopAmt < 0 && rfL.TryGetValue("$amt", out _amt)) shopAmt = WsD(_amt);
            // refMoney is the shop refund money already settled. Records without it start from the
            // shop amount if they were cancelled before, otherwise from ourRet.
            double refMoney = rec.ContainsKey("refMoney") ? WsNum(rec, "refMoney")
                : WsBool(rec, "cancelled") ? Math.Max(0d, shopAmt) : ourRet;
            double retMoney;
            if (o.Cancelled)
            {   // whole order void: whatever was taken and not yet handed back in a ticket
                // Example: ourSum 50, ourRet 20 gives a return of 30.
                retMoney = Math.Round(Math.Max(0d, ourSum - ourRet), 2);
                if (shopAmt > refMoney) refMoney = shopAmt;
            }
            else if (shopAmt >= 0)
            {       // the shop's own refund total is the figure to settle
                // Example: shop refunds 15 with 10 already settled gives a ticket of 5, and
                // refMoney becomes 15.
                retMoney = Math.Round(Math.Max(0d, shopAmt - refMoney), 2);
                refMoney += retMoney;
            }
            else
            {       // no refund total from the shop: the returned lines' value
                retMoney = Math.Round(retAmt, 2);
                refMoney += retMoney;
            }
            int retN = (int)WsNum(rec, "retN");
            // A return ticket goes out when lines came back or at least half a cent is owed.
            if (retLines > 0 || retMoney >= 0.005)
            {
                retN++;
                string uid = "web:" + plat + ":" + conn.Tag + ":" + o.Id + ":r" + retN.ToString(CultureInfo.InvariantCulture);
                string ticket = "WEB-" + WsCleanNo(o.Number.Length > 0 ? o.Number : o.Id) + "-R" + retN.ToString(CultureInfo.InvariantCulture);
                string json = WsSaleJson(uid, ticket, plat, conn.Tag, o, "return", retMoney, ret.ToString(), "");
                lock (_wsLock)
                {
                    // The record is updated together with the pending ticket before the post, so a
                    // replay lands exactly this ticket.
                    rec["ret"] = newRet; rec["retN"] = (double)retN;
                    rec["retTotal"] = ourRet + retMoney; rec["refMoney"] = refMoney; rec["refL"] = rfL;
                    rec["pend"] = json; WsSaveSeenLocked();
                }
                if (!WsCommitPending(plat, rec)) { err = "ingest"; return false; }
                // ourRet is raised here so the deduct amount below takes this return into account.
                ourRet += retMoney;
                try { BootLog.Mark("[webshop] " + plat + " order " + o.Number + " return r" + retN + " lines=" + retLines + " amount=" + WsMoney(retMoney)); }
                catch { }
            }
            if (dedLines > 0)
            {   // lines added to the order since: deduct them in a further ticket
                // With a shop refund total, the deduct amount is the order total less refunds less
                // the net already held. Example: 80 − 10 − (60 − 10) = 20. Without one, it is the
                // added lines' value.
                dedAmt = shopAmt >= 0 ? Math.Round(Math.Max(0d, o.Total - shopAmt - (ourSum - ourRet)), 2)
                    : Math.Round(dedAmt, 2);
                int dedN = (int)WsNum(rec, "dedN") + 1;
                string uid2 = "web:" + plat + ":" + conn.Tag + ":" + o.Id + ":d" + dedN.ToString(CultureInfo.InvariantCulture);
                string ticket2 = "WEB-" + WsCleanNo(o.Number.Length > 0 ? o.Number : o.Id) + "-D" + dedN.ToString(CultureInfo.InvariantCulture);
                string json2 = WsSaleJson(uid2, ticket2, plat, conn.Tag, o, "ticket", dedAmt, dedu.ToString(), "");
                lock (_wsLock)
                {
                    rec["add"] = newAdd; rec["dedN"] = (double)dedN; rec["total"] = ourSum + dedAmt;
                    rec["refMoney"] = refMoney; rec["refL"] = rfL; rec["pend"] = json2; WsSaveSeenLocked();
                }
                if (!WsCommitPending(plat, rec)) { err = "ingest"; return false; }
                try { BootLog.Mark("[webshop] " + plat + " order " + o.Number + " deduct again d" + dedN
                    + " lines=" + dedLines + " amount=" + WsMoney(dedAmt)); }
                catch { }
            }
            // The final state is saved even when no ticket went out. refN is kept only when the
            // order reports a non-negative refund count.
            lock (_wsLock)
            {
                if (o.RefundN >= 0) rec["refN"] = (double)o.RefundN;
                rec["cancelled"] = o.Cancelled; rec["upd"] = o.Modified;
                rec["refMoney"] = refMoney; rec["refL"] = rfL; WsSaveSeenLocked();
            }
            return true;
        }

        // product id ↔ barcode → the till's own name for the item. Empty = unknown or gone.
        private string WsShopName(string pid, string bc)
        {
            // The product id is tried first and skipped when empty or "0". The barcode is used
            // when the id finds nothing or finds a gone product, and a barcode hit counts only if
            // SameCode confirms it.
            lock (_prodIdxLock)
            {
                ProdLite p = null;
                pid = (pid ?? "").Trim(); bc = (bc ?? "").Trim();
                if (pid.Length > 0 && pid != "0" && _prodById != null) _prodById.TryGetValue(pid, out p);
                if ((p == null || p.Gone) && bc.Length > 0 && _prodByBc != null) { ProdLite bp; if (_prodByBc.TryGetValue(bc, out bp) && bp != null && SameCode(bp.Barcode, bc)) p = bp; }
                return p == null || p.Gone ? "" : (p.Name ?? "").Trim();
            }
        }

        // One POS JSON item line. product_id/barcode let the till re-find it in its own cache.
        private static string WsItemJson(WsMatch m, WsLine l, double qty, string shopName)
        {
            StringBuilder b = new StringBuilder();
            b.Append("{\"product_id\":");
            int pid;
            // A product id that is non-numeric or not positive is written as JSON null, leaving
            // the barcode to identify the item.
            if (int.TryParse(m.Pid, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) && pid > 0) b.Append(pid); else b.Append("null");
            // The till's name wins. When the web name differs it's shipped too, so the
            // back-office report can reconcile against what the website brought in.
            string yourName = l.Name.Length > 0 ? l.Name : m.Name;   // what the web brought
            string name = string.IsNullOrEmpty(shopName) ? yourName : shopName;
            b.Append(",\"product_name\":").Append(JsonQuote(name));
            if (!string.IsNullOrEmpty(shopName) && yourName.Length > 0 && yourName != shopName)
                b.Append(",\"web_name\":").Append(JsonQuote(yourName));
            b.Append(",\"barcode\":").Append(JsonQuote(m.Bc));
            // A negative quantity gives a negative subtotal. orig_price repeats the unit price and
            // discount is fixed at 0.
            b.Append(",\"quantity\":").Append(WsNumStr(qty));
            b.Append(",\"unit_price\":").Append(WsMoney(l.Unit));
            b.Append(",\"orig_price\":").Append(WsMoney(l.Unit));
            b.Append(",\"discount\":0");
            b.Append(",\"subtotal\":").Append(WsMoney(qty * l.Unit));
            b.Append(",\"location\":\"shop\"}");
            return b.ToString();
        }

        // One POS sale object in the ingest format; web_* fields carry provenance for the
        // back-office report.
        private string WsSaleJson(string uid, string ticket, string plat, string tag, WsOrder o, string doc,
            double total, string items, string unmatched)
        {
            // Negative host-minted id, kept unique and decreasing even when several orders
            // show up inside one millisecond.
            long id, ms, idMs;
            // Example: now = 1000 ms gives id -1000. If the last id was already -1000, this one
            // becomes -1001 and created_ms 1001, slightly ahead of the clock. A _wsLastSaleId of 0
            // means no id has been handed out yet.
            lock (_wsLock)
            {
                idMs = WsUnixNowMs();
                id = -idMs;
                if (id >= _wsLastSaleId && _wsLastSaleId != 0) id = _wsLastSaleId - 1;
                _wsLastSaleId = id;
                ms = -id;
            }
            // 621355968000000000 is the Unix epoch in .NET ticks, and one millisecond is 10000
            // ticks.
            DateTime tk = new DateTime(621355968000000000L + ms * 10000L, DateTimeKind.Utc).ToLocalTime();
            StringBuilder b = new StringBuilder();
            b.Append("{\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"uid\":").Append(JsonQuote(uid));
            b.Append(",\"channel\":\"web\"");
            b.Append(",\"web_platform\":").Append(JsonQuote(plat));
            b.Append(",\"web_shop\":").Append(JsonQuote(tag));
            b.Append(",\"web_order_id\":").Append(JsonQuote(o.Id));
            b.Append(",\"web_order_no\":").Append(JsonQuote(o.Number));
            b.Append(",\"web_status\":").Append(JsonQuote(o.Status));
            b.Append(",\"origin_device\":").Append(JsonQuote(_deviceId ?? ""));
            b.Append(",\"origin_till\":1,\"origin_kind\":\"host\"");
            b.Append(",\"origin_ticket\":").Append(JsonQuote(ticket));
            b.Append(",\"cashier\":\"Web\"");
            b.Append(",\"doc_type\":").Append(JsonQuote(doc));
            b.Append(",\"ticket_number\":").Append(JsonQuote(ticket));
            b.Append(",\"invoice_number\":").Append(JsonQuote(ticket));
            // Totals are written as absolute values. doc_type tells a return from a ticket.
            b.Append(",\"total\":").Append(WsMoney(Math.Abs(total)));
            b.Append(",\"payment_method\":\"Web\"");
            b.Append(",\"paid_amount\":").Append(WsMoney(Math.Abs(total)));
            b.Append(",\"change_amount\":0,\"no_print\":true");
            b.Append(",\"items\":[").Append(items).Append(']');
            // web_unmatched is written only when unmatched lines were passed in.
            if (!string.IsNullOrEmpty(unmatched)) b.Append(",\"web_unmatched\":[").Append(unmatched).Append(']');
            b.Append(",\"created_at\":").Append(JsonQuote(WsLocalStamp(tk)));
            b.Append(",\"created_ms\":").Append(ms.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"hash\":\"\"}");
            return b.ToString();
        }

        // Land the sale we just did, synchronously. If it fails the pending marker stays in the
        // seen file and WsReplayPending retries it.
        private bool WsCommitPending(string plat, Dictionary<string, object> rec)
        {
            string pend;
            lock (_wsLock) pend = WsStr(rec, "pend");
            // With nothing pending, the record already counts as landed.
            if (pend.Length == 0) return true;
            HttpReq ir = new HttpReq();
            // The sale goes to HandleIngest in-process as a loopback PC request, wrapped in a
            // one-element "sales" array.
            ir.Method = "POST"; ir.Path = "/api/ingest"; ir.Body = Encoding.UTF8.GetBytes("{\"sales\":[" + pend + "]}");
            ir.RemoteIp = System.Net.IPAddress.Loopback; ir.DeviceKind = "pc";
            // An exception or a non-200 reply returns false and keeps "pend". Success removes it
            // and saves the seen file.
            HttpRes r = null; try { r = HandleIngest(ir); } catch { r = null; }
            if (r == null || r.Code != 200) return false;
            lock (_wsLock) { rec.Remove("pend"); WsSaveSeenLocked(); }
            return true;
        }

        /// <summary>
        /// Retries every seen record of the platform that still has a pending ticket.
        /// </summary>
        private void WsReplayPending(string plat)
        {
            // Records are collected under the lock and posted after it is released. Results are
            // ignored; failures keep "pend" for the next replay.
            List<Dictionary<string, object>> pends = new List<Dictionary<string, object>>();
            lock (_wsLock)
            {
                foreach (KeyValuePair<string, object> kv in WsSeenFor(plat))
                {
                    Dictionary<string, object> rec = kv.Value as Dictionary<string, object>;
                    if (rec != null && rec.ContainsKey("pend")) pends.Add(rec);
                }
            }
            for (int i = 0; i < pends.Count; i++) WsCommitPending(plat, pends[i]);
        }

        /// <summary>
        /// Records one unmatched web line under st["unmatchedOrders"], keyed by remote key, or by
        /// sku and name when there is no remote key.
        /// </summary>
        private void WsNoteUnmatched(string plat, Dictionary<string, object> st, WsLine l, string why, string orderNo)
        {
            lock (_wsLock)
            {
                Dictionary<string, object> u = WsDict(st, "unmatchedOrders");
                string key = l.RemoteKey.Length > 0 ? l.RemoteKey : "sku:" + l.Sku + "|" + l.Name;
                Dictionary<string, object> cur = u.ContainsKey(key) ? u[key] as Dictionary<string, object> : null;
                if (cur == null)
                {
                    // New keys stop at 500 entries, but existing entries are still refreshed.
                    if (u.Count >= 500) return;
                    cur = new Dictionary<string, object>(StringComparer.Ordinal);
                    u[key] = cur;
                }
                // The latest sighting overwrites codes, reason, order number and time.
                cur["sku"] = l.Sku; cur["codes"] = new List<object>(l.Codes.ToArray());
                cur["name"] = l.Name; cur["why"] = why; cur["order"] = orderNo;
                cur["at"] = WsLocalStamp(DateTime.Now);
                st["unmatchedOrders"] = u;
            }
        }
    }
}
