/*
 * Builds, keeps current and serves an in-memory index of purchase rows grouped by product and
 * supplier, and also hands out product ids and writes files with retries. A background worker
 * (PsuStartBuild, then PsuBuildRun, then PsuBuild) scans the purchases store and the cost-history
 * file. It resolves each row to a product id under _prodIdxLock and publishes the finished index
 * into _psuIdx under _psuLock. Purchases noted while a build runs are queued in _psuPending and
 * replayed onto the new index before it is published. PsuEnsure returns the current index,
 * starting a first build or a delayed rebuild when the file stamps change. PsuListJson and
 * PsuCheapestJson look products up with PsuFindProd, gather rows with PsuRowsFor and write them
 * with PsuRowJson.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Reads the cost-history file line by line and appends one row (Src = 2) per record that
        /// has a positive cost, a nonempty sup value, a nonzero PsuMinOf result for "at", and
        /// either a bc value or an id other than "0". An empty path or a missing file adds nothing,
        /// and exceptions from reading propagate to PsuBuild, which then fails the whole build.
        /// </summary>
        private static void PsuScanCostHist(string file, List<PsuRaw> outRows)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return;
            }
            // The share flags let other processes keep writing to, or delete, the file while it is
            // being scanned; the buffer is 64 KB.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536))
            using (StreamReader reader = new StreamReader(fs, Encoding.UTF8))
            {
                string line;
                int lineNo = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    if ((++lineNo & 4095) == 0)
                    {
                        Thread.Sleep(0);
                    }
                    // This is a cheap filter: only lines at least 10 characters long that start
                    // with '{' are parsed, and the rest are skipped.
                    if (line.Length < 10 || line[0] != '{')
                    {
                        continue;
                    }
                    // Cost is checked first, so lines whose parsed cost is zero or less are
                    // dropped before any other field is extracted.
                    double cost = PaParse(PaGet(line, "cost"));
                    if (cost <= 0d)
                    {
                        continue;
                    }
                    PsuRaw row = new PsuRaw();
                    row.Bc = PaGet(line, "bc").Trim();
                    row.Id = PaGet(line, "id").Trim();
                    row.Sup = PaGet(line, "sup").Trim();
                    // A PsuMinOf result of 0 drops the row below, as does an empty sup value.
                    row.Min = PsuMinOf(PaGet(line, "at"));
                    if (row.Min == 0 || row.Sup.Length == 0)
                    {
                        continue;
                    }
                    // The row must carry something to resolve against a product, either a bc value
                    // or an id that is neither empty nor "0".
                    if (row.Bc.Length == 0 && (row.Id.Length == 0 || row.Id == "0"))
                    {
                        continue;
                    }
                    row.Cost = cost;
                    row.Src = 2;
                    outRows.Add(row);
                }
            }
        }

        /// <summary>
        /// Joins the LastArrFileStamp of the purchases store and of the cost-history file with "|".
        /// PsuEnsure treats an index whose Stamp differs from this string as stale, and because of
        /// the separator the result is never empty.
        /// </summary>
        private string PsuStamp()
        {
            return LastArrFileStamp(PurchasesStoreFile()) + "|" + LastArrFileStamp(ChHistFile());
        }

        /// <summary>
        /// Builds a complete index from scratch, or returns null if either source file fails to
        /// scan. Rows are collected first, then resolved to product ids in batches, and then
        /// applied in order; Ms records the elapsed milliseconds.
        /// </summary>
        private PsuIdx PsuBuild()
        {
            long startTicks = DateTime.UtcNow.Ticks;
            // The stamp is taken before scanning, so data written during the scan changes the
            // stamp and makes a later PsuEnsure schedule another rebuild.
            string stamp = PsuStamp();
            List<PsuRaw> rows = new List<PsuRaw>();
            HashSet<string> uids = new HashSet<string>(StringComparer.Ordinal);
            string purchasesFile = PurchasesStoreFile();
            try
            {
                if (!string.IsNullOrEmpty(purchasesFile) && File.Exists(purchasesFile))
                {
                    using (FileStream fs = new FileStream(purchasesFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536))
                    {
                        // A false return from the purchases scan aborts the build, as does any
                        // exception while opening or reading the file.
                        if (!PsuScanPurchases(fs, rows, uids))
                        {
                            return null;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            try
            {
                PsuScanCostHist(ChHistFile(), rows);
            }
            catch
            {
                return null;
            }
            // Rows are resolved against the product index; if building it fails, the failure is
            // ignored and resolution runs against whatever index exists.
            if (!_prodIdxReady)
            {
                try
                {
                    EnsureProductIndex();
                }
                catch
                {
                }
            }
            ChSupMap supMap = ChSuppliers();
            PsuIdx idx = new PsuIdx();
            idx.Stamp = stamp;
            int pos = 0;
            // prodIds[i] holds the product id for rows[i], or 0 when resolution throws.
            int[] prodIds = new int[rows.Count];
            while (pos < rows.Count)
            {
                // Rows are resolved in batches of 4000, with _prodIdxLock released and the thread
                // yielding between batches. Other users of the product index therefore wait for at
                // most one batch. Example: 10,000 rows take three lock rounds, covering 0–3999,
                // 4000–7999 and 8000–9999.
                int end = Math.Min(rows.Count, pos + 4000);
                lock (_prodIdxLock)
                {
                    for (; pos < end; pos++)
                    {
                        try
                        {
                            prodIds[pos] = PsuResolveLocked(rows[pos].Bc, rows[pos].Id);
                        }
                        catch
                        {
                            prodIds[pos] = 0;
                        }
                    }
                }
                Thread.Sleep(0);
            }
            // Applied without _psuLock because idx is not yet visible to other threads. Every row
            // here is applied with the last argument true.
            for (int i = 0; i < rows.Count; i++)
            {
                PsuApplyRaw(idx, supMap, rows[i], prodIds[i], true);
            }
            // The uids from the purchases scan are stored in the index so that later replays can
            // tell which purchases it already contains.
            foreach (string uid in uids)
            {
                idx.Uids.Add(uid);
            }
            // Ticks are 100 ns units, so dividing by 10,000 gives milliseconds.
            idx.Ms = (DateTime.UtcNow.Ticks - startTicks) / 10000L;
            return idx;
        }

        /// <summary>
        /// Body of the worker thread. After the optional delay it opens _psuPending so that
        /// PsuNotePurchase queues purchases arriving during the build, then builds, replays the
        /// queue and publishes the result under _psuLock. The finally block clears _psuBusy and
        /// signals _psuDone on every exit path, which PsuStartBuild and PsuEnsure rely on.
        /// </summary>
        private void PsuBuildRun(int delayMs)
        {
            try
            {
                try
                {
                    if (delayMs > 0)
                    {
                        Thread.Sleep(delayMs);
                    }
                    // The queue exists before PsuBuild starts, so purchases noted between the file
                    // scan and the publish are captured for replay.
                    lock (_psuLock)
                    {
                        if (_psuPending == null)
                        {
                            _psuPending = new List<PsuRaw>();
                        }
                    }
                    PsuIdx built = null;
                    try
                    {
                        built = PsuBuild();
                    }
                    catch
                    {
                        built = null;
                    }
                    lock (_psuLock)
                    {
                        if (built != null)
                        {
                            // Pending rows arrived while the files were being scanned, so some may
                            // already be in built. A row whose Uid is already in built.Uids is
                            // applied with false; rows with an empty or unseen Uid are applied
                            // with true.
                            if (_psuPending != null && _psuPending.Count > 0)
                            {
                                ChSupMap supMap = ChSuppliers();
                                List<PsuRaw> pending = _psuPending;
                                int[] prodIds = new int[pending.Count];
                                // Here _prodIdxLock is nested inside _psuLock; any other place
                                // that holds both must take them in this same order.
                                lock (_prodIdxLock)
                                {
                                    for (int i = 0; i < pending.Count; i++)
                                    {
                                        try
                                        {
                                            prodIds[i] = PsuResolveLocked(pending[i].Bc, pending[i].Id);
                                        }
                                        catch
                                        {
                                            prodIds[i] = 0;
                                        }
                                    }
                                }
                                for (int i = 0; i < pending.Count; i++)
                                {
                                    bool seen = pending[i].Uid.Length > 0 && built.Uids.Contains(pending[i].Uid);
                                    PsuApplyRaw(built, supMap, pending[i], prodIds[i], !seen);
                                }
                                // Uids are added only after every pending row is applied, so all
                                // rows of one purchase get the same seen value.
                                for (int i = 0; i < pending.Count; i++)
                                {
                                    if (pending[i].Uid.Length > 0)
                                    {
                                        built.Uids.Add(pending[i].Uid);
                                    }
                                }
                            }
                            // Publishing is a reference swap under _psuLock; callers that already
                            // hold the previous index keep using it.
                            _psuIdx = built;
                            try
                            {
                                BootLog.Mark("[host] product-suppliers index rows=" + built.Rows + " prods=" + built.ById.Count + " ms=" + built.Ms);
                            }
                            catch
                            {
                            }
                        }
                        else if (_psuIdx == null)
                        {
                            _psuIdx = new PsuIdx();
                            _psuIdx.Stamp = "";
                        }
                        // Clearing the queue ends replay mode, so PsuNotePurchase applies to
                        // _psuIdx directly again. _psuLastBuild is set even after a failure, which
                        // throttles the next attempt in PsuEnsure.
                        _psuPending = null;
                        _psuLastBuild = DateTime.UtcNow.Ticks;
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // Reset in finally so that a failing worker never leaves _psuBusy at 1, which
                // would block every later build.
                Interlocked.Exchange(ref _psuBusy, 0);
                try
                {
                    _psuDone.Set();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Starts at most one build worker at a time: the compare-exchange moves _psuBusy from 0 to
        /// 1 and returns false if it was already 1. _psuDone is reset before the thread starts so a
        /// waiter cannot see the previous build's signal. If the thread cannot start, _psuBusy is
        /// cleared and false is returned.
        /// </summary>
        private bool PsuStartBuild(int delayMs)
        {
            if (Interlocked.CompareExchange(ref _psuBusy, 1, 0) != 0)
            {
                return false;
            }
            try
            {
                _psuDone.Reset();
            }
            catch
            {
            }
            try
            {
                // A background thread does not keep the process alive, and BelowNormal priority
                // lets normal-priority threads run ahead of the build.
                Thread worker = new Thread(() => PsuBuildRun(delayMs));
                worker.IsBackground = true;
                worker.Priority = ThreadPriority.BelowNormal;
                worker.Name = "prod-sup-idx";
                worker.Start();
                return true;
            }
            catch
            {
                Interlocked.Exchange(ref _psuBusy, 0);
                return false;
            }
        }

        /// <summary>
        /// Returns the current index without waiting, except the first time. With no index yet, it
        /// starts a build and waits up to QxWaitFirstMs, returning null if the build has not
        /// finished. When the stamp no longer matches and no build runs, it schedules a rebuild no
        /// sooner than 60 s after the last one and returns the stale index meanwhile.
        /// </summary>
        private PsuIdx PsuEnsure()
        {
            PsuIdx idx;
            long lastBuild;
            lock (_psuLock)
            {
                idx = _psuIdx;
                lastBuild = _psuLastBuild;
            }
            if (idx == null)
            {
                PsuStartBuild(0);
                try
                {
                    _psuDone.WaitOne(QxWaitFirstMs);
                }
                catch
                {
                }
                lock (_psuLock)
                {
                    idx = _psuIdx;
                }
                return idx;
            }
            string stamp = PsuStamp();
            // _psuBusy is read without a lock here; the compare-exchange in PsuStartBuild still
            // ensures only one worker starts.
            if (!string.Equals(stamp, idx.Stamp, StringComparison.Ordinal) && _psuBusy == 0)
            {
                long elapsed = DateTime.UtcNow.Ticks - lastBuild;
                // 600,000,000 ticks is 60 s. Example: a build finished 15 s ago gives elapsed
                // 150,000,000, so delay = 450,000,000 / 10,000 = 45,000 ms; at 60 s or more the
                // delay is 0.
                int delay = elapsed >= 600000000L ? 0 : (int)((600000000L - elapsed) / 10000L);
                PsuStartBuild(delay);
            }
            return idx;
        }

        /// <summary>
        /// Applies one newly stored purchase object, given as UTF-8 JSON bytes, to the live index.
        /// It does nothing when HubKind() is "slave", when the input has fewer than 2 bytes, or
        /// when there is neither an index nor a running build.
        /// </summary>
        private void PsuNotePurchase(byte[] obj)
        {
            if (obj == null || obj.Length < 2 || HubKind() == "slave")
            {
                return;
            }
            lock (_psuLock)
            {
                if (_psuIdx == null && _psuPending == null)
                {
                    return;
                }
            }
            List<PsuRaw> rows = new List<PsuRaw>();
            HashSet<string> uids = new HashSet<string>(StringComparer.Ordinal);
            // Wrapping the object as {"purchases":[obj]} lets the same PsuScanPurchases used on
            // the store file parse a single purchase.
            byte[] head = Encoding.UTF8.GetBytes("{\"purchases\":[");
            byte[] tail = Encoding.UTF8.GetBytes("]}");
            using (MemoryStream ms = new MemoryStream(head.Length + obj.Length + tail.Length))
            {
                ms.Write(head, 0, head.Length);
                ms.Write(obj, 0, obj.Length);
                ms.Write(tail, 0, tail.Length);
                ms.Position = 0L;
                if (!PsuScanPurchases(ms, rows, uids))
                {
                    return;
                }
            }
            if (rows.Count == 0)
            {
                return;
            }
            int[] prodIds = new int[rows.Count];
            // Ids are resolved before _psuLock is taken, so this path never holds both locks at
            // once.
            lock (_prodIdxLock)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    try
                    {
                        prodIds[i] = PsuResolveLocked(rows[i].Bc, rows[i].Id);
                    }
                    catch
                    {
                        prodIds[i] = 0;
                    }
                }
            }
            ChSupMap supMap = ChSuppliers();
            lock (_psuLock)
            {
                // During a build the rows are also queued, and PsuBuildRun later decides by Uid
                // whether the build's file scan already contained them.
                if (_psuPending != null)
                {
                    _psuPending.AddRange(rows);
                }
                PsuIdx idx = _psuIdx;
                if (idx == null)
                {
                    return;
                }
                // The object is treated as one purchase: the Uid of its first row decides for
                // every row whether it was already applied, and noting the same purchase again
                // passes false for each row.
                string uid = rows[0].Uid;
                bool seen = uid.Length > 0 && idx.Uids.Contains(uid);
                for (int i = 0; i < rows.Count; i++)
                {
                    PsuApplyRaw(idx, supMap, rows[i], prodIds[i], !seen);
                }
                if (uid.Length > 0)
                {
                    idx.Uids.Add(uid);
                }
            }
        }

        /// <summary>
        /// Gathers the index entries for one product by Id and, unless DupBarcode is set, by
        /// Barcode and each of Codes, merging them through PsuPut. The output rows are sorted
        /// newest Min first. It marks rows of the current supplier (Cur) and flags the lowest
        /// positive cost when at least two rows have one (Low). If the current supplier has no row,
        /// a placeholder with None set is appended; curName gets that supplier's display name, or
        /// "".
        /// </summary>
        private List<PsuOut> PsuRowsFor(ProdLite p, PsuIdx idx, ChSupMap m, out string curName)
        {
            curName = "";
            List<PsuOut> result = new List<PsuOut>();
            if (p == null || idx == null)
            {
                return result;
            }
            List<PsuE> entries = new List<PsuE>();
            List<PsuE> found;
            // Read under _psuLock because PsuNotePurchase changes the published index under the
            // same lock.
            lock (_psuLock)
            {
                if (p.Id > 0 && idx.ById.TryGetValue(p.Id, out found))
                {
                    for (int i = 0; i < found.Count; i++)
                    {
                        PsuPut(entries, found[i]);
                    }
                }
                // When DupBarcode is set, the Barcode and Codes lookups are skipped and only the
                // Id entries are used.
                if (!p.DupBarcode)
                {
                    string barcode = (p.Barcode ?? "").Trim();
                    if (barcode.Length > 0 && idx.ByBc.TryGetValue(barcode, out found))
                    {
                        for (int i = 0; i < found.Count; i++)
                        {
                            PsuPut(entries, found[i]);
                        }
                    }
                    if (p.Codes != null)
                    {
                        for (int c = 0; c < p.Codes.Length; c++)
                        {
                            string code = (p.Codes[c] ?? "").Trim();
                            // SameCode keeps a code equal to the main barcode from being looked up
                            // a second time.
                            if (code.Length > 0 && !SameCode(code, barcode) && idx.ByBc.TryGetValue(code, out found))
                            {
                                for (int i = 0; i < found.Count; i++)
                                {
                                    PsuPut(entries, found[i]);
                                }
                            }
                        }
                    }
                }
                for (int i = 0; i < entries.Count; i++)
                {
                    PsuE entry = entries[i];
                    PsuOut row = new PsuOut();
                    // entry.Sup is a position in the parallel SupKeys and SupRaw arrays; the raw
                    // value is passed to ChSupName along with the key.
                    row.Key = idx.SupKeys[entry.Sup];
                    row.Sup = ChSupName(m, row.Key, idx.SupRaw[entry.Sup]);
                    row.Code = ChSupCode(m, row.Key);
                    row.Min = entry.Min;
                    row.At = PsuAtOf(entry.Min);
                    row.Cost = entry.Cost;
                    row.Qty = entry.Qty;
                    row.N = entry.N;
                    result.Add(row);
                }
            }
            // An unassigned supplier token gives curKey "", so no row is marked Cur and no
            // placeholder is added.
            string curKey = IsUnassignedSupplierToken(p.Supplier ?? "") ? "" : ChProdSupKey(m, p.Supplier ?? "");
            if (curKey.Length > 0)
            {
                curName = ChSupName(m, curKey, (p.Supplier ?? "").Trim());
            }
            // Sorted descending by Min, so the most recent entry comes first.
            result.Sort((a, b) => b.Min.CompareTo(a.Min));
            int withCost = 0;
            double lowest = double.MaxValue;
            for (int i = 0; i < result.Count; i++)
            {
                if (curKey.Length > 0 && result[i].Key == curKey)
                {
                    result[i].Cur = true;
                }
                if (result[i].Cost > 0d)
                {
                    withCost++;
                    if (result[i].Cost < lowest)
                    {
                        lowest = result[i].Cost;
                    }
                }
            }
            // Example: costs 1.20, 1.20 and 1.35 flag both 1.20 rows, since differences under
            // 5e-05 count as equal. With only one costed row, nothing is flagged.
            if (withCost >= 2)
            {
                for (int i = 0; i < result.Count; i++)
                {
                    if (result[i].Cost > 0d && Math.Abs(result[i].Cost - lowest) < 5e-05)
                    {
                        result[i].Low = true;
                    }
                }
            }
            if (curKey.Length > 0 && result.Count > 0)
            {
                bool hasCur = false;
                for (int i = 0; i < result.Count; i++)
                {
                    if (result[i].Cur)
                    {
                        hasCur = true;
                        break;
                    }
                }
                // The placeholder is appended after the sort, so it always sits last and carries
                // no date or cost.
                if (!hasCur)
                {
                    PsuOut cur = new PsuOut();
                    cur.Key = curKey;
                    cur.Sup = curName;
                    cur.Code = ChSupCode(m, curKey);
                    cur.Cur = true;
                    cur.None = true;
                    result.Add(cur);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes one row as a JSON object. A None row carries only sup, code and cur. Other rows
        /// always get at, get qty and n only when positive, and get cost and low only when seeCost
        /// is true, so callers without cost permission never receive cost values.
        /// </summary>
        private static void PsuRowJson(StringBuilder sb, PsuOut o, bool seeCost)
        {
            sb.Append("{\"sup\":").Append(JsonQuote(o.Sup)).Append(",\"code\":").Append(JsonQuote(o.Code));
            if (o.None)
            {
                sb.Append(",\"none\":true");
            }
            else
            {
                sb.Append(",\"at\":").Append(JsonQuote(o.At));
                if (o.Qty > 0d)
                {
                    sb.Append(",\"qty\":").Append(PsuNum(o.Qty));
                }
                if (o.N > 0)
                {
                    sb.Append(",\"n\":").Append(o.N);
                }
                if (seeCost && o.Cost > 0d)
                {
                    sb.Append(",\"cost\":").Append(PsuNum(o.Cost));
                }
                if (seeCost && o.Low)
                {
                    sb.Append(",\"low\":true");
                }
            }
            if (o.Cur)
            {
                sb.Append(",\"cur\":true");
            }
            sb.Append('}');
        }

        /// <summary>
        /// Looks a product up by id first and falls back to bc only when the id misses or hits a
        /// Gone product. A bc match is rejected when an id was given and the match has a different
        /// Id. An id of "0" counts as no id, and Gone products are returned as null.
        /// </summary>
        private ProdLite PsuFindProd(string id, string bc)
        {
            id = (id ?? "").Trim();
            bc = (bc ?? "").Trim();
            if (id == "0")
            {
                id = "";
            }
            if (!_prodIdxReady)
            {
                try
                {
                    EnsureProductIndex();
                }
                catch
                {
                }
            }
            lock (_prodIdxLock)
            {
                ProdLite prod = null;
                if (id.Length > 0 && _prodById != null)
                {
                    _prodById.TryGetValue(id, out prod);
                }
                if ((prod == null || prod.Gone) && bc.Length > 0)
                {
                    ProdLite byCode = null;
                    try
                    {
                        byCode = FindProdLiteLocked(bc, id);
                    }
                    catch
                    {
                        byCode = null;
                    }
                    if (byCode != null && !byCode.Gone)
                    {
                        if (id.Length == 0 || byCode.Id.ToString(CultureInfo.InvariantCulture) == id)
                        {
                            prod = byCode;
                        }
                    }
                }
                return prod != null && !prod.Gone ? prod : null;
            }
        }

        /// <summary>
        /// Answers a batch query in which the comma-separated ids and bcs lists are paired by
        /// position. Each pair becomes one "items" entry keyed by the id, or by "b:" plus bc when
        /// the id is empty. Pairs with an id over 40 or a bc over 64 characters, both empty, or a
        /// repeated key are skipped, and at most 60 keys are accepted. While no index exists,
        /// "ready" is false and sups is omitted.
        /// </summary>
        private HttpRes PsuListJson(string qp, bool seeCost)
        {
            string[] ids = (QueryVal(qp, "ids") ?? "").Split(new char[] { ',' });
            string[] bcs = (QueryVal(qp, "bcs") ?? "").Split(new char[] { ',' });
            PsuIdx idx = PsuEnsure();
            ChSupMap supMap = ChSuppliers();
            StringBuilder sb = new StringBuilder(512);
            sb.Append("{\"ok\":true,\"ready\":").Append(idx != null ? "true" : "false");
            sb.Append(",\"cost\":").Append(seeCost ? "true" : "false").Append(",\"items\":{");
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            int total = Math.Max(ids.Length, bcs.Length);
            int written = 0;
            for (int i = 0; i < total && keys.Count < 60; i++)
            {
                string id = i < ids.Length ? ids[i].Trim() : "";
                string bc = i < bcs.Length ? bcs[i].Trim() : "";
                if (id == "0")
                {
                    id = "";
                }
                if (id.Length > 40 || bc.Length > 64)
                {
                    continue;
                }
                if (id.Length == 0 && bc.Length == 0)
                {
                    continue;
                }
                // The "b:" prefix keeps bc-based keys from colliding with id keys.
                string key = id.Length > 0 ? id : "b:" + bc;
                if (!keys.Add(key))
                {
                    continue;
                }
                ProdLite prod = PsuFindProd(id, bc);
                // written counts emitted entries, so commas go only between them even when pairs
                // are skipped.
                if (written++ > 0)
                {
                    sb.Append(',');
                }
                sb.Append(JsonQuote(key)).Append(":{\"found\":").Append(prod != null ? "true" : "false");
                if (prod != null && idx != null)
                {
                    string curName;
                    List<PsuOut> rows = PsuRowsFor(prod, idx, supMap, out curName);
                    if (curName.Length > 0)
                    {
                        sb.Append(",\"cur\":").Append(JsonQuote(curName));
                    }
                    sb.Append(",\"sups\":[");
                    // At most 30 supplier rows are written per product, taken from the front of
                    // the newest-first list.
                    for (int r = 0; r < rows.Count && r < 30; r++)
                    {
                        if (r > 0)
                        {
                            sb.Append(',');
                        }
                        PsuRowJson(sb, rows[r], seeCost);
                    }
                    sb.Append(']');
                }
                sb.Append('}');
            }
            sb.Append("}}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Answers a single-product query looked up by id and by b, falling back to bc when b is
        /// empty. It returns the supplier rows, the row with the lowest positive cost as "best",
        /// and a short summary in Chinese, Spanish and Catalan. Overlong inputs get a 400 response.
        /// </summary>
        private HttpRes PsuCheapestJson(string qp, bool seeCost)
        {
            string id = QueryVal(qp, "id") ?? "";
            string bc = QueryVal(qp, "b") ?? "";
            if (bc.Length == 0)
            {
                bc = QueryVal(qp, "bc") ?? "";
            }
            if (id.Length > 40 || bc.Length > 64)
            {
                return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
            }
            // The product is looked up before PsuEnsure, so an unknown product never triggers a
            // first index build.
            ProdLite prod = PsuFindProd(id, bc);
            if (prod == null)
            {
                return Json(200, "{\"ok\":true,\"found\":false}");
            }
            PsuIdx idx = PsuEnsure();
            if (idx == null)
            {
                return Json(200, "{\"ok\":true,\"found\":true,\"ready\":false}");
            }
            ChSupMap supMap = ChSuppliers();
            string curName;
            List<PsuOut> rows = PsuRowsFor(prod, idx, supMap, out curName);
            PsuOut best = null;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].None || rows[i].Cost <= 0d)
                {
                    continue;
                }
                // A lower cost wins when it is lower by more than 5e-05, and near-equal costs go
                // to the later Min. Example: 2.00 at an older Min against 2.00002 at a newer one
                // picks the newer; 1.99 against 2.00 picks 1.99 regardless of date.
                if (best == null || rows[i].Cost < best.Cost - 5e-05 || Math.Abs(rows[i].Cost - best.Cost) < 5e-05 && rows[i].Min > best.Min)
                {
                    best = rows[i];
                }
            }
            // The name prefers NameEs, then Name, then NameZh.
            string name = (prod.NameEs ?? "").Length > 0 ? prod.NameEs : prod.Name ?? "";
            if (name.Length == 0)
            {
                name = prod.NameZh ?? "";
            }
            // Counts the rows that are not the None placeholder; this count is the number shown in
            // the summary.
            int supCount = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                if (!rows[i].None)
                {
                    supCount++;
                }
            }
            StringBuilder sb = new StringBuilder(512);
            sb.Append("{\"ok\":true,\"found\":true,\"ready\":true,\"cost\":").Append(seeCost ? "true" : "false");
            sb.Append(",\"id\":").Append(prod.Id).Append(",\"barcode\":").Append(JsonQuote(prod.Barcode ?? "")).Append(",\"name\":").Append(JsonQuote(name));
            if (best != null)
            {
                sb.Append(",\"best\":");
                PsuRowJson(sb, best, seeCost);
            }
            sb.Append(",\"sups\":[");
            for (int i = 0; i < rows.Count && i < 30; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                PsuRowJson(sb, rows[i], seeCost);
            }
            sb.Append(']');
            string sayZh, sayEs, sayCa;
            // The summary branches cover: no rows; rows but no cost permission; no positive cost
            // among the rows; and a best row from one or from several rows.
            if (supCount == 0)
            {
                sayZh = "这件还没有带供应商和进价的进货记录。";
                sayEs = "Este artículo aún no tiene entradas con proveedor y coste.";
                sayCa = "Aquest article encara no té entrades amb proveïdor i cost.";
            }
            else if (!seeCost)
            {
                sayZh = "进过 " + supCount + " 家供应商的货；进价要有「看进货价」权限才能看。";
                sayEs = "Comprado a " + supCount + " proveedores; para ver costes hace falta el permiso «Ver coste».";
                sayCa = "Comprat a " + supCount + " proveïdors; per veure costos cal el permís «Veure cost».";
            }
            else if (best == null)
            {
                sayZh = "进过 " + supCount + " 家供应商的货，但都没有记下进价。";
                sayEs = "Comprado a " + supCount + " proveedores, sin coste registrado.";
                sayCa = "Comprat a " + supCount + " proveïdors, sense cost registrat.";
            }
            else
            {
                // The cost gets two decimals with a comma separator, so 3.456 becomes "3,46"; the
                // date keeps the first 10 characters of At.
                string cost = best.Cost.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
                string date = best.At.Length >= 10 ? best.At.Substring(0, 10) : best.At;
                if (supCount == 1)
                {
                    sayZh = "只从 " + best.Sup + " 进过，最后一次进价 €" + cost + "（" + date + "）。";
                    sayEs = "Solo comprado a " + best.Sup + ": último coste " + cost + " € (" + date + ").";
                    sayCa = "Només comprat a " + best.Sup + ": darrer cost " + cost + " € (" + date + ").";
                }
                else
                {
                    sayZh = "按每家最后一次进价，最便宜的是 " + best.Sup + "：€" + cost + "（" + date + "），一共比了 " + supCount + " 家。";
                    sayEs = "Según el último coste de cada proveedor, el más barato es " + best.Sup + ": " + cost + " € (" + date + "), entre " + supCount + " proveedores.";
                    sayCa = "Segons el darrer cost de cada proveïdor, el més barat és " + best.Sup + ": " + cost + " € (" + date + "), entre " + supCount + " proveïdors.";
                }
            }
            sb.Append(",\"say\":{\"zh\":").Append(JsonQuote(sayZh)).Append(",\"es\":").Append(JsonQuote(sayEs)).Append(",\"ca\":").Append(JsonQuote(sayCa)).Append("}}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Hands out ids one at a time from a reserved block of BhIdBlock ids. A new block is
        /// reserved when none exists, when the block is used up, or when its next id has fallen
        /// more than 2000 below _shopNextId.
        /// </summary>
        private int BhTakeId()
        {
            lock (_bhIdLock)
            {
                if (_bhIdNext <= 0 || _bhIdNext >= _bhIdEnd || _bhIdNext < _shopNextId - 2000)
                {
                    int start = BhReserveIds(BhIdBlock);
                    _bhIdNext = start;
                    _bhIdEnd = start + BhIdBlock;
                }
                return _bhIdNext++;
            }
        }

        /// <summary>
        /// Reserves n consecutive ids and returns the first. The start is the largest of
        /// _shopNextId, _shopProdCount + 1, and one past the highest numeric id found in
        /// _liveProducts or _prodById, with a minimum of 1; _shopNextId is then moved past the
        /// block. Example: _shopNextId 500, count 480, highest id 620 and n 100 give start 621, and
        /// _shopNextId becomes 721.
        /// </summary>
        private int BhReserveIds(int n)
        {
            int maxLive = 0;
            lock (_liveLock)
            {
                for (int i = 0; i < _liveProducts.Count; i++)
                {
                    string json = _liveProducts[i];
                    if (string.IsNullOrEmpty(json))
                    {
                        continue;
                    }
                    // Tries JsonBare first and JsonStr when that returns empty; ids that do not
                    // parse as integers are ignored.
                    string idText = ShopTicketSync.JsonBare(json, "id");
                    if (idText.Length == 0)
                    {
                        idText = ShopTicketSync.JsonStr(json, "id");
                    }
                    int id;
                    if (int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > maxLive)
                    {
                        maxLive = id;
                    }
                }
            }
            lock (_prodIdxLock)
            {
                int maxIndexed = 0;
                if (_prodById != null)
                {
                    foreach (string key in _prodById.Keys)
                    {
                        int id;
                        if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > maxIndexed)
                        {
                            maxIndexed = id;
                        }
                    }
                }
                int start = Math.Max(Math.Max(_shopNextId, _shopProdCount + 1), Math.Max(maxLive, maxIndexed) + 1);
                if (start < 1)
                {
                    start = 1;
                }
                if (start + n > _shopNextId)
                {
                    _shopNextId = start + n;
                }
                return start;
            }
        }

        /// <summary>
        /// Replaces f by writing text as UTF-8 without a BOM to f + ".tmp", then swapping it in
        /// with File.Replace or, when f does not exist yet, File.Move. IOException and
        /// UnauthorizedAccessException are retried every 200 ms: attempts 0 to 29 sleep and retry,
        /// and the failure at attempt 30 is rethrown, about 6 s in total. Other exceptions
        /// propagate at once.
        /// </summary>
        internal static void BhWriteRetry(string f, string text)
        {
            string tmp = f + ".tmp";
            int attempt = 0;
            while (true)
            {
                try
                {
                    File.WriteAllText(tmp, text, new UTF8Encoding(false));
                    if (File.Exists(f))
                    {
                        File.Replace(tmp, f, null);
                    }
                    else
                    {
                        File.Move(tmp, f);
                    }
                    return;
                }
                catch (IOException)
                {
                    if (attempt >= 30)
                    {
                        throw;
                    }
                    Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt >= 30)
                    {
                        throw;
                    }
                    Thread.Sleep(200);
                }
                attempt++;
            }
        }
    }
}
