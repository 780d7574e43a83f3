using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Avisos de precio / etiquetas (price-alerts): guarded by _paLock ----
        private readonly object _paLock = new object();
        /// <summary>Label and price alerts, oldest first; _paByKey indexes them by Kind + tab + id.</summary>
        private readonly List<PaItem> _paItems = new List<PaItem>();
        private readonly Dictionary<string, PaItem> _paByKey = new Dictionary<string, PaItem>(StringComparer.Ordinal);
        /// <summary>Fixed markup per product id (new price ÷ new cost).</summary>
        private readonly Dictionary<string, double> _paMarkup = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>Labels just printed by hand, by product id (PaPrintHand).</summary>
        private readonly Dictionary<string, PaHandPrint> _paHandPrinted = new Dictionary<string, PaHandPrint>(StringComparer.Ordinal);
        /// <summary>Price ending: 5 or 9 cents.</summary>
        private int _paTail = 5;
        /// <summary>Switch stored in price-alerts.json: -1 = not set (follows palOn), 0 off, 1 on.</summary>
        private int _paOn = -1;
        /// <summary>Environment.TickCount of the last palOn read; int.MinValue = never read.</summary>
        private int _paOnAt = int.MinValue;

        // ---- Pedido de código-stock: "pick" option (mcs-opt) ----
        private readonly object _mcsOptLock = new object();
        /// <summary>-1 = not loaded yet, 0 off, 1 on.</summary>
        private int _mcsPick = -1;
        private string _mcsPickAt = "";
        private string _mcsPickBy = "";

        // ---- Impresión desde móviles ----
        private readonly object _printPeerLock = new object();
        /// <summary>device + "\n" + key → {expiry ms, 1 paired / 0 refused}.</summary>
        private readonly Dictionary<string, long[]> _printPeerSeen = new Dictionary<string, long[]>(StringComparer.Ordinal);
        private readonly object _printDupLock = new object();
        /// <summary>Ticket key → (ms it was taken, watch id of its print job).</summary>
        private readonly Dictionary<string, KeyValuePair<long, string>> _printDupSeen = new Dictionary<string, KeyValuePair<long, string>>(StringComparer.Ordinal);

        // ---- Papelera de productos: ids already filed per one-day batch (under _pcBinLock) ----
        private readonly Dictionary<string, HashSet<int>> _drIds = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);

        /// <summary>
        /// A product row of an ingest that deletes a product: captured before the write (the live
        /// product and its raw JSON) so that after the write the delete can be checked and filed
        /// in the bin.
        /// </summary>
        sealed class DrCap
        {
            /// <summary>Index of the row in the ingest's product list.</summary>
            public int Row;
            public int RowId;
            public string RowBc = "";
            public string Src = "";
            public ProdLite P;
            public int Id;
            public string Raw = "";
        }
    }
}
