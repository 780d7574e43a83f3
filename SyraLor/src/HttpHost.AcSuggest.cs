using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SyraLor {
    public sealed partial class HttpHost {
        private HttpRes AcSuggest(HttpReq req) {
            string whole = req.Path ?? "";
            string cat = QueryVal(whole, "cat").Trim();
            string sub = QueryVal(whole, "sub");
            bool wholeOnly = sub.Length == 0;
            string mode = QueryVal(whole, "mode") == "brand" ? "brand" : "type";
            bool lite = QueryVal(whole, "lite") == "1";
            if (cat.Length == 0) cat = "未分配";
            var known = AcParseKnown(req.Body, out var catOrder);
            var caps = new HashSet<string>(StringComparer.Ordinal);
            foreach (var k in known.Keys) if (k != "未分配") caps.Add(k);
            long t0 = DateTime.UtcNow.Ticks;
            // loaded at Tauri setup now, but a manual KbApply can still race us
            try { KbEnsureLoaded(); } catch { }
            var ps = AcSnapshot();
            var model = AcGetModel(ps, caps);
            long tModel = DateTime.UtcNow.Ticks;
            AcManEnsure();
            // AC: productos-marcas.txt frente a LA TIENDA ENTERA. El propio fichero de
            // ejemplo se emparejaba con productos de otros bancos (vivanco en pharmacy).
            var map = AcLoadBrandMap();
            var extra = AcExtraBrands(QueryVal(whole, "brands"));
            // Destino es la tupla (cat, sub), no la senal "devuelvo categoria".
            // Un fallo que devuelve solo categoria no autoriza a recategorizar la
            // taxonomia, y un acierto de solo categoria puede saber la subcategoria.
            var targets = new List<string>(); var tIdx = new Dictionary<string, int>(StringComparer.Ordinal);
            var tNew = new List<bool[]>(); // parallel: [newCat, newSub]
            var bOrder = new List<string>(); var bIdx = new Dictionary<string, int>(StringComparer.Ordinal);
            var bCnt = new Dictionary<string, int>(StringComparer.Ordinal);
            var bSure = new List<string>();
            var sb = new StringBuilder(); int n = 0, sure = 0;
            known.TryGetValue(cat, out var catHas);
            for (int i = 0; i < ps.Count; i++) {
                var p = ps[i]; if (p == null) continue;
                // Only products that belong to the requested source (whole category, or category
                // plus sub) are scored. Everything else is left out of rows, targets and brands
                // alike.
                if (!AcInSource(p, cat, sub, wholeOnly, known)) continue;
                var marks = new List<string>();
                string brand = AcBrandOf(p, extra, out bool brOk, marks);
                // local uploads are not in the upstream training set.
                // Try the user-uploaded map first, then fall back to the
                // bundled KB (which includes PIQUE / AHREN etc. brand map).
                string locBr = AcMappedBrand(map, p);
                // Brand precedence: the local uploaded map first, then a detected brand marked
                // sure, then the knowledge base only if detection was not sure.
                if (locBr.Length > 0) { brand = locBr; brOk = true; }
                else if (!brOk) {
                    string kbBr = KbBrandFor(p);
                    if (kbBr.Length > 0) { brand = kbBr; brOk = true; }
                }
                string target = "", sugSub = "";
                double conf = 0; bool newCat = false, newSub = false;
                string why = "";
                if (mode == "type") {
                    int tplLab = -1; if (model.SelfLab.TryGetValue(p.Id, out var tl)) tplLab = tl;
                    var ai = AcPredict(model, p, tplLab, marks);
                    if (ai != null) { target = ai.Cat; conf = ai.Conf; newCat = !known.ContainsKey(target);
                        sugSub = AcResolveSub(model, target, ai.Sub, known, out newSub); why = ai.Why; }
                    // KB override: when the store already SAYS where this product lives,
                    // the gestor's prior assignment wins over model+keyword inference.
                    var kbc = KbCatFor(p);
                    // The knowledge-base assignment replaces the model's guess completely,
                    // including the sub. Confidence is 0.99 for an existing category and 0.5 when
                    // the category would be new.
                    if (kbc != null) { target = kbc.C1; string ks = kbc.C2 ?? ""; sugSub = ks;
                        newCat = !known.ContainsKey(target);
                        // newSub is true only for a non-empty sub that the known set for that
                        // category does not already contain.
                        newSub = ks.Length > 0 && !(known.TryGetValue(target, out var kset) && kset != null && kset.Contains(ks));
                        conf = !newCat ? 0.99 : 0.5; why = ShellText.Tr("知识库：店员确认过", "Base: confirmado por el personal", "Base: confirmat pel personal"); }
                } else if (brand.Length > 0) {
                    target = cat; sugSub = brand; conf = brOk ? 0.9 : 0.3;
                    newCat = !known.ContainsKey(cat); newSub = catHas == null || !catHas.Contains(brand); why = brOk ? ShellText.Tr("牌子表", "Lista de marcas", "Llista de marques") : ShellText.Tr("可能是牌子", "Posible marca", "Possible marca");
                }
                // A brand SEEN among the products is always worth showing, known or not.
                int bi = -1;
                if (brand.Length > 0) {
                    if (!bIdx.TryGetValue(brand, out bi)) { bi = bOrder.Count; bOrder.Add(brand); bIdx[brand] = bi; if (brOk) bSure.Add(brand); }
                    bCnt.TryGetValue(brand, out var bc); bCnt[brand] = bc + 1;
                }
                int ti = -1;
                if (target.Length > 0) {
                    string tkey = target + "\t" + sugSub;
                    // Targets are deduplicated on "cat<TAB>sub". The flags of the first product
                    // that creates a key are the ones stored for that target.
                    if (!tIdx.TryGetValue(tkey, out ti)) { ti = targets.Count; targets.Add(tkey); tIdx[tkey] = ti; tNew.Add(new[] { newCat, (newSub && sugSub.Length > 0) }); }
                }
                // su garantia para esta propuesta (independiente de la regla con margen de la UI)
                if (conf >= AcSureConf) sure++;
                // lite mode: drop image url, nameZh and supplier from each row.
                if (n > 0) sb.Append(',');
                string img = lite ? "" : (p.Image ?? "");
                // Image URLs longer than 300 characters are dropped, which keeps large inline data
                // out of the row.
                if (img.Length > 300) img = "";
                sb.Append('[').Append(p.Id).Append(',').Append(JsonQuote(p.Uid ?? ""))
                  .Append(',').Append(JsonQuote(p.Barcode ?? ""))
                  .Append(',').Append(JsonQuote(AcName(p)))
                  .Append(',').Append(JsonQuote(lite ? "" : (p.NameZh ?? "")))
                  .Append(',').Append(JsonQuote(img))
                  .Append(',').Append(JsonQuote(p.Category ?? ""))
                  .Append(',').Append(JsonQuote(p.Sub ?? "")).Append(',').Append(ti)
                  .Append(',').Append(((int)Math.Round(conf * 100)).ToString(CultureInfo.InvariantCulture))
                  .Append(',').Append(bi).Append(',').Append(JsonQuote(why))
                  .Append(',').Append(NumInv(p.Price)).Append(',').Append(NumInv(p.StockShop)).Append(',').Append(JsonQuote(lite ? "" : (p.Supplier ?? "")))
                  .Append(']');
                n++;
            }
            var rs = new StringBuilder();
            rs.Append("{\"ok\":true,\"mode\":").Append(JsonQuote(mode));
            rs.Append(",\"cat\":").Append(JsonQuote(cat));
            rs.Append(",\"sub\":").Append(JsonQuote(sub));
            rs.Append(",\"n\":").Append(n);
            rs.Append(",\"sure\":").Append(sure);
            rs.Append(",\"sureConf\":").Append((int)Math.Round(AcSureConf * 100));
            rs.Append(",\"trained\":").Append(model.Trained);
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds. modelMs covers
            // knowledge-base loading, the snapshot and building the model.
            rs.Append(",\"ms\":").Append((DateTime.UtcNow.Ticks - t0) / 10000);
            rs.Append(",\"modelMs\":").Append((tModel - t0) / 10000);
            rs.Append(",\"cols\":[\"id\",\"uid\",\"barcode\",\"name\",\"nameZh\",\"image\",\"cat\",\"sub\",\"target\",\"conf\",\"brand\",\"why\",\"price\",\"stock\",\"supplier\"]");
            rs.Append(",\"targets\":[");
            for (int i = 0; i < targets.Count; i++) {
                if (i > 0) rs.Append(',');
                // Splitting on the tab recovers cat and sub; a target with an empty sub still
                // yields two parts.
                var tk = targets[i].Split(new[] { '\t' });
                rs.Append("{\"cat\":").Append(JsonQuote(tk[0])).Append(",\"sub\":").Append(JsonQuote(tk.Length > 1 ? tk[1] : ""))
                  .Append(",\"newCat\":").Append(tNew[i][0] ? "true" : "false")
                  .Append(",\"newSub\":").Append(tNew[i][1] ? "true" : "false").Append('}');
            }
            rs.Append("],\"brands\":[");
            for (int i = 0; i < bOrder.Count; i++) {
                if (i > 0) rs.Append(',');
                bCnt.TryGetValue(bOrder[i], out var bc);
                rs.Append("{\"name\":").Append(JsonQuote(bOrder[i])).Append(",\"n\":").Append(bc)
                  .Append(",\"sure\":").Append(bSure.Contains(bOrder[i]) ? "true" : "false").Append('}');
            }
            rs.Append("],\"rows\":[").Append(sb.ToString()).Append("]}");
            return Json(200, rs.ToString());
        }

        private HttpRes AcCounts(HttpReq req) {
            var catOrder = AcParseKnown(req.Body, out var raw);
            var ps = AcSnapshot();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int unassigned = 0;
            for (int i = 0; i < ps.Count; i++) {
                var p = ps[i]; if (p == null) continue;
                string pc = p.Category ?? "";
                // Products whose category is empty, "未分配" or not among the posted categories all
                // count as unassigned and get no sub key.
                if (pc.Length == 0 || pc == "未分配" || !catOrder.ContainsKey(pc)) { unassigned++; continue; }
                counts.TryGetValue(pc, out var c); counts[pc] = c + 1;
                // sub-key for sidebar panel rounds
                string ps2 = p.Sub ?? "";
                string key = pc + "\t" + ps2;
                // A per-sub counter is stored in the same map under "cat<TAB>sub" next to the
                // plain category count. Names cannot clash because keys with a tab never equal a
                // plain category name.
                counts.TryGetValue(key, out var c2); counts[key] = c2 + 1;
            }
            var rs = new StringBuilder();
            rs.Append("{\"ok\":true,\"total\":").Append(ps.Count).Append(",\"unassigned\":").Append(unassigned).Append(",\"counts\":{");
            bool first = true;
            foreach (var kv in counts) { if (!first) rs.Append(','); first = false; rs.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value); }
            rs.Append("}}");
            return Json(200, rs.ToString());
        }

        // AC: handler combinado brands.
        private HttpRes AcBrands(HttpReq req, bool list) {
            string whole = req.Path ?? "";
            var catOrder = AcParseKnown(req.Body, out var raw);
            var caps = new HashSet<string>(StringComparer.Ordinal);
            foreach (var k in catOrder.Keys) if (k != "未分配") caps.Add(k);
            var ps = AcSnapshot();
            AcManEnsure();
            var map = AcLoadBrandMap();
            var extra = AcExtraBrands(QueryVal(whole, "brands"));
            string inBrand = QueryVal(whole, "brand").Trim();
            string inCat = QueryVal(whole, "cat").Trim();
            int outOff = 0, outLim = 60;
            int.TryParse(QueryVal(whole, "offset"), out outOff);
            int.TryParse(QueryVal(whole, "limit"), out outLim);
            // Unparsable offset or limit become 0, which is then clamped: offset at least 0, and
            // limit 60 when below 1, capped at 400.
            if (outOff < 0) outOff = 0; if (outLim < 1) outLim = 60; if (outLim > 400) outLim = 400;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var sure = new HashSet<string>(StringComparer.Ordinal);
            var picked = new List<ProdLite>();
            for (int i = 0; i < ps.Count; i++) {
                var p = ps[i]; if (p == null) continue;
                if (inCat.Length > 0 && !AcInSource(p, inCat, "", true, catOrder)) continue;
                string brand = AcBrandOf(p, extra, out bool brOk, null);
                // AC: the user-uploaded map wins over the detected brand.
                string locBr0 = AcMappedBrand(map, p);
                if (locBr0.Length > 0) { brand = locBr0; brOk = true; }
                if (brand.Length == 0) continue;
                if (list) {
                    // Brand matching for the product list ignores case, whereas counting keys are
                    // case-sensitive.
                    if (string.Equals(brand, inBrand, StringComparison.OrdinalIgnoreCase)) picked.Add(p);
                } else {
                    counts.TryGetValue(brand, out var bc); counts[brand] = bc + 1;
                    if (brOk) sure.Add(brand);
                }
            }
            var rs = new StringBuilder();
            if (list) {
                rs.Append("{\"ok\":true,\"brand\":").Append(JsonQuote(inBrand)).Append(",\"total\":").Append(picked.Count).Append(",\"products\":[");
                // An offset past the end gives an empty page, while total still reports every
                // match.
                int lim = Math.Min(picked.Count, outOff + outLim);
                for (int i = outOff; i < lim; i++) { if (i > outOff) rs.Append(','); rs.Append(ProdLiteObjectJson(picked[i])); }
                rs.Append("]}");
            } else {
                var all = new List<KeyValuePair<string, int>>(counts);
                // Manually kept brands with no products are added with count 0 only in the
                // unfiltered view, so a category filter never lists brands that have no products
                // in it.
                if (inCat.Length == 0) {
                    var man = _acManNames;
                    if (man != null) {
                        foreach (var m in man) {
                            if (!counts.ContainsKey(m)) all.Add(new KeyValuePair<string, int>(m, 0));
                        }
                    }
                }
                // Sorted by count, highest first. List.Sort is not stable, so brands with equal
                // counts can come back in any order.
                all.Sort((x, y) => y.Value.CompareTo(x.Value));
                rs.Append("{\"ok\":true,\"brands\":[");
                for (int i = 0; i < all.Count; i++) {
                    if (i > 0) rs.Append(',');
                    rs.Append("{\"name\":").Append(JsonQuote(all[i].Key)).Append(",\"n\":").Append(all[i].Value);
                    rs.Append(",\"sure\":").Append(sure.Contains(all[i].Key) ? "true" : "false");
                    if (AcManHas(all[i].Key)) rs.Append(",\"man\":true");
                    rs.Append('}');
                }
                rs.Append("]}");
            }
            return Json(200, rs.ToString());
        }

        private string AcUndoFile() { return Path.Combine(StoreDir(), "autocls-undo.json"); }
        private string AcBrandFile(){ return Path.Combine(StoreDir(), "product-brands.txt"); }

        // The undo snapshot used to live in localStorage: the gestor who closes the
        // window discards it, AND its quota can overwrite the accumulated flow in
        // the same origin (Safari). The accumulated flow moved to the store file
        // first; the snapshot follows.
        private HttpRes AcUndoGet() {
            string f = AcUndoFile(); string s = "";
            try { if (File.Exists(f)) s = File.ReadAllText(f, Encoding.UTF8); } catch { }
            // A missing, unreadable or blank file is reported as JSON null, so the response stays
            // valid JSON.
            if (s.Trim().Length == 0) s = "null";
            return Json(200, "{\"ok\":true,\"undo\":" + s + "}");
        }
        private HttpRes AcUndoSave(byte[] body) {
            if (body == null || body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            string s = Encoding.UTF8.GetString(body).Trim();
            // Only an object or the literal null is accepted. Anything else is rejected before it
            // can overwrite the snapshot.
            if (!s.StartsWith("{", StringComparison.Ordinal) && s != "null")
                return Json(400, "{\"ok\":false,\"error\":\"json\"}");
            try { Directory.CreateDirectory(StoreDir()); } catch { }
            WriteAtomic(AcUndoFile(), Encoding.UTF8.GetBytes(s));
            return Json(200, "{\"ok\":true}");
        }
        // AC: productos-marcas.txt es el mapa LOCAL que el propio modal ofrece
        // ("pon aquí tus propias marcas", con ejemplo). Su marca manda sobre la
        // detectada. Caché por sello de fichero para no re-leer en cada tanda.
        private Dictionary<string, int> AcLoadBrandMap() {
            string f = AcBrandFile(); long stamp = 0;
            try { if (File.Exists(f)) stamp = File.GetLastWriteTimeUtc(f).Ticks ^ new FileInfo(f).Length; } catch { }
            lock (_acBrandLock) {
                // Reuses the cached map only when the file stamp (write time XOR length) matches;
                // a missing file gives stamp 0, so a cleared cache is rebuilt even then.
                if (_acBrandCache != null && stamp == _acBrandStamp) return _acBrandCache;
                var m = new Dictionary<string, int>(StringComparer.Ordinal);
                // Leída UNA vez: es el mapa entero (puede pesar megas) y se llama por tanda.
                var bnames = new List<string>();
                var bidx = new Dictionary<string, int>(StringComparer.Ordinal);
                try {
                    if (File.Exists(f))
                        foreach (string ln in File.ReadAllLines(f, Encoding.UTF8)) {
                            string[] c2 = ln.Split(new[] { '\t' });
                            if (c2.Length < 4) continue;
                            string br = c2[3].Trim();
                            for (int off = 0; off < 3; off++) {
                                string k = c2[off].Trim();
                                // Empty cells and "0" are skipped, so a row that leaves a column
                                // blank or zeroed maps nothing through that column.
                                if (k.Length == 0 || k == "0") continue;
                                // Keys carry the column offset as a prefix ("0:" id, "1:" uid,
                                // "2:" third column), so equal text in different columns never
                                // collides. For example, id 42 and a uid "42" become "0:42" and
                                // "1:42".
                                k = off + ":" + k;
                                // A row with an empty brand column removes any earlier mapping for
                                // that key instead of storing an empty brand.
                                if (br.Length == 0) { m.Remove(k); continue; }
                                // ~100.000 líneas pueden traer ~5.000 marcas: guardar el texto
                                // por cada producto son 250k strings. Marca única + índice.
                                if (!bidx.TryGetValue(br, out int bi)) { bi = bnames.Count; bnames.Add(br); bidx[br] = bi; }
                                m[k] = bi;
                            }
                        }
                } catch { }
                _acBrandCache = m; _acBrandNames = bnames; _acBrandStamp = stamp;
                return m;
            }
        }
        private string AcMappedBrand(Dictionary<string, int> map, ProdLite p) {
            if (map == null || map.Count == 0 || p == null) return "";
            // Uid is checked before the numeric id, so when both are mapped to different brands,
            // the uid row decides. The returned index points into _acBrandNames, which is replaced
            // together with the cache under the same lock.
            lock (_acBrandLock) {
                // Map and name list are read as one pair, so an index always matches its list.
                if (_acBrandCache != null) map = _acBrandCache;
                var names = _acBrandNames;
                if ((p.Uid ?? "").Length > 0 && map.TryGetValue("1:" + p.Uid, out int i)) return names[i];
                if (            map.TryGetValue("0:" + p.Id.ToString(CultureInfo.InvariantCulture), out i)) return names[i];
            }
            return "";
        }
        private HttpRes AcBrandSet(byte[] body) {
            if (body == null || body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            string s = Encoding.UTF8.GetString(body);
            var keep = new StringBuilder();
            int n = 0;
            foreach (string raw in s.Split(new[] { '\n' })) {
                string ln = raw.TrimEnd('\r');
                string[] c2 = ln.Split(new[] { '\t' });
                if (c2.Length < 4) continue;
                keep.Append(c2[0].Trim()).Append('\t').Append(c2[1].Trim()).Append('\t').Append(c2[2].Trim()).Append('\t').Append(c2[3].Trim()).Append('\n');
                n++;
            }
            if (n == 0) return Json(400, "{\"ok\":false,\"error\":\"rows\"}");
            // Read the file bytes ONCE under the brand mutex, then write atomically.
            lock (_acBrandLock) {
                string bf = AcBrandFile();
                byte[] reqBytes = { };
                try { if (File.Exists(bf)) reqBytes = File.ReadAllBytes(bf); } catch { }
                byte[] newChunk = Encoding.UTF8.GetBytes(keep.ToString());
                // New rows are appended after the existing bytes. AcLoadBrandMap reads lines in
                // order and later rows overwrite earlier keys, so the newest upload for an id or
                // uid wins.
                var combined = new byte[reqBytes.Length + newChunk.Length];
                Buffer.BlockCopy(reqBytes, 0, combined, 0, reqBytes.Length);
                Buffer.BlockCopy(newChunk, 0, combined, reqBytes.Length, newChunk.Length);
                try { Directory.CreateDirectory(StoreDir()); } catch { }
                WriteAtomic(bf, combined);
                // Setting the stamp to -1 makes the next AcLoadBrandMap miss the cache and re-read
                // the file just written, because a real stamp is 0 or comes from the write time
                // and length.
                _acBrandStamp = -1;
            }
            // The knowledge base receives the raw request lines, including rows that were skipped
            // above.
            try { var lines = s.Split(new[] { '\n' }); KbNoteBrandSet(lines); } catch { }
            return Json(200, "{\"ok\":true,\"n\":" + n + "}");
        }

        // AC: true when the lexical target's second cat is the seasonal template
        // cat "节日季节" and the store already carries that cat.
        private static bool AcLexOldTplCat(AcModel m, AcLexTarget t) {
            if (m == null || t == null || t.Cats == null || t.Cats.Length < 2) return false;
            if (!string.Equals(t.Cats[1], "节日季节", StringComparison.Ordinal)) return false;
            return AcStoreHasCat(m, "节日季节");
        }

        // AC: backend switch. False when the shop settings turn autoClsEnabled off.
        // The decision is cached until the settings file changes (last write time
        // and size); with no file the effective default applies.
        private bool AcSwitchOn() {
            try {
                var fi = new FileInfo(ShopSettingsFile());
                // Missing on disk but still known to the store after a cached read:
                // keep the cached switch.
                if (!fi.Exists && _acSwStamp != 0 && StoreFile.Exists(fi.FullName)) return _acSwOn;
                if (!fi.Exists) return IndEffBool("autoClsEnabled", true);
                // Length is shifted left by 20 bits before the XOR so that size changes also alter
                // the stamp's high bits. This makes a changed file less likely to keep the same
                // stamp.
                long stamp = fi.LastWriteTimeUtc.Ticks ^ (fi.Length << 20);
                lock (_acSwLock) {
                    if (stamp == _acSwStamp) return _acSwOn;
                    string s = File.ReadAllText(fi.FullName, Encoding.UTF8);
                    string raw = IndSsGetRaw(s, "autoClsEnabled");
                    // Only the literal "false" (after trimming) turns the switch off. Any other
                    // value keeps it on, and a missing key uses the effective default (true).
                    _acSwOn = raw == null ? IndEffBool("autoClsEnabled", true) : raw.Trim() != "false";
                    _acSwStamp = stamp;
                    return _acSwOn;
                }
            } catch { return _acSwOn; }
        }
        // AC: model path: app root, base dir, parent of base dir; in test mode the env path goes first.
        private string AiModelPath() {
            var cands = new List<string>();
            try { cands.Add(Path.Combine(AppRoot(), Path.Combine("ai", "torrelor-cat-v1.bin"))); } catch { }
            try { cands.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("ai", "torrelor-cat-v1.bin"))); } catch { }
            try { cands.Add(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("..", Path.Combine("ai", "torrelor-cat-v1.bin"))))); } catch { }
            // In test mode the environment path is tried first, ahead of the bundled locations.
            if (TestMode.On) { var env = Environment.GetEnvironmentVariable("TORRELOR_TEST_AI_MODEL"); if (!string.IsNullOrEmpty(env)) cands.Insert(0, env); }
            for (int i = 0; i < cands.Count; i++) { try { if (File.Exists(cands[i])) return cands[i]; } catch { } }
            // When no candidate exists, the first candidate is still returned, so the caller gets
            // a concrete path to report. Callers must check File.Exists themselves.
            return cands.Count > 0 ? cands[0] : "";
        }
        // AC: lazy load of the model; the first successful load is kept.
        private AiCatModel AiGetModel(out string err) {
            err = "";
            // Fast path: once a model is loaded, it is returned without touching the disk again.
            lock (_aiLock) { if (_aiModel != null) { AiArmDrop(); return _aiModel; } }
            string mp = AiModelPath();
            if (mp.Length == 0 || !File.Exists(mp)) { err = "ai_model_missing"; lock (_aiLock) _aiModelErr = err; return null; }
            long t0 = DateTime.UtcNow.Ticks;
            AiCatModel m;
            try { m = AiCatModel.Load(mp); }
            catch (Exception ex) { err = "ai_model_bad"; lock (_aiLock) _aiModelErr = err + ":" + ex.Message; try { BootLog.Mark("ai model load failed " + ex.Message); } catch { } return null; }
            lock (_aiLock) {
                // Two threads may load the model at the same time. Only the first one to reach
                // this lock stores its model and its load time; the other's copy is discarded, and
                // both return the stored instance.
                if (_aiModel == null) { _aiModel = m; _aiLoadMs = (DateTime.UtcNow.Ticks - t0) / 10000; }
                _aiModelErr = ""; AiArmDrop(); return _aiModel;
            }
        }
    }
}
