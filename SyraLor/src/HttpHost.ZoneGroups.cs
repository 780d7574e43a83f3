/*
 * Serves the HttpHost zone endpoints that put products into named groups inside a zone, report a
 * product's group in every zone, and suggest products that fit a zone. It also holds the
 * photo-find entry point. Zone definitions and their "gm" product-to-group maps are read and
 * changed only under _znLock, and ZnSaveLocked writes edits while that lock is still held.
 * Suggestions fold names with ZnFold and score products against themes and zone keywords. When the
 * zone has groups, ZnGrpModelFor builds a model from members already assigned, and ZnGrpGuess uses
 * it to propose a group for each row. ZnRevLog stores cashier verdicts on suggestions as paired
 * "ev" and "rv" records through AlzRevWrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ── Grupos de productos por zona ──
        // POST {zone, group, add:[ids], del:[ids]}: add asigna los productos al grupo (que debe existir),
        // del los quita (solo los de ese grupo si se indica uno).
        HttpRes ZnGroupApi(Dictionary<string, object> b)
        {
            // Both values pass through ZnClean. Zone must be present, but group may be empty, and
            // an empty group lets del remove ids from any group.
            string zone = ZnClean(WsStr(b, "zone"));
            string group = ZnClean(WsStr(b, "group"));
            if (zone.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"zone\"}");
            List<string> add = ZnIds(b, "add");
            List<string> del = ZnIds(b, "del");
            // n counts every removal plus every id in add, including ids already in that group, so
            // it counts applied operations rather than distinct products.
            int n = 0;
            lock (_znLock)
            {
                Dictionary<string, object> d = ZnFindLocked(zone);
                if (d == null) return Json(200, "{\"ok\":false,\"error\":\"nozone\"}");
                bool known = false;
                // A group is known when any defined group's cleaned name matches it
                // case-insensitively. Only add needs a known group; del matches against the stored
                // value, even for a group name no longer defined.
                foreach (Dictionary<string, object> g in ZnGroupsOf(d))
                    if (string.Equals(ZnClean(WsStr(g, "name")), group, StringComparison.OrdinalIgnoreCase)) known = true;
                if (add.Count > 0 && !known) return Json(200, "{\"ok\":false,\"error\":\"nogroup\"}");
                Dictionary<string, object> gm = ZnGmOf(d);
                // For a known group the stored text comes from ZnGroupCanon, so differently cased
                // input is stored the same way. Otherwise the cleaned input is used as is, which
                // only matters for del-only requests.
                string canon = known ? ZnGroupCanon(d, group) : group;
                // Deletions run before additions, so an id listed in both del and add ends up
                // assigned to the group.
                foreach (string id in del)
                {
                    if (!gm.ContainsKey(id)) continue;
                    // With a group given, only ids currently in that group are removed. For del
                    // ["7","9"] with group "Frutas", where 7 is in Frutas and 9 in Verduras, only
                    // 7 is removed and n is 1.
                    if (group.Length == 0 || string.Equals(ZnClean(Convert.ToString(gm[id], CultureInfo.InvariantCulture)), group, StringComparison.OrdinalIgnoreCase))
                    {
                        gm.Remove(id);
                        n++;
                    }
                }
                foreach (string id in add)
                {
                    gm[id] = canon;
                    n++;
                }
                // Saving inside the lock keeps other writers from changing the map between the
                // edit and the write.
                if (!ZnSaveLocked()) return Json(200, "{\"ok\":false,\"error\":\"disk\"}");
            }
            return Json(200, "{\"ok\":true,\"n\":" + n + "}");
        }

        // Grupo vigente del producto en cada zona: {"zona":"grupo",...}.
        HttpRes ZnProdGroupsJson(string id)
        {
            // Ids must be 1 to 24 characters long; anything else is rejected before the lock is
            // taken.
            if (id.Length == 0 || id.Length > 24) return Json(400, "{\"ok\":false,\"error\":\"id\"}");
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"id\":" + JsonQuote(id) + ",\"g\":{");
            int n = 0;
            lock (_znLock)
            {
                foreach (Dictionary<string, object> d in ZnDefsLocked())
                {
                    Dictionary<string, object> gm = WsGet(d, "gm") as Dictionary<string, object>;
                    // Zones with no "gm" map, or with no entry for this id, add nothing to the
                    // result.
                    if (gm == null || !gm.ContainsKey(id)) continue;
                    string grp = ZnClean(Convert.ToString(gm[id], CultureInfo.InvariantCulture));
                    bool known = false;
                    foreach (Dictionary<string, object> g in ZnGroupsOf(d))
                        if (string.Equals(ZnClean(WsStr(g, "name")), grp, StringComparison.OrdinalIgnoreCase)) known = true;
                    // An assignment whose stored group matches none of the zone's defined groups
                    // is left out of the reply but not deleted.
                    if (!known) continue;
                    // n++ > 0 puts a comma before every entry except the first.
                    if (n++ > 0) sb.Append(',');
                    // The key is the zone's cleaned name, and the value is the stored, cleaned
                    // group text.
                    sb.Append(JsonQuote(ZnClean(WsStr(d, "name")))).Append(':').Append(JsonQuote(grp));
                }
            }
            return Json(200, sb.Append("}}").ToString());
        }

        // Registra en el revisor el veredicto del cajero sobre las sugerencias de zona:
        // los aceptados como "right", los descartados como "wrong".
        void ZnRevLog(string zone, List<string> take, List<string> skip, Dictionary<string, object> score, HttpReq req)
        {
            // Any exception in the whole body is caught and discarded, so a logging failure never
            // reaches the caller.
            try
            {
                string now = AlzNow();
                string user = KbReqUser(req);
                string code = KbUserCode(user);
                string dev = KbDevTag(req);
                string host = "";
                try { host = Sha1Hex(DeviceId() ?? ""); } catch { }
                // The host tag is the first 8 hex characters of the SHA-1 of DeviceId(). If
                // hashing throws or gives fewer than 8 characters, the literal "host" is used.
                host = host.Length >= 8 ? host.Substring(0, 8) : "host";
                // Accepted ids (take) are written first with right = true, then skipped ids with
                // right = false.
                foreach (bool right in new bool[] { true, false })
                {
                    foreach (string id in right ? take : skip)
                    {
                        ProdLite p = FindProdLite("", id);
                        // Ids that FindProdLite cannot resolve are skipped without a record.
                        if (p == null) continue;
                        double sc = 0.7;
                        // The score defaults to 0.7 unless the score map holds a boxed double for
                        // the id; a boxed integer or a string also falls back to 0.7.
                        if (score != null && WsGet(score, id) is double) sc = (double)WsGet(score, id);
                        // uid depends only on host, zone and product id, so every verdict for the
                        // same product and zone on this host shares one uid, which links the "ev"
                        // record to its "rv" records.
                        string uid = host + "-host-tag-" + Sha1Hex(zone + "|" + id).Substring(0, 12);
                        StringBuilder io = new StringBuilder();
                        io.Append(",\"in\":{\"b\":").Append(JsonQuote(p.Barcode ?? "")).Append(",\"name\":").Append(JsonQuote(AcName(p))).Append(",\"zh\":").Append(JsonQuote(p.NameZh ?? ""));
                        io.Append(",\"cat\":").Append(JsonQuote(p.Category ?? "")).Append(",\"sub\":").Append(JsonQuote(p.Sub ?? "")).Append('}');
                        io.Append(",\"ai\":{\"zone\":").Append(JsonQuote(zone)).Append("},\"model\":\"zone-rule@r67\",\"src\":\"Zones\",\"ver\":").Append(JsonQuote("3.9.558.73"));
                        string scs = sc.ToString("0.##", CultureInfo.InvariantCulture);
                        // The suggestion event is written first, with the same "in" product block
                        // and "ai" zone that the review record repeats.
                        AlzRevWrite("ev", now, "{\"v\":1,\"uid\":" + JsonQuote(uid) + ",\"kind\":\"tag\",\"dv\":\"host\",\"aiAt\":" + JsonQuote(AlzIso(now)) + ",\"mode\":\"suggest\",\"score\":" + scs + io + "}");
                        StringBuilder rv = new StringBuilder();
                        // The review id hashes the uid, the verdict's bool text and the timestamp,
                        // so verdicts given at different times get distinct ids.
                        rv.Append("{\"v\":1,\"t\":\"rev\",\"id\":").Append(JsonQuote(Sha1Hex(uid + "|" + right + "|" + now))).Append(",\"uid\":").Append(JsonQuote(uid)).Append(",\"kind\":\"tag\",\"dv\":").Append(JsonQuote(dev));
                        if (code.Length > 0) rv.Append(",\"by\":").Append(JsonQuote(code));
                        // The role is "owner" when there is no user name or KbOwnerOk accepts it,
                        // and "staff" otherwise.
                        rv.Append(",\"role\":").Append(JsonQuote(user.Length == 0 || KbOwnerOk(user) ? "owner" : "staff"));
                        rv.Append(",\"at\":").Append(JsonQuote(AlzIso(now))).Append(",\"mode\":\"suggest\",\"verdict\":").Append(right ? "\"right\"" : "\"wrong\"").Append(",\"score\":").Append(scs);
                        // "human.zone" holds the zone for accepted products and JSON null for
                        // rejected ones.
                        rv.Append(io).Append(",\"human\":{\"zone\":").Append(right ? JsonQuote(zone) : "null").Append("}}");
                        AlzRevWrite("rv", now, rv.ToString());
                    }
                }
            }
            catch { }
        }

        // Minúsculas sin acentos (ñ → n) para comparar nombres.
        static string ZnFold(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits accented letters into a base letter plus combining marks, and the loop
            // drops the marks, so "Piña Café" becomes "pina cafe".
            string d = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(d.Length);
            foreach (char c in d)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Replace('ñ', 'n');
        }

        // Temas cuyo nombre aparece en el nombre de la zona (o en sus traducciones).
        static List<ZnTheme> ZnThemesFor(Dictionary<string, object> def, string zone)
        {
            // The zone name and the definition's "es" and "ca" translations are folded into one
            // text. With a null def, only the zone name is used.
            string text = ZnFold(zone + " " + (def != null ? (WsStr(def, "es") ?? "") + " " + (WsStr(def, "ca") ?? "") : ""));
            List<ZnTheme> xs = new List<ZnTheme>();
            foreach (ZnTheme th in ZnThemes)
            {
                foreach (string nm in th.Names)
                {
                    // This is a plain substring test on folded text, so a theme name also matches
                    // inside a longer word. The break adds each theme at most once, in ZnThemes
                    // order.
                    if (text.IndexOf(ZnFold(nm), StringComparison.Ordinal) >= 0)
                    {
                        xs.Add(th);
                        break;
                    }
                }
            }
            return xs;
        }

        // Palabras ASCII de 4 letras o más.
        static List<string> ZnToks(string folded)
        {
            List<string> xs = new List<string>();
            StringBuilder sb = new StringBuilder();
            // The appended space flushes the last word.
            foreach (char c in folded + " ")
            {
                // Only ASCII letters build words; digits, punctuation and non-ASCII characters
                // such as CJK split them. "te verde 500g" yields only "verde", because "te" and
                // "g" are under 4 letters. Repeated words are kept.
                if (c < 128 && char.IsLetter(c)) sb.Append(c);
                else
                {
                    if (sb.Length >= 4) xs.Add(sb.ToString());
                    sb.Length = 0;
                }
            }
            return xs;
        }

        // Nombre chino si lo tiene; si no, el nombre normal.
        static string ZnShowName(ProdLite p)
        {
            string zh = (p.NameZh ?? "").Trim();
            // Any character in the CJK Unified Ideographs range U+4E00–U+9FFF makes the Chinese
            // name win. A NameZh of only Latin letters or digits falls back to Name.
            foreach (char c in zh)
                if (c >= '\u4e00' && c <= '\u9fff') return zh;
            return (p.Name ?? "").Trim();
        }

        // Hasta 3 ejemplos distintos por clave.
        static void ZnAddEx(Dictionary<string, List<string>> m, string k, string name)
        {
            // Empty keys are ignored.
            if (string.IsNullOrEmpty(k)) return;
            List<string> xs;
            if (!m.TryGetValue(k, out xs))
            {
                xs = new List<string>();
                m[k] = xs;
            }
            // The list keeps the first three distinct names seen for the key, in insertion order.
            if (xs.Count < 3 && !xs.Contains(name)) xs.Add(name);
        }

        // Modelo de grupos de la zona: raíces del nombre de cada grupo y ejemplos de sus
        // productos ya asignados por subcategoría, categoría y palabras poco frecuentes.
        ZnGrpModel ZnGrpModelFor(string zone)
        {
            List<Dictionary<string, object>> groups;
            Dictionary<string, string> assigned = new Dictionary<string, string>();
            // Groups and a copy of the assignments are taken under _znLock. The model is built
            // after the lock is released, so ZnMembers and the product reads run outside it.
            lock (_znLock)
            {
                Dictionary<string, object> d = ZnFindLocked(zone);
                groups = ZnGroupsOf(d);
                Dictionary<string, object> gm = d != null ? WsGet(d, "gm") as Dictionary<string, object> : null;
                if (gm != null)
                    foreach (KeyValuePair<string, object> kv in gm)
                        assigned[kv.Key] = ZnClean(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
            }
            // An empty group list gives no model, and callers treat null as "this zone has no
            // groups".
            if (groups.Count == 0) return null;
            ZnGrpModel md = new ZnGrpModel();
            Dictionary<string, ZnGrp> byName = new Dictionary<string, ZnGrp>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> h in groups)
            {
                ZnGrp g = new ZnGrp();
                g.Name = ZnClean(WsStr(h, "name"));
                foreach (string nm in new string[] { g.Name, WsStr(h, "es") ?? "", WsStr(h, "ca") ?? "" })
                {
                    string f = ZnFold(nm);
                    // A folded name of 2 to 8 characters, with no space and no ASCII word of 4 or
                    // more letters (a CJK name, or "te"), is kept whole as a stem. Each word of 5
                    // or more letters adds its first five letters, so "bebidas frias" gives
                    // "bebid" and "frias".
                    if (f.Length >= 2 && f.Length <= 8 && !f.Contains(" ") && ZnToks(f).Count == 0) g.Stems.Add(f);
                    foreach (string t in ZnToks(f))
                        if (t.Length >= 5 && t != "para") g.Stems.Add(t.Substring(0, 5));
                }
                md.Groups.Add(g);
                // byName ignores case. If two groups share a name, the later one receives the
                // examples.
                byName[g.Name] = g;
            }
            List<ProdLite> members = ZnMembers(zone);
            Dictionary<string, int> freq = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<ProdLite, List<string>> toks = new Dictionary<ProdLite, List<string>>();
            foreach (ProdLite p in members)
            {
                // The HashSet makes each word count once per product, so freq is the number of
                // members whose Name or NameEs contains the word.
                List<string> ts = new List<string>(new HashSet<string>(ZnToks(ZnFold((p.Name ?? "") + " " + (p.NameEs ?? "")))));
                toks[p] = ts;
                foreach (string t in ts)
                {
                    int c;
                    freq.TryGetValue(t, out c);
                    freq[t] = c + 1;
                }
            }
            // A word is rare when at most max(2, 30% of members) products contain it: 20 members
            // give 6, and 5 members give 2.
            int rare = Math.Max(2, (int)(members.Count * 0.3));
            foreach (ProdLite p in members)
            {
                string id = p.Id.ToString(CultureInfo.InvariantCulture);
                string gn;
                ZnGrp g;
                // Members with no assignment, or assigned to a group that is no longer defined,
                // give no examples.
                if (!assigned.TryGetValue(id, out gn) || !byName.TryGetValue(gn, out g)) continue;
                string show = ZnShowName(p);
                string cat = (p.Category ?? "").Trim();
                string sub = (p.Sub ?? "").Trim();
                // Subcategory examples are keyed "category/subcategory", the same key ZnGrpGuess
                // looks up.
                if (sub.Length > 0) ZnAddEx(g.BySub, cat + "/" + sub, show);
                if (cat.Length > 0) ZnAddEx(g.ByCat, cat, show);
                foreach (string t in toks[p])
                    if (freq[t] <= rare) ZnAddEx(g.ByTok, t, show);
            }
            return md;
        }

        // Grupo más probable para el producto; vacío si no llega a PfYunMin.
        static string ZnGrpGuess(ZnGrpModel md, ProdLite p, out string why, out double score)
        {
            // The text includes NameZh, so whole stems taken from CJK group names can match it as
            // substrings.
            string text = ZnFold((p.Name ?? "") + " | " + (p.NameZh ?? "") + " | " + (p.NameEs ?? ""));
            List<string> toks = ZnToks(text);
            string cat = (p.Category ?? "").Trim();
            string sub = (p.Sub ?? "").Trim();
            string best = "";
            why = "auto:" + cat;
            score = 0d;
            foreach (ZnGrp g in md.Groups)
            {
                double sc = 0d;
                string w = "";
                List<string> ex;
                // Scoring for each group is tiered. A group-name stem gives 0.9, the same
                // category/subcategory as an assigned member 0.85, a shared rare word 0.72 and the
                // same category 0.62. Each lower tier is checked only while the score is still
                // below it.
                foreach (string st in g.Stems)
                {
                    // Stems with no ASCII word are matched as substrings of the whole text. The
                    // other stems must be the prefix of a product word, so "bebid" matches
                    // "bebidas".
                    if (ZnToks(st).Count == 0)
                    {
                        if (text.IndexOf(st, StringComparison.Ordinal) < 0) continue;
                        sc = 0.9;
                        w = "gname:" + st;
                        break;
                    }
                    foreach (string t in toks)
                    {
                        if (t.StartsWith(st, StringComparison.Ordinal))
                        {
                            sc = 0.9;
                            w = "gname:" + t;
                            break;
                        }
                    }
                    if (sc > 0d) break;
                }
                if (sc < 0.85 && sub.Length > 0 && g.BySub.TryGetValue(cat + "/" + sub, out ex))
                {
                    sc = 0.85;
                    // The reason lists up to three example names joined with "、".
                    w = "like:" + string.Join("、", ex.ToArray());
                }
                if (sc < 0.72)
                {
                    foreach (string t in toks)
                    {
                        if (g.ByTok.TryGetValue(t, out ex))
                        {
                            sc = 0.72;
                            w = "like:" + string.Join("、", ex.ToArray());
                            break;
                        }
                    }
                }
                if (sc < 0.62 && cat.Length > 0 && g.ByCat.TryGetValue(cat, out ex))
                {
                    sc = 0.62;
                    w = "like:" + string.Join("、", ex.ToArray());
                }
                // Only a strictly higher score replaces the best, so on a tie the group earlier in
                // md.Groups wins.
                if (sc > score)
                {
                    score = sc;
                    best = g.Name;
                    why = w;
                }
            }
            // A best score below PfYunMin clears the guess and resets the reason and score to
            // their defaults.
            if (score < PfYunMin)
            {
                best = "";
                why = "auto:" + cat;
                score = 0d;
            }
            return best;
        }

        // Voto visual: de momento no aporta puntuación.
        double ZnVisionVote(ProdLite p, string zone)
        {
            return 0d;
        }

        // Productos que aún no están en la zona y encajan con ella por tema, palabra clave
        // propia de la zona o voto visual; como mucho 500 filas, de mayor a menor puntuación.
        HttpRes ZnSuggestJson(string zone)
        {
            if (zone.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"zone\"}");
            Dictionary<string, object> def;
            HashSet<string> refused = new HashSet<string>();
            lock (_znLock)
            {
                def = ZnFindLocked(zone);
                // The zone's "no" list holds refused product ids. They are turned into text so
                // they compare with p.Id's invariant string.
                List<object> no = def != null ? WsGet(def, "no") as List<object> : null;
                if (no != null)
                    foreach (object o in no)
                        refused.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
            }
            List<ZnTheme> themes = ZnThemesFor(def, zone);
            List<string> own = new List<string>();
            string kw = def != null ? WsStr(def, "kw") : "";
            if (kw == null) kw = "";
            // Keywords are split on ASCII comma, full-width comma, semicolon or newline, and
            // folded entries shorter than 2 characters are dropped.
            foreach (string k in kw.Split(new char[] { ',', '，', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string f = ZnFold(k.Trim());
                if (f.Length >= 2) own.Add(f);
            }
            // With no matching theme and no keyword, the folded zone name itself becomes the only
            // keyword.
            if (themes.Count == 0 && own.Count == 0) own.Add(ZnFold(zone));
            List<KeyValuePair<double, string>> hits = new List<KeyValuePair<double, string>>();
            Dictionary<string, ProdLite> prods = new Dictionary<string, ProdLite>();
            int scanned = 0;
            foreach (ProdLite p in ZnSnapshot())
            {
                // Null, gone and already-in-zone products are skipped. scanned counts the rest,
                // refused ones included, because the refusal check comes after it.
                if (p == null || p.Gone || ZnHas(p.Zones, zone)) continue;
                scanned++;
                string id = p.Id.ToString(CultureInfo.InvariantCulture);
                if (refused.Contains(id)) continue;
                string text = ZnFold((p.Name ?? "") + " | " + (p.NameZh ?? "") + " | " + (p.NameEs ?? ""));
                string cat = p.Category ?? "";
                double sc = 0d;
                string why = "";
                foreach (ZnTheme th in themes)
                {
                    foreach (string c in th.Cats)
                    {
                        // A theme category that equals the product's category, or is a prefix of
                        // it, gives 0.93, the top text score.
                        if ((cat == c || cat.StartsWith(c, StringComparison.Ordinal)) && 0.93 > sc)
                        {
                            sc = 0.93;
                            why = "cat:" + cat;
                        }
                    }
                    if (sc < 0.9)
                    {
                        foreach (string t in th.Strong)
                        {
                            if (text.IndexOf(ZnFold(t), StringComparison.Ordinal) < 0) continue;
                            // A strong keyword scores 0.86 plus 0.006 per character of the
                            // unfolded keyword, capped at +0.06. A 5-letter keyword gives 0.89,
                            // and 10 or more letters give 0.92, still below a category hit.
                            double v = 0.86 + Math.Min(0.06, t.Length * 0.006);
                            if (v > sc)
                            {
                                sc = v;
                                why = "kw:" + t;
                            }
                        }
                    }
                    // Weak keywords count only when nothing better matched, and the first one
                    // found sets the score to 0.5.
                    if (sc < 0.5)
                    {
                        foreach (string t in th.Weak)
                        {
                            if (text.IndexOf(ZnFold(t), StringComparison.Ordinal) >= 0)
                            {
                                sc = 0.5;
                                why = "weak:" + t;
                                break;
                            }
                        }
                    }
                }
                // Own zone keywords give 0.88 and are tried only while the score is under 0.9, so
                // they outrank weak hits and short strong keywords.
                if (sc < 0.9)
                {
                    foreach (string w in own)
                    {
                        if (text.IndexOf(w, StringComparison.Ordinal) >= 0 && 0.88 > sc)
                        {
                            sc = 0.88;
                            why = "own:" + w;
                        }
                    }
                }
                double img = ZnVisionVote(p, zone);
                if (img > sc)
                {
                    sc = img;
                    why = "img";
                }
                // Kept hits store the id and reason joined by a tab, which the output loop splits
                // apart again.
                if (sc >= 0.45)
                {
                    hits.Add(new KeyValuePair<double, string>(sc, id + "\t" + why));
                    prods[id] = p;
                }
            }
            // Hits are sorted by descending score. List.Sort is not stable, so equal scores come
            // out in no fixed order.
            hits.Sort((x, y) => y.Key.CompareTo(x.Key));
            // The model is built after the scan and outside _znLock, because ZnGrpModelFor takes
            // that lock itself.
            ZnGrpModel md = ZnGrpModelFor(zone);
            // total counts every hit, while the rows below stop at 500.
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"zone\":" + JsonQuote(zone) + ",\"scanned\":" + scanned + ",\"total\":" + hits.Count + ",\"hasGroups\":" + (md != null ? "true" : "false") + ",\"themes\":[");
            for (int t = 0; t < themes.Count; t++)
            {
                if (t > 0) sb.Append(',');
                sb.Append(JsonQuote(themes[t].Key));
            }
            sb.Append("],\"rows\":[");
            // Rows are built while _prodIdxLock is held, covering the group guesses and the
            // product serialization.
            lock (_prodIdxLock)
            {
                for (int r = 0; r < hits.Count && r < 500; r++)
                {
                    string[] parts = hits[r].Value.Split('\t');
                    ProdLite p = prods[parts[0]];
                    if (r > 0) sb.Append(',');
                    sb.Append("{\"score\":").Append(hits[r].Key.ToString("0.00", CultureInfo.InvariantCulture)).Append(",\"why\":").Append(JsonQuote(parts[1]));
                    if (md != null)
                    {
                        string gwhy;
                        double gsc;
                        // Each row's group guess is computed from the model, and an empty grp
                        // means no group reached PfYunMin.
                        string grp = ZnGrpGuess(md, p, out gwhy, out gsc);
                        sb.Append(",\"grp\":").Append(JsonQuote(grp)).Append(",\"gwhy\":").Append(JsonQuote(gwhy)).Append(",\"gsc\":").Append(gsc.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    sb.Append(",\"p\":").Append(ProdLiteObjectJson(p)).Append('}');
                }
            }
            return Json(200, sb.Append("]}").ToString());
        }

        // 🖼️ Búsqueda por foto: índice de vectores en photo-find/vecs.bin.
        string PfDir()
        {
            return Path.Combine(StoreDir(), "photo-find");
        }

        string PfVecFile()
        {
            return Path.Combine(PfDir(), "vecs.bin");
        }

        // /api/photo-find — en un esclavo se reenvía al maestro. GET: estado del índice;
        // POST {op}: "pick"/"none" valoran un resultado, "find" busca (requiere IA activa).
        HttpRes HandlePhotoFind(HttpReq req, string method, string user)
        {
            // On a slave the request is forwarded to the master, and the master's reply is
            // returned.
            if (HubKind() == "slave")
            {
                // The master address is cut down to host[:port] by removing the scheme, trailing
                // slashes and any path.
                string host = (_masterHost ?? "").Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
                int slash = host.IndexOf('/');
                if (slash >= 0) host = host.Substring(0, slash);
                if (host.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"no_master\"}");
                // Port 18765 is appended when the host carries no port.
                if (host.IndexOf(':') < 0) host += ":18765";
                // A POST body is re-sent with FetchRemoteJson together with this device's id; a
                // GET goes through McsMasterFetch with the request path.
                string res = method == "POST"
                    ? FetchRemoteJson("POST", "http://" + host + "/api/photo-find", BodyText(req.Body), "", _deviceId, "pc", user ?? "", 40000)
                    : McsMasterFetch("GET", req.Path ?? "/api/photo-find", "", user);
                // Only a reply that starts with "{" after leading whitespace is passed through. An
                // empty or non-JSON reply becomes a "master" error, still with HTTP 200.
                return Json(200, !string.IsNullOrEmpty(res) && res.TrimStart().StartsWith("{") ? res : "{\"ok\":false,\"error\":\"master\"}");
            }
            if (method == "GET")
            {
                int n;
                lock (_pfLock)
                {
                    // PfVecLoadLocked runs with _pfLock held, and the vector count is read under
                    // the same lock.
                    PfVecLoadLocked();
                    n = _pfVecs.Count;
                }
                // idx reports whether indexing is running. _pfIdxBusy is read with VolatileRead so
                // that a write from another thread is seen.
                return Json(200, "{\"ok\":true,\"srv\":" + JsonQuote(_pfSrv) + ",\"srvAt\":" + JsonQuote(_pfSrvAt) + ",\"vecN\":" + n.ToString(CultureInfo.InvariantCulture) + ",\"idx\":" + (Thread.VolatileRead(ref _pfIdxBusy) != 0 ? "true" : "false") + "}");
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");
            Dictionary<string, object> b = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
            if (b == null) return Json(400, "{\"ok\":false,\"error\":\"json\"}");
            string op = WsStr(b, "op");
            // Judgments are handled before the AI check, so "pick" and "none" work even when AI is
            // off.
            if (op == "pick" || op == "none") return PfJudge(req, b, op);
            HaiSet ai = HaiGetSet();
            // Inactive AI gives "ai_consent" when AI is switched on but not active, and "ai_off"
            // otherwise. This check comes before the op check, so an unknown op with AI off gets
            // "ai_off", not "op".
            if (!ai.Active) return Json(200, "{\"ok\":false,\"error\":\"" + (ai.On ? "ai_consent" : "ai_off") + "\"}");
            if (op != "find") return Json(400, "{\"ok\":false,\"error\":\"op\"}");
            return PfFind(req, b);
        }
    }
}
