/*
 * Builds and queries an in-memory word index over product names for product search. AiqAddLocked
 * splits each product's names with AiqTokens, registers tokens through AiqTokIdx and appends the
 * product's slot to each token's posting list. AiqSealLocked sorts the token list so prefix
 * lookups can binary-search it. A query goes through AiqBuild into terms; AiqFindLocked expands
 * each term with AiqTermToks, counts per slot how many terms it matched, and ranks the survivors
 * by AiqNameScore. AiqSoldTieOrder can then reorder equal scores by sales. The index in _aiq is
 * used under _prodIdxLock, and the supplier map _aiqSupNames is swapped whole by AiqSupRefresh
 * when suppliers.json changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- AIQ: word index of the product names for /api/products search ----
        // Tokens are folded (AiqFold) runs of letters or digits, and single CJK characters with
        // their pairs. Every product gets a slot; Post[token] lists the slots holding it. A
        // product's supplier is indexed as AiqSupMark + the folded supplier, so a query word
        // naming a supplier finds its products. Stems drop Spanish plural endings. A product that
        // changes gets a new slot and its old slot is emptied.

        /// <summary>Write stamp of suppliers.json when _aiqSupNames was built.</summary>
        private static long _aiqSupStamp;

        /// <summary>
        /// A CJK first character gives 'C'; otherwise any digit plus any non-digit gives 'M',
        /// digits only 'D', and anything else 'L'. Empty or null gives ' '.
        /// </summary>
        private static char AiqKindOf(string t)
        {
            if (string.IsNullOrEmpty(t)) return ' ';
            if (AiqIsCjk(t[0])) return 'C';
            bool dig = false, let = false;
            for (int i = 0; i < t.Length; i++) { if (AiqIsDigit(t[i])) dig = true; else let = true; }
            return dig && let ? 'M' : (dig ? 'D' : 'L');
        }

        /// <summary>"manzanas" → "manzana", "limones" → "limon"; other tokens are their own stem.</summary>
        private static string AiqStem(string t)
        {
            // Only all-letter tokens are cut, so codes and numbers stay whole; a null token comes
            // back as "".
            if (string.IsNullOrEmpty(t) || !AiqAllLetters(t)) return t ?? "";
            // The "es" rule runs first, so "limones" loses both letters; the length guards leave
            // short words such as "gas" or "mes" uncut.
            if (t.Length > 4 && t.EndsWith("es", StringComparison.Ordinal)) return t.Substring(0, t.Length - 2);
            if (t.Length > 3 && t.EndsWith("s", StringComparison.Ordinal)) return t.Substring(0, t.Length - 1);
            return t;
        }

        /// <summary>The AIQ tokens of a text, folded and without repeats.</summary>
        private static void AiqTokens(string s, List<string> outList)
        {
            outList.Clear();
            string f = AiqFold(s);
            if (f.Length == 0) return;
            StringBuilder run = new StringBuilder();
            int kind = 0; // 1 letters, 2 digits
            char prevCjk = '\0';
            // The loop runs one step past the end with a space sentinel, so the last run is
            // flushed by the same code as the others.
            for (int i = 0; i <= f.Length; i++)
            {
                char c = i < f.Length ? f[i] : ' ';
                // A letter after digits, or the reverse, ends the run: "500g" gives "500" and then
                // "g".
                int k = AiqIsLetter(c) ? 1 : (AiqIsDigit(c) ? 2 : 0);
                if (k != 0 && (kind == 0 || k == kind))
                {
                    run.Append(c); kind = k; prevCjk = '\0';
                    continue;
                }
                if (run.Length > 0) { AiqAddTok(outList, run.ToString()); run.Length = 0; }
                if (k != 0) { run.Append(c); kind = k; prevCjk = '\0'; continue; }
                kind = 0;
                // Each CJK character is a token, and each pair of adjacent ones is a further
                // token: three characters ABC give A, B, AB, C, BC. Any other character resets
                // prevCjk, so pairs never span a gap.
                if (AiqIsCjk(c))
                {
                    AiqAddTok(outList, c.ToString());
                    if (prevCjk != '\0') AiqAddTok(outList, new string(new char[] { prevCjk, c }));
                    prevCjk = c;
                }
                else prevCjk = '\0';
            }
        }

        private void AiqResetLocked()
        {
            _aiq = new AiqIdx();
            _aiqAddTicks = 0;
        }

        /// <summary>
        /// Unchecked lets the multiply wrap. The result is only compared with signatures stored in
        /// this same index, so string hash values need only agree within the running process.
        /// </summary>
        private static int AiqSigOf(ProdLite p)
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + (p.Name ?? "").GetHashCode();
                h = h * 31 + (p.NameEs ?? "").GetHashCode();
                h = h * 31 + (p.NameZh ?? "").GetHashCode();
                h = h * 31 + (p.Supplier ?? "").GetHashCode();
                return h;
            }
        }

        /// <summary>
        /// Returns the id of a known token. A new token is appended to TokStr, so its id equals its
        /// position there. Post and PostN are doubled together, which keeps the index ti valid in
        /// both.
        /// </summary>
        private static int AiqTokIdx(AiqIdx x, string t)
        {
            int ti;
            if (x.Tok.TryGetValue(t, out ti)) return ti;
            ti = x.TokStr.Count;
            x.Tok[t] = ti;
            x.TokStr.Add(t);
            if (ti >= x.Post.Length)
            {
                int n = x.Post.Length * 2;
                int[][] np = new int[n][];
                Array.Copy(x.Post, np, x.Post.Length);
                int[] nn = new int[n];
                Array.Copy(x.PostN, nn, x.PostN.Length);
                x.Post = np; x.PostN = nn;
            }
            // Tokens longer than the last bucket all share it; the near-spelling search in
            // AiqTermToks reads buckets by exact length.
            int len = Math.Min(t.Length, x.ByLen.Length - 1);
            if (x.ByLen[len] == null) x.ByLen[len] = new List<int>();
            x.ByLen[len].Add(ti);
            x.Fresh.Add(ti);
            // Supplier tokens stay out of the stem map, so a query stem never lands on a supplier;
            // suppliers are reached through _aiqSupNames in AiqTermToks.
            if (t[0] != AiqSupMark)
            {
                string st = AiqStem(t);
                List<int> sl;
                if (!x.Stem.TryGetValue(st, out sl)) { sl = new List<int>(2); x.Stem[st] = sl; }
                sl.Add(ti);
            }
            return ti;
        }

        /// <summary>Indexes (or re-indexes) one product; caller holds _prodIdxLock.</summary>
        private void AiqAddLocked(ProdLite p)
        {
            if (p == null) return;
            if (_aiq == null) _aiq = new AiqIdx();
            AiqIdx x = _aiq;
            int sig = AiqSigOf(p);
            int old;
            // A product that already has a slot is skipped when its signature is unchanged.
            // Otherwise its old slot is set to null; the old postings still point there, and
            // AiqFindLocked drops null slots.
            if (x.SlotOf.TryGetValue(p, out old))
            {
                if (x.Sig[old] == sig) return;
                x.Slot[old] = null;
            }
            int slot = x.Slot.Count;
            x.Slot.Add(p);
            x.Sig.Add(sig);
            x.SlotOf[p] = slot;
            // The shared Scratch list is refilled on each call, which relies on the caller's lock.
            List<string> toks = x.Scratch;
            AiqTokens((p.Name ?? "") + " " + (p.NameEs ?? "") + " " + (p.NameZh ?? ""), toks);
            string sup = AiqFold(p.Supplier).Trim();
            // The supplier is truncated to AiqTokMax, the same cut AiqSupRefresh applies to its
            // keys. This keeps the lookup of AiqSupMark plus key in AiqTermToks matching this
            // token.
            if (sup.Length > 0) toks.Add(AiqSupMark + (sup.Length > AiqTokMax ? sup.Substring(0, AiqTokMax) : sup));
            for (int i = 0; i < toks.Count; i++)
            {
                int ti = AiqTokIdx(x, toks[i]);
                int[] post = x.Post[ti];
                int n = x.PostN[ti];
                // Slots are handed out in increasing order, so a repeat of this slot could only be
                // the last entry in the list. Checking that one entry keeps each posting list free
                // of duplicates.
                if (post == null) { post = new int[4]; x.Post[ti] = post; }
                else if (n > 0 && post[n - 1] == slot) continue;
                if (n >= post.Length) { int[] np = new int[post.Length * 2]; Array.Copy(post, np, n); post = np; x.Post[ti] = post; }
                post[n] = slot;
                x.PostN[ti] = n + 1;
                x.PostTotal++;
            }
            _aiqAddTicks = DateTime.UtcNow.Ticks;
        }

        /// <summary>Sorts the token list for prefix lookups; tokens added later stay in Fresh.</summary>
        private void AiqSealLocked()
        {
            // Sorted and SortedId are sorted together, so SortedId[i] is the token id of
            // Sorted[i]. Every token is then in Sorted, which is why Fresh is emptied.
            AiqIdx x = _aiq;
            if (x == null) return;
            int n = x.TokStr.Count;
            string[] s = x.TokStr.ToArray();
            int[] ids = new int[n];
            for (int i = 0; i < n; i++) ids[i] = i;
            Array.Sort(s, ids, StringComparer.Ordinal);
            x.Sorted = s;
            x.SortedId = ids;
            x.Fresh.Clear();
        }

        /// <summary>The query as AIQ terms: folded tokens with stem, kind and stop-word flag.</summary>
        private static AiqQ AiqBuild(string q, AiqIdx idx)
        {
            AiqQ r = new AiqQ();
            r.Raw = q ?? "";
            List<string> toks = new List<string>();
            AiqTokens(r.Raw, toks);
            StringBuilder ph = new StringBuilder();
            for (int i = 0; i < toks.Count; i++)
            {
                AiqTerm t = new AiqTerm();
                t.Text = toks[i];
                t.Stem = AiqStem(toks[i]);
                t.Kind = AiqKindOf(toks[i]);
                t.Stop = AiqStop.Contains(toks[i]);
                r.Terms.Add(t);
                // The phrase joins the typed tokens with spaces between words but none before a
                // CJK character. CJK pairs are left out so the phrase reads like the original
                // text; for example, "aceite oliva" stays "aceite oliva".
                if (t.Kind != 'C' || toks[i].Length == 1)
                {
                    if (ph.Length > 0 && t.Kind != 'C') ph.Append(' ');
                    ph.Append(toks[i]);
                }
                string[] es = null;
                List<string> zh = null;
                // The translation maps are read into locals once. EsOf and ZhOf get one entry per
                // term, empty when there is none, so index ti addresses Terms, EsOf and ZhOf
                // alike.
                Dictionary<string, string[]> ze = _aiqZhEs;
                Dictionary<string, List<string>> ez = _aiqEsZh;
                if (ze != null) ze.TryGetValue(toks[i], out es);
                if (ez != null) ez.TryGetValue(toks[i], out zh);
                r.EsOf.Add(es ?? new string[0]);
                r.ZhOf.Add(zh ?? new List<string>());
            }
            // A query of stop words only still searches them.
            bool any = false;
            for (int i = 0; i < r.Terms.Count; i++) if (!r.Terms[i].Stop) { any = true; break; }
            if (!any) for (int i = 0; i < r.Terms.Count; i++) r.Terms[i].Stop = false;
            // Terms the index never saw are not required (a typo still finds the other words).
            if (idx != null && r.Terms.Count > 1)
                for (int i = 0; i < r.Terms.Count; i++)
                    if (!r.Terms[i].Stop && r.Terms[i].Text.Length >= 3 && !idx.Tok.ContainsKey(r.Terms[i].Text)
                        && !idx.Stem.ContainsKey(r.Terms[i].Stem) && !AiqHasPrefix(idx, r.Terms[i].Text)) r.Terms[i].Stop = true;
            r.Phrase = ph.ToString();
            return r;
        }

        /// <summary>The query built by this thread's last search, else a fresh one.</summary>
        private static AiqQ AiqFor(string q)
        {
            // The key is trimmed and lowercased before it is compared with _aiqLastQ. The fallback
            // builds without an index, so no unknown term is relaxed there.
            string k = (q ?? "").Trim().ToLowerInvariant();
            AiqQ last = _aiqLastQQ;
            if (last != null && _aiqLastQ == k) return last;
            return AiqBuild(k, null);
        }

        private static bool AiqHasPrefix(AiqIdx x, string t)
        {
            string[] s = x.Sorted;
            if (s != null && s.Length > 0)
            {
                // A miss gives the insertion point, the first token not below t. In ordinal order,
                // any token starting with t sorts right there, so only one entry needs checking.
                // Fresh tokens added since the last seal are scanned one by one.
                int at = Array.BinarySearch(s, t, StringComparer.Ordinal);
                if (at < 0) at = ~at;
                if (at < s.Length && s[at].StartsWith(t, StringComparison.Ordinal)) return true;
            }
            for (int i = 0; i < x.Fresh.Count; i++) if (x.TokStr[x.Fresh[i]].StartsWith(t, StringComparison.Ordinal)) return true;
            return false;
        }

        // At most one edit (change, insert or delete) between a and b.
        private static bool AiqNear(string a, string b)
        {
            int la = a.Length, lb = b.Length;
            if (Math.Abs(la - lb) > 1) return false;
            int i = 0, j = 0, diff = 0;
            // When the lengths differ, a mismatch skips a character of the longer string;
            // otherwise both advance. "tomate" against "tomates" matches six characters and ends
            // with one left over: 0 + 0 + 1 = 1, so they are near.
            while (i < la && j < lb)
            {
                if (a[i] == b[j]) { i++; j++; continue; }
                if (++diff > 1) return false;
                if (la > lb) i++;
                else if (lb > la) j++;
                else { i++; j++; }
            }
            return diff + (la - i) + (lb - j) <= 1;
        }

        // Token indices one term stands for: the token, its stem family, tokens it starts
        // (from 2 characters), near spellings (from 5 letters), its translations, and the
        // suppliers whose name holds it.
        private List<int> AiqTermToks(AiqIdx x, AiqQ qq, int ti)
        {
            AiqTerm t = qq.Terms[ti];
            List<int> r = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            int k;
            if (x.Tok.TryGetValue(t.Text, out k) && seen.Add(k)) r.Add(k);
            List<int> st;
            if (x.Stem.TryGetValue(t.Stem, out st)) for (int i = 0; i < st.Count; i++) if (seen.Add(st[i])) r.Add(st[i]);
            // Prefix expansion is for non-CJK terms of 2 or more characters. The 400 cap counts
            // every token gathered so far, and the near-spelling pass below stops at 600 in total.
            if (t.Text.Length >= 2 && t.Kind != 'C')
            {
                string[] s = x.Sorted;
                if (s != null && s.Length > 0)
                {
                    int at = Array.BinarySearch(s, t.Text, StringComparer.Ordinal);
                    if (at < 0) at = ~at;
                    for (int i = at; i < s.Length && r.Count < 400 && s[i].StartsWith(t.Text, StringComparison.Ordinal); i++)
                        if (seen.Add(x.SortedId[i])) r.Add(x.SortedId[i]);
                }
                for (int i = 0; i < x.Fresh.Count && r.Count < 400; i++)
                    if (x.TokStr[x.Fresh[i]].StartsWith(t.Text, StringComparison.Ordinal) && seen.Add(x.Fresh[i])) r.Add(x.Fresh[i]);
            }
            if (t.Kind == 'L' && t.Text.Length >= 5)
            {
                // Only buckets one shorter, equal and one longer are scanned, since AiqNear
                // rejects any larger length gap.
                for (int len = t.Text.Length - 1; len <= t.Text.Length + 1; len++)
                {
                    List<int> bl = len < x.ByLen.Length ? x.ByLen[len] : null;
                    if (bl == null) continue;
                    for (int i = 0; i < bl.Count && r.Count < 600; i++)
                        if (AiqNear(x.TokStr[bl[i]], t.Text) && seen.Add(bl[i])) r.Add(bl[i]);
                }
            }
            List<string> alt = new List<string>();
            if (ti < qq.EsOf.Count) alt.AddRange(qq.EsOf[ti]);
            if (ti < qq.ZhOf.Count) alt.AddRange(qq.ZhOf[ti]);
            // Translations are folded before the lookup, because index tokens are stored folded.
            for (int i = 0; i < alt.Count; i++)
                if (x.Tok.TryGetValue(AiqFold(alt[i]), out k) && seen.Add(k)) r.Add(k);
            Dictionary<string, string> sups = _aiqSupNames;
            // A supplier counts when the term starts a word of its folded name. The map key (code
            // or name) is tried as a supplier token, and a hit is whichever key equals a product's
            // folded supplier field.
            if (sups != null && t.Kind != 'C')
            {
                foreach (KeyValuePair<string, string> kv in sups)
                {
                    if (!AiqNameHasWord(kv.Value, t.Text)) continue;
                    if (x.Tok.TryGetValue(AiqSupMark + kv.Key, out k) && seen.Add(k)) r.Add(k);
                }
            }
            return r;
        }

        private static bool AiqNameHasWord(string folded, string word)
        {
            if (string.IsNullOrEmpty(folded) || string.IsNullOrEmpty(word)) return false;
            int at = folded.IndexOf(word, StringComparison.Ordinal);
            while (at >= 0)
            {
                // Only the start of the word is checked, so "sol" is found in "casa sol" and also
                // in "casa solar", but not inside "girasol".
                if (at == 0 || !char.IsLetterOrDigit(folded[at - 1])) return true;
                at = folded.IndexOf(word, at + 1, StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// The products holding every required term of the query (see AiqTermToks), best
        /// AiqNameScore first, at most max. With no product holding all of them, the ones that
        /// miss a single term are given instead. Caller holds _prodIdxLock.
        /// </summary>
        private List<ProdLite> AiqFindLocked(AiqQ qq, int max)
        {
            List<ProdLite> outl = new List<ProdLite>();
            AiqIdx x = _aiq;
            if (x == null || qq == null || qq.Terms.Count == 0 || x.Slot.Count == 0) return outl;
            // A max of zero or less, or one above AiqFindCap, becomes AiqFindCap.
            if (max <= 0 || max > AiqFindCap) max = AiqFindCap;
            Dictionary<int, int> hits = new Dictionary<int, int>();
            int need = 0;
            for (int ti = 0; ti < qq.Terms.Count; ti++)
            {
                if (qq.Terms[ti].Stop) continue;
                need++;
                List<int> toks = AiqTermToks(x, qq, ti);
                HashSet<int> slots = new HashSet<int>();
                // Each term adds at most 1 per slot, because its slots are gathered into a set
                // first; hits therefore counts matched terms.
                for (int i = 0; i < toks.Count; i++)
                {
                    int[] post = x.Post[toks[i]];
                    int n = x.PostN[toks[i]];
                    for (int j = 0; j < n; j++) slots.Add(post[j]);
                }
                foreach (int s in slots) { int c; hits.TryGetValue(s, out c); hits[s] = c + 1; }
            }
            if (need == 0) return outl;
            // With no slot matching every term, the floor drops by one. A single-term query with
            // no match then has a floor of 0 and returns nothing.
            int floor = need;
            bool full = false;
            foreach (KeyValuePair<int, int> kv in hits) if (kv.Value >= need) { full = true; break; }
            if (!full) floor = need - 1;
            if (floor <= 0) return outl;
            List<ProdLite> cand = new List<ProdLite>();
            HashSet<ProdLite> seen = new HashSet<ProdLite>(new AiqRefEq());
            foreach (KeyValuePair<int, int> kv in hits)
            {
                if (kv.Value < floor) continue;
                ProdLite p = x.Slot[kv.Key];
                if (p == null || p.Gone || !seen.Add(p)) continue;
                cand.Add(p);
                // Candidates stop at 4000, taken in dictionary enumeration order.
                if (cand.Count >= 4000) break;
            }
            int[] sc = new int[cand.Count];
            for (int i = 0; i < cand.Count; i++) sc[i] = AiqNameScore(cand[i], qq);
            ProdLite[] arr = cand.ToArray();
            int[] keys = new int[sc.Length];
            // Scores are negated so the ascending sort puts the best first; equal scores come out
            // in no set order.
            for (int i = 0; i < sc.Length; i++) keys[i] = -sc[i];
            Array.Sort(keys, arr);
            for (int i = 0; i < arr.Length && outl.Count < max; i++) outl.Add(arr[i]);
            return outl;
        }

        /// <summary>
        /// How well a product's names (and supplier) answer the query's terms: 0 when a required
        /// term is missing; otherwise higher for whole words over stems, prefixes, near spellings,
        /// inner matches and supplier matches, and for shorter names and the words in query order.
        /// Kept below the exact name and code scores of ProductSearchScore.
        /// </summary>
        private static int AiqNameScore(ProdLite p, AiqQ qq)
        {
            if (p == null || qq == null || qq.Terms.Count == 0) return 0;
            string names = (p.Name ?? "") + " " + (p.NameEs ?? "") + " " + (p.NameZh ?? "");
            List<string> toks = new List<string>();
            AiqTokens(names, toks);
            string folded = AiqFold(names);
            string sup = AiqFold(p.Supplier).Trim();
            Dictionary<string, string> sups = _aiqSupNames;
            string supName;
            // When the product's supplier field is a known code or name, the full supplier name is
            // added so a name word can match.
            if (sups != null && sups.TryGetValue(sup, out supName)) sup = sup + " " + supName;
            int total = 0, req = 0, worst = 6;
            for (int ti = 0; ti < qq.Terms.Count; ti++)
            {
                AiqTerm t = qq.Terms[ti];
                if (t.Stop) continue;
                req++;
                int best = 0;
                for (int j = 0; j < toks.Count && best < 6; j++)
                {
                    string w = toks[j];
                    int s = 0;
                    if (w == t.Text) s = 6;
                    else if (AiqStem(w) == t.Stem) s = 5;
                    else if (t.Text.Length >= 2 && w.StartsWith(t.Text, StringComparison.Ordinal)) s = 4;
                    else if (t.Kind == 'L' && t.Text.Length >= 5 && AiqNear(w, t.Text)) s = 3;
                    if (s > best) best = s;
                }
                // A match inside the folded names at position 0 is left out here, because a match
                // there would already have scored as a prefix.
                if (best == 0 && t.Text.Length >= 2 && folded.IndexOf(t.Text, StringComparison.Ordinal) > 0) best = 2;
                if (best == 0)
                {
                    List<string> alt = new List<string>();
                    if (ti < qq.EsOf.Count) alt.AddRange(qq.EsOf[ti]);
                    if (ti < qq.ZhOf.Count) alt.AddRange(qq.ZhOf[ti]);
                    for (int a = 0; a < alt.Count && best == 0; a++) if (toks.Contains(AiqFold(alt[a]))) best = 4;
                }
                if (best == 0 && sup.Length > 0 && AiqNameHasWord(sup, t.Text)) best = 1;
                // A required term that nothing answers zeroes the product.
                if (best == 0) return 0;
                total += best;
                if (best < worst) worst = best;
            }
            if (req == 0) return 0;
            // The weakest term dominates. Suppose the names give the tokens aceite, de, oliva,
            // virgen and the query is "aceite oliva" with no phrase bonus: worst 6, total 12, req
            // 2, so 360000 + 24000 − 4·20 = 383920.
            int sc = 60000 * worst + 4000 * total / req;
            // Words found in the order typed earn a bonus.
            if (qq.Phrase.Length > 0 && folded.IndexOf(qq.Phrase, StringComparison.Ordinal) >= 0) sc += 20000;
            return sc - Math.Min(toks.Count, 200) * 20;
        }

        /// <summary>
        /// Hits in score order; within a run of equal scores the better sellers of the last 90
        /// days come first (the ranking otherwise keeps its order).
        /// </summary>
        private List<ProdLite> AiqSoldTieOrder(List<ProdLite> hits, int[] scores)
        {
            if (hits == null || scores == null || hits.Count < 2 || scores.Length != hits.Count) return hits;
            bool tie = false;
            for (int i = 1; i < scores.Length; i++) if (scores[i] == scores[i - 1]) { tie = true; break; }
            if (!tie) return hits;
            Dictionary<string, double> byBc, byId;
            // Any failure to get the sales figures, or empty figures, leaves the list as it came.
            try { CiPop(out byBc, out byId); } catch { return hits; }
            if ((byBc == null || byBc.Count == 0) && (byId == null || byId.Count == 0)) return hits;
            List<ProdLite> r = new List<ProdLite>(hits.Count);
            int from = 0;
            // This walks runs of adjacent equal scores; a run of one is copied straight through.
            while (from < hits.Count)
            {
                int to = from + 1;
                while (to < hits.Count && scores[to] == scores[from]) to++;
                if (to - from == 1) { r.Add(hits[from]); from = to; continue; }
                // The original position is kept with each sales figure as a second key, since
                // List.Sort alone does not keep equal items in order.
                List<KeyValuePair<double, int>> run = new List<KeyValuePair<double, int>>(to - from);
                for (int i = from; i < to; i++) run.Add(new KeyValuePair<double, int>(AiqSoldOf(hits[i], byBc, byId), i));
                // Stable: equal sellers keep their place.
                run.Sort(delegate(KeyValuePair<double, int> a, KeyValuePair<double, int> b)
                {
                    int c = b.Key.CompareTo(a.Key);
                    return c != 0 ? c : a.Value.CompareTo(b.Value);
                });
                for (int i = 0; i < run.Count; i++) r.Add(hits[run[i].Value]);
                from = to;
            }
            return r;
        }

        private static double AiqSoldOf(ProdLite p, Dictionary<string, double> byBc, Dictionary<string, double> byId)
        {
            if (p == null) return 0;
            double v;
            // The barcode is trimmed and lowercased before lookup; then the id is tried as an
            // invariant-culture string. A product in neither map counts as 0 sold.
            string bc = (p.Barcode ?? "").Trim().ToLowerInvariant();
            if (bc.Length > 0 && byBc != null && byBc.TryGetValue(bc, out v)) return v;
            if (p.Id > 0 && byId != null && byId.TryGetValue(p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), out v)) return v;
            return 0;
        }

        /// <summary>
        /// Rereads the supplier names (suppliers.json) when the file changed, so a search word can
        /// name a supplier: folded code and folded name both lead to the folded name.
        /// </summary>
        private void AiqSupRefresh()
        {
            long stamp = 0;
            string f = SuppliersStoreFile();
            try
            {
                FileInfo fi = new FileInfo(f);
                // The stamp is the write time XOR the length. A missing file gives 0, which builds
                // an empty map, and that map is kept until the file appears. An error reading file
                // info returns early and keeps the old map.
                if (fi.Exists) stamp = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
            }
            catch { return; }
            if (_aiqSupNames != null && stamp == _aiqSupStamp) return;
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (stamp != 0)
                {
                    List<string> objs = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(f), "suppliers");
                    for (int i = 0; i < objs.Count; i++)
                    {
                        string name = AiqFold(ShopTicketSync.JsonStr(objs[i], "name")).Trim();
                        if (name.Length == 0) continue;
                        string code = AiqFold(ShopTicketSync.JsonStr(objs[i], "code")).Trim();
                        // Keys are cut to AiqTokMax like the supplier tokens of AiqAddLocked. Both
                        // code and name lead to the name, and a later supplier overwrites an equal
                        // key.
                        if (code.Length > 0) m[code.Length > AiqTokMax ? code.Substring(0, AiqTokMax) : code] = name;
                        m[name.Length > AiqTokMax ? name.Substring(0, AiqTokMax) : name] = name;
                    }
                }
            }
            catch { }
            // A parse error still stores whatever was read together with the new stamp, so the
            // same file is not read again until it changes. The map is replaced whole, so readers
            // holding a local reference see a consistent map.
            _aiqSupNames = m;
            _aiqSupStamp = stamp;
        }
    }
}
