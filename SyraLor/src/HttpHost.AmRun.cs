/*
 * Computes automatic min/max stock levels from sales history, applies them to products, and can
 * undo the most recent such pass. AmRunNow reads sales through AmScanSales into per-key
 * accumulators. It resolves those keys to products in locked chunks, classifies each product,
 * writes a tab-separated report row for each, then applies new levels in batches through
 * AmApplyBatch. AmApplyBatch stores each product's old values in a run log, and AmFlushGroup sends
 * the resulting product upserts to live ingest and peers. AmUndoStart and AmUndoRun replay that
 * log through the same AmApplyBatch, and both paths take the _amBusy flag, so a run and an undo
 * never overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Builds one accumulator per item key, first from the sales file and then from live sales.
        /// ok is set only after both are read, so a failed or aborted file read returns the partial
        /// result with ok still false. Dates are compared as ordinal strings, so the range tests
        /// rely on every ymd value having the same fixed-width format.
        /// </summary>
        private Dictionary<string, AmAcc> AmScanSales(string from, string today, AmWin win, out bool ok)
        {
            ok = false;
            Dictionary<string, AmAcc> acc = new Dictionary<string, AmAcc>(StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Interns first-sale date strings, so accumulators that share a first day reference
            // one string instead of each keeping its own parsed copy.
            Dictionary<string, string> dayPool = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, int> dayIdx = new Dictionary<string, int>(StringComparer.Ordinal);
            DateTime firstD = RptDate(from);
            // Maps each of the AirFit dates starting at `from` to its slot in AmAcc.Days; with
            // from = today minus (AirFit-1), the last slot is today.
            for (int k = 0; k < AirFit; k++) dayIdx[RptYmd(firstD.AddDays(k))] = k;
            List<string> items = new List<string>();
            int yld = 0;
            Action<string, string> addSale = delegate(string full, string ymd)
                {
                    string gid, pos;
                    bool isRet, un;
                    // The same `seen` set is passed for every record, file and live alike; records
                    // the parser rejects or flags with `un` add nothing.
                    if (!InsParseSale(full, seen, out gid, out pos, out isRet, out un)) return;
                    if (un) return;
                    InsEachItem(pos, items);
                    // plastOn is the fitting range [from, today]. inWin widens it back to
                    // win.Start, the earliest of the fitting start, last week's Monday and last
                    // month's first day, so the comparison windows are filled even where they
                    // reach further back.
                    bool plastOn = string.CompareOrdinal(ymd, from) >= 0 && string.CompareOrdinal(ymd, today) <= 0;
                    bool inWin = plastOn || (string.CompareOrdinal(ymd, win.Start) >= 0 && string.CompareOrdinal(ymd, today) <= 0);
                    for (int k = 0; k < items.Count; k++)
                    {
                        string it = items[k];
                        double qty = RptNum(ShopTicketSync.JsonBare(it, "quantity"));
                        if (qty == 0) continue;
                        string cid;
                        string pid;
                        string pval;
                        string key = InsItemKey(it, out cid, out pid, out pval);
                        // Empty keys and keys beginning with '~' are skipped and never get an
                        // accumulator.
                        if (key.Length == 0 || key[0] == '~') continue;
                        AmAcc a;
                        if (!acc.TryGetValue(key, out a)) { a = new AmAcc(); acc[key] = a; }
                        // A line counts as a return when the whole sale is a return or its own
                        // quantity is negative, and either way its amount is subtracted: qty 3 on
                        // a return sale adds -3.
                        bool returnLike = isRet || qty < 0;
                        if (!returnLike)
                        {
                            // First tracks the earliest non-return sale date anywhere in the
                            // scanned data, even outside every window, so returns alone never make
                            // a product look older.
                            if (a.First.Length == 0 || string.CompareOrdinal(ymd, a.First) < 0)
                            {
                                string cand;
                                if (!dayPool.TryGetValue(ymd, out cand)) { cand = ymd; dayPool[ymd] = ymd; }
                                a.First = cand;
                            }
                        }
                        if (inWin)
                        {
                            double q = returnLike ? -Math.Abs(qty) : qty;
                            // Net and the per-day slots take only fitting-range sales; Days is
                            // allocated lazily, so keys with no such sale keep it null.
                            if (plastOn)
                            {
                                a.Net += q;
                                int ix;
                                if (dayIdx.TryGetValue(ymd, out ix))
                                {
                                    if (a.Days == null) a.Days = new float[AirFit];
                                    a.Days[ix] += (float)q;
                                }
                            }
                            AmWinAdd(win, a, ymd, q);
                        }
                    }
                };
            RptObjFn ob = delegate(long off, byte[] buf, int len)
                {
                    string ymd = RptYmdOf(buf, len);
                    // Records whose date can't be read as a 10-character ymd are skipped.
                    if (ymd.Length != 10) return;
                    addSale(Encoding.UTF8.GetString(buf, 0, len), ymd);
                    // Yields once every 512 records, when the low nine bits of the counter wrap to
                    // zero.
                    if ((++yld & 511) == 0) AmYield();
                };
            string f = SalesFile();
            try
            {
                if (File.Exists(f))
                {
                    // Read and delete sharing let other processes keep writing or replace the file
                    // while the scan holds it open.
                    using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
                        if (!RptStreamObjects(fs, ob)) return acc;
                }
            }
            catch { return acc; }
            // Live sales are folded in after the file, each dated by ShopTicketSync.SaleYmd and
            // skipped when that date isn't 10 characters.
            List<string> lv = InsLiveSales();
            for (int k = 0; k < lv.Count; k++)
            {
                string ymd = ShopTicketSync.SaleYmd(lv[k]);
                if (ymd.Length == 10) addSale(lv[k], ymd);
            }
            ok = true;
            return acc;
        }

        // ---- the scheduled pass itself -----------------------------------
        private string AmRunNow(bool force)
        {
            // Returns "ok" on success; every other result is a short reason string, and from the
            // busy check on, most failures go through AmFail.
            if (HubKind() == "slave") return "slave";
            AmCfg cfg;
            lock (_amLock)
            {
                AmEnsureLoadedLocked();
                if (!_amCfg.On) return "off";
                // Only the two weights are copied, under _amLock, so the pass uses one stable pair
                // even if the config changes mid-run.
                cfg = new AmCfg(); cfg.MinW = _amCfg.MinW; cfg.MaxW = _amCfg.MaxW;
            }
            // The busy flag is taken after the config checks; every later return passes through
            // the finally that releases it.
            if (Interlocked.CompareExchange(ref _amBusy, 1, 0) != 0) return "busy";
            ThreadPriority oldPri = ThreadPriority.Normal;
            try { oldPri = Thread.CurrentThread.Priority; Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
            Stopwatch timer = Stopwatch.StartNew();
            AmRun run = null;
            StreamWriter log = null;
            try
            {
                try { EnsureProductIndex(); } catch { }
                // Without a ready product index, keys can't be resolved, so the pass stops and
                // AmFail stamps the attempt time.
                if (!_prodIdxReady || _prodById == null) return AmFail("index");
                _amState = "reading";

                DateTime today = AmEndDay(AmClock());
                // from starts an AirFit-day range ending today; from8 is 27 days back, so [from8,
                // today] spans 28 days.
                string tYmd = RptYmd(today), from = RptYmd(today.AddDays(-(AirFit - 1))), from8 = RptYmd(today.AddDays(-27));
                AmWin win = AmWinOf(today, from);
                bool okScan;
                Dictionary<string, AmAcc> acc = AmScanSales(from, tYmd, win, out okScan);
                if (!okScan) return AmFail("sales_read");
                long tRead = timer.ElapsedMilliseconds;

                Dictionary<ProdLite, AmAcc> agg = new Dictionary<ProdLite, AmAcc>();
                // Copying to a list and dropping acc lets the dictionary be collected while
                // resolution runs.
                List<KeyValuePair<string, AmAcc>> pairs = new List<KeyValuePair<string, AmAcc>>(acc);
                acc = null;
                for (int i = 0; i < pairs.Count; )
                {
                    // Keys are resolved 200 at a time, each chunk under its own _prodIdxLock hold
                    // with a yield between chunks, so the index lock is never held for the whole
                    // resolution.
                    int iEnd = Math.Min(pairs.Count, i + 200);
                    bool held = false;
                    try
                    {
                        Monitor.Enter(_prodIdxLock, ref held);
                        for (; i < iEnd; i++)
                        {
                            // The key is split at its first '|'; the part after it goes first into
                            // FindProdLiteLocked, and keys without '|' are dropped.
                            string key = pairs[i].Key; int bar = key.IndexOf('|');
                            if (bar < 0) continue;
                            ProdLite pl = null;
                            try { pl = FindProdLiteLocked(key.Substring(bar + 1), key.Substring(0, bar)); } catch { pl = null; }
                            // Linked products are mapped to their main product, so several keys
                            // can land on one product and are summed below.
                            if (pl != null && !pl.Gone) pl = StockLinkMainProdLocked(pl);
                            if (pl == null || pl.Gone || pl.Id <= 0) continue;
                            AmAcc src = pairs[i].Value, dst;
                            // The first accumulator for a product is adopted as is and later ones
                            // are added into it; a Days array may likewise be adopted by
                            // reference. First keeps the earliest date.
                            if (!agg.TryGetValue(pl, out dst)) agg[pl] = src;
                            else
                            {
                                dst.Net += src.Net; dst.Lw += src.Lw; dst.Lm += src.Lm; dst.W1 += src.W1; dst.W0 += src.W0;
                                if (src.Days != null)
                                {
                                    if (dst.Days == null) dst.Days = src.Days;
                                    else for (int d = 0; d < dst.Days.Length && d < src.Days.Length; d++) dst.Days[d] += src.Days[d];
                                }
                                if (src.First.Length > 0 && (dst.First.Length == 0 || string.CompareOrdinal(src.First, dst.First) < 0)) dst.First = src.First;
                            }
                        }
                    }
                    finally { if (held) Monitor.Exit(_prodIdxLock); }
                    AmYield();
                }
                pairs = null;
                long tResolve = timer.ElapsedMilliseconds - tRead;

                try { AmHandFixOnce(); } catch { }
                Dictionary<string, string> hand;
                bool held2 = false;
                // The hand-override map is snapshotted once, so classification and AmApplyBatch
                // see the same set of hand-set ids.
                try { Monitor.Enter(_amLock, ref held2); hand = new Dictionary<string, string>(_amHand, StringComparer.Ordinal); }
                finally { if (held2) Monitor.Exit(_amLock); }

                int seen0 = agg.Count;
                List<AmCand> cands = new List<AmCand>();
                string runId = AmClock().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                AmRepWriter rep = AmRepOpen(runId, cfg, win);
                foreach (KeyValuePair<ProdLite, AmAcc> kv in agg)
                {
                    ProdLite p = kv.Key; AmAcc a = kv.Value;
                    if (p.Gone || p.Id <= 0) continue;
                    string status = "auto"; bool handed = hand.ContainsKey(p.Id.ToString(CultureInfo.InvariantCulture));
                    // Net of zero or less (or NaN) gives "none"; a missing first date, or one
                    // after from8, gives "short" because under 28 days of history exist; creation
                    // after from8 gives "new"; otherwise "auto", turned into "hand" for ids in the
                    // hand map.
                    if (!(a.Net > 0)) status = "none";
                    else if (a.First.Length != 10 || string.CompareOrdinal(a.First, from8) > 0) status = "short";
                    else { string cav = p.CreatedAt ?? ""; if (cav.Length >= 10 && string.CompareOrdinal(cav.Substring(0, 10), from8) > 0) status = "new"; }
                    // nd counts days from first sale through today inclusive, clamped to
                    // AmMinDays..AirFit: a first sale 9 days back gives 10. Without a first date
                    // AirFit is used, and since the floor is applied last it wins if AmMinDays
                    // exceeds AirFit.
                    int nd = a.First.Length == 10 ? (int)((today - RptDate(a.First)).TotalDays) + 1 : AirFit;
                    if (nd > AirFit) nd = AirFit;
                    if (nd < AmMinDays) nd = AmMinDays;
                    double week = AmRobustWeek(a.Days, nd, a.Net);
                    // The daily array is released once the weekly rate is computed, since it is no
                    // longer needed.
                    a.Days = null;
                    if (status == "auto" && handed) status = "hand";
                    // Every resolved product gets a report row whatever its status; only "auto"
                    // ones become candidates.
                    AmRepPut(rep, p, a, week, status, cfg);
                    if (status == "auto") { AmCand c; c.P = p; c.Week = week; cands.Add(c); }
                }
                AmRepClose(rep);
                agg = null;

                run = new AmRun();
                // N = -1 marks the run unfinished; if the pass stops before N is set, the finally
                // block recounts rows from the run log.
                run.Id = runId; run.At = AmNow(); run.N = -1; run.Seen = seen0;
                Directory.CreateDirectory(StoreDir());
                log = new StreamWriter(new FileStream(AmRunFile(run.Id), FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
                log.Write("#TORRELOR auto-minmax run v2\t" + run.Id + "\n");
                log.Flush();
                bool held3 = false;
                // The run is listed and saved before any product changes, so an interrupted pass
                // still appears and can be undone from whatever rows its log received.
                try { Monitor.Enter(_amLock, ref held3); _amRuns.Add(run); AmSaveRunsLocked(); }
                finally { if (held3) Monitor.Exit(_amLock); }

                _amState = "writing";
                List<AmRow> batch = new List<AmRow>(200);
                List<string> group = new List<string>(1000);
                int changed = 0;
                for (int c = 0; c < cands.Count; c++)
                {
                    ProdLite p = cands[c].P;
                    double week = cands[c].Week;
                    int pack0 = p.PackQty > 1 ? p.PackQty : 0;
                    // Weekly rate times each weight, rounded up to whole packs; max is never below
                    // min, and products already holding both values are skipped without a row.
                    double nMin = AmRound(week * cfg.MinW, pack0), nMax = AmRound(week * cfg.MaxW, pack0);
                    if (nMax < nMin) nMax = nMin;
                    if (Math.Abs(p.MinStock - nMin) < 1e-9 && p.HasMaxStock && Math.Abs(p.MaxStock - nMax) < 1e-9) continue;
                    AmRow ar = new AmRow();
                    ar.Id = p.Id; ar.Bc = p.Barcode ?? ""; ar.Name = (p.Name ?? "").Length > 0 ? p.Name : (p.NameZh ?? "");
                    ar.NMin = nMin; ar.NMax = nMax; ar.Week = week; ar.Pack = pack0;
                    batch.Add(ar);
                    // Rows are applied 200 at a time; group collects upsert lines across batches
                    // and is flushed once more after the loop.
                    if (batch.Count >= 200) { changed += AmApplyBatch(batch, false, hand, log, group); batch = new List<AmRow>(200); }
                }
                if (batch.Count > 0) changed += AmApplyBatch(batch, false, hand, log, group);
                AmFlushGroup(group);
                cands = null;
                try { ScheduleLiveMerge(true); } catch { }
                log.Flush(); log.Dispose(); log = null;

                run.N = changed;
                run.Ms = timer.ElapsedMilliseconds;
                bool held4 = false;
                try
                {
                    Monitor.Enter(_amLock, ref held4);
                    // Success sets LastRunAt and clears LastTryAt, while AmFail sets LastTryAt
                    // instead.
                    _amCfg.LastRunAt = run.At; _amCfg.LastTryAt = "";
                    AmSaveRunsLocked();
                    AmSaveCfgLocked();
                }
                finally { if (held4) Monitor.Exit(_amLock); }
                // Write time is derived as total minus the read and resolve times.
                try { BootLog.Mark("[host] auto-minmax n=" + changed + " seen=" + run.Seen + " ms=" + run.Ms + " read=" + tRead + " resolve=" + tResolve + " write=" + (run.Ms - tRead - tResolve)); } catch { }
                return "ok";
            }
            catch (Exception ex) { return AmFail(ex.GetType().Name + ": " + ex.Message); }
            finally
            {
                if (log != null) { try { log.Dispose(); } catch { } }
                // A run that never reached its final count gets one from its log rows, so the
                // saved list reflects what was actually applied.
                if (run != null && run.N < 0)
                {
                    run.N = AmCountRows(run.Id);
                    bool held = false;
                    try { Monitor.Enter(_amLock, ref held); try { AmSaveRunsLocked(); } catch { } }
                    finally { if (held) Monitor.Exit(_amLock); }
                }
                _amState = "";
                try { Thread.CurrentThread.Priority = oldPri; } catch { }
                // The busy flag is released last, after state and thread priority are restored.
                Interlocked.Exchange(ref _amBusy, 0);
            }
        }

        /// <summary>
        /// Stamps the attempt time in the config and returns the reason unchanged, so callers can
        /// return the result directly.
        /// </summary>
        private string AmFail(string why)
        {
            bool held = false;
            try { Monitor.Enter(_amLock, ref held); _amCfg.LastTryAt = AmNow(); AmSaveCfgLocked(); }
            finally { if (held) Monitor.Exit(_amLock); }
            return why;
        }

        /// <summary>
        /// Non-positive and NaN input give 0. Otherwise rounds up with 1e-9 slack, so noise like
        /// 4.0000000001 stays 4; with pack above 1 it rounds up again to whole packs, so 7.2 with
        /// pack 6 becomes 8, then 12.
        /// </summary>
        private static double AmRound(double x, int pack)
        {
            if (!(x > 0)) return 0;
            double r = Math.Ceiling(x - 1e-9);
            if (pack > 1) r = Math.Ceiling(r / pack - 1e-9) * pack;
            return r;
        }

        /// <summary>
        /// Applies rows to in-memory products under _prodIdxLock and returns how many changed.
        /// Applying skips hand-set ids and no-op rows and stores the old values in each row before
        /// overwriting. Undoing restores those stored values only where the product still holds
        /// exactly the values the run set, so later edits are kept.
        /// </summary>
        private int AmApplyBatch(List<AmRow> rows, bool undo, Dictionary<string, string> hand, StreamWriter log, List<string> group)
        {
            AmYield();
            int done = 0; string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            List<AmRow> kept = log == null ? null : new List<AmRow>(rows.Count);
            List<string> lines = new List<string>(rows.Count);
            List<ProdLite> handed = null;
            bool held = false;
            try
            {
                Monitor.Enter(_prodIdxLock, ref held);
                for (int i = 0; i < rows.Count; i++)
                {
                    AmRow r = rows[i];
                    ProdLite p = null;
                    if (_prodById != null) _prodById.TryGetValue(r.Id.ToString(CultureInfo.InvariantCulture), out p);
                    // Products missing from the index or marked Gone are skipped and not counted.
                    if (p == null || p.Gone) continue;
                    double mn, mx; bool has;
                    if (undo)
                    {
                        if (!(Math.Abs(p.MinStock - r.NMin) < 1e-9 && p.HasMaxStock && Math.Abs(p.MaxStock - r.NMax) < 1e-9)) continue;
                        mn = r.OMin; has = r.OHas; mx = r.OHas ? r.OMax : 0;
                        // Reverted products are collected here and marked "undo" by AmMarkHandList
                        // after the index lock is released.
                        handed = AmHandAdd(handed, p);
                    }
                    else
                    {
                        if (hand != null && hand.ContainsKey(r.Id.ToString(CultureInfo.InvariantCulture))) continue;
                        r.OMin = p.MinStock; r.OHas = p.HasMaxStock; r.OMax = p.HasMaxStock ? p.MaxStock : 0;
                        mn = r.NMin; has = true; mx = r.NMax;
                        if (Math.Abs(r.OMin - mn) < 1e-9 && r.OHas && Math.Abs(r.OMax - mx) < 1e-9) continue;
                    }
                    p.MinStock = mn; p.HasMaxStock = has; p.MaxStock = has ? mx : 0;
                    StringBuilder sb = new StringBuilder(160);
                    sb.Append("{\"importUpsert\":true,\"id\":").Append(p.Id);
                    if ((p.Barcode ?? "").Length > 0) sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(p.Barcode));
                    if ((p.Uid ?? "").Length > 0) sb.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(p.Uid));
                    sb.Append(",\"minStock\":").Append(AmNum(mn));
                    // A cleared max is written as JSON null.
                    sb.Append(",\"maxStock\":").Append(has ? AmNum(mx) : "null");
                    sb.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(now));
                    sb.Append('}');
                    lines.Add(sb.ToString());
                    if (kept != null) kept.Add(r);
                    done++;
                }
            }
            finally { if (held) Monitor.Exit(_prodIdxLock); }
            if (handed != null) { try { AmMarkHandList(handed, "undo"); } catch { } }
            // After the index lock is released, the lines are adopted into live products under
            // _liveLock, with the revision bumped, then added to group for a later broadcast.
            if (lines.Count > 0)
            {
                try { TouchProdIdxRev(); } catch { }
                bool rvd = false;
                try { Monitor.Enter(_liveLock, ref rvd); AdoptLiveProductsLocked(lines); _liveMemRev++; }
                finally { if (rvd) Monitor.Exit(_liveLock); }
                group.AddRange(lines);
            }
            if (kept != null && kept.Count > 0)
            {
                // Only rows that were actually applied reach the run log, each carrying its old
                // values for undo.
                for (int i = 0; i < kept.Count; i++) AmRowLine(log, kept[i]);
                log.Flush();
            }
            // Since a batch adds at most 200 lines, a group can reach 1199 lines before it is
            // sent.
            if (group.Count >= 1000) AmFlushGroup(group);
            return done;
        }

        // ONE inbox line carries many products: push it once, fan it out once,
        // notify once; fold into the core once a merge is due.
        private void AmFlushGroup(List<string> group)
        {
            if (group.Count == 0) return;
            // All lines go into one products array, and group is cleared so the caller keeps
            // reusing the same list.
            string payload = "{\"products\":[" + string.Join(",", group.ToArray()) + "]}";
            group.Clear();
            NotifyLiveIngest(payload);
            // The peer push runs on the thread pool with failures swallowed, so the pass never
            // waits on peers.
            ThreadPool.QueueUserWorkItem(delegate { try { PushIngestToPeers(payload, ""); } catch { } });
            int cnt;
            bool held = false;
            try { Monitor.Enter(_liveLock, ref held); cnt = _liveProducts.Count; }
            finally { if (held) Monitor.Exit(_liveLock); }
            // Once live products reach AmMergeAt, the caller blocks until a merge finishes.
            if (cnt >= AmMergeAt) AmMergeAndWait();
        }

        // ---- undo ---------------------------------------------------------
        private string AmUndoStart(string runId)
        {
            AmRun run;
            bool held = false;
            try
            {
                Monitor.Enter(_amLock, ref held);
                AmEnsureLoadedLocked();
                // Only the latest run can be undone: an empty runId means that run, and any other
                // id returns "not_last".
                run = _amRuns.Count > 0 ? _amRuns[_amRuns.Count - 1] : null;
                if (run == null) return "none";
                if (runId.Length > 0 && runId != run.Id) return "not_last";
                if (run.Undone) return "undone";
            }
            finally { if (held) Monitor.Exit(_amLock); }
            try { EnsureProductIndex(); } catch { }
            if (!_prodIdxReady) return "index";
            // Shares _amBusy with AmRunNow and returns "" once started; the background thread
            // clears state and the flag even if the undo throws.
            if (Interlocked.CompareExchange(ref _amBusy, 1, 0) != 0) return "busy";
            _amState = "undo";
            new Thread(delegate()
            {
                try { AmUndoRun(run); }
                catch { }
                finally { _amState = ""; Interlocked.Exchange(ref _amBusy, 0); }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "TORRELOR-AUTO-MINMAX-UNDO" }.Start();
            return "";
        }

        private void AmUndoRun(AmRun run)
        {
            int done = 0, n = 0;
            List<AmRow> batch = new List<AmRow>(200);
            List<string> group = new List<string>(1000);
            // Lines AmRowParse rejects are skipped; a log that can't be opened throws out of here,
            // and the run is then not marked undone.
            using (StreamReader rd = new StreamReader(new FileStream(AmRunFile(run.Id), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8))
            {
                string ln;
                while ((ln = rd.ReadLine()) != null)
                {
                    AmRow r = AmRowParse(ln);
                    if (r == null) continue;
                    n++; batch.Add(r);
                    if (batch.Count >= 200) { done += AmApplyBatch(batch, true, null, null, group); batch = new List<AmRow>(200); }
                }
            }
            if (batch.Count > 0) done += AmApplyBatch(batch, true, null, null, group);
            AmFlushGroup(group);
            try { ScheduleLiveMerge(true); } catch { }
            bool held = false;
            try
            {
                Monitor.Enter(_amLock, ref held);
                // UndoSkip counts logged rows that weren't reverted, such as products gone or
                // changed since the run.
                run.Undone = true; run.UndoneAt = AmNow(); run.UndoneN = done; run.UndoSkip = n - done;
                AmSaveRunsLocked();
            }
            finally { if (held) Monitor.Exit(_amLock); }
        }

        private string AmRepFile(string id) { return Path.Combine(StoreDir(), "auto-minmax-rep-" + id + ".txt"); }

        // ---- windows ------------------------------------------------------
        private static AmWin AmWinOf(DateTime today, string from8)
        {
            AmWin w = new AmWin();
            // Shifts DayOfWeek so Monday is 0 and Sunday 6. On a Wednesday dow is 2, so last week
            // runs from 9 days back (Monday) to 3 days back (Sunday).
            int dow = ((int)today.DayOfWeek + 6) % 7;
            DateTime mon = today.AddDays(-dow), prev = mon.AddDays(-7);
            w.LwFrom = RptYmd(prev); w.LwTo = RptYmd(mon.AddDays(-1));
            DateTime m1 = new DateTime(today.Year, today.Month, 1);
            // Last week and last month are full calendar periods that end before the current week
            // and month.
            w.LmFrom = RptYmd(m1.AddMonths(-1)); w.LmTo = RptYmd(m1.AddDays(-1));
            // W1 is the last 28 days including today, and W0 the 28 days before that.
            w.W1From = RptYmd(today.AddDays(-27)); w.W0From = RptYmd(today.AddDays(-55)); w.W0To = RptYmd(today.AddDays(-28));
            // Start is the earliest of the passed start and the two calendar windows, so the scan
            // reaches every window.
            string lo = from8;
            if (string.CompareOrdinal(w.LwFrom, lo) < 0) lo = w.LwFrom;
            if (string.CompareOrdinal(w.LmFrom, lo) < 0) lo = w.LmFrom;
            w.Start = lo;
            return w;
        }
        private static bool AmIn(string ymd, string a, string b) { return string.CompareOrdinal(ymd, a) >= 0 && string.CompareOrdinal(ymd, b) <= 0; }
        private static void AmWinAdd(AmWin w, AmAcc a, string ymd, double q)
        {
            if (AmIn(ymd, w.LwFrom, w.LwTo)) a.Lw += q;
            if (AmIn(ymd, w.LmFrom, w.LmTo)) a.Lm += q;
            // W1 has no upper bound here because AmScanSales passes only dates up to today; W0
            // counts a sale only when W1 didn't.
            if (string.CompareOrdinal(ymd, w.W1From) >= 0) a.W1 += q;
            else if (AmIn(ymd, w.W0From, w.W0To)) a.W0 += q;
        }

        private AmRepWriter AmRepOpen(string runId, AmCfg cfg, AmWin win)
        {
            AmRepWriter w = new AmRepWriter();
            try
            {
                Directory.CreateDirectory(StoreDir());
                // If the file can't be created, W stays null and every later put and close becomes
                // a no-op.
                w.W = new StreamWriter(new FileStream(AmRepFile(runId), FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
                w.W.Write("#TORRELOR auto-minmax report v1\t" + runId + "\t" + AmNum(cfg.MinW) + "\t" + AmNum(cfg.MaxW) + "\t"
                    + win.LwFrom + "\t" + win.LwTo + "\t" + win.LmFrom + "\t" + win.LmTo + "\t" + AmNow() + "\n");
            }
            catch { w.W = null; }
            return w;
        }

        private static string AmF(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        private void AmRepPut(AmRepWriter r, ProdLite p, AmAcc c, double week, string st, AmCfg cfg)
        {
            if (r == null || r.W == null) return;
            try
            {
                int pk = p.PackQty > 1 ? p.PackQty : 0;
                string cMn = "", cMx = "";
                // A suggestion is shown for "auto" and "hand" rows with a positive rate, computed
                // as in the apply step; hand rows show one though it is never applied.
                if ((st == "auto" || st == "hand") && week > 0)
                {
                    double a = AmRound(week * cfg.MinW, pk), b = AmRound(week * cfg.MaxW, pk);
                    if (b < a) b = a;
                    cMn = AmNum(a); cMx = AmNum(b);
                }
                string nm = (p.Name ?? "").Length > 0 ? p.Name : (p.NameZh ?? "");
                StreamWriter s = r.W;
                // Writes 17 tab-separated fields: id, barcode, name, last week, last month, rate,
                // W1, W0, current min and max, suggested min and max, pack, status, category, sub.
                s.Write("P\t"); s.Write(p.Id); s.Write('\t'); s.Write(AmClean(p.Barcode ?? "")); s.Write('\t'); s.Write(AmClean(nm)); s.Write('\t');
                s.Write(AmF(c.Lw)); s.Write('\t'); s.Write(AmF(c.Lm)); s.Write('\t'); s.Write(week.ToString("0.###", CultureInfo.InvariantCulture)); s.Write('\t');
                s.Write(AmF(c.W1)); s.Write('\t'); s.Write(AmF(c.W0)); s.Write('\t'); s.Write(AmNum(p.MinStock)); s.Write('\t');
                s.Write(p.HasMaxStock ? AmNum(p.MaxStock) : ""); s.Write('\t'); s.Write(cMn); s.Write('\t'); s.Write(cMx); s.Write('\t'); s.Write(pk); s.Write('\t');
                s.Write(st); s.Write('\t'); s.Write(AmClean(p.Category ?? "")); s.Write('\t'); s.Write(AmClean(p.Sub ?? "")); s.Write('\n');
                // Flushes once every 256 rows.
                if ((++r.N & 255) == 0) s.Flush();
            }
            catch { }
        }

        private void AmRepClose(AmRepWriter r)
        {
            if (r == null || r.W == null) return;
            try { r.W.Flush(); r.W.Dispose(); } catch { }
            r.W = null;
            bool held = false;
            // After the file is closed, _amRep is cleared under _amRepLock.
            try { Monitor.Enter(_amRepLock, ref held); _amRep = null; }
            finally { if (held) Monitor.Exit(_amRepLock); }
        }

        // one report row; null on anything malformed
        private static AmRepRow AmRepParse(string line)
        {
            if (line == null || !line.StartsWith("P\t", StringComparison.Ordinal)) return null;
            string[] f = line.Split('\t');
            // Rows with fewer than 16 fields are rejected; the last column is read only if
            // present.
            if (f.Length < 16) return null;
            AmRepRow r = new AmRepRow();
            int.TryParse(f[1], out r.Id);
            r.Bc = f[2]; r.Name = f[3];
            r.Lw = AmParse(f[4], 0); r.Lm = AmParse(f[5], 0); r.Week = AmParse(f[6], 0);
            r.W1 = AmParse(f[7], 0); r.W0 = AmParse(f[8], 0);
            // Fields 9 and 10 hold the product's levels at report time, and an empty max means it
            // had none.
            r.CMin = AmParse(f[9], 0); r.CHas = f[10].Length > 0; r.CMax = AmParse(f[10], 0);
            // The suggested levels become -1 when empty, as for rows with no suggestion.
            r.SMin = f[11].Length > 0 ? AmParse(f[11], 0) : -1; r.SMax = f[12].Length > 0 ? AmParse(f[12], 0) : -1;
            int.TryParse(f[13], out r.Pack);
            r.St = f[AmKeepReps];
            r.C1 = f.Length > 15 ? f[15] : ""; r.C2 = f.Length > 16 ? f[16] : "";
            return r;
        }
    }
}
