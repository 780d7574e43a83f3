using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Where the gap fill of one peer stands: At the next row, CyclePc the peer's row count when
        /// the cycle began; StallPc/StallTotal hold the counts of a cycle that added nothing, and
        /// PauseUntilTicks holds the cursor back until then.
        /// </summary>
        sealed class GapFillCursor
        {
            public int At;
            public int CyclePc;
            public int StallPc, StallTotal;
            public long PauseUntilTicks;
        }

        private readonly object _gapFillLock = new object();
        /// <summary>Peer → its gap fill cursor (guarded by _gapFillLock).</summary>
        private readonly Dictionary<string, GapFillCursor> _gapFillAt = new Dictionary<string, GapFillCursor>(StringComparer.Ordinal);
        /// <summary>Row count of the list _gapDistinctN was counted on.</summary>
        private int _gapDistinctRows;
    }
}
