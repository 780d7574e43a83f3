/*
 * Keeps a per-product, per-code split of shop and warehouse stock in _codeAlloc, loads it from a
 * JSON file at startup, and writes it back in the background. Loading runs once the product index
 * is ready: it reads the main file or its .bak copy, starts empty on a slave with no file, or
 * calls CodeStockMigrate, then installs the map under _prodIdxLock and reconciles products against
 * it, applying boot notes queued before the load. Changes made here end in CodeSaveSoonLocked,
 * which marks the map dirty and keeps at most one background save pending; that save also appends
 * queued note lines to a separate file. Wherever this code calls a method ending in Locked, it
 * already holds _prodIdxLock. On a slave hub, a background thread periodically pulls the master's
 * split and adopts entries whose shop totals still match.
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
        /// Folds the per-code stock of from into the entry for into by summing both products' shop
        /// and warehouse quantities per code under case-insensitive keys, then drops from's entry
        /// and logs a merge note. A product with no multi-code allocation adds its trimmed barcode
        /// with its whole stock, negatives clamped to zero; for example into with S {A:3,B:2} and
        /// from with barcode C and shop stock 4 give S {A:3,B:2,C:4}. Does nothing when allocation
        /// is off, either product is null or into has no positive id.
        /// </summary>
        private void CodeStockMergeLocked(ProdLite into, ProdLite from)
        {
            if (!_codeAllocOn || into == null || from == null || into.Id <= 0)
            {
                return;
            }
            CodeShareNoteMergeLocked(into);
            var shop = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var wh = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Stays null unless at least one side has an Est list, so the merged entry carries Est
            // only when a source had one.
            List<string> est = null;
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // into is processed first, so its names win over from's for any code both of them
            // name.
            ProdLite[] pair = { into, from };
            for (int i = 0; i < 2; i++)
            {
                ProdLite p = pair[i];
                // Only products for which CodeMulti holds get an allocation from CodeAllocLocked;
                // the others take the barcode branch below.
                CodeAlloc alloc = CodeMulti(p) ? CodeAllocLocked(p, true, p.StockShop, p.StockWh) : null;
                if (alloc != null)
                {
                    // Each source allocation goes through CodeNormLocked, with reason untracked,
                    // before its maps are summed.
                    CodeNormLocked(p, alloc, p.StockShop, p.StockWh, null, "untracked", true);
                    foreach (KeyValuePair<string, double> kv in alloc.S)
                    {
                        CodeAddTo(shop, kv.Key, kv.Value);
                    }
                    foreach (KeyValuePair<string, double> kv in alloc.W)
                    {
                        CodeAddTo(wh, kv.Key, kv.Value);
                    }
                    if (alloc.Est != null)
                    {
                        if (est == null)
                        {
                            est = new List<string>();
                        }
                        est.AddRange(alloc.Est);
                    }
                    if (alloc.N != null)
                    {
                        foreach (KeyValuePair<string, string> kv in alloc.N)
                        {
                            // First writer wins: a code already named by into keeps that name even
                            // if from names it too.
                            if (!names.ContainsKey(kv.Key))
                            {
                                names[kv.Key] = kv.Value;
                            }
                        }
                    }
                }
                else if ((p.Barcode ?? "").Trim().Length > 0)
                {
                    CodeAddTo(shop, p.Barcode.Trim(), Math.Max(0d, p.StockShop));
                    CodeAddTo(wh, p.Barcode.Trim(), Math.Max(0d, p.StockWh));
                }
                // Falls back to NameEs when Name is null or empty; the chosen name is trimmed.
                string name = ((p.Name ?? "").Length > 0 ? p.Name : (p.NameEs ?? "")).Trim();
                if ((p.Barcode ?? "").Trim().Length > 0 && name.Length > 0 && !names.ContainsKey(p.Barcode.Trim()))
                {
                    // Names are cut to 60 characters; the product's own barcode name is added only
                    // if an allocation did not already supply one.
                    names[p.Barcode.Trim()] = name.Length > 60 ? name.Substring(0, 60) : name;
                }
            }

            CodeAlloc merged;
            // Reuses into's existing entry, so fields not overwritten below, such as How, OkAt,
            // EstWhy and SetUids, carry over; otherwise a fresh entry is registered under into.Id.
            if (!_codeAlloc.TryGetValue(into.Id, out merged) || merged == null)
            {
                merged = new CodeAlloc();
                merged.Id = into.Id;
                _codeAlloc[into.Id] = merged;
            }
            // Main becomes into's trimmed barcode, and the summed maps replace the old ones
            // outright.
            merged.Main = (into.Barcode ?? "").Trim();
            merged.S = shop;
            merged.W = wh;
            merged.Est = est;
            merged.N = names;
            // This guard keeps a merge of a product with itself from deleting the entry just
            // written.
            if (from.Id > 0 && from.Id != into.Id)
            {
                _codeAlloc.Remove(from.Id);
            }
            // The note records only the after state, with the source id in the note field.
            CodeFixNoteLocked(into, "merge", null, merged, "from=" + from.Id.ToString(CultureInfo.InvariantCulture));
            CodeSaveSoonLocked();
        }

        /// <summary>
        /// Adds a quantity to a code's running total and rounds the sum through CodeR. An absent
        /// code counts as zero, negative quantities add nothing, and null or empty codes are
        /// ignored.
        /// </summary>
        private static void CodeAddTo(Dictionary<string, double> map, string code, double qty)
        {
            if (string.IsNullOrEmpty(code))
            {
                return;
            }
            double old;
            map.TryGetValue(code, out old);
            map[code] = CodeR(old + Math.Max(0d, qty));
        }

        /// <summary>
        /// Queues a per-code stock change seen before per-code stock has loaded, as an array of id,
        /// barcode, code and quantity. Once _codeAnyOn is set, nothing more is queued. Zero
        /// quantities and empty codes are dropped, and notes past the first 2000 are discarded. The
        /// quantity uses the round-trip format, so parsing it back in CodeApplyBootNotesLocked
        /// gives the same double.
        /// </summary>
        internal static void CodeStockBootNote(string id, string barcode, string code, double qty)
        {
            if (_codeAnyOn)
            {
                return;
            }
            if (string.IsNullOrEmpty(code) || qty == 0d)
            {
                return;
            }
            lock (_codeBootLock)
            {
                if (_codeBootNotes.Count < 2000)
                {
                    _codeBootNotes.Add(new string[] { id ?? "", barcode ?? "", code, qty.ToString("R", CultureInfo.InvariantCulture) });
                }
            }
        }

        /// <summary>
        /// Hands the queued boot notes to the caller and leaves an empty list in their place. The
        /// lock is held only for the swap, and the returned list is no longer shared.
        /// </summary>
        private static List<string[]> CodeTakeBootNotes()
        {
            lock (_codeBootLock)
            {
                List<string[]> notes = _codeBootNotes;
                _codeBootNotes = new List<string[]>();
                return notes;
            }
        }

        /// <summary>
        /// Writes a quantity map as a JSON object whose keys follow the product's code order first,
        /// then any remaining keys in dictionary enumeration order. For example, codes [A,B,C] with
        /// a map holding C, X and A give keys A, C, X, and B is left out because the map lacks it.
        /// A null map gives an empty object.
        /// </summary>
        private static string MapJson(Dictionary<string, double> map, List<string> codes)
        {
            if (map == null)
            {
                return "{}";
            }
            var sb = new StringBuilder("{");
            bool first = true;
            var order = new List<string>();
            if (codes != null)
            {
                for (int i = 0; i < codes.Count; i++)
                {
                    if (map.ContainsKey(codes[i]))
                    {
                        order.Add(codes[i]);
                    }
                }
            }
            // Appends keys the code list did not cover; CodeIn returning null means the key is not
            // yet in order.
            foreach (KeyValuePair<string, double> kv in map)
            {
                if (CodeIn(order, kv.Key) == null)
                {
                    order.Add(kv.Key);
                }
            }
            for (int i = 0; i < order.Count; i++)
            {
                double qty;
                if (map.TryGetValue(order[i], out qty))
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    sb.Append(JsonQuoteStr(order[i])).Append(':').Append(NumInv(qty));
                }
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Writes a string list as a JSON array. A null list gives an empty array, and null
        /// elements become empty strings.
        /// </summary>
        private static string ListJson(List<string> list)
        {
            var sb = new StringBuilder("[");
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(JsonQuoteStr(list[i] ?? ""));
                }
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Builds a single-line JSON record of a change to a product's split. It holds UTC and
        /// local timestamps, the reason, id, barcode, the product's shop and warehouse totals, and
        /// optional before and after maps ordered by the product's code list. Lines wait in
        /// _codeFixLines until CodeSaveNow appends them to the note file; once 5000 are pending,
        /// new records are dropped until that list is swapped out.
        /// </summary>
        private void CodeFixNoteLocked(ProdLite p, string why, CodeAlloc before, CodeAlloc after, string extra)
        {
            List<string> codes = CodeListOf(p);
            var sb = new StringBuilder();
            sb.Append("{\"at\":").Append(JsonQuoteStr(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
            sb.Append(",\"local\":").Append(JsonQuoteStr(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            sb.Append(",\"why\":").Append(JsonQuoteStr(why ?? ""));
            // A null product is written with id 0 and an empty barcode, and its stock totals are
            // left out.
            sb.Append(",\"id\":").Append(p != null ? p.Id : 0);
            sb.Append(",\"barcode\":").Append(JsonQuoteStr(p == null ? "" : (p.Barcode ?? "")));
            if (p != null)
            {
                sb.Append(",\"stockShop\":").Append(NumInv(p.StockShop));
                sb.Append(",\"stockWarehouse\":").Append(NumInv(p.StockWh));
            }
            if (before != null)
            {
                sb.Append(",\"before\":{\"s\":").Append(MapJson(before.S, codes)).Append(",\"w\":").Append(MapJson(before.W, codes)).Append('}');
            }
            if (after != null)
            {
                sb.Append(",\"after\":{\"s\":").Append(MapJson(after.S, codes)).Append(",\"w\":").Append(MapJson(after.W, codes)).Append('}');
            }
            if (!string.IsNullOrEmpty(extra))
            {
                sb.Append(",\"note\":").Append(JsonQuoteStr(extra));
            }
            sb.Append('}');
            if (_codeFixLines.Count < 5000)
            {
                _codeFixLines.Add(sb.ToString());
            }
            // This also marks the map dirty, so the next save rewrites the stock file as well as
            // flushing the note lines.
            CodeSaveSoonLocked();
        }

        /// <summary>
        /// Logs a borrow as a note with only the after state. The note text has the form op=X
        /// code=Y short=Q, plus uid=U when a uid is given.
        /// </summary>
        private void CodeBorrowNoteLocked(ProdLite p, CodeAlloc alloc, string code, double qty, string op, string uid)
        {
            CodeFixNoteLocked(p, "borrow", null, alloc, "op=" + (op ?? "") + " code=" + (code ?? "") + " short=" + NumInv(qty) + (string.IsNullOrEmpty(uid) ? "" : " uid=" + uid));
        }

        /// <summary>
        /// Marks the map dirty and, unless a save is already queued, schedules one on the thread
        /// pool. _codeSaveQueued goes from 0 to 1 here and back to 0 inside CodeSaveNow. A burst of
        /// changes within the delay therefore collapses into one write, and changes made after
        /// CodeSaveNow takes its snapshot queue a new save.
        /// </summary>
        private void CodeSaveSoonLocked()
        {
            _codeAllocDirty = true;
            if (Interlocked.CompareExchange(ref _codeSaveQueued, 1, 0) != 0)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Waits SlvImgGapMs before saving so further changes join this save; if the
                    // sleep throws, the save still runs.
                    Thread.Sleep(SlvImgGapMs);
                }
                catch
                {
                }
                // Exceptions are swallowed here because an unhandled exception on a pool thread
                // would end the process.
                try
                {
                    CodeSaveNow();
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Takes a snapshot under _prodIdxLock and does the disk work under _codeSaveLock, so the
        /// index lock is not held during file I/O. The JSON is built only when allocation is on and
        /// something changed. The dirty flag and the note list are cleared inside the same lock, so
        /// later changes mark them anew.
        /// </summary>
        private void CodeSaveNow()
        {
            string json = null;
            List<string> fixLines;
            lock (_prodIdxLock)
            {
                // Cleared before the snapshot, so any change after this point queues a fresh save.
                Interlocked.Exchange(ref _codeSaveQueued, 0);
                if (_codeAllocOn && _codeAllocDirty)
                {
                    json = CodeFileJsonLocked();
                }
                _codeAllocDirty = false;
                fixLines = _codeFixLines;
                _codeFixLines = new List<string>();
            }
            lock (_codeSaveLock)
            {
                // Writes UTF-8 without a byte-order mark through WriteAtomicOk. If that reports
                // failure, a new save is queued, which marks the map dirty again so the next
                // attempt rebuilds the JSON.
                if (json != null && !WriteAtomicOk(CodeStockFile(), new UTF8Encoding(false).GetBytes(json), true))
                {
                    lock (_prodIdxLock)
                    {
                        CodeSaveSoonLocked();
                    }
                }
                if (fixLines != null && fixLines.Count > 0)
                {
                    try
                    {
                        Directory.CreateDirectory(StoreDir());
                        // Note lines are appended one per line, and each batch ends in a newline.
                        // If the append throws, this batch is not retried.
                        File.AppendAllText(CodeStockFixFile(), string.Join("\n", fixLines.ToArray()) + "\n", new UTF8Encoding(false));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the whole map as version 1 of the stock file, with the save time and the
        /// migration time. Items go out in ascending id order so the file stays stable between
        /// saves, and null entries are skipped. Map keys follow the product's code list when the
        /// product is found in _prodById. Est with its reason and time, how, okAt, n and uids are
        /// written only when present and non-empty.
        /// </summary>
        private string CodeFileJsonLocked()
        {
            var sb = new StringBuilder();
            sb.Append("{\"v\":1,\"at\":").Append(JsonQuoteStr(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
            sb.Append(",\"migratedAt\":").Append(JsonQuoteStr(_codeMigratedAt ?? ""));
            sb.Append(",\"items\":[");
            var ids = new List<int>(_codeAlloc.Keys);
            ids.Sort();
            bool first = true;
            for (int i = 0; i < ids.Count; i++)
            {
                CodeAlloc alloc = _codeAlloc[ids[i]];
                if (alloc == null)
                {
                    continue;
                }
                ProdLite p = null;
                if (_prodById != null)
                {
                    // _prodById is keyed by the id as an invariant-culture string.
                    _prodById.TryGetValue(ids[i].ToString(CultureInfo.InvariantCulture), out p);
                }
                List<string> codes = p != null ? CodeListOf(p) : null;
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                sb.Append("{\"id\":").Append(alloc.Id);
                sb.Append(",\"bc\":").Append(JsonQuoteStr(alloc.Main ?? ""));
                sb.Append(",\"s\":").Append(MapJson(alloc.S, codes));
                sb.Append(",\"w\":").Append(MapJson(alloc.W, codes));
                if (alloc.Est != null && alloc.Est.Count > 0)
                {
                    sb.Append(",\"est\":").Append(ListJson(alloc.Est));
                    sb.Append(",\"estWhy\":").Append(JsonQuoteStr(alloc.EstWhy ?? ""));
                    sb.Append(",\"estAt\":").Append(JsonQuoteStr(alloc.EstAt ?? ""));
                }
                if (!string.IsNullOrEmpty(alloc.How))
                {
                    sb.Append(",\"how\":").Append(JsonQuoteStr(alloc.How));
                }
                if (!string.IsNullOrEmpty(alloc.OkAt))
                {
                    sb.Append(",\"okAt\":").Append(JsonQuoteStr(alloc.OkAt));
                }
                if (alloc.N != null && alloc.N.Count > 0)
                {
                    sb.Append(",\"n\":").Append(NameMapJson(alloc.N, null));
                }
                if (alloc.SetUids != null && alloc.SetUids.Count > 0)
                {
                    sb.Append(",\"uids\":").Append(ListJson(alloc.SetUids));
                }
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Parses stock file text back into allocations keyed by id. Returns null when the root is
        /// not an object or has no items list, and the loader treats that as unreadable. Items that
        /// are not objects, or whose id is zero or less, are skipped, and a repeated id keeps the
        /// last item.
        /// </summary>
        private static Dictionary<int, CodeAlloc> CodeParseFile(string text, out string migratedAt)
        {
            migratedAt = "";
            var root = WsParse(text) as Dictionary<string, object>;
            if (root == null)
            {
                return null;
            }
            migratedAt = WsStr(root, "migratedAt");
            var items = WsGet(root, "items") as List<object>;
            if (items == null)
            {
                return null;
            }
            var result = new Dictionary<int, CodeAlloc>();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i] as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                // The cast truncates a fractional id, so 12.7 becomes 12.
                int id = (int)WsNum(item, "id");
                if (id <= 0)
                {
                    continue;
                }
                var alloc = new CodeAlloc();
                alloc.Id = id;
                alloc.Main = WsStr(item, "bc");
                var shop = WsGet(item, "s") as Dictionary<string, object>;
                var wh = WsGet(item, "w") as Dictionary<string, object>;
                if (shop != null)
                {
                    foreach (KeyValuePair<string, object> kv in shop)
                    {
                        // Quantities are clamped to zero and rounded through CodeR, and values
                        // ObjNum cannot convert read as zero.
                        alloc.S[kv.Key] = CodeR(Math.Max(0d, ObjNum(kv.Value)));
                    }
                }
                if (wh != null)
                {
                    foreach (KeyValuePair<string, object> kv in wh)
                    {
                        alloc.W[kv.Key] = CodeR(Math.Max(0d, ObjNum(kv.Value)));
                    }
                }
                var est = WsGet(item, "est") as List<object>;
                // EstWhy and EstAt are read only alongside a non-empty est list, matching how
                // CodeFileJsonLocked writes them.
                if (est != null && est.Count > 0)
                {
                    alloc.Est = new List<string>();
                    for (int j = 0; j < est.Count; j++)
                    {
                        alloc.Est.Add(Convert.ToString(est[j], CultureInfo.InvariantCulture));
                    }
                    alloc.EstWhy = WsStr(item, "estWhy");
                    alloc.EstAt = WsStr(item, "estAt");
                }
                alloc.How = WsStr(item, "how");
                // OkAt falls back to an empty string when WsStr gives null.
                alloc.OkAt = WsStr(item, "okAt") ?? "";
                var names = WsGet(item, "n") as Dictionary<string, object>;
                if (names != null)
                {
                    foreach (KeyValuePair<string, object> kv in names)
                    {
                        alloc.N[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    }
                }
                var uids = WsGet(item, "uids") as List<object>;
                if (uids != null)
                {
                    alloc.SetUids = new List<string>();
                    for (int j = 0; j < uids.Count; j++)
                    {
                        alloc.SetUids.Add(Convert.ToString(uids[j], CultureInfo.InvariantCulture));
                    }
                }
                result[id] = alloc;
            }
            return result;
        }

        private static double ObjNum(object v)
        {
            if (v == null)
            {
                return 0d;
            }
            try
            {
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Entry point once the product index is ready. It does nothing during a restore.
        /// _codeLoadGate lets only one caller run the load, and a caller that finds allocation
        /// already on returns without the link reconcile below.
        /// </summary>
        private void CodeStockOnIndexReady()
        {
            if (_codeRestoring)
            {
                return;
            }
            lock (_codeLoadGate)
            {
                if (_codeAllocOn)
                {
                    return;
                }
                // Whether or not this load turned allocation on, the link reconcile below still
                // runs under _prodIdxLock, with any exception swallowed.
                CodeStockLoadCore();
            }
            try
            {
                lock (_prodIdxLock)
                {
                    StockLinkReconcileLocked();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads per-code stock in a fixed order: shared data through CodeShareLoad, then the
        /// codestock-off.txt switch in StoreDir, then the stock file or its .bak copy. The result
        /// is one of: off; unreadable and off for this run; empty on a slave with no file; handed
        /// to CodeStockMigrate when no file exists; or loaded and reconciled. An exception is
        /// logged to BootLog and leaves allocation off unless it had already been switched on.
        /// </summary>
        private void CodeStockLoadCore()
        {
            try
            {
                CodeShareLoad();
                // The switch is checked after CodeShareLoad, so that call runs even when per-code
                // stock is off.
                if (File.Exists(Path.Combine(StoreDir(), "codestock-off.txt")))
                {
                    try
                    {
                        BootLog.Mark("[codestock] off (codestock-off.txt)");
                    }
                    catch
                    {
                    }
                    return;
                }
                string file = CodeStockFile();
                Dictionary<int, CodeAlloc> loaded = null;
                string migratedAt = "";
                if (File.Exists(file))
                {
                    // The .bak copy is tried only when the main file exists and reading or parsing
                    // it throws or returns null.
                    string[] candidates = { file, file + ".bak" };
                    for (int i = 0; i < candidates.Length && loaded == null; i++)
                    {
                        try
                        {
                            if (File.Exists(candidates[i]))
                            {
                                loaded = CodeParseFile(File.ReadAllText(candidates[i], Encoding.UTF8), out migratedAt);
                            }
                        }
                        catch
                        {
                            loaded = null;
                        }
                    }
                    // With a file present but neither copy usable, the load stops here instead of
                    // migrating, and allocation stays off until the next run.
                    if (loaded == null)
                    {
                        try
                        {
                            BootLog.Mark("[codestock] codestock.json unreadable, per-code stock off this run");
                        }
                        catch
                        {
                        }
                        return;
                    }
                }
                // A slave with no stock file starts from an empty map instead of migrating.
                if (loaded == null && HubKind() == "slave")
                {
                    loaded = new Dictionary<int, CodeAlloc>();
                }
                if (loaded == null)
                {
                    // On a non-slave with no file, CodeStockMigrate handles first setup, and this
                    // method returns without the steps below.
                    CodeStockMigrate();
                    return;
                }
                // Boot notes are taken before _codeAnyOn is set; CodeStockBootNote stops queuing
                // once that flag is true.
                List<string[]> notes = CodeTakeBootNotes();
                lock (_prodIdxLock)
                {
                    _codeAlloc = loaded;
                    _codeMigratedAt = migratedAt ?? "";
                    _codeAllocOn = true;
                    _codeAnyOn = true;
                    // The reconcile runs while the lock is still held, so no other caller under
                    // _prodIdxLock sees the new map before the boot notes are applied.
                    CodeReconcileAllLocked("load", notes);
                }
                try
                {
                    BootLog.Mark("[codestock] loaded n=" + loaded.Count);
                }
                catch
                {
                }
                // Only a slave starts the pull thread, and only after the map is installed.
                if (HubKind() == "slave")
                {
                    CodeStockSlavePullLoop();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    BootLog.Mark("[codestock] load failed " + ex.GetType().Name + " " + ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Brings the map in line with the current product list. It applies boot notes to their
        /// products, normalizes the allocation of every live multi-code product, and removes
        /// entries whose ids are not live. Does nothing while _prodList is null.
        /// </summary>
        private void CodeReconcileAllLocked(string why, List<string[]> notes)
        {
            if (_prodList == null)
            {
                return;
            }
            Dictionary<int, List<string[]>> notesById = null;
            if (notes != null && notes.Count > 0)
            {
                notesById = new Dictionary<int, List<string[]>>();
                for (int i = 0; i < notes.Count; i++)
                {
                    // Each note is matched by barcode and id through FindProdLiteLocked; notes
                    // whose product is not found or has no positive id are discarded.
                    ProdLite p = FindProdLiteLocked(notes[i][1], notes[i][0]);
                    if (p != null && p.Id > 0)
                    {
                        List<string[]> list;
                        if (!notesById.TryGetValue(p.Id, out list))
                        {
                            list = new List<string[]>();
                            notesById[p.Id] = list;
                        }
                        list.Add(notes[i]);
                    }
                }
            }
            var live = new HashSet<int>();
            for (int i = 0; i < _prodList.Count; i++)
            {
                ProdLite p = _prodList[i];
                // A product counts as live only if it is present, not gone, has at least one code,
                // has a positive id and passes CodeMulti. Entries for any other product become
                // stale below.
                if (p == null || p.Gone || p.Codes == null || p.Codes.Length == 0 || p.Id <= 0 || !CodeMulti(p))
                {
                    continue;
                }
                live.Add(p.Id);
                CodeAlloc alloc = CodeAllocLocked(p, true, p.StockShop, p.StockWh);
                if (alloc == null)
                {
                    continue;
                }
                List<string[]> own;
                if (notesById != null && notesById.TryGetValue(p.Id, out own))
                {
                    // Boot notes are applied before CodeNormLocked, so normalization sees the
                    // adjusted shop split.
                    CodeApplyBootNotesLocked(p, alloc, own);
                }
                CodeNormLocked(p, alloc, p.StockShop, p.StockWh, null, why, true);
            }
            // Stale ids are collected first and removed afterwards, because removing from
            // _codeAlloc while enumerating it would throw.
            List<int> stale = null;
            foreach (KeyValuePair<int, CodeAlloc> kv in _codeAlloc)
            {
                if (!live.Contains(kv.Key))
                {
                    if (stale == null)
                    {
                        stale = new List<int>();
                    }
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    CodeAlloc old = _codeAlloc[stale[i]];
                    _codeAlloc.Remove(stale[i]);
                    // Each dropped entry is logged as a drop note holding its barcode and its old
                    // shop map.
                    _codeFixLines.Add("{\"at\":" + JsonQuoteStr(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
                        + ",\"why\":\"drop\",\"id\":" + stale[i].ToString(CultureInfo.InvariantCulture)
                        + ",\"barcode\":" + JsonQuoteStr(old != null ? old.Main : "")
                        + ",\"before\":{\"s\":" + MapJson(old != null ? old.S : null, null) + "}}");
                }
                // One save is queued for all the drops together.
                CodeSaveSoonLocked();
            }
        }

        /// <summary>
        /// Starts one background pull thread per process; _codeSlavePulling stays 1 after the first
        /// call, so later calls return at once. The first pull waits AmMergeAt milliseconds and
        /// later ones 900000 milliseconds, which is fifteen minutes. The hub role is checked on
        /// every round, so pulls pause while the hub is not a slave but the thread keeps running;
        /// it exits only if the sleep throws.
        /// </summary>
        private void CodeStockSlavePullLoop()
        {
            if (Interlocked.CompareExchange(ref _codeSlavePulling, 1, 0) != 0)
            {
                return;
            }
            new Thread(() =>
            {
                int delay = AmMergeAt;
                while (true)
                {
                    try
                    {
                        Thread.Sleep(delay);
                    }
                    catch
                    {
                        break;
                    }
                    delay = 900000;
                    try
                    {
                        if (HubKind() == "slave")
                        {
                            CodeStockSlavePullOnce();
                        }
                    }
                    catch
                    {
                    }
                }
            })
            {
                // Runs as a background thread, so it does not keep the process alive, and at
                // below-normal priority.
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "TORRELOR-CODESTOCK-PULL"
            }.Start();
        }

        private void CodeStockSlavePullOnce()
        {
            string host = (_masterHost ?? "").Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
            int slash = host.IndexOf('/');
            if (slash >= 0)
            {
                host = host.Substring(0, slash);
            }
            if (host.Length == 0)
            {
                return;
            }
            if (host.IndexOf(':') < 0)
            {
                host += ":18765";
            }
            string body = FetchRemoteJson("GET", "http://" + host + "/api/codestock?all=1", "", "", _deviceId, "pc", "", SlvMirFirstMs);
            if (string.IsNullOrEmpty(body))
            {
                return;
            }
            var resp = WsParse(body) as Dictionary<string, object>;
            if (resp == null)
            {
                return;
            }
            object ok = WsGet(resp, "ok");
            if (!(ok is bool) || !(bool)ok)
            {
                return;
            }
            var items = WsGet(resp, "items") as List<object>;
            if (items == null)
            {
                return;
            }
            lock (_prodIdxLock)
            {
                // Allocation may have been switched off since the fetch began, so this is
                // rechecked under the lock before anything is touched.
                if (!_codeAllocOn)
                {
                    return;
                }
                // Shared data in the reply is adopted through CodeShareAdoptPullLocked before the
                // per-item loop.
                CodeShareAdoptPullLocked(resp);
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i] as Dictionary<string, object>;
                    if (item == null)
                    {
                        continue;
                    }
                    int id = (int)WsNum(item, "id");
                    ProdLite p = null;
                    if (id > 0 && _prodById != null)
                    {
                        _prodById.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out p);
                    }
                    // An item is skipped unless its product exists, passes CodeMulti, and has a
                    // master stock equal to the local shop total within CodeEps. For example, a
                    // master stock of 10 against a local 9 leaves the local split alone.
                    if (p == null || !CodeMulti(p) || Math.Abs(WsNum(item, "stock") - p.StockShop) > CodeEps)
                    {
                        continue;
                    }
                    CodeAlloc alloc = CodeAllocLocked(p, true, p.StockShop, p.StockWh);
                    if (alloc == null)
                    {
                        continue;
                    }
                    List<string> codes = CodeListOf(p);
                    var shop = WsGet(item, "codeStock") as Dictionary<string, object>;
                    var wh = WsGet(item, "codeWh") as Dictionary<string, object>;
                    // The shop and warehouse maps are each adopted only when the item carries
                    // them.
                    if (shop != null)
                    {
                        CodeAdoptMap(alloc.S, shop, codes);
                    }
                    if (wh != null)
                    {
                        CodeAdoptMap(alloc.W, wh, codes);
                    }
                    var est = WsGet(item, "codeEst") as List<object>;
                    // Est is replaced, not merged: an item without codeEst clears it. Codes from
                    // the master are kept only if the product has them, and duplicates are
                    // dropped.
                    alloc.Est = null;
                    if (est != null && est.Count > 0)
                    {
                        alloc.Est = new List<string>();
                        for (int j = 0; j < est.Count; j++)
                        {
                            string code = CodeIn(codes, Convert.ToString(est[j], CultureInfo.InvariantCulture));
                            if (code != null && CodeIn(alloc.Est, code) == null)
                            {
                                alloc.Est.Add(code);
                            }
                        }
                    }
                    // Normalizes with reason host-pull and false as the last argument, where
                    // loading and merging pass true.
                    CodeNormLocked(p, alloc, p.StockShop, p.StockWh, null, "host-pull", false);
                    // A save is queued for each adopted item, and CodeSaveSoonLocked collapses
                    // these into one write.
                    CodeSaveSoonLocked();
                }
            }
        }

        /// <summary>
        /// Replays boot notes against a product's shop split to close the gap between the shop
        /// total and the sum of the per-code shop quantities. A positive note lowers its code only
        /// while the sum exceeds the total, and a negative note raises its code only while the
        /// total exceeds the sum. Each move is capped by the remaining gap, and notes for codes the
        /// product lacks are skipped.
        /// </summary>
        private void CodeApplyBootNotesLocked(ProdLite p, CodeAlloc alloc, List<string[]> notes)
        {
            List<string> codes = CodeListOf(p);
            // Example: a total of 10 and a split sum of 13 give a gap of -3. A note of +2 on code
            // A holding 5 takes 2, leaving A at 3 and the gap at -1. With a gap of +2, a note of
            // -5 on code B gives 2 and closes the gap.
            double gap = CodeR(Math.Max(0d, p.StockShop) - CodeSum(alloc.S));
            for (int i = 0; i < notes.Count; i++)
            {
                string code = CodeIn(codes, notes[i][2]);
                if (code == null)
                {
                    continue;
                }
                double qty;
                // A quantity that does not parse reads as 0, which matches neither branch.
                double.TryParse(notes[i][3], NumberStyles.Float, CultureInfo.InvariantCulture, out qty);
                if (qty > 0d && gap < -0.0005)
                {
                    // The take is also capped by the code's current quantity, so no code goes
                    // below zero.
                    double take = Math.Min(Math.Min(qty, alloc.S[code]), -gap);
                    alloc.S[code] = CodeR(alloc.S[code] - take);
                    gap = CodeR(gap + take);
                }
                else if (qty < 0d && gap > CodeEps)
                {
                    double give = Math.Min(-qty, gap);
                    alloc.S[code] = CodeR(alloc.S[code] + give);
                    gap = CodeR(gap - give);
                }
            }
            // A save is queued even when no note moved any quantity.
            CodeSaveSoonLocked();
        }
    }
}
