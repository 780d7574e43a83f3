/*
 * Serves the /api/codestock* family of requests: the product list, the estimate list, the sold
 * map, confirmation of estimated splits and the migration report. Callers that are not on loopback
 * must be unblocked and key-paired, and every caller must pass AllowDb before any route runs. The
 * option/order and split handlers get the first chance at each path, then the fixed paths here are
 * matched. The list reply is built from a snapshot taken under _prodIdxLock. A confirmation
 * changes the allocation under that same lock and then schedules a save. The migration report file
 * is read as stored and is marked seen with an atomic rewrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// /api/codestock* (per-code stock): the product list, estimates, migration report,
        /// confirmation, sold map, links, options, orders and splits. A slave answers reads from
        /// its own mirror and forwards writes to the master.
        /// </summary>
        private HttpRes TryCodeStockRoute(HttpReq req, string path, string method, bool loop, string device, string user, string kind)
        {
            // Any other path returns null so the caller can go on to its other routes.
            if (!path.StartsWith("/api/codestock", StringComparison.Ordinal)) return null;
            // Loopback requests skip the block and pairing checks; every other caller gets a 403
            // need_pair unless both pass.
            if (!loop)
            {
                if (IsBlocked(req, device) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            // The access-code check applies to loopback requests as well.
            if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            // Each sub-route returns null when the path is not its own, so the fixed paths below
            // are only reached after both decline.
            HttpRes res = TryMcsOptOrderRoute(req, path, method, user, device);
            if (res != null) return res;
            res = TryCodeSplitRoute(req, path, method, loop, device, user, kind);
            if (res != null) return res;
            if (path == "/api/codestock-link") return StockLinkRoute(req, method, loop, user, device, kind);
            if (path == "/api/codestock-ok")
            {
                if (method != "POST") return Json(405, "{\"ok\":false}");
                // A slave does not change its mirror itself; the confirmation is forwarded to the
                // master.
                if (HubKind() == "slave") return CodeStockViaMaster(req, user, "/api/codestock-ok");
                return CodeStockOkRes(req, user);
            }
            if (path == "/api/codestock-migrate")
            {
                // POST marks the report seen, GET reads it, and any other method gets 405.
                if (method == "POST") return CodeStockMigSeenRes();
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return CodeStockMigRes();
            }
            // Any other /api/codestock* path not matched so far falls through with null.
            if (path != "/api/codestock" && path != "/api/codestock-est" && path != "/api/codestock-sold") return null;
            if (method != "GET") return Json(405, "{\"ok\":false}");
            if (path == "/api/codestock-sold") return CodeStockSoldRes(req);
            return CodeStockListRes(req, path == "/api/codestock-est");
        }

        /// <summary>
        /// The per-code split of every multi-code product ({"id","stock"} plus the product JSON's
        /// code fields), or of the one named by id. estOnly keeps the products that still hold
        /// estimated codes. The share/split lists close the reply; the slave pull adopts both.
        /// </summary>
        private HttpRes CodeStockListRes(HttpReq req, bool estOnly)
        {
            // When code allocation is off, the reply is still 200, with ok:false and error "off".
            if (!_codeAllocOn) return Json(200, "{\"ok\":false,\"error\":\"off\"}");
            int want = 0;
            // A missing or unparsable id leaves want at 0, which means every multi-code product is
            // listed.
            int.TryParse(QueryVal(req.Path, "id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out want);
            List<ProdLite> prods = new List<ProdLite>();
            string shareJson;
            lock (_prodIdxLock)
            {
                // The seen set keeps only the first entry of an id that appears twice in
                // _prodList.
                HashSet<int> seen = new HashSet<int>();
                if (_prodList != null)
                {
                    for (int i = 0; i < _prodList.Count; i++)
                    {
                        ProdLite p = _prodList[i];
                        // Null, gone, non-positive-id and single-code products are never listed.
                        if (p == null || p.Gone || p.Id <= 0 || !CodeMulti(p)) continue;
                        if (want > 0 && p.Id != want) continue;
                        if (!seen.Add(p.Id)) continue;
                        if (estOnly)
                        {
                            CodeAlloc a;
                            // In estimate mode, a product with no allocation or an empty Est list
                            // is skipped.
                            if (!_codeAlloc.TryGetValue(p.Id, out a) || a == null || a.Est == null || a.Est.Count == 0) continue;
                        }
                        prods.Add(p);
                    }
                }
                // The share/split JSON is taken under the same lock as the product snapshot. It is
                // appended straight after the closing bracket, so it must be empty or begin with
                // its own comma for the reply to stay valid JSON.
                shareJson = CodeShareListJsonLocked();
            }
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"items\":[");
            for (int i = 0; i < prods.Count; i++)
            {
                ProdLite p = prods[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"barcode\":").Append(JsonQuoteStr(p.Barcode ?? ""));
                // The name falls back to NameEs when Name is empty.
                sb.Append(",\"name\":").Append(JsonQuoteStr((p.Name ?? "").Length > 0 ? p.Name : (p.NameEs ?? "")));
                if ((p.NameZh ?? "").Length > 0) sb.Append(",\"nameZh\":").Append(JsonQuoteStr(p.NameZh));
                sb.Append(",\"stock\":").Append(NumInv(p.StockShop));
                sb.Append(",\"stockWarehouse\":").Append(NumInv(p.StockWh));
                sb.Append(CodeStockJsonPart(p));
                if (estOnly)
                {
                    // The JSON is built outside the first lock, so the allocation is looked up
                    // again here. It is written only if it still has an Est list.
                    lock (_prodIdxLock)
                    {
                        CodeAlloc a;
                        if (_codeAlloc.TryGetValue(p.Id, out a) && a != null && a.Est != null)
                            sb.Append(",\"estWhy\":").Append(JsonQuoteStr(a.EstWhy ?? "")).Append(",\"estAt\":").Append(JsonQuoteStr(a.EstAt ?? ""));
                    }
                }
                sb.Append('}');
            }
            sb.Append(']').Append(shareJson).Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Confirms a product's estimated split: {"id":n} clears every estimate and stamps OkAt,
        /// {"id":n,"code":c} clears that code only (OkAt once none is left). A confirmed split is
        /// marked estimated again only by a user action (CodeEstMarkLocked).
        /// </summary>
        private HttpRes CodeStockOkRes(HttpReq req, string user)
        {
            string raw = BodyText(req != null ? req.Body : null);
            int id = ProdMergeIdOf(raw, "id");
            string code = (ShopTicketSync.JsonStr(raw, "code") ?? "").Trim();
            // The id is validated before the on/off check, so bad arguments give 400 even when
            // allocation is off.
            if (id <= 0) return Json(400, "{\"ok\":false,\"error\":\"args\"}");
            if (!_codeAllocOn) return Json(200, "{\"ok\":false,\"error\":\"off\"}");
            ProdLite p;
            string okAt;
            lock (_prodIdxLock)
            {
                p = SlProdLocked(id);
                if (p == null) return Json(200, "{\"ok\":false,\"error\":\"gone\"}");
                // A null allocation means the product has no per-code split to confirm, and the
                // reply is error "single".
                CodeAlloc a = CodeAllocLocked(p, true, p.StockShop, p.StockWh);
                if (a == null) return Json(200, "{\"ok\":false,\"error\":\"single\"}");
                // A named code must be one of the product's own codes; otherwise nothing is
                // changed.
                if (code.Length > 0 && CodeIn(CodeListOf(p), code) == null) return Json(200, "{\"ok\":false,\"error\":\"code\"}");
                // Passing null clears every estimate, while a code clears only that one.
                CodeEstClearLocked(a, code.Length > 0 ? code : null);
                // OkAt is stamped in ISO 8601 UTC with milliseconds, and only when no estimate is
                // left. After a partial confirmation that leaves other codes estimated, the
                // previous OkAt is kept.
                if (a.Est == null) a.OkAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                okAt = a.OkAt ?? "";
                // The note records the user and, for a single-code confirmation, " code=" with
                // that code.
                CodeFixNoteLocked(p, "ok", null, a, (user ?? "") + (code.Length > 0 ? " code=" + code : ""));
                // The save is scheduled rather than written at once.
                CodeSaveSoonLocked();
            }
            // The reply is built after the lock is released, from the product captured inside it.
            return Json(200, "{\"ok\":true,\"id\":" + id.ToString(CultureInfo.InvariantCulture)
                + ",\"okAt\":" + JsonQuoteStr(okAt) + CodeStockJsonPart(p) + "}");
        }

        /// <summary>The report CodeStockMigrate wrote (codestock-migrate.json), or none:true.</summary>
        private HttpRes CodeStockMigRes()
        {
            string text = "";
            try
            {
                string f = CodeStockMigFile();
                // A missing file or a read error leaves text empty.
                if (File.Exists(f)) text = File.ReadAllText(f, Encoding.UTF8).Trim();
            }
            catch { text = ""; }
            // Anything that does not start with '{' is treated as no report.
            if (text.Length == 0 || text[0] != '{') return Json(200, "{\"ok\":true,\"none\":true}");
            return Json(200, text);
        }

        /// <summary>Marks the migration report as seen, so the till shows it once.</summary>
        private HttpRes CodeStockMigSeenRes()
        {
            string f = CodeStockMigFile();
            Dictionary<string, object> o = null;
            // A missing file, a parse failure or a non-object body all give the none reply.
            try { if (File.Exists(f)) o = WsParse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>; }
            catch { o = null; }
            if (o == null) return Json(200, "{\"ok\":true,\"none\":true}");
            object seen = WsGet(o, "seen");
            // A report already marked seen is not rewritten.
            if (seen is bool && (bool)seen) return Json(200, "{\"ok\":true}");
            o["seen"] = true;
            // The whole report is rewritten with seen set to true; if the atomic write fails, the
            // client gets error "write".
            if (!WriteAtomicOk(f, new UTF8Encoding(false).GetBytes(KbJson(o)), true)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
            return Json(200, "{\"ok\":true}");
        }
    }
}
