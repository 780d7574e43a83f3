/*
 * Keeps the store's JSON module files in step with incoming rows and carries catalog and supplier
 * deletions into product data. Merges load the current file and pass it, with the rows, to
 * ShopTicketSync. They write only when a new array instance comes back. A null load means an
 * existing file could not be read, and the merge stops. Deleted categories, sub-categories and
 * suppliers are applied to the ProdLite list under _prodIdxLock and to the live/recent JSON rows
 * under _liveLock. Each product gets one patch, keyed by id or barcode, which is applied to the
 * shop document and ProdLites.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// There are three outcomes. Content of two or more bytes passes through EnsureArrayMember.
        /// A strict read failure (null with ok false) or any exception gives null. Everything else,
        /// a missing file or content shorter than two bytes, gets a fresh document from
        /// EnsureArrayMember(null, key).
        /// </summary>
        byte[] LoadModuleOrEmpty(string path, string key) {
            try {
                bool ok;
                byte[] raw = ReadBytesSharedStrict(path, out ok);
                // Two bytes is the smallest non-empty JSON container, such as {} or []. Anything
                // shorter falls through to the fresh-document path at the end.
                if (raw != null && raw.Length >= 2) return ShopTicketSync.EnsureArrayMember(raw, key);
                if (raw == null && !ok) {
                    // Sharing read failure for an existing file: never “empty + save” — that
                    // truncates catalog/recovery stores. Caller must skip merge when null.
                    try { BootLog.Mark("[host] store-read-fail " + Path.GetFileName(path) + " write skipped"); } catch { }
                    return null;
                }
            } catch {
                // An exception anywhere in the read is handled like the strict failure above, so a
                // thrown error also never leads to an empty write.
                try { BootLog.Mark("[host] store-read-fail " + Path.GetFileName(path) + " write skipped"); } catch { }
                return null;
            }
            // This is reached when the file is missing or holds fewer than two bytes. For example,
            // an absent vouchers file yields a new document holding just the vouchers array, which
            // the caller may then merge into and save.
            return ShopTicketSync.EnsureArrayMember(null, key);
        }
        /// <summary>
        /// Returns true when the disk ends up holding acceptable data, either because body was
        /// written or because KeepExistingStore chose to keep the current file. It returns false
        /// for a body under two bytes or for any I/O exception.
        /// </summary>
        bool SaveModule(string path, byte[] body) {
            if (body == null || body.Length < 2) return false;
            string name = Path.GetFileName(path);
            // sales.json is routed to WriteSalesMerged instead of the compare-and-replace path
            // below, and any exception from it becomes false.
            if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase)) {
                try { return WriteSalesMerged(body); } catch { return false; }
            }
            try {
                Directory.CreateDirectory(StoreDir());
                // The current file is read in full so KeepExistingStore can compare it with body,
                // by module name, before anything is replaced.
                if (File.Exists(path)) {
                    byte[] cur = File.ReadAllBytes(path);
                    if (KeepExistingStore(name, body, cur)) return true; // 已保留磁盘值 → 视为成功
                }
                // Reached for a new file, or when KeepExistingStore lets the new body through; the
                // result is whatever WriteAtomicOk reports.
                return WriteAtomicOk(path, body);
            } catch { return false; }
        }
        /// <summary>
        /// Adds sales rows not yet on disk to the sales file and reports them through fresh.
        /// Reading, filtering and writing all happen under _salesFileLock, so the file cannot
        /// change between the stat taken by LoadSalesStrict and the write. Returns false only when
        /// the sales file could not be read or the write failed. Empty input, nothing new, or no
        /// change counts as success.
        /// </summary>
        bool MergeStoreSalesLocked(List<string> sales, out List<string> fresh) {
            fresh = new List<string>();
            if (sales == null || sales.Count == 0) return true;
            lock (_salesFileLock) {
                long statBytes;
                long statTicks;
                // statBytes and statTicks describe the file just read. They gate use of the cached
                // uid index and are handed on to WriteSalesMerged.
                byte[] cur = LoadSalesStrict(out statBytes, out statTicks);
                if (cur == null) return false;
                // Filtering drops rows already in the file first. For example, three incoming rows
                // of which two are present leave one row, and only that row goes on to FreshSales
                // and InsertSales.
                sales = SalesNotInSalesFile(cur, sales, statBytes, statTicks);
                if (sales.Count == 0) return true;
                fresh = ShopTicketSync.FreshSales(cur, sales);
                byte[] merged = ShopTicketSync.InsertSales(cur, sales);
                // InsertSales returns the same instance when it changed nothing, so no write is
                // needed.
                if (ReferenceEquals(merged, cur)) return true;
                bool written = WriteSalesMerged(merged, sales, statBytes, statTicks);
                // _salesStatBytes is reset to -1 after the write, a value no real file length
                // takes. The count refresh is best effort and cannot change the return value.
                _salesStatBytes = -1L;
                try { RefreshSalesCount(); } catch { }
                return written;
            }
        }
        List<string> SalesNotInSalesFile(byte[] cur, List<string> sales, long statBytes, long statTicks) {
            // The cached set of uids on disk is used only when it was built for a file of the same
            // length and timestamp as the one just loaded. Otherwise, or when statBytes is
            // negative, SalesMissingFromFile gets null and works from cur alone.
            if (statBytes >= 0L) {
                lock (_salesDiskIdxLock) {
                    if (_salesDiskUids != null && _salesDiskIdxBytes == statBytes && _salesDiskIdxTicks == statTicks) {
                        return ShopTicketSync.SalesMissingFromFile(cur, sales, _salesDiskUids);
                    }
                }
            }
            return ShopTicketSync.SalesMissingFromFile(cur, sales, null);
        }
        /// <summary>
        /// Takes no lock of its own. A read failure aborts without writing, and the file is saved
        /// only when UpsertVouchers returns a new array; SaveModule's result is ignored.
        /// </summary>
        void MergeStoreVouchersLocked(List<string> vouchers) {
            if (vouchers == null || vouchers.Count == 0) return;
            byte[] vb = LoadModuleOrEmpty(VouchersStoreFile(), "vouchers");
            if (vb == null) return;
            byte[] vk = ShopTicketSync.UpsertVouchers(vb, vouchers);
            if (!ReferenceEquals(vk, vb)) SaveModule(VouchersStoreFile(), vk);
        }
        /// <summary>catalog+suppliers 已回库 且 products.json 已拆出。</summary>
        bool ShopModulesReady() {
            // Both attempt flags must be non-zero and the split marker must be present; any one
            // missing gives false.
            return _shopRecoverTried != 0 && _shopSplitTried != 0 && ShopSplitMarked();
        }
        /// <summary>
        /// Runs under _storeModuleLock, the same lock WriteWholeCatalogGuarded and the suppliers
        /// merge take, so catalog.json is never read and rewritten by two of them at once.
        /// </summary>
        void MergeStoreCatalogLocked(List<string> catalog) {
            if (catalog == null || catalog.Count == 0) return;
            // catalog.json 是分类主源（重建后 shop catalog 可能还是空壳 []）
            lock (_storeModuleLock) {
                byte[] cj = LoadModuleOrEmpty(CatalogStoreFile(), "catalog");
                if (cj == null) return; // read failed — do not clobber catalog.json
                byte[] ck = ShopTicketSync.ApplyCatalog(cj, catalog);
                // Saving goes through SaveCatalogIngestLocked rather than SaveModule so the
                // empty-catalog check applies. Unchanged input (the same instance) writes nothing.
                if (!ReferenceEquals(ck, cj)) SaveCatalogIngestLocked(ck);
            }
        }
        /// <summary>写盘防覆盖：旧库非空而合并后为 0 行 catalog 时不落盘，避免把大库换成壳。</summary>
        void SaveCatalogIngestLocked(byte[] next) {
            // Nothing is reported back: a too-short body, a refused shell and an I/O exception all
            // end silently.
            if (next == null || next.Length < 2) return;
            string path = CatalogStoreFile();
            try {
                Directory.CreateDirectory(StoreDir());
                if (File.Exists(path)) {
                    byte[] old = File.ReadAllBytes(path);
                    // For example, a file with 120 catalog objects and a next body with none is
                    // refused, while 120 to 1, or 0 to 0, is written.
                    int oldCats = ShopTicketSync.CountArrayObjects(old, "catalog");
                    int newCats = ShopTicketSync.CountArrayObjects(next, "catalog");
                    if (oldCats > 0 && newCats == 0) return; // 拒绝用壳覆盖
                }
                // A missing file skips the check, so the first catalog.json may be written even
                // with zero rows.
                WriteAtomicOk(path, next);
            } catch { }
        }
        /// <summary>body 带 catalogMirror 标记（true/1）时为全树镜像。</summary>
        static bool CatalogBodyIsMirror(byte[] body) {
            // Only the bare values true or 1 mark a mirror; anything else, including no marker,
            // gives false.
            if (body == null) return false;
            string doc = Encoding.UTF8.GetString(body);
            string m = ShopTicketSync.JsonBare(doc, "catalogMirror");
            return m == "true" || m == "1";
        }
        /// <summary>整树 /api/catalog 覆盖：经 GuardWholeCatalog 校验，空占位或缩水时不写盘。</summary>
        public bool WriteWholeCatalogGuarded(byte[] body) {
            // Returns true if the disk ends up with acceptable content, including when nothing was
            // written because the new tree equals the current one or would shrink it. Rejected or
            // failed writes give false.
            if (body == null || body.Length < 2) return false;
            string path = CatalogStoreFile();
            lock (_storeModuleLock) {
                try {
                    Directory.CreateDirectory(StoreDir());
                    byte[] old = File.Exists(path) ? File.ReadAllBytes(path) : null;
                    // A file shorter than two bytes is treated as absent, so GuardWholeCatalog
                    // gets null and the comparisons below are skipped.
                    if (old != null && old.Length < 2) old = null;
                    // The body counts as a full mirror only when HubKind is "slave" and the body
                    // carries the marker; on any other hub the marker is ignored.
                    bool mirror = HubKind() == "slave" && CatalogBodyIsMirror(body);
                    byte[] next = ShopTicketSync.GuardWholeCatalog(body, old, mirror);
                    if (next == null || next.Length < 2) return false; // 拒绝空占位覆盖
                    if (old != null) {
                        // Identical bytes count as success without rewriting the file.
                        if (SameBytes(next, old)) return true;
                        if (KeepExistingStore("catalog.json", next, old)) return true; // 禁止缩水
                    }
                    return WriteAtomicOk(path, next);
                } catch { return false; }
            }
        }
        /// <summary>
        /// 删档须连引用该档的商品一起改为未分配：shop 与内存 ProdLite 同步打补丁。
        /// </summary>
        void MergeDeletedCatalogProductsLocked(List<string> catalog, ref byte[] shop) {
            // TakeDeletedCatalogProductPatches also rewrites _prodList and the live/recent rows as
            // it builds patches. When shop is not null, it is replaced with the patched copy
            // through the ref parameter.
            List<string> pats = TakeDeletedCatalogProductPatches(catalog);
            if (pats == null || pats.Count == 0) return;
            if (shop != null) {
                // Eight or more patches use the batch upsert and fewer use the per-row upsert.
                // Both return the document that is stored back into shop.
                if (pats.Count >= 8) shop = ShopTicketSync.UpsertProductsBatch(shop, pats);
                else shop = ShopTicketSync.UpsertProducts(shop, pats);
            }
            // PatchProdLites is best effort. ForceDeletedCatalogProdLiteSubs then applies the
            // deletions to _prodList directly, so ProdLites are updated even if patching threw.
            try { PatchProdLites(pats, null, null); } catch { }
            ForceDeletedCatalogProdLiteSubs(catalog);
        }

        /// <summary>提取 deleted:true 档的 key 名列表。</summary>
        static List<string> CollectDeletedCatalogKeys(List<string> catalog) {
            // Returns null rather than an empty list when no row is a deletion, which callers use
            // as the nothing-to-do signal.
            if (catalog == null || catalog.Count == 0) return null;
            List<string> names = null;
            for (int i = 0; i < catalog.Count; i++) {
                string row = catalog[i];
                if (string.IsNullOrEmpty(row)) continue;
                // Only rows marked deleted true or 1 count here; rows that only carry delSub are
                // collected by CollectDeletedCatalogSubs.
                if (ShopTicketSync.JsonBare(row, "deleted") != "true"
                    && ShopTicketSync.JsonBare(row, "deleted") != "1") continue;
                string key = ShopTicketSync.JsonStr(row, "key");
                // oldKey is the fallback when key is empty. For example,
                // {"deleted":true,"oldKey":" Drinks "} yields "Drinks" after trimming.
                if (key.Length == 0) key = ShopTicketSync.JsonStr(row, "oldKey");
                key = key.Trim();
                // The 未分配 category itself is never collected, and duplicate keys are kept as they
                // come.
                if (key.Length == 0 || string.Equals(key, "未分配", StringComparison.Ordinal)) continue;
                if (names == null) names = new List<string>();
                names.Add(key);
            }
            return names;
        }
        static bool CatalogNameInDeleted(string cat, List<string> keys) {
            // cat is trimmed and compared ordinally, case-sensitive; keys were trimmed when
            // collected.
            if (string.IsNullOrEmpty(cat) || keys == null) return false;
            cat = cat.Trim();
            if (cat.Length == 0) return false;
            for (int i = 0; i < keys.Count; i++) {
                if (string.Equals(cat, keys[i], StringComparison.Ordinal)) return true;
            }
            return false;
        }
        /// <summary>删档/删子档：改内存 _prodList 与 live/recent 行里引用该 cat/sub 的商品，并返回补丁 JSON。</summary>
        List<string> TakeDeletedCatalogProductPatches(List<string> catalog) {
            // Builds patches in two passes that share one seen dictionary, sub-category clears
            // first and then whole-category moves. Each product key yields at most one patch
            // across both passes.
            List<string> deletedKeys = CollectDeletedCatalogKeys(catalog);
            List<string[]> subs = CollectDeletedCatalogSubs(catalog);
            if (deletedKeys == null && subs == null) return null;

            List<string> pats = null;
            // Patch keys come from SupplierPatchKey. Products with neither a positive id nor a
            // barcode have their fields updated but get no patch.
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            int hits = 0;
            if (subs != null) {
                lock (_prodIdxLock) {
                    List<ProdLite> list = _prodList;
                    if (list != null) {
                        for (int i = 0; i < list.Count; i++) {
                            ProdLite p = list[i];
                            if (p == null) continue;
                            // Only the exact (category, sub) pair matches; a product with a sub of
                            // the same name under another category keeps it.
                            if (!CatalogSubInDeleted(p.Category, p.Sub, subs)) continue;
                            p.Sub = "";
                            hits++;
                            string pk = SupplierPatchKey(p.Id, p.Barcode);
                            if (pk.Length != 0 && !seen.ContainsKey(pk)) {
                                seen[pk] = true;
                                if (pats == null) pats = new List<string>();
                                pats.Add(CatalogSubClearPatchJson(p.Id, p.Barcode));
                            }
                        }
                    }
                }
                // The live and recent JSON rows are rewritten next, reusing seen so a product
                // already patched from _prodList is not patched again.
                int liveHits = RewriteLiveProductsSubCleared(subs, seen, ref pats);
                try { BootLog.Mark(string.Concat("catalog-sub-drop listHits=", hits, " liveHits=", liveHits, " patches=", pats == null ? 0 : pats.Count)); } catch { }
                // With no whole-category deletions, the sub-category patches are the whole result.
                // Otherwise the hit counter restarts for the category log line.
                if (deletedKeys == null) return pats;
                hits = 0;
            }
            lock (_prodIdxLock) {
                List<ProdLite> list = _prodList;
                if (list != null) {
                    for (int i = 0; i < list.Count; i++) {
                        ProdLite p = list[i];
                        if (p == null) continue;
                        if (!CatalogNameInDeleted(p.Category, deletedKeys)) continue;
                        // Moving a product to 未分配 also clears its sub.
                        p.Category = "未分配";
                        p.Sub = "";
                        hits++;
                        string pk = SupplierPatchKey(p.Id, p.Barcode);
                        if (pk.Length != 0 && !seen.ContainsKey(pk)) {
                            seen[pk] = true;
                            if (pats == null) pats = new List<string>();
                            pats.Add(CatalogUnassignedPatchJson(p));
                        }
                    }
                }
            }
            int liveCatHits = RewriteLiveProductsCategoryUnassigned(deletedKeys, seen, ref pats);
            try { BootLog.Mark(string.Concat("catalog-drop listHits=", hits, " liveHits=", liveCatHits, " patches=", pats == null ? 0 : pats.Count)); } catch { }
            return pats;
        }

        /// <summary>内存 ProdLite 中已删档/已删子档强制同步。</summary>
        void ForceDeletedCatalogProdLiteSubs(List<string> catalog) {
            // Repeats the _prodList part of TakeDeletedCatalogProductPatches without producing
            // patches, so ProdLites are brought in line whatever PatchProdLites did. Sub-category
            // pairs are cleared first, then products in deleted categories move to 未分配 with an
            // empty sub.
            List<string[]> subs = CollectDeletedCatalogSubs(catalog);
            if (subs != null) {
                lock (_prodIdxLock) {
                    List<ProdLite> list = _prodList;
                    if (list != null) {
                        for (int i = 0; i < list.Count; i++) {
                            ProdLite p = list[i];
                            if (p == null) continue;
                            if (CatalogSubInDeleted(p.Category, p.Sub, subs)) p.Sub = "";
                        }
                    }
                }
            }
            List<string> names = CollectDeletedCatalogKeys(catalog);
            if (names == null) return;
            lock (_prodIdxLock) {
                List<ProdLite> list = _prodList;
                if (list == null) return;
                for (int i = 0; i < list.Count; i++) {
                    ProdLite p = list[i];
                    if (p == null) continue;
                    if (CatalogNameInDeleted(p.Category, names)) {
                        p.Category = "未分配";
                        p.Sub = "";
                    }
                }
            }
        }

        /// <summary>live-products / recent-products 里 category 命中已删档的行 → 未分配。</summary>
        int RewriteLiveProductsCategoryUnassigned(List<string> names, Dictionary<string, bool> seen, ref List<string> pats) {
            // Both lists are rewritten under one _liveLock hold, and _liveProdKeys is marked dirty
            // even when no row changed.
            int total = 0;
            lock (_liveLock) {
                total += RewriteCatalogRowsLocked(_liveProducts, names, seen, ref pats);
                total += RewriteCatalogRowsLocked(_recentProducts, names, seen, ref pats);
                _liveProdKeys.Dirty = true;
            }
            return total;
        }

        /// <summary>
        /// Rewrites rows in place and returns how many changed. A patch is added only for rows
        /// whose id or barcode gives a key not yet in seen, and a null seen skips that
        /// deduplication.
        /// </summary>
        static int RewriteCatalogRowsLocked(List<string> rows, List<string> names, Dictionary<string, bool> seen, ref List<string> pats) {
            if (rows == null) return 0;
            int hits = 0;
            for (int i = 0; i < rows.Count; i++) {
                string row = rows[i];
                if (string.IsNullOrEmpty(row)) continue;
                string cat = ShopTicketSync.JsonStr(row, "category");
                if (!CatalogNameInDeleted(cat, names)) continue;
                string patched = ReplaceJsonCategoryUnassigned(row, cat);
                if (patched == null) continue;
                rows[i] = patched;
                hits++;
                int pid;
                // A missing or non-numeric id parses to 0, so the key falls back to the barcode.
                int.TryParse(ShopTicketSync.JsonBare(patched, "id"), out pid);
                string pbc = ShopTicketSync.JsonStr(patched, "barcode");
                string pk = SupplierPatchKey(pid, pbc);
                if (pk.Length == 0 || (seen != null && seen.ContainsKey(pk))) continue;
                if (seen != null) seen[pk] = true;
                if (pats == null) pats = new List<string>();
                pats.Add(CatalogUnassignedPatchJson(pid, pbc));
            }
            return hits;
        }

        /// <summary>整行 category 旧值 → 未分配，并清空 subcategory。</summary>
        static string ReplaceJsonCategoryUnassigned(string row, string oldCat) {
            // Edits the raw JSON text instead of re-serialising, so only the compact form
            // "category":"<old>" is found. If it is not found, null tells the caller to leave the
            // row alone.
            if (string.IsNullOrEmpty(row) || string.IsNullOrEmpty(oldCat)) return null;
            // Backslashes are escaped before quotes. For example, a category A"B is searched for
            // as "category":"A\"B".
            string esc = oldCat.Replace("\\", "\\\\").Replace("\"", "\\\"");
            string pat = "\"category\":\"" + esc + "\"";
            string rep = "\"category\":\"未分配\"";
            int ci = row.IndexOf(pat, StringComparison.Ordinal);
            if (ci < 0) return null;
            string row2 = row.Substring(0, ci) + rep + row.Substring(ci + pat.Length);
            // The subcategory is read from the patched row and replaced the same way. If its
            // compact form is not found, the row comes back with only the category changed.
            string subOld = ShopTicketSync.JsonStr(row2, "subcategory");
            if (subOld.Length == 0) return row2;
            string pat2 = "\"subcategory\":\"" + subOld.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            int si = row2.IndexOf(pat2, StringComparison.Ordinal);
            if (si < 0) return row2;
            return row2.Substring(0, si) + "\"subcategory\":\"\"" + row2.Substring(si + pat2.Length);
        }

        /// <summary>提取未整档删除且 delSub 非空的档 → (category, subName) 精确对。</summary>
        static List<string[]> CollectDeletedCatalogSubs(List<string> catalog) {
            // This is the opposite filter to CollectDeletedCatalogKeys. Rows marked deleted are
            // skipped, and any other row adds a (key, delSub) pair only when both are non-empty
            // after trimming.
            if (catalog == null || catalog.Count == 0) return null;
            List<string[]> subs = null;
            for (int i = 0; i < catalog.Count; i++) {
                string row = catalog[i];
                if (string.IsNullOrEmpty(row)) continue;
                string del = ShopTicketSync.JsonBare(row, "deleted");
                if (del == "true" || del == "1") continue;
                string sub = ShopTicketSync.JsonStr(row, "delSub").Trim();
                string cat = ShopTicketSync.JsonStr(row, "key").Trim();
                if (sub.Length == 0 || cat.Length == 0) continue;
                if (subs == null) subs = new List<string[]>();
                subs.Add(new[] { cat, sub });
            }
            return subs;
        }
        static bool CatalogSubInDeleted(string cat, string sub, List<string[]> subs) {
            // An empty cat or sub never matches. Both are trimmed and compared ordinally,
            // case-sensitive, with each stored pair.
            if (subs == null || string.IsNullOrEmpty(sub) || string.IsNullOrEmpty(cat)) return false;
            string c = cat.Trim();
            string s = sub.Trim();
            for (int i = 0; i < subs.Count; i++) {
                if (!string.Equals(c, subs[i][0], StringComparison.Ordinal)) continue;
                if (!string.Equals(s, subs[i][1], StringComparison.Ordinal)) continue;
                return true;
            }
            return false;
        }

        /// <summary>live-products / recent-products 逐行匹配已删的 category+subcategory → 清空 sub + 记 pats。</summary>
        int RewriteLiveProductsSubCleared(List<string[]> subs, Dictionary<string, bool> seen, ref List<string> pats) {
            // Uses the same locking and dirty marking as the category rewrite.
            int total = 0;
            lock (_liveLock) {
                total += RewriteSubRowsLocked(_liveProducts, subs, seen, ref pats);
                total += RewriteSubRowsLocked(_recentProducts, subs, seen, ref pats);
                _liveProdKeys.Dirty = true;
            }
            return total;
        }

        /// <summary>
        /// Mirrors RewriteCatalogRowsLocked for sub-category pairs. Only the subcategory value is
        /// blanked, the category is kept, and patches come from CatalogSubClearPatchJson.
        /// </summary>
        static int RewriteSubRowsLocked(List<string> rows, List<string[]> subs, Dictionary<string, bool> seen, ref List<string> pats) {
            if (rows == null) return 0;
            int hits = 0;
            for (int i = 0; i < rows.Count; i++) {
                string row = rows[i];
                if (string.IsNullOrEmpty(row)) continue;
                string cat = ShopTicketSync.JsonStr(row, "category");
                string sub = ShopTicketSync.JsonStr(row, "subcategory");
                if (!CatalogSubInDeleted(cat, sub, subs)) continue;
                // 整行换 `"subcategory":"老"` → `"subcategory":""`
                string oldKV = "\"subcategory\":\"" + sub.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                int ix = row.IndexOf(oldKV, StringComparison.Ordinal);
                // A row whose subcategory is not in compact form is skipped and not counted.
                if (ix < 0) continue;
                string patched = row.Substring(0, ix) + "\"subcategory\":\"\"" + row.Substring(ix + oldKV.Length);
                rows[i] = patched;
                hits++;
                // 记 patch 供 PatchProdLites
                int pid; int.TryParse(ShopTicketSync.JsonBare(patched, "id"), out pid);
                string pbc = ShopTicketSync.JsonStr(patched, "barcode");
                string pk = SupplierPatchKey(pid, pbc);
                if (pk.Length == 0 || (seen != null && seen.ContainsKey(pk))) continue;
                if (seen != null) seen[pk] = true;
                if (pats == null) pats = new List<string>();
                pats.Add(CatalogSubClearPatchJson(pid, pbc));
            }
            return hits;
        }

        /// <summary>
        /// Builds {"id":..,"barcode":..,"subcategory":""}, leaving out an id of zero or less and an
        /// empty barcode. For example, id 0 with barcode X gives only the JSON-quoted barcode
        /// followed by the empty subcategory.
        /// </summary>
        static string CatalogSubClearPatchJson(int id, string barcode) {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool any = false;
            if (id > 0) {
                sb.Append("\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
                any = true;
            }
            if (!string.IsNullOrEmpty(barcode)) {
                if (any) sb.Append(',');
                sb.Append("\"barcode\":").Append(PrinterBridge.JsonQuote(barcode));
                any = true;
            }
            if (any) sb.Append(',');
            sb.Append("\"subcategory\":\"\"}");
            return sb.ToString();
        }

        static string CatalogUnassignedPatchJson(ProdLite p) { return CatalogUnassignedPatchJson(p.Id, p.Barcode); }
        /// <summary>
        /// Uses the same layout as CatalogSubClearPatchJson but also sets the category. For
        /// example, id 42 without a barcode gives {"id":42,"category":"未分配","subcategory":""}.
        /// </summary>
        static string CatalogUnassignedPatchJson(int id, string barcode) {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool any = false;
            if (id > 0) {
                sb.Append("\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
                any = true;
            }
            if (!string.IsNullOrEmpty(barcode)) {
                if (any) sb.Append(',');
                sb.Append("\"barcode\":").Append(PrinterBridge.JsonQuote(barcode));
                any = true;
            }
            if (any) sb.Append(',');
            sb.Append("\"category\":\"未分配\",\"subcategory\":\"\"}");
            return sb.ToString();
        }

        /// <summary>供应商合并：写 suppliers.json，改名/删档同步到 shop 与内存 ProdLite。</summary>
        void MergeStoreSuppliersLocked(List<string> suppliers, ref byte[] shop) {
            // In the first stage, under _storeModuleLock, ApplySuppliers fills renames and
            // goneAliases while merging, and the file is saved only if it changed. A read failure
            // returns before any product is touched.
            if (suppliers == null || suppliers.Count == 0) return;
            List<string[]> renames = new List<string[]>();
            List<string> goneAliases = new List<string>();
            Dictionary<string, bool> liveNames = null;
            lock (_storeModuleLock) {
                byte[] sj = LoadModuleOrEmpty(SuppliersStoreFile(), "suppliers");
                if (sj == null) return; // read failed — do not clobber suppliers.json
                byte[] sk = ShopTicketSync.ApplySuppliers(sj, suppliers, renames, goneAliases);
                if (!ReferenceEquals(sk, sj)) SaveModule(SuppliersStoreFile(), sk);
                // Live names are read only when there is something to filter.
                if (renames.Count > 0 || goneAliases.Count > 0) liveNames = ShopTicketSync.LiveSupplierNames(sk);
            }
            if (liveNames != null) {
                // A rename whose old name r[0] is still a live supplier name is dropped, and so is
                // any such alias, so products pointing at a name that still exists are not moved.
                renames.RemoveAll(r => liveNames.ContainsKey(r[0]));
                goneAliases.RemoveAll(n => liveNames.ContainsKey(n));
            }
            // Rename patches come from the product index. When there are none and _prodIdxReady is
            // false, renames go straight into the shop document through ApplySupplierRenames.
            List<string> renamePats = renames.Count > 0 ? TakeRenamedSupplierProductPatches(renames) : null;
            if (shop != null) {
                if (renamePats != null && renamePats.Count > 0) {
                    if (renamePats.Count >= 8) shop = ShopTicketSync.UpsertProductsBatch(shop, renamePats);
                    else shop = ShopTicketSync.UpsertProducts(shop, renamePats);
                } else if (renames.Count > 0 && !_prodIdxReady) {
                    shop = ShopTicketSync.ApplySupplierRenames(shop, RenameRows(renames));
                }
            } else if (renames.Count > 0) {
                // With no shop document in hand, the renames and any patches are queued for a
                // later disk write.
                QueueSupplierRenameDiskWrite(renamePats, renames);
            }
            if (renamePats != null && renamePats.Count > 0) {
                try { PatchProdLites(renamePats, null, null); } catch { }
            }
            // Deletion patches are computed after renames, from the incoming rows plus the gone
            // aliases added by WithGoneAliasRows.
            List<string> delPats = TakeDeletedSupplierProductPatches(WithGoneAliasRows(suppliers, goneAliases));
            if (delPats == null || delPats.Count == 0) return;
            if (shop != null) {
                if (delPats.Count >= 8) shop = ShopTicketSync.UpsertProductsBatch(shop, delPats);
                else shop = ShopTicketSync.UpsertProducts(shop, delPats);
            }
            try { PatchProdLites(delPats, null, null); } catch { }
        }

        /// <summary>提取 deleted:true 档里的删供应商（code/name 对），把引用该供应商的 ProdLite 与
        /// live/recent 行改回 "00"，返回补丁 JSON。</summary>
        List<string> TakeDeletedSupplierProductPatches(List<string> suppliers) {
            // Collects parallel code and name lists from rows marked deleted, skipping unassigned
            // supplier codes and rows with neither code nor name. Index i in codes always pairs
            // with index i in names.
            if (suppliers == null || suppliers.Count == 0) return null;
            List<string> codes = null;
            List<string> names = null;
            for (int i = 0; i < suppliers.Count; i++) {
                string row = suppliers[i];
                if (string.IsNullOrEmpty(row)) continue;
                string del = ShopTicketSync.JsonBare(row, "deleted");
                if (del != "true" && del != "1") continue;
                string code = ShopTicketSync.JsonStr(row, "code");
                if (ShopTicketSync.IsUnassignedSupplierCode(code)) continue;
                string name = ShopTicketSync.JsonStr(row, "name");
                if (name.Length == 0) name = ShopTicketSync.JsonStr(row, "oldName");
                if (code.Length == 0 && name.Length == 0) continue;
                if (codes == null) { codes = new List<string>(); names = new List<string>(); }
                codes.Add(code);
                names.Add(name);
            }
            if (codes == null) return null;
            List<string> pats = null;
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            int hits = 0;
            lock (_prodIdxLock) {
                List<ProdLite> list = _prodList;
                if (list != null) {
                    for (int i = 0; i < list.Count; i++) {
                        ProdLite p = list[i];
                        if (p == null) continue;
                        string sup = p.Supplier;
                        if (string.IsNullOrEmpty(sup)) continue;
                        if (!SupplierInDeleted(sup, codes, names)) continue;
                        // The in-memory supplier becomes "00". As with categories, seen keeps one
                        // patch per product key across the list and the live/recent rows.
                        p.Supplier = "00"; hits++;
                        string patKey = SupplierPatchKey(p.Id, p.Barcode);
                        if (patKey.Length == 0 || seen.ContainsKey(patKey)) continue;
                        seen[patKey] = true;
                        if (pats == null) pats = new List<string>();
                        pats.Add(SupplierOnlyPatchJson(p));
                    }
                }
            }
            int liveHits = RewriteLiveProductsToUnassigned(codes, names, seen, ref pats);
            try { BootLog.Mark("supplier-drop listHits=" + hits + " liveHits=" + liveHits + " patches=" + (pats == null ? 0 : pats.Count)); } catch { }
            return pats;
        }

        /// <summary>sup 字段命中被删档（复用 ProductSupplierHits）。</summary>
        static bool SupplierInDeleted(string sup, List<string> codes, List<string> names) {
            // names[i] belongs to codes[i]; ProductSupplierHits decides whether sup matches that
            // pair.
            if (string.IsNullOrEmpty(sup) || codes == null) return false;
            for (int i = 0; i < codes.Count; i++) {
                if (!ShopTicketSync.ProductSupplierHits(sup, codes[i], names[i])) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Id wins over barcode. Id 7 with any barcode gives "i:7"; id 0 with barcode " AB12 "
        /// gives "b:ab12"; neither gives "", which callers treat as no patch.
        /// </summary>
        static string SupplierPatchKey(int id, string barcode) {
            if (id > 0) return "i:" + id.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(barcode)) return "b:" + barcode.Trim().ToLowerInvariant();
            return "";
        }

        /// <summary>live-products / recent-products 逐行匹配 `"supplier":"X"` 且 X 命中被删档 → 把 X 换成 "00"。</summary>
        int RewriteLiveProductsToUnassigned(List<string> codes, List<string> names, Dictionary<string, bool> seen, ref List<string> pats) {
            int total = 0;
            lock (_liveLock) {
                total += RewriteSupplierRowsLocked(_liveProducts, codes, names, seen, ref pats);
                total += RewriteSupplierRowsLocked(_recentProducts, codes, names, seen, ref pats);
                _liveProdKeys.Dirty = true;
            }
            return total;
        }

        /// <summary>
        /// Uses the same row loop as the category rewrite, with the supplier value found in the row
        /// as the text to replace.
        /// </summary>
        static int RewriteSupplierRowsLocked(List<string> rows, List<string> codes, List<string> names, Dictionary<string, bool> seen, ref List<string> pats) {
            if (rows == null) return 0;
            int hits = 0;
            for (int i = 0; i < rows.Count; i++) {
                string row = rows[i];
                if (string.IsNullOrEmpty(row)) continue;
                string sup = ShopTicketSync.JsonStr(row, "supplier");
                if (!SupplierInDeleted(sup, codes, names)) continue;
                string patched = ReplaceJsonSupplier(row, sup);
                if (patched == null) continue;
                rows[i] = patched;
                hits++;
                // 记 patch 供 PatchProdLites
                int pid; int.TryParse(ShopTicketSync.JsonBare(patched, "id"), out pid);
                string pbc = ShopTicketSync.JsonStr(patched, "barcode");
                string pk = SupplierPatchKey(pid, pbc);
                if (pk.Length == 0 || (seen != null && seen.ContainsKey(pk))) continue;
                if (seen != null) seen[pk] = true;
                if (pats == null) pats = new List<string>();
                pats.Add(SupplierOnlyPatchJson(pid, pbc));
            }
            return hits;
        }

        /// <summary>
        /// Replaces only the first compact "supplier":"&lt;old&gt;" occurrence with "00". It
        /// returns null when none is found, so the caller skips the row.
        /// </summary>
        static string ReplaceJsonSupplier(string row, string oldSup) {
            if (string.IsNullOrEmpty(row) || string.IsNullOrEmpty(oldSup)) return null;
            string esc = oldSup.Replace("\\", "\\\\").Replace("\"", "\\\"");
            string pat = "\"supplier\":\"" + esc + "\"";
            string rep = "\"supplier\":\"00\"";
            int ci = row.IndexOf(pat, StringComparison.Ordinal);
            if (ci < 0) return null;
            return row.Substring(0, ci) + rep + row.Substring(ci + pat.Length);
        }

        /// <summary>
        /// Overload that takes the id and barcode from a ProdLite.
        /// </summary>
        static string SupplierOnlyPatchJson(ProdLite p) { return SupplierOnlyPatchJson(p.Id, p.Barcode); }
    }
}
