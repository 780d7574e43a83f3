using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Espejo de imágenes del esclavo (SlaveImg*) ----
        private readonly object _slvImgGate = new object();
        private readonly AutoResetEvent _slvImgWake = new AutoResetEvent(false);
        /// <summary>idle | wait | count | run | done.</summary>
        private string _slvImgPhase = "idle";
        private string _slvImgWhy = "";
        /// <summary>The master device the image state belongs to.</summary>
        private string _slvImgDev = "";
        /// <summary>Cursors of img-removed-since.txt / img-keep-since.txt; -1 = not read yet.</summary>
        private long _slvImgRmSince = -1;
        private long _slvImgKeepSince = -1;

        // ---- Alineación por cubos (SlaveStockAlignTick) y espejo de la tienda ----
        private string _slvAlignState = "";
        private string _slvAlignNote = "";
        private string _slvAlignAt = "";
        private int _slvAlignDiff;
        /// <summary>Last bucket aligned; -1 starts the next pass from the first.</summary>
        private int _slvAlignCursor = -1;
        /// <summary>"id|digest" → fetch attempts; the map is its own lock.</summary>
        private readonly Dictionary<string, int> _slvAlignTries = new Dictionary<string, int>(StringComparer.Ordinal);
        private string _slvMirNote = "";
        private readonly object _slvMirUsersLock = new object();
        /// <summary>Sale uids the master had no text for; the set is its own lock.</summary>
        private readonly HashSet<string> _slaveCatchSkip = new HashSet<string>(StringComparer.Ordinal);

        // ---- /api/prod-digest?sum=1 cache (per index rev) ----
        private readonly object _digestSumLock = new object();
        private string _digestSumRev = "";
        private string _digestSumJson = "";
    }
}
