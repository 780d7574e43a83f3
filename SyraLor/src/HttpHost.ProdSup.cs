using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- /api/product-suppliers: last purchase of each product per supplier (purchases + cost history) ----

        /// <summary>
        /// One supplier's last purchase of a product. A struct: PsuPut changes copies and writes them
        /// back. Sup is the supplier number in PsuIdx, Min the minutes since PsuEpoch, Src 1 a purchase
        /// and 2 a cost-history row, N the purchases counted.
        /// </summary>
        struct PsuE
        {
            public int Sup;
            public int Min;
            public float Cost;
            public float Qty;
            public int N;
            public int Src;
        }

        /// <summary>
        /// The index built from purchases.json and the cost history. Entries of a known product are
        /// kept by product id, the rest by barcode. Uids are the purchases already read.
        /// </summary>
        sealed class PsuIdx
        {
            public string Stamp = "";
            public Dictionary<int, List<PsuE>> ById = new Dictionary<int, List<PsuE>>();
            public Dictionary<string, List<PsuE>> ByBc = new Dictionary<string, List<PsuE>>(StringComparer.OrdinalIgnoreCase);
            public List<string> SupKeys = new List<string>();
            public List<string> SupRaw = new List<string>();
            public Dictionary<string, int> SupNo = new Dictionary<string, int>(StringComparer.Ordinal);
            public HashSet<string> Uids = new HashSet<string>(StringComparer.Ordinal);
            public int Rows;
            public long Ms;
        }

        /// <summary>One purchase or cost-history line before it is resolved to a product.</summary>
        sealed class PsuRaw
        {
            public string Bc = "", Id = "", Sup = "", Uid = "";
            public int Min;
            public double Cost, Qty;
            public int Src;
        }

        /// <summary>One supplier row of the answer; None marks the current supplier when it has no purchase.</summary>
        sealed class PsuOut
        {
            public string Key = "", Sup = "", Code = "", At = "";
            public int Min, N;
            public double Cost, Qty;
            public bool Cur, Low, None;
        }

        private readonly object _psuLock = new object();
        /// <summary>Reset when a build starts, set when it ends: the first request waits on it.</summary>
        private readonly ManualResetEvent _psuDone = new ManualResetEvent(false);

        /// <summary>
        /// Reads the purchases ({"purchases":[{head..., "items":[...]}]}): each item with quantity and
        /// cost becomes a row carrying its purchase's time, supplier and uid (PurchaseScan). False when
        /// the brackets do not balance, so a cut file never gives a partial index.
        /// </summary>
        private static bool PsuScanPurchases(Stream fs, List<PsuRaw> outRows, HashSet<string> uids)
        {
            PurchaseScan scan = new PurchaseScan();
            scan.rec = new List<PsuRaw>();
            scan.outRows = outRows;
            scan.uids = uids;
            return AirStreamRecords(fs, scan.OnItem, scan.OnHead);
        }
    }
}
