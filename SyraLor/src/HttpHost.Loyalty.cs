/*
 * Maintains per-customer loyalty totals (net spend, visit count, last day and a sales list) and
 * the credentials for the loyalty web service. Credentials come from OfferWebKey, unless a test
 * base is set; then the till registers once and keeps the returned shop and key in fields. A
 * 30-second poll compares a size-and-write-time stamp of the invoices and customers files with the
 * stamp saved by the last complete rebuild, and on a change schedules the one-shot rebuild timer.
 * The rebuild joins customers, invoices and sales, stores the aggregates in _lsStats and writes
 * changed totals into _loyCust under _loyLock. Nothing is scheduled or rebuilt on a slave data
 * directory or slave hub.
 */
namespace SyraLor {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Threading;

    public sealed partial class HttpHost {
        // credenciales del servicio web de fidelización: con base de pruebas se registra el puesto una vez y se guardan
        bool LoyWebKey(out string shop, out string key) {
            // An empty test base means production credentials from OfferWebKey; nothing below
            // runs.
            string testBase = LoyTestBase();
            if (testBase.Length == 0) return OfferWebKey(out shop, out key);
            shop = _loyTestShop;
            key = _loyTestKey;
            // Cached test credentials are reused only when both lengths are right (8 and 64);
            // otherwise the till registers again.
            if (shop.Length == 8 && key.Length == 64) return true;
            string lic, machine;
            OfferWebLicence(out lic, out machine);
            // Registration needs a licence and an 8-character machine id; without them no request
            // is sent.
            if (lic.Length == 0 || machine.Length != 8) return false;
            int status;
            // Licence and machine go as a JSON body; only status 200 counts as success.
            string resp = OfferWebHttp(testBase + "/o/api/register", "{\"lic\":" + OfferJsonStr(lic) + ",\"machine\":" + OfferJsonStr(machine) + "}", null, out status);
            if (status != 200) return false;
            shop = PrinterBridge.JsonStr(resp, "shop") ?? "";
            key = PrinterBridge.JsonStr(resp, "key") ?? "";
            // The response is checked with the same length rule before caching, so a malformed
            // reply is never stored; the out values may still hold it when false is returned.
            if (shop.Length != 8 || key.Length != 64) return false;
            _loyTestShop = shop;
            _loyTestKey = key;
            return true;
        }
        void LoyaltyBoot() {
            // Web replication, customer sync, loyalty stats and member web start independently
            // here; stats start after the one-minute web schedule is only queued, not run.
            LoyWebSchedule(60000);     // primera réplica web de la fidelización ~1min despues del arranque
            CiBoot();
            LoyStatsBoot();
            MemberWebBoot();
        }

        /// <summary>
        /// Any one of four signals marks an invoice as rectifying, and the rebuild then leaves it
        /// out of all totals.
        /// </summary>
        static bool LsInvIsRect(string inv, string num) {
            // Serie FR = rectificativa
            if (string.Equals(ShopTicketSync.JsonStr(inv, "series").Trim(), "FR", StringComparison.OrdinalIgnoreCase)) return true;
            // campo explicito cuando venga
            if (string.Equals(ShopTicketSync.JsonStr(inv, "invoice_type").Trim(), "RECTIFICATIVE", StringComparison.OrdinalIgnoreCase)) return true;
            // Any non-empty fr_kind is enough, whatever its value.
            if (ShopTicketSync.JsonStr(inv, "fr_kind").Trim().Length > 0) return true;
            // prefijo del número FR-
            return (num ?? "").StartsWith("FR-", StringComparison.OrdinalIgnoreCase);
        }
        void LoyStatsBoot() {
            // Slave data directories neither schedule rebuilds nor poll.
            if (YunImg.IsSlaveDir(_dataDir)) return;
            LoyStatsSchedule(AmMergeAt);
            try {
                lock (_lsGate) {
                    // The poll timer is created only once, under _lsGate, so repeated boots do not
                    // stack watchers.
                    if (_lsPoll == null) _lsPoll = new Timer(LoyStatsPollTick, null, 30000, 30000); // vigía de cambios cada 30s
                }
            } catch { }
        }
        /// <summary>
        /// The rebuild timer is one-shot (period -1); a later call moves the pending due time
        /// instead of adding a run, so bursts of calls collapse into one rebuild.
        /// </summary>
        void LoyStatsSchedule(int dueMs) {
            try {
                if (YunImg.IsSlaveDir(_dataDir)) return;
                lock (_lsGate) {
                    if (_lsTimer == null) _lsTimer = new Timer(LoyStatsTick, null, dueMs, -1);
                    else _lsTimer.Change(dueMs, -1);
                }
            } catch { }
        }
        // firma barata de un archivo: tamaño + última escritura
        static string LsStampOf(string path) {
            try {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) return "-";
                return fi.Length.ToString(CultureInfo.InvariantCulture) + ":" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            } catch { return "?"; }
        }
        string LsFilesStamp() {
            // Invoices and customers only; a change in the sales file alone does not wake the
            // poll.
            return LsStampOf(InvoicesFile()) + "|" + LsStampOf(CustomersFile());
        }
        void LoyStatsPollTick(object state) { // si cambió el archivo de facturas o de clientes, recalcula
            try {
                if (HubKind() == "slave") return;
                string nw = LsFilesStamp();
                bool changed;
                // _lsFileStamp is set only at the end of a complete rebuild, so after an aborted
                // rebuild every poll keeps scheduling another one.
                lock (_lsGate) changed = nw != _lsFileStamp; // _lsFileStamp lo escribe LoyStatsRebuild
                if (changed) LoyStatsSchedule(2000);
            } catch { }
        }
        void LoyStatsTick(object state) {
            // The flag swap lets only one rebuild run; a tick that finds it busy retries 2 s later
            // instead of waiting.
            if (Interlocked.Exchange(ref _lsBusy, 1) == 1) { LoyStatsSchedule(2000); return; } // ocupado: reintenta
            try {
                try {
                    // Errors are logged by exception type only and the stamp stays old, so the
                    // poll retries.
                    if (HubKind() != "slave") LoyStatsRebuild();
                } catch (Exception ex) { try { BootLog.Mark("loy-stats error " + ex.GetType().Name); } catch { } }
            } finally {
                // Cleared in finally so a failed rebuild never leaves the gate closed.
                Interlocked.Exchange(ref _lsBusy, 0);
            }
        }
        // NIF normalizado: sin espacios, puntos, guiones ni tabuladores, en mayúsculas
        static string LsNif(string v) {
            if (string.IsNullOrEmpty(v)) return "";
            StringBuilder sb = new StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++) {
                char c = v[i];
                if (c == ' ' || c == '.' || c == '-' || c == '\t') continue;
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
        // devuelve el objeto { ... } de la clave, con llaves balanceadas y respetando cadenas
        static string LsSubObject(string json, string key) {
            if (string.IsNullOrEmpty(json)) return "";
            // The first occurrence of the quoted key anywhere in the text is used, not necessarily
            // a top-level one.
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return "";
            int colon = json.IndexOf(':', k);
            if (colon < 0) return "";
            int o = colon + 1;
            while (o < json.Length && (json[o] == ' ' || json[o] == '\t' || json[o] == '\r' || json[o] == '\n')) o++;
            if (o >= json.Length || json[o] != '{') return "";
            // Braces inside string values, escaped quotes included, are not counted; e.g.
            // {"customer":{"name":"a}b"}} gives {"name":"a}b"}. An unbalanced object yields "".
            int depth = 0; bool inS = false; bool esc = false;
            for (int i = o; i < json.Length; i++) {
                char c = json[i];
                if (inS) {
                    if (esc) { esc = false; continue; }
                    if (c == '\\') { esc = true; continue; }
                    if (c == '"') inS = false;
                    continue;
                }
                if (c == '"') { inS = true; continue; }
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) return json.Substring(o, i - o + 1); }
            }
            return "";
        }
        // [ "uid","uid",... ] → cadenas no vacías
        static List<string> LsStrArray(string json, string key) {
            List<string> outv = new List<string>();
            if (string.IsNullOrEmpty(json)) return outv;
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return outv;
            // The colon is searched only after the quoted key.
            int colon = json.IndexOf(':', k + key.Length + 2);
            if (colon < 0) return outv;
            int st = colon + 1; while (st < json.Length && char.IsWhiteSpace(json[st])) st++;
            if (st >= json.Length || json[st] != '[') return outv;
            // The array is taken to end at the first ']' after '['.
            int close = json.IndexOf(']', st);
            if (close < 0) return outv;
            string inner = json.Substring(st + 1, close - st - 1);
            int i = 0;
            while (i < inner.Length) {
                // Strings are taken between successive quote pairs and trimmed; ["a", " ", "b"]
                // gives a and b.
                int q0 = inner.IndexOf('"', i); if (q0 < 0) break;
                int q1 = inner.IndexOf('"', q0 + 1); if (q1 < 0) break;
                string s = inner.Substring(q0 + 1, q1 - q0 - 1).Trim();
                if (s.Length > 0) outv.Add(s);
                i = q1 + 1;
            }
            return outv;
        }
        /// <summary>
        /// An invoice counts as covered when any of its warehouse uids was seen among sale uids or
        /// any of its compacted delivery-note keys among sale ticket keys; empty keys are ignored.
        /// </summary>
        static bool LsWhInvCovered(LsInv v, HashSet<string> uids, HashSet<string> seenKeys) {
            if (v == null) return false;
            if (v.WhUids != null) {
                for (int i = 0; i < v.WhUids.Count; i++) if (uids.Contains(v.WhUids[i])) return true;
            }
            if (v.WhKeys != null) {
                for (int i = 0; i < v.WhKeys.Count; i++) if (v.WhKeys[i].Length > 0 && seenKeys.Contains(v.WhKeys[i])) return true;
            }
            return false;
        }
        static string LsDayOf(string time) {
            string d = LoyDay(time);
            return d;
        }
        // reconstruye los acumulados por cliente desde clientes, facturas y ventas
        internal void LoyStatsRebuild() {
            // The stamp is read before the files, so a write during the rebuild leaves the saved
            // stamp behind and the poll rebuilds again.
            string stamp = LsFilesStamp();
            HashSet<int> clientesVivos = new HashSet<int>();
            Dictionary<string, int> porNif = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> porNombre = new Dictionary<string, int>(StringComparer.Ordinal);
            byte[] cb = ReadBytesOrNull(CustomersFile());
            // Without a customers file nothing is updated, not even the stamp.
            if (cb == null) return;
            HashSet<string> borrados = new HashSet<string>(StringComparer.Ordinal);
            // Deleted ids from the file's deletion list are skipped alongside customers flagged
            // deleted; parse errors there are ignored.
            try { ReadDeletedCustomerIds(Encoding.UTF8.GetString(cb), borrados); } catch { }
            List<string> objs = ShopTicketSync.ObjectsInArray(cb, "customers");
            for (int i = 0; i < objs.Count; i++) {
                if (CustomerDeleted(objs[i])) continue;
                int id = LoyInt(objs[i], "id", 0);
                if (id <= 0 || borrados.Contains(id.ToString(CultureInfo.InvariantCulture))) continue;
                clientesVivos.Add(id);
                string nif = LsNif(ShopTicketSync.JsonStr(objs[i], "nif"));
                // If two customers share a NIF, the first in the file gets it.
                if (nif.Length > 0 && !porNif.ContainsKey(nif)) porNif[nif] = id;
                string nm = (ShopTicketSync.JsonStr(objs[i], "name") ?? "").Trim().ToLowerInvariant();
                // The name index covers only customers without a NIF. Two different ids with the
                // same lowered name store -1, e.g. "Ana" ids 4 and 9 give -1, which later becomes
                // customer 0, so the invoice stays unassigned.
                if (nm.Length > 0 && nif.Length == 0) {
                    int prevNom;
                    if (porNombre.TryGetValue(nm, out prevNom)) { if (prevNom != id) porNombre[nm] = -1; } // homónimo: ambiguo
                    else porNombre[nm] = id;
                }
            }
            List<string> facturas = new List<string>();
            byte[] fb = ReadBytesOrNull(InvoicesFile());
            // The invoices file is optional; file invoices come before live ones.
            if (fb != null) { try { facturas.AddRange(ShopTicketSync.ObjectsInArray(fb, "invoices")); } catch { } }
            bool lk = false;
            List<string> ls;
            try {
                // Live lists are copied under _liveLock; the ref flag makes the finally release
                // only a lock that was taken.
                System.Threading.Monitor.Enter(_liveLock, ref lk);
                facturas.AddRange(_liveInvoices);
                ls = new List<string>(_liveSales);
            } finally { if (lk) System.Threading.Monitor.Exit(_liveLock); }
            HashSet<string> vistasNum = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> replRect = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Replaced numbers are gathered in a separate pass so a replacement listed after the
            // original still excludes it.
            for (int i = 0; i < facturas.Count; i++) {
                string rr = ShopTicketSync.JsonStr(facturas[i], "replaces_invoice").Trim();
                if (rr.Length > 0) replRect.Add(rr); // número sustituido por otra factura
            }
            Dictionary<string, LsInv> invByTicket = new Dictionary<string, LsInv>(StringComparer.Ordinal);
            Dictionary<string, List<LsInv>> invBySaleId = new Dictionary<string, List<LsInv>>(StringComparer.Ordinal);
            List<LsInv> tdinvs = new List<LsInv>(); // todas las aceptadas
            for (int i = 0; i < facturas.Count; i++) {
                string o = facturas[i];
                string num = ShopTicketSync.JsonStr(o, "invoice_number");
                if (num.Length == 0) continue;
                // Numbers compare case-insensitively; since file invoices come first, the file
                // copy wins over its live duplicate.
                if (!vistasNum.Add(num)) continue; // duplicada (archivo + LIVE)
                if (LsInvIsRect(o, num) || replRect.Contains(num)) continue; // rectificativas y sustituidas no cuentan
                string cj = LsSubObject(o, "customer");
                int cid = 0;
                string nif = LsNif(ShopTicketSync.JsonStr(cj, "nif"));
                // A NIF that matches no customer leaves the invoice unassigned; the name is not
                // tried then.
                if (nif.Length > 0) porNif.TryGetValue(nif, out cid);
                else {
                    string nm = (ShopTicketSync.JsonStr(cj, "name") ?? "").Trim().ToLowerInvariant();
                    if (nm.Length > 0) porNombre.TryGetValue(nm, out cid);
                }
                LsInv v = new LsInv();
                v.Cid = cid > 0 ? cid : 0;
                v.Num = num;
                v.OKey = ShopTicketSync.CompactTicketKey(ShopTicketSync.JsonStr(o, "origin_ticket"));
                v.SaleId = ShopTicketSync.JsonBare(o, "sale_id").Trim();
                v.Total = LoyDbl(o, "total", 0);
                v.Time = ShopTicketSync.JsonStr(o, "created_at");
                v.WhUids = LsStrArray(o, "wh_al_uids"); v.WhKeys = LsStrArray(o, "wh_albaranes");
                for (int kw = 0; kw < v.WhKeys.Count; kw++) v.WhKeys[kw] = ShopTicketSync.CompactTicketKey(v.WhKeys[kw]);
                tdinvs.Add(v);
                // Invoices are matched to sales by origin ticket key, the first per key kept; only
                // invoices without one go to the sale-id index.
                if (v.OKey.Length > 0) {
                    if (!invByTicket.ContainsKey(v.OKey)) invByTicket[v.OKey] = v;
                } else if (v.SaleId.Length > 0 && v.SaleId != "0") {
                    List<LsInv> lv;
                    if (!invBySaleId.TryGetValue(v.SaleId, out lv)) { lv = new List<LsInv>(); invBySaleId[v.SaleId] = lv; }
                    lv.Add(v);
                }
            }
            HashSet<string> uids = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);
            List<LsSale> tickets = new List<LsSale>();
            List<LsSale> returns = new List<LsSale>();
            Action<string> take = delegate (string s) {
                if (string.IsNullOrEmpty(s)) return;
                string suid = ShopTicketSync.JsonStr(s, "uid").Trim();
                // Sales without a uid are never treated as duplicates.
                if (suid.Length > 0 && !uids.Add(suid)) return;       // mismo asiento de dos fuentes → una vez
                if (ShopTicketSync.JsonStr(s, "vale_issue").Length > 0) return; // la emisión de vale no es consumición
                bool rf = ShopTicketSync.JsonStr(s, "doc_type") == "return";
                string tno = ShopTicketSync.JsonStr(s, "ticket_number");
                // Without a ticket number the sale's invoice number builds the key shared with
                // invoice origin_ticket.
                if (tno.Length == 0) tno = ShopTicketSync.JsonStr(s, "invoice_number");
                string tkey = ShopTicketSync.CompactTicketKey(tno);   // misma llave que factura.origin_ticket
                if (tkey.Length > 0) seenKeys.Add(tkey);
                int cid = LoyInt(s, "customer_id", 0);
                LsInv inv = null;
                if (tkey.Length > 0) invByTicket.TryGetValue(tkey, out inv);
                string invTime = ShopTicketSync.JsonStr(s, "created_at");
                double saved = LoyDbl(s, "total", 0);
                // Sale-id fallback: the first unused candidate whose absolute total is within
                // 0.011 (e.g. -25.00 vs 25.005) and on the same day, when both days are known, is
                // claimed and marked Used so no other sale takes it.
                if (inv == null && invBySaleId.Count > 0) {
                    string sid = ShopTicketSync.JsonBare(s, "id").Trim();
                    if (sid.Length > 0) {
                        List<LsInv> cands;
                        if (invBySaleId.TryGetValue(sid, out cands)) {
                            for (int ci = 0; ci < cands.Count; ci++) {
                                LsInv cand = cands[ci];
                                if (cand.Used) continue;
                                if (Math.Abs(Math.Abs(cand.Total) - Math.Abs(saved)) > 0.011) continue;
                                // mismo día si ambos lo tienen
                                string candDay = LsDayOf(cand.Time), venDay = LsDayOf(invTime);
                                if (candDay.Length > 0 && venDay.Length > 0 && candDay != venDay) continue;
                                inv = cand; cand.Used = true; break;
                            }
                        }
                    }
                }
                // Returns are always kept, because their customer may come later from the origin
                // sale; plain sales need a customer or an invoice.
                if (!rf && cid <= 0 && inv == null) return;            // ni cliente ni factura → fuera
                LsSale ss = new LsSale();
                ss.Cid = cid; ss.TKey = tkey; ss.Tno = tno; ss.OKey = rf ? ShopTicketSync.CompactTicketKey(ShopTicketSync.JsonStr(s, "origin_ticket")) : ""; ss.Time = ShopTicketSync.JsonStr(s, "created_at"); ss.Refund = rf; ss.Inv = inv;
                if (rf) ss.Amt = -Math.Abs(saved);
                else ss.Amt = Math.Max(0, Math.Round(Math.Abs(saved) - Math.Max(0, LoyDbl(s, "voucher_used", 0)), 2)); // total menos vale usado
                if (rf) returns.Add(ss); else tickets.Add(ss);
            };
            // Live sales go first so the uid check keeps the live copy over the file copy.
            for (int i = 0; i < ls.Count; i++) { try { take(ls[i]); } catch { } } // LIVE primero
            string vsPath = SalesFile();
            if (File.Exists(vsPath)) {
                try {
                    // Shared read lets the till keep writing or replacing the sales file during
                    // the scan.
                    using (FileStream stream = new FileStream(vsPath, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                        System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, 65536)) {
                        // When the stream reader reports an incomplete read, the whole rebuild
                        // stops before touching stats or the stamp, and the previous results stay.
                        if (!RptStreamObjects(stream, delegate (long off, byte[] buf, int len) {
                            try { take(Encoding.UTF8.GetString(buf, 0, len)); } catch { }
                        })) return; // lectura incompleta: se reintenta en el próximo ciclo
                    }
                } catch { return; } // archivo no disponible: próximo ciclo
            }
            Dictionary<int, LsAgg> agg = new Dictionary<int, LsAgg>();
            Dictionary<string, int> porTicket = new Dictionary<string, int>(StringComparer.Ordinal); // ticket → cid, para las devoluciones
            Func<int, LsAgg> get = delegate (int id) {
                LsAgg g;
                if (!agg.TryGetValue(id, out g)) { g = new LsAgg(); agg[id] = g; }
                return g;
            };
            Action<int, string, string, double, bool, string> sumar = delegate (int owner, string tno, string time, double amt, bool rf, string invNum) {
                LsAgg g = get(owner);
                g.Spent += amt;                    // gasto neto (las devoluciones restan)
                // Returns lower spend but never count as visits or move the last day, which is the
                // ordinally greatest day string.
                if (!rf) { g.Visits++; string d = LsDayOf(time); if (d.Length > 0 && string.CompareOrdinal(d, g.Last) > 0) g.Last = d; } // visitas y último día sólo con ventas
                LsRow rr2 = new LsRow(); rr2.Tno = tno; rr2.Time = time; rr2.Amt = Math.Round(amt, 2); rr2.Refund = rf; rr2.Inv = invNum ?? "";
                g.Rows.Add(rr2);
            };
            // ventas
            for (int i = 0; i < tickets.Count; i++) {
                LsSale tk = tickets[i];
                // An invoice's customer overrides the customer_id on the sale.
                int cid = tk.Inv != null && tk.Inv.Cid > 0 ? tk.Inv.Cid : tk.Cid;
                if (tk.Inv != null) tk.Inv.Used = true;
                // The first sale for a ticket key sets the owner, even customer 0, for resolving
                // its returns.
                if (tk.TKey.Length > 0 && !porTicket.ContainsKey(tk.TKey)) porTicket[tk.TKey] = cid;
                if (cid > 0 && clientesVivos.Contains(cid)) sumar(cid, tk.Tno, tk.Time, tk.Amt, false, tk.Inv != null ? tk.Inv.Num : "");
            }
            // devoluciones: al cliente de la factura, del propio asiento o de la venta de origen
            for (int i = 0; i < returns.Count; i++) {
                LsSale rt = returns[i];
                int cid = 0;
                if (rt.Inv != null) { rt.Inv.Used = true; cid = rt.Inv.Cid; }
                if (cid <= 0) cid = rt.Cid;
                // porTicket holds only sales seen in this rebuild, because every sale is processed
                // before any return.
                if (cid <= 0 && rt.OKey.Length > 0) porTicket.TryGetValue(rt.OKey, out cid);
                if (cid > 0 && clientesVivos.Contains(cid)) sumar(cid, rt.Tno, rt.Time, rt.Amt, true, rt.Inv != null ? rt.Inv.Num : "");
            }
            // facturas sin venta localizable (salvo las cubiertas por albaranes)
            for (int _i = 0; _i < tdinvs.Count; _i++) {
                LsInv vv = tdinvs[_i];
                // Invoices never matched to a sale are counted on their own unless covered by
                // delivery notes; a negative total is booked as a return.
                if (!vv.Used && LsWhInvCovered(vv, uids, seenKeys)) vv.Used = true;
                if (!vv.Used && vv.Cid > 0 && clientesVivos.Contains(vv.Cid)) {
                    bool rfv = vv.Total < 0;
                    sumar(vv.Cid, vv.Num, vv.Time, Math.Round(vv.Total, 2), rfv, vv.Num);
                }
            }
            // gasto nunca negativo; filas más recientes primero, como máximo 500
            foreach (LsAgg g in agg.Values) { g.Spent = Math.Max(0, Math.Round(g.Spent, 2)); g.Rows.Sort(delegate (LsRow x, LsRow y) { return string.CompareOrdinal(y.Time ?? "", x.Time ?? ""); }); if (g.Rows.Count > 500) g.Rows.RemoveRange(500, g.Rows.Count - 500); }
            bool lpDirty = false;
            // Every live customer is written, with zero totals when they had no activity; missing
            // records are created and empty keys filled.
            lock (_loyLock) {
                LoyEnsureLoaded();
                foreach (int id in clientesVivos) {
                    LsAgg mg; agg.TryGetValue(id, out mg);
                    double s = mg != null ? mg.Spent : 0; int v = mg != null ? mg.Visits : 0; string lt = mg != null ? mg.Last : "";
                    LoyCust c;
                    if (!_loyCust.TryGetValue(id, out c)) { c = LoyCustGet(id, true); lpDirty = true; }
                    else if (c.CKey.Length == 0) { c.CKey = LoyNewKey(); lpDirty = true; }
                    // Unchanged values (spend within 0.004) are skipped, so an idle rebuild does
                    // not bump _loyRev or save.
                    if (Math.Abs(c.Spent - s) <= 0.004 && c.Visits == v && (c.Last ?? "") == lt) continue;
                    c.Spent = s; c.Visits = v; c.Last = lt; lpDirty = true;
                }
                // The whole dictionary is swapped by reference; readers take it without a lock.
                _lsStats = agg;
                if (lpDirty) { _loyRev++; LoySaveLocked(); }
            }
            lock (_lsGate) _lsFileStamp = stamp; // la vigía no recalcula los mismos archivos
            // Web notification happens outside _loyLock and only when something was saved.
            if (lpDirty) LoyWebTouch();
        }
        // ventas de un cliente desde la caché; null si aún no hay caché
        string LoyStatsSalesJson(int cid) {
            // The reference is read once so a concurrent swap cannot mix two rebuilds. An unknown
            // customer gives an empty list; pts and bonus are always 0.
            Dictionary<int, LsAgg> ss = _lsStats;
            if (ss == null) return null;
            LsAgg g; StringBuilder sb = new StringBuilder("{\"ok\":true,\"sales\":[");
            if (ss.TryGetValue(cid, out g)) {
                for (int i = 0; i < g.Rows.Count; i++) {
                    LsRow r = g.Rows[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"tno\":").Append(JsonQuote(r.Tno)).Append(",\"time\":").Append(JsonQuote(r.Time)).Append(",\"total\":").Append(LoyNum(r.Amt)).Append(",\"pts\":0,\"bonus\":0")
                        .Append(",\"inv\":").Append(JsonQuote(r.Inv)).Append(",\"refund\":").Append(r.Refund ? "true" : "false").Append('}');
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }
        // contraseña de cualquier dueño; sin dueños marcados vale el primer usuario
        bool LoyAnyOwnerPassOk(string pass, out string owner) {
            owner = "";
            if (string.IsNullOrEmpty(pass)) return false;
            List<string> users;
            string up;
            try {
                up = UsersFile();
                if (!File.Exists(up)) return false;
                users = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(up), "users");
            } catch { return false; }
            bool any = false;
            // A first pass decides whether any user is flagged owner by bare true or 1; if none
            // is, only the first user may authorise.
            for (int i = 0; i < users.Count; i++) { string o0 = ShopTicketSync.JsonBare(users[i], "owner"); if (o0 == "true" || o0 == "1") { any = true; break; } }
            for (int i = 0; i < users.Count; i++) {
                string u = users[i];
                string o = ShopTicketSync.JsonBare(u, "owner");
                bool isOwner = (o == "true" || o == "1") || (!any && i == 0);
                if (!isOwner) continue;
                int pk = u.IndexOf("\"password\"", StringComparison.Ordinal); if (pk < 0) continue;
                // The stored password is read just after its key and checked with
                // Passwords.Verify; the first matching owner's trimmed username is returned.
                string enc = ReadJsonStringAfterKey(u, pk + "\"password\"".Length);
                if (Passwords.Verify(pass, enc)) { owner = (ShopTicketSync.JsonStr(u, "username") ?? "").Trim(); return true; }
            }
            return false;
        }
        // vale vivo del cliente: suyo, no anulado ni usado, con saldo
        static bool LsVoucherLive(string v, int cid) {
            if (LoyInt(v, "customer_id", 0) != cid) return false;
            string st = (ShopTicketSync.JsonStr(v, "status") ?? "").ToLowerInvariant();
            // Status is compared lowercased, so "VOID" is excluded too.
            if (st == "void" || st == "used" || st == "anulado") return false;
            // A balance of 0.009 or less counts as empty, so a leftover like 0.005 does not keep
            // the voucher live.
            return LoyDbl(v, "remaining", 0) > 0.009;
        }
    }
}
