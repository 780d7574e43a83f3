/*
 * Runs the shop side of a web member channel. A one-shot timer pass pulls items from a remote
 * inbox and turns each one into a stored request or a direct state change. It then acknowledges
 * only the items that were saved, so the rest come back next time. Customer lookup and creation
 * read the customers file and match on phone digits, email or a normalized NIP. Shared state in
 * _mw is guarded by _mwLock, and each change is followed by MwBump and MwSave under that lock. The
 * same pass sends queued mails, pushes shop info when its hash changes, and checks pending
 * requests against local stock, reservation and invoice data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Scans customers in file order, skipping deleted ones, and returns the id of the first
        /// one whose phone or email matches. It returns 0 with an empty name when the file is
        /// missing, nothing matches or parsing throws.
        /// </summary>
        int MwFindCustomer(string phone, string email, out string name) {
            name = "";
            string p = MwDigits(phone);
            string em = (email ?? "").Trim().ToLowerInvariant();
            try {
                byte[] b = ReadBytesOrNull(CustomersFile());
                if (b == null) return 0;
                List<string> objs = ShopTicketSync.ObjectsInArray(b, "customers");
                for (int i = 0; i < objs.Count; i++) {
                    if (CustomerDeleted(objs[i])) continue;
                    string ph = MwDigits(ShopTicketSync.JsonStr(objs[i], "phone"));
                    string em2 = (ShopTicketSync.JsonStr(objs[i], "email") ?? "").Trim().ToLowerInvariant();
                    // The length guards stop blank or very short values from matching. Without
                    // them, an empty query email would equal every customer's empty email and
                    // return the first such customer.
                    bool hit = (p.Length >= 6 && ph.Length >= 6 && ph == p) || (em.Length > 3 && em2 == em);
                    if (hit) { name = ShopTicketSync.JsonStr(objs[i], "name"); return LoyInt(objs[i], "id", 0); }
                }
            } catch { }
            return 0;
        }

        /// <summary>
        /// Matches on NIP alone after both sides go through MwNifNorm. Normalized input shorter
        /// than 5 characters is rejected before the file is read, so fragments never match.
        /// </summary>
        int MwFindCustomerByNif(string nif, out string name) {
            name = "";
            string n = MwNifNorm(nif);
            if (n.Length < 5) return 0;
            try {
                byte[] b = ReadBytesOrNull(CustomersFile());
                if (b == null) return 0;
                List<string> objs = ShopTicketSync.ObjectsInArray(b, "customers");
                for (int i = 0; i < objs.Count; i++) {
                    if (CustomerDeleted(objs[i])) continue;
                    if (MwNifNorm(ShopTicketSync.JsonStr(objs[i], "nif")) != n) continue;
                    name = ShopTicketSync.JsonStr(objs[i], "name");
                    return LoyInt(objs[i], "id", 0);
                }
            } catch { }
            return 0;
        }

        /// <summary>
        /// Uppercases and drops spaces, hyphens, dots and tabs, keeping every other character. For
        /// example, "b-12.345 678" becomes "B12345678", so differently typed forms of one NIP
        /// compare equal.
        /// </summary>
        static string MwNifNorm(string s) {
            StringBuilder b = new StringBuilder();
            string u = (s ?? "").ToUpperInvariant();
            for (int i = 0; i < u.Length; i++) {
                char c = u[i];
                if (c == ' ' || c == '-' || c == '.' || c == '\t') continue;
                b.Append(c);
            }
            return b.ToString();
        }

        /* tworzy kartę klientki z danych gościa webowego */
        int MwCreateCustomer(string name, string phone, string email,
                             string nif = "", string ctype = "", int re = -1) {
            // The new id starts at 1 and is raised to the stored nextCustomerId if that is larger,
            // then past every existing id. For example, nextCustomerId 40 with a highest id of 42
            // gives 43.
            int next = 1;
            try {
                byte[] b = ReadBytesOrNull(CustomersFile());
                if (b != null) {
                    string c = Encoding.UTF8.GetString(b);
                    int nc;
                    if (int.TryParse(ShopTicketSync.JsonBare(c, "nextCustomerId"), out nc) && nc > next) next = nc;
                    List<string> objs = ShopTicketSync.ObjectsInArray(b, "customers");
                    for (int i = 0; i < objs.Count; i++) { int cid = LoyInt(objs[i], "id", 0); if (cid >= next) next = cid + 1; }
                }
            } catch { return 0; }
            string iso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            string nif2 = MwClip(nif, 20).ToUpperInvariant();
            // A customer type is kept only when one was supplied and WhOn() is true. MwCtype then
            // reduces it to "A", "E" or empty.
            string ci = ctype != null && ctype.Length > 0 && WhOn() ? MwCtype(ctype) : "";
            // When re was not given, type A defaults to true and type E to false. An explicit re
            // is written as true only when it equals 1.
            if (ci.Length > 0 && re < 0) re = (ci == "A") ? 1 : 0;   /* -1 = nie podano */
            StringBuilder sb = new StringBuilder();
            // Builds a one-customer document whose nextCustomerId is next+1. The fields are
            // clipped before quoting, and address fields are written empty.
            sb.Append("{\"customers\":[{\"id\":").Append(next)
              .Append(",\"nif\":").Append(nif2.Length > 0 ? JsonQuote(nif2) : "\"\"")
              .Append(",\"name\":").Append(JsonQuote(MwClip(name, 60)))
              .Append(",\"address\":\"\",\"postalCode\":\"\",\"city\":\"\",\"province\":\"\"")
              .Append(",\"phone\":").Append(JsonQuote(MwClip(phone, 24)))
              .Append(",\"email\":").Append(JsonQuote(MwClip(email, StkExtraDays)));
            if (ci.Length > 0)
                sb.Append(",\"ctype\":\"").Append(ci).Append("\",\"re\":").Append(re == 1 ? "true" : "false");
            sb.Append(",\"country\":\"\",\"source\":\"web\",\"createdAt\":").Append(JsonQuote(iso))
              .Append(",\"updatedAt\":").Append(JsonQuote(iso))
              .Append("}],\"nextCustomerId\":").Append(next + 1).Append('}');
            // A failed write returns 0, which callers read as "no customer created"; otherwise the
            // new id is returned.
            if (!WriteCustomersRawOk(sb.ToString())) return 0;
            return next;
        }

        /// <summary>
        /// Accepts only "A" or "E", case-insensitive and trimmed. Anything else, including null,
        /// gives an empty string.
        /// </summary>
        static string MwCtype(object v) {
            string s = (WsS(v) ?? "").Trim().ToUpperInvariant();
            if (s != "A" && s != "E") return "";
            return s;
        }

        /* dopisuje ctype/re z wiersza klienta, jeśli są */
        static void MwCtypeAppend(StringBuilder sb, string row) {
            // A plain text search for either key skips the JSON parse for rows that cannot contain
            // them.
            if (string.IsNullOrEmpty(row) || (row.IndexOf("\"ctype\"", StringComparison.Ordinal) < 0 && row.IndexOf("\"re\"", StringComparison.Ordinal) < 0)) return;
            Dictionary<string, object> ro = WsParse(row) as Dictionary<string, object>;
            if (ro == null) return;
            string ci = MwCtype(WsGet(ro, "ctype"));
            if (ci.Length > 0) sb.Append(",\"ctype\":\"").Append(ci).Append('"');
            object re = WsGet(ro, "re");
            // re is appended only when the parsed value is a real boolean, so strings or numbers
            // under that key are ignored.
            if (re is bool) sb.Append(",\"re\":").Append((bool)re ? "true" : "false");
        }

        /// <summary>
        /// Returns true when the item is handled for good, whether stored or deliberately dropped,
        /// so the caller may acknowledge it. False means it should come back in a later pass. Items
        /// with no id, and ids already in the acked list, count as handled so that repeated
        /// deliveries do nothing.
        /// </summary>
        bool MwTakeInbox(Dictionary<string, object> it, Dictionary<string, int> tokMap) {
            string id = WsStr(it, "id"), k = WsStr(it, "kind");
            string tok = WsStr(it, "tok").ToLowerInvariant();
            if (id.Length == 0) return true;
            // If the store cannot be loaded, the item is left unacknowledged rather than being
            // lost.
            lock (_mwLock) { MwEnsureLoaded(); if (!_mwLoaded) return false;
                List<object> acked = MwL(_mw, "acked");
                for (int a = 0; a < acked.Count; a++) if (WsS(acked[a]) == id) return true;
            }
            if (k == "reg") {
                // A registration whose token is already mapped to a customer is a repeat and is
                // only acknowledged.
                if (tokMap.ContainsKey(tok)) return MwMarkTaken(id, null);
                string name = MwClip(WsStr(it, "name"), 60), phone = MwClip(WsStr(it, "phone"), 24);
                string email = MwClip(WsStr(it, "email"), StkExtraDays);
                /* match po telefonie/mailu, potem po NIP */
                string fname; bool matchNif = false;
                int match = MwFindCustomer(phone, email, out fname);
                string nif = MwClip(WsStr(it, "nif"), 20).ToUpperInvariant();
                // The NIP lookup runs only when phone and email found nothing. matchNif records
                // that the suggested match came from the NIP.
                if (match <= 0 && nif.Length > 0) { match = MwFindCustomerByNif(nif, out fname); matchNif = match > 0; }
                Dictionary<string, object> r = MwNew();
                r["id"] = id; r["k"] = "reg"; r["tok"] = tok; r["at"] = WsStr(it, "at");
                r["name"] = name; r["phone"] = phone; r["email"] = email;
                r["lang"] = WsStr(it, "lang"); r["bday"] = WsStr(it, "bday");
                r["ref"] = WsStr(it, "ref"); r["mail"] = WsBool(it, "mail");
                r["consentAt"] = WsStr(it, "consentAt");
                string ct = MwCtype(WsGet(it, "ctype"));
                // re can be true only for type A, and only when the item itself says so.
                if (ct.Length > 0) { r["ctype"] = ct; r["re"] = ct == "A" && WsBool(it, "re"); }
                if (nif.Length > 0) r["nif"] = nif;
                Dictionary<string, object> claim = WsGet(it, "claim") as Dictionary<string, object>;
                if (claim != null) { r["claim"] = WsStr(claim, "t"); r["claimK"] = WsStr(claim, "k"); }
                // Registration requests stay at "wait" until MwFinishReg links them to a customer.
                // match and matchName are only a suggestion recorded for that step.
                r["st"] = "wait";
                if (match > 0) {
                    r["match"] = (double)match; r["matchName"] = fname;
                    if (matchNif) r["matchNif"] = true;
                }
                r["text"] = name;
                bool ok;
                // The request and its acked marker are added under one lock and saved together. ok
                // is false if the save fails, so the item is retried.
                lock (_mwLock) { MwAddReq(r); MwBump(); ok = MwMarkTakenLocked(id) && MwSave(); }
                return ok;
            }
            int cid;
            // Every other kind needs a token mapped to a positive customer id. Unknown tokens are
            // acknowledged and dropped without a request.
            if (!tokMap.TryGetValue(tok, out cid) || cid <= 0) return MwMarkTaken(id, null);
            Dictionary<string, object> q = MwNew();
            q["id"] = id; q["k"] = k; q["cid"] = (double)cid; q["at"] = WsStr(it, "at");
            q["lang"] = WsStr(it, "lang");
            if (k == "bday") {
                string md = WsStr(it, "md"); bool ok;
                lock (_mwLock) {
                    // A birthday is stored only when md is exactly 5 characters. A web sync is
                    // then scheduled 5 seconds out.
                    if (md.Length == 5) MwD(_mw, "bday")[MwKey(cid)] = md;
                    MwBump(); ok = MwMarkTakenLocked(id) && MwSave();
                    LoyWebSchedule(5000);
                }
                return ok;
            }
            // Mail items carry nothing to store and are only acknowledged.
            if (k == "mail") return MwMarkTaken(id, null);
            // Claims are resolved at once, and the stored request records the outcome as "done" or
            // "no" instead of waiting.
            if (k == "claim") {
                bool claimed = MwClaimTicket(cid, WsStr(it, "t"), WsStr(it, "k"));
                q["st"] = claimed ? "done" : "no";
                q["text"] = WsStr(it, "t");
                if (!claimed) q["note"] = "not found";
                return MwMarkTaken(id, q);
            }
            q["st"] = "wait";
            if (k == "inv") {
                q["t"] = WsStr(it, "t"); q["text"] = WsStr(it, "t");
                q["nif"] = WsStr(it, "nif"); q["name"] = WsStr(it, "name");
                q["addr"] = WsStr(it, "addr"); q["cp"] = WsStr(it, "cp"); q["city"] = WsStr(it, "city");
                q["email"] = MwClip(WsStr(it, "email"), StkExtraDays);
                string ci = MwCtype(WsGet(it, "ctype"));
                if (ci.Length > 0) { q["ctype"] = ci; q["re"] = ci == "A" && WsBool(it, "re"); }
            } else if (k == "stock" || k == "rsv") {
                q["text"] = WsStr(it, "text");
                string br = WsStr(it, "b"); if (br.Length > 0) q["b"] = br;
                if (k == "rsv") {
                    // The reservation quantity is clamped to 1..20, so 0 becomes 1 and 35 becomes
                    // 20. A day is kept only when it is exactly 10 characters.
                    q["q"] = Math.Max(1, Math.Min(20, WsNum(it, "q")));
                    string day = WsStr(it, "day"); if (day.Length == 10) q["day"] = day;
                }
            } else if (k == "forget") {
                q["text"] = "";
            } else return MwMarkTaken(id, null);
            return MwMarkTaken(id, q);
        }

        /* zdejmuje pozycję ze skrzynki i odnotowuje req (jeśli jest) */
        bool MwMarkTaken(string id, Dictionary<string, object> req) {
            lock (_mwLock) {
                MwEnsureLoaded();
                if (!_mwLoaded) return false;
                if (req != null) MwAddReq(req);
                MwBump();
                return MwMarkTakenLocked(id) && MwSave();
            }
        }

        /// <summary>
        /// The caller must hold _mwLock. Only the newest 600 ids are kept, oldest removed first, so
        /// an id older than that window is no longer recognised as taken.
        /// </summary>
        bool MwMarkTakenLocked(string id) {
            List<object> acked = MwL(_mw, "acked");
            acked.Add(id);
            while (acked.Count > 600) acked.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Links the token to the customer first; if that fails, nothing else changes and false is
        /// returned. It then copies birthday and language and records the referrer. A referrer is
        /// stored only when it is positive, is not the customer, and no earlier refBy exists, so
        /// the first referral stays.
        /// </summary>
        bool MwFinishReg(Dictionary<string, object> req, int cid) {
            string tok = WsStr(req, "tok");
            if (!MwLinkWeb(cid, tok)) return false;
            string bd, wl, rf; int owner;
            lock (_mwLock) {
                MwEnsureLoaded(); if (!_mwLoaded) return false;
                bd = WsStr(req, "bday");
                if (bd.Length == 5) MwD(_mw, "bday")[MwKey(cid)] = bd;
                wl = WsStr(req, "lang");
                if (wl.Length > 0) MwD(_mw, "lang")[MwKey(cid)] = wl;
                rf = WsStr(req, "ref");
                owner = MwRefOwner(rf);
                if (owner > 0 && owner != cid && WsNum(MwD(_mw, "refBy"), MwKey(cid)) <= 0)
                    MwD(_mw, "refBy")[MwKey(cid)] = (double)owner;
                MwRefOf(cid, true);
                // Phone and email are removed from the finished request, leaving the id under cid.
                req.Remove("phone"); req.Remove("email");
                req["st"] = "done"; req["cid"] = (double)cid;
                // A request taken in an earlier pass is already in the list. It is added only when
                // no request with that id exists, which avoids duplicates.
                if (MwReq(WsStr(req, "id")) == null) MwAddReq(req);
                MwMarkTakenLocked(WsStr(req, "id"));
                MwBump();
                if (!MwSave()) return false;
            }
            // The claim runs after the lock is released, so the sale lookup in MwClaimTicket does
            // not run while _mwLock is held.
            string claim = WsStr(req, "claim");
            if (claim.Length > 0) MwClaimTicket(cid, claim, WsStr(req, "claimK"));
            LoyWebSchedule(QxWaitFirstMs);
            try { LoyStatsSchedule(3000); } catch { }
            return true;
        }

        /// <summary>
        /// Claims a sale for a customer only if the caller's key, at least 10 characters long,
        /// equals the sale's mq value. A sale already tied to another customer is refused.
        /// </summary>
        bool MwClaimTicket(int cid, string tno, string key) {
            if (cid <= 0 || string.IsNullOrEmpty(tno) || string.IsNullOrEmpty(key) || key.Length < 10) return false;
            // The sale is fetched through HandleSale with a synthetic request, not over the
            // network.
            HttpReq res = new HttpReq(); res.Path = "/api/sale?ticket=" + Uri.EscapeDataString(tno);
            string obj = "";
            try {
                HttpRes r = HandleSale(res);
                string s = r != null && r.Body != null ? Encoding.UTF8.GetString(r.Body) : "";
                int at = s.IndexOf("\"sale\":", StringComparison.Ordinal);
                // The body must contain "ok":true, and the text after "sale": is taken up to the
                // last character. That strips the outer closing brace when sale is the final
                // member, e.g. {"ok":true,"sale":{...}} yields {...}.
                if (at > 0 && s.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) obj = s.Substring(at + 7, s.Length - at - 8);
            } catch { obj = ""; }
            if (obj.Length < 2 || obj[0] != '{') return false;
            if (!string.Equals(ShopTicketSync.JsonStr(obj, "mq"), key, StringComparison.Ordinal)) return false;   /* pewna tożsamość paragonu */
            int ocid = LoyInt(obj, "customer_id", 0);
            if (ocid > 0 && ocid != cid) return false;   /* paragon cudzy: zignoruj */
            lock (_mwLock) {
                MwEnsureLoaded(); if (!_mwLoaded) return false;
                // Sales whose doc_type is "return" are recorded with the return flag set.
                MwAddReceipt(cid, obj, ShopTicketSync.JsonStr(obj, "doc_type") == "return");
                MwBump(); MwSave();
            }
            LoyWebSchedule(3000);
            return true;
        }

        /// <summary>
        /// One timer is created lazily, then only rescheduled as a one-shot. Data directories where
        /// YunImg.IsSlaveDir is true never schedule it, and any failure here is swallowed.
        /// </summary>
        void MwNetSchedule(int dueMs) {
            try {
                if (YunImg.IsSlaveDir(_dataDir)) return;
                lock (_mwQLock) {
                    if (_mwNetTimer == null) _mwNetTimer = new System.Threading.Timer(MwNetTick, null, dueMs, Timeout.Infinite);
                    else _mwNetTimer.Change(dueMs, Timeout.Infinite);
                }
            } catch { }
        }
        void MwNetTick(object state) {
            // If a tick is still running, this one reschedules 30 seconds out and leaves, so
            // passes never overlap. After a normal pass the next one is due in 90 seconds.
            if (Interlocked.Exchange(ref _mwNetBusy, 1) == 1) { MwNetSchedule(30000); return; }
            try {
                if (HubKind() != "slave") MwNetPass();
            } catch (Exception ex) { try { BootLog.Mark("memweb net " + ex.GetType().Name); } catch { } }
            finally { Interlocked.Exchange(ref _mwNetBusy, 0); }
            MwNetSchedule(90000);
        }
        /// <summary>
        /// The pass order matters. Local work runs first: the birthday pass at most every 10
        /// minutes, then gifts and local checks. After that it pushes shop info, reads the inbox
        /// and sends mail. Nothing goes online until web has been on at least once or mails are
        /// waiting.
        /// </summary>
        void MwNetPass() {
            bool web, okFlag, mailPending;
            lock (_mwLock) {
                MwEnsureLoaded(); if (!_mwLoaded) return;
                web = MwWebOn();
                MwBalOn();
                // _mwSlowAt is moved forward before the birthday pass runs, so a failing pass
                // still waits 10 minutes.
                if (DateTime.Now >= _mwSlowAt) {   /* wolne rzeczy co 10 min, nie co 90 s */
                    _mwSlowAt = DateTime.Now.AddMinutes(10);
                    MwBdayPassLocked();
                }
            }
            MwGiftPass();
            MwLocalChecks();
            lock (_mwLock) {
                if (web) _mw["everOn"] = true;
                okFlag = WsBool(_mw, "everOn"); mailPending = MwL(_mw, "mails").Count > 0;
            }
            if (!okFlag && !mailPending) return;
            string shop, key;
            if (!LoyWebKey(out shop, out key)) return;
            string info = MwShopInfoJson(web);
            string hash = Sha256Hex(Encoding.UTF8.GetBytes(info));
            // Shop info is posted only when its hash differs from the last accepted one.
            // _mwShopSent changes only on success, so a failed post is retried next pass.
            if (okFlag && hash != _mwShopSent) {
                int code;
                string rb = LoyWebPost("shop", info, shop, key, out code);
                if (code == 200 && OfferWebOk(rb)) {
                    _mwShopSent = hash;
                    string pub = PrinterBridge.JsonStr(rb, "pub") ?? "";
                    // A returned pub value of exactly 10 characters updates pub and url, and a
                    // save happens only when it changed.
                    if (pub.Length == 10) lock (_mwLock) {
                        if (WsStr(_mw, "pub") != pub) { _mw["pub"] = pub; _mw["url"] = "https://torrelor.example/m/s/" + pub; MwBump(); MwSave(); }
                    }
                } else if (code == 403) OfferWebDropKey(rb);
            }
            // With web off, the inbox is not read, but queued mails still go out.
            if (!web) { MwMailPass(shop, key); return; }
            int inboxCode;
            string ib = LoyWebPost("inbox", "{}", shop, key, out inboxCode);
            if (inboxCode == 200 && OfferWebOk(ib)) {
                object o = WsParse(ib);
                List<object> items = WsArr(WsGet(o as Dictionary<string, object>, "items"));
                if (items.Count > 0) {
                    Dictionary<string, int> tokMap = MwTokMap();
                    List<string> done = new List<string>();
                    for (int i = 0; i < items.Count; i++) {
                        Dictionary<string, object> it = items[i] as Dictionary<string, object>; if (it == null) continue;
                        bool taken = false;
                        // An exception while taking one item leaves it unacknowledged and does not
                        // stop the rest of the batch.
                        try { taken = MwTakeInbox(it, tokMap); } catch { taken = false; }
                        if (taken) done.Add(WsStr(it, "id"));   /* tylko trwale wziete — reszta idzie ponownie */
                        if (WsStr(it, "kind") == "reg") tokMap = MwTokMap();   /* nowa tozsamosc widoczna w tej samej turze */
                    }
                    if (done.Count > 0) {
                        StringBuilder b = new StringBuilder("{\"ids\":[");
                        for (int i = 0; i < done.Count; i++) { if (i > 0) b.Append(','); b.Append(JsonQuote(done[i])); }
                        b.Append("]}");
                        int c; LoyWebPost("ack", b.ToString(), shop, key, out c);   /* kasuje ze skrzynki gdy wziete */
                    }
                    // Any non-empty batch schedules a web sync 3 seconds later, even when no item
                    // was taken.
                    LoyWebSchedule(3000);
                }
            }
            MwMailPass(shop, key);
        }

        /* wysyła do 100 maili na turę */
        void MwMailPass(string shop, string key) {
            List<Dictionary<string, object>> pick = new List<Dictionary<string, object>>();
            lock (_mwLock) { foreach (object o in MwL(_mw, "mails")) { Dictionary<string, object> m = o as Dictionary<string, object>; if (m != null) pick.Add(m); if (pick.Count >= 100) break; } }
            bool promoDue; lock (_mwLock) { promoDue = WsBool(_mw, "promoDue"); }
            if (pick.Count == 0 && !promoDue) return;
            if (pick.Count > 0) {
                StringBuilder b = new StringBuilder("{\"items\":[");
                int cnt = 0;
                for (int i = 0; i < pick.Count; i++) {
                    string tok = MwTokOf((int)WsNum(pick[i], "cid"));
                    if (tok.Length == 0) continue;
                    if (cnt++ > 0) b.Append(',');
                    b.Append("{\"id\":").Append(JsonQuote(WsStr(pick[i], "id"))).Append(",\"tok\":").Append(JsonQuote(tok))
                     .Append(",\"kind\":").Append(JsonQuote(WsStr(pick[i], "kind"))).Append(",\"a\":");
                    WsWrite(b, WsGet(pick[i], "a"));
                    b.Append('}');
                }
                b.Append("]}");
                int code;
                string rb = LoyWebPost("mail", b.ToString(), shop, key, out code);
                if (code == 200 && OfferWebOk(rb)) lock (_mwLock) {
                    List<object> ml = MwL(_mw, "mails");
                    // After a successful post, every picked entry is removed from the queue by
                    // reference, including those left out for lacking a token. Mails queued during
                    // the post stay for the next pass.
                    for (int i = 0; i < pick.Count; i++) ml.Remove(pick[i]);
                    MwSave();
                }
            }
            // The promo broadcast flag is cleared only after the server accepts it, so a failed
            // send repeats next pass.
            if (promoDue) {
                int code;
                string rb = LoyWebPost("mail", "{\"all\":\"promo\"}", shop, key, out code);
                if (code == 200 && OfferWebOk(rb)) lock (_mwLock) { _mw.Remove("promoDue"); MwSave(); }
            }
        }

        /* stan lokalny zgłoszeń web: dostawy, rezerwacje, faktury */
        void MwLocalChecks() {
            List<Dictionary<string, object>> stocks = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> rsvs = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> invs = new List<Dictionary<string, object>>();
            lock (_mwLock) {
                foreach (object o in MwL(_mw, "reqs")) { Dictionary<string, object> r = o as Dictionary<string, object>; if (r == null) continue; if (WsStr(r, "st") != "ok" && WsStr(r, "st") != "wait") continue;
                    string k = WsStr(r, "k");
                    if (k == "stock" && WsStr(r, "st") == "ok" && WsStr(r, "b").Length > 0) stocks.Add(r);
                    else if (k == "rsv" && WsStr(r, "st") == "ok" && WsStr(r, "rsv").Length > 0) rsvs.Add(r);
                    else if (k == "inv") invs.Add(r);
                }
            }
            bool dirty = false;
            if (stocks.Count > 0) {
                for (int i = 0; i < stocks.Count; i++) {
                    Dictionary<string, object> r = stocks[i];
                    ProdLite h = null; try { h = FindProdLite(WsStr(r, "b"), ""); } catch { h = null; }
                    // A stock request is marked as arrived, and a mail is queued, only when the
                    // product is found with positive shop stock. The mail uses the product name,
                    // or the request text when the name is empty.
                    if (h == null || h.StockShop <= 0) continue;
                    lock (_mwLock) {
                        r["st"] = "arrived"; r["stAt"] = MwNow();
                        MwQueueMail((int)WsNum(r, "cid"), "stock", new string[] { "item", MwClip(h.Name.Length > 0 ? h.Name : WsStr(r, "text"), ProdCodeMaxLen) });
                    }
                    dirty = true;
                }
            }
            if (rsvs.Count > 0) {
                string today = MwToday();
                for (int i = 0; i < rsvs.Count; i++) {
                    Dictionary<string, object> r = rsvs[i];
                    string uid = WsStr(r, "rsv"), state = "";
                    // The reservation state is read under _crLock alone, so the two locks are
                    // never held together here.
                    lock (_crLock) { CrEnsureLoaded(); Dictionary<string, object> cl = _crLoaded ? CrFindRsvLocked(uid) : null; state = cl != null ? WsStr(cl, "st") : ""; }
                    // A reservation taken or cancelled in the shop closes the web request as
                    // "done" or "cancel".
                    if (state == "taken" || state == "cancel") {   /* załatwiona u nas */
                        lock (_mwLock) { r["st"] = state == "taken" ? "done" : "cancel"; r["stAt"] = MwNow(); }
                        dirty = true;
                        continue;
                    }
                    string until = WsStr(r, "until");
                    // An open reservation whose 10-character until value sorts before today as
                    // text is closed as cancelled with by "web-expire". The request is marked
                    // expired even if that close throws.
                    if (state == "open" && until.Length == 10 && string.CompareOrdinal(until, today) < 0) {
                        Dictionary<string, object> cb = MwNew(); cb["uid"] = uid; cb["by"] = "web-expire";
                        try { CrRsvClose(cb, "cancel"); } catch { }
                        lock (_mwLock) { r["st"] = "expired"; r["stAt"] = MwNow(); }
                        dirty = true;
                    }
                }
            }
            if (invs.Count > 0) {   /* sprawdza czy u nas jest faktura z tego tiketu */
                string inv = "";
                try { string ip = Path.Combine(StoreDir(), "invoices.json"); if (File.Exists(ip)) inv = File.ReadAllText(ip, Encoding.UTF8); } catch { inv = ""; }
                if (inv.Length > 0) {
                    List<string> invObjs = null;
                    for (int i = 0; i < invs.Count; i++) {
                        Dictionary<string, object> r = invs[i];
                        string t = WsStr(r, "t");
                        // A substring test on the raw file skips tickets it cannot contain. The
                        // file is parsed into objects only once, and only when some ticket passes
                        // that test.
                        if (t.Length == 0 || inv.IndexOf(t, StringComparison.Ordinal) < 0) continue;
                        if (invObjs == null) invObjs = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(inv), "invoices");
                        string invNo = "";
                        // Uses the first invoice whose origin_ticket equals the ticket, taking its
                        // invoice_number or, if empty, its ticket_number.
                        for (int k = 0; k < invObjs.Count; k++) { if (ShopTicketSync.JsonStr(invObjs[k], "origin_ticket") != t) continue; invNo = ShopTicketSync.JsonStr(invObjs[k], "invoice_number"); if (invNo.Length == 0) invNo = ShopTicketSync.JsonStr(invObjs[k], "ticket_number"); break; }
                        if (invNo.Length > 0) { lock (_mwLock) { MwInvDoneLocked(r, invNo); } dirty = true; }
                    }
                }
            }
            try { if (MwA4FillInvoices()) dirty = true; } catch { }
            // All changes from this check are saved once at the end, followed by a web sync 3
            // seconds out.
            if (dirty) { lock (_mwLock) { MwBump(); MwSave(); } LoyWebSchedule(3000); }
        }
    }
}
