/*
 * Resolves the effective value of per-industry shop options and keeps a JSON state file of "fixed"
 * values that pin options against changing defaults. A lookup first reads the "indFixed" and
 * "indSub" members of the shop settings file, through a cache that is re-checked at most every two
 * seconds. It then falls back to IndDefaults for the current industry and sub, and finally to
 * IndDefaults.Old. IndCheck loads or creates the state, freezes values on a first run or an
 * industry switch, and pushes the fixed map and sub back into the settings file through
 * IndSsWrite, which invalidates the cache. The /api/ind-defaults endpoint returns this state on
 * GET and applies the operations skip, apply, indApply and indAck on POST.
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
        /// Window in milliseconds during which IndSsRefresh returns at once without touching the
        /// file system.
        /// </summary>
        private const int IndSsTtlMs = 2000;

        /// <summary>
        /// The file stamp XORs the last-write ticks with the length shifted left 20 bits, and is 0
        /// when the file is absent. A changed stamp triggers a full re-read. Any exception keeps
        /// the previous cached values.
        /// </summary>
        private void IndSsRefresh()
        {
            int now = Environment.TickCount;
            // A stamp of long.MinValue means never loaded, or invalidated by IndSsWrite, so a
            // check is forced. A negative difference after TickCount wraps also forces a check.
            // Example: checked at 10000 and now 11500 gives 1500 < 2000, so the cache is used.
            if (_indSsStamp != long.MinValue && now - _indSsCheckedAt >= 0 && now - _indSsCheckedAt < IndSsTtlMs) return;
            try
            {
                FileInfo fi = new FileInfo(ShopSettingsFile());
                // FileInfo and StoreFile disagree about existence here, so nothing is updated and
                // the next call retries.
                if (!fi.Exists && StoreFile.Exists(fi.FullName)) return;
                long stamp = fi.Exists ? (fi.LastWriteTimeUtc.Ticks ^ (fi.Length << 20)) : 0L;
                lock (_indLock)
                {
                    // The check time is recorded even when the stamp is unchanged, so an unchanged
                    // file is not examined again for another two seconds.
                    _indSsCheckedAt = now;
                    if (stamp == _indSsStamp) return;
                }
                // The new map is filled outside the lock and then swapped in whole, so readers
                // that copied the reference never see a half-built map.
                var fixedMap = new Dictionary<string, object>(StringComparer.Ordinal);
                string sub = "";
                if (fi.Exists)
                {
                    string json = IndStripBom(File.ReadAllText(fi.FullName, Encoding.UTF8));
                    string rawFixed = IndSsGetRaw(json, "indFixed");
                    Dictionary<string, object> parsed = rawFixed != null ? WsParse(rawFixed) as Dictionary<string, object> : null;
                    if (parsed != null)
                        foreach (var kv in parsed) fixedMap[kv.Key] = kv.Value;
                    string rawSub = IndSsGetRaw(json, "indSub");
                    // A non-string "indSub" value is stored as "".
                    if (rawSub != null) sub = WsParse(rawSub) as string ?? "";
                }
                lock (_indLock) { _indFixed = fixedMap; _indSub = sub; _indSsStamp = stamp; }
            }
            catch { }
        }

        /// <summary>
        /// A non-null fixed entry wins and is returned as IndStr text. Otherwise the industry
        /// defaults for the current sub are used, where a license sub of "bar" overrides the stored
        /// sub. After that comes the Old table, and the result is null when no source has the key.
        /// </summary>
        internal string IndEff(string key)
        {
            IndSsRefresh();
            Dictionary<string, object> fixedMap; string sub;
            lock (_indLock) { fixedMap = _indFixed; sub = _indSub; }
            object fo;
            if (fixedMap.TryGetValue(key, out fo) && fo != null) return IndStr(fo);
            if (HostLicense.IndustrySub(_dataDir) == "bar") sub = "bar";
            string hit = IndDefaults.Get(key, IndIndustryNow(), sub);
            if (hit == null) IndDefaults.Old.TryGetValue(key, out hit);
            return hit;
        }

        /// <summary>
        /// Only "1"/"true" and "0"/"false" are recognised. Null, any other text, or an exception
        /// yields dflt.
        /// </summary>
        internal bool IndEffBool(string key, bool dflt)
        {
            try
            {
                string v = IndEff(key);
                if (v == "1" || v == "true") return true;
                if (v == "0" || v == "false") return false;
            }
            catch { }
            return dflt;
        }

        /// <summary>
        /// The text is parsed as an invariant-culture float and rounded with Math.Round's default
        /// to-even rule, so "2.5" gives 2 and "3.5" gives 4. Null or unparsable text yields dflt.
        /// </summary>
        internal int IndEffInt(string key, int dflt)
        {
            try
            {
                string v = IndEff(key);
                double d;
                if (double.TryParse(v ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return (int)Math.Round(d);
            }
            catch { }
            return dflt;
        }

        /// <summary>
        /// Static entry point through s_indHost, which returns dflt while no host is registered.
        /// </summary>
        internal static bool IndEffBoolS(string key, bool dflt)
        {
            HttpHost h = s_indHost;
            if (h == null) return dflt;
            return h.IndEffBool(key, dflt);
        }

        private static string IndStripBom(string t)
        {
            if (!string.IsNullOrEmpty(t) && t[0] == '\uFEFF') return t.Substring(1);
            return t ?? "";
        }

        /// <summary>
        /// DnSettingsOpen and DnFind locate the member, and its raw JSON value text is cut out
        /// using ValStart/ValEnd. Those offsets are relative to the BOM-stripped text, so the
        /// substring is taken from that stripped copy. Returns null for empty input, an unlocatable
        /// settings object, or a missing key.
        /// </summary>
        internal static string IndSsGetRaw(string t, string key)
        {
            if (string.IsNullOrEmpty(t)) return null;
            List<DnMember> root;
            int braceA = DnSettingsOpen(IndStripBom(t), out root);
            if (braceA < 0 || root == null) return null;
            DnMember m = DnFind(root, key);
            if (m == null) return null;
            string clean = IndStripBom(t);
            return clean.Substring(m.ValStart, m.ValEnd - m.ValStart);
        }

        /// <summary>
        /// valJson must already be JSON text. An existing member has its value text spliced in
        /// place; otherwise DnInsertMember adds it. Blank input is first replaced by a skeleton
        /// with an empty settings object. Returns null when the settings object cannot be found.
        /// </summary>
        private static string IndSsSetRaw(string t, string key, string valJson)
        {
            t = IndStripBom(t);
            if (t.Trim().Length == 0) t = "{\"ok\":true,\"settings\":{}}";
            List<DnMember> root;
            int braceA = DnSettingsOpen(t, out root);
            if (braceA < 0 || root == null) return null;
            DnMember member = DnFind(root, key);
            if (member != null)
                return t.Substring(0, member.ValStart) + valJson + t.Substring(member.ValEnd);
            return DnInsertMember(t, braceA, root, key, valJson);
        }

        /// <summary>
        /// All pairs are applied to one in-memory copy under _devNameLock and written atomically
        /// once. Any read, locate or write failure returns false with no partial file written. A
        /// null or empty set is a successful no-op.
        /// </summary>
        private bool IndSsWrite(Dictionary<string, string> set)
        {
            if (set == null || set.Count == 0) return true;
            lock (_devNameLock)
            {
                string path = ShopSettingsFile();
                string text = "";
                try
                {
                    if (StoreFile.Exists(path))
                    {
                        text = StoreFile.ReadText(path);
                        // A null read is treated as failure, not as an empty file, so existing
                        // settings are never overwritten from scratch.
                        if (text == null) return false;
                    }
                }
                catch { return false; }
                foreach (var kv in set)
                {
                    string next = IndSsSetRaw(text, kv.Key, kv.Value);
                    if (next == null) return false;
                    text = next;
                }
                try { WriteAtomic(path, Encoding.UTF8.GetBytes(text)); }
                catch { return false; }
            }
            // Invalidating the stamp makes the next IndSsRefresh re-read the file even inside the
            // TTL window.
            lock (_indLock) { _indSsStamp = long.MinValue; _indSsCheckedAt = 0; }
            return true;
        }

        private static string IndJsonOf(object v)
        {
            var sb = new StringBuilder();
            WsWrite(sb, v);
            return sb.ToString();
        }

        /// <summary>
        /// A key counts as boolean when its allowed Vals contain "0" or "1" and no other non-null
        /// entry. Example: Vals ["0","1"] with "1" gives true; Vals ["5","9"] with "9" gives 9d; a
        /// non-numeric string stays a string. A bool input is returned unchanged for any key.
        /// </summary>
        private static object IndTyped(string key, object v)
        {
            if (v == null) return null;
            string[] vals;
            bool boolKey = IndDefaults.Vals.TryGetValue(key, out vals) && vals != null
                && Array.Exists(vals, x => x == "0" || x == "1")
                && !Array.Exists(vals, x => x != null && x != "0" && x != "1");
            if (v is bool) return v;
            string s = IndStr(v);
            if (boolKey) return s == "1" || s == "true";
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return s;
        }

        /// <summary>
        /// Null means missing, unreadable or not a JSON object; IndCheck treats null as a first
        /// run.
        /// </summary>
        private Dictionary<string, object> IndLoadState()
        {
            try
            {
                string p = IndFile();
                if (!File.Exists(p)) return null;
                return WsParse(File.ReadAllText(p, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        private void IndSaveState(Dictionary<string, object> st)
        {
            try { WriteAtomic(IndFile(), Encoding.UTF8.GetBytes(IndJsonOf(st))); }
            catch { }
        }

        /// <summary>
        /// Appends an entry to st["log"] and drops the oldest until at most 200 remain. It only
        /// changes st, so the caller must save. The BootLog mirror ignores its own failures.
        /// </summary>
        private void IndLog(Dictionary<string, object> st, string what, Dictionary<string, object> vals, string who)
        {
            List<object> log = WsGet(st, "log") as List<object>;
            if (log == null) { log = new List<object>(); st["log"] = log; }
            var e = new Dictionary<string, object>(StringComparer.Ordinal);
            e["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            e["what"] = what;
            if (!string.IsNullOrEmpty(who)) e["by"] = who;
            if (vals != null) e["vals"] = vals;
            log.Add(e);
            while (log.Count > 200) log.RemoveAt(0);
            try { BootLog.Mark("[ind] " + what + " " + (vals != null ? IndJsonOf(vals) : "")); }
            catch { }
        }

        /// <summary>
        /// Treated as an existing install when the settings file exceeds 60 bytes, sales.json 20,
        /// or shop.json 400. An exception also counts as existing.
        /// </summary>
        private bool IndLooksOld()
        {
            try
            {
                FileInfo a = new FileInfo(ShopSettingsFile());
                if (a.Exists && a.Length > 60) return true;
                FileInfo b = new FileInfo(Path.Combine(StoreDir(), "sales.json"));
                if (b.Exists && b.Length > 20) return true;
                FileInfo c = new FileInfo(Path.Combine(_dataDir, "shop.json"));
                if (c.Exists && c.Length > 400) return true;
            }
            catch { return true; }
            return false;
        }

        /// <summary>
        /// Creates st["fixed"] if absent. Without overwrite, keys already fixed are kept. The
        /// returned map holds only the entries actually written and is used as the log payload.
        /// </summary>
        private Dictionary<string, object> IndFixAdd(Dictionary<string, object> st, Dictionary<string, object> add, bool overwrite)
        {
            Dictionary<string, object> fixedMap = WsGet(st, "fixed") as Dictionary<string, object>;
            if (fixedMap == null) { fixedMap = new Dictionary<string, object>(StringComparer.Ordinal); st["fixed"] = fixedMap; }
            var added = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var kv in add)
            {
                if (overwrite || !fixedMap.ContainsKey(kv.Key))
                {
                    fixedMap[kv.Key] = kv.Value;
                    added[kv.Key] = kv.Value;
                }
            }
            return added;
        }

        /// <summary>
        /// The merge starts from the cached indFixed, so keys present only in the settings file
        /// survive. A key counts as changed when it is missing or its IndStr text differs. The
        /// write happens only when fixed or sub differs, and its result is ignored.
        /// </summary>
        private void IndSyncSettings(Dictionary<string, object> st)
        {
            Dictionary<string, object> fixedMap = WsGet(st, "fixed") as Dictionary<string, object>;
            string sub = WsStr(st, "sub") ?? "";
            IndSsRefresh();
            Dictionary<string, object> curFixed; string curSub;
            lock (_indLock) { curFixed = _indFixed; curSub = _indSub; }
            var merged = new Dictionary<string, object>(curFixed, StringComparer.Ordinal);
            bool fixedChanged = false;
            if (fixedMap != null)
                foreach (var kv in fixedMap)
                {
                    object cur;
                    if (!merged.TryGetValue(kv.Key, out cur) || IndStr(cur) != IndStr(kv.Value))
                    {
                        merged[kv.Key] = kv.Value;
                        fixedChanged = true;
                    }
                }
            var set = new Dictionary<string, string>(StringComparer.Ordinal);
            if (fixedChanged) set["indFixed"] = IndJsonOf(merged);
            if (sub != curSub) set["indSub"] = JsonQuote(sub);
            if (set.Count > 0) IndSsWrite(set);
        }

        /// <summary>
        /// Returns null on a slave hub. The state file is saved only when it changed, but the
        /// settings file is always reconciled, so a lost settings member is restored from state.
        /// </summary>
        private Dictionary<string, object> IndCheck()
        {
            if (HubKind() == "slave") return null;
            bool known = false;
            try { known = HostLicense.Get(_dataDir).Known; } catch { }
            string industry = IndIndustryNow();
            Dictionary<string, object> st = IndLoadState();
            bool changed = false;
            if (st == null)
            {
                st = new Dictionary<string, object>(StringComparer.Ordinal);
                st["v"] = 1d;
                bool old = IndLooksOld();
                st["mode"] = old ? "old" : "new";
                st["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                // The industry is recorded only when the license is known. Otherwise it stays
                // empty and is filled later without any freezing.
                st["ind"] = known ? industry : "";
                // For an existing install, each freeze key whose Old default differs from the
                // current industry default is fixed at the Old value. Example: Old "5" and
                // industry "9" store 5d. Keys with no industry default fall back to the Old value
                // and are not frozen.
                if (old)
                {
                    st["wizardDone"] = true;
                    var frozen = new Dictionary<string, object>(StringComparer.Ordinal);
                    for (int i = 0; i < IndFreezeKeys.Length; i++)
                    {
                        string k = IndFreezeKeys[i];
                        string o;
                        if (!IndDefaults.Old.TryGetValue(k, out o) || o == null) continue;
                        string nowv = IndDefaults.Get(k, industry, "") ?? o;
                        if (nowv != o) frozen[k] = IndTyped(k, o);
                    }
                    var put = IndFixAdd(st, frozen, false);
                    IndLog(st, "upgrade-freeze ind=" + industry, put, "host");
                }
                changed = true;
            }
            else if (known)
            {
                string oldInd = WsStr(st, "ind") ?? "";
                if (oldInd.Length == 0)
                {
                    st["ind"] = industry;
                    changed = true;
                }
                else if (oldInd != industry)
                {
                    // Every freeze key gets its value under the previous industry and sub, or else
                    // Old, added without overwriting existing fixed entries, so effective values
                    // survive the switch. indChange stays until indAck or indApply removes it.
                    string oldSub = WsStr(st, "sub") ?? "";
                    var frozen = new Dictionary<string, object>(StringComparer.Ordinal);
                    for (int i = 0; i < IndFreezeKeys.Length; i++)
                    {
                        string k = IndFreezeKeys[i];
                        string o = IndDefaults.Get(k, oldInd, oldSub);
                        if (o == null) IndDefaults.Old.TryGetValue(k, out o);
                        if (o != null) frozen[k] = IndTyped(k, o);
                    }
                    var put = IndFixAdd(st, frozen, false);
                    var ch = new Dictionary<string, object>(StringComparer.Ordinal);
                    ch["from"] = oldInd;
                    ch["to"] = industry;
                    ch["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                    st["indChange"] = ch;
                    st["ind"] = industry;
                    // The "fruit" sub is cleared only when leaving "supermarket".
                    if (oldInd == "supermarket" && oldSub == "fruit") st["sub"] = "";
                    IndLog(st, "industry-change " + oldInd + "->" + industry + " freeze", put, "host");
                    changed = true;
                }
            }
            if (changed) IndSaveState(st);
            IndSyncSettings(st);
            return st;
        }

        /// <summary>
        /// Tells whether a key is set in its own store rather than coming from defaults; each key
        /// checks a different file or in-memory record. Unknown keys and exceptions give false.
        /// </summary>
        private bool IndExplicit(string key)
        {
            try
            {
                if (IndDefaults.InSettings.Contains(key))
                {
                    string p = ShopSettingsFile();
                    string text = StoreFile.ReadText(p);
                    if (text == null) return false;
                    return IndSsGetRaw(text, key) != null;
                }
                if (key == "mcsPick")
                {
                    string p = McsOptFile();
                    if (!File.Exists(p)) return false;
                    var d = WsParse(File.ReadAllText(p, Encoding.UTF8)) as Dictionary<string, object>;
                    return d != null && WsGet(d, "pick") is bool;
                }
                if (key == "priceTail")
                {
                    string p = PaAlertsFile();
                    if (!File.Exists(p)) return false;
                    return !string.IsNullOrEmpty(PaGet(File.ReadAllText(p, Encoding.UTF8), "tail"));
                }
                if (key == "restockOn")
                {
                    string p = AirFile("ai-restock-settings.json");
                    if (!File.Exists(p)) return false;
                    string raw = ShopTicketSync.JsonBare(File.ReadAllText(p, Encoding.UTF8), "on").Trim();
                    return raw.Length > 0;
                }
                if (key == "palOn")
                {
                    string p = PaAlertsFile();
                    if (!File.Exists(p)) return false;
                    return !string.IsNullOrEmpty(PaGet(File.ReadAllText(p, Encoding.UTF8), "on"));
                }
                if (key == "credit")
                {
                    // Credit counts as explicit when its switch value is non-negative or any
                    // credit sales or payments exist.
                    lock (_crLock) { CrEnsureLoaded(); return _crSw >= 0 || _crSales.Count > 0 || _crPays.Count > 0; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the value as the owning feature currently reports it, as text. It falls back to
        /// IndEff for keys with no dedicated source, an absent settings member, or an exception.
        /// </summary>
        private string IndEffNow(string key)
        {
            try
            {
                if (key == "mcsPick") return McsPickOn() ? "1" : "0";
                if (key == "useWarehouse") return WhSwitchOn() ? "1" : "0";
                if (key == "autoClsEnabled") return AcSwitchOn() ? "1" : "0";
                if (key == "restockOn") return AirLoadSet().On ? "1" : "0";
                if (key == "credit") { lock (_crLock) { CrEnsureLoaded(); return CrOnLocked() ? "1" : "0"; } }
                if (key == "palOn") { lock (_paLock) { PaEnsureLoadedLocked(); return PaOnCached() ? "1" : "0"; } }
                if (key == "priceTail") { lock (_paLock) { PaEnsureLoadedLocked(); return _paTail.ToString(CultureInfo.InvariantCulture); } }
                if (IndDefaults.InSettings.Contains(key))
                {
                    string p = ShopSettingsFile();
                    string text = StoreFile.ReadText(p);
                    string raw = text != null ? IndSsGetRaw(text, key) : null;
                    if (raw != null) return IndStr(WsParse(raw));
                }
            }
            catch { }
            return IndEff(key);
        }

        /// <summary>
        /// Paths other than the two handled here return null so other handlers can try them. The
        /// toggle path is dispatched before the loopback and relay check; only /api/ind-defaults is
        /// limited to direct loopback callers.
        /// </summary>
        private HttpRes TryHandleInd(HttpReq req, string path, string method)
        {
            if (path != "/api/ind-defaults" && path != "/api/settings-toggle") return null;
            IndBootOnce();
            if (path == "/api/settings-toggle") return IndToggle(req, method);
            if (req == null || !IsLoopbackIp(req.RemoteIp) || req.Relay) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            if (HubKind() == "slave") return Json(200, "{\"ok\":true,\"slave\":true}");
            if (method == "POST") return IndPost(req);
            return Json(200, IndStateJson(IndCheck() ?? new Dictionary<string, object>(StringComparer.Ordinal)));
        }

        /// <summary>
        /// Besides the stored fields, "eff" holds the typed current value of each freeze key, and
        /// "explicit" lists the keys set in their own stores. A missing mode reports "old".
        /// </summary>
        private string IndStateJson(Dictionary<string, object> st)
        {
            bool known = false;
            try { known = HostLicense.Get(_dataDir).Known; } catch { }
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            o["ok"] = true;
            o["mode"] = WsStr(st, "mode") ?? "old";
            o["ind"] = IndIndustryNow();
            o["known"] = known;
            o["sub"] = WsStr(st, "sub") ?? "";
            if (HostLicense.IndustrySub(_dataDir) == "bar") o["sub"] = "bar";
            o["wizardDone"] = WsBool(st, "wizardDone");
            o["indChange"] = WsGet(st, "indChange");
            o["fixed"] = WsGet(st, "fixed") ?? new Dictionary<string, object>(StringComparer.Ordinal);
            var eff = new Dictionary<string, object>(StringComparer.Ordinal);
            var ex = new List<object>();
            foreach (string k in IndFreezeKeys)
            {
                eff[k] = IndTyped(k, IndEffNow(k));
                if (IndExplicit(k)) ex.Add(k);
            }
            o["eff"] = eff;
            o["explicit"] = ex;
            return IndJsonOf(o);
        }

        /// <summary>
        /// The actor is the authenticated user name, else the body's "user". IndCheck runs first so
        /// the operation applies to reconciled state.
        /// </summary>
        private HttpRes IndPost(HttpReq req)
        {
            string body = BodyText(req.Body);
            Dictionary<string, object> b = WsParse(body) as Dictionary<string, object>;
            if (b == null) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
            if (!CrOwnerAllowed(req, b)) return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
            string op = WsStr(b, "op") ?? "";
            string who = string.IsNullOrEmpty(req.UserName) ? (WsStr(b, "user") ?? "") : req.UserName;
            Dictionary<string, object> st = IndCheck() ?? new Dictionary<string, object>(StringComparer.Ordinal);
            Dictionary<string, object> values = WsGet(b, "values") as Dictionary<string, object>;
            if (op == "skip")
            {
                st["wizardDone"] = true;
                IndLog(st, "wizard-skip", null, who);
            }
            else if (op == "apply" || op == "indApply")
            {
                var set = new Dictionary<string, object>(StringComparer.Ordinal);
                var ss = new Dictionary<string, string>(StringComparer.Ordinal);
                if (values != null)
                    foreach (var kv in values)
                    {
                        // Keys unknown to IndDefaults.Vals and values that type to null are
                        // ignored.
                        if (!IndDefaults.Vals.ContainsKey(kv.Key)) continue;
                        object tv = IndTyped(kv.Key, kv.Value);
                        if (tv == null) continue;
                        // ivaRate is accepted only in [0, 100); NaN also fails the negated test.
                        // It goes straight to the settings file and never into the fixed map.
                        if (kv.Key == "ivaRate")
                        {
                            double d = Convert.ToDouble(tv, CultureInfo.InvariantCulture);
                            if (!(d >= 0 && d < 100)) continue;
                            ss["ivaRate"] = IndJsonOf(d);
                            continue;
                        }
                        // For indApply, a settings-backed key already set explicitly is also
                        // written into the settings file. Every accepted key still goes into the
                        // fixed map.
                        if (op == "indApply" && IndDefaults.InSettings.Contains(kv.Key) && IndExplicit(kv.Key)) ss[kv.Key] = IndJsonOf(tv);
                        set[kv.Key] = tv;
                    }
                // apply always sets sub, while indApply sets it only when the body carries a
                // string "sub". Any value other than "fruit" becomes "".
                if (op == "apply" || WsGet(b, "sub") is string)
                {
                    string sub = WsStr(b, "sub") ?? "";
                    if (sub != "fruit") sub = "";
                    st["sub"] = sub;
                }
                if (op == "apply") st["wizardDone"] = true;
                else st.Remove("indChange");
                var put = IndFixAdd(st, set, true);
                // On a settings write failure the request returns 503 before the state file is
                // saved.
                if (ss.Count > 0 && !IndSsWrite(ss)) return Json(503, "{\"ok\":false,\"error\":\"store_write\"}");
                // The settings-file values are parsed back into put so the log entry shows them
                // too.
                foreach (var kv in ss) put[kv.Key] = WsParse(kv.Value);
                IndLog(st, op == "apply" ? "wizard-apply" : "industry-apply", put, who);
                // The in-memory tail is updated only while the alerts file has no explicit tail.
                if (put.ContainsKey("priceTail"))
                    lock (_paLock) { PaEnsureLoadedLocked(); if (!IndExplicit("priceTail")) _paTail = IndEffTail(put["priceTail"]); }
                if (put.ContainsKey("mcsPick"))
                    lock (_mcsOptLock) { if (_mcsPickDef) _mcsPick = -1; }
            }
            else if (op == "indAck")
            {
                st.Remove("indChange");
                IndLog(st, "industry-ack", null, who);
            }
            else return Json(400, "{\"ok\":false,\"error\":\"op\"}");
            // Every accepted operation saves the state, reconciles the settings file, and answers
            // with the fresh state JSON.
            IndSaveState(st);
            IndSyncSettings(st);
            return Json(200, IndStateJson(st));
        }

        /// <summary>
        /// Any value whose IndStr text is not exactly "9" maps to 5.
        /// </summary>
        private static int IndEffTail(object v) { return IndStr(v) == "9" ? 9 : 5; }
    }
}
