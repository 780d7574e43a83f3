/*
 * Merges one duplicate product into another and then publishes the result to the live store, to
 * listeners and to peers. HandleProductMerge validates both products against the product index,
 * builds an upsert row for the keeper and a soft-delete row for the loser, and patches the
 * in-memory products. It then adopts those rows into live state, persists them, and rewrites held
 * stocktake rows that point at the loser. A per-uid record in memory, backed by an append-only
 * merge log, turns a repeated request into a reply describing the earlier merge. Separate helpers
 * decide whether the caller may merge (a permission, or the handheld switch for handheld devices)
 * and list recent merge-log entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Merge two duplicate products: stock and codes fold onto the keeper, the loser is soft-deleted.
        // The client's uid dedups a retried POST (a replay would otherwise add the stock twice); the merge log keeps that across restarts.
        private HttpRes HandleProductMerge(HttpReq req, string user, string device, string kind) {
            // Ids, optional barcodes and the uid all come from the same JSON body; a missing
            // barcode becomes "" and then skips its staleness check below.
            string body = BodyText(req != null ? req.Body : null);
            int intoId = ProdMergeIdOf(body, "into"), fromId = ProdMergeIdOf(body, "from");
            string intoBarcode = (ShopTicketSync.JsonStr(body, "intoBarcode") ?? "").Trim();
            string fromBarcode = (ShopTicketSync.JsonStr(body, "fromBarcode") ?? "").Trim();
            string uid = ProdMergeUidOf(body);
            // Cheap id checks come before any file or index work, so a malformed request never
            // loads anything.
            if (intoId <= 0 || fromId <= 0 || intoId == fromId) return Json(400, "{\"ok\":false,\"error\":\"ids\"}");
            if (!File.Exists(ShopFile())) return Json(404, "{\"ok\":false,\"error\":\"no_shop\"}");
            // A failure loading live tickets is swallowed; only a product index that still isn't
            // ready stops the merge, with a 503.
            try { EnsureLiveTicketsLoaded(); } catch { }
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
            // These values are filled inside the index lock and read after it is released, so
            // publishing, persisting and the response need no index lock.
            string err = null, rowJson = "", deadRow = "", takeLiveStock = "", logLine = "", afterJson = "", fromUidOut = "", fromBcOut = "", takeSc = "";
            string[] takeCodes = null; var skipped = new List<string>();
            ProdLite fromLiteOut = null; string fromRawOut = "";
            // Locks nest in the order merge lock, then index lock, with the live lock taken only
            // after the index lock is released; one merge runs at a time.
            lock (_prodMergeLock) {
                // The uid is checked under the merge lock, so two concurrent retries with the same
                // uid cannot both pass: the second one sees the record left by the first.
                if (uid.Length > 0) { string prev2 = ProdMergeDoneLocked(uid); if (prev2 != null) return Json(200, ProdMergeDupReply(uid, prev2)); }
                // One UTC timestamp is shared by the keeper row, the dead row, the live stock
                // entry and the log line, so they all agree.
                string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                lock (_prodIdxLock) {
                    ProdLite intoP = null, fromP = null;
                    if (_prodById != null) { _prodById.TryGetValue(intoId.ToString(CultureInfo.InvariantCulture), out intoP); _prodById.TryGetValue(fromId.ToString(CultureInfo.InvariantCulture), out fromP); }
                    // The Id check rejects an index entry whose key maps to a different product,
                    // and the barcode checks reject a merge when either product's barcode changed
                    // since the client read it.
                    if (intoP == null || intoP.Gone || intoP.Id != intoId) err = "into";
                    else if (fromP == null || fromP.Gone || fromP.Id != fromId) err = "from_gone";
                    else if (ReferenceEquals(intoP, fromP)) err = "ids";
                    else if (intoBarcode.Length > 0 && !SameCode(intoP.Barcode, intoBarcode)) err = "into_changed";
                    else if (fromBarcode.Length > 0 && !SameCode(fromP.Barcode, fromBarcode)) err = "from_changed";
                    if (err == null) {
                        // Codes are computed first because the short-code rule below must not
                        // duplicate a code the keeper is about to take.
                        takeCodes = ProdMergeCodesLocked(intoP, fromP, skipped);
                        string sc = (fromP.ShortCode ?? "").Trim();
                        // The loser's short code moves only when the keeper has none and the code
                        // is neither the keeper's barcode nor one of its taken codes, e.g. keeper
                        // "" and loser "A7" gives takeSc "A7".
                        if ((intoP.ShortCode ?? "").Trim().Length == 0 && sc.Length > 0 && !SameCode(sc, intoP.Barcode) && !CodesContain(takeCodes, sc)) takeSc = sc;
                        // Shop stock goes through StockFloor and warehouse stock is a plain sum;
                        // e.g. shop 3 + 2 becomes StockFloor(5), and warehouse 1.5 + 0 becomes
                        // 1.5.
                        double shopSum = StockFloor(intoP.StockShop + fromP.StockShop), whSum = intoP.StockWh + fromP.StockWh;
                        fromUidOut = fromP.Uid ?? ""; fromBcOut = fromP.Barcode ?? "";
                        // The log line is built before any patching, so its into/from snapshots
                        // record the pre-merge stock and codes.
                        logLine = ProdMergeLogLine(now, uid, user, device, kind, intoP, fromP, shopSum, whSum, takeCodes, skipped, takeSc);
                        string invNow = NumInv(shopSum);
                        var sbRow = new StringBuilder();
                        sbRow.Append("{\"importUpsert\":true,\"id\":").Append(intoP.Id);
                        if ((intoP.Uid ?? "").Length > 0) sbRow.Append(",\"uid\":").Append(JsonQuoteStr(intoP.Uid));
                        sbRow.Append(",\"barcode\":").Append(JsonQuoteStr(intoP.Barcode ?? ""));
                        sbRow.Append(",\"codes\":").Append(CodesJsonArray(takeCodes));
                        if (takeSc.Length > 0) sbRow.Append(",\"shortCode\":").Append(JsonQuoteStr(takeSc));
                        // stock and stockShop are written with the same value, so the keeper's
                        // total stock field equals its merged shop stock.
                        sbRow.Append(",\"stock\":").Append(invNow).Append(",\"stockShop\":").Append(invNow);
                        sbRow.Append(",\"stockWarehouse\":").Append(NumInv(whSum));
                        sbRow.Append(",\"updatedAt\":").Append(JsonQuoteStr(now)).Append(",\"stockUpdatedAt\":").Append(JsonQuoteStr(now));
                        sbRow.Append('}');
                        rowJson = sbRow.ToString();
                        var sbDead = new StringBuilder();
                        // The loser row carries deleted, deletedAt and mergedInto, which turns it
                        // into a soft delete that points at the keeper.
                        sbDead.Append("{\"id\":").Append(fromP.Id);
                        sbDead.Append(",\"uid\":").Append(JsonQuoteStr(fromUidOut));
                        sbDead.Append(",\"barcode\":").Append(JsonQuoteStr(fromBcOut));
                        sbDead.Append(",\"deleted\":true,\"deletedAt\":").Append(JsonQuoteStr(now));
                        sbDead.Append(",\"mergedInto\":").Append(intoP.Id).Append('}');
                        deadRow = sbDead.ToString();
                        // The loser's raw form is captured before PatchProdLites marks it deleted;
                        // if that fails, the later DrNoteMerged call receives "".
                        fromLiteOut = fromP; try { fromRawOut = PcRawProducts(new List<ProdLite> { fromP })[0]; } catch { fromRawOut = ""; }
                        var takeRows = new List<string> { rowJson, deadRow };
                        takeLiveStock = StocktakeLiveFromLite(intoP, shopSum, now);
                        var takeLiveS = new List<string> { takeLiveStock };
                        // CodeStockMergeLocked runs before the patch, and StockWh is set directly
                        // afterwards, so the keeper ends with the summed warehouse stock.
                        CodeStockMergeLocked(intoP, fromP);
                        PatchProdLites(takeRows, takeLiveS, null);
                        intoP.StockWh = whSum;
                        // afterJson is the keeper's state after patching, taken while the index
                        // lock is still held.
                        afterJson = ProdLiteObjectJson(intoP);
                    }
                }
                // Validation failures return status 200 with ok:false and a short code, so clients
                // branch on the error field rather than on the HTTP status.
                if (err != null) return Json(200, "{\"ok\":false,\"error\":" + JsonQuoteStr(err) + "}");
                var products = new List<string> { rowJson, deadRow };
                var stocks = new List<string> { takeLiveStock };
                // Rows are adopted into live memory, the revision counter is bumped, and the
                // recent-sales cache is rebuilt, all under one live lock.
                lock (_liveLock) { AdoptLiveProductsLocked(products); AdoptLiveStocksLocked(stocks); _liveMemRev++; RebuildRecentSalesCacheLocked(); }
                // If the keeper's live stock no longer matches the adopted row, reassert its current stock.
                string reassertLive = null;
                lock (_prodIdxLock) {
                    // The keeper's index shop stock, formatted by NumInv, is compared as text with
                    // the stockShop just adopted; e.g. "5" against "4" triggers a fresh live stock
                    // entry at "5".
                    if (_prodById != null && _prodById.TryGetValue(intoId.ToString(CultureInfo.InvariantCulture), out ProdLite fl) && fl != null && !fl.Gone && NumInv(fl.StockShop) != ShopTicketSync.JsonBare(takeLiveStock, "stockShop"))
                        reassertLive = StocktakeLiveFromLite(fl, fl.StockShop, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
                }
                if (reassertLive != null) { var rl = new List<string> { reassertLive }; lock (_liveLock) AdoptLiveStocksLocked(rl); }
                // Live state is saved only after both adopt steps, so the reasserted stock is
                // included.
                SaveLiveTicketsOutside();
                try { ScheduleLiveMerge(true); } catch { }
                string payload = "{\"products\":[" + rowJson + "," + deadRow + "],\"stocks\":[" + takeLiveStock + "]}";
                NotifyLiveIngest(payload);
                // The peer push runs on the thread pool and its failures are swallowed, so slow or
                // offline peers never delay the reply.
                ThreadPool.QueueUserWorkItem(_ => { try { PushIngestToPeers(payload, ""); } catch { } });
                // The merge is remembered only after it has been published; with an empty uid only
                // the log line is appended and no replay record is kept.
                ProdMergeRememberLocked(uid, intoId, fromId, logLine);
                DrNoteMerged(fromLiteOut, fromRawOut, req);
                // heldFixed is the count of re-targeted held rows, 0 when the keeper is gone, or
                // -1 when the held file could not be read or written; it is passed to the client
                // unchanged.
                int heldFixed = ProdMergeFixHeld(intoId, fromId, fromBcOut);
                try { BootLog.Mark("product merge: " + fromId + " (" + fromBcOut + ") into " + intoId + " uid=" + uid); } catch { }
                var sb = new StringBuilder();
                sb.Append("{\"ok\":true,\"uid\":").Append(JsonQuoteStr(uid));
                sb.Append(",\"into\":").Append(afterJson);
                sb.Append(",\"fromId\":").Append(fromId);
                sb.Append(",\"fromUid\":").Append(JsonQuoteStr(fromUidOut));
                sb.Append(",\"fromBarcode\":").Append(JsonQuoteStr(fromBcOut));
                sb.Append(",\"codes\":").Append(CodesJsonArray(takeCodes));
                sb.Append(",\"skipped\":").Append(CodesJsonArray(skipped.ToArray()));
                sb.Append(",\"heldRows\":").Append(heldFixed);
                // The response carries the same payload that was broadcast, so the caller can
                // apply exactly what peers received.
                sb.Append(",\"payload\":").Append(payload).Append('}');
                return Json(200, sb.ToString());
            }
        }
        /// <summary>The keeper's codes after the merge: its own codes plus the loser's barcode and codes. A code held by another live product stays put and goes to skipped, as do codes dropped by normalisation.</summary>
        private string[] ProdMergeCodesLocked(ProdLite into, ProdLite from, List<string> skipped) {
            // Starts from the keeper's existing codes; candidates are the loser's trimmed barcode
            // first, then its codes, in order.
            var all = new List<string>();
            if (into.Codes != null) all.AddRange(into.Codes);
            var cands = new List<string>();
            if ((from.Barcode ?? "").Trim().Length > 0) cands.Add(from.Barcode.Trim());
            if (from.Codes != null) cands.AddRange(from.Codes);
            for (int i = 0; i < cands.Count; i++) {
                string c = cands[i];
                // A candidate is dropped silently, without going to skipped, when it is empty,
                // equals the keeper's barcode, or is already present.
                if (c.Length == 0 || SameCode(c, into.Barcode) || CodesContain(all.ToArray(), c)) continue;
                // A code is blocked when its recorded holder is any live product other than these
                // two, and likewise when its barcode group contains one.
                bool blocked = CodeHolderLocked(c, out _) is ProdLite hq && !ReferenceEquals(hq, from) && !ReferenceEquals(hq, into);
                if (!blocked) {
                    var grp = BcGroupLocked(c);
                    if (grp != null) for (int g = 0; g < grp.Count; g++) { var p = grp[g]; if (p != null && !p.Gone && !ReferenceEquals(p, from) && !ReferenceEquals(p, into)) { blocked = true; break; } }
                }
                if (blocked) skipped.Add(c);
                else all.Add(c);
            }
            // NormCodes may drop or change entries; anything in the list that is missing
            // afterwards, not the keeper's barcode and not already skipped is added to skipped,
            // including the keeper's own codes.
            string[] take = NormCodes(all, into.Barcode);
            for (int i = 0; i < all.Count; i++) if (!CodesContain(take, all[i]) && !SameCode(all[i], into.Barcode) && !skipped.Contains(all[i])) skipped.Add(all[i]);
            return take;
        }
        /// <summary>One merge side as a self-contained JSON object, captured before the loser soft-deletes — the audit log's record of which row was kept and which was retired.</summary>
        private static string ProdMergeSideJson(ProdLite p) {
            // Only identity, name, both stock figures, codes and the short code (when present) are
            // recorded; null strings become "".
            var sb = new StringBuilder();
            sb.Append("{\"id\":").Append(p.Id);
            sb.Append(",\"uid\":").Append(JsonQuoteStr(p.Uid ?? ""));
            sb.Append(",\"barcode\":").Append(JsonQuoteStr(p.Barcode ?? ""));
            sb.Append(",\"name\":").Append(JsonQuoteStr(p.Name ?? ""));
            sb.Append(",\"stockShop\":").Append(NumInv(p.StockShop));
            sb.Append(",\"stockWarehouse\":").Append(NumInv(p.StockWh));
            sb.Append(",\"codes\":").Append(CodesJsonArray(p.Codes));
            if ((p.ShortCode ?? "").Length > 0) sb.Append(",\"shortCode\":").Append(JsonQuoteStr(p.ShortCode));
            sb.Append('}');
            return sb.ToString();
        }
        /// <summary>One JSON object per successful merge, appended to the merge log.</summary>
        private static string ProdMergeLogLine(string now, string uid, string user, string device, string kind, ProdLite into, ProdLite from, double shop, double wh, string[] codes, List<string> skipped, string takeSc) {
            var sb = new StringBuilder();
            sb.Append("{\"at\":").Append(JsonQuoteStr(now));
            // "at" is the caller's UTC timestamp and "local" is the server's local clock time, so
            // the log is readable either way.
            sb.Append(",\"local\":").Append(JsonQuoteStr(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            sb.Append(",\"uid\":").Append(JsonQuoteStr(uid ?? ""));
            sb.Append(",\"user\":").Append(JsonQuoteStr(user ?? ""));
            sb.Append(",\"device\":").Append(JsonQuoteStr(device ?? ""));
            sb.Append(",\"kind\":").Append(JsonQuoteStr(kind ?? ""));
            sb.Append(",\"intoId\":").Append(into.Id).Append(",\"fromId\":").Append(from.Id);
            sb.Append(",\"into\":").Append(ProdMergeSideJson(into));
            sb.Append(",\"from\":").Append(ProdMergeSideJson(from));
            // The after block holds the merged stock, the codes and any short code that was
            // carried over.
            sb.Append(",\"after\":{\"stockShop\":").Append(NumInv(shop)).Append(",\"stockWarehouse\":").Append(NumInv(wh));
            sb.Append(",\"codes\":").Append(CodesJsonArray(codes));
            if (!string.IsNullOrEmpty(takeSc)) sb.Append(",\"shortCode\":").Append(JsonQuoteStr(takeSc));
            sb.Append('}');
            // A null skipped list is written as [] so the field is always an array.
            sb.Append(",\"skipped\":").Append(CodesJsonArray(skipped != null ? skipped.ToArray() : new string[0]));
            sb.Append('}');
            return sb.ToString();
        }
        /// <summary>Client-generated dedup token: [A-Za-z0-9-_.], ≤100 chars. Anything malformed → "" → a merge that goes through but isn't replay-safe.</summary>
        private static string ProdMergeUidOf(string raw) {
            string u = (ShopTicketSync.JsonStr(raw ?? "", "uid") ?? "").Trim();
            // An empty or over-long uid, or one with any other character (e.g. "a b" with a
            // space), becomes "", which disables replay detection for that request.
            if (u.Length == 0 || u.Length > 100) return "";
            for (int i = 0; i < u.Length; i++) { char c = u[i]; if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_' || c == '.')) return ""; }
            return u;
        }
        /// <summary>
        /// Loads lazily once per process: after the map exists the log is never reread, even when
        /// that first read failed partway.
        /// </summary>
        private void ProdMergeLoadLocked() {
            if (_prodMergeDone != null) return;
            _prodMergeDone = new Dictionary<string, string>(StringComparer.Ordinal);
            try {
                string logFile = ProdMergeLogFile();
                if (!File.Exists(logFile)) return;
                foreach (string line in File.ReadAllLines(logFile, Encoding.UTF8)) {
                    // Only lines starting with '{' are parsed; for a uid that appears more than
                    // once, the later line wins.
                    if (string.IsNullOrEmpty(line) || line[0] != '{') continue;
                    string u = ShopTicketSync.JsonStr(line, "uid");
                    // The stored value is "intoId|fromId" taken as bare JSON text, the same shape
                    // that ProdMergeRememberLocked writes and ProdMergeDupReply parses.
                    if (u.Length > 0) _prodMergeDone[u] = ShopTicketSync.JsonBare(line, "intoId") + "|" + ShopTicketSync.JsonBare(line, "fromId");
                }
            } catch { }
        }
        // Caller holds _prodMergeLock; null = never saw this uid.
        private string ProdMergeDoneLocked(string uid) { ProdMergeLoadLocked(); string v; return _prodMergeDone.TryGetValue(uid, out v) ? v : null; }
        // Caller holds _prodMergeLock; also appends the log line to the merge log so lookups survive restart.
        private void ProdMergeRememberLocked(string uid, int intoId, int fromId, string logLine) {
            ProdMergeLoadLocked();
            // The memory record is set before the file append, so a failed append still blocks
            // replays until a restart.
            if (!string.IsNullOrEmpty(uid)) _prodMergeDone[uid] = intoId.ToString(CultureInfo.InvariantCulture) + "|" + fromId.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(logLine)) return;
            // CR and LF are stripped so each entry stays one line for the line-based readers, and
            // UTF-8 without a BOM keeps the first line starting with '{'.
            try { Directory.CreateDirectory(StoreDir()); File.AppendAllText(ProdMergeLogFile(), logLine.Replace("\r", "").Replace("\n", "") + "\n", new UTF8Encoding(false)); } catch { }
        }
        private string ProdMergeDupReply(string uid, string prev) {
            // "12|34" yields keeper key "12" and fromId 34; without a bar the whole value is used
            // as the key and fromId stays 0.
            string intoStr = prev; int fromId = 0; int bar = prev.IndexOf('|'); if (bar >= 0) { intoStr = prev.Substring(0, bar); int.TryParse(prev.Substring(bar + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out fromId); }
            string afterNow = "null";
            ProdLite intoCur = null;
            lock (_prodIdxLock) {
                if (_prodById != null) _prodById.TryGetValue(intoStr, out intoCur);
                // The reply shows the keeper as it is now, not as it was right after the merge,
                // and into is null once the keeper is gone.
                if (intoCur != null && !intoCur.Gone) afterNow = ProdLiteObjectJson(intoCur);
            }
            return "{\"ok\":true,\"dup\":true,\"uid\":" + JsonQuoteStr(uid) + ",\"into\":" + afterNow + ",\"fromId\":" + fromId.ToString(CultureInfo.InvariantCulture) + "}";
        }
        private HttpRes ProdMergeListJson(HttpReq req) {
            // A missing, non-numeric or non-positive n becomes 100, and values above 2000 are
            // capped; e.g. n=5000 gives 2000.
            int n = 100; int.TryParse(QueryVal(req != null ? req.Path : "", "n"), out n); if (n <= 0) n = 100; if (n > 2000) n = 2000;
            var rows = new List<string>();
            try {
                string f = ProdMergeLogFile();
                if (File.Exists(f)) {
                    string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                    // The log is scanned from the end, so rows come newest first, and only trimmed
                    // lines that both begin with '{' and end with '}' are kept.
                    for (int i = lines.Length - 1; i >= 0 && rows.Count < n; i--) { string t = (lines[i] ?? "").Trim(); if (t.Length > 1 && t[0] == '{' && t[t.Length - 1] == '}') rows.Add(t); }
                }
            } catch { }
            // &sold=1 appends the sold metadata part.
            string soldExtra = QueryVal(req != null ? req.Path : "", "sold") == "1" ? SoldMetaJsonPart() : "";
            return Json(200, "{\"ok\":true,\"rows\":[" + string.Join(",", rows.ToArray()) + "]" + soldExtra + "}");
        }
        // A handheld caller may merge while the handheld switch is on and then acts under its machine name; everyone else needs the merge permission.
        private HttpRes ProdMergeGate(HttpReq req, bool loop, string kind, ref string user) {
            // A null return means allowed; loop callers skip every check, and a handheld caller
            // also has user replaced through the ref parameter.
            if (loop) return null;
            string slaved = ProdMergeHandheldName(req);
            if (slaved == null) slaved = ProdMergeHandheldViaSlave(req);
            // Handheld callers are judged only by the handheld switch, never by the merge
            // permission of the passed user.
            if (slaved != null) { if (!ProdMergeHandheldOn()) return Json(200, "{\"ok\":false,\"error\":\"perm\",\"reason\":\"handheld_off\"}"); user = slaved; return null; }
            if (!ProdMergePermOk(user, kind)) return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
            return null;
        }
        /// <summary>Machine name for a handheld phone key (s60/v3 term), else null.</summary>
        private string ProdMergeHandheldName(HttpReq req) {
            DevKey rec = KeyRecOf(req);
            // Only phone keys qualify; an empty key term falls back to the term recorded for the
            // peer device.
            if (rec == null || !string.Equals(rec.Kind, "phone", StringComparison.OrdinalIgnoreCase)) return null;
            string mod = (rec.Term ?? "").Trim().ToLowerInvariant();
            if (mod.Length == 0) { try { lock (_peerLock) mod = PeerTermLocked(rec.Dev); } catch { mod = ""; } }
            // The generic "term" resolves from the request's device term: "v3" stays v3, and
            // anything else counts as s60.
            if (mod == "term") { string t = NormalizeTerm(req != null ? req.DeviceTerm : ""); mod = (t == "v3") ? "v3" : "s60"; }
            if (mod != "s60" && mod != "v3") return null;
            return HhMergeMachineName(mod, rec.Dev);
        }
        private static string HhMergeMachineName(string term, string dev) {
            string d = (dev ?? "").Trim();
            // Takes the last four characters of the device id, upper-cased, keeping only digits
            // and A-Z; e.g. "ab-12cd" gives "S60 12CD", and an id with none of those gives plain
            // "S60".
            string tail = d.Length > 4 ? d.Substring(d.Length - 4) : d;
            var sb = new StringBuilder();
            tail = tail.ToUpperInvariant();
            for (int i = 0; i < tail.Length; i++) { char c = tail[i]; if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')) sb.Append(c); }
            string pre = term == "v3" ? "V3" : "S60";
            return sb.Length > 0 ? pre + " " + sb : pre;
        }
        private string ProdMergeHandheldViaSlave(HttpReq req) {
            DevKey key = KeyRecOf(req);
            // Only pc keys whose term is not a handheld, web or term value can speak for a
            // handheld, and they do so by naming it in the body.
            if (key == null || !string.Equals(key.Kind, "pc", StringComparison.OrdinalIgnoreCase)) return null;
            string ktm = (key.Term ?? "").Trim().ToLowerInvariant();
            if (ktm == "s60" || ktm == "v3" || ktm == "web" || ktm == "term") return null;
            string body = BodyText(req != null ? req.Body : null);
            string hh = (ShopTicketSync.JsonStr(body, "handheld") ?? "").Trim();
            // The claimed name is accepted only if it matches HhMergeName; otherwise the caller is
            // treated as a normal user.
            if (hh.Length == 0 || !HhMergeName.IsMatch(hh)) return null;
            return hh;
        }
        /// <summary>Prefixes a JSON object body with the caller's handheld machine name, when it has one.</summary>
        private string ProdMergeStampHandheld(HttpReq req, string body) {
            string name = ProdMergeHandheldName(req);
            if (name == null || string.IsNullOrEmpty(body)) return body;
            string t = body.TrimStart();
            if (t.Length < 2 || t[0] != '{') return body;
            string rest = t.Substring(1).TrimStart();
            // Inserts the name as the first property; e.g. {"a":1} becomes {"handheld":"S60
            // 12CD","a":1}, and "{}" gets no stray comma. Leading whitespace is dropped.
            return "{\"handheld\":" + JsonQuoteStr(name) + (rest.StartsWith("}") ? "" : ",") + rest;
        }
        /// <summary>"handheldMerge": false in the shop settings turns handheld merging off; absent settings = on, unreadable = last known value.</summary>
        private bool ProdMergeHandheldOn() {
            try {
                var fi = new FileInfo(ShopSettingsFile());
                // When the settings file is absent, merging is on unless StoreFile still reports
                // it as existing, in which case the last known value is used.
                if (!fi.Exists) return !StoreFile.Exists(fi.FullName) || _hhMergeOn;
                // Write time and length are mixed into one stamp, so a rewrite that changes either
                // one triggers a reread.
                long stamp = fi.LastWriteTimeUtc.Ticks ^ (fi.Length << 20);
                lock (_hhMergeLock) {
                    if (stamp == _hhMergeStamp) return _hhMergeOn; // recompute only when the file changed
                    string js = File.ReadAllText(fi.FullName, Encoding.UTF8);
                    // Only a literal "handheldMerge": false turns merging off; any other value or
                    // a missing key leaves it on.
                    _hhMergeOn = !Regex.IsMatch(js, "\"handheldMerge\"\\s*:\\s*false");
                    _hhMergeStamp = stamp;
                    return _hhMergeOn;
                }
            } catch { return _hhMergeOn; }
        }
        // Held stocktake rows of the merged-away product are re-targeted onto the keeper so held counts carry over.
        private int ProdMergeFixHeld(int intoId, int fromId, string fromBc) {
            // The keeper is copied under the index lock into a plain MergeInto, so the held-file
            // work below runs without holding the index lock.
            var into = new MergeInto();
            lock (_prodIdxLock) {
                ProdLite ip = null; if (_prodById != null) _prodById.TryGetValue(intoId.ToString(CultureInfo.InvariantCulture), out ip);
                if (ip == null || ip.Gone) return 0;
                into.Id = ip.Id; into.Uid = ip.Uid ?? ""; into.Barcode = ip.Barcode ?? ""; into.Name = ip.Name ?? ""; into.NameZh = ip.NameZh ?? "";
                into.ShortCode = ip.ShortCode ?? ""; into.CodesJson = CodesJsonArray(ip.Codes); into.Price = ip.Price; into.Cost = ip.Cost;
                into.Shop = ip.StockShop; into.Wh = ip.StockWh;
            }
            int fixedRows = 0;
            try {
                lock (_heldStkLock) {
                    HeldStkFile hf = HeldStkRead(); if (hf == null) return -1;
                    bool dirty = false;
                    // A hold is replaced only when its rewrite changed at least one row, and the
                    // file is written once, only if some hold changed.
                    for (int h = 0; h < hf.Holds.Count; h++) { int n; string out2 = ProdMergeFixHold(hf.Holds[h], into, fromId, fromBc ?? "", out n); if (out2 != null && n > 0) { hf.Holds[h] = out2; fixedRows += n; dirty = true; } }
                    if (dirty && !HeldStkWrite(hf)) return -1;
                }
            } catch { return -1; }
            if (fixedRows > 0) try { BootLog.Mark("product merge: held stocktake rows fixed " + fixedRows + " (" + fromBc + " -> " + into.Barcode + ")"); } catch { }
            return fixedRows;
        }
        /// <summary>One held-count hold (JSON object string): re-target rows of fromId onto the keeper and fold each into a matching keeper row when one can absorb it.</summary>
        private static string ProdMergeFixHold(string hold, MergeInto k, int fromId, string fromBc, out int n) {
            // Returns null, meaning leave the hold as is, when it has no rows field, any row fails
            // to decode, or no row belonged to the loser.
            n = 0;
            Dictionary<string, string> top = HeldStkTop(hold); string rowsRaw;
            if (top == null || !top.TryGetValue("rows", out rowsRaw)) return null;
            // Decode the whole array first so any malformed row aborts with zero partial writes.
            List<string> raws = HeldStkArrayItems(rowsRaw); var rows = new List<Dictionary<string, string>>();
            for (int i = 0; i < raws.Count; i++) { var o = HeldStkTop(raws[i]); if (o == null) return null; rows.Add(o); }
            var dead = new bool[rows.Count];
            // Each unlocked loser row is re-targeted and counted even when it is later folded into
            // another row.
            for (int a = 0; a < rows.Count; a++) {
                var ra = rows[a];
                if (!PmRowIs(ra, fromId, fromBc) || PmLocked(ra)) continue;
                PmRetarget(ra, k, fromBc); n++;
                for (int b = 0; b < rows.Count; b++) {
                    if (b == a || dead[b]) continue;
                    var rb = rows[b];
                    // A fold needs an unlocked keeper row, and neither row may carry missId; rows
                    // re-targeted earlier count as keeper rows here.
                    if (!PmRowIs(rb, k.Id, k.Barcode) || PmLocked(rb) || PmMiss(rb) || PmMiss(ra)) continue;
                    // When both rows have an Excel quantity, they fold only if their trimmed
                    // excelPo values match.
                    if (PmHasExcel(rb) && PmHasExcel(ra) && HeldStkStr(rb, "excelPo").Trim() != HeldStkStr(ra, "excelPo").Trim()) continue;
                    // The absorbed row is marked dead and leaves the rebuilt array; the search
                    // stops at the first row that takes it.
                    PmAbsorb(rb, ra); dead[a] = true; break;
                }
            }
            if (n == 0) return null;
            var b2 = new StringBuilder("["); bool first = true;
            // Surviving rows keep their original order.
            for (int i = 0; i < rows.Count; i++) { if (dead[i]) continue; if (!first) b2.Append(','); first = false; b2.Append(PmObj(rows[i])); }
            b2.Append(']'); top["rows"] = b2.ToString();
            return PmObj(top);
        }
        private static string PmObj(Dictionary<string, string> d) {
            var b = new StringBuilder("{"); bool first = true;
            // Values are written verbatim as raw JSON text and only keys are quoted, so each value
            // must already be valid JSON.
            foreach (var kv in d) { if (!first) b.Append(','); first = false; b.Append(JsonQuoteStr(kv.Key)).Append(':').Append(kv.Value); }
            return b.Append('}').ToString();
        }
        /// <summary>
        /// A missing, blank or non-integer productId gives 0, which PmRowIs treats as no recorded
        /// id.
        /// </summary>
        private static int PmPid(Dictionary<string, string> d) { int id; string v = HeldStkStr(d, "productId").Trim(); return (v.Length == 0 || !int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) ? 0 : id; }
        /// <summary>A row belongs to (id, bc): by productId when recorded, else by barcode.</summary>
        private static bool PmRowIs(Dictionary<string, string> d, int id, string bc) { int p = PmPid(d); return p > 0 ? p == id : (HeldStkStr(d, "barcode").Trim().Length > 0 && !string.IsNullOrEmpty(bc) && SameCode(HeldStkStr(d, "barcode").Trim(), bc)); }
        /// <summary>
        /// Only the exact text true, after trimming, counts; a quoted "true" does not.
        /// </summary>
        private static bool PmTrue(Dictionary<string, string> d, string key) { string v; return d.TryGetValue(key, out v) && v != null && v.Trim() == "true"; }
        private static bool PmLocked(Dictionary<string, string> d) { return PmTrue(d, "importing") || HeldStkStr(d, "importPend").Length > 0; } // import in progress or pending: don't touch
        private static bool PmMiss(Dictionary<string, string> d) { return HeldStkStr(d, "missId").Length > 0; }
        /// <summary>
        /// A missing, blank or literal null excelQty means no Excel quantity.
        /// </summary>
        private static bool PmHasExcel(Dictionary<string, string> d) { string v; return d.TryGetValue("excelQty", out v) && v != null && v.Trim().Length > 0 && v.Trim() != "null"; }
        /// <summary>
        /// A missing or unparsable value reads as 0, parsed with invariant culture so "1.5" means
        /// one and a half on any locale.
        /// </summary>
        private static double PmNum(Dictionary<string, string> d, string key) { double v; string s = HeldStkStr(d, key).Trim(); return (s.Length == 0 || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) ? 0 : v; }
    }
}
