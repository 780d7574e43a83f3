/*
 * Builds the cached "now" insight feed: a JSON object holding a list of cards plus the build time,
 * elapsed milliseconds and which restock source was used. The cards cover restocking, slow stock,
 * margins by supplier and category, and a cost comparison. AiBuildNow drives it. It first turns
 * the snapshot's daily sales into eight weekly buckets and a latest-sale date per product. It then
 * either takes restock cards from an internal restock endpoint, fetched through AiInner, or falls
 * back to its own trend forecast in AiRestockForecast and AiWeeklyForecast. AiSlowClear and
 * AiMargins append more cards to the same list, and each stage is wrapped so that a failure does
 * not stop the later ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor {
	public sealed partial class HttpHost {
		/// <summary>
		/// Runs every card builder against one snapshot and stores the finished JSON on that
		/// snapshot. The items list is shared, so the order of the calls is the order of the cards.
		/// </summary>
		private void AiBuildNow(AiSnap s) {
			Stopwatch sw = Stopwatch.StartNew();
			string today = RptYmd(DateTime.Now);
			List<AiItem> items = new List<AiItem>();
			InsSettings set = null;
			// Settings and supplier data fall back to empty defaults, so a load failure still
			// yields a feed; only lead times, safety days and supplier names lose their configured
			// values.
			try { set = InsLoadSettings(); } catch { set = new InsSettings(); }
			InsSupInfo si = null;
			try { si = InsSuppliers(); } catch { si = new InsSupInfo(); }
			Dictionary<int, double[]> wk = new Dictionary<int, double[]>();
			Dictionary<ProdLite, string> lastSale = new Dictionary<ProdLite, string>();
			for (int d = 0; d < AirFit; d++) {
				AiDay day;
				if (s.Days.TryGetValue(AiAdd(today, -d), out day)) {
					// Buckets count backwards from today: days 0–6 go to index 7, days 7–13 to
					// index 6, and so on down to days 49–55 at index 0, so each array reads oldest
					// week first. The index stays in range only while AirFit is at most 56.
					int bk = 7 - d / 7;
					for (int j = 0; j < day.PK.Length; j++) {
						double[] wv;
						if (!wk.TryGetValue(day.PK[j], out wv)) { wv = new double[8]; wk[day.PK[j]] = wv; }
						wv[bk] += day.PQ[j];
					}
				}
			}
			// Walking Ymds from the end visits the newest days first (AiSlowClear treats Ymds[0]
			// as the earliest day). The first day with a positive quantity is therefore a
			// product's latest sale. Product keys that resolve to the same ProdLite share one
			// entry.
			for (int di = s.Ymds.Count - 1; di >= 0; di--) {
				AiDay day = s.Days[s.Ymds[di]];
				for (int j = 0; j < day.PK.Length; j++) {
					if (day.PQ[j] <= 0f) continue;
					ProdLite p = day.PK[j] < s.Prod.Length ? s.Prod[day.PK[j]] : null;
					if (p == null || lastSale.ContainsKey(p)) continue;
					lastSale[p] = day.Ymd;
				}
			}
			// 0 means use the local forecast, 1 means the cards came from the restock endpoint,
			// and 2 means the endpoint reports alerts switched off, in which case no restock cards
			// are produced at all.
			int restockSrc = 0;
			try {
				string rj = AiInner(AiRestockPath);
				// The reply is checked by plain substring search, not parsed. A pending reply, a
				// reply without rows, or any exception leaves restockSrc at 0, and the local
				// forecast runs instead.
				if (rj != null && rj.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) {
					if (rj.IndexOf("\"on\":false", StringComparison.Ordinal) >= 0) restockSrc = 2;
					else if (rj.IndexOf("\"pending\":true", StringComparison.Ordinal) < 0 && AiFromRestockAlert(rj, items)) restockSrc = 1;
				}
			} catch { }
			if (restockSrc == 0) AiRestockForecast(s, wk, set, si, items);
			// Each remaining stage has its own try block, so an exception in one keeps the cards
			// already added and still lets the next stage run.
			try { AiSlowClear(s, lastSale, today, items); } catch { }
			try { AiMargins(s, today, si, items); } catch { }
			try {
				string cj = AiInner("/api/cost-hist?op=list&n=3");
				AiItem ci = AiFromCostCompare(cj);
				if (ci != null) items.Add(ci);
			} catch { }
			StringBuilder sb = new StringBuilder();
			sb.Append("{\"items\":").Append(AiListJson(items)).Append(",\"at\":")
				.Append(AiJs(DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv)))
				.Append(",\"ms\":").Append(sw.ElapsedMilliseconds)
				.Append(",\"restockSource\":")
				.Append(AiJs(restockSrc == 2 ? "off" : (restockSrc == 1 ? "ai-restock" : "ai-forecast")))
				.Append('}');
			// NowGen records which snapshot generation the cached JSON reflects, next to when it
			// was built.
			s.NowJson = sb.ToString(); s.NowAt = DateTime.Now; s.NowGen = s.Gen;
			BootLog.Mark("ai-ana now items=" + items.Count + " ms=" + sw.ElapsedMilliseconds);
		}
		/// <summary>
		/// Runs a GET through this host's own Handle in process as a loopback caller and returns
		/// the body as UTF-8 text. Any non-200 status or missing body yields null.
		/// </summary>
		private string AiInner(string pathQ) {
			HttpReq r = new HttpReq();
			r.Method = "GET"; r.Path = pathQ; r.Body = new byte[0]; r.RemoteIp = IPAddress.Loopback;
			HttpRes g = Handle(r);
			if (g == null || g.Code != 200 || g.Body == null) return null;
			return Encoding.UTF8.GetString(g.Body);
		}
		/// <summary>
		/// Forecasts next week's units from weekly totals ordered oldest first. nz returns how many
		/// weeks had positive sales, and negative weeks count as zero throughout.
		/// </summary>
		private static double AiWeeklyForecast(double[] w, out int nz) {
			nz = 0;
			double avg = 0, mx = 0;
			for (int k = 0; k < w.Length; k++) {
				if (w[k] > 0) nz++;
				avg += Math.Max(0, w[k]);
				if (w[k] > mx) mx = w[k];
			}
			avg /= w.Length;
			// With sales in fewer than three weeks there is too little shape for a trend, so the
			// plain mean over all weeks, zeros included, is returned.
			if (nz < 3) return avg;
			// Holt-style level and trend smoothing runs over the weeks in order: the level takes
			// 0.4 of each new week and the trend takes 0.2 of each level change. The forecast is
			// level plus trend.
			double lev = Math.Max(0, w[0]), trd = 0;
			for (int k = 1; k < w.Length; k++) {
				double y = Math.Max(0, w[k]);
				double nlev = 0.4 * y + PfYunMin * (lev + trd);
				trd = 0.2 * (nlev - lev) + 0.8 * trd;
				lev = nlev;
			}
			double f = lev + trd;
			if (f < 0) f = 0;
			// The trend result is first capped at AcC0 times the best week and then held within
			// half to double the plain mean. Because the band is applied last, it wins: a mean of
			// 2.25 bounds the result to 1.125..4.5.
			if (f > mx * AcC0) f = mx * AcC0;
			if (avg > 0) f = Math.Max(avg * 0.5, Math.Min(avg * 2.0, f));
			return f;
		}
		/// <summary>
		/// Local fallback for restock cards. It forecasts demand per product, works out how many
		/// units cover lead time plus safety days, and adds the eight most urgent cards.
		/// </summary>
		private void AiRestockForecast(AiSnap s, Dictionary<int, double[]> wk, InsSettings set, InsSupInfo si, List<AiItem> items) {
			Dictionary<ProdLite, double[]> bySp = new Dictionary<ProdLite, double[]>();
			foreach (KeyValuePair<int, double[]> kv in wk) {
				ProdLite p = kv.Key < s.Prod.Length ? s.Prod[kv.Key] : null;
				if (p == null) continue;
				double[] wv;
				// Several keys can map to the same product; their weekly arrays are summed so the
				// product is forecast once.
				if (!bySp.TryGetValue(p, out wv)) { wv = new double[kv.Value.Length]; bySp[p] = wv; }
				for (int k = 0; k < wv.Length; k++) wv[k] += kv.Value[k];
			}
			List<KeyValuePair<double, AiItem>> ranked = new List<KeyValuePair<double, AiItem>>();
			int total = 0;
			foreach (KeyValuePair<ProdLite, double[]> kv in bySp) {
				ProdLite p = kv.Key;
				int nz;
				double f = AiWeeklyForecast(kv.Value, out nz);
				// Only products with sales in at least three of the eight weeks are considered, so
				// AiWeeklyForecast's plain-mean path never yields a card here.
				if (f <= 0 || nz < 3) continue;
				double dr = f / 7.0;
				double stock = p.StockShop + p.StockWh;
				// Negative stock counts as zero for need and days left, while the card text and
				// data still show the raw figure.
				double sNow = Math.Max(0, stock);
				string skey = InsSupKey(p, si), code = InsSupCode(skey, si);
				// Lead time is looked up by supplier code first, then by supplier key, else the
				// default.
				int lead = set.LeadDefault, lv;
				if (code.Length > 0 && set.Lead.TryGetValue(code, out lv)) lead = lv;
				else if (skey.Length > 0 && set.Lead.TryGetValue(skey, out lv)) lead = lv;
				// Units needed to last lead plus safety days, minus stock on hand. Example: 14 a
				// week gives dr = 2; with lead 5, safety 2 and stock 6, the need is 14 − 6 = 8.
				// The tiny epsilon keeps float noise just above an integer from rounding up one
				// extra unit.
				double w = Math.Ceiling(dr * (lead + set.Safety) - sNow - 1e-9);
				if (w <= 0) continue;
				// Days until stock runs out at the forecast rate; in the example, 6 / 2 = 3 days.
				double dl = sNow / dr;
				if (dl > lead + set.Safety) continue;
				int pack = p.PackQty > 1 ? p.PackQty : 0;
				// Rounds the need up to whole packs: 8 units with a pack of 6 become 12.
				double sug = pack > 0 ? Math.Ceiling(w / pack - 1e-9) * pack : w;
				// Caps the order at the free room below MaxStock, but never below one pack or one
				// unit. With MaxStock 15 and stock 6, 12 becomes max(6, 9) = 9.
				if (p.HasMaxStock && p.MaxStock > 0 && sug > p.MaxStock - sNow) sug = Math.Max(pack > 0 ? pack : 1, Math.Floor(p.MaxStock - sNow));
				if (sug <= 0) continue;
				total++;
				double avg = 0;
				for (int k = 0; k < kv.Value.Length; k++) avg += Math.Max(0, kv.Value[k]);
				avg /= kv.Value.Length;
				AiItem it = new AiItem();
				// Warns when stock runs out before a delivery could arrive (3 < 5 days in the
				// example). The score rises as days left shrink.
				it.Kind = "restock"; it.Level = dl < lead ? "warn" : "info"; it.Score = 100 - dl;
				string tagZh = !string.IsNullOrEmpty(p.NameZh) ? p.NameZh : p.Name;
				string sup = InsSupName(skey, p, si);
				string packN = pack > 0 ? "（" + (int)(sug / pack) + " 包）" : "", packE = pack > 0 ? " (" + (int)(sug / pack) + " paq.)" : "";
				AiSetT(it,
					T3("补货：" + tagZh, "Reponer: " + p.Name, "Reposar: " + p.Name), T3(
					tagZh + " 库存 " + AiQty(0, stock) + (stock <= 0 ? "，已经没货了" : "，按预测大约 " + AiNumTxt(0, dl, 1) + " 天卖完") + "，到货要 " + lead + " 天；建议进 " + AiQty(0, sug) + " 件" + packN + (sup.Length > 0 ? "（" + sup + "）" : "") + "。",
					p.Name + ": stock " + AiQty(1, stock) + (stock <= 0 ? ", ya agotado" : ", se acabará en unos " + AiNumTxt(1, dl, 1) + " días") + " y el pedido tarda " + lead + " días; pida " + AiQty(1, sug) + " uds" + packE + (sup.Length > 0 ? " (" + sup + ")" : "") + ".",
					p.Name + ": estoc " + AiQty(2, stock) + (stock <= 0 ? ", ja esgotat" : ", s'acabarà en uns " + AiNumTxt(2, dl, 1) + " dies") + " i la comanda triga " + lead + " dies; demaneu " + AiQty(2, sug) + " u." + packE + (sup.Length > 0 ? " (" + sup + ")" : "") + "."),
					T3("最近 8 周每周卖 " + AiWeeksTxt(0, kv.Value) + "；按趋势预测每周 " + AiNumTxt(0, f, 1) + " 件（简单平均是 " + AiNumTxt(0, avg, 1) + "）；到货 " + lead + " 天 + 安全 " + set.Safety + " 天。",
					"Ventas semanales (8 sem.): " + AiWeeksTxt(1, kv.Value) + "; previsión con tendencia " + AiNumTxt(1, f, 1) + "/sem. (media simple " + AiNumTxt(1, avg, 1) + "); entrega " + lead + " días + seguridad " + set.Safety + ".",
					"Vendes setmanals (8 set.): " + AiWeeksTxt(2, kv.Value) + "; previsió amb tendència " + AiNumTxt(2, f, 1) + "/set. (mitjana simple " + AiNumTxt(2, avg, 1) + "); lliurament " + lead + " dies + seguretat " + set.Safety + "."));
				it.Data = "{\"id\":" + p.Id + ",\"bc\":" + AiJs(p.Barcode) + ",\"name\":" + AiJs(p.Name) + ",\"stock\":" + RptQ(stock)
					+ ",\"perWeek\":" + RptD(f) + ",\"plainMean\":" + RptD(avg) + ",\"daysLeft\":" + RptD(dl) + ",\"lead\":" + lead
					+ ",\"safety\":" + set.Safety + ",\"suggest\":" + RptQ(sug) + (pack > 0 ? ",\"pack\":" + pack : "")
					+ ",\"sup\":" + AiJs(sup) + ",\"weeks\":[" + AiJoinQ(kv.Value) + "]}";
				// Sorts by days left, pulling faster sellers slightly ahead: 3 days at 2 per day
				// ranks as 3 − 0.2 = 2.8. The bonus never exceeds one day.
				ranked.Add(new KeyValuePair<double, AiItem>(dl - (dr > 0 ? Math.Min(1, dr / 10.0) : 0), it));
			}
			ranked.Sort(delegate(KeyValuePair<double, AiItem> a, KeyValuePair<double, AiItem> b) { return a.Key.CompareTo(b.Key); });
			for (int i = 0; i < ranked.Count && i < 8; i++) {
				var kv = ranked[i]; var it = kv.Value;
				// Splices the total into the JSON by replacing its closing brace. total counts
				// every product that needed a restock, not just the eight shown.
				it.Data = it.Data.Substring(0, it.Data.Length - 1) + ",\"total\":" + total + "}";
				items.Add(it);
			}
		}
		/// <summary>
		/// Turns the restock endpoint's JSON into cards. It returns false only when there is no
		/// rows list, which sends the caller back to the local forecast.
		/// </summary>
		private static bool AiFromRestockAlert(string j, List<AiItem> items) {
			object o = WsParse(j);
			Dictionary<string, object> root = o as Dictionary<string, object>;
			List<object> rows = root != null ? WsGet(root, "rows") as List<object> : null;
			if (rows == null) return false;
			int total = 0; int.TryParse(Convert.ToString(WsGet(root, "n"), Inv), out total);
			// The endpoint's n is preferred as the overall count; a missing or non-positive n
			// falls back to the number of rows returned.
			if (total <= 0) total = rows.Count;
			// With nothing to restock, a single reassuring card is added and the result counts as
			// handled.
			if (total == 0) {
				AiItem it = new AiItem(); it.Kind = "restock_alert"; it.Level = "good"; it.Score = 0;
				AiSetT(it,
					T3("补货：现在没有要补的", "Reposición: nada urgente", "Reposició: res d'urgent"),
					T3("华速 AI 补货提醒没有发现快卖完的商品。", "El aviso de reposición TORRELOR AI no ve artículos a punto de agotarse.", "L'avís de reposició TORRELOR AI no veu articles a punt d'esgotar-se."),
					T3("按每件商品自己的销量预测和到货天数算。", "Según la previsión de ventas y el plazo de entrega de cada artículo.", "Segons la previsió de vendes i el termini de lliurament de cada article."));
				it.Data = "{\"source\":\"ai-restock\",\"total\":0}";
				items.Add(it);
				return true;
			}
			// At most six rows become cards. Rows that are not objects are skipped but still use
			// one of the six slots.
			for (int i = 0; i < rows.Count && i < 6; i++) {
				Dictionary<string, object> r = rows[i] as Dictionary<string, object>;
				if (r == null) continue;
				string name = WsStr(r, "name") ?? "", nameZh = WsStr(r, "nameZh") ?? "";
				if (nameZh.Length == 0) nameZh = name;
				string sup = WsStr(r, "sup") ?? "", bc = WsStr(r, "bc") ?? "", id = Convert.ToString(WsGet(r, "id"), Inv) ?? "";
				double stock = AiPd(Convert.ToString(WsGet(r, "stock"), Inv));
				double left = AiPd(Convert.ToString(WsGet(r, "left"), Inv));
				double sug = AiPd(Convert.ToString(WsGet(r, "sug"), Inv));
				double daily = AiPd(Convert.ToString(WsGet(r, "daily"), Inv));
				int lead = (int)AiPd(Convert.ToString(WsGet(r, "lead"), Inv));
				string kind = WsStr(r, "kind") ?? "", lastIn = WsStr(r, "lastIn") ?? "";
				// Warns when the days left are no more than the lead time; the score rises as days
				// left shrink.
				AiItem it = new AiItem(); it.Kind = "restock"; it.Level = left <= lead ? "warn" : "info"; it.Score = 100 - left;
				// For rows marked stale or both, an extra phrase is added: the last delivery date
				// when known, otherwise a note that none came for a long time.
				string[] stalePart = kind == "stale" || kind == "both" ? T3(lastIn.Length > 0 ? "，上次进货 " + AiShortDate(0, lastIn) : "，很久没进货", lastIn.Length > 0 ? "; última entrada " + AiShortDate(1, lastIn) : "; hace mucho que no entra", lastIn.Length > 0 ? "; darrera entrada " + AiShortDate(2, lastIn) : "; fa molt que no entra") : T3("", "", "");
				AiSetT(it,
					T3("补货：" + nameZh, "Reponer: " + name, "Reposar: " + name), T3(
					nameZh + " 库存 " + AiQty(0, stock) + "，预计 " + AiNumTxt(0, left, 1) + " 天卖完，到货要 " + lead + " 天" + stalePart[0] + "；建议补 " + AiQty(0, sug) + " 件" + (sup.Length > 0 ? "（" + sup + "）" : "") + "。",
					name + ": stock " + AiQty(1, stock) + ", se agotará en unos " + AiNumTxt(1, left, 1) + " días, entrega " + lead + " días" + stalePart[1] + "; pida " + AiQty(1, sug) + " uds" + (sup.Length > 0 ? " (" + sup + ")" : "") + ".",
					name + ": estoc " + AiQty(2, stock) + ", s'esgotarà en uns " + AiNumTxt(2, left, 1) + " dies, lliurament " + lead + " dies" + stalePart[2] + "; demaneu " + AiQty(2, sug) + " u." + (sup.Length > 0 ? " (" + sup + ")" : "") + "."),
					T3("华速 AI 补货提醒：按这件商品自己的销量预测（每天约 " + AiNumTxt(0, daily, 2) + " 件，含星期几和季节）和这家供应商学到的到货天数算，共 " + total + " 件要补。",
					"Aviso de reposición TORRELOR AI: previsión propia del artículo (" + AiNumTxt(1, daily, 2) + " uds/día, con día de la semana y temporada) y plazo aprendido del proveedor; " + total + " artículos en total.",
					"Avís de reposició TORRELOR AI: previsió pròpia de l'article (" + AiNumTxt(2, daily, 2) + " u./dia, amb dia de la setmana i temporada) i termini après del proveïdor; " + total + " articles en total."));
				it.Data = "{\"source\":\"ai-restock\",\"id\":" + AiJs(id) + ",\"bc\":" + AiJs(bc) + ",\"name\":" + AiJs(name) + ",\"stock\":" + RptQ(stock)
					+ ",\"left\":" + RptQ(left) + ",\"daily\":" + RptQ(daily) + ",\"lead\":" + lead + ",\"suggest\":" + RptQ(sug)
					+ ",\"sup\":" + AiJs(sup) + ",\"kind\":" + AiJs(kind) + ",\"total\":" + total + "}";
				items.Add(it);
			}
			return true;
		}
		/// <summary>
		/// Lists the five products with the most money tied up in stock that has not sold recently.
		/// The idle threshold depends on how much history the snapshot holds.
		/// </summary>
		private void AiSlowClear(AiSnap s, Dictionary<ProdLite, string> lastSale, string today, List<AiItem> items) {
			if (s.Ymds.Count == 0) return;
			int span = AiDiff(s.Ymds[0], today);
			// With 90 or more days of history the threshold is 60 days, with 45 to 89 it is 30,
			// and with less no card is made. Example: 50 days of data gives a cutoff 30 days
			// before today.
			int thr = span >= 90 ? 60 : (span >= 45 ? 30 : -1);
			if (thr < 0) return;
			List<ProdLite> all = InsAllProducts();
			List<KeyValuePair<double, ProdLite>> rows = new List<KeyValuePair<double, ProdLite>>();
			double totalVal = 0;
			int total = 0;
			string cutoff = AiAdd(today, -thr);
			for (int i = 0; i < all.Count; i++) {
				ProdLite p = all[i];
				double stock = p.StockShop + p.StockWh;
				if (stock <= 0) continue;
				string last;
				bool sold = lastSale.TryGetValue(p, out last);
				// Day strings are compared ordinally, which orders them by date because they share
				// one fixed-width year-first layout.
				if (sold && string.CompareOrdinal(last, cutoff) > 0) continue; // 卖得动
				if (!sold) {
					string ca = p.CreatedAt ?? "";
					if (ca.Length >= 10 && string.CompareOrdinal(ca.Substring(0, 10), cutoff) > 0) continue; // 刚建的还没机会卖
				}
				// Stock is valued at cost when AiCostOk accepts it, otherwise at retail price;
				// products with no usable price are left out.
				double uc = AiCostOk(p) ? p.Cost : p.Price;
				if (uc <= 0) continue;
				double v = stock * uc;
				totalVal += v;
				total++;
				rows.Add(new KeyValuePair<double, ProdLite>(v, p));
				// Yields the thread every 4096 products so long scans give other threads a turn.
				if ((i & 4095) == 4095) Thread.Sleep(0);
			}
			if (total == 0) return;
			// Sorted by tied-up value, largest first, so the first five cards are the costliest to
			// hold.
			rows.Sort(delegate(KeyValuePair<double, ProdLite> a, KeyValuePair<double, ProdLite> b) { return b.Key.CompareTo(a.Key); });
			for (int i = 0; i < rows.Count && i < 5; i++) {
				ProdLite p = rows[i].Value;
				double stock = p.StockShop + p.StockWh;
				string last;
				bool sold = lastSale.TryGetValue(p, out last);
				int days = sold ? AiDiff(last, today) : span; // 没卖过：从有记录的最早那天算起（卡片上会写）
				string name = !string.IsNullOrEmpty(p.NameZh) ? p.NameZh : p.Name;
				AiItem it = new AiItem(); it.Kind = "slow_clear"; it.Level = "info"; it.Score = rows[i].Key;
				string[] when = sold ? T3("已经 " + days + " 天没卖", "Sin ventas desde hace " + days + " días", "Sense vendes des de fa " + days + " dies") : T3("有记录的 " + span + " 天里一件没卖", "Ninguna venta en los " + span + " días con datos", "Cap venda en els " + span + " dies amb dades");
				bool costOk = AiCostOk(p);
				AiSetT(it,
					T3("滞销该清：" + name, "Liquidar: " + p.Name, "Liquidar: " + p.Name), T3(
					name + " " + when[0] + "，库存 " + AiQty(0, stock) + "，压着 " + AiEur(0, rows[i].Key) + "。可以打折清掉或退给供应商。",
					p.Name + ": " + AiLow(when[1]) + ", stock " + AiQty(1, stock) + ", " + AiEur(1, rows[i].Key) + " inmovilizados. Puede rebajarlo o devolverlo al proveedor.",
					p.Name + ": " + AiLow(when[2]) + ", estoc " + AiQty(2, stock) + ", " + AiEur(2, rows[i].Key) + " immobilitzats. Podeu rebaixar-lo o tornar-lo al proveïdor."),
					T3("超过 " + thr + " 天没卖、还有库存的共 " + total + " 件，压着 " + AiEur(0, totalVal) + "（" + (costOk ? "按成本价" : "没有成本价，按零售价") + "）。",
					"En total " + total + " artículos con stock y sin ventas en más de " + thr + " días: " + AiEur(1, totalVal) + " (" + (costOk ? "a coste" : "sin coste, a PVP") + ").",
					"En total " + total + " articles amb estoc i sense vendes en més de " + thr + " dies: " + AiEur(2, totalVal) + " (" + (costOk ? "a cost" : "sense cost, a PVP") + ")."));
				it.Data = "{\"id\":" + p.Id + ",\"bc\":" + AiJs(p.Barcode) + ",\"name\":" + AiJs(p.Name) + ",\"stock\":" + RptQ(stock)
					+ ",\"value\":" + RptM(rows[i].Key) + ",\"days\":" + days + ",\"lastSale\":" + AiJs(sold ? last : "") + ",\"threshold\":" + thr
					+ ",\"total\":" + total + ",\"totalValue\":" + RptM(totalVal) + ",\"costShown\":" + (costOk ? "true" : "false") + "}";
				items.Add(it);
			}
		}
		/// <summary>
		/// Ranks suppliers and categories by gross margin over the last 90 days. It adds up to two
		/// best and two worst of each group as cards.
		/// </summary>
		private static void AiMargins(AiSnap s, string today, InsSupInfo si, List<AiItem> items) {
			// today minus 89 through today inclusive is a 90-day window.
			string start = AiAdd(today, -89);
			Dictionary<int, double[]> ti = AiProdSum(s, start, today);
			Dictionary<string, double[]> bySp = new Dictionary<string, double[]>(StringComparer.Ordinal);
			Dictionary<string, double[]> byCat = new Dictionary<string, double[]>(StringComparer.Ordinal);
			Dictionary<string, string> spName = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (KeyValuePair<int, double[]> kv in ti) {
				ProdLite p = kv.Key < s.Prod.Length ? s.Prod[kv.Key] : null;
				// Going by its use, Value[1] is the sales amount and Value[0] the quantity that is
				// priced at current cost. Products with no sales in the window are skipped.
				if (p == null || kv.Value[1] <= 0) continue;
				string spk = InsSupKey(p, si);
				if (spk.Length > 0 && !spName.ContainsKey(spk)) spName[spk] = InsSupName(spk, p, si);
				string ck = (p.Category ?? "").Trim();
				for (int pass = 0; pass < 2; pass++) {
					Dictionary<string, double[]> m = pass == 0 ? bySp : byCat;
					string k = pass == 0 ? spk : ck;
					if (k.Length == 0) continue;
					double[] t;
					if (!m.TryGetValue(k, out t)) { t = new double[3]; m[k] = t; }
					t[0] += kv.Value[1];
					// t[0] is all sales, t[1] only sales whose product has a usable cost and a
					// positive quantity, and t[2] the cost of those units. Margin is measured on
					// t[1] alone.
					if (AiCostOk(p) && kv.Value[0] > 0) {
						t[1] += kv.Value[1];
						t[2] += kv.Value[0] * p.Cost;
					}
				}
			}
			for (int pass = 0; pass < 2; pass++) {
				Dictionary<string, double[]> m = pass == 0 ? bySp : byCat;
				List<KeyValuePair<double, string>> ranked = new List<KeyValuePair<double, string>>();
				foreach (KeyValuePair<string, double[]> kv in m) {
					double[] t = kv.Value;
					if (t[0] < 100 || t[1] < t[0] * 0.7 || t[1] <= 0) continue; // 至少 90 天卖 100 €、且七成以上有成本价才算得准
					double gm = (t[1] - t[2]) / t[1];
					// Margins below −100% or above 98% are dropped as implausible.
					if (gm < -1 || gm > 0.98) continue;
					ranked.Add(new KeyValuePair<double, string>(gm, kv.Key));
				}
				// Fewer than three qualifying groups would make best and worst nearly the same, so
				// that group type gets no cards.
				if (ranked.Count < 3) continue;
				ranked.Sort(delegate(KeyValuePair<double, string> a, KeyValuePair<double, string> b) { return b.Key.CompareTo(a.Key); });
				for (int side = 0; side < 2; side++)
					for (int take = 0; take < 2; take++) {
						int idx = side == 0 ? take : ranked.Count - 1 - take;
						// The low side skips the top two ranks so no group appears as both best
						// and worst. With three groups, the high cards are ranks 0 and 1 and the
						// only low card is rank 2; with four, the low cards are ranks 3 and 2.
						if (side == 1 && idx < 2) break;
						KeyValuePair<double, string> row = ranked[idx];
						double[] t = m[row.Value];
						string nm = pass == 0 ? spName[row.Value] : AiCatName(0, row.Value), nmE = pass == 0 ? spName[row.Value] : AiCatName(1, row.Value), nmP = pass == 0 ? spName[row.Value] : AiCatName(2, row.Value);
						AiItem it = new AiItem(); it.Kind = pass == 0 ? "margin_sup" : "margin_cat";
						// High cards score by margin and low cards by negated margin, so a lower
						// margin scores higher among the low cards.
						it.Kind = it.Kind + (side == 0 ? "_high" : "_low"); it.Level = side == 0 ? "good" : "info"; it.Score = side == 0 ? row.Key : -row.Key;
						string[] gr = pass == 0 ? T3("供应商", "proveedor", "proveïdor") : T3("目录", "categoría", "categoria");
						AiSetT(it,
							T3((side == 0 ? "毛利最高的" : "毛利最低的") + gr[0] + "：" + nm, (side == 0 ? "Mayor margen" : "Menor margen") + " (" + gr[1] + "): " + nmE, (side == 0 ? "Major marge" : "Menor marge") + " (" + gr[2] + "): " + nmP),
							T3(nm + " 最近 90 天卖 " + AiEur(0, t[0]) + "，毛利 " + AiPctTxt(row.Key) + (side == 1 ? "，可以看看进价或零售价。" : "。"),
							nmE + ": " + AiEur(1, t[0]) + " en 90 días, margen " + AiPctTxt(row.Key) + (side == 1 ? "; revise el coste o el PVP." : "."),
							nmP + ": " + AiEur(2, t[0]) + " en 90 dies, marge " + AiPctTxt(row.Key) + (side == 1 ? "; reviseu el cost o el PVP." : ".")),
							T3("按商品现在的成本价算；有成本价的销售额 " + AiEur(0, t[1]) + "，成本 " + AiEur(0, t[2]) + "；比较了 " + ranked.Count + " 个" + gr[0] + "。",
							"Con el coste actual de cada artículo; ventas con coste " + AiEur(1, t[1]) + ", coste " + AiEur(1, t[2]) + "; comparados " + ranked.Count + ".",
							"Amb el cost actual de cada article; vendes amb cost " + AiEur(2, t[1]) + ", cost " + AiEur(2, t[2]) + "; comparats " + ranked.Count + "."));
						it.Data = "{\"group\":" + AiJs(pass == 0 ? "supplier" : "category") + ",\"key\":" + AiJs(row.Value) + ",\"name\":" + AiJs(nmE)
							+ ",\"amt\":" + RptM(t[0]) + ",\"covAmt\":" + RptM(t[1]) + ",\"cost\":" + RptM(t[2]) + ",\"gm\":" + RptD(row.Key) + ",\"compared\":" + ranked.Count + "}";
						items.Add(it);
					}
			}
		}
	}
}
