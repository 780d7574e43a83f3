using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Limpieza de productos (prod-clean): criterios, resultado y papelera (prod-recycle) ----

        /// <summary>Which products a clean-up scan lists: no sale and no arrival since Days ago, plus filters.</summary>
        sealed class PcCrit
        {
            public int Days = 365;
            /// <summary>Leave out products that arrived inside the window.</summary>
            public bool NoIn = true;
            /// <summary>List products that still have stock (else they are only counted).</summary>
            public bool WithStock;
            /// <summary>Only products created before this day (yyyy-MM-dd), "" for any.</summary>
            public string Before = "";
            public string Sup = "";
            public string Cat = "";
            /// <summary>Lower-case text searched in names and barcode.</summary>
            public string Q = "";

            /// <summary>Cache key of the criteria: equal keys give equal scans.</summary>
            public string Key()
            {
                return Days.ToString(CultureInfo.InvariantCulture) + "|" + (NoIn ? "1" : "0") + "|" + (WithStock ? "1" : "0")
                    + "|" + Before + "|" + Sup.ToLowerInvariant() + "|" + Cat.ToLowerInvariant() + "|" + Q;
            }
        }

        /// <summary>One listed product: last sale day, last arrival day and creation day ("" when unknown).</summary>
        sealed class PcRow
        {
            public ProdLite P;
            public string Sold = "", In = "", Cr = "";
        }

        /// <summary>A scan: the rows, the stocked products left out, and its key, live-sale sequence and UTC ticks.</summary>
        sealed class PcResult
        {
            public string Key = "";
            public long Seq;
            public long At;
            public long Ms;
            public int Docs;
            public int HiddenStock;
            public int StockN;
            public double StockQty;
            public double StockVal;
            public List<PcRow> Rows = new List<PcRow>();
        }

        /// <summary>
        /// One deletion batch of the bin as index.jsonl tells it. Done is the count the "done" line
        /// confirmed, -1 while there is none.
        /// </summary>
        sealed class PcBatch
        {
            public string B = "", At = "", User = "";
            public int N;
            public int Done = -1;
            public int Days;
            public bool One;
            public int StN;
            public double StQ, StV;
            public List<int> Restored = new List<int>();
        }

        /// <summary>Guards _pcLast, the last scan.</summary>
        private readonly object _pcLock = new object();
        /// <summary>Guards the bin folder: its batch files, index.jsonl and settings.json.</summary>
        private readonly object _pcBinLock = new object();
    }
}
