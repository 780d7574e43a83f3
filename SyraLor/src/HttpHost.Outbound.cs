/*
 * Serves two file-backed stores under the data directory's store folder: held supplier returns and
 * stock outbound documents. A held-returns POST is unwrapped if needed and normalised to a
 * {"holds":[...]} object. Entries marked gone are filtered out, and the file is rewritten
 * atomically only when its bytes change. Each real write is sent to live ingest, and then to peers
 * or, on a slave hub, to the master. An outbound POST is validated and checked for a repeated
 * client uid under _ckLock, then handled in one of two ways: it lowers shop or warehouse stock in
 * the shop file and the product index, or, for a move to another shop, it creates a chain
 * transfer. It then records a numbered CK document in outbounds.json and broadcasts a delta. Locks
 * nest as _ckLock, then _shopWriteLock, then _prodIdxLock, and _liveLock is taken only after the
 * first two are released.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using System.Security.Principal;

namespace SyraLor {
public sealed partial class HttpHost {

    // ── Held supplier returns ──
    public bool WriteHeldVendorReturnsRaw(string json) {
        // The Locked variant resets and sets _heldVrWriteFailed, so callers must hold _heldVrLock
        // across both the write and any read of that flag.
        lock (_heldVrLock) { return WriteHeldVendorReturnsRawLocked(json); }
    }

    // Set when the last locked write threw; read under _heldVrLock.
    bool _heldVrWriteFailed;

    /// <summary>
    /// Returns true only when a new file was written. False covers rejected input, unchanged bytes,
    /// a vetoed or unreadable prior store, and exceptions, and only exceptions set
    /// _heldVrWriteFailed. Example: a body of [{"a":1}] is stored as {"holds":[{"a":1}]}.
    /// </summary>
    bool WriteHeldVendorReturnsRawLocked(string json) {
        // Cleared first so the flag describes only this call.
        _heldVrWriteFailed = false;
        if (string.IsNullOrEmpty(json)) return false;
        // Trimming and dropping a leading byte-order mark lets the first-character checks below
        // see '[' or '{'.
        string raw = json.Trim().TrimStart('\uFEFF');
        // A document carrying a "heldVendorReturns" object or array is replaced by that inner
        // value; otherwise the body is used as given.
        string cand = ExtractHeldVendorReturnsJson(raw);
        if (!string.IsNullOrEmpty(cand)) {
            json = cand;
            raw = cand.Trim().TrimStart('\uFEFF');
        }
        // Anything shorter than two characters cannot be a JSON object or array.
        if (raw.Length < 2) return false;
        bool isArr = raw[0] == '[';
        bool hasObj = raw.IndexOf('{') >= 0;
        if (!hasObj && !isArr) return false;
        // An object must mention "holds" somewhere, while a bare array is accepted as the holds
        // list itself.
        if (raw.IndexOf("\"holds\"", StringComparison.Ordinal) < 0
            && !isArr) return false;
        try {
            Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
            string f = HeldVendorReturnsFile();
            // Wrapping a bare array keeps the stored file in one {"holds":[...]} shape.
            string wire = isArr ? "{\"holds\":" + raw + "}" : raw;
            // The array is rebuilt only while some holds are marked gone, and each object
            // HeldVrIsGoneLocked accepts is dropped.
            if (_heldVrGone.Count > 0) {
                List<string> hs = ShopTicketSync.ObjectsInArray(
                    Encoding.UTF8.GetBytes(wire), "holds");
                StringBuilder hb = new StringBuilder();
                hb.Append("{\"holds\":[");
                int gone = 0;
                bool first = true;
                for (int h = 0; h < hs.Count; h++) {
                    string obj = hs[h];
                    if (string.IsNullOrEmpty(obj)) continue;
                    if (HeldVrIsGoneLocked(obj)) { gone++; continue; }
                    if (!first) hb.Append(',');
                    first = false;
                    hb.Append(obj);
                }
                hb.Append("]}");
                // The rebuilt text is used only if something was actually removed, so otherwise
                // the incoming text, including any other top-level keys, is stored unchanged.
                if (gone > 0) wire = hb.ToString();
            }
            byte[] body = Encoding.UTF8.GetBytes(wire);
            byte[] prev;
            // An unreadable prior file aborts without setting the failure flag, so the POST
            // handler does not answer 500 for it.
            if (!ReadStoreForWrite(f, out prev)) return false;
            // When KeepExistingStore decides the prior content must stay, nothing is written or
            // broadcast.
            if (prev != null && KeepExistingStore("held-vendor-returns.json",
                body, prev)) return false;
            // Identical bytes skip both the write and the broadcast, so repeated identical POSTs
            // do not fan out.
            if (prev != null && SameBytes(prev, body)) return false;
            // Disk is written before notifying, so the delta is only sent once the file holds the
            // same data.
            WriteAtomic(f, body);
            string delta = "{\"heldVendorReturns\":" + wire + "}";
            NotifyLiveIngest(delta);
            string hub = HubKind();
            // Every hub kind except "slave" pushes to peers, and a slave forwards to its master
            // instead. Both run on the thread pool so the caller does not wait on the network, and
            // their exceptions are swallowed.
            if (hub != "slave") {
                string push = delta;
                ThreadPool.QueueUserWorkItem(delegate {
                    try { PushIngestToPeers(push, ""); } catch { }
                });
            } else {
                string push = delta;
                ThreadPool.QueueUserWorkItem(delegate {
                    try { PushHeldToMaster(push); } catch { }
                });
            }
            return true;
        } catch { _heldVrWriteFailed = true; return false; }
    }

    // Pull the "heldVendorReturns" value out of a wrapped JSON document.
    static string ExtractHeldVendorReturnsJson(string raw) {
        // Returns "" when the key is absent or its value is not an object or array.
        if (string.IsNullOrEmpty(raw)) return "";
        const string key = "\"heldVendorReturns\"";
        // Each occurrence of the quoted key is tried in turn. One not followed, after whitespace,
        // by ':' is a string value, so the search resumes past it. Example: in
        // {"x":"heldVendorReturns","heldVendorReturns":[1]}, the first hit is followed by ',' and
        // skipped, and the second yields [1].
        for (int from = 0; from < raw.Length;) {
            int i = raw.IndexOf(key, from, StringComparison.Ordinal);
            if (i < 0) return "";
            int p = i + key.Length;
            for (; p < raw.Length; p++) {
                char c = raw[p];
                if (c != ' ' && c != '\t' && c != '\n' && c != '\r') break;
            }
            if (p >= raw.Length || raw[p] != ':') { from = i + key.Length; continue; }
            // The value is an object or an array.
            p++;
            for (; p < raw.Length; p++) {
                char c = raw[p];
                if (c != ' ' && c != '\t' && c != '\n' && c != '\r') break;
            }
            // Once a real key is found, a scalar, null or truncated value ends the search with ""
            // rather than trying later occurrences.
            if (p >= raw.Length) return "";
            if (raw[p] != '{' && raw[p] != '[') return "";
            // The result is used as the inclusive index of the matching close bracket, and a value
            // below p means no balanced span was found.
            int end = MatchJsonSpan(raw, p);
            if (end < p) return "";
            return raw.Substring(p, end - p + 1);
        }
        return "";
    }

    /// <summary>
    /// GET falls back to an empty holds list when there is no boot JSON. POST may claim one hold,
    /// replace the list, or keep the stored file.
    /// </summary>
    HttpRes HandleHeldVendorReturns(string method, HttpReq req) {
        if (method == "GET") {
            string ret = HeldVendorReturnsBootJson();
            if (string.IsNullOrEmpty(ret)) ret = "{\"holds\":[]}";
            return new HttpRes(200, "application/json; charset=utf-8",
                Encoding.UTF8.GetBytes(ret));
        }
        if (method == "POST") {
            byte[] body = req != null ? req.Body : null;
            if (body == null) body = new byte[0];
            // 1 << 23 is 8,388,608 bytes; larger bodies get 413.
            if (body.Length > (1 << 23)) { return Json(413,
                "{\"ok\":false,\"error\":\"too large\"}"); }
            string text = BodyText(body);
            string trim = text == null ? "" : text.Trim().TrimStart('\uFEFF');
            // A body that has no "holds" but has "claim" is a single claim, not a list
            // replacement.
            if (trim.IndexOf("\"holds\"", StringComparison.Ordinal) < 0 &&
                trim.IndexOf("\"claim\"", StringComparison.Ordinal) >= 0)
                return ClaimHeldVendorReturn(
                    PrinterBridge.JsonStr(trim, "claim"));
            // Only text mentioning "holds" or starting with '[' counts as a list payload.
            bool has = trim.Length > 0 && (
                trim.IndexOf("\"holds\"", StringComparison.Ordinal) >= 0
                || trim[0] == '[');
            // An empty or partial body never erases the stored file.
            if (!has) {
                if (File.Exists(HeldVendorReturnsFile()))
                    return Json(200, "{\"ok\":true,\"kept\":true}");
                return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            }
            bool written, failed;
            // Writing and reading the failure flag under one hold of the lock stops another
            // request from resetting the flag in between.
            lock (_heldVrLock) {
                written = WriteHeldVendorReturnsRawLocked(text);
                failed = _heldVrWriteFailed;
            }
            // 500 is reserved for an exception during the write.
            if (failed) return Json(500, "{\"ok\":false,\"error\":\"write\"}");
            // A rejected, unchanged or vetoed payload reports "kept" when a file exists; with no
            // file it falls through to plain ok.
            if (!written && File.Exists(HeldVendorReturnsFile()))
                return Json(200, "{\"ok\":true,\"kept\":true}");
            return Json(200, "{\"ok\":true}");
        }
        // Any other method gets 405.
        return Json(405, "{\"ok\":false}");
    }

    /// <summary>
    /// A missing or unreadable file yields an empty list rather than an error.
    /// </summary>
    HttpRes HandleVendorReturnList() {
        string f = Path.Combine(_dataDir, "store", "supplier-returns.json");
        if (!File.Exists(f)) return Json(200, "{\"ok\":true,\"returns\":[]}");
        byte[] b;
        try { b = File.ReadAllBytes(f); }
        catch { return Json(200, "{\"ok\":true,\"returns\":[]}"); }
        List<string> spans = ShopTicketSync.ObjectsInArray(b, "returns");
        // Falls back to a "supplierReturns" array when "returns" yields no objects.
        if (spans.Count == 0)
            spans = ShopTicketSync.ObjectsInArray(b, "supplierReturns");
        // The list is capped at ProdCodeMaxLen objects, taken in file order.
        int take = spans.Count > ProdCodeMaxLen ? ProdCodeMaxLen : spans.Count;
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"ok\":true,\"returns\":[");
        for (int i = 0; i < take; i++) { if (i > 0) sb.Append(','); sb.Append(spans[i]); }
        sb.Append("]}");
        return new HttpRes(200, "application/json; charset=utf-8",
            Encoding.UTF8.GetBytes(sb.ToString()));
    }

    // ── Stock outbound ──

    string OutboundsFile() {
        return Path.Combine(_dataDir, "store", "outbounds.json");
    }

    /// <summary>
    /// Exact, case-sensitive match against five reasons; the caller trims first.
    /// </summary>
    static bool OutboundReasonOk(string r) {
        return r == "move" || r == "self" || r == "loss"
            || r == "gift" || r == "other";
    }

    /// <summary>
    /// On success it answers with the saved document, its count, quantity sum and CK number.
    /// Validation and business failures mostly return 200 with ok:false and an error code.
    /// </summary>
    HttpRes HandleOutboundPost(HttpReq req, string user, bool loop) {
        byte[] body = req != null ? req.Body : null;
        // 4 << 20 is 4,194,304 bytes; empty or larger bodies are both reported as "empty".
        if (body == null || body.Length == 0 || body.Length > (4 << 20))
            return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
        // The body is decoded once for scalar fields, while item objects are cut from the raw
        // bytes.
        string bt = Encoding.UTF8.GetString(body);
        List<string> items = ShopTicketSync.ObjectsInArray(body, "items");
        if (items.Count == 0)
            return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
        string reason = PrinterBridge.JsonStr(bt, "reason").Trim();
        if (!OutboundReasonOk(reason))
            return Json(400, "{\"ok\":false,\"error\":\"reason\"}");
        // Notes are clipped to 300 characters, and "other" requires a non-empty note.
        string note = TrClip(PrinterBridge.JsonStr(bt, "note").Trim(), 300);
        if (reason == "other" && note.Length == 0)
            return Json(400, "{\"ok\":false,\"error\":\"note\"}");
        string toShop = TrClip(PrinterBridge.JsonStr(bt, "toShop").Trim(),
            ProdCodeMaxLen);
        string toName = TrClip(PrinterBridge.JsonStr(bt, "toShopName").Trim(),
            StkExtraDays);
        string uid = TrClip(PrinterBridge.JsonStr(bt, "uid").Trim(),
            ProdCodeMaxLen);
        string dev = TrClip(PrinterBridge.JsonStr(bt, "device").Trim(),
            ProdCodeMaxLen);
        // A "move" needs a target shop id or name.
        if (reason == "move" && toShop.Length == 0 && toName.Length == 0)
            return Json(400, "{\"ok\":false,\"error\":\"to_shop\"}");
        // Only a non-empty toShop makes this a chain move. A move naming only a shop name is
        // processed like the other reasons, as a local stock deduction.
        bool isMove = reason == "move" && toShop.Length > 0;
        // Warehouse leg only when asked for and the switch is on;
        // moves to another shop stay shop-sided.
        bool fromWh = !isMove && StocktakeFlag(bt, "fromWh") && WhSwitchOn();
        // A non-empty check result is a refusal code, returned as ok:false.
        if (isMove) {
            string chk = OutboundChainCheck(user, loop);
            if (chk.Length > 0) return Json(200,
                "{\"ok\":false,\"error\":" + JsonQuote(chk) + "}");
        }
        string f = ShopFile();
        if (!File.Exists(f)) return Json(404,
            "{\"ok\":false,\"error\":\"no_shop\"}");
        // up holds changed product objects, stRows stock rows, lines document items, chainItems
        // transfer lines for a move, and miss the unknown barcodes.
        List<string> up = new List<string>();
        List<string> stRows = new List<string>();
        List<string> lines = new List<string>();
        List<object> chainItems = new List<object>();
        List<string> miss = new List<string>();
        double qty = 0;
        string shopName = "", chainNo = "", outJson = "", resp = "";
        // A retried document is answered from the done list.
        lock (_ckLock) {
            // A uid already answered, in memory or in outbounds.json, returns the stored response
            // before any stock changes. _ckLock is held through PersistOutboundDoc, so two
            // requests with one uid cannot both apply.
            if (uid.Length > 0) {
                string done = OutboundDoneLocked(uid);
                if (done.Length > 0)
                    return Json(200, done);
            }
        // _shopWriteLock is taken before any _liveLock merge.
        bool heldShopWrite = false;
        // A chain move does not touch the shop file, so it skips the shop write lock.
        if (!isMove) { Monitor.Enter(_shopWriteLock); heldShopWrite = true; }
        try {
        string txt;
        // Returning here still runs the finally below, which releases _shopWriteLock.
        try { txt = File.ReadAllText(f, Encoding.UTF8); }
        catch { return Json(500, "{\"ok\":false,\"error\":\"read\"}"); }
        // For a move, this shop is recorded as the transfer source.
        string meFrom = isMove ? ChainMyShop() : "";
        for (int i = 0; i < items.Count; i++) {
            string it = items[i];
            if (string.IsNullOrEmpty(it)) continue;
            string code = PrinterBridge.JsonStr(it, "barcode").Trim();
            if (code.Length == 0) continue;
            double tq = 0;
            // An unparsable quantity leaves tq at 0, so the line is skipped.
            double.TryParse(JsonNumber(it, "qty"),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out tq);
            // Lines outside 0 < qty ≤ 1,000,000 are dropped silently, not added to miss.
            if (tq <= 0 || double.IsInfinity(tq) || tq > 1000000) continue;
            string at = FindProductObjectAnyCode(txt, code);
            // A barcode with no product object in the shop file goes into miss, and the rest of
            // the request continues.
            if (string.IsNullOrEmpty(at)) { miss.Add(code); continue; }
            // A product already changed by an earlier line of this request continues from that
            // changed copy, so repeated barcodes accumulate.
            string prevId = JsonNumber(at, "id");
            for (int u = up.Count - 1; prevId.Length > 0 && u >= 0; u--)
                if (JsonNumber(up[u], "id") == prevId) { at = up[u]; break; }
            double before = 0;
            // A warehouse deduction reads stockWarehouse. A shop deduction reads stockShop,
            // falling back to "stock" when that field is absent.
            string rawStock = fromWh ? JsonNumber(at, "stockWarehouse")
                                     : JsonNumber(at, "stockShop");
            if (rawStock.Length == 0 && !fromWh)
                rawStock = JsonNumber(at, "stock");
            double.TryParse(rawStock,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out before);
            // The live product index wins over the disk copy.
            double hqWh = double.NaN, hqShop = double.NaN;
            double after;
            // The index entry is used only when the index is ready and, if the disk product has an
            // id, that id matches. A barcode that resolves to a different product is ignored.
            lock (_prodIdxLock) {
                ProdLite fp = null;
                if (_prodIdxReady && _prodByBc != null) {
                    fp = FindProdLiteLocked(code, "");
                    string idS = JsonNumber(at, "id");
                    if (fp != null && idS.Length > 0 &&
                        fp.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            != idS)
                        fp = null;
                }
                // Because fp is updated in place below, a barcode repeated in one request also
                // continues from the already reduced index value.
                if (fp != null) before = fromWh ? fp.StockWh : fp.StockShop;
                if (fp != null) { hqWh = fp.StockWh; hqShop = fp.StockShop; }
                after = before;
                if (!isMove) {
                    // Floor at zero — an outbound can consume, never create
                    // negative stock.
                    after = StockFloor(before - tq);
                    if (fp != null) {
                        if (fromWh) fp.StockWh = after; else fp.StockShop = after;
                    }
                    if (fp != null) {
                        // A warehouse op logs shop stock as both before and after because only the
                        // warehouse level moves; a shop op logs the real before and after. A move
                        // changes no local stock.
                        if (fromWh) CodeStockOpLocked(fp,
                            CodeStockLineCode(it, code, fp), fp.StockShop,
                            fp.StockShop, "out-wh", uid);
                        else CodeStockOpLocked(fp,
                            CodeStockLineCode(it, code, fp), before, after,
                            "out", uid);
                    }
                }
            }
            string c0 = PrinterBridge.JsonStr(at, "barcode");
            if (!isMove) {
                // Invariant culture keeps '.' as the decimal separator in stored JSON.
                string cAfter = after.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                DateTime nb = DateTime.UtcNow;
                // Product timestamps are UTC with milliseconds and Z, while the document stamp
                // further down uses local time.
                string ts = nb.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                if (fromWh) {
                    at = PutJsonNumber(at, "stockWarehouse", cAfter);
                    at = PutJsonString(at, "updatedAt", ts);
                    at = PutJsonString(at, "stockUpdatedAt", ts);
                    // monShop is the index shop level, else the disk stockShop or stock value. The
                    // stocktake row shows the shop unchanged with a zero delta and then overrides
                    // stockWarehouse with the new value.
                    double monShop = !double.IsNaN(hqShop) ? hqShop
                        : ParseNum(JsonNumber(at,
                            JsonNumber(at, "stockShop").Length > 0
                                ? "stockShop" : "stock"));
                    // The shop fields on disk are refreshed from the index so the upsert does not
                    // write back a stale shop level.
                    if (!double.IsNaN(hqShop)) {
                        string cs2 = NumInv(hqShop);
                        at = PutJsonNumber(at, "stockShop", cs2);
                        at = PutJsonNumber(at, "stock", cs2);
                    }
                    up.Add(at);
                    stRows.Add(PutJsonNumber(
                        StocktakeLiveRow(at, monShop, 0, monShop),
                        "stockWarehouse", cAfter));
                } else {
                    at = PutJsonNumber(at, "stockShop", cAfter);
                    at = PutJsonNumber(at, "stock", cAfter);
                    // The warehouse level is refreshed from the index only when the product
                    // already carries that field.
                    if (!double.IsNaN(hqWh)
                            && JsonNumber(at, "stockWarehouse").Length > 0)
                        at = PutJsonNumber(at, "stockWarehouse",
                            NumInv(hqWh));
                    at = PutJsonString(at, "updatedAt", ts);
                    at = PutJsonString(at, "stockUpdatedAt", ts);
                    up.Add(at);
                    // The delta is the requested -qty even when after was floored at zero.
                    stRows.Add(StocktakeLiveRow(at, before, -tq, after));
                }
            } else {
                // Each transfer line carries from, to, barcode, name and qty, using the stored
                // barcode when present and the request code otherwise.
                Dictionary<string, object> li = new Dictionary<string, object>();
                li["from"] = meFrom;
                li["to"] = toShop;
                li["b"] = c0.Length > 0 ? c0 : code;
                li["n"] = PrinterBridge.JsonStr(at, "name");
                li["q"] = tq;
                chainItems.Add(li);
            }
            // For a move, after still equals before, so the item shows unchanged local stock.
            string ln = OutboundItemJson(at, it, tq, before, after);
            // The wh flag is spliced in by replacing the final '}' that OutboundItemJson always
            // ends with.
            if (fromWh) ln = ln.Substring(0, ln.Length - 1) + ",\"wh\":true}";
            lines.Add(ln);
            qty += tq;
        }
        // With no usable line, nothing is written and the miss list is returned.
        if (lines.Count == 0)
            return Json(200, "{\"ok\":false,\"error\":\"none\",\"miss\":"
                + JsonStrList(miss) + "}");
        if (isMove) {
            string cr;
            // A failed or throwing transfer creation stops the request before any document is
            // saved. An error "x" from the chain is reported as "chain_x".
            try { cr = ChainTrCreateJson(chainItems, "out"); }
            catch { cr = ""; }
            if (cr.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) {
                string ce = PrinterBridge.JsonStr(cr ?? "", "error");
                return Json(200, "{\"ok\":false,\"error\":"
                    + JsonQuote(ce.Length > 0 ? "chain_" + ce : "chain") + "}");
            }
            chainNo = PrinterBridge.JsonStr(cr, "no");
            string cn;
            // A missing target name is filled from the chain transfer names.
            if (toName.Length == 0 && ChainTrNames().TryGetValue(toShop, out cn))
                toName = cn ?? "";
        } else if (up.Count > 0) {
            // The upsert applies to the text read under _shopWriteLock, so no other shop write can
            // interleave.
            byte[] nf = ShopTicketSync.UpsertProducts(Encoding.UTF8.GetBytes(txt), up);
            WriteAtomic(f, nf);
        }
        DateTime nw = DateTime.Now;
        string stamp = nw.ToString("yyyy-MM-dd HH:mm:ss");
        string no;
        try {
            // PersistOutboundDoc takes _ckLock again. Monitor locks are re-entrant, so this nests
            // rather than blocks, and an empty number or an exception becomes 500.
            no = PersistOutboundDoc(reason, note, toShop, toName, chainNo,
                uid, user, dev, stamp, lines, out outJson);
        }
        catch { no = ""; outJson = ""; }
        if (no.Length == 0) return Json(500,
            "{\"ok\":false,\"error\":\"write\"}");
        // This exact text is remembered under the uid, so a retry receives it again with a dup
        // marker.
        resp = "{\"ok\":true,\"count\":" + lines.Count
            + ",\"qty\":" + qty.ToString(
                System.Globalization.CultureInfo.InvariantCulture)
            + ",\"number\":" + JsonQuote(no)
            + (chainNo.Length > 0 ? ",\"chainNo\":" + JsonQuote(chainNo) : "")
            + ",\"miss\":" + JsonStrList(miss)
            + ",\"doc\":" + outJson + "}";
        // Stored before the lock is released, so a concurrent retry with the same uid finds it.
        if (uid.Length > 0) RememberOutboundDoneLocked(uid, resp);
        // Ingest delta: products, stock rows and the outbound document.
        StringBuilder db0 = new StringBuilder();
        db0.Append("{\"products\":[").Append(string.Join(",", up.ToArray()));
        db0.Append("],\"stocks\":[").Append(string.Join(",", stRows.ToArray()));
        db0.Append("],\"outbounds\":[").Append(outJson).Append("]}");
        // shopName here holds the ingest delta JSON.
        shopName = db0.ToString();
        } finally { if (heldShopWrite) Monitor.Exit(_shopWriteLock); }
        } // lock (_ckLock)
        // Bring the product index and the live data in line with the new rows.
        if (up.Count > 0) {
            // Index patch errors are swallowed. _liveLock is taken only after _ckLock and
            // _shopWriteLock are released.
            try { PatchProdLites(up, stRows, null); } catch { }
            lock (_liveLock) {
                AdoptLiveProductsLocked(up);
                AdoptLiveStocksLocked(stRows);
                SaveLiveTicketsLocked();
            }
        }
        // The delta is sent even for a move, with empty products and stocks arrays.
        NotifyLiveIngest(shopName);
        string hubOut = HubKind();
        // Peers receive it only when products changed and this hub is not a slave; a slave does
        // not forward outbounds to a master here.
        if (hubOut != "slave" && up.Count > 0) {
            string push = shopName;
            ThreadPool.QueueUserWorkItem(delegate {
                try { PushIngestToPeers(push, ""); } catch { }
            });
        }
        return Json(200, resp);
    }

    // HQ-only gate: chain on, role hq, owner, chain licence.
    string OutboundChainCheck(string user, bool loop) {
        // Returns "" when every gate passes, otherwise a refusal code, and any exception maps to
        // "chain".
        try {
            ChainEnsureLoaded();
            string role; bool on;
            // Role and switch are read together under _chainLock so they form one consistent
            // snapshot.
            lock (_chainLock) { role = _chainRole; on = _chainOn; }
            if (!on || role != "hq") return "not_hq";
            if (!KbOwnerOk(user)) return "owner_only";
            if (!ChainLicOk()) return "chain_license";
            // Transfer data is loaded only after every gate has passed.
            ChainTrEnsureLoaded();
            return "";
        } catch { return "chain"; }
    }

    /// <summary>
    /// Writes product_id as 0 when the product has no id. The name falls back to the request item,
    /// and translated names are added only when non-empty. Cost appears only if positive and
    /// finite, with up to four decimals, so 1.234567 becomes 1.2346.
    /// </summary>
    static string OutboundItemJson(string obj, string it, double qty,
                                   double before, double after) {
        StringBuilder io = new StringBuilder();
        string pid = JsonNumber(obj, "id");
        io.Append("{\"product_id\":")
          .Append(pid.Length == 0 ? "0" : pid);
        io.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(
            PrinterBridge.JsonStr(obj, "barcode")));
        string nm = PrinterBridge.JsonStr(obj, "name");
        if (nm.Length == 0) nm = PrinterBridge.JsonStr(it, "name");
        io.Append(",\"name\":").Append(PrinterBridge.JsonQuote(nm));
        string[] nms = new string[] { "nameZh", "nameEs", "nameCa" };
        for (int j = 0; j < nms.Length; j++) {
            string v = PrinterBridge.JsonStr(obj, nms[j]);
            if (v.Length > 0)
                io.Append(",\"").Append(nms[j]).Append("\":")
                  .Append(PrinterBridge.JsonQuote(v));
        }
        io.Append(",\"qty\":").Append(qty.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        double cost; string cs = JsonNumber(obj, "cost");
        if (double.TryParse(cs,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out cost)
            && cost > 0 && !double.IsInfinity(cost))
            io.Append(",\"cost\":").Append(cost.ToString(
                "0.####", System.Globalization.CultureInfo.InvariantCulture));
        io.Append(",\"before\":").Append(before.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        io.Append(",\"after\":").Append(after.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        io.Append('}');
        return io.ToString();
    }

    /// <summary>
    /// Quotes at most the first 50 entries, so 70 missing barcodes are listed as 50.
    /// </summary>
    static string JsonStrList(List<string> l) {
        StringBuilder sb = new StringBuilder("[");
        for (int i = 0; i < l.Count && i < 50; i++) {
            if (i > 0) sb.Append(',');
            sb.Append(JsonQuote(l[i]));
        }
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// The first response stored for a uid wins, and the cache is FIFO-bounded: adding the 2001st
    /// uid evicts the oldest. Callers hold _ckLock.
    /// </summary>
    void RememberOutboundDoneLocked(string uid, string resp) {
        if (string.IsNullOrEmpty(uid) || _ckDoneByUid.ContainsKey(uid)) return;
        _ckDoneByUid[uid] = resp ?? "";
        _ckDoneOrder.Enqueue(uid);
        while (_ckDoneOrder.Count > 2000)
            _ckDoneByUid.Remove(_ckDoneOrder.Dequeue());
    }

    /// <summary>
    /// Returns "" for an unseen uid. A cached response gets "dup":true by rewriting its leading
    /// {"ok":true, prefix, which every stored response starts with.
    /// </summary>
    string OutboundDoneLocked(string uid) {
        string hit;
        if (_ckDoneByUid.TryGetValue(uid, out hit) && !string.IsNullOrEmpty(hit))
            return hit.Replace("{\"ok\":true,", "{\"ok\":true,\"dup\":true,");
        // After the cache misses, such as after eviction, outbounds.json is scanned for a matching
        // clientUid. The rebuilt response lacks miss and chainNo and is cached for next time.
        List<string> docs = ReadOutboundDocs();
        for (int i = 0; i < docs.Count; i++) {
            string d = docs[i];
            if (string.IsNullOrEmpty(d)) continue;
            if (ShopTicketSync.JsonStr(d, "clientUid") != uid) continue;
            List<string> lines = ShopTicketSync.ObjectsInArray(
                Encoding.UTF8.GetBytes(d), "items");
            double qty = 0; double q;
            for (int j = 0; j < lines.Count; j++)
                if (double.TryParse(JsonNumber(lines[j], "qty"),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out q))
                    qty += q;
            string js = "{\"ok\":true,\"count\":" + lines.Count
                + ",\"qty\":" + qty.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                + ",\"number\":" + JsonQuote(ShopTicketSync.JsonStr(d, "number"))
                + ",\"doc\":" + d + "}";
            RememberOutboundDoneLocked(uid, js);
            return js.Replace("{\"ok\":true,", "{\"ok\":true,\"dup\":true,");
        }
        return "";
    }

    /// <summary>
    /// A missing, unreadable or near-empty file yields an empty list.
    /// </summary>
    List<string> ReadOutboundDocs() {
        string f = OutboundsFile();
        if (!File.Exists(f)) return new List<string>();
        byte[] prev;
        if (!ReadStoreForWrite(f, out prev) || prev == null || prev.Length < 2)
            return new List<string>();
        return ShopTicketSync.ObjectsInArray(prev, "outbounds");
    }

    // Writes outbounds.json under _ckLock (numbering must be race-free).
    // Returns CK-yyyyMMdd-NNNN, "" on failure.
    string PersistOutboundDoc(string reason, string note, string toShop,
                              string toShopName, string chainNo,
                              string clientUid, string user, string device,
                              string stamp, List<string> items,
                              out string docJson) {
        docJson = "";
        lock (_ckLock) {
            string f = OutboundsFile();
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            byte[] prev = null;
            // An unreadable existing file aborts with "", before anything is written.
            if (File.Exists(f) && !ReadStoreForWrite(f, out prev)) return "";
            List<string> docs = prev != null && prev.Length > 2
                ? ShopTicketSync.ObjectsInArray(prev, "outbounds")
                : new List<string>();
            // A file that mentions "number" but parses to no documents is not overwritten, since
            // rewriting it would keep only the new document.
            if (docs.Count == 0 && prev != null &&
                    Encoding.UTF8.GetString(prev).IndexOf("\"number\"",
                        StringComparison.Ordinal) >= 0)
                return "";
            // The stamp's yyyy-MM-dd part becomes yyyyMMdd for the prefix.
            string day = stamp.Substring(0, 10).Replace("-", "");
            string pfx = "CK-" + day + "-";
            int mx = 0;
            // The next number follows the highest same-day sequence, compared case-insensitively:
            // if the day has 0007 and 0012, the new document gets 0013. Past 9999, the format
            // widens to five digits.
            for (int i = 0; i < docs.Count; i++) {
                string no = PrinterBridge.JsonStr(docs[i], "number");
                int v;
                if (no.StartsWith(pfx, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(no.Substring(pfx.Length), out v) && v > mx)
                    mx = v;
            }
            string number = pfx + (mx + 1).ToString("0000");
            // id is Unix time in UTC milliseconds, and uid adds six hex characters of a new GUID
            // to it.
            long md = ((long)(DateTime.UtcNow
                - new DateTime(1970, 1, 1, 0, 0, 0,
                    DateTimeKind.Utc)).TotalMilliseconds);
            StringBuilder d = new StringBuilder();
            d.Append("{\"id\":").Append(md);
            d.Append(",\"uid\":").Append(JsonQuote("ck-" +
                md.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 6)));
            d.Append(",\"number\":").Append(JsonQuote(number));
            d.Append(",\"reason\":").Append(JsonQuote(reason));
            if (note.Length > 0) d.Append(",\"note\":").Append(JsonQuote(note));
            if (toShop.Length > 0) d.Append(",\"toShop\":")
                .Append(JsonQuote(toShop));
            if (toShopName.Length > 0) d.Append(",\"toShopName\":")
                .Append(JsonQuote(toShopName));
            if (chainNo.Length > 0) d.Append(",\"chainNo\":")
                .Append(JsonQuote(chainNo));
            if (clientUid.Length > 0) d.Append(",\"clientUid\":")
                .Append(JsonQuote(clientUid));
            if (!string.IsNullOrEmpty(user))
                d.Append(",\"by\":").Append(JsonQuote(TrClip(user, 60)));
            if (device.Length > 0) d.Append(",\"device\":")
                .Append(JsonQuote(device));
            d.Append(",\"items\":[").Append(string.Join(",",
                items.ToArray())).Append(']');
            d.Append(",\"created_at\":").Append(JsonQuote(stamp)).Append('}');
            docJson = d.ToString();
            // The new document is placed first, so the file is newest first. Empty spans are
            // dropped, and only the outbounds array is written back.
            StringBuilder outu = new StringBuilder("{\"outbounds\":[");
            outu.Append(docJson);
            for (int i = 0; i < docs.Count; i++)
                if (!string.IsNullOrEmpty(docs[i]))
                    outu.Append(',').Append(docs[i]);
            outu.Append("]}");
            WriteAtomic(f, Encoding.UTF8.GetBytes(outu.ToString()));
            return number;
        }
    }

    // Read-only history page → {total,outbounds,month}
    string OutboundListJson(string nRaw, string offRaw) {
        // n defaults to 300 when missing, invalid or ≤ 0 and is capped at 2000, so 5000 becomes
        // 2000. An invalid or negative offset becomes 0.
        int n;
        if (!int.TryParse(nRaw ?? "", out n) || n <= 0) n = 300;
        if (n > 2000) n = 2000;
        int off;
        if (!int.TryParse(offRaw ?? "", out off) || off < 0) off = 0;
        List<string> docs;
        // Reading under _ckLock keeps the list from interleaving with numbering and writes.
        lock (_ckLock) { docs = ReadOutboundDocs(); }
        // total counts every parsed span, including empty ones that the page loop skips.
        StringBuilder sb = new StringBuilder(
            "{\"ok\":true,\"total\":" + docs.Count + ",\"outbounds\":[");
        int c = 0;
        for (int i = off; i < docs.Count && c < n; i++) {
            if (string.IsNullOrEmpty(docs[i])) continue;
            if (c++ > 0) sb.Append(',');
            sb.Append(docs[i]);
        }
        return sb.Append("],\"month\":").Append(OutboundMonthJson(docs))
            .Append('}').ToString();
    }

    // HQ target-shop picker: names from the chain transfer list.
    string OutboundShopsJson(string user, bool loop) {
        // A refusal is still ok:true, with hq false, the reason and no shops, so the picker can
        // explain why it is empty.
        string why = OutboundChainCheck(user, loop);
        if (why.Length > 0)
            return "{\"ok\":true,\"hq\":false,\"why\":" + JsonQuote(why)
                + ",\"shops\":[]}";
        string me = ChainMyShop();
        StringBuilder sb = new StringBuilder("{\"ok\":true,\"hq\":true,\"shops\":[");
        int c = 0;
        foreach (KeyValuePair<string, string> kv in ChainTrNames()) {
            // This shop is left out of its own target list.
            if (kv.Key == me) continue;
            if (c++ > 0) sb.Append(',');
            sb.Append("{\"shop\":").Append(JsonQuote(kv.Key))
              .Append(",\"name\":").Append(JsonQuote(kv.Value ?? ""))
              .Append('}');
        }
        return sb.Append("]}").ToString();
    }

    string HeldOutboundsFile() {
        return Path.Combine(_dataDir, "store", "held-outbounds.json");
    }

}
}
