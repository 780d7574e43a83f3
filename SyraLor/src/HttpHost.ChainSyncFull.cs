/*
 * Runs two chain-sync jobs between head office and branches: a full product push split into parts,
 * and branch stock-level reporting. For the product push, a branch's presync request makes head
 * office open a per-shop run in CsOnPresync. CsPfHqTick then sends barcode parts of 400 items,
 * with at most 10 unacknowledged at once. The branch applies each part in CsOnPfull and answers
 * "pack", and CsOnPack records the ack. For stock, CsStkTick on a branch sends changed or full
 * rows in chunks of 4000; head office stores them per shop in CsOnStkReport, saves them in
 * CsStkSaveTick and serves them from CsStkRowsHq. Run and stock state sit under _csLock and the
 * product list under _prodIdxLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;

using System.ServiceProcess;
using Microsoft.Win32;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Appends a status fragment that starts with a comma, so the caller must already have a
        /// JSON object open. A branch reports the progress of the run it is receiving, head office
        /// lists each pending run with its part and ack counts, and any other role appends nothing.
        /// </summary>
        void CsPfStateJson(StringBuilder sb, string role)
        {
            if (role == "branch")
            {
                sb.Append(",\"pf\":{\"run\":").Append(JsonQuote(_csPfRun))
                  .Append(",\"parts\":").Append(_csPfParts)
                  .Append(",\"got\":").Append(_csPfGot.Count)
                  .Append(",\"done\":").Append(_csPfDone ? "true" : "false")
                  .Append(",\"doneMs\":").Append(_csPfDoneMs.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"startMs\":").Append(_csPfStartMs.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"new\":").Append(_csPfNew)
                  .Append(",\"fill\":").Append(_csPfFill)
                  .Append(",\"diff\":").Append(_csPfDiff)
                  .Append(",\"conf\":").Append(_csPfConf)
                  .Append(",\"paused\":").Append(_csPfPaused ? "true" : "false")
                  .Append('}');
            }
            else if (role == "hq")
            {
                sb.Append(",\"runs\":[");
                // Marks the first element so commas go only between run objects.
                bool a = true;
                foreach (var r in _csRuns.Values)
                {
                    if (!a) sb.Append(',');
                    a = false;
                    sb.Append("{\"shop\":").Append(JsonQuote(r.Shop))
                      .Append(",\"parts\":").Append(r.Parts)
                      .Append(",\"acked\":").Append(r.Acked.Count).Append('}');
                }
                sb.Append(']');
            }
        }

        /// <summary>本店商品檔的全部條碼（去重、剔除空）。</summary>
        List<string> CsPfBarcodes()
        {
            // Returns null, not an empty list, when the product index cannot be made ready, so a
            // caller can tell "not loaded yet" apart from "no barcodes".
            var outb = new List<string>();
            // A failure inside EnsureProductIndex is swallowed; the ready flag is checked again on
            // the next line instead.
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return null;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_prodIdxLock)
            {
                if (_prodList != null)
                    foreach (var p in _prodList)
                    {
                        if (p == null || p.Gone) continue;
                        var bc = (p.Barcode ?? "").Trim();
                        // Barcodes longer than 64 characters are dropped, the same limit the stock
                        // report and head-office parsing use.
                        if (bc.Length == 0 || bc.Length > 64) continue;
                        // Deduplication ignores case and keeps the first spelling met.
                        if (seen.Add(bc)) outb.Add(bc);
                    }
            }
            // Ordinal sorting fixes the order, so part k of a run always covers the same slice of
            // this list.
            outb.Sort(StringComparer.Ordinal);
            return outb;
        }

        /// <summary>
        /// Head-office handler for a branch's presync request. A non-fresh request naming the
        /// current non-empty run keeps the acks and only rewinds sending, so unacknowledged parts
        /// go out again. Anything else replaces the shop's run with one whose id head office makes
        /// itself.
        /// </summary>
        void CsOnPresync(string shop, string run, bool fresh)
        {
            lock (_csLock)
            {
                CsRun cur;
                if (!fresh && _csRuns.TryGetValue(shop, out cur) && cur.Run == run && run.Length > 0)
                {
                    // Acked parts are kept; the send loop skips them after Next is reset.
                    cur.Sent.Clear();   // 同一趟：重送即可
                    cur.Next = 0;
                }
                else
                {
                    var nr = new CsRun();
                    nr.Shop = shop;
                    nr.Run = "R" + ChainNowMs().ToString(CultureInfo.InvariantCulture);
                    nr.StartMs = ChainNowMs();
                    // Parts stays -1 until CsPfHqTick builds the barcode list, which stops
                    // CsOnPack from finishing the run early.
                    nr.Parts = -1;   // 表還沒到，湊妥才定
                    _csRuns[shop] = nr;
                    // CsInbSendAll runs on the thread pool so the lock is not held while it works;
                    // its exceptions are dropped.
                    ThreadPool.QueueUserWorkItem(_ => { try { CsInbSendAll(shop); } catch { } });
                }
                CsMark(true);
            }
            // Wakes the sync worker so the new or rewound run is sent without waiting for the next
            // tick.
            _csWake.Set();
        }

        /// <summary>
        /// Acks for a shop with no run, or for an older run id, are ignored. The run is removed
        /// once the ack count reaches a known part count.
        /// </summary>
        void CsOnPack(string shop, string run, int part)
        {
            lock (_csLock)
            {
                CsRun cur;
                if (!_csRuns.TryGetValue(shop, out cur) || cur.Run != run) return;
                cur.Acked.Add(part);
                cur.Sent.Remove(part);
                if (cur.Parts >= 0 && cur.Acked.Count >= cur.Parts) _csRuns.Remove(shop);
                CsMark(true);
            }
            _csWake.Set();
        }

        /// <summary>
        /// Head-office send pass. Runs are copied under the lock and then processed one by one, and
        /// the lock is taken again only around state changes.
        /// </summary>
        void CsPfHqTick()
        {
            List<CsRun> loaded;
            lock (_csLock)
            {
                if (_csRuns.Count == 0) return;
                loaded = new List<CsRun>(_csRuns.Values);   // 副本：發送歷時久，別拿鎖進去發
            }
            var mem = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in CsMemberList()) mem.Add(m[0]);
            var stken = CsHqCostSync();
            ChSupMap sup = null; try { sup = ChSuppliers(); } catch { }
            foreach (var cur in loaded)
            {
                // A shop that has left the member list loses its run instead of being sent to.
                if (!mem.Contains(cur.Shop))
                {
                    // 已不在成員名單的舊條目：別再推
                    lock (_csLock) { _csRuns.Remove(cur.Shop); CsMark(true); }
                    continue;
                }
                if (cur.Bcs == null)
                {
                    var bcs = CsPfBarcodes();
                    // Returns instead of continuing, so every remaining run also waits for the
                    // next tick.
                    if (bcs == null) return;   // 本機表還沒載好；下一拍再來
                    lock (_csLock)
                    {
                        cur.Bcs = bcs;
                        // Ceiling division into parts of 400, e.g. 1001 barcodes give
                        // (1001+399)/400 = 3 parts; an empty list still makes one empty part.
                        int parts = (bcs.Count + 400 - 1) / 400;
                        if (parts == 0) parts = 1;
                        if (cur.Parts != parts)
                        {
                            cur.Parts = parts;
                            // If the part count shrank, acks for parts that no longer exist are
                            // dropped so the completion count stays correct.
                            cur.Acked.RemoveWhere(x => x >= parts);
                        }
                        CsMark(true);
                    }
                }
                var send = new List<int>();
                var now = ChainNowMs();
                lock (_csLock)
                {
                    // A part sent more than 600000 ms ago and still unacknowledged is taken out of
                    // Sent and queued again.
                    foreach (var k in new List<int>(cur.Sent.Keys))
                        if (now - cur.Sent[k] > 600000 && !cur.Acked.Contains(k))   // 十分鐘不回：當袋丟了
                        {
                            send.Add(k);
                            cur.Sent.Remove(k);
                        }
                    int inflight = cur.Sent.Count;
                    // Fills a window of 10: with 3 parts in flight and 2 requeued, up to 5 new
                    // parts are taken from Next, skipping acked or in-flight ones.
                    while (inflight + send.Count < 10 && cur.Next < cur.Parts)
                    {
                        int k = cur.Next++;
                        if (cur.Acked.Contains(k) || cur.Sent.ContainsKey(k)) continue;
                        send.Add(k);
                    }
                }
                if (send.Count == 0) continue;
                // 這幾袋打包後一口氣推
                var msgs = new List<string[]>();
                foreach (var k in send)
                {
                    var items = new StringBuilder();
                    // Part k covers indices k*400 up to but not including min(count, k*400+400),
                    // e.g. part 2 of 1001 barcodes covers 800 to 1000.
                    int from = k * 400, to = Math.Min(cur.Bcs.Count, from + 400);
                    int n = 0;
                    long recvT;
                    // _csLastT is read once under _csLock and passed into every item of this part.
                    lock(_csLock) recvT = _csLastT;
                    // Lookups run under _prodIdxLock; products gone since the list was built are
                    // left out, so a part can be short or empty but is still sent so the branch
                    // can ack it.
                    lock(_prodIdxLock) {
                        for (int i = from; i < to; i++)
                        {
                            var p = FindProdLiteLocked(cur.Bcs[i], "");
                            if (p == null || p.Gone) continue;   // 表裡有、原機已砍的商品略過
                            if (n++ > 0) items.Append(',');
                            CsItemJson(items, p, recvT, stken, sup);
                        }
                    }
                    msgs.Add(new string[] { cur.Shop, "pfull", ",\"run\":" + JsonQuote(cur.Run) + ",\"part\":" + k
                        + ",\"parts\":" + cur.Parts + ",\"items\":[" + items + "]" });
                }
                // ok has one entry per message in the same order as send, which the loop below
                // relies on.
                var ok = CsPushMsgs(msgs);   // 沒送出的那袋保留、下一拍再送
                lock (_csLock)
                {
                    for (int i = 0; i < send.Count; i++)
                    {
                        // A sent part is stamped for the timeout check; a failed part moves Next
                        // back to its index so the window loop picks it up next tick.
                        if (ok[i]) cur.Sent[send[i]] = now;
                        else if (send[i] < cur.Next) cur.Next = Math.Min(cur.Next, send[i]);
                    }
                    CsMark(true);
                }
                // A 200 ms pause between shops spreads out the pushes.
                try { Thread.Sleep(200); } catch { }
            }
        }

        /// <summary>
        /// Branch side: ties the sync state to the current group and key, and asks head office for
        /// a presync when one is due.
        /// </summary>
        void CsBranchTick()
        {
            bool needPresync = false, fresh = false;
            string runId;
            // 鍵帶進 gid 與本機金鑰前四位元組
            string gk;
            // The key is the group id plus the first four bytes of the local key in hex, or the
            // bare group id when no usable key exists.
            lock (_chainLock) gk = _chainGid.Length > 0 && _chainMyKey != null && _chainMyKey.Length >= 4
                ? _chainGid + ":" + BitConverter.ToString(_chainMyKey, 0, 4).Replace("-", "") : _chainGid;
            lock (_csLock)
            {
                // A change away from an earlier non-empty key clears all progress; the first
                // assignment from empty only records the key.
                if (gk.Length > 0 && gk != _csPfGid)
                {
                    if (_csPfGid.Length > 0) { _csPfRun = ""; _csPfGot.Clear(); _csPfDone = false; _csPfNew = _csPfFill = _csPfDiff = _csPfConf = 0; _csPfAskMs = 0; _csPfLastMs = 0; }
                    _csPfGid = gk; CsMark(true);
                }
                runId = _csPfRun;
                var now = ChainNowMs();
                // Asks only when product sync is on, the run is unfinished and not paused, and
                // more than 600000 ms have passed since both the last ask and the last part
                // received.
                if (_csProdSync && !_csPfDone && !_csPfPaused
                    && now - _csPfAskMs > 600000 && now - _csPfLastMs > 600000)
                {
                    // fresh is true when no run id has been received yet.
                    needPresync = true; fresh = runId.Length == 0; _csPfAskMs = now;
                }
            }
            // Sent outside _csLock so the lock is not held during network work.
            if (needPresync)
                CsSendToHq("presync", ",\"run\":" + JsonQuote(runId) + ",\"fresh\":" + (fresh ? "true" : "false"));
        }

        /// <summary>
        /// Manual re-request: fresh wipes progress, clearing both timers makes the next branch tick
        /// ask at once, and any pause is lifted.
        /// </summary>
        void CsAskPresync(bool fresh)
        {
            lock (_csLock) { if (fresh) { _csPfRun = ""; _csPfGot.Clear(); _csPfDone = false; _csPfNew = _csPfFill = _csPfDiff = _csPfConf = 0; } _csPfAskMs = 0; _csPfLastMs = 0; _csPfPaused = false; CsMark(true); }
            _csWake.Set();
        }

        void CsOnPfull(Dictionary<string, object> p)
        {
            var run = WsStr(p, "run");
            int part = (int)WsNum(p, "part"), parts = (int)WsNum(p, "parts");
            // A part with no run id, a negative index or a non-positive part count is dropped
            // without an ack.
            if (run.Length == 0 || part < 0 || parts <= 0) return;
            bool dup;
            lock (_csLock)
            {
                // A new run id from head office resets received parts, counters and the start
                // time.
                if (_csPfRun != run)
                {
                    _csPfRun = run; _csPfGot.Clear(); _csPfDone = false; _csPfStartMs = ChainNowMs();
                    _csPfNew = _csPfFill = _csPfDiff = _csPfConf = 0;
                }
                _csPfParts = parts; _csPfLastMs = ChainNowMs();
                dup = _csPfGot.Contains(part);
                // While paused, the part count and arrival time are updated but nothing is applied
                // or acked, so head office sends the part again after its timeout.
                if (_csPfPaused) { CsMark(true); return; }   // 暫停中：只記下進度，不套用、不回條
            }
            // A duplicate is not applied again, but it is still acked below, since a lost ack is
            // what makes head office resend.
            if (!dup)
            {
                CsWaitQuiet(5000);   // 正有客人結帳就等收銀空檔
                // CsApplyProd returns four counters, added to the run totals in the order new,
                // fill, diff, conf.
                var d = CsApplyProd(WsArr(WsGet(p, "items")), true);
                lock (_csLock)
                {
                    _csPfGot.Add(part);
                    _csPfNew += d[0]; _csPfFill += d[1]; _csPfDiff += d[2]; _csPfConf += d[3];
                    // Done once the set of received part indices reaches the announced part count.
                    if (_csPfGot.Count >= parts) { _csPfDone = true; _csPfDoneMs = ChainNowMs(); }
                    CsMark(true);
                }
            }
            CsSendToHq("pack", ",\"run\":" + JsonQuote(run) + ",\"part\":" + part);   // 每袋都回條
            CsSaveNow(true);   // 立刻存檔，別等週期
            try { Thread.Sleep(200); } catch { }   // 慢慢收，邊結帳邊上
        }

        // ============ 分店庫存水位上報 ============
        string CsStkDir() { return Path.Combine(this.StoreDir(), "chain-stk"); }

        /// <summary>
        /// Head office only saves stock files here. A branch sends a full report when more than
        /// 72000000 ms have passed since the last one and either none has been sent yet or the hour
        /// is allowed. Otherwise it sends changes at most once per OffinClaimMs, and only after at
        /// least 8 seconds of cashier quiet.
        /// </summary>
        void CsStkTick(string role)
        {
            var now = ChainNowMs();
            if (role == "hq") { CsStkSaveTick(now); return; }
            if (role != "branch") return;
            if (!_prodIdxReady) return;
            bool full = now - _csStkFullMs > 72000000 && (_csStkFullMs == 0 || CsStkFullHour());
            if (!full && now - _csStkLastMs < OffinClaimMs) return;
            long quiet = CashierQuietTicks();
            if (quiet < TimeSpan.FromSeconds(8).Ticks) return;
            _csStkLastMs = now;
            // Sales figures are reloaded for a full report, when missing, or when older than
            // 21600000 ms.
            if (full || _csSales == null || now - _csSalesMs > 21600000) CsStkLoadSales();
            var rows = new List<string>();
            var nextSent = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            lock (_prodIdxLock)
            {
                if (_prodList == null) return;
                foreach (var p in _prodList)
                {
                    if (p == null || p.Gone) continue;
                    var bc = (p.Barcode ?? "").Trim();
                    if (bc.Length == 0 || bc.Length > 64) continue;
                    // A row counts as changed when it was never sent or either stock quantity
                    // moved by more than 0.0001 from the last value sent.
                    bool changed = !_csStkSent.TryGetValue(bc, out var prev) || Math.Abs(prev[0] - p.StockShop) > 0.0001 || Math.Abs(prev[1] - p.StockWh) > 0.0001;
                    if (!full && !changed) continue;
                    nextSent[bc] = new double[] { p.StockShop, p.StockWh };
                    rows.Add(CsStkRowJson(bc, p.StockShop, p.StockWh, p.MinStock));
                }
            }
            // An empty full report still counts as done, so it is not retried until the next full
            // cycle.
            if (rows.Count == 0) { if (full) _csStkFullMs = now; return; }
            var runId = "S" + now.ToString(CultureInfo.InvariantCulture);
            // Chunks of 4000 rows, e.g. 9000 rows give parts of 4000, 4000 and 1000.
            int parts = (rows.Count + 4000 - 1) / 4000;
            for (int k = 0; k < parts; k++)
            {
                int off = k * 4000, cnt = Math.Min(4000, rows.Count - off);
                var m = ",\"v\":2,\"full\":"+(full?"true":"false")+",\"run\":"+JsonQuote(runId)+",\"part\":"+k+",\"parts\":"+parts+",\"rows\":["+string.Join(",", rows.GetRange(off, cnt).ToArray())+"]";
                // Giving up here leaves _csStkSent and _csStkFullMs unchanged, so the same rows
                // and the full flag are sent again later.
                if (!CsSendToHq("stk", m)) return;   // 沒送出去：下一拍再送，_csStkSent 不動
                try { Thread.Sleep(150); } catch { }
            }
            // The sent snapshot is committed only after every chunk went out.
            foreach (var kv in nextSent) _csStkSent[kv.Key] = kv.Value;
            if (full) _csStkFullMs = now;
        }

        // 全量上報時段：3 點以後，避開每小時的 12–25 分
        bool CsStkFullHour()
        {
            // Uses local time; e.g. 02:40 gives false, 03:10 true, and 03:20 false because minutes
            // 12 to 25 are excluded.
            var dt2 = DateTime.Now;
            if ((dt2.Minute >= 12 && dt2.Minute <= 25)) return false;  // blackout window (12-25)
            return dt2.Hour >= 3;
        }

        /// <summary>
        /// Builds [barcode, shop qty, warehouse qty, Q30, Q7, last, low]; sales values default to 0
        /// and last to an empty string.
        /// </summary>
        string CsStkRowJson(string bc, double q, double w, double min)
        {
            double[] s = null;
            string last = "";
            if (_csSales!=null)
                _csSales.TryGetValue(bc, out s);
            if (_csSalesLast!=null)
                _csSalesLast.TryGetValue(bc, out last);
            // Low when stock is zero or below, or below a positive minimum, e.g. q=3 and min=5
            // give 1.
            bool low = q <= 0 || (min > 0 && q < min);
            return "[" + JsonQuote(bc) + "," + CsNum(q) + "," + CsNum(w) + "," + CsNum(s != null ? s[0] : 0) + "," + CsNum(s != null ? s[1] : 0) + "," + JsonQuote(last ?? "") + "," + (low ? "1" : "0") + "]";
        }

        void CsStkLoadSales()
        {
            var s = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var last = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // One try wraps the whole loop, so on failure whatever was collected (possibly
            // nothing) still replaces the old maps below.
            try { var m = ChainHubSoldAggs(null); if (m != null) foreach (var kv in m) { var bc = (kv.Key.Barcode ?? "").Trim(); if (bc.Length > 0) { s[bc] = new double[] { kv.Value.Q30, kv.Value.Q7 }; if (kv.Value.Last.Length > 0) last[bc] = kv.Value.Last; } } } catch { }
            _csSales = s; _csSalesLast = last; _csSalesMs = ChainNowMs();
        }

        /// <summary>
        /// Must be called with _csLock held. It creates the shop entry if needed and loads its
        /// saved file once.
        /// </summary>
        CsStkShop CsStkShopLocked(string shop)
        {
            CsStkShop x;
            if (!_csStk.TryGetValue(shop, out x)) { x = new CsStkShop(); _csStk[shop] = x; }
            if (!x.Loaded)
            {
                // Loaded is set before reading, so a missing or unreadable file is not tried
                // again.
                x.Loaded = true;
                try
                {
                    var path = Path.Combine(CsStkDir(), shop + ".json");
                    if (File.Exists(path))
                    {
                        var d = WsReadJsonFile(path);
                        x.RecvMs = (long)WsNum(d, "recv");
                        var rows = WsGet(d, "rows") as Dictionary<string, object>;
                        if (rows != null)
                            foreach (var kv in rows)
                            {
                                var a = kv.Value as List<object>;
                                // Saved rows need six values in the order Q, W, S30, S7, Ls, At
                                // written by CsStkSaveTick; shorter rows are skipped.
                                if (a == null || a.Count < 6) continue;
                                var r = new CsStkRow();
                                r.Q = CsD(a[0]); r.W = CsD(a[1]);
                                r.S30 = CsD(a[2]); r.S7 = CsD(a[3]); r.Ls = WsS(a[4]); r.At = (long)CsD(a[5]);
                                x.Rows[kv.Key] = r;
                            }
                    }
                }
                catch { }
            }
            return x;
        }

        /// <summary>
        /// Parsed JSON numbers may come as double, long or int; anything else is parsed as an
        /// invariant-culture string, and unparsable input gives 0.
        /// </summary>
        static double CsD(object o)
        {
            if (o is double) return (double)o;
            if (o is long) return (long)o;
            if (o is int) return (int)o;
            double v; double.TryParse(WsS(o), NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v;
        }

        /// <summary>
        /// Head-office handler for one stock chunk. A missing or non-positive timestamp falls back
        /// to the current time.
        /// </summary>
        void CsOnStkReport(string shop, Dictionary<string, object> p)
        {
            var ts = (long)WsNum(p, "ts");
            if (ts <= 0) ts = ChainNowMs();
            bool full = WsBool(p, "full");
            int idx = (int)WsNum(p, "part"), parts = (int)WsNum(p, "parts");
            lock (_csLock)
            {
                var x = CsStkShopLocked(shop);
                foreach (var o in WsArr(WsGet(p, "rows")))
                {
                    var a = o as List<object>;
                    // Three values (barcode, shop, warehouse) are the minimum; sales and last are
                    // read only from rows of six or more, and the branch's low flag is not stored.
                    if (a == null || a.Count < 3) continue;
                    var bc = WsS(a[0]).Trim(); if (bc.Length == 0 || bc.Length > 64) continue;
                    var r = new CsStkRow(); r.Q = CsD(a[1]); r.W = CsD(a[2]);
                    if (a.Count >= 6) { r.S30 = CsD(a[3]); r.S7 = CsD(a[4]); r.Ls = WsS(a[5]); }
                    r.At = ts; x.Rows[bc] = r;
                }
                // Only the last chunk of a full report prunes: rows stamped more than 21600000 ms
                // before ts are removed, while rows from this report carry ts and stay.
                if (full && parts > 0 && idx == parts - 1)
                {
                    // 全量送齊：超過六小時未更新的列剔掉
                    var drop = new List<string>();
                    foreach (var kv in x.Rows) if (kv.Value.At < ts - 21600000) drop.Add(kv.Key);
                    foreach (var bc in drop) x.Rows.Remove(bc);
                }
                x.RecvMs = ChainNowMs(); x.Dirty = true;
            }
        }

        void CsStkSaveTick(long now)
        {
            // Runs at most once per 60000 ms and writes only shops marked dirty.
            if (now - _csStkSaveMs < 60000) return;
            _csStkSaveMs = now;
            var outs = new List<KeyValuePair<string, string>>();
            lock (_csLock)
            {
                foreach (var kv in _csStk)
                {
                    if (!kv.Value.Dirty) continue;
                    // Dirty is cleared before writing, so a failed write is not retried until the
                    // shop reports again.
                    kv.Value.Dirty = false;
                    var sb = new StringBuilder(kv.Value.Rows.Count * 40 + 64);
                    // Writes the layout CsStkShopLocked reads back: recv plus a map from barcode
                    // to [Q, W, S30, S7, Ls, At].
                    sb.Append("{\"v\":1,\"recv\":").Append(kv.Value.RecvMs.ToString(CultureInfo.InvariantCulture)).Append(",\"rows\":{");
                    bool first = true;
                    foreach (var r in kv.Value.Rows)
                    {
                        if (!first) sb.Append(','); first = false;
                        sb.Append(JsonQuote(r.Key)).Append(":[").Append(CsNum(r.Value.Q)).Append(',').Append(CsNum(r.Value.W))
                          .Append(',').Append(CsNum(r.Value.S30)).Append(',').Append(CsNum(r.Value.S7))
                          .Append(',').Append(JsonQuote(r.Value.Ls ?? "")).Append(',').Append(r.Value.At.ToString(CultureInfo.InvariantCulture)).Append(']');
                    }
                    sb.Append("}}");
                    outs.Add(new KeyValuePair<string, string>(kv.Key, sb.ToString()));
                }
            }
            // Files are written after the lock is released, using WriteAtomic for each shop.
            if (outs.Count == 0) return;
            try { Directory.CreateDirectory(CsStkDir()); } catch { }
            foreach (var o in outs)
                try { WriteAtomic(Path.Combine(CsStkDir(), o.Key + ".json"), Encoding.UTF8.GetBytes(o.Value)); } catch { }
        }

        // 總部本機一行 + 各店上報的水位行 → stockRows 回應
        string CsStkRowsHq(string bc)
        {
            // Returns an array of rows for one barcode. Head office comes first, marked with a
            // trailing 1: its id, shop name, shop stock or null when the product is unknown, then
            // warehouse stock, sales, last and the current time. Each member shop follows, marked
            // with 0, with its stored report or placeholders.
            var sb = new StringBuilder("[");
            string my, meShop = ""; lock (_chainLock) my = _chainHq;
            try { meShop = ReadOfficeShopName(); } catch { }
            double ms = 0, mw = 0; bool has = false;
            lock (_prodIdxLock) { var p = FindProdLiteLocked(bc, ""); if (p != null && !p.Gone) { ms = p.StockShop; mw = p.StockWh; has = true; } }
            double[] s = null; string last = "";
            if (_csSales != null) _csSales.TryGetValue(bc, out s);
            if (_csSalesLast != null) _csSalesLast.TryGetValue(bc, out last);
            sb.Append('[').Append(JsonQuote(my)).Append(',').Append(JsonQuote(meShop)).Append(',').Append(has ? CsNum(ms) : "null")
              .Append(',').Append(CsNum(mw)).Append(',').Append(CsNum(s != null ? s[0] : 0)).Append(',').Append(CsNum(s != null ? s[1] : 0))
              .Append(',').Append(JsonQuote(last ?? "")).Append(',').Append(ChainNowMs().ToString(CultureInfo.InvariantCulture)).Append(",1]");
            foreach (var m in CsMemberList())
            {
                CsStkRow r = null;
                lock (_csLock) { var sh = CsStkShopLocked(m[0]); sh.Rows.TryGetValue(bc, out r); }
                sb.Append(",[").Append(JsonQuote(m[0])).Append(',').Append(JsonQuote(m[1])).Append(',');
                if (r == null) { sb.Append("null,0,0,0,\"\",0,0]"); }
                else { sb.Append(CsNum(r.Q)).Append(',').Append(CsNum(r.W)).Append(',').Append(CsNum(r.S30)).Append(',').Append(CsNum(r.S7))
                        .Append(',').Append(JsonQuote(r.Ls ?? "")).Append(',').Append(r.At.ToString(CultureInfo.InvariantCulture)).Append(",0]"); }
            }
            sb.Append(']');
            return sb.ToString();
        }
    }
}
