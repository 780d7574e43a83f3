/*
 * Answers batch sales lookups over a shared in-memory sales aggregate and builds a list of
 * products not sold within a window of days. Sales noted by PlNoteSale go into a fixed 512-slot
 * ring with a running sequence number. Each reader takes _soldAllLock and calls PlCatchUpLocked to
 * fold ring entries it has not seen into the aggregate. It then extends the id and barcode index
 * maps from _soldMapN before looking up keys. HandleProductsSold sums quantities per key,
 * HandleProductLast reports the latest sale time per key, and PcCompute joins last-sale days with
 * the product list and arrival dates, caching its result by criteria and ring sequence. When the
 * sales source stamp differs from the one recorded at the last scan and enough time has passed,
 * each path queues a background rescan.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using collections = System.Collections;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Ring capacity; a reader more than this many sales behind loses the oldest ones and
        /// queues a full rescan instead.
        /// </summary>
        private const int PlRingCap = 512;
        /// <summary>
        /// Upper bound on keys accepted by HandleProductLast, counted across the k and ids
        /// parameters together.
        /// </summary>
        private const int PlLastKeys = 60;

        /// <summary>
        /// Sums sold quantity per requested key from the shared aggregate, running the first full
        /// scan inline if none exists yet. Matching happens under _soldAllLock, and the JSON reply
        /// is built from the copied slots after the lock is released.
        /// </summary>
        private HttpRes HandleProductsSold(HttpReq req)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Keys come from the comma-separated k query value. Empty entries are dropped but
            // entries are not trimmed here, and each key's text is echoed back as k in its output
            // row.
            var kq = QueryVal(req != null ? req.Path : "", "k") ?? "";
            var ks = kq.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (ks.Length == 0)
                return Json(400, "{\"ok\":false,\"error\":\"k\"}");
            // Only the first 40 keys are answered; extra keys are ignored rather than rejected, so
            // there may be fewer rows than keys sent.
            int batchN = Math.Min(ks.Length, 40);
            bool scanDone = false;
            // Double-checked locking: the outer null test avoids the gate on the common path, and
            // the inner one stops two first requests from both running the full scan. If the scan
            // cannot read everything, the request reports ready false and nothing is swapped in,
            // so the next call retries.
            if (_soldAll == null) lock (_soldAllGate)
            {
                if (_soldAll == null)
                {
                    long t0, b0; bool gotAll;
                    var agg = SoldScanAll(out t0, out b0, out gotAll);
                    if (!gotAll)
                        return Json(200, "{\"ok\":false,\"ready\":false}");
                    SoldSwapIn(agg, t0, b0);
                    // Marks that this request produced a fresh aggregate, so the rescan check at
                    // the end does not queue another one right away.
                    scanDone = true;
                }
            }
            // The stamp's ticks and bytes are read before the lock is taken and compared inside it
            // with the values stored at the last scan to decide on a rescan.
            string soldStamp; long curTicks, curBytes;
            SoldSalesStamp(out soldStamp, out curTicks, out curBytes);
            string liveSig;
            // Taken outside _soldAllLock; the signature lets the locked section skip refolding
            // when the live set has not changed since it was last folded.
            var liveSales = SoldLiveCopy(out liveSig);
            var soldRules = new SoldRule[batchN];
            for (int bi = 0; bi < batchN; bi++)
                soldRules[bi] = SoldBatchRule(ks[bi]);
            var hitSets = new List<int>[batchN];
            var keyIds = new List<string>();
            var keyBcs = new List<string>();
            var keyQty = new List<double>();
            // Maps an aggregate row to its slot in keyIds, keyBcs and keyQty, so a row matched by
            // several keys is copied once and shared.
            var posFirst = new Dictionary<int, int>();
            var raw = new StringBuilder(64 + batchN * 48);
            long ms = 0; int docs = 0;
            bool needRescan;
            lock (_soldAllLock)
            {
                var agg = _soldAll;
                // Folds ring entries this aggregate has not seen before the lookups, so sales
                // noted since the last read are counted.
                PlCatchUpLocked(agg);
                if (!string.Equals(liveSig, _soldAllLiveSig, StringComparison.Ordinal))
                {
                    // A sale that throws while folding is skipped, so one bad record cannot fail
                    // the whole request.
                    for (int li = 0; li < liveSales.Count; li++)
                    {
                        try { ShopTicketSync.AddSaleJsonToSupAgg(liveSales[li], "", "", agg); }
                        catch { /* 略過壞交易 */ }
                    }
                    // Both per-sale collections are emptied after the fold, the same step
                    // PlCatchUpLocked takes after its own fold.
                    agg.SalePos.Clear(); agg.SaleNeg.Clear();
                    _soldAllLiveSig = liveSig;
                }
                int kn = agg.KeyId.Count;
                // The index maps are built lazily and then grown incrementally: only rows from
                // _soldMapN up to the current row count are added, so each row is indexed once.
                // Ids are trimmed and matched exactly, while barcodes are trimmed and lower-cased,
                // so lookups must lower-case too.
                if (_soldById == null)
                {
                    _soldById = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                    _soldByBc = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                    _soldMapN = 0;
                }
                for (int j = _soldMapN; j < kn; j++)
                {
                    SoldMapAdd(_soldById, (agg.KeyId[j] ?? "").Trim(), j);
                    SoldMapAdd(_soldByBc, (agg.KeyBc[j] ?? "").Trim().ToLowerInvariant(), j);
                }
                _soldMapN = kn;
                // Each key's rule may yield several ids, codes and a short code; every match adds
                // the matching rows' slots to that key's own hit list.
                for (int bi = 0; bi < batchN; bi++)
                {
                    var hits = new List<int>(4);
                    hitSets[bi] = hits;
                    var rule = soldRules[bi];
                    foreach (var kid in rule.Ids)
                    {
                        List<int> rows;
                        if (_soldById.TryGetValue(kid, out rows))
                            SoldBatchTake(agg, rows, hits, posFirst, keyIds, keyBcs, keyQty);
                    }
                    foreach (var cd in rule.Codes)
                    {
                        List<int> rows;
                        if (_soldByBc.TryGetValue(cd.ToLowerInvariant(), out rows))
                            SoldBatchTake(agg, rows, hits, posFirst, keyIds, keyBcs, keyQty);
                    }
                    if (rule.ShortCode.Length > 0)
                    {
                        List<int> rows;
                        if (_soldByBc.TryGetValue(rule.ShortCode.ToLowerInvariant(), out rows))
                            SoldBatchTake(agg, rows, hits, posFirst, keyIds, keyBcs, keyQty);
                    } 
                }

                // A rescan is wanted only when the sales source changed since the last scan and
                // more than 600000000 ticks, which is 60 seconds, have passed since that scan.
                needRescan = (curTicks != _soldAllTicks || curBytes != _soldAllBytes) &&
                    DateTime.UtcNow.Ticks - _soldAllAtUtc > 600000000L;
                // Copied while locked, so the reply does not read the aggregate after the lock is
                // released.
                ms = agg.ScanMs; docs = agg.Docs;
            }
            raw.Append("{\"ok\":true,\"ready\":true,\"rows\":[");
            for (int bi = 0; bi < batchN; bi++)
            {
                double sum = 0;
                var hits = hitSets[bi];
                for (int hk = 0; hk < hits.Count; hk++)
                {
                    int rw = hits[hk];
                    // Rows found by the looser map lookup are checked again with the rule's Hit
                    // test on the copied id and barcode before their quantity counts.
                    if (!soldRules[bi].Hit(keyIds[rw], keyBcs[rw]))
                        continue;
                    sum += keyQty[rw];
                }
                if (bi > 0) raw.Append(',');
                // Example: for k=A,B, where A matches slots with quantities 2 and 1.5 and B
                // matches nothing, the reply holds A with sold 3.5 and B with sold 0, each
                // formatted by SupNum with 3 as its second argument.
                raw.Append("{\"k\":").Append(JsonQuote(ks[bi])).Append(",\"sold\":").Append(SupNum(sum, 3)).Append('}');
            }
            raw.Append(']');
            raw.Append(",\"scanMs\":").Append(ms);
            raw.Append(",\"docs\":").Append(docs);
            // Skipped when this request has just run the first scan, since that aggregate is
            // already current.
            if (needRescan && !scanDone)
                SoldRescanInBackground();
            raw.Append(",\"ms\":").Append(sw.ElapsedMilliseconds);
            raw.Append('}');
            return Json(200, raw.ToString());
        }

        /// <summary>
        /// Appends one sale record to the ring under _plLock. The slot is seq modulo 512, so entry
        /// 512 overwrites entry 0. Null or empty records are ignored and do not advance the
        /// sequence.
        /// </summary>
        private void PlNoteSale(string s)
        {
            if (String.IsNullOrEmpty(s)) return;
            lock (_plLock)
            {
                _plRing[(int)(_plSeq % PlRingCap)] = s;
                _plSeq++;
            }
        }

        /// <summary>
        /// Reads the sequence under _plLock, the same lock writers hold; PcCompute uses the value
        /// as part of its cache check.
        /// </summary>
        private long PlSeqNow() { lock (_plLock) return _plSeq; }

        /// <summary>
        /// Every caller here holds _soldAllLock. Pending ring entries are copied under _plLock and
        /// folded only after it is released, so writers are not blocked during the fold.
        /// </summary>
        private void PlCatchUpLocked(ShopTicketSync.SupSalesAgg agg)
        {
            if (agg == null) return;
            List<string> pending;
            long seq;
            bool overflow;
            lock (_plLock)
            {
                seq = _plSeq;
                // Nothing new has arrived since this aggregate's last catch-up.
                if (seq <= agg.PlSeq) return;
                // If the gap exceeds the ring size, the oldest entries were overwritten and only
                // the last 512 can be read. Example: agg.PlSeq 100 and seq 700 give a gap of 600,
                // so from is 188 and 512 entries are copied; the other 88 are lost and a rescan is
                // queued.
                overflow = seq - agg.PlSeq > PlRingCap;
                long from = overflow ? seq - PlRingCap : agg.PlSeq;
                pending = new List<string>((int)(seq - from));
                for (long f = from; f < seq; f++)
                    pending.Add(_plRing[(int)(f % PlRingCap)]);
            }
            for (int g = 0; g < pending.Count; g++)
            {
                try { ShopTicketSync.AddSaleJsonToSupAgg(pending[g], "", "", agg); }
                catch { }
            }
            agg.SalePos.Clear(); agg.SaleNeg.Clear();
            // Recorded after the fold, so a later call starts at the next unseen entry.
            agg.PlSeq = seq;
            if (overflow)
            {
                try { SoldRescanInBackground(); } catch { }
            }
        }

        /// <summary>
        /// Starts at most one boot thread for the life of the process; it waits AmMergeAt, then
        /// queues a rescan only if no aggregate exists by then.
        /// </summary>
        private void PlBootStart()
        {
            if (Interlocked.Exchange(ref _plBootStarted, 1) != 0) return;
            var t = new Thread(delegate () { try { Thread.Sleep(AmMergeAt); if (_soldAll == null) SoldRescanInBackground(); } catch { } });
            t.IsBackground = true; t.Name = "TORRELOR-PROD-LAST";
            try { t.Priority = ThreadPriority.BelowNormal; } catch { }
            t.Start();
        }

        /// <summary>
        /// Runs EnsureProductIndex on a low-priority background thread, one run at a time. The flag
        /// is reset in finally, so after a run ends a later call may start another.
        /// </summary>
        private void PlKickProdIndex()
        {
            if (Interlocked.Exchange(ref _plIdxKick, 1) != 0) return;
            var t = new Thread(delegate() { try { try { EnsureProductIndex(); } catch { } } finally { Interlocked.Exchange(ref _plIdxKick, 0); } });
            t.IsBackground = true; t.Name = "TORRELOR-PROD-LAST-IDX";
            try { t.Priority = ThreadPriority.BelowNormal; } catch { }
            t.Start();
        }

        /// <summary>
        /// Adds trimmed non-empty comma parts until parts holds PlLastKeys entries. Because the
        /// count is checked on the shared list, the limit spans every call that fills it.
        /// </summary>
        private static void PlSplitAdd(List<string> parts, string raw)
        {
            if (String.IsNullOrEmpty(raw)) return;
            var seg = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < seg.Length && parts.Count < PlLastKeys; i++)
            {
                string s = seg[i].Trim();
                if (s.Length > 0) parts.Add(s);
            }
        }

        /// <summary>
        /// Reports, for each key, the latest recorded sale time among matching aggregate rows.
        /// Unlike HandleProductsSold it never scans inline: with no aggregate it queues a rescan,
        /// and with no product index it starts the index build, answering ready false in both
        /// cases.
        /// </summary>
        private HttpRes HandleProductLast(HttpReq req)
        {
            var sw = Stopwatch.StartNew();
            string path = req != null ? req.Path : "";
            var picked = new List<string>();
            // Keys from k come first, then keys from ids, up to 60 in total; output rows follow
            // that order.
            PlSplitAdd(picked, QueryVal(path, "k") ?? "");
            PlSplitAdd(picked, QueryVal(path, "ids") ?? "");
            if (picked.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"ids\"}");
            if (_soldAll == null)
            {
                try { SoldRescanInBackground(); } catch { }
                return Json(200, "{\"ok\":true,\"ready\":false}");
            }
            if (!_prodIdxReady)
            {
                PlKickProdIndex();
                return Json(200, "{\"ok\":true,\"ready\":false,\"idx\":false}");
            }
            int pn = picked.Count;
            var pRules = new SoldRule[pn];
            for (int j = 0; j < pn; j++)
                pRules[j] = SoldBatchRule(picked[j]);
            var hitSets = new List<int>[pn];
            var keyIds = new List<string>();
            var keyBcs = new List<string>();
            var keyTs = new List<long>();
            var keyAts = new List<string>();
            var posFirst = new Dictionary<int, int>();
            string soldStamp; long curTicks, curBytes;
            SoldSalesStamp(out soldStamp, out curTicks, out curBytes);

            bool need线上掃描;
            long t0; int docs;
            lock (_soldAllLock)
            {
                var agg = _soldAll;
                // Same catch-up and incremental index growth as HandleProductsSold, but live sales
                // are not folded on this path.
                PlCatchUpLocked(agg);
                int kn = agg.KeyId.Count;
                if (_soldById == null)
                {
                    _soldById = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                    _soldByBc = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                    _soldMapN = 0;
                }
                for (int j = _soldMapN; j < kn; j++)
                {
                    SoldMapAdd(_soldById, (agg.KeyId[j] ?? "").Trim(), j);
                    SoldMapAdd(_soldByBc, (agg.KeyBc[j] ?? "").Trim().ToLowerInvariant(), j);
                }
                _soldMapN = kn;

                for (int j = 0; j < pn; j++)
                {
                    var hits = new List<int>(4);
                    hitSets[j] = hits;
                    var rule = pRules[j];
                    foreach (var kid in rule.Ids)
                    {
                        List<int> rows;
                        if (_soldById.TryGetValue(kid, out rows))
                            PlTake(agg, rows, hits, posFirst, keyIds, keyBcs, keyTs, keyAts);
                    }
                    foreach (var cd in rule.Codes)
                    {
                        List<int> rows;
                        if (_soldByBc.TryGetValue(cd.ToLowerInvariant(), out rows))
                            PlTake(agg, rows, hits, posFirst, keyIds, keyBcs, keyTs, keyAts);
                    }
                    if (rule.ShortCode.Length > 0)
                    {
                        List<int> rows;
                        if (_soldByBc.TryGetValue(rule.ShortCode.ToLowerInvariant(), out rows))
                            PlTake(agg, rows, hits, posFirst, keyIds, keyBcs, keyTs, keyAts);
                    }
                }

                // 6000000000 ticks is 600 seconds, so this path waits ten minutes after the last
                // scan, rather than the one minute used by HandleProductsSold.
                need线上掃描 = (curTicks != _soldAllTicks || curBytes != _soldAllBytes) &&
                               DateTime.UtcNow.Ticks - _soldAllAtUtc > 6000000000L;
                t0 = agg.ScanMs; docs = agg.Docs;
            }
            {
                var raw = new StringBuilder(ProdCodeMaxLen + pn * 64);
                raw.Append("{\"ok\":true,\"ready\":true,\"rows\":[");
                for (int bi = 0; bi < pn; bi++)
                {
                    long best = 0L; string bestAt = "";
                    var hits = hitSets[bi];
                    for (int hk = 0; hk < hits.Count; hk++)
                    {
                        int rw = hits[hk];
                        // A slot with neither a millisecond time nor a text time carries no sale
                        // time and cannot win.
                        if (keyAts[rw].Length == 0 && keyTs[rw] <= 0) continue;
                        if (!pRules[bi].Hit(keyIds[rw], keyBcs[rw])) continue;
                        // A larger ms wins. A slot with a text time replaces a best that has none,
                        // even at a smaller ms. At equal ms the ordinally larger text wins.
                        // Example: slots (ms 5, at empty) then (ms 3, at text) end with ms 3 and
                        // that text.
                        if (keyTs[rw] > best || (bestAt.Length == 0 && keyAts[rw].Length > 0)
                            || (keyTs[rw] == best && String.CompareOrdinal(keyAts[rw], bestAt) > 0))
                        { best = keyTs[rw]; bestAt = keyAts[rw]; }
                    }
                    if (bi > 0) raw.Append(',');
                    // Keys with no winning slot report an empty at and ms 0.
                    raw.Append("{\"k\":").Append(JsonQuote(picked[bi]))
                       .Append(",\"at\":").Append(JsonQuote(bestAt))
                       .Append(",\"ms\":").Append(best.ToString(CultureInfo.InvariantCulture))
                       .Append('}');
                }
                raw.Append("],\"scanMs\":").Append(t0);
                raw.Append(",\"docs\":").Append(docs);
                if (need线上掃描)
                    try { SoldRescanInBackground(); } catch { }
                raw.Append(",\"ms\":").Append(sw.ElapsedMilliseconds);
                raw.Append('}');
                return Json(200, raw.ToString());
            }
        }

        /// <summary>
        /// Copies each listed aggregate row into the parallel output lists once, keyed by row in
        /// at, and records its slot in mine without duplicates. LastMs and LastAt may be shorter
        /// than KeyId, so missing entries default to 0 and empty text.
        /// </summary>
        private static void PlTake(ShopTicketSync.SupSalesAgg a, List<int> l,
                                   List<int> mine, Dictionary<int, int> at,
                                   List<string> ids, List<string> bcs,
                                   List<long> ms, List<string> ats)
        {
            for (int k = 0; k < l.Count; k++)
            {
                int row = l[k];
                int slot;
                if (!at.TryGetValue(row, out slot))
                {
                    slot = ids.Count;
                    at[row] = slot;
                    ids.Add(a.KeyId[row] ?? "");
                    bcs.Add(a.KeyBc[row] ?? "");
                    ms.Add(row < a.LastMs.Count ? a.LastMs[row] : 0L);
                    ats.Add(row < a.LastAt.Count ? (a.LastAt[row] ?? "") : "");
                }
                // Contains scans the key's list linearly, so a row reached through both an id and
                // a barcode is still added only once.
                if (!mine.Contains(slot)) mine.Add(slot);
            }
        }

        /// <summary>
        /// Routes /api/prod-clean/ operations by the path suffix after that prefix and by the HTTP
        /// method. Requests not on the local loop get 403 and a slave hub gets an error, both
        /// before any operation runs. An exception from an operation is logged with its type and
        /// message and returned as a 200 failure; an unknown op or wrong method gets 404.
        /// </summary>
        private HttpRes HandleProdClean(HttpReq req, string path, string method, bool loop)
        {
            if (!loop) return Json(403, "{\"ok\":false,\"error\":\"local_only\"}");
            if (HubKind() == "slave") return Json(200, "{\"ok\":false,\"error\":\"slave\"}");
            string op = path.Substring("/api/prod-clean/".Length);
            try
            {
                if (op == "scan" && method == "GET") return PcScan(req);
                if (op == "opts" && method == "GET") return PcOpts();
                if (op == "delete" && method == "POST") return PcDelete(req);
                if (op == "bin" && method == "GET") return PcBin();
                if (op == "bin-items" && method == "GET") return PcBinItems(req);
                if (op == "restore" && method == "POST") return PcRestore(req);
                if (op == "bin-set" && method == "POST") return PcBinSet(req);
            }
            catch (Exception ex)
            {
                try { BootLog.Mark("[prod-clean] " + op + " " + ex.GetType().Name + " " + ex.Message); } catch { }
                return Json(200, "{\"ok\":false,\"error\":\"fail\"}");
            }
            return Json(404, "{\"ok\":false,\"error\":\"op\"}");
        }

        /// <summary>
        /// Builds criteria from query parameters. days is used only when it parses within 30 to
        /// 36500; otherwise PcCrit keeps its own default. noIn is on unless given as 0, stock is on
        /// only when given as 1, and q is lower-cased for the ordinal substring match in PcCompute.
        /// </summary>
        private static PcCrit PcCritFromQuery(string pq)
        {
            var c = new PcCrit();
            int dd;
            if (int.TryParse(QueryVal(pq, "days") ?? "", NumberStyles.Integer,
                CultureInfo.InvariantCulture, out dd) && dd >= 30 && dd <= 36500)
                c.Days = dd;
            c.NoIn = (QueryVal(pq, "noIn") ?? "1") != "0";
            c.WithStock = (QueryVal(pq, "stock") ?? "0") == "1";
            c.Before = PcDay(QueryVal(pq, "before") ?? "");
            c.Sup = (QueryVal(pq, "sup") ?? "").Trim();
            c.Cat = (QueryVal(pq, "cat") ?? "").Trim();
            c.Q = (QueryVal(pq, "q") ?? "").Trim().ToLowerInvariant();
            return c;
        }

        /// <summary>
        /// JSON counterpart of PcCritFromQuery; it reads from a crit sub-object when present, else
        /// from the whole body.
        /// </summary>
        private static PcCrit PcCritFromJson(string raw)
        {
            var c = new PcCrit();
            var src = LsSubObject(raw, "crit");
            if (String.IsNullOrEmpty(src)) src = raw ?? "";
            int dd;
            // Quotes are trimmed, so days is accepted both as a bare number and as a quoted one.
            string ds = ShopTicketSync.JsonBare(src, "days").Trim(new[] { '"' });
            if (int.TryParse(ds, NumberStyles.Integer, CultureInfo.InvariantCulture, out dd)
                && dd >= 30 && dd <= 36500) c.Days = dd;
            string ns = ShopTicketSync.JsonBare(src, "noIn").Trim(new[] { '"' });
            // A missing noIn leaves it on, and only false or 0 turn it off; stock, by contrast,
            // needs true or 1 to turn on.
            c.NoIn = !(ns == "false" || ns == "0");
            string ss = ShopTicketSync.JsonBare(src, "stock").Trim(new[] { '"' });
            c.WithStock = ss == "true" || ss == "1";
            c.Before = PcDay(ShopTicketSync.JsonStr(src, "before") ?? "");
            c.Sup = (ShopTicketSync.JsonStr(src, "sup") ?? "").Trim();
            c.Cat = (ShopTicketSync.JsonStr(src, "cat") ?? "").Trim();
            c.Q = (ShopTicketSync.JsonStr(src, "q") ?? "").Trim().ToLowerInvariant();
            return c;
        }

        /// <summary>
        /// Returns the first ten characters when they parse exactly as yyyy-MM-dd, else empty. A
        /// timestamp with a time part therefore reduces to its day, and a shorter or malformed
        /// value gives empty.
        /// </summary>
        private static string PcDay(string s)
        {
            s = (s ?? "").Trim(); if (s.Length < 10) return "";
            string d = s.Substring(0, 10);
            DateTime t;
            if (!DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out t)) return "";
            return d;
        }

        /// <summary>
        /// Picks the day of the last sale for one aggregate row. A positive ms is read as Unix
        /// epoch milliseconds and converted to a local day; otherwise the day part of at is used. A
        /// row with positive quantity but no usable time gets the far-future placeholder day, which
        /// sorts after any real day and so counts as sold within any window. Empty means no sale is
        /// known.
        /// </summary>
        private static string PcSoldDay(long ms, string at, double posQty)
        {
            if (ms > 0)
            {
                try
                {
                    var e = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    var dt = e.AddMilliseconds(ms);
                    var d = dt.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    return d;
                }
                catch { }
            }
            string day = PcDay(at);
            if (day.Length > 0) return day;
            if (posQty > 0) return "9999-12-31";
            return "";
        }

        /// <summary>
        /// Keeps the latest day per key; ordinal comparison orders yyyy-MM-dd strings by date.
        /// </summary>
        private static void PcPutMax(Dictionary<string, string> m, string k, string day)
        {
            if (string.IsNullOrEmpty(k) || string.IsNullOrEmpty(day)) return;
            string prev;
            if (!m.TryGetValue(k, out prev) || string.CompareOrdinal(day, prev) > 0) m[k] = day;
        }

        /// <summary>
        /// Returns null while the aggregate or product index is missing, after starting whatever is
        /// needed to build them. Otherwise it reuses the last result when the criteria key and ring
        /// sequence match and that result is under 120 seconds old. A freshly computed result is
        /// stored as the new last result whether or not the cache was consulted.
        /// </summary>
        private PcResult PcCompute(PcCrit c, bool useCache)
        {
            if (_soldAll == null)
            {
                try { SoldRescanInBackground(); } catch { }
                return null;
            }
            if (!_prodIdxReady)
            {
                PlKickProdIndex();
                return null;
            }
            // Read before computing, so sales noted during the computation leave the stored
            // result's sequence behind and the next cached lookup recomputes.
            long seq = PlSeqNow();
            string key = c.Key();
            if (useCache)
            {
                lock (_pcLock)
                {
                    var d = _pcLast;
                    if (d != null && d.Key == key && d.Seq == seq
                        && (DateTime.UtcNow.Ticks - d.At) < 1200000000L) // 120秒夾
                        return d;
                }
            }

            var sw = Stopwatch.StartNew();
            var res = new PcResult();
            res.Key = key; res.Seq = seq;

            string[] pIds; string[] pBcs;
            long[] pMs; string[] pAt; double[] pPos;
            string soldStamp; long curTicks, curBytes; bool curSqlDone;
            SoldSalesStamp(out soldStamp, out curTicks, out curBytes);
            // Aggregate columns are copied into arrays under the lock, so the per-product work
            // below runs without holding it.
            lock (_soldAllLock)
            {
                var a = _soldAll;
                PlCatchUpLocked(a);
                int n = a.KeyId.Count;
                pIds = a.KeyId.ToArray();
                pBcs = a.KeyBc.ToArray();
                pMs = new long[n]; pAt = new string[n]; pPos = new double[n];
                for (int j = 0; j < n; j++)
                {
                    pMs[j] = j < a.LastMs.Count ? a.LastMs[j] : 0L;
                    pAt[j] = j < a.LastAt.Count ? (a.LastAt[j] ?? "") : "";
                    pPos[j] = j < a.PosQty.Count ? a.PosQty[j] : 0.0;
                }
                res.Docs = a.Docs;
                // Same ten-minute rescan rule as HandleProductLast.
                curSqlDone = (curTicks != _soldAllTicks || curBytes != _soldAllBytes)
                    && DateTime.UtcNow.Ticks - _soldAllAtUtc > 6000000000L;
            }
            if (curSqlDone)
            {
                try { SoldRescanInBackground(); } catch { }
            }

            // If the merge map cannot be loaded, ids are used as they are.
            Dictionary<string, string> merge = null;
            try { merge = SoldMergeMap(); } catch { merge = null; }
            var actAt = new Dictionary<string, string>(StringComparer.Ordinal);
            var actBc = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int row = 0; row < pIds.Length; row++)
            {
                string day = PcSoldDay(pMs[row], pAt[row], pPos[row]);
                if (day.Length == 0) continue;
                string kid = (pIds[row] ?? "").Trim().Trim('"');
                // Empty ids and id 0 are ignored. When an id resolves to a different canonical id,
                // the sale day is also credited to that canonical id.
                if (kid.Length > 0 && kid != "0")
                {
                    PcPutMax(actAt, kid, day);
                    string canon = SoldMergeResolve(merge, kid);
                    if (canon != kid) PcPutMax(actAt, canon, day);
                }
                string kbc = (pBcs[row] ?? "").Trim().ToLowerInvariant();
                if (kbc.Length > 0) PcPutMax(actBc, kbc, day);
            }

            // Barcodes of all listed products are gathered so arrival dates can be fetched in one
            // call; if that call fails, arrivals are treated as unknown.
            var visible = InsAllProducts();
            var bcs = new List<string>(visible.Count);
            for (int j = 0; j < visible.Count; j++)
            {
                string bc = (visible[j].Barcode ?? "").Trim().ToLowerInvariant();
                if (bc.Length > 0) bcs.Add(bc);
            }
            Dictionary<string, string> inMap = null;
            try { inMap = LastArrivalFor(bcs); } catch { inMap = null; }
            if (inMap == null) inMap = new Dictionary<string, string>(StringComparer.Ordinal);
            DateTime ni = DateTime.Now;
            DateTime nd = ni.Date;
            // Day window example: with Days 90, cutS is the local date 90 days before today, and a
            // sale, creation or arrival on or after cutS excludes the product.
            DateTime cut55 = nd.AddDays(-c.Days);
            string cutS = cut55.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            for (int i = 0; i < visible.Count; i++)
            {
                var p = visible[i];
                // Products marked gone or without a positive id are never listed.
                if (p == null || p.Gone || p.Id <= 0) continue;
                if (c.Sup.Length > 0 && !string.Equals((p.Supplier ?? "").Trim(), c.Sup, StringComparison.OrdinalIgnoreCase)) continue;
                if (c.Cat.Length > 0 && !string.Equals((p.Category ?? "").Trim(), c.Cat, StringComparison.OrdinalIgnoreCase)) continue;
                string cr = PcDay(p.CreatedAt);
                // Products created inside the window are skipped; an unparsable creation date does
                // not cause a skip, and Before further drops products created on or after that
                // day.
                if (cr.Length > 0 && String.CompareOrdinal(cr, cutS) >= 0) continue;
                if (c.Before.Length > 0 && cr.Length > 0 && String.CompareOrdinal(cr, c.Before) >= 0) continue;

                string at = "";
                string kid = p.Id > 0 ? p.Id.ToString(CultureInfo.InvariantCulture) : "";
                string v;
                // The last sale day is the latest one found by id, barcode, any extra code or
                // short code; all codes are lower-cased to match the actBc keys.
                if (kid.Length > 0 && actAt.TryGetValue(kid, out v)) at = v;
                string bm = (p.Barcode ?? "").Trim().ToLowerInvariant();
                if (bm.Length > 0 && actBc.TryGetValue(bm, out v) && String.CompareOrdinal(v, at) > 0) at = v;
                if (p.Codes != null)
                    for (int k = 0; k < p.Codes.Length; k++)
                    {
                        string pc = (p.Codes[k] ?? "").Trim().ToLowerInvariant();
                        if (pc.Length > 0 && actBc.TryGetValue(pc, out v) && String.CompareOrdinal(v, at) > 0) at = v;
                    }
                string sc = (p.ShortCode ?? "").Trim().ToLowerInvariant();
                if (sc.Length > 0 && actBc.TryGetValue(sc, out v) && String.CompareOrdinal(v, at) > 0) at = v;
                // A product sold within the window is skipped; an empty at means no known sale, so
                // the product stays.
                if (at.Length > 0 && String.CompareOrdinal(at, cutS) >= 0) continue;
                string inAt = "";
                if (bm.Length > 0 && inMap.TryGetValue(bm, out v)) inAt = PcDay(v);
                // With NoIn on, a product whose last arrival by barcode falls inside the window is
                // also skipped.
                if (c.NoIn && inAt.Length > 0 && String.CompareOrdinal(inAt, cutS) >= 0) continue;
                if (c.Q.Length > 0)
                {
                    // q must appear as one substring in the lower-cased joined names and barcode;
                    // it is not split into words.
                    string sev = ((p.Name ?? "") + " " + (p.NameEs ?? "") + " " + (p.NameZh ?? "")
                                 + " " + (p.Barcode ?? "")).ToLowerInvariant();
                    if (sev.IndexOf(c.Q, StringComparison.Ordinal) < 0) continue;
                }
                double onHand = p.StockShop + p.StockWh;
                // Products with stock are counted in HiddenStock and left out unless WithStock is
                // set. When they are included, their quantity and value are totalled, with a
                // non-positive cost valued at 0.
                if (onHand > 0 && !c.WithStock) { res.HiddenStock++; continue; }
                if (onHand > 0)
                {
                    res.StockN++; res.StockQty += onHand;
                    res.StockVal += onHand * (p.Cost > 0 ? p.Cost : 0.0);
                }
                res.Rows.Add(new PcRow { P = p, Sold = at, In = inAt, Cr = cr });
            }
            // Rows with the oldest or no last sale come first, since an empty Sold sorts before
            // any day. Ties go by creation day, then by id, so the order is the same across runs.
            res.Rows.Sort(delegate (PcRow a, PcRow b)
            {
                int cmp = String.CompareOrdinal(a.Sold, b.Sold);
                if (cmp != 0) return cmp;
                cmp = String.CompareOrdinal(a.Cr, b.Cr);
                if (cmp != 0) return cmp;
                return a.P.Id.CompareTo(b.P.Id);
            });
            res.Ms = sw.ElapsedMilliseconds;
            // At feeds the 120-second age check on the next cached call.
            res.At = DateTime.UtcNow.Ticks;
            lock (_pcLock) _pcLast = res;
            return res;
        }
    }
}
