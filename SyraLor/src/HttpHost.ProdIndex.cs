using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Índice de productos (shop.json → ProdLite) ----
        /// <summary>Guards _prodById, _prodByBc, _prodList and the other catalogue maps.</summary>
        private readonly object _prodIdxLock = new object();
        /// <summary>One full index build at a time; taken before _prodIdxLock.</summary>
        private readonly object _prodIdxBuildGate = new object();
        /// <summary>Length of the shop file the index revision describes; -1 = none.</summary>
        private long _prodIdxBytes = -1;
        private readonly object _prodQuickLock = new object();
        private readonly object _prodQuickSaveGate = new object();
        /// <summary>Length of the shop file the quick map was built from; -1 = none.</summary>
        private long _prodQuickBytes = -1;
        private readonly object _prodFullSaveLock = new object();
        /// <summary>Length of the shop file the product spans describe; -1 = untrusted.</summary>
        private long _spanBytes = -1;
        /// <summary>Rows that share one barcode under different ids (guarded by _prodIdxLock).</summary>
        private Dictionary<string, List<ProdLite>> _prodBcGroups = new Dictionary<string, List<ProdLite>>(StringComparer.OrdinalIgnoreCase);
        private readonly object _prodIdRemapLock = new object();
        /// <summary>uid → id a clashing incoming product was moved to.</summary>
        private readonly Dictionary<string, int> _prodIdRemap = new Dictionary<string, int>(StringComparer.Ordinal);
        private long _dupFileTicks;
        private readonly object _prodMergeLock = new object();
        private readonly object _prodCodesApiLock = new object();

        /// <summary>
        /// The index as it was saved next to the shop file (shop-prod-full.idx): one entry per
        /// product span, the parsed row (null for a span that is no product) and the quick keys
        /// that differ from the row (QBc/QSc/QId). Ticks and Bytes stamp the shop file.
        /// </summary>
        sealed class ProdFullSnap
        {
            public long Ticks, Bytes;
            public int SpanCount;
            public bool SpanWhole;
            public int[] Starts, Ends;
            public ProdLite[] Prods;
            public string[] QBc, QSc, QId;
        }

        /// <summary>
        /// Pass-through stream that folds every byte read or written into a 64-bit FNV-1a hash, so
        /// the snapshot file carries a checksum of its own payload. ReadRawByte reads past the
        /// payload without hashing (used to see that nothing follows the stored hash).
        /// </summary>
        sealed class ProdFullHashStream : Stream
        {
            private readonly Stream _inner;
            private ulong _hash = 14695981039346656037UL;

            public ProdFullHashStream(Stream inner)
            {
                if (inner == null) throw new ArgumentNullException("inner");
                _inner = inner;
            }

            public ulong Hash { get { return _hash; } }

            private void Mix(byte[] buffer, int offset, int count)
            {
                ulong h = _hash;
                unchecked
                {
                    for (int i = 0; i < count; i++)
                    {
                        h ^= buffer[offset + i];
                        h *= 1099511628211UL;
                    }
                }
                _hash = h;
            }

            public int ReadRawByte() { return _inner.ReadByte(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _inner.Read(buffer, offset, count);
                if (n > 0) Mix(buffer, offset, n);
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Mix(buffer, offset, count);
                _inner.Write(buffer, offset, count);
            }

            public override void Flush() { _inner.Flush(); }
            public override bool CanRead { get { return _inner.CanRead; } }
            public override bool CanWrite { get { return _inner.CanWrite; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                try { if (disposing) _inner.Dispose(); }
                finally { base.Dispose(disposing); }
            }
        }

        /// <summary>Whether this machine has less than 8 GB of physical memory (then big builds collect early).</summary>
        static class TorrelorLowMem
        {
            [StructLayout(LayoutKind.Sequential)]
            private struct MEMORYSTATUSEX
            {
                public uint dwLength;
                public uint dwMemoryLoad;
                public ulong ullTotalPhys;
                public ulong ullAvailPhys;
                public ulong ullTotalPageFile;
                public ulong ullAvailPageFile;
                public ulong ullTotalVirtual;
                public ulong ullAvailVirtual;
                public ulong ullAvailExtendedVirtual;
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

            // 0 = not asked yet, 1 = below 8 GB, 2 = 8 GB or more (or unknown).
            private static int _state;

            public static bool Below8Gb()
            {
                int s = _state;
                if (s == 0)
                {
                    s = 2;
                    try
                    {
                        MEMORYSTATUSEX m = new MEMORYSTATUSEX();
                        m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                        if (GlobalMemoryStatusEx(ref m) && m.ullTotalPhys > 0 && m.ullTotalPhys < 8UL * 1024 * 1024 * 1024) s = 1;
                    }
                    catch { s = 2; }
                    _state = s;
                }
                return s == 1;
            }
        }

        /// <summary>
        /// True for a products-array object that can be a product: an object that is not a sale
        /// ticket and carries an id, barcode or name key.
        /// </summary>
        private static bool LooksProductObj(string obj)
        {
            if (string.IsNullOrEmpty(obj) || obj.Length < 2 || obj[0] != '{' || obj[obj.Length - 1] != '}') return false;
            if (obj.IndexOf("\"ticket_number\"", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return obj.IndexOf("\"id\"", StringComparison.OrdinalIgnoreCase) >= 0
                || obj.IndexOf("\"barcode\"", StringComparison.OrdinalIgnoreCase) >= 0
                || obj.IndexOf("\"name\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>An integer key written bare (42) or quoted ("42"); 0 when missing or not an integer.</summary>
        private static long JsonPrimInt(string obj, string key)
        {
            string v = (ShopTicketSync.JsonBare(obj, key) ?? "").Trim().Trim('"').Trim();
            if (v.Length == 0) v = (ShopTicketSync.JsonStr(obj, key) ?? "").Trim();
            long n;
            if (!long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return 0;
            return n;
        }

        /// <summary>
        /// A catalogue row by scanned code and/or id (see FindProdLiteLocked). Before the index is
        /// built the quick map answers single lookups from the shop file, and the build is started
        /// in the background; this never waits on the build itself.
        /// </summary>
        private ProdLite FindProdLite(string barcode, string id)
        {
            barcode = barcode ?? "";
            id = id ?? "";
            if (!_prodIdxReady)
            {
                KickProdIndexIfNeeded();
                try
                {
                    if (!_prodQuickReady) TryLoadProdQuickMapFromShop();
                    if (!_prodQuickReady && _prodIdxBuilding) WaitProdQuickReady(1500);
                    ProdLite quick;
                    if (_prodQuickReady && !_prodIdxReady && TryFindOneProdQuick(barcode, id, out quick) && quick != null) return quick;
                }
                catch { }
            }
            lock (_prodIdxLock)
            {
                if (_prodByBc == null && _prodById == null) return null;
                return FindProdLiteLocked(barcode, id);
            }
        }

        /// <summary>Builds the product index now (after a restore, on a pool thread).</summary>
        private void WarmProductIndex()
        {
            EnsureProductIndex();
            if (!_prodIdxReady) return;
            try { EnsureLiveTicketsLoaded(); } catch { }
            RefreshProdLitesFromLive(true);
        }

        private void RefreshProdLitesFromLive()
        {
            RefreshProdLitesFromLive(false);
        }

        /// <summary>
        /// Puts the live product and stock rows (live-tickets.json, not yet merged into the shop
        /// file) over the index, so it shows what the tills already sold and edited. A stock row
        /// older than the indexed stock stamp is not applied. all: also when the lists hold no
        /// product rows (after a build, to pick up the stock rows).
        /// </summary>
        private void RefreshProdLitesFromLive(bool all)
        {
            if (!_prodIdxReady) return;
            List<string> products, stocks;
            lock (_liveLock)
            {
                if (_liveProducts.Count == 0 && _liveStocks.Count == 0) return;
                if (!all && _liveProducts.Count == 0) return;
                // The lists are newest first; the oldest row is applied first so the newest wins.
                products = new List<string>(_liveProducts);
                stocks = new List<string>(_liveStocks);
            }
            products.Reverse();
            stocks.Reverse();
            PatchProdLites(products, stocks, null, true);
        }

        /// <summary>
        /// Makes the index hold the live row of one code or id (a till's product or stock edit
        /// that is not in the shop file yet). Rows equal to the indexed product are skipped.
        /// </summary>
        private void ApplyLiveProdLite(string code, string id)
        {
            code = (code ?? "").Trim();
            id = (id ?? "").Trim();
            if (code.Length == 0 && (id.Length == 0 || id == "0")) return;
            try { EnsureLiveTicketsLoaded(); } catch { }
            string prow, srow;
            lock (_liveLock)
            {
                prow = LiveProductRow(_liveProducts, code, id);
                srow = LiveProductRow(_liveStocks, code, id);
            }
            if (prow != null && !LiveRowInIndex(prow)) UpsertProdLiteFromObj(prow, true);
            if (srow != null && !LiveRowInIndex(srow)) UpsertProdLiteFromObj(srow, true);
        }

        // True when the row's product is indexed with the same fields (stock rows: same stock).
        private bool LiveRowInIndex(string row)
        {
            if (ProdLiteIsDeleted(row)) return false;
            ProdLite inc = ParseProdLite(row);
            if (inc == null) return true;
            string rid = inc.Id > 0 ? inc.Id.ToString(CultureInfo.InvariantCulture) : "";
            lock (_prodIdxLock)
            {
                if (_prodByBc == null && _prodById == null) return false;
                ProdLite cur = FindProdLiteLocked(inc.Barcode ?? "", rid);
                if (cur == null || cur.Gone) return false;
                if (ProdLiteSameFields(inc, cur)) return true;
                // A stock-only row is judged by its stock alone.
                bool stockRow = JsonNumber(row, "price").Length == 0 && (inc.Name ?? "").Length == 0;
                if (!stockRow) return false;
                string st = JsonNumber(row, "stockShop");
                if (st.Length == 0) st = JsonNumber(row, "stock");
                return st.Length == 0 || Math.Abs(ParseNum(st) - cur.StockShop) < 1e-9;
            }
        }

        /// <summary>
        /// After the shop file was rewritten with data, points the indexed rows at their new
        /// spans (offset and length in data), so in-place patches and the index snapshots keep
        /// working without a rebuild. Spans that match no indexed row are kept as extras. The
        /// caller records the file stamp (NoteSpanFile) right after.
        /// </summary>
        private void RememberProdSpans(byte[] data)
        {
            if (data == null || data.Length < 2 || !_prodIdxReady) return;
            List<int> starts = new List<int>(), ends = new List<int>();
            // The same span rule as the index build, so counts agree with its snapshots.
            ShopTicketSync.ForEachProduct(data, delegate(int s, int eInc)
            {
                string obj;
                try { obj = Encoding.UTF8.GetString(data, s, eInc - s + 1); }
                catch { return; }
                if (!LooksProductObj(obj)) return;
                if (JsonPrimInt(obj, "id") == 0 && (PrinterBridge.JsonStr(obj, "barcode") ?? "").Trim().Length == 0) return;
                starts.Add(s);
                ends.Add(eInc);
            });
            int gen = Interlocked.Increment(ref _spanGen);
            List<KeyValuePair<string, long[]>> extras = new List<KeyValuePair<string, long[]>>();
            lock (_prodIdxLock)
            {
                if (_prodById == null || _prodByBc == null || _prodList == null) { _spanOkGen = 0; return; }
                for (int i = 0; i < starts.Count; i++)
                {
                    int s = starts[i], eInc = ends[i];
                    ProdLite p = SpanOwnerLocked(data, s, eInc);
                    // A second span of the same row (a copy in the file) stays an extra, like in
                    // the build.
                    if (p == null || p.SpanGen == gen) { AddSpanExtra(extras, data, s, eInc); continue; }
                    p.FileOff = s;
                    p.FileLen = eInc - s + 1;
                    p.SpanGen = gen;
                }
                _spanExtras = extras;
                _spanFileCount = starts.Count;
                _spanOkGen = gen;
            }
        }

        // The indexed row a span of the shop file belongs to: by id (uid and barcode must not
        // contradict), else by barcode for a row without id.
        private ProdLite SpanOwnerLocked(byte[] data, int s, int eInc)
        {
            string id = QuickByteBare(data, s, eInc, "id").Trim().Trim('"');
            string bc = QuickByteStr(data, s, eInc, "barcode").Trim();
            string uid = QuickByteStr(data, s, eInc, "uid").Trim();
            ProdLite p;
            if (id.Length > 0 && id != "0")
            {
                if (!_prodById.TryGetValue(id, out p) || p == null || p.Gone) return null;
                if (p.Id.ToString(CultureInfo.InvariantCulture) != id) return null;
                string pu = (p.Uid ?? "").Trim();
                if (uid.Length > 0 && pu.Length > 0 && !string.Equals(uid, pu, StringComparison.Ordinal)) return null;
                string pb = (p.Barcode ?? "").Trim();
                if (bc.Length > 0 && pb.Length > 0 && !SameCode(pb, bc)) return null;
                return p;
            }
            if (bc.Length == 0) return null;
            if (!_prodByBc.TryGetValue(bc, out p) || p == null || p.Gone || p.Id > 0) return null;
            return SameCode(p.Barcode, bc) ? p : null;
        }
    }
}
