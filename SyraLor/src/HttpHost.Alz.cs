using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>One line of ai-loose-log.jsonl (sug, set, ignore, zero, undo, noauto, auto).</summary>
        sealed class AlzRec
        {
            public string Uid = "", Act = "", At = "", Id = "", Bc = "", Name = "", Ref = "", By = "";
            public double Before, After, Sold28;
            /// <summary>Day number of At; -1 when unreadable.</summary>
            public int Dn = -1;
            /// <summary>The last four weeks, oldest first; null when not logged.</summary>
            public double[] Wk;
            public bool Undone;
        }
        /// <summary>Replayed state of one product key; the day numbers are -1 until set.</summary>
        sealed class AlzSt
        {
            public string Id = "", Bc = "", Name = "";
            public string ZeroUid = "", SugUid = "";
            public int ZeroDn = -1, SugDn = -1, SetDn = -1;
            public bool NoAuto;
        }
        /// <summary>A product of today's run; Wk[0] is the latest week.</summary>
        sealed class AlzCand
        {
            public ProdLite P;
            public string Key = "";
            public double Stock, Sold28;
            public double[] Wk = new double[4];
            /// <summary>Day number of the last receipt; -1 when none.</summary>
            public int LastIn = -1;
        }
        /// <summary>One stock change for AlzApply; Before, After and Done are filled when applied.</summary>
        sealed class AlzOp
        {
            public ProdLite P;
            public string Uid = "";
            public double Add;
            public bool Zero;
            public double Before, After;
            public bool Done;
        }

        private readonly object _alzLock = new object();
        /// <summary>Day of the last successful loose run; cleared to run again today.</summary>
        private string _alzLastDay = "";
    }
}
