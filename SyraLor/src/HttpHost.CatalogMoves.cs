/*
 * Carries supplier renames and catalog category/subcategory moves into the in-memory product index
 * (_prodList under _prodIdxLock), the live and recent product JSON rows (under _liveLock) and the
 * shop file on disk, whose writes are serialised by _shopWriteLock. Each in-memory pass also
 * yields small per-product JSON patches keyed by id and barcode, deduplicated across the index and
 * live rows, which are then upserted into the unwrapped shop bytes and written back atomically.
 * Catalog moves are queued as waves under _catMoveGate and replayed in order by a single
 * background worker that scans the index in 4000-row chunks. Incoming uploads are split into
 * per-module store files, and reads re-attach those files to the shop bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Builds a patch that sets only the supplier to "00", with id and barcode as the match
        /// keys when present; e.g. id 5 with an empty barcode gives {"id":5,"supplier":"00"}, and
        /// id 0 with an empty barcode gives just {"supplier":"00"}.
        /// </summary>
        private static string SupplierOnlyPatchJson(int id, string barcode)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool wrote = false;
            if (id > 0) { sb.Append("\"id\":").Append(id.ToString(CultureInfo.InvariantCulture)); wrote = true; }
            if (!string.IsNullOrEmpty(barcode))
            {
                if (wrote) sb.Append(',');
                sb.Append("\"barcode\":").Append(PrinterBridge.JsonQuote(barcode));
                wrote = true;
            }
            if (wrote) sb.Append(',');
            sb.Append("\"supplier\":\"00\"}");
            return sb.ToString();
        }

        /// <summary>Deleted suppliers have no row in the active list; clients
        /// still need that exact old name for historical treatment.  Keep those
        /// dictionary tombstones only inside the supplier API response.</summary>
        private static List<string> WithGoneAliasRows(
            List<string> suppliers, List<string> goneNames)
        {
            // With nothing to add the caller's list itself is returned; otherwise a copy is
            // extended, so the input list is never modified.
            if (goneNames == null || goneNames.Count == 0) return suppliers;
            List<string> merged = new List<string>(suppliers);
            for (int i = 0; i < goneNames.Count; i++)
            {
                string oldName = goneNames[i];
                if (string.IsNullOrEmpty(oldName)) continue;
                // Each tombstone row has an empty code and deleted:true; null or empty old names
                // are skipped.
                merged.Add("{\"code\":\"\",\"name\":" +
                    PrinterBridge.JsonQuote(oldName) + ",\"deleted\":true}");
            }
            return merged;
        }

        /// <summary>
        /// Each rename pair is read as [0]=old name, [1]=new name and emitted as
        /// {"name":new,"oldName":old}; a null list gives an empty list, not null.
        /// </summary>
        private static List<string> RenameRows(List<string[]> renames)
        {
            List<string> rows = new List<string>();
            if (renames == null) return rows;
            for (int i = 0; i < renames.Count; i++)
                rows.Add("{\"name\":" + PrinterBridge.JsonQuote(renames[i][1]) +
                         ",\"oldName\":" + PrinterBridge.JsonQuote(renames[i][0]) + "}");
            return rows;
        }

        /// <summary>
        /// Trims the supplier and compares it case-insensitively with each old name, returning the
        /// first match's new name; e.g. " acme " matches ["Acme","Beta"] and yields "Beta". Only
        /// one lookup is made, so A→B plus B→C turns an A supplier into B, not C.
        /// </summary>
        private static string RenameTarget(string sup, List<string[]> renames)
        {
            if (string.IsNullOrEmpty(sup)) return null;
            string curName = sup.Trim();
            if (curName.Length == 0) return null;
            for (int i = 0; i < renames.Count; i++)
                if (string.Equals(curName, renames[i][0], StringComparison.OrdinalIgnoreCase))
                    return renames[i][1];
            return null;
        }

        /// <summary>
        /// Renames the supplier on indexed products and on the live and recent
        /// product rows, so API output no longer shows the old supplier name.
        ///
        /// Returns supplier-only patches for the disk write, or null when no
        /// product changed.
        /// </summary>
        private List<string> TakeRenamedSupplierProductPatches(
            List<string[]> renames)
        {
            // patches stays null until a product actually needs a patch, so a null result tells
            // the caller there is nothing to write from the index or live rows.
            if (renames == null || renames.Count == 0) return null;
            List<string> patches = null;
            // patchSeen is shared with the live-row pass below, so a product present in both the
            // index and the live lists produces a single patch.
            Dictionary<string, bool> patchSeen = new Dictionary<string, bool>(
                StringComparer.OrdinalIgnoreCase);
            int listHits = 0;
            lock (_prodIdxLock)
            {
                List<ProdLite> list = _prodList;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        ProdLite pl = list[i];
                        if (pl == null) continue;
                        string target = RenameTarget(pl.Supplier, renames);
                        if (target == null) continue;
                        // The ProdLite is changed in place while _prodIdxLock is held, so index
                        // readers see either the old or the new name.
                        pl.Supplier = target;
                        listHits++;
                        // An empty key means the product has neither a usable id nor a barcode; it
                        // is renamed in memory but gets no disk patch.
                        string pk = SupplierPatchKey(pl.Id, pl.Barcode);
                        if (pk.Length == 0 || patchSeen.ContainsKey(pk)) continue;
                        patchSeen[pk] = true;
                        if (patches == null) patches = new List<string>();
                        patches.Add(
                            SupplierNamePatchJson(pl.Id, pl.Barcode, target));
                    }
                }
            }
            int liveHits = 0;
            lock (_liveLock)
            {
                // Live and recent rows are both rewritten under one _liveLock hold, and both feed
                // the same dedup set.
                liveHits += RenameSupplierRowsLocked(_liveProducts, renames, patchSeen, ref patches);
                liveHits += RenameSupplierRowsLocked(_recentProducts, renames, patchSeen, ref patches);
                // The live key cache is flagged dirty even when no live row matched.
                _liveProdKeys.Dirty = true;
            }
            // Logging is wrapped so a logging failure cannot change the result.
            try { BootLog.Mark("supplier-rename listHits=" + listHits +
                " liveHits=" + liveHits + " patches=" +
                (patches == null ? 0 : patches.Count)); } catch { }
            return patches;
        }

        /// <summary>Caller holds _liveLock. seen/patches optional (live list only).</summary>
        private static int RenameSupplierRowsLocked(
            List<string> rows, List<string[]> renames,
            Dictionary<string, bool> seen, ref List<string> patches)
        {
            // Rows are raw JSON strings; the supplier value is read out, matched via RenameTarget,
            // then replaced by splicing a freshly quoted value over the exact original key-value
            // text.
            if (rows == null) return 0;
            int liveHits = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                    string pj = rows[r];
                    if (string.IsNullOrEmpty(pj)) continue;
                    string sup = ShopTicketSync.JsonStr(pj, "supplier");
                    string target = RenameTarget(sup, renames);
                    if (target == null) continue;
                    // Rebuilds the original "supplier":"..." text by escaping backslashes first
                    // and then quotes, so the backslashes added for quotes are not doubled; rows
                    // that encode the value differently (other escapes, spaces around the colon)
                    // are not found and are left as they are.
                    string oldKv = "\"supplier\":\"" + sup.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                    int kv = pj.IndexOf(oldKv, StringComparison.Ordinal);
                    if (kv < 0) continue;
                    string newKv = "\"supplier\":" + PrinterBridge.JsonQuote(target);
                    // Only the first occurrence of the exact key-value text is replaced.
                    string updated = pj.Substring(0, kv) + newKv + pj.Substring(kv + oldKv.Length);
                    rows[r] = updated;
                    liveHits++;
                    // If id is missing or not an integer, pid stays 0 and the patch omits id,
                    // relying on the barcode.
                    int pid; int.TryParse(ShopTicketSync.JsonBare(updated, "id"), out pid);
                    string pbarcode = ShopTicketSync.JsonStr(updated, "barcode");
                    string pk = SupplierPatchKey(pid, pbarcode);
                    // With seen null there is no deduplication, and every renamed row adds a
                    // patch.
                    if (pk.Length == 0 || (seen != null && seen.ContainsKey(pk))) continue;
                    if (seen != null) seen[pk] = true;
                    if (patches == null) patches = new List<string>();
                    patches.Add(SupplierNamePatchJson(pid, pbarcode, target));
            }
            return liveHits;
        }

        /// <summary>
        /// A supplier-only patch for a rename, applied by
        /// ShopTicketSync.UpsertProducts.
        /// </summary>
        private static string SupplierNamePatchJson(
            int id, string barcode, string supplier)
        {
            // Same layout as the supplier-only patch but carries the new name; e.g. id 12, barcode
            // "690", supplier "B" gives {"id":12,"barcode":"690","supplier":"B"}.
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool wrote = false;
            if (id > 0) { sb.Append("\"id\":").Append(id.ToString(CultureInfo.InvariantCulture)); wrote = true; }
            if (!string.IsNullOrEmpty(barcode))
            {
                if (wrote) sb.Append(',');
                sb.Append("\"barcode\":").Append(PrinterBridge.JsonQuote(barcode));
                wrote = true;
            }
            if (wrote) sb.Append(',');
            sb.Append("\"supplier\":").Append(PrinterBridge.JsonQuote(supplier)).Append('}');
            return sb.ToString();
        }

        private void QueueSupplierRenameDiskWrite(
            List<string> patches, List<string[]> renames)
        {
            // With no patches, the disk write is skipped unless renames exist and the product
            // index is not ready; in that case the shop file is renamed by supplier name instead,
            // because no per-product patch could be computed.
            bool havePatches = patches != null && patches.Count > 0;
            if (!havePatches && (renames == null || renames.Count == 0 || _prodIdxReady)) return;
            // The fallback rows are built on the calling thread before queueing, so the worker
            // does not read renames later.
            List<string> fallbackRows = havePatches ? null : RenameRows(renames);
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    // Holding _shopWriteLock keeps this read-modify-write from interleaving with
                    // other shop writes.
                    lock (_shopWriteLock)
                    {
                        // Recovery and split are run before the file is read, so the patches apply
                        // to the current file layout.
                        EnsureShopRecovered();
                        EnsureShopSplit();
                        string sp = ShopFile();
                        if (!File.Exists(sp)) return;
                        byte[] fileBytes = File.ReadAllBytes(sp);
                        byte[] cur = ShopTicketSync.UnwrapShopEnvelope(fileBytes);
                        if (cur == null) return;
                        byte[] next = cur;
                        if (havePatches)
                        {
                            // Eight or more patches use the batch upsert, fewer use the per-item
                            // path; e.g. 8 patches go to UpsertProductsBatch and 7 to
                            // UpsertProducts.
                            if (patches.Count >= 8)
                                next = ShopTicketSync.UpsertProductsBatch(cur, patches);
                            else
                                next = ShopTicketSync.UpsertProducts(cur, patches);
                        }
                        else
                        {
                            next = ShopTicketSync.ApplySupplierRenames(cur, fallbackRows);
                        }
                        if (next == null) return;
                        // Nothing changed; skip the write.
                        if (ReferenceEquals(next, cur) && ReferenceEquals(cur, fileBytes)) return;
                        WriteAtomic(sp, next);
                        // After a successful write the cached product spans, span file note and
                        // shop stats are refreshed, each on a best-effort basis, so a failure
                        // there does not undo the write.
                        try { RememberProdSpans(next); } catch { }
                        try { NoteSpanFile(sp); } catch { }
                        try
                        {
                            DateTime wt = File.GetLastWriteTimeUtc(sp);
                            ScanShopStats(next, wt.Ticks, next.Length);
                        }
                        catch { }
                    }
                }
                catch (Exception wex)
                {
                    // Failures on the worker thread are only logged; the in-memory rename stays
                    // applied.
                    try { BootLog.Mark("supplier-rename disk fail " + wex.Message); } catch { }
                }
            });
        }

        /// <summary>
        /// If an upload carries sales/invoices/customers/etc., move those blobs
        /// into their module files instead of writing them into shop.json.
        /// Keeps shop.json small.
        /// </summary>
        private void RouteIncomingModulesLocked(byte[] incoming)
        {
            // Payloads under 30 bytes are ignored; each named array is then handed to its own
            // store file, with customers, catalog and settings going through their own routines.
            if (incoming == null || incoming.Length < 30) return;
            List<string> changed = new List<string>();
            MigrateArrayLocked(incoming, "sales", SalesFile(), "sales", changed);
            MigrateArrayLocked(incoming, "invoices", InvoicesFile(), "invoices", changed);
            RouteIncomingCustomers(incoming);
            MigrateArrayLocked(incoming, "suppliers", SuppliersStoreFile(), "suppliers", changed);
            MigrateArrayLocked(incoming, "vouchers", VouchersStoreFile(), "vouchers", changed);
            MigrateArrayLocked(incoming, "transfers", TransfersStoreFile(), "transfers", changed);
            MigrateArrayLocked(incoming, "purchases", PurchasesStoreFile(), "purchases", changed);
            MigrateCatalogLocked(incoming, changed);
            MigrateSettingsLocked(incoming, changed);
        }

        /// <summary>
        /// Read-path only: publish latest module files inside shop.json response
        /// without stripping/rewriting shop.json.
        /// </summary>
        private byte[] AttachStoreModulesLocked(byte[] shop)
        {
            // Each module file is attached in turn; AttachOne returns the input unchanged on a
            // missing file or an error, so one bad module does not block the others.
            if (shop == null) return shop;
            shop = AttachOne(shop, "sales", SalesFile(), "sales");
            shop = AttachOne(shop, "invoices", InvoicesFile(), "invoices");
            shop = AttachOne(shop, "customers", CustomersFile(), "customers");
            shop = AttachOne(shop, "suppliers", SuppliersStoreFile(), "suppliers");
            shop = AttachOne(shop, "vouchers", VouchersStoreFile(), "vouchers");
            shop = AttachOne(shop, "transfers", TransfersStoreFile(), "transfers");
            shop = AttachOne(shop, "catalog", CatalogStoreFile(), "catalog");
            // catalog and catalogGone are both read from the catalog store file, under different
            // module keys.
            shop = AttachOne(shop, "catalogGone", CatalogStoreFile(), "catalogGone");
            shop = AttachShopSettingsLocked(shop);
            return shop;
        }

        private byte[] AttachShopSettingsLocked(byte[] shop)
        {
            try
            {
                string p = ShopSettingsFile();
                // The settings file must be at least 8 bytes and carry shop identity before it
                // replaces anything.
                byte[] sb = StoreFile.ReadBytes(p);
                if (sb == null) return shop;
                if (sb == null || sb.Length < 8) return shop;
                if (!StoreHasShopIdentity(sb)) return shop;
                int keyS, valS, valE;
                if (ShopTicketSync.FindKeyValue(shop, "settings", out keyS, out valS, out valE) &&
                    valE > valS)
                {
                    byte[] oldV = new byte[valE - valS];
                    Buffer.BlockCopy(shop, valS, oldV, 0, oldV.Length);
                    // If the settings already inside the shop bytes carry shop identity, they win
                    // and the file copy is not attached.
                    if (StoreHasShopIdentity(oldV)) return shop;
                    // Settings without identity are stripped first, so the attach below does not
                    // produce two settings members.
                    shop = ShopTicketSync.StripMembers(shop, new string[] { "settings" });
                }
                return ShopTicketSync.AttachMember(shop, "settings", sb, "settings");
            }
            catch { return shop; }
        }

        /// <summary>
        /// Reads one module file and attaches it under key; a null read or any exception returns
        /// shop untouched.
        /// </summary>
        private byte[] AttachOne(byte[] shop, string key, string path, string moduleKey)
        {
            try
            {
                byte[] val = StoreFile.ReadBytes(path);
                if (val == null) return shop;
                return ShopTicketSync.AttachMember(shop, key, val, moduleKey);
            }
            catch { return shop; }
        }

        private void CopyShopBeforeSplit(string shopPath)
        {
            string backupDir = BackupDir();
            Directory.CreateDirectory(backupDir);
            // The backup name carries the local date, so at most one copy is kept per day, and an
            // existing copy is never overwritten.
            string dest = Path.Combine(backupDir, "shop-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json");
            if (!File.Exists(dest)) File.Copy(shopPath, dest, false);
        }

        /// <summary>
        /// Turns catalog rows into an ordered move list: a deleted category moves to 未分配 with the
        /// sub cleared; delSub clears that sub within its category; a changed key renames the
        /// category and keeps the sub (ToSub null); oldSub/newSub renames a sub within the
        /// category. E.g. {"key":"Drinks","oldKey":"Beverages"} gives Beverages→Drinks.
        /// </summary>
        private static List<CatalogMove> CollectCatalogMoves(List<string> catalog)
        {
            if (catalog == null || catalog.Count == 0) return null;
            List<CatalogMove> list = null;
            for (int i = 0; i < catalog.Count; i++)
            {
                string c = catalog[i];
                if (string.IsNullOrEmpty(c)) continue;
                string del = ShopTicketSync.JsonBare(c, "deleted");
                string cat = ShopTicketSync.JsonStr(c, "key").Trim();
                string old = ShopTicketSync.JsonStr(c, "oldKey").Trim();
                // Both the bare literal true and 1 count as deleted.
                if (del == "true" || del == "1")
                {
                    // A deleted row falls back to oldKey when key is empty, and deleting 未分配
                    // itself is ignored.
                    string fromCat = cat.Length > 0 ? cat : old;
                    if (fromCat.Length == 0 || string.Equals(fromCat, "未分配", StringComparison.Ordinal)) continue;
                    AddCatalogMove(ref list, fromCat, null, "未分配", "");
                }
                else
                {
                    string delSub = ShopTicketSync.JsonStr(c, "delSub").Trim();
                    if (delSub.Length > 0)
                    {
                        // A delSub row ends here whatever it holds, so it never also produces a
                        // rename; with an empty key it produces nothing.
                        if (cat.Length > 0) AddCatalogMove(ref list, cat, delSub, cat, "");
                        continue;
                    }
                    if (old.Length > 0 && cat.Length > 0 &&
                        !string.Equals(old, cat, StringComparison.Ordinal) &&
                        !string.Equals(old, "未分配", StringComparison.Ordinal))
                        AddCatalogMove(ref list, old, null, cat, null);
                    string oldSub = ShopTicketSync.JsonStr(c, "oldSub").Trim();
                    string newSub = ShopTicketSync.JsonStr(c, "newSub").Trim();
                    if (cat.Length > 0 && oldSub.Length > 0 && newSub.Length > 0 &&
                        !string.Equals(oldSub, newSub, StringComparison.Ordinal))
                        AddCatalogMove(ref list, cat, oldSub, cat, newSub);
                }
            }
            return list;
        }

        private static void AddCatalogMove(ref List<CatalogMove> list,
            string fromCat, string fromSub, string toCat, string toSub)
        {
            if (list == null) list = new List<CatalogMove>();
            CatalogMove mv = new CatalogMove();
            mv.FromCat = fromCat; mv.FromSub = fromSub; mv.ToCat = toCat; mv.ToSub = toSub;
            list.Add(mv);
        }

        /// <summary>
        /// Applies every move in order to a working copy, so chains compose: with A→B and B→C,
        /// category A ends as C. The current values are trimmed before comparing; FromSub null
        /// matches any sub, and ToSub null keeps it. Returns false and leaves the refs untouched if
        /// the result equals the input; otherwise null inputs come back as non-null.
        /// </summary>
        private static bool ApplyCatalogMovesTo(List<CatalogMove> moves,
            ref string cat, ref string sub)
        {
            string c0 = cat ?? ""; string s0 = sub ?? "";
            string c = c0, s = s0;
            for (int i = 0; i < moves.Count; i++)
            {
                CatalogMove mv = moves[i];
                if (!string.Equals(c.Trim(), mv.FromCat, StringComparison.Ordinal)) continue;
                if (mv.FromSub != null &&
                    !string.Equals(s.Trim(), mv.FromSub, StringComparison.Ordinal)) continue;
                c = mv.ToCat;
                if (mv.ToSub != null) s = mv.ToSub;
            }
            if (string.Equals(c, c0, StringComparison.Ordinal) &&
                string.Equals(s, s0, StringComparison.Ordinal)) return false;
            cat = c; sub = s;
            return true;
        }

        private void ApplyCatalogMovesNow(List<string> catalog)
        {
            List<CatalogMove> moves = CollectCatalogMoves(catalog);
            // Rows that yield no moves never reach the queue or start a worker.
            if (moves == null || moves.Count == 0) return;
            // Do not touch products at upload time; queue the moves and sweep
            // them on a background thread instead.
            bool startWorker = false;
            lock (_catMoveGate)
            {
                // Move waves must replay in upload order.
                _catMoveQueue.Enqueue(moves);
                // Only one worker runs at a time; later waves join its queue.
                if (!_catMoveRunning)
                {
                    _catMoveRunning = true;
                    startWorker = true;
                }
            }
            if (!startWorker) return;
            // The worker is a below-normal background thread, so it does not keep the process
            // alive.
            Thread t = new Thread(CatalogMoveLoop);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Name = "catalog-move";
            t.Start();
        }

        /// <summary>
        /// Drains waves one at a time; the running flag is cleared under the same lock that
        /// enqueuers check, which is what makes the hand-off in the existing comment hold.
        /// </summary>
        private void CatalogMoveLoop()
        {
            for (;;)
            {
                List<CatalogMove> waveMoves;
                lock (_catMoveGate)
                {
                    if (_catMoveQueue.Count == 0)
                    {
                        // An enqueuer now has either seen us exit the loop or
                        // holds _catMoveGate waiting; either way it starts a
                        // fresh worker and we do not lose the wave.
                        _catMoveRunning = false;
                        return;
                    }
                    waveMoves = _catMoveQueue.Dequeue();
                }
                // An exception in one wave is swallowed, so later waves still run.
                try { RunCatalogMoves(waveMoves); }
                catch { }
            }
        }

        /// <summary>
        /// Historical products are not returned by live product-list filters, so
        /// category/sub moves must still patch every row once. The scan runs in
        /// 4000-row chunks and releases _prodIdxLock between chunks, so
        /// concurrent LAN requests do not wait behind the complete sweep.
        /// </summary>
        private void RunCatalogMoves(List<CatalogMove> moves)
        {
            // The index is built on demand if needed; if that fails, the scan below finds no rows
            // and only live rows are moved.
            if (!_prodIdxReady)
            {
                try { EnsureProductIndex(); } catch { }
            }

            Stopwatch sw = Stopwatch.StartNew();
            long maxIdxLockTicks = 0;
            // A single UTC timestamp is used as updatedAt on every patch from this wave.
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                CultureInfo.InvariantCulture);
            List<string> patches = new List<string>();
            List<string> liveNotes = new List<string>();
            Dictionary<string, bool> seen = new Dictionary<string, bool>(
                StringComparer.OrdinalIgnoreCase);
            int idxHits = 0, scanned = 0;
            // The snapshot buffers are allocated once and reused for each 4000-row chunk.
            ProdLite[] snap = new ProdLite[4000];
            string[] cats0 = new string[4000];
            string[] subs0 = new string[4000];
            List<int> picks = new List<int>();
            List<string> newCats = new List<string>();
            List<string> newSubs = new List<string>();
            int from = 0;
            for (;;)
            {
                int n = 0;
                long tWait = sw.ElapsedTicks;
                // The first lock only copies references and the original category/sub, so the move
                // computation runs without the lock.
                lock (_prodIdxLock)
                {
                    List<ProdLite> list = _prodList;
                    if (list != null && from < list.Count)
                    {
                        n = Math.Min(4000, list.Count - from);
                        for (int i = 0; i < n; i++)
                        {
                            ProdLite pl = list[from + i];
                            snap[i] = pl;
                            cats0[i] = pl == null ? null : pl.Category;
                            subs0[i] = pl == null ? null : pl.Sub;
                        }
                    }
                }
                // Lock wait and hold times feed the maxIdxLockMs figure in the log line.
                long waited = sw.ElapsedTicks - tWait;
                if (waited > maxIdxLockTicks) maxIdxLockTicks = waited;
                if (n == 0) break;
                from += n;
                scanned += n;
                picks.Clear(); newCats.Clear(); newSubs.Clear();
                for (int i = 0; i < n; i++)
                {
                    if (snap[i] == null) continue;
                    string nc = cats0[i], ns = subs0[i];
                    if (!ApplyCatalogMovesTo(moves, ref nc, ref ns)) continue;
                    picks.Add(i); newCats.Add(nc ?? ""); newSubs.Add(ns ?? "");
                }
                if (picks.Count > 0)
                {
                    long t1 = sw.ElapsedTicks;
                    // The second lock writes only products whose category and sub still equal the
                    // snapshot, by reference or ordinal equality, so an edit made between the two
                    // locks is not overwritten; products marked Gone are skipped as well.
                    lock (_prodIdxLock)
                    {
                        for (int i = 0; i < picks.Count; i++)
                        {
                            int k = picks[i];
                            ProdLite pl = snap[k];
                            if (pl == null || pl.Gone) continue;
                            if (!ReferenceEquals(pl.Category, cats0[k]) &&
                                !string.Equals(pl.Category, cats0[k], StringComparison.Ordinal))
                                continue;
                            if (!ReferenceEquals(pl.Sub, subs0[k]) &&
                                !string.Equals(pl.Sub, subs0[k], StringComparison.Ordinal))
                                continue;
                            pl.Category = newCats[i];
                            pl.Sub = newSubs[i];
                            idxHits++;
                            // Live notes are added only alongside a new patch, so each product is
                            // noted once per wave.
                            string pk = SupplierPatchKey(pl.Id, pl.Barcode);
                            if (pk.Length == 0 || seen.ContainsKey(pk)) continue;
                            seen[pk] = true;
                            patches.Add(CatalogMovePatchJson(pl.Id, pl.Barcode, pl.Category, pl.Sub, now));
                            liveNotes.Add(CatalogMoveNoteJson(pl, now));
                        }
                    }
                    long span = sw.ElapsedTicks - t1;
                    if (span > maxIdxLockTicks) maxIdxLockTicks = span;
                }
                // Clearing the snapshot drops the ProdLite references between chunks.
                Array.Clear(snap, 0, n);
                // A short chunk means the end of the list; e.g. 9000 rows scan as 4000, 4000 and
                // 1000, and a list of exactly 8000 takes one more pass that finds n==0 and breaks
                // above.
                if (n < 4000) break;
                // Share the idx lock with the LAN thread at chunk boundaries.
                Thread.Sleep(0);
            }
            int liveHits = 0;
            Stopwatch swLive = Stopwatch.StartNew();
            lock (_liveLock)
            {
                // Live and recent rows share the seen set, so products already patched from the
                // index get no second patch.
                liveHits += RewriteCatalogMoveRowsLocked(_liveProducts, moves, seen, patches, now);
                liveHits += RewriteCatalogMoveRowsLocked(_recentProducts, moves, seen, patches, now);
                if (liveHits > 0) _liveProdKeys.Dirty = true;
                for (int li = 0; li < liveNotes.Count; li++)
                    NoteLiveLocked("product", liveNotes[li]);
            }
            long liveSpan = swLive.ElapsedTicks;
            // The index revision is bumped only when something moved.
            if (idxHits > 0 || liveHits > 0) TouchProdIdxRev();
            // The category count cache is cleared after every wave, even one with no hits.
            lock (_catCntGate) { _catCntJson = ""; _catCntAt = 0; }
            // Converts Stopwatch ticks to milliseconds for the log figures.
            double ms = 1000.0 / Stopwatch.Frequency;
            try { BootLog.Mark("catalog-move rows=" + moves.Count +
                " scanned=" + scanned +
                " idx=" + idxHits + " live=" + liveHits +
                " patches=" + patches.Count +
                " ms=" + (sw.ElapsedTicks * ms).ToString("0.0", CultureInfo.InvariantCulture) +
                " maxIdxLockMs=" + (maxIdxLockTicks * ms).ToString("0.00", CultureInfo.InvariantCulture) +
                " liveLockMs=" + (liveSpan * ms).ToString("0.00", CultureInfo.InvariantCulture)); } catch { }
            // The disk write runs on this worker thread, after the locks above are released.
            if (patches.Count == 0) return;
            WriteCatalogMovePatches(patches);
        }

        private void WriteCatalogMovePatches(List<string> patches)
        {
            // Same read-modify-write as the supplier rename write, run synchronously; read and
            // unwrap errors abort silently, while an exception from the upsert or the atomic write
            // propagates to CatalogMoveLoop's catch.
            if (patches == null || patches.Count == 0) return;
            lock (_shopWriteLock)
            {
                EnsureShopRecovered();
                EnsureShopSplit();
                string sp = ShopFile();
                if (!File.Exists(sp)) return;
                byte[] fileBytes;
                byte[] cur;
                try
                {
                    fileBytes = File.ReadAllBytes(sp);
                    cur = ShopTicketSync.UnwrapShopEnvelope(fileBytes);
                }
                catch { return; }
                if (cur == null) return;
                // As with renames, 8 or more patches use the batch upsert.
                byte[] next = patches.Count >= 8
                    ? ShopTicketSync.UpsertProductsBatch(cur, patches)
                    : ShopTicketSync.UpsertProducts(cur, patches);
                if (next == null) return;
                if (ReferenceEquals(next, cur) && ReferenceEquals(cur, fileBytes)) return;
                WriteAtomic(sp, next);
                try { RememberProdSpans(next); } catch { }
                try { NoteSpanFile(sp); } catch { }
                try
                {
                    DateTime wt = File.GetLastWriteTimeUtc(sp);
                    ScanShopStats(next, wt.Ticks, next.Length);
                }
                catch { }
            }
        }

        /// <summary>
        /// Rows with no top-level category key are skipped. Category is always rewritten through
        /// PutTopStr, but subcategory only when its value changed; a row whose text ends up equal
        /// is not counted.
        /// </summary>
        private static int RewriteCatalogMoveRowsLocked(List<string> rows,
            List<CatalogMove> moves, Dictionary<string, bool> seen,
            List<string> patches, string now)
        {
            if (rows == null) return 0;
            int hits = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                string obj = rows[i];
                if (string.IsNullOrEmpty(obj) || FindTopKeyAt(obj, "category") < 0) continue;
                string cat = ShopTicketSync.JsonStr(obj, "category");
                string sub = ShopTicketSync.JsonStr(obj, "subcategory");
                string nc = cat, ns = sub;
                if (!ApplyCatalogMovesTo(moves, ref nc, ref ns)) continue;
                string next = PutTopStr(obj, "category", nc);
                if (!string.Equals(ns, sub, StringComparison.Ordinal))
                    next = PutTopStr(next, "subcategory", ns);
                if (next == obj) continue;
                rows[i] = next;
                hits++;
                // A missing or non-numeric id leaves 0, so the patch depends on the barcode.
                int id; int.TryParse(ShopTicketSync.JsonBare(next, "id"), out id);
                string barcode = ShopTicketSync.JsonStr(next, "barcode");
                string pk = SupplierPatchKey(id, barcode);
                if (pk.Length == 0 || seen.ContainsKey(pk)) continue;
                seen[pk] = true;
                patches.Add(CatalogMovePatchJson(id, barcode, nc, ns, now));
            }
            return hits;
        }

        /// <summary>
        /// Scans the JSON text tracking whether it is inside a string and how deeply it is nested,
        /// and returns the index of the opening quote of key only when key is a direct member of
        /// the outer object and is followed by optional whitespace and a colon; e.g. in
        /// {"a":{"category":1},"category":"X"} the nested key is skipped and the second one's
        /// position is returned. Text inside string values never matches.
        /// </summary>
        private static int FindTopKeyAt(string obj, string key)
        {
            if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key)) return -1;
            string needle = "\"" + key + "\"";
            int depth = 0;
            bool inStr = false, esc = false;
            for (int i = 0; i < obj.Length; i++)
            {
                char c = obj[i];
                if (inStr)
                {
                    if (esc) esc = false;
                    else if (c == '\\') esc = true;
                    else if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"')
                {
                    if (depth == 1 && string.CompareOrdinal(obj, i, needle, 0, needle.Length) == 0)
                    {
                        int j = i + needle.Length;
                        while (j < obj.Length && (obj[j] == ' ' || obj[j] == '\t' || obj[j] == '\r' || obj[j] == '\n')) j++;
                        if (j < obj.Length && obj[j] == ':') return i;
                    }
                    inStr = true;
                    continue;
                }
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') { depth--; if (depth < 0) break; }
            }
            return -1;
        }

        /// <summary>
        /// Replaces the value of a top-level key with the quoted val, or appends the key before the
        /// last closing brace if it is absent; e.g. "{}" becomes {"category":"Tea"} and {"id":1}
        /// becomes {"id":1,"category":"Tea"}.
        /// </summary>
        private static string PutTopStr(string obj, string key, string val)
        {
            if (string.IsNullOrEmpty(obj)) return obj;
            string enc = PrinterBridge.JsonQuote(val ?? "");
            int k = FindTopKeyAt(obj, key);
            if (k >= 0)
            {
                // The colon search starts past the quoted key, which is key.Length plus two quote
                // characters.
                int colon = obj.IndexOf(':', k + key.Length + 2);
                if (colon < 0) return obj;
                int p = colon + 1;
                while (p < obj.Length && (obj[p] == ' ' || obj[p] == '\t' || obj[p] == '\r' || obj[p] == '\n')) p++;
                if (p >= obj.Length) return obj;
                int end;
                // A string value ends at its first unescaped closing quote; any other value ends
                // at the next comma or closing brace.
                if (obj[p] == '"')
                {
                    end = p + 1;
                    bool esc = false;
                    for (; end < obj.Length; end++)
                    {
                        char c = obj[end];
                        if (esc) esc = false;
                        else if (c == '\\') esc = true;
                        else if (c == '"') break;
                    }
                    // An unterminated string value leaves the object unchanged.
                    if (end >= obj.Length) return obj;
                    end++;
                }
                else
                {
                    end = p;
                    for (; end < obj.Length && obj[end] != ',' && obj[end] != '}'; end++) { }
                }
                return obj.Substring(0, p) + enc + obj.Substring(end);
            }
            int close = obj.LastIndexOf('}');
            if (close < 0) return obj;
            string head = obj.Substring(0, close).TrimEnd();
            string comma = head.EndsWith("{") ? "" : ",";
            return head + comma + "\"" + key + "\":" + enc + "}";
        }

        /// <summary>
        /// Unlike the supplier patches, this one always carries category, subcategory (null becomes
        /// "") and updatedAt; e.g. id 7 with no barcode gives
        /// {"id":7,"category":"Tea","subcategory":"","updatedAt":"..."}.
        /// </summary>
        private static string CatalogMovePatchJson(int id, string barcode,
            string cat, string sub, string now)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool wrote = false;
            if (id > 0) { sb.Append("\"id\":").Append(id.ToString(CultureInfo.InvariantCulture)); wrote = true; }
            if (!string.IsNullOrEmpty(barcode))
            {
                if (wrote) sb.Append(',');
                sb.Append("\"barcode\":").Append(PrinterBridge.JsonQuote(barcode));
                wrote = true;
            }
            if (wrote) sb.Append(',');
            sb.Append("\"category\":").Append(PrinterBridge.JsonQuote(cat ?? ""));
            sb.Append(",\"subcategory\":").Append(PrinterBridge.JsonQuote(sub ?? ""));
            sb.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(now));
            sb.Append('}');
            return sb.ToString();
        }
    }
}
