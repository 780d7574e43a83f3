/*
 * Applies the shop's finished sales to an in-memory customer wallet map (_mw) and keeps the map's
 * related lists up to date: sales history, balances, receipts, referral codes, gifts, requests and
 * mails. Sales arrive as JSON strings in _mwQ, and MwTick hands them in batches to MwApplySales,
 * which parses the lines outside _mwLock and then applies each sale under it. Albarán collections
 * and undos take a separate concurrent queue with a single drainer that adjusts points as payments
 * arrive. Referral and birthday gifts are queued in _mw and later issued as vouchers in the live
 * registry, which is then broadcast to peers. Every writer calls MwEnsureLoaded and writes nothing
 * unless _mwLoaded is set, and it calls MwBump before MwSave after any change.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.ServiceProcess;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.IO.Compression;

namespace SyraLor {
    public sealed partial class HttpHost {

        /// <summary>
        /// _mwBusy keeps two ticks from overlapping; a tick that finds it set does not wait but
        /// calls MwSchedule(800) and returns.
        /// </summary>
        private void MwTick(object state) {
            if (Interlocked.Exchange(ref _mwBusy, 1) == 1) { MwSchedule(800); return; }
            bool retry = false;
            try {
                List<string> batch;
                // Copying and clearing the queue under _mwQLock lets producers keep adding sales
                // while the batch is applied outside that lock.
                lock (_mwQLock) { batch = new List<string>(_mwQ); _mwQ.Clear(); }
                // MwApplySales returns false only when the wallet map could not be loaded, so that
                // is the only case that puts the batch back.
                if (batch.Count > 0 && !MwApplySales(batch)) {
                    // Inserting at index 0 puts the failed batch ahead of sales queued in the
                    // meantime, so their order is kept.
                    lock (_mwQLock) { _mwQ.InsertRange(0, batch); }
                    retry = true;
                }
            } catch (Exception ex) {
                // único rastro de un lote que no se pudo aplicar.
                try { BootLog.Mark("memweb error " + ex.GetType().Name); } catch { }
            } finally { Interlocked.Exchange(ref _mwBusy, 0); }
            // The check runs after _mwBusy is cleared; after a failed load the next run comes in
            // 3000, otherwise in 200, to pick up sales that arrived during the batch.
            bool pend;
            lock (_mwQLock) { pend = _mwQ.Count > 0; }
            if (pend) MwSchedule(retry ? 3000 : 200);
        }

        // Factor de tope por línea: Cap < 0 sin tope (1); sin margen restante 0;
        // si no, parcial.
        private static double MwCapFac(MwLine ln, double rate) {
            // Example: Cap 10, Disc 4, rate 8 gives rest 6 and factor 6/8 = 0.75, so only three
            // quarters of the line's subtotal counts. A negative Disc is treated as 0, and a
            // missing line or a non-positive rate counts the line in full.
            if (ln == null || ln.Cap < 0 || rate <= 0) return 1.0;
            double rest = ln.Cap - Math.Max(0, ln.Disc);
            if (rest <= 1e-5) return 0;
            return Math.Min(1.0, rest / rate);
        }

        // Procesa un lote por uid y lo escribe UNA sola vez.
        private bool MwApplySales(List<string> batch) {
            // lineSets[i] always belongs to batch[i], because every sale adds exactly one list,
            // even an empty one after a parse error. Product lookups run before _mwLock is taken.
            List<List<MwLine>> lineSets = new List<List<MwLine>>();
            // The per-line cap is used only in wholesale mode; if the license check throws, the
            // code assumes it is not wholesale.
            bool wh = false; try { wh = HostLicense.IsWholesale(_dataDir); } catch { wh = false; }
            for (int i = 0; i < batch.Count; i++) {
                List<MwLine> lines = new List<MwLine>();
                try {
                    List<string> items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(batch[i]), "items");
                    for (int k = 0; k < items.Count; k++) {
                        MwLine ln = new MwLine();
                        ln.Sub = LoyDbl(items[k], "subtotal", 0);
                        ln.Elig = true;
                        string brc = ShopTicketSync.JsonStr(items[k], "barcode");
                        string pid = ShopTicketSync.JsonBare(items[k], "product_id") ?? "";
                        // JsonBare can return the raw token with quotes, so they are trimmed, and
                        // a product id of "0" counts as no product.
                        pid = pid.Trim().Trim('"'); if (pid == "0") pid = "";
                        if (brc.Length > 0 || pid.Length > 0) {
                            ProdLite pr = null; try { pr = FindProdLite(brc, pid); } catch { pr = null; }
                            // Only a product that is found and flagged NoDiscount removes a line
                            // from earning; unknown products stay eligible.
                            if (pr != null && pr.NoDiscount) ln.Elig = false;
                            if (wh && pr != null && pr.Discount > 0) {
                                // The cap comes from the product's Discount, and the discount
                                // already applied on the line comes from the item's own "discount"
                                // field.
                                ln.Cap = pr.Discount; ln.Disc = LoyDbl(items[k], "discount", 0);
                            }
                        }
                        lines.Add(ln);
                    }
                } catch { }
                lineSets.Add(lines);
            }
            bool dirty = false;
            lock (_mwLock) {
                MwEnsureLoaded();
                // sin carga correcta NO se escribe NADA: guardar un mapa por defecto
                // pisaría un monedero real — el lote espera al siguiente ciclo.
                if (!_mwLoaded) return false;
                for (int i = 0; i < batch.Count; i++) {
                    // An exception in one sale is swallowed, so the rest of the batch still
                    // applies; that sale counts as handled and is not requeued.
                    try { if (MwApplyOne(batch[i], lineSets[i])) dirty = true; } catch { }
                }
                // However many sales changed the map, it is bumped and saved once per batch.
                if (dirty) { MwBump(); MwSave(); }
            }
            // LoyWebSchedule runs after _mwLock is released.
            if (dirty) LoyWebSchedule(SlvMirFirstMs);
            return true;
        }

        // Busca una venta propia del cliente por su número (para la devolución).
        private Dictionary<string, object> MwFindSaleByTno(string tno) {
            // It walks newest first, skips refund records and compares both sides through
            // CompactTicketKey. It returns the stored record itself, so the caller's changes to
            // "rfd" and "back" land in _mw.
            if (string.IsNullOrEmpty(tno)) return null;
            string key = ShopTicketSync.CompactTicketKey(tno);
            List<object> sales = MwL(_mw, "sales");
            for (int i = sales.Count - 1; i >= 0; i--) {
                Dictionary<string, object> s = sales[i] as Dictionary<string, object>;
                if (s == null || WsBool(s, "rf")) continue;
                if (ShopTicketSync.CompactTicketKey(WsStr(s, "tno")) == key) return s;
            }
            return null;
        }

        /// <summary>
        /// MwAddSaleRec trims the list to MwSaleCap entries, so this window covers every stored
        /// sale and a uid that has been trimmed away is no longer seen as a duplicate.
        /// </summary>
        private bool MwSaleSeen(string uid) {
            List<object> sales = MwL(_mw, "sales");
            // Idempotencia: mirar los últimos MwSaleCap registros.
            for (int i = sales.Count - 1; i >= 0 && i >= sales.Count - MwSaleCap; i--) {
                Dictionary<string, object> s = sales[i] as Dictionary<string, object>;
                if (s != null && WsStr(s, "uid") == uid) return true;
            }
            return false;
        }

        /// <summary>
        /// It returns true only when a record was added. Sales with no uid, sales already applied,
        /// voucher-issue sales and web-channel sales are skipped. The web check is a plain text
        /// search, so it only matches the exact form "channel":"web" with no spaces.
        /// </summary>
        private bool MwApplyOne(string sale, List<MwLine> lines) {
            string uid = ShopTicketSync.JsonStr(sale, "uid").Trim();
            if (uid.Length == 0) return false;
            if (MwSaleSeen(uid)) return false;
            if (ShopTicketSync.JsonStr(sale, "vale_issue").Length > 0) return false;
            if (sale.IndexOf("\"channel\":\"web\"", StringComparison.Ordinal) >= 0) return false;
            bool refund = ShopTicketSync.JsonStr(sale, "doc_type") == "return";
            int cid = LoyInt(sale, "customer_id", 0);
            string tno = ShopTicketSync.JsonStr(sale, "ticket_number");
            // The total is made positive here; the sign stored in "tot" comes only from the refund
            // flag.
            double gross = Math.Abs(LoyDbl(sale, "total", 0));
            Dictionary<string, object> rec = MwNew();
            rec["uid"] = uid; rec["tno"] = tno; rec["tot"] = MwR(refund ? -gross : gross);
            if (refund) {
                string origin = ShopTicketSync.JsonStr(sale, "origin_ticket");
                Dictionary<string, object> origin2 = MwFindSaleByTno(origin);
                // A refund without a customer takes the customer of the original sale, when that
                // sale is still in the history.
                if (cid <= 0 && origin2 != null) cid = (int)WsNum(origin2, "cid");
                if (cid <= 0) return false; // a la espera de conocer al cliente
                rec["cid"] = (double)cid; rec["rf"] = true;
                // Clawback proporcional al importe devuelto sobre el ticket original.
                double back = 0;
                if (origin2 != null && (int)WsNum(origin2, "cid") == cid && WsNum(origin2, "earn") > 0.004) {
                    double baseTot = Math.Abs(WsNum(origin2, "tot"));
                    // Example: the original sale had tot 100 and earn 5. A first refund of 40
                    // gives should = 5 × 40/100 = 2 and back = 2. A later refund of 60 reaches the
                    // full 100, so should = 5 and back = 5 − 2 = 3. Refunds beyond the total never
                    // take back more than was earned.
                    double should = MwR(WsNum(origin2, "earn") * Math.Min(1, (WsNum(origin2, "rfd") + gross) / Math.Max(baseTot, 0.01)));
                    back = MwR(Math.Max(0, Math.Min(should, WsNum(origin2, "earn")) - WsNum(origin2, "back")));
                    // The refunded running total grows even when nothing is clawed back, so later
                    // refunds measure from the right amount.
                    origin2["rfd"] = MwR(WsNum(origin2, "rfd") + gross);
                    if (back > 0.004) {
                        // The refund record stores what MwBalTake returned, while the original's
                        // "back" grows by the computed amount.
                        double taken = MwBalTake(cid, back, tno, "refund");
                        origin2["back"] = MwR(WsNum(origin2, "back") + back);
                        rec["back"] = taken;
                    }
                }
                MwAddSaleRec(rec);
                MwAddReceipt(cid, sale, true);
                return true;
            }
            // Sales with no customer add no record and no receipt.
            if (cid <= 0) return false; // venta anónima: no afilia
            rec["cid"] = (double)cid;
            // Canje del saldo del cliente en sesión.
            double used = MwR(Math.Max(0, LoyDbl(sale, "mb_used", 0)));
            // Redeeming wallet balance is recorded whether or not MwBalOn is set; only earning
            // depends on it.
            if (used > 0.004) rec["used"] = MwBalTake(cid, used, tno, "use");
            if (MwBalOn() && gross > 0.004) {
                string pay = ShopTicketSync.JsonStr(sale, "payment_method");
                double vUsed = Math.Max(0, LoyDbl(sale, "voucher_used", 0));
                bool alb = string.Equals(pay, "Albaran", StringComparison.OrdinalIgnoreCase);
                bool cred = alb || pay.IndexOf("Credito", StringComparison.Ordinal) >= 0;
                // Albarán and credit sales earn nothing at checkout (pay0 = 0); Albarán points
                // come later from MwAlbApplyLocked. Vouchers used reduce the paid share.
                double pay0 = cred ? 0 : Math.Max(0, gross - vUsed);
                // Whatever the setting, the rate is held between 2 and 15.
                double rate = Math.Max(2, Math.Min(15, WsNum(MwSet(), "rate")));
                double elig = 0, sumSub = 0;
                for (int k = 0; k < lines.Count; k++) {
                    if (lines[k].Sub <= 0) continue;
                    sumSub += lines[k].Sub;
                    if (lines[k].Elig) elig += lines[k].Sub * MwCapFac(lines[k], rate);
                }
                if (sumSub <= 0.004) elig = 0; // líneas de 0 € no consumen a nadie
                // Example: lines of 60 (eligible, factor 1) and 40 (NoDiscount) give sumSub 100
                // and elig 60. A gross of 100 with a voucher of 20 gives pay0 80, so basis = 60 ×
                // 0.8 = 48. At rate 5 the points are floor(240)/100 = 2.40.
                double basis = sumSub > 0.004 ? elig * Math.Min(1.0, pay0 / gross) : 0;
                // Floor rounds down to whole cents, and the 1e-6 keeps a product such as
                // 239.9999999 from losing a cent.
                double pts = Math.Floor(basis * rate + 1e-6) / 100.0;
                if (pts > 0.004) {
                    rec["earn"] = MwR(pts); rec["basis"] = MwR(basis);
                    MwBalAdd(cid, pts, tno, "earn");
                }
                if (alb && elig > 0.004) {
                    // For an Albarán sale the eligible amount and the rate are stored, with 0
                    // paid, so each later collection can recompute the points it should have
                    // earned.
                    rec["alb"] = true; rec["aelig"] = MwR(elig); rec["arate"] = rate; rec["apaid"] = 0.0;
                }
            }
            MwAddSaleRec(rec);
            MwAddReceipt(cid, sale, false);
            // A referral gift is triggered here only by a sale, not a refund, and only once per
            // customer; MwRefFirstSale checks that.
            MwRefFirstSale(cid, gross);
            return true;
        }

        /// <summary>
        /// Dropping the oldest records keeps the history at MwSaleCap, and that cap also limits how
        /// far back duplicate checks, refunds and Albarán matching can reach.
        /// </summary>
        private void MwAddSaleRec(Dictionary<string, object> rec) {
            List<object> sales = MwL(_mw, "sales");
            sales.Add(rec);
            while (sales.Count > MwSaleCap) sales.RemoveAt(0);
        }

        // ---------------- cobros de Albarán --------
        // Cola en memoria; un único drenador la aplica bajo _mwLock.
        private void MwAlbEnqueue(WhCb c, int tries) {
            // Only "cobro" and "undo" events that have allocations are queued. tries counts
            // earlier attempts, and every enqueue also starts a drain worker.
            if (c == null || c.Alloc == null || c.Alloc.Count == 0) return;
            if (c.Kind != "cobro" && c.Kind != "undo") return;
            _mwAlbQ.Enqueue(new KeyValuePair<WhCb, int>(c, tries));
            ThreadPool.QueueUserWorkItem(delegate { MwAlbDrain(); });
        }

        private void MwAlbDrain() {
            // The busy flag allows a single drainer; extra workers return at once, and the check
            // at the end starts a new drain for anything queued after the loop ended.
            if (Interlocked.Exchange(ref _mwAlbBusy, 1) == 1) return;
            List<KeyValuePair<WhCb, int>> later = new List<KeyValuePair<WhCb, int>>();
            bool did = false;
            try {
                KeyValuePair<WhCb, int> item;
                while (_mwAlbQ.TryDequeue(out item)) {
                    int r;
                    lock (_mwLock) {
                        MwEnsureLoaded();
                        // A map that fails to load gives -1, the same as "no sale found yet", so
                        // the item is retried.
                        r = _mwLoaded ? MwAlbApplyLocked(item.Key) : -1;
                        if (r > 0) { did = true; MwBump(); MwSave(); }
                    }
                    // An item first queued with 0 tries gets up to seven passes; after that it is
                    // dropped.
                    if (r < 0 && item.Value < 6) later.Add(new KeyValuePair<WhCb, int>(item.Key, item.Value + 1));
                }
            } catch (Exception ex) {
                try { BootLog.Mark("memweb alb " + ex.GetType().Name); } catch { }
            } finally { Interlocked.Exchange(ref _mwAlbBusy, 0); }
            if (did) LoyWebSchedule(SlvMirFirstMs);
            if (!_mwAlbQ.IsEmpty) ThreadPool.QueueUserWorkItem(delegate { MwAlbDrain(); });
            if (later.Count > 0) ThreadPool.QueueUserWorkItem(delegate {
                // Retries wait 30 seconds on a pool thread and then go through MwAlbEnqueue again,
                // which starts a fresh drain.
                Thread.Sleep(30000);
                for (int i = 0; i < later.Count; i++) MwAlbEnqueue(later[i].Key, later[i].Value);
            });
        }

        // Dentro de _mwLock. UNA pasada para todo el lote:
        //  -1 = ninguna venta llegó a espejarse (puede ser carrera) -> reintenta;
        //   0 = atendido sin efecto;
        //   1 = hubo cambios.
        // Idempotencia por (cobroUid|uid): los reintentos no duplican.
        private int MwAlbApplyLocked(WhCb c) {
            bool undo = c.Kind == "undo";
            bool changed = false, missing = false;
            List<object> sales = MwL(_mw, "sales");
            for (int i = 0; i < c.Alloc.Count; i++) {
                WhCbAlloc a = c.Alloc[i];
                if (a == null || string.IsNullOrEmpty(a.Uid) || a.Amt <= 0.004) continue;
                Dictionary<string, object> s = null;
                // Only the newest non-refund record with that uid is matched.
                for (int j = sales.Count - 1; j >= 0; j--) {
                    Dictionary<string, object> r = sales[j] as Dictionary<string, object>;
                    if (r != null && !WsBool(r, "rf") && WsStr(r, "uid") == a.Uid) { s = r; break; }
                }
                if (s == null) { missing = true; continue; }
                if (!WsBool(s, "alb")) continue; // no es Albarán: nada que cuadrar
                List<object> mir = MwL(s, "acb");
                // The key is stored before the points are worked out, so a repeat of the same
                // collection for the same sale is skipped entirely.
                string key = c.Uid + "|" + a.Uid;
                bool dup = false;
                for (int k = 0; k < mir.Count; k++) if ((mir[k] as string) == key) { dup = true; break; }
                if (dup) continue;
                mir.Add(key); changed = true;
                int cid = (int)WsNum(s, "cid");
                string tno = WsStr(s, "tno");
                double tot = Math.Abs(WsNum(s, "tot"));
                // An undo subtracts its amount, but paid never goes below 0.
                double paid = MwR(Math.Max(0, WsNum(s, "apaid") + (undo ? -a.Amt : a.Amt)));
                s["apaid"] = paid;
                if (cid <= 0 || tot <= 0.004) continue;
                // puntos = elegible * pagado/total * tasa, round-down por venta
                double should = WsNum(s, "aelig") * Math.Min(1.0, paid / tot);
                // Example: aelig 80, tot 100, arate 5. After collecting 50, should = 40 and target
                // = floor(200)/100 = 2.00, so 2 is added. An undo of 50 brings paid back to 0 and
                // target to 0, so 2 is taken back.
                double target = Math.Floor(should * WsNum(s, "arate") + 1e-6) / 100.0;
                double had = WsNum(s, "earn");
                double diff = MwR(target - had);
                if (diff > 0.004) {
                    MwBalAdd(cid, diff, tno, "earn");
                    s["earn"] = MwR(had + diff); s["basis"] = MwR(should);
                } else if (diff < -0.004) {
                    double taken = MwBalTake(cid, -diff, tno, "refund");
                    // Earned points fall only by what MwBalTake actually returned.
                    s["earn"] = MwR(Math.Max(0, had - taken)); s["basis"] = MwR(should);
                }
            }
            // Retrying happens only when nothing changed. If one allocation applied and another
            // sale was missing, the result is 1 and the missing part is not retried.
            if (missing && !changed) return -1;
            return changed ? 1 : 0;
        }

        // ---- recibo de la cuenta (mw.rcpt): histórico + QR de factura ----
        private void MwAddReceipt(int cid, string sale, bool refund) {
            // Receipts are kept per customer under MwKey(cid), newest first, with at most 20 rows.
            Dictionary<string, object> rc = MwD(_mw, "rcpt");
            List<object> arr = WsGet(rc, MwKey(cid)) as List<object>;
            if (arr == null) { arr = new List<object>(); rc[MwKey(cid)] = arr; }
            Dictionary<string, object> row = MwNew();
            row["no"] = MwClip(ShopTicketSync.JsonStr(sale, "ticket_number"), 24);
            row["at"] = MwClip(ShopTicketSync.JsonStr(sale, "created_at"), 19);
            double gross = Math.Abs(LoyDbl(sale, "total", 0));
            row["tot"] = MwR(refund ? -gross : gross);
            row["pay"] = MwClip(ShopTicketSync.JsonStr(sale, "payment_method"), 40);
            double used = LoyDbl(sale, "mb_used", 0);
            if (used > 0.004) row["bal"] = MwR(used);
            if (refund) row["rf"] = true;
            List<object> lines = MwA4ReceiptLines(sale, row, refund);
            row["lines"] = lines;
            // Un mismo ticket puede llegar más de una vez: conservamos la fila nueva
            // pero heredamos el QR fiscal si ya existía.
            for (int dup = arr.Count - 1; dup >= 0; dup--) {
                Dictionary<string, object> old = arr[dup] as Dictionary<string, object>;
                if (old == null) continue;
                // Rows with an empty ticket number are never treated as duplicates.
                if (WsStr(old, "no") != WsStr(row, "no") || WsStr(row, "no").Length == 0) continue;
                // The new row replaces older rows for the same ticket but keeps their "inv" and
                // "fv" values when it has none of its own.
                if (WsStr(old, "inv").Length > 0 && WsStr(row, "inv").Length == 0) {
                    row["inv"] = old["inv"];
                }
                if (WsGet(old, "fv") != null && WsGet(row, "fv") == null) {
                    row["fv"] = old["fv"];
                }
                arr.RemoveAt(dup);
            }
            arr.Insert(0, row);
            while (arr.Count > 20) arr.RemoveAt(arr.Count - 1);
        }

        // ---- código estable de recomendación (refs) ----
        private static string MwNewRef() {
            // Six random bytes are each mapped into PromoAlphabet by modulo, behind the "R"
            // prefix, which makes a seven-character code.
            byte[] b = new byte[6];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
            StringBuilder sb = new StringBuilder("R");
            for (int i = 0; i < b.Length; i++) sb.Append(PromoAlphabet[b[i] % PromoAlphabet.Length]);
            return sb.ToString();
        }

        private string MwRefOf(int cid, bool create) {
            Dictionary<string, object> refs = MwD(_mw, "refs");
            string code = WsStr(refs, MwKey(cid));
            if (code.Length == 0 && create) {
                // The loop stops at the first code that no customer owns; if all ten tries
                // collide, the last code is stored anyway.
                for (int i = 0; i < 10; i++) { // buscar colisión (casi imposible)
                    code = MwNewRef();
                    if (MwRefOwner(code) == 0) break;
                }
                refs[MwKey(cid)] = code;
            }
            return code;
        }

        /// <summary>
        /// The match ignores case, and the result is the first owner whose key parses as an
        /// integer; 0 means the code is unowned.
        /// </summary>
        private int MwRefOwner(string code) {
            if (string.IsNullOrEmpty(code)) return 0;
            Dictionary<string, object> refs = MwD(_mw, "refs");
            foreach (KeyValuePair<string, object> kv in refs) {
                if (!string.Equals(WsS(kv.Value), code, StringComparison.OrdinalIgnoreCase)) continue;
                int id; if (int.TryParse(kv.Key, out id)) return id;
            }
            return 0;
        }

        // ---- motor de regalos ----
        private void MwRefFirstSale(int cid, double total) {
            // refBy maps a referred customer to the customer who recommended them.
            if (total <= 0.004) return;
            Dictionary<string, object> refBy = MwD(_mw, "refBy");
            int recommender = (int)WsNum(refBy, MwKey(cid));
            if (recommender <= 0) return;
            Dictionary<string, object> done = MwD(_mw, "refDone");
            if (WsBool(done, MwKey(cid))) return;
            // Marking the referral done comes before the amount check, so with refAmt at 0 the
            // first sale still uses up the referral.
            done[MwKey(cid)] = true;
            double amt = WsNum(MwSet(), "refAmt");
            if (amt <= 0.004) return;
            // Both gift keys are built from the referred customer's id, with suffixes a and b, so
            // each side is queued at most once.
            MwQueueGift(cid, amt, "ref", "ref-" + cid + "-a");
            MwQueueGift(recommender, amt, "ref", "ref-" + cid + "-b");
        }

        private void MwQueueGift(int cid, double amt, string kind, string key) {
            List<object> q = MwL(_mw, "gifts");
            // Duplicate keys are looked for only among gifts still in the list, which MwGiftPass
            // limits to 400.
            for (int i = 0; i < q.Count; i++) {
                if (WsStr(q[i] as Dictionary<string, object>, "key") == key) return;
            }
            Dictionary<string, object> g = MwNew();
            g["key"] = key; g["cid"] = (double)cid; g["amt"] = MwR(amt);
            g["kind"] = kind; g["at"] = MwNow();
            q.Add(g);
        }

        /// <summary>
        /// Pending gifts are those with no code yet; they are collected under _mwLock, and the
        /// vouchers are issued outside it because MwIssueVoucher takes _liveLock and writes to
        /// disk.
        /// </summary>
        private void MwGiftPass() {
            List<Dictionary<string, object>> pend = new List<Dictionary<string, object>>();
            lock (_mwLock) {
                MwEnsureLoaded();
                if (!_mwLoaded) return;
                foreach (object o in MwL(_mw, "gifts")) {
                    Dictionary<string, object> g = o as Dictionary<string, object>;
                    if (g != null && WsStr(g, "code").Length == 0) pend.Add(g);
                }
            }
            // At most 20 gifts are issued per pass, and a failed issue leaves the gift pending for
            // a later pass.
            for (int i = 0; i < pend.Count && i < 20; i++) {
                Dictionary<string, object> g = pend[i];
                int cid = (int)WsNum(g, "cid");
                string kind = WsStr(g, "kind");
                // Birthday vouchers are valid for 30 days from the local date; referral vouchers
                // get no end date.
                string until = kind == "bday" ? DateTime.Now.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                string code = MwIssueVoucher(cid, WsNum(g, "amt"), kind, until, WsStr(g, "key"));
                if (code.Length == 0) continue;
                lock (_mwLock) {
                    // g is the dictionary stored in _mw, so writing the code here marks the gift
                    // done in the saved map.
                    g["code"] = code; g["doneAt"] = MwNow();
                    List<object> qq = MwL(_mw, "gifts");
                    while (qq.Count > 400) qq.RemoveAt(0);
                    MwQueueMail(cid, kind == "bday" ? "bday" : "ref", "amt", WsMoney(WsNum(g, "amt")) + " €");
                    MwBump(); MwSave();
                }
                LoyWebSchedule(5000);
            }
        }

        // Emite un vale de regalo en el registro vivo y lo difunde a los demás puestos.
        private string MwIssueVoucher(int cid, double euros, string origin, string until, string key) {
            if (cid <= 0 || euros <= 0.004) return "";
            // When no voucher number can be allocated, nothing is created and an empty code tells
            // MwGiftPass to try again later.
            int n = LoyAllocHostVoucherNum();
            if (n <= 0) return "";
            string code;
            string rec;
            lock (_liveLock) {
                code = LoyNewValeCode(n);
                // Up to 16 new codes are drawn while the candidate is already taken in the live
                // registry.
                for (int t = 0; t < 16 && LiveVoucherCodeTakenLocked(code); t++) code = LoyNewValeCode(n);
                long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                StringBuilder sb = new StringBuilder();
                sb.Append('{').Append("\"id\":").Append(n);
                // The voucher uid is built from the gift key, so each gift maps to one voucher
                // identity.
                sb.Append(",\"uid\":").Append(JsonQuote("v-mw-" + key));
                sb.Append(",\"code\":").Append(JsonQuote(code));
                sb.Append(",\"amount\":").Append(WsMoney(euros));
                sb.Append(",\"remaining\":").Append(WsMoney(euros));
                sb.Append(",\"status\":\"open\"");
                sb.Append(",\"created_at\":").Append(JsonQuote(MwNow()));
                sb.Append(",\"created_ms\":").Append(nowMs.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"origin\":").Append(JsonQuote(origin));
                sb.Append(",\"origin_sale_id\":0,\"parent_code\":\"\"");
                sb.Append(",\"customer_id\":").Append(cid);
                sb.Append(",\"valid_until\":").Append(JsonQuote(until));
                sb.Append(",\"note\":").Append(JsonQuote(origin == "bday" ? "Vale cumpleaños" : "Vale recomendación"));
                sb.Append('}');
                rec = sb.ToString();
                List<string> gl = new List<string>();
                gl.Add(rec);
                AdoptLiveSalesLocked(null, gl);
            }
            // If the live data cannot be written, the adopted voucher is removed again and the
            // gift stays pending.
            if (!LoyWriteLiveNow()) {
                lock (_liveLock) DropLiveVoucherLocked(code);
                return "";
            }
            string payload = "{\"vouchers\":[" + rec + "]}";
            // Local ingest is notified first; peers get the same payload on a pool thread, and any
            // error there is ignored.
            try { NotifyLiveIngest(payload); } catch { }
            ThreadPool.QueueUserWorkItem(delegate {
                try { PushIngestToPeers(payload, ""); } catch { }
            });
            try { ScheduleLiveMerge(); } catch { }
            return code;
        }

        // Dentro del lock, una vez por año y cliente (mw.bdayDone lo hace idempotente).
        private void MwBdayPassLocked() {
            double amt = WsNum(MwSet(), "bdayAmt");
            if (amt <= 0.004) return;
            DateTime now0 = DateTime.Now;
            // Birthdays are matched on MM-dd, so a stored 02-29 only matches in leap years.
            string md = now0.ToString("MM-dd", CultureInfo.InvariantCulture);
            string yr = DateTime.Now.ToString("yyyy", CultureInfo.InvariantCulture);
            Dictionary<string, object> bday = MwD(_mw, "bday");
            Dictionary<string, object> bdone = MwD(_mw, "bdayDone");
            HashSet<string> dead = null; // clientes dados de baja: ni vale ni correo
            foreach (KeyValuePair<string, object> kv in bday) {
                if (WsS(kv.Value) != md) continue;
                // bdayDone stores the last year greeted, so one gift is queued per customer per
                // year.
                if (WsStr(bdone, kv.Key) == yr) continue; // ya se le felicitó este año
                int cid; if (!int.TryParse(kv.Key, out cid) || cid <= 0) continue;
                // The list of disabled customers is loaded only once a birthday matches.
                if (dead == null) dead = LoyDisabledIds();
                if (dead.Contains(kv.Key)) continue;
                bdone[kv.Key] = yr;
                MwQueueGift(cid, amt, "bday", "bday-" + cid + "-" + yr);
            }
        }

        // ---- cola de peticiones y correos ----
        private Dictionary<string, object> MwReq(string id) {
            List<object> q = MwL(_mw, "reqs");
            // The search runs newest first, so the latest request with that id wins.
            for (int i = q.Count - 1; i >= 0; i--) {
                Dictionary<string, object> x = q[i] as Dictionary<string, object>;
                if (x != null && WsStr(x, "id") == id) return x;
            }
            return null;
        }

        private void MwAddReq(Dictionary<string, object> r) {
            List<object> q = MwL(_mw, "reqs");
            q.Add(r);
            if (q.Count > 800) {
                int i = 0;
                // Past 800 entries, the oldest requests whose state is neither "wait" nor "ok" go
                // first; only if that is not enough are the oldest of any state dropped.
                while (i < q.Count && q.Count > 800) {
                    string st = WsStr(q[i] as Dictionary<string, object>, "st");
                    if (st != "wait" && st != "ok") { q.RemoveAt(i); i--; }
                    i++;
                }
                while (q.Count > 800) q.RemoveAt(0);
            }
        }

        private void MwQueueMail(int cid, string kind, params string[] kv) {
            Dictionary<string, object> m = MwNew();
            // The id combines UTC ticks with a random reference code.
            m["id"] = "m" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + MwNewRef();
            m["cid"] = (double)cid; m["kind"] = kind;
            Dictionary<string, object> a = MwNew();
            // Arguments are key/value pairs; a trailing key without a value is ignored and a null
            // value becomes "".
            for (int i = 0; i + 1 < kv.Length; i += 2) a[kv[i]] = kv[i + 1] ?? "";
            m["a"] = a;
            List<object> mails = MwL(_mw, "mails");
            mails.Add(m);
            while (mails.Count > 300) mails.RemoveAt(0);
        }

        // ---- tokens web de los clientes --------------------------------
        private Dictionary<string, int> MwTokMap() {
            // The map goes from token to customer id; if two customers held the same token, the
            // later one in the loop would win.
            Dictionary<string, int> m = new Dictionary<string, int>(StringComparer.Ordinal);
            lock (_loyLock) {
                LoyEnsureLoaded();
                foreach (LoyCust l in _loyCust.Values) {
                    if (LoyTokOk(l.Web)) m[l.Web] = l.Id;
                }
            }
            return m;
        }

        private string MwTokOf(int cid) {
            LoyCust l; string tk = "";
            lock (_loyLock) {
                LoyEnsureLoaded();
                // An unknown customer or an invalid token gives "".
                if (_loyCust.TryGetValue(cid, out l) && LoyTokOk(l.Web)) tk = l.Web;
            }
            return tk;
        }

        private bool MwLinkWeb(int cid, string tok) {
            // The link is refused if the token is invalid, the customer store did not load, or
            // another customer already holds the token.
            if (cid <= 0 || !LoyTokOk(tok)) return false;
            lock (_loyLock) {
                LoyEnsureLoaded();
                if (!_loyLoaded) return false;
                // un mismo token no puede quedar en dos clientes.
                foreach (LoyCust x in _loyCust.Values) {
                    if (x.Id != cid && x.Web == tok) return false;
                }
                // The customer is created if missing, and gets a CKey if it has none.
                LoyCust l = LoyCustGet(cid, true);
                if (l.CKey.Length == 0) l.CKey = LoyNewKey();
                if (l.Web != tok) {
                    // The replaced token is added once to _loyWebDrop, and WebHash is cleared for
                    // the new token.
                    if (l.Web.Length > 0 && !_loyWebDrop.Contains(l.Web)) _loyWebDrop.Add(l.Web);
                    l.Web = tok; l.WebHash = "";
                }
                // The revision goes up and the store is saved even when the token did not change;
                // the result is whether the save succeeded.
                _loyRev++;
                return LoySaveLockedOk();
            }
        }

        private static string MwDigits(string s) {
            StringBuilder b = new StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++) { char ch = t[i]; if (ch >= '0' && ch <= '9') b.Append(ch); }
            string d = b.ToString();
            // Only digits are kept, and a leading "34" is dropped when there are more than 9
            // digits: "+34 600 123 456" becomes "34600123456", then "600123456".
            if (d.Length > 9 && d.StartsWith("34", StringComparison.Ordinal)) d = d.Substring(2);
            return d;
        }
    }
}
