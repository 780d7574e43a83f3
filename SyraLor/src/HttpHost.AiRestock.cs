/*
 * Turns a precomputed restock forecast snapshot (AirRes) into live suggestion rows and serves them
 * over HTTP. AirLiveRows works out, for each product, the days of stock left, whether it is urgent
 * ("soon") or long without a delivery ("stale"), and a suggested quantity aligned to packs and to
 * the upper limit. AirWhy and AirRowJson render each row as trilingual explanations and JSON.
 * HandleAiRestock routes on the "kind" query value to settings, recompute, counts or a paged list
 * grouped by supplier. AirWriteLog appends the same rows as JSON lines so forecasts can later be
 * compared with actual sales.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Returns an empty list for a null snapshot. Otherwise it skips rows with no product,
        /// products marked Gone or loose, and products noted after the snapshot was taken. The
        /// remaining rows are sorted by fewest days left, with ties going to the higher Score.
        /// </summary>
        List<AirLive> AirLiveRows(AirRes res) {
            var rows = new List<AirLive>();
            if (res == null) return rows;
            AirSet set = res.Set;
            // Today's day number; SinceIn is measured against it.
            int todayDn = AirDn(DateTime.Now);
            // 快照: 重算後才被記下的 ean 就跳過 (等下一輪重算), 不讓建議跳動
            Dictionary<string, long> note;
            // Maps a lowercased, trimmed barcode to the last entry of its _airIn Day list, which
            // later overrides the row's LastIn.
            Dictionary<string, int> noteDay = new Dictionary<string, int>(StringComparer.Ordinal);
            lock (_airLock) {
                // Both dictionaries are copied while _airLock is held, so the long loop below
                // reads stable data without holding the lock.
                note = new Dictionary<string, long>(_airNoteAt, StringComparer.Ordinal);
                if (_airIn != null) for (int ri = 0; ri < res.Rows.Count; ri++) { if (res.Rows[ri].P == null) continue; string ek0 = (res.Rows[ri].P.Barcode ?? "").Trim().ToLowerInvariant(); AirIn di; if (ek0.Length > 0 && _airIn.TryGetValue(ek0, out di) && di.Day.Count > 0) noteDay[ek0] = di.Day[di.Day.Count - 1]; }
            }
            for (int k = 0; k < res.Rows.Count; k++) {
                AirRow r = res.Rows[k];
                if (r.P == null || r.P.Gone || AlzIsLoose(r.P)) continue;       // 零錢式也不補貨
                string ek = (r.P.Barcode ?? "").Trim().ToLowerInvariant();
                long nt;
                // A row is kept when its note time equals AtTicks exactly; only strictly later
                // notes hide it.
                if (ek.Length > 0 && note.TryGetValue(ek, out nt) && nt > res.AtTicks) continue;
                AirLive l = new AirLive();
                l.R = r;
                l.Stock = InsStock(r.P);
                // Negative stock counts as zero in all quantity math, but l.Stock keeps the raw
                // value for display and JSON.
                double sk = l.Stock > 0 ? l.Stock : 0;
                double[] cum = r.Cum;
                // 還能賣幾天: 用累計預測找到賣完的那天, 當天內按比例插值
                if (sk <= 0) l.Left = 0;
                else {
                    // 91 means the stock outlasts the 90-day horizon (cum covers indices 0 to 90).
                    // Example: sk=10, cum[2]=8, cum[3]=12 gives d=3, a=8, span=4, so Left = 2 +
                    // 2/4 = 2.5.
                    l.Left = 91;
                    for (int d = 1; d <= 90; d++) if (cum[d] >= sk) {
                        double a = cum[d - 1], span = cum[d] - a;
                        // The span check avoids dividing by zero when two cumulative days are
                        // equal.
                        l.Left = (d - 1) + (span > 0 ? (sk - a) / span : 0);
                        break;
                    }
                }
                // 進貨後算幾天
                string li = r.LastIn;
                int nmDn;
                // A delivery day recorded in _airIn takes the place of the snapshot's LastIn.
                if (ek.Length > 0 && noteDay.TryGetValue(ek, out nmDn)) li = AirYmd(nmDn);
                int ind = AirDnOf(li);
                // SinceIn is only set when the delivery date parses to a non-negative day number.
                if (ind >= 0) l.SinceIn = todayDn - ind;

                // Example: StockDays 7 and Lead 10 give need=10, so Left 8.3 is urgent.
                int need = Math.Max(set.StockDays, r.Lead);             // 這幾天沒定貨就算快沒貨
                l.Soon = l.Left < need;
                // 目標量: 補到提前量加安全天的量
                int endD = Math.Min(90, r.Lead + r.Safety);
                l.Target = cum[endD];
                // The 1e-9 stops rounding noise from adding a whole unit. Example: Target 12.4 and
                // sk 10 give gap 3.
                double gap = Math.Ceiling(l.Target - sk - 1e-9);
                // An urgent row whose lead-plus-safety demand is already covered is recomputed
                // over need plus safety days, which is longer when StockDays exceeds Lead.
                if (l.Soon && !(gap > 0)) gap = Math.Ceiling(cum[Math.Min(90, need + r.Safety)] - sk - 1e-9);
                // 限額模式: 商品有設下限 -> 有設上限就補到上限, 沒設就補到比下限多
                l.ByLimit = r.P.MinStock > 0;
                if (l.ByLimit) {
                    // An upper limit only counts when it is strictly above the lower limit.
                    bool upLim = r.P.HasMaxStock && r.P.MaxStock > r.P.MinStock;
                    // In limit mode the forecast urgency is replaced: only stock at or below
                    // MinStock is urgent.
                    l.Soon = sk <= r.P.MinStock + 1e-9;                 // 庫存到或跌破下限 -> 補
                    if (upLim) {                                        // 目標量直接 = 上限
                        l.Target = r.P.MaxStock;
                        gap = Math.Ceiling(r.P.MaxStock - sk - 1e-9);
                    } else gap = Math.Max(gap, Math.Ceiling(r.P.MinStock + 1 - sk - 1e-9));
                    if (!(gap > 0) && !l.Soon) continue;                // 凈量沒有要補又沒跌破下限 -> 列表外
                }
                // 囤積: 太久沒進貨 + 庫存撐不過 staleDays 天
                l.Stale = l.SinceIn > set.StaleDays && l.Left < set.StaleDays;
                // Rows that are neither urgent nor stale never reach the list.
                if (l.Soon || l.Stale) {
                    if (l.Stale && !(gap > 0) && !l.ByLimit) {   // 不急但久沒進貨: 補一輪 (提前量加安全天的量)
                        // A cycle orders the whole Target without subtracting current stock, and
                        // only outside limit mode.
                        gap = Math.Ceiling(l.Target - 1e-9);
                        l.Cycle = true;
                    }
                    // Every listed row asks for at least one unit; Raw keeps this figure from
                    // before pack and limit alignment.
                    if (!(gap > 0)) gap = 1;
                    l.Raw = gap;
                    // 包裝量對齊: 只往上湊到下一個整包 (超過上限就只湊放得下的整包, 一包都放不下就有多少叫多少)
                    bool upHit = r.P.HasMaxStock && r.P.MaxStock > 0;
                    // room is how many units fit under MaxStock. A max that is unset or not
                    // positive means no cap.
                    double room = upHit ? Math.Floor(r.P.MaxStock - sk + 1e-9) : double.MaxValue;
                    double out1 = gap;
                    int pk = r.P.PackQty > 1 ? r.P.PackQty : 0;
                    if (pk > 0) {
                        // Example: pack 6 and gap 8 give up=12. With room 10, fl=1, so 6 units,
                        // Packs=1 and Capped. With room 4, fl=0, so min(8,4)=4 and Packs stays
                        // unset.
                        double up = Math.Ceiling(gap / pk - 1e-9) * pk;
                        if (up <= room) { out1 = up; l.Packs = (int)(up / pk); }
                        else {
                            double fl = Math.Floor(room / pk + 1e-9);
                            if (fl >= 1) { out1 = fl * pk; l.Packs = (int)fl; }
                            else out1 = Math.Min(gap, room);                       // 一整包都裝不下又不能超上限: 有多少叫多少
                            l.Capped = true;
                        }
                    } else if (out1 > room) { out1 = room; l.Capped = true; }     // 沒設包裝就不湊整包, 只是不能超過上限
                    // A quantity of zero or less happens when stock is already at or over the max.
                    // Non-urgent rows are dropped, while urgent ones stay with a suggestion of 0
                    // so the warning still shows.
                    if (!(out1 > 0)) { if (!l.Soon) continue; out1 = 0; }
                    l.Sug = out1;
                    rows.Add(l);
                }
            }
            rows.Sort(delegate(AirLive a, AirLive b) {
                int c = a.Left.CompareTo(b.Left);
                if (c != 0) return c;
                return b.R.Score.CompareTo(a.R.Score);
            });
            return rows;
        }

        // 星期名稱: 中 / 西 / 加泰 (7 = 周末)
        static string[] AirWdNames(int w) {
            // Index 0 is Sunday through 6 Saturday, the same numbering as DayOfWeek. Any value
            // outside 0 to 7 throws.
            string[] zh = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            string[] es = { "los domingos", "los lunes", "los martes", "los miércoles", "los jueves", "los viernes", "los sábados" };
            string[] ca = { "els diumenges", "els dilluns", "els dimarts", "els dimecres", "els dijous", "els divendres", "els dissabtes" };
            if (w == 7) return new string[] { "周末", "el fin de semana", "el cap de setmana" };
            return new string[] { zh[w], es[w], ca[w] };
        }

        /// <summary>
        /// Rounds and formats with the invariant culture, dropping trailing zeros. AirNum(3.0,1)
        /// gives "3" and AirNum(2.46,1) gives "2.5". Math.Round rounds halves to even, so
        /// AirNum(2.5,0) gives "2".
        /// </summary>
        static string AirNum(double v, int dec) {
            if (dec <= 0) return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
            return Math.Round(v, dec).ToString("0." + new string('#', dec), CultureInfo.InvariantCulture);
        }

        // 一句人話: 為什麼叫、為什麼是這個量
        static string[] AirWhy(AirLive l, AirSet set) {
            // Builds matching clause lists in Chinese, Spanish and Catalan in a fixed order: sales
            // rate, season, lead time, limits, stock, cycle, staleness. It returns them joined as
            // {zh, es, ca}.
            AirRow r = l.R;
            var zh = new List<string>(); var es = new List<string>(); var ca = new List<string>();
            string w4 = AirNum(r.Week4, r.Week4 < 10 ? 1 : 0);
            // Spanish and Catalan text use a decimal comma.
            string w4e = w4.Replace('.', ','), w4c = w4.Replace('.', ',');
            // Fallback rows show the total for 30 days, not a weekly rate.
            if (r.Fallback) {
                zh.Add("最近 30 天里卖了 " + AirNum(r.Avg30 * 30, 0) + " 件（卖的日子还少，先按 30 天日均算）");
                es.Add("ha vendido " + AirNum(r.Avg30 * 30, 0) + " ud en 30 días (pocos días de historial: media de 30 días)");
                ca.Add("ha venut " + AirNum(r.Avg30 * 30, 0) + " u en 30 dies (pocs dies d'historial: mitjana de 30 dies)");
            } else {
                string zhS = "最近 4 周每周卖 " + w4 + " 件";
                string esS = "las últimas 4 semanas vende " + w4e + " ud por semana";
                string caS = "les darreres 4 setmanes ven " + w4c + " u per setmana";
                // Peak is a weekday index, or 7 for the weekend; negative means no peak.
                if (r.Peak >= 0) {
                    string[] nm = AirWdNames(r.Peak);
                    string pct = AirNum(r.PeakPct * 100, 0);
                    zhS += "，" + nm[0] + "多卖（约多 " + pct + "%）";
                    esS += ", " + nm[1] + " vende más (un " + pct + "% más)";
                    caS += ", " + nm[2] + " ven més (un " + pct + "% més)";
                }
                zh.Add(zhS);
                es.Add(esS);
                ca.Add(caS);
            }
            // Season is only mentioned when it is at least 15% above or 13% below normal. Example:
            // 1.2 gives "20%" more, while 0.9 is left out.
            if (r.Season >= 1.15 || r.Season <= 0.87) {
                string pct = AirNum(Math.Abs(r.Season - 1) * 100, 0);
                bool up = r.Season > 1;
                string zt = r.SeasonTag == "xmas" ? "（圣诞前）" : (r.SeasonTag == "school" ? "（开学）" : "");
                string et = r.SeasonTag == "xmas" ? " (Navidad)" : (r.SeasonTag == "school" ? " (vuelta al cole)" : "");
                string ct = r.SeasonTag == "xmas" ? " (Nadal)" : (r.SeasonTag == "school" ? " (tornada a l'escola)" : "");
                zh.Add("去年这几周" + zt + (up ? "多卖 " : "少卖 ") + pct + "%");
                es.Add("el año pasado en estas semanas" + et + " vendió un " + pct + "% " + (up ? "más" : "menos"));
                ca.Add("l'any passat aquestes setmanes" + ct + " va vendre un " + pct + "% " + (up ? "més" : "menys"));
            }
            string lt = r.Lead.ToString(CultureInfo.InvariantCulture);
            // Learned lead times ("order" or "gap") cite how many records they came from; "own" is
            // a lead set by the user; anything else is the default.
            if (r.LeadSrc == "order" || r.LeadSrc == "gap") {
                string n = r.LeadN.ToString(CultureInfo.InvariantCulture);
                zh.Add("这家供应商一般 " + lt + " 天到货（按 " + n + " 次记录）");
                es.Add("este proveedor suele tardar " + lt + " días (según " + n + " entregas)");
                ca.Add("aquest proveïdor sol trigar " + lt + " dies (segons " + n + " lliuraments)");
            } else if (r.LeadSrc == "own") {
                zh.Add("到货按你设的 " + lt + " 天");
                es.Add("entrega en " + lt + " días (fijado por usted)");
                ca.Add("lliurament en " + lt + " dies (fixat per vostè)");
            } else {
                zh.Add("到货天数还学不出来，先按 " + lt + " 天");
                es.Add("aún sin datos de entrega: se cuentan " + lt + " días");
                ca.Add("encara sense dades de lliurament: es compten " + lt + " dies");
            }
            if (l.ByLimit) {
                string mn = AirNum(r.P.MinStock, 0);
                string mx = r.P.HasMaxStock ? AirNum(r.P.MaxStock, 0) : "";
                zh.Add("按商品的下限 " + mn + (mx.Length > 0 ? "、上限 " + mx + "：补到上限" : "：补到比下限多"));
                es.Add("según el mínimo " + mn + (mx.Length > 0 ? " y el máximo " + mx + " del producto: reponer hasta el máximo" : " del producto: reponer por encima del mínimo"));
                ca.Add("segons el mínim " + mn + (mx.Length > 0 ? " i el màxim " + mx + " del producte: reposar fins al màxim" : " del producte: reposar per sobre del mínim"));
            }
            if (l.Stock <= 0) {
                zh.Add("现在已经没有库存"); es.Add("ya no queda stock"); ca.Add("ja no queda estoc");
            } else {
                // Rows with more than 90 days show "90+". Under 10 days they get one decimal.
                string lv = l.Left > 90 ? (90 + "+") : AirNum(l.Left, l.Left < 10 ? 1 : 0);
                string lve = lv.Replace('.', ','), lvc = lv.Replace('.', ',');
                zh.Add("按现在库存约 " + lv + " 天卖完");
                es.Add("con el stock actual se acaba en unos " + lve + " días");
                ca.Add("amb l'estoc actual s'acaba en uns " + lvc + " dies");
            }
            if (l.Cycle) {
                zh.Add("按预测现在还不急，建议先补一轮（到货加安全天数的量）");
                es.Add("según la previsión aún no urge: se sugiere un ciclo (entrega + seguridad)");
                ca.Add("segons la previsió encara no urgeix: se suggereix un cicle (lliurament + seguretat)");
            }
            // Stale rows without a known delivery date leave out the days count.
            if (l.Stale && l.SinceIn >= 0) {
                string si = l.SinceIn.ToString(CultureInfo.InvariantCulture);
                zh.Add("已经 " + si + " 天没进货");
                es.Add("lleva " + si + " días sin entrada de mercancía");
                ca.Add("fa " + si + " dies sense entrada de mercaderia");
            }
            return new string[] { string.Join("；", zh.ToArray()), string.Join("; ", es.ToArray()), string.Join("; ", ca.ToArray()) };
        }

        /// <summary>
        /// Appends the rest of one row object after the product fields written by InsProdHead, then
        /// closes it with the final brace.
        /// </summary>
        static void AirRowJson(StringBuilder sb, AirLive l, AirSet set, bool cost) {
            AirRow r = l.R;
            InsProdHead(sb, r.P, r.Name);
            sb.Append(",\"sup\":").Append(JsonQuote(r.SupName)).Append(",\"supK\":").Append(JsonQuote(r.SupKey)).Append(",\"supCode\":").Append(JsonQuote(r.SupCode));
            sb.Append(",\"stock\":").Append(RptQ(l.Stock));
            sb.Append(",\"daily\":").Append(RptQ(Math.Round(r.Daily, 2)));
            sb.Append(",\"avg30\":").Append(RptQ(Math.Round(r.Avg30, 2)));
            sb.Append(",\"week\":").Append(RptQ(Math.Round(r.Week4, 1)));
            // Capped at 91, so the 91 sentinel for beyond the horizon is the largest value sent.
            sb.Append(",\"left\":").Append(RptQ(Math.Round(Math.Min(l.Left, 91), 1)));
            sb.Append(",\"score\":").Append(r.Score);
            if (r.Fallback) sb.Append(",\"rule\":true");
            sb.Append(",\"lead\":").Append(r.Lead).Append(",\"leadSrc\":").Append(JsonQuote(r.LeadSrc)).Append(",\"leadN\":").Append(r.LeadN);
            sb.Append(",\"safety\":").Append(r.Safety);
            BcycRowJson(sb, r.P != null ? r.P.Barcode : "");
            // lastIn is rebuilt from SinceIn relative to today, so it reflects the _airIn override
            // applied in AirLiveRows.
            sb.Append(",\"lastIn\":").Append(JsonQuote(l.SinceIn >= 0 ? AirYmd(AirDn(DateTime.Now) - l.SinceIn) : ""));
            // A quantity is shown only for a real delivery; a date that came from product creation
            // is flagged instead.
            if (r.LastInQty > 0 && !r.LastInIsCreated) sb.Append(",\"lastInQty\":").Append(RptQ(r.LastInQty));
            if (r.LastInIsCreated) sb.Append(",\"lastInCreated\":true");
            sb.Append(",\"sinceIn\":").Append(l.SinceIn);
            // Every listed row is soon, stale or both, so "stale" is the remaining case.
            sb.Append(",\"kind\":").Append(JsonQuote(l.Soon && l.Stale ? "both" : (l.Soon ? "soon" : "stale")));
            sb.Append(",\"sug\":").Append(RptQ(l.Sug)).Append(",\"raw\":").Append(RptQ(l.Raw));
            if (l.Capped) sb.Append(",\"capped\":true");
            if (l.ByLimit) sb.Append(",\"byLimit\":true,\"min\":").Append(RptQ(r.P.MinStock));
            if (r.P.HasMaxStock) sb.Append(",\"max\":").Append(RptQ(r.P.MaxStock));
            if (r.P.PackQty > 1) sb.Append(",\"pack\":").Append(r.P.PackQty);
            if (l.Packs > 0) sb.Append(",\"packs\":").Append(l.Packs);
            if (r.Peak >= 0) sb.Append(",\"peak\":").Append(r.Peak);
            if (Math.Abs(r.Season - 1) > 0.001) sb.Append(",\"season\":").Append(RptQ(Math.Round(r.Season, 2)));
            sb.Append(",\"price\":").Append(RptM(r.P.Price));
            // Cost is written only when the caller asked for it.
            if (cost) sb.Append(",\"cost\":").Append(RptD(r.P.Cost));
            // Per-product backtest figures are written only when there are samples.
            if (r.BtN > 0) sb.Append(",\"bt\":{\"n\":").Append(r.BtN).Append(",\"ai\":").Append(RptQ(Math.Round(r.BtAi, 2))).Append(",\"rule\":").Append(RptQ(Math.Round(r.BtRule, 2))).Append(",\"act\":").Append(RptQ(r.BtAct)).Append("}");
            string[] why = AirWhy(l, set);
            sb.Append(",\"why\":{\"zh\":").Append(JsonQuote(why[0])).Append(",\"es\":").Append(JsonQuote(why[1])).Append(",\"ca\":").Append(JsonQuote(why[2])).Append("}");
            sb.Append("}");
        }

        // ---------- AI 補貨 對外 ----------
        HttpRes HandleAiRestock(HttpReq req, string method) {
            // A missing "kind" means "list". Slave hubs get a 200 response with ok:false.
            string path = req != null ? req.Path : "";
            string kind = (QueryVal(path, "kind") ?? "").Trim().ToLowerInvariant();
            if (kind.Length == 0) kind = "list";
            if (HubKind() == "slave") return Json(200, "{\"ok\":false,\"error\":\"slave\"}");

            // ZsHandle and then AlzHandle get the first chance at each kind; a null result means
            // the kind was not theirs.
            HttpRes z = ZsHandle(req, method, kind);
            if (z != null) return z;

            // 警報相關的 kind 交給 AlzHandle
            HttpRes ax = AlzHandle(req, method, kind);
            if (ax != null) return ax;
            if (method == "POST") {
                if (kind == "settings") return AirSaveSet(req);
                if (kind == "order") return AirSaveOrder(req);
                if (kind == "run") {
                    // Clearing _airRes makes following GETs report pending until the background
                    // recompute publishes a new result.
                    _airDirty = true; _airRes = null; AirKickNow();
                    return Json(200, "{\"ok\":true,\"pending\":true}");
                }
                // Unknown POST kinds get 400 and non-GET methods get 405.
                return Json(400, "{\"ok\":false,\"error\":\"kind\"}");
            }
            if (method != "GET") return Json(405, "{\"ok\":false}");
            AirSet set = AirLoadSet();
            if (kind == "settings") return Json(200, "{\"ok\":true,\"set\":" + AirSetJson(set) + "}");
            // _airRes is read once, so the whole response comes from one snapshot even if a
            // recompute replaces it meanwhile.
            AirRes res = _airRes;
            if (!set.On) return Json(200, "{\"ok\":true,\"on\":false,\"n\":0,\"rows\":[],\"groups\":[],\"set\":" + AirSetJson(set) + "}");
            if (res == null) {
                // No result yet: start a recompute and answer with an empty pending list.
                AirKickNow();
                return Json(200, "{\"ok\":true,\"on\":true,\"pending\":true,\"n\":0,\"rows\":[],\"groups\":[],\"set\":" + AirSetJson(set) + "}");
            }
            List<AirLive> rows = AirLiveRows(res);
            string costQ = QueryVal(path, "cost");
            // Only the exact value "1" turns on cost output.
            bool cost = costQ == "1";

            // Counts cover all rows, not the supplier filter. A row that is both soon and stale
            // counts in both totals.
            if (kind == "count") {
                int soon = 0, stale = 0;
                for (int i = 0; i < rows.Count; i++) { if (rows[i].Soon) soon++; if (rows[i].Stale) stale++; }
                return Json(200, "{\"ok\":true,\"on\":true,\"n\":" + rows.Count + ",\"soon\":" + soon + ",\"stale\":" + stale + ",\"day\":" + JsonQuote(res.Day) + ",\"at\":" + JsonQuote(res.At) + "}");
            }
            // 列表: 可按供應商過濾, 每組有筆數
            bool hasSupQ = path.IndexOf("?sup=", StringComparison.Ordinal) >= 0 || path.IndexOf("&sup=", StringComparison.Ordinal) >= 0;
            string supQ = (QueryVal(path, "sup") ?? "").Trim().ToLowerInvariant();
            int off, lim;
            // InsPage reads the offset and limit from the query, with 500 and 5000 passed in.
            InsPage(path, out off, out lim, 500, 5000);
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, AirLive> firsts = new Dictionary<string, AirLive>(StringComparer.Ordinal);
            List<string> keys = new List<string>();
            List<AirLive> list = new List<AirLive>();
            for (int i = 0; i < rows.Count; i++) {
                string k = rows[i].R.SupKey;
                int cur;
                // Groups keep their first-seen order in the sorted rows, so a supplier's place
                // follows its most urgent row. Group counts include rows the filter hides.
                if (!counts.TryGetValue(k, out cur)) { keys.Add(k); firsts[k] = rows[i]; }
                counts[k] = cur + 1;
                if (hasSupQ && k != supQ) continue;
                list.Add(rows[i]);
            }
            StringBuilder sb = new StringBuilder(65536);
            sb.Append("{\"ok\":true,\"on\":true,\"day\":").Append(JsonQuote(res.Day)).Append(",\"at\":").Append(JsonQuote(res.At));
            // n counts every row, while total counts only the filtered rows that paging runs over.
            sb.Append(",\"n\":").Append(rows.Count).Append(",\"total\":").Append(list.Count).Append(",\"off\":").Append(off);
            sb.Append(",\"seen\":").Append(res.Seen).Append(",\"cand\":").Append(res.Cand).Append(",\"ms\":").Append(res.Ms);
            sb.Append(",\"cost\":").Append(cost ? "true" : "false");
            sb.Append(",\"set\":").Append(AirSetJson(res.Set));
            // Overall backtest errors are divided by actual sales and are only written when actual
            // sales are positive.
            if (res.BtN > 0 && res.BtAct > 0) sb.Append(",\"bt\":{\"n\":").Append(res.BtN).Append(",\"ai\":").Append(RptQ(Math.Round(res.BtAiAbs / res.BtAct, 4))).Append(",\"rule\":").Append(RptQ(Math.Round(res.BtRuleAbs / res.BtAct, 4))).Append("}");
            sb.Append(",\"groups\":[");
            for (int g = 0; g < keys.Count; g++) {
                AirLive f = firsts[keys[g]];
                if (g > 0) sb.Append(",");
                sb.Append("{\"k\":").Append(JsonQuote(keys[g])).Append(",\"name\":").Append(JsonQuote(f.R.SupName)).Append(",\"code\":").Append(JsonQuote(f.R.SupCode))
                  .Append(",\"n\":").Append(counts[keys[g]]).Append(",\"lead\":").Append(f.R.Lead).Append(",\"leadSrc\":").Append(JsonQuote(f.R.LeadSrc)).Append("}");
            }
            sb.Append("],\"rows\":[");
            // An offset past the end gives an empty rows array, not an error.
            int end = Math.Min(list.Count, off + lim);
            for (int i = off; i < end; i++) {
                if (i > off) sb.Append(",");
                AirRowJson(sb, list[i], res.Set, cost);
            }
            sb.Append("]");
            // The alert list is added to the same response object before it closes.
            AlzListJson(sb);
            sb.Append("}");
            return Json(200, sb.ToString());
        }

        // 標記要重算, 叫背景重算一次
        void AirKickNow() {
            // The flag is set before the kick; HaiAirKick is told whether no result exists yet.
            _airDirty = true;
            HaiAirKick(_airRes == null);
        }

        HttpRes AirSaveSet(HttpReq req) {
            // Bodies under 2 bytes or over 64 KiB are rejected before parsing.
            if (req == null || req.Body == null || req.Body.Length < 2 || req.Body.Length > 65536) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
            string s = Encoding.UTF8.GetString(req.Body);
            // Loading, changing and writing happen under AirSetLock, so two saves at once cannot
            // lose each other's fields. Fields missing from the body keep their saved values, and
            // InsInt limits each to its range.
            lock (AirSetLock) {
                AirSet set = AirLoadSet();
                string v;
                string bv = ShopTicketSync.JsonBare(s, "on").Trim();
                // "on" changes only for true, 1, false or 0; any other value leaves it as it was.
                if (bv == "true" || bv == "1") set.On = true; else if (bv == "false" || bv == "0") set.On = false;
                if ((v = ShopTicketSync.JsonBare(s, "minDays")).Length > 0) set.MinDays = InsInt(v.Trim('"'), set.MinDays, 1, 30);
                if ((v = ShopTicketSync.JsonBare(s, "staleDays")).Length > 0) set.StaleDays = InsInt(v.Trim('"'), set.StaleDays, 1, PgWin);
                if ((v = ShopTicketSync.JsonBare(s, "stockDays")).Length > 0) set.StockDays = InsInt(v.Trim('"'), set.StockDays, 1, 90);
                if ((v = ShopTicketSync.JsonBare(s, "lead")).Length > 0) set.Lead = InsInt(v.Trim('"'), set.Lead, 0, 90);
                if ((v = ShopTicketSync.JsonBare(s, "safety")).Length > 0) set.Safety = InsInt(v.Trim('"'), set.Safety, 0, 90);
                string outSet = AirSetJson(set);
                try {
                    Directory.CreateDirectory(StoreDir());
                    // On a failed write the reply is 200 with ok:false, and the cached result is
                    // left alone.
                    if (!WriteAtomicOk(AirFile("ai-restock-settings.json"), Encoding.UTF8.GetBytes(outSet), true)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                } catch { return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
                // Settings change the suggestions, so the cached result is dropped; a recompute is
                // started only when the feature is on.
                _airRes = null;
                if (set.On) AirKickNow();
                return Json(200, "{\"ok\":true,\"set\":" + outSet + "}");
            }
        }

        // 建議的快照寫進記錄檔: ean + 算當下的建議/預測/季節, 之後好和實際賣量對照
        void AirWriteLog(AirRes res) {
            // Uses AirLiveRows so the log matches exactly what the list would show; an empty list
            // writes nothing.
            List<AirLive> rows = AirLiveRows(res);
            if (rows.Count == 0) return;
            StringBuilder a = new StringBuilder(rows.Count * 300);
            for (int i = 0; i < rows.Count; i++) {
                AirLive l = rows[i];
                AirRow r = l.R;
                // The 7-day forecast is logged next to a 7-day projection from the 30-day average,
                // so the two methods can be compared later.
                double fc7 = r.Cum[7];
                a.Append("{\"t\":\"a\",\"day\":").Append(JsonQuote(res.Day)).Append(",\"at\":").Append(JsonQuote(res.At));
                a.Append(",\"id\":").Append(JsonQuote(r.P.Id.ToString(CultureInfo.InvariantCulture))).Append(",\"bc\":").Append(JsonQuote(r.P.Barcode ?? ""));
                a.Append(",\"sup\":").Append(JsonQuote(r.SupKey)).Append(",\"stock\":").Append(RptQ(l.Stock));
                a.Append(",\"fc7\":").Append(RptQ(Math.Round(fc7, 2))).Append(",\"rule7\":").Append(RptQ(Math.Round(r.Avg30 * 7, 2)));
                a.Append(",\"left\":").Append(RptQ(Math.Round(Math.Min(l.Left, 91), 1)));
                a.Append(",\"lead\":").Append(r.Lead).Append(",\"leadSrc\":").Append(JsonQuote(r.LeadSrc)).Append(",\"safety\":").Append(r.Safety);
                a.Append(",\"sug\":").Append(RptQ(l.Sug)).Append(",\"score\":").Append(r.Score);
                a.Append(",\"kind\":").Append(JsonQuote(l.Soon && l.Stale ? "both" : (l.Soon ? "soon" : "stale")));
                if (r.Fallback) a.Append(",\"rule\":true");
                if (r.Peak >= 0) a.Append(",\"peak\":").Append(r.Peak);
                a.Append(",\"season\":").Append(RptQ(Math.Round(r.Season, 3)));
                a.Append(",\"sinceIn\":").Append(l.SinceIn).Append("}\n");
            }
            Directory.CreateDirectory(StoreDir());
            // Appends one JSON object per line in UTF-8 without a BOM, under _airLock so appends
            // do not interleave.
            lock (_airLock) File.AppendAllText(AirFile("ai-restock-log.jsonl"), a.ToString(), new UTF8Encoding(false));
        }
    }
}
