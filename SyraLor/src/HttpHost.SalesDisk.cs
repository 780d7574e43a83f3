using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>Write live-tickets.json without holding the in-memory merge lock.</summary>
        private void SaveLiveTicketsOutside()
        {
            const int attempts = 8;
            for (int a = 0; a < attempts; a++)
            {
                string json;
                int rev;
                lock (_liveLock)
                {
                    // Read the revision and the snapshot under the same lock so the stored
                    // _liveFileRev always describes exactly the JSON that was written.
                    rev = _liveMemRev;
                    json = SnapshotLiveTicketsJsonLocked();
                }
                lock (_liveFileWriteLock)
                {
                    // Another writer already put this revision or a newer one on disk, so writing
                    // this snapshot would roll the file back.
                    if (_liveFileRev >= rev) break;
                    if (WriteLiveTicketsFile(json))
                    {
                        _liveFileRev = rev;
                        break;
                    }
                }
                // A failed write retries with a fresh snapshot; after 8 attempts the file is left
                // at its older revision until the next save.
                try { Thread.Sleep(50); } catch { }
            }
        }

        // ---- live-ticket key indexes + bulk recent-sales handling ------------------------
        // These helpers keep O(1) indexes over the LIVE* lists keyed by every pairing
        // field (uid / id / barcode). Indexes are built lazily and self-heal: lookups validate the hit,
        // and a stale hit flips Dirty for a rebuild.

        /// <summary>uid:U / id:I / barcode:B keys for one in-memory live-product row.</summary>
        private static void LiveRowKeys(string row, System.Collections.Generic.List<string> keys)
        {
            keys.Clear();
            if (string.IsNullOrEmpty(row)) return;
            string u = ShopTicketSync.JsonStr(row, "uid");
            if (u.Length > 0) keys.Add("u:" + u);
            // Prefer the bare (numeric) id and fall back to a quoted id, so 42 and "42" give the
            // same "i:42" key.
            string i = ShopTicketSync.JsonBare(row, "id");
            if (i.Length == 0) i = ShopTicketSync.JsonStr(row, "id");
            // An id of "0" is treated as no id, so unsaved rows never share an "i:0" key.
            if (i.Length > 0 && i != "0") keys.Add("i:" + i);
            string b = ShopTicketSync.JsonStr(row, "barcode");
            if (b.Length > 0) keys.Add("b:" + b);
        }

        private static void LiveKeyAdd(LiveKeyIndex idx, string row)
        {
            // A dirty index is rebuilt from the list anyway, so incremental edits are skipped
            // until then.
            if (idx == null || idx.Dirty || string.IsNullOrEmpty(row)) return;
            var keys = new System.Collections.Generic.List<string>(3);
            LiveRowKeys(row, keys);
            for (int i = 0; i < keys.Count; i++)
                idx.ByKey[keys[i]] = row;
        }

        /// <summary>Drops every key still pointing at this exact row object (call BEFORE removing it).</summary>
        private static void LiveKeyRemove(LiveKeyIndex idx, string row)
        {
            if (idx == null || idx.Dirty || string.IsNullOrEmpty(row)) return;
            var keys = new System.Collections.Generic.List<string>(3);
            LiveRowKeys(row, keys);
            for (int i = 0; i < keys.Count; i++)
            {
                string cur;
                // Remove a key only if it still points at this exact object; another row may have
                // taken the key over since.
                if (idx.ByKey.TryGetValue(keys[i], out cur) && ReferenceEquals(cur, row))
                    idx.ByKey.Remove(keys[i]);
            }
        }

        /// <summary>Full rebuild; earlier list entries WIN, mirroring a first-match linear scan.</summary>
        private static void LiveKeyRebuild(LiveKeyIndex idx, System.Collections.Generic.List<string> list)
        {
            idx.ByKey.Clear();
            idx.Dirty = false;
            if (list == null) return;
            var keys = new System.Collections.Generic.List<string>(3);
            // Walk the list from the end so earlier rows overwrite later ones for the same key;
            // the lowest index ends up registered, the same row a forward first-match scan would
            // find.
            for (int n = list.Count - 1; n >= 0; n--)
            {
                string row = list[n];
                if (string.IsNullOrEmpty(row)) continue;
                LiveRowKeys(row, keys);
                for (int k = 0; k < keys.Count; k++)
                    idx.ByKey[keys[k]] = row;
            }
        }

        /// <summary>Exact list position of a row object. The caller MUST hold a lock protecting list.</summary>
        private static int RefIndexOf(System.Collections.Generic.List<string> list, string row)
        {
            if (list == null || row == null) return -1;
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], row)) return i;
            return -1;
        }

        /// <summary>
        /// Faster SameLiveProduct: the index resolves the stored/candidate row in O(1) for ANY pairing
        /// key (uid / id / barcode); the authoritative SameLiveProduct predicate still has the final
        /// word. A miss on every key returns -1.
        /// STALE-INDEX GUARD: a product can move keys (a merge can change its barcode), which leaves old
        /// map entries behind - a naive hit would make scans drop a DIFFERENT product's packet as a
        /// duplicate. A hit is therefore only trusted if the row is still in the list (reference
        /// check); otherwise the index is marked Dirty, a linear scan answers this lookup and the next
        /// lookup rebuilds the index.
        /// </summary>
        private static int LiveKeyFind(LiveKeyIndex idx, System.Collections.Generic.List<string> list, string p)
        {
            if (list == null || list.Count == 0 || string.IsNullOrEmpty(p)) return -1;
            if (idx.Dirty) LiveKeyRebuild(idx, list);
            var keys = new System.Collections.Generic.List<string>(3);
            LiveRowKeys(p, keys);
            for (int k = 0; k < keys.Count; k++)
            {
                string row;
                // SameLiveProduct must also confirm the hit, because a key can be shared by two
                // products (one's old barcode is another's current one); a failed check moves on
                // to the next key instead of returning.
                if (idx.ByKey.TryGetValue(keys[k], out row) && SameLiveProduct(row, p))
                {
                    // The reference check catches rows that were replaced or removed without
                    // LiveKeyRemove; a string with equal text but a different object counts as
                    // gone.
                    int at = RefIndexOf(list, row);
                    if (at >= 0) return at;
                    // Registered row no longer in the list - mark for repair, then answer exactly.
                    idx.Dirty = true;
                    for (int i = 0; i < list.Count; i++)
                        if (SameLiveProduct(list[i], p)) return i;
                    return -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Exact LiveProductRow pass 2 (barcode first, id as fallback), served from the index with
        /// a LIST POSITION check on every hit - never a map lookup alone, because a product can change
        /// barcode on a cache merge and strand a STALE entry that would point at a DIFFERENT product.
        /// Any index problem falls back to the original linear LiveProductRow.
        /// </summary>
        private static string LiveKeyRowByBcId(LiveKeyIndex idx, System.Collections.Generic.List<string> list,
                                               string barcode, string id)
        {
            if (list == null || list.Count == 0) return null;
            if (idx.Dirty) LiveKeyRebuild(idx, list);
            string bc = (barcode ?? "").Trim();
            string key = (id ?? "").Trim();
            string row;
            // Each hit is checked against the list by reference before it is returned; a stranded
            // entry from a barcode change would otherwise return a different product.
            if (bc.Length > 0 && idx.ByKey.TryGetValue("b:" + bc, out row) && RefIndexOf(list, row) >= 0)
                return row;
            if (key.Length > 0 && key != "0" && idx.ByKey.TryGetValue("i:" + key, out row) && RefIndexOf(list, row) >= 0)
                return row;
            // With neither barcode nor id there is nothing to match, so skip the linear fallback.
            if (bc.Length == 0 && key.Length == 0) return null;
            // Index could not answer (miss / stale): exact original semantics.
            return LiveProductRow(list, barcode, id);
        }

        /// <summary>Rebuilds the uid set of the in-memory live sales. Caller holds _liveLock.</summary>
        private void RebuildLiveSaleUidsLocked()
        {
            _liveSaleUids.Clear();
            for (int i = 0; i < _liveSales.Count; i++)
            {
                string u = ShopTicketSync.JsonStr(_liveSales[i], "uid");
                if (u.Length > 0) _liveSaleUids.Add(u);
            }
            _liveSaleUidsDirty = false;
        }

        private bool LiveSaleHasUidLocked(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return false;
            // The uid set is rebuilt lazily on the first query after something marks it dirty; the
            // caller must hold _liveLock.
            if (_liveSaleUidsDirty) RebuildLiveSaleUidsLocked();
            return _liveSaleUids.Contains(uid);
        }

        /// <summary>
        /// Applies a packet's sales to the product/customer state: stock rows that came with the
        /// packet are collected as skip keys (barcode / id), each sale is applied unless this host
        /// is a slave, and the product index revision is bumped once.
        /// </summary>
        private void PatchProdLiteSalesOnly(System.Collections.Generic.List<string> stocks,
                                            System.Collections.Generic.List<string> sales)
        {
            if (sales == null || sales.Count == 0) return;
            System.Collections.Generic.HashSet<string> skip = null;
            if (stocks != null)
            {
                for (int i = 0; i < stocks.Count; i++)
                {
                    // The skip set is created only when there are stock rows, so ZsApplySale gets
                    // null when the packet carried none; keys compare case-insensitively.
                    if (skip == null) skip = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    string row = stocks[i];
                    string b = PrinterBridge.JsonStr(row, "barcode");
                    string rid = ShopTicketSync.JsonBare(row, "id");
                    if (rid.Length == 0) rid = ShopTicketSync.JsonBare(row, "product_id");
                    AddProdLiteSkipKey(skip, b, rid);
                }
            }
            // A slave host does not apply sales to stock, but the product index revision is still
            // bumped.
            if (HubKind() != "slave")
            {
                for (int i = 0; i < sales.Count; i++) ZsApplySale(sales[i], skip);
            }
            TouchProdIdxRev();
        }

        /// <summary>
        /// Prepends a packet's rows to a recent-cache list in ONE rebuild instead of List.Insert(0)
        /// per row. Identity matches a row under uid, id, or barcode; incoming rows win and older
        /// matching rows are dropped; the packet's rows end up first, last packet row first,
        /// followed by the surviving old rows, then the cap cut.
        /// </summary>
        private static void RememberRecentBatch(System.Collections.Generic.List<string> recent,
                                                System.Collections.Generic.List<string> rows, int cap)
        {
            if (recent == null || rows == null || rows.Count == 0) return;
            var keys = new System.Collections.Generic.List<string>(3);
            var incIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var selectedIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var selected = new System.Collections.Generic.List<string>();
            // Pass 1: newest first per row, dropping within-packet duplicates and applying the cap.
            for (int n = rows.Count - 1; n >= 0; n--)
            {
                string row = rows[n];
                if (string.IsNullOrEmpty(row)) continue;
                LiveRowKeys(row, keys);
                bool dup = false;
                // Every key of every incoming row goes into incIds, including rows dropped as
                // duplicates or past the cap, so old rows matching any of them are removed too.
                for (int i = 0; i < keys.Count; i++) incIds.Add(keys[i]);
                for (int i = 0; i < keys.Count; i++)
                    if (selectedIds.Contains(keys[i])) { dup = true; break; }
                // Within the packet the later row wins: rows are walked from the end, so the first
                // one seen for a key is the newest. Example with cap 3 and rows A,B,C,D: selected
                // becomes D,C,B and A is dropped.
                if (dup || selected.Count >= cap) continue;
                for (int i = 0; i < keys.Count; i++) selectedIds.Add(keys[i]);
                selected.Add(row);
            }
            // Pass 2: surviving old rows after removing any the packet identifies.
            var tail = new System.Collections.Generic.List<string>();
            // The old rows fill only the room left after the selected rows; with cap 0 nothing is
            // kept.
            for (int i = 0; i < recent.Count && selected.Count + tail.Count < cap; i++)
            {
                string old = recent[i];
                LiveRowKeys(old, keys);
                bool drop = false;
                for (int k = 0; k < keys.Count; k++)
                    if (incIds.Contains(keys[k])) { drop = true; break; }
                if (!drop) tail.Add(old);
            }
            recent.Clear();
            recent.AddRange(selected);
            recent.AddRange(tail);
            while (recent.Count > cap) recent.RemoveAt(recent.Count - 1);
        }

        /// <summary>
        /// Adopts every added sale and stock row into the in-memory live snapshot under ONE _liveLock
        /// hold. Bumps _liveMemRev once and rebuilds the recent-sales cache once, after the rows are
        /// adopted. Always removes inFlight entries from _salesInFlight, even when there is nothing
        /// new to adopt.
        /// </summary>
        private void AdoptHostSalesWithRows(System.Collections.Generic.List<string> sales,
                                            System.Collections.Generic.List<string> rows,
                                            System.Collections.Generic.List<string> inFlight)
        {
            bool lockTaken = false;
            try
            {
                // Monitor.Enter with lockTaken makes sure the lock is released only if it was
                // really taken, even if the entry is interrupted by an exception.
                Monitor.Enter(_liveLock, ref lockTaken);
                try
                {
                    AdoptLiveSalesLocked(sales, null);
                    if (rows != null && rows.Count > 0) AdoptLiveStocksLocked(rows);
                }
                finally
                {
                    // In-flight entries are cleared even when adoption throws, so a failed adopt
                    // never leaves a sale stuck as in flight.
                    if (inFlight != null)
                        for (int n = 0; n < inFlight.Count; n++) _salesInFlight.Remove(inFlight[n]);
                    // ALWAYS bump + rebuild, even when nothing new was adopted, so the memory and
                    // live-tickets file snapshots stay coherent.
                    _liveMemRev++;
                    RebuildRecentSalesCacheLocked();
                }
            }
            finally { if (lockTaken) Monitor.Exit(_liveLock); }
        }

        /// <summary>
        /// True when the incoming document shares fewer than half of the top-level keys of a disk
        /// copy that has at least 8 of them - a thin bootstrap that should not replace the richer copy.
        /// </summary>
        private static bool KvWriteLooksThin(byte[] incoming, byte[] disk)
        {
            HashSet<string> dk = TopLevelJsonKeys(disk);
            // Disk copies with fewer than 8 keys, or that cannot be parsed, are never protected.
            // Example: 10 keys on disk and 4 of them in the incoming copy gives 8 < 10, so the
            // incoming copy is thin.
            if (dk == null || dk.Count < 8) return false;
            HashSet<string> ik = TopLevelJsonKeys(incoming);
            // An incoming body that cannot be parsed counts as thin, so it cannot replace a rich
            // disk copy.
            if (ik == null) return true;
            int overlap = 0;
            foreach (string k in dk)
                if (ik.Contains(k)) overlap++;
            return overlap * 2 < dk.Count;
        }

        private static HashSet<string> TopLevelJsonKeys(byte[] data)
        {
            if (data == null) return null;
            string j;
            try { j = Encoding.UTF8.GetString(data); }
            catch { return null; }
            int i = 0, n = j.Length;
            while (i < n && (char.IsWhiteSpace(j[i]) || j[i] == '\uFEFF')) i++;
            if (i >= n || j[i] != '{') return null;
            i++;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            while (true)
            {
                while (i < n && (char.IsWhiteSpace(j[i]) || j[i] == ',')) i++;
                // Truncated input returns null rather than a partial key set, so a cut-off file is
                // never judged by only some of its keys.
                if (i >= n) return null;
                if (j[i] == '}') return keys;
                if (j[i] != '"') return null;
                i++;
                var kb = new StringBuilder();
                while (i < n && j[i] != '"')
                {
                    if (j[i] == '\\' && i + 1 < n) { kb.Append(j[i + 1]); i += 2; continue; }
                    kb.Append(j[i]); i++;
                }
                if (i >= n) return null;
                i++;
                keys.Add(kb.ToString());
                while (i < n && char.IsWhiteSpace(j[i])) i++;
                if (i >= n || j[i] != ':') return null;
                i++;
                int depth = 0;
                bool inStr = false;
                // Skip the value, tracking nesting depth and strings, until a comma or the closing
                // brace at depth 0 ends it.
                while (i < n)
                {
                    char c = j[i];
                    if (inStr)
                    {
                        // Inside a string the character after a backslash is skipped, so an
                        // escaped quote does not end the string.
                        if (c == '\\') i += 2;
                        else { if (c == '"') inStr = false; i++; }
                        continue;
                    }
                    if (c == '"') { inStr = true; i++; continue; }
                    if (c == '{' || c == '[') { depth++; i++; continue; }
                    if (c == '}' || c == ']')
                    {
                        if (depth == 0) break;
                        depth--;
                        i++;
                        continue;
                    }
                    if (c == ',' && depth == 0) break;
                    i++;
                }
            }
        }

        private void MergeLog(string tag)
        {
            long now = DateTime.UtcNow.Ticks;
            // Logging is throttled to once per KbQuietTicks; two threads racing here can both log,
            // which only costs an extra line.
            if (now - Interlocked.Read(ref _mergeLogTicks) < KbQuietTicks) return;
            Interlocked.Exchange(ref _mergeLogTicks, now);
            try { BootLog.Mark("[host] live-merge " + tag); } catch { }
        }

        private static object PathWriteLock(string file)
        {
            string key;
            // Locks are keyed by full path so different spellings of one file share a lock; the
            // dictionary only grows, one object per path.
            try { key = Path.GetFullPath(file); }
            catch { key = file ?? ""; }
            lock (_pathWriteLocks)
            {
                object o;
                if (!_pathWriteLocks.TryGetValue(key, out o))
                {
                    o = new object();
                    _pathWriteLocks[key] = o;
                }
                return o;
            }
        }

        private bool WriteAtomicOk(string file, byte[] body)
        {
            return WriteAtomicOk(file, body, true);
        }

        private bool WriteAtomicOk(string file, byte[] body, bool flushToDisk)
        {
            // An empty body is refused so an atomic replace can never leave a zero-length file.
            if (body == null || body.Length == 0) return false;
            lock (PathWriteLock(file))
                return WriteAtomicOkLocked(file, body, flushToDisk);
        }

        private bool WriteAtomicOkLocked(string file, byte[] body, bool flushToDisk)
        {
            string dir = Path.GetDirectoryName(file);
            try
            {
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                else Directory.CreateDirectory(_dataDir);
            }
            catch { }
            string tmp = file + ".tmp";
            Exception lastErr = null;
            for (int a = 0; a < 40; a++)
            {
                try
                {
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        fs.Write(body, 0, body.Length);
                        // With flushToDisk true, Flush(true) pushes the bytes through the OS cache
                        // before the replace, so a power cut after the rename still finds the
                        // data.
                        fs.Flush(flushToDisk);
                    }
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    if (a == 39)
                    {
                        MergeLog("tmp-fail " + Path.GetFileName(file) + " " + ex.GetType().Name);
                        return false;
                    }
                    try { Thread.Sleep(25); } catch { }
                    continue;
                }
                break; // temp file written OK
            }
            for (int a = 0; a < 80; a++)
            {
                try
                {
                    // File.Replace swaps the file in one step and keeps the previous copy as .bak;
                    // Move is used only when there is no target yet.
                    if (File.Exists(file)) File.Replace(tmp, file, file + ".bak");
                    else File.Move(tmp, file);
                    return true;
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    try
                    {
                        // The target can disappear between the Exists check and Replace; moving
                        // the temp file straight in then finishes the write.
                        if (!File.Exists(file) && File.Exists(tmp))
                        {
                            File.Move(tmp, file);
                            return true;
                        }
                    }
                    catch { }
                    // Without a temp file there is nothing left to install, so retrying is
                    // pointless.
                    if (!File.Exists(tmp)) break;
                    try { Thread.Sleep(25); } catch { }
                }
            }
            MergeLog("replace-fail " + Path.GetFileName(file) + " " + (lastErr != null ? lastErr.GetType().Name + ":" + lastErr.Message : ""));
            return false;
        }

        /// <summary>Shared read; FileNotFound = first sale creates the file. Returns null on error.</summary>
        private static byte[] ReadBytesSharedStrict(string path, out bool missing)
        {
            missing = false;
            for (int a = 0; a < 40; a++)
            {
                try
                {
                    // Report missing only when the file truly does not exist, so callers can tell
                    // a first sale apart from a read failure.
                    if (!File.Exists(path)) { missing = true; return null; }
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                             FileShare.ReadWrite | FileShare.Delete))
                    {
                        long len = fs.Length;
                        if (len > int.MaxValue) return null;
                        var buf = new byte[(int)len];
                        int off = 0;
                        while (off < buf.Length)
                        {
                            int n = fs.Read(buf, off, buf.Length - off);
                            if (n <= 0) break;
                            off += n;
                        }
                        // A file that shrank during the read returns only the bytes actually read.
                        if (off != buf.Length)
                        {
                            var t = new byte[off];
                            Buffer.BlockCopy(buf, 0, t, 0, off);
                            buf = t;
                        }
                        return buf;
                    }
                }
                catch (FileNotFoundException) { try { Thread.Sleep(10); } catch { } }
                catch (IOException) { try { Thread.Sleep(25); } catch { } }
                catch (UnauthorizedAccessException) { try { Thread.Sleep(25); } catch { } }
                catch { return null; }
            }
            return null;
        }

        private bool ReadStoreForWrite(string file, out byte[] cur)
        {
            cur = null;
            for (int a = 0; a < 5; a++)
            {
                try
                {
                    // Missing: read through StoreFile.ReadBytes.
                    // Locked/unreadable: retry, never treat it as missing.
                    if (!File.Exists(file)) cur = StoreFile.ReadBytes(file);
                    else cur = File.ReadAllBytes(file);
                    return true;
                }
                catch { cur = null; }
                if (a < 4) { try { Thread.Sleep(100); } catch { } }
            }
            try { BootLog.Mark("[host] store-read-fail " + Path.GetFileName(file) + " write skipped"); } catch { }
            return false;
        }

        private byte[] LoadSalesStrict()
        {
            long stat; long ticks;
            return LoadSalesStrict(out stat, out ticks);
        }

        /// <summary>
        /// Returns null when the file exists but could not be read (locked/unreadable). Every
        /// mutation path then bails out in the same "locked" branch instead of treating a transient
        /// read failure as an empty store and overwriting the whole ticket history on disk.
        /// statBytes/statTicks always report the on-disk file; statBytes = -2 means the cheap stat
        /// failed, which forces the full reread+merge at write time.
        /// </summary>
        private byte[] LoadSalesStrict(out long statBytes, out long statTicks)
        {
            bool exists;
            if (!SalesStat(SalesFile(), out statBytes, out statTicks, out exists))
            {
                // -2 marks the stat as unknown so the later write always rereads and merges with
                // disk.
                statBytes = -2;
                statTicks = 0;
            }
            bool missing;
            byte[] raw = ReadBytesSharedStrict(SalesFile(), out missing);
            if (raw == null)
                return missing ? ShopTicketSync.EnsureArrayMember(null, "sales") : null;
            // A file shorter than 2 bytes cannot hold a JSON object, so it is treated as
            // unreadable rather than as an empty store.
            if (raw.Length < 2) return null;
            return ShopTicketSync.EnsureArrayMember(raw, "sales");
        }

        private bool WriteSalesMerged(byte[] body)
        {
            return WriteSalesMerged(body, null);
        }

        private bool WriteSalesMerged(byte[] body, List<string> added)
        {
            // -2 = caller knows nothing; always reread and merge with disk.
            return WriteSalesMerged(body, added, -2, 0);
        }

        private bool WriteSalesMerged(byte[] body, List<string> added, long knownBytes, long knownTicks)
        {
            // Bodies under 2 bytes cannot be valid JSON and would wipe the history, so they are
            // refused.
            if (body == null || body.Length < 2) return false;
            string file = SalesFile();
            lock (_salesFileLock)
            {
                try { Directory.CreateDirectory(StoreDir()); } catch { }

                // Snapshot disk identity BEFORE any read+merge work: incremental idx update applies
                // only while the on-disk bytes still match this snapshot afterwards.
                long preBytes = -1, preTicks = 0;
                try
                {
                    var fi = new FileInfo(file);
                    if (fi.Exists) { preBytes = fi.Length; preTicks = fi.LastWriteTimeUtc.Ticks; }
                }
                catch { preBytes = -3; }

                // Disk unchanged since the caller's read (same size and mtime): write the caller's
                // body straight through without rereading and re-merging the whole file. Unknown
                // (-2) stats take the reread+merge path.
                if (knownBytes >= 0 && preBytes == knownBytes && preTicks == knownTicks)
                {
                    bool direct = WriteAtomicOk(file, body);
                    NoteSalesDiskWritten(direct, preBytes, preTicks, added);
                    return direct;
                }

                bool missing;
                byte[] cur = ReadBytesSharedStrict(file, out missing);
                if (cur == null)
                {
                    if (!missing) return false; // locked / unreadable - NEVER overwrite the history
                    // missing: first sale creates the file — fall through to write body.
                }
                else
                {
                    body = ShopTicketSync.MergeIncomingWithDisk(body, cur);
                    // If the merged body would replace a richer store, the disk copy is kept and
                    // the call still reports success.
                    if (KeepExistingStore("sales.json", body, cur)) return true;
                }
                bool ok = WriteAtomicOk(file, body);
                NoteSalesDiskWritten(ok, preBytes, preTicks, added);
                return ok;
            }
        }

        /// <summary>
        /// Keep the on-disk uid/ticket index in step with a merged sales.json write. When the write
        /// succeeded, the index still matched the pre-write snapshot (preBytes/preTicks) and the added
        /// rows are known, those rows are folded into the index and it is re-stamped with the new
        /// size/mtime. Any other successful write, or a foreign size/mtime change, drops the index;
        /// a failed write that left the disk as indexed keeps it.
        /// </summary>
        private void NoteSalesDiskWritten(bool ok, long preBytes, long preTicks, List<string> added)
        {
            long postBytes = -1, postTicks = 0;
            try
            {
                var fi2 = new FileInfo(SalesFile());
                if (fi2.Exists) { postBytes = fi2.Length; postTicks = fi2.LastWriteTimeUtc.Ticks; }
            }
            catch { }
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_salesDiskIdxLock, ref lockTaken);
                // Folding in rows is valid only when the index matched the disk exactly before the
                // write; otherwise it could describe bytes it never saw.
                bool incremental = ok && added != null && _salesDiskUids != null &&
                                   _salesDiskIdxBytes == preBytes && _salesDiskIdxTicks == preTicks &&
                                   postBytes >= 0;
                if (!incremental)
                {
                    if (ok || postBytes != _salesDiskIdxBytes || postTicks != _salesDiskIdxTicks)
                    {
                        // A write we cannot fold in, or a foreign mtime/size change: never trust the old index.
                        _salesDiskUids = null;
                        _salesDiskTickets = null;
                        _salesDiskIdxBytes = -1;
                        ClearSalesDiskPosLocked();
                    }
                    // Failed write with the disk unchanged: the index is still exact, keep it.
                    return;
                }
                for (int i = 0; i < added.Count; i++)
                {
                    string s = added[i];
                    if (string.IsNullOrEmpty(s)) continue;
                    string u = ShopTicketSync.JsonStr(s, "uid");
                    // Rows whose uid is already indexed are skipped so a repeated write does not
                    // register the same sale twice.
                    if (u.Length == 0 || _salesDiskUids.Contains(u)) continue;
                    _salesDiskUids.Add(u);
                    string tn = ShopTicketSync.JsonStr(s, "ticket_number");
                    if (tn.Length > 0)
                    {
                        _salesDiskTickets[tn] = u;
                        SeriesUsedNote(tn);
                    }
                    SplitNoNoteLocked(s, u, tn);
                    NoteSalesDiskAddedLocked(s);
                }
                _salesDiskIdxBytes = postBytes;
                _salesDiskIdxTicks = postTicks;
            }
            finally { if (lockTaken) Monitor.Exit(_salesDiskIdxLock); }
        }

        /// <summary>
        /// One pass over the just-written sales bytes: uid set, ticket → uid and split-key → uid
        /// registries, plus OWN-key/origin-key → file-offset positions so FindSaleByTicket can
        /// read only the matching object instead of the whole file. bytes/ticks identify the exact
        /// on-disk state the build came from; rows added after the build are kept in memory, not
        /// as new positions.
        /// </summary>
        private void BuildSalesDiskIdx(byte[] data, long bytes, long ticks)
        {
            if (data == null) return;
            var uidSet = new HashSet<string>(StringComparer.Ordinal);
            var tickets = new Dictionary<string, string>(StringComparer.Ordinal);
            var splits = new Dictionary<string, string>(StringComparer.Ordinal);
            var starts = new List<int>();
            var ends = new List<int>();
            List<string> objs = ShopTicketSync.ObjectsInArrayWithPos(data, "sales", starts, ends);
            var ownPos = new Dictionary<string, SaleDiskPos>(StringComparer.Ordinal);
            var originPos = new Dictionary<string, SaleDiskPos>(StringComparer.Ordinal);
            for (int i = 0; i < objs.Count; i++)
            {
                string s = objs[i];
                string u = ShopTicketSync.JsonStr(s, "uid");
                if (u.Length > 0) uidSet.Add(u);
                string tn = ShopTicketSync.JsonStr(s, "ticket_number");
                // The first row wins for a ticket number or split key, matching a forward scan of
                // the file.
                if (tn.Length > 0 && !tickets.ContainsKey(tn)) tickets[tn] = u;
                string sf = ShopTicketSync.SaleSplitOtherNo(s);
                if (sf.Length > 0 && sf != tn && !splits.ContainsKey(sf)) splits[sf] = u;
                string own = ShopTicketSync.SaleOwnTicketKey(s);
                string origin = ShopTicketSync.CompactTicketKey(
                    ShopTicketSync.JsonStr(s, "origin_ticket"));
                if (own.Length == 0 && origin.Length == 0) continue;
                var pos = new SaleDiskPos();
                // Positions are stored from the end of the file so rows appended before the array
                // close keep valid offsets; growth inside the old range moves them, which the read
                // checks.
                pos.FromEnd = data.Length - starts[i];
                // Length includes both braces. Example: an object spanning bytes 100 to 149 has
                // Len 50.
                pos.Len = ends[i] - starts[i] + 1;
                pos.Uid = u;
                if (own.Length > 0 && !ownPos.ContainsKey(own)) ownPos[own] = pos;
                if (origin.Length > 0 && origin != own && !originPos.ContainsKey(origin))
                    originPos[origin] = pos;
                string sfOwn = ShopTicketSync.SaleSplitOtherKey(s);
                if (sfOwn.Length > 0 && sfOwn != own && !ownPos.ContainsKey(sfOwn)) ownPos[sfOwn] = pos;
            }
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_salesDiskIdxLock, ref lockTaken);
                _salesDiskUids = uidSet;
                _salesDiskTickets = tickets;
                _salesDiskSplit = splits;
                // The split map is built but published as _salesDiskSplit, while
                // _salesDiskSplitFor is set to the ticket map.
                _salesDiskSplitFor = tickets;
                _salesDiskOwnPos = ownPos;
                _salesDiskOriginPos = originPos;
                _salesDiskAddedOwn = new Dictionary<string, string>(StringComparer.Ordinal);
                _salesDiskAddedOrigin = new Dictionary<string, string>(StringComparer.Ordinal);
                _salesDiskIdxBytes = bytes;
                _salesDiskIdxTicks = ticks;
            }
            finally { if (lockTaken) Monitor.Exit(_salesDiskIdxLock); }
        }

        private void ClearSalesDiskPosLocked()
        {
            _salesDiskOwnPos = null;
            _salesDiskOriginPos = null;
            _salesDiskAddedOwn = null;
            _salesDiskAddedOrigin = null;
        }

        /// <summary>
        /// Post-build add: the new row (full bytes still in hand) resolves its keys from memory,
        /// so the lookup path never rereads it from disk. Caller holds _salesDiskIdxLock.
        /// </summary>
        private void NoteSalesDiskAddedLocked(string sj)
        {
            if (string.IsNullOrEmpty(sj) || _salesDiskAddedOwn == null || _salesDiskAddedOrigin == null)
                return;
            string own = ShopTicketSync.SaleOwnTicketKey(sj);
            string origin = ShopTicketSync.CompactTicketKey(ShopTicketSync.JsonStr(sj, "origin_ticket"));
            if (own.Length > 0) _salesDiskAddedOwn[own] = sj;
            if (origin.Length > 0 && origin != own) _salesDiskAddedOrigin[origin] = sj;
            string ownSf = ShopTicketSync.SaleSplitOtherKey(sj);
            if (ownSf.Length > 0 && ownSf != own) _salesDiskAddedOwn[ownSf] = sj;
        }

        /// <summary>
        /// Read one object at its recorded end-relative position, verify it is exactly what the
        /// index promised (matching bracket bytes, same uid, same key) and return it; "" when the
        /// bytes moved (foreign writer between build and read) or the key does not match.
        /// </summary>
        private string ReadSaleAtDiskPos(SaleDiskPos pos, string compact, bool own)
        {
            // Positions longer than 4 MiB are refused so a corrupt entry cannot allocate a huge
            // buffer.
            if (pos == null || pos.Len < 2 || pos.Len > 4194304) return "";
            try
            {
                using (var fs = new FileStream(SalesFile(), FileMode.Open, FileAccess.Read,
                         FileShare.ReadWrite | FileShare.Delete))
                {
                    long start = fs.Length - pos.FromEnd;
                    if (start < 0 || start + pos.Len > fs.Length) return "";
                    fs.Seek(start, SeekOrigin.Begin);
                    var buf = new byte[pos.Len];
                    int off = 0;
                    while (off < buf.Length)
                    {
                        int n = fs.Read(buf, off, buf.Length - off);
                        if (n <= 0) break;
                        off += n;
                    }
                    // The bytes must start with { and end with }; a short read or shifted bytes
                    // means the file changed since the build.
                    if (off != buf.Length || buf[0] != (byte)'{' || buf[buf.Length - 1] != (byte)'}')
                        return "";
                    string obj = Encoding.UTF8.GetString(buf);
                    // Different uid here means bytes moved since the index build.
                    if (ShopTicketSync.JsonStr(obj, "uid") != (pos.Uid ?? "")) return "";
                    bool hit = own
                        ? ShopTicketSync.SaleOwnTicketMatches(obj, compact)
                        : ShopTicketSync.SaleMatchesTicket(obj, compact);
                    return hit ? obj : "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// O(1)-ish index lookup (own key first, origin key second). Returns false when the scan
        /// must fall back to the full read (index unavailable or stale). A verified position read
        /// that misses means a stale index - drop it, fall back.
        /// </summary>
        private bool FindSaleByTicketDiskIdx(string compact, out string own, out string origin)
        {
            own = "";
            origin = "";
            if (string.IsNullOrEmpty(compact)) return false;
            if (!EnsureSalesDiskIdx()) return false;
            string aOwn = null, aOri = null;
            SaleDiskPos pOwn = null, pOri = null;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_salesDiskIdxLock, ref lockTaken);
                if (_salesDiskOwnPos == null || _salesDiskOriginPos == null ||
                    _salesDiskAddedOwn == null || _salesDiskAddedOrigin == null)
                    return false;
                _salesDiskAddedOwn.TryGetValue(compact, out aOwn);
                _salesDiskAddedOrigin.TryGetValue(compact, out aOri);
                _salesDiskOwnPos.TryGetValue(compact, out pOwn);
                _salesDiskOriginPos.TryGetValue(compact, out pOri);
            }
            finally { if (lockTaken) Monitor.Exit(_salesDiskIdxLock); }
            // Rows added after the build are checked first because their bytes are held in memory
            // and cannot be stale.
            if (!string.IsNullOrEmpty(aOwn)) { own = aOwn; return true; }
            if (pOwn != null)
            {
                own = ReadSaleAtDiskPos(pOwn, compact, true);
                if (own.Length > 0) return true;
                // A recorded position that no longer verifies means the index is stale; drop it so
                // the next lookup rebuilds from disk.
                DropSalesDiskIdx();
                return false;
            }
            if (!string.IsNullOrEmpty(aOri)) { origin = aOri; return true; }
            if (pOri != null)
            {
                origin = ReadSaleAtDiskPos(pOri, compact, false);
                if (origin.Length > 0) return true;
                DropSalesDiskIdx();
                return false;
            }
            // A complete index with no entry for the key is a confirmed miss, so the full scan is
            // not needed.
            return true;
        }

        private void DropSalesDiskIdx()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_salesDiskIdxLock, ref lockTaken);
                _salesDiskUids = null;
                _salesDiskTickets = null;
                _salesDiskIdxBytes = -1;
                ClearSalesDiskPosLocked();
            }
            finally { if (lockTaken) Monitor.Exit(_salesDiskIdxLock); }
        }

        private static bool SalesStat(string path, out long bytes, out long ticks, out bool exists)
        {
            bytes = -1;
            ticks = 0;
            exists = false;
            try
            {
                var fi = new FileInfo(path);
                // A missing file is a successful stat with bytes -1; only an exception reports
                // failure.
                if (!fi.Exists) return true;
                exists = true;
                bytes = fi.Length;
                ticks = fi.LastWriteTimeUtc.Ticks;
                return true;
            }
            catch { return false; }
        }
    }
}
