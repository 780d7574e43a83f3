/*
 * Maintains a lookup map from product keys (lowercased barcode, short code, id, plus code keys) to
 * inclusive byte spans of product objects inside the shop file, so one product can be read by
 * seeking instead of parsing the whole file. The map is built either in one pass over the shop
 * bytes or from the spans recorded in the in-memory product index, and is published under
 * _prodQuickLock with the shop file's last-write ticks and length as its stamp. It is persisted to
 * shop-prod-quick.idx with that stamp in the header, and loads, saves and lookups refuse to use it
 * when the stamp differs from the current shop file. Background saves are debounced, lookups
 * verify each slice against the query, and the tail holds binary helpers for ProdLite records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Builds the map from the whole shop file content in memory; ticks and bytes are the
        /// caller's stamp for that content. Nothing happens once the full product index is ready.
        /// Keys are prefixed by kind, so barcode "AB12" becomes "b:ab12", and each key points at
        /// the span {a, b} reported by ForEachProduct.
        /// </summary>
        void BuildProdQuickMap(byte[] data, long ticks, long bytes) {
            if (data == null || _prodIdxReady) return;
            int st = Environment.TickCount;
            Dictionary<string, long[]> q = new Dictionary<string, long[]>(StringComparer.Ordinal);
            ShopTicketSync.ForEachProduct(data, delegate(int a, int b) {
                // Empty or inverted spans cannot hold an object and are skipped.
                if (b <= a) return;
                long[] pos = new long[] { a, b };
                string bc = QuickByteStr(data, a, b, "barcode");
                if (bc.Length > 0) QuickMapAdd(q, "b:" + bc.ToLowerInvariant(), pos);
                string sc = QuickByteStr(data, a, b, "shortCode");
                if (sc.Length > 0) QuickMapAdd(q, "s:" + sc.ToLowerInvariant(), pos);
                string id = QuickByteBare(data, a, b, "id");
                // An id of "0" is not indexed, so "i:0" never becomes a key.
                if (id.Length > 0 && id != "0") QuickMapAdd(q, "i:" + id, pos);
                QuickAddCodeKeys(q, data, a, b, pos);
            });
            // The map is built in a local and published in one step under the lock, so readers see
            // either no map or a complete one together with its stamp.
            lock (_prodQuickLock) {
                _prodQuick = q;
                _prodQuickTicks = ticks;
                _prodQuickBytes = bytes;
                _prodQuickReady = true;
            }
            // A failed save leaves the in-memory map usable; it is only lost across restarts.
            try { SaveProdQuickMap(); } catch { }
            try { BootLog.Mark("prod-quick ms=" + (Environment.TickCount - st) + " n=" + q.Count); } catch { }
        }
        string ProdQuickFile() { return Path.Combine(_dataDir, "shop-prod-quick.idx"); }
        bool TryLoadProdQuickMapFromShop() {
            // Loading is skipped when either map is already available; the return value reports
            // only whether the quick map is ready, so it is false when just the full index exists.
            if (_prodQuickReady || _prodIdxReady) return _prodQuickReady;
            try {
                string f = ShopFile();
                if (!File.Exists(f)) return false;
                FileInfo fi = new FileInfo(f);
                return TryLoadProdQuickMap(fi.LastWriteTimeUtc.Ticks, fi.Length);
            } catch { return false; }
        }
        /// <summary>
        /// The file layout is the magic bytes HSQ1, Int64 ticks, Int64 length, Int32 count, then
        /// count entries of a BinaryWriter string key followed by Int64 start and Int64 inclusive
        /// end.
        /// </summary>
        bool TryLoadProdQuickMap(long ticks, long bytes) {
            if (_prodQuickReady || _prodIdxReady) return _prodQuickReady;
            string f = ProdQuickFile();
            if (!File.Exists(f)) return false;
            FileStream fs = null;
            BinaryReader br = null;
            try {
                fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                br = new BinaryReader(fs, Encoding.UTF8);
                byte[] mg = br.ReadBytes(4);
                if (mg == null || mg.Length < 4 || mg[0] != (byte)'H' || mg[1] != (byte)'S' || mg[2] != (byte)'Q' || mg[3] != (byte)'1') return false;
                long ft = br.ReadInt64();
                long fb = br.ReadInt64();
                // A stamp mismatch means the shop file changed after this map was written, so the
                // offsets cannot be trusted.
                if (ft != ticks || fb != bytes) return false;
                int n = br.ReadInt32();
                // The count bound keeps a corrupt header from sizing a huge dictionary or driving
                // a long read loop.
                if (n < 0 || n > 2000000) return false;
                Dictionary<string, long[]> q = new Dictionary<string, long[]>(n > 0 ? n : 8, StringComparer.Ordinal);
                for (int i = 0; i < n; i++) {
                    string k = br.ReadString();
                    long off = br.ReadInt64();
                    long end = br.ReadInt64();
                    if (string.IsNullOrEmpty(k)) continue;
                    // On duplicate keys the first entry in the file wins, matching QuickMapAdd.
                    if (q.ContainsKey(k)) continue;
                    q[k] = new long[] { off, end };
                }
                lock (_prodQuickLock) {
                    // Another thread published a map while this one was reading; that map is kept
                    // and the load still counts as a success.
                    if (_prodQuickReady) return true;
                    _prodQuick = q;
                    _prodQuickTicks = ticks;
                    _prodQuickBytes = bytes;
                    _prodQuickReady = true;
                }
                try { BootLog.Mark("prod-quick load n=" + q.Count); } catch { }
                return true;
            } catch { return false; }
            finally {
                try { if (br != null) br.Close(); } catch { }
                try { if (fs != null) fs.Close(); } catch { }
            }
        }
        /// <summary>
        /// Takes a consistent snapshot of map and stamp under the lock and writes it outside the
        /// lock, so readers are not blocked by disk I/O.
        /// </summary>
        void SaveProdQuickMap() {
            Dictionary<string, long[]> q;
            long ticks, bytes;
            lock (_prodQuickLock) {
                if (!_prodQuickReady) return;
                q = _prodQuick;
                ticks = _prodQuickTicks;
                bytes = _prodQuickBytes;
            }
            if (q == null) return;
            WriteProdQuickFile(q, ticks, bytes);
        }
        /// <summary>
        /// Debounces saves. Each call pushes the due time to now plus 2 seconds, but never past the
        /// first pending request plus WhShareQuietTicks. Only one pool worker runs at a time; it
        /// waits until the latest due time and then writes both the quick file and the full file.
        /// </summary>
        void ScheduleProdQuickSave() {
            bool start = false;
            lock (_prodQuickSaveGate) {
                long now = DateTime.UtcNow.Ticks;
                if (_prodQuickSaveFirst == 0) _prodQuickSaveFirst = now;
                // 200000 * 100 = 20,000,000 ticks of 100 ns, which is 2 seconds.
                long dueQ = now + 200000L * 100L;
                long dueMax = _prodQuickSaveFirst + WhShareQuietTicks;
                _prodQuickSaveDue = dueQ < dueMax ? dueQ : dueMax;
                // A call that finds a worker already waiting only moves the due time; it does not
                // start a second worker.
                if (!_prodQuickSaveBusy) { _prodQuickSaveBusy = true; start = true; }
            }
            if (!start) return;
            ThreadPool.QueueUserWorkItem(delegate(object _) {
                long wait;
                try {
                    while (true) {
                        // The due time is re-read on every pass because later calls may have moved
                        // it. For example, calls at 0 s and 1.5 s move the save to 3.5 s if the
                        // cap allows.
                        lock (_prodQuickSaveGate) { wait = _prodQuickSaveDue - DateTime.UtcNow.Ticks; }
                        if (wait <= 0) break;
                        int ms = (int)(wait / 10000L);
                        // Ticks are divided by 10,000 to get milliseconds, and each sleep is
                        // clamped to 50 ms–10 s so that moved deadlines are picked up.
                        Thread.Sleep(ms < 50 ? 50 : (ms > 10000 ? 10000 : ms));
                    }
                } catch { }
                // The flags are cleared before saving, so a request that arrives during the save
                // starts a new worker and a new quiet window.
                lock (_prodQuickSaveGate) { _prodQuickSaveBusy = false; _prodQuickSaveFirst = 0; }
                try { SaveProdQuickFromSpans(); } catch { }
                try { SaveProdFullFromSpans(); } catch { }
            });
        }
        /// <summary>
        /// Rebuilds the map from the product index's recorded file spans instead of re-reading the
        /// shop file. It writes nothing unless the shop file, the span generation and the parsed
        /// span count all agree with what the index last recorded.
        /// </summary>
        void SaveProdQuickFromSpans() {
            if (!_prodIdxReady) return;
            HashSet<string> liveIds = null;
            HashSet<string> liveCodes = null;
            // Collects the ids and barcodes of live products. Their entries are re-read from disk
            // below rather than taken from memory.
            lock (_liveLock) {
                for (int i = 0; i < _liveProducts.Count; i++) {
                    string ob = _liveProducts[i];
                    if (string.IsNullOrEmpty(ob)) continue;
                    string id = ShopTicketSync.JsonBare(ob, "id");
                    // Falls back to a quoted id when the bare numeric form is absent.
                    if (id.Length == 0) id = ShopTicketSync.JsonStr(ob, "id");
                    string bc = ShopTicketSync.JsonStr(ob, "barcode").Trim();
                    if (id.Length > 0 && id != "0") { if (liveIds == null) liveIds = new HashSet<string>(StringComparer.Ordinal); liveIds.Add(id); }
                    if (bc.Length > 0) { if (liveCodes == null) liveCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase); liveCodes.Add(bc); }
                }
            }
            int tEnter = Environment.TickCount;
            int tGot = 0;
            Dictionary<string, long[]> q;
            long ticks, bytes;
            // Holding the shop write lock keeps the shop file from being rewritten while offsets
            // are checked and read.
            lock (_shopWriteLock) {
                tGot = Environment.TickCount;
                string f = ShopFile();
                FileInfo fi;
                try { fi = new FileInfo(f); } catch { return; }
                if (!fi.Exists) return;
                ticks = fi.LastWriteTimeUtc.Ticks;
                bytes = fi.Length;
                // The index's spans describe a different version of the file, so they cannot be
                // saved against this stamp.
                if (ticks != _spanTicks || bytes != _spanBytes) { QuickSaveSkip("file"); return; }
                // A quick file with this exact stamp already exists, so there is nothing to write.
                if (ProdQuickFileMatches(ProdQuickFile(), ticks, bytes)) return;
                int gen = _spanOkGen;
                // The spans are usable only if the last successful span generation is the current
                // one.
                if (gen <= 0 || gen != _spanGen) { QuickSaveSkip("span gen=" + gen + "/" + _spanGen); return; }
                FileStream live = null;
                try {
                    lock (_prodIdxLock) {
                        if (_prodList == null) return;
                        q = new Dictionary<string, long[]>(_prodList.Count * 2 + 8, StringComparer.Ordinal);
                        int spanParsed = 0;
                        // The list is walked from the end, and QuickMapAdd keeps the first writer,
                        // so later list entries take precedence for a shared key.
                        for (int i = _prodList.Count - 1; i >= 0; i--) {
                            ProdLite p = _prodList[i];
                            if (p == null || p.SpanGen != gen || p.FileOff < 0 || p.FileLen < 2) continue;
                            // A single span reaching past the file end aborts the whole save
                            // rather than writing a partial map.
                            if ((long)p.FileOff + p.FileLen > bytes) return;
                            spanParsed++;
                            // The end is inclusive: offset 100 with length 40 gives {100, 139}.
                            long[] pos = new long[] { p.FileOff, p.FileOff + p.FileLen - 1 };
                            string bc = p.Barcode != null ? p.Barcode.Trim() : "";
                            string sc = p.ShortCode != null ? p.ShortCode.Trim() : "";
                            string id = p.Id > 0 ? p.Id.ToString() : "";
                            bool isLive =
                                (liveIds != null && id.Length > 0 && liveIds.Contains(id)) ||
                                (liveCodes != null && ((bc.Length > 0 && liveCodes.Contains(bc)) || (sc.Length > 0 && liveCodes.Contains(sc))));
                            // For live products, keys come from the bytes currently on disk at the
                            // span, not from the in-memory fields.
                            if (isLive) {
                                if (live == null) live = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                                byte[] one = new byte[p.FileLen];
                                live.Position = p.FileOff;
                                int got2 = 0, n2;
                                while (got2 < one.Length) { n2 = live.Read(one, got2, one.Length - got2); if (n2 <= 0) { QuickSaveSkip("live read"); return; } got2 += n2; }
                                // A span that does not start with '{' means the offsets no longer
                                // line up with an object, so the save is abandoned.
                                if (one[0] != (byte)'{') { QuickSaveSkip("live span"); return; }
                                // Passing end = length − 1 makes the key scan stop before the
                                // object's final byte.
                                bc = QuickByteStr(one, 0, one.Length - 1, "barcode").Trim();
                                sc = QuickByteStr(one, 0, one.Length - 1, "shortCode").Trim();
                                id = QuickByteBare(one, 0, one.Length - 1, "id");
                                if (id == "0") id = "";
                                QuickAddCodeKeys(q, one, 0, one.Length - 1, pos);
                            }
                            if (bc.Length > 0) QuickMapAdd(q, "b:" + bc.ToLowerInvariant(), pos);
                            if (sc.Length > 0) QuickMapAdd(q, "s:" + sc.ToLowerInvariant(), pos);
                            if (id.Length > 0) QuickMapAdd(q, "i:" + id, pos);
                            // Non-live entries take their code keys from the in-memory record,
                            // because no bytes were read for them.
                            if (!isLive) QuickAddCodeKeysMem(q, p, pos);
                        }
                        List<KeyValuePair<string, long[]>> extras = _spanExtras;
                        if (extras != null) {
                            for (int ei = 0; ei < extras.Count; ei++) {
                                long[] ep = extras[ei].Value;
                                if (ep == null || ep[1] >= bytes) return;
                                // An extra with an empty key still counts toward the span total
                                // but adds no key.
                                if (extras[ei].Key.Length == 0) { spanParsed++; continue; }
                                QuickMapAdd(q, extras[ei].Key, ep);
                            }
                        }
                        // If the number of counted spans differs from the count recorded for the
                        // file, some objects would be missing, so nothing is written.
                        if (spanParsed != _spanFileCount) { QuickSaveSkip("count " + spanParsed + "/" + _spanFileCount); return; }
                    }
                } finally { if (live != null) try { live.Close(); } catch { } }
            }
            // The file is written outside every lock; q is fully built at this point.
            int tBuilt = Environment.TickCount;
            WriteProdQuickFile(q, ticks, bytes);
            try { BootLog.Mark("prod-quick save ms=" + (Environment.TickCount - tEnter) + " wait=" + (tGot - tEnter) + " build=" + (tBuilt - tGot) + " n=" + q.Count); } catch { }
        }
        /// <summary>
        /// After NoteSpanFile records a new stamp, the quick file's header is retagged only when
        /// the length is unchanged and just the write time moved, and only if an earlier stamp was
        /// known.
        /// </summary>
        void NoteSpanFileInPlace(string file) {
            long oldTicks = _spanTicks, oldBytes = _spanBytes;
            NoteSpanFile(file);
            long newTicks = _spanTicks, newBytes = _spanBytes;
            if (oldBytes < 0 || newBytes != oldBytes || newTicks == oldTicks) return;
            try { RetagProdQuickFile(oldTicks, oldBytes, newTicks, newBytes); } catch { }
        }
        /// <summary>
        /// Rewrites only the stamp in the header, and only when the header currently holds the old
        /// stamp. Entries stay untouched.
        /// </summary>
        void RetagProdQuickFile(long oldTicks, long oldBytes, long newTicks, long newBytes) {
            string f = ProdQuickFile();
            if (!File.Exists(f)) return;
            using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
                // The 20-byte header is 4 magic bytes, then ticks at offset 4 and length at offset
                // 12, as WriteProdQuickFile lays them out.
                byte[] hdr = new byte[20];
                int got = 0, n;
                while (got < hdr.Length) { n = fs.Read(hdr, got, hdr.Length - got); if (n <= 0) return; got += n; }
                if (hdr[0] != (byte)'H' || hdr[1] != (byte)'S' || hdr[2] != (byte)'Q' || hdr[3] != (byte)'1') return;
                if (BitConverter.ToInt64(hdr, 4) != oldTicks || BitConverter.ToInt64(hdr, 12) != oldBytes) return;
                byte[] okTicks = BitConverter.GetBytes(newTicks);
                byte[] okBytes = BitConverter.GetBytes(newBytes);
                fs.Position = 4;
                fs.Write(okTicks, 0, 8);
                fs.Write(okBytes, 0, 8);
                // Flushes through to disk, so a restart sees the new stamp.
                fs.Flush(true);
            }
            try { BootLog.Mark("prod-quick retag"); } catch { }
        }
        static void QuickSaveSkip(string why) { try { BootLog.Mark("prod-quick save skip " + why); } catch { } }
        /// <summary>
        /// Reads only the magic and stamp; any read error counts as no match.
        /// </summary>
        static bool ProdQuickFileMatches(string f, long ticks, long bytes) {
            try {
                if (!File.Exists(f)) return false;
                using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8)) {
                    byte[] mg = br.ReadBytes(4);
                    if (mg == null || mg.Length < 4 || mg[0] != (byte)'H' || mg[1] != (byte)'S' || mg[2] != (byte)'Q' || mg[3] != (byte)'1') return false;
                    return br.ReadInt64() == ticks && br.ReadInt64() == bytes;
                }
            } catch { return false; }
        }
        /// <summary>
        /// Writes the whole map to a .tmp file first and moves it over the real file only after a
        /// full flush. A failed write therefore leaves the previous file in place and removes the
        /// temp file.
        /// </summary>
        void WriteProdQuickFile(Dictionary<string, long[]> map, long ticks, long bytes) {
            if (map == null) return;
            string f = ProdQuickFile();
            string tmp = f + ".tmp";
            FileStream fs = null;
            BinaryWriter bw = null;
            try {
                fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                bw = new BinaryWriter(fs, Encoding.UTF8);
                bw.Write((byte)'H'); bw.Write((byte)'S'); bw.Write((byte)'Q'); bw.Write((byte)'1');
                // The count is written before the entries, and every map entry is written, so the
                // loader reads exactly this many records.
                bw.Write(ticks); bw.Write(bytes); bw.Write(map.Count);
                foreach (KeyValuePair<string, long[]> kv in map) {
                    bw.Write(kv.Key ?? "");
                    long a = 0, b = 0;
                    // Missing or short span arrays are written as 0 for each missing part.
                    if (kv.Value != null && kv.Value.Length > 0) a = kv.Value[0];
                    if (kv.Value != null && kv.Value.Length > 1) b = kv.Value[1];
                    bw.Write(a); bw.Write(b);
                }
                bw.Flush();
                try { fs.Flush(true); } catch { try { fs.Flush(); } catch { } }
            } catch {
                try { if (bw != null) bw.Close(); } catch { } bw = null;
                try { if (fs != null) fs.Close(); } catch { } fs = null;
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return;
            }
            try { if (bw != null) bw.Close(); } catch { } bw = null;
            try { if (fs != null) fs.Close(); } catch { } fs = null;
            // File.Replace swaps in the new file when one exists; if that throws, the old file is
            // deleted and the temp file moved in its place.
            try {
                if (File.Exists(f)) {
                    try { File.Replace(tmp, f, null); }
                    catch { try { File.Delete(f); } catch { } File.Move(tmp, f); }
                } else File.Move(tmp, f);
            } catch { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }
        /// <summary>
        /// First insert wins; later spans for the same key are ignored.
        /// </summary>
        static void QuickMapAdd(Dictionary<string, long[]> map, string key, long[] pos) {
            if (!map.ContainsKey(key)) map[key] = pos;
        }
        /// <summary>
        /// Forgets the map. A length of −1 can never equal a real file length, so the cleared stamp
        /// matches no file.
        /// </summary>
        void DropProdQuickMap() {
            lock (_prodQuickLock) {
                _prodQuick = null;
                _prodQuickReady = false;
                _prodQuickTicks = 0;
                _prodQuickBytes = -1;
            }
        }
        /// <summary>
        /// Starts a background build of the full index unless it is ready, already building, or the
        /// quick map can serve lookups.
        /// </summary>
        void KickProdIndexIfNeeded() {
            if (_prodIdxReady || _prodIdxBuilding || _prodQuickReady) return;
            ThreadPool.QueueUserWorkItem(delegate(object _) {
                try { EnsureProductIndex(); } catch { }
            });
        }
        /// <summary>
        /// Polls every 20 ms until either map is ready or maxMs has elapsed. A negative or zero
        /// limit means a single check.
        /// </summary>
        void WaitProdQuickReady(int maxMs) {
            if (maxMs < 0) maxMs = 0;
            int t0 = Environment.TickCount;
            while (!_prodQuickReady && !_prodIdxReady) {
                if (Environment.TickCount - t0 >= maxMs) return;
                try { Thread.Sleep(20); } catch { break; }
            }
        }
        /// <summary>
        /// Reads the whole file while allowing others to write or delete it. Returns null when the
        /// file is missing, longer than int.MaxValue, or shorter than its length at open time, for
        /// example after truncation.
        /// </summary>
        static byte[] ReadShopBytesShared(string file) {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                long n = fs.Length;
                if (n < 0 || n > int.MaxValue) return null;
                byte[] data = new byte[(int)n];
                int sofar = 0, got;
                while (sofar < data.Length) {
                    got = fs.Read(data, sofar, data.Length - sofar);
                    if (got <= 0) break;
                    sofar += got;
                }
                if (sofar < data.Length) return null;
                return data;
            }
        }
        /// <summary>
        /// A false result means the quick path could not answer and the caller must fall back. A
        /// true result with hit null means the map has no entry, or the span holds a ticket object
        /// instead of a product.
        /// </summary>
        bool TryFindOneProdQuick(string barcode, string id, out ProdLite hit) {
            hit = null;
            if (!_prodQuickReady) return false;
            Dictionary<string, long[]> q;
            long ticks, bytes;
            lock (_prodQuickLock) { q = _prodQuick; ticks = _prodQuickTicks; bytes = _prodQuickBytes; }
            if (q == null) return false;
            string f = ShopFile();
            FileInfo fi;
            try { fi = new FileInfo(f); } catch { return false; }
            // A changed shop file invalidates every offset, so the map is dropped.
            if (!fi.Exists || fi.LastWriteTimeUtc.Ticks != ticks || fi.Length != bytes) { DropProdQuickMap(); return false; }
            long[] span = null;
            // Barcode " AB12 " is tried as "b:ab12", then "c:ab12", then "s:ab12".
            if (!string.IsNullOrEmpty(barcode)) {
                string bc = barcode.Trim().ToLowerInvariant();
                q.TryGetValue("b:" + bc, out span);
                if (span == null) q.TryGetValue("c:" + bc, out span);
                if (span == null) q.TryGetValue("s:" + bc, out span);
            }
            // An id is tried as an id key and then as a barcode.
            if (span == null && !string.IsNullOrEmpty(id)) {
                string want = id.Trim();
                q.TryGetValue("i:" + want, out span);
                if (span == null) q.TryGetValue("b:" + want.ToLowerInvariant(), out span);
            }
            if (span == null) return true;
            byte[] one = null;
            try {
                // Spans are inclusive, so {100, 139} gives 40 bytes; slices over 4 MiB are
                // refused.
                long len = span[1] - span[0] + 1;
                if (len <= 0 || len > 4 * 1024 * 1024) return false;
                one = new byte[(int)len];
                FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                try {
                    if (fs.Length <= span[0]) return false;
                    fs.Seek(span[0], SeekOrigin.Begin);
                    int got = 0, n;
                    while (got < one.Length) { n = fs.Read(one, got, one.Length - got); if (n <= 0) break; got += n; }
                    if (got < one.Length) return false;
                } finally { fs.Dispose(); }
            } catch { return false; }
            string obj = Encoding.UTF8.GetString(one);
            // A slice that mentions ticket_number is treated as not being a product.
            if (obj.IndexOf("\"ticket_number\"", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            ProdLite p = ParseProdLite(obj);
            if (p == null) return false;
            // The slice no longer describes the product asked for, so the offsets are stale and
            // the map is dropped.
            if (!QuickSliceIsAsked(p, barcode, id)) { DropProdQuickMap(); return false; }
            UpsertProdLiteFromObj(obj);
            // Returns the index's own record after the upsert, and the freshly parsed one if the
            // index lookup finds nothing.
            lock (_prodIdxLock) { hit = FindProdLiteLocked(barcode, id); }
            if (hit == null) hit = p;
            return true;
        }
        /// <summary>
        /// Checks that the parsed product matches the query. Barcodes are compared
        /// case-insensitively with barcode, short code and codes; ids are compared with the numeric
        /// id and the barcode.
        /// </summary>
        static bool QuickSliceIsAsked(ProdLite p, string barcode, string id) {
            string bcKey = (barcode ?? "").Trim();
            if (bcKey.Length > 0) {
                if (string.Equals((p.Barcode ?? "").Trim(), bcKey, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals((p.ShortCode ?? "").Trim(), bcKey, StringComparison.OrdinalIgnoreCase)) return true;
                if (CodesContain(p.Codes, bcKey)) return true;
            }
            string idKey = (id ?? "").Trim();
            if (idKey.Length > 0) {
                if (p.Id > 0 && p.Id.ToString() == idKey) return true;
                if (string.Equals((p.Barcode ?? "").Trim(), idKey, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        /// <summary>
        /// Finds the first occurrence of "key" in [start, end) followed, after spaces or tabs, by a
        /// colon. Returns the index of the first value byte after the colon and any whitespace, or
        /// −1. Data bytes A–Z are shifted by AiqTokMax before comparison with the lowercase key
        /// bytes.
        /// </summary>
        static int QuickKeyValStart(byte[] d, int start, int end, string keyLc) {
            byte[] key = Encoding.ASCII.GetBytes("\"" + keyLc + "\"");
            int lim = end - key.Length;
            for (int i = start; i <= lim; i++) {
                bool match = true;
                for (int j = 0; j < key.Length; j++) {
                    byte c = d[i + j];
                    if (c >= (byte)'A' && c <= (byte)'Z') c = (byte)(c + AiqTokMax);
                    if (c != key[j]) { match = false; break; }
                }
                if (!match) continue;
                int p = i + key.Length;
                while (p < end && (d[p] == (byte)' ' || d[p] == (byte)9)) p++;
                // A key-shaped string without a colon, such as a value equal to the key name, is
                // skipped and the scan goes on.
                if (p < end && d[p] == (byte)':') {
                    p++;
                    while (p < end && (d[p] == (byte)' ' || d[p] == (byte)9)) p++;
                    if (p >= end) return -1;
                    return p;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the raw bytes between the value's quotes decoded as UTF-8, without unescaping. A
        /// backslash skips the next byte, so \" does not end the value. Non-string values give "".
        /// </summary>
        static string QuickByteStr(byte[] d, int start, int end, string key) {
            int p = QuickKeyValStart(d, start, end, key.ToLowerInvariant());
            if (p < 0 || d[p] != (byte)'"') return "";
            p++;
            int a = p;
            while (p < end) {
                if (d[p] == (byte)92) { p += 2; continue; }
                if (d[p] == (byte)34) break;
                p++;
            }
            if (p <= a) return "";
            return Encoding.UTF8.GetString(d, a, p - a);
        }
        /// <summary>
        /// Returns the leading ASCII digits of an unquoted value: "id": 123 gives "123", while -5
        /// or null give "".
        /// </summary>
        static string QuickByteBare(byte[] d, int start, int end, string key) {
            int p = QuickKeyValStart(d, start, end, key.ToLowerInvariant());
            if (p < 0 || d[p] == (byte)'"') return "";
            int a = p;
            while (p < end && ((d[p] >= 48 && d[p] <= 57))) p++;
            if (p <= a) return "";
            return Encoding.ASCII.GetString(d, a, p - a);
        }
        string ProdFullFile() { return Path.Combine(_dataDir, "shop-prod-full.idx"); }
        /// <summary>
        /// Ids that are zero or negative yield an empty key.
        /// </summary>
        static string ProdLiteIdKey(ProdLite p) {
            if (p == null || p.Id <= 0) return "";
            return p.Id.ToString();
        }
        /// <summary>
        /// Writes a nullable string as tag 0 for null, or tag 1 followed by the length-prefixed
        /// string; RStr reads the same form back.
        /// </summary>
        static void WStr(BinaryWriter w, string s) {
            if (s == null) { w.Write((byte)0); return; }
            w.Write((byte)1);
            w.Write(s);
        }
        static string RStr(BinaryReader r) {
            byte tag = r.ReadByte();
            if (tag == 0) return null;
            // Any other tag means the stream is out of step or corrupt.
            if (tag != 1) throw new InvalidDataException("str");
            return r.ReadString();
        }
        /// <summary>
        /// Copies each listed field into a new record, including file offset, length and span
        /// generation.
        /// </summary>
        static ProdLite CloneProdLite(ProdLite p) {
            return new ProdLite {
                Id = p.Id, Barcode = p.Barcode, Name = p.Name, NameZh = p.NameZh, NameEs = p.NameEs,
                ShortCode = p.ShortCode, Uid = p.Uid, Supplier = p.Supplier, Category = p.Category, Sub = p.Sub,
                Image = p.Image, Price = p.Price, Cost = p.Cost, StockShop = p.StockShop, StockWh = p.StockWh,
                StockUpdatedAt = p.StockUpdatedAt, MinStock = p.MinStock, MaxStock = p.MaxStock,
                HasMaxStock = p.HasMaxStock, PackQty = p.PackQty, ShopBin = p.ShopBin, WhBin = p.WhBin,
                Discount = p.Discount, ScanQty = p.ScanQty, FileOff = p.FileOff, FileLen = p.FileLen,
                SpanGen = p.SpanGen, NoDiscount = p.NoDiscount, CreatedAt = p.CreatedAt,
                DupBarcode = p.DupBarcode, Codes = p.Codes, Gone = p.Gone
            };
        }
        /// <summary>
        /// Two nulls are equal and one null is not. File offset, length, span generation and Gone
        /// are not compared, and Codes is compared through SameCodeListLoose.
        /// </summary>
        static bool ProdLiteSameFields(ProdLite a, ProdLite b) {
            if (a == null || b == null) return a == b;
            return a.Id == b.Id && string.Equals(a.Barcode, b.Barcode, StringComparison.Ordinal)
                && string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                && string.Equals(a.NameZh, b.NameZh, StringComparison.Ordinal)
                && string.Equals(a.NameEs, b.NameEs, StringComparison.Ordinal)
                && string.Equals(a.ShortCode, b.ShortCode, StringComparison.Ordinal)
                && string.Equals(a.Uid, b.Uid, StringComparison.Ordinal)
                && string.Equals(a.Supplier, b.Supplier, StringComparison.Ordinal)
                && string.Equals(a.Category, b.Category, StringComparison.Ordinal)
                && string.Equals(a.Sub, b.Sub, StringComparison.Ordinal)
                && string.Equals(a.Image, b.Image, StringComparison.Ordinal)
                && a.Price.Equals(b.Price) && a.Cost.Equals(b.Cost)
                && a.StockShop.Equals(b.StockShop) && a.StockWh.Equals(b.StockWh)
                && string.Equals(a.StockUpdatedAt, b.StockUpdatedAt, StringComparison.Ordinal)
                && a.MinStock.Equals(b.MinStock) && a.MaxStock.Equals(b.MaxStock)
                && a.HasMaxStock == b.HasMaxStock && a.PackQty == b.PackQty
                && string.Equals(a.ShopBin, b.ShopBin, StringComparison.Ordinal)
                && string.Equals(a.WhBin, b.WhBin, StringComparison.Ordinal)
                && a.Discount.Equals(b.Discount) && a.ScanQty == b.ScanQty
                && a.NoDiscount == b.NoDiscount
                && string.Equals(a.CreatedAt, b.CreatedAt, StringComparison.Ordinal)
                && a.DupBarcode == b.DupBarcode
                && SameCodeListLoose(a.Codes, b.Codes)
                ;
        }
    }
}
