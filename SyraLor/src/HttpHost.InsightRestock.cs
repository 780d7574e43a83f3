/*
 * Builds two daily-insight reports as JSON strings: restock suggestions and slow-moving stock. It
 * also loads and saves the lead/safety settings that drive restock. Sales from the stored days
 * (_insDays) and the caller's live days are aggregated per key and resolved to ProdLite by
 * InsResolve. They are then joined with supplier data read from the supplier store file. Computed
 * results are cached in _insRes under a kind/parameter key plus a caller stamp for 20 seconds, and
 * saving settings clears that cache. The *Json methods page over the cached rows through the off
 * and n query values and read them without changing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor {
    public sealed partial class HttpHost {
        // ── daily insight ── แนะนำสั่ง + สินค้าไม่เคลื่อนไหว ──
        //  ค่าตั้งต้น ins-settings.json: leadDefault 7 วัน / safety 7 วัน /
        //  lead รายซัพ (คีย์ = รหัสซัพ หรือคีย์ซัพ)

        private Dictionary<ProdLite, string> InsLastSale(
                Dictionary<string, InsDay> live) {
            // Maps each aggregation key to the latest Ymd that had a positive sale; this assumes
            // Ymd strings order correctly under ordinal comparison.
            Dictionary<string, string> lastKey
                = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, InsAgg> aggs
                = new Dictionary<string, InsAgg>(StringComparer.Ordinal);
            // Stored and live days are scanned as one list; a day present in both is only seen
            // twice, which cannot change a maximum.
            List<InsDay> all = new List<InsDay>(_insDays.Values);
            foreach (KeyValuePair<string, InsDay> kv in live) all.Add(kv.Value);
            string prev;
            for (int d = 0; d < all.Count; d++) {
                InsDay day = all[d];
                foreach (KeyValuePair<string, InsProd> kv in day.Prods) {
                    // Only a positive sold quantity counts as a sale, so days with only returns or
                    // zeros never move the last-sale date.
                    if (kv.Value.SoldQty <= 0) continue;
                    if (!lastKey.TryGetValue(kv.Key, out prev)
                            || string.CompareOrdinal(day.Ymd, prev) > 0)
                        lastKey[kv.Key] = day.Ymd;
                    // The InsAgg here only carries id, barcode and name so InsResolve can find the
                    // product; quantities are left unset.
                    if (!aggs.ContainsKey(kv.Key)) {
                        InsAgg a = new InsAgg();
                        a.Key = kv.Key; a.Id = kv.Value.Id;
                        a.Bc = kv.Value.Bc; a.Name = kv.Value.Name;
                        aggs[kv.Key] = a;
                    }
                }
            }
            // InsResolve fills P on each aggregate; keys it cannot match keep P null and are
            // dropped below.
            InsResolve(aggs);
            Dictionary<ProdLite, string> res
                = new Dictionary<ProdLite, string>();
            foreach (KeyValuePair<string, InsAgg> kv in aggs) {
                if (kv.Value.P == null) continue;
                // Several keys can resolve to the same ProdLite, so the result keeps the later of
                // their Ymd strings per product.
                string key = lastKey[kv.Key], old;
                if (!res.TryGetValue(kv.Value.P, out old)
                        || string.CompareOrdinal(key, old) > 0)
                    res[kv.Value.P] = key;
            }
            return res;
        }

        // snapshot รายการสินค้า (ProdLite) ทีละช่วง ไม่ซ้ำ ไม่รวมที่ลบแล้ว
        private List<ProdLite> InsAllProducts() {
            // Copies in chunks of 2000 under _prodIdxLock and releases the lock between chunks, so
            // other threads waiting on it are not held for the whole list.
            List<ProdLite> dup = new List<ProdLite>();
            List<ProdLite> src = _prodList;
            // A null product list yields an empty snapshot rather than an exception.
            if (src == null) return dup;
            const int chunk = 2000;
            int i = 0;
            while (true) {
                int end = i + chunk; bool more;
                lock (_prodIdxLock) {
                    for (; i < end && i < src.Count; i++) {
                        ProdLite p = src[i];
                        if (p != null && !p.Gone) dup.Add(p);
                    }
                    // more is decided inside the lock so it matches the count the chunk was copied
                    // against.
                    more = i < src.Count;
                }
                if (!more) break;
                // Because the list can change while the lock is free, a product may be copied
                // twice; the HashSet pass below keeps the first copy and preserves order.
                Thread.Sleep(0);
            }
            HashSet<ProdLite> seen = new HashSet<ProdLite>();
            List<ProdLite> res = new List<ProdLite>(dup.Count);
            for (int k = 0; k < dup.Count; k++)
                if (seen.Add(dup[k])) res.Add(dup[k]);
            return res;
        }

        // index ซัพพลายเออร์ (suppliers.json) — ชื่อ/รหัส
        private InsSupInfo InsSuppliers() {
            // Any failure, including a missing file, returns this empty info with Have false,
            // which makes InsSupKey fall back to raw supplier text.
            InsSupInfo si = new InsSupInfo();
            try {
                string sf = SuppliersStoreFile();
                if (!File.Exists(sf)) return si;
                byte[] b   = File.ReadAllBytes(sf);
                // Have is true when either canonical map got at least one entry from the file
                // bytes.
                FillSupplierCanonMaps(b, si.ByName, si.ByCode);
                si.Have = si.ByName.Count > 0 || si.ByCode.Count > 0;
                List<string> ard = ShopTicketSync.ObjectsInArray(b, "suppliers");
                if (ard == null) return si;
                for (int s = 0; s < ard.Count; s++) {
                    string o = ard[s];
                    if (string.IsNullOrEmpty(o) || SupplierRowDeleted(o)) continue;
                    string nm = PrinterBridge.JsonStr(o, "name").Trim();
                    string cd = PrinterBridge.JsonStr(o, "code").Trim();
                    if (nm.Length == 0 || cd.Length == 0) continue;
                    // CodeOf is keyed by lowercased name, and the first non-deleted row with both
                    // name and code wins for a repeated name.
                    string k = nm.ToLowerInvariant();
                    if (!si.CodeOf.ContainsKey(k)) si.CodeOf[k] = cd;
                }
            } catch { }
            return si;
        }

        // คีย์ซัพสำหรับกลุ่ม/ตัวกรอง — ยุบรูปแบบเดียวกับ supplier-report
        //  (ไม่มี index → ชื่อ trim ตัวเล็ก)
        private static string InsSupKey(ProdLite p, InsSupInfo s) {
            // Unassigned products get key "", which restock sorts last and groups together.
            if (p == null || IsUnassignedSupplierToken(p.Supplier)) return "";
            // Without a supplier index the key is just trimmed, lowercased text, e.g. " Acme "
            // becomes "acme".
            if (!s.Have) return (p.Supplier ?? "").Trim().ToLowerInvariant();
            return CanonSupplierBucket(p.Supplier, s.ByName, s.ByCode);
        }

        /// <summary>
        /// Prefers the indexed display name for the key; otherwise it uses the product's own
        /// trimmed supplier text, or the key itself when p is null.
        /// </summary>
        private static string InsSupName(string key, ProdLite p, InsSupInfo s) {
            if (key.Length == 0) return "";
            string name;
            if (s.ByName.TryGetValue(key, out name)) return name;
            return p == null ? key : (p.Supplier ?? "").Trim();
        }

        /// <summary>
        /// A code is returned only when the key matches a lowercased name in CodeOf; otherwise the
        /// result is "".
        /// </summary>
        private static string InsSupCode(string key, InsSupInfo s) {
            string code;
            return (key.Length > 0 && s.CodeOf.TryGetValue(key, out code))
                ? code : "";
        }

        // สต็อกปัจจุบัน = ร้าน + คลัง
        private static double InsStock(ProdLite p) {
            // The sum can be negative; restock clamps it to zero for ordering math, and
            // slow-moving skips it.
            return p.StockShop + p.StockWh;
        }

        // ผลคำนวณของ restock/slow — เก็บไว้ 20 วินาทีตราบที่ stamp ไม่เปลี่ยน
        //  (stamp ใหม่ → คำนวณรอบหน้าเอง)
        private object InsCacheGet(string key, string stamp) {
            // Misses on unknown key, different stamp, age of 20000 ms or more, or a negative
            // elapsed tick difference; callers cast with as, so a wrong-typed value also reads as
            // a miss.
            lock (_insRes) {
                InsResCache c;
                if (_insRes.TryGetValue(key, out c) && c.Stamp == stamp
                        && Environment.TickCount - c.At < 20000
                        && Environment.TickCount - c.At >= 0)
                    return c.Val;
            }
            return null;
        }
        private void InsCachePut(string key, string stamp, object val) {
            lock (_insRes) {
                // Past 64 entries the whole cache is dropped before inserting, since keys vary
                // with weeks, days and cost.
                if (_insRes.Count > 64) _insRes.Clear();   // กันบวม
                _insRes[key] = new InsResCache
                    { Stamp = stamp, At = Environment.TickCount, Val = val };
            }
        }

        // ส่วน id/bc/name/nameZh ของแถวผลลัพธ์ (เหมือน slow-sales)
        private static void InsProdHead(StringBuilder sb, ProdLite p,
                                        string fallbackName) {
            // Opens the row object and writes its leading fields but leaves it unclosed; callers
            // append the rest and the closing brace.
            sb.Append("{\"id\":").Append(JsonQuote(p.Id.ToString(CultureInfo.InvariantCulture)));
            sb.Append(",\"bc\":").Append(JsonQuote(p.Barcode ?? ""));
            sb.Append(",\"name\":").Append(JsonQuote(RptProdName(p, fallbackName)));
            if (!string.IsNullOrEmpty(p.NameZh))
                sb.Append(",\"nameZh\":").Append(JsonQuote(p.NameZh));
        }

        /// <summary>
        /// off is read from "off" with default 0 and no upper bound, and take from "n" with default
        /// dflt, bounded 0..max; both report callers pass 50 and 5000.
        /// </summary>
        private static void InsPage(string qp, out int off, out int take,
                                    int dflt, int max) {
            off = InsInt(QueryVal(qp, "off"), 0, 0, int.MaxValue);
            take = InsInt(QueryVal(qp, "n"), dflt, 0, max);
        }

        /// <summary>
        /// A missing file returns the InsSettings defaults untouched; a parse exception keeps
        /// whatever was read before it.
        /// </summary>
        private InsSettings InsLoadSettings() {
            InsSettings s = new InsSettings();
            try {
                string f = InsSettingsFile();
                if (!File.Exists(f)) return s;
                string j = Encoding.UTF8.GetString(File.ReadAllBytes(f));
                s.LeadDefault = InsInt(ShopTicketSync.JsonBare(j, "leadDefault"),
                    7, 0, PgWin);
                s.Safety = InsInt(ShopTicketSync.JsonBare(j, "safety"),
                    7, 0, PgWin);
                // Searching for the quoted "lead" token skips "leadDefault", because that key's
                // closing quote is not right after lead.
                int li = j.IndexOf("\"lead\"", StringComparison.Ordinal);
                int ob = li < 0 ? -1 : j.IndexOf('{', li);
                int cb = ob < 0 ? -1 : j.IndexOf('}', ob);
                // The per-supplier object is parsed by hand between the first '{' and '}' after
                // the key, e.g. {"S01":10,"acme":"5"} gives Lead["S01"]=10 and Lead["acme"]=5.
                if (ob >= 0 && cb > ob) {
                    string inner = j.Substring(ob + 1, cb - ob - 1);
                    string[] pair = inner.Split(',');
                    for (int i = 0; i < pair.Length; i++) {
                        int colon = pair[i].IndexOf(':');
                        if (colon < 0) continue;
                        string k = pair[i].Substring(0, colon).Trim()
                                          .Trim('"').Trim();
                        int v = InsInt(pair[i].Substring(colon + 1).Trim()
                                              .Trim('"'), -1, -1, PgWin);
                        // Entries with an empty key, or values InsInt returns as negative (default
                        // -1), are skipped.
                        if (k.Length > 0 && v >= 0) s.Lead[k] = v;
                    }
                }
            } catch { }
            return s;
        }

        /// <summary>
        /// Produces the response form with "ok":true first; extra is inserted before the final
        /// brace, so it must begin with a comma.
        /// </summary>
        private string InsSettingsJson(InsSettings s, string extra) {
            StringBuilder r = new StringBuilder();
            r.Append("{\"ok\":true,\"leadDefault\":")
             .Append(s.LeadDefault).Append(",\"safety\":").Append(s.Safety)
             .Append(",\"lead\":{");
            bool fl = true;
            foreach (KeyValuePair<string, int> kv in s.Lead) {
                if (!fl) r.Append(',');
                fl = false;
                r.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value);
            }
            r.Append('}');
            if (extra != null) r.Append(extra);
            r.Append('}');
            return r.ToString();
        }

        // บันทึกค่าตั้งต้น — body เฉพาะค่าที่ระบุ หรือ {"sup":... ,"days":null|n}
        private HttpRes InsSaveSettings(HttpReq req) {
            byte[] body = req == null ? null : req.Body;
            // Bodies shorter than 2 bytes or over 65536 bytes are rejected with 400 before any
            // parsing.
            if (body == null || body.Length < 2 || body.Length > 65536)
                return Json(400, "{\"ok\":false,\"error\":\"body\"}");
            string j = Encoding.UTF8.GetString(body);
            // The read-modify-write of the settings file runs under InsSettingsLock, so concurrent
            // saves each start from the other's result.
            lock (InsSettingsLock) {
                InsSettings s = InsLoadSettings();
                // Only fields present in the body change; the rest keep their stored values.
                string ld = ShopTicketSync.JsonBare(j, "leadDefault");
                if (ld.Length > 0) s.LeadDefault = InsInt(ld, s.LeadDefault, 0, PgWin);
                string sf = ShopTicketSync.JsonBare(j, "safety");
                if (sf.Length > 0) s.Safety = InsInt(sf, s.Safety, 0, PgWin);
                string lk = ShopTicketSync.JsonStr(j, "sup").Trim();
                // Supplier keys must be 1..60 characters. {"sup":"S01","days":10} sets
                // Lead["S01"]=10, while a days value InsInt yields as -1, such as null or absent,
                // removes the override.
                if (lk.Length > 0 && lk.Length <= 60) {
                    int v = InsInt(ShopTicketSync.JsonBare(j, "days").Trim('"'),
                        -1, -1, PgWin);
                    if (v < 0) s.Lead.Remove(lk); else s.Lead[lk] = v;
                }
                string extra = InsSettingsJson(s, null);
                // ตัด "ok":true ออกก่อนเขียนลงไฟล์
                string f = "{" + extra.Substring("{\"ok\":true,".Length);
                try {
                    Directory.CreateDirectory(StoreDir());
                    // Write failures answer 200 with ok false, not an HTTP error status.
                    if (!WriteAtomicOk(InsSettingsFile(),
                            Encoding.UTF8.GetBytes(f), true))
                        return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                } catch { return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
                // Clearing every cached result makes the next restock request recompute with the
                // new lead and safety values.
                lock (_insRes) _insRes.Clear();   // ค่าใหม่คิดใหม่ทันที
                return Json(200, extra);
            }
        }

        // แนะนำสั่ง
        //  (ขาย − คืน) ÷ (7×weeks) = อัตราขายต่อวัน; สั่ง = อัตรา×(lead+safety) − สต็อก
        //  weeks 1..52 (ค่าตั้ง = 6)
        //  เรียง: ไร้ซัพไว้ท้าย → ชื่อซัพ → วันคงเหลือน้อยก่อน → ขายต่อวันมากก่อน
        private InsRestockRes InsRestockCompute(int weeks,
                Dictionary<string, InsDay> live, string stamp) {
            // The cache key carries only weeks; a new stamp or settings save forces recomputation.
            string ck = "restock|" + weeks;
            InsRestockRes c = InsCacheGet(ck, stamp) as InsRestockRes;
            if (c != null) return c;
            InsRestockRes R = new InsRestockRes();
            R.Weeks = weeks;
            R.Set = InsLoadSettings();
            string to = InsToday();
            R.To = to;
            // Subtracting 7×weeks−1 days makes the inclusive range end today and span exactly
            // 7×weeks days, e.g. weeks 6 gives today−41 through today.
            R.From = RptYmd(System.DateTime.Now.Date.AddDays(-(7 * weeks - 1)));
            Dictionary<string, InsAgg> aggs
                = InsAggregate(R.From, to, live);
            InsResolve(aggs);
            // Merges aggregates whose keys resolved to the same product, so each ProdLite appears
            // once.
            Dictionary<ProdLite, InsAgg> d = InsCollapse(aggs);
            InsSupInfo si = InsSuppliers();
            double days = 7.0 * weeks;   // หน้าต่างขาย = สัปดาห์×7 วัน
            foreach (KeyValuePair<ProdLite, InsAgg> kv in d) {
                ProdLite p = kv.Key;
                InsAgg a = kv.Value;
                double net = a.SoldQty - a.RetQty;
                if (net <= 0) continue;          // ขายสุทธิ ≤ 0 ไม่แนะนำ
                double daily = net / days;
                double stock = InsStock(p);
                double have = stock > 0 ? stock : 0;
                string sKey = InsSupKey(p, si);
                string code = InsSupCode(sKey, si);
                // The lead time is taken from an override keyed by supplier code, then one keyed
                // by supplier key, then the default.
                int lead = R.Set.LeadDefault;
                int own;
                if (code.Length > 0 && R.Set.Lead.TryGetValue(code, out own))
                    lead = own;
                else if (sKey.Length > 0 && R.Set.Lead.TryGetValue(sKey, out own))
                    lead = own;
                // Worked case: net 84 over 6 weeks is 2 per day; lead 7 plus safety 7 wants 28;
                // with stock 10, raw is 18. The 1e-9 keeps float noise from adding a unit.
                double want = daily * (lead + R.Set.Safety);
                double raw  = Math.Ceiling(want - have - 1e-9);
                if (raw <= 0) continue;          // สต็อกพอ
                // จำนวนที่สั่งต้องไม่พาสต็อกเกินสต็อกสูงสุดที่ตั้งไว้
                bool hasMax = p.HasMaxStock && p.MaxStock > 0;
                double room = hasMax ? Math.Floor(p.MaxStock - have + 1e-9)
                                     : double.MaxValue;
                double qty = raw;
                bool capped = false;
                int packs = 0;
                int pq = p.PackQty > 1 ? p.PackQty : 0;
                if (pq > 0) {
                    // แพ็ค — ปัดขึ้นถึงทวีคูณของจำนวนในแพ็ค; เกินห้อง → ทีละแพ็คเต็ม
                    double up = Math.Ceiling(raw / pq - 1e-9) * pq;
                    if (up <= room) { qty = up; packs = (int)(up / pq); }
                    else {
                        double fit = Math.Floor(room / pq + 1e-9);
                        if (fit >= 1) { qty = fit * pq; packs = (int)fit; }
                        else qty = Math.Min(raw, room);   // ห้องไม่พอแพ็ค → ยอดลด
                        capped = true;
                    }
                } else if (qty > room) { qty = room; capped = true; }
                // Room is zero or negative when stock already reaches the maximum, which ends here
                // with no row.
                if (qty <= 0) continue;          // เต็มแล้ว — ไม่แนะนำ

                InsRestockRow row = new InsRestockRow();
                row.P = p;
                row.Name = a.Name;
                row.SupKey = sKey;
                row.SupName = InsSupName(sKey, p, si);
                row.SupCode = code;
                row.Net = net;
                row.Daily = daily;
                row.Stock = stock;
                // Daily is positive because net > 0. Out-of-stock items get DaysLeft 0, so they
                // sort first within their supplier.
                row.DaysLeft = stock > 0 ? stock / daily : 0;
                row.Suggest = qty;
                row.Lead = lead;
                row.Capped = capped;
                row.Packs = packs;
                row.Raw = raw;
                R.Rows.Add(row);
            }
            // ไร้ซัพไว้ท้าย; เรียงชื่อซัพ → days asc → daily desc
            R.Rows.Sort(delegate(InsRestockRow x, InsRestockRow y) {
                if (x.SupKey.Length == 0 && y.SupKey.Length > 0) return 1;
                if (y.SupKey.Length == 0 && x.SupKey.Length > 0) return -1;
                // Names compare by current culture ignoring case; unassigned rows all tie on the
                // first two checks and then fall through to these.
                int cmp = string.Compare(x.SupName, y.SupName,
                    StringComparison.CurrentCultureIgnoreCase);
                if (cmp != 0) return cmp;
                cmp = x.DaysLeft.CompareTo(y.DaysLeft);
                if (cmp != 0) return cmp;
                return y.Daily.CompareTo(x.Daily);
            });
            // The cached result object is shared by later requests with the same stamp, so JSON
            // builders only read it.
            InsCachePut(ck, stamp, R);
            return R;
        }

        private String InsRestockJson(String qp, bool cost,
                Dictionary<string, InsDay> live, string stamp) {
            // weeks defaults to 6 and is bounded to 1..52.
            int weeks = InsInt(QueryVal(qp, "weeks"), 6, 1, 52);
            InsRestockRes R = InsRestockCompute(weeks, live, stamp);

            // กรองตามซัพ — เฉพาะเมื่อมี ?sup= หรือ &sup=
            bool suppress = qp.IndexOf("?sup=", StringComparison.Ordinal) >= 0
                         || qp.IndexOf("&sup=", StringComparison.Ordinal) >= 0;
            // The filter matches SupKey exactly after lowercasing, so a present but empty sup=
            // selects the unassigned group.
            String f = (QueryVal(qp, "sup") ?? "").Trim().ToLowerInvariant();
            int off, take;
            InsPage(qp, out off, out take, 50, 5000);

            // กลุ่มนับ/รวมจากทุกแถว; แถวที่ส่งออกเฉพาะที่ผ่านตัวกรอง
            Dictionary<String, double[]> gsum = new Dictionary<String, double[]>(StringComparer.Ordinal);
            // Each group's name, code and lead come from its first row in sorted order; order
            // keeps groups in that same sort order.
            Dictionary<String, InsRestockRow> best   = new Dictionary<String, InsRestockRow>(StringComparer.Ordinal);
            List<String>  order = new List<String>();
            List<InsRestockRow> slice = new List<InsRestockRow>();
            for (int q = 0; q < R.Rows.Count; q++) {
                InsRestockRow r = R.Rows[q];
                // acc holds [row count, suggested units, cost value]; value adds only rows whose
                // product cost is positive.
                double[] acc; if (!gsum.TryGetValue(r.SupKey, out acc)) { acc = new double[3]; gsum[r.SupKey] = acc; best[r.SupKey] = r; order.Add(r.SupKey); }
                acc[0] += 1; acc[1] += r.Suggest; if (r.P.Cost > 0) acc[2] += r.Suggest * r.P.Cost;
                // Groups total every row, so group counts stay the same whatever sup filter is
                // applied.
                if (!suppress || r.SupKey == f) slice.Add(r);
            }

            StringBuilder sb = new StringBuilder(65536);
            sb.Append("{\"ok\":true,\"kind\":\"restock\",\"weeks\":").Append(weeks);
            sb.Append(",\"from\":").Append(JsonQuote(R.From))
              .Append(",\"to\":").Append(JsonQuote(R.To));
            sb.Append(",\"leadDefault\":").Append(R.Set.LeadDefault)
              .Append(",\"safety\":").Append(R.Set.Safety);
            sb.Append(",\"cost\":").Append(cost ? "true" : "false");
            sb.Append(",\"groups\":[");
            for (int gi = 0; gi < order.Count; gi++) {
                String k = order[gi];
                InsRestockRow r = best[k]; double[] acc = gsum[k];
                if (gi > 0) sb.Append(',');
                sb.Append("{\"k\":").Append(JsonQuote(k))
                  .Append(",\"name\":").Append(JsonQuote(r.SupName))
                  .Append(",\"code\":").Append(JsonQuote(r.SupCode));
                int ld;
                // leadOwn reports whether an override exists, using the same code-then-key
                // precedence as the computation.
                bool leadOwn = (r.SupCode.Length > 0
                        && R.Set.Lead.TryGetValue(r.SupCode, out ld))
                    || (k.Length > 0 && R.Set.Lead.TryGetValue(k, out ld));
                sb.Append(",\"lead\":").Append(r.Lead)
                  .Append(",\"leadOwn\":").Append(leadOwn ? "true" : "false");
                sb.Append(",\"n\":").Append((int)acc[0])
                  .Append(",\"units\":").Append(RptQ(acc[1]));
                if (cost) sb.Append(",\"val\":").Append(RptM(acc[2]));
                sb.Append('}');
            }

            // total is the filtered row count; an off at or past it yields an empty rows array.
            sb.Append("],\"total\":").Append(slice.Count)
              .Append(",\"off\":").Append(off).Append(",\"rows\":[");
            int end = Math.Min(slice.Count, off + take);
            for (int r = off; r < end; r++) {
                InsRestockRow rr = slice[r];
                if (r > off) sb.Append(',');
                InsProdHead(sb, rr.P, rr.Name);
                sb.Append(",\"sup\":").Append(JsonQuote(rr.SupName))
                  .Append(",\"supK\":").Append(JsonQuote(rr.SupKey))
                  .Append(",\"supCode\":").Append(JsonQuote(rr.SupCode));
                sb.Append(",\"net\":").Append(RptQ(rr.Net));
                // The weekly figure is net divided by the window's weeks, e.g. 84 over 6 is 14.
                sb.Append(",\"week\":").Append(RptQ(rr.Net / weeks));
                sb.Append(",\"daily\":").Append(RptD(rr.Daily));
                sb.Append(",\"stock\":").Append(RptQ(rr.Stock));
                sb.Append(",\"left\":").Append(RptQ(Math.Round(rr.DaysLeft, 1)));
                sb.Append(",\"lead\":").Append(rr.Lead);
                sb.Append(",\"sug\":").Append(RptQ(rr.Suggest));
                if (rr.Capped) sb.Append(",\"capped\":true");
                if (rr.P.HasMaxStock)
                    sb.Append(",\"max\":").Append(RptQ(rr.P.MaxStock));
                sb.Append(",\"min\":").Append(RptQ(rr.P.MinStock));
                if (rr.P.PackQty > 1)
                    sb.Append(",\"pack\":").Append(rr.P.PackQty);
                // packs and raw appear only when whole packs were suggested, so the client can
                // show the unrounded need next to them.
                if (rr.Packs > 0)
                    sb.Append(",\"packs\":").Append(rr.Packs)
                      .Append(",\"raw\":").Append(RptQ(rr.Raw));
                sb.Append(",\"price\":").Append(RptM(rr.P.Price));
                if (cost) sb.Append(",\"cost\":").Append(RptD(rr.P.Cost));
                // Both cost and the odd-cost flag are hidden unless cost output was requested.
                if (cost && InsCostOdd(rr.P)) sb.Append(",\"costOdd\":true");
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // ทุนประหลาด = ทุน > ราคาขาย×3
        private static bool InsCostOdd(ProdLite p) {
            // Price 10 with cost 31 is flagged, while cost 30 is not, since the test is strictly
            // greater than three times price.
            return p.Cost > 0 && p.Price > 0 && p.Cost > p.Price * 3;
        }

        // เคลื่อนไหวช้า = มี stock>0 แต่ไม่ขายภายใน N วัน
        //  ไม่เคยขายนับเป็น "ไม่เคย" เว้นแต่เพิ่งสร้างหลังวันตัด
        //  เรียง: มูลค่ามาก (cost) → ไม่เคยก่อน/ค้างนานก่อน → stock desc
        private InsSlowRes InsSlowCompute(int days, bool cost,
                Dictionary<string, InsDay> live, string stamp) {
            // cost is part of the key because it changes the sort order, not just the output.
            string ck = "slow|" + days + "|" + (cost ? 1 : 0);
            InsSlowRes c = InsCacheGet(ck, stamp) as InsSlowRes;
            if (c != null) return c;
            InsSlowRes R = new InsSlowRes();
            // Last-sale dates span all stored and live days, not only the requested window.
            Dictionary<ProdLite, string> lastSale = InsLastSaleCached(live, stamp);
            DateTime now = DateTime.Now; DateTime today = now.Date;
            // With days 30, a last sale exactly 30 days ago equals the cutoff and still counts as
            // slow; one 29 days ago skips the item.
            string cutoff = RptYmd(today.AddDays(-days));   // last > cutoff ⇒ ขายภายในหน้าต่าง
            // since is the oldest stored day key, or "" when none is stored; live days are not
            // considered.
            foreach (string k in _insDays.Keys)              // First = วันเก่าสุดที่มีข้อมูล
                if (R.First.Length == 0
                        || string.CompareOrdinal(k, R.First) < 0)
                    R.First = k;
            InsSupInfo si = InsSuppliers();
            List<ProdLite> all = InsAllProducts();
            for (int i = 0; i < all.Count; i++) {
                ProdLite p = all[i];
                double stock = InsStock(p);
                if (stock <= 0) continue;               // ไม่มีของ — ไม่ใช่ค้าง
                string last; int lastIdx;               // lastIdx = จำนวนวันนับจากขายล่าสุด (-1 = ไม่เคย)
                if (lastSale.TryGetValue(p, out last)) {
                    if (string.CompareOrdinal(last, cutoff) > 0) continue;
                    // Days since the last sale is computed as whole days between today and the
                    // parsed Ymd.
                    lastIdx = (int)(today - RptDate(last)).TotalDays;
                } else {
                    // created หลังวันตัด = ข้าม (เพิ่งมา); created ก่อนช่วง = "ไม่เคย"
                    string created = (p.CreatedAt ?? "").Trim();
                    // Only the first 10 characters of CreatedAt are compared ordinally; a missing
                    // or shorter value counts as never sold instead of being skipped.
                    if (created.Length >= 10 && string.CompareOrdinal(created.Substring(0, 10), cutoff) > 0) continue;
                    last = "";               // ไม่เคย
                    lastIdx = -1;           // frontend days=-1
                    R.Never++;
                }
                InsSlowRow row = new InsSlowRow();
                row.P = p; row.Last = last; row.Days = lastIdx;
                row.Stock = stock;
                // Products without a positive cost contribute zero value but still appear in the
                // rows.
                row.Value = p.Cost > 0 ? stock * p.Cost : 0;
                string sKey = InsSupKey(p, si);
                row.Sup = InsSupName(sKey, p, si);
                R.Value += row.Value;
                R.Rows.Add(row);
            }
            R.Rows.Sort(delegate(InsSlowRow x, InsSlowRow y) {
                // With cost, the highest stock value comes first. Then never-sold items (-1 mapped
                // to int.MaxValue) lead, then the longest since sale, then the larger stock.
                int cmp = cost ? y.Value.CompareTo(x.Value) : 0;
                if (cmp != 0) return cmp;
                int dx = x.Days < 0 ? int.MaxValue : x.Days;
                int dy = y.Days < 0 ? int.MaxValue : y.Days;
                cmp = dy.CompareTo(dx);
                if (cmp != 0) return cmp;
                return y.Stock.CompareTo(x.Stock);
            });
            InsCachePut(ck, stamp, R);
            return R;
        }

        // วันขายล่าสุดต่อสินค้า — แคชตาม stamp
        private Dictionary<ProdLite, string> InsLastSaleCached(
                Dictionary<string, InsDay> live, string stamp) {
            // One "last" entry serves every days and cost variant for the same stamp.
            Dictionary<ProdLite, string> m
                = InsCacheGet("last", stamp) as Dictionary<ProdLite, string>;
            if (m != null) return m;
            m = InsLastSale(live);
            InsCachePut("last", stamp, m);
            return m;
        }

        private String InsSlowJson(String qp, bool cost,
                Dictionary<string, InsDay> live, string stamp) {
            // days defaults to 30 and is bounded to 1..3650.
            int days = InsInt(QueryVal(qp, "days"), 30, 1, 3650);
            InsSlowRes R = InsSlowCompute(days, cost, live, stamp);
            int off, take;
            InsPage(qp, out off, out take, 50, 5000);

            StringBuilder sb = new StringBuilder(65536);
            sb.Append("{\"ok\":true,\"kind\":\"slow\",\"days\":").Append(days);
            sb.Append(",\"since\":").Append(JsonQuote(R.First));
            sb.Append(",\"total\":").Append(R.Rows.Count)
              .Append(",\"never\":").Append(R.Never);
            if (cost) sb.Append(",\"value\":").Append(RptM(R.Value));
            int end = Math.Min(R.Rows.Count, off + take);
            sb.Append(",\"off\":").Append(off).Append(",\"rows\":[");
            for (int r = off; r < end; r++) {
                InsSlowRow rr = R.Rows[r];
                if (r > off) sb.Append(',');
                // No fallback name is passed, so the name comes only from RptProdName and the
                // product.
                InsProdHead(sb, rr.P, "");
                sb.Append(",\"last\":").Append(JsonQuote(rr.Last))
                  .Append(",\"days\":").Append(rr.Days);
                sb.Append(",\"stock\":").Append(RptQ(rr.Stock))
                  .Append(",\"price\":").Append(RptM(rr.P.Price));
                if (cost) sb.Append(",\"cost\":").Append(RptD(rr.P.Cost))
                          .Append(",\"val\":").Append(RptM(rr.Value));
                if (cost && InsCostOdd(rr.P)) sb.Append(",\"costOdd\":true");
                sb.Append(",\"sup\":").Append(JsonQuote(rr.Sup));
                sb.Append(",\"cat\":").Append(JsonQuote((rr.P.Category ?? "").Trim() ));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // ต้นทุนต่อหน่วยของกลุ่ม = (ทุนที่รับเข้า + ชิ้นที่เหลือ×ทุนสินค้า) ÷ ชิ้นที่ขาย
        //  สินค้าไม่มีทุน → ใช้ทุนเฉลี่ยที่รับเข้า
        private static double InsUnitCost(InsAgg a) {
            // Sold 10, received 4 at total 40, own cost 12 gives (40 + 6×12)/10 = 11.2. With no
            // own cost the result is the received average 40/4 = 10. With no sales it returns own
            // cost, or 0 when there is none.
            double own = a.P != null && a.P.Cost > 0 ? a.P.Cost : 0;
            if (a.SoldQty > 0) {
                double ownQty = a.SoldQty - a.RecQty;
                if (ownQty < 0) ownQty = 0;
                if (a.RecQty > 0 && ownQty > 0 && !(own > 0))
                    return a.RecCost / a.RecQty;   // ทุนเฉลี่ยที่รับเข้า
                double tcost = a.RecCost + ownQty * own;
                return (a.RecQty > 0 || own > 0)
                    ? tcost / (double)a.SoldQty : 0;
            }
            return own;
        }
    }
}
