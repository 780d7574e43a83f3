using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Locks and caches of the store modules ----

        private readonly object _ctuLock = new object();
        private readonly object _docFindLock = new object();
        private readonly object _legalLock = new object();
        private readonly object _mmLock = new object();
        private readonly object _barLock = new object();
        private readonly object _setPwLock = new object();
        private readonly object _vdDiskLock = new object();
        /// <summary>The doc-find caches are valid for this file length (and write time).</summary>
        private long _dfInvBytes, _dfValBytes;

        // ---- UI bridge: what /api/ui/notify hands the cashier window ----

        private readonly object _uiLock = new object();
        private readonly List<string> _uiIngest = new List<string>();
        private readonly List<string> _uiPrint = new List<string>();

        // ---- Pending sales (pending-ingest.json) ----

        private readonly object _pendingWriteLock = new object();
        private readonly object _pendingRecoverLock = new object();
        private readonly Dictionary<string, long> _pendingFirstSeen = new Dictionary<string, long>(StringComparer.Ordinal);

        // ---- Product snapshot and rebuild (slave) ----

        private readonly object _snapLock = new object();
        private long _snapSrcBytes = -1;
        private readonly object _rbRunLock = new object();
        private string _rbState = "";
        private string _rbNote = "";
        private string _rbLastAt = "";

        // ---- Handheld switches read from shop-settings.json (stamp = write time ^ length) ----

        private readonly object _hhMergeLock = new object();
        private bool _hhMergeOn = true;
        private long _hhMergeStamp = long.MinValue;
        private readonly object _hhMermaLock = new object();
        private long _hhMermaStamp = long.MinValue;
        /// <summary>Language of the printed label ticket, cached 3 s; MinValue = not read.</summary>
        private string _lbTk = "";
        private long _lbTkStamp = long.MinValue;

        // ---- Scan log (one jsonl per local day) ----

        private readonly object _scanLogLock = new object();
        private string _scanLogDay;

        // ---- Price history: barcode → old/new price events ----

        private readonly object _phLock = new object();
        private readonly Dictionary<string, List<PhEv>> _ph = new Dictionary<string, List<PhEv>>(StringComparer.Ordinal);
        private readonly Queue<string> _phWriteQ = new Queue<string>();

        /// <summary>One price change: when (ticks), old and new price.</summary>
        sealed class PhEv
        {
            public long T;
            public double O, N;
        }

        // ---- Offer web ----

        private readonly object _offerWebGate = new object();
        private DateTime _offerWebLastSync = DateTime.MinValue;

        // ---- Member web (mw): state file, mail queue, albaran queue ----

        private readonly object _mwLock = new object();
        private Dictionary<string, object> _mw;
        private readonly object _mwQLock = new object();
        private readonly List<string> _mwQ = new List<string>();
        private readonly ConcurrentQueue<KeyValuePair<WhCb, int>> _mwAlbQ = new ConcurrentQueue<KeyValuePair<WhCb, int>>();
        /// <summary>Tries per "day/number" of invoice lookups that did not resolve.</summary>
        private readonly Dictionary<string, int> _mwFvTry = new Dictionary<string, int>(StringComparer.Ordinal);
        private string _mwShopSent = "";
        private DateTime _mwSlowAt = DateTime.MinValue;
        private DateTime _mwIvaAt = DateTime.MinValue;
        private double _mwIvaRate = 21d;

        // ---- Web shops ----

        private readonly object _wsLock = new object();
        private readonly object _wsLicLock = new object();
        private readonly AutoResetEvent _wsWake = new AutoResetEvent(false);
        /// <summary>Per platform: product maps, map builds in progress, next run and busy-since (ms).</summary>
        private readonly Dictionary<string, Dictionary<string, object>> _wsMaps = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, object>> _wsBuilds = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _wsNextAt = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _wsBusySince = new Dictionary<string, long>(StringComparer.Ordinal);
    }
}
