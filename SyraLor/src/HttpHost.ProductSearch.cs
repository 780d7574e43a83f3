/*
 * Serves the product list and product search: it keeps gram, barcode-tail and name indexes over
 * ProdLite records, gathers hits for a query from several sources, ranks and pages them, and
 * writes them as JSON. HandleProducts makes sure the index exists and tries a live lookup outside
 * _prodIdxLock. Under that lock it compares the client revision and calls
 * CollectProdLiteQueryHits, which merges exact, barcode-group, gram, AIQ, tail and scan results
 * through AddProdLiteHit's Id dedup, then ranks and trims them. IndexProdLiteSearchLocked and
 * UnindexProdLiteSearchLocked derive the same keys, so the maps stay in step, and the AiqFold
 * helpers normalize text for AIQ matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Case-insensitive substring test over the three names, barcode, short code and, through
        /// CodesMatchQuery, the extra codes. A null product or an empty query never matches. Only
        /// the linear scan in CollectProdLiteQueryHits uses it.
        /// </summary>
        static bool ProdLiteMatchesQuery(ProdLite p, string q) {
            if (p == null || string.IsNullOrEmpty(q)) return false;
            if (p.Name != null && p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (p.NameEs != null && p.NameEs.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (p.NameZh != null && p.NameZh.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (p.Barcode != null && p.Barcode.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (p.ShortCode != null && p.ShortCode.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (CodesMatchQuery(p.Codes, q)) return true;
            return false;
        }

        /// <summary>
        /// Skips null and Gone products. Products with a nonzero Id are deduplicated through seen,
        /// and passing seen as null turns dedup off. Id 0 products bypass seen and are always
        /// appended.
        /// </summary>
        static void AddProdLiteHit(List<ProdLite> hits, Dictionary<int, bool> seen, ProdLite p) {
            if (hits == null || p == null || p.Gone) return;
            if (p.Id != 0) {
                if (seen != null && seen.ContainsKey(p.Id)) return;
                if (seen != null) seen[p.Id] = true;
            }
            hits.Add(p);
        }

        /// <summary>
        /// Ranks in place and throws the scores away.
        /// </summary>
        static void RankProdLiteHits(List<ProdLite> hits, string q) {
            int[] sc;
            RankProdLiteHitsScored(hits, q, out sc);
        }

        /// <summary>
        /// Sorts hits by descending ProductSearchScore and returns the scores aligned to the new
        /// order. Equal scores keep their earlier order because the original index is part of the
        /// sort key. Lists of 0 or 1 items are scored but not touched.
        /// </summary>
        static void RankProdLiteHitsScored(List<ProdLite> hits, string q, out int[] sc) {
            sc = null;
            if (hits == null) return;
            if (hits.Count < 2) {
                sc = new int[hits.Count];
                for (int k = 0; k < hits.Count; k++) sc[k] = ProductSearchScore(hits[k], q);
                return;
            }
            int n = hits.Count;
            long[] pairs = new long[n];
            for (int i = 0; i < n; i++) {
                long s = ProductSearchScore(hits[i], q);
                // High bits hold 4000000 minus the score and the low 20 bits hold the index, so an
                // ascending sort puts higher scores first. For example, score 10 at index 0 gives
                // (3999990<<20)|0 and score 30 at index 1 gives (3999970<<20)|1, so index 1 sorts
                // first.
                pairs[i] = ((4000000L - s) << 20) | i;
            }
            ProdLite[] arr = hits.ToArray();
            // Array.Sort with a keys array reorders arr in step with pairs.
            Array.Sort(pairs, arr);
            hits.Clear();
            hits.AddRange(arr);
            sc = new int[n];
            // Shifting right by 20 drops the index, and subtracting from 4000000 restores the
            // score: (3999970<<20)|1 gives back 30.
            for (int i = 0; i < n; i++) sc[i] = (int)(4000000L - (pairs[i] >> 20));
        }

        /// <summary>
        /// The sources run in a fixed order. The first add of an Id wins, and the stable ranking
        /// keeps that collection order among equal scores.
        /// </summary>
        void CollectProdLiteQueryHits(string q, int want, List<ProdLite> hits, bool indexOnly) {
            Dictionary<int, bool> seen = new Dictionary<int, bool>();

            ProdLite exact = FindProdLiteLocked(q, "");
            AddProdLiteHit(hits, seen, exact);

            List<ProdLite> grp = BcGroupLocked(q);
            if (grp != null) for (int i = 0; i < grp.Count; i++) AddProdLiteHit(hits, seen, grp[i]);

            // When QueryHasNoAlnum is true, the method returns here with only the exact and
            // barcode-group hits, unranked and not trimmed to want.
            if (QueryHasNoAlnum(q)) return;

            List<ProdLite> viaGram = SearchProdLiteByGramLocked(q, want);
            for (int i = 0; i < viaGram.Count; i++) AddProdLiteHit(hits, seen, viaGram[i]);

            // Stores the trimmed, lowercased query and its built AIQ query in _aiqLastQ and
            // _aiqLastQQ as shared state, then fetches up to 500 AIQ hits.
            AiqQ qq0 = AiqBuild(q, _aiq);
            _aiqLastQ = q.Trim().ToLowerInvariant();
            _aiqLastQQ = qq0;
            List<ProdLite> viaAiq = AiqFindLocked(qq0, 500);
            // Records only the products this source newly added, keyed by reference through
            // AiqRefEq. A product that gram search also found is not marked, so it survives the
            // zero-score pruning below.
            Dictionary<ProdLite, bool> fromAiq = new Dictionary<ProdLite, bool>(new AiqRefEq());
            for (int i = 0; i < viaAiq.Count; i++) {
                int before = hits.Count;
                AddProdLiteHit(hits, seen, viaAiq[i]);
                if (hits.Count > before) fromAiq[viaAiq[i]] = true;
            }

            // Index-only mode adds barcode-tail matches for all-digit queries of 3 or more
            // characters.
            if (indexOnly && IsAllDigits(q) && q.Length >= 3) {
                List<ProdLite> viaTail = SearchProdLiteByTailLocked(q, want);
                for (int i = 0; i < viaTail.Count; i++) AddProdLiteHit(hits, seen, viaTail[i]);
            }

            // The linear scan runs only outside index mode, for all-digit queries of at least 2
            // characters with no exact match and fewer than 20 hits so far. It stops once 250 hits
            // are gathered. The seen check skips known Ids before the costlier field match.
            if (!indexOnly && q.Length >= 2 && _prodList != null && hits.Count < 20 && IsAllDigits(q) && exact == null) {
                List<ProdLite> scan = _prodList;
                for (int i = 0; i < scan.Count && hits.Count < 250; i++) {
                    ProdLite p = scan[i];
                    if (p == null) continue;
                    if (p.Id != 0 && seen.ContainsKey(p.Id)) continue;
                    if (!ProdLiteMatchesQuery(p, q)) continue;
                    AddProdLiteHit(hits, seen, p);
                }
            }

            int[] sortedScores;
            RankProdLiteHitsScored(hits, q, out sortedScores);

            // Drops AIQ-only hits that scored 0 or less. Walking backward keeps index i pointing
            // at the same product in both hits and sortedScores while items are removed.
            if (fromAiq.Count > 0 && sortedScores != null) {
                for (int i = hits.Count - 1; i >= 0; i--) {
                    if (sortedScores[i] <= 0 && fromAiq.ContainsKey(hits[i])) {
                        hits.RemoveAt(i);
                    }
                }
            }

            // Cuts the ranked list to the first want hits.
            if (hits.Count > want) hits.RemoveRange(want, hits.Count - want);
        }

        /// <summary>
        /// Puts products whose short code equals q first, followed by the other hits. Hits come
        /// back unchanged when q is blank, no holder is found, or the holder is marked dup. With no
        /// sharers, the holder itself leads if it is not Gone and SameCode matches.
        /// </summary>
        List<ProdLite> ShortCodeFirstLocked(string q, List<ProdLite> hits) {
            q = (q ?? "").Trim();
            if (q.Length == 0) return hits;
            bool dup;
            ProdLite holder = CodeHolderLocked(q, out dup);
            if (holder == null || dup) return hits;
            List<ProdLite> sh = ShortSharersLocked(q);
            if (sh.Count == 0 && !holder.Gone && SameCode(holder.ShortCode, q)) sh.Add(holder);
            if (sh.Count == 0) return hits;
            List<ProdLite> r = new List<ProdLite>(sh.Count + (hits != null ? hits.Count : 0));
            Dictionary<int, bool> seen = new Dictionary<int, bool>();
            for (int i = 0; i < sh.Count; i++) AddProdLiteHit(r, seen, sh[i]);
            if (hits != null) for (int i = 0; i < hits.Count; i++) {
                ProdLite p = hits[i];
                if (p == null) continue;
                // Id 0 products skip the seen dictionary, so Contains stops a second copy of one
                // already placed.
                if (p.Id == 0 && r.Contains(p)) continue;
                AddProdLiteHit(r, seen, p);
            }
            return r;
        }

        /// <summary>
        /// Product list; query values offset, limit, q (or barcode), mode and rev.
        /// With a query the hits are ranked and then paged; without one the newest products come first.
        /// </summary>
        HttpRes HandleProducts(HttpReq req) {
            string path = req != null ? req.Path : "";
            int off = 0;
            int lim = 48;
            // int.TryParse writes 0 when parsing fails, so a missing offset becomes 0 and a
            // missing limit becomes 0, which the next lines reset to 48.
            int.TryParse(QueryVal(path, "offset"), out off); int.TryParse(QueryVal(path, "limit"), out lim);
            if (off < 0) off = 0;
            if (lim < 1) lim = 48;
            // The limit ends up between 1 and 400. Values below 1 become 48 rather than 1, so
            // limit=-5 yields 48 and limit=900 yields 400.
            if (lim > 400) lim = 400;
            string q = QueryVal(path, "q");
            // The barcode parameter is used only when q is empty.
            if (q.Length == 0) q = QueryVal(path, "barcode");
            q = (q ?? "").Trim();
            string modeIdx = QueryVal(path, "mode");
            bool indexOnly = string.Equals(modeIdx, "idx", StringComparison.OrdinalIgnoreCase);
            string clientRev = QueryVal(path, "rev");
            EnsureProductIndex();
            if (q.Length > 0) AiqSupRefresh();
            if (q.Length > 0) {
                ProdLite exact;
                lock (_prodIdxLock) {
                    // Looks for an exact match before the live lookup, which runs outside the
                    // lock. If the product is missing before and present after, TouchProdIdxRev
                    // bumps the revision so cached clients refetch. Exceptions from the live path
                    // are ignored.
                    exact = FindProdLiteLocked(q, "");
                }
                // Live path outside the lock
                try { ApplyLiveProdLite(q, ""); } catch { }
                if (exact == null) {
                    ProdLite added;
                    lock (_prodIdxLock) {
                        added = FindProdLiteLocked(q, "");
                    }
                    if (added != null) TouchProdIdxRev();
                }
            }
            List<ProdLite> hits = new List<ProdLite>();
            int total;
            string rev;
            int[] hitScores = null;
            lock (_prodIdxLock) {
                rev = ProdIdxRevLocked();
                // A matching client revision gets a short unchanged reply with no products,
                // whether or not a query was sent.
                if (ProdIdxRevMatch(clientRev, rev))
                    return Json(200, "{\"ok\":true,\"unchanged\":true,\"rev\":" + JsonQuote(rev) + "}");
                List<ProdLite> all = _prodList;
                total = all != null ? all.Count : 0;
                if (q.Length > 0) {
                    // want is offset plus limit, saturating at int.MaxValue instead of
                    // overflowing, and is at least ProdCodeMaxLen. For example, offset 96 and
                    // limit 48 give want 144.
                    int want = off > int.MaxValue - lim ? int.MaxValue : off + lim;
                    if (want < ProdCodeMaxLen) want = ProdCodeMaxLen;
                    CollectProdLiteQueryHits(q, want, hits, indexOnly);
                    hits = ShortCodeFirstLocked(q, hits);
                    // With a query, total is the number of ranked hits. Without one, it stays the
                    // size of _prodList.
                    total = hits.Count;
                    hitScores = new int[hits.Count];
                    string qlc = q.ToLowerInvariant();
                    // Rescores after ShortCodeFirstLocked reorders the list, so hitScores lines up
                    // with hits for AiqSoldTieOrder.
                    for (int i = 0; i < hits.Count; i++) hitScores[i] = ProductSearchScore(hits[i], qlc);
                } else if (all != null) {
                    // Walks _prodList backward after skipping offset entries from the end. With
                    // 100 items, offset 10 and limit 48, it starts at index 89. Null slots are
                    // skipped and the walk continues further down until the page is full.
                    for (int i = all.Count - 1 - off; i >= 0 && hits.Count < lim; i--) {
                        if (all[i] != null) hits.Add(all[i]);
                    }
                }
            }
            if (hitScores != null) {
                // Tie ordering and paging run outside the lock. The window is [offset,
                // offset+limit) clamped to the list: 30 hits with offset 20 and limit 48 give
                // items 20 to 29. A copy is made only when the window is narrower than the list.
                hits = AiqSoldTieOrder(hits, hitScores);
                int from = off;
                if (from > hits.Count) from = hits.Count;
                int winTo = from + lim;
                if (winTo > hits.Count) winTo = hits.Count;
                if (from > 0 || winTo < hits.Count) {
                    List<ProdLite> window = new List<ProdLite>(winTo - from);
                    for (int i = from; i < winTo; i++) window.Add(hits[i]);
                    hits = window;
                }
            }
            StringBuilder sb = new StringBuilder();
            // n is the page size and total is the full hit count, which clients need for paging.
            sb.Append("{\"ok\":true,\"offset\":").Append(off);
            sb.Append(",\"n\":").Append(hits.Count);
            sb.Append(",\"total\":").Append(total);
            sb.Append(",\"rev\":").Append(JsonQuote(rev));
            sb.Append(",\"products\":[");
            for (int i = 0; i < hits.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append(ProdLiteObjectJson(hits[i]));
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>"Sandalia hebilla 22.0" → "220"; "001-029-EURO" → "001029".</summary>
        static string DigitsOnly(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                // Only ASCII 0–9 are kept; other Unicode digits are dropped.
                if (c >= '0' && c <= '9') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Concatenation of the searchable text fields, lowercased, followed by the codes blob.</summary>
        static string ProdLiteBlob(ProdLite p) {
            if (p == null) return "";
            // Query parts never contain whitespace, so the space separators stop a part from
            // matching across the join of two text fields.
            return ((p.Name ?? "") + " " + (p.NameZh ?? "") + " " + (p.NameEs ?? "") + " " + (p.Barcode ?? "") + " "
                  + (p.ShortCode ?? "") + " " + (p.Category ?? "") + " " + (p.Sub ?? "")).ToLowerInvariant() + ProdCodesBlob(p);
        }

        /// <summary>Adds p to bucket[tok]; keys are cut to 24 chars and a bucket holds at most 64 entries.</summary>
        static void GramAdd(Dictionary<string, List<ProdLite>> map, string tok, ProdLite p) {
            // Tokens shorter than 2 characters are not indexed. The 24-character cut matches
            // GramDrop, so removal finds the same key.
            if (map == null || p == null || string.IsNullOrEmpty(tok) || tok.Length < 2) return;
            if (tok.Length > 24) tok = tok.Substring(0, 24);
            List<ProdLite> lst;
            if (!map.TryGetValue(tok, out lst) || lst == null) { lst = new List<ProdLite>(); map[tok] = lst; }
            // A bucket holds at most 64 entries. Products added after that are not reachable
            // through this token, which matters for common 2- and 3-character prefixes.
            if (lst.Count >= 64) return;
            lst.Add(p);
        }

        /// <summary>Adds p under the whole string, under every alphanumeric word of it, and under each word's 2- and 3-char prefixes.</summary>
        static void GramAddStr(Dictionary<string, List<ProdLite>> map, string s, ProdLite p) {
            if (map == null || p == null) return;
            // The trimmed, lowercased whole string is a key even when it has spaces. The loop runs
            // one step past the end with a space sentinel to flush the last word. For example,
            // "Sandalia Roja" gives "sandalia roja", "sandalia", "sa", "san", "roja", "ro" and
            // "roj".
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return;
            GramAdd(map, s, p);
            StringBuilder tok = new StringBuilder();
            for (int i = 0; i <= s.Length; i++) {
                char c = i < s.Length ? s[i] : ' ';
                if (char.IsLetterOrDigit(c)) tok.Append(c);
                else if (tok.Length > 0) {
                    string word = tok.ToString(); tok.Length = 0;
                    GramAdd(map, word, p);
                    if (word.Length >= 2) GramAdd(map, word.Substring(0, 2), p);
                    if (word.Length >= 3) GramAdd(map, word.Substring(0, 3), p);
                }
            }
        }

        /// <summary>Indexes p under the last 3, 4 and 5 digits of its barcode.</summary>
        static void TailAdd(Dictionary<string, List<ProdLite>> map, ProdLite p) {
            if (map == null || p == null) return;
            // Only the barcode's digits count, and fewer than 3 digits give no keys. For example,
            // "001-029-EURO" gives digits "001029" and keys "029", "1029" and "01029". Tail
            // buckets have no size cap.
            string digits = DigitsOnly(p.Barcode);
            if (digits.Length == 0) return;
            int maxL = digits.Length < 5 ? digits.Length : 5;
            for (int L = 3; L <= maxL; L++) {
                string tail = digits.Substring(digits.Length - L);
                List<ProdLite> lst;
                if (!map.TryGetValue(tail, out lst) || lst == null) { lst = new List<ProdLite>(); map[tail] = lst; }
                lst.Add(p);
            }
        }

        /// <summary>Indexes one ProdLite into the gram, tail and name maps.
        ///
        /// <list type="bullet">
        ///   <item><description><c>p.Name</c> and <c>p.NameZh</c> gram-indexed.</description></item>
        ///   <item><description><c>p.NameEs</c> gram-indexed when non-blank and different from Name.</description></item>
        ///   <item><description><c>p.Barcode</c> as a whole-string key + tail keys (last 3/4/5 digits).</description></item>
        ///   <item><description><c>p.ShortCode</c> gram-indexed.</description></item>
        ///   <item><description><c>p.Codes</c> each as a whole-string key.</description></item>
        ///   <item><description>The lowercased name maps to its first holder.</description></item>
        /// </list>
        /// </summary>
        static void IndexProdLiteSearchInto(ProdLite p, Dictionary<string, List<ProdLite>> byGram, Dictionary<string, List<ProdLite>> byTail, Dictionary<string, ProdLite> byName) {
            if (p == null) return;
            GramAddStr(byGram, p.Name, p);
            GramAddStr(byGram, p.NameZh, p);
            // Skipping a NameEs equal to Name avoids adding the product to the same buckets twice.
            if (!string.IsNullOrEmpty(p.NameEs) && !string.Equals(p.NameEs, p.Name, StringComparison.Ordinal)) GramAddStr(byGram, p.NameEs, p);
            string bc = (p.Barcode ?? "").ToLowerInvariant();
            // Barcode and extra codes are indexed only as whole keys, with no word split or
            // prefixes.
            if (bc.Length >= 2) GramAdd(byGram, bc, p);
            if (!string.IsNullOrEmpty(p.ShortCode)) GramAddStr(byGram, p.ShortCode, p);
            if (p.Codes != null) for (int i = 0; i < p.Codes.Length; i++) {
                string c = (p.Codes[i] ?? "").ToLowerInvariant();
                if (c.Length >= 2) GramAdd(byGram, c, p);
            }
            TailAdd(byTail, p);
            string nm = (p.Name ?? "").Trim().ToLowerInvariant();
            // The first product indexed under a name keeps it; later products with the same name
            // do not replace it.
            if (nm.Length > 0 && byName != null && !byName.ContainsKey(nm)) byName[nm] = p;
        }

        /// <summary>Inverse of GramAdd: drop one ProdLite from a single bucket. No-op if not present.</summary>
        static void GramDrop(Dictionary<string, List<ProdLite>> map, string tok, ProdLite p) {
            // Uses the same cut as GramAdd, removes every entry that is the same object, and
            // deletes emptied buckets so no empty keys linger.
            if (map == null || p == null || string.IsNullOrEmpty(tok) || tok.Length < 2) return;
            if (tok.Length > 24) tok = tok.Substring(0, 24);
            List<ProdLite> lst;
            if (!map.TryGetValue(tok, out lst) || lst == null) return;
            lst.RemoveAll(delegate(ProdLite x) { return object.ReferenceEquals(x, p); });
            if (lst.Count == 0) map.Remove(tok);
        }

        /// <summary>
        /// Derives exactly the keys GramAddStr adds. A change to one must be made to the other, or
        /// removed products stay in buckets.
        /// </summary>
        static void GramDropStr(Dictionary<string, List<ProdLite>> map, string s, ProdLite p) {
            if (map == null || p == null) return;
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return;
            GramDrop(map, s, p);
            StringBuilder tok = new StringBuilder();
            for (int i = 0; i <= s.Length; i++) {
                char c = i < s.Length ? s[i] : ' ';
                if (char.IsLetterOrDigit(c)) tok.Append(c);
                else if (tok.Length > 0) {
                    string word = tok.ToString(); tok.Length = 0;
                    GramDrop(map, word, p);
                    if (word.Length >= 2) GramDrop(map, word.Substring(0, 2), p);
                    if (word.Length >= 3) GramDrop(map, word.Substring(0, 3), p);
                }
            }
        }

        /// <summary>Removes a single ProdLite from the gram and tail maps.</summary>
        void UnindexProdLiteSearchLocked(ProdLite p) {
            // Keys are recomputed from the product's current fields, so this must run before those
            // fields change. _prodByName and the AIQ index are not touched here.
            if (p == null || _prodByGram == null) return;
            GramDropStr(_prodByGram, p.Name, p);
            GramDropStr(_prodByGram, p.NameZh, p);
            GramDropStr(_prodByGram, p.NameEs, p);
            string bc = (p.Barcode ?? "").ToLowerInvariant();
            if (bc.Length >= 2) GramDrop(_prodByGram, bc, p);
            if (!string.IsNullOrEmpty(p.ShortCode)) GramDropStr(_prodByGram, p.ShortCode, p);
            if (p.Codes != null) for (int i = 0; i < p.Codes.Length; i++) {
                string c = (p.Codes[i] ?? "").ToLowerInvariant();
                if (c.Length >= 2) GramDrop(_prodByGram, c, p);
            }
            if (_prodByTail != null) {
                string digits = DigitsOnly(p.Barcode);
                int maxL = digits.Length < 5 ? digits.Length : 5;
                for (int L = 3; L <= maxL; L++) {
                    string tail = digits.Substring(digits.Length - L);
                    List<ProdLite> lst;
                    if (_prodByTail.TryGetValue(tail, out lst) && lst != null) {
                        lst.RemoveAll(delegate(ProdLite x) { return object.ReferenceEquals(x, p); });
                        if (lst.Count == 0) _prodByTail.Remove(tail);
                    }
                }
            }
        }

        void IndexProdLiteSearchLocked(ProdLite p) {
            if (p == null) return;
            // Maps are created lazily. Gram and name keys compare case-insensitively, and tail
            // keys, which are digits only, compare ordinally.
            if (_prodByGram == null) _prodByGram = new Dictionary<string, List<ProdLite>>(StringComparer.OrdinalIgnoreCase);
            if (_prodByTail == null) _prodByTail = new Dictionary<string, List<ProdLite>>(StringComparer.Ordinal);
            if (_prodByName == null) _prodByName = new Dictionary<string, ProdLite>(StringComparer.OrdinalIgnoreCase);
            IndexProdLiteSearchInto(p, _prodByGram, _prodByTail, _prodByName);
            AiqAddLocked(p);
        }

        /// <summary>Split a query string into whitespace-delimited lowercase tokens. "Black Sandal 220" → ["black","sandal","220"]; "" → empty array.</summary>
        static string[] QueryParts(string q) {
            // Splits only on whitespace, so punctuation stays inside a part. "roja-22" is one part
            // and still reaches products through its "ro" and "roj" prefix keys.
            if (string.IsNullOrEmpty(q)) return new string[0];
            List<string> parts = new List<string>();
            StringBuilder tok = new StringBuilder();
            string lc = q.ToLowerInvariant();
            for (int i = 0; i <= lc.Length; i++) {
                char c = i < lc.Length ? lc[i] : ' ';
                if (!char.IsWhiteSpace(c)) tok.Append(c);
                else if (tok.Length > 0) { parts.Add(tok.ToString()); tok.Length = 0; }
            }
            return parts.ToArray();
        }

        /// <summary>Compute the gram keys for one query part: the whole part (cut to 24 chars), then its 2- and 3-char prefixes. Matches GramAddStr.</summary>
        static void GramKeysOf(string part, List<string> outKeys) {
            // Parts shorter than 2 characters yield no keys. For example, "sandal" gives "sandal",
            // "sa" and "san".
            outKeys.Clear();
            if (string.IsNullOrEmpty(part) || part.Length < 2) return;
            string whole = part.Length > 24 ? part.Substring(0, 24) : part;
            outKeys.Add(whole);
            outKeys.Add(part.Substring(0, 2));
            if (part.Length >= 3) outKeys.Add(part.Substring(0, 3));
        }

        /// <summary>Exact-name holder first, then products found in the gram buckets of every query part (AND across parts).
        /// Candidates must contain each part in their blob; up to 200 of them are ranked by search score.
        /// </summary>
        List<ProdLite> SearchProdLiteByGramLocked(string q, int limit) {
            List<ProdLite> r = new List<ProdLite>();
            if (_prodByGram == null || string.IsNullOrEmpty(q)) return r;
            if (limit < 1) limit = 48;

            ProdLite holder;
            // This lookup uses q as given, matched case-insensitively by the map's comparer.
            if (_prodByName != null && _prodByName.TryGetValue(q, out holder) && holder != null && !holder.Gone) r.Add(holder);

            string[] qParts = QueryParts(q);
            if (qParts.Length == 0) return r;

            Dictionary<int, ProdLite> candidates = null;
            List<string> tmp = new List<string>(3);
            // For each part, its buckets are merged into a set by Id, leaving out Id 0, and the
            // candidates become the intersection across parts. In "black 220", a product must sit
            // in a bucket of "black" and in one of "220".
            for (int pi = 0; pi < qParts.Length; pi++) {
                GramKeysOf(qParts[pi], tmp);
                Dictionary<int, ProdLite> partSet = new Dictionary<int, ProdLite>();
                for (int i = 0; i < tmp.Count; i++) {
                    List<ProdLite> lst;
                    if (_prodByGram.TryGetValue(tmp[i], out lst) && lst != null) {
                        for (int j = 0; j < lst.Count; j++) {
                            ProdLite p = lst[j];
                            if (p != null && !p.Gone) {
                                int id = p.Id;
                                if (id != 0 && !partSet.ContainsKey(id)) partSet[id] = p;
                            }
                        }
                    }
                }
                // A part that reaches no product leaves no candidates, so only the name holder can
                // be returned.
                if (partSet.Count == 0) { candidates = null; break; }
                if (candidates == null) { candidates = partSet; }
                else {
                    Dictionary<int, ProdLite> inter = new Dictionary<int, ProdLite>();
                    foreach (KeyValuePair<int, ProdLite> kv in candidates) if (partSet.ContainsKey(kv.Key)) inter[kv.Key] = kv.Value;
                    candidates = inter;
                    if (candidates.Count == 0) break;
                }
            }
            if (candidates == null || candidates.Count == 0) {
                if (r.Count > limit) r.RemoveRange(limit, r.Count - limit);
                return r;
            }

            Dictionary<int, bool> seenIds = new Dictionary<int, bool>();
            for (int i = 0; i < r.Count; i++) if (r[i] != null && r[i].Id != 0) seenIds[r[i].Id] = true;
            List<ProdLite> matched = new List<ProdLite>();
            List<int>      scored = new List<int>();
            // Buckets match by prefix, so each candidate must also contain every part as an
            // ordinal substring of its lowercase blob. A "san" bucket hit without "sandal" in its
            // blob is dropped. Collection stops at 200 matches in dictionary enumeration order.
            foreach (KeyValuePair<int, ProdLite> kv in candidates) {
                ProdLite p = kv.Value;
                if (p == null) continue;
                if (p.Id != 0 && seenIds.ContainsKey(p.Id)) continue;
                string blob = ProdLiteBlob(p);
                bool ok = true;
                for (int pi = 0; pi < qParts.Length; pi++) {
                    if (blob.IndexOf(qParts[pi], StringComparison.Ordinal) < 0) { ok = false; break; }
                }
                if (!ok) continue;
                int s = ProductSearchScore(p, q);
                matched.Add(p); scored.Add(s);
                if (p.Id != 0) seenIds[p.Id] = true;
                if (matched.Count >= 200) break;
            }
            int m = matched.Count;
            // Selection sort by descending score over at most 200 matches.
            for (int i = 0; i < m - 1; i++) {
                int best = i;
                for (int j = i + 1; j < m; j++) if (scored[j] > scored[best]) best = j;
                if (best != i) {
                    ProdLite tp = matched[i]; matched[i] = matched[best]; matched[best] = tp;
                    int ts = scored[i]; scored[i] = scored[best]; scored[best] = ts;
                }
            }
            // The name holder stays first, followed by the best matches, and the whole list is
            // capped at limit.
            int addN = limit;
            if (addN > m) addN = m;
            for (int i = 0; i < addN; i++) r.Add(matched[i]);
            if (r.Count > limit) r.RemoveRange(limit, r.Count - limit);
            return r;
        }

        List<ProdLite> SearchProdLiteByTailLocked(string q, int limit) {
            List<ProdLite> r = new List<ProdLite>();
            if (_prodByTail == null || string.IsNullOrEmpty(q)) return r;
            if (limit < 1) limit = 48;
            int qLen = q.Length;
            // Queries longer than 5 characters look up their last 5. Shorter ones look up
            // themselves, and those under 3 find nothing because tail keys are 3 to 5 digits long.
            string key = qLen == 5 ? q : (qLen >= 5 ? q.Substring(qLen - 5) : q);
            List<ProdLite> lst;
            if (!_prodByTail.TryGetValue(key, out lst) || lst == null) return r;
            Dictionary<int, bool> seen = new Dictionary<int, bool>();
            // At most 40 results are collected, and fewer if limit is smaller.
            for (int i = 0; i < lst.Count && r.Count < 40; i++) {
                ProdLite p = lst[i];
                if (p == null || p.Gone) continue;
                if (p.Id != 0 && seen.ContainsKey(p.Id)) continue;
                // For long queries, the whole query must end the barcode's digits. For example, q
                // "7501029" uses key "01029", and then the digits must end in "7501029".
                if (qLen > 5) {
                    string bcd = DigitsOnly(p.Barcode);
                    if (bcd.Length < qLen || bcd.Substring(bcd.Length - qLen) != q) continue;
                }
                if (p.Id != 0) seen[p.Id] = true;
                r.Add(p);
                if (r.Count >= limit) break;
            }
            return r;
        }

        /// <summary>AIQ normalization of one char: ASCII lowercased, common Latin accents stripped, fullwidth forms folded to ASCII.</summary>
        static char AiqFoldChar(char c) {
            // ASCII uppercase is shifted to lowercase by adding 32, and other ASCII is returned as
            // is.
            if (c < 128) {
                if (c >= 'A' && c <= 'Z') return (char)(c + 32);
                return c;
            }
            // Lowercasing first lets accented capitals fold too: 'É' becomes 'é' and then 'e'.
            c = char.ToLowerInvariant(c);
            switch (c) {
                case 'à': case 'á': case 'â': case 'ã': case 'ä': case 'å': return 'a';
                case 'è': case 'é': case 'ê': case 'ë':                  return 'e';
                case 'ì': case 'í': case 'î': case 'ï':                  return 'i';
                case 'ò': case 'ó': case 'ô': case 'õ': case 'ö': case 'ø': return 'o';
                case 'ù': case 'ú': case 'û': case 'ü':                  return 'u';
                case 'ñ':  return 'n';
                case 'ç':  return 'c';
                case 'ý': case 'ÿ': return 'y';
                case '×':  return 'x';     /* multiplication sign */
                // Ordinal indicators become spaces so they split words.
                case 'ª': case 'º': return ' ';
                default:
                    /* Fullwidth digits and letters to ASCII, ideographic space to a plain space. */
                    if (c >= 0xFF10 && c <= 0xFF19) return (char)('0' + (c - 0xFF10));
                    if (c >= 0xFF41 && c <= 0xFF5A) return (char)('a' + (c - 0xFF41));
                    // Fullwidth uppercase also folds to lowercase ASCII, so 'Ａ' at U+FF21 becomes
                    // 'a'.
                    if (c >= 0xFF21 && c <= 0xFF3A) return (char)('a' + (c - 0xFF21));
                    if (c == '　') return ' ';
                    return c;
            }
        }

        /// <summary>Folded copy of the string passed in for AIQ matching.</summary>
        static string AiqFold(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                // Middle dots are removed, not replaced by spaces, so "a·b" becomes "ab" and the
                // result can be shorter than the input.
                if (c == '·' || c == '‧') continue;   /* middle dots are dropped */
                sb.Append(AiqFoldChar(c));
            }
            return sb.ToString();
        }

        /// <summary>Whether the character is a CJK ideograph: U+3400–U+9FFF or CJK compatibility U+F900–U+FAFF.</summary>
        static bool AiqIsCjk(char c) {
            // Tests each UTF-16 char on its own.
            return (c >= 0x3400 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF);
        }
        static bool AiqIsDigit(char c) { return c >= '0' && c <= '9'; }
        /// <summary>Letter test for segmenting: ASCII a–z, or any non-ASCII letter that is not CJK.</summary>
        static bool AiqIsLetter(char c) {
            /* Fast path first for ASCII; char.IsLetter only for non-ASCII chars. */
            if (c >= 'a' && c <= 'z') return true;
            // ASCII capitals count as non-letters here, so text should be folded with AiqFold
            // before segmenting.
            if (c < 128) return false;
            return !AiqIsCjk(c) && char.IsLetter(c);
        }
        /// <summary>
        /// An empty or null word is not all letters.
        /// </summary>
        static bool AiqAllLetters(string w) {
            if (string.IsNullOrEmpty(w)) return false;
            for (int i = 0; i < w.Length; i++) if (!AiqIsLetter(w[i])) return false;
            return true;
        }

        /// <summary>
        /// The AiqTokMax cut happens before the duplicate check, so tokens that agree in their
        /// first AiqTokMax characters collapse into one. The first-seen order is kept.
        /// </summary>
        static void AiqAddTok(List<string> outList, string t) {
            if (t.Length > AiqTokMax) t = t.Substring(0, AiqTokMax);
            for (int i = 0; i < outList.Count; i++) if (outList[i] == t) return;   /* no duplicates */
            outList.Add(t);
        }
    }
}
