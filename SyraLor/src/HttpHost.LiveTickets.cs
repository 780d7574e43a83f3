/*
 * Folds the in-memory live queues (sales, vouchers, products, catalog, suppliers, stocks) into the
 * shop store file and then trims the merged entries from memory. Also serves read-only JSON views
 * of users, shop settings, customers, invoices, vouchers, ticket layout and UI customisation
 * files. MergeLiveTickets snapshots the queues under _liveLock, does all disk work under
 * _shopWriteLock, and takes _liveLock again to remove what was merged. This keeps producers from
 * waiting on file I/O. The read handlers fall back to a fixed default JSON body when a file is
 * missing, empty, unreadable or does not start with an object.
 */
using System;
using System.IO;

namespace SyraLor {
public sealed partial class HttpHost {
  // Nuevas altas del catálogo: el alta de un producto borra las lápidas
  // anteriores (uid exacto o mismo barcode).
  private static byte[] AddProductTombstones(byte[] next, System.Collections.Generic.List<string> products) {
    // Builds tombstones for deleted rows and keep-sets for live rows, in list order, so the later
    // row for a key wins. Rows [delete A, add A] leave no tombstone and uids={A}. Rows [add A,
    // delete A] leave A's tombstone and an empty uids set.
    if (next == null || products == null || products.Count == 0) return next;
    System.Collections.Generic.List<string> nt = null;
    System.Collections.Generic.HashSet<string> uids = null;
    System.Collections.Generic.HashSet<string> bcs = null;
    // One timestamp for the whole batch, used only by deleted rows that carry no deletedAt.
    string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    for (int i = 0; i < products.Count; i++) {
      string row = products[i];
      if (string.IsNullOrEmpty(row)) continue;
      string uid = ShopTicketSync.JsonStr(row, "uid").Trim();
      string barcode = ShopTicketSync.JsonStr(row, "barcode").Trim().ToLowerInvariant();
      if (ProdLiteIsDeleted(row)) {
        // A later delete cancels an earlier add of the same uid or barcode in this batch.
        if (uids != null && uid.Length > 0) uids.Remove(uid);
        if (bcs != null && barcode.Length > 0) bcs.Remove(barcode);
        string sid = ShopTicketSync.JsonBare(row, "id");
        if (sid.Length == 0) sid = ShopTicketSync.JsonStr(row, "id");
        int id;
        // The id may be a bare number or a quoted string; unparsable or negative ids become 0.
        if (!int.TryParse(sid, out id) || id < 0) id = 0;
        // A tombstone needs at least one key (uid, barcode or nonzero id); otherwise the delete is
        // dropped.
        if (uid.Length != 0 || barcode.Length != 0 || id != 0) {
          string at = ShopTicketSync.JsonStr(row, "deletedAt");
          if (at.Length == 0) at = now;
          if (nt == null) nt = new System.Collections.Generic.List<string>();
          nt.Add("{\"uid\":" + PrinterBridge.JsonQuote(uid)
            + ",\"barcode\":" + PrinterBridge.JsonQuote(barcode)
            + ",\"id\":" + id
            + ",\"at\":" + PrinterBridge.JsonQuote(at) + "}");
        }
        continue;
      }
      // Rows with neither name nor nameEs are skipped entirely: they neither mark the product as
      // alive nor cancel a tombstone.
      if (ShopTicketSync.JsonStr(row, "name").Trim().Length == 0
          && ShopTicketSync.JsonStr(row, "nameEs").Trim().Length == 0)
        continue;
      if (uid.Length > 0) {
        if (uids == null) uids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        uids.Add(uid);
      }
      if (barcode.Length > 0) {
        if (bcs == null) bcs = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bcs.Add(barcode);
      }
      // Alta nueva del mismo uid o barcode borra el delete anterior.
      if (nt != null) {
        // Walks backwards so RemoveAt does not shift entries not yet checked; uid matches exactly,
        // barcode ignoring case.
        for (int t = nt.Count - 1; t >= 0; t--) {
          string tu = ShopTicketSync.JsonStr(nt[t], "uid");
          string tb = ShopTicketSync.JsonStr(nt[t], "barcode");
          if ((uid.Length > 0 && tu == uid) ||
              (barcode.Length > 0 && string.Equals(tb, barcode, StringComparison.OrdinalIgnoreCase)))
            nt.RemoveAt(t);
        }
      }
    }
    if (nt == null && uids == null && bcs == null) return next;
    byte[] removed = ShopTicketSync.AppendDeletedProducts(next, nt, uids, bcs);
    // A null or implausibly short result (under 30 bytes) is treated as a failed rewrite, and the
    // input is kept unchanged.
    if (removed == null || removed.Length < 30) return next;
    return removed;
  }

  /// <summary>
  /// Returns true only when sales were stored and the product/catalog/supplier/stock queues could
  /// be dropped. It returns false when nothing was pending, the shop file is missing, or the write
  /// was refused or failed.
  /// </summary>
  public bool MergeLiveTickets() {
    System.Collections.Generic.List<string> sales, vouchers, products, catalog, suppliers, stocks;
    lock (_liveLock) {
      // Snapshots are taken so the disk merge below runs without holding _liveLock; entries queued
      // meanwhile stay in memory for the next merge.
      if (!LiveMergePendingLocked()) return false;
      sales = new System.Collections.Generic.List<string>(_liveSales);
      vouchers = new System.Collections.Generic.List<string>(_liveVouchers);
      products = new System.Collections.Generic.List<string>(_liveProducts);
      // La lista en memoria lleva el más reciente primero. Revertimos para
      // que al aplicar en orden el último put siga siendo el más reciente.
      products.Reverse();
      catalog = new System.Collections.Generic.List<string>(_liveCatalog);
      suppliers = new System.Collections.Generic.List<string>(_liveSuppliers);
      stocks = new System.Collections.Generic.List<string>(_liveStocks);
    }
    bool drop = true;
    bool idxWasReady = _prodIdxReady;
    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
    // Stopwatch checkpoints for the slow-merge log: ws is the wait for the write lock, rs row
    // prep, rd file read, mr products, st stocks, pr sales, wr write.
    long ws = 0, rs = 0, rd = 0, st = 0, mr = 0, pr = 0, wr = 0;
    string mode = "full";
    bool sold = true;
    lock (_shopWriteLock) {
      ws = sw.ElapsedMilliseconds;
      EnsureShopRecovered();
      EnsureShopSplit();
      string sp = ShopFile();
      // Returns inside the write lock without touching memory, so every queue stays pending.
      if (!File.Exists(sp)) return false;
      System.Collections.Generic.List<string> pRows = RowsWithIndexStock(products);
      System.Collections.Generic.List<string> sRows = RowsWithIndexStock(stocks);
      rs = sw.ElapsedMilliseconds;
      // The in-place patch path is tried only when stocks are the sole pending catalog-side
      // change; products, catalog or suppliers force a full rewrite.
      bool emptyProdStock = stocks != null && stocks.Count > 0 &&
          (products == null || products.Count == 0) &&
          (catalog == null || catalog.Count == 0) &&
          (suppliers == null || suppliers.Count == 0);
      if (emptyProdStock && TryPatchAbsStocks(sp, sRows)) {
        mode = "patch";
        st = sw.ElapsedMilliseconds;
        sold = MergeStoreSalesLocked(sales, out System.Collections.Generic.List<string> added0);
        pr = sw.ElapsedMilliseconds;
        MergeStoreVouchersLocked(vouchers);
        if (!_prodIdxReady) {
          // Without a ready product index, the lightweight product entries are patched directly;
          // exceptions are swallowed so the merge result does not depend on it.
          try { PatchProdLites(null, stocks, null, true); } catch { }
        }
      } else {
        byte[] cur = File.ReadAllBytes(sp);
        rd = sw.ElapsedMilliseconds;
        // Edits are applied to the unwrapped body; vbody differing from cur means an envelope was
        // removed, and that alone triggers a rewrite.
        byte[] vbody = ShopTicketSync.UnwrapShopEnvelope(cur);
        byte[] next = vbody;
        if (pRows != null && pRows.Count > 0) {
          next = OverlayLive(next, null, null, pRows, null, null, null);
          next = AddProductTombstones(next, pRows);
          // Order matters: product rows are overlaid first, then tombstones are appended for
          // deletes, then the live tombstones of revived products are dropped.
          next = DropLiveTombstones(next, pRows);
        }
        mr = sw.ElapsedMilliseconds;
        if (sRows != null && sRows.Count > 0) {
          next = OverlayLive(next, null, null, null, null, null, sRows);
        }
        st = sw.ElapsedMilliseconds;
        sold = MergeStoreSalesLocked(sales, out System.Collections.Generic.List<string> added);
        pr = sw.ElapsedMilliseconds;
        // Sale-driven stock changes are applied to the file only when the sales merge succeeded.
        if (sold) next = SaleStocksToFile(next, added, stocks);
        MergeStoreVouchersLocked(vouchers);
        MergeStoreCatalogLocked(catalog);
        MergeDeletedCatalogProductsLocked(catalog, ref next);
        MergeStoreSuppliersLocked(suppliers, ref next);
        if (!object.ReferenceEquals(next, vbody) || !object.ReferenceEquals(vbody, cur)) {
          byte[] base0 = vbody != null ? vbody : cur;
          // When ShopWriteKeepsDisk refuses the new body, nothing is written and drop stays false,
          // so the live product and stock rows are kept for a later retry.
          if (ShopWriteKeepsDisk(next, base0)) {
            MergeLog("keep-disk products=" + products.Count + " stocks=" + stocks.Count);
            drop = false;
          } else {
            // Adjusts the next-id value in the new body against the on-disk base and then against
            // memory before writing.
            next = KeepNextIdUp(next, base0);
            next = KeepNextIdAtMemory(next);
            if (next == null || next.Length < 30) {
              drop = false;
            } else if (!WriteAtomicOk(sp, next)) {
              drop = false;
            } else {
              wr = sw.ElapsedMilliseconds;
              // Post-write bookkeeping (spans, file note, stats) is best-effort; a failure there
              // does not undo the successful write.
              try { RememberProdSpans(next); } catch { }
              try { NoteSpanFile(sp); } catch { }
              try {
                DateTime srcUtc = File.GetLastWriteTimeUtc(sp);
                ScanShopStats(next, srcUtc.Ticks, next.Length);
              } catch { }

              if (!_prodIdxReady) {
                try { PatchProdLites(products, stocks, null, true); } catch { }
              }
              ForceDeletedCatalogProdLiteSubs(catalog);
            }
          }
        }
      }
    }
    long total = sw.ElapsedMilliseconds;
    // Only merges of 8 seconds or more are logged, with each phase checkpoint and the
    // sales/products/stocks counts.
    if (total >= 8000) {
      try { BootLog.Mark("[host] live-merge slow ms=" + total + " " + mode + " lock=" + ws + " rows=" + rs + " read=" + rd + " prod=" + mr + " stock=" + st + " sales=" + pr + " write=" + wr + " n=" + sales.Count + "/" + products.Count + "/" + stocks.Count + " idx=" + (idxWasReady ? 1 : 0)); } catch { }
    }
    if (!sold) MergeLog("sales-write-failed n=" + sales.Count);
    bool memChanged = false;
    lock (_liveLock) {
      // Merged sales are removed by uid, not by row text, and only when they were stored.
      if (sold && sales.Count > 0) {
        System.Collections.Generic.HashSet<string> mg = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        for (int mi = 0; mi < sales.Count; mi++) {
          string muid = ShopTicketSync.JsonStr(sales[mi], "uid");
          if (muid.Length > 0) mg.Add(muid);
        }
        for (int si = _liveSales.Count - 1; si >= 0; si--) {
          string suid = ShopTicketSync.JsonStr(_liveSales[si], "uid");
          if (suid.Length > 0 && mg.Contains(suid)) {
            _liveSales.RemoveAt(si);
            _liveSaleUids.Remove(suid);
            memChanged = true;
          }
        }
      }
      // Vouchers are removed by exact row text whenever any were snapshotted, regardless of drop.
      if (vouchers.Count > 0) {
        System.Collections.Generic.HashSet<string> mgv = new System.Collections.Generic.HashSet<string>(vouchers, StringComparer.Ordinal);
        for (int vi = _liveVouchers.Count - 1; vi >= 0; vi--) {
          if (mgv.Contains(_liveVouchers[vi])) {
            _liveVouchers.RemoveAt(vi);
            memChanged = true;
          }
        }
      }
      // Products, catalog, suppliers and stocks leave memory only after a confirmed write (or the
      // patch path); a row re-queued with different text during the merge does not match and
      // survives.
      if (drop) {
        if (products.Count > 0) {
          System.Collections.Generic.HashSet<string> mgp = new System.Collections.Generic.HashSet<string>(products, StringComparer.Ordinal);
          bool prodPatched = false;
          for (int pi = _liveProducts.Count - 1; pi >= 0; pi--) {
            if (mgp.Contains(_liveProducts[pi])) {
              _liveProducts.RemoveAt(pi);
              prodPatched = true;
            }
          }
          if (prodPatched) {
            // Marks the key index of the live products as stale after removals.
            _liveProdKeys.Dirty = true;
            memChanged = true;
          }
        }
        for (int ci = _liveCatalog.Count - 1; ci >= 0; ci--) {
          bool sameCat = false;
          for (int ci2 = 0; ci2 < catalog.Count; ci2++)
            if (SameLiveCatalog(_liveCatalog[ci], catalog[ci2])) { sameCat = true; break; }
          if (sameCat) { _liveCatalog.RemoveAt(ci); memChanged = true; }
        }
        for (int si = _liveSuppliers.Count - 1; si >= 0; si--) {
          bool sameSup = false;
          for (int si2 = 0; si2 < suppliers.Count; si2++)
            if (SameLiveSupplier(_liveSuppliers[si], suppliers[si2])) { sameSup = true; break; }
          if (sameSup) { _liveSuppliers.RemoveAt(si); memChanged = true; }
        }
        if (stocks.Count > 0) {
          // Stock rows are kept when sales failed, since their file update went together with the
          // sale stock pass.
          if (sold) {
            System.Collections.Generic.HashSet<string> mgs = new System.Collections.Generic.HashSet<string>(stocks, StringComparer.Ordinal);
            bool stkPatched = false;
            for (int ki = _liveStocks.Count - 1; ki >= 0; ki--) {
              if (mgs.Contains(_liveStocks[ki])) {
                _liveStocks.RemoveAt(ki);
                stkPatched = true;
              }
            }
            if (stkPatched) {
              _liveStockKeys.Dirty = true;
              memChanged = true;
            }
          }
        }
      }
      // The memory revision is bumped under the lock, but the save happens after release to keep
      // file I/O outside _liveLock.
      if (memChanged) _liveMemRev++;
    }
    if (memChanged) SaveLiveTicketsOutside();
    // A refused or failed write reports false even if sales were stored, so callers see the merge
    // as incomplete.
    return drop ? sold : false;
  }

  /// <summary>
  /// Adds incoming invoices keyed by invoice_number, ignoring case; rows without a number are
  /// skipped.
  /// </summary>
  private bool AdoptLiveInvoicesLocked(System.Collections.Generic.List<string> invoices) {
    if (invoices == null || invoices.Count == 0) return false;
    bool changed = false;
    // Iterating from the end and inserting at 0 keeps the incoming order at the top: incoming [X,
    // Y] ends as [X, Y, ...old].
    for (int i = invoices.Count - 1; i >= 0; i--) {
      string row = invoices[i];
      if (string.IsNullOrEmpty(row)) continue;
      string num = ShopTicketSync.JsonStr(row, "invoice_number");
      if (num.Length == 0) continue;
      bool found = false;
      for (int j = 0; j < _liveInvoices.Count; j++) {
        if (!string.Equals(ShopTicketSync.JsonStr(_liveInvoices[j], "invoice_number"), num, StringComparison.OrdinalIgnoreCase))
          continue;
        found = true;
        // Mismo nº con rectificación más nueva: reemplazar por la entrante.
        if (ShopTicketSync.JsonStr(row, "rectified_by").Length > 0 &&
            ShopTicketSync.JsonStr(_liveInvoices[j], "rectified_by").Length == 0) {
          _liveInvoices[j] = row;
          changed = true;
        }
        break;
      }
      if (!found) {
        _liveInvoices.Insert(0, row);
        changed = true;
      }
    }
    while (_liveInvoices.Count > 40) _liveInvoices.RemoveAt(_liveInvoices.Count - 1);
    return changed;
  }

  private string UsersFile() { return Path.Combine(_dataDir, "users.json"); }

  /// <summary>
  /// Returns the users file trimmed and passed through StripHugeAvatars, or an empty users payload
  /// when the file is missing, empty, not an object, or any step throws.
  /// </summary>
  public string UsersBootJson() {
    try {
      string p = UsersFile();
      if (!File.Exists(p)) return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}";
      string s = File.ReadAllText(p, System.Text.Encoding.UTF8);
      if (string.IsNullOrEmpty(s)) return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}";
      s = s.Trim();
      if (s.Length == 0 || s[0] != '{') return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}";
      s = StripHugeAvatars(s);
      return s;
    } catch { return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}"; }
  }
  /// <summary>
  /// The result code of the guarded write is discarded here.
  /// </summary>
  public void WriteUsersRaw(string json) {
    if (string.IsNullOrEmpty(json)) return;
    WriteUsersGuarded(System.Text.Encoding.UTF8.GetBytes(json));
  }

  // -1 IO · 0 escrito · 1 omitido (sin usuarios y el disco ya los tiene).
  private int WriteUsersGuarded(byte[] body) {
    // The "username" check is a plain substring search on both texts. It refuses to replace a disk
    // file that has users with a body that has none.
    if (body == null || body.Length == 0) return 1;
    string p = UsersFile();
    lock (_usersWriteLock) {
      byte[] disk;
      // A failed read returns -1 before any write; disk is null when there is no file yet, and
      // then the body is written unconditionally.
      if (!ReadStoreForWrite(p, out disk)) return -1;
      if (disk != null) {
        string bodyUtf8 = System.Text.Encoding.UTF8.GetString(body);
        string diskUtf8 = System.Text.Encoding.UTF8.GetString(disk);
        if (bodyUtf8.IndexOf("\"username\"", StringComparison.Ordinal) < 0
            && diskUtf8.IndexOf("\"username\"", StringComparison.Ordinal) >= 0)
          return 1;
      }
      return WriteAtomicOk(p, body) ? 0 : -1;
    }
  }

  /// <summary>
  /// Bodies shorter than 8 bytes are rejected up front.
  /// </summary>
  private static bool StoreHasShopIdentity(byte[] json) {
    // Any filled-in legal or contact field counts as identity. shopName alone counts only when it
    // differs from the literal SYRALOR.
    if (json == null || json.Length < 8) return false;
    string[] hardKeys = { "shopLegalName", "shopNif", "shopAddress", "shopCity", "shopPostalCode", "shopProvince", "shopPhone", "shopEmail" };
    for (int i = 0; i < hardKeys.Length; i++)
      if (ShopTicketSync.HasNonEmptyQuoted(json, hardKeys[i])) return true;
    if (!ShopTicketSync.HasNonEmptyQuoted(json, "shopName")) return false;
    string jsonUtf8;
    try { jsonUtf8 = System.Text.Encoding.UTF8.GetString(json); }
    catch { return false; }
    string sn = ShopTicketSync.JsonStr(jsonUtf8, "shopName").Trim();
    if (sn.Length == 0) return false;
    // The comparison is ordinal and case-sensitive, so any other spelling or casing counts as
    // identity.
    return !sn.Equals("SYRALOR", StringComparison.Ordinal);
  }

  /// <summary>
  /// Reads the shop settings store and returns only the whitelisted identity keys with non-empty
  /// trimmed values.
  /// </summary>
  private HttpRes HandleShopSettingsReadOnly() {
    string p = ShopSettingsFile();
    byte[] raw = null;
    try { raw = StoreFile.ReadBytes(p); } catch { raw = null; }
    if (raw == null || raw.Length == 0)
      return Json(200, "{\"ok\":true,\"settings\":{}}");
    byte[] branding = ShopTicketSync.CopyValueRaw(raw, "settings");
    // Uses the nested "settings" object when it is longer than 2 bytes (more than an empty "{}"),
    // otherwise reads keys from the top level of the file.
    byte[] branch = branding != null && branding.Length > 2 ? branding : raw;
    string branchUtf8;
    try { branchUtf8 = System.Text.Encoding.UTF8.GetString(branch); } catch { branchUtf8 = ""; }
    string[] keys = new string[] { "shopName", "shopLegalName", "shopNif", "shopAddress",
      "shopPostalCode", "shopCity", "shopProvince", "shopPhone", "shopEmail" };
    var sb = new System.Text.StringBuilder();
    sb.Append("{\"ok\":true,\"settings\":{");
    bool first = true;
    for (int ki = 0; ki < keys.Length; ki++) {
      string v = ShopTicketSync.JsonStr(branchUtf8, keys[ki]);
      if (v == null) v = "";
      v = v.Trim();
      if (v.Length == 0) continue;
      if (!first) sb.Append(',');
      first = false;
      // Keys are emitted in the fixed order of the array, with commas only between emitted
      // entries.
      sb.Append(JsonQuote(keys[ki])).Append(':').Append(JsonQuote(v));
    }
    sb.Append("}}");
    return Json(200, sb.ToString());
  }

  private HttpRes HandleCustomersReadOnly(HttpReq req) {
    string dev = req != null && req.DeviceId != null ? req.DeviceId : "";
    if (dev.Length == 0 && req != null) dev = QueryVal(req.Path, "d");
    string kind = req != null && req.DeviceKind != null ? req.DeviceKind : "";
    if (kind.Length == 0 && req != null) kind = QueryVal(req.Path, "kind");
    // Requires a paired key; otherwise it answers 403 without reading the store.
    if (req == null || !KeyPaired(req))
      return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
    string j0 = "";
    try { j0 = CustomersBootJson(); } catch { j0 = ""; }
    if (string.IsNullOrEmpty(j0)) j0 = "{\"customers\":[],\"nextCustomerId\":1}";
    // The boot JSON is returned as-is, without the ok wrapper used by the other handlers.
    return new HttpRes(200, "application/json; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(j0));
  }

  private HttpRes HandleInvoicesReadOnly(HttpReq req) {
    string dev = req != null && req.DeviceId != null ? req.DeviceId : "";
    if (dev.Length == 0 && req != null) dev = QueryVal(req.Path, "d");
    string kind = req != null && req.DeviceKind != null ? req.DeviceKind : "";
    if (kind.Length == 0 && req != null) kind = QueryVal(req.Path, "kind");
    // Same pairing gate as the customers handler, with an invoices-shaped default body.
    if (req == null || !KeyPaired(req))
      return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
    string j0 = "";
    try { j0 = InvoicesBootJson(); } catch { j0 = ""; }
    if (string.IsNullOrEmpty(j0)) j0 = "{\"invoices\":[],\"nextOfficialNum\":1}";
    return new HttpRes(200, "application/json; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(j0));
  }

  private HttpRes HandleVouchersRange(HttpReq req) {
    string path = req != null ? req.Path : "";
    string from = YmdQuery(QueryVal(path, "from"));
    string to = YmdQuery(QueryVal(path, "to"));
    // A single bound becomes a one-day range; YmdQuery output is used only when it is exactly 10
    // characters.
    if (from.Length == 10 && to.Length == 0) to = from;
    if (to.Length == 10 && from.Length == 0) from = to;
    System.Collections.Generic.List<string> rows = new System.Collections.Generic.List<string>();
    try {
      byte[] raw = ReadBytesOrNull(VouchersStoreFile());
      if (raw != null) rows = ShopTicketSync.ObjectsInArray(raw, "vouchers");
    } catch { rows = new System.Collections.Generic.List<string>(); }
    // Mismo code → gana la fila live sobre la de disco.
    System.Collections.Generic.List<string> live;
    lock (_liveLock)
      live = new System.Collections.Generic.List<string>(_liveVouchers);
    System.Collections.Generic.Dictionary<string, int> byCode =
      new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    System.Collections.Generic.List<string> merged =
      new System.Collections.Generic.List<string>(rows.Count + live.Count);
    for (int ri = 0; ri < rows.Count; ri++) {
      string rc = ShopTicketSync.JsonStr(rows[ri], "code");
      // Disk rows without a code are dropped; duplicates keep the first disk row for that code,
      // compared ignoring case.
      if (rc.Length == 0 || byCode.ContainsKey(rc)) continue;
      byCode[rc] = merged.Count;
      merged.Add(rows[ri]);
    }
    for (int lj = 0; lj < live.Count; lj++) {
      string lc = ShopTicketSync.JsonStr(live[lj], "code");
      if (lc.Length == 0) continue;
      int at;
      // A live row replaces the disk row with the same code at the same position; new codes are
      // appended after all disk rows.
      if (byCode.TryGetValue(lc, out at)) merged[at] = live[lj];
      else {
        byCode[lc] = merged.Count;
        merged.Add(live[lj]);
      }
    }
    // Filtro por origen: code + descendientes por parent_code.
    System.Collections.Generic.HashSet<string> keep = null;
    string origin = (QueryVal(path, "origin") ?? "").Trim();
    string oid = (QueryVal(path, "oid") ?? "").Trim();
    if (origin.Length > 0 || oid.Length > 0) {
      keep = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < merged.Count; i++) {
        // Seeds are only vouchers with origin "spend" whose origin_sale_id equals origin (ignoring
        // case) or oid (exactly).
        if (!string.Equals(ShopTicketSync.JsonStr(merged[i], "origin"), "spend", StringComparison.OrdinalIgnoreCase))
          continue;
        string sid = CcBareStr(merged[i], "origin_sale_id");
        if (sid.Length == 0) continue;
        if ((origin.Length > 0 && string.Equals(sid, origin, StringComparison.OrdinalIgnoreCase)) || (oid.Length > 0 && sid == oid))
          keep.Add(ShopTicketSync.JsonStr(merged[i], "code"));
      }
      // Each pass adds vouchers whose parent_code is already kept; it stops when a pass adds
      // nothing or after 12 passes, so chains deeper than 12 levels may be cut off.
      for (int pass = 0; pass < 12 && keep.Count > 0; pass++) {
        bool grew = false;
        for (int i = 0; i < merged.Count; i++) {
          string p = ShopTicketSync.JsonStr(merged[i], "parent_code");
          if (p.Length > 0 && keep.Contains(p) && keep.Add(ShopTicketSync.JsonStr(merged[i], "code")))
            grew = true;
        }
        if (!grew) break;
      }
    }
    var sb = new System.Text.StringBuilder();
    // total is the merged count before the origin and date filters, so it can exceed the number of
    // vouchers listed.
    sb.Append("{\"ok\":true,\"total\":").Append(merged.Count).Append(",\"vouchers\":[");
    bool first = true;
    for (int i = 0; i < merged.Count; i++) {
      if (keep != null && !keep.Contains(ShopTicketSync.JsonStr(merged[i], "code"))) continue;
      if (from.Length == 10 || to.Length == 10) {
        string d = ShopTicketSync.JsonStr(merged[i], "created_at");
        // Dates compare as the first 10 characters of created_at, ordinal and inclusive at both
        // ends; rows with a shorter created_at are excluded whenever a range is set.
        d = d.Length >= 10 ? d.Substring(0, 10) : "";
        if (d.Length != 10) continue;
        if (from.Length == 10 && string.CompareOrdinal(d, from) < 0) continue;
        if (to.Length == 10 && string.CompareOrdinal(d, to) > 0) continue;
      }
      if (!first) sb.Append(',');
      first = false;
      sb.Append(merged[i]);
    }
    sb.Append("]}");
    return Json(200, sb.ToString());
  }

  private HttpRes HandleTicketLayoutReadOnly() {
    string j0 = null;
    try { j0 = TicketLayoutBootJson(); } catch { j0 = null; }
    if (string.IsNullOrEmpty(j0)) return Json(200, "{\"ok\":true,\"layout\":{}}");
    // A leading byte-order mark and whitespace are stripped before checking for an object.
    j0 = j0.Trim().TrimStart('\uFEFF');
    if (j0.Length < 2 || j0[0] != '{') return Json(200, "{\"ok\":true,\"layout\":{}}");
    return Json(200, j0);
  }

  /// <summary>
  /// Only these two file names, in any casing, are accepted as UI custom store names.
  /// </summary>
  private static bool IsUiCustomStoreName(string name) {
    return name != null && (
      name.Equals("ui-custom.json", StringComparison.OrdinalIgnoreCase) ||
      name.Equals("ui-brand.json", StringComparison.OrdinalIgnoreCase));
  }

  private HttpRes HandleUiCustomReadOnly(string name) {
    byte[] raw = null;
    try {
      string p = Path.Combine(StoreDir(), name.ToLowerInvariant());
      raw = StoreFile.ReadBytes(p);
    } catch { raw = null; }
    if (raw == null || raw.Length < 2) return Json(200, "{\"ok\":true}");
    int i = 0;
    // Skips a UTF-8 byte-order mark and ASCII whitespace (space, LF, CR, tab) to check that the
    // first real byte is '{'.
    if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) i = 3;
    while (i < raw.Length && (raw[i] == 32 || raw[i] == 10 || raw[i] == 13 || raw[i] == 9)) i++;
    if (i >= raw.Length || raw[i] != 123) return Json(200, "{\"ok\":true}");
    // The raw bytes are returned unchanged, including any byte-order mark.
    return new HttpRes(200, "application/json; charset=utf-8", raw);
  }

  private static bool HeldIncomingHostSnap(byte[] incoming) {
    if (incoming == null || incoming.Length < 12) return false;
    string j0 = System.Text.Encoding.UTF8.GetString(incoming);
    // Matches only the exact text "hostSnap":true with no whitespace around the colon; bodies
    // under 12 bytes are never considered.
    return j0.IndexOf("\"hostSnap\":true", StringComparison.Ordinal) >= 0;
  }
}
}
