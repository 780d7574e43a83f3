/*
 * Builds the host's food-service extras on shared in-memory state. These are quick channel tabs
 * whose items are grouped into one print job per destination, and special bar and takeaway sale
 * points with a per-day takeaway counter. It also holds the bar pouring config and report served
 * under /api/bar/, and the loading, saving and helpers for QR self-ordering. Food8Apply adds tabs
 * to _foodTabs and Food8Sweep prunes them; BarPours copies _foodTabs under _foodLock and adds tabs
 * from the monthly closed-*.jsonl files. Bar config and its accepted-uid list load lazily into
 * _barCfg and _barUids under _barLock, and the QR config and inbox follow the same lazy pattern
 * under _fqLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== Food industry — 8a sales channels =====

        Dictionary<string, object> Food8Apply(Dictionary<string, object> r)
        {
            // The request uid becomes the tab id and the prefix of every line and job id, so
            // replaying the same request yields the same ids.
            string uid = CS(r, "uid"), at = CS(r, "at"), by = CS(r, "by");
            var tab = new Dictionary<string, object>();
            tab["tid"] = uid;
            tab["quick"] = true;
            tab["table"] = tab["zone"] = "";
            // Only a real JSON boolean true counts; a string "true" or a number leaves take false.
            bool take = MiniJson.Get(r, "take") is bool && (bool)MiniJson.Get(r, "take");
            tab["take"] = take;
            tab["label"] = ClawClip(CS(r, "label"), 60);
            // no copies the label after it has been clipped to 60 characters.
            tab["no"] = CS(tab, "label");
            tab["saleNo"] = ClawClip(CS(r, "saleNo"), 40);
            tab["note"] = take ? "PARA LLEVAR" : "";
            tab["seats"] = 0d;
            var w = new Dictionary<string, object>();
            w["id"] = ClawClip(CS(r, "byId"), 40);
            w["name"] = by;
            tab["waiter"] = w;
            tab["openedAt"] = at;
            tab["status"] = "quick";
            tab["lines"] = new List<object>();
            tab["rev"] = 1d;
            // byDest groups lines per destination and order keeps the destinations in first-seen
            // order, so jobs come out in that order. For example, items for kitchen, bar, kitchen
            // give two jobs: kitchen with 2 lines, then bar with 1.
            var byDest = new Dictionary<string, List<object>>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var o in CL(r, "items"))
            {
                var it = o as Dictionary<string, object>;
                // Entries that are not objects, or whose qty is zero or less, are dropped before
                // any destination is recorded.
                if (it == null || CN(it, "qty") <= 0) continue;
                // Items whose destination normalizes to none are never printed and never enter the
                // tab.
                string dest = FoodDest(CS(it, "dest"));
                if (dest == "none") continue;
                var ln = new Dictionary<string, object>();
                ln["lid"] = uid + ":" + (order.Count + 1).ToString(CultureInfo.InvariantCulture);
                ln["qty"] = CN(it, "qty");
                ln["name"] = ClawClip(CS(it, "name"), 120);
                ln["notes"] = ClawClip(CS(it, "notes"), 300);
                if (!byDest.ContainsKey(dest)) { byDest[dest] = new List<object>(); order.Add(dest); }
                byDest[dest].Add(ln);
            }
            var jobs = new List<object>();
            foreach (string dest in order)
            {
                var job = new Dictionary<string, object>();
                // There is one job per destination with jid uid:dest; each starts at round 1 with
                // an empty printedAt, no error and zero tries.
                job["jid"] = uid + ":" + dest;
                job["kind"] = "comanda";
                job["dest"] = dest;
                job["round"] = 1d;
                job["items"] = byDest[dest];
                job["at"] = at;
                job["by"] = by;
                job["printedAt"] = "";
                job["err"] = "";
                job["tries"] = 0d;
                jobs.Add(job);
            }
            tab["jobs"] = jobs;
            // The sweep runs before the new tab is added, so the tab just built cannot be pruned
            // in this call.
            Food8Sweep();
            if (jobs.Count > 0) _foodTabs.Add(tab); // no printable line → nothing stored
            // The tab is returned even when it was not stored because no item had a printable
            // destination.
            return tab;
        }

        // Channel tabs drop out once nothing is left to hand over (or too
        // stale to ever be claimed).
        void Food8Sweep()
        {
            // Quick tabs older than this many hours by openedAt are dropped even if jobs are still
            // unprinted.
            const double HorasTope = 6.0;
            DateTime now = DateTime.Now;
            // The loop walks backward so RemoveAt does not shift entries still to be visited.
            for (int i = _foodTabs.Count - 1; i >= 0; i--)
            {
                var t = _foodTabs[i];
                // Only quick tabs are swept; ordinary table tabs are left alone.
                if (!(MiniJson.Get(t, "quick") is bool && (bool)MiniJson.Get(t, "quick"))) continue;
                bool all = true;
                foreach (var o in CL(t, "jobs"))
                {
                    var j = o as Dictionary<string, object>;
                    // A tab counts as done only when every job object has a non-empty printedAt;
                    // non-object entries are ignored, and a tab with no jobs counts as done.
                    if (j != null && CS(j, "printedAt").Length == 0) { all = false; break; }
                }
                DateTime d;
                // An openedAt that fails to parse never makes a tab stale. A tab opened at 10:00
                // is 6.5 hours old at 16:30 and is removed.
                bool stale = DateTime.TryParse(CS(t, "openedAt"), CultureInfo.InvariantCulture,
                                               DateTimeStyles.None, out d) && (now - d).TotalHours > HorasTope;
                if (all || stale) _foodTabs.RemoveAt(i);
            }
        }

        // ===== Food industry — 8b sale points =====
        static bool Food9IsSpecial(string id) { return id == "sp-bar" || id == "sp-take"; }
        /// <summary>
        /// Returns a synthetic table record for the two special ids and null for any other id.
        /// </summary>
        static Dictionary<string, object> Food9SpecialTable(string id)
        {
            if (!Food9IsSpecial(id)) return null;
            var t = new Dictionary<string, object>();
            t["id"] = id; t["zone"] = "";
            t["no"] = id == "sp-bar" ? "Barra" : "Llevar";
            t["special"] = id == "sp-bar" ? "bar" : "take";
            t["seats"] = 0d;
            return t;
        }
        string Food9OpenCheck(string table)
        {
            Dictionary<string, object> t = FoodTable(table);
            if (t == null) return "no_table";
            // Special sale points may hold any number of open tabs at once, so they skip the busy
            // checks.
            if (Food9IsSpecial(table) || CS(t, "special") != "") return null; // specials co-exist
            if (FoodTabByTable(table) != null) return "busy";
            // Tables sharing a merge value within the same zone act as one, so an open tab on any
            // of them makes this table busy; an empty merge means the table stands alone.
            string merge = CS(t, "merge");
            if (merge == "") return null;
            foreach (var o in CL(_foodLayout, "tables"))
            {
                var u = o as Dictionary<string, object>;
                if (u != null && CS(u, "merge") == merge && CS(u, "zone") == CS(t, "zone")
                    && FoodTabByTable(CS(u, "id")) != null) return "busy";
            }
            return null;
        }
        string Food9TakeNo()
        {
            // The counter file stores the day and the last number handed out. A missing,
            // unreadable or previous-day file starts from 0, so the first takeaway of the day gets
            // #1.
            string hoy = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string f = Path.Combine(FoodDir(), "take-no.json");
            int n = 0;
            try
            {
                if (File.Exists(f))
                {
                    var d = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                    if (d != null && CS(d, "d") == hoy) n = (int)CN(d, "n");
                }
            }
            catch { }
            // Never go below a number a takeaway tab already took today.
            foreach (var o in _foodTabs)
            {
                var t = o as Dictionary<string, object>;
                if (t == null || CS(t, "table") != "sp-take") continue;
                string s = CS(t, "sub").TrimStart('#');
                int v;
                // Only sp-take tabs whose openedAt starts with today's date raise n. For example,
                // if the file says 4 but an open tab is #6, the next number is #7.
                if (int.TryParse(s, out v) && v > n && CS(t, "openedAt").StartsWith(hoy, StringComparison.Ordinal)) n = v;
            }
            int nuevo = n + 1;
            var m = new Dictionary<string, object>();
            m["d"] = hoy;
            m["n"] = (double)nuevo;
            // A failed write is swallowed and the number is still returned.
            try { WriteAtomicOk(f, Encoding.UTF8.GetBytes(ClawJ(m))); } catch { }
            return "#" + nuevo.ToString(CultureInfo.InvariantCulture);
        }
        void Food9OpenExtra(Dictionary<string, object> tab, Dictionary<string, object> r)
        {
            // sub is clipped to 40 characters and set only when non-empty; special is derived from
            // the tab's table the same way as in Food9SpecialTable.
            string sub = ClawClip(CS(r, "sub"), 40);
            if (sub != "") tab["sub"] = sub;
            if (Food9IsSpecial(CS(tab, "table")))
                tab["special"] = CS(tab, "table") == "sp-bar" ? "bar" : "take";
        }

        // ===== Food industry — 8d pouring cost (bar) =====
        // Stored as <store>\bar\*.json.
        string BarDir() { return Path.Combine(StoreDir(), "bar"); }

        HttpRes HandleBar(string path, string method, HttpReq req)
        {
            // Checks run in order: access code (401), food mode (404), then host role, where a
            // slave hub gets 409.
            if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            if (!FoodOn()) return Json(404, "{\"ok\":false,\"error\":\"not_food\"}");
            if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"not_host\"}");
            // path is expected to begin with /api/bar/. The op is what follows it with any query
            // string cut off, while query values are read from req.Path.
            string op = path.Substring("/api/bar/".Length);
            int q = op.IndexOf('?');
            if (q >= 0) op = op.Substring(0, q);
            string target = req != null ? req.Path : "";
            try
            {
                if (method == "GET" && op == "cfg")
                {
                    // The reply is built inside the lock because BarCfgReplyLocked reads _barCfg.
                    lock (_barLock) { BarLoadLocked(); return Json(200, BarCfgReplyLocked(false)); }
                }
                if (method == "GET" && op == "pours")
                {
                    int days;
                    if (!int.TryParse(QueryVal(target, "days") ?? "", NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out days)) days = 7;
                    // days defaults to 7 when missing or not an integer, then is clamped to 1..92.
                    // For example, 0 becomes 1 and 365 becomes 92.
                    days = Math.Max(1, Math.Min(92, days));
                    Dictionary<string, object> cfg;
                    // Only the reference is taken under the lock. A POST replaces _barCfg with a
                    // new dictionary instead of editing it, so the captured one stays consistent
                    // while the report is built outside the lock.
                    lock (_barLock) { BarLoadLocked(); cfg = _barCfg; }
                    return Json(200, BarPours(days, cfg));
                }
                if (method == "POST" && op == "cfg")
                {
                    byte[] raw = req != null ? req.Body : null;
                    if (raw == null || raw.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                    // Bodies over 512 KiB (1 << 19 bytes) are rejected before parsing.
                    if (raw.Length > (1 << 19)) return Json(413, "{\"ok\":false,\"error\":\"too_big\"}");
                    Dictionary<string, object> body;
                    try { body = MiniJson.Parse(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>; }
                    catch { body = null; }
                    if (body == null) return Json(400, "{\"ok\":false,\"error\":\"bad_body\"}");
                    string uid = CS(body, "uid");
                    if (!ClawUidOk(uid)) return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
                    lock (_barLock)
                    {
                        BarLoadLocked();
                        // A uid already seen is answered as success with dup set and changes
                        // nothing, so a retried save is applied once.
                        if (_barUids.Contains(uid)) return Json(200, BarCfgReplyLocked(true));
                        var set = MiniJson.Get(body, "set") as Dictionary<string, object>;
                        if (set == null) return Json(400, "{\"ok\":false,\"error\":\"set\"}");
                        // Edits go into a copy, so _barCfg stays as it was if the write fails.
                        var cand = new Dictionary<string, object>(_barCfg, StringComparer.Ordinal);
                        // Only keys listed in BarCfgKeys are taken from set. A null value deletes
                        // the key, and a key absent from set keeps its current value.
                        foreach (string k in BarCfgKeys)
                        {
                            if (!set.ContainsKey(k)) continue;
                            object v = set[k];
                            if (v == null) cand.Remove(k); else cand[k] = v;
                        }
                        // rev is one above the stored rev, so each accepted save bumps it by
                        // exactly one.
                        cand["rev"] = CN(_barCfg, "rev") + 1;
                        cand["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        cand["by"] = ClawClip(CS(body, "by"), 40);
                        _barUids.Add(uid);
                        while (_barUids.Count > 300) _barUids.RemoveAt(0);
                        cand["uids"] = new List<object>(_barUids.ToArray());
                        Directory.CreateDirectory(BarDir());
                        bool ok = WriteAtomicOk(Path.Combine(BarDir(), "cfg.json"), Encoding.UTF8.GetBytes(ClawJ(cand)));
                        // On a failed write the uid is withdrawn, so a retry with the same uid is
                        // applied instead of being reported as a duplicate.
                        if (!ok) { _barUids.Remove(uid); return Json(503, "{\"ok\":false,\"error\":\"store_write\"}"); }
                        _barCfg = cand;
                        return Json(200, BarCfgReplyLocked(false));
                    }
                }
                return Json(404, "{\"ok\":false,\"error\":\"op\"}");
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed so the client still receives the 500 reply.
                try { SyraLor.BootLog.Mark("bar " + op + " error " + ex.GetType().Name + " " + ex.Message); } catch { }
                return Json(500, "{\"ok\":false,\"error\":\"server\"}");
            }
        }

        // cfg.json + its accepted-uid memory, lazily, cached (under _barLock).
        void BarLoadLocked()
        {
            // The config loads once; after that the cached dictionary is reused until a POST
            // replaces it.
            if (_barCfg != null) return;
            Dictionary<string, object> c = null;
            try { c = ClawReadObj(Path.Combine(BarDir(), "cfg.json")); } catch { c = null; }
            // A missing or unreadable file yields an empty config, which the first save then
            // fills.
            _barCfg = c ?? new Dictionary<string, object>(StringComparer.Ordinal);
            _barUids = new List<string>();
            // The uid memory is rebuilt from the persisted uids list, skipping null, empty and
            // non-string entries.
            foreach (var o in CL(_barCfg, "uids")) { var s = o as string; if (!string.IsNullOrEmpty(s)) _barUids.Add(s); }
        }

        /// <summary>
        /// dup marks a replayed uid. The reply carries ok, the licence gate on, rev, the
        /// whitelisted cfg and the host's current local time.
        /// </summary>
        string BarCfgReplyLocked(bool dup)
        {
            var r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["ok"] = true;
            if (dup) r["dup"] = true;
            // The POS gates the whole feature on this.
            r["on"] = HostLicense.IndustrySub(_dataDir) == "bar";
            r["rev"] = CN(_barCfg, "rev");
            var cfg = new Dictionary<string, object>(StringComparer.Ordinal);
            // Only whitelisted keys are echoed, so the bookkeeping fields rev, at, by and uids
            // stay out of cfg.
            foreach (string k in BarCfgKeys) if (_barCfg.ContainsKey(k)) cfg[k] = _barCfg[k];
            r["cfg"] = cfg;
            r["now"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            return ClawJ(r);
        }

        // Pourings report: per product the units sold and the last sale; per
        // bottle the cl poured and the number of pours. Sources: the open tabs
        // and the closed monthly files that cover the window. Products with no
        // bottle or no shot count in `sold` only.
        string BarPours(int days, Dictionary<string, object> cfg)
        {
            DateTime now = DateTime.Now;
            // from is the first day of the window: days=1 means today only, and days=7 means today
            // plus the six days before.
            string from = now.Date.AddDays(1 - days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var tables = new List<Dictionary<string, object>>();
            lock (_foodLock)
            {
                // Open tabs are deep-copied through a JSON round trip so they can be read after
                // _foodLock is released.
                if (FoodLoadLocked())
                    foreach (var t in _foodTabs) tables.Add(MiniJson.Parse(ClawJ(t)) as Dictionary<string, object>);
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // seen holds tab ids already collected. An open tab wins, and the same tid found later
            // in a closed file is skipped.
            foreach (var t in tables) seen.Add(CS(t, "tid"));
            DateTime start = now.Date.AddDays(1 - days);
            // Every month from the window's first month through the current one is read. A window
            // starting in the last days of one month reads that month's file and the current
            // month's.
            for (DateTime m = new DateTime(start.Year, start.Month, 1); m <= now; m = m.AddMonths(1))
            {
                string path = Path.Combine(FoodDir(), "closed-" + m.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl");
                if (!File.Exists(path)) continue;
                string text;
                try
                {
                    // The broad sharing flags let the file be read while another writer holds it
                    // open; a file that cannot be read is skipped.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        text = sr.ReadToEnd();
                }
                catch { continue; }
                foreach (string ln in text.Split('\n'))
                {
                    // Each line holds one tab as JSON; lines shorter than 2 characters and lines
                    // that fail to parse are skipped.
                    if (ln.Length < 2) continue;
                    Dictionary<string, object> t;
                    try { t = MiniJson.Parse(ln.Trim()) as Dictionary<string, object>; } catch { t = null; }
                    if (t != null && seen.Add(CS(t, "tid"))) tables.Add(t);
                }
            }
            // Per-product pour settings come from cfg.pours keyed by product id; without them
            // every sale lands only in sold.
            var opt = (cfg != null ? MiniJson.Get(cfg, "pours") : null) as Dictionary<string, object> ?? new Dictionary<string, object>();
            var sold = new Dictionary<string, double>(StringComparer.Ordinal);
            var cl = new Dictionary<string, double>(StringComparer.Ordinal);
            var bu = new Dictionary<string, double>(StringComparer.Ordinal);
            var last2 = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var t in tables)
            {
                var lines = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                // Lines are indexed by lid so that payment items can be traced back to their
                // product and modifiers.
                foreach (var o in CL(t, "lines")) { var ln = o as Dictionary<string, object>; if (ln != null) lines[CS(ln, "lid")] = ln; }
                foreach (var o in CL(t, "pays"))
                {
                    var p = o as Dictionary<string, object>;
                    if (p == null) continue;
                    string at = CS(p, "at");
                    // Only payments at or after from count, using ordinal comparison on at, which
                    // works because at begins with yyyy-MM-dd. A tab opened before the window
                    // still counts for payments made inside it.
                    if (string.CompareOrdinal(at, from) < 0) continue;
                    foreach (var io in CL(p, "items"))
                    {
                        var it = io as Dictionary<string, object>;
                        Dictionary<string, object> ln;
                        if (it == null || !lines.TryGetValue(CS(it, "lid"), out ln)) continue;
                        string pid = CS(ln, "pid");
                        double qty = CN(it, "qty");
                        if (pid.Length == 0 || qty <= 0) continue;
                        double acc;
                        sold.TryGetValue(pid, out acc); sold[pid] = acc + qty;
                        string prev;
                        // last keeps the greatest at string per product, which is the latest sale.
                        if (!last2.TryGetValue(pid, out prev) || string.CompareOrdinal(at, prev) > 0) last2[pid] = at;
                        var ov = MiniJson.Get(opt, pid) as Dictionary<string, object>;
                        if (ov == null) continue;
                        string b = CS(ov, "b");
                        double sh = CN(ov, "cl");
                        // An opt map overrides the shot size: the first modifier on the line whose
                        // name is a key in opt supplies the cl instead. For example, base cl 4
                        // with opt {X: 8} and a modifier named X gives 8 cl per unit.
                        var optp = MiniJson.Get(ov, "opt") as Dictionary<string, object>;
                        if (optp != null)
                            foreach (var mo in CL(ln, "mods"))
                            {
                                var m = mo as Dictionary<string, object>;
                                string nm = m != null ? CS(m, "n") : "";
                                if (nm.Length > 0 && optp.ContainsKey(nm)) { sh = CN(optp, nm); break; }
                            }
                        // Without a bottle id or a positive shot size the sale stays only in sold.
                        // Otherwise 3 units at 4 cl add 12 cl and 3 pours to that bottle.
                        if (b.Length == 0 || sh <= 0) continue;
                        double a2;
                        cl.TryGetValue(b, out a2); cl[b] = a2 + qty * sh;
                        bu.TryGetValue(b, out a2); bu[b] = a2 + qty;
                    }
                }
            }
            var r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["ok"] = true;
            r["days"] = (double)days;
            r["from"] = from;
            var S = new Dictionary<string, object>(StringComparer.Ordinal);
            // Sold units are rounded to 3 decimals and poured cl to 2; each bottle in cl also has
            // a count in bu, since both are filled together.
            foreach (var kv in sold) S[kv.Key] = Math.Round(kv.Value, 3);
            r["sold"] = S;
            var L = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var kv in last2) L[kv.Key] = kv.Value;
            r["last"] = L;
            var B = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var kv in cl)
            {
                var e = new Dictionary<string, object>(StringComparer.Ordinal);
                e["cl"] = Math.Round(kv.Value, 2);
                e["n"] = Math.Round(bu[kv.Key], 3);
                B[kv.Key] = e;
            }
            r["bottles"] = B;
            return ClawJ(r);
        }

        // A bar tab needs a name of 1 to 40 characters.
        static string BarSubCheck(Dictionary<string, object> r, Dictionary<string, object> tb)
        {
            // Checks run in order: missing tab, then a table other than sp-bar, then a name that
            // is empty or longer than 40 characters after trimming.
            if (tb == null) return "no_tab";
            if (CS(tb, "table") != "sp-bar") return "not_bar";
            string s = (CS(r, "sub") ?? "").Trim();
            if (s.Length == 0 || s.Length > 40) return "bad_name";
            return null;
        }

        static void BarSubApply(Dictionary<string, object> r, Dictionary<string, object> tb)
        {
            if (tb == null || CS(tb, "table") != "sp-bar") return;
            // The name is applied without reporting errors; a blank name leaves any existing sub
            // in place, and a non-bar tab is not touched.
            string s = ClawClip((CS(r, "sub") ?? "").Trim(), 40);
            if (s.Length > 0) tb["sub"] = s;
        }

        // ===== Food industry — 8e QR self-ordering (/fq) =====

        string FqFile(string n) { return Path.Combine(FoodDir(), n); }

        void FqLoadLocked()
        {
            // The QR config and inbox load once; a missing config file yields an empty dictionary.
            if (_fqCfg != null) return;
            _fqCfg = ClawReadObj(FqFile("qr.json")) ?? new Dictionary<string, object>(StringComparer.Ordinal);
            _fqInbox = new List<Dictionary<string, object>>();
            // Inbox entries without an oid are dropped while loading.
            var b = ClawReadObj(FqFile("qr-inbox.json"));
            foreach (var o in CL(b, "list"))
            {
                var x = o as Dictionary<string, object>;
                if (x != null && CS(x, "oid").Length > 0) _fqInbox.Add(x);
            }
        }

        void FqSaveLocked(bool inbox)
        {
            Directory.CreateDirectory(FoodDir());
            // The config is always rewritten, and the write result is ignored.
            WriteAtomicOk(FqFile("qr.json"), Encoding.UTF8.GetBytes(ClawJ(_fqCfg)));
            if (inbox)
            {
                // Saving the inbox also drops entries whose rcv is more than OfficeExpiredRetryMs
                // milliseconds in the past. Entries without rcv read as 0 and are dropped too.
                long cut = FqNow() - OfficeExpiredRetryMs;
                _fqInbox.RemoveAll(x => FqLong(x, "rcv") < cut);
                var w = new Dictionary<string, object>(StringComparer.Ordinal);
                w["list"] = _fqInbox;
                WriteAtomicOk(FqFile("qr-inbox.json"), Encoding.UTF8.GetBytes(ClawJ(w)));
            }
        }

        /// <summary>
        /// Returns milliseconds since the Unix epoch in UTC, the unit that rcv values are compared
        /// in.
        /// </summary>
        static long FqNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
        static long FqLong(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // Values that cannot convert to a long read as 0 instead of throwing.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }
        static bool FqBool(Dictionary<string, object> d, string k, bool def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            // Only a real boolean is taken; any other stored type falls back to def.
            return v is bool ? (bool)v : def;
        }
        // QR ordering needs its own "qrorder" licence; a master licence does
        // not count.
        bool FqLic(out string why, out string exp)
        {
            why = ""; exp = "";
            string s;
            lock (_fqLock) { FqLoadLocked(); s = CS(_fqCfg, "lic"); }
            // Checks run in order: tamper flag, an empty licence string, expiry, then validity and
            // purpose.
            if (TamperState.Tripped) { why = "tampered"; return false; }
            if (s.Length == 0) { why = "none"; return false; }
            LicenseHit h = LicenseCrypto.ParseFor(s, WsLicMachine(), "qrorder");
            // exp is filled in even when the licence is rejected, so callers can show the expiry
            // date.
            exp = h.ExpiresAt ?? "";
            if (h.Reason == "expired") { why = "expired"; return false; }
            // A valid licence still fails with purpose when it is a master licence or issued for
            // another purpose.
            if (!h.Ok || h.Kind == "master" || h.Purpose != "qrorder") { why = h.Ok ? "purpose" : "bad"; return false; }
            return true;
        }
        // 10-char token from a lowercase alphabet without look-alike characters.
        static string FqNewT()
        {
            // Ten random bytes are each mapped into the 32-character alphabet; 256 is a multiple
            // of 32, so every character is equally likely.
            var raw = new byte[10];
            using (var r = new RNGCryptoServiceProvider()) r.GetBytes(raw);
            const string a = "abcdefghijkmnpqrstuvwxyz23456789";
            var sb = new StringBuilder(10);
            for (int i = 0; i < raw.Length; i++) sb.Append(a[raw[i] % a.Length]);
            return sb.ToString();
        }
    }
}
