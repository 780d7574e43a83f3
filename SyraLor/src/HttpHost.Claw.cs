/*
 * Handles the requests for machine stock, a points-and-coin customer ledger and a revisioned pack
 * configuration. All of them read and change shared in-memory state (_clawLoc, _clawMachines,
 * _clawDocs, _clawLed, _clawCfg). Most handlers first check the request uid for a repeat, then
 * validate the input, change product stock through ClawStockAdd, and only then append ledger rows
 * and a document and build a JSON reply. A customer's balance is never stored: it is the sum of
 * that customer's ledger rows. For points, ClawLotsLocked replays the ledger as first-in-first-out
 * lots, so ClawExpireLocked can write expiry rows before any point balance is read. The Locked
 * methods take no lock of their own, except for the product index lock in ClawStateLocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Collects the product ids tied to machine mid, in order. First come the products whose
        /// per-machine entry in _clawLoc has mid as a key. Then come the non-empty string ids in
        /// the machine's items list. An id is never added twice.
        /// </summary>
        List<string> ClawMachinePids(string mid)
        {
            List<string> outIds = new List<string>();
            foreach (KeyValuePair<string, object> kv in _clawLoc)
            {
                Dictionary<string, object> per = kv.Value as Dictionary<string, object>;
                if (per != null && per.ContainsKey(mid))
                {
                    if (!outIds.Contains(kv.Key)) outIds.Add(kv.Key);
                }
            }
            foreach (object o in CL(ClawMachine(mid), "items"))
            {
                string id = o as string ?? "";
                if (id.Length > 0 && !outIds.Contains(id)) outIds.Add(id);
            }
            return outIds;
        }

        /// <summary>
        /// Takes qty units of one product out of machine mid. It lowers both product stock and the
        /// machine's location count, then records a JP document with src "manual" and zero coins.
        /// </summary>
        HttpRes ClawPrizeLocked(Dictionary<string, object> body)
        {
            HttpRes dup = ClawDupReply(CS(body, "uid"));
            if (dup != null) return dup;
            string mid = CS(body, "mid");
            if (ClawMachine(mid) == null) return ClawErr("no_machine", null);
            ClawP p = ClawProd(CS(body, "pid"), CS(body, "bc"));
            if (p == null) return ClawErr("no_prod", null);
            // The quantity is rounded and raised to at least 1. Math.Round rounds halves to even,
            // so 2.5 becomes 2, 2.6 becomes 3, and 0 or any negative value becomes 1.
            double qty = Math.Max(1, Math.Round(CN(body, "qty")));
            double have = ClawLocQty(p.Id, mid);
            // The 0.0001 margin keeps floating-point noise in the stored count from rejecting a
            // request for exactly what the machine holds.
            if (qty > have + 0.0001)
                return ClawErr("short", ",\"have\":" + have.ToString("R", CultureInfo.InvariantCulture)
                    + ",\"name\":" + PrinterBridge.JsonQuote(p.Name));
            string err;
            // Each row passed to ClawStockAdd is id, barcode and a signed delta as an invariant
            // string. A negative delta removes stock.
            if (!ClawStockAdd(new List<string[]> {
                new string[] { p.Id, p.Bc, (-qty).ToString("R", CultureInfo.InvariantCulture) } }, out err))
                return ClawErr(err, null);
            // The location count is lowered and saved only after the stock change succeeded. If
            // ClawStockAdd fails, the machine count is left as it was.
            ClawLocSet(p.Id, mid, have - qty);
            ClawSaveLocLocked();
            Dictionary<string, object> d = ClawNewDoc("JP", body);
            d["src"] = "manual"; d["mid"] = mid; d["coins"] = 0.0;
            d["lines"] = new List<object> { ClawLine(p, qty) };
            d["qty"] = qty;
            // The cost is qty times the unit cost, rounded by ClawR2. For example, 3 units at
            // 1.234 give ClawR2(3.702).
            d["cost"] = ClawR2(qty * p.Cost);
            ClawAddDocLocked(d);
            return Json(200, "{\"ok\":true,\"doc\":" + ClawJ(d) + "}");
        }

        // ---------------- 反包汇率后台配置 ----------------
        Dictionary<string, object> ClawCfgInner()
        {
            // Returns the live dictionary stored under "cfg" in _clawCfg, creating it if absent.
            // Missing defaults are filled in place, so every caller sees and serializes the same
            // object. These defaults go to disk only when ClawCfgPostLocked next writes cfg.json.
            Dictionary<string, object> cfg = MiniJson.Get(_clawCfg, "cfg") as Dictionary<string, object>;
            if (cfg == null) { cfg = new Dictionary<string, object>(); _clawCfg["cfg"] = cfg; }
            if (!(MiniJson.Get(cfg, "packs") is List<object>))
            {
                List<object> packs = new List<object>();
                // Each row is euro amount, coins and bonus. The id becomes "p" plus the euro
                // amount, so the third row gets id "p10", 10 coins and bonus 3.
                double[][] init = new double[][] {
                    new double[]{1, 1, 0}, new double[]{5, 5, 1},
                    new double[]{10, 10, 3}, new double[]{20, 20, 8}, new double[]{50, 50, 25} };
                foreach (double[] pk in init)
                {
                    Dictionary<string, object> e = new Dictionary<string, object>();
                    e["id"] = "p" + pk[0].ToString(CultureInfo.InvariantCulture);
                    e["eur"] = pk[0]; e["coins"] = pk[1]; e["bonus"] = pk[2];
                    packs.Add(e);
                }
                cfg["packs"] = packs;
            }
            // Only the presence of a key is checked. A stored null or wrongly typed value stays as
            // it is.
            if (!cfg.ContainsKey("ppe")) cfg["ppe"] = 5.0;
            if (!cfg.ContainsKey("ptVal")) cfg["ptVal"] = 0.01;
            if (!cfg.ContainsKey("prodPts")) cfg["prodPts"] = false;
            if (!cfg.ContainsKey("expM")) cfg["expM"] = 12.0;
            if (!cfg.ContainsKey("rateG")) cfg["rateG"] = 20.0;
            if (!cfg.ContainsKey("rateR")) cfg["rateR"] = 30.0;
            if (!cfg.ContainsKey("reDef")) cfg["reDef"] = 60.0;
            if (!(MiniJson.Get(cfg, "gifts") is Dictionary<string, object>)) cfg["gifts"] = new Dictionary<string, object>();
            return cfg;
        }

        /// <summary>
        /// Replaces the whole inner config under an optimistic revision check. The caller's rev
        /// must be within 0.5 of the stored one, so 3 matches 3.0 parsed from JSON. On a match, the
        /// submitted cfg is stored as-is with rev + 1.
        /// </summary>
        HttpRes ClawCfgPostLocked(Dictionary<string, object> body)
        {
            Dictionary<string, object> inn = MiniJson.Get(body, "cfg") as Dictionary<string, object>;
            if (inn == null) return Json(400, "{\"ok\":false,\"error\":\"bad_cfg\"}");
            double rev = CN(_clawCfg, "rev");
            // This is called before the revision check, so a 409 reply already carries the current
            // config with its defaults filled.
            Dictionary<string, object> inner = ClawCfgInner();
            // On a mismatch the reply holds the stored rev and config, which the client can use to
            // reload before posting again.
            if (Math.Abs(CN(body, "rev") - rev) > 0.5)
                return Json(409, "{\"ok\":false,\"error\":\"rev\",\"rev\":"
                    + rev.ToString("R", CultureInfo.InvariantCulture) + ",\"cfg\":" + ClawJ(inner) + "}");
            if (!(MiniJson.Get(inn, "packs") is List<object>) || CL(inn, "packs").Count == 0)
                return ClawErr("need_packs", null);
            Dictionary<string, object> nw = new Dictionary<string, object>();
            nw["rev"] = rev + 1.0; nw["cfg"] = inn;
            // The file is written before _clawCfg is swapped. A failed write returns 503 and
            // leaves the old config in memory.
            if (!ClawWriteObj("cfg.json", nw)) return Json(503, "{\"ok\":false,\"error\":\"write\"}");
            _clawCfg = nw;
            // ClawCfgInner runs on the new object, so any default missing from the submitted cfg
            // is filled and included in the reply.
            return Json(200, "{\"ok\":true,\"rev\":" + (rev + 1.0).ToString("R", CultureInfo.InvariantCulture)
                + ",\"cfg\":" + ClawJ(ClawCfgInner()) + "}");
        }

        string ClawExpAt(DateTime from)
        {
            // The cast truncates expM and Math.Max raises it to at least 1 month: 12.9 gives 12,
            // and 0 or a negative value gives 1.
            int months = (int)Math.Max(1, CN(ClawCfgInner(), "expM"));
            // The fixed sortable format lets expiry times be compared with string.CompareOrdinal
            // elsewhere in this file.
            return from.AddMonths(months).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds one ledger row. d is the signed amount for kind k ("pt" or "coin" in this file).
        /// Only a positive "pt" row gets an exp stamp; negative rows instead use up earlier lots
        /// when the ledger is replayed.
        /// </summary>
        Dictionary<string, object> ClawLed(string uid, string cust, string k, double d, string why, string reff, string by)
        {
            Dictionary<string, object> e = new Dictionary<string, object>();
            DateTime now = DateTime.Now;
            e["uid"] = uid; e["cust"] = cust; e["k"] = k; e["d"] = d; e["why"] = why;
            e["ref"] = reff == null ? "" : reff;
            e["at"] = now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            e["by"] = ClawClip(by, 60);
            if (k == "pt" && d > 0) e["exp"] = ClawExpAt(now);
            return e;
        }

        /// <summary>客户 k 余额（过期分批结转：每笔积分记一条到期时间，余额=未过期合计）</summary>
        double ClawBalLocked(string cust, string k)
        {
            // For points, expired lots are written off with new ledger rows before summing, so the
            // sum leaves out expired points.
            if (k == "pt") ClawExpireLocked(cust);
            double s = 0;
            foreach (Dictionary<string, object> r in _clawLed)
                if (CS(r, "cust") == cust && CS(r, "k") == k) s += CN(r, "d");
            return Math.Round(s, 2);
        }

        /// <summary>积分批次（先进先出冲减）</summary>
        List<ClawLot> ClawLotsLocked(string cust)
        {
            // Replays the customer's point rows in ledger order, so the result depends on _clawLed
            // keeping append order. A positive row opens a lot. A negative row, including an
            // expiry row, uses up the oldest lots first. For example, +100 (lot A), +50 (lot B),
            // then -120 leaves A at 0 and B at 30. A debit larger than all open lots leaves the
            // excess unapplied.
            List<ClawLot> lots = new List<ClawLot>();
            foreach (Dictionary<string, object> r in _clawLed)
            {
                if (CS(r, "cust") != cust || CS(r, "k") != "pt") continue;
                double d = CN(r, "d");
                if (d > 0)
                {
                    ClawLot lot = new ClawLot();
                    lot.Uid = CS(r, "uid"); lot.Rem = d; lot.Exp = CS(r, "exp");
                    lots.Add(lot);
                }
                else
                {
                    double left = -d;
                    foreach (ClawLot lot in lots)
                    {
                        if (left <= 0) break;
                        double take = Math.Min(lot.Rem, left);
                        lot.Rem -= take; left -= take;
                    }
                }
            }
            return lots;
        }

        /// <summary>
        /// Writes off the remainder of every lot whose exp is at or before now. The comparison is
        /// ordinal because both strings share the same format. After the write-off, a later replay
        /// sees that lot at 0, so the same lot is not expired twice.
        /// </summary>
        void ClawExpireLocked(string cust)
        {
            string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            foreach (ClawLot lot in ClawLotsLocked(cust))
            {
                if (lot.Rem <= 0.0001 || lot.Exp.Length == 0 || string.CompareOrdinal(lot.Exp, now) > 0) continue;
                // The row's uid and reference point back to the lot's own uid. It is stamped with
                // the lot's expiry time rather than the current time.
                Dictionary<string, object> e = ClawLed("exp-" + lot.Uid, cust, "pt", -lot.Rem, "exp", lot.Uid, "");
                e["at"] = lot.Exp;
                ClawAddLedLocked(e);
            }
        }

        // ---------------- 反包：购买售币 ----------------
        HttpRes ClawCoinSaleLocked(Dictionary<string, object> body)
        {
            // Records a coin sale as a CS document. Points and an account deposit are booked only
            // when a customer id is given.
            HttpRes dup = ClawDupReply(CS(body, "uid")); if (dup != null) return dup;
            Dictionary<string, object> inner = ClawCfgInner();
            Dictionary<string, object> d = ClawNewDoc("CS", body);
            double eur = ClawR2(CN(body, "eur"));
            double coins = Math.Round(CN(body, "coins"));
            double bonus = Math.Round(CN(body, "bonus"));
            double normalEur = ClawR2(CN(body, "normalEur"));
            string cust = ClawClip(CS(body, "cust"), 40);
            // "acct" is honoured only with a customer. Without one, the coins are treated as
            // handed over at once and no coin row is written.
            string give = CS(body, "give") == "acct" && cust.Length > 0 ? "acct" : "now";
            d["ticket"] = ClawClip(CS(body, "ticket"), 40);
            d["eur"] = eur; d["coins"] = coins; d["bonus"] = bonus; d["normalEur"] = normalEur;
            d["cust"] = cust; d["custName"] = ClawClip(CS(body, "custName"), 80);
            d["give"] = give; d["pay"] = ClawClip(CS(body, "pay"), 30);
            string saleAt = CS(body, "saleAt");
            // A saleAt of at least 10 characters overrides the document time, clipped to 19
            // characters. Its yyyy-MM-dd prefix becomes the yyyyMMdd day key.
            if (saleAt.Length >= 10) { d["at"] = ClawClip(saleAt, 19); d["day"] = saleAt.Substring(0, 10).Replace("-", ""); }
            double pts = 0;
            if (cust.Length > 0)
            {
                bool pp = MiniJson.Get(inner, "prodPts") is bool && (bool)MiniJson.Get(inner, "prodPts");
                // Points are the floor of (eur, plus normalEur when prodPts is true) times ppe.
                // With eur 2.99 and ppe 5 this gives floor(14.95) = 14. The 0.0001 keeps a product
                // like 10.9999999 from dropping to 10.
                pts = Math.Floor((eur + (pp ? normalEur : 0)) * CN(inner, "ppe") + 0.0001);
                // The point and coin rows use the request uid plus "-pt" or "-coin", so the two
                // rows from one sale have different uids.
                if (pts > 0) ClawAddLedLocked(ClawLed(CS(body, "uid") + "-pt", cust, "pt", pts, "buy", CS(d, "ticket"), CS(body, "by")));
                if (give == "acct" && coins > 0)
                    ClawAddLedLocked(ClawLed(CS(body, "uid") + "-coin", cust, "coin", coins, "dep", CS(d, "ticket"), CS(body, "by")));
            }
            d["pts"] = pts; ClawAddDocLocked(d);
            return Json(200, "{\"ok\":true,\"doc\":" + ClawJ(d) + ",\"pts\":"
                + ClawBalLocked(cust, "pt").ToString("R", CultureInfo.InvariantCulture) + "}");
        }

        // ---------------- 反包：账户币取币 ----------------
        HttpRes ClawTakeLocked(Dictionary<string, object> body)
        {
            // Withdraws coins from a customer's coin account. The rounded quantity must be
            // positive and no more than the current coin balance.
            HttpRes dup = ClawDupReply(CS(body, "uid")); if (dup != null) return dup;
            string cust = CS(body, "cust");
            double qty = Math.Round(CN(body, "qty"));
            if (cust.Length == 0 || qty <= 0) return ClawErr("bad_qty", null);
            double bal = ClawBalLocked(cust, "coin");
            if (qty > bal + 0.0001)
                return ClawErr("short_coin", ",\"have\":" + bal.ToString("R", CultureInfo.InvariantCulture));
            Dictionary<string, object> d = ClawNewDoc("CT", body);
            d["cust"] = cust; d["custName"] = ClawClip(CS(body, "custName"), 80);
            d["coins"] = qty;
            ClawAddLedLocked(ClawLed(CS(body, "uid"), cust, "coin", -qty, "take", CS(d, "no"), CS(body, "by")));
            ClawAddDocLocked(d);
            // The remaining balance is worked out from the balance read earlier instead of being
            // read again.
            return Json(200, "{\"ok\":true,\"doc\":" + ClawJ(d) + ",\"coins\":"
                + (bal - qty).ToString("R", CultureInfo.InvariantCulture) + "}");
        }

        // ---------------- 反包：积分兑换单 / 作废 / 回收 / 调整 / 客户 / 状态 ----------------
        HttpRes ClawCjLocked(Dictionary<string, object> body)
        {
            // Redeems gift products for points. Every line is checked first, and any failure
            // returns before stock or the ledger changes. The stock for all lines is then removed
            // in one ClawStockAdd call, followed by a single point debit.
            HttpRes dup = ClawDupReply(CS(body, "uid")); if (dup != null) return dup;
            string cust = CS(body, "cust");
            if (cust.Length == 0) return ClawErr("need_cust", null);
            Dictionary<string, object> gifts = MiniJson.Get(ClawCfgInner(), "gifts") as Dictionary<string, object>;
            List<object> outLines = new List<object>();
            List<string[]> subs = new List<string[]>();
            double need = 0;
            foreach (object lo in CL(body, "lines"))
            {
                Dictionary<string, object> l = lo as Dictionary<string, object>;
                double qty = Math.Round(CN(l, "qty"));
                if (l == null || qty <= 0) continue;
                ClawP p = ClawProd(CS(l, "pid"), CS(l, "bc"));
                if (p == null) return ClawErr("no_prod", null);
                // A product counts as a gift only if the gifts map gives it a positive point price
                // under its id.
                double pts = CN(gifts, p.Id);
                if (pts <= 0) return ClawErr("not_gift", ",\"name\":" + PrinterBridge.JsonQuote(p.Name));
                // Units counted as sitting in machines (ClawLocSum) are taken out of stock before
                // checking availability.
                double avail = p.Stock - ClawLocSum(p.Id);
                if (qty > avail + 0.0001) return ClawErr("short", ",\"name\":" + PrinterBridge.JsonQuote(p.Name)
                        + ",\"have\":" + Math.Max(0, avail).ToString("R", CultureInfo.InvariantCulture));
                Dictionary<string, object> ln = ClawLine(p, qty);
                // need adds points times quantity per line. For example, 2 units at 200 and 1 unit
                // at 50 need 450 points.
                ln["pts"] = pts; outLines.Add(ln); need += pts * qty;
                subs.Add(new string[] { p.Id, p.Bc, (-qty).ToString("R", CultureInfo.InvariantCulture) });
            }
            if (outLines.Count == 0) return ClawErr("empty", null);
            double have = ClawBalLocked(cust, "pt");
            if (need > have + 0.0001) return ClawErr("short_pts", ",\"have\":" + have.ToString("R", CultureInfo.InvariantCulture)
                    + ",\"need\":" + need.ToString("R", CultureInfo.InvariantCulture));
            string err;
            if (!ClawStockAdd(subs, out err)) return ClawErr(err, null);
            Dictionary<string, object> d = ClawNewDoc("CJ", body);
            d["cust"] = cust; d["custName"] = ClawClip(CS(body, "custName"), 80);
            d["lines"] = outLines; d["pts"] = need;
            ClawAddLedLocked(ClawLed(CS(body, "uid"), cust, "pt", -need, "cj", CS(d, "no"), CS(body, "by")));
            ClawAddDocLocked(d);
            return Json(200, "{\"ok\":true,\"doc\":" + ClawJ(d) + ",\"pts\":"
                + (have - need).ToString("R", CultureInfo.InvariantCulture) + "}");
        }

        /// <summary>
        /// Voids a CJ document on the same day it was made, judged by its day key against today's
        /// yyyyMMdd. It returns every line's quantity to stock and credits the points back.
        /// </summary>
        HttpRes ClawCjVoidLocked(Dictionary<string, object> body)
        {
            HttpRes dup = ClawDupReply(CS(body, "uid")); if (dup != null) return dup;
            Dictionary<string, object> orig;
            if (!_clawDocByUid.TryGetValue(CS(body, "orig"), out orig) || CS(orig, "t") != "CJ")
                return ClawErr("no_doc", null);
            if (ClawVoid(orig)) return ClawErr("already_void", null);
            if (CS(orig, "day") != DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
                return ClawErr("not_today", null);
            List<string[]> subs = new List<string[]>();
            foreach (object lo in CL(orig, "lines"))
            {
                Dictionary<string, object> l = lo as Dictionary<string, object>;
                subs.Add(new string[] { CS(l, "pid"), CS(l, "bc"), CN(l, "qty").ToString("R", CultureInfo.InvariantCulture) });
            }
            string err;
            if (!ClawStockAdd(subs, out err)) return ClawErr(err, null);
            // The refund is a new positive point row, so ClawLed gives it a fresh expiry counted
            // from now.
            ClawAddLedLocked(ClawLed(CS(body, "uid"), CS(orig, "cust"), "pt", CN(orig, "pts"), "cjv", CS(orig, "no"), CS(body, "by")));
            ClawSetDocLocked(orig, "void", true);
            ClawSetDocLocked(orig, "voidBy", ClawClip(CS(body, "by"), 60));
            return Json(200, "{\"ok\":true,\"doc\":" + ClawJ(orig) + "}");
        }

        /// <summary>
        /// Takes items back into stock and credits points for them as an RE document.
        /// </summary>
        HttpRes ClawReLocked(Dictionary<string, object> body)
        {
            HttpRes dup = ClawDupReply(CS(body, "uid")); if (dup != null) return dup;
            string cust = CS(body, "cust");
            if (cust.Length == 0) return ClawErr("need_cust", null);
            double defPts = CN(ClawCfgInner(), "reDef");
            List<object> outLines = new List<object>();
            List<string[]> subs = new List<string[]>();
            double pts = 0;
            foreach (object lo in CL(body, "lines"))
            {
                Dictionary<string, object> l = lo as Dictionary<string, object>;
                double qty = Math.Round(CN(l, "qty"));
                if (l == null || qty <= 0) continue;
                ClawP p = ClawProd(CS(l, "pid"), CS(l, "bc"));
                if (p == null) return ClawErr("no_prod", ",\"bc\":" + PrinterBridge.JsonQuote(CS(l, "bc")));
                // A line's own numeric pts is used if present, rounded and floored at 0. Otherwise
                // reDef applies: 3 units with no pts and reDef 60 give 180 points.
                double pp = MiniJson.Get(l, "pts") is double ? Math.Max(0, Math.Round(CN(l, "pts"))) : defPts;
                Dictionary<string, object> ln = ClawLine(p, qty); ln["pts"] = pp;
                outLines.Add(ln); pts += pp * qty;
                subs.Add(new string[] { p.Id, p.Bc, qty.ToString("R", CultureInfo.InvariantCulture) });
            }
            if (outLines.Count == 0) return ClawErr("empty", null);
            string err;
            if (!ClawStockAdd(subs, out err)) return ClawErr(err, null);
            Dictionary<string, object> d = ClawNewDoc("RE", body);
            d["cust"] = cust; d["custName"] = ClawClip(CS(body, "custName"), 80);
            d["lines"] = outLines; d["pts"] = pts;
            // Lines worth 0 points are still stocked and listed, but no ledger row is written when
            // the total is 0.
            if (pts > 0) ClawAddLedLocked(ClawLed(CS(body, "uid"), cust, "pt", pts, "re", CS(d, "no"), CS(body, "by")));
            ClawAddDocLocked(d);
            return Json(200, "{\"ok\":true,\"doc\":" + ClawJ(d) + ",\"pts\":"
                + ClawBalLocked(cust, "pt").ToString("R", CultureInfo.InvariantCulture) + "}");
        }

        /// <summary>
        /// Manually adjusts points. A repeat is detected directly in the ledger uid set, and the
        /// reply then flags dup without any document.
        /// </summary>
        HttpRes ClawAdjLocked(Dictionary<string, object> body)
        {
            if (_clawLedUids.Contains(CS(body, "uid"))) return Json(200, "{\"ok\":true,\"dup\":true}");
            string cust = CS(body, "cust");
            string why = ClawClip(CS(body, "why"), StkExtraDays);
            double d = Math.Round(CN(body, "d"));
            // The amount is rounded, and anything that rounds to 0 is rejected.
            if (cust.Length == 0 || Math.Abs(d) < 1) return ClawErr("bad_qty", null);
            if (why.Length == 0) return ClawErr("need_reason", null);
            double bal = ClawBalLocked(cust, "pt");
            if (d < 0 && -d > bal + 0.0001) return ClawErr("short_pts", ",\"have\":" + bal.ToString("R", CultureInfo.InvariantCulture));
            // The reason is stored in the row's reference field, and no document is created.
            Dictionary<string, object> row = ClawLed(CS(body, "uid"), cust, "pt", d, "adj", why, CS(body, "by"));
            ClawAddLedLocked(row);
            return Json(200, "{\"ok\":true,\"pts\":" + (bal + d).ToString("R", CultureInfo.InvariantCulture) + "}");
        }

        /// <summary>
        /// Builds a customer summary: point and coin balances, points expiring within 30 days and
        /// the earliest such expiry, visits, and the last 40 ledger rows.
        /// </summary>
        HttpRes ClawCustLocked(string cust)
        {
            cust = (cust ?? "").Trim();
            if (cust.Length == 0) return ClawErr("need_cust", null);
            // The point balance is read first, so expired lots are already written off before the
            // lots are listed below.
            double pts = ClawBalLocked(cust, "pt");
            double coins = ClawBalLocked(cust, "coin");
            DateTime now = DateTime.Now;
            string within = now.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            double expSoon = 0; string expAt = "";
            foreach (ClawLot l in ClawLotsLocked(cust))
            {
                if (l.Rem <= 0.0001 || l.Exp.Length == 0 || string.CompareOrdinal(l.Exp, within) > 0) continue;
                expSoon += l.Rem;
                if (expAt.Length == 0 || string.CompareOrdinal(l.Exp, expAt) < 0) expAt = l.Exp;
            }
            string ym = now.ToString("yyyyMM", CultureInfo.InvariantCulture);
            // visits counts distinct day keys in the current month that have a CS, CJ, RE or CT
            // document for this customer.
            HashSet<string> days = new HashSet<string>(StringComparer.Ordinal);
            foreach (Dictionary<string, object> d in _clawDocs)
            {
                string t = CS(d, "t");
                if (CS(d, "cust") != cust || (t != "CS" && t != "CJ" && t != "RE" && t != "CT")) continue;
                if (CS(d, "day").StartsWith(ym, StringComparison.Ordinal)) days.Add(CS(d, "day"));
            }
            StringBuilder led = new StringBuilder();
            int n = 0;
            // The ledger is walked from its end, so the rows are returned newest first.
            for (int i = _clawLed.Count - 1; i >= 0 && n < 40; i--)
            {
                Dictionary<string, object> r = _clawLed[i];
                if (CS(r, "cust") != cust) continue;
                if (n > 0) led.Append(',');
                led.Append(ClawJ(r)); n++;
            }
            return Json(200, "{\"ok\":true,\"cust\":" + PrinterBridge.JsonQuote(cust)
                + ",\"pts\":" + pts.ToString("R", CultureInfo.InvariantCulture)
                + ",\"coins\":" + coins.ToString("R", CultureInfo.InvariantCulture)
                + ",\"expSoon\":" + expSoon.ToString("R", CultureInfo.InvariantCulture)
                + ",\"expAt\":" + PrinterBridge.JsonQuote(expAt)
                + ",\"visits\":" + days.Count.ToString(CultureInfo.InvariantCulture)
                + ",\"led\":[" + led + "]}");
        }

        /// <summary>
        /// Builds the full client state: config, machines, locations, product details, total shop
        /// stock and units inside machines.
        /// </summary>
        HttpRes ClawStateLocked()
        {
            // Product ids come from location keys, machine items and gift keys, with duplicates
            // removed by the set. The order of the resulting JSON object is whatever the HashSet
            // yields.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            double inMach = 0;
            foreach (KeyValuePair<string, object> kv in _clawLoc)
            {
                ids.Add(kv.Key);
                // inMach adds ClawLocSum for each product in the location map.
                inMach += ClawLocSum(kv.Key);
            }
            foreach (object mo in _clawMachines)
                foreach (object io in CL(mo as Dictionary<string, object>, "items"))
                {
                    string s = io as string;
                    if (!string.IsNullOrEmpty(s)) ids.Add(s);
                }
            Dictionary<string, object> gifts = MiniJson.Get(ClawCfgInner(), "gifts") as Dictionary<string, object>;
            foreach (string k in gifts.Keys) ids.Add(k);
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (string id in ids)
            {
                ClawP p = ClawProd(id, "");
                // Ids that ClawProd cannot resolve are left out of prods.
                if (p == null) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(PrinterBridge.JsonQuote(id)).Append(":{\"n\":").Append(PrinterBridge.JsonQuote(p.Name))
                  .Append(",\"z\":").Append(PrinterBridge.JsonQuote(p.NameZh))
                  .Append(",\"bc\":").Append(PrinterBridge.JsonQuote(p.Bc))
                  .Append(",\"c\":").Append(ClawR2(p.Cost).ToString("R", CultureInfo.InvariantCulture))
                  .Append(",\"p\":").Append(ClawR2(p.Price).ToString("R", CultureInfo.InvariantCulture))
                  .Append(",\"s\":").Append(p.Stock.ToString("R", CultureInfo.InvariantCulture))
                  .Append(",\"min\":").Append(p.Min.ToString("R", CultureInfo.InvariantCulture)).Append('}');
            }
            double stockAll = 0;
            // Shop stock is summed under the product index lock, skipping products marked Gone.
            // Any exception is swallowed, leaving whatever partial sum was reached.
            try
            {
                lock (_prodIdxLock)
                {
                    if (_prodById != null) foreach (ProdLite pl in _prodById.Values)
                        if (pl != null && !pl.Gone && pl.StockShop > 0) stockAll += pl.StockShop;
                }
            }
            catch { }
            return Json(200, "{\"ok\":true,\"rev\":" + _clawRev.ToString(CultureInfo.InvariantCulture)
                + ",\"cfgRev\":" + CN(_clawCfg, "rev").ToString("R", CultureInfo.InvariantCulture)
                + ",\"cfg\":" + ClawJ(ClawCfgInner())
                + ",\"machines\":" + ClawJ(_clawMachines)
                + ",\"loc\":" + ClawJ(_clawLoc)
                + ",\"prods\":{" + sb + "}"
                + ",\"stockAll\":" + stockAll.ToString("R", CultureInfo.InvariantCulture)
                + ",\"inMach\":" + inMach.ToString("R", CultureInfo.InvariantCulture)
                + ",\"today\":" + PrinterBridge.JsonQuote(DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)) + "}");
        }

        /// <summary>售币单期间均（元/币）；期间无售币单返回 1</summary>
        double ClawAvgCoinLocked(string from, string to)
        {
            // from and to are inclusive yyyyMMdd keys compared as strings against each CS
            // document's day. For example, 100 euros over 120 coins gives about 0.8333. Returns 1
            // when the period has no coins.
            double tEur = 0, tCoin = 0;
            foreach (Dictionary<string, object> d in _clawDocs)
            {
                if (CS(d, "t") != "CS") continue;
                string day = CS(d, "day");
                if (string.CompareOrdinal(day, from) < 0 || string.CompareOrdinal(day, to) > 0) continue;
                tEur += CN(d, "eur"); tCoin += CN(d, "coins");
            }
            return tCoin > 0 ? tEur / tCoin : 1;
        }

        /// <summary>
        /// Only a stored boolean true counts as void. A missing key or any other value type reads
        /// as not void.
        /// </summary>
        static bool ClawVoid(Dictionary<string, object> d)
        {
            object v = MiniJson.Get(d, "void");
            return v is bool && (bool)v;
        }
    }
}
