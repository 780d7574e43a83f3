using System;
using System.Collections.Generic;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== 知识库：条目类型 =====

        /// <summary>A category vote, by barcode (_kbBc) or by name key (_kbCatName). A barcode
        /// entry may also carry only a mnemonic code (Zh) with no category.</summary>
        sealed class KbCat
        {
            public string C1 = "", C2 = "";
            public string Name = "", Zh = "", Sup = "";
            public int N;
            public string At = "";
        }

        /// <summary>Mnemonic code learned for a product name key.</summary>
        sealed class KbZh
        {
            public string Name = "", Zh = "";
            public int N;
            public string At = "";
        }

        /// <summary>A brand phrase: its key split into words (Toks), first word indexed in _kbBrandFirst.</summary>
        sealed class KbBrand
        {
            public string Brand = "";
            public string[] Toks = new string[0];
            public int N;
            public string At = "";
        }

        /// <summary>Column blueprint of one supplier's spreadsheet (field → column).</summary>
        sealed class KbColmap
        {
            public Dictionary<string, object> Map = new Dictionary<string, object>(StringComparer.Ordinal);
            public string Kind = "";
            public int N;
            public string At = "";
        }

        /// <summary>kb\config.json. A missing file means collect on, upload off, no url.</summary>
        sealed class KbConfig
        {
            public bool Collect = true;
            public bool Upload;
            public string Url = "";
        }

        /// <summary>One row of the knowledge-base viewer (any kind: cat, zh, brand, colmap, fix).</summary>
        sealed class KbRow
        {
            public string K = "", By = "", Key = "";
            public string Bc = "", Name = "", Zh = "", Sup = "";
            public string C1 = "", C2 = "";
            public string Col = "", Kind = "", From = "", To = "", Src = "";
            public string MapJson = "";
            public int N;
            public string At = "";
        }

        // ===== 知识库：内存状态 =====
        private readonly object _kbLoadGate = new object();
        /// <summary>Guards every map and set below.</summary>
        private readonly object _kbLock = new object();
        private readonly Dictionary<string, KbCat> _kbBc = new Dictionary<string, KbCat>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbCat> _kbCatName = new Dictionary<string, KbCat>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbZh> _kbZh = new Dictionary<string, KbZh>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbBrand> _kbBrand = new Dictionary<string, KbBrand>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<KbBrand>> _kbBrandFirst = new Dictionary<string, List<KbBrand>>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbColmap> _kbColmap = new Dictionary<string, KbColmap>(StringComparer.Ordinal);
        private readonly HashSet<string> _kbColmapGone = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _kbFixGone = new HashSet<string>(StringComparer.Ordinal);
        private string _kbFixLastAt = "";
        /// <summary>Set by KbLoad; until then no snapshot is written over the one on disk.</summary>
        private bool _kbSnapOk;
        private string _kbAnon = "";
        private long _kbCfgStamp;

        /// <summary>Events waiting for the writer thread; the list is its own lock.</summary>
        private readonly List<Dictionary<string, object>> _kbPending = new List<Dictionary<string, object>>();
        private readonly object _kbThreadGate = new object();
        private readonly object _kbFlushGate = new object();
        /// <summary>Serialises appends to the kb files (journal, fixes, delete log, outbox).</summary>
        private readonly object _kbFileLock = new object();
        private readonly object _kbFixViewGate = new object();
        private long _kbFixViewStamp;

        // ===== 知识库：上传 =====
        private readonly object _kbUpLock = new object();
        private readonly object _kbUpRunGate = new object();
        private readonly AutoResetEvent _kbUpWake = new AutoResetEvent(false);
        private string _kbUpErr = "";
        private string _kbUpLastAt = "";
        private bool _kbUpLeft;
        private string _kbUpTodayDay = "";
        private readonly object _kbDevLock = new object();
        /// <summary>Event ids already received, oldest first (bounded by KbEidMax).</summary>
        private readonly Queue<string> _kbEidOrder = new Queue<string>();
    }
}
