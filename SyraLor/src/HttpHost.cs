/*
 * Holds the state of the HttpHost partial class: a TCP listener with its worker thread and stop
 * flag, and a UDP client with two threads. It also holds Win32 imports for handle inheritance,
 * process information and printer queries, plus per-feature caches, timers, busy counters, locks
 * and limits that the class's methods read and write. Apart from field initializers, nothing here
 * runs by itself. The static initializers read the POS_TEST_LAN_DENY environment variable and call
 * three helper methods once, when the type is initialized. Time limits come in three units:
 * milliseconds (Ms suffix), 100-nanosecond ticks (10,000 per millisecond, mostly with a Ticks
 * suffix, but also PaHandPrintWindow, PhWindow and the Ys and SlvImg intervals) and TimeSpan
 * values, so units must match before two limits are compared. Static fields, locks and semaphores
 * are shared by every HttpHost in the process, while instance fields belong to one host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using System.Text.RegularExpressions;
using SyraLor;
namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Fixed UDP port number. Being a const, 18771 is copied into each use site when compiled,
        /// so changing it means rebuilding everything that reads it.
        /// </summary>
        private const int UdpPort = 18771;
        /// <summary>
        /// Win32 call that changes flags on a kernel handle. With dwMask set to HANDLE_FLAG_INHERIT
        /// and dwFlags 0, child processes started afterwards no longer inherit the handle; with
        /// dwFlags also 1, they do. It returns false on failure, and SetLastError lets
        /// Marshal.GetLastWin32Error read the cause.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetHandleInformation(IntPtr hObject, int dwMask, int dwFlags);
        /// <summary>
        /// The Win32 inherit bit, value 1. It serves as the mask for SetHandleInformation, and as
        /// the flags too when inheritance is to be turned on.
        /// </summary>
        private const int HANDLE_FLAG_INHERIT = 0x00000001;
        /// <summary>
        /// Native query that fills a PROCESS_BASIC_INFORMATION for a process handle. Class 0
        /// selects basic information, and len must be the struct's marshalled size, as from
        /// Marshal.SizeOf. It returns an NTSTATUS, not a bool: 0 means success, negative values are
        /// errors, and ret receives the bytes written.
        /// </summary>
        [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(IntPtr h, int cls, ref PROCESS_BASIC_INFORMATION pbi, int len, out int ret);
        /// <summary>
        /// Opens a spooler handle for a printer by name through the Unicode entry point, matching
        /// CharSet.Unicode. On false, h is not a usable handle and Marshal.GetLastWin32Error holds
        /// the reason.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW")]
        private static extern bool SysOpenPrinter(string name, out IntPtr h, IntPtr pDefault);
        /// <summary>
        /// Releases a handle from SysOpenPrinter. Each successful open needs exactly one close,
        /// placed in a finally block when the steps between can throw; otherwise the spooler handle
        /// stays open for the rest of the process.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, EntryPoint = "ClosePrinter")]
        private static extern bool SysClosePrinter(IntPtr h);
        /// <summary>
        /// Spooler query used in two calls. With buf IntPtr.Zero and cb 0 it returns false and sets
        /// needed to the size required; the caller allocates that many bytes and calls again. The
        /// buffer then holds a structure of the given level followed by the strings it points into,
        /// so the buffer must stay allocated while those strings are read.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetPrinterW")]
        private static extern bool SysGetPrinter(IntPtr h, int level, IntPtr buf, int cb, out int needed);
        /// <summary>
        /// If a thread is blocked in AcceptTcpClient on this listener, calling Stop from another
        /// thread makes that call throw. An accept loop has to treat that exception as a normal
        /// exit once _running is false.
        /// </summary>
        private TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile, so a loop on another thread sees a false written by a stop call without taking
        /// a lock. This gives visibility only; a check followed by a set on it is not atomic.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Readonly, so it can be set only in a constructor and stays the same string for the life
        /// of the instance.
        /// </summary>
        private readonly string _www;
        private readonly string _dataDir;
        /// <summary>
        /// The references are fixed after construction, but readonly does not stop the objects they
        /// point to from changing state.
        /// </summary>
        private readonly PrinterBridge _printers;
        private readonly VerifactuBridge _verifactu;

        private int _ipCacheTick;

        /// <summary>
        /// 12,000 ms, that is 12 seconds, in milliseconds rather than ticks.
        /// </summary>
        private const int MainPortWaitMs = 12000;

        private int _shopSalesCount;
        private int _shopProdCount;
        private int _shopNextId;
        private int _shopMaxProdId;
        /// <summary>
        /// This and the other long tick fields are 64-bit. In a 32-bit process a plain read or
        /// write of a long is not atomic, so if another thread writes it at the same time, use
        /// Interlocked.Read or a lock.
        /// </summary>
        private long _shopStatTicks;
        private long _salesStatTicks;
        private long _dayCashTicks;
        private long _productSalesTicks;
        /// <summary>
        /// Dictionary and List may not be changed while other threads read them. A reader on
        /// another thread may use them after seeing a volatile flag such as _prodIdxReady turn
        /// true, provided every write to them happened before that flag was set.
        /// </summary>
        private Dictionary<string, ProdLite> _prodByBc;
        private Dictionary<string, ProdLite> _prodById;
        /// <summary>
        /// One key maps to many products here. A key with no entry throws KeyNotFoundException
        /// through the indexer, so TryGetValue is the way to test for a missing key.
        /// </summary>
        private Dictionary<string, List<ProdLite>> _prodByGram;
        private Dictionary<string, List<ProdLite>> _prodByTail;
        private Dictionary<string, ProdLite> _prodByName;
        private List<ProdLite> _prodList;
        private List<ProdLite> _prodDiscount;
        private long _prodIdxTicks;

        private long _spanTicks;
        private int _spanGen, _spanOkGen, _spanFileCount;
        private List<KeyValuePair<string, long[]>> _spanExtras;
        private const int StkMomentCap = 20000;
        /// <summary>
        /// StkMomentCap is a count limit, 20,000; this is a time limit of 30 minutes. A TimeSpan
        /// cannot be a const, so it is static readonly and built once when the type initializes.
        /// </summary>
        private static readonly TimeSpan StkMomentKeep = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Static, so every HttpHost in the process locks the same object. Two hosts therefore
        /// cannot run the code it guards at the same time.
        /// </summary>
        private static readonly object ExcelColmapLock = new object();
        private Dictionary<string, string> _poFixIdx;
        private Dictionary<string, string> _pvIdx;
        private HashSet<string> _scanLogUids;
        private Dictionary<string, List<string>> _scanLogBy;
        /// <summary>
        /// Two volatile flags written separately. Setting one and reading the other is not one
        /// atomic step, so a test of both at once can see a state in between.
        /// </summary>
        private volatile bool _prodIdxReady, _prodIdxBuilding;
        /// <summary>
        /// Closing a UdpClient from another thread makes a blocked Receive on it throw, which is
        /// one way a thread stuck waiting on it can be released.
        /// </summary>
        private UdpClient _udp;
        private Thread _udpBeacon, _udpListen;
        /// <summary>
        /// Volatile, so loops on the UDP threads see a false written by another thread without a
        /// lock.
        /// </summary>
        private volatile bool _udpRun;
        private bool _accessCodeReady;
        /// <summary>
        /// Cached bytes paired with _recentSalesTicks. Arrays are shared by reference, so any code
        /// that writes into an array it was handed changes what later readers of this cache get.
        /// </summary>
        private byte[] _recentSalesCache;
        private long _recentSalesTicks;

        private volatile bool _recentSalesFromDisk;
        private long _liveNoteSeq;
        private bool _liveNoteMute;
        private int _liveMergeBusy;
        private long _liveMergeDueTicks;
        private volatile bool _liveTicketsReady;
        private int _liveMemRev, _liveFileRev;
        private int _shopRecoverTried;

        /// <summary>
        /// Seven two-letter codes. Readonly fixes only the array reference, so its elements can
        /// still be overwritten at run time.
        /// </summary>
        private static readonly string[] SeriesPrefixes = { "SF", "FC", "RC", "FS", "FR", "AL", "PR" };

        /// <summary>
        /// Public delegate fields, not events, so any holder can replace or clear them. A caller
        /// should copy one into a local and null-check it before invoking, since another thread may
        /// set it to null in between.
        /// </summary>
        public Action<string> LiveIngest;

        public Action ShopChanged;

        public Func<string, string> PrintTicket;

        /// <summary>
        /// Count limits for the Kb feature: 20,000 pending, 3,000 lines, 20,000 fix-view rows, 200
        /// per upload batch, 60,000 ids.
        /// </summary>
        private const int KbMaxPending = 20000;
        private const int KbCompactLines = 3000;
        /// <summary>
        /// 32 × 1024 × 1024 = 33,554,432 bytes. The L suffix makes the multiplication long.
        /// </summary>
        private const long KbOutboxMax = 32L * 1024 * 1024;
        /// <summary>
        /// 5 × 1000 × 10,000 = 50,000,000 ticks, which is 5 seconds. The product is computed in int
        /// but fits; a constant expression that overflowed int would fail to compile, which is why
        /// the larger limits carry an L.
        /// </summary>
        private const long KbQuietTicks = 5 * 1000 * 10000;
        /// <summary>
        /// 120 × 1000 × 10,000 = 1,200,000,000 ticks, which is 2 minutes, computed in long.
        /// </summary>
        private const long KbMaxWaitTicks = 120L * 1000 * 10000;
        private const int KbFixViewMax = 20000;
        private const int KbUpBatch = 200;
        /// <summary>
        /// 15 × 1000 × 10,000 = 150,000,000 ticks, which is 15 seconds.
        /// </summary>
        private const long KbUpQuietTicks = 15 * 1000 * 10000;
        private const int KbEidMax = 60000;

        /// <summary>
        /// Volatile, so a thread that sees it true also sees every write made before it was set.
        /// </summary>
        private volatile bool _kbLoaded;
        private long _kbSeq;
        private int _kbJournalLines, _kbLoadedTotal;
        private long _kbPendingSince;
        private Thread _kbThread;
        private int _kbFixN, _kbOutboxN, _kbDelN;
        private KbConfig _kbCfg;
        // The event kinds KbCleanEvent keeps, and the AI notes' k/act values that KbNoteAi sends.
        private static readonly string[] KbKinds =
        {
            "cat","uncat","zh","unzh","brand","fix","ai","mm","colmap"
        };
        private static readonly string[] KbAiK =
        {
            "loose","zerosold","minmax","minmax-spike","restock","purchase-gap"
        };
        private static readonly string[] KbAiAct =
        {
            "set","ignore","undo","ok","no","order","right","wrong"
        };

        private List<KbRow> _kbFixView;
        // The lists KbRowsOf serves.
        private static readonly string[] KbViewTypes =
        {
            "cat","zh","brand","fix","colmap"
        };
        /// <summary>
        /// A static readonly field with no initializer: it is null until a static constructor of
        /// HttpHost assigns it, and it cannot be reassigned after that.
        /// </summary>
        private static readonly string[] KbUpKinds;
        private Thread _kbUpThread;
        private KbUpCfg _kbUpCfg;
        private long _kbUpNextTry;
        private int _kbUpFails;
        private long _kbUpSent;
        private long _kbUpLines;
        private int _kbUpToday;
        private Dictionary<string, string> _kbDevs;
        private HashSet<string> _kbEids;

        private bool _paLoaded;
        private int _paRev, _paSaveBusy;
        private volatile bool _paDirtyAlerts, _paDirtyMarkups;
        /// <summary>
        /// Count limit of 20,000, separate from PaHandPrintMax (5,000) below.
        /// </summary>
        private const int PaMaxItems = 20000;
        private bool _paOnC;
        private const int PaHandPrintMax = 5000;
        /// <summary>
        /// 60 × 1000 × 10,000 = 600,000,000 ticks, which is one minute. It is a tick value even
        /// though the name has no Ticks suffix.
        /// </summary>
        private static readonly long PaHandPrintWindow = 60L * 1000 * 10000;
        /// <summary>
        /// Internal, so other code in the assembly can read it. Being a const double, 20 is
        /// compiled into those callers.
        /// </summary>
        internal const double PaMarkupMax = 20;
        private long _paRefreshTicks;

        /// <summary>
        /// Run, row and merge limits for the Am feature: keep 3 runs, 200 lock rows, 1,000 group
        /// rows, merge at 8,000.
        /// </summary>
        private const int AmKeepRuns = 3;
        private const int AmLockRows = 200;
        private const int AmGroupRows = 1000;
        private const int AmMergeAt = 8000;
        /// <summary>
        /// AmWeeks 8 spans 56 days, and AmMinDays 28 is four weeks. AmNightH 22 is greater than
        /// AmDayH 7, so a range taken from the first hour to the second crosses midnight and cannot
        /// be tested with a single between-check.
        /// </summary>
        private const int AmWeeks = 8, AmMinDays = 28, AmNightH = 22, AmDayH = 7;
        private const double AmCapX = 3.0, AmCapAdd = 5.0;
        private const int AmKeepReps = 14;
        /// <summary>
        /// TimeSpan.FromSeconds(30).Ticks = 300,000,000 ticks.
        /// </summary>
        private static readonly long AmQuietTicks = TimeSpan.FromSeconds(30).Ticks;
        /// <summary>
        /// Two hours as a TimeSpan, not as ticks or milliseconds.
        /// </summary>
        private static readonly TimeSpan AmEvery = TimeSpan.FromHours(2);
        /// <summary>
        /// Static and internal, so setting it affects every host in the process. Null means no
        /// value has been set.
        /// </summary>
        internal static DateTime? AmTestNow;
        private bool _amLoaded;
        /// <summary>
        /// An int rather than a bool, because Interlocked.CompareExchange and Interlocked.Exchange
        /// have int overloads but none for bool.
        /// </summary>
        private int _amBusy;
        private AmRepCache _amRep;

        private long _syncGoneSkipLogTicks;
        private int _tombPurgeQueued;

        private bool _peerTermsLoaded;

        /// <summary>
        /// A millisecond value, unlike the tick fields around it.
        /// </summary>
        private long _joinGlobalLockUntilMs;

        /// <summary>
        /// Join limits in milliseconds. Per IP: 5, with a lock of 10 × 60 × 1000 = 600,000 ms (10
        /// minutes). Global: 20 in a 10-minute window, with a lock of 120,000 ms (2 minutes).
        /// </summary>
        private const int JoinIpMax = 5;
        private const long JoinIpLockMs = 10 * 60 * 1000;
        private const int JoinGlobalMax = 20;
        private const long JoinGlobalWindowMs = 10 * 60 * 1000;
        private const long JoinGlobalLockMs = 2 * 60 * 1000;

        /// <summary>
        /// Two different four-character prefixes, each ending in a dot, so "hk1." and "us1." cannot
        /// be mistaken for each other by a prefix test.
        /// </summary>
        private const string DevKeyPrefix = "hk1.";
        private const string SessPrefix = "us1.";
        private volatile bool _dkReady;
        /// <summary>
        /// Millisecond times, not ticks.
        /// </summary>
        private long _dkRetryAtMs, _dkReloadAtMs;
        private HashSet<string> _closedVoucherCodes;

        private long _mergeLogTicks;

        private long _ingestLogTicks;
        /// <summary>
        /// Static and shared by all hosts. OrdinalIgnoreCase makes two paths that differ only in
        /// letter case map to the same lock object. The Dictionary itself is not thread-safe, so
        /// adding to or reading from it must happen under a lock.
        /// </summary>
        private static readonly Dictionary<string, object> _pathWriteLocks =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private const int WhQuoteMax = 20000;

        private HashSet<string> _salesDiskUids;
        private Dictionary<string, string> _salesDiskTickets;
        private Dictionary<string, string> _salesDiskSplit, _salesDiskSplitFor;
        private long _salesDiskIdxTicks;
        private Dictionary<string, SaleDiskPos> _salesDiskOwnPos;
        private Dictionary<string, SaleDiskPos> _salesDiskOriginPos;
        private Dictionary<string, string> _salesDiskAddedOwn;
        private Dictionary<string, string> _salesDiskAddedOrigin;
        /// <summary>
        /// 10 × 1000 × 10,000 = 100,000,000 ticks, which is 10 seconds. Class members with no
        /// access modifier are private, like the others here.
        /// </summary>
        const long WhShareQuietTicks = 10 * 1000 * 10000L;

        /// <summary>
        /// 7 × 24 × 3600 × 1000 = 604,800,000 ms, which is 7 days.
        /// </summary>
        const long WhShareKeepMs = 7L * 24 * 3600 * 1000;
        /// <summary>
        /// 12 MiB = 12,582,912 bytes.
        /// </summary>
        const int WhShareMaxBytes = 12 * 1024 * 1024;
        /// <summary>
        /// HeldStk limits: 4 MiB (4,194,304 bytes) for one item, 200 items, and 60 MiB (62,914,560
        /// bytes) for a file.
        /// </summary>
        const int HeldStkMaxOne = 4 * 1024 * 1024;
        const int HeldStkMaxCount = 200;
        const long HeldStkMaxFile = 60L * 1024 * 1024;
        const int HeldStkGoneKeep = 500;
        /// <summary>
        /// Keep 7 days or at most 200 entries, with a 60 MiB byte cap.
        /// </summary>
        const int HeldStkKeepDays = 7, HeldStkKeepMax = 200;
        const long HeldStkKeepMaxBytes = 60L * 1024 * 1024;
        /// <summary>
        /// The names HandleCostTaxUndo writes: a yyyyMMdd-HHmmss-fff stamp, an optional "-n"
        /// counter, "-do" or "-undo", an optional "-ref" tail (CtuRef) and ".json".
        /// </summary>
        private static readonly Regex CtuName = new Regex(@"^\d{8}-\d{6}-\d{3}(-\d{1,3})?-(do|undo)(-[A-Za-z0-9][A-Za-z0-9 \._\-]{3,60})?\.json$", RegexOptions.Compiled);
        /// <summary>
        /// The same tail as in CtuName, without the leading dash. The first character is an ASCII
        /// letter or digit, followed by 3 to 60 letters, digits, spaces, dots, underscores or
        /// hyphens, so the whole value is 4 to 61 characters. "ABC-1" matches; "AB1" fails because
        /// only two characters follow the first.
        /// </summary>
        private static readonly Regex CtuRef = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 \._\-]{3,60}$", RegexOptions.Compiled);
        private Thread _whShareThread;
        private int _whShareFails;
        private System.Threading.Timer _whShareBoot;
        private List<MmRec> _mmList;
        private Dictionary<string, MmRec> _mmByUid;
        private bool _hhMermaOn;

        /// <summary>
        /// Static fields, so all hosts share one copy. Any lock protecting them must also be
        /// static, as s_whLock is.
        /// </summary>
        private static string s_whSetFile;
        private static long s_whStamp;
        private static int s_whCheckedAt;
        private static bool s_whOn;
        private static readonly object s_whLock = new object();

        private bool _indBooted;
        /// <summary>
        /// A static reference to one HttpHost instance, shared process-wide. While it is set, that
        /// host stays reachable and is not collected.
        /// </summary>
        private static HttpHost s_indHost;
        private int _indSsCheckedAt;
        private bool _mcsPickDef;

        /// <summary>
        /// System.Threading.Timer callbacks run on thread-pool threads and can overlap when one
        /// runs longer than the period. Keeping the timer in a field stops it from being garbage
        /// collected, which would otherwise stop it firing.
        /// </summary>
        private System.Threading.Timer _invCompactTimer;
        private long _invCompactFirstTicks;
        private System.Threading.Timer _invPendTimer;
        /// <summary>
        /// A .jsonl file holds one JSON value per line, so appending adds a line and the file never
        /// has to be rewritten whole.
        /// </summary>
        private const string InvJournalName = "inv-journal.jsonl";
        /// <summary>
        /// InvCompactDelayMs is 20 seconds, InvCompactMaxWaitMs 60 seconds and InvPendTickMs 30
        /// seconds, all in milliseconds.
        /// </summary>
        private const int InvCompactDelayMs = 20000;
        private const int InvCompactMaxWaitMs = 60000;
        private const int InvPendTickMs = 30000;

        /// <summary>
        /// Seven setting key names compared as exact strings.
        /// </summary>
        private static readonly string[] IndFreezeKeys = { "mcsPick", "useWarehouse", "autoClsEnabled", "restockOn", "credit", "palOn", "priceTail" };
        private const int CustCodeMinDigits = 4;
        private List<string> _custFilled;

        private long _slvImgRmAt;
        private long _yunFixNextTry;
        private long _slvImgKeepAt;
        private static readonly object PromoSheetLock = new object();
        private static readonly object PromoSlipLock = new object();
        const string PromoAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Limits: 9,999 for the count, 600 for the note length, 5,000 items.
        /// </summary>
        const int PromoLimitMax = 9999;
        const int PromoNoteMax = 600;
        const string PromoUnassigned = "\u672a\u5206\u914d";
        const int PromoMaxItems = 5000;
        private static readonly object ValeGiftLock = new object();
        /// <summary>
        /// At most 20 tiers.
        /// </summary>
        const int ValeTierMax = 20;
        internal const string OfferWebBase = "https://torrelor.example/o/";
        const string OfferWebApi = "https://torrelor.example/o/api/";
        /// <summary>
        /// OfferWebDebounceMs is 30,000 ms (30 seconds), OfferWebRetryMs is 300,000 ms (5 minutes)
        /// and OfferWebPeriodMs is 6 × 3600 × 1000 = 21,600,000 ms (6 hours). All of these fit in
        /// int.
        /// </summary>
        const int OfferWebDebounceMs = 30 * 1000, OfferWebRetryMs = 5 * 60 * 1000, OfferWebPeriodMs = 6 * 3600 * 1000;
        const int OfferWebMaxItems = 500;
        /// <summary>
        /// 31 symbols: 23 lowercase letters (without i, l and o) and the digits 2 to 9. Unlike
        /// PromoAlphabet, the count is not a power of two.
        /// </summary>
        const string OfferWebAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";
        private System.Threading.Timer _offerWebTimer;
        /// <summary>
        /// An int busy marker, the type the Interlocked exchange methods accept.
        /// </summary>
        private int _offerWebBusy;
        private long _offerWebKickTicks;
        private volatile bool _roleKnown;
        const string RelayDefaultBase = "https://torrelor.example/relay/";
        /// <summary>
        /// 3 pollers and at most 12 requests in flight.
        /// </summary>
        const int RelayPollers = 3;
        const int RelayMaxInflight = 12;
        private long _relayOkTicks;
        private int _relayInflight;
        private long _bindAt;
        /// <summary>
        /// Volatile relay and bind flags, read across threads without a lock.
        /// </summary>
        private volatile bool _bindOk;
        private volatile bool _viaRelay;
        private int _relayLanTryTick;
        private volatile bool _bindSearching;
        private int _bindFails, _bindSeq;
        private int _bindLastScanTick, _bindLastInfoTick, _bindRun;
        /// <summary>
        /// RelayMaxEnvPublic and RelayMaxEnv are both 32 MiB = 33,554,432 bytes. RelayMaxRaw is 160
        /// MiB = 167,772,160 bytes, still below int.MaxValue (2,147,483,647).
        /// </summary>
        internal const int RelayMaxEnvPublic = 32 * 1024 * 1024;
        const int RelayMaxEnv = 32 * 1024 * 1024;
        const int RelayMaxRaw = 160 * 1024 * 1024;
        /// <summary>
        /// Read once, when the type is initialized. An unset variable becomes "" through the ?? and
        /// spaces are trimmed, so unset and blank give the same empty value. Changing the variable
        /// later in the process has no effect.
        /// </summary>
        private static readonly string TestLanDeny = (Environment.GetEnvironmentVariable("POS_TEST_LAN_DENY") ?? "").Trim();
        /// <summary>
        /// 30 × 60 × 1000 = 1,800,000 ms, which is 30 minutes.
        /// </summary>
        const long WebJoinWindowMs = 30 * 60 * 1000;
        private long _webJoinUntilMs;
        private int _webJoinFails;
        // The base type, so HttpHost still loads where the runtime has no CNG (Mono).
        private ECDiffieHellman _relayEcdh;
        /// <summary>
        /// A limit on Base64 text length. Every 4 Base64 characters decode to at most 3 bytes, so
        /// 700,000 characters give at most 525,000 bytes.
        /// </summary>
        private const int WebPosPhotoMaxB64 = 700000;
        const int WebPosShotAiKeep = 200;

        /// <summary>
        /// Ten keys matched as exact strings, so "1", "1*" and "1***" are three different entries.
        /// WebPosCashierKeys and WebPosPhotoKeys below each repeat three of these values.
        /// </summary>
        private static readonly string[] WebPosPageKeys = { "1*", "2*", "3*", "1", "2", "3", "220", "1***", "2***", "3***" };
        private static readonly string[] WebPosCashierKeys = { "1", "2", "3" };
        private List<object> _wpUsers;

        /// <summary>
        /// Two two-character prefixes, each ending in a hyphen.
        /// </summary>
        private static readonly string[] WebPosIngestDeny = { "f-", "d-" };
        private static readonly string[] WebPosPhotoKeys = { "1*", "2*", "3*" };
        private long _shotAiNextTry;
        /// <summary>
        /// An optional single character from the case-sensitive set F, r, T, t, S, s, then 1 to 6
        /// digits, then an optional ASCII letter. "T123", "123a" and "s9" match. "R12" and "f12" do
        /// not, because R and f are not in the set, and neither does "1234567", which has seven
        /// digits.
        /// </summary>
        static readonly Regex WebPosSfNo = new Regex(@"^[FrTtSs]?\d{1,6}[a-zA-Z]?$", RegexOptions.Compiled);

        /// <summary>
        /// A static gate, so promo member updates from all hosts in the process take turns on one
        /// object.
        /// </summary>
        private static readonly object PromoMemberGate = new object();
        private volatile bool _chainOn;
        private bool _chainLoaded, _chainCostSync;
        private long _chainAfter, _chainInSeq;
        private long _chainLastT;
        private byte[] _chainJoinKey;
        private int _chainJoinFails;
        private byte[] _chainMyKey, _chainPendingKey;
        private long _chainLastRecvMs, _chainLastPushMs;
        /// <summary>
        /// 400 items per message. CsItemsPerMsg below has the same value.
        /// </summary>
        const int ChainItemsPerMsg = 400;
        /// <summary>
        /// The RFC 4648 base32 alphabet, A to Z then 2 to 7. YcA32 holds the same 32 characters in
        /// the same order.
        /// </summary>
        const string ChainB32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        private int _chainPricesRev;
        private bool _chainDirtyCfg, _chainDirtyPrices, _chainDirtyOut;
        private long _chainSaveDue;
        /// <summary>
        /// If passed as the optional entropy to ProtectedData, the same bytes must be given again
        /// to unprotect. Changing this string would make data protected with the old bytes
        /// unreadable. PoMailEntropy, OfficePosCodeEntropy and WsEntropy work the same way.
        /// </summary>
        static readonly byte[] ChainEntropy = System.Text.Encoding.UTF8.GetBytes("huasopos-chain-v1");
        private int _shopSplitTried;
        private bool _hubLoaded, _hubDirty, _hubSumWanted;
        private long _hubSumReqMs, _hubSumReqUrgentMs, _hubSavedMs, _hubSentSumMs, _hubListsMs;
        /// <summary>
        /// HubReqEveryMs is 900,000 ms (15 minutes) and HubListsEveryMs is 1,800,000 ms (30
        /// minutes); lists are capped at 200.
        /// </summary>
        const int HubListMax = 200;
        const long HubReqEveryMs = 15 * 60 * 1000;
        const long HubListsEveryMs = 30 * 60 * 1000;

        private bool _trLoaded, _trDirty;
        private int _trSeqYear, _trSeq;
        private long _trSavedMs;
        /// <summary>
        /// Keep at most 2,000.
        /// </summary>
        const int TrKeep = 2000;

        private bool _csLoaded, _csCostSync, _csDirty, _csDirtyExc;
        private long _csSaveDue;
        private Thread _csThread;
        const int CsItemsPerMsg = 400;
        /// <summary>
        /// Six field names compared as exact strings.
        /// </summary>
        static readonly string[] CsFields = { "cost", "linkBarcode", "basketQty", "hide", "minStock", "unit" };
        private long _csLastT;
        /// <summary>
        /// A const bool, so any if on it is decided at compile time.
        /// </summary>
        const bool CsPriceSyncDefault = true;
        const int CsPfWindow = 10;
        /// <summary>
        /// 10 × 60 × 1000 = 600,000 ms, which is 10 minutes. CsPfWindow is 10 and CsStkRowsPerMsg
        /// 4,000.
        /// </summary>
        const long CsPfResendMs = 10L * 60 * 1000;
        const int CsStkRowsPerMsg = 4000;
        const int ChainStaffMax = 50;

        private bool _csPriceRule2, _csPriceRuleChecked;
        /// <summary>
        /// A volatile int, readable across threads without a lock. Updates that must not be lost
        /// still need Interlocked.
        /// </summary>
        private volatile int _csPriceApplying;
        private int _csHqFixedN;
        private long _csHqFixedMs;
        private bool _shopDirLoaded;

        private int _csPfParts;
        private bool _csPfDone;
        private long _csPfDoneMs, _csPfAskMs, _csPfLastMs, _csPfStartMs;
        private int _csPfNew, _csPfFill, _csPfDiff, _csPfConf;
        private bool _csPfPaused;

        private Dictionary<string, double[]> _csSales;
        private Dictionary<string, string> _csSalesLast;
        private long _csSalesMs, _csStkLastMs, _csStkFullMs, _csStkSaveMs;

        private bool _csInbLoaded, _csInbDirty;
        /// <summary>
        /// The capital letter F or S followed by 1 to 8 digits. "F12345678" matches; "F123456789"
        /// (nine digits) and "f1" (lowercase) do not.
        /// </summary>
        static readonly Regex CsDocNoRx = new Regex(@"^[FS]\d{1,8}$", RegexOptions.Compiled);
        /// <summary>
        /// Checks only the shape, four digits, dash, two digits, dash, two digits. "9999-99-99"
        /// passes, so a date parse is needed to reject impossible values.
        /// </summary>
        static readonly Regex CsDocDateRx = new Regex(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);

        private bool _csDlvLoaded;
        private int _csDlvSeq;
        private long _buyReqMs, _buyPendMs;
        private bool _buyPendKicked, _buyDirty;
        private long _csxCashTicks;

        private bool _chalLoaded, _chalDirty;
        private long _chalStartMs, _chalCheckMs, _chalSavedMs, _chalBriefKickMs;
        private int _chalSeq;
        /// <summary>
        /// Seven one-element arrays that start with Monday. DayOfWeek numbers Sunday as 0, so a
        /// DayOfWeek value d maps to index ((int)d + 6) % 7; for Sunday that is (0 + 6) % 7 = 6.
        /// </summary>
        static readonly string[][] ChalDow = { new[] { "周一" }, new[] { "周二" }, new[] { "周三" }, new[] { "周四" }, new[] { "周五" }, new[] { "周六" }, new[] { "周日" } };
        /// <summary>
        /// Ten span names; "custom" is the only one that does not name a fixed period.
        /// </summary>
        private static readonly string[] ChainCmpSpans =
            { "today", "week", "lastWeek", "lastMonth", "lastYear", "q1", "q2", "q3", "q4", "custom" };

        private bool _chpLoaded;
        private volatile bool _chpBusy;
        private long _chpLast, _chpTryMs;
        static readonly Regex ChpTokRe = new Regex(@"^[A-HJ-NP-Za-km-z2-9]{16,64}$", RegexOptions.Compiled);

        private System.Threading.Timer _loyTimer;
        private int _loyBusy;
        private bool _loyLoaded, _loyLoadBad;
        private long _loyRev;
        /// <summary>
        /// At most 300 entries.
        /// </summary>
        const int LoyReqCap = 300;
        /// <summary>
        /// The same 32 characters as PromoAlphabet, but digits first. Mapping the same index
        /// through the two strings gives different characters, so they are not interchangeable.
        /// </summary>
        const string LoyValeAbc = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        /// <summary>
        /// System.Random is not thread-safe, and concurrent calls can corrupt its state.
        /// LoyVaRndLock has to be held around every call on LoyVaRnd. Being static, one generator
        /// serves all hosts.
        /// </summary>
        static readonly object LoyVaRndLock = new object();
        static readonly Random LoyVaRnd = new Random();
        const bool LoyRenewEnabled = false;
        internal const string LoyWebPage = "https://torrelor.example/m/";
        const string LoyWebApi = "https://torrelor.example/m/api/";
        private System.Threading.Timer _loyWebTimer;
        private int _loyWebBusy;
        private long _loyWebDue;

        private System.Threading.Timer _lsTimer;
        private System.Threading.Timer _lsPoll;
        private int _lsBusy;
        /// <summary>
        /// Keyed by int. A Dictionary must not be changed while another thread reads it.
        /// </summary>
        private Dictionary<int, LsAgg> _lsStats;

        private System.Threading.Timer _crTimer;
        private int _crBusy;
        private bool _crLoaded, _crLoadBad;
        /// <summary>
        /// CrSaleCap and CrPayCap are each 3,000; CrClosedRsvCap is 400.
        /// </summary>
        const int CrSaleCap = 3000, CrPayCap = 3000;
        const int CrClosedRsvCap = 400;
        private long _crRev;

        private System.Threading.Timer _mwTimer;
        private int _mwBusy;
        private System.Threading.Timer _mwNetTimer;
        private int _mwNetBusy;
        private bool _mwLoaded, _mwLoadBad;
        const string MwTermsVer = "bal-1";
        const string MwNearVer = "near-1";
        /// <summary>
        /// MwSaleCap is 6,000, MwRcptCap 20 and MwReqCap 800.
        /// </summary>
        const int MwSaleCap = 6000, MwRcptCap = 20, MwReqCap = 800;
        private int _mwAlbBusy;

        private Dictionary<string, object> _yc;
        private bool _ycLoaded;
        const int YcWindowMin = 2;
        const int YcCacheMax = 5000;
        /// <summary>
        /// 3 × 60 × 10,000,000 = 1,800,000,000 ticks, which is 3 minutes.
        /// </summary>
        const long YcAnswerTicks = 3L * 60 * 10000000L;
        /// <summary>
        /// 10 × 60 × 10,000,000 = 6,000,000,000 ticks, which is 10 minutes. This exceeds
        /// int.MaxValue, so the L suffix is required for the constant to compile.
        /// </summary>
        const long YcReplayTicks = 10L * 60 * 10000000L;
        const string YcDefaultName = "Cliente TALVITOR";
        const string YcA32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        private System.Threading.Timer _ylTimer;
        private int _ylBusy;
        private string _ylSentHash;
        /// <summary>
        /// Six kind names. YlPeriodMs below is 600,000 ms (10 minutes) and YlMaxImg is 360,000.
        /// </summary>
        static readonly string[] YlKinds = { "datafono", "receipt", "menu", "kitchen", "misc", "banner" };
        private int _ylAgain;
        const int YlPeriodMs = 10 * 60 * 1000;
        const int YlMaxImg = 360 * 1000;
        const int YlMaxActs = 6;
        const int YlMaxActItems = 24;
        const int YlMaxRec = 24;

        /// <summary>
        /// The same literal as CatCntUnassigned, CatalogMoveUnassigned and AcUnassigned, so
        /// comparisons across them match. Changing one of them alone would make them differ.
        /// </summary>
        const string CiUnassigned = "未分配";
        const int CiMaxCouponItems = 60;
        const int CiMaxRec = 30;
        private List<string> _vdDiskList;
        private Dictionary<string, string> _vdDiskByCode;
        private List<string> _vdRows;
        private HashSet<string> _vdKeys;
        private bool _ciLoaded;
        private List<CiCoupon> _ciCoupons;
        private int _ciBackfillBusy;
        private System.Threading.Timer _ciTimer;
        private CiBuckets _ciBuckets;
        private Dictionary<string, double> _ciPopBc, _ciPopId;
        private long _ciPopAt;
        private int _ciThumbBusy;
        private Dictionary<string, string> _ciIn;
        private Dictionary<string, double> _ciInQty;
        private System.Threading.Timer _ciInTimer;
        /// <summary>
        /// At most 64.
        /// </summary>
        const int SearchGramCap = 64;

        /// <summary>
        /// StringComparer.Ordinal makes lookups case-sensitive, which is why both "de" and "DE" are
        /// listed. "De" is in neither form and would not be found.
        /// </summary>
        static readonly HashSet<string> AiqStop = new HashSet<string>(StringComparer.Ordinal)
        {
            "de", "en", "con", "para", "por", "los", "las", "del", "una", "uno", "que", "esto", "productos", "producto",
            "IS", "DE", "EL", "LA", "EN", "CON", "PARA", "POINT", "体", "的", "商品", "我要", "这个", "买"
        };
        /// <summary>
        /// AiqTokMax is 32. AiqSupMark is U+0001, a control character for which
        /// char.IsLetterOrDigit and char.IsWhiteSpace both return false.
        /// </summary>
        const int AiqTokMax = 32;
        const char AiqSupMark = '\u0001';
        /// <summary>
        /// A static gate for the static dictionaries below, shared by all hosts.
        /// </summary>
        static readonly object AiqDictGate = new object();
        /// <summary>
        /// Static and volatile, so a thread that sees it true also sees the writes made before it
        /// was set. A check before taking AiqDictGate and a second check inside the lock avoid
        /// loading twice.
        /// </summary>
        private static volatile bool _aiqDictTried;
        private static Dictionary<string, string[]> _aiqZhEs;
        private static Dictionary<string, List<string>> _aiqEsZh;
        private static int _aiqZhMaxLen;
        private int _pfIdxAgain;
        private System.Threading.Timer _pfIdxTimer;
        private Dictionary<string, PfVec> _pfVecs;
        private bool _pfVecDirty;
        private int _pfIdxBusy;
        private long _pfIdxPauseUntil;
        private AiqIdx _aiq;
        private long _aiqAddTicks;
        const int AiqFindCap = 500;
        /// <summary>
        /// ThreadStatic gives each thread its own copy. These have no initializer, and an
        /// initializer would run only on the first thread anyway, so every thread starts with null.
        /// </summary>
        [ThreadStatic] static string _aiqLastQ;
        [ThreadStatic] static AiqQ _aiqLastQQ;
        /// <summary>
        /// Volatile covers swapping the whole dictionary reference, so readers get either the old
        /// or the new one. Changing a dictionary after it is published is not covered.
        /// </summary>
        private static volatile Dictionary<string, string> _aiqSupNames;

        /// <summary>
        /// Version 4, at most 64 codes per product, each up to 80 characters.
        /// </summary>
        const int ProdFullVersion = 4, ProdCodesMax = 64, ProdCodeMaxLen = 80;
        /// <summary>
        /// A tolerance for comparing doubles: 1.0003 and 1.0 differ by 0.0003, less than 0.0005, so
        /// a test of the form Math.Abs(a - b) &lt; CodeEps treats them as equal.
        /// </summary>
        const double CodeEps = 0.0005;
        const int CodeSoldDays = 30;

        /// <summary>
        /// PcDoneMax is 5,000 and PcChunk is 2,000.
        /// </summary>
        const int PcDoneMax = 5000;
        const int PcChunk = 2000;
        private Dictionary<string, ProdLite> _prodByCode;
        private Dictionary<string, string> _prodMergeDone;
        private Dictionary<string, long[]> _prodQuick;
        private long _prodQuickTicks;
        private volatile bool _prodQuickReady;
        private long _prodQuickSaveDue, _prodQuickSaveFirst;
        private bool _prodQuickSaveBusy;
        private long _prodFullLastSave;
        private int _prodFullRetryQueued;
        /// <summary>
        /// The greedy first group takes all it can and leaves the last run of whitespace and the
        /// final digits. "Caja 12" gives "Caja" and "12". "Caja 1 2" gives "Caja 1" and "2". "Pack
        /// 10" (two spaces) gives "Pack " with one trailing space, because the pattern needs only
        /// one whitespace character. "12" alone fails, since whitespace is required.
        /// </summary>
        static readonly Regex HhMergeName = new Regex(@"^(.*|\S*)\s+(\d+)$", RegexOptions.Compiled);
        private volatile bool _codeAllocOn;
        /// <summary>
        /// Static and volatile, shared by all hosts in the process.
        /// </summary>
        private static volatile bool _codeAnyOn;
        private bool _codeAllocDirty;
        private int _codeSaveQueued;
        /// <summary>
        /// A static lock with a static list, so notes from all hosts collect in one place.
        /// </summary>
        private static readonly object _codeBootLock = new object();
        private static List<string[]> _codeBootNotes;
        private volatile bool _codeRestoring;
        private int _codeSlavePulling;
        /// <summary>
        /// StkImportKeep is 50,000 entries and StkImportDays is 60.
        /// </summary>
        const int StkImportKeep = 50000;
        const int StkImportDays = 60;
        const string CatCntUnassigned = "未分配";
        /// <summary>
        /// A match ignores case, diacritics ("canción" equals "cancion"), hiragana versus katakana,
        /// and full-width versus half-width forms ("ＡＢ" equals "AB").
        /// </summary>
        const CompareOptions CatCmpOpt = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
        /// <summary>
        /// PgWin is 365. ZnMaxPerProd is 20, ZnNameMax 40 and ZnMaxGroups 30.
        /// </summary>
        const int PgWin = 365;
        const int ZnMaxPerProd = 20, ZnNameMax = 40, ZnMaxGroups = 30;
        const double PfOwnBonus = 0.03;
        /// <summary>
        /// PfDim is 768. PfOwnBonus 0.03, PfUnsure 0.8 and PfYunMin 0.6 are doubles.
        /// </summary>
        const int PfDim = 768;
        const double PfUnsure = 0.8, PfYunMin = 0.6;
        /// <summary>
        /// PlRingN is 512 and PlMax is 60.
        /// </summary>
        const int PlRingN = 512, PlMax = 60;
        private Dictionary<int, Dictionary<string, double>> _codeSold;
        private long _codeSoldAt;
        private int _codeSoldBusy;
        private long _mcsSlaveOptAt;
        private string _mcsSlaveOpt;
        private static readonly byte[] PoMailEntropy = Encoding.UTF8.GetBytes("huasopos-pomail-v1");
        private Dictionary<string, string> _splitDone;
        private HashSet<int> _splitPend;
        private List<string[]> _splitCuts;
        /// <summary>
        /// Static and volatile, so one set is shared by all hosts. Replacing the reference is
        /// visible at once; adding to the set in place needs a lock.
        /// </summary>
        private static volatile HashSet<int> _codeSplitIds;
        private static readonly object _codeShareGate = new object();
        private int _codeShareSaveQueued;
        private int _codeMergeIntoId;
        private long _codeMergeIntoAt;
        /// <summary>
        /// These start as empty collections, so readers never meet null. _slGate is the static lock
        /// shared with them, and replacing one whole collection under it keeps readers from seeing
        /// a collection half changed.
        /// </summary>
        private static volatile Dictionary<int, int> _slChildMain = new Dictionary<int, int>();
        private static volatile HashSet<int> _slFollow = new HashSet<int>();
        private static readonly object _slGate = new object();
        private static volatile HashSet<int> _slMains = new HashSet<int>();
        private int _slSaveQueued;
        private int _slFlushQueued;
        private bool _slInHook;
        private Dictionary<string, string> _pcDone;
        private Queue<string> _pcOrder;
        private Dictionary<string, string> _stkImportDone;
        private Queue<string> _stkImportOrder;
        private int _stkImportAppended;
        private long _catCntAt;
        private long _catProdAt;
        /// <summary>
        /// A static readonly field with no initializer: it is null until a static constructor sets
        /// it.
        /// </summary>
        private static readonly CompareInfo s_catCmp;
        /// <summary>
        /// Volatile references, so a reader picks up a newly built snapshot without a lock.
        /// </summary>
        private volatile CatRankSnap _catRankZh;
        private volatile CatRankSnap _catRankEs;
        private bool _catRankRun;
        private bool _catRankWantZh, _catRankWantEs, _catRankEsUsed;
        private string _catRankBusyNl;
        private long _catRankDue, _catRankLast;
        private long _cfAt;
        private ProdLite[] _cfAll;
        private string[] _cfKey;
        /// <summary>
        /// A static array shared by all hosts, and mutable, since no readonly is applied.
        /// </summary>
        private static char[] _cfFoldMap;
        private static volatile List<AcBrand> _acManBrands;
        private static volatile HashSet<string> _acManNames;
        private long _bmSlaveAt;
        private ShopTicketSync.SupSalesAgg _supSalesAgg;
        private Dictionary<string, string> _pgAct;
        private List<Dictionary<string, object>> _znDefs;
        private Dictionary<string, int> _znCnt;
        private Dictionary<string, List<ProdLite>> _znPv;
        private static readonly ZnTheme[] ZnThemes;
        private Dictionary<string, string> _lastArrBack;
        private int _lastArrBusy;
        private ShopTicketSync.SupSalesAgg _soldAll;
        private long _soldAllTicks;
        private long _soldAllAtUtc;
        private volatile bool _soldAllScanning;
        private Dictionary<string, List<int>> _soldById;
        private Dictionary<string, List<int>> _soldByBc;
        private int _soldMapN;
        private long _plSeq;
        private int _plBootStarted;
        private int _plIdxKick;
        private PcResult _pcLast;
        private BhJob _bhJob;
        /// <summary>
        /// Static readonly fixes only the array references; the 32 elements of each array can still
        /// be written.
        /// </summary>
        private static readonly byte[] BhK1 = new byte[32];
        private static readonly byte[] BhK2 = new byte[32];
        private static readonly byte[] BhSaltA = new byte[32];
        private static readonly byte[] BhSaltB = new byte[32];
        /// <summary>
        /// BhBatch and BhIdBlock are both 2,000. BhStockMax, 100,000, is a double.
        /// </summary>
        const int BhBatch = 2000;
        const double BhStockMax = 100000;
        const int BhIdBlock = 2000;
        private int _bhIdNext, _bhIdEnd;
        private int _whOwnerFails;
        private Dictionary<string, string> _soldMergeMap;
        private Dictionary<string, WhDl> _whDlDisk;
        private long _whDlTicks;
        private List<WhCb> _whCbList;
        private long _whCbTicks;
        private string _dayCashCobroSig;
        private int _whDebtWarmed;
        private HashSet<string> _whDueHung;
        private bool _whDlLazy;
        private long _whDueTicks;
        /// <summary>
        /// The same number, 300, in different units: WhDueLockSec is seconds (5 minutes) and
        /// WhDueMax is a count.
        /// </summary>
        private const int WhDueLockSec = 300, WhDueMax = 300;
        private HashSet<string> _whDuePre;
        private List<WhRa> _whRaList;
        const int PsuMaxAsk = 60;
        const int PsuMergeMin = 10;
        /// <summary>
        /// 60 × 10,000,000 = 600,000,000 ticks, which is one minute. PsuMaxAsk is 60 and
        /// PsuMergeMin is 10.
        /// </summary>
        const long PsuRebuildGapTicks = 60L * 10000000L;
        private PsuIdx _psuIdx;
        private List<PsuRaw> _psuPending;
        private int _psuBusy;
        private long _psuLastBuild;
        /// <summary>
        /// A static readonly DateTime with no initializer: it equals DateTime.MinValue until a
        /// static constructor assigns it.
        /// </summary>
        private static readonly DateTime PsuEpoch;
        private Dictionary<string, RptDay> _rptDays;
        private long _rptStampTicks;
        private bool _rptDiskTried;
        private int _rptSaveBusy;
        // The sale date keys, as ShopTicketSync.SaleYmd reads them: created_at, else createdAt.
        private static readonly byte[] RptPatCreated = { 0x22, 0x63, 0x72, 0x65, 0x61, 0x74, 0x65, 0x64, 0x5f, 0x61, 0x74, 0x22 };
        private static readonly byte[] RptPatCreated2 = { 0x22, 0x63, 0x72, 0x65, 0x61, 0x74, 0x65, 0x64, 0x41, 0x74, 0x22 };

        /// <summary>
        /// RptGroupMax is 500. RptCacheMagic is a fixed marker string; if stored with the cache and
        /// checked on load, changing it makes older cache files unrecognized.
        /// </summary>
        private const int RptGroupMax = 500;
        const string RptCacheMagic = "HRPT3";
        /// <summary>
        /// Three payment key names compared as exact strings.
        /// </summary>
        static readonly string[] RptPayKeys = { "cash", "card", "transfer" };
        private Dictionary<string, InsDay> _insDays;
        private Dictionary<string, List<RptPos>> _insPos;
        private long _insStampTicks;
        private bool _insDiskTried;
        private int _insSaveBusy;
        /// <summary>
        /// 20,000 ms, which is 20 seconds.
        /// </summary>
        const int InsResMs = 20000;
        /// <summary>
        /// The six weights InsWAmt, InsWGm, InsWAct, InsWTurn, InsWSlow and InsWRet add up to 20 +
        /// 25 + 20 + 15 + 10 + 10 = 100. InsMinQty (10) is not one of them.
        /// </summary>
        const double InsMinQty = 10, InsWAmt = 20, InsWGm = 25, InsWAct = 20, InsWTurn = 15, InsWSlow = 10, InsWRet = 10;
        const string InsCacheMagic = "HINS2";
        /// <summary>
        /// A static lock, so every host takes turns on it.
        /// </summary>
        private static readonly object InsSettingsLock = new object();

        private bool _seriesLoadBad;

        const int PsMaxRows = 5000;

        const string CatalogMoveUnassigned = "未分配";
        const int CatalogMoveChunk = 4000;
        // Store modules a shop zip carries; a backup must hold sales.json and invoices.json.
        private static readonly string[] StoreZipNames = { "sales.json", "invoices.json", "vouchers.json", "purchases.json", "series.json", "promo-slips.json",
            "stocktake-history.json", "catalog.json", "suppliers.json", "customers.json", "shop-settings.json", "kv.json" };
        private bool _catMoveRunning;
        private Thread _backupThread;
        /// <summary>
        /// BackupKeepMax is 30 and BackupKeepMin is 3.
        /// </summary>
        const string DailyZipPrefix = "TORRELOR-shop-";
        const string BeforeRestorePrefix = "TORRELOR-before-restore-";
        const int BackupKeepMax = 30, BackupKeepMin = 3;
        /// <summary>
        /// Eight file names, including a .pfx certificate and a .sig file.
        /// </summary>
        private static readonly string[] VerifactuZipNames = { "config.json", "cert.pfx", "start.json", "vf-start-state.json", "legal-dates.json", "legal-dates.sig",
            "production-started.json", "last-aeat.txt" };
        const string ZipDeviceIdName = "device-id.txt";

        /// <summary>
        /// 60,000 ms, which is one minute.
        /// </summary>
        const long PrintDupWindowMs = 60000;
        internal const string BeforeUpgradePrefix = "TORRELOR-before-upgrade-";
        internal const int UpgradeBackupKeep = 5;
        /// <summary>
        /// 30 ms, a short wait in milliseconds.
        /// </summary>
        private const int SnPrintLockMs = 30;
        /// <summary>
        /// SnIssuedMax is 4,000 and SnIssuedKeep is 24 hours as a TimeSpan.
        /// </summary>
        const int SnIssuedMax = 4000;
        private static readonly TimeSpan SnIssuedKeep = TimeSpan.FromHours(24);
        private Dictionary<string, List<string[]>> _snRenumFrom;
        private bool _snRenumLoaded;
        /// <summary>
        /// SnClaimKeep and SnGapAfter are 5 minutes; SnReleasedKeep is 24 hours.
        /// </summary>
        private static readonly TimeSpan SnClaimKeep = TimeSpan.FromMinutes(5);
        private int _snFlushPending;
        private static readonly TimeSpan SnReleasedKeep = TimeSpan.FromHours(24);
        private static readonly TimeSpan SnGapAfter = TimeSpan.FromMinutes(5);
        /// <summary>
        /// 7 × 24 × 3600 × 1000 = 604,800,000 ms, which is 7 days.
        /// </summary>
        const long InvUidKeepMs = 7L * 24 * 3600 * 1000;
        /// <summary>
        /// 20 minutes as a TimeSpan.
        /// </summary>
        private static readonly TimeSpan WhAlClaimKeep = TimeSpan.FromMinutes(20);
        private bool _whAlClaimLoaded;
        private Dictionary<string, InvUidRec> _invUid;
        private long _invUidSweptAt;
        private long _snSweptAt;
        /// <summary>
        /// At most 10,000.
        /// </summary>
        const int SeriesSkipLogMax = 10000;
        private object _seriesUsedSrc;
        private long _seriesUnvoidAt;

        const string PendingIngestName = "pending-ingest.json";
        const string PendingIngestUiName = "pending-ingest.ui.json";
        /// <summary>
        /// 90 × 1000 × 10,000 = 900,000,000 ticks, which is 90 seconds.
        /// </summary>
        const long PendingAgeTicks = 90L * 1000 * 10000;
        /// <summary>
        /// 3,600,000 ms, which is one hour.
        /// </summary>
        const long OfficeRetryMs = 60 * 60 * 1000;
        /// <summary>
        /// A 24-hour "HH:mm" string, read together with OfficePreCloseMin, 5 minutes.
        /// </summary>
        const string OfficeDefaultCloseAt = "21:00";
        const int OfficePreCloseMin = 5;
        /// <summary>
        /// OfficeTodayRetryMs is 120,000 ms (2 minutes) and OfficeFinalCapMs is 3,000 ms.
        /// </summary>
        const long OfficeTodayRetryMs = 2 * 60 * 1000;
        const int OfficeFinalCapMs = 3000;
        /// <summary>
        /// 24 × 3600 × 1000 = 86,400,000 ms, which is one day.
        /// </summary>
        const long OfficeExpiredRetryMs = 24L * 3600 * 1000;
        /// <summary>
        /// OfficeBackDays is 31. The limits are 200 suppliers, 100 categories and 50 users.
        /// </summary>
        const int OfficeBackDays = 31;
        const int OffSupMax = 200, OffCatMax = 100, OffUserMax = 50;
        /// <summary>
        /// 900,000 ms, which is 15 minutes.
        /// </summary>
        const long Office15Ms = 900000L;
        /// <summary>
        /// A static readonly string with no initializer: it is null until a static constructor sets
        /// it.
        /// </summary>
        private static readonly string OfficeCloud;
        private volatile bool _officeOn;
        private long _officeRetryAt;
        private int _officeQuickFails;
        private int _officeHooked;
        private int _officeForce;
        /// <summary>
        /// OffinKeepFileMs is 604,800,000 ms (7 days) and OffinKeepRowMs is 1,209,600,000 ms (14
        /// days), both below int.MaxValue.
        /// </summary>
        const long OffinKeepFileMs = 7L * 24 * 3600 * 1000;
        const long OffinKeepRowMs = 14L * 24 * 3600 * 1000;
        /// <summary>
        /// 300,000 ms, which is 5 minutes.
        /// </summary>
        const long OffinClaimMs = 5 * 60 * 1000L;
        /// <summary>
        /// 30 MiB = 31,457,280 bytes and 500 rows.
        /// </summary>
        const int OffinMaxBytes = 30 * 1024 * 1024, OffinMaxRows = 500;
        /// <summary>
        /// 3 × 1000 × 10,000 = 30,000,000 ticks, which is 3 seconds.
        /// </summary>
        const long OffinQuietTicks = 3L * 1000 * 10000;
        const int OffinMapMax = 3000;
        const int OffinLpFastN = 6;
        static readonly byte[] OfficePosCodeEntropy = Encoding.UTF8.GetBytes("huasopos-officepos-v1");
        /// <summary>
        /// These UTF-8 patterns include the surrounding double quotes, so a byte search finds only
        /// the exact quoted key, not a longer key that starts the same way.
        /// </summary>
        static readonly byte[] OffPatCreated = Encoding.UTF8.GetBytes("\"created_at\"");
        static readonly byte[] OffPatCreated2 = Encoding.UTF8.GetBytes("\"createdAt\"");
        /// <summary>
        /// A static int that is neither const nor readonly, so any code may change it. A change
        /// applies to all hosts.
        /// </summary>
        static int OffIvaShop = 21;
        private long _office15At;
        private long _officeLogLastAt;
        private int _offinStarted;
        private volatile bool _offinOn;
        private long _offinOkAt, _offinTryAt, _offinBusySince, _offinNextPull, _offinNextAck;
        private long _offinLogAt;
        /// <summary>
        /// A static readonly int with no initializer: it is 0 until a static constructor sets it.
        /// </summary>
        private static readonly int OffinMin;

        /// <summary>
        /// These run once, when the type is initialized. An exception thrown inside them makes
        /// HttpHost unusable, throwing TypeInitializationException on first use.
        /// </summary>
        static readonly int OffinLpWaitS = OffinLpReadWait();
        static readonly int OffinLpSlowFix = OffinLpReadSlow();
        private List<OffinItem> _offinItems;
        private bool _offinLoadBad;
        private bool _offinDirty;
        private long _offinHouseAt;
        private Dictionary<string, OffinMap> _offinMap;
        private bool _offinMapBad;
        private long _offinSlowUntil;
        private int _offinLpFast;
        private int _offinLpYield;
        private long _offinKickA, _offinKickB;
        private int _offinLpGen;
        /// <summary>
        /// AiCacheMagic and InsCacheMagic are fixed marker strings like RptCacheMagic; if stored
        /// with a cache and checked on load, changing them invalidates older caches.
        /// </summary>
        const string AiCacheMagic = "HAI2";
        const string AiEngine = "torrelor-ai-stats-1";
        private volatile AiSnap _aiSnap;
        private Dictionary<string, AiDay> _aiDays;
        private bool _aiDiskTried;
        private long _aiSeenChangeAt;
        private int _aiGen;
        /// <summary>
        /// AiBatch is 400 and AiPageRows is 3,000.
        /// </summary>
        const int AiBatch = 400, AiPageRows = 3000;
        /// <summary>
        /// A fixed path with query kind=list and n=6. The leading slash makes it relative to the
        /// host's root.
        /// </summary>
        const string AiRestockPath = "/api/ai-restock?kind=list&n=6";
        /// <summary>
        /// Formatting with the invariant culture keeps "." as the decimal separator: 1.5 gives
        /// "1.5", where a Spanish culture would give "1,5".
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// These three arrays start with Sunday, the order of DayOfWeek, so (int)date.DayOfWeek
        /// indexes them directly. ChalDow starts with Monday instead.
        /// </summary>
        private static readonly string[] AiWdZh = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
        private static readonly string[] AiWdEs = { "dom", "lun", "mar", "mié", "jue", "vie", "sáb" };
        private static readonly string[] AiWdCa = { "diumenge", "dilluns", "dimarts", "dimecres", "dijous", "divendres", "dissabte" };
        /// <summary>
        /// Index 0 is empty, so DateTime.Month (1 to 12) indexes these directly.
        /// </summary>
        private static readonly string[] AiMonEs = { "", "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };
        private static readonly string[] AiMonCa = { "", "gen", "febr", "mar", "abr", "maig", "juny", "jul", "ag", "set", "oct", "nov", "des" };
        private volatile bool _haiAnaAsk;
        private volatile bool _haiAirAsk;
        private long _haiAirBusySince;
        private long _haiAirCheckAt;
        internal const string HaiTermsVer = "ia-2026-11-18";

        private long _haiStartTicks;
        /// <summary>
        /// HaiQuietTicks is 80,000,000 ticks (8 seconds). HaiMaxDeferTicks is 3 × 60 × 1000 ×
        /// 10,000 = 1,800,000,000 ticks (3 minutes).
        /// </summary>
        const long HaiQuietTicks = 8 * 1000 * 10000;
        const long HaiMaxDeferTicks = 3L * 60 * 1000 * 10000;
        private HaiSet _haiSet;
        private long _haiSetAt;
        private static readonly object HaiSetFileLock = new object();
        private HaiUsers _haiUsers;
        private Dictionary<string, AirIn> _airIn;
        private AirRes _airRes;
        private volatile bool _airDirty;
        private int _airBusy;
        /// <summary>
        /// AirLong 182 is 26 × 7, AirFit 56 is 8 × 7, and AirHorizon is 90.
        /// </summary>
        const int AirLong = 182;
        const int AirFit = 56;
        const int AirHorizon = 90;
        /// <summary>
        /// The Unix epoch with DateTimeKind.Utc. Subtracting it from a UTC DateTime gives Unix
        /// time, so a local time must be converted to UTC first.
        /// </summary>
        static readonly DateTime AirEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly object AirStateLock = new object();
        private static readonly object AirSetLock = new object();
        const string AlzWhyZh = "pelvario AI：没记库存的散货，长期负数一直在卖";
        const string AlzSugZh = "pelvario AI：像散货，库存可能不准（库存 0 或很低，近 4 周每周都卖，30 天没入库）";

        private Dictionary<string, Dictionary<string, object>> _ylkSub;
        private int _ylkBusy;
        static readonly string[] YlkKeys = { "wholesaler", "interdistri", "niceshop", "mani" };
        private volatile BcRes _bcyc;
        private BcCfg _bcycCfg;
        private static volatile BcRes _bcycLast;
        private Dictionary<string, AlzSt> _alzSt;
        private List<AlzRec> _alzRecs;

        private Dictionary<string, AlzRec> _alzByUid;

        private bool _alzLoadErr;
        private Dictionary<string, AlzCand> _alzCand;

        private HashSet<string> _alzLoose;
        private long _alzBusySince;
        /// <summary>
        /// SsMarginClientMs is 60,000 ms (1 minute) and SsMarginRawMs is 600,000 ms (10 minutes).
        /// </summary>
        const long SsMarginClientMs = 60000;
        const long SsMarginRawMs = 600000;
        private Dictionary<string, List<ZsEv>> _zsEv;
        private Dictionary<string, string[]> _zsInfo;
        private HashSet<string> _zsSeen;
        private List<string> _zsPend;
        private bool _zsLoaded;
        private Dictionary<string, ZsSt> _zsSt;
        private Dictionary<string, string> _zsActByUid;
        private bool _zsActLoaded;
        private Dictionary<string, long> _ssAt;
        private Dictionary<string, string> _ssBc;
        private bool _ssLoaded;
        private int _ssSaveQueued;
        /// <summary>
        /// ThreadStatic, so each request thread holds its own pair, 0 until that thread sets them.
        /// </summary>
        [ThreadStatic] private static long _ssRecvMs;
        [ThreadStatic] private static long _ssClientNow;
        private Dictionary<string, long> _peAt;
        private bool _peLoaded;
        private int _peSaveQueued;
        /// <summary>
        /// "remove", "ivaRecargoHidden" and "voided" appear in both PeEditKeys and PeKeepBare, so
        /// changing one of these lists alone changes how those keys are treated.
        /// </summary>
        static readonly string[] PeEditKeys = { "setLang", "setScoLen", "remove", "ivaRecargoHidden", "voided" };
        static readonly string[] PeKeepStr = { "name_amrag", "mimo" };
        static readonly string[] PeKeepBare = { "remove", "ivaRecargoHidden", "voided" };
        /// <summary>
        /// MemoMaxNotes is 200 and MemoMaxGone is 600. The "*" in "memoP*" is part of the literal
        /// string.
        /// </summary>
        const int MemoMaxNotes = 200, MemoMaxGone = 600;
        static readonly string[] MemoLayoutKeys = { "memoP*", "memoW" };
        /// <summary>
        /// Minutes and hours: every 60 minutes, waiting at most 90, with the shop opening at hour 9
        /// and closing at 21 on a 24-hour clock.
        /// </summary>
        const int AmSpikeEveryMin = 60, AmSpikeMaxWaitMin = 90, AmShopOpenH = 9, AmShopCloseH = 21;
        const int NzBatch = 20;
        const string NzWhyZh = "新版一次归零：库存不会是负数";
        private List<AmSpk> _amSpk;
        private Dictionary<string, AmSpk> _amSpkByUid;
        private long _amSpkLastTicks;
        private List<NzRec> _nzRecs;
        private HashSet<string> _nzDoneUids;
        private volatile bool _chReady;
        private int _chLoadStarted;
        private List<string> _chLoadPending;
        private int _chWriteBusy;
        private bool _chCfgLoaded, _chLogLoaded;
        const int ChLogKeep = 3000;
        private volatile bool _phReady;
        private int _phLoadStarted;
        private List<string> _phPending;
        private int _phWriteBusy;
        const int PhKeep = 60;
        /// <summary>
        /// 2 × 3600 × 10,000,000 = 72,000,000,000 ticks, which is two hours. The L is required,
        /// since the value is far past int.MaxValue.
        /// </summary>
        static readonly long PhWindow = 2L * 3600 * 10000000L;
        /// <summary>
        /// Lowercase hex only, 1 to 64 characters. "AB" fails on case and "" fails on length. 64
        /// hex characters are 32 bytes.
        /// </summary>
        static readonly Regex PhTkRe = new Regex(@"^[a-f0-9]{1,64}$", RegexOptions.Compiled);
        private int _lbTkAt;
        private HashSet<string> _lbKg;
        private int _lbKgAt;
        private bool _lbKgHave;
        static readonly string[] LegalFeats = { "suppliersLegacyLink", "productsImportSelective" };
        /// <summary>
        /// StkExcelKeep is 300,000 entries and StkExcelDays is 400. StkExcelIdMark is the
        /// four-character literal "#id:".
        /// </summary>
        const int StkExcelKeep = 300000, StkExcelDays = 400;
        const string StkExcelIdMark = "#id:";
        private Dictionary<string, long> _stkExcelDone;
        private int _stkExcelAppended;
        private HashSet<string> _stkExcelIdBc;
        /// <summary>
        /// StkPoDays is 400, StkPoMaxCodes 20,000 and StkPoCodesKeep 64.
        /// </summary>
        const int StkPoDays = 400, StkPoMaxCodes = 20000, StkPoCodesKeep = 64;
        private Dictionary<string, StkPoRec> _stkPoDone;
        /// <summary>
        /// StkMissKeep is 5,000 over 60 days, with a 4 MiB (4,194,304 byte) body limit.
        /// StkExtraKeep is 5,000 over 120 days.
        /// </summary>
        const int StkMissKeep = 5000, StkMissDays = 60, StkMissMaxBody = 4 * 1024 * 1024;
        const int StkExtraKeep = 5000, StkExtraDays = 120;
        /// <summary>
        /// Allowed values, compared as exact strings. The accents are seven "#rrggbb" hex colours.
        /// UiFields names four settings in the same order as these four arrays.
        /// </summary>
        static readonly string[] UiThemes = { "auto", "light", "dark" };
        static readonly string[] UiFonts = { "m", "l", "xl" };
        static readonly string[] UiAccents = { "#2b7a5f", "#2a62b0", "#6b4fbb", "#b86418", "#b83535", "#2a7f9e", "#5f6b7a" };
        static readonly string[] UiDensities = { "std", "cmp", "big", "lite" };
        static readonly string[] UiFields = { "theme", "font", "accent", "density" };
        const string YsTermsVer = "2026-10-23";
        /// <summary>
        /// YsQuietTicks is 300,000,000 (30 seconds), YsScanEvery 6,000,000,000 (10 minutes),
        /// YsStatsEvery 18,000,000,000 (30 minutes) and YsRecheckSkip 6,048,000,000,000 (7 days),
        /// all ticks.
        /// </summary>
        const long YsQuietTicks = 30L * 10000000L, YsScanEvery = 600L * 10000000L, YsStatsEvery = 30L * 60 * 10000000L, YsRecheckSkip = 7L * 24 * 3600 * 10000000L;
        /// <summary>
        /// 60 per cycle. YsMaxBytes, 600,000, is in decimal thousands, not MiB.
        /// </summary>
        const int YsPerCycle = 60, YsMaxBytes = 600 * 1000;
        private Thread _ysThread;

        private YsCfg _ysCfg;
        private Dictionary<string, string> _ysState;
        private long _ysLastScan, _ysLastStats;
        private volatile bool _ysKick, _ysKickStats;
        private int _ysCand, _ysWaiting, _ysSentRun;
        private int _uiSeq, _uiShopFlag, _uiPollTick;

        private YunBcJob _yunJobLast;
        const int YunBatchWorkers = 4, YunBatchMaxTries = 12;
        /// <summary>
        /// A static SemaphoreSlim starting at 4, so at most four holders run at once across all
        /// hosts. Every Wait needs one Release. With no maximum given, extra Release calls push the
        /// count above 4.
        /// </summary>
        static readonly SemaphoreSlim YunBatchSlots = new SemaphoreSlim(YunBatchWorkers);
        const int DevNameMax = 40;
        /// <summary>
        /// SlvImgFirstMs is 60,000 ms and SlvImgTickMs 20,000 ms. SlvImgGapMs is 250 ms.
        /// </summary>
        const int SlvImgFirstMs = 60 * 1000, SlvImgTickMs = 20 * 1000, SlvImgGapMs = 250;
        /// <summary>
        /// 15 × 1000 × 10,000 = 150,000,000 ticks, which is 15 seconds.
        /// </summary>
        const long SlvImgQuietTicks = 15L * 1000 * 10000;
        /// <summary>
        /// SlvImgEvery is 432,000,000,000 ticks (12 hours) and SlvImgRetry 1,200,000,000 ticks (2
        /// minutes).
        /// </summary>
        const long SlvImgEvery = 12L * 3600 * 10000000L, SlvImgRetry = 120L * 10000000L;
        private YunAllJob _yunAll;
        private static long _yunAllCashierAt;
        private static volatile string _yunAllHost;
        /// <summary>
        /// The (long) cast makes the product long. 5 × 1024³ = 5,368,709,120 would overflow int, so
        /// the constant would not compile without it. At 80 KiB each (81,920 bytes), 5 GiB divided
        /// by 80 KiB is 65,536.
        /// </summary>
        const long YunAllMinFree = (long)5 * 1024 * 1024 * 1024;
        const long YunAllEstPer = 80 * 1024;
        /// <summary>
        /// YunAllTimeoutMs is 10,000 ms, YunAllGapMs 100 ms and YunAllMaxTries 3.
        /// YunAllCashierWindow is 30,000,000 ticks, which is 3 seconds.
        /// </summary>
        const int YunAllTimeoutMs = 10000;
        const int YunAllGapMs = 100;
        const int YunAllMaxTries = 3;
        const long YunAllCashierWindow = 3L * 10000000L;
        private int _slvImgRun;
        /// <summary>
        /// Static, so one value is shared by every host. It is 64-bit, so Interlocked.Read and
        /// Interlocked.Exchange keep reads and writes whole in a 32-bit process.
        /// </summary>
        private static long _slvImgBusyAt;
        private volatile bool _slvImgManual, _slvImgYield;
        private int _slvImgM, _slvImgN, _slvImgGot, _slvImgMiss, _slvImgFail;
        private long _slvImgDoneAt;
        private bool _slvImgBootDone;
        private long _slvImgNextTry;
        private bool _slvImgLoaded;
        private ImgListSnap _imgList;
        private bool _imgListBuilding;
        /// <summary>
        /// A static readonly long with no initializer: it is 0 until a static constructor sets it.
        /// </summary>
        private static readonly long ImgListTtl;
        private static readonly long ImgListDrop;
        /// <summary>
        /// A static volatile set shared by all hosts; swapping the whole set is what the volatile
        /// makes visible.
        /// </summary>
        private static volatile HashSet<string> s_dupBarcodes;
        private int _dupFileQueued;
        private Dictionary<string, string[]> _dupFileCache;
        /// <summary>
        /// ThreadStatic and not initialized, so it is null on each thread until set. Nested calls
        /// on the same thread share one builder and can mix their text.
        /// </summary>
        [ThreadStatic] private static StringBuilder _stkScConflicts;
        private HashSet<string> _scOrphans;
        private long _liveNoteFloor;
        private System.Threading.Timer _syncStateTimer;
        private volatile bool _rbHoldDigest;
        private int _rbSeq;
        private int _rbMismatch;
        private int _rbDiffBuckets;
        private int _rbMismatchStreak;
        private int _rbWideStreak;
        private long _rbLastDoneTicks;
        private long _rbWaitSince;
        private int _rbChecks;
        private long _snapSrcTicks;
        private long _saleUidTicks;
        private int _saleUidTotal;
        /// <summary>
        /// DigestBucketSpan is 1,000, LiveNoteCap 10,000 and LiveNoteResyncTail 2,000.
        /// </summary>
        const int DigestBucketSpan = 1000;
        const int LiveNoteCap = 10000;
        const int LiveNoteResyncTail = 2000;
        /// <summary>
        /// SlaveCatchNewest is 600 and SalesMissingMax is 500.
        /// </summary>
        const int SlaveCatchNewest = 600;
        const int SalesMissingMax = 500;
        private int _slaveCatchRun;
        private int _slvAlignRun;
        private long _winDigestBucketTicks;
        /// <summary>
        /// 4 buckets and 800 rows per round.
        /// </summary>
        const int SlvAlignBucketsPerRound = 4;
        const int SlvAlignRowsPerRound = 800;
        /// <summary>
        /// SlvAlignFirstMs is 60 seconds, SlvAlignEveryMs 180 seconds and SlvAlignMoreMs 30
        /// seconds, all in milliseconds. SlvAlignMaxTries is 2.
        /// </summary>
        const int SlvAlignFirstMs = 60 * 1000, SlvAlignEveryMs = 180 * 1000, SlvAlignMoreMs = 30 * 1000;
        const int SlvAlignMaxTries = 2;
        private int _slvAlignFixed, _slvAlignStockFixed;
        private int _slvMirrorRun;
        /// <summary>
        /// SlvMirFirstMs is 15 seconds and SlvMirTickMs 5 seconds, in milliseconds.
        /// </summary>
        const int SlvMirFirstMs = 15 * 1000, SlvMirTickMs = 5 * 1000;
        /// <summary>
        /// 200,000,000, 450,000,000 and 600,000,000 ticks, which are 20, 45 and 60 seconds.
        /// </summary>
        const long SlvMirUsersEvery = 20L * 10000000L, SlvMirVouchersEvery = 45L * 10000000L, SlvMirSuppliersEvery = 60L * 10000000L;
        private long _slvMirUsersAt, _slvMirVouchersAt, _slvMirSuppliersAt;
        /// <summary>
        /// Doubles: AcPur 2.0, AcLexK 2.0, AcC0 1.5, AcSureConf 0.55 and AcSubConf 0.50.
        /// AcLexExtraK below is 0.15.
        /// </summary>
        const double AcPur = 2.0, AcLexK = 2.0, AcC0 = 1.5, AcSureConf = 0.55, AcSubConf = 0.50;
        const string AcUnassigned = "未分配";
        const double AcLexExtraK = 0.15;
        /// <summary>
        /// Lines are separated by CRLF, and the last line has no trailing CRLF, so splitting on
        /// "\r\n" yields no empty last entry. Each line has a head before "=", with comma-separated
        /// names, a "/" path and "|" alternatives, then space-separated tokens after it. Some heads
        /// lack "/", a later block starts with "+", multiword tokens join with "_", and some tokens
        /// appear on more than one line.
        /// </summary>
        const string AutoClsLexText =
            "文具办公,文具/笔|圆珠笔=BOLI BOLIGRAFO BOLIGRAF LAPIZ LAPICERO LAPICE LLAPIS ROTULADOR RETOLADOR MARCADOR FLUORESCENTE SUBRAYADOR PLUMA PEN PENCIL HIGHLIGHTER MARKER PORTAMINA MINA CERA CERAS 笔 圆珠笔 铅笔 记号笔 荧光笔 中性笔 蜡笔 水彩笔\r\n" +
            "文具办公,文具/本子纸品|本子|日历记事本=CUADERNO LIBRETA AGENDA BLOC BLOCK NOTEBOOK QUADERN LLIBRETA DIARIO 本子 笔记本 记事本 作业本\r\n" +
            "文具办公,文具/文件管理|文件夹=CARPETA ARCHIVADOR CLASIFICADOR DOSSIER FUNDA_PLASTICO SOBRE_PLASTICO PORTADOCUMENTO SEPARADOR FOLDER CARPETA_ANILLA 文件夹 文件袋 档案袋\r\n" +
            "文具办公,文具/胶粘|胶水|胶带贴纸=PEGAMENTO COLA_BLANCA BARRA_PEGAMENTO PATTEX SUPERGLUE GLUE PEGAMEN 胶水 胶棒 万能胶\r\n" +
            "文具办公,文具/办公小件|计算器=CALCULADORA CALCULATOR 计算器\r\n" +
            "文具办公,文具/本子纸品|纸=FOLIO CARTULINA PAPEL_CHARO PAPEL_SEDA CHAROL DIN PAPER CARTOLINA 纸 卡纸 彩纸 打印纸\r\n" +
            "文具办公,文具/办公小件|夹子=CLIP CLIPS PINZA_PAPEL SUJETAPAPEL CHINCHETA 回形针 夹子 图钉 长尾夹\r\n" +
            "学生用品,文具/笔袋|=ESTUCHE PLUMIER PORTATODO 笔袋 笔盒 文具盒\r\n" +
            "文具办公,文具/修正|橡皮=GOMA_BORRAR BORRADOR SACAPUNTA AFILALAPIZ CORRECTOR TIPEX 橡皮 卷笔刀 修正液 修正带\r\n" +
            "文具办公,文具/本子纸品|便利贴=POSTIT NOTAS_ADHESIVA 便利贴 便签\r\n" +
            "文具办公,文具/书籍|书=LIBRO LIBROS COLOREAR CUENTO LLIBRE BOOK 书 图书 绘本\r\n" +
            "文具办公,文具/办公小件|订书机|办公=GRAPADORA GRAPA_OFICINA TALADRADORA_PAPEL PERFORADORA 订书机 订书钉 打孔机\r\n" +
            "学生用品,文具=REGLA ESCUADRA COMPAS TRANSPORTADOR PIZARRA TIZA MALETIN_ESCOLAR ETIQUETA_ESCOLAR FORRO ESTUDIANTE ESCOLAR 尺子 文具 黑板 粉笔 白板\r\n" +
            "餐具杯具,厨房/|碗盘|餐具|杯壶=PLATO PLATOS TAZA TAZON VASO VASOS COPA CUENCO BOL ENSALADERA MUG JARRA_CERVEZA PLAT GOT TASSA 碗 盘 盘子 杯 杯子 马克杯 碟\r\n" +
            "厨房用具,厨房/锅具|=SARTEN OLLA CAZO CAZUELA CACEROLA PAELLERA WOK OLLA_EXPRES PAELLA_HIERRO OLLA_PRESION PAELLA PAN 锅 平底锅 炒锅 汤锅\r\n" +
            "厨房用具,厨房/刀具剪刀|刀具=CUCHILLO CUCHILLA AFILADOR TIJERA_COCINA GANIVET KNIFE 刀 菜刀 水果刀\r\n" +
            "餐具杯具,厨房/刀叉勺|餐具=TENEDOR CUCHARA CUCHARILLA CUBIERTO CUBERTERIA PALILLO_CHINO FORQUILLA CULLERA 勺 勺子 叉 叉子 筷子 餐具\r\n" +
            "厨房用具,厨房/储存保鲜|保鲜盒=FIAMBRERA TARRO TUPPER HERMETICO HERMETIC RECIPIENTE TAPER CONTENEDOR_ALIMENTO 保鲜盒 饭盒 密封罐\r\n" +
            "餐具杯具,厨房/盘子|托盘=BANDEJA SAFATA 托盘\r\n" +
            "厨房用具,厨房/砧板|=TABLA_CORTAR TABLA_COCINA TABLA 砧板 菜板\r\n" +
            "厨房用具,厨房/烘焙|=MOLDE_REPOSTERIA MOLDE_HORNO RODILLO_COCINA MANGA_PASTELERA BOQUILLA 烘焙 模具\r\n" +
            "厨房用具,厨房/厨房纺织|围裙手套=DELANTAL MANOPLA_HORNO GUANTE_HORNO AGAFADOR 围裙 隔热手套\r\n" +
            "厨房用具,厨房=BOTELLA BOTE JARRA COLADOR ESCURRIDOR ESCURREPLATO ESPUMADERA CUCHARON ESPATULA_COCINA ABRELATA SACACORCHO EXPRIMIDOR RALLADOR PELADOR MORTERO ACEITERA VINAGRERA SALERO AZUCARERO SERVILLETERO SANDWICHERA BAYETA ESTROPAJO NEVERA TERMO CAFETERA TETERA HERVIDOR TOSTADORA BATIDORA PICADORA BASCULA_COCINA TEMPORIZADOR SALVAMANTEL MANTEL_INDIVIDUAL CUBITERA EMBUDO PINZA_COCINA FUENTE ASADOR PORTAROLLO_COCINA COCINA KITCHEN AMPOLLA 厨房 水壶 瓶子 漏勺 削皮器 擦丝器 开罐器 调料瓶 保温杯 咖啡壶 茶壶 面包机 搅拌机\r\n" +
            "电工照明,电子/灯具|灯=BOMBILLA LAMPARA LINTERNA FLEXO PLAFON FOCO HALOGENO HALOGEN LED TIRA_LED APLIQUE PORTALAMPARA BOMBETA LLUM LAMP LIGHT 灯 灯泡 台灯 手电筒 吸顶灯 灯带\r\n" +
            "电工照明,电子/电池|=PILA PILAS BATERIA DURACELL VARTA ENERGIZER PANASONIC_PILA ALKALINE ALCALINA BATTERY 电池 碱性电池 纽扣电池\r\n" +
            "手机数码,电子/数据线|线材|充电线=CABLE USB HDMI LIGHTNING TYPE_C MICRO_USB ALARGO CABLE_RED 线 数据线 充电线 网线\r\n" +
            "手机数码,电子/充电器|充电=CARGADOR ADAPTADOR POWERBANK POWER_BANK BATERIA_EXTERNA CHARGER CARREGADOR 充电器 充电宝 适配器 转换头\r\n" +
            "手机数码,电子/耳机|耳机音箱=AURICULAR AURICULARES CASCO_AUDIO HEADPHONE EARPHONE AURICULARS 耳机 耳麦\r\n" +
            "手机数码,电子/音箱|耳机音箱=ALTAVOZ SPEAKER ALTAVEU 音箱 音响 蓝牙音箱\r\n" +
            "手机数码,电子/手机壳膜|手机配件=FUNDA_MOVIL FUNDA_IPHONE FUNDA_SAMSUNG PROTECTOR_PANTALLA CRISTAL_TEMPLADO SOPORTE_MOVIL PALO_SELFIE SELFIE MOVIL IPHONE SAMSUNG XIAOMI 手机壳 手机套 钢化膜 手机支架 自拍杆 手机配件\r\n" +
            "手机数码,电子/电脑配件|鼠标=RATON MOUSE TECLADO KEYBOARD 鼠标 键盘\r\n" +
            "手机数码,电子/存储|内存卡=PENDRIVE PENDRAIVE MEMORIA_USB TARJETA_MEMORIA MICROSD 内存卡 U盘\r\n" +
            "手机数码,电子/小电子|闹钟=DESPERTADOR 闹钟\r\n" +
            "电工照明,电子/插座插排|插排插头|转换插头=REGLETA ENCHUFE ALARGADOR LADRON CLAVIJA INTERRUPTOR ENCHUFE_ADAPTADOR 插座 插排 插头 排插\r\n" +
            "小家电,电子/|小家电=VENTILADOR SECADOR PLANCHA_ROPA MAQUINILLA AFEITADORA DEPILADORA CALEFACTOR HUMIDIFICADOR HUMIFICADOR 风扇 电风扇 吹风机 电熨斗 剃须刀 加湿器\r\n" +
            "手机数码,电子/小电子|收音机=RADIO 收音机\r\n" +
            "手机数码,电子=MANDO MANDO_DISTANCIA ANTENA TELEFONO_FIJO RELOJ_DIGITAL CAMARA TERMOMETRO 遥控器 电子 摄像头 温度计\r\n" +
            "家纺布艺,家纺/毛巾浴巾|毛巾=TOALLA TOALLON ALBORNOZ TOVALLOLA TOWEL 毛巾 浴巾 浴袍\r\n" +
            "家纺布艺,家纺/窗帘|=CORTINA VISILLO ESTOR BARRA_CORTINA ANILLA_CORTINA RIEL CORTINA_DUCHA 窗帘 窗纱 窗帘杆\r\n" +
            "家纺布艺,家纺/地毯地垫|地毯=ALFOMBRA FELPUDO ALFOMBRILLA CATIFA ESTORA RUG CARPET 地毯 地垫 门垫\r\n" +
            "家纺布艺,家纺/床上用品|床品=SABANA FUNDA_NORDICA NORDICO EDREDON COLCHA MANTA COJIN ALMOHADA FUNDA_ALMOHADA PROTECTOR_COLCHON BAJERA LLENCOL COIXI 床单 被套 被子 毯子 枕头 抱枕 靠垫 枕套\r\n" +
            "家纺布艺,家纺/桌布|=MANTEL HULE ESTOVALLES 桌布\r\n" +
            "家纺布艺,家纺=PERCHA CUBRESOFA CUBRE_SOFA FUNDA_SOFA PERCHERO 衣架 沙发巾 沙发套\r\n" +
            "玩具/毛绒|=PELUCHE OSO_PELUCHE PELUIX PLUSH 毛绒 公仔 毛绒玩具\r\n" +
            "玩具/车类|车|车模=COCHE CAMION CARRITO TRACTOR MOTO_JUGUETE AUTOBUS_JUGUETE AVION_JUGUETE TREN_JUGUETE COTXE CAR_TOY 玩具车 车模 汽车\r\n" +
            "玩具/娃娃|=MUNECA MUNECO MUNIECA BARBIE NINOT NINA_JUGUETE DOLL 娃娃 洋娃娃 芭比\r\n" +
            "玩具/球|球类=PELOTA BALON PILOTA BALL 球 足球 篮球\r\n" +
            "玩具/积木拼图|积木=PUZZLE PUZZL ROMPECABEZA BLOQUES CONSTRUCCION TRENCACLOSQUES LEGO 拼图 积木\r\n" +
            "玩具/户外玩具|=POMPA POMPERO COMETA CUBO_PLAYA PALA_PLAYA HINCHABLE FLOTADOR MANGUITO PISCINA_HINCHABLE 泡泡水 风筝 沙滩玩具 游泳圈\r\n" +
            "玩具/枪剑|枪|子弹=PISTOLA METRALLETA ESCOPETA FUSIL_JUGUETE BALAS DARDO 玩具枪 水枪\r\n" +
            "玩具/桌游棋牌|桌游=PARCHIS DOMINO AJEDREZ CARTAS_JUEGO BARAJA BINGO DAMAS 象棋 跳棋 扑克 飞行棋\r\n" +
            "玩具=JUGUETE JUGUETES JUQUETE JOGUINA TOY FIGURA SLIME SQUISHY PLASTILINA_JUGUETE DINOSAURIO DINOSAUR ROBOT PELUCHE_MUSICAL CANTIMPLORA_INFANTIL 玩具 玩偶 恐龙\r\n" +
            "家居装饰,相框/相框|=PORTAFOTO PORTAFOTOS MARCO_FOTO MARCO PORTARRETRATO MARC FRAME 相框 画框 照片框\r\n" +
            "五金工具,五金/手动工具|工具=ALICATE DESTORNILLADOR MARTILLO LLAVE_INGLESA LLAVE_ALLEN LLAVE_FIJA SIERRA SERRUCHO TALADRO BROCA CUTTER FLEXOMETRO METRO_CINTA NIVEL TENAZA LIMA_METAL HERRAMIENTA CAJA_HERRAMIENTA PISTOLA_SILICONA PISTOLA_CALOR TORNAVIS TOOL 工具 钳子 螺丝刀 锤子 扳手 卷尺 钻头 美工刀\r\n" +
            "五金工具,五金/螺丝紧固件|螺丝|螺丝钉=TORNILLO TUERCA ARANDELA CLAVO TACO TIRAFONDO ALCAYATA CARGOL 螺丝 螺母 钉子 膨胀螺丝\r\n" +
            "五金工具,五金/锁具安防|锁具=CANDADO CERRADURA BOMBIN PESTILLO CERROJO CADENADO 锁 挂锁 门锁\r\n" +
            "五金工具,五金/挂钩粘钩|挂钩=GANCHO COLGADOR ALCAYATA_ADHESIVA PERCHA_PARED GANXO HOOK 挂钩 钩子\r\n" +
            "五金工具,五金/胶带胶水|=CINTA_AMERICANA CINTA_AISLANTE CINTA_EMBALAR CINTA_CARROCERO PRECINTO CELO SILICONA_SELLADORA 胶带 绝缘胶带 封箱带\r\n" +
            "五金工具,五金/绳索链条|绳索=CUERDA_NYLON CADENA_METAL BRIDA ABRAZADERA MOSQUETON 绳子 扎带 链条\r\n" +
            "五金工具,五金/水暖|=GRIFO MANGUERA_DUCHA FLEXO_DUCHA SIFON DESATASCADOR LLAVE_PASO 水龙头 水管 疏通器\r\n" +
            "五金工具,五金=BISAGRA TIRADOR POMO ESCALERA IMAN TOPE_PUERTA BURLETE ESTANTE_METALICO 合页 拉手 梯子 磁铁\r\n" +
            "派对生日,生日/生日蜡烛|蜡烛=VELA VELAS VELA_CUMPLEANOS BENGALA_TARTA ESPELMA CANDLE 蜡烛 生日蜡烛\r\n" +
            "派对生日,生日/气球|=GLOBO_CUMPLEANOS GLOBO_NUMERO 生日气球 数字气球\r\n" +
            "派对生日,生日/蛋糕装饰|蛋糕=TOPPER DECORACION_TARTA PLATO_TARTA 蛋糕 蛋糕插件\r\n" +
            "礼品包装,生日/|礼袋礼盒=BOLSA_REGALO CAJA_REGALO PAPEL_REGALO EMBALAJE_REGALO 礼品袋 礼盒 包装纸\r\n" +
            "派对生日,生日=PINATA CUMPLEANOS CUMPLE FELIZ_CUMPLE BIRTHDAY MATASUEGRA PIÑATA FIESTA_INFANTIL 生日 派对\r\n" +
            "派对生日,节日/气球|=GLOBO GLOBOS BALLOON GLOBUS INFLADOR HELIO 气球\r\n" +
            "节日·圣诞,节日季节,节日/其它圣诞|圣诞节|圣诞=NAVIDAD NAVIDENO NADAL CHRISTMAS XMAS 圣诞\r\n" +
            "节日·圣诞,节日季节,节日/圣诞树|圣诞节|圣诞=ARBOL_NAVIDAD 圣诞树\r\n" +
            "节日·圣诞,节日季节,节日/挂饰彩球|圣诞节|圣诞=BOLA_NAVIDAD ESPUMILLON CORONA_NAVIDAD 圣诞球\r\n" +
            "节日·圣诞,节日季节,节日/装饰摆件|圣诞节|圣诞=BELEN PAPA_NOEL PAPANOEL RENO\r\n" +
            "节日·万圣节,节日季节,节日/其它万圣节|万圣节|南瓜节=HALLOWEEN BRUJA VAMPIRO 万圣节\r\n" +
            "节日·万圣节,节日季节,节日/装饰|万圣节|南瓜节=CALABAZA TELARANA FANTASMA 南瓜\r\n" +
            "节日·万圣节,节日季节,节日/恐怖道具|万圣节|南瓜节=CALAVERA ESQUELETO 骷髅\r\n" +
            "节日·狂欢化装,节日季节,节日/服装|狂欢化装=DISFRAZ DISFRESSA COSTUME TUTU 装扮\r\n" +
            "节日·狂欢化装,节日季节,节日/假发面具|狂欢化装=PELUCA ANTIFAZ MASCARA_CARNAVAL 面具 假发\r\n" +
            "节日·狂欢化装,节日季节,节日/配件道具|狂欢化装=GAFA_FIESTA DIADEMA_FIESTA\r\n" +
            "节日·狂欢化装,节日季节,节日/其它化装|狂欢化装=CARNAVAL SERPENTINA CONFETI GUIRNALDA ESPUMILLON BANDERIN FIESTA 节日 彩带 拉花\r\n" +
            "鞋袜,服装/袜子|=CALCETIN CALCETINES CALCETINE PANTY PANTI MEDIA_MUJER LEOTARDO MITJO SOCK 袜子 丝袜 打底袜\r\n" +
            "服装/帽子|=GORRO GORRA SOMBRERO BOINA PASAMONTANA BARRET CAP HAT 帽子 鸭舌帽 毛线帽\r\n" +
            "服装/上衣|=CAMISETA CAMISA BLUSA JERSEY SUDADERA CHAQUETA ABRIGO CHALECO TOP POLO CARDIGAN CAMISETA_TIRANTE SAMARRETA SHIRT 上衣 衬衫 T恤 毛衣 卫衣 外套 夹克\r\n" +
            "服装/裤子|裤裙=PANTALON PANTALONES VAQUERO LEGGING MALLA_DEPORTE BERMUDA SHORT PANTALO 裤子 牛仔裤 短裤 打底裤\r\n" +
            "服装/裙子连衣裙|裙子|裤裙=VESTIDO FALDA FALDILLA DRESS 裙子 连衣裙 半身裙\r\n" +
            "鞋袜,服装/鞋|拖鞋=ZAPATILLA ZAPATO CHANCLA SANDALIA BOTA ALPARGATA ESPARDENYA SABATA SHOE 鞋 拖鞋 运动鞋 凉鞋 靴子\r\n" +
            "箱包旅行,服装/|包|小包|手提包=BOLSO MOCHILA CARTERA MONEDERO RINONERA BANDOLERA NECESER_VIAJE BOLSO_PLAYA MALETA BOSSA MOTXILLA BAG 包 背包 钱包 手提包 斜挎包 腰包 双肩包\r\n" +
            "服装/皮带背带|皮带=CINTURON CORREA_PANTALON CINTURO BELT 皮带 腰带\r\n" +
            "服装/内衣内裤|内衣|内裤=BRAGA BRAGAS SUJETADOR CALZONCILLO BOXER SLIP TANGA CULOTTE 内衣 内裤 文胸 胸罩\r\n" +
            "服装/睡衣家居服|家居服=PIJAMA BATA CAMISON 睡衣 家居服\r\n" +
            "服装/围巾披肩|帽子围巾=BUFANDA FULAR PANUELO_CUELLO GUANTE_LANA BRAGA_CUELLO 围巾 手套\r\n" +
            "服装=PINZA_PELO DIADEMA COLETERO HORQUILLA PASADOR GOMA_PELO CORDON CORDONES PLANTILLA_ZAPATO PARCHE ROPA BABERO 发夹 发箍 头绳 鞋带 鞋垫 衣服\r\n" +
            "宠物用品,宠物/狗用品|狗=PERRO PERROS COLLAR_PERRO CORREA_PERRO ARNES ARNE BOZAL HUESO JUGUETE_PERRO GOS DOG 狗 狗绳 狗粮 狗窝\r\n" +
            "宠物用品,宠物/猫用品|猫=GATO RASCADOR ARENA_GATO ARENERO JUGUETE_GATO GAT CAT 猫 猫砂 猫抓板\r\n" +
            "宠物用品,宠物=MASCOTA CAMA_MASCOTA COMEDERO BEBEDERO TRANSPORTIN JAULA PECERA ACUARIO COLCHONETA_MASCOTA PET 宠物 宠物窝 鱼缸 鸟笼\r\n" +
            "针线缝纫,针线/线|=HILO HILOS LANA OVILLO BOBINA FIL YARN THREAD 线 毛线 缝纫线\r\n" +
            "针线缝纫,针线/针|=AGUJA AGUJAS ALFILER IMPERDIBLE DEDAL AGULLA NEEDLE 针 别针 大头针\r\n" +
            "针线缝纫,针线/缝纫工具|剪刀=TIJERA TIJERAS TISORA SCISSORS 剪刀\r\n" +
            "针线缝纫,针线/纽扣|纽扣拉链=BOTON BOTONES CREMALLERA VELCRO CORCHETE 纽扣 扣子 拉链 魔术贴\r\n" +
            "针线缝纫,针线/织带丝带|织带=CINTA_RASO CINTA_ENCAJE ENCAJE GALON PUNTILLA BIES 花边 织带 丝带\r\n" +
            "针线缝纫,针线=COSTURA COSTURERO METRO_COSTURA CUERDA CORDEL CORDON_ALGODON 针线 针线盒 绳\r\n" +
            "卫浴用品,卫浴/洗护|洗发沐浴|沐浴|洗漱=GEL CHAMPU JABON JABONERA DOSIFICADOR ESPONJA_BANO MANOPLA_BANO ALCACHOFA_DUCHA TELEFONO_DUCHA CORTINA_BANO CEPILLO_DIENTES PASTA_DIENTES DENTIFRICO VASO_BANO ESCOBILLERO PORTARROLLO ESPEJO_BANO BANO BANY SHAMPOO SOAP 沐浴露 洗发水 香皂 肥皂 牙刷 牙膏 浴室 洗漱\r\n" +
            "卫浴用品,卫浴/浴室香氛|除臭=DESODORANTE AMBIENTADOR_BANO 除臭 香体\r\n" +
            "卫浴用品,卫浴/女性护理|卫生巾=COMPRESA TAMPON SALVASLIP 卫生巾\r\n" +
            "清洁用品,卫浴/|清洁工具=ESCOBA FREGONA RECOGEDOR CUBO_FREGONA LIMPIACRISTAL PLUMERO MOPA LEJIA DETERGENTE LIMPIADOR SUAVIZANTE ESCOBILLA LIMPIEZA 扫把 拖把 簸箕 清洁剂 洗衣液 漂白剂\r\n" +
            "卫浴用品,卫浴=CEPILLO NECESER ESMALTE LIMA_UNAS CORTAUNAS PINZA_DEPILAR TOALLITA APOSITO TIRITA PEINE ESPEJO 指甲油 指甲剪 梳子 镜子 化妆包 创可贴\r\n" +
            "收纳整理,塑料/收纳箱|塑料盒|塑料盒子=CUBO CAJA_ORDENACION CAJA_PLASTICO ORGANIZADOR CAJONERA CESTA_ORDENACION CONTENEDOR 收纳盒 收纳箱 塑料盒 储物箱\r\n" +
            "塑料制品,塑料/垃圾桶|=PAPELERA CUBO_BASURA 垃圾桶\r\n" +
            "塑料制品,塑料/盆|=BARRENO BALDE PALANGANA BARREÑO 盆 洗衣盆\r\n" +
            "塑料制品,塑料/凳子椅子|凳椅=TABURETE SILLA_PLASTICO BANQUETA 凳子 椅子\r\n" +
            "塑料制品,塑料=PLASTICO PLASTIC PVC TENDEDERO PINZA_ROPA ZAPATERO 塑料 晾衣架 衣夹 鞋架\r\n" +
            "一次性用品/纸巾|=SERVILLETA PANUELO_PAPEL PAPEL_HIGIENICO ROLLO_COCINA TOALLITA_HUMEDA KLEENEX 纸巾 餐巾纸 卫生纸 湿巾\r\n" +
            "一次性用品/袋子|垃圾袋=BOLSA_BASURA BOLSAS_BASURA 垃圾袋\r\n" +
            "一次性用品/保鲜膜锡纸|保鲜膜袋=FILM PAPEL_ALUMINIO PAPEL_HORNO BOLSA_CONGELAR BOLSA_HERMETICA ALUMINIO 保鲜膜 锡纸 保鲜袋 烘焙纸\r\n" +
            "一次性用品/吸管|=PAJITA CANUTILLO 吸管\r\n" +
            "一次性用品/一次性手套|手套=GUANTE_LATEX GUANTE_NITRILO GUANTE_DESECHABLE 一次性手套\r\n" +
            "一次性用品/一次性餐具|纸杯|塑料杯=PLATO_DESECHABLE VASO_DESECHABLE VASO_PLASTICO CUBIERTO_DESECHABLE PALILLO MONDADIENTE BROCHETA 一次性 纸杯 纸盘 牙签 竹签\r\n" +
            "手工DIY,手工/贴纸|=PEGATINA PEGATINAS STICKER ADHESIVO_DECORATIVO GOMET ADHESIU 贴纸 贴画\r\n" +
            "手工DIY,手工/美术绘画|颜料=PINTURA TEMPERA ACUARELA ACRILICA PINCEL RODILLO_PINTURA PALETA_PINTOR LIENZO CABALLETE PINTOR PAINT 颜料 画笔 画布 水彩 丙烯\r\n" +
            "手工DIY,手工/珠子串珠|珠子粘土=ABALORIO CUENTA ARCILLA PASTA_MODELAR PLASTILINA HAMA 珠子 粘土 橡皮泥\r\n" +
            "手工DIY,手工/钻石画|=PINTURA_DIAMANTE DIAMANTE_PINTURA DIAMOND_PAINTING 钻石画\r\n" +
            "手工DIY,手工/EVA泡沫|EVA=GOMA_EVA EVA FOAMY\r\n" +
            "手工DIY,手工=MANUALIDAD MANUALIDADES PURPURINA GLITTER FIELTRO LENTEJUELA POMPON LIMPIAPIPA OJO_MOVIL MANDALA DIY CRAFT 手工 闪粉 毛毡\r\n" +
            "园艺,园林/花盆|=MACETA MACETERO JARDINERA PLATO_MACETA SALVAPLATO TEST TESTO 花盆 花架\r\n" +
            "家居装饰,园林/仿真花|花=FLOR FLORES RAMO PLANTA_ARTIFICIAL ARTIFICIAL CRISANTEMO ROSA_ARTIFICIAL FLORERO JARRON FLOWER 花 假花 花瓶 绿植\r\n" +
            "清洁用品,园林/杀虫驱蚊|杀虫|驱虫=INSECTICIDA ANTIMOSQUITO MOSQUITERA RAID MATAMOSCAS REPELENTE 杀虫 驱蚊 蚊香 灭蚊\r\n" +
            "园艺,园林/种子土肥|花泥=ABONO SUSTRATO TIERRA SEMILLA COMPO FERTILIZANTE 花泥 营养土 种子 肥料\r\n" +
            "园艺,园林/浇水|园艺工具=REGADERA MANGUERA PULVERIZADOR TIJERA_PODAR RASTRILLO PALA_JARDIN 浇水壶 水管 喷壶\r\n" +
            "园艺,园林=JARDIN CESPED INCIENSO BUDA FUENTE_JARDIN GNOMO ESTATUA PIEDRA_DECORATIVA 园艺 香 熏香 佛像 草坪\r\n" +
            "饰品配饰,流行品/其它首饰|首饰|饰品=COLLAR PULSERA PENDIENTE ANILLO COLGANTE BROCHE TOBILLERA ARRACADA BISUTERIA JEWEL 项链 手链 耳环 戒指 饰品 首饰 胸针\r\n" +
            "饰品配饰,流行品/手表|=RELOJ RELLOTGE WATCH 手表\r\n" +
            "饰品配饰,流行品/钥匙扣|=LLAVERO CLAUER KEYCHAIN 钥匙扣 钥匙链\r\n" +
            "饰品配饰,流行品/眼镜|=GAFA GAFAS ULLERES SUNGLASSES 眼镜 太阳镜\r\n" +
            "美妆个护,流行品/化妆品|美妆=MAQUILLAJE PINTALABIO SOMBRA_OJO BROCHA_MAQUILLAJE ESPONJA_MAQUILLAJE PESTANA_POSTIZA UNA_POSTIZA MAKEUP 化妆 化妆刷 口红 假睫毛 美甲\r\n" +
            "饰品配饰,流行品=ABANICO HUCHA FIGURA_DECORATIVA ADORNO_DECORATIVO 扇子 存钱罐 摆件\r\n" +
            "饰品配饰,雨伞/雨伞雨衣|雨伞=PARAGUA PARAGUAS PARAIGUA UMBRELLA 雨伞 伞\r\n" +
            "收纳整理,篮子/收纳篮=CESTA CESTO CANASTO CISTELLA BASKET 篮子 筐\r\n" +
            "五金工具,五金/油漆粉刷|油漆=AGUARRAS DISOLVENTE DISOLVENTE_UNIVERSAL PINTYPLUS SPRAY_PINTURA PINTURA_SPRAY PINTURA_PLASTICA PINTURA_ESMALTE ESMALTE_SINTETICO IMPRIMACION DECAPANTE 松节油 稀释剂 喷漆 油漆\r\n" +
            "五金工具,五金/胶带胶水|胶带|电工=CINTA_AISLANTE AISLANTE CINTA_ELECTRICA CINTA_ELECTRICISTA 电工胶带 绝缘胶布\r\n" +
            "电工照明,电子/灯泡|灯=HALOGENA HALOGENA_LINEAL BOMBILLA_HALOGENA FLUOR_CONSUMO CONSUMO TUBO_FLUORESCENTE DICROICA 卤素灯 节能灯\r\n" +
            "箱包旅行,箱包,服装/购物袋购物车|购物车=CARRO_COMPRA CARRO_COMPRAR CARRITO_COMPRA BOLSA_CARRO 购物车\r\n" +
            "园艺,园林/花盆=PLATO_MACETA PLATO_MACETERO PLATO_TIESTO PLATILLO_MACETA BAJOMACETA 花盆托盘\r\n" +
            "饰品配饰,雨伞/雨伞雨衣|雨伞=PARAGUA_PLEGABLE PARAGUA_AUTOMATICO PARAGUA_MANUAL PARAGUA_GOLF PARAGUA_MINI 折叠伞 自动伞\r\n" +
            "宠物用品,宠物/卫生清洁|狗用品|狗=BOLSA_PERRO BOLSA_EXCREMENTO RECOGEDOR_EXCREMENTO 拾便袋\r\n" +
            "厨房用具,厨房/冰格冷饮=BOLSA_CUBITERA BOLSA_HIELO CUBITERA 冰格 冰袋\r\n" +
            "五金工具,五金/门窗家具配件=RETENEDOR RETENEDOR_PUERTA SUJETAPUERTA TOPE_PUERTA 门吸 门挡\r\n" +
            "五金工具,五金/挂钩粘钩|挂钩=TIRA_COLGAR CLOGADOR COLGADOR_ADHESIVO 无痕贴\r\n" +
            "五金工具,五金/手动工具|工具=LIMA_MADERA LIMA_HIERRO ESCOFINA\r\n" +
            "家纺布艺,家纺/靠垫抱枕|床上用品|床品=CUADRANTE RELLENO_COJIN RELLENO_ALMOHADA 枕芯\r\n" +
            "家居装饰,居家/镜子=ESPEJO_PUERTA ESPEJO_PIE ESPEJO_PARED ESPEJO_CUERPO 穿衣镜 全身镜\r\n" +
            "烟具打火机/打火机=MECHERO ENCENDEDOR 打火机\r\n" +
            "厨房用具,厨房/厨房小工具=MECHERO_COCINA ENCENDEDOR_COCINA 点火器\r\n" +
            "五金工具,五金/胶带胶水|胶带|电工=CINTA_AISLANTE CINTA_AISLAR\r\n" +
            "箱包旅行,箱包,服装/购物袋购物车|购物车=CARRO_COMPRA CARRITO_COMPRA\r\n" +
            "电工照明,电子/灯泡|灯=HALOGENA HALOGENA_LINEAL\r\n" +
            "五金工具,五金/手动工具|工具=LIMA_MADERA LIMA_HIERRO\r\n" +
            "健康药妆,卫浴/足部护理=LIMA_PIE LIMA_PIES QUITADUREZA PIEDRA_POMEZ 足锉\r\n" +
            "+五金工具,五金/手动工具=SARGENTO HACHA CINCEL LLANA 手动工具 HERRAMIENTA_MANUAL 起子 ALICATE_TENAZA MAZA LLAVE_GRIFA 内六角 LLAVE LLAVE_AJUSTABLE LLAVE_ESTRELLA LLAVE_STILSON LLAVE_TUBO CUTER CUCHILLA_CUTTER 刀片 NAVAJA METRO CINTA_METRICA 水平尺 卷尺水平尺 METRO_NIVEL ARCO_SIERRA REMACHADORA GRAPADORA_TAPICERO 铆钉枪 码钉枪 铆钉枪订枪 REMACHADORA_GRAPADORA CAJA_HERRAMIENDO MALETIN_HERRAMIENTA 工具箱 工具箱套装 CAJA_JUEGO\r\n" +
            "+五金工具,五金/电动工具配件=电动工具配件 HERRAMIENTA_ELECTRICA 水泥钻 ATORNILLADOR 电钻 AMOLADORA PISTOLA_COLA BARRA_SILICONA 胶枪 LIJA DISCO_CORTE DISCO_LIJA 砂纸 DISCO_ABRASIVO DISCO_DESBASTE DISCO_METAL 砂纸磨具 LIJA_DISCO\r\n" +
            "+五金工具,五金/螺丝紧固件=MUELLE 螺丝紧固件 TORNILLERIA_FIJACION PUNTA_ACERO 膨胀 膨胀管 垫片 螺母垫片 TUERCA_ARANDELA\r\n" +
            "+五金工具,五金/挂钩粘钩=VENTOSA ESCARPIA 粘钩 HEMBRILLA CUELGA 挂钩粘钩 GANCHO_COLGADOR\r\n" +
            "+五金工具,五金/锁具安防=锁具安防 CERRADURA_SEGURIDAD 锁芯 BARRA_SEGURIDAD 门锁锁芯 CERRADURA_BOMBIN CAJA_FUERTE HUCHA_SEGURIDAD 保险箱 TIMBRE_PUERTA TIMBRE_INALAMBRICO MIRILLA 门铃 TIMBR\r\n" +
            "+五金工具,五金/门窗家具配件=PROTECTOR_SUELO PROTECTOR_ADH RUEDA 门窗家具配件 HERRAJE_PUERTA MANIJA MANILLA 把手 TIRADOR_POMO TOPE SUJETAPUERTA 门挡 门吸 密封条 防风条 PROTECTOR_ESQUINA 防撞角 防撞 PROTECTOR 纱窗 蚊帐\r\n" +
            "+五金工具,五金/胶带胶水=胶带胶水 CINTA_ADHESIVA CINTA_ADH CINTA_PINTOR AISLANTE 电工胶布 LOCTITE PEGAMENTO_INSTANTANEO 强力胶 GOMAGOM PEGAMENTO_FUERTE SILICONA MASILLA 玻璃胶 AGUAPLAST FIJATODO 硅胶补缝 SILICONA_MASILLA\r\n" +
            "+五金工具,五金/绳索链条=CADENA ALAMBRE TENSOR 铁丝 绳索链条 CUERDA_CADENA\r\n" +
            "+五金工具,五金/油漆粉刷=BARNIZ 油漆粉刷 PINTURA_BROCHA BROCHA RODILLO PINCEL_PINTOR PINCE 油漆刷 滚筒 刷子滚筒 BROCHA_RODILLO PINTURA_SPRAY SPRAY_PINTURA PINTYPLU 喷漆 ESPATULA_PINTOR RASQUETA 刮刀 ESPATULA\r\n" +
            "+五金工具,五金/水暖=TEFLON LATIGUILLO 生料带 软管 TAPON TAPON_FREGADERO QUITA_ATASCO TUBO_BUTANO TUBO_FREGADERA 水暖 FONTANERIA\r\n" +
            "+五金工具,五金/劳保=GUANTE_TRABAJO CHALECO_REFLECTANTE GAFA_PROTECCION TAPON_OIDO 劳保 PROTECCION_LABORAL\r\n" +
            "+电工照明,电子/灯泡=JLR KDE BOMBILLA_LED LED_BOMBILLA LED灯泡 TUBO_FLUORESCENTE TUBO_LED 灯管 节能灯管 CONSUMO_TUBO HALOGENA 卤素 卤素灯\r\n" +
            "+电工照明,电子/灯具=LUZ LUCE 灯具 LAMPARA_MESA FLEXO_LAMPARA LUZ_NOCHE QUITAMIEDO LUZ_SENSOR SENSOR 夜灯 感应灯 夜灯感应灯 LUCE_NOCTURNA TIRA_LUCE TIRA_LUZCE SOLAR LUZ_SOLAR 太阳能 太阳能灯 LUCE_SOLAR GUIRNALDA_LUCE MICROLED CORTINA_LUCE 灯串 装饰灯串\r\n" +
            "+电工照明,电子/手电筒=FRONTAL 头灯\r\n" +
            "+电工照明,电子/插座插排=插座插排 ENCHUFE_REGLETA BASE_MULTIPLE MULTIVIA TOMA ADAPTADOR_ENCHUFE SCHUKO 转换插头 PROLONGADOR 延长线 开关 PROGRAMADOR TEMPORIZADOR_ENCHUFE 定时插座 定时器\r\n" +
            "+电工照明,电子/电线=CABLE_ELECTRICO MANGUERA_ELECTRICA 电线 CANALETA CONECTOR FICHA_EMPALME CABL_ELECTRICO\r\n" +
            "+电工照明,电子/电池=PILA_BATERIA PILA_ALCALINA 碱性 PILA_BOTON PILA_RECARGABLE PILA_RECARGABL 充电电池 CARGADOR_PILA 电池充电器\r\n" +
            "+手机数码,电子/充电器=充电头 CARGADOR_COCHE CARGADOR_MECHERO 车充 CARGADOR_INALAMBRICO 无线充\r\n" +
            "+手机数码,电子/数据线=CABL_USB TYPE Type-C线 CABLE_TIPO IPHONE_CABLE 苹果线 CABLE_LIGHTNING 安卓线 CABLE_MICRO HDMI视频线 CABL_HDMI\r\n" +
            "+手机数码,电子/手机壳膜=手机壳膜 FUNDA_PROTECTOR FUNDA_XIAOMI CARCASA\r\n" +
            "+手机数码,电子/支架自拍=SOPORTE_COCHE PALO_SELF TRIPODE HOLDER ARO_LUZ 支架自拍 SOPORTE_PALO\r\n" +
            "+手机数码,电子/耳机=AUDIO AURICULAR_CABLE 有线耳机 AURICULAR_BLUETOOTH AURICULAR_INALAMBRICO 蓝牙耳机\r\n" +
            "+手机数码,电子/音箱=MICROFONO KARAOKE ALTAVOCE\r\n" +
            "+手机数码,电子/存储=DVD 存储 MEMORIA\r\n" +
            "+手机数码,电子/电脑配件=SOPORTE_PORTATIL 电脑配件 ACCESORIO_ORDENADOR ALFOMBRILLA_RATON 鼠标垫 HUB LECTOR_TARJETA 集线器 HUB_LECTOR\r\n" +
            "+手机数码,电子/电视配件=电视配件 TV_ANTENA MANDO_UNIVERSAL 天线 SOPORTE_TV SOPORTE_TELEVISION SOPORTE_TELECCION 电视支架\r\n" +
            "+手机数码,电子/小电子=小电子 ELECTRONICA TELEFONO 电话 BASCULA_BANO BASCULA_DIGITAL 体重秤 TERMOMETRO_AMBIENTE ESTACION_METEOROLOGICA 温湿度计 TERMOMETRO_HIGROMETRO WEBCAM\r\n" +
            "+手机数码,电子/游戏配件=GAMING CONSOLA 手柄 游戏配件 ACCESORIO_GAMING\r\n" +
            "+小家电,电子,电器/风扇=VETILADOR ABANICO_ELECTRICO VENTILADOR_SOBREMESA VENTILADOR_MESA 台扇 VENTILADOR_PIE 落地扇 VENTILADOR_MANO VENTILADOR_USB 手持风扇\r\n" +
            "+小家电,电子,电器/取暖=ESTUFA BRASERO RADIADOR CALENTADOR 取暖器 暖风机 取暖 CALEFACCION\r\n" +
            "+小家电,电子,电器/个护电器=个护电器 CUIDADO_PERSONAL SECADOR_PELO PLANCHA_PELO RIZADOR ONDULADOR 卷发 直发 卷发直发器 PLANCHA_RIZADOR CORTAPELO MAQUINA_CORTAR 理发器 MAQUINA_PELO CUCHILLA_PELO 剃须理发器 MAQUINA_AFEITAR 脱毛 脱毛器\r\n" +
            "+小家电,电子,电器/厨房电器=厨房电器 ELECTRODOMESTICO_COCINA 电水壶 LICUADORA BATIDORA_PICADORA GOFRERA 三明治机 多士炉 SANDWICHERA_TOSTADORA BASCULA 电子秤 ARROCERA FREIDORA 电饭锅 空气炸锅 ARROCERA_FREIDORA\r\n" +
            "+小家电,电子,电器/熨斗=PLANCHA_VAPOR PLANCHA 熨斗\r\n" +
            "+小家电,电子,电器/加湿香薰机=DIFUSOR_ELECTRICO 加湿香薰机\r\n" +
            "+小家电,电子,电器/驱蚊电器=MATAMOSQUITO RAQUETA_MATAMOSQUITO ANTIMOSQUITO_ELECTRICO 灭蚊灯 电蚊拍 驱蚊电器\r\n" +
            "+厨房用具,厨房/锅具=锅具 OLLA_SARTEN 煎锅 SALTEN SARTE SANTEN OLLA_CACEROLA 奶锅 砂锅 砂锅炖锅 海鲜饭锅 高压锅 TAPA_CRISTAL TAPA_UNIVERSAL 锅盖 TAPA TAPA_SARTEN TAPA_SALTEN TAPA_MICROONDA PLANCHA_ASAR GRILL 烤盘 ASADORA 煎烤盘 PLANCHA_PARRILLA\r\n" +
            "+厨房用具,厨房/刀具剪刀=刀具剪刀 CUCHILLO_TIJERA 磨刀 磨刀器 厨房剪 TACO_CUCHILLO 刀架\r\n" +
            "+厨房用具,厨房/厨房小工具=UTENSILIO 厨房小工具 JAMONERO SOPORTE_JAMONERO PICA_AJO MAQUINA_AJO UTENSILIO_COCINA PALETA_COCINA RASERA 锅铲 汤勺 锅铲汤勺 ESPATULA_CUCHARON MANDOLINA 削皮 刨丝 削皮刨丝 PELADOR_RALLADOR ABREBOTELLA ABRIDOR 开瓶器 开瓶开罐 ABRELATA_SACACORCHO 榨汁 榨汁器 滤网 漏勺滤网 COLADOR_ESCURRIDOR BATIDOR VARILLA 打蛋器 BATIDOR_MANUAL 食物夹 厨房夹 MOLINILLO 研磨 研磨器 MORTERO_MOLINILLO 计时器 TEMPORIZADOR_COCINA JARRA_MEDIDORA CUCHARA_MEDIDORA 量杯 量具 MEDIDOR\r\n" +
            "+厨房用具,厨房/烘焙=REPOSTERIA MOLDE MOLD FLANERA 蛋糕模 RODILLO_AMASAR 擀面杖 BOQUILLA_PASTELERA 裱花 MANGA_BOQUILLA BANDEJA_HORNO 烤盘烤纸 BANDEJA_PAPEL BASE_TARTA BASE_TRARTA BLONDA 蛋糕底 蛋糕底座 BASE_BLONDA\r\n" +
            "+厨房用具,厨房/储存保鲜=储存保鲜 CONSERVACION HERMET TARTERA TUPPER_FIAMBRERA 玻璃罐 ESPECIERO SALSERA 调料 ESPECIERO_ACEITERA PANERA 面包盒 水瓶\r\n" +
            "+厨房用具,厨房/咖啡茶具=咖啡茶具 CAFE_TE 保温壶 FILTRO_CAFE FILTRO_TE 滤网咖啡滤纸 FILTRO\r\n" +
            "+厨房用具,厨房/厨房收纳=厨房收纳 ORGANIZACION_COCINA 沥水架 ESCURRECUBIERTO SOPORTE_ESPECIERO ESTANTE_COCINA 置物架 调料架 ESPECIERO_ESTANTE 纸巾架 PORTARROLLO_COCINA CUBERTERO 刀叉盒 PORTACUBIERTO\r\n" +
            "+厨房用具,厨房/厨房纺织=厨房纺织 TEXTIL_COCINA MANOPLA AGARRADOR MANOPLA_AGARRADOR 隔热垫 PANO_COCINA TRAPO 抹手巾 厨房毛巾\r\n" +
            "+厨房用具,厨房/冰格冷饮=MOLDE_HIELO POLO_MOLDE 冰格 冰格冷饮 HIELO_BEBIDA\r\n" +
            "+厨房用具,厨房/烧烤野餐=BBQ BARBACOA PARRILLA CARBON ENCEND_BBQ PASTILLA_ENCENDIDO 烧烤 烧烤野餐 BARBACOA_PICNIC\r\n" +
            "+餐具杯具,厨房/盘子=PLATO_LLANO 平盘 PLATO_HONDO PLATO_SOPA 深盘 PLATO_POSTRE 甜品盘 BADEJA\r\n" +
            "+餐具杯具,厨房/碗=沙拉碗\r\n" +
            "+餐具杯具,厨房/杯子=VASO_TAZA 玻璃杯 TAZA_MUG 酒杯 啤酒杯 TAZA_CAFE JUEGO_CAFE 咖啡杯 咖啡杯碟\r\n" +
            "+餐具杯具,厨房/刀叉勺=刀叉勺\r\n" +
            "+餐具杯具,厨房/餐桌小物=餐桌小物 ACCESORIO_MESA 餐巾架 POSAVASO 杯垫 INDIVIDUAL 餐垫 VINO DECANTADOR CUBITERA_VINO 酒具 ACCESORIO_VINO\r\n" +
            "+餐具杯具,厨房/儿童餐具=VAJILLA_INFANTIL PLATO_INFANTIL VASO_INFANTIL 儿童餐具\r\n" +
            "+清洁用品,卫浴/扫地拖地=扫地拖地 ESCOBA_FREGONA FREGONA_MOPA CUBO_ESCURRIDOR 拖把桶 PALO_ESCOBA PALO_ALUMINIO PALO 杆子\r\n" +
            "+清洁用品,卫浴/抹布海绵=ESPONJA MICROFIBRA GAMUZA 抹布 海绵 百洁布 ESTROPAJERO ESPOJA 抹布海绵 BAYETA_ESTROPAJO\r\n" +
            "+清洁用品,卫浴/刷子=刷子 CEPILLO_LIMPIEZA 马桶刷 ESCOBILLERA 清洁刷 LIMPIA_CRISTAL 玻璃刮\r\n" +
            "+清洁用品,卫浴/除尘=鸡毛掸 除尘\r\n" +
            "+清洁用品,卫浴/清洁剂=FRIEGASUELO LAVAVAJILLA QUITAMANCHA 洗洁精 QUITA_GRASA QUITAGRASA FREGASUELO SALFUMAN PRODUCTO_LIMPIEZA\r\n" +
            "+清洁用品,卫浴/晾衣架衣夹洗衣用品|洗衣晾晒=洗衣晾晒 LAVADO_TENDIDO PINZA BOLSA_LAVADORA LAVADORA 洗衣袋 CESTO_ROPA CESTA_ROPA CESTA_ROOPA 脏衣篮 洗衣篮 TABLA_PLANCHAR FUNDA_PLANCHA 熨衣板 QUITAPELUSA RODILLO_QUITAPELUSA RODILLO_ADHESIVO 粘毛器 QUITA_PELUSA QUITAPELO QUITAPELUCHA MAQUINA_QUITAPELUSA 除毛球\r\n" +
            "+清洁用品,卫浴/清洁手套=GUANTE 清洁手套 GUANTE_LIMPIEZA\r\n" +
            "+清洁用品,园林,卫浴/杀虫驱蚊=CUCARACHA RATONERA TRAMPA ANTIPOLILLA 老鼠 RATONERO 杀虫驱蚊 INSECTICIDA_ANTIPLAGA\r\n" +
            "+卫浴用品,卫浴/浴室配件=TOALLERO BARRA_TOALLERO 浴室配件 ACCESORIO_BANO 皂盒 DISPENSADOR 皂液器 洗手液瓶 PORTACEPILLO 牙刷杯 VASO_PORTACEPILLO BARRA_DUCHA 浴帘 ALFOMBRA_BANO ALFOMBRA_DUCHA ALFOMBRILLA_BANO 浴室垫 TAPA_WC TAPA_INODORO ASIENTO_WC 马桶盖 马桶垫 TAPA_ELEVADOR ESTANTERIA_DUCHA RINCONERA RINIORERA 浴室置物架 角架\r\n" +
            "+卫浴用品,卫浴/淋浴=淋浴 DUCHA ALCACHOFA 花洒 ALCACHOFA_MANGUERA 浴球 搓澡 GUANTE_DUCHA CEPILLO_DUCHA 浴球搓澡 GORRO_DUCHA 浴帽\r\n" +
            "+卫浴用品,卫浴/洗护=洗护 HIGIENE_PERSONAL GEL_DUCHA GEL_BANO 洗发 洗发沐浴 CHAMPU_GEL HILO_DENTAL 牙刷牙膏 CEPILLO_PASTA\r\n" +
            "+卫浴用品,卫浴/女性护理=女性护理 HIGIENE_FEMENINA\r\n" +
            "+卫浴用品,卫浴/浴室香氛=AMBIENTADOR 空气清新 RECAMBIO_AEROSOL RECAMBIO_SPRAY AEROSOL 浴室香氛\r\n" +
            "+收纳整理,塑料,居家,篮子/收纳箱=CAJA 盒子 CAJA_ALMACENAJE CAJA_TAPA 带盖收纳箱 CAJON APILABLE 抽屉 抽屉柜 CAJA_TELA CUBO_TELA 布艺收纳 CAJA_MADERA 木盒 CAJA_METAL CAJA_LATA LATA 铁盒\r\n" +
            "+收纳整理,篮子,塑料,居家/收纳篮=CESTIDO CAPAZO 收纳篮 CESTA_MIMBRE CESTA_RATTAN CESTA_SEAGRASS CESTA_BAMBU CESTA_BAMBOO CESTA_JUNCO MIMBRE RATTAN SEAGRASS 藤编 藤编篮 CESTA_TELA CESTA_FIELTRO 布篮 CESTA_TAPA 带盖篮\r\n" +
            "+收纳整理,塑料,居家,篮子/置物架鞋架|置物架=ESTANTERIA ESTANTE BALDA REPISA 层架\r\n" +
            "+收纳整理,塑料,居家,篮子/衣物收纳=衣物收纳 ORDENACION_ROPA CAJA_ZAPATO 鞋盒 BOLSA_VACIO 真空袋 FUNDA_ROPA FUNDA_TRAJE 防尘罩 衣物罩 COLGADOR_PUERTA PERCHERO_PUERTA 门后挂\r\n" +
            "+收纳整理,塑料,居家,篮子/收纳盒=ORGANIZER PONGOTODO ORGANIZADOR_ESCRITORIO PORTALAPICE 笔筒 桌面收纳 ORGANIZADOR_MAQUILLAJE 化妆品收纳 SEPARADOR_CAJON 抽屉分隔\r\n" +
            "+收纳整理,塑料,居家,篮子/储物罐=储物罐\r\n" +
            "+塑料制品,塑料/盆=PALANGANA_BARRENO\r\n" +
            "+塑料制品,塑料/凳子椅子=SILLA 凳子椅子 TABURETE_SILLA\r\n" +
            "+塑料制品,塑料/塑料箱筐=CESTA_PLASTICO 塑料箱 塑料筐 塑料箱筐 CAJA_CESTA\r\n" +
            "+塑料制品,塑料/垃圾桶=CONTENEDOR_BASURA CUBO_PEDAL PAPELERA_CUBO\r\n" +
            "+塑料制品,塑料/水桶水罐=GARRAFA BIDON 水桶 水桶水罐 GARRAFA_BIDON\r\n" +
            "+塑料制品,塑料/外卖盒=ENVASE TARRINA 外卖盒 ENVASE_PLASTICO\r\n" +
            "+家纺布艺,家纺/床上用品=床品 床上用品 ROPA_CAMA NORDICA EDREDON_NORDICO PLAID CUBRECOLCHON 床垫 床垫保护\r\n" +
            "+家纺布艺,家纺/毛巾浴巾=毛巾浴巾 TOALLA_BANO ALBORNOCE TOALLA_PLAYA 沙滩巾\r\n" +
            "+家纺布艺,家纺/窗帘=纱帘 STOR 卷帘 BARRA_EXTENSIBLE BARRA_ANILLA CORTINA_PUERTA CORTINA_TIRA 门帘\r\n" +
            "+家纺布艺,家纺/地毯地垫=地毯地垫 PELPUDO ANTIDESLIZANTE 防滑垫\r\n" +
            "+家纺布艺,家纺/桌布=TAPETE\r\n" +
            "+家纺布艺,家纺/靠垫抱枕=FUNDA_COJIN 靠垫抱枕\r\n" +
            "+家纺布艺,家纺/沙发罩=沙发罩\r\n" +
            "+家纺布艺,家纺/椅垫=COJIN_SILLA 椅垫\r\n" +
            "+家居装饰,相框,居家/相框=40x50及以上 MULTIMARCO 多框 多框组合 ALBUM 相册 ALBUME\r\n" +
            "+家居装饰,居家,相框,园林/挂钟=RELOJ_PARED RELOJ_COCINA 挂钟 RELOJE_PARED\r\n" +
            "+家居装饰,园林,居家/花瓶=FROLERO JARRON_FLORERO\r\n" +
            "+家居装饰,园林,居家/仿真花=ROSA ORQUIDEA CAPULLO HORTENSIA 仿真花 FLOR_ARTIFICIAL\r\n" +
            "+家居装饰,居家,相框,园林/摆件=ELEFANTE ADORNO ARENA_DECORATIVA\r\n" +
            "+家居装饰,居家,相框,园林/挂画墙贴=CUADRO VINILO PAPEL_ADH PAPEL_ADHESIVO LAMINA_ADH 挂画 墙贴 挂画墙贴 CUADRO_VINILO\r\n" +
            "+家居装饰,居家,相框,园林/字母装饰=LETRA 字母 字母装饰 LETRA_DECORATIVA\r\n" +
            "+家居装饰,居家,相框,园林/风铃挂饰=ATRAPASUENO CAMPANA_VIENTO 风铃 捕梦网 风铃挂饰 MOVIL_ATRAPASUENO\r\n" +
            "+家居装饰,居家,相框,园林/小家具=MUEBLE MESA 小家具 衣帽架 MUEBL_AUXILIAR\r\n" +
            "+香薰蜡烛,生日,居家/蜡烛=VELA_AROMATICA VELA_PERF VELA_VASO 香薰蜡烛 TEALIGHT VELA_TE 茶蜡 VELON 柱蜡 VELA_LED 电子蜡烛\r\n" +
            "+香薰蜡烛,居家,园林,生日/烛台=PORTAVELA CANDELABRO FAROL 烛台\r\n" +
            "+香薰蜡烛,园林,居家/熏香=PORTAINCIENSO CONO_INCIENSO 线香\r\n" +
            "+香薰蜡烛,居家,园林,生日/香薰扩香=MIKADO DIFUSOR 扩香 ACEITE_AMB ACEITE_AMBIENTADOR QUEMADOR ACEITE_QUEMAR ESOTERICO 香薰扩香 MIKADO_DIFUSOR\r\n" +
            "+香薰蜡烛,居家,园林,生日/精油=ACEITE_ESENCIAL ACEITE_PERFUMADO 精油\r\n" +
            "+香薰蜡烛,居家,园林,生日/香包=SACHET BOLSITA_PERFUMADA LAVANDA 香包 BOLSITA_AROMATICA\r\n" +
            "+文具办公,文具/笔=ESCRITURA BOLIGRAFO_GEL BOLI_GEL 自动铅笔 EDDING PERMANENTE 马克笔 ROTURADOR CARIOCA STABIRO FLUOR PLUMA_ESTILOGRAFICA ESTILOGRAFICA 钢笔\r\n" +
            "+文具办公,文具/本子纸品=本子纸品 CUADERNO_PAPEL CUADERNO_LIBRETA POST_IT NOTA SOBRE SOBR 信封 CALENDARIO CALENDARI 日历 CALENTARIO ANGENDA 日历日程 AGENDA_CALENDARIO ETIQUETA 标签\r\n" +
            "+文具办公,文具/文件管理=文件管理 ARCHIVO FUNDA_SOBR 档案盒 分隔 分隔页\r\n" +
            "+文具办公,文具/办公小件=OFICINA 办公 LUPA TALONARIO PEDIDO 办公小件 MATERIAL_OFICINA GRAPA GRAPADORA_GRAPA TALADRADORA 打孔 打孔器 回形针图钉 CLIP_CHINCHETA CALCULADOR CACULADORA TARJETERO TAJETERO 名片 TARGETERO 名片夹 SELLO TAMPON_TINTA 印章 印章印台 SELLO_TAMPON\r\n" +
            "+文具办公,文具/胶粘=胶粘 ADHESIVO_OFICINA COLA 白胶 CELOFAN_ADH 透明胶 双面胶\r\n" +
            "+文具办公,文具/修正=修正 CORRECCION GOMA 修正液带\r\n" +
            "+文具办公,文具/白板黑板=CORCHO 白板黑板\r\n" +
            "+文具办公,文具/包装快递=包装快递 EMBALAJE CAJA_CARTON CARTON 纸箱 BURBUJA 气泡膜 PLASTICO_BURBUJA CINTA_PRECINTO 封箱胶带\r\n" +
            "+文具办公,文具/书籍=CRUZADA AUTODEFINIDO PASATIEMPO SUDOKU SOPA_LETRA RECORTABL 书籍 COLOREA COLOURING COLORING 涂色 涂色书 LIBRO_COLOREAR 故事书 LIBRO_PEGATINA 贴纸书\r\n" +
            "+学生用品,文具/书包=MOCHILA_ESCOLAR MOCHILA_INFANTIL MOCHIL 书包\r\n" +
            "+学生用品,文具/尺规=尺规 REGLA_GEOMETRIA CARTABON 三角板 ESCUADRA_CARTABON 圆规 COMPASE 量角器\r\n" +
            "+学生用品,文具/包书皮=FORRO_LIBRO 书皮 包书皮\r\n" +
            "+学生用品,文具/彩色笔=彩色笔 彩铅 PLASTIDECOR MANLEY 水粉 水粉颜料\r\n" +
            "+学生用品,文具/儿童水壶=CANTIMPLORA 儿童水壶\r\n" +
            "+学生用品,文具/姓名贴=姓名贴\r\n" +
            "+手工DIY,手工/彩纸卡纸=PAPEL 彩纸卡纸 PAPEL_CARTULINA PAPEL_CRESPON CRESPON 皱纹纸 PAPEL_CREPE 绢纸 PAPEL_CHAROL PAPEL_METALIZADO 镭射纸 PAPEL_KRAFT KRAFT 牛皮纸 FIETRO PAPEL_FIETRO\r\n" +
            "+手工DIY,手工/EVA泡沫=POLIESTIRENO POLIESPAN BOLA_POLIESTIRENO 泡沫 EVA泡沫\r\n" +
            "+手工DIY,手工/美术绘画=美术 美术绘画 BELLA_ARTE BASTIDOR ACRILICO PINTURA_ACRILICA PEGACOLOR 丙烯颜料 PALETA 画架 画架调色盘 CABALLETE_PALETA\r\n" +
            "+手工DIY,手工/贴纸=ADHESIVO\r\n" +
            "+手工DIY,手工/亮片装饰=亮片装饰 PURPURINA_ADORNO 亮粉 PURPULINA POMPOM 毛球 CHENILLA 扭扭棒 LIMPIA_PIPA LIMPIAR_PIPA OJO 活动眼 PALO_MADERA PALITO PALO_MUNUALIDAD ESPIGA 雪糕棍 PALITO_MADERA BOA 羽毛 PLUMA_DECORATIVA\r\n" +
            "+手工DIY,手工/粘土=PLASTILILNA ARCILLA_PLASTILINA\r\n" +
            "+手工DIY,手工/珠子串珠=BOLA_MADERA PERLA LOOM KRAZY_LOOM 珠子串珠\r\n" +
            "+手工DIY,手工/手工工具=PERFORADORA_FORMA TIJERA_ZIGZAG CUTTER_CIRCULAR 手工工具 HERRAMIENTA_MANUALIDAD\r\n" +
            "+手工DIY,手工/木制品=MADERA BASE_MADERA 木片 木制品 MADERA_MANUALIDAD\r\n" +
            "+针线缝纫,针线/针=IMPERDIBL\r\n" +
            "+针线缝纫,针线/织带丝带=CINTA 织带丝带 CINTA_PUNTILLA RASO 缎带 蕾丝 PUNTILLA_ENCAJE GOMA_ELASTICA ELASTICO 松紧带 CINTA_DECORACION CINTA_LINO CINTA_ORGANZA ORGANZA 装饰带 CINTA_DECORATIVA\r\n" +
            "+针线缝纫,针线/布料=布料 TELA LINO_TELA\r\n" +
            "+针线缝纫,针线/毛线编织=GANCHILLO TRICOTAR 钩针 毛线编织 LANA_GANCHILLO\r\n" +
            "+针线缝纫,针线/缝纫工具=缝纫工具 HERRAMIENTA_COSTURA TIJERA_COSTURA TIJERA_MODISTA 裁缝剪 软尺 顶针 KIT_COSTURA\r\n" +
            "+针线缝纫,针线/补丁烫画=补丁 烫画 补丁烫画\r\n" +
            "+玩具/毛绒=OSO\r\n" +
            "+玩具/娃娃=BEBE_MUNECA ROPA_MUNECA CARRITO_MUNECA 娃娃配件 ACCESORIO_MUNECA\r\n" +
            "+玩具/车类=车类 VEHICULO CARRO CAR 小车 COCHE_JUGUETE TELEDIRIGIDO RADIOCONTROL RC 遥控车 COCHE_TELEDIRIGIDO PISTA CIRCUITO 轨道 轨道车 PISTA_CIRCUITO AVION HELICOPTERO 飞机 EXCAVADORA GRUA 卡车 卡车工程车 MOTO 摩托\r\n" +
            "+玩具/积木拼图=积木拼图 CONSTRUCCION_PUZZL BLOQUE_CONSTRUCCION\r\n" +
            "+玩具/益智早教=EDUCATIVO MAGNETICO 益智 益智早教 CUBO_MAGICO CUBE 魔方 PIZARRA_MAGICA 画板\r\n" +
            "+玩具/桌游棋牌=JUEGO_MESA 桌游棋牌 CARTA POKER BARAJA_CARTA OCA 棋类 PARCHI_AJEDREZ 宾果\r\n" +
            "+玩具/枪剑=枪剑 PISTOLA_ESPADA PISTORA PIST FUSIL PISTOLA_AGUA ESPADA SABLE 子弹 BALA_DARDO\r\n" +
            "+玩具/户外玩具=DISCO_VOLADOR FRISBEE 户外玩具 JUEGO_EXTERIOR BUBBLE 泡泡 JUEGO_PLAYA JUGUETE_PLAYA COMBA 跳绳 PEONZA YOYO 陀螺 陀螺溜溜球 PEONZA_YOYO\r\n" +
            "+玩具/球=FUTBALL PELOTA_BALON\r\n" +
            "+玩具/解压玩具=POP_IT ANTIESTR FIDGET 捏捏乐 解压 解压玩具 JUGUETE_ANTIESTR\r\n" +
            "+玩具/卡通人物=SUPERHEROE STITCH SPIDER DISNEY KITTY PAW PRINCESA LABUBU ANIMAL DRAGON 卡通人物 FIGURA_PERSONAJE\r\n" +
            "+玩具/过家家=COCINITA MALETIN_MEDICO SET_BELLEZA CAJA_REGISTRADORA 过家家 JUEGO_SIMBOLICO\r\n" +
            "+玩具/收藏卡=CROMO SUPERTHING SOBRE_CROMO CARTA_FUTBOL 卡牌 足球卡 收藏卡 CROMO_COLECCIONABL\r\n" +
            "+玩具/魔术恶作剧=BROMA MAGIA 恶作剧 魔术恶作剧 BROMA_MAGIA\r\n" +
            "+玩具/学步车滑板=CORREPASILLO PATINETE MONOPATIN TRICICLO 滑板车 MONO_PATIN 学步车滑板 CORREPASILLO_PATINETE\r\n" +
            "+玩具/乐器玩具=GUITARRA TAMBOR XILOFONO FLAUTA 乐器 PANDERETA SILBATO PITO 乐器玩具 INSTRUMENTO_JUGUETE\r\n" +
            "+母婴用品,玩具,服装/喂养=喂养 ALIMENTACION BIBERON 奶瓶 CHUPETE TETINA 奶嘴 围嘴\r\n" +
            "+母婴用品,玩具,服装/护理=TOALLITA_BEBE ORINAL CAMBIADOR 便盆 BANERA 护理 CUIDADO_BEBE\r\n" +
            "+母婴用品,玩具,服装/安全=PROTECTOR_ENCHUFE CIERRE_SEGURIDAD BARRERA 安全 SEGURIDAD_INFANTIL\r\n" +
            "+母婴用品,玩具,服装/婴儿玩具=SONAJERO MORDEDOR MOVIL_CUNA 摇铃 牙胶 婴儿玩具 JUGUETE_BEBE\r\n" +
            "+母婴用品,玩具,服装/婴儿服饰=BODY_BEBE PATUCO ROPA_BEBE 婴儿服 婴儿服饰\r\n" +
            "+派对生日,节日,生日/气球=GLOBO_LATEX 乳胶气球 GLOBO_FOIL GLOBO_METALIZADO GLOBO_HELIO 铝膜气球 INFLADAR BOMBA_GLOBO 打气筒\r\n" +
            "+派对生日,生日,节日/生日蜡烛=VELA_NUMERO BENGALA VELA_CUMPLEANYO\r\n" +
            "+派对生日,生日,节日/蛋糕装饰=蛋糕装饰\r\n" +
            "+派对生日,生日,节日/派对装饰=派对装饰 DECORACION_FIESTA FELIZ_CUMPLEANO 拉旗 BANDERIN_GUIRNALDA CONFETTI 彩带亮片 SERPENTINA_CONFETI CORTINA_FLECO FLECO 背景帘 FAROLILLO NIDO_ABEJA 灯笼 纸灯笼 FAROLILLO_ABANICO\r\n" +
            "+派对生日,生日,节日/派对餐具=PLATO_CARTON VASO_CARTON MANTEL_PLASTICO 派对餐具 VAJILLA_FIESTA\r\n" +
            "+派对生日,生日,节日/派对帽面具=GORRO_FIESTA CORONA_CUMPLEANO 派对帽 派对帽面具 GORRO_ANTIFACE\r\n" +
            "+派对生日,生日,节日/荧光棒=BARRA_LUMINOSA PALO_LUMINOSA PULSERA_LUMINOSA 荧光棒\r\n" +
            "+派对生日,生日,节日/皮纳塔=皮纳塔\r\n" +
            "+节日·圣诞,节日季节,节日/其它圣诞|圣诞节=圣诞节\r\n" +
            "+节日·圣诞,节日季节,节日/圣诞树|圣诞节=ARBOL PINO PUNTA_ESTRELLA PUNTA_ARBOL\r\n" +
            "+节日·圣诞,节日季节,节日/挂饰彩球|圣诞节=CASCABEL CAMPANA BOLA CORONA 花环 ESPUMILLON_NIEVE\r\n" +
            "+节日·圣诞,节日季节,节日/灯饰|圣诞节=LUCE_NAVIDAD 圣诞灯\r\n" +
            "+节日·圣诞,节日季节,节日/装饰摆件|圣诞节=NOEL MUNECO_NIEVE 圣诞老人 MAMA_NOEL 圣诞老人摆件 NACIMIENTO PESEBRE 马槽 NIEVE 拉花雪花\r\n" +
            "+节日·圣诞,节日季节,节日/圣诞服饰|圣诞节=CALCETIN_NAVIDAD BOTA_NAVIDAD 圣诞袜\r\n" +
            "+节日·其它,节日季节,节日/新年三王节=NOCHEVIEJA ANO_NUEVO REYE 新年 新年三王节 NOCHEVIEJA_REYE\r\n" +
            "+节日·万圣节,节日季节,节日/恐怖道具|万圣节=HORROR DEVIL\r\n" +
            "+节日·万圣节,节日季节,节日/装饰|万圣节=TELA_ARANA MURCIELAGO\r\n" +
            "+节日·狂欢化装,节日季节,节日/其它化装|狂欢化装=PIRATA POLICIA 化装 ANGEL PAYASO 狂欢化装\r\n" +
            "+节日·狂欢化装,节日季节,节日/服装|狂欢化装=CARNAVAL_DISFRACE\r\n" +
            "+节日·狂欢化装,节日季节,节日/假发面具|狂欢化装=MASCARA\r\n" +
            "+节日·狂欢化装,节日季节,节日/帽子|狂欢化装=CASCO_VIKINGO CASCO_CABALLERO\r\n" +
            "+节日·狂欢化装,节日季节,节日/配件道具|狂欢化装=CAPA\r\n" +
            "+节日·其它,节日季节,节日/情人节=SAN_VALENTIN CORAZON LOVE 情人节\r\n" +
            "+节日·其它,节日季节,节日/复活节|复活节圣周=PASCUA MONA CONEJO 复活节 复活节圣周 PASCUA_SEMANA\r\n" +
            "+节日·其它,节日季节,节日/其它节日|圣约翰节=SAN_JUAN VERBENA 圣约翰 圣约翰节\r\n" +
            "+节日·其它,节日季节,节日/球迷国庆|国庆足球=BANDERA BANDERA_ESPANA 国旗 国庆足球 FIESTA_NACIONAL\r\n" +
            "+节日·其它,节日季节,节日/其它节日|诸圣节=TODO_SANTO 诸圣节\r\n" +
            "+节日·其它,节日季节,节日/母亲节父亲节=DIA_MADRE DIA_PADRE MAMA PAPA 母亲节 母亲节父亲节\r\n" +
            "+礼品包装,生日/礼品袋=BOLSA\r\n" +
            "+礼品包装,生日/包装纸=ROLLO_PAPEL ROLLO_REGALO\r\n" +
            "+礼品包装,生日/蝴蝶结=LAZO 蝴蝶结\r\n" +
            "+礼品包装,生日/贺卡=TARJETA_FELICITACION POSTAL TARJETA 贺卡 TARJETA_POSTAL\r\n" +
            "+礼品包装,生日/玻璃纸=CELOFAN 玻璃纸\r\n" +
            "+礼品包装,生日/礼品摆件=RECUERDO SOUVENIR BOLA_AGUA BOLA_NIEVE CAJA_MUSICA 礼品 礼品摆件 REGALO_RECUERDO\r\n" +
            "+美妆个护,流行品,卫浴/化妆品=化妆品 TATUAJE LABIAL LABIO BRILLO_LABIO 口红唇彩 PALETA_SOMBRA 眼影 MASCARA_PESTANA RIMEL EYELINER DELINEADOR 睫毛膏 睫毛膏眼线 MASCARA_DELINEADOR BASE_MAQUILLAJE POLVO CORRECTOR_OJERA 粉底 BASE_POLVO\r\n" +
            "+美妆个护,卫浴,流行品/美甲修甲|美甲=UNA CEPILLO_UNA LIMA 指甲锉 ALICATE_UNA UNA_POSTIZA 假指甲\r\n" +
            "+美妆个护,流行品,卫浴/梳子美发工具|美发工具=RULO 美发工具 PELUQUERIA CEPILLO_PELO COMA COMA_PELO PEIN_CEPILLO LACA TINTE ESPUMA_PELO 发胶 发胶染发 LACA_TINTE\r\n" +
            "+美妆个护,流行品,卫浴/睫毛眉毛=PESTANA CEJA PINZA_CEJA 睫毛眉毛 PESTANA_CEJA\r\n" +
            "+美妆个护,卫浴,流行品/护肤=MASCARILLA_FACIAL DESMAQUILLANTE DISCO_DESMAQUILLANTE 护肤 面膜 CEPILLO_FACIAL CUIDADO_FACIAL\r\n" +
            "+美妆个护,卫浴,流行品/剃须=CUCHILLA_AFEITAR MAQUINILLA_AFEITAR ESPUMA_AFEITAR 剃须 CUCHILLA_RECAMBIO AFEITADO\r\n" +
            "+美妆个护,流行品,卫浴/香水=PERFUME COLONIA 香水 PERFUME_COLONIA\r\n" +
            "+美妆个护,流行品,卫浴/化妆镜=ESPEJO_MAQUILLAJE ESPEJO_AUMENTO 化妆镜\r\n" +
            "+健康药妆,卫浴/口罩=MASCARILLA QUIRURGICA 口罩\r\n" +
            "+健康药妆,卫浴/药盒=PASTILLERO 药盒\r\n" +
            "+健康药妆,卫浴/急救包扎=VENDA BOTIQUIN ESPARADRAPO AGUA_OXIGENADA ALCOHOL 急救包扎 BOTIQUIN_VENDA\r\n" +
            "+健康药妆,卫浴/护具=FAJA RODILLERA MUNEQUERA CODERA 护膝 护腰 PROTECTOR_TOBILLO PROTECTOR_CODO PROTECTOR_RODILLA BASTON OREJERA BACK_SUPPORT 护具 ORTOPEDIA_SOPORTE\r\n" +
            "+健康药妆,卫浴/足部护理=PLANTILLA SEPARADOR_DEDO CALLICIDA 足贴 QUITA_DUREZA 足部护理 CUIDADO_PIE\r\n" +
            "+健康药妆,卫浴/保暖贴热水袋=CALIENTAMANO BOLSA_AGUA 热水袋 暖宝宝 保暖贴热水袋 CALIENTAMANO_BOLSA\r\n" +
            "+健康药妆,卫浴/体温血压=TENSIOMETRO 体温计 体温血压 TERMOMETRO_CLINICO\r\n" +
            "+饰品配饰,流行品,雨伞/其它首饰|首饰=JOYERIA_BISUTERIA ARETE BRAZALETE\r\n" +
            "+饰品配饰,流行品,雨伞/其它发饰|发饰=发饰 ACCESORIO_PELO HORQUILLA_PINZA SCRUNCHIE 发圈 BANDA_PELO\r\n" +
            "+饰品配饰,流行品,雨伞/手表=RELOJ_PULSERA RELOJE\r\n" +
            "+饰品配饰,流行品,雨伞/眼镜=GAFA_SOL GAFA_LEER GAFA_LECTURA GAFA_PRESBICIA 老花镜 FUNDA_GAFA CORDON_GAFA 眼镜盒 眼镜盒链 FUNDA_CORDON\r\n" +
            "+饰品配饰,流行品,雨伞/钱包=BILLETERA CARTERA_MONEDERO\r\n" +
            "+饰品配饰,流行品,雨伞/首饰盒=JOYERO 首饰盒\r\n" +
            "+服装/上衣=CAMISETA_TOP\r\n" +
            "+服装/裤子=MALLA\r\n" +
            "+服装/裙子连衣裙=裙子连衣裙 FALDA_VESTIDO\r\n" +
            "+服装/外套卫衣=CHANDAL CHUBASQUERO CHUABASQUERO 雨衣 MONO 外套卫衣 CHAQUETA_SUDADERA\r\n" +
            "+服装/内衣内裤=内衣内裤 ROPA_INTERIOR 女士内裤 男内裤 男士内裤 CALZONCILLO_BOXER BSUJETADOR CSUJETADOR CAMISETA_INTERIOR 打底 打底衫 FAJA_REDUCTORA BODY 塑身 塑身衣\r\n" +
            "+服装/睡衣家居服=睡衣家居服 PIJAMA_BATA\r\n" +
            "+服装/泳衣=BIKINI BANADOR 泳衣 BANADOR_BIKINI\r\n" +
            "+服装/童装=ROPA_INFANTIL CONJUNTO_INFANTIL 童装\r\n" +
            "+服装/帽子=GORRA_SOMBRERO\r\n" +
            "+服装/围巾披肩=PANUELO PONCHO PASHMINA CORBATA TURBANTE BANDANA 围巾披肩 BUFANDA_PANUELO\r\n" +
            "+服装/手套=GUANTE_TACTIL GUANTE_ABRIGO\r\n" +
            "+服装/皮带背带=TIRANTE 皮带背带 CINTURON_TIRANTE\r\n" +
            "+鞋袜,服装/袜子=TOBILLERO PINKY CALCETIN_INVISIBLE 船袜 CALCETIN_INVISIBL CALCETIN_SPORT CALCETIN_DEPORTE 运动袜 CALCETIN_DEPORTIVO CALCETIN_ANTIDESLIZANTE 防滑袜 CALCETIN_INFANTIL CALCETIN_NINO 儿童袜\r\n" +
            "+鞋袜,服装/丝袜连裤袜=MEDIA 丝袜连裤袜 MEDIA_PANTY\r\n" +
            "+鞋袜,服装/拖鞋=PANTUFLA ZAPATILLA_CASA\r\n" +
            "+鞋袜,服装/鞋=BOTA_AGUA CANGREJERA CALZADO\r\n" +
            "+鞋袜,服装/鞋配件=鞋配件 ACCESORIO_CALZADO BETUN 鞋油 鞋油鞋刷 BETUN_CEPILLO HORMA CALZADOR 鞋拔 鞋撑 HORMA_CALZADOR\r\n" +
            "+箱包旅行,箱包,服装/女包=女包\r\n" +
            "+箱包旅行,箱包,服装/背包=MOCHILLA MUCHILLA\r\n" +
            "+箱包旅行,箱包,服装/行李箱=TROLLEY 行李箱 皮箱\r\n" +
            "+箱包旅行,箱包,服装/旅行包运动包=BOLSA_VIAJE BOLSA_DEPORTE BOLSA_SPORT BOLSO_VIAJE 旅行包 旅行包运动包\r\n" +
            "+箱包旅行,箱包,服装/腰包斜挎=RINIONERA 腰包斜挎 RINONERA_BANDOLERA\r\n" +
            "+箱包旅行,箱包,服装/购物袋购物车=BOLSA_COMPRA CARRO_COMPRA BOLSA_TELA BOLSA_RAFIA BOLSA_PLEGABLE CARRO_VERDURA 购物袋 CARRO_COMBRA 购物袋购物车 BOLSA_CARRO\r\n" +
            "+箱包旅行,箱包,服装/保温包=BOLSA_TERMICA BOLSA_ISOTERMICA PORTA_ALIMENTO 保温包\r\n" +
            "+箱包旅行,箱包,服装/化妆包=NESECER\r\n" +
            "+箱包旅行,箱包,服装/旅行配件=VIAJE 旅行 旅行配件 ACCESORIO_VIAJE COJIN_VIAJE ALMOHADA_VIAJE COJIN_CERVICAL 颈枕 BOTE_VIAJE BOTELLA_VIAJE 分装瓶 ETIQUETA_MALETA CORREA_MALETA 行李牌 行李牌行李带 ETIQUETA_CORREA BASCULA_MALETA 行李秤 ANTIFAZ_DORMIR 眼罩 眼罩耳塞 ANTIFACE_DORMIR\r\n" +
            "+运动户外,玩具/健身=ESTERILLA MANCUERNA BANDA_ELASTICA YOGA GIMNASIO 瑜伽 哑铃 健身 FITNESS\r\n" +
            "+运动户外,玩具/球拍运动=RAQUETA PALA_PADEL PING_PONG BADMINTON VOLANTE 球拍 球拍运动 RAQUETA_DEPORTE\r\n" +
            "+运动户外,玩具/拳击=BOXEO GUANTE_BOXEO SACO_BOXEO 拳击\r\n" +
            "+运动户外,玩具/游泳=GAFA_NATACION GORRO_PISCINA GAFA_BUCEO TUBO_BUCEO ALETA 泳镜 游泳 NATACION\r\n" +
            "+运动户外,玩具/水上充气=COLCHONETA PISCINA 充气 BOMBA_AIRE BOMBA_PEDAL BOMBA 水上充气 HINCHABL_AGUA\r\n" +
            "+运动户外,玩具/沙滩露营=PLAYA CAMPING 沙滩 沙滩露营 PLAYA_CAMPING SOMBRILLA 遮阳伞 SILLA_PLAYA SILLA_PLEGABLE 沙滩椅 TIENDA_CAMPANA 帐篷 MANTA_PICNIC ESTERILLA_PLAYA 野餐垫 冰包 ACUMULADOR 冰包冰桶 NEVERA_PORTATIL\r\n" +
            "+运动户外,玩具/自行车配件=BICICLETA BICI TIMBRE 自行车 自行车配件 ACCESORIO_BICICLETA\r\n" +
            "+运动户外,玩具/钓鱼=PESCA CANA_PESCAR ANZUELO 钓鱼\r\n" +
            "+运动户外,玩具/运动水壶=BOTELLA_DEPORTE BIDON_DEPORTE 运动水壶 BOTELLA_DEPORTIVA\r\n" +
            "+汽车用品,电子/车载充电支架=车载 车载充电支架 CARGA_SOPORTE\r\n" +
            "+汽车用品,电子/车载香薰=AMBIENTADOR_COCHE 车载香薰\r\n" +
            "+汽车用品,电子/洗车清洁=ESPONJA_COCHE GAMUZA_COCHE LIMPIA_COCHE 洗车 LIMPIA_SALPICADERO 洗车清洁 LIMPIEZA_COCHE\r\n" +
            "+汽车用品,电子/遮阳挡=PARASOL 遮阳挡 PARASOL_COCHE\r\n" +
            "+汽车用品,电子/座椅配件=FUNDA_ASIENTO COJIN_ASIENTO ALFOMBRILLA_COCHE 座垫 座椅配件\r\n" +
            "+汽车用品,电子/应急工具=TRIANGULO_EMERGENCIA PINZA_BATERIA CHALECO_COCHE 应急 PROTECTOR_PARKING 应急工具 EMERGENCIA\r\n" +
            "+汽车用品,电子/车标挂饰=COLGANTE_COCHE ORGANIZADOR_COCHE 车挂 车标挂饰 ACCESORIO_INTERIOR\r\n" +
            "+宠物用品,宠物/狗用品=PEERO 狗用品 CORREA CORREAN 牵引绳 项圈 项圈牵引 COLLAR_CORREA ROPA_PERRO ABRIGO_PERRO 狗衣服 BOLSA_EXCREMENTO BOLSA_PERRO 拾便袋 狗玩具\r\n" +
            "+宠物用品,宠物/猫用品=猫用品 猫砂盆 CANA_GATO 逗猫棒\r\n" +
            "+宠物用品,宠物/食具=食盆 食具 COMEDERO_BEBEDERO\r\n" +
            "+宠物用品,宠物/窝垫=CAMA_PERRO CAMA_GATO 窝垫 CAMA_COLCHONETA\r\n" +
            "+宠物用品,宠物/卫生清洁=EMPAPADOR CEPILLO_MASCOTA 尿垫 卫生清洁 HIGIENE_MASCOTA\r\n" +
            "+宠物用品,宠物/鸟鱼小宠=鸟鱼小宠 PAJARO_PECE\r\n" +
            "+宠物用品,宠物/外出包=宠物包 外出包\r\n" +
            "+园艺,园林/花盆=MACETA_PLASTICO 塑料花盆 MACETA_CERAMICA 陶瓷花盆 MACETA_COLGANTE 吊盆 SOPORTE_MACETA MACETERO_SOPORTE 种植槽 花盆托\r\n" +
            "+园艺,园林/园艺工具=PALA AZADA 铲子 园艺工具 HERRAMIENTA_JARDIN\r\n" +
            "+园艺,园林/浇水=浇水 RIEGO 洒水壶 PISTOLA_RIEGO ASPERSOR 喷枪\r\n" +
            "+园艺,园林/种子土肥=种子土肥 SEMILLA_SUSTRATO\r\n" +
            "+园艺,园林/人造草围栏=VALLA CANIZO MALLA_SOMBREO 围栏 人造草围栏 CESPED_ARTIFICIAL\r\n" +
            "+园艺,园林/花园装饰=MOLINILLO_VIENTO PIEDRA 花园摆件 花园装饰 DECORACION_JARDIN\r\n" +
            "+园艺,园林/支架=TUTOR CANA_BAMBU PALO_BAMBU BAMBU 支架\r\n" +
            "+一次性用品/一次性餐具=PLATO_PLASTICO CUBIERTO_PLASTICO TENEDOR_PLASTICO 一次性餐具 塑料杯 VAJILLA_DESECHABLE\r\n" +
            "+一次性用品/保鲜膜锡纸=PAPEL_FILM 保鲜膜锡纸 FILM_PAPEL\r\n" +
            "+一次性用品/袋子=袋子 BASURA BOLSA_ZIP BOLSA_PLASTICO BOLSA_CAMISETA 塑料袋\r\n" +
            "+一次性用品/纸巾=PAPEL_TOALLITA PAPEL_COCINA 厨房纸 面巾纸\r\n" +
            "+一次性用品/一次性手套=GUANTE_VINILO GUANTE_DESECHABL\r\n" +
            "+一次性用品/牙签竹签=PINCHO 牙签竹签 PALILLO_BROCHETA\r\n" +
            "+一次性用品/锡纸盘=BANDEJA_ALUMINIO 锡纸盘\r\n" +
            "+一次性用品/遮盖膜=PLASTICO_PROTECTOR LONA 遮雨布 遮盖膜\r\n" +
            "+食品饮料/糖果=CARAMELO CHUCHE GOMINOLA PIRULETA CHICLE 糖果 GOLOSINA_CARAMELO\r\n" +
            "+食品饮料/巧克力=CHOCOLATE 巧克力\r\n" +
            "+食品饮料/零食=PATATA_FRITA GALLETA SNACK 零食 SNACK_GALLETA\r\n" +
            "+食品饮料/饮料=REFRESCO ZUMO AGUA_MINERAL BEBIDA 饮料\r\n" +
            "+食品饮料/亚洲食品=FIDEO RAMEN SALSA_SOJA 方便面 亚洲食品 COMIDA_ASIATICA\r\n" +
            "+食品饮料/咖啡茶=CAFE_MOLIDO INFUSION CAPSULA 咖啡 咖啡茶 CAFE_INFUSION\r\n" +
            "+烟具打火机/打火机=MECHERO QBAK ENCENDEDOR ENCEND 打火机 MECHERO_DESECHABLE 普通打火机 MECHERO_DESECHABL MECHERO_ANTIVIENTO SOPLETE 防风打火机 MECHERO_USB MECHERO_ELECTRICO USB打火机 ENCENDEDOR_COCINA 点火枪\r\n" +
            "+烟具打火机/烟灰缸=CENICERO 烟灰缸\r\n" +
            "+烟具打火机/卷烟纸滤嘴=PAPEL_LIAR 卷烟纸 卷烟纸滤嘴\r\n" +
            "+烟具打火机/烟斗烟盒=PITILLERA 烟盒 烟斗 PIPA PIPA_TABACO 烟斗烟盒 PIPA_PITILLERA\r\n" +
            "+烟具打火机/研磨器=GRINDER PICADORA_TABACO\r\n" +
            "+烟具打火机/打火机气=GAS_MECHERO GAS 打火机气\r\n" +
            "+烟具打火机/火柴=CERILLA 火柴";
        /// <summary>
        /// One entry per CRLF-separated line, with no trailing CRLF after the last one. Alternative
        /// spellings of one entry are separated by "|", so a line "A B|AB" lists two forms of the
        /// same name.
        /// </summary>
        const string AutoClsBrandText =
            "BIC\r\nPILOT\r\nSTAEDTLER\r\nFABER CASTELL|FABER\r\nMILAN\r\nMAPED\r\nPRITT\r\nUHU\r\nPATTEX\r\nLOCTITE\r\n" +
            "CEYS\r\nSUPERTITE\r\nTIPEX|TIPP EX\r\nSTABILO\r\nEDDING\r\nCARIOCA\r\nGIOTTO\r\nJOVI\r\nALPINO\r\nPLASTIDECOR\r\n" +
            "OXFORD\r\nLIDERPAPEL\r\nPAPERMATE|PAPER MATE\r\nUNIBALL|UNI BALL\r\nSCHNEIDER\r\nPOST IT\r\nDURACELL\r\nENERGIZER\r\nVARTA\r\nPANASONIC\r\n" +
            "PHILIPS\r\nOSRAM\r\nSAMSUNG\r\nXIAOMI\r\nAPPLE\r\nHUAWEI\r\nSONY\r\nJBL\r\nTOSHIBA\r\nKODAK\r\n" +
            "MAXELL\r\nCASIO\r\nCITIZEN\r\nLOTUS\r\nNIVEA\r\nCOLGATE\r\nGILLETTE\r\nDOVE\r\nPALMOLIVE\r\nSANEX\r\n" +
            "REXONA\r\nAXE\r\nWILKINSON\r\nOLAY\r\nGARNIER\r\nJOHNSONS|JOHNSON\r\nCARRERA\r\nDISNEY|DISNEP\r\nMARVEL\r\nSPIDERMAN|SPIDER MAN\r\n" +
            "MINNIE\r\nMICKEY\r\nFROZEN\r\nPOKEMON\r\nPAW PATROL|PATRULLA CANINA\r\nHELLO KITTY|KITTY\r\nSTITCH\r\nBARBIE\r\nLEGO\r\nPLAYMOBIL\r\n" +
            "HOT WHEELS|HOTWHEELS\r\nNERF\r\nCARS\r\nPEPPA PIG|PEPPA|PEPPAPIG\r\nBLUEY\r\nSONIC\r\nSUPER MARIO|SUPERMARIO|MARIO BROS\r\nBATMAN\r\nSUPERMAN\r\nAVENGERS|AVENGER\r\n" +
            "STAR WARS\r\nHARRY POTTER\r\nMINIONS|MINION\r\nDORAEMON\r\nNARUTO\r\nDRAGON BALL\r\nLOL SURPRISE|LOL\r\nPRINCESAS DISNEY\r\nSQUISHMALLOWS\r\nBARCELONA|FCB|BARCA\r\n" +
            "REAL MADRID\r\nATLETICO MADRID\r\nRAID\r\nKH 7|KH7\r\nSCOTCH BRITE\r\nSCOTCH\r\nTESA\r\nVILEDA\r\nFAIRY\r\nAJAX\r\n" +
            "BOSCH\r\nSTANLEY\r\nBLACK DECKER|BLACK AND DECKER\r\nTRAMONTINA\r\nPYREX\r\nTEFAL\r\nMONIX\r\nQUTTIN\r\nIBILI\r\nBERGNER\r\n" +
            "TATAY\r\nARTIX\r\nBULLYLAND\r\nAGUAPLAST\r\nBEISSIER\r\nMONTANA\r\nBRUGUER\r\nAMALFI\r\nQBAK\r\nGOMAGOM\r\n" +
            "KRAZY\r\nHAMA\r\nCRAYOLA\r\nPLAY DOH|PLAYDOH\r\nVTECH\r\nCHICCO\r\nFISHER PRICE\r\nCLEMENTONI\r\nEDUCA\r\nDJECO\r\n" +
            "GOULA\r\nSMOBY\r\nFALOMIR\r\nZIPPO\r\nCLIPPER\r\nMAGEFESA\r\nJATA\r\nTAURUS\r\nORBEGOZO\r\nUFESA\r\n" +
            "CECOTEC\r\nGRUNKEL\r\nDELONGHI\r\nROWENTA\r\nMOULINEX\r\nBRAUN\r\nREMINGTON\r\nPHILCO\r\nNOKIA\r\nMOTOROLA\r\n" +
            "LENOVO\r\nLOGITECH\r\nTPLINK|TP LINK\r\nSANDISK\r\nKINGSTON\r\nVERBATIM\r\nCAMELION\r\nKONIG\r\nEUROLITE\r\nLEDVANCE\r\n" +
            "SUPERLUX";
        private AcModel _acModel;
        private System.Threading.Timer _acDropTimer;
        /// <summary>
        /// Static fields shared by all hosts. _acStaticLock is the static lock beside them.
        /// </summary>
        private static AcLex _acLex;
        private static List<AcBrand> _acBrands;
        private static readonly object _acStaticLock = new object();
        /// <summary>
        /// A HashSet&lt;string&gt; with no comparer uses the default, case-sensitive comparer. The
        /// entries are uppercase, so a token must be uppercased before lookup or "led" will not
        /// match "LED".
        /// </summary>
        static readonly HashSet<string> AcStop = new HashSet<string> {
            "PET","EVA","TPR","ABS","PVC","PP","SPA","UV","LED","USB","GEL","BRILLO","INFANTIL",
            "MADERA","PLASTICO","METAL","TELA","PELUCHE","FOAM","VELA","CRISTAL","GOMA",
            "SURTIDO","SURTIDA","VARIADO","MIX","ASSORTED","ASST","UNI","XXL",
            "DE","PARA","DEL","CON","ZVARNESE" };
        /// <summary>
        /// 22 colour words, uppercase and matched case-sensitively like AcStop.
        /// </summary>
        static readonly HashSet<string> AcColors = new HashSet<string> { "NEGRO","BLANCO","ROJO","VERDE","AZUL","AMARILLO","ROSA","ORO","PLATA","NARANJA",
            "MORADO","LILA","MARRON","VIOLETA","TURQUESA","CELESTE","GRIS","FUCSIA","GRANATE","BEIGE","MULTICOLOR","DORADO" };
        /// <summary>
        /// Nine size tokens, including the single letters S, M, L and T. "XXL" is also in AcStop.
        /// </summary>
        static readonly HashSet<string> AcSizeW = new HashSet<string> { "XS","S","M","L","XL","2XL","3XL","XXL","T" };
        private Dictionary<string, int> _acBrandCache;
        private List<string> _acBrandNames;

        private AiCatModel _aiModel;
        private long _aiLoadMs;
        private System.Threading.Timer _aiDropTimer;
        private AiJob _aiJob;
        /// <summary>
        /// AiSureConf is 0.95 and AiMidConf 0.8.
        /// </summary>
        const double AiSureConf = 0.95, AiMidConf = 0.8;
        /// <summary>
        /// 600 × 10,000,000 = 6,000,000,000 ticks, which is 10 minutes; FeedBusyTicks is
        /// 600,000,000 (1 minute).
        /// </summary>
        const long FeedIdleTicks = 600L * 10000000L;
        const long FeedBusyTicks = 60L * 10000000L;
        /// <summary>
        /// A kernel Semaphore with initial and maximum count 3, static and shared by all hosts.
        /// Unlike the SemaphoreSlim above, releasing past 3 throws SemaphoreFullException. Each
        /// successful WaitOne needs one Release.
        /// </summary>
        private static readonly Semaphore UpdServeGate = new Semaphore(3, 3);

        private long _updInfoAt;
        private int _updManualReq;
        private int _feedManualReq;
        private int _feedRunning;
        private long _feedDone, _feedTotal;
        /// <summary>
        /// Matches "SYSTEM_ERROR" followed by an ASCII colon or a full-width "：", optional
        /// whitespace, then a digit and any digits, dots and commas. "SYSTEM_ERROR： 1.234,5"
        /// captures "1.234,5", and "SYSTEM_ERROR:12." captures "12." with the dot. \d also matches
        /// non-ASCII Unicode digits.
        /// </summary>
        static readonly Regex SysErrRx = new Regex(@"SYSTEM_ERROR[:：]\s*([\d][\d\.,]*)", RegexOptions.Compiled);

        private Dictionary<string, QxStkHit> _qxStk;
        private long _qxStkTicks;
        private int _qxStkBusy;
        private volatile QxS30Snap _qxS30;
        private int _qxS30Busy;
        private long _qxS30KickTicks;
        private List<string> _dfInv;
        private long _dfInvTicks;
        private List<string> _dfVal;
        private long _dfValTicks;
        /// <summary>
        /// QxMaxAsk is 60, QxWaitFirstMs 1,500 ms and DocFindCap 20.
        /// </summary>
        private const int QxMaxAsk = 60;
        private const int QxWaitFirstMs = 1500;
        private const int DocFindCap = 20;
        /// <summary>
        /// At most 20 orders and 20 pushes per round.
        /// </summary>
        private const int WsMaxOrdersPerRound = 20;
        private const int WsMaxPushPerRound = 20;
        /// <summary>
        /// 600,000 ms, which is 10 minutes.
        /// </summary>
        const long WsMapRefreshMs = 600000;
        /// <summary>
        /// Two platform keys compared as exact strings.
        /// </summary>
        static readonly string[] WsPlats = { "shopify", "woo" };
        internal const string ShopifyDefaultApiVer = "2026-10";
        /// <summary>
        /// WsUnmatchedCap is 500. WsMaxBusyDeferMs is 5,000 ms.
        /// </summary>
        const int WsUnmatchedCap = 500;
        const long WsMaxBusyDeferMs = 5000;
        /// <summary>
        /// GraphQL selection syntax: field names separated by spaces, with nested selections in
        /// braces. It is a fragment to place inside a query, not a whole query, so its braces must
        /// stay balanced.
        /// </summary>
        const string ShopifyLineFields = "id name sku quantity currentQuantity variant{ id sku barcode } originalUnitPriceSet{ shopMoney{ amount } }";
        static readonly byte[] WsEntropy = System.Text.Encoding.UTF8.GetBytes("huasopos-ws-v1");
        private Dictionary<string, object> _wsCfg;
        private Dictionary<string, object> _wsState;
        private Dictionary<string, object> _wsSeen;
        private int _wsStarted;
        private long _wsLastSaleId;
        /// <summary>
        /// Seven meta key names, some with a leading underscore; if scanned in array order, the
        /// first key found wins.
        /// </summary>
        static readonly string[] WooBarcodeMeta = { "_wc_barcode", "wc_barcode", "barcode", "_barcode", "_alg_ean", "_sku_barcode", "epc" };
        private Dictionary<string, object> _wsLic;
        private long _wsLicCheckAt;
        private bool _wsLicAllowCache;
        /// <summary>
        /// 3 × 10,000,000 = 30,000,000 ticks, which is 3 seconds.
        /// </summary>
        const long TamperBusyTicks = 3L * 10000000L;

        private int _licRemoteBusy;
        private long _licRemoteAt;
        private bool _licRemoteKeyPending;
        private List<LicDevRow> _licDevRows;
        private int _licDevBusy;
        private long _licDevAt;
        private int _licDevAgain;
        private System.Threading.Timer _licDevAgainTimer;
        private long _licDevCloudAt;
        private long _licDevBadAt;
        private long _licDevMachineAt;
        private List<LicDirRow> _licDirRows;
        private long _licDirBadAt;
        private int _licDirAgain;
        private int _licDirTries;
        private System.Threading.Timer _licDirTimer;
        private VfsState _vfs;
        private string _vfsStartText;
        /// <summary>
        /// Computed once, when the type is initialized, by calling VfsReadTestOffset. A later
        /// change to what that method reads has no effect in the running process.
        /// </summary>
        static readonly long VfsTestOffsetMs = VfsReadTestOffset();
        private VfsSnap _vfsSnap;
        private int _vfsSnapTick, _vfsAliveTick;
        private int _vfsLocalPending;
        private long _vfsLocalOldest;
        private int _vfsRefreshing;
        private long _vfsLegalSeq;
        private long _vfsLegalNextFetch;
        /// <summary>
        /// A volatile int, readable across threads without a lock. A read-modify-write on it still
        /// needs Interlocked.
        /// </summary>
        private volatile int _vfsGw;
        private int _vfsGwFails;
        private long _vfsLastOkAt, _vfsOldestAt, _vfsLastErrAt, _vfsUnsentSince;
        /// <summary>
        /// The stored and posted supermarket config, {"rev":N,"cfg":{...}}: group 1 is the rev
        /// (missing or empty reads as 0), group 2 the cfg object as it stands.
        /// </summary>
        static readonly Regex SmCfgBody = new Regex(@"^\{\s*(?:""rev""\s*:\s*(\d*)\s*,\s*)?""cfg""\s*:\s*(\{.*\})\s*\}$", RegexOptions.Singleline);

        private bool _clawLoaded;
        private long _clawRev;
        private Dictionary<string, object> _clawCfg;
        private List<object> _clawMachines;
        private Dictionary<string, object> _clawLoc;
        private Dictionary<string, object> _clawSeq;
        private List<Dictionary<string, object>> _clawDocs;
        private List<Dictionary<string, object>> _clawLed;
        private Dictionary<string, Dictionary<string, object>> _clawDocByUid;
        private HashSet<string> _clawLedUids;

        private bool _foodLoaded;
        private long _foodRev, _foodSeq;
        private Dictionary<string, object> _foodLayout;
        private List<Dictionary<string, object>> _foodTabs;
        private HashSet<string> _foodUids;
        private Dictionary<string, object> _foodCfg;
        /// <summary>
        /// A static lock, so all hosts take turns on it.
        /// </summary>
        private static readonly object _foodDirectLock = new object();
        private Dictionary<string, object> _foodDishes;
        private Dictionary<string, object> _barCfg;
        private List<string> _barUids;
        /// <summary>
        /// Five config key names compared as exact strings.
        /// </summary>
        static readonly string[] BarCfgKeys = { "payPast", "payAdd", "payMsg", "cfgSeq", "cfgBy" };

        private Dictionary<string, object> _fqCfg;
        private List<Dictionary<string, object>> _fqInbox;
        private Thread _fqThread;
        private long _fqOkMs;
        private HashSet<string> _fqImgHave;
        /// <summary>
        /// A static int shared by all hosts. Incrementing it from two threads without
        /// Interlocked.Increment can lose a step.
        /// </summary>
        private static int _food11Seq;

        private List<ProdLite> _gapDistinctList;
        private int _gapDistinctN;
        private long _gapDistinctAt;
        /// <summary>
        /// Eleven key names compared as exact strings.
        /// </summary>
        static readonly string[] LiveMergeDropKeys = { "ticket", "print", "promo", "slip", "fk", "dn", "notes", "lines", "inv", "support", "servir" };
    }
}
