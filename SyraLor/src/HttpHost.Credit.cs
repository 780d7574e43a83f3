/*
 * Works out which records tie a customer to the shop, uses them to block customer deletion, and
 * keeps the reservation-credit store. LoyCustRecords counts invoices, sales, loyalty points,
 * coupons, vouchers, debt and open reservations. LoyCustAct and LoyKeepRecordCustomers refuse or
 * undo a delete when any of those counts is nonzero. Credit state lives in the _cr fields under
 * _crLock, and it can only be used once CrEnsureLoaded sets _crLoaded; CrSaveLocked also requires
 * that flag before writing. Sale strings are queued under _crQLock and applied in batches by a
 * one-shot timer, which reschedules itself while the queue is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// The invoice, coupon, voucher and credit sections each sit in their own try block. A
        /// failure in one of them leaves that count at its default while the other counts are still
        /// filled.
        /// </summary>
        private LsRec LoyCustRecords(int cid, string custJson) {
            LsRec r = new LsRec();
            try {
                // keys and names are reused for every invoice and cleared before each one, so no
                // new sets are allocated per invoice.
                HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                if (!string.IsNullOrEmpty(custJson)) {
                    // When the customer has a NIF, matching uses only the normalized NIF; the
                    // trimmed, lowercased name is used only when no NIF is present.
                    string cNif = NormCustKey(ShopTicketSync.JsonStr(custJson, "nif"));
                    string cName = (ShopTicketSync.JsonStr(custJson, "name") ?? "").Trim().ToLowerInvariant();
                    byte[] ib = ReadBytesOrNull(InvoicesFile());
                    List<string> invs = ib != null ? ShopTicketSync.ObjectsInArray(ib, "invoices") : new List<string>();
                    // Live invoices are appended after the disk ones, so an invoice present in
                    // both is counted once through invSeen.
                    lock (_liveLock) invs.AddRange(_liveInvoices);
                    HashSet<string> invSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < invs.Count; i++) {
                        string invKey = ShopTicketSync.JsonStr(invs[i], "invoice_number");
                        // Invoices without a number skip deduplication, and each of them is
                        // checked.
                        if (invKey.Length > 0 && !invSeen.Add(invKey)) continue; // disk + live dupe
                        keys.Clear(); names.Clear();
                        ReadInvoiceCustomerKeys(invs[i], keys, names);
                        bool match = cNif.Length > 0 ? keys.Contains(cNif) : (cName.Length > 0 && names.Contains(cName));
                        if (match) r.Inv++;
                    }
                }
            } catch { }
            // The dictionary reference is read once into a local, so the lookup and the row count
            // both use the same dictionary.
            Dictionary<int, LsAgg> ls = _lsStats;
            LsAgg ag;
            if (ls != null && ls.TryGetValue(cid, out ag)) r.Sales = ag.Rows.Count;
            lock (_loyLock) {
                LoyEnsureLoaded();
                LoyCust lc;
                if (_loyCust.TryGetValue(cid, out lc)) { r.Points = Math.Max(0, lc.Points); r.Web = lc.Web.Length > 0;
                    // With no sales rows, loyalty history stands in. For example, Visits 0 and
                    // Spent 12.50 gives Sales 1, and Visits 3 gives 3. The 0.009 threshold ignores
                    // sub-cent residue.
                    if (r.Sales == 0) { if (lc.Visits > 0 || lc.Spent > 0.009) r.Sales = Math.Max(1, lc.Visits); } }
                // As a last fallback, the method counts this customer's entries in the loyalty
                // sale order.
                if (r.Sales == 0) { for (int i = 0; i < _loySaleOrder.Count; i++) if (_loySaleOrder[i].Cid == cid) r.Sales++; }
            }
            try {
                // Until is compared ordinally with today's yyyy-MM-dd. An empty Until never
                // expires, and a coupon whose Until equals today still counts.
                string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                lock (_ciLock) {
                    CiLoadCouponsLocked();
                    for (int i = 0; i < _ciCoupons.Count; i++) { CiCoupon c0 = _ciCoupons[i];
                        if (c0.Cid == cid && !c0.Used && (c0.Until.Length <= 0 || string.CompareOrdinal(c0.Until, today) >= 0)) r.Coupons++; }
                }
            } catch { }
            try {
                HashSet<string> seenVc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<string> vs = new List<string>();
                // Live vouchers come first, then recent ones, then disk. With the case-insensitive
                // code check, the first copy of a code wins and later copies are skipped. Vouchers
                // without a code are all kept.
                lock (_liveLock) { vs.AddRange(_liveVouchers); vs.AddRange(_recentVouchers); }
                byte[] vb = ReadBytesOrNull(VouchersStoreFile());
                if (vb != null) vs.AddRange(ShopTicketSync.ObjectsInArray(vb, "vouchers"));
                for (int i = 0; i < vs.Count; i++) {
                    string vcCode = ShopTicketSync.JsonStr(vs[i], "code");
                    if (vcCode.Length > 0 && !seenVc.Add(vcCode)) continue; // disk + live dupe
                    // Only vouchers that LsVoucherLive accepts for this cid add their remaining
                    // balance. The total is then rounded to two decimals.
                    if (LsVoucherLive(vs[i], cid)) r.Vouchers += LoyDbl(vs[i], "remaining", 0); }
                r.Vouchers = Math.Round(r.Vouchers, 2);
            } catch { }
            try {
                lock (_crLock) {
                    CrEnsureLoaded();
                    // Debt is the carried balance plus credit sales minus payments. A reservation
                    // counts only when its st is open.
                    r.Debt = CrDebtLocked(cid);
                    for (int i = 0; i < _crRsv.Count; i++) {
                        if ((int)WsNum(_crRsv[i], "cid") != cid) continue;
                        if (WsStr(_crRsv[i], "st") == "open") r.Rsv++;
                    }
                }
            } catch { }
            return r;
        }
        private static string LsRecJson(LsRec r) {
            // The JSON is built by concatenation. Counts are appended directly, and the two money
            // values go through LoyNum.
            return "{\"inv\":" + r.Inv + ",\"sales\":" + r.Sales + ",\"points\":" + r.Points + ",\"web\":" + (r.Web ? "true" : "false")
                + ",\"coupons\":" + r.Coupons + ",\"vouchers\":" + LoyNum(r.Vouchers) + ",\"debt\":" + LoyNum(r.Debt) + ",\"rsv\":" + r.Rsv + "}";
        }
        // Raw row of a directory-only customer (no loyalty row yet) — fallback source for records
        // detection so an owner can check/delete customers that have never racked up loyalty.
        private string LoyCustRow(int cid) {
            // Returns the first customers-file object whose id equals cid. It returns an empty
            // string when the file is absent, unreadable, or has no such id.
            try {
                byte[] b = ReadBytesOrNull(CustomersFile());
                if (b == null) return "";
                List<string> os = ShopTicketSync.ObjectsInArray(b, "customers");
                for (int i = 0; i < os.Count; i++) if (LoyInt(os[i], "id", 0) == cid) return os[i];
            } catch { }
            return "";
        }
        private HttpRes LoyCustAct(string raw) {
            string act = (ShopTicketSync.JsonStr(raw, "act") ?? "").Trim();
            int cid = LoyInt(raw, "cid", 0);
            // Any other act, or a non-positive cid, is rejected with 400 before any file is read.
            if (cid <= 0 || (act != "check" && act != "delete" && act != "disable" && act != "enable")) return Json(400, "{\"ok\":false,\"error\":\"args\"}");
            string who = "";
            // Only check skips the owner password. A wrong password answers 200 with error auth;
            // otherwise who holds the owner name used in the log and the reply.
            if (act != "check") {
                string pass = ShopTicketSync.JsonStr(raw, "pass") ?? "";
                if (!LoyAnyOwnerPassOk(pass, out who)) return Json(200, "{\"ok\":false,\"error\":\"auth\"}"); }
            string row = LoyCustRow(cid);
            // When the customers file has no row, the request's own row object is used instead, so
            // invoice matching still has a NIF or name.
            if (row.Length == 0) {
                int rk = raw.IndexOf("\"row\"", StringComparison.Ordinal);
                if (rk >= 0) row = LsSubObject(raw, "row"); }
            LsRec rec = LoyCustRecords(cid, row);
            string recJ = LsRecJson(rec);
            // A delete is refused, with the record counts, whenever records exist. Every other
            // accepted act, and a delete with no records, returns ok with has and the counts.
            if (act == "delete" && rec.Any) return Json(200, "{\"ok\":false,\"error\":\"records\",\"records\":" + recJ + "}");
            try { BootLog.Mark("cust-act " + act + " cid=" + cid + " by=" + who); } catch { }
            return Json(200, "{\"ok\":true,\"has\":" + (rec.Any ? "true" : "false") + ",\"records\":" + recJ + ",\"owner\":" + JsonQuote(who) + "}");
        }
        // Re-add any disk customer whose delete the client asked for but that turns out to
        // have records (sales / coupons / points / vouchers / debt / open reservations).
        // Last line of defense behind the client check + owner prompt.
        private void LoyKeepRecordCustomers(List<string> disk, List<string> merged,
            HashSet<string> gone, HashSet<string> diskGone) {
            // gone holds the id keys the client wants deleted, and ids in diskGone are skipped.
            // merged is extended in place.
            if (gone == null || gone.Count == 0 || disk == null) return;
            Dictionary<string, int> seenId = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> seenNif = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The id and NIF indexes over merged let FindCustomerIdx tell whether a kept customer
            // is already there, so the customer is not added twice.
            for (int i = 0; i < merged.Count; i++) IndexCustomer(merged[i], i, seenId, seenNif);
            for (int d = 0; d < disk.Count; d++) {
                string ik = CustomerIdKey(disk[d]);
                if (ik.Length == 0 || !gone.Contains(ik) || diskGone.Contains(ik)) continue;
                int cid;
                if (!int.TryParse(ik, NumberStyles.Integer, CultureInfo.InvariantCulture, out cid) || cid <= 0) continue;
                LsRec rec;
                // If the record lookup throws, that customer stays deleted and the pass continues
                // with the next one.
                try { rec = LoyCustRecords(cid, disk[d]); } catch { continue; }
                if (!rec.Any) continue;
                // Removing the id from gone keeps the customer out of the delete set, even when
                // merged already holds the row.
                gone.Remove(ik);
                if (FindCustomerIdx(disk[d], seenId, seenNif) < 0) {
                    merged.Add(disk[d]);
                    IndexCustomer(disk[d], merged.Count - 1, seenId, seenNif);
                }
                try { BootLog.Mark("cust-del kept cid=" + cid + " (has records)"); } catch { }
            }
        }
        // Ids marked disabled on disk.
        private HashSet<string> LoyDisabledIds() {
            HashSet<string> d = new HashSet<string>(StringComparer.Ordinal);
            try {
                byte[] b = ReadBytesOrNull(CustomersFile());
                if (b == null) return d;
                List<string> os = ShopTicketSync.ObjectsInArray(b, "customers");
                for (int i = 0; i < os.Count; i++) {
                    // disabled may be stored as JSON true or as 1; both count as disabled, and any
                    // other value does not.
                    string dv = ShopTicketSync.JsonBare(os[i], "disabled");
                    if (dv == "true" || dv == "1") d.Add(CustomerIdKey(os[i]));
                }
            } catch { }
            return d;
        }
        private string CrFile() { return Path.Combine(StoreDir(), "rsv-credit.json"); }
        private static string CrNow() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        private static double CrRound(double n) {
            // NaN and infinities become 0. Otherwise values round away from zero, e.g. 0.125
            // becomes 0.13 and -0.125 becomes -0.13, where banker's rounding would give 0.12.
            if (double.IsNaN(n) || double.IsInfinity(n)) return 0;
            return Math.Round(n, 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Null becomes empty, surrounding whitespace is trimmed, and the text is then cut to max
        /// characters.
        /// </summary>
        private static string CrClip(string s, int max) { s = (s ?? "").Trim(); return s.Length <= max ? s : s.Substring(0, max); }
        private static bool CrIdOk(string id) {
            // Accepts 4 to 64 ASCII letters, digits, hyphens, underscores or dots. For example,
            // ab-1 passes, abc is too short, and any space fails.
            if (string.IsNullOrEmpty(id) || id.Length < 4 || id.Length > 64) return false;
            for (int i = 0; i < id.Length; i++) {
                char ch = id[i];
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '-' || ch == '_' || ch == '.') continue;
                return false;
            }
            return true;
        }
        // A corrupt file leaves _crLoaded unset, so saves stay blocked until it reads cleanly.
        private void CrEnsureLoaded() {
            // Once the store is loaded, the in-memory state is authoritative and the file is not
            // read again.
            if (_crLoaded) return;
            byte[] raw;
            // A failed read marks the store bad and leaves it unloaded, so callers see _crLoaded
            // as false.
            if (!ReadStoreForWrite(CrFile(), out raw)) { _crLoadBad = true; return; }
            Dictionary<string, object> root = null;
            // Null bytes or blank text leave root null and load as an empty store. A leading UTF-8
            // BOM is removed before parsing.
            if (raw != null) {
                string t = Encoding.UTF8.GetString(raw);
                if (t.Length > 0 && t[0] == '\uFEFF') t = t.Substring(1);
                try { root = WsParse(t) as Dictionary<string, object>; } catch { root = null; }
                if (root == null && t.Trim().Length > 0) {
                    // The unreadable message is logged only on the first bad load, not on every
                    // retry.
                    if (!_crLoadBad) { try { BootLog.Mark("[host] rsv-credit.json unreadable, write skipped"); } catch { } }
                    _crLoadBad = true;
                    return; // no _crLoaded=true → later ticks retry + blocked
                }
            }
            // After a bad load, every field is reset, so nothing from the earlier attempt mixes
            // with the file that has now been read.
            if (_crLoadBad) {
                // an earlier load was corrupt: start from a clean state now that the file reads.
                _crRsv.Clear(); _crSales.Clear(); _crPays.Clear(); _crCarry.Clear();
                _crSaleUids.Clear(); _crPayUids.Clear(); _crRev = 0; _crNextNo = 1;
                _crSw = -1; _crSwAt = ""; _crLoadBad = false;
            }
            // _crLoaded is set before the fields are parsed. An exception partway through
            // therefore keeps whatever was read so far, and the store still counts as loaded.
            _crLoaded = true;
            try {
                if (root == null) return;
                _crRev = (long)WsNum(root, "rev");
                // nextNo is taken only when it is positive. sw is taken only when it is a JSON
                // bool; otherwise _crSw stays -1, meaning no explicit switch.
                int nn = (int)WsNum(root, "nextNo");
                if (nn > 0) _crNextNo = nn;
                object swv = WsGet(root, "sw");
                if (swv is bool) _crSw = ((bool)swv) ? 1 : 0;
                _crSwAt = CrClip(WsStr(root, "swAt"), AiqTokMax);
                foreach (object o in WsArr(WsGet(root, "rsv"))) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    // Reservations need a uid but are not deduplicated. Credit sales and payments,
                    // by contrast, skip any uid that has already been loaded.
                    if (d != null && WsStr(d, "uid").Length > 0) _crRsv.Add(d); }
                foreach (object o in WsArr(WsGet(root, "crs"))) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    string uid = d != null ? WsStr(d, "uid") : "";
                    if (uid.Length == 0 || _crSaleUids.Contains(uid)) continue;
                    _crSaleUids.Add(uid); _crSales.Add(d); }
                foreach (object o in WsArr(WsGet(root, "pays"))) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    string uid = d != null ? WsStr(d, "uid") : "";
                    if (uid.Length == 0 || _crPayUids.Contains(uid)) continue;
                    _crPayUids.Add(uid); _crPays.Add(d); }
                Dictionary<string, object> carry = WsGet(root, "carry") as Dictionary<string, object>;
                if (carry != null) foreach (KeyValuePair<string, object> kv in carry) {
                    int cid;
                    // Carry keys must parse as positive integers, and their values are rounded to
                    // cents on load.
                    if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out cid) || cid <= 0) continue;
                    _crCarry[cid] = CrRound(WsD(kv.Value));
                }
            } catch { }
        }
        /// <summary>
        /// When forDisk is true, the ok and on fields are left out; those two fields are written
        /// only in replies.
        /// </summary>
        private string CrStateJsonLocked(bool forDisk) {
            StringBuilder sb = new StringBuilder(4096);
            sb.Append('{');
            if (!forDisk) sb.Append("\"ok\":true,");
            sb.Append("\"rev\":").Append(_crRev);
            sb.Append(",\"nextNo\":").Append(_crNextNo);
            if (_crSw >= 0) {
                sb.Append(",\"sw\":").Append(_crSw == 1 ? "true" : "false");
                // swAt is written raw inside quotes, so backslashes and quotes are stripped from
                // it first.
                sb.Append(",\"swAt\":\"").Append(_crSwAt.Replace("\\", "").Replace("\"", "")).Append('"');
            }
            if (!forDisk) sb.Append(",\"on\":").Append(CrOnLocked() ? "true" : "false");
            sb.Append(",\"rsv\":"); WsWrite(sb, _crRsv);
            sb.Append(",\"crs\":"); WsWrite(sb, _crSales);
            sb.Append(",\"pays\":"); WsWrite(sb, _crPays);
            sb.Append(",\"carry\":{"); bool first = true;
            foreach (KeyValuePair<int, double> kv in _crCarry) {
                // Carries under half a cent are omitted. Values print with up to two decimals,
                // e.g. 12.5 as 12.5 and 3.0 as 3.
                if (Math.Abs(kv.Value) < 0.005) continue;
                if (!first) sb.Append(','); first = false;
                sb.Append('"').Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append("\":")
                    .Append(CrRound(kv.Value).ToString("0.##", CultureInfo.InvariantCulture));
            }
            sb.Append("}}");
            return sb.ToString();
        }
        // Explicit switch beats history, then the legacy flag.
        private bool CrOnLocked() {
            // -1 means unset. Otherwise any credit sale, any payment, or any carry of at least
            // half a cent turns credit on; only with none of these does the indicator flag decide.
            if (_crSw >= 0) return _crSw == 1;
            if (_crSales.Count > 0 || _crPays.Count > 0) return true;
            foreach (KeyValuePair<int, double> kv in _crCarry) if (Math.Abs(kv.Value) >= 0.005) return true;
            return IndEffBool("credit", false);
        }
        // Local console, or a user flagged owner in the users file.
        private bool CrOwnerAllowed(HttpReq req, Dictionary<string, object> body) {
            try {
                // A loopback request that did not come through a relay is allowed without any user
                // lookup.
                if (req != null && IsLoopbackIp(req.RemoteIp) && !req.Relay) return true;
                string u = req != null && !string.IsNullOrEmpty(req.UserName) ? req.UserName : "";
                u = (u ?? "").Trim();
                if (u.Length == 0) return false;
                string pth = UsersFile();
                if (!File.Exists(pth)) return false;
                object root = WsParse(File.ReadAllText(pth, Encoding.UTF8));
                Dictionary<string, object> o = root as Dictionary<string, object>;
                // The users file may be an object with a users array or a bare array. The first
                // case-insensitive username match decides through its owner flag, and any read or
                // parse error denies.
                List<object> users = o != null ? WsGet(o, "users") as List<object> : root as List<object>;
                if (users == null) return false;
                for (int i = 0; i < users.Count; i++) {
                    Dictionary<string, object> row = users[i] as Dictionary<string, object>;
                    if (row == null) continue;
                    if (string.Equals((WsStr(row, "username") ?? "").Trim(), u, StringComparison.OrdinalIgnoreCase)) return WsBool(row, "owner");
                }
                return false;
            } catch { return false; }
        }
        private HttpRes CrSetSwitch(HttpReq req, Dictionary<string, object> body) {
            if (!CrOwnerAllowed(req, body)) return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
            object onObj = WsGet(body, "on");
            // on must be a JSON bool; a string or a number is rejected with 400.
            if (!(onObj is bool)) return Json(400, "{\"ok\":false,\"error\":\"on\"}");
            bool on = (bool)onObj;
            lock (_crLock) {
                CrEnsureLoaded();
                // A store that cannot be read answers 503, so a switch change never replaces a
                // file that was never read.
                if (!_crLoaded) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                int oldSw = _crSw; string oldAt = _crSwAt;
                // Setting the current value again returns same, without bumping rev or writing.
                if (oldSw == (on ? 1 : 0)) return CrReply("\"same\":true");
                _crSw = on ? 1 : 0;
                // Only switching off stamps swAt; switching on keeps the earlier stamp.
                if (!on) _crSwAt = CrNow();
                _crRev++;
                // If the write fails, the switch, the timestamp and rev are restored, so memory
                // matches the file.
                if (!CrSaveLocked()) { _crSw = oldSw; _crSwAt = oldAt; _crRev--; return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
                return CrReply("");
            }
        }
        // atomic write via the shared helper
        private bool CrSaveLocked() {
            // Saving is refused while the store is unloaded, so an unreadable file is never
            // replaced by an empty state.
            if (!_crLoaded) return false;
            try {
                Directory.CreateDirectory(StoreDir());
                return WriteAtomicOk(CrFile(), Encoding.UTF8.GetBytes(CrStateJsonLocked(true)));
            } catch { return false; }
        }
        private void CrTrimLocked() {
            // This counter tallies reservations whose st is not open.
            int open = 0;
            for (int i = 0; i < _crRsv.Count; i++) if (WsStr(_crRsv[i], "st") != "open") open++;
            // settled reservations beyond 400: drop oldest (they live on in cashup records)
            for (int i = 0; i < _crRsv.Count && open > 400; ) {
                if (WsStr(_crRsv[i], "st") != "open") { _crRsv.RemoveAt(i); open--; } else i++;
            }
            // credit events beyond 3000 compact into the per-customer carried balance
            while (_crSales.Count > 3000) {
                Dictionary<string, object> s = _crSales[0];
                int cid = (int)WsNum(s, "cid"); double cur; _crCarry.TryGetValue(cid, out cur);
                _crCarry[cid] = CrRound(cur + WsNum(s, "amt")); _crSales.RemoveAt(0);
            }
            while (_crPays.Count > 3000) {
                Dictionary<string, object> p = _crPays[0];
                int cid = (int)WsNum(p, "cid"); double cur; _crCarry.TryGetValue(cid, out cur);
                _crCarry[cid] = CrRound(cur - WsNum(p, "amt")); _crPays.RemoveAt(0);
            }
        }
        private double CrDebtLocked(int cid) {
            // A customer with no carry entry starts at 0, and a customer with no events has a debt
            // of 0.
            double d; _crCarry.TryGetValue(cid, out d);
            for (int i = 0; i < _crSales.Count; i++) if ((int)WsNum(_crSales[i], "cid") == cid) d += WsNum(_crSales[i], "amt");
            for (int i = 0; i < _crPays.Count; i++) if ((int)WsNum(_crPays[i], "cid") == cid) d -= WsNum(_crPays[i], "amt");
            return CrRound(d);
        }
        private Dictionary<string, object> CrFindRsvLocked(string uid) {
            // Returns the first reservation whose uid matches exactly, or null.
            for (int i = 0; i < _crRsv.Count; i++) if (string.Equals(WsStr(_crRsv[i], "uid"), uid, StringComparison.Ordinal)) return _crRsv[i];
            return null;
        }
        // Queues credit sales and reservation receipts for the background credit matcher (not on a slave).
        private void CreditRsvNoteSales(List<string> sales) {
            if (sales == null || sales.Count == 0) return;
            if (HubKind() == "slave") return;
            List<string> hits = null;
            for (int i = 0; i < sales.Count; i++) {
                string s = sales[i];
                if (string.IsNullOrEmpty(s)) continue;
                // Filtering is a plain text search of each string for Credito or a reservation_uid
                // key, not a JSON parse.
                if (s.IndexOf("Credito", StringComparison.Ordinal) < 0 && s.IndexOf("\"reservation_uid\"", StringComparison.Ordinal) < 0) continue;
                if (hits == null) hits = new List<string>();
                hits.Add(s);
            }
            if (hits == null) return;
            lock (_crQLock) {
                // The queue keeps at most 5000 entries and drops the oldest when that is exceeded.
                _crQ.AddRange(hits);
                while (_crQ.Count > 5000) _crQ.RemoveAt(0);
            }
            CrSchedule(SlvImgGapMs);
        }
        private void CrSchedule(int dueMs) {
            try {
                lock (_crQLock) {
                    // The timer is one-shot. Change replaces any pending due time, so repeated
                    // calls push the next tick later.
                    if (_crTimer == null) _crTimer = new Timer(CrTick, null, dueMs, Timeout.Infinite);
                    else _crTimer.Change(dueMs, Timeout.Infinite);
                }
            } catch { }
        }
        // One batch per tick; a failed batch goes back to the front of the queue and retries later.
        private void CrTick(object state) {
            // _crBusy lets only one tick run at a time; an overlapping tick reschedules itself 500
            // ms later instead of waiting.
            if (Interlocked.Exchange(ref _crBusy, 1) == 1) { CrSchedule(500); return; }
            bool failed = false;
            List<string> batch = null;
            try {
                // The whole queue is taken at once, so sales noted during the batch wait for the
                // next tick.
                lock (_crQLock) { batch = new List<string>(_crQ); _crQ.Clear(); }
                if (batch.Count > 0 && !CrApplySales(batch)) {
                    // Inserting at index 0 puts the failed batch ahead of anything queued in the
                    // meantime, which keeps the order.
                    lock (_crQLock) _crQ.InsertRange(0, batch);
                    failed = true;
                }
            } catch (Exception ex) {
                // The failed flag prevents the same batch from being put back into the queue
                // twice.
                if (batch != null && batch.Count > 0 && !failed) { lock (_crQLock) _crQ.InsertRange(0, batch); failed = true; }
                try { BootLog.Mark("rsv-credit error " + ex.GetType().Name); } catch { }
            } finally { Interlocked.Exchange(ref _crBusy, 0); }
            bool more;
            lock (_crQLock) more = _crQ.Count > 0;
            // Remaining work is rescheduled after 5000 ms on failure or 200 ms otherwise; an empty
            // queue leaves the timer idle.
            if (more) CrSchedule(failed ? 5000 : 200);
        }
    }
}
