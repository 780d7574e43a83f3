/*
 * Keeps per-barcode stock ledgers for products that carry more than one barcode, plus helpers that
 * retarget or merge product rows held as key-to-raw-JSON dictionaries. Each ledger (CodeAlloc)
 * holds shop quantities in S and warehouse quantities in W, keyed by barcode, with the main
 * barcode first. Stock operations, sales and row upserts run under the caller's lock. Each fetches
 * or creates the ledger, normalises it to the product's book totals, applies its per-code changes,
 * then aligns the sums back to StockShop and StockWh. A deduction that has to come from other
 * codes marks the codes as estimated and, in the stock and sale paths, writes a borrow note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.IO.Compression;
using System.ServiceProcess;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 「用」侧的帳就地换成「留」側一條的模样，手動改過的名稱/價格/短碼不動。
        private static void PmRetarget(Dictionary<string, string> g, MergeInto k, string fromBc) {
            // Values in g are raw JSON fragments, so strings go through JsonQuoteStr and numbers
            // through NumInv, while CodesJson is inserted as it is. Identity, stock and codes are
            // overwritten every time; name, price and short code are overwritten only when their
            // *Edited flag is not true.
            g["productId"] = k.Id.ToString(CultureInfo.InvariantCulture);
            if (k.Uid.Length > 0) g["uid"] = JsonQuoteStr(k.Uid);
            g["barcode"] = JsonQuoteStr(k.Barcode);
            g["currentStock"] = NumInv(k.Shop);
            g["stockWarehouse"] = NumInv(k.Wh);
            g["codes"] = k.CodesJson;
            g["mergedFrom"] = JsonQuoteStr(fromBc); // 會被侧边再合併時傳遞用
            if (!PmTrue(g, "nameEdited")) {
                g["name"] = JsonQuoteStr(k.Name); g["nameZh"] = JsonQuoteStr(k.NameZh);
                // nameEs is rewritten only when the row already has it, and it gets the kept
                // product's Name, so rows without a Spanish name do not gain the key.
                if (g.ContainsKey("nameEs")) g["nameEs"] = JsonQuoteStr(k.Name);
            }
            if (!PmTrue(g, "priceEdited")) {
                g["price"] = NumInv(k.Price); g["cost"] = NumInv(k.Cost);
                if (g.ContainsKey("oldPrice")) g["oldPrice"] = NumInv(k.Price);
                if (g.ContainsKey("oldCost")) g["oldCost"] = NumInv(k.Cost);
            }
            if (!PmTrue(g, "shortEdited")) {
                // The short code is written when the kept product has one or when the row already
                // had the key, so an empty short code clears an old one without adding an empty
                // key.
                if (k.ShortCode.Length > 0 || g.ContainsKey("shortCode")) g["shortCode"] = JsonQuoteStr(k.ShortCode);
            }
            // The row now points at a single kept product, so the duplicate-barcode choice keys
            // are dropped.
            g.Remove("dupBc");
            g.Remove("dupNeedPick");
            g.Remove("dupChoices");
        }

        // 兩邊都有效的數字: 留下來的帳吸收被併帳的資料.
        //  - 留方沒有 excelQty 時, 補上併方的 excelQty / excelPo / stkJob, 並清掉 expectQty.
        //  - 併方已盤點時, arriveQty 與留方的 arriveQty 相加.
        private static void PmAbsorb(Dictionary<string, string> b, Dictionary<string, string> g) {
            // Read before b is changed, so the arriveQty decisions below use the kept row's
            // original counted state, not the true value that may be written at the end.
            bool haveMine = PmTrue(b, "counted");
            if (!PmHasExcel(b) && PmHasExcel(g)) {
                b["excelQty"] = g["excelQty"];
                string po = HeldStkStr(g, "excelPo").Trim();
                if (po.Length > 0) b["excelPo"] = JsonQuoteStr(po);
                string gj = HeldStkStr(g, "stkJob").Trim();
                if (HeldStkStr(b, "stkJob").Trim().Length == 0 && gj.Length > 0) b["stkJob"] = JsonQuoteStr(gj);
                b.Remove("expectQty");
                if (PmTrue(g, "stockKnown")) b["stockKnown"] = "true";
                // An uncounted kept row takes the merged row's arriveQty outright; a counted one
                // keeps its own and is summed below instead.
                if (!haveMine) b["arriveQty"] = NumInv(PmNum(g, "arriveQty"));
            }
            if (PmTrue(g, "counted")) {
                // Example: keep counted with arriveQty 3 and merged counted with 4.6 gives 3 + 5 =
                // 8; if keep was not counted, the base is 0 and the result is just 5.
                double baseKeep = haveMine ? Math.Round(PmNum(b, "arriveQty")) : 0; // union with keep's unsubmitted batch
                b["arriveQty"] = NumInv(baseKeep + Math.Round(PmNum(g, "arriveQty")));
                b["counted"] = "true";
            }
        }

        // map 內各鍵轉 JSON; codes 裡的鍵依序排在前面, 空值略過.
        private static string NameMapJson(Dictionary<string, string> m, List<string> codes) {
            StringBuilder sb = new StringBuilder("{");
            bool first = true;
            if (m != null) {
                List<string> keys = new List<string>();
                // Keys listed in codes come first, in codes order. The foreach then adds the
                // remaining map keys only when codes is null. Example: m {B:"x", Z:"y"} with codes
                // [A, B] gives {"B":"x"}; with codes null both keys appear in map order.
                if (codes != null) for (int k = 0; k < codes.Count; k++) if (m.ContainsKey(codes[k])) keys.Add(codes[k]);
                foreach (KeyValuePair<string, string> kv in m)
                    if (CodeIn(keys, kv.Key) == null && (codes == null || CodeIn(codes, kv.Key) != null)) keys.Add(kv.Key); // codes given: keys no longer in codes are dropped
                for (int i = 0; i < keys.Count; i++) {
                    string s;
                    // Pairs with null or empty values are skipped, and the comma is written only
                    // before a pair that follows one already emitted, so skipped keys leave no
                    // stray commas.
                    if (m.TryGetValue(keys[i], out s) && !string.IsNullOrEmpty(s)) {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(JsonQuoteStr(keys[i])).Append(':').Append(JsonQuoteStr(s));
                    }
                }
            }
            return sb.Append('}').ToString();
        }

        // 只取 codes 內的合法鍵寫進 m; 名稱最多 60 字, 空名稱即刪除.
        private static void NameAdopt(Dictionary<string, string> m, Dictionary<string, object> src, List<string> codes) {
            foreach (KeyValuePair<string, object> kv in src) {
                // CodeIn returns the product's own spelling of the code, so the stored key follows
                // codes rather than the incoming key's case.
                string sc = CodeIn(codes, kv.Key); if (sc == null) continue;
                string nm = (Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "").Trim();
                // The limit counts UTF-16 chars, and trimming happens before the cut, so the kept
                // name has no leading or trailing blanks from the source.
                if (nm.Length > 60) nm = nm.Substring(0, 60);
                if (nm.Length == 0) m.Remove(sc); else m[sc] = nm;
            }
        }

        // === codestock: 合併碼別庫存 ===
        private string CodeStockFile() { return Path.Combine(StoreDir(), "codestock.json"); }
        private string CodeStockFixFile() { return Path.Combine(StoreDir(), "codestock-fix.jsonl"); }
        private string CodeStockMigFile() { return Path.Combine(StoreDir(), "codestock-migrate.json"); }

        /// <summary>
        /// NaN and infinities become 0, and other values are rounded to three decimals with
        /// midpoints away from zero, e.g. 1.23456 becomes 1.235. Every stored quantity in this file
        /// passes through here.
        /// </summary>
        private static double CodeR(double v) { if (double.IsNaN(v) || double.IsInfinity(v)) return 0; return Math.Round(v, 3, MidpointRounding.AwayFromZero); }

        // 所有條碼展開: 主碼在先, 附碼去重 (與 SameCode 同口徑).
        private static List<string> CodeListOf(ProdLite p) {
            // Index 0 is always the main barcode, and the rest of the file treats codes[0] as
            // main. A product with an empty main barcode yields an empty list even when it has
            // extra codes.
            List<string> list = new List<string>();
            if (p == null) return list;
            string main = (p.Barcode ?? "").Trim();
            if (main.Length == 0) return list;
            list.Add(main);
            if (p.Codes == null) return list;
            for (int i = 0; i < p.Codes.Length; i++) {
                string c = (p.Codes[i] ?? "").Trim();
                if (c.Length == 0) continue;
                bool dup = false;
                for (int j = 0; j < list.Count; j++) if (SameCode(list[j], c)) { dup = true; break; }
                if (!dup) list.Add(c);
            }
            return list;
        }

        // 多條碼商品才記碼別庫存 (已刪除或共用條碼除外).
        private static bool CodeMulti(ProdLite p) {
            if (p == null || p.Gone || p.Id <= 0 || p.Codes == null || p.Codes.Length == 0) return false;
            if (CodeShared(p)) return false; // 共用條碼不在本體上追條碼帳
            // Needs at least one extra code that differs from the main one under SameCode, so a
            // Codes array that only repeats the main barcode does not count.
            return CodeListOf(p).Count > 1;
        }

        private static string CodeIn(List<string> codes, string code) {
            if (codes == null || string.IsNullOrEmpty(code)) return null;
            string t = code.Trim();
            // Returns the list element rather than the trimmed input, so callers index maps with
            // the canonical spelling.
            for (int i = 0; i < codes.Count; i++) if (SameCode(codes[i], t)) return codes[i];
            return null;
        }

        // 行內 code 或 barcode 屬於本商品的條碼時回傳該碼, 否則 null.
        private static string CodeStockLineCode(string item, string bc, ProdLite p) {
            if (p == null || p.Codes == null || p.Codes.Length == 0 || string.IsNullOrEmpty(item)) return null;
            string c = (PrinterBridge.JsonStr(item, "code") ?? "").Trim();
            // The line's code field is accepted when it is the main barcode or one of the extra
            // codes.
            if (c.Length>0 && (SameCode(c, p.Barcode) || CodesContain(p.Codes, c))) return c;
            string bc2 = (bc ?? "").Trim();
            // The barcode field is used only when it names an extra code; a row whose barcode is
            // just the main barcode yields null, which callers treat as no hint.
            if (bc2.Length>0 && !SameCode(bc2, p.Barcode) && CodesContain(p.Codes, bc2)) return bc2;
            return null;
        }

        // locked. create: 沒有帳時以 baseTotal / baseWh 記在主碼上建立.
        private CodeAlloc CodeAllocLocked(ProdLite p, bool create, double baseTotal, double baseWh) {
            // Returns null when the feature is off, for unsaved products, and for products that no
            // longer qualify; callers must handle null.
            if (!_codeAllocOn || p == null || p.Id <= 0) return null;
            CodeAlloc a; _codeAlloc.TryGetValue(p.Id, out a);
            if (p.Gone || !CodeMulti(p)) {
                // A ledger left on a deleted or now single-code product is dropped, and a fix note
                // records the old ledger with reason gone or codes.
                if (a != null) { _codeAlloc.Remove(p.Id); CodeFixNoteLocked(p, "single", a, null, p.Gone ? "gone" : "codes"); CodeSaveSoonLocked(); }
                return null;
            }
            // A new ledger puts the whole base total and warehouse amount on the main code, with
            // negatives clamped to 0; the other codes are added as 0 by the next normalisation.
            if (a == null) {
                if (!create) return null;
                a = new CodeAlloc();
                a.Id = p.Id; a.Main = (p.Barcode ?? "").Trim();
                a.S[a.Main] = CodeR(Math.Max(0, baseTotal));
                a.W[a.Main] = CodeR(Math.Max(0, baseWh));
                _codeAlloc[p.Id] = a; CodeSaveSoonLocked();
            }
            return a;
        }

        private static double CodeSum(Dictionary<string,double> m) { double s = 0; foreach (KeyValuePair<string,double> kv in m) s += kv.Value; return CodeR(s); }

        // 依序扣庫存: first 先, 再主碼, 其餘依庫存多寡. 回傳實際扣到的量; borrowed = 有從 first 以外的碼扣.
        private static double CodeTakeOrdered(Dictionary<string,double> m, List<string> codes, string first, double need, out bool borrowed) {
            // Order is first, then main (codes[0]), then the rest by descending quantity, ties by
            // position in codes. Example: codes [M, A, B], m {M:2, A:1, B:5}, first A, need 4: A
            // gives 1, M gives 2, B gives 1, taken 4, borrowed true.
            borrowed = false; double taken = 0;
            if (need <= CodeEps) return 0;
            List<string> ord = new List<string>(codes.Count);
            if (first != null) ord.Add(first);
            if (codes.Count>0 && CodeIn(ord, codes[0])==null) ord.Add(codes[0]);
            List<string> rest = new List<string>();
            for (int i = 1; i < codes.Count; i++) if (CodeIn(ord, codes[i])==null) rest.Add(codes[i]);
            rest.Sort(delegate (string x, string y) { double vx=0, vy=0; m.TryGetValue(x, out vx); m.TryGetValue(y, out vy); int c=vy.CompareTo(vx); return c != 0 ? c : codes.IndexOf(x).CompareTo(codes.IndexOf(y)); });
            ord.AddRange(rest);
            // Codes missing from m or already empty are skipped. The result can be less than need
            // when all codes run dry, and with first null any take sets borrowed.
            for (int i = 0; i < ord.Count && need > CodeEps; i++) {
                double v; if (!m.TryGetValue(ord[i], out v) || v <= CodeEps) continue;
                double take = Math.Min(v, need);
                m[ord[i]] = CodeR(v - take); need = CodeR(need - take); taken = CodeR(taken + take);
                if (first == null || !SameCode(ord[i], first)) borrowed = true;
            }
            return taken;
        }

        // 規範化: 非本商品的碼併入主碼, 負數/非數清零, 缺的碼補 0, 再把與 target 的差額補到 hint (或主碼)
        // 或依序扣除; 最後的小誤差由主碼吸收. 回傳是否有改動.
        private static bool CodeFixMap(Dictionary<string, double> m, List<string> codes, double target, string hint, out bool borrowed) {
            borrowed = false; bool changed = false;
            if (codes == null || codes.Count == 0) return false;
            string main = codes[0];
            List<string> strays = null;
            // Keys not in codes are collected first because the dictionary cannot be changed while
            // it is enumerated.
            foreach (KeyValuePair<string, double> kv in m)
                if (CodeIn(codes, kv.Key) == null) { if (strays == null) strays = new List<string>(); strays.Add(kv.Key); }
            if (strays != null) {
                double add = 0;
                for (int i = 0; i < strays.Count; i++) { add += m[strays[i]]; m.Remove(strays[i]); }
                // Stray quantities go to the main code; a negative stray sum adds nothing.
                double mv; m.TryGetValue(main, out mv); m[main] = CodeR(mv + Math.Max(0, add)); changed = true;
            }
            for (int i = 0; i < codes.Count; i++) {
                double v;
                if (m.TryGetValue(codes[i], out v)) {
                    // Negatives, NaN and infinities become 0, other values are re-rounded, and
                    // codes missing from the map are added as 0.
                    if (v < 0 || double.IsNaN(v) || double.IsInfinity(v)) { m[codes[i]] = 0; changed = true; }
                    else { double r = CodeR(v); if (r != v) { m[codes[i]] = r; changed = true; } }
                } else { m[codes[i]] = 0; changed = true; }
            }
            double tgt = CodeR(Math.Max(0, target));
            double diff = CodeR(tgt - CodeSum(m));
            string h = hint != null ? CodeIn(codes, hint) : null;
            // Example: codes [M, A], m {M:1, A:2}, target 5, hint A: diff 2 lands on A, giving A
            // 4. With target 1 and no hint, 2 is taken: M gives 1, then A gives 1, leaving {M:0,
            // A:1}.
            if (diff > CodeEps) { string dst = h ?? main; m[dst] = CodeR(m[dst] + diff); changed = true; }
            else if (diff < -CodeEps) { bool b; CodeTakeOrdered(m, codes, h, -diff, out b); borrowed = (h != null) ? b : false; changed = true; }
            double left = CodeR(tgt - CodeSum(m));
            // A leftover of at most 0.01 from rounding goes to main, or to the largest code if
            // main would go negative. A larger leftover, for example when the codes cannot cover a
            // cut, stays as it is.
            if (Math.Abs(left) > 0 && Math.Abs(left) <= 0.01) {
                string dst = main;
                if (m[dst] + left < 0) { double best=-1; foreach (KeyValuePair<string,double> q in m) if (q.Value > best) { best=q.Value; dst=q.Key; } }
                m[dst] = CodeR(Math.Max(0, m[dst] + left)); changed = true;
            }
            return changed;
        }

        // 不指定 hint 的規範化; borrowed = 主碼以外有碼被扣少.
        private static bool CodeFixMapNoHint(Dictionary<string, double> m, List<string> codes, double target, out bool borrowed) {
            // The snapshot keeps the pre-change values, so borrowing can be found after the fact:
            // any non-main code that ended lower than before by more than CodeEps.
            Dictionary<string, double> before = new Dictionary<string, double>(m, StringComparer.OrdinalIgnoreCase);
            bool unused;
            bool chg = CodeFixMap(m, codes, target, null, out unused); // borrowed 在下面另算
            borrowed = false;
            // Nothing changed, or there is only one code, so nothing can have been borrowed.
            if (!chg || codes.Count < 2) return chg;
            for (int i = 1; i < codes.Count; i++) {
                double b0; if (!before.TryGetValue(codes[i], out b0)) b0=0;
                double now; if (!m.TryGetValue(codes[i], out now)) now=0;
                if (now < b0 - CodeEps) { borrowed = true; break; }
            }
            return chg;
        }

        // locked. 依帳面合計規範化碼別帳; 有改動回傳 true, log 時記下改動前的帳.
        private bool CodeNormLocked(ProdLite p, CodeAlloc a, double total, double wh, string hint, string why, bool log) {
            if (p == null || a == null) return false;
            List<string> codes = CodeListOf(p);
            if (codes.Count<2) return false;
            // The copies are taken only when logging, and only for the fix note's before-image.
            Dictionary<string,double> ob = log ? new Dictionary<string,double>(a.S, StringComparer.OrdinalIgnoreCase) : null;
            Dictionary<string,double> owh = log ? new Dictionary<string,double>(a.W, StringComparer.OrdinalIgnoreCase) : null;
            bool sb, wb;
            // Shop quantities use the hint when given. Warehouse quantities are always normalised
            // without one, and their borrowing (wb) never marks estimates.
            bool ch = hint != null ? CodeFixMap(a.S, codes, total, hint, out sb) : CodeFixMapNoHint(a.S, codes, total, out sb);
            bool ch2 = CodeFixMapNoHint(a.W, codes, wh, out wb);
            // The product's main barcode can change, so the ledger's Main follows codes[0] using
            // an ordinal comparison.
            bool mainChanged = !string.Equals(a.Main, codes[0], System.StringComparison.Ordinal);
            if (mainChanged) a.Main = codes[0];
            if (sb) CodeEstMarkLocked(a, codes, why);
            // A fix note is written only for real map changes, not for a bare main rename. It
            // carries the old shop and warehouse maps joined by "|".
            if (ch || ch2 || mainChanged) { CodeSaveSoonLocked(); if (log) { if (ch || ch2) CodeFixNoteLocked(p, why, null, a, MapJson(ob, codes) + "|" + MapJson(owh, codes)); } return true; }
            return false;
        }

        // 使用者操作造成的估算, 會蓋過已確認 (OkAt) 的帳.
        private static bool CodeEstByUser(string why) {
            return why == "share-off" || why == "stk-all-main";
        }

        // locked. 把所有碼標為估算; 已確認 (OkAt) 的帳只有使用者操作才重新標記.
        private void CodeEstMarkLocked(CodeAlloc a, List<string> codes, string why) {
            if (a == null) return;
            // A confirmed ledger (OkAt set) keeps its confirmation against automatic reasons such
            // as borrow or untracked. The user-driven reasons clear OkAt and then mark.
            if (!string.IsNullOrEmpty(a.OkAt)) { if (!CodeEstByUser(why)) return; a.OkAt = ""; }
            if (a.Est == null) a.Est = new List<string>();
            for (int k = 0; k < codes.Count; k++) if (CodeIn(a.Est, codes[k]) == null) a.Est.Add(codes[k]);
            // Every code is marked, not only the ones that moved, and the reason and UTC time are
            // kept for display alongside the list.
            a.EstWhy = why ?? ""; a.EstAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            CodeSaveSoonLocked();
        }

        // locked. code=null: 全部清除; 否則只清該碼的估算標記.
        private void CodeEstClearLocked(CodeAlloc a, string code) {
            if (a == null || a.Est == null || a.Est.Count == 0) return;
            // Removes every entry matching the code, walking backwards so RemoveAt does not skip
            // items. An emptied list collapses to null, which also clears the reason and time.
            if (code == null) a.Est = null; else { for (int i = a.Est.Count - 1; i >= 0; i--) if (SameCode(a.Est[i], code)) a.Est.RemoveAt(i); if (a.Est.Count == 0) a.Est = null; }
            if (a.Est == null) { a.EstWhy = ""; a.EstAt = ""; }
            CodeSaveSoonLocked();
        }

        // locked. 單碼庫存異動 (before→after) 記到 code 上; 不足時向其他碼借並標記估算.
        private void CodeStockOpLocked(ProdLite p, string code, double before, double after, string op, string uid) {
            // Steps: update the stock link, fetch or create the ledger from before, and normalise
            // to before so earlier drift is logged as untracked. Then apply the delta to the named
            // code, or to main if it is unknown, and align to p.StockShop. The caller must already
            // have set p.StockShop to the new total.
            StockLinkAfterLocked(p, before);
            if (!_codeAllocOn || p == null) return;
            CodeAlloc a = CodeAllocLocked(p, true, before, p.StockWh);
            if (a == null) return;
            List<string> codes = CodeListOf(p);
            CodeNormLocked(p, a, before, p.StockWh, null, "untracked", true);
            string c = CodeIn(codes, code) ?? codes[0];
            double delta = CodeR(after - before); bool borrowed = false; double need = 0;
            if (delta > CodeEps) { a.S[c] = CodeR(a.S[c] + delta); }
            else if (delta < -CodeEps) { need = -delta; double av=a.S[c], use=Math.Min(av, need); a.S[c]=CodeR(av-use); double rest=CodeR(need-use); if (rest>CodeEps){ bool b; CodeTakeOrdered(a.S, codes, null, rest, out b); borrowed=true; } }
            bool ok; CodeFixMap(a.S, codes, p.StockShop, c, out ok); // 對齊帳面合計
            bool ok2; CodeFixMapNoHint(a.W, codes, p.StockWh, out ok2);
            // A count clears only the counted code's estimate. stk-est marks all codes under a
            // user reason, which also drops a confirmation.
            if (op == "stk-count") CodeEstClearLocked(a, c); // 盤點: 只清這個碼的估算
            if (op == "stk-est") CodeEstMarkLocked(a, codes, "stk-all-main");
            // The borrow note records the whole decrease requested, not just the part taken from
            // other codes.
            if (borrowed) { CodeEstMarkLocked(a, codes, "borrow"); CodeBorrowNoteLocked(p, a, c, need, op, uid); }
            CodeSaveSoonLocked();
        }

        // locked. 行內 codeAdd 逐碼記帳; true = 已處理.
        private bool CodeStockStkPartsLocked(ProdLite p, string item, double before, double after, string op, string uid) {
            // The cheap text check for codeAdd comes before any parsing. false means nothing was
            // handled, so the caller falls back to the single-code path.
            if (!_codeAllocOn || p == null || string.IsNullOrEmpty(item) || item.IndexOf("\"codeAdd\"", StringComparison.Ordinal) < 0 || !CodeMulti(p)) return false;
            Dictionary<string,object> sp = WsParse(item) as Dictionary<string,object>;
            Dictionary<string,object> ca = sp != null ? WsGet(sp, "codeAdd") as Dictionary<string,object> : null;
            if (ca == null || ca.Count == 0) return false;
            List<string> codes = CodeListOf(p);
            List<KeyValuePair<string,double>> parts = new List<KeyValuePair<string,double>>();
            List<KeyValuePair<string, double>> neg = new List<KeyValuePair<string, double>>(); // 負數的 codeAdd 排在最後處理
            foreach (KeyValuePair<string,object> kv in ca) {
                // Codes not on this product, null values and values that do not convert are
                // skipped; amounts within CodeEps of zero are ignored too.
                string k = CodeIn(codes, kv.Key); if (k == null || kv.Value == null) continue;
                double v; try { v = CodeR(Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture)); } catch { continue; }
                if (v > CodeEps) parts.Add(new KeyValuePair<string,double>(k, v));
                else if (v < -CodeEps) neg.Add(new KeyValuePair<string, double>(k, v));
            }
            if (parts.Count + neg.Count == 0) return false;
            // Increases are applied before decreases, so a cut sees stock just added to its code
            // instead of borrowing first.
            parts.AddRange(neg);
            double sh = p.StockShop; double run = before;
            for (int i = 0; i < parts.Count; i++) {
                // Middle steps move by the part's amount, clamped at 0, and the last step lands
                // exactly on after. Any gap between the codeAdd sum and after minus before falls
                // on the last part. Example: before 10, after 12, {A:+3, B:-2}: A 10→13, then B
                // 13→12, only -1.
                double to = i == parts.Count - 1 ? after : Math.Max(0, CodeR(run + parts[i].Value));
                p.StockShop = to; CodeStockOpLocked(p, parts[i].Key, run, to, op, uid);
                run = to;
            }
            // p.StockShop is set per step because CodeStockOpLocked aligns to it; the caller's
            // value is restored at the end.
            p.StockShop = sh; return true;
        }

        // locked. 銷售記帳: 退貨加回該碼, 銷售先扣行上的碼, 不足時向其他碼借.
        private void CodeStockSaleLocked(ProdLite p, double before, List<string> lineCodes, List<double> qtys, string uid) {
            // Returns (negative quantities) are added back first so they can cover sales in the
            // same batch. Each sale then drains its line's code, or main for unknown codes, before
            // borrowing.
            StockLinkAfterLocked(p, before);
            if (!_codeAllocOn || p == null || lineCodes == null || qtys == null) return;
            CodeAlloc a = CodeAllocLocked(p, true, before, p.StockWh);
            if (a == null) return;
            List<string> codes = CodeListOf(p);
            CodeNormLocked(p, a, before, p.StockWh, null, "untracked", true);
            string anyMain = null;
            for (int i = 0; i < lineCodes.Count && i < qtys.Count; i++) {
                double q = qtys[i]; if (q >= 0) continue;
                // The first line's code becomes the hint for the final alignment, so any gap
                // against the book total lands there.
                string c = CodeIn(codes, lineCodes[i]) ?? codes[0]; if (anyMain == null) anyMain = c;
                a.S[c] = CodeR(a.S[c] - q); // 負數量 = 退回, 加回該碼
            }
            bool borrowed = false;
            for (int i = 0; i < lineCodes.Count && i < qtys.Count; i++) {
                double need = CodeR(qtys[i]); if (need <= 0) continue;
                string c = CodeIn(codes, lineCodes[i]) ?? codes[0]; if (anyMain == null) anyMain = c;
                double av = a.S[c], use = Math.Min(av, need);
                a.S[c] = CodeR(av - use); double rest = CodeR(need - use);
                // Unlike the single-code path, a borrow is counted only when other codes actually
                // gave stock; a shortfall nobody can cover is left for the alignment below.
                if (rest > CodeEps) { bool b; double take = CodeTakeOrdered(a.S, codes, null, rest, out b); if (take > CodeEps) { borrowed = true; CodeBorrowNoteLocked(p, a, c, rest, "sale", uid); } } // borrow only if others had stock and actually took
            }
            bool chgS; CodeFixMap(a.S, codes, p.StockShop, anyMain, out chgS);
            bool chgW; CodeFixMapNoHint(a.W, codes, p.StockWh, out chgW);
            if (borrowed) CodeEstMarkLocked(a, codes, "borrow");
            CodeSaveSoonLocked();
        }

        // locked. 商品列寫入後對齊碼別帳: 採用行內 codeNames / codeStock, 否則依帳面合計規範化.
        private void CodeStockAfterUpsertLocked(ProdLite cur, string obj) {
            // The stock link update runs before any of the feature checks.
            StockLinkAfterUpsertLocked(cur, obj);
            if (!_codeAllocOn || cur == null || string.IsNullOrEmpty(obj)) return;
            bool share = CodeShareFromRowLocked(cur, obj);
            // The split-pending check is skipped only when the pending set exists and is empty. A
            // row flagged stockSet or stkDone without stkPend clears the pending split.
            if (_splitPend == null || _splitPend.Count > 0) {
                if ((JsonFlagTrue(obj, "stockSet") || JsonFlagTrue(obj, "stkDone")) && obj.IndexOf("\"stkPend\"", System.StringComparison.Ordinal) < 0) SplitPendClearSoon(cur);
            }
            // With create false this only drops a ledger left on a product that is no longer
            // multi-code.
            if (!CodeMulti(cur)) { CodeAllocLocked(cur, false, 0, 0); return; }
            // When HubKind is slave, incoming codeNames and codeStock are taken without their *Set
            // flags. Names and the estimate list are replaced wholesale, and the normalisation is
            // not logged.
            bool hold = HubKind() == "slave";
            CodeAlloc a = CodeAllocLocked(cur, true, cur.StockShop, cur.StockWh);
            if (a == null) return;
            List<string> codes = CodeListOf(cur);
            // When CodeShareFromRowLocked reports true and the row does not set codeStock itself,
            // all codes are marked estimated under a user reason, which also drops a confirmation.
            if (share && !JsonFlagTrue(obj, "codeStockSet")) CodeEstMarkLocked(a, codes, "share-off");
            if (obj.IndexOf("\"codeNames\"", System.StringComparison.Ordinal) >= 0 && (hold || JsonFlagTrue(obj, "codeNamesSet"))) {
                Dictionary<string,object> sp = WsParse(obj) as Dictionary<string,object>;
                Dictionary<string,object> nm = sp != null ? WsGet(sp, "codeNames") as Dictionary<string,object> : null;
                // In hold mode the name map is rebuilt, so codes missing from the row lose their
                // names. Otherwise names are merged, and an empty name deletes that code's entry.
                if (nm != null) { if (hold) a.N = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); NameAdopt(a.N, nm, codes); CodeSaveSoonLocked(); }
            }
            bool hasCs = obj.IndexOf("\"codeStock\"", System.StringComparison.Ordinal) >= 0;
            if (hasCs && (hold || JsonFlagTrue(obj, "codeStockSet"))) {
                Dictionary<string,object> sp = WsParse(obj) as Dictionary<string,object>;
                Dictionary<string,object> cs = sp != null ? WsGet(sp, "codeStock") as Dictionary<string,object> : null;
                // Outside hold mode a repeated codeStock set is applied only once, keyed by
                // CodeSetKey. In hold mode the empty key always counts as new.
                string setUid = hold ? "" : CodeSetKey(obj);
                if (cs != null && (hold || CodeSetUidNewLocked(a, setUid))) {
                    CodeAdoptMap(a.S, cs, codes);
                    Dictionary<string,object> cw = WsGet(sp, "codeWh") as Dictionary<string,object>;
                    if (cw != null) CodeAdoptMap(a.W, cw, codes);
                    if (hold) {
                        List<object> cst = WsGet(sp, "codeEst") as List<object>;
                        if (cst != null && cst.Count > 0) {
                            // The row's codeEst list replaces the estimate marks, keeping only
                            // this product's codes without duplicates.
                            a.Est = new List<string>();
                            for (int i = 0; i < cst.Count; i++) { string c = CodeIn(codes, Convert.ToString(cst[i], CultureInfo.InvariantCulture)); if (c != null && CodeIn(a.Est, c) == null) a.Est.Add(c); }
                            if (a.Est.Count == 0) a.Est = null;
                        } else if (WsGet(sp, "codeEst") != null || sp.ContainsKey("codeEst")) a.Est = null;
                    } else if (JsonFlagTrue(obj, "codeCounted")) { foreach (KeyValuePair<string,object> kv in cs) { string c = CodeIn(codes, kv.Key); if (c != null) CodeEstClearLocked(a, c); } }
                    // Adopted maps may not sum to the book totals, so they are normalised
                    // afterwards. In hold mode the reason is host-row and no fix note is written.
                    CodeNormLocked(cur, a, cur.StockShop, cur.StockWh, null, hold ? "host-row" : "set-fix", !hold);
                    if (!hold) CodeFixNoteLocked(cur, "set", null, a, setUid);
                    CodeSaveSoonLocked(); return;
                }
            }
            {
                // With no codeStock to adopt, the row's own code, if it names one, is the hint, so
                // any change in the total lands on that code. Only uncoded changes outside hold
                // mode are logged.
                string ln = CodeStockLineCode(obj, PrinterBridge.JsonStr(obj, "barcode"), cur);
                CodeNormLocked(cur, a, cur.StockShop, cur.StockWh, ln, ln == null ? "uncoded" : "row", ln == null && !hold);
            }
        }

        // 採用行內碼別數量: 只收 codes 內的碼, 負數與無法解析的值記為 0.
        private static void CodeAdoptMap(Dictionary<string, double> m, Dictionary<string, object> src, List<string> codes) {
            // Only codes in src are overwritten; codes it omits keep their current values.
            // Negatives and values that do not convert are stored as 0.
            foreach (KeyValuePair<string, object> kv in src) { string c = CodeIn(codes, kv.Key); if (c == null) continue; double v = 0; try { v = Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture); } catch { v = 0; } m[c] = CodeR(Math.Max(0, v)); }
        }

        // codeStock 設定的去重鍵: 有 codeStockUid 就用它, 否則以 codeStock 內容與更新時間算 FNV-1a 雜湊.
        private static string CodeSetKey(string obj) {
            string u = (PrinterBridge.JsonStr(obj, "codeStockUid") ?? "").Trim();
            if (u.Length > 0) return "u:" + u;
            // The hashed text runs from the codeStock key to the first closing brace after it,
            // plus the stock update time (or updatedAt). The same set replayed with the same time
            // gives the same key.
            int i = obj.IndexOf("\"codeStock\"", StringComparison.Ordinal); int j = i >= 0 ? obj.IndexOf('}', i) : -1;
            string body = i >= 0 && j > i ? obj.Substring(i, j - i + 1) : "";
            string at = PrinterBridge.JsonStr(obj, "stockUpdatedAt"); if (at.Length == 0) at = PrinterBridge.JsonStr(obj, "updatedAt");
            unchecked { uint h = 2166136261; string s = body + "|" + at; for (int k = 0; k < s.Length; k++) { h = (h ^ s[k]) * 16777619; } return "h:" + h.ToString("x8", CultureInfo.InvariantCulture); }
        }

        // locked. 記錄已套用過的設定鍵 (最多 24 筆); 新鍵回傳 true.
        private bool CodeSetUidNewLocked(CodeAlloc a, string key) {
            // An empty key counts as new and is not recorded.
            if (string.IsNullOrEmpty(key)) return true;
            if (a.SetUids == null) a.SetUids = new List<string>();
            if (a.SetUids.Contains(key)) return false;
            // Beyond 24 keys the oldest is dropped, so a key evicted long ago would be applied
            // again.
            a.SetUids.Add(key); while (a.SetUids.Count > 24) a.SetUids.RemoveAt(0); return true;
        }
    }
}
