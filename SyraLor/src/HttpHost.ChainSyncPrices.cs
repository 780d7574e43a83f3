/*
 * Aligns a branch shop's product prices and costs with head-office values, supports rollback, and
 * keeps a directory of shop labels. CsPriceOptsGate computes the differences and asks for
 * confirmation with a sample. It then writes an undo record through CsPriceWriteUndo, switches the
 * follow flags under _csLock, and hands the differences to CsPriceApplyAsync, which upserts them
 * in batches on a background thread. CsPriceUndo reads a record back and writes the old values
 * through the same path. Undo records are pairs of timestamp-named .json (items) and .meta
 * (summary) files. The shop directory lives in _shopDir under _chainLock, is loaded lazily from
 * chain-dir.json and merged from peers, while CsLoadPf and CsWritePf read and write the repricing
 * run state under matching keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SyraLor;

namespace SyraLor
{
public sealed partial class HttpHost
{
    /// <summary>
    /// Undo records live in a subfolder of StoreDir; every undo path below is built from this.
    /// </summary>
    private string CsUndoDir() { return Path.Combine(StoreDir(), "chain-price-undo"); }

    // 写一次 undo：改价前的当前值。文件名＝时间戳。
    private string CsPriceWriteUndo(List<CsPriceDiff> diffs, bool price, bool cost)
    {
        // Any failure, including creating the folder, yields null, which CsPriceOptsGate reports
        // as undo_write before anything else changes.
        try
        {
            // The id is also the file name; yyyyMMdd-HHmmss sorts chronologically under ordinal
            // comparison, which CsUndoFiles relies on to put the newest first.
            string id = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(CsUndoDir());
            StringBuilder sb = new StringBuilder();
            // Record layout: v, id, at (ms from ChainNowMs), the price/cost flags, item count n,
            // and items holding barcode b, product id and u uid plus only the fields that diff
            // touches.
            sb.Append("{\"v\":1,\"id\":").Append(JsonQuote(id)).Append(",\"at\":").Append(ChainNowMs().ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"price\":").Append(price ? "true" : "false").Append(",\"cost\":").Append(cost ? "true" : "false");
            sb.Append(",\"n\":").Append(diffs.Count).Append(",\"items\":[");
            for (int i = 0; i < diffs.Count; i++)
            {
                CsPriceDiff d = diffs[i]; if (i > 0) sb.Append(',');
                sb.Append("{\"b\":").Append(JsonQuote(d.Bc)).Append(",\"id\":").Append(d.Id).Append(",\"u\":").Append(JsonQuote(d.Uid));
                // Stores the current pre-change value, not the head-office one, so a rollback
                // writes back what the shop had.
                if (d.P) sb.Append(",\"p\":").Append(ChainMoney(d.CurP));
                if (d.C) sb.Append(",\"c\":").Append(CsCostNum(d.CurC));
                sb.Append('}');
            }
            sb.Append("]}");
            // The .json is written before the .meta; listing looks only at .meta files, so any
            // listed record had its item file written first.
            WriteAtomic(Path.Combine(CsUndoDir(), id + ".json"), Encoding.UTF8.GetBytes(sb.ToString()));
            // The .meta repeats the summary without items, so the list and heartbeat read a small
            // file.
            string meta = "{\"id\":" + JsonQuote(id) + ",\"at\":" + ChainNowMs().ToString(CultureInfo.InvariantCulture) + ",\"n\":" + diffs.Count + ",\"price\":" + (price ? "true" : "false") + ",\"cost\":" + (cost ? "true" : "false") + "}";
            WriteAtomic(Path.Combine(CsUndoDir(), id + ".meta"), Encoding.UTF8.GetBytes(meta));
            return id;
        }
        catch { return null; }
    }

    // 把 diffs 写回本机产品（importUpsert，每批 300 行）。
    // toHq=true：采纳总店；false：按 undo 回滚。
    private void CsPriceApplyAsync(List<CsPriceDiff> diffs, bool toHq)
    {
        // _csPriceApplying counts rows not yet written and is reported as priceApplying; it is set
        // before the thread starts so the first report already shows the full count.
        _csPriceApplying = diffs.Count;
        new Thread(delegate()
        {
            // An exception stops the remaining batches silently; finally always resets the counter
            // to 0 so the heartbeat does not show a stuck count.
            try
            {
                // One UTC timestamp is used as updatedAt for every row of this run.
                string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                // Batches of 300: for 650 diffs the rows are 0–299, 300–599 and 600–649, and the
                // remaining counter goes 350, 50, 0.
                for (int i = 0; i < diffs.Count; i += 300)
                {
                    // CsWaitQuiet(3000) runs before every batch, so writes are paced batch by
                    // batch.
                    CsWaitQuiet(3000);
                    int end = Math.Min(diffs.Count, i + 300);
                    List<string> rows = new List<string>();
                    for (int j = i; j < end; j++)
                    {
                        CsPriceDiff d = diffs[j];
                        StringBuilder row = new StringBuilder();
                        row.Append("{\"importUpsert\":true,\"id\":").Append(d.Id.ToString(CultureInfo.InvariantCulture))
                           .Append(",\"barcode\":").Append(JsonQuote(d.Bc));
                        // uid is sent only when non-empty; id and barcode always are.
                        if (d.Uid.Length > 0) row.Append(",\"uid\":").Append(JsonQuote(d.Uid));
                        // toHq picks the head-office value when adopting and the saved current
                        // value when rolling back; only flagged fields are sent, so a price-only
                        // diff leaves cost untouched.
                        if (d.P) row.Append(",\"price\":").Append(ChainMoney(toHq ? d.HqP : d.CurP));
                        if (d.C) row.Append(",\"cost\":").Append(CsCostNum(toHq ? d.HqC : d.CurC));
                        row.Append(",\"updatedAt\":").Append(JsonQuote(now)).Append('}');
                        rows.Add(row.ToString());
                    }
                    ChainIngestRows(rows);
                    // Math.Max keeps the counter from going negative.
                    _csPriceApplying = Math.Max(0, diffs.Count - end);
                }
            }
            catch { }
            finally { _csPriceApplying = 0; }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "TORRELOR-CHAIN-PRICE" }.Start();
    }

    // 回滚最近一次改价（或指定 id）：关掉对应的跟随开关，把 undo 里的旧值写回。
    private HttpRes CsPriceUndo(string id)
    {
        try
        {
            // pick is the full path of the .json to restore, or null when nothing is recorded.
            string pick = null;
            if (string.IsNullOrEmpty(id))
            {
                string[] files = CsUndoFiles();
                // Takes the newest .meta from CsUndoFiles and swaps its extension for .json.
                if (files.Length > 0) pick = files[0].Substring(0, files[0].Length - ".meta".Length) + ".json";
            }
            else
            {
                // Only digits and '-' survive, the characters a generated id contains, so the
                // given id can't name a path outside the undo folder.
                StringBuilder safe = new StringBuilder();
                foreach (char ch in id)
                    if ((ch >= '0' && ch <= '9') || ch == '-') safe.Append(ch);
                pick = Path.Combine(CsUndoDir(), safe + ".json");
            }
            // 404 no_undo covers both an empty history and an id with no file, including one
            // already renamed to .undone.
            if (pick == null || !File.Exists(pick)) return Json(404, "{\"ok\":false,\"error\":\"no_undo\"}");
            Dictionary<string, object> m = WsReadJsonFile(pick);
            bool price = WsBool(m, "price"), cost = WsBool(m, "cost");
            List<CsPriceDiff> restore = new List<CsPriceDiff>();
            foreach (object o in WsArr(WsGet(m, "items")))
            {
                Dictionary<string, object> ip = o as Dictionary<string, object>;
                if (ip == null) continue;
                CsPriceDiff d = new CsPriceDiff();
                d.Bc = WsStr(ip, "b"); d.Id = (int)WsNum(ip, "id"); d.Uid = WsStr(ip, "u");
                // A field counts as recorded only when its key is present, mirroring
                // CsPriceWriteUndo, which writes p or c only for touched fields.
                d.P = WsGet(ip, "p") != null; d.CurP = WsNum(ip, "p");
                d.C = WsGet(ip, "c") != null; d.CurC = WsNum(ip, "c");
                // Items without a barcode or without any stored field are dropped.
                if (d.Bc.Length > 0 && (d.P || d.C)) restore.Add(d);
            }
            lock (_csLock)
            {
                // Following is switched off before restoring so the shop does not stay in follow
                // mode over values it just rolled back; a flag is cleared if the record says so or
                // any item carries that field.
                if (price || restore.Exists(delegate(CsPriceDiff x) { return x.P; })) _csPriceSync = false;
                if (cost || restore.Exists(delegate(CsPriceDiff x) { return x.C; })) _csCostSync = false;
                CsMark(true, false);
            }
            CsSaveNow(true);
            // Renaming to .undone takes the record out of the *.meta listing and out of id lookup,
            // so the same record can't be rolled back twice.
            File.Move(pick, pick + ".undone");
            string metaPath = pick.Substring(0, pick.Length - ".json".Length) + ".meta";
            if (File.Exists(metaPath)) File.Move(metaPath, metaPath + ".undone");
            // Old values are written in the background with toHq false; the response returns
            // before they land.
            if (restore.Count > 0) CsPriceApplyAsync(restore, false);
            return Json(200, CsStateJson());
        }
        catch { return Json(500, "{\"ok\":false,\"error\":\"undo\"}"); }
    }

    // undo 元数据文件（.meta，按名称降序＝最新在前）
    private string[] CsUndoFiles()
    {
        try
        {
            // A missing folder or any I/O error gives an empty array, never null.
            if (!Directory.Exists(CsUndoDir())) return new string[0];
            List<string> l = new List<string>(Directory.GetFiles(CsUndoDir(), "*.meta"));
            // Full paths share the folder prefix, so the order follows the timestamp file names;
            // the reverse puts the newest first.
            l.Sort(StringComparer.Ordinal);
            l.Reverse();
            return l.ToArray();
        }
        catch { return new string[0]; }
    }

    /// <summary>
    /// Lists at most the five newest records, reading only their .meta summaries.
    /// </summary>
    private string CsPriceUndoListJson()
    {
        StringBuilder sb = new StringBuilder("{\"ok\":true,\"list\":[");
        string[] files = CsUndoFiles();
        for (int i = 0; i < files.Length && i < 5; i++)
        {
            Dictionary<string, object> m = WsReadJsonFile(files[i]);
            if (i > 0) sb.Append(',');
            sb.Append("{\"id\":").Append(JsonQuote(WsStr(m, "id"))).Append(",\"at\":").Append(((long)WsNum(m, "at")).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"n\":").Append((int)WsNum(m, "n"));
            sb.Append(",\"price\":").Append(WsBool(m, "price") ? "true" : "false");
            sb.Append(",\"cost\":").Append(WsBool(m, "cost") ? "true" : "false");
            sb.Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    // 分店·价格跟随总店 ＝ 一次性：用户「开 + 确认」时算一次 diff 对齐，
    // 之后不再自动同步（进货价同样约定）；有差异而未确认时先回样本待确认。
    private HttpRes CsPriceOptsGate(Dictionary<string, object> body)
    {
        // Outside a branch the gate returns null and gives no response of its own.
        if (CsRole() != "branch") return null;
        // Presence and value are read separately: a missing key means leave as is, a present false
        // means turn off.
        bool hasPrice = WsGet(body, "priceSync") != null;
        bool hasCost = WsGet(body, "costSync") != null;
        bool wantPrice = hasPrice && WsBool(body, "priceSync");
        bool wantCost = hasCost && WsBool(body, "costSync");
        bool curPrice, curCost, r2;
        lock (_csLock) { curPrice = _csPriceSync; curCost = _csCostSync; r2 = _csPriceRule2; }
        // Turning price following off only settles the rule state (rule2 true, no pending count);
        // no diff is computed and no undo is written.
        if (hasPrice && !wantPrice)
        {
            lock (_csLock) { _csPriceRule2 = true; _csPricePendN = 0; CsMark(true, false); }
            return null;
        }
        // A switch is acted on when wanted and either off now or not yet confirmed (r2 false);
        // e.g. price on with r2 false, as CsPriceRuleTick can leave it, plus priceSync true in the
        // body gives turnPrice true.
        bool turnPrice = wantPrice && (!curPrice || !r2);
        bool turnCost = wantCost && (!curCost || !r2);
        if (!turnPrice && !turnCost) return null;
        bool diffPrice = turnPrice || curPrice;
        // Cost is still compared while it is on, unless this same request turns it off.
        bool diffCost = (turnCost || curCost) && (!hasCost || wantCost);
        List<CsPriceDiff> diffs = CsPriceDiffs(diffPrice, diffCost);
        // A null list means the product index can't be used yet; 503 lets the client retry.
        if (diffs == null) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
        int nPrice, nCost;
        CsDiffCounts(diffs, out nPrice, out nCost);
        // Without confirm and with any difference nothing changes; the reply carries both counts
        // and up to 30 price-only samples with current and head-office price.
        if (!WsBool(body, "confirm") && (nPrice > 0 || nCost > 0))
        {
            StringBuilder sb = new StringBuilder("{\"ok\":false,\"error\":\"need_confirm\",\"nPrice\":" + nPrice + ",\"nCost\":" + nCost + ",\"sample\":[");
            int k = 0;
            foreach (CsPriceDiff d in diffs)
            {
                if (!d.P) continue;
                if (k >= 30) break;
                if (k++ > 0) sb.Append(',');
                sb.Append("{\"bc\":").Append(JsonQuote(d.Bc)).Append(",\"name\":").Append(JsonQuote(d.Name))
                  .Append(",\"cur\":").Append(ChainMoney(d.CurP)).Append(",\"hq\":").Append(ChainMoney(d.HqP)).Append('}');
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }
        // An undo record is written only when something differs; "" means none was needed, while
        // null means the write failed and aborts before any flag or price changes.
        string undoId = (nPrice > 0 || nCost > 0) ? CsPriceWriteUndo(diffs, turnPrice, turnCost) : "";
        if ((nPrice > 0 || nCost > 0) && undoId == null) return Json(500, "{\"ok\":false,\"error\":\"undo_write\"}");
        lock (_csLock)
        {
            // Price following is only switched on here; cost takes the requested value whenever
            // its key is present.
            if (wantPrice) _csPriceSync = true;
            if (hasCost) _csCostSync = wantCost;
            if (WsGet(body, "prodSync") != null) _csProdSync = WsBool(body, "prodSync");
            _csPriceRule2 = true; _csPricePendN = 0;
            CsMark(true, false);
        }
        lock (_chainLock)
        {
            // HasCustom is cleared on every chain price, so after adopting head office no item
            // keeps a shop-specific override.
            foreach (ChainPrice cp in _chainPrices.Values) cp.HasCustom = false;
            ChainMarkLocked(false, true, false);
        }
        // Both states are saved before the background apply starts.
        ChainSaveNow(true);
        CsSaveNow(true);
        if (diffs.Count > 0) CsPriceApplyAsync(diffs, true);
        // Signals _csWake so whatever waits on it runs without its normal delay.
        _csWake.Set();
        return Json(200, CsStateJson());
    }

    // 自愈闩：历史上「关→开」会留下 strict=true & rule2=false 的假意待确认。
    // 每进程做一次：是改价模式 + 产品主库已齐 → 算 diff → 非空则存为待确认条数，
    // 为 0 则直接 rule2=true 平反；不是改价模式 → 视作已处理。
    private void CsPriceRuleTick(string role)
    {
        // _csPriceRuleChecked latches once a result is reached, so the check settles at most once
        // per process.
        if (_csPriceRuleChecked) return;
        bool priceSync, r2;
        lock (_csLock) { priceSync = _csPriceSync; r2 = _csPriceRule2; }
        if (r2) { _csPriceRuleChecked = true; return; }
        // 不是改价模式 ＝ 没有需要自愈的假意开启 → 直接平反，不算 diff。
        if (role != "branch" || !priceSync) { lock (_csLock) { _csPriceRule2 = true; _csPricePendN = 0; CsMark(true, false); } _csPriceRuleChecked = true; return; }
        // Neither this return nor the null-diff one sets the latch, so a later tick retries.
        if (!_prodIdxReady) return;                 // 产品主索引没建好不算
        // Only price differences are counted; cost is not compared here.
        List<CsPriceDiff> diffs = CsPriceDiffs(true, false);
        if (diffs == null) return;                  // 索引失效 → 下圈再试
        _csPriceRuleChecked = true;
        lock (_csLock)
        {
            // With no differences rule2 is set and the pending state ends; otherwise the count
            // becomes pricePending and rule2 stays false until CsPriceOptsGate confirms.
            if (diffs.Count == 0) { _csPriceRule2 = true; _csPricePendN = 0; CsMark(true, false); }
            else { _csPricePendN = diffs.Count; }
        }
    }

    // 心跳状态串：两个跟随开关的实际生效状态 ＋ 待确认条数 ＋ 后台写入进度。
    private void CsPriceRuleStateJson(StringBuilder sb, string role)
    {
        if (role != "branch") return;                 // 总店/单店没有这些字段
        bool priceStrict, costStrict;
        int pricePend;
        int hfN; long hfMs;
        lock (_csLock)
        {
            // A switch reads as strict only once rule2 is set; before that an enabled price switch
            // shows as pending instead.
            priceStrict = _csPriceSync && _csPriceRule2;
            costStrict = _csCostSync && _csPriceRule2;
            pricePend = (_csPriceSync && !_csPriceRule2) ? _csPricePendN : 0;
            hfN = _csHqFixedN; hfMs = _csHqFixedMs;
        }
        sb.Append(",\"priceStrict\":").Append(priceStrict ? "true" : "false");
        sb.Append(",\"costStrict\":").Append(costStrict ? "true" : "false");
        sb.Append(",\"pricePending\":").Append(pricePend > 0 ? pricePend : 0);
        // Read without _csLock; it is the counter CsPriceApplyAsync updates.
        sb.Append(",\"priceApplying\":").Append(_csPriceApplying);
        sb.Append(",\"hqFixed\":").Append(hfN);
        sb.Append(",\"hqFixedMs\":").Append(hfMs.ToString(CultureInfo.InvariantCulture));
        // 有近期的改价 undo（30 天内）才暴露，供回滚按钮使用。
        string[] files = CsUndoFiles();
        if (files.Length > 0)
        {
            // Only the newest record is considered; an older one is never offered even if it falls
            // inside the window.
            Dictionary<string, object> m0 = WsReadJsonFile(files[0]);
            long at0 = (long)WsNum(m0, "at");
            // 30L keeps the product in long: 30×24×3600×1000 = 2,592,000,000 ms, above
            // int.MaxValue (2,147,483,647).
            if (ChainNowMs() - at0 < 30L * 24 * 3600 * 1000)
                sb.Append(",\"priceUndo\":{\"id\":").Append(JsonQuote(WsStr(m0, "id"))).Append(",\"at\":").Append(at0.ToString(CultureInfo.InvariantCulture)).Append(",\"n\":").Append((int)WsNum(m0, "n")).Append('}');
        }
    }

    private string ShopDirFile()
    {
        return Path.Combine(StoreDir(), "chain-dir.json");
    }
    // ── 门店名录 ──
    // 把门店 uid 变成「门店名 · 地址」可读标签

    private static string ShopDirClip(string s, int max)
    {
        // Null becomes empty and CR/LF become spaces so a label stays on one line, then it is
        // trimmed and cut; e.g. " A\r\nB " with max 2 becomes "A  B", then "A ".
        s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length <= max ? s : s.Substring(0, max);
    }
    // 本机店铺设置里填的地址/城市
    internal void ShopAddrOf(out string addr, out string city)
    {
        // Outputs start empty, so a missing settings file or a read failure yields empty strings.
        addr = ""; city = "";
        try
        {
            string j = StoreFile.ReadText(ShopSettingsFile());
            if (j == null) return;
            // The address uses StkExtraDays as its length limit, as the directory does for
            // addresses; city is capped at 60.
            addr = ShopDirClip(ShopTicketSync.JsonStr(j, "shopAddress"), StkExtraDays);
            city = ShopDirClip(ShopTicketSync.JsonStr(j, "shopCity"), 60);
        }
        catch { }
    }
    // 可读标签：门店名 · 地址（或城市；再不行：uid 的尾四位）
    internal string ShopDirLabel(string shop, string name)
    {
        string nm = name ?? "", city = "", addr = "";
        // ShopDirGet rebuilds the whole list, reading settings and taking locks, on each call.
        string[] e = ShopDirGet(shop);
        // A given name wins over the directory's; address and city always come from the directory
        // entry.
        if (e != null) { if (nm.Length == 0) nm = e[0]; addr = e[1]; city = e[2]; }
        if (nm.Length == 0) nm = shop ?? "";
        string loc = ShopAddrShort(addr);
        if (loc.Length == 0) loc = city;
        // Last resort is "#" plus the last four uid characters; e.g. uid "K7Q2M9X1" with nothing
        // known gives "K7Q2M9X1 · #M9X1".
        if (loc.Length == 0 && !string.IsNullOrEmpty(shop) && shop.Length >= 4) loc = "#" + shop.Substring(shop.Length - 4);
        return loc.Length > 0 ? nm + " · " + loc : nm;
    }
    // 地址只留首个逗号前那段，超过 40 字截断
    internal static string ShopAddrShort(string addr)
    {
        addr = (addr ?? "").Trim();
        int c = addr.IndexOf(',');
        // Cut only when the comma comes after index 3, so a text with a short leading part such as
        // "12, High St" is kept whole.
        if (c > 3) addr = addr.Substring(0, c).Trim();
        // Over 40 characters becomes 39 plus "…", so the result never exceeds 40.
        return addr.Length <= 40 ? addr : addr.Substring(0, 39) + "…";
    }
    private void ShopDirEnsureLoadedLocked()
    {
        if (_shopDirLoaded) return;
        // The flag is set before reading, so a missing or broken file is tried once and the
        // directory then starts empty; the callers shown here hold _chainLock.
        _shopDirLoaded = true;
        try
        {
            Dictionary<string, object> m = WsReadJsonFile(ShopDirFile());
            foreach (object o in WsArr(WsGet(m, "dir")))
            {
                Dictionary<string, object> it = o as Dictionary<string, object>;
                string uid = WsStr(it, "shop");
                // Entries without a uid are skipped; a repeated uid keeps the last one.
                if (uid.Length > 0) _shopDir[uid] = new string[] { WsStr(it, "name"), WsStr(it, "addr"), WsStr(it, "city") };
            }
        }
        catch { }
    }
    private void ShopDirPutLocked(string shop, string name, string addr, string city)
    {
        if (string.IsNullOrEmpty(shop)) return;
        // Loading first makes the save below write the on-disk entries too, not only this one.
        ShopDirEnsureLoadedLocked();
        // Same clip limits as ShopDirTake, so a put and a later identical peer entry compare
        // equal.
        _shopDir[shop] = new string[] { ShopDirClip(name, ProdCodeMaxLen), ShopDirClip(addr, StkExtraDays), ShopDirClip(city, 60) };
        ShopDirSaveLocked();
    }
    private void ShopDirSaveLocked()
    {
        try
        {
            // Always rewrites the whole map; write errors are swallowed, leaving memory and disk
            // apart until the next save.
            StringBuilder sb = new StringBuilder("{\"v\":1,\"dir\":[");
            bool fst = true;
            foreach (KeyValuePair<string, string[]> kv in _shopDir)
            {
                if (!fst) sb.Append(',');
                fst = false;
                sb.Append("{\"shop\":").Append(JsonQuote(kv.Key)).Append(",\"name\":").Append(JsonQuote(kv.Value[0])).Append(",\"addr\":").Append(JsonQuote(kv.Value[1])).Append(",\"city\":").Append(JsonQuote(kv.Value[2])).Append('}');
            }
            sb.Append("]}");
            WriteAtomic(ShopDirFile(), Encoding.UTF8.GetBytes(sb.ToString()));
        }
        catch { }
    }
    private List<string[]> ShopDirList()
    {
        // Each row is {uid, name, addr, city, hq flag, me flag}, the flags being "1" or "".
        List<string[]> ss = new List<string[]>();
        string me = ChainMyShop();
        // 本机门店名：单店也要能标出「本店」这一行
        string myName = "";
        try { myName = ReadOfficeShopName(); } catch { }
        string myAddr, myCity; ShopAddrOf(out myAddr, out myCity);
        string role; string hq, hqName;
        // role is blank whenever chain is off, so only the own-shop row is produced.
        lock (_chainLock) { role = _chainOn ? _chainRole : ""; hq = _chainHq; hqName = _chainHqName; }
        // The own-shop row is always first, even without a chain, and is flagged hq when this shop
        // is head office.
        ss.Add(new string[] { me, myName, myAddr, myCity, role == "hq" ? "1" : "", "1" });
        lock (_chainLock)
        {
            if (role == "hq")
            {
                // 总店视角：各分店名/地址由各店报来（ChainMember）
                foreach (ChainMember m in _chainMembers)
                {
                    // Head office lists members as they reported themselves, skipping its own uid.
                    if (m.Shop != me) ss.Add(new string[] { m.Shop, m.Name ?? "", m.Addr ?? "", m.City ?? "", "", "" });
                }
            }
            else if (role == "branch")
            {
                // 分店视角：总店一行 + 名录里的其余门店
                ShopDirEnsureLoadedLocked();
                if (!string.IsNullOrEmpty(hq) && hq != me)
                {
                    string[] d;
                    _shopDir.TryGetValue(hq, out d);
                    // The head-office row prefers the directory name and falls back to
                    // _chainHqName; address and city stay blank without a directory entry.
                    ss.Add(new string[] { hq, (d != null && d[0].Length > 0) ? d[0] : (hqName ?? ""), d != null ? d[1] : "", d != null ? d[2] : "", "1", "" });
                }
                foreach (KeyValuePair<string, string[]> kv in _shopDir)
                {
                    if (kv.Key != me && kv.Key != hq) ss.Add(new string[] { kv.Key, kv.Value[0], kv.Value[1], kv.Value[2], "", "" });
                }
            }
        }
        return ss;
    }
    // 按 uid 取标签行：null = 本机不知道这家的名字
    private string[] ShopDirGet(string shop)
    {
        if (string.IsNullOrEmpty(shop)) return null;
        // The first matching row wins, so the own-shop row takes priority over a directory entry
        // with the same uid.
        foreach (string[] r in ShopDirList()) if (r[0] == shop) return new string[] { r[1], r[2], r[3] };
        return null;
    }
    // 门店名录 JSON 数组：[{shop,name,addr,city,hq?,me?}]——hq/me 标出总店行与本店行
    private string ShopDirArrayJson()
    {
        StringBuilder sb = new StringBuilder("[");
        List<string[]> ss = ShopDirList();
        for (int i = 0; i < ss.Count; i++)
        {
            string[] r = ss[i];
            if (string.IsNullOrEmpty(r[0])) continue;
            // The builder starts as "[" (length 1), so the comma test stays correct even when the
            // first row is skipped for an empty uid.
            if (sb.Length > 1) sb.Append(',');
            sb.Append("{\"shop\":").Append(JsonQuote(r[0])).Append(",\"name\":").Append(JsonQuote(r[1])).Append(",\"addr\":").Append(JsonQuote(r[2])).Append(",\"city\":").Append(JsonQuote(r[3]));
            if (r[4] == "1") sb.Append(",\"hq\":true");
            if (r[5] == "1") sb.Append(",\"me\":true");
            sb.Append('}');
        }
        return sb.Append(']').ToString();
    }
    private string ShopDirJson() { return "{\"ok\":true,\"dir\":" + ShopDirArrayJson() + "}"; }
    // 附在响应里的门店名录片段
    private string ShopDirExtra() { return ",\"dir\":" + ShopDirArrayJson(); }
    // 收下对端带来的目录：合并变更，不再出现的条目删除
    private void ShopDirTake(Dictionary<string, object> p)
    {
        List<object> arr = WsArr(WsGet(p, "dir"));
        // A missing or empty list returns early, so it never clears the directory.
        if (arr == null || arr.Count == 0) return;
        string me = ChainMyShop();
        lock (_chainLock)
        {
            ShopDirEnsureLoadedLocked();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            bool chg = false;
            foreach (object o in arr)
            {
                Dictionary<string, object> it = o as Dictionary<string, object>;
                string uid = WsStr(it, "shop");
                // Uids that are empty, longer than 16 characters or this shop's own are ignored.
                if (uid.Length == 0 || uid.Length > 16 || uid == me) continue;
                // The loop stops once more than 200 uids are seen, so at most 201 are taken.
                if (seen.Count > 200) break;                       // 防滥发
                seen.Add(uid);
                string[] v = new string[] { ShopDirClip(WsStr(it, "name"), ProdCodeMaxLen), ShopDirClip(WsStr(it, "addr"), StkExtraDays), ShopDirClip(WsStr(it, "city"), 60) };
                string[] cur;
                if (!_shopDir.TryGetValue(uid, out cur) || cur[0] != v[0] || cur[1] != v[1] || cur[2] != v[2])
                {
                    _shopDir[uid] = v; chg = true;                 // 仅变更才写盘
                    // Only a non-empty, different name for the current head office updates
                    // _chainHqName.
                    if (uid == _chainHq && v[0].Length > 0 && v[0] != _chainHqName)
                    {   // 总店改了名 → 同步总店名标签
                        _chainHqName = v[0]; ChainMarkLocked(true, false, false);
                    }
                }
            }
            // 收集不再出现在 seen 里的 uid：删除
            List<string> toRemove = new List<string>();
            // Any stored uid not named in this message is removed, including those cut off by the
            // cap, so the peer's list replaces the local one.
            foreach (string uid in _shopDir.Keys)
            {
                if (!seen.Contains(uid)) toRemove.Add(uid);
            }
            foreach (string uid in toRemove)
            {
                _shopDir.Remove(uid);
                chg = true;             // 有变更时才写盘
            }
            if (chg) ShopDirSaveLocked();
        }
    }
    // 分店报来的店名/地址 → 更新到成员行上。
    private void ShopDirNoteMember(string shop, string name, string addr, string city)
    {
        // An empty name never overwrites a stored one.
        name = ShopDirClip(name, ProdCodeMaxLen);
        bool dirty = false;
        // 锁内只改内存，写盘放到锁外
        lock (_chainLock)
        {
            // Every member row with this uid is updated, not only the first.
            foreach (ChainMember m in _chainMembers)
            {
                if (m.Shop != shop) continue;
                if (name.Length > 0 && m.Name != name) { m.Name = name; dirty = true; }
                // A null addr or city means not reported and leaves the field alone; an empty
                // string clears it.
                if (addr != null) { addr = ShopDirClip(addr, StkExtraDays); if (m.Addr != addr) { m.Addr = addr; dirty = true; } }
                if (city != null) { city = ShopDirClip(city, 60); if (m.City != city) { m.City = city; dirty = true; } }
            }
            if (dirty) ChainMarkLocked(true, false, false);
        }
        if (dirty) ChainSaveNow(false);
    }

    // 启动时读回持久化的价格重算状态
    private void CsLoadPf(Dictionary<string, object> c)
    {
        // The "pf" object is optional; without it these fields keep their current values.
        Dictionary<string, object> m = WsGet(c, "pf") as Dictionary<string, object>;
        if (m != null)
        {
            _csPfRun = WsStr(m, "run"); _csPfParts = (int)WsNum(m, "parts");
            // Indices are appended to _csPfGot as read.
            foreach (object o in WsArr(WsGet(m, "got"))) _csPfGot.Add((int)CsD(o));
            _csPfDone = WsBool(m, "done"); _csPfDoneMs = (long)WsNum(m, "doneMs"); _csPfStartMs = (long)WsNum(m, "startMs");
            _csPfNew = (int)WsNum(m, "new"); _csPfFill = (int)WsNum(m, "fill"); _csPfDiff = (int)WsNum(m, "diff"); _csPfConf = (int)WsNum(m, "conf");
            _csPfPaused = WsBool(m, "paused"); _csPfGid = WsStr(m, "gid");
        }
        foreach (object o in WsArr(WsGet(c, "runs")))
        {
            Dictionary<string, object> r = o as Dictionary<string, object>;
            if (r == null) continue;
            CsRun cr = new CsRun();
            cr.Shop = WsStr(r, "shop"); cr.Run = WsStr(r, "run"); cr.Parts = (int)WsNum(r, "parts");
            cr.Next = (int)WsNum(r, "next"); cr.StartMs = (long)WsNum(r, "start");
            foreach (object a in WsArr(WsGet(r, "acked"))) cr.Acked.Add((int)CsD(a));
            if (cr.Next > 0) cr.Next = 0;   // 重启后从头重拉
            // A run needs both a shop and a run id; runs are keyed by shop, so a later entry for
            // the same shop replaces an earlier one.
            if (cr.Shop.Length > 0 && cr.Run.Length > 0) _csRuns[cr.Shop] = cr;
        }
    }
    // 序列化价格重算状态
    private void CsWritePf(StringBuilder sb)
    {
        // Starts with a comma, so it appends into an object the caller has already opened; keys
        // match those CsLoadPf reads, with "start" holding StartMs.
        sb.Append(",\"pf\":{\"run\":").Append(JsonQuote(_csPfRun)).Append(",\"parts\":").Append(_csPfParts)
          .Append(",\"done\":").Append(_csPfDone ? "true" : "false").Append(",\"doneMs\":").Append(_csPfDoneMs.ToString(CultureInfo.InvariantCulture))
          .Append(",\"startMs\":").Append(_csPfStartMs.ToString(CultureInfo.InvariantCulture)).Append(",\"new\":").Append(_csPfNew)
          .Append(",\"fill\":").Append(_csPfFill).Append(",\"diff\":").Append(_csPfDiff).Append(",\"conf\":").Append(_csPfConf)
          .Append(",\"paused\":").Append(_csPfPaused ? "true" : "false").Append(",\"gid\":").Append(JsonQuote(_csPfGid)).Append(",\"got\":[");
        bool fst = true; foreach (int x in _csPfGot) { if (!fst) sb.Append(','); fst = false; sb.Append(x); }
        sb.Append("]},\"runs\":[");
        fst = true;
        foreach (CsRun r in _csRuns.Values)
        {
            if (!fst) sb.Append(','); fst = false;
            // next is written as it stands, though CsLoadPf resets any positive value to 0.
            sb.Append("{\"shop\":").Append(JsonQuote(r.Shop)).Append(",\"run\":").Append(JsonQuote(r.Run)).Append(",\"parts\":").Append(r.Parts)
              .Append(",\"next\":").Append(r.Next).Append(",\"start\":").Append(r.StartMs.ToString(CultureInfo.InvariantCulture)).Append(",\"acked\":[");
            bool af = true; foreach (int a in r.Acked) { if (!af) sb.Append(','); af = false; sb.Append(a); }
            sb.Append("]}");
        }
        sb.Append(']');
    }
}
}
