using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Análisis de clientes (cust-items.jsonl, cupones, recetas, miniaturas) ----
        private readonly object _ciLock = new object();
        /// <summary>Sale uids already logged; a replayed checkout is not written twice.</summary>
        private readonly HashSet<string> _ciUids = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Loyalty sale uids the backfill already looked up, found lines or not.</summary>
        private readonly HashSet<string> _ciTried = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<int, List<CiSale>> _ciByCust = new Dictionary<int, List<CiSale>>();
        /// <summary>Per-customer sales version; a bump drops that customer's cached analysis.</summary>
        private readonly Dictionary<int, int> _ciVer = new Dictionary<int, int>();
        private readonly Dictionary<int, CiAna> _ciAna = new Dictionary<int, CiAna>();
        private readonly Dictionary<int, CiRecCache> _ciRec = new Dictionary<int, CiRecCache>();
        /// <summary>Barcodes a customer asked not to be offered again (customer id → barcodes).</summary>
        private readonly Dictionary<int, List<string>> _ciHide = new Dictionary<int, List<string>>();
        private string _ciAwayKey = "";
        private string _ciAwayJson = "";
        private readonly object _ciBucketGate = new object();
        private readonly object _ciPopGate = new object();
        private readonly object _ciInLock = new object();

        private readonly object _ciSupGate = new object();
        private Dictionary<string, string> _ciSupByName = new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, string> _ciSupByCode = new Dictionary<string, string>(StringComparer.Ordinal);
        private long _ciSupTicks;
        private long _ciSupBytes;

        /// <summary>Thumbnail name → base64 JPEG; also the lock of _ciThumbMiss.</summary>
        private readonly Dictionary<string, string> _ciThumbs = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _ciThumbMiss = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Barcodes waiting for a thumbnail; the list is its own lock.</summary>
        private readonly List<string> _ciThumbQ = new List<string>();

        // ---- Vales duplicados (vale-dup.jsonl); _vdSeenN is the seen cursor ----
        private readonly object _vdLock = new object();
        private int _vdSeenN;
    }
}
