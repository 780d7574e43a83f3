using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Ventas en disco (sales.json) ----
        /// <summary>Serialises reads and rewrites of sales.json.</summary>
        private readonly object _salesFileLock = new object();
        /// <summary>Guards the uid index of sales.json (_salesDiskUids and its size/ticks stamp).</summary>
        private readonly object _salesDiskIdxLock = new object();
        private long _salesDiskIdxBytes = -1;
        /// <summary>Size of sales.json when the sale count was taken; -1 means never taken.</summary>
        private long _salesStatBytes = -1;
        /// <summary>Uids of pushed sales claimed by an ingest that has not adopted them yet; guarded by _liveLock.</summary>
        private readonly List<string> _salesInFlight = new List<string>();

        // ---- Lista de uids de ventas para los esclavos (cached by sales.json size and ticks) ----
        private readonly object _saleUidLock = new object();
        private long _saleUidBytes = -1;
        private string _saleUidJson = "";
        private List<string> _saleUidList = new List<string>();

        // ---- Caja del día (/api/day-cash): last answer and what it was built from ----
        private readonly object _dayCashLock = new object();
        private string _dayCashJson = "";
        private string _dayCashDate = "";
        private long _dayCashBytes = -1;
        private int _dayCashRecentN;
        private string _dayCashRecentHead = "";

        // ---- Última entrada de mercancía (purchases + stocktake history) ----
        /// <summary>Called with each item object of a record, before the record itself.</summary>
        delegate void LastArrItemFn(string item);
        /// <summary>Called with each record's text (its items left out).</summary>
        delegate void LastArrRecFn(string rec);
        /// <summary>Guards _lastArrBack and _lastArrStamp.</summary>
        private readonly object _lastArrLock = new object();
        /// <summary>Lets one thread build the first index.</summary>
        private readonly object _lastArrGate = new object();
        /// <summary>Size:ticks of both source files the index was built from; "" forces a rebuild.</summary>
        private string _lastArrStamp = "";

        /// <summary>
        /// The stock lines of one sale, netted per product: the quantities and the code each line
        /// was sold under are kept so the per-code stock can follow. Apply moves the shop stock
        /// once per product (never below 0). Used under _prodIdxLock.
        /// </summary>
        sealed class SaleStockNet
        {
            private readonly List<ProdLite> _prods = new List<ProdLite>();
            private readonly List<List<string>> _codes = new List<List<string>>();
            private readonly List<List<double>> _qtys = new List<List<double>>();

            public void Add(ProdLite p, double qty, string code)
            {
                if (p == null || qty == 0 || double.IsNaN(qty) || double.IsInfinity(qty)) return;
                int i = _prods.IndexOf(p);
                if (i < 0)
                {
                    i = _prods.Count;
                    _prods.Add(p);
                    _codes.Add(new List<string>());
                    _qtys.Add(new List<double>());
                }
                _codes[i].Add(code);
                _qtys[i].Add(qty);
            }

            /// <summary>uid: the sale that moved the stock, for the per-code ledger.</summary>
            public void Apply(HttpHost host, string uid)
            {
                for (int i = 0; i < _prods.Count; i++)
                {
                    ProdLite p = _prods[i];
                    double sold = 0;
                    for (int k = 0; k < _qtys[i].Count; k++) sold += _qtys[i][k];
                    double before = p.StockShop;
                    // A return (negative quantity) adds back.
                    p.StockShop = StockFloor(CodeR(before - sold));
                    host.CodeStockSaleLocked(p, before, _codes[i], _qtys[i], uid);
                }
            }
        }
    }
}
