/*
 * Predicts a product's category and sub-category from a trained model's feature counts and from
 * dictionary matches, and answers the auto-classification HTTP actions. AcPredict scores
 * categories from feature evidence, optionally leaving out the product's own label, then adds
 * dictionary phrase, single-word and Chinese-substring votes through AcLexVote and AcLexCat. It
 * then picks a sub-category inside the winning category. AcGetModel allows one build at a time and
 * reuses a cached model keyed by revision plus the sorted known-category list for up to five
 * minutes. A timer clears that cache ten minutes after each publish. HandleAutoCls dispatches on
 * the "action" query value, checks the auto-classification switch first, and runs heavy work on
 * below-normal-priority threads that the request thread joins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Returns null when nothing scored or when the main evidence is under 0.3. Main evidence
        /// is non-supplier feature weight plus dictionary weight. Otherwise Conf is the winning
        /// score divided by (wsum + AcC0), so it stays below 1 even when a single category holds
        /// all the weight.
        /// </summary>
        static AcPred AcPredict(AcModel m, ProdLite p, int selfLab, List<string> brandToks)
        {
            AcPred r = new AcPred();
            List<AcFeat> feats = AcFeatures(p, brandToks);

            // 自证排除（留一法）：selfLab ≥ 0 时，从它自己贡献的那一格计数里扣一
            int selfCat = selfLab >= 0 ? m.LabCat[selfLab] : -1;
            // wsum collects every vote's weight and becomes the confidence denominator. main
            // leaves out supplier-only "S:" features, so a supplier match alone cannot pass the
            // 0.3 threshold. body keeps the key of the strongest single feature for the
            // explanation text.
            double wsum = 0, main = 0;
            string body = "";
            double bestw = 0;
            Dictionary<string, double> score = new Dictionary<string, double>(StringComparer.Ordinal);
            for (int fi = 0; fi < feats.Count; fi++)
            {
                Dictionary<int, int> pair;
                if (!m.FCat.TryGetValue(feats[fi].Key, out pair)) continue;
                double nj = 0, maxn = 0;
                foreach (KeyValuePair<int, int> kv in pair)
                {
                    // Leave-one-out: the product's own category count drops by one, so a feature
                    // seen only on this product adds nothing to its own prediction.
                    double e = kv.Value - (kv.Key == selfCat ? 1 : 0);
                    if (e <= 0) continue;
                    nj += e; if (e > maxn) maxn = e;
                }
                if (nj <= 0) continue;
                // ni is the share held by the dominant category. With counts {A:6, B:2}, nj=8 and
                // ni=0.75.
                double ni = maxn / nj;
                // Weight grows with sample size and drops sharply for mixed features. For W=1 and
                // counts {A:6, B:2}: (1-e^(-8/3))·0.75² ≈ 0.93·0.5625 ≈ 0.52, split as A +0.39 and
                // B +0.13.
                double ef = feats[fi].W * (1 - Math.Exp(-nj / 3.0)) * Math.Pow(ni, 2);
                if (ef <= 0) continue;
                foreach (KeyValuePair<int, int> kv in pair)
                {
                    double e = kv.Value - (kv.Key == selfCat ? 1 : 0);
                    if (e <= 0) continue;
                    string cat = m.Cats[kv.Key];
                    double cur; score.TryGetValue(cat, out cur);
                    score[cat] = cur + ef * e / nj;
                }
                wsum += ef;
                if (!feats[fi].Key.StartsWith("S:", StringComparison.Ordinal)) main += ef;
                if (ef > bestw) { bestw = ef; body = feats[fi].Key; }
            }

            // 词典匹配：先试词组，未成词组再用单词
            AcLex lex = AcGetLex();
            List<string> tok = AcCore(AcName(p));
            if (brandToks != null && brandToks.Count > 0)
            {
                // 去掉品牌词
                List<string> stripped = new List<string>();
                // Brand words are dropped so they do not act as product words. If the name holds
                // nothing but brand words, the full token list is kept.
                for (int i = 0; i < tok.Count; i++) if (!brandToks.Contains(tok[i])) stripped.Add(tok[i]);
                if (stripped.Count > 0) tok = stripped;
            }
            List<string> key = new List<string>();
            for (int i = 0; i < tok.Count; i++) key.Add(AcStem(tok[i]));
            // Dictionary votes shrink as feature evidence grows. wsum=0 gives a factor of 2 and
            // wsum=3 gives 0.5, so the dictionary matters most when the model knows little.
            double scSum = 2.0 / (1.0 + wsum);                   // 叠加词典投票时尺度修正
            AcLexTarget ltChosen = null; double ltBestW = 0;
            string ltBody = "";
            // Only the first six stems are checked, and the first word weighs more. A single-word
            // lookup runs only when no phrase completed at that position.
            for (int s = 0; s < key.Count && s < 6; s++)
            {
                string w = key[s];
                bool paired = false;
                List<KeyValuePair<string, AcLexTarget>> ps;
                if (lex.Phrase.TryGetValue(w, out ps))
                {
                    for (int i = 0; i < ps.Count; i++)
                    {
                        // The partner word must appear after position s and at most four positions
                        // later. For example, s=1 accepts j from 2 to 5.
                        int j = key.IndexOf(ps[i].Key, s + 1);   // 须在其后 4 个词以内
                        if (j < 0 || j > s + 4) continue;
                        double ew = (s == 0) ? 4.0 : AcC0;
                        AcLexVote(m, score, ref wsum, ps[i].Value, ew * scSum);
                        main += ew * scSum;
                        if (ew > ltBestW) { ltBestW = ew; ltChosen = ps[i].Value; ltBody = w + " " + ps[i].Key; }
                        paired = true;
                    }
                }
                if (!paired)
                {
                    List<AcLexTarget> ss;
                    if (lex.Single.TryGetValue(w, out ss))
                    {
                        for (int i = 0; i < ss.Count; i++)
                        {
                            double ew = (s == 0) ? 3.0 : 1.0;
                            AcLexVote(m, score, ref wsum, ss[i], ew * scSum);
                            main += ew * scSum;
                            if (ew > ltBestW) { ltBestW = ew; ltChosen = ss[i]; ltBody = w; }
                        }
                    }
                }
            }
            // 中文名子串匹配，最多取 3 条
            string zh = (p.NameZh ?? "") + " " + (p.Name ?? "");
            int zn = 0;
            for (int i = 0; i < lex.Zh.Count && zn < 3; i++)
            {
                KeyValuePair<string, AcLexTarget> kvz = lex.Zh[i];
                string zk = kvz.Key;
                if (zh.IndexOf(zk, StringComparison.Ordinal) < 0) continue;
                // Keys of two or more characters count more than single-character keys, which
                // match by chance more easily.
                double ew = (zk.Length >= 2 ? 2.5 : 1.2);
                // The scale factor is floored at 1 here, so Chinese hits are never damped by
                // strong feature evidence. main still adds the unscaled weight.
                AcLexVote(m, score, ref wsum, kvz.Value, ew * Math.Max(scSum, 1.0));
                main += ew;
                if (ew > ltBestW) { ltBestW = ew; ltChosen = kvz.Value; ltBody = zk; }
                zn++;
                // 避免重叠计票
                zh = zh.Replace(zk, " ");
            }
            if (score.Count == 0 || main < 0.3) return null;
            // On equal scores, the first category met in the dictionary's enumeration is kept.
            string bc = ""; double bv = -1;
            foreach (KeyValuePair<string, double> kv in score)
                if (kv.Value > bv) { bv = kv.Value; bc = kv.Key; }
            r.Cat = bc;
            r.Conf = wsum > 0 ? (bv / (wsum + AcC0)) : 0;
            r.Why = body.Length > 0 ? AcWhy(body) : (ltBody.Length > 0 ? ShellText.Tr("词典:", "Diccionario:", "Diccionari:") + ltBody : "");
            // A dictionary hit replaces the feature explanation when the strongest feature weighed
            // under 0.5.
            if (bestw < 0.5 && ltBody.Length > 0)
                r.Why = ShellText.Tr("词典:", "Diccionario:", "Diccionari:") + ltBody;

            // 在选定品类内决定子类：词典命中且标注证据不足时用词典的子类
            Dictionary<string, double> subScore = new Dictionary<string, double>(StringComparer.Ordinal);
            double sw = 0;
            int catId;
            // Sub-category scoring uses label counts only for labels inside the chosen category,
            // again leaving out selfLab. Unlike the category step, it applies no purity factor.
            if (m.CatIdx.TryGetValue(bc, out catId))
            {
                for (int fi = 0; fi < feats.Count; fi++)
                {
                    Dictionary<int, int> pair;
                    if (!m.FLab.TryGetValue(feats[fi].Key, out pair)) continue;
                    double nj = 0;
                    foreach (KeyValuePair<int, int> kv in pair)
                        if (m.LabCat[kv.Key] == catId) { double e = kv.Value - (kv.Key == selfLab ? 1 : 0); if (e > 0) nj += e; }
                    if (nj <= 0) continue;
                    double ef = feats[fi].W * (1 - Math.Exp(-nj / 3.0));
                    foreach (KeyValuePair<int, int> kv in pair)
                    {
                        if (m.LabCat[kv.Key] != catId) continue;
                        double t = kv.Value - (kv.Key == selfLab ? 1 : 0);
                        if (t <= 0) continue;
                        string sb = m.LabSub[kv.Key];
                        double cur; subScore.TryGetValue(sb, out cur);
                        subScore[sb] = cur + ef * t / nj;
                    }
                    sw += ef;
                }
            }
            // The dictionary's sub-category wins when its target maps to the chosen category and
            // label evidence is weak (sw < 2). Its candidate list is stored with a \x01 prefix and
            // "|" separators so that AcResolveSub can pick one later.
            if (ltChosen != null && AcLexCat(m, ltChosen) == bc && sw < 2.0)
            {
                r.Sub = ltChosen.Subs.Length > 0 ? "\x01" + string.Join("|", ltChosen.Subs) : "";
                r.SubConf = PfYunMin;
                r.FromLex = true;
            }
            else if (subScore.Count > 0)
            {
                string sb2 = ""; double bv2 = -1;
                foreach (KeyValuePair<string, double> kv in subScore)
                    if (kv.Value > bv2) { bv2 = kv.Value; sb2 = kv.Key; }
                // The best sub must hold at least half the label weight. For example, sw=2 and
                // best=0.8 gives 0.4, so Sub stays empty.
                r.SubConf = sw > 0 ? bv2 / sw : 0;
                r.Sub = r.SubConf >= 0.5 ? sb2 : "";
            }
            return r;
        }

        // 把主证据的特征键转成显示用的理由文本
        static string AcWhy(string f)
        {
            // For "SH:" keys, the text after the first '|' is shown; without a '|', the text after
            // the prefix is shown.
            if (f.StartsWith("SH:", StringComparison.Ordinal))
            {
                int p = f.IndexOf('|');
                return ShellText.Tr("同供应商:", "Mismo proveedor:", "Mateix proveïdor:") + (p > 0 ? f.Substring(p + 1) : f.Substring(3));
            }
            if (f.StartsWith("H:", StringComparison.Ordinal)) return ShellText.Tr("货品词:", "Tipo de artículo:", "Tipus d'article:") + f.Substring(2);
            // Phrase keys join their words with underscores, which are turned back into spaces for
            // display.
            if (f.StartsWith("B:", StringComparison.Ordinal)) return ShellText.Tr("词组:", "Expresión:", "Expressió:") + f.Substring(2).Replace('_', ' ');
            if (f.StartsWith("D:", StringComparison.Ordinal)) return ShellText.Tr("用途:", "Uso:", "Ús:") + f.Substring(2);
            if (f.StartsWith("T:", StringComparison.Ordinal)) return ShellText.Tr("名称词:", "Palabra del nombre:", "Paraula del nom:") + f.Substring(2);
            if (f.StartsWith("Z:", StringComparison.Ordinal)) return ShellText.Tr("中文名:", "Nombre en chino:", "Nom en xinès:") + f.Substring(2);
            if (f.StartsWith("S:", StringComparison.Ordinal)) return ShellText.Tr("供应商:", "Proveedor:", "Proveïdor:") + f.Substring(2);
            // Keys with no known prefix are shown unchanged.
            return f;
        }

        // 词典投票：额外体系的目标在模型未见过该品类时降权
        static void AcLexVote(AcModel m, Dictionary<string, double> score, ref double wsum, AcLexTarget t, double w)
        {
            string cat = AcLexCat(m, t);
            // A target from the extra dictionary is scaled by AcLexExtraK only when the model has
            // been trained, the store lacks its category, and AcLexOldTplCat rejects it.
            if (t.Extra && m != null && m.Trained > 0 && !AcStoreHasCat(m, t.Cat) && !AcLexOldTplCat(m, t)) w *= AcLexExtraK;
            double cur; score.TryGetValue(cat, out cur);
            // The vote also raises wsum, so dictionary weight lowers the share of every other
            // category in Conf.
            score[cat] = cur + w; wsum += w;
        }
        // 多品类目标：优先取模型中已有的品类，其次取已知品类，否则 t.Cat
        static string AcLexCat(AcModel m, AcLexTarget t)
        {
            string[] cs = t.Cats;
            // Single-category targets, or calls with no model, skip the search and use t.Cat.
            if (cs == null || cs.Length <= 1 || m == null) return t.Cat;
            // Candidates are tried in array order: first one the model has trained on, then one
            // listed as known.
            for (int i = 0; i < cs.Length; i++)
                if (cs[i].Length > 0 && m.CatIdx.ContainsKey(cs[i])) return cs[i];
            if (m.Known != null)
                for (int i = 0; i < cs.Length; i++)
                    if (cs[i].Length > 0 && m.Known.Contains(cs[i])) return cs[i];
            return t.Cat;
        }
        static bool AcStoreHasCat(AcModel m, string cat)
        {
            if (string.IsNullOrEmpty(cat)) return false;
            return m.CatIdx.ContainsKey(cat) || (m.Known != null && m.Known.Contains(cat));
        }

        // 把子类说明解析成具体子类：以 \x01 开头的是候选列表，取已知且标注最多的一个；
        // 都不认识时取第一个并标记为新子类
        static string AcResolveSub(AcModel m, string cat, string subSpec, Dictionary<string, HashSet<string>> known,
            out bool isNew)
        {
            isNew = false;
            if (string.IsNullOrEmpty(subSpec)) return "";
            HashSet<string> s0;
            // A plain spec is returned as is. It is flagged new when its category has no known set
            // or the set lacks it.
            if (subSpec[0] != 1) { isNew = !known.TryGetValue(cat, out s0) || !s0.Contains(subSpec); return subSpec; }
            string[] ss = subSpec.Substring(1).Split('|');
            HashSet<string> known2; known.TryGetValue(cat, out known2);
            string bestv = ""; int bestn = -1;
            for (int i = 0; i < ss.Length; i++)
            {
                string s = ss[i];
                // Candidates outside the category's known set are ignored, however many labels
                // they have.
                if (s.Length == 0 || known2 == null || !known2.Contains(s)) continue;
                int labId;
                int n = 0;
                // A known candidate with no label keeps n=0, which still beats the starting -1, so
                // it can be chosen.
                if (m.LabIdx.TryGetValue(cat + "\t" + s, out labId)) m.LabN.TryGetValue(labId, out n);
                if (n > bestn) { bestn = n; bestv = s; }
            }
            if (bestv.Length > 0) return bestv;
            if (ss.Length == 0 || ss[0].Length == 0) return "";
            // When no candidate is known, the first one is returned as a new sub-category. An
            // empty first entry yields "".
            isNew = true; return ss[0];
        }

        /// <summary>
        /// Concurrent callers wait on the gate, so a caller that arrives during a build usually
        /// finds the fresh model in the cache.
        /// </summary>
        AcModel AcGetModel(List<ProdLite> snap, HashSet<string> known)
        {
            // 同一时刻只建一个模型
            lock (_acBuildGate)
            {
                return AcGetModelGated(snap, known);
            }
        }

        AcModel AcGetModelGated(List<ProdLite> snap, HashSet<string> known)
        {
            string rev = AcRev();
            List<string> ko = new List<string>(known); ko.Sort(StringComparer.Ordinal);
            // The known list is sorted before joining, so the same set in any order gives the same
            // key.
            string verKey = rev + "\n" + string.Join("\t", ko.ToArray());
            lock (_acLock)
            {
                if (_acModel != null && _acModelKey == verKey
                    && (DateTime.UtcNow.Ticks - _acModel.BuiltTicks) < TimeSpan.FromMinutes(5).Ticks)
                    return _acModel;
            }
            // 在低优先级后台线程上建模型
            AcModel built = null;
            Exception err = null;
            // The caller still blocks on Join, so this thread only lowers the build's priority.
            // Exceptions are captured and rethrown on the calling thread.
            Thread th = new Thread(() => { try { built = AcBuild(snap, known, null); } catch (Exception e) { err = e; } });
            th.IsBackground = true; th.Priority = ThreadPriority.BelowNormal;
            th.Name = "TORRELOR-AUTOCLS";
            th.Start(); th.Join();
            // A null result with no captured exception becomes a generic failure.
            if (built == null) throw err ?? new Exception("autocls build failed");
            built.Rev = rev;
            // The timestamp is taken after the build finishes, so the five-minute reuse window
            // starts then.
            built.BuiltTicks = DateTime.UtcNow.Ticks;
            // 发布模型，10 分钟后自动丢弃缓存
            lock (_acLock) { _acModel = built; _acModelKey = verKey; try { if (_acDropTimer != null) _acDropTimer.Dispose(); _acDropTimer = new System.Threading.Timer(_ => { lock (_acLock) { _acModel = null; _acModelKey = ""; } }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMilliseconds(-1)); } catch { } }
            return built;
        }

        // 解析 "品类\t子类\t子类..." 的逐行文本，得到 {品类 -> 子类集合} 及品类顺序
        static Dictionary<string, HashSet<string>> AcParseKnown(byte[] body, out List<string> order)
        {
            order = new List<string>();
            Dictionary<string, HashSet<string>> known = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            if (body == null || body.Length == 0) return known;
            string txt = Encoding.UTF8.GetString(body);
            foreach (string raw in txt.Split('\n'))
            {
                // Splitting on '\n' and trimming '\r' accepts both LF and CRLF text. Blank lines
                // and lines with an empty first field are skipped.
                string ln = raw.TrimEnd('\r'); if (ln.Length == 0) continue;
                string[] f = ln.Split('\t');
                string cat = f[0].Trim();
                if (cat.Length == 0) continue;
                HashSet<string> set;
                // Repeated category lines merge into one set. order records only the first
                // appearance.
                if (!known.TryGetValue(cat, out set)) { set = new HashSet<string>(StringComparer.Ordinal); known[cat] = set; order.Add(cat); }
                for (int i = 1; i < f.Length; i++) if (f[i].Trim().Length > 0) set.Add(f[i].Trim());
            }
            return known;
        }

        // 商品是否属于给定的来源品类/子类（"未分配" 与 "-" 另行判断）
        static bool AcInSource(ProdLite p, string cat, string sub, bool anySub, Dictionary<string, HashSet<string>> known)
        {
            string pc = p.Category ?? "";
            // The 未分配 source matches products with no category, the literal 未分配, or any category
            // missing from known.
            if (cat == "未分配")
                return pc.Length == 0 || pc == "未分配" || !known.ContainsKey(pc);
            if (pc != cat) return false;
            if (anySub) return true;
            string ss = p.Sub ?? "";
            // Sub "-" matches products with an empty sub or a sub that the category's known set
            // does not list.
            if (sub == "-") { HashSet<string> set; return ss.Length == 0 || !known.TryGetValue(cat, out set) || !set.Contains(ss); }
            return ss == sub;
        }

        HttpRes HandleAutoCls(HttpReq req, string method, bool loop)
        {
            string q = req.Path ?? "";
            string act = QueryVal(q, "action");
            // A request with no action is treated as "suggest".
            if (act.Length == 0) act = "suggest";

            // 自动分类开关关闭时，只透出开关状态
            if (act == "state") return Json(200, "{\"ok\":true,\"on\":" + (AcSwitchOn() ? "true" : "false") + "}");
            // When the switch is off, these actions get an autocls_off reply with status 200
            // instead of an error status.
            if (act == "suggest" || act == "counts" || act == "undo-get" || act == "undo-save" || act == "brand-set")
                if (!AcSwitchOn()) return Json(200, "{\"ok\":false,\"error\":\"autocls_off\",\"on\":false}");

            if (act.StartsWith("ai-", StringComparison.Ordinal))
            {
                // ai-info answers even when the switch is off. Other ai- actions are refused.
                if (act != "ai-info" && !AcSwitchOn())
                    return Json(200, "{\"ok\":false,\"error\":\"autocls_off\",\"on\":false}");
                try { return AiHandle(req, act, method); } catch (Exception ax) { return Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ax.Message) + "}"); }
            }
            try
            {
                // suggest goes through HaiLowPri, while the brand listings use AcLowPri below.
                if (act == "suggest") return HaiLowPri(new AcWork(() => AcSuggest(req)));
                if (act == "counts") return AcCounts(req);
                if (act == "brands") return AcLowPri(new AcWork(() => AcBrands(req, false)));
                if (act == "brandlist") return AcLowPri(new AcWork(() => AcBrands(req, true)));
                if (act == "undo-get") return AcUndoGet();
                // State-changing actions accept POST only and answer 405 otherwise.
                if (act == "undo-save") { if (method != "POST") return Json(405, "{\"ok\":false}"); return AcUndoSave(req.Body); }
                if (act == "brand-set") { if (method != "POST") return Json(405, "{\"ok\":false}"); return AcBrandSet(req.Body); }
            }
            catch (Exception ex) { return Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}"); }
            // Any action not matched above gets a 400 response.
            return Json(400, "{\"ok\":false,\"error\":\"action\"}");
        }

        // 在低优先级后台线程上执行请求并等待结果
        HttpRes AcLowPri(AcWork work)
        {
            HttpRes res = null; Exception err = null;
            Thread th = new Thread(() => { try { res = work(); } catch (Exception e) { err = e; } });
            th.IsBackground = true; th.Priority = ThreadPriority.BelowNormal;
            th.Name = "TORRELOR-AUTOCLS-REQ";
            th.Start(); th.Join();
            // As in the model build, a null response with no exception turns into a generic
            // exception. HandleAutoCls's catch then reports it as a 500.
            if (res == null) throw err ?? new Exception("autocls");
            return res;
        }
    }
}
