/*
 * Builds headquarters' cross-shop transfer suggestions from cached per-shop summaries, and runs
 * the background agent that carries out transfer orders on this machine. ChainHubTransferJson
 * copies the snapshots under _hubLock, finds receiving shops that are short of stock, and greedily
 * gives each one to the sender with the most spare stock. Orders from headquarters land in an
 * inbox via ChainTrOnHqMsg, and the agent thread drains it each tick. Due orders are applied to
 * local stock by ChainTrApply once the till is quiet, with exponential backoff on failure.
 * Branches report results back to headquarters, which records them in ChainTrOnAsk; record state
 * is guarded by _trLock and saved when _trDirty is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// 跨店调货建议（总部用）：从各店 HubSum 快照里找出缺货的调入店，再挑可调量最多的调出店，
    /// 输出紧凑行格式 { b,n,from,fromName,to,toName,qty,pk,p,x,y }；
    /// x/y 是调出方/调入方 {s,q7,q28,q56,l,days,cover}，cover=-1 代表没有日均；
    /// list 最多 100 条（按金额从大到小），total=建议总数；pk=两边包装数的较大者，数量按整包取。
    /// </summary>
    public sealed partial class HttpHost
    {
        private string ChainHubTransferJson()
        {
            var shops = ChainHubShops();
            // The first entry of the shop list is treated as headquarters; its display name is
            // never replaced by the snapshot name.
            string hqCode = shops[0][0];
            var data = new Dictionary<string, Dictionary<string, HubItem>>(StringComparer.Ordinal);
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            long oldest = 0; int withData = 0;
            // Each snapshot's item map is copied while the lock is held, so all later matching
            // runs on private copies outside the lock. oldest ends up as the smallest AtMs among
            // shops that have data.
            lock (_hubLock)
            {
                foreach (var sh in shops)
                {
                    names[sh[0]] = sh[1];
                    HubSum sum;
                    if (!_hubSums.TryGetValue(sh[0], out sum)) continue;
                    if (sum.Name.Length > 0 && sh[0] != hqCode) names[sh[0]] = sum.Name;
                    data[sh[0]] = new Dictionary<string, HubItem>(sum.Items, StringComparer.OrdinalIgnoreCase);
                    withData++;
                    if (oldest == 0 || sum.AtMs < oldest) oldest = sum.AtMs;
                }
            }
            // Headquarters always gets a map, even an empty one, because the lookups and inserts
            // below index data[hqCode] directly.
            if (!data.ContainsKey(hqCode)) data[hqCode] = new Dictionary<string, HubItem>(StringComparer.OrdinalIgnoreCase);
            // 需求条码：各店标为快销的条码，最多 600 条。
            var need = new List<string>();
            {
                var ns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Barcodes are collected in dictionary order and the list stops at 600. A barcode
                // marked fast in several shops is counted once, matched case-insensitively.
                foreach (var kv in data)
                    foreach (var it in kv.Value.Values)
                        if (it.Fast && need.Count < 600 && ns.Add(it.B)) need.Add(it.B);
            }
            // 补查：HQ 没有的需求条码，补一次 rows 回来（最多 300 条）。
            var extra = new List<string>();
            // Only demanded barcodes that headquarters' own snapshot lacks are fetched, capped at
            // 300 per call.
            foreach (var b in need) if (!data[hqCode].ContainsKey(b) && extra.Count < 300) extra.Add(b);
            if (extra.Count > 0)
            {
                // Fetched rows are turned into HubItem entries and added only where headquarters
                // still has no entry, so snapshot data wins over fetched data.
                var recs = WsArr(MiniJson.Parse(ChainHubRowsText(extra, null)));
                foreach (var o in recs)
                {
                    var m = o as Dictionary<string, object>; if (m == null) continue;
                    var it = new HubItem
                    {
                        B = WsStr(m, "b"), N = WsStr(m, "n"), L = WsStr(m, "l"),
                        S = WsNum(m, "s"), Q7 = WsNum(m, "q7"), Q28 = WsNum(m, "q28"), Q56 = WsNum(m, "q56"),
                        P = WsNum(m, "p"), Pk = (int)WsNum(m, "pk"),
                    };
                    if (it.B.Length > 0 && !data[hqCode].ContainsKey(it.B)) data[hqCode][it.B] = it;
                }
            }
            // 每条候选 = 一家缺货的调入店
            var cand = new List<KeyValuePair<double, HubMoveSide>>();
            // One candidate is made per (barcode, shop) pair where the shop has a positive rate
            // and covers less than 14 days. Example: rate 2, stock 10 gives cover 5, gap 2*28-10 =
            // 46, and sort key 46*price. Price is floored at 0.01 so free items still rank.
            foreach (var b in need)
                foreach (var kv in data)
                {
                    HubItem x;
                    if (!kv.Value.TryGetValue(b, out x)) continue;
                    double rate = ChainHubRate(x); if (rate <= 0) continue;
                    double dq = Math.Max(0, x.S); if (dq / rate >= 14) continue;    // 调入侧 cover≥14 不缺
                    // A gap under one unit is not worth a transfer.
                    double s = rate * 28 - dq; if (s < 1) continue;
                    var sd = new HubMoveSide(); sd.Shop = kv.Key; sd.It = x; sd.Rate = rate;
                    cand.Add(new KeyValuePair<double, HubMoveSide>(s * Math.Max(x.P, 0.01), sd));
                }
            // The comparer is reversed, so the largest gap value comes first and claims sender
            // stock before smaller gaps.
            cand.Sort(delegate(KeyValuePair<double, HubMoveSide> a, KeyValuePair<double, HubMoveSide> c2)
                      { return c2.Key.CompareTo(a.Key); });
            // 按缺口金额从大到小逐条取走调出数量，调出店选可调量最多的那家
            var taken = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var final = new List<KeyValuePair<double, string>>();
            foreach (var cd in cand)
            {
                var x = cd.Value;
                var outShop = x.Shop;
                var b = x.It.B;
                // This is the same 28-day gap computed when the candidate was built.
                double avail = x.Rate * 28 - Math.Max(0, x.It.S);   // 调入缺口
                HubMoveSide src = null; double srcAvail = 0;
                foreach (var kv in data)
                {
                    if (kv.Key == outShop) continue;
                    HubItem y;
                    if (!kv.Value.TryGetValue(b, out y)) continue;
                    if (y.S < 1) continue;                          // 调出侧只硬卡库存>=1
                    double yr = ChainHubRate(y);
                    var key = kv.Key + "|" + b;
                    // On first sight a sender keeps 42 days of its own sales. Example: stock 100,
                    // rate 1.5 gives floor(100-63) = 37 transferable. Later visits read the value
                    // left after earlier transfers.
                    double ta; if (!taken.TryGetValue(key, out ta)) { ta = Math.Floor(y.S - yr * 42); taken[key] = ta; }
                    if (ta < 1) continue;
                    // 调出店要么卖得明显比调入店慢，要么 30 天以上没动过
                    if (yr >= x.Rate * PfYunMin && ChainHubDaysSince(y.L) < 30) continue;
                    // Among qualifying shops, the strict comparison keeps the first one found with
                    // the largest surplus.
                    if (ta > srcAvail) { srcAvail = ta; src = new HubMoveSide(); src.Shop = kv.Key; src.It = y; src.Rate = yr; }
                }
                if (src == null) continue;
                // The quantity is limited by both the sender surplus and the receiver gap.
                var raw = Math.Floor(Math.Min(srcAvail, avail));
                // The larger pack size of the two shops is used, and quantities are cut to whole
                // packs. Example: raw 7, pack 6 gives 6. With raw 4 and pack 6, the result becomes
                // one full pack of 6 only if the sender can spare 6 and the gap is at least 3;
                // otherwise it becomes 0 and is dropped.
                int pk = Math.Max(Math.Max(src.It.Pk, x.It.Pk), 0);
                if (pk > 1)
                {
                    double pack = Math.Floor(raw / pk) * pk;
                    if (pack < 1 && srcAvail >= pk && avail >= pk * 0.5) pack = pk;
                    raw = pack;
                }
                double qty = Math.Floor(raw);
                if (qty < 1) continue;
                // The sender's remaining surplus is reduced, so later candidates for the same
                // barcode see less.
                taken[src.Shop + "|" + b] = srcAvail - qty;
                // The receiver's price and name are preferred, with the sender's used when the
                // receiver's is zero or empty.
                double p = x.It.P > 0 ? x.It.P : src.It.P;
                var sb = new StringBuilder();
                var nName = x.It.N.Length > 0 ? x.It.N : src.It.N;
                sb.Append("{\"b\":").Append(JsonQuote(b)).Append(",\"n\":").Append(JsonQuote(nName))
                  .Append(",\"from\":").Append(JsonQuote(src.Shop)).Append(",\"fromName\":").Append(JsonQuote(names.ContainsKey(src.Shop) ? names[src.Shop] : ""))
                  .Append(",\"to\":").Append(JsonQuote(outShop)).Append(",\"toName\":").Append(JsonQuote(names.ContainsKey(outShop) ? names[outShop] : ""))
                  .Append(",\"qty\":").Append(RptQ(qty)).Append(",\"pk\":").Append(pk).Append(",\"p\":").Append(RptM(p));
                // In the output, x is always the sending side and y the receiving side.
                sb.Append(",\"x\":"); ChainHubSideOut(sb, src);
                sb.Append(",\"y\":"); ChainHubSideOut(sb, x);
                sb.Append('}');
                // Final ordering is by transfer value, quantity times price, with the same 0.01
                // floor.
                final.Add(new KeyValuePair<double, string>(qty * Math.Max(p, 0.01), sb.ToString()));
            }
            final.Sort(delegate(KeyValuePair<double, string> a, KeyValuePair<double, string> c2)
                       { return c2.Key.CompareTo(a.Key); });
            var outs = new StringBuilder();
            outs.Append("{\"ok\":true,\"shops\":").Append(shops.Count).Append(",\"withData\":")
                .Append(withData).Append(",\"oldest\":").Append(oldest.ToString(CultureInfo.InvariantCulture))
                .Append(",\"list\":[");
            // At most 100 entries are written, while total reports every suggestion built.
            for (int i = 0; i < final.Count && i < 100; i++)
            {
                if (i > 0) outs.Append(',');
                outs.Append(final[i].Value);
            }
            outs.Append("],\"total\":").Append(final.Count).Append('}');
            return outs.ToString();
        }

        private static void ChainHubSideOut(StringBuilder sb, HubMoveSide s)
        {
            var x = s.It;
            // cover = 库存 / 日均；没有日均时为 -1。
            double yWeeks = s.Rate > 0 ? Math.Max(0, x.S) / s.Rate : -1;
            sb.Append("{\"s\":").Append(RptQ(x.S)).Append(",\"q7\":").Append(RptQ(x.Q7))
              .Append(",\"q28\":").Append(RptQ(x.Q28)).Append(",\"q56\":").Append(RptQ(x.Q56))
              .Append(",\"l\":").Append(JsonQuote(x.L))
              .Append(",\"days\":").Append(ChainHubDaysSince(x.L))
              .Append(",\"cover\":").Append(yWeeks < 0 ? "-1" : Math.Round(yWeeks).ToString(CultureInfo.InvariantCulture)).Append('}');
        }

        // =================================================================
        // 跨店调货单
        // =================================================================

        private string ChainTrFile() { return Path.Combine(StoreDir(), "chain-transfers.json"); }
        /// <summary>
        /// Both order stores sit beside the other data under StoreDir.
        /// </summary>
        private string ChainBuyFile() { return Path.Combine(StoreDir(), "chain-buy.json"); }

        // ---- 后台代理 ----
        private void StartChainTrAgent()
        {
            // The thread is a low-priority background thread, so it does not keep the process
            // alive at exit.
            var th = new Thread(ChainTrLoop);
            th.IsBackground = true;
            th.Priority = ThreadPriority.BelowNormal;
            th.Name = "TORRELOR-CHAIN-TR";
            th.Start();
        }

        private void ChainTrLoop()
        {
            // Work starts one minute after launch. Each later round runs a tick, then waits up to
            // 15 seconds or until _trWake is signalled by new mail or a receipt confirmation.
            try { Thread.Sleep(60000); } catch { }
            while (true)
            {
                try { ChainTrTick(); }
                catch (ThreadAbortException) { throw; }
                catch { }
                try { _trWake.WaitOne(15000); } catch { }
            }
        }

        private void ChainTrTick()
        {
            // Only hq and branch roles process orders; any other role returns before touching the
            // inbox.
            if (!ChainCanRun()) return;
            string role; lock (_chainLock) { role = _chainRole; }
            if (role != "hq" && role != "branch") return;
            ChainTrEnsureLoaded();
            string me = ChainMyShop();
            for (;;)
            {
                Dictionary<string, object> m = null;
                // Messages are dequeued one at a time under the lock and handled outside it, so
                // senders can keep enqueueing during handling.
                lock (_trLock) { if (_trInbox.Count > 0) m = _trInbox.Dequeue(); }
                if (m == null) break;
                try { ChainTrHandleIn(m, me); } catch { }
            }
            try { ChainBuyTick(role, me); } catch { }
            // Due records are picked under the lock, then applied outside it, because applying
            // waits for the till and writes product rows.
            List<TrRec> todo = new List<TrRec>();
            lock (_trLock)
                foreach (var r in _trList)
                    if (r.MySide.Length > 0 && !r.Applied && ChainNowMs() >= r.NextTry
                        && ChainTrSideReady(r, role)) todo.Add(r);
            foreach (var r in todo)
            {
                // Before each order, the tick waits up to 20 seconds for the till to go quiet.
                ChainTrWaitQuiet(20000);
                bool ok = false;
                try { ok = ChainTrApply(r, me); } catch { ok = false; }
                lock (_trLock)
                {
                    // Retry delay doubles per failure from 15 s: one failure gives 30 s and three
                    // give 120 s. The delay is capped at 600 s, reached from five failures on.
                    if (!ok) { r.Fails++; r.NextTry = ChainNowMs() + Math.Min(600000L, 15000L << Math.Min(r.Fails, 6)); continue; }
                    r.Applied = true; r.AppliedAt = ChainNowMs();
                    if (role == "hq")
                    {
                        // 总部本机落账即确认；没有真实发货的单，调入那边一并算完成
                        if (r.MySide == "out") { r.OutOk = true; r.OutAt = r.AppliedAt;
                            // At headquarters, a sent order with no real shipped line is closed on
                            // both sides at once.
                            if (!ChainTrHasShipped(r)) { r.InOk = true; r.InAt = r.AppliedAt; } }
                        else { r.InOk = true; r.InAt = r.AppliedAt; }
                    }
                    else r.AckDue = true;  // 分店：回报给总部
                    _trDirty = true;
                }
                ChainTrSave();
            }
            // 分店把落账结果（缺条码/库存不够的行）回报给总部
            if (role == "branch")
            {
                List<TrRec> ack = new List<TrRec>();
                lock (_trLock) foreach (var r in _trList) if (r.AckDue) ack.Add(r);
                foreach (var r in ack)
                {
                    string json; lock (_trLock)
                    {
                        // The string holds the miss array followed by ",\"short\":[...]", so it
                        // sits right after "miss": in the envelope. The op is tracc for the
                        // sending side and trrcv for the receiving side.
                        var miss = new StringBuilder("[");
                        foreach (var l in r.Lines) if (l.Miss) { if (miss.Length > 1) miss.Append(','); miss.Append(JsonQuote(l.B)); }
                        json = miss.Append(']').ToString();
                        var dif = new StringBuilder("[");
                        foreach (var l in r.Lines) if (l.Short) { if (dif.Length > 1) dif.Append(','); dif.Append(JsonQuote(l.B)); }
                        json += ",\"short\":" + dif.Append(']').ToString();
                    }
                    string env = "{\"op\":" + JsonQuote(r.MySide == "out" ? "tracc" : "trrcv") + ",\"from\":" + JsonQuote(me)
                        + ",\"ts\":" + ChainNowMs().ToString(CultureInfo.InvariantCulture) + ",\"trid\":" + JsonQuote(r.Trid)
                        + ",\"at\":" + r.AppliedAt.ToString(CultureInfo.InvariantCulture)
                        + ",\"miss\":" + json + "}";
                    // On a send failure the remaining acknowledgements are left flagged and
                    // retried on the next tick.
                    if (!ChainHubSendToHq(env)) break;
                    lock (_trLock) { r.AckDue = false; _trDirty = true; }
                }
            }
            if (role == "hq") ChainTrPushDue(me);
            // Dirty state is flushed at most once every five seconds from the tick; other paths
            // save directly.
            if (_trDirty && ChainNowMs() - _trSavedMs > 5000) ChainTrSave();
        }

        /// <summary>这一单当前轮到本机动手了吗：调出方随时可动；调入方要等已确认收货，
        ///   总部做调入方时还要等调出方已发货。</summary>
        private bool ChainTrSideReady(TrRec r, string role)
        {
            if (r.MySide != "in") return true;
            if (!r.RcvOk) return false;
            if (role == "hq" && !r.OutOk) return false;
            return true;
        }

        /// <summary>这一单是否含真实发货（q>0）的明细。</summary>
        private static bool ChainTrHasShipped(TrRec r)
        {
            foreach (var l in r.Lines) if (!l.Miss && !l.Short && l.Q > 0) return true;
            return false;
        }

        // ---- 确认收货：调入方标记已收到，唤醒后台代理去落账 ----
        private string ChainTrConfirmRcv(string trid)
        {
            // Confirming again is harmless: the flag is set once, and each call still saves and
            // wakes the agent.
            lock (_trLock)
            {
                TrRec r = ChainTrFindLocked(trid ?? "");
                if (r == null) return "{\"ok\":false,\"error\":\"none\"}";
                if (r.MySide != "in") return "{\"ok\":false,\"error\":\"not_in\"}";  // 只有调入方那头才能确认
                if (!r.RcvOk) { r.RcvOk = true; _trDirty = true; }
            }
            ChainTrSave(); _trWake.Set();
            return "{\"ok\":true}";
        }

        /// <summary>改单前等收银静下来：收银已静 3 秒就动工，否则每 300 毫秒看一次，最多等 maxMs。</summary>
        private void ChainTrWaitQuiet(int maxMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(maxMs);
            // Three seconds in 100 ns ticks: 3 × 1000 ms × 10 000 ticks per ms.
            const long quiet = 3L * 1000 * 10000;  // 3 秒静一段就动工
            while (DateTime.UtcNow.Ticks < deadline.Ticks && CashierQuietTicks() < quiet)
                try { Thread.Sleep(300); } catch { }
        }

        /// <summary>按单逐行落库：调出方扣库存，调入方加库存（本机没有的条码就新建）；
        /// 调出方查不到条码的行记 miss，库存不够发的行记 short。</summary>
        private bool ChainTrApply(TrRec r, string me)
        {
            List<TrLine> lines;
            string trid, mySide;
            // The list is copied under the lock, but the TrLine objects stay shared. Their Miss
            // and Short flags are therefore only written later under _trLock.
            lock (_trLock) { lines = new List<TrLine>(r.Lines); trid = r.Trid; mySide = r.MySide; }
            // Returning true lets the tick mark an order that involves neither side as applied.
            if (mySide != "out" && mySide != "in") return true;   // 两边都不是本机就不用动
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            // false sends the order into the retry backoff in the tick.
            if (!_prodIdxReady) return false;                     // 商品索引还没建好，等下一轮
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var rows = new List<string>();                        // 要写入的商品行
            // stockAddId 以 ctr- 开头，标明这一行来自哪一单哪一行。
            var missIdx = new List<TrLine>(); // 调出方查不到条码的行
            var difIdx = new List<TrLine>(); // 调出方库存不够发的行
            for (int i = 0; i < lines.Count; i++)
            {
                TrLine l = lines[i];
                if (l.Q <= 0 || l.B.Length == 0) continue;
                // The receiving side skips lines the sender flagged as missing or short, so it
                // only adds what was actually sent.
                if (mySide == "in" && (l.Miss || l.Short)) continue;   // 调出方没发的行，调入方不收
                ProdLite f = null;
                lock (_prodIdxLock) { try { f = FindProdLiteLocked(l.B, ""); } catch { f = null; } }
                if (f != null && f.Gone) f = null;
                // The id uses the line's index in the full list, skipped lines included, so a
                // retry produces the same id for the same line.
                string op = "ctr-" + trid + "-" + (mySide == "out" ? "o" : "i") + "-" + i.ToString(CultureInfo.InvariantCulture);
                // The sign follows the side: minus for sending, plus for receiving.
                double dq = mySide == "out" ? -l.Q : l.Q;
                var go = new StringBuilder();
                if (f != null)
                {
                    go.Append("{\"importUpsert\":true,\"id\":").Append(f.Id);
                    if (!string.IsNullOrEmpty(f.Uid)) go.Append(",\"uid\":").Append(JsonQuote(f.Uid));
                    go.Append(",\"barcode\":").Append(JsonQuote(f.Barcode ?? l.B));
                }
                else
                {
                    // 本机没有的条码：调出方记 miss；调入方新建一条。
                    if (mySide == "out") { missIdx.Add(l); continue; }
                    string nname = l.N.Length > 0 ? l.N : l.B;
                    go.Append("{\"importUpsert\":true,\"id\":").Append(AllocNextProductId());
                    go.Append(",\"uid\":").Append(JsonQuote("p-" + Guid.NewGuid().ToString("N")));
                    go.Append(",\"name\":").Append(JsonQuote(nname)).Append(",\"nameEs\":").Append(JsonQuote(nname)).Append(",\"nameZh\":\"\"");
                    go.Append(",\"barcode\":").Append(JsonQuote(l.B)).Append(",\"shortCode\":\"\"");
                    go.Append(",\"price\":").Append(ChainMoney(l.P)).Append(",\"cost\":0");
                    go.Append(",\"stock\":0,\"stockShop\":0,\"stockWarehouse\":0");
                    go.Append(",\"supplier\":\"00\",\"category\":\"\",\"subcategory\":\"\",\"image\":\"\",\"scanQty\":1,\"discount\":0,\"minStock\":0");
                    if (l.Pk > 1) go.Append(",\"packQty\":").Append(l.Pk);
                    go.Append(",\"createdAt\":").Append(JsonQuote(NewProductCreatedAt()));
                }
                // f cannot be null here for the sending side, because unknown barcodes were
                // already diverted to missIdx. Shop plus warehouse stock must cover the quantity.
                if (mySide == "out" && f.StockShop + f.StockWh < l.Q) { difIdx.Add(l); continue; }    // 调出方库存不够发
                go.Append(",\"stockAdd\":").Append(RptQ(dq)).Append(",\"stockAddId\":").Append(JsonQuote(op));
                go.Append(",\"updatedAt\":").Append(JsonQuote(now)).Append('}');
                rows.Add(go.ToString());
            }
            // Rows are sent in batches of 300; for example, 650 rows go as 300, 300 and 50. A
            // failed batch returns false, so the whole order is retried, earlier batches included.
            for (int off = 0; off < rows.Count; off += 300)
            {
                int n = Math.Min(300, rows.Count - off);
                if (!ChainIngestRows(rows.GetRange(off, n))) return false;  // 批失败不标已发
            }
            // Miss and short flags are set only after every batch succeeded. MissN is counted on
            // the sending side only.
            lock (_trLock)
            {
                foreach (var l in missIdx) l.Miss = true;
                foreach (var l in difIdx) l.Short = true;
                if (mySide == "out") r.MissN = missIdx.Count + difIdx.Count;
            }
            return true;
        }

        // ---- 总部推来的消息，先进收件箱，由后台代理处理 ----
        private void ChainTrOnHqMsg(Dictionary<string, object> p)
        {
            string kind = WsStr(p, "kind");
            // Age is measured from the message's ts. Stock queries older than 3 minutes and pickup
            // requests older than 1 hour are dropped.
            long age = ChainNowMs() - (long)WsNum(p, "ts");
            if (kind == "trhave" && age > 180000) return;   // 陈旧的补货查询不答
            if (kind == "rsreq" && age > 3600000) return;   // 陈旧的取货请求不再补单
            // At 500 waiting messages, new ones are silently dropped, but the agent is still
            // woken.
            lock (_trLock) { if (_trInbox.Count < 500) _trInbox.Enqueue(p); }
            _trWake.Set();
        }

        private void ChainTrHandleIn(Dictionary<string, object> m, string me)
        {
            string kind = WsStr(m, "kind");
            if (kind == "trhave") { ChainTrAnswerHave(m, me); return; }
            if (kind == "rsreq") { ChainBuyOnReq(m); return; }   // 按单取货
            if (kind != "trnew") return;
            // 分店：总部开了新单，记下待执行
            var o = WsGet(m, "tr") as Dictionary<string, object>;
            TrRec r = ChainTrParse(o);
            if (r == null) return;
            // The side is decided by comparing this shop with the order's From and To, and orders
            // naming neither shop are ignored.
            r.MySide = r.From == me ? "out" : (r.To == me ? "in" : "");
            if (r.MySide.Length == 0) return;
            lock (_trLock)
            {
                TrRec prev = ChainTrFindLocked(r.Trid);
                // For a duplicate order, one already applied is re-acknowledged. One not yet
                // applied is left to run as planned.
                if (prev != null)
                {
                    // 已有这一单：已落单的再回报一次
                    if (prev.Applied) prev.AckDue = true;
                    _trDirty = true;
                    return;
                }
                // New orders go to the front of the list, so the list stays newest first before
                // trimming.
                _trList.Insert(0, r); ChainTrTrimLocked(false); _trDirty = true;
            }
            ChainTrSave();
        }

        /// <summary>
        /// Returns true for every transfer op it recognises, even when the order id is unknown.
        /// Returns false so the caller can route other ops elsewhere.
        /// </summary>
        private bool ChainTrOnAsk(HttpHost.ChainMember cm, Dictionary<string, object> a)
        {
            string op = WsStr(a, "op");
            if (op == "trhaver") { ChainTrTakeHave(cm.Shop, a); return true; }
            if (op == "rs") { ChainBuyTake(cm.Shop, a); return true; }
            if (op != "tracc" && op != "trrcv") return false;
            ChainTrEnsureLoaded();
            string trid = WsStr(a, "trid");
            long at = (long)WsNum(a, "at");
            // A missing or non-positive time is replaced by the current time.
            if (at <= 0) at = ChainNowMs();
            lock (_trLock)
            {
                TrRec r = ChainTrFindLocked(trid);
                if (r == null) return true;
                // Only the order's own sender is accepted, and only its first report. Every line's
                // flags are then overwritten from the reported lists, so a barcode absent from
                // both lists clears its flags.
                if (op == "tracc" && r.From == cm.Shop && !r.OutOk)          // 发货方报：缺条码名单 + 库存不够名单
                {
                    r.OutOk = true; r.OutAt = at;
                    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var me_ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var bo in WsArr(WsGet(a, "miss"))) set.Add(WsS(bo));
                    foreach (var sb in WsArr(WsGet(a, "short"))) me_.Add(WsS(sb));
                    foreach (var l in r.Lines) { l.Miss = set.Contains(l.B); l.Short = me_.Contains(l.B); }
                    r.MissN = set.Count + me_.Count;
                    if (!ChainTrHasShipped(r)) { r.InOk = true; r.InAt = at; }  // 没有真实发货的单，收货一并算完成
                    _trDirty = true;
                }
                // Receipt is accepted only from the order's receiving shop, and only once.
                if (op == "trrcv" && r.To == cm.Shop && !r.InOk) { r.InOk = true; r.InAt = at; _trDirty = true; }
            }
            ChainTrSave(); return true;
        }
    }
}
