/*
 * Builds a buy-cycle snapshot from reception history and daily sales series, then serves it as
 * JSON. For each product it keeps up to the last six receptions, with how much sold between them
 * and any stretch with no sales. From those it derives the typical order size, daily rate,
 * sell-out and order-by dates and a suggested quantity. It also flags anomalies: frequent small
 * receptions, an oversized or lingering reception, a changed rhythm, and seasonal receptions.
 * BcycBuild stores the thresholds from BcycCfg in _bcycCfg before BcycAnomOf and BcycSeason read
 * them, then publishes the result to _bcyc and _bcycLast. HandleBuyCycle answers from that
 * snapshot, and a slave hub forwards the request to the master.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // boot.fill a versiune schimbata. Calculul e in fundal — nimic in calea unui request.
        private void BcycBuild(AirRes res, System.Collections.Generic.Dictionary<ProdLite, AirSer> ser,
                               System.Collections.Generic.Dictionary<ProdLite, AirIn> ins, InsSupInfo si, AirSet set,
                               InsSettings manual, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>> ordS,
                               System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>> gapS,
                               System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>> ivS, int T)
        {
            // Thresholds are loaded first because BcycAnomOf and BcycSeason, called later in this
            // method, read them from _bcycCfg.
            _bcycCfg = BcycCfg();
            BcRes br = new BcRes(); br.At = res.At; br.T = T;
            // B is the day number of index 0 in the sales series sa.Y, so day dd maps to sa.Y[dd -
            // B].
            int B = T - AirLong;                       // fereastra prognozei (182 zile)

            foreach (System.Collections.Generic.KeyValuePair<ProdLite, AirIn> kv in ins)
            {
                ProdLite p = kv.Key; AirIn si0 = kv.Value;
                AirSer sa;
                // Products that are null, gone or have no sales series are skipped, so they never
                // enter br.Prods.
                if (p == null || p.Gone || !ser.TryGetValue(p, out sa)) continue;

                BcProd b = new BcProd();
                // The barcode is trimmed and lower-cased to match the lookup key HandleBuyCycle
                // builds from the query.
                b.Bc = (p.Barcode ?? "").Trim().ToLowerInvariant();
                b.Name = sa.Name.Length > 0 ? sa.Name : (p.Name ?? "");
                b.SupKey = InsSupKey(p, si); b.SupName = InsSupName(b.SupKey, p, si);
                b.Stock = p.StockShop; b.Pack = p.PackQty; b.Id = p.Id; b.Cost = p.Cost;

                // pagina a 365 zile ce contine recepțiile: top – top pot incepe la ~364 zile in urma
                int topIdx = -1;
                // Receptions are in day order, so the first one inside the window [T - PgWin, T]
                // marks where the usable history starts; a product with none there is skipped.
                for (int i = 0; i < si0.Day.Count; i++) if (si0.Day[i] >= T - PgWin && si0.Day[i] <= T) { topIdx = i; break; }
                if (topIdx < 0) continue;

                // At most the last six receptions are kept, and never ones before the window; with
                // 10 receptions and topIdx 2, start is 4.
                int start = Math.Max(topIdx, si0.Day.Count - 6);
                double span = 0; for (int k = 154; k < AirLong; k++) span += sa.Y[k];
                // The daily rate sums the series from index 154 up to AirLong and divides by 28.
                b.Daily = span / 28.0;

                for (int m = start; m < si0.Day.Count && si0.Day[m] <= T; m++)
                {
                    BcArr e = new BcArr(); e.Dn = si0.Day[m]; e.Q = si0.Qty[m];
                    // A reception with no matching cost entry gets NaN, which later means no cost
                    // for C0/C1 and null in the JSON.
                    e.C = m < si0.Cost.Count ? si0.Cost[m] : double.NaN;

                    // The gap runs to the next reception inside today; for the last one it runs to
                    // T + 1, so a reception received today has gap 1.
                    int next = (m + 1 < si0.Day.Count && si0.Day[m + 1] <= T) ? si0.Day[m + 1] : (T + 1);
                    e.Gap = next - e.Dn;

                    // cat s-a vandut din aceasta receptie pana la urmatoarea.
                    // Ultima receptie: sfarsitul ei e azi.
                    if (e.Dn >= B)
                    {
                        double tot = 0;
                        for (int dd = e.Dn; dd < next && dd < T; dd++) tot += sa.Y[dd - B];
                        // Today's sale is not in sa.Y, so it is added only to the open, last
                        // reception.
                        if (next == T + 1) tot += sa.Today;            // vanzarea de azi pe ultima
                        e.Sold = tot;

                        // stoc zero la mijloc: la capatul gap-ului cel putin doua zile la rand fara vanzari
                        if (next <= T && b.Daily >= 0.5)
                        {
                            int run = 0;
                            // Counts zero-sale days backward from the day before the next
                            // reception, never reaching the reception day itself; with next 20 and
                            // zeros on days 19, 18, 17 the run is 3.
                            for (int dd = next - 1; dd > e.Dn && dd - B >= 0 && dd < T && sa.Y[dd - B] <= 0; dd--) run++;
                            if (run >= 2) e.Out = run;
                        }
                    }
                    b.Arr.Add(e);
                }
                // A product whose receptions all lie after today contributes nothing.
                if (b.Arr.Count == 0) continue;
                // Three or more receptions count as enough to trust the typical size for the
                // quantity.
                b.Enough = b.Arr.Count >= 3;

                // gap-ul mediu: fiecare dintre ele intre doua receptii comparabile
                System.Collections.Generic.List<int> gaps = new System.Collections.Generic.List<int>();
                // Only closed gaps are averaged; the last reception's gap ends today and would
                // shorten the mean.
                for (int g = 0; g + 1 < b.Arr.Count; g++) gaps.Add(b.Arr[g].Gap);
                if (gaps.Count > 0) { double s = 0; for (int k = 0; k < gaps.Count; k++) s += gaps[k]; b.Avg = s / gaps.Count; }

                // tipar — MARIMEA CEA MAI DES COMANDATA. Tie: NU e mai mica
                System.Collections.Generic.Dictionary<double, int> cnt = new System.Collections.Generic.Dictionary<double, int>();
                for (int a = 0; a < b.Arr.Count; a++)
                {
                    // Counts how many receptions had each exact quantity.
                    int t0; cnt.TryGetValue(b.Arr[a].Q, out t0); cnt[b.Arr[a].Q] = t0 + 1;
                }
                // The most frequent quantity wins and a tie takes the larger one: 10 twice and 12
                // twice gives Typ 12, TypN 2.
                foreach (System.Collections.Generic.KeyValuePair<double, int> kc in cnt)
                    if (kc.Value > b.TypN || (kc.Value == b.TypN && kc.Key > b.Typ)) { b.Typ = kc.Key; b.TypN = kc.Value; }

                // "cat e vandut" pe FIECARE receptie — spre previzionari
                for (int dm = 0; dm + 1 < b.Arr.Count; dm++)
                {
                    BcArr d = b.Arr[dm];
                    // A negative SoldMin is the "not set yet" marker, so the first measured Sold
                    // always sets it.
                    if (d.Sold >= 0) { if (b.SoldMin < 0 || d.Sold < b.SoldMin) b.SoldMin = d.Sold; if (d.Sold > b.SoldMax) b.SoldMax = d.Sold; }
                    // Stock-out counts add up, while OutFrom and OutTo keep the last stock-out
                    // seen, ending the day before the next reception.
                    if (d.Out > 0) { b.OutN++; b.OutDays += d.Out; b.OutTo = d.Dn + d.Gap - 1; b.OutFrom = b.OutTo - d.Out + 1; }
                }
                // C0 is the earliest known reception cost and C1 the latest, each with its day,
                // for the cost change shown with cost=1.
                for (int m = 0; m < b.Arr.Count; m++) if (!double.IsNaN(b.Arr[m].C)) { if (double.IsNaN(b.C0)) { b.C0 = b.Arr[m].C; b.C0Dn = b.Arr[m].Dn; } b.C1 = b.Arr[m].C; b.C1Dn = b.Arr[m].Dn; }

                int[] L = AirLeadOf(res, b.SupKey, InsSupCode(b.SupKey, si), set, manual, ordS, gapS, ivS);
                // The lead count is passed on only when the third element is 1; otherwise LeadN is
                // 0.
                b.Lead = L[0]; b.LeadN = L[2] == 1 ? L[1] : 0;

                if (b.Daily > 0)
                {
                    // Days of stock left, rounded down, with negative stock treated as zero: stock
                    // 25 at 2 a day gives 12, so SellOut is T + 12 and OrderBy is 12 minus the
                    // lead.
                    b.Left = (int)Math.Floor(Math.Max(0, b.Stock) / b.Daily);
                    b.SellOut = T + b.Left; b.OrderBy = b.SellOut - b.Lead;
                }

                // cantitatea: esantion suficient -> tiparul, altfel acoperirea calculata
                double qq = (b.Enough && b.Typ > 0) ? b.Typ
                          : Math.Ceiling(b.Daily * (Math.Max(7, b.Avg) + b.Lead + set.Safety) - Math.Max(0, b.Stock));
                // Rounds up to whole packs: 16 with pack 6 becomes 18.
                if (b.Pack > 1 && qq > 0) qq = Math.Ceiling(qq / b.Pack) * b.Pack;
                // When the order would push stock above MaxStock, it is cut to the room left,
                // rounded down to whole packs.
                if (p.HasMaxStock && p.MaxStock > 0 && qq + Math.Max(0, b.Stock) > p.MaxStock)
                {
                    double cap = p.MaxStock - Math.Max(0, b.Stock);
                    if (b.Pack > 1) cap = Math.Floor(cap / b.Pack) * b.Pack;
                    // Even when there is no room left, at least one pack (or one unit) is
                    // suggested: stock 50, max 48, pack 6 gives cap -2 and qq 6.
                    qq = Math.Max(b.Pack > 1 ? b.Pack : 1, cap);
                }
                // Casting to int drops any fraction; zero or negative quantities become 0.
                b.Sug = qq > 0 ? (int)qq : 0;

                // Products without a barcode still go through anomaly checks but cannot be looked
                // up by barcode.
                if (b.Bc.Length > 0) br.Prods[b.Bc] = b;

                BcycAnomOf(br, b, sa, set, T);
            }

            // Seasonal checks run over all reception buckets, not only the products looped over
            // above.
            BcycSeason(br, ser, si, T);

            // estimarile pe furnizor ies si langa receptii (la cate n-au receptii proprii)
            foreach (System.Collections.Generic.KeyValuePair<string, int[]> e in res.Leads) br.Leads[e.Key] = e.Value;

            // Highest rank first; the kind offsets (300 often, 250 season, 200 much, 100 cycle)
            // order the list by kind.
            br.Anom.Sort(delegate(BcAnom x, BcAnom y) { return y.Rank.CompareTo(x.Rank); });
            // Only the top 200 anomalies are kept.
            if (br.Anom.Count > 200) br.Anom.RemoveRange(200, br.Anom.Count - 200);
            // Both fields get the same finished object; it is assigned only after it is complete.
            _bcyc = br;
            _bcycLast = br;
        }

        #region Ciclu cumparare — ramura master

        /// <summary>Pragurile din buy-cycle.json (lipsa sau eroare = valorile implicite).</summary>
        private BcCfg BcycCfg()
        {
            // Starts from the BcCfg defaults; any key missing, unreadable or failing to parse
            // keeps its default.
            BcCfg c = new BcCfg();
            try
            {
                string f = Path.Combine(StoreDir(), "buy-cycle.json");
                if (!File.Exists(f)) return c;
                object o = WsParse(File.ReadAllText(f, Encoding.UTF8));
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) return c;
                // Each value is clamped to its range, so oftenN 50 becomes 30 and 0 becomes 2.
                c.OftenN = (int)BcCfgNum(d, "oftenN", c.OftenN, 2, 30);
                c.OftenDays = (int)BcCfgNum(d, "oftenDays", c.OftenDays, 7, 120);
                c.OftenCover = BcCfgNum(d, "oftenCoverDays", c.OftenCover, 1, 90);
                c.MuchX = BcCfgNum(d, "muchX", c.MuchX, AcC0, 20);
                c.MuchDays = (int)BcCfgNum(d, "muchDays", c.MuchDays, 30, 365);
                c.MuchLeft = BcCfgNum(d, "muchLeftPct", c.MuchLeft, 0.1, 1);
                c.SeasonWin = (int)BcCfgNum(d, "seasonWinDays", c.SeasonWin, 7, 60);
                c.SeasonX = BcCfgNum(d, "seasonX", c.SeasonX, AcC0, 20);
                c.CycleLast = (int)BcCfgNum(d, "cycleLast", c.CycleLast, 1, 5);
                c.CyclePct = BcCfgNum(d, "cyclePct", c.CyclePct, 0.1, 0.9);
            }
            catch { }
            return c;
        }
        private static double BcCfgNum(Dictionary<string, object> o, string k, double def, double min, double max)
        {
            // Reads the value through its invariant-culture text so numbers and numeric strings
            // both parse the same way.
            object v = WsGet(o, k); double d;
            if (v == null || !double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return def;
            // Clamps into [min, max]; a non-number returns the default unclamped.
            return d < min ? min : (d > max ? max : d);
        }

        /// <summary>Anomaliile unui singur produs: receptii prea dese, o receptie prea mare
        ///   sau ritmul receptiilor schimbat.</summary>
        private void BcycAnomOf(BcRes br, BcProd b, AirSer s, AirSet set, int T)
        {
            // Falls back to default thresholds if BcycBuild has not set _bcycCfg.
            BcCfg cfg = _bcycCfg ?? new BcCfg();
            int n = b.Arr.Count;

            // des: de mai multe ori in fereastra, cantitati mici fata de vanzare
            int oftenN = 0; double oftenTot = 0;
            for (int k = 0; k < n; k++)
                if (b.Arr[k].Dn > T - cfg.OftenDays) { oftenN++; oftenTot += b.Arr[k].Q; }
            // Flags when there are at least OftenN recent receptions averaging less than
            // OftenCover days of sales: daily 2 and cover 7 needs an average below 14.
            if (oftenN >= cfg.OftenN && b.Daily > 0 && oftenTot / oftenN < b.Daily * cfg.OftenCover)
            {
                // sugestia o plafonam la 36 de zile 
                double need = Math.Ceiling(b.Daily * 36);
                if (b.Pack > 1) need = Math.Ceiling(need / b.Pack) * b.Pack;
                br.Anom.Add(new BcAnom { Kind = "often", Bc = b.Bc, Name = b.Name, Sup = b.SupName,
                    Rank = 300 + oftenN, V = new double[] { oftenN, oftenTot / oftenN, need, b.Pack, Math.Round(b.Daily, 1), need / b.Daily, cfg.OftenDays }});
            }

            if (n >= 1)
            {
                BcArr last = b.Arr[n - 1];
                // tipicul produsului: mediana receptiilor de dinaintea ultimei
                System.Collections.Generic.List<double> qq = new System.Collections.Generic.List<double>();
                // The typical size excludes the last reception so that reception can be compared
                // against it.
                for (int k = 0; k < n - 1; k++) qq.Add(b.Arr[k].Q);
                qq.Sort();
                // Takes the middle element after sorting, the upper middle for an even count: 10,
                // 12, 20 gives 12; with no earlier receptions the median is 0.
                double med = qq.Count > 0 ? qq[qq.Count / 2] : 0;
                int days = T - last.Dn;

                // ultima receptie mult peste tipic, sau veche si inca in mare parte pe stoc
                bool much = med > 0 && last.Q > cfg.MuchX * med;
                bool fit = days >= cfg.MuchDays && last.Q > 0 && Math.Max(0, b.Stock) >= cfg.MuchLeft * last.Q;
                if (much || fit)
                {
                    // 9999 marks "never finishes" when nothing sells.
                    double finish = b.Daily > 0 ? Math.Max(0, b.Stock) / b.Daily : 9999;
                    double gapPrev = n >= 2 ? b.Arr[n - 2].Gap : 0;
                    br.Anom.Add(new BcAnom { Kind = "much", Bc = b.Bc, Name = b.Name, Sup = b.SupName, D1 = AirYmd(last.Dn),
                        Rank = 200 + (int)Math.Min(99, med > 0 ? last.Q / med : 1),
                        V = new double[] { last.Dn, last.Q, Math.Max(0, b.Stock), days / 30.0,
                                          Math.Round(b.Daily * 30), Math.Round(Math.Min(finish, 9999) / 30.0, 1),
                                          med, gapPrev, med > 0 ? Math.Round(last.Q / med, 1) : 0, much ? 1 : 0 } });
                }
            }

            // bunul isi schimba ritmul: gap-urile recente fata de cele de dinainte
            if (n - 1 >= cfg.CycleLast + 2)
            {
                System.Collections.Generic.List<int> gaps = new System.Collections.Generic.List<int>();
                for (int k = 0; k + 1 < n; k++) gaps.Add(b.Arr[k].Gap);
                double recent = 0, before = 0;
                // With CycleLast 2 and gaps 10, 10, 10, 20, 20, recent is 20 and before is 10, a
                // change of 1.0 against CyclePct.
                for (int k = gaps.Count - cfg.CycleLast; k < gaps.Count; k++) recent += gaps[k];
                recent /= cfg.CycleLast;
                for (int k = 0; k < gaps.Count - cfg.CycleLast; k++) before += gaps[k];
                before /= (gaps.Count - cfg.CycleLast);
                // An earlier average under 3 days is ignored so tiny gaps do not trigger on small
                // shifts.
                if (before >= 3 && Math.Abs(recent - before) / before >= cfg.CyclePct)
                {
                    double seci = 0, sea = 0;
                    // Sales over the last 21 days and over the 42 days before them are reported as
                    // daily averages next to the gaps.
                    for (int d = AirLong - 21; d < AirLong; d++) seci += s.Y[d];
                    for (int d = AirLong - 63; d < AirLong - 21; d++) sea += s.Y[d];
                    br.Anom.Add(new BcAnom { Kind = "cycle", Bc = b.Bc, Name = b.Name, Sup = b.SupName,
                        Rank = 100, V = new double[] { Math.Round(before), Math.Round(recent),
                                                      Math.Round(sea / 42.0, 1), Math.Round(seci / 21.0, 1) , b.Typ, (b.Typ * 2) } });
                }
            }
        }

        /// <summary>Sezon: receptii concentrate in aceeasi fereastra de acum un an (±SeasonWin zile),
        ///   mult peste restul ultimilor doi ani, si fara receptii mari in ultimele zile.</summary>
        private void BcycSeason(BcRes br, System.Collections.Generic.Dictionary<ProdLite, AirSer> ser, InsSupInfo si, int T)
        {
            BcCfg cfg = _bcycCfg ?? new BcCfg();
            int w = cfg.SeasonWin;
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double[]>> hit =
                new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double[]>>();
            // The reception buckets are shared, so loading and scanning happen under _airLock;
            // product lookups are done after the lock is released.
            lock (_airLock)
            {
                AirInLoadLocked();
                foreach (System.Collections.Generic.KeyValuePair<string, AirIn> kv in _airIn)
                {
                    AirIn si0 = kv.Value;
                    // Needs at least two receptions and history reaching back to the year-ago
                    // window.
                    if (si0.Day.Count < 2 || si0.Day[0] > T - PgWin) continue;

                    int seen = 0; double win = 0, far = 0, recent = 0; int f0 = 0, f1 = 0;
                    // Looks back at most 730 days, and not before the first reception.
                    int lo = Math.Max(si0.Day[0], T - 730);
                    for (int m = 0; m < si0.Day.Count; m++)
                    {
                        int dn = si0.Day[m];
                        if (dn < lo || dn > T)
                            continue;
                        // Receptions within w days of the same day one window ago count as
                        // seasonal, recording the first and last day there.
                        if (dn >= T - PgWin - w && dn <= T - PgWin + w)
                        {
                            if (seen == 0) f0 = dn;
                            f1 = dn; seen++;
                            win += si0.Qty[m];
                        }
                        else if (dn <= T - w) far += si0.Qty[m];
                        // Receptions in the last w days count as recent, so a season already
                        // restocked is dropped.
                        if (dn > T - w) recent += si0.Qty[m];
                    }
                    if (seen == 0)
                        continue;

                    // media din afara ferestrei, pe zile, adusa la latimea ferestrei
                    double zile = Math.Max(1, (T - w) - lo + 1 - (2 * w + 1));
                    // Scales the baseline to the window width: far 100 over 600 days with w 14
                    // gives 100 / 600 * 29, about 4.8.
                    double baseline = far / zile * (2 * w + 1);
                    // The window total must reach SeasonX times the baseline; the tiny floor keeps
                    // a zero baseline from passing every product.
                    if (win < cfg.SeasonX * Math.Max(baseline, 1e-9)) continue;
                    if (recent >= win / 3.0) continue;          // deja receptionat recent = nu mai e de semnalat

                    hit.Add(new System.Collections.Generic.KeyValuePair<string, double[]>(kv.Key,
                        new double[] { seen, win, f0, f1, baseline }));
                }
            }
            // At most the first 400 hits are turned into anomalies; lookup errors skip the
            // product.
            for (int k = 0; k < hit.Count && k < 400; k++)
            {
                ProdLite p = null;
                try { p = FindProdLite(hit[k].Key, ""); } catch { }
                if (p == null || p.Gone) continue;
                string sup = InsSupKey(p, si);

                // Without a supplier lead in the snapshot, a lead of 7 days is used.
                int[] L = br.Leads.TryGetValue(sup, out L) ? L : new int[] { 7, 0, 0 };
                // Suggests the average seasonal reception size, rounded up to whole packs.
                double qq = Math.Ceiling(hit[k].Value[1] / Math.Max(1, hit[k].Value[0]));
                if (p.PackQty > 1) qq = Math.Ceiling(qq / p.PackQty) * p.PackQty;

                br.Anom.Add(new BcAnom { Kind = "season", Bc = hit[k].Key, Name = p.Name ?? "",
                    Sup = InsSupName(sup, p, si), Rank = 250, D1 = AirYmd((int)hit[k].Value[2]), D2 = AirYmd((int)hit[k].Value[3]),
                    V = new double[] { hit[k].Value[2], hit[k].Value[3], hit[k].Value[0], hit[k].Value[1], L[0], qq, Math.Round(hit[k].Value[4], 1) } });
            }
        }

        /// <summary>Numar compact ("0.###"); NaN sau infinit devine null.</summary>
        private static string BcN(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? "null" : v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes one product as a JSON object ending in "}"; HandleBuyCycle relies on that final
        /// character to append a field.
        /// </summary>
        private void BcycProdJson(StringBuilder sb, BcProd b, bool cost)
        {
            sb.Append("{\"b\":").Append(JsonQuote(b.Bc)).Append(",\"id\":").Append(b.Id)
              .Append(",\"name\":").Append(JsonQuote(b.Name)).Append(",\"sup\":").Append(JsonQuote(b.SupName))
              .Append(",\"n\":").Append(b.Arr.Count).Append(",\"enough\":").Append(b.Enough ? "true" : "false").Append(",\"arr\":[");
            for (int i = 0; i < b.Arr.Count; i++)
            {
                BcArr e = b.Arr[i];
                // A negative Sold means it was not computed and is written as null.
                sb.Append(i > 0 ? "," : "").Append("{\"d\":").Append(JsonQuote(AirYmd(e.Dn))).Append(",\"q\":").Append(BcN(e.Q))
                  .Append(",\"sold\":").Append(e.Sold < 0 ? "null" : BcN(e.Sold))
                  .Append(",\"gap\":").Append(e.Gap).Append(",\"out\":").Append(e.Out);
                // Reception costs are written only when cost=1 was asked for.
                if (cost) sb.Append(",\"c\":").Append(BcN(e.C));
                sb.Append("}");
            }
            // avg rotunjit la zile intregi
            sb.Append("],\"avg\":").Append(BcN(Math.Round(b.Avg)))
              .Append(",\"typ\":").Append(BcN(b.Typ)).Append(",\"typN\":").Append(b.TypN)
              .Append(",\"soldMin\":").Append(b.SoldMin < 0 ? "null" : BcN(b.SoldMin)).Append(",\"soldMax\":").Append(b.SoldMax < 0 ? "null" : BcN(b.SoldMax))
              .Append(",\"outN\":").Append(b.OutN).Append(",\"outDays\":").Append(b.OutDays)
              .Append(",\"outFrom\":").Append(b.OutN > 0 ? JsonQuote(AirYmd(b.OutFrom)) : "null")
              .Append(",\"outTo\":").Append(b.OutN > 0 ? JsonQuote(AirYmd(b.OutTo)) : "null")
              .Append(",\"daily\":").Append(BcN(Math.Round(b.Daily, 2)))
              .Append(",\"stock\":").Append(BcN(b.Stock)).Append(",\"pack\":").Append(b.Pack)
              .Append(",\"left\":").Append(b.Left).Append(",\"sellOut\":").Append(b.Left >= 0 ? JsonQuote(AirYmd(b.SellOut)) : "null")
              .Append(",\"lead\":").Append(b.Lead).Append(",\"leadN\":").Append(b.LeadN)
              .Append(",\"orderBy\":").Append(b.Left >= 0 ? JsonQuote(AirYmd(b.OrderBy)) : "null")
              .Append(",\"sug\":").Append(b.Sug);
            if (cost) sb.Append(",\"cost\":").Append(BcN(b.Cost));
            // The cost change is written only when both a first and a last reception cost exist;
            // cMonths is the day span divided by 30, rounded.
            if (cost && !double.IsNaN(b.C0) && !double.IsNaN(b.C1))
                sb.Append(",\"c0\":").Append(BcN(b.C0)).Append(",\"c1\":").Append(BcN(b.C1))
                  .Append(",\"cMonths\":").Append(BcN(Math.Round((b.C1Dn - b.C0Dn) / 30.0)));
            sb.Append("}");
        }

        /// <summary>Timeline cand boot-fill-ul nu e gata: ia receptiile din buckets pe cerere.</summary>
        private string BcycTimelineOnly(string bc, bool cost, int T)
        {
            // Reads the same reception window as BcycBuild directly from the buckets when no
            // snapshot holds the product.
            AirIn si0;
            System.Collections.Generic.List<BcArr> arr = new System.Collections.Generic.List<BcArr>();
            lock (_airLock)
            {
                AirInLoadLocked();
                if (!_airIn.TryGetValue(bc, out si0)) return null;
                // Takes up to the last six receptions, keeping only those inside the window.
                for (int m = Math.Max(0, si0.Day.Count - 6); m < si0.Day.Count; m++)
                    if (si0.Day[m] >= T - PgWin)
                        arr.Add(new BcArr { Dn = si0.Day[m], Q = si0.Qty[m], C = m < si0.Cost.Count ? si0.Cost[m] : double.NaN });
            }
            // Returns null when the product has no receptions in the window, which the caller
            // writes as "p":null.
            if (arr.Count == 0) return null;
            BcProd b = new BcProd { Bc = bc };
            // Gaps follow the same rule as BcycBuild, with the last one running to T + 1; sales,
            // daily rate and suggestion stay at their defaults.
            for (int m = 0; m < arr.Count; m++) arr[m].Gap = (m + 1 < arr.Count ? arr[m + 1].Dn : T + 1) - arr[m].Dn;
            b.Arr = arr; b.Enough = false;
            StringBuilder sb = new StringBuilder();
            BcycProdJson(sb, b, cost);
            return sb.ToString();
        }

        private HttpRes HandleBuyCycle(HttpReq req, string method)
        {
            // Only GET is served.
            if (method != "GET") return Json(405, "{\"ok\":false}");
            string path = req.Path ?? "";
            bool cost = QueryVal(path, "cost") == "1";

            if (HubKind() == "slave")
            {
                string pond = McsMasterFetch("GET", path, "", "");
                // A slave hub passes the master's reply through only if it looks like a JSON
                // object; otherwise it reports a master error.
                return Json(200, !string.IsNullOrEmpty(pond) && pond.TrimStart().StartsWith("{") ? pond : "{\"ok\":false,\"error\":\"master\"}");
            }

            // The snapshot is read once so the request works on one consistent object even if a
            // rebuild swaps it.
            BcRes br = _bcyc;
            int T = AirDn(DateTime.Now);
            string onebc = (QueryVal(path, "b") ?? "").Trim().ToLowerInvariant();
            if (onebc.Length > 0)
            {
                // Produsul cautat: din calculul gata daca exista,
                // altfel doar receptiile citite acum.
                BcProd b;
                // A product found in the snapshot is returned with the snapshot time.
                if (br != null && br.Prods.TryGetValue(onebc, out b))
                {
                    StringBuilder sb = new StringBuilder("{\"ok\":true,\"at\":" + JsonQuote(br.At) + ",\"p\":");
                    BcycProdJson(sb, b, cost);
                    return Json(200, sb.Append('}').ToString());
                }
                string one = BcycTimelineOnly(onebc, cost, T);
                // When no snapshot exists yet, AirKickNow is called and pending is true; a product
                // only missing from an existing snapshot reports pending false.
                if (br == null) AirKickNow();
                return Json(200, "{\"ok\":true,\"pending\":" + (br == null ? "true" : "false") + ",\"p\":" + (one ?? "null") + "}");
            }

            // Anomaliile — lista calculata, ordonata dupa rang.
            if (br == null) { AirKickNow(); return Json(200, "{\"ok\":true,\"pending\":true}"); }
            if (QueryVal(path, "kind") == "anom")
            {
                StringBuilder sb = new StringBuilder("{\"ok\":true,\"at\":" + JsonQuote(br.At) + ",\"rows\":[");
                for (int k = 0; k < br.Anom.Count; k++)
                {
                    BcAnom a = br.Anom[k];
                    sb.Append(k > 0 ? "," : "").Append("{\"k\":").Append(JsonQuote(a.Kind)).Append(",\"b\":").Append(JsonQuote(a.Bc))
                      .Append(",\"name\":").Append(JsonQuote(a.Name)).Append(",\"sup\":").Append(JsonQuote(a.Sup))
                      .Append(",\"d1\":").Append(JsonQuote(a.D1)).Append(",\"d2\":").Append(JsonQuote(a.D2)).Append(",\"v\":[");
                    // Each anomaly's V array is written in the order its kind filled it, with NaN
                    // as null.
                    for (int j = 0; j < a.V.Length; j++) sb.Append(j > 0 ? "," : "").Append(BcN(a.V[j]));
                    sb.Append("]}");
                }
                return Json(200, sb.Append("]}").ToString());
            }

            string sup = (QueryVal(path, "sup") ?? "").Trim().ToLowerInvariant();
            // The supplier view requires a sup parameter.
            if (sup.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"sup\"}");
            InsSupInfo si = InsSuppliers();
            string supKey = sup; string byC;
            // The parameter may be a supplier code or a name; either resolves to the supplier key,
            // otherwise it is used as given.
            if (si.Have && (si.ByCode.TryGetValue(sup, out byC) || si.ByName.TryGetValue(sup, out byC))) supKey = byC;

            System.Collections.Generic.List<BcProd> list = new System.Collections.Generic.List<BcProd>();
            foreach (BcProd b in br.Prods.Values)
                if (string.Equals(b.SupKey, supKey, StringComparison.Ordinal) || string.Equals(b.SupKey, sup, StringComparison.Ordinal)) list.Add(b);

            // Ultimele 9 zile de recepție ale acestui furnizor. Media intervalelor dintre ele = ritmul actual
            System.Collections.Generic.SortedSet<int> days = new System.Collections.Generic.SortedSet<int>();
            // Collects distinct reception days across the supplier's products, sorted.
            for (int i = 0; i < list.Count; i++) for (int m = 0; m < list[i].Arr.Count; m++) days.Add(list[i].Arr[m].Dn);
            System.Collections.Generic.List<int> last = new System.Collections.Generic.List<int>(days);
            // Keeps the last 9 days; their average spacing is the supplier's current rhythm, for
            // example days 1, 8, 15 average 7.
            if (last.Count > 9) last = last.GetRange(last.Count - 9, 9);
            double avg = 0; for (int m = 0; m + 1 < last.Count; m++) avg += last[m + 1] - last[m];
            avg = last.Count > 1 ? Math.Round(avg / (last.Count - 1)) : 0;

            // Lead comes from the snapshot under either key, else from the saved settings' lead.
            int[] le; if (!br.Leads.TryGetValue(supKey, out le) && !br.Leads.TryGetValue(sup, out le)) le = new int[] { AirLoadSet().Lead, 0, 0 };

            // Sorts by order-by date, with products lacking a daily rate last.
            int next = int.MaxValue; list.Sort(delegate(BcProd x, BcProd y) { return (x.Left >= 0 ? x.OrderBy : int.MaxValue).CompareTo(y.Left >= 0 ? y.OrderBy : int.MaxValue); });
            // The next order date is the earliest order-by among products with enough receptions,
            // never before today.
            for (int k = 0; k < list.Count; k++) if (list[k].Enough && list[k].Left >= 0) { next = Math.Max(T, list[k].OrderBy); break; }
            // Without such a product, it is the last reception day plus the rhythm minus the lead:
            // last 100, rhythm 7, lead 3 gives 104.
            if (next == int.MaxValue && last.Count > 1) next = Math.Max(T, last[last.Count - 1] + (int)avg - le[0]);

            StringBuilder jb = new StringBuilder("{\"ok\":true,\"at\":" + JsonQuote(br.At) + ",\"avg\":" + BcN(avg) + ",\"k\":" + Math.Max(0, last.Count - 1)
                + ",\"lead\":" + le[0] + ",\"leadN\":" + (le[2] == 1 ? le[1] : 0)
                + ",\"last\":" + (last.Count > 0 ? JsonQuote(AirYmd(last[last.Count - 1])) : "null")
                + ",\"next\":" + (next != int.MaxValue ? JsonQuote(AirYmd(next)) : "null")
                + ",\"today\":" + JsonQuote(AirYmd(T)) + ",\"rows\":[");
            int cnt = 0;
            // At most 60 rows are written.
            for (int k = 0; k < list.Count && cnt < 60; k++)
            {
                // Products with no daily rate or no suggested quantity are left out.
                BcProd b = list[k]; if (b.Left < 0 || b.Sug <= 0) continue;
                // Marks products whose order-by falls more than one rhythm past the next order
                // date, so they can wait for a later order.
                bool late = next != int.MaxValue && avg > 0 && b.OrderBy > next + avg;
                // Products not needing an order within 60 days are left out.
                if (b.OrderBy > T + 60) continue;
                jb.Append(cnt++ > 0 ? "," : "");
                BcycProdJson(jb, b, cost);
                // Drops the closing brace BcycProdJson just wrote so the later flag goes inside
                // the same object.
                jb.Length -= 1; // scoate "}" ca sa adaugam "later"
                jb.Append(",\"later\":").Append(late ? "true" : "false").Append("}");
            }
            return Json(200, jb.Append("]}").ToString());
        }
        #endregion

        private string AlzFile()
        {
            // The log file lives in the store directory.
            return Path.Combine(StoreDir(), "ai-loose-log.jsonl");
        }

        /// <summary>
        /// Keys a product by its lower-cased barcode, or by "#" plus its id when there is no
        /// barcode.
        /// </summary>
        private static string AlzKey(string bc, string id)
        {
            bc = (bc ?? "").Trim().ToLowerInvariant();
            if (bc.Length > 0) return bc;
            id = (id ?? "").Trim();
            // An empty id or id "0" gives an empty key.
            if (id.Length == 0 || id == "0") return "";
            return "#" + id;
        }

        private static string AlzKeyOf(ProdLite p)
        {
            // A null product gives an empty key.
            return p != null ? AlzKey(p.Barcode, p.Id.ToString(CultureInfo.InvariantCulture)) : "";
        }

    }
}
