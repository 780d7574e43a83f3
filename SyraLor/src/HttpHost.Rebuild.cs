/*
 * Keeps a slave's shop file and sales in line with its master over HTTP. A rebuild asks the master
 * for a product snapshot and downloads it to a side file. It compares the snapshot's per-bucket
 * digest with the master's live bucket summary, and only then swaps the file in under the shop
 * write lock and drops every cache built from the old file. Bucket digests also drive the
 * barcode-mismatch counter and the align helpers, which list differing buckets, pick a window
 * after a cursor and select host items whose digest value differs locally. A second strand serves
 * sale uids and raw sale objects to peers, and a background loop on a bound slave uses those
 * endpoints to fetch and ingest sales it lacks, remembering uids the master never returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 按差异桶向主机要商品摘要（最多 96 个桶），数出条码和本机对不上的商品：
        // 同一 id 条码不同，或主机的条码在本机落在别的 id 上。
        // 摘要拉不到时回已数到的个数，一个都没数到就回 -1。
        private int CountIdMismatches(string baseUrl, string auth, string code,
            List<int> diff)
        {
            // Mismatches are summed across all batches, so a fetch that fails part way still
            // reports what earlier batches found.
            int n = 0;
            // Each pass sends one batch of at most AiqTokMax bucket numbers; the 96 bound is
            // checked against the batch's starting index only.
            for (int i = 0; i < diff.Count && i < 96; i += AiqTokMax)
            {
                var ids = new List<string>();
                // With diff [3,7,12] and a batch size of 2, the first request carries b=3,7 and
                // the second b=12.
                for (int j = i; j < diff.Count && j < i + AiqTokMax; j++)
                    ids.Add(diff[j].ToString(CultureInfo.InvariantCulture));
                string json = FetchRemoteJson("GET",
                    baseUrl + "/api/prod-digest?b=" + string.Join(",", ids.ToArray()) + "&" + auth,
                    null, code, _deviceId, "pc", "", 20000);
                var items = ParseDigestItems(json);
                // A null parse means the digest could not be fetched or read; -1 lets the caller
                // tell "no data at all" from "zero mismatches".
                if (items == null) return n > 0 ? n : -1;
                // The lock is held for the whole batch so _prodById and FindProdLiteLocked both
                // see the same index state.
                lock (_prodIdxLock)
                {
                    for (int k = 0; k < items.Count; k++)
                    {
                        // Slot 0 of a digest item is read as the product id and slot 2 as its
                        // barcode.
                        int id = (int)items[k][0];
                        string bc = ((string)items[k][2] ?? "").Trim();
                        if (id <= 0) continue;
                        ProdLite mine = null;
                        if (_prodById != null) _prodById.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out mine);
                        // Removed entries, or entries whose own Id disagrees with the lookup key,
                        // are treated as absent and fall through to the barcode lookup below.
                        if (mine != null && mine.Gone) mine = null;
                        if (mine != null && mine.Id != id) mine = null;
                        if (mine != null)
                        {
                            string mb = (mine.Barcode ?? "").Trim();
                            // A product counts only when both barcodes are non-empty and SameCode
                            // rejects the pair; an empty barcode on either side is not a mismatch.
                            if (bc.Length > 0 && mb.Length > 0 && !SameCode(mb, bc)) n++;
                        }
                        else if (bc.Length > 0)
                        {
                            // The host's barcode is looked up locally; it counts only when it
                            // resolves to a live product with a different positive id, and finding
                            // nothing counts as no mismatch.
                            var fb = FindProdLiteLocked(bc, "");
                            if (fb != null && !fb.Gone && fb.Id > 0 && fb.Id != id) n++;
                        }
                    }
                }
            }
            return n;
        }

        // 从房主机拉整本下来换掉自己的这一本。下载期间一律不动当前文件
        // （这台店员机此刻可能正被收银员操作），校验、备份、替换一气呵成。
        private bool RebuildFromMaster(string baseUrl, string auth, string code)
        {
            // Over a relay no snapshot is downloaded; the state becomes wait_lan and the call
            // reports failure.
            if (_viaRelay) { _rbState = "wait_lan"; return false; }
            // The hold flag is cleared only on the successful swap path further down; every other
            // exit leaves it set.
            _rbHoldDigest = true;
            string dir = Path.Combine(_dataDir, "rebuild");
            Directory.CreateDirectory(dir);
            // The snapshot is written only to this side file; the live shop file is untouched
            // until SwapShopFromSnapshot.
            string part = Path.Combine(dir, "shop-from-host.part");

            // Up to three attempts, with a 20 s pause before each retry. Download, read and verify
            // failures move to the next attempt, while a missing snapshot or a failed swap returns
            // at once.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0) Thread.Sleep(20000);
                _rbState = "snapshot";

                // 1) 让房主整本打一份快照
                string js = FetchRemoteJson("GET",
                    baseUrl + "/api/prod-snap?make=1&" + auth, null, code, _deviceId, "pc", "", 60000);
                long size = 0;
                // If the size field is missing or unparsable, size stays 0 and fails the size < 30
                // check below.
                long.TryParse(ShopTicketSync.JsonBare(js ?? "", "size"), out size);
                // The note keeps at most the first 160 characters of the master's reply.
                if (js == null || js.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0 || size < 30)
                { _rbState = "master_no_snapshot"; _rbNote = (js ?? "").Substring(0, Math.Min((js ?? "").Length, 160)); return false; }

                // 2) 分段下载（断了就接着拉）
                try { if (File.Exists(part) && new FileInfo(part).Length > size) File.Delete(part); } catch { }
                _rbState = "downloading"; _rbNote = "size=" + size;
                // 每一趟都从头下，不接上一趟留下的残档
                try { if (File.Exists(part)) File.Delete(part); } catch { }
                string derr;
                if (!DownloadRange(baseUrl + "/api/prod-snap?get=1&" + auth,
                        part, size, code, _deviceId, out derr))
                { _rbState = "download_failed"; _rbNote = derr; continue; }

                // 3) 校验：整档数得清，且桶摘要和现在的主机对得上
                _rbState = "verifying";
                byte[] whole;
                try { whole = File.ReadAllBytes(part); }
                catch (Exception e) { _rbState = "read_failed"; _rbNote = e.Message; continue; }
                // The download is unwrapped from its envelope before digesting, so buckets are
                // computed over the same product data the index reads.
                byte[] shopIn = ShopTicketSync.UnwrapShopEnvelope(whole);
                int snapCount;
                var snapB = DigestBucketsOfShop(shopIn, out snapCount);
                whole = null; shopIn = null;   // 大块数组不用等 GC

                // The master's summary is fetched after the download, so the snapshot is judged
                // against the master's state at this moment.
                string sumJs = FetchRemoteJson("GET",
                    baseUrl + "/api/prod-digest?sum=1&" + auth, null, code, _deviceId, "pc", "", 20000);
                int hostCount;
                var hostB = ParseDigestBuckets(sumJs, out hostCount);
                // An empty or unreadable digest on either side is a verify failure and leads to
                // another attempt, not to a swap.
                if (hostB == null || hostCount <= 0 || snapB == null || snapCount <= 0)
                { _rbState = "verify_failed"; _rbNote = "host=" + hostCount + " snap=" + snapCount; continue; }

                int diffN = 0;
                // 在快照里却不在主机摘要里的桶也算坏账，必须纠正
                foreach (var kv in hostB)
                {
                    long[] sv;
                    // A bucket differs when it is missing from the snapshot or when its count
                    // ([0]) or hash sum ([1]) differs.
                    if (!snapB.TryGetValue(kv.Key, out sv) || sv[0] != kv.Value[0] || sv[1] != kv.Value[1])
                        diffN++;
                }
                // Buckets present only in the snapshot are counted as differences too, so the
                // check runs both ways.
                foreach (var kv in snapB) if (!hostB.ContainsKey(kv.Key)) diffN++;
                // 预加件容忍：快照存盘这 1-2 秒里房主可能收了新货，偏一点正常
                int gap = Math.Abs(snapCount - hostCount);
                // With 1000 host buckets up to max(2, 20) = 20 differing buckets pass; with 60
                // buckets 60/50 is 1, so the floor of 2 applies. The product counts may also
                // differ by at most 20.
                bool same = gap <= 20 && diffN <= Math.Max(2, hostB.Count / 50);
                _rbNote = "snap=" + snapCount + " host=" + hostCount + " diffBuckets=" + diffN;
                if (!same) { _rbState = "verify_retry"; continue; }

                // 4) 从机自己录着、房主还没收到的货会因为整本替换被冲掉。
                //    有这种货就先不换，等它推完再来；等够了就照换。
                if (SlaveHasUnpushedProducts() && !RbWaitedEnough())
                { _rbState = "wait_unpushed"; return true; }

                // 5) 换档（备份、替换、清索引——见 SwapShopFromSnapshot）
                string bak, serr;
                if (!SwapShopFromSnapshot(part, out bak, out serr))
                { _rbState = "swap_failed"; _rbNote = serr; return false; }
                // Sequence, local time text and UTC ticks of this rebuild are recorded and
                // persisted by SaveRbState before the streak counters are reset.
                _rbSeq++;
                _rbLastAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                _rbLastDoneTicks = DateTime.UtcNow.Ticks;
                SaveRbState();
                _rbState = "rebuilt"; _rbNote = "snap=" + snapCount + " host=" + hostCount + " diffBuckets=" + diffN + " backup=" + Path.GetFileName(bak);
                _rbMismatchStreak = 0; _rbWideStreak = 0; _rbWaitSince = 0;
                _rbHoldDigest = false;
                try { BootLog.Mark("prod-rebuild done " + _rbNote); } catch { }
                return true;
            }
            // Reached only when all three attempts ended at a retryable step.
            return false;
        }

        // 把一份商品快照按桶算出摘要（和主机回的桶摘要对比用）
        private static Dictionary<int, long[]> DigestBucketsOfShop(byte[] shop, out int count)
        {
            count = 0;
            // Fewer than 30 bytes gives null with count 0, the same floor as the snapshot size
            // check.
            if (shop == null || shop.Length < 30) return null;
            var buckets = new Dictionary<int, long[]>();
            // Repeated ids are digested once; the first occurrence in the file wins.
            var seen = new HashSet<int>();
            int n = 0;
            try
            {
                ShopTicketSync.ForEachProduct(shop, (s, e) =>
                {
                    // Each product is read as the index reads it and bucketed as the host's
                    // summary does, so the two digests agree.
                    ProdLite p = ParseProdSpan(shop, s, e);
                    if (p == null || p.Id <= 0 || !seen.Add(p.Id)) return;
                    DigestBucketAdd(buckets, p);
                    n++;
                });
            }
            catch { return null; }
            // count is the number of distinct positive ids that were added to buckets.
            count = n;
            return buckets;
        }

        // 把下载好的快照换成本机的档：先备份旧档再替换，替换后长度对不上就报错；
        // 换好后清掉拆分状态、最近改动、商品索引和桶摘要缓存。出错时 err 带原因。
        private bool SwapShopFromSnapshot(string part, out string backup, out string err)
        {
            backup = ""; err = "";
            try
            {
                // The backup, replace and length check all run under the shop write lock so no
                // other writer touches the file mid-swap.
                lock (_shopWriteLock)
                {
                    string shop = ShopFile();
                    string bakDir = BackupDir();
                    Directory.CreateDirectory(bakDir);
                    if (File.Exists(shop))
                    {
                        // The backup name has one-second resolution and the copy overwrites, so
                        // two rebuilds within the same second share one backup file.
                        backup = Path.Combine(bakDir, "shop-before-rebuild-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                        File.Copy(shop, backup, true);
                    }
                    // The side file's length is taken before Replace or Move, because afterwards
                    // it no longer exists under that name.
                    long expect = new FileInfo(part).Length;
                    // File.Replace also keeps the previous shop file as shop.bak; File.Move is
                    // used when there is no shop file yet.
                    if (File.Exists(shop)) File.Replace(part, shop, shop + ".bak");
                    else File.Move(part, shop);
                    long after = new FileInfo(shop).Length;
                    // A length mismatch returns here, before any of the cache resets below are
                    // reached.
                    if (after != expect) { err = "replace"; return false; }
                    // Resetting these fields makes later code re-check the split state and file
                    // statistics of the new file.
                    _shopSplitTried = 0; _shopStatTicks = 0; _shopStatBytes = -1;
                }
                try { EnsureShopSplit(); } catch { }
                // Recent in-memory product and stock changes were made against the old file and
                // are dropped.
                lock (_liveLock) { _recentProducts.Clear(); _recentStocks.Clear(); }
                InvalidateProdIndexAfterShopFile();
                // 换了整本，按桶摘要的缓存必须作废，否则手机会比到旧算式上去
                lock (_digestSumLock) { _digestSumRev = ""; _digestSumJson = ""; }
                // The product index is rebuilt before listeners are notified, so anything reacting
                // to the change sees the new index.
                try { EnsureProductIndex(); } catch { }
                NotifyShopChanged();
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        // 手机种子接口：只回 uid，给店员机补业绩查询漏抓的小票时比对差集用。
        private HttpRes PhoneSeedSaleUids()
        {
            // An empty n means the full uid list with no limit.
            return PhoneSeedSaleUids("");
        }
        // 读销售明细整档；档被占着就隔 30ms 再读一次。读到的档里没有销售数组、
        // 或两次都读不到，就退回读商店整档。
        private byte[] PhoneSeedSalesBytes()
        {
            string sp = SalesFile();
            // At most two reads. A read that is busy waits 30 ms and tries again; after two busy
            // reads the shop file is read instead.
            for (int i = 0; i < 2; i++)
            {
                bool busy;
                byte[] b = ReadBytesSharedStrict(sp, out busy);
                // Sales bytes are returned only when they contain a sales array.
                if (b != null && ShopTicketSync.FindSalesArrayOpen(b) >= 0) return b;
                // No bytes and not busy means there is no sales file; null is returned without
                // falling back to the shop file.
                if (b == null && !busy) return null;   // 没有销售档
                // Bytes without a sales array go straight to the shop-file fallback with no second
                // try.
                if (b != null) break;
                try { Thread.Sleep(30); } catch { }
            }
            return ReadBytesOrNull(ShopFile());
        }


        private HttpRes PhoneSeedSaleUids(string nRaw)
        {
            // A blank or non-numeric n parses to 0, which means the full list.
            int limit = 0; int.TryParse((nRaw ?? "").Trim(), out limit);
            // 按文件 mtime + 长度缓存结果：从机每轮都来抓，
            // 读档的频率不该高于档本身变化的频率。
            string sp = SalesFile();
            long ticks = 0; long flen = -1;
            try
            {
                var fi = new FileInfo(sp);
                // If the sales file is missing, flen stays -1, so the cache check below never
                // matches and the list is rebuilt on every call.
                if (fi.Exists) { ticks = fi.LastWriteTimeUtc.Ticks; flen = fi.Length; }
            }
            catch { }
            string cachedJson = null;
            List<string> ordered = null;
            int total = 0;
            lock (_saleUidLock)
            {
                // The cache is reused only when write time and length both match and a reply was
                // stored before.
                if (flen >= 0 && ticks == _saleUidTicks && flen == _saleUidBytes && _saleUidJson.Length > 0)
                {
                    cachedJson = _saleUidJson; ordered = _saleUidList; total = _saleUidTotal;
                }
            }
            if (cachedJson == null)
            {
                byte[] data = PhoneSeedSalesBytes();
                // No readable bytes while the sales file exists is reported as busy (503), so the
                // caller can retry.
                if (data == null && File.Exists(sp)) return Json(503, "{\"ok\":false,\"error\":\"busy\"}");
                // 逐条收 uid，按扫出来的先后排；空 uid 不收但计入 total。
                var found = new List<string>(); int seen = 0;
                ShopTicketSync.ForEachSaleUid(data, (s0, e0, u0) => {
                    seen++;
                    if (u0.Length > 0) found.Add(u0);
                    return true;
                });
                // Uids keep scan order; total counts every sale seen, including those with an
                // empty uid.
                ordered = found; total = seen;
                var sb = new StringBuilder();
                sb.Append("{\"ok\":true,\"total\":").Append(total).Append(",\"uids\":[");
                for (int i = 0; i < ordered.Count; i++) { if (i > 0) sb.Append(','); sb.Append(JsonQuote(ordered[i])); }
                sb.Append("]}");
                cachedJson = sb.ToString();
                // The list object is shared with the cache, so later readers must only read it.
                lock (_saleUidLock)
                {
                    _saleUidTicks = ticks; _saleUidBytes = flen;
                    _saleUidJson = cachedJson; _saleUidList = ordered; _saleUidTotal = total;
                }
            }
            // n>0：只回 uid 列表前 n 条，省下从机的网络与解析
            if (limit <= 0 || ordered == null || limit >= ordered.Count) return Json(200, cachedJson);
            var sb2 = new StringBuilder();
            // With 1500 uids and n=600 the reply carries total 1500, newest 600, and the first 600
            // uids in scan order.
            sb2.Append("{\"ok\":true,\"total\":").Append(total).Append(",\"newest\":").Append(limit).Append(",\"uids\":[");
            for (int i = 0; i < limit; i++) { if (i > 0) sb2.Append(','); sb2.Append(JsonQuote(ordered[i])); }
            sb2.Append("]}");
            return Json(200, sb2.ToString());
        }

        // 按 uid 回原文：最多收 80 个 uid，扫销售档找到就回原文，全找到即止；
        // 档里没找到的再看内存里最近的销售。
        private HttpRes PhoneSeedSalesByUid(string raw)
        {
            // Ordinal set, so repeated uids in the request count once and case matters.
            var want = new HashSet<string>(StringComparer.Ordinal);
            foreach (var u in (raw ?? "").Split(','))
            {
                var t = u.Trim();
                // The number of uids accepted is capped by ProdCodeMaxLen; extras are ignored.
                if (t.Length > 0 && want.Count < ProdCodeMaxLen) want.Add(t);
            }
            var hits = new List<string>();
            if (want.Count > 0)
            {
                byte[] data = PhoneSeedSalesBytes();
                if (data == null && File.Exists(SalesFile())) return Json(503, "{\"ok\":false,\"error\":\"busy\"}");
                var got = new HashSet<string>(StringComparer.Ordinal);
                // Each hit is the raw bytes from s0 to e0 inclusive, decoded as UTF-8. Returning
                // false once every wanted uid is found stops the scan.
                ShopTicketSync.ForEachSaleUid(data, (s0, e0, u0) => {
                    if (u0.Length > 0 && want.Contains(u0) && got.Add(u0))
                        hits.Add(Encoding.UTF8.GetString(data, s0, e0 - s0 + 1));
                    return got.Count < want.Count;
                });
                // 档里没找到的，再看内存里最近的销售
                List<string> recent;
                // The recent sales are copied under the lock and then searched without holding it.
                lock (_liveLock) recent = new List<string>(_liveSales);
                for (int i = 0; i < recent.Count && got.Count < want.Count; i++)
                {
                    // Recent entries are JSON text; the uid field decides a match, and a uid
                    // already found on disk is not added twice.
                    string u = ShopTicketSync.JsonStr(recent[i] ?? "", "uid");
                    if (u.Length > 0 && want.Contains(u) && got.Add(u)) hits.Add(recent[i]);
                }
            }
            // 命中的订单顺手带回它的商品行，店员机回补漏抓时才有货名可打（从机不带）
            List<string> reconStocks = null;
            // A failed stock-row lookup only drops the stocks field; the sales are still returned.
            if (hits.Count > 0 && HubKind() != "slave")
            {
                try { reconStocks = IndexStockRows(hits); }
                catch { reconStocks = null; }
            }
            var sb = new StringBuilder();
            // Reply shape: ok, n (number of hits), the raw sales array and, when available, a
            // stocks array.
            sb.Append("{\"ok\":true,\"n\":").Append(hits.Count).Append(",\"sales\":");
            AppendRawObjects(sb, hits);
            if (reconStocks != null && reconStocks.Count > 0)
            {
                sb.Append(",\"stocks\":");
                AppendRawObjects(sb, reconStocks);
            }
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        // 从机补抓主机的销售明细：每轮取主机最新的 600 个 uid，本机没有的
        // 按 uid 分批拉回原文，走本机 ingest 入账。只要是已绑定的从机就跑，
        // 补不到不影响别的功能。
        private const int SlaveCatchEveryMs = 60000;
        private const int CatchUidMax = 600;        // 每轮最多比对的 uid 数
        private const int CatchReconBatch = 40;     // 每批向主机要的 uid 数
        private const int CatchSkipMax = 5000;      // 跳过表满了就清一次

        private void StartSlaveSalesCatchUp()
        {
            // 别复用 SlaveStockAlignLoop 的标记——两条线各守各的单实例。
            if (Interlocked.Exchange(ref _slaveCatchRun, 1) != 0) return;
            // A background thread does not keep the process alive on exit.
            new Thread(SlaveSalesCatchLoop) { IsBackground = true, Name = "TORRELOR-SLAVE-SALES" }.Start();
        }

        private void SlaveSalesCatchLoop()
        {
            // First tick runs 45 s after start; an interrupted sleep ends the thread.
            try { Thread.Sleep(45000); } catch { return; }
            while (_running)
            {
                // Exceptions are swallowed per tick, so one bad round does not stop the loop.
                try { SlaveSalesCatchTick(); } catch { }
                try { Thread.Sleep(SlaveCatchEveryMs); } catch { break; }
            }
        }

        private static List<string> CatchUidList(string json)
        {
            var outL = new List<string>();
            if (string.IsNullOrEmpty(json)) return outL;
            int p = json.IndexOf("\"uids\":[", StringComparison.Ordinal);
            if (p < 0) return outL;
            // 8 is the length of "uids":[ ; the list ends at the first ] after it, and quotes are
            // trimmed with no unescaping.
            int s = p + 8, e = json.IndexOf(']', s);
            if (e < 0) return outL;
            foreach (var t in json.Substring(s, e - s).Split(',')) {
                string u = t.Trim().Trim('"').Trim();
                if (u.Length > 0) outL.Add(u);
            }
            return outL;
        }

        private void SlaveSalesCatchTick()
        {
            // Runs only on a bound slave with a known master host.
            if (HubKind() != "slave") return;
            if (BoundDev().Length == 0 || !_bindOk) return;
            string host = NormHostPort(_masterHost);
            if (host.Length == 0) return;
            string code = PeerAccessCode(), dev = _deviceId ?? "";
            // The access code and device id travel as URL-escaped query parameters on every
            // request to the master.
            string auth = "k=" + Uri.EscapeDataString(code) + "&d=" + Uri.EscapeDataString(dev) + "&kind=pc";
            string baseUrl = "http://" + host + "/api/phone-seed?";

            string js = FetchRemoteJson("GET", baseUrl + "part=saleuids&n=" + CatchUidMax + "&" + auth,
                "", code, dev, "pc", "", 20000);
            if (string.IsNullOrEmpty(js) || js.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
            var uids = CatchUidList(js);
            if (uids.Count == 0) return;
            // The list is trimmed again in case the master returns more uids than asked for.
            if (uids.Count > CatchUidMax) uids.RemoveRange(CatchUidMax, uids.Count - CatchUidMax);

            var todo = new List<string>();
            for (int i = 0; i < uids.Count; i++)
            {
                string u = uids[i];
                // 问过主机、主机没回原文的 uid 不再问
                lock (_slaveCatchSkip)
                {
                    // Uids the master was already asked for and did not return are not asked for
                    // again.
                    if (_slaveCatchSkip.Contains(u)) continue;
                }
                bool have;
                lock (_liveLock) have = LiveSaleHasUidLocked(u);
                // If the disk check throws, the uid is treated as present and not fetched.
                if (!have) { try { have = SaleUidOnDisk(u); } catch { have = true; } }
                if (!have) todo.Add(u);
            }
            if (todo.Count == 0) return;

            int fetched = 0;
            // Missing uids go out in batches of 40: 95 uids become requests of 40, 40 and 15.
            for (int off = 0; off < todo.Count && _running; off += CatchReconBatch)
            {
                int n = Math.Min(CatchReconBatch, todo.Count - off);
                var slice = todo.GetRange(off, n);
                string r = FetchRemoteJson("GET", baseUrl + "part=salesbyuid&uids=" + Uri.EscapeDataString(string.Join(",", slice.ToArray())) + "&" + auth,
                    "", code, dev, "pc", "", 20000);
                // A failed request ends the whole tick, and nothing is added to the skip set for
                // that batch.
                if (string.IsNullOrEmpty(r) || r.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
                byte[] rb = Encoding.UTF8.GetBytes(r);
                var objs = ShopTicketSync.ObjectsInArray(rb, "sales");
                var stockObjs = ShopTicketSync.ObjectsInArray(rb, "stocks");
                // 只收这一批里问到的 uid，每个只收一次，本机已存的跳过
                var inSet = new HashSet<string>(slice, StringComparer.Ordinal);
                var got = new HashSet<string>(StringComparer.Ordinal);
                var chosen = new List<string>();
                for (int i = 0; i < objs.Count; i++)
                {
                    string u = ShopTicketSync.JsonStr(objs[i], "uid");
                    // Only uids asked for in this batch are taken, each once; objects without a
                    // uid are ignored.
                    if (u.Length == 0 || !inSet.Contains(u) || !got.Add(u)) continue;
                    // Sales that SaleStoredOnHost reports as already stored are not ingested
                    // again.
                    if (SaleStoredOnHost(u)) continue;
                    chosen.Add(objs[i]);
                }
                // 这一批接口没给回的记下，以后不重来
                for (int i = 0; i < slice.Count; i++)
                {
                    if (!got.Contains(slice[i]))
                    {
                        // Once the skip set holds more than CatchSkipMax uids it is emptied
                        // entirely before this uid is added.
                        lock (_slaveCatchSkip) { if (_slaveCatchSkip.Count > CatchSkipMax) _slaveCatchSkip.Clear(); _slaveCatchSkip.Add(slice[i]); }
                    }
                }
                if (chosen.Count == 0) continue;
                var body2 = new StringBuilder();
                body2.Append("{\"sales\":[").Append(string.Join(",", chosen.ToArray())).Append(']');
                // Every stock object in the reply is forwarded, not only those belonging to the
                // chosen sales.
                if (stockObjs.Count > 0) body2.Append(",\"stocks\":[").Append(string.Join(",", stockObjs.ToArray())).Append(']');
                body2.Append('}');
                // Ingest goes through the local request handler with the same code and device as a
                // peer POST.
                var res = ServeLocal("POST", "/api/ingest", Encoding.UTF8.GetBytes(body2.ToString()), code, dev, "pc", "");
                // A local ingest failure ends the tick; the batch's uids were not skipped, so they
                // are tried next round.
                if (res == null || res.Code != 200) return;  // 本机这轮失败就下次再说
                fetched += chosen.Count;
            }
            // The log line shows how many sales were ingested against how many were missing.
            if (fetched > 0) { try { BootLog.Mark("[slave] sales catch-up booked=" + fetched + " missing=" + todo.Count); } catch { } }
        }

        // 主机接口：从机 POST 一批 uid，主机回它自己档里没有的那些。
        // 纯读接口，不改主机账本；一次最多查 500 个。
        private const int ReconUidMax = 500;

        private HttpRes HandleSalesMissing(HttpReq req, string method, string device)
        {
            // Only POST is accepted, and a slave refuses with 409.
            if (method != "POST") return Json(405, "{\"ok\":false}");
            if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"not_host\"}");
            string body = BodyText(req.Body);
            var asked = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            bool bad;
            // A malformed uids field is rejected with 400, while a body without the field is
            // treated as an empty check.
            var list = ReconUidList(body ?? "", out bad);
            if (bad) return Json(400, "{\"ok\":false,\"error\":\"bad_uids\"}");
            foreach (var u in list)
            {
                // Blank or over-long uids are skipped. Duplicates keep first-seen order, and at
                // most 500 are checked.
                if (u.Length == 0 || u.Length > ProdCodeMaxLen) continue;
                if (seen.Add(u)) asked.Add(u);
                if (asked.Count >= ReconUidMax) break;
            }
            // 反查本机盘上的销售索引，索引没就绪就回 busy。
            if (asked.Count > 0)
            {
                bool ready;
                // The disk sales index is required only when there is something to check.
                try { ready = EnsureSalesDiskIdx(); } catch { ready = false; }
                if (!ready) return Json(503, "{\"ok\":false,\"error\":\"busy\"}");
            }
            var missing = new List<string>();
            for (int i = 0; i < asked.Count; i++)
            {
                bool have;
                // If the lookup throws, the uid is treated as held and not reported missing.
                try { have = SaleStoredOnHost(asked[i]); } catch { have = true; }
                if (!have) missing.Add(asked[i]);
            }
            if (missing.Count > 0) { try { BootLog.Mark("[host] sales-missing dev=" + (device ?? "") + " asked=" + asked.Count + " missing=" + missing.Count); } catch { } }
            var sb = new StringBuilder();
            // The reply echoes the host's device id, how many uids were checked and the cap, so
            // the caller can tell when its list was cut.
            sb.Append("{\"ok\":true,\"deviceId\":").Append(JsonQuote(_deviceId ?? ""))
                .Append(",\"asked\":").Append(asked.Count).Append(",\"max\":").Append(ReconUidMax)
                .Append(",\"missing\":[");
            for (int i = 0; i < missing.Count; i++) { if (i > 0) sb.Append(','); sb.Append(JsonQuote(missing[i])); }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        // 解析请求体的 "uids":["..."]；格式不对返回坏档（不当成空检查）
        private static List<string> ReconUidList(string json, out bool bad)
        {
            bad = false;
            var outL = new List<string>();
            if (string.IsNullOrEmpty(json)) return outL;
            // The first "uids" anywhere in the body is used; 6 is its length including the quotes.
            int p = json.IndexOf("\"uids\"", StringComparison.Ordinal);
            if (p < 0) return outL;                       // 没带 uids 字段：当空检查
            int s = p + 6;
            while (s < json.Length && char.IsWhiteSpace(json[s])) s++;
            // Whitespace is allowed around the colon, and a colon then [ must follow, otherwise
            // the body is marked bad.
            if (s >= json.Length || json[s] != ':') { bad = true; return outL; }
            s++;
            while (s < json.Length && char.IsWhiteSpace(json[s])) s++;
            if (s >= json.Length || json[s] != '[') { bad = true; return outL; }
            // The list ends at the first ]; {"uids": ["a","b"]} yields a and b, with quotes
            // trimmed and no unescaping.
            int e = json.IndexOf(']', s + 1);
            if (e < 0) { bad = true; return outL; }
            foreach (var t in json.Substring(s + 1, e - s - 1).Split(',')) {
                string u = t.Trim().Trim('"').Trim();
                if (u.Length > 0) outL.Add(u);
            }
            return outL;
        }

        private void StartSlaveStockAlign()
        {
            // The flag makes later calls return at once, so only one align thread is started.
            if (Interlocked.Exchange(ref _slvAlignRun, 1) != 0) return;
            // Below-normal priority keeps the alignment thread behind foreground work.
            new Thread(SlaveStockAlignLoop) { IsBackground = true, Name = "TORRELOR-SLAVE-ALIGN", Priority = ThreadPriority.BelowNormal }.Start();
        }

        private const int AlignBusyGapMs = 30000;   // 上一轮没对完时，隔 30 秒接着对

        private void SlaveStockAlignLoop()
        {
            // First tick runs 60 s after start; an interrupted sleep ends the thread.
            try { Thread.Sleep(60000); } catch { return; }
            while (_running)
            {
                bool fast = false;
                // A true result means the last round left buckets unchecked, so the next round
                // comes after the shorter 30 s gap.
                try { fast = SlaveStockAlignTick(); }
                catch (Exception e) { _slvAlignState = "error"; _slvAlignNote = e.Message; }
                try { Thread.Sleep(fast ? AlignBusyGapMs : SlvAlignEveryMs); } catch { break; }
            }
        }



        // 本机窗口（回环地址）带 b= 查桶摘要时，记下这一刻
        private void NoteWindowDigestBuckets(HttpReq req, string path)
        {
            try
            {
                // Only loopback requests that carry a non-empty b parameter are recorded.
                if (req == null || !IsLoopbackIp(req.RemoteIp)) return;
                if (QueryVal(path, "b").Length == 0) return;
                // Written with Interlocked because WindowDigestActive reads it from other threads.
                Interlocked.Exchange(ref _winDigestBucketTicks, DateTime.UtcNow.Ticks);
            }
            catch { }
        }
        // 20 分钟内本机窗口查过桶摘要
        private bool WindowDigestActive()
        {
            long t = Interlocked.Read(ref _winDigestBucketTicks);
            // Zero means no window query has been recorded yet.
            if (t <= 0) return false;
            // 12,000,000,000 ticks at 100 ns each is 1,200 s, which is 20 minutes.
            return DateTime.UtcNow.Ticks - t < 12000000000L;   // 20 min
        }

        // 从机对齐状态，给控制台看
        private string SlaveAlignStatusJson()
        {
            // Text fields are quoted; the three counters are written as bare numbers.
            var sb = new StringBuilder();
            sb.Append("{\"state\":").Append(JsonQuote(_slvAlignState ?? ""));
            sb.Append(",\"note\":").Append(JsonQuote(_slvAlignNote ?? ""));
            sb.Append(",\"at\":").Append(JsonQuote(_slvAlignAt ?? ""));
            sb.Append(",\"diffBuckets\":").Append(_slvAlignDiff);
            sb.Append(",\"fixed\":").Append(_slvAlignFixed);
            sb.Append(",\"stockFixed\":").Append(_slvAlignStockFixed);
            sb.Append('}');
            return sb.ToString();
        }

        // 主机有、本机没有或前两项（个数、散列和）对不上的桶号，按号排好
        internal static List<int> SlvAlignDiffBuckets(Dictionary<int, long[]> hostB, Dictionary<int, long[]> localB)
        {
            var outL = new List<int>();
            if (hostB == null || localB == null) return outL;
            foreach (var kv in hostB)
            {
                long[] lv;
                // Only [0] (count) and [1] (hash sum) are compared. Buckets that exist locally but
                // not on the host are never listed.
                if (!localB.TryGetValue(kv.Key, out lv) || lv == null || kv.Value == null
                    || lv.Length < 2 || kv.Value.Length < 2
                    || lv[0] != kv.Value[0] || lv[1] != kv.Value[1])
                    outL.Add(kv.Key);
            }
            // Ascending order lets SlvAlignPickBuckets walk forward from a cursor.
            outL.Sort();
            return outL;
        }

        // 从游标之后挑最多 n 个差异桶；游标后面没有了就从头挑。more 表示还有没挑到的
        internal static List<int> SlvAlignPickBuckets(List<int> diff, int cursor, int n, out bool more)
        {
            more = false;
            var pick = new List<int>();
            if (diff == null || diff.Count == 0 || n <= 0) return pick;
            int start = 0;
            while (start < diff.Count && diff[start] <= cursor) start++;
            if (start >= diff.Count) start = 0;
            for (int i = start; i < diff.Count && pick.Count < n; i++) pick.Add(diff[i]);
            // With diff [2,5,9,14], cursor 5 and n 2 the pick is [9,14] with more false; cursor 14
            // wraps to [2,5] with more true.
            more = start + pick.Count < diff.Count;
            return pick;
        }

        // 主机摘要项里，本机没有同 id 或摘要值不同的那些（同一 id 只取第一条）
        internal static List<object[]> SlvAlignNeedItems(List<object[]> hostItems, List<object[]> localItems)
        {
            var need = new List<object[]>();
            if (hostItems == null) return need;
            var mine = new Dictionary<int, string>();
            if (localItems != null)
            {
                for (int i = 0; i < localItems.Count; i++)
                {
                    var it = localItems[i];
                    if (it == null || it.Length < 2) continue;
                    // For repeated local ids the later entry overwrites the earlier one.
                    int id = (int)it[0];
                    // Values are compared as invariant-culture strings, so numbers and text
                    // digests compare the same way.
                    if (id > 0) mine[id] = Convert.ToString(it[1], CultureInfo.InvariantCulture) ?? "";
                }
            }
            var seen = new HashSet<int>();
            for (int i = 0; i < hostItems.Count; i++)
            {
                var it = hostItems[i];
                if (it == null || it.Length < 2) continue;
                int id = (int)it[0];
                // Non-positive ids are skipped, and repeated host ids keep only the first item.
                if (id <= 0 || !seen.Add(id)) continue;
                string hv = Convert.ToString(it[1], CultureInfo.InvariantCulture) ?? "";
                string lv;
                // An item is needed when its id is missing locally or its value differs in ordinal
                // comparison.
                if (!mine.TryGetValue(id, out lv) || !string.Equals(lv, hv, StringComparison.Ordinal))
                    need.Add(it);
            }
            return need;
        }
    }
}
