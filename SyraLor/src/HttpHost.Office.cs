/*
 * Builds the data behind the back-office daily report from local stores. Sale objects for the
 * requested days are found in the raw sales.json bytes, folded into per-day aggregates and cached
 * by a content signature. Recent sales not yet in the file are layered onto a temporary copy of
 * the day. OffAddSale is the one path by which each sale enters an aggregate, split by device,
 * cashier, payment form, VAT rate, hour and product. OffBuildCtx then gathers the report's other
 * lookups: catalog entries for the products seen, a supplier name, invoices and vouchers per day,
 * till settings and user names. OfficeHttp is a standalone helper for an API that expects an
 * X-Pos-Code header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ── Oficina · informe por día (tickets + facturas + vales) ──

        // El API exige la cabecera X-Pos-Code.
        private static string OfficeHttp(string method, string url, byte[] body,
            string posCode, out int status) { return OfficeHttp(method, url, body, posCode, 20000, out status); }
        /// <summary>
        /// Sends one request and returns the response body as UTF-8 text, with the HTTP status in
        /// status; the shorter overload passes 20000 ms. No failure escapes as an exception. Status
        /// stays 0 with an empty string when no response arrived, while an HTTP error response
        /// still yields its real status and body, so callers can read the API's error message.
        /// </summary>
        private static string OfficeHttp(string method, string url, byte[] body,
            string posCode, int timeoutMs, out int status)
        {
            status = 0;
            // Timeouts below 500 ms are raised to 500, so a zero or negative value cannot make
            // every call time out at once.
            if (timeoutMs < 500) timeoutMs = 500;
            // TLS 1.2 sobre webs modernas (Win7 suele venir en TLS 1.0 por defecto).
            try
            {
                // The flag is OR-ed into the process-wide setting, so protocols already enabled
                // stay enabled; if the platform rejects the value, the request proceeds with the
                // existing set.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                // Timeout corto: esta llamada va desde procesos que ya tienen
                // loop propio; con el API caído no debe dejar la caja sin responder.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // Each call uses its own connection and sends a POST body without first waiting
                // for a 100-continue reply.
                req.KeepAlive = false;
                req.ProtocolVersion = System.Net.HttpVersion.Version11;
                try { req.ServicePoint.Expect100Continue = false; } catch { }
                if (!string.IsNullOrEmpty(posCode)) req.Headers["X-Pos-Code"] = posCode;
                // A body is written only for POST; with any other method it is ignored even when
                // supplied.
                if (body != null && string.Equals(method, "POST",
                        StringComparison.OrdinalIgnoreCase))
                {
                    req.ContentType = "application/json";
                    req.ContentLength = body.Length;
                    using (Stream rq = req.GetRequestStream())
                        rq.Write(body, 0, body.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (var rd = new StreamReader(rs, Encoding.UTF8))
                {
                    status = (int)resp.StatusCode;
                    return rd.ReadToEnd();
                }
            }
            catch (WebException we)
            {
                // A WebException with no response attached (for example a connect failure or
                // timeout) returns "" and leaves status at 0.
                var er = we.Response as HttpWebResponse;
                if (er == null) return "";
                try
                {
                    status = (int)er.StatusCode;
                    using (Stream rs = er.GetResponseStream())
                    using (var rd = new StreamReader(rs, Encoding.UTF8))
                        return rd.ReadToEnd();
                }
                catch { status = 0; return ""; }
                finally { try { er.Close(); } catch { } }
            }
            catch { status = 0; return ""; }
        }

        /// <summary>
        /// Fresh payment sum with Keys left null, used by OffAddSale to capture one sale's split on
        /// its own before it feeds refunds, voucher use or cash-to-host totals.
        /// </summary>
        private static ShopTicketSync.DayCashSum OffNewSum()
        {
            return new ShopTicketSync.DayCashSum { Keys = null };
        }

        // Localiza en el archivo los OBJETOS dentro del array "sales". No hay System.Web,
        // asi que en vez de tokenizar el JSON se recorre el array con un contador de
        // llaves: cada objeto del listado se toma desde su "{" hasta su "}" emparejada,
        // respetando comillas y escapes para no liarse con un "{" metido en una cadena.
        // Devuelve pares {inicio, longitud} por dia PEDIDO, byte a byte, sin convertir
        // el archivo entero a texto.
        private static Dictionary<string, List<int[]>> OffScanDays(byte[] data, HashSet<string> want)
        {
            // Returns an empty map when data is null, shorter than two bytes, or has no sales
            // array; keys are the exact ten-character day strings found in want.
            var map = new Dictionary<string, List<int[]>>(StringComparer.Ordinal);
            if (data == null || data.Length < 2) return map;
            int open = ShopTicketSync.FindSalesArrayOpen(data);
            if (open < 0) return map;
            int n = data.Length;
            int i = open + 1;
            while (i < n)
            {
                byte c = data[i];
                // Bytes between objects (commas, whitespace) are skipped. The array's closing ']'
                // or an object whose closing brace never appears ends the scan, so a truncated
                // file yields spans only for the complete objects before the cut.
                if (c == (byte)']') break;
                if (c != (byte)'{') { i++; continue; }
                int end = OffMatchObj(data, i);
                if (end < 0) break;
                string ymd = OffYmdAt(data, i, end);
                if (ymd.Length == 10 && want.Contains(ymd))
                {
                    List<int[]> l; if (!map.TryGetValue(ymd, out l)) { l = new List<int[]>(); map[ymd] = l; }
                    // Stored as {start, length}: an object spanning bytes 120 to 419 gives {120,
                    // 300}.
                    l.Add(new int[] { i, end - i + 1 });
                }
                i = end + 1;
            }
            return map;
        }

        /// <summary>
        /// Returns the index of the brace that closes the object opening at open, or -1 if the data
        /// ends first. Braces and brackets share one depth counter, so nested arrays balance the
        /// same way, and bytes inside quoted strings, including an escaped quote, never change the
        /// depth.
        /// </summary>
        private static int OffMatchObj(byte[] d, int open)
        {
            int depth = 0; bool inStr = false, esc = false;
            for (int i = open; i < d.Length; i++)
            {
                byte c = d[i];
                if (inStr)
                {
                    if (esc) esc = false;
                    else if (c == (byte)'\\') esc = true;
                    else if (c == (byte)'"') inStr = false;
                    continue;
                }
                if (c == (byte)'"') { inStr = true; continue; }
                if (c == (byte)'{' || c == (byte)'[') depth++;
                else if (c == (byte)'}' || c == (byte)']')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the creation date within the inclusive range start..end. It searches for the first
        /// pattern, falls back to the second, moves past the colon, spaces and tabs, then requires
        /// a quote followed by ten characters shaped as four digits, '-', two digits, '-', two
        /// digits. A missing field or any other shape returns "", which OffScanDays never matches
        /// to a wanted day.
        /// </summary>
        private static string OffYmdAt(byte[] b, int start, int end)
        {
            int p = OffIndexOf(b, start, end, OffPatCreated);
            int plen = OffPatCreated.Length;
            if (p < 0) { p = OffIndexOf(b, start, end, OffPatCreated2); plen = OffPatCreated2.Length; }
            if (p < 0) return "";
            int q = p + plen;
            while (q <= end && b[q] != (byte)':') q++;
            q++;
            while (q <= end && (b[q] == (byte)' ' || b[q] == (byte)'\t')) q++;
            if (q > end || b[q] != (byte)'"') return "";
            q++;
            // All ten date characters must lie inside the object, so q + 10 may be at most end +
            // 1.
            if (q + 10 > end + 1) return "";
            for (int i = 0; i < 10; i++)
            {
                byte c = b[q + i];
                if (i == 4 || i == 7) { if (c != (byte)'-') return ""; }
                else if (c < (byte)'0' || c > (byte)'9') return "";
            }
            return Encoding.ASCII.GetString(b, q, 10);
        }

        /// <summary>
        /// Plain byte-by-byte search for pat inside b[start..end] inclusive; last is the final
        /// start position where the whole pattern still fits, so comparisons never read past end.
        /// Returns -1 when not found.
        /// </summary>
        private static int OffIndexOf(byte[] b, int start, int end, byte[] pat)
        {
            int last = end - pat.Length + 1;
            byte first = pat[0];
            for (int i = start; i <= last; i++)
            {
                if (b[i] != first) continue;
                int k = 1;
                while (k < pat.Length && b[i + k] == pat[k]) k++;
                if (k == pat.Length) return i;
            }
            return -1;
        }

        // Resuelve los dias que Oficina pide. Cada dia se agrega una sola vez y se guarda en
        // caché con su firma; las ventas recientes aún no confirmadas en sales.json se suman
        // encima solo cuando hace falta.
        private Dictionary<string, OffDay> OffDaysFor(byte[] data, HashSet<string> want, List<string> recent)
        {
            // Returns one aggregate per day in want, reusing _offDays when that day's objects in
            // data are unchanged. recent holds full sale JSON strings, and only those whose
            // created_at or createdAt starts with a requested day are considered.
            var spans = OffScanDays(data, want);

            // Ventas recientes agrupadas por dia pedido.
            var hoyByDay = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (recent != null)
            {
                for (int i = 0; i < recent.Count; i++)
                {
                    string full = recent[i];
                    if (string.IsNullOrEmpty(full)) continue;
                    string ca = ShopTicketSync.JsonStr(full, "created_at");
                    if (ca.Length == 0) ca = ShopTicketSync.JsonStr(full, "createdAt");
                    string f10 = ca.Length >= 10 ? ca.Substring(0, 10) : "";
                    if (!want.Contains(f10)) continue;
                    List<string> l; if (!hoyByDay.TryGetValue(f10, out l)) { l = new List<string>(); hoyByDay[f10] = l; }
                    l.Add(full);
                }
            }

            var res = new Dictionary<string, OffDay>(StringComparer.Ordinal);
            foreach (string ymd in want)
            {
                List<int[]> objs;
                if (!spans.TryGetValue(ymd, out objs)) objs = new List<int[]>();
                // The signature adds, for each object, its hash times 31 plus its length: hashes 5
                // and 7 with lengths 100 and 200 give 155+100 + 217+200 = 672. Being a sum, it
                // does not depend on object order; ObjN is compared as well.
                ulong sig = 0; for (int k = 0; k < objs.Count; k++)
                {
                    ulong h2 = RptHash(data, objs[k][0], objs[k][1]);
                    sig = sig + h2 * 31UL + (ulong)objs[k][1];
                }

                OffDay d;
                // The aggregate is rebuilt from scratch when the day is not cached or its
                // signature or object count differs.
                if (!_offDays.TryGetValue(ymd, out d) || d.Sig != sig || d.ObjN != objs.Count)
                {
                    d = new OffDay(); d.Ymd = ymd; d.Sig = sig; d.ObjN = objs.Count;
                    for (int k = 0; k < objs.Count; k++)
                    {
                        string full = Encoding.UTF8.GetString(data, objs[k][0], objs[k][1]);
                        OffAddSale(d, full);
                        // After every 512 objects (k = 511, 1023, ...) the thread yields its time
                        // slice so a large day does not hold the core.
                        if ((k & 511) == 511) Thread.Sleep(0);
                    }
                    // A day with no objects in the file is not cached and any older entry for it
                    // is removed; the empty aggregate is still used below.
                    if (objs.Count > 0) _offDays[ymd] = d; else _offDays.Remove(ymd);
                }

                // Ventas recientes del dia: si alguna no aparece aun en sales.json, se monta un
                // CLON con todas ellas encima; el caso de siempre (todas confirmadas) usa la
                // caché tal cual.
                bool miss = false;
                List<string> hy;
                if (hoyByDay.TryGetValue(ymd, out hy))
                    for (int k = 0; k < hy.Count && !miss; k++)
                    {
                        string key = OffSaleKey(hy[k]);
                        // A recent sale with no key, or whose key the cached day has not recorded,
                        // counts as missing; one miss ends the loop.
                        if (key.Length == 0 || !d.Keys.Contains(key)) miss = true;
                    }
                if (!miss) { res[ymd] = d; continue; }

                // The copy is built from the file objects plus every recent sale of the day,
                // leaving the cached aggregate untouched; recent sales whose key matches one
                // already added are skipped by OffAddSale.
                var mine = new OffDay { Ymd = ymd };
                for (int k = 0; k < objs.Count; k++) OffAddSale(mine, Encoding.UTF8.GetString(data, objs[k][0], objs[k][1]));
                for (int k = 0; k < hy.Count; k++) OffAddSale(mine, hy[k]);
                res[ymd] = mine;
            }
            // entradas frías (dejaron de pedirse): no dejar crecer la caché de RAM
            var drop = new List<string>();
            // The cache size is checked once for all keys: above 40 days, every day not requested
            // in this call is dropped; at 40 or fewer nothing is removed.
            foreach (string k in _offDays.Keys) if (!want.Contains(k) && _offDays.Count > 40) drop.Add(k);
            for (int k = 0; k < drop.Count; k++) _offDays.Remove(drop[k]);
            return res;
        }

        // Clave de una venta (uid, nº de ticket o id) para saber si ya está en el día
        // cacheado. Vacía si no trae ninguno.
        private static string OffSaleKey(string full)
        {
            // OffDaysFor compares this key with the keys OffAddSale stored in Keys, so an empty
            // result always sends the day down the copy path.
            string k = ShopTicketSync.JsonStr(full, "uid");
            if (k.Length == 0) k = ShopTicketSync.JsonStr(full, "ticket_number");
            if (k.Length == 0) k = ShopTicketSync.JsonBare(full, "id");
            return k;
        }

        // Clave saneada: sin caracteres de control, '<', '>', comillas ni separadores
        // de línea/párrafo, recortada a 40 caracteres SIN cortar un surrogado por la
        // mitad. Vacío devuelve empty (el llamante hace el fallback).
        private static string OffKey(string raw, string empty)
        {
            // Drops C0 and C1 control characters, DEL, '<', '>', '"' and the two Unicode
            // separators, then trims. A 45-character result whose character at index 39 is a high
            // surrogate is cut to 39 characters, so the pair is not split.
            if (string.IsNullOrEmpty(raw)) return empty;
            var sb = new System.Text.StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (ch < 32 || ch == 127) continue;
                if (ch >= 128 && ch <= 159) continue;
                if (ch == '<' || ch == '>' || ch == '"' ||
                    ch == '\u2028' || ch == '\u2029') continue;
                sb.Append(ch);
            }
            string k = sb.ToString().Trim();
            if (k.Length > 40) {
                int cut = 40;
                if (char.IsHighSurrogate(k[cut - 1])) cut--;
                k = k.Substring(0, cut).Trim();
            }
            return k.Length > 0 ? k : empty;
        }

        // Agregado de la clave, creado si aún no existe.
        private static OffAgg OffAggOf(Dictionary<string, OffAgg> map, string key)
        {
            OffAgg a;
            if (!map.TryGetValue(key, out a)) { a = new OffAgg(); map[key] = a; }
            return a;
        }

        // Suma base y cuota por tipo de IVA de una venta (SmIva.FromSale).
        // false = no se pudo desglosar.
        private static bool OffAddIvaMx(OffDay d, string full)
        {
            // IvaMx maps each VAT percentage to {base, cuota} sums, using the shop rate OffIvaShop
            // set by OffLoadSettings. A throw or a null result returns false and leaves the day
            // unchanged; an empty list returns true and only creates the map.
            List<SmIva.Row> rows = null;
            try { rows = SmIva.FromSale(full, OffIvaShop, null); } catch { rows = null; }
            if (rows == null) return false;
            if (d.IvaMx == null) d.IvaMx = new Dictionary<int, long[]>();
            for (int i = 0; i < rows.Count; i++)
            {
                long[] m;
                if (!d.IvaMx.TryGetValue(rows[i].Pct, out m)) { m = new long[2]; d.IvaMx[rows[i].Pct] = m; }
                m[0] += rows[i].Base; m[1] += rows[i].Cuota;
            }
            return true;
        }
        /// <summary>
        /// Folds one sale into day d. It skips an already-counted sale and routes web sales to
        /// separate totals. Otherwise it updates device and cashier aggregates, payment splits,
        /// refunds or voucher use, VAT, hourly counts and product lines. Fields read from shot come
        /// from the compact form; origin, cashier, web flag and VAT read the full text.
        /// </summary>
        private static void OffAddSale(OffDay d, string full)
        {
            if (d == null || string.IsNullOrEmpty(full)) return;
            int ioff, il;
            // Extracción compacta: por ticket deja solo los campos que el informe usa;
            // todo lo de abajo lee del compacto. Sin compacto, las líneas se buscan en
            // el array "items" del ticket completo.
            string shot = RptCompactSale(full, out ioff, out il);
            // When the compact step returned the same string and no items offset, the items array
            // is located in the full text; il becomes the full length, so InsEachItem receives
            // everything from that '[' to the end of the ticket.
            if (ioff < 0 && ReferenceEquals(shot, full))
            {
                int ip = full.IndexOf("\"items\"", StringComparison.Ordinal), ia = ip >= 0 ? full.IndexOf('[', ip) : -1; if (ia >= 0) { ioff = ia; il = full.Length; }
            }

            // Una venta ya sumada al día no se suma otra vez.
            string skey = RptSaleKey(shot);
            // A sale without a key is never deduplicated and is added every time it is passed in.
            if (skey.Length > 0)
            {
                if (d.Keys.Contains(skey)) return;
                d.Keys.Add(skey);
            }

            string docType = ShopTicketSync.JsonStr(shot, "doc_type");
            if (docType.Length == 0) docType = ShopTicketSync.JsonStr(shot, "docType");
            bool isReturn = string.Equals(docType, "return", StringComparison.OrdinalIgnoreCase);
            // The total is taken as an absolute value, so a return stored with a negative total
            // still subtracts its magnitude from web revenue and adds it to TaxRet.
            double total = Math.Abs(RptNum(ShopTicketSync.JsonBare(shot, "total")));

            // Venta de tienda web: va a su cajita aparte, no a la caja.
            if (ShopTicketSync.IsWebSale(full))
            {
                if (isReturn) { d.WebRefund += total; d.WebRev -= total; }
                else { d.WebN++; d.WebRev += total; }
                return; // no toca totales de caja, vales, formas de pago ni productos
            }

            // A voucher issue is a non-return sale with a non-empty vale_issue; it skips VAT,
            // hourly counts and discounts but still counts payments and product lines.
            bool isVale = !isReturn && ShopTicketSync.JsonStr(shot, "vale_issue").Length > 0;

            // Agregado por dispositivo de origen: origin_device o, sin él,
            // "-"+origin_kind (o "host")+origin_till; sin clave válida, "__other".
            string odev = ShopTicketSync.JsonStr(full, "origin_device").Trim();
            string kindRaw = ShopTicketSync.JsonStr(full, "origin_kind").Trim().ToLowerInvariant();
            int tillRaw = (int)RptNum(ShopTicketSync.JsonBare(full, "origin_till"));
            // Example: no origin_device, origin_kind "PC" and origin_till 2 give "-pc2"; with none
            // of these fields the key is "-host". OffKey then cleans it and falls back to
            // "__other" if nothing is left.
            if (odev.Length == 0)
                odev = "-" + (kindRaw.Length > 0 ? kindRaw : "host") +
                    (tillRaw > 0 ? tillRaw.ToString(CultureInfo.InvariantCulture) : "");
            odev = OffKey(odev, "__other");
            OffAgg das = OffAggOf(d.Dev, odev);
            // The first non-empty kind and the first till between 1 and 9 seen for a device are
            // kept; later sales do not overwrite them.
            if (das.Kind.Length == 0 && kindRaw.Length > 0) das.Kind = kindRaw;
            if (das.Till <= 0 && tillRaw >= 1 && tillRaw <= 9) das.Till = tillRaw;

            // Agregado por cajero (cashier, user u operator).
            string cashier = ShopTicketSync.JsonStr(full, "cashier").Trim();
            if (cashier.Length == 0) cashier = ShopTicketSync.JsonStr(full, "user").Trim();
            if (cashier.Length == 0) cashier = ShopTicketSync.JsonStr(full, "operator").Trim();
            if (cashier.Length > 0) cashier = OffKey(cashier, "__other");
            // Cashier aggregates are keyed by the lowercased name, so spellings that differ only
            // in case merge, while Kind keeps the first spelling seen; sales with no cashier field
            // skip this aggregate.
            OffAgg uas = cashier.Length > 0 ? OffAggOf(d.User, cashier.ToLowerInvariant()) : null;
            if (uas != null && uas.Kind.Length == 0) uas.Kind = cashier;

            // Reparto del total por forma de pago: día, dispositivo, cajero y una suma
            // propia de esta venta.
            ShopTicketSync.AddSalePayParts(d.All.Pay, shot, null);
            ShopTicketSync.AddSalePayParts(das.Pay, shot, null);
            if (uas != null) ShopTicketSync.AddSalePayParts(uas.Pay, shot, null);
            // smr receives only this sale's split, so refunds, voucher use and cash sent to the
            // host are measured per sale.
            ShopTicketSync.DayCashSum smr = OffNewSum();
            ShopTicketSync.AddSalePayParts(smr, shot, null);
            // efectivo aportado al host desde un PC (wh_cash_host=1)
            if (kindRaw == "pc" && Math.Abs(smr.Cash) > 0.001
                && ShopTicketSync.JsonBare(full, "wh_cash_host").Trim() == "1")
            {
                das.CashToHost += smr.Cash;
                das.NCashToHost += smr.NCash;
            }

            if (isReturn)
            {
                // Refund parts go to the day and device; if the VAT breakdown fails, the absolute
                // total joins TaxRet.
                OffAddRefund(d.All, smr);
                OffAddRefund(das, smr);
                if (!OffAddIvaMx(d, full))
                    d.TaxRet += total;
            }
            else
            {
                // Voucher use is counted once per sale, with that sale's voucher amount.
                if (Math.Abs(smr.Voucher) > 0.001)
                {
                    d.All.UsedVoucher += smr.Voucher; d.All.UsedVoucherN++;
                    das.UsedVoucher += smr.Voucher; das.UsedVoucherN++;
                }
                if (!isVale)
                {
                    // IVA desglosado por tipo; sin desglose se acumula el total.
                    if (!OffAddIvaMx(d, full))
                        d.TaxSale += total;
                    string ca2 = ShopTicketSync.JsonStr(shot, "created_at");
                    if (ca2.Length == 0) ca2 = ShopTicketSync.JsonStr(shot, "createdAt");
                    // The hour comes from characters 11 and 12 of the timestamp: "14" there adds
                    // one sale and the signed total to slot 14; anything that does not parse to
                    // 0..23 skips the hourly counts.
                    if (ca2.Length >= 13 && int.TryParse(ca2.Substring(11, 2),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out int hh) && hh >= 0 && hh < 24)
                    {
                        d.HourN[hh]++;
                        d.HourAmt[hh] += RptNum(ShopTicketSync.JsonBare(shot, "total"));
                    }
                }
            }

            // Líneas de producto: cantidad, importe y descuento de la línea; en
            // devoluciones cantidad e importe van en negativo.
            if (ioff < 0) return;
            List<string> items = new List<string>();
            InsEachItem(full.Substring(ioff, il - ioff), items);

            double ventaDisc = 0d;
            for (int ix = 0; ix < items.Count; ix++)
            {
                string it = items[ix];
                double qty = RptNum(ShopTicketSync.JsonBare(it, "quantity"));
                double sub = RptNum(ShopTicketSync.JsonBare(it, "subtotal"));
                // Discounts use the original unsigned values and are taken only for ordinary
                // sales.
                if (!isReturn && !isVale) ventaDisc += OffLineDisc(it, qty, sub);

                if (isReturn) { qty = -Math.Abs(qty); sub = -Math.Abs(sub); }

                string pid = ShopTicketSync.JsonBare(it, "product_id").Trim();
                // A product id of "0" or "null" counts as absent.
                if (pid == "0" || pid == "null") pid = "";
                string bc = ShopTicketSync.JsonStr(it, "barcode").Trim().ToLowerInvariant();

                string nm = ShopTicketSync.JsonStr(it, "product_name");
                // Example keys: id "12" with no barcode gives "12|"; with neither id nor barcode
                // the key is "~" plus the trimmed lowercased name, so lines with the same name
                // merge.
                string key = pid.Length > 0 || bc.Length > 0 ? pid + "|" + bc : "~" + nm.Trim().ToLowerInvariant();
                OffProd p; if (!d.Prods.TryGetValue(key, out p)) { p = new OffProd(); p.Id = pid; p.Bc = bc; d.Prods[key] = p; }
                p.Qty += qty; p.Amt += sub; p.Lines++;

                d.All.Items += qty; das.Items += qty;
            }

            // Line discounts are summed first so that DiscN counts discounted sales, not
            // discounted lines.
            if (ventaDisc > 0.001)
            {
                d.All.Disc += ventaDisc; d.All.DiscN++;
                das.Disc += ventaDisc; das.DiscN++;
            }
        }

        /// <summary>
        /// Refund parts are added as magnitudes whatever sign the payment split carries.
        /// </summary>
        private static void OffAddRefund(OffAgg a, ShopTicketSync.DayCashSum me)
        {
            a.RefCash += Math.Abs(me.Cash); a.RefCard += Math.Abs(me.Card); a.RefBizum += Math.Abs(me.Bizum); a.RefVoucher += Math.Abs(me.Voucher);
        }

        // Descuento de la línea respecto al precio original:
        //   1) Si orig_price por la cantidad supera el importe de la línea → la diferencia.
        //   2) Si trae porcentaje "discount": sobre orig_price o, si no hay, sobre el
        //      precio de lista deducido de unit_price.
        private static double OffLineDisc(string it, double qty, double sub)
        {
            // Lines mentioning neither field return 0 without parsing. Example: orig 10, qty 3,
            // subtotal 25 gives 30 - 25 = 5. With no positive difference, discount 20 on orig 10
            // and qty 2 gives 4. Without orig, unit 8 and discount 20 give list price 10, so 2 per
            // unit. Discounts of 100 or more skip that last path, whose divisor would be zero or
            // negative.
            if (it.IndexOf("orig_price", StringComparison.Ordinal) < 0
                && it.IndexOf("discount", StringComparison.Ordinal) < 0)
                return 0d;

            double orig = RptNum(ShopTicketSync.JsonBare(it, "orig_price"));
            double unit = RptNum(ShopTicketSync.JsonBare(it, "unit_price"));

            if (orig > 0 && qty > 0)
            {
                double lineEstimated = Math.Round(orig * qty, 2, MidpointRounding.AwayFromZero);
                // Si el ticket lleva subtotal propio, manda; si no, se estima por unidad.
                double lineActual = sub > 0 ? sub
                    : Math.Round(unit * qty, 2, MidpointRounding.AwayFromZero);
                double disc = Math.Round(lineEstimated - lineActual, 2,
                    MidpointRounding.AwayFromZero);
                if (disc > 0.001) return disc;
            }

            double d = RptNum(ShopTicketSync.JsonBare(it, "discount"));
            if (d > 0 && orig > 0 && qty > 0)
                return Math.Round(orig * qty * d / 100.0, 2,
                    MidpointRounding.AwayFromZero);

            if (d > 0 && unit > 0 && qty > 0 && d < 100)
            {
                double precioLista = unit / (1.0 - d / 100.0);
                return Math.Round((precioLista - unit) * qty, 2,
                    MidpointRounding.AwayFromZero);
            }
            return 0d;
        }

        // ── Catálogo (lazy) para rehidratar ventas ───────────────

        private OffCtx OffBuildCtx(ICollection<OffDay> days)
        {
            // Returns null when the product index cannot be made ready, so callers must handle a
            // missing context. Products are collected once per report key across all days, the
            // first OffProd seen supplying id and barcode. Lookups run in batches of 2000 while
            // _prodIdxLock is held. Products not found, marked Gone, or with neither id nor
            // barcode get no ProdOf entry.
            try { EnsureProductIndex(); } catch { }
            if (!_prodIdxReady || _prodById == null) return null;

            var ctx = new OffCtx();

            // Solo se buscan los productos distintos de los días pedidos, por tandas de
            // 2000 con el índice bloqueado.
            var keys = new Dictionary<string, OffProd>(StringComparer.Ordinal);
            foreach (var od in days) foreach (var kv in od.Prods) if (!keys.ContainsKey(kv.Key)) keys[kv.Key] = kv.Value;
            var lk = new List<string>(keys.Keys);
            int pos = 0;
            while (pos < lk.Count)
            {
                int hasta = Math.Min(lk.Count, pos + 2000);
                lock (_prodIdxLock)
                {
                for (; pos < hasta; pos++)
                {
                    OffProd kp = keys[lk[pos]];
                    if (kp.Id.Length == 0 && kp.Bc.Length == 0) continue;
                    ProdLite lit = null;
                    try { lit = FindProdLiteLocked(kp.Bc, kp.Id); } catch { lit = null; }
                    if (lit != null && !lit.Gone) ctx.ProdOf[lk[pos]] = lit;
                }
                }
                Thread.Sleep(0);  // cede el núcleo entre tandas, fuera del lock
            }

            // The name of the supplier whose code is "00" comes from the suppliers store; if the
            // file is missing or unreadable, or has no such entry, a fixed fallback name is used.
            ctx.Sup = InsSuppliers();
            try
            {
                string sf = SuppliersStoreFile();
                if (File.Exists(sf))
                {
                    List<string> ls = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(sf), "suppliers");
                    for (int i = 0; ls != null && i < ls.Count; i++)
                        if (string.Equals(PrinterBridge.JsonStr(ls[i], "code").Trim(), "00",
                                StringComparison.Ordinal))
                        {
                            ctx.Sup00Name = PrinterBridge.JsonStr(ls[i], "name").Trim();
                            break;
                        }
                }
            }
            catch { }
            if (ctx.Sup00Name.Length == 0) ctx.Sup00Name = "未分配供应商";

            // The loaders each fill their own part of ctx; settings also set the static OffIvaShop
            // read by OffAddIvaMx, so it affects sales aggregated after this call.
            OffLoadInvoices(ctx);
            OffLoadVouchers(ctx);
            OffLoadSettings(ctx);
            OffLoadUsers(ctx);
            OffLoadPeers(ctx);
            return ctx;
        }

        /// <summary>
        /// Counts invoices per creation day into InvByDay as {count, summed total}. File entries
        /// come before live ones and numbers are deduplicated case-insensitively, so a live invoice
        /// whose number is already in the file is skipped; invoices without a number are all
        /// counted. If the file cannot be read, only live invoices are used.
        /// </summary>
        private void OffLoadInvoices(OffCtx ctx)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var all = new List<string>();
            try
            {
                string f = Path.Combine(StoreDir(), "invoices.json");
                if (File.Exists(f))
                {
                    List<string> ls = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(f), "invoices");
                    if (ls != null) all.AddRange(ls);
                }
            }
            catch { }
            // The live list is copied under _liveLock so the loop below runs without holding it.
            lock (_liveLock) all.AddRange(_liveInvoices);

            for (int i = 0; i < all.Count; i++)
            {
                string full = all[i];
                if (string.IsNullOrEmpty(full)) continue;
                string num = ShopTicketSync.JsonStr(full, "invoice_number").Trim();
                if (num.Length > 0 && !seen.Add(num)) continue; // dedupe por número

                string ca = ShopTicketSync.JsonStr(full, "created_at");
                if (ca.Length < 10) continue;
                string ymd = ca.Substring(0, 10);
                double[] arr;
                if (!ctx.InvByDay.TryGetValue(ymd, out arr)) { arr = new double[2]; ctx.InvByDay[ymd] = arr; }
                arr[0] += 1;
                arr[1] += RptNum(ShopTicketSync.JsonBare(full, "total"));
            }
        }

        /// <summary>
        /// Counts vouchers per creation day into VouByDay as {count, summed absolute amount}, file
        /// entries first and codes deduplicated case-insensitively. The code is claimed before the
        /// origin check, so a voucher with origin "change" still blocks a later entry with the same
        /// code.
        /// </summary>
        private void OffLoadVouchers(OffCtx ctx)
        {
            var seenVou = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var allVou = new List<string>();
            try
            {
                string f = VouchersStoreFile();
                if (File.Exists(f))
                {
                    List<string> ls = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(f), "vouchers");
                    if (ls != null) allVou.AddRange(ls);
                }
            }
            catch { }
            lock (_liveLock) allVou.AddRange(_liveVouchers);

            for (int i = 0; i < allVou.Count; i++)
            {
                string full = allVou[i];
                if (string.IsNullOrEmpty(full)) continue;
                // dedupe por código del vale
                string vc = ShopTicketSync.JsonStr(full, "code").Trim();
                if (vc.Length > 0 && !seenVou.Add(vc)) continue;
                // Vale nacido de OTRO vale (origin=change): no se cuenta como vale nuevo.
                if (string.Equals(ShopTicketSync.JsonStr(full, "origin"), "change",
                        StringComparison.OrdinalIgnoreCase)) continue;
                string ca = ShopTicketSync.JsonStr(full, "created_at");
                if (ca.Length < 10) continue;
                string ymd = ca.Substring(0, 10);
                double[] arr;
                if (!ctx.VouByDay.TryGetValue(ymd, out arr)) { arr = new double[2]; ctx.VouByDay[ymd] = arr; }
                arr[0] += 1;
                arr[1] += Math.Abs(RptNum(ShopTicketSync.JsonBare(full, "amount")));
            }
        }

        /// <summary>
        /// Reads ivaRate, using it only when strictly between 0 and 100: 21.4 sets IvaRate to 21.4
        /// and OffIvaShop to 21. Then reads deviceTills, where each entry is an object with kind, n
        /// and name or a bare value taken as n, storing Tills[key] = {kind, n, cleaned name}. Any
        /// exception ends loading and keeps the entries already added.
        /// </summary>
        private void OffLoadSettings(OffCtx ctx)
        {
            try
            {
                string sf = ShopSettingsFile();
                string json = StoreFile.ReadText(sf);
                if (json == null) return;

                double rate = RptNum(ShopTicketSync.JsonBare(json, "ivaRate"));
                if (rate > 0 && rate < 100) ctx.IvaRate = rate;

                // El IVA de referencia de la tienda (el de SmIva y el del TPV)
                if (rate > 0 && rate < 100) OffIvaShop = (int)Math.Round(rate);

                // A leading BOM is removed so index-based member parsing starts at the JSON
                // itself.
                if (json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);

                List<DnMember> top;
                int root = DnSettingsOpen(json, out top);
                if (root < 0) return;
                DnMember m = DnFind(top, "deviceTills");
                if (m == null || json[m.ValStart] != '{') return;
                List<DnMember> tills = DnMembers(json, m.ValStart);
                if (tills == null) return;
                for (int i = 0; i < tills.Count; i++)
                {
                    DnMember e = tills[i];
                    string kind = ""; string n = ""; string name = "";
                    if (json[e.ValStart] == '{')
                    {
                        string inner = json.Substring(e.ValStart, e.ValEnd - e.ValStart);
                        List<DnMember> fields = DnMembers(inner, 0);
                        DnMember mk = DnFind(fields, "kind");
                        DnMember mn = DnFind(fields, "n");
                        DnMember mnm = DnFind(fields, "name");
                        if (mk != null && inner[mk.ValStart] == '"') DnReadString(inner, mk.ValStart, out kind);
                        if (mn != null) n = inner.Substring(mn.ValStart, mn.ValEnd - mn.ValStart).Trim();
                        if (mnm != null && inner[mnm.ValStart] == '"') DnReadString(inner, mnm.ValStart, out name);
                    }
                    else
                    {
                        n = json.Substring(e.ValStart, e.ValEnd - e.ValStart).Trim();
                    }
                    ctx.Tills[e.Key] = new[] { kind ?? "", n ?? "", DevNameClean(name ?? "") };
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps each username to its displayName, falling back to name; users with neither are left
        /// out, and a repeated username overwrites the earlier entry.
        /// </summary>
        private void OffLoadUsers(OffCtx ctx)
        {
            try
            {
                string uf = UsersFile();
                if (!File.Exists(uf)) return;
                List<string> ls = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(uf), "users");
                for (int i = 0; ls != null && i < ls.Count; i++)
                {
                    string un = ShopTicketSync.JsonStr(ls[i], "username").Trim();
                    if (un.Length == 0) continue;
                    string dn = ShopTicketSync.JsonStr(ls[i], "displayName").Trim();
                    if (dn.Length == 0) dn = ShopTicketSync.JsonStr(ls[i], "name").Trim();
                    if (dn.Length > 0) ctx.UserNames[un] = dn;
                }
            }
            catch { }
        }
    }
}
