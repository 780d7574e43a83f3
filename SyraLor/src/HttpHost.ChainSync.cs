/*
 * Serves the chain-sync HTTP endpoint and keeps the company-level sync bookkeeping behind it. GET
 * requests return JSON snapshots. POST operations are split into two groups: some are open to LAN
 * devices, and the rest need a loopback caller plus the owner password. The sync flags, the
 * per-barcode exception map, conflicts, pending HQ diffs and the outbox are shared state guarded
 * by _csLock, and CsExcJson and CsLoadExc persist them as a matching pair. After product rows are
 * ingested, CsNoteIngestRows queues changed barcodes on the HQ side and records local edits as
 * exceptions on a branch. CsRestore undoes those exceptions and writes the base values back
 * through CsPatchFields, which builds an importUpsert row and ingests it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor {
public sealed partial class HttpHost{
        /// <summary>
        /// Checks run in a fixed order: both stores are loaded, the POST body is size-checked and
        /// parsed, the method is checked, and slave hubs are refused. Only then is the op
        /// dispatched. A GET returns inside the read block, so no GET can reach the write
        /// operations further down.
        /// </summary>
        private HttpRes HandleChainSync(HttpReq req, string method, bool loop) {
                ChainEnsureLoaded();
                CsEnsureLoaded();
                
                string op = (QueryVal(req.Path, "op") ?? "").Trim();
                Dictionary<string, object> b=null;
                if (method == "POST") {
                        // A missing body or one over 4,194,304 bytes is rejected before any
                        // parsing.
                        if (req.Body == null || req.Body.Length > 4 * 1024 * 1024) return Json(400, "{\"ok\":false,\"error\":\"size\"}");
                        b=WsParse(BodyText(req.Body)) as Dictionary<string, object>;
                        if (b == null) return Json(400, "{\"ok\":false,\"error\":\"bad_json\"}");
                        // The op from the body overrides the query op only when it is non-empty.
                        if (WsStr(b, "op").Length > 0) op = WsStr(b, "op");
                } else if (method != "GET") return Json(405, "{\"ok\":false}");
                // Slave hubs are refused for reads as well as writes.
                if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"slave\"}");
                // ── LAN 读 ──
                if (method=="GET") {
                        HttpHost.HttpRes gr;
                        // An empty or unknown GET op falls through to the general state snapshot.
                        // The stk op prefers the bcs parameter and falls back to bc.
                        if (op == "marks") gr = Json(200, CsMarksJson(QueryVal(req.Path, "bc") ?? "", QueryVal(req.Path, "id") ?? ""));
                        else if (op == "stk") gr = Json(200, CsStkJson(QueryVal(req.Path, "bcs") ?? QueryVal(req.Path, "bc") ?? ""));
                        else if (op == "lists") gr = Json(200, CsListsJson(QueryVal(req.Path, "kind") ?? ""));
                        else if (op == "inbsus") gr = Json(200, CsInbSusJson());
                        else if (op == "dlv") gr = Json(200, CsDlvListJson()); else if (op == "pricepre") gr = Json(200, CsPricePreJson(QueryVal(req.Path, "cost") == "1")); else if (op == "priceundolist") gr = Json(200, CsPriceUndoListJson()); else gr = Json(200, CsStateJson());
                        // Every read response is marked NoStore so that callers never get a cached
                        // snapshot.
                        gr.NoStore = true; return gr;
                }
                // setOff is true whenever the body has an "off" key, even {"off":false}. A body
                // without that key restores fields instead.
                if (op == "restore") return CsRestore(WsStr(b, "bc"), WsStr(b, "f"), WsBool(b, "off"), !(WsGet(b, "off") == null));
                // 收货：放行 LAN 的门店设备
                if (op == "inbcheck") return CsInbCheck(b);
                if (op == "inbrec") return CsInbRecord(b);
                if (op == "inbok") return CsInbOverride(b);
                if (op == "dlvrcv") return CsDlvReceive(b, req); if (op == "dlvnew") return CsDlvCreate(b);
                // Every op below this line is host-only. Moving an op above it opens that op to
                // LAN devices.
                if (!loop) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                // The owner password is checked only after the loopback test, so LAN callers are
                // turned away without a password check.
                if (!ChainOwnerPasswordOk(WsStr(b, "password"))) return Json(403, "{\"ok\":false,\"error\":\"bad_password\"}");
                if (op == "opts") {
                        // A non-null result from the gate is returned as the rejection. Flags
                        // whose keys are absent keep their current values.
                        var bad = CsPriceOptsGate(b); if (bad != null) return bad;
                        lock (_csLock) {
                                if (WsGet(b, "prodSync") != null) _csProdSync = WsBool(b, "prodSync");
                                if (WsGet(b, "priceSync") != null) _csPriceSync = WsBool(b, "priceSync");
                                if (WsGet(b, "costSync") != null) _csCostSync = WsBool(b, "costSync");
                                CsMark(true, false);
                        }
                        // The state is saved and then _csWake is signalled, so the waiting worker
                        // runs with the new flags.
                        CsSaveNow(true); _csWake.Set();
                        return Json(200, CsStateJson());
                } else if (op == "priceundo") return CsPriceUndo(WsStr(b, "id"));
                else if (op == "diffuse") return CsDiffUse(WsArr(WsGet(b, "bcs")), WsBool(b, "all"), WsBool(b, "keep"));
                else if (op == "conflict") return CsConflictUse(WsStr(b, "bc"), WsStr(b, "use"));
                else if (op == "stopact") return CsStopAct(WsStr(b, "bc"), WsStr(b, "act"));
                else if (op == "presync") {
                        // The response is the current state and does not wait for the presync to
                        // finish.
                        CsAskPresync(true);
                        return Json(200, CsStateJson());
                } else if (op == "pfpause") {
                        lock (_csLock) { _csPfPaused = WsBool(b, "pause"); CsMark(true, false); }
                        return Json(200, CsStateJson());
                } else if (op == "inbsusset") return CsInbSusSet(WsStr(b, "id"), WsStr(b, "act"));
                // Any POST op that matches none of the branches above gets a 400 "op" error.
                return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        /// <summary>
        /// The role is read before locking. All counters from the shared maps and the outbox come
        /// from one _csLock section, so they describe the same moment. The price-rule, inbound and
        /// delivery counts are appended after the lock is released. A typical result is
        /// {"ok":true,"role":"branch","prodSync":true,...,"outbox":3,...}.
        /// </summary>
        private string CsStateJson() {
            var j = new StringBuilder();
            var role = CsRole();
            lock (_csLock) {
                j.Append("{\"ok\":true,\"role\":").Append(JsonQuote(role))
                    .Append(",\"prodSync\":").Append(_csProdSync ? "true" : "false")
                    .Append(",\"priceSync\":").Append(_csPriceSync ? "true" : "false")
                    .Append(",\"costSync\":").Append(_csCostSync ? "true" : "false")
                    .Append(",\"exc\":").Append(_csExc.Count)
                    .Append(",\"conflicts\":").Append(_csConflict.Count)
                    .Append(",\"diffs\":").Append(_csDiff.Count)
                    .Append(",\"stops\":").Append(CsStopCountLocked())
                    .Append(",\"outbox\":").Append(_csOut.Count);
                CsPfStateJson(j, role);
            }
            CsPriceRuleStateJson(j, role);
            j.Append(",\"inbSus\":").Append(CsInbSusCount());
            j.Append(",\"dlvWait\":").Append(CsDlvWaitCount()); // 门店待核：工作区角标的后台计数
            j.Append('}');
            return j.ToString();
        }

        /// <summary>
        /// Merges into the existing maps without clearing them. Exception entries with an empty key
        /// or a non-object value are skipped. Exceptions that end up Empty are dropped, and so are
        /// diffs with no fields. Conflict values are converted through WsS.
        /// </summary>
        private void CsLoadExc(Dictionary<string, object> j) {
                var exc = WsGet(j, "exc") as Dictionary<string, object>;
                if (exc != null) foreach (var kv in exc) { var o = kv.Value as Dictionary<string, object>; if (o == null || kv.Key.Length == 0) continue;
                        var e = new CsExc { Off = WsBool(o, "off"), Stop = WsBool(o, "stop") };
                        var own = WsGet(o, "own") as Dictionary<string, object>;
                        if (own != null) foreach (var kv2 in own) e.Own[kv2.Key] = WsS(kv2.Value);
                        if (!e.Empty) _csExc[kv.Key] = e;
                }
                var cf = WsGet(j, "conflict") as Dictionary<string, object>;
                if (cf != null) foreach (var kv in cf) _csConflict[kv.Key] = WsS(kv.Value);
                var ci = WsGet(j, "conflictItem") as Dictionary<string, object>;
                if (ci != null) foreach (var kv in ci) _csConflictItem[kv.Key] = WsS(kv.Value);
                var df = WsGet(j, "diff") as Dictionary<string, object>;
                if (df != null) foreach (var kv in df) { var m = kv.Value as Dictionary<string, object>; if (m == null) continue;
                        var dm = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var kv2 in m) dm[kv2.Key] = WsS(kv2.Value);
                        if (dm.Count > 0) _csDiff[kv.Key] = dm;
                }
        }

        /// <summary>
        /// Writes the same shape that CsLoadExc reads, tagged "v":1. Exceptions are skipped when
        /// Empty. Only true flags and a non-empty Own map are written, because the loader treats
        /// missing keys as false or empty. For example, "123" with Off set and Own {n:"Cola"}
        /// becomes "123":{"off":true,"own":{"n":"Cola"}}.
        /// </summary>
        private string CsExcJson() {
                var j = new StringBuilder(_csExc.Count * 60 + 64);
                j.Append("{\"v\":1,\"exc\":{"); bool first = true;
                foreach (var kv in _csExc) { if (kv.Value.Empty) continue; if (!first) j.Append(','); first = false;
                        j.Append(JsonQuote(kv.Key)).Append(":{"); bool comma = false;
                        if (kv.Value.Off) { j.Append("\"off\":true"); comma = true; }
                        if (kv.Value.Stop) { if (comma) j.Append(','); j.Append("\"stop\":true"); comma = true; }
                        if (kv.Value.Own.Count > 0) { if (comma) j.Append(','); j.Append("\"own\":"); CsStrMap(j, kv.Value.Own); }
                        j.Append('}');
                }
                j.Append("},\"conflict\":"); CsStrMap(j, _csConflict);
                j.Append(",\"conflictItem\":"); CsStrMap(j, _csConflictItem);
                j.Append(",\"diff\":{"); first = true;
                foreach (var kv in _csDiff) { if (!first) j.Append(','); first = false;
                        j.Append(JsonQuote(kv.Key)).Append(':'); CsStrMap(j, kv.Value);
                }
                j.Append("}}");
                return j.ToString();
        }

        /// <summary>
        /// Writes a flat JSON object of strings. A null value is written as "".
        /// </summary>
        private static void CsStrMap(StringBuilder sb, Dictionary<string, string> m) {
                sb.Append('{'); bool first = true;
                foreach (var kv in m) { if (!first) sb.Append(','); first = false;
                        sb.Append(JsonQuote(kv.Key)).Append(':').Append(JsonQuote(kv.Value ?? ""));
                }
                sb.Append('}');
        }

        /// <summary>
        /// Counts exceptions that have Stop set. CsStateJson calls it while holding _csLock.
        /// </summary>
        private int CsStopCountLocked() {
                int n = 0;
                foreach (var e in _csExc.Values) if (e.Stop) n++;
                return n;
        }

        /// <summary>
        /// Returns "" for null, otherwise trims and then cuts to at most max characters.
        /// </summary>
        private static string CsClip(string s, int max) {
                s = (s ?? "").Trim();
                return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Normalizes barcode lists so they can be compared as plain strings. Codes are trimmed,
        /// codes that are empty or longer than 64 characters are skipped without counting, and at
        /// most 20 are kept in their original order, joined by newlines. For example, [" A ", "",
        /// "B"] gives "A\nB".
        /// </summary>
        private static string CsCodesText(string[] codes) {
                if (codes == null || codes.Length == 0) return "";
                var keep = new List<string>();
                for (int i = 0; i < codes.Length && keep.Count < 20; i++) {
                        string c = (codes[i] ?? "").Trim();
                        if (c.Length > 0 && c.Length <= 64) keep.Add(c);
                }
                return string.Join("\n", keep.ToArray());
        }

        /// <summary>
        /// Formats with up to three decimals in invariant culture: 1.5 gives "1.5", 2.0 gives "2"
        /// and 0.12345 gives "0.123".
        /// </summary>
        private static string CsNum(double v) {
                return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        // 图片引用：只有 http(s) 或 yun 形态才带上；其余（如本机相对名）返回空。

        private static string CsImgRef(string img) {
                // An empty reference or one longer than 400 characters yields "".
                img = (img ?? "").Trim();
                if (img.Length == 0 || img.Length > 400) return "";
                return (img.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || img.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || img.StartsWith("yun:", StringComparison.OrdinalIgnoreCase) || img.IndexOf("/yun/", StringComparison.OrdinalIgnoreCase) >= 0) ? img : "";
        }

        /// <summary>本机档案的一个同步字段值。</summary>

        private static string CsVal(ProdLite p, string f) {
                // Gives each field code a normalized string, so a comparison with CsRowVal is a
                // plain string equality. An empty string stands for the default. The pack quantity
                // appears only when above 1, net content is written as "qty|unit" (0.5 kg gives
                // "0.5|kg"), and the no-discount flag is "1" or "". Unknown codes give "".
                switch (f) {
                        case "n": return CsClip(p.Name, StkExtraDays);
                        case "nz": return CsClip(p.NameZh, StkExtraDays);
                        case "ne": return CsClip(p.NameEs, StkExtraDays);
                        case "cat": return CsClip(p.Category, ProdCodeMaxLen);
                        case "sub": return CsClip(p.Sub, ProdCodeMaxLen);
			case "sup": return IsUnassignedSupplierToken(p.Supplier) ? "" : CsClip(p.Supplier, ProdCodeMaxLen);
                        case "codes": return CsCodesText(p.Codes);
                        case "pk": return p.PackQty > 1 ? p.PackQty.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                        case "net": return p.NetQty > 0 && !string.IsNullOrEmpty(p.NetUnit) ? (CsNum(p.NetQty) + "|" + p.NetUnit) : "";
                        case "img": return CsImgRef(p.Image);
                        case "nd": return p.NoDiscount ? "1" : "";
			case "zn": return ZnText(p.Zones);
                }
                return "";
        }

        /// <summary>行里带出的某一字段值；行里没有这一字段时返回 null。</summary>

        private static string CsRowVal(string row, string f, string bc) {
                // Uses the same normalization as CsVal. A null return means the row does not carry
                // the field, and callers skip it. The codes field is detected by a substring
                // search for "codes". An image that is present but empty also returns null. The
                // no-discount field reads the bare JSON token, so "true" or "1" gives "1" and any
                // other present value gives "".
                switch (f) {
                        case "n": return JsonHasField(row, "name") ? CsClip(PaGet(row, "name"), StkExtraDays) : null;
                        case "nz": return JsonHasField(row, "nameZh") ? CsClip(PaGet(row, "nameZh"), StkExtraDays) : null;
                        case "ne": return JsonHasField(row, "nameEs") ? CsClip(PaGet(row, "nameEs"), StkExtraDays) : null;
                        case "cat": return JsonHasField(row, "category") ? CsClip(PaGet(row, "category"), ProdCodeMaxLen) : null;
                        case "sub": return JsonHasField(row, "subcategory") ? CsClip(PaGet(row, "subcategory"), ProdCodeMaxLen) : null;
			case "sup": if (JsonHasField(row, "supplier")) { string sp = PaGet(row, "supplier"); return IsUnassignedSupplierToken(sp) ? "" : CsClip(sp, ProdCodeMaxLen); } return null;
                        case "codes": return row.IndexOf("\"codes\"", StringComparison.Ordinal) >= 0 ? CsCodesText(ParseCodesJson(row, bc)) : null;
                        case "pk": if (JsonHasField(row, "packQty")) { int pk = ParsePackQty(PaGet(row, "packQty")); return pk > 1 ? pk.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""; } return null;
                        case "net": { if (!JsonHasField(row, "netQty")) return null; double nq = PaParse(PaGet(row, "netQty")); string nu = PaGet(row, "netUnit"); return nq > 0 && nu.Length > 0 ? (CsNum(nq) + "|" + nu) : ""; }
                        case "img": { if (!JsonHasField(row, "image")) return null; string im = PaGet(row, "image"); return im.Length > 0 ? CsImgRef(im) : null; }
                        case "nd": { string bv = ShopTicketSync.JsonBare(row, "noDiscount"); if (bv.Length == 0) return null; return (bv == "true" || bv == "1") ? "1" : ""; }
			case "zn": return ZnHasField(row) ? ZnText(ZnParse(row)) : null;
                }
                return null;
        }

        /// <summary>
        /// Turns a normalized field value back into a JSON property. An empty supplier is written
        /// as "00", and an empty pack quantity as 1. A net value without a '|' after its first
        /// character becomes netQty 0 with an empty unit. An empty image is left out. netQty is
        /// inserted unquoted, so "0.5|kg" gives ,"netQty":0.5,"netUnit":"kg".
        /// </summary>
        private static void CsAppendField(StringBuilder r, string f, string v, string bc) {
                v = v ?? "";
                switch (f) {
                        case "n": r.Append(",\"name\":").Append(JsonQuote(v)); break;
                        case "nz": r.Append(",\"nameZh\":").Append(JsonQuote(v)); break;
                        case "ne": r.Append(",\"nameEs\":").Append(JsonQuote(v)); break;
                        case "cat": r.Append(",\"category\":").Append(JsonQuote(v)); break;
                        case "sub": r.Append(",\"subcategory\":").Append(JsonQuote(v)); break;
			case "sup": r.Append(",\"supplier\":").Append(JsonQuote(v.Length > 0 ? v : "00")); break;
                        case "codes": { var arr = new List<string>(); foreach (var x in v.Split('\n')) { if (x.Trim().Length > 0) arr.Add(x.Trim()); } r.Append(",\"codes\":").Append(CodesJsonArray(arr.ToArray())); break; }
                        case "pk": r.Append(",\"packQty\":").Append(v.Length > 0 ? v : "1"); break;
                        case "net": { int bar = v.IndexOf('|'); if (bar > 0) r.Append(",\"netQty\":").Append(v.Substring(0, bar)).Append(",\"netUnit\":").Append(JsonQuote(v.Substring(bar + 1))); else r.Append(",\"netQty\":0,\"netUnit\":\"\""); break; }
                        case "img": if (v.Length > 0) r.Append(",\"image\":").Append(JsonQuote(v)); break;
                        case "nd": r.Append(",\"noDiscount\":").Append(v == "1" ? "true" : "false"); break;
			case "zn": r.Append(",\"zones\":").Append(ZnArrayJson(v)); break;
                }
        }

        /// <summary>本机已跟随这一条（有总部价或有例外）吗；持 _chainLock 读。</summary>

        private bool CsFollowedLocked(string bc) {
                ChainPrice cp;
                // A barcode counts as followed when it has an HQ price or has any exception entry,
                // even one that only sets Off.
                if (_chainPrices.TryGetValue(bc, out cp) && cp.HasHq) return true;
                return _csExc.ContainsKey(bc);
        }

        /// <summary>商品行入库后的公司级记账：总部端为有改动的条码记运单，门店端把本地改动记为例外。</summary>

        private void CsNoteIngestRows(List<string> products, HttpReq req) {
                // Nothing is recorded when chain mode is off, when there are no rows, when rows
                // come from a "chain" device, when the role is empty, or when the product index is
                // not ready.
                if (!_chainOn || products == null || products.Count == 0) return;
                string fromKind = req == null ? "" : (req.DeviceKind ?? "");
                if (fromKind == "chain") return; // 主机之间互传的镜子不记
                var comp = CsRole();
                if (comp.Length == 0) return;
                CsEnsureLoaded();
                if (!_prodIdxReady) return;
                bool wake = false;
                for (int i = 0; i < products.Count; i++) {
                        string row = products[i];
                        if (string.IsNullOrEmpty(row)) continue;
                        string bc = PaGet(row, "barcode").Trim();
                        // An id of "0" is treated as no id, so the lookup goes by barcode.
                        string id = PaGet(row, "id"); if (id == "0") id = "";
                        bool del = PaFlag(row, "deleted");
                        ProdLite p = null; string[] fv = null;
                        lock (_prodIdxLock) {
                                p = FindProdLiteLocked(bc, id);
                                if (p != null && p.Gone) p = null; // 已删除的档案按不存在算
                                // The matching record's field values are copied into fv while
                                // _prodIdxLock is held. The comparisons below then run against
                                // this snapshot without holding the lock. A row without a barcode
                                // takes the record's barcode.
                                if (p != null) { if (bc.Length == 0) bc = (p.Barcode ?? "").Trim(); fv = new string[CsFields.Length]; for (int k = 0; k < CsFields.Length; k++) fv[k] = CsVal(p, CsFields[k]); }
                        }
                        // Rows whose barcode is still empty, or longer than 64 characters, are
                        // skipped.
                        if (bc.Length == 0 || bc.Length > 64) continue;
                        if (comp == "hq") {
                                // On HQ, a deletion or a row with no matching record always counts
                                // as a change. Otherwise any carried field that differs from the
                                // record does. The outbox is told a deletion only when a known
                                // record is being deleted.
                                bool ch = del || p == null;
                                if (!ch) for (int k = 0; k < CsFields.Length && !ch; k++) { string v = CsRowVal(row, CsFields[k], bc); if (v != null && v != fv[k]) ch = true; }
                                if (ch) { lock (_csLock) CsOutAddLocked(bc, del && p != null); wake = true; }
                        } else if (comp == "branch" && p != null && !del) {
                                bool fl;
                                lock (_chainLock) fl = CsFollowedLocked(bc);
                                if (!fl) continue;
                                lock (_csLock) {
                                        _csExc.TryGetValue(bc, out var e);
                                        if (e != null && e.Off) continue;
                                        _csDiff.TryGetValue(bc, out var dif);
                                        bool ch = false;
                                        // For each carried field there are two cases. If an Own
                                        // entry exists and the row value equals it, the edit has
                                        // been reverted and the entry is removed; a different
                                        // value leaves the entry as it is. Otherwise, when the row
                                        // differs from the record, Own stores the base value to
                                        // restore rather than the new local value. For example, a
                                        // record named "Cola" and a row named "Cola Zero" give
                                        // Own["n"]="Cola", and a later row named "Cola" clears
                                        // that entry.
                                        for (int k = 0; k < CsFields.Length; k++) {
                                                string f = CsFields[k];
                                                string v = CsRowVal(row, f, bc);
                                                if (v == null) continue;
                                                if (e != null && e.Own.TryGetValue(f, out var own)) {
                                                        if (v == own) { e.Own.Remove(f); ch = true; } // 又改回去 ≡ 去登记
                                                } else if (v != fv[k]) {
                                                        string baseV = fv[k];
                                                        if (dif != null && dif.TryGetValue(f, out var dv)) {
                                                                // 挂着总部值时以它为基准，并从待定区取下
                                                                baseV = dv; dif.Remove(f); if (dif.Count == 0) _csDiff.Remove(bc);
                                                        }
                                                        // If the row matches the pending HQ value, that diff
                                                        // was consumed above and no exception is recorded.
                                                        if (v == baseV) continue;
                                                        if (e == null) { e = new CsExc(); _csExc[bc] = e; }      // 登记“我的例外”
                                                        e.Own[f] = baseV;
                                                        ch = true;
                                                }
                                        }
                                        // An exception left with no flags and no Own fields is
                                        // removed, so the barcode does not stay followed through
                                        // an empty entry.
                                        if (e != null && e.Empty) _csExc.Remove(bc);
                                        if (ch) CsMark(false, true);
                                }
                        }
                }
                // The worker is signalled once after all rows, and only if HQ queued something.
                if (wake) _csWake.Set();
        }

        /// <summary>某条码的公司级标记快照。</summary>

        private string CsMarksJson(string bc, string id) {
                // Any role other than branch, or an empty barcode, gets only ok and role.
                bc = (bc ?? "").Trim();
                var comp = CsRole();
                var j = new StringBuilder();
                j.Append("{\"ok\":true,\"role\":").Append(JsonQuote(comp));
                if (comp != "branch" || bc.Length == 0) { j.Append('}'); return j.ToString(); }
                bool fl;
                lock (_chainLock) fl = CsFollowedLocked(bc);
                ChainPrice cp; lock (_chainLock) { _chainPrices.TryGetValue(bc, out cp); }
                j.Append(",\"bc\":").Append(JsonQuote(bc)).Append(fl ? ",\"followed\":true" : ",\"followed\":false");
                // hqPrice is written only when an HQ price exists, and custom only when a custom
                // price exists as well.
                if (cp != null && cp.HasHq) { j.Append(",\"hqPrice\":").Append(ChainMoney(cp.Hq)); if (cp.HasCustom) j.Append(",\"custom\":").Append(ChainMoney(cp.Custom)); }
                lock (_csLock) {
                        j.Append(",\"prodSync\":").Append(_csProdSync ? "true" : "false").Append(",\"priceSync\":").Append(_csPriceSync ? "true" : "false");
                        _csExc.TryGetValue(bc, out var e);
                        j.Append(",\"off\":").Append(e != null && e.Off ? "true" : "false");
                        j.Append(",\"stop\":").Append(e != null && e.Stop ? "true" : "false");
                        // Missing exceptions and diffs are written as empty objects, so the client
                        // always gets both keys.
                        j.Append(",\"own\":"); CsStrMap(j, e != null ? e.Own : new Dictionary<string, string>());
                        j.Append(",\"diff\":"); CsStrMap(j, _csDiff.TryGetValue(bc, out var df2) ? df2 : new Dictionary<string, string>());
                }
                j.Append('}');
                return j.ToString();
        }

        /// <summary>恢复公司级同步：f='*' 还原全部 Own 并解除关断｜f=某字段只还原这一项；setOff 时只设关断。</summary>

        private HttpRes CsRestore(string bc, string f, bool off, bool setOff) {
                // Only a branch can restore, because only a branch records Own exceptions.
                bc = (bc ?? "").Trim(); var comp = CsRole();
                if (comp != "branch" || bc.Length == 0) return Json(409, "{\"ok\":false,\"error\":\"not_branch\"}");
                var vals = new Dictionary<string, string>(StringComparer.Ordinal); // 这次要还原的字段值（取自 Own）
                lock (_csLock) {
                        _csExc.TryGetValue(bc, out var e);
                        // Setting Off creates an entry if none exists. Setting Off to false on a
                        // new entry leaves it Empty, so it is removed again below.
                        if (setOff) {                          // 关断或打开
                                if (e == null) { e = new CsExc(); _csExc[bc] = e; }
                                e.Off = off;
                        } else if (e != null) {
                                var ks = new List<string>(e.Own.Keys);
                                // The keys are copied first because entries are removed while
                                // looping. For example, with Own {n:"Cola", cat:"Drinks"} and
                                // f="n", vals becomes {n:"Cola"} and the cat entry stays.
                                foreach (var k in ks) if (f == "*" || f == k) { vals[k] = e.Own[k]; e.Own.Remove(k); }
                                if (f == "*") e.Off = false;
                        }
                        if (e != null && e.Empty) _csExc.Remove(bc);
                        CsMark(false, true);
                }
                // The record is patched after _csLock is released, so ingestion does not run
                // inside that lock. The patch result is not checked.
                if (vals.Count > 0) CsPatchFields(bc, vals);     // 把还原的值写回本机档案
                CsSaveNow(true);
                return Json(200, CsMarksJson(bc, ""));
        }

        /// <summary>
        /// Finds the record by barcode alone and returns false when it is missing or deleted.
        /// Otherwise it sends one importUpsert row carrying the id, the barcode, the uid when set,
        /// and the restored fields. It returns whatever ChainIngestRows returns.
        /// </summary>
        private bool CsPatchFields(string bc, Dictionary<string, string> vals) {
                object gate = _prodIdxLock;
                ProdLite p; string ne;
                lock (gate) {
                        p = FindProdLiteLocked(bc, "");
                        if (p == null || p.Gone) return false;
                        ne = p.NameEs ?? "";
                }
                var sb = new StringBuilder();
                sb.Append("{\"importUpsert\":true,\"id\":").Append(p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"barcode\":").Append(JsonQuote(p.Barcode ?? bc));
                if (!string.IsNullOrEmpty(p.Uid)) sb.Append(",\"uid\":").Append(JsonQuote(p.Uid));
                foreach (var kv in vals) CsAppendField(sb, kv.Key, kv.Value, bc);
                // When the name is restored without a Spanish name, the record's current Spanish
                // name is sent along with it.
                if (vals.ContainsKey("n") && !vals.ContainsKey("ne")) CsAppendField(sb, "ne", ne, bc);
                // The timestamp is the current UTC time in ISO form with milliseconds and a Z
                // suffix.
                sb.Append(",\"updatedAt\":").Append(JsonQuote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)));
                sb.Append('}');
                var rows = new List<string>(); rows.Add(sb.ToString());
                return ChainIngestRows(rows);
        }
}
}
