/*
 * Declares, as fields of the partial HttpHost class, the in-memory state of four store modules:
 * credit sales and reservations, chain alerts with the daily brief, chain stock transfers, and
 * this till's key on its master. Each group declares its own lock objects next to the collections
 * and values it holds.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== In-memory state of the store modules =====

        // Credit sales and reservations (/api/rsv-credit): loaded by CrEnsureLoaded.
        private readonly object _crLock = new object();
        /// <summary>
        /// Rows are kept as string-keyed dictionaries of loosely typed values, with one list each
        /// for reservations, sales and payments.
        /// </summary>
        private readonly List<Dictionary<string, object>> _crRsv = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _crSales = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _crPays = new List<Dictionary<string, object>>();
        /// <summary>
        /// Ordinal comparison means two uids match only when every character is equal, so letter
        /// case counts.
        /// </summary>
        private readonly HashSet<string> _crSaleUids = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _crPayUids = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<int, double> _crCarry = new Dictionary<int, double>();
        private int _crNextNo = 1;
        private int _crSw = -1;
        private string _crSwAt = "";
        private readonly object _crQLock = new object();
        /// <summary>
        /// This string list has its own lock object, _crQLock, separate from _crLock.
        /// </summary>
        private readonly List<string> _crQ = new List<string>();

        // Chain alerts and the daily brief.
        private readonly object _chalLock = new object();
        private ChalSet _chalSet = new ChalSet();
        private readonly List<ChalItem> _chalItems = new List<ChalItem>();
        private readonly Dictionary<string, string> _chalSent = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string[]> _chalBriefs = new List<string[]>();
        private string _chalBriefKickDay = "";
        /// <summary>
        /// Keyed by ordinal string, each value pairs a long with a parsed string-keyed object.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<long, Dictionary<string, object>>> _chalParsed =
            new Dictionary<string, KeyValuePair<long, Dictionary<string, object>>>(StringComparer.Ordinal);

        // Chain stock transfers: the list, the inbox the agent drains, and other shops' stock.
        private readonly object _trLock = new object();
        private readonly object _trSaveLock = new object();
        private readonly List<TrRec> _trList = new List<TrRec>();
        private readonly Queue<Dictionary<string, object>> _trInbox = new Queue<Dictionary<string, object>>();
        /// <summary>
        /// Created unsignaled, so a wait on it blocks until Set is called, and each Set releases
        /// one waiting thread before the event resets itself.
        /// </summary>
        private readonly AutoResetEvent _trWake = new AutoResetEvent(false);
        private readonly Dictionary<string, Dictionary<string, double[]>> _trHave =
            new Dictionary<string, Dictionary<string, double[]>>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _trHaveAsk = new Dictionary<string, long>(StringComparer.Ordinal);

        // This till's key on its master (my-key): host, master id, key and push token.
        private readonly object _mkLock = new object();
        private string _mkHost = "", _mkMaster = "", _mkKey = "", _mkPush = "";
    }
}
