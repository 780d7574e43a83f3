using System;
using System.Collections.Generic;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Office-POS: state on disk (office-pos.json) ----
        sealed class OfficePosState
        {
            public string Code = "", Company = "", ShopName = "", DeviceId = "";
            public string PosCode = "", PosCodeEnc = "", PosCodeFromEnc = "";
            /// <summary>
            /// PosCodeBad is set when PosCodeEnc exists but cannot be decrypted on this PC.
            /// ReadFailed marks a state built from a failed read; WriteOfficePos never saves it.
            /// </summary>
            public bool PosCodeBad, ReadFailed;
            public string DoneDay = "", CloseAt = "", LastError = "", LastUpload = "", StockSig = "";
            public long LastTry;
            /// <summary>Day (yyyy-MM-dd) → signature of what was last uploaded for it.</summary>
            public Dictionary<string, string> Sent = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        // ---- Office-POS: aggregates of one day ----
        sealed class OffAgg
        {
            public string Kind = "";
            public int Till;
            public ShopTicketSync.DayCashSum Pay = OffNewSum();
            public double Items, Disc;
            public int DiscN;
            public double RefCash, RefCard, RefBizum, RefVoucher;
            public double UsedVoucher;
            public int UsedVoucherN;
            /// <summary>Cash a PC till handed to the host (wh_cash_host=1).</summary>
            public double CashToHost;
            public int NCashToHost;
        }
        sealed class OffProd
        {
            public string Id = "", Bc = "";
            public double Qty, Amt;
            public int Lines;
        }
        sealed class OffDay
        {
            public string Ymd = "";
            /// <summary>Sig and ObjN describe the sales.json objects the day was built from.</summary>
            public ulong Sig;
            public int ObjN;
            public HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal);
            public OffAgg All = new OffAgg();
            public Dictionary<string, OffAgg> Dev = new Dictionary<string, OffAgg>(StringComparer.Ordinal);
            public Dictionary<string, OffAgg> User = new Dictionary<string, OffAgg>(StringComparer.Ordinal);
            public Dictionary<string, OffProd> Prods = new Dictionary<string, OffProd>(StringComparer.Ordinal);
            /// <summary>VAT rate → {base, tax} in cents; null until a sale could be broken down.</summary>
            public Dictionary<int, long[]> IvaMx;
            public double TaxSale, TaxRet;
            public double[] HourAmt = new double[24];
            public int[] HourN = new int[24];
            public int WebN;
            public double WebRev, WebRefund;
        }
        sealed class OffGroup
        {
            public string Key = "", Name = "";
            public double Qty, Rev, Cost;
        }
        sealed class OffCtx
        {
            public Dictionary<string, ProdLite> ProdOf = new Dictionary<string, ProdLite>(StringComparer.Ordinal);
            public InsSupInfo Sup;
            public string Sup00Name = "";
            /// <summary>Day → {amount, count} of invoices and of vouchers.</summary>
            public Dictionary<string, double[]> InvByDay = new Dictionary<string, double[]>(StringComparer.Ordinal);
            public Dictionary<string, double[]> VouByDay = new Dictionary<string, double[]>(StringComparer.Ordinal);
            public double IvaRate = 21;
            public string SelfId = "";
            public Dictionary<string, string> Ips = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> Terms = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>Device → {kind, till number, name}.</summary>
            public Dictionary<string, string[]> Tills = new Dictionary<string, string[]>(StringComparer.Ordinal);
            public Dictionary<string, string> UserNames = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        // ---- Office document inbox (office-inbox) ----
        sealed class OffinItem
        {
            public string Id = "", File = "", Name = "", Mime = "", Subj = "";
            public string From = "", FromAddr = "", FromAlias = "", ByName = "";
            public long Size, At;
            public bool Auto, Acked, Gone;
            public string ClaimBy = "", ClaimDev = "", ClaimKind = "", ClaimName = "";
            public int ClaimTill;
            public long ClaimAt;
            public string DoneBy = "", DoneDev = "", DoneKind = "", DoneName = "", DoneSup = "";
            public int DoneTill, DoneN;
            public long DoneAt;
            public string SkipBy = "", SkipDev = "", SkipKind = "", SkipName = "", SkipWhy = "";
            public int SkipTill;
            public long SkipAt;
            /// <summary>Done as reported by the office server.</summary>
            public long SrvDoneAt;
            public int SrvDoneN;
            public string SrvDoneSup = "";
            /// <summary>Supplier the office guessed for the document, with its confidence.</summary>
            public string OffSupName = "", OffSupFrom = "";
            public double OffSupConf;
        }
        /// <summary>Sender address or alias → supplier code chosen on a till.</summary>
        sealed class OffinMap
        {
            public string Code = "", Name = "", By = "", Dev = "";
            public long At;
        }

        private readonly object _officeLock = new object();
        private readonly object _officePushLock = new object();
        private readonly AutoResetEvent _officeWake = new AutoResetEvent(false);
        /// <summary>1 until the office loop's first pass, which must not fire slots already past.</summary>
        private int _officeBoot = 1;
        private int _officeCloseMin = OfficeCloseMinutes(OfficeDefaultCloseAt);
        private string _officeSlotDay = "";
        /// <summary>Slots (minutes) pushed on _officeSlotDay; also the lock of both fields.</summary>
        private readonly HashSet<string> _officeSlotsDone = new HashSet<string>(StringComparer.Ordinal);
        private string _office15Sig = "";
        private string _officeErrNow = "";
        private string _officeLogLast = "";
        private string _officeDecryptLogged = "";
        private readonly Dictionary<string, OffDay> _offDays = new Dictionary<string, OffDay>(StringComparer.Ordinal);

        private readonly object _offinLock = new object();
        private readonly AutoResetEvent _offinWake = new AutoResetEvent(false);
        private string _offinErr = "";
        private string _offinLogLast = "";
        private string _offinVer = "";
    }
}
