/*
 * Runs two jobs on the hub host: gap-fill, which sends catalog rows to agents reporting fewer
 * products than the catalog's distinct count and merges gap-fill rows back into the shop file, and
 * recovery of pending sales, which finds queued sales whose uid is not yet stored and re-posts
 * them through HandleIngest. Each peer has a cursor in _gapFillAt, guarded by _gapFillLock.
 * TakeGapFillPage reads its start from GapFillAt, scans the catalog backwards, saves the next
 * offset with GapFillStore, and calls GapFillReset once the agent has caught up.
 * WritePendingIngestGuarded copies still-unstored sales from the queue file on disk into the body
 * being written. A background thread runs recovery after 2.5 s and then every 30 s, and
 * HandlePendingSales offers a count and a manual run to loopback callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Decides whether a gap-fill row would change the shop file. A row with a barcode is
        /// compared field by field with the indexed product and returns true at the first
        /// difference. A barcode with no indexed match counts as a new row. A row without a barcode
        /// returns false if its id is already indexed, and otherwise returns true only if it
        /// carries some name.
        /// </summary>
        bool GapFillRowNeedsDiskLocked(string obj)
        {
            // Solo se rellenan filas que cambian algun campo de texto o precio.
            // Si producto y fiche ya coinciden en nombre, cats, codigo y precio, no
            // reescribimos el fichero de la tienda.
            string bc = ShopTicketSync.JsonStr(obj, "barcode").Trim();
            if (bc.Length > 0) {
              ProdLite cur = null;
              // _prodByBc may be null, which leaves cur null, so the row falls through to the "new
              // row" result below.
              if (_prodByBc != null) _prodByBc.TryGetValue(bc, out cur);
              if (cur != null &&
                  string.Equals((cur.Barcode ?? "").Trim(), bc, StringComparison.OrdinalIgnoreCase)) {
                string oSc = ShopTicketSync.JsonStr(obj, "shortCode").Trim();
                string cSc = cur.ShortCode != null ? cur.ShortCode.Trim() : "";
                // An empty incoming shortCode or supplier never counts as a change. shortCode is
                // compared ignoring case, so "ab" vs "AB" is equal, while supplier is compared
                // ordinally, so "x" vs "X" differs.
                if (oSc.Length > 0 && !string.Equals(oSc, cSc, StringComparison.OrdinalIgnoreCase))
                  return true;
                string oSup = ShopTicketSync.JsonStr(obj, "supplier").Trim();
                string cSup = cur.Supplier != null ? cur.Supplier.Trim() : "";
                if (oSup.Length > 0 && !string.Equals(oSup, cSup, StringComparison.Ordinal))
                  return true;
                if (GapTextDiff(obj, "category", cur.Category, true)) return true;
                if (GapTextDiff(obj, "subcategory", cur.Sub, true)) return true;
                if (GapTextDiff(obj, "name", cur.Name, false)) return true;
                if (GapObjNumDiff(obj, "price", cur.Price)) return true;
                if (GapObjNumDiff(obj, "cost", cur.Cost)) return true;
                if (GapObjNumDiff(obj, "minStock", cur.MinStock)) return true;
                // Stock sent under either "stockShop" or "stock" is checked against StockShop, and
                // a difference in either one forces a write.
                if (GapObjNumDiff(obj, "stockShop", cur.StockShop) ||
                    GapObjNumDiff(obj, "stock", cur.StockShop)) return true;
                // maxStock is only checked when the key appears. An empty value or a literal null
                // means "no max", and that must match HasMaxStock before the values are compared.
                // For example, a product with a max and an incoming "maxStock":null returns true.
                if (obj.IndexOf("\"maxStock\"", StringComparison.OrdinalIgnoreCase) >= 0) {
                  string mxRaw = ShopTicketSync.JsonBare(obj, "maxStock").Trim();
                  bool oMax = mxRaw.Length > 0 && mxRaw != "null";
                  if (oMax != cur.HasMaxStock) return true;
                  if (oMax && GapObjNumDiff(obj, "maxStock", cur.MaxStock)) return true;
                }
                if (JsonHasField(obj, "packQty") &&
                    ParsePackQty(JsonNumber(obj, "packQty")) != cur.PackQty)
                  return true;
                // The codes list is parsed with the product's own barcode passed in, and a product
                // with no Codes is compared as an empty list.
                if (HasCodesField(obj)) {
                  string[] m = ParseCodesJson(obj, cur.Barcode);
                  if (!SameCodeList(m, cur.Codes ?? new string[0])) return true;
                }
                return false;
              }
              // A barcode that has no matching product means the row adds a product, so it must be
              // written.
              return true;
            }
            // The id is read bare first and then as a string, so both 12 and "12" work. "0" is
            // treated as no id.
            string oid = ShopTicketSync.JsonBare(obj, "id");
            if (oid.Length == 0) oid = ShopTicketSync.JsonStr(obj, "id");
            if (oid.Length > 0 && oid != "0") {
              ProdLite byId = null;
              // A barcode-less row whose id is already indexed never rewrites that product.
              if (_prodById != null && _prodById.TryGetValue(oid, out byId) && byId != null)
                return false;
            }
            string hn = ShopTicketSync.JsonStr(obj, "name").Trim();
            string hEs = ShopTicketSync.JsonStr(obj, "nameEs").Trim();
            string hZh = ShopTicketSync.JsonStr(obj, "nameZh").Trim();
            string hEs2 = ShopTicketSync.JsonStr(obj, "name_es").Trim();
            string hZh2 = ShopTicketSync.JsonStr(obj, "name_zh").Trim();
            // A barcode-less row with an unknown id is only worth writing if at least one of the
            // five name keys is non-empty.
            return hn.Length > 0 || hEs.Length > 0 || hZh.Length > 0 ||
                   hEs2.Length > 0 || hZh2.Length > 0;
        }

        /// <summary>
        /// Returns how many products the in-memory index gained, or 0 on any early exit. The steps
        /// are: filter rows through GapFillRowsToWrite, then, under _shopWriteLock, read the shop
        /// file, unwrap its envelope, upsert the batch, and write atomically only if the body
        /// changed. After that, patch the index and persist the next id.
        /// </summary>
        int MergeGapFillNow(List<string> products)
        {
            if (products == null || products.Count == 0) return 0;
            products = GapFillRowsToWrite(products);
            if (products == null || products.Count == 0) return 0;
            int before = 0;
            // The count before the merge is taken under the index lock so it can be compared with
            // the count after PatchProdLites.
            lock (_prodIdxLock) before = _prodList != null ? _prodList.Count : 0;
            bool wrote = false;
            lock (_shopWriteLock)
            {
                string file = ShopFile();
                if (!File.Exists(file)) return 0;
                byte[] curWrap;
                try { curWrap = File.ReadAllBytes(file); }
                catch (Exception) { return 0; }
                byte[] curBody = ShopTicketSync.UnwrapShopEnvelope(curWrap);
                // A missing, unreadable or shorter-than-30-byte body aborts the merge rather than
                // write over it.
                if (curBody == null || curBody.Length < 30) return 0;
                byte[] nb = ShopTicketSync.UpsertProductsBatch(curBody, products);
                if (nb == null) return 0;
                if (!ReferenceEquals(nb, curBody))
                {
                    // nb == curBody significa que todos los productos ya coinciden
                    // en disco (upsert no cambió nada).  No reescribir en ese caso.
                    byte[] merged = nb;
                    // ShopWriteKeepsDisk can veto the write. The KeepNextIdUp result replaces
                    // merged and must pass the same 30-byte floor.
                    if (ShopWriteKeepsDisk(merged, curBody)) return 0;
                    merged = KeepNextIdUp(merged, curBody);
                    if (merged == null || merged.Length < 30) return 0;
                    WriteAtomic(file, merged);
                    wrote = true;
                }
            }
            if (!wrote) return 0;
            // These run after the file write and outside the shop-write lock. Their failures are
            // swallowed because the disk is already updated.
            try { PatchProdLites(products, null, null); } catch (Exception) { }
            try { PersistShopNextIdIfStale(); } catch (Exception) { }
            int after = before;
            lock (_prodIdxLock) after = _prodList != null ? _prodList.Count : before;
            // A shrinking index reports 0, so the result is never negative. For example, 500
            // before and 503 after returns 3.
            if (after < before) return 0;
            return after - before;
        }

        /// <summary>
        /// Zeroes every field of an existing cursor but keeps the entry. An empty or unknown peer
        /// does nothing.
        /// </summary>
        void GapFillReset(string peer)
        {
            if (String.IsNullOrEmpty(peer)) return;
            lock (_gapFillLock)
            {
                GapFillCursor c;
                if (!_gapFillAt.TryGetValue(peer, out c) || c == null) return;
                c.At = 0; c.CyclePc = 0;
                c.PauseUntilTicks = 0;
                c.StallPc = 0; c.StallTotal = 0;
            }
        }

        /// <summary>
        /// Returns the start offset for this peer's next page, or -1 to wait. The cursor is created
        /// on first use with CyclePc set to the agent's count. A stall recorded by GapFillStore
        /// holds only while both pc and distinct stay the same; any change clears it and restarts
        /// the scan at 0.
        /// </summary>
        int GapFillAt(string peer, int pc, int total, int distinct)
        {
            lock (_gapFillLock)
            {
                GapFillCursor c;
                if (!_gapFillAt.TryGetValue(peer, out c) || c == null)
                {
                    c = new GapFillCursor();
                    c.CyclePc = pc;
                    _gapFillAt[peer] = c;
                }
                // Ciclo ya completo y no se amplio el catalogo: dormir.
                if (c.PauseUntilTicks > DateTime.UtcNow.Ticks) return -1;
                if (c.StallPc > 0)
                {
                    if (c.StallPc == pc && c.StallTotal == distinct) return -1;
                    c.StallPc = 0; c.StallTotal = 0;
                    c.At = 0;
                }
                // An offset outside the list, for example after the catalog shrank, restarts at 0.
                // Every cycle start records the agent's pc so the wrap can tell whether the agent
                // gained rows.
                if (c.At < 0 || c.At >= total) c.At = 0;
                if (c.At == 0) c.CyclePc = pc;
                return c.At;
            }
        }

        /// <summary>
        /// Saves the next offset. When a wrap ends a full cycle with pc unchanged since the cycle
        /// began, the agent gained nothing, so the stall is recorded. For example, a cycle started
        /// at pc=120 that wraps at pc=120 sets StallPc=120, and GapFillAt then returns -1 until pc
        /// or distinct changes.
        /// </summary>
        void GapFillStore(string peer, int next, int pc, bool wrapped, int total)
        {
            lock (_gapFillLock)
            {
                GapFillCursor c;
                if (!_gapFillAt.TryGetValue(peer, out c) || c == null)
                {
                    c = new GapFillCursor();
                    c.CyclePc = pc;
                    _gapFillAt[peer] = c;
                }
                c.At = next;
                if (wrapped && pc == c.CyclePc)
                {
                    c.StallPc = pc;
                    c.StallTotal = total;
                    c.PauseUntilTicks = 0;
                }
                else if (wrapped)
                {
                    c.PauseUntilTicks = 0;
                }
            }
        }

        /// <summary>
        /// Appends "gapFill":true before the final brace, so {"id":5} becomes
        /// {"id":5,"gapFill":true}. Empty text, or text not ending in '}', is returned unchanged.
        /// </summary>
        string GapFillObjectJson(ProdLite p)
        {
            string o = ProdLiteObjectJson(p);
            if (string.IsNullOrEmpty(o) || o[o.Length - 1] != '}') return o;
            return o.Substring(0, o.Length - 1) + ",\"gapFill\":true}";
        }

        /// <summary>
        /// Counts distinct products. A positive Id counts by Id; otherwise the row counts by uid,
        /// or by its lower-cased barcode, and rows with neither are skipped. For example, Id 7, Id
        /// 7, uid "a", barcode "X" and barcode "x" give 3. The result is memoized for 60 s while
        /// the list instance and its row count are unchanged. The caller shown here runs under
        /// _prodIdxLock.
        /// </summary>
        int GapFillDistinctLocked(List<ProdLite> list)
        {
            if (list == null) return 0;
            // Memo: el esclavo relee el catalogo varias veces por GET.
            long now = DateTime.UtcNow.Ticks;
            if (ReferenceEquals(list, _gapDistinctList)
                && list.Count == _gapDistinctRows
                && now - _gapDistinctAt < TimeSpan.TicksPerSecond * 60)
                return _gapDistinctN;
            var ids = new HashSet<int>();
            var others = new HashSet<string>(StringComparer.Ordinal);
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                ProdLite p = list[i];
                if (p == null) continue;
                if (p.Id > 0) { if (ids.Add(p.Id)) n++; continue; }
                string u = (p.Uid ?? "").Trim();
                string bc = (p.Barcode ?? "").Trim().ToLowerInvariant();
                if (u.Length == 0 && bc.Length == 0) continue;
                string k = (u.Length > 0 ? "u:" + u : "b:" + bc);
                if (others.Add(k)) n++;
            }
            _gapDistinctList = list;
            _gapDistinctRows = list.Count;
            _gapDistinctN = n;
            _gapDistinctAt = now;
            return n;
        }

        /// <summary>Siguiente lote de huecos: relee productos del catalogo vivo
        /// en el hub del local para todos los esclavos. Cursor por peer; captura
        /// pc/total/distinct al inicio del ciclo para evitar duplicados en carrera.</summary>
        List<string> TakeGapFillPage(HttpReq req)
        {
            if (req == null || !_prodIdxReady) return null;
            int agentPc;
            // A positive numeric pc query value is required. The peer key is the d parameter, else
            // the remote IP, else the literal "peer".
            if (!int.TryParse(QueryVal(req.Path, "pc"), out agentPc) || agentPc <= 0) return null;
            string peer = QueryVal(req.Path, "d");
            if (String.IsNullOrEmpty(peer) && req.RemoteIp != null)
                peer = req.RemoteIp.ToString();
            if (String.IsNullOrEmpty(peer)) peer = "peer";

            var pick = new List<ProdLite>();
            int total = 0;
            int distinct = 0;
            bool waiting = false;
            lock (_prodIdxLock)
            {
                List<ProdLite> list = _prodList;
                total = list != null ? list.Count : 0;
                // El recuento distinct solo se hace si el agente tiene menos
                // filas que el catalogo.
                distinct = (total > 0 && agentPc < total)
                    ? GapFillDistinctLocked(list)
                    : total;
                // Paging only happens when the agent holds fewer rows than the distinct count.
                // Lock order here is _prodIdxLock, then _gapFillLock inside GapFillAt and
                // GapFillStore.
                if (total > 0 && agentPc < distinct)
                {
                    int st = GapFillAt(peer, agentPc, total, distinct);
                    if (st < 0) { waiting = true; }
                    else
                    {
                        int scanned = 0;
                        // The offset counts back from the last row, so st=0 starts at index
                        // total-1. Null rows and rows with no id, barcode or uid are scanned but
                        // not picked, and a page stops after ProdCodeMaxLen picked rows.
                        int idx = total - 1 - st;
                        while (idx >= 0 && pick.Count < ProdCodeMaxLen)
                        {
                            ProdLite p = list[idx];
                            idx--;
                            scanned++;
                            if (p == null) continue;
                            if (p.Id > 0 || !string.IsNullOrEmpty(p.Barcode)
                                || !string.IsNullOrEmpty(p.Uid))
                                pick.Add(p);
                        }
                        // For example, with total 1000 and st 900, scanning starts at index 99 and
                        // runs 100 rows to idx -1. next becomes 1000, the page is marked wrapped,
                        // and next resets to 0.
                        int next = st + scanned;
                        bool wrapped = idx < 0 || next >= total;
                        if (wrapped) next = 0;
                        // distinct is passed as the total argument, so StallTotal later matches
                        // the distinct value that GapFillAt compares against.
                        GapFillStore(peer, next, agentPc, wrapped, distinct);
                    }
                }
            }
            // Catalogo vacio o ya completo en el agente: reinicia el cursor.
            if (total <= 0 || agentPc >= distinct) { GapFillReset(peer); return null; }
            if (waiting || pick.Count == 0) return null;
            var outRows = new List<string>(pick.Count);
            // The JSON is built after the index lock is released, from the ProdLite references
            // collected under it.
            for (int i = 0; i < pick.Count; i++) outRows.Add(GapFillObjectJson(pick[i]));
            return outRows;
        }

        /// <summary>
        /// Three candidate queue files. Callers share one seen set across them in this order, so
        /// the first file holding a uid supplies that sale.
        /// </summary>
        string[] PendingQueueFiles()
        {
            string sd = Path.Combine(_dataDir, "store");
            return new string[]
            {
                Path.Combine(sd, PendingIngestName),
                Path.Combine(sd, PendingIngestUiName),
                Path.Combine(_dataDir, PendingIngestName)
            };
        }

        /// <summary>
        /// Reads the whole file, allowing other readers, writers and deletes. It tries up to 5
        /// times, sleeping 60 ms after each IOException, and retries at once when a read comes up
        /// short. It returns null for a missing file, a non-IO error, or when all 5 attempts fail.
        /// </summary>
        static byte[] ReadPendingFile(string file)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (!File.Exists(file)) return null;
                    using (FileStream fs = new FileStream(
                        file, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        byte[] bytes = new byte[fs.Length];
                        int off = 0;
                        while (off < bytes.Length)
                        {
                            int n = fs.Read(bytes, off, bytes.Length - off);
                            if (n <= 0) break;
                            off += n;
                        }
                        if (off == bytes.Length) return bytes;
                    }
                }
                catch (IOException) { Thread.Sleep(60); }
                catch (Exception) { return null; }
            }
            return null;
        }

        bool SaleStoredOnHost(string uid)
        {
            // An empty uid counts as stored, so such a sale is never re-sent.
            if (string.IsNullOrEmpty(uid)) return true;
            lock (_liveLock)
            {
                if (LiveSaleHasUidLocked(uid)) return true;
                if (_salesInFlight.Contains(uid)) return true;
                if (ListHasUid(_recentSalesList, uid)) return true;
            }
            // Live, in-flight and recent lists are checked under _liveLock, and the disk is
            // checked after it. A disk error counts as not stored.
            try { return SaleUidOnDisk(uid); }
            catch { return false; }
        }

        /// <summary>
        /// Extracts the objects of the "sales" array that have a uid not yet stored. seen drops
        /// later copies of a uid, and it records a uid even when that sale turns out to be stored.
        /// Data under 10 bytes or a parse failure gives an empty list.
        /// </summary>
        List<string> UnstoredPendingSales(byte[] data, HashSet<string> seen)
        {
            var outSales = new List<string>();
            if (data == null || data.Length < 10) return outSales;
            List<string> all;
            try { all = ShopTicketSync.ObjectsInArray(data, "sales"); }
            catch { return outSales; }
            for (int i = 0; i < all.Count; i++)
            {
                string obj = all[i];
                if (string.IsNullOrEmpty(obj)) continue;
                string uid = ShopTicketSync.JsonStr(obj, "uid");
                if (uid.Length == 0) continue;
                if (seen != null)
                {
                    if (seen.Contains(uid)) continue;
                    seen.Add(uid);
                }
                if (SaleStoredOnHost(uid)) continue;
                outSales.Add(obj);
            }
            return outSales;
        }

        /// <summary>
        /// On a non-slave host, carries sales that are still unstored on disk and absent by uid
        /// from the incoming body into it, placed before the incoming sales. It returns incoming
        /// unchanged when nothing is missing, the disk bytes when it cannot splice, and otherwise
        /// new UTF-8 JSON.
        /// </summary>
        byte[] KeepUnstoredPendingSales(byte[] incoming, byte[] disk)
        {
            if (incoming == null || incoming.Length == 0) return incoming;
            if (HubKind() == "slave") return incoming;
            List<string> keep = UnstoredPendingSales(disk, new HashSet<string>(StringComparer.Ordinal));
            if (keep.Count == 0) return incoming;
            List<string> cur;
            try { cur = ShopTicketSync.ObjectsInArray(incoming, "sales"); }
            catch { cur = new List<string>(); }
            var haveUid = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < cur.Count; i++)
            {
                string u = ShopTicketSync.JsonStr(cur[i], "uid");
                if (u.Length > 0) haveUid.Add(u);
            }
            var missing = new List<string>();
            for (int k = 0; k < keep.Count; k++)
            {
                string u = ShopTicketSync.JsonStr(keep[k], "uid");
                if (u.Length > 0 && haveUid.Contains(u)) continue;
                missing.Add(keep[k]);
            }
            if (missing.Count == 0) return incoming;

            // A leading BOM is removed, and only bodies that are JSON objects are spliced.
            string raw = Encoding.UTF8.GetString(incoming).Trim().TrimStart('\uFEFF');
            var merged = new List<string>(missing);
            merged.AddRange(cur);
            string outJson = null;
            if (raw.Length > 1 && raw[0] == '{')
            {
                // ReplaceIngestArrayJson is tried first. If the body has no sales and no "sales"
                // key, the array is inserted as the first member: {} becomes {"sales":[...]} and
                // {"products":[]} becomes {"sales":[...],"products":[]}.
                string atPath = ReplaceIngestArrayJson(raw, "sales", merged);
                if (!ReferenceEquals(atPath, raw) && atPath != raw)
                    outJson = atPath;
                else if (cur.Count == 0 && raw.IndexOf("\"sales\"", StringComparison.Ordinal) < 0)
                {
                    string rest = raw.Substring(1).TrimStart();
                    outJson = "{\"sales\":[" + String.Join(",", merged.ToArray()) + "]" +
                              (rest.StartsWith("}") ? "" : ",") + rest;
                }
            }
            // Returning the disk bytes themselves lets WritePendingIngestGuarded skip the write,
            // so unsent sales on disk survive.
            if (outJson == null)
            {
                try { BootLog.Mark("[host] pending-ingest keep disk (unreadable write) unsent=" + missing.Count); }
                catch { }
                return disk;
            }
            try { BootLog.Mark("[host] pending-ingest kept unsent=" + missing.Count); }
            catch { }
            return Encoding.UTF8.GetBytes(outJson);
        }

        /// <summary>Escribe la cola pendiente sin perder las ventas que aun no
        /// estan guardadas en el host.</summary>
        bool WritePendingIngestGuarded(string file, byte[] body)
        {
            // An empty body writes nothing and reports success.
            if (body == null || body.Length == 0) return true;
            lock (_pendingWriteLock)
            {
                // The read, merge and write all happen under _pendingWriteLock, so two guarded
                // writes to a queue cannot interleave.
                byte[] disk = ReadPendingFile(file);
                byte[] outBytes = body;
                try { outBytes = KeepUnstoredPendingSales(body, disk); }
                catch { outBytes = body; }
                if (outBytes == null || outBytes.Length == 0) return true;
                // When the merge returns the disk buffer, nothing is written and the call still
                // reports success.
                if (disk != null && ReferenceEquals(outBytes, disk)) return true;
                return WriteAtomicOk(file, outBytes);
            }
        }

        void StartPendingSalesAgent()
        {
            Thread t = new Thread(PendingSalesLoop);
            // As a background thread it does not keep the process alive at shutdown.
            t.IsBackground = true;
            t.Name = "TORRELOR-PENDING-SALES";
            t.Start();
        }

        void PendingSalesLoop()
        {
            // The boot pass sends every unstored sale regardless of age. Later ticks every 30 s
            // send only sales that have waited PendingAgeTicks. Exceptions are swallowed, and an
            // interrupted sleep ends the loop.
            try { Thread.Sleep(2500); } catch { return; }
            int n;
            try { RecoverPendingSales(true, "boot", out n); } catch { }
            while (_running)
            {
                try { Thread.Sleep(30000); } catch { break; }
                try { RecoverPendingSales(false, "tick", out n); } catch { }
            }
        }

        /// <summary>
        /// Returns how many sales were in batches that HandleIngest accepted, and sets left to how
        /// many found sales remain unstored. A slave returns 0 and leaves left at 0.
        /// _pendingRecoverLock keeps two runs from sending the same sales.
        /// </summary>
        int RecoverPendingSales(bool all, string why, out int left)
        {
            left = 0;
            if (HubKind() == "slave") return 0;
            HashSet<string> seen;
            List<string> found;
            lock (_pendingRecoverLock)
            {
                seen = new HashSet<string>(StringComparer.Ordinal);
                found = new List<string>();
                foreach (string pf in PendingQueueFiles())
                {
                    byte[] data = ReadPendingFile(pf);
                    if (data != null) found.AddRange(UnstoredPendingSales(data, seen));
                }
                long now = DateTime.UtcNow.Ticks;
                var due = new List<string>();
                var present = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < found.Count; i++)
                {
                    string uid = ShopTicketSync.JsonStr(found[i], "uid");
                    present.Add(uid);
                    long seenAt;
                    if (!_pendingFirstSeen.TryGetValue(uid, out seenAt))
                    {
                        seenAt = now;
                        _pendingFirstSeen[uid] = now;
                    }
                    // A sale first seen at tick T is due once now - T reaches PendingAgeTicks,
                    // unless all is set.
                    if (all || now - seenAt >= PendingAgeTicks) due.Add(found[i]);
                }
                // Uids no longer found in any queue are forgotten, which keeps _pendingFirstSeen
                // limited to what is currently pending.
                var drop = new List<string>();
                foreach (string k in _pendingFirstSeen.Keys)
                    if (!present.Contains(k)) drop.Add(k);
                for (int d = 0; d < drop.Count; d++) _pendingFirstSeen.Remove(drop[d]);
                if (due.Count == 0)
                {
                    left = found.Count;
                    return 0;
                }
                int sent = 0, lastCode = 0;
                // Batches of up to 100 go as loopback pc POSTs to /api/ingest. For example, 250
                // due sales go as 100, 100 and 50; if the second batch fails, sent is 100 and the
                // third is not tried.
                for (int b = 0; b < due.Count; b += 100)
                {
                    int n = Math.Min(100, due.Count - b);
                    StringBuilder pb = new StringBuilder();
                    pb.Append("{\"sales\":[");
                    for (int i = 0; i < n; i++)
                    {
                        if (i > 0) pb.Append(',');
                        pb.Append(due[b + i]);
                    }
                    pb.Append("]}");
                    HttpReq fake = new HttpReq();
                    fake.Method = "POST";
                    fake.Path = "/api/ingest";
                    fake.Body = Encoding.UTF8.GetBytes(pb.ToString());
                    fake.RemoteIp = IPAddress.Loopback;
                    fake.DeviceKind = "pc";
                    fake.DeviceId = _deviceId ?? "";
                    HttpRes res = null;
                    try { res = HandleIngest(fake); }
                    catch (Exception ex2)
                    {
                        try { BootLog.Mark("[host] pending-sales ingest error " + ex2.Message); } catch { }
                    }
                    lastCode = res != null ? res.Code : 0;
                    if (res == null || res.Code != 200) break;
                    sent += n;
                }
                // left is recounted from actual storage rather than as found minus sent.
                int lv = 0;
                for (int i = 0; i < found.Count; i++)
                    if (!SaleStoredOnHost(ShopTicketSync.JsonStr(found[i], "uid"))) lv++;
                left = lv;
                try
                {
                    StringBuilder tk = new StringBuilder();
                    // The log line lists at most 60 ticket numbers.
                    for (int i = 0; i < due.Count && i < 60; i++)
                    {
                        if (i > 0) tk.Append(' ');
                        tk.Append(ShopTicketSync.JsonStr(due[i], "ticket_number"));
                    }
                    BootLog.Mark("[host] pending-sales " + why + " found=" + found.Count
                                 + " sent=" + sent + " code=" + lastCode
                                 + " left=" + lv + " tickets=" + tk);
                }
                catch { }
                return sent;
            }
        }

        /// <summary>
        /// Counts unstored queued sales without sending them, deduplicating by uid across files. Up
        /// to 100 ticket numbers are added to tickets. A missing file counts 0.
        /// </summary>
        int CountPendingSales(List<string> tickets)
        {
            if (HubKind() == "slave") return 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int n = 0;
            foreach (string pf in PendingQueueFiles())
            {
                List<string> u = UnstoredPendingSales(ReadPendingFile(pf), seen);
                n += u.Count;
                if (tickets != null)
                    for (int i = 0; i < u.Count && tickets.Count < 100; i++)
                        tickets.Add(ShopTicketSync.JsonStr(u[i], "ticket_number"));
            }
            return n;
        }

        HttpRes HandlePendingSales(string method, HttpReq req)
        {
            // Only loopback callers get past here, with 403 otherwise. POST runs a full recovery
            // before reporting, GET only reports, and any other method gets 405.
            if (req == null || !IsLoopbackIp(req.RemoteIp))
                return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            int sent = 0;
            if (method == "POST")
            {
                int n;
                try { sent = RecoverPendingSales(true, "setup", out n); }
                catch { sent = 0; }
            }
            else if (method != "GET") return Json(405, "{\"ok\":false}");
            var tks = new List<string>();
            int pend = 0;
            // The count runs after any POST recovery, so it shows what is left. -1 in "pending"
            // means counting failed.
            try { pend = CountPendingSales(tks); } catch { pend = -1; }
            StringBuilder tk2 = new StringBuilder();
            tk2.Append("{\"ok\":true,\"deviceId\":").Append(PrinterBridge.JsonQuote(_deviceId ?? ""));
            tk2.Append(",\"role\":").Append(PrinterBridge.JsonQuote(HubKind()));
            tk2.Append(",\"pending\":").Append(pend);
            tk2.Append(",\"sent\":").Append(sent);
            tk2.Append(",\"tickets\":[");
            for (int i = 0; i < tks.Count; i++)
            {
                if (i > 0) tk2.Append(',');
                tk2.Append(PrinterBridge.JsonQuote(tks[i]));
            }
            tk2.Append("]}");
            return Json(200, tk2.ToString());
        }

        /// <summary>Deja en la fila solo los identificadores y los campos marcados
        /// en ovFields, para no pisar el resto del producto existente.</summary>
        static string KeepTickedFieldsOnExisting(string row)
        {
            if (string.IsNullOrEmpty(row)) return row;
            // Rows whose top-level members cannot be parsed are kept unchanged.
            List<KeyValuePair<string, string>> members = IngestTopMembers(row);
            if (members == null) return row;
            bool hasName = false, hasPrice = false;
            string ovParsed = null;
            for (int i = 0; i < members.Count; i++)
            {
                string k = members[i].Key;
                if (k == "name") hasName = true;
                else if (k == "price") hasPrice = true;
                else if (k == "ovFields") ovParsed = members[i].Value;
            }
            // A row is trimmed when it names fields in ovFields or is a full row (name and price); a
            // patch row without ovFields that lacks a name or a price is kept whole.
            if (ovParsed == null && (!hasName || !hasPrice)) return row;
            // These identifier and control keys survive every trim. A full row without ovFields
            // keeps only these, so {"id":3,"name":"A","price":2} becomes {"id":3}.
            HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
            string[] fixedSet = {
                "id", "uid", "barcode", "importUpsert", "stockAdd", "stockAddId",
                "updatedAt", "dupBarcode"
            };
            for (int i = 0; i < fixedSet.Length; i++) keep.Add(fixedSet[i]);
            if (ovParsed != null)
            {
                var extra = new List<string>();
                int q = 0;
                // Every quoted run in the ovFields value is taken as a field name, without full
                // JSON parsing, so ["name","price"] yields name and price.
                while (true)
                {
                    int a = ovParsed.IndexOf('"', q);
                    if (a < 0) break;
                    int b = ovParsed.IndexOf('"', a + 1);
                    if (b < 0) break;
                    extra.Add(ovParsed.Substring(a + 1, b - a - 1));
                    q = b + 1;
                }
                for (int i = 0; i < extra.Count; i++)
                {
                    string f = extra[i];
                    // "name" also keeps nameEs and nameCa, and "stock" keeps all five stock keys.
                    // id, uid and barcode are already in the fixed set.
                    if (f == "name") { keep.Add("name"); keep.Add("nameEs"); keep.Add("nameCa"); }
                    else if (f == "stock") {
                        keep.Add("stock"); keep.Add("stockShop");
                        keep.Add("stockWarehouse"); keep.Add("stockUpdatedAt");
                        keep.Add("stockSet");
                    }
                    else if (f.Length > 0 && f != "id" && f != "uid" && f != "barcode")
                        keep.Add(f);
                }
            }
            // Kept members stay in their original order with their raw values, and ovFields itself
            // is dropped unless listed. For example,
            // {"id":3,"name":"A","price":2,"ovFields":["price"]} becomes {"id":3,"price":2}.
            StringBuilder sb = new StringBuilder("{");
            bool firstOut = true;
            for (int i = 0; i < members.Count; i++)
            {
                if (!keep.Contains(members[i].Key)) continue;
                if (!firstOut) sb.Append(',');
                firstOut = false;
                sb.Append(PrinterBridge.JsonQuote(members[i].Key)).Append(':').Append(members[i].Value);
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>True si la fila viva viene marcada como importUpsert o le falta
        /// nombre, precio, categoria o stock.</summary>
        static bool LiveRowLooksPatch(List<KeyValuePair<string, string>> m)
        {
            // importUpsert counts only when its raw value is true or 1, and stock is satisfied by
            // either "stock" or "stockShop". An empty member list is reported as a patch.
            bool hasName = false, hasPrice = false, hasCat = false, hasStock = false, upsert = false;
            for (int i = 0; i < m.Count; i++)
            {
                string k = m[i].Key;
                if (k == "name") hasName = true;
                else if (k == "price") hasPrice = true;
                else if (k == "category") hasCat = true;
                else if (k == "stock" || k == "stockShop") hasStock = true;
                else if (k == "importUpsert")
                {
                    if (m[i].Value == "true" || m[i].Value == "1") upsert = true;
                }
            }
            return upsert || !hasName || !hasPrice || !hasCat || !hasStock;
        }
    }
}
