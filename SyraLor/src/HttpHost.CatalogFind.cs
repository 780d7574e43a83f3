/*
 * Serves catalog search and position lookup over the in-memory product index, orders products
 * within a group by a natural, culture-aware name comparison, and answers brand-manual requests.
 * Group sorting first tries a per-language rank snapshot ("zh" or "es"); on any mismatch it sorts
 * directly and asks a single background thread to rebuild that snapshot. CatRankWant, CatRankLoop
 * and CatRankBuild share the fields guarded by _catRankGate, and builds are throttled to one per
 * SlvMirUsersEvery. Search folds text through a lazily built character table and matches tokens
 * against per-product keys cached by index revision. Brand-manual data is read from a JSON file on
 * a master host, or mirrored from the master on a slave host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using HaiLocal = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Compares run by run and returns -1, 0 or 1. Digit runs compare by value: leading zeros
        /// are dropped, then the shorter run is smaller, then digits compare ordinally. Text runs
        /// compare through s_catCmp, ignoring case, accents, kana type and width. Example: "a9" vs
        /// "a10" gives equal "a" runs, then "9" (length 1) beats "10" (length 2), so the result is
        /// -1. "007" vs "7" returns 0, so callers need their own tiebreaks.
        /// </summary>
        internal static int CatNaturalCompare(string a, string b)
        {
            // Null is treated as empty, so null and "" compare equal.
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // Only ASCII '0'-'9' count as digits; every other character belongs to a text run.
                bool da = a[i] >= '0' && a[i] <= '9';
                bool db = b[j] >= '0' && b[j] <= '9';
                int si = i, sj = j;
                if (da && db)
                {
                    while (i < a.Length && a[i] >= '0' && a[i] <= '9') i++;
                    while (j < b.Length && b[j] >= '0' && b[j] <= '9') j++;
                    // The bound i - 1 keeps at least one digit, so "000" reduces to "0" instead of
                    // an empty run.
                    int i0 = si, j0 = sj;
                    while (i0 < i - 1 && a[i0] == '0') i0++;
                    while (j0 < j - 1 && b[j0] == '0') j0++;
                    int rLen = i - i0, qLen = j - j0;
                    // Comparing by length first avoids parsing, so digit runs of any length cannot
                    // overflow.
                    if (rLen != qLen) return rLen < qLen ? -1 : 1;
                    int cc = string.CompareOrdinal(a, i0, b, j0, rLen);
                    if (cc != 0) return cc < 0 ? -1 : 1;
                    // Both indexes already point past their digit runs.
                    continue;
                }
                // At the same position, a digit run sorts before a text run.
                if (da != db) return da ? -1 : 1;
                while (i < a.Length && (a[i] < '0' || a[i] > '9')) i++;
                while (j < b.Length && (b[j] < '0' || b[j] > '9')) j++;
                // The whole text run is compared as one culture-aware string, not character by
                // character.
                int cm = s_catCmp.Compare(
                    a.Substring(si, i - si), b.Substring(sj, j - sj),
                    System.Globalization.CompareOptions.IgnoreCase |
                    System.Globalization.CompareOptions.IgnoreNonSpace |
                    System.Globalization.CompareOptions.IgnoreKanaType |
                    System.Globalization.CompareOptions.IgnoreWidth);
                if (cm != 0) return cm < 0 ? -1 : 1;
            }
            // The loop stopped because one string ran out, so the string with less left over comes
            // first.
            int ra = a.Length - i, rb = b.Length - j;
            if (ra != rb) return ra < rb ? -1 : 1;
            return 0;
        }

        /// <summary>
        /// Replaces each digit run with its value left-padded with '0' to 20 digits, so a culture
        /// sort key orders numbers by value. For example, "x7" becomes "x" followed by nineteen
        /// zeros and "7". Runs with 20 or more significant digits are kept unpadded. The builder is
        /// created only at the first digit, so a string with no digits is returned as is.
        /// </summary>
        private static string CatPadDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder sb = null;
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] >= '0' && s[i] <= '9')
                {
                    int j = i;
                    while (j < s.Length && s[j] >= '0' && s[j] <= '9') j++;
                    // At least one digit is kept, so "000" pads out from "0".
                    int t = i;
                    while (t < j - 1 && s[t] == '0') t++;
                    // The text before the first digit run is copied exactly once, when the builder
                    // is created.
                    if (sb == null) { sb = new System.Text.StringBuilder(s.Length + 40); sb.Append(s, 0, i); }
                    int len = j - t;
                    if (len < 20) sb.Append('0', 20 - len);
                    sb.Append(s, t, len);
                    i = j;
                }
                else { if (sb != null) sb.Append(s[i]); i++; }
            }
            return sb != null ? sb.ToString() : s;
        }

        /// <summary>
        /// Convenience overload that does not report sort names.
        /// </summary>
        private static ProdLite[] SortCatalogProducts(ProdLite[] group, string nl)
        {
            return SortCatalogProducts(group, nl, null);
        }

        /// <summary>
        /// Returns a new sorted array and leaves the input untouched. With fewer than two items it
        /// returns the input itself and leaves keysOut unfilled. The order is total and repeatable:
        /// padded culture sort key, then natural compare of raw names, then ordinal barcode (a null
        /// product counts as ""), then original index. If keysOut is given it needs at least n
        /// slots and receives the names in sorted order.
        /// </summary>
        private static ProdLite[] SortCatalogProducts(ProdLite[] group, string nl, string[] keysOut)
        {
            if (group == null || group.Length < 2) return group;
            int n = group.Length;
            string[] keys = new string[n];
            ProdLite[] arr = new ProdLite[n];
            System.Array.Copy(group, arr, n);
            // CatSortName is computed once per item, not once per comparison.
            for (int i = 0; i < n; i++) keys[i] = CatSortName(arr[i], nl);
            // Sort keys are built in advance so the comparer does no culture work per comparison.
            System.Globalization.SortKey[] sk = new System.Globalization.SortKey[n];
            for (int i = 0; i < n; i++) sk[i] = s_catCmp.GetSortKey(CatPadDigits(keys[i]),
                System.Globalization.CompareOptions.IgnoreCase |
                System.Globalization.CompareOptions.IgnoreNonSpace |
                System.Globalization.CompareOptions.IgnoreKanaType |
                System.Globalization.CompareOptions.IgnoreWidth);
            int[] rank = new int[n];
            for (int i = 0; i < n; i++) rank[i] = i;
            Array.Sort(rank, (x, y) =>
            {
                int c = System.Globalization.SortKey.Compare(sk[x], sk[y]);
                // The natural compare only breaks ties where the culture keys are equal.
                if (c == 0) c = CatNaturalCompare(keys[x], keys[y]);
                if (c != 0) return c;
                c = string.CompareOrdinal(
                    arr[x] != null ? arr[x].Barcode : "",
                    arr[y] != null ? arr[y].Barcode : "");
                if (c != 0) return c;
                // The original index is the last tiebreak because Array.Sort is not stable.
                return x.CompareTo(y);
            });
            var sorted = new ProdLite[n];
            // rank[r] holds the original index of the item that ends up at position r.
            for (int r = 0; r < n; r++) sorted[r] = arr[rank[r]];
            if (keysOut != null)
                for (int r = 0; r < n; r++) keysOut[r] = keys[rank[r]];
            return sorted;
        }

        /// <summary>
        /// Fast path: when the snapshot for the language contains every product with the same sort
        /// name and barcode it was built with, the group is ordered by stored rank. A null product,
        /// an unknown product, a changed name or a changed barcode drops to a full sort and
        /// requests a rebuild. Any nl other than "zh" uses the "es" snapshot.
        /// </summary>
        private ProdLite[] CatSortGroup(ProdLite[] group, string nl)
        {
            if (group == null || group.Length < 2) return group;
            bool zh = nl == "zh";
            CatRankSnap snap = zh ? _catRankZh : _catRankEs;
            if (snap != null)
            {
                int n = group.Length;
                int[] rank = new int[n];
                bool ok = true;
                for (int i = 0; i < n; i++)
                {
                    ProdLite p = group[i];
                    int r;
                    if (p == null || !snap.Rank.TryGetValue(p, out r) ||
                        !string.Equals(snap.Name[r], CatSortName(p, nl), StringComparison.Ordinal) ||
                        !string.Equals(snap.Bc[r],
                            p.Barcode != null ? p.Barcode : "", StringComparison.Ordinal))
                    { ok = false; break; }
                    rank[i] = r;
                }
                if (ok)
                {
                    var res = new ProdLite[n];
                    Array.Copy(group, res, n);
                    // Sorts the copy in step with the ranks. Ranks in a snapshot are unique, so
                    // the order is deterministic.
                    Array.Sort(rank, res);
                    return res;
                }
            }
            // This call's own result still comes from the direct sort; the rebuild only helps
            // later calls.
            CatRankWant(zh ? "zh" : "es", 0);
            return SortCatalogProducts(group, nl);
        }

        /// <summary>
        /// Marks a language as wanted and starts the builder thread if none is running. The due
        /// time is now plus delayMs (10,000 ticks per ms), but never earlier than the last build
        /// plus SlvMirUsersEvery. If the thread is already running, this can only pull its due time
        /// earlier.
        /// </summary>
        private void CatRankWant(string nl, int delayMs)
        {
            long due, floor;
            bool start = false;
            lock (_catRankGate)
            {
                // Remembers that "es" was ever requested, so CatRankOnIndexReady rebuilds it only
                // in that case.
                if (nl != "zh") _catRankEsUsed = true;
                // If this language is being built right now and no delay is asked, nothing is
                // queued. This keeps fallback sorts during a build from requesting the same build
                // again.
                if (string.Equals(_catRankBusyNl, nl, StringComparison.Ordinal) && delayMs <= 0) return;
                if (nl == "zh") _catRankWantZh = true; else _catRankWantEs = true;
                due = DateTime.UtcNow.Ticks + delayMs * 10000L;
                floor = _catRankLast + SlvMirUsersEvery;
                if (due < floor) due = floor;
                if (_catRankRun)
                {
                    if (due < _catRankDue) _catRankDue = due;
                    return;
                }
                _catRankDue = due;
                _catRankRun = true;
                start = true;
            }
            if (start)
            {
                try
                {
                    var t = new Thread(CatRankLoop);
                    t.IsBackground = true;
                    t.Priority = ThreadPriority.BelowNormal;
                    t.Name = "torrelor-cat-rank";
                    t.Start();
                }
                catch
                {
                    // Clears the running flag if the thread fails to start, so a later call can
                    // try again.
                    lock (_catRankGate) { _catRankRun = false; }
                }
            }
        }

        /// <summary>
        /// Once due, each pass picks "zh" before "es" and schedules the next build SlvMirUsersEvery
        /// later. When the due time arrives with nothing wanted, it clears _catRankRun and exits
        /// inside the lock, so CatRankWant sees that no thread is running and starts a new one.
        /// </summary>
        private void CatRankLoop()
        {
            while (true)
            {
                string nl = null;
                lock (_catRankGate)
                {
                    long now = DateTime.UtcNow.Ticks;
                    if (now >= _catRankDue)
                    {
                        if (_catRankWantZh) { nl = "zh"; _catRankWantZh = false; }
                        else if (_catRankWantEs) { nl = "es"; _catRankWantEs = false; }
                        else { _catRankRun = false; break; }
                        _catRankLast = now;
                        _catRankDue = now + SlvMirUsersEvery;
                        _catRankBusyNl = nl;
                    }
                }
                // Not due yet: waits SlvImgGapMs and polls again.
                if (nl == null) { Thread.Sleep(SlvImgGapMs); continue; }
                // A failed build is swallowed so the loop keeps running; the previous snapshot
                // stays in place.
                try { CatRankBuild(nl); } catch { }
                // Clears the busy marker so later requests for this language can queue again.
                lock (_catRankGate) { _catRankBusyNl = null; }
            }
        }

        /// <summary>
        /// Copies the product list under _prodIdxLock, drops null and Gone entries, and sorts
        /// outside the lock. It then publishes a snapshot that maps each product to its rank and
        /// stores the sort name and barcode at that rank, which CatSortGroup checks. The snapshot
        /// is published by a single reference assignment.
        /// </summary>
        private void CatRankBuild(string nl)
        {
            if (!_prodIdxReady) return;
            int t0 = Environment.TickCount;
            ProdLite[] arr;
            int n;
            lock (_prodIdxLock)
            {
                var l = _prodList;
                if (l == null) return;
                n = l.Count;
                arr = new ProdLite[n];
                l.CopyTo(arr, 0);
            }
            var f = new List<ProdLite>(n);
            // The reverse walk changes only the input order, which matters just for the final
            // index tiebreak.
            for (int i = n - 1; i >= 0; i--)
            {
                var p = arr[i];
                if (p != null && !p.Gone) f.Add(p);
            }
            arr = null;
            n = f.Count;
            string[] keysIdx = new string[n];
            var sorted = SortCatalogProducts(f.ToArray(), nl, keysIdx);
            if (sorted == null) return;
            n = sorted.Length;
            var snap = new CatRankSnap();
            snap.Rank = new Dictionary<ProdLite, int>(n);
            snap.Name = new string[n];
            snap.Bc = new string[n];
            for (int i = 0; i < n; i++)
            {
                var p = sorted[i];
                snap.Rank[p] = i;
                // SortCatalogProducts leaves keysIdx unfilled for fewer than two products, so the
                // name is computed here in that case.
                string t = n >= 2 ? keysIdx[i] : CatSortName(p, nl);
                snap.Name[i] = t != null ? t : "";
                snap.Bc[i] = p.Barcode != null ? p.Barcode : "";
            }
            // Checked again after sorting, so no snapshot is published once the index is no longer
            // ready.
            if (!_prodIdxReady) return;
            if (nl == "zh") _catRankZh = snap; else _catRankEs = snap;
            try { BootLog.Mark("cat rank " + nl + " n=" + n + " ms=" + (Environment.TickCount - t0)); }
            catch { }
        }

        // 索引换代后清空排名快照并在后台重建；重建期间 CatSortGroup 回退到直接排序
        private void CatRankOnIndexReady()
        {
            _catRankZh = null; _catRankEs = null;
            int n = 0;
            try
            {
                lock (_prodIdxLock) { n = _prodList != null ? _prodList.Count : 0; }
            }
            catch { n = 0; }
            // Lists under 1000 products get no snapshot, so CatSortGroup sorts them directly each
            // time; 3000 ms is a delay, still subject to the throttle floor.
            if (n < 1000) return;
            CatRankWant("zh", 3000);
            bool esUsed;
            lock (_catRankGate) esUsed = _catRankEsUsed;
            if (esUsed) CatRankWant("es", 3000);
        }

        /// <summary>
        /// Returns null for any other path so the caller can try other routes. Non-loopback callers
        /// must be unblocked and paired, every caller must pass AllowDb, and only GET is accepted.
        /// A "pos" parameter selects position lookup; otherwise the request is a search. Exceptions
        /// become a 500 response carrying the message.
        /// </summary>
        private HttpRes TryCatalogFindRoute(HttpReq req, string path, string method, bool loop,
            string device, string user, string kind)
        {
            if (path != "/api/catalog-find") return null;
            if (!loop)
            {
                if (IsBlocked(req, device) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            if (method != "GET") return Json(405, "{\"ok\":false}");
            try
            {
                string full = req.Path ?? "";
                string pos = QueryVal(full, "pos") ?? "";
                if (pos.Length > 0) return CatalogFindPos(full);
                return CatalogFindSearch(full);
            }
            catch (Exception ex) { return Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}"); }
        }

        /// <summary>
        /// The query is folded, split on spaces and tabs, and de-duplicated. A product matches only
        /// if every token appears in its folded key. Matches are grouped into exact code hits,
        /// name-prefix hits on the first token, and other hits. Each group is capped at limit, and
        /// groups are returned in that priority. "total" counts every match, not only those
        /// returned.
        /// </summary>
        private HttpRes CatalogFindSearch(string full)
        {
            string q = (QueryVal(full, "q") ?? "").Trim();
            // A missing or non-numeric limit leaves 0, which the next line turns into 20; values
            // are then clamped to 1..100.
            int limit = 20; int.TryParse(QueryVal(full, "limit"), out limit);
            if (limit < 1) limit = 20;
            if (limit > 100) limit = 100;
            var toks = new List<string>();
            var parts = CfFold(q).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int k = 0; k < parts.Length; k++) if (toks.IndexOf(parts[k]) < 0) toks.Add(parts[k]);
            if (toks.Count == 0) return Json(200, "{\"ok\":true,\"ready\":true,\"total\":0,\"products\":[]}");
            EnsureProductIndex();
            if (!_prodIdxReady || _prodList == null) return Json(200, "{\"ok\":false,\"ready\":false}");
            ProdLite[] all; string[] keys;
            CfSnapshot(out all, out keys);
            if (all == null) return Json(200, "{\"ok\":false,\"ready\":false}");
            string key0 = toks[0];
            // The de-duplicated tokens are joined with single spaces and compared to whole folded
            // codes, so "ab  ab" is looked up as "ab".
            string codeOnly = string.Join(" ", toks.ToArray());
            var exact = new List<ProdLite>();
            var codePre = new List<ProdLite>();
            var nameHit = new List<ProdLite>();
            int total = 0;
            for (int i = all.Length - 1; i >= 0; i--)
            {
                string ln = keys[i];
                if (ln == null) continue;
                bool mall = true;
                for (int j = 0; j < toks.Count; j++) if (ln.IndexOf(toks[j], StringComparison.Ordinal) < 0) { mall = false; break; }
                if (!mall) continue;
                var p = all[i];
                if (p == null || p.Gone) continue;
                total++;
                // A code hit is never added to the prefix or name groups.
                if (CfCodeIs(p, codeOnly)) { if (exact.Count < limit) exact.Add(p); continue; }
                if (CfFold(p.Name).StartsWith(key0, StringComparison.Ordinal) ||
                    CfFold(p.NameZh).StartsWith(key0, StringComparison.Ordinal) ||
                    CfFold(p.NameEs).StartsWith(key0, StringComparison.Ordinal)) { if (codePre.Count < limit) codePre.Add(p); continue; }
                if (nameHit.Count < limit) nameHit.Add(p);
            }
            var ret = new List<ProdLite>(limit);
            ret.AddRange(exact);
            for (int i = 0; i < codePre.Count && ret.Count < limit; i++) ret.Add(codePre[i]);
            for (int i = 0; i < nameHit.Count && ret.Count < limit; i++) ret.Add(nameHit[i]);
            if (ret.Count > limit) ret.RemoveRange(limit, ret.Count - limit);
            var sb = new StringBuilder(256 + ret.Count * 420);
            sb.Append("{\"ok\":true,\"ready\":true,\"total\":").Append(total);
            sb.Append(",\"exact\":").Append(exact.Count);
            sb.Append(",\"products\":[");
            for (int i = 0; i < ret.Count; i++) { if (i > 0) sb.Append(','); sb.Append(ProdLiteObjectJson(ret[i])); }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Returns the index of the product with Id equal to "pos" inside the filtered category
        /// list, or -1, together with the filtered total. A pos that is not an integer gives 400.
        /// The "known" keys apply only to the flat unclassified view, and the "subs" keys only when
        /// sub is "-".
        /// </summary>
        private HttpRes CatalogFindPos(string full)
        {
            int targetId;
            if (!int.TryParse((QueryVal(full, "pos") ?? "").Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out targetId))
                return Json(400, "{\"ok\":false,\"error\":\"pos\"}");
            string cat = (QueryVal(full, "cat") ?? "").Trim();
            string sub = (QueryVal(full, "sub") ?? "").Trim();
            // An empty cat takes the same literal that the unclassified check below compares
            // against.
            if (cat.Length == 0) cat = "未分配";
            EnsureProductIndex();
            if (!_prodIdxReady || _prodList == null) return Json(200, "{\"ok\":false,\"ready\":false}");
            ProdLite[] arr; int n;
            lock (_prodIdxLock)
            {
                var l = _prodList;
                if (l == null) return Json(200, "{\"ok\":false,\"ready\":false}");
                n = l.Count; arr = new ProdLite[n]; l.CopyTo(arr, 0);
            }
            bool flat = sub.Length == 0;
            bool unclassified = string.Equals(cat, "未分配", StringComparison.Ordinal);
            ProdLite[] all = FilterCatalogProducts(arr, n, cat, sub,
                (flat && unclassified) ? SplitCatalogKeys(QueryVal(full, "known") ?? "") : null,
                sub == "-" ? SplitCatalogKeys(QueryVal(full, "subs") ?? "") : null);
            int pos = -1;
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].Id == targetId) { pos = i; break; }
            return Json(200, "{\"ok\":true,\"pos\":" + pos + ",\"total\":" + all.Length + "}");
        }
        /// <summary>
        /// True when the folded barcode, the short code or any entry in Codes equals q exactly. An
        /// empty q never matches, and null fields fold to "".
        /// </summary>
        private static bool CfCodeIs(ProdLite p, string q)
        {
            if (q.Length == 0) return false;
            if (CfFold(p.Barcode) == q || CfFold(p.ShortCode) == q) return true;
            string[] cs = p.Codes;
            if (cs != null)
                for (int i = 0; i < cs.Length; i++) if (CfFold(cs[i]) == q) return true;
            return false;
        }
        /// <summary>
        /// Reuses the cached arrays when the index revision and count are unchanged and the cache
        /// is younger than YsQuietTicks; otherwise it rebuilds them. Each key holds the folded
        /// names and codes, each followed by char 1, so a space-free token cannot match across two
        /// fields. Null or Gone products keep a null key, which search skips.
        /// </summary>
        private void CfSnapshot(out ProdLite[] all, out string[] keys)
        {
            string rev; int count; int n; List<ProdLite> list;
            lock (_prodIdxLock)
            {
                rev = ProdIdxRevLocked();
                count = _prodList != null ? _prodList.Count : 0;
            }
            long now = DateTime.UtcNow.Ticks;
            lock (_cfGate)
            {
                if (_cfAll != null && _cfRev == rev && _cfCount == count &&
                        now - _cfAt < YsQuietTicks) { all = _cfAll; keys = _cfKey; return; }
            }
            lock (_prodIdxLock)
            {
                list = _prodList;
                if (list == null) { all = null; keys = null; return; }
                n = list.Count;
                all = new ProdLite[n];
                list.CopyTo(all, 0);
            }
            keys = new string[n];
            var sb = new StringBuilder(160);
            for (int i = 0; i < n; i++)
            {
                var p = all[i];
                if (p == null || p.Gone) continue;
                // One builder is reused for every product.
                sb.Length = 0;
                CfAppend(sb, p.Name); CfAppend(sb, p.NameZh); CfAppend(sb, p.NameEs);
                CfAppend(sb, p.Barcode); CfAppend(sb, p.ShortCode);
                if (p.Codes != null) for (int k = 0; k < p.Codes.Length; k++) CfAppend(sb, p.Codes[k]);
                keys[i] = sb.ToString();
            }
            // Two concurrent rebuilds can both reach this point; the later write replaces the
            // earlier one.
            lock (_cfGate) { _cfAll = all; _cfKey = keys; _cfRev = rev; _cfCount = count; _cfAt = now; }
        }
        private static void CfAppend(StringBuilder sb, string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            CfFoldInto(sb, s);
            sb.Append((char)1);
        }
        /// <summary>
        /// Null or empty input gives "".
        /// </summary>
        private static string CfFold(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            CfFoldInto(sb, s);
            return sb.ToString();
        }
        /// <summary>
        /// Characters below the table size go through the map. U+3000 (ideographic space) becomes
        /// an ASCII space, so it also splits query tokens. All other characters are copied
        /// unchanged.
        /// </summary>
        private static void CfFoldInto(StringBuilder sb, string s)
        {
            char[] map = CfMap();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < map.Length) sb.Append(map[c]);
                else if (c == 0x3000) sb.Append(' ');
                else sb.Append(c);
            }
        }
        /// <summary>
        /// Builds a lazy table for 0x250 characters. Each character is upper-cased invariantly;
        /// from 0x80 up, if the canonical decomposition starts with an ASCII character, that
        /// character is used instead. Example: 'é' becomes 'É', which decomposes to "E" plus a
        /// combining accent, so it maps to 'E'. Concurrent first calls may each build the table,
        /// but the results are identical.
        /// </summary>
        private static char[] CfMap()
        {
            char[] m = _cfFoldMap;
            if (m != null) return m;
            m = new char[0x250];
            for (int x = 0; x < m.Length; x++)
            {
                char t = (char)x;
                char u = char.ToUpperInvariant(t);
                if (x >= 0x80)
                {
                    try
                    {
                        string d = u.ToString().Normalize(NormalizationForm.FormD);
                        if (d.Length > 0 && d[0] < 0x80) u = d[0];
                    }
                    catch { }
                }
                m[x] = u;
            }
            _cfFoldMap = m;
            return m;
        }
        private string BmFile() { return Path.Combine(StoreDir(), "brand-manual.json"); }
        /// <summary>
        /// Handles /api/autocls only for "brand-preview" or actions starting with "brand-man";
        /// other actions return null so other handlers see them. It runs the same pairing and
        /// access checks as catalog find. Save and delete require POST; a slave forwards them to
        /// the master, while a master checks permission and parses the body as a JSON object.
        /// </summary>
        private HttpRes TryBrandManRoute(HttpReq req, string path, string method, bool loop,
            string device, string user, string kind)
        {
            if (path != "/api/autocls") return null;
            string full = req.Path ?? "";
            string act = QueryVal(full, "action") ?? "";
            if (!act.StartsWith("brand-man", StringComparison.Ordinal) && act != "brand-preview") return null;
            if (!loop)
            {
                if (IsBlocked(req, device) || !KeyPaired(req)) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            try
            {
                if (act == "brand-preview") return BmPreview(full);
                bool slave = HubKind() == "slave";
                // On a slave, each list request forces a fresh fetch from the master.
                if (act == "brand-man") return Json(200, slave ? BmSlaveList(true) : BmListJson());
                if (act != "brand-man-save" && act != "brand-man-del") return Json(400, "{\"ok\":false,\"error\":\"action\"}");
                if (method != "POST") return Json(405, "{\"ok\":false}");
                if (slave) return BmViaMaster(act, req, user);
                // Loopback calls with no user skip the permission check.
                if (!loop || (user ?? "").Trim().Length > 0)
                {
                    if (!BmPermOk(user, kind)) return Json(200, "{\"ok\":false,\"error\":\"perm\"}");
                }
                var o = MiniJson.Parse(BodyText(req.Body)) as Dictionary<string, object>;
                if (o == null) return Json(400, "{\"ok\":false,\"error\":\"json\"}");
                return act == "brand-man-save" ? BmSave(req, o, user) : BmDelete(req, o, user);
            }
            catch (Exception ex) { return Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}"); }
        }
        /// <summary>
        /// The owner flag grants access. Otherwise the user's row must have editProducts set, which
        /// defaults to false.
        /// </summary>
        private bool BmPermOk(string user, string kind)
        {
            bool owner;
            var row = HaiUserPack(user, kind, out owner);
            if (owner) return true;
            if (row == null) return false;
            return HaiPermBool(row, "editProducts", false);
        }
        /// <summary>
        /// Strips the scheme and any path from _masterHost and adds port 18765 when none is given.
        /// It then POSTs the body with the user in the query, using a 10 s timeout. A reply is
        /// accepted only if it starts with '{'. Setting _bmSlaveAt to 0 makes the next non-forced
        /// list refetch, so the change shows up.
        /// </summary>
        private HttpRes BmViaMaster(string action, HttpReq req, string user)
        {
            string host = (_masterHost ?? "").Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
            int slash = host.IndexOf('/');
            if (slash >= 0) host = host.Substring(0, slash);
            if (host.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"no_master\"}");
            if (host.IndexOf(':') < 0) host += ":18765";
            string url = "http://" + host + "/api/autocls?action=" + action + "&u=" + Uri.EscapeDataString(user ?? "");
            string remote = FetchRemoteJson("POST", url, BodyText(req.Body), "", _deviceId, "pc", user ?? "", 10000);
            if (string.IsNullOrEmpty(remote) || !remote.TrimStart().StartsWith("{", StringComparison.Ordinal))
                return Json(200, "{\"ok\":false,\"error\":\"master\"}");
            lock (_bmLock) { _bmSlaveAt = 0; }
            return Json(200, remote);
        }
        /// <summary>
        /// Returns the cached JSON while it is younger than SlvMirUsersEvery, unless force is set.
        /// Otherwise it fetches from the master with a 5 s timeout. The timestamp is updated even
        /// when the fetch fails, so a non-forced caller does not retry until the interval passes.
        /// With no cache it falls back to an empty brand list.
        /// </summary>
        private string BmSlaveList(bool force)
        {
            long now = DateTime.UtcNow.Ticks;
            lock (_bmLock) { if (!force && _bmSlaveJson.Length > 0 && now - _bmSlaveAt < SlvMirUsersEvery) return _bmSlaveJson; }
            string host = (_masterHost ?? "").Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
            int slash = host.IndexOf('/');
            if (slash >= 0) host = host.Substring(0, slash);
            string remote = "";
            if (host.Length > 0)
            {
            if (host.IndexOf(':') < 0) host += ":18765";
            try { remote = FetchRemoteJson("GET", "http://" + host + "/api/autocls?action=brand-man", null, "", _deviceId, "pc", "", 5000); }
            catch { remote = ""; }
            }
            lock (_bmLock)
            {
                // Requiring the key after index 0 means the text cannot start with it; only a
                // reply that passes is cached and applied.
                if (!string.IsNullOrEmpty(remote) && remote.IndexOf("\"brands\"", StringComparison.Ordinal) > 0)
                {
                    _bmSlaveJson = remote;
                    BmApply(MiniJson.Parse(remote) as Dictionary<string, object>);
                }
                _bmSlaveAt = now;
                return _bmSlaveJson.Length > 0 ? _bmSlaveJson : "{\"ok\":true,\"brands\":[]}";
            }
        }
        /// <summary>
        /// A slave refreshes its mirror if stale; a master reloads the file. All errors are
        /// swallowed.
        /// </summary>
        private void AcManEnsure()
        {
            try
            {
                if (HubKind() == "slave") { BmSlaveList(false); return; }
                BmLoad();
            }
            catch { }
        }
        /// <summary>
        /// The file is read and parsed on every call, but BmApply runs only when the stamp differs
        /// from the last one applied. A missing or unreadable file gives stamp 0, so a file deleted
        /// after a nonzero stamp leads to BmApply(null).
        /// </summary>
        private HaiLocal BmLoad()
        {
            string f = BmFile();
            long stamp = 0;
            try
            {
                if (File.Exists(f))
                {
                    long t = File.GetLastWriteTimeUtc(f).Ticks;
                    // 修改时间与文件长度异或，作为文件变更标记
                    stamp = t ^ new FileInfo(f).Length;
                }
            }
            catch { }
            lock (_bmLock)
            {
                Dictionary<string, object> root = null;
                try { if (File.Exists(f)) root = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>; }
                catch { root = null; }
                if (stamp != _bmStamp) { BmApply(root); _bmStamp = stamp; }
                return BmRows(root);
            }
        }
        /// <summary>
        /// Keeps only entries of "brands" that are objects with a non-empty name; a missing root or
        /// array gives an empty list.
        /// </summary>
        private static HaiLocal BmRows(Dictionary<string, object> root)
        {
            var rows = new HaiLocal();
            var arr = root != null ? MiniJson.Get(root, "brands") as List<object> : null;
            if (arr == null) return rows;
            for (int i = 0; i < arr.Count; i++)
            {
                var o = arr[i] as Dictionary<string, object>;
                if (o != null && MiniJson.Str(o, "name").Length > 0) rows.Add(o);
            }
            return rows;
        }
        /// <summary>
        /// Normalises the "alias" array through BmNorm and drops empty values and duplicates,
        /// keeping first-seen order; items that are not strings are passed as null.
        /// </summary>
        private static List<string> BmAliases(Dictionary<string, object> d)
        {
            var arr = new List<string>();
            var src = MiniJson.Get(d, "alias") as List<object>;
            if (src == null) return arr;
            for (int i = 0; i < src.Count; i++)
            {
                string v = BmNorm(src[i] as string);
                if (v.Length > 0 && arr.IndexOf(v) < 0) arr.Add(v);
            }
            return arr;
        }
    }
}
