/*
 * Handles the customer-coupon actions: creating one coupon or a batch, recording coupons redeemed
 * on a sale, listing reused coupons, dropping or printing a coupon, and building one customer's
 * offer list. It also runs a thumbnail queue in the background and scores products for search.
 * Every read or change of _ciCoupons runs under _ciLock after CiEnsureLoadedLocked, and any change
 * is saved with CiSaveCouponsLocked inside that same lock. Item lists are built before the lock is
 * taken; codes are assigned inside it. Thumbnails are requested through CiThumbKick, which feeds
 * _ciThumbQ to a single pool worker; finished images are cached in _ciThumbs and failed lookups in
 * _ciThumbMiss.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Todo cambio de _ciCoupons se persiste en esa misma operación bajo _ciLock.
        private static bool CiDays(string raw, out string from, out string until)
        {
            // Campo ausente = hoy (from); inválido = false.
            bool bf, bu2;
            // Both dates go through PromoPostedDay; if its out flag is set for either one, the
            // whole range is rejected.
            from = PromoPostedDay(ShopTicketSync.JsonStr(raw, "from"), out bf);
            until = PromoPostedDay(ShopTicketSync.JsonStr(raw, "until"), out bu2);
            // A blank until is rejected, while a blank from falls back to today on the next line.
            if (bf || bu2 || until.Length == 0) return false;
            if (from.Length == 0) from = CiToday();
            // Days are compared as ordinal strings, so until equal to from (a one-day coupon)
            // passes and only an earlier until fails.
            return string.CompareOrdinal(until, from) >= 0;
        }
        /// <summary>
        /// Parses the items array into at most 60 offers. When CiLookup finds the product, its
        /// barcode, price and name replace the client's b, r and n values; otherwise the client's
        /// values are kept.
        /// </summary>
        private List<CiItem> CiReadItems(string raw)
        {
            var its = new List<CiItem>();
            var rows = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(raw), "items");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The cap counts accepted items, not rows read, so rejected rows don't use up the 60
            // places.
            for (var i = 0; i < rows.Count && its.Count < 60; i++)
            {
                var bc = (ShopTicketSync.JsonStr(rows[i], "b") ?? "").Trim();
                // Rows are skipped for an empty barcode, one over 64 characters, or one already
                // seen in any letter case; e.g. "abc" after "ABC" is dropped.
                if (bc.Length == 0 || bc.Length > 64 || !seen.Add(bc)) continue;
                // The -1 default makes a missing p fall below zero and skip the row, while an
                // explicit p of 0 is kept.
                double pct = LoyDbl(rows[i], "p", -1);
                if (pct < 0) continue;
                var p = CiLookup(bc, "");
                var ci = new CiItem
                {
                    B = p != null && (p.Barcode ?? "").Length > 0 ? p.Barcode : bc,
                    R = p != null ? p.Price : LoyDbl(rows[i], "r", 0),
                    N = p != null ? ((p.Name ?? "").Length > 0 ? p.Name : (p.NameEs ?? "")) : (ShopTicketSync.JsonStr(rows[i], "n") ?? "")
                };
                // The name is cut to StkExtraDays characters, the same limit CiWebOffersJson
                // applies through Cut.
                if (ci.N.Length > StkExtraDays) ci.N = ci.N.Substring(0, StkExtraDays);
                ci.P = Math.Round(pct, 2);
                // The offer price is clamped to the regular price when one is known: r 5.00 and p
                // 7.50 gives p 5.00; with r 0 no clamp applies.
                if (ci.R > 0 && ci.P > ci.R) ci.P = ci.R;
                its.Add(ci);
            }
            return its;
        }
        private HttpRes CiMake(string raw)
        {
            // A missing or non-positive cid stops the request before any dates or items are read.
            var cid = LoyInt(raw, "cid", 0);
            if (cid <= 0) return Json(200, "{\"ok\":false,\"error\":\"cid\"}");
            string from, until;
            if (!CiDays(raw, out from, out until))
                return Json(200, "{\"ok\":false,\"error\":\"days\"}");
            // Runs before CiReadItems so the CiLookup calls made there come after the index step.
            EnsureProductIndex();
            var items = CiReadItems(raw);
            if (items.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"items\"}");
            var c = new CiCoupon
            {
                Cid = cid,
                Scope = ShopTicketSync.JsonStr(raw, "scope") == "any" ? "any" : "own",
                From = from, Until = until,
                At = LoyNow(), Items = items
            };
            var arr = new StringBuilder("{\"ok\":true,\"coupon\":");
            lock (_ciLock)
            {
                // Loading comes first so the new coupon is appended to the stored list, and the
                // code is drawn while the same lock is held.
                CiEnsureLoadedLocked();
                c.Code = CiNewCodeLocked();
                _ciCoupons.Add(c);
                CiSaveCouponsLocked();          // persiste en el acto, bajo el mismo lock
                // The JSON is written while still locked, with today's date passed in for
                // CiCouponJson.
                CiCouponJson(arr, c, CiToday());
            }
            // Closes the object opened by the "ok":true,"coupon": prefix.
            arr.Append('}');
            // Thumbnail work is queued only after the lock is released and runs on a pool thread.
            CiThumbKick(items);
            LoyWebTouch();                      // caja/celular se enteran al tiro
            return Json(200, arr.ToString());
        }
        private HttpRes CiBatch(string raw)
        {
            var cids = CiReadIntArray(raw, "cids");
            // Between 1 and 2000 customer ids are accepted per batch.
            if (cids.Count == 0 || cids.Count > 2000)
                return Json(200, "{\"ok\":false,\"error\":\"cids\"}");
            string from, until;
            if (!CiDays(raw, out from, out until))
                return Json(200, "{\"ok\":false,\"error\":\"days\"}");
            // In "same" mode every customer gets a copy of one item set; any other value means
            // "rec", where items come from CiGetRec for each customer.
            var mode = ShopTicketSync.JsonStr(raw, "mode") == "same" ? "same" : "rec";
            var scope = ShopTicketSync.JsonStr(raw, "scope") == "any" ? "any" : "own";
            // pct is used only in rec mode, where it must be strictly between 0 and 100.
            double pct = LoyDbl(raw, "pct", 0);
            // n is clamped to 1..30; e.g. 0 becomes 1, 45 becomes 30, and a missing field gives
            // 10.
            int n = LoyInt(raw, "n", 10); if (n < 1) n = 1; if (n > 30) n = 30;
            EnsureProductIndex();
            List<CiItem> same = null;
            if (mode == "same")
            {
                same = CiReadItems(raw);                       // un mismo set para todos
                if (same.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"items\"}");
            }
            else
            {
                if (!(pct > 0 && pct < 100))
                    return Json(200, "{\"ok\":false,\"error\":\"pct\"}");
                // Rec mode refuses to run while _prodIdxReady is false, even after
                // EnsureProductIndex has been called.
                if (!_prodIdxReady)
                    return Json(200, "{\"ok\":false,\"error\":\"index\"}");
            }
            // Lote: prefijo "B" + el mismo stamp al segundo para todos los cupones del lote.
            var at = "B" + DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
            var made = new List<CiCoupon>();
            var skipped = new List<int>();
            // Filled only from coupons that are actually built, so skipped customers add no
            // thumbnail work.
            var allItems = new List<CiItem>();  // miniaturas SÓLO de lo que se armó de verdad
            for (var i = 0; i < cids.Count; i++)
            {
                List<CiItem> rowItems;
                if (same != null)
                {
                    // Each customer gets separate CiItem objects, so no two coupons share item
                    // instances.
                    rowItems = new List<CiItem>();                // copia con su precio fijo
                    for (var k = 0; k < same.Count; k++)
                        rowItems.Add(new CiItem { B = same[k].B, P = same[k].P, R = same[k].R, N = same[k].N });
                }
                else
                {
                    rowItems = new List<CiItem>();
                    var rec = CiGetRec(cids[i]);
                    // Reads recommendation rows until n items are added; rows without a barcode
                    // are read but don't count toward n.
                    for (var r = 0; r < rec.Rows.Count && rowItems.Count < n; r++)
                    {
                        var p = rec.Rows[r].P;
                        var ci = new CiItem
                        {
                            B = p.Barcode ?? "",
                            R = p.Price,
                            N = (p.Name ?? "").Length > 0 ? p.Name : (p.NameEs ?? "")
                        };
                        // Every item in the batch is priced with the same percentage through
                        // PromoPctPrice.
                        ci.P = PromoPctPrice(p.Price, pct);
                        if (ci.B.Length > 0) rowItems.Add(ci);   // sin código = no oferta
                    }
                }
                // A customer with no usable items gets no coupon and is reported back in skipped.
                if (rowItems.Count == 0) { skipped.Add(cids[i]); continue; }
                made.Add(new CiCoupon
                {
                    Cid = cids[i], Scope = scope, From = from, Until = until,
                    At = LoyNow(), Batch = at, Items = rowItems
                });
                // The 400 check comes before each AddRange, so the list can pass 400 by one
                // customer's items; e.g. 390 plus 30 gives 420.
                if (allItems.Count < 400) allItems.AddRange(rowItems);
            }
            var arr = new StringBuilder("{\"ok\":true,\"batch\":");
            arr.Append(JsonQuote(at)).Append(",\"made\":[");
            lock (_ciLock)                      // siembra concurrente jamás pierde cupones
            {
                CiEnsureLoadedLocked();
                var t = CiToday();
                // All coupons in the batch get their codes and are appended in one locked pass,
                // with a single save at the end.
                for (var i = 0; i < made.Count; i++)
                {
                    made[i].Code = CiNewCodeLocked();
                    _ciCoupons.Add(made[i]);
                    if (i > 0) arr.Append(',');
                    CiCouponJson(arr, made[i], t);
                }
                // A batch where every customer was skipped writes nothing.
                if (made.Count > 0) CiSaveCouponsLocked();
            }
            arr.Append("],\"skipped\":[");
            // Skipped ids are written as bare numbers.
            for (var i = 0; i < skipped.Count; i++) { if (i > 0) arr.Append(','); arr.Append(skipped[i]); }
            arr.Append("]}");
            CiThumbKick(allItems);
            if (made.Count > 0) LoyWebTouch();  // skipped = 0 cambio de estado
            return Json(200, arr.ToString());
        }
        /// <summary>
        /// Marks coupon codes listed in a sale as used and returns true only when some coupon
        /// changed and was saved.
        /// </summary>
        private bool CiNoteCoupons(string sale)
        {
            // Idempotente: reuso = Dup, el original gana.
            if (string.IsNullOrEmpty(sale) || sale.IndexOf("\"ci_coupons\"", StringComparison.Ordinal) < 0)
                return false;
            // Return documents never consume or flag coupons.
            if (ShopTicketSync.JsonStr(sale, "doc_type") == "return") return false;
            var uid = ShopTicketSync.JsonStr(sale, "uid").Trim();
            if (uid.Length == 0) return false; // sin uid no hay forma de probar el replay
            // The ticket number labels the sale, falling back to the uid, and is cut to 40
            // characters.
            var sn = ShopTicketSync.JsonStr(sale, "ticket_number"); if (sn.Length == 0) sn = uid;
            if (sn.Length > 40) sn = sn.Substring(0, 40);

            var codes = new List<string>();
            // códigos del array ci_coupons
            int ai = sale.IndexOf("\"ci_coupons\"", StringComparison.Ordinal);
            // Takes the text between the first '[' after the key and the next ']', splits it on
            // commas, strips quotes and uppercases each piece; e.g. ["ab12","AB12"] yields one
            // code AB12 if PromoCodeLong accepts it.
            int b0 = sale.IndexOf('[', ai);
            int b1 = b0 >= 0 ? sale.IndexOf(']', b0) : -1;
            if (b0 < 0 || b1 <= b0) return false;
            foreach (var pt in sale.Substring(b0 + 1, b1 - b0 - 1).Split(','))
            {
                var cu = pt.Trim().Trim('"').ToUpperInvariant();
                if (PromoCodeLong(cu) && !codes.Contains(cu)) codes.Add(cu);
            }
            if (codes.Count == 0) return false;

            var changed = false;
            var dupes = new List<string>();
            lock (_ciLock)
            {
                CiEnsureLoadedLocked();
                for (var i = 0; i < codes.Count; i++)
                {
                    var c = CiFindLocked(codes[i]);
                    // Codes with no stored coupon are ignored.
                    if (c == null) continue;
                    if (!c.Used)
                    {
                        // On first use the coupon records the time, the sale label and the uid
                        // that consumed it.
                        c.Used = true; c.UsedAt = LoyNow(); c.UsedSale = sn; c.UsedUid = uid;
                        changed = true;
                    }
                    else if (c.UsedUid != uid && !c.Dups.Contains(sn))
                    {
                        // A second sale with the same uid changes nothing; a different uid with a
                        // new label counts as a reuse. Past 50 entries the label is no longer
                        // stored, but the reuse is still logged and changed is still set.
                        if (c.Dups.Count < 50) c.Dups.Add(sn);
                        changed = true;
                        // Each reuse becomes one JSON line holding the code, the customer, the
                        // first sale, this sale, its uid and the sale's own customer id.
                        dupes.Add("{\"time\":" + JsonQuote(LoyNow()) + ",\"code\":" + JsonQuote(c.Code)
                            + ",\"cid\":" + c.Cid + ",\"first\":" + JsonQuote(c.UsedSale)
                            + ",\"sale\":" + JsonQuote(sn) + ",\"uid\":" + JsonQuote(uid)
                            + ",\"saleCid\":" + LoyInt(sale, "customer_id", 0) + "}\n");
                    }
                }
                // A single save covers every code in this sale.
                if (changed) CiSaveCouponsLocked();
            }
            if (dupes.Count > 0)
            {
                // Anexar fuera del lock.
                var dir = StoreDir();
                try
                {
                    // Write failures are swallowed, so the coupon state already saved stays as it
                    // is.
                    Directory.CreateDirectory(dir);
                    // All reuse lines from this sale go out in one append; Flush(true) asks for
                    // them to reach the disk before the stream closes.
                    var dbytes = Encoding.UTF8.GetBytes(string.Join("", dupes.ToArray()));
                    using (var fs = new FileStream(Path.Combine(dir, "cust-coupons-dup.jsonl"),
                        FileMode.Append, FileAccess.Write, FileShare.Read))
                    { fs.Write(dbytes, 0, dbytes.Length); fs.Flush(true); }
                }
                catch { }
                // A failure to log is ignored as well.
                try { BootLog.Mark("cust coupon reused x" + dupes.Count); } catch { }
            }
            return changed;
        }
        /// <summary>
        /// Lists coupons that have at least one recorded reuse, newest first, up to 500.
        /// </summary>
        private string CiDupsJson()
        {
            var arr = new StringBuilder("{\"ok\":true,\"coupons\":[");
            var t = CiToday();
            lock (_ciLock)
            {
                CiEnsureLoadedLocked();
                var n = 0;
                for (var i = _ciCoupons.Count - 1; i >= 0 && n < 500; i--) // los más nuevos
                {
                    var x = _ciCoupons[i];
                    if (x.Dups.Count == 0) continue;
                    // The comma goes before every entry except the first one written.
                    if (n++ > 0) arr.Append(',');
                    CiCouponJson(arr, x, t);
                }
            }
            arr.Append("]}");
            return arr.ToString();
        }
        private HttpRes CiDrop(string raw)
        {
            // The code is uppercased the same way CiNoteCoupons does, but unlike CiPrint it is not
            // checked with PromoCodeLong.
            var code = (ShopTicketSync.JsonStr(raw, "code") ?? "").Trim().ToUpperInvariant();
            lock (_ciLock)
            {
                CiEnsureLoadedLocked();
                var c = CiFindLocked(code);
                // Returning here leaves the lock and skips both the save and the touch.
                if (c == null) return Json(200, "{\"ok\":false,\"error\":\"code\"}");
                _ciCoupons.Remove(c);
                CiSaveCouponsLocked();
            }
            LoyWebTouch(); // cupón quitado = oferta que desaparece en el visor al tiro
            return Json(200, "{\"ok\":true}");
        }
        private HttpRes CiPrint(string raw)
        {
            var code = (ShopTicketSync.JsonStr(raw, "code") ?? "").Trim().ToUpperInvariant();
            // Only the code's form is checked; whether the coupon exists is not looked up here.
            if (!PromoCodeLong(code)) return Json(200, "{\"ok\":false,\"error\":\"code\"}");
            // Printing is handed to the UI queue, so it is refused when the UI has not polled
            // recently.
            if (!UiRecentlyPolled()) return Json(200, "{\"ok\":false,\"error\":\"no window\"}");
            QueueUiPrint("{\"kind\":\"ciprint\",\"code\":" + JsonQuote(code) + "}");
            return Json(200, "{\"ok\":true}");
        }
        /// <summary>
        /// Builds the offer array for one customer, or an empty string when there is nothing to
        /// show.
        /// </summary>
        private string CiWebOffersJson(int cid)
        {
            // Hasta 5 cupones vigentes hoy, sin usar; miniatura cuando existe.
            var today = CiToday();
            var mine = new List<CiCoupon>();
            lock (_ciLock)
            {
                CiEnsureLoadedLocked();
                // Newest first, at most 5. From is not compared, so a coupon that starts later
                // still shows, and an empty until never expires.
                for (var i = _ciCoupons.Count - 1; i >= 0 && mine.Count < 5; i--)
                {
                    var x = _ciCoupons[i];
                    if (x.Cid != cid || x.Used) continue;
                    // Ordinal comparison drops a coupon only after its until day, so on the until
                    // day itself it still shows.
                    if (x.Until.Length > 0 && string.CompareOrdinal(today, x.Until) > 0) continue;
                    mine.Add(x);
                }
            }
            // Returns an empty string, not "[]", when nothing qualifies.
            if (mine.Count == 0) return "";
            var thumbsUsed = 0;
            var arr = new StringBuilder("[");
            for (var i = 0; i < mine.Count; i++)
            {
                var c = mine[i];
                if (i > 0) arr.Append(',');
                arr.Append("{\"code\":").Append(OfferJsonStr(c.Code))
                    .Append(",\"from\":").Append(OfferJsonStr(c.From))
                    .Append(",\"until\":").Append(OfferJsonStr(c.Until))
                    .Append(",\"own\":").Append(c.Scope == "any" ? "false" : "true")
                    .Append(",\"items\":[");
                // At most 30 items per coupon are sent.
                for (var k = 0; k < c.Items.Count && k < 30; k++)
                {
                    var it = c.Items[k];
                    if (k > 0) arr.Append(',');
                    arr.Append("{\"n\":").Append(OfferJsonStr(Cut(it.N, StkExtraDays)))
                        .Append(",\"r\":").Append(NumInv(Math.Round(it.R, 2)))
                        .Append(",\"p\":").Append(NumInv(Math.Round(it.P, 2)));
                    // At most 20 thumbnails per response, counted only when one is found; 5
                    // coupons with 30 items each embed images only for the first 20 hits.
                    if (thumbsUsed < 20)
                    {
                        // May queue generation and return empty; the image then shows up on a
                        // later call.
                        var tb = CiThumbGet(it.B);
                        if (tb.Length > 0) { arr.Append(",\"t\":").Append(OfferJsonStr(tb)); thumbsUsed++; }
                    }
                    arr.Append('}');
                }
                arr.Append("]}");
            }
            arr.Append(']');
            return arr.ToString();
        }
        private static string CiThumbName(string bc)
        {
            var k = YunImg.NormBarcode(bc);
            // The name is "t", then the normalized barcode, then ".jpg"; an empty normalized
            // barcode gives no name.
            return k.Length == 0 ? "" : "t" + k + ".jpg";
        }
        /// <summary>
        /// Looks up a thumbnail as base64 from memory, then from disk; otherwise it queues
        /// generation and returns empty without waiting.
        /// </summary>
        private string CiThumbGet(string bc)
        {
            var nm = CiThumbName(bc);
            if (nm.Length == 0) return "";
            lock (_ciThumbs)
            {
                string v; if (_ciThumbs.TryGetValue(nm, out v)) return v;
                // A name already known to be missing returns at once without touching the disk or
                // the queue.
                if (_ciThumbMiss.Contains(nm)) return "";
            }
            try
            {
                var fp = Path.Combine(CiThumbDir(), nm);
                if (File.Exists(fp))
                {
                    var b = File.ReadAllBytes(fp);
                    // A disk file is accepted only at 33 to 8999 bytes and starting with the JPEG
                    // marker bytes 0xFF 0xD8; anything else falls through to queuing.
                    if (b.Length > 32 && b.Length < 9000 && b[0] == 0xFF && b[1] == 0xD8)
                    {
                        var v = Convert.ToBase64String(b);
                        lock (_ciThumbs) _ciThumbs[nm] = v;
                        return v;
                    }
                }
            }
            catch { }
            // NO generar síncrono en la petición: encolar y devolver ya; la próxima vez aparece.
            var one = new List<CiItem>();
            one.Add(new CiItem { B = bc });
            CiThumbKick(one);
            return "";   // cupón sin foto todavía: se pinta plano
        }
        /// <summary>
        /// Adds barcodes to a FIFO queue capped at 2000 with no repeats, then starts a worker
        /// unless one is running.
        /// </summary>
        private void CiThumbKick(List<CiItem> items)
        {
            if (items == null || items.Count == 0) return;
            lock (_ciThumbQ)
            {
                for (var i = 0; i < items.Count && _ciThumbQ.Count < 2000; i++)
                {
                    var k = (items[i].B ?? "").Trim();
                    if (k.Length > 0 && !_ciThumbQ.Contains(k)) _ciThumbQ.Add(k);
                }
            }
            // The exchange sets the busy flag, and only the caller that saw it at 0 starts a
            // worker; the running worker keeps draining whatever is queued later.
            if (Interlocked.Exchange(ref _ciThumbBusy, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(st =>
            {
                var any = false;
                try
                {
                    while (true)
                    {
                        string bc;
                        lock (_ciThumbQ)
                        {
                            // The worker exits once the queue is empty, and finally clears the
                            // busy flag.
                            if (_ciThumbQ.Count == 0) break;
                            bc = _ciThumbQ[0]; _ciThumbQ.RemoveAt(0);
                        }
                        if (CiThumbMake(bc)) any = true;
                    }
                }
                catch { }
                finally { Interlocked.Exchange(ref _ciThumbBusy, 0); }
                // Viewers are touched only if at least one new thumbnail was written.
                if (any) LoyWebTouch(); // miniaturas llegadas → la próxima consulta del visor ya las lleva
                return;
            });
        }
        /// <summary>
        /// Builds one thumbnail file and returns true only when a new file was written.
        /// </summary>
        private bool CiThumbMake(string bc)
        {
            var nm = CiThumbName(bc);
            if (nm.Length == 0) return false;
            var fp = Path.Combine(CiThumbDir(), nm);
            // Skips barcodes already cached in memory or already on disk.
            lock (_ciThumbs) { if (_ciThumbs.ContainsKey(nm)) return false; }
            if (File.Exists(fp)) return false;
            byte[] src = null;
            try
            {
                // Fuente: ProductImages por código, luego la imagen del producto, luego YunImg.
                src = ProductImages.ReadBarcode(_dataDir, bc);
                // Next source: the product's own image, used only when its path starts with
                // "img/", with that prefix removed.
                if (src == null)
                {
                    var p = CiLookup(bc, "");
                    var img = p != null ? (p.Image ?? "") : "";
                    if (img.StartsWith("img/", StringComparison.Ordinal))
                        src = ProductImages.ReadFile(_dataDir, img.Substring(4));
                }
                // Last source: the YunImg folder file for this barcode.
                if (src == null)
                {
                    var yn = YunImg.FileName(bc);
                    if (yn.Length > 0)
                    {
                        var yp = Path.Combine(YunImg.Dir(_dataDir), yn);
                        if (File.Exists(yp)) src = File.ReadAllBytes(yp);
                    }
                }
            }
            catch { src = null; }
            if (src == null || src.Length < 32)
            {
                // Recorded under the _ciThumbs lock, the same lock CiThumbGet uses to read the
                // miss set.
                lock (_ciThumbs) _ciThumbMiss.Add(nm);   // no se vuelve a intentar hasta el próximo arranque
                return false;
            }
            try
            {
                using (var ms = new MemoryStream(src, false))
                using (var img = Image.FromStream(ms))
                {
                    int w = img.Width, h = img.Height;
                    if (w < 1 || h < 1) return false;
                    // The longer side becomes 140 px and the other is scaled, never below 1:
                    // 400×300 gives 140×105, 300×600 gives 70×140.
                    if (w >= h) { h = Math.Max(1, (int)Math.Round(h * 140.0 / w)); w = 140; }
                    else { w = Math.Max(1, (int)Math.Round(w * 140.0 / h)); h = 140; }
                    using (var bmp = new Bitmap(w, h))
                    {
                        using (var g = Graphics.FromImage(bmp))   // JPG no traslúcido: fondo blanco
                        {
                            // The white fill matters because JPEG has no transparency.
                            g.Clear(Color.White);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(img, 0, 0, w, h);
                        }
                        ImageCodecInfo jpeg = null;
                        // Looks for the JPEG encoder so quality 60 can be set; without it the
                        // default JPEG save is used.
                        foreach (var e in ImageCodecInfo.GetImageEncoders())
                            if (e.FormatID == ImageFormat.Jpeg.Guid) { jpeg = e; break; }
                        byte[] outb;
                        using (var os = new MemoryStream())
                        {
                            if (jpeg != null)
                            {
                                var ep = new EncoderParameters(1);
                                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 60L);
                                bmp.Save(os, jpeg, ep);
                            }
                            else bmp.Save(os, ImageFormat.Jpeg);
                            outb = os.ToArray();
                        }
                        // Uses the same size limit CiThumbGet accepts. An output that is too large
                        // is neither written nor marked missing, so it is tried again on the next
                        // kick.
                        if (outb.Length < 32 || outb.Length >= 9000) return false;
                        Directory.CreateDirectory(CiThumbDir());
                        File.WriteAllBytes(fp, outb);
                        // The cache gets the same bytes that were written, so later calls skip the
                        // disk.
                        lock (_ciThumbs) _ciThumbs[nm] = Convert.ToBase64String(outb);
                        return true;
                    }
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Lowercases and splits on anything that is not a letter or digit; "Café-Leche 1L" gives
        /// café, leche, 1l.
        /// </summary>
        private static List<string> SearchNameTokens(string s)
        {
            var r = new List<string>();
            if (string.IsNullOrEmpty(s)) return r;
            var b = new StringBuilder();
            var t = s.ToLowerInvariant();
            for (var i = 0; i < t.Length; i++)
            {
                var ch = t[i];
                if (char.IsLetterOrDigit(ch)) b.Append(ch);
                else if (b.Length > 0) { r.Add(b.ToString()); b.Length = 0; }
            }
            if (b.Length > 0) r.Add(b.ToString());
            return r;
        }
        /// <summary>
        /// Each query token gets its best match against the name tokens: 3 exact, 2 prefix, 1
        /// inside the token but not at its start, 0 none. The lowest of these sets the tier.
        /// </summary>
        private static int NameSearchWordScore(string name, string q)
        {
            var nm = (name ?? "").Trim().ToLowerInvariant();
            var qq = (q ?? "").Trim().ToLowerInvariant();
            if (nm.Length == 0 || qq.Length == 0) return 0;
            // An exact full-name match beats every tier.
            if (nm == qq) return 900000;
            var qt = SearchNameTokens(qq);
            var tt = SearchNameTokens(nm);
            if (qt.Count == 0) return 0;
            var tier = 4;
            var baseCt = 0;
            var preCt = 0;
            var subCt = 0;
            for (var i = 0; i < qt.Count; i++)
            {
                var want = qt[i];
                var best = 0;
                for (var j = 0; j < tt.Count; j++)
                {
                    var tok = tt[j];
                    var sc = 0;
                    if (tok == want) sc = 3;
                    else if (want.Length > 0 && tok.StartsWith(want, StringComparison.Ordinal)) sc = 2;
                    else if (want.Length > 0 && tok.IndexOf(want, StringComparison.Ordinal) > 0) sc = 1;
                    if (sc > best) best = sc;
                    if (best == 3) break;
                }
                if (best == 3) baseCt++;
                else if (best == 2) preCt++;
                else if (best == 1) subCt++;
                if (best < tier) tier = best;
            }
            // When some query token matches nothing, the whole query is checked as text: a prefix
            // gives 250000 minus the name length, an inner hit gives 120000 minus 30 per offset
            // and a length penalty, otherwise 0.
            if (tier <= 0)
            {
                if (nm.StartsWith(qq, StringComparison.Ordinal)) return 250000 - Math.Min(nm.Length, 2000);
                var at = nm.IndexOf(qq, StringComparison.Ordinal);
                if (at >= 0) return 120000 - at * 30 - Math.Min(nm.Length, ProdCodeMaxLen * 5);
                return 0;
            }
            // Every token matched exactly. AmMergeAt is added when the name starts with the query
            // tokens in order, and 20 is taken off per name token up to ProdCodeMaxLen; query
            // "leche" on "leche entera" gives 860000 + AmMergeAt - 40.
            if (tier >= 3)
            {
                var phraseBonus = 0;
                if (tt.Count >= qt.Count)
                {
                    var eq = true;
                    for (var k = 0; k < qt.Count; k++)
                        if (tt[k] != qt[k]) { eq = false; break; }
                    if (eq) phraseBonus = AmMergeAt;
                }
                return 860000 + phraseBonus - Math.Min(tt.Count, ProdCodeMaxLen) * 20;
            }
            if (tier >= 2)
                return 420000 + baseCt * AmMergeAt - preCt * 400 - Math.Min(nm.Length, 2000);
            // Substring tier, built from SlvAlignEveryMs, with exact and prefix tokens raising the
            // score and substring tokens lowering it.
            return SlvAlignEveryMs + baseCt * AmMergeAt + preCt * 400 - subCt * 50;
        }
        /// <summary>
        /// ASCII digits only; empty or null gives false.
        /// </summary>
        private static bool IsAllDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (var i = 0; i < s.Length; i++)
                if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }
        /// <summary>
        /// True only for a non-empty string with no letter or digit at all.
        /// </summary>
        private static bool QueryHasNoAlnum(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (var i = 0; i < s.Length; i++)
                if (char.IsLetterOrDigit(s[i])) return false;
            return true;
        }
        /// <summary>
        /// Takes the highest of several signals. Short code exact 2000000, barcode exact 1000000,
        /// numeric barcode equal 990000, short code prefix 980000 minus length, id 950000, barcode
        /// prefix 800000 minus length, numeric within 50 at 500000 minus 100 per unit, then the
        /// codes and AIQ name scores.
        /// </summary>
        private static int ProductSearchScore(ProdLite p, string q)
        {
            q = (q ?? "").Trim().ToLowerInvariant();
            if (p == null || q.Length == 0) return 0;
            var sc = 0;
            var bc = (p.Barcode ?? "").Trim().ToLowerInvariant();
            // ID interno exacto
            var idStr = p.Id != 0 ? p.Id.ToString() : "";
            // The id is compared as decimal text against the lowercased query, and an id of 0
            // never matches.
            if (idStr.Length > 0 && idStr == q) sc = 950000;
            if (bc.Length > 0)
            {
                if (bc == q) sc = Math.Max(sc, 1000000);
                else if (bc.StartsWith(q, StringComparison.Ordinal))
                    sc = Math.Max(sc, 800000 - Math.Min(bc.Length, 2000));
                else
                {
                    var at = bc.IndexOf(q, StringComparison.Ordinal);
                    if (at >= 0) sc = Math.Max(sc, 120000 - at * ProdCodeMaxLen - Math.Min(bc.Length, 500));
                }
                // Búsqueda numérica por código: se toleran ceros a la izquierda y hasta 50 de diferencia.
                if (IsAllDigits(q) && IsAllDigits(bc))
                {
                    long qn, bn;
                    // Values past long range fail to parse and skip the numeric check. Query
                    // "0123" against barcode "123" parses equal and scores 990000; "120" against
                    // "123" differs by 3 and scores 499700.
                    if (long.TryParse(q, out qn) && long.TryParse(bc, out bn))
                    {
                        if (bn == qn) sc = Math.Max(sc, 990000);
                        else
                        {
                            var diff = bn > qn ? bn - qn : qn - bn;
                            if (diff <= 50)
                                sc = Math.Max(sc, 500000 - (int)diff * 100);
                        }
                    }
                }
            }
            var sk = (p.ShortCode ?? "").Trim().ToLowerInvariant();
            if (sk.Length > 0)
            {
                if (sk == q) sc = Math.Max(sc, 2000000);
                else if (sk.StartsWith(q, StringComparison.Ordinal))
                    sc = Math.Max(sc, 980000 - Math.Min(sk.Length, 2000));
            }
            // ProdCodesSearchScore receives the score so far.
            sc = ProdCodesSearchScore(p, q, sc);
            var ai = AiqNameScore(p, AiqFor(q));
            // The AIQ name score replaces it only when higher.
            if (ai > sc) sc = ai;
            return sc;
        }
    }
}
