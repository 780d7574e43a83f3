/*
 * Runs a set of independent anomaly checks over an AiSnap of sales data, each comparing the
 * current period with comparable earlier periods or days and appending warning items to the shared
 * outL list. The current aggregate cur and the base windows from AiBaseWindows are the inputs most
 * checks share; AiSum, AiEmpSum and AiMeanSd supply the totals and statistics. Every item found
 * gets Kind, Level "warn", a Score, three-language title/summary/detail texts through AiSetT and
 * T3 (Chinese, Spanish, Catalan in that order), and a hand-built JSON Data string. The checks keep
 * no state between calls, so the caller decides their order. AiAnomStopped alone sorts its own
 * results and keeps at most five.
 */
using System;
using System.Collections.Generic;

namespace SyraLor
{
	public sealed partial class HttpHost
	{
		/// <summary>
		/// Flags turnover that is clearly below comparable earlier windows. It needs at least four
		/// windows with trading, a drop of more than 25% from their mean, and, when the spread is
		/// non-zero, a drop of at least two standard deviations.
		/// </summary>
		private void AiAnomTurnover(AiSnap s, string period, string from, string curTo,
			bool live, string cut, int cutH, int cutM, string today, AiAgg cur, List<AiItem> outL)
		{
			if (period == "all" || period == "year") return; // 没有可比的基期
			if (live && (period == "day" || period == "close") && cutH < 12) return; // 午夜-午间单子太稀
			// Month periods compare against 6 earlier windows and other periods against 8; each
			// entry is a start/end day pair.
			List<string[]> wins = AiBaseWindows(period, from, curTo, period == "month" ? 6 : 8);
			List<double> bases = new List<double>();
			for (int i = 0; i < wins.Count; i++)
			{
				if (AiSum(s, wins[i][0], wins[i][1], null, 0, 0).N <= 0) continue; // 那几天还没开张、不拿来比
				// When live, each base window is cut at cutH:cutM on its last day, so a
				// half-finished current period is compared at the same time of day.
				bases.Add(AiSum(s, wins[i][0], wins[i][1], live ? wins[i][1] : (string)null, cutH, cutM).Turn);
			}
			if (bases.Count < 4) return; // 基期太少就报不出个所以然
			double mean, sd, med;
			AiMeanSd(bases, out mean, out sd, out med);
			// Written as !(mean > 0) so that a NaN mean also returns.
			if (!(mean > 0)) return;

			double low = cur.Turn;
			// With zero spread z stays 0, and only the 75% rule below decides.
			double z = sd > 0 ? (mean - low) / sd : 0;
			// Example: mean 1000, sd 100, low 700 passes because 700 < 750 and z = 3; low 800
			// fails the 75% rule even with a high z.
			if (!(low < mean * 0.75) || (sd > 0 && z < 2)) return;

			AiItem it = new AiItem();
			it.Kind = "low_turnover"; it.Level = "warn"; it.Score = z;
			// Relative drop as a fraction, e.g. (1000 − 700) / 1000 = 0.3, shown as a percentage.
			double pct = (mean - low) / mean;
			string[] lw = new string[3];
			for (int k = 0; k < 3; k++) lw[k] = AiWinLabel(k, period, from, curTo, today);
			bool dayish = period == "day" || period == "close";
			// Day-like periods name the weekday through AiWd; longer periods use a generic "same
			// length of time".
			string cmp = dayish ? "平时" + AiWd(0, from) : "平时同样长的一段";
			string cmpE = dayish ? "un " + AiWd(1, from) + " normal" : "un periodo normal";
			string cmpC = dayish ? "un " + AiWd(2, from) + " normal" : "un període normal";
			string samehour = live ? "（同一时间比）" : "";
			string samehourE = live ? " (a la misma hora)" : "";
			string samehourC = live ? " (a la mateixa hora)" : "";
			AiSetT(it, T3("营业额明显偏低", "Ventas claramente bajas", "Vendes clarament baixes"),
				T3(lw[0] + " " + AiEur(0, low) + "，比" + cmp + "少 " + AiPctTxt(pct) + samehour + "。",
					lw[1] + " " + AiEur(1, low) + ", un " + AiPctTxt(pct) + " menos que " + cmpE + samehourE + ".",
					lw[2] + " " + AiEur(2, low) + ", un " + AiPctTxt(pct) + " menys que " + cmpC + samehourC + "."),
				T3("过去 " + bases.Count + " 个可比的日子平均 " + AiEur(0, mean) + "，波动约 " + AiEur(0, sd)
					+ "；低于平均 " + RptD(Math.Round(z, 1)) + " 个波动，平时很少这样。",
					"Media de los " + bases.Count + " periodos comparables: " + AiEur(1, mean)
					+ " (variación habitual " + AiEur(1, sd) + "); está " + AiNumTxt(1, z, 1) + " desviaciones por debajo.",
					"Mitjana dels " + bases.Count + " períodes comparables: " + AiEur(2, mean)
					+ " (variació habitual " + AiEur(2, sd) + "); és " + AiNumTxt(2, z, 1) + " desviacions per sota."));
			// Numbers go through RptM/RptD, and the flag is written as a JSON literal.
			it.Data = "{\"value\":" + RptM(low) + ",\"mean\":" + RptM(mean) + ",\"sd\":" + RptM(sd)
				+ ",\"n\":" + bases.Count + ",\"z\":" + RptD(z) + ",\"live\":" + (live ? "true" : "false") + "}";
			outL.Add(it);
		}

		/// <summary>
		/// Flags a card share of takings that differs from its usual level, which can point to cash
		/// missing from the till or a card terminal fault.
		/// </summary>
		private static void AiAnomPayMix(AiSnap s, string period, string from, string curTo, string today,
			AiAgg cur, List<AiItem> outL)
		{
			double share = AiCardShare(cur);
			if (share < 0 || cur.TkN < 20) return; // 没有刷卡/名目不清就不判
			// 同一时段本身总会变 → 比「这一时段现金/刷卡/BIZUM 占比」（混合结构）
			List<double> bases = new List<double>();
			// Day periods compare against single earlier days, counting back AmMinDays days from
			// the day before from. Longer periods use the same base windows as the turnover check.
			if (period == "day" || period == "close")
			{
				for (int i = 1; i <= AmMinDays; i++)
				{
					AiDay d;
					if (!s.Days.TryGetValue(AiAdd(from, -i), out d) || d.TkN < 10) continue; // 太小天的占比没意义
					// Card share is card ÷ (cash + card + BIZUM); a day with no takings in these
					// three is skipped rather than counted as zero.
					double tot = d.Cash + d.Card + d.Bizum;
					if (tot > 0) bases.Add(d.Card / tot);
				}
			}
			else
			{
				List<string[]> wins = AiBaseWindows(period, from, curTo, period == "month" ? 6 : 8);
				for (int i = 0; i < wins.Count; i++)
				{
					AiAgg a = AiSum(s, wins[i][0], wins[i][1], null, 0, 0);
					double sh = AiCardShare(a);
					if (a.TkN >= 20 && sh >= 0) bases.Add(sh);
				}
			}
			// At least five comparable values are needed before a spread means anything.
			if (bases.Count < 5) return;
			double mean, sd, med;
			AiMeanSd(bases, out mean, out sd, out med);
			double diff = share - mean;
			// With sd ≤ 0.005 the ratio would explode, so the score becomes 9 if the absolute gap
			// reaches AcLexExtraK and 0 otherwise. Example: sd 0.04, diff 0.12 gives 3.
			double score = sd > 0.005 ? Math.Abs(diff) / sd : (Math.Abs(diff) >= AcLexExtraK ? 9 : 0);
			// Both must hold: an absolute gap of at least AcLexExtraK and a score of at least 2.5.
			if (!(Math.Abs(diff) >= AcLexExtraK && score >= 2.5)) return;
			bool cardLow = diff > 0; // 这一时段刷卡比例比平时高（现金偏少）= 有现金没进机器
			AiItem it = new AiItem();
			it.Kind = "pay_mix"; it.Level = "warn"; it.Score = score;
			string[] lw = new string[3];
			for (int k = 0; k < 3; k++) lw[k] = AiWinLabel(k, period, from, curTo, today);
			AiSetT(it, T3("现金和刷卡的比例不对劲", "Proporción efectivo / tarjeta inusual", "Proporció efectiu / targeta inusual"),
				T3(lw[0] + "刷卡占 " + AiPctTxt(share) + "，平时约 " + AiPctTxt(mean) + "。"
					+ (cardLow ? "现金明显少了，对一下钱箱。" : "刷卡明显少了，看一下刷卡机是不是有问题。"),
					lw[1] + " la tarjeta es el " + AiPctTxt(share) + ", normalmente " + AiPctTxt(mean) + ". "
					+ (cardLow ? "Hay mucho menos efectivo: revise la caja." : "Hay mucha menos tarjeta: compruebe el datáfono."),
					lw[2] + " la targeta és el " + AiPctTxt(share) + ", normalment " + AiPctTxt(mean) + ". "
					+ (cardLow ? "Hi ha molt menys efectiu: reviseu la caixa." : "Hi ha molta menys targeta: comproveu el datàfon.")),
				T3("现金 " + AiEur(0, cur.Cash) + "、刷卡 " + AiEur(0, cur.Card) + "、BIZUM " + AiEur(0, cur.Bizum)
					+ "；之前 " + bases.Count + " 个可比时段刷卡比例平均 " + AiPctTxt(mean) + "，波动约 " + AiPctTxt(sd) + "。",
					"Efectivo " + AiEur(1, cur.Cash) + ", tarjeta " + AiEur(1, cur.Card) + ", BIZUM " + AiEur(1, cur.Bizum)
					+ "; en " + bases.Count + " periodos anteriores la tarjeta fue de media el " + AiPctTxt(mean) + " (±" + AiPctTxt(sd) + ").",
					"Efectiu " + AiEur(2, cur.Cash) + ", targeta " + AiEur(2, cur.Card) + ", BIZUM " + AiEur(2, cur.Bizum)
					+ "; en " + bases.Count + " períodes anteriors la targeta va ser de mitjana el " + AiPctTxt(mean) + " (±" + AiPctTxt(sd) + ")."));
			it.Data = "{\"cardShare\":" + RptD(share) + ",\"mean\":" + RptD(mean) + ",\"sd\":" + RptD(sd)
				+ ",\"n\":" + bases.Count + ",\"cash\":" + RptM(cur.Cash) + ",\"card\":" + RptM(cur.Card)
				+ ",\"bizum\":" + RptM(cur.Bizum) + "}";
			outL.Add(it);
		}

		/// <summary>
		/// Flags a return rate by amount that has jumped against a longer run of earlier days.
		/// </summary>
		private static void AiAnomReturns(AiSnap s, string period, string from, string curTo, string today,
			AiAgg cur, List<AiItem> outL)
		{
			if (cur.NRet < 3 || !(cur.TkAmt > 0)) return; // 退货张数/金额太少就不判
			// Inclusive day count, e.g. from equal to curTo gives 1.
			int span = AiDiff(from, curTo) + 1;
			// 退货比例本来日数少时偏高：基期取更长的一段（基期里也得有 AmKeepReps 天才算数）
			int baseDays = Math.Max(AirFit, span * 4);
			// The base ends the day before from, so it never overlaps the current period. Example:
			// span 7 gives max(AirFit, 28) days.
			AiAgg bs = AiSum(s, AiAdd(from, -baseDays), AiAdd(from, -1), null, 0, 0);
			if (bs.Days < AmKeepReps || !(bs.TkAmt > 0)) return;
			double rate = cur.RetAmt / cur.TkAmt;
			double baseRate = bs.RetAmt / bs.TkAmt;
			// Example: base rate 1% and current 3% pass (3% ≥ 2% and the gap is 2 points); 1.5%
			// against 0.5% fails the two-point gap.
			if (!(rate >= Math.Max(0.02, baseRate * 2) && rate - baseRate >= 0.02)) return;
			AiItem it = new AiItem();
			// Score is the ratio to the base rate, or 10 when the base had no returns.
			it.Kind = "return_rate"; it.Level = "warn"; it.Score = baseRate > 0 ? rate / baseRate : 10;
			string[] lw = new string[3];
			for (int k = 0; k < 3; k++) lw[k] = AiWinLabel(k, period, from, curTo, today);
			AiSetT(it, T3("退货率突然升高", "Las devoluciones han subido de golpe", "Les devolucions han pujat de cop"),
				T3(lw[0] + "退货 " + cur.NRet + " 张，共 " + AiEur(0, cur.RetAmt) + "，占销售 " + AiPctTxt(rate)
					+ "；平时只有 " + AiPctTxt(baseRate) + "。",
					lw[1] + " " + cur.NRet + " devoluciones por " + AiEur(1, cur.RetAmt) + ", el " + AiPctTxt(rate)
					+ " de las ventas; normalmente " + AiPctTxt(baseRate) + ".",
					lw[2] + " " + cur.NRet + " devolucions per " + AiEur(2, cur.RetAmt) + ", el " + AiPctTxt(rate)
					+ " de les vendes; normalment " + AiPctTxt(baseRate) + "."),
				T3("之前 " + bs.Days + " 个营业日退货 " + bs.NRet + " 张、" + AiEur(0, bs.RetAmt)
					+ "，销售 " + AiEur(0, bs.TkAmt) + "。",
				"En los " + bs.Days + " días anteriores: " + bs.NRet + " devoluciones, " + AiEur(1, bs.RetAmt)
					+ " sobre " + AiEur(1, bs.TkAmt) + " de ventas.",
				"Als " + bs.Days + " dies anteriors: " + bs.NRet + " devolucions, " + AiEur(2, bs.RetAmt)
					+ " sobre " + AiEur(2, bs.TkAmt) + " de vendes."));
			it.Data = "{\"nReturn\":" + cur.NRet + ",\"returnAmt\":" + RptM(cur.RetAmt) + ",\"rate\":" + RptD(rate)
				+ ",\"baseRate\":" + RptD(baseRate) + ",\"baseDays\":" + bs.Days + "}";
			outL.Add(it);
		}

		/// <summary>
		/// Flags employees whose returns, discounts or price changes in the current period stand
		/// out. Each is compared with their own earlier windows when there are at least three, and
		/// otherwise with other staff over the last eight weeks.
		/// </summary>
		private static void AiAnomStaff(AiSnap s, string period, string from, string curTo, string today, List<AiItem> outL)
		{
			Dictionary<string, AiEmp> cur = AiEmpSum(s, from, curTo);
			if (cur.Count == 0) return;
			// Year periods compare only 2 windows, month 6, others 8.
			List<string[]> wins = AiBaseWindows(period, from, curTo, period == "month" ? 6 : period == "year" ? 2 : 8);
			List<Dictionary<string, AiEmp>> bases = new List<Dictionary<string, AiEmp>>();
			for (int i = 0; i < wins.Count; i++) bases.Add(AiEmpSum(s, wins[i][0], wins[i][1]));
			// 同店近 8 周，检验 2 拿其他店员作对照
			Dictionary<string, AiEmp> recent = AiEmpSum(s, AiAdd(from, -(7 * 8)), curTo);
			string[] lw = new string[3];
			for (int k = 0; k < 3; k++) lw[k] = AiWinLabel(k, period, from, curTo, today);
			foreach (KeyValuePair<string, AiEmp> kv in cur)
			{
				AiEmp e = kv.Value;
				for (int kind = 0; kind < 3; kind++)
				{
					// kind 0 is returns, 1 discounts, 2 price changes; amt is the matching money
					// amount.
					double n = kind == 0 ? e.RetN : kind == 1 ? e.DiscN : e.PriceN;
					double amt = kind == 0 ? e.RetAmt : kind == 1 ? e.DiscAmt : e.PriceAmt;
					if (n < 3) continue;
					List<double> baseVals = new List<double>();
					for (int b = 0; b < bases.Count; b++)
					{
						AiEmp be;
						if (!bases[b].TryGetValue(kv.Key, out be)) continue;
						double bn = kind == 0 ? be.RetN : kind == 1 ? be.DiscN : be.PriceN;
						if (be.TkN + be.RetN > 0) baseVals.Add(bn); // 那段他不在岗就不当 0 天来拉低均值
					}
					double bMean = 0, bSd = 0, bMax = 0;
					// A baseline needs at least three windows in which the employee actually
					// worked.
					bool hasBase = baseVals.Count >= 3;
					double z = 0;
					// 检验 2「谁的问题」：他的退货/打折/改价率 vs 近 8 周其他店员
					double othN = 0, othTk = 0;
					// recent spans eight weeks up to curTo, so it includes the current period; the
					// employee is left out here to get the rate of everyone else.
					foreach (KeyValuePair<string, AiEmp> o in recent)
					{
						if (o.Key == kv.Key) continue;
						othTk += o.Value.TkN;
						othN += kind == 0 ? o.Value.RetN : kind == 1 ? o.Value.DiscN : o.Value.PriceN;
					}
					double othRate = othTk > 0 ? othN / othTk : 0; // 次数 ÷ 其他人开的单数
					// With no tickets of their own, the raw count stands in for the rate.
					double myRate = e.TkN > 0 ? n / e.TkN : n;
					bool flagged = false;
					if (hasBase)
					{
						// The third output of AiMeanSd is used here as the baseline maximum and is
						// reported as "max".
						AiMeanSd(baseVals, out bMean, out bSd, out bMax);
						// A floor of 0.7 stops a near-constant history from making tiny changes
						// look huge. Example: mean 1, sd 0.3, n 4 gives z = 3 / 0.7 ≈ 4.3.
						double sd = Math.Max(bSd, 0.7);
						z = (n - bMean) / sd;
						// All three must hold: at least double the mean plus one, z ≥ 2, and above
						// every earlier window.
						flagged = n >= 2 * bMean + 1 && z >= 2 && n > bMax;
					}
					else
					{
						z = othRate > 0 ? myRate / othRate : 10; // 自己没日常：比率说话（代替 z）
						// Example: others at 1 per 100 tickets over ≥100 tickets, and this person
						// 4 of 100 tickets (4%), which passes the 3× rule.
						flagged = othTk >= 100 && n >= 4 && e.TkN >= 10 && myRate >= 3 * Math.Max(othRate, 0.002);
					}
					if (!flagged) continue;
					AiItem it = new AiItem();
					it.Kind = kind == 0 ? "staff_returns" : kind == 1 ? "staff_discount" : "staff_price";
					// Adding 1 keeps staff scores above the raw z or ratio.
					it.Level = "warn"; it.Score = z + 1;
					string nm = e.Name;
					string[] metric = kind == 0 ? T3("退货", "devoluciones", "devolucions") : kind == 1 ? T3("打折", "descuentos", "descomptes") : T3("改价", "cambios de precio", "canvis de preu");
					string[] metric2;
					// For price changes, a negative amount means more was charged, and the text
					// shows it as a positive sum.
					if (kind == 0) metric2 = T3("（" + AiEur(0, amt) + "）", " (" + AiEur(1, amt) + ")", " (" + AiEur(2, amt) + ")");
					else if (kind == 1) metric2 = T3("（少收 " + AiEur(0, amt) + "）", " (" + AiEur(1, amt) + " menos cobrados)", " (" + AiEur(2, amt) + " menys cobrats)");
					else metric2 = (amt >= 0 ? T3("（共少收 " + AiEur(0, amt) + "）", " (" + AiEur(1, amt) + " menos cobrados)", " (" + AiEur(2, amt) + " menys cobrats)")
						: T3("（共多收 " + AiEur(0, -amt) + "）", " (" + AiEur(1, -amt) + " más cobrados)", " (" + AiEur(2, -amt) + " més cobrats)"));
					// The baseline object has mean/sd/max when the own history was used, and the
					// per-100-ticket rates of the store and the employee otherwise.
					it.Data = "{\"emp\":" + AiJs(nm) + ",\"metric\":" + AiJs(kind == 0 ? "returns" : kind == 1 ? "discounts" : "priceChanges")
						+ ",\"value\":" + RptQ(n) + ",\"amount\":" + RptM(amt) + ",\"tickets\":" + e.TkN
						+ ",\"baseline\":" + (hasBase ? "{\"n\":" + baseVals.Count + ",\"mean\":" + RptD(bMean) + ",\"sd\":" + RptD(bSd) + ",\"max\":" + RptQ(bMax) + "}"
							: "{\"storeRatePer100\":" + RptD(othRate * 100) + ",\"mineRatePer100\":" + RptD(myRate * 100) + "}") + "}";
					AiSetT(it, T3("员工" + metric[0] + "偏多：" + nm, AiCap(metric[1]) + " inusuales: " + nm, AiCap(metric[2]) + " inusuals: " + nm),
						T3(nm + " " + lw[0] + metric[0] + " " + AiQty(0, n) + " 次" + metric2[0] + "，明显比平时多。",
							nm + ": " + AiQty(1, n) + " " + metric[1] + metric2[1] + " — " + AiLow(lw[1]) + ", muy por encima de lo habitual.",
							nm + ": " + AiQty(2, n) + " " + metric[2] + metric2[2] + " — " + AiLow(lw[2]) + ", molt per sobre del que és habitual."),
						hasBase ? T3(nm + " 之前 " + baseVals.Count + " 个可比时段平均 " + AiQty(0, bMean) + " 次、最多 " + AiQty(0, bMax) + " 次；这段时间他开了 " + e.TkN + " 张单。",
							nm + ": media de " + AiQty(1, bMean) + " y máximo " + AiQty(1, bMax) + " en " + baseVals.Count + " periodos comparables; ahora " + e.TkN + " tickets.",
							nm + ": mitjana de " + AiQty(2, bMean) + " i màxim " + AiQty(2, bMax) + " en " + baseVals.Count + " períodes comparables; ara " + e.TkN + " tiquets.")
							: T3(nm + " 自己的记录还不够，跟同一段时间全店其他人比：他每 100 张单 " + AiQty(0, myRate * 100) + " 次，其他人平均 " + AiNumTxt(0, othRate * 100, 1) + " 次。",
								nm + " tiene poco historial; frente al resto de la tienda: " + AiQty(1, myRate * 100) + " por cada 100 tickets, los demás " + AiNumTxt(1, othRate * 100, 1) + ".",
								nm + " té poc historial; davant la resta de la botiga: " + AiQty(2, myRate * 100) + " per cada 100 tiquets, els altres " + AiNumTxt(2, othRate * 100, 1) + "."));
					outL.Add(it);
				}
			}
		}

		// 检验 3：畅销品突然不卖（按营业日算，没开张的日子不算）
		private static void AiAnomStopped(AiSnap s, string focus, string today, bool live, DateTime now, List<AiItem> outL)
		{
			// 聚焦末日起往左的营业日（今天的账还开着时今天也算）
			List<string> days = new List<string>();
			// Gathers up to 70 business days walking back from focus, within StkExtraDays calendar
			// days. Closed days are dropped, and today is kept while live even before any sale.
			for (int i = 0; i < StkExtraDays && days.Count < 70; i++)
			{
				string dd = AiAdd(focus, -i);
				AiDay d;
				if (s.Days.TryGetValue(dd, out d) && d.N > 0)
				{
					days.Add(dd);
				}
				else if (dd == today)
				{
					if (live) days.Add(dd); // 今天的账还开着：能比就比
				}
			}
			// Returns if fewer than AmShopCloseH business days were found.
			if (days.Count < AmShopCloseH) return; // 营业日太少就不判
			// 这个末日的一段里每个产品最后一次出现在第几天（最新为 0，往左递增）
			Dictionary<int, int> gap = new Dictionary<int, int>();
			Dictionary<int, List<int>> occDays = new Dictionary<int, List<int>>(); // 按上面 days[] 从新到旧的顺序，所以是正序
			Dictionary<int, List<double>> occQtys = new Dictionary<int, List<double>>();
			// Index 0 is the newest day. gap keeps the first index where a product sold, which is
			// its latest sale; occDays and occQtys list every selling day in ascending index
			// order.
			for (int idx = 0; idx < days.Count; idx++)
			{
				AiDay d;
				if (!s.Days.TryGetValue(days[idx], out d)) continue;
				for (int i = 0; i < d.PK.Length; i++)
				{
					// Zero or negative quantities do not count as a sale.
					if (d.PQ[i] <= 0) continue;
					int pid = d.PK[i];
					List<int> di;
					if (!occDays.TryGetValue(pid, out di))
					{
						di = new List<int>();
						occDays[pid] = di;
						occQtys[pid] = new List<double>();
						gap[pid] = idx;
					}
					di.Add(idx);
					occQtys[pid].Add(d.PQ[i]);
				}
			}
			// Share of a normal day already elapsed; stays 1 when not live.
			double todayFrac = 1;
			if (live)
			{
				// 照历史中同一星期几的这个时刻比
				List<double> fr = new List<double>();
				// Averages AiDayFrac at the current time over the same weekday in the last eight
				// weeks, skipping negative results.
				for (int k = 1; k <= 8; k++)
				{
					AiDay d2;
					if (!s.Days.TryGetValue(AiAdd(today, -7 * k), out d2)) continue;
					double f = AiDayFrac(d2, now.Hour, now.Minute);
					if (f >= 0) fr.Add(f);
				}
				if (fr.Count > 0)
				{
					double sum = 0;
					for (int j = 0; j < fr.Count; j++) sum += fr[j];
					todayFrac = sum / fr.Count;
				}
			}

			List<AiItem> res = new List<AiItem>();
			foreach (KeyValuePair<int, int> pg in gap)
			{
				int g = pg.Value;
				// Products that sold on either of the two newest days are not checked.
				if (g < 2) continue;
				// 基期：与 gap 不重叠的前 AmMinDays 天
				int bs = g, be = Math.Min(days.Count, g + AmMinDays);
				// The base covers indices g up to g + AmMinDays, capped at the days found. It
				// starts on the day of the last sale and must span at least AmShopCloseH days.
				if (be - bs < AmShopCloseH) continue;
				int days2 = 0;
				double bq = 0;
				List<int> oD = occDays[pg.Key];
				List<double> oQ = occQtys[pg.Key];
				for (int j = 0; j < oD.Count; j++)
				{
					if (oD[j] >= bs && oD[j] < be)
					{
						days2++;
						bq += oQ[j];
					}
				}
				// p is the share of base days with a sale.
				double p = (double)days2 / (double)(be - bs);
				// Only regular sellers count: sold on at least half the base days and at least 10
				// units in total.
				if (!(p >= 0.5 && bq >= 10)) continue;
				// 按这个节奏「还该卖出去」的天数：今天的账还开着时只算今天已过的那部分
				double expDays = g - 1 + (live && days[0] == today ? todayFrac : 1);
				// p is capped at 0.97 so an every-day seller never gives a probability of exactly
				// 0. Example: p 0.8, three full days gives 0.2³ = 0.008, below 0.02.
				double pr = Math.Pow(1 - Math.Min(p, 0.97), expDays);
				if (pr > 0.02) continue;
				// The product id is used as an index into s.Prod; ids out of range or without an
				// entry are skipped.
				ProdLite pp = pg.Key < s.Prod.Length ? s.Prod[pg.Key] : null;
				if (pp == null) continue;
				// days[g] is the newest day the product sold.
				string lastDay = days[(g - 1) < 0 ? 0 : g];
				AiItem it = new AiItem();
				// Score is −log10 of the probability, e.g. 0.008 gives about 2.1; the probability
				// is clamped at 1e-12.
				it.Kind = "stopped"; it.Level = "warn"; it.Score = -Math.Log10(Math.Max(pr, 1e-12));
				string[] pn = T3(AiProdName(0, s, pg.Key), AiProdName(1, s, pg.Key), AiProdName(2, s, pg.Key));
				// Shop plus warehouse stock decides between the "sold out" and "check label or
				// placement" advice.
				double total = pp.StockShop + pp.StockWh;
				string[] stk = total <= 0 ? T3("库存 " + AiQty(0, total) + "，可能断货了。", "Stock " + AiQty(1, total) + ": probablemente agotado.", "Estoc " + AiQty(2, total) + ": probablement esgotat.")
					: T3("库存还有 " + AiQty(0, total) + "，看看价签对不对、是不是放错了地方。", "Quedan " + AiQty(1, total) + " en stock: revise la etiqueta de precio o si está mal colocado.", "En queden " + AiQty(2, total) + " en estoc: reviseu l'etiqueta de preu o si està mal col·locat.");
				AiSetT(it, T3("畅销品突然不卖了：" + pn[0], "Un superventas ha dejado de venderse: " + pn[1], "Un supervendes ha deixat de vendre's: " + pn[2]),
					T3(pn[0] + " 已经 " + g + " 个营业日没卖出（最后一次 " + AiShortDate(0, lastDay) + "）。" + stk[0],
						pn[1] + ": " + g + " días de apertura sin ventas (última " + AiShortDate(1, lastDay) + "). " + stk[1],
						pn[2] + ": " + g + " dies d'obertura sense vendes (darrera " + AiShortDate(2, lastDay) + "). " + stk[2]),
					T3("之前 " + (be - bs) + " 个营业日里有 " + days2 + " 天卖出、共 " + AiQty(0, bq) + " 件；按这个频率连续这么多天不卖的可能" + AiProbTxt(0, pr) + "。",
						"En los " + (be - bs) + " días anteriores se vendió " + days2 + " días (" + AiQty(1, bq) + " uds); probabilidad de tantos días seguidos sin venta: " + AiProbTxt(1, pr) + ".",
						"Als " + (be - bs) + " dies anteriors es va vendre " + days2 + " dies (" + AiQty(2, bq) + " u.); probabilitat de tants dies seguits sense venda: " + AiProbTxt(2, pr) + "."));
				it.Data = "{\"id\":" + pp.Id + ",\"bc\":" + AiJs(pp.Barcode) + ",\"name\":" + AiJs(pp.Name)
					+ ",\"gapDays\":" + g + ",\"lastSale\":" + AiJs(lastDay) + ",\"daysSold\":" + days2 + ",\"baseDays\":" + (be - bs)
					+ ",\"baseQty\":" + RptQ(bq) + ",\"prob\":" + RptD(pr) + ",\"stock\":" + RptQ(total) + "}";
				res.Add(it);
			}
			// Sorted by score, highest first, and only the top five are added.
			res.Sort(delegate(AiItem a, AiItem b) { return b.Score.CompareTo(a.Score); });
			for (int i = 0; i < res.Count && i < 5; i++) outL.Add(res[i]);
		}

		// 最小二乘斜率（y 随下标 0..n-1）
		private static double AiSlope(double[] y)
		{
			// x runs 0..n−1, so its mean is (n−1)/2. Example: {1,3,5} gives num 4 and den 2, a
			// slope of 2.
			int n = y.Length;
			double mx = (n - 1) / 2.0, my = 0;
			for (int i = 0; i < n; i++) my += y[i];
			my /= n;
			double num = 0, den = 0;
			for (int i = 0; i < n; i++) { num += (i - mx) * (y[i] - my); den += (i - mx) * (i - mx); }
			// Fewer than two points give den 0, and the slope is then 0.
			return den > 0 ? num / den : 0;
		}
	}
}
