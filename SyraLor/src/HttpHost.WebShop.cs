/*
 * Keeps POS stock and web-shop orders in step for the platforms listed in WsPlats, which are woo,
 * shopify and presta. HandleWebShop is the loopback-only HTTP entry point: it saves per-platform
 * config into _wsCfg and run state into _wsState under _wsLock, resets the sync cursors when
 * needed, and wakes the agent through _wsWake. WsPushStock sends small batches of changed stock
 * levels and records what each shop accepted in the "snap" snapshot. WsAdvance and WsMinus1s
 * manage the order-scan cursors. The small converters read and write the loosely typed
 * dictionaries that MiniJson produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor {
public sealed partial class HttpHost {
    // ============================================================
    // Web shop stock sync (Woo / Shopify / PrestaShop ⇄ POS)
    // ------------------------------------------------------------
    // The POS only talks to the shop's own authenticated REST API,
    // with a key the operator typed in.
    // ============================================================

    private void WsPruneSeenLocked(string plat) {
        // Pruning only runs once the seen map holds 20000 entries or more, so smaller maps are
        // left untouched. Keys are collected first and removed after the loop, because removing
        // from a Dictionary while enumerating it throws.
        Dictionary<string, object> seen = WsSeenFor(plat);
        if (seen.Count < 20000) return;
        long now = WsNowMs();
        List<string> drop = new List<string>();
        foreach (KeyValuePair<string, object> kv in seen) {
            Dictionary<string, object> e = kv.Value as Dictionary<string, object>;
            // Entries that are not dictionaries cannot carry a timestamp or a mark, so they are
            // dropped outright.
            if (e == null) {
                drop.Add(kv.Key);
                continue;
            }
            // A missing "at" reads as 0, which makes the age equal to the current time in ms, so
            // such an entry counts as very old.
            long age = now - (long)WsNum(e, "at");
            string st = WsStr(e, "st");
            // entries still holding a pending mark are never pruned
            if (!e.ContainsKey("pend")) {
                // The L suffixes keep the arithmetic in long: 60 × 86400000 is 5,184,000,000 ms,
                // which does not fit in an int. Entries marked "old" or "void" go after 60 days
                // and any other entry after 400 days.
                if ((st == "old" || st == "void") && age > 60L*86400000L) { drop.Add(kv.Key); continue; }
                if (age > 400L*86400000L) drop.Add(kv.Key);
            }
        }
        for (int i = 0; i < drop.Count; i++) seen.Remove(drop[i]);
        // The file is saved only when something was dropped, which avoids a rewrite on every call.
        if (drop.Count > 0) WsSaveSeenLocked();
    }

    /// <summary>
    /// Normalises an order number: it trims, strips leading '#', keeps letters, digits, '-' and
    /// '_', and stops at 40 characters. For example " #A 12/3 " becomes "A123". If nothing survives
    /// it returns "0".
    /// </summary>
    private static string WsCleanNo(string no) {
        no = (no ?? "").Trim().TrimStart('#');
        StringBuilder b = new StringBuilder();
        for (int i = 0; i < no.Length && b.Length < 40; i++) {
            char c = no[i];
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_') b.Append(c);
        }
        return b.Length > 0 ? b.ToString() : "0";
    }

    /// <summary>
    /// Returns true when nothing needed pushing or at least one item was accepted, and false on a
    /// transport failure or when every item was rejected. "more" tells the caller to run another
    /// round straight away, and "slow" is passed through to the Shopify path only.
    /// </summary>
    private bool WsPushStock(string plat, WsConn conn, Dictionary<string, object> st,
                             out string err, ref int slow, ref bool more) {
        err = "";
        Dictionary<string, object> maps, snap;
        // "snap" maps barcode to the last quantity the shop accepted. WsDict creates it inside st
        // when it is absent.
        lock (_wsLock) { maps = _wsMaps[plat]; snap = WsDict(st, "snap"); }
        if (maps == null || maps.Count == 0) return true; // no mapped barcodes -> nothing to push
        List<string> keys = new List<string>(maps.Keys);
        List<string> bks = new List<string>();
        List<double> bqs = new List<double>();
        // Keys are scanned in chunks of 500 so that _prodIdxLock is released between chunks.
        // Scanning stops once 20 changed items are collected.
        for (int start = 0; start < keys.Count && bks.Count < 20; start += 500) {
            lock (_prodIdxLock) {
                for (int i = start; i < keys.Count && i < start + 500 && bks.Count < 20; i++) {
                    Dictionary<string, object> m = maps[keys[i]] as Dictionary<string, object>;
                    if (m == null || WsStr(m, "noPush") == "1") continue;
                    double cur;
                    if (!WsStockLocked(m, out cur)) continue;
                    object prev;
                    // Changes smaller than 0.5 are ignored. With a snapshot of 5, a current stock
                    // of 5.3 is skipped and 6 is pushed. A barcode that is absent from snap is
                    // always pushed.
                    if (snap.TryGetValue(keys[i], out prev) && Math.Abs(WsD(prev) - cur) < 0.5) continue;
                    bks.Add(keys[i]);
                    bqs.Add(cur);
                }
            }
        }
        if (bks.Count == 0) return true;
        // a batch hit the platform's per-call ceiling -> more are waiting
        more = bks.Count >= 20 || (plat == "presta" && bks.Count > 10);
        List<Dictionary<string, object>> bms = new List<Dictionary<string, object>>();
        for (int i = 0; i < bks.Count; i++) bms.Add(maps[bks[i]] as Dictionary<string, object>);
        bool[] pok;
        if (plat == "woo") pok = WooPush(conn, bks, bms, bqs, out err);
        else if (plat == "shopify") pok = ShopifyPush(conn, st, bks, bms, bqs, out err, ref slow);
        else pok = PrestaPush(conn, bks, bms, bqs, out err);
        if (pok == null) return false; // transport: whole batch stays pending
        int done = 0;
        lock (_wsLock) {
            // Only items the shop accepted go into snap. Rejected ones still differ from the
            // snapshot and are picked up again next round.
            for (int i = 0; i < bks.Count; i++) if (pok[i]) { snap[bks[i]] = (object)bqs[i]; done++; }
            st["snap"] = (object)snap;
            st["lastPush"] = (object)WsLocalStamp(DateTime.Now);
            st["lastPushN"] = (object)(double)done;
            WsSaveStateLocked();
        }
        // no forward progress this round -> stop the burst loop instead of spinning
        if (done == 0) more = false;
        try { BootLog.Mark("[webshop] " + plat + " pushed " + done + "/" + bks.Count); } catch {}
        // For example, 18 of 20 accepted with no platform error still reports "push", so the
        // partial failure is visible to the caller.
        if (done < bks.Count && err.Length == 0) err = "push";
        return done > 0;
    }

    /// <summary>
    /// Requests from non-loopback addresses get 403, as does a hub running as "slave". The hook
    /// path is handled before the agent is started and before any body is parsed.
    /// </summary>
    private HttpHost.HttpRes HandleWebShop(HttpHost.HttpReq req, string path, string method) {
        if (req == null || !IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
        if (HubKind() == "slave") return Json(403, "{\"ok\":false,\"error\":\"slave\"}");
        if (path == "/api/webshop/hook") {
            if (method != "POST") return Json(405, "{\"ok\":false}");
            // The platform comes from the query string. Only the wake is signalled here, and no
            // state is changed.
            WebShopWake(QueryVal(req.Path, "plat"));
            return Json(200, "{\"ok\":true}");
        }
        StartWebShopAgent();
        if (method == "GET") return Json(200, WsStatusJson());
        if (method != "POST") return Json(405, "{\"ok\":false}");
        object bodyObj = null;
        // A body that fails to parse, or is not a JSON object, ends with a 400 "body" error.
        try { bodyObj = MiniJson.Parse(BodyText(req.Body)); } catch { bodyObj = null; }
        Dictionary<string, object> body = bodyObj as Dictionary<string, object>;
        if (body == null) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
        if (WsStr(body, "action") == "license") {
            string lErr = WsLicSet(WsStr(body, "code"), WsStr(body, "password"));
            if (lErr != null) return Json(200, lErr);
            return Json(200, WsStatusJson());
        }
        string plat = WsStr(body, "plat");
        // Only platform names in WsPlats are accepted. Every later action reads its config by this
        // name.
        if (Array.IndexOf(WsPlats, plat) < 0) return Json(400, "{\"ok\":false,\"error\":\"plat\"}");
        string action = WsStr(body, "action");
        if (action == "test") return Json(200, WsTest(plat, body));
        if (action == "clearUnmatched") {
            lock (_wsLock) {
                WsLoadLocked();
                Dictionary<string, object> sc = WsSub(_wsState, plat);
                sc.Remove("unmatchedOrders");
                WsSaveStateLocked();
            }
            return Json(200, WsStatusJson());
        }
        lock (_wsLock) {
            WsLoadLocked();
            Dictionary<string, object> c = WsSub(_wsCfg, plat);
            Dictionary<string, object> st = WsSub(_wsState, plat);
            bool wasEnabled = WsBool(c, "enabled");
            // A missing "deduct" or "push" counts as on, which matches the defaults written below.
            bool oldDeduct = !c.ContainsKey("deduct") || WsBool(c, "deduct");
            bool oldPush = !c.ContainsKey("push") || WsBool(c, "push");
            string oldUrl = WsNormUrl(WsStr(c, "url"));
            // the license gates the SYNC, not the saving: an expired account can still store
            // its keys, but may not turn the sync ON
            if (body.ContainsKey("url")) c["url"] = (object)WsNormUrl(WsStr(body, "url"));
            try {
                // A blank key or secret field keeps the stored value, so the UI can save other
                // fields without re-entering credentials. A new value clears keyBad. If protection
                // throws, the request ends with "dpapi".
                if (WsStr(body, "key").Length > 0) { c["key"] = (object)WsProtect(WsStr(body, "key").Trim()); c["keyBad"] = (object)false; }
                if (WsStr(body, "secret").Length > 0) { c["secret"] = (object)WsProtect(WsStr(body, "secret").Trim()); c["keyBad"] = (object)false; }
            } catch { return Json(200, "{\"ok\":false,\"error\":\"dpapi\"}"); }
            if (body.ContainsKey("location")) c["location"] = (object)WsStr(body, "location").Trim();
            if (body.ContainsKey("apiVer")) c["apiVer"] = (object)WsStr(body, "apiVer").Trim();
            if (body.ContainsKey("deduct")) c["deduct"] = (object)WsBool(body, "deduct");
            if (body.ContainsKey("push")) c["push"] = (object)WsBool(body, "push");
            if (body.ContainsKey("interval")) c["interval"] = (object)(double)WsInterval(body);
            // These defaults are filled in only when the config has never had the field.
            if (!c.ContainsKey("deduct")) c["deduct"] = (object)true;
            if (!c.ContainsKey("push")) c["push"] = (object)true;
            if (!c.ContainsKey("interval")) c["interval"] = (object)10.0;
            // When the body carries no "enabled" field, the previous enabled state is kept.
            bool en = body.ContainsKey("enabled") ? WsBool(body, "enabled") : wasEnabled;
            // The license is checked only on the off-to-on switch. Saving an already enabled
            // platform passes even when the license has lapsed.
            if (en && !wasEnabled && !WsLicNowLocked().Ok) return Json(200, "{\"ok\":false,\"error\":\"lic\"}");
            if (en) {
                WsConn conn = WsConnFor(plat, c); // validates the ON save holds a DPAPI-readable key
                // An unreadable stored key forces the platform off and flags keyBad. The flag is
                // saved before replying.
                if (conn == null) {
                    c["enabled"] = (object)false;
                    c["keyBad"] = (object)true;
                    WsSaveCfgLocked();
                    return Json(200, "{\"ok\":false,\"error\":\"key\"}");
                }
                // Every platform needs a URL and a key, and Woo also needs a secret.
                if (WsStr(c, "url").Length == 0 || conn.Key.Length == 0 || (plat == "woo" && conn.Secret.Length == 0))
                    return Json(200, "{\"ok\":false,\"error\":\"missing\"}");
            }
            bool urlChanged = !string.Equals(oldUrl, WsNormUrl(WsStr(c, "url")), StringComparison.Ordinal);
            // Only a switch from off to on for deduct or push counts as a direction change.
            // Turning either one off never forces a re-baseline.
            bool dirChanged = (!oldDeduct && WsBool(c, "deduct")) || (!oldPush && WsBool(c, "push"));
            c["enabled"] = (object)en;
            bool noProgress = !st.ContainsKey("baseline") && !st.ContainsKey("cursor");
            // Sync state is reset in three cases: a first enable with no baseline or cursor, a URL
            // change while enabled, or a direction switched on. For example, changing the URL of
            // an enabled shop clears snap, baseline and cursor, and sets init to true.
            if (en && ((!wasEnabled && noProgress) || urlChanged || dirChanged)) {
                // fresh start in the new direction/store: re-baseline now
                st.Remove("snap");
                st.Remove("baseline");
                st.Remove("cursor");
                _wsBuilds.Remove(plat); // a pull done against the OLD store must not swap into the new one
                st["init"] = (object)true;
                st["lastError"] = (object)"";
                st["errN"] = (object)0.0;
                st["enabledAt"] = (object)WsLocalStamp(DateTime.Now);
                _wsNextAt.Remove(plat);
            } else if (en && !wasEnabled) {
                st["init"] = (object)false;
                st.Remove("snap"); // a push resuming after a pause starts from a fresh snapshot
                st["lastError"] = (object)"";
                st["errN"] = (object)0.0;
                _wsNextAt.Remove(plat);
            }
            WsSaveCfgLocked();
            WsSaveStateLocked();
        }
        // The agent is woken after the lock is released, so it can pick up the new config at once.
        try { _wsWake.Set(); } catch {}
        return Json(200, WsStatusJson());
    }

    /// <summary>
    /// Checks the connection by running the platform's baseline calls, and discards the result.
    /// Values from the body override the stored config. The stored config is copied under the lock,
    /// so the test never changes it.
    /// </summary>
    private string WsTest(string plat, Dictionary<string, object> body) {
        Dictionary<string, object> c;
        lock (_wsLock) { WsLoadLocked(); c = WsCopyOrdinal(WsSub(_wsCfg, plat)); }
        WsConn conn = WsConnFor(plat, c);
        // With an empty connection the call still goes out, so the shop's own HTTP error is
        // reported instead of a generic one.
        if (conn == null) conn = new WsConn(); // unreadable/missing key: surface the real error from HTTP
        string baseIn = WsStr(body, "url").Length > 0 ? WsNormUrl(WsStr(body, "url")) : WsNormUrl(WsStr(c, "url"));
        if (WsStr(body, "key").Length > 0) conn.Key = WsStr(body, "key").Trim();
        if (WsStr(body, "secret").Length > 0) conn.Secret = WsStr(body, "secret").Trim();
        if (WsStr(body, "location").Length > 0) conn.Location = WsStr(body, "location").Trim();
        conn.Plat = plat;
        conn.Tag = WsTagOf(baseIn);
        if (plat == "shopify") {
            string ver = WsStr(body, "apiVer").Length > 0 ? WsStr(body, "apiVer") : WsStr(c, "apiVer");
            if (ver.Length == 0) ver = HttpHost.ShopifyDefaultApiVer;
            // Shopify calls go to the GraphQL endpoint of the chosen API version, which defaults
            // to ShopifyDefaultApiVer. Woo and PrestaShop use the bare shop URL.
            conn.Base = baseIn + "/admin/api/" + ver + "/graphql.json";
        } else conn.Base = baseIn;
        if (baseIn.Length == 0 || conn.Key.Length == 0) return "{\"ok\":false,\"error\":\"missing\"}";
        string baseline, cursor, err;
        bool ok = plat == "woo" ? WooBaseline(conn, out baseline, out cursor, out err)
                  : plat == "shopify" ? ShopifyBaseline(conn, out baseline, out cursor, out err)
                  : PrestaBaseline(conn, out baseline, out cursor, out err);
        return ok ? "{\"ok\":true}" : "{\"ok\":false,\"error\":" + JsonQuote(err) + "}";
    }

    /// <summary>
    /// Builds the status JSON for every platform in WsPlats, then the license block, all under
    /// _wsLock. Secrets are never included, only whether they are present.
    /// </summary>
    private string WsStatusJson() {
        StringBuilder b = new StringBuilder();
        lock (_wsLock) {
            WsLoadLocked();
            b.Append("{\"ok\":true,\"shops\":{");
            for (int i = 0; i < WsPlats.Length; i++) {
                string p = WsPlats[i];
                Dictionary<string, object> c = WsSub(_wsCfg, p);
                Dictionary<string, object> st = WsSub(_wsState, p);
                string dummyK, dummyS;
                // The single '&' runs both unprotect attempts. The key shows as bad if either
                // value cannot be read or if the keyBad flag is set.
                bool readable = WsUnprotect(WsStr(c, "key"), out dummyK) & WsUnprotect(WsStr(c, "secret"), out dummyS);
                if (i > 0) b.Append(',');
                b.Append(JsonQuote(p)).Append(":{");
                b.Append("\"url\":").Append(JsonQuote(WsStr(c, "url")));
                b.Append(",\"hasKey\":").Append(WsStr(c, "key").Length > 0 ? "true" : "false");
                b.Append(",\"hasSecret\":").Append(WsStr(c, "secret").Length > 0 ? "true" : "false");
                b.Append(",\"keyBad\":").Append(!readable || WsBool(c, "keyBad") ? "true" : "false");
                b.Append(",\"enabled\":").Append(WsBool(c, "enabled") ? "true" : "false");
                b.Append(",\"deduct\":").Append(!c.ContainsKey("deduct") || WsBool(c, "deduct") ? "true" : "false");
                b.Append(",\"push\":").Append(!c.ContainsKey("push") || WsBool(c, "push") ? "true" : "false");
                b.Append(",\"interval\":").Append(WsInterval(c));
                b.Append(",\"location\":").Append(JsonQuote(WsStr(c, "location")));
                b.Append(",\"apiVer\":").Append(JsonQuote(WsStr(c, "apiVer")));
                b.Append(",\"init\":").Append(WsBool(st, "init") ? "true" : "false");
                b.Append(",\"enabledAt\":").Append(JsonQuote(WsStr(st, "enabledAt")));
                b.Append(",\"lastPull\":").Append(JsonQuote(WsStr(st, "lastPull")));
                b.Append(",\"lastPush\":").Append(JsonQuote(WsStr(st, "lastPush")));
                b.Append(",\"lastError\":").Append(JsonQuote(WsStr(st, "lastError")));
                b.Append(",\"lastErrorAt\":").Append(JsonQuote(WsStr(st, "lastErrorAt")));
                b.Append(",\"errN\":").Append((int)WsNum(st, "errN"));
                b.Append(",\"mapped\":").Append((int)WsNum(st, "mapped"));
                // WsDict attaches empty dictionaries to state in memory when these are missing.
                // They are not saved here.
                Dictionary<string, object> umap = WsDict(st, "unmatchedMap");
                Dictionary<string, object> uords = WsDict(st, "unmatchedOrders");
                int ufb = (int)WsNum(st, "unmatchedMapN"); // full-book tally survives the array cap
                // The total adds unmatchedMapN to the order leads that have no map entry. For
                // example, 5 plus 3 orders, one of them already mapped, gives 7.
                foreach (string _uk in uords.Keys) if (!umap.ContainsKey(_uk)) ufb++;
                b.Append(",\"unmatchedN\":").Append(ufb);
                b.Append(",\"unmatched\":[");
                int un = 0;
                // Order leads are listed first, then map leads that are not also orders, at most
                // 300 rows in all.
                foreach (KeyValuePair<string, object> kv in uords) {
                    if (un >= 300) break; // bounded response
                    if (un > 0) b.Append(',');
                    WsUnmatchedRow(b, kv.Key, kv.Value as Dictionary<string, object>, true);
                    un++;
                }
                foreach (KeyValuePair<string, object> kv in umap) {
                    if (un >= 300) break;
                    if (uords.ContainsKey(kv.Key)) continue;
                    if (un > 0) b.Append(',');
                    WsUnmatchedRow(b, kv.Key, kv.Value as Dictionary<string, object>, false);
                    un++;
                }
                b.Append("]}");
            }
            b.Append("},");
            WsLicStatusJsonLocked(b);
            b.Append('}');
        }
        return b.ToString();
    }

    // One unmatched lead for the UI table. `order` rows (a shop ORDER whose SKU has no
    // rule) carry the order; `map` rows carry the "why" instead.
    private static void WsUnmatchedRow(StringBuilder sb, string key, Dictionary<string, object> u, bool fromOrder) {
        if (u == null) u = new Dictionary<string, object>();
        List<object> cl = WsArr(WsGet(u, "codes"));
        List<string> cs = new List<string>();
        // The codes array is flattened into one space-separated string for the table.
        for (int i = 0; i < cl.Count; i++) cs.Add(WsS(cl[i]));
        sb.Append("{\"key\":").Append(JsonQuote(key));
        sb.Append(",\"sku\":").Append(JsonQuote(WsStr(u, "sku")));
        sb.Append(",\"codes\":").Append(JsonQuote(string.Join(" ", cs.ToArray())));
        sb.Append(",\"name\":").Append(JsonQuote(WsStr(u, "name")));
        sb.Append(",\"why\":").Append(JsonQuote(WsStr(u, "why")));
        sb.Append(",\"order\":").Append(JsonQuote(fromOrder ? WsStr(u, "order") : ""));
        sb.Append('}');
    }

    // ---- small conversions ----
    private static string WsLocalStamp(DateTime d) {
        return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Gives up to three decimals with no trailing zeros. For example 1.23456 becomes "1.235", 2.5
    /// becomes "2.5", and NaN becomes "0".
    /// </summary>
    private static string WsNumStr(double v) {
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }
    private static string WsMoney(double v) {
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        // Rounds half away from zero to two places. For example 10.125, which is exact in binary,
        // becomes "10.13", and 3 becomes "3".
        return Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);
    }
    private static object WsGet(Dictionary<string, object> o, string k) {
        object v;
        return o != null && o.TryGetValue(k, out v) ? v : null;
    }
    /// <summary>
    /// Follows a dotted path through nested dictionaries. It returns null as soon as a step is not
    /// a dictionary or a key is missing.
    /// </summary>
    private static object WsPath(object o, string path) { // "line_items" / "inventory_levels.edges"
        string[] seg = path.Split('.');
        for (int i = 0; i < seg.Length; i++) {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d == null) return null;
            o = WsGet(d, seg[i]);
        }
        return o;
    }
    private static string WsS(object v) {
        if (v == null) return "";
        if (v is string) return (string)v;
        if (v is double) {
            double d = (double)v;
            // Whole doubles below 1e15 print as integers, so 42.0 becomes "42". Other doubles use
            // the round-trip format, so 1.5 becomes "1.5". Unknown types give "".
            if (Math.Abs(d - Math.Round(d)) < 1e-9 && Math.Abs(d) < 1e15) return ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture);
            return d.ToString("R", CultureInfo.InvariantCulture);
        }
        if (v is bool) return (bool)v ? "1" : "0";
        if (v is long || v is int) return Convert.ToString(v, CultureInfo.InvariantCulture);
        return "";
    }
    private static double WsD(object v) {
        if (v == null) return 0;
        if (v is double) return (double)v;
        if (v is long) return (long)v;
        if (v is int) return (int)v;
        if (v is bool) return (bool)v ? 1 : 0;
        // Strings are parsed with the invariant culture, so "3.5" works on any system locale. Text
        // that cannot be parsed gives 0.
        if (v is string) { double d; if (double.TryParse(((string)v).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d; }
        return 0;
    }
    private static string WsStr(Dictionary<string, object> o, string k) { return WsS(WsGet(o, k)); }
    private static double WsNum(Dictionary<string, object> o, string k) { return WsD(WsGet(o, k)); }
    /// <summary>
    /// Only bool, double and string values are recognised. true, a nonzero double, "1" or "true" in
    /// any case read as true, and anything else reads as false.
    /// </summary>
    private static bool WsBool(Dictionary<string, object> o, string k) {
        object v = WsGet(o, k);
        if (v is bool) return (bool)v;
        if (v is double) return (double)v != 0;
        string s = v as string;
        return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
    }
    private static List<object> WsArr(object v) { List<object> l = v as List<object>; return l ?? new List<object>(); }
    /// <summary>
    /// A missing or non-dictionary value is replaced in the parent by a new ordinal dictionary.
    /// Writes to the result are then kept in the parent.
    /// </summary>
    private static Dictionary<string, object> WsDict(Dictionary<string, object> o, string k) {
        Dictionary<string, object> d = WsGet(o, k) as Dictionary<string, object>;
        if (d == null) {
            d = new Dictionary<string, object>(StringComparer.Ordinal);
            if (o != null) o[k] = d;
        }
        return d;
    }
    // Generic JSON encoder for plain POS structures.
    private static void WsWrite(StringBuilder sb, object v) {
        if (v == null) { sb.Append("null"); return; }
        string s = v as string;
        // Strings are handled before IEnumerable because a string is itself enumerable and would
        // otherwise be written as a character array.
        if (s != null) { sb.Append(JsonQuote(s)); return; }
        if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
        if (v is double || v is int || v is long || v is float) {
            double dbl = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (double.IsNaN(dbl) || double.IsInfinity(dbl)) dbl = 0; // NaN never valid JSON
            sb.Append(dbl.ToString("R", CultureInfo.InvariantCulture)); return;
        }
        Dictionary<string, object> d = v as Dictionary<string, object>;
        // Dictionaries must be tested before IEnumerable, since they would otherwise be written as
        // an array of pairs.
        if (d != null) {
            sb.Append('{');
            bool f = true;
            foreach (KeyValuePair<string, object> kv in d) {
                if (!f) sb.Append(',');
                f = false;
                sb.Append(JsonQuote(kv.Key)).Append(':');
                WsWrite(sb, kv.Value);
            }
            sb.Append('}');
            return;
        }
        IEnumerable il = v as IEnumerable;
        if (il != null) {
            sb.Append('[');
            bool f = true;
            foreach (object x in il) {
                if (!f) sb.Append(',');
                f = false;
                WsWrite(sb, x);
            }
            sb.Append(']');
            return;
        }
        sb.Append(JsonQuote(Convert.ToString(v, CultureInfo.InvariantCulture)));
    }
    private static object WsParse(string body) {
        // Returns null rather than throwing on malformed JSON, so callers only need to check the
        // type.
        try { return MiniJson.Parse(body ?? ""); } catch { return null; }
    }
    // One second before the given shop stamp. The zone suffix ("Z" / "+03:00") is kept
    // as text and only the wall-clock part is shifted, so the stamp never changes zone.
    private static string WsMinus1s(string t) {
        // An empty stamp gives "". A stamp in neither format comes back unchanged.
        if (string.IsNullOrEmpty(t)) return "";
        string s = t.Trim();
        string tz = "";
        if (s.EndsWith("Z", StringComparison.OrdinalIgnoreCase)) { tz = s.Substring(s.Length - 1); s = s.Substring(0, s.Length - 1); }
        else if (s.Length > 19 && s.IndexOfAny(new char[] { '+', '-' }, 19) >= 0) { int zi = s.IndexOfAny(new char[] { '+', '-' }, 19); tz = s.Substring(zi); s = s.Substring(0, zi); }
        int dot = s.IndexOf('.', 10);
        // Fractional seconds are dropped before the shift. The result is therefore one second
        // before the whole second, which makes it a slightly earlier inclusive lower bound.
        if (dot > 0) s = s.Substring(0, dot);
        string[] fmts = new string[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss" };
        for (int i = 0; i < fmts.Length; i++) {
            DateTime d;
            if (DateTime.TryParseExact(s, fmts[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.AddSeconds(-1).ToString(fmts[i], CultureInfo.InvariantCulture) + tz;
        }
        return t;
    }
    private static string WsMaxStr(string a, string b) {
        a = a ?? ""; b = b ?? "";
        // The comparison is ordinal and null counts as "". This orders stamps correctly only when
        // they share one fixed-width format.
        return string.CompareOrdinal(a, b) < 0 ? b : a;
    }
    private static long WsLong(string s) {
        long v;
        // Returns 0 for null, blank or non-integer text.
        return long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
    }
    // End-of-batch cursor discipline. A FULL page means the inclusive lower bound continues
    // next round: only the per-paging pend* mark advances. A PARTIAL page ends the scan: only
    // THEN does the stable cursor catch up to the newest row seen.
    private static void WsAdvance(Dictionary<string, object> st, bool full, string maxSeen, string nextPage) {
        string pm = WsMaxStr(WsStr(st, "pendCursor"), maxSeen);
        // Full page example: with pendCursor "" and maxSeen X, pendCursor becomes X and page
        // becomes nextPage, while cursor stays put.
        if (full) { st["pendCursor"] = (object)pm; st["page"] = (object)nextPage; return; }
        // Partial page: cursor moves up to the larger of itself and the pending mark, then the
        // pending mark and the page token are cleared.
        st["cursor"] = (object)WsMaxStr(WsStr(st, "cursor"), pm);
        st["pendCursor"] = (object)""; st["page"] = (object)"";
    }

    // ---- HTTP ----
    private WsResp WooReq(WsConn c, string method, string path, string body) {
        Dictionary<string, string> h = new Dictionary<string, string>();
        // Woo REST calls authenticate with HTTP Basic, using the consumer key and secret. Paths
        // are relative to /wp-json/wc/v3/.
        h["Authorization"] = WsBasic(c.Key, c.Secret);
        return WsHttp(method, c.Base + "/wp-json/wc/v3/" + path, h, body, null);
    }
    /// <summary>
    /// Two lookups run in turn. The highest order id becomes the baseline, and the newest GMT
    /// modified stamp becomes the cursor. An empty store keeps "0" and "". Any HTTP failure or
    /// non-array reply returns false with err set.
    /// </summary>
    private bool WooBaseline(WsConn c, out string baseline, out string cursor, out string err) {
        baseline = "0"; cursor = ""; err = "";
        // Asking for one order sorted by id descending gives the newest id. _fields limits the
        // reply to that id.
        WsResp r = WooReq(c, "GET", "orders?per_page=1&orderby=id&order=desc&status=any&_fields=id", null);
        if (!r.Ok) { err = WsRespErr(r); return false; }
        List<object> arr = WsParse(r.Body) as List<object>;
        if (arr == null) { err = "format"; return false; }
        if (arr.Count > 0) baseline = WsS(WsGet(arr[0] as Dictionary<string, object>, "id"));
        // dates_are_gmt makes the modified stamp GMT, so later cursor comparisons do not depend on
        // the store's time zone.
        r = WooReq(c, "GET", "orders?per_page=1&orderby=modified&order=desc&status=any&dates_are_gmt=true&_fields=id,date_modified_gmt", null);
        if (!r.Ok) { err = WsRespErr(r); return false; }
        arr = WsParse(r.Body) as List<object>;
        if (arr == null) { err = "format"; return false; }
        if (arr.Count > 0) cursor = WsS(WsGet(arr[0] as Dictionary<string, object>, "date_modified_gmt"));
        return true;
    }
    private static List<string> WooCodes(Dictionary<string, object> p) {
        List<string> cs = new List<string>();
        // The product's global_unique_id is always taken, together with the value of each
        // meta_data entry whose key appears in WooBarcodeMeta.
        cs.Add(WsStr(p, "global_unique_id"));
        List<object> md = WsArr(WsGet(p, "meta_data"));
        for (int i = 0; i < md.Count; i++) {
            Dictionary<string, object> m = md[i] as Dictionary<string, object>;
            string k = WsStr(m, "key");
            if (Array.IndexOf(WooBarcodeMeta, k) >= 0) cs.Add(WsStr(m, "value"));
        }
        return WsCodes(cs.ToArray());
    }
}
}
