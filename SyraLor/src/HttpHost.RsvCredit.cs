/*
 * Keeps customer reservations, credit sales and payments against credit in memory and on disk, and
 * exposes them through one HTTP handler. Each change to the credit state runs under _crLock:
 * CrEnsureLoaded first, then the edit, then _crRev++, CrTrimLocked and CrSaveLocked. If the save
 * fails, the in-memory edit is undone, so memory and disk stay matched and clients polling by
 * revision see no change. CrApplySales feeds credit sales and reservation pickups from incoming
 * sale batches into the same state. A second store holds member balance lots in a lazily loaded
 * JSON document, with an append-only log. Sales meant for it are queued and handed to a one-shot
 * timer.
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
        /// Applies a batch of sale JSON strings under the credit lock and returns false only when
        /// there were changes and they could not be saved. Entries that do not parse or have an
        /// empty uid are skipped. A uid already in _crSaleUids is skipped, and so is a repeat
        /// inside the same batch, because each uid is added to the set as soon as it is recorded.
        /// </summary>
        bool CrApplySales(List<string> batch)
        {
            lock (_crLock)
            {
                CrEnsureLoaded();
                bool changed = false;
                bool on = CrOnLocked();
                // Snapshot of _crSw so a failed save can restore it after the switch-off branch
                // below moved it to 0.
                int sw0 = _crSw;
                var diag = new List<string>();
                var saveSk = new List<string>();
                // Each reservation closed by this batch is recorded with its previous status, so a
                // failed save can reopen it.
                var rbRsv = new List<KeyValuePair<Dictionary<string, object>, string>>();

                for (int i = 0; i < batch.Count; i++)
                {
                    Dictionary<string, object> doc = WsParse(batch[i]) as Dictionary<string, object>;
                    if (doc == null) { continue; }
                    string uid = WsStr(doc, "uid").Trim();
                    if (uid.Length == 0) { continue; }

                    bool ret = string.Equals(WsStr(doc, "doc_type"), "return",
                        StringComparison.OrdinalIgnoreCase);
                    string tno = WsStr(doc, "ticket_number");
                    // A return may have no ticket number of its own; it then falls back to
                    // origin_ticket, which is stored as tno on reservations and sales.
                    if (tno.Length == 0) { tno = WsStr(doc, "origin_ticket"); }

                    // la Caja manda el id de la reserva abierta: solo se marca
                    // tomada mientras sigue abierta
                    string rsvId = WsStr(doc, "reservation_uid").Trim();
                    if (rsvId.Length > 0 && !ret)
                    {
                        Dictionary<string, object> rb = CrFindRsvLocked(rsvId);
                        if (rb != null && WsStr(rb, "st") == "open")
                        {
                            rbRsv.Add(new KeyValuePair<Dictionary<string, object>, string>(
                                rb, WsStr(rb, "st")));
                            rb["st"] = "taken";
                            rb["stAt"] = CrNow();
                            rb["stBy"] = CrClip(WsStr(doc, "cashier"), 64);
                            rb["tno"] = tno;
                            changed = true;
                        }
                    }

                    // fiado SIEMPRE (switch o no): recibo e historial del cliente
                    string payM = WsStr(doc, "payment_method");
                    bool cre = payM.IndexOf("Credito",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                    // A sale counts as credit when payment_method contains "Credito" in any case,
                    // so mixed methods that include it also match.
                    if (cre && !_crSaleUids.Contains(uid))
                    {
                        double tot = Math.Abs(WsNum(doc, "total"));
                        double vu = Math.Abs(WsNum(doc, "voucher_used"));
                        // An explicit credit_due wins; otherwise the due is total minus
                        // voucher_used. Example: total 100, voucher 30 gives 70, and a return
                        // stores -70. Missing fields give 0 and the sale is skipped below.
                        double due = WsGet(doc, "credit_due") != null
                            ? Math.Abs(WsNum(doc, "credit_due"))
                            : Math.Max(0, tot - vu);
                        due = CrRound(ret ? -due : due);
                        // Amounts under half a cent, or NaN, are not recorded, and the uid stays
                        // unmarked so a later copy of the sale is checked again.
                        if (!(Math.Abs(due) < 0.005))
                        {
                            int cid = (int)WsNum(doc, "customer_id");
                            var cs = new Dictionary<string, object>(StringComparer.Ordinal);
                            cs["uid"] = uid;
                            cs["tno"] = tno;
                            cs["cid"] = (double)cid;
                            cs["cn"] = CrClip(WsStr(doc, "customer_name"), 120);
                            cs["amt"] = due;
                            cs["tot"] = CrRound(ret ? -tot : tot);
                            string cAt = WsStr(doc, "created_at");
                            cs["time"] = cAt.Length > 0 ? CrClip(cAt, 32) : CrNow();
                            cs["by"] = CrClip(WsStr(doc, "cashier"), 64);
                            // A credit sale that arrives while the switch is off is still stored,
                            // but flagged offSw with its origin device. A diagnostic line is
                            // queued and written only if the save below succeeds.
                            if (!on && !ret)
                            {
                                cs["offSw"] = true;
                                string cd = CrClip(WsStr(doc, "origin_device"), 64);
                                if (cd.Length > 0) { cs["dev"] = cd; }
                                diag.Add("[credit] switch off but credit sale received: tno=" + tno +
                                    " uid=" + uid + " dev=" + (cd.Length > 0 ? cd : "?") +
                                    " kind=" + CrClip(WsStr(doc, "origin_kind"), 16) +
                                    " cashier=" + CrClip(WsStr(doc, "cashier"), 64) +
                                    " cid=" + cid + " amt=" + due.ToString("0.##", CultureInfo.InvariantCulture));
                                if (_crSw < 0) { _crSw = 0; }
                            }
                            _crSales.Add(cs);
                            _crSaleUids.Add(uid);
                            saveSk.Add(uid);
                            changed = true;
                        }
                    }
                }
                // A batch with nothing new touches neither the revision nor the file and counts as
                // success.
                if (!changed) { return true; }
                _crRev++;
                CrTrimLocked();
                if (CrSaveLocked())
                {
                    for (int i = 0; i < diag.Count; i++)
                    {
                        try { BootLog.Mark(diag[i]); } catch { }
                    }
                    return true;
                }
                // Rollback after a failed save: restore the switch value and revision, reopen the
                // reservations to their recorded status and drop the fields this batch added.
                _crSw = sw0;
                _crRev--;
                for (int i = 0; i < rbRsv.Count; i++)
                {
                    var kv = rbRsv[i];
                    kv.Key["st"] = rbRsv[i].Value;
                    kv = rbRsv[i];
                    kv.Key.Remove("stAt");
                    kv = rbRsv[i];
                    kv.Key.Remove("stBy");
                    rbRsv[i].Key.Remove("tno");
                }
                // Only the newest entry with each uid is removed, scanning from the end, since the
                // entries added here were appended last.
                for (int i = 0; i < saveSk.Count; i++)
                {
                    _crSaleUids.Remove(saveSk[i]);
                    for (int j = _crSales.Count - 1; j >= 0; j--)
                    {
                        if (WsStr(_crSales[j], "uid") == saveSk[i]) { _crSales.RemoveAt(j); break; }
                    }
                }
                return false;
            }
        }

        // ux_device_kind=slave no debe guardar reservas, créditos ni abonos
        HttpRes HandleRsvCredit(HttpReq req, string method)
        {
            // A device whose hub kind is "slave" always gets ok:false, with HTTP 200, for every
            // method.
            if (HubKind() == "slave") { return Json(200, "{\"ok\":false,\"error\":\"slave\"}"); }
            string path = req != null ? req.Path : "";
            if (method == "GET")
            {
                lock (_crLock)
                {
                    CrEnsureLoaded();
                    // CrEnsureLoaded can leave the store unloaded; GET then answers 503 rather
                    // than reporting an empty state.
                    if (!_crLoaded)
                    {
                        return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                    }
                    long revWant;
                    // A client that sends its last known rev gets a small same:true reply while
                    // the revision is unchanged. A missing or non-numeric rev always gets the full
                    // state.
                    if (long.TryParse((QueryVal(path, "rev") ?? "").Trim(),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out revWant)
                        && revWant == _crRev)
                    {
                        return Json(200, "{\"ok\":true,\"same\":true,\"rev\":" + _crRev + ",\"on\":" +
                            (CrOnLocked() ? "true" : "false") + "}");
                    }
                    return Json(200, CrStateJsonLocked(false));
                }
            }
            if (method != "POST") { return Json(405, "{\"ok\":false}"); }
            string body = BodyText(req != null ? req.Body : null);
            // POST bodies must be 1 to 131072 characters before any parsing.
            if (body.Length == 0 || body.Length > 128 * 1024)
            {
                return Json(400, "{\"ok\":false,\"error\":\"size\"}");
            }
            var o = WsParse(body) as Dictionary<string, object>;
            if (o == null) { return Json(400, "{\"ok\":false,\"error\":\"json\"}"); }
            {
                string gOp = WsStr(o, "op");
                // Permission gate: pay is checked against the "credit" key and defaults to denied
                // when that key is absent. rsvAdd and rsvCancel use "reserve", which defaults to
                // allowed. sw and rsvTake pass without this check.
                string gKey = gOp == "pay" ? "credit"
                    : (gOp == "rsvAdd" || gOp == "rsvCancel") ? "reserve" : "";
                if (gKey.Length > 0 && !CrStaffAllowed(req, o, gKey, gKey == "reserve"))
                {
                    return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
                }
            }
            string op = WsStr(o, "op");
            if (op == "sw") { return CrSetSwitch(req, o); }
            if (op == "rsvAdd") { return CrRsvAdd(o); }
            if (op == "rsvCancel") { return CrRsvClose(o, "cancel"); }
            if (op == "rsvTake") { return CrRsvClose(o, "taken"); }
            if (op == "pay") { return CrPay(o); }
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        // reservas/fiados/abonos valen por rol activo del PC/APK
        bool CrStaffAllowed(HttpReq req, Dictionary<string, object> body, string key, bool defOn)
        {
            // Resolves the acting user from the request, then from body "user", then from body
            // "by". Any failure to identify or look up that user allows the action: no user, no
            // users file, no list, an unknown user, an owner, or any exception.
            try
            {
                string user = req != null && !string.IsNullOrEmpty(req.UserName) ? req.UserName : "";
                if (user.Length == 0) { user = WsStr(body, "user"); }
                if (user.Length == 0) { user = WsStr(body, "by"); }
                user = user.Trim();
                if (user.Length == 0) { return true; }
                string uf = UsersFile();
                if (!File.Exists(uf)) { return true; }
                object uo = WsParse(File.ReadAllText(uf, Encoding.UTF8));
                var root = uo as Dictionary<string, object>;
                // The users file may hold either an object with a "users" array or a bare array.
                var list = root != null ? WsGet(root, "users") as List<object> : uo as List<object>;
                if (list == null) { return true; }
                Dictionary<string, object> me = null;
                for (int i = 0; i < list.Count; i++)
                {
                    var u = list[i] as Dictionary<string, object>;
                    if (u == null) { continue; }
                    if (string.Equals((WsStr(u, "username") ?? "").Trim(), user,
                            StringComparison.OrdinalIgnoreCase)) { me = u; break; }
                }
                // Usernames are compared trimmed and case-insensitively. The first match wins.
                if (me == null || WsBool(me, "owner")) { return true; }
                var perms = WsGet(me, "perms") as Dictionary<string, object>;
                if (perms == null) { return defOn; }
                // The device kind comes from the request, or else from body "kind". phone or apk
                // selects the "phone" permission map and anything else selects "pc". Flat perms
                // without those sub-maps are read directly.
                string dk = req != null && !string.IsNullOrEmpty(req.DeviceKind)
                    ? req.DeviceKind : WsStr(body, "kind");
                bool phone = string.Equals(dk, "phone", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(dk, "apk", StringComparison.OrdinalIgnoreCase);
                var pk = WsGet(perms, phone ? "phone" : "pc") as Dictionary<string, object>;
                if (pk == null) { pk = perms; }
                if (WsGet(pk, key) == null) { return defOn; }
                return WsBool(pk, key);
            }
            catch { return true; }
        }

        /// <summary>
        /// Builds the standard success reply with the current revision and switch state, plus an
        /// optional raw JSON fragment. It reads shared state, so callers here invoke it while
        /// holding _crLock.
        /// </summary>
        HttpRes CrReply(string extra)
        {
            return Json(200, "{\"ok\":true,\"rev\":" + _crRev + ",\"on\":" +
                (CrOnLocked() ? "true" : "false") + (string.IsNullOrEmpty(extra) ? "" : "," + extra) + "}");
        }
        static string CrObjJson(Dictionary<string, object> o)
        {
            var sb = new StringBuilder(512);
            WsWrite(sb, o);
            return sb.ToString();
        }

        // ---- Reservas ----

        HttpRes CrRsvAdd(Dictionary<string, object> body)
        {
            // All input checks run before the lock is taken; only the uid lookup and insert need
            // it.
            string uid = WsStr(body, "uid").Trim();
            if (!CrIdOk(uid)) { return Json(400, "{\"ok\":false,\"error\":\"uid\"}"); }
            int cid = (int)WsNum(body, "cid");
            if (cid <= 0) { return Json(400, "{\"ok\":false,\"error\":\"cid\"}"); }
            var rawItems = WsArr(WsGet(body, "items"));
            var items = new List<object>();
            // Keeps at most 300 valid items. Quantities must lie in (0, 100000], and NaN fails !(q
            // > 0). Bad entries are dropped silently, and an empty result is rejected.
            for (int i = 0; i < rawItems.Count && items.Count < 300; i++)
            {
                var it = rawItems[i] as Dictionary<string, object>;
                if (it == null) { continue; }
                double q = WsNum(it, "q");
                if (!(q > 0) || q > 100000) { continue; }
                var li = new Dictionary<string, object>(StringComparer.Ordinal);
                // pid goes through long to drop any fractional part and is stored back as double,
                // matching how the parsed JSON holds numbers.
                li["pid"] = (double)(long)WsNum(it, "pid");
                li["bc"] = CrClip(WsStr(it, "bc"), 64);
                li["nm"] = CrClip(WsStr(it, "nm"), 200);
                li["q"] = q;
                li["pr"] = CrRound(WsNum(it, "pr"));
                if (WsGet(it, "dc") != null) { li["dc"] = CrRound(WsNum(it, "dc")); }
                items.Add(li);
            }
            if (items.Count == 0) { return Json(400, "{\"ok\":false,\"error\":\"items\"}"); }

            lock (_crLock)
            {
                CrEnsureLoaded();
                // The uid makes the request idempotent: a retry returns the stored reservation
                // unchanged and does not use up a number.
                var dup = CrFindRsvLocked(uid);
                if (dup != null)
                {
                    // reintento con el mismo uid: devuelve la reserva existente
                    return CrReply("\"same\":true,\"rsv\":" + CrObjJson(dup));
                }
                var r = new Dictionary<string, object>(StringComparer.Ordinal);
                r["uid"] = uid;
                // Display number from the counter, padded to four digits. 7 becomes R0007, and
                // 12345 keeps all five digits.
                r["no"] = "R" + _crNextNo.ToString("0000", CultureInfo.InvariantCulture);
                r["cid"] = (double)cid;
                r["cn"] = CrClip(WsStr(body, "cn"), 120);
                r["vale"] = CrClip(WsStr(body, "vale"), 40);
                r["note"] = CrClip(WsStr(body, "note"), 200);
                r["time"] = CrNow();
                r["by"] = CrClip(WsStr(body, "by"), 64);
                r["st"] = "open";
                r["items"] = items;
                _crRsv.Add(r);
                _crNextNo++;
                _crRev++;
                CrTrimLocked();
                // On a failed save the insert, the counter and the revision are all undone, so the
                // number is reused by the next attempt.
                if (!CrSaveLocked())
                {
                    _crRsv.Remove(r);
                    _crNextNo--;
                    _crRev--;
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                return CrReply("\"rsv\":" + CrObjJson(r));
            }
        }

        // st=cancel cancelada; st=taken tomada por una venta
        HttpRes CrRsvClose(Dictionary<string, object> body, string to)
        {
            // Moves a reservation out of "open" to the target status. Asking for the status it
            // already has returns it with same:true. Any other non-open status is an error that
            // names the current status: "taken", or "cancel" for everything else.
            string uid = WsStr(body, "uid").Trim();
            if (!CrIdOk(uid)) { return Json(400, "{\"ok\":false,\"error\":\"uid\"}"); }
            lock (_crLock)
            {
                CrEnsureLoaded();
                var r = CrFindRsvLocked(uid);
                if (r == null) { return Json(200, "{\"ok\":false,\"error\":\"none\"}"); }
                string st = WsStr(r, "st");
                if (st == to) { return CrReply("\"same\":true,\"rsv\":" + CrObjJson(r)); }
                if (st != "open")
                {
                    return Json(200, "{\"ok\":false,\"error\":\"" + (st == "taken" ? "taken" : "cancel") + "\"}");
                }
                r["st"] = to;
                r["stAt"] = CrNow();
                r["stBy"] = CrClip(WsStr(body, "by"), 64);
                // Only a pickup records a ticket number. The rollback below removes tno either
                // way, which is harmless for a cancel.
                if (to == "taken") { r["tno"] = CrClip(WsStr(body, "tno"), 40); }
                _crRev++;
                CrTrimLocked();
                if (!CrSaveLocked())
                {
                    r["st"] = st;
                    r.Remove("stAt"); r.Remove("stBy"); r.Remove("tno");
                    _crRev--;
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                return CrReply("\"rsv\":" + CrObjJson(r));
            }
        }

        // ---- Abonos ----

        // sobrepago: se rechaza con la deuda actual
        HttpRes CrPay(Dictionary<string, object> body)
        {
            // Validates an amount between 0.01 and 1,000,000 after CrRound, and a method of
            // exactly "Efectivo" or "Tarjeta" (case-sensitive), before locking.
            string uid = WsStr(body, "uid").Trim();
            if (!CrIdOk(uid)) { return Json(400, "{\"ok\":false,\"error\":\"uid\"}"); }
            int cid = (int)WsNum(body, "cid");
            if (cid <= 0) { return Json(400, "{\"ok\":false,\"error\":\"cid\"}"); }
            double amt = CrRound(WsNum(body, "amt"));
            if (!(amt >= 0.01) || amt > 1000000) { return Json(400, "{\"ok\":false,\"error\":\"amt\"}"); }
            string method = WsStr(body, "method");
            if (method != "Efectivo" && method != "Tarjeta")
            {
                return Json(400, "{\"ok\":false,\"error\":\"method\"}");
            }
            lock (_crLock)
            {
                CrEnsureLoaded();
                // A repeated payment uid records nothing. It returns the stored payment, if found,
                // along with the debt computed for the cid in this request.
                if (_crPayUids.Contains(uid))
                {
                    for (int i = 0; i < _crPays.Count; i++)
                    {
                        if (WsStr(_crPays[i], "uid") == uid)
                        {
                            return CrReply("\"same\":true,\"pay\":" + CrObjJson(_crPays[i]) +
                                ",\"debt\":" + CrRound(CrDebtLocked(cid)).ToString("0.##", CultureInfo.InvariantCulture));
                        }
                    }
                    return CrReply("\"same\":true");
                }
                double debt = CrDebtLocked(cid);
                // medio centavo de tolerancia por redondeo
                if (amt > debt + 0.005)
                {
                    return Json(200, "{\"ok\":false,\"error\":\"over\",\"debt\":" +
                        debt.ToString("0.##", CultureInfo.InvariantCulture) + "}");
                }
                var p = new Dictionary<string, object>(StringComparer.Ordinal);
                p["uid"] = uid;
                p["cid"] = (double)cid;
                p["cn"] = CrClip(WsStr(body, "cn"), 120);
                p["amt"] = amt;
                p["method"] = method;
                p["time"] = CrNow();
                p["by"] = CrClip(WsStr(body, "by"), 64);
                p["dev"] = CrClip(WsStr(body, "dev"), 64);
                string note = CrClip(WsStr(body, "note"), 200);
                if (note.Length > 0) { p["note"] = note; }
                _crPays.Add(p);
                _crPayUids.Add(uid);
                _crRev++;
                CrTrimLocked();
                if (!CrSaveLocked())
                {
                    _crPays.Remove(p);
                    _crPayUids.Remove(uid);
                    _crRev--;
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                // The debt is recomputed after the save so the reply reflects this payment.
                double debt2 = CrDebtLocked(cid);
                return CrReply("\"pay\":" + CrObjJson(p) +
                    ",\"debt\":" + debt2.ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        // ---- Miembros ----
        string MwFile() { return Path.Combine(StoreDir(), "member-web.json"); }
        /// <summary>
        /// Each balance change is appended here as one JSON object per line, separate from the main
        /// member document.
        /// </summary>
        string MwLogFile() { return Path.Combine(StoreDir(), "member-bal-log.jsonl"); }
        static string MwNow()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        static string MwToday()
        {
            return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Rounds to cents with midpoints away from zero, so 0.125 becomes 0.13. NaN and infinities
        /// become 0 so they cannot spread into stored sums.
        /// </summary>
        static double MwR(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) { return 0; }
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Trims before cutting, so the limit applies to the trimmed text.
        /// </summary>
        static string MwClip(string s, int n)
        {
            s = (s ?? "").Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }
        /// <summary>
        /// Get-or-create: a missing or non-object value is replaced by a new map attached to the
        /// parent, so edits through the result persist in _mw.
        /// </summary>
        static Dictionary<string, object> MwD(Dictionary<string, object> o, string k)
        {
            var v = WsGet(o, k) as Dictionary<string, object>;
            if (v == null) { v = new Dictionary<string, object>(StringComparer.Ordinal); o[k] = v; }
            return v;
        }
        /// <summary>
        /// Same get-or-create rule as MwD, for arrays.
        /// </summary>
        static List<object> MwL(Dictionary<string, object> o, string k)
        {
            var v = WsGet(o, k) as List<object>;
            if (v == null) { v = new List<object>(); o[k] = v; }
            return v;
        }
        static Dictionary<string, object> MwNew()
        {
            return new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A failed read or an unparseable file sets _mwLoadBad and leaves _mwLoaded false, so the
        /// next call retries. A null raw result starts from an empty document.
        /// </summary>
        void MwEnsureLoaded()
        {
            if (_mwLoaded) { return; }
            byte[] raw;
            if (!ReadStoreForWrite(MwFile(), out raw)) { _mwLoadBad = true; return; }
            Dictionary<string, object> parsed = null;
            if (raw != null)
            {
                string s = Encoding.UTF8.GetString(raw);
                // Strips a leading UTF-8 byte order mark, which would otherwise stop the text from
                // parsing as an object.
                if (s.Length > 0 && s[0] == '\uFEFF') { s = s.Substring(1); }
                parsed = WsParse(s) as Dictionary<string, object>;
                if (parsed == null) { _mwLoadBad = true; return; }
            }
            _mw = parsed ?? MwNew();
            _mwLoadBad = false;
            _mwLoaded = true;
        }

        bool MwSave()
        {
            // Refuses to write until a load has succeeded, so a store that failed to load is not
            // replaced by an empty document.
            if (!_mwLoaded) { return false; }
            try
            {
                Directory.CreateDirectory(StoreDir());
                var sb = new StringBuilder(64 * 1024);
                WsWrite(sb, _mw);
                return WriteAtomicOk(MwFile(), Encoding.UTF8.GetBytes(sb.ToString()));
            }
            catch { return false; }
        }

        void MwBump()
        {
            // A missing rev reads as 0, so the first bump stores 1.
            _mw["rev"] = (double)((long)WsNum(_mw, "rev") + 1);
        }

        /// <summary>
        /// Appends one newline-terminated JSON record and flushes it to disk before returning.
        /// Errors are swallowed so logging never blocks a balance change. FileShare.Read lets
        /// readers open the file while it is being written.
        /// </summary>
        void MwLog(int cid, string kind, double amt, double bal, string tno, string note)
        {
            var sb = new StringBuilder();
            sb.Append("{\"time\":").Append(JsonQuote(MwNow()))
              .Append(",\"cid\":").Append(cid)
              .Append(",\"kind\":").Append(JsonQuote(kind))
              .Append(",\"amt\":").Append(WsMoney(amt))
              .Append(",\"bal\":").Append(WsMoney(bal))
              .Append(",\"tno\":").Append(JsonQuote(tno ?? ""));
            if (!string.IsNullOrEmpty(note)) { sb.Append(",\"note\":").Append(JsonQuote(note)); }
            sb.Append("}\n");
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                using (var fs = new FileStream(MwLogFile(), FileMode.Append,
                    FileAccess.Write, FileShare.Read))
                {
                    fs.Write(b, 0, b.Length);
                    fs.Flush(true);
                }
            }
            catch { }
        }

        Dictionary<string, object> MwSet()
        {
            return MwD(_mw, "set");
        }

        static string MwSettingsJson(Dictionary<string, object> s)
        {
            var sb = new StringBuilder();
            WsWrite(sb, s);
            return sb.ToString();
        }

        bool MwBalOn()
        {
            var s = MwSet();
            // Balances count as enabled only when balOn is true and rate is at least 2.
            return WsBool(s, "balOn") && WsNum(s, "rate") >= 2;
        }
        bool MwWebOn()
        {
            return WsBool(MwSet(), "webOn");
        }
        static string MwKey(int cid) { return cid.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Rows are keyed by the customer id as an invariant decimal string. With create false a
        /// missing row returns null, and nothing is added.
        /// </summary>
        Dictionary<string, object> MwBalRow(int cid, bool create)
        {
            var bal = MwD(_mw, "bal");
            var row = WsGet(bal, MwKey(cid)) as Dictionary<string, object>;
            if (row == null && create) { row = MwNew(); bal[MwKey(cid)] = row; }
            return row;
        }

        /// <summary>
        /// Sums the customer's lots and prunes as it goes. Non-object lots and lots of 0.004 or
        /// less are removed, walking backwards so RemoveAt skips nothing. Example: lots 10, 0.003
        /// and 5.5 sum to 15.5, and the 0.003 lot is dropped.
        /// </summary>
        double MwBalNow(int cid, bool expireLog)
        {
            var row = MwBalRow(cid, false);
            if (row == null) { return 0; }
            var lots = MwL(row, "lots");
            double sum = 0;
            for (int i = lots.Count - 1; i >= 0; i--)
            {
                var lot = lots[i] as Dictionary<string, object>;
                if (lot == null) { lots.RemoveAt(i); continue; }
                double a = WsNum(lot, "a");
                if (a <= 0.004) { lots.RemoveAt(i); continue; }
                sum += a;
            }
            return MwR(sum);
        }

        void MwBalAdd(int cid, double amt, string tno, string kind)
        {
            // Amounts of 0.004 or less, and NaN, add nothing. A new lot has an empty expiry "e",
            // which sorts last when spending.
            if (!(amt > 0.004)) { return; }
            var row = MwBalRow(cid, true);
            var lots = MwL(row, "lots");
            var lot = MwNew();
            lot["a"] = MwR(amt);
            lot["e"] = "";
            lot["t"] = tno ?? "";
            lots.Add(lot);
            // earned accumulates the raw amount and is rounded afterwards. The log line carries
            // the balance after the add.
            row["earned"] = MwR(WsNum(row, "earned") + amt);
            MwLog(cid, kind, amt, MwBalNow(cid, false), tno, "");
        }

        /// <summary>
        /// Spends up to amt from the customer's lots and returns what was actually taken. The
        /// result can be less than asked, and is 0 for a missing row or a tiny amount.
        /// </summary>
        double MwBalTake(int cid, double amt, string tno, string kind)
        {
            if (!(amt > 0.004)) { return 0; }
            double have = MwBalNow(cid, true);
            var row = MwBalRow(cid, false);
            if (row == null) { return 0; }
            var lots = MwL(row, "lots");
            // FIFO: los que vencen primero
            lots.Sort(delegate(object x, object y)
            {
                string ex = WsStr(x as Dictionary<string, object>, "e");
                string ey = WsStr(y as Dictionary<string, object>, "e");
                if (ex.Length == 0 && ey.Length == 0) { return 0; }
                if (ex.Length == 0) { return 1; }
                if (ey.Length == 0) { return -1; }
                return string.CompareOrdinal(ex, ey);
            });
            // Example: lots of 3 (with expiry) and 5 (without), with 10 requested. need is 8, the
            // loop drains 3 and then 5, spent is 8, and the log note is "short " plus the
            // formatted 2.
            double need = MwR(Math.Min(amt, have));
            double spent = 0;
            for (int i = 0; i < lots.Count && need > 0.004; i++)
            {
                var lot = lots[i] as Dictionary<string, object>;
                double a = WsNum(lot, "a");
                double use = Math.Min(a, need);
                lot["a"] = MwR(a - use);
                need = MwR(need - use);
                spent = MwR(spent + use);
            }
            // Called again to purge the lots this spend emptied.
            MwBalNow(cid, false);
            row["used"] = MwR(WsNum(row, "used") + spent);
            string note = spent + 0.004 < amt ? "short " + WsMoney(amt - spent) : "";
            MwLog(cid, kind, -spent, MwBalNow(cid, false), tno, note);
            return spent;
        }

        void MemberWebNoteSales(List<string> sales)
        {
            // Queues sale JSON for the member balance worker; a "slave" device does nothing.
            if (sales == null || sales.Count == 0) { return; }
            if (HubKind() == "slave") { return; }
            // solo ventas con cliente o devoluciones
            List<string> pick = null;
            for (int i = 0; i < sales.Count; i++)
            {
                string s = sales[i];
                if (string.IsNullOrEmpty(s)) { continue; }
                // A cheap text check instead of parsing: any entry containing the quoted word
                // "return" or a customer_id key is kept. The worker has to filter further.
                bool ret = s.IndexOf("\"return\"", StringComparison.Ordinal) >= 0;
                bool hasCid = s.IndexOf("\"customer_id\"", StringComparison.Ordinal) >= 0;
                if (!hasCid && !ret) { continue; }
                if (pick == null) { pick = new List<string>(); }
                pick.Add(s);
            }
            if (pick == null) { return; }
            bool ql = false;
            try
            {
                Monitor.Enter(_mwQLock, ref ql);
                _mwQ.AddRange(pick);
                // The queue keeps at most 5000 entries and drops the oldest first.
                while (_mwQ.Count > 5000) { _mwQ.RemoveAt(0); }
            }
            finally { if (ql) { Monitor.Exit(_mwQLock); } }
            MwSchedule(500);
        }

        /// <summary>
        /// Starts or re-arms a one-shot timer that calls MwTick after dueMs. Every call pushes the
        /// tick back, so a burst of sales produces one tick after the burst settles. Exceptions are
        /// swallowed.
        /// </summary>
        void MwSchedule(int dueMs)
        {
            try
            {
                bool gl = false;
                try
                {
                    Monitor.Enter(_mwQLock, ref gl);
                    if (_mwTimer == null)
                    {
                        // The timer is created under _mwQLock so concurrent callers cannot each
                        // create one.
                        _mwTimer = new System.Threading.Timer(MwTick, null, dueMs, Timeout.Infinite);
                    }
                    else
                    {
                        _mwTimer.Change(dueMs, Timeout.Infinite);
                    }
                }
                finally { if (gl) { Monitor.Exit(_mwQLock); } }
            }
            catch { }
        }
    }
}
