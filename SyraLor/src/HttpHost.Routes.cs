/*
 * Routes each request that reaches the local HTTP host and returns the first response produced.
 * Handle trims the path and runs a fixed series of blocking hooks. It then tests routes in order.
 * Routes near the top are decided without any caller identity, mostly by whether IsLoopbackIp
 * accepts the remote address. Later routes use an identity built from headers, query, POST body
 * and the device key record, and pass through serve-block, kick, pairing and access-code gates.
 * Matching is first-wins and unmatched paths fall to the static handler, so moving a block changes
 * which gates apply to a path.
 */
using System;
using System.Globalization;

namespace SyraLor
{
    /// <summary>
    /// Servidor HTTP local del POS: enruta las peticiones de la API y sirve los estáticos.
    /// </summary>
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Branches compare only the trimmed path, so a query string never changes the branch
        /// taken. Query values are read with QueryVal on the raw req.Path. Only YunAllNoteTraffic
        /// and the /api/verifactu proxy receive fullPath, which still holds the query.
        /// </summary>
        HttpRes Handle(HttpReq req)
        {
            // A null Path is treated as "/", which the next steps turn into "/index.html" for the
            // static fallback.
            string path = req.Path ?? "/";
            string fullPath = path;                       // con ?query
            // Example: "/api/sale?d=T1" gives q = 9 and path "/api/sale", while fullPath keeps
            // "?d=T1". Only the first '?' counts, so later '?' characters stay inside the query
            // part.
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            // Example: "/?x=1" becomes "/" after trimming and then "/index.html". An empty path is
            // mapped the same way.
            if (path.Length == 0 || path == "/") path = "/index.html";
            // Upper-casing with the invariant culture lets "post" match "POST" in every later
            // check. A missing method counts as GET, so it passes each `method == "GET"` test
            // below.
            string method = req.Method == null ? "GET" : req.Method.ToUpperInvariant();
            // Runs for every request, before the OPTIONS reply and before any hook or gate.
            WhNoteSettingsFile();
            // Preflight requests get 204 with an empty body before any hook, gate or traffic note.
            // No OPTIONS request reaches a route handler.
            if (method == "OPTIONS")
                return new HttpRes(204, "application/json; charset=utf-8", new byte[0]);

            // First hook. A non-null result ends the request before test mode, the traffic note
            // and all routing. Null means carry on.
            HttpRes sb = TrySlaveBrowserBlock(req, path, method);
            if (sb != null) return sb;

            // TestModeBlock is consulted only while TestMode.On is set, with the same rule that
            // null means carry on.
            if (TestMode.On)
            {
                HttpRes tm = TestModeBlock(req, path, method);
                if (tm != null) return tm;
            }

            // Receives every request that got past the two hooks, including ones later refused
            // with 403 or served as static files.
            YunAllNoteTraffic(path, method, fullPath);

            // UI routes are answered before IndBootOnce, so a request answered here never triggers
            // it.
            HttpRes uiRes = TryHandleUi(req, path, method);
            if (uiRes != null) return uiRes;
            // Runs for every request the UI handler left unanswered, so it always runs before
            // TryHandleInd and before every route below.
            IndBootOnce();
            HttpRes indRes = TryHandleInd(req, path, method);
            if (indRes != null) return indRes;

            // Open to any origin; only the method is checked. The machine value comes from the
            // JSON body field "machine", and the query parameter "machine" is used only when the
            // body value is empty. Example: body {"code":"X"} with URL ?machine=M1 gives m = "M1".
            if (path == "/api/license/parse")
            {
                if (method != "POST") return Json(405, "{\"ok\":false}");
                string b = BodyText(req.Body);
                string lc = PrinterBridge.JsonStr(b, "code");
                string m = PrinterBridge.JsonStr(b, "machine");
                if (m.Length == 0) m = QueryVal(req.Path, "machine");
                return Json(200, LicenseCrypto.ParseJson(lc, m));
            }

            // Host-only: any address that IsLoopbackIp rejects gets 403 host_only, whatever the
            // method.
            if (path == "/api/license/clock")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                return Json(200, LicClock.Json());
            }
            // Invalidate and WsLicForget run before HostLicense.Get reads state for _dataDir. The
            // reply carries only the Known and Ok flags, written as JSON true/false literals.
            if (path == "/api/license/refresh")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                HostLicense.Invalidate();
                WsLicForget();
                HostLicense.State ls = HostLicense.Get(_dataDir);
                return Json(200, "{\"ok\":true,\"known\":" + (ls.Known ? "true" : "false") + ",\"licOk\":" + (ls.Ok ? "true" : "false") + "}");
            }
            // The body is read only for POST; other methods pass "". The third argument is true
            // only when the query "now" is exactly "1", so "now=true" gives false.
            if (path == "/api/license/remote")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                return Json(200, LicRemoteJson(method, method == "POST" ? BodyText(req.Body) : "", QueryVal(req.Path, "now") == "1"));
            }
            // No origin or method check at this level; HandleRemoteAssist gets the request and the
            // method.
            if (path == "/api/remote-assist")
                return HandleRemoteAssist(req, method);
            // Refused with 403 use_issuer_apk for every origin and method; no handler runs.
            if (path == "/api/license/issue")
                return Json(403, "{\"ok\":false,\"error\":\"use_issuer_apk\"}");

            // Needs no identity and passes no gate, so any caller gets the port, device id,
            // time-zone offset and the fixed flags.
            if (path == "/api/health")
            {
                // tzMin is the local UTC offset in minutes, rounded and written with the invariant
                // culture. Example: UTC+01:00 gives 60 and UTC-03:30 gives -210. _deviceId is
                // passed through JsonQuote rather than concatenated raw.
                return Json(200, "{\"ok\":true,\"app\":\"SYRALOR\",\"hub\":true,\"phone\":false,\"port\":" + Port + ",\"deviceId\":" + JsonQuote(_deviceId)
                    + ",\"tzMin\":" + ((int)Math.Round(TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes)).ToString(CultureInfo.InvariantCulture) + ",\"codes\":1}");
            }

            // The prefix match ignores case, so "/MEDIA/a.jpg" matches. TryImageGuard runs first,
            // and a non-null result is returned instead of the media.
            if (path.StartsWith("/media/", StringComparison.OrdinalIgnoreCase))
            {
                HttpRes imgG = TryImageGuard(req, path);
                if (imgG != null) return imgG;
                return HandleMedia(req, path, method);
            }
            // Same guard rule as /media/, but for this exact path.
            if (path == "/api/yun-img")
            {
                HttpRes imgG = TryImageGuard(req, path);
                if (imgG != null) return imgG;
                return HandleYunImg(req, method);
            }
            // Dispatched with no origin check at this level.
            if (path == "/api/yun-all") return HandleYunAll(req, method);
            // Host-only status report.
            if (path == "/api/relay-status")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                return Json(200, RelayStatusJson());
            }
            // The first argument says whether the method is POST. The body text is read for every
            // method, so a non-POST request with a body still passes that text along.
            if (path == "/api/relay-webjoin")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                return Json(200, RelayWebJoinJson(method == "POST", BodyText(req.Body)));
            }
            // The four peer-admin paths share one gate: host origin, then POST only.
            // HandlePeerAdmin receives the path to tell them apart, plus the raw body bytes.
            if (path == "/api/peer/kick" || path == "/api/peer/allow" || path == "/api/peer/approve" || path == "/api/peer/reject")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandlePeerAdmin(path, req.Body);
            }

            // Open to any origin, POST only. It sits before the pairing gates below, so a device
            // without a key can reach it.
            if (path == "/api/peer/join")
            {
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandlePeerJoin(req);
            }
            // No origin or method check at this level.
            if (path == "/api/peer/my-key") return HandleMyMasterKey(req, method);
            // Host-only and POST only. Nothing from the request is passed to HandleJoinRotate.
            if (path == "/api/peer/join-rotate")                  // host-only
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleJoinRotate();
            }

            // Dispatched with no gate at this level. The routes below each pass the path when
            // several paths share one handler.
            if (path == "/api/office-pos")
                return HandleOfficePos(req, method);

            if (path == "/api/webshop" || path == "/api/webshop/hook")
                return HandleWebShop(req, path, method);

            if (path == "/api/update/info" || path == "/api/update/file")
                return HandleUpdate(req, path, method);
            if (path == "/api/update/feed" || path == "/api/update/feed-check" || path == "/api/update/approve")
                return HandleFeed(req, path, method);

            // identificación en headers / query
            string reqUser = req.UserName != null ? req.UserName : "";
            // Each identity field prefers the request's own property. The query is used only when
            // that property is null or empty. Example: DeviceId absent and URL ?d=T2 gives
            // reqDevice "T2".
            string reqDevice = req.DeviceId != null ? req.DeviceId : "";
            string reqKind = req.DeviceKind != null ? req.DeviceKind : "";
            if (reqUser.Length == 0) reqUser = QueryVal(req.Path, "u");
            if (reqDevice.Length == 0) reqDevice = QueryVal(req.Path, "d");
            if (reqKind.Length == 0) reqKind = QueryVal(req.Path, "kind");
            // The terminal value follows the same rule, with query key "term". It can still be
            // filled from the body below, but never overwritten there.
            string reqTerm = req.DeviceTerm != null ? req.DeviceTerm : "";
            if (reqTerm.Length == 0) reqTerm = QueryVal(req.Path, "term");
            // algunos handlers POST se identifican en el body
            if (method == "POST" && path != "/api/ingest" && path != "/api/purchase-log"
                && path != "/api/purchase-log/fix" && path != "/api/stocktake-history"
                && path != "/api/held-stocktakes" && path != "/api/stk-miss"
                && path != "/api/stk-extra" && req.Body != null && req.Body.Length > 0)
            {
                // Body values override header and query for user, deviceId and kind, but term is
                // taken from the body only while it is still empty. Example: header user "a" and
                // body {"user":"","username":"b"} give reqUser "b", because an empty "user" falls
                // back to "username". The seven listed paths and empty bodies skip this, so they
                // keep header and query identity.
                string b0 = BodyText(req.Body);
                string bu = PrinterBridge.JsonStr(b0, "user");
                if (bu.Length == 0) bu = PrinterBridge.JsonStr(b0, "username");
                if (bu.Length > 0) reqUser = bu;
                string bd = PrinterBridge.JsonStr(b0, "deviceId");
                if (bd.Length > 0) reqDevice = bd;
                string bk = PrinterBridge.JsonStr(b0, "kind");
                if (bk.Length > 0) reqKind = bk;
                if (reqTerm.Length == 0) reqTerm = PrinterBridge.JsonStr(b0, "term");
            }

            // Computed once. Every later host check uses it, except the /api/store and printer
            // blocks, which call IsLoopbackIp again on the same address.
            bool isHost = IsLoopbackIp(req.RemoteIp);
            // la clave del huésped manda la identidad del terminal
            DevKey kp = isHost ? null : KeyRecOf(req);
            // Keys of kind "web" or "webpos" are refused unless req.Relay is set. This applies to
            // every path that reaches this line, including the static fallback.
            if (kp != null && (kp.Kind == "web" || kp.Kind == "webpos") && !req.Relay)
                return Json(403, "{\"ok\":false,\"error\":\"web_scope\"}");
            // For keyed peers, reqDevice is always replaced by the key's device. reqKind is
            // replaced only when the key's kind is non-empty. This overrides anything taken from
            // headers, query or body; reqUser is left unchanged.
            if (kp != null) { reqDevice = kp.Dev; if (kp.Kind.Length > 0) reqKind = kp.Kind; }
            // Marks the POS API paths that require pairing and peer bookkeeping: exact paths plus
            // five prefixes. The "/api/codestock" prefix has no trailing slash, so
            // "/api/codestock2" also counts. The list at the pairing gate below must match this
            // one minus /api/info.
            bool path_pos_api = path == "/api/info" || path == "/api/users" || path == "/api/login" || path == "/api/db"
                || path == "/api/ingest" || path == "/api/print-ticket" || path == "/api/print-label"
                || path == "/api/held-tickets" || path == "/api/held-vendor-returns" || path == "/api/held-stocktakes"
                || path == "/api/stk-miss" || path == "/api/stk-extra" || path == "/api/recent-sales"
                || path == "/api/sale" || path == "/api/day-cash" || path == "/api/product-sales"
                || path == "/api/products-sold" || path == "/api/product-last" || path == "/api/product"
                || path == "/api/product-add" || path == "/api/code-check" || path == "/api/product-discount"
                || path == "/api/products" || path == "/api/discount-products" || path == "/api/promo-prices"
                || path == "/api/promo-slips" || path == "/api/vale-gift"
                || path == "/api/supplier-totals" || path == "/api/catalog-counts" || path == "/api/catalog-products"
                || path == "/api/supplier-sales" || path == "/api/report-stats" || path == "/api/report-insight" || path == "/api/ai-restock" || path == "/api/stocktake"
                || path == "/api/vendor-return" || path == "/api/suppliers" || path == "/api/stockouts"
                || path == "/api/hh-wh" || path == "/api/wh-pick" || path == "/api/wh-bins" || path == "/api/sync-gone"
                || path == "/api/prod-digest" || path == "/api/product-image" || path == "/api/next-series"
                || path == "/api/next-official" || path == "/api/phone-seed" || path == "/api/purchase-log" || path == "/api/purchase-log/fix"
                || path == "/api/price-alerts" || path == "/api/cost-hist"
                || path == "/api/ai-analysis" || path == "/api/stocktake-history"
                || path == "/api/prod-snap" || path == "/api/prod-rebuild"
                || path == "/api/loyalty" || path == "/api/users-admin" || path == "/api/rsv-credit" || path == "/api/memweb"
                || path == "/api/yigo-layout" || path == "/api/excel-colmap"
                || path == "/api/device-name" || path == "/api/user-ui"
                || path == "/api/wh-quotes" || path == "/api/wh-share" || path == "/api/wh-debt"
                || path == "/api/sm-config" || path == "/api/memos"
                || path.StartsWith("/api/claw/", StringComparison.Ordinal)
                || path.StartsWith("/api/food/", StringComparison.Ordinal)
                || path.StartsWith("/api/bar/", StringComparison.Ordinal)
                || path.StartsWith("/api/foodqr/", StringComparison.Ordinal)
                || path.StartsWith("/api/codestock", StringComparison.Ordinal);
            // Every POS path except /api/info gets 403 with the quoted reason while
            // ServeBlockReason returns non-null. This applies to host requests too and runs before
            // any pairing check.
            if (path_pos_api && path != "/api/info") { string sb2 = ServeBlockReason(); if (sb2 != null) return Json(403, "{\"ok\":false,\"error\":" + JsonQuote(sb2) + "}"); }
            // handshake de presencia (sin identificación todavía — NO se registra como visto)
            if (path == "/api/peer-check") return HandlePeerCheck(req, reqDevice, reqKind);

            // Esclavo: imprimir sin pairing, la llave se verifica contra el maestro
            bool wasSlaveInd;
            // On a slave hub, non-host print requests skip the pairing and access-code gates and
            // are checked against the key instead. Device and key are read straight from header or
            // query and trimmed; body and key-record identity are ignored. The order is kicked,
            // then key, then method, so a GET from an unpaired device gets 403, not 405.
            if (!isHost && HubKind() == "slave"
                && (path == "/api/print-ticket" || path == "/api/print-label"))
            {
                string slDev = req.DeviceId != null ? req.DeviceId.Trim() : "";
                // QueryVal's result is guarded with `?? ""` before Trim, so a missing "d" or "k"
                // becomes an empty string.
                if (slDev.Length == 0) slDev = (QueryVal(req.Path, "d") ?? "").Trim();
                string slKey = req.AuthCode != null ? req.AuthCode.Trim() : "";
                if (slKey.Length == 0) slKey = (QueryVal(req.Path, "k") ?? "").Trim();
                if (IsBlocked(req, slDev)) return Json(403, "{\"ok\":false,\"error\":\"kicked\"}");
                // wasSlaveInd picks the error code: slave_no_host when it is set, need_pair
                // otherwise.
                if (!SlavePrintPeerOk(slDev, slKey, out wasSlaveInd))
                    return Json(403, wasSlaveInd ? "{\"ok\":false,\"error\":\"slave_no_host\"}" : "{\"ok\":false,\"error\":\"need_pair\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return path == "/api/print-ticket" ? HandlePrintTicket(req) : HandlePrintLabel(req);
            }
            // kick aplica siempre; el resto exige haber sido AUTORIZADO (pairing)
            if (!isHost && IsBlocked(req, reqDevice)) { if (path_pos_api) return Json(403, "{\"ok\":false,\"error\":\"kicked\"}"); }
            // kr is true for host requests and for any request with a key record. Web-scope keys
            // only get this far when relayed.
            bool kr = isHost || kp != null;
            // A non-host caller without a key on a POS path is always recorded with AddPending. It
            // is then refused with need_pair on every POS path except /api/info, which carries on
            // and reports kr = false.
            if (!isHost && !kr && path_pos_api)
            {
                AddPending(req, reqUser, reqDevice, reqKind);   // queda a la espera de aprobación
                // Same paths as path_pos_api without /api/info. A new POS route has to be added to
                // both lists, or an unpaired device would reach its handler.
                if (path == "/api/users" || path == "/api/login" || path == "/api/db" || path == "/api/ingest"
                    || path == "/api/print-ticket" || path == "/api/print-label"
                    || path == "/api/held-tickets" || path == "/api/held-vendor-returns" || path == "/api/held-stocktakes"
                    || path == "/api/stk-miss" || path == "/api/stk-extra" || path == "/api/recent-sales"
                    || path == "/api/sale" || path == "/api/day-cash" || path == "/api/product-sales"
                    || path == "/api/products-sold" || path == "/api/product-last" || path == "/api/product"
                    || path == "/api/product-add" || path == "/api/code-check" || path == "/api/product-discount"
                    || path == "/api/products" || path == "/api/discount-products" || path == "/api/promo-prices"
                    || path == "/api/promo-slips" || path == "/api/vale-gift"
                    || path == "/api/supplier-totals" || path == "/api/catalog-counts" || path == "/api/catalog-products"
                    || path == "/api/supplier-sales" || path == "/api/report-stats" || path == "/api/report-insight" || path == "/api/ai-restock" || path == "/api/stocktake"
                    || path == "/api/vendor-return" || path == "/api/suppliers" || path == "/api/stockouts"
                    || path == "/api/hh-wh" || path == "/api/wh-pick" || path == "/api/wh-bins" || path == "/api/sync-gone"
                    || path == "/api/prod-digest" || path == "/api/product-image" || path == "/api/next-series"
                    || path == "/api/next-official" || path == "/api/phone-seed" || path == "/api/purchase-log" || path == "/api/purchase-log/fix"
                    || path == "/api/price-alerts" || path == "/api/cost-hist"
                    || path == "/api/ai-analysis" || path == "/api/stocktake-history"
                    || path == "/api/prod-snap" || path == "/api/prod-rebuild"
                    || path == "/api/loyalty" || path == "/api/users-admin" || path == "/api/rsv-credit" || path == "/api/memweb"
                    || path == "/api/yigo-layout" || path == "/api/excel-colmap"
                    || path == "/api/device-name" || path == "/api/user-ui"
                    || path == "/api/wh-quotes" || path == "/api/wh-share" || path == "/api/wh-debt"
                    || path == "/api/sm-config" || path == "/api/memos"
                    || path.StartsWith("/api/claw/", StringComparison.Ordinal)
                    || path.StartsWith("/api/food/", StringComparison.Ordinal)
                    || path.StartsWith("/api/bar/", StringComparison.Ordinal)
                    || path.StartsWith("/api/foodqr/", StringComparison.Ordinal)
                    || path.StartsWith("/api/codestock", StringComparison.Ordinal))
                    return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            else if (path_pos_api) RememberPeer(req, reqUser, reqDevice, reqKind);
            // Reached by keyed peers on POS paths and by unpaired /api/info calls; never by host
            // requests.
            if (!isHost && path_pos_api)
                NotePeerTerm(req, path, reqDevice, reqKind, reqTerm);

            // No gate at this level. The handler gets isHost and the resolved device, which is the
            // key's device for keyed peers.
            if (path == "/api/phone-lic")
                return HandleLicDev(req, method, isHost, reqDevice);

            // Matches the exact path and any subpath. Non-host callers must not be blocked and
            // must pass KeyPaired; no access code is asked here.
            if (path == "/api/office-inbox" || path.StartsWith("/api/office-inbox/", StringComparison.Ordinal))
            {
                if (!isHost && (IsBlocked(req, reqDevice) || !KeyPaired(req)))
                    return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
                return HandleOfficeInbox(req, path, method, reqDevice);
            }

            // Same pairing-only gate as the office inbox.
            if (path == "/api/sales-missing")
            {
                if (!isHost && (IsBlocked(req, reqDevice) || !KeyPaired(req)))
                    return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
                return HandleSalesMissing(req, method, reqDevice);
            }

            // Requires host origin and no relay. A relayed request is refused even when
            // IsLoopbackIp accepted its address.
            if (path == "/api/vf-start")
            {
                if (!isHost || req.Relay) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                return HandleVfStart(req, method);
            }
            // Pairing-only for non-host callers; host requests go straight to the handler.
            if (path == "/api/vf-status")
            {
                if (!isHost)
                {
                    if (IsBlocked(req, reqDevice) || !KeyPaired(req))
                        return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
                }
                return HandleVfStatus(req);
            }

            // Pairing-only gate. isHost is passed on so the handler can treat the host
            // differently.
            if (path == "/api/img-list")
            {
                if (!isHost)
                {
                    if (IsBlocked(req, reqDevice) || !KeyPaired(req))
                        return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
                }
                return HandleImgList(req, method, isHost);
            }

            // Two-step gate: non-host pairing first (403 need_pair), then AllowDb for every caller
            // (401). A caller failing both gets 403.
            if (path == "/api/torrelor-ai")
            {
                if (!isHost)
                {
                    if (IsBlocked(req, reqDevice) || !KeyPaired(req))
                        return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
                }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleTorrelorAi(req, method, isHost, reqUser);
            }

            // Consulted only after the routes above. A non-null result ends the request. It
            // receives user and kind but not the device.
            HttpRes hg = HaiGate(req, path, isHost, reqUser, reqKind);
            if (hg != null) return hg;

            // Same two-step gate as /api/torrelor-ai. AllowDb is checked for host requests too.
            if (path == "/api/chain")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleChain(req, method, isHost);
            }
            // Same gate as /api/chain.
            if (path == "/api/chain-sync")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleChainSync(req, method, isHost);
            }
            // Same gate as /api/chain.
            if (path == "/api/chain-hub")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleChainHub(req, method, isHost);
            }
            // Same gate as /api/chain.
            if (path == "/api/chain-tr")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleChainTr(req, method, isHost);
            }

            // Each Try…Route receives the same identity and returns null for paths it does not
            // own. The first non-null wins, so this order decides which one answers if two claim a
            // path. Any gating happens inside them, not here.
            HttpRes pmRes = TryProdMergeRoute(req, path, method, isHost, reqDevice, reqUser, reqKind);
            if (pmRes != null) return pmRes;
            HttpRes spRes = TryProdSupRoute(req, path, method, isHost, reqDevice, reqUser, reqKind);
            if (spRes != null) return spRes;
            HttpRes csRes = TryCodeStockRoute(req, path, method, isHost, reqDevice, reqUser, reqKind);
            if (csRes != null) return csRes;
            HttpRes cfRes = TryCatalogFindRoute(req, path, method, isHost, reqDevice, reqUser, reqKind);
            if (cfRes != null) return cfRes;
            HttpRes bmRes = TryBrandManRoute(req, path, method, isHost, reqDevice, reqUser, reqKind);
            if (bmRes != null) return bmRes;
            HttpRes pcRes = TryProdCodesRoute(req, path, method, isHost, reqDevice, reqUser, reqKind);
            if (pcRes != null) return pcRes;
            HttpRes obRes = TryOutboundRoute(req, path, method, isHost, reqDevice, reqUser, reqKind);
            if (obRes != null) return obRes;
            HttpRes mrRes = TryMermaRoute(req, path, method, isHost, reqDevice, reqUser, reqKind);
            if (mrRes != null) return mrRes;

            // Not in path_pos_api, so this and the routes down to /api/vouchers carry their own
            // pairing check before AllowDb.
            if (path == "/api/autocls")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleAutoCls(req, method, isHost);
            }
            if (path == "/api/yun-submit")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleYunSubmit(req, method, isHost);
            }
            if (path == "/api/kb")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleKb(req, method);
            }
            if (path == "/api/photo-find")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandlePhotoFind(req, method, reqUser);
            }
            if (path == "/api/query-extra")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // The method is checked after both gates, so a wrong method from an unpaired or
                // unauthorized caller gets 403 or 401 rather than 405.
                if (method != "GET") return Json(405, "{\"ok\":false}");
                // The cost permission comes from QxCostOk on host flag, user and kind, and is
                // handed to the handler as a flag.
                return HandleQueryExtra(req, QxCostOk(isHost, reqUser, reqKind));
            }
            if (path == "/api/doc-find")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // Same gate order as /api/query-extra: 403, then 401, then 405.
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleDocFind(req);
            }
            if (path == "/api/sys-status")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleSysStatus(req, method);
            }
            if (path == "/api/vouchers")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // GET only, checked after the pairing and access-code gates.
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleVouchersRange(req);
            }
            // Any caller past the serve block gets here, since /api/info is exempt from it.
            // Unpaired callers are already queued as pending. kr is passed so the reply can
            // reflect whether the request is host or key-paired.
            if (path == "/api/info") return Json(200, InfoJson(reqDevice, req.RemoteIp, kr));

            // Only AllowDb is checked here. This path is in path_pos_api, so non-host callers
            // already had to hold a key and not be kicked above. The same holds for the product
            // routes that follow.
            if (path == "/api/product")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleProduct(req);
            }
            if (path == "/api/code-check")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleCodeCheck(req);
            }
            if (path == "/api/product-add")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleProductAdd(req);
            }
            if (path == "/api/product-discount")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleProductDiscount(req);
            }
            if (path == "/api/products")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleProducts(req);
            }

            // No AllowDb at this level for these routes. Except /api/scale/, every path from here
            // to /api/memos is in path_pos_api and already passed the kick and pairing gates.
            // /api/scale/ is not, and reaches its handler with only isHost.
            if (path == "/api/wh-quotes" || path == "/api/wh-share" || path == "/api/wh-debt")
                return HandleWh(path, method, req);
            if (path.StartsWith("/api/scale/", StringComparison.Ordinal))
                return HandleScale(path, method, req, isHost);
            if (path == "/api/sm-config") return HandleSmCfg(method, req);
            if (path.StartsWith("/api/food/", StringComparison.Ordinal))
                return HandleFood(path, method, req);
            if (path.StartsWith("/api/foodqr/", StringComparison.Ordinal))
                return HandleFoodQr(path, method, req);
            if (path.StartsWith("/api/bar/", StringComparison.Ordinal))
                return HandleBar(path, method, req);
            if (path.StartsWith("/api/claw/", StringComparison.Ordinal))
                return HandleClaw(path, method, req);
            if (path == "/api/memos")
                return HandleMemos(method, req, isHost, reqDevice);

            // Access code, then GET only.
            if (path == "/api/discount-products")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleDiscountProducts(req);
            }
            if (path == "/api/promo-prices")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // GET and POST go to separate handlers; any other method gets 405.
                if (method == "GET") return HandlePromoPricesGet(req);
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandlePromoPricesPost(req);
            }
            if (path == "/api/promo-slips")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // Same GET/POST split as /api/promo-prices.
                if (method == "GET") return HandlePromoSlipsGet(req);
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandlePromoSlipsPost(req);
            }
            if (path == "/api/vale-gift")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // The GET handler receives no request, so query parameters do not affect it.
                if (method == "GET") return HandleValeGiftGet();
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleValeGiftPost(req);
            }
            if (path == "/api/supplier-totals")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                // HandleSupplierValues answers /api/supplier-totals and gets no request data.
                return HandleSupplierValues();
            }
            if (path == "/api/catalog-counts")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleCatalogCounts();
            }
            if (path == "/api/catalog-products")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleCatalogProducts(req);
            }
            if (path == "/api/report-insight")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleReportInsight(req, method);
            }
            if (path == "/api/ai-restock")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleAiRestock(req, method);
            }
            // Three paths share one gate. /api/buy-cycle has its own handler; /api/yun-lookup and
            // /api/sup-aicat both go to HandleYunLookup, which can tell them apart only through
            // req.
            if (path == "/api/yun-lookup" || path == "/api/sup-aicat" || path == "/api/buy-cycle") {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (path == "/api/buy-cycle") return HandleBuyCycle(req, method);
                return HandleYunLookup(req, method, reqUser);
            }
            // Not in path_pos_api, so it carries its own pairing check; reqUser is passed on.
            if (path == "/api/zones")
            {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleZones(req, method, reqUser);
            }
            // Same self-contained gate as /api/zones.
            if (path == "/api/auto-minmax") {
                if (!isHost) { if (IsBlocked(req, reqDevice) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}"); }
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleAutoMinMax(req, method);
            }
            if (path == "/api/ai-analysis")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleAiAnalysis(req);
            }

            // Access code, then GET only.
            if (path == "/api/report-stats")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleReportStats(req);
            }

            if (path == "/api/loyalty")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleLoyalty(req, method);
            }

            // Not in path_pos_api, so it repeats the serve-block and kick checks itself. It has no
            // KeyPaired check, so a non-host caller without a key needs only AllowDb.
            if (path == "/api/ycode") {
                string sbN8 = ServeBlockReason(); if (sbN8 != null) return Json(403, "{\"ok\":false,\"error\":" + JsonQuote(sbN8) + "}");
                if (!isHost && IsBlocked(req, reqDevice)) return Json(403, "{\"ok\":false,\"error\":\"kicked\"}");
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleYCode(req, method);
            }
            // The routes down to /api/excel-colmap check only AllowDb here; all are in
            // path_pos_api, so pairing was enforced above.
            if (path == "/api/memweb")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleMemberWeb(req, method);
            }
            if (path == "/api/yigo-layout")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleYigoLayout(req, method);
            }
            if (path == "/api/rsv-credit")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleRsvCredit(req, method);
            }

            // Gets isHost and reqDevice, which is the key's device for keyed peers.
            if (path == "/api/device-name")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleDeviceName(req, method, isHost, reqDevice);
            }

            if (path == "/api/user-ui")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleUserUi(req, method);
            }

            if (path == "/api/excel-colmap")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleExcelColmap(req, method);
            }

            if (path == "/api/supplier-sales")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleSupplierSales(req);
            }

            // GET and POST both reach the handler; other methods get 405.
            if (path == "/api/product-image")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "POST" && method != "GET") return Json(405, "{\"ok\":false}");
                return HandleProductImage(req);
            }

            // Any method reaches the handler, which gets no request data.
            if (path == "/api/suppliers")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleSuppliers();
            }

            if (path == "/api/prod-snap")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleProdSnap(req);
            }
            // Any method gets the rebuild status.
            if (path == "/api/prod-rebuild")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleProdRebuildStatus();
            }
            if (path == "/api/prod-digest")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleProdDigest(req);
            }
            // GET only, after the access code.
            if (path == "/api/sync-gone")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleSyncGone();
            }
            if (path == "/api/hh-wh")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleHhWh(req);
            }
            if (path == "/api/wh-bins")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleWhBins(req);
            }
            if (path == "/api/wh-pick")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleWhPick(req);
            }
            if (path == "/api/stockouts")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleStockouts(req);
            }
            if (path == "/api/stocktake")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleStocktake(req);
            }
            if (path == "/api/stocktake-history")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method == "GET") return HandleStocktakeHistoryGet(req);
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleStocktakeHistory(req);
            }
            if (path == "/api/vendor-return")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method == "GET") return HandleVendorReturnList();
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleVendorReturn(req);
            }
            if (path == "/api/next-series")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleNextSeries(method, req);
            }
            if (path == "/api/next-official")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleNextOfficial(method, req);
            }
            // Both prefixes are outside path_pos_api and have no gate at this level; the handlers
            // receive isHost.
            if (path.StartsWith("/api/prod-clean/", StringComparison.Ordinal))
                return HandleProdClean(req, path, method, isHost);
            if (path.StartsWith("/api/bohao-import/", StringComparison.Ordinal))
                return HandleBohaoImport(req, path, method, isHost);
            // Matches only POST. Other methods on this path fall through every later check and end
            // at the static handler.
            if (path == "/api/wh-ownerok" && method == "POST")
                return HandleWhOwnerOk(req, isHost);
            // /api/ingest is excluded from body identity above, so reqUser/reqDevice for it come
            // from headers, query or key only.
            if (path == "/api/ingest")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleIngest(req);
            }
            // For non-host requests on a slave hub these two print paths were already answered
            // above. So this gate serves host requests and non-slave hubs.
            if (path == "/api/print-ticket")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandlePrintTicket(req);
            }
            if (path == "/api/print-label")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandlePrintLabel(req);
            }
            if (path == "/api/held-tickets")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleHeldTickets(method, req);
            }
            // Receives isHost, device and kind, which are key-derived for keyed peers.
            if (path == "/api/held-stocktakes")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleHeldStocktakes(method, req, isHost, reqDevice, reqKind);
            }
            if (path == "/api/stk-extra")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // Receives the resolved user and device; body identity was skipped for this path.
                return HandleStkExtra(method, req, reqUser, reqDevice);
            }
            if (path == "/api/stk-miss")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleStkMiss(method, req, isHost, reqDevice, reqKind);
            }
            if (path == "/api/held-vendor-returns")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleHeldVendorReturns(method, req);
            }
            if (path == "/api/recent-sales")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleRecentSales(req);
            }
            if (path == "/api/sale")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleSale(req);
            }
            if (path == "/api/day-cash")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleDayCash(req);
            }
            if (path == "/api/product-sales")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleProductSales(req);
            }
            if (path == "/api/products-sold")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleProductsSold(req);
            }
            if (path == "/api/product-last")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandleProductLast(req);
            }
            // No AllowDb here, only GET. The pairing gate above still applies, because the path is
            // in path_pos_api.
            if (path == "/api/phone-seed")
            {
                if (method != "GET") return Json(405, "{\"ok\":false}");
                return HandlePhoneSeed(req);
            }
            if (path == "/api/cost-hist")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleCostHist(method, req);
            }
            if (path == "/api/price-alerts")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandlePriceAlerts(method, req);
            }
            // POST only, after the access code.
            if (path == "/api/purchase-log/fix")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandlePurchaseFix(req);
            }
            if (path == "/api/purchase-log")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // GET lists through HandlePurchaseLogGet, POST goes to HandlePurchaseLog, and
                // anything else gets 405.
                if (method == "GET") return HandlePurchaseLogGet(req);
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandlePurchaseLog(req);
            }
            if (path == "/api/db")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleDb(method, req);
            }
            if (path == "/api/users")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                return HandleUsers(method, req);
            }
            if (path == "/api/login")
            {
                if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
                // Gets the raw body bytes as well as the request.
                return HandleLogin(method, req.Body, req);
            }
            // Dispatched with no access-code check at this level; pairing was enforced above.
            if (path == "/api/users-admin")
            {
                return HandleUsersAdmin(req, method);
            }
            // Outside path_pos_api and ungated at this level, like /api/costtax-undo below.
            if (path == "/api/pending-sales")
            {
                return HandlePendingSales(method, req);
            }
            if (path == "/api/costtax-undo")
                return HandleCostTaxUndo(method, req);
            // Host requests may use any method and file. Remote requests are limited to GET of a
            // fixed list of file names plus an access code.
            if (path == "/api/store")
            {
                // remoto: solo lectura GET de una lista blanca de ficheros
                if (!IsLoopbackIp(req.RemoteIp))
                {
                    // "f" is compared by exact name, ignoring case. Example: "INVOICES.json" sets
                    // custRead.
                    string f = QueryVal(req.Path, "f");
                    bool shopRead = method == "GET" && f.Equals("shop-settings.json", StringComparison.OrdinalIgnoreCase);
                    bool tlRead = method == "GET" && f.Equals("ticket-layout.json", StringComparison.OrdinalIgnoreCase);
                    bool custRead = method == "GET" && (f.Equals("customers.json", StringComparison.OrdinalIgnoreCase)
                                                        || f.Equals("invoices.json", StringComparison.OrdinalIgnoreCase));
                    // IsUiCustomStoreName adds names beyond the fixed list, still GET only.
                    bool ciRead = method == "GET" && IsUiCustomStoreName(f);
                    // A non-listed name, any non-GET method, or a failed AllowDb gives 403
                    // host_only. Example: a remote POST ?f=shop-settings.json is refused.
                    if (!(shopRead || tlRead || custRead || ciRead) || !AllowDb(req))
                        return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                    // ciRead is checked first, so a name matching both it and a fixed name goes to
                    // the UI-custom reader. Customer and invoice reads go to the full HandleStore
                    // with method GET.
                    if (ciRead) return HandleUiCustomReadOnly(f);
                    if (custRead) return HandleStore(method, req);
                    if (tlRead) return HandleTicketLayoutReadOnly();
                    return HandleShopSettingsReadOnly();
                }
                // Host requests reach HandleStore with no file-name limit.
                return HandleStore(method, req);
            }
            if (path == "/api/printers")
            {
                // Host-only listing of printers.
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                return Json(200, _printers.ListJson());
            }
            if (path == "/api/printer")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                // Pairs the printer named by the body field "name"; host and POST only.
                string bb = BodyText(req.Body);
                string name = PrinterBridge.JsonStr(bb, "name");
                return Json(200, _printers.PairJson(name));
            }
            if (path == "/api/print")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                string bb = BodyText(req.Body);
                // Five body fields are passed to PrintJson in order: printer, text, image, paper,
                // pt.
                return Json(200, _printers.PrintJson(PrinterBridge.JsonStr(bb, "printer"),
                    PrinterBridge.JsonStr(bb, "text"), PrinterBridge.JsonStr(bb, "image"), PrinterBridge.JsonStr(bb, "paper"), PrinterBridge.JsonStr(bb, "pt")));
            }
            // No gate at this level.
            if (path == "/api/label-paper") return HandleLabelPaper(req, method);
            if (path == "/api/print-watch")
            {
                if (!IsLoopbackIp(req.RemoteIp))
                {
                    // The device comes from the header, and the query "d" is used only when the
                    // header is null; an empty header string is used as it is.
                    string wd = req.DeviceId ?? QueryVal(req.Path, "d");
                    bool wpOk;
                    // On a slave hub a remote caller needs an unblocked device and a valid key,
                    // with no access code. Elsewhere it needs an unblocked device and AllowDb.
                    if (HubKind() == "slave")
                    {
                        string key = req.AuthCode != null ? req.AuthCode.Trim() : (QueryVal(req.Path, "k") ?? "").Trim();
                        wpOk = !IsBlocked(req, wd) && SlavePrintPeerOk((wd ?? "").Trim(), key);
                    }
                    else wpOk = !IsBlocked(req, wd) && AllowDb(req);
                    if (!wpOk) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
                }
                // Host requests skip every check. The job is chosen by the query "id".
                return Json(200, _printers.PrintWatchJson(QueryVal(req.Path, "id")));
            }
            if (path == "/api/drawer")
            {
                // Host-only and POST only; the body field "printer" picks the drawer's printer.
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                string bb = BodyText(req.Body);
                return Json(200, _printers.KickDrawerJson(PrinterBridge.JsonStr(bb, "printer")));
            }
            if (path == "/api/print-direct")
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                // POST saves the body text. Any other method returns the current direct-print
                // info.
                if (method == "POST") return Json(200, _printers.SaveDirectJson(BodyText(req.Body)));
                return Json(200, _printers.DirectInfoJson());
            }
            // Case-insensitive prefix, host only. Unlike other routes it forwards fullPath with
            // its query, plus the raw body, to the proxy.
            if (path.StartsWith("/api/verifactu", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                return FromVerifactu(_verifactu.Proxy(method, fullPath, req.Body));
            }
            // Every path not matched above ends here, including unknown /api/ paths. req.Tcp picks
            // BrowserStaticRes over HandleStatic.
            if (req.Tcp) return BrowserStaticRes(path);
            return HandleStatic(path);
        }
    }
}
