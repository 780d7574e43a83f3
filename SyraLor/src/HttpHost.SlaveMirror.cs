/*
 * Keeps a slave hub in step with its master by pulling master data over HTTP and writing it
 * locally through the in-process /api/ingest endpoint. StartSlaveMirror starts one background
 * thread that calls SlaveMirrorTick every 5 seconds while _running is set; the tick mirrors images
 * on each pass and mirrors users, vouchers, suppliers and the catalog on their own timers.
 * SlaveStockAlignTick compares per-bucket product digests with the master, fetches only the rows
 * that differ, handles at most 4 buckets per call using _slvAlignCursor, and runs under
 * _rbRunLock. Rows still present in the pending ingest files are skipped so local edits not yet
 * accepted by the master are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>对齐用的主机条目 = 主机行的「同步字段」（产品 AM 合并键）。
        /// 镜像本身不带照片（image 被剥掉），绝不用镜像覆盖 image（空提交会抹掉照片）。
        /// 缺少的 maxStock/packQty/shortCode/discount/category/subcategory/supplier/nameZh 补默认值。
        /// 抬旗 importUpsert+stockSet+hostMirror：商家权限合并放行，库存改 stockSet。</summary>
        internal static string SlvAlignMirrorRow(string p)
        {
            // Null or empty input gives "", and the caller treats "" as a row to skip.
            if (string.IsNullOrEmpty(p)) return "";
            string s = p.Trim();
            // Only a single object literal passes: an array such as "[...]" or text that does not
            // end in "}" returns "".
            if (!s.StartsWith("{", StringComparison.Ordinal) || !s.EndsWith("}", StringComparison.Ordinal)) return "";
            s = DropJsonObjectKey(s, "image");
            s = DropJsonObjectKey(s, "dupBarcode");
            s = DropJsonObjectKey(s, "gapFill");
            // The three flags are removed here and appended once at the end, so the result never
            // carries them twice and a host value cannot turn them off.
            s = DropJsonObjectKey(s, "importUpsert");
            s = DropJsonObjectKey(s, "stockSet");
            s = DropJsonObjectKey(s, "hostMirror");
            var add = new System.Text.StringBuilder();
            // A missing field gets an explicit default, so every row sent to ingest names each of
            // these keys.
            if (!JsonHasField(s, "maxStock")) add.Append(",\"maxStock\":null");
            if (!JsonHasField(s, "packQty")) add.Append(",\"packQty\":null");
            if (!JsonHasField(s, "shortCode")) add.Append(",\"shortCode\":\"\"");
            if (!JsonHasField(s, "discount")) add.Append(",\"discount\":0");
            if (!JsonHasField(s, "category")) add.Append(",\"category\":\"\"");
            if (!JsonHasField(s, "subcategory")) add.Append(",\"subcategory\":\"\"");
            if (!JsonHasField(s, "supplier")) add.Append(",\"supplier\":\"\"");
            if (!JsonHasField(s, "nameZh")) add.Append(",\"nameZh\":\"\"");
            // 在同一个对象的结尾 } 之前追加，保证返回对象字面。
            add.Append(",\"importUpsert\":true,\"stockSet\":true,\"hostMirror\":true");
            // The closing brace and any whitespace before it are cut off so the extra fields can
            // go inside the same object, e.g. "{ \"id\":5 }" becomes "{ \"id\":5" and then gets
            // the tail and a new "}".
            string inner = s.Substring(0, s.Length - 1).TrimEnd();
            // When nothing is left but "{" (for example the input was "{}"), the tail's leading
            // comma is dropped so the result stays valid JSON.
            bool empty = inner == "{";
            string tail = add.ToString();
            if (empty) tail = tail.Substring(1);
            return inner + tail + "}";
        }

        /// <summary>
        /// Fills the two sets with ids and lowercased barcodes from the products and stocks arrays
        /// of both pending ingest files; returns false if reading or parsing either file throws,
        /// which makes the caller stop the whole align pass.
        /// </summary>
        private bool SlvAlignHeldKeys(HashSet<string> ids, HashSet<string> bcs)
        {
            var files = new string[] {
                System.IO.Path.Combine(StoreDir(), PendingIngestName),
                System.IO.Path.Combine(_dataDir, PendingIngestName) };
            for (int k = 0; k < files.Length; k++)
            {
                try
                {
                    if (!System.IO.File.Exists(files[k])) continue;
                    byte[] buf = System.IO.File.ReadAllBytes(files[k]);
                    if (buf == null || buf.Length == 0) continue;
                    var arrs = new string[] { "products", "stocks" };
                    for (int a = 0; a < arrs.Length; a++)
                    {
                        var objs = ShopTicketSync.ObjectsInArray(buf, arrs[a]);
                        if (objs == null) continue;
                        for (int i = 0; i < objs.Count; i++)
                        {
                            string id = ShopTicketSync.JsonBare(objs[i], "id");
                            // Falls back to the quoted form when the bare value is empty; after
                            // trimming quotes, 12 and "12" give the same key, and "0" is never
                            // added.
                            if (id.Length == 0) id = PrinterBridge.JsonStr(objs[i], "id");
                            id = id.Trim().Trim('"');
                            if (id.Length > 0 && id != "0") ids.Add(id);
                            // Lowercased so it matches the need-list barcodes, which are
                            // lowercased the same way.
                            string bc = (PrinterBridge.JsonStr(objs[i], "barcode") ?? "").Trim().ToLowerInvariant();
                            if (bc.Length > 0) bcs.Add(bc);
                        }
                    }
                }
                catch { return false; }
            }
            return true;
        }

        /// <summary>商品库对齐兜底：按「桶」增量补缺——和主机比每个桶的
        /// 行数+校验，只把主机有、我没有或校验不同的行补来并落库。
        /// 镜像抬旗：带 importUpsert 让商家权限的 ingest 也能 upsert，
        /// 库存改 stockSet（精确设值）。</summary>
        private bool SlaveStockAlignTick()
        {
            // Returns true only when the local index or local digest is not ready yet, or when
            // more differing buckets remain in this pass; every failure and the fully aligned case
            // return false, and each exit records its reason in _slvAlignState.
            if (HubKind() != "slave") { _slvAlignState = "host"; return false; }
            if (BoundDev().Length == 0 || !_bindOk) { _slvAlignState = "unbound"; return false; }
            if (_rbHoldDigest) { _slvAlignState = "rebuild_hold"; return false; }
            if (WindowDigestActive()) { _slvAlignState = "window"; return false; }
            // TryEnter does not wait: if _rbRunLock is already held the call gives up with "busy",
            // and the finally block releases the lock only on paths that acquired it.
            if (!System.Threading.Monitor.TryEnter(_rbRunLock)) { _slvAlignState = "busy"; return false; }
            try
            {
                // Checked again after taking the lock, because the hold flag can be set between
                // the first check and acquiring the lock.
                if (_rbHoldDigest) { _slvAlignState = "rebuild_hold"; return false; }
                string baseUrl = MasterBaseUrl();
                if (baseUrl.Length == 0) { _slvAlignState = "no_master"; return false; }
                // Exceptions from building the index are swallowed; readiness is judged only by
                // _prodIdxReady afterwards.
                if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
                if (!_prodIdxReady) { _slvAlignState = "index_not_ready"; return true; }
                string key = PeerAccessCode();
                string devId = _deviceId ?? "";
                string qk = MasterAuth(key);
                // 商品库对齐 = 按「桶」增量补缺：只补缺，不整站搬。
                int mTotal;
                // Fetches the master's per-bucket summary; a master reporting zero rows or no
                // buckets is treated as unavailable, not as an empty catalog to align to.
                string masterDig = FetchRemoteJson("GET", baseUrl + "/api/prod-digest?sum=1&" + qk, null, key, devId, "pc", "", 20000);
                var mBuckets = ParseDigestBuckets(masterDig, out mTotal);
                if (mBuckets == null || mTotal <= 0 || mBuckets.Count == 0)
                { _slvAlignState = "master_unavailable"; return false; }
                // 本机摘要只读。
                int lTotal;
                var lBuckets = ParseDigestBuckets(LocalDigestSumJson(), out lTotal);
                if (lBuckets == null) { _slvAlignState = "local_not_ready"; return true; }
                // Only buckets whose count or checksum differ between master and local are kept.
                var diff = SlvAlignDiffBuckets(mBuckets, lBuckets);
                _slvAlignDiff = diff.Count;
                _slvAlignAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                if (diff.Count == 0)
                {
                    _slvAlignState = "ok"; _slvAlignNote = "";
                    // Resetting the cursor here makes the next call scan from the first bucket
                    // again.
                    _slvAlignCursor = -1; // 已对齐：下轮从头重新数（主机新增的桶由此发现）
                    return false;
                }
                // 分块续接：每轮补 4 桶；全部扫完游标归 -1 从头再数一遍。
                bool more;
                // The cursor holds the last bucket handled in the previous call, with -1 meaning
                // start over; "more" tells whether differing buckets remain after this chunk.
                List<int> pick = SlvAlignPickBuckets(diff, _slvAlignCursor, 4, out more);
                if (pick.Count == 0) { _slvAlignCursor = -1; return false; }
                var picked = new List<string>();
                for (int i = 0; i < pick.Count; i++) picked.Add(pick[i].ToString(CultureInfo.InvariantCulture));
                // Bucket numbers are joined into one query value, e.g. buckets 3, 7 and 12 give
                // "3,7,12".
                string bq = string.Join(",", picked.ToArray());
                // 主机侧：所选桶的 [id,digest] 行数组。
                string masterLines = FetchRemoteJson("GET", baseUrl + "/api/prod-digest?b=" + bq + "&" + qk, null, key, devId, "pc", "", 20000);
                // A null result means the reply could not be parsed, which differs from an empty
                // list of rows.
                var mItems = ParseDigestItems(masterLines);
                if (mItems == null) { _slvAlignState = "master_unavailable"; return false; }
                // 本机侧：同一批桶的行数组（只读）。
                var lr = ProdDigestBuckets(bq);
                string localLines = lr != null && lr.Body != null ? Encoding.UTF8.GetString(lr.Body) : "";
                var lItems = ParseDigestItems(localLines);
                if (lItems == null) { _slvAlignState = "local_not_ready"; return true; }
                // 只补「主机有、我没有或校验不同」的行：本机专有的行保留。
                var need = SlvAlignNeedItems(mItems, lItems);
                var fetch = new List<string>();
                int heldSkip = 0, stuckSkip = 0;
                if (need.Count > 0)
                {
                    // 待同步包里尚未被主机认账的行（按 id 或条码）跳过，免得用主机旧值覆盖本机未认账的改动。
                    var heldIds = new HashSet<string>(StringComparer.Ordinal);
                    var heldBcs = new HashSet<string>(StringComparer.Ordinal);
                    // An unreadable pending file stops the pass rather than risk overwriting
                    // unconfirmed local edits.
                    if (!SlvAlignHeldKeys(heldIds, heldBcs)) { _slvAlignState = "pending_unreadable"; return false; }
                    // At most 800 ids are queued per call; the rest are left for later calls,
                    // since these buckets still differ.
                    for (int n = 0; n < need.Count && fetch.Count < 800; n++)
                    {
                        int hid = (int)need[n][0];
                        string idk = hid.ToString(CultureInfo.InvariantCulture);
                        string bck = (Convert.ToString(need[n][2], CultureInfo.InvariantCulture) ?? "").Trim().ToLowerInvariant();
                        if (heldIds.Contains(idk) || (bck.Length > 0 && heldBcs.Contains(bck))) { heldSkip++; continue; }
                        // 同一 id|digest 已补取 ≥2 次仍不平 → 不再拉这行（计入 stuck）。
                        string key2 = idk + "|" + Convert.ToString(need[n][1], CultureInfo.InvariantCulture);
                        // _slvAlignTries is a shared field, so reads and updates happen under its
                        // own lock.
                        lock (_slvAlignTries)
                        {
                            int tries;
                            _slvAlignTries.TryGetValue(key2, out tries);
                            if (tries >= 2) { stuckSkip++; continue; }
                            // Once more than 20000 keys accumulate, every count is cleared, which
                            // makes previously stuck rows eligible again.
                            if (_slvAlignTries.Count > 20000) _slvAlignTries.Clear();
                            // The attempt is counted before the fetch, so a failed or unwritten
                            // fetch still uses up a try.
                            _slvAlignTries[key2] = tries + 1;
                        }
                        fetch.Add(idk);
                    }
                }
                // 从主机按 id 分批拉补缺行落本机。
                int fetched = 0, wrote = 0, stockN = 0;
                // Ids go out in batches of 200, e.g. 450 ids give 200, 200 and 50, and the loop
                // stops early once _running is cleared.
                for (int i = 0; i < fetch.Count && _running; i += 200)
                {
                    int cnt = Math.Min(200, fetch.Count - i);
                    var bCur = fetch.GetRange(i, cnt);
                    // The whole comma list is escaped as one query value.
                    string resp = FetchRemoteJson("GET", baseUrl + "/api/prod-digest?ids=" + Uri.EscapeDataString(string.Join(",", bCur.ToArray())) + "&" + qk, null, key, devId, "pc", "", 20000);
                    // Any failed batch ends the call with the cursor unchanged, so the same
                    // buckets are tried again; batches already written stay written.
                    if (string.IsNullOrEmpty(resp) || resp.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                    { _slvAlignState = "master_unavailable"; return false; }
                    var rows = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(resp), "products");
                    if (rows == null) { _slvAlignState = "master_unavailable"; return false; }
                    fetched += rows.Count;
                    var good = new List<string>();
                    var pendStock = new List<string>();
                    for (int r = 0; r < rows.Count; r++)
                    {
                        string p = rows[r];
                        // Deleted master rows are neither written nor counted.
                        if (string.IsNullOrEmpty(p) || JsonFlagTrue(p, "deleted")) continue;
                        // 只镜像「产品 AM 合并键」有的字段；image 不补。
                        string item = SlvAlignMirrorRow(p);
                        if (item.Length == 0) continue;
                        good.Add(item);
                        // 本机没有此行或 stockShop 不同：计入库存差异条数。
                        string pbc = PrinterBridge.JsonStr(p, "barcode");
                        string pid = ShopTicketSync.JsonBare(p, "id");
                        // stockShop is preferred and stock is the fallback.
                        string pst = JsonNumber(p, "stockShop");
                        if (pst.Length == 0) pst = JsonNumber(p, "stock");
                        ProdLite lp = null;
                        try { lp = FindProdLite(pbc, pid); } catch { lp = null; }
                        // Counted before the write: no local row, no master stock, or a difference
                        // of at least 1e-7, e.g. master 5 against local 4.
                        if (lp == null || pst.Length == 0 || Math.Abs(ParseNum(pst) - lp.StockShop) >= 1e-07)
                            stockN++;
                    }
                    // A batch with nothing writable skips both the ingest post and the stock
                    // broadcast.
                    if (good.Count == 0) continue;
                    string qb = "{\"importUpsert\":true,\"products\":[" + string.Join(",", good.ToArray()) + "]}";
                    // The merged batch goes to this process's own ingest handler with the same
                    // access key and device id used for the master.
                    LocalHttp res = ServeLocal("POST", "/api/ingest", Encoding.UTF8.GetBytes(qb), key, devId, "pc", "");
                    string rb = res != null && res.Body != null ? Encoding.UTF8.GetString(res.Body) : "";
                    // Failure is a missing reply, a non-200 code, or an ok:false anywhere in the
                    // reply body.
                    if (res == null || res.Code != 200 || rb.IndexOf("\"ok\":false", StringComparison.Ordinal) >= 0)
                    { _slvAlignState = "local_write_failed"; return false; }
                    wrote += good.Count;
                    // 合并写完后按最终库存广播。
                    for (int sr = 0; sr < rows.Count; sr++)
                    {
                        // Each row is looked up again after the write, so the broadcast carries
                        // stock as stored locally; rows not found are left out.
                        string p = rows[sr];
                        if (string.IsNullOrEmpty(p) || JsonFlagTrue(p, "deleted")) continue;
                        ProdLite lp2 = null;
                        try { lp2 = FindProdLite(PrinterBridge.JsonStr(p, "barcode"), ShopTicketSync.JsonBare(p, "id")); } catch { lp2 = null; }
                        if (lp2 != null) pendStock.Add(ProdLiteStockPatchJson(lp2));
                    }
                    if (pendStock.Count > 0)
                    {
                        // Broadcast errors are ignored because the local write already succeeded.
                        try { NotifyLiveIngest("{\"stocks\":[" + string.Join(",", pendStock.ToArray()) + "]}"); } catch { }
                    }
                }
                // The last picked bucket becomes the resume point; when nothing remains the cursor
                // returns to -1 and the next call rescans from the start.
                _slvAlignCursor = more ? pick[pick.Count - 1] : -1;
                // These totals accumulate across calls and are not reset here.
                _slvAlignFixed += wrote;
                _slvAlignStockFixed += stockN;
                _slvAlignState = more ? "aligning" : "pass_done";
                _slvAlignNote = "buckets=" + bq + " need=" + need.Count + " wrote=" + wrote + " stock=" + stockN + " held=" + heldSkip + " stuck=" + stuckSkip;
                // Logged only when at least one row was written.
                if (wrote > 0) { try { BootLog.Mark("[slave] stock align " + _slvAlignNote + " diff=" + diff.Count); } catch { } }
                return more;
            }
            finally { System.Threading.Monitor.Exit(_rbRunLock); }
        }

        // ===================== 分站镜像 =====================
        // 后台线程定期从主机镜像图片、账号、会账、供应商与目录到本机。
        private void StartSlaveMirror()
        {
            // Exchange sets the flag to 1 and returns the old value, so a second call sees 1 and
            // returns without starting another thread.
            if (System.Threading.Interlocked.Exchange(ref _slvMirrorRun, 1) != 0) return;
            var t = new System.Threading.Thread(SlaveMirrorLoop);
            // A background thread does not keep the process alive at exit.
            t.IsBackground = true; t.Priority = System.Threading.ThreadPriority.BelowNormal; t.Name = "TORRELOR-SLAVE-MIRROR";
            t.Start();
        }

        private void SlaveMirrorLoop()
        {
            // If the first wait is interrupted the thread ends before any tick runs.
            try { System.Threading.Thread.Sleep(SlvMirFirstMs); } catch { return; }
            while (_running)
            {
                // An exception leaves its message in _slvMirNote and the loop keeps going.
                try { SlaveMirrorTick(); } catch (Exception ex) { _slvMirNote = "error " + ex.Message; }
                try { System.Threading.Thread.Sleep(5000); } catch { break; }
            }
        }

        /// <summary>
        /// Each mirror step has its own try, so one failing step does not stop the steps after it.
        /// </summary>
        private void SlaveMirrorTick()
        {
            if (HubKind() != "slave") return;
            if (BoundDev().Length == 0 || !_bindOk) return;
            string baseUrl = MasterBaseUrl();
            if (baseUrl.Length == 0) return;
            // DateTime ticks are 100 ns, so 600000000 ticks below equals 60 seconds.
            long now = DateTime.UtcNow.Ticks;
            try { SlaveMirrorImgRemoved(baseUrl); } catch { }
            try { SlaveMirrorImgKeep(baseUrl); } catch { }
            // The timestamp is updated before the call, so a failed mirror waits a full interval
            // before retrying.
            if (now - _slvMirUsersAt >= SlvMirUsersEvery) { _slvMirUsersAt = now; try { SlaveMirrorUsers(baseUrl); } catch { } }
            if (now - _slvMirVouchersAt >= SlvMirVouchersEvery) { _slvMirVouchersAt = now; try { SlaveMirrorVouchers(baseUrl); } catch { } }
            // Suppliers, supplier deletes and the catalog share one 60-second timer, each guarded
            // on its own.
            if (now - _slvMirSuppliersAt >= 600000000L) { _slvMirSuppliersAt = now; try { SlaveMirrorSuppliers(baseUrl); } catch { } try { SlaveMirrorSupplierDeletes(baseUrl); } catch { } try { SlaveMirrorCatalog(baseUrl); } catch { } }
        }

        // 主机应答 ok:false、带 _error 或不是 JSON 对象 = 失败，绝不当「主机零条」镜像。
        private static bool RemoteFailed(string raw)
        {
            // Examples: "" and "[...]" fail, "{\"ok\":true}" passes, and any reply containing
            // "\"ok\":false" fails even when nested.
            if (string.IsNullOrEmpty(raw)) return true;
            string t = raw.TrimStart();
            if (t.Length == 0 || t[0] != '{') return true;
            if (t.IndexOf("\"_error\"", StringComparison.Ordinal) >= 0) return true;
            if (t.IndexOf("\"ok\":false", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // 用户库：以主机账号表镜像本机（直接写本机账号文件）。
        private void SlaveMirrorUsers(string baseUrl)
        {
            string key = PeerAccessCode();
            string body = FetchRemoteJson("GET", baseUrl + "/api/users?" + MasterAuth(key), null, key, _deviceId ?? "", "pc", "", AmMergeAt);
            if (RemoteFailed(body)) return;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            List<string> users = ShopTicketSync.ObjectsInArray(bytes, "users");
            // An empty user list leaves local accounts unchanged.
            if (users.Count == 0) return;
            // 按 username 去重；主机没有任何 owner 账号时跳过镜像（免清空本机账号）。
            var nameUsers = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            bool hasOwner = false;
            for (int i = 0; i < users.Count; i++)
            {
                string u = users[i];
                string nm = (ShopTicketSync.JsonStr(u, "username") ?? "").Trim();
                // The first record for a username wins; blank names and later duplicates are
                // dropped.
                if (nm.Length == 0 || !seen.Add(nm)) continue;
                string ow = ShopTicketSync.JsonBare(u, "owner");
                // owner counts when its bare value is true or 1.
                if (ow == "true" || ow == "1") hasOwner = true;
                nameUsers.Add(StripHugeAvatars(u));
            }
            if (!hasOwner || nameUsers.Count == 0) return;
            // The lock serializes the read-compare-write of the users file.
            lock (_slvMirUsersLock)
            {
                string ufile = UsersFile();
                string local = "";
                // A read error ends the mirror rather than rebuilding the file from an empty local
                // view.
                try { if (File.Exists(ufile)) local = File.ReadAllText(ufile, Encoding.UTF8); } catch { return; }
                var localUsers = local.Length > 0 ? ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(local), "users") : new List<string>();
                // 内容相同（头像不计）就不落盘。
                if (SlvMirSameUsers(nameUsers, localUsers)) return;
                // 账号删除表：合并主机的记录，取较新的时间。
                var delUsers = ParseNumMap(local, "deletedUsers");
                // For each name the newer deletion time wins, e.g. local bob:100 and host bob:200
                // give 200.
                foreach (var kv in ParseNumMap(body, "deletedUsers"))
                {
                    long cur; if (!delUsers.TryGetValue(kv.Key, out cur) || kv.Value > cur) delUsers[kv.Key] = kv.Value;
                }
                // 本机有而主机无的账号记为现在删除。
                long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                // Local-only users are marked deleted at the current time unless a later time is
                // already recorded.
                for (int d = 0; d < localUsers.Count; d++)
                {
                    string nm = (ShopTicketSync.JsonStr(localUsers[d], "username") ?? "").Trim();
                    if (nm.Length == 0 || seen.Contains(nm)) continue;
                    long cur;
                    if (!delUsers.TryGetValue(nm, out cur) || cur < nowMs) delUsers[nm] = nowMs;
                }
                // 主机在册的账号不在删除表里。
                foreach (string nm in seen) delUsers.Remove(nm);
                // lastUser is kept from the local file, since the host reply does not supply it
                // here.
                string lastU = local.Length > 0 ? (ShopTicketSync.JsonStr(local, "lastUser") ?? "") : "";
                var recs = new StringBuilder();
                // The new file holds the host's users, the local lastUser and the merged deletion
                // map.
                recs.Append("{\"ok\":true,\"users\":[").Append(string.Join(",", nameUsers.ToArray())).Append(']');
                recs.Append(",\"lastUser\":").Append(JsonQuote(lastU));
                recs.Append(",\"deletedUsers\":{");
                bool firstU = true;
                foreach (var kv in delUsers)
                {
                    if (!firstU) recs.Append(',');
                    firstU = false;
                    recs.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                }
                recs.Append("}}");
                WriteUsersRaw(recs.ToString());
                _slvMirNote = "users " + localUsers.Count + "->" + nameUsers.Count;
                // Logged only when the account count changes.
                if (localUsers.Count != nameUsers.Count) { try { BootLog.Mark("[slave] users mirror " + localUsers.Count + " -> " + nameUsers.Count); } catch { } }
            }
        }

        // 本机账号与主机账号逐个相同（头像字段不计）→ 免落盘。
        // 比较不依赖顺序：按 username 建 map，头像字段剥离后比。
        private static bool SlvMirSameUsers(List<string> host, List<string> local)
        {
            // Unequal counts mean different; a blank or duplicate local name also returns false,
            // which forces a rewrite.
            if (host == null || local == null || host.Count != local.Count) return false;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < local.Count; i++)
            {
                string nm = (ShopTicketSync.JsonStr(local[i], "username") ?? "").Trim();
                if (nm.Length == 0 || map.ContainsKey(nm)) return false;
                // The avatar key is removed on both sides so avatar changes alone do not cause a
                // write.
                map[nm] = DropJsonObjectKey(local[i], "avatar");
            }
            // The caller passes host names already deduplicated, so with equal counts each host
            // name must match a distinct local entry.
            for (int i = 0; i < host.Count; i++)
            {
                string nm = (ShopTicketSync.JsonStr(host[i], "username") ?? "").Trim();
                string a;
                if (!map.TryGetValue(nm, out a)) return false;
                if (!string.Equals(a, DropJsonObjectKey(host[i], "avatar"), StringComparison.Ordinal)) return false;
            }
            return true;
        }

        // 解析 "key":{"name":毫秒,...} 这种 JSON 对象。
        internal static Dictionary<string, long> ParseNumMap(string json, string key)
        {
            // Hand-written scanner: it finds the first occurrence of the quoted key anywhere in
            // the text, e.g. {"deletedUsers":{"bob":1700,"amy":0}} gives only bob=1700.
            var m = new Dictionary<string, long>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return m;
            int p = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (p < 0) return m;
            // The colon search starts just past the quoted key.
            int o = json.IndexOf(':', p + key.Length + 2);
            if (o < 0) return m;
            o++;
            while (o < json.Length && char.IsWhiteSpace(json[o])) o++;
            // 非对象（例如 "key":null）按「读不到」处理。
            if (o >= json.Length || json[o] != '{') return m;
            o++;
            while (o < json.Length && (char.IsWhiteSpace(json[o]) || json[o] == ',')) o++;
            // Reading continues while the next token is a quoted name and stops at "}" or any
            // other character.
            while (o < json.Length && json[o] != '}' && json[o] == '"')
            {
                var name = new StringBuilder();
                o++;
                // A backslash makes the following character be taken as-is, so \" puts a quote
                // into the name.
                while (o < json.Length && json[o] != '"') { if (json[o] == '\\' && o + 1 < json.Length) o++; name.Append(json[o]); o++; }
                o++;
                while (o < json.Length && (char.IsWhiteSpace(json[o]) || json[o] == ':')) o++;
                int s = o;
                while (o < json.Length && json[o] != ',' && json[o] != '}' && !char.IsWhiteSpace(json[o])) o++;
                // Surrounding quotes are trimmed, so a value like "123" is still read as a number.
                string raw = json.Substring(s, o - s).Trim('"');
                double ms;
                // Zero, negative or unparseable values and empty names are skipped; fractions are
                // truncated, and a repeated name keeps its last value.
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out ms) && ms > 0 && name.Length > 0)
                    m[name.ToString()] = (long)ms;
                while (o < json.Length && (char.IsWhiteSpace(json[o]) || json[o] == ',')) o++;
            }
            return m;
        }

        // 会账：以主机存票镜像补齐本机缺码；主机已关闭而本机未关闭且状态不同的也合并上去。
        private void SlaveMirrorVouchers(string baseUrl)
        {
            string key = PeerAccessCode();
            string body = FetchRemoteJson("GET", baseUrl + "/api/vouchers?" + MasterAuth(key), null, key, _deviceId ?? "", "pc", "", 15000);
            // Both conditions are required: no failure marker and an explicit ok:true.
            if (RemoteFailed(body) || body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
            List<string> hostV = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(body), "vouchers");
            if (hostV.Count == 0) return;
            // Local vouchers are read by calling the handler directly with a loopback request, not
            // over the network.
            var reqPull = new HttpReq { Method = "GET", Path = "/api/vouchers", RemoteIp = IPAddress.Loopback };
            HttpRes lres = HandleVouchersRange(reqPull);
            if (lres == null || lres.Body == null || lres.Code != 200) return;
            List<string> localV = ShopTicketSync.ObjectsInArray(lres.Body, "vouchers");
            // Codes are matched without regard to case, and the first local voucher for each code
            // is kept.
            var lix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < localV.Count; i++)
            {
                string c = ShopTicketSync.JsonStr(localV[i], "code");
                if (c.Length > 0 && !lix.ContainsKey(c)) lix[c] = localV[i];
            }
            var need = new List<string>();
            for (int i = 0; i < hostV.Count; i++)
            {
                string o = hostV[i];
                string code = ShopTicketSync.JsonStr(o, "code");
                if (code.Length == 0) continue;
                string ex;
                // A new host code is also recorded in the index, so a later host duplicate of that
                // code is not queued again.
                if (!lix.TryGetValue(code, out ex)) { need.Add(o); lix[code] = o; continue; }
                string hc = ShopTicketSync.JsonStr(o, "closed_at"), lc = ShopTicketSync.JsonStr(ex, "closed_at");
                // Example: host closed_at set with status "closed", local closed_at empty with
                // status "open" → the host record is sent.
                if (hc.Length > 0 && lc.Length == 0 && !string.Equals(ShopTicketSync.JsonStr(o, "status"), ShopTicketSync.JsonStr(ex, "status"), StringComparison.Ordinal)) need.Add(o);
            }
            if (need.Count == 0) return;
            // Batches of 200; a non-200 reply stops the rest without a note or log, and earlier
            // batches stay written.
            for (int off = 0; off < need.Count && _running; off += 200)
            {
                int cnt = Math.Min(200, need.Count - off);
                string qb = "{\"vouchers\":[" + string.Join(",", need.GetRange(off, cnt).ToArray()) + "]}";
                LocalHttp res = ServeLocal("POST", "/api/ingest", Encoding.UTF8.GetBytes(qb), key, _deviceId ?? "", "pc", "");
                if (res == null || res.Code != 200) return;
            }
            _slvMirNote = "vouchers +" + need.Count;
            try { BootLog.Mark("[slave] vouchers mirror +" + need.Count + " (host " + hostV.Count + ", local " + localV.Count + ")"); } catch { }
        }

        // 供应商：以主机供应商表镜像（比对名称/电话/电邮/联系人/地址五字段）。
        private void SlaveMirrorSuppliers(string baseUrl)
        {
            string key = PeerAccessCode();
            string body = FetchRemoteJson("GET", baseUrl + "/api/phone-seed?part=suppliers&" + MasterAuth(key), null, key, _deviceId ?? "", "pc", "", 20000);
            if (RemoteFailed(body) || body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
            List<string> hostS = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(body), "suppliers");
            if (hostS.Count == 0) return;
            // 本机供应商编辑还在待同步包里时跳过这些行：用主机旧值覆盖待同步行会回档。
            var pend = SlvMirPendingSupplierKeys();
            if (pend == null) return;
            List<string> localS = PhoneSeedSupplierList();
            var lix = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < localS.Count; i++)
            {
                // The first local supplier for each key is used for comparison.
                string k = SeedSupplierKey(localS[i]);
                if (k.Length > 0 && !lix.ContainsKey(k)) lix[k] = localS[i];
            }
            var fields = new string[] { "name", "phone", "email", "contact", "address" };
            var need = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < hostS.Count; i++)
            {
                string o = hostS[i];
                if (string.IsNullOrEmpty(o) || JsonFlagTrue(o, "deleted")) continue;
                string code = PrinterBridge.JsonStr(o, "code").Trim();
                // Rows without a code, with an unassigned code, without a name, with no key or
                // with a repeated key are skipped.
                if (code.Length == 0 || ShopTicketSync.IsUnassignedSupplierCode(code)) continue;
                if (PrinterBridge.JsonStr(o, "name").Trim().Length == 0) continue;
                string k = SeedSupplierKey(o);
                if (k.Length == 0 || !seen.Add(k)) continue;
                // Suppliers still waiting in a pending file keep their local values.
                if (pend.Contains(k)) continue;
                string ex;
                if (!lix.TryGetValue(k, out ex)) { need.Add(o); continue; }
                // Any difference in the five trimmed fields resends the whole host row; a row is
                // queued at most once.
                for (int f = 0; f < fields.Length; f++)
                {
                    if (!string.Equals(PrinterBridge.JsonStr(o, fields[f]).Trim(), PrinterBridge.JsonStr(ex, fields[f]).Trim(), StringComparison.Ordinal)) { need.Add(o); break; }
                }
            }
            if (need.Count == 0) return;
            // All changed suppliers are sent in one ingest post, without batching.
            string qb = "{\"suppliers\":[" + string.Join(",", need.ToArray()) + "]}";
            LocalHttp res = ServeLocal("POST", "/api/ingest", Encoding.UTF8.GetBytes(qb), key, _deviceId ?? "", "pc", "");
            if (res == null || res.Code != 200) return;
            _slvMirNote = "suppliers +" + need.Count;
            try { BootLog.Mark("[slave] suppliers mirror " + need.Count + " (host " + hostS.Count + ", local " + localS.Count + ")"); } catch { }
        }

        // store + 数据目录待同步包里供应商的键集；读不了返回 null。
        private HashSet<string> SlvMirPendingSupplierKeys()
        {
            // Keys from the store and data-directory pending files are merged into one set; any
            // read or parse error returns null rather than a partial set.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var files = new string[] {
                System.IO.Path.Combine(StoreDir(), PendingIngestName),
                System.IO.Path.Combine(_dataDir, PendingIngestName) };
            for (int k = 0; k < files.Length; k++)
            {
                try
                {
                    if (!System.IO.File.Exists(files[k])) continue;
                    byte[] buf = System.IO.File.ReadAllBytes(files[k]);
                    if (buf == null || buf.Length == 0) continue;
                    var objs = ShopTicketSync.ObjectsInArray(buf, "suppliers");
                    for (int i = 0; i < objs.Count; i++)
                    {
                        string sk = SeedSupplierKey(objs[i]);
                        if (sk.Length > 0) keys.Add(sk);
                    }
                }
                catch { return null; }
            }
            return keys;
        }
    }
}
