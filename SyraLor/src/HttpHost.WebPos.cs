using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor
{
    // Métodos de POS del hospedador: mini-caja, producto desde el móvil, ticket, vale…
    public sealed partial class HttpHost
    {
        // Comprueba una venta entera ANTES de tocarla: precios, descuentos,
        // artículos, vale y total vuelven a salir igual en el servidor o
        // no se guarda. Un HTTP hecho a mano se salta el POS; el servidor no.
        //   valIn  → los vales que el móvil trae en esta llamada
        //   valUsed→ los que se gastan o se crean con esta venta
        // Devuelve el código de error o null si la venta vale.
        private string WebPosSaleCheck(Dictionary<string, object> s, WebPosUser u, string dev,
                                       Dictionary<string, Dictionary<string, object>> valIn,
                                       HashSet<string> valUsed)
        {
            string num = (WsStr(s, "ticket_number") ?? "").Trim();
            if (!WebPosSfNo.IsMatch(num) || WsStr(s, "series") != "SF" || WsStr(s, "doc_type") != "ticket")
                return "sale_bad";
            string uid = WsStr(s, "uid") ?? "";
            // The uid must carry this device's prefix, which also lets printing and resending
            // recognise it later.
            if (!uid.StartsWith("s-" + dev + "-", StringComparison.Ordinal) || uid.Length > 160)
                return "sale_bad";
            if (WsStr(s, "origin_device") != dev) return "sale_bad";    // no vale venir de otra máquina
            // El cajero es de la sesión, no de lo que diga el móvil.
            if (!string.Equals((WsStr(s, "cashier") ?? "").Trim(), u.Name, StringComparison.OrdinalIgnoreCase))
                return "sale_user";

            // Lo de fuera de caja no se cobra en WebPOS.
            if ((WsStr(s, "channel") ?? "").Length > 0) return "sale_bad";
            string pay = WsStr(s, "payment_method") ?? "";
            // Credit and delivery-note payments are refused here by substring, in any letter case.
            if (pay.Length == 0 || pay.IndexOf("Credito", StringComparison.OrdinalIgnoreCase) >= 0
                || pay.IndexOf("Albaran", StringComparison.OrdinalIgnoreCase) >= 0)
                return "sale_bad";

            System.Collections.Generic.List<object> rawItems = WsGet(s, "items") as System.Collections.Generic.List<object>;
            if (rawItems == null || rawItems.Count == 0 || rawItems.Count > 300) return "sale_bad";
            double total = WsNum(s, "total");
            if (!(total >= 0) || total > 1000000) return "sale_bad";

            double sum = 0;
            EnsureProductIndex();
            bool sm = SmOn();
            var prLines = new System.Collections.Generic.List<SmPrLine>();
            var lineSm = new double[rawItems.Count];
            bool anySm = false;
            for (int i = 0; i < rawItems.Count; i++)
            {
                Dictionary<string, object> it = rawItems[i] as Dictionary<string, object>;
                if (it == null) return "sale_bad";
                double qty = WsNum(it, "quantity");
                double unit = WsNum(it, "unit_price");
                double orig = WsNum(it, "orig_price");
                double disc = WsNum(it, "discount");
                double sub = WsNum(it, "subtotal");
                double smOff = WsNum(it, "sm_off");

                if (!(qty > 0) || qty > BhStockMax || unit < 0 || orig < 0 || disc < 0 || disc > 100 || smOff < 0)
                    return "sale_bad";
                // anySm records whether the phone sent sm_off at all, even as 0, so the promotion
                // check can tell "no promotion data" from "zero promotion".
                if (WsGet(it, "sm_off") != null) anySm = true;
                lineSm[i] = smOff;
                bool kgLine = sm && WsStr(it, "unit") == "kg";
                // Whole quantities are required, except kg lines with promotions on, which may
                // have up to three decimals (grams). For example 0.125 passes and 0.1255 fails.
                if (Math.Abs(qty - Math.Round(qty)) > 1e-7
                    && (!kgLine || Math.Abs(qty * 1000 - Math.Round(qty * 1000)) > 0.0001)) return "sale_bad";
                // A kg line rounds qty to grams, so its subtotal may drift in proportion to the
                // price. The 0.02 floor keeps small prices at the normal tolerance.
                double tol = kgLine ? Math.Max(0.02, orig * 0.0006 + 0.01) : 0.02;
                // Worked example: orig 2.50, qty 3, disc 10 gives 6.75. With sm_off 0.75 the
                // subtotal must be 6.00, within 0.02, or 0.02 + 0.0006·orig for kg lines when the
                // orig price is high.
                if (Math.Abs(orig * qty * (1 - disc / 100.0) - smOff - sub) > tol) return "sale_bad";
                // With a promotion discount, the unit price must equal subtotal/qty. Without one,
                // it must equal the discounted list price. Either way it must be within about one
                // cent.
                if (smOff > 0
                    ? Math.Abs(sub / qty - unit) > 0.011
                    : Math.Abs(orig * (1 - disc / 100.0) - unit) > 0.011) return "sale_bad";
                sum += sub;

                string bc = (WsStr(it, "barcode") ?? "").Trim();
                string pidStr = WsStr(it, "product_id") ?? "";
                ProdLite prd = null;
                // Refreshing the live product first makes the index hold the current price. A
                // failure is ignored and the existing index entry is used.
                try { if (bc.Length > 0) ApplyLiveProdLite(bc, ""); } catch { }
                // A product_id of "0" counts as none, so the lookup falls back to the barcode.
                lock (_prodIdxLock) prd = FindProdLiteLocked(bc, pidStr == "0" ? "" : pidStr);
                if (prd == null) return "sale_product";
                double orD = prd.NoDiscount ? 0 : Math.Max(0, prd.Discount);
                // Without the discount permission, the product's own discount is the ceiling. With
                // it, the higher of the user limit and the product discount applies.
                double maxD = u.Can("discount") ? Math.Max(u.MaxDisc, orD) : orD;
                // Only the owner may discount a "no discount" product. The discount permission
                // alone does not lift it.
                if (prd.NoDiscount && !u.Owner) maxD = 0;   // ni el con pase pisa un "sin dto."
                if (disc > maxD + 0.001) return "sale_discount";
                if (!u.Can("changePrice") && Math.Abs(orig - prd.Price) > 0.005) return "sale_price";

                // Las líneas que entran en el cálculo de promociones.
                if (!prd.NoDiscount && WsStr(it, "unit") != "kg")
                    prLines.Add(new SmPrLine
                    {
                        Key = i,
                        Pid = prd.Id.ToString(CultureInfo.InvariantCulture),
                        Qty = qty,
                        Unit = SmJsRound(orig * (1 - disc / 100.0) * 100) / 100.0
                    });
            }
            // The sum of the line subtotals must match the declared total within two cents.
            if (Math.Abs(sum - total) > 0.02) return "sale_bad";

            string pErr = WebPosPromoCheck(prLines, lineSm, anySm);
            if (pErr != null) return pErr;

            // --- vale ---
            double vu = WsNum(s, "voucher_used");
            string vc = (WsStr(s, "voucher_code") ?? "").Trim();
            string vn = (WsStr(s, "voucher_new") ?? "").Trim();
            if ((WsStr(s, "refund_voucher") ?? "").Length > 0) return "vale_bad";   // eso es de Android, no de WebPOS
            // Ni negativo ni más que lo que cuesta la venta.
            if (vu < -0.001 || vu > total + 0.01) return "vale_bad";
            // Voucher codes without a spent amount are rejected, so a code can never travel alone.
            if (vu <= 0.001 && (vc.Length > 0 || vn.Length > 0)) return "vale_bad";
            if (vu > 0.001)
            {
                if (vc.Length == 0 || !valIn.TryGetValue(vc, out Dictionary<string, object> valD))
                    return "vale_bad";
                string doc = WebPosHostVoucher(vc);
                if (doc == null) return "vale_none";
                // A voucher already closed on the host is accepted only when its used_sale is this
                // ticket number, so a resend of the same sale passes again.
                if (ShopTicketSync.VoucherClosed(doc))
                {
                    // Ya cerrado: solo vale si lo cerró esta misma venta.
                    if (!string.Equals(ShopTicketSync.JsonStr(doc, "used_sale"), num, StringComparison.OrdinalIgnoreCase))
                        return "vale_used";
                }
                else
                {
                    double remS = WebPosNum(ShopTicketSync.JsonBare(doc, "remaining"));
                    if (vu > remS + 0.01) return "vale_short";
                    // The incoming copy of the spent voucher must already be marked closed. The
                    // host copy is still open, which shows this sale is the one closing it.
                    if (!ShopTicketSync.VoucherClosed(WebPosJsonOf(valD)))
                        return "vale_bad";
                    // El vale nuevo con el resto: abierto, entero, hijo del gastado
                    // y no mayor que lo que queda.
                    if (vn.Length > 0)
                    {
                        if (!valIn.TryGetValue(vn, out Dictionary<string, object> valN))
                            return "vale_bad";
                        double amt = WsNum(valN, "amount");
                        if (!string.Equals(WsStr(valN, "status"), "open", StringComparison.OrdinalIgnoreCase)
                            || Math.Abs(WsNum(valN, "remaining") - amt) > 0.001
                            || !string.Equals(WsStr(valN, "parent_code"), vc, StringComparison.OrdinalIgnoreCase)
                            || !(amt > 0) || amt > remS - vu + 0.01)
                            return "vale_bad";
                    }
                }
                valUsed.Add(vc);
                // Un vale nuevo que ya exista en el host tiene que venir de esta misma venta.
                if (vn.Length > 0)
                {
                    if (!valIn.ContainsKey(vn)) return "vale_bad";
                    string ex = WebPosHostVoucher(vn);
                    // A new voucher code that already exists on the host must have been created by
                    // this same ticket. Otherwise the phone would be reusing someone else's code.
                    if (ex != null && !string.Equals(ShopTicketSync.JsonStr(ex, "origin_sale_id"), num, StringComparison.OrdinalIgnoreCase))
                        return "vale_dup";
                    valUsed.Add(vn);
                }
            }
            return null;
        }

        // El vale del host con ese código EXACTO.
        private string WebPosHostVoucher(string code)
        {
            string zip = ShopTicketSync.CompactTicketKey(code);
            // An empty compacted key means no usable code, so the search is skipped.
            if (zip.Length == 0) return null;
            var hits = DocFindVouchers(zip);
            for (int i = 0; i < hits.Count; i++)
                if (hits[i].Rank == 3
                    && string.Equals(ShopTicketSync.JsonStr(hits[i].Json, "code"), code, StringComparison.OrdinalIgnoreCase))
                    return hits[i].Json;
            return null;
        }

        // El diccionario re-serializado como objeto JSON (los vales llegan así).
        private static string WebPosJsonOf(Dictionary<string, object> d)
        {
            var sb = new StringBuilder();
            WsWrite(sb, d);
            return sb.ToString();
        }

        // Número de los que guarda el TicketStore: "56.73", "-13.5", "306".
        private static double WebPosNum(string s)
        {
            double v;
            // Unparsable or missing text reads as 0.
            if (!double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0;
            return v;
        }

        // La impresión desde el móvil. De un ticket solo puede salir el que el cajero
        // acaba de cobrar: su uid de móvil, reciente, o con el permiso de reimpresión.
        private static string WebPosPrintCheck(byte[] body, WebPosUser u, string dev)
        {
            if (body == null || body.Length == 0 || body.Length > 524288) return "print_scope";
            if (!u.Can("pos")) return "no_perm";
            string txt = Encoding.UTF8.GetString(body);
            // El recibo de un vale se imprime sin más.
            if (txt.IndexOf("\"printDoc\"", StringComparison.Ordinal) >= 0)
            {
                if (PrinterBridge.JsonStr(txt, "printDoc") != "voucher") return "print_scope";
                return null;
            }
            string t = ExtractSaleJson(txt);
            if (t.Length == 0) return "print_scope";
            // With the reprint permission, any sale ticket may be printed, whatever its age or
            // device.
            if (u.Can("reprint")) return null;                          // permiso de reimpresión
            string uid = PrinterBridge.JsonStr(t, "uid") ?? "";
            long tms; long.TryParse(ShopTicketSync.JsonBare(t, "created_ms") ?? "", NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out tms);
            // La ventana del recibo recién cobrado: quince minutos.
            long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            // The time check uses Math.Abs, so a created_ms up to fifteen minutes in the future
            // also passes. A missing or unparsable created_ms leaves tms at 0, which always fails
            // here.
            if (uid.StartsWith("s-" + dev + "-", StringComparison.Ordinal) && tms > 0 && Math.Abs(nowMs - tms) < 900000L)
                return null;
            return "no_perm";
        }

        // Poner tickets en ESPERA desde el móvil: solo la lista de tickets
        // (y su reparto por usuario), nunca la instantánea del host.
        private static string WebPosHeldCheck(byte[] body, WebPosUser u)
        {
            if (!u.Can("holdCart")) return "no_perm";
            if (body == null || body.Length == 0 || body.Length > 2097152) return "held_scope";
            string txt = Encoding.UTF8.GetString(body);
            // Any body mentioning hostSnap is refused outright, even before parsing.
            if (txt.IndexOf("\"hostSnap\"", StringComparison.Ordinal) >= 0) return "held_scope";
            var d = WsParse(txt) as Dictionary<string, object>;
            if (d == null || !(WsGet(d, "tickets") is List<object>)) return "held_scope";
            // Only the keys tickets and byUser may appear; any other top-level key is refused.
            foreach (string k in d.Keys)
                if (k != "tickets" && k != "byUser") return "held_scope";
            return null;
        }

        // Número de máquina de ocho cifras sacado del identificador del aparato.
        internal static string WebPosMachineOf(string dev)
        {
            string s = dev ?? "";
            uint h = 2166136261u;
            // Each char is XORed in, then multiplied with uint wrap-around; the overflow is
            // intended and relies on unchecked arithmetic, which is the C# default.
            for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619u;
            // h % 90000000 lies in 0..89999999, so the result always lies in 10000000..99999999
            // and is always eight digits. The same dev string always gives the same number, and
            // null is treated as empty.
            return (10000000u + h % 90000000u).ToString(CultureInfo.InvariantCulture);
        }

        // La licencia del aparato; si vale, marca sus códigos como aplicados, y
        // si falta o está por caducar, avisa para pedir uno nuevo.
        private WebPosLic WebPosLicOf(string dev, bool kick, bool fast)
        {
            string bestCode;
            WebPosLic l = WebPosLicCalc(dev, out bestCode);
            if (l.Ok) WebPosLicMarkDone(l.Mach, bestCode, LicClock.LocalYmd(), dev);
            // A reminder is requested when the licence is missing or has seven days or fewer left.
            if (kick && (!l.Ok || l.Days <= 7)) LicDevKick(fast);
            return l;
        }

        // Los códigos que ya han llegado a este aparato, y el que vale: el que
        // más lejos llega; si no hay ninguno vigente, el más nuevo, para
        // enseñar a qué fecha caducó. ok = hay uno vigente; exp = su fecha
        // (o la del más nuevo, si no lo hay —para el cartel—); days = lo
        // que queda.
        private WebPosLic WebPosLicCalc(string dev, out string bestCode)
        {
            var l = new WebPosLic();
            l.Mach = WebPosMachineOf(dev);
            string today = LicClock.LocalYmd();
            // Códigos que han llegado a este aparato
            var done = new List<string>();
            lock (_licDevLock)
            {
                bool torn;
                List<LicDevRow> rows = LicDevRowsLocked(out torn);
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].Dev == l.Mach && rows[i].State != "gone") done.Add(rows[i].Code);
            }
            string best = "", latest = "";
            bestCode = "";
            for (int i = 0; i < done.Count; i++)
            {
                string f = WebPosLicPeek(done[i], l.Mach);
                // An empty result means the code is not for this machine or not a phone code; it
                // is ignored.
                if (f.Length != 10) continue;
                // Dates are compared as yyyy-MM-dd strings, so ordinal order equals date order. A
                // code expiring today still counts as valid.
                if (string.CompareOrdinal(f, today) >= 0)
                {
                    // Ties and shorter dates are skipped, so the first code reaching the furthest
                    // date wins as bestCode.
                    if (string.CompareOrdinal(f, best) <= 0) continue;
                    l.Ok = true;
                    best = f;
                    bestCode = done[i];
                }
                else if (string.CompareOrdinal(f, latest) > 0) latest = f;
            }
            // When nothing is valid, Exp shows the newest past date for the banner and Days is 0.
            l.Exp = l.Ok ? best : latest;
            l.Days = l.Ok ? WebPosLicDays(today, best) : 0;
            return l;
        }

        // peek cacheado por máquina+código: la fecha del código de teléfono
        // para esa máquina, o "" si no es de ella.
        private string WebPosLicPeek(string code, string mach)
        {
            string key = mach + "|" + code;
            // The lock is not held during PeekDevCode. Two threads may compute the same key, which
            // is harmless because the result is the same.
            lock (_wpLicLock)
            {
                string v;
                if (_wpLicPeek.TryGetValue(key, out v)) return v;
            }
            string k, dev;
            string exp = LicenseCrypto.PeekDevCode(code, mach, out k, out dev)
                         && k == "phone" && dev.Length == 10 ? dev : "";
            lock (_wpLicLock)
            {
                // The cache is dropped wholesale past 500 entries to bound memory; entries are
                // recomputed on demand.
                if (_wpLicPeek.Count > 500) _wpLicPeek.Clear();
                _wpLicPeek[key] = exp;
            }
            return exp;
        }

        private static int WebPosLicDays(string today, string exp)
        {
            DateTime a, b;
            if (!DateTime.TryParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out a)) return 0;
            if (!DateTime.TryParseExact(exp, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out b)) return 0;
            // Rounding absorbs daylight-saving hour shifts between the two dates. Unparsable dates
            // give 0.
            return (int)Math.Round((b - a).TotalDays);
        }

        // Los códigos vigentes de la máquina pasan a hechos: "applied" el que
        // vale, "kept" los demás. Caduco no cuenta: sigue pendiente.
        private void WebPosLicMarkDone(string mach, string bestCode, string today, string dev)
        {
            bool changed = false;
            lock (_licDevLock)
            {
                bool torn;
                List<LicDevRow> rows = LicDevRowsLocked(out torn);
                // A store read flagged torn is not rewritten, so a partial read is never saved
                // over the full file.
                if (torn) return;
                string now = LicDevNowIso();
                for (int i = 0; i < rows.Count; i++)
                {
                    LicDevRow w = rows[i];
                    if (w.Dev != mach || w.State == "done" || w.State == "gone") continue;
                    // Expired codes stay pending rather than being marked done.
                    if (string.CompareOrdinal(w.Exp, today) < 0) continue;      // caduco
                    if (WebPosLicPeek(w.Code, mach).Length != 10) continue;     // de otra máquina
                    if (w.SentAt.Length == 0) { w.SentAt = now; w.SentTo = LicDevClip(dev, StkExtraDays); }
                    w.State = "done"; w.DoneAt = now;
                    w.How = w.Code == bestCode ? "applied" : "kept";
                    w.DoneExp = w.Exp;
                    changed = true;
                }
                if (changed) LicDevSaveLocked();
            }
            if (changed)
            {
                try { BootLog.Mark("[webpos] phone code applied for " + mach); } catch { }
                LicDevKickReport();
            }
        }

        // el JSON de la licencia, el de las respuestas de la puerta
        private static string WebPosLicJson(WebPosLic l)
        {
            return "{\"ok\":" + (l.Ok ? "true" : "false") + ",\"mach\":" + JsonQuote(l.Mach)
                 + ",\"exp\":" + JsonQuote(l.Exp) + ",\"days\":" + l.Days.ToString(CultureInfo.InvariantCulture) + "}";
        }

        private static HttpRes WebPosLicDeny(WebPosLic l)
        {
            return Json(403, "{\"ok\":false,\"error\":\"phone_lic\",\"lic\":" + WebPosLicJson(l) + "}");
        }

        // Un ticket emitido desde el móvil anota su número (50 guardados
        // por aparato), para dejar pasar luego sus reenvíos.
        private void WebPosLicNoteIssued(string dev, HttpRes res)
        {
            if (res == null || res.Code != 200 || res.Body == null) return;
            string num = PrinterBridge.JsonStr(Encoding.UTF8.GetString(res.Body), "number") ?? "";
            if (num.Length == 0) return;
            lock (_wpLicLock)
            {
                List<string> l;
                if (!_wpLicIssued.TryGetValue(dev, out l)) { l = new List<string>(); _wpLicIssued[dev] = l; }
                l.Add(num);
                // Only the last 50 numbers per device are kept; the oldest is dropped first.
                if (l.Count > 50) l.RemoveAt(0);
            }
        }

        // --- sincro de rescate ---
        // Un reenvío suyo pasa sin licencia: cada venta del lote tiene que ser
        // una emitida por él o una ya guardada en el host; todas o ninguna.
        private bool WebPosLicResendOk(byte[] body, string dev)
        {
            var d = WsParse(Encoding.UTF8.GetString(body ?? new byte[0])) as Dictionary<string, object>;
            var ss = d == null ? null : WsGet(d, "sales") as List<object>;
            if (ss == null || ss.Count == 0) return false;
            for (int i = 0; i < ss.Count; i++)
            {
                Dictionary<string, object> u = ss[i] as Dictionary<string, object>;
                if (u == null) return false;
                string uid = WsStr(u, "uid") ?? "", num = WsStr(u, "ticket_number") ?? "";
                bool mine;
                // A sale passes if this device issued its number or the host already holds its
                // uid. A single sale that matches neither rejects the whole batch.
                lock (_wpLicLock) { List<string> l; mine = _wpLicIssued.TryGetValue(dev, out l) && l.Contains(num); }
                if (mine) continue;
                if (uid.Length > 0 && SaleStoredOnHost(uid)) continue;
                return false;
            }
            return true;
        }

        // El código de licencia del teléfono metido a mano. Solo el dueño.
        private HttpRes WebPosLicEnter(byte[] body, string dev, bool owner)
        {
            if (!owner)
                return Json(403, "{\"ok\":false,\"error\":\"owner_only\",\"why\":\"owner_only\",\"lic\":" + WebPosLicJson(WebPosLicCalc(dev, out _)) + "}");
            string code = "";
            try
            {
                var d = MiniJson.Parse(BodyText(body)) as Dictionary<string, object>;
                if (d != null) code = LicenseCrypto.Normalize(MiniJson.Str(d, "code"));
            }
            catch
            {
                code = "";
            }
            string bestCode;
            WebPosLic cur = WebPosLicCalc(dev, out bestCode);
            string today = LicClock.LocalYmd(), exp = "", codeMach = "";
            string why = code.Length == 0 ? "empty" : LicenseCrypto.WhyDevCode(code, cur.Mach, today, out exp, out codeMach);
            if (why != "ok")
                return WebPosLicEnterNo(why, exp, codeMach, cur);
            // Lo que ya hay no se pisa con un código que llega menos lejos.
            if (cur.Ok && string.CompareOrdinal(cur.Exp, exp) >= 0)
                return Json(200, "{\"ok\":true,\"res\":\"kept\",\"lic\":" + WebPosLicJson(cur) + "}");
            lock (_licDevLock)
            {
                bool torn;
                List<LicDevRow> rows = LicDevRowsLocked(out torn);
                // Nothing is written if the store read was torn.
                if (torn) return WebPosLicEnterNo("store_read", "", "", cur);
                string now = LicDevNowIso();
                LicDevRow w = null;
                // An existing row for the same code is reused, so entering a code twice never
                // duplicates it.
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].Code == code) { w = rows[i]; break; }
                if (w == null)
                {
                    w = new LicDevRow { Code = code, Got = now };   // no había fila
                    rows.Add(w);
                }
                w.Dev = cur.Mach; w.Kind = "phone"; w.Exp = exp;
                if (w.SentAt.Length == 0) w.SentAt = now;
                w.SentTo = LicDevClip(dev, StkExtraDays);
                w.State = "done"; w.DoneAt = now;
                w.How = "applied";
                w.DoneExp = exp;
                LicDevSaveLocked();
            }
            try { BootLog.Mark("[webpos] phone code entered by hand for " + cur.Mach + " until " + exp); } catch { }
            LicDevKickReport();
            // The licence is recomputed after saving, so the reply reflects the code just entered.
            WebPosLic now2 = WebPosLicCalc(dev, out bestCode);
            return Json(200, "{\"ok\":true,\"res\":\"ok\",\"lic\":" + WebPosLicJson(now2) + "}");
        }

        // Lo que el cartel de WebPOS enseña cuando el código no vale.
        private static HttpRes WebPosLicEnterNo(string why, string exp, string codeMach, WebPosLic cur)
        {
            return Json(200, "{\"ok\":false,\"error\":\"lic_code\",\"why\":" + JsonQuote(why)
                + ",\"exp\":" + JsonQuote(exp ?? "") + ",\"codeMach\":" + JsonQuote(codeMach ?? "")
                + ",\"lic\":" + WebPosLicJson(cur) + "}");
        }

        // El campo de licencia que acompaña a cada puesto en el registro.
        private string WebPosDevExtra(string dev)
        {
            try
            {
                string bestCode;
                // Any failure drops the field, so the device list still renders.
                return ",\"wp\":" + WebPosLicJson(WebPosLicCalc(dev, out bestCode));
            }
            catch
            {
                return "";
            }
        }

        // Fotos de producto desde WebPOS: consulta (state=1), guardado de una
        // foto nueva y la cola de fotos para la IA.
        private HttpRes WebPosPhotoServe(HttpReq req, string method, string path, string pq, WebPosUser u)
        {
            // Cámara/foto: por foto o por edición de artículos
            if (!u.Can("photo") && !u.Can("editProducts"))
                return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
            // Photos are refused on a slave hub.
            if (HubKind() == "slave") return Json(200, "{\"ok\":false,\"error\":\"slave\"}");

            if (path == "/api/product-image" && method == "GET")
            {
                // Solo el modo state=1.
                if (QueryVal(pq, "state") != "1")
                    return Json(403, "{\"ok\":false,\"error\":\"web_scope\"}");
                string gid = ImgKeep.SafeId(QueryVal(pq, "id") ?? "");
                ProdLite gp = WebPosPhotoProd(gid);
                if (gp == null) return Json(200, "{\"ok\":false,\"error\":\"not_found\"}");
                // The request is rewritten to the internal handler with the barcode taken from the
                // index, so the phone cannot choose it.
                req.Path = "/api/product-image?state=1&id=" + Uri.EscapeDataString(gid)
                         + "&b=" + Uri.EscapeDataString(gp.Barcode ?? "");
                return Handle(req);
            }

            if (method != "POST") return Json(405, "{\"ok\":false}");
            string b = BodyText(req.Body);
            // Removing a photo is not allowed from the phone.
            if ((ShopTicketSync.JsonBare(b, "remove") ?? "").Trim() == "true")
                return Json(403, "{\"ok\":false,\"error\":\"web_scope\"}");
            string id = PrinterBridge.JsonStr(b, "id");
            if (id.Length == 0) id = JsonNumber(b, "id");
            id = ImgKeep.SafeId(id);
            string jpeg = PrinterBridge.JsonStr(b, "jpeg").Trim();
            if (id.Length == 0 || jpeg.Length < 40) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            if (jpeg.Length > WebPosPhotoMaxB64) return Json(200, "{\"ok\":false,\"error\":\"big\"}");
            byte[] raw;
            try { raw = Convert.FromBase64String(jpeg); }
            catch { return Json(200, "{\"ok\":false,\"error\":\"b64\"}"); }
            // The first bytes must be the JPEG start marker; anything shorter than 32 bytes is
            // refused.
            if (raw.Length < 32 || raw[0] != 255 || raw[1] != 216)
                return Json(200, "{\"ok\":false,\"error\":\"jpeg\"}");
            ProdLite p = WebPosPhotoProd(id);
            if (p == null) return Json(200, "{\"ok\":false,\"error\":\"not_found\"}");

            // Las fotos para la IA solo se guardan en la cola, hasta nueve por envío.
            if (path == "/api/webpos-shot-ai")
            {
                int n;
                if (!int.TryParse((ShopTicketSync.JsonBare(b, "n") ?? "").Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1) n = 1;
                // n is clamped to 1..9; missing or bad values become 1.
                if (n > 9) n = 9;
                try { WebPosShotAiSave(p, raw, jpeg, n); }
                catch { return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
                return Json(200, "{\"ok\":true}");
            }

            // keep=true solo con permiso de edición de artículos.
            bool keep = (ShopTicketSync.JsonBare(b, "keep") ?? "").Trim() == "true";
            // keep=true is refused without the edit-products permission, even when the photo
            // permission is held.
            if (keep && !u.Can("editProducts")) return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
            var sb = new StringBuilder(jpeg.Length + 200);
            sb.Append("{\"id\":").Append(JsonQuote(id));
            sb.Append(",\"barcode\":").Append(JsonQuote(p.Barcode ?? ""));
            sb.Append(",\"shotAt\":").Append(ImgKeep.NowMs().ToString(CultureInfo.InvariantCulture));
            if (keep) sb.Append(",\"keep\":true");
            sb.Append(",\"jpeg\":").Append(JsonQuote(jpeg)).Append('}');
            req.Method = "POST";
            req.Path = "/api/product-image";
            req.Body = Encoding.UTF8.GetBytes(sb.ToString());
            // La foto va a nombre del usuario de WebPOS.
            req.UserName = u.Name;
            req.DeviceKind = "phone";
            HttpRes r = Handle(req);
            string rt = r != null && r.Body != null ? Encoding.UTF8.GetString(r.Body) : "";
            // Spaces are stripped so both "ok": true and "ok":true count as success.
            if (r != null && r.Code == 200 && rt.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
            {
                // La foto guardada entra también en la cola de la IA.
                try { WebPosShotAiSave(p, raw, jpeg, 0); } catch { }
                try { BootLog.Mark("[webpos] photo id=" + id + (keep ? " keep" : "")); } catch { }
            }
            return r;
        }

        // Busca un producto por id en el índice (solo lectura, con candados).
        private ProdLite WebPosPhotoProd(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try { EnsureProductIndex(); } catch { }
            if (!_prodIdxReady) return null;
            lock (_prodIdxLock)
            {
                ProdLite p;
                if (_prodById != null && _prodById.TryGetValue(id, out p) && p != null && !p.Gone) return p;
            }
            return null;
        }

        // --- la cola de fotos para la IA, y su subida ---
        private string ShotAiDir() { return System.IO.Path.Combine(KbDir(), "shotai"); }

        private void ShotAiUpTick(KbUpCfg c, string machine, string key)
        {
            // Tras un fallo del servidor se espera antes de volver a probar.
            long now = DateTime.UtcNow.Ticks;
            // Checking the retry time first keeps the folder from being scanned during a back-off.
            if (now < _shotAiNextTry) return;
            string pend = System.IO.Path.Combine(ShotAiDir(), "pending");
            if (!System.IO.Directory.Exists(pend)) return;
            string[] fs;
            try { fs = System.IO.Directory.GetFiles(pend, "*.json"); }
            catch { return; }
            if (fs.Length == 0) return;
            // Sorting by name gives a stable order; at most five files are sent per tick.
            Array.Sort(fs, StringComparer.Ordinal);
            for (int i = 0; i < fs.Length && i < 5; i++)
            {
                // Checked before each upload, so sending stops as soon as the till gets busy.
                if (CashierQuietTicks() < 150000000L) return;      // caja quieta 15 s
                string js;
                try { js = System.IO.File.ReadAllText(fs[i], Encoding.UTF8); }
                catch { continue; }
                string trim = js.TrimStart();
                // The body is spliced into a new object after its opening brace, so only files
                // starting with { are sent.
                if (trim.Length < 2 || trim[0] != '{') continue;
                string body = "{\"consent\":true,\"consentAt\":" + JsonQuote(c.AgreedAt)
                            + ",\"ver\":" + JsonQuote("3.9.558.73") + "," + trim.Substring(1);
                int code;
                KbUpPost("/up/shot", body, machine, key, out code);
                if (code == 200)
                {
                    try
                    {
                        string sentDir = System.IO.Path.Combine(ShotAiDir(), "sent");
                        System.IO.Directory.CreateDirectory(sentDir);
                        string line = "{\"id\":" + JsonQuote(ShopTicketSync.JsonStr(js, "id") ?? "")
                                    + ",\"bc\":" + JsonQuote(ShopTicketSync.JsonStr(js, "bc") ?? "")
                                    + ",\"sha\":" + JsonQuote(ShopTicketSync.JsonStr(js, "sha") ?? "")
                                    + ",\"at\":" + (ShopTicketSync.JsonBare(js, "at") ?? "0") + "}\n";
                        // The sent record is appended before the delete. If the delete fails, the
                        // file is sent again on the next tick.
                        System.IO.File.AppendAllText(System.IO.Path.Combine(sentDir, "sent.jsonl"), line, new UTF8Encoding(false));
                        System.IO.File.Delete(fs[i]);
                    }
                    catch { }
                }
                else if (code == 400)
                {
                    try
                    {
                        string badDir = System.IO.Path.Combine(ShotAiDir(), "bad");
                        System.IO.Directory.CreateDirectory(badDir);
                        // Files the server rejects as bad are moved aside, so they are never
                        // retried.
                        System.IO.File.Move(fs[i], System.IO.Path.Combine(badDir, System.IO.Path.GetFileName(fs[i])));
                    }
                    catch { }
                }
                else
                {
                    // Any other failure pauses all uploads: six hours after a 404, thirty minutes
                    // otherwise.
                    long wait = code == 404 ? 6L * 3600 : 1800;
                    _shotAiNextTry = DateTime.UtcNow.Ticks + wait * 10000000L;
                    return;
                }
            }
        }
    }
}
