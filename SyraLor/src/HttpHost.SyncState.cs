/*
 * Checks the barcodes and short codes of product rows arriving in a sync batch, reports clashing
 * codes, and persists the live-note sequence state. GuardIncomingBarcodes compares each row with
 * the shared product index, read under _prodIdxLock, and with codes claimed earlier in the same
 * batch. It then rewrites, remaps or drops rows and returns conflict JSON. HandleCodeCheck answers
 * the same clash question for one lookup over HTTP, and the Locked helpers touch the index without
 * taking the lock, so their callers must hold it. LoadSyncState restores the epoch and seq, a
 * five-second timer keeps the file current, StopSyncState writes the clean marker, and
 * LiveResyncFieldsLocked tells polling clients whether they must resync.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Edits products in place. Deleted rows go through GuardDeletedRowBarcode, and rows with a
        /// clashing barcode are removed (idx-- keeps the loop on the following row). Rows landing
        /// on an existing holder take its id, uid and stored barcode spelling, and each id move is
        /// logged to remapSb as {uid,from,to,barcode:true}. The batch dictionaries let earlier rows
        /// win: batchBc maps each claimed code to its effective id, or -1 when none is known.
        /// Returns "" for a null, empty or all gap-fill batch, else the joined conflict fragments;
        /// rewrote turns true on any replace, drop or appended dupBarcode row.
        /// </summary>
        private string GuardIncomingBarcodes(List<string> products, out bool rewrote, StringBuilder remapSb) { rewrote = false; if (products == null || products.Count == 0) { return ""; } StringBuilder conflicts = new StringBuilder(); bool any = false; for (int i = 0; i < products.Count; i++) { string pr = products[i]; if (string.IsNullOrEmpty(pr)) { continue; } if (ShopTicketSync.IsGapFill(pr)) { continue; } any = true; break; } if (!any) { return ""; } if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } } Dictionary<string, int> batchBc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); Dictionary<string, string> batchUidFor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Dictionary<string, string> batchForm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Dictionary<string, bool> markDup = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase); Dictionary<string, bool> shortUsed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase); Dictionary<string, int> batchShort = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); for (int idx = 0; idx < products.Count; idx++) { string pr = products[idx]; if (string.IsNullOrEmpty(pr)) { continue; } if (ShopTicketSync.IsGapFill(pr)) { continue; } if (ProdLiteIsDeleted(pr)) { string fixedDel = GuardDeletedRowBarcode(pr); if (!string.Equals(fixedDel, pr, StringComparison.Ordinal)) { products[idx] = fixedDel; rewrote = true; } continue; } string uid = ShopTicketSync.JsonStr(pr, "uid").Trim(); string idStr = ShopTicketSync.JsonBare(pr, "id"); if (idStr.Length == 0) { idStr = ShopTicketSync.JsonStr(pr, "id"); } int pid; if (!int.TryParse((idStr ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) { pid = 0; } string barRaw = ShopTicketSync.JsonStr(pr, "barcode"); string bar = (barRaw ?? "").Trim(); bool hadShort = JsonHasField(pr, "shortCode"); string scRaw = hadShort ? ShopTicketSync.JsonStr(pr, "shortCode") : ""; string sc = (scRaw ?? "").Trim(); string work = pr; bool actualDup = false; bool markedDup = JsonFlagTrue(pr, "dupBarcode"); bool newRowAtTaken = false; ProdLite idMatch = null, barMatch = null, scMatch = null; bool barHolderNew = false, scHolderNew = false; lock (_prodIdxLock) { if (pid > 0 && _prodById != null && _prodById.TryGetValue(pid.ToString(CultureInfo.InvariantCulture), out ProdLite _pm) && _pm != null && (uid.Length == 0 || (_pm.Uid ?? "").Length == 0 || string.Equals(_pm.Uid, uid, StringComparison.Ordinal))) { idMatch = _pm; } if (idMatch == null && uid.Length > 0) { int rm = ProdIdRemapped(uid); if (rm > 0 && _prodById != null && _prodById.TryGetValue(rm.ToString(CultureInfo.InvariantCulture), out ProdLite _rm) && _rm != null) { idMatch = _rm; } } if (bar.Length > 0) { barMatch = CodeHolderLocked(bar, out barHolderNew); } if (sc.Length > 0) { scMatch = CodeHolderLocked(sc, out scHolderNew); } } ProdLite barTarget = idMatch; int batchOwner = 0; bool inBatch = bar.Length > 0 && batchBc.TryGetValue(bar, out batchOwner); string desiredBar = bar; if (inBatch && batchForm.ContainsKey(bar)) { desiredBar = batchForm[bar]; } if (bar.Length > 0) { List<ProdLite> barGroup = null; bool groupHasIdMatch = false; if (barMatch != null && barHolderNew) { bool grpLk = false; try { Monitor.Enter(_prodIdxLock, ref grpLk); barGroup = BcGroupLocked(bar); groupHasIdMatch = (idMatch != null && (ReferenceEquals(idMatch, barMatch) || (barGroup != null && barGroup.Contains(idMatch)))); } finally { if (grpLk) { Monitor.Exit(_prodIdxLock); } } } if (barMatch != null && barHolderNew != false && markedDup != false && !groupHasIdMatch && CodeIsOtherCodeOf(barMatch, bar)) { AppendCodeConflict(conflicts, uid, pid, "barcode", bar, barMatch, true, true, false); actualDup = true; } else if (barMatch != null && barHolderNew != false && groupHasIdMatch != false) { barTarget = idMatch; if (!string.Equals(barRaw, idMatch.Barcode ?? "", StringComparison.Ordinal)) { if ((idMatch.Barcode ?? "").Trim().Length > 0 && !RowSwapsToOwnCode(work, idMatch, bar)) { work = CodeKeepScanCode(work, idMatch, barRaw); work = PutJsonString(work, "barcode", idMatch.Barcode); } } } else if (barMatch != null && barHolderNew != false && markedDup != false) { barTarget = idMatch; markDup[bar] = true; if (!string.Equals(barRaw, barMatch.Barcode ?? "", StringComparison.Ordinal)) { if ((barMatch.Barcode ?? "").Trim().Length > 0) { work = PutJsonString(work, "barcode", barMatch.Barcode); } } } else if (barMatch != null && barHolderNew != false) { if (idMatch != null) { AppendCodeConflict(conflicts, uid, pid, "barcode", bar, barMatch, true, true, false); actualDup = true; } else if (barGroup != null) { AppendCodeConflict(conflicts, uid, pid, "barcode", bar, barMatch, true, true, true); actualDup = true; } else { barTarget = barMatch; bool newOff = pid != barMatch.Id && (uid.Length <= 0 || !string.Equals((barMatch.Uid ?? "").Trim(), uid, StringComparison.Ordinal)); if (newOff) { newRowAtTaken = true; } string holderUid = (barMatch.Uid ?? "").Trim(); if (holderUid.Length > 0 && uid.Length > 0 && !string.Equals(holderUid, uid, StringComparison.Ordinal)) { work = PutJsonString(work, "uid", holderUid); } if (barMatch.Id > 0 && barMatch.Id != pid) { work = SetJsonId(work, barMatch.Id); if (uid.Length > 0) { if (remapSb.Length > 0) { remapSb.Append(','); } remapSb.Append("{\"uid\":").Append(JsonQuoteStr(uid)).Append(",\"from\":").Append(pid.ToString(CultureInfo.InvariantCulture)).Append(",\"to\":").Append(barMatch.Id.ToString(CultureInfo.InvariantCulture)).Append(",\"barcode\":true}"); } } if (!string.Equals(barRaw, barMatch.Barcode ?? "", StringComparison.Ordinal)) { if ((barMatch.Barcode ?? "").Trim().Length > 0) { work = CodeKeepScanCode(work, barMatch, barRaw); work = PutJsonString(work, "barcode", barMatch.Barcode); } } } } else if (barMatch != null) { if (!ReferenceEquals(barMatch, idMatch)) { AppendCodeConflict(conflicts, uid, pid, "barcode", bar, barMatch, false, true, false); actualDup = true; } } else if (inBatch && !markedDup) { if (batchOwner > 0 && idMatch != null && idMatch.Id != batchOwner) { AppendCodeConflict(conflicts, uid, pid, "barcode", bar, null, true, true, false); actualDup = true; } else if (batchOwner > 0 && batchOwner != pid) { work = SetJsonId(work, batchOwner); string baseU = batchUidFor.ContainsKey(bar) ? batchUidFor[bar] : ""; if (baseU.Length > 0 && uid.Length > 0 && !string.Equals(baseU, uid, StringComparison.Ordinal)) { work = PutJsonString(work, "uid", baseU); } if (uid.Length > 0) { if (remapSb.Length > 0) { remapSb.Append(','); } remapSb.Append("{\"uid\":").Append(JsonQuoteStr(uid)).Append(",\"from\":").Append(pid.ToString(CultureInfo.InvariantCulture)).Append(",\"to\":").Append(batchOwner.ToString(CultureInfo.InvariantCulture)).Append(",\"barcode\":true}"); } } } if (!actualDup && !string.Equals(barRaw, desiredBar, StringComparison.Ordinal)) { if (barMatch == null || !(barHolderNew != false)) { work = PutJsonString(work, "barcode", desiredBar); } } } if (!actualDup && bar.Length > 0) { if (BatchCodeTaken(batchShort, bar, barTarget != null ? barTarget.Id : pid)) { AppendCodeConflict(conflicts, uid, pid, "barcode", bar, null, true, true, false); actualDup = true; } } if (actualDup) { products.RemoveAt(idx); idx--; rewrote = true; try { BootLog.Mark("barcode unique: dropped row id " + pid + " barcode " + bar); } catch { } continue; } int effId = barTarget != null ? barTarget.Id : pid; if (effId <= 0) { effId = 0; } string code = bar.Length > 0 ? bar : (barTarget != null ? (barTarget.Barcode ?? "").Trim() : ""); if (hadShort && sc.Length > 0) { bool scClash = false; ProdLite scOwner = null; bool scOwnerNew = false; if (SameCode(sc, code)) { work = PutJsonString(work, "shortCode", ""); sc = ""; } else if (scMatch != null && scHolderNew != false && !ReferenceEquals(scMatch, barTarget)) { scClash = true; scOwner = scMatch; scOwnerNew = scHolderNew; } else if (batchBc.TryGetValue(sc, out int scEarly) && !shortUsed.ContainsKey(sc)) { if (scEarly <= 0 || scEarly != effId) { scClash = true; } } if (scClash) { string raw2 = barTarget != null ? (barTarget.ShortCode ?? "").Trim() : ""; string cleaned = raw2; if (cleaned.Length > 0) { ProdLite rowHolder2; bool rowNew2; lock (_prodIdxLock) { rowHolder2 = CodeHolderLocked(cleaned, out rowNew2); } if (rowHolder2 != null) { if (rowNew2 != false && !ReferenceEquals(rowHolder2, barTarget)) { cleaned = ""; } } } work = PutJsonString(work, "shortCode", cleaned); AppendCodeConflict(conflicts, uid, pid, "shortCode", sc, scOwner, scOwnerNew != false, false, false); try { BootLog.Mark("barcode unique: shortCode " + sc + " of id " + pid + " held by another product"); } catch { } sc = cleaned; } } work = GuardRowCodes(work, barTarget, code, effId, batchBc, shortUsed, batchShort, conflicts, uid, pid); if (bar.Length > 0 && !batchBc.ContainsKey(bar)) { batchBc[bar] = effId > 0 ? effId : -1; batchUidFor[bar] = (barTarget != null && (barTarget.Uid ?? "").Length > 0) ? barTarget.Uid : uid; batchForm[bar] = (barTarget != null && (barTarget.Barcode ?? "").Trim().Length > 0) ? barTarget.Barcode.Trim() : bar; } if (sc.Length > 0 && !batchBc.ContainsKey(sc)) { batchBc[sc] = effId > 0 ? effId : -1; shortUsed[sc] = true; } if (newRowAtTaken) { string kept = KeepTickedFieldsOnExisting(work); if (!string.Equals(kept, work, StringComparison.Ordinal)) { work = kept; try { BootLog.Mark("barcode unique: new row " + pid + " barcode " + bar + " onto id " + effId + " ticked fields only"); } catch { } } } if (work.IndexOf("\"ovFields\"", StringComparison.Ordinal) >= 0) { work = DropJsonObjectKey(work, "ovFields"); } if (!ReferenceEquals(work, pr) && work != pr) { products[idx] = work; rewrote = true; } } if (markDup.Count > 0) { AppendDupMarkRows(products, markDup); } if (markDup.Count > 0) { rewrote = true; } return conflicts.ToString(); }

        /// <summary>
        /// For each code in markDup, takes every product in its barcode group, or else the single
        /// holder when the holder flag is set. It appends one minimal row {id, uid if any, barcode,
        /// dupBarcode:true, updatedAt} per holder that has a positive id and is not yet marked.
        /// Holders are copied under the lock and the JSON is built after it is released. All rows
        /// share one UTC timestamp with milliseconds.
        /// </summary>
        private void AppendDupMarkRows(List<string> products, Dictionary<string, bool> markDup) { string ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"); foreach (string mbc in markDup.Keys) { List<ProdLite> holders = new List<ProdLite>(); lock (_prodIdxLock) { List<ProdLite> grp = BcGroupLocked(mbc); if (grp != null) { holders.AddRange(grp); } else { ProdLite one = CodeHolderLocked(mbc, out bool rn); if (one != null) { if (rn != false) { holders.Add(one); } } } } for (int hi = 0; hi < holders.Count; hi++) { ProdLite h = holders[hi]; if (h == null || h.DupBarcode || h.Id <= 0) { continue; } StringBuilder sb = new StringBuilder(); sb.Append("{\"id\":").Append(h.Id.ToString(CultureInfo.InvariantCulture)); if ((h.Uid ?? "").Length > 0) { sb.Append(",\"uid\":").Append(JsonQuoteStr(h.Uid)); } sb.Append(",\"barcode\":").Append(JsonQuoteStr(h.Barcode ?? "")); sb.Append(",\"dupBarcode\":true,\"updatedAt\":").Append(JsonQuoteStr(ts)).Append('}'); products.Add(sb.ToString()); } } }

        /// <summary>
        /// Clears the barcode of a deleted row when the index gives that code to a different
        /// product, so the deletion leaves the other product's code alone. For example, row id 5
        /// with barcode X, where X is held by id 9 with another uid, comes back with barcode "".
        /// The row is returned unchanged when the barcode is empty, when it has neither a positive
        /// id nor a uid, when no holder exists, or when the holder matches by id or uid.
        /// </summary>
        private string GuardDeletedRowBarcode(string row) { string bar = ShopTicketSync.JsonStr(row, "barcode").Trim(); if (bar.Length == 0) { return row; } string uid = ShopTicketSync.JsonStr(row, "uid").Trim(); string idStr = ShopTicketSync.JsonBare(row, "id"); if (idStr.Length == 0) { idStr = ShopTicketSync.JsonStr(row, "id"); } int pid; if (!int.TryParse((idStr ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) { pid = 0; } if (pid <= 0 && uid.Length == 0) { return row; } ProdLite holder; bool holderNew; ProdLite byId = null; lock (_prodIdxLock) { holder = CodeHolderLocked(bar, out holderNew); if (pid > 0 && _prodById != null) { _prodById.TryGetValue(pid.ToString(CultureInfo.InvariantCulture), out byId); } } if (holder == null) { return row; } if (holder.Id == pid) { return row; } if (uid.Length > 0) { if (string.Equals(holder.Uid ?? "", uid, StringComparison.Ordinal)) { return row; } } try { BootLog.Mark("barcode unique: delete of id " + pid + " does not touch barcode " + bar + " (product " + holder.Id + ")"); } catch { } return PutJsonString(row, "barcode", ""); }

        /// <summary>
        /// Has three outcomes callers must tell apart. It returns "" when there is nothing to store
        /// (empty, or the same code as the own barcode per SameCode). It returns null, with owner
        /// set, when another product holds the code with its holder flag set. Otherwise it returns
        /// the trimmed short code.
        /// </summary>
        private string AllowedShortCode(string sc, string ownBarcode, ProdLite self, out ProdLite owner) { owner = null; sc = (sc ?? "").Trim(); if (sc.Length == 0) { return ""; } if (SameCode(sc, ownBarcode)) { return ""; } ProdLite cur; bool curNew; lock (_prodIdxLock) { cur = CodeHolderLocked(sc, out curNew); } if (cur != null) { if (curNew != false && !ReferenceEquals(cur, self)) { owner = cur; return null; } } return sc; }

        /// <summary>
        /// Reads barcode, shortCode, id and uid from the query string. If the index cannot be
        /// built, it still answers with status 200 but {ok:false,error:"index"}. An id of "0" is
        /// ignored, and the id match counts only when the uids agree or one is empty. A barcode
        /// clash is reported for any holder other than that match. A shortCode clash needs the
        /// holder flag, and it is skipped when the code equals the barcode. CodeCheckCodesPart
        /// receives the running count n so it can place commas.
        /// </summary>
        private HttpRes HandleCodeCheck(HttpReq req) { string pq = req != null ? req.Path : ""; string bar = (QueryVal(pq, "barcode") ?? "").Trim(); string sc = (QueryVal(pq, "shortCode") ?? "").Trim(); string idQ = (QueryVal(pq, "id") ?? "").Trim(); string uidQ = (QueryVal(pq, "uid") ?? "").Trim(); if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } } if (!_prodIdxReady) { return Json(200, "{\"ok\":false,\"error\":\"index\"}"); } ProdLite idMatch = null, barMatch = null, scMatch = null; bool barNew = false, scNew = false; lock (_prodIdxLock) { if (idQ.Length > 0 && idQ != "0" && _prodById != null && _prodById.TryGetValue(idQ, out ProdLite _idm)) { if (_idm != null && (uidQ.Length == 0 || (_idm.Uid ?? "").Length == 0 || string.Equals(_idm.Uid, uidQ, StringComparison.Ordinal))) { idMatch = _idm; } } if (bar.Length > 0) { barMatch = CodeHolderLocked(bar, out barNew); } if (sc.Length > 0 && !SameCode(sc, bar)) { scMatch = CodeHolderLocked(sc, out scNew); } } StringBuilder sb = new StringBuilder(); sb.Append("{\"ok\":true,\"clash\":["); int n = 0; if (barMatch != null && !ReferenceEquals(barMatch, idMatch)) { sb.Append("{\"field\":\"barcode\",\"code\":").Append(JsonQuoteStr(bar)).Append(",\"as\":").Append(JsonQuoteStr(CodeAsTag(barMatch, bar, barNew))).Append(",\"product\":").Append(ProdLiteObjectJson(barMatch)).Append('}'); n++; } if (scMatch != null) { if (scNew != false && !ReferenceEquals(scMatch, idMatch)) { if (n > 0) { sb.Append(','); } sb.Append("{\"field\":\"shortCode\",\"code\":").Append(JsonQuoteStr(sc)).Append(",\"as\":").Append(JsonQuoteStr(CodeAsTag(scMatch, sc, scNew))).Append(",\"product\":").Append(ProdLiteObjectJson(scMatch)).Append('}'); n++; } } n = CodeCheckCodesPart(sb, pq, idMatch, n); sb.Append("]}"); return Json(200, sb.ToString()); }
        /// <summary>
        /// Adds one comma-separated object to the shared _stkScConflicts buffer, with owner id,
        /// name and barcode only when an owner is known. StocktakeScConflictJson later drains the
        /// buffer.
        /// </summary>
        private void NoteStocktakeScConflict(string barcode, string sc, ProdLite owner) { if (_stkScConflicts == null) { _stkScConflicts = new StringBuilder(); } if (_stkScConflicts.Length > 0) { _stkScConflicts.Append(','); } _stkScConflicts.Append("{\"barcode\":").Append(JsonQuoteStr(barcode ?? "")).Append(",\"code\":").Append(JsonQuoteStr(sc ?? "")); if (owner != null) { _stkScConflicts.Append(",\"ownerId\":").Append(owner.Id.ToString(CultureInfo.InvariantCulture)).Append(",\"ownerName\":").Append(JsonQuoteStr(owner.Name ?? "")).Append(",\"ownerBarcode\":").Append(JsonQuoteStr(owner.Barcode ?? "")); } _stkScConflicts.Append('}'); try { BootLog.Mark("barcode unique: stocktake shortCode " + sc + " of " + barcode + " held by another product"); } catch { } }
        /// <summary>
        /// Swaps the buffer out and nulls it, so each conflict is reported once. The result starts
        /// with a comma so it can be spliced into an enclosing JSON object; it is "" when nothing
        /// was noted.
        /// </summary>
        private static string StocktakeScConflictJson() { StringBuilder b = _stkScConflicts; _stkScConflicts = null; if (b == null || b.Length == 0) { return ""; } return ",\"shortCodeConflicts\":[" + b.ToString() + "]"; }
        /// <summary>
        /// Linear scan of _prodList for live products whose short code equals code while their
        /// barcode does not. Duplicates are removed by positive id only, so every row with id 0 or
        /// less is kept.
        /// </summary>
        private List<ProdLite> ShortSharersLocked(string code) { List<ProdLite> outList = new List<ProdLite>(); code = (code ?? "").Trim(); if (code.Length == 0 || _prodList == null) { return outList; } Dictionary<int, bool> seen = new Dictionary<int, bool>(); for (int i = 0; i < _prodList.Count; i++) { ProdLite r = _prodList[i]; if (r == null || r.Gone) { continue; } if (!SameCode(r.ShortCode, code)) { continue; } if (SameCode(r.Barcode, code)) { continue; } if (r.Id > 0) { if (seen.ContainsKey(r.Id)) { continue; } seen[r.Id] = true; } outList.Add(r); } return outList; }
        /// <summary>
        /// Removes key from _prodByBc only when it currently maps to this exact object. The key is
        /// then remembered in _scOrphans so ResolveShortOrphansLocked can give it to another
        /// product that shares the short code.
        /// </summary>
        private void UnmapShortKeyLocked(string key, ProdLite cur) { if (_prodByBc == null || string.IsNullOrEmpty(key) || cur == null) { return; } string k = key.Trim(); if (k.Length == 0) { return; } ProdLite held; if (!_prodByBc.TryGetValue(k, out held) || !ReferenceEquals(held, cur)) { return; } _prodByBc.Remove(k); if (_scOrphans == null) { _scOrphans = new HashSet<string>(StringComparer.OrdinalIgnoreCase); } _scOrphans.Add(k); }
        /// <summary>
        /// Takes the orphan set and clears the field before working. In list order, each orphan key
        /// goes to the first live product whose short code is that key and differs from its
        /// barcode, and only if the key is still unmapped. The scan stops once every orphan is
        /// handled. Orphans without such a product, or all of them when the maps are null, are
        /// simply dropped.
        /// </summary>
        private void ResolveShortOrphansLocked() { HashSet<string> orphans = _scOrphans; if (orphans == null || orphans.Count == 0) { return; } _scOrphans = null; if (_prodByBc == null || _prodList == null) { return; } for (int i = 0; i < _prodList.Count && orphans.Count > 0; i++) { ProdLite r = _prodList[i]; if (r == null || r.Gone) { continue; } string key = (r.ShortCode ?? "").Trim(); if (key.Length == 0 || !orphans.Contains(key)) { continue; } if (SameCode(r.Barcode, key)) { continue; } if (!_prodByBc.ContainsKey(key)) { _prodByBc[key] = r; } orphans.Remove(key); } }
        /// <summary>
        /// Returns a fragment only when code is p's short code rather than its barcode and the
        /// index is ready. The fragment always carries shortHit and shortCodeAsked. The sharer list
        /// is added only with two or more sharers: if short code 12 belongs to ids 4 and 7, both
        /// products appear in shortMatches.
        /// </summary>
        private string ShortMatchesJson(ProdLite p, string code) { code = (code ?? "").Trim(); if (p == null || code.Length == 0) { return ""; } if (SameCode(p.Barcode, code)) { return ""; } if (!SameCode(p.ShortCode, code)) { return ""; } if (!_prodIdxReady) { return ""; } List<ProdLite> sharers; lock (_prodIdxLock) { sharers = ShortSharersLocked(code); } StringBuilder sb = new StringBuilder(); sb.Append(",\"shortHit\":true,\"shortCodeAsked\":").Append(JsonQuoteStr(code)); if (sharers.Count < 2) { return sb.ToString(); } sb.Append(",\"shortShared\":true,\"shortMatches\":["); for (int i = 0; i < sharers.Count; i++) { if (i > 0) { sb.Append(','); } sb.Append(ProdLiteObjectJson(sharers[i])); } sb.Append(']'); return sb.ToString(); }
        /// <summary>
        /// The file holds {epoch, seq, clean}. WriteSyncState writes it and LoadSyncState reads it
        /// at start.
        /// </summary>
        private string SyncStateFile() { return Path.Combine(_dataDir, "sync-state.json"); }
        /// <summary>
        /// Restores the epoch and sequence, publishes them under _liveLock, immediately writes
        /// clean:false, and starts the flush timer. Because clean:false is on disk from the start,
        /// a crash before StopSyncState is detected as an unclean stop on the next run.
        /// </summary>
        private void LoadSyncState() {
            // These defaults stand when the file is missing, unreadable or malformed.
            string epoch = "";
            long seq = 0;
            bool clean = false;
            try {
                string f = SyncStateFile();
                if (File.Exists(f)) {
                    string raw = File.ReadAllText(f, Encoding.UTF8);
                    epoch = PrinterBridge.JsonStr(raw, "epoch");
                    // A missing or non-numeric seq makes TryParse leave 0.
                    long.TryParse(ShopTicketSync.JsonBare(raw, "seq"), NumberStyles.Integer, CultureInfo.InvariantCulture, out seq);
                    string cl = ShopTicketSync.JsonBare(raw, "clean");
                    // Both true and 1 count as a clean stop; anything else, including absence, is
                    // unclean.
                    clean = (cl == "true" || cl == "1");
                }
            } catch { epoch = ""; seq = 0; clean = false; }
            if (epoch.Length == 0) {
                // No persisted state (fresh install or deleted) — mint a new epoch; clients will see a
                // mismatch and adopt our seq space on their next poll.
                epoch = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                seq = 0;
            } else if (!clean) {
                // The last process did not reach a clean stop: the epoch is kept, but the persisted seq
                // is only a lower bound, so jump forward by a margin far larger than any burst the
                // process could have stamped after its last flush.
                seq += 10000000L;
            }
            // A negative seq read from the file, or one wrapped by the unclean-stop jump near
            // long.MaxValue, restarts at 0.
            if (seq < 0) {
                seq = 0;
            }
            // Example: after an unclean stop with persisted seq 1200, the seq becomes 10001200.
            // _liveNoteSeq is only ever raised here, never lowered, so notes already stamped in
            // this process keep increasing numbers.
            lock (_liveLock) {
                _liveEpoch = epoch;
                if (_liveNoteSeq < seq) {
                    _liveNoteSeq = seq;
                }
                // Records the sequence this run started from.
                _liveNoteFloor = _liveNoteSeq;
            }
            // Persists the possibly bumped seq right away, marked unclean.
            WriteSyncState(false);
            try {
                // Fires first after 5 s and then every 5 s. It writes only when the seq moved
                // since the last successful write. Exceptions are swallowed so one failed tick
                // does not stop later ones.
                _syncStateTimer = new System.Threading.Timer(delegate(object _) {
                    try {
                        long cur;
                        lock (_liveLock) {
                            cur = _liveNoteSeq;
                        }
                        // _syncStateWroteSeq is read with Interlocked because it is a 64-bit value
                        // written from other threads.
                        if (cur != Interlocked.Read(ref _syncStateWroteSeq)) {
                            WriteSyncState(false);
                        }
                    } catch { }
                }, null, 5000, 5000);
            } catch { }
        }
        /// <summary>
        /// Snapshots epoch and seq under _liveLock, and writes nothing until an epoch exists. The
        /// JSON goes to a .tmp file first, then replaces or is moved onto the real file, so a
        /// reader never sees half a file. _syncStateFileLock keeps timer and stop writes from
        /// overlapping. _syncStateWroteSeq advances only after a successful write, so a failed
        /// write is retried on the next tick.
        /// </summary>
        private void WriteSyncState(bool clean) { string epoch; long seq; lock (_liveLock) { epoch = _liveEpoch ?? ""; seq = _liveNoteSeq; } if (epoch.Length == 0) { return; } string json = "{\"epoch\":" + JsonQuote(epoch) + ",\"seq\":" + seq.ToString(CultureInfo.InvariantCulture) + ",\"clean\":" + (clean ? "true" : "false") + "}"; lock (_syncStateFileLock) { try { string f = SyncStateFile(); string tmp = f + ".tmp"; File.WriteAllText(tmp, json, new UTF8Encoding(false)); if (File.Exists(f)) { File.Replace(tmp, f, null); } else { File.Move(tmp, f); } Interlocked.Exchange(ref _syncStateWroteSeq, seq); } catch { } } }
        /// <summary>
        /// Stops the timer, then writes clean:true; that marker lets the next LoadSyncState keep
        /// the seq without the forward jump.
        /// </summary>
        private void StopSyncState() { try { if (_syncStateTimer != null) { _syncStateTimer.Dispose(); } } catch { } _syncStateTimer = null; WriteSyncState(true); }
        /// <summary>
        /// The seq of the oldest note still held. With no notes it is the next seq to be issued:
        /// for example, 51 when _liveNoteSeq is 50.
        /// </summary>
        private long LiveNoteFirstAvailLocked() { if (_liveNotes.Count > 0 && _liveNotes[0] != null) { return _liveNotes[0].Seq; } return _liveNoteSeq + 1L; }
        /// <summary>
        /// A client must resync when its epoch differs, its since is negative, or its since is
        /// ahead of our seq (for example, from another epoch's numbering). It must also resync when
        /// notes after since were already dropped. With the oldest held note at 120, since 118
        /// needs 119, which is gone, so it is behind; since 119 needs 120, which is still held, so
        /// it is not.
        /// </summary>
        private bool LiveClientBehindLocked(string epochQuery, long since) { if (!string.Equals(epochQuery ?? "", _liveEpoch ?? "", StringComparison.Ordinal)) { return true; } if (since < 0L) { return true; } if (since > _liveNoteSeq) { return true; } return since < (LiveNoteFirstAvailLocked() - 1L); }
        /// <summary>
        /// Builds the poll-response fragment with liveOldest, resync and digest:1. The caller must
        /// hold _liveLock, because the helpers it calls read the note list and seq unguarded.
        /// </summary>
        private string LiveResyncFieldsLocked(string epochQuery, long since) { bool behind = LiveClientBehindLocked(epochQuery, since); StringBuilder sb = new StringBuilder(); sb.Append(",\"liveOldest\":").Append(LiveNoteFirstAvailLocked().ToString(CultureInfo.InvariantCulture)); sb.Append(",\"resync\":").Append(behind ? "true" : "false"); sb.Append(",\"digest\":1"); return sb.ToString(); }

        /// <summary>
        /// FNV-1a step over UTF-16 chars: each char is XORed into the hash, which is then
        /// multiplied by the 32-bit FNV prime. A closing 31 is mixed in so that ("ab","c") and
        /// ("a","bc") hash differently. A null string hashes the same as "". The caller supplies
        /// and threads the running hash.
        /// </summary>
        private static uint DgStr(uint h, string s) { if (s != null) { for (int i = 0; i < s.Length; i++) { h ^= (uint)s[i]; h *= 16777619u; } } h ^= 31u; h *= 16777619u; return h; }
        /// <summary>
        /// NaN and infinities hash as 0. Other numbers are hashed through their NumInv text, so the
        /// digest depends on that formatting.
        /// </summary>
        private static uint DgNum(uint h, double v) { if (double.IsNaN(v) || double.IsInfinity(v)) { v = 0; } return DgStr(h, NumInv(v)); }
    }
}
