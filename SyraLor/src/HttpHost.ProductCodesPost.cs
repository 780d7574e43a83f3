/*
 * Serves the stock-link edits, the product-codes POST endpoint and a supplier list. The link
 * handlers keep a child-to-main id map and a price-follow set. Under _prodIdxLock, they build a
 * new copy under _slGate, then queue a delayed save and stock or price pushes. The product-codes
 * route checks pairing, access and method, and forwards to the master when this hub is a slave.
 * Otherwise it applies adds and deletes to one product under _prodCodesApiLock, refusing codes
 * another product holds. Successful replies are kept by request uid, in memory and in an
 * append-only log, so a resent request gets its first reply back marked dup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Links two products so one's shop stock counts on the other. The id read under "main"
        /// goes into `child` and becomes the map value and owner (`reader`). The id under "child"
        /// goes into `main` and becomes the map key (`charge`). Ids must be positive and different.
        /// An owner that is already a child, a child that already owns, and a child linked
        /// elsewhere are refused. Relinking the same pair changes nothing and still returns the
        /// current link.
        /// </summary>
        private HttpRes StockLinkDoLink(string raw, string user, string device) {
            int child = ProdMergeIdOf(raw, "main");
            int main = ProdMergeIdOf(raw, "child");
            if (child <= 0 || main <= 0 || child == main)
                return Json(400, "{\"ok\":false,\"error\":\"ids\"}");
            string err = null;
            lock (_prodIdxLock) {                       // 맵 쓰기·재고 읽기
                ProdLite reader = SlProdLocked(child);
                ProdLite charge = SlProdLocked(main);
                if (reader == null) err = "main";
                else if (charge == null) err = "child";
                else if (StockLinkMainOf(child) > 0) err = "main_is_child";
                else if (StockLinkChildrenOf(main).Count > 0) err = "child_is_main";
                else if (StockLinkMainOf(main) == child) { /* 이미 이 상태 */ }
                else if (StockLinkMainOf(main) > 0) err = "child_linked";

                // The second test skips the already-linked case, so the same pair's stock is not
                // added twice.
                if (err == null && StockLinkMainOf(main) != child) {
                    double before = reader.StockShop, charged = charge.StockShop;
                    // The map is copied, edited and handed to StockLinkSetMap instead of being
                    // changed in place; each handler here takes _prodIdxLock before _slGate.
                    lock (_slGate) {
                        Dictionary<int, int> map =
                            new Dictionary<int, int>(_slChildMain);
                        map[main] = child;
                        StockLinkSetMap(map);
                    }
                    // 합친다 — 종속 재고(음수는 0)를 주인 재고에 더한다
                    reader.StockShop = StockFloor(CodeR(before + Math.Max(0, charged)));
                    // The note records the child id, the owner id, the new owner stock, the child
                    // stock that was added and the owner stock before.
                    StockLinkNote("link", main, child, reader.StockShop, charged,
                        user, device, before);
                    StockLinkSaveSoon();
                    StockLinkMirrorLocked(reader);
                }
            }
            // Refusals are sent with status 200 and ok false, unlike the 400 for bad ids.
            if (err != null) return Json(200, "{\"ok\":false,\"error\":" + JsonQuoteStr(err) + "}");
            return StockLinkGetId(child);
        }

        // 풀어준 종속은 재고를 0으로 — 다시 연결해도 주인 것이 아닌 재고로 팔 일이 없게.
        private HttpRes StockLinkDoUnlink(string raw, string user, string device) {
            // Only the child id is read from the body; its owner comes from the map.
            int child = ProdMergeIdOf(raw, "child");
            int prev;
            lock (_prodIdxLock) {
                prev = StockLinkMainOf(child);
                if (prev == 0) return Json(200, "{\"ok\":true,\"none\":true}");  // 이미 없음
                lock (_slGate) {
                    Dictionary<int, int> map = new Dictionary<int, int>(_slChildMain);
                    map.Remove(child);
                    StockLinkSetMap(map);
                    // Unlinking also ends price following for this id, so the follow set does not
                    // keep an id that is no longer linked.
                    HashSet<int> fl = new HashSet<int>(_slFollow);
                    fl.Remove(child);
                    _slFollow = fl;
                }
                ProdLite product = SlProdLocked(child);
                if (product != null) {
                    // Logged before zeroing so the record keeps the stock the child held.
                    StockLinkNote("unlink", child, prev, 0, product.StockShop,
                        user, device, product.StockShop);
                    product.StockShop = 0;
                    // Both the child and its former owner are queued for a stock push, which
                    // StockLinkFlushSoon starts after the index lock is released.
                    lock (_slFlushGate) {
                        _slPushStock.Add(child);
                        _slPushStock.Add(prev);
                    }
                }
                StockLinkSaveSoon();
            }
            StockLinkFlushSoon();
            return Json(200, "{\"ok\":true,\"child\":" + child + ",\"main\":" + prev
                + ",\"childStock\":0}");
        }

        /// <summary>
        /// Turns price following on or off for a linked child; a child without an owner gets
        /// not_linked and nothing changes.
        /// </summary>
        private HttpRes StockLinkDoPrice(string raw, string user) {
            int child = ProdMergeIdOf(raw, "child");
            bool follow = JsonFlagTrue(raw, "follow");
            int main;
            lock (_prodIdxLock) {
                main = StockLinkMainOf(child);
                if (main == 0)
                    return Json(200, "{\"ok\":false,\"error\":\"not_linked\"}");  // 주인 있는 상품만 값을 따라갑니다
                lock (_slGate) {
                    HashSet<int> fl = new HashSet<int>(_slFollow);
                    if (follow) fl.Add(child); else fl.Remove(child);
                    _slFollow = fl;
                }
                // 주인 값과 다르면 값 내보내기에 넣는다
                ProdLite me = SlProdLocked(child), main2 = SlProdLocked(main);
                // A price push is queued only when following and the two prices differ by more
                // than 0.00001, so prices equal up to rounding do not queue one.
                if (follow && me != null && main2 != null
                        && Math.Abs(me.Price - main2.Price) > 0.00001) {
                    lock (_slFlushGate) _slPushPrice.Add(child);
                }
                // The stock push is queued on every call, whichever way follow was set.
                lock (_slFlushGate) _slPushStock.Add(child);
                StockLinkNote(follow ? "follow-on" : "follow-off", child, main, 0, 0, user, "", 0);
                StockLinkSaveSoon();
            }
            StockLinkFlushSoon();
            return Json(200, "{\"ok\":true,\"child\":" + child + ",\"follow\":"
                + (follow ? "true" : "false") + "}");
        }

        /// <summary>
        /// Returns null for any other path so the caller can try its other routes. Checks run in
        /// order: pairing for non-loop callers (403), database access (401), a serve block reason
        /// (403), then POST only (405). A slave hub then forwards to its master instead of applying
        /// locally.
        /// </summary>
        private HttpRes TryProdCodesRoute(HttpReq req, string path, string method,
                                          bool loop, string device, string user, string kind) {
            if (path != "/api/product-codes") return null;
            if (!loop) {
                if (IsBlocked(req, device) || !KeyPaired(req))
                    return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            if (!AllowDb(req))
                return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            string reason = ServeBlockReason();
            if (reason != null) return Json(403, "{\"ok\":false,\"error\":" + JsonQuote(reason) + "}");
            if (method != "POST") return Json(405, "{\"ok\":false}");
            if (HubKind() == "slave") return ProdCodesViaMaster(req, user);
            return HandleProductCodesPost(req, user, device, kind);
        }

        // 종속에 온 요청은 메인으로 건네준다.
        private HttpRes ProdCodesViaMaster(HttpReq req, string user) {
            string host = (_masterHost ?? "").Replace("http://", "").Replace("https://", "")
                .Trim().TrimEnd('/');
            int slash = host.IndexOf('/');
            if (slash >= 0) host = host.Substring(0, slash);
            if (host.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"no_master\"}");
            if (host.IndexOf(':') < 0) host += ":18765";
            // The request body is passed through unchanged, with this hub's device id and the
            // caller's user.
            string r = FetchRemoteJson("POST", "http://" + host + "/api/product-codes",
                BodyText(req.Body), "", _deviceId, "pc", user ?? "", 10000);
            // An empty answer or one not starting with '{' counts as a master failure; otherwise
            // the master's JSON is returned as is.
            if (String.IsNullOrEmpty(r) || !r.TrimStart().StartsWith("{"))
                return Json(200, "{\"ok\":false,\"error\":\"master\"}");
            return Json(200, r);
        }

        /// <summary>
        /// Finds the first "key" followed by a colon and returns the codes in its array: each
        /// trimmed, non-empty, no longer than ProdCodeMaxLen, at most 64. A match not followed by
        /// ':' is skipped and the search resumes after it. A value that is not an array, or an
        /// array with no closing bracket, gives an empty list.
        /// </summary>
        private static List<string> PcReadArray(string raw, string key) {
            List<string> outList = new List<string>();
            if (String.IsNullOrEmpty(raw)) return outList;
            string love = "\"" + key + "\"";
            int loveAt = 0;
            for (;;) {
                int k = raw.IndexOf(love, loveAt, StringComparison.Ordinal);
                if (k < 0) return outList;
                int at = k + love.Length;
                while (at < raw.Length && Char.IsWhiteSpace(raw[at])) at++;
                if (at >= raw.Length || raw[at] != ':') { loveAt = k + love.Length; continue; }
                at++;
                while (at < raw.Length && Char.IsWhiteSpace(raw[at])) at++;
                if (at >= raw.Length || raw[at] != '[') return outList;
                int end = -1; bool q = false;
                // The array ends at the first ']' outside a quoted string; inside quotes a
                // backslash skips the next char, so an escaped quote does not end the string.
                for (int j = at; j < raw.Length; j++) {
                    char c = raw[j];
                    if (q) { if (c == '\\') j++; else if (c == '"') q = false; continue; }
                    if (c == '"') { q = true; continue; }
                    if (c == ']') { end = j; break; }
                }
                if (end < 0) return outList;
                // The slice is wrapped as {"codes":[...]} so ReadCodesRaw can parse it like a full
                // body.
                List<string> each = ReadCodesRaw("{\"codes\":" + raw.Substring(at, end - at + 1) + "}");
                if (each != null)
                    for (int i = 0; i < each.Count && outList.Count < 64; i++) {
                        string one = (each[i] ?? "").Trim();
                        if (one.Length > 0 && one.Length <= ProdCodeMaxLen) outList.Add(one);
                    }
                return outList;
            }
        }

        /// <summary>
        /// Matching ignores case, so "ab" and "AB" count as the same code.
        /// </summary>
        private static bool PcListHas(List<string> list, string code) {
            for (int i = 0; i < list.Count; i++)
                if (String.Equals(list[i], code, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Removes every case-insensitive match, walking backward so each removal leaves the
        /// indexes still to check in place.
        /// </summary>
        private static void PcListDrop(List<string> list, string code) {
            for (int i = list.Count - 1; i >= 0; i--)
                if (String.Equals(list[i], code, StringComparison.OrdinalIgnoreCase)) list.RemoveAt(i);
        }

        // 받기측: 그 코드를 다른 상품이 이미 갖고 있으면 받지 않는다.
        private HttpRes HandleProductCodesPost(HttpReq req, string user, string device, string kind) {
            // The body gives the product id, an optional expected barcode, an optional request uid
            // and the add and del code lists.
            string raw = BodyText(req != null ? req.Body : null);
            int id = ProdMergeIdOf(raw, "id");
            string wantBarcode = ((ShopTicketSync.JsonStr(raw, "barcode") ?? "")).Trim();
            string uid = ProdMergeUidOf(raw);
            var add = PcReadArray(raw, "add");
            var del = PcReadArray(raw, "del");
            if (id <= 0) return Json(400, "{\"ok\":false,\"error\":\"ids\"}");
            if (!File.Exists(ShopFile())) return Json(404, "{\"ok\":false,\"error\":\"no_shop\"}");
            // Live tickets and the product index are loaded on demand; load errors are ignored,
            // and only an index that is still not ready turns into 503.
            try { EnsureLiveTicketsLoaded(); } catch { }
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return Json(503, "{\"ok\":false,\"error\":\"index\"}");

            string err;
            string upsert = null, barcode = "";
            string[] before = null, after = null;
            List<string> addedList = new List<string>(), removedList = new List<string>();
            StringBuilder refusedList = new StringBuilder();
            int refusedCount = 0;
            // 전체를 한 번에 잡는다 — 적용이 여러 단계로 떨어지면 그 사이에 끼어든 변경을 놓친다.
            lock (_prodCodesApiLock) {
                // A uid seen before returns the reply stored for it, marked dup, so a resent
                // request does not apply twice; requests without a uid are not deduplicated.
                if (uid.Length > 0) {
                    string done = PcDoneLocked(uid);
                    if (done != null) return Json(200, done);
                }
                // One timestamp serves as updatedAt in the upsert and as the log time.
                string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                err = null;
                lock (_prodIdxLock) {
                    ProdLite target = null;
                    if (_prodById != null)
                        _prodById.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out target);
                    // The product must still exist under that id, carry the same Id and not be
                    // Gone. When the client sent the barcode it saw, a different current barcode
                    // means the product changed and nothing is applied.
                    if (target == null || target.Gone || target.Id != id) err = "gone";
                    else if (wantBarcode.Length > 0 && !SameCode(target.Barcode, wantBarcode)) err = "changed";
                    if (err == null) {
                        barcode = target.Barcode ?? "";
                        before = target.Codes == null ? new string[0] : (string[])target.Codes.Clone();
                        var fixedSet = new List<string>(before);
                        // A code is removed only if the product has it and it is not also in add;
                        // del ["x1"] with add ["X1"] keeps it, since matching ignores case.
                        for (int i = 0; i < del.Count; i++)
                            if (PcListHas(fixedSet, del[i]) && !PcListHas(add, del[i])) {
                                PcListDrop(fixedSet, del[i]);
                                removedList.Add(del[i]);
                            }
                        for (int i = 0; i < add.Count; i++) {
                            string code = add[i];
                            // Codes equal to the product's own barcode or already present are
                            // skipped silently: neither added nor refused.
                            if (SameCode(code, target.Barcode) || PcListHas(fixedSet, code)) continue;
                            // A code held by another product is refused with the tag CodeAsTag
                            // gives; one held by this same product passes. With no holder, any
                            // live product other than this one in BcGroupLocked's group refuses it
                            // as "barcode".
                            ProdLite holder = CodeHolderLocked(code, out bool barcodeHit);
                            string cant = null;
                            if (holder != null && !ReferenceEquals(holder, target)) cant = CodeAsTag(holder, code, barcodeHit);
                            else if (holder == null) {
                                List<ProdLite> group = BcGroupLocked(code);
                                if (group != null)
                                    for (int g = 0; g < group.Count; g++)
                                        if (group[g] != null && !group[g].Gone && !ReferenceEquals(group[g], target)) {
                                            holder = group[g];
                                            cant = "barcode";
                                            break;
                                        }
                            }
                            // The 64-code cap is checked last, so a code that is both taken and
                            // over the cap is reported as taken.
                            if (cant == null && fixedSet.Count >= 64) cant = "max";
                            if (cant != null) {
                                // The post-increment puts a comma before every refused entry
                                // except the first.
                                if (refusedCount++ > 0) refusedList.Append(',');
                                refusedList.Append("{\"code\":").Append(JsonQuoteStr(code))
                                    .Append(",\"as\":").Append(JsonQuoteStr(cant));
                                // Only taken codes carry the holding product; a "max" refusal has
                                // no holder to show.
                                if (holder != null && cant != "max") {
                                    refusedList.Append(",\"product\":").Append(ProdLiteObjectJson(holder));
                                }
                                refusedList.Append('}');
                                continue;
                            }
                            fixedSet.Add(code);
                            addedList.Add(code);
                        }
                        // NormCodes gives the reply codes when nothing changes; after a change
                        // they are replaced by what PatchProdLites stored on the product.
                        after = NormCodes(fixedSet, target.Barcode);
                        // An upsert is built and applied only when at least one code was added or
                        // removed.
                        if (addedList.Count > 0 || removedList.Count > 0) {
                            StringBuilder o = new StringBuilder();
                            o.Append("{\"importUpsert\":true,\"id\":").Append(target.Id);
                            if ((target.Uid ?? "").Length > 0)
                                o.Append(",\"uid\":").Append(JsonQuoteStr(target.Uid));
                            o.Append(",\"barcode\":").Append(JsonQuoteStr(barcode));
                            o.Append(",\"codes\":").Append(CodesJsonArray(after));
                            o.Append(",\"updatedAt\":").Append(JsonQuoteStr(now)).Append('}');
                            upsert = o.ToString();
                            var apply = new List<string>();
                            apply.Add(upsert);
                            PatchProdLites(apply, null, null);
                            // 적용된 코드를 다시 읽는다
                            after = target.Codes == null ? new string[0] : (string[])target.Codes.Clone();
                        }
                    }
                }
                // Errors return without remembering the uid, so a retry is checked again from the
                // start.
                if (err != null)
                    return Json(200, "{\"ok\":false,\"error\":" + JsonQuoteStr(err) + "}");
                // A change then goes into the live product store, bumping _liveMemRev, and is
                // saved and scheduled for merge. It is also announced to live listeners and pushed
                // to peers on the thread pool without waiting.
                if (upsert != null) {
                    var sent = new List<string>(); sent.Add(upsert);
                    lock (_liveLock) {
                        AdoptLiveProductsLocked(sent);
                        _liveMemRev++;
                    }
                    SaveLiveTicketsOutside();
                    try { ScheduleLiveMerge(true); } catch { }
                    string payload = "{\"products\":[" + upsert + "]}";
                    NotifyLiveIngest(payload);
                    ThreadPool.QueueUserWorkItem(delegate { try { PushIngestToPeers(payload, ""); } catch { } });
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"ok\":true,\"uid\":").Append(JsonQuoteStr(uid));
                sb.Append(",\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"barcode\":").Append(JsonQuoteStr(barcode));
                sb.Append(",\"codes\":").Append(CodesJsonArray(after));
                sb.Append(",\"added\":").Append(CodesJsonArray(addedList.ToArray()));
                sb.Append(",\"removed\":").Append(CodesJsonArray(removedList.ToArray()));
                sb.Append(",\"refused\":[").Append(refusedList.ToString()).Append(']');
                sb.Append(",\"changed\":").Append(upsert != null ? "true" : "false").Append('}');
                string reply = sb.ToString();
                // The device term comes from the request, else from the term query value, and is
                // joined to kind as "kind:term".
                string deviceTerm = (req != null && req.DeviceTerm != null)
                    ? req.DeviceTerm.Trim() : "";
                if (deviceTerm.Length == 0 && req != null)
                    deviceTerm = (QueryVal(req.Path, "term") ?? "").Trim();
                string kindWhich = (kind ?? "") + (deviceTerm.Length > 0 ? ":" + deviceTerm : "");
                string log = null;
                // Only requests that changed or refused something are written to the log file; the
                // uid and reply are kept in memory either way.
                if (upsert != null || refusedCount > 0)
                    log = PcLogLine(now, uid, user, device, kindWhich, id, barcode, before, after,
                        addedList, removedList, refusedList.ToString());
                PcRememberLocked(uid, reply, log);
                try {
                    if (upsert != null)
                        BootLog.Mark("product codes: id " + id + " +" + addedList.Count + " -"
                            + removedList.Count + " refused " + refusedCount + " dev=" + device
                            + " uid=" + uid);
                } catch { }
                return Json(200, reply);
            }
        }

        private string ProdCodesLogFile() {
            return Path.Combine(StoreDir(), "product-codes.jsonl");
        }

        // 다시 보내온 요청이 코드를 두 번 더하지 않게.
        private void PcLoadLocked() {
            // Runs once: _pcDone is set before the file is read, so a failed read is not retried
            // and leaves whatever was loaded.
            if (_pcDone != null) return;
            _pcDone = new Dictionary<string, string>(StringComparer.Ordinal);
            _pcOrder = new Queue<string>();
            try {
                string file = ProdCodesLogFile();
                if (!File.Exists(file)) return;
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                // Only the last 5000 lines are read, the same size as the cap in PcPutLocked.
                int from = Math.Max(0, lines.Length - 5000);
                for (int i = from; i < lines.Length; i++) {
                    string ln = lines[i];
                    if (String.IsNullOrEmpty(ln) || ln[0] != '{') continue;
                    string u = ShopTicketSync.JsonStr(ln, "uid");
                    if (u.Length == 0) continue;
                    // The reply is the text after ,"reply": without the final '}' that
                    // PcRememberLocked added. A line without it stores an empty reply, which
                    // PcDoneLocked answers with a plain dup reply.
                    int at = ln.IndexOf(",\"reply\":", StringComparison.Ordinal);
                    string rep = (at >= 0 && ln.EndsWith("}}", StringComparison.Ordinal))
                        ? ln.Substring(at + 9, ln.Length - at - 10) : "";
                    PcPutLocked(u, rep);
                }
            } catch { }
        }

        /// <summary>
        /// Keeps uid to reply with oldest-first eviction past 5000 entries; a repeated uid updates
        /// its reply but keeps its first place in the queue.
        /// </summary>
        private void PcPutLocked(string uid, string reply) {
            if (!_pcDone.ContainsKey(uid)) _pcOrder.Enqueue(uid);
            _pcDone[uid] = reply ?? "";
            while (_pcOrder.Count > 5000) {
                string drop = _pcOrder.Dequeue();
                _pcDone.Remove(drop);
            }
        }

        private string PcDoneLocked(string uid) {
            PcLoadLocked();
            string r;
            if (!_pcDone.TryGetValue(uid, out r)) return null;
            // A stored reply such as {"ok":true,...} comes back as {"dup":true,"ok":true,...}; an
            // empty or too short one gives a minimal ok dup reply.
            if (!String.IsNullOrEmpty(r) && r[0] == '{' && r.Length > 2)
                return "{\"dup\":true," + r.Substring(1);
            return "{\"ok\":true,\"dup\":true,\"uid\":" + JsonQuoteStr(uid) + "}";
        }

        private void PcRememberLocked(string uid, string reply, string logLine) {
            PcLoadLocked();
            if (!String.IsNullOrEmpty(uid)) PcPutLocked(uid, reply);
            if (String.IsNullOrEmpty(logLine)) return;
            try {
                Directory.CreateDirectory(StoreDir());
                // The log line's closing '}' is swapped for a reply field, so each written line
                // ends in "}}", which PcLoadLocked looks for; CR and LF are stripped so a record
                // stays on one line.
                string line = logLine.Substring(0, logLine.Length - 1)
                    + ",\"reply\":" + reply + "}";
                File.AppendAllText(ProdCodesLogFile(), line.Replace("\r", "").Replace("\n", "")
                    + "\n", new UTF8Encoding(false));
            } catch { }
        }

        /// <summary>
        /// Builds one log record with at in UTC and local in host time; it must end in '}' because
        /// PcRememberLocked cuts the last char.
        /// </summary>
        private static string PcLogLine(string now, string uid, string user, string device,
                                        string kind, int id, string barcode, string[] before,
                                        string[] after, List<string> added, List<string> removed,
                                        string refusedJson) {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"at\":").Append(JsonQuoteStr(now));
            sb.Append(",\"local\":").Append(JsonQuoteStr(
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            sb.Append(",\"uid\":").Append(JsonQuoteStr(uid ?? ""));
            sb.Append(",\"device\":").Append(JsonQuoteStr(device ?? ""));
            sb.Append(",\"kind\":").Append(JsonQuoteStr(kind ?? ""));
            sb.Append(",\"user\":").Append(JsonQuoteStr(user ?? ""));
            sb.Append(",\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"barcode\":").Append(JsonQuoteStr(barcode ?? ""));
            sb.Append(",\"before\":").Append(CodesJsonArray(before));
            sb.Append(",\"after\":").Append(CodesJsonArray(after));
            sb.Append(",\"added\":").Append(CodesJsonArray(added != null ? added.ToArray() : new string[0]));
            sb.Append(",\"removed\":").Append(CodesJsonArray(removed != null ? removed.ToArray() : new string[0]));
            sb.Append(",\"refused\":[").Append(refusedJson ?? "").Append(']');
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Lists suppliers from the supplier store, else from the shop file; with neither file the
        /// list is empty. Entries with both name and code empty are dropped, and only code and name
        /// are returned.
        /// </summary>
        private HttpRes HandleSuppliers() {
            string file = SuppliersStoreFile();
            if (!File.Exists(file)) file = ShopFile();
            if (!File.Exists(file)) return Json(200, "{\"ok\":true,\"suppliers\":[]}");
            byte[] raw;
            try { raw = File.ReadAllBytes(file); }
            catch { return Json(500, "{\"ok\":false,\"error\":\"read\"}"); }
            List<string> all = ShopTicketSync.ObjectsInArray(raw, "suppliers");
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"suppliers\":[");
            int n = 0;
            for (int i = 0; i < all.Count; i++) {
                string s = all[i];
                string name = PrinterBridge.JsonStr(s, "name");
                string code = PrinterBridge.JsonStr(s, "code");
                if (name.Length == 0 && code.Length == 0) continue;
                if (n > 0) sb.Append(',');
                sb.Append("{\"code\":").Append(PrinterBridge.JsonQuote(code));
                sb.Append(",\"name\":").Append(PrinterBridge.JsonQuote(name)).Append('}');
                n++;
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }
    }
}
