/*
 * Serves the member web requests: the owner's settings update, the staff actions on queued web
 * requests, and the data for A4 receipts. Settings and requests live in the shared _mw store.
 * Every change to it follows one pattern: take _mwLock, call MwEnsureLoaded, change the store,
 * call MwBump, then call MwSave. Network and loyalty jobs are scheduled only after the lock is
 * released. The A4 helpers build receipt data as plain dictionaries and lists: item lines, gross,
 * discount and VAT totals, the shop header and the customer block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost {
        /// <summary>
        /// Checks the owner password, then builds a full replacement settings dictionary, validates
        /// it and swaps it into _mw["set"]. The user is the request's authenticated UserName if
        /// present, otherwise the body's "user" field. Any validation return happens before the
        /// swap, so a rejected call leaves the stored settings untouched.
        /// </summary>
        private HttpRes MwSetSettings(HttpReq req, Dictionary<string, object> body) {
            string user = req != null && !string.IsNullOrEmpty(req.UserName) ? req.UserName : WsStr(body, "user");
            if (!LoyOwnerPassOk(user, WsStr(body, "pass"))) {
                return Json(200, "{\"ok\":false,\"error\":\"owner\"}");
            }
            Dictionary<string, object> input = WsGet(body, "set") as Dictionary<string, object>;
            if (input == null) {
                return Json(400, "{\"ok\":false,\"error\":\"set\"}");
            }
            HttpRes result;
            // The whole read, validate and write runs under _mwLock so two concurrent saves cannot
            // interleave their copies of the settings.
            lock (_mwLock) {
                MwEnsureLoaded();
                // Refuses with 503 when the store could not be loaded, rather than building
                // settings on top of a store that was never read.
                if (!_mwLoaded) {
                    return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                }
                Dictionary<string, object> old = MwSet();
                // Copies the old settings with an ordinal comparer. Keys not rewritten below, such
                // as an earlier agreedAt stamp, carry over. The old dictionary stays intact so it
                // can be restored if the save fails.
                Dictionary<string, object> next = new Dictionary<string, object>(old, StringComparer.Ordinal);
                bool balOn = WsBool(input, "balOn");
                // The rate is rounded to one decimal before the range check, so 1.96 becomes 2.0
                // and passes.
                double rate = Math.Round(WsNum(input, "rate"), 1);
                // The rate is only enforced while balOn is true. With balOn false an out-of-range
                // rate is accepted, and the check below simply keeps the previous stored rate.
                if (balOn && (rate < 2d || rate > InsWTurn)) {
                    return Json(200, "{\"ok\":false,\"error\":\"rate\"}");
                }
                // Agreement is demanded only on the off-to-on transition. It stamps the time, the
                // user and MwTermsVer. A setting that stays on keeps its original stamps through
                // the copy.
                if (balOn && !WsBool(old, "balOn")) {
                    if (!WsBool(input, "agree")) {
                        return Json(200, "{\"ok\":false,\"error\":\"agree\"}");
                    }
                    next["agreedAt"] = MwNow();
                    next["agreedBy"] = MwClip(user, 64);
                    next["agreedVer"] = MwTermsVer;
                }
                next["balOn"] = balOn;
                if (rate >= 2d && rate <= InsWTurn) {
                    next["rate"] = rate;
                }
                next["webOn"] = WsBool(input, "webOn");
                foreach (string flag in new string[] { "regOn", "invOn", "stockOn", "rsvOn", "mailPromo", "newsOn", "showEmail", "ticketQr" }) {
                    next[flag] = WsBool(input, flag);
                }
                // A missing, zero or negative rsvDays defaults to 3, then is rounded and clamped
                // to 1..14. For example, 20 becomes 14 and 2.6 becomes 3.
                next["rsvDays"] = Math.Max(1d, Math.Min(14d, Math.Round(WsNum(input, "rsvDays") > 0d ? WsNum(input, "rsvDays") : 3d)));
                next["hours"] = MwClip(WsStr(input, "hours"), 400);
                double lat = WsNum(input, "lat");
                double lng = WsNum(input, "lng");
                // Rejecting here discards everything written into next so far, because next has
                // not yet been stored.
                if (lat < -90d || lat > 90d || lng < -180d || lng > 180d) {
                    return Json(200, "{\"ok\":false,\"error\":\"coord\"}");
                }
                next["lat"] = Math.Round(lat, 5);
                next["lng"] = Math.Round(lng, 5);
                bool nearby = WsBool(input, "nearby");
                // Same opt-in pattern as balOn: consent and a stamp with MwNearVer are required
                // only when nearby switches on.
                if (nearby && !WsBool(old, "nearby")) {
                    if (!WsBool(input, "nearAgree")) {
                        return Json(200, "{\"ok\":false,\"error\":\"nearAgree\"}");
                    }
                    next["nearbyAt"] = MwNow();
                    next["nearbyBy"] = MwClip(user, 64);
                    next["nearbyVer"] = MwNearVer;
                }
                next["nearby"] = nearby;
                // Both amounts are clamped to the range 0..1000 after MwR is applied.
                next["bdayAmt"] = Math.Max(0d, Math.Min(1000d, MwR(WsNum(input, "bdayAmt"))));
                next["refAmt"] = Math.Max(0d, Math.Min(1000d, MwR(WsNum(input, "refAmt"))));
                List<object> recharge = new List<object>();
                // Keeps at most six recharge tiers, in input order. Entries with a non-positive
                // amount or an amount above BhStockMax are skipped and do not count toward the
                // six.
                foreach (object item in WsArr(WsGet(input, "recharge"))) {
                    Dictionary<string, object> tier = item as Dictionary<string, object>;
                    double pay = MwR(WsNum(tier, "pay"));
                    double get = MwR(WsNum(tier, "get"));
                    if (pay > 0d && get > 0d && pay <= BhStockMax && get <= BhStockMax && recharge.Count < 6) {
                        Dictionary<string, object> row = MwNew();
                        row["pay"] = pay;
                        row["get"] = get;
                        recharge.Add(row);
                    }
                }
                next["recharge"] = recharge;
                next["updatedAt"] = MwNow();
                next["updatedBy"] = MwClip(user, 64);
                // The new settings are stored before saving. If MwSave reports failure, the old
                // dictionary is put back so memory matches the persisted store.
                _mw["set"] = next;
                MwBump();
                if (!MwSave()) {
                    _mw["set"] = old;
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                // The reply is built inside the lock, so the rev it reports is the one that was
                // just saved.
                result = Json(200, "{\"ok\":true,\"rev\":" + (long)WsNum(_mw, "rev") + ",\"set\":" + MwSettingsJson(next) + "}");
            }
            // These follow-up steps run after the lock is released, so the scheduling calls never
            // execute while _mwLock is held.
            _mwShopSent = "";
            MwNetSchedule(QxWaitFirstMs);
            LoyWebSchedule(5000);
            return result;
        }

        /// <summary>
        /// Only acts when the mailPromo setting is on. It persists a promoDue flag and schedules
        /// the network job one second out.
        /// </summary>
        private HttpRes MwPromoNow() {
            lock (_mwLock) {
                MwEnsureLoaded();
                if (!WsBool(MwSet(), "mailPromo")) {
                    return Json(200, "{\"ok\":false,\"error\":\"off\"}");
                }
                _mw["promoDue"] = true;
                MwSave();
            }
            MwNetSchedule(1000);
            return Json(200, "{\"ok\":true}");
        }

        /// <summary>
        /// Applies a staff action to one queued web request. The request's kind ("k") and the
        /// action pick the branch. Each branch reads and writes the request under _mwLock, but slow
        /// work such as customer creation, reservations and pushes runs between the locked
        /// sections.
        /// </summary>
        private HttpRes MwReqAct(HttpReq req, Dictionary<string, object> body) {
            string id = WsStr(body, "id");
            string act = WsStr(body, "act");
            // The acting name is the authenticated user if present, otherwise the body's "by"
            // field, clipped to 64 characters.
            string by = MwClip(req != null && !string.IsNullOrEmpty(req.UserName) ? req.UserName : WsStr(body, "by"), 64);
            Dictionary<string, object> rq;
            string kind;
            lock (_mwLock) {
                MwEnsureLoaded();
                rq = MwReq(id);
                if (rq == null) {
                    return Json(200, "{\"ok\":false,\"error\":\"none\"}");
                }
                kind = WsStr(rq, "k");
                // A waiting request accepts any action. A request already in state "ok" accepts
                // only "done" or "no". For example, st "ok" with act "link" returns a state error.
                if (WsStr(rq, "st") != "wait" && (WsStr(rq, "st") != "ok" || (act != "done" && act != "no"))) {
                    return Json(200, "{\"ok\":false,\"error\":\"state\"}");
                }
            }

            // Registration requests. "no" rejects the request, "link" attaches it to an existing
            // customer and "new" creates a customer. Contact fields are removed from the request
            // once it is resolved either way.
            if (kind == "reg") {
                if (act == "no") {
                    lock (_mwLock) {
                        rq["st"] = "no";
                        rq.Remove("phone");
                        rq.Remove("email");
                        rq.Remove("nif");
                        rq["by"] = by;
                        MwBump();
                        MwSave();
                    }
                    return MwReqReply();
                }
                // For "link", the customer id is the stored match unless the body gives a positive
                // cid. Any other action besides "new" leaves cid at 0 and ends in the write error
                // below.
                int cid = act == "link" ? (int)WsNum(rq, "match") : 0;
                if (act == "link" && (int)WsNum(body, "cid") > 0) {
                    cid = (int)WsNum(body, "cid");
                }
                // Customer type applies only to "new"; the body's value wins over the request's.
                // re becomes -1 when there is no type. Otherwise it takes the body's flag, then
                // the request's, then true only for type "A". For example, ctype "A" with no re
                // anywhere gives 1.
                string ctype = act == "new" ? MwCtype(body.ContainsKey("ctype") ? WsGet(body, "ctype") : WsGet(rq, "ctype")) : "";
                int re = ctype.Length == 0 ? -1 : (body.ContainsKey("re") ? WsBool(body, "re") : rq.ContainsKey("re") ? WsBool(rq, "re") : ctype == "A") ? 1 : 0;
                // Before creating a customer, a NIF already on file blocks creation. The found
                // customer is saved on the request as its match, so a later "link" can use it, and
                // its id and name are returned.
                if (act == "new" && WsStr(rq, "nif").Length > 0) {
                    string matchName;
                    int match = MwFindCustomerByNif(WsStr(rq, "nif"), out matchName);
                    if (match > 0) {
                        lock (_mwLock) {
                            rq["match"] = (double)match;
                            rq["matchName"] = matchName;
                            rq["matchNif"] = true;
                            MwBump();
                            MwSave();
                        }
                        return Json(200, "{\"ok\":false,\"error\":\"nif_taken\",\"cid\":" + match + ",\"name\":" + JsonQuote(MwClip(matchName, 60)) + "}");
                    }
                }
                if (act == "new") {
                    cid = MwCreateCustomer(WsStr(rq, "name"), WsStr(rq, "phone"), WsStr(rq, "email"), WsStr(rq, "nif"), ctype, re);
                }
                if (cid <= 0) {
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                // A new customer is pushed before MwFinishReg, and a linked one after the request
                // is marked done. Push exceptions are swallowed, so a failed push never blocks the
                // registration.
                if (act == "new") {
                    try {
                        CcPushCustomer(cid);
                    } catch {
                    }
                }
                // MwFinishReg runs outside the lock on a copy taken under the lock, so it sees a
                // consistent request even if another call changes the original meanwhile.
                Dictionary<string, object> snapshot;
                lock (_mwLock) {
                    snapshot = new Dictionary<string, object>(rq, StringComparer.Ordinal);
                }
                if (!MwFinishReg(snapshot, cid)) {
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                lock (_mwLock) {
                    rq["st"] = "done";
                    rq["cid"] = (double)cid;
                    rq["by"] = by;
                    rq.Remove("phone");
                    rq.Remove("email");
                    rq.Remove("nif");
                    if (ctype.Length > 0) {
                        rq["ctype"] = ctype;
                        rq["re"] = re == 1;
                    }
                    MwBump();
                    MwSave();
                }
                if (act != "new") {
                    try {
                        CcPushCustomer(cid);
                    } catch {
                    }
                }
                return MwReqReply();
            }

            // Every non-registration kind acts for the customer id already stored on the request.
            int cust = 0;
            lock (_mwLock) {
                cust = (int)WsNum(rq, "cid");
            }

            // Approving a reservation needs the staff "reserve" permission and a product found by
            // the body's barcode. It creates a reservation first and only then marks the request.
            if (kind == "rsv" && act == "ok") {
                if (!CrStaffAllowed(req, body, "reserve", true)) {
                    return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
                }
                string code = MwClip(WsStr(body, "bc"), 64);
                ProdLite prod = code.Length > 0 ? FindProdLite(code, "") : null;
                if (prod == null) {
                    return Json(200, "{\"ok\":false,\"error\":\"product\"}");
                }
                // The quantity comes from the body if positive, otherwise from the request, and is
                // clamped to 1..100.
                double qty = Math.Max(1d, Math.Min(100d, WsNum(body, "q") > 0d ? WsNum(body, "q") : WsNum(rq, "q")));
                int days = 3;
                lock (_mwLock) {
                    days = (int)Math.Max(1d, Math.Min(14d, WsNum(MwSet(), "rsvDays") > 0d ? WsNum(MwSet(), "rsvDays") : 3d));
                }
                string until = WsStr(body, "until");
                // Any "until" that is not exactly 10 characters is replaced by today plus the
                // configured rsvDays. With rsvDays 5, that is five days from now in yyyy-MM-dd
                // form.
                if (until.Length != 10) {
                    until = DateTime.Now.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                Dictionary<string, object> rsv = MwNew();
                // The reservation uid is "w" plus the request id. The same value is stored on the
                // request as "rsv", which is what a later "no" uses to cancel it.
                rsv["uid"] = "w" + id;
                rsv["cid"] = (double)cust;
                rsv["cn"] = MwClip(WsStr(body, "cn"), StkExtraDays);
                rsv["note"] = "web " + until;
                rsv["by"] = by;
                List<object> items = new List<object>();
                Dictionary<string, object> line = MwNew();
                line["pid"] = (double)prod.Id;
                line["bc"] = prod.Barcode;
                line["nm"] = prod.Name;
                line["q"] = qty;
                line["pr"] = MwR(prod.Price);
                items.Add(line);
                rsv["items"] = items;
                HttpRes added = CrRsvAdd(rsv);
                string reply = added != null && added.Body != null ? Encoding.UTF8.GetString(added.Body) : "";
                // Success is detected by finding "ok":true in CrRsvAdd's JSON body. A null
                // response or a missing body counts as failure.
                if (reply.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) {
                    return Json(200, "{\"ok\":false,\"error\":\"rsv\"}");
                }
                lock (_mwLock) {
                    rq["st"] = "ok";
                    rq["rsv"] = "w" + id;
                    rq["until"] = until;
                    rq["b"] = prod.Barcode;
                    rq["text"] = MwClip(prod.Name, ProdCodeMaxLen);
                    rq["q"] = qty;
                    rq["by"] = by;
                    rq["stAt"] = MwNow();
                    // The confirmation mail is queued inside the lock, together with the state
                    // change it reports.
                    MwQueueMail(cust, "rsv_ok", new string[] { "item", MwClip(prod.Name, ProdCodeMaxLen), "qty", qty.ToString(CultureInfo.InvariantCulture), "until", until });
                    MwBump();
                    MwSave();
                }
                LoyWebSchedule(2000);
                MwNetSchedule(3000);
                return MwReqReply();
            }

            // Invoice edits are stricter than the general state check: they are allowed only while
            // the request is still waiting. The NIF is clipped to 20 characters, upper-cased and
            // must be at least 5 characters long.
            if (kind == "inv" && act == "edit") {
                lock (_mwLock) {
                    if (WsStr(rq, "st") != "wait") {
                        return Json(200, "{\"ok\":false,\"error\":\"state\"}");
                    }
                    string nif = MwClip(WsStr(body, "nif"), 20).ToUpperInvariant();
                    if (nif.Length < 5) {
                        return Json(200, "{\"ok\":false,\"error\":\"nif\"}");
                    }
                    rq["nif"] = nif;
                    rq["name"] = MwClip(WsStr(body, "name"), ProdCodeMaxLen);
                    rq["addr"] = MwClip(WsStr(body, "addr"), StkExtraDays);
                    rq["cp"] = MwClip(WsStr(body, "cp"), 10);
                    rq["city"] = MwClip(WsStr(body, "city"), 60);
                    // The email is overwritten only when the body carries the key, so leaving it
                    // out keeps the stored address.
                    if (body.ContainsKey("email")) {
                        rq["email"] = MwClip(WsStr(body, "email"), StkExtraDays);
                    }
                    string ctype = MwCtype(WsGet(body, "ctype"));
                    if (ctype.Length > 0) {
                        rq["ctype"] = ctype;
                        rq["re"] = WsBool(body, "re");
                    }
                    rq["edBy"] = by;
                    MwBump();
                    MwSave();
                }
                return MwReqReply();
            }

            // All remaining actions share this block. The shared "by" and "stAt" stamps, MwBump
            // and MwSave apply to every branch except the unknown-action reply.
            lock (_mwLock) {
                string note = MwClip(WsStr(body, "note"), ProdCodeMaxLen);
                if (act == "no") {
                    // A rejected reservation request that already produced a reservation also
                    // cancels that reservation. Errors from the close are ignored, so the
                    // rejection still goes through.
                    if (kind == "rsv" && WsStr(rq, "rsv").Length > 0) {
                        Dictionary<string, object> close = MwNew();
                        close["uid"] = WsStr(rq, "rsv");
                        close["by"] = by;
                        try {
                            CrRsvClose(close, "cancel");
                        } catch {
                        }
                    }
                    rq["st"] = "no";
                    if (note.Length > 0) {
                        rq["note"] = note;
                    }
                    if (kind == "rsv") {
                        MwQueueMail(cust, "rsv_no", new string[] { "item", WsStr(rq, "text"), "note", note });
                    }
                } else if (act == "ok" && kind == "stock") {
                    string code = MwClip(WsStr(body, "bc"), 64);
                    if (code.Length > 0) {
                        rq["b"] = code;
                    }
                    rq["st"] = "ok";
                } else if (act == "done" && kind == "inv") {
                    string invoice = MwClip(WsStr(body, "fc"), 30);
                    if (invoice.Length > 0) {
                        MwInvDoneLocked(rq, invoice);
                    } else {
                        rq["st"] = "done";
                    }
                } else if (act == "done" || act == "ok") {
                    rq["st"] = act == "ok" && kind != "forget" ? "ok" : "done";
                    if (kind == "stock" && act == "done") {
                        MwQueueMail(cust, "stock", new string[] { "item", WsStr(rq, "text") });
                    }
                } else {
                    // An unknown action returns 400 before any stamp or save, leaving the request
                    // unchanged.
                    return Json(400, "{\"ok\":false,\"error\":\"act\"}");
                }
                rq["by"] = by;
                rq["stAt"] = MwNow();
                // Once an invoice request leaves "wait", its address and NIF data are removed from
                // the store.
                if (kind == "inv" && WsStr(rq, "st") != "wait") {
                    rq.Remove("nif");
                    rq.Remove("addr");
                    rq.Remove("cp");
                    rq.Remove("city");
                }
                MwBump();
                MwSave();
            }

            // Completing a "forget" request unlinks the customer's web account in the loyalty data
            // and then drops the customer's rcpt, bday and lang entries. The two locks are taken
            // one after the other, never nested.
            if (kind == "forget" && act == "done") {
                lock (_loyLock) {
                    LoyEnsureLoaded();
                    LoyCust loy;
                    if (_loyCust.TryGetValue(cust, out loy) && loy.Web.Length > 0) {
                        // The dropped web id is added to _loyWebDrop only once, even if the forget
                        // is completed again.
                        if (!_loyWebDrop.Contains(loy.Web)) {
                            _loyWebDrop.Add(loy.Web);
                        }
                        loy.Web = "";
                        loy.WebHash = "";
                        _loyRev++;
                        LoySaveLocked();
                    }
                }
                lock (_mwLock) {
                    MwD(_mw, "rcpt").Remove(MwKey(cust));
                    MwD(_mw, "bday").Remove(MwKey(cust));
                    MwD(_mw, "lang").Remove(MwKey(cust));
                    MwSave();
                }
            }
            LoyWebSchedule(2000);
            MwNetSchedule(3000);
            return MwReqReply();
        }

        /// <summary>
        /// The success reply carries the store's current rev, read under the lock.
        /// </summary>
        private HttpRes MwReqReply() {
            lock (_mwLock) {
                return Json(200, "{\"ok\":true,\"rev\":" + (long)WsNum(_mw, "rev") + "}");
            }
        }

        /// <summary>
        /// At boot only the first network run is scheduled, 60 seconds out.
        /// </summary>
        private void MemberWebBoot() {
            MwNetSchedule(60000);
        }

        /// <summary>
        /// Caches the VAT rate for one minute. When PrintIvaRate throws, it uses 21 and keeps that
        /// value until the minute passes.
        /// </summary>
        private double MwIvaRate() {
            if (DateTime.Now < _mwIvaAt) {
                return _mwIvaRate;
            }
            _mwIvaAt = DateTime.Now.AddMinutes(1d);
            try {
                _mwIvaRate = PrintIvaRate();
            } catch {
                _mwIvaRate = 21d;
            }
            return _mwIvaRate;
        }

        /// <summary>
        /// Reads a number with a fallback. A missing value, a blank string, NaN and infinity all
        /// yield def. For example, a "quantity" of "" yields 1.
        /// </summary>
        private static double MwA4Num(Dictionary<string, object> o, string k, double def) {
            object raw = WsGet(o, k);
            if (raw == null) {
                return def;
            }
            string text = raw as string;
            if (text != null && text.Trim().Length == 0) {
                return def;
            }
            double value = WsD(raw);
            if (!double.IsNaN(value) && !double.IsInfinity(value)) {
                return value;
            }
            return def;
        }

        /// <summary>
        /// Turns one sale item into a receipt line and adds its gross and discount to the running
        /// totals g and dt. The name falls back from product_name_es to product_name to name.
        /// </summary>
        private static Dictionary<string, object> MwA4Line(Dictionary<string, object> it, ref double g, ref double dt) {
            Dictionary<string, object> line = MwNew();
            string name = WsStr(it, "product_name_es");
            if (name.Trim().Length == 0) {
                name = WsStr(it, "product_name");
            }
            if (name.Trim().Length == 0) {
                name = WsStr(it, "name");
            }
            double qty = MwA4Num(it, "quantity", 1d);
            double subtotal = MwA4Num(it, "subtotal", 0d);
            // NaN as the default tells a missing orig_price apart from a present zero. Only a
            // missing value falls back to unit_price. A zero orig_price makes gross equal the
            // subtotal.
            double unit = MwA4Num(it, "orig_price", double.NaN);
            if (double.IsNaN(unit)) {
                unit = MwA4Num(it, "unit_price", 0d);
            }
            // With unit 2.50, qty 3 and subtotal 6.00, gross is 7.50 and the discount is 1.50. A
            // subtotal above gross gives a discount of 0, never a negative one.
            double gross = unit != 0d ? MwR(unit * qty) : subtotal;
            double disc = Math.Max(0d, MwR(gross - subtotal));
            double discount = MwA4Num(it, "discount", 0d);
            line["n"] = MwClip(name, ProdCodeMaxLen);
            line["q"] = qty;
            line["s"] = MwR(subtotal);
            string barcode = MwClip(WsStr(it, "barcode"), AiqTokMax);
            if (barcode.Length > 0) {
                line["c"] = barcode;
            }
            // Without a unit price, the shown price is subtotal divided by qty, or 0 when qty is
            // 0.
            line["p"] = MwR(unit != 0d ? unit : qty != 0d ? subtotal / qty : 0d);
            if (discount != 0d) {
                line["d"] = MwR(discount);
            }
            g = g + gross;
            dt = dt + disc;
            return line;
        }

        /// <summary>
        /// Writes the totals under the keys g, dt, b, x and r. For a refund it forces gross, net
        /// and tax negative, and turns a discount at or below CodeEps into 0 instead of a negative
        /// zero-sized value.
        /// </summary>
        private static void MwA4Totals(Dictionary<string, object> r, double g, double dt, double tot, double net, double tax, double ratePct, bool refund) {
            if (refund) {
                g = -Math.Abs(g);
                dt = dt > CodeEps ? -Math.Abs(dt) : 0d;
                net = -Math.Abs(net);
                tax = -Math.Abs(tax);
            }
            r["g"] = MwR(g);
            r["dt"] = MwR(dt);
            r["b"] = MwR(net);
            r["x"] = MwR(tax);
            r["r"] = MwR(ratePct);
        }

        /// <summary>
        /// Builds up to 40 receipt lines from the sale's items. A parse failure keeps the lines
        /// gathered so far. It then sets net and tax, preferring the per-rate split from SmIva,
        /// then a surcharge block, and finally one flat rate.
        /// </summary>
        private List<object> MwA4ReceiptLines(string sale, Dictionary<string, object> r, bool refund) {
            List<object> lines = new List<object>();
            double gross = 0d;
            double disc = 0d;
            try {
                List<string> items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sale), "items");
                for (int i = 0; i < items.Count && lines.Count < 40; i++) {
                    Dictionary<string, object> item = WsParse(items[i]) as Dictionary<string, object>;
                    if (item != null) {
                        lines.Add(MwA4Line(item, ref gross, ref disc));
                    }
                }
            } catch {
            }
            double total = Math.Abs(LoyDbl(sale, "total", 0d));
            double rate = MwIvaRate();
            // The flat split backs VAT out of the total. A total of 121 at rate 21 gives a net of
            // 100 and tax of 21.
            double net = MwR(total / (1d + rate / 100d));
            double tax = MwR(total - net);
            List<SmIva.Row> rows = null;
            try {
                rows = SmIva.FromSale(sale, (int)Math.Round(rate), null);
            } catch {
                rows = null;
            }
            // When SmIva yields rows, their cent amounts replace the flat split. Base and tax are
            // summed in cents and divided by 100, and each rate is also listed under "rs".
            if (rows != null) {
                long baseSum = 0L;
                long taxSum = 0L;
                List<object> split = new List<object>();
                for (int i = 0; i < rows.Count; i++) {
                    baseSum += rows[i].Base;
                    taxSum += rows[i].Cuota;
                    Dictionary<string, object> row = new Dictionary<string, object>();
                    row["r"] = rows[i].Pct;
                    row["l"] = rows[i].Letter;
                    row["b"] = rows[i].Base / 100d;
                    row["x"] = rows[i].Cuota / 100d;
                    split.Add(row);
                }
                net = Math.Abs(baseSum) / 100d;
                tax = Math.Abs(taxSum) / 100d;
                r["rs"] = split;
            }
            if (rows == null) {
                try {
                    // The cheap substring test avoids a full parse when the sale has no "re"
                    // field.
                    Dictionary<string, object> parsed = sale.IndexOf("\"re\"", StringComparison.Ordinal) >= 0 ? WsParse(sale) as Dictionary<string, object> : null;
                    Dictionary<string, object> surcharge = parsed != null ? WsGet(parsed, "re") as Dictionary<string, object> : null;
                    if (surcharge != null) {
                        double reBase = Math.Abs(WsNum(surcharge, "base"));
                        double reAmt = Math.Abs(WsNum(surcharge, "amt"));
                        double reRate = WsNum(surcharge, "rate");
                        // The surcharge is used only when both amounts exceed 0.004 and together
                        // fit within the total plus 0.02. For example, total 126.20, base 100 and
                        // surcharge 5.20 give net 100 and tax 21.
                        if (reBase > 0.004 && reAmt > 0.004 && reBase + reAmt <= total + 0.02) {
                            net = MwR(reBase);
                            tax = MwR(Math.Max(0d, total - reBase - reAmt));
                            Dictionary<string, object> re = MwNew();
                            re["r"] = MwR(reRate);
                            re["x"] = MwR(refund ? -reAmt : reAmt);
                            r["re"] = re;
                        }
                    }
                } catch {
                }
            }
            MwA4Totals(r, gross, disc, total, net, tax, rate, refund);
            return lines;
        }

        /// <summary>
        /// True if any character falls in the CJK ideograph range U+3400 to U+9FFF. A null string
        /// counts as empty.
        /// </summary>
        private static bool MwHasHan(string s) {
            foreach (char ch in s ?? "") {
                if (ch >= '\u3400' && ch <= '\u9FFF') {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the A4 header lines from shop settings read through get. Names containing CJK
        /// characters are dropped, and a CJK shop name is replaced by the legal name. The title
        /// falls back to "SYRALOR" and is upper-cased.
        /// </summary>
        private static List<object> MwA4Head(Func<string, string> get) {
            string shop = (get("shopName") ?? "").Trim();
            string legal = (get("shopLegalName") ?? "").Trim();
            if (MwHasHan(shop)) {
                shop = MwHasHan(legal) ? "" : legal;
            }
            if (MwHasHan(legal)) {
                legal = "";
            }
            string title = (shop.Length > 0 ? shop : legal.Length > 0 ? legal : "SYRALOR").ToUpperInvariant();
            List<object> head = new List<object>();
            head.Add(MwClip(title, ProdCodeMaxLen));
            string address = (get("shopAddress") ?? "").Trim();
            if (address.Length > 0) {
                head.Add(MwClip(address.ToUpperInvariant(), 100));
            }
            string place = ((get("shopPostalCode") ?? "").Trim() + " " + (get("shopCity") ?? "").Trim()).Trim();
            if (place.Length > 0) {
                head.Add(MwClip(place.ToUpperInvariant(), 100));
            }
            string nif = (get("shopNif") ?? "").Trim();
            if (nif.Length > 0) {
                // The legal name is appended to the CIF line only when it differs from the title,
                // so it is not printed twice.
                string legalPart = legal.Length > 0 && legal.ToUpperInvariant() != title ? " (" + legal.ToUpperInvariant() + ")" : "";
                head.Add(MwClip("CIF:" + nif.ToUpperInvariant() + legalPart, 120));
            }
            string phone = (get("shopPhone") ?? "").Trim();
            if (phone.Length > 0) {
                head.Add(MwClip(phone, 40));
            }
            return head;
        }

        /// <summary>
        /// Fills "a4h" with the header and "vf" with true when verifactuEnabled is "true" or "1".
        /// Any exception leaves whatever keys were already set.
        /// </summary>
        private static void MwA4ShopInfo(Dictionary<string, object> o, string raw) {
            if (string.IsNullOrEmpty(raw)) {
                return;
            }
            try {
                o["a4h"] = MwA4Head(k => PrinterBridge.JsonStr(raw, k) ?? "");
                string verifactu = ShopTicketSync.JsonBare(raw, "verifactuEnabled").Trim();
                o["vf"] = verifactu == "true" || verifactu == "1";
            } catch {
            }
        }

        /// <summary>
        /// Builds the customer block for the receipt. The postal code falls back from postalCode to
        /// cp. The place line is "postal city", followed by ", province" when one exists.
        /// </summary>
        private static List<object> MwA4CustLines(Dictionary<string, object> cust) {
            List<object> lines = new List<object>();
            if (cust == null) {
                return lines;
            }
            string name = WsStr(cust, "name").Trim();
            string nif = WsStr(cust, "nif").Trim();
            string address = WsStr(cust, "address").Trim();
            string postal = WsStr(cust, "postalCode").Trim();
            if (postal.Length == 0) {
                postal = WsStr(cust, "cp").Trim();
            }
            string city = WsStr(cust, "city").Trim();
            string province = WsStr(cust, "province").Trim();
            string place = (postal + " " + city).Trim();
            if (province.Length > 0) {
                place = place.Length > 0 ? place + ", " + province : province;
            }
            if (place.Length > 0) {
                string tail = ", " + place;
                // Removes a trailing ", place" already present in the address, so it is not
                // printed twice. For example, "X 1, 100 Y" with place "100 Y" becomes "X 1".
                if (address.Length >= tail.Length && address.EndsWith(tail, StringComparison.Ordinal)) {
                    address = address.Substring(0, address.Length - tail.Length).Trim();
                }
            }
            // With no structured place, the address is split at its first ", ". For example, "X 1,
            // Y" becomes the address "X 1" and the place "Y".
            if (place.Length == 0 && address.IndexOf(", ", StringComparison.Ordinal) >= 0) {
                int cut = address.IndexOf(", ", StringComparison.Ordinal);
                place = address.Substring(cut + 2).Trim();
                address = address.Substring(0, cut).Trim();
            }
            if (name.Length > 0) {
                lines.Add(MwClip(name, 100));
            }
            if (nif.Length > 0) {
                lines.Add(MwClip("NIF " + nif, 40));
            }
            if (address.Length > 0) {
                lines.Add(MwClip(address, StkExtraDays));
            }
            if (place.Length > 0) {
                lines.Add(MwClip(place, StkExtraDays));
            }
            string phone = WsStr(cust, "phone").Trim();
            if (phone.Length > 0) {
                lines.Add(MwClip(phone, 40));
            }
            return lines;
        }
    }
}
