/*
 * Keeps a price-change history per product in an append-only JSON-lines file and answers "lowest
 * price in the window" queries for labels. The file is read once, on first use, by a background
 * thread into an in-memory index that holds the newest 60 events per key. New events go into that
 * index and into a write queue, which a single pooled worker drains in batches, with retries and
 * requeueing on failure. Events noted while the load is still running wait in a pending list until
 * the load has merged its results. The same file also turns supplier-cost fields in ingested
 * product rows into ChRecord calls, flushes the cost-history queue the same way, and compares a
 * supplier's quoted costs against cheaper current suppliers.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // === Price 30-day low (label) ===
        string PhFile()
        {
            return Path.Combine(StoreDir(), "price-hist.jsonl");
        }

        /// <summary>
        /// Builds the index key: a trimmed id wins unless it is empty or "0"; otherwise the
        /// lower-cased barcode with a "b:" prefix, so barcode keys never collide with id keys.
        /// Example: id "0" with barcode " ABC " gives "b:abc"; if both are missing the key is ""
        /// and callers skip the event.
        /// </summary>
        static string PhKey(string id, string bc)
        {
            string i = (id ?? "").Trim();
            if (i.Length > 0 && i != "0") return i;
            string b = (bc ?? "").Trim().ToLowerInvariant();
            if (b.Length <= 0) return "";
            return "b:" + b;
        }

        void PhEnsureLoading()
        {
            // Fast path once loaded; the compare-exchange lets only the first caller start the
            // loader, and later callers return while it runs.
            if (_phReady) return;
            if (Interlocked.CompareExchange(ref _phLoadStarted, 1, 0) != 0) return;
            lock (_phLock)
            {
                // The pending list must exist before the thread starts, so lines noted during the
                // load are held back from the file while the loader reads it, and are not read
                // back and counted twice in the merge.
                if (_phPending == null) _phPending = new List<string>();
            }
            Thread t = new Thread(PhLoadRun);
            // A background, below-normal thread does not keep the process alive and does not
            // compete with the UI.
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Name = "price-hist-load";
            t.Start();
        }

        static void PhApplyLine(Dictionary<string, List<PhEv>> idx, string line)
        {
            // Parses one stored line: it skips anything that is not an object, has no key, or has
            // a time that is not a positive integer; old and new prices come from "o" and "n".
            if (string.IsNullOrEmpty(line) || line[0] != '{') return;
            try
            {
                string key = PaGet(line, "k");
                if (key.Length == 0) return;
                string ts = PaGet(line, "t");
                long t;
                if (!long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out t) || t <= 0) return;
                PhEv e = new PhEv();
                e.T = t;
                e.O = PaParse(PaGet(line, "o"));
                e.N = PaParse(PaGet(line, "n"));
                List<PhEv> list;
                if (!idx.TryGetValue(key, out list))
                {
                    list = new List<PhEv>();
                    idx[key] = list;
                }
                list.Add(e);
                // Assumes the file is in time order, so trimming from the front keeps the newest
                // 60; for example, a 61st event removes exactly index 0.
                if (list.Count > 60) list.RemoveRange(0, list.Count - 60);
            }
            catch {}
        }

        void PhLoadRun()
        {
            // The index is built outside the lock so readers are not blocked during the file read.
            Dictionary<string, List<PhEv>> built = new Dictionary<string, List<PhEv>>(StringComparer.Ordinal);
            try
            {
                string path = PhFile();
                if (File.Exists(path))
                {
                    // Sharing ReadWrite and Delete lets a writer append or the file be replaced
                    // while this read is open.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string line;
                        int n = 0;
                        while ((line = sr.ReadLine()) != null)
                        {
                            PhApplyLine(built, line);
                            // Every 4096 lines the thread sleeps briefly to yield the CPU.
                            if ((++n & 4095) == 0) Thread.Sleep(1);
                        }
                    }
                }
            }
            catch {}
            lock (_phLock)
            {
                // Events noted in memory during the load are newer than anything in the file, so
                // they are appended after the file's events. The merged list is not trimmed here;
                // the next PhNote on that key trims it back to 60.
                foreach (KeyValuePair<string, List<PhEv>> kv in built)
                {
                    List<PhEv> call;
                    if (!_ph.TryGetValue(kv.Key, out call)) { _ph[kv.Key] = kv.Value; continue; }
                    kv.Value.AddRange(call);
                    _ph[kv.Key] = kv.Value;
                }
                // Held lines move to the write queue in their original order; setting the list to
                // null makes PhNote enqueue directly from now on.
                if (_phPending != null)
                {
                    for (int i = 0; i < _phPending.Count; i++) _phWriteQ.Enqueue(_phPending[i]);
                    _phPending = null;
                }
                // Ready is set inside the lock, so a PhNote that sees null pending also sees the
                // merged index.
                _phReady = true;
            }
            // Starts the flush for anything that was held during the load.
            PhWriteSoon();
        }

        void PhNote(string id, string bc, double oldPrice, double newPrice)
        {
            // Nothing is recorded when HubKind reports "slave".
            if (HubKind() == "slave") return;
            if (double.IsNaN(oldPrice) || double.IsNaN(newPrice) ||
                double.IsInfinity(oldPrice) || double.IsInfinity(newPrice)) return;
            // Differences under half a cent are not changes: 1.999 to 2.003 differs by 0.004 and
            // is ignored.
            if (Math.Abs(oldPrice - newPrice) < 0.005) return;
            string key = PhKey(id, bc);
            if (key.Length == 0) return;
            // Starting the load here makes sure the file is read before this event's line can be
            // appended.
            PhEnsureLoading();
            PhEv ev = new PhEv();
            // UTC ticks, the same unit that PhMin30 compares against PhWindow.
            ev.T = DateTime.UtcNow.Ticks;
            ev.O = Math.Round(oldPrice, 4);
            ev.N = Math.Round(newPrice, 4);
            StringBuilder sb = new StringBuilder();
                // Line fields: k is the key, b the raw barcode, t the ticks as a string, at a
                // readable UTC time, o and n the rounded prices; the loader reads back only k, t,
                // o and n.
                sb.Append("{\"k\":").Append(PrinterBridge.JsonQuote(key));
                sb.Append(",\"b\":").Append(PrinterBridge.JsonQuote((bc ?? "").Trim()));
                sb.Append(",\"t\":\"").Append(ev.T.ToString(CultureInfo.InvariantCulture)).Append('"');
                sb.Append(",\"at\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append('"');
                sb.Append(",\"o\":").Append(NumInv(ev.O));
                sb.Append(",\"n\":").Append(NumInv(ev.N));
                sb.Append('}');
            string line = sb.ToString();
            lock (_phLock)
            {
                List<PhEv> list;
                if (!_ph.TryGetValue(key, out list))
                {
                    list = new List<PhEv>();
                    _ph[key] = list;
                }
                list.Add(ev);
                if (list.Count > 60) list.RemoveRange(0, list.Count - 60);
                // While the load is running, the line waits in the pending list instead of the
                // queue.
                if (_phPending != null) _phPending.Add(line);
                else _phWriteQ.Enqueue(line);
            }
            // Before ready, the flush is started by PhLoadRun instead.
            if (_phReady) PhWriteSoon();
        }

        void PhWriteSoon()
        {
            // At most one flush worker runs; later calls return at once, and the worker's finally
            // block picks up anything queued meanwhile.
            if (Interlocked.CompareExchange(ref _phWriteBusy, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate(object st)
            {
                try
                {
                    // The short delay lets a burst of notes collect into a single append.
                    Thread.Sleep(400);
                    // Each run writes at most 20 batches of 5000 lines; anything left over
                    // triggers a new run from the finally block.
                    for (int outer = 0; outer < 20; outer++)
                    {
                        StringBuilder sb = new StringBuilder();
                        int n = 0;
                        lock (_phLock)
                        {
                            while (_phWriteQ.Count > 0 && n < 5000)
                            {
                                sb.Append(_phWriteQ.Dequeue()).Append('\n');
                                n++;
                            }
                        }
                        if (n == 0) break;
                        bool ok = false;
                        // Up to five attempts, 200 ms apart; the directory is recreated each time
                        // in case it was removed.
                        for (int attempt = 0; attempt < 5 && !ok; attempt++)
                        {
                            try
                            {
                                Directory.CreateDirectory(StoreDir());
                                using (FileStream fs = new FileStream(PhFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
                                {
                                    byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                                    fs.Write(b, 0, b.Length);
                                    // Flush(true) pushes the bytes through to disk before the
                                    // batch counts as written.
                                    fs.Flush(true);
                                }
                                ok = true;
                            }
                            catch { Thread.Sleep(200); }
                        }
                        if (!ok)
                        {
                            try { BootLog.Mark("[host] price-hist append failed, " + n + " rows kept for later"); } catch {}
                            // On failure, the batch is put back at the front of the queue, ahead
                            // of lines queued since, so file order stays chronological; the
                            // 3-second pause comes before the next outer pass retries.
                            string[] lines = sb.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            lock (_phLock)
                            {
                                List<string> back = new List<string>(lines);
                                while (_phWriteQ.Count > 0) back.Add(_phWriteQ.Dequeue());
                                for (int i = 0; i < back.Count; i++) _phWriteQ.Enqueue(back[i]);
                            }
                            Thread.Sleep(3000);
                        }
                    }
                }
                catch {}
                finally
                {
                    // The busy flag is cleared before the queue is checked, so a line enqueued
                    // after the last dequeue still gets a worker.
                    Interlocked.Exchange(ref _phWriteBusy, 0);
                    bool more;
                    lock (_phLock) more = _phWriteQ.Count > 0;
                    if (more) PhWriteSoon();
                }
            });
        }

        bool PhMin30(string id, string bc, double cur, out double min)
        {
            // Returns false, with min equal to the current price, until the history is loaded; the
            // first call only starts the load. It checks both the id key and the barcode key and
            // takes the lowest positive old or new price from events inside the window. Example:
            // current 5.00, with an in-window event going from 6.00 to 4.50, gives min 4.50 and
            // true. If a key has only old events, it returns true with min still equal to the
            // current price.
            min = cur;
            PhEnsureLoading();
            if (!_phReady) return false;
            long cutoff = DateTime.UtcNow.Ticks - PhWindow;
            bool have = false;
            lock (_phLock)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    // Pass 0 looks up the id key and pass 1 the "b:" barcode key, so history
                    // recorded under either key counts.
                    string key = pass == 0 ? PhKey(id, "") : PhKey("", bc);
                    List<PhEv> list;
                    if (key.Length == 0 || !_ph.TryGetValue(key, out list) || list.Count == 0) continue;
                    have = true;
                    for (int i = 0; i < list.Count; i++)
                    {
                        PhEv e = list[i];
                        if (e.T < cutoff) continue;
                        if (e.O > 0 && e.O < min) min = e.O;
                        if (e.N > 0 && e.N < min) min = e.N;
                    }
                }
            }
            return have;
        }

        void PhNoteIngestRows(List<string> products)
        {
            // For each ingested product row with a price, the old price comes from the product
            // index entry found by barcode or id, and the change is recorded. Rows are skipped
            // when the index is not ready, the row is flagged deleted, has no price, or matches no
            // live entry.
            if (products == null || products.Count == 0 || HubKind() == "slave") return;
            if (!_prodIdxReady) return;
            for (int i = 0; i < products.Count; i++)
            {
                string row = products[i];
                if (string.IsNullOrEmpty(row)) continue;
                try
                {
                    if (PaFlag(row, "deleted")) continue;
                    string priceRaw = JsonNumber(row, "price");
                    if (priceRaw.Length == 0) continue;
                    double newPrice = ParseNum(priceRaw);
                    string idN = PaGet(row, "id");
                    string bcN = PaGet(row, "barcode").Trim();
                    double oldPrice;
                    string noteId;
                    lock (_prodIdxLock)
                    {
                        // An id of "0" is treated as no id, so the lookup relies on the barcode.
                        ProdLite pl = FindProdLiteLocked(bcN, idN == "0" ? "" : idN);
                        if (pl == null || pl.Gone) continue;
                        oldPrice = pl.Price;
                        // The index's own id is preferred, so the key matches the one label
                        // lookups build from ProdLite.Id.
                        noteId = pl.Id > 0 ? pl.Id.ToString(CultureInfo.InvariantCulture) : idN;
                        // A row without a barcode borrows the indexed one, so the stored line
                        // still carries it.
                        if (bcN.Length == 0) bcN = pl.Barcode ?? "";
                    }
                    PhNote(noteId, bcN, oldPrice, newPrice);
                }
                catch {}
            }
        }

        string LbTicketLang()
        {
            // The value is cached for 3 seconds; the now - _lbTkAt >= 0 check forces a refresh
            // when TickCount wraps. A stamp of long.MinValue means the file has never been read.
            int now = Environment.TickCount;
            if (_lbTkStamp != long.MinValue && now - _lbTkAt >= 0 && now - _lbTkAt < 3000) return _lbTk;
            _lbTkAt = now;
            try
            {
                FileInfo fi = new FileInfo(ShopSettingsFile());
                // When FileInfo reports the file missing but StoreFile.Exists reports it present,
                // the previous value is kept rather than cleared.
                if (!fi.Exists && StoreFile.Exists(fi.FullName)) return _lbTk;
                if (!fi.Exists)
                {
                    _lbTk = "";
                    _lbTkStamp = 0;
                    return "";
                }
                // The stamp mixes the write time with the length, so the file is reread only when
                // either one changes.
                long stamp = fi.LastWriteTimeUtc.Ticks ^ (fi.Length << 20);
                if (stamp == _lbTkStamp) return _lbTk;
                string text = File.ReadAllText(fi.FullName, Encoding.UTF8);
                Match m = PhTkRe.Match(text);
                // Group 1 of PhTkRe is the value; no match gives "".
                _lbTk = m.Success ? m.Groups[1].Value : "";
                _lbTkStamp = stamp;
            }
            catch {}
            return _lbTk;
        }

        bool LbKg(ProdLite p)
        {
            if (p == null || p.Id <= 0) return false;
            int now = Environment.TickCount;
            // The kg set is refreshed at most every 5 seconds, or after a TickCount wrap; when
            // SmOn is off or loading fails the set is null and every product answers false.
            if (!_lbKgHave || now - _lbKgAt < 0 || now - _lbKgAt >= 5000)
            {
                _lbKgAt = now;
                _lbKgHave = true;
                HashSet<string> set = null;
                try
                {
                    if (SmOn()) set = MermaKgSet();
                }
                catch { set = null; }
                _lbKg = set;
            }
            HashSet<string> kg = _lbKg;
            // The set holds ids as invariant strings, so only products with a positive id can
            // match.
            return kg != null && kg.Contains(p.Id.ToString(CultureInfo.InvariantCulture));
        }

        string LbJsonPart(ProdLite p)
        {
            if (p == null) return "";
            // Each part begins with a comma, and the final ToString(1, ...) drops the first one.
            // Example: only a 30-day low of 3.5 gives ,"lbl":{"min30":3.5}; with no parts the
            // result is "".
            StringBuilder sb = new StringBuilder();
            try
            {
                double min;
                // The 30-day low is shown only when some history exists; it is rounded to cents.
                if (HubKind() != "slave" &&
                    PhMin30(p.Id > 0 ? p.Id.ToString(CultureInfo.InvariantCulture) : "", p.Barcode, p.Price, out min))
                    sb.Append(",\"min30\":").Append(NumInv(Math.Round(min, 2)));
                if (LbKg(p)) sb.Append(",\"kg\":true");
                string tk = LbTicketLang();
                if (tk.Length > 0) sb.Append(",\"tk\":\"").Append(tk).Append('"');
            }
            catch {}
            if (sb.Length == 0) return "";
            return ",\"lbl\":{" + sb.ToString(1, sb.Length - 1) + "}";
        }

        bool ChNoteIngestRows(List<string> products, HttpReq req)
        {
            // Rows with "costSeen" are marker rows: their cost is passed to ChRecord, the three
            // marker keys are removed, and the row is written back into the list. The result is
            // true only if some row was rewritten. Other rows with a positive cost, a barcode and
            // an assigned supplier are recorded only when no live indexed product matches them.
            if (products == null || products.Count == 0) return false;
            bool any = false;
            for (int i = 0; i < products.Count; i++)
            {
                string row = products[i];
                if (string.IsNullOrEmpty(row)) continue;
                bool mark = row.IndexOf("\"costSeen\"", StringComparison.Ordinal) >= 0;
                if (mark)
                {
                    double cost = PaParse(PaGet(row, "costSeen"));
                    string sup = PaGet(row, "costSup");
                    string src = PaGet(row, "costSrc");
                    string bcN = PaGet(row, "barcode").Trim();
                    string idN = PaGet(row, "id");
                    // A marker row without a barcode borrows one from the indexed product with the
                    // same id.
                    if (bcN.Length == 0 && idN.Length > 0 && _prodIdxReady)
                    {
                        lock (_prodIdxLock)
                        {
                            ProdLite pl = FindProdLiteLocked("", idN);
                            if (pl != null && !pl.Gone) bcN = pl.Barcode ?? "";
                        }
                    }
                    try { ChRecord(bcN, sup, cost, src, idN, PaGet(row, "stockAddId")); } catch { }
                    // The marker keys are removed even if ChRecord threw, so they never pass
                    // through with the row.
                    row = DropJsonObjectKey(row, "costSeen");
                    row = DropJsonObjectKey(row, "costSup");
                    row = DropJsonObjectKey(row, "costSrc");
                    products[i] = row;
                    any = true;
                }
                else if (_prodIdxReady && !PaFlag(row, "deleted") &&
                         row.IndexOf("\"cost\"", StringComparison.Ordinal) >= 0)
                {
                    double cost = PaParse(PaGet(row, "cost"));
                    if (cost > 0)
                    {
                        string bcN = PaGet(row, "barcode").Trim();
                        if (bcN.Length > 0)
                        {
                            string idN = PaGet(row, "id");
                            string supNm = PaGet(row, "supplier");
                            if (!IsUnassignedSupplierToken(supNm))
                            {
                                bool landedAny;
                                lock (_prodIdxLock)
                                {
                                    ProdLite pl = FindProdLiteLocked(bcN, idN);
                                    landedAny = pl != null && !pl.Gone;
                                }
                                // Rows that match a live product are not recorded in this branch.
                                if (!landedAny)
                                {
                                    ChSupMap map = ChSuppliers();
                                    string pk = ChProdSupKey(map, supNm);
                                    // Supplier keys starting with "n:" are not recorded.
                                    if (pk.Length > 0 && !pk.StartsWith("n:", StringComparison.Ordinal))
                                    {
                                        try
                                        {
                                            // importUpsert rows are recorded as "import", all
                                            // others as "manual".
                                            ChRecord(bcN, ChSupCode(map, pk), cost,
                                                PaFlag(row, "importUpsert") ? "import" : "manual",
                                                idN, PaGet(row, "stockAddId"));
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return any;
        }

        void ChWriteSoon()
        {
            // Same single-worker batching, retry and requeue scheme as PhWriteSoon, applied to the
            // cost-history queue and ChHistFile.
            if (Interlocked.CompareExchange(ref _chWriteBusy, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate(object st)
            {
                try
                {
                    Thread.Sleep(400);
                    for (int outer = 0; outer < 20; outer++)
                    {
                        StringBuilder sb = new StringBuilder();
                        int n = 0;
                        lock (_chLock)
                        {
                            while (_chWriteQ.Count > 0 && n < 5000)
                            {
                                sb.Append(_chWriteQ.Dequeue()).Append('\n');
                                n++;
                            }
                        }
                        if (n == 0) break;
                        bool ok = false;
                        for (int attempt = 0; attempt < 5 && !ok; attempt++)
                        {
                            try
                            {
                                Directory.CreateDirectory(StoreDir());
                                using (FileStream fs = new FileStream(ChHistFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
                                {
                                    byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                                    fs.Write(b, 0, b.Length);
                                    fs.Flush(true);
                                }
                                ok = true;
                            }
                            catch { Thread.Sleep(200); }
                        }
                        if (!ok)
                        {
                            // The failed batch goes back to the front of the queue, ahead of newer
                            // lines.
                            try { BootLog.Mark("[host] cost-history append failed, " + n + " rows kept for later"); } catch { }
                            string[] lines = sb.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            lock (_chLock)
                            {
                                List<string> back = new List<string>(lines);
                                while (_chWriteQ.Count > 0) back.Add(_chWriteQ.Dequeue());
                                for (int i = 0; i < back.Count; i++) _chWriteQ.Enqueue(back[i]);
                            }
                            Thread.Sleep(3000);
                        }
                    }
                }
                catch { }
                finally
                {
                    // Clearing the flag before checking the queue keeps late lines from being
                    // stranded.
                    Interlocked.Exchange(ref _chWriteBusy, 0);
                    bool more;
                    lock (_chLock) more = _chWriteQ.Count > 0;
                    if (more) ChWriteSoon();
                }
            });
        }

        // === Supplier cost-compare ===
        static bool ChCurPrice(Dictionary<string, ChEntry> bySup, string aKey, double prodCost, long since,
            out double price, out string at, out string from)
        {
            // The history entry for the supplier key is preferred when it is recent enough (at or
            // after since) and positive; otherwise the product's own cost is used. The "from"
            // output reports which one, "hist" or "cost", and false means neither is positive.
            price = 0;
            at = "";
            from = "";
            ChEntry e;
            if (bySup != null && aKey.Length > 0 && bySup.TryGetValue(aKey, out e) && e.Ticks >= since && e.Cost > 0)
            {
                price = e.Cost;
                at = e.At;
                from = "hist";
                return true;
            }
            if (prodCost > 0)
            {
                price = prodCost;
                from = "cost";
                return true;
            }
            return false;
        }

        static string ChPct(double cheap, double dear)
        {
            // Percent by which dear exceeds cheap, rounded to a whole number: cheap 8 and dear 10
            // give "25". A zero, negative or NaN cheap gives "0".
            if (!(cheap > 0)) return "0";
            return Math.Round((dear - cheap) / cheap * 100.0, 0).ToString("0", CultureInfo.InvariantCulture);
        }

        HttpRes ChCompare(string raw)
        {
            // For each quoted row (bc, id, cost) from supplier "sup", the matching product's
            // current supplier and price are found; a row is returned when that supplier is
            // different and cheaper. An empty supplier key or no rows returns an empty list.
            string supRaw = PaGet(raw, "sup");
            string supKey = ChSupKey(supRaw);
            List<string> rows = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(raw), "rows");
            int months = ChMonths();
            if (supKey.Length == 0 || rows == null || rows.Count == 0)
                return Json(200, "{\"ok\":true,\"months\":" + months + ",\"rows\":[]}");
            // Requests are capped at 2000 rows.
            if (rows.Count > 2000) rows = rows.GetRange(0, 2000);
            ChEnsureLoading();
            if (!_prodIdxReady)
            {
                try { EnsureProductIndex(); } catch { }
            }
            // Without a product index no comparison is possible, so 503 is returned.
            if (!_prodIdxReady) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
            // Waits up to about 3 seconds for the cost history; the "ready" flag in the reply
            // tells the client whether history was used.
            for (int wait = 0; wait < 30 && !_chReady; wait++) Thread.Sleep(100);
            ChSupMap map = ChSuppliers();
            long since = ChSinceTicks();
            int count = rows.Count;
            string[] bcs = new string[count];
            string[] ids = new string[count];
            double[] costs = new double[count];
            string[] prodKeys = new string[count];
            string[] prodSups = new string[count];
            double[] prodCosts = new double[count];
            bool[] found = new bool[count];
            for (int i = 0; i < count; i++)
            {
                bcs[i] = PaGet(rows[i], "bc").Trim();
                ids[i] = PaGet(rows[i], "id");
                costs[i] = PaParse(PaGet(rows[i], "cost"));
            }
            // Product lookups and history lookups run under separate locks, one after the other,
            // never nested.
            lock (_prodIdxLock)
            {
                for (int i = 0; i < count; i++)
                {
                    // Rows without a barcode or a positive quoted cost are not compared.
                    if (bcs[i].Length == 0 || !(costs[i] > 0)) continue;
                    ProdLite pl = FindProdLiteLocked(bcs[i], ids[i]);
                    if (pl == null || pl.Gone) continue;
                    prodSups[i] = pl.Supplier ?? "";
                    prodCosts[i] = pl.Cost;
                    found[i] = true;
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"months\":").Append(months)
              .Append(",\"ready\":").Append(_chReady ? "true" : "false")
              .Append(",\"rows\":[");
            bool first = true;
            lock (_chLock)
            {
                for (int i = 0; i < count; i++)
                {
                    if (!found[i]) continue;
                    prodKeys[i] = ChProdSupKey(map, prodSups[i]);
                    // Products whose supplier cannot be resolved, or whose supplier is the one
                    // being quoted, are skipped.
                    if (prodKeys[i].Length == 0 || prodKeys[i] == supKey) continue;
                    Dictionary<string, ChEntry> bySup;
                    // History is keyed by lower-case barcode; a miss leaves bySup null and
                    // ChCurPrice falls back to the product cost.
                    _chIdx.TryGetValue(bcs[i].ToLowerInvariant(), out bySup);
                    double aCost;
                    string aAt, aFrom;
                    if (!ChCurPrice(bySup, prodKeys[i], prodCosts[i], since, out aCost, out aAt, out aFrom)) continue;
                    // Only a strictly cheaper alternative is reported: quoted 10 against 9.5 is
                    // listed with pct "5", because (0.5 / 9.5) * 100 rounds to 5.
                    if (!(aCost < costs[i] - 1e-5)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"bc\":").Append(JsonQuote(bcs[i]))
                      .Append(",\"aSup\":").Append(JsonQuote(ChSupCode(map, prodKeys[i])))
                      .Append(",\"aName\":").Append(JsonQuote(ChSupName(map, prodKeys[i], prodSups[i])))
                      .Append(",\"aCost\":").Append(PaNum(aCost))
                      .Append(",\"aAt\":").Append(JsonQuote(aAt))
                      .Append(",\"aFrom\":").Append(JsonQuote(aFrom))
                      .Append(",\"bCost\":").Append(PaNum(costs[i]))
                      .Append(",\"pct\":").Append(ChPct(aCost, costs[i]))
                      .Append('}');
                }
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }
    }
}
