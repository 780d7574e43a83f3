using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Vouchers on disk by customer (CcFileVouchers) ----
        private readonly object _ccLock = new object();
        private Dictionary<int, List<string>> _ccByCust = new Dictionary<int, List<string>>();
        /// <summary>-1 until the first build, so the index is always built once.</summary>
        private long _ccFileLen = -1, _ccFileTicks = -1;

        // ---- sync-state.json (epoch and sequence of the live notes) ----
        private readonly object _syncStateFileLock = new object();
        /// <summary>The _liveNoteSeq last written to sync-state.json.</summary>
        private long _syncStateWroteSeq = -1;
    }
}
