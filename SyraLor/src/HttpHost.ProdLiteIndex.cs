/*
 * Keeps an in-memory index of the shop data file's products: dictionaries keyed by barcode or
 * short code, id, search fragments and name, plus an ordered product list, all changed under
 * _prodIdxLock. EnsureProductIndex builds them once. It uses either a snapshot file that is
 * checked against freshly read shop bytes, or a scan of the product objects in those bytes. It
 * then records the file's size and timestamp and starts follow-up work. UpsertProdLiteFromObj
 * later merges single product JSON objects into the same structures, with a gap-fill mode that
 * only fills in data. FindProdLiteLocked resolves a code plus optional id to one row, and
 * ApplyProdLiteSaleStock uses it under the lock to net stock changes from a sale's item lines.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Resolves in this order: the barcode key's row, or the real owner of the code when that
        /// row's barcode differs; then a row in the given id whose short code matches; then a
        /// same-barcode group member with that id; then the keyed row. With no key hit it tries the
        /// code owner, then the id key, and otherwise returns null. An id of "0" counts as no id in
        /// the keyed branch.
        /// </summary>
        private ProdLite FindProdLiteLocked(string barcode, string id)
        {
            // Short-code orphans are resolved first, so the key lookup below sees current
            // short-code entries; this only happens when there is a barcode and the index exists.
            if (!string.IsNullOrEmpty(barcode) && _prodByBc != null) ResolveShortOrphansLocked();
            ProdLite p;
            if (!string.IsNullOrEmpty(barcode) && _prodByBc != null &&
                _prodByBc.TryGetValue(barcode.Trim().ToLowerInvariant(), out p))
            {
                // 鍵が指す行のバーコードが読み取ったコードと違えば、そのコードの持ち主の行へ。
                if (p != null && !SameCode(p.Barcode, barcode))
                {
                    // A key reached through a short code or alias points at a row whose own
                    // barcode is different, so the product that actually owns the scanned code
                    // wins when there is one.
                    ProdLite own = CodeOwnerLocked(barcode);
                    if (own != null) return own;
                }
                // 鍵が指した行が違う物品でも、店(id)に本物の行があればそちらを優先。
                if (p != null && !string.IsNullOrEmpty(id) && id.Trim() != "0" &&
                    p.Id.ToString() != id.Trim() && !SameCode(p.Barcode, barcode) &&
                    _prodById != null && _prodById.TryGetValue(id.Trim(), out ProdLite byId) &&
                    byId != null && !byId.Gone && SameCode(byId.ShortCode, barcode))
                    return byId;
                // When several products share one barcode, the id chooses among them; for example,
                // barcode key 123 points at id 7, the group holds ids 7 and 9, and id "9" returns
                // the id 9 row.
                if (!string.IsNullOrEmpty(id) && id.Trim() != "0")
                {
                    List<ProdLite> grp = BcGroupLocked(barcode);
                    if (grp != null)
                    {
                        string idt = id.Trim();
                        for (int gi = 0; gi < grp.Count; gi++)
                            if (grp[gi] != null && grp[gi].Id.ToString() == idt) return grp[gi];
                    }
                }
                // Falls back to the keyed row even when an id was given and matched nothing in the
                // group.
                return p;
            }
            // No barcode key exists, but the code may still belong to a product through its other
            // codes.
            if (!string.IsNullOrEmpty(barcode))
            {
                ProdLite own = CodeOwnerLocked(barcode);
                if (own != null) return own;
            }
            // The id is used last, so a code that resolves to a row always outranks the id.
            if (!string.IsNullOrEmpty(id) && _prodById != null && _prodById.TryGetValue(id.Trim(), out p))
                return p;
            return null;
        }

        /// <summary>
        /// Builds the whole index once per process, guarded by a double-checked ready flag. Each
        /// early return leaves _prodIdxReady false, so a later call tries again.
        /// </summary>
        private void EnsureProductIndex()
        {
            if (_prodIdxReady) return;
            lock (_prodIdxBuildGate)
            {
                // Rechecked inside the gate, because another thread may have finished the build
                // while this one waited.
                if (_prodIdxReady) return;
                string fp = ShopFile();
                // No shop file means no index yet; ready stays false and a later call retries.
                if (!File.Exists(fp)) return;
                FileInfo fi;
                try { fi = new FileInfo(fp); } catch { return; }
                // The building flag covers the whole build and is cleared in the finally block,
                // even on the early returns below.
                _prodIdxBuilding = true;
                try
                {
                // 先に急ぎの並びだけを読み込んでおく。全商品の索引は下で作る。
                try { TryLoadProdQuickMap(fi.LastWriteTimeUtc.Ticks, fi.Length); } catch { }

                // 写しの索引ファイルがあれば読む。使えるかどうかは本体を読んだあとで確かめる。
                int swT = Environment.TickCount;
                ProdFullSnap fromFile = null;
                try
                {
                    // The snapshot is looked up by the same ticks and length, but it is only
                    // trusted after the content check further down.
                    var fms = ReadProdFullFile(ProdFullFile(), fi.LastWriteTimeUtc.Ticks, fi.Length);
                    if (fms != null) fromFile = fms;
                }
                catch { fromFile = null; }
                try { BootLog.Mark("prod index snapshot " + (fromFile != null ? "read n=" + fromFile.Starts.Length : "none") + " ms=" + (Environment.TickCount - swT)); } catch { }
                byte[] data;
                int swR = Environment.TickCount;
                // Reading under the shop write lock keeps a writer from changing the file partway
                // through the read.
                lock (_shopWriteLock)
                {
                    try { data = ReadShopBytesShared(fp); } catch { return; }
                }
                // Without bytes, nothing can be built, so ready stays false.
                if (data == null) return;
                try { BootLog.Mark("prod index file read bytes=" + data.Length + " ms=" + (Environment.TickCount - swR)); } catch { }

                // 本体を読んだので、急ぎの並びがまだなければここで作る。
                if (!_prodQuickReady)
                {
                    // Runs only when the cached quick map did not load above, and reuses the bytes
                    // that were just read.
                    try { BuildProdQuickMap(data, fi.LastWriteTimeUtc.Ticks, fi.Length); } catch { }
                }

                // 写しが、いま見ている店データと中身まで同じなら、本体を走査せず使う。
                // 違えば捨てて、下と同じ走査をする。
                if (fromFile != null)
                {
                    int fCheckT = Environment.TickCount;
                    string fReject = null;
                    try
                    {
                        // Stats the file again: a size or timestamp change since the first stat
                        // means the bytes may not match the snapshot's key, so the snapshot is
                        // rejected.
                        FileInfo afterFi = new FileInfo(fp);
                        if (!afterFi.Exists || afterFi.Length != fi.Length ||
                            afterFi.LastWriteTimeUtc.Ticks != fi.LastWriteTimeUtc.Ticks)
                            fReject = "file changed";
                    }
                    catch { fReject = "stat"; }
                    if (fReject == null)
                    {
                        try { fReject = ProdFullCheckData(fromFile, data); }
                        catch { fReject = "check error"; }
                    }
                    // A rejected snapshot falls through to the full byte scan below.
                    if (fReject != null) fromFile = null;
                    try { BootLog.Mark("prod index snapshot " + (fReject == null ? "ok" : "rejected " + fReject) + " ms=" + (Environment.TickCount - fCheckT)); } catch { }
                }

                // Fresh dictionaries replace the old ones under the index lock. Barcode, gram and
                // name keys ignore case, while id and tail keys compare ordinally.
                lock (_prodIdxLock)
                {
                    _prodByBc = new System.Collections.Generic.Dictionary<string, ProdLite>(StringComparer.OrdinalIgnoreCase);
                    _prodById = new System.Collections.Generic.Dictionary<string, ProdLite>(StringComparer.Ordinal);
                    _prodByGram = new System.Collections.Generic.Dictionary<string, List<ProdLite>>(StringComparer.OrdinalIgnoreCase);
                    _prodByTail = new System.Collections.Generic.Dictionary<string, List<ProdLite>>(StringComparer.Ordinal);
                    _prodByName = new System.Collections.Generic.Dictionary<string, ProdLite>(StringComparer.OrdinalIgnoreCase);
                    _prodList = new System.Collections.Generic.List<ProdLite>();
                    ResetBcGroupsLocked();
                    AiqResetLocked();
                    ResetProdCodesLocked();
                }

                // Each build gets a new span generation, stamped on every row as SpanGen.
                // _spanOkGen is set to it only when the spans cover the whole file and the file
                // stayed unchanged.
                int gen = Interlocked.Increment(ref _spanGen);
                int spanN = 0;
                bool spanWhole = true;
                int parsed = 0;
                var extras = new List<KeyValuePair<string, long[]>>();
                List<int> spStarts, spEnds;
                ProdLite[] prods;
                int tSpans = Environment.TickCount;
                if (fromFile != null)
                {
                    // The snapshot's span lists are copied, and its reference is cleared so the
                    // snapshot can be collected.
                    spStarts = new List<int>(fromFile.Starts);
                    spEnds = new List<int>(fromFile.Ends);
                    prods = fromFile.Prods;
                    spanN = fromFile.SpanCount;
                    spanWhole = fromFile.SpanWhole;
                    fromFile = null;
                    try { BootLog.Mark("prod index spans n=" + spStarts.Count + " (snapshot)"); } catch { }
                }
                else
                {
                spStarts = new List<int>();
                spEnds = new List<int>();
                // Gets the start and the inclusive end byte offset of each product object. For
                // example, bytes 100..149 decode as 50 bytes. A span is kept only if it looks like
                // a product and has a non-zero id or a non-blank barcode.
                Action<int, int> span = delegate(int s, int eInc)
                {
                    string obj;
                    try { obj = Encoding.UTF8.GetString(data, s, eInc - s + 1); }
                    catch { return; }
                    if (!LooksProductObj(obj)) return;
                    long fid = JsonPrimInt(obj, "id");
                    string bcv = (PrinterBridge.JsonStr(obj, "barcode") ?? "").Trim();
                    if (fid == 0 && bcv.Length == 0) return;
                    spStarts.Add(s);
                    spEnds.Add(eInc);
                };
                ShopTicketSync.ForEachProduct(data, span);
                spanN = spStarts.Count;
                try { BootLog.Mark("prod index spans n=" + spStarts.Count); } catch { }
                // Returns rows aligned index by index with spStarts and spEnds; a null entry marks
                // a span that did not parse.
                prods = ParseProdSpans(data, spStarts, spEnds);
                try { BootLog.Mark("prod index parsed ms=" + (Environment.TickCount - tSpans)); } catch { }
                }
                int tIns = Environment.TickCount;
                // Inserts rows in file order, so the first row seen for a barcode or id usually
                // keeps the key.
                for (int i = 0; i < spStarts.Count; i++)
                {
                    int s = spStarts[i];
                    int eInc = spEnds[i];
                    ProdLite p = prods[i];
                    prods[i] = null; // 索引へ移したら、対応する場所を早く空けて回収させる
                    // An unparsed span is still recorded as an extra, so its bytes stay known by
                    // offset.
                    if (p == null)
                    {
                        AddSpanExtra(extras, data, s, eInc);
                        continue;
                    }
                    // Records where the row's object sits in the file; the length is the inclusive
                    // end minus the start, plus one.
                    p.FileOff = s;
                    p.FileLen = eInc - s + 1;
                    p.SpanGen = gen;
                    lock (_prodIdxLock)
                    {
                        // 同じ商品の写しの行は索引に入れず、余りとして残す。
                        if (p.Id > 0 && _prodById.TryGetValue(p.Id.ToString(), out ProdLite existing) &&
                            existing != null && IsProdLiteCopy(p, existing.Id,
                                existing.Barcode, (existing.Uid ?? "").Trim()))
                        {
                            AddSpanExtra(extras, data, s, eInc);
                            // The counter is only logged, as the number of same-product copies
                            // that were skipped.
                            parsed++;
                            continue;
                        }
                        // Every non-copy row joins the list, even if its barcode or id key is
                        // already taken.
                        _prodList.Add(p);
                        // The first row takes its barcode key. A key held by a row whose own
                        // barcode differs, such as a short-code entry, is taken over. The same
                        // barcode under a different id is recorded as a same-barcode pair, and the
                        // first row keeps the key.
                        if (p.Barcode.Length > 0)
                        {
                            if (!_prodByBc.TryGetValue(p.Barcode, out ProdLite owner)) _prodByBc[p.Barcode] = p;
                            else if (owner != null && !SameCode(owner.Barcode, p.Barcode)) _prodByBc[p.Barcode] = p;
                            else if (owner != null && owner.Id != p.Id && SameCode(owner.Barcode, p.Barcode))
                                NoteSameBarcodeLocked(owner, p);
                        }
                        // A short code only fills a free key, so it never displaces a barcode key.
                        if (p.ShortCode.Length > 0 && !_prodByBc.ContainsKey(p.ShortCode)) _prodByBc[p.ShortCode] = p;
                        if (p.Id > 0)
                        {
                            string k = p.Id.ToString();
                            // The first row with each id keeps the id key; the id still counts
                            // toward the maximum id.
                            if (!_prodById.ContainsKey(k)) _prodById[k] = p;
                            NoteMaxProdId(p.Id);
                        }
                        IndexProdLiteSearchInto(p, _prodByGram, _prodByTail, _prodByName);
                        AiqAddLocked(p);
                        MapCodesLocked(p, true);
                    }
                }
                prods = null;
                try { BootLog.Mark("prod index inserted ms=" + (Environment.TickCount - tIns)); } catch { }
                // Moves the next-id counter past the largest id noted during insertion.
                BumpNextIdPastMax();
                if (parsed > 0)
                {
                    try { BootLog.Mark("prod index skipped same-product copies n=" + parsed); } catch { }
                }

                int tStats = Environment.TickCount;
                try { ScanShopStats(data, fi.LastWriteTimeUtc.Ticks, fi.Length, true); } catch { }
                try { BootLog.Mark("prod index stats ms=" + (Environment.TickCount - tStats)); } catch { }
                lock (_prodIdxLock)
                {
                    if (_prodList != null && _prodList.Count > 1)
                        _prodList.Reverse(); // 店の並びに合わせる
                    RebuildDiscountIndexLocked();
                    AiqSealLocked();
                    // Records the file version the index reflects, as write ticks plus length.
                    _prodIdxTicks = fi.LastWriteTimeUtc.Ticks;
                    _prodIdxBytes = fi.Length;
                    _shopProdCount = _prodList != null ? _prodList.Count : 0;
                }

                bool stableDone = false;
                try
                {
                    // A stable file means its size and timestamp are unchanged since the first
                    // stat, which means the recorded spans match the file on disk.
                    FileInfo afterFi = new FileInfo(fp);
                    stableDone = afterFi.Exists && afterFi.Length == fi.Length &&
                                 afterFi.LastWriteTimeUtc.Ticks == fi.LastWriteTimeUtc.Ticks;
                }
                catch { stableDone = false; }
                _spanExtras = extras;
                _spanFileCount = spanN;
                _spanOkGen = (spanWhole && stableDone) ? gen : 0;
                // Span data is trusted only for a stable file; otherwise _spanBytes is set to -1.
                if (stableDone) { try { NoteSpanFile(fp); } catch { } } else _spanBytes = -1L;
                // Ready is set after all index fields are in place; the steps below rely on a
                // finished index.
                _prodIdxReady = true;
                try { QueueDupGroupsFile(); } catch { }
                // The quick map is dropped once the full index can answer lookups.
                DropProdQuickMap();
                RefreshProdLitesFromLive(true);
                CodeStockOnIndexReady();
                try { CatRankOnIndexReady(); } catch { }
                try { PhEnsureLoading(); } catch { }
                int tNid = Environment.TickCount;
                try { PersistShopNextIdIfStale(); } catch { }
                try { BootLog.Mark("prod index nextId ms=" + (Environment.TickCount - tNid)); } catch { }
                try { QueueLiveTombPurge(); } catch { }
                data = null;
                // 大きな店データのとき、または空きメモリが少ないときは、作業用の大きな配列を早く回収させる。
                if (fi.Length > 500000 || TorrelorLowMem.Below8Gb())
                {
                    // Runs after data is cleared, so the large byte array is no longer referenced.
                    try { GC.Collect(); } catch { }
                }
                }
                finally { _prodIdxBuilding = false; }
            }
        }

        /// <summary>
        /// Returns true only when the incoming stamp sorts before the held one. An empty held stamp
        /// means the incoming one is accepted, and an empty incoming stamp against a held one
        /// counts as older. Ordinal comparison gives time order only when both stamps share one
        /// fixed-width format.
        /// </summary>
        private static bool StockAtIsOlder(string incomingAt, string haveAt)
        {
            if (string.IsNullOrEmpty(haveAt)) return false;        // saved 側に基準なし → incoming 採用
            if (string.IsNullOrEmpty(incomingAt)) return true;      // incoming に基準なし → 新しい側を保つ
            return string.CompareOrdinal(incomingAt, haveAt) < 0;   // ISO は辞書順 = 時刻順
        }

        /// <summary>
        /// With keepNewerStock false, a stock value in the object is always applied.
        /// </summary>
        private void UpsertProdLiteFromObj(string obj)
        {
            UpsertProdLiteFromObj(obj, false);
        }

        /// <summary>
        /// Merges one product object into the index. A deleted object removes its row. An
        /// unparsable object is ignored. A gap-fill object only fills in an existing same-barcode
        /// row or adds a new row, and never overwrites a row matched by id. Other objects update
        /// the matched row or add a new one, and then refresh the code, id and search keys.
        /// </summary>
        private void UpsertProdLiteFromObj(string obj, bool keepNewerStock)
        {
            if (string.IsNullOrEmpty(obj)) return;
            if (ProdLiteIsDeleted(obj)) { RemoveProdLiteFromObj(obj); return; }
            ProdLite incomingLite = ParseProdLite(obj);
            if (incomingLite == null) return;
            // Gap fill decides below whether existing rows may change at all.
            bool gapFill = ShopTicketSync.IsGapFill(obj);
            lock (_prodIdxLock)
            {
                // A row found by id whose barcode also matches is the strongest match and
                // overrides the barcode key.
                ProdLite idHit = null;
                if (incomingLite.Id > 0 && incomingLite.Barcode.Length > 0 &&
                    _prodById != null && _prodById.TryGetValue(incomingLite.Id.ToString(), out ProdLite ih) &&
                    ih != null && SameCode(ih.Barcode, incomingLite.Barcode))
                    idHit = ih;
                // The barcode key hit is dropped when the ids differ and either row is marked as a
                // duplicate barcode or the two uids differ. For example, key 123 points at id 7
                // with uid A, and incoming id 9 with uid B and the same barcode is then treated as
                // a separate product.
                ProdLite found = null;
                if (_prodByBc != null && incomingLite.Barcode.Length > 0)
                    _prodByBc.TryGetValue(incomingLite.Barcode, out found);
                // break a bad barcode-only link when ids clearly differ
                if (idHit != null) found = idHit;
                else if (found != null && incomingLite.Id > 0 && found.Id != incomingLite.Id &&
                    incomingLite.DupBarcode && SameCode(found.Barcode, incomingLite.Barcode))
                    found = null;
                else if (found != null && incomingLite.Id > 0 && found.Id > 0 &&
                    found.Id != incomingLite.Id && SameCode(found.Barcode, incomingLite.Barcode) &&
                    (found.DupBarcode ||
                     ((found.Uid ?? "").Trim().Length > 0 && (incomingLite.Uid ?? "").Trim().Length > 0 &&
                      !string.Equals((found.Uid ?? "").Trim(), (incomingLite.Uid ?? "").Trim(), StringComparison.Ordinal))))
                    found = null;
                // True only when the found row's own barcode equals the incoming one, not when it
                // was reached through a short-code key.
                bool sameCodeEntry = false;
                if (found != null)
                    sameCodeEntry = string.Equals((found.Barcode ?? "").Trim(),
                                                  (incomingLite.Barcode ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

                ProdLite hit = null;
                // In gap fill, only a same-barcode row gets updated, and then the method returns.
                // A barcode key held by another product blocks insertion. An object without a
                // barcode is ignored when its id already exists.
                if (gapFill)
                {
                    if (incomingLite.Barcode.Length > 0)
                    {
                        if (sameCodeEntry)
                        {
                            // keep the known supplier when the incoming one is empty
                            string suppIn = incomingLite.Supplier != null ? incomingLite.Supplier.Trim() : "";
                            string suppKeep = found.Supplier != null ? found.Supplier.Trim() : "";
                            // The supplier changes only to a non-empty value that differs from the
                            // kept one.
                            if (suppIn.Length > 0 && !string.Equals(suppIn, suppKeep, StringComparison.Ordinal))
                                found.Supplier = suppIn;
                            // 短い商品番号が変わっていれば、古い番号を鍵から外し、新しい番号を鍵にする。
                            string scIn = incomingLite.ShortCode != null ? incomingLite.ShortCode.Trim() : "";
                            string scKeep = found.ShortCode != null ? found.ShortCode.Trim() : "";
                            if (scIn.Length > 0 && !string.Equals(scIn, scKeep, StringComparison.OrdinalIgnoreCase))
                            {
                                found.ShortCode = scIn;
                                if (scKeep.Length > 0 && _prodByBc != null) UnmapShortKeyLocked(scKeep, found);
                                HttpHost.ProdLite scOwner = null;
                                // The new short code takes its key only if the key is free, or is
                                // held by this row or by a row with the same barcode.
                                bool scOwnerDiff = _prodByBc != null && _prodByBc.TryGetValue(scIn, out scOwner) &&
                                    scOwner != null && !object.ReferenceEquals(scOwner, found) &&
                                    !string.Equals(scOwner.Barcode ?? "", found.Barcode ?? "", StringComparison.OrdinalIgnoreCase);
                                if (!scOwnerDiff && _prodByBc != null) _prodByBc[scIn] = found;
                            }
                            if (JsonHasField(obj, "category")) found.Category = incomingLite.Category ?? "";
                            if (JsonHasField(obj, "subcategory")) found.Sub = incomingLite.Sub ?? "";
                            // visible master fields so search/scan still works after PC edits
                            if (incomingLite.Name.Length > 0) found.Name = incomingLite.Name;
                            // A non-empty JsonNumber result means the field is present, so absent
                            // fields keep their old values.
                            if (JsonNumber(obj, "price").Length > 0) found.Price = incomingLite.Price;
                            if (JsonNumber(obj, "cost").Length > 0) found.Cost = incomingLite.Cost;
                            if (JsonNumber(obj, "minStock").Length > 0) found.MinStock = incomingLite.MinStock;
                            string inStock = JsonNumber(obj, "stockShop");
                            string inOld = JsonNumber(obj, "stock");
                            string inAt = PrinterBridge.JsonStr(obj, "stockUpdatedAt");
                            // Stock is applied unless keepNewerStock is set and the incoming stamp
                            // is older than the held one.
                            if (!keepNewerStock || !StockAtIsOlder(inAt, found.StockUpdatedAt))
                            {
                                if (inStock.Length > 0 || inOld.Length > 0)
                                {
                                    found.StockShop = incomingLite.StockShop;
                                    if (inAt.Length > 0) found.StockUpdatedAt = inAt;
                                }
                            }
                            if (JsonHasField(obj, "maxStock")) { found.MaxStock = incomingLite.MaxStock; found.HasMaxStock = incomingLite.HasMaxStock; }
                            if (JsonHasField(obj, "packQty")) found.PackQty = incomingLite.PackQty;
                            if (JsonHasField(obj, "netQty")) { found.NetQty = incomingLite.NetQty; found.NetUnit = incomingLite.NetUnit; }
                            if (ZnHasField(obj)) found.Zones = incomingLite.Zones;
                            if (HasCodesField(obj)) SetProdCodesLocked(found, incomingLite.Codes);
                            CodeStockAfterUpsertLocked(found, obj);
                            // Returning here skips the key refresh at the end; only the short code
                            // key was adjusted above.
                            return;
                        }
                        // Key already held by another product: do not insert.
                        if (found != null) return;
                    }
                    else if (incomingLite.Id > 0 && _prodById != null)
                    {
                        _prodById.TryGetValue(incomingLite.Id.ToString(), out hit);
                        if (hit != null) return;
                    }
                }
                else if (_prodByBc != null)
                {
                    hit = found;
                    if (hit == null && incomingLite.Id > 0 && _prodById != null)
                        _prodById.TryGetValue(incomingLite.Id.ToString(), out hit);
                }

                // No existing row matched, so the incoming row is inserted.
                if (hit == null)
                {
                    // 名前のない新しい行は追加しない
                    if (ProdLiteNamesEmpty(incomingLite)) return;
                    // Creates empty structures when no index has been built yet, so the new row
                    // can still be keyed.
                    if (_prodByBc == null)
                    {
                        _prodByBc = new System.Collections.Generic.Dictionary<string, ProdLite>(StringComparer.OrdinalIgnoreCase);
                        _prodById = new System.Collections.Generic.Dictionary<string, ProdLite>(StringComparer.Ordinal);
                        _prodByGram = new System.Collections.Generic.Dictionary<string, List<ProdLite>>(StringComparer.OrdinalIgnoreCase);
                        _prodByTail = new System.Collections.Generic.Dictionary<string, List<ProdLite>>(StringComparer.Ordinal);
                        _prodByName = new System.Collections.Generic.Dictionary<string, ProdLite>(StringComparer.OrdinalIgnoreCase);
                        _prodList = new List<ProdLite>();
                        ResetProdCodesLocked();
                    }
                    // gap fill has no createdAt on the wire; other new products get a local stamp
                    if (!gapFill && string.IsNullOrEmpty(incomingLite.CreatedAt))
                        incomingLite.CreatedAt = NewProductCreatedAt();
                    _prodList.Add(incomingLite);
                    hit = incomingLite;
                    // Keeps the product count equal to the list length.
                    _shopProdCount = _prodList.Count;
                }
                else
                {
                    // In gap fill, a row matched by id alone is never overwritten.
                    if (gapFill) return; // same product seen twice: witness only
                    // A zero incoming id keeps the row's current id.
                    hit.Id = incomingLite.Id != 0 ? incomingLite.Id : hit.Id;
                    if (incomingLite.Name.Length > 0)
                    {
                        hit.Name = incomingLite.Name;
                        // NameEs が旧名のままでも検索は name_es を見る。POST は name だけ送ることが
                        // あるので、両方そろえる(検索が古い名に残らないように)。
                        if (incomingLite.NameEs.Length == 0) hit.NameEs = incomingLite.Name;
                        else hit.NameEs = incomingLite.NameEs;
                    }
                    else if (incomingLite.NameEs.Length > 0) hit.NameEs = incomingLite.NameEs;
                    if (JsonHasField(obj, "nameZh")) hit.NameZh = incomingLite.NameZh; // PC sends "" explicitly
                    // The old codes are saved so their stale keys can be removed once the new
                    // values are set.
                    string oldBc = hit.Barcode ?? "";
                    string oldSc = hit.ShortCode ?? "";
                    if (incomingLite.Barcode.Length > 0) hit.Barcode = incomingLite.Barcode;
                    if (incomingLite.ShortCode.Length > 0 || JsonHasField(obj, "shortCode"))
                        hit.ShortCode = incomingLite.ShortCode ?? "";
                    // 古い短い番号がまだ鍵に残っていたら外す。
                    if (oldSc.Length > 0 && !SameCode(oldSc, hit.ShortCode) &&
                        !SameCode(oldSc, hit.Barcode))
                        UnmapShortKeyLocked(oldSc, hit);
                    // バーコードが変わっていたら、旧番号の組からこの行を外す。
                    if (oldBc.Length > 0 && !SameCode(oldBc, hit.Barcode))
                        DropFromBcGroupLocked(oldBc, hit);
                    // 旧番号がまだ鍵に残っていたら外す。
                    if (oldBc.Length > 0 && !SameCode(oldBc, hit.Barcode) &&
                        !SameCode(oldBc, hit.ShortCode))
                        UnmapProdLite(_prodByBc, oldBc, hit);
                    // Most fields change only when the incoming value is non-empty or the field is
                    // present. Category is cleared only when the hostMirror flag is set and the
                    // field is present.
                    if (incomingLite.Uid.Length > 0) hit.Uid = incomingLite.Uid;
                    if (JsonHasField(obj, "supplier")) hit.Supplier = incomingLite.Supplier;
                    if (incomingLite.Category.Length > 0) hit.Category = incomingLite.Category;
                    else if (JsonFlagTrue(obj, "hostMirror") && JsonHasField(obj, "category")) hit.Category = "";
                    if (incomingLite.Sub.Length > 0 || JsonHasField(obj, "subcategory")) hit.Sub = incomingLite.Sub ?? "";
                    if (incomingLite.Image.Length > 0) hit.Image = incomingLite.Image;
                    if (JsonNumber(obj, "price").Length > 0) hit.Price = incomingLite.Price;
                    if (JsonNumber(obj, "cost").Length > 0) hit.Cost = incomingLite.Cost;
                    string inStock = JsonNumber(obj, "stockShop");
                    string inOld = JsonNumber(obj, "stock");
                    string inAt = PrinterBridge.JsonStr(obj, "stockUpdatedAt");
                    // An older incoming stamp also blocks the warehouse stock, not just the shop
                    // stock.
                    bool skipStock = keepNewerStock && StockAtIsOlder(inAt, hit.StockUpdatedAt);
                    if (!skipStock)
                        if (inStock.Length > 0 || inOld.Length > 0)
                        {
                            hit.StockShop = incomingLite.StockShop;
                            if (inAt.Length > 0) hit.StockUpdatedAt = inAt;
                        }
                    if (!skipStock && JsonNumber(obj, "stockWarehouse").Length > 0) hit.StockWh = incomingLite.StockWh;
                    if (JsonNumber(obj, "minStock").Length > 0) hit.MinStock = incomingLite.MinStock;
                    if (JsonHasField(obj, "maxStock"))
                    {
                        hit.MaxStock = incomingLite.MaxStock;
                        hit.HasMaxStock = incomingLite.HasMaxStock;
                    }
                    if (JsonHasField(obj, "packQty")) hit.PackQty = incomingLite.PackQty;
                    if (JsonHasField(obj, "netQty"))
                    {
                        hit.NetQty = incomingLite.NetQty;
                        hit.NetUnit = incomingLite.NetUnit;
                    }
                    if (ZnHasField(obj)) hit.Zones = incomingLite.Zones;
                    if (JsonHasField(obj, "shopBin")) hit.ShopBin = incomingLite.ShopBin;
                    if (JsonHasField(obj, "warehouseBin")) hit.WhBin = incomingLite.WhBin;
                    if (JsonNumber(obj, "discount").Length > 0) hit.Discount = incomingLite.Discount;
                    if (JsonNumber(obj, "scanQty").Length > 0) hit.ScanQty = incomingLite.ScanQty;
                    // noDiscount is read as a raw value, so a present false is applied as well.
                    string inNoDisc = ShopTicketSync.JsonBare(obj, "noDiscount");
                    if (inNoDisc.Length > 0) hit.NoDiscount = incomingLite.NoDiscount;
                    if (JsonHasField(obj, "createdAt")) hit.CreatedAt = incomingLite.CreatedAt;
                    if (JsonHasField(obj, "dupBarcode")) hit.DupBarcode = incomingLite.DupBarcode;
                }

                // PC POST lite updates must refresh barcode/id routing too
                if (hit.Barcode.Length > 0)
                {
                    // If another row with a different id already holds this barcode, the pair is
                    // recorded as a same-barcode pair and the key stays put. Otherwise this row
                    // takes the key.
                    ProdLite bcOwner = null;
                    if (_prodByBc.TryGetValue(hit.Barcode, out bcOwner) &&
                        bcOwner != null && !object.ReferenceEquals(bcOwner, hit) &&
                        bcOwner.Id != hit.Id && SameCode(bcOwner.Barcode, hit.Barcode))
                        NoteSameBarcodeLocked(bcOwner, hit);
                    else _prodByBc[hit.Barcode] = hit;
                }
                if (hit.ShortCode.Length > 0)
                {
                    ProdLite op = null;
                    // In gap fill, a short-code key held by a row with a different barcode stays
                    // with that row.
                    bool opDiffType = gapFill && _prodByBc.TryGetValue(hit.ShortCode, out op) &&
                        op != null && !object.ReferenceEquals(op, hit) &&
                        !string.Equals(op.Barcode ?? "", hit.Barcode ?? "", StringComparison.OrdinalIgnoreCase);
                    // a short code that is another product's barcode stays with that product
                    if (!opDiffType && _prodByBc.TryGetValue(hit.ShortCode, out op) && op != null &&
                        !object.ReferenceEquals(op, hit) && SameCode(op.Barcode, hit.ShortCode)) opDiffType = true;
                    // A short code that is another row's barcode was also ruled out just above.
                    if (!opDiffType) _prodByBc[hit.ShortCode] = hit;
                }
                if (hit.Id > 0)
                {
                    ProdLite bcHit = null;
                    // In gap fill, an id key held by a different row with a different barcode
                    // stays with that row.
                    bool idDiffType = gapFill && _prodById != null &&
                        _prodById.TryGetValue(hit.Id.ToString(), out bcHit) &&
                        bcHit != null && !object.ReferenceEquals(bcHit, hit) &&
                        !string.Equals(bcHit.Barcode ?? "", hit.Barcode ?? "", StringComparison.OrdinalIgnoreCase);
                    if (!idDiffType) _prodById[hit.Id.ToString()] = hit;
                }
                // The last argument tells the code store whether this row was just inserted.
                ProdCodesUpsertLocked(hit, obj, incomingLite, object.ReferenceEquals(hit, incomingLite));
                CodeStockAfterUpsertLocked(hit, obj);
                // Refreshes the search keys so that name or code edits become searchable.
                IndexProdLiteSearchLocked(hit);
                NoteMaxProdId(hit.Id);
                NoteDiscountMemberLocked(hit);
                return;
            }
        }

        /// <summary>
        /// Returns true for a null row or when all three names are blank or whitespace.
        /// </summary>
        private static bool ProdLiteNamesEmpty(ProdLite p)
        {
            if (p == null) return true;
            if (!string.IsNullOrWhiteSpace(p.Name)) return false;
            if (!string.IsNullOrWhiteSpace(p.NameEs)) return false;
            if (!string.IsNullOrWhiteSpace(p.NameZh)) return false;
            return true;
        }

        /// <summary>
        /// Prefixes keep barcode and id entries apart. For example, barcode " ABC " becomes "b:abc"
        /// and id "12" becomes "i:12".
        /// </summary>
        private static void AddProdLiteSkipKey(System.Collections.Generic.HashSet<string> skip,
            string barcode, string id)
        {
            if (skip == null) return;
            if (!string.IsNullOrEmpty(barcode))
                skip.Add("b:" + barcode.Trim().ToLowerInvariant());
            if (!string.IsNullOrEmpty(id))
                skip.Add("i:" + id.Trim());
        }

        /// <summary>
        /// Checks the sale line's own barcode and id first, then the resolved row's barcode and id.
        /// This way a line given by id still matches a skip recorded by that product's barcode.
        /// </summary>
        private static bool ProdLiteSkipHit(System.Collections.Generic.HashSet<string> skip,
            string barcode, string id, ProdLite p)
        {
            if (skip == null || skip.Count == 0) return false;
            if (!string.IsNullOrEmpty(barcode) &&
                skip.Contains("b:" + barcode.Trim().ToLowerInvariant())) return true;
            if (!string.IsNullOrEmpty(id) && skip.Contains("i:" + id.Trim())) return true;
            if (p != null)
            {
                if (p.Barcode.Length > 0 && skip.Contains("b:" + p.Barcode.Trim().ToLowerInvariant())) return true;
                if (p.Id > 0 && skip.Contains("i:" + p.Id.ToString())) return true;
            }
            return false;
        }

        /// <summary>
        /// A line with a barcode matches only a row that carries that code as its barcode, its
        /// short code or one of its codes. A line without a barcode matches any row that has no
        /// barcode, and otherwise needs a name match.
        /// </summary>
        private static bool SaleLineMatchesProdLite(string item, string bc, ProdLite p)
        {
            if (p == null) return false;
            bc = (bc ?? "").Trim();
            if (bc.Length > 0)
            {
                if (!SameCode(p.Barcode, bc) &&
                    (string.IsNullOrEmpty(p.ShortCode) || !SameCode(p.ShortCode, bc)) &&
                    !CodesContain(p.Codes, bc)) return false;
                return true;
            }
            if ((p.Barcode ?? "").Trim().Length == 0) return true;
            return ShopTicketSync.SaleLineNameMatches(item,
                new string[] { p.Name, p.NameEs, p.NameZh });
        }

        /// <summary>
        /// Moves stock for every item line of a sale. Each line is resolved and checked against the
        /// row while the index lock is held. Lines are skipped when they have no row, do not match
        /// their row, or are in skipStocked. The rest are collected and applied once, tagged with
        /// the sale's uid.
        /// </summary>
        private void ApplyProdLiteSaleStock(string saleJson, System.Collections.Generic.HashSet<string> skipStocked)
        {
            if (string.IsNullOrEmpty(saleJson)) return;
            List<string> lines;
            // A sale whose items cannot be read changes no stock.
            try { lines = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(saleJson), "items"); }
            catch { return; }
            if (lines == null) return;
            lock (_prodIdxLock)
            {
                // Without a built index there is nothing to resolve against.
                if (_prodByBc == null) return;
                SaleStockNet net = new SaleStockNet();
                for (int i = 0; i < lines.Count; i++)
                {
                    string item = lines[i];
                    string bc = PrinterBridge.JsonStr(item, "barcode");
                    string id = ShopTicketSync.JsonBare(item, "product_id");
                    // product_id is preferred, and id is used only when product_id is empty.
                    if (id.Length == 0) id = ShopTicketSync.JsonBare(item, "id");
                    double qty = ParseNum(JsonNumber(item, "qty"));
                    // When qty parses to zero, quantity is tried instead.
                    if (qty == 0) qty = ParseNum(JsonNumber(item, "quantity"));
                    ProdLite p = FindProdLiteLocked(bc, id);
                    if (p == null) continue;
                    // 売上行と索引の商品が一致しなければ、その行の在庫は動かさない。
                    if (!SaleLineMatchesProdLite(item, bc, p))
                    {
                        try { BootLog.Mark("[host] sale-line skip (product mismatch) uid=" +
                            ShopTicketSync.JsonStr(saleJson, "uid") + " product_id=" + id +
                            " barcode=" + bc + " idx=" + p.Id + "/" + p.Barcode); } catch { }
                        continue;
                    }
                    // Lines whose product appears in skipStocked have already had their stock
                    // moved elsewhere.
                    if (ProdLiteSkipHit(skipStocked, bc, id, p)) continue;
                    // Collects the line's quantity with the code used on the line; stock only
                    // changes at Apply below.
                    net.Add(p, qty, CodeStockLineCode(item, bc, p));
                }
                // 在庫を動かした会計の uid を渡す。
                net.Apply(this, ShopTicketSync.JsonStr(saleJson, "uid"));
            }
        }
    }
}
