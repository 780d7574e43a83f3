/*
 * Declares the small mutable record types nested inside HttpHost. Most are plain field bags, and
 * their initializers set the defaults a fresh instance carries: empty strings rather than null,
 * and sometimes -1 or true where 0 or false would be ambiguous. A few hold logic: derived
 * read-only properties, a permission check, a builder for one localized category row in JSON, and
 * a reference-identity comparer that keys the search index's slot map. None of the types has
 * static state. Where a type holds a dictionary, its comparer decides whether keys that differ
 * only in letter case merge or stay apart.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using EncU = System.Text.UTF8Encoding;
using ConvMin = System.Convert;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// On starts false while OffSent starts true, so a freshly created instance reads as off
        /// with OffSent already set. The three text stamps default to empty strings, so they can be
        /// compared or concatenated without null checks.
        /// </summary>
        sealed class KbUpCfg
        {
            public bool On;
            public string AgreedAt = "";
            public string AgreedBy = "";
            public string OffAt = "";
            public bool OffSent = true;
        }
        /// <summary>
        /// All three counters are 64-bit, so values past the int range fit. A new instance starts
        /// at zero with an empty Head.
        /// </summary>
        sealed class KbUpPos
        {
            public long Off;
            public long Lines;
            public long Sent;
            public string Head = "";
        }
        /// <summary>
        /// Key is a stored field, not computed from Kind and the id, so code that changes either
        /// must set Key again, or the diff lookup that matches on Key will miss or mismatch the
        /// item.
        /// </summary>
        sealed class PaItem
        {
            public string Key = "";          // Kind + "\t" + rid（PaWatch 的差量比對 key）
            public string Kind = "";         // sale | worth | barcode
            public string Id = "", Uid = "";
            public string Barcode = "", Name = "";
            public double OldPrice = 0;
            public double NewPrice = 0;
            public double OldCost = 0;
            public double NewCost = 0;
            public double Markup = 0;        // 售價 ÷ 成本，改動後
            public bool Auto = false;        // worth 自動改的
            public string At = "";
            public string Reason = "";
            public string Src = "";
        }
        // 剛印出的標籤價（PaPrintHand）
        sealed class PaHandPrint
        {
            public double Price = 0;
            public long Ticks = 0;
        }
        // 自動改價開關，預設關
        sealed class AmCfg
        {
            public bool On = false;
            public double MinW = 2;
            public double MaxW = 4;
            public string OnAt = "";
            public string LastRunAt = "";
            public string LastTryAt = "";
        }
        /// <summary>
        /// OMin/OMax sit beside NMin/NMax so one row carries both value pairs. OHas is needed
        /// because 0 is also an ordinary double, so the O values alone cannot show whether they
        /// were ever set.
        /// </summary>
        sealed class AmRow
        {
            public int Id = 0;
            public double OMin = 0, OMax = 0;
            public bool OHas = false;          // 改價前沒設 →復原時別憑空填 0
            public double NMin = 0, NMax = 0;
            public double Week = 0;
            public int Pack = 0;
            public string Bc = "", Name = "";
        }
        /// <summary>
        /// Undone, UndoneAt, UndoneN and UndoSkip start false, empty, zero and zero, so a newly
        /// created run reads as not undone until those fields are filled.
        /// </summary>
        sealed class AmRun
        {
            public string Id = "";
            public string At = "";
            public int N = 0;
            public int Seen = 0;
            public long Ms = 0;
            public bool Undone = false;
            public string UndoneAt = "";
            public int UndoneN = 0;
            public int UndoSkip = 0;
        }
        /// <summary>
        /// Days starts null rather than as an empty array, so any reader must test for null before
        /// indexing or taking its length.
        /// </summary>
        sealed class AmAcc
        {
            public double Net = 0;
            public double Lw = 0, Lm = 0;
            public double W1 = 0, W0 = 0;
            public float[] Days = null;
            public string First = "";
        }
        sealed class AmWin
        {
            public string Start = "", LwFrom = "", LwTo = "", LmFrom = "", LmTo = "",
                W1From = "", W0From = "", W0To = "";
        }
        /// <summary>
        /// W starts null. This holder never opens, flushes or disposes the StreamWriter, so whoever
        /// assigns W must close it. N is a separate counter that nothing here ties to writes on W.
        /// </summary>
        sealed class AmRepWriter
        {
            public System.IO.StreamWriter W = null;
            public int N = 0;
        }
        /// <summary>
        /// SMin and SMax use -1 for an unset side, so a real price of 0 stays distinguishable. CHas
        /// plays the same role for CMin/CMax, whose defaults are 0.
        /// </summary>
        sealed class AmRepRow
        {
            public int Id = 0;
            public string St = "";             // 動作：cut | up | fair
            public string C1 = "", C2 = "";
            public double SMin = -1, SMax = -1;               // -1＝那側沒設
            public int Pack = 0;
            public double Lw = 0, Lm = 0, Week = 0, W1 = 0, W0 = 0;
            public double CMin = 0, CMax = 0;
            public bool CHas = false;
            // 兩週內趨勢％（(W1-W0)/W0×100）
            public double Trend
            {
                // W0 = 50 and W1 = 60 gives (60 - 50) / 50 × 100 = 20. With W0 at 0 and W1 = 5
                // there is no base to divide by, so 999 is returned as a stand-out figure. When
                // both are 0 the result is 0. A negative W0 also takes the non-division branch.
                get { return W0 > 0 ? (W1 - W0) / W0 * 100.0 : (W1 > 0 ? 999 : 0); }
            }
            public string Bc = "", Name = "";
        }
        /// <summary>
        /// Rows and ById are two separate collections. Adding a row to Rows does not put it in
        /// ById, so code that fills one must fill the other to keep lookups by Id consistent with
        /// the list.
        /// </summary>
        sealed class AmRepCache
        {
            public string RunId = "", At = "", LwFrom = "", LwTo = "", LmFrom = "", LmTo = "";
            public double MinW = 0, MaxW = 0;
            public List<AmRepRow> Rows = new List<AmRepRow>();
            public Dictionary<int, AmRepRow> ById = new Dictionary<int, AmRepRow>();
        }
        sealed class JoinTry
        {
            public string Ip = "", Dev = "", Kind = "";
            public int Fails;
            public long LastMs, LockUntilMs;
        }
        sealed class DevKey
        {
            public string Hash = "", Dev = "", Kind = "", Term = "",
                          Ip = "", Created = "", PushTok = "";
            public long SeenTicks;
        }
        sealed class UserSess
        {
            public string User = "";
            public string Dev = "";
            public long ExpTicks;
        }
        sealed class LiveKeyIndex
        {
            // key = act(sale|uidqty) + "\t" + file + "\t" + stamp → 原始 n（保留原大小寫，
            // 回填用；比較一律大小寫不分）
            public readonly Dictionary<string, string> ByKey =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Dirty starts true, so a new index reports itself dirty until some code clears the
            /// flag.
            /// </summary>
            public bool Dirty = true;
        }
        /// <summary>
        /// Uid has no initializer and starts null, unlike most text fields in these types. Code
        /// reading it must handle null.
        /// </summary>
        sealed class SaleDiskPos
        {
            public string Uid;
            public long FromEnd;
            public int Len = 0;
        }
        // 銷售查詢的月份摘要（BuildSaleMonthsBg 用）
        sealed class ObMonthAcc { public int N = 0, Kinds = 0; public double Pcs = 0, Cost = 0; }
        // 庫存異動記錄（mm.jsonl）
        sealed class MmRec
        {
            /// <summary>
            /// A record counts as undone exactly when UndoAt is non-empty. UndoAt defaults to "",
            /// so new records are not undone. If UndoAt were ever set to null, reading Undone would
            /// throw a NullReferenceException.
            /// </summary>
            public bool Undone { get { return UndoAt.Length > 0; } }
            public string Uid = "", At = "", Day = "", Bc = "", Name = "", NameZh = "",
                Unit = "u", Reason = "", Note = "", User = "", Src = "desk",
                Dev = "", DevName = "", Cat = "", Code = "",
                UndoAt = "", UndoBy = "", UndoUid = "";
            public long Pid = 0;
            public double Qty = 0, Cost = 0, Price = 0, Before = 0, After = 0,
                UndoBefore = 0, UndoAfter = 0;           // 撤銷那一筆自己的前後數
            public bool Wh = false;
        }
        // 報表誰看
        sealed class MmWho
        {
            public string User = "", Src = "desk", Dev = "";
            /// <summary>
            /// All six flags start false, so a new instance has every option off until each is set
            /// explicitly.
            /// </summary>
            public bool Hh = false, All = false, Rec = false, Rpt = false, Cost = false, Pdf = false;
        }
        /// <summary>
        /// Reasons uses an ordinal, case-sensitive comparer, so two reason texts that differ only
        /// in letter case are counted under separate keys.
        /// </summary>
        sealed class MmAgg
        {
            public string Key = "";
            public bool Kg = false;
            public int N = 0;
            public long Pid = 0;
            public double Qty = 0, KgQty = 0, UQty = 0, Amt = 0;
            public string Name = "", NameZh = "", Bc = "", Cat = "";
            // 原因計次
            public Dictionary<string, int> Reasons = new Dictionary<string, int>(StringComparer.Ordinal);
        }
        sealed class MmLine
        {
            public MmRec R = null;
            public long Pid = 0;
            public double Qty = 0, Cost = 0;
            public bool Kg = false;
            public string ObNo = "";
            public string ObAt = "", ObBy = "", ObDev = "";
            public string Bc = "", Name = "", NameZh = "", Cat = "";
        }
        sealed class ProdLiteSnap
        {
            public int Id = 0;
            public double Stock = 0, Cost = 0, Price = 0, Wh = 0;
            public bool Kg = false;
            public string Bc = "", Name = "", NameZh = "", Cat = "", Code = "";
        }
        // 其他母機保留中單（PC 導覽列「保留中」徽章）
        sealed class HeldStkFile { public List<string> Holds = new List<string>(); public List<string> Gone = new List<string>(); }
        /// <summary>
        /// At is a DateTime here, while the neighbouring keep record stores At as a long. Code
        /// moving values between the two must convert explicitly.
        /// </summary>
        sealed class HeldStkClaimRec { public string Hold; public string Dev; public DateTime At; }
        sealed class HeldStkKeepRec { public string Uid = "", Dev = "", Hold = ""; public long At = 0; }
        /// <summary>
        /// Barcodes and Prices are separate lists that pair up by position. Any insert or removal
        /// in one must be mirrored at the same index in the other, or every later price shifts onto
        /// the wrong barcode.
        /// </summary>
        sealed class PromoSheet
        {
            public bool On;
            public double Min;                 // 滿金額（0＝不限）
            public bool List;                  // 名單模式
            public int Limit;                  // 名單上限筆數
            public bool Member;                // 會員專屬
            public string Code = "";
            public string Web = "";
            public string From = "", Until = "";
            public bool Qr = true;             // 印 QR
            public string Note = "";
            public List<string> Barcodes = new List<string>();   // 撿的商品編號
            public List<double> Prices = new List<double>();     // 對應的當下售價
            public List<PromoCat> Cats = new List<PromoCat>();
            public List<string> Grps = new List<string>();
            public List<PromoCat> Groups = new List<PromoCat>();
        }
        /// <summary>
        /// Pct is a double that defaults to 0. It is rounded to two decimals only when a row is
        /// rendered by OfferWebCatNames.Row.
        /// </summary>
        sealed class PromoCat { public string Cat = "", Sub = ""; public double Pct; }
        sealed class PromoSlip
        {
            public bool Used;
            public string Code = "", Sheet = "", From = "", Until = "", At = "", Sale = "";
        }
        // 消費券門檻
        sealed class ValeTier
        {
            public double Min;       // 最低消費
            public double Amount;    // 折抵金額
        }
        /// <summary>
        /// Holds the same barcode, price, group and category collections as PromoSheet without its
        /// limit and print settings. The same positional pairing rule applies to Barcodes and
        /// Prices.
        /// </summary>
        sealed class OfferWebSnap
        {
            public bool Member;
            public string Web = "", From = "", Until = "";
            public List<string> Barcodes = new List<string>();
            public List<double> Prices = new List<double>();
            public List<string> Grps = new List<string>();
            public List<PromoCat> Cats = new List<PromoCat>();
            public List<PromoCat> Groups = new List<PromoCat>();
        }
        /// <summary>
        /// Map keys are a category and a subcategory joined by a tab, with the subcategory empty
        /// for a category-level entry. Each value array must hold at least three names, because Row
        /// reads indexes 0, 1 and 2 and a shorter array throws IndexOutOfRangeException.
        /// </summary>
        sealed class OfferWebCatNames
        {
            public readonly Dictionary<string, string[]> Map = new Dictionary<string, string[]>(StringComparer.Ordinal);
            /// <summary>
            /// Null arguments are turned into empty strings before the key is built, so Get(null,
            /// null) looks up the key "\t". A missing key returns null instead of throwing, which
            /// lets Row fall back with ??.
            /// </summary>
            string[] Get(string cat, string sub)
            {
                string[] v;
                return Map.TryGetValue((cat ?? "") + "\t" + (sub ?? ""), out v) ? v : null;
            }
            /// <summary>
            /// Builds one JSON object with zh, es and ca names plus pct rounded to two places. For
            /// example, cat "A" and sub "B" with no map entries give "A · B" for all three
            /// languages, and pct 12.3456 becomes 12.35. OfferJsonStr, Cut, ProdCodeMaxLen and
            /// NumInv are called without an instance, so they must be static members of HttpHost.
            /// </summary>
            public string Row(string cat, string sub, double pct)
            {
                cat = cat ?? ""; sub = sub ?? "";
                // The unassigned category name skips the map and uses a fixed three-language
                // triple. Any other category missing from the map repeats its own raw name in all
                // three slots.
                var c = cat == "未分配" ? new[] { "未分配", "Sin categoría", "Sense categoria" } : (Get(cat, "") ?? new[] { cat, cat, cat });
                string n0 = c[0], e0 = c[1], s0 = c[2];
                // An empty subcategory leaves only the category names. Otherwise the subcategory's
                // names are appended to each language with " · " between them, again falling back
                // to the raw subcategory text when no map entry exists.
                if (sub.Length > 0)
                {
                    var ss = Get(cat, sub) ?? new[] { sub, sub, sub };
                    n0 += " · " + ss[0]; e0 += " · " + ss[1]; s0 += " · " + ss[2];
                }
                return "{\"zh\":" + OfferJsonStr(Cut(n0, ProdCodeMaxLen)) + ",\"es\":" + OfferJsonStr(Cut(e0, ProdCodeMaxLen))
                    + ",\"ca\":" + OfferJsonStr(Cut(s0, ProdCodeMaxLen)) + ",\"pct\":" + NumInv(Math.Round(pct, 2)) + "}";
            }
        }
        sealed class WebPosUser
        {
            public string Name = "";
            public bool Owner;
            public bool Remote;
            public double MaxDisc;
            public readonly Dictionary<string, bool> F = new Dictionary<string, bool>(StringComparer.Ordinal);
            /// <summary>
            /// Owner short-circuits to true for every key. For anyone else, a key must be present
            /// in F and set to true. A missing key counts as denied, and keys match
            /// case-sensitively.
            /// </summary>
            public bool Can(string k)
            {
                if (Owner) return true;
                bool v;
                return F.TryGetValue(k, out v) && v;
            }
        }
        sealed class WebPosLic
        {
            public bool Ok;
            public int Days;
            public string Mach = "", Exp = "";
        }
        /// <summary>
        /// Key has no initializer and starts null, so code that uses it must handle a member whose
        /// Key was never assigned.
        /// </summary>
        sealed class ChainMember
        {
            public string Shop = "", Name = "", Addr = "", City = "";
            public long JoinedMs;
            public byte[] Key;
            public long OutSeq;
            public bool Full;
        }
        /// <summary>
        /// HasHq, HasCustom and HasHqCost sit beside the doubles they name, because a double
        /// defaulting to 0 cannot by itself show whether a value was supplied.
        /// </summary>
        sealed class ChainPrice
        {
            public string Bc = "", Name = "";
            public double Hq;
            public long HqT;
            public bool HasHq;
            public bool HasCustom;
            public double Custom;
            public bool HasHqCost;
            public double HqCost;
            public bool Missing;
        }
        /// <summary>
        /// HasC flags whether C holds a supplied value, since 0 is both its default and a possible
        /// real number.
        /// </summary>
        sealed class ChainOut
        {
            public string Bc = "", N = "";
            public double P, C;
            public bool HasC;
            public long T;
            public bool CostOnly;
        }
        sealed class HubPer { public int N, Nr; public double T, Cash, Card, Ret; }
        sealed class HubItem
        {
            public string B = "", N = "", L = "";
            public double S, Q7, Q28, Q56, P;
            public int Pk;
            public bool Fast, Slow;
        }
        /// <summary>
        /// Per matches keys case-sensitively, while Items ignores case. Two item keys that differ
        /// only in letter case therefore land on the same HubItem.
        /// </summary>
        sealed class HubSum
        {
            public string Shop = "", Name = "", Day = "";
            public long AtMs, RecvMs, Ts;
            public Dictionary<string, HubPer> Per = new Dictionary<string, HubPer>(StringComparer.Ordinal);
            public Dictionary<string, HubItem> Items = new Dictionary<string, HubItem>(StringComparer.OrdinalIgnoreCase);
            public string Raw = "";
        }
        /// <summary>
        /// Rows and RowsAt are separate ordinal dictionaries. Writing rows under a key does not
        /// record a time for it in RowsAt, so the two must be updated together.
        /// </summary>
        sealed class HubQuery
        {
            public string Qid = "", Q = "";
            public long AtMs;
            public List<string> Bcs = new List<string>();
            public Dictionary<string, List<Dictionary<string, object>>> Rows =
                new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.Ordinal);
            public Dictionary<string, long> RowsAt = new Dictionary<string, long>(StringComparer.Ordinal);
        }
        sealed class HubAsk { public string Qid = "", Q = ""; public List<string> Bcs = new List<string>(); }
        sealed class HubAgg { public ProdLite P; public double Q7, Q28, Q56, Q30; public string Last = ""; }
        sealed class HubMoveSide { public string Shop = "", Name = ""; public HubItem It; public double Rate; }
        sealed class TrLine
        {
            public string B = "", N = "";
            public double Q, P;
            public int Pk;
            public bool Miss, Short;
        }
        sealed class TrRec
        {
            public string Trid = "", No = "", From = "", FromName = "", To = "", ToName = "", Src = "", MySide = "";
            public long At;
            public bool OutOk, InOk;
            public long OutAt, InAt;
            public int MissN;
            public bool Applied, AckDue, RcvOk;
            public long AppliedAt, PushMs;
            public int Pushes, Fails;
            public long NextTry;
            public List<TrLine> Lines = new List<TrLine>();
        }
        /// <summary>
        /// Own starts empty and both flags start false, so a new instance is Empty until an entry
        /// is added or a flag is raised.
        /// </summary>
        sealed class CsExc
        {
            public Dictionary<string, string> Own = new Dictionary<string, string>(StringComparer.Ordinal);
            public bool Off, Stop;
            /// <summary>
            /// True only when all three conditions hold. A single entry in Own, or either flag
            /// being true, makes it false.
            /// </summary>
            public bool Empty { get { return Own.Count == 0 && !Off && !Stop; } }
        }
        sealed class CsPriceDiff
        {
            public int Id;
            public string Bc = "", Uid = "", Name = "";
            public bool P, C;
            public double CurP, HqP, CurC, HqC;
        }
        /// <summary>
        /// Bcs has no initializer and starts null, while Acked and Sent start as empty collections.
        /// Code must assign Bcs before reading it.
        /// </summary>
        sealed class CsRun
        {
            public string Shop = "", Run = "";
            public List<string> Bcs;
            public int Parts, Next;
            public long StartMs;
            public HashSet<int> Acked = new HashSet<int>();
            public Dictionary<int, long> Sent = new Dictionary<int, long>();
        }
        sealed class CsStkRow
        {
            public double Q, W, S30, S7;
            public long At;
            public string Ls = "";
        }
        /// <summary>
        /// Rows ignores case, so keys that differ only in letter case share a single CsStkRow.
        /// </summary>
        sealed class CsStkShop
        {
            public Dictionary<string, CsStkRow> Rows = new Dictionary<string, CsStkRow>(StringComparer.OrdinalIgnoreCase);
            public long RecvMs;
            public bool Dirty, Loaded;
        }
        sealed class CsInb
        {
            public string Id = "", F = "", N = "", C = "", Shop = "", ShopName = "",
                For = "", Rec = "", By = "", Sus = "", UndoErr = "";
            public long At;
            public double Q;
            public bool Over, Pending, Done, Undone, UndoAsked;
        }
        sealed class CsDlvLine
        {
            public int I;
            public string B = "", N = "", Nz = "", Prod = "", Why = "", Note = "";
            public double Q, Dp;
            /// <summary>
            /// Rq starts at -1, which sets it apart from any zero or positive quantity actually
            /// stored in it.
            /// </summary>
            public double Rq = -1;
            public int Pk;
        }
        /// <summary>
        /// Mode defaults to "direct" rather than an empty string. A record that never sets Mode
        /// carries that value.
        /// </summary>
        sealed class CsDlv
        {
            public string Id = "", To = "", ToName = "", From = "", FromName = "";
            public string Mode = "direct";
            public string Src = "", SupC = "", SupN = "", Inv = "", Status = "", By = "";
            public long Ts, RecvAt;
            public bool Pushed, Acked;
            public List<CsDlvLine> Lines = new List<CsDlvLine>();
        }
        sealed class BuyRow
        {
            public string B = "", N = "", Sup = "", Supc = "";
            public double Sug, Raw, S, Left, P;
            public int Pk;
        }
        /// <summary>
        /// On starts true here, unlike most flags in these types, which start false.
        /// </summary>
        sealed class BuyRs
        {
            public long AtMs, RecvMs;
            public bool On = true;
            public List<BuyRow> Rows = new List<BuyRow>();
        }
        sealed class BuyPo
        {
            public string Id = "", Json = "", TrNos = "";
            public long At;
            public bool TrDone;
            public int N;
        }
        sealed class BuyAgg
        {
            public string B = "", N = "", Sup = "", Supc = "";
            public double P, Sum, Tot;
            public int Pk;
            public bool Mine;
            public Dictionary<string, double> Per = new Dictionary<string, double>(StringComparer.Ordinal);
        }
        sealed class ChalSet
        {
            /// <summary>
            /// All five flags start true. BriefAt is stored as text in hour:minute form, not as a
            /// parsed time.
            /// </summary>
            public bool Low = true, Ret = true, Cash = true, Off = true, Brief = true;
            public string BriefAt = "09:00";
        }
        sealed class ChalItem
        {
            public string Id = "", Kind = "", Shop = "", Name = "", Day = "";
            public long At;
            public string[] T = new[] { "", "", "" };
        }
        /// <summary>
        /// Lang defaults to "es", so a device with no saved language carries that code.
        /// </summary>
        sealed class ChpDev
        {
            public string Dev = "", Tok = "", Lang = "es", User = "";
            public long Since, Ok, Reg;
        }
        sealed class LoyTier
        {
            public double Min;
            public int Bonus;
            public string From = "", To = "";
        }
        /// <summary>
        /// A new instance starts with On false, the RedeemPts default of 100 paired with RedeemEur
        /// 5, MinPts 100, ExpireMonths 0 and an empty Tiers list.
        /// </summary>
        sealed class LoySettings
        {
            public bool On;
            public double EurPerPt = 1;
            public int RedeemPts = 100;
            public double RedeemEur = 5;
            public int MinPts = 100;
            public int ExpireMonths;
            public List<LoyTier> Tiers = new List<LoyTier>();
            public string UpdatedAt = "";
        }
        sealed class LoyCust
        {
            public int Id;
            public double Spent;
            public int Visits, Points;
            public string Last = "", PtsAt = "", CKey = "", Web = "", WebHash = "";
        }
        sealed class LoySale
        {
            public string Uid = "", Tno = "", Time = "";
            public int Cid;
            public double Total, Basis;
            public int Base, Bonus;
            public double TierMin, Refunded;
            public int BaseBack;
            public bool BonusBack, Refund;
            public int Pts;
        }
        sealed class LsRow
        {
            public string Tno = "", Time = "", Inv = "";
            public double Amt;
            public bool Refund;
        }
        sealed class LsAgg
        {
            public double Spent;
            public int Visits;
            public string Last = "";
            public readonly List<LsRow> Rows = new List<LsRow>();
        }
        sealed class LsInv
        {
            public string Num = "", OKey = "", SaleId = "", Time = "";
            public int Cid;
            public double Total;
            public bool Used;
            /// <summary>
            /// WhUids and WhKeys have no initializers and start null, unlike the other text fields
            /// here, which default to empty strings.
            /// </summary>
            public List<string> WhUids, WhKeys;
        }
        sealed class LsSale
        {
            public string TKey = "", Tno = "", OKey = "", Time = "";
            public int Cid;
            public double Amt;
            public bool Refund;
            public LsInv Inv;
        }
        sealed class LsRec
        {
            public int Inv, Sales, Points;
            public bool Web;
            public int Coupons;
            public double Vouchers, Debt;
            public int Rsv;
            /// <summary>
            /// The doubles use a 0.009 threshold so that leftover rounding below one cent does not
            /// count. Vouchers of 0.005 are ignored, for example. Debt is compared by absolute
            /// value, so a Debt of -0.5 still makes Any true, whereas a negative Vouchers value
            /// never does.
            /// </summary>
            public bool Any
            {
                get
                {
                    return Inv > 0 || Sales > 0 || Points > 0 || Web || Coupons > 0
                        || Vouchers > 0.009 || Math.Abs(Debt) > 0.009 || Rsv > 0;
                }
            }
        }
        sealed class MwLine
        {
            public double Sub;
            public bool Elig;
            public double Disc;
            /// <summary>
            /// Cap starts at -1, which sets it apart from a real cap of 0.
            /// </summary>
            public double Cap = -1;
        }
        sealed class YcCode
        {
            public string Yid = "", T36 = "";
            public long T;
            public byte[] Sig;
            public string Key
            {
                // Joins Yid, T36 and the Base64 of the first AiqTokMax bytes of Sig with "|". Sig
                // must be non-null and at least AiqTokMax bytes long, otherwise
                // Convert.ToBase64String throws. Signature bytes past that length never affect the
                // key.
                get { return Yid + "|" + T36 + "|" + Convert.ToBase64String(Sig, 0, AiqTokMax); }
            }
        }
        sealed class VdWho
        {
            public string No = "", Dev = "", Kind = "", Name = "", At = "", Uid = "";
            public int Till;
        }
        sealed class RptProd
        {
            public string Bc = "", Id = "", Name = "";
            public double Qty, Amt;
        }
        sealed class CiSale
        {
            public string Uid = "", Day = "";
            public int Cid;
            public bool Refund;
            public List<RptProd> Lines = new List<RptProd>();
        }
        sealed class CiProdAgg
        {
            public string Bc = "", Id = "", Name = "", Last = "";
            public int Times;
            public double Qty, Amt;
        }
        sealed class CiAna
        {
            public long At;
            public string Rev = "";
            /// <summary>
            /// Ver starts at -1, which is distinct from any zero or positive version number stored
            /// in it.
            /// </summary>
            public int Ver = -1;
            public double Total;
            public int ItemSales;
            public Dictionary<string, double> Cat1 = new Dictionary<string, double>(StringComparer.Ordinal);
            public Dictionary<string, double> Cat2 = new Dictionary<string, double>(StringComparer.Ordinal);
            public Dictionary<string, double> Sup = new Dictionary<string, double>(StringComparer.Ordinal);
            public Dictionary<string, string> SupName = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, CiProdAgg> Prods = new Dictionary<string, CiProdAgg>(StringComparer.Ordinal);
            public HashSet<string> BoughtBc = new HashSet<string>(StringComparer.Ordinal);
            public HashSet<string> BoughtId = new HashSet<string>(StringComparer.Ordinal);
        }
        sealed class CiRecCache
        {
            public string Key = "", Json = "";
            public long At;
            public List<CiRecRow> Rows = new List<CiRecRow>();
        }
        sealed class CiRecRow
        {
            public ProdLite P;
            public double Sold, W;
            public string Why = "", In = "";
        }
        sealed class CiBuckets
        {
            public string Rev = "";
            public long At;
            public Dictionary<string, List<ProdLite>> Cat = new Dictionary<string, List<ProdLite>>(StringComparer.Ordinal);
            public Dictionary<string, List<ProdLite>> Sup = new Dictionary<string, List<ProdLite>>(StringComparer.Ordinal);
        }
        sealed class CiItem
        {
            public string B = "", N = "";
            public double P, R;
        }
        sealed class CiCoupon
        {
            public string Code = "";
            public int Cid;
            public string Scope = "own";
            public string From = "", Until = "", At = "", Batch = "";
            public bool Used;
            public string UsedAt = "", UsedSale = "", UsedUid = "";
            public List<string> Dups = new List<string>();
            public List<CiItem> Items = new List<CiItem>();
        }
        sealed class CiVisit
        {
            public double Spent;
            public int Visits, Points, Refunds;
            public string Last = "";
            public List<string> Days = new List<string>();
            /// <summary>
            /// Wd has exactly seven slots, so any index written into it must stay between 0 and 6.
            /// </summary>
            public int[] Wd = new int[7];
        }
        sealed class AiqTerm
        {
            public string Text = "", Stem = "";
            public char Kind;
            public bool Stop;
        }
        /// <summary>
        /// Compares by object identity and uses RuntimeHelpers.GetHashCode, which ignores any
        /// overridden Equals or GetHashCode. Two ProdLite objects with equal contents therefore
        /// count as different keys.
        /// </summary>
        sealed class AiqRefEq : IEqualityComparer<ProdLite>
        {
            public bool Equals(ProdLite a, ProdLite b) { return ReferenceEquals(a, b); }
            public int GetHashCode(ProdLite p) { return RuntimeHelpers.GetHashCode(p); }
        }
        /// <summary>
        /// Post and PostN start with 4096 slots each. Every Post entry is null until assigned, so
        /// code must allocate an inner array before writing to it and must grow both arrays
        /// together before using an index of 4096 or more.
        /// </summary>
        sealed class AiqIdx
        {
            public readonly Dictionary<string, int> Tok = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly List<string> TokStr = new List<string>();
            public int[][] Post = new int[4096][];
            public int[] PostN = new int[4096];
            public long PostTotal;
            public readonly Dictionary<string, List<int>> Stem = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            public string[] Sorted;
            public int[] SortedId;
            /// <summary>
            /// The array reference is readonly, but its 34 list slots start null. Each list must be
            /// created before use, and lengths must map to indexes 0 through 33.
            /// </summary>
            public readonly List<int>[] ByLen = new List<int>[34];
            public readonly List<int> Fresh = new List<int>();
            public readonly List<ProdLite> Slot = new List<ProdLite>();
            public readonly List<int> Sig = new List<int>();
            /// <summary>
            /// Uses AiqRefEq, so each distinct ProdLite object gets its own slot even when another
            /// object has identical contents.
            /// </summary>
            public readonly Dictionary<ProdLite, int> SlotOf = new Dictionary<ProdLite, int>(new AiqRefEq());
            public readonly List<string> Scratch = new List<string>(24);
            /// <summary>
            /// Holds eight byte-array slots, all null until assigned. Unlike the readonly fields
            /// above, both Bm and the Post arrays can be replaced wholesale.
            /// </summary>
            public byte[][] Bm = new byte[8][];
        }
        /// <summary>
        /// Terms, ZhOf and EsOf start as empty lists and Raw and Phrase as empty strings, so a
        /// fresh query object can be iterated without null checks.
        /// </summary>
        sealed class AiqQ
        {
            public string Raw = "";
            public List<AiqTerm> Terms = new List<AiqTerm>();
            public string Phrase = "";
            public List<List<string>> ZhOf = new List<List<string>>();
            public List<string[]> EsOf = new List<string[]>();
        }
    }
}
