/*
 * Works out what customers still owe on delivery notes and tracks the collections (cobros) and
 * their undos, then serves these figures as JSON and adds them to daily cash summaries. Sale
 * records come from a cached scan of the sales file, or of the shop file when that is missing,
 * merged with the recent and live sales held in memory. Collection records come from a cached
 * JSON-lines file of "cobro" and "undo" entries. WhViewLocked combines both into one WhView, from
 * which WhRem derives each note's pending amount. The JSON builders take _whDebtLock only while
 * building that view and do the rest of their work outside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.ServiceProcess;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== Cobros de deudas admin =====
        private void WhDlEnsureLocked(bool force) {
            // Rebuilds _whDlDisk only when the source file's length or UTC write time differs from
            // the stamp recorded after the last build. Even then, a non-forced call within 3
            // seconds of the last build (45 when _whDlLazy is set) keeps the old map.
            string salesPath = SalesFile();
            long salesLen = -1, salesTicks = 0;
            bool left = false;
            try {
                FileInfo fi = new FileInfo(salesPath);
                if (fi.Exists) { salesLen = fi.Length; salesTicks = fi.LastWriteTimeUtc.Ticks; }
                else {
                    FileInfo shp = new FileInfo(ShopFile());
                    // When the sales file is absent, the shop file stands in, but only up to
                    // 2,000,000 bytes. A larger shop file leaves salesLen at -1, as if no file
                    // existed.
                    if (shp.Exists && shp.Length <= 2000000) { left = true; salesLen = shp.Length; salesTicks = shp.LastWriteTimeUtc.Ticks; }
                }
            } catch { }
            // The cache is current when the same file length and write time are seen again.
            if (_whDlDisk != null && salesLen == _whDlBytes && salesTicks == _whDlTicks) return;
            if (_whDlDisk != null && !force && (DateTime.UtcNow - _whDlBuiltAt).TotalSeconds < (_whDlLazy ? 45 : 3)) return;
            byte[] buf = null;
            if (salesLen >= 2) {
                try {
                    string path = left ? ShopFile() : salesPath;
                    // The read shares ReadWrite and Delete so that writers and renamers of the
                    // file are not blocked while it is read.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                        buf = new byte[fs.Length];
                        int off = 0;
                        // Read returns may be partial, so the loop keeps reading until the buffer
                        // is full or the stream ends. A short total discards the whole buffer
                        // rather than scanning a truncated file.
                        while (off < buf.Length) { int n = fs.Read(buf, off, buf.Length - off); if (n <= 0) break; off += n; }
                        if (off != buf.Length) buf = null;
                    }
                } catch { buf = null; }
                // If the read failed but a map already exists, the old map is kept and the stamp
                // is left alone, so the next call tries the read again.
                if (buf == null && _whDlDisk != null) return;
            }
            // The scan runs at BelowNormal priority. The previous priority is restored in finally
            // even if WhDlScan throws; failures to change priority are ignored.
            ThreadPriority prev = Thread.CurrentThread.Priority;
            try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
            try { _whDlDisk = WhDlScan(buf); }
            finally { try { Thread.CurrentThread.Priority = prev; } catch { } }
            // The stamp is recorded only after a successful scan. An exception from WhDlScan
            // leaves the old stamp, so the next call rebuilds.
            _whDlBytes = salesLen; _whDlTicks = salesTicks; _whDlBuiltAt = DateTime.UtcNow;
        }

        /// <summary>Mapa de albaranes: disco + ventas recientes y vivas.</summary>
        private Dictionary<string, WhDl> WhDlAllLocked(bool force) {
            WhDlEnsureLocked(force);
            // Copies the disk map so that the in-memory sales merged below never change the cached
            // _whDlDisk.
            Dictionary<string, WhDl> all = new Dictionary<string, WhDl>(_whDlDisk ?? new Dictionary<string, WhDl>(), StringComparer.Ordinal);
            List<string> jals = new List<string>();
            // Takes only a snapshot of the two lists under _liveLock. Parsing happens after the
            // lock is released.
            lock (_liveLock) {
                jals.AddRange(_recentSalesList);
                jals.AddRange(_liveSales);
            }
            for (int i = 0; i < jals.Count; i++) {
                string jal = jals[i];
                if (string.IsNullOrEmpty(jal)) continue;
                // Cheap text prefilter: only records containing a quoted "AL- value or a "wdoc"
                // key reach WhDlOf.
                if (jal.IndexOf("\"AL-", StringComparison.Ordinal) < 0
                    && jal.IndexOf("\"wdoc\"", StringComparison.Ordinal) < 0) continue;
                WhDl d = WhDlOf(jal);
                // Memory wins over disk for the same Uid. Live sales are appended after recent
                // ones, so a live record also replaces a recent one.
                if (d != null) all[d.Uid] = d;
            }
            WhRaApplyLocked(all);
            return all;
        }

        private void WhCbEnsureLocked() {
            // Loads the collection journal into _whCbList, one JSON object per line, reusing the
            // cache while the file length and UTC write time are unchanged. A missing file gives
            // len -1 and an empty list.
            string path = WhCobrosFile();
            long len = -1, ticks = 0;
            try {
                FileInfo fi = new FileInfo(path);
                if (fi.Exists) { len = fi.Length; ticks = fi.LastWriteTimeUtc.Ticks; }
            } catch { }
            if (_whCbList != null && len == _whCbBytes && ticks == _whCbTicks) return;
            List<WhCb> list = new List<WhCb>();
            if (len > 0) {
                try {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false))) {
                        string ln;
                        while ((ln = sr.ReadLine()) != null) {
                            ln = ln.Trim();
                            // Lines that are blank, too short or do not start with '{' are
                            // skipped, as are lines that WhCbParse rejects.
                            if (ln.Length < 2 || ln[0] != '{') continue;
                            WhCb c = WhCbParse(ln);
                            if (c != null) list.Add(c);
                        }
                    }
                } catch {
                    if (_whCbList != null) return; // lectura a medias: caché viejo
                    // With no earlier list to fall back on, the read error reaches the caller.
                    throw;
                }
            }
            // A new list is assigned instead of refilling the old one, so a reference taken
            // earlier keeps its contents.
            _whCbList = list; _whCbBytes = len; _whCbTicks = ticks;
        }

        private static WhCb WhCbParse(string ln) {
            // Returns null unless the line has a non-empty uid and a kind of exactly "cobro" or
            // "undo".
            WhCb c = new WhCb();
            c.Raw = ln;
            c.Uid = ShopTicketSync.TopStr(ln, "uid");
            c.Kind = ShopTicketSync.TopStr(ln, "kind");
            if (c.Uid.Length == 0 || (c.Kind != "cobro" && c.Kind != "undo")) return null;
            c.No = ShopTicketSync.TopStr(ln, "no");
            c.At = ShopTicketSync.TopStr(ln, "at");
            c.Date = ShopTicketSync.TopStr(ln, "date");
            c.Method = ShopTicketSync.TopStr(ln, "method");
            c.Note = ShopTicketSync.TopStr(ln, "note");
            c.Cashier = ShopTicketSync.TopStr(ln, "cashier");
            c.Device = ShopTicketSync.TopStr(ln, "device");
            c.Ref = ShopTicketSync.TopStr(ln, "ref_uid");
            c.Reason = ShopTicketSync.TopStr(ln, "reason");
            c.CashTo = ShopTicketSync.TopStr(ln, "cash_to");
            double amt;
            double.TryParse(ShopTicketSync.JsonBare(ln, "amt"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out amt);
            // The sign is dropped and the amount rounded to cents away from zero: "-7.125" becomes
            // 7.13. An unparsable or missing amt gives 0.
            c.Amt = Math.Round(Math.Abs(amt), 2, MidpointRounding.AwayFromZero);
            string cust = ExtractJsonObject(ln, "cust");
            if (cust.Length > 0) {
                c.Cid = (ShopTicketSync.JsonBare(cust, "id") ?? "").Trim().Trim('"');
                // A customer id of "0" or "null" counts as no id, so WhCustKey falls back to the
                // NIF or the name.
                if (c.Cid == "0" || c.Cid == "null") c.Cid = "";
                c.Nif = (ShopTicketSync.JsonStr(cust, "nif") ?? "").Trim().ToUpperInvariant();
                c.Name = ShopTicketSync.JsonStr(cust, "name") ?? "";
            }
            int ai = ln.IndexOf("\"alloc\"", StringComparison.Ordinal);
            if (ai >= 0) {
                // Takes the first '[' after "alloc" and the first ']' after that, so the
                // allocation array is read as a flat list of objects.
                int lb = ln.IndexOf('[', ai);
                int rb = lb >= 0 ? ln.IndexOf(']', lb) : -1;
                if (lb >= 0 && rb > lb) {
                    string body = ln.Substring(lb + 1, rb - lb - 1);
                    int e0 = 0;
                    while (true) {
                        int o = body.IndexOf('{', e0);
                        if (o < 0) break;
                        int c2 = body.IndexOf('}', o);
                        if (c2 < 0) break;
                        // Each element runs from a '{' to the next '}', and scanning resumes after
                        // that brace.
                        string el = body.Substring(o, c2 - o + 1);
                        WhCbAlloc a = new WhCbAlloc();
                        a.Uid = ShopTicketSync.JsonStr(el, "al_uid");
                        a.No = ShopTicketSync.JsonStr(el, "al_no");
                        double v;
                        double.TryParse(ShopTicketSync.JsonBare(el, "amt"), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out v);
                        a.Amt = Math.Round(Math.Abs(v), 2, MidpointRounding.AwayFromZero);
                        // Allocations without al_uid are dropped; amounts get the same absolute
                        // rounding as the top-level amt.
                        if (a.Uid.Length > 0) c.Alloc.Add(a);
                        e0 = c2 + 1;
                    }
                }
            }
            return c;
        }

        private static string WhCustKey(WhView v, string cid, string nif, string name) {
            // Builds the customer grouping key. An id gives "c"+id. A NIF gives "c"+mapped id when
            // the view maps that NIF, otherwise "n"+NIF. Anything else gives "m"+ the trimmed
            // lower-case name. For example, NIF "B1" mapped to 45 gives "c45", unmapped "nB1", and
            // a name of " Bar Sol " gives "mbar sol".
            if (!string.IsNullOrEmpty(cid)) return "c" + cid;
            if (!string.IsNullOrEmpty(nif)) {
                string c2;
                if (v != null && v.NifToCid.TryGetValue(nif, out c2)) return "c" + c2;
                return "n" + nif;
            }
            return "m" + (name ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Vista agregada: devoluciones ligadas por número de albarán original, devuelto por albarán
        /// sólo si el método de pago es de albarán, y cobros no anulados con su asignación.
        /// </summary>
        private WhView WhViewLocked(bool force) {
            // Builds a fresh view each call. It must run under _whDebtLock because it refreshes
            // both caches.
            WhView v = new WhView();
            // Today is the machine's local date as yyyy-MM-dd, the same form that WhDays parses
            // and that the list sorting compares as strings.
            v.Today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            v.All = WhDlAllLocked(force);
            WhCbEnsureLocked();
            // 1) índices para ligar devoluciones.
            Dictionary<string, string> noToUid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only non-return notes carrying both an id and a NIF feed NifToCid. The first one
            // seen for a NIF wins, which depends on dictionary enumeration order.
            foreach (WhDl d in v.All.Values) {
                if (d.Ret) continue;
                if (d.Cid.Length > 0 && d.Nif.Length > 0 && !v.NifToCid.ContainsKey(d.Nif)) v.NifToCid[d.Nif] = d.Cid;
                if (d.No.Length > 0 && !noToUid.ContainsKey(d.No)) noToUid[d.No] = d.Uid; // el primero gana
            }
            foreach (WhDl d in v.All.Values) { // renumerados: el número anterior apunta al nuevo
                // Runs after every current number is indexed, so an old number never overrides a
                // note that still uses it.
                if (!d.Ret && d.RenumFrom.Length > 0 && !noToUid.ContainsKey(d.RenumFrom)) noToUid[d.RenumFrom] = d.Uid;
            }
            // 2) cada devolución ligada se anota en su albarán.
            foreach (WhDl d in v.All.Values) {
                // Returns without an original number, or whose number matches no note, are left
                // unlinked and never reduce any debt.
                if (!d.Ret || d.OrigNo.Length == 0) continue;
                string ouid;
                if (!noToUid.TryGetValue(d.OrigNo, out ouid)) continue;
                List<WhDl> l0;
                if (!v.RetList.TryGetValue(ouid, out l0)) { l0 = new List<WhDl>(); v.RetList[ouid] = l0; }
                l0.Add(d);
                // Every linked return is listed in RetList, but only returns paid by delivery-note
                // method are summed into Ret and so reduce the pending amount.
                if (!WhIsAlbaranPm(d.Pm)) continue;
                double r;
                v.Ret.TryGetValue(ouid, out r);
                v.Ret[ouid] = Math.Round(r + d.Total, 2, MidpointRounding.AwayFromZero);
            }
            // 3) cobros no anulados y su asignación.
            for (int i = 0; i < _whCbList.Count; i++) {
                WhCb c = _whCbList[i];
                // Only the first cobro per uid and the first undo per referenced uid count; later
                // duplicates in the journal are ignored.
                if (c.Kind == "cobro") { if (!v.CbByUid.ContainsKey(c.Uid)) v.CbByUid[c.Uid] = c; }
                else if (c.Kind == "undo" && c.Ref.Length > 0 && !v.UndoOf.ContainsKey(c.Ref)) { v.UndoOf[c.Ref] = c; v.Undone.Add(c.Ref); }
            }
            foreach (WhCb c in v.CbByUid.Values) {
                // An undone cobro contributes nothing to Paid, even though it stays in CbByUid for
                // display.
                if (v.Undone.Contains(c.Uid)) continue;
                for (int k = 0; k < c.Alloc.Count; k++) {
                    double p;
                    v.Paid.TryGetValue(c.Alloc[k].Uid, out p);
                    v.Paid[c.Alloc[k].Uid] = Math.Round(p + c.Alloc[k].Amt, 2, MidpointRounding.AwayFromZero);
                }
            }
            return v;
        }

        /// <summary>
        /// Pendiente real de un albarán: total − devuelto − cobrado (no anulado); cero si no es albarán.
        /// </summary>
        private static double WhRem(WhView v, WhDl d) {
            // Return records, null, and notes whose payment method is not a delivery-note method
            // owe nothing.
            if (d == null || d.Ret || !WhIsAlbaranPm(d.Pm)) return 0;
            double r, p;
            v.Ret.TryGetValue(d.Uid, out r);
            v.Paid.TryGetValue(d.Uid, out p);
            // Example: total 120.50 with 20.00 returned and 50.25 collected leaves 50.25.
            double rem = Math.Round(d.Total - r - p, 2, MidpointRounding.AwayFromZero);
            // Residues of 0.004 or less, and overpayments, count as nothing owed.
            return rem > 0.004 ? rem : 0;
        }

        private static int WhDays(string today, string day) {
            DateTime t, dt;
            if (!DateTime.TryParseExact(today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out t)
                || !DateTime.TryParseExact(day ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out dt)) return 0;
            // Whole days from the day to today. It is 0 when either string is not yyyy-MM-dd or
            // when the day lies in the future.
            int days = (int)Math.Round((t - dt).TotalDays);
            return days < 0 ? 0 : days;
        }

        private static string WhM(double n) {
            // Two decimals with a dot whatever the machine culture, so 3.1 becomes "3.10".
            return Math.Round(n, 2, MidpointRounding.AwayFromZero).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string WhQ(string s) { return ShopTicketSync.JsonQuote(s ?? ""); }

        private string WhDebtListJson() {
            // Only building the view holds _whDebtLock; aggregation and JSON run on the private
            // view without it.
            WhView v; lock (_whDebtLock) v = WhViewLocked(false);
            Dictionary<string, WhCustAgg> agg = new Dictionary<string, WhCustAgg>(StringComparer.Ordinal);
            double total = 0, a30 = 0, a60 = 0, a90 = 0, a90p = 0;
            int n = 0;
            foreach (WhDl d in v.All.Values) {
                double rem = WhRem(v, d);
                if (rem <= 0) continue;
                // Notes with nothing pending are skipped above, so a customer appears here only
                // with a positive debt.
                string key = WhCustKey(v, d.Cid, d.Nif, d.Name);
                WhCustAgg a;
                if (!agg.TryGetValue(key, out a)) { a = new WhCustAgg(); a.Key = key; agg[key] = a; }
                a.N++;
                a.Debt = Math.Round(a.Debt + rem, 2, MidpointRounding.AwayFromZero);
                // Dates compare as yyyy-MM-dd strings, so ordinal order is date order.
                if (a.Oldest.Length == 0 || string.CompareOrdinal(d.Day, a.Oldest) < 0) a.Oldest = d.Day;
                // identidad mostrada = la del albarán más RECIENTE con nombre (o con nif si ése no lo tiene).
                if (d.Name.Length > 0 && string.CompareOrdinal(d.At, a.NameAt) >= 0) { a.NameAt = d.At; a.Name = d.Name; if (d.Nif.Length > 0) a.Nif = d.Nif; }
                else if (d.Nif.Length > 0 && a.Nif.Length == 0) a.Nif = d.Nif;
                // The id shown is the one from whichever note with an id is enumerated last.
                if (d.Cid.Length > 0) a.Cid = d.Cid;
                total = Math.Round(total + rem, 2, MidpointRounding.AwayFromZero);
                n++;
                int days = WhDays(v.Today, d.Day);
                // Aging buckets are up to 30 days, 31–60, 61–90 and over 90. They are added
                // unrounded and rounded only when written out.
                if (days <= 30) a30 += rem; else if (days <= 60) a60 += rem; else if (days <= 90) a90 += rem; else a90p += rem;
            }
            foreach (WhCb c in v.CbByUid.Values) { // fecha del último cobro no anulado
                if (v.Undone.Contains(c.Uid)) continue;
                WhCustAgg a;
                // Only customers already holding debt get a last-collection date; collections from
                // customers with no debt are ignored.
                if (agg.TryGetValue(WhCustKey(v, c.Cid, c.Nif, c.Name), out a) && string.CompareOrdinal(c.Date, a.Last) > 0) a.Last = c.Date;
            }
            List<WhCustAgg> custs = new List<WhCustAgg>(agg.Values);
            // Largest debt first. Equal debts are ordered by key, so the output order is
            // repeatable.
            custs.Sort(delegate(WhCustAgg x, WhCustAgg y) { int c = y.Debt.CompareTo(x.Debt); return c != 0 ? c : string.CompareOrdinal(x.Key, y.Key); });
            StringBuilder sb = new StringBuilder(256 + custs.Count * 160);
            // Response shape: totals, note and customer counts, the four aging sums in bucket
            // order, then one object per customer.
            sb.Append("{\"ok\":true,\"today\":").Append(WhQ(v.Today))
              .Append(",\"total\":").Append(WhM(total)).Append(",\"n\":").Append(n).Append(",\"nCust\":").Append(custs.Count)
              .Append(",\"age\":[").Append(WhM(a30)).Append(',').Append(WhM(a60)).Append(',').Append(WhM(a90)).Append(',').Append(WhM(a90p)).Append("],\"custs\":[");
            for (int i = 0; i < custs.Count; i++) {
                WhCustAgg a = custs[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"key\":").Append(WhQ(a.Key)).Append(",\"cid\":").Append(WhQ(a.Cid)).Append(",\"nif\":").Append(WhQ(a.Nif))
                  .Append(",\"name\":").Append(WhQ(a.Name)).Append(",\"n\":").Append(a.N).Append(",\"debt\":").Append(WhM(a.Debt))
                  .Append(",\"oldest\":").Append(WhQ(a.Oldest)).Append(",\"days\":").Append(WhDays(v.Today, a.Oldest)).Append(",\"last\":").Append(WhQ(a.Last)).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static string WhCbJson(WhView v, WhCb c) {
            // Serializes one journal entry. ref_uid and reason are written only for undo entries.
            StringBuilder sb = new StringBuilder(256);
            sb.Append("{\"uid\":").Append(WhQ(c.Uid)).Append(",\"no\":").Append(WhQ(c.No)).Append(",\"kind\":").Append(WhQ(c.Kind))
              .Append(",\"at\":").Append(WhQ(c.At)).Append(",\"date\":").Append(WhQ(c.Date)).Append(",\"method\":").Append(WhQ(c.Method))
              .Append(",\"amt\":").Append(WhM(c.Amt)).Append(",\"note\":").Append(WhQ(c.Note)).Append(",\"cashier\":").Append(WhQ(c.Cashier))
              .Append(",\"device\":").Append(WhQ(c.Device)).Append(",\"cust\":{\"id\":").Append(WhQ(c.Cid)).Append(",\"nif\":").Append(WhQ(c.Nif)).Append(",\"name\":").Append(WhQ(c.Name)).Append('}');
            if (c.Kind == "undo") sb.Append(",\"ref_uid\":").Append(WhQ(c.Ref)).Append(",\"reason\":").Append(WhQ(c.Reason));
            sb.Append(",\"alloc\":[");
            for (int k = 0; k < c.Alloc.Count; k++) {
                if (k > 0) sb.Append(',');
                sb.Append("{\"al_uid\":").Append(WhQ(c.Alloc[k].Uid)).Append(",\"al_no\":").Append(WhQ(c.Alloc[k].No)).Append(",\"amt\":").Append(WhM(c.Alloc[k].Amt)).Append('}');
            }
            sb.Append(']');
            WhCb u;
            // A cobro cancelled by an undo is flagged with the undo's time, date, reason and
            // cashier. With a null view no undo data is added.
            if (v != null && c.Kind == "cobro" && v.UndoOf.TryGetValue(c.Uid, out u))
                sb.Append(",\"undone\":true,\"undoAt\":").Append(WhQ(u.At)).Append(",\"undoDate\":").Append(WhQ(u.Date))
                  .Append(",\"undoReason\":").Append(WhQ(u.Reason)).Append(",\"undoBy\":").Append(WhQ(u.Cashier));
            sb.Append('}');
            return sb.ToString();
        }

        private static string WhDlJson(WhView v, WhDl d, bool withRem) {
            // With withRem, delivery notes also carry returned, collected and pending amounts and
            // their age in days. Without it, a return carries only the number of the note it
            // refers to.
            StringBuilder sb = new StringBuilder(200);
            sb.Append("{\"uid\":").Append(WhQ(d.Uid)).Append(",\"no\":").Append(WhQ(d.No)).Append(",\"at\":").Append(WhQ(d.At))
              .Append(",\"total\":").Append(WhM(d.Total)).Append(",\"pm\":").Append(WhQ(d.Pm)).Append(",\"kind\":").Append(WhQ(d.Kind));
            if (withRem) {
                double r, p;
                v.Ret.TryGetValue(d.Uid, out r);
                v.Paid.TryGetValue(d.Uid, out p);
                sb.Append(",\"ret\":").Append(WhM(r)).Append(",\"paid\":").Append(WhM(p)).Append(",\"rem\":").Append(WhM(WhRem(v, d))).Append(",\"days\":").Append(WhDays(v.Today, d.Day));
                List<WhDl> lst;
                if (v.RetList.TryGetValue(d.Uid, out lst) && lst.Count > 0) {
                    double other = 0;
                    // Linked returns paid by other methods are reported apart as retOther, since
                    // they are not subtracted from rem.
                    for (int i = 0; i < lst.Count; i++) if (!WhIsAlbaranPm(lst[i].Pm)) other += lst[i].Total;
                    if (other > 0.004) sb.Append(",\"retOther\":").Append(WhM(other));
                }
            } else if (d.Ret) sb.Append(",\"of\":").Append(WhQ(d.OrigNo));
            sb.Append('}');
            return sb.ToString();
        }

        private string WhDebtCustJson(string key) {
            key = (key ?? "").Trim();
            // Keys shorter than two characters are rejected before any view is built.
            if (key.Length < 2) return "{\"ok\":false,\"error\":\"key\"}";
            WhView v; lock (_whDebtLock) v = WhViewLocked(false);
            List<WhDl> als = new List<WhDl>(), rets = new List<WhDl>();
            string name = "", nif = "", cid = "", last = "";
            double debt = 0;
            foreach (WhDl d in v.All.Values) {
                // Membership is recomputed with WhCustKey against this view, so the key must match
                // the one WhDebtListJson produced from the same data.
                if (WhCustKey(v, d.Cid, d.Nif, d.Name) != key) continue;
                // Every note of the customer is listed, including settled ones; the debt sums only
                // what WhRem still reports.
                if (d.Ret) rets.Add(d); else { als.Add(d); debt = Math.Round(debt + WhRem(v, d), 2, MidpointRounding.AwayFromZero); }
                if (d.Name.Length > 0 && string.CompareOrdinal(d.At, last) >= 0) { last = d.At; name = d.Name; if (d.Nif.Length > 0) nif = d.Nif; }
                else if (d.Nif.Length > 0 && nif.Length == 0) nif = d.Nif;
                if (d.Cid.Length > 0) cid = d.Cid;
            }
            // Newest first by timestamp, then by number descending for equal timestamps.
            Comparison<WhDl> byAtDesc = delegate(WhDl x, WhDl y) { int c = string.CompareOrdinal(y.At, x.At); return c != 0 ? c : string.CompareOrdinal(y.No, x.No); };
            als.Sort(byAtDesc); rets.Sort(byAtDesc);
            List<WhCb> cbs = new List<WhCb>();
            // Only cobro entries are listed; undos show up as flags on the cobros they cancel.
            foreach (WhCb c in v.CbByUid.Values) if (WhCustKey(v, c.Cid, c.Nif, c.Name) == key) cbs.Add(c);
            cbs.Sort(delegate(WhCb x, WhCb y) { return string.CompareOrdinal(y.At, x.At); });
            StringBuilder sb = new StringBuilder(1024);
            sb.Append("{\"ok\":true,\"today\":").Append(WhQ(v.Today)).Append(",\"key\":").Append(WhQ(key))
              .Append(",\"cid\":").Append(WhQ(cid)).Append(",\"nif\":").Append(WhQ(nif)).Append(",\"name\":").Append(WhQ(name))
              .Append(",\"debt\":").Append(WhM(debt)).Append(",\"als\":[");
            // Each of the three arrays is cut at 3000 entries.
            for (int i = 0; i < als.Count && i < 3000; i++) { if (i > 0) sb.Append(','); sb.Append(WhDlJson(v, als[i], true)); }
            sb.Append("],\"rets\":[");
            for (int i = 0; i < rets.Count && i < 3000; i++) { if (i > 0) sb.Append(','); sb.Append(WhDlJson(v, rets[i], false)); }
            sb.Append("],\"cobros\":[");
            for (int i = 0; i < cbs.Count && i < 3000; i++) { if (i > 0) sb.Append(','); sb.Append(WhCbJson(v, cbs[i])); }
            sb.Append("]}");
            return sb.ToString();
        }

        private string WhDebtRemJson(string uids) {
            // Expects a comma-separated uid list. Only the first 300 pieces are looked at, blanks
            // included.
            string[] arr = (uids ?? "").Split(',');
            WhView v; lock (_whDebtLock) v = WhViewLocked(false);
            StringBuilder rem = new StringBuilder("{\"ok\":true,\"rem\":{"), paid = new StringBuilder();
            int n = 0;
            for (int k = 0; k < arr.Length && k < 300; k++) {
                string u = arr[k].Trim();
                if (u.Length == 0) continue;
                WhDl d;
                if (!v.All.TryGetValue(u, out d)) continue; // uid desconocido: se omite
                // The rem and paid objects are built side by side with the same keys and order.
                // For "a,,b" with only a known, both hold just "a".
                if (n++ > 0) { rem.Append(','); paid.Append(','); }
                rem.Append(WhQ(u)).Append(':').Append(WhM(WhRem(v, d)));
                double p;
                v.Paid.TryGetValue(u, out p);
                paid.Append(WhQ(u)).Append(':').Append(WhM(p));
            }
            // Splices the paid object behind rem so the reply has both maps.
            rem.Append("},\"paid\":{").Append(paid.ToString()).Append("}}");
            return rem.ToString();
        }

        private static string WhCbDay(WhCb c) {
            // Prefers the first ten characters of the local timestamp and falls back to the stored
            // date when At is shorter.
            if (c != null && c.At != null && c.At.Length >= 10) return c.At.Substring(0, 10);
            if (c == null) return "";
            return c.Date ?? "";
        }

        /// <summary>
        /// Cobros del rango: efectivo, tarjeta y resto, con recuento. Cada apunte cuenta en el día de su
        /// fecha local (at); una anulación entra en negativo con el método e importe del cobro anulado.
        /// </summary>
        private void WhCobroDaySum(string from, string to, out double cash, out double card, out double bizum, out int nCobro, out int nUndo, List<WhCb> items) {
            cash = 0; card = 0; bizum = 0; nCobro = 0; nUndo = 0;
            List<WhCb> list;
            // The lock is held only to refresh the journal and take the list reference, which
            // WhCbEnsureLocked replaces rather than fills.
            lock (_whDebtLock) { WhCbEnsureLocked(); list = _whCbList; }
            Dictionary<string, WhCb> cobros = new Dictionary<string, WhCb>(StringComparer.Ordinal);
            for (int i = 0; i < list.Count; i++) {
                // Index of the first cobro per uid, so undos can take the method and amount of the
                // entry they cancel.
                if (list[i].Kind == "cobro" && !cobros.ContainsKey(list[i].Uid)) cobros[list[i].Uid] = list[i];
            }
            HashSet<string> undoneRefs = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < list.Count; i++) {
                WhCb c = list[i];
                // The first entry seen for a uid is counted and later repeats of it are skipped.
                if (!seen.Add(c.Uid)) continue;
                string day = WhCbDay(c);
                // A bound is applied only when it is exactly ten characters; an empty bound leaves
                // that side of the range open.
                if (from.Length == 10 && string.CompareOrdinal(day, from) < 0) continue;
                if (to.Length == 10 && string.CompareOrdinal(day, to) > 0) continue;
                int sign = 1;
                string method = c.Method;
                double amt = c.Amt;
                if (c.Kind == "undo") {
                    // Only the first undo of a given cobro counts. An undo is dated by its own
                    // day, not by the cancelled cobro's.
                    if (!undoneRefs.Add(c.Ref)) continue;
                    WhCb orig;
                    // When the cancelled cobro is not in the journal, the undo's own method and
                    // amount are used.
                    if (cobros.TryGetValue(c.Ref, out orig)) { method = orig.Method; amt = orig.Amt; }
                    sign = -1;
                    nUndo++;
                } else nCobro++;
                // "Efectivo" goes to cash and "Tarjeta" to card, ignoring case. Every other method
                // lands in the bizum total.
                if (string.Equals(method, "Efectivo", StringComparison.OrdinalIgnoreCase)) cash += sign * amt;
                else if (string.Equals(method, "Tarjeta", StringComparison.OrdinalIgnoreCase)) card += sign * amt;
                else bizum += sign * amt;
                // Callers that pass a list receive every counted entry, undos included.
                if (items != null) items.Add(c);
            }
        }

        private void WhCobroSumInto(ShopTicketSync.DayCashSum sum, string from, string to) {
            // Does nothing when there is no sum or WhCobroSig() returns an empty string.
            if (sum == null || WhCobroSig().Length == 0) return;
            double cash, card, bizum;
            int nCobro, nUndo;
            WhCobroDaySum(from ?? "", to ?? "", out cash, out card, out bizum, out nCobro, out nUndo, null);
            sum.CobroAdd(cash, card, bizum, nCobro, nUndo);
            // Null bounds are passed on as empty strings, meaning an open range, to both helpers.
            WhCobroSlvInto(sum, from ?? "", to ?? "");
        }

        private ShopTicketSync.DayCashSum WhCobroPlus(ShopTicketSync.DayCashSum src, string day) {
            // Totals a single day by using it as both bounds.
            if (src == null || WhCobroSig().Length == 0) return src;
            double cash, card, bizum;
            int nCobro, nUndo;
            WhCobroDaySum(day ?? "", day ?? "", out cash, out card, out bizum, out nCobro, out nUndo, null);
            // A day with no counted entries returns the same src object.
            if (nCobro <= 0 && nUndo <= 0) return src;
            // Totals are added to the object returned by src.CloneSum() instead of to src itself.
            ShopTicketSync.DayCashSum res = src.CloneSum();
            res.CobroAdd(cash, card, bizum, nCobro, nUndo);
            return res;
        }
    }
}
