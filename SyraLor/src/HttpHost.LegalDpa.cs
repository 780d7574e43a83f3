/*
 * Serves several HTTP endpoints and their on-disk bookkeeping: a cost-history dispatcher that
 * routes on an "op" value, a legal DPA acceptance log, and records of stocktake Excel rows already
 * imported. Acceptances live in one JSON file that is only read and rewritten while _legalLock is
 * held. Each acceptance is saved locally first and then pushed to a remote service, which returns
 * a signed PDF that is stored back into the same record. Imported Excel rows are kept as "key,
 * tab, UTC ticks" lines in an append-only text file, mirrored in an in-memory dictionary that is
 * loaded lazily and compacted from time to time. StkExcelDoneJson takes _stkImportLock before it
 * reads that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>Servidor HTTP embebido: API GET/POST.</summary>
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Rejects slave hubs with 409, then routes on "op". The query string supplies "op", and a
        /// non-empty "op" in a POST body overrides it. cmp, switch and undo answer only to POST, so
        /// a GET carrying one of them falls through to the final 400 "op" reply, as does any
        /// unknown op.
        /// </summary>
        private HttpRes HandleCostHist(string method, HttpReq req)
        {
            if (HubKind() == "slave")
                return Json(409, "{\"ok\":false,\"error\":\"not_host\"}");
            string op = QueryVal(req.Path, "op") ?? "";
            string body = "";
            if (method == "POST")
            {
                body = req.Body != null ? Encoding.UTF8.GetString(req.Body) : "";
                // An empty body "op" leaves the query value in place, so a form that omits it
                // still reaches the op named in the URL.
                string po = PaGet(body, "op");
                if (po.Length > 0) op = po;
            }
            // ---- MESES: única perilla (aplica en caliente y persiste en disco) ----
            if (op == "cfg")
            {
                if (method == "POST")
                {
                    // The value must fall within 1 to 60 months. For example, "months=0" or
                    // "months=61" gets 400 and changes nothing.
                    int m = (int)PaParse(PaGet(body, "months"));
                    if (m < 1 || m > 60)
                        return Json(400, "{\"ok\":false,\"error\":\"months\"}");
                    try {
                        // The file is written before the in-memory value changes. A failed write
                        // therefore returns 503 and leaves _chMonths as it was.
                        Directory.CreateDirectory(StoreDir());
                        WriteAtomic(ChCfgFile(),
                            Encoding.UTF8.GetBytes("months=" + m.ToString(CultureInfo.InvariantCulture) + "\n"));
                    } catch { return Json(503, "{\"ok\":false,\"error\":\"write\"}"); }
                    // Also sets _chCfgLoaded under _chLock, so the value just written counts as
                    // already loaded.
                    lock (_chLock) { _chMonths = m; _chCfgLoaded = true; }
                }
                // GET and a successful POST both answer with the value ChMonths() reports after
                // any change.
                return Json(200, "{\"ok\":true,\"months\":" + ChMonths() + "}");
            }
            // ---- COMPARE ----
            if (op == "cmp" && method == "POST")
                return ChCompare(body);
            // ---- HISTORIAL ----
            if (op == "list")
            {
                return ChList(req);
            }
            // ---- Huellas de VARIOS EAN en una sola llamada ----
            if (op == "bc")
            {
                // TryParse sets n to 0 when parsing fails, and the range check then restores the
                // default. For example, "n=abc" gives 0 and then 5, and "n=50" also becomes 5.
                int n = 5; int.TryParse(QueryVal(req.Path, "n") ?? "5", out n);
                if (n <= 0 || n > 20) n = 5;
                // "bcs" is preferred over "bc". The value is split on commas and at most the first
                // 60 entries are examined; blank entries and entries over 64 characters still use
                // up that quota. For example, "A,,b" yields keys "a" and "b".
                string[] bcs = (QueryVal(req.Path, "bcs") ?? QueryVal(req.Path, "bc") ?? "").Split(',');
                StringBuilder b = new System.Text.StringBuilder("{\"ok\":true,\"ready\":");
                // _chReady is read here without taking _chLock.
                b.Append(_chReady ? "true" : "false").Append(",\"rows\":{");
                int asked = 0;
                for (int i = 0; i < bcs.Length && i < 60; i++)
                {
                    string art = (bcs[i] ?? "").Trim().ToLowerInvariant();
                    if (art.Length == 0 || art.Length > 64) continue;
                    // asked counts only the keys actually written, so a comma goes before every
                    // key but the first.
                    if (asked++ > 0) b.Append(',');
                    b.Append(JsonQuote(art)).Append(':').Append(ChRowsJson(art, n));
                }
                return Json(200, b.Append("}}").ToString());
            }
            if (op == "switch" && method == "POST")
                return ChSwitchOp(body, req);
            if (op == "undo" && method == "POST")
                return ChUndoOp(body, req);
            if (op == "log")
            {
                // The row limit defaults to 100 and is reset to 100 when it is unparsable, zero or
                // below, or above 1000.
                int lim = 100;
                int.TryParse(QueryVal(req.Path, "n") ?? "100", out lim);
                if (lim <= 0 || lim > 1000) lim = 100;
                StringBuilder b = new System.Text.StringBuilder();
                b.Append("{\"ok\":true,\"rows\":[");
                lock (_chLock)
                {
                    // _chLog is made ready and read under _chLock. Rows go out newest first; for
                    // example, with Count 250 and lim 100, indices 249 down to 150 are written.
                    ChEnsureLogLocked();
                    for (int k = 0, i = _chLog.Count - 1; i >= 0 && k < lim; i--, k++)
                    {
                        if (k > 0) b.Append(',');
                        b.Append(ChSwitchJson(_chLog[i]));
                    }
                }
                b.Append("]}");
                return Json(200, b.ToString());
            }
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        // ---- Registro de aceptación LSSI-CE / GDPR ----
        private string LegalDpaFile() { return Path.Combine(StoreDir(), "legal-dpa.json"); }
        // Todas las operaciones de la cola van tomando _legalLock.
        // ok=false ⇒ la lectura FALLÓ tras reintentar: el que reescribe DEBE
        // abortar — un json que no se leyó no es una cola vacía.
        private List<object> LegalLoadLocked(out bool ok)
        {
            // A missing file is a valid empty queue, with ok true. Otherwise the parse is tried up
            // to 5 times, 100 ms apart. Because the caller holds _legalLock during these sleeps,
            // an unreadable file can block other legal operations for about half a second.
            ok = true;
            string f = LegalDpaFile();
            if (!File.Exists(f)) return new List<object>();
            for (int t = 0; t < 5; t++)
            {
                try
                {
                    Dictionary<string, object> doc = WsParse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                    // A parse that yields no JSON object counts as a failure and is retried, just
                    // like an exception.
                    if (doc != null) return WsArr(WsGet(doc, "items"));
                }
                catch { }
                Thread.Sleep(100);
            }
            // After five failures the caller gets null with ok false. LegalSaveLocked refuses
            // null, so this result can never be saved over the file.
            ok = false;
            return null;
        }
        private bool LegalSaveLocked(List<object> items)
        {
            // A null list means the load failed, so nothing is written.
            if (items == null) return false;
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
            // The envelope carries a schema number (stored as a double) beside the items array.
            d["schema"] = 1d;
            d["items"] = items;
            StringBuilder sb = new StringBuilder();
            WsWrite(sb, d);
            Directory.CreateDirectory(StoreDir());
            // Si no se puede persistir, el alta NO es válida (para que el cliente reintente).
            return WriteAtomicOk(LegalDpaFile(), Encoding.UTF8.GetBytes(sb.ToString()));
        }
        // Datos VIGENTES del negocio (ficha): nombre legal, NIF, domicilio,
        // correo. Se sellan en CADA alta.
        private Dictionary<string, object> LegalShopResp()
        {
            // Builds the business identity stamped into each acceptance from shop-settings.json.
            // If any step throws, the fields read so far are kept and the rest stay empty. All
            // four keys are always returned.
            Dictionary<string, object> g = new Dictionary<string, object>(StringComparer.Ordinal);
            string name = "", nif = "", addr = "", mail = "";
            try
            {
                string f = Path.Combine(StoreDir(), "shop-settings.json");
                string j = StoreFile.ReadText(f);
                if (j != null)
                {
                    name = (PrinterBridge.JsonStr(j, "shopLegalName") ?? "").Trim();
                    // The trade name stands in only when the legal name is blank.
                    if (name.Length == 0) name = (PrinterBridge.JsonStr(j, "shopName") ?? "").Trim();
                    nif = (PrinterBridge.JsonStr(j, "shopNif") ?? "").Trim();
                    string sa = (PrinterBridge.JsonStr(j, "shopAddress") ?? "").Trim();
                    string cc = ((PrinterBridge.JsonStr(j, "shopPostalCode") ?? "").Trim() + " "
                        + (PrinterBridge.JsonStr(j, "shopCity") ?? "").Trim()).Trim();
                    string prov = (PrinterBridge.JsonStr(j, "shopProvince") ?? "").Trim();
                    // The address is "street, postal code and city", plus "(province)" only when
                    // the province differs from the city, ignoring case. For example, "Calle 1",
                    // "45600", "Talavera", "Toledo" gives "Calle 1, 45600 Talavera (Toledo)". A
                    // province equal to the city is left out.
                    if (prov.Length > 0 && !string.Equals(prov, (PrinterBridge.JsonStr(j, "shopCity") ?? "").Trim(),
                        StringComparison.OrdinalIgnoreCase)) cc = (cc + " (" + prov + ")").Trim();
                    addr = sa;
                    if (cc.Length > 0) addr = addr.Length > 0 ? (addr + ", " + cc) : cc;
                    mail = (PrinterBridge.JsonStr(j, "shopEmail") ?? "").Trim();
                }
            }
            catch { }
            // Each field is cut to its own limit: 160 for the name, 20 for the NIF, 160 for the
            // address and 120 for the email.
            g["name"] = MwClip(name, 160);
            g["nif"] = MwClip(nif, 20);
            g["addr"] = MwClip(addr, 160);
            g["email"] = MwClip(mail, 120);
            return g;
        }
        // Registra una aceptación: valida, escribe y SOLO entonces contesta.
        private HttpRes LegalDpaAccept(HttpReq req, Dictionary<string, object> body)
        {
            // Requires an "acc" object. Features are kept only if they appear in LegalFeats, each
            // at most once and in the order received. If none survive, the reply is 400 "feats".
            Dictionary<string, object> acc = WsDict(body, "acc");
            if (acc == null) return Json(400, "{\"ok\":false,\"error\":\"acc\"}");
            List<object> feats = new List<object>();
            foreach (object o in WsArr(WsGet(acc, "feats")))
            {
                string f = WsS(o);
                if (Array.IndexOf(LegalFeats, f) >= 0 && !feats.Contains(f)) feats.Add(f);
            }
            if (feats.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"feats\"}");
            // One local clock reading feeds both the reference and the "at" stamp, so the two
            // always agree.
            DateTime now = DateTime.Now;
            // DeviceId puede ser null: se mapea a "" explícito antes de operar con el valor.
            string devIdDpa = DeviceId() ?? "";
            Dictionary<string, object> e = new Dictionary<string, object>(StringComparer.Ordinal);
            // Hyphens are removed from the device id. For example, device "ab-12" gives
            // "DPA-ab12-" followed by the 14-digit timestamp, and an empty id gives "DPA-"
            // followed directly by the timestamp.
            e["ref"] = "DPA-" + (devIdDpa.Length > 0 ? devIdDpa.Replace("-", "") + "-" : "")
                + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            e["at"] = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            e["ver"] = MwClip(WsStr(acc, "ver"), 40);
            e["pver"] = MwClip(WsStr(acc, "pver"), 40);
            e["feats"] = feats;
            // The device label gets " (principal)" unless the hub is a slave.
            e["device"] = MwClip(devIdDpa + (HubKind() == "slave" ? "" : " (principal)"), 60);
            // El cuerpo manda; si no llega, el usuario de la cabecera.
            string un = MwClip(WsStr(acc, "user"), 60);
            if (un.Length == 0 && req != null && req.UserName != null) un = MwClip(req.UserName, 60);
            e["user"] = un;
            e["resp"] = LegalShopResp();
            e["synced"] = false;
            // Loading, appending and saving all happen inside one lock hold, so two acceptances
            // cannot overwrite each other. A read failure returns 503 before anything is written;
            // a write failure returns 500, so the client retries.
            lock (_legalLock)
            {
                bool okD; List<object> items = LegalLoadLocked(out okD);
                if (!okD) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                items.Add(e);
                if (!LegalSaveLocked(items))
                    return Json(500, "{\"ok\":false,\"error\":\"store_write\"}");
            }
            // Sube el alta; si no hay red o falla, queda pendiente para el reintento.
            bool synced = LegalPushOne(WsStr(e, "ref"));
            return Json(200, "{\"ok\":true,\"ref\":" + JsonQuote(WsStr(e, "ref"))
                + ",\"synced\":" + (synced ? "true" : "false") + "}");
        }
        // Sube UNA aceptación al servidor y guarda el PDF firmado.
        // Devuelve si quedó sincronizada (true también si ya lo estaba).
        private bool LegalPushOne(string refId)
        {
            // Finds the record under the lock, then calls the remote service with no lock held, so
            // other legal requests are not blocked during the network round trip. Afterwards the
            // file is reloaded and changed under the lock again.
            Dictionary<string, object> got = null;
            lock (_legalLock)
            {
                bool okP; List<object> items = LegalLoadLocked(out okP);
                if (!okP) return false;
                foreach (object o in items)
                {
                    Dictionary<string, object> m = o as Dictionary<string, object>;
                    // There is no break here, so if several records share a ref, the last one
                    // wins.
                    if (m != null && WsStr(m, "ref") == refId) got = m;
                }
            }
            if (got == null) return false;
            // A record counts as done only when it is marked synced and also holds a PDF. A synced
            // flag without a PDF is pushed again.
            if (WsBool(got, "synced") && WsStr(got, "pdf").Length > 0) return true;
            string dot, skey;
            if (!LoyWebKey(out dot, out skey)) return false;
            Dictionary<string, object> acc = new Dictionary<string, object>(StringComparer.Ordinal);
            // Only these fields go out, with the stored "resp" sent as "shop"; the local "ver" and
            // "synced" are not sent.
            foreach (string k in new string[] { "ref", "at", "pver", "feats", "device", "user" })
                acc[k] = WsGet(got, k);
            acc["shop"] = WsGet(got, "resp");
            Dictionary<string, object> env = new Dictionary<string, object>(StringComparer.Ordinal);
            env["acc"] = acc;
            StringBuilder b = new StringBuilder();
            WsWrite(b, env);
            int st; string txt;
            try { txt = LoyWebPost("dpa", b.ToString(), dot, skey, out st); }
            catch { return false; }
            // Success needs HTTP 200, a positive OfferWebOk, and a "pdf" string of at least 100
            // characters. Anything else leaves the record pending.
            if (st != 200 || !OfferWebOk(txt)) return false;
            Dictionary<string, object> res = WsParse(txt) as Dictionary<string, object>;
            string pdf = res != null ? WsStr(res, "pdf") : "";
            if (pdf.Length < 100) return false;
            Dictionary<string, object> rec = res != null ? WsDict(res, "rec") : null;
            bool okW; bool wok;
            lock (_legalLock)
            {
                // The file is reloaded instead of reusing "got", because other acceptances may
                // have been appended while the request was in flight; saving the older list would
                // drop them.
                List<object> items = LegalLoadLocked(out okW);
                if (!okW) return false;
                foreach (object o in items)
                {
                    Dictionary<string, object> m = o as Dictionary<string, object>;
                    if (m == null || WsStr(m, "ref") != refId) continue;
                    m["pdf"] = pdf;
                    m["synced"] = true;
                    // The stored version is replaced by the server's "rec.ver" only when the
                    // server sends a non-empty one.
                    if (rec != null && WsStr(rec, "ver").Length > 0) m["ver"] = WsStr(rec, "ver");
                    m["syncedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                wok = LegalSaveLocked(items);
            }
            return wok;
        }
        private HttpRes LegalList()
        {
            // First collects every record that lacks the synced flag or a PDF, then pushes at most
            // the first 5 in file order. Finally it reloads the file and returns all records
            // newest first, each showing "hasPdf" instead of the PDF text.
            List<string> pend = new List<string>();
            lock (_legalLock)
            {
                bool nk; List<object> items = LegalLoadLocked(out nk);
                if (!nk) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                foreach (object o in items)
                {
                    Dictionary<string, object> m = o as Dictionary<string, object>;
                    if (m != null && !(WsBool(m, "synced") && WsStr(m, "pdf").Length > 0))
                        pend.Add(WsStr(m, "ref"));
                }
            }
            // Each push takes and releases _legalLock itself, so none of them runs inside this
            // method's lock. Their results are ignored; the reload below reflects whatever they
            // managed to save.
            for (int i = 0; i < pend.Count && i < 5; i++) LegalPushOne(pend[i]);
            List<object> outItems = new List<object>();
            lock (_legalLock)
            {
                bool wk; List<object> items = LegalLoadLocked(out wk);
                if (!wk) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    Dictionary<string, object> m = items[i] as Dictionary<string, object>;
                    if (m == null) continue;
                    // A shallow copy, so removing "pdf" affects only the reply.
                    Dictionary<string, object> c = new Dictionary<string, object>(m, StringComparer.Ordinal);
                    c["hasPdf"] = WsStr(m, "pdf").Length > 0;
                    c.Remove("pdf");
                    outItems.Add(c);
                }
            }
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"items\":");
            WsWrite(sb, outItems);
            sb.Append('}');
            return Json(200, sb.ToString());
        }
        private HttpRes LegalDpaPdf(string refId)
        {
            // The first record whose ref matches exactly, after trimming, decides the reply. A
            // record without a PDF answers 200 with "pending", which keeps it apart from the 404
            // for an unknown ref.
            refId = (refId ?? "").Trim();
            lock (_legalLock)
            {
                bool gk; List<object> items = LegalLoadLocked(out gk);
                if (!gk) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                foreach (object o in items)
                {
                    Dictionary<string, object> m = o as Dictionary<string, object>;
                    if (m == null || WsStr(m, "ref") != refId) continue;
                    string pdf = WsStr(m, "pdf");
                    if (pdf.Length == 0)
                        return Json(200, "{\"ok\":false,\"error\":\"pending\"}");
                    return Json(200, "{\"ok\":true,\"ref\":" + JsonQuote(refId) + ",\"pdf\":" + JsonQuote(pdf) + "}");
                }
            }
            return Json(404, "{\"ok\":false,\"error\":\"not_found\"}");
        }
        // Consulta de consentimientos: si el servidor no contesta o rechaza,
        // devuelve 200 con ok:false/error y el cliente reintenta.
        private HttpRes LegalConsents(Dictionary<string, object> body)
        {
            // Without web credentials the reply is "register". Network exceptions and non-OK
            // replies become 200 with "net", and the reply includes the status when one was
            // received. A successful server reply is passed through unchanged.
            string dot, skey;
            if (!LoyWebKey(out dot, out skey))
                return Json(200, "{\"ok\":false,\"error\":\"register\"}");
            Dictionary<string, object> env = new Dictionary<string, object>(StringComparer.Ordinal);
            // Forwards the client's "pdf" flag together with the current shop identity from
            // LegalShopResp.
            env["pdf"] = WsBool(body, "pdf");
            env["shop"] = LegalShopResp();
            StringBuilder b = new StringBuilder();
            WsWrite(b, env);
            int st; string txt;
            try { txt = LoyWebPost("consents", b.ToString(), dot, skey, out st); }
            catch { return Json(200, "{\"ok\":false,\"error\":\"net\"}"); }
            if (st != 200 || !OfferWebOk(txt))
                return Json(200, "{\"ok\":false,\"error\":\"net\",\"status\":"
                    + st.ToString(CultureInfo.InvariantCulture) + "}");
            return Json(200, txt);
        }
        // ---- STOCKTAKE: cola de filas YA importadas del Excel ----
        // Archivo + diccionario en memoria, sin tocar el JSON del stock activo.
        private string StkExcelDoneFile() { return Path.Combine(StoreDir(), "stocktake-excel-done.txt"); }
        /// <summary>
        /// True when the last load threw. This makes the next StkExcelLoadLocked read the file
        /// again and keeps compaction from running on a partial dictionary.
        /// </summary>
        private bool _stkExcelLoadBad;
        // sanea para una línea-clave: sin separadores de campo/línea.
        private static string StkExcelClean(string s)
        {
            // Null becomes empty, and trimming happens before the 120-character cut, so
            // surrounding spaces never use up that limit.
            s = (s ?? "").Trim();
            // Text is cut to 120 characters before separators are replaced, so the output has the
            // same length as the cut input.
            if (s.Length > 120) s = s.Substring(0, 120);
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
        private static string StkExcelKey(string po, string bc)
        {
            // The PO keeps its case and the barcode is lowercased. For example, "PO7" and " ABC "
            // give "PO7", a tab, then "abc". If either part is empty, the result is "", which
            // every caller treats as "no key".
            po = StkExcelClean(po);
            bc = StkExcelClean(bc).ToLowerInvariant();
            if (po.Length == 0 || bc.Length == 0) return "";
            return po + "\t" + bc;
        }
        // Clave de una fila del Excel: PO + BC, más la identidad-de-producto
        // solo cuando el BC está duplicado.
        private static string StkExcelKeyRow(string po, string row)
        {
            // The product identity is appended only when the base key and the row id are both
            // non-empty and the barcode is a duplicate, according to IsDupBarcode or the row's own
            // dupBarcode flag. Otherwise the plain PO-plus-barcode key is used.
            string bc = PrinterBridge.JsonStr(row ?? "", "barcode");
            string baseKey = StkExcelKey(po, bc);
            if (baseKey.Length == 0) return baseKey;
            string id = StkExcelClean(StocktakeRowId(row ?? ""));
            if (id.Length == 0) return baseKey;
            if (!IsDupBarcode(bc) && !JsonFlagTrue(row ?? "", "dupBarcode"))
                return baseKey;
            return baseKey + StkExcelIdMark + id;
        }

        // Clave sin la identidad-de-producto (si la tenía). Sirve para el RESCATE:
        // una clave anotada sin el +id se busca también por la clave base.
        private static string StkExcelBaseKey(string key)
        {
            // Cuts at the first StkExcelIdMark; a key without one comes back unchanged.
            if (string.IsNullOrEmpty(key)) return "";
            int i = key.IndexOf(StkExcelIdMark, StringComparison.Ordinal);
            return i < 0 ? key : key.Substring(0, i);
        }
        // Anota la clave base de una clave-con-identidad-de-producto.
        private void StkExcelNoteIdLocked(string key)
        {
            // Only keys that actually carry an identity add their base key, and a base key is
            // added only when it is non-empty. This index lets a plain base-key lookup find rows
            // that were recorded with an identity.
            if (_stkExcelIdBc == null) _stkExcelIdBc = new HashSet<string>(StringComparer.Ordinal);
            string baseKey = StkExcelBaseKey(key);
            if (baseKey.Length > 0 && baseKey.Length < key.Length) _stkExcelIdBc.Add(baseKey);
        }
        // Carga perezosa: solo guarda lo que sigue vigente (400 días).
        private void StkExcelLoadLocked()
        {
            // A failure while reading marks the load as incomplete, so it is attempted again on
            // the next call and merged into the keys already held.
            if (_stkExcelDone != null && !_stkExcelLoadBad) return;
            if (_stkExcelDone == null)
            {
                _stkExcelDone = new Dictionary<string, long>(StringComparer.Ordinal);
                _stkExcelIdBc = new HashSet<string>(StringComparer.Ordinal);
                _stkExcelAppended = 0;
            }
            // The flag is cleared before reading, and a missing file counts as a complete load.
            _stkExcelLoadBad = false;
            try
            {
                string path = StkExcelDoneFile();
                if (!File.Exists(path)) return;
                // Each line must hold the PO, the barcode part and the UTC ticks, separated by
                // tabs; lines that are too short, have unparsable ticks or are older than 400 days
                // are skipped. A key repeated later in the file overwrites the earlier tick value.
                long minTicks = DateTime.UtcNow.AddDays(-400).Ticks;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] a = line.Split('\t');
                    if (a.Length < 3) continue;
                    long t;
                    if (!long.TryParse(a[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out t)) continue;
                    if (t < minTicks) continue;
                    string key = a[0] + "\t" + a[1];
                    if (a[0].Length == 0 || a[1].Length == 0) continue;
                    _stkExcelDone[key] = t;
                    StkExcelNoteIdLocked(key);
                }
            }
            catch { _stkExcelLoadBad = true; }
        }

        /// <summary>
        /// A key is done if it matches exactly. If it carries an identity, only its base key is
        /// checked as a fallback. If it is a plain key, it is also done when some identity variant
        /// of it was recorded. For example, after storing base+mark+"X", a query for the base key
        /// is true, but a query for base+mark+"Y" is false.
        /// </summary>
        private bool StkExcelDoneLocked(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            StkExcelLoadLocked();
            if (_stkExcelDone.ContainsKey(key)) return true;
            // RESCATE: una clave con +id se busca también por su clave base.
            string baseKey = StkExcelBaseKey(key);
            if (baseKey.Length < key.Length) return _stkExcelDone.ContainsKey(baseKey);
            // Clave base de alguna clave anotada con identidad-de-producto.
            return _stkExcelIdBc != null && _stkExcelIdBc.Contains(key);
        }
        /// <summary>
        /// Memory is updated before disk, and disk errors are swallowed, so a key counts as done
        /// for this process even when it could not be saved. A key that is already held returns
        /// early and writes nothing.
        /// </summary>
        private void StkExcelRememberLocked(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            StkExcelLoadLocked();
            if (_stkExcelDone.ContainsKey(key)) return;
            long now = DateTime.UtcNow.Ticks;
            _stkExcelDone[key] = now;
            StkExcelNoteIdLocked(key);
            try
            {
                Directory.CreateDirectory(StoreDir());
                string path = StkExcelDoneFile();
                _stkExcelAppended++;
                // Compaction runs after 2000 appends, or when more than 300000 keys are held,
                // and only once the file has been fully loaded.
                // Example: 300500 keys drops the 500 oldest and keeps 300000.
                if (!_stkExcelLoadBad && (_stkExcelAppended >= 2000 || _stkExcelDone.Count > 300000))
                {
                    // Compactación defensiva: reescribe solo lo vigente.
                    List<KeyValuePair<string, long>> vivas = new List<KeyValuePair<string, long>>(_stkExcelDone);
                    // Sorted by ascending ticks so that the oldest entries come first and are the
                    // ones dropped.
                    vivas.Sort(delegate(KeyValuePair<string, long> x, KeyValuePair<string, long> y)
                            { return x.Value.CompareTo(y.Value); }); // más viejas fuera
                    // The key just added is already in _stkExcelDone, so the compacted file
                    // includes it without a separate append.
                    int drop = vivas.Count - 300000; if (drop < 0) drop = 0;
                    StringBuilder sb = new StringBuilder();
                    Dictionary<string, long> nuevo = new Dictionary<string, long>(StringComparer.Ordinal);
                    for (int i = drop; i < vivas.Count; i++)
                    {
                        nuevo[vivas[i].Key] = vivas[i].Value;
                        sb.Append(vivas[i].Key).Append('\t')
                          .Append(vivas[i].Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
                    }
                    // Written to a temporary file and then swapped in with File.Replace, or moved
                    // into place when no file exists yet, so the live file is replaced in one step
                    // instead of being rewritten in place.
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    // The dictionary and the identity index are rebuilt from the kept entries
                    // only, and the append counter starts again from zero.
                    _stkExcelDone = nuevo;
                    _stkExcelIdBc = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string k in nuevo.Keys) StkExcelNoteIdLocked(k);
                    _stkExcelAppended = 0;
                }
                else
                {
                    // Normal path: one "key, tab, ticks" line appended, matching the format the
                    // loader parses.
                    File.AppendAllText(path, key + "\t"
                        + now.ToString(CultureInfo.InvariantCulture) + "\n", new UTF8Encoding(false));
                }
            }
            catch { }
        }
        // Todas las filas hechas de unos POs, como array JSON.
        private string StkExcelDoneJson(HashSet<string> pos)
        {
            // Returns "[]" when there are no POs, without taking the lock. Each key is split at
            // its first tab into the PO and the rest, and the rest is split at StkExcelIdMark into
            // barcode and id. For example, "PO7", a tab, then "abc" gives
            // {"po":"PO7","barcode":"abc"}. POs are compared exactly, including case, and rows
            // follow dictionary order.
            StringBuilder sb = new StringBuilder("[");
            if (pos == null || pos.Count == 0) return "[]";
            bool first = true;
            lock (_stkImportLock)
            {
                StkExcelLoadLocked();
                foreach (string key in _stkExcelDone.Keys)
                {
                    int tab = key.IndexOf('\t');
                    if (tab <= 0) continue;
                    string po = key.Substring(0, tab);
                    if (!pos.Contains(po)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    string rest = key.Substring(tab + 1);
                    int im = rest.IndexOf(StkExcelIdMark, StringComparison.Ordinal);
                    sb.Append("{\"po\":").Append(JsonQuote(po))
                      .Append(",\"barcode\":").Append(JsonQuote(im < 0 ? rest : rest.Substring(0, im)));
                    if (im >= 0) sb.Append(",\"id\":").Append(JsonQuote(rest.Substring(im + StkExcelIdMark.Length)));
                    sb.Append('}');
                }
            }
            sb.Append(']');
            return sb.ToString();
        }
        // PO efectivo de una fila: su excelPo, y si no el PO del lote.
        private static string StkExcelPoOf(string item, string batchPo)
        {
            // The result is trimmed but not otherwise cleaned. A blank excelPo falls back to the
            // batch PO.
            string p = PrinterBridge.JsonStr(item ?? "", "excelPo");
            if (string.IsNullOrEmpty(p)) p = batchPo ?? "";
            return p.Trim();
        }
        // Cola JSON con las claves ya hechas, para anexar a una respuesta.
        private static string StkExcelDoneTail(List<string> done)
        {
            // The text starts with a comma so it can be spliced in after existing members of a
            // JSON object. When there is nothing to add, it is empty.
            if (done == null || done.Count == 0) return "";
            StringBuilder b = new StringBuilder();
            b.Append(",\"excelDoneCount\":").Append(done.Count).Append(",\"excelDone\":[");
            for (int i = 0; i < done.Count; i++)
            {
                if (i > 0) b.Append(',');
                b.Append(JsonQuote(done[i]));
            }
            b.Append(']');
            return b.ToString();
        }
        // Empalma ,"excelDoneCount":N,"excelDone":[...] antes del } JSON de la respuesta del hub.
        private static HttpRes StkExcelAppendTail(HttpRes res, string tail)
        {
            // Inserts the tail just before the last '}' of the trimmed body and keeps the status
            // code. For example, {"ok":true} with one done key becomes
            // {"ok":true,"excelDoneCount":1,"excelDone":["k"]}. A body with no '}' is returned as
            // it was.
            if (res == null || res.Body == null || string.IsNullOrEmpty(tail)) return res;
            string t = Encoding.UTF8.GetString(res.Body).TrimEnd();
            int i = t.LastIndexOf('}');
            if (i < 0) return res;
            return Json(res.Code, t.Substring(0, i) + tail + t.Substring(i));
        }

        // ==== POs escaneados ====
        private string StkPoFile() { return Path.Combine(StoreDir(), "stocktake-po-done.txt"); }
        // Un PO solo numérico lleva el prefijo "po-id-".
        private static string StkPoNorm(string po)
        {
            // A PO made only of digits gets the prefix; any other character leaves it as cleaned.
            // For example, "1234" becomes "po-id-1234", and "A12" stays "A12".
            po = StkExcelClean(po);
            if (po.Length == 0) return "";
            for (int i = 0; i < po.Length; i++)
            {
                char c = po[i];
                if (c < '0' || c > '9') return po;
            }
            return "po-id-" + po;
        }
        // misma lógica que StkExcelClean pero respetando el tope de cada campo
        private static string StkPoField(string s, int max)
        {
            // Separators are replaced before the cut, unlike StkExcelClean. Since each replacement
            // keeps the length, the cut lands at the same place.
            s = (s ?? "").Trim().Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            return s.Length <= max ? s : s.Substring(0, max);
        }
        // Clave de un trabajo: solo chars seguros (dígitos, letras ASCII,
        // '-', '_' y '.'), como mucho 100.
        private static bool StkPoJobOk(string job)
        {
            // Accepts 1 to 100 characters drawn only from ASCII letters, digits, '-', '_' and '.'.
            if (string.IsNullOrEmpty(job) || job.Length > 100) return false;
            for (int i = 0; i < job.Length; i++)
            {
                char c = job[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z')
                    || (c >= 'A' && c <= 'Z') || c == '-' || c == '_' || c == '.') continue;
                return false;
            }
            return true;
        }
        // El stkJob del cuerpo define el trabajo; si no vale, el id del import.
        private static string StkPoJobOfBody(string rawBody)
        {
            try
            {
                // The body's top-level "stkJob" wins only if it passes StkPoJobOk. If parsing
                // throws or the value is not accepted, the import id from StkImportIdOf is used
                // instead.
                Dictionary<string, string> pa = HeldStkTop(rawBody ?? "");
                string j = HeldStkStr(pa, "stkJob").Trim();
                if (StkPoJobOk(j)) return j;
            }
            catch { }
            return StkImportIdOf(rawBody);
        }
        private static string StkPoJobOfRow(string item, string bodyJob)
        {
            // The row's own valid "stkJob" wins. Otherwise the body's job is used, and null
            // becomes "".
            string j = PrinterBridge.JsonStr(item ?? "", "stkJob").Trim();
            return StkPoJobOk(j) ? j : (bodyJob ?? "");
        }
        // Familia de una fila stockadd: su job propio o la familia de su key
        // (sin "sa-" y sin el sufijo numérico tras el último guion).
        private static string StkPoJobOfStockAdd(string row, string key)
        {
            // A valid "stkJob" on the row is returned as is. Otherwise the key loses a leading
            // "sa-" and then a trailing "-digits" part. For example, "sa-abc-12" gives "abc",
            // "sa-abc-x1" stays "abc-x1", "sa-abc-" stays "abc-" because tag_alpha is false for an
            // empty tail, and "sa-12" gives "12". The derived family is not checked with
            // StkPoJobOk.
            string j = PrinterBridge.JsonStr(row ?? "", "stkJob").Trim();
            if (StkPoJobOk(j)) return j;
            string k = key ?? "";
            if (k.StartsWith("sa-", StringComparison.Ordinal)) k = k.Substring(3);
            int cut = k.LastIndexOf('-');
            if (cut > 0)
            {
                bool tag_alpha = cut < k.Length - 1;
                for (int i = cut + 1; i < k.Length; i++)
                    if (k[i] < '0' || k[i] > '9') { tag_alpha = false; break; }
                if (tag_alpha) k = k.Substring(0, cut);
            }
            return k;
        }
    }
}
