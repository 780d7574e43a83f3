/*
 * Keeps a host-side list of price alert items, keyed with "D:" or "L:" plus a product id, together
 * with a per-product markup table and a tail setting, all guarded by _paLock. Stocktake prices,
 * passive refreshes from the product index, hand-print reports and the POST ops of
 * HandlePriceAlerts all change that list. Each change is followed by PaSaveSoon outside the lock,
 * and each reply is built by PaStateJsonLocked. In these methods _paLock and _prodIdxLock are
 * taken in turn rather than nested, with the needed values copied into local lists or arrays
 * between the two. The closing helpers build auto-minmax file paths, read the clock, and format,
 * parse and clean numbers and text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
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
        #region 【价格提醒 / 打价提醒】2026-06-27

        /// <summary>
        /// Returns the price text to use for a stocktake row. It is priceRaw unchanged unless
        /// PaDecideLocked sets tip, in which case it is the decided price formatted by PaMoney. Any
        /// exception inside also falls back to priceRaw.
        /// </summary>
        private string PaStocktakePrice(ProdLite hit, string priceRaw, string costRaw)
        {
            if (hit == null) return priceRaw;
            try
            {
                lock (_paLock)
                {
                    PaEnsureLoadedLocked();
                    // A product whose Id is zero or negative gets an empty id and passes through
                    // untouched.
                    var id = hit.Id > 0 ? hit.Id.ToString(CultureInfo.InvariantCulture) : "";
                    if (id.Length == 0) return priceRaw;
                    double markup;
                    // TryGetValue leaves markup at 0 when the product has no entry, which sends it
                    // down the no-markup branch below.
                    _paMarkup.TryGetValue(id, out markup);
                    bool hasCost = !string.IsNullOrEmpty(costRaw);
                    bool hasPrice = !string.IsNullOrEmpty(priceRaw);
                    // 无 pal：叫一次，不平算兜底
                    if (!(markup > 0) && PaFindLocked("D:" + id) == null)
                    {
                        // Without a markup and without an open "D:" item, the price is only
                        // recorded. That happens only when a price was given, and a missing cost
                        // falls back to the product's stored cost. A save is scheduled only when
                        // PaNotePriceLocked reports a change.
                        if (hasPrice && PaNotePriceLocked(id, hit.Uid, hit.Barcode,
                            hit.Name, hit.Price, PaParse(priceRaw), hit.Cost,
                            hasCost ? PaParse(costRaw) : hit.Cost, 0, "stocktake", "s60", false))
                            PaSaveSoon();
                        return priceRaw;
                    }
                    // With neither cost nor price there is nothing to compare, so nothing is
                    // decided.
                    if (!hasCost && !hasPrice) return priceRaw;
                    // lows and lifts are passed by ref to satisfy PaDecideLocked; their values are
                    // not read afterwards.
                    int lows = 0, lifts = 0;
                    bool tip;
                    double newPrice = PaDecideLocked(id, hit.Uid, hit.Barcode, hit.Name,
                        hit.Cost, hit.Price, hasCost, PaParse(costRaw),
                        hasPrice, PaParse(priceRaw), markup, false, "stocktake", "s60",
                        out tip, ref lows, ref lifts, false /*palSess*/, false /*isRep*/);
                    // PaDecideLocked signals changes through _paDirtyAlerts rather than through
                    // its return value, so the flag decides whether to save.
                    if (_paDirtyAlerts) PaSaveSoon();
                    return tip ? PaMoney(newPrice) : priceRaw;
                }
            }
            catch { }
            return priceRaw;
        }

        /// <summary>
        /// Brings open items in line with current prices from the product index in three phases:
        /// collect under _paLock, look up under _prodIdxLock, then apply under _paLock. Unless
        /// force is set, a call within KbQuietTicks of the last one returns at once.
        /// </summary>
        private void PaRefreshFromIndex(bool force)
        {
            long now = DateTime.UtcNow.Ticks;
            if (!force && (now - Interlocked.Read(ref _paRefreshTicks)) < KbQuietTicks) return;
            // The timestamp is stamped before the readiness check, so a call made while the index
            // is not ready still restarts the quiet window.
            Interlocked.Exchange(ref _paRefreshTicks, now);
            if (!_prodIdxReady) return;
            var keys = new List<string>();
            var ids = new List<string>();
            var barcodes = new List<string>();
            // Items touched in the last 15 seconds are left alone. An item whose At does not parse
            // counts as old and is included.
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-15);
            lock (_paLock)
            {
                PaEnsureLoadedLocked();
                for (int i = 0; i < _paItems.Count; i++)
                {
                    PaItem it = _paItems[i]; if (it == null || it.Id.Length == 0) continue;
                    DateTime when;
                    if (!DateTime.TryParse(it.At, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)
                        || when <= cutoff)
                    { keys.Add(it.Key); ids.Add(it.Id); barcodes.Add(it.Barcode ?? ""); }
                }
            }
            if (keys.Count == 0) return;
            // These arrays are indexed in parallel with keys, ids and barcodes.
            var priceById = new double[keys.Count];
            var hitById = new bool[keys.Count];
            lock (_prodIdxLock)
            {
                for (int ki = 0; ki < keys.Count; ki++)
                {
                    // Looks the product up by id first. The barcode fallback is rejected when it
                    // finds a product with a positive id that differs from the item's, so a
                    // barcode now used by another product cannot supply the price.
                    ProdLite l = FindProdLiteLocked("", ids[ki]);
                    if (l == null && barcodes[ki].Length > 0)
                    {
                        l = FindProdLiteLocked(barcodes[ki], ids[ki]);
                        if (l != null && l.Id > 0 && l.Id.ToString(CultureInfo.InvariantCulture) != ids[ki]) l = null;
                    }
                    // Gone products and products with no positive price leave the item as it is.
                    if (l != null && !l.Gone && l.Price > 0) { priceById[ki] = l.Price; hitById[ki] = true; }
                }
            }
            bool changed = false;
            lock (_paLock)
            {
                for (int ki = 0; ki < keys.Count; ki++)
                {
                    if (!hitById[ki]) continue;
                    // The item is fetched again because it may have been dropped or replaced while
                    // the lock was released; the id check guards against a replaced entry.
                    PaItem it = PaFindLocked(keys[ki]); if (it == null || it.Id != ids[ki]) continue;
                    double p = priceById[ki];
                    // For a down suggestion, reaching the suggested price (within 0.004) settles
                    // it. Otherwise the current price becomes the baseline. With NewPrice 9.90, an
                    // index price of 9.90 drops the item, while 10.50 against OldPrice 10.00 sets
                    // OldPrice to 10.50.
                    if (it.Kind == "down")
                    {
                        if (p <= it.NewPrice + 0.004) { PaDropLocked(it.Key); changed = true; }
                        else if (Math.Abs(p - it.OldPrice) > 0.004) { it.OldPrice = p; changed = true; }
                        continue;
                    }
                    if (Math.Abs(p - it.OldPrice) < 0.004)
                    {
                        // Back to 旧价 without more scans — stop asking (same as PC).
                        PaDropLocked(it.Key); changed = true; continue;
                    }
                    // 手工打印已覆盖：被动刷新绝不补叫
                    if (PaHandPrintedLocked(it.Id, p)) { PaDropLocked(it.Key); changed = true; continue; }
                    // Follows a further price move. With OldPrice 10 and NewPrice 12, an index
                    // price of 11 makes NewPrice 11 with Kind "up", and 9 makes it "label".
                    if (Math.Abs(p - it.NewPrice) > 0.004)
                    {
                        it.NewPrice = p; it.Reason = "price";
                        it.Kind = p > it.OldPrice + 0.004 ? "up" : "label";
                        changed = true;
                    }
                }
                if (changed) PaTouchLocked();
            }
            if (changed) PaSaveSoon();
        }
        /// <summary>
        /// Pulls quoted strings from the first bracketed array after a "keys" token by scanning
        /// quote pairs up to the first ']'. Escapes are not interpreted. For
        /// {"keys":["L:12","D:7"]} it returns L:12 and D:7. Empty strings and strings of 64 or more
        /// characters are skipped.
        /// </summary>
        private static List<string> PaKeysOf(string raw)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(raw)) return list;
            int ki = raw.IndexOf("\"keys\"", StringComparison.Ordinal); if (ki < 0) return list;
            int lb = raw.IndexOf('[', ki); if (lb < 0) return list;
            int rb = raw.IndexOf(']', lb); if (rb < 0) return list;
            int p = lb + 1;
            while (p < rb)
            {
                int q1 = raw.IndexOf('"', p); if (q1 < 0 || q1 >= rb) break;
                int q2 = raw.IndexOf('"', q1 + 1); if (q2 < 0 || q2 > rb) break;
                string k = raw.Substring(q1 + 1, q2 - q1 - 1);
                if (k.Length > 0 && k.Length < 64) list.Add(k);
                p = q2 + 1;
            }
            return list;
        }

        /// <summary>
        /// Handles labels printed by hand. The body is either an object with an "items" array or a
        /// single item. For each item with a resolved id, the printed price is recorded and the
        /// matching "L:" item is dropped when no price was sent or the price equals its NewPrice.
        /// The reply carries the item count n and the number dropped.
        /// </summary>
        private HttpRes PaHandPrinted(string raw)
        {
            List<string> items;
            try
            {
                if (PaHas(raw, "items")) items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(raw), "items");
                else items = new List<string> { raw };
            }
            catch { items = new List<string>(); }
            // At most 500 items are handled; the rest are discarded before any work.
            if (items.Count > 500) items.RemoveRange(500, items.Count - 500);
            int n = items.Count;
            var ids = new string[n]; var prices = new double[n]; var hasPrice = new bool[n];
            // Tries to build the index on demand. If that fails, the ids are used as sent and
            // barcode-only items are skipped later.
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            for (int i = 0; i < n; i++)
            {
                string o = items[i] ?? "";
                // An id of "0" counts as absent, so only the barcode can identify the product.
                string id = PaGet(o, "id"); if (id == "0") id = "";
                string bc = PaGet(o, "barcode").Trim();
                string pr = PaGet(o, "price");
                hasPrice[i] = pr.Length > 0; prices[i] = PaParse(pr);
                if (_prodIdxReady && (bc.Length > 0 || id.Length > 0))
                {
                    lock (_prodIdxLock)
                    {
                        var l = FindProdLiteLocked(bc, id);
                        // The index id replaces the sent one, which gives barcode-only items an id
                        // that matches the "L:" keys.
                        if (l != null && !l.Gone && l.Id > 0) id = l.Id.ToString(CultureInfo.InvariantCulture);
                    }
                }
                ids[i] = id;
            }
            var dropped = 0;
            lock (_paLock)
            {
                PaEnsureLoadedLocked();
                for (int i = 0; i < n; i++)
                {
                    if (string.IsNullOrEmpty(ids[i])) continue;
                    if (hasPrice[i])
                        PaNoteHandPrintLocked(ids[i], prices[i]);
                    PaItem it = PaFindLocked("L:" + ids[i]); if (it == null) continue;
                    // A label printed at a different price stays open. With NewPrice 12.00,
                    // printing 11.50 keeps it and printing 12.00 drops it.
                    if (hasPrice[i] && Math.Abs(it.NewPrice - prices[i]) >= 0.004) continue;
                    if (PaDropLocked(it.Key)) dropped++;
                }
                if (dropped > 0) PaTouchLocked();
            }
            if (dropped > 0) PaSaveSoon();
            return Json(200, "{\"ok\":true,\"n\":" + n + ",\"dropped\":" + dropped + "}");
        }

        /// <summary>
        /// Serves the price alert API, and only on a host; a slave gets 409. GET returns either
        /// batch markups (mks), a single markup and the tail (mk or bc), or the full state. POST
        /// dispatches on the body's op field.
        /// </summary>
        private HttpRes HandlePriceAlerts(string method, HttpReq req)
        {
            if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"not_host\"}");
            string qsl = req == null ? "" : (req.Path ?? "");
            if (method == "GET")
            {
                string mks = QueryVal(qsl, "mks");
                if (mks.Length > 0) return PaMarkupsBatch(mks);
                string mk = QueryVal(qsl, "mk"), bc = QueryVal(qsl, "bc");
                if (mk.Length > 0 || bc.Length > 0)
                {
                    string id = mk;
                    // When mk is missing or "0", the id is resolved from the barcode through the
                    // index, if the index is ready.
                    if (_prodIdxReady && (id.Length == 0 || id == "0"))
                    {
                        lock (_prodIdxLock)
                        {
                            var l = FindProdLiteLocked(bc, mk);
                            if (l != null && l.Id > 0) id = l.Id.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    double mp = 0;
                    int tl;
                    lock (_paLock)
                    {
                        PaEnsureLoadedLocked();
                        if (id.Length > 0) _paMarkup.TryGetValue(id, out mp);
                        tl = _paTail;
                    }
                    return Json(200, "{\"ok\":true,\"id\":" + PrinterBridge.JsonQuote(id) +
                        ",\"markup\":" + PaNum(mp) + ",\"tail\":" + tl + "}");
                }
                string revq = QueryVal(qsl, "rev");
                // A request without rev forces a refresh; a polling request with rev goes through
                // the refresh throttle.
                try { PaRefreshFromIndex(revq.Length == 0); } catch { }
                lock (_paLock)
                {
                    PaEnsureLoadedLocked();
                    // PaStateJsonLocked receives false only when the client's rev equals the
                    // current _paRev.
                    bool unchanged = revq.Length > 0
                        && revq == _paRev.ToString(CultureInfo.InvariantCulture);
                    return Json(200, PaStateJsonLocked(!unchanged));
                }
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");

            string bodyTxt = BodyText(req == null ? null : req.Body);
            // The body size is checked in characters after decoding, with a limit of 2 MB.
            if (bodyTxt.Length > 2 * 1024 * 1024) return Json(413, "{\"ok\":false,\"error\":\"too large\"}");
            string op = PaGet(bodyTxt, "op");
            string psrc = req != null && !string.IsNullOrEmpty(req.DeviceKind) ? req.DeviceKind : "";
            if (op == "tail")
            {
                int t = (int)PaParse(PaGet(bodyTxt, "tail"));
                // Only 5 and 9 are accepted. _paRev moves only on a real change, but a save and
                // the full state follow either way.
                if (t != 5 && t != 9) return Json(400, "{\"ok\":false,\"error\":\"tail\"}");
                lock (_paLock)
                {
                    PaEnsureLoadedLocked();
                    if (_paTail != t) { _paTail = t; _paRev++; _paDirtyAlerts = true; }
                }
                PaSaveSoon();
                lock (_paLock) { return Json(200, PaStateJsonLocked(true)); }
            }
            if (op == "palon")
            {
                string t = PaGet(bodyTxt, "on");
                // The value must be the literal text true or false; anything else gets 400.
                if (t != "true" && t != "false")
                    return Json(400, "{\"ok\":false,\"error\":\"on\"}");
                lock (_paLock)
                {
                    PaEnsureLoadedLocked();
                    int next = t == "true" ? 1 : 0;
                    // Switching off, or switching on while PaOnCached reports off, removes every
                    // item except "down" ones, including null entries. _paByKey is then rebuilt
                    // from the remaining list so the two stay in step.
                    if (next == 0 || !PaOnCached())
                    {
                        _paItems.RemoveAll(x => x == null || x.Kind != "down");
                        _paByKey.Clear();
                        for (int pi = 0; pi < _paItems.Count; pi++) _paByKey[_paItems[pi].Key] = _paItems[pi];
                    }
                    _paOn = next;
                    _paRev++; _paDirtyAlerts = true;
                }
                PaSaveSoon();
                lock (_paLock) return Json(200, PaStateJsonLocked(true));
            }
            if (op == "markup")
            {
                // Without a usable id, the product is looked up through the index by the body's
                // "barcode" value.
                string id = PaGet(bodyTxt, "id"); if (id.Length == 0) id = PaGet(bodyTxt, "id");
                string uid = PaGet(bodyTxt, "barcode");
                if (id.Length == 0 || id == "0")
                {
                    if (_prodIdxReady)
                    {
                        lock (_prodIdxLock)
                        {
                            var l = FindProdLiteLocked(uid, "");
                            if (l != null && l.Id > 0) id = l.Id.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
                if (id.Length == 0 || id == "0") return Json(400, "{\"ok\":false,\"error\":\"id\"}");
                string mk = PaGet(bodyTxt, "markup");
                double mk2 = PaParse(mk);
                // Markup text that parses to 0 but is not made only of zeros and dots is rejected.
                // For example, "abc" gets 400, while "0.00" clears the markup.
                if (mk.Length > 0 && mk2 == 0 && (mk.Trim().Trim(new char[] { '0', '.' }).Length > 0)) return Json(400, "{\"ok\":false,\"error\":\"markup\"}");
                if (mk2 != 0 && !PaMarkupOk(mk2)) return Json(400, "{\"ok\":false,\"error\":\"markup\"}");
                double dsOld = PaParse(PaGet(bodyTxt, "oldPrice"));
                double dsNew = PaParse(PaGet(bodyTxt, "newPrice"));
                double dsOldCost = PaParse(PaGet(bodyTxt, "oldCost"));
                double dsNewCost = PaParse(PaGet(bodyTxt, "newCost"));
                string dsName = PaGet(bodyTxt, "name");
                string dsUid = PaGet(bodyTxt, "uid");
                lock (_paLock)
                {
                    PaEnsureLoadedLocked();
                    double use; _paMarkup.TryGetValue(id, out use);
                    // A non-positive markup counts as 0, which removes the stored entry. With a
                    // stored 1.3, sending 1.3 changes nothing and sending 0 removes it.
                    bool changed = Math.Abs((mk2 > 0 ? mk2 : 0) - use) > 0.000001;
                    if (changed) { if (mk2 > 0) _paMarkup[id] = mk2; else _paMarkup.Remove(id); _paDirtyMarkups = true; }
                    bool costRose = dsNewCost > dsOldCost + 0.00001;
                    // A price change is recorded only when both prices are sent and differ by at
                    // least 0.004. It is tagged "markup" when the markup changed and the cost did
                    // not rise, and "edit" otherwise.
                    if (PaHas(bodyTxt, "newPrice") && PaHas(bodyTxt, "oldPrice")
                        && Math.Abs(dsNew - dsOld) >= 0.004)
                    {
                        PaNotePriceLocked(id, dsUid, uid, dsName, dsOld, dsNew, dsOldCost, dsNewCost, mk2,
                            (changed && !costRose) ? "markup" : "edit",
                            psrc, false /*金额复算不算连涨/连降*/);
                        // 成本原因优先：有成本上涨的暂存改价未付，绝不能因为“本来是降价”就删掉，
                        // 也不能因为顺手打了平算而删掉 —— 那样成本原因永远刷不出来（client-172）。
                        // 判据看备案原价：成本没变（!costRose）且改价率是 0 或没有原因备案（!changed）
                        // 才是“完全确认”，该删的留给前端每次打印调用的 op=done 来办。
                        if (mk2 > 0 && dsNew > dsOld + 0.004 && !costRose && !changed)
                        {
                            if (PaDropLocked("D:" + id)) PaTouchLocked();
                        }
                    }
                }
                PaSaveSoon();
                lock (_paLock) return Json(200, PaStateJsonLocked(true));
            }

            var keys = PaKeysOf(bodyTxt);
            // A "printed" op without a keys array but with barcode, id or items goes to the
            // hand-print path.
            if (op == "printed" && keys.Count == 0
                && (PaHas(bodyTxt, "barcode") || PaHas(bodyTxt, "id") || PaHas(bodyTxt, "items")))
                return PaHandPrinted(bodyTxt);
            if (op == "printed" || op == "done")
            {
                lock (_paLock)
                {
                    PaEnsureLoadedLocked();
                    bool ch = false;
                    for (int i = 0; i < keys.Count; i++)
                    {
                        // "printed" acts only on "L:" keys and also clears the hand-print record
                        // for the id after the prefix; "done" drops any key. With keys L:12 and
                        // D:7, "printed" drops only L:12 and forgets the record for 12.
                        if (op == "printed" && !keys[i].StartsWith("L:", StringComparison.Ordinal)) continue;
                        if (op == "printed") _paHandPrinted.Remove(keys[i].Substring(2));
                        if (PaDropLocked(keys[i])) ch = true;
                    }
                    if (ch) PaTouchLocked();
                }
                PaSaveSoon();
                lock (_paLock) return Json(200, PaStateJsonLocked(true));
            }

            // 批量打“降价”标签
            if (op == "lower")
            {
                // Selects the listed "D:" items that carry a positive suggested price. Other keys
                // are ignored.
                var sel = new List<PaItem>();
                lock (_paLock)
                {
                    PaEnsureLoadedLocked();
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (!keys[i].StartsWith("D:", StringComparison.Ordinal)) continue;
                        PaItem it = PaFindLocked(keys[i]);
                        if (it != null && it.NewPrice > 0) sel.Add(it);
                    }
                }
                if (sel.Count == 0)
                {
                    lock (_paLock) return Json(200, PaStateJsonLocked(true));
                }

                // Capture pre-change old prices so the 已改 banner can show 旧价/新价.
                var prevOld = new double[sel.Count];
                var prevOldCost = new double[sel.Count];
                // When an "L:" item already exists, its old price and cost stay the baseline;
                // otherwise the down item's own old values are used.
                var prevExisted = new bool[sel.Count];
                lock (_paLock)
                {
                    for (int i = 0; i < sel.Count; i++)
                    {
                        PaItem lab = PaFindLocked("L:" + sel[i].Id);
                        if (lab != null)
                        {
                            prevExisted[i] = true;
                            prevOld[i] = lab.OldPrice;
                            prevOldCost[i] = lab.OldCost;
                        }
                        else { prevOld[i] = sel[i].OldPrice; prevOldCost[i] = sel[i].OldCost; }
                    }
                }

                // Builds one ingest body that upserts each selected product with its suggested
                // price and the same updatedAt. The id is written as a number when it parses as an
                // int, and quoted otherwise.
                string now = PaNow();
                var sb = new StringBuilder();
                sb.Append("{\"importUpsert\":true,\"products\":[");
                for (int i = 0; i < sel.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"importUpsert\":true,\"id\":");
                    int n;
                    if (int.TryParse(sel[i].Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) sb.Append(n);
                    else sb.Append(PrinterBridge.JsonQuote(sel[i].Id));
                    if (sel[i].Barcode.Length > 0) sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(sel[i].Barcode));
                    if (sel[i].Uid.Length > 0) sb.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(sel[i].Uid));
                    sb.Append(",\"price\":").Append(PaMoney(sel[i].NewPrice));
                    sb.Append(",\"updatedAt\":").Append(PrinterBridge.JsonQuote(now));
                    sb.Append('}');
                }
                sb.Append("]}");
                // The price update runs in-process as a loopback request from a pc. On an
                // exception or a non-200 result, the reply is 503 and no alert item has been
                // touched yet.
                var inReq = new HttpReq();
                inReq.Method = "POST"; inReq.Path = "/api/ingest";
                inReq.Body = Encoding.UTF8.GetBytes(sb.ToString());
                inReq.RemoteIp = IPAddress.Loopback;
                inReq.DeviceKind = "pc";
                HttpRes inRes;
                try { inRes = HandleIngest(inReq); } catch { inRes = null; }
                if (inRes == null || inRes.Code != 200) return Json(503, "{\"ok\":false,\"error\":\"ingest\"}");

                var keysJson = new StringBuilder();
                var noLabelJson = new StringBuilder();
                lock (_paLock)
                {
                    for (int i = 0; i < sel.Count; i++)
                    {
                        PaItem sd = sel[i];
                        PaDropLocked(sd.Key);           // the crossed 建议降价 goes away
                        string nkey = "L:" + sd.Id;
                        // 标签 == 已改（旧价==新价）：直接清掉 banner，不出现。
                        if (prevExisted[i] && Math.Abs(prevOld[i] - sd.NewPrice) < 0.004)
                        {
                            PaDropLocked(nkey);
                            if (noLabelJson.Length > 0) noLabelJson.Append(',');
                            noLabelJson.Append(PrinterBridge.JsonQuote(sd.Key));
                            continue;
                        }
                        // With alerts off, the down item is still dropped, but no label item is
                        // created or returned.
                        if (!PaOnCached()) continue;
                        PaItem li = PaFindLocked(nkey);
                        // A new label item takes the captured baseline. An existing one is
                        // re-based only when it existed at capture time, and its other fields are
                        // overwritten below.
                        if (li == null) { li = new PaItem(); li.Key = nkey; li.OldPrice = prevOld[i]; li.OldCost = prevOldCost[i]; PaAddLocked(li); }
                        else if (prevExisted[i])
                        {
                            li.OldPrice = prevOld[i];
                            li.OldCost = prevOldCost[i];
                        }
                        if (keysJson.Length > 0) keysJson.Append(',');
                        keysJson.Append(PrinterBridge.JsonQuote(nkey));
                        li.Kind = "label";
                        li.Id = sd.Id; li.Uid = sd.Uid; li.Barcode = sd.Barcode; li.Name = sd.Name;
                        li.NewPrice = sd.NewPrice; li.NewCost = sd.NewCost; li.Markup = sd.Markup;
                        li.At = now; li.Reason = "lower"; li.Src = psrc; li.Auto = false;
                    }
                    PaTouchLocked();
                }
                PaSaveSoon();
                string jm;
                lock (_paLock) jm = PaStateJsonLocked(true);
                // Splices labelKeys (the "L:" keys to print) and noLabel (the "D:" keys that
                // needed no label) in front of the state object's own fields. For example, one
                // label for 12 gives {"labelKeys":["L:12"],"noLabel":[], followed by the state.
                if (jm.Length > 0 && jm[0] == '{')
                    jm = "{\"labelKeys\":[" + keysJson.ToString() + "],\"noLabel\":[" + noLabelJson.ToString() + "]," + jm.Substring(1);
                return Json(200, jm);
            }
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }
        /// <summary>
        /// Returns the positive markups for a comma-separated id list. Ids are trimmed, empty ones
        /// and ones over 40 characters are skipped, repeats are skipped, and the loop stops after
        /// 1000 distinct ids. For "5, 7,5" where only 5 has a markup, items holds just "5".
        /// </summary>
        private HttpRes PaMarkupsBatch(string idsRaw)
        {
            string[] seg = (idsRaw ?? "").Split(',');
            var sb = new StringBuilder(256);
            lock (_paLock)
            {
                PaEnsureLoadedLocked();
                sb.Append("{\"ok\":true,\"tail\":").Append(_paTail).Append(",\"items\":{");
                var seen = new HashSet<string>(StringComparer.Ordinal);
                bool firstI = true;
                int cnt = 0;
                for (int i = 0; i < seg.Length; i++)
                {
                    string id = seg[i].Trim();
                    if (id.Length == 0 || id.Length > 40) continue;
                    if (!seen.Add(id)) continue;
                    if (++cnt > 1000) break;
                    double mk;
                    if (!_paMarkup.TryGetValue(id, out mk) || mk <= 0) continue;
                    if (!firstI) sb.Append(',');
                    firstI = false;
                    sb.Append(PrinterBridge.JsonQuote(id)).Append(':').Append(PaNum(mk));
                }
                sb.Append("}}");
            }
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// A plain text search for the quoted key anywhere in the row, not a JSON parse.
        /// </summary>
        private static bool PaRowHasNoPal(string row)
        {
            return !string.IsNullOrEmpty(row) && row.IndexOf("\"noPal\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Reads the noPal flag and removes the key from row so it is not stored with the rest.
        /// When the key is absent, row is left as it is and the result is false.
        /// </summary>
        private static bool PaTakeNoPal(ref string row)
        {
            if (!PaRowHasNoPal(row)) return false;
            bool no = PaFlag(row, "noPal");
            row = DropJsonObjectKey(row, "noPal");
            return no;
        }

        private string AmCfgFile() { return Path.Combine(StoreDir(), "auto-minmax.cfg"); }
        private string AmHandFile() { return Path.Combine(StoreDir(), "auto-minmax-hand.txt"); }
        private string AmRunsFile() { return Path.Combine(StoreDir(), "auto-minmax-runs.txt"); }
        /// <summary>
        /// The id goes straight into the file name.
        /// </summary>
        private string AmRunFile(string id) { return Path.Combine(StoreDir(), "auto-minmax-run-" + id + ".txt"); }

        /// <summary>
        /// AmTestNow replaces the clock when set; otherwise local time is used.
        /// </summary>
        internal static DateTime AmClock() { return AmTestNow ?? DateTime.Now; }

        private static string AmNow()
        {
            return AmClock().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static string AmNum(double v)
        {
            // Whole numbers read back without a trailing ".0"
            if (Math.Abs(v - Math.Round(v)) < 0.000000001)
                return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            // Other values are rounded to at most three decimals, for example 2.5 to "2.5" and
            // 1.23456 to "1.235".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Strips whitespace and surrounding quotes and treats a comma as the decimal point, so
        /// "\"2,5\"" gives 2.5. Empty, unparseable, NaN or infinite input returns dflt.
        /// </summary>
        private static double AmParse(string s, double dflt)
        {
            s = (s ?? "").Trim().Trim('"');
            if (s.Length == 0) return dflt;
            double x;
            if (!double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return dflt;
            if (double.IsNaN(x) || double.IsInfinity(x)) return dflt;
            return x;
        }

        /// <summary>
        /// Tabs and line breaks become spaces so the value stays on one line and holds no tab.
        /// </summary>
        private static string AmClean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        #endregion
    }
}
