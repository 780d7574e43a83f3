/*
 * Serves the HTTP endpoints that read and edit product zones. A zone is a stored dictionary with a
 * name, labels, an icon, an active period, display flags, optional groups and a per-product group
 * map ("gm"). Zone definitions are read and changed under _znLock and persisted with ZnSaveLocked.
 * Product membership lives in each product's Zones list and is changed only through ZnApply, which
 * sends upsert batches to HandleIngest. Across these handlers, _znLock and _prodIdxLock are taken
 * one after the other rather than nested. ZnTagApi records the last bulk tagging so that ZnUndo
 * can reverse it one level deep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using System.Windows.Forms;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Productes d'una zona, paginats, amb el grup assignat a cada un ("g").
        private HttpRes ZnProductsJson(string zone, string offRaw, string nRaw)
        {
            // A missing or unparsable offset becomes 0, and a negative offset is clamped to 0.
            if (zone.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"zone\"}");
            int off; if (!int.TryParse(offRaw ?? "", out off)) off = 0;
            if (off < 0) off = 0;
            // The page size defaults to 200 when it is absent, unparsable or not positive, and is
            // capped at 2000; for example "5000" becomes 2000 and "abc" becomes 200.
            int n; if (!int.TryParse(nRaw ?? "", out n) || n <= 0) n = 200;
            if (n > 2000) n = 2000;
            // The full member list is built first so that "total" reports every member, not just
            // the returned page.
            List<ProdLite> all = ZnMembers(zone);
            Dictionary<string, string> assignment = new Dictionary<string, string>();
            // A zone without a definition, or without a stored "autoG" flag, reports autoG as
            // true.
            string groupsJson = "[]"; bool autoG = true;
            lock (_znLock)
            {
                Dictionary<string, object> zd = ZnFindLocked(zone);
                if (zd != null)
                {
                    List<Dictionary<string, object>> gl = ZnGroupsOf(zd);
                    groupsJson = MiniJsonWrite(gl);
                    // A missing or non-boolean "autoG" counts as true; only a stored false turns
                    // it off.
                    autoG = !(WsGet(zd, "autoG") is bool) || (bool)WsGet(zd, "autoG");
                    Dictionary<string, object> gm = WsGet(zd, "gm") as Dictionary<string, object>;
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Only group names that still exist in the zone's group list are accepted from
                    // the map, so stale assignments to removed groups are silently ignored.
                    foreach (Dictionary<string, object> g in gl) names.Add(ZnClean(WsStr(g, "name")));
                    if (gm != null)
                    {
                        foreach (KeyValuePair<string, object> kv in gm)
                        {
                            string gn = ZnClean(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                            if (names.Contains(gn)) assignment[kv.Key] = gn;
                        }
                    }
                }
            }
            // The header fields are written before any item, so a page past the end still returns
            // the totals with an empty items array.
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"zone\":" + JsonQuote(zone) + ",\"total\":" + all.Count + ",\"groups\":" + groupsJson + ",\"autoG\":" + (autoG ? "true" : "false") + ",\"items\":[");
            lock (_prodIdxLock)
            {
                // i walks the source list from the offset and k counts emitted items; for example
                // off=190, n=20 and 200 members emit items 190 to 199.
                for (int i = off, k = 0; i < all.Count && k < n; i++, k++)
                {
                    if (k > 0) sb.Append(',');
                    string one = ProdLiteObjectJson(all[i]);
                    string gname;
                    // The group is spliced into the already serialized product object by replacing
                    // its final closing brace, so it appears only when the object text ends with
                    // "}".
                    if (assignment.TryGetValue(all[i].Id.ToString(CultureInfo.InvariantCulture), out gname) && one.EndsWith("}", StringComparison.Ordinal))
                        one = one.Substring(0, one.Length - 1) + ",\"g\":" + JsonQuote(gname) + "}";
                    sb.Append(one);
                }
            }
            return Json(200, sb.Append("]}").ToString());
        }

        // Zones actives avui ("live" o "always"), opcionalment amb els seus productes.
        private HttpRes ZnLiveJson(bool items, string nRaw)
        {
            // The per-zone item limit defaults to 60 and is capped at 500.
            int n; if (!int.TryParse(nRaw ?? "", out n) || n <= 0) n = 60;
            if (n > 500) n = 500;
            // Local-time today is used both to choose the live zones and in the "today" field, so
            // the client sees the same date the filter used.
            DateTime today = DateTime.Now.Date;
            List<Dictionary<string, object>> live = new List<Dictionary<string, object>>();
            lock (_znLock)
            {
                foreach (Dictionary<string, object> d in ZnDefsLocked())
                {
                    string st = ZnState(d, today);
                    // Only zones whose state for today is "live" or "always" are listed.
                    if (st == "live" || st == "always") live.Add(d);
                }
            }
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"today\":" + JsonQuote(today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + ",\"zones\":[");
            for (int i = 0; i < live.Count; i++)
            {
                Dictionary<string, object> d = live[i];
                string nm = ZnClean(WsStr(d, "name"));
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(JsonQuote(nm)).Append(",\"es\":").Append(JsonQuote(WsStr(d, "es") ?? "")).Append(",\"ca\":").Append(JsonQuote(WsStr(d, "ca") ?? ""));
                // The state is computed again per zone with the same date, so it matches the
                // filter above.
                sb.Append(",\"icon\":").Append(JsonQuote(WsStr(d, "icon") ?? "")).Append(",\"st\":").Append(JsonQuote(ZnState(d, today)));
                sb.Append(",\"from\":").Append(JsonQuote(WsStr(d, "from") ?? "")).Append(",\"to\":").Append(JsonQuote(WsStr(d, "to") ?? ""));
                sb.Append(",\"show\":").Append(MiniJsonWrite(WsGet(d, "show")));
                if (items)
                {
                    List<ProdLite> all = ZnMembers(nm);
                    // "total" is the full member count even when fewer than n items follow.
                    sb.Append(",\"total\":").Append(all.Count).Append(",\"items\":[");
                    lock (_prodIdxLock)
                    {
                        for (int k = 0; k < all.Count && k < n; k++)
                        {
                            if (k > 0) sb.Append(',');
                            sb.Append(ProdLiteObjectJson(all[k]));
                        }
                    }
                    sb.Append(']');
                }
                sb.Append('}');
            }
            return Json(200, sb.Append("]}").ToString());
        }

        /// <summary>
        /// Checks run in a fixed order: zone object, name, dates, then groups, all before any lock
        /// is taken or anything is written.
        /// </summary>
        private HttpRes ZnSave(Dictionary<string, object> b, string user)
        {
            Dictionary<string, object> z = WsGet(b, "zone") as Dictionary<string, object>;
            if (z == null) return Json(400, "{\"ok\":false,\"error\":\"zone\"}");
            string nm = ZnClean(WsStr(z, "name"));
            // A blank name is reported with status 200 and ok=false, while a missing zone object
            // is a 400.
            if (nm.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"name\"}");
            string old = ZnClean(WsStr(b, "old"));
            // Any mode other than "dates" is stored as "always".
            string mode = WsStr(z, "mode") == "dates" ? "dates" : "always";
            bool yearly = WsGet(z, "yearly") is bool && (bool)WsGet(z, "yearly");
            string zf = (WsStr(z, "from") ?? "").Trim(), zt = (WsStr(z, "to") ?? "").Trim();
            DateTime probe;
            if (mode == "dates")
            {
                // yearly: dates MM-DD que es repeteixen cada any; l'any 2024
                // (de traspàs) només serveix per validar-les.
                if (yearly)
                {
                    // Only the last five characters ("MM-DD") are validated against 2024, so
                    // "2023-12-25" and "12-25" both pass, and a value shorter than five characters
                    // fails to parse before the Substring below runs.
                    if (!DateTime.TryParseExact("2024-" + (zf.Length >= 5 ? zf.Substring(zf.Length - 5) : zf), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out probe)
                     || !DateTime.TryParseExact("2024-" + (zt.Length >= 5 ? zt.Substring(zt.Length - 5) : zt), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out probe))
                        return Json(200, "{\"ok\":false,\"error\":\"date\"}");
                    // Yearly zones keep just "MM-DD"; for example "2025-02-29" is accepted because
                    // it is checked as 2024-02-29.
                    zf = zf.Substring(zf.Length - 5); zt = zt.Substring(zt.Length - 5);
                }
                else if (!DateTime.TryParseExact(zf, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out probe)
                     || !DateTime.TryParseExact(zt, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out probe)
                     || string.CompareOrdinal(zf, zt) > 0)
                    return Json(200, "{\"ok\":false,\"error\":\"date\"}");
            }
            // The comparison ignores case, so changing only the capitalization updates the same
            // zone without a rename or retag.
            bool renamed = old.Length > 0 && !string.Equals(old, nm, StringComparison.OrdinalIgnoreCase);
            // Grups: es validen abans de qualsevol escriptura.
            List<Dictionary<string, object>> gList = null;
            Dictionary<string, string> ren = null;
            List<object> gin = WsGet(z, "groups") as List<object>;
            if (gin != null)
            {
                // ZnParseGroups returns an error code such as "gname", "gdup" or "gmax", which is
                // passed to the client unchanged.
                string gerr = ZnParseGroups(gin, out gList, out ren);
                if (gerr != null) return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(gerr) + "}");
            }
            lock (_znLock)
            {
                // The lookup uses the old name when one is given, so a rename edits the existing
                // definition in place.
                Dictionary<string, object> cur = ZnFindLocked(old.Length > 0 ? old : nm);
                // A rename onto another existing zone name is refused before anything is modified.
                if (renamed && ZnFindLocked(nm) != null) return Json(200, "{\"ok\":false,\"error\":\"exists\"}");
                // When no definition is found, including when "old" names an unknown zone, a new
                // one is created and stamped with its creation time.
                if (cur == null)
                {
                    cur = new Dictionary<string, object>();
                    cur["at"] = AlzNow();
                    ZnDefsLocked().Add(cur);
                }
                cur["name"] = nm;
                cur["es"] = ZnClean(WsStr(z, "es"));
                cur["ca"] = ZnClean(WsStr(z, "ca"));
                string ic = (WsStr(z, "icon") ?? "").Trim();
                cur["icon"] = ic.Length > 16 ? ic.Substring(0, 16) : ic;
                cur["mode"] = mode;
                // Dates are cleared for "always" zones so stale ranges never linger.
                cur["from"] = mode == "dates" ? zf : "";
                cur["to"] = mode == "dates" ? zt : "";
                cur["yearly"] = mode == "dates" && yearly;
                Dictionary<string, object> show = WsGet(z, "show") as Dictionary<string, object>;
                Dictionary<string, object> sc = new Dictionary<string, object>();
                foreach (string sk in new string[] { "pos", "cat", "yigo", "poster" })
                    sc[sk] = show == null ? sk != "poster" : (WsGet(show, sk) is bool && (bool)WsGet(show, sk));
                cur["show"] = sc;
                // Paraules clau del filtre automàtic (màxim 400 caràcters).
                string kwz = (WsStr(z, "kw") ?? "").Trim();
                cur["kw"] = kwz.Length > 400 ? kwz.Substring(0, 400) : kwz;
                // The group list is replaced only when the request sent one, so omitting "groups"
                // keeps the existing groups and assignments.
                if (gList != null) ZnSetGroupsLocked(cur, gList, ren);
                // autoG changes only when it is sent as a boolean.
                if (WsGet(z, "autoG") is bool) cur["autoG"] = (bool)WsGet(z, "autoG");
                cur["by"] = user ?? "";
                cur["upd"] = AlzNow();
                // If the save fails, the in-memory changes remain but no products are retagged.
                if (!ZnSaveLocked()) return Json(200, "{\"ok\":false,\"error\":\"disk\"}");
            }
            // Reanomenar: els productes passen del nom vell al nou.
            int retagged = 0;
            // Retagging runs after _znLock is released, because ZnApply takes _prodIdxLock and
            // calls the ingest handler.
            if (renamed) retagged = ZnRetag(old, nm);
            return Json(200, "{\"ok\":true,\"name\":" + JsonQuote(nm) + ",\"moved\":" + retagged + "}");
        }

        /// <summary>
        /// Deleting an unknown zone still succeeds and still strips that zone name from any
        /// products that carry it.
        /// </summary>
        private HttpRes ZnDelete(string name)
        {
            if (name.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"name\"}");
            lock (_znLock)
            {
                Dictionary<string, object> cur = ZnFindLocked(name);
                if (cur != null)
                {
                    ZnDefsLocked().Remove(cur);
                    if (!ZnSaveLocked()) return Json(200, "{\"ok\":false,\"error\":\"disk\"}");
                }
            }
            // ZnRetag with a null target only removes the zone; the count is the number of
            // products changed.
            int moved = ZnRetag(name, null);
            return Json(200, "{\"ok\":true,\"untagged\":" + moved + "}");
        }

        // Mou els productes de la zona "from" a "to"; to == null només els treu.
        private int ZnRetag(string from, string to)
        {
            // Members are collected once, so the add and remove passes work on the same ids.
            List<string> ids = new List<string>();
            foreach (ProdLite p in ZnMembers(from)) ids.Add(p.Id.ToString(CultureInfo.InvariantCulture));
            List<string> nul = new List<string>();
            // The add pass runs first, so products gain the new zone before the old one is
            // removed.
            int n = 0; if (to != null) n = ZnApply(to, ids, nul);
            // Both passes usually touch the same products, so the larger count is returned rather
            // than the sum; five moved products report 5, not 10.
            n = Math.Max(n, ZnApply(from, nul, ids));
            return n;
        }

        // Llista d'ids d'un camp de la petició (màxim 20000).
        private static List<string> ZnIds(Dictionary<string, object> b, string k)
        {
            List<string> o = new List<string>();
            List<object> a = WsGet(b, k) as List<object>;
            if (a == null) return o;
            foreach (object it in a)
            {
                // JSON numbers arrive as doubles and are formatted without decimals, so 12345.0
                // becomes "12345".
                string s = it is double ? ((double)it).ToString("0", CultureInfo.InvariantCulture) : Convert.ToString(it, CultureInfo.InvariantCulture);
                s = (s ?? "").Trim();
                // Ids of 1 to 23 characters are kept, and collection stops once 20000 are
                // accepted.
                if (s.Length > 0 && s.Length < 24) o.Add(s);
                if (o.Count >= 20000) break;
            }
            return o;
        }

        // Afegeix o treu la zona als productes i ho envia a l'ingest en lots de 200.
        private int ZnApply(string zone, List<string> add, List<string> del)
        {
            // Sets give constant-time membership checks; the union loop below also removes
            // duplicate ids.
            HashSet<string> setA = new HashSet<string>(add);
            HashSet<string> setD = new HashSet<string>(del);
            List<string> lite = new List<string>();
            // A single UTC timestamp is shared by every upsert from this call.
            DateTime us = DateTime.UtcNow;
            string upd = us.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            lock (_prodIdxLock)
            {
                // Returns 0 without sending anything when the product index is not loaded.
                if (_prodById == null) return 0;
                foreach (string idv in new HashSet<string>(ZnListExt.Concat2(add, del)))
                {
                    ProdLite cur;
                    // Unknown, null or gone products are skipped.
                    if (!_prodById.TryGetValue(idv, out cur) || cur == null || cur.Gone) continue;
                    List<string> z = new List<string>(cur.Zones ?? new string[0]);
                    bool has = ZnHas(cur.Zones, zone);
                    // An id in both lists is added when it lacks the zone and removed when it
                    // already has it; ids needing no change are skipped, so repeated calls send
                    // nothing new.
                    if (setA.Contains(idv) && !has) z.Add(zone);
                    else if (setD.Contains(idv) && has) z.RemoveAll(delegate (string s) { return string.Equals(s, zone, StringComparison.OrdinalIgnoreCase); });
                    else continue;
                    // A product whose resulting list would exceed 20 zones is left unchanged and
                    // not counted.
                    if (z.Count > 20) continue;
                    StringBuilder it = new StringBuilder(160);
                    // Each entry carries id, barcode and uid when present, the full new zone list,
                    // and the shared timestamp.
                    it.Append("{\"importUpsert\":true,\"id\":").Append(cur.Id);
                    if ((cur.Barcode ?? "").Length > 0) it.Append(",\"barcode\":").Append(JsonQuote(cur.Barcode));
                    if ((cur.Uid ?? "").Length > 0) it.Append(",\"uid\":").Append(JsonQuote(cur.Uid));
                    it.Append(",\"zones\":").Append(ZnArrayJson(string.Join("\n", z.ToArray())));
                    it.Append(",\"updatedAt\":").Append(JsonQuote(upd)).Append('}');
                    lite.Add(it.ToString());
                }
            }
            // Entries are sent after releasing _prodIdxLock, in batches of 200; 450 entries go out
            // as 200, 200 and 50.
            for (int i = 0; i < lite.Count; i += 200)
            {
                HttpReq rq = new HttpReq();
                rq.Method = "POST"; rq.Path = "/api/ingest";
                rq.Body = Encoding.UTF8.GetBytes("{\"importUpsert\":true,\"products\":[" + string.Join(",", lite.GetRange(i, Math.Min(200, lite.Count - i)).ToArray()) + "]}");
                // The synthetic request appears to come from the loopback address as a "pc"
                // device.
                rq.RemoteIp = IPAddress.Loopback; rq.DeviceKind = "pc";
                HandleIngest(rq);
            }
            // The count is the number of upserts built; HandleIngest's responses are not
            // inspected.
            return lite.Count;
        }

        /// <summary>
        /// In ai mode ids come from "take" and "skip" with no removals; otherwise they come from
        /// "add" and "del".
        /// </summary>
        private HttpRes ZnTagApi(Dictionary<string, object> b, bool ai, HttpReq req)
        {
            string z = ZnClean(WsStr(b, "zone"));
            if (z.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"zone\"}");
            List<string> add = ZnIds(b, ai ? "take" : "add");
            List<string> del = ai ? new List<string>() : ZnIds(b, "del");
            List<string> skip = ai ? ZnIds(b, "skip") : new List<string>();
            // Product tags change before the zone definition is touched, outside _znLock.
            int n = ZnApply(z, add, del);
            lock (_znLock)
            {
                Dictionary<string, object> cur = ZnFindLocked(z);
                // Tagging a zone that has no definition creates a minimal "always" one.
                if (cur == null)
                {
                    cur = new Dictionary<string, object>();
                    cur["name"] = z;
                    cur["mode"] = "always";
                    cur["at"] = AlzNow();
                    ZnDefsLocked().Add(cur);
                }
                // Group choices are read only in ai mode, as a map from product id to group name.
                Dictionary<string, object> grp = ai ? WsGet(b, "grp") as Dictionary<string, object> : null;
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, object> prio = new Dictionary<string, object>();
                if (grp != null && grp.Count > 0)
                {
                    foreach (Dictionary<string, object> g in ZnGroupsOf(cur)) names.Add(ZnClean(WsStr(g, "name")));
                    HashSet<string> addSet = new HashSet<string>(add);
                    Dictionary<string, object> gm = ZnGmOf(cur);
                    foreach (KeyValuePair<string, object> kv in grp)
                    {
                        string gn = ZnClean(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                        // An assignment is applied only to ids being added, and only to groups
                        // that exist in the zone.
                        if (gn.Length == 0 || !addSet.Contains(kv.Key) || !names.Contains(gn)) continue;
                        // The prior group, or "" when there was none, is kept so that ZnUndo can
                        // restore or clear it.
                        prio[kv.Key] = gm.ContainsKey(kv.Key) ? gm[kv.Key] : "";
                        // The stored name takes the group's own capitalization.
                        gm[kv.Key] = ZnGroupCanon(cur, gn);
                    }
                }
                if (!ai && del.Count > 0)
                {
                    Dictionary<string, object> gm = WsGet(cur, "gm") as Dictionary<string, object>;
                    // Manual removals also drop the products' group assignments.
                    if (gm != null) foreach (string id in del) gm.Remove(id);
                }
                // An undo record is kept for every ai call with ids and for manual adds of more
                // than one id, and it replaces any earlier record.
                if (add.Count > 0 && (ai || add.Count > 1))
                {
                    Dictionary<string, object> last = new Dictionary<string, object>();
                    last["at"] = AlzNow(); last["ai"] = ai;
                    List<object> ids = new List<object>(); foreach (string id in add) ids.Add(id);
                    last["ids"] = ids;
                    if (prio.Count > 0) last["grp"] = prio;
                    cur["last"] = last;
                }
                if (skip.Count > 0)
                {
                    List<object> no = WsGet(cur, "no") as List<object> ?? new List<object>();
                    HashSet<string> seen = new HashSet<string>();
                    foreach (object o in no) seen.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
                    // Skipped ids are appended only once each, so the list keeps first-seen order.
                    foreach (string id in skip) if (seen.Add(id)) no.Add(id);
                    // Trimming from the front keeps the newest 5000 entries.
                    if (no.Count > 5000) no.RemoveRange(0, no.Count - 5000);   // darrers
                    cur["no"] = no;
                }
                ZnSaveLocked();
            }
            // Only ai calls are logged, after the lock is released, with the taken and skipped ids
            // and any scores.
            if (ai) ZnRevLog(z, add, skip, WsGet(b, "score") as Dictionary<string, object>, req);
            return Json(200, "{\"ok\":true,\"n\":" + n + "}");
        }

        /// <summary>
        /// Undo reverses only the single most recent bulk tagging recorded in "last".
        /// </summary>
        private HttpRes ZnUndo(string zone)
        {
            List<string> restore = new List<string>();
            lock (_znLock)
            {
                Dictionary<string, object> d = ZnFindLocked(zone);
                Dictionary<string, object> last = d != null ? WsGet(d, "last") as Dictionary<string, object> : null;
                if (last == null) return Json(200, "{\"ok\":false,\"error\":\"nothing\"}");
                List<object> ids = WsGet(last, "ids") as List<object>;
                if (ids != null) foreach (object o in ids) restore.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
                Dictionary<string, object> gm = WsGet(d, "gm") as Dictionary<string, object>;
                Dictionary<string, object> grp = WsGet(last, "grp") as Dictionary<string, object>;
                if (gm != null)
                    foreach (string id in restore)
                    {
                        // A product whose previous group was "" loses its assignment, and one that
                        // had a group gets it back.
                        string prev = grp != null && grp.ContainsKey(id) ? ZnClean(Convert.ToString(grp[id], CultureInfo.InvariantCulture)) : "";
                        if (prev.Length > 0) gm[id] = prev; else gm.Remove(id);
                    }
                // Removing the record means a second undo reports "nothing".
                d.Remove("last");                 // el tram és UN nivell
                ZnSaveLocked();
            }
            // The zone is removed from every id in the record, after _znLock is released.
            int n = ZnApply(zone, new List<string>(), restore);
            return Json(200, "{\"ok\":true,\"n\":" + n + "}");
        }

        // ---- Grups de zona -------------------------------------------------------
        private static List<Dictionary<string, object>> ZnGroupsOf(Dictionary<string, object> d)
        {
            // Returns a fresh list; a null zone or missing groups yields an empty list, and
            // entries without a usable name are dropped.
            List<Dictionary<string, object>> o = new List<Dictionary<string, object>>();
            List<object> g = d != null ? WsGet(d, "groups") as List<object> : null;
            if (g != null) foreach (object it in g)
                {
                    Dictionary<string, object> gd = it as Dictionary<string, object>;
                    if (gd != null && ZnClean(WsStr(gd, "name")).Length > 0) o.Add(gd);
                }
            return o;
        }

        /// <summary>
        /// A missing map is created and stored on the zone, so later writes to the returned map
        /// persist.
        /// </summary>
        private static Dictionary<string, object> ZnGmOf(Dictionary<string, object> d)
        {
            Dictionary<string, object> m = WsGet(d, "gm") as Dictionary<string, object>;
            if (m == null) { m = new Dictionary<string, object>(); d["gm"] = m; }
            return m;
        }

        /// <summary>
        /// Returns the stored spelling of a group matched case-insensitively, for example "sale" to
        /// "Sale", or the input unchanged when nothing matches.
        /// </summary>
        private static string ZnGroupCanon(Dictionary<string, object> d, string gn)
        {
            foreach (Dictionary<string, object> g in ZnGroupsOf(d))
            {
                string nm = ZnClean(WsStr(g, "name"));
                if (string.Equals(nm, gn, StringComparison.OrdinalIgnoreCase)) return nm;
            }
            return gn;
        }

        // Valida els grups d'una zona (màxim 30); retorna el codi d'error o null.
        private static string ZnParseGroups(List<object> gin, out List<Dictionary<string, object>> outL, out Dictionary<string, string> ren)
        {
            // Names are compared case-insensitively, both for duplicates and for rename keys.
            outL = new List<Dictionary<string, object>>();
            ren = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> vist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object it in gin)
            {
                Dictionary<string, object> gn = it as Dictionary<string, object>;
                if (gn == null) continue;
                string gname = ZnClean(WsStr(gn, "name"));
                string ges = ZnClean(WsStr(gn, "es")), gca = ZnClean(WsStr(gn, "ca"));
                string gold = ZnClean(WsStr(gn, "old"));
                if (gname.Length == 0)
                {
                    // A row with no name and no labels is skipped as blank; a row with labels but
                    // no name is an error.
                    if (ges.Length <= 0 && gca.Length <= 0) continue;
                    return "gname";
                }
                if (!vist.Add(gname)) return "gdup";
                string gic = (WsStr(gn, "ic") ?? "").Trim();
                Dictionary<string, object> go = new Dictionary<string, object>();
                go["name"] = gname; go["es"] = ges; go["ca"] = gca;
                go["ic"] = gic.Length > 16 ? gic.Substring(0, 16) : gic;
                outL.Add(go);
                // A changed "old" name records a rename so that existing product assignments
                // follow the group.
                if (gold.Length > 0 && !string.Equals(gold, gname, StringComparison.OrdinalIgnoreCase)) ren[gold] = gname;
                // The limit is checked after adding, so the 31st group triggers "gmax".
                if (outL.Count > 30) return "gmax";
            }
            return null;
        }

        /// <summary>
        /// Must run under _znLock; it replaces the group list and then remaps every stored
        /// assignment.
        /// </summary>
        private static void ZnSetGroupsLocked(Dictionary<string, object> cur, List<Dictionary<string, object>> gl, Dictionary<string, string> ren)
        {
            List<object> arr = new List<object>();
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> g in gl) { arr.Add(g); keep.Add((string)g["name"]); }
            cur["groups"] = arr;
            Dictionary<string, object> gm = WsGet(cur, "gm") as Dictionary<string, object>;
            if (gm == null) return;
            // The keys are copied because the map is modified while iterating.
            foreach (string id in new List<string>(gm.Keys))
            {
                string gn = ZnClean(Convert.ToString(gm[id], CultureInfo.InvariantCulture));
                string to;
                // Renames are checked first, so a product in a renamed group moves to the new name
                // even though the old name is no longer kept.
                if (ren.TryGetValue(gn, out to)) gm[id] = to;          // reanomenat
                else if (!keep.Contains(gn)) gm.Remove(id);            // eliminat
                else gm[id] = ZnGroupCanon(cur, gn);                   // conservat
            }
        }
    }
}
