/*
 * Assembles the office-side daily report and manages when it is pushed. OffLoadPeers fills an
 * OffCtx with this device's id, peer IPs and terminal labels, which OffDevName then uses to label
 * each device. OffDetailJson turns one OffDay aggregate into a brace-less JSON fragment covering
 * tax, vouchers, invoices, devices, users, hours, web sales, profit, suppliers and categories, and
 * OffDayAllJson prefixes it with the day's payment fields. OffStockJson takes stock figures from
 * an in-process report-stats call. The Office15 methods share _office15At and _office15Sig to run
 * a 15-minute tick that compares the sales file's size and write time, and the remaining methods
 * track stopping errors and when to retry them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;


namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Each of the three sources has its own try, so a failure in one still lets the others
        /// load. The sources are applied in order and later writes replace earlier ones for the
        /// same id, so the live peer list overrides the memory file. Run this before OffDevName,
        /// which reads SelfId, Ips and Terms.
        /// </summary>
        private void OffLoadPeers(OffCtx c)
        {
            c.SelfId = _deviceId ?? "";
            try
            {
                string mp = MemoryFile();
                if (File.Exists(mp))
                {
                    foreach (string ln in File.ReadAllLines(mp, Encoding.UTF8))
                    {
                        // Memory file rows are tab-separated, with the device id in column 0 and
                        // the IP in column 2, so at least three columns are needed.
                        string[] pp = (ln ?? "").Trim().Split('\t');
                        if (pp.Length > 2 && pp[0].Trim().Length > 0 && OffUsefulIp(pp[2].Trim()))
                            c.Ips[pp[0].Trim()] = pp[2].Trim();
                    }
                }
            }
            catch { }
            try
            {
                string tp = Path.Combine(_dataDir, "peer-term.txt");
                if (File.Exists(tp))
                {
                    foreach (string ln in File.ReadAllLines(tp, Encoding.UTF8))
                    {
                        // Peer-term rows are id, tab, label. Rows where either part is blank after
                        // trimming are skipped.
                        string[] pp = (ln ?? "").Trim().Split('\t');
                        if (pp.Length > 1 && pp[0].Trim().Length > 0 && pp[1].Trim().Length > 0)
                            c.Terms[pp[0].Trim()] = pp[1].Trim();
                    }
                }
            }
            catch { }
            try
            {
                lock (_peerLock)
                {
                    for (int i = 0; i < _peers.Count; i++)
                    {
                        // Live peer records keep the IP in slot 0 and the id in slot 2, the
                        // opposite order from the memory file.
                        string[] f = _peers[i];
                        if (f != null && f.Length >= 3 && f[2].Length > 0 && OffUsefulIp(f[0]))
                            c.Ips[f[2]] = f[0];
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rejects empty strings, the any-address and both loopback forms. Any other address,
        /// including private LAN ones, counts as useful.
        /// </summary>
        private static bool OffUsefulIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            return ip != "0.0.0.0" && ip != "127.0.0.1" && ip != "::1";
        }

        /// <summary>
        /// A non-empty name stored in the till record (rec[2], passed through OffKey) is returned
        /// as is. Otherwise a role label is built from kind and till, plus a tail that identifies
        /// the device.
        /// </summary>
        private static string OffDevName(string key, OffAgg a, OffCtx c)
        {
            string kind = "";
            int till = 0;
            string raw = "";
            string[] rec;
            if (c.Tills.TryGetValue(key, out rec))
            {
                kind = (rec[0] ?? "").ToLowerInvariant();
                till = (int)RptNum(rec[1]);
                raw = rec.Length > 2 ? rec[2] ?? "" : "";
            }
            // Kind and till from the till record win only when valid: kind must be host, pc or
            // phone, and till must be 1 to 9. Otherwise the device aggregate's values are used.
            if (kind != "host" && kind != "pc" && kind != "phone") kind = a.Kind;
            if (till < 1 || till > 9) till = a.Till;
            raw = OffKey(raw, "");
            if (raw.Length > 0) return raw;
            // If kind is still unknown, till 1 means host, till 3 means phone, and anything else
            // means pc.
            if (kind != "host" && kind != "pc" && kind != "phone")
                kind = till == 1 ? "host" : (till == 3 ? "phone" : "pc");
            // The host label never has a number. A phone label gets the till number unless it is
            // 3, and a pc label gets it unless it is 2. For example, pc on till 4 gives the pc
            // label followed by 4, while pc on till 2 gives the bare label.
            string role = kind == "host" ? "主机" : (kind == "phone" ? "手机" + (till > 0 && till != 3 ? till.ToString(CultureInfo.InvariantCulture) : "") : "副机" + (till > 0 && till != 2 ? till.ToString(CultureInfo.InvariantCulture) : ""));
            string tail;
            // The tail is the this-machine label for our own id. Otherwise it is the peer-term
            // label, then the IP, then the id tail, in that order. An example result is role ·
            // 192.168.1.20.
            if (key.Length > 0 && string.Equals(key, c.SelfId, StringComparison.Ordinal)) tail = "本机";
            else { string s; tail = c.Terms.TryGetValue(key, out s) ? s : (c.Ips.TryGetValue(key, out s) ? s : OffIdTail(key)); }
            // The bare role is passed to OffKey as the fallback value.
            return OffKey(tail.Length > 0 ? role + " · " + tail : role, role);
        }

        /// <summary>
        /// Returns up to the last 8 characters after the final hyphen. For example,
        /// "pos-abcdef1234567" gives "f1234567". Ids starting with a hyphen, such as the synthetic
        /// "-host", give "" so only the role is shown. A trailing hyphen makes the whole id the
        /// tail.
        /// </summary>
        private static string OffIdTail(string id)
        {
            if (string.IsNullOrEmpty(id) || id[0] == '-') return "";
            int p = id.LastIndexOf('-');
            string s = p >= 0 && p < id.Length - 1 ? id.Substring(p + 1) : id;
            if (s.Length > 8) s = s.Substring(s.Length - 8);
            return s;
        }

        /// <summary>
        /// Rounds away from zero to 3 decimals and drops trailing zeros, so 2.5004 gives "2.5" and
        /// 3.0 gives "3". NaN, infinity and a rounded zero (including -0) all give "0".
        /// </summary>
        private static string OffQty(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            double r = Math.Round(v, 3, MidpointRounding.AwayFromZero);
            return r == 0 ? "0" : r.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static void OffPayJson(StringBuilder sb, OffAgg a)
        {
            OffPayJson(sb, a, 0, 0);
        }

        /// <summary>
        /// Writes the payment fields without surrounding braces. cashAdj and nAdj shift only the
        /// cash amount and the cash count, and the count is clamped at 0 while the amount is not.
        /// The two-argument overload passes zero for both.
        /// </summary>
        private static void OffPayJson(StringBuilder sb, OffAgg a, double cashAdj, int nAdj)
        {
            ShopTicketSync.DayCashSum s = a.Pay;
            sb.Append("\"cash\":").Append(OfficeMoney(s.Cash + cashAdj));
            sb.Append(",\"card\":").Append(OfficeMoney(s.Card));
            sb.Append(",\"bizum\":").Append(OfficeMoney(s.Bizum));
            sb.Append(",\"voucher\":").Append(OfficeMoney(s.Voucher));
            sb.Append(",\"refund\":").Append(OfficeMoney(s.ReturnAmt));
            sb.Append(",\"n\":").Append(s.N.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"cashN\":").Append(Math.Max(0, s.NCash + nAdj).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"cardN\":").Append(s.NCard.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"bizumN\":").Append(s.NBizum.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"voucherN\":").Append(s.NVoucher.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"refundN\":").Append(s.NReturn.ToString(CultureInfo.InvariantCulture));
        }

        // 按支付方式拆开的退款额(现金/刷卡/Bizum/代金券)
        private static void OffRefundByJson(StringBuilder sb, OffAgg a)
        {
            sb.Append("{\"cash\":").Append(OfficeMoney(a.RefCash));
            sb.Append(",\"card\":").Append(OfficeMoney(a.RefCard));
            sb.Append(",\"bizum\":").Append(OfficeMoney(a.RefBizum));
            sb.Append(",\"voucher\":").Append(OfficeMoney(a.RefVoucher));
            sb.Append('}');
        }

        /// <summary>
        /// A group is created on its key's first use, and its name comes from that first call only.
        /// Cost is added only when the product is known and has a positive cost, so a group's Cost
        /// can cover less than its Rev.
        /// </summary>
        private static void OffGroupAdd(Dictionary<string, OffGroup> g, string key, string name, OffProd it, ProdLite p)
        {
            OffGroup x;
            if (!g.TryGetValue(key, out x)) { x = new OffGroup(); x.Key = key; x.Name = name ?? ""; g[key] = x; }
            x.Qty += it.Qty;
            x.Rev += it.Amt;
            if (p != null && p.Cost > 0) x.Cost += it.Qty * p.Cost;
        }

        /// <summary>
        /// Sorts by revenue descending, breaking ties by key in ordinal order. When there are more
        /// groups than max, the first max-1 are kept and the rest are folded into "__other" with an
        /// empty name. For example, 250 groups with max 200 give 199 groups plus one holding the
        /// other 51.
        /// </summary>
        private static List<OffGroup> OffTop(Dictionary<string, OffGroup> g, int max)
        {
            var list = new List<OffGroup>(g.Values);
            list.Sort((a, b) => { int c = b.Rev.CompareTo(a.Rev); return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key); });
            if (list.Count <= max) return list;
            var r = list.GetRange(0, max - 1);
            OffGroup rest = new OffGroup(); rest.Key = "__other";
            for (int i = max - 1; i < list.Count; i++) { rest.Qty += list[i].Qty; rest.Rev += list[i].Rev; rest.Cost += list[i].Cost; }
            r.Add(rest);
            return r;
        }

        /// <summary>
        /// Returns fields with no outer braces so callers can join it after other fields. It reads
        /// lookup tables (VouByDay, InvByDay, ProdOf, Sup, UserNames, Tills) that the caller must
        /// already have filled in c.
        /// </summary>
        private static string OffDetailJson(OffDay d, OffCtx c)
        {
            StringBuilder sb = new StringBuilder(4096);
            OffAgg all = d.All;
            sb.Append("\"items\":").Append(OffQty(all.Items));
            double rate = c.IvaRate;
            // The single-rate amounts are gross values. The base is gross/(1+rate/100) and the IVA
            // is the remainder. For example, with rate 21 and TaxSale 121, the base is 100 and the
            // IVA is 21. Returns are split the same way and then subtracted.
            double tb = Math.Round(d.TaxSale / (1 + rate / 100.0), 2, MidpointRounding.AwayFromZero);
            double ti = Math.Round(d.TaxSale - tb, 2, MidpointRounding.AwayFromZero);
            double rb = Math.Round(d.TaxRet / (1 + rate / 100.0), 2, MidpointRounding.AwayFromZero);
            double ri = Math.Round(d.TaxRet - rb, 2, MidpointRounding.AwayFromZero);
            string taxKey = Math.Round(rate, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);
            // If per-rate totals exist (held in cents), they are divided by 100, and the
            // single-rate amounts are merged into the integer-rounded rate key. Rates are listed
            // highest first. Without per-rate totals, one entry is written under the rate
            // formatted with up to two decimals, for example "5.5".
            if (d.IvaMx != null && d.IvaMx.Count > 0)
            {
                var mx = new Dictionary<int, double[]>();
                foreach (KeyValuePair<int, long[]> kv in d.IvaMx)
                    mx[kv.Key] = new double[] { kv.Value[0] / 100.0, kv.Value[1] / 100.0 };
                // The merge happens only when there is a single-rate amount, so a day with only
                // per-rate totals gets no zero entry for the default rate.
                if (Math.Abs(d.TaxSale) > 0.0001 || Math.Abs(d.TaxRet) > 0.0001)
                {
                    int pct = (int)Math.Round(rate);
                    double[] acc;
                    if (!mx.TryGetValue(pct, out acc)) mx[pct] = acc = new double[2];
                    acc[0] += tb - rb; acc[1] += ti - ri;
                }
                List<int> pcts = new List<int>(mx.Keys);
                pcts.Sort((x, y) => y.CompareTo(x));
                sb.Append(",\"tax\":{");
                for (int i = 0; i < pcts.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(JsonQuote(pcts[i].ToString(CultureInfo.InvariantCulture))).Append(":{\"base\":")
                        .Append(OfficeMoney(Math.Round(mx[pcts[i]][0], 2))).Append(",\"iva\":")
                        .Append(OfficeMoney(Math.Round(mx[pcts[i]][1], 2))).Append('}');
                }
                sb.Append('}');
            }
            else
                sb.Append(",\"tax\":{").Append(JsonQuote(taxKey)).Append(":{\"base\":").Append(OfficeMoney(tb - rb)).Append(",\"iva\":").Append(OfficeMoney(ti - ri)).Append("}}");
            sb.Append(",\"disc\":").Append(OfficeMoney(all.Disc));
            sb.Append(",\"discN\":").Append(all.DiscN.ToString(CultureInfo.InvariantCulture));
            double[] vr;
            // Each day's entry holds the count in [0] and the amount in [1]. A missing day is
            // written as zero.
            c.VouByDay.TryGetValue(d.Ymd, out vr);
            sb.Append(",\"vouchers\":{\"issued\":").Append(OfficeMoney(vr != null ? vr[1] : 0));
            sb.Append(",\"issuedN\":").Append(vr != null ? ((int)vr[0]).ToString(CultureInfo.InvariantCulture) : "0");
            sb.Append(",\"used\":").Append(OfficeMoney(all.UsedVoucher));
            sb.Append(",\"usedN\":").Append(all.UsedVoucherN.ToString(CultureInfo.InvariantCulture)).Append('}');
            double[] ir;
            // Invoice entries use the same layout of count in [0] and amount in [1], and a missing
            // day gives zeros.
            c.InvByDay.TryGetValue(d.Ymd, out ir);
            sb.Append(",\"invoices\":{\"n\":").Append(ir != null ? ((int)ir[0]).ToString(CultureInfo.InvariantCulture) : "0");
            sb.Append(",\"amount\":").Append(OfficeMoney(ir != null ? ir[1] : 0)).Append('}');
            sb.Append(",\"refundBy\":");
            OffRefundByJson(sb, all);
            List<string> dk = new List<string>(d.Dev.Keys);
            dk.Sort(StringComparer.Ordinal);
            // Totals the cash every device handed over to the host, so it can be moved from those
            // devices to the receiving one.
            double barevuelta = 0;
            int barevueltaN = 0;
            foreach (OffAgg av in d.Dev.Values) { barevuelta += av.CashToHost; barevueltaN += av.NCashToHost; }
            string me = "";
            // The receiver is this device if it appears in the day's data, otherwise the first
            // host-kind device in ordinal order. If neither exists, the self id or "-host" is
            // added as an extra entry.
            if (barevueltaN > 0)
            {
                if (!string.IsNullOrEmpty(c.SelfId) && d.Dev.ContainsKey(c.SelfId)) me = c.SelfId;
                else for (int i = 0; i < dk.Count && me.Length == 0; i++) if (d.Dev[dk[i]].Kind == "host") me = dk[i];
                if (me.Length == 0) { me = !string.IsNullOrEmpty(c.SelfId) ? c.SelfId : "-host"; dk.Add(me); }
            }
            sb.Append(",\"byDev\":{");
            for (int i = 0; i < dk.Count; i++)
            {
                // The added receiver has no aggregate, so it gets an empty host aggregate on till
                // 1.
                OffAgg a; if (!d.Dev.TryGetValue(dk[i], out a)) a = new OffAgg { Kind = "host", Till = 1 };
                // 各机现金扣掉交给主机的部分,主机再加上收到的总额
                double cashAdj = -a.CashToHost;
                int nAdj = -a.NCashToHost;
                // For example, if a pc handed 50 to the host, the pc's cash goes from 300 to 250
                // and the host's from 400 to 450. Counts move the same way, so the totals across
                // devices stay unchanged.
                if (barevueltaN > 0 && dk[i] == me) { cashAdj += barevuelta; nAdj += barevueltaN; }
                if (i > 0) sb.Append(',');
                sb.Append(JsonQuote(dk[i])).Append(":{\"name\":").Append(JsonQuote(OffDevName(dk[i], a, c)));
                sb.Append(",\"rev\":").Append(OfficeMoney(a.Pay.Turnover)).Append(',');
                OffPayJson(sb, a, cashAdj, nAdj);
                sb.Append(",\"items\":").Append(OffQty(a.Items));
                sb.Append(",\"disc\":").Append(OfficeMoney(a.Disc));
                sb.Append(",\"refundBy\":");
                OffRefundByJson(sb, a);
                sb.Append('}');
            }
            sb.Append('}');
            // Users are sorted by turnover descending with ties broken by key, and only the first
            // 50 are written. The JSON key and the name lookup use the aggregate's Kind field.
            List<KeyValuePair<string, OffAgg>> users = new List<KeyValuePair<string, OffAgg>>(d.User);
            users.Sort((a, b) => { int v = b.Value.Pay.Turnover.CompareTo(a.Value.Pay.Turnover); return v != 0 ? v : string.CompareOrdinal(a.Key, b.Key); });
            sb.Append(",\"byUser\":{");
            for (int i = 0; i < users.Count && i < 50; i++)
            {
                OffAgg a = users[i].Value;
                string k = a.Kind;
                string nm;
                if (!c.UserNames.TryGetValue(k, out nm)) nm = k;
                if (i > 0) sb.Append(',');
                sb.Append(JsonQuote(k)).Append(":{\"name\":").Append(JsonQuote(ClipOfficeText(nm, 60)));
                sb.Append(",\"rev\":").Append(OfficeMoney(a.Pay.Turnover));
                sb.Append(",\"cash\":").Append(OfficeMoney(a.Pay.Cash));
                sb.Append(",\"card\":").Append(OfficeMoney(a.Pay.Card));
                sb.Append(",\"bizum\":").Append(OfficeMoney(a.Pay.Bizum));
                sb.Append(",\"voucher\":").Append(OfficeMoney(a.Pay.Voucher));
                sb.Append(",\"refund\":").Append(OfficeMoney(a.Pay.ReturnAmt));
                sb.Append(",\"refundN\":").Append(a.Pay.NReturn.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"n\":").Append(a.Pay.N.ToString(CultureInfo.InvariantCulture));
                sb.Append('}');
            }
            sb.Append('}');
            sb.Append(",\"byHour\":{");
            // All 24 hours are written as "00" to "23", even when empty, so HourAmt and HourN must
            // hold at least 24 entries.
            for (int h = 0; h < 24; h++)
            {
                if (h > 0) sb.Append(',');
                sb.Append('"').Append(h.ToString("00", CultureInfo.InvariantCulture)).Append("\":{\"rev\":").Append(OfficeMoney(d.HourAmt[h]))
                    .Append(",\"n\":").Append(d.HourN[h].ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            sb.Append('}');
            sb.Append(",\"web\":{\"rev\":").Append(OfficeMoney(d.WebRev));
            sb.Append(",\"n\":").Append(d.WebN.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"refund\":").Append(OfficeMoney(d.WebRefund)).Append('}');
            double profitCost = 0, profitRev = 0;
            int noCost = 0;
            var sup = new Dictionary<string, OffGroup>(StringComparer.Ordinal);
            var cat = new Dictionary<string, OffGroup>(StringComparer.Ordinal);
            // Profit counts only products with a positive cost, so revenue without a known cost
            // does not inflate the margin. For example, 2 units costing 3 each and sold for 10 add
            // 6 to cost and 4 to gross. Lines without a cost are counted in noCost instead.
            foreach (KeyValuePair<string, OffProd> kv in d.Prods)
            {
                OffProd it = kv.Value;
                ProdLite pl; c.ProdOf.TryGetValue(kv.Key, out pl);
                if (pl != null && pl.Cost > 0) { profitCost += it.Qty * pl.Cost; profitRev += it.Amt; } else noCost += it.Lines;
                // Products with no supplier key go to code "00" under c.Sup00Name. If a supplier
                // has no code, its key is used as the code.
                string skey = InsSupKey(pl, c.Sup);
                string scode = skey.Length == 0 ? "00" : InsSupCode(skey, c.Sup);
                if (scode.Length == 0) scode = skey;
                string sname = skey.Length == 0 ? c.Sup00Name : InsSupName(skey, pl, c.Sup);
                OffGroupAdd(sup, OffKey(scode, "__other"), sname, it, pl);
                string catName = pl != null ? (pl.Category ?? "").Trim() : "";
                // This category text is treated as empty, so it joins products with no category
                // under the "__none" fallback passed to OffKey.
                if (catName == "未分配") catName = "";
                OffGroupAdd(cat, OffKey(catName, "__none"), catName, it, pl);
            }
            sb.Append(",\"profit\":{\"cost\":").Append(OfficeMoney(profitCost));
            sb.Append(",\"gross\":").Append(OfficeMoney(profitRev - profitCost));
            sb.Append(",\"noCostN\":").Append(noCost.ToString(CultureInfo.InvariantCulture)).Append('}');
            // At most 200 supplier entries and 100 category entries are written, with the
            // remainder folded into "__other" by OffTop.
            List<OffGroup> ls = OffTop(sup, 200);
            sb.Append(",\"bySupplier\":{");
            for (int i = 0; i < ls.Count; i++)
            {
                OffGroup g = ls[i];
                if (i > 0) sb.Append(','); sb.Append(JsonQuote(g.Key)).Append(":{\"name\":").Append(JsonQuote(ClipOfficeText(g.Name, ProdCodeMaxLen)));
                sb.Append(",\"qty\":").Append(OffQty(g.Qty));
                sb.Append(",\"rev\":").Append(OfficeMoney(g.Rev));
                sb.Append(",\"cost\":").Append(OfficeMoney(g.Cost)).Append('}');
            }
            sb.Append('}');
            List<OffGroup> lc = OffTop(cat, 100);
            sb.Append(",\"byCat\":{");
            for (int i = 0; i < lc.Count; i++)
            {
                OffGroup g = lc[i];
                // Category entries have no name field, because the key is the category text
                // itself.
                if (i > 0) sb.Append(','); sb.Append(JsonQuote(g.Key)).Append(":{\"qty\":").Append(OffQty(g.Qty));
                sb.Append(",\"rev\":").Append(OfficeMoney(g.Rev));
                sb.Append(",\"cost\":").Append(OfficeMoney(g.Cost)).Append('}');
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Both parts are joined with a comma into one brace-less field list for a day.
        /// </summary>
        private static string OffDayAllJson(OffDay d, OffCtx c)
        {
            return OfficeDayFieldsJson(d.All.Pay) + "," + OffDetailJson(d, c);
        }

        // 签名 = "v3|" + 详情串哈希(16 位 hex) + "|" + 详情串字节长
        private static string OffSig(string fields)
        {
            // Null is hashed as "". The length is counted in UTF-8 bytes, so each common CJK
            // character adds 3. The hash is written as 16 zero-padded hex digits.
            byte[] b = Encoding.UTF8.GetBytes(fields ?? "");
            return "v3|" + RptHash(b, 0, b.Length).ToString("x16", CultureInfo.InvariantCulture) + "|" + b.Length.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 当前库存快照:内部走一次 HandleReportStats(cost=1) 取本机库存估值,
        /// 仅返回库存字段(value/retailValue/skuN/outN/lowN/zeroN/slowN/slowValue)。
        /// 取不到或 ready 不为 true 时返回 null。
        /// </summary>
        private string OffStockJson()
        {
            // Calls this host's own report handler in-process for today's local date, with cost
            // figures on. Any exception is treated as no result.
            string ymd = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            HttpReq req = new HttpReq { Method = "GET", Path = "/api/report-stats?from=" + ymd + "&to=" + ymd + "&cost=1" };
            HttpRes res = null;
            try { res = HandleReportStats(req); } catch { res = null; }
            string body = res != null && res.Body != null ? Encoding.UTF8.GetString(res.Body) : "";
            int i = body.IndexOf(",\"stock\":{", StringComparison.Ordinal);
            if (i < 0) return null;
            // 找到 stock 对象闭合位置,跳过字符串里的 { } [ ]
            int sp = i + 9, lv = 0, se = -1;
            bool inS = false, sx = false;
            for (int k = sp; k < body.Length; k++)
            {
                char cc = body[k];
                if (inS)
                {
                    if (sx) { sx = false; continue; }
                    if (cc == '\\') { sx = true; continue; }
                    if (cc == '"') inS = false;
                    continue;
                }
                if (cc == '"') { inS = true; continue; }
                if (cc == '{' || cc == '[') { lv++; continue; }
                if (cc == '}' || cc == ']')
                {
                    lv--;
                    if (lv == 0) { se = k; break; }
                }
            }
            if (se < 0) return null;
            string st = body.Substring(sp, se - sp + 1);
            // Only the fields before the low list are kept, and a closing brace is added. This
            // way, key lookups and the ready check cannot match text inside later nested lists.
            int lowMark = st.IndexOf(",\"low\":", StringComparison.Ordinal);
            string head = lowMark > 0 ? st.Substring(0, lowMark) + "}" : st;
            if (head.IndexOf("\"ready\":true", StringComparison.Ordinal) < 0) return null;
            double retailValue = 0;
            List<ProdLite> pl = _prodList;
            if (pl == null) return null;
            const int step = 3000;
            // Retail value is shop plus warehouse stock times price. It is summed in batches of
            // 3000 under _prodIdxLock, and between batches the lock is released and the thread
            // yields. For example, 7000 products run as batches of 3000, 3000 and 1000.
            for (int start = 0; start < pl.Count; )
            {
                int end = start + step; bool more;
                lock (_prodIdxLock)
                {
                    for (; start < end && start < pl.Count; start++)
                    {
                        ProdLite p = pl[start];
                        if (p != null) retailValue += (p.StockShop + p.StockWh) * p.Price;
                    }
                    more = start < pl.Count;
                }
                if (!more) break;
                Thread.Sleep(0);
            }
            StringBuilder sb = new StringBuilder(256);
            // The report's value, n, stockout, lowN, zeroN, slowN and slowVal fields are renamed
            // in the output, and the counts are truncated to whole numbers.
            sb.Append("\"value\":").Append(OfficeMoney(RptNum(ShopTicketSync.JsonBare(head, "value"))));
            sb.Append(",\"retailValue\":").Append(OfficeMoney(retailValue));
            sb.Append(",\"skuN\":").Append(((long)RptNum(ShopTicketSync.JsonBare(head, "n"))).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"outN\":").Append(((long)RptNum(ShopTicketSync.JsonBare(head, "stockout"))).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"lowN\":").Append(((long)RptNum(ShopTicketSync.JsonBare(head, "lowN"))).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"zeroN\":").Append(((long)RptNum(ShopTicketSync.JsonBare(head, "zeroN"))).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"slowN\":").Append(((long)RptNum(ShopTicketSync.JsonBare(head, "slowN"))).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"slowValue\":").Append(OfficeMoney(RptNum(ShopTicketSync.JsonBare(head, "slowVal"))));
            return sb.ToString();
        }

        /// <summary>销售文件签名 = 文件长度 + "|" + 最后写入时间(UTC Ticks);取不到返回空串。</summary>
        private string Office15SalesSig()
        {
            try
            {
                string p = SalesFile();
                if (string.IsNullOrEmpty(p)) return "";
                FileInfo fi = new FileInfo(p);
                if (!fi.Exists) return "";
                return fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        /// <summary>
        /// 销售文件轻量节拍:每 15 分钟看文件尺寸+时间,
        /// 变了且当前未过收市时刻才推;服务启动先记签名不推。
        /// </summary>
        private bool Office15Due(bool boot, long now, int nowMin)
        {
            // The first call (at boot or while unarmed) arms the tick and records the signature
            // without pushing. After that, the method returns false until the tick is due, and
            // each due check re-arms the tick even if nothing is pushed.
            long at = Interlocked.Read(ref _office15At);
            if (boot || at <= 0)
            {
                Interlocked.Exchange(ref _office15At, now + Office15Ms);
                _office15Sig = Office15SalesSig();
                return false;
            }
            if (now < at) return false;
            Interlocked.Exchange(ref _office15At, now + Office15Ms);
            // 收市之后不再推
            if (nowMin > _officeCloseMin) return false;
            string sig = Office15SalesSig();
            // A missing file gives an empty signature, which never triggers a push.
            if (sig.Length == 0 || string.Equals(sig, _office15Sig, StringComparison.Ordinal)) return false;
            _office15Sig = sig;
            return true;
        }

        /// <summary>刚推过 all,把 15 分钟节拍和销售文件签名一起重置。</summary>
        private void Office15Pushed(long now)
        {
            // Re-arming the tick and storing the current signature here keeps the next tick from
            // pushing the same sales file again.
            Interlocked.Exchange(ref _office15At, now + Office15Ms);
        _office15Sig = Office15SalesSig();
    }

    /// <summary>下一次 15 分钟节拍的时刻(毫秒)。</summary>
    private long Office15NextAt()
    {
        // A value of 0 or less means the tick has not been armed yet.
        return Interlocked.Read(ref _office15At);
    }

    /// <summary>停止类错误是否到了重试时间:
    ///  - need_pos_code / pos_code_read 且现已有 POS 码:立即重试
    ///  - 从未试过:立即重试
    ///  - 开机时距上次尝试超过 60 秒:重试
    ///  - 其余按 OfficeExpiredRetryMs 节流</summary>
    private bool OfficeStopRetryDue(OfficePosState s, bool boot)
    {
        // Returns false for any error that is not a stopping one. A negative gap (the clock went
        // backwards) always allows a retry. At boot, a last try more than 60 s ago, for example 90
        // s, retries at once.
        if (s == null) return false;
        string lastErr = s.LastError ?? "";
        if (!OfficeErrStops(lastErr)) return false;
        if ((lastErr == "need_pos_code" || lastErr == "pos_code_read") && !string.IsNullOrEmpty(s.PosCode)) return true;
        if (s.LastTry <= 0) return true;
        long gap = OfficeUnixMs() - s.LastTry;
        if (boot && (gap < 0 || gap > 60000)) return true;
        return gap < 0 || gap >= OfficeExpiredRetryMs;
    }

    private string OfficeInfoJsonPart(bool paired)
    {
        if (!paired) return "";
        // Writes nothing when not paired. Slave hubs and errors that are not stopping ones send an
        // empty string. The leading comma lets this be appended after other fields.
        string e = _officeErrNow ?? "";
        if (HubKind() == "slave" || !HttpHost.OfficeErrStops(e)) e = "";
        return ",\"officeErr\":" + JsonQuote(e);
    }

    /// <summary>更新 _officeErrNow:状态读失败时保持不变;
    /// 已配对但缺 POS 码时按码是否读坏记为 pos_code_read 或 need_pos_code。</summary>
    private void OfficeNoteState(OfficePosState s)
    {
        // When Code or Company is missing, the error is cleared to "". A stored LastError takes
        // precedence over the POS-code checks.
        if (s == null || s.ReadFailed) return;
        string e = "";
        if (!string.IsNullOrEmpty(s.Code) && !string.IsNullOrEmpty(s.Company))
        {
            e = s.LastError ?? "";
            if (e.Length == 0 && string.IsNullOrEmpty(s.PosCode))
                e = s.PosCodeBad ? "pos_code_read" : "need_pos_code";
        }
        _officeErrNow = e;
    }

    private void OfficeLogPush(int r, string err, int status, List<string> days, bool quick, long ms, bool stock)
    {
        // Forwards to the fuller overload with "" in the fourth argument.
        OfficeLogPush(r, err, status, "", days, quick, ms, stock);
    }
}
}
