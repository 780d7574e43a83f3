using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>One change note for the pollers (kind product|catalog|supplier|customer|stock).</summary>
        sealed class LiveNote
        {
            public long Seq;
            public string Kind;
            public string Json;
        }

        // ---- Tickets vivos (live-tickets.json): rows not yet merged into the shop file ----
        // Every list below is guarded by _liveLock; rows are whole JSON objects, newest first.
        private readonly object _liveLock = new object();
        private readonly object _liveTicketsLoadLock = new object();
        private readonly object _liveFileWriteLock = new object();
        private readonly List<string> _liveSales = new List<string>();
        private readonly List<string> _liveVouchers = new List<string>();
        private readonly List<string> _liveInvoices = new List<string>();
        private readonly List<string> _liveProducts = new List<string>();
        private readonly List<string> _liveCatalog = new List<string>();
        private readonly List<string> _liveSuppliers = new List<string>();
        private readonly List<string> _liveStocks = new List<string>();
        private readonly List<string> _liveVendorReturns = new List<string>();
        private readonly LiveKeyIndex _liveProdKeys = new LiveKeyIndex();
        private readonly LiveKeyIndex _liveStockKeys = new LiveKeyIndex();
        /// <summary>Uids of _liveSales; built on first use (dirty until then).</summary>
        private readonly HashSet<string> _liveSaleUids = new HashSet<string>(StringComparer.Ordinal);
        private bool _liveSaleUidsDirty = true;
        private readonly List<LiveNote> _liveNotes = new List<LiveNote>();
        /// <summary>Numbering space of the notes (sync-state.json); "" until LoadSyncState.</summary>
        private string _liveEpoch = "";

        // ---- Recientes: the last rows shown to the tills (recent-sales and the like) ----
        private readonly List<string> _recentSalesList = new List<string>();
        private readonly List<string> _recentProducts = new List<string>();
        private readonly List<string> _recentCatalog = new List<string>();
        private readonly List<string> _recentSuppliers = new List<string>();
        private readonly List<string> _recentStocks = new List<string>();
        private readonly List<string> _recentVouchers = new List<string>();
        /// <summary>Size of the file the recent sales came from; -1 = none read.</summary>
        private long _recentSalesBytes = -1;
        private readonly object _recentSalesWarmGate = new object();

        /// <summary>Length and write time of vouchers.json when _closedVoucherCodes was built.</summary>
        private long _closedVoucherLen, _closedVoucherTicks;

        /// <summary>Size of shop.json at the last stat refresh; -1 = stale.</summary>
        private long _shopStatBytes = -1;
        /// <summary>Daily backup, export and restore run one at a time.</summary>
        private readonly object _backupGate = new object();
        /// <summary>peer-memory.txt rows: device id, kind, ip (guarded by _peerLock).</summary>
        private readonly List<string[]> _memory = new List<string[]>();

        /// <summary>
        /// The live product row for a barcode, else for an id (bare or quoted; "0" is no id):
        /// the first match from the newest row on, or null.
        /// </summary>
        private static string LiveProductRow(List<string> list, string barcode, string id)
        {
            if (list == null || list.Count == 0) return null;
            string bc = (barcode ?? "").Trim();
            string key = (id ?? "").Trim();
            if (bc.Length > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    string row = list[i];
                    if (string.IsNullOrEmpty(row)) continue;
                    if (string.Equals(ShopTicketSync.JsonStr(row, "barcode"), bc, StringComparison.OrdinalIgnoreCase)) return row;
                }
            }
            if (key.Length == 0 || key == "0") return null;
            for (int i = 0; i < list.Count; i++)
            {
                string row = list[i];
                if (string.IsNullOrEmpty(row)) continue;
                string rid = ShopTicketSync.JsonBare(row, "id");
                if (rid.Length == 0) rid = ShopTicketSync.JsonStr(row, "id");
                if (rid == key) return row;
            }
            return null;
        }
    }
}
