/*
 * Reads and edits sale tickets held as JSON text or UTF-8 bytes without a JSON library: a
 * hand-written scanner finds the exact span of a top-level key, and values are replaced by
 * splicing strings. After a ticket is renumbered, its verifactu fields are cleared or rewritten
 * and its hash is recomputed. Sales files are walked object by object through their sales array,
 * and each sale's item lines are matched to one product to build a ProductSalesSum, which
 * ProductSalesJson serializes. A second path sums every product line of sales within a date window
 * into the parallel lists of a SupSalesAgg. Both paths read each sale as an inclusive byte range
 * and skip sales whose uid, ticket_number or id is already in a shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor {
    public static partial class ShopTicketSync {
        /// <summary>
        /// Rewrites a ticket's JSON after its number changes to neu. Each key's span is looked up
        /// again after the previous replacement, because every splice shifts later offsets. Empty
        /// json or neu returns the input unchanged.
        /// </summary>
        static string RefreshVerifactuAfterRenumber(string json, string neu) {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(neu)) return json;
            int vs, ve;
            // Backups/POST suelen llevar verifactu y QR del ticket anterior aunque cambie
            // ticket_number: si hay registro verifactu se limpia.
            bool cleared = false;
            // A value that is present and not null is replaced by the literal null, and cleared is
            // set so that the QR URL below is blanked rather than patched.
            if (TopLevelValueSpan(json, "verifactu", out vs, out ve)) {
                string cur = json.Substring(vs, ve - vs).Trim();
                if (cur.Length > 0 && cur != "null") {
                    cleared = true;
                    json = json.Substring(0, vs) + "null" + json.Substring(ve);
                }
            }
            // The QR URL is always rewritten as a string. If verifactu was not cleared and the URL
            // has a numserie= parameter, only that value is swapped. For example,
            // "...&numserie=A1&x=1" with neu "B 2" becomes "...&numserie=B%202&x=1". In every
            // other case the URL becomes "".
            if (TopLevelValueSpan(json, "verifactuQrUrl", out vs, out ve)) {
                string curq = TopLevelStringValue(json, vs, ve);
                string newq = "";
                if (!cleared && curq.Length > 0) {
                    int qi = curq.IndexOf("numserie=", StringComparison.OrdinalIgnoreCase);
                    if (qi >= 0) {
                        int afterKey = qi + "numserie=".Length;
                        int amp = curq.IndexOf('&', afterKey);
                        // With no later '&', numserie is the last parameter, so the rest of the
                        // URL is replaced up to its end.
                        if (amp < 0) amp = curq.Length;
                        newq = curq.Substring(0, afterKey)
                            + Uri.EscapeDataString(neu)
                            + curq.Substring(amp);
                    }
                }
                json = json.Substring(0, vs) + "\"" + JsonEsc(newq) + "\"" + json.Substring(ve);
            }
            if (TopLevelValueSpan(json, "verifactuHash", out vs, out ve)) {
                // The stored verifactu hash no longer matches the new number, so it is emptied.
                json = json.Substring(0, vs) + "\"\"" + json.Substring(ve);
            }
            // hash = primeros 32 caracteres del base64 (sin '=') de 'numero|total|created_at|prev_hash'
            if (TopLevelValueSpan(json, "hash", out vs, out ve) && vs < json.Length && json[vs] == '"') {
                // Only a string-valued hash is rebuilt. A numeric, object or null hash is left as
                // it is.
                string tot = TopLevelPartText(json, "total");
                string ca = TopLevelPartText(json, "created_at");
                string ph = TopLevelPartText(json, "prev_hash");
                // TopLevelPartText returns null only when the value is an object or array, so a
                // missing total or created_at still passes this test as "".
                if (tot != null && ca != null) {
                    string prim = neu + "|" + tot + "|" + ca + "|" + (ph ?? "");
                    // UTF-8 bytes are Base64-encoded and the '=' padding is removed. For example,
                    // a 30-byte preimage gives 40 characters, cut to 32. A 24-byte preimage gives
                    // exactly 32 characters and is kept whole.
                    string h = Convert.ToBase64String(Encoding.UTF8.GetBytes(prim)).TrimEnd('=');
                    if (h.Length > 32) h = h.Substring(0, 32);
                    if (TopLevelValueSpan(json, "hash", out vs, out ve))
                        json = json.Substring(0, vs) + "\"" + JsonEsc(h) + "\"" + json.Substring(ve);
                }
            }
            return json;
        }

        // Lee un valor de primer nivel sin usar JsonStr (que busca la primera
        // aparición de "key": en todo el objeto, incluidas anidaciones).
        static string TopLevelPartText(string json, string key) {
            // The result has three shapes: "" when the key is missing or null, the unescaped text
            // for a string, null for an object or array, and the raw text (number, true, false)
            // for anything else.
            int vs, ve;
            if (!TopLevelValueSpan(json, key, out vs, out ve)) return "";
            string raw = json.Substring(vs, ve - vs).Trim();
            if (raw.Length == 0 || raw == "null") return "";
            if (raw[0] == '"') return TopLevelStringValue(json, vs, ve);
            if (raw[0] == '{' || raw[0] == '[') return null;
            return raw;
        }

        /// <summary>
        /// Decodes the JSON string that starts at json[vs], stopping at the first unescaped quote
        /// or at ve. A span that does not start with a quote yields "".
        /// </summary>
        static string TopLevelStringValue(string json, int vs, int ve) {
            if (vs >= ve || json[vs] != '"') return "";
            var sb = new StringBuilder();
            for (int i = vs + 1; i < ve; i++) {
                char ch = json[i];
                if (ch == '"') break;
                if (ch == '\\' && i + 1 < ve) {
                    char e = json[++i];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 't') sb.Append('\t');
                    else if (e == 'u' && i + 4 < ve) {
                        // The test i + 4 < ve requires all four hex digits before the end of the
                        // span. Bad hex keeps just the 'u', and the digits are then copied as
                        // plain text.
                        int cp; if (int.TryParse(json.Substring(i + 1, 4),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cp)) {
                            sb.Append((char)cp); i += 4;
                        } else sb.Append(e);
                    } else sb.Append(e);
                } else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>Encuentra el rango exacto de una clave de primer nivel del objeto JSON.</summary>
        static bool TopLevelValueSpan(string json, string key, out int vs, out int ve) {
            // On success, vs is the first character of the value and ve is one past its last
            // character, with surrounding whitespace excluded. Both stay -1 when the key is not
            // found.
            vs = ve = -1;
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return false;
            // Scanning starts at the first '{', which raises depth to 1. Only strings seen at
            // depth 1 and followed by ':' are treated as keys.
            int start = json.IndexOf('{');
            if (start < 0) return false;
            int depth = 0, n = json.Length;
            for (int i = start; i < n; i++) {
                char ch = json[i];
                if (ch == '"') {
                    int e = i + 1;
                    // Skips to the closing quote, jumping over each escaped character. An
                    // unterminated string makes the whole lookup fail.
                    for (; e < n && json[e] != '"'; e++) if (json[e] == '\\') e++;
                    if (e >= n) return false;
                    if (depth == 1) {
                        int c = e + 1;
                        for (; c < n && char.IsWhiteSpace(json[c]); c++) { }
                        if (c < n && json[c] == ':') {
                            string k = json.Substring(i + 1, e - i - 1);
                            c++;
                            for (; c < n && char.IsWhiteSpace(json[c]); c++) { }
                            // The value is skipped as a whole, so keys inside nested objects and
                            // arrays are never compared.
                            int ev = SkipJsonValue(json, c);
                            if (ev < 0) return false;
                            // Key names are compared raw and ordinally, without unescaping, so an
                            // escaped key never matches its plain spelling.
                            if (string.Equals(k, key, StringComparison.Ordinal)) {
                                vs = c; ve = ev;
                                return true;
                            }
                            // The loop's i++ lands exactly on ev, the first character after the
                            // value.
                            i = ev - 1;
                            continue;
                        }
                    }
                    // Strings at other depths, and depth-1 strings not followed by ':', are passed
                    // over, so braces inside them do not change depth.
                    i = e;
                    continue;
                }
                if (ch == '{' || ch == '[') depth++;
                else if (ch == '}' || ch == ']') {
                    depth--;
                    // Reaching depth 0 means the top-level object has closed without the key.
                    if (depth <= 0) return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the index just past the value starting at i, or -1 when a string or bracket is
        /// left unclosed.
        /// </summary>
        static int SkipJsonValue(string json, int i) {
            int n = json.Length;
            if (i >= n) return -1;
            char ch = json[i];
            if (ch == '"') {
                int e = i + 1;
                for (; e < n && json[e] != '"'; e++) if (json[e] == '\\') e++;
                return e >= n ? -1 : e + 1;
            }
            if (ch == '{' || ch == '[') {
                // Nested objects and arrays are counted together, and strings are skipped so their
                // brackets are ignored. The index after the bracket that brings depth back to 0
                // ends the value.
                int depth = 0;
                for (int e = i; e < n; e++) {
                    char x = json[e];
                    if (x == '"') {
                        e++;
                        for (; e < n && json[e] != '"'; e++) if (json[e] == '\\') e++;
                        if (e >= n) return -1;
                        continue;
                    }
                    if (x == '{' || x == '[') depth++;
                    else if (x == '}' || x == ']') {
                        depth--;
                        if (depth == 0) return e + 1;
                    }
                }
                return -1;
            }
            // A bare value (number, true, false, null) runs to the next ',', '}' or ']', and
            // trailing whitespace is trimmed. An empty value such as "a":, gives an empty span
            // with p == i.
            int p = i;
            while (p < n && json[p] != ',' && json[p] != '}' && json[p] != ']') p++;
            while (p > i && char.IsWhiteSpace(json[p - 1])) p--;
            return p;
        }

        /// <summary>true si otro ticket ya usa este número localmente.</summary>
        public static bool TicketUsedByOther(byte[] file, IList<string> live,
                                             string ticket, string uid) {
            // Checks the saved file first, then the in-memory live tickets. A sale matching the
            // number counts as another ticket when its uid is empty or differs from uid.
            if (string.IsNullOrEmpty(ticket)) return false;
            if (file != null && ContainsQuotedValue(file, "ticket_number", ticket)) {
                string o = FindSaleJsonByTicket(file, ticket);
                // If the quoted value is found but no sale object comes back, fu stays "" and the
                // number is reported as taken.
                string fu = o.Length == 0 ? "" : JsonStr(o, "uid");
                if (fu.Length == 0 || fu != uid) return true;
            }
            if (live == null) return false;
            for (int i = 0; i < live.Count; i++) {
                string q = live[i];
                if (string.IsNullOrEmpty(q)) continue;
                // A live entry matches by ticket_number or by SaleSplitOtherNo, both compared
                // without regard to case. The file check above compares uid ordinally.
                if ((string.Equals(JsonStr(q, "ticket_number"), ticket, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(SaleSplitOtherNo(q), ticket, StringComparison.OrdinalIgnoreCase))) {
                    string lu = JsonStr(q, "uid");
                    if (lu.Length == 0 || lu != uid) return true;
                }
            }
            return false;
        }

        /// <summary>Recorre las ventas del archivo; fn recibe inicio, fin y uid de cada una
        /// y devuelve false para parar.</summary>
        public static void ForEachSaleUid(byte[] file, Func<int, int, string, bool> fn) {
            // Stops early when fn returns false, at ']', at any non-object element or at an
            // unmatched object. The guard caps the loop at 200000 passes.
            if (file == null || fn == null) return;
            int aOpen = FindArrayOpen(file, "sales");
            if (aOpen < 0) return;
            int i = SkipWs(file, aOpen + 1);
            int guard = 0;
            while (i < file.Length && guard++ < 200000) {
                i = SkipWs(file, i);
                if (i >= file.Length) break;
                byte bch = file[i];
                if (bch == (byte)']') break;
                if (bch == (byte)',') { i++; continue; }
                if (bch != (byte)'{') break;
                // e is the index of the object's closing brace, so [i, e] is the inclusive range
                // passed to fn and the next element starts at e + 1.
                int e = MatchObject(file, i);
                if (e < 0) break;
                if (!fn(i, e, JsonStrRange(file, i, e, "uid"))) break;
                i = e + 1;
            }
        }

        /// <summary>Recorre las ventas del archivo y suma las líneas del artículo;
        /// have evita contar dos veces la misma venta.</summary>
        public static void SumProductSalesFile(byte[] file, string id, string bc,
                                               ProductSalesSum o, Dictionary<string, bool> have) {
            // Overload with no alternative codes.
            SumProductSalesFile(file, id, bc, null, o, have);
        }

        public static void SumProductSalesFile(byte[] file, string id, string bc,
                                               string[] codes,
                                               ProductSalesSum o, Dictionary<string, bool> have) {
            // Overload with no sold rule.
            SumProductSalesFile(file, id, bc, codes, null, o, have);
        }

        /// <summary>
        /// Same walk as ForEachSaleUid but over the array located by FindSalesArrayOpen, with a cap
        /// of 400000 passes. Each sale object is matched and counted by AddProductSale.
        /// </summary>
        internal static void SumProductSalesFile(byte[] file, string id, string bc,
                                                 string[] codes, HttpHost.SoldRule rule,
                                                ProductSalesSum o, Dictionary<string, bool> have) {
            if (file == null || o == null) return;
            int aOpen = FindSalesArrayOpen(file);
            if (aOpen < 0) return;
            int i = SkipWs(file, aOpen + 1);
            int guard = 0;
            while (i < file.Length && guard++ < 400000) {
                i = SkipWs(file, i);
                if (i >= file.Length) break;
                byte bch = file[i];
                if (bch == (byte)']') break;
                if (bch == (byte)',') { i++; continue; }
                if (bch != (byte)'{') break;
                int e = MatchObject(file, i);
                if (e < 0) break;
                AddProductSale(file, i, e, id, bc, codes, rule, o, have);
                i = e + 1;
            }
        }

        /// <summary>Suma un ticket o devolución en JSON al recuento.
        /// Con (codes) se aceptan además códigos alternativos.</summary>
        public static void AddProductSaleJson(string json, string id, string bc,
                                              ProductSalesSum o, Dictionary<string, bool> have) {
            AddProductSaleJson(json, id, bc, null, o, have);
        }

        public static void AddProductSaleJson(string json, string id, string bc,
                                              string[] codes,
                                              ProductSalesSum o, Dictionary<string, bool> have) {
            AddProductSaleJson(json, id, bc, codes, null, o, have);
        }

        internal static void AddProductSaleJson(string json, string id, string bc,
                                                string[] codes, HttpHost.SoldRule rule,
                                               ProductSalesSum o, Dictionary<string, bool> have) {
            if (string.IsNullOrEmpty(json) || o == null) return;
            // The string is re-encoded as UTF-8 so the byte-based helpers can be reused. The range
            // 0 to Length - 1 is inclusive, as in the file walk.
            byte[] data = Encoding.UTF8.GetBytes(json);
            AddProductSale(data, 0, data.Length - 1, id, bc, codes, rule, o, have);
        }
        /// <summary>Serializa el recuento como objeto JSON.</summary>
        public static string ProductSalesJson(ProductSalesSum o) {
            // A null sum serializes as an empty ProductSalesSum.
            if (o == null) o = new ProductSalesSum();
            var sb = new StringBuilder();
            // Example output: Sold 2.5, TicketN 3, ReturnN 1 gives
            // {"ok":true,"sold":2.5,"ticketN":3,"returnN":1,...}.
            sb.Append("{\"ok\":true,\"sold\":").Append(QtyStr(o.Sold));
            sb.Append(",\"ticketN\":").Append(o.TicketN)
              .Append(",\"returnN\":").Append(o.ReturnN)
              .Append(",\"lastAt\":").Append(JsonQuotePlain(o.LastAt == null ? "" : o.LastAt))
              .Append(",\"lastMs\":").Append(o.LastMs)
              .Append(",\"tickets\":[");
            if (o.Tickets != null)
                for (int i = 0; i < o.Tickets.Count; i++) {
                    if (i > 0) sb.Append(',');
                    // Ticket entries are already JSON objects built by SlimProductSaleJson, so
                    // they are appended without quoting.
                    sb.Append(o.Tickets[i]);
                }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the sale time as Unix milliseconds, preferring a positive created_ms. Otherwise
        /// created_at is parsed as local time and converted to UTC. Unparsable input gives 0.
        /// </summary>
        static long SaleUtcMsRange(byte[] data, int from, int to) {
            string raw = JsonBareRange(data, from, to, "created_ms");
            long ms = 0;
            long.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out ms);
            if (ms > 0) return ms;
            string stamp = JsonStrRange(data, from, to, "created_at");
            DateTime dt;
            if (stamp.Length > 0 && DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out dt))
                return (long)((dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                    .TotalMilliseconds);
            return 0;
        }

        /// <summary>
        /// Counts one sale into o when at least one of its item lines matches the product. [from,
        /// to] is the inclusive byte range of the sale object.
        /// </summary>
        static void AddProductSale(byte[] data, int from, int to, string id, string bc,
                                   string[] codes, HttpHost.SoldRule rule,
                                   ProductSalesSum o, Dictionary<string, bool> have) {
            if (data == null || o == null || from < 0 || to >= data.Length || from > to) return;
            if (id == null) id = "";
            if (bc == null) bc = "";
            id = id.Trim(); bc = bc.Trim();
            // An id of "0" means no product id, so lines with a zero product_id never match by id.
            if (id == "0") id = "";
            // With no rule, no id, no barcode and no codes, nothing could match, so the sale is
            // ignored.
            if (rule == null && id.Length == 0 && bc.Length == 0 &&
                (codes == null || codes.Length == 0)) return;

            // FindArrayOpenRange takes the first "items" array anywhere in the range, not only at
            // the sale's top level.
            int items = FindArrayOpenRange(data, from, to, "items");
            if (items < 0) return;
            long ticketMs = 0;
            // The sale time is needed only by the rule, so it is parsed only when a rule is given.
            if (rule != null) ticketMs = SaleUtcMsRange(data, from, to);

            double sum = 0, lineSubs = 0;
            bool hit = false, anyNeg = false;
            string hitBc = "", hitId = "";
            int p = SkipWs(data, items + 1);
            int guard = 0;
            // Item lines are read as objects within [from, to]. At most 4000 passes are made per
            // sale.
            while (p <= to && guard++ < 4000) {
                p = SkipWs(data, p);
                if (p > to || data[p] == (byte)']') break;
                if (data[p] == (byte)',') { p++; continue; }
                if (data[p] != (byte)'{') break;
                int e = MatchObject(data, p);
                if (e < 0 || e > to) break;
                double qty = ParseMoney(JsonBareRange(data, p, e, "quantity"));
                // anyNeg looks at every line, matched or not. It marks a sale as mixed for the
                // return handling below.
                if (qty < 0) anyNeg = true;
                string itemId = JsonBareRange(data, p, e, "product_id");
                if (itemId.Length == 0)
                    itemId = JsonBareRange(data, p, e, "productId");
                // The barcode falls back to ean and then to code, and the first non-empty value is
                // used.
                string itemBc = JsonStrRange(data, p, e, "barcode");
                if (itemBc.Length == 0)
                    itemBc = JsonStrRange(data, p, e, "ean");
                if (itemBc.Length == 0)
                    itemBc = JsonStrRange(data, p, e, "code");
                itemBc = itemBc.Trim();
                bool a = id.Length > 0 && itemId.Length > 0 && itemId != "0"
                         && string.Equals(itemId, id, StringComparison.Ordinal);
                bool b = bc.Length > 0 && itemBc.Length > 0
                         && string.Equals(itemBc, bc, StringComparison.OrdinalIgnoreCase);
                // Alternative codes are consulted only when the main barcode did not match.
                if (!b && itemBc.Length > 0 && codes != null)
                    b = HttpHost.CodesContain(codes, itemBc);
                // When a rule is given, it alone decides the match, using the line's id, barcode
                // and the sale time.
                if (rule != null) {
                    a = rule.HitAt(itemId, itemBc, ticketMs);
                    b = false;
                }
                if (a || b) {
                    hit = true;
                    // Every matching line adds to the quantity and the amount. hitId and hitBc
                    // keep only the first matching line's keys, for the slim ticket.
                    sum += qty;
                    lineSubs += ProductSaleLineSubtotal(data, p, e, qty);
                    if (hitBc.Length == 0) hitBc = itemBc;
                    if (hitId.Length == 0) hitId = itemId;
                }
                p = e + 1;
            }
            if (!hit) return;
            // A sale is identified by uid, then ticket_number, then id. A sale with none of these
            // is always counted, because it cannot be deduplicated.
            string uid = JsonStrRange(data, from, to, "uid");
            if (uid.Length == 0) uid = JsonStrRange(data, from, to, "ticket_number");
            if (uid.Length == 0) uid = JsonBareRange(data, from, to, "id");
            if (uid.Length > 0 && have != null) {
                // Deduplication happens only after a match, so sales that do not contain the
                // product never enter have.
                if (have.ContainsKey(uid)) return;
                have[uid] = true;
            }
            string doc = JsonStrRange(data, from, to, "doc_type");
            if (doc.Length == 0) doc = JsonStrRange(data, from, to, "docType");
            bool isRet = string.Equals(doc, "return", StringComparison.OrdinalIgnoreCase);
            double add = sum;
            // A return with only positive quantities is counted negatively. For example, a return
            // line of 2 units subtracts 2 from Sold. If any line is negative, the signs are taken
            // as written.
            if (isRet && !anyNeg && sum > 0) add = -sum;
            o.Sold += add;
            if (isRet) o.ReturnN++; else o.TicketN++;

            string created = JsonStrRange(data, from, to, "created_at");
            if (created.Length == 0) created = JsonStrRange(data, from, to, "createdAt");
            long ms = 0;
            long.TryParse(JsonBareRange(data, from, to, "created_ms"), NumberStyles.Any,
                          CultureInfo.InvariantCulture, out ms);
            // A created_ms above 4102444800000 is discarded, and the time is then parsed from
            // created_at.
            if (ms > 4102444800000L) ms = 0;
            // Only sales that add quantity can move LastAt and LastMs. A later time wins, and on
            // equal times the ordinally greater created_at text wins. An empty LastAt is always
            // filled.
            if (add > 0) {
                if (ms == 0) ms = StampMs(created);
                if (ms > o.LastMs || (o.LastAt.Length == 0 && created.Length > 0)
                    || (ms == o.LastMs && string.CompareOrdinal(created, o.LastAt) > 0)) {
                    o.LastMs = ms;
                    o.LastAt = created;
                }
            }
            // Only the first 20 matching sales are kept unless KeepAll is set. The mix flag is
            // never set on returns.
            if (o.Tickets != null && (o.KeepAll || o.Tickets.Count < 20)) {
                o.Tickets.Add(SlimProductSaleJson(data, from, to, hitId, hitBc,
                                                  sum, lineSubs, created, doc, isRet,
                                                  isRet ? false : anyNeg));
            }
        }

        /// <summary>Importe de la línea: subtotal, o cantidad×precio si falta.</summary>
        static double ProductSaleLineSubtotal(byte[] data, int from, int to, double qty) {
            // A zero subtotal counts as missing. For example, qty 3 with unit_price 1.2 gives 3.6,
            // and price is used when unit_price is also zero.
            double sub = ParseMoney(JsonBareRange(data, from, to, "subtotal"));
            if (sub == 0 && qty != 0) {
                double price = ParseMoney(JsonBareRange(data, from, to, "unit_price"));
                if (price == 0) price = ParseMoney(JsonBareRange(data, from, to, "price"));
                sub = price * qty;
            }
            return sub;
        }

        /// <summary>Ticket mínimo con SOLO la línea de este artículo para la ficha.
        /// Lleva las dos claves (product_id y barcode).</summary>
        static string SlimProductSaleJson(byte[] data, int from, int to, string itemId,
                                          string itemBc, double qtyRaw, double subRaw,
                                          string created, string doc, bool isRet,
                                          bool mixRet) {
            // Builds a small JSON ticket. Its single item line carries the summed quantity and
            // amount of every matching line of the sale.
            string tn = JsonStrRange(data, from, to, "ticket_number");
            string idn = JsonBareRange(data, from, to, "id");
            string tot = JsonBareRange(data, from, to, "total");
            if (tot.Length == 0) tot = "0";
            // A total that is not a plain decimal number, such as a quoted or exponent value, is
            // written as a JSON string.
            if (!BareJsonNum(tot)) tot = JsonQuotePlain(tot);
            if (itemId == null) itemId = "";
            if (itemBc == null) itemBc = "";
            if (created == null) created = "";
            if (doc == null) doc = "";
            var sb = new StringBuilder();
            sb.Append('{');
            if (idn.Length > 0) sb.Append("\"id\":").Append(BareJsonNum(idn)
                                ? idn : JsonQuotePlain(idn)).Append(',');
            sb.Append("\"ticket_number\":").Append(JsonQuotePlain(tn));
            sb.Append(",\"created_at\":").Append(JsonQuotePlain(created));
            // Returns are always labelled "return". Otherwise the sale's own doc_type is used, or
            // "ticket" when it has none.
            sb.Append(",\"doc_type\":").Append(JsonQuotePlain(isRet ? "return" : (doc.Length > 0 ? doc : "ticket")));
            sb.Append(",\"total\":").Append(tot);
            if (mixRet) sb.Append(",\"mix\":1");
            string cash = JsonStrRange(data, from, to, "cashier");
            // The cashier falls back to user and then to operator, and the field is left out when
            // all are empty.
            if (cash.Length == 0) cash = JsonStrRange(data, from, to, "user");
            if (cash.Length == 0) cash = JsonStrRange(data, from, to, "operator");
            if (cash.Length > 0) sb.Append(",\"cashier\":").Append(JsonQuotePlain(cash));
            sb.Append(",\"items\":[{");
            if (itemId.Length > 0) sb.Append("\"product_id\":").Append(BareJsonNum(itemId)
                ? itemId : JsonQuotePlain(itemId)).Append(',');
            sb.Append("\"barcode\":").Append(JsonQuotePlain(itemBc));
            sb.Append(",\"quantity\":").Append(QtyStr(qtyRaw));
            sb.Append(",\"subtotal\":").Append(MoneyStr(subRaw));
            sb.Append("}]}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the index of the '[' that opens key's array inside [from, to], or -1. The quoted
        /// key can appear anywhere in the range, including nested objects.
        /// </summary>
        static int FindArrayOpenRange(byte[] d, int from, int to, string key) {
            if (d == null || string.IsNullOrEmpty(key) || from < 0 || to >= d.Length || from > to) return -1;
            byte[] kb = Encoding.ASCII.GetBytes("\"" + key + "\"");
            int i = from;
            while (true) {
                i = IndexOfBytesRange(d, kb, i, to);
                if (i < 0) return -1;
                // A quoted key that is not followed by ':' and '[' (for example, the same text
                // used as a value) is skipped, and the search goes on past it.
                int p = SkipWs(d, i + kb.Length);
                if (p <= to && d[p] == (byte)':') {
                    p = SkipWs(d, p + 1);
                    if (p <= to && d[p] == (byte)'[') return p;
                }
                i += kb.Length;
            }
        }

        /// <summary>
        /// Formats a quantity with up to 3 decimals. For example, 2.0004 becomes "2", 1.23456
        /// becomes "1.235" and 1.5 becomes "1.5". NaN and infinity become "0".
        /// </summary>
        static string QtyStr(double n) {
            if (double.IsNaN(n) || double.IsInfinity(n)) return "0";
            double r = Math.Round(n, 3, MidpointRounding.AwayFromZero);
            if (Math.Abs(r - Math.Round(r)) < 0.0001)
                return ((long)Math.Round(r)).ToString(CultureInfo.InvariantCulture);
            return r.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts an optional leading '-', digits and at most one '.'. Exponents, a second dot or
        /// a lone "-" return false.
        /// </summary>
        static bool BareJsonNum(string s) {
            if (string.IsNullOrEmpty(s)) return false;
            int start = 0;
            if (s[0] == '-') start = 1;
            if (start >= s.Length) return false;
            bool dot = false;
            for (int i = start; i < s.Length; i++) {
                char c = s[i];
                if (c == '.' && !dot) { dot = true; continue; }
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Parses with the invariant culture first, then the current culture. The time is taken as
        /// local and returned as Unix milliseconds, or 0 on failure.
        /// </summary>
        static long StampMs(string stamp) {
            if (string.IsNullOrEmpty(stamp)) return 0;
            DateTime dt;
            if (!DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt)
                && !DateTime.TryParse(stamp, out dt)) return 0;
            DateTime ep = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long r;
            // A conversion that overflows yields 0 instead of throwing.
            try { r = (long)(dt.ToUniversalTime() - ep).TotalMilliseconds; }
            catch { r = 0; }
            return r;
        }

        public static void AddSaleJsonToSupAgg(string json, string from, string to,
                                               SupSalesAgg a) {
            // Converts the text to UTF-8 and aggregates it as a single sale range.
            if (string.IsNullOrEmpty(json) || a == null) return;
            byte[] data = Encoding.UTF8.GetBytes(json);
            AddSaleBytesToSupAgg(data, 0, data.Length - 1, from, to, a);
        }

        /// <summary>
        /// Adds every product line of one sale to a. Lines are grouped by a key built from product
        /// id and lower-cased barcode, and positive and negative quantities are kept in separate
        /// totals.
        /// </summary>
        public static void AddSaleBytesToSupAgg(byte[] data, int from, int to,
                                                string dFrom, string dTo,
                                                SupSalesAgg a) {
            if (data == null || a == null || from < 0 || to >= data.Length || from > to) return;
            // Scanned counts every sale examined, including those later rejected by date or as
            // duplicates.
            a.Scanned++;
            string created = JsonStrRange(data, from, to, "created_at");
            if (created.Length == 0) created = JsonStrRange(data, from, to, "createdAt");
            // Only the first 10 characters of created_at are compared with dFrom and dTo. A
            // shorter stamp gives "" for YmdInRange to judge.
            string ymd = created.Length >= 10 ? created.Substring(0, 10) : "";
            if (!YmdInRange(ymd, dFrom, dTo)) return;
            string uid = JsonStrRange(data, from, to, "uid");
            if (uid.Length == 0) uid = JsonStrRange(data, from, to, "ticket_number");
            if (uid.Length == 0) uid = JsonBareRange(data, from, to, "id");
            // Deduplication happens before the items lookup, so a repeated sale is dropped even if
            // its first copy had no items.
            if (uid.Length > 0) {
                if (a.Have.ContainsKey(uid)) return;
                a.Have[uid] = true;
            }
            int items = FindArrayOpenRange(data, from, to, "items");
            if (items < 0) return;
            string doc = JsonStrRange(data, from, to, "doc_type");
            if (doc.Length == 0) doc = JsonStrRange(data, from, to, "docType");
            bool isRet = string.Equals(doc, "return", StringComparison.OrdinalIgnoreCase);

            // true si alguna línea tiene cantidad negativa (ticket mixto).
            bool saleMixed = false;
            // Rango [ini,fin] de cada línea del ticket, para no recorrer las líneas dos veces.
            List<int[]> itemRanges = new List<int[]>();
            // The first pass records line ranges and detects negative quantities. The second pass
            // then knows whether to flip signs before adding any line.
            int px = SkipWs(data, items + 1);
            int gurd = 0;
            while (px <= to && gurd++ < 4000) {
                px = SkipWs(data, px);
                if (px > to || data[px] == (byte)']') break;
                if (data[px] == (byte)',') { px++; continue; }
                if (data[px] != (byte)'{') break;
                int e = MatchObject(data, px);
                if (e < 0 || e > to) break;
                itemRanges.Add(new[] { px, e });
                if (ParseMoney(JsonBareRange(data, px, e, "quantity")) < 0) saleMixed = true;
                px = e + 1;
            }
            List<int> posIx = null, negIx = null;
            long saleMs = -1;
            for (int li = 0; li < itemRanges.Count; li++) {
                int p = itemRanges[li][0], e = itemRanges[li][1];
                double qty = ParseMoney(JsonBareRange(data, p, e, "quantity"));
                // Zero-quantity lines are ignored, as are lines with neither id nor barcode.
                if (qty == 0) continue;
                string itemId = JsonBareRange(data, p, e, "product_id");
                if (itemId.Length == 0) itemId = JsonBareRange(data, p, e, "productId");
                itemId = itemId.Trim().Trim('"'); if (itemId == "0") itemId = "";
                string itemBc = JsonStrRange(data, p, e, "barcode");
                if (itemBc.Length == 0) itemBc = JsonStrRange(data, p, e, "ean");
                if (itemBc.Length == 0) itemBc = JsonStrRange(data, p, e, "code");
                itemBc = itemBc.Trim();
                if (itemId.Length == 0 && itemBc.Length == 0) continue;
                double sub = ProductSaleLineSubtotal(data, p, e, qty);
                // A return with no negative line is flipped so that each line is negative. For
                // example, qty 2 and subtotal 5 end up as NegQty += 2 and NegAmt += 5. In a mixed
                // sale the signs stay as written, whatever the doc type.
                if (isRet && !saleMixed) { qty = -Math.Abs(qty); sub = -Math.Abs(sub); }
                string key = itemId + "\u0001" + itemBc.ToLowerInvariant();
                int ix;
                if (!a.KeyIdx.TryGetValue(key, out ix)) {
                    // A new key appends one entry to each parallel list, so every list stays the
                    // same length and ix indexes all of them.
                    ix = a.KeyId.Count;
                    a.KeyIdx[key] = ix;
                    a.KeyId.Add(itemId); a.KeyBc.Add(itemBc);
                    string nm = JsonStrRange(data, p, e, "product_name_es");
                    if (nm.Length == 0) nm = JsonStrRange(data, p, e, "product_name");
                    if (nm.Length == 0) nm = JsonStrRange(data, p, e, "productName");
                    a.KeyName.Add(UnescapeJsonLite(nm));
                    a.PosQty.Add(0); a.PosAmt.Add(0); a.NegQty.Add(0); a.NegAmt.Add(0);
                    a.LastMs.Add(0); a.LastAt.Add("");
                }
                if (qty > 0) {
                    a.PosQty[ix] += qty; a.PosAmt[ix] += sub;
                    // The sale time is worked out once per sale, on its first positive line.
                    // Negative or out-of-range created_ms falls back to parsing created_at.
                    if (saleMs < 0) {
                        long ms = 0;
                        long.TryParse(JsonBareRange(data, from, to, "created_ms"), NumberStyles.Any,
                                      CultureInfo.InvariantCulture, out ms);
                        if (ms > 4102444800000L || ms < 0) ms = 0;
                        saleMs = ms > 0 ? ms : StampMs(created);
                    }
                    // Same last-sale rule as in AddProductSale: a later time wins, an equal time
                    // goes to the ordinally greater created_at, and an empty LastAt is always
                    // filled.
                    if (saleMs > a.LastMs[ix]
                        || (a.LastAt[ix].Length == 0 && created.Length > 0)
                        || (saleMs == a.LastMs[ix] && string.CompareOrdinal(created, a.LastAt[ix]) > 0)) {
                        a.LastMs[ix] = saleMs;
                        a.LastAt[ix] = created;
                    }
                    if (posIx == null) posIx = new List<int>(4);
                    // posIx and negIx list each key at most once per sale. They are stored only
                    // when non-empty.
                    if (!posIx.Contains(ix)) posIx.Add(ix);
                } else {
                    a.NegQty[ix] += -qty; a.NegAmt[ix] += -sub;
                    if (negIx == null) negIx = new List<int>(4);
                    if (!negIx.Contains(ix)) negIx.Add(ix);
                }
            }
            if (posIx != null) a.SalePos.Add(posIx.ToArray());
            if (negIx != null) a.SaleNeg.Add(negIx.ToArray());
            // Docs counts sales that reached the end, which means sales with an items array, even
            // if every line was skipped.
            a.Docs++;
        }

        /// <summary>Desescapa un texto JSON sencillo; saltos y tabuladores pasan a espacio.</summary>
        static string UnescapeJsonLite(string s) {
            // Text without a backslash is returned as is, and null becomes "".
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                // A trailing lone backslash is kept as it is.
                if (ch != '\\' || i + 1 >= s.Length) { sb.Append(ch); continue; }
                char e = s[++i];
                int cp;
                if (e == 'u' && i + 4 < s.Length
                    && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, null, out cp)) {
                    sb.Append((char)cp); i += 4;
                } else if (e == 'n') sb.Append(' ');
                else if (e == 't') sb.Append(' ');
                else if (e != 'r') sb.Append(e);
            }
            return sb.ToString();
        }
    }
}
