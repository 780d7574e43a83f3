/*
 * Applies a batch of product records pushed from headquarters to this branch, turning each into a
 * JSON upsert row for the local ingest pipeline, and supplies the branch-side price and cost
 * enforcement and comparison helpers. CsApplyProd walks the items, reading the product index under
 * _prodIdxLock, headquarters prices under _chainLock and per-barcode exceptions, conflicts and
 * field diffs under _csLock. In the main loop these locks are taken one at a time; only the final
 * Missing re-check nests _prodIdxLock inside _chainLock. Queued supplier and catalog rows are
 * posted through CsIngestRaw before the product rows, which go out in groups of 200, and then both
 * chain and sync state are saved. CsEnforceHqRows rewrites incoming price and cost fields to
 * headquarters values in strict mode, while CsPriceDiffs and CsPricePreJson report the current
 * mismatches.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Globalization;
using System.Reflection;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 分店從 HQ 同步一批商品 JSON
        private int[] CsApplyProd(List<object> items, bool full, bool force = false)
        {
            // Result counters: r[0] products created, r[1] existing products updated, r[2] items
            // whose differing fields were parked in _csDiff during a full sync, r[3] items refused
            // because of a code conflict. An early return leaves all four at zero.
            int[] r = new int[] { 0, 0, 0, 0 };
            if (items == null || items.Count == 0) return r;
            // The index is built on demand; any build error is swallowed, and the batch is dropped
            // with zero counts if the index is still not ready.
            if (!_prodIdxReady)
            {
                try { EnsureProductIndex(); }
                catch { }
            }
            if (!_prodIdxReady) return r;
            bool bAuto2, bCost2;
            // Both flags are read once under the lock so the whole batch follows the same settings
            // even if they change meanwhile.
            lock (_csLock) { bAuto2 = _csProdSync; bCost2 = _csCostSync; }
            // force lets an explicit import run even when automatic product sync is off.
            if (!bAuto2 && !force) return r;
            List<string> updates = new List<string>();
            List<string> sups = new List<string>();
            List<string> cats = new List<string>();
            // Case-insensitive set of local category keys; CsEnsureCat adds to it as it queues
            // categories, so each missing category is queued only once per batch.
            HashSet<string> localCats = CsCatalogKeys();
            DateTime utcSync = DateTime.UtcNow;
            // One UTC timestamp with milliseconds is shared by every row written in this batch.
            string nowSync = utcSync.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                System.Globalization.CultureInfo.InvariantCulture);
            foreach (object o in items)
            {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null) continue;
                string bc = WsStr(m, "b").Trim();
                // Items with an empty barcode or one longer than 64 characters are ignored.
                if (bc.Length == 0 || bc.Length > 64) continue;
                bool del = WsNum(m, "del") > 0;
                ProdLite cur;
                // A product flagged Gone counts as absent, so a later non-delete push for that
                // barcode creates it anew.
                lock (_prodIdxLock) { cur = FindProdLiteLocked(bc, ""); if (cur != null && cur.Gone) cur = null; }
                if (del)
                {
                    // A delete for a barcode the branch does not have is ignored without creating
                    // an exception entry.
                    if (cur == null) continue;
                    lock (_csLock)
                    {
                        CsExc z;
                        if (!_csExc.TryGetValue(bc, out z)) { z = new CsExc(); _csExc[bc] = z; }
                        // 總部刪除 → 標記停用（已設例外者不動）
                        if (!z.Off && !z.Stop)
                        {
                            z.Stop = true;
                            // CsMark is called after each change to _csExc, _csConflict, _csDiff
                            // or _csSupMade state in this method.
                            CsMark(false, true);
                        }
                    }
                    continue;
                }
                Dictionary<string, object> f = WsGet(m, "f") as Dictionary<string, object>;
                if (f == null) continue;
                // pp tells a missing price key apart from a price of zero; the price itself is
                // rounded to two decimals, e.g. 19.999 becomes 20.
                bool pp = (WsGet(m, "p") != null);
                double pv = Math.Round(WsNum(m, "p"), 2);
                bool chMiss = (cur == null);
                double pCustom = 0; bool chHad = false;
                lock (_chainLock)
                {
                    ChainPrice cp0;
                    // Every pushed barcode gets a ChainPrice entry, even when no price came with
                    // it.
                    if (!_chainPrices.TryGetValue(bc, out cp0))
                    {
                        cp0 = new ChainPrice(); cp0.Bc = bc;
                        _chainPrices[bc] = cp0;
                    }
                    // 尚無總部價時才記下隨商品送來的總部價
                    if (!cp0.HasHq)
                    {
                        if (pp) { cp0.HasHq = true; cp0.Hq = pv; cp0.HqT = 0L; }
                    }
                    cp0.Name = WsStr(f, "n");
                    // Missing records whether the branch lacked the product when it was pushed; it
                    // is re-checked after inserts at the end of the batch.
                    cp0.Missing = chMiss;
                    // The branch's own custom price is captured here for use as the fallback price
                    // of a newly created product.
                    chHad = cp0.HasCustom; pCustom = cp0.Custom;
                    ChainMarkLocked(false, true, false);
                }
                lock (_csLock)
                {
                    CsExc z2;
                    _csExc.TryGetValue(bc, out z2);
                    // 總部重新送出此品項 → 解除停用
                    if (z2 != null && z2.Stop) { z2.Stop = false; if (z2.Empty) _csExc.Remove(bc); CsMark(false, true); }
                }
                if (cur == null)
                {
                    // 品號衝突檢查：HQ 條碼或其任一關聯品號已被本機商品佔用時不新增，
                    // 改記衝突項目
                    string cx = CsCodeTaken(bc, WsStr(f, "codes"));
                    if (cx != null)
                    {
                        lock (_csLock)
                        {
                            _csConflict[bc] = WsStr(f, "n") + "\t" + cx;
                            StringBuilder ci = new StringBuilder();
                            WsWrite(ci, m);
                            // The raw item JSON is kept only when its serialised form is under
                            // 4000 characters; longer items store an empty string.
                            _csConflictItem[bc] = ci.Length < 4000 ? ci.ToString() : "";
                            CsMark(false, true);
                        }
                        // The conflict is counted and no product is created for it.
                        r[3]++;
                        continue;
                    }
                    int nid = AllocNextProductId();
                    string nm = WsStr(f, "n");
                    if (nm.Length == 0) nm = bc;
                    StringBuilder sb = new StringBuilder();
                    sb.Append("{\"importUpsert\":true,\"id\":").Append(nid.ToString(CultureInfo.InvariantCulture));
                    // A fresh uid is "p-" followed by the 32 hex digits of a new GUID.
                    sb.Append(",\"uid\":").Append(JsonQuote("p-" + Guid.NewGuid().ToString("N")));
                    sb.Append(",\"barcode\":").Append(JsonQuote(bc)).Append(",\"shortCode\":\"\"");
                    // Field rules for a new product: the name falls back to the barcode, "ne"
                    // falls back to the name, and the supplier is mapped to a local code (possibly
                    // queuing a new supplier row); category fields are written separately below.
                    foreach (string fk in CsFields)
                    {
                        string v0 = WsStr(f, fk);
                        if (fk == "n") v0 = nm;
                        if (fk == "ne" && v0.Length == 0) v0 = nm;
                        if (fk == "sup") v0 = CsMapSupplier(v0, WsStr(f, "supn"), sups);
                        if (fk == "cat" || fk == "sub") continue;
                        CsAppendField(sb, fk, v0, bc);
                    }
                    string cSup = WsStr(f, "cat"), sSup = WsStr(f, "sub");
                    CsEnsureCat(cSup, sSup, localCats, cats);
                    sb.Append(",\"category\":").Append(JsonQuote(cSup))
                      .Append(",\"subcategory\":").Append(JsonQuote(sSup));
                    // Price choice: the headquarters price if one was sent, else the branch custom
                    // price if one exists, else 0; e.g. no "p" and a custom price of 35 gives 35.
                    sb.Append(",\"price\":").Append(ChainMoney(pp ? pv
                        : (chHad ? pCustom : 0)));
                    // 有開同步成本時，新商品成本取自總部
                    sb.Append(",\"cost\":").Append(bCost2 && WsGet(m, "c") != null
                        ? ChainMoney(WsNum(m, "c")) : "0");
                    sb.Append(",\"stock\":0,\"stockShop\":0,\"stockWarehouse\":0,\"scanQty\":1,\"discount\":0,\"minStock\":0");
                    sb.Append(",\"updatedAt\":").Append(JsonQuote(nowSync))
                      .Append(",\"createdAt\":").Append(JsonQuote(NewProductCreatedAt()))
                      .Append('}');
                    updates.Add(sb.ToString());
                    r[0]++;
                    // 強制匯入但未開自動同步 → 此品項設為例外（不跟隨）
                    if (force && !bAuto2)
                    {
                        lock (_csLock)
                        {
                            CsExc z = new CsExc(); z.Off = true;
                            _csExc[bc] = z;
                            CsMark(false, true);
                        }
                    }
                    continue;
                }
                lock (_csLock)
                {
                    CsExc z;
                    // Items marked Off keep their local values; the continue leaves the lock and
                    // moves to the next item.
                    if (_csExc.TryGetValue(bc, out z) && z.Off) continue;
                }
                string[] have = new string[CsFields.Length];
                // 快照當前商品值（索引讀取需 _prodIdxLock）
                lock (_prodIdxLock)
                {
                    for (int i = 0; i < CsFields.Length; i++) have[i] = CsVal(cur, CsFields[i]);
                }
                Dictionary<string, string> ch = new Dictionary<string, string>(StringComparer.Ordinal);
                Dictionary<string, string> keep = null;
                bool modded = false;
                lock (_csLock)
                {
                    CsExc z2;
                    _csExc.TryGetValue(bc, out z2);
                    for (int j = 0; j < CsFields.Length; j++)
                    {
                        string fk = CsFields[j];
                        // Only fields present in the pushed data are compared; absent keys leave
                        // the local value as it is.
                        if (WsGet(f, fk) == null) continue;
                        string tv = WsStr(f, fk);
                        // An empty image from headquarters never clears the local image.
                        if (fk == "img" && tv.Length == 0) continue;
                        string cur0 = have[j];
                        if (fk == "sup" && tv.Length > 0)
                        {
                            // Mapping here passes null for new rows so comparison never queues a
                            // supplier; the same mapping is repeated with sups after the lock for
                            // fields that will actually change.
                            tv = CsMapSupplier(tv, WsStr(f, "supn"), null);
                            if (CsSameSup(tv, cur0)) tv = cur0; // 同一實體供應商，不當作差異
                        }
                        // For a branch-owned field the headquarters value is only recorded in Own,
                        // and removed once it equals the local value; the local product is not
                        // changed.
                        if (z2 != null && z2.Own.ContainsKey(fk))
                        {
                            if (tv == cur0) z2.Own.Remove(fk);
                            else z2.Own[fk] = tv;
                            modded = true;
                            continue;
                        }
                        if (tv == cur0) continue;
                        // Full sync fills only empty local fields and parks other non-empty
                        // differences in keep for review, so it never overwrites or clears;
                        // incremental sync applies every difference, including empty values. E.g.
                        // local name "A", pushed "B": full parks it, incremental applies it.
                        if (full)
                        {
                            if (cur0.Length == 0 && tv.Length > 0) ch[fk] = tv;
                            else if (tv.Length > 0)
                            {
                                if (keep == null) keep = new Dictionary<string, string>(StringComparer.Ordinal);
                                keep[fk] = tv;
                            }
                        }
                        else ch[fk] = tv;
                    }
                    if (keep != null)
                    {
                        // The parked differences replace any earlier set for this barcode.
                        _csDiff[bc] = keep;
                        r[2]++;
                        modded = true;
                    }
                    else if (full && _csDiff.Remove(bc)) modded = true;
                    // Removing Own fields can leave the exception entry empty, in which case it is
                    // dropped.
                    if (z2 != null && z2.Empty) _csExc.Remove(bc);
                    if (modded) CsMark(false, true);
                }
                if (ch.ContainsKey("sup")) ch["sup"] = CsMapSupplier(ch["sup"], WsStr(f, "supn"), sups);
                if (ch.ContainsKey("cat") || ch.ContainsKey("sub"))
                    CsEnsureCat(ch.ContainsKey("cat") ? ch["cat"] : have[Array.IndexOf(CsFields, "cat")],
                        ch.ContainsKey("sub") ? ch["sub"] : "", localCats, cats);
                if (ch.Count == 0) continue;
                StringBuilder sb2 = new StringBuilder();
                // Update rows reuse the existing id and uid and carry only the changed fields.
                sb2.Append("{\"importUpsert\":true,\"id\":").Append(cur.Id.ToString(CultureInfo.InvariantCulture));
                sb2.Append(",\"barcode\":").Append(JsonQuote(cur.Barcode ?? bc));
                if (!string.IsNullOrEmpty(cur.Uid)) sb2.Append(",\"uid\":").Append(JsonQuote(cur.Uid));
                foreach (KeyValuePair<string, string> kv in ch) CsAppendField(sb2, kv.Key, kv.Value, bc);
                // A name change without an "ne" change also carries the current local "ne" value.
                if (ch.ContainsKey("n") && !ch.ContainsKey("ne"))
                    CsAppendField(sb2, "ne", have[Array.IndexOf(CsFields, "ne")], bc);
                sb2.Append(",\"updatedAt\":").Append(JsonQuote(nowSync)).Append('}');
                updates.Add(sb2.ToString());
                r[1]++;
            }
            if (sups.Count > 0) CsIngestRaw("{\"suppliers\":[" + string.Join(",", sups.ToArray()) + "]}");
            if (cats.Count > 0) CsIngestRaw("{\"catalog\":[" + string.Join(",", cats.ToArray()) + "]}");
            // Rows are ingested in groups of at most 200, e.g. 450 rows go as 200, 200 and 50.
            for (int bi = 0; bi < updates.Count; bi += 200)
            {
                int take = Math.Min(200, updates.Count - bi);
                ChainIngestRows(updates.GetRange(bi, take));
            }
            if (r[0] > 0)
            {
                // 新增商品後重新判斷缺號
                lock (_chainLock)
                {
                    foreach (object o2 in items)
                    {
                        string bc2 = WsStr(o2 as Dictionary<string, object>, "b").Trim();
                        ChainPrice cpm;
                        if (bc2.Length > 0 && _chainPrices.TryGetValue(bc2, out cpm) && cpm.Missing)
                        {
                            ProdLite nowCur;
                            lock (_prodIdxLock) { nowCur = FindProdLiteLocked(bc2, ""); }
                            if (nowCur != null && !nowCur.Gone) cpm.Missing = false;
                        }
                    }
                    ChainMarkLocked(false, true, false);
                }
            }
            // Both chain and sync state are saved for every batch that got this far, even when
            // nothing changed.
            ChainSaveNow(false);
            CsSaveNow(false);
            return r;
        }

        /// <summary>
        /// Feeds a JSON body to HandleIngest as a loopback POST to /api/ingest with DeviceKind
        /// "chain", the kind CsEnforceHqRows skips; it returns true only for a 200 response and
        /// false if HandleIngest throws.
        /// </summary>
        private bool CsIngestRaw(string json)
        {
            IPAddress loopback = IPAddress.Loopback;
            HttpReq rq = new HttpReq();
            rq.Method = "POST"; rq.Path = "/api/ingest";
            rq.Body = Encoding.UTF8.GetBytes(json);
            rq.RemoteIp = loopback; rq.DeviceKind = "chain";
            HttpRes rs = null;
            try { rs = HandleIngest(rq); }
            catch { rs = null; }
            return rs != null && rs.Code == 200;
        }

        // 指定條碼／任一關聯品號（多品號用換行分隔）是否已被本機商品佔用；
        // 是則回傳「品名 + Tab + 商品 id」（給衝突項目清單用），否則 null
        private string CsCodeTaken(string bc, string codes)
        {
            List<string> cand = new List<string>();
            cand.Add(bc);
            // Associated codes are newline-separated; each is trimmed and blanks are dropped, and
            // the barcode is checked first, so the first live hit in that order is reported.
            string[] parts = (codes ?? "").Split(new char[] { '\n' });
            for (int i = 0; i < parts.Length; i++)
            {
                string c = parts[i];
                if (c.Trim().Length > 0) cand.Add(c.Trim());
            }
            lock (_prodIdxLock)
            {
                foreach (string c in cand)
                {
                    ProdLite hit = FindProdLiteLocked(c, "");
                    if (hit != null && !hit.Gone)
                        return (hit.Name ?? "").Replace("\t", " ") + "\t" + hit.Id.ToString(CultureInfo.InvariantCulture);
                }
            }
            return null;
        }

        /// <summary>
        /// Collects keys of non-deleted entries in the catalog store file; a read or parse error is
        /// swallowed and yields whatever keys were gathered so far, possibly none.
        /// </summary>
        private HashSet<string> CsCatalogKeys()
        {
            HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(CatalogStoreFile()))
                    foreach (string o in ShopTicketSync.ObjectsInArray(File.ReadAllBytes(CatalogStoreFile()), "catalog"))
                    {
                        string k = (ShopTicketSync.JsonStr(o, "key") ?? "").Trim();
                        if (k.Length > 0 && !PaFlag(o, "deleted")) s.Add(k);
                    }
            }
            catch { }
            return s;
        }
        /// <summary>
        /// Queues a catalog row only the first time a category is seen, using its key as the "es"
        /// label with a folder icon and at most one subcategory. E.g. ("Drinks","Tea") queues
        /// Drinks with Tea; a later ("Drinks","Coffee") is ignored because Drinks is already in the
        /// set.
        /// </summary>
        private static void CsEnsureCat(string cat, string sub,
            HashSet<string> have, List<string> rows)
        {
            cat = (cat ?? "").Trim();
            if (cat.Length == 0 || have.Contains(cat)) return;
            have.Add(cat);
            string subs = (sub ?? "").Trim().Length > 0
                ? "[{\"key\":" + JsonQuote(sub.Trim()) + ",\"es\":" + JsonQuote(sub.Trim()) + ",\"ca\":\"\",\"icon\":\"\",\"image\":\"\"}]" : "[]";
            rows.Add("{\"key\":" + JsonQuote(cat) + ",\"es\":" + JsonQuote(cat)
                + ",\"ca\":\"\",\"icon\":\"bi-folder\",\"image\":\"\",\"subs\":" + subs + "}");
        }
        // 依供應商名稱對應分店本機代碼；分店尚未建檔者自動新增（代碼已被佔用時改用空號）
        private string CsMapSupplier(string hqSup, string hqName, List<string> newRows)
        {
            // Resolution order: a local supplier with the same name (case-insensitive) gives its
            // code; no name keeps the headquarters code; a supplier already created for that name
            // in this process reuses its code; with no row list the headquarters code is kept;
            // otherwise a new supplier row is queued.
            hqSup = (hqSup ?? "").Trim(); hqName = (hqName ?? "").Trim();
            if (hqSup.Length == 0) return "";
            ChSupMap map = null;
            try { map = ChSuppliers(); } catch { }
            // If the supplier map cannot be loaded, the headquarters code is used unchanged.
            if (map == null) return hqSup;
            string local;
            if (hqName.Length > 0 && map.KeyByName.TryGetValue(hqName.ToLowerInvariant(), out local))
                return ChSupCode(map, local);
            if (hqName.Length == 0) return hqSup;
            lock (_csLock)
            {
                if (_csSupMade.TryGetValue(hqName.ToLowerInvariant(), out local))
                    return local;
            }
            if (newRows == null) return hqSup;
            string code = hqSup;
            string k3 = ChSupKey(code);
            bool taken = map.NameByKey.ContainsKey(k3);
            lock (_csLock)
            {
                if (_csSupMade.ContainsValue(code)) taken = true;
            }
            // When the headquarters code is already used by a local supplier or an earlier created
            // one, the first free three-digit code from 001 to 998 is taken instead; if none is
            // free the supplier name itself is returned and no row is queued.
            if (taken)
            {
                code = "";
                for (int i = 1; i < 999; i++)
                {
                    // Both branches yield three digits: 7 formats as "07" and is padded to "007",
                    // 42 formats as "042".
                    string c = i.ToString(i < 10 ? "00" : "000", CultureInfo.InvariantCulture);
                    if (c.Length < 3) c = c.PadLeft(3, '0');
                    bool used = map.NameByKey.ContainsKey(ChSupKey(c));
                    lock (_csLock)
                    {
                        if (_csSupMade.ContainsValue(c)) used = true;
                    }
                    if (!used) { code = c; break; }
                }
                if (code.Length == 0) return hqName;
            }
            newRows.Add("{\"code\":" + JsonQuote(code) + ",\"name\":" + JsonQuote(hqName)
                + ",\"phone\":\"\",\"email\":\"\",\"contact\":\"\",\"address\":\"\"}");
            // The created code is remembered under the lower-cased name so later items naming the
            // same supplier reuse it instead of queuing another row.
            lock (_csLock) { _csSupMade[hqName.ToLowerInvariant()] = code; }
            return code;
        }
        // 兩供應商代碼在本機是否為「同一家」：字面相同，或經名稱比對歸併到同一代碼
        private bool CsSameSup(string a, string b)
        {
            // Trimmed, case-insensitive equality counts as the same supplier, including when both
            // sides are empty.
            if (string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            ChSupMap map = null;
            try { map = ChSuppliers(); } catch { }
            if (map == null) return false;
            // Otherwise both codes must resolve through ChProdSupKey to the same non-empty key.
            string ka = ChProdSupKey(map, a), kb = ChProdSupKey(map, b);
            return ka.Length > 0 && ka == kb;
        }

        // 本機是否為分店
        internal bool ChainIsBranchForBh()
        {
            // Any error loading chain settings is swallowed and the role check still runs.
            try { ChainEnsureLoaded(); } catch { }
            return CsRole() == "branch";
        }
        // 分店已開價格同步、但尚未套用價格規則
        internal bool CsPricePending()
        {
            if (CsRole() != "branch") return false;
            CsEnsureLoaded();
            bool pend;
            // Pending means price sync is on but the price rule flag is not yet set; strict mode
            // below is the same pair with the flag set.
            lock (_csLock) { pend = _csPriceSync && !_csPriceRule2; }
            return pend;
        }
        // 分店是否為「嚴格模式」（已套用價格的指令）：價格必須以總部為準
        internal bool CsPriceStrict()
        {
            if (CsRole() != "branch") return false;
            CsEnsureLoaded();
            bool strict_;
            lock (_csLock) { strict_ = _csPriceSync && _csPriceRule2; }
            return strict_;
        }
        internal bool CsCostStrict()
        {
            if (CsRole() != "branch") return false;
            CsEnsureLoaded();
            bool strict_;
            // Cost strictness needs cost sync and the same price rule flag.
            lock (_csLock) { strict_ = _csCostSync && _csPriceRule2; }
            return strict_;
        }
        internal string CsHqPriceText(string bc)
        {
            bc = (bc ?? "").Trim();
            // Returns null unless chain mode is on, the branch is price-strict and a headquarters
            // price is recorded for the barcode.
            if (bc.Length == 0 || !_chainOn || !CsPriceStrict()) return null;
            ChainPrice cp;
            lock (_chainLock)
            {
                if (_chainPrices.TryGetValue(bc, out cp) && cp.HasHq)
                    return ChainMoney(cp.Hq);
            }
            return null;
        }
        internal string CsHqCostText(string bc)
        {
            bc = (bc ?? "").Trim();
            if (bc.Length == 0 || !_chainOn || !CsCostStrict()) return null;
            ChainPrice cp;
            lock (_chainLock)
            {
                if (_chainPrices.TryGetValue(bc, out cp) && cp.HasHqCost)
                    return CsCostNum(cp.HqCost);
            }
            return null;
        }
        private static string CsCostNum(double v)
        {
            // Rounds to four decimals and drops trailing zeros: 12.5 gives "12.5", 3.14159 gives
            // "3.1416", 2 gives "2".
            return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// After DropJsonObjectKey removes the key, the new pair is inserted right after the
        /// opening brace, with a comma only when other members follow; e.g. "{ }" becomes
        /// {"cost":4.2}. A row with no brace is returned as it came.
        /// </summary>
        private static string CsSetRowNum(string row, string key, string num)
        {
            string t = DropJsonObjectKey(row, key);
            int b = t.IndexOf('{');
            if (b < 0) return row;
            int st = b + 1;
            while (st < t.Length
                && (t[st] == ' ' || t[st] == '\n' || t[st] == '\r' || t[st] == '\t')) st++;
            string kv = "\"" + key + "\":" + num;
            if (st < t.Length && t[st] == '}') return t.Substring(0, b + 1) + kv + t.Substring(st);
            return t.Substring(0, b + 1) + kv + "," + t.Substring(b + 1);
        }
        // 嚴格模式的分店：匯入／儲存品項的售價、成本一律改回總部記錄值；
        // 來源為連鎖同步（req.DeviceKind=="chain"）者略過，總部沒記錄的品項不動
        private int CsEnforceHqRows(List<string> products, HttpReq req)
        {
            if (!_chainOn || products == null || products.Count == 0) return 0;
            if (req != null && (req.DeviceKind ?? "") == "chain") return 0;
            bool strict = CsPriceStrict(), strictCost = CsCostStrict();
            if (!strict && !strictCost) return 0;
            int cnt = 0;
            for (int i = 0; i < products.Count; i++)
            {
                string row = products[i];
                if (string.IsNullOrEmpty(row)) continue;
                // Deleted rows, and rows without a price or cost key, are left as they are.
                if (PaFlag(row, "deleted")) continue;
                bool wantPrice = strict && PaHas(row, "price");
                bool wantCost = strictCost && PaHas(row, "cost");
                if (!wantPrice && !wantCost) continue;
                string bc = PaGet(row, "barcode").Trim();
                // Rows without a barcode are resolved through their id in the product index; id
                // "0", a missing id or an unready index skips the row.
                if (bc.Length == 0)
                {
                    string sid0 = PaGet(row, "id");
                    if (sid0.Length == 0 || sid0 == "0" || !_prodIdxReady) continue;
                    lock (_prodIdxLock)
                    {
                        ProdLite cur0 = FindProdLiteLocked("", sid0);
                        if (cur0 != null && !cur0.Gone) bc = (cur0.Barcode ?? "").Trim();
                    }
                    if (bc.Length == 0) continue;
                }
                bool havePrice = false; double hqp = 0;
                bool haveCost = false; double hqc = 0;
                lock (_chainLock)
                {
                    ChainPrice cp;
                    // Barcodes with no headquarters record are not touched; the continue also
                    // releases the lock.
                    if (!_chainPrices.TryGetValue(bc, out cp)) continue;
                    havePrice = cp.HasHq; hqp = cp.Hq;
                    haveCost = cp.HasHqCost; hqc = cp.HqCost;
                }
                bool changed = false;
                if (wantPrice && havePrice)
                {
                    // Small differences are tolerated: a row price of 9.999 against 10 (off by
                    // 0.001) stays, while 9.99 (off by 0.01) is rewritten.
                    if (Math.Abs(PaParse(PaGet(row, "price")) - hqp) >= 0.004)
                    {
                        row = PaSetRowPrice(row, hqp);
                        changed = true;
                    }
                }
                if (wantCost && haveCost)
                {
                    if (Math.Abs(PaParse(PaGet(row, "cost")) - hqc) >= 0.00005)
                    {
                        row = CsSetRowNum(row, "cost", CsCostNum(hqc));
                        changed = true;
                    }
                }
                if (changed) { products[i] = row; cnt++; }
            }
            // The running total of corrected rows and the time of the last correction are kept for
            // reporting.
            if (cnt > 0) { lock (_csLock) { _csHqFixedN += cnt; _csHqFixedMs = ChainNowMs(); } }
            return cnt;
        }
        /// <summary>
        /// Returns null when the product index cannot be made ready, and an empty list when neither
        /// comparison is requested.
        /// </summary>
        private List<CsPriceDiff> CsPriceDiffs(bool withPrice, bool withCost)
        {
            List<CsPriceDiff> list = new List<CsPriceDiff>();
            if (!withPrice && !withCost) return list;
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return null;
            List<ChainPrice> snap = new List<ChainPrice>();
            // Copies of headquarters prices are taken under _chainLock so the index lookups below
            // run without holding it.
            lock (_chainLock)
            {
                foreach (ChainPrice hp in _chainPrices.Values)
                {
                    if (!hp.HasHq && !hp.HasHqCost) continue;
                    ChainPrice z = new ChainPrice();
                    z.Bc = hp.Bc; z.HasHq = hp.HasHq; z.Hq = hp.Hq;
                    z.HasHqCost = hp.HasHqCost; z.HqCost = hp.HqCost;
                    snap.Add(z);
                }
            }
            // Lookups run in chunks of 2000 with _prodIdxLock taken per chunk, so other threads
            // can take the lock between chunks.
            for (int bi = 0; bi < snap.Count; bi += 2000)
            {
                int bj = Math.Min(snap.Count, bi + 2000);
                lock (_prodIdxLock)
                {
                    for (int bk = bi; bk < bj; bk++)
                    {
                        ChainPrice hp = snap[bk];
                        ProdLite cur = FindProdLiteLocked(hp.Bc, "");
                        if (cur == null || cur.Gone) continue;
                        // The same tolerances as in CsEnforceHqRows apply: 0.004 for price and
                        // 0.00005 for cost.
                        bool dp = withPrice && hp.HasHq && Math.Abs(cur.Price - hp.Hq) >= 0.004;
                        bool dc = withCost && hp.HasHqCost && Math.Abs(cur.Cost - hp.HqCost) >= 0.00005;
                        if (!dp && !dc) continue;
                        CsPriceDiff d = new CsPriceDiff();
                        d.Bc = cur.Barcode ?? hp.Bc; d.Uid = cur.Uid ?? "";
                        d.Id = cur.Id; d.Name = cur.Name ?? "";
                        d.P = dp; d.C = dc;
                        d.CurP = cur.Price; d.HqP = hp.Hq;
                        d.CurC = cur.Cost; d.HqC = hp.HqCost;
                        list.Add(d);
                    }
                }
            }
            return list;
        }
        private static void CsDiffCounts(List<CsPriceDiff> l, out int np, out int nc)
        {
            np = 0; nc = 0;
            // A null list yields zero counts.
            if (l == null) return;
            foreach (CsPriceDiff d in l) { if (d.P) np++; if (d.C) nc++; }
        }
        // 預覽：回傳售價／成本差異筆數與前 30 筆售價差異樣本
        private string CsPricePreJson(bool cost)
        {
            // Price differences are always collected; cost differences only when requested, and an
            // unready index gives the "index" error.
            List<CsPriceDiff> l = CsPriceDiffs(true, cost);
            if (l == null) return "{\"ok\":false,\"error\":\"index\"}";
            int np, nc;
            CsDiffCounts(l, out np, out nc);
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"nPrice\":" + np + ",\"nCost\":" + nc + ",\"sample\":[");
            int c = 0;
            foreach (CsPriceDiff d in l)
            {
                if (!d.P) continue;
                if (c >= 30) break;
                // Only the first 30 price differences are sampled, and a comma precedes every
                // entry after the first.
                if (c++ > 0) sb.Append(',');
                sb.Append("{\"bc\":").Append(JsonQuote(d.Bc))
                  .Append(",\"name\":").Append(JsonQuote(d.Name))
                  .Append(",\"cur\":").Append(ChainMoney(d.CurP))
                  .Append(",\"hq\":").Append(ChainMoney(d.HqP)).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
