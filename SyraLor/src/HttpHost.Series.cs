using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== Document series: issued numbers, voids, renumbers =====

        /// <summary>
        /// A number handed to a uid that no sale has shown yet. In _snClaims, No holds the
        /// claiming uid instead of a number.
        /// </summary>
        sealed class SnIssued
        {
            public string No = "";
            public DateTime At;
            public bool Gap;
        }

        /// <summary>One row of inv-uid.jsonl: the invoice number a uid was given, At in Unix ms.</summary>
        sealed class InvUidRec
        {
            public string No = "";
            public long At;
        }

        /// <summary>
        /// Numbers found in one series log file, per "PREFIX|YEAR" key. Open holds the numbers whose
        /// last line is not an unvoid. Bytes and Ticks stamp the file the sets were read from.
        /// </summary>
        sealed class SeriesFileNos
        {
            public long Bytes, Ticks;
            public readonly Dictionary<string, HashSet<int>> Nos = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> Max = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly HashSet<string> Open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private readonly object _seriesLock = new object();
        private readonly object _seriesUsedLock = new object();
        private readonly Dictionary<string, int> _seriesUsedMax = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, SeriesFileNos> _seriesFileNos = new Dictionary<string, SeriesFileNos>(StringComparer.Ordinal);
        private string _seriesExtra = "";

        private readonly object _snLock = new object();
        private readonly object _snClaimLock = new object();
        private readonly object _snRenumLock = new object();
        private readonly Dictionary<string, SnIssued> _snIssued = new Dictionary<string, SnIssued>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _snReleased = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, SnIssued> _snClaims = new Dictionary<string, SnIssued>(StringComparer.OrdinalIgnoreCase);

        private readonly object _invUidLock = new object();
        private readonly object _invFileLock = new object();
        private readonly object _invCompactLock = new object();
        private readonly object _invJournalLock = new object();
        private readonly object _invPendLock = new object();
        private readonly Dictionary<string, string> _invPendSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private string SnStoreFile(string name)
        {
            return Path.Combine(StoreDir(), name);
        }

        private static string SnNow()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // "SF|2025|uid": the prefix comes first, so its two letters can be read back from the key.
        private static string SnKey(string prefix, string year, string uid)
        {
            return (prefix ?? "").ToUpperInvariant() + "|" + (year ?? "") + "|" + (uid ?? "");
        }

        /// <summary>
        /// Trims a uid and refuses one that would break the keys and lines it is stored in: "|"
        /// splits series keys, "," splits claim lists, quotes and controls break the JSONL rows.
        /// A refused or over-long uid gives "".
        /// </summary>
        private static string SnCleanUid(string uid)
        {
            string u = (uid ?? "").Trim();
            if (u.Length == 0 || u.Length > 128) return "";
            for (int i = 0; i < u.Length; i++)
            {
                char c = u[i];
                if (c <= ' ' || c == '|' || c == ',' || c == '"' || c == '\\' || c == 127) return "";
            }
            return u;
        }

        /// <summary>
        /// Appends one line to a series log in the store. Appends share _snRenumLock with the
        /// compaction of those logs, so a rewrite never drops a line written meanwhile.
        /// </summary>
        private void SnAppendLine(string name, string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            try
            {
                lock (_snRenumLock)
                {
                    Directory.CreateDirectory(StoreDir());
                    File.AppendAllText(SnStoreFile(name), line + "\n", new UTF8Encoding(false));
                }
            }
            catch { }
        }

        // A number that left the series unused is written to series-void.jsonl, so the gap is on
        // record; a later "unvoid" line takes it back out when a sale turns up with it.
        private void SnVoidLog(string no, string uid, string sale, string why)
        {
            if (string.IsNullOrEmpty(no)) return;
            SnAppendLine("series-void.jsonl", "{\"no\":" + JsonQuote(no) + ",\"uid\":" + JsonQuote(uid ?? "")
                + ",\"sale\":" + JsonQuote(sale ?? "") + ",\"why\":" + JsonQuote(why ?? "")
                + ",\"at\":" + JsonQuote(SnNow()) + "}");
            try { BootLog.Mark("series void " + no + " uid=" + (uid ?? "") + " " + (why ?? "")); } catch { }
        }

        /// <summary>
        /// Remembers that no went to uid. Re-noting the same number only refreshes its time, which
        /// keeps it from the expiry sweep. The per-series high-water moves up either way.
        /// </summary>
        private void SnNoteIssued(string prefix, string year, string uid, string no)
        {
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(no)) return;
            string key = SnKey(prefix, year, uid);
            DateTime now = DateTime.UtcNow;
            lock (_snLock)
            {
                SnIssued rec;
                if (_snIssued.TryGetValue(key, out rec) && rec != null
                    && string.Equals(rec.No, no, StringComparison.OrdinalIgnoreCase))
                    rec.At = now;
                else
                {
                    if (_snIssued.Count >= SnIssuedMax) SnIssuedTrimLocked(now);
                    _snIssued[key] = new SnIssued { No = no, At = now };
                }
            }
            SeriesUsedNote(no);
        }

        // Past SnIssuedMax, expired entries go first; if none have expired, the oldest one goes.
        private void SnIssuedTrimLocked(DateTime now)
        {
            DateTime cut = now - SnIssuedKeep;
            List<string> drop = new List<string>();
            string oldest = null;
            DateTime oldestAt = DateTime.MaxValue;
            foreach (KeyValuePair<string, SnIssued> kv in _snIssued)
            {
                if (kv.Value == null || kv.Value.At < cut) { drop.Add(kv.Key); continue; }
                if (kv.Value.At < oldestAt) { oldestAt = kv.Value.At; oldest = kv.Key; }
            }
            if (drop.Count == 0 && oldest != null) drop.Add(oldest);
            for (int i = 0; i < drop.Count; i++) _snIssued.Remove(drop[i]);
        }

        /// <summary>
        /// The number issued earlier to this uid, for a retry of the same document. Expired numbers
        /// and numbers already voided as gaps are never handed out again, nor one that another
        /// document now holds.
        /// </summary>
        private string SnIssuedAgain(string prefix, string year, string uid, Func<string, bool> takenByOther)
        {
            if (string.IsNullOrEmpty(uid)) return "";
            string key = SnKey(prefix, year, uid);
            SnIssued rec;
            lock (_snLock)
            {
                if (!_snIssued.TryGetValue(key, out rec) || rec == null || rec.Gap
                    || rec.At < DateTime.UtcNow - SnIssuedKeep || string.IsNullOrEmpty(rec.No)) return "";
            }
            string no = rec.No;
            if (takenByOther != null && takenByOther(no)) return "";
            if (SnClaimedByOther(no, uid)) return "";
            lock (_snLock)
            {
                SnIssued cur;
                // Rechecked under the lock: a sweep or a release may have taken it meanwhile.
                if (!_snIssued.TryGetValue(key, out cur) || !ReferenceEquals(cur, rec) || rec.Gap) return "";
                rec.At = DateTime.UtcNow;
            }
            return no;
        }

        /// <summary>
        /// The document of uid now carries no, so what was issued to it for that series is settled
        /// and leaves the table; the sweep will not void it.
        /// </summary>
        private void SnDoneUid(string uid, string no)
        {
            if (string.IsNullOrEmpty(uid)) return;
            string suffix = "|" + uid;
            string pre = (no ?? "").Length > 2 ? no.Substring(0, 2).ToUpperInvariant() + "|" : "";
            lock (_snLock)
            {
                List<string> done = new List<string>();
                foreach (KeyValuePair<string, SnIssued> kv in _snIssued)
                {
                    if (!kv.Key.EndsWith(suffix, StringComparison.Ordinal)) continue;
                    bool same = kv.Value != null && string.Equals(kv.Value.No, no, StringComparison.OrdinalIgnoreCase);
                    if (same || (pre.Length > 0 && kv.Key.StartsWith(pre, StringComparison.Ordinal))) done.Add(kv.Key);
                }
                for (int i = 0; i < done.Count; i++) _snIssued.Remove(done[i]);
            }
            if (!string.IsNullOrEmpty(no)) SeriesUsedNote(no);
        }

        // ===== Renumbers and their twins =====

        /// <summary>
        /// Logs that uid's document moved from oldNo to neu (series-renum.jsonl), so a search for
        /// the old number still finds it.
        /// </summary>
        private void SnNoteRenum(string uid, string oldNo, string neu)
        {
            if (string.IsNullOrEmpty(oldNo) || string.IsNullOrEmpty(neu)
                || string.Equals(oldNo, neu, StringComparison.OrdinalIgnoreCase)) return;
            string at = SnNow();
            SnAppendLine("series-renum.jsonl", "{\"uid\":" + JsonQuote(uid ?? "") + ",\"from\":" + JsonQuote(oldNo)
                + ",\"to\":" + JsonQuote(neu) + ",\"at\":" + JsonQuote(at) + "}");
            lock (_snRenumLock)
            {
                if (_snRenumLoaded) SnRenumAddLocked(uid ?? "", oldNo, neu, at);
            }
        }

        private void SnRenumAddLocked(string uid, string from, string to, string at)
        {
            string k = ShopTicketSync.CompactTicketKey(from);
            if (k.Length == 0) return;
            List<string[]> l;
            if (!_snRenumFrom.TryGetValue(k, out l)) { l = new List<string[]>(); _snRenumFrom[k] = l; }
            for (int i = 0; i < l.Count; i++)
                if (l[i][0] == uid && string.Equals(l[i][1], to, StringComparison.OrdinalIgnoreCase)) return;
            l.Add(new string[] { uid, to, at });
        }

        private void SnRenumLoadLocked()
        {
            if (_snRenumLoaded) return;
            _snRenumLoaded = true;
            _snRenumFrom = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
            try
            {
                string f = SnStoreFile("series-renum.jsonl");
                if (!File.Exists(f)) return;
                foreach (string ln in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrEmpty(ln) || ln[0] != '{') continue;
                    string from = PrinterBridge.JsonStr(ln, "from") ?? "";
                    string to = PrinterBridge.JsonStr(ln, "to") ?? "";
                    if (from.Length == 0 || to.Length == 0) continue;
                    SnRenumAddLocked(PrinterBridge.JsonStr(ln, "uid") ?? "", from, to, PrinterBridge.JsonStr(ln, "at") ?? "");
                }
            }
            catch { }
        }

        /// <summary>
        /// The documents that were renumbered away from the number want (a compact ticket key),
        /// looked up under the number each one carries now. row, the document found under want
        /// itself, is left out.
        /// </summary>
        private List<string> SnTwins(string want, string row)
        {
            List<string> outL = new List<string>();
            string k = ShopTicketSync.CompactTicketKey(want);
            if (k.Length == 0) return outL;
            List<string[]> hits = null;
            lock (_snRenumLock)
            {
                SnRenumLoadLocked();
                List<string[]> l;
                if (_snRenumFrom.TryGetValue(k, out l)) hits = new List<string[]>(l);
            }
            if (hits == null) return outL;
            string rowUid = string.IsNullOrEmpty(row) ? "" : ShopTicketSync.JsonStr(row, "uid");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < hits.Count; i++)
            {
                string uid = hits[i][0];
                if (uid.Length == 0 || uid == rowUid || !seen.Add(uid)) continue;
                string to = ShopTicketSync.CompactTicketKey(hits[i][1]);
                if (to.Length == 0) continue;
                string sale;
                lock (_liveLock)
                {
                    sale = FindSaleInListOwn(_liveSales, to);
                    if (sale.Length == 0) sale = FindSaleInListOwn(_recentSalesList, to);
                }
                if (sale.Length == 0)
                {
                    string own, origin;
                    try { if (!FindSaleByTicketDiskIdx(to, out own, out origin)) own = ""; }
                    catch { own = ""; }
                    sale = own ?? "";
                }
                // The document under the new number must still be the one that moved.
                if (sale.Length == 0 || ShopTicketSync.JsonStr(sale, "uid") != uid) continue;
                outL.Add(sale);
            }
            return outL;
        }

        // ===== Boot data and the /api/next-series route =====

        /// <summary>
        /// The series counters as the tills read them at boot: "" when there is no file yet, null
        /// when the file could not be read.
        /// </summary>
        private string SeriesBootJson()
        {
            if (!StoreFile.Exists(SeriesFile())) return "";
            lock (_seriesLock)
            {
                var map = LoadSeriesLocked();
                if (_seriesLoadBad) return null;
                return SeriesMapJson(map, _seriesExtra ?? "");
            }
        }

        private static bool SnPrefixOk(string prefix)
        {
            return prefix == "SF" || prefix == "FC" || prefix == "RC" || prefix == "FS"
                || prefix == "FR" || prefix == "AL" || prefix == "PR";
        }

        /// <summary>
        /// /api/next-series. Arguments come from the query or the body: prefix, year (default
        /// this year), uid. POST or alloc=1 takes a number; a uid asking again gets the number it
        /// was given before. release=1 hands an unused SF/RC number back, drop=1 forgets the uid's
        /// number (voiding it when unused), gaps=1 lists the voided numbers. Any other GET only
        /// previews the next number.
        /// </summary>
        private HttpRes HandleNextSeries(string method, HttpReq req)
        {
            string path = req != null ? req.Path : "";
            string body = method == "POST" ? BodyText(req != null ? req.Body : null) : "";
            if (method != "GET" && method != "POST") return Json(405, "{\"ok\":false}");
            if (SnArg(path, body, "gaps") == "1") return SnGapsList();
            string prefix = SnArg(path, body, "prefix").Trim().ToUpperInvariant();
            if (!SnPrefixOk(prefix)) return Json(400, "{\"ok\":false,\"error\":\"prefix\"}");
            string year = SnArg(path, body, "year").Trim();
            if (year.Length != 4 || !AllDigitsSpan(year, 0, 4))
                year = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
            string uid = SnCleanUid(SnArg(path, body, "uid"));
            if (SnArg(path, body, "release") == "1") return SnReleaseHandle(prefix, year, uid);

            bool diskIdx = false;
            try { diskIdx = EnsureSalesDiskIdx(); } catch { diskIdx = false; }
            List<string> live = new List<string>();
            lock (_liveLock) { live.AddRange(_liveSales); live.AddRange(_recentSalesList); }
            if (SnArg(path, body, "drop") == "1")
            {
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return SnDropIssued(prefix, year, uid, live, diskIdx);
            }
            if (method != "POST" && QueryVal(path, "alloc") != "1") return SnPeek(prefix, year);

            string blk = VfsSeriesBlock(req, prefix);
            if (blk.Length > 0) return Json(200, VfsBlockJson(blk));
            // The sweeps throttle themselves; allocation is their only trigger.
            try { SnSweepIssued(live, diskIdx); } catch { }
            try { InvUidSweep(); } catch { }
            try { SeriesUnvoidSweep(diskIdx); } catch { }

            Func<string, bool> invTaken = InvNoTakenFn(prefix);
            HashSet<string> quoteNos = prefix == "PR" ? SnQuoteNos(uid) : null;
            Func<string, bool> taken = delegate (string cand)
            {
                if (diskIdx && DiskTicketUsedByOther(cand, uid)) return true;
                if (SnClaimedByOther(cand, uid) || SnIssuedToOther(cand, uid)) return true;
                if (invTaken != null && invTaken(cand)) return true;
                if (quoteNos != null && quoteNos.Contains(cand)) return true;
                return ShopTicketSync.TicketUsedByOther(null, live, cand, uid);
            };
            if (uid.Length > 0 && !SnReleasedHas(prefix, year, uid))
            {
                // A resent document gets its first number back: invoices from the uid memory on
                // disk, the rest from the issued table.
                string again = InvUidAgain(prefix, year, uid, taken);
                if (again.Length == 0) again = SnIssuedAgain(prefix, year, uid, taken);
                if (again.Length > 0) return Json(200, SnNumberJson(again, prefix, year));
            }
            string no = AllocFreeSeriesLocked(prefix, year, taken, live, null);
            if (no.Length == 0) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
            if (uid.Length > 0)
            {
                SnNoteIssued(prefix, year, uid, no);
                InvUidNote(prefix, year, uid, no);
            }
            SnSeriesFlushSoon();
            return Json(200, SnNumberJson(no, prefix, year));
        }

        // The query wins over the body, like the other series routes.
        private static string SnArg(string path, string body, string key)
        {
            string v = QueryVal(path, key);
            if (!string.IsNullOrEmpty(v) || string.IsNullOrEmpty(body)) return v ?? "";
            v = PrinterBridge.JsonStr(body, key);
            if (string.IsNullOrEmpty(v)) v = (ShopTicketSync.JsonBare(body, key) ?? "").Trim().Trim('"');
            if (v == "true") v = "1";
            return v ?? "";
        }

        private HttpRes SnPeek(string prefix, string year)
        {
            int seq = 1;
            lock (_seriesLock)
            {
                var map = LoadSeriesLocked();
                if (_seriesLoadBad) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                Dictionary<string, int> years;
                int cur;
                if (map.TryGetValue(prefix, out years) && years != null && years.TryGetValue(year, out cur) && cur > seq) seq = cur;
            }
            string no = prefix + "-" + year + "-" + seq.ToString("D6", CultureInfo.InvariantCulture);
            return Json(200, "{\"ok\":true,\"number\":" + JsonQuote(no) + ",\"prefix\":" + JsonQuote(prefix)
                + ",\"year\":" + JsonQuote(year) + ",\"seq\":" + seq + ",\"next\":" + seq + "}");
        }

        // Quote numbers held by quotes other than uid's own.
        private HashSet<string> SnQuoteNos(string uid)
        {
            HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                long rev; bool bad;
                List<string> list = WhQuotesLoad(out rev, out bad);
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    if (uid.Length > 0 && WhQuoteUid(list[i]) == uid) continue;
                    string n = (ShopTicketSync.TopStr(list[i], "no") ?? "").Trim();
                    if (n.Length > 0) s.Add(n);
                }
            }
            catch { }
            return s;
        }
    }
}
