/*
 * Builds the customer-web side of the host: the public shop info JSON, per-customer extras, and
 * the GET/POST handler for the shop's member panel. HandleMemberWeb routes each request by its op
 * value to the panel readers (state, requests, customer card, low margin, legal) or to the action
 * handlers. Store data in _mw is read only under _mwLock, after MwEnsureLoaded, and readers return
 * 503 or an empty result when _mwLoaded stays false. Customer file, voucher file and product reads
 * run before or outside that lock, and their failures are swallowed into empty results. Most
 * replies are hand-built JSON strings, and the per-customer extras are member lists with a leading
 * comma and no braces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ── Facturas a crédito listas (del listener /dpa-inv) ──────────
        private void MwInvDoneLocked(Dictionary<string, object> r, string fc)
        {
            // Marking a request done only once means a repeated notification does not overwrite fc
            // or stAt and does not queue a second mail.
            if (WsStr(r, "st") == "done") return;
            r["st"] = "done";
            r["fc"] = fc;
            r["stAt"] = MwNow();
            // The customer id comes from the request and selects that customer's receipt list in
            // the "rcpt" map.
            int cid = (int)WsNum(r, "cid");
            var rc = WsGet(MwD(_mw, "rcpt"), MwKey(cid)) as List<object>;
            if (rc != null)
                foreach (var o in rc)
                {
                    var o2 = o as Dictionary<string, object>;
                    // Every receipt whose "no" equals the request's ticket number "t" gets the
                    // invoice code, so the web ticket list can show it.
                    if (o2 != null && WsStr(o2, "no") == WsStr(r, "t")) o2["inv"] = fc;
                }
            // The mail is queued after the request and receipts are updated, with the invoice code
            // and ticket number as its template pairs.
            MwQueueMail(cid, "inv_done", new[] { "fc", fc, "tno", WsStr(r, "t") });
        }

        /// <summary>Info pública de la tienda SIN autenticar (Sprint §21) — el home de la web la lee por aquí.</summary>
        private string MwShopInfoJson(bool on)
        {
            // When the web is off, callers get only the off flag and none of the shop data below
            // is read.
            if (!on) return "{\"off\":true}";
            // The settings are copied under the lock so that the rest of the method reads a stable
            // snapshot without holding _mwLock during file I/O.
            Dictionary<string, object> set;
            lock (_mwLock)
                set = new Dictionary<string, object>(MwSet(), StringComparer.Ordinal);
            // Tienda física (fichero de ajustes de la tienda).
            string name = "", addr = "", phone = "", email = "", raw = "";
            // Any failure reading or parsing the shop file leaves the fields empty, and the reply
            // is still built.
            try
            {
                string path = System.IO.Path.Combine(StoreDir(), "shop-settings.json");
                string json = StoreFile.ReadText(path);
                if (json != null)
                {
                    name = (PrinterBridge.JsonStr(json, "shopName") ?? "").Trim();
                    // The legal name is the fallback when the trading name is blank.
                    if (name.Length == 0) name = (PrinterBridge.JsonStr(json, "shopLegalName") ?? "").Trim();
                    string a1 = (PrinterBridge.JsonStr(json, "shopAddress") ?? "").Trim();
                    string a2 = (PrinterBridge.JsonStr(json, "shopPostalCode") ?? "").Trim();
                    string a3 = (PrinterBridge.JsonStr(json, "shopCity") ?? "").Trim();
                    addr = a1;
                    // Postal code and city join into one locality, and the street goes in front
                    // with a comma. For example "Calle 1", "28001", "Madrid" gives "Calle 1, 28001
                    // Madrid", and with no street it is just "28001 Madrid".
                    string loc = (a2 + " " + a3).Trim();
                    if (loc.Length > 0) addr = addr.Length > 0 ? addr + ", " + loc : loc;
                    phone = (PrinterBridge.JsonStr(json, "shopPhone") ?? "").Trim();
                    email = (PrinterBridge.JsonStr(json, "shopEmail") ?? "").Trim();
                    // The raw JSON is kept so that MwA4ShopInfo can read its own fields from it.
                    raw = json;
                }
            }
            catch { }
            var r = MwNew();
            MwA4ShopInfo(r, raw);
            r["name"] = MwClip(name, ProdCodeMaxLen);
            r["addr"] = MwClip(addr, 160);
            r["phone"] = MwClip(phone, 30);
            // The email is published only when the showEmail setting is on.
            if (WsBool(set, "showEmail")) r["email"] = MwClip(email, StkExtraDays);
            // Denominación legal para la política RGPD (Art. 13) de la web.
            try
            {
                // A failure in the legal lookup leaves the four legal fields out and does not
                // break the reply.
                var ls = LegalShopResp();
                r["lname"] = WsStr(ls, "name");
                r["nif"] = WsStr(ls, "nif");
                r["laddr"] = WsStr(ls, "addr");
                r["pemail"] = WsStr(ls, "email");
            }
            catch { }
            r["hours"] = MwClip(WsStr(set, "hours"), 400);
            // Sprint §25: posición + fecha del nearby para la ventana de visita.
            double lat = WsNum(set, "lat"), lng = WsNum(set, "lng");
            // Coordinates are sent only when at least one is non-zero, so an unset position (0,0)
            // is omitted.
            if (lat != 0 || lng != 0) { r["lat"] = lat; r["lng"] = lng; }
            r["nearby"] = WsBool(set, "nearby");
            r["nearbyAt"] = WsStr(set, "nearbyAt");
            // Sprint §26: flags de la cartilla + saldo a favor + política de recargas (Sprint §39).
            r["regOn"] = WsBool(set, "regOn"); r["invOn"] = WsBool(set, "invOn");
            // Modo ferretería (Sprint §41).
            if (WhOn()) r["wh"] = true;
            // Sprints §22/§24: consulta de stock y reservas.
            r["stockOn"] = WsBool(set, "stockOn");
            r["rsvOn"] = WsBool(set, "rsvOn");
            // The reservation window defaults to 3 days when unset or non-positive and is clamped
            // to 1..14. For example 20 gives 14 and 0.5 gives 1.
            r["rsvDays"] = Math.Max(1, Math.Min(14, WsNum(set, "rsvDays") > 0 ? WsNum(set, "rsvDays") : 3));
            // The balance feature counts as on only with a rate of at least 2. Otherwise it is
            // reported as off with rate 0.
            bool balOn = WsBool(set, "balOn") && WsNum(set, "rate") >= 2;
            r["balOn"] = balOn; r["rate"] = balOn ? WsNum(set, "rate") : 0;
            r["recharge"] = WsGet(set, "recharge") ?? new List<object>();
            // The months value defaults to 6 when the setting is missing or not positive.
            r["rcMonths"] = WsNum(set, "rcMonths") > 0 ? WsNum(set, "rcMonths") : 6;
            r["bdayAmt"] = WsNum(set, "bdayAmt"); r["refAmt"] = WsNum(set, "refAmt");
            r["mailPromo"] = WsBool(set, "mailPromo");
            // Productos nuevos: solo con el interruptor.
            r["news"] = WsBool(set, "newsOn") ? MwNewsList() : new List<object>();
            var sb = new StringBuilder(); WsWrite(sb, r);
            return sb.ToString();
        }

        /// <summary>
        /// Lists in-stock products whose codes entered this installation in the last 30 days,
        /// newest first and at most 30. A date from the intake snapshot decides what counts as new.
        /// </summary>
        private List<object> MwNewsList()
        {
            var list = new List<object>();
            List<ProdLite> prods;
            // If the products cannot be loaded the section is empty, and a failed snapshot read
            // counts as an empty snapshot.
            try { prods = InsAllProducts(); } catch { return list; }
            Dictionary<string, string> snap;
            try { snap = CiIntakeSnapshot(); } catch { snap = new Dictionary<string, string>(StringComparer.Ordinal); }
            // Ítems nuevos = fecha de entrada del código en esta instalación (snapshot),
            // acotada a la ventana de 30 días, orden fecha desc. Sin snapshot todavía
            // la sección sale vacía.
            if (snap.Count == 0) return list;
            var today = DateTime.Now;
            // The cutoff is a yyyy-MM-dd string, so comparing it ordinally with the first 10
            // characters of an ISO date orders the days correctly.
            string cutFrom = today.AddDays(-30).ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            var cand = new List<ProdLite>();
            var inAt = new Dictionary<ProdLite, string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < prods.Count; i++)
            {
                var p = prods[i];
                // Products without a price, without shop stock, or with a barcode shorter than 2
                // characters are never offered as new.
                if (p == null || p.Price <= 0 || p.StockShop <= 0 || p.Barcode.Length < 2) continue;
                string iso;
                // Snapshot keys are lowercase barcodes. Entries that are missing, shorter than a
                // date, or older than the cutoff are skipped.
                if (!snap.TryGetValue(p.Barcode.ToLowerInvariant(), out iso) || iso == null ||
                    iso.Length < 10 || string.CompareOrdinal(iso.Substring(0, 10), cutFrom) < 0) continue;
                // Barcodes are de-duplicated case-insensitively, and the first product seen for a
                // code is the one kept.
                if (!seen.Add(p.Barcode)) continue;
                cand.Add(p); inAt[p] = iso;
            }
            // Comparing b to a sorts by intake date descending. Products with the same date string
            // have no defined order between them.
            cand.Sort((a, b) => string.CompareOrdinal(inAt[b], inAt[a]));
            bool wh = WhOn();
            for (int i = 0; i < cand.Count && list.Count < 30; i++)
            {
                var r = MwNew();
                r["b"] = cand[i].Barcode;
                // The Spanish name is preferred, with the generic name as fallback. The Chinese
                // name is added only when present.
                r["n"] = MwClip(cand[i].NameEs.Length > 0 ? cand[i].NameEs : cand[i].Name, ProdCodeMaxLen);
                if (cand[i].NameZh.Length > 0) r["z"] = MwClip(cand[i].NameZh, ProdCodeMaxLen);
                r["p"] = MwR(cand[i].Price);
                MwProdDiscFields(cand[i], r, wh);
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Adds discount flags to a dictionary row. The StringBuilder overload below applies the
        /// same rule as raw JSON text. No-discount products get only nd. A capped discount "cap" is
        /// added only in hardware mode with a discount above 0.0001, limited to 100 and rounded to
        /// 2 places, so 150 gives 100.
        /// </summary>
        private void MwProdDiscFields(ProdLite p, Dictionary<string, object> r, bool wh)
        {
            if (p == null || r == null) return;
            if (p.NoDiscount)
            {
                r["nd"] = true;
                return;
            }
            if (wh && p.Discount > 0.0001)
                r["cap"] = Math.Round(Math.Min(100.0, p.Discount), 2);
        }

        /// <summary>
        /// This overload writes the same fields as comma-prefixed JSON members into a row that is
        /// already open. It formats with "0.##" in invariant culture, so 7.5 is written as 7.5 and
        /// 10 as 10.
        /// </summary>
        private void MwProdDiscFields(ProdLite p, StringBuilder sb, bool wh)
        {
            if (p == null || sb == null) return;
            if (p.NoDiscount)
            {
                sb.Append(",\"nd\":true");
                return;
            }
            if (wh && p.Discount > 0.0001)
                sb.Append(",\"cap\":").Append(Math.Round(Math.Min(100.0, p.Discount), 2).ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>Mapa customerId → wdisc (0.01–100) de los clientes con descuento en modo ferretería, del snapshot companion. Vacío si el modo no está activo.</summary>
        private Dictionary<int, double> MwWdiscMap()
        {
            // Builds the map from the customers file. Ids that are zero or negative, and discounts
            // that are NaN, infinite or not above 0.0001, are left out. Values are capped at 100
            // and rounded to 2 places.
            var m = new Dictionary<int, double>();
            if (!WhOn()) return m;
            try
            {
                byte[] cb = ReadBytesOrNull(CustomersFile());
                if (cb == null) return m;
                var cs = ShopTicketSync.ObjectsInArray(cb, "customers");
                for (int i = 0; i < cs.Count; i++)
                {
                    int cid = LoyInt(cs[i], "id", 0); if (cid <= 0) continue;
                    double d = LoyDbl(cs[i], "whDisc", 0);
                    if (!double.IsNaN(d) && !double.IsInfinity(d) && d > 0.0001)
                        m[cid] = Math.Round(Math.Min(100.0, d), 2);
                }
            }
            catch { }
            return m;
        }

        /// <summary>Extras por cliente para la web: { customerId: json sin llaves }. En una caja esclava no se sirven.</summary>
        private Dictionary<int, string> MemberWebExtrasSafe()
        {
            // Callers must handle a null result, which means no extras are served from this data
            // directory.
            if (YunImg.IsSlaveDir(_dataDir)) return null;
            return MwMemberExtras();
        }

        /// <summary>
        /// Returns, per customer id, JSON members each starting with a comma and with no
        /// surrounding braces, for splicing into a customer object. Customers whose string would be
        /// empty get no entry.
        /// </summary>
        private Dictionary<int, string> MwMemberExtras()
        {
            // Vales, prefill y descuentos se leen antes de tomar el lock del store.
            var liveMw = new Dictionary<int, string>();
            var vmap = MwVouchersByCustomer();
            var invPre = MwInvPre();
            var wdisc = MwWdiscMap();
            lock (_mwLock)
            {
                MwEnsureLoaded();
                // If the store cannot be loaded the result is an empty map, not null.
                if (!_mwLoaded) return liveMw;
                bool balOn = MwBalOn(), webOn = MwWebOn();
                double rate = WsNum(MwSet(), "rate");
                // balExp stays 0 here and is sent as is with every balance.
                int balExp = 0;
                var ids = new HashSet<int>();
                // The id set is the union of customers with a balance, receipts, referral codes,
                // vouchers, requests, prefill (only when balance or web is on) or a hardware
                // discount. Non-numeric keys are ignored.
                foreach (var k in MwD(_mw, "bal").Keys) { int cid; if (int.TryParse(k, out cid)) ids.Add(cid); }
                foreach (var k in MwD(_mw, "rcpt").Keys) { int cid; if (int.TryParse(k, out cid)) ids.Add(cid); }
                foreach (var k in MwD(_mw, "refs").Keys) { int cid; if (int.TryParse(k, out cid)) ids.Add(cid); }
                foreach (var k in vmap.Keys) ids.Add(k);
                foreach (var o in MwL(_mw, "reqs"))
                {
                    int rc = (int)WsNum(o as Dictionary<string, object>, "cid");
                    if (rc > 0) ids.Add(rc);
                }
                if (balOn || webOn) foreach (var k in invPre.Keys) ids.Add(k);
                // Modo ferretería: clientes con descuento llevan su wdisc.
                foreach (var k in wdisc.Keys) ids.Add(k);
                foreach (var cid in ids)
                {
                    var sb = new StringBuilder();
                    double wd;
                    if (wdisc.TryGetValue(cid, out wd))
                        sb.Append(",\"wdisc\":").Append(wd.ToString("0.##", CultureInfo.InvariantCulture));
                    if (balOn)
                    {
                        // Balance and rate are written in money format for every listed customer
                        // while the balance feature is on, even when the balance is zero.
                        sb.Append(",\"balOn\":true,\"bal\":").Append(WsMoney(MwBalNow(cid, false)))
                          .Append(",\"rate\":").Append(WsMoney(rate)).Append(",\"balExp\":").Append(balExp);
                    }
                    List<string> vs;
                    if (vmap.TryGetValue(cid, out vs) && vs.Count > 0)
                        sb.Append(",\"vouchers\":[").Append(string.Join(",", vs.ToArray())).Append(']');
                    if (webOn)
                    {
                        // Everything in this block is sent only while the member web is on. That
                        // includes the prefill, even though its ids were collected when only the
                        // balance was on.
                        var tk = WsGet(MwD(_mw, "rcpt"), MwKey(cid)) as List<object>;
                        if (tk != null && tk.Count > 0)
                        {
                            sb.Append(",\"tickets\":"); WsWrite(sb, tk);
                        }
                        // Consultas del cliente (Sprint §26/§28), las 30 más recientes.
                        var reqsArr = new List<object>();
                        var rl = MwL(_mw, "reqs");
                        // The request list is appended in order, so walking from the end gives the
                        // newest first. The walk stops after 30 matches for this customer.
                        for (int ri = rl.Count - 1; ri >= 0 && reqsArr.Count < 30; ri--)
                        {
                            var rq = rl[ri] as Dictionary<string, object>;
                            if (rq == null || (int)WsNum(rq, "cid") != cid) continue;
                            var k = WsStr(rq, "k");
                            // Only these five request kinds are shown to the customer, and other
                            // kinds such as birthday entries are skipped.
                            if (k != "inv" && k != "stock" && k != "rsv" && k != "claim" && k != "forget") continue;
                            var o = MwNew();
                            o["id"] = WsStr(rq, "id"); o["k"] = k;
                            o["st"] = WsStr(rq, "st"); o["at"] = WsStr(rq, "at");
                            o["text"] = MwClip(WsStr(rq, "text"), ProdCodeMaxLen);
                            if (WsStr(rq, "until").Length > 0) o["until"] = WsStr(rq, "until");
                            if (WsStr(rq, "note").Length > 0) o["note"] = MwClip(WsStr(rq, "note"), ProdCodeMaxLen);
                            reqsArr.Add(o);
                        }
                        if (reqsArr.Count > 0) { sb.Append(",\"reqs\":"); WsWrite(sb, reqsArr); }
                        // Código de recomendación del cliente (Sprint §30).
                        var refik = MwRefOf(cid, false);
                        if (refik.Length > 0) sb.Append(",\"ref\":").Append(JsonQuote(refik));
                        // Only the presence of a birthday is revealed, not the stored value.
                        if (WsStr(MwD(_mw, "bday"), MwKey(cid)).Length > 0) sb.Append(",\"bday\":true");
                        // Prefill de la cartilla (§9).
                        string pre;
                        // The prefill value is already a JSON object string from MwInvPre and is
                        // appended without quoting.
                        if (invPre.TryGetValue(cid, out pre)) sb.Append(",\"invPre\":").Append(pre);
                    }
                    if (sb.Length > 0) liveMw[cid] = sb.ToString();
                }
            }
            return liveMw;
        }

        /// <summary>Prefill de la cartilla del cliente por su NIF (Sprint §9): el extracto de clientes de la caja trae NIF+dirección, así la web rellena el alta. cid → {nif,name,addr,cp,city,email}; en modo ferretería (Sprint §41) se añade el tipo de cliente.</summary>
        private Dictionary<int, string> MwInvPre()
        {
            // Customers qualify only with a positive id and a NIF of at least 5 characters after
            // trimming. Each field is clipped before quoting.
            var m = new Dictionary<int, string>();
            bool wh = WhOn();
            try
            {
                byte[] cb = ReadBytesOrNull(CustomersFile());
                if (cb == null) return m;
                var cs = ShopTicketSync.ObjectsInArray(cb, "customers");
                for (int i = 0; i < cs.Count; i++)
                {
                    string nif = ShopTicketSync.JsonStr(cs[i], "nif").Trim();
                    int cid = LoyInt(cs[i], "id", 0);
                    if (nif.Length >= 5 && cid > 0)
                    {
                        var pre = new StringBuilder("{\"nif\":");
                        pre.Append(JsonQuote(MwClip(nif, 20))).Append(",\"name\":").Append(JsonQuote(MwClip(ShopTicketSync.JsonStr(cs[i], "name"), ProdCodeMaxLen)))
                           .Append(",\"addr\":").Append(JsonQuote(MwClip(ShopTicketSync.JsonStr(cs[i], "address"), StkExtraDays)))
                           .Append(",\"cp\":").Append(JsonQuote(MwClip(ShopTicketSync.JsonStr(cs[i], "postalCode"), 10)))
                           .Append(",\"city\":").Append(JsonQuote(MwClip(ShopTicketSync.JsonStr(cs[i], "city"), 60)))
                           .Append(",\"email\":").Append(JsonQuote(MwClip(ShopTicketSync.JsonStr(cs[i], "email"), StkExtraDays)));
                        // In hardware mode the customer-type members are appended before the
                        // object is closed.
                        if (wh) MwCtypeAppend(pre, cs[i]);
                        pre.Append('}');
                        m[cid] = pre.ToString();
                    }
                }
            }
            catch { }
            return m;
        }

        /// <summary>Si la caducidad de un vale se aplica (Sprint §56): origin spend/bday siempre; el resto solo con exp_keep &gt; 0.</summary>
        internal static bool MwVoucherExpOn(string v)
        {
            // An empty voucher string never counts as expiring.
            if (string.IsNullOrEmpty(v)) return false;
            string o = ShopTicketSync.JsonStr(v, "origin");
            if (o == "spend" || o == "bday") return true;
            return LoyInt(v, "exp_keep", 0) > 0;
        }

        /// <summary>Vales ABIERTOS del snapshot companion por customer_id, listos para el saldo de la web (Sprint §56): { cid: ["{code,amt,until,k}"] } — k = recharge|bday|ref|points|other. Lee ADEMÁS las copias locales recientes y en vivo, así la web no se queda sin los vales recién creados.</summary>
        private Dictionary<int, List<string>> MwVouchersByCustomer()
        {
            // Merges vouchers by code, case-insensitively. The file is loaded first, then recent
            // copies override it, then live copies override both, so the newest copy of a code
            // wins.
            var res = new Dictionary<int, List<string>>();
            var byCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            byte[] vb;
            try
            {
                vb = ReadBytesOrNull(VouchersStoreFile());
                if (vb != null)
                    foreach (var v in ShopTicketSync.ObjectsInArray(vb, "vouchers"))
                    {
                        string code = ShopTicketSync.JsonStr(v, "code");
                        if (code.Length > 0) byCode[code] = v;
                    }
            }
            catch { }
            // Las copias locales ganan por código al fichero; las en vivo, a las recientes.
            lock (_liveLock)
            {
                for (int lv = 0; lv < _recentVouchers.Count; lv++)
                {
                    string code = ShopTicketSync.JsonStr(_recentVouchers[lv], "code");
                    if (code.Length > 0) byCode[code] = _recentVouchers[lv];
                }
                for (int lv = 0; lv < _liveVouchers.Count; lv++)
                {
                    string code = ShopTicketSync.JsonStr(_liveVouchers[lv], "code");
                    if (code.Length > 0) byCode[code] = _liveVouchers[lv];
                }
            }
            string hoy = MwToday();
            // now is Unix time in milliseconds, which is the unit compared against CcMs below.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            foreach (var v in byCode.Values)
            {
                int cid = LoyInt(v, "customer_id", 0);
                if (cid <= 0) continue;
                // Only open vouchers with more than 0.004 left are listed, so a rounding remainder
                // below half a cent is hidden.
                if (ShopTicketSync.JsonStr(v, "status") != "open") continue;
                double rem = LoyDbl(v, "remaining", 0);
                if (rem <= 0.004) continue;
                // Caducidad (§5): solo los vales con caducidad activa dejan de mostrarse pasada la fecha.
                string until = MwVoucherExpOn(v) ? LoyDay(ShopTicketSync.JsonStr(v, "valid_until")) : "";
                if (until.Length == 10 && string.CompareOrdinal(until, hoy) < 0) continue;
                string org = ShopTicketSync.JsonStr(v, "origin");
                // Any origin starting with "recharge" maps to "recharge", the exact origins bday,
                // ref and points map to themselves, and everything else maps to "other".
                string k = org.StartsWith("recharge", StringComparison.Ordinal) ? "recharge" :
                           org == "bday" ? "bday" : org == "ref" ? "ref" : org == "points" ? "points" : "other";
                List<string> lst;
                // The customer's list is created even when the voucher is not added, and it holds
                // at most 20 vouchers. Which 20 are kept depends on the enumeration order of
                // byCode.
                if (!res.TryGetValue(cid, out lst)) { lst = new List<string>(); res[cid] = lst; }
                if (lst.Count < 20)
                {
                    // nw = entregado hace menos de 7 días.
                    long created = CcMs(v);
                    // nw means created within the last 604800000 ms, which is 7 days. A creation
                    // time up to 3600000 ms (1 hour) ahead of now still counts, and a missing time
                    // (0) never does.
                    bool nw = created > 0 && now - created >= -3600000L && now - created < 604800000L;
                    // ko = vale nacido de un gasto, un cambio o una devolución.
                    string ko = org == "spend" || org == "change" || org == "return" ? ",\"ko\":" + JsonQuote(org) : "";
                    lst.Add("{\"code\":" + JsonQuote(ShopTicketSync.JsonStr(v, "code")) + ",\"amt\":" + WsMoney(rem) + ",\"until\":" + JsonQuote(until) + ",\"k\":" + JsonQuote(k) + (nw ? ",\"nw\":true" : "") + ko + "}");
                }
            }
            return res;
        }

        /// <summary>Panel de la web de clientes: GET consulta (estado, consultas, cliente, margen bajo, legal) y POST acciones.</summary>
        private HttpRes HandleMemberWeb(HttpReq req, string method)
        {
            // A slave hub answers every call with ok false and status 200 before any routing
            // happens.
            if (HubKind() == "slave") return Json(200, "{\"ok\":false,\"error\":\"slave\"}");
            string path = req != null ? req.Path : "";
            if (method == "GET")
            {
                // GET requests pick their reader from the op query value. Any other or missing op
                // returns the panel state, compared against the caller's rev.
                string q = QueryVal(path, "op");
                if (q == "reqs") return MwGetReqs();
                if (q == "lowmargin") return MwLowMargin(QueryVal(path, "rate"));
                if (q == "cust") return MwGetCust(QueryVal(path, "cid"));
                if (q == "legal") return LegalList();
                if (q == "dpapdf") return LegalDpaPdf(QueryVal(path, "ref"));
                return MwGetState(QueryVal(path, "rev"));
            }
            // Methods other than GET and POST get 405.
            if (method != "POST") return Json(405, "{\"ok\":false}");
            string body = BodyText(req != null ? req.Body : null);
            // Bodies that are empty or longer than 65536 characters are rejected before parsing.
            if (body.Length == 0 || body.Length > 65536) return Json(400, "{\"ok\":false,\"error\":\"size\"}");
            var d = WsParse(body) as Dictionary<string, object>;
            if (d == null) return Json(400, "{\"ok\":false,\"error\":\"json\"}");
            string op = WsStr(d, "op");
            if (op == "settings") return MwSetSettings(req, d);
            if (op == "req") return MwReqAct(req, d);
            if (op == "chk")
            {
                // chk only schedules a network pass and answers at once, without waiting for it to
                // run.
                MwNetSchedule(800);
                return Json(200, "{\"ok\":true}");
            }
            if (op == "promo") return MwPromoNow();
            if (op == "dpa") return LegalDpaAccept(req, d);
            if (op == "consents") return LegalConsents(d);
            // An unknown op returns 400 with error "op".
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        /// <summary>Estado del panel: ajustes, saldos positivos y consultas pendientes. Con la misma revisión solo responde «same».</summary>
        private HttpRes MwGetState(string revRaw)
        {
            lock (_mwLock)
            {
                MwEnsureLoaded();
                if (!_mwLoaded) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                // rev is the store revision. A client sending the rev it already has gets only
                // "same", and any non-numeric rev gets the full state.
                long rev = (long)WsNum(_mw, "rev");
                long seenRev;
                if (long.TryParse((revRaw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seenRev) && seenRev == rev)
                    return Json(200, "{\"ok\":true,\"same\":true,\"rev\":" + rev + "}");
                var sb = new StringBuilder("{\"ok\":true,\"rev\":");
                sb.Append(rev).Append(",\"set\":").Append(MwSettingsJson(MwSet()));
                sb.Append(",\"pub\":").Append(JsonQuote(WsStr(_mw, "pub")));
                sb.Append(",\"url\":").Append(JsonQuote(WsStr(_mw, "url")));
                sb.Append(",\"bal\":{");
                bool first = true;
                // The loop iterates over a copy of the keys, so enumeration is unaffected if the
                // balance map changes while the balances are computed.
                foreach (var k in new List<string>(MwD(_mw, "bal").Keys))
                {
                    int cid;
                    if (!int.TryParse(k, out cid)) continue;
                    double bal = MwBalNow(cid, false);
                    // Only balances above 0.004 are listed, and non-numeric keys are skipped.
                    if (bal <= 0.004) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonQuote(k)).Append(':').Append(WsMoney(bal));
                }
                int pend = 0;
                // pend counts requests in the "wait" state, including birthday ones that MwGetReqs
                // hides.
                foreach (var o in MwL(_mw, "reqs"))
                    if (WsStr(o as Dictionary<string, object>, "st") == "wait") pend++;
                sb.Append("},\"pend\":").Append(pend).Append('}');
                return Json(200, sb.ToString());
            }
        }

        /// <summary>Consultas del panel, las 300 más recientes (sin las de cumpleaños).</summary>
        private HttpRes MwGetReqs()
        {
            lock (_mwLock)
            {
                MwEnsureLoaded();
                if (!_mwLoaded) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                var rl = MwL(_mw, "reqs");
                var outList = new List<object>();
                // The loop walks from the end of the list, so the newest requests come first, and
                // it stops after 300 that are not birthday requests.
                for (int i = rl.Count - 1; i >= 0 && outList.Count < 300; i--)
                {
                    var rq = rl[i] as Dictionary<string, object>;
                    if (rq == null || WsStr(rq, "k") == "bday") continue;
                    // The stored request dictionaries are written directly while the lock is held.
                    outList.Add(rq);
                }
                var sb = new StringBuilder("{\"ok\":true,\"reqs\":");
                WsWrite(sb, outList);
                sb.Append('}');
                return Json(200, sb.ToString());
            }
        }

        /// <summary>Ficha de un cliente en el panel: saldo, código de recomendación, cumpleaños y sus últimas 300 líneas del registro (más recientes primero).</summary>
        private HttpRes MwGetCust(string cidRaw)
        {
            int cid;
            // A missing or non-numeric cid parses to 0 and is rejected with 400.
            int.TryParse((cidRaw ?? "").Trim(), out cid);
            if (cid <= 0) return Json(400, "{\"ok\":false,\"error\":\"cid\"}");
            var lines = new List<string>();
            try
            {
                string logPath = MwLogFile();
                if (File.Exists(logPath))
                {
                    // The trailing comma keeps the match exact. For cid 12 the needle is "cid":12,
                    // which does not match "cid":123.
                    string needle = "\"cid\":" + cid.ToString(CultureInfo.InvariantCulture) + ",";
                    // ReadWrite sharing lets the log be read while another writer still has it
                    // open.
                    using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var rd = new StreamReader(fs, Encoding.UTF8))
                    {
                        string line;
                        while ((line = rd.ReadLine()) != null)
                        {
                            if (line.IndexOf(needle, StringComparison.Ordinal) < 0) continue;
                            lines.Add(line.Trim());
                            // The list acts as a rolling window over the file. When the 301st
                            // matching line arrives the oldest is dropped, so only the last 300
                            // remain.
                            if (lines.Count > 300) lines.RemoveAt(0);
                        }
                    }
                }
            }
            catch { }
            var sb = new StringBuilder("{\"ok\":true");
            // The log is read before the lock is taken, so file I/O does not block other store
            // users.
            lock (_mwLock)
            {
                MwEnsureLoaded();
                sb.Append(",\"bal\":").Append(WsMoney(MwBalNow(cid, false)));
                sb.Append(",\"ref\":").Append(JsonQuote(MwRefOf(cid, false)));
                sb.Append(",\"bday\":").Append(JsonQuote(WsStr(MwD(_mw, "bday"), MwKey(cid))));
            }
            sb.Append(",\"log\":[");
            int n = 0;
            // The lines are written in reverse, newest first. Lines that do not start with '{' are
            // skipped, because each line is inserted as raw JSON.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (lines[i].Length < 2 || lines[i][0] != '{') continue;
                if (n++ > 0) sb.Append(',');
                sb.Append(lines[i]);
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>Productos con margen por debajo del umbral: cuenta los que admiten descuento y los que no, y lista hasta 200 de los primeros, de menor a mayor margen.</summary>
        private HttpRes MwLowMargin(string rateRaw)
        {
            List<ProdLite> prods;
            try { prods = InsAllProducts(); } catch { prods = new List<ProdLite>(); }
            int low = 0, lowNd = 0;
            var list = new List<ProdLite>();
            // The rate is a percent, as in the settings (5 means 5 %); without one, AcLexExtraK is
            // the threshold.
            double thr;
            // An unparseable or missing rate falls back to the default threshold. A rate of "15"
            // becomes 0.15.
            if (double.TryParse((rateRaw ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out thr)) thr /= 100;
            else thr = AcLexExtraK;
            for (int i = 0; i < prods.Count; i++)
            {
                var p = prods[i];
                // Products without a positive price and cost, or with a cost over five times the
                // price, are left out of the margin check.
                if (p == null || p.Price <= 0 || p.Cost <= 0 || p.Cost > p.Price * 5) continue;
                // Margin is a fraction of the price. For example price 10 and cost 9 give 0.10,
                // which is below a 0.15 threshold.
                double margin = (p.Price - p.Cost) / p.Price;
                if (margin >= thr) continue;
                // No-discount products below the threshold are only counted in nd and never
                // listed.
                if (p.NoDiscount) { lowNd++; continue; }
                low++;
                // The 200 limit is applied in scan order before sorting, so the list holds the
                // first 200 found, not the 200 lowest overall.
                if (list.Count < 200) list.Add(p);
            }
            // The list is sorted ascending by margin, so the lowest margins come first.
            list.Sort((a, b) => ((a.Price - a.Cost) / a.Price).CompareTo((b.Price - b.Cost) / b.Price));
            var sb = new StringBuilder("{\"ok\":true,\"n\":");
            sb.Append(low).Append(",\"nd\":").Append(lowNd).Append(",\"list\":[");
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // The generic Name is sent here, not the Spanish name used on the customer web.
                sb.Append("{\"id\":").Append(list[i].Id)
                  .Append(",\"bc\":").Append(JsonQuote(list[i].Barcode))
                  .Append(",\"name\":").Append(JsonQuote(list[i].Name))
                  .Append(",\"price\":").Append(WsMoney(list[i].Price))
                  .Append(",\"cost\":").Append(WsMoney(list[i].Cost)).Append('}');
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }
    }
}
