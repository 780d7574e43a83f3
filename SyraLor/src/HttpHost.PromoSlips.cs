/*
 * Stores promo coupons and a tiered gift-voucher setting as JSON files in the store directory,
 * serves both through GET and POST handlers, and publishes QR-enabled promo sheets to a remote
 * offer web service on a timer. The coupon and voucher handlers read the whole file, change the
 * in-memory copy under PromoSlipLock or ValeGiftLock, and rewrite the full document through
 * WriteAtomic. Kick, Boot and Touch all feed OfferWebSchedule, which re-arms one shared one-shot
 * timer; OfferWebTick runs OfferWebFlush and picks the next due time from its result. Flush
 * snapshots sheets under PromoSheetLock and makes its network calls outside that lock, sending
 * only payloads whose SHA-256 differs from the saved state map.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Cupones: archivo propio promo-slips.json.
        private string PromoSlipFile() { return Path.Combine(StoreDir(), "promo-slips.json"); }

        /// <summary>
        /// Builds one slip from the text of a single JSON object. Code and sheet are trimmed,
        /// upper-cased and cut to 40 characters, and at is cut to 32. Sale is cut to 40 but not
        /// trimmed, and from and until go through PromoDiskDay.
        /// </summary>
        private static PromoSlip ParseSlipObject(string obj)
        {
            PromoSlip s = new PromoSlip();
            string rawCode = (PrinterBridge.JsonStr(obj, "code") ?? "").Trim().ToUpperInvariant();
            // A blank code leaves Code at the PromoSlip default, and ReadPromoSlips drops any slip
            // whose Code ends up null or empty.
            if (rawCode.Length > 0) s.Code = rawCode.Length > 40 ? rawCode.Substring(0, 40) : rawCode;
            string sheet = (PrinterBridge.JsonStr(obj, "sheet") ?? "").Trim().ToUpperInvariant();
            if (sheet.Length > 0) s.Sheet = sheet.Length > 40 ? sheet.Substring(0, 40) : sheet;
            s.From = PromoDiskDay(PrinterBridge.JsonStr(obj, "from"));
            s.Until = PromoDiskDay(PrinterBridge.JsonStr(obj, "until"));
            string at = PrinterBridge.JsonStr(obj, "at") ?? "";
            if (at.Length > 32) at = at.Substring(0, 32);
            s.At = at;
            string sale = PrinterBridge.JsonStr(obj, "sale") ?? "";
            if (sale.Length > 40) sale = sale.Substring(0, 40);
            s.Sale = sale;
            string usedBare = ShopTicketSync.JsonBare(obj, "used");
            // Only the exact bare token true marks the slip as used; any other value reads as
            // unused.
            s.Used = usedBare == "true";
            return s;
        }

        // Obtiene la lista de cupones y trata ausente o ilegible con distinto signo.
        private bool ReadPromoSlips(out bool missing, out bool failed, out List<PromoSlip> slips)
        {
            // A missing file returns true with an empty list, so callers treat it as zero coupons
            // rather than an error.
            missing = false;
            failed = false;
            slips = new List<PromoSlip>();
            string file = PromoSlipFile();
            if (!File.Exists(file)) { missing = true; return true; }
            byte[] raw;
            try { raw = File.ReadAllBytes(file); } catch { failed = true; return false; }
            // A file under 2 bytes cannot hold a JSON object, so it counts as unreadable and not
            // as empty.
            if (raw == null || raw.Length < 2) { failed = true; return false; }
            string text;
            try { text = Encoding.UTF8.GetString(raw); } catch { failed = true; return false; }
            // Without a literal "slips" key the file is reported as failed instead of empty. The
            // POST handler then refuses to write, so a damaged file is never overwritten by a
            // fresh list.
            if (text.IndexOf("\"slips\"", StringComparison.Ordinal) < 0) { failed = true; return false; }
            // Objects are pulled from the raw bytes; the decoded text is used only for the key
            // check above.
            List<string> objs = ShopTicketSync.ObjectsInArray(raw, "slips");
            for (int i = 0; i < objs.Count; i++)
            {
                PromoSlip s = ParseSlipObject(objs[i]);
                if (s != null && !string.IsNullOrEmpty(s.Code)) slips.Add(s);
            }
            return true;
        }

        /// <summary>
        /// Serializes every field in a fixed order and writes null strings as "". A null slip
        /// serializes as a default PromoSlip.
        /// </summary>
        private string SlipOneJson(PromoSlip slip)
        {
            if (slip == null) slip = new PromoSlip();
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"code\":").Append(JsonQuote(slip.Code ?? ""));
            sb.Append(",\"sheet\":").Append(JsonQuote(slip.Sheet ?? ""));
            sb.Append(",\"from\":").Append(JsonQuote(slip.From ?? ""));
            sb.Append(",\"until\":").Append(JsonQuote(slip.Until ?? ""));
            sb.Append(",\"at\":").Append(JsonQuote(slip.At ?? ""));
            sb.Append(",\"sale\":").Append(JsonQuote(slip.Sale ?? ""));
            sb.Append(",\"used\":").Append(slip.Used ? "true" : "false");
            sb.Append('}');
            return sb.ToString();
        }

        private void WritePromoSlips(List<PromoSlip> slips)
        {
            // Guarda de vacío: la lista vacía nunca se persiste.
            if (slips == null || slips.Count == 0) return;
            // The {"slips":[...]} shape is exactly what ReadPromoSlips checks for and splits back
            // into objects.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"slips\":[");
            for (int i = 0; i < slips.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(SlipOneJson(slips[i]));
            }
            sb.Append("]}");
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            if (body.Length == 0) return;
            WriteAtomic(PromoSlipFile(), body);
        }

        // Lista de cupones en JSON; one agrega un cupon aparte.
        private string SlipsJson(List<PromoSlip> slips, PromoSlip one)
        {
            // total counts only the list; the extra slip passed as one is reported separately and
            // not counted.
            if (slips == null) slips = new List<PromoSlip>();
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"total\":").Append(slips.Count);
            if (one != null)
            {
                sb.Append(",\"slip\":").Append(SlipOneJson(one));
            }
            sb.Append(",\"slips\":[");
            for (int i = 0; i < slips.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(SlipOneJson(slips[i]));
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // Codigo nuevo unico. Colision improbable, igual se evita repitiendo.
        private static string NewSlipCode(List<PromoSlip> slips, string sheet)
        {
            // The sheet's own code is placed in the taken set, so a coupon code never equals its
            // sheet code, compared case-insensitively.
            Dictionary<string, int> used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(sheet)) used[sheet] = 1;
            if (slips != null)
                for (int i = 0; i < slips.Count; i++)
                    if (slips[i] != null && !string.IsNullOrEmpty(slips[i].Code)) used[slips[i].Code] = 1;
            // Up to 8 candidates are checked against the taken set; if all 8 collide, a ninth code
            // is returned without a check.
            for (int t = 0; t < 8; t++)
            {
                string c = NewPromoCode();
                if (!used.ContainsKey(c)) return c;
            }
            return NewPromoCode();
        }

        /// <summary>
        /// Linear, case-insensitive search that returns the first matching index, or -1 for a null
        /// list, an empty code or no match.
        /// </summary>
        private static int FindSlip(List<PromoSlip> slips, string code)
        {
            if (slips == null || string.IsNullOrEmpty(code)) return -1;
            for (int i = 0; i < slips.Count; i++)
                if (slips[i] != null && string.Equals(slips[i].Code, code, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // GET /api/promoslips. Sin parametros sirven todos, con sale solo los del pedido
        // y con code uno solo.
        private HttpRes HandlePromoSlipsGet(HttpReq req)
        {
            // The code is upper-cased to match the stored form, although FindSlip compares
            // case-insensitively anyway.
            string reqCode = (QueryVal(req != null ? req.Path : "", "code") ?? "").Trim().ToUpperInvariant();
            bool missing, failed;
            List<PromoSlip> slips;
            // The lock covers only the read. Filtering and serialization then work on this call's
            // own list.
            lock (PromoSlipLock) { ReadPromoSlips(out missing, out failed, out slips); }
            // A read failure is answered with HTTP 200 and ok:false, not with an HTTP error
            // status.
            if (failed) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
            if (reqCode.Length > 0)
            {
                int i = FindSlip(slips, reqCode);
                // An unknown code returns ok:true with no slip field, so callers must test for
                // slip to tell a miss.
                if (i < 0) return Json(200, "{\"ok\":true}");
                return Json(200, "{\"ok\":true,\"slip\":" + SlipOneJson(slips[i]) + "}");
            }
            // The sale filter applies only when no code was given; code lookup takes precedence.
            string sale = (QueryVal(req != null ? req.Path : "", "sale") ?? "").Trim();
            if (sale.Length > 0)
                slips = slips.FindAll(delegate(PromoSlip s) { return s != null && string.Equals((s.Sale ?? ""), sale, StringComparison.OrdinalIgnoreCase); });
            return Json(200, SlipsJson(slips, null));
        }

        // POST /api/promoslips. issue crea un cupon nuevo con code aleatorio para la hoja.
        // use lo canjea con una sola escritura atomica bajo el mismo lock.
        // Un cupon ya usado no se vuelve a escribir y vale una sola vez.
        private HttpRes HandlePromoSlipsPost(HttpReq req)
        {
            // Bodies must be 2 to 8192 bytes. Smaller ones cannot hold an object and larger ones
            // are refused before decoding.
            if (req == null || req.Body == null || req.Body.Length < 2) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            if (req.Body.Length > 8192) return Json(400, "{\"ok\":false,\"error\":\"large\"}");
            string body;
            try { body = Encoding.UTF8.GetString(req.Body); }
            catch { return Json(400, "{\"ok\":false,\"error\":\"body\"}"); }
            bool doIssue = ShopTicketSync.JsonBare(body, "issue") == "true";
            bool doUse = ShopTicketSync.JsonBare(body, "use") == "true";
            // If both flags are true, the use branch runs and returns first, so nothing is issued.
            if (!doIssue && !doUse) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
            lock (PromoSlipLock)
            {
                bool missing, failed;
                List<PromoSlip> slips;
                // Read, change and write all happen inside one lock. A second redemption of the
                // same code therefore sees Used already true.
                ReadPromoSlips(out missing, out failed, out slips);
                if (failed) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
                if (slips == null) slips = new List<PromoSlip>();
                if (doUse)
                {
                    string code = (PrinterBridge.JsonStr(body, "code") ?? "").Trim().ToUpperInvariant();
                    int u = FindSlip(slips, code);
                    if (u < 0) return Json(200, "{\"ok\":false,\"error\":\"code\"}");
                    // Redeeming a used slip still returns ok:true with used:true and skips the
                    // write; callers detect reuse from the used field.
                    if (!slips[u].Used)
                    {
                        slips[u].Used = true;
                        WritePromoSlips(slips);
                    }
                    return Json(200, "{\"ok\":true,\"slip\":" + SlipOneJson(slips[u]) + "}");
                }
                // Emite: el experto trae hoja y fechas del back.
                string sheet = (PrinterBridge.JsonStr(body, "sheet") ?? "").Trim().ToUpperInvariant();
                // Issuing requires the sheet code to pass PromoCodeLong; otherwise the reply
                // carries error code.
                if (!PromoCodeLong(sheet)) return Json(200, "{\"ok\":false,\"error\":\"code\"}");
                PromoSlip one = new PromoSlip();
                one.Code = NewSlipCode(slips, sheet);
                one.Sheet = sheet;
                one.From = PromoDiskDay(PrinterBridge.JsonStr(body, "from"));
                one.Until = PromoDiskDay(PrinterBridge.JsonStr(body, "until"));
                // The local-time stamp is 19 characters long, which fits the 32-character cap
                // ParseSlipObject applies when reading.
                one.At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                string sale = PrinterBridge.JsonStr(body, "sale") ?? "";
                if (sale.Length > 40) sale = sale.Substring(0, 40);
                one.Sale = sale;
                one.Used = false;
                // New slips go to the front, so the file and the listings show the newest first.
                slips.Insert(0, one);
                WritePromoSlips(slips);
                // webLive indica si la oferta web de la hoja ya esta publicada; si no, se empuja la publicacion.
                string web = (PrinterBridge.JsonStr(body, "web") ?? "").Trim().ToLowerInvariant();
                // Live means the web code is already a key in the saved publish state. A
                // well-formed code that is not yet live triggers a rate-limited publish run.
                bool webLive = OfferWebIsLive(web);
                if (!webLive && OfferWebCodeOk(web)) OfferWebKick();
                return Json(200, "{\"ok\":true,\"webLive\":" + (webLive ? "true" : "false") + ",\"slip\":" + SlipOneJson(one) + "}");
            }
        }

        private string ValeGiftFile() { return Path.Combine(StoreDir(), "vale-gift.json"); }

        /// <summary>
        /// Returns the fallback for null, empty, unparseable, NaN, infinite or negative input. For
        /// example "-5" gives the fallback and "12.5" gives 12.5.
        /// </summary>
        private static double PromoNonNeg(string bare, double fallback)
        {
            if (bare == null || bare.Length == 0) return fallback;
            double v;
            if (!double.TryParse(bare, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return fallback;
            if (double.IsNaN(v) || double.IsInfinity(v) || v < 0) return fallback;
            return v;
        }

        /// <summary>
        /// Rounds to two decimals with halves away from zero. For example 0.125 becomes 12.5, then
        /// 13, then 0.13, and 3.456 becomes 345.6, then 346, then 3.46.
        /// </summary>
        private static double ValeCents(double v)
        {
            return Math.Round(v * 100, MidpointRounding.AwayFromZero) / 100;
        }

        // Redondea a centavos y ordena la serie de menor a mayor minimo. Un minimo tardio se inserta
        // en su sitio y uno que ya existe prevalece, asi un duplicado no desplaza los demas.
        private static List<ValeTier> ValeNormTiers(List<ValeTier> list)
        {
            // Keeps at most 20 tiers and drops null, non-positive or infinite ones. For example,
            // mins 50, 20, 50, 100 in that order give 50, then 20 inserted before it, then the
            // second 50 skipped as a duplicate, then 100 appended, ending as 20, 50, 100.
            List<ValeTier> res = new List<ValeTier>();
            if (list == null) return res;
            for (int i = 0; i < list.Count && res.Count < 20; i++)
            {
                ValeTier t = list[i];
                if (t == null) continue;
                double min = ValeCents(t.Min);
                double amount = ValeCents(t.Amount);
                // A NaN fails min > 0 and is dropped. Infinity passes that test, so it is checked
                // on its own.
                if (!(min > 0 && amount > 0) || double.IsInfinity(min) || double.IsInfinity(amount)) continue;
                bool dup = false;
                int at = res.Count;
                for (int k = 0; k < res.Count; k++)
                {
                    // Mins within 0.001 count as equal after rounding to cents, and the earlier
                    // tier is kept.
                    if (Math.Abs(res[k].Min - min) < 0.001) { dup = true; break; }
                    // at records the first existing tier with a larger min, which keeps res sorted
                    // by min in ascending order.
                    if (at == res.Count && res[k].Min > min) at = k;
                }
                if (dup) continue;
                ValeTier n = new ValeTier();
                n.Min = min;
                n.Amount = amount;
                res.Insert(at, n);
            }
            return res;
        }

        private static bool ValeHasTiers(string text)
        {
            return ValeTiersAt(text) >= 0;
        }

        // Posicion de "tiers" cuando le sigue un arreglo; -1 si no hay.
        private static int ValeTiersAt(string text)
        {
            if (string.IsNullOrEmpty(text)) return -1;
            int key = text.IndexOf("\"tiers\"", StringComparison.Ordinal);
            if (key < 0) return -1;
            // 7 is the length of the quoted key, so p starts just past it. Only the first
            // occurrence of the key is examined.
            int p = key + 7;
            while (p < text.Length && char.IsWhiteSpace(text[p])) p++;
            if (p >= text.Length || text[p] != ':') return -1;
            p++;
            while (p < text.Length && char.IsWhiteSpace(text[p])) p++;
            if (p >= text.Length || text[p] != '[') return -1;
            return key;
        }

        // Texto sin el arreglo tiers, para leer los campos del nivel superior.
        private static string ValeTopText(string text)
        {
            int key = ValeTiersAt(text);
            if (key < 0) return text ?? "";
            // Walks the array with a bracket depth count while skipping string contents, including
            // escaped characters, so brackets inside strings do not end the scan early.
            int open = text.IndexOf('[', key);
            int depth = 0;
            bool inStr = false;
            for (int i = open; i < text.Length; i++)
            {
                char ch = text[i];
                if (inStr)
                {
                    if (ch == '\\') i++;
                    else if (ch == '"') inStr = false;
                }
                else if (ch == '"') inStr = true;
                else if (ch == '[') depth++;
                else if (ch == ']')
                {
                    depth--;
                    // The key and its array are cut out; a comma may be left over, but that does
                    // not affect the later key lookups.
                    if (depth == 0) return text.Substring(0, key) + text.Substring(i + 1);
                }
            }
            // An unclosed array cuts everything from the key onward.
            return text.Substring(0, key);
        }

        private static List<ValeTier> ValeTiersIn(byte[] raw)
        {
            List<ValeTier> list = new List<ValeTier>();
            List<string> objs = ShopTicketSync.ObjectsInArray(raw, "tiers");
            // Reads at most 200 objects. A missing or invalid min or amount becomes 0, and
            // ValeNormTiers then drops that tier.
            for (int i = 0; i < objs.Count && i < 200; i++)
            {
                ValeTier t = new ValeTier();
                t.Min = PromoNonNeg(ShopTicketSync.JsonBare(objs[i], "min"), 0);
                t.Amount = PromoNonNeg(ShopTicketSync.JsonBare(objs[i], "amount"), 0);
                list.Add(t);
            }
            return ValeNormTiers(list);
        }

        // Sello de Vale gift con escalones. El campo tiers ausente se lee con la serie de escalon unico
        // armada con min y monto planos.
        private bool ReadValeGift(out bool missing, out bool failed, out bool on, out double min, out double amount, out string from, out string until, out List<ValeTier> tiers)
        {
            missing = false;
            failed = false;
            on = false;
            min = 0;
            amount = 0;
            from = "";
            until = "";
            tiers = new List<ValeTier>();
            string file = ValeGiftFile();
            // A missing file returns true with everything off or zero and an empty tier list.
            if (!File.Exists(file)) { missing = true; return true; }
            byte[] raw;
            try { raw = File.ReadAllBytes(file); } catch { failed = true; return false; }
            if (raw == null || raw.Length < 2) { failed = true; return false; }
            string text;
            try { text = Encoding.UTF8.GetString(raw); } catch { failed = true; return false; }
            // Campos planos en el nivel superior; la serie va en tiers.
            string top = ValeTopText(text);
            on = ShopTicketSync.JsonBare(top, "on") == "true";
            min = PromoNonNeg(ShopTicketSync.JsonBare(top, "min"), 0);
            amount = PromoNonNeg(ShopTicketSync.JsonBare(top, "amount"), 0);
            from = PromoDiskDay(PrinterBridge.JsonStr(top, "from"));
            until = PromoDiskDay(PrinterBridge.JsonStr(top, "until"));
            // Without a tiers array, the flat min and amount form a single tier. If either is 0,
            // normalization drops it and the list is empty.
            if (ValeHasTiers(text))
            {
                tiers = ValeTiersIn(raw);
            }
            else
            {
                List<ValeTier> one = new List<ValeTier>();
                ValeTier e = new ValeTier();
                e.Min = min;
                e.Amount = amount;
                one.Add(e);
                tiers = ValeNormTiers(one);
            }
            // Campos planos desde el primer escalon.
            if (tiers.Count > 0) { min = tiers[0].Min; amount = tiers[0].Amount; }
            return true;
        }

        /// <summary>
        /// Shared by the file writer and the response builder, so the stored file and the reply
        /// have the same fields; the reply only adds ok:true. Tiers are written as given, without
        /// normalizing.
        /// </summary>
        private static void ValeGiftBody(StringBuilder sb, bool on, double min, double amount, string from, string until, List<ValeTier> tiers)
        {
            if (min < 0) min = 0;
            if (amount < 0) amount = 0;
            sb.Append("\"on\":").Append(on ? "true" : "false");
            sb.Append(",\"min\":").Append(NumInv(min));
            sb.Append(",\"amount\":").Append(NumInv(amount));
            sb.Append(",\"from\":").Append(JsonQuote(from ?? ""));
            sb.Append(",\"until\":").Append(JsonQuote(until ?? ""));
            sb.Append(",\"tiers\":[");
            for (int i = 0; tiers != null && i < tiers.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"min\":").Append(NumInv(tiers[i].Min)).Append(",\"amount\":").Append(NumInv(tiers[i].Amount)).Append('}');
            }
            sb.Append(']');
        }

        private string ValeGiftJson(bool on, double min, double amount, string from, string until, List<ValeTier> tiers)
        {
            StringBuilder sb = new StringBuilder("{\"ok\":true,");
            ValeGiftBody(sb, on, min, amount, from, until, tiers);
            sb.Append('}');
            return sb.ToString();
        }

        private void WriteValeGift(bool on, double min, double amount, string from, string until, List<ValeTier> tiers)
        {
            StringBuilder sb = new StringBuilder("{");
            ValeGiftBody(sb, on, min, amount, from, until, tiers);
            sb.Append('}');
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            if (body.Length == 0) return;
            WriteAtomic(ValeGiftFile(), body);
        }

        private HttpRes HandleValeGiftGet()
        {
            bool missing, failed, on;
            double min, amount;
            string from, until;
            List<ValeTier> tiers;
            ReadValeGift(out missing, out failed, out on, out min, out amount, out from, out until, out tiers);
            if (failed) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
            return Json(200, ValeGiftJson(on, min, amount, from, until, tiers));
        }

        // Guarda el sello y devuelve los valores resueltos. Un body sin on se contesta con lo
        // guardado sin tocar el archivo, para no pisar on. Todo va bajo ValeGiftLock.
        private HttpRes HandleValeGiftPost(HttpReq req)
        {
            if (req == null || req.Body == null || req.Body.Length < 2) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            if (req.Body.Length > 8192) return Json(400, "{\"ok\":false,\"error\":\"large\"}");
            string body;
            try { body = Encoding.UTF8.GetString(req.Body); }
            catch { return Json(400, "{\"ok\":false,\"error\":\"body\"}"); }
            lock (ValeGiftLock)
            {
                bool missing, failed, curOn;
                double curMin, curAmt;
                string curFrom, curUntil;
                List<ValeTier> curTiers;
                bool readOk = ReadValeGift(out missing, out failed, out curOn, out curMin, out curAmt, out curFrom, out curUntil, out curTiers);
                // A missing file is not a failure: it yields defaults, and the post goes on to
                // create the file.
                if (failed || !readOk) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
                string top = ValeTopText(body);
                // Without an on key outside the tiers array, the stored values are returned and
                // the file is left untouched.
                if (top.IndexOf("\"on\"", StringComparison.Ordinal) < 0)
                    return Json(200, ValeGiftJson(curOn, curMin, curAmt, curFrom, curUntil, curTiers));
                string fromDisk;
                string untilDisk;
                ResolvePromoDays(top, curFrom, curUntil, out fromDisk, out untilDisk);
                string onb = ShopTicketSync.JsonBare(top, "on");
                bool on;
                // Only a bare true or false changes on; any other value keeps the stored setting.
                if (onb == "true") on = true; else if (onb == "false") on = false; else on = curOn;
                // A missing or invalid min or amount falls back to the stored value.
                double min = PromoNonNeg(ShopTicketSync.JsonBare(top, "min"), curMin);
                double amount = PromoNonNeg(ShopTicketSync.JsonBare(top, "amount"), curAmt);
                List<ValeTier> tiers;
                if (ValeHasTiers(body))
                {
                    // A tiers array in the request replaces the whole series, parsed from the raw
                    // body.
                    tiers = ValeTiersIn(req.Body);
                }
                else
                {
                    // Sin tiers en el POST, min y monto planos reemplazan al primer escalon.
                    tiers = new List<ValeTier>(curTiers);
                    // With stored tiers 20→2 and 50→6, a post of min 30, amount 3 gives 30→3 and
                    // 50→6. A post of min 60 gives 60→3 and 50→6, which normalizes to 50→6 and
                    // 60→3, so the flat values become 50 and 6 and not the posted ones.
                    bool same = tiers.Count > 0
                        && Math.Abs(ValeCents(min) - tiers[0].Min) < 0.001
                        && Math.Abs(ValeCents(amount) - tiers[0].Amount) < 0.001;
                    if (!same)
                    {
                        ValeTier e = new ValeTier();
                        e.Min = min;
                        e.Amount = amount;
                        if (tiers.Count > 0) tiers[0] = e; else tiers.Add(e);
                        tiers = ValeNormTiers(tiers);
                    }
                }
                // The flat fields always echo the first tier. A posted empty array zeroes them so
                // they cannot describe a tier that no longer exists.
                if (tiers.Count > 0) { min = tiers[0].Min; amount = tiers[0].Amount; }
                else if (ValeHasTiers(body)) { min = 0; amount = 0; }
                // The file is rewritten whenever on is present, even if no value changed.
                WriteValeGift(on, min, amount, fromDisk, untilDisk, tiers);
                return Json(200, ValeGiftJson(on, min, amount, fromDisk, untilDisk, tiers));
            }
        }

        internal static bool OfferWebCodeOk(string web)
        {
            // Valid codes are exactly 12 characters, each found in OfferWebAlphabet.
            if (string.IsNullOrEmpty(web) || web.Length != 12) return false;
            for (int i = 0; i < web.Length; i++)
                if (OfferWebAlphabet.IndexOf(web[i]) < 0) return false;
            return true;
        }

        internal static string NewOfferWebCode()
        {
            // Each of the 12 random bytes is mapped into the alphabet by modulo, so the result
            // always passes OfferWebCodeOk.
            byte[] rnd = new byte[12];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(rnd);
            }
            char[] chars = new char[12];
            for (int i = 0; i < 12; i++)
                chars[i] = OfferWebAlphabet[rnd[i] % OfferWebAlphabet.Length];
            return new string(chars);
        }

        internal bool OfferWebIsLive(string web)
        {
            if (!OfferWebCodeOk(web)) return false;
            // Any error while reading the state is reported as not live.
            try { return OfferWebReadState().ContainsKey(web); }
            catch { return false; }
        }

        // Un empujon por minuto como mucho.
        internal void OfferWebKick()
        {
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _offerWebKickTicks);
            // 600000000 ticks of 100 ns each make 60 seconds. A zero timestamp means no kick has
            // happened yet, so the first kick always runs.
            if (last != 0 && now - last < 600000000L) return;
            Interlocked.Exchange(ref _offerWebKickTicks, now);
            // A kick moves the shared timer to fire in 1 second, replacing any later due time.
            OfferWebSchedule(1000);
        }

        private void OfferWebBoot() { OfferWebSchedule(60000); }

        private void OfferWebTouch() { OfferWebSchedule(30000); }

        private void OfferWebSchedule(int dueMs)
        {
            try
            {
                // Data directories that IsSlaveDir flags never publish.
                if (YunImg.IsSlaveDir(_dataDir)) return;
                lock (_offerWebGate)
                {
                    // One timer is created lazily and then only re-armed. With an infinite period,
                    // each call sets the single next run and overrides the previous due time.
                    if (_offerWebTimer == null) _offerWebTimer = new System.Threading.Timer(OfferWebTick, null, dueMs, Timeout.Infinite);
                    else _offerWebTimer.Change(dueMs, Timeout.Infinite);
                }
            }
            catch { }
        }

        private void OfferWebTick(object state)
        {
            // If a tick is still running, this one backs off for 30 seconds instead of running a
            // second flush at the same time.
            if (Interlocked.Exchange(ref _offerWebBusy, 1) == 1)
            {
                OfferWebSchedule(30000);
                return;
            }
            int next = OfferWebPeriodMs;
            try
            {
                try
                {
                    // A failed or incomplete flush retries after 300000 ms, which is 5 minutes;
                    // success waits OfferWebPeriodMs.
                    if (!YunImg.IsSlaveDir(_dataDir)) next = OfferWebFlush() ? OfferWebPeriodMs : 300000;
                }
                catch (Exception ex)
                {
                    next = 300000;
                    try { BootLog.Mark("offer-web error " + ex.GetType().Name); } catch { }
                }
            }
            finally
            {
                // The busy flag is cleared before rescheduling, so the next tick can run.
                Interlocked.Exchange(ref _offerWebBusy, 0);
            }
            OfferWebSchedule(next);
        }

        // Pasada de rutina. Si algo no se pudo por red devuelve false para reintentar pronto, sin eso se duerme seis horas.
        internal bool OfferWebFlush()
        {
            // With no promo file there is nothing to publish, and the pass counts as complete.
            if (!File.Exists(PromoFile())) return true;
            // Acopio del corpus bajo el lock de promos. La red va fuera del lock.
            List<OfferWebSnap> snaps = new List<OfferWebSnap>();
            // Lists are copied into snapshots, so the network work below uses stable data while
            // sheets are edited.
            lock (PromoSheetLock)
            {
                bool miss, fail;
                List<PromoSheet> sheets;
                ReadPromoSheets(out miss, out fail, out sheets);
                if (fail || sheets == null) return false;
                for (int i = 0; i < sheets.Count; i++)
                {
                    PromoSheet sh = sheets[i];
                    // Only sheets with a valid web code and the Qr flag are published.
                    if (sh == null || !OfferWebCodeOk(sh.Web) || !sh.Qr) continue;
                    OfferWebSnap sn = new OfferWebSnap();
                    sn.Web = sh.Web;
                    sn.From = sh.From ?? "";
                    sn.Until = sh.Until ?? "";
                    sn.Member = sh.Member;
                    if (sh.Barcodes != null) sn.Barcodes.AddRange(sh.Barcodes);
                    if (sh.Prices != null) sn.Prices.AddRange(sh.Prices);
                    if (sh.Grps != null) sn.Grps.AddRange(sh.Grps);
                    if (sh.Cats != null) sn.Cats.AddRange(sh.Cats);
                    if (sh.Groups != null) sn.Groups.AddRange(sh.Groups);
                    snaps.Add(sn);
                }
            }
            // Ordinal string comparison follows date order only for this fixed yyyy-MM-dd shape,
            // so Until must be stored the same way.
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Dictionary<string, string> state = OfferWebReadState();
            Dictionary<string, string> desired = new Dictionary<string, string>(StringComparer.Ordinal);
            string shopBase = OfferWebShopJson();
            OfferWebCatNames cn = null;
            for (int i = 0; i < snaps.Count; i++)
            {
                OfferWebSnap sn = snaps[i];
                if (sn.Until.Length > 0 && string.CompareOrdinal(sn.Until, today) < 0) continue; // vencido no vuelve al desired
                // Category names are loaded only if at least one unexpired snapshot needs a
                // payload.
                if (cn == null) cn = OfferWebLoadCatNames();
                string json = OfferWebPayload(sn, shopBase, cn);
                // A null payload leaves the code out of desired, so a previously published one is
                // deleted below.
                if (json != null) desired[sn.Web] = json;
            }
            if (desired.Count == 0 && state.Count == 0 && !File.Exists(OfferWebKeyFile())) return true; // nada que publicar y nada en el limbo
            string key;
            string owner;
            // Without a key the pass returns false and retries on the short delay.
            if (!OfferWebKey(out key, out owner)) return false;
            bool complete = true;
            bool changed = false;
            List<string> foreign = new List<string>();
            foreach (KeyValuePair<string, string> kv in desired)
            {
                // The state maps each code to the hash of its last accepted payload, so unchanged
                // payloads are not sent again.
                string hash = Sha256Hex(Encoding.UTF8.GetBytes(kv.Value));
                string have;
                if (state.TryGetValue(kv.Key, out have) && have == hash) continue;
                int code;
                // 200 with ok records the hash. 409 marks the code as taken elsewhere, 403 drops
                // the key, and any other result only marks the pass incomplete.
                string resp = OfferWebPost("put", kv.Value, key, owner, out code);
                if (code == 200 && OfferWebOk(resp))
                {
                    state[kv.Key] = hash;
                    changed = true;
                }
                else if (code == 409)
                {
                    foreign.Add(kv.Key);
                    complete = false;
                }
                else
                {
                    if (code == 403) OfferWebDropKey(resp);
                    complete = false;
                }
            }
            // Codes still in state but no longer desired, because they expired, lost Qr or had no
            // payload, are deleted remotely.
            List<string> borrar = new List<string>();
            foreach (string web in state.Keys)
                if (!desired.ContainsKey(web)) borrar.Add(web);
            for (int i = 0; i < borrar.Count; i++)
            {
                int code;
                OfferWebPost("del", "{\"code\":" + OfferJsonStr(borrar[i]) + "}", key, owner, out code);
                // Only a 200 removes the code from state, so failed deletes are retried on the
                // next pass.
                if (code == 200) { state.Remove(borrar[i]); changed = true; }
                else complete = false;
            }
            // A full inventory is sent after any delete attempt, or when at least 6 hours have
            // passed since the last successful sync.
            if (borrar.Count > 0 || (DateTime.UtcNow - _offerWebLastSync).TotalHours >= 6)
            {
                StringBuilder inv = new StringBuilder("{\"codes\":[");
                int k = 0;
                foreach (string web in desired.Keys) { if (k++ > 0) inv.Append(','); inv.Append(OfferJsonStr(web)); }
                inv.Append("]}");
                int scode;
                string resp = OfferWebPost("sync", inv.ToString(), key, owner, out scode);
                if (scode == 200)
                {
                    _offerWebLastSync = DateTime.UtcNow;
                    // Lo que el servidor no reconoce sale del estado y se vuelve a publicar.
                    foreach (string web in desired.Keys)
                        if (resp.IndexOf("\"" + web + "\"", StringComparison.Ordinal) < 0 && state.ContainsKey(web))
                        {
                            state.Remove(web);
                            changed = true;
                            complete = false;
                        }
                }
                else complete = false;
            }
            // State is written only when it changed, which avoids a disk write on passes where
            // nothing changed.
            if (changed) OfferWebWriteState(state);
            // Taken codes are renamed after the network work; the new codes are published on a
            // later pass.
            if (foreign.Count > 0) OfferWebRetake(foreign);
            return complete;
        }

        private static bool OfferWebOk(string resp)
        {
            if (string.IsNullOrEmpty(resp)) return false;
            // Only these two spacings of the ok field are recognized; any other formatting counts
            // as failure.
            return resp.IndexOf("\"ok\": true", StringComparison.Ordinal) >= 0
                || resp.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
        }

        // 409: dos maquinas no comparten codigo. Se adopta otro y la planilla se reescribe.
        private void OfferWebRetake(List<string> webs)
        {
            // The sheets are reread under the lock, so edits made since the snapshot are kept.
            // Each sheet whose code was taken gets a fresh random code, and the file is written
            // only if at least one changed.
            lock (PromoSheetLock)
            {
                bool miss, fail;
                List<PromoSheet> sheets;
                ReadPromoSheets(out miss, out fail, out sheets);
                if (fail || sheets == null) return;
                bool changed = false;
                for (int i = 0; i < sheets.Count; i++)
                    if (sheets[i] != null && webs.Contains(sheets[i].Web))
                    {
                        sheets[i].Web = NewOfferWebCode();
                        changed = true;
                    }
                if (changed) WritePromoSheets(sheets);
            }
        }
    }
}
