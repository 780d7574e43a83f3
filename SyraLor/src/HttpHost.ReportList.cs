/*
 * Builds JSON for the sales and stock reports. RptBuildList merges per-day sales from the stored
 * days and the live overlay, then resolves each sold key to a product from the product index, in
 * batches under the index lock. It collapses the results to one row per product, filters and sorts
 * them by kind, and writes one page of rows, with supplier names matched against the supplier
 * store file. RptGroupJson and RptItemsJson append group and item rows to a builder the caller
 * owns. HandleReportInsight routes /api/report/insight by kind under `_insGate` at lowered thread
 * priority, refreshes the insight days first and splices timing fields into each body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;


namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Report group row: key, name, amount and quantity; `prev` adds the prior period's amount per key.
        private static void RptGroupJson(StringBuilder sb, RptGroup r, bool cost, Dictionary<string, RptGroup> prev)
        {
            // Fields are written in a fixed order: key and name go through JsonQuote, the amount
            // is formatted by RptM and the quantity by RptQ.
            sb.Append("{\"k\":").Append(JsonQuote(r.Key));
            sb.Append(",\"name\":").Append(JsonQuote(r.Name));
            sb.Append(",\"amt\":").Append(RptM(r.Amt));
            sb.Append(",\"qty\":").Append(RptQ(r.Qty));
            if (prev != null)
            {
                // When a prior-period map is given but has no entry for this key, `pamt` is
                // written as a literal 0, so the field is present on every row whenever `prev` is
                // non-null.
                RptGroup pg; sb.Append(",\"pamt\":").Append(prev.TryGetValue(r.Key, out pg) ? RptM(pg.Amt) : "0");
            }
            // Cost and coverage amounts are emitted only for callers with cost access.
            if (cost) { sb.Append(",\"costAmt\":").Append(RptM(r.CostAmt)); sb.Append(",\"covAmt\":").Append(RptM(r.CovAmt)); }
            sb.Append('}');
        }

        // Collapse SKU keys to one row per live product when the map can resolve (else the row is kept as is).
        private static List<RptItem> RptCollapse(Dictionary<string, RptItem> items, Dictionary<string, ProdLite> prodOf)
        {
            // Keyed by the ProdLite instance that `prodOf` returns, so different SKU keys
            // resolving to that same instance accumulate into one row.
            var byProd = new Dictionary<ProdLite, RptItem>();
            var out_ = new List<RptItem>();
            foreach (var kv in items)
            {
                ProdLite p; prodOf.TryGetValue(kv.Key, out p);
                // Unresolved keys are passed through: the RptItem object from `items` itself is
                // added to the output.
                if (p == null) { out_.Add(kv.Value); continue; }
                RptItem m; if (!byProd.TryGetValue(p, out m))
                {
                    // The first key seen for a product supplies Key and Name, and later keys only
                    // add to it. For example, key A (qty 2, amt 10) and key B (qty 1, amt 5), both
                    // mapping to P, give one row with Key A, qty 3 and amt 15.
                    m = new RptItem { Key = kv.Key, P = p, Id = p.Id.ToString(CultureInfo.InvariantCulture), Bc = p.Barcode ?? "", Name = kv.Value.Name };
                    // The row joins the output at first sight, so output order follows the
                    // dictionary's enumeration order of first appearances.
                    byProd[p] = m; out_.Add(m);
                }
                m.Qty += kv.Value.Qty; m.Amt += kv.Value.Amt;
            }
            return out_;
        }

        // KIND = top | margin | loss | low | zero | slow | stockout | value.
        // Returns rows [off, off+take) of the ranked list; `total` is the full count.
        // margin/loss/slow/value need cost access.
        private string RptBuildList(string kind, string from, string to, bool cost, int off, int take, Dictionary<string, RptDay> live, Stopwatch sw)
        {
            // The cost gate is checked before kind validation, so a cost-gated kind without access
            // reports "cost" rather than being validated.
            bool needsCost = kind == "margin" || kind == "loss" || kind == "slow" || kind == "value";
            if (needsCost && !cost) return "{\"ok\":false,\"error\":\"cost\"}";
            if (kind != "top" && kind != "margin" && kind != "loss" && kind != "low" && kind != "zero"
                && kind != "slow" && kind != "stockout" && kind != "value")
                return "{\"ok\":false,\"error\":\"kind\"}";

            string today = RptYmd(DateTime.Now);
            // Any `from` that is not exactly 10 characters, including empty, replaces both `from`
            // and `to` with the default range.
            if (from.Length != 10)
            {
                // No explicit range: span every known day, at least up to today.
                string lo = "", hi = "";
                // Both the stored days and the live overlay contribute day keys, and the lowest
                // and highest are chosen by ordinal string comparison.
                foreach (IEnumerable<string> days in new IEnumerable<string>[] { _rptDays.Keys, live.Keys })
                {
                    foreach (string day in days)
                    {
                        if (lo.Length == 0 || string.CompareOrdinal(day, lo) < 0) lo = day;
                        if (hi.Length == 0 || string.CompareOrdinal(day, hi) > 0) hi = day;
                    }
                }
                // With no known days at all, the range collapses to today only; otherwise `hi` is
                // pushed forward to today when every known day is older.
                if (lo.Length == 0) { lo = today; hi = today; }
                if (string.CompareOrdinal(hi, today) < 0) hi = today;
                from = lo;
                to = hi;
            }
            // A `to` in the future is clipped to today. If that puts it before `from` (a future
            // `from`), `until` becomes `from`, giving a one-day range. The response reports
            // `until` as "to".
            string until = string.CompareOrdinal(to, today) > 0 ? today : to;
            if (string.CompareOrdinal(until, from) < 0) until = from;
            // Going back 29 days makes `from30` through today an inclusive 30-day window.
            string from30 = RptYmd(DateTime.Now.Date.AddDays(-29));

            var inRange = new Dictionary<string, RptItem>(StringComparer.Ordinal);
            var last30 = new Dictionary<string, RptItem>(StringComparer.Ordinal);
            var lastSale = new Dictionary<string, string>(StringComparer.Ordinal);
            var prods = new Dictionary<string, RptProd>(StringComparer.Ordinal);
            // Only top, margin and loss use the requested range. The other kinds work from the
            // 30-day window, the full sales history or the catalog.
            bool ranged = kind == "top" || kind == "margin" || kind == "loss";
            if (ranged)
            {
                foreach (RptDay day in RptDaysIn(from, until, live)) RptMergeItems(inRange, day, prods);
            }
            // The 30-day totals are built for every kind, because `q30` is written on every
            // resolved output row.
            foreach (RptDay day in RptDaysIn(from30, today, live)) RptMergeItems(last30, day, prods);
            if (kind == "slow")
            {
                // For slow, every stored and live day is scanned for last-sale dates, regardless
                // of the requested range.
                foreach (var kv in _rptDays) RptNoteLastSale(lastSale, kv.Value, prods);
                foreach (var kv in live) RptNoteLastSale(lastSale, kv.Value, prods);
            }

            // Exceptions from building the index are swallowed; readiness is checked on the next
            // line instead.
            try { EnsureProductIndex(); } catch { }
            if (!_prodIdxReady || _prodById == null) return "{\"ok\":false,\"error\":\"index\"}";

            // Resolve sold keys to live products in batches, releasing the index lock between them.
            var prodOf = new Dictionary<string, ProdLite>(StringComparer.Ordinal);
            var keys = new List<string>(prods.Keys);
            int pos = 0;
            while (pos < keys.Count)
            {
                // Keys are resolved 3000 at a time, so the index lock is held per batch rather
                // than for the whole resolve.
                int end = Math.Min(keys.Count, pos + 3000);
                lock (_prodIdxLock)
                {
                    for (; pos < end; pos++)
                    {
                        RptProd rp = prods[keys[pos]];
                        // Keys with neither id nor barcode are skipped and stay unresolved.
                        if (rp.Id.Length == 0 && rp.Bc.Length == 0) continue;
                        ProdLite p = null;
                        try { p = FindProdLiteLocked(rp.Bc, rp.Id); } catch { p = null; }
                        // Products not found, lookups that throw and products flagged Gone are all
                        // left out of `prodOf`. Their rows are later written with `"gone":true`.
                        if (p != null && !p.Gone) prodOf[keys[pos]] = p;
                    }
                }
            }

            // `q30` holds 30-day quantity per resolved product; unresolved rows are left out of
            // it.
            List<RptItem> items30 = RptCollapse(last30, prodOf);
            var q30 = new Dictionary<ProdLite, double>();
            foreach (RptItem it in items30)
            {
                if (it.P != null) q30[it.P] = it.Qty;
            }

            var rows = new List<RptItem>();
            var lastOf = new Dictionary<ProdLite, string>();
            if (ranged)
            {
                List<RptItem> all = RptCollapse(inRange, prodOf);
                if (kind == "top")
                {
                    rows = all;
                    // Top sorts all collapsed rows by amount, descending, and includes unresolved
                    // rows.
                    rows.Sort((a, b) => b.Amt.CompareTo(a.Amt));
                }
                else
                {
                    foreach (RptItem it in all)
                    {
                        // Margin and loss rows need a resolved product and positive cost, quantity
                        // and amount. Loss also needs an average price below cost by more than
                        // 0.0001. For example, amt 9 and qty 3 give an average of 3: cost 3.5
                        // qualifies, cost 3.00005 does not.
                        if (it.P != null && it.P.Cost > 0 && it.Qty > 0 && it.Amt > 0
                            && (kind == "margin" || it.Amt / it.Qty < it.P.Cost - 0.0001))
                            rows.Add(it);
                    }
                    // Margin ranks by gross profit (amt minus qty times cost), and loss by
                    // shortfall (qty times cost minus amt), both largest first.
                    if (kind == "margin")
                        rows.Sort((a, b) => (b.Amt - b.Qty * b.P.Cost).CompareTo(a.Amt - a.Qty * a.P.Cost));
                    else
                        rows.Sort((a, b) => (b.Qty * b.P.Cost - b.Amt).CompareTo(a.Qty * a.P.Cost - a.Amt));
                }
            }
            else if (kind == "low" || kind == "zero")
            {
                // Sold in the last 30 days: zero = no stock left, low = under 7 days of stock.
                foreach (RptItem it in items30)
                {
                    // The `!(it.Qty > 0)` test also drops NaN quantities.
                    if (it.P == null || !(it.Qty > 0)) continue;
                    double stock = it.P.StockShop + it.P.StockWh;
                    // Zero keeps non-positive stock. Low keeps positive stock under seven days of
                    // average daily sales: 60 sold in 30 days is 2 a day, a threshold of 14, so
                    // stock 10 qualifies and 14 does not.
                    if (kind == "zero")
                    {
                        if (!(stock > 0)) rows.Add(it);
                    }
                    else if (stock > 0 && stock < it.Qty / 30.0 * 7.0)
                    {
                        rows.Add(it);
                    }
                }
                if (kind == "low")
                {
                    rows.Sort((a, b) =>
                    {
                        // Days of cover is stock divided by daily sales, sorted ascending with
                        // ties broken by higher quantity. Qty is positive here, so the divisor is
                        // never zero.
                        double daysA = (a.P.StockShop + a.P.StockWh) / (a.Qty / 30.0);
                        double daysB = (b.P.StockShop + b.P.StockWh) / (b.Qty / 30.0);
                        int c = daysA.CompareTo(daysB);
                        return c == 0 ? b.Qty.CompareTo(a.Qty) : c;
                    });
                }
                else
                {
                    // Zero-stock rows are ranked by 30-day quantity, highest first.
                    rows.Sort((a, b) => b.Qty.CompareTo(a.Qty));
                }
            }
            else if (kind == "slow")
            {
                // Stocked products whose last sale is older than the 30-day window, by stock value.
                var recent = new Dictionary<ProdLite, bool>();
                // First pass: `lastOf` keeps each product's latest sale day across all its keys,
                // and `recent` marks products where any key sold on or after `from30`.
                foreach (var kv in lastSale)
                {
                    ProdLite p;
                    if (!prodOf.TryGetValue(kv.Key, out p)) continue;
                    string seen;
                    if (!lastOf.TryGetValue(p, out seen) || string.CompareOrdinal(kv.Value, seen) > 0) lastOf[p] = kv.Value;
                    if (string.CompareOrdinal(kv.Value, from30) >= 0) recent[p] = true;
                }
                var done = new Dictionary<ProdLite, bool>();
                foreach (var kv in lastSale)
                {
                    ProdLite p;
                    // Second pass: each unresolved key or recently sold product is skipped, and
                    // `done` stops a product with several keys from being added twice.
                    if (!prodOf.TryGetValue(kv.Key, out p) || recent.ContainsKey(p) || done.ContainsKey(p)) continue;
                    done[p] = true;
                    // Only positive combined stock is listed. These rows carry zero quantity and
                    // amount.
                    if (p.StockShop + p.StockWh > 0)
                        rows.Add(new RptItem { P = p, Id = p.Id.ToString(CultureInfo.InvariantCulture), Bc = p.Barcode ?? "", Name = p.Name ?? "" });
                }
                rows.Sort((a, b) =>
                {
                    // Rows rank by stock value, descending. Ties put the older last sale first,
                    // and a missing date counts as empty and sorts earliest.
                    int c = ((b.P.StockShop + b.P.StockWh) * b.P.Cost).CompareTo((a.P.StockShop + a.P.StockWh) * a.P.Cost);
                    if (c != 0) return c;
                    string lastA, lastB;
                    lastOf.TryGetValue(a.P, out lastA);
                    lastOf.TryGetValue(b.P, out lastB);
                    return string.CompareOrdinal(lastA ?? "", lastB ?? "");
                });
            }
            else
            {
                // stockout | value: full catalog scan in batches under the index lock.
                List<ProdLite> list = _prodList;
                // The list reference and count are taken once. The inner loop also checks
                // `list.Count` in case the list shrinks between batches.
                int count = list != null ? list.Count : 0;
                int at = 0;
                while (list != null && at < count)
                {
                    int end = at + 3000;
                    lock (_prodIdxLock)
                    {
                        for (; at < end && at < list.Count; at++)
                        {
                            ProdLite p = list[at];
                            if (p == null) continue;
                            // Stockout keeps products ProdLiteIsStockout accepts. Value keeps any
                            // product with non-zero stock value, negative values included.
                            if (kind == "stockout" ? !ProdLiteIsStockout(p) : (p.StockShop + p.StockWh) * p.Cost == 0) continue;
                            rows.Add(new RptItem { P = p, Id = p.Id.ToString(CultureInfo.InvariantCulture), Bc = p.Barcode ?? "", Name = p.Name ?? "" });
                        }
                    }
                    // Stopping before the batch end means the list ran out, so the scan ends.
                    if (at < end) break;
                }
                if (kind == "stockout")
                {
                    // Stockout ranks by 30-day quantity, descending (a product missing from `q30`
                    // counts as 0), then by stock minus minimum, ascending, so the furthest below
                    // minimum comes first.
                    rows.Sort((a, b) =>
                    {
                        double qa, qb;
                        q30.TryGetValue(a.P, out qa);
                        q30.TryGetValue(b.P, out qb);
                        int c = qb.CompareTo(qa);
                        if (c != 0) return c;
                        return (a.P.StockShop + a.P.StockWh - a.P.MinStock).CompareTo(b.P.StockShop + b.P.StockWh - b.P.MinStock);
                    });
                }
                else
                {
                    // Value rows rank by stock value, highest first.
                    rows.Sort((a, b) => ((b.P.StockShop + b.P.StockWh) * b.P.Cost).CompareTo((a.P.StockShop + a.P.StockWh) * a.P.Cost));
                }
            }

            var supName = new Dictionary<string, string>(StringComparer.Ordinal);
            var supAlias = new Dictionary<string, string>(StringComparer.Ordinal);
            // Read or parse failures leave both supplier maps empty, and names then fall back to
            // raw supplier text.
            try
            {
                string file = SuppliersStoreFile();
                if (File.Exists(file)) FillSupplierCanonMaps(File.ReadAllBytes(file), supName, supAlias);
            }
            catch { }
            // Without canonical maps, the supplier bucket is just the trimmed, lowercased supplier
            // string.
            bool canon = supName.Count > 0 || supAlias.Count > 0;

            var sb = new StringBuilder(32768);
            sb.Append("{\"ok\":true,\"kind\":").Append(JsonQuote(kind));
            sb.Append(",\"from\":").Append(JsonQuote(from));
            sb.Append(",\"to\":").Append(JsonQuote(until));
            // `total` counts every ranked row before paging.
            sb.Append(",\"total\":").Append(rows.Count);
            sb.Append(",\"off\":").Append(off);
            sb.Append(",\"rows\":[");
            // The page covers [off, off+take), capped at the row count, so an `off` past the end
            // yields an empty array.
            int stop = Math.Min(rows.Count, off + take);
            for (int n = off; n < stop; n++)
            {
                RptItem it = rows[n];
                ProdLite p = it.P;
                if (n > off) sb.Append(',');
                // For resolved rows, the live product's id and barcode take precedence over the
                // values stored on the item.
                sb.Append("{\"id\":").Append(JsonQuote(p != null ? p.Id.ToString(CultureInfo.InvariantCulture) : it.Id));
                sb.Append(",\"bc\":").Append(JsonQuote(p == null ? it.Bc : (p.Barcode ?? "")));
                sb.Append(",\"name\":").Append(JsonQuote(RptProdName(p, it.Name)));
                if (p != null && !string.IsNullOrEmpty(p.NameZh)) sb.Append(",\"nameZh\":").Append(JsonQuote(p.NameZh));
                sb.Append(",\"qty\":").Append(RptQ(it.Qty));
                sb.Append(",\"amt\":").Append(RptM(it.Amt));
                // Unresolved rows end here with a gone flag and no stock, price or supplier
                // fields.
                if (p == null)
                {
                    sb.Append(",\"gone\":true}");
                    continue;
                }
                double q;
                q30.TryGetValue(p, out q);
                sb.Append(",\"q30\":").Append(RptQ(q));
                sb.Append(",\"stock\":").Append(RptQ(p.StockShop + p.StockWh));
                sb.Append(",\"min\":").Append(RptQ(p.MinStock));
                sb.Append(",\"price\":").Append(RptM(p.Price));
                if (cost) sb.Append(",\"cost\":").Append(RptD(p.Cost));
                string sup = "";
                if (!IsUnassignedSupplierToken(p.Supplier))
                {
                    // The display name is the `supName` entry for the bucket when one exists, else
                    // the trimmed raw supplier. Unassigned tokens give an empty string.
                    string bucket = canon ? CanonSupplierBucket(p.Supplier, supName, supAlias) : (p.Supplier ?? "").Trim().ToLowerInvariant();
                    string display;
                    sup = bucket.Length > 0 && supName.TryGetValue(bucket, out display) ? display : (p.Supplier ?? "").Trim();
                }
                sb.Append(",\"sup\":").Append(JsonQuote(sup));
                sb.Append(",\"cat\":").Append(JsonQuote((p.Category ?? "").Trim()));
                if (!string.IsNullOrEmpty(p.Sub)) sb.Append(",\"sub\":").Append(JsonQuote(p.Sub.Trim()));
                string last;
                // `lastOf` is filled only for slow, so `last` appears only in that kind's rows.
                if (lastOf.TryGetValue(p, out last)) sb.Append(",\"last\":").Append(JsonQuote(last));
                sb.Append('}');
            }
            // `ms` is read from the caller's stopwatch at serialization time.
            sb.Append("],\"ms\":").Append(sw.ElapsedMilliseconds);
            sb.Append('}');
            return sb.ToString();
        }

        // JSON array of the first `max` items; the quantity goes under `qtyField` (default "qty").
        private static void RptItemsJson(StringBuilder sb, List<RptItem> list, int max, bool cost, string qtyField)
        {
            // Rows use the same id, barcode and name rules as RptBuildList but omit q30, min,
            // supplier and category. A `max` of zero or less gives an empty array.
            sb.Append('[');
            int count = Math.Min(max, list.Count);
            for (int n = 0; n < count; n++)
            {
                RptItem it = list[n];
                ProdLite p = it.P;
                if (n > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(JsonQuote(p != null ? p.Id.ToString(CultureInfo.InvariantCulture) : it.Id));
                sb.Append(",\"bc\":").Append(JsonQuote(p == null ? it.Bc : (p.Barcode ?? "")));
                sb.Append(",\"name\":").Append(JsonQuote(RptProdName(p, it.Name)));
                if (p != null && !string.IsNullOrEmpty(p.NameZh)) sb.Append(",\"nameZh\":").Append(JsonQuote(p.NameZh));
                // A null `qtyField` falls back to "qty".
                sb.Append(",\"").Append(qtyField ?? "qty").Append("\":").Append(RptQ(it.Qty));
                sb.Append(",\"amt\":").Append(RptM(it.Amt));
                if (p != null)
                {
                    sb.Append(",\"stock\":").Append(RptQ(p.StockShop + p.StockWh));
                    sb.Append(",\"price\":").Append(RptM(p.Price));
                    if (cost) sb.Append(",\"cost\":").Append(RptD(p.Cost));
                }
                else
                {
                    sb.Append(",\"gone\":true");
                }
                sb.Append('}');
            }
            sb.Append(']');
        }

        /// <summary>
        /// The cache file lives under `_dataDir`, while the settings file below lives under
        /// StoreDir.
        /// </summary>
        private string InsCacheFile()
        {
            return Path.Combine(_dataDir, "report-insight.cache");
        }

        private string InsSettingsFile()
        {
            return Path.Combine(StoreDir(), "insight-settings.json");
        }

        // Parses an integer setting, clamped to [min, max]; `dflt` when unparsable.
        private static int InsInt(string s, int dflt, int min, int max)
        {
            int v;
            // Null or unparsable text returns `dflt`; otherwise the value is clamped. For example,
            // InsInt(" 500 ", 30, 1, 365) gives 365, and "abc" gives 30.
            if (!int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return dflt;
            if (v < min) v = min;
            if (v > max) v = max;
            return v;
        }

        // ---- /api/report/insight ------------------------------------------
        // kind = settings | restock | slow | promoslow | promosuggest | suppliers
        //      | supplier | habits | members.
        private HttpRes HandleReportInsight(HttpReq req, string method)
        {
            // A null request gives an empty path and kind, and a GET with that kind falls through
            // to the "kind" error.
            string path = req != null ? req.Path : "";
            string kind = (QueryVal(path, "kind") ?? "").Trim().ToLowerInvariant();
            // Saving settings is handled before the method check and before the priority change.
            if (kind == "settings" && method == "POST") return InsSaveSettings(req);
            if (method != "GET") return Json(405, "{\"ok\":false}");
            string costArg = QueryVal(path, "cost");
            // Cost access is granted for "1" or case-insensitive "true" only.
            bool cost = costArg == "1" || string.Equals(costArg, "true", StringComparison.OrdinalIgnoreCase);

            // Report work runs below normal priority; the thread's priority is restored afterwards.
            ThreadPriority prevPrio = ThreadPriority.Normal;
            try
            {
                // The priority change is attempted in a try because setting it can throw. If it
                // fails, `prevPrio` stays at Normal and is still restored later.
                prevPrio = Thread.CurrentThread.Priority;
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            }
            catch { }
            try
            {
                // Reading settings skips `_insGate` and the data refresh.
                if (kind == "settings") return Json(200, InsSettingsJson(InsLoadSettings(), null));
                // `_insGate` lets only one insight report refresh and build at a time.
                lock (_insGate)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    int dirty;
                    // A failed refresh is tolerated when earlier `_insDays` exist, so reports can
                    // be served from the previous data.
                    bool refreshed = InsRefreshDays(out dirty);
                    if (!refreshed && _insDays == null) return Json(200, "{\"ok\":false,\"error\":\"sales_read\"}");
                    long scanMs = sw.ElapsedMilliseconds;
                    Dictionary<string, InsDay> live = InsLiveOverlay();
                    try { EnsureProductIndex(); } catch { }
                    if (!_prodIdxReady || _prodById == null) return Json(200, "{\"ok\":false,\"error\":\"index\"}");
                    // The stamp joins `_insStampBytes`, `_insStampTicks` and the live-day count,
                    // and is passed to every report builder.
                    string stamp = _insStampBytes.ToString(CultureInfo.InvariantCulture) + "/"
                        + _insStampTicks.ToString(CultureInfo.InvariantCulture) + "/"
                        + live.Count.ToString(CultureInfo.InvariantCulture);

                    string body;
                    if (kind == "restock") body = InsRestockJson(path, cost, live, stamp);
                    else if (kind == "slow") body = InsSlowJson(path, cost, live, stamp);
                    else if (kind == "promoslow") body = PsSlowJson(path, cost, live, stamp);
                    else if (kind == "promosuggest") body = PsSuggestJson(path, cost, live, stamp);
                    else if (kind == "suppliers") body = InsSuppliersJson(path, cost, live, stamp);
                    else if (kind == "supplier") body = InsSupplierJson(path, cost, live, stamp);
                    else if (kind == "habits") body = InsHabitsJson(path, live, stamp);
                    else if (kind == "members") body = InsMembersJson(path, live, stamp);
                    else return Json(200, "{\"ok\":false,\"error\":\"kind\"}");

                    // Timing fields are spliced in before the final brace, but only when the body
                    // ends with '}'. For example, {"ok":true} becomes
                    // {"ok":true,"scanMs":12,"dirty":0,"ms":40}.
                    if (body.Length > 1 && body[body.Length - 1] == '}')
                    {
                        body = body.Substring(0, body.Length - 1) + ",\"scanMs\":" + scanMs + ",\"dirty\":" + dirty
                            + ",\"ms\":" + sw.ElapsedMilliseconds + "}";
                    }
                    return Json(200, body);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported with status 200 and the exception type and message in
                // `error`.
                return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(ex.GetType().Name + ": " + ex.Message) + "}");
            }
            finally
            {
                // Runs after every return path, including early error returns, so the pooled
                // thread gets its priority back.
                try { Thread.CurrentThread.Priority = prevPrio; } catch { }
            }
        }
    }
}
