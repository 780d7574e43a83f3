/*
 * The partial HttpHost class reports chain-sync conflicts, field differences and Stop-flagged
 * barcodes as JSON, applies or drops those entries on request, and queues local product changes
 * for pushing to members. State shared under _csLock includes _csConflict, _csConflictItem,
 * _csDiff, _csExc, _csOut, _csOutDel and _csLastT. Product lookups take _prodIdxLock, and price
 * records take _chainLock. Edits are flagged through CsMark and persisted by CsSaveNow. CsHqTick
 * drains the outgoing queue oldest first, in batches of 400, and removes only entries whose
 * timestamp did not change while they were being pushed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security;
using System.Windows.Forms;
using System.Net.Sockets;
using System.IO.Compression;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Builds one JSON object with three arrays: conflict, diff and stop. The whole build runs
        /// under _csLock, so the three arrays come from one consistent snapshot.
        /// </summary>
        private string CsListsJson(string kind)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true");
            lock (_csLock)
            {
                int count = 0;
                sb.Append(",\"conflict\":[");
                foreach (KeyValuePair<string, string> kv in _csConflict)
                {
                    // The cap is checked before count is incremented, so at most 500 entries are
                    // written and the rest are silently left out.
                    if (count >= 500) break;
                    if (count++ > 0) sb.Append(',');
                    // A conflict value holds tab-separated parts: the hq value, the local value
                    // and the local product id. Missing parts become "", so "A\tB" yields mine "B"
                    // and mineId "".
                    string[] parts = (kv.Value ?? "").Split('\t');
                    sb.Append("{\"bc\":").Append(JsonQuote(kv.Key))
                      .Append(",\"hq\":").Append(JsonQuote(parts[0]))
                      .Append(",\"mine\":").Append(JsonQuote(parts.Length > 1 ? parts[1] : ""))
                      .Append(",\"mineId\":").Append(JsonQuote(parts.Length > 2 ? parts[2] : ""))
                      .Append('}');
                }
                sb.Append("],\"diff\":[");
                count = 0;
                foreach (KeyValuePair<string, Dictionary<string, string>> kv in _csDiff)
                {
                    if (count >= 500) break;
                    if (count++ > 0) sb.Append(',');
                    sb.Append("{\"bc\":").Append(JsonQuote(kv.Key)).Append(",\"hq\":");
                    CsStrMap(sb, kv.Value);
                    sb.Append(",\"mine\":{");
                    // _prodIdxLock is taken while _csLock is held, which makes the nesting order
                    // _csLock then _prodIdxLock.
                    lock (_prodIdxLock)
                    {
                        ProdLite prod = FindProdLiteLocked(kv.Key, "");
                        bool first = true;
                        // When the product is missing or Gone, mine is written as an empty object
                        // {}.
                        if (prod != null && !prod.Gone)
                        {
                            // Only the keys from the hq map are emitted, so both sides of a diff
                            // entry show the same fields.
                            foreach (string field in kv.Value.Keys)
                            {
                                if (!first) sb.Append(',');
                                first = false;
                                sb.Append(JsonQuote(field)).Append(':').Append(JsonQuote(CsVal(prod, field)));
                            }
                        }
                    }
                    sb.Append("}}");
                }
                sb.Append("],\"stop\":[");
                count = 0;
                foreach (KeyValuePair<string, CsExc> kv in _csExc)
                {
                    // Entries without Stop are skipped before the cap check, so they do not count
                    // toward the 500.
                    if (!kv.Value.Stop) continue;
                    if (count >= 500) break;
                    if (count++ > 0) sb.Append(',');
                    string name = "";
                    double qty = 0d;
                    lock (_prodIdxLock)
                    {
                        ProdLite prod = FindProdLiteLocked(kv.Key, "");
                        if (prod != null && !prod.Gone)
                        {
                            name = prod.Name ?? "";
                            qty = prod.StockShop;
                        }
                    }
                    sb.Append("{\"bc\":").Append(JsonQuote(kv.Key))
                      .Append(",\"n\":").Append(JsonQuote(name))
                      .Append(",\"q\":").Append(CsNum(qty))
                      .Append('}');
                }
                sb.Append(']');
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Resolves diff entries for the given barcodes, or for every barcode when all is true.
        /// With keep, the hq values are copied into the exception's Own map instead of being
        /// applied. Otherwise they are patched through CsPatchFields, and done counts the patches
        /// that returned true.
        /// </summary>
        private HttpRes CsDiffUse(List<object> bcs, bool all, bool keep)
        {
            List<KeyValuePair<string, Dictionary<string, string>>> apply = new List<KeyValuePair<string, Dictionary<string, string>>>();
            lock (_csLock)
            {
                List<string> codes = new List<string>();
                if (all)
                {
                    // The keys are copied into a list first, because the loop below removes
                    // entries from _csDiff.
                    codes.AddRange(_csDiff.Keys);
                }
                else
                {
                    foreach (object item in bcs)
                    {
                        string code = WsS(item).Trim();
                        if (code.Length > 0) codes.Add(code);
                    }
                }
                foreach (string code in codes)
                {
                    Dictionary<string, string> fields;
                    // Unknown codes are ignored. A duplicate code finds nothing on its second
                    // pass, since the first pass removed it.
                    if (!_csDiff.TryGetValue(code, out fields)) continue;
                    // The diff is removed before the result is known, so a failed CsPatchFields
                    // does not put it back.
                    _csDiff.Remove(code);
                    if (keep)
                    {
                        CsExc exc;
                        if (!_csExc.TryGetValue(code, out exc))
                        {
                            exc = new CsExc();
                            _csExc[code] = exc;
                        }
                        foreach (KeyValuePair<string, string> field in fields)
                            exc.Own[field.Key] = field.Value;
                        continue;
                    }
                    apply.Add(new KeyValuePair<string, Dictionary<string, string>>(code, fields));
                }
                CsMark(false, true);
            }
            int done = 0;
            // Patching runs after _csLock is released, over the list collected above.
            foreach (KeyValuePair<string, Dictionary<string, string>> item in apply)
            {
                if (CsPatchFields(item.Key, item.Value)) done++;
            }
            // Saved even when nothing was patched or every patch failed.
            CsSaveNow(true);
            return Json(200, "{\"ok\":true,\"done\":" + done + "}");
        }

        /// <summary>
        /// Once a conflict exists for bc, it is removed whatever use says. Only use "hq" with
        /// stored item JSON rewrites the local product and records the hq price. Any other use
        /// leaves the product as it is, and 404 is returned when bc has no conflict.
        /// </summary>
        private HttpRes CsConflictUse(string bc, string use)
        {
            bc = (bc ?? "").Trim();
            string itemJson;
            string conflict;
            lock (_csLock)
            {
                if (!_csConflict.TryGetValue(bc, out conflict))
                    return Json(404, "{\"ok\":false,\"error\":\"none\"}");
                _csConflictItem.TryGetValue(bc, out itemJson);
                _csConflict.Remove(bc);
                _csConflictItem.Remove(bc);
                CsMark(false, true);
            }
            if (use == "hq" && !string.IsNullOrEmpty(itemJson))
            {
                Dictionary<string, object> item = WsParse(itemJson) as Dictionary<string, object>;
                Dictionary<string, object> fields = WsGet(item, "f") as Dictionary<string, object>;
                string[] parts = (conflict ?? "").Split('\t');
                int mineId;
                // The local product id comes from the third tab part and must parse as an int,
                // otherwise the call answers 409.
                if (fields == null || parts.Length < 3 || !int.TryParse(parts[2], out mineId))
                    return Json(409, "{\"ok\":false,\"error\":\"gone\"}");
                ProdLite prod;
                lock (_prodIdxLock)
                {
                    // The product is looked up by id rather than by barcode, so the row targets
                    // the exact local product named in the conflict.
                    prod = FindProdLiteLocked("", mineId.ToString(CultureInfo.InvariantCulture));
                }
                if (prod == null || prod.Gone)
                    return Json(409, "{\"ok\":false,\"error\":\"gone\"}");

                StringBuilder row = new StringBuilder();
                // The upsert row carries the local id and, when present, the uid, with the barcode
                // set to the conflicted bc.
                row.Append("{\"importUpsert\":true,\"id\":").Append(prod.Id.ToString(CultureInfo.InvariantCulture))
                   .Append(",\"barcode\":").Append(JsonQuote(bc));
                if (!string.IsNullOrEmpty(prod.Uid))
                    row.Append(",\"uid\":").Append(JsonQuote(prod.Uid));
                List<string> suppliers = new List<string>();
                foreach (string field in CsFields)
                {
                    // Fields the item lacks are not written into the row.
                    if (WsGet(fields, field) == null) continue;
                    string value = WsStr(fields, field);
                    if (field == "sup")
                        value = CsMapSupplier(value, WsStr(fields, "supn"), suppliers);
                    CsAppendField(row, field, value, bc);
                }
                row.Append(",\"updatedAt\":")
                   .Append(JsonQuote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)))
                   .Append('}');
                if (suppliers.Count > 0)
                    CsIngestRaw("{\"suppliers\":[" + string.Join(",", suppliers.ToArray()) + "]}");
                List<string> rows = new List<string>();
                rows.Add(row.ToString());
                ChainIngestRows(rows);
                lock (_chainLock)
                {
                    ChainPrice price;
                    // The price record is created when bc has none yet.
                    if (!_chainPrices.TryGetValue(bc, out price))
                    {
                        price = new ChainPrice();
                        price.Bc = bc;
                        _chainPrices[bc] = price;
                    }
                    price.HasHq = true;
                    price.Missing = false;
                    // The hq price is replaced only when the item has p, rounded to 2 decimals, so
                    // 3.456 becomes 3.46.
                    if (WsGet(item, "p") != null)
                        price.Hq = Math.Round(WsNum(item, "p"), 2);
                    ChainMarkLocked(false, true, false);
                }
            }
            CsSaveNow(true);
            return Json(200, "{\"ok\":true}");
        }

        /// <summary>
        /// Clears the Stop flag on bc's exception. With act "own" it also sets Off and, when the
        /// chain price has an hq value but no custom value, fixes the custom price at the current
        /// local price. Other act values only clear Stop.
        /// </summary>
        private HttpRes CsStopAct(string bc, string act)
        {
            bc = (bc ?? "").Trim();
            lock (_csLock)
            {
                CsExc exc;
                if (!_csExc.TryGetValue(bc, out exc) || !exc.Stop)
                    return Json(404, "{\"ok\":false,\"error\":\"none\"}");
                exc.Stop = false;
                if (act == "own") exc.Off = true;
                // The exception is dropped once Empty reports true, so cleared entries do not
                // linger in _csExc.
                if (exc.Empty) _csExc.Remove(bc);
                CsMark(false, true);
            }
            if (act == "own")
            {
                lock (_chainLock)
                {
                    ChainPrice price;
                    // An existing custom price is never overwritten here.
                    if (_chainPrices.TryGetValue(bc, out price) && price.HasHq && !price.HasCustom)
                    {
                        lock (_prodIdxLock)
                        {
                            ProdLite prod = FindProdLiteLocked(bc, "");
                            if (prod != null && !prod.Gone)
                            {
                                price.HasCustom = true;
                                // The custom price is rounded to 2 decimals, so 9.999 becomes 10.
                                price.Custom = Math.Round(prod.Price, 2);
                            }
                        }
                        ChainMarkLocked(false, true, false);
                    }
                }
            }
            CsSaveNow(true);
            return Json(200, "{\"ok\":true}");
        }

        /// <summary>
        /// Restores the outgoing queue from c. It merges into the existing _csOut and _csOutDel
        /// without clearing them first.
        /// </summary>
        private void CsLoadOut(Dictionary<string, object> c)
        {
            // The cast truncates any fraction of the stored number.
            _csLastT = (long)WsNum(c, "lastT");
            Dictionary<string, object> outMap = WsGet(c, "out") as Dictionary<string, object>;
            if (outMap != null)
            {
                foreach (KeyValuePair<string, object> kv in outMap)
                    _csOut[kv.Key] = (long)WsNum(outMap, kv.Key);
            }
            foreach (object item in WsArr(WsGet(c, "outDel")))
            {
                string code = WsS(item);
                if (code.Length > 0) _csOutDel.Add(code);
            }
        }

        /// <summary>
        /// Writes lastT, out and outDel in the shape CsLoadOut reads. The leading comma means an
        /// object must already be open in sb.
        /// </summary>
        private void CsWriteOut(StringBuilder sb)
        {
            sb.Append(",\"lastT\":").Append(_csLastT.ToString(CultureInfo.InvariantCulture)).Append(",\"out\":{");
            bool first = true;
            foreach (KeyValuePair<string, long> kv in _csOut)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append("},\"outDel\":[");
            first = true;
            foreach (string code in _csOutDel)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(code));
            }
            sb.Append(']');
        }

        /// <summary>
        /// Hands out strictly increasing millisecond stamps. With _csLastT at 1000, a clock reading
        /// of 1000 gives 1001, and a later reading of 999 gives 1002.
        /// </summary>
        private long CsNextTLocked()
        {
            long t = ChainNowMs();
            if (t <= _csLastT) t = _csLastT + 1L;
            _csLastT = t;
            return t;
        }

        /// <summary>
        /// Queues bc with a fresh stamp. It takes no lock itself while it changes the shared queue.
        /// </summary>
        private void CsOutAddLocked(string bc, bool del)
        {
            _csOut[bc] = CsNextTLocked();
            // A later non-delete removes bc from _csOutDel, so the newest call decides whether a
            // delete marker is sent.
            if (del)
                _csOutDel.Add(bc);
            else
                _csOutDel.Remove(bc);
            CsMark(true, false);
        }

        /// <summary>
        /// Writes one item as b, t, and f holding every CsFields value, followed by p and, only
        /// when withCost, c. Both prices pass through ChainMoney.
        /// </summary>
        private void CsItemJson(StringBuilder sb, ProdLite p, long t, bool withCost, ChSupMap sups)
        {
            string barcode = (p.Barcode ?? "").Trim();
            sb.Append("{\"b\":").Append(JsonQuote(barcode))
              .Append(",\"t\":").Append(t.ToString(CultureInfo.InvariantCulture))
              .Append(",\"f\":{");
            bool first = true;
            foreach (string field in CsFields)
            {
                string value = CsVal(p, field);
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(field)).Append(':').Append(JsonQuote(value));
                // supn is added right after sup, and only when sups is present and the supplier
                // resolves to a non-empty name.
                if (field == "sup" && value.Length > 0 && sups != null)
                {
                    string key = ChProdSupKey(sups, value);
                    string name = key.Length > 0 ? ChSupName(sups, key, "") : "";
                    if (name.Length > 0)
                        sb.Append(",\"supn\":").Append(JsonQuote(name));
                }
            }
            sb.Append("},\"p\":").Append(ChainMoney(p.Price));
            if (withCost)
                sb.Append(",\"c\":").Append(ChainMoney(p.Cost));
            sb.Append('}');
        }

        private bool CsHqCostSync()
        {
            lock (_chainLock)
            {
                return _chainCostSync;
            }
        }

        private void CsHqTick()
        {
            // CsPfHqTick runs on every tick, even when the queue is empty.
            CsPfHqTick();
            List<KeyValuePair<string, long>> pending = new List<KeyValuePair<string, long>>();
            HashSet<string> deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_csLock)
            {
                if (_csOut.Count == 0) return;
                // The queue is copied so the slow push can run without holding _csLock.
                foreach (KeyValuePair<string, long> kv in _csOut) pending.Add(kv);
                foreach (string code in _csOutDel) deleted.Add(code);
            }
            List<string[]> members = CsMemberList();
            // With no members, the whole queue is discarded and nothing is sent.
            if (members.Count == 0)
            {
                lock (_csLock)
                {
                    _csOut.Clear();
                    _csOutDel.Clear();
                    CsMark(true, false);
                }
                return;
            }
            // When the index is not ready, the queue is kept for a later tick.
            if (!_prodIdxReady) return;
            // Pending entries are sorted by stamp, so the oldest changes go out first.
            pending.Sort((x, y) => x.Value.CompareTo(y.Value));
            bool withCost = CsHqCostSync();
            ChSupMap sups = null;
            // A failed supplier lookup leaves sups null, and the items are sent without supn.
            try { sups = ChSuppliers(); } catch { }

            // The pending list goes out in batches of 400, so 950 entries are sent as 400, 400 and
            // 150.
            for (int start = 0; start < pending.Count; start += 400)
            {
                int size = Math.Min(400, pending.Count - start);
                StringBuilder items = new StringBuilder();
                int n = 0;
                lock (_prodIdxLock)
                {
                    for (int idx = start; idx < start + size; idx++)
                    {
                        string code = pending[idx].Key;
                        ProdLite prod = FindProdLiteLocked(code, "");
                        if (n > 0) items.Append(',');
                        n++;
                        // A missing, Gone or delete-queued barcode is sent as a del marker
                        // carrying its queued stamp.
                        if (prod == null || prod.Gone || deleted.Contains(code))
                        {
                            items.Append("{\"b\":").Append(JsonQuote(code))
                                 .Append(",\"t\":").Append(pending[idx].Value.ToString(CultureInfo.InvariantCulture))
                                 .Append(",\"del\":1}");
                        }
                        else
                        {
                            CsItemJson(items, prod, pending[idx].Value, withCost, sups);
                        }
                    }
                }
                List<string[]> msgs = new List<string[]>();
                string payload = ",\"items\":[" + items + "]";
                // The same payload goes to every member, addressed by member[0].
                foreach (string[] member in members)
                    msgs.Add(new string[] { member[0], "prod", payload });
                bool[] results = CsPushMsgs(msgs);
                foreach (bool ok in results)
                {
                    // Any failed push ends the tick. This batch and the later ones stay queued,
                    // earlier batches are already removed, and no save runs on this path.
                    if (!ok) return;
                }
                lock (_csLock)
                {
                    for (int idx = start; idx < start + size; idx++)
                    {
                        long t;
                        // An entry is removed only if its stamp is unchanged. A barcode re-queued
                        // during the push has a newer stamp, so it stays for the next tick.
                        if (_csOut.TryGetValue(pending[idx].Key, out t) && t == pending[idx].Value)
                        {
                            _csOut.Remove(pending[idx].Key);
                            _csOutDel.Remove(pending[idx].Key);
                        }
                    }
                    CsMark(true, false);
                }
            }
            // Saved only after every batch has been pushed successfully.
            CsSaveNow(true);
        }
    }
}
