/*
 * Serves sale lookups, daily cash totals and per-product sale totals, and applies stock additions
 * sent with ingested product rows. HandleSale, HandleDayCash and HandleProductSales copy the live
 * and recent sale lists under _liveLock, then combine that copy with the sales file, or with the
 * shop file when the sales file is missing or nearly empty. The two summing handlers cache their
 * JSON and return the cached copy while the sales file's write time and size, the list count and
 * first entry, and their own extra keys are unchanged. ApplyIngestStockAdds rewrites product rows
 * in place while holding _stkImportLock and then _prodIdxLock. It records handled add ids so that
 * a repeated send is reported as a duplicate. MergeLivePatchRow and IngestTopMembers merge a
 * partial JSON row onto a stored one at the level of top-level members.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Returns the merged object text, or null when no merge applies. That happens when either
        /// input is empty, the two are equal, either is deleted or a gap fill, either fails to
        /// parse, the second is not patch-shaped, or their ids or uids conflict. Members of the old
        /// row keep their order, patch members replace them in place, and new keys are appended.
        /// </summary>
        static string MergeLivePatchRow(string old, string p)
        {
            // Null tells the caller there is nothing to merge; identical texts need no merge.
            if (string.IsNullOrEmpty(old) || string.IsNullOrEmpty(p) || old == p) return null;
            if (ProdLiteIsDeleted(old) || ProdLiteIsDeleted(p)) return null;
            if (ShopTicketSync.IsGapFill(old) || ShopTicketSync.IsGapFill(p)) return null;
            List<KeyValuePair<string, string>> oldMem = IngestTopMembers(old);
            List<KeyValuePair<string, string>> patchMem = IngestTopMembers(p);
            // A null member list means malformed text; only a row that LiveRowLooksPatch accepts
            // is merged as a patch.
            if (oldMem == null || patchMem == null || !LiveRowLooksPatch(patchMem)) return null;
            string oldId = ShopTicketSync.JsonBare(old, "id");
            string patchId = ShopTicketSync.JsonBare(p, "id");
            // Ids conflict only when both are present and non-zero, so an old id of 5 and a patch
            // id of 0 or no id still merge.
            if (oldId.Length > 0 && patchId.Length > 0 && oldId != "0" && patchId != "0" && oldId != patchId) return null;
            string oldUid = ShopTicketSync.JsonStr(old, "uid").Trim();
            string patchUid = ShopTicketSync.JsonStr(p, "uid").Trim();
            // Uids are trimmed and compared ordinally, so case differences count as a conflict.
            if (oldUid.Length > 0 && patchUid.Length > 0 && !string.Equals(oldUid, patchUid, StringComparison.Ordinal)) return null;
            // When the old row is full rather than a patch, patch keys listed in LiveMergeDropKeys
            // are skipped, so they cannot overwrite the full row's values.
            bool oldFull = !LiveRowLooksPatch(oldMem);
            List<KeyValuePair<string, string>> outm = new List<KeyValuePair<string, string>>(oldMem.Count + patchMem.Count);
            // pos maps each key to its index in outm, so a patch value replaces the old member in
            // place instead of adding a second copy.
            Dictionary<string, int> pos = new Dictionary<string, int>(StringComparer.Ordinal);
            int i;
            for (i = 0; i < oldMem.Count; i++)
            {
                // If the old row repeats a key, the first occurrence wins and later ones are
                // dropped.
                if (pos.ContainsKey(oldMem[i].Key)) continue;
                pos[oldMem[i].Key] = outm.Count;
                outm.Add(oldMem[i]);
            }
            for (i = 0; i < patchMem.Count; i++)
            {
                string k = patchMem[i].Key;
                // id and uid always come from the old row and are never taken from the patch.
                if (k == "id" || k == "uid") continue;
                if (oldFull && Array.IndexOf(LiveMergeDropKeys, k) >= 0) continue;
                int at;
                // For example, old {"a":1,"b":2} and patch {"b":3,"c":4} give {"a":1,"b":3,"c":4}.
                if (pos.TryGetValue(k, out at)) outm[at] = patchMem[i];
                else { pos[k] = outm.Count; outm.Add(patchMem[i]); }
            }
            StringBuilder sb = new StringBuilder("{");
            for (i = 0; i < outm.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Keys are re-quoted after decoding, while values are copied as raw JSON text, so
                // nested objects pass through unchanged.
                sb.Append(PrinterBridge.JsonQuote(outm[i].Key)).Append(':').Append(outm[i].Value);
            }
            sb.Append('}');
            return sb.ToString();
        }
    /// <summary>
    /// Splits the first object in the text into pairs of decoded key and raw value text. Nested
    /// values are skipped whole by SkipJsonValueAt. It returns null when there is no '{', a key is
    /// not a string, a ':' is missing, a value is empty, or the text ends before the closing '}'.
    /// </summary>
    static List<KeyValuePair<string, string>> IngestTopMembers(string obj)
        {
            List<KeyValuePair<string, string>> m = new List<KeyValuePair<string, string>>();
            int i = obj.IndexOf('{');
            if (i < 0) return null;
            i++;
            while (i < obj.Length)
            {
                while (i < obj.Length && (obj[i] <= ' ' || obj[i] == ',')) i++;
                if (i >= obj.Length) break;
                if (obj[i] == '}') return m;
                if (obj[i] != '"') return null;
                int e = SkipJsonValueAt(obj, i);
                // A key token must be longer than its opening quote to count.
                if (e <= i + 1) return null;
                // The raw quoted key is wrapped in a one-member object and read back through
                // JsonStr, so escapes are decoded by the same routine used elsewhere.
                string key = PrinterBridge.JsonStr("{\"k\":" + obj.Substring(i, e - i) + "}", "k");
                int j = e;
                while (j < obj.Length && obj[j] <= ' ') j++;
                if (j >= obj.Length || obj[j] != ':') return null;
                j++;
                while (j < obj.Length && obj[j] <= ' ') j++;
                int e2 = SkipJsonValueAt(obj, j);
                if (e2 <= j) return null;
                // The value is kept as trimmed raw text, for example 12, "x" or {"n":1}.
                m.Add(new KeyValuePair<string, string>(key, obj.Substring(j, e2 - j).Trim()));
                i = e2;
            }
            // Running off the end without a closing '}' means the text was cut short, so the
            // object is rejected.
            return null;
        }
        /// <summary>
        /// A plain substring test for "\"stockAdd" in any row. Rows that carry only stockAddId,
        /// stockAddWh or stockAddFromWh also count, as does that text inside a string value.
        /// </summary>
        static bool IngestHasStockAdd(List<string> products)
        {
            if (products == null) return false;
            for (int i = 0; i < products.Count; i++)
            {
                string p = products[i];
                if (!string.IsNullOrEmpty(p) && p.IndexOf("\"stockAdd", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        // Solo [A-Za-z0-9._-], acotado; si viene raro se descarta.
        static string StockAddIdOf(string row)
        {
            // The length limit comes from StkExtraDays. An accepted id is returned with an "sa-"
            // prefix, so "ab.1" becomes "sa-ab.1"; a missing, empty, too long or rejected value
            // gives "".
            string s = PrinterBridge.JsonStr(row ?? "", "stockAddId");
            if (s == null) return "";
            s = s.Trim();
            if (s.Length == 0 || s.Length > StkExtraDays) return "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_' || c == '.';
                if (!ok) return "";
            }
            return "sa-" + s;
        }

        /// <summary>
        /// Finds the product a row refers to, or returns null. It reads _prodById and the barcode
        /// index without locking; ApplyIngestStockAdds calls it while holding _prodIdxLock. It
        /// tries, in order: the id when the barcodes agree or the row has none, then the barcode
        /// alone, then the id alone.
        /// </summary>
        ProdLite StockAddTargetLocked(string row)
        {
            string bc = PrinterBridge.JsonStr(row, "barcode");
            // The id may be a bare number or a quoted string, and "0" counts as no id.
            string idStr = ShopTicketSync.JsonBare(row, "id");
            if (idStr.Length == 0) idStr = ShopTicketSync.JsonStr(row, "id");
            if (idStr == "0") idStr = "";
            ProdLite found = null;
            ProdLite byId;
            // An id hit is accepted only when the row has no barcode or SameCode matches the
            // product's barcode.
            if (idStr.Length > 0 && _prodById != null && _prodById.TryGetValue(idStr, out byId) && byId != null
                && (bc.Length == 0 || SameCode(byId.Barcode, bc)))
                found = byId;
            if (found == null && bc.Length > 0)
            {
                // When BcGroupLocked returns a group for the barcode, the plain barcode lookup is
                // not tried, so such a barcode without a matching id resolves to nothing.
                List<ProdLite> grp = BcGroupLocked(bc);
                if (grp == null) found = FindProdLiteLocked(bc, "");
            }
            // The id-only fallback applies only when the row has no barcode; a row whose barcode
            // disagrees with the id's product gets no match here.
            if (found == null && idStr.Length > 0 && bc.Length == 0 && _prodById != null)
                _prodById.TryGetValue(idStr, out found);
            return found;
        }

        /// <summary>
        /// Overload without a request; StkPoWho then gets a null request for the user fields.
        /// </summary>
        string ApplyIngestStockAdds(List<string> products, List<string> stocks)
        {
            return ApplyIngestStockAdds(products, stocks, null);
        }

        /// <summary>
        /// Changes products in place and returns a JSON array with one summary object per
        /// duplicate, warehouse or shop stock add. Each row gets its control keys removed and its
        /// stock fields rewritten. Both locks are held across the loop and the final PatchProdLites
        /// call, so duplicate checks, product updates and remembered ids stay together.
        /// </summary>
        string ApplyIngestStockAdds(List<string> products, List<string> stocks, HttpReq req)
        {
            StringBuilder lines = new StringBuilder();
            // One UTC timestamp with milliseconds is shared by every row changed in this call.
            string nowIso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            string who = ""; string whoId = "";
            // If the user cannot be resolved, who and whoId stay empty and purchase-order records
            // are stored without them.
            try { StkPoWho(req, null, out who, out whoId); } catch { }
            lock (_stkImportLock) lock (_prodIdxLock)
            {
                for (int pi = 0; pi < products.Count; pi++)
                {
                    string row = products[pi];
                    if (string.IsNullOrEmpty(row)) continue;
                    string excelKey = ""; string rawPo = "";
                    // excelPo is removed before any other check, even for deleted or skipped rows,
                    // so it never reaches the stored product. Its raw value and derived key drive
                    // purchase-order dedupe.
                    if (JsonHasField(row, "excelPo")) { rawPo = PrinterBridge.JsonStr(row, "excelPo"); excelKey = StkExcelKeyRow(rawPo, row); row = DropJsonObjectKey(row, "excelPo"); products[pi] = row; }
                    string del = ShopTicketSync.JsonBare(row, "deleted");
                    // Deleted rows, whether the flag is true or 1, get no stock change.
                    if (del == "true" || del == "1") continue;
                    // Rows with neither a stockAdd field nor a valid stockAddId are left as they
                    // are.
                    if (!JsonHasField(row, "stockAdd") && StockAddIdOf(row).Length == 0) continue;
                    bool hasField = JsonHasField(row, "stockAdd");
                    string addId = StockAddIdOf(row);
                    string addStr = hasField ? JsonNumber(row, "stockAdd") : "";
                    // A missing or unparsable delta stays 0, and parsing ignores the machine
                    // culture.
                    double clientDelta = 0; if (addStr.Length > 0) double.TryParse(addStr, NumberStyles.Any, CultureInfo.InvariantCulture, out clientDelta);
                    // stockAddWh takes precedence over stockAddFromWh, and both need a stockAdd
                    // field.
                    bool payWh = hasField && JsonFlagTrue(row, "stockAddWh");
                    bool pickWh = hasField && !payWh && JsonFlagTrue(row, "stockAddFromWh");
                    // All four control keys are stripped from the copy. The original row is still
                    // read later for flags such as stkDone and codeCounted.
                    string stripped = DropJsonObjectKey(DropJsonObjectKey(DropJsonObjectKey(DropJsonObjectKey(row, "stockAdd"), "stockAddId"), "stockAddWh"), "stockAddFromWh");
                    // A non-null result from StkImportDoneLocked means this add id was already
                    // applied once.
                    bool dupAdd = addId.Length > 0 && StkImportDoneLocked(addId) != null;
                    string poJob = excelKey.Length > 0 ? StkPoJobOfStockAdd(row, addId) : "";
                    StkPoRec poHit = null;
                    // This is set when StkPoAllowLocked returns false; poHit is then reported
                    // under excelChecked.
                    bool poAllowExcel = !dupAdd && hasField && excelKey.Length > 0 && !StkPoAllowLocked(rawPo, poJob, out poHit);
                    // A refused purchase order, or an excel key already recorded, turns the row
                    // into a duplicate.
                    bool poArchived = !dupAdd && hasField && excelKey.Length > 0 && (poAllowExcel || StkExcelDoneLocked(excelKey));
                    if (poArchived) dupAdd = true;
                    ProdLite t = StockAddTargetLocked(stripped);
                    // Duplicate path: stockSet and the stock keys are removed, so the row cannot
                    // change stock. The summary reports the product's current shop stock with
                    // dup:true.
                    if (dupAdd)
                    {
                        stripped = DropProductStockKeys(DropJsonObjectKey(stripped, "stockSet"));
                        products[pi] = stripped;
                        if (lines.Length > 0) lines.Append(',');
                        lines.Append("{\"barcode\":").Append(PrinterBridge.JsonQuote(PrinterBridge.JsonStr(stripped, "barcode")));
                        if (t != null) { lines.Append(",\"id\":").Append(t.Id); lines.Append(",\"stock\":").Append(NumInv(t.StockShop)); }
                        if (poArchived) lines.Append(",\"excelDone\":true");
                        if (poAllowExcel) lines.Append(",\"excelChecked\":").Append(StkPoInfoJson(rawPo, poHit));
                        lines.Append(",\"dup\":true}");
                        // The add id is remembered only when the purchase-order check caused the
                        // duplicate, so a later resend is caught by StkImportDoneLocked as well.
                        if (poArchived && addId.Length > 0) StkImportRememberLocked(addId, "{\"ok\":true,\"excelDone\":true}");
                        continue;
                    }
                    // Warehouse path. pickWh moves up to the delta from warehouse to shop, while
                    // payWh changes only the warehouse. For example, warehouse 3, shop 5 and delta
                    // 10 with pickWh give take 3, warehouse 0, shop 8, and an add of 3 in the
                    // summary.
                    if (hasField && (payWh || pickWh))
                    {
                        double wh = t != null ? t.StockWh : 0; double mt = t != null ? t.StockShop : 0; double mAfter = mt;
                        double whAfter;
                        if (pickWh)
                        {
                            // A delta of zero or less takes nothing, and a negative warehouse
                            // level counts as 0.
                            double take = clientDelta > 0 ? Math.Min(clientDelta, Math.Max(0, wh)) : 0;
                            whAfter = wh - take;
                            mAfter = mt + take;
                            clientDelta = take;
                            if (t != null) t.StockShop = mAfter;
                        }
                        else whAfter = StockFloor(wh + clientDelta);
                        string m2 = NumInv(mAfter); string wh2 = NumInv(whAfter);
                        // stock and stockShop both carry the shop level, so the row matches the
                        // in-memory product.
                        stripped = PutJsonNumber(stripped, "stock", m2);
                        stripped = PutJsonNumber(stripped, "stockShop", m2);
                        stripped = PutJsonNumber(stripped, "stockWarehouse", wh2);
                        stripped = PutJsonString(stripped, "stockUpdatedAt", nowIso);
                        stripped = PutJsonString(stripped, "updatedAt", nowIso);
                        if (t != null)
                        {
                            t.StockWh = whAfter; t.StockUpdatedAt = nowIso;
                            // The ledger entry records the shop level before and after; for add-wh
                            // they are equal.
                            CodeStockOpLocked(t, CodeStockLineCode(row, PrinterBridge.JsonStr(row, "barcode"), t), mt, t.StockShop, pickWh ? "wh-pick" : "add-wh", addId);
                            string rid = ShopTicketSync.JsonBare(stripped, "id");
                            string aid = t.Id.ToString(CultureInfo.InvariantCulture);
                            // The row's id is changed to the matched product's id when that id is
                            // positive and differs.
                            if (t.Id > 0 && rid != aid) stripped = PutJsonNumber(stripped, "id", aid);
                        }
                        if (lines.Length > 0) lines.Append(',');
                        lines.Append("{\"barcode\":").Append(PrinterBridge.JsonQuote(PrinterBridge.JsonStr(stripped, "barcode")));
                        if (t != null) lines.Append(",\"id\":").Append(t.Id);
                        // Here before is the warehouse level, while in the shop path it is the
                        // shop level.
                        lines.Append(",\"before\":").Append(NumInv(wh)).Append(",\"add\":").Append(NumInv(clientDelta));
                        lines.Append(",\"wh\":true,\"stockWarehouse\":").Append(NumInv(whAfter));
                        lines.Append(",\"stock\":").Append(m2).Append('}');
                        // Remembering the id makes a resend of the same add take the duplicate
                        // path.
                        if (addId.Length > 0) StkImportRememberLocked(addId, "{\"ok\":true}");
                        if (excelKey.Length > 0) { StkExcelRememberLocked(excelKey); StkPoRememberLocked(rawPo, poJob, who, whoId); }
                        products[pi] = stripped;
                        continue;
                    }
                    // Shop path: the delta is added to shop stock, and the sum passes through
                    // StockFloor; before 4 and delta 2.5 send 6.5 to StockFloor.
                    if (hasField)
                    {
                        double before = t != null ? t.StockShop : 0;
                        double after = StockFloor(before + clientDelta);
                        string m = NumInv(after);
                        stripped = PutJsonNumber(stripped, "stock", m);
                        stripped = PutJsonNumber(stripped, "stockShop", m);
                        stripped = PutJsonString(stripped, "stockUpdatedAt", nowIso);
                        stripped = PutJsonString(stripped, "updatedAt", nowIso);
                        if (t != null)
                        {
                            t.StockShop = after; t.StockUpdatedAt = nowIso;
                            // stkDone starts SplitPendClearSoon only when _splitPend is null or
                            // not empty.
                            if (_splitPend == null || _splitPend.Count > 0) if (JsonFlagTrue(row, "stkDone")) SplitPendClearSoon(t);
                            // If CodeStockStkPartsLocked does not record the change, a single
                            // ledger entry is written. Its kind is stk-count when codeCounted is
                            // set, stk-est when codeEstMark is set, and add otherwise.
                            if (!CodeStockStkPartsLocked(t, row, before, after, "add", addId))
                                CodeStockOpLocked(t, CodeStockLineCode(row, PrinterBridge.JsonStr(row, "barcode"), t), before, after, JsonFlagTrue(row, "codeCounted") ? "stk-count" : JsonFlagTrue(row, "codeEstMark") ? "stk-est" : "add", addId);
                            string rid = ShopTicketSync.JsonBare(stripped, "id");
                            string aid = t.Id.ToString(CultureInfo.InvariantCulture);
                            if (t.Id > 0 && rid != aid) stripped = PutJsonNumber(stripped, "id", aid);
                        }
                        if (lines.Length > 0) lines.Append(',');
                        lines.Append("{\"barcode\":").Append(PrinterBridge.JsonQuote(PrinterBridge.JsonStr(stripped, "barcode")));
                        if (t != null) lines.Append(",\"id\":").Append(t.Id);
                        lines.Append(",\"before\":").Append(NumInv(before)).Append(",\"add\":").Append(NumInv(clientDelta));
                        lines.Append(",\"stock\":").Append(m).Append('}');
                        if (addId.StartsWith("pstk", StringComparison.OrdinalIgnoreCase)) StkMomentNote(PrinterBridge.JsonStr(stripped, "barcode"), before, clientDelta, after);
                    }
                    // Rows that carry only stockAddId also arrive here. They lose their control
                    // keys and have their id remembered, but their stock stays as it was and they
                    // add no summary.
                    products[pi] = stripped;
                    if (addId.Length > 0) StkImportRememberLocked(addId, "{\"ok\":true}");
                    // Excel and purchase-order bookkeeping is done only when a stockAdd field was
                    // present.
                    if (hasField && excelKey.Length > 0) { StkExcelRememberLocked(excelKey); StkPoRememberLocked(rawPo, poJob, who, whoId); }
                }
                // Every rewritten row goes to PatchProdLites while the locks are still held; its
                // exceptions are swallowed so the summary is still returned.
                try { PatchProdLites(products, stocks, null); } catch { }
            }
            // Joined summaries, or [] when nothing was handled.
            return "[" + lines.ToString() + "]";
        }

        /// <summary>
        /// The ticket comes from the query key ticket, then barcode, then b. Lookup order is an
        /// own-ticket match in the recent list, then the disk index, then a scan of the sales file
        /// and the shop file. Loose matches are used only when no own match exists, and twins from
        /// SnTwins are added to the answer.
        /// </summary>
        HttpRes HandleSale(HttpReq req)
        {
            string ticket = QueryVal(req != null ? req.Path : "", "ticket");
            if (ticket.Length == 0) ticket = QueryVal(req != null ? req.Path : "", "barcode");
            if (ticket.Length == 0) ticket = QueryVal(req != null ? req.Path : "", "b");
            ticket = (ticket ?? "").Trim();
            if (ticket.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"ticket\"}");
            // All later comparisons use the compact key; input that compacts to nothing gets a
            // 400.
            string compact = ShopTicketSync.CompactTicketKey(ticket);
            if (compact.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"ticket\"}");

            string row = "";
            string rowLooseRecent = "";
            // Only _recentSalesList is searched here, and its loose match is kept as a fallback.
            lock (_liveLock)
            {
                row = FindSaleInListOwn(_recentSalesList, compact);
                if (row.Length == 0) rowLooseRecent = FindSaleInList(_recentSalesList, compact);
            }
            if (row.Length == 0)
            {
                string diskSale;
                string diskLoose;
                bool idxHit = false;
                try { idxHit = FindSaleByTicketDiskIdx(compact, out diskSale, out diskLoose); }
                catch { idxHit = false; diskSale = ""; diskLoose = ""; }
                // On an index hit, an own disk match wins, then the loose recent match, then the
                // loose disk match.
                if (idxHit)
                {
                    if (diskSale.Length > 0) row = diskSale;
                    else if (rowLooseRecent.Length > 0) row = rowLooseRecent;
                    else row = diskLoose;
                }
                else
                {
                    string rowLooseScan = "";
                    string[] paths = new string[] { SalesFile(), ShopFile() };
                    // The scan stops at the first file that yields either kind of match, so the
                    // shop file is not read once the sales file has given a loose hit.
                    for (int pi = 0; pi < paths.Length && row.Length == 0 && rowLooseScan.Length == 0; pi++)
                    {
                        if (!File.Exists(paths[pi])) continue;
                        byte[] blob = null;
                        // A file that cannot be read is skipped instead of failing the request.
                        try { blob = File.ReadAllBytes(paths[pi]); } catch { blob = null; }
                        if (blob == null) continue;
                        string picked = ShopTicketSync.FindSaleJsonByTicketOwnFirst(blob, ticket);
                        if (picked.Length == 0) continue;
                        if (ShopTicketSync.SaleOwnTicketMatches(picked, compact)) row = picked;
                        else if (rowLooseScan.Length == 0) rowLooseScan = picked;
                    }
                    // A loose match from the recent list is preferred over one found by the scan.
                    if (row.Length == 0) row = rowLooseRecent.Length > 0 ? rowLooseRecent : rowLooseScan;
                }
            }

            List<string> twins = null;
            // Any failure in SnTwins counts as no twins.
            try { twins = SnTwins(compact, row); } catch { twins = null; }
            // Not-found is returned with status 200 and ok:false, not as an HTTP error.
            if (row.Length == 0 && (twins == null || twins.Count == 0)) return Json(200, "{\"ok\":false,\"error\":\"not_found\"}");
            if (twins != null && twins.Count > 0)
            {
                // With no sale row but some twins, the first twin is returned as the sale.
                if (row.Length == 0) row = twins[0];
                return Json(200, "{\"ok\":true,\"sale\":" + row + ",\"twins\":[" + string.Join(",", twins.ToArray()) + "]}");
            }
            return Json(200, "{\"ok\":true,\"sale\":" + row + "}");
        }

        /// <summary>
        /// Sums the payments for one day from disk, from live and recent sales, and from
        /// WhCobroSumInto. The date comes from the query key d or date, cut to 10 characters. The
        /// result is cached against the date and the change signature.
        /// </summary>
        HttpRes HandleDayCash(HttpReq req)
        {
            string d = QueryVal(req != null ? req.Path : "", "d");
            if (d.Length == 0) d = QueryVal(req != null ? req.Path : "", "date");
            d = (d ?? "").Trim();
            // Any 10 characters are accepted as the date; a shorter value falls back to today's
            // local date.
            if (d.Length >= 10) d = d.Substring(0, 10);
            if (d.Length != 10)
            {
                DateTime now = DateTime.Now;
                d = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            List<string> recent = null;
            int recentN = 0;
            string recentHead = "";
            lock (_liveLock)
            {
                // The lists are copied so that summing runs outside _liveLock, live sales first.
                // Their total count and first entry form part of the cache signature.
                recentN = _recentSalesList.Count + _liveSales.Count;
                if (_recentSalesList.Count > 0) recentHead = _recentSalesList[0];
                else if (_liveSales.Count > 0) recentHead = _liveSales[0];
                recent = new List<string>(_recentSalesList.Count + _liveSales.Count);
                for (int i = 0; i < _liveSales.Count; i++) recent.Add(_liveSales[i]);
                for (int i = 0; i < _recentSalesList.Count; i++) recent.Add(_recentSalesList[i]);
            }

            string salesPath = SalesFile();
            // Ticks 0 and size -1 stand for an absent or unreadable sales file and enter the
            // signature as such.
            long ticks = 0;
            long bytes = -1;
            try
            {
                if (!string.IsNullOrEmpty(salesPath) && File.Exists(salesPath))
                {
                    FileInfo fi = new FileInfo(salesPath);
                    ticks = fi.LastWriteTimeUtc.Ticks;
                    bytes = fi.Length;
                }
            }
            catch { }

            // The cobro signature is part of the cache check, so a change it reflects forces a
            // recount.
            string cobroSig = WhCobroSig();
            lock (_dayCashLock)
            {
                // The cached JSON is reused only when the date, the file's write time and size,
                // the list count and first entry, and the cobro signature all match.
                if (_dayCashJson != null && _dayCashJson.Length > 0 &&
                    _dayCashDate == d &&
                    _dayCashTicks == ticks &&
                    _dayCashBytes == bytes &&
                    _dayCashRecentN == recentN &&
                    _dayCashRecentHead == recentHead &&
                    _dayCashCobroSig == cobroSig)
                    return Json(200, _dayCashJson);
            }

            ShopTicketSync.DayCashSum sum = new ShopTicketSync.DayCashSum();
            // seen is passed to every summing call of this request, both for the file and for the
            // recent lists.
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                // The sales file is summed when it holds at least 2 bytes; otherwise the shop file
                // is used.
                if (!string.IsNullOrEmpty(salesPath) && File.Exists(salesPath) && bytes >= 2L)
                {
                    byte[] full = File.ReadAllBytes(salesPath);
                    ShopTicketSync.SumDayCashFile(full, d, sum, seen);
                }
                else
                {
                    string path = ShopFile();
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        byte[] full = File.ReadAllBytes(path);
                        ShopTicketSync.SumDayCashFile(full, d, sum, seen);
                    }
                }
            }
            catch { }
            if (recent != null)
            {
                for (int i = 0; i < recent.Count; i++)
                {
                    string r = recent[i];
                    if (string.IsNullOrEmpty(r)) continue;
                    string created = ShopTicketSync.JsonStr(r, "created_at");
                    if (created.Length == 0) created = ShopTicketSync.JsonStr(r, "createdAt");
                    // A recent sale counts only if the first 10 characters of created_at, or of
                    // createdAt, equal d; rows without a date are skipped.
                    string rd = created.Length >= 10 ? created.Substring(0, 10) : "";
                    if (rd != d) continue;
                    ShopTicketSync.AddSalePayParts(sum, r, seen);
                }
            }
            // Cobro totals for the single day d are added, and failures are ignored.
            try { WhCobroSumInto(sum, d, d); } catch { }
            string json = ShopTicketSync.DayCashJson(sum, d);
            // The cache is replaced with this result and the signature it was computed under.
            lock (_dayCashLock)
            {
                _dayCashCobroSig = cobroSig;
                _dayCashJson = json;
                _dayCashDate = d;
                _dayCashTicks = ticks;
                _dayCashBytes = bytes;
                _dayCashRecentN = recentN;
                _dayCashRecentHead = recentHead;
            }
            return Json(200, json);
        }

        /// <summary>
        /// retprior=1 hands the request to HandleRetPrior. Otherwise an id or a barcode is
        /// required, and months=1 sets KeepAll. The JSON is cached under a key of id, lowercase
        /// barcode, the months flag and the sold rule.
        /// </summary>
        HttpRes HandleProductSales(HttpReq req)
        {
            if (string.Equals(QueryVal(req != null ? req.Path : "", "retprior"), "1", StringComparison.Ordinal))
                return HandleRetPrior(req);
            string id = QueryVal(req != null ? req.Path : "", "id");
            if (id == null) id = "";
            id = id.Trim();
            // An id of "0" counts as no id, as it does for stock rows.
            if (id == "0") id = "";
            string bc = QueryVal(req != null ? req.Path : "", "barcode");
            if (bc.Length == 0) bc = QueryVal(req != null ? req.Path : "", "b");
            if (bc == null) bc = "";
            bc = bc.Trim();
            if (id.Length == 0 && bc.Length == 0)
                return Json(400, "{\"ok\":false,\"error\":\"id\"}");
            if (id.Length > 0 && bc.Length > 0 && IsDupBarcode(bc)) bc = ""; // dup barcode → match by id
            bool allMonths = string.Equals(QueryVal(req != null ? req.Path : "", "months"), "1", StringComparison.Ordinal);
            string[] rangeTickets = null;
            SoldRule rule = SoldRuleFor(id, bc);
            // For example, id 12, barcode ABC, months=1 and a rule key R give the key
            // "12|abc|m|r:R".
            string key = id + "|" + bc.ToLowerInvariant() + (allMonths ? "|m" : "") + "|r:" + rule.Key();
            List<string> recent = null;
            int recentN = 0;
            string recentHead = "";
            lock (_liveLock)
            {
                recentN = _recentSalesList.Count + _liveSales.Count;
                if (_recentSalesList.Count > 0) recentHead = _recentSalesList[0];
                else if (_liveSales.Count > 0) recentHead = _liveSales[0];
                recent = new List<string>(_recentSalesList.Count + _liveSales.Count);
                for (int i = 0; i < _liveSales.Count; i++) recent.Add(_liveSales[i]);
                for (int i = 0; i < _recentSalesList.Count; i++) recent.Add(_recentSalesList[i]);
            }
            string salesPath = SalesFile();
            long ticks = 0;
            long bytes = -1;
            try
            {
                if (!string.IsNullOrEmpty(salesPath) && File.Exists(salesPath))
                {
                    FileInfo fi = new FileInfo(salesPath);
                    ticks = fi.LastWriteTimeUtc.Ticks;
                    bytes = fi.Length;
                }
            }
            catch { }
            // The cached JSON is reused only when the key and the file and list signature all
            // match.
            lock (_productSalesLock)
            {
                if (_productSalesJson != null && _productSalesJson.Length > 0 &&
                    _productSalesKey == key &&
                    _productSalesTicks == ticks &&
                    _productSalesBytes == bytes &&
                    _productSalesRecentN == recentN &&
                    _productSalesRecentHead == recentHead)
                    return Json(200, _productSalesJson);
            }
            ShopTicketSync.ProductSalesSum sum = new ShopTicketSync.ProductSalesSum();
            sum.KeepAll = allMonths;
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Here the recent sales are summed before the file, the reverse of the day-cash order,
            // and both share seen.
            if (recent != null)
            {
                for (int i = 0; i < recent.Count; i++)
                    ShopTicketSync.AddProductSaleJson(recent[i], id, bc, rangeTickets, rule, sum, seen);
            }
            try
            {
                // Same fallback as the day-cash sum: the sales file when it holds at least 2
                // bytes, otherwise the shop file.
                if (!string.IsNullOrEmpty(salesPath) && File.Exists(salesPath) && bytes >= 2L)
                {
                    byte[] full = File.ReadAllBytes(salesPath);
                    ShopTicketSync.SumProductSalesFile(full, id, bc, rangeTickets, rule, sum, seen);
                }
                else
                {
                    string path = ShopFile();
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        byte[] full = File.ReadAllBytes(path);
                        ShopTicketSync.SumProductSalesFile(full, id, bc, rangeTickets, rule, sum, seen);
                    }
                }
            }
            catch { }
            string json = ShopTicketSync.ProductSalesJson(sum);
            lock (_productSalesLock)
            {
                _productSalesJson = json;
                _productSalesKey = key;
                _productSalesTicks = ticks;
                _productSalesBytes = bytes;
                _productSalesRecentN = recentN;
                _productSalesRecentHead = recentHead;
            }
            return Json(200, json);
        }

        /// <summary>
        /// Returns the first row that SaleMatchesTicket accepts (the loose match), or "" for a null
        /// list, an empty key or no hit.
        /// </summary>
        static string FindSaleInList(List<string> list, string compact)
        {
            if (list == null || string.IsNullOrEmpty(compact)) return "";
            for (int i = 0; i < list.Count; i++)
            {
                string row = list[i];
                if (string.IsNullOrEmpty(row)) continue;
                if (ShopTicketSync.SaleMatchesTicket(row, compact)) return row;
            }
            return "";
        }

        /// <summary>
        /// Like FindSaleInList, but only SaleOwnTicketMatches counts, so the sale's own ticket must
        /// match.
        /// </summary>
        static string FindSaleInListOwn(List<string> list, string compact)
        {
            if (list == null || string.IsNullOrEmpty(compact)) return "";
            for (int i = 0; i < list.Count; i++)
            {
                string row = list[i];
                if (string.IsNullOrEmpty(row)) continue;
                if (ShopTicketSync.SaleOwnTicketMatches(row, compact)) return row;
            }
            return "";
        }

        // yyyy-MM-dd (ignora basura)
        static string YmdQuery(string s)
        {
            if (s == null) return "";
            s = s.Trim();
            if (s.Length >= 10) s = s.Substring(0, 10);
            // Only the dashes at index 4 and 7 are checked after cutting to 10 characters; digits
            // are not verified.
            if (s.Length == 10 && s[4] == '-' && s[7] == '-') return s;
            return "";
        }

        /// <summary>
        /// Returns bytes that contain a sales array, or null. The sales file is preferred. The shop
        /// file is read from its tail, 8 MiB first and then 24 MiB if no array was found; a split
        /// shop file over 2,000,000 bytes holds no sales and is not read.
        /// </summary>
        byte[] ReadSalesModuleBytes()
        {
            string path = SalesFile();
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    // The whole sales file is read, and it is returned only if FindSalesArrayOpen
                    // finds a sales array in it.
                    byte[] bytes = File.ReadAllBytes(path);
                    if (bytes != null && ShopTicketSync.FindSalesArrayOpen(bytes) >= 0) return bytes;
                }
                catch { }
            }
            string shop = ShopFile();
            if (string.IsNullOrEmpty(shop) || !File.Exists(shop)) return null;
            try
            {
                FileInfo fi = new FileInfo(shop);
                // Any error reading the shop file's info also returns null.
                if (fi.Length > 2000000L && ShopSplitMarked() && !ShopStillBundledPeek()) return null;
            }
            catch { return null; }
            byte[] tail = null;
            try { tail = ReadFileTail(shop, 8 * 1024 * 1024); } catch { tail = null; }
            // An unreadable 8 MiB tail, or one without a sales array, leads to a second read of 24
            // MiB.
            if (tail == null || ShopTicketSync.FindSalesArrayOpen(tail) < 0)
            {
                try { tail = ReadFileTail(shop, 24 * 1024 * 1024); } catch { tail = null; }
            }
            // Only the tail bytes are returned, so positions in them count from the start of the
            // tail, not of the file.
            if (tail != null && ShopTicketSync.FindSalesArrayOpen(tail) >= 0) return tail;
            return null;
        }
    }
}
