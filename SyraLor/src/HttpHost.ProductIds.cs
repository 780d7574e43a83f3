/*
 * Builds a sorted snapshot of which products have an image file, rewrites incoming product JSON
 * rows so their ids never point at a different product, stamps `createdAt` on brand-new rows, and
 * keeps an index of duplicated barcodes. The catalog indexes `_prodById`, `_prodByBc`, `_prodList`
 * and `_prodBcGroups` are read and changed under `_prodIdxLock`, and the uid-to-id remap table
 * under `_prodIdRemapLock`. `GuardIncomingProductIds` hands rows without a usable id to
 * `AssignMissingProductId`, and every id it allocates is stored in `_prodIdRemap` so
 * `ProdIdRemapped` and `ProdIdForUid` return the same id for that uid later. Every change to the
 * duplicate groups republishes the lock-free `s_dupBarcodes` set and queues a delayed write of a
 * plain tab-separated file, which `DupGroupIdsFromFile` reads back through a cache keyed on the
 * file's write time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Returns null until the product index is ready. Otherwise it indexes the own image folder
        /// and, when enabled, the Yun folder, then picks at most one image per product key in
        /// priority order: the Yun file by barcode, the own file by id, the own file by barcode,
        /// and finally the file named in the product's Image path. The time is taken before the
        /// scan, so BuiltAt marks when the scan started, not when it finished.
        /// </summary>
        private HttpHost.ImgListSnap ImgListBuild(bool yunOn) {
            if (!_prodIdxReady) { return null; }
            long ticks = DateTime.UtcNow.Ticks;
            Dictionary<string, HttpHost.ImgFileRec> idxA = ImgListDir(ProductImages.Dir(_dataDir), '\0');
            Dictionary<string, HttpHost.ImgFileRec> idxY = yunOn
                ? ImgListDir(YunImg.Dir(_dataDir), 'y')
                : new Dictionary<string, HttpHost.ImgFileRec>(StringComparer.OrdinalIgnoreCase);
            List<HttpHost.ProdLite> prods = this.InsAllProducts();
            HttpHost.ImgListSnap snap = new HttpHost.ImgListSnap();
            snap.YunOn = yunOn;
            HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < prods.Count; i++) {
                HttpHost.ProdLite p = prods[i];
                if (p == null || p.Gone) { continue; }
                string bc = YunImg.NormBarcode(p.Barcode);
                // The key is the normalized barcode, or "~i" plus the id when there is no barcode.
                // For example, id 42 with no barcode gives "~i42".
                string key = bc.Length > 0 ? bc : ("~i" + p.Id.ToString(CultureInfo.InvariantCulture));
                if (p.Id <= 0 && bc.Length == 0) { continue; }
                // A key is marked used only after an image is found. A later product with the same
                // barcode can therefore still claim the key if an earlier one had no image.
                if (used.Contains(key)) { continue; }
                bool yunPick = false;
                bool hit = false;
                HttpHost.ImgFileRec rec;
                if (yunOn && bc.Length > 0 && idxY.TryGetValue(YunImg.FileName(bc), out rec)) {
                    yunPick = true;
                    hit = true;
                } else if (p.Id > 0 && idxA.TryGetValue(ProductImages.FileNameForId(p.Id.ToString(CultureInfo.InvariantCulture)), out rec)) {
                    hit = true;
                } else if (bc.Length > 0 && idxA.TryGetValue(ProductImages.FileNameForBarcode(bc), out rec)) {
                    hit = true;
                } else {
                    rec = default(HttpHost.ImgFileRec);
                }
                // Stays empty unless the match came from the Image path. An empty File therefore
                // means the image was found under a conventional id, barcode or Yun file name.
                string imgFile = "";
                if (!hit) {
                    imgFile = HttpHost.ImgListImageFile(p.Image);
                    if (imgFile.Length > 0 && idxA.TryGetValue(imgFile, out rec)) {
                        hit = true;
                    } else {
                        imgFile = "";
                    }
                }
                if (!hit) { continue; }
                used.Add(key);
                HttpHost.ImgListItem it = new HttpHost.ImgListItem();
                it.Key = key;
                it.Bc = bc;
                it.Id = p.Id;
                it.Yun = yunPick;
                it.Size = rec.Size;
                it.Mt = rec.Mt;
                it.File = imgFile;
                snap.Items.Add(it);
                if (yunPick) { snap.YunN++; } else { snap.OwnN++; }
                snap.Bytes += rec.Size;
                // Yields the thread once every 4096 products (at i = 4095, 8191, ...) so a large
                // catalog does not hold the CPU for the whole scan.
                if ((i & 0xFFF) == 0xFFF) { Thread.Sleep(0); }
            }
            // An ordinal sort by key gives a stable order that does not depend on the catalog
            // order.
            snap.Items.Sort(delegate(HttpHost.ImgListItem a, HttpHost.ImgListItem b) {
                return string.CompareOrdinal(a.Key, b.Key);
            });
            snap.BuiltAt = ticks;
            return snap;
        }

        /// <summary>
        /// Turns an Image path into a bare file name in the own image folder. Only paths starting
        /// with "img/" or "/media/" qualify. The query string is cut off and the name is unescaped,
        /// so "img/a%20b.jpg?v=3" becomes "a b.jpg" if SafeFileName accepts it. Any other path
        /// returns "".
        /// </summary>
        private static string ImgListImageFile(string image) {
            if (string.IsNullOrEmpty(image)) { return ""; }
            string file = image.Trim();
            int q = file.IndexOf('?');
            if (q >= 0) { file = file.Substring(0, q); }
            if (file.StartsWith("img/", StringComparison.OrdinalIgnoreCase)) {
                file = file.Substring(4);
            } else if (file.StartsWith("/media/", StringComparison.OrdinalIgnoreCase)) {
                file = file.Substring(7);
            } else {
                return "";
            }
            // Malformed escapes throw here; the still-escaped name is kept and left to the
            // SafeFileName check.
            try { file = Uri.UnescapeDataString(file); } catch { }
            if (!ProductImages.SafeFileName(file)) { return ""; }
            return file;
        }

        /// <summary>
        /// Mutates the rows in place and returns a JSON array of {uid, from, to} id remaps for the
        /// client. rewrote is true whenever any row changed, including rows that get id 0 and rows
        /// missing from the report. Rows with a missing or non-positive id go to
        /// AssignMissingProductId and are reported with from 0. Rows with a valid id are checked
        /// against the catalog by id and by barcode, so the id cannot land on another product.
        /// </summary>
        private string GuardIncomingProductIds(List<string> products, out bool rewrote) {
            rewrote = false;
            if (products == null || products.Count == 0) { return "[]"; }
            StringBuilder rb = null;
            for (int i = 0; i < products.Count; i++) {
                string row = products[i];
                if (string.IsNullOrEmpty(row) || ShopTicketSync.IsGapFill(row)) { continue; }
                string uid = ShopTicketSync.JsonStr(row, "uid").Trim();
                string idRaw = ShopTicketSync.JsonBare(row, "id");
                // The id may arrive as a bare number or as a quoted string.
                if (idRaw.Length == 0) { idRaw = ShopTicketSync.JsonStr(row, "id"); }
                idRaw = (idRaw ?? "").Trim();
                int wantId;
                if (!int.TryParse(idRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out wantId) || wantId <= 0) {
                    int autoId = this.AssignMissingProductId(products, i, uid);
                    if (autoId > 0) {
                        rewrote = true;
                        // A row with no uid still gets its new id, but it cannot appear in the
                        // report because the report is keyed by uid.
                        if (uid.Length > 0) {
                            if (rb == null) { rb = new StringBuilder(); } else { rb.Append(','); }
                            rb.Append("{\"uid\":").Append(HttpHost.JsonQuoteStr(uid))
                              .Append(",\"from\":0")
                              .Append(",\"to\":").Append(autoId.ToString(CultureInfo.InvariantCulture))
                              .Append('}');
                        }
                    }
                    continue;
                }
                if (uid.Length == 0) { continue; }

                string bc = ShopTicketSync.JsonStr(row, "barcode").Trim();
                bool gone = ProdLiteIsDeleted(row);
                // Builds the index lazily. If that fails, the dictionaries may stay null and both
                // lookups find nothing.
                if (!_prodIdxReady) { try { this.EnsureProductIndex(); } catch { } }
                HttpHost.ProdLite byId = null;
                HttpHost.ProdLite byBc = null;
                lock (_prodIdxLock) {
                    if (_prodById != null) { _prodById.TryGetValue(wantId.ToString(CultureInfo.InvariantCulture), out byId); }
                    // The barcode index can also hold a product under its shortCode. The match is
                    // kept only if the product's actual barcode equals the row's barcode, ignoring
                    // case.
                    if (bc.Length > 0 && _prodByBc != null && _prodByBc.TryGetValue(bc.ToLowerInvariant(), out byBc) && byBc != null) {
                        if (!string.Equals((byBc.Barcode ?? "").Trim(), bc, StringComparison.OrdinalIgnoreCase)) { byBc = null; }
                    }
                }
                // The id already belongs to this same uid, so the row is consistent and stays as
                // it is.
                if (byId != null && string.Equals(byId.Uid ?? "", uid, StringComparison.Ordinal)) { continue; }
                // The catalog product under this id has no uid, so there is nothing to conflict
                // with and the id is accepted.
                if (byId != null && (byId.Uid ?? "").Length == 0) {
                    continue;
                }
                int remap = 0;
                // The barcode belongs to a catalog product and the row does not declare a shared
                // barcode, so the row takes that product's id. It is left alone when that id is
                // non-positive or already equal.
                if (byBc != null && !JsonFlagTrue(row, "dupBarcode")) {
                    if (byBc.Id <= 0 || byBc.Id == wantId) { continue; }
                    remap = byBc.Id;
                } else {
                    // When the id is unknown, only an earlier remap for this uid counts. When the
                    // id is owned by another uid, the catalog is also searched for this uid under
                    // a different id.
                    int byUid = (byId == null) ? this.ProdIdRemapped(uid) : this.ProdIdForUid(uid, wantId);
                    if (byUid > 0 && byUid != wantId) {
                        remap = byUid;
                    } else if (byId == null) {
                        // The id is free in the catalog and the uid has no other id, so this is a
                        // valid new id.
                        continue;
                    } else if (gone) {
                        // A deletion aimed at an id that belongs to another product is rewritten
                        // to id 0 so it cannot delete that product.
                        remap = -1;
                    } else {
                        // Example: uid "u1" arrives with id 7, but id 7 belongs to uid "u2" and u1
                        // has no other id. A fresh id, say 120, is allocated and remembered for
                        // u1, so later rows from u1 also get 120. The report then shows
                        // {"uid":"u1","from":7,"to":120}.
                        remap = this.AllocNextProductId();
                        lock (_prodIdRemapLock) { _prodIdRemap[uid] = remap; }
                    }
                }
                if (remap == 0 || remap == wantId) { continue; }
                // Removes the old id and puts the new one first after the opening brace. A comma
                // is added only when more fields follow, so "{\"name\":\"x\"}" becomes
                // "{\"id\":120,\"name\":\"x\"}".
                string fixedRow = HttpHost.DropJsonObjectKey(row, "id");
                int brace = fixedRow.IndexOf('{');
                if (brace < 0) { continue; }
                string tail = fixedRow.Substring(brace + 1).TrimStart();
                // A remap of -1 is written as id 0 and is never reported.
                string idVal = remap > 0 ? remap.ToString(CultureInfo.InvariantCulture) : "0";
                fixedRow = fixedRow.Substring(0, brace + 1) + "\"id\":" + idVal + (tail.StartsWith("}") ? "" : ",") + tail;
                products[i] = fixedRow;
                rewrote = true;
                if (remap > 0) {
                    if (rb == null) { rb = new StringBuilder(); } else { rb.Append(','); }
                    rb.Append("{\"uid\":").Append(HttpHost.JsonQuoteStr(uid))
                      .Append(",\"from\":").Append(wantId.ToString(CultureInfo.InvariantCulture))
                      .Append(",\"to\":").Append(remap.ToString(CultureInfo.InvariantCulture))
                      .Append('}');
                }
                try {
                    // Logging is wrapped so that a failing log cannot stop the remaining rows from
                    // being guarded.
                    BootLog.Mark("product id " + wantId + " belongs to another product; uid " + uid
                        + (remap > 0 ? " -> id " + remap : " delete without id"));
                } catch { }
            }
            if (rb != null) { return "[" + rb.ToString() + "]"; }
            return "[]";
        }

        // Alta nueva (id y barcode desconocidos en el catalogo) sin createdAt: se marca con la hora
        // de llegada al servidor.
        private bool StampNewProductCreatedAt(List<string> products) {
            // Returns true if any row got a timestamp. It does not build the index itself and
            // gives up when the index is not ready, because without it every row would look new.
            if (products == null || products.Count == 0) { return false; }
            if (!_prodIdxReady) { return false; }
            bool any = false;
            string now = null;
            for (int i = 0; i < products.Count; i++) {
                string row = products[i];
                if (string.IsNullOrEmpty(row) || ShopTicketSync.IsGapFill(row)) { continue; }
                if (ProdLiteIsDeleted(row)) { continue; }
                if (HttpHost.JsonHasField(row, "createdAt")) { continue; }
                if (ShopTicketSync.JsonStr(row, "name").Trim().Length == 0
                    && ShopTicketSync.JsonStr(row, "nameEs").Trim().Length == 0) { continue; }
                string idRaw = ShopTicketSync.JsonBare(row, "id");
                if (idRaw.Length == 0) { idRaw = ShopTicketSync.JsonStr(row, "id"); }
                int id;
                int.TryParse((idRaw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
                string bc = ShopTicketSync.JsonStr(row, "barcode").Trim();
                bool known = false;
                lock (_prodIdxLock) {
                    HttpHost.ProdLite p;
                    if (id > 0 && _prodById != null
                        && _prodById.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out p) && p != null) {
                        known = true;
                    }
                    // A row flagged dupBarcode may be a second product sharing the code, so a
                    // barcode match alone does not make it known.
                    if (!known && bc.Length > 0 && !JsonFlagTrue(row, "dupBarcode")
                        && _prodByBc != null && _prodByBc.TryGetValue(bc.ToLowerInvariant(), out p) && p != null) {
                        known = true;
                    }
                }
                if (known) { continue; }
                int brace = row.IndexOf('{');
                if (brace < 0) { continue; }
                // Computed once per call, so every row stamped in one batch gets the same value.
                if (now == null) { now = HttpHost.NewProductCreatedAt(); }
                string tail = row.Substring(brace + 1).TrimStart();
                products[i] = row.Substring(0, brace + 1)
                    + "\"createdAt\":" + HttpHost.JsonQuoteStr(now)
                    + (tail.StartsWith("}") ? "" : ",") + tail;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Returns the new id, or 0 if the row was left unchanged. It refuses deleted rows,
        /// nameless rows, an unavailable index, and a barcode that any catalog entry already uses,
        /// so a product is not duplicated under a second id. On success the id is written as the
        /// first key of the row and recorded for the uid.
        /// </summary>
        private int AssignMissingProductId(List<string> products, int i, string uid) {
            string row = products[i];
            if (string.IsNullOrEmpty(row) || ProdLiteIsDeleted(row)) { return 0; }
            if (ShopTicketSync.JsonStr(row, "name").Trim().Length == 0
                && ShopTicketSync.JsonStr(row, "nameEs").Trim().Length == 0) {
                // Sin nombre un id nuevo seria una pieza muerta huerfana en BO.
                return 0;
            }
            if (!_prodIdxReady) { try { this.EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) { return 0; }
            string bc = ShopTicketSync.JsonStr(row, "barcode").Trim();
            if (bc.Length > 0) {
                lock (_prodIdxLock) {
                    HttpHost.ProdLite existing;
                    if (_prodByBc != null && _prodByBc.TryGetValue(bc.ToLowerInvariant(), out existing) && existing != null) {
                        return 0;
                    }
                }
            }
            int newId = 0;
            if (uid.Length > 0) {
                // Takes an earlier remap or a catalog product with a positive id for this uid.
                // Passing skipId 0 excludes nothing, because ids of 0 or less are skipped anyway.
                int byUid = this.ProdIdForUid(uid, 0);
                if (byUid > 0) {
                    // Mismo uid: no es alta nueva; el CRUD ya deberia traer id. Evitar crear duplicado si llego corrupto.
                    newId = byUid;
                } else {
                    // The uid exists in the catalog only on rows with no positive id, so no new id
                    // is created for it.
                    lock (_prodIdxLock) {
                        if (_prodList != null) {
                            for (int j = 0; j < _prodList.Count; j++) {
                                HttpHost.ProdLite same = _prodList[j];
                                if (same != null && string.Equals(same.Uid ?? "", uid, StringComparison.Ordinal)) {
                                    return 0;
                                }
                            }
                        }
                    }
                }
            }
            if (newId <= 0) {
                newId = this.AllocNextProductId();
                // An allocation result of 0 or less leaves the row unchanged.
                if (newId <= 0) { return 0; }
                if (uid.Length > 0) {
                    lock (_prodIdRemapLock) { _prodIdRemap[uid] = newId; }
                }
            }
            string idRepl = HttpHost.DropJsonObjectKey(row, "id");
            int brace = idRepl.IndexOf('{');
            if (brace < 0) { return 0; }
            string tailId = idRepl.Substring(brace + 1).TrimStart();
            idRepl = idRepl.Substring(0, brace + 1) + "\"id\":" + newId.ToString(CultureInfo.InvariantCulture)
                + (tailId.StartsWith("}") ? "" : ",") + tailId;
            products[i] = idRepl;
            try {
                BootLog.Mark("new product without id; uid " + uid + " barcode " + bc + " -> id " + newId);
            } catch { }
            return newId;
        }

        /// <summary>
        /// Returns only positive remaps; a missing uid or a non-positive stored value gives 0.
        /// </summary>
        private int ProdIdRemapped(string uid) {
            if (string.IsNullOrEmpty(uid)) { return 0; }
            int remap;
            lock (_prodIdRemapLock) {
                if (_prodIdRemap.TryGetValue(uid, out remap) && remap > 0) { return remap; }
            }
            return 0;
        }

        /// <summary>
        /// Checks the remap table first, then scans the catalog list in order for the first product
        /// with this uid and a positive id other than skipId. The scan costs time linear in the
        /// catalog size and runs under the index lock.
        /// </summary>
        private int ProdIdForUid(string uid, int skipId) {
            if (string.IsNullOrEmpty(uid)) { return 0; }
            int remap = this.ProdIdRemapped(uid);
            if (remap > 0) { return remap; }
            lock (_prodIdxLock) {
                if (_prodList == null) { return 0; }
                for (int i = 0; i < _prodList.Count; i++) {
                    HttpHost.ProdLite p = _prodList[i];
                    if (p == null || p.Id <= 0 || p.Id == skipId) { continue; }
                    if (string.Equals(p.Uid ?? "", uid, StringComparison.Ordinal)) { return p.Id; }
                }
            }
            return 0;
        }

        private static string JsonQuoteStr(string s) {
            StringBuilder q = new StringBuilder("\"");
            string t = s ?? "";
            for (int j = 0; j < t.Length; j++) {
                char c = t[j];
                if (c == '"' || c == '\\') { q.Append('\\').Append(c); }
                else if (c < ' ') { q.Append("\\u").Append(((int)c).ToString("x4")); }
                else { q.Append(c); }
            }
            return q.Append('"').ToString();
        }

        /// <summary>
        /// The caller must hold `_prodIdxLock`. The search prefers the exact index entry when it
        /// holds the code as its barcode. Otherwise it prefers another holder over the exact
        /// entry's shortCode, so a barcode owner hidden by a later shortCode entry is still found.
        /// </summary>
        private HttpHost.ProdLite CodeHolderLocked(string code, out bool asBarcode) {
            // Llamador dentro de lock(_prodIdxLock): quien ya usa este código (como barcode o como shortCode).
            asBarcode = false;
            code = (code ?? "").Trim();
            if (code.Length == 0 || _prodByBc == null) { return null; }
            this.ResolveShortOrphansLocked();
            HttpHost.ProdLite exact;
            if (!_prodByBc.TryGetValue(code, out exact) || exact == null) {
                // _prodByBc es último-gana (colisión de shortCode contra barcodes): el que figura antes que
                // exact puede traer el mismo código en el otro rol.
                return this.CodeHolderAsOtherLocked(code, out asBarcode);
            }
            // The exact entry holds the code in its barcode role.
            if (SameCode(exact.Barcode, code)) { asBarcode = true; return exact; }
            HttpHost.ProdLite other = this.CodeHolderAsOtherLocked(code, out asBarcode);
            if (other != null) { return other; }
            if (SameCode(exact.ShortCode, code)) { return exact; }
            return this.CodeHolderAsOtherLocked(code, out asBarcode);
        }

        // Índice inverso (barcode -> filas) solo para los barcodes que están duplicados: mantenido por el
        // CRUD y reconstruido en cada carga. La consulta masiva del lector es O(duplicados) en compartidos.
        private void ResetBcGroupsLocked() {
            // Starting with an empty group table also publishes an empty duplicate set. The file
            // write is queued only if the index is already ready.
            _prodBcGroups = new Dictionary<string, List<HttpHost.ProdLite>>(StringComparer.OrdinalIgnoreCase);
            this.PublishDupBarcodesLocked();
        }

        /// <summary>
        /// Records two different products sharing a trimmed, case-insensitive barcode in the group
        /// keyed by a's barcode. For example, a and b both with "123" give the group "123" = [a,
        /// b]. The set is republished only when the group gained a member.
        /// </summary>
        private void NoteSameBarcodeLocked(HttpHost.ProdLite a, HttpHost.ProdLite b) {
            if (a == null || b == null || object.ReferenceEquals(a, b)) { return; }
            string bc = (a.Barcode ?? "").Trim();
            if (bc.Length == 0 || !SameCode(bc, b.Barcode)) { return; }
            List<HttpHost.ProdLite> g;
            if (!_prodBcGroups.TryGetValue(bc, out g)) {
                g = new List<HttpHost.ProdLite>();
                _prodBcGroups[bc] = g;
            }
            bool added = false;
            if (!g.Contains(a)) { g.Add(a); added = true; }
            if (!g.Contains(b)) { g.Add(b); added = true; }
            if (added) { this.PublishDupBarcodesLocked(); }
        }

        /// <summary>
        /// Removes p from its barcode's group. If the barcode index still points at p, it is moved
        /// to the first remaining member so scans still resolve. A group left with fewer than two
        /// members is dropped, so removing a from [a, b] ends the duplicate.
        /// </summary>
        private void DropFromBcGroupLocked(string bc, HttpHost.ProdLite p) {
            bc = (bc ?? "").Trim();
            if (bc.Length == 0 || p == null) { return; }
            List<HttpHost.ProdLite> g;
            if (!_prodBcGroups.TryGetValue(bc, out g)) { return; }
            if (!g.Remove(p)) { return; }
            HttpHost.ProdLite cur;
            if (_prodByBc != null && g.Count > 0 && _prodByBc.TryGetValue(bc, out cur) && object.ReferenceEquals(cur, p)) {
                _prodByBc[bc] = g[0];
            }
            if (g.Count < 2) { _prodBcGroups.Remove(bc); }
            this.PublishDupBarcodesLocked();
        }

        /// <summary>
        /// Returns the live group list, not a copy, so callers must copy it or use it only while
        /// holding the lock.
        /// </summary>
        private List<HttpHost.ProdLite> BcGroupLocked(string bc) {
            bc = (bc ?? "").Trim();
            if (bc.Length == 0 || _prodBcGroups == null || _prodBcGroups.Count == 0) { return null; }
            List<HttpHost.ProdLite> g;
            if (!_prodBcGroups.TryGetValue(bc, out g) || g == null || g.Count < 2) { return null; }
            return g;
        }

        /// <summary>
        /// A new set is built and swapped in as a whole and never changed afterwards. This lets
        /// IsDupBarcode read it without taking the lock.
        /// </summary>
        private void PublishDupBarcodesLocked() {
            HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<HttpHost.ProdLite>> kv in _prodBcGroups) {
                if (kv.Value != null && kv.Value.Count >= 2) { s.Add(kv.Key); }
            }
            s_dupBarcodes = s;
            // While the index is still loading, no file write is queued.
            if (_prodIdxReady) { this.QueueDupGroupsFile(); }
        }

        private string DupGroupsFile() {
            // The file sits in the same folder as the shop file.
            return Path.Combine(Path.GetDirectoryName(this.ShopFile()), "shop-dup-groups.txt");
        }

        // La lista de códigos duplicados se guarda en un ARCHIVO plano (barcode<TAB>id,id), no en el
        // JSON de productos. Reescrito en diferido y solo si cambió; guardado fuera del lock.
        private void QueueDupGroupsFile() {
            // Only the first caller queues work until the worker clears the flag about 400 ms
            // later, so bursts of changes produce one write. The flag is cleared before saving, so
            // a change made during the save queues another write.
            if (Interlocked.Exchange(ref _dupFileQueued, 1) == 1) { return; }
            ThreadPool.QueueUserWorkItem(delegate {
                try { Thread.Sleep(400); } catch { }
                Interlocked.Exchange(ref _dupFileQueued, 0);
                try { this.SaveDupGroupsFile(); } catch { }
            });
        }

        /// <summary>
        /// Copies the groups to text under the lock and does the file I/O outside it. Each line is
        /// the barcode, a tab, and the ids joined by commas, for example "123\t7,9". Tabs and
        /// newlines inside a barcode become spaces so they cannot break the format.
        /// </summary>
        private void SaveDupGroupsFile() {
            if (!_prodIdxReady) { return; }
            StringBuilder sb = new StringBuilder();
            lock (_prodIdxLock) {
                foreach (KeyValuePair<string, List<HttpHost.ProdLite>> kv in _prodBcGroups) {
                    if (kv.Value == null || kv.Value.Count < 2) { continue; }
                    sb.Append(kv.Key.Replace("\t", " ").Replace("\n", " ")).Append('\t');
                    for (int i = 0; i < kv.Value.Count; i++) {
                        if (i > 0) { sb.Append(','); }
                        sb.Append(kv.Value[i].Id.ToString(CultureInfo.InvariantCulture));
                    }
                    sb.Append('\n');
                }
            }
            string file = this.DupGroupsFile();
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            try {
                if (File.Exists(file)) {
                    byte[] cur = File.ReadAllBytes(file);
                    // Identical content skips the write, which also leaves the file's write time
                    // and the reader cache untouched.
                    if (cur.Length == data.Length && Encoding.UTF8.GetString(cur) == sb.ToString()) { return; }
                }
            } catch { }
            WriteAtomic(file, data);
        }

        // Ids de un grupo de barcode duplicado desde el archivo, cacheado según su fecha de escritura.
        private string[] DupGroupIdsFromFile(string bc) {
            // Returns the raw id strings for a barcode, or null when the file or the entry is
            // missing or any error occurs. The returned array is shared with the cache.
            bc = (bc ?? "").Trim();
            if (bc.Length == 0) { return null; }
            string file = this.DupGroupsFile();
            try {
                FileInfo fi = new FileInfo(file);
                if (!fi.Exists) { return null; }
                // The file is reparsed only when the cache is empty or the write time changed.
                // Lines without a tab after a non-empty key are skipped, and a repeated barcode
                // keeps its last line.
                if (_dupFileCache == null || _dupFileTicks != fi.LastWriteTimeUtc.Ticks) {
                    Dictionary<string, string[]> dup = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
                        int tab = line.IndexOf('\t');
                        if (tab <= 0) { continue; }
                        dup[line.Substring(0, tab).Trim()] =
                            line.Substring(tab + 1).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    _dupFileCache = dup;
                    _dupFileTicks = fi.LastWriteTimeUtc.Ticks;
                }
                string[] ids;
                return _dupFileCache.TryGetValue(bc, out ids) ? ids : null;
            } catch { return null; }
        }

        /// <summary>
        /// Builds the duplicate fragment from the saved file instead of the in-memory groups. Each
        /// listed id is resolved, reusing lite for its own id, and kept only if it still has the
        /// same barcode. At least two survivors are required. The result starts with a comma so it
        /// can be appended inside an object.
        /// </summary>
        private string StartupDupMatchesJson(HttpHost.ProdLite lite) {
            if (lite == null) { return ""; }
            string[] ids = this.DupGroupIdsFromFile(lite.Barcode);
            if (ids == null || ids.Length < 2) { return ""; }
            List<HttpHost.ProdLite> g = new List<HttpHost.ProdLite>();
            for (int i = 0; i < ids.Length; i++) {
                HttpHost.ProdLite m = null;
                if (ids[i].Trim() == lite.Id.ToString(CultureInfo.InvariantCulture)) { m = lite; }
                else { try { m = this.FindProdLite("", ids[i].Trim()); } catch { m = null; } }
                if (m != null && SameCode(m.Barcode, lite.Barcode)) { g.Add(m); }
            }
            if (g.Count < 2) { return ""; }
            StringBuilder sb = new StringBuilder();
            sb.Append(",\"dupBarcode\":true,\"matches\":[");
            for (int i = 0; i < g.Count; i++) {
                if (i > 0) { sb.Append(','); }
                string mj = this.ProdLiteObjectJson(g[i]);
                // Adds dupBarcode to a match object that lacks it, but only when the object text
                // ends with a closing brace.
                if (mj.IndexOf("\"dupBarcode\"", StringComparison.Ordinal) < 0 && mj.EndsWith("}")) {
                    mj = mj.Substring(0, mj.Length - 1) + ",\"dupBarcode\":true}";
                }
                sb.Append(mj);
            }
            sb.Append(']');
            return sb.ToString();
        }

        // Barcode con más de una fila en el catálogo local (dos productos con el mismo código).
        internal static bool IsDupBarcode(string bc) {
            // Reads the published set once into a local variable, so a concurrent republish cannot
            // change it during the check.
            bc = (bc ?? "").Trim();
            if (bc.Length == 0) { return false; }
            HashSet<string> s = s_dupBarcodes;
            return s != null && s.Count > 0 && s.Contains(bc);
        }

        /// <summary>
        /// The cheap set check goes first, and the lock is taken only for barcodes that are
        /// duplicated.
        /// </summary>
        private bool InDupGroup(HttpHost.ProdLite p) {
            if (p == null || (p.Barcode ?? "").Length == 0 || !IsDupBarcode(p.Barcode)) { return false; }
            lock (_prodIdxLock) {
                List<HttpHost.ProdLite> g = this.BcGroupLocked(p.Barcode);
                return g != null && g.Contains(p);
            }
        }

        /// <summary>
        /// Copies the group under the lock and serializes it outside. The fragment has the same
        /// comma-led shape as StartupDupMatchesJson, but the matches are not given a dupBarcode
        /// field.
        /// </summary>
        private string BcGroupMatchesJson(HttpHost.ProdLite p) {
            // Filas que las consultas sueltas del lector de codigo deben ofrecer.
            if (p == null || !IsDupBarcode(p.Barcode)) { return ""; }
            List<HttpHost.ProdLite> g;
            lock (_prodIdxLock) {
                List<HttpHost.ProdLite> raw = this.BcGroupLocked(p.Barcode);
                if (raw == null) { return ""; }
                g = new List<HttpHost.ProdLite>(raw);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(",\"dupBarcode\":true,\"matches\":[");
            for (int i = 0; i < g.Count; i++) {
                if (i > 0) { sb.Append(','); }
                sb.Append(this.ProdLiteObjectJson(g[i]));
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Trims both values, treats null as "" and ignores case, so " abc" equals "ABC".
        /// </summary>
        private static bool SameCode(string a, string b) {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends one conflict object to a comma-separated list; the caller adds the surrounding
        /// brackets. "as" gives the role in which the owner uses the code. The group flag and the
        /// owner fields are written only when present.
        /// </summary>
        private static void AppendCodeConflict(StringBuilder sb, string uid, int rowId, string field,
            string code, HttpHost.ProdLite owner, bool ownerAsBarcode, bool dropped, bool group = false) {
            if (sb.Length > 0) { sb.Append(','); }
            sb.Append("{\"uid\":").Append(HttpHost.JsonQuoteStr(uid ?? ""))
              .Append(",\"id\":").Append(rowId.ToString(CultureInfo.InvariantCulture))
              .Append(",\"field\":").Append(HttpHost.JsonQuoteStr(field))
              .Append(",\"code\":").Append(HttpHost.JsonQuoteStr(code ?? ""))
              .Append(",\"as\":").Append(HttpHost.JsonQuoteStr(ownerAsBarcode ? "barcode" : "shortCode"))
              .Append(",\"dropped\":").Append(dropped ? "true" : "false");
            if (group) { sb.Append(",\"group\":true"); }
            if (owner != null) {
                sb.Append(",\"ownerId\":").Append(owner.Id.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"ownerName\":").Append(HttpHost.JsonQuoteStr(owner.Name ?? ""))
                  .Append(",\"ownerBarcode\":").Append(HttpHost.JsonQuoteStr(owner.Barcode ?? ""));
            }
            sb.Append('}');
        }

        /// <summary>
        /// Writes id as the first key with the same rewrite used above, so "{}" becomes
        /// "{\"id\":5}". A row with no opening brace is returned unchanged.
        /// </summary>
        private static string SetJsonId(string row, int id) {
            string outRow = HttpHost.DropJsonObjectKey(row, "id");
            int brace = outRow.IndexOf('{');
            if (brace < 0) { return row; }
            string tail = outRow.Substring(brace + 1).TrimStart();
            return outRow.Substring(0, brace + 1) + "\"id\":" + id.ToString(CultureInfo.InvariantCulture)
                + (tail.StartsWith("}") ? "" : ",") + tail;
        }
    }
}
