/*
 * Manages series numbers (prefix, year, sequence) handed out to sales and quotes. Numbers issued
 * per uid sit in _snIssued under _snLock. A release or a timed gap sweep either rolls the series
 * counter back so the number is reused, or records it in series-void.jsonl, which SnGapsList reads
 * back. Counter changes go through LoadSeriesLocked and SaveSeriesLocked under _seriesLock and are
 * skipped while _seriesLoadBad is set. Renumbered sales also drive voucher link rewriting and a
 * ticket-to-uid claim map, and warehouse quotes and shares get their numbers fixed against other
 * quotes or the host's AL- ticket, with a claim table under _whAlClaimLock tying AL numbers to an
 * fc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Drawing.Printing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Moves voucher links from a sale's old number to its new one. A sale counts as renumbered
        /// only when renum_from is set and differs, ignoring case, from ticket_number. For example,
        /// a sale with renum_from "A" and ticket_number "B" whose voucher_code matches a voucher's
        /// code turns that voucher's used_sale "A" into "B" and adds used_sale_was "A". Rows are
        /// replaced in place in the list; returns true when at least one row changed.
        /// </summary>
        bool SnFixVouchers(List<string> vouchers, List<string> sales)
        {
            if (vouchers == null || vouchers.Count == 0 || sales == null || sales.Count == 0) return false;
            bool any = false;
            for (int si = 0; si < sales.Count; si++)
            {
                string r = sales[si];
                if (string.IsNullOrEmpty(r)) continue;
                string from = ShopTicketSync.TopStr(r, "renum_from");
                if (from.Length == 0) continue;
                string to = ShopTicketSync.TopStr(r, "ticket_number");
                if (to.Length == 0 || string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) continue;
                // Any of the three voucher fields on the sale can link a voucher; empty ones are
                // skipped in the match loop below, so an empty code never matches.
                string[] codes = new string[] { ShopTicketSync.JsonStr(r, "voucher_code"), ShopTicketSync.JsonStr(r, "voucher_new"), ShopTicketSync.JsonStr(r, "refund_voucher") };
                for (int vi = 0; vi < vouchers.Count; vi++)
                {
                    string row = vouchers[vi];
                    if (string.IsNullOrEmpty(row)) continue;
                    string code = ShopTicketSync.JsonStr(row, "code");
                    if (code.Length == 0) continue;
                    bool hit = false;
                    for (int ci = 0; ci < codes.Length; ci++)
                        if (codes[ci].Length > 0 && string.Equals(codes[ci], code, StringComparison.OrdinalIgnoreCase)) { hit = true; break; }
                    if (!hit) continue;
                    string v = row;
                    if (string.Equals(ShopTicketSync.TopStr(v, "used_sale"), from, StringComparison.OrdinalIgnoreCase))
                    {
                        v = ShopTicketSync.ReplaceJsonString(v, "used_sale", to);
                        // used_sale_was keeps the first old number only: a later renumber of the
                        // same sale does not overwrite it.
                        if (ShopTicketSync.TopStr(v, "used_sale_was").Length == 0) v = ShopTicketSync.InsertTopString(v, "used_sale_was", from);
                    }
                    if (string.Equals(ShopTicketSync.TopStr(v, "origin_sale_id"), from, StringComparison.OrdinalIgnoreCase))
                        v = ShopTicketSync.ReplaceJsonString(v, "origin_sale_id", to);
                    // Compares by content, so a rewrite that yields the same text is not counted
                    // as a change.
                    if (!ReferenceEquals(v, row) && v != row)
                    {
                        vouchers[vi] = v;
                        any = true;
                    }
                }
            }
            return any;
        }

        // 这单号是否已被别的 uid 认走：`_snClaims` 里有这单号、且认领的 uid 不是这一个。
        bool SnClaimedByOther(string no, string uid)
        {
            // The record's No field holds the claiming uid here, since SnClaimSales stores the uid
            // in it. Claims older than SnClaimKeep are treated as absent, and an empty uid means
            // any live claim counts as another's.
            if (string.IsNullOrEmpty(no)) return false;
            SnIssued ow;
            lock (_snClaims)
            {
                if (_snClaims.Count == 0 || !_snClaims.TryGetValue(no, out ow) || ow == null) return false;
                if (DateTime.UtcNow - ow.At > SnClaimKeep) return false;      // 地图里老早的事，不算数
            }
            return !string.IsNullOrEmpty(uid) ? !string.Equals(ow.No, uid, StringComparison.Ordinal) : true;
        }

        // 把一批单子记到认领地图里。
        void SnClaimSales(List<string> sales)
        {
            if (sales == null) return;
            DateTime now = DateTime.UtcNow;
            lock (_snClaims)
            {
                // The sweep runs only once the map passes MwSaleCap: expired entries go first, and
                // if it is still over the cap the whole map is dropped, so the size stays bounded
                // at the cost of forgetting live claims.
                if (_snClaims.Count > MwSaleCap)        // 清扫一次过期的，别无限涨
                {
                    List<string> stale = new List<string>();
                    foreach (var kv in _snClaims) if (kv.Value == null || now - kv.Value.At > SnClaimKeep) stale.Add(kv.Key);
                    for (int i = 0; i < stale.Count; i++) _snClaims.Remove(stale[i]);
                    if (_snClaims.Count > MwSaleCap) _snClaims.Clear();
                }
                for (int i = 0; i < sales.Count; i++)
                {
                    string r = sales[i];
                    if (string.IsNullOrEmpty(r)) continue;
                    string uid = ShopTicketSync.JsonStr(r, "uid");
                    string no = ShopTicketSync.TopStr(r, "ticket_number");
                    if (uid.Length == 0 || no.Length == 0) continue;
                    // One record object is shared by the sale's ticket number and its split
                    // partner number, so both map to the same uid and time; a later sale with the
                    // same number overwrites the claim.
                    SnIssued o = new SnIssued { No = uid, At = now };
                    _snClaims[no] = o;
                    string otherNo = ShopTicketSync.SaleSplitOtherNo(r);
                    if (otherNo.Length > 0 && !string.Equals(otherNo, no, StringComparison.OrdinalIgnoreCase))
                        _snClaims[otherNo] = o;
                }
            }
        }

        void SnSeriesFlushSoon()
        {
            // Only the first call while the flag is 1 queues work; calls within the 300 ms sleep
            // fold into it. The flag is cleared before the flush, so a call arriving during the
            // flush queues one more. Flush(true) asks the OS to write the series file through to
            // disk; open or flush errors are ignored.
            if (Interlocked.Exchange(ref _snFlushPending, 1) == 1) return;    // 已经排着刷了
            ThreadPool.QueueUserWorkItem(delegate { try { Thread.Sleep(300); } catch { } Interlocked.Exchange(ref _snFlushPending, 0);
                try { using (FileStream fs = new FileStream(SeriesFile(), FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete)) { fs.Flush(true); } } catch { } });
        }

        static string SnNumberJson(string got, string prefix, string year)
        {
            string gp, gy; int gs; ParseSeriesNumber(got, out gp, out gy, out gs);
            // Only the sequence comes from parsing got; prefix and year are echoed from the
            // arguments. If the parse gives seq 41, the reply carries "seq":41 and "next":42.
            return "{\"ok\":true,\"number\":" + JsonQuote(got) + ",\"prefix\":" + JsonQuote(prefix) + ",\"year\":" + JsonQuote(year) + ",\"seq\":" + gs + ",\"next\":" + (gs + 1) + "}";
        }

        static bool SnReleasePrefix(string prefix)
        {
            // Only these two prefixes take part in release and the gap sweep; others are not
            // rolled back or logged as abandoned by this code.
            return prefix == "SF" || prefix == "RC";
        }

        void SnReleasedNoteLocked(string k)
        {
            // Caller must hold _snLock. Past 4000 entries, marks older than SnReleasedKeep are
            // pruned, and if that is not enough the whole table is cleared before the new mark is
            // stored.
            if (_snReleased.Count > 4000)
            {
                DateTime cut = DateTime.UtcNow - SnReleasedKeep;
                List<string> drop = new List<string>();
                foreach (KeyValuePair<string, DateTime> kv in _snReleased) { if (kv.Value < cut) drop.Add(kv.Key); }
                for (int i = 0; i < drop.Count; i++) _snReleased.Remove(drop[i]);
                if (_snReleased.Count > 4000) _snReleased.Clear();
            }
            _snReleased[k] = DateTime.UtcNow;
        }
        bool SnReleasedHas(string prefix, string year, string uid)
        {
            if (string.IsNullOrEmpty(uid)) return false;
            lock (_snLock)
            {
                DateTime at;
                // A mark counts only while younger than SnReleasedKeep.
                return _snReleased.Count > 0 && _snReleased.TryGetValue(SnKey(prefix, year, uid), out at) && DateTime.UtcNow - at < SnReleasedKeep;
            }
        }

        HttpRes SnReleaseHandle(string prefix, string year, string uid)
        {
            // Prefixes outside SnReleasePrefix get a success reply with a skip reason rather than
            // an error.
            if (uid.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
            if (!SnReleasePrefix(prefix)) return Json(200, "{\"ok\":true,\"released\":\"\",\"skip\":\"prefix\"}");
            // mark=true notes the release even when no issued record exists, so SnReleasedHas
            // reports it afterward.
            string no = SnTakeBackIssued(prefix, year, uid, true);
            return Json(200, no.Length > 0 ? no : "{\"ok\":true,\"released\":\"\"}");
        }

        string SnTakeBackIssued(string prefix, string year, string uid, bool mark)
        {
            string key = SnKey(prefix, year, uid);
            string no = "";
            bool gap = false;
            lock (_snLock)
            {
                // The issued record is removed under _snLock and given back outside it, so two
                // concurrent releases of one key cannot both give the number back: the second
                // finds nothing and returns "".
                if (mark) SnReleasedNoteLocked(key);
                SnIssued rec;
                if (_snIssued.TryGetValue(key, out rec) && rec != null) { no = rec.No; gap = rec.Gap; _snIssued.Remove(key); }
            }
            // gap tells whether the sweep has already logged this number as abandoned.
            return no.Length == 0 ? "" : SnGiveBack(prefix, year, uid, no, gap);
        }

        string SnGiveBack(string prefix, string year, string uid, string no, bool gapLogged)
        {
            // A failure to build the disk index only narrows the used check to the in-memory sale
            // lists.
            bool diskIdx = false;
            try { diskIdx = EnsureSalesDiskIdx(); } catch { diskIdx = false; }
            List<string> livePool = new List<string>();
            lock (_liveLock) { livePool.AddRange(_liveSales); livePool.AddRange(_recentSalesList); }
            // A number that appears on a sale is kept, not given back.
            if (SnNoUsed(no, livePool, diskIdx))
                return "{\"ok\":true,\"released\":\"\",\"used\":" + JsonQuote(no) + "}";

            const int SN_PUT_BACK_TRIES = 10;
            bool reused = false;
            // The counter rolls back only when this is the latest number in its series: the stored
            // counter equals sq + 1, no used number is above sq, the void log's top is below sq,
            // and no other uid holds it. Example: SF seq 17 with counter 18 sets the counter to
            // 17, so the next issue reuses 17; with counter 19 nothing changes and the number is
            // voided instead. The loop repeats, up to 10 times 100 ms apart, only while the store
            // reports a bad load; a number already logged as a gap skips it.
            for (int tryN = 0; tryN < SN_PUT_BACK_TRIES && !reused && !gapLogged; tryN++)
            {
                string d0; int sq;
                if (!SeriesKeyOf(no, out d0, out sq)) break;

                bool busy = false;
                lock (_seriesLock)
                {
                    Dictionary<string, Dictionary<string, int>> dict0 = LoadSeriesLocked();
                    busy = _seriesLoadBad;
                    if (!busy)
                    {
                        Dictionary<string, int> yy0;
                        int cur;
                        if (dict0.TryGetValue(prefix, out yy0) && yy0 != null && yy0.TryGetValue(year, out cur) && cur == sq + 1
                            && SeriesUsedMaxOf(d0) <= sq && SeriesFileTop(SeriesFileNosOf("series-void.jsonl"), d0) < sq
                            && !SnIssuedToOther(no, uid)) {
                            yy0[year] = sq;
                            // Lock order is _seriesLock then _seriesUsedLock; the used maximum
                            // drops to sq - 1 so the reused number does not read as used.
                            lock (_seriesUsedLock)
                            {
                                int now0;
                                if (_seriesUsedMax.TryGetValue(d0, out now0) && now0 >= sq) _seriesUsedMax[d0] = sq - 1;
                            }
                            SaveSeriesLocked(dict0);
                            reused = true;
                        }
                    }
                }
                // Any pass where the store loaded cleanly ends the loop, whether or not the
                // rollback applied.
                if (!busy) break;
                try { Thread.Sleep(100); } catch { }
            }

            if (reused)
            {
                SnAppendLine("series-release.jsonl", "{\"no\":" + JsonQuote(no) + ",\"uid\":" + JsonQuote(uid) + ",\"how\":\"reuse\",\"at\":" + JsonQuote(SnNow()) + "}");
                try { BootLog.Mark("series release " + no + " uid=" + uid + " reuse"); } catch { }
                return "{\"ok\":true,\"released\":" + JsonQuote(no) + ",\"reuse\":1}";
            }
            // A number the sweep already voided is not logged a second time.
            if (!gapLogged) SnVoidLog(no, uid, "", "abandoned");
            return "{\"ok\":true,\"released\":" + JsonQuote(no) + ",\"reuse\":0}";
        }

        void SnGapSweepLocked(List<KeyValuePair<string, SnIssued>> outList)
        {
            // Caller must hold _snLock. Picks records older than SnGapAfter, not yet flagged,
            // whose key's first two characters are a releasable prefix.
            DateTime cutoff = DateTime.UtcNow - SnGapAfter;
            foreach (KeyValuePair<string, SnIssued> kv in _snIssued)
            {
                SnIssued rec = kv.Value;
                if (rec == null || rec.Gap || rec.At > cutoff) continue;
                string pre = kv.Key.Length > 2 ? kv.Key.Substring(0, 2) : "";
                if (!SnReleasePrefix(pre)) continue;
                outList.Add(kv);
            }
        }
        void SnGapSweep(List<string> live, bool diskIdx)
        {
            // Candidates are copied under the lock and the used check runs outside it. Each record
            // is then confirmed under the lock to be the same object and still unflagged before
            // Gap is set, so a record released or replaced meanwhile is left alone.
            List<KeyValuePair<string, SnIssued>> cands = new List<KeyValuePair<string, SnIssued>>();
            lock (_snLock)
            {
                if (_snIssued.Count == 0) return;
                SnGapSweepLocked(cands);
            }
            for (int i = 0; i < cands.Count; i++)
            {
                string key = cands[i].Key;
                SnIssued rec = cands[i].Value;
                // Keys with other than three '|'-separated parts are skipped; the third part is
                // logged as the uid.
                string[] p = key.Split('|');
                if (p.Length != 3) continue;

                bool used = SnNoUsed(rec.No, live, diskIdx);
                if (used) continue;

                lock (_snLock)
                {
                    SnIssued cur;
                    if (!_snIssued.TryGetValue(cands[i].Key, out cur) || !ReferenceEquals(cur, rec) || rec.Gap) continue;
                    // The record stays in _snIssued with Gap set, so a later release of it skips
                    // both the counter rollback and a second void entry.
                    rec.Gap = true;
                }
                SnVoidLog(rec.No, p[2], "", "abandoned_timeout");
            }
        }

        void DocAddTwins(List<DocHit> hits, string want)
        {
            // Appends rows from SnTwins as rank-3 hits, skipping any whose uid is empty or already
            // among the hits; hits without a uid do not block twins.
            if (hits == null) return;
            List<string> twins = SnTwins(want, "");
            if (twins == null) return;
            HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < hits.Count; i++) { string u = ShopTicketSync.JsonStr(hits[i].Json, "uid"); if (u.Length > 0) have.Add(u); }
            for (int j = 0; j < twins.Count; j++)
            {
                string tu = ShopTicketSync.JsonStr(twins[j], "uid");
                if (tu.Length == 0 || !have.Add(tu)) continue;
                DocHit h = new DocHit(); h.Rank = 3; h.At = DocAt(twins[j]); h.Json = twins[j];
                hits.Add(h);
            }
        }

        HttpRes SnGapsList()
        {
            List<string> rows = new List<string>();
            try
            {
                string p = SnStoreFile("series-void.jsonl");
                if (File.Exists(p))
                {
                    string[] lines;
                    using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (StreamReader rd = new StreamReader(fs, new UTF8Encoding(false))) lines = rd.ReadToEnd().Split('\n');
                    // First pass gathers numbers with any unvoid line; such numbers are left out
                    // wherever that line sits in the file.
                    HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string t0 = lines[i].Trim(); if (t0.Length == 0 || t0[0] != '{') continue;
                        if ((ShopTicketSync.JsonBare(t0, "unvoid") ?? "").Trim() == "1") done.Add(PrinterBridge.JsonStr(t0, "no") ?? "");
                    }
                    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Second pass walks from the end of the file, so each number appears once in
                    // its last logged form, newest first by file order, up to 300 rows. Read
                    // errors leave the list empty and the reply still reports ok.
                    for (int i = lines.Length - 1; i >= 0 && rows.Count < 300; i--)
                    {
                        string t = lines[i].Trim(); if (t.Length == 0 || t[0] != '{') continue;
                        if ((ShopTicketSync.JsonBare(t, "unvoid") ?? "").Trim() == "1") continue;
                        string no = PrinterBridge.JsonStr(t, "no") ?? "";
                        if (no.Length == 0 || done.Contains(no) || !seen.Add(no)) continue;
                        rows.Add("{\"no\":" + JsonQuote(no) + ",\"uid\":" + JsonQuote(PrinterBridge.JsonStr(t, "uid") ?? "") + ",\"why\":" + JsonQuote(PrinterBridge.JsonStr(t, "why") ?? "") + ",\"at\":" + JsonQuote(PrinterBridge.JsonStr(t, "at") ?? "") + "}");
                    }
                }
            }
            catch { }
            return Json(200, "{\"ok\":true,\"gaps\":[" + string.Join(",", rows.ToArray()) + "]}");
        }


        string WhQuoteFixNo(string q, string uid, List<string> list)
        {
            // Numbers on the other quotes in list, excluding this uid's own, count as taken. A
            // number that parses as a PR series keeps its year; otherwise the current local year
            // is used.
            string oldNo = (ShopTicketSync.TopStr(q, "no") ?? "").Trim();
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; list != null && i < list.Count; i++)
            {
                if (WhQuoteUid(list[i]) == uid) continue;
                string n = (ShopTicketSync.TopStr(list[i], "no") ?? "").Trim();
                if (n.Length > 0) used.Add(n);
            }
            string p, y; int q0;
            bool guestNo = ParseSeriesNumber(oldNo, out p, out y, out q0) && p == "PR";
            string seriesYear = guestNo ? y : DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);

            // True for numbers held by other quotes; passed as-is to both allocators below.
            Func<string, bool> free = cand => used.Contains(cand);

            string neu;
            // A PR number no other quote holds is kept. Any different number the uid's issued
            // record had is voided with reason quote_local, with oldNo passed along, and the
            // series is bumped past oldNo.
            if (guestNo && !used.Contains(oldNo))
            {
                neu = SnIssuedAgain("PR", seriesYear, uid, null);
                if (neu.Length > 0 && !string.Equals(neu, oldNo, StringComparison.OrdinalIgnoreCase))
                    SnVoidLog(neu, uid, oldNo, "quote_local");
                SnDoneUid(uid, oldNo);
                WhQuoteBumpSeries(oldNo);
                return q;
            }

            // Otherwise a number comes from the uid's issued record, falling back to a free series
            // number; if both fail the quote is returned unchanged.
            neu = SnIssuedAgain("PR", seriesYear, uid, free);
            if (neu.Length == 0)
                neu = AllocFreeSeriesLocked("PR", seriesYear, free, null, used);
            if (neu.Length == 0)
            {
                try { BootLog.Mark("wh-quote no failed uid=" + uid + " no=" + oldNo); } catch { }
                return q;
            }
            SnDoneUid(uid, neu);

            // The number is replaced when the quote has one and inserted when empty; if the result
            // does not read back as neu, the original quote is returned.
            string fixed0 = (ShopTicketSync.TopStr(q, "no") != null && ShopTicketSync.TopStr(q, "no").Length > 0)
                ? ShopTicketSync.ReplaceJsonString(q, "no", neu)
                : WhQuoteSetEmptyNo(q, neu);
            if (ShopTicketSync.TopStr(fixed0, "no") != neu) return q;
            // renum_from keeps the first old number and is not overwritten on later renumbering.
            if (oldNo.Length > 0)
            {
                if (ShopTicketSync.TopStr(fixed0, "renum_from").Length == 0)
                    fixed0 = ShopTicketSync.InsertTopString(fixed0, "renum_from", oldNo);
                SnNoteRenum(uid, oldNo, neu);
            }
            WhQuoteBumpSeries(neu);
            try { BootLog.Mark("wh-quote no " + uid + " " + (oldNo.Length > 0 ? oldNo : "-") + "->" + neu); } catch { }
            return fixed0;
        }

        // 上传时带的 no 为空也要把本机分配的字段写进去
        static string WhQuoteSetEmptyNo(string q, string neu)
        {
            // Replacement is tried first; if the result does not read back as neu, the key is
            // inserted into the original text instead.
            string r = ShopTicketSync.ReplaceJsonString(q, "no", neu);
            if (ShopTicketSync.TopStr(r, "no") == neu) return r;
            return ShopTicketSync.InsertTopString(q, "no", neu);
        }

        // 已记到库里的号不能换
        static string WhQuoteKeepNo(string q, string old)
        {
            // A stored number wins over the incoming one; the comparison is ordinal, so a
            // case-only difference is rewritten. The stored renum_from is carried over only when
            // the incoming quote has none, and a failed rewrite returns q unchanged.
            string oldNo = ShopTicketSync.TopStr(old, "no");
            string qNo = ShopTicketSync.TopStr(q, "no");
            if (oldNo.Length == 0 || string.Equals(oldNo, qNo, StringComparison.Ordinal)) return q;
            string r = qNo.Length > 0 ? ShopTicketSync.ReplaceJsonString(q, "no", oldNo) : WhQuoteSetEmptyNo(q, oldNo);
            if (ShopTicketSync.TopStr(r, "no") != oldNo) return q;
            string rf = ShopTicketSync.TopStr(old, "renum_from");
            if (rf.Length > 0 && ShopTicketSync.TopStr(r, "renum_from").Length == 0)
                r = ShopTicketSync.InsertTopString(r, "renum_from", rf);
            return r;
        }

        void WhQuoteBumpSeries(string no)
        {
            try
            {
                lock (_seriesLock)
                {
                    Dictionary<string, Dictionary<string, int>> root = LoadSeriesLocked();
                    // A bad load is not saved back over the stored series; all errors are
                    // swallowed.
                    if (_seriesLoadBad) return;
                    BumpSeriesLocked(root, no);
                    SaveSeriesLocked(root);
                }
            }
            catch { }
        }

        string WhShareHostTicket(string uid)
        {
            try
            {
                // Waits at most 30 ms for _liveLock. If the lock is busy or the uid is in neither
                // the live nor the recent list, the ticket comes from the disk lookup; any error
                // yields "".
                uid = SnCleanUid(uid);
                if (uid.Length == 0) return "";
                string row = null;
                if (Monitor.TryEnter(_liveLock, 30))
                {
                    try
                    {
                        row = SnPrintRowOfUid(_liveSales, uid);
                        if (row == null) row = SnPrintRowOfUid(_recentSalesList, uid);
                    }
                    finally { Monitor.Exit(_liveLock); }
                }
                if (row != null)
                    return ShopTicketSync.TopStr(row, "ticket_number") ?? "";
                string no = DiskTicketOfUid(uid, "");
                return no ?? "";
            }
            catch { return ""; }
        }

        string WhShareFixRaw(string raw, string ticket, out string hostNo)
        {
            hostNo = "";
            string uid = ShopTicketSync.JsonStr(raw, "uid") ?? "";
            if (uid.Length == 0) return raw;
            string ht = WhShareHostTicket(uid);
            // Only an AL- host ticket that differs, ignoring case, from the given ticket triggers
            // a rewrite; hostNo stays "" otherwise.
            if (ht.Length == 0 || !ht.StartsWith("AL-", StringComparison.OrdinalIgnoreCase)) return raw;
            if (string.Equals(ht, ticket, StringComparison.OrdinalIgnoreCase)) return raw;
            string r = ShopTicketSync.ReplaceJsonString(raw, "ticket", ht);
            if (ShopTicketSync.TopStr(r, "ticket") != ht) return raw;
            // The nested sale object is rewritten on its own and spliced back at the first place
            // its text occurs in r. The splice happens only when the replace returns a different
            // string object.
            string sa = ExtractJsonObject(r, "sale");
            if (sa.Length > 0)
            {
                string sb = ShopTicketSync.ReplaceJsonString(sa, "ticket_number", ht);
                int pos = r.IndexOf(sa, StringComparison.Ordinal);
                if (pos >= 0 && !ReferenceEquals(sb, sa))
                    r = r.Substring(0, pos) + sb + r.Substring(pos + sa.Length);
            }
            hostNo = ht;
            try { BootLog.Mark("wh-share hostno " + uid + " " + ticket + "->" + ht); } catch { }
            return r;
        }

        bool WhShareHold(string rec, long now, long at)
        {
            try
            {
                string uid = ShopTicketSync.JsonStr(rec, "uid") ?? "";
                // Holds a record only while the uid is set and now - at is within 600000. It then
                // holds when the host has no ticket yet or its ticket differs from the record's.
                // Errors release the hold.
                if (uid.Length == 0 || at <= 0 || now - at > 600000L) return false;
                string ht = WhShareHostTicket(uid);
                if (ht.Length == 0) return true;
                string tk = ShopTicketSync.JsonStr(rec, "ticket") ?? "";
                return !string.Equals(ht, tk, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        string WhShareSendTicket(string rec, string ticket)
        {
            try
            {
                string uid = ShopTicketSync.JsonStr(rec, "uid") ?? "";
                if (uid.Length == 0) return ticket;
                string ht = WhShareHostTicket(uid);
                // Only an AL- host ticket replaces the one given.
                if (ht.Length > 0 && ht.StartsWith("AL-", StringComparison.OrdinalIgnoreCase)) return ht;
            }
            catch { }
            return ticket;
        }

        HttpRes WhAlClaim(string method, HttpReq req)
        {
            string path = req != null ? req.Path : "";
            if (method == "GET")
            {
                // GET reports who invoiced the uid or number, and checks for a busy claim only
                // when nothing is invoiced.
                string uid = SnCleanUid(QueryVal(path, "uid") ?? "");
                string no = (QueryVal(path, "no") ?? "").Trim();
                string inv = WhAlInvoicedBy(uid, no);
                bool busy = inv.Length == 0 && WhAlClaimBusy(uid, no, "");
                return Json(200, "{\"ok\":true,\"inv\":" + JsonQuote(inv) + ",\"busy\":" + (busy ? "1" : "0") + "}");
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");
            string body = BodyText(req != null ? req.Body : null);
            string fc = SnCleanUid(PrinterBridge.JsonStr(body, "fc") ?? "");
            if (fc.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"fc\"}");
            // release accepts 1 or true, bare or quoted, and drops every claim held by fc after
            // loading the table; the log line is written only when WhAlClaimUidOf(fc) is
            // non-empty.
            string rel = (ShopTicketSync.JsonBare(body, "release") ?? "").Trim().Trim('"');
            if (rel == "1" || string.Equals(rel, "true", StringComparison.OrdinalIgnoreCase))
            {
                lock (_whAlClaimLock)
                {
                    WhAlClaimLoadLocked();
                    List<string> drop = new List<string>();
                    foreach (KeyValuePair<string, WhAlClaimRec> kv in _whAlClaims)
                        if (kv.Value != null && kv.Value.Fc == fc) drop.Add(kv.Key);
                    for (int i = 0; i < drop.Count; i++) _whAlClaims.Remove(drop[i]);
                }
                if (WhAlClaimUidOf(fc).Length > 0)
                    SnAppendLine("wh-alclaim.jsonl", "{\"fc\":" + JsonQuote(fc) + ",\"x\":1}");
                return Json(200, "{\"ok\":true}");
            }
            string alsRaw = PrinterBridge.JsonStr(body, "als") ?? "";
            // als is a comma list of uid|no pairs, 1 to 200 entries. Entries with both parts empty
            // are dropped, so a list of only such entries records nothing yet reports ok.
            string[] parts = alsRaw.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Length > 200) return Json(400, "{\"ok\":false,\"error\":\"als\"}");
            List<string[]> pairs = new List<string[]>();
            for (int i = 0; i < parts.Length; i++)
            {
                string[] kv = parts[i].Split('|');
                string u = SnCleanUid(kv[0]);
                string n = kv.Length > 1 ? kv[1].Trim() : "";
                if (u.Length == 0 && n.Length == 0) continue;
                pairs.Add(new string[] { u, n });
            }
            // Invoiced checks run before the lock and stop at the first taken pair. The busy
            // checks and the writes below share one hold of _whAlClaimLock, so either all pairs
            // are claimed or none.
            for (int i = 0; i < pairs.Count; i++)
            {
                string inv = WhAlInvoicedBy(pairs[i][0], pairs[i][1]);
                if (inv.Length > 0)
                    return Json(200, "{\"ok\":false,\"error\":\"taken\",\"al\":" + JsonQuote(pairs[i][1]) + ",\"inv\":" + JsonQuote(inv) + "}");
            }
            lock (_whAlClaimLock)
            {
                for (int i = 0; i < pairs.Count; i++)
                    if (WhAlClaimBusyLocked(pairs[i][0], pairs[i][1], fc))
                        return Json(200, "{\"ok\":false,\"error\":\"busy\",\"al\":" + JsonQuote(pairs[i][1]) + "}");
                DateTime now = DateTime.UtcNow;
                for (int i = 0; i < pairs.Count; i++)
                {
                    WhAlClaimRec rec = new WhAlClaimRec { Fc = fc, At = now };
                    // The uid and the number are keyed separately with u: and n: prefixes but
                    // share one record, so either key finds the same fc and time.
                    if (pairs[i][0].Length > 0) _whAlClaims["u:" + pairs[i][0]] = rec;
                    if (pairs[i][1].Length > 0) _whAlClaims["n:" + pairs[i][1]] = rec;
                }
            }
            // The claim is appended to the log only when WhAlClaimUidOf(fc) is non-empty, stamped
            // with InvUidNowMs.
            if (WhAlClaimUidOf(fc).Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < pairs.Count; i++) sb.Append(i > 0 ? "," : "").Append(pairs[i][0]).Append('|').Append(pairs[i][1]);
                SnAppendLine("wh-alclaim.jsonl", "{\"fc\":" + JsonQuote(fc) + ",\"als\":" + JsonQuote(sb.ToString()) + ",\"at\":" + InvUidNowMs().ToString(CultureInfo.InvariantCulture) + "}");
            }
            return Json(200, "{\"ok\":true}");
        }

        bool WhAlClaimBusy(string uid, string no, string fc)
        {
            // Locking wrapper for callers that do not already hold _whAlClaimLock.
            lock (_whAlClaimLock) return WhAlClaimBusyLocked(uid, no, fc);
        }
    }
}
