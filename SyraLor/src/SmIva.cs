using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor
{
    // Desglose de IVA del ticket: `items[*].iva` entero % (null = no aplica) + `total` firmado = lo que
    // pagó el cliente. Se agrupa por %, y se reparte de modo que suma(bases) + suma(cuotas) == total,
    // céntimo a céntimo. Todo el cálculo va en céntimos enteros.
    internal static class SmIva
    {
        // división con redondeo simétrico al más próximo
        static long DivR(long a, long b) { long s = a < 0 ? -1 : 1; return s * (Math.Abs(a) * 2 + b) / (2 * b); }
        /// <summary>
        /// Tax for base b at r percent, rounded half away from zero. For example, Cu(2727, 21) =
        /// DivR(57267, 100) = 573 cents.
        /// </summary>
        static long Cu(long b, int r) { return DivR(b * r, 100); } // cuota de b con r% (redondeo sim.)

        // redondeo simétrico double → entero (la mitad se aleja de cero); NaN/±∞ → 0.
        static long RoundSym(double v)
        {
            // Non-finite input yields 0 rather than throwing, so a bad amount becomes a zero total
            // instead of aborting the receipt.
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
            // Negative values are handled through their magnitude below, so -2.5 gives -3 and
            // refunds round like sales.
            if (v >= 0) return (long)Math.Floor(v + 0.5);
            return -(long)Math.Floor(-v + 0.5);
        }

        // parsing tolerante de un valor JSON plano (string o número): "21"/21 → 21;
        // "null"/vacío/booleanos/no entero/fuera de [0,100) → -1 (no aplica).
        static int PctOk(string raw)
        {
            // Strips surrounding quotes so that a string "21" and a bare number 21 parse the same
            // way.
            raw = (raw ?? "").Trim().Trim(new[] { '\"' });
            if (raw.Length == 0 || raw == "null" || raw == "true" || raw == "false") return -1;
            double n;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out n) || double.IsNaN(n) || double.IsInfinity(n)) return -1;
            double rp = Math.Round(n);
            // Only whole percentages from 0 to 99 are accepted. A value like 21.5 is rejected
            // rather than rounded.
            if (rp < 0 || rp >= 100 || Math.Abs(n - rp) > 0.000000001) return -1;
            return (int)rp;
        }
        // número JSON plano (string o número); no numérico → 0.
        static double Num(string raw)
        {
            raw = (raw ?? "").Trim().Trim(new[] { '\"' });
            double n;
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out n) && !double.IsNaN(n) && !double.IsInfinity(n) ? n : 0;
        }

        // r[i]: % del grupo i.
        // bs[i]: base candidata en céntimos (sin IVA).
        // t: total firmado = lo que paga el cliente. Devuelve true si sale exacto:
        // suma(bOut)+suma(cOut)==t.
        static bool Dll(int[] r, long[] bs, long t, long[] bOut, long[] cOut)
        {
            // Every group starts with its candidate base and the rounded tax on it. Any leftover
            // is measured against t afterwards.
            long bs2 = 0, cs = 0;
            for (int i = 0; i < bs.Length; i++)
            {
                bOut[i] = bs[i];
                cOut[i] = Cu(bs[i], r[i]);
                bs2 += bOut[i]; cs += cOut[i];
            }
            // Only a one-cent gap is absorbed, and it goes into the largest base. A larger gap
            // leaves the result inexact, so false is returned.
            long d = t - bs2 - cs;
            if (d != 0 && Math.Abs(d) <= 1)
            { // céntimo de redondeo → receptor de mayor base imponible
                int big = 0;
                for (int i = 1; i < bOut.Length; i++) if (bOut[i] > bOut[big]) big = i;
                bOut[big] += d; bs2 += d;
            }
            return bs2 + cs == t;
        }

        // lines: (pct, importe de línea ya con su IVA), una entrada por ítem del ticket. totalSigned:
        // total de la venta firmado (negativo en devolución). Devuelve las filas para pintar
        // (mayor % primero) o null si nada aplica. shopPct = % por defecto para los ítems sin %
        // (fuera de [0,100) → 21).
        internal static List<Row> Calc(List<KeyValuePair<int, double>> lines, double totalSigned, int shopPct)
        {
            if (lines == null || lines.Count == 0) return null;
            bool any = false;
            for (int i = 0; i < lines.Count; i++) if (lines[i].Key >= 0) { any = true; break; }
            if (!any) return null;
            if (shopPct < 0 || shopPct >= 100) shopPct = 21;
            // The total in whole cents. For example, 33.00 becomes 3300 and -12.345 becomes -1235.
            long T = RoundSym(totalSigned * 100);

            // agrupar brutos por % en orden de aparición; % inválido (no aplica) → shopPct
            var order = new List<int>();
            var acumBrut = new Dictionary<int, double>();
            for (int i = 0; i < lines.Count; i++)
            {
                int p = lines[i].Key >= 0 ? lines[i].Key : shopPct;
                if (!acumBrut.ContainsKey(p)) { acumBrut[p] = 0; order.Add(p); }
                acumBrut[p] += lines[i].Value;
            }
            // Group gross amounts are rounded to cents. The rounding residue against T is then
            // redistributed so that the groups sum exactly to T.
            int j = order.Count;
            long[] g = new long[j]; double[] frac = new double[j];
            long s = 0;
            for (int i = 0; i < j; i++)
            {
                double c = acumBrut[order[i]] * 100;
                g[i] = RoundSym(c); frac[i] = c - g[i]; s += g[i];
            }
            long resid = T - s;
            // A small residue (at most one cent per group) moves one cent at a time to the group
            // whose rounding lost the most in that direction.
            if (Math.Abs(resid) <= j)
            {
                while (resid != 0)
                {
                    int dir = resid > 0 ? 1 : -1, best = 0;
                    for (int i = 1; i < j; i++) if ((dir * frac[i]) > (dir * frac[best])) best = i;
                    g[best] += dir; frac[best] -= dir; resid -= dir;
                }
            }
            else
            { // diferencia grande: va entera al grupo de mayor importe absoluto
                int big = 0;
                for (int i = 1; i < j; i++) if (Math.Abs(g[i]) > Math.Abs(g[big])) big = i;
                g[big] += resid;
            }
            var pcts = new List<KeyValuePair<int, long>>();
            for (int i = 0; i < j; i++) if (g[i] != 0) pcts.Add(new KeyValuePair<int, long>(order[i], g[i]));
            // If every group rounds to zero, the first group is kept so there is still one row to
            // print.
            if (pcts.Count == 0) pcts.Add(new KeyValuePair<int, long>(order[0], g[0]));
            pcts.Sort(delegate (KeyValuePair<int, long> a, KeyValuePair<int, long> b) { return a.Key.CompareTo(b.Key); });
            int N = pcts.Count;
            var P = new int[N]; var b2 = new long[N]; var aF = new long[N];
            // aF is the base backed out of the gross amount. For example, 3300 * 100 / 121 =
            // 2727.27, which rounds to 2727; the tax is 573, and 2727 + 573 = 3300.
            for (int i = 0; i < N; i++) { P[i] = pcts[i].Key; b2[i] = pcts[i].Value; aF[i] = DivR(b2[i] * 100, 100 + P[i]); }
            long[] Bout = null, outB = new long[N], outC = new long[N], bc = new long[N];
            bool optOK = true;
            for (int i = 0; i < N && optOK; i++)
            {
                // Because of rounding, the exact base can be aF or either neighbour. The first
                // candidate whose base plus tax reproduces the gross is taken.
                long[] cand = new long[] { aF[i], aF[i] - 1, aF[i] + 1 }; bool hitv = false;
                for (int k = 0; k < 3; k++) if ((cand[k] + Cu(cand[k], P[i])) == b2[i]) { bc[i] = cand[k]; hitv = true; break; }
                if (!hitv) { optOK = false; break; }
            }
            if (optOK && Dll(P, bc, T, outB, outC)) Bout = bc;
            if (Bout == null)
            { // ningún candidato exacto "limpio" → prueba todas las combinaciones ±1 y elige la de menor puntuación
                long bscore = long.MaxValue;
                long[] cand = new long[N], B1 = new long[N], C1 = new long[N];
                long[] best2 = null, ef2 = null, ca2 = null;
                // There are 3^N combinations. Each base-3 digit of m0 picks -1, 0 or +1 for one
                // group's base.
                int CT = 1; for (int i = 0; i < N; i++) CT *= 3;
                for (int m0 = 0; m0 < CT; m0++)
                {
                    int mm = m0;
                    for (int i = 0; i < N; i++) { cand[i] = aF[i] + (mm % 3) - 1; mm /= 3; }
                    if (Dll(P, cand, T, B1, C1))
                    {
                        long sc = 0, sb = 0, sca = 0;
                        for (int i = 0; i < N; i++) { sc += Math.Abs(B1[i] + C1[i] - b2[i]); sb += Math.Abs(B1[i] - aF[i]); sca += Math.Abs(C1[i] - Cu(B1[i], P[i])); }
                        // The weights rank the criteria. A mismatch against the group gross
                        // dominates, then the drift of the base from aF, then tax that differs
                        // from the rounded rate.
                        long sco = sc * 10000 + sb * 100 + sca;
                        if (sco < bscore) { bscore = sco; best2 = (long[])cand.Clone(); ef2 = (long[])B1.Clone(); ca2 = (long[])C1.Clone(); }
                    }
                }
                if (best2 == null) // ninguna combinación exacta: base aF[i] y cuota = bruto - base
                {
                    best2 = new long[N]; ef2 = new long[N]; ca2 = new long[N];
                    // As a last resort the tax is gross minus base, so each row still adds up to
                    // its gross amount.
                    for (int i = 0; i < N; i++) { best2[i] = aF[i]; ef2[i] = aF[i]; ca2[i] = b2[i] - aF[i]; }
                }
                Bout = best2; outB = ef2; outC = ca2;
            }

            // letras: 21%=A, 10%=B, 4%=C, 0%=D. Otro %: "E" para el mayor, "F"…
            var letras = new List<int>();
            for (int i = 0; i < N; i++) if (Letter(P[i]) == null) letras.Add(P[i]);
            letras.Sort(delegate (int a, int b) { return b.CompareTo(a); });
            var rows = new List<Row>();
            for (int i = 0; i < N; i++)
            {
                string L = Letter(P[i]);
                // Non-standard rates get letters from E upward, with the highest such rate taking
                // E.
                if (L == null) L = ((char)('E' + letras.IndexOf(P[i]))).ToString();
                rows.Add(new Row { Pct = P[i], Letter = L, Base = outB[i], Cuota = outC[i], Amt = Bout[i], Gross = b2[i] });
            }
            rows.Sort(delegate (Row a, Row b) { return b.Pct.CompareTo(a.Pct); });
            return rows;
        }
        internal sealed class Row { public int Pct; public long Base, Cuota, Amt, Gross; public string Letter = ""; }
        static string Letter(int r)
        {
            switch (r) { case 21: return "A"; case 10: return "B"; case 4: return "C"; case 0: return "D"; default: return null; }
        }

        // Desglose desde el json de un sale (venta o devolución): filas o null si no hay nada con
        // IVA. itemTags recibe la letra de cada ítem (mismo orden).
        internal static List<Row> FromSale(string sale, int shopPct, List<string> itemTags)
        {
            if (string.IsNullOrEmpty(sale)) return null;
            // Quick exit before parsing: a sale with no "iva" key has nothing to break down.
            if (sale.IndexOf("\"iva\"", StringComparison.Ordinal) < 0) return null;
            List<string> items;
            try { items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sale), "items"); }
            catch { return null; }
            var entrada = new List<KeyValuePair<int, double>>();
            double sum = 0;
            for (int i = 0; i < items.Count; i++)
            {
                string o = items[i];
                int p = PctOk(ShopTicketSync.JsonBare(o, "iva"));
                string ss = ShopTicketSync.JsonBare(o, "subtotal");
                // The item subtotal is used when present. Otherwise unit_price times quantity is
                // used.
                double sub = ss.Trim().Length > 0 && ss.Trim() != "null" ? Num(ss) : Num(ShopTicketSync.JsonBare(o, "unit_price")) * Num(ShopTicketSync.JsonBare(o, "quantity"));
                entrada.Add(new KeyValuePair<int, double>(p, sub));
                sum += sub;
            }
            double abs = Math.Abs(Num(ShopTicketSync.JsonBare(sale, "total")));
            // The sign comes from the sum of the items, because the sale total is used only as a
            // magnitude. A refund whose items sum negative therefore gets a negative total.
            var res = Calc(entrada, sum < -0.0005 ? -abs : abs, shopPct);
            if (res != null && itemTags != null)
            {
                for (int i = 0; i < entrada.Count; i++)
                {
                    // Items without a valid rate fall under shopPct, the same rule Calc applies,
                    // so they receive that group's letter. If no row matches, the tag is empty.
                    int p = entrada[i].Key >= 0 ? entrada[i].Key : shopPct; string L = "";
                    for (int k = 0; k < res.Count; k++) if (res[k].Pct == p) { L = res[k].Letter; break; }
                    itemTags.Add(L);
                }
            }
            return res;
        }

        // céntimos → "1234.56" (signo aparte: "-3.50")
        internal static string Money(long cents)
        {
            if (cents == 0) return "0.00";
            // The sign is handled separately so that the cents never print negative. For example,
            // -350 gives "3.50" and then "-3.50".
            string s = (Math.Abs(cents) / 100).ToString(CultureInfo.InvariantCulture) + "." + (Math.Abs(cents) % 100).ToString("00", CultureInfo.InvariantCulture);
            return cents < 0 ? "-" + s : s;
        }

        // filas del desglose para el papel (tickets de venta y devolución):
        //         IVA        BASE       CUOTA
        //     A  21%        27.27        5.73
        //     B  10%         9.09        0.91
        internal static void AppendLines(StringBuilder sb, List<Row> rows)
        {
            if (sb == null || rows == null) return;
            sb.AppendLine(("    " + "IVA").PadRight(8) + "BASE".PadLeft(12) + "CUOTA".PadLeft(12));
            for (int i = 0; i < rows.Count; i++)
            {
                // Letter and rate fill an 8-character column, followed by base and tax
                // right-aligned in 12-character columns each.
                var r = rows[i]; sb.AppendLine((r.Letter + " " + (r.Pct.ToString(CultureInfo.InvariantCulture) + "%").PadLeft(4)).PadRight(8) + Money(r.Base).PadLeft(12) + Money(r.Cuota).PadLeft(12));
            }
        }
    }
}
