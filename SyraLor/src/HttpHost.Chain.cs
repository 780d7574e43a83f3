/*
 * Runs the chain protocol for a group of shops that share prices. An HQ creates a group and an
 * invite code, a branch joins with that code and a password, and later it reads HQ prices or sets
 * its own. Each relay exchange goes through ChainCall with an operation name ("create", "join",
 * "admit", "send") and sealed envelopes from ChainSeal/ChainOpen. Shared chain fields are read and
 * written under _chainLock, and each change is followed by ChainMarkLocked and then ChainSaveNow
 * outside the lock. HandleChain is the HTTP entry that routes each request to the other methods by
 * its "op" value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// HQ side of a join: opens the sealed 'J' request with the current join key and checks it.
        /// It then answers through the relay "admit" call and records the branch as a member only
        /// after the relay confirms.
        /// </summary>
        void ChainHandleJoin(string from, string env)
        {
            // A null envelope is parsed as an empty string, and anything that is not a JSON object
            // is dropped with no reply.
            var o = MiniJson.Parse(env ?? "") as Dictionary<string, object>; if (o == null) return;
            string jid = WsStr(o, "jid"), req = WsStr(o, "req");
            byte[] jk; string gid, hq;
            // Key, group id and HQ id are copied under the lock so the network calls below run
            // without holding it.
            lock (_chainLock) { jk = _chainJoinKey; gid = _chainGid; hq = _chainHq; }
            string hqName = "";
            try { hqName = ReadOfficeShopName(); } catch { }
            // With no join key (never created, or wiped after failures) innerJson stays null and
            // the request takes the rejection path.
            string innerJson = jk != null ? ChainOpen('J', jk, req) : null;
            var inner = innerJson != null ? MiniJson.Parse(innerJson) as Dictionary<string, object> : null;
            // A missing inner object leaves ts at 0, which can never fall inside the time window.
            long ts = inner != null ? (long)WsNum(inner, "ts") : 0L;
            // The request must name the sending shop and this group, and its timestamp must be
            // within 900000 ms (15 minutes) either way: 600000 ms old passes, 960000 ms old fails.
            bool ok = inner != null && WsStr(inner, "shop") == from && WsStr(inner, "gid") == gid
                && Math.Abs(ChainNowMs() - ts) < 900000;
            // The failure counter is shared by all joiners and is reset only by a successful join
            // or by ChainCreate. Once the key is wiped, every later join fails until a new code is
            // issued.
            if (!ok)
            {
                // Five failed verifications drop the join key.
                lock (_chainLock) { _chainJoinFails++; if (_chainJoinFails >= 5) { _chainJoinKey = null; _chainJoinSecret = ""; } ChainMarkLocked(true); }
                // The rejection is not sealed, and its relay result is ignored.
                ChainCall("admit", "{\"gid\":" + JsonQuote(gid) + ",\"jid\":" + JsonQuote(jid) + ",\"accept\":false}", SlvMirFirstMs, out _); return;
            }
            // The joining store's NIF must match this office's NIF.
            string mnf = CsShopNif(); string pnf = CsNifNorm(WsStr(inner, "nif"));
            // An empty NIF on either side is treated as a mismatch but reported with its own
            // reason.
            if (mnf.Length == 0 || pnf.Length == 0 || mnf != pnf)
            {
                string why = (mnf.Length == 0 || pnf.Length == 0) ? "nif_missing" : "nif";
                // The refusal is sealed with the join key and sent with accept true, so the joiner
                // can read the reason and the masked HQ NIF. No member is added and no key is
                // issued.
                string rep0 = ChainSeal('R', jk,
                    "{\"ok\":false,\"why\":" + JsonQuote(why) + ",\"gid\":" + JsonQuote(gid) + ",\"to\":" + JsonQuote(from) + ",\"hqNif\":" + JsonQuote(CsNifMask(mnf)) + "}");
                ChainCall("admit", "{\"gid\":" + JsonQuote(gid) + ",\"jid\":" + JsonQuote(jid) + ",\"accept\":true,\"reply\":" + JsonQuote(rep0) + "}", SlvMirFirstMs, out _); return;
            }
            // Per-branch transport key.
            byte[] rk = ChainRandKey();
            string hqAddr, hqCity; ShopAddrOf(out hqAddr, out hqCity);
            // Only a holder of the same code and password can open this reply, which carries the
            // HQ identity, address and the base64 transport key.
            string reply = ChainSeal('R', jk,
                "{\"ok\":true,\"gid\":" + JsonQuote(gid) + ",\"hq\":" + JsonQuote(hq) + ",\"hqName\":" + JsonQuote(hqName)
                + ",\"hqAddr\":" + JsonQuote(hqAddr) + ",\"hqCity\":" + JsonQuote(hqCity)
                + ",\"to\":" + JsonQuote(from) + ",\"key\":" + JsonQuote(Convert.ToBase64String(rk)) + "}");
            // The HTTP status comes back in code. Only a 200 whose body has accepted=true counts
            // as admitted.
            string resp = ChainCall("admit", "{\"gid\":" + JsonQuote(gid) + ",\"jid\":" + JsonQuote(jid) + ",\"accept\":true,\"reply\":" + JsonQuote(reply) + "}", SlvMirFirstMs, out int code);
            var r = resp != null ? WsParse(resp) as Dictionary<string, object> : null;
            // On any failure the generated key is dropped and nothing is stored.
            if (code != 200 || r == null || !WsBool(r, "accepted")) return; // Peer retries
            lock (_chainLock)
            {
                ChainMember m2 = null;
                // An existing entry for the same shop is reused, so a rejoin replaces its key and
                // resets OutSeq to 0 instead of adding a duplicate.
                foreach (var x in _chainMembers) if (x.Shop == from) m2 = x;
                if (m2 == null) { m2 = new ChainMember(); m2.Shop = from; _chainMembers.Add(m2); }
                // Name, address and city come from the joiner's own request. Address is clipped
                // with limit 120 and city with 60.
                m2.Name = WsStr(inner, "name"); m2.Addr = ShopDirClip(WsStr(inner, "addr"), 120); m2.City = ShopDirClip(WsStr(inner, "city"), 60);
                m2.Key = rk; m2.JoinedMs = ChainNowMs(); m2.OutSeq = 0; m2.Full = true;
                _chainJoinFails = 0; ChainMarkLocked(true);
            }
            // Saves the new member, then sets _chainKick to wake whatever waits on it.
            ChainSaveNow(true); _chainKick.Set();
        }

        // Member: ask HQ for a resync.
        void ChainAskResync()
        {
            byte[] mk; string gid;
            lock (_chainLock)
            {
                if (_chainRole != "branch" || _chainMyKey == null) return;
                mk = _chainMyKey; gid = _chainGid;
            }
            string from = ChainMyShop();
            // The resync request is sealed with the member key under tag 'A'. The send result is
            // ignored, so a lost request is not retried here.
            string env = ChainSeal('A', mk,
                "{\"op\":\"resync\",\"from\":" + JsonQuote(from) + ",\"ts\":" + ChainNowMs().ToString(CultureInfo.InvariantCulture) + "}");
            ChainCall("send", "{\"gid\":" + JsonQuote(gid) + ",\"env\":" + JsonQuote(env) + "}", SlvMirFirstMs, out _);
        }
        /// <summary>
        /// For GET the op comes from the query string; for POST the body's "op" replaces it. Only
        /// GET and POST are accepted.
        /// </summary>
        HttpRes HandleChain(HttpReq req, string method, bool loop)
        {
            ChainEnsureLoaded();
            string op = (QueryVal(req.Path, "op") ?? "").Trim();
            var body = (Dictionary<string, object>)null;
            if (method == "POST")
            {
                // A null body or one over 65536 bytes gets the same "empty" error.
                if (req.Body == null || req.Body.Length > 65536) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                body = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
                if (body == null) return Json(400, "{\"ok\":false,\"error\":\"bad_json\"}");
                op = WsStr(body, "op");
            }
            else if (method != "GET") return Json(405, "{\"ok\":false}");
            // Chain lives in the master daemon only.
            if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"slave\"}");
            // GET ops only read state. Any op other than marks, missing and dir returns the full
            // state, and every GET response is marked NoStore.
            if (method == "GET")
            {
                HttpRes res;
                if (op == "marks") res = ChainMarksJson(QueryVal(req.Path, "bcs") ?? "", QueryVal(req.Path, "rev") ?? "");
                else if (op == "missing") res = ChainMissingJson();
                else if (op == "dir") res = Json(200, ShopDirJson());
                else res = Json(200, ChainStateJson(loop));
                res.NoStore = true;
                return res;
            }
            // Branch custom price: allowed from non-local clients too.
            if (op == "custom") return ChainSetCustom(body);
            // Every op below this point needs loop to be true, which HandleChain passes on to
            // ChainStateJson to decide whether the invite code is shown.
            if (!loop) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            if (op == "enable") { bool on = WsBool(body, "on"); lock (_chainLock) { _chainOn = on; ChainMarkLocked(true); } ChainSaveNow(true); return Json(200, ChainStateJson(true)); }
            // Only options present in the body are changed, so sending just "costSync" leaves
            // branchEditCustom as it was.
            if (op == "opts") { lock (_chainLock) { if (WsGet(body, "costSync") != null) _chainCostSync = WsBool(body, "costSync"); if (WsGet(body, "branchEditCustom") != null) _chainBranchEditCustom = WsBool(body, "branchEditCustom"); ChainMarkLocked(true); } ChainSaveNow(true); return Json(200, ChainStateJson(true)); }
            if (op == "license") return ChainSetLicense(WsStr(body, "code"), WsStr(body, "password"));
            // Import barcodes missing on this branch from HQ prices.
            if (op == "createMissing") return ChainCreateMissing(WsArr(WsGet(body, "barcodes")));
            if (op == "joinwait") return ChainJoinWait(WsBool(body, "nohold"));
            string pw = WsStr(body, "password");
            // enable, opts, license, createMissing and joinwait work while the chain is off. The
            // ops below need it on.
            if (!_chainOn) return Json(409, "{\"ok\":false,\"error\":\"off\"}");
            // Only create, join, newcode and resync need a valid license. leave, kick and dissolve
            // do not.
            if ((op == "create" || op == "join" || op == "newcode" || op == "resync") && !ChainLicOk()) return Json(402, "{\"ok\":false,\"error\":\"chain_license\"}");
            if (op == "join") return ChainJoin(WsStr(body, "code"), pw);
            // Owner create/new invite/leave/kick/dissolve: chain password only.
            if (!ChainOwnerPasswordOk(pw)) return Json(403, "{\"ok\":false,\"error\":\"bad_password\"}");
            if (op == "create" || op == "newcode") return ChainCreate(pw, op == "newcode");
            if (op == "leave") return ChainLeave();
            if (op == "kick") return ChainKick(WsStr(body, "shop"));
            if (op == "dissolve") return ChainDissolve();
            if (op == "resync") { ChainAskResync(); return Json(200, ChainStateJson(true)); }
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        // Chain state for the owner UI.
        string ChainStateJson(bool loop)
        {
            string licExp; string licWhy; bool licOk = ChainLicOk(out licExp, out licWhy);
            string selfShop; lock (_relayGate) selfShop = _relayShop;
            lock (_chainLock)
            {
                int customs = 0, missing = 0;
                // Customs and missing are counted over every known price entry on each call.
                foreach (var p in _chainPrices.Values) { if (p.HasCustom) customs++; if (p.Missing) missing++; }
                var sb0 = new StringBuilder();
                sb0.Append("{\"ok\":true,\"on\":").Append(_chainOn ? "true" : "false");
                sb0.Append(",\"role\":").Append(JsonQuote(_chainRole));
                sb0.Append(",\"gid\":").Append(JsonQuote(_chainGid));
                sb0.Append(",\"shop\":").Append(JsonQuote(selfShop));
                sb0.Append(",\"hq\":").Append(JsonQuote(_chainHq));
                sb0.Append(",\"hqName\":").Append(JsonQuote(_chainHqName));
                // The invite code is shown only to loop callers and only when this shop is HQ.
                if (loop && _chainRole == "hq") sb0.Append(",\"code\":").Append(JsonQuote(ChainCodeText(_chainGid, _chainJoinSecret)));
                sb0.Append(",\"pending\":").Append(_chainPendingJid.Length > 0 ? "true" : "false");
                sb0.Append(",\"costSync\":").Append(_chainCostSync ? "true" : "false");
                sb0.Append(",\"branchEditCustom\":").Append(_chainBranchEditCustom ? "true" : "false");
                // Price rule flags are added only for a branch.
                if (_chainRole == "branch")
                    sb0.Append(",\"priceStrict\":").Append(CsPriceStrict() ? "true" : "false").Append(",\"priceRuleOld\":").Append(CsPricePending() ? "true" : "false");
                sb0.Append(",\"outbox\":").Append(_chainOut.Count);
                sb0.Append(",\"customs\":").Append(customs);
                sb0.Append(",\"missing\":").Append(missing);
                sb0.Append(",\"known\":").Append(_chainPrices.Count);
                sb0.Append(",\"rev\":").Append(_chainPricesRev);
                sb0.Append(",\"lastRecvMs\":").Append(_chainLastRecvMs.ToString(CultureInfo.InvariantCulture));
                sb0.Append(",\"lastPushMs\":").Append(_chainLastPushMs.ToString(CultureInfo.InvariantCulture));
                sb0.Append(",\"error\":").Append(JsonQuote(_chainErr));
                sb0.Append(",\"licOk\":").Append(licOk ? "true" : "false");
                sb0.Append(",\"licExp\":").Append(JsonQuote(licExp));
                sb0.Append(",\"licWhy\":").Append(JsonQuote(licWhy));
                sb0.Append(",\"licSet\":").Append(_chainLic.Length > 0 ? "true" : "false");
                sb0.Append(",\"members\":[");
                for (int i = 0; i < _chainMembers.Count; i++)
                {
                    var m = _chainMembers[i];
                    if (i > 0) sb0.Append(',');
                    sb0.Append("{\"shop\":").Append(JsonQuote(m.Shop)).Append(",\"name\":").Append(JsonQuote(m.Name)).Append(",\"joinedMs\":").Append(m.JoinedMs.ToString(CultureInfo.InvariantCulture)).Append(",\"full\":").Append(m.Full ? "true" : "false").Append('}');
                }
                sb0.Append("]}");
                return sb0.ToString();
            }
        }


        /// <summary>
        /// bcs is a comma-separated list of URL-escaped barcodes. For example "A,%20B,,C" yields A,
        /// B and C, and the empty part is skipped.
        /// </summary>
        HttpRes ChainMarksJson(string bcs, string rev)
        {

            var parts = bcs.Split(new char[] { ',' });
            var sb = new StringBuilder();
            lock (_chainLock)
            {
                // "on" is reported only when the chain is enabled and a role is set, and the role
                // is blanked while the chain is off.
                sb.Append("{\"ok\":true,\"on\":").Append(_chainOn && _chainRole.Length > 0 ? "true" : "false");
                sb.Append(",\"role\":").Append(JsonQuote(_chainOn ? _chainRole : ""));
                sb.Append(",\"rev\":").Append(_chainPricesRev);
                bool branch = _chainOn && _chainRole == "branch";
                bool strict = false, csOk = false, csOff = false;
                // Rule flags stay false unless this shop is an active branch.
                if (branch) { strict = CsPriceStrict(); csOk = CsCostStrict(); csOff = !CsPriceOn(); }
                sb.Append(",\"strict\":").Append(strict ? "true" : "false").Append(",\"costStrict\":").Append(csOk ? "true" : "false").Append(",\"priceOff\":").Append(csOff ? "true" : "false");
                sb.Append(",\"marks\":{");
                if (branch)
                {
                    int n = 0;
                    // n counts entries written, not parts scanned, so the 400 cap applies to
                    // barcodes that have an HQ price.
                    for (int pi = 0; pi < parts.Length && n < 400; pi++)
                    {
                        string bc = Uri.UnescapeDataString(parts[pi] ?? "").Trim();
                        if (bc.Length == 0) continue;
                        ChainPrice p;
                        if (!_chainPrices.TryGetValue(bc, out p) || !p.HasHq) continue;
                        if (n++ > 0) sb.Append(',');
                        sb.Append(JsonQuote(bc)).Append(":{\"h\":").Append(ChainMoney(p.Hq));
                        // Under the strict rule the branch's custom price is left out and only the
                        // HQ price is shown.
                        if (p.HasCustom && !strict) sb.Append(",\"c\":").Append(ChainMoney(p.Custom));
                        if (p.HasHqCost) sb.Append(",\"hcy\":1");
                        sb.Append('}');
                    }
                }
                sb.Append("}}");
            }
            return Json(200, sb.ToString());
        }


        /// <summary>
        /// Lists entries flagged Missing. Items are capped at 500, while total still counts all of
        /// them.
        /// </summary>
        HttpRes ChainMissingJson()
        {
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"items\":[");
            int n = 0, total = 0;
            lock (_chainLock)
            {
                foreach (var p in _chainPrices.Values)
                {
                    if (!p.Missing) continue;
                    total++;
                    if (n >= 500) continue; // cap payload
                    if (n++ > 0) sb.Append(',');
                    sb.Append("{\"barcode\":").Append(JsonQuote(p.Bc))
                      .Append(",\"name\":").Append(JsonQuote(p.Name))
                      .Append(",\"hq\":").Append(ChainMoney(p.Hq)).Append('}');
                }
            }
            sb.Append("],\"total\":").Append(total).Append('}');
            return Json(200, sb.ToString());
        }


        /// <summary>
        /// Sets or clears a branch's own price for one barcode, then pushes the resulting price
        /// into the product catalogue when it differs.
        /// </summary>
        HttpRes ChainSetCustom(Dictionary<string, object> body)
        {
            string bc = WsStr(body, "barcode").Trim();
            if (bc.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"barcode\"}");
            object pv = WsGet(body, "price");
            // A null or blank price clears the custom price. Any other value is parsed by WsD.
            bool clear = pv == null || (pv is string && ((string)pv).Trim().Length == 0);
            // Rounded to 2 decimals, so 12.3456 becomes 12.35. It must then lie between 0 and
            // 1000000.
            double np = clear ? 0 : Math.Round(WsD(pv), 2);
            if (!clear && (np < 0 || np > 1000000)) return Json(400, "{\"ok\":false,\"error\":\"price\"}");
            // Strict price rule: the branch may not set its own price.
            if (CsPriceStrict()) return Json(409, "{\"ok\":false,\"error\":\"price_locked\"}");
            double target;
            lock (_chainLock)
            {
                if (!_chainOn || _chainRole != "branch") return Json(409, "{\"ok\":false,\"error\":\"not_branch\"}");
                ChainPrice p;
                // An entry is created even for a barcode HQ has not priced.
                if (!_chainPrices.TryGetValue(bc, out p)) { p = new ChainPrice(); p.Bc = bc; _chainPrices[bc] = p; }
                if (clear)
                {
                    p.HasCustom = false;
                    // Clearing with no HQ price leaves no price to apply, so the product is not
                    // touched.
                    if (!p.HasHq) { ChainMarkLocked(false, true); return Json(200, "{\"ok\":true,\"price\":null,\"hq\":null}"); }
                    // Clearing with an HQ price pushes that price to the product instead.
                    target = p.Hq; // Drop branch price and fall back to the HQ price.
                }
                else { p.HasCustom = true; p.Custom = np; target = np; }
                ChainMarkLocked(false, true);
            }
            // Errors while building the index are swallowed. The lookup may then find nothing, and
            // the product update is skipped.
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            ProdLite pl = null;
            lock (_prodIdxLock) pl = FindProdLiteLocked(bc, "");
            // The product is updated only when it exists, is not Gone, and differs by at least
            // 0.004. For example, 1.999 against 2.00 is left alone.
            if (pl != null && !pl.Gone && Math.Abs(pl.Price - target) >= 0.004)
            {
                // A single upsert row keyed by the product's id, with barcode, optional uid, the
                // new price and a UTC timestamp with milliseconds.
                string row = "{\"importUpsert\":true,\"id\":" + pl.Id.ToString(CultureInfo.InvariantCulture) +
                    ",\"barcode\":" + JsonQuote(pl.Barcode ?? bc) +
                    (string.IsNullOrEmpty(pl.Uid) ? "" : ",\"uid\":" + JsonQuote(pl.Uid)) +
                    ",\"price\":" + ChainMoney(target) +
                    ",\"updatedAt\":" + JsonQuote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)) + "}";
                var lst = new List<string>(); lst.Add(row);
                if (!ChainIngestRows(lst)) return Json(503, "{\"ok\":false,\"error\":\"ingest\"}");
            }
            ChainSaveNow(true);
            double hq; bool hasHq;
            // The entry is read again after saving to report the current HQ price. It exists
            // because the code above created it if needed.
            lock (_chainLock) { var p = _chainPrices[bc]; hq = p.Hq; hasHq = p.HasHq; }
            return Json(200, "{\"ok\":true,\"price\":" + ChainMoney(target) + ",\"custom\":" + (clear ? "null" : ChainMoney(np)) + ",\"hq\":" + (hasHq ? ChainMoney(hq) : "null") + "}");
        }


        /// <summary>
        /// Creates catalogue products for barcodes that HQ prices but this branch lacks, using the
        /// HQ name, price and optionally cost.
        /// </summary>
        HttpRes ChainCreateMissing(List<object> barcodes)
        {
            var want = new List<ChainPrice>();
            lock (_chainLock)
            {
                if (!_chainOn || _chainRole != "branch") return Json(409, "{\"ok\":false,\"error\":\"not_branch\"}");
                // Only entries still flagged Missing and having an HQ price are taken, up to 500
                // per request. Unknown barcodes are skipped silently.
                foreach (var b in barcodes)
                {
                    string bc = WsS(b).Trim();
                    if (bc.Length == 0) continue;
                    ChainPrice p;
                    if (!_chainPrices.TryGetValue(bc, out p)) continue;
                    if (!p.Missing || !p.HasHq) continue;
                    want.Add(p);
                    if (want.Count >= 500) break;
                }
            }
            if (want.Count == 0) return Json(200, "{\"ok\":true,\"created\":0}");
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            var rows = new List<string>();
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            foreach (var p in want)
            {
                bool have;
                lock (_prodIdxLock)
                {
                    var pl = FindProdLiteLocked(p.Bc, "");
                    have = pl != null && !pl.Gone;
                }
                // A barcode already in the catalogue gets no new row, but it is still counted as
                // created in the pass below.
                if (have) continue;
                // With no HQ name, the barcode is used as the product name.
                string nm = p.Name.Length > 0 ? p.Name : p.Bc;
                int nid = AllocNextProductId();
                var sb = new StringBuilder();
                sb.Append("{\"importUpsert\":true,\"id\":").Append(nid);
                sb.Append(",\"uid\":").Append(JsonQuote("p-" + Guid.NewGuid().ToString("N")));
                sb.Append(",\"name\":").Append(JsonQuote(nm)).Append(",\"nameEs\":").Append(JsonQuote(nm)).Append(",\"nameZh\":\"\"");
                sb.Append(",\"barcode\":").Append(JsonQuote(p.Bc)).Append(",\"shortCode\":\"\"");
                // HasHq always holds here because of the filter above, so the HQ price is used.
                // Cost is copied only when cost sync is on and known, with up to 4 decimals:
                // 1.23456 becomes "1.2346".
                sb.Append(",\"price\":").Append(ChainMoney(p.HasHq ? p.Hq : p.Custom)).Append(",\"cost\":").Append(CsCostOn() && p.HasHqCost ? p.HqCost.ToString("0.####", CultureInfo.InvariantCulture) : "0");
                sb.Append(",\"stock\":0,\"stockShop\":0,\"stockWarehouse\":0");
                sb.Append(",\"supplier\":\"00\",\"category\":\"\",\"subcategory\":\"\",\"image\":\"\",\"scanQty\":1,\"discount\":0,\"minStock\":0");
                sb.Append(",\"updatedAt\":").Append(JsonQuote(now)).Append(",\"createdAt\":").Append(JsonQuote(NewProductCreatedAt())).Append('}');
                rows.Add(sb.ToString());
            }
            // When ingest fails, the request returns 503 and no Missing flag is cleared.
            if (rows.Count > 0 && !ChainIngestRows(rows)) return Json(503, "{\"ok\":false,\"error\":\"ingest\"}");
            int created = 0;
            lock (_chainLock)
            {
                // The catalogue is checked again under both locks, in the order _chainLock then
                // _prodIdxLock. Each barcode now present is unflagged and counted.
                foreach (var p in want)
                {
                    bool have;
                    lock (_prodIdxLock)
                    {
                        var pl = FindProdLiteLocked(p.Bc, "");
                        have = pl != null && !pl.Gone;
                    }
                    if (have) { p.Missing = false; created++; }
                }
                ChainMarkLocked(false, true);
            }
            ChainSaveNow(true);
            return Json(200, "{\"ok\":true,\"created\":" + created + "}");
        }

        // Create the chain as HQ, or issue a new invite code.
        HttpRes ChainCreate(string pw, bool newCode)
        {
            string hq = ChainMyShop(); if (hq.Length != 8) return Json(409, "{\"ok\":false,\"error\":\"relay\"}");
            string gid, secret; bool already;
            lock (_chainLock)
            {
                if (_chainRole == "branch") return Json(409, "{\"ok\":false,\"error\":\"is_branch\"}");
                if (newCode && _chainRole != "hq") return Json(409, "{\"ok\":false,\"error\":\"not_hq\"}");
                // Calling create on an existing HQ returns the current state with no relay call
                // and no new code.
                already = !newCode && _chainRole == "hq";
                // newcode keeps the group id, while create draws a fresh one from ChainRandB32(8).
                gid = _chainRole == "hq" ? _chainGid : ChainRandB32(8);
            }
            if (already) return Json(200, ChainStateJson(true));
            // Each call draws a new secret, so the join key is replaced and the previous invite
            // code stops opening requests.
            secret = ChainRandB32(8);
            string r = ChainCall("create", "{\"gid\":" + JsonQuote(gid) + "}", SlvMirFirstMs, out int c);
            // 409 and 402 from the relay are passed through, and any other failure is reported as
            // 503.
            if (c != 200 || r == null) return ChainRelayFail(c == 409 || c == 402 ? c : 503, r);
            byte[] jk = ChainJoinKeyOf(gid, secret, pw);
            lock (_chainLock)
            {
                _chainRole = "hq"; _chainGid = gid; _chainHq = hq;
                try { _chainHqName = ReadOfficeShopName(); } catch { }
                // The join failure counter restarts at 0 with the new key.
                _chainJoinSecret = secret; _chainJoinKey = jk; _chainJoinFails = 0;
                ChainMarkLocked(true);
            }
            ChainSaveNow(true);

            return Json(200, ChainStateJson(true));
        }


        /// <summary>
        /// Branch side of a join: derives the same key the HQ derives from code and password, sends
        /// a sealed request, and records it as pending.
        /// </summary>
        HttpRes ChainJoin(string code, string pw)
        {
            string gid, secret;
            if (!ChainParseCode(code, out gid, out secret))
                return Json(400, "{\"ok\":false,\"error\":\"code\"}");
            // Refused while this shop already has a chain role.
            lock (_chainLock) { if (_chainRole.Length > 0) return Json(409, "{\"ok\":false,\"error\":\"in_group\"}"); }
            string from = ChainMyShop(); if (from.Length != 8) return Json(409, "{\"ok\":false,\"error\":\"relay\"}");
            // The key is derived from the group id, secret and password, so a wrong password gives
            // a key the HQ cannot use to open the request.
            byte[] jk = ChainJoinKeyOf(gid, secret, pw);
            string hqName = "";
            try { hqName = ReadOfficeShopName(); } catch { }
            string hqAddr, hqCity; ShopAddrOf(out hqAddr, out hqCity);
            // The variables named hq* here hold this shop's own name and address. The HQ checks
            // shop, gid, nif and the ts window against its own values.
            string body = "{\"gid\":" + JsonQuote(gid) + ",\"shop\":" + JsonQuote(from) + ",\"name\":" + JsonQuote(hqName) + ",\"addr\":" + JsonQuote(hqAddr) + ",\"city\":" + JsonQuote(hqCity) + ",\"nif\":" + JsonQuote(CsShopNif()) + ",\"ts\":" + ChainNowMs().ToString(CultureInfo.InvariantCulture) + "}";
            string env = ChainSeal('J', jk, body);
            string r = ChainCall("join", "{\"gid\":" + JsonQuote(gid) + ",\"req\":" + JsonQuote(env) + "}", SlvMirFirstMs, out int rc);
            // Relay 4xx codes are passed through, and anything else becomes 503.
            if (rc != 200 || r == null) return ChainRelayFail(rc >= 400 && rc < 500 ? rc : 503, r);
            string jid = PrinterBridge.JsonStr(r, "jid") ?? "";
            lock (_chainLock)
            {
                // The relay's join id, the group id and the join key are stored as pending. The
                // role stays unset here.
                _chainPendingJid = jid; _chainPendingGid = gid; _chainPendingKey = jk;
                ChainMarkLocked(true);
            }
            ChainSaveNow(true);
            return Json(200, "{\"ok\":true,\"pending\":true}");
        }
    }
}
