/*
 * Aggregates sales from a JSON sales file into cash totals, a capped listing, a top-products
 * ranking and a slow-movers list, and renders them as one JSON response. Date filtering uses the
 * first ten characters of created_at (or createdAt), compared ordinally as yyyy-MM-dd text; if
 * neither bound is a ten-character date, nothing is filtered. Byte-level walkers step through the
 * top-level sales array with MatchObject, and per-sale helpers walk each sale's items array to
 * update SaleRankBag and SlowBag rows keyed by barcode, product id or name. Ticket helpers
 * normalize numbers with CompactTicketKey to find sales, read split (vf_split) halves and renumber
 * a sale by rewriting its top-level string fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor {
    public static partial class ShopTicketSync {
        /// <summary>
        /// Starting at the opening bracket at open, tracks nesting depth and captures the string
        /// values of "uid" and "hash" keys that sit directly in the outer container, returning the
        /// index of the bracket that closes it, or -1 on an unterminated string or end of data. For
        /// {"uid":"A1"} starting at 0 it returns 11 with uid "A1". A later duplicate key overwrites
        /// an earlier one.
        /// </summary>
        static int SaleTopKeys(byte[] d, int open, out string uid, out string hash) {
            uid = "";
            hash = "";
            int depth = 0;
            bool wantVal = false;
            string pend = null;
            for (int i = open; i < d.Length; i++) {
                byte c = d[i];
                // Byte 34 is the double quote; the inner loop finds the closing quote, stepping
                // over any byte that follows a backslash (92) so escaped quotes do not end the
                // string.
                if (c == 34) {
                    int s = i + 1;
                    int e = s;
                    bool esc = false;
                    while (e < d.Length) {
                        if (esc) {
                            esc = false;
                        }
                        else if (d[e] == 92) {
                            esc = true;
                        }
                        else if (d[e] == 34) {
                            break;
                        }
                        e++;
                    }
                    if (e >= d.Length) {
                        return -1;
                    }
                    // Strings nested deeper than the outer container are skipped whole via i = e
                    // and never examined as keys or values.
                    if (depth == 1) {
                        if (wantVal && pend != null) {
                            // The bytes are decoded as they are, so escape sequences remain in the
                            // captured value.
                            string sv = Encoding.UTF8.GetString(d, s, e - s);
                            if (pend == "uid") {
                                uid = sv;
                            }
                            else {
                                hash = sv;
                            }
                            wantVal = false;
                            pend = null;
                        }
                        else if (!wantVal) {
                            // A string counts as a key only when the next non-whitespace byte is a
                            // colon (58); its bytes are compared against ASCII "uid" and "hash".
                            int kl = e - s;
                            int j = SkipWs(d, e + 1);
                            if (j < d.Length && d[j] == 58) {
                                if (kl == 3 && d[s] == 117 && d[s + 1] == 105 && d[s + 2] == 100) {
                                    wantVal = true;
                                    pend = "uid";
                                }
                                else if (kl == 4 && d[s] == 104 && d[s + 1] == 97 && d[s + 2] == 115 && d[s + 3] == 104) {
                                    wantVal = true;
                                    pend = "hash";
                                }
                                // Jumping to the colon makes the loop's i++ land after it, so the
                                // next string read is this key's value. Any other key leaves
                                // wantVal false, so its value string fails the colon test and is
                                // skipped.
                                i = j;
                                continue;
                            }
                        }
                    }
                    i = e;
                }
                else if (c == 123 || c == 91) {
                    // Bytes 123 and 91 open an object or array; entering one below the top level
                    // drops any pending key, so a uid whose value is an object or array is not
                    // captured.
                    depth++;
                    if (depth > 1) {
                        wantVal = false;
                        pend = null;
                    }
                }
                else if (c == 125 || c == 93) {
                    depth--;
                    // Depth back to zero means the closing byte of the outer container has been
                    // reached, and its index is the result.
                    if (depth == 0) {
                        return i;
                    }
                }
                else if (depth == 1) {
                    // Any non-whitespace byte after the colon (a number, true, null) cancels the
                    // pending key, so only string values are ever captured.
                    if (wantVal) {
                        bool ws = c == 32 || c == 10 || c == 13 || c == 9;
                        if (!ws) {
                            wantVal = false;
                            pend = null;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Takes the first ten characters of created_at, falling back to createdAt; a value shorter
        /// than ten characters, or an absent one, yields "". The text is not checked to be a real
        /// date.
        /// </summary>
        public static string SaleYmd(string json) {
            if (string.IsNullOrEmpty(json)) {
                return "";
            }
            string ca = JsonStr(json, "created_at");
            if (ca.Length == 0) {
                ca = JsonStr(json, "createdAt");
            }
            if (ca.Length >= 10) {
                return ca.Substring(0, 10);
            }
            return "";
        }

        /// <summary>Ambos límites vacíos = sin filtro (ojo: no confundir con un solo día).</summary>
        public static bool IsAllRange(string from, string to) {
            if (from == null) {
                from = "";
            }
            if (to == null) {
                to = "";
            }
            // A bound only counts when it is exactly ten characters long; a nine- or
            // eleven-character bound is treated like an empty one, and a single valid bound is
            // enough to turn filtering on.
            return from.Length != 10 && to.Length != 10;
        }

        /// <summary>
        /// Both bounds are inclusive and either may be open. Ordinal comparison gives chronological
        /// order because zero-padded yyyy-MM-dd text sorts the same way; a longer ymd is cut to its
        /// first ten characters and a shorter or null one is never in range.
        /// </summary>
        public static bool YmdInRange(string ymd, string from, string to) {
            if (IsAllRange(from, to)) {
                return true;
            }
            if (ymd == null || ymd.Length < 10) {
                return false;
            }
            if (ymd.Length > 10) {
                ymd = ymd.Substring(0, 10);
            }
            if (from != null && from.Length == 10) {
                if (string.CompareOrdinal(ymd, from) < 0) {
                    return false;
                }
            }
            if (to != null && to.Length == 10) {
                if (string.CompareOrdinal(ymd, to) > 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clamps the list size to 1..100000; zero or a negative max means the 100000 ceiling
        /// rather than an empty list.
        /// </summary>
        public static int RangeListCap(string from, string to, int max) {
            int hard = 100000;
            if (max < 1) {
                max = hard;
            }
            if (max > hard) {
                max = hard;
            }
            return max;
        }

        /// <summary>Acopia solo ventas del rango en list + agrega a o.</summary>
        public static void CollectSaleInRange(
                string one, string from, string to, int maxList,
                List<string> list, DayCashSum o, Dictionary<string, bool> have) {
            // Same collection without a ranking or slow-movers bag.
            CollectSaleInRange(one, from, to, maxList, list, o, have, null, null);
        }

        /// <summary>Igual que CollectSaleInRange y además alimenta top[] y slow-movers del mismo venta JSON.</summary>
        public static void CollectSaleInRange(
                string one, string from, string to, int maxList,
                List<string> list, DayCashSum o, Dictionary<string, bool> have,
                SaleRankBag rank, SlowBag slow) {
            // Without a sale or a totals object nothing is recorded, not even in the slow bag.
            if (string.IsNullOrEmpty(one) || o == null) {
                return;
            }
            bool all = IsAllRange(from, to);
            bool inR = all || YmdInRange(SaleYmd(one), from, to);
            if (!inR) {
                // Sales outside the range still feed the slow bag, so last-sold dates reflect
                // every sale seen, not just the selected range.
                if (slow != null) {
                    AddSaleJsonToSlow(one, slow);
                }
                return;
            }
            // The dedup id is the first non-empty of uid, ticket_number and the bare id value; a
            // sale with none of them is never skipped as a duplicate.
            string uid = JsonStr(one, "uid");
            if (uid.Length == 0) {
                uid = JsonStr(one, "ticket_number");
            }
            if (uid.Length == 0) {
                uid = JsonBare(one, "id");
            }
            // A sale already in have is skipped entirely, so it also does not reach the listing,
            // the ranking or the slow bag.
            if (uid.Length > 0 && have != null && have.ContainsKey(uid)) {
                return;
            }
            // Totals are added before the listing check, so sales past the maxList cap still count
            // in the totals even though they are not listed.
            AddSalePayParts(o, one, have);
            if (list != null && list.Count < maxList) {
                list.Add(one);
            }
            if (rank != null) {
                AddSaleJsonToRank(one, rank);
            }
            if (slow != null) {
                AddSaleJsonToSlow(one, slow);
            }
        }

        public static void CollectSalesInRange(
                byte[] file, string from, string to, int maxList,
                List<string> list, DayCashSum o, Dictionary<string, bool> have) {
            CollectSalesInRange(file, from, to, maxList, list, o, have, null, null);
        }

        /// <summary>
        /// Locates the sales array in the raw file and walks its top-level objects. Each object's
        /// date is read directly from the bytes, and only in-range objects are decoded to a string
        /// and handed to CollectSaleInRange, which checks the range again. The walk stops at the
        /// closing bracket, at any byte that is not a comma or an object start, at an unmatched
        /// object, or after 400000 iterations, with commas counting as iterations.
        /// </summary>
        public static void CollectSalesInRange(
                byte[] file, string from, string to, int maxList,
                List<string> list, DayCashSum o, Dictionary<string, bool> have,
                SaleRankBag rank, SlowBag slow) {
            if (file == null || o == null) {
                return;
            }
            if (maxList < 1) {
                // A non-positive list size falls back to 40 entries.
                maxList = 40;
            }
            int arrOpen = FindSalesArrayOpen(file);
            if (arrOpen < 0) {
                return;
            }
            if (from == null) {
                from = "";
            }
            if (to == null) {
                to = "";
            }
            bool all = IsAllRange(from, to);
            bool recentAsc = true;
            int i = SkipWs(file, arrOpen + 1);
            const int MAXELEM = 400000;
            int steps = 0;
            int oldStreak = 0;
            while (i < file.Length && steps < MAXELEM) {
                steps++;
                i = SkipWs(file, i);
                if (i >= file.Length) {
                    break;
                }
                if (file[i] == 93) {
                    return;
                }
                if (file[i] == 44) {
                    i++;
                    continue;
                }
                if (file[i] != 123) {
                    return;
                }
                int oe = MatchObject(file, i);
                if (oe < 0) {
                    return;
                }
                string ca = JsonStrRange(file, i, oe, "created_at");
                if (ca.Length == 0) {
                    ca = JsonStrRange(file, i, oe, "createdAt");
                }
                string ymd = ca.Length >= 10 ? ca.Substring(0, 10) : "";
                // Without filtering every object qualifies; with filtering an object needs a full
                // ten-character date to be considered at all.
                bool inR = all || (ymd.Length == 10 && YmdInRange(ymd, from, to));
                if (inR) {
                    oldStreak = 0;
                    // oe is the index of the object's closing brace, so the span is inclusive and
                    // its length is oe - i + 1.
                    string one = Encoding.UTF8.GetString(file, i, oe - i + 1);
                    CollectSaleInRange(one, from, to, maxList, list, o, have, rank, slow);
                }
                else {
                    if (slow != null) {
                        // Out-of-range sales are passed to the slow bag straight from the byte
                        // range, with no string decoding.
                        AddSaleBytesToSlow(file, i, oe, slow);
                    }
                    if (ymd.Length == 10 && to.Length == 10 && string.CompareOrdinal(ymd, to) > 0) {
                        oldStreak = 0;
                    }
                    else if (ymd.Length == 10) {
                        oldStreak++;
                        if (!recentAsc && oldStreak > 64) {
                            return;
                        }
                    }
                }
                i = oe + 1;
            }
        }

        public static string RecentSalesRangeJson(
                List<string> sales, int max, DayCashSum o, string from, string to) {
            return RecentSalesRangeJson(sales, max, o, from, to, null, null);
        }

        /// <summary>
        /// Builds the response object: up to RangeListCap(max) non-empty sale strings are copied in
        /// as they are (they must already be valid JSON), followed by totals from o, any fields
        /// WhPendJson appends, the top ranking and, only when a slow bag is given, the slow list. A
        /// null o produces the fields of a new DayCashSum.
        /// </summary>
        public static string RecentSalesRangeJson(
                List<string> sales, int max, DayCashSum o, string from, string to,
                SaleRankBag rank, SlowBag slow) {
            max = RangeListCap(from, to, max);
            if (o == null) {
                o = new DayCashSum();
            }
            if (from == null) {
                from = "";
            }
            if (to == null) {
                to = "";
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"sales\":[");
            int first = 0;
            if (sales != null) {
                // Empty entries are skipped and do not count toward max, so n is the number of
                // sales actually written.
                for (int i = 0; i < sales.Count && first < max; i++) {
                    string it = sales[i];
                    if (string.IsNullOrEmpty(it)) {
                        continue;
                    }
                    if (first > 0) {
                        sb.Append(',');
                    }
                    sb.Append(it);
                    first++;
                }
            }
            sb.Append("],\"n\":").Append(first);
            // totalN is the count held by the totals object, which can exceed n once the listing
            // cap is hit.
            sb.Append(",\"totalN\":").Append(o.N);
            sb.Append(",\"from\":").Append(JsonQuotePlain(from));
            sb.Append(",\"to\":").Append(JsonQuotePlain(to));
            sb.Append(",\"turnover\":").Append(MoneyStr(o.Turnover));
            sb.Append(",\"cash\":").Append(MoneyStr(o.Cash));
            sb.Append(",\"card\":").Append(MoneyStr(o.Card));
            sb.Append(",\"bizum\":").Append(MoneyStr(o.Bizum));
            sb.Append(",\"voucher\":").Append(MoneyStr(o.Voucher));
            sb.Append(",\"nCash\":").Append(o.NCash);
            sb.Append(",\"nCard\":").Append(o.NCard);
            sb.Append(",\"nBizum\":").Append(o.NBizum);
            sb.Append(",\"nVoucher\":").Append(o.NVoucher);
            sb.Append(",\"nReturn\":").Append(o.NReturn);
            sb.Append(",\"returnAmt\":").Append(MoneyStr(o.ReturnAmt));
            sb.Append(",\"valeSold\":").Append(MoneyStr(o.ValeSold));
            sb.Append(",\"nValeSold\":").Append(o.NValeSold);
            o.WhPendJson(sb);
            sb.Append(",\"top\":");
            // top is always written; a null bag renders as an empty array.
            WriteRankJson(sb, rank);
            if (slow != null) {
                sb.Append(",\"slow\":");
                WriteSlowJson(sb, slow);
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// The string is re-encoded to UTF-8 so the byte walker can be used; the end index is
        /// inclusive, hence Length - 1.
        /// </summary>
        public static void AddSaleJsonToRank(string json, SaleRankBag bag) {
            if (string.IsNullOrEmpty(json) || bag == null) {
                return;
            }
            byte[] d = Encoding.UTF8.GetBytes(json);
            AddSaleBytesToRank(d, 0, d.Length - 1, bag);
        }

        public static void AddSaleJsonToSlow(string json, SlowBag bag) {
            if (string.IsNullOrEmpty(json) || bag == null) {
                return;
            }
            byte[] d = Encoding.UTF8.GetBytes(json);
            AddSaleBytesToSlow(d, 0, d.Length - 1, bag);
        }

        /// <summary>
        /// Adds a sale's items to the ranking over the inclusive byte range [from, to]. Sales whose
        /// doc_type (or docType) is "return" and sales on the "web" channel, matched
        /// case-insensitively, are left out.
        /// </summary>
        public static void AddSaleBytesToRank(byte[] data, int from, int to, SaleRankBag bag) {
            if (data == null || bag == null || from < 0 || to >= data.Length || from > to) {
                return;
            }
            string dt = JsonStrRange(data, from, to, "doc_type");
            if (dt.Length == 0) {
                dt = JsonStrRange(data, from, to, "docType");
            }
            if (string.Equals(dt, "return", StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            string ch = JsonStrRange(data, from, to, "channel");
            if (string.Equals(ch, "web", StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            WalkSaleItems(data, from, to, bag, null, "", 0L);
        }

        /// <summary>
        /// Records last-sold times for a sale's items. The uid (falling back to ticket_number, then
        /// the bare id) is marked in HaveUid before the return check, so a return is also marked
        /// and a repeated sale is counted once. Returns add nothing. The time comes from
        /// created_ms, else from StampMs of created_at.
        /// </summary>
        public static void AddSaleBytesToSlow(byte[] data, int from, int to, SlowBag bag) {
            if (data == null || bag == null || from < 0 || to >= data.Length || from > to) {
                return;
            }
            string uid = JsonStrRange(data, from, to, "uid");
            if (uid.Length == 0) {
                uid = JsonStrRange(data, from, to, "ticket_number");
            }
            if (uid.Length == 0) {
                uid = JsonBareRange(data, from, to, "id");
            }
            if (uid.Length > 0) {
                if (bag.HaveUid.ContainsKey(uid)) {
                    return;
                }
                bag.HaveUid[uid] = true;
            }
            string dt = JsonStrRange(data, from, to, "doc_type");
            if (dt.Length == 0) {
                dt = JsonStrRange(data, from, to, "docType");
            }
            if (string.Equals(dt, "return", StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            string ca = JsonStrRange(data, from, to, "created_at");
            if (ca.Length == 0) {
                ca = JsonStrRange(data, from, to, "createdAt");
            }
            long cm = 0L;
            // TryParse leaves cm at 0 when the value is missing or not a number.
            long.TryParse(JsonBareRange(data, from, to, "created_ms"), NumberStyles.Any, CultureInfo.InvariantCulture, out cm);
            // Values above this bound are discarded and treated as missing, so the created_at text
            // is used instead.
            if (cm > 4102444800000L) {
                cm = 0L;
            }
            if (cm == 0L) {
                cm = StampMs(ca);
            }
            WalkSaleItems(data, from, to, null, bag, ca, cm);
        }

        /// <summary>
        /// Sorts non-null ranking rows by quantity, then amount, both descending, and writes at
        /// most 200 of them; a null or empty bag writes "[]".
        /// </summary>
        public static void WriteRankJson(StringBuilder sb, SaleRankBag bag) {
            if (sb == null) {
                return;
            }
            sb.Append('[');
            if (bag != null && bag.ByKey != null && bag.ByKey.Count > 0) {
                var rows = new List<RankRow>(bag.ByKey.Count);
                foreach (var kv in bag.ByKey) {
                    if (kv.Value != null) {
                        rows.Add(kv.Value);
                    }
                }
                rows.Sort(CmpRank);
                int lim = rows.Count < 200 ? rows.Count : 200;
                for (int i = 0; i < lim; i++) {
                    RankRow r = rows[i];
                    if (i > 0) {
                        sb.Append(',');
                    }
                    sb.Append("{\"name\":").Append(JsonQuotePlain(r.Name == null ? "" : r.Name));
                    sb.Append(",\"barcode\":").Append(JsonQuotePlain(r.Barcode == null ? "" : r.Barcode));
                    sb.Append(",\"qty\":").Append(QtyStr(r.Qty));
                    sb.Append(",\"amount\":").Append(MoneyStr(r.Amount));
                    sb.Append('}');
                }
            }
            sb.Append(']');
        }

        /// <summary>
        /// Lists products whose last sale date parses as yyyy-MM-dd and lies at least 30 days
        /// before the local DateTime.Today, longest gap first, at most 200. Each listed row gets
        /// its Days field set, which modifies the bag's rows.
        /// </summary>
        public static void WriteSlowJson(StringBuilder sb, SlowBag bag) {
            if (sb == null) {
                return;
            }
            sb.Append('[');
            if (bag != null && bag.ByKey != null && bag.ByKey.Count > 0) {
                DateTime today = DateTime.Today;
                var cand = new List<SlowRow>();
                foreach (var kv in bag.ByKey) {
                    SlowRow r = kv.Value;
                    if (r == null || r.LastYmd == null || r.LastYmd.Length < 10) {
                        continue;
                    }
                    DateTime ld;
                    if (!DateTime.TryParseExact(r.LastYmd.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ld)) {
                        continue;
                    }
                    // Whole days between the two midnights: a last sale 45 days ago is listed, one
                    // 29 days ago is skipped.
                    int days = (int)(today - ld.Date).TotalDays;
                    if (days < 30) {
                        continue;
                    }
                    r.Days = days;
                    cand.Add(r);
                }
                cand.Sort(CmpSlow);
                int lim = cand.Count < 200 ? cand.Count : 200;
                for (int i = 0; i < lim; i++) {
                    SlowRow r = cand[i];
                    if (i > 0) {
                        sb.Append(',');
                    }
                    sb.Append("{\"name\":").Append(JsonQuotePlain(r.Name == null ? "" : r.Name));
                    sb.Append(",\"barcode\":").Append(JsonQuotePlain(r.Barcode == null ? "" : r.Barcode));
                    sb.Append(",\"lastYmd\":").Append(JsonQuotePlain(r.LastYmd.Length >= 10 ? r.LastYmd.Substring(0, 10) : r.LastYmd));
                    sb.Append(",\"lastMs\":").Append(r.LastMs);
                    sb.Append(",\"days\":").Append(r.Days);
                    sb.Append('}');
                }
            }
            sb.Append(']');
        }

        /// <summary>
        /// Finds the "items" array inside the sale's byte range and walks up to 4000 item objects.
        /// Each item is keyed by its trimmed barcode (barcode, then ean, then code), else by
        /// product_id, else by product name; items with no key are ignored. The ranking sums
        /// quantity and subtotal whenever quantity is non-zero, so negative lines reduce totals.
        /// The slow bag only updates on positive quantities.
        /// </summary>
        static void WalkSaleItems(byte[] data, int from, int to, SaleRankBag rank, SlowBag slow, string created, long ms) {
            int arr = FindArrayOpenRange(data, from, to, "items");
            if (arr < 0) {
                return;
            }
            if (created == null) {
                created = "";
            }
            // Only the yyyy-MM-dd part of the creation time is stored as the day; a shorter
            // created value gives an empty day.
            string dayClip = created.Length >= 10 ? created.Substring(0, 10) : "";
            int i = SkipWs(data, arr + 1);
            const int MAXIT = 4000;
            int itSteps = 0;
            while (i <= to && itSteps < MAXIT) {
                itSteps++;
                i = SkipWs(data, i);
                if (i > to) {
                    break;
                }
                if (data[i] == 93) {
                    return;
                }
                if (data[i] == 44) {
                    i++;
                    continue;
                }
                if (data[i] != 123) {
                    return;
                }
                int ie = MatchObject(data, i);
                if (ie < 0) {
                    break;
                }
                // An item that closes beyond the sale's range ends the walk, so a neighbouring
                // sale's bytes are never read.
                if (ie > to) {
                    return;
                }
                double q = ParseMoney(JsonBareRange(data, i, ie, "quantity"));
                string nm = JsonStrRange(data, i, ie, "product_name");
                if (nm.Length == 0) {
                    nm = JsonStrRange(data, i, ie, "productName");
                }
                if (nm.Length == 0) {
                    nm = JsonStrRange(data, i, ie, "product_name_es");
                }
                string bc = JsonStrRange(data, i, ie, "barcode");
                if (bc.Length == 0) {
                    bc = JsonStrRange(data, i, ie, "ean");
                }
                if (bc.Length == 0) {
                    bc = JsonStrRange(data, i, ie, "code");
                }
                bc = bc.Trim();
                string pid = JsonBareRange(data, i, ie, "product_id");
                if (pid.Length == 0) {
                    pid = JsonBareRange(data, i, ie, "productId");
                }
                // A product_id of "0" is treated as absent so it cannot merge unrelated products
                // under one key.
                if (pid == "0") {
                    pid = "";
                }
                string key = bc.Length > 0 ? bc : (pid.Length > 0 ? pid : nm);
                if (key.Length == 0) {
                    i = ie + 1;
                    continue;
                }
                if (rank != null && q != 0d) {
                    RankRow rr;
                    if (!rank.ByKey.TryGetValue(key, out rr) || rr == null) {
                        rr = new RankRow();
                        rank.ByKey[key] = rr;
                    }
                    rr.Qty += q;
                    rr.Amount += ParseMoney(JsonBareRange(data, i, ie, "subtotal"));
                    // The first non-empty name and barcode seen for a key are kept; later items do
                    // not overwrite them.
                    if (rr.Name.Length == 0 && nm.Length > 0) {
                        rr.Name = nm;
                    }
                    if (rr.Barcode.Length == 0 && bc.Length > 0) {
                        rr.Barcode = bc;
                    }
                }
                if (slow != null && q > 0d) {
                    SlowRow sr;
                    if (!slow.ByKey.TryGetValue(key, out sr) || sr == null) {
                        sr = new SlowRow();
                        slow.ByKey[key] = sr;
                    }
                    // The row moves to this sale when its ms is newer, when the row has no date
                    // yet and this sale has one (even with a lower ms), or when ms ties and this
                    // day string sorts later.
                    if (ms > sr.LastMs || ((sr.LastYmd.Length == 0 && dayClip.Length > 0) || (ms == sr.LastMs && string.CompareOrdinal(dayClip, sr.LastYmd) > 0))) {
                        sr.LastMs = ms;
                        // When created is shorter than ten characters, it is stored whole;
                        // WriteSlowJson later skips such rows.
                        sr.LastYmd = dayClip.Length > 0 ? dayClip : created;
                    }
                    if (sr.Name.Length == 0 && nm.Length > 0) {
                        sr.Name = nm;
                    }
                    if (sr.Barcode.Length == 0 && bc.Length > 0) {
                        sr.Barcode = bc;
                    }
                }
                i = ie + 1;
            }
        }

        /// <summary>
        /// Null rows sort last; otherwise higher quantity first, ties broken by higher amount.
        /// </summary>
        static int CmpRank(RankRow a, RankRow b) {
            if (a == null && b == null) {
                return 0;
            }
            if (a == null) {
                return 1;
            }
            if (b == null) {
                return -1;
            }
            int c = b.Qty.CompareTo(a.Qty);
            if (c != 0) {
                return c;
            }
            return b.Amount.CompareTo(a.Amount);
        }

        /// <summary>
        /// Null rows sort last; otherwise the most days since the last sale first, ties broken by
        /// the older LastMs first.
        /// </summary>
        static int CmpSlow(SlowRow a, SlowRow b) {
            if (a == null && b == null) {
                return 0;
            }
            if (a == null) {
                return 1;
            }
            if (b == null) {
                return -1;
            }
            int c = b.Days.CompareTo(a.Days);
            if (c != 0) {
                return c;
            }
            return a.LastMs.CompareTo(b.LastMs);
        }

        /// <summary>
        /// Quita separadores comunes para buscar ticket en ventas / backend (FC-2026-…, FR-…). Si queda TFC… o TFR… tras el guion.
        /// </summary>
        public static string CompactTicketKey(string s) {
            if (string.IsNullOrEmpty(s)) {
                return "";
            }
            StringBuilder w = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                if (ch == ' ' || ch == '-' || ch == '_' || ch == '\t' || ch == '\r' || ch == '\n') {
                    continue;
                }
                if (ch >= 'a' && ch <= 'z') {
                    ch = (char)(ch - ('a' - 'A'));
                }
                w.Append(ch);
            }
            string u = w.ToString();
            int t = 0;
            while (t < u.Length && u[t] == 'T') {
                t++;
            }
            // A key made only of 'T' characters is kept whole rather than reduced to an empty
            // string.
            if (t > 0 && t < u.Length) {
                return u.Substring(t);
            }
            return u;
        }

        /// <summary>
        /// Coincide con ticket_number (o invoice_number) o con origin_ticket.
        /// </summary>
        public static bool SaleMatchesTicket(string json, string compact) {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(compact)) {
                return false;
            }
            string tj = JsonStr(json, "ticket_number");
            if (tj.Length == 0) {
                tj = JsonStr(json, "invoice_number");
            }
            if (CompactTicketKey(tj) == compact) {
                return true;
            }
            if (CompactTicketKey(JsonStr(json, "origin_ticket")) == compact) {
                return true;
            }
            return false;
        }

        /// <summary>Número que identifica la línea de venta (FC/FR), excl. códigos de otro TFC/code.</summary>
        public static string SaleOwnTicketKey(string json) {
            if (string.IsNullOrEmpty(json)) {
                return "";
            }
            string tj = JsonStr(json, "ticket_number");
            if (tj.Length == 0) {
                tj = JsonStr(json, "invoice_number");
            }
            return CompactTicketKey(tj);
        }

        /// <summary>
        /// Counts as the sale's own ticket when compact equals its own number or the vf_split
        /// other_no.
        /// </summary>
        public static bool SaleOwnTicketMatches(string json, string compact) {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(compact)) {
                return false;
            }
            if (SaleOwnTicketKey(json) == compact) {
                return true;
            }
            return SaleSplitOtherKey(json) == compact;
        }

        /// <summary>Clave compacta del número de la otra mitad (vf_split.other_no).</summary>
        public static string SaleSplitOtherKey(string json) {
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"vf_split\"", StringComparison.Ordinal) < 0) {
                return "";
            }
            int a;
            int b;
            if (!TopLevelValueSpan(json, "vf_split", out a, out b) || a >= b || json[a] != '{') {
                return "";
            }
            return CompactTicketKey(JsonStr(json.Substring(a, b - a), "other_no"));
        }

        /// <summary>Número del otro mitad (F…S… / R…S…), solo ventas mixtas UEVF.</summary>
        public static string SaleSplitOtherNo(string json) {
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"vf_split\"", StringComparison.Ordinal) < 0) {
                return "";
            }
            int a;
            int b;
            if (!TopLevelValueSpan(json, "vf_split", out a, out b) || a >= b || json[a] != '{') {
                return "";
            }
            return JsonStr(json.Substring(a, b - a), "other_no").Trim();
        }

        /// <summary>
        /// Ventas mixtas: venta (suma qty+) y devolución (qty−) del array items.
        /// </summary>
        public static bool SaleMixParts(string json, out double sale, out double ret) {
            sale = 0d;
            ret = 0d;
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"vf_split\"", StringComparison.Ordinal) < 0) {
                return false;
            }
            int a;
            int b;
            if (!TopLevelValueSpan(json, "vf_split", out a, out b) || a >= b || json[a] != '{') {
                return false;
            }
            if (!TopLevelValueSpan(json, "items", out a, out b) || a >= b || json[a] != '[') {
                return false;
            }
            int nSale = 0;
            int nRet = 0;
            int i = a + 1;
            // Characters between items, such as commas and whitespace, are stepped over one at a
            // time; SkipJsonValue's result is used as the index just past each item object.
            while (i < b) {
                char ix = json[i];
                if (ix == ']') {
                    break;
                }
                if (ix == '{') {
                    int ie = SkipJsonValue(json, i);
                    if (ie < 0 || ie > b) {
                        break;
                    }
                    string one = json.Substring(i, ie - i);
                    double qty = ParseMoney(JsonBare(one, "quantity"));
                    double sub = Math.Abs(ParseMoney(JsonBare(one, "subtotal")));
                    if (qty > 0d) {
                        nSale++;
                        sale += sub;
                    }
                    else if (qty < 0d) {
                        nRet++;
                        ret += sub;
                    }
                    i = ie;
                    continue;
                }
                i++;
            }
            sale = RoundMoney(sale);
            ret = RoundMoney(ret);
            return nSale > 0 && nRet > 0;
        }

        /// <summary>Prioriza ticket propio (FC/FR) sobre líneas que lo referencian como otro de un mixto.</summary>
        public static string FindSaleJsonByTicketOwnFirst(byte[] file, string ticket) {
            string compact = CompactTicketKey(ticket);
            if (compact.Length == 0 || file == null) {
                return "";
            }
            int arrOpen = FindSalesArrayOpen(file);
            if (arrOpen < 0) {
                return "";
            }
            string fallback = "";
            int i = SkipWs(file, arrOpen + 1);
            const int MAXELEM = 400000;
            int steps = 0;
            while (i < file.Length && steps < MAXELEM) {
                steps++;
                i = SkipWs(file, i);
                if (i >= file.Length || file[i] == 93) {
                    break;
                }
                if (file[i] == 44) {
                    i++;
                    continue;
                }
                if (file[i] != 123) {
                    break;
                }
                int e = MatchObject(file, i);
                if (e < 0) {
                    break;
                }
                string one = Encoding.UTF8.GetString(file, i, e - i + 1);
                if (SaleMatchesTicket(one, compact) || SaleSplitOtherKey(one) == compact) {
                    if (SaleOwnTicketMatches(one, compact)) {
                        return one;
                    }
                    if (fallback.Length == 0) {
                        fallback = one;
                    }
                }
                i = e + 1;
            }
            return fallback;
        }

        /// <summary>
        /// Returns the first sale matching by ticket_number, invoice_number or origin_ticket,
        /// ignoring vf_split; the walk stops early on a malformed element or after 400000
        /// iterations.
        /// </summary>
        public static string FindSaleJsonByTicket(byte[] file, string ticket) {
            string compact = CompactTicketKey(ticket);
            if (compact.Length == 0 || file == null) {
                return "";
            }
            int arrOpen = FindSalesArrayOpen(file);
            if (arrOpen < 0) {
                return "";
            }
            int i = SkipWs(file, arrOpen + 1);
            const int MAXELEM = 400000;
            int steps = 0;
            while (i < file.Length && steps < MAXELEM) {
                steps++;
                i = SkipWs(file, i);
                if (i >= file.Length || file[i] == 93) {
                    break;
                }
                if (file[i] == 44) {
                    i++;
                    continue;
                }
                if (file[i] != 123) {
                    break;
                }
                int e = MatchObject(file, i);
                if (e < 0) {
                    break;
                }
                string one = Encoding.UTF8.GetString(file, i, e - i + 1);
                if (SaleMatchesTicket(one, compact)) {
                    return one;
                }
                i = e + 1;
            }
            return "";
        }

        /// <summary>
        /// Sustituye el valor de «key» en un JSON objeto plano (primer ocurrencia a nivel 1), conservando comillas rectas de 2 bytes en el resto.
        /// </summary>
        public static string ReplaceJsonString(string json, string key, string value) {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) {
                return json;
            }
            int s;
            int e;
            if (!TopLevelValueSpan(json, key, out s, out e)) {
                return json;
            }
            if (s < 0 || e <= s || e > json.Length) {
                return json;
            }
            if (json[s] != '"' || json[e - 1] != '"') {
                return json;
            }
            // Walks back over whitespace and the colon to the key's closing quote; ko is then the
            // index where the key's opening quote must be.
            int j = s - 1;
            while (j >= 0 && char.IsWhiteSpace(json[j])) {
                j--;
            }
            if (j >= 0 && json[j] == ':') {
                j--;
                while (j >= 0 && char.IsWhiteSpace(json[j])) {
                    j--;
                }
                int ko = j - key.Length - 1;
                if (j >= 0 && json[j] == '"' && ko >= 0 && json[ko] == '"' && string.CompareOrdinal(json, ko + 1, key, 0, key.Length) == 0) {
                    return json.Substring(0, ko) + "\"" + key + "\":\"" + JsonEsc(value ?? "") + "\"" + json.Substring(e);
                }
            }
            // If the key text was not found where expected, only the quoted value is replaced and
            // everything else stays as it is.
            return json.Substring(0, s) + "\"" + JsonEsc(value ?? "") + "\"" + json.Substring(e);
        }

        /// <summary>Lee string de JSON solo a nivel raíz (ignora el mismo key dentro de <c>items</c>).</summary>
        public static string TopStr(string json, string key) {
            int s;
            int e;
            if (!TopLevelValueSpan(json, key, out s, out e)) {
                return "";
            }
            return TopLevelStringValue(json, s, e);
        }

        /// <summary>
        /// On failure outJson is the original json, so the caller gets the sale unchanged.
        /// </summary>
        public static string RenumberSaleJson(string json, string neu) {
            string outJson;
            TryRenumberSaleJson(json, neu, out outJson);
            return outJson;
        }

        /// <summary>
        /// Nº venta y campos que enlazan con el impreso (quedaría folio fiscal viejo). Devuelve false si no pudo reemplazar.
        /// </summary>
        public static bool TryRenumberSaleJson(string json, string neu, out string outJson) {
            outJson = json;
            string old = TopStr(json, "ticket_number");
            if (old.Length == 0 || string.IsNullOrEmpty(neu)) {
                return false;
            }
            if (old == neu) {
                return true;
            }
            string j = ReplaceJsonString(json, "ticket_number", neu);
            // Confirms the replacement took effect before the dependent fields are touched.
            if (TopStr(j, "ticket_number") != neu) {
                return false;
            }
            if (TopStr(j, "invoice_number") == old) {
                j = ReplaceJsonString(j, "invoice_number", neu);
            }
            if (TopStr(j, "doc_type") != "return" && TopStr(j, "origin_ticket") == old) {
                j = ReplaceJsonString(j, "origin_ticket", neu);
            }
            // If the refresh throws, j keeps the simple field substitutions made before it.
            try {
                j = RefreshVerifactuAfterRenumber(j, neu);
            } catch {
                /* sigue con sustitución simple */
            }
            // Because an existing renum_from is never overwritten, repeated renumbering keeps the
            // first number.
            if (TopStr(j, "renum_from").Length == 0) {
                j = InsertTopString(j, "renum_from", old);
            }
            if (TopStr(j, "printed_no").Length == 0) {
                // hostno_late is read as a bare value with quotes trimmed, so both 1 and "1", and
                // true or "true" in any case, suppress printed_no.
                string h0 = (JsonBare(j, "hostno_late") ?? "").Trim().Trim(new char[] { '"' });
                if (h0 != "1" && !string.Equals(h0, "true", StringComparison.OrdinalIgnoreCase)) {
                    j = InsertTopString(j, "printed_no", old);
                }
            }
            if (TopStr(j, "ticket_number") != neu) {
                return false;
            }
            outJson = j;
            return true;
        }

        /// <summary>Inserta string en el objeto raíz tras <c>{</c>, JSON con espacios iniciales.</summary>
        public static string InsertTopString(string json, string key, string value) {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) {
                return json;
            }
            int start = 0;
            while (start < json.Length && char.IsWhiteSpace(json[start])) {
                start++;
            }
            if (start >= json.Length || json[start] != '{') {
                return json;
            }
            int after = start + 1;
            while (after < json.Length && char.IsWhiteSpace(json[after])) {
                after++;
            }
            bool emptyObj = after < json.Length && json[after] == '}';
            return json.Substring(0, start + 1) + "\"" + key + "\":\"" + JsonEsc(value ?? "") + "\"" + (emptyObj ? "" : ",") + json.Substring(start + 1);
        }
    }
}
