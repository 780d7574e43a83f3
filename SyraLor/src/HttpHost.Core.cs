/*
 * Keeps an in-memory index of the sales file's uids and ticket numbers and answers questions from
 * it: whether a uid is already on disk, which ticket a uid holds, and whether a ticket belongs to
 * another uid. The index is rebuilt only when the file's size or write time changes, and some
 * lookups read the file directly when the index can't be built. The rest merges queued sales,
 * vouchers, products, catalog, supplier and stock rows into the shop file under _shopWriteLock,
 * writing only when something changed and never lowering nextId. ScheduleLiveMerge sets a due time
 * and starts at most one LiveMergeLoop worker, guarded by the _liveMergeBusy flag; the worker
 * waits on _liveLock until the due time, merges, and queues itself again while work remains and
 * the shop file exists. _salesDiskIdxLock is taken inside _salesFileLock, and _prodIdxLock inside
 * _shopWriteLock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// The recorded size and write ticks act as the cache key: an append changes the size, so
        /// the next call sees a mismatch and a rebuild follows. A null _salesDiskUids means the
        /// index was never built, so it never matches.
        /// </summary>
        private bool SalesDiskIdxMatches(long bytes, long ticks)
        {
            lock (_salesDiskIdxLock)
            {
                return _salesDiskUids != null && _salesDiskIdxBytes == bytes
                    && _salesDiskIdxTicks == ticks;
            }
        }
        /// <summary>
        /// Returns true when the index reflects the current sales file, and false when the file
        /// can't be stat'ed or read consistently. The first check runs without _salesFileLock for
        /// speed. The re-stat under the lock keeps a writer holding that lock from changing the
        /// file between the stat and the read.
        /// </summary>
        private bool EnsureSalesDiskIdx()
        {
            string p = SalesFile();
            long bytes;
            long ticks;
            bool exists;
            if (!SalesStat(p, out bytes, out ticks, out exists)) return false;
            if (exists && SalesDiskIdxMatches(bytes, ticks)) return true;
            lock (_salesFileLock)
            {
                if (!SalesStat(p, out bytes, out ticks, out exists)) return false;
                // A missing file installs empty collections with size and ticks set to 0 and
                // counts as success. Lookups then answer "not on disk" instead of falling back.
                if (!exists)
                {
                    lock (_salesDiskIdxLock)
                    {
                        _salesDiskUids =
                            new HashSet<string>(StringComparer.Ordinal);
                        _salesDiskTickets =
                            new Dictionary<string, string>(StringComparer.Ordinal);
                        _salesDiskIdxBytes = 0;
                        _salesDiskIdxTicks = 0;
                        _salesDiskOwnPos =
                            new Dictionary<string, SaleDiskPos>(StringComparer.Ordinal);
                        _salesDiskOriginPos =
                            new Dictionary<string, SaleDiskPos>(StringComparer.Ordinal);
                        _salesDiskAddedOwn = new Dictionary<string, string>(StringComparer.Ordinal);
                        _salesDiskAddedOrigin = new Dictionary<string, string>(StringComparer.Ordinal);
                    }
                    return true;
                }
                // Another thread may have rebuilt the index while this one waited for
                // _salesFileLock.
                if (SalesDiskIdxMatches(bytes, ticks)) return true;
                bool share;
                byte[] raw = ReadBytesSharedStrict(p, out share);
                // A length different from the stat means the file changed between the stat and the
                // read. Building under that stale key would cache wrong data, so this returns
                // false and callers fall back.
                if (raw == null || raw.LongLength != bytes) return false;
                BuildSalesDiskIdx(raw, bytes, ticks);
                return true;
            }
        }
        // 冪等用
        // 磁碟 sales.jsonl 親證：索引不可用時直接讀檔比對 uid
        private bool SaleUidOnDisk(string uid)
        {
            // An empty uid is never treated as present.
            if (string.IsNullOrEmpty(uid)) return false;
            // With no usable index, this scans the raw file bytes for the uid. An unreadable file
            // counts as absent.
            if (!EnsureSalesDiskIdx())
            {
                bool sh;
                byte[] raw = ReadBytesSharedStrict(SalesFile(), out sh);
                return raw != null && ShopTicketSync.HasUid(raw, uid);
            }
            lock (_salesDiskIdxLock) return _salesDiskUids != null && _salesDiskUids.Contains(uid);
        }
        private bool DiskTicketUsedByOther(string ticket, string uid)
        {
            // An empty ticket, or an index that can't be built, reports "not used". This lookup
            // has no file fallback.
            if (string.IsNullOrEmpty(ticket)) return false;
            if (!EnsureSalesDiskIdx()) return false;
            string o;
            lock (_salesDiskIdxLock)
            {
                if (_salesDiskTickets == null) return false;
                // The main ticket map is checked first, then the split-number map, which is
                // consulted only while it is still tied to the current ticket map.
                if (!_salesDiskTickets.TryGetValue(ticket, out o)
                    && !SplitNoOwnerLocked(ticket, out o)) return false;
                // An empty owner counts as taken. For example, if ticket "A12" is owned by "u1",
                // asking with uid "u2" returns true and asking with "u1" returns false.
                return string.IsNullOrEmpty(o) || o != uid;
            }
        }
        /// <summary>查 split 記錄：該號碼記在哪個 uid 名下（僅在 split 仍對應目前的 _salesDiskTickets 時有效）。
        ///  呼叫者持 _salesDiskIdxLock。</summary>
        private bool SplitNoOwnerLocked(string no, out string owner)
        {
            owner = null;
            // A rebuild creates a new _salesDiskTickets instance. The reference comparison
            // therefore invalidates an old split map without anyone having to clear it.
            if (string.IsNullOrEmpty(no) || _salesDiskSplit == null
                || _salesDiskTickets == null
                || !ReferenceEquals(_salesDiskSplitFor, _salesDiskTickets)) return false;
            return _salesDiskSplit.TryGetValue(no, out owner);
        }
        /// <summary>把收執另一個號碼記進 split（歸屬該 uid）；split 不屬於目前的 _salesDiskTickets 時重建。
        ///  呼叫者持 _salesDiskIdxLock。</summary>
        private void SplitNoNoteLocked(string sj, string uid, string own)
        {
            string other = ShopTicketSync.SaleSplitOtherNo(sj);
            // Nothing is recorded when the sale carries no second number, or when that number
            // equals its own ticket.
            if (other.Length == 0 || other == own || _salesDiskTickets == null) return;
            // The split map is discarded and re-bound when it belongs to an earlier ticket map, so
            // entries from an outdated index never mix with new ones.
            if (_salesDiskSplit == null || !ReferenceEquals(_salesDiskSplitFor, _salesDiskTickets))
            {
                _salesDiskSplit = new Dictionary<string, string>(StringComparer.Ordinal);
                _salesDiskSplitFor = _salesDiskTickets;
            }
            _salesDiskSplit[other] = uid;
            SeriesUsedNote(other);
        }
        /// <summary>磁碟親證：uid 目前歸哪張號碼（磁碟沒有回空字串，索引不可用回 null）</summary>
        private string DiskTicketOfUid(string uid, string hint)
        {
            // There are three results: null means the index is unusable, an empty string means the
            // uid is not on disk, and anything else is the ticket number.
            if (string.IsNullOrEmpty(uid)) return null;
            if (!EnsureSalesDiskIdx()) return null;
            lock (_salesDiskIdxLock)
            {
                if (_salesDiskTickets == null) return null;
                string o;
                // The hint is tried first to avoid a full scan. When a uid owns several tickets,
                // the loop returns whichever comes first in dictionary enumeration order, and that
                // order is not guaranteed.
                if (!string.IsNullOrEmpty(hint)
                    && _salesDiskTickets.TryGetValue(hint, out o) && o == uid) return hint;
                foreach (KeyValuePair<string, string> kv in _salesDiskTickets)
                    if (kv.Value == uid) return kv.Key;
            }
            return "";
        }
        /// <summary>記憶體清單中第一筆該 uid 的號（磁碟交給 DiskTicketOfUid）</summary>
        private static string LiveTicketOfUid(List<string> live, string uid)
        {
            // Returns null both for bad input and when no row carries the uid.
            if (live == null || string.IsNullOrEmpty(uid)) return null;
            for (int i = 0; i < live.Count; i++)
            {
                string row = live[i];
                if (string.IsNullOrEmpty(row)) continue;
                // Rows are checked in list order, so the first matching row wins even if later
                // rows hold the same uid.
                if (ShopTicketSync.JsonStr(row, "uid") != uid) continue;
                return ShopTicketSync.JsonStr(row, "ticket_number");
            }
            return null;
        }

        /// <summary>产品索引已就绪时，用索引里的最新库存覆盖 rows 里的库存快照；
        /// 行里没有库存但有名字时，补上索引的库存。没有改动就回原 rows。</summary>
        private List<string> RowsWithIndexStock(List<string> rows)
        {
            // When the index isn't ready, or the list is null or empty, the same list instance is
            // returned.
            if (rows == null || rows.Count == 0 || !_prodIdxReady) return rows;
            // The copy is made lazily on the first change, so unchanged input comes back as the
            // same instance and callers' reference checks still work.
            List<string> o = null;
            for (int i = 0; i < rows.Count; i++)
            {
                string r = rows[i];
                if (string.IsNullOrEmpty(r) || ProdLiteIsDeleted(r)) continue;
                string curShop = JsonNumber(r, "stockShop"),
                       curCombined = JsonNumber(r, "stock");
                bool stockless = false;   // 快照沒庫存 — 不能當 0
                if (curShop.Length == 0 && curCombined.Length == 0)
                {
                    string jn = ShopTicketSync.JsonStr(r, "name").Trim(),
                           je = ShopTicketSync.JsonStr(r, "nameEs").Trim();
                    if (jn.Length == 0 && je.Length == 0) continue;   // 連名字都沒有：略過
                    stockless = true;
                }
                string jbc = ShopTicketSync.JsonStr(r, "barcode");
                // A bare numeric id is preferred over a quoted one. An id of "0" is treated as no
                // id, so lookup relies on the barcode alone.
                string jid = ShopTicketSync.JsonBare(r, "id");
                if (jid.Length == 0) jid = ShopTicketSync.JsonStr(r, "id");
                if (jid == "0") jid = "";
                bool found = false;
                double ss = 0, sw = 0;
                lock (_prodIdxLock)
                {
                    ProdLite lf = FindProdLiteLocked(jbc, jid);
                    // FindProdLiteLocked can hit an entry whose barcode differs from the row's.
                    // That entry is kept only when its ShortCode equals the row's barcode;
                    // otherwise nothing is taken from the index.
                    if (lf != null && jbc.Length > 0 && lf.Barcode.Length > 0
                        && !string.Equals(lf.Barcode, jbc, StringComparison.OrdinalIgnoreCase))
                    {
                        // 命中的索引條碼與行條碼不同：再以品號確認，否則不取索引的值
                        if (!string.Equals(lf.ShortCode ?? "", jbc, StringComparison.OrdinalIgnoreCase))
                            lf = null;
                    }
                    ss = lf != null ? lf.StockShop : 0;
                    sw = lf != null ? lf.StockWh : 0;
                    found = lf != null;
                }
                // When no index entry is found, the row is left untouched rather than being set to
                // 0.
                if (found)
                {
                    string vs = NumInv(ss);
                    if (stockless)
                    {
                        // 快照沒寫庫存 → 補進 stockShop/stock/stockWarehouse；在 copy 上改，不動原 rows
                        string syn = PutJsonNumber(r, "stockShop", vs);
                        syn = PutJsonNumber(syn, "stock", vs);
                        syn = PutJsonNumber(syn, "stockWarehouse", NumInv(sw));
                        if (o == null) o = new List<string>(rows);
                        o[i] = syn;
                        continue;
                    }
                    // Example: a row with stockShop "5" whose index shop stock is 3 gets "3" in
                    // stockShop, and in stock if present. Note that stock is set to the shop
                    // value, not shop plus warehouse.
                    if (curShop != vs || (curCombined.Length > 0 && curCombined != vs))
                    {
                        // 只改行裡原本就有的庫存欄位
                        string ts = r;
                        if (curShop.Length > 0) ts = PutJsonNumber(ts, "stockShop", vs);
                        if (curCombined.Length > 0) ts = PutJsonNumber(ts, "stock", vs);
                        // stockWarehouse is rewritten only when the original row already had it,
                        // so rows never gain fields they lacked.
                        if (JsonNumber(r, "stockWarehouse").Length > 0) ts = PutJsonNumber(ts, "stockWarehouse", NumInv(sw));
                        if (o == null) o = new List<string>(rows);
                        o[i] = ts;
                    }
                }
            }
            return o == null ? rows : o;
        }

        /// <summary>
        /// Returns its argument unchanged so it can wrap an apply call inline. It drains the skip
        /// list collected by ShopTicketSync, and logging failures are swallowed.
        /// </summary>
        private static byte[] LogStockSkips(byte[] file)
        {
            // 把本輪因商品不符而略過的銷售行記入日誌
            try
            {
                List<string> skips = ShopTicketSync.TakeStockSkips();
                if (skips != null)
                    for (int i = 0; i < skips.Count; i++)
                        BootLog.Mark("[host] sale-line skip on disk (product mismatch) " + skips[i]);
            }
            catch { }
            return file;
        }

        /// <summary>新收執的庫存扣減套到合併後要寫出的 shop（next）。slave 不做。</summary>
        private byte[] SaleStocksToFile(byte[] next, List<string> fresh, List<string> fileStocks)
        {
            if (next == null || fresh == null || fresh.Count == 0) return next;
            // Slave hubs never deduct stock into the shop file here.
            if (HubKind() == "slave") return next;
            if (_prodIdxReady)
            {
                // 索引就緒：用索引算出庫存行再批次套用
                List<string> rows = null;
                // If IndexStockRows throws, the file is returned without any sale deductions.
                try { rows = IndexStockRows(fresh); } catch { rows = null; }
                if (rows != null && rows.Count > 0)
                    next = ShopTicketSync.ApplyStocksBatch(next, rows);
                return next;
            }
            // 索引未就緒時：同輪已帶 fileStocks 就略過；沒有才逐筆套用收執庫存
            if (fileStocks != null && fileStocks.Count > 0) return next;
            return LogStockSkips(ShopTicketSync.ApplyNewSaleItemStocks(next, fresh));
        }

        // 收執／商品寫入後：交 UI 佇列讀回顯示，並在工作緒上通知 LiveIngest 訂閱者
        private void NotifyLiveIngest(string raw)
        {
            // On non-slave hubs the payload is stamped before it is queued for the UI and before
            // subscribers see it. The UI queue receives even empty payloads.
            if (HubKind() != "slave") raw = CodeStockStampPayload(raw);
            QueueUiIngest(raw);
            // Copying the event to a local keeps an unsubscribe between the null check and the
            // call from causing a null call.
            var cb = LiveIngest;
            if (cb == null || string.IsNullOrEmpty(raw)) return;
            // Subscribers run on a pool thread, so a slow one doesn't hold up the caller, and
            // their exceptions are discarded.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { cb(raw); } catch { }
            });
        }

        /// <summary>
        /// Each shorter overload forwards with null for the lists it lacks, ending in the
        /// seven-list version.
        /// </summary>
        private static byte[] OverlayLive(byte[] cur, List<string> sales,
            List<string> vouchers)
        {
            return OverlayLive(cur, sales, vouchers, null);
        }

        private static byte[] OverlayLive(byte[] cur, List<string> sales,
            List<string> vouchers, List<string> products)
        {
            return OverlayLive(cur, sales, vouchers, products, null);
        }

        private static byte[] OverlayLive(byte[] cur, List<string> sales,
            List<string> vouchers, List<string> products, List<string> catalog)
        {
            return OverlayLive(cur, sales, vouchers, products, catalog, null);
        }

        private static byte[] OverlayLive(byte[] cur, List<string> sales,
            List<string> vouchers, List<string> products, List<string> catalog,
            List<string> suppliers)
        {
            return OverlayLive(cur, sales, vouchers, products, catalog, suppliers, null);
        }

        private static byte[] OverlayLive(byte[] cur, List<string> sales,
            List<string> vouchers, List<string> products, List<string> catalog,
            List<string> suppliers, List<string> stocks)
        {
            // The order is fixed: sales, vouchers, products, absolute stock rows, catalog,
            // suppliers. Stock rows come after products, so they win over product snapshots.
            if (cur == null) return cur;
            bool hs = sales != null && sales.Count > 0,
                 hv = vouchers != null && vouchers.Count > 0,
                 hp = products != null && products.Count > 0,
                 hc = catalog != null && catalog.Count > 0,
                 hp2 = suppliers != null && suppliers.Count > 0,
                 hs2 = stocks != null && stocks.Count > 0;
            // When nothing is given, the same array is returned, and callers detect "no change"
            // with ReferenceEquals.
            if (!hs && !hv && !hp && !hc && !hp2 && !hs2) return cur;
            byte[] r = cur;
            if (hs)
            {
                // Fresh sales are computed against cur before insertion. A sale whose uid is
                // already in the shop is therefore not deducted again, even if it is re-sent.
                List<string> fresh = ShopTicketSync.FreshSales(cur, sales);
                r = ShopTicketSync.InsertSales(r, sales);
                if (fresh != null && fresh.Count > 0)
                    r = LogStockSkips(ShopTicketSync.ApplyNewSaleItemStocks(r, fresh));
            }
            if (hv) r = ShopTicketSync.UpsertVouchers(r, vouchers);
            if (hp)
            {
                // 大批商品（>=8 件）用批次版；小批用原本逐筆的
                if (products.Count >= 8) r = ShopTicketSync.UpsertProductsBatch(r, products);
                else r = ShopTicketSync.UpsertProducts(r, products);
            }
            if (hs2) r = ShopTicketSync.ApplyStocksBatch(r, stocks);
            if (hc) r = ShopTicketSync.ApplyCatalog(r, catalog);
            if (hp2) r = ShopTicketSync.ApplySuppliers(r, suppliers);
            return r;
        }

        private void MergeIngestNow(List<string> sales, List<string> vouchers,
            List<string> products, List<string> catalog, List<string> suppliers)
        {
            MergeIngestNow(sales, vouchers, products, catalog, suppliers, null);
        }

        // 供應商批次裡是否有 "deleted":true（未分配代碼除外）
        private static bool HasSupplierDelete(List<string> suppliers)
        {
            // A delete is a bare "deleted" value of true or 1. Deletes of the unassigned supplier
            // code are ignored.
            if (suppliers == null) return false;
            for (int i = 0; i < suppliers.Count; i++)
            {
                string s = suppliers[i];
                if (string.IsNullOrEmpty(s)) continue;
                string del = ShopTicketSync.JsonBare(s, "deleted");
                if (del != "true" && del != "1") continue;
                if (ShopTicketSync.IsUnassignedSupplierCode(ShopTicketSync.JsonStr(s, "code"))) continue;
                return true;
            }
            return false;
        }
        /// <summary>類別批次裡是否有刪除標記（「未分配」除外）。</summary>
        private static bool HasCatalogDelete(List<string> catalog)
        {
            if (catalog == null) return false;
            for (int i = 0; i < catalog.Count; i++)
            {
                string s = catalog[i];
                if (string.IsNullOrEmpty(s)) continue;
                string del = ShopTicketSync.JsonBare(s, "deleted");
                if (del != "true" && del != "1") continue;
                // 「未分配」的刪除不算；真刪其他類別才算
                string key = ShopTicketSync.JsonStr(s, "key");
                // The key falls back to oldKey. A record with no key, or one deleting 未分配, does
                // not count as a real delete.
                if (key.Length == 0) key = ShopTicketSync.JsonStr(s, "oldKey");
                if (key.Length == 0 || string.Equals(key.Trim(), "未分配", StringComparison.Ordinal)) continue;
                return true;
            }
            return false;
        }
        private void ApplySupplierDeletesNow(List<string> suppliers)
        {
            // Runs only when the batch holds a real supplier delete, so the shop file is written
            // right away instead of waiting for the queued merge.
            if (!HasSupplierDelete(suppliers)) return;
            lock (_shopWriteLock)
            {
                EnsureShopRecovered();
                EnsureShopSplit();
                string p = ShopFile();
                byte[] raw = null, disk = null;
                // A missing or unreadable file leaves raw null, and then nothing is written.
                if (System.IO.File.Exists(p))
                {
                    try { raw = System.IO.File.ReadAllBytes(p); disk = ShopTicketSync.UnwrapShopEnvelope(raw); }
                    catch { raw = null; disk = null; }
                }
                byte[] next = disk;
                MergeStoreSuppliersLocked(suppliers, ref next);
                // Writes when the merge produced a new array, or when the file was wrapped:
                // unwrapping returns a different array than raw, so the unwrapped form is written
                // back even if unchanged.
                if (next != null && raw != null
                    && (!ReferenceEquals(next, disk) || !ReferenceEquals(disk, raw)))
                {
                    WriteAtomic(p, next);
                    // These follow-ups run after the atomic write. Their failures are swallowed
                    // because the file is already written; stats use the file's actual write time.
                    try { RememberProdSpans(next); } catch { }
                    try { NoteSpanFile(p); } catch { }
                    try
                    {
                        DateTime lw = System.IO.File.GetLastWriteTimeUtc(p);
                        ScanShopStats(next, lw.Ticks, next.Length);
                    }
                    catch { }
                }
            }
        }
        /// <summary>類別帶刪除標記時：立即在 shop 上套用並寫檔（同供應商）</summary>
        private void ApplyCatalogDeletesNow(List<string> catalog)
        {
            if (!HasCatalogDelete(catalog)) return;
            lock (_shopWriteLock)
            {
                EnsureShopRecovered();
                EnsureShopSplit();
                // The catalog store is merged first. Then the deleted categories' products are
                // moved on the disk bytes read afterwards.
                MergeStoreCatalogLocked(catalog);
                string p = ShopFile();
                byte[] raw = null, disk = null;
                if (System.IO.File.Exists(p))
                {
                    try { raw = System.IO.File.ReadAllBytes(p); disk = ShopTicketSync.UnwrapShopEnvelope(raw); }
                    catch { raw = null; disk = null; }
                }
                byte[] next = disk;
                // 已刪除類別內的商品搬去未分配
                MergeDeletedCatalogProductsLocked(catalog, ref next);
                if (next != null && raw != null
                    && (!ReferenceEquals(next, disk) || !ReferenceEquals(disk, raw)))
                {
                    WriteAtomic(p, next);
                    try { RememberProdSpans(next); } catch { }
                    try { NoteSpanFile(p); } catch { }
                    try
                    {
                        DateTime lw = System.IO.File.GetLastWriteTimeUtc(p);
                        ScanShopStats(next, lw.Ticks, next.Length);
                    }
                    catch { }
                }
            }
        }
        private void MergeIngestNow(List<string> sales, List<string> vouchers,
            List<string> products, List<string> catalog, List<string> suppliers, List<string> stocks)
        {
            // Everything runs under _shopWriteLock after recovery and split checks, so writes of
            // the shop file don't interleave here.
            lock (_shopWriteLock)
            {
                EnsureShopRecovered();
                EnsureShopSplit();
                string p = ShopFile();
                // Without a shop file, the call returns before anything is merged, sales and
                // vouchers included.
                if (!System.IO.File.Exists(p)) return;
                // 純庫存批次：先試就地改寫庫存欄位，成功就不讀整個主檔
                bool stocksOnly = stocks != null && stocks.Count > 0
                    && (products == null || products.Count == 0)
                    && (catalog == null || catalog.Count == 0)
                    && (suppliers == null || suppliers.Count == 0);
                // Both lists get index stock before any path uses them, so the in-place patch and
                // the full merge write the same values.
                List<string> rowsA = RowsWithIndexStock(products), rowsB = RowsWithIndexStock(stocks);
                // The fast path patches stock fields in place. Sales and vouchers still go to
                // their stores, and the lite entries are patched only while the index is not
                // ready.
                if (stocksOnly && TryPatchAbsStocks(p, rowsB))
                {
                    List<string> fsa;
                    MergeStoreSalesLocked(sales, out fsa);
                    MergeStoreVouchersLocked(vouchers);
                    if (_prodIdxReady) return;
                    try { PatchProdLites(null, stocks, null, true); } catch { }
                    return;
                }
                // The original lists are kept for PatchProdLites, while the merge itself uses the
                // index-refreshed rows.
                List<string> rp = products, rs = stocks;
                products = rowsA;
                stocks = rowsB;
                // A read failure here is not caught and propagates to the caller.
                byte[] diskA = System.IO.File.ReadAllBytes(p);
                byte[] curA = ShopTicketSync.UnwrapShopEnvelope(diskA);
                byte[] nextA = curA;
                if (products != null && products.Count > 0)
                {
                    nextA = OverlayLive(nextA, null, null, products, null, null, null);
                    nextA = AddProductTombstones(nextA, products);
                    nextA = DropLiveTombstones(nextA, products);
                }
                if (stocks != null && stocks.Count > 0)
                    nextA = OverlayLive(nextA, null, null, null, null, null, stocks);
                List<string> freshA;
                MergeStoreSalesLocked(sales, out freshA);
                // Sale deductions are applied after absolute stock rows. Because stocks is passed,
                // they are skipped when the index isn't ready and stock rows are present.
                nextA = SaleStocksToFile(nextA, freshA, stocks);
                MergeStoreVouchersLocked(vouchers);
                MergeStoreCatalogLocked(catalog);
                MergeDeletedCatalogProductsLocked(catalog, ref nextA);   // 已刪除類別內的商品→未分配
                MergeStoreSuppliersLocked(suppliers, ref nextA);
                // The file is written only on a change, or when the file was wrapped.
                if (!ReferenceEquals(nextA, curA) || !ReferenceEquals(curA, diskA))
                {
                    // Example: disk nextId 120 and merged nextId 118 raise the result to 120; a
                    // memory _shopNextId of 125 then raises it to 125. Neither step ever lowers
                    // the value.
                    nextA = KeepNextIdUp(nextA, curA != null ? curA : diskA);
                    nextA = KeepNextIdAtMemory(nextA);
                    WriteAtomic(p, nextA);
                    try { RememberProdSpans(nextA); } catch { }
                    try { NoteSpanFile(p); } catch { }
                    try
                    {
                        DateTime lw = System.IO.File.GetLastWriteTimeUtc(p);
                        ScanShopStats(nextA, lw.Ticks, nextA.Length);
                    }
                    catch { }
                }
                if (!_prodIdxReady)
                {
                    try { PatchProdLites(rp, rs, null, true); } catch { }
                }
                // This runs even when the file was not rewritten.
                ForceDeletedCatalogProdLiteSubs(catalog);
            }
        }

        private void PruneLiveContained(byte[] shop)
        {
            if (shop == null) return;
            lock (_liveLock)
            {
                bool ch = false;
                // The loop runs backwards so RemoveAt doesn't skip the row after a removed one.
                // Live tickets are saved only when something was dropped.
                for (int i = _liveSales.Count - 1; i >= 0; i--)
                {
                    string uid = ShopTicketSync.JsonStr(_liveSales[i], "uid");
                    if (uid.Length > 0 && ShopTicketSync.HasUid(shop, uid))
                    {
                        _liveSales.RemoveAt(i);
                        _liveSaleUids.Remove(uid);
                        ch = true;
                    }
                }
                if (ch) SaveLiveTicketsLocked();
            }
        }

        private bool LiveMergePendingLocked()
        {
            return _liveSales.Count > 0 || _liveVouchers.Count > 0 || _liveProducts.Count > 0
                || _liveCatalog.Count > 0 || _liveSuppliers.Count > 0 || _liveStocks.Count > 0;
        }

        private void ScheduleLiveMerge()
        {
            ScheduleLiveMerge(false);
        }

        private void ScheduleLiveMerge(bool now)
        {
            bool start = false;
            lock (_liveLock)
            {
                // The delay is zero when asked for, when stock rows are queued, or when queued
                // sales reach StkExtraDays; otherwise it is HaiQuietTicks.
                var imm = now || _liveStocks.Count > 0;   // 有庫存變更：即刻合併
                long delay = imm || _liveSales.Count >= StkExtraDays
                    ? 0 : HaiQuietTicks;
                long due = DateTime.UtcNow.Ticks + delay;
                // Only the caller that finds the busy flag at 0 starts a worker, and the flag is
                // set under the lock, so at most one loop runs.
                if (_liveMergeBusy == 0)
                {
                    _liveMergeDueTicks = due;
                    _liveMergeBusy = 1;
                    start = true;
                }
                else if (due < _liveMergeDueTicks) _liveMergeDueTicks = due;
                // The pulse wakes a waiting loop so it re-reads the due time.
                Monitor.PulseAll(_liveLock);
            }
            if (start) ThreadPool.QueueUserWorkItem(delegate { LiveMergeLoop(); });
        }

        private void LiveMergeLoop()
        {
            try
            {
                while (true)
                {
                    lock (_liveLock)
                    {
                        while (true)
                        {
                            // With nothing pending the worker exits, and finally clears the busy
                            // flag.
                            if (!LiveMergePendingLocked()) return;
                            DateTime nowStamp = DateTime.UtcNow;
                            long now = nowStamp.Ticks;
                            long due = _liveMergeDueTicks;
                            if (due <= now) break;
                            // The wait is clamped to between 1 ms and AmMergeAt, so the due time
                            // is re-checked regularly. For example, a due time 250 ms away waits
                            // 250 ms unless AmMergeAt is smaller.
                            int ms = (int)((due - now) / TimeSpan.TicksPerMillisecond);
                            if (ms < 1) ms = 1;
                            if (ms > AmMergeAt) ms = AmMergeAt;
                            try { Monitor.Wait(_liveLock, ms); }
                            catch { return; }
                        }
                    }
                    bool did = false;
                    // The merge runs outside _liveLock, so producers can keep queueing meanwhile.
                    try { did = MergeLiveTickets(); }
                    catch { did = false; }
                    // After a failed merge, the worker stops if nothing is pending or the shop
                    // file is gone. Otherwise it sleeps SlvImgGapMs and tries again.
                    if (!did)
                    {
                        bool keep;
                        lock (_liveLock) keep = LiveMergePendingLocked();
                        if (!keep) return;
                        bool exists;
                        try { exists = System.IO.File.Exists(ShopFile()); }
                        catch { exists = false; }
                        if (!exists) return;
                        try { System.Threading.Thread.Sleep(SlvImgGapMs); }
                        catch { return; }
                    }
                }
            }
            finally
            {
                // 結束時仍有待合併且 shop 檔存在：再排一輪；否則清掉忙碌旗標
                bool again = false;
                lock (_liveLock)
                {
                    bool pending = LiveMergePendingLocked();
                    bool shopExists = false;
                    try { shopExists = System.IO.File.Exists(ShopFile()); }
                    catch { }
                    if (pending && shopExists)
                    {
                        // Pending stock rows pull the due time to now for the next round.
                        if (_liveStocks.Count > 0 && _liveMergeDueTicks > DateTime.UtcNow.Ticks)
                            _liveMergeDueTicks = DateTime.UtcNow.Ticks;
                        // The flag stays 1 across the handoff, so ScheduleLiveMerge can't start a
                        // second loop in between.
                        _liveMergeBusy = 1;
                        again = true;
                    }
                    else _liveMergeBusy = 0;
                }
                if (again) ThreadPool.QueueUserWorkItem(delegate { LiveMergeLoop(); });
            }
        }
        // 從 shop JSON 檔尾讀出 nextId
        private static int ShopNextIdOf(byte[] json)
        {
            // Only the last MainPortWaitMs bytes, or the whole buffer if shorter, are decoded. The
            // result is 0 for short input, or when nextId is missing or unparsable.
            if (json == null || json.Length < 20) return 0;
            int n = json.Length < MainPortWaitMs ? json.Length : MainPortWaitMs;
            string tail;
            try { tail = Encoding.UTF8.GetString(json, json.Length - n, n); }
            catch { return 0; }
            int v = 0;
            int.TryParse(ShopTicketSync.JsonBare(tail, "nextId"), out v);
            return v;
        }

        private static bool ShopWriteKeepsDisk(byte[] next, byte[] disk)
        {
            // True means keep the disk content. A null or tiny next always keeps it, while a tiny
            // disk never blocks the write.
            if (next == null || next.Length < 30) return true;
            if (disk == null || disk.Length < 30) return false;
            // Example: a 50000-byte disk file and a 2000-byte next keep the disk content.
            if (disk.Length > 40000 && next.Length < 3000) return true;   // 新內容比磁碟小太多：保留磁碟
            if (ShopTicketSync.IncomingProductsTooThin(next, disk)) return true;
            if (ShopProtectError(next, disk) != null) return true;
            return false;
        }

        /// <summary>磁碟 shop 的 nextId 比要寫出的大時，把要寫出的 nextId 抬到磁碟值，
        /// 避免收執號重複。不動 body。</summary>
        private static byte[] KeepNextIdUp(byte[] next, byte[] disk)
        {
            int dn = ShopNextIdOf(disk);
            // A disk value of 0 or less, meaning none was found, leaves next alone.
            if (dn <= 0) return next;
            if (ShopNextIdOf(next) >= dn) return next;
            byte[] fixd = PutShopNextId(next, dn);
            // If PutShopNextId yields null or fewer than 30 bytes, the unchanged next is kept
            // instead.
            return fixd != null && fixd.Length >= 30 ? fixd : next;
        }
        /// <summary>合併寫檔：再依記憶體的 _shopNextId 抬頭一次（要寫出的 nextId 較小時）。</summary>
        private byte[] KeepNextIdAtMemory(byte[] next)
        {
            int mn = _shopNextId;
            // A non-positive memory value is treated as unknown and changes nothing.
            if (next == null || mn <= 0) return next;
            if (ShopNextIdOf(next) >= mn) return next;
            byte[] fixd = PutShopNextId(next, mn);
            return fixd != null && fixd.Length >= 30 ? fixd : next;
        }
    }
}
