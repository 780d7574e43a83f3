/*
 * Builds the published layout JSON and the images it refers to, and pushes them to a web endpoint.
 * A push is skipped when the payload hash matches the last one sent. Only one push runs at a time,
 * and calls that arrive during a push make it repeat. Also pushes a saved customer record to the
 * local hub and then to peers, and lists a customer's vouchers by merging a cached disk index with
 * the in-memory live and recent lists. Reports a voucher's status, including who used it. Drops
 * incoming closed-voucher receipts that repeat a use already made by another sale, and records
 * each one with VdRecord.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Reads the stored settings under _ylLock and turns each block entry into a widget from
        /// YlBlock. When a block is on, its item lists are also added to feed, which later decides
        /// which promo cover images are loaded. Returns the JSON text, or null when there are no
        /// settings. The out dictionary receives image bytes keyed "h" for the header, "a"+id for
        /// acts and "p"+lowercased code for covers. The JSON itself carries only each image's
        /// digest.
        /// </summary>
        private string YlPayload(out Dictionary<string,byte[]> files) {
            // Keys are compared ordinally. Cover keys are lowercased below, so two codes that
            // differ only in case share one entry.
            files = new Dictionary<string,byte[]>(StringComparer.Ordinal);
            Dictionary<string,object> s;
            lock (_ylLock) { s = YlRead(); }
            // A null settings object means there is nothing to publish. YlPushOnce turns this into
            // "none", and files is left empty.
            if (s == null) return null;
            Dictionary<string,object> promo = YlPromoMap();
            List<object> blocks = new List<object>();
            List<object> feed = new List<object>();
            List<object> bl = WsArr(WsGet(s, "blocks"));
            // Entries that are not objects are skipped. A block whose k matches none of the
            // branches still gets its YlBlock widget, with no extra fields.
            for (int i = 0; i < bl.Count; i++) {
                Dictionary<string,object> d = bl[i] as Dictionary<string,object>;
                if (d == null) continue;
                string k = WsStr(d, "k");
                Dictionary<string,object> w = YlBlock(k, WsBool(d, "on"));
                if (k == "head") {
                    w["t"] = WsStr(d, "t"); w["s"] = WsStr(d, "s");
                    // The header image is read only when the block is on. The img flag tells the
                    // receiver whether an "h" file exists.
                    byte[] im = WsBool(d, "on") ? YlReadImg("head") : null;
                    w["img"] = im != null;
                    if (im != null) files["h"] = im;
                }
                else if (k == "offers") {
                    // The widget keeps the raw max and the full item list, and only the feed copy
                    // is trimmed. For example, with 5 items and max 3 the feed gets the first 3.
                    // With max 0 or missing, the Math.Max floor of 1 gives just the first item.
                    w["max"] = WsNum(d, "max");
                    List<object> items = YlOfferItems(promo);
                    w["items"] = items;
                    int max = (int)Math.Max(1, WsNum(d, "max"));
                    // The (object) cast lets the conditional expression type-check. GetRange
                    // returns a List<object>, so the later cast of each feed segment still holds.
                    if (WsBool(d, "on")) feed.Add(items.Count > max ? items.GetRange(0, max) : (object)items);
                }
                else if (k == "acts") {
                    List<object> list = new List<object>();
                    List<object> rs = WsArr(WsGet(d, "list"));
                    for (int j = 0; j < rs.Count; j++) {
                        Dictionary<string,object> r = rs[j] as Dictionary<string,object>;
                        if (r == null) continue;
                        Dictionary<string,object> o = new Dictionary<string,object>(StringComparer.Ordinal);
                        string id = WsStr(r, "id");
                        o["id"] = id; o["t"] = WsStr(r, "t"); o["s"] = WsStr(r, "s");
                        o["from"] = WsStr(r, "from"); o["until"] = WsStr(r, "until");
                        // The image read depends on the block's own on flag, not on each entry.
                        // The key is "a" followed by the entry id as written.
                        byte[] im = WsBool(d, "on") ? YlReadImg("a" + id) : null;
                        o["img"] = im != null;
                        if (im != null) files["a" + id] = im;
                        List<object> items = YlRows(WsArr(WsGet(r, "items")), promo);
                        o["items"] = items;
                        // Each act's rows join the feed as their own segment.
                        if (WsBool(d, "on")) feed.Add(items);
                        list.Add(o);
                    }
                    w["list"] = list;
                }
                else if (k == "rec") {
                    List<object> items = YlRows(WsArr(WsGet(d, "items")), promo);
                    w["items"] = items;
                    if (WsBool(d, "on")) feed.Add(items);
                }
                else if (k == "news") {
                    w["max"] = WsNum(d, "max");
                    w["imgOnly"] = WsBool(d, "imgOnly");
                    List<object> items;
                    // A failure while listing news does not stop the payload: the block just gets
                    // an empty list.
                    try { items = MwNewsList(); } catch { items = new List<object>(); }
                    w["items"] = items;
                    if (WsBool(d, "on")) feed.Add(items);
                }
                blocks.Add(w);
            }
            // portadas de las promos: SOLO las que salen en lo público
            Dictionary<string,object> hm = new Dictionary<string,object>(StringComparer.Ordinal);
            // Covers are collected only for rows in blocks that are on. The loop stops adding once
            // files holds 160 entries, and that count includes the header and act images already
            // stored.
            foreach (object seg in feed) {
                List<object> rows = (List<object>)seg;
                for (int i = 0; i < rows.Count && files.Count < 160; i++) {
                    string b = WsStr(rows[i] as Dictionary<string,object>, "b");
                    string fk = "p" + b.ToLowerInvariant();
                    // Empty codes and covers already loaded are skipped, so a promo that appears
                    // in several blocks is read once.
                    if (b.Length == 0 || files.ContainsKey(fk)) continue;
                    byte[] im = YlOwnImg(b);
                    if (im != null) files[fk] = im;
                }
            }
            // Because imgs holds a digest for each file, a change in any image's content changes
            // the payload text, and therefore its hash in YlPushOnce.
            foreach (KeyValuePair<string,byte[]> kvp in files) hm[kvp.Key] = YlSha(kvp.Value);
            Dictionary<string,object> root = new Dictionary<string,object>(StringComparer.Ordinal);
            root["blocks"] = blocks; root["imgs"] = hm;
            // 16384 is only the initial capacity of the builder.
            StringBuilder sb = new StringBuilder(16384);
            WsWrite(sb, root);
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the file is missing, when reading throws, or when its length falls
        /// outside AiqTokMax..YlMaxImg. Callers treat all of these as "no image".
        /// </summary>
        private byte[] YlReadImg(string key) {
            try {
                string p = YlImgPath(key);
                if (!File.Exists(p)) return null;
                byte[] b = File.ReadAllBytes(p);
                return b.Length >= AiqTokMax && b.Length <= YlMaxImg ? b : null;
            } catch { return null; }
        }

        /// <summary>
        /// After the first call the value comes from _ylSentHash. A missing or unreadable file
        /// caches an empty hash, so the disk is not read again.
        /// </summary>
        private string YlLoadSentHash() {
            if (_ylSentHash != null) return _ylSentHash;
            string h = "";
            try {
                if (File.Exists(YlSentFile()))
                    h = PrinterBridge.JsonStr(File.ReadAllText(YlSentFile(), Encoding.UTF8), "hash") ?? "";
            } catch { h = ""; }
            _ylSentHash = h;
            return h;
        }

        /// <summary>
        /// Memory is updated before the disk write. If the write fails, the error is swallowed, and
        /// the in-memory hash still suppresses repeat pushes while the process runs. The file also
        /// stores a local-time "at" stamp.
        /// </summary>
        private void YlSaveSentHash(string h) {
            _ylSentHash = h;
            try { WriteAtomicOk(YlSentFile(), Encoding.UTF8.GetBytes("{\"hash\":" + JsonQuote(h) + ",\"at\":" + JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "}")); }
            catch { }
        }

        /// <summary>
        /// _ylBusy lets only one push run. A caller that finds a push already running sets _ylAgain
        /// and gets "pending". The running push clears _ylAgain before each attempt and repeats, up
        /// to 3 attempts, when the flag was raised during the attempt. It returns the last
        /// attempt's result, and the finally block frees _ylBusy even if an attempt throws.
        /// </summary>
        private string YlPushNow() {
            if (Interlocked.Exchange(ref _ylBusy, 1) == 1) {
                // un envío en curso capturó el layout ANTES que este cambio:
                // el sent_hash no cambia ⇒ avisar para que repita
                Interlocked.Exchange(ref _ylAgain, 1);
                return "pending";
            }
            string res = "err";
            try {
                for (int attempt = 0; attempt < 3; attempt++) {
                    Interlocked.Exchange(ref _ylAgain, 0);
                    res = YlPushOnce();
                    // CompareExchange with 0 and 0 is used only as an atomic read of the flag.
                    if (Interlocked.CompareExchange(ref _ylAgain, 0, 0) == 0) break;
                }
            }
            finally { Interlocked.Exchange(ref _ylBusy, 0); }
            return res;
        }

        /// <summary>
        /// Runs a chain of gates, each returning a status: a slave data dir gives "none", test mode
        /// without a base gives "off", web off gives "off", no settings gives "none", an unchanged
        /// hash gives "ok" with no network call, and a missing key gives "key". Then it posts the
        /// layout and uploads each image the server lists in "need". The hash is saved only after
        /// every upload succeeds, so any failure leads to a full resend next time.
        /// </summary>
        private string YlPushOnce() {
            if (YunImg.IsSlaveDir(_dataDir)) return "none";
            if (TestMode.On && LoyTestBase().Length == 0) { _ylErr = "test"; return "off"; }
            bool on;
            // The web flag is checked under _mwLock, after MwEnsureLoaded.
            lock (_mwLock) { MwEnsureLoaded(); on = _mwLoaded && MwWebOn(); }
            if (!on) { _ylErr = "off"; return "off"; }
            Dictionary<string, byte[]> files;
            string payload = YlPayload(out files);
            if (payload == null) { _ylErr = ""; return "none"; }
            // The hash covers the whole payload text, image digests included.
            string h = Sha256Hex(Encoding.UTF8.GetBytes(payload));
            if (h == YlLoadSentHash()) { _ylErr = ""; return "ok"; }
            string key, secret;
            if (!LoyWebKey(out key, out secret)) { _ylErr = "key"; return "key"; }
            int st;
            string body = LoyWebPost("layout", payload, key, secret, out st);
            // A 403 response passes the body to OfferWebDropKey and reports "key".
            if (st == 403) { OfferWebDropKey(body); _ylErr = "key"; return "key"; }
            if (st != 200 || !OfferWebOk(body)) { _ylErr = "net"; return "err"; }
            Dictionary<string, object> m = WsParse(body) as Dictionary<string, object>;
            List<object> need = WsArr(WsGet(m, "need"));
            for (int i = 0; i < need.Count; i++) {
                string fk = need[i] as string;
                byte[] jpg;
                // Requested keys that are not strings, or that are not in files, are skipped
                // without error.
                if (fk == null || !files.TryGetValue(fk, out jpg)) continue;
                int ist;
                string ib = LoyWebPost("ylimg", "{\"k\":" + JsonQuote(fk) + ",\"jpg\":" + JsonQuote(Convert.ToBase64String(jpg)) + "}", key, secret, out ist);
                // The first failed upload ends the push with "img". Uploads already made stay
                // done, but the hash is not saved.
                if (ist != 200 || !OfferWebOk(ib)) { _ylErr = "img"; return "err"; }
            }
            YlSaveSentHash(h);
            _ylErr = ""; _ylOkAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return "ok";
        }

        /// Empuja la ficha guardada de un cliente: primero al hub local
        /// y luego, en segundo plano, a los pares.
        private void CcPushCustomer(int cid) {
            // Returns early for non-positive ids and on a slave hub. The customers array is
            // scanned from the end, so when an id appears more than once the last object in the
            // file is the one pushed. A read or parse error leaves obj empty, so nothing is sent.
            if (cid <= 0 || HubKind() == "slave") return;
            string obj = "";
            try {
                byte[] cb = ReadBytesOrNull(CustomersFile());
                if (cb != null) {
                    List<string> all = ShopTicketSync.ObjectsInArray(cb, "customers");
                    string want = cid.ToString(CultureInfo.InvariantCulture);
                    for (int i = all.Count - 1; i >= 0; i--)
                        if (CustomerIdKey(all[i]) == want) { obj = all[i]; break; }
                }
            }
            catch { obj = ""; }
            // A length under 2 covers the empty result. Deleted records are not pushed.
            if (obj.Length < 2 || CustomerDeleted(obj)) return;
            string payload = "{\"customers\":[" + obj + "]}";
            // LOCAL PRIMERO: la ficha se aplica en el hub local antes de
            // propagarla a los pares.
            try { NotifyLiveIngest(payload); } catch { }
            // Peers get the payload on a thread-pool thread after the synchronous local notify.
            // Exceptions there are swallowed, so the caller never sees a peer failure.
            System.Threading.ThreadPool.QueueUserWorkItem((WaitCallback)delegate {
                try { PushIngestToPeers(payload, ""); } catch { }
            });
        }

        /// <summary>
        /// A cid that is missing, unparsable or not positive gives 400. n defaults to 30 when
        /// missing, invalid or not positive, and is capped at 1000. Vouchers are merged by code,
        /// ignoring case: disk first, then recent, then live. Later copies overwrite earlier ones,
        /// so the live copy of a code wins. "total" counts the whole merged set, while the array
        /// holds at most n entries.
        /// </summary>
        private HttpRes CcVouchers(string cidRaw, string nRaw) {
            int cid; int.TryParse((cidRaw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cid);
            if (cid <= 0) return Json(400, "{\"ok\":false,\"error\":\"cid\"}");
            int n;
            if (!int.TryParse((nRaw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n <= 0) n = 30;
            if (n > 1000) n = 1000;
            Dictionary<string, string> byCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // disco filtrado por customer_id (caché en _ccLock): nunca se
            // carga la lista ENTERA por petición
            List<string> disk = CcFileVouchers(cid);
            for (int i = 0; i < disk.Count; i++) {
                string dc = ShopTicketSync.JsonStr(disk[i], "code");
                if (dc.Length > 0) byCode[dc] = disk[i];
            }
            lock (_liveLock) {
                for (int i = 0; i < _recentVouchers.Count; i++) CcTake(byCode, _recentVouchers[i], cid);
                for (int i = 0; i < _liveVouchers.Count; i++) CcTake(byCode, _liveVouchers[i], cid);
            }
            List<string> arr = new List<string>(byCode.Values);
            // Sorts newest first by CcMs. Ties are broken by created_at text, descending and
            // ordinal. For example, created_ms 2000 comes before 1000, and two entries with 0 fall
            // back to comparing created_at.
            arr.Sort(delegate(string a, string b) {
                long ta = CcMs(a), tb = CcMs(b);
                if (ta != tb) return tb.CompareTo(ta);
                return string.CompareOrdinal(ShopTicketSync.JsonStr(b, "created_at"), ShopTicketSync.JsonStr(a, "created_at"));
            });
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"total\":");
            sb.Append(arr.Count).Append(",\"vouchers\":[");
            for (int i = 0; i < arr.Count && i < n; i++) {
                string v = arr[i];
                if (i > 0) sb.Append(',');
                // exp_keep is written, as 1, only when its value is positive.
                sb.Append("{\"code\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "code")))
                  .Append(",\"amount\":").Append(LoyNum(LoyDbl(v, "amount", 0)))
                  .Append(",\"remaining\":").Append(LoyNum(LoyDbl(v, "remaining", 0)))
                  .Append(",\"status\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "status")))
                  .Append(",\"valid_from\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "valid_from")))
                  .Append(",\"valid_until\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "valid_until")))
                  .Append(",\"used_sale\":").Append(JsonQuote(CcBareStr(v, "used_sale")))
                  .Append(",\"close_reason\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "close_reason")))
                  .Append(",\"created_at\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "created_at")))
                  .Append(",\"origin\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "origin")))
                  .Append(LoyInt(v, "exp_keep", 0) > 0 ? ",\"exp_keep\":1" : "").Append('}');
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Adds v under its code only when v is non-empty, belongs to cid and has a non-empty code.
        /// </summary>
        private static void CcTake(Dictionary<string, string> byCode, string v, int cid) {
            if (string.IsNullOrEmpty(v) || LoyInt(v, "customer_id", 0) != cid) return;
            string code = ShopTicketSync.JsonStr(v, "code");
            if (code.Length > 0) byCode[code] = v;
        }

        /// <summary>
        /// A quoted string value comes first. Otherwise the raw token is used with quotes stripped,
        /// and "null" or "0" become empty. For example, "used_sale":0 gives "" and "used_sale":1234
        /// gives "1234".
        /// </summary>
        private static string CcBareStr(string v, string key) {
            string q = ShopTicketSync.JsonStr(v, key) ?? "";
            if (q.Length > 0) return q;
            string b = (ShopTicketSync.JsonBare(v, key) ?? "").Trim().Trim(new char[] { '"' });
            return (b == "null" || b == "0") ? "" : b;
        }

        /// <summary>
        /// A positive created_ms is used as is. Otherwise created_at, when at least 10 characters
        /// long, is parsed with the invariant culture, read as UTC if no zone is given, and turned
        /// into Unix milliseconds: "1970-01-01T00:00:01" gives 1000. Anything else gives 0, which
        /// sorts last.
        /// </summary>
        private static long CcMs(string v) {
            long ms;
            if (long.TryParse((ShopTicketSync.JsonBare(v, "created_ms") ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms) && ms > 0) return ms;
            DateTime dt;
            string s = ShopTicketSync.JsonStr(v, "created_at") ?? "";
            if (s.Length >= 10 && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
                return (long)(dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return 0;
        }

        // Índice de VALES del archivo en disco agrupado por customer_id,
        // con caché en _ccLock; se rehace solo cuando cambian el tamaño
        // o la fecha de escritura del archivo.
        private List<string> CcFileVouchers(int cid) {
            // len and ticks stay at -2 when the file is missing or its info cannot be read. The
            // index is rebuilt whenever either value differs from the cached stamps. The len > 0
            // check skips reading an empty file.
            string path = VouchersStoreFile();
            long len = -2, ticks = -2;
            try { FileInfo fi = new FileInfo(path); if (fi.Exists) { len = fi.Length; ticks = fi.LastWriteTimeUtc.Ticks; } }
            catch { }
            lock (_ccLock) {
                if (len != _ccFileLen || ticks != _ccFileTicks) {
                    Dictionary<int, List<string>> m = new Dictionary<int, List<string>>();
                    try {
                        byte[] raw = len > 0 ? ReadBytesOrNull(path) : null;
                        if (raw != null) {
                            foreach (string v in ShopTicketSync.ObjectsInArray(raw, "vouchers")) {
                                // A cheap text check skips vouchers with no customer_id before
                                // their value is parsed.
                                if (v.IndexOf("\"customer_id\"", StringComparison.Ordinal) < 0) continue;
                                int vc = LoyInt(v, "customer_id", 0);
                                if (vc <= 0) continue;
                                List<string> lst;
                                if (!m.TryGetValue(vc, out lst)) { lst = new List<string>(); m[vc] = lst; }
                                lst.Add(v);
                            }
                        }
                    }
                    catch { }
                    // The map and stamps are stored even after a parse error, so a bad file is not
                    // re-parsed until its size or write time changes.
                    _ccByCust = m; _ccFileLen = len; _ccFileTicks = ticks;
                }
                List<string> res;
                // Returns a copy, so callers cannot change the cached lists outside _ccLock.
                return _ccByCust.TryGetValue(cid, out res) ? new List<string>(res) : new List<string>();
            }
        }

        private static string VdUsedSale(string v) { return CcBareStr(v, "used_sale").Trim(); }

        // Vale por código: primero en los vales vivos y recientes y, si
        // no está, en el índice por código del doc en disco.
        private string VdFindVoucher(string code) {
            if (string.IsNullOrEmpty(code)) return null;
            lock (_liveLock) {
                for (int i = 0; i < _liveVouchers.Count; i++)
                    if (string.Equals(ShopTicketSync.JsonStr(_liveVouchers[i], "code"), code, StringComparison.OrdinalIgnoreCase)) return _liveVouchers[i];
                for (int i = 0; i < _recentVouchers.Count; i++)
                    if (string.Equals(ShopTicketSync.JsonStr(_recentVouchers[i], "code"), code, StringComparison.OrdinalIgnoreCase)) return _recentVouchers[i];
            }
            // doc de vales → _vdDiskByCode (índice por código) en
            // _vdDiskLock; se rehace solo cuando cambia la lista del doc
            List<string> disk = DocCachedRows(VouchersStoreFile(), "vouchers", false);
            lock (_vdDiskLock) {
                if (!object.ReferenceEquals(disk, _vdDiskList) || _vdDiskByCode == null) {
                    Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < disk.Count; i++) {
                        string dc = ShopTicketSync.JsonStr(disk[i], "code");
                        if (dc.Length > 0 && !m.ContainsKey(dc)) m[dc] = disk[i];
                    }
                    _vdDiskByCode = m; _vdDiskList = disk;
                }
                string rec; return _vdDiskByCode.TryGetValue(code, out rec) ? rec : null;
            }
        }

        /// <summary>
        /// Searches only the in-memory live sales, then recent sales, by ticket_number without
        /// case. A sale that is not held in memory gives null.
        /// </summary>
        private string VdSaleByNo(string no) {
            if (string.IsNullOrEmpty(no)) return null;
            lock (_liveLock) {
                for (int i = 0; i < _liveSales.Count; i++)
                    if (string.Equals(ShopTicketSync.JsonStr(_liveSales[i], "ticket_number"), no, StringComparison.OrdinalIgnoreCase)) return _liveSales[i];
                for (int i = 0; i < _recentSalesList.Count; i++)
                    if (string.Equals(ShopTicketSync.JsonStr(_recentSalesList[i], "ticket_number"), no, StringComparison.OrdinalIgnoreCase)) return _recentSalesList[i];
            }
            return null;
        }

        /// <summary>
        /// Strips quotes from the raw token before parsing, so 3 and "3" both give 3. Anything that
        /// does not parse gives 0.
        /// </summary>
        private static int VdTill(string json, string key) {
            int t;
            string s = (ShopTicketSync.JsonBare(json, key) ?? "").Trim().Trim(new char[] { '"' });
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out t) ? t : 0;
        }

        /// <summary>
        /// The voucher's own used_* fields come first, and the sale only fills the gaps. The
        /// exceptions are the sale's ticket_number, which always replaces No when non-empty, and
        /// Uid, which comes only from the sale. Name is looked up by Dev in names.
        /// </summary>
        private VdWho VdWhoOf(string voucher, string sale, Dictionary<string, string> names) {
            VdWho w = new VdWho();
            w.No = voucher == null ? "" : VdUsedSale(voucher);
            w.At = voucher == null ? "" : (ShopTicketSync.JsonStr(voucher, "closed_at") ?? "");
            if (voucher != null) { w.Dev = ShopTicketSync.JsonStr(voucher, "used_dev"); w.Kind = ShopTicketSync.JsonStr(voucher, "used_kind"); w.Till = VdTill(voucher, "used_till"); }
            if (sale != null) {
                if (w.Dev.Length == 0) w.Dev = ShopTicketSync.JsonStr(sale, "origin_device");
                if (w.Kind.Length == 0) w.Kind = ShopTicketSync.JsonStr(sale, "origin_kind");
                if (w.Till <= 0) w.Till = VdTill(sale, "origin_till");
                string no = ShopTicketSync.JsonStr(sale, "ticket_number");
                if (no.Length > 0) w.No = no;
                if (w.At.Length == 0) w.At = ShopTicketSync.JsonStr(sale, "created_at") ?? "";
                w.Uid = ShopTicketSync.JsonStr(sale, "uid") ?? "";
            }
            string nm;
            if (w.Dev.Length > 0 && names != null && names.TryGetValue(w.Dev, out nm) && nm != null) w.Name = nm;
            return w;
        }

        /// <summary>
        /// Reads the device names under _devNameLock. Any failure gives an empty map, so callers
        /// still get a result without names.
        /// </summary>
        private Dictionary<string, string> VdNames() {
            try { lock (_devNameLock) { return DevNamesOnDisk(); } }
            catch { return new Dictionary<string, string>(StringComparer.Ordinal); }
        }

        /// <summary>
        /// Appends six fields whose names start with pre: with pre "x" they are "xno", "xdev" and
        /// so on. Each field begins with a comma, so the caller must already have written a field.
        /// </summary>
        private static void VdWhoJson(StringBuilder sb, string pre, VdWho w) {
            sb.Append(",\"").Append(pre).Append("no\":").Append(JsonQuote(w.No))
              .Append(",\"").Append(pre).Append("dev\":").Append(JsonQuote(w.Dev))
              .Append(",\"").Append(pre).Append("kind\":").Append(JsonQuote(w.Kind))
              .Append(",\"").Append(pre).Append("till\":").Append(w.Till.ToString(CultureInfo.InvariantCulture))
              .Append(",\"").Append(pre).Append("name\":").Append(JsonQuote(w.Name))
              .Append(",\"").Append(pre).Append("at\":").Append(JsonQuote(w.At));
        }

        // estado de un vale: usado → quién lo usó (máquina + cajero real
        // del ticket, aunque la venta la aplicara el hub)
        private HttpRes VdStat(string codeRaw) {
            // An empty code, or one longer than ProdCodeMaxLen, gives 400. A code that is not
            // found still gives 200, with found false. The raw voucher is embedded under "v" only
            // when its trimmed text starts with '{' and ends with '}'. The who fields are added
            // only for closed vouchers.
            string code = (codeRaw ?? "").Trim();
            if (code.Length == 0 || code.Length > ProdCodeMaxLen)
                return Json(400, "{\"ok\":false,\"error\":\"code\"}");
            string v = VdFindVoucher(code);
            if (v == null) return Json(200, "{\"ok\":true,\"vstat\":1,\"found\":false,\"code\":" + JsonQuote(code) + "}");
            bool closed = ShopTicketSync.VoucherClosed(v);
            double rem = LoyDbl(v, "remaining", 0);
            StringBuilder sb = new StringBuilder(400);
            sb.Append("{\"ok\":true,\"vstat\":1,\"found\":true,\"code\":")
              .Append(JsonQuote(ShopTicketSync.JsonStr(v, "code")))
              .Append(",\"amount\":").Append(LoyNum(LoyDbl(v, "amount", 0)))
              .Append(",\"remaining\":").Append(LoyNum(rem))
              .Append(",\"status\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "status")))
              .Append(",\"closed\":").Append(closed ? "true" : "false")
              .Append(",\"used_sale\":").Append(JsonQuote(VdUsedSale(v)))
              .Append(",\"closed_at\":").Append(JsonQuote(ShopTicketSync.JsonStr(v, "closed_at")));
            string cs = v.Trim();
            if (cs.Length > 1 && cs[0] == '{' && cs[cs.Length - 1] == '}') sb.Append(",\"v\":").Append(cs);
            if (closed) {
                VdWho w = VdWhoOf(v, VdSaleByNo(VdUsedSale(v)), VdNames());
                sb.Append(",\"dev\":").Append(JsonQuote(w.Dev)).Append(",\"kind\":").Append(JsonQuote(w.Kind))
                  .Append(",\"till\":").Append(w.Till.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"name\":").Append(JsonQuote(w.Name));
            }
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        /// ¿el recibo entrante es el SEGUNDO uso de un vale que ya estaba
        /// cerrado por OTRA venta? Una misma venta re-enviando su propio
        /// recibo (used_sale igual) NO cuenta.
        private static bool VdIsSecondUse(string incoming, string existing) {
            // Empty input on either side gives false. Otherwise ShopTicketSync.VoucherUsedByOther
            // makes the decision.
            if (string.IsNullOrEmpty(incoming) || string.IsNullOrEmpty(existing)) return false;
            return ShopTicketSync.VoucherUsedByOther(existing, incoming);
        }

        /// <summary>
        /// Returns the same list instance when nothing is dropped, and VdIngestFilter relies on
        /// that reference check. keep is created at the first duplicate, filled with the entries
        /// before it, and then gets each kept entry. ex is assigned only when the earlier checks
        /// pass, because of short-circuit evaluation. A duplicate is dropped even when recording it
        /// throws.
        /// </summary>
        private List<string> VdCheckIngest(List<string> vouchers, List<string> sales) {
            if (vouchers == null || vouchers.Count == 0) return vouchers;
            List<string> keep = null;
            Dictionary<string, string> names = null;
            for (int q = 0; q < vouchers.Count; q++) {
                string v = vouchers[q];
                string code = string.IsNullOrEmpty(v) ? "" : ShopTicketSync.JsonStr(v, "code");
                string ex = null;
                // solo el caso claro y confirmado: recibo cerrado de OTRA
                // venta + el disco YA tiene ese código usado por otra venta
                bool dup = code.Length > 0 && ShopTicketSync.VoucherClosed(v)
                    && VdUsedSale(v).Length > 0 && VdIsSecondUse(v, ex = VdFindVoucher(code));
                if (!dup) { if (keep != null) keep.Add(v); continue; }
                if (keep == null) {
                    keep = new List<string>();
                    for (int k = 0; k < q; k++) keep.Add(vouchers[k]);
                }
                try {
                    // Device names are loaded at most once per call, and only when a duplicate is
                    // found.
                    if (names == null) names = VdNames();
                    string sv = VdSaleUsing(sales, code, VdUsedSale(v));
                    VdWho prev = VdWhoOf(ex, VdSaleByNo(VdUsedSale(ex)), names);
                    VdWho act = VdWhoOf(v, sv, names);
                    // Amount used comes from the matching sale's voucher_used, or else from the
                    // voucher's used_amount. The replacement code comes from voucher_new, or else
                    // replaced_by. For example, with voucher_left 0 and voucher_new "X", left
                    // becomes the amount of X in this same batch, say 12.5.
                    double saleTail = sv != null ? LoyDbl(sv, "voucher_used", 0) : LoyDbl(v, "used_amount", 0);
                    string nc = sv != null ? ShopTicketSync.JsonStr(sv, "voucher_new") : "";
                    if (nc == null || nc.Length == 0) nc = ShopTicketSync.JsonStr(v, "replaced_by") ?? "";
                    double left = sv != null ? LoyDbl(sv, "voucher_left", 0) : 0;
                    if (nc.Length > 0 && left <= 0.001) left = VdAmountOf(vouchers, nc);
                    // The original amount prefers the stored voucher's amount and falls back to
                    // the incoming one.
                    VdRecord(code, LoyDbl(ex, "amount", LoyDbl(v, "amount", 0)), saleTail, nc, left, prev, act);
                } catch { }
            }
            return keep ?? vouchers;
        }

        /// Filtro del body de vouchers: quita los recibos de segundo uso.
        private string VdIngestFilter(string raw, ref List<string> vouchers, List<string> sales) {
            try {
                List<string> f = VdCheckIngest(vouchers, sales);
                if (object.ReferenceEquals(f, vouchers)) return raw;
                vouchers = f;
                return ReplaceIngestArrayJson(raw, "vouchers", vouchers);
            } catch { return raw; }
        }

        /// <summary>
        /// Returns the amount of the first voucher whose code matches without case, or 0 when none
        /// matches.
        /// </summary>
        private static double VdAmountOf(List<string> vouchers, string code) {
            if (vouchers == null || string.IsNullOrEmpty(code)) return 0;
            for (int i = 0; i < vouchers.Count; i++)
                if (string.Equals(ShopTicketSync.JsonStr(vouchers[i], "code"), code, StringComparison.OrdinalIgnoreCase)) return LoyDbl(vouchers[i], "amount", 0);
            return 0;
        }

        /// <summary>
        /// Among sales whose voucher_code matches, the one whose ticket_number equals no is
        /// preferred. Otherwise the first match is returned, or null when there is none.
        /// </summary>
        private static string VdSaleUsing(List<string> sales, string code, string no) {
            if (sales == null) return null;
            string any = null;
            for (int i = 0; i < sales.Count; i++) {
                string s = sales[i];
                if (string.IsNullOrEmpty(s)) continue;
                if (!string.Equals(ShopTicketSync.JsonStr(s, "voucher_code"), code, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(ShopTicketSync.JsonStr(s, "ticket_number"), no, StringComparison.OrdinalIgnoreCase)) return s;
                if (any == null) any = s;
            }
            return any;
        }

        /// <summary>
        /// Both files live under StoreDir().
        /// </summary>
        private string VdFile() { return Path.Combine(StoreDir(), "vale-dup.jsonl"); }
        private string VdSeenFile() { return Path.Combine(StoreDir(), "vale-dup-seen.json"); }
        /// <summary>
        /// Current UTC time as Unix milliseconds.
        /// </summary>
        private static long VdNowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
    }
}
