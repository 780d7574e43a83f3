/*
 * Records customer debt payments ("cobros") and their reversals ("undos") as one-line JSON
 * movements appended to a store file. It also folds those movements into daily sales totals, a
 * ranged payment report and a cash summary. WhDebtCobro validates a capture and spreads the amount
 * oldest-first over one customer's delivery notes; WhDebtUndo checks an owner password, with a
 * failure lockout, and writes an undo that copies the original's method, amount and allocation.
 * Both writers go through WhCbAppendLocked while holding _whDebtLock, which writes and flushes the
 * line and then adds it to _whCbList. WhCobroAiDays and WhCobroSlvInto replay that list by the
 * same rules: the first occurrence of a uid wins, and only the first undo per referenced cobro
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SyraLor {
    public sealed partial class HttpHost {
        // Deudas Y2 por cobros. Un COBRO es lo que el cliente CAPTURA (método + importe
        // asignado a albaranes) -> append a wh-cobros.jsonl. Un UNDO revierte uno por ref
        // (cobro original + motivo + contraseña de dueño OBLIGATORIA). wh-cobros.jsonl
        // es LA FUENTE DE VERDAD de los cobros.
        private void WhCobroAiDays(Dictionary<string, AiDay> days) {
            if (days == null || WhCobroSig().Length == 0) return;
            // Takes the current movement list reference under the lock, after WhCbEnsureLocked has
            // run; the loops below read that reference.
            List<WhCb> snap; lock (_whDebtLock) { WhCbEnsureLocked(); snap = _whCbList; }
            // Indexes each cobro by uid, keeping the first seen, so an undo can be valued with its
            // original's method and amount.
            var prec = new Dictionary<string, WhCb>(StringComparer.Ordinal);    // cobro orig p/ undo
            for (int i = 0; i < snap.Count; i++)
                if (snap[i].Kind == "cobro" && !prec.ContainsKey(snap[i].Uid))
                    prec[snap[i].Uid] = snap[i];
            // Per-day accumulators: slot 0 takes Efectivo, slot 1 Tarjeta, and slot 2 any other
            // method, which WhDebtCobro limits to BIZUM.
            var delta = new Dictionary<string, double[]>(StringComparer.Ordinal); // [0]Ef [1]Tj [2]Bz
            var applied = new HashSet<string>(StringComparer.Ordinal);          // dedup uid
            var rev = new HashSet<string>(StringComparer.Ordinal);              // cobros ya revertidos (1 undo/cobro)
            for (int i = 0; i < snap.Count; i++) {
                WhCb e = snap[i];
                // A uid that repeats later in the list is ignored, whether the entry is a cobro or
                // an undo.
                if (!applied.Add(e.Uid)) continue;
                string m = e.Method; double amt = e.Amt; int sgn = 1;
                if (e.Kind == "undo") {                                         // ref->cobro orig: método e importe del original
                    if (!rev.Add(e.Ref)) continue;                              // 2º undo del mismo cobro = no revierte
                    WhCb orig;
                    // When the referenced cobro is not in the list, the undo's own method and
                    // amount are used. Example: an undo of a 25.00 Tarjeta cobro subtracts 25 from
                    // slot 1 of its day.
                    if (prec.TryGetValue(e.Ref, out orig)) { m = orig.Method; amt = orig.Amt; }
                    sgn = -1;
                }
                string day = WhCbDay(e);
                // Entries whose day is not exactly ten characters, the yyyy-MM-dd form, are
                // dropped from the totals.
                if (day.Length != 10) continue;
                double[] d;
                if (!delta.TryGetValue(day, out d)) { d = new double[3]; delta[day] = d; }
                // The method match ignores case, so "efectivo" and "EFECTIVO" both land in slot 0.
                int idx = String.Equals(m, "Efectivo", StringComparison.OrdinalIgnoreCase) ? 0
                        : String.Equals(m, "Tarjeta", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                d[idx] += sgn * amt;
            }
            foreach (KeyValuePair<string, double[]> kv in delta) {
                var x = new AiDay();
                AiDay old;
                // The replacement copies the listed fields from the old entry one by one, so the
                // object already in the dictionary is left as it was.
                if (days.TryGetValue(kv.Key, out old) && old != null) {        // CoW: entrada previa NUNCA se muta
                    x.Sig = old.Sig; x.ObjN = old.ObjN; x.N = old.N; x.NReturn = old.NReturn;
                    x.TkN = old.TkN; x.Turnover = old.Turnover;
                    x.Cash = old.Cash; x.Card = old.Card; x.Bizum = old.Bizum; x.Voucher = old.Voucher;
                    x.ReturnAmt = old.ReturnAmt; x.TkAmt = old.TkAmt; x.HourAmt = old.HourAmt;
                    x.Emps = old.Emps; x.PK = old.PK; x.PQ = old.PQ; x.PA = old.PA;
                }
                x.Ymd = kv.Key;
                // Worked case: on one day a 30 Efectivo cobro, a 20 BIZUM cobro and an undo of a
                // 10 Tarjeta cobro give [30, -10, 20]. ds is then 40, so Cash +30, Card -10, Bizum
                // +20 and Turnover +40.
                double ds = kv.Value[0] + kv.Value[1] + kv.Value[2];
                x.Cash += kv.Value[0]; x.Card += kv.Value[1]; x.Bizum += kv.Value[2];
                x.Turnover += ds;
                days[kv.Key] = x;                                               // añade o SUSTITUYE (nunca duplica)
            }
        }
        /// <summary>
        /// Builds the JSON payment report for a day range. Totals, counts and items come from
        /// WhCobroDaySum. Undo items are shown with their original cobro's method, amount, name and
        /// cash_to.
        /// </summary>
        private string WhDebtPaysJson(string from, string to) {
            from = (from ?? "").Trim(); to = (to ?? "").Trim();
            // A bound that carries a time part keeps only its first ten characters, the date part.
            if (from.Length > 10) from = from.Substring(0, 10);
            if (to.Length > 10) to = to.Substring(0, 10);
            List<WhCb> items = new List<WhCb>(); double cash, card, bizum; int nCb, nU;
            WhCobroDaySum(from, to, out cash, out card, out bizum, out nCb, out nU, items);
            // Maps each cobro uid to the first cobro with that uid. It is built under the lock and
            // used only to display undo items.
            Dictionary<string, WhCb> orig = new Dictionary<string, WhCb>(StringComparer.Ordinal);
            lock (_whDebtLock) {
                for (int i = 0; i < _whCbList.Count; i++)
                    if (_whCbList[i].Kind == "cobro" && !orig.ContainsKey(_whCbList[i].Uid))
                        orig[_whCbList[i].Uid] = _whCbList[i];
            }
            StringBuilder sb = new StringBuilder(256);
            sb.Append("{\"ok\":true,\"from\":").Append(WhQ(from))
              .Append(",\"to\":").Append(WhQ(to)).Append(",\"nCobro\":").Append(nCb)
              .Append(",\"nUndo\":").Append(nU).Append(",\"cash\":").Append(WhM(cash))
              .Append(",\"card\":").Append(WhM(card)).Append(",\"bizum\":").Append(WhM(bizum))
              .Append(",\"cobro\":").Append(WhM(cash + card + bizum)).Append(",\"items\":[");
            // At most 2000 items are serialized, while the totals and counts above still cover the
            // whole range.
            int n = items.Count < 2000 ? items.Count : 2000;       // tope de items
            for (int i = 0; i < n; i++) {
                WhCb e = items[i];
                WhCb o = null;
                // If the original is not found, o stays null and the undo's own fields are shown.
                if (e.Kind == "undo") orig.TryGetValue(e.Ref, out o);
                if (i > 0) sb.Append(',');
                sb.Append("{\"uid\":").Append(WhQ(e.Uid)).Append(",\"no\":").Append(WhQ(e.No))
                  .Append(",\"kind\":").Append(WhQ(e.Kind)).Append(",\"date\":").Append(WhQ(e.Date))
                  .Append(",\"method\":").Append(WhQ(o != null ? o.Method : e.Method))
                  .Append(",\"amt\":").Append(WhM(o != null ? o.Amt : e.Amt))
                  .Append(",\"cashier\":").Append(WhQ(e.Cashier))
                  .Append(",\"name\":").Append(WhQ(o != null ? o.Name : e.Name))
                  .Append(",\"device\":").Append(WhQ(e.Device))
                  .Append(",\"day\":").Append(WhQ(WhCbDay(e))).Append(",\"cash_to\":").Append(WhQ(o != null ? o.CashTo : e.CashTo)).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // ============ Cobros de deuda (COBRAR, Y2) — sustrato APPEND-ONLY ============
        // wh-cobros.jsonl = lista de MOVIMIENTOS (espejo plano): un movimiento por
        // cobro o undo, con asignación a albaranes, método, importe, cajero, dispositivo
        // y uid de dedup.
        private static bool WhUidOk(string u) {
            if (u == null || u.Length < 8 || u.Length > 96) return false;
            for (int i = 0; i < u.Length; i++) {
                char ch = u[i];
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) continue;
                if (ch == '-' || ch == '_' || ch == '.' || ch == ':') continue;
                return false;
            }
            return true;
        }
        private static string WhCleanText(string s, int max) {
            // Turns null into empty and CR, LF and tab into spaces, so a value cannot split a
            // one-line record. The result is trimmed and then cut to max characters.
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }
        /// <summary>
        /// Scans for the first occurrence of the quoted key, takes the text between the next '['
        /// and the first ']' after it, and collects each quoted substring. For {"als":["A1","B2"]}
        /// it returns A1 and B2; a missing key or bracket gives an empty list.
        /// </summary>
        private static List<string> WhStrArray(string raw, string key) {
            var res = new List<string>();
            int k = raw.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return res;
            int lb = raw.IndexOf('[', k);
            int rb = lb >= 0 ? raw.IndexOf(']', lb) : -1;
            if (lb < 0 || rb < 0) return res;
            string body = raw.Substring(lb + 1, rb - lb - 1);
            int pos = 0;
            while (true) {
                int q1 = body.IndexOf('"', pos); if (q1 < 0) break;
                int q2 = body.IndexOf('"', q1 + 1); if (q2 < 0) break;
                res.Add(body.Substring(q1 + 1, q2 - q1 - 1));
                pos = q2 + 1;
            }
            return res;
        }
        /// <summary>
        /// Scans cobros whose No starts with "CB-&lt;year&gt;-" and parses the suffix with
        /// NumberStyles.None, so signs and spaces fail. It returns the highest suffix plus one,
        /// padded to six digits; a highest suffix of 41 yields "CB-&lt;year&gt;-000042". Undos
        /// reuse their original's No and are not counted. It reads _whCbList, so it is called under
        /// _whDebtLock.
        /// </summary>
        private string WhNextCbLocked(string year) {
            string pre = "CB-" + year + "-";
            int max = 0;
            for (int i = 0; i < _whCbList.Count; i++) {
                WhCb e = _whCbList[i]; int num;
                if (e.Kind == "cobro" && e.No.StartsWith(pre, StringComparison.Ordinal)
                    && int.TryParse(e.No.Substring(pre.Length), NumberStyles.None, CultureInfo.InvariantCulture, out num) && num > max)
                    max = num;
            }
            return pre + (max + 1).ToString("D6", CultureInfo.InvariantCulture);
        }
        private bool WhCbAppendLocked(string line) {
            try {
                Directory.CreateDirectory(StoreDir());
                // The line is encoded as UTF-8 with no BOM and ends with LF, one movement per
                // line.
                byte[] bytes = new UTF8Encoding(false).GetBytes(line + "\n");
                using (var fs = new FileStream(WhCobrosFile(), FileMode.Append, FileAccess.Write, FileShare.Read)) {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) asks the OS to push the bytes to disk before the in-memory list
                    // changes. If the write fails, the method logs it, returns false and leaves
                    // _whCbList untouched.
                    fs.Flush(true);
                }
            } catch (Exception ex) {
                try { BootLog.Mark("wh-cobros append fail " + ex.Message); } catch { }
                return false;
            }
            // After a successful write, the parsed line is added to the list and passed to
            // MwAlbEnqueue; errors from the enqueue call are swallowed.
            WhCb e = WhCbParse(line);
            if (e != null) _whCbList.Add(e);
            try { MwAlbEnqueue(e, 0); } catch { }
            try {                                                   // cache al día: el sondeo no relee lo propio
                var fi = new FileInfo(WhCobrosFile());
                _whCbBytes = fi.Length; _whCbTicks = fi.LastWriteTimeUtc.Ticks;
            } catch { }
            return true;
        }
        /// <summary>
        /// Validates the request fields outside the lock. Then, under _whDebtLock, it checks the
        /// uid for a repeat, checks note locks and dates, selects notes, checks the remaining debt,
        /// allocates the amount, appends the line and answers with the customer's new debt.
        /// </summary>
        private string WhDebtCobro(string raw) {
            string uid = (ShopTicketSync.JsonStr(raw, "uid") ?? "").Trim();
            if (!WhUidOk(uid)) return "{\"ok\":false,\"error\":\"uid\"}";
            string method = (ShopTicketSync.JsonStr(raw, "method") ?? "").Trim();
            // Matching ignores case and stores the canonical spelling, so the stored method is
            // only ever Efectivo, Tarjeta or BIZUM.
            if (String.Equals(method, "Efectivo", StringComparison.OrdinalIgnoreCase)) method = "Efectivo";
            else if (String.Equals(method, "Tarjeta", StringComparison.OrdinalIgnoreCase)) method = "Tarjeta";
            else if (String.Equals(method, "BIZUM", StringComparison.OrdinalIgnoreCase)) method = "BIZUM";
            else return "{\"ok\":false,\"error\":\"method\"}";
            double amt;
            if (!double.TryParse(ShopTicketSync.JsonBare(raw, "amt"), NumberStyles.Float, CultureInfo.InvariantCulture, out amt) || double.IsNaN(amt) || double.IsInfinity(amt))
                return "{\"ok\":false,\"error\":\"amt\"}";
            // Rounding to cents, away from zero, happens before the range check: 0.005 becomes
            // 0.01 and passes, while 0.004 becomes 0 and is rejected.
            amt = Math.Round(amt, 2, MidpointRounding.AwayFromZero);
            if (amt < 0.01 || amt > 1e7) return "{\"ok\":false,\"error\":\"amt\"}";
            double exp;
            // exp is the remaining debt the client expected. If it fails to parse it stays 0,
            // which turns an overpayment into "over" rather than "stale".
            double.TryParse(ShopTicketSync.JsonBare(raw, "exp"), NumberStyles.Float, CultureInfo.InvariantCulture, out exp);
            List<string> als = WhStrArray(raw, "als");
            if (als.Count == 0 || als.Count > 500) return "{\"ok\":false,\"error\":\"als\"}";
            string note = WhCleanText(ShopTicketSync.JsonStr(raw, "note"), 200);
            string cashier = WhCleanText(ShopTicketSync.JsonStr(raw, "cashier"), 60);
            string device = WhCleanText(ShopTicketSync.JsonStr(raw, "device"), ProdCodeMaxLen);
            string cashTo = (ShopTicketSync.JsonStr(raw, "cash_to") ?? "").Trim();
            // Only "host" or "slv" are kept; anything else becomes empty and the cash_to field is
            // left out of the line.
            if (cashTo != "host" && cashTo != "slv") cashTo = "";
            lock (_whDebtLock) {
                WhCbEnsureLocked();
                // A retry with a known uid returns the stored cobro flagged dup instead of
                // appending again, so repeating the capture does not record a second cobro.
                for (int i = 0; i < _whCbList.Count; i++)
                    if (_whCbList[i].Uid == uid)
                        return "{\"ok\":true,\"dup\":true,\"cobro\":" + WhCbJson(WhViewLocked(false), _whCbList[i]) + "}";
                WhDueLock dl = WhDueLockedByOtherLocked(als, device);
                // When WhDueLockedByOtherLocked returns a lock for these notes and this device,
                // the request fails and that lock is echoed back.
                if (dl != null) return "{\"ok\":false,\"error\":\"locked\",\"lock\":" + WhDueLockJson(dl) + "}";
                HttpHost.WhView v = WhViewLocked(true);
                string today = v.Today;
                string date = (ShopTicketSync.JsonStr(raw, "date") ?? "").Trim();
                if (date.Length == 0) date = today;
                DateTime dDate, dToday;
                if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dDate))
                    return "{\"ok\":false,\"error\":\"date\"}";
                DateTime.TryParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dToday);
                // Only BIZUM may be backdated; the other methods must carry today's date.
                if (method != "BIZUM" && date != today) return "{\"ok\":false,\"error\":\"date_today\"}";
                // Dates later than today or more than 30.5 days back are refused; a BIZUM dated 31
                // days ago gets date_range.
                if (dDate > dToday || (dToday - dDate).TotalDays > 30.5) return "{\"ok\":false,\"error\":\"date_range\"}";
                var sel = new List<HttpHost.WhDl>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                string custKey = null;
                for (int i = 0; i < als.Count; i++) {
                    HttpHost.WhDl al;
                    // Repeated ids, unknown ids, returns (Ret) and notes whose Pm fails
                    // WhIsAlbaranPm are skipped silently rather than failing the request.
                    if (!seen.Add(als[i]) || !v.All.TryGetValue(als[i], out al) || al.Ret || !WhIsAlbaranPm(al.Pm)) continue;
                    // The first selected note fixes the customer key, and any later note with a
                    // different key fails the whole request as "mixed".
                    string ck = WhCustKey(v, al.Cid, al.Nif, al.Name);
                    if (custKey == null) custKey = ck;
                    else if (ck != custKey) return "{\"ok\":false,\"error\":\"mixed\"}";
                    sel.Add(al);
                }
                if (sel.Count == 0) return "{\"ok\":false,\"error\":\"no_al\"}";
                sel.Sort((x, y) => {                                    // más antiguo primero
                    // Ties on At are broken by No, so the allocation order is deterministic.
                    int c = String.CompareOrdinal(x.At, y.At);
                    return c != 0 ? c : String.CompareOrdinal(x.No, y.No);
                });
                double rem = 0;
                for (int i = 0; i < sel.Count; i++)
                    rem = Math.Round(rem + WhRem(v, sel[i]), 2, MidpointRounding.AwayFromZero);
                // The 0.004 margin absorbs sub-cent float residue. If the client's expected total
                // also exceeds the real remainder, its data is out of date ("stale"); otherwise it
                // is "over". With rem 50 and amt 60: exp 60 gives stale, exp 50 gives over.
                if (amt > rem + 0.004) {
                    string err = exp > rem + 0.004 ? "stale" : "over";
                    return "{\"ok\":false,\"error\":\"" + err + "\",\"rem\":" + WhM(rem) + "}";
                }
                var alloc = new StringBuilder();
                double left = amt; int na = 0;
                // Each note takes the smaller of its remainder and what is left, oldest first. For
                // remainders 30 and 50 and an amount of 45, the first note gets 30 and the second
                // 15. Notes with nothing remaining are not listed.
                for (int i = 0; i < sel.Count && left > 0.004; i++) {
                    double r = WhRem(v, sel[i]);
                    if (r <= 0) continue;
                    double part = Math.Round(Math.Min(r, left), 2, MidpointRounding.AwayFromZero);
                    left = Math.Round(left - part, 2, MidpointRounding.AwayFromZero);
                    if (na++ > 0) alloc.Append(',');
                    alloc.Append("{\"al_uid\":").Append(WhQ(sel[i].Uid)).Append(",\"al_no\":").Append(WhQ(sel[i].No))
                         .Append(",\"amt\":").Append(WhM(part)).Append('}');
                }
                HttpHost.WhDl first = sel[0];
                string cid = first.Cid, nif = first.Nif, name = first.Name;
                // Because sel is sorted oldest first, the last later-dated note with a name
                // supplies the name, and its nif and id when they are non-empty.
                for (int i = 0; i < sel.Count; i++) {                   // datos de cliente del albarán más reciente
                    if (String.CompareOrdinal(sel[i].At, first.At) > 0 && sel[i].Name.Length > 0) {
                        name = sel[i].Name;
                        if (sel[i].Nif.Length > 0) nif = sel[i].Nif;
                        if (sel[i].Cid.Length > 0) cid = sel[i].Cid;
                    }
                }
                string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // The number's year is taken from the local capture time, so numbering starts
                // again at 000001 with each new year prefix.
                string no = WhNextCbLocked(at.Substring(0, 4));
                string line = "{\"uid\":" + WhQ(uid) + ",\"no\":" + WhQ(no) + ",\"kind\":\"cobro\",\"at\":" + WhQ(at)
                    + ",\"date\":" + WhQ(date) + ",\"cust\":{\"id\":" + WhQ(cid) + ",\"nif\":" + WhQ(nif) + ",\"name\":" + WhQ(name)
                    + "},\"method\":" + WhQ(method) + ",\"amt\":" + WhM(amt) + ",\"alloc\":[" + alloc.ToString()
                    + "],\"note\":" + WhQ(note) + ",\"cashier\":" + WhQ(cashier) + ",\"device\":" + WhQ(device)
                    + (cashTo.Length > 0 ? ",\"cash_to\":" + WhQ(cashTo) : "") + "}";
                // If the append fails, nothing in memory has changed and store_write is returned.
                if (!WhCbAppendLocked(line)) return "{\"ok\":false,\"error\":\"store_write\"}";
                try { BootLog.Mark("wh-cobro " + no + " " + WhM(amt) + " " + method + " uid=" + uid); } catch { }
                HttpHost.WhView nv = WhViewLocked(false);
                // Reads the new cobro from a fresh view, falling back to parsing the written line
                // if the view lacks the uid.
                WhCb cb = nv.CbByUid.ContainsKey(uid) ? nv.CbByUid[uid] : WhCbParse(line);
                double debt = 0;
                // Debt is the remaining amount across all non-return notes with the same customer
                // key, computed after this cobro; rems gives the new remainder of each selected
                // note.
                foreach (HttpHost.WhDl w in nv.All.Values)
                    if (!w.Ret && WhCustKey(nv, w.Cid, w.Nif, w.Name) == custKey) debt += WhRem(nv, w);
                var rems = new StringBuilder();
                for (int i = 0; i < sel.Count; i++) {
                    if (i > 0) rems.Append(',');
                    rems.Append(WhQ(sel[i].Uid)).Append(':').Append(WhM(WhRem(nv, sel[i])));
                }
                return "{\"ok\":true,\"cobro\":" + WhCbJson(nv, cb) + ",\"debt\":" + WhM(debt) + ",\"rems\":{" + rems.ToString() + "}}";
            }
        }
        /// <summary>
        /// Order: validate input, answer a known uid as dup, refuse during a lockout, check the
        /// password, log the attempt, then under _whDebtLock find the original, refuse one already
        /// undone, and append the undo.
        /// </summary>
        private string WhDebtUndo(string raw) {
            string uid = (ShopTicketSync.JsonStr(raw, "uid") ?? "").Trim();
            if (!WhUidOk(uid)) return "{\"ok\":false,\"error\":\"uid\"}";
            string refNo = (ShopTicketSync.JsonStr(raw, "ref") ?? "").Trim();
            string reason = WhCleanText(ShopTicketSync.JsonStr(raw, "reason"), 200);
            string user = WhCleanText(ShopTicketSync.JsonStr(raw, "user"), 60);
            string device = WhCleanText(ShopTicketSync.JsonStr(raw, "device"), ProdCodeMaxLen);
            if (refNo.Length == 0) return "{\"ok\":false,\"error\":\"ref\"}";
            // The reason must keep at least two characters after cleaning.
            if (reason.Length < 2) return "{\"ok\":false,\"error\":\"reason\"}";
            lock (_whDebtLock) {
                WhCbEnsureLocked();
                // This check runs before the password step, so replaying an undo that was already
                // recorded returns ok without a password.
                for (int i = 0; i < _whCbList.Count; i++)
                    if (_whCbList[i].Uid == uid) return "{\"ok\":true,\"dup\":true}";
            }
            lock (_whOwnerLock) {
                // While the lockout window is open, the password is not checked at all, so
                // attempts inside it neither succeed nor add failures.
                if (DateTime.UtcNow < _whOwnerLockUntil) return "{\"ok\":false,\"error\":\"wait\"}";
            }
            string owner;
            bool passOk = LoyAnyOwnerPassOk(ShopTicketSync.JsonStr(raw, "pass") ?? "", out owner);
            lock (_whOwnerLock) {                                       // 5 fallos => 60 s de espera
                // A success clears the failure count; the fifth failure starts the 60 s window and
                // resets the count to zero.
                if (passOk) _whOwnerFails = 0;
                else if (++_whOwnerFails >= 5) { _whOwnerFails = 0; _whOwnerLockUntil = DateTime.UtcNow.AddSeconds(60); }
            }
            try {
                // Every attempt, passed or failed, is appended to wh-owner-log.jsonl; write errors
                // are swallowed so logging cannot block the undo.
                string log = "{\"at\":" + WhQ(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                    + ",\"ok\":" + (passOk ? "true" : "false") + ",\"what\":\"cobro-undo\",\"ref\":" + WhQ(refNo)
                    + ",\"user\":" + WhQ(user) + "}\n";
                lock (_whOwnerLock) {
                    File.AppendAllText(Path.Combine(StoreDir(), "wh-owner-log.jsonl"), log, new UTF8Encoding(false));
                }
            } catch { }
            if (!passOk) return "{\"ok\":false,\"error\":\"auth\"}";
            lock (_whDebtLock) {
                HttpHost.WhView v = WhViewLocked(false);
                WhCb orig = null;
                foreach (WhCb c in v.CbByUid.Values) {
                    // The reference may be a cobro uid or its number, with the number compared
                    // ignoring case; the first match found while enumerating wins.
                    if (c.Uid == refNo || String.Equals(c.No, refNo, StringComparison.OrdinalIgnoreCase)) { orig = c; break; }
                }
                if (orig == null) return "{\"ok\":false,\"error\":\"not_found\"}";
                if (v.Undone.Contains(orig.Uid)) return "{\"ok\":false,\"error\":\"undone\"}";
                string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                var alloc = new StringBuilder();
                for (int p = 0; p < orig.Alloc.Count; p++) {
                    if (p > 0) alloc.Append(',');
                    alloc.Append("{\"al_uid\":").Append(WhQ(orig.Alloc[p].Uid)).Append(",\"al_no\":").Append(WhQ(orig.Alloc[p].No))
                         .Append(",\"amt\":").Append(WhM(orig.Alloc[p].Amt)).Append('}');
                }
                // The undo repeats the original's No, customer, method, amount and allocation,
                // links to it through ref_uid, records the verified owner, and is dated today
                // rather than on the original's date.
                string line = "{\"uid\":" + WhQ(uid) + ",\"no\":" + WhQ(orig.No) + ",\"kind\":\"undo\",\"at\":" + WhQ(at)
                    + ",\"date\":" + WhQ(v.Today) + ",\"cust\":{\"id\":" + WhQ(orig.Cid) + ",\"nif\":" + WhQ(orig.Nif)
                    + ",\"name\":" + WhQ(orig.Name) + "},\"method\":" + WhQ(orig.Method) + ",\"amt\":" + WhM(orig.Amt)
                    + ",\"alloc\":[" + alloc.ToString() + "],\"ref_uid\":" + WhQ(orig.Uid) + ",\"reason\":" + WhQ(reason)
                    + ",\"cashier\":" + WhQ(user) + ",\"owner\":" + WhQ(owner) + ",\"device\":" + WhQ(device) + "}";
                if (!WhCbAppendLocked(line)) return "{\"ok\":false,\"error\":\"store_write\"}";
                try { BootLog.Mark("wh-cobro undo " + orig.No + " uid=" + uid); } catch { }
                return "{\"ok\":true,\"no\":" + WhQ(orig.No) + ",\"method\":" + WhQ(orig.Method) + ",\"amt\":" + WhM(orig.Amt) + "}";
            }
        }
        private string WhDueFile() { return Path.Combine(StoreDir(), "wh-due.jsonl"); }
        /// <summary>
        /// Builds the set of delivery-note uids kept in _whDuePre, once per process. It loads the
        /// set from wh-due-pre.txt if that file exists; otherwise it takes every non-return note in
        /// the current view, writes the set to the file with a header line, and records the time in
        /// wh-due-since.txt.
        /// </summary>
        private void WhDueSinceLocked() {
            if (_whDuePre != null) return;
            string sf = Path.Combine(StoreDir(), "wh-due-pre.txt");
            var rec = new HashSet<string>(StringComparer.Ordinal);
            try { if (File.Exists(sf)) {
                foreach (string ln in File.ReadAllLines(sf, new UTF8Encoding(false))) {
                    string t = (ln ?? "").Trim();
                    // Blank lines and '#' lines, such as the header written below, are skipped.
                    if (t.Length == 0 || t[0] == '#') continue;
                    rec.Add(t);
                }
                _whDuePre = rec; return;
            } } catch { _whDuePre = rec; return; }     // lee-mal = VACÍO (NUNCA "todo es pre")
            HttpHost.WhView bw = WhViewLocked(true);
            foreach (HttpHost.WhDl dl in bw.All.Values) {
                if (dl.Ret) continue;                                // abono, no deuda
                rec.Add(dl.Uid);
            }
            string since = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            try { Directory.CreateDirectory(StoreDir());
                var sbp = new StringBuilder("# wh-due pre " + since + " n=" + rec.Count + "\n");
                foreach (string s in rec) sbp.Append(s).Append('\n');
                // The set is written to a .tmp file and then moved into place, so a partial write
                // never appears under the final name. If the final file already exists, the temp
                // file is deleted and the existing file is kept.
                string tmp = sf + ".tmp"; File.WriteAllText(tmp, sbp.ToString(), new UTF8Encoding(false));
                if (File.Exists(sf)) File.Delete(tmp); else File.Move(tmp, sf);
                File.WriteAllText(Path.Combine(StoreDir(), "wh-due-since.txt"), since, new UTF8Encoding(false));
            } catch { }
            try { BootLog.Mark("wh-due since " + since + " pre=" + rec.Count); } catch { }
            // The set is cached even when persisting failed, so the in-memory copy is used for the
            // rest of the process.
            _whDuePre = rec;

        }

        /// <summary>
        /// Adds to sum the net amount of Efectivo cobros marked cash_to "slv" whose day lies within
        /// from..to. Each bound applies only when it is ten characters long, compared ordinally as
        /// yyyy-MM-dd text. n counts cobros and undos alike: a 40 cobro and its undo, both in
        /// range, add 0 to SlvCash and 2 to NSlvCash.
        /// </summary>
        private void WhCobroSlvInto(ShopTicketSync.DayCashSum sum, string from, string to) {
            if (sum == null) return;
            List<WhCb> snap; lock (_whDebtLock) { WhCbEnsureLocked(); snap = _whCbList; }
            var orig = new Dictionary<string, WhCb>(StringComparer.Ordinal);
            for (int i = 0; i < snap.Count; i++)
                if (snap[i].Kind == "cobro" && !orig.ContainsKey(snap[i].Uid))
                    orig[snap[i].Uid] = snap[i];
            var applied = new HashSet<string>(StringComparer.Ordinal);
            var rev = new HashSet<string>(StringComparer.Ordinal);
            double amt = 0; int n = 0;
            for (int i = 0; i < snap.Count; i++) {
                WhCb e = snap[i];
                if (!applied.Add(e.Uid)) continue;
                WhCb c = e; int sgn = 1;
                // An undo takes the cash_to and method of the cobro it reverses. Unlike
                // WhCobroAiDays, an undo whose original is missing is skipped here.
                if (e.Kind == "undo") { if (!rev.Add(e.Ref) || !orig.TryGetValue(e.Ref, out c)) continue; sgn = -1; }
                if (c.CashTo != "slv") continue;
                if (!String.Equals(c.Method, "Efectivo", StringComparison.OrdinalIgnoreCase)) continue;
                string day = WhCbDay(e);
                if (from.Length == 10 && string.CompareOrdinal(day, from) < 0) continue;
                if (to.Length == 10 && string.CompareOrdinal(day, to) > 0) continue;
                amt += sgn * c.Amt; n++;
            }
            // With no matching movements, sum is left untouched.
            if (n == 0) return;
            sum.SlvCash = Math.Round(sum.SlvCash + amt, 2, MidpointRounding.AwayFromZero);
            sum.NSlvCash += n;
        }
    }
}
