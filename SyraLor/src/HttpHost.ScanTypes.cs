/*
 * Small nested record types used across HttpHost, plus callback classes that a streaming scanner
 * drives with spans, record heads and record items. The record types are field bags with defaults,
 * built for classifier models and predictions, background jobs, feed and sync state, licence rows,
 * fiscal state and product lookups. The scan callbacks fill lists and dictionaries that the caller
 * assigns beforehand. In LastArrivalScan, ReceptionScan and PurchaseScan, OnItem buffers a
 * record's items and OnHead then stamps and flushes them, so each record's items must arrive
 * before its head. RptDayRange and InsDayRange lazily filter stored and live days by key range,
 * and RptIndexScan groups object positions by day.
 */
using System;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        sealed class AcBrand
        {
            public string Name = "";
            public string[] Toks = new string[0];
        }
        /// <summary>
        /// Both lookup tables below use ordinal comparers, so category and label keys match
        /// case-sensitively and byte for byte.
        /// </summary>
        sealed class AcModel
        {
            public long BuiltTicks;
            public string Rev = "";
            public int Trained;
            public List<string> Cats = new List<string>();
            public Dictionary<string, int> CatIdx =
                new Dictionary<string, int>(StringComparer.Ordinal);
            public List<string> LabCatName = new List<string>();
            public List<string> LabSub = new List<string>();
            public List<int> LabCat = new List<int>();
            public Dictionary<string, int> LabIdx =
                new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, Dictionary<int, int>> FCat =
                new Dictionary<string, Dictionary<int, int>>(StringComparer.Ordinal);
            public Dictionary<string, Dictionary<int, int>> FLab =
                new Dictionary<string, Dictionary<int, int>>(StringComparer.Ordinal);
            public Dictionary<int, int> SelfLab = new Dictionary<int, int>();
            public Dictionary<int, int> LabN = new Dictionary<int, int>();
            /// <summary>
            /// Unlike the other collections, Known has no initializer and stays null until
            /// assigned, so readers must check it.
            /// </summary>
            public HashSet<string> Known;
        }
        sealed class AcPred
        {
            public string Cat = "", Sub = "";
            public double Conf, SubConf;
            public string Why = "";
            public bool FromLex;
        }
        sealed class AiJob
        {
            public string Id = "";
            /// <summary>
            /// Done and Cancel are volatile, so each read fetches the current value instead of one
            /// cached from an earlier read; Queued below is declared the same way.
            /// </summary>
            public volatile bool Done, Cancel;
            public int Total, Processed;
            /// <summary>
            /// Per-job outcome counters; OnItem-style scanners are not involved, they are filled by
            /// whatever code processes the job.
            /// </summary>
            public int KbN, SureN, MidN, LowN, MissN;
            public string Cat = "", Sub = "", Err = "";
            public long StartTicks, EndTicks;
            public long LoadMs, BusyWaitMs;
            public long TouchTicks;
            public volatile bool Queued;
            public bool Lite;
            public readonly List<string> Rows = new List<string>();
            public readonly List<string> Targets = new List<string>();
            /// <summary>
            /// TargetIdx uses an ordinal comparer; if it maps a target string to its position in
            /// Targets, it keeps lookups case-sensitive.
            /// </summary>
            public readonly Dictionary<string, int> TargetIdx =
                new Dictionary<string, int>(StringComparer.Ordinal);
            public string ModelVersion = "";
        }
        sealed class FeedSaved
        {
            public long FirstRun, LastCheck, LastTry, Seq;
            public string LastError = "";
        }
        sealed class SysPrnState
        {
            public bool Exists, Read;
            public int Status, Attributes, Jobs;
            public string Port = "";
        }
        sealed class QxAsk
        {
            public string Key = "";
            public string Id = "", Bc = "";
            /// <summary>
            /// Off starts at -1 rather than 0, so an unset offset can be told apart from a real
            /// offset of zero.
            /// </summary>
            public int Off = -1;
            public ProdLite P;
            public int Len;
            public string InAt = "";
            public double InQty;
            /// <summary>
            /// Each Has flag pairs with a double because a double alone cannot distinguish a
            /// missing value from a real zero.
            /// </summary>
            public bool HasInQty;
            public double StkAdd;
            public bool HasStk;
            public string StkAt = "";
            public double S30;
            public bool HasS30;
            public double Mk;
            public string ScCode = "";
            public string Upd = "";
            public bool Lbl;
            public List<ProdLite> Sc;
            public string Ch = "";
            public bool Web;
            public double WebSold;
            public double WebStock;
            public bool HasWebStock;
            public double[] A12;
            public double[] M12;
        }
        sealed class QxStkHit
        {
            public double Add;
            public string At = "";
        }
        sealed class QxS30Snap
        {
            public string Ymd = "";
            public Dictionary<string, RptProd> Rows = new Dictionary<string, RptProd>(StringComparer.Ordinal);
            public Dictionary<string, List<string>> ById = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            public Dictionary<string, List<string>> ByBc = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            /// <summary>
            /// MonStart has twelve slots, matching the twelve-element arrays stored in M12Rows.
            /// </summary>
            public string[] MonStart = new string[12];
            public Dictionary<string, double[]> M12Rows = new Dictionary<string, double[]>(StringComparer.Ordinal);
            public Dictionary<string, List<string>> M12ById = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            public Dictionary<string, List<string>> M12ByBc = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            public long Bytes;
            public long Ticks;
        }
        sealed class DocHit
        {
            public int Rank;
            public string At = "";
            public string Json = "";
        }
        sealed class DocDiskCand
        {
            public int Rank;
            public SaleDiskPos Pos;
            public string Key = "";
        }
        sealed class WsConn
        {
            public string Plat = "", Base = "", Tag = "";
            public string Key = "", Secret = "", Location = "";
        }
        sealed class WsResp
        {
            public int Status;
            /// <summary>
            /// Ok is true only for 2xx codes: 200 and 204 pass, while 199, 301 and 404 do not.
            /// </summary>
            public bool Ok { get { return Status >= 200 && Status < 300; } }
            public string Body = "";
            public string Err = "";
        }
        sealed class WsLine
        {
            public string LineId = "", RemoteKey = "", Sku = "";
            public List<string> Codes = new List<string>();
            public string Name = "";
            public double Qty, Unit;
        }
        sealed class WsOrder
        {
            public string Id = "", Number = "", Status = "", Modified = "";
            public bool Sold, Cancelled, Old;
            public double Total;
            public List<WsLine> Lines = new List<WsLine>();
            public Dictionary<string, double> Refunded;
            /// <summary>
            /// RefundN and RefundAmt start at -1 rather than 0, so a value never filled in differs
            /// from a real count or amount of zero.
            /// </summary>
            public int RefundN = -1;
            public double RefundAmt = -1;
        }
        sealed class WsMatch { public string Pid = "", Bc = "", Name = "", Why = ""; }
        sealed class WsItem
        {
            public bool Parent, NoManage;
            public string Key = "", Sku = "";
            public List<string> Codes = new List<string>();
            public string Name = "", Extra = "";
        }
        sealed class WsLicInfo
        {
            public bool Ok, Allowed, HasCode;
            public string Exp = "", Machine = "", Why = "";
        }
        sealed class LicDevRow
        {
            public string Code = "", Dev = "", Kind = "", Exp = "", At = "", Got = "";
            /// <summary>
            /// A new row starts in the "wait" state until code elsewhere changes State.
            /// </summary>
            public string State = "wait";
            public string SentAt = "", SentTo = "", DoneAt = "", How = "";
            public string DoneExp = "", Rep = "";
        }
        sealed class LicDirRow
        {
            public bool Rep;
            public string Code = "", How = "";
            public string Exp = "";
            public string At = "";
        }
        sealed class VfsState
        {
            public bool Sandbox;
            public long SandboxAt, StartedAt, UpdatedAt;
            public string Kind = "", StartedBy = "", StartUser = "", LegalDate = "", KindAtStart = "";
            public string Nif = "";
            public int InstallSeq = 1;
            public string PrevJson = "";
        }
        internal sealed class VfsSnap
        {
            public bool Test, Host = true;
            public long Now, StartedAt, SandboxAt, LiveAt;
            public bool Started, Sandbox, KindChosen;
            public string StartedBy = "", Env = "OFF", Kind = "is", GuessKind = "is";
            public string ShopNif = "", ShopName = "", LockedNif = "";
            public long LegalSeq, LegalAt;
            public int DaysLeft, InstallSeq = 1;
            /// <summary>
            /// These string defaults are in effect until a caller overwrites them.
            /// </summary>
            public string PrevJson = "", LegalIs = "2027-01-01", LegalOther = "2027-07-01";
            public string LegalSrc = "builtin", LegalDate = "2027-01-01";
        }
        sealed class VfsShop
        {
            public long ProdLiveAt;
            public long LiveAt;
            public bool LegacyProd;
            public long MirrorStartedAt;
            public int MirrorSeq;
            public bool KvProd;
            public long KvProdLiveAt;
            public long KvLiveAt;
            public bool CfgProd;
            public string MirrorKind = "";
            public string Nif = "", LegalName = "";
        }

        /// <summary>
        /// OnSpan counts every span, but stores only spans whose end is not before their start.
        /// spStarts and spEnds have no initializer, so they must be assigned before the first call
        /// or Add throws.
        /// </summary>
        sealed class SpanCollect
        {
            public int spanCount;
            public bool spanWhole;
            public List<int> spStarts, spEnds;
            public void OnSpan(int start, int end)
            {
                spanCount++;
                // An inverted span clears spanWhole. Nothing in this class sets it back to true.
                if (end < start) { spanWhole = false; return; }
                spStarts.Add(start); spEnds.Add(end);
            }
        }
        /// <summary>
        /// For each span it reads the barcode and id out of the raw bytes, finds the matching
        /// product and records where that product's record sits in data.
        /// </summary>
        sealed class SpanRelink
        {
            public int gen, count;
            public List<KeyValuePair<string, long[]>> extras;
            public HttpHost host;
            public byte[] data;
            public void OnSpan(int start, int end)
            {
                count++;
                string bc = QuickByteStr(data, start, end, "barcode");
                string id = QuickByteBare(data, start, end, "id");
                ProdLite pl = host.FindSpanProd(bc, id);
                // A product already stamped with the current gen was claimed earlier in this pass.
                // A second span for it, like a span with no product, goes to extras instead of
                // overwriting the first.
                if (pl == null || pl.SpanGen == gen) { AddSpanExtra(extras, data, start, end); return; }
                // The end index is inclusive, so a span from 100 to 149 gives FileLen 50.
                pl.FileOff = start; pl.FileLen = (end - start) + 1; pl.SpanGen = gen;
            }
        }
        /// <summary>
        /// The stk flag switches every JSON key name between two record layouts. Arrival times
        /// collect into byBc, keyed by lower-cased barcode, and into byId for items that have no
        /// barcode.
        /// </summary>
        sealed class LastArrivalScan
        {
            public List<string[]> recItems;
            public Dictionary<string, string> byBc, byId;
            public bool stk;
            public void OnHead(string head)
            {
                string at = ShopTicketSync.JsonStr(head, stk ? "at" : "created_at");
                // A timestamp shorter than ten characters cannot hold a full day, so the alternate
                // key is tried.
                if (at.Length < 10) at = ShopTicketSync.JsonStr(head, stk ? "created_at" : "createdAt");
                at = LastArrNorm(at);
                if (at.Length == 0)
                {
                    string nb = ShopTicketSync.JsonBare(head, stk ? "at" : "id").Trim().Trim('"');
                    long ms;
                    // If no usable time string is found, a numeric id or at value is read as Unix
                    // epoch milliseconds. The range check admits only 13-digit values from
                    // 1000000000000 up to below 9000000000000, so 1700000000000 passes while a
                    // seconds count such as 1700000000 is rejected.
                    if (long.TryParse(nb, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out ms)
                        && ms > 1000000000000L && ms < 9000000000000L)
                    {
                        DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                            .AddMilliseconds(ms);
                        at = utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss",
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                if (at.Length > 0)
                {
                    for (int k = 0; k < recItems.Count; k++)
                    {
                        if (recItems[k][0].Length > 0)
                            LastArrPut(byBc, recItems[k][0].ToLowerInvariant(), at);
                        else
                            LastArrPut(byId, recItems[k][1], at);
                    }
                }
                // Pending items are cleared even when no time was found, so an undated record's
                // items are dropped rather than being stamped with the next record's time.
                recItems.Clear();
            }
        }
        sealed class LastArrivalItems
        {
            public LastArrivalScan owner;
            public int n;
            public void OnItem(string it)
            {
                // A quantity is looked up under a first key and then a fallback key. The !(a > 0)
                // test also rejects NaN, so items with no quantity, a zero quantity or a negative
                // quantity are skipped.
                double a = LoyDbl(it, owner.stk ? "arriveQty" : "qty", double.NaN);
                if (double.IsNaN(a)) a = LoyDbl(it, owner.stk ? "add" : "quantity", 0);
                if (!(a > 0)) return;
                string bc = ShopTicketSync.JsonStr(it, "barcode").Trim();
                string pid = ShopTicketSync.JsonBare(it, owner.stk ? "productId" : "product_id").Trim().Trim('"');
                if (pid.Length == 0) pid = ShopTicketSync.JsonBare(it, owner.stk ? "product_id" : "productId").Trim().Trim('"');
                // A product id of "0" counts as no id. An item with neither a barcode nor an id is
                // ignored.
                if (pid == "0") pid = "";
                if (bc.Length == 0 && pid.Length == 0) return;
                owner.recItems.Add(new string[] { bc, pid });
                // After every 4096th accepted item (4096, 8192, ...) Thread.Sleep(0) gives up the
                // rest of the thread's time slice.
                if ((++n & 0xFFF) == 0) System.Threading.Thread.Sleep(0);
            }
        }
        sealed partial class ReceptionScan
        {
            /// <summary>
            /// Rows are kept only when AirDnOf of the record's time is at least keepFrom. Each row
            /// is {day, barcode, productId, quantity}, and the day slot stays empty until OnHead
            /// fills it.
            /// </summary>
            public int keepFrom;
            public List<string[]> got, recItems;
            public void OnHead(string head)
            {
                string at = ShopTicketSync.JsonStr(head, "created_at");
                if (at.Length < 10) at = ShopTicketSync.JsonStr(head, "createdAt");
                long ms;
                // The epoch-milliseconds fallback is tried only when neither time key gave at
                // least ten characters.
                if (at.Length < 10 && long.TryParse(ShopTicketSync.JsonBare(head, "id").Trim(),
                    System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ms)
                    && ms > 1000000000000L && ms < 9000000000000L)
                {
                    DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
                    at = RptYmd(utc.ToLocalTime());
                }
                int e = AirDnOf(at);
                if (e >= keepFrom)
                {
                    // Every buffered row gets the first ten characters of the record time before
                    // being moved to got.
                    for (int k = 0; k < recItems.Count; k++) { recItems[k][0] = at.Substring(0, 10); got.Add(recItems[k]); }
                }
                recItems.Clear();
            }
            public void OnItem(string it)
            {
                double a = LoyDbl(it, "arriveQty", double.NaN);
                if (double.IsNaN(a)) a = LoyDbl(it, "add", 0);
                if (!(a > 0)) return;
                string bc = ShopTicketSync.JsonStr(it, "barcode").Trim();
                string pid = ShopTicketSync.JsonBare(it, "productId").Trim().Trim('"');
                if (bc.Length == 0 && (pid.Length == 0 || pid == "0")) return;
                // The quantity is written with the "R" round-trip format under the invariant
                // culture, so parsing it back gives exactly the same double.
                recItems.Add(new string[] { "", bc, pid, a.ToString("R", System.Globalization.CultureInfo.InvariantCulture) });
            }
        }
        sealed class PurchaseScan
        {
            public List<PsuRaw> rec, outRows;
            public HashSet<string> uids;
            public int n;
            /// <summary>
            /// An item is buffered only if its quantity is positive, its parsed cost is positive,
            /// and it has a barcode or a non-"0" product id. Src is set to 1 for rows made here.
            /// </summary>
            public void OnItem(string it)
            {
                double q = LoyDbl(it, "qty", double.NaN);
                if (double.IsNaN(q)) q = LoyDbl(it, "quantity", 0);
                if (!(q > 0)) return;
                double c = PaParse(PaGet(it, "cost"));
                if (!(c > 0)) return;
                PsuRaw a = new PsuRaw();
                a.Bc = PaGet(it, "barcode").Trim();
                a.Id = PaGet(it, "product_id").Trim();
                if (a.Id.Length == 0) a.Id = PaGet(it, "productId").Trim();
                if (a.Bc.Length == 0 && (a.Id.Length == 0 || a.Id == "0")) return;
                a.Qty = q; a.Cost = c; a.Src = 1; rec.Add(a);
                if ((++n & 0xFFF) == 0) System.Threading.Thread.Sleep(0);
            }
            public void OnHead(string head)
            {
                // A head with no pending items returns at once, so its uid is not added to uids.
                if (rec.Count == 0) return;
                string at = PaGet(head, "created_at");
                if (at.Length < 10) at = PaGet(head, "createdAt");
                // PsuMinOf returning 0 is treated as an unparsable time, which triggers the same
                // epoch-millisecond fallback on the head's id.
                int mn = PsuMinOf(at);
                long ms;
                if (mn == 0 && long.TryParse(PaGet(head, "id"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ms) && ms > 1000000000000L && ms < 9000000000000L)
                {
                    DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
                    mn = PsuMinOf(utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                }
                string sp = PaGet(head, "supplier"); if (sp.Length == 0) sp = PaGet(head, "supplierName");
                // If there is no uid, one is built from the id with a "po-id-" prefix. If both are
                // empty, uiv stays empty and nothing is added to uids.
                string uiv = PaGet(head, "uid"); if (uiv.Length == 0) { string idv = PaGet(head, "id"); if (idv.Length > 0) uiv = "po-id-" + idv; }
                if (uiv.Length > 0 && uids != null) { uids.Add(uiv); }
                // Rows reach outRows only when both a time and a non-blank supplier were found.
                // Otherwise they are discarded by the Clear below.
                if (mn > 0 && sp.Trim().Length > 0)
                {
                    for (int k = 0; k < rec.Count; k++) { rec[k].Min = mn; rec[k].Sup = sp; rec[k].Uid = uiv; outRows.Add(rec[k]); }
                }
                rec.Clear();
            }
        }
        sealed class RptDayRange : IEnumerable<RptDay>
        {
            public HttpHost host;
            public string from, to;
            public Dictionary<string, RptDay> live;
            /// <summary>
            /// Stored days are yielded first, then live days. Both bounds are inclusive ordinal
            /// string comparisons, which follow date order for fixed-width, zero-padded day keys. A
            /// key present in both dictionaries is yielded twice. Because the filter runs lazily,
            /// changing either dictionary during enumeration makes the Dictionary enumerator throw.
            /// </summary>
            public IEnumerator<RptDay> GetEnumerator()
            {
                foreach (KeyValuePair<string, RptDay> kv in host._rptDays)
                {
                    if (string.CompareOrdinal(kv.Key, from) < 0) continue;
                    if (string.CompareOrdinal(kv.Key, to) > 0) continue;
                    yield return kv.Value;
                }
                // A null live dictionary yields only the stored days.
                if (live == null) yield break;
                foreach (KeyValuePair<string, RptDay> kv in live)
                {
                    if (string.CompareOrdinal(kv.Key, from) < 0) continue;
                    if (string.CompareOrdinal(kv.Key, to) > 0) continue;
                    yield return kv.Value;
                }
            }
            /// <summary>
            /// The non-generic enumerator forwards to the typed one, so both paths apply the same
            /// filter.
            /// </summary>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
        /// <summary>
        /// Same range filter as RptDayRange, applied to host._insDays and an optional live
        /// dictionary.
        /// </summary>
        sealed class InsDayRange : IEnumerable<InsDay>
        {
            public HttpHost host;
            public string from, to;
            public Dictionary<string, InsDay> live;
            public IEnumerator<InsDay> GetEnumerator()
            {
                foreach (KeyValuePair<string, InsDay> kv in host._insDays)
                {
                    if (string.CompareOrdinal(kv.Key, from) < 0) continue;
                    if (string.CompareOrdinal(kv.Key, to) > 0) continue;
                    yield return kv.Value;
                }
                if (live == null) yield break;
                foreach (KeyValuePair<string, InsDay> kv in live)
                {
                    if (string.CompareOrdinal(kv.Key, from) < 0) continue;
                    if (string.CompareOrdinal(kv.Key, to) > 0) continue;
                    yield return kv.Value;
                }
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
        /// <summary>
        /// Per-day entries hold the object positions, a running signature and an object count. The
        /// three dictionaries are assigned by the caller and always get their keys together.
        /// </summary>
        sealed class RptIndex
        {
            public Dictionary<string, List<RptPos>> posByDay;
            public Dictionary<string, ulong> sigByDay;
            public Dictionary<string, int> nByDay;
        }
        sealed class RptIndexScan
        {
            public RptIndex index;
            public int seenObj;
            public void OnObject(long off, byte[] buf, int len)
            {
                // Objects whose day string is not exactly ten characters are skipped and never
                // indexed.
                string ymd = RptYmdOf(buf, len);
                if (ymd.Length != 10) return;
                ulong sB = RptHash(buf, 0, len);
                RptPos rp = new RptPos();
                rp.Off = off; rp.Len = len; rp.Hash = sB;
                List<RptPos> l;
                // The first object seen for a day creates its list and zeroes that day's signature
                // and count, so the += and ++ below always find a key.
                if (!index.posByDay.TryGetValue(ymd, out l))
                {
                    l = new List<RptPos>();
                    index.posByDay[ymd] = l; index.sigByDay[ymd] = 0; index.nByDay[ymd] = 0;
                }
                l.Add(rp);
                // Each object adds hash*31+len to its day's signature. With hash 2 and length 10
                // that is 72. Since addition is order-independent, the same set of objects gives
                // the same signature in any order, and ulong overflow wraps in the default
                // unchecked context.
                index.sigByDay[ymd] += sB * 31 + (ulong)len; index.nByDay[ymd]++;
                // AiYield runs after every 1024th indexed object.
                if ((++seenObj & 1023) == 0) AiYield();
            }
        }
    }
}
