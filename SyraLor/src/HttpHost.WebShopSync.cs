using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // --- Platform-neutral webshop sync core ---------------------------------
        // One set of logic serves WooCommerce, Shopify and PrestaShop; the
        // platforms differ in their Woo*/Shopify*/Presta* adapters. Everything
        // shared below takes a platform tag (plat / conn.Tag) so the same code
        // serves each.
        private WsConn WsConnFor(string plat, Dictionary<string, object> cfg)
        {
            string key, sec;
            // A key or secret that cannot be unprotected gives null, so no connection is built
            // from partial credentials.
            if (!WsUnprotect(WsStr(cfg, "key"), out key)) return null;
            if (!WsUnprotect(WsStr(cfg, "secret"), out sec)) return null;
            WsConn c = new WsConn();
            c.Plat = plat;
            c.Key = key; c.Secret = sec;
            c.Location = WsStr(cfg, "location");
            string url = WsNormUrl(WsStr(cfg, "url"));
            c.Tag = WsTagOf(url);
            if (plat == "shopify")
            {
                string ver = WsStr(cfg, "apiVer");
                if (ver.Length == 0) ver = ShopifyDefaultApiVer;
                // Shopify is reached through one GraphQL endpoint for the chosen API version; a
                // blank apiVer uses ShopifyDefaultApiVer.
                c.Base = url + "/admin/api/" + ver + "/graphql.json";
            }
            else
                c.Base = url; // other platforms use the store URL as is
            return c;
        }

        /// <summary>One HTTP round trip; returns {status,body,err}. Never throws.</summary>
        private static WsResp WsHttp(string method, string url, Dictionary<string, string> headers, string body, string ctype)
        {
            WsResp r = new WsResp();
            // TLS 1.2 is added to the enabled protocols with OR, so protocols already enabled are
            // kept.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = MainPortWaitMs;
                req.ReadWriteTimeout = MainPortWaitMs;
                // Keep the TCP/TLS socket alive across requests: a fresh
                // handshake per call costs several round trips every time.
                // Always ask for JSON, with or without a body.
                req.KeepAlive = true;
                req.Accept = "application/json";
                req.UserAgent = "SYRALOR";
                // Without this, .NET sends "Expect: 100-continue" and waits before sending a POST
                // body, which adds a delay per request.
                try { req.ServicePoint.Expect100Continue = false; } catch { }
                if (headers != null)
                    foreach (KeyValuePair<string, string> kv in headers)
                        req.Headers[kv.Key] = kv.Value;
                if (body != null)
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
                    req.ContentType = string.IsNullOrEmpty(ctype) ? "application/json; charset=utf-8" : ctype;
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8))
                {
                    r.Status = (int)resp.StatusCode;
                    r.Body = sr.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse resp = wex.Response as HttpWebResponse;
                // No response means the request never reached an HTTP answer. Status 0 with
                // "timeout" or "offline" lets WsRespErr tell network trouble apart from a server
                // reply.
                if (resp == null) { r.Status = 0; r.Err = wex.Status == WebExceptionStatus.Timeout ? "timeout" : "offline"; return r; }
                // The error body is read so a 403 can be checked for a JSON payload. A failure
                // while reading it keeps whatever status was already set.
                try { r.Status = (int)resp.StatusCode; using (Stream s = resp.GetResponseStream()) using (StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8)) r.Body = sr.ReadToEnd(); } catch { }
                finally { try { resp.Close(); } catch { } }
                r.Err = "http " + r.Status;
            }
            catch (Exception e) { r.Status = 0; r.Err = e.Message; }
            return r;
        }

        private static string WsBasic(string user, string pass)
        { return "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes((user ?? "") + ":" + (pass ?? ""))); }

        // A store front behind a bot or DDoS gate answers some source IPs with
        // an HTML page at HTTP 403. The credentials are fine; the store just
        // refused this source. A real rejection is 401, or a 403 whose body is
        // a JSON error; a 403 HTML page is the gate.
        private static bool WsLooksJson(string body)
        {
            // A leading BOM or whitespace before the JSON still counts as JSON.
            string b = (body ?? "").Trim().TrimStart('\uFEFF');
            return b.Length > 0 && (b[0] == '{' || b[0] == '[');
        }

        private static string WsRespErr(WsResp r)
        {
            if (r == null) return "error";
            if (r.Status == 401) return "auth";
            if (r.Status == 403) return WsLooksJson(r.Body) ? "auth" : "forbidden";
            // Status 0 means no response was received, so the transport error recorded by WsHttp
            // is passed on.
            if (r.Status == 0) return r.Err.Length > 0 ? r.Err : "offline";
            if (r.Status == 429) return "throttled";
            return "http " + r.Status;
        }

        // ---- init (panel "On") -----------------------------------------------

        /// <summary>
        /// Turn the bridge ON for one platform: find the baseline and cursor,
        /// build the barcode map once, persist. The first pull starts from
        /// NOW -- history is never backfilled onto stock. Every call here is
        /// dispatched by platform.
        /// </summary>
        private bool WsInit(string plat, WsConn conn, Dictionary<string, object> st, out string err)
        {
            err = "";
            string baseline, cursor;
            if (plat == "woo")
            {
                if (!WooBaseline(conn, out baseline, out cursor, out err)) return false;
            }
            else if (plat == "shopify")
            {
                if (!ShopifyBaseline(conn, out baseline, out cursor, out err)) return false;
            }
            else
            {
                if (!PrestaBaseline(conn, out baseline, out cursor, out err)) return false;
            }
            // Presta's slip cursor starts at the same point, never
            // backfilling the history before On.
            string slipBase = "";
            // For Presta, a failure to set the slip baseline aborts turning On before any state is
            // written.
            if (plat == "presta" && !PrestaBaselineSlips(conn, out slipBase, out err)) return false;
            // The map is built with force set, so every catalogue page is read before the bridge
            // is marked On. A failure leaves the earlier state untouched.
            if (!WsMapStep(plat, conn, st, true))
            {
                err = WsStr(st, "mapError");
                if (err.Length == 0) err = "map";
                return false;
            }
            // The stock snapshot starts empty.
            Dictionary<string, object> maps;
            lock (_wsLock) { maps = _wsMaps[plat]; }
            Dictionary<string, object> snap = new Dictionary<string, object>(StringComparer.Ordinal);
            lock (_wsLock)
            {
                st["baseline"] = baseline;
                st["cursor"] = cursor;
                st["page"] = "";
                st["pendCursor"] = "";
                if (plat == "presta") { st["slipCursor"] = slipBase; st["slipPage"] = ""; st["slipPend"] = ""; }
                st["snap"] = snap;
                st["init"] = false;
                // Startup sync counts from the local time of turning On.
                st["syncFrom"] = WsLocalStamp(DateTime.Now);
                WsSaveStateLocked();
            }
            try { BootLog.Mark("[webshop] " + plat + " on: baseline=" + baseline + " cursor=" + cursor + " mapped=" + maps.Count); } catch { }
            return true;
        }

        // ---- flush: stock both ways ------------------------------------

        /// <summary>
        /// Record the local quantity of each mapped entry (or only those in
        /// <paramref name="only"/>) into the snapshot, holding the product
        /// index lock for batches of 500 entries at a time.
        /// </summary>
        private void WsFillSnapshot(Dictionary<string, object> map, Dictionary<string, object> snap, HashSet<string> only)
        {
            List<string> need = new List<string>();
            foreach (KeyValuePair<string, object> kv in map)
                if (only == null || only.Contains(kv.Key)) need.Add(kv.Key);
            for (int i = 0; i < need.Count; i += 500)
            {
                lock (_prodIdxLock)
                {
                    for (int j = i; j < need.Count && j < i + 500; j++)
                    {
                        Dictionary<string, object> e = map[need[j]] as Dictionary<string, object>;
                        double q;
                        if (e != null && WsStockLocked(e, out q)) snap[need[j]] = q;
                    }
                }
            }
        }

        /// <summary>
        /// The local quantity a mapped entry counts: the shop stock rounded
        /// down, never negative. FAIL-SAFE: returns false when the local
        /// product for the entry is gone, so the caller skips the write
        /// rather than guessing a number. Callers hold _prodIdxLock.
        /// </summary>
        private bool WsStockLocked(Dictionary<string, object> e, out double qty)
        {
            qty = 0;
            ProdLite byId = null;
            string pid = WsStr(e, "pid");
            // The pid stored in the map is tried first. If that product is missing or gone, the
            // entry falls back to its barcode, but only when the barcode index holds that exact
            // code.
            if (pid.Length > 0 && pid != "0" && _prodById != null) _prodById.TryGetValue(pid, out byId);
            if (byId == null || byId.Gone)
            {
                if (_prodByBc != null)
                {
                    string bc = WsStr(e, "bc");
                    ProdLite other;
                    if (bc.Length > 0 && _prodByBc.TryGetValue(bc, out other) && other != null
                        && SameCode(other.Barcode, bc)) byId = other;
                }
            }
            if (byId == null || byId.Gone) return false;
            // The tiny epsilon keeps a value such as 4.9999999999 from flooring to 4. A stock of
            // 3.7 is recorded as 3, and a negative stock such as -2 is recorded as 0.
            double q0 = Math.Floor(byId.StockShop + 1e-9);
            if (q0 < 0) q0 = 0;
            qty = q0;
            return true;
        }

        // ---- the ONE matcher ------------------------------------------

        /// <summary>
        /// Resolve a batch of remote items together: an item's codes must
        /// name exactly one main product by exact barcode; failing that its
        /// SKU is tried as a barcode, and then as the short code of exactly
        /// one product. Callers hold NO lock.
        /// </summary>
        private List<WsMatch> WsMatchMany(List<string> skus, List<List<string>> codes)
        {
            int n = skus.Count;
            WsMatch[] outs = new WsMatch[n];
            List<int> needSku = new List<int>();
            lock (_prodIdxLock)
            {
                try { ResolveShortOrphansLocked(); } catch { }
                for (int k = 0; k < n; k++)
                {
                    WsMatch m = new WsMatch();
                    outs[k] = m;
                    // Codes first: all of them must point at the same product.
                    ProdLite byCode = null;
                    bool multi = false;
                    List<string> cc = codes[k] ?? new List<string>();
                    // Any code held by two or more products, or two codes naming different
                    // products, makes the item "multi". A code that resolves to nothing is passed
                    // over, so one known code plus unknown ones still matches.
                    for (int u = 0; u < cc.Count && !multi; u++)
                    {
                        bool miss;
                        ProdLite p = WsMainHolderLocked(cc[u], out miss);
                        if (miss) { multi = true; break; }
                        if (p != null && byCode != null && !object.ReferenceEquals(byCode, p)) { multi = true; break; }
                        if (p != null) byCode = p;
                    }
                    if (!multi && byCode == null)
                    {
                        // Then the SKU as a barcode.
                        ProdLite bySku = WsMainHolderLocked(skus[k], out multi);
                        if (multi) { }
                        else byCode = bySku;
                    }
                    if (multi) m.Why = "multi";
                    else if (byCode != null) WsFill(m, byCode);
                    else if ((skus[k] ?? "").Trim().Length > 0) needSku.Add(k);
                    else m.Why = "none";
                }
            }
            if (needSku.Count > 0)
            {
                Dictionary<string, List<ProdLite>> takers = new Dictionary<string, List<ProdLite>>(StringComparer.OrdinalIgnoreCase);
                // Keys are trimmed SKUs compared without case. Two items with the same SKU share
                // one bucket and therefore get the same result.
                for (int i = 0; i < needSku.Count; i++) takers[skus[needSku[i]].Trim()] = new List<ProdLite>();
                // The product list is scanned in slices of 5000, taking the index lock for one
                // slice at a time so other threads can get in between. The bound is read again
                // under each lock because the list can change between slices.
                for (int off = 0; ; off += 5000)
                {
                    lock (_prodIdxLock)
                    {
                        if (_prodList == null || off >= _prodList.Count) break;
                        for (int j = off, je = Math.Min(_prodList.Count, off + 5000); j < je; j++)
                        {
                            ProdLite p = _prodList[j];
                            if (p == null || p.Gone) continue;
                            string s = (p.ShortCode ?? "").Trim();
                            // A product whose short code equals its own barcode was already tried
                            // in the barcode pass, so it is not counted again as a short-code
                            // holder.
                            if (s.Length == 0 || SameCode(p.Barcode, s)) continue;
                            List<ProdLite> bucket;
                            if (takers.TryGetValue(s, out bucket) && !bucket.Contains(p)) bucket.Add(p);
                        }
                    }
                }
                for (int i = 0; i < needSku.Count; i++)
                {
                    WsMatch m = outs[needSku[i]];
                    List<ProdLite> mine = takers[skus[needSku[i]].Trim()];
                    // Only a single holder matches. Zero holders gives "none" and two or more
                    // gives "multi", so an ambiguous SKU never picks a product at random.
                    if (mine.Count == 1) WsFill(m, mine[0]);
                    else m.Why = mine.Count == 0 ? "none" : "multi";
                }
            }
            return new List<WsMatch>(outs);
        }

        private static void WsFill(WsMatch m, ProdLite p)
        {
            // An id of 0 or less gives an empty pid, and that product is then found through its
            // barcode instead.
            m.Pid = p.Id > 0 ? p.Id.ToString(CultureInfo.InvariantCulture) : "";
            m.Bc = (p.Barcode ?? "").Trim();
            m.Name = p.Name ?? "";
            m.Why = "";
        }

        /// <summary>
        /// The main product a remote reference code resolves to: exactly one
        /// product holds it with an exact code. Callers hold _prodIdxLock.
        /// </summary>
        private ProdLite WsMainHolderLocked(string code, out bool multi)
        {
            multi = false;
            code = (code ?? "").Trim();
            if (code.Length == 0 || _prodByBc == null) return null;
            ProdLite p;
            if (!_prodByBc.TryGetValue(code, out p) || p == null || p.Gone) return null;
            // The barcode index can return a product whose barcode is not exactly this code, so
            // the exact comparison rejects loose hits.
            if (!SameCode(p.Barcode, code)) return null;
            List<ProdLite> grp = BcGroupLocked(code);
            // A barcode shared by two or more products cannot choose a stock holder, so it is
            // reported as multi rather than matched.
            if (grp != null && grp.Count >= 2) { multi = true; return null; }
            return p;
        }

        /// <summary>The given reference codes, deduplicated and trimmed, in priority order.</summary>
        private static List<string> WsCodes(params string[] vals)
        {
            List<string> outc = new List<string>();
            for (int i = 0; i < vals.Length; i++)
            {
                string v = (vals[i] ?? "").Trim();
                // "0" is dropped along with blanks. Duplicates are compared without case, and the
                // first spelling is kept.
                if (v.Length == 0 || v == "0") continue;
                bool dup = false;
                for (int j = 0; j < outc.Count; j++)
                    if (string.Equals(outc[j], v, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                if (!dup) outc.Add(v);
            }
            return outc;
        }

        /// <summary>
        /// The barcode-map rebuild, shared by every platform: a few pages of
        /// the remote catalogue per call (all of them when forced), resumed
        /// across calls; once the listing is complete the items are matched
        /// and the new map replaces the live one.
        /// </summary>
        /// <param name="plat">"woo", "shopify" or "presta".</param>
        private bool WsMapStep(string plat, WsConn conn, Dictionary<string, object> st, bool force)
        {
            long now = WsNowMs();
            Dictionary<string, object> cur;
            bool exists;
            Dictionary<string, object> build;
            lock (_wsLock)
            {
                cur = _wsMaps[plat];
                // The map counts as existing only if a build has finished once (mapAt is greater
                // than 0) and a live map is loaded.
                exists = WsNum(st, "mapAt") > 0 && cur != null;
                _wsBuilds.TryGetValue(plat, out build);
                // Unforced: skip while the map is younger than ten minutes,
                // unless a build is in progress.
                if (!force && exists && now - (long)WsNum(st, "mapAt") < WsMapRefreshMs && build == null) return true;
                // A forced build always starts over.
                if (force) build = null;
                if (build == null)
                {
                    build = new Dictionary<string, object>(StringComparer.Ordinal);
                    build["items"] = new List<object>();
                    build["cursor"] = ""; build["phase"] = "";
                    _wsBuilds[plat] = build;
                }
            }
            // A forced build drains every page; a scheduled one takes at
            // most three pages per call and stops while all cashiers are
            // busy. The lock is never held across a page request.
            int spin = force ? 100000 : 3;
            List<WsItem> added = new List<WsItem>();
            bool done = false;
            string err = "";
            while (spin-- > 0)
            {
                if (!force && YunAllCashierBusy()) break;
                List<WsItem> got;
                bool more;
                if (plat == "woo") got = WooMapPage(conn, build, out more, out err);
                else if (plat == "shopify") got = ShopifyMapPage(conn, build, out more, out err);
                else got = PrestaMapPage(conn, build, out more, out err);
                // A null page without an error just ends this call; the build is kept and resumes
                // on the next call from its stored cursor.
                if (got == null) break;
                added.AddRange(got);
                if (!more) { done = true; break; }
            }
            // Append this call's items to the build.
            List<object> items = build["items"] as List<object>;
            for (int i = 0; i < added.Count; i++)
            {
                Dictionary<string, object> e = new Dictionary<string, object>(StringComparer.Ordinal);
                e["k"] = added[i].Key; e["sku"] = added[i].Sku; e["codes"] = new List<object>(added[i].Codes.ToArray()); e["name"] = added[i].Name; e["x"] = added[i].Extra;
                if (added[i].Parent) e["parent"] = "1";
                if (added[i].NoManage) e["noManage"] = "1";
                items.Add(e);
            }
            // The error check runs after this call's items are appended. On error the whole build
            // is dropped, so a half-listed catalogue never becomes the live map.
            if (err.Length > 0)
            {
                // A failed page records the error and discards the build.
                lock (_wsLock) { st["mapError"] = err; _wsBuilds.Remove(plat); }
                return false;
            }
            // An unfinished listing returns false while keeping the build, so the next call
            // continues it. The live map keeps serving meanwhile.
            if (!done) return false;
            if (plat == "presta") PrestaFinishMap(items, build);
            // Match every collected item against the local products.
            List<string> skus = new List<string>();
            List<List<string>> codes = new List<List<string>>();
            for (int i = 0; i < items.Count; i++)
            {
                Dictionary<string, object> e = items[i] as Dictionary<string, object>;
                skus.Add(WsStr(e, "sku"));
                List<string> k1 = new List<string>();
                List<object> ar = WsArr(WsGet(e, "codes"));
                for (int j = 0; j < ar.Count; j++) k1.Add(WsS(ar[j]));
                codes.Add(k1);
            }
            var matched = WsMatchMany(skus, codes);
            Dictionary<string, object> fresh = new Dictionary<string, object>(StringComparer.Ordinal);
            Dictionary<string, object> um = new Dictionary<string, object>(StringComparer.Ordinal);
            Dictionary<string, object> nm = new Dictionary<string, object>(StringComparer.Ordinal);
            int unmN = 0;
            for (int i = 0; i < items.Count; i++)
            {
                Dictionary<string, object> e = items[i] as Dictionary<string, object>;
                string k = WsStr(e, "k");
                // Parent items and items without a key are left out of both the map and the
                // unmatched list.
                if (k.Length == 0 || WsStr(e, "parent") == "1") continue;
                // An item that matched but whose stock the store does not manage is moved to the
                // unmatched list. Its key is also kept in noManage so order lines for it are
                // skipped quietly.
                if (matched[i].Why.Length == 0 && WsStr(e, "noManage") == "1") { matched[i].Why = "nomanage"; nm[k] = true; }
                if (matched[i].Why.Length > 0)
                {
                    unmN++;
                    // Only the first 500 unmatched items keep their details, to bound the state
                    // size. unmN still counts every unmatched item.
                    if (um.Count < 500)
                    {
                        Dictionary<string, object> u = new Dictionary<string, object>(StringComparer.Ordinal);
                        u["sku"] = WsStr(e, "sku"); u["codes"] = WsGet(e, "codes"); u["name"] = WsStr(e, "name"); u["why"] = matched[i].Why;
                        um[k] = u;
                    }
                }
                else
                {
                    Dictionary<string, object> m = new Dictionary<string, object>(StringComparer.Ordinal);
                    m["pid"] = matched[i].Pid; m["bc"] = matched[i].Bc; m["name"] = WsStr(e, "name"); m["sku"] = WsStr(e, "sku"); m["codes"] = WsGet(e, "codes"); m["x"] = WsStr(e, "x");
                    fresh[k] = m;
                }
            }
            lock (_wsLock)
            {
                // Replace the live map only when the store finishes listing --
                // the previous one keeps serving the whole way through.
                _wsMaps[plat] = fresh;
                // The map is stamped with the time the build call started, not when it finished.
                st["mapAt"] = (double)now;
                st["mapped"] = (double)fresh.Count;
                st["unmatchedMap"] = um;
                st["unmatchedMapN"] = (double)unmN;
                st["noManage"] = nm;
                _wsBuilds.Remove(plat);
                st.Remove("mapError");
                // Carry any states the build collected over to the state.
                if (build.ContainsKey("states")) st["states"] = build["states"];
            }
            WsWriteJsonFile(WsMapFile(plat), fresh);
            lock (_wsLock) { WsSaveStateLocked(); }
            return true;
        }

        // ---- pulling and the order ledger --------------------------------

        /// <summary>
        /// Fetch the new orders once and settle up to 20 of them, each with
        /// its own ledger write; Presta also pulls its credit slips. Records
        /// the pull time and prunes the seen ledger.
        /// </summary>
        private bool WsPullOrders(string plat, WsConn conn, Dictionary<string, object> st, out string err, out int slow)
        {
            err = ""; slow = 0;
            List<WsOrder> olds;
            if (plat == "woo") olds = WooPull(conn, st, out err);
            else if (plat == "shopify") olds = ShopifyPull(conn, st, out err, out slow);
            else olds = PrestaPull(conn, st, out err);
            if (olds == null) return false;
            // At most 20 orders are settled per pull. A failed order stops the loop so later
            // orders wait for the next pull, and lastPull is not updated.
            for (int i = 0; i < olds.Count && i < 20; i++)
                if (!WsProcessOrder(plat, conn, st, olds[i], out err)) return false;
            // Presta's credit slips are polled on their own cursor.
            if (plat == "presta" && !PrestaPullSlips(conn, st, out err)) return false;
            lock (_wsLock)
            {
                st["lastPull"] = WsLocalStamp(DateTime.Now);
                WsPruneSeenLocked(plat);
                WsSaveStateLocked();
            }
            return true;
        }

        private Dictionary<string, object> WsSeenFor(string plat)
        { return WsSub(_wsSeen, plat); }

        /// <summary>
        /// Settle one pulled order against its seen-ledger record: old orders
        /// are left alone, a pending make-good commits first, cancelled or
        /// unpaid new orders are held, paid ones are deducted, and done ones
        /// are checked for returns.
        /// </summary>
        private bool WsProcessOrder(string plat, WsConn conn, Dictionary<string, object> st, WsOrder o, out string err)
        {
            err = "";
            // The ledger key includes the store tag, so order ids from two stores on the same
            // platform cannot collide.
            string key = conn.Tag + ":" + o.Id;
            Dictionary<string, object> rec;
            lock (_wsLock)
            {
                object prev;
                Dictionary<string, object> pside = WsSeenFor(plat);
                rec = pside.TryGetValue(key, out prev) ? prev as Dictionary<string, object> : null;
                if (rec == null)
                {
                    // First sight: record it as old or new.
                    rec = new Dictionary<string, object>(StringComparer.Ordinal);
                    // The ledger record is saved at first sight, before any stock moves, so a
                    // crash afterwards does not leave the order unrecorded.
                    rec["st"] = o.Old ? "old" : "new"; rec["num"] = o.Number; rec["at"] = (double)WsNowMs();
                    pside[key] = rec;
                    WsSaveSeenLocked();
                }
            }
            string cur = WsStr(rec, "st");
            // Orders seen as old, from before the bridge was turned On, never touch stock.
            if (cur == "old") return true;
            // A deferred make-good commits first, ahead of anything new.
            if (rec.ContainsKey("pend") && !WsCommitPending(plat, rec)) { err = "ingest"; return false; }
            // A still-settling order that got cancelled: hold it out permanently.
            if ((cur == "new" || cur == "pend" || cur == "void") && o.Cancelled)
            {
                if (cur != "void") { lock (_wsLock) { rec["st"] = "void"; WsSaveSeenLocked(); } }
                return true;
            }
            // Not paid yet: hold it as pending.
            if ((cur == "new" || cur == "pend" || cur == "void") && !o.Sold)
            {
                if (cur != "pend") { lock (_wsLock) { rec["st"] = "pend"; WsSaveSeenLocked(); } }
                return true;
            }
            if (cur == "new" || cur == "pend" || cur == "void") return WsDeductOrder(plat, conn, st, o, rec, out err);
            // Any state other than new, pend, void or done, such as old, is left alone. A done
            // order is only checked for returns.
            return cur != "done" || WsReturnOrder(plat, conn, st, o, rec, out err);
        }

        /// <summary>
        /// Deduct ONE paid order: matched lines become ticket rows and ledger
        /// entries, unmatched lines are listed for the cashier, noted and
        /// marked skipped; WsDeductOrderTail finishes the work.
        /// </summary>
        private bool WsDeductOrder(string plat, WsConn conn, Dictionary<string, object> st, WsOrder o, Dictionary<string, object> rec, out string err)
        {
            err = "";
            List<WsLine> lines = o.Lines;
            WsMatch[] matched = WsMatchLines(plat, st, lines);
            StringBuilder rows = new StringBuilder();
            StringBuilder fails = new StringBuilder();
            Dictionary<string, object> ded = new Dictionary<string, object>(StringComparer.Ordinal);
            Dictionary<string, object> skip = new Dictionary<string, object>(StringComparer.Ordinal);
            int rn = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                WsLine l = lines[i];
                // Lines with zero or negative quantity are skipped without becoming ticket rows or
                // failure notes.
                if (l.Qty <= 0) continue;   // fees, discounts, and -qty refund lines move no stock
                WsMatch mt = matched[i];
                if (mt == null || mt.Why.Length > 0 || (mt.Pid.Length == 0 && mt.Bc.Length == 0))
                {
                    // A line the bridge cannot stock off still goes to the
                    // cashier as a note, so no sale goes unheard.
                    if (fails.Length > 0) fails.Append(',');
                    fails.Append("{\"name\":").Append(JsonQuote(l.Name)).Append(",\"sku\":").Append(JsonQuote(l.Sku));
                    fails.Append(",\"codes\":").Append(JsonQuote(String.Join(" ", l.Codes.ToArray())));
                    fails.Append(",\"qty\":").Append(WsNumStr(l.Qty)).Append('}');
                    WsNoteUnmatched(plat, st, l, mt == null ? "none" : mt.Why, o.Number);
                    // Mark the line as skipped so it is never deducted later.
                    if (l.LineId.Length > 0) skip[l.LineId] = 1.0;
                    continue;
                }
                if (rn++ > 0) rows.Append(',');
                rows.Append(WsItemJson(mt, l, l.Qty, WsShopName(mt.Pid, mt.Bc)));
                // Entries are keyed by line id, so two matched lines with the same id keep only
                // the last one.
                ded[l.LineId] = WsDedEntry(mt, l, l.Qty);
            }
            // The skip set replaces any earlier one on the record, and is written before the tail
            // runs.
            lock (_wsLock) { rec["skipL"] = skip; }
            return WsDeductOrderTail(plat, conn, st, o, rec, ded, rows.ToString(), fails.ToString(), rn, out err);
        }

        /// <summary>
        /// One deducted line in its ledger form, for matching a later return
        /// to its sale.
        /// </summary>
        private static Dictionary<string, object> WsDedEntry(WsMatch m, WsLine l, double q)
        {
            Dictionary<string, object> r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["q"] = q; r["pid"] = m.Pid; r["bc"] = m.Bc;
            r["name"] = l.Name.Length > 0 ? l.Name : m.Name; r["unit"] = l.Unit; r["rk"] = l.RemoteKey;
            return r;
        }

        /// <summary>
        /// Resolve each order line's stock holder -- the map entry for its
        /// remote key first, the code and SKU matcher for every line without
        /// one. Returns a match PER LINE ("why" records why it failed).
        /// </summary>
        private WsMatch[] WsMatchLines(string plat, Dictionary<string, object> st, List<WsLine> lines)
        {
            Dictionary<string, object> map;
            lock (_wsLock) { map = _wsMaps[plat]; }
            // The map and noManage are read under the lock once and then used without it. A map
            // rebuild replaces the whole object, so the copies read here remain consistent.
            Dictionary<string, object> nm; lock (_wsLock) { nm = WsDict(st, "noManage"); }
            List<string> skus = new List<string>();
            List<List<string>> codes = new List<List<string>>();
            List<WsMatch> matched = null;   // resolved in ONE batched pass below
            List<int> batched = new List<int>();
            WsMatch[] res = new WsMatch[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                object mo;
                Dictionary<string, object> hit = lines[i].RemoteKey.Length > 0 && map.TryGetValue(lines[i].RemoteKey, out mo)
                    ? mo as Dictionary<string, object> : null;
                // A remote item whose stock the store does not manage is
                // skipped as "nomanage", not reported as a broken match.
                if (hit == null && lines[i].RemoteKey.Length > 0 && nm.ContainsKey(lines[i].RemoteKey))
                { WsMatch skipped = new WsMatch(); skipped.Why = "nomanage"; res[i] = skipped; continue; }
                if (hit != null)
                {
                    // A mapped remote item carries its local pid, barcode and name.
                    WsMatch lm = new WsMatch();
                    lm.Pid = WsStr(hit, "pid"); lm.Bc = WsStr(hit, "bc"); lm.Name = WsStr(hit, "name");
                    res[i] = lm;
                }
                else { batched.Add(i); skus.Add(lines[i].Sku); codes.Add(lines[i].Codes); }
            }
            if (batched.Count > 0)
            {
                // Lines with no map entry are matched in one batch; the results come back in the
                // order of batched.
                matched = WsMatchMany(skus, codes);
                for (int j = 0; j < batched.Count; j++) res[batched[j]] = matched[j];
            }
            return res;
        }
    }
}
