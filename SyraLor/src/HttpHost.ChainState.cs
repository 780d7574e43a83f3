using System;
using System.Collections.Generic;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Chain (chain.json / chain-keys.dat / chain-prices.json / chain-outbox.json) ----
        private readonly object _chainLock = new object();
        /// <summary>Wakes the push loop (and the workers that wait on it) when there is work.</summary>
        private readonly AutoResetEvent _chainKick = new AutoResetEvent(false);
        /// <summary>"" (not in a group), "hq" or "branch".</summary>
        private string _chainRole = "";
        private string _chainGid = "", _chainHq = "", _chainHqName = "";
        private string _chainJoinSecret = "";
        private string _chainPendingJid = "", _chainPendingGid = "";
        private string _chainLic = "";
        private string _chainErr = "";
        /// <summary>Branch may keep its own price; only an explicit false in chain.json turns it off.</summary>
        private bool _chainBranchEditCustom = true;
        private readonly List<ChainMember> _chainMembers = new List<ChainMember>();
        private readonly Dictionary<string, ChainOut> _chainOut = new Dictionary<string, ChainOut>(StringComparer.Ordinal);
        private readonly Dictionary<string, ChainPrice> _chainPrices = new Dictionary<string, ChainPrice>(StringComparer.Ordinal);
        /// <summary>Chain shop directory (shop uid -> name, address, city), loaded once from ShopDirFile().</summary>
        private readonly Dictionary<string, string[]> _shopDir = new Dictionary<string, string[]>(StringComparer.Ordinal);

        // ---- Chain product sync (chain-sync.json / chain-prods.json) ----
        private readonly object _csLock = new object();
        private readonly AutoResetEvent _csWake = new AutoResetEvent(false);
        private bool _csProdSync = true;
        private bool _csPriceSync = CsPriceSyncDefault;
        private int _csPricePendN;
        private readonly Queue<Dictionary<string, object>> _csInbox = new Queue<Dictionary<string, object>>();
        private readonly Dictionary<string, CsExc> _csExc = new Dictionary<string, CsExc>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _csConflict = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _csConflictItem = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, string>> _csDiff = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        /// <summary>Head office outbox: barcode → change stamp; deleted barcodes go to _csOutDel.</summary>
        private readonly Dictionary<string, long> _csOut = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly List<string> _csOutDel = new List<string>();
        private readonly Dictionary<string, string> _csSupMade = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _csPfGid = "", _csPfRun = "";
        private readonly List<int> _csPfGot = new List<int>();
        private readonly Dictionary<string, CsRun> _csRuns = new Dictionary<string, CsRun>(StringComparer.Ordinal);
        private readonly Dictionary<string, CsStkShop> _csStk = new Dictionary<string, CsStkShop>(StringComparer.Ordinal);
        private readonly Dictionary<string, double[]> _csStkSent = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, KeyValuePair<long, string>> _csStkCache = new Dictionary<string, KeyValuePair<long, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _csStkAsked = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly List<CsInb> _csInb = new List<CsInb>();
        private readonly Dictionary<string, long> _csInbAllow = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly List<CsDlv> _csDlv = new List<CsDlv>();

        // ---- Chain summary: cash counts (cash-logs.json) cached in memory ----
        private string _csxCashJson = "[]";
        private string _csxCashDay = "";
        private long _csxCashBytes = -1;

        // ---- Web Push of chain alerts (chain-push.json) ----
        private readonly object _chpLock = new object();
        private readonly List<ChpDev> _chpDevs = new List<ChpDev>();
        private string _chpErr = "";
        /// <summary>15 s between push rounds; grows after failed rounds.</summary>
        private long _chpWaitMs = 15000;
    }
}
