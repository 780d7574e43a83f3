/*
 * Keeps per-series document numbers of the form PREFIX-YEAR-NNNNNN consistent through issuing,
 * reuse, expiry and voiding. State is persisted in JSON-lines files, and in wh-alclaim.jsonl and
 * inv-uid.jsonl a row with "x":1 cancels earlier rows for its key. Claim records tie wh_al uids
 * and numbers to an fc owner and stay busy until they age out and the FC serial that owner holds
 * has been consumed, while WhAlInvoicedBy finds which invoice already covers one. A uid memory
 * hands an FC/FS/FR number back when the same uid returns, and throttled sweeps void numbers left
 * unused past their keep window. SeriesForwardLocked moves a starting sequence past the highest
 * known used or voided number, void-logging each skipped hole, and SeriesUnvoidSweep writes unvoid
 * rows for voided numbers that later turned up in invoices, quotes or the sales disk index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Reports whether a uid or number is claimed by an owner other than fc. A claim inside the
        /// keep window with a different Fc is busy outright. An aged claim stays busy only when it
        /// belongs to another device and its owner still holds an unconsumed FC serial; otherwise
        /// the aged entry is removed from the map.
        /// </summary>
        private bool WhAlClaimBusyLocked(string uid, string no, string fc)
        {
            WhAlClaimLoadLocked();
            DateTime cut = DateTime.UtcNow - WhAlClaimKeep;
            // Empty inputs become empty keys, which the loop skips, so a call with both uid and no
            // empty returns false.
            string[] ks = new string[] { uid.Length > 0 ? "u:" + uid : "", no.Length > 0 ? "n:" + no : "" };
            for (int i = 0; i < ks.Length; i++)
            {
                WhAlClaimRec r;
                if (ks[i].Length == 0 || !_whAlClaims.TryGetValue(ks[i], out r) || r == null) { continue; }
                if (r.At < cut)
                {
                    // An aged claim can be taken over by the same fc or the same device part. For
                    // example, "B:pc1" renews over an aged "A:pc1".
                    if (r.Fc != fc && !WhAlClaimSameDev(r.Fc, fc)
                        && WhAlClaimHeldNo(r.Fc).Length > 0)
                    {
                        return true;   // aged out but its serial was never freed -> still busy
                    }
                    _whAlClaims.Remove(ks[i]);   // serial already freed, or same device renewed
                    continue;
                }
                // Inside the keep window even a same-device owner with a different fc counts as
                // busy; only an exact fc match passes.
                if (r.Fc != fc) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Compares the text after the first colon using ordinal comparison. Both strings need a
        /// non-empty part before the colon, and a needs text after it. For example, "u1:pc7" and
        /// "u2:pc7" match, while "u1:" and "u2:" do not. A null argument is treated as empty and
        /// gives false.
        /// </summary>
        private static bool WhAlClaimSameDev(string a, string b)
        {
            int ia = (a ?? "").IndexOf(':'), ib = (b ?? "").IndexOf(':');
            return ia > 0 && ib > 0
                && a.Length - ia > 1
                && string.Equals(a.Substring(ia + 1), b.Substring(ib + 1), StringComparison.Ordinal);
        }

        /// <summary>
        /// Extracts the uid part of an owner key. That is the text before the first colon, or the
        /// whole string when there is no colon, so "ABC:pc1" gives "ABC". Empty keys, keys starting
        /// with a colon and keys prefixed "ret-" give "", which callers read as having no uid.
        /// </summary>
        private static string WhAlClaimUidOf(string fc)
        {
            if (string.IsNullOrEmpty(fc) || fc.StartsWith("ret-", StringComparison.Ordinal)) { return ""; }
            int c = fc.IndexOf(':');
            if (c <= 0) { return c < 0 ? fc : ""; }
            return fc.Substring(0, c);
        }

        /// <summary>
        /// Returns the FC number remembered for the owner's uid that no invoice has taken yet, or
        /// "" if there is none. It searches uid memory under the current local year and then the
        /// previous one, so a serial held across the year boundary is still found. It then rejects
        /// the number if InvNoSet("FC") contains it.
        /// </summary>
        private string WhAlClaimHeldNo(string fc)
        {
            string uid = WhAlClaimUidOf(fc);
            if (uid.Length == 0) { return ""; }
            string no = "";
            int yr = DateTime.Now.Year;
            lock (_invUidLock)
            {
                InvUidLoadLocked();
                for (int d = 0; d <= 1 && no.Length == 0; d++)
                {
                    InvUidRec rec;
                    if (_invUid.TryGetValue(SnKey("FC", (yr - d).ToString(CultureInfo.InvariantCulture), uid), out rec)
                        && rec != null)
                    {
                        no = rec.No ?? "";
                    }
                }
            }
            if (no.Length == 0) { return ""; }
            // A null taken set means nothing is known to be taken, so the held number is returned.
            HashSet<string> taken = InvNoSet("FC");
            return taken != null && taken.Contains(no) ? "" : no;
        }

        /// <summary>
        /// Builds _whAlClaims from wh-alclaim.jsonl at most once per process. The flag is set
        /// before reading, so a missing or failed read is not retried. Rows are keyed by the
        /// cleaned fc: a later row replaces an earlier one, and a row with "x":1 deletes it.
        /// </summary>
        private void WhAlClaimLoadLocked()
        {
            if (_whAlClaimLoaded) { return; }
            _whAlClaimLoaded = true;
            try
            {
                string f = SnStoreFile("wh-alclaim.jsonl");
                if (!File.Exists(f)) { return; }
                string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                Dictionary<string, string> liveRow = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrEmpty(line) || line[0] != '{') { continue; }
                    string k = SnCleanUid(PrinterBridge.JsonStr(line, "fc") ?? "");
                    if (k.Length == 0) { continue; }
                    if ((ShopTicketSync.JsonBare(line, "x") ?? "").Trim() == "1") { liveRow.Remove(k); }
                    else { liveRow[k] = line; }
                }
                // In the second pass, only owners that still hold an unconsumed serial are kept,
                // both in memory and on disk.
                List<string> kept = new List<string>();
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                foreach (KeyValuePair<string, string> kv in liveRow)
                {
                    if (WhAlClaimHeldNo(kv.Key).Length == 0) { continue; }   // serial consumed -> done
                    long ms;
                    long.TryParse(ShopTicketSync.JsonBare(kv.Value, "at") ?? "",
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out ms);
                    WhAlClaimRec rec = new WhAlClaimRec();
                    rec.Fc = kv.Key;
                    // A missing or non-positive "at" dates the claim at the Unix epoch, so it
                    // reads as long expired.
                    rec.At = epoch.AddMilliseconds(ms > 0 ? ms : 0);
                    // The "als" value is a comma list of "uid|no" cells. Each cell maps both its
                    // u: key and its n: key to the same shared record, so "U7|N4" gives keys u:U7
                    // and n:N4.
                    string[] cells = (PrinterBridge.JsonStr(kv.Value, "als") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int c = 0; c < cells.Length; c++)
                    {
                        string[] up = cells[c].Split(new char[] { '|' });
                        string cu = SnCleanUid(up[0]);
                        string cn = up.Length > 1 ? up[1].Trim() : "";
                        // The first record enumerated for a key keeps it; later rows never
                        // overwrite it.
                        if (cu.Length > 0 && !_whAlClaims.ContainsKey("u:" + cu)) { _whAlClaims["u:" + cu] = rec; }
                        if (cn.Length > 0 && !_whAlClaims.ContainsKey("n:" + cn)) { _whAlClaims["n:" + cn] = rec; }
                    }
                    kept.Add(kv.Value);
                }
                // The file is rewritten only when compaction removed something. Tombstones, blank
                // or non-object lines, superseded rows and consumed owners all make the kept count
                // smaller than the line count.
                if (kept.Count != lines.Length)
                {
                    lock (_snRenumLock)
                    {
                        // Rewritten under _snRenumLock as UTF-8 without a byte-order mark.
                        File.WriteAllLines(f, kept.ToArray(), new UTF8Encoding(false));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the number of the first invoice that already covers the given uid or number, or
        /// "" when none does. Objects from the invoices store are checked first, then those rebuilt
        /// from the invoice journal. A read error in either source is swallowed and simply leaves
        /// that source out.
        /// </summary>
        private string WhAlInvoicedBy(string uid, string no)
        {
            if (uid.Length == 0 && no.Length == 0) { return ""; }
            List<string> all = new List<string>();
            try
            {
                byte[] delJ;
                if (ReadStoreForWrite(InvoicesFile(), out delJ) && delJ != null)
                {
                    all.AddRange(ShopTicketSync.ObjectsInArray(delJ, "invoices"));
                }
            }
            catch { }
            try
            {
                List<string> lines = InvJournalLines();
                if (lines != null && lines.Count > 0) { InvJournalCollect(lines, all, null); }
            }
            catch { }
            for (int i = 0; i < all.Count; i++)
            {
                string o = all[i];
                // Cheap substring filter: only objects that mention wh_albaranes are inspected.
                if (o.IndexOf("\"wh_albaranes\"", StringComparison.Ordinal) < 0) { continue; }
                string fn = ShopTicketSync.JsonStr(o, "invoice_number") ?? "";
                if (fn.Length == 0) { continue; }
                // Invoice numbers starting with FR, in any letter case, are never reported.
                if (fn.StartsWith("FR", StringComparison.OrdinalIgnoreCase)) { continue; }
                string cu = WhJsonArrayText(o, "wh_al_uids");
                // When an invoice lists wh_al_uids, matching is by exact quoted uid only and the
                // number is ignored. Only invoices without that list fall back to the quoted
                // number in wh_albaranes, compared ignoring case. For example, uid "U7" matches
                // ["U7"] but not ["U70"].
                bool hit = cu.Length > 0
                    ? (uid.Length > 0 && cu.IndexOf("\"" + uid + "\"", StringComparison.Ordinal) >= 0)
                    : (no.Length > 0 && WhJsonArrayText(o, "wh_albaranes").IndexOf("\"" + no + "\"", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!hit) { continue; }
                return fn;
            }
            return "";
        }

        /// <summary>
        /// Returns the raw text of the array value for key, brackets included. It returns "" unless
        /// the first occurrence of the quoted key is followed by a colon and then, after only
        /// whitespace, an opening bracket. For example, {"k": ["a","b"]} gives ["a","b"]. No JSON
        /// parsing is done: the text ends at the first ']' after '['.
        /// </summary>
        private static string WhJsonArrayText(string json, string key)
        {
            int ki = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (ki < 0) { return ""; }
            int ab = json.IndexOf('[', ki);
            if (ab < 0) { return ""; }
            int col = json.IndexOf(':', ki);
            // Rejects a non-array value such as "k":"x" even when a '[' appears later in the text.
            if (col < 0 || col > ab || json.Substring(col + 1, ab - col - 1).Trim().Length > 0) { return ""; }
            int cb = json.IndexOf(']', ab);
            return cb < 0 ? "" : json.Substring(ab, cb - ab + 1);
        }

        // Uid memory: minted after a cancel, the old master_ticket_no coming
        // back means the ticket was RESENT -> reuse its number (key "prefix|year|uid").
        private static bool InvUidPrefix(string prefix)
        {
            // Only these three prefixes use the uid memory; the InvUid methods ignore every other
            // prefix.
            return prefix == "FC" || prefix == "FS" || prefix == "FR";
        }

        private static long InvUidNowMs()
        {
            // Milliseconds since the Unix epoch, the unit stored in "at" fields and compared by
            // the sweeps.
            return (long)(DateTime.UtcNow
                - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Loads _invUid from inv-uid.jsonl on first use; null marks it as not yet loaded, and
        /// callers hold _invUidLock. A later row for a key replaces an earlier one and a row with
        /// "x":1 removes it. Rows with an empty "no" are ignored and remove nothing. On a read
        /// error, the rows parsed so far become the map, which is not reloaded.
        /// </summary>
        private void InvUidLoadLocked()
        {
            if (_invUid != null) { return; }
            Dictionary<string, InvUidRec> m =
                new Dictionary<string, InvUidRec>(StringComparer.Ordinal);
            try
            {
                string f = SnStoreFile("inv-uid.jsonl");
                if (File.Exists(f))
                {
                    string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        if (string.IsNullOrEmpty(line) || line[0] != '{') { continue; }
                        string k = PrinterBridge.JsonStr(line, "k") ?? "";
                        if (k.Length == 0) { continue; }
                        if ((ShopTicketSync.JsonBare(line, "x") ?? "").Trim() == "1") { m.Remove(k); continue; }
                        InvUidRec r = new InvUidRec();
                        r.No = PrinterBridge.JsonStr(line, "no") ?? "";
                        long at;
                        long.TryParse(ShopTicketSync.JsonBare(line, "at") ?? "",
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out at);
                        r.At = at;
                        if (r.No.Length > 0) { m[k] = r; }
                    }
                }
            }
            catch { }
            _invUid = m;
        }

        /// <summary>
        /// Returns the number remembered for prefix/year/uid, so a resent ticket gets its earlier
        /// number. It returns "" when nothing is remembered or when takenByOther reports the number
        /// taken. The lookup runs under _invUidLock, but the callback runs after the lock is
        /// released.
        /// </summary>
        private string InvUidAgain(string prefix, string year, string uid,
            Func<string, bool> takenByOther)
        {
            if (!InvUidPrefix(prefix) || uid.Length == 0) { return ""; }
            InvUidRec r;
            lock (_invUidLock)
            {
                InvUidLoadLocked();
                if (!_invUid.TryGetValue(SnKey(prefix, year, uid), out r) || r == null) { return ""; }
            }
            if (takenByOther != null && takenByOther(r.No)) { return ""; }
            SnNoteIssued(prefix, year, uid, r.No);   // re-issue keeps the high-water fresh
            return r.No;
        }

        /// <summary>
        /// Remembers no for the key and appends a matching row to inv-uid.jsonl. The row is stamped
        /// with the current time, which InvUidSweep later ages. Calls with a non-invoice prefix, an
        /// empty uid or an empty no are ignored.
        /// </summary>
        private void InvUidNote(string prefix, string year, string uid, string no)
        {
            if (!InvUidPrefix(prefix) || uid.Length == 0 || string.IsNullOrEmpty(no)) { return; }
            string k = SnKey(prefix, year, uid);
            InvUidRec r = new InvUidRec();
            r.No = no;
            r.At = InvUidNowMs();
            lock (_invUidLock)
            {
                InvUidLoadLocked();
                _invUid[k] = r;
            }
            // The append runs outside _invUidLock; the in-memory map already holds the record.
            SnAppendLine("inv-uid.jsonl", "{\"k\":" + JsonQuote(k) + ",\"no\":" + JsonQuote(no)
                + ",\"at\":" + r.At.ToString(CultureInfo.InvariantCulture) + "}");
        }

        /// <summary>
        /// Removes the key and appends an "x":1 tombstone so the next load also drops it. Nothing
        /// is appended when the key was absent, so repeated forgets do not grow the file.
        /// </summary>
        private void InvUidForget(string k)
        {
            lock (_invUidLock)
            {
                InvUidLoadLocked();
                if (!_invUid.Remove(k)) { return; }
            }
            SnAppendLine("inv-uid.jsonl", "{\"k\":" + JsonQuote(k) + ",\"x\":1,\"at\":"
                + InvUidNowMs().ToString(CultureInfo.InvariantCulture) + "}");
        }

        // Cap: a uid unanswered >7d never comes back -> treat as never issued.
        // Held serials that were never taken are voided via SnVoidLog — no silent drop.
        private void InvUidSweep()
        {
            long now = InvUidNowMs();
            // Runs at most once every ten minutes (600,000 ms). The timestamp is updated before
            // the work, so a failed sweep is not retried sooner.
            if (now - _invUidSweptAt < 10L * 60L * 1000L) { return; }
            _invUidSweptAt = now;
            List<KeyValuePair<string, InvUidRec>> dead =
                new List<KeyValuePair<string, InvUidRec>>();
            lock (_invUidLock)
            {
                InvUidLoadLocked();
                foreach (KeyValuePair<string, InvUidRec> kv in _invUid)
                {
                    // Age limit is 7 days, i.e. 604,800,000 ms.
                    if (kv.Value != null && now - kv.Value.At > 7L * 24L * 60L * 60L * 1000L) { dead.Add(kv); }
                }
            }
            if (dead.Count == 0) { return; }
            // One taken-check per prefix, built by InvNoTakenFn on first need and reused for later
            // keys with that prefix.
            Dictionary<string, Func<string, bool>> fcs = new Dictionary<string, Func<string, bool>>(StringComparer.Ordinal);
            for (int i = 0; i < dead.Count; i++)
            {
                KeyValuePair<string, InvUidRec> de = dead[i];
                string[] sk = de.Key.Split(new char[] { '|' });
                // Keys not shaped prefix|year|uid have no uid to log, so they are forgotten
                // without a void entry.
                if (sk.Length != 3) { InvUidForget(dead[i].Key); continue; }
                Func<string, bool> fc;
                if (!fcs.TryGetValue(sk[0], out fc)) { fc = InvNoTakenFn(sk[0]); fcs[sk[0]] = fc; }
                // A number that no invoice has taken is void-logged with its uid and reason
                // unused_7d; this also happens when no taken-check could be built. In both cases
                // the memory entry is then forgotten.
                if (fc == null || !fc(dead[i].Value.No))
                {
                    SnVoidLog(dead[i].Value.No, sk[2], "", "unused_7d");
                }
                InvUidForget(dead[i].Key);
            }
        }

        // Never-used SN/desglose/repro numbers: unused past SnIssuedKeep -> voided.
        private void SnSweepIssued(List<string> live, bool diskIdx)
        {
            long now = InvUidNowMs();
            // Throttled to once per minute (60,000 ms).
            if (now - _snSweptAt < 60L * 1000L) { return; }
            _snSweptAt = now;
            // SnGapSweep runs first, and its errors are swallowed so they never stop the expiry
            // pass.
            try { SnGapSweep(live, diskIdx); } catch { }
            List<KeyValuePair<string, SnIssued>> dead = new List<KeyValuePair<string, SnIssued>>();
            DateTime cut;
            lock (_snLock)
            {
                // Expired and null records are removed from _snIssued under _snLock. The slower
                // usage checks and voiding run after the lock is released.
                if (_snIssued.Count == 0) { return; }
                cut = DateTime.UtcNow - SnIssuedKeep;
                foreach (KeyValuePair<string, SnIssued> kv in _snIssued)
                    if (kv.Value == null || kv.Value.At < cut)
                        dead.Add(kv);
                for (int i = 0; i < dead.Count; i++) _snIssued.Remove(dead[i].Key);
            }
            for (int i = 0; i < dead.Count; i++)
            {
                KeyValuePair<string, SnIssued> kv = dead[i];
                SnIssued r = kv.Value;
                string[] k = dead[i].Key.Split(new char[] { '|' });
                // FC/FS/FR numbers are left to InvUidSweep, and keys without three parts have no
                // uid to log.
                if (r == null || k.Length != 3 || InvUidPrefix(k[0])) { continue; }
                if (r.Gap) { continue; }   // already voided as skipped_for_void
                // A number found in use is dropped silently; only unused numbers get an
                // unused_expired void row.
                if (SnNoUsed(r.No, live, diskIdx)) { continue; }
                SnVoidLog(r.No, k[2], "", "unused_expired");
            }
        }

        /// <summary>
        /// A number counts as used when the sales disk index (only if diskIdx is set), a claim, or
        /// the live tickets list it. Each check is called with an empty second argument. An empty
        /// or null number also counts as used, so it is never voided.
        /// </summary>
        private bool SnNoUsed(string no, List<string> live, bool diskIdx)
        {
            if (string.IsNullOrEmpty(no)) { return true; }
            if (diskIdx && DiskTicketUsedByOther(no, "")) { return true; }
            if (SnClaimedByOther(no, "")) { return true; }
            return ShopTicketSync.TicketUsedByOther(null, live, no, "");
        }

        /// <summary>
        /// Releases the number issued to uid for prefix/year and answers with JSON. It returns 400
        /// when uid is empty. Otherwise it returns ok, with "dropped" set to the released number,
        /// or to "" when nothing was held or the number has since been taken. For invoice prefixes,
        /// the uid-memory number wins over the issued record, and the memory entry is forgotten.
        /// </summary>
        private HttpRes SnDropIssued(string prefix, string year, string uid,
            List<string> live, bool diskIdx)
        {
            if (uid.Length == 0) { return Json(400, "{\"ok\":false,\"error\":\"uid\"}"); }
            string k = SnKey(prefix, year, uid);
            string no = "";
            bool gap = false;
            lock (_snLock)
            {
                SnIssued r;
                if (_snIssued.TryGetValue(k, out r) && r != null)
                {
                    no = r.No;
                    gap = r.Gap;
                    _snIssued.Remove(k);
                }
            }
            if (InvUidPrefix(prefix))
            {
                InvUidRec r;
                bool inHas;
                lock (_invUidLock)
                {
                    InvUidLoadLocked();
                    inHas = _invUid.TryGetValue(k, out r);
                }
                if (inHas && r != null && r.No.Length > 0)
                {
                    no = r.No;
                }
                InvUidForget(k);   // remember nothing — no sale happened
            }
            // Nothing was held under this key in either map.
            if (no.Length == 0)
            {
                return Json(200, "{\"ok\":true,\"dropped\":\"\"}");
            }
            // Serial taken since -> keep. Else void it.
            Func<string, bool> invFc = InvUidPrefix(prefix) ? InvNoTakenFn(prefix) : null;
            // Invoice numbers are checked against taken invoices. Other numbers go through
            // SnNoUsed: disk index, claims and live tickets.
            bool taken = InvUidPrefix(prefix) ? (invFc != null && invFc(no))
                                              : SnNoUsed(no, live, diskIdx);
            // A gap record was already voided, so it is not logged again, though its number is
            // still reported as dropped.
            if (!taken && !gap) { SnVoidLog(no, uid, "", "dropped"); }
            return Json(200, "{\"ok\":true,\"dropped\":" + JsonQuote(taken ? "" : no) + "}");
        }

        // ===== Per-series known-used high-water =====

        private void SeriesUsedNote(string no)
        {
            // Raises the in-memory high-water mark for the number's series and never lowers it.
            // Numbers that SeriesKeyOf rejects are ignored. For example, noting sequence 12 after
            // 15 leaves 15.
            string key;
            int seq;
            if (!SeriesKeyOf(no, out key, out seq)) { return; }
            lock (_seriesUsedLock)
            {
                int cur;
                if (!_seriesUsedMax.TryGetValue(key, out cur) || seq > cur)
                {
                    _seriesUsedMax[key] = seq;
                }
            }
        }

        /// <summary>
        /// Returns the highest sequence known to be used for a series key such as prefix|year, or
        /// 0. The sales disk index is rescanned into _seriesUsedMax only when _salesDiskTickets is
        /// a different dictionary instance from the one last scanned. The scan also covers
        /// _salesDiskSplit when that belongs to the same instance. Merging keeps the maximum, so
        /// values noted by SeriesUsedNote are never lowered.
        /// </summary>
        private int SeriesUsedMaxOf(string key)
        {
            Dictionary<string, string> map = null;
            try
            {
                // When the index cannot be ensured or throws, map stays null and the cached maxima
                // are returned as they are.
                if (EnsureSalesDiskIdx())
                {
                    lock (_salesDiskIdxLock) { map = _salesDiskTickets; }
                }
            }
            catch { map = null; }
            bool stale;
            lock (_seriesUsedLock) { stale = map != null && !object.ReferenceEquals(_seriesUsedSrc, map); }
            if (stale)
            {
                Dictionary<string, int> fresh = new Dictionary<string, int>(StringComparer.Ordinal);
                lock (_salesDiskIdxLock)
                {
                    // If the index was swapped between the two locks, this scan is abandoned and
                    // the recorded source stays unchanged. A later call then rescans the new
                    // instance.
                    if (!object.ReferenceEquals(_salesDiskTickets, map)) { fresh = null; }
                    else
                    {
                        foreach (string nn in map.Keys)
                        {
                            string kk; int ss;
                            if (SeriesKeyOf(nn, out kk, out ss))
                            {
                                int cur;
                                if (!fresh.TryGetValue(kk, out cur) || ss > cur) { fresh[kk] = ss; }
                            }
                        }
                        if (_salesDiskSplit != null && object.ReferenceEquals(_salesDiskSplitFor, map))
                        {
                            foreach (string nn in _salesDiskSplit.Keys)
                            {
                                string kk; int ss;
                                if (SeriesKeyOf(nn, out kk, out ss))
                                {
                                    int cur;
                                    if (!fresh.TryGetValue(kk, out cur) || ss > cur) { fresh[kk] = ss; }
                                }
                            }
                        }
                    }
                }
                if (fresh != null)
                {
                    lock (_seriesUsedLock)
                    {
                        foreach (KeyValuePair<string, int> kv in fresh)
                        {
                            int cur;
                            if (!_seriesUsedMax.TryGetValue(kv.Key, out cur) || kv.Value > cur) { _seriesUsedMax[kv.Key] = kv.Value; }
                        }
                        // Recording the scanned instance prevents rescanning the same map.
                        _seriesUsedSrc = map;
                    }
                }
            }
            lock (_seriesUsedLock)
            {
                int m;
                return _seriesUsedMax.TryGetValue(key, out m) ? m : 0;
            }
        }
        // Skip ahead(logged) TO void-reused / void+store numbers only.
        private int SeriesForwardLocked(string prefix, string year, int seq,
            ref Func<string, bool> taken,
            IEnumerable<string> liveJson, IEnumerable<string> usedNos)
        {
            // Series key prefix|year, the same form SeriesKeyOf produces. The ceiling is the
            // highest of: the used high-water mark, live ticket numbers in this series, usedNos,
            // and the tops of inv-uid.jsonl and series-void.jsonl.
            string key = prefix + "|" + year;
            int maxSeen = SeriesUsedMaxOf(key);
            if (liveJson != null)
            {
                foreach (string lj in liveJson)
                {
                    int sq = 0;
                    try
                    {
                        string ck;
                        // Live tickets from another series, or with numbers that cannot be parsed,
                        // contribute nothing.
                        if (!SeriesKeyOf(ShopTicketSync.JsonStr(lj, "ticket_number"), out ck, out sq) || ck != key)
                        { sq = 0; }
                    }
                    catch { sq = 0; }
                    if (sq > maxSeen) { maxSeen = sq; }
                }
            }
            if (usedNos != null)
            {
                foreach (string un in usedNos)
                {
                    string ck;
                    int sq;
                    if (SeriesKeyOf(un, out ck, out sq) && ck == key && sq > maxSeen) { maxSeen = sq; }
                }
            }
            SeriesFileNos vf = SeriesFileNosOf("series-void.jsonl");
            SeriesFileNos uf = SeriesFileNosOf("inv-uid.jsonl");
            HashSet<int> vset = SeriesFileSet(vf, key);
            HashSet<int> iset = SeriesFileSet(uf, key);
            int vTop = SeriesFileTop(vf, key);
            int unTop = SeriesFileTop(uf, key);
            int realUsedMax = Math.Max(maxSeen, unTop);
            int seriesMax = Math.Max(realUsedMax, vTop);
            // A seq already past every known number is returned unchanged, and no holes are
            // logged.
            if (seriesMax + 1 <= seq) { return seq; }
            Func<string, bool> was = taken;
            List<string> hl = new List<string>();
            // Worked example: seq 5, used max 7, voided {8,9}. Then seriesMax is 9, numbers 8 and
            // 9 are skipped, and 5, 6 and 7 become holes unless taken reports them; the method
            // returns 10. The list can reach 10,001 entries, which is how the cap below is
            // detected.
            for (int s = seq; s <= seriesMax && hl.Count <= 10000; s++)
            {
                if (vset != null && vset.Contains(s)) { continue; }
                if (iset != null && iset.Contains(s)) { continue; }   // minted now, not yet persisted
                // Candidates use six zero-padded digits, so sequence 42 becomes
                // prefix-year-000042.
                string cand = prefix + "-" + year + "-" + s.ToString("D6");
                if (was != null && was(cand)) { continue; }
                hl.Add(cand);
            }
            // With more than 10,000 holes, nothing is voided and seq is returned. Instead, taken
            // is replaced so the caller's later checks also skip numbers in the void and
            // uid-memory sets, while still consulting the previous check for everything else.
            if (hl.Count > 10000)
            {
                try
                {
                    BootLog.Mark("[host] series forward refused " + prefix + "-" + year
                        + " from=" + seq + " to=" + (seriesMax + 1) + " holes>" + 10000);
                }
                catch { }
                string head = prefix + "-" + year + "-";
                taken = delegate (string cand)
                {
                    int s = SeriesSeqAfter(cand, head);
                    if (s > 0 && ((vset != null && vset.Contains(s)) || (iset != null && iset.Contains(s)))) { return true; }
                    return was != null && was(cand);
                };
                return seq;
            }
            for (int k = 0; k < hl.Count; k++)
            {
                int s = SeriesSeqAfter(hl[k], prefix + "-" + year + "-");
                // Holes below the real used maximum are logged as skipped_behind. Holes at or
                // above it exist only because of voided numbers and are logged as
                // skipped_for_void. In the example, 5 and 6 are behind and 7 is for void.
                string why = s < realUsedMax ? "skipped_behind" : "skipped_for_void";
                SnVoidLog(hl[k], "", "", why);
            }
            // Only jumps of 1,000 or more sequences are written to the boot log.
            if (seriesMax + 1 - seq >= 1000)
            {
                try
                {
                    BootLog.Mark("[host] series forward " + prefix + "-" + year
                        + " from=" + seq + " to=" + (seriesMax + 1) + " holes=" + hl.Count);
                }
                catch { }
            }
            return seriesMax + 1;
        }

        /// <summary>
        /// At most once a minute, finds numbers still open in series-void.jsonl that have since
        /// been used, and appends an unvoid row for each with reason used_later. FC/FS/FR numbers
        /// are checked against the taken-invoice set and PR numbers against saved quotes. Other
        /// numbers are checked, only when diskIdx is set, in the sales disk index or its split
        /// owners. Each source is loaded at most once per sweep.
        /// </summary>
        private void SeriesUnvoidSweep(bool diskIdx)
        {
            long now = InvUidNowMs();
            if (now - _seriesUnvoidAt < 60L * 1000L) { return; }
            _seriesUnvoidAt = now;
            SeriesFileNos open = SeriesFileNosOf("series-void.jsonl");
            if (open == null || open.Open.Count == 0) { return; }
            HashSet<string> fcNos = null, prNos = null;
            bool fcDone = false, prDone = false;
            List<string[]> weUsedThese = new List<string[]>();
            foreach (string no in open.Open)
            {
                // The prefix is the first two characters, upper-cased. Numbers of two characters
                // or fewer get an empty prefix and fall through to the disk-index branch.
                string pfx = no.Length > 2 ? no.Substring(0, 2).ToUpperInvariant() : "";
                string hit = null;
                if (pfx == "FC" || pfx == "FS" || pfx == "FR")
                {
                    // The set is loaded for the first invoice prefix met and then serves all later
                    // FC/FS/FR numbers in this sweep.
                    if (!fcDone) { fcDone = true; fcNos = InvNoSet(pfx); }
                    // hit stays null for unused numbers; "" marks a use with no known owner.
                    if (fcNos != null && fcNos.Contains(no)) { hit = ""; }
                }
                else if (pfx == "PR")
                {
                    if (!prDone)
                    {
                        prDone = true;
                        try
                        {
                            long pm; bool t;
                            // Quote numbers are compared ignoring case. If loading fails, PR
                            // numbers go unchecked this round.
                            List<string> pl = WhQuotesLoad(out pm, out t);
                            if (pl != null)
                            {
                                prNos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                for (int pi = 0; pi < pl.Count; pi++)
                                {
                                    prNos.Add((ShopTicketSync.TopStr(pl[pi], "no") ?? "").Trim());
                                }
                            }
                        }
                        catch { prNos = null; }
                    }
                    if (prNos != null && prNos.Contains(no)) { hit = ""; }
                }
                else if (diskIdx)
                {
                    bool hadOwner = false;
                    lock (_salesDiskIdxLock)
                    {
                        string ow;
                        // The owner comes from the sales disk index entry, or else from the
                        // split-ticket owner; both are read under _salesDiskIdxLock.
                        if (_salesDiskTickets != null && _salesDiskTickets.TryGetValue(no, out ow))
                        {
                            hit = ow ?? "";
                            hadOwner = true;
                        }
                        if (!hadOwner && SplitNoOwnerLocked(no, out ow))
                        {
                            hit = ow ?? "";
                            hadOwner = true;
                        }
                    }
                }
                if (hit == null) { continue; }
                weUsedThese.Add(new string[] { no, hit });
            }
            for (int i = 0; i < weUsedThese.Count; i++)
            {
                // The owner goes into "uid", and the number fills both "no" and "sale".
                SnAppendLine("series-void.jsonl", "{\"no\":" + JsonQuote(weUsedThese[i][0])
                    + ",\"unvoid\":1,\"uid\":" + JsonQuote(weUsedThese[i][1])
                    + ",\"sale\":" + JsonQuote(weUsedThese[i][0])
                    + ",\"why\":\"used_later\",\"at\":" + JsonQuote(SnNow()) + "}");
                try { BootLog.Mark("series unvoid " + weUsedThese[i][0] + " uid=" + weUsedThese[i][1]); }
                catch { }
            }
        }

        // True if `no` is currently issued to someone OTHER than `uid`.
        private bool SnIssuedToOther(string no, string uid)
        {
            // Null or empty numbers are never reported.
            if (string.IsNullOrEmpty(no)) { return false; }
            // Keys end in "|uid", so owners are told apart by suffix; a null uid gives suffix "|",
            // matching only keys with an empty uid. Records older than SnIssuedKeep are ignored,
            // and the number comparison ignores case.
            string suffix = "|" + (uid ?? "");
            DateTime cut = DateTime.UtcNow - SnIssuedKeep;
            lock (_snLock)
            {
                foreach (KeyValuePair<string, SnIssued> kv in _snIssued)
                {
                    if (kv.Value == null) { continue; }
                    if (kv.Value.At < cut) { continue; }
                    if (!string.Equals(kv.Value.No, no, StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (kv.Key.EndsWith(suffix, StringComparison.Ordinal)) { continue; }
                    return true;
                }
            }
            return false;
        }

        // "PREF-YYYY-NNNNNN" -> series key, to keep the last 6 digits.
        private static bool SeriesKeyOf(string no, out string key, out int seq)
        {
            // For example, a number with prefix fc, four year digits Y and tail 000123 gives key
            // "FC|Y" and seq 123.
            key = "";
            seq = 0;
            // Lengths 9 to 14 are the 8-character head "PF-YYYY-" plus 1 to 6 digits. The length
            // check comes first, so indexes 2 and 7 always exist.
            if (no == null || no.Length < 9 || no.Length > 14 || no[2] != '-' || no[7] != '-') { return false; }
            string pf = no.Substring(0, 2).ToUpperInvariant();
            // Only these seven prefixes, in any letter case, form series.
            if (pf != "SF" && pf != "FC" && pf != "RC" && pf != "FS" && pf != "FR" && pf != "AL" && pf != "PR") { return false; }
            for (int i = 3; i < 7; i++) { if (no[i] < '0' || no[i] > '9') { return false; } }
            int s = SeriesSeqAfter(no, no.Substring(0, 8));
            // An all-zero tail such as 000000, or a tail with non-digits, is rejected.
            if (s <= 0) { return false; }
            key = pf + "|" + no.Substring(3, 4);
            seq = s;
            return true;
        }

        // Number at the tail of no=="head"+digits, else 0.
        private static int SeriesSeqAfter(string no, string head)
        {
            // Accepts one to six digits after head, so the result is at most 999,999 and fits in
            // int; head is matched ignoring case. A tail "0042" gives 42, while a seven-digit tail
            // gives 0.
            if (no == null || no.Length <= head.Length || no.Length > head.Length + 6) { return 0; }
            if (string.Compare(no, 0, head, 0, head.Length, StringComparison.OrdinalIgnoreCase) != 0) { return 0; }
            int n = 0;
            for (int i = head.Length; i < no.Length; i++)
            {
                char c = no[i];
                if (c < '0' || c > '9') { return 0; }
                n = n * 10 + (c - '0');
            }
            return n;
        }

        // snapshot — callers only read, never mutate.
        private static HashSet<int> SeriesFileSet(SeriesFileNos f, string key)
        {
            // Returns null when the file has no entry for the key; callers test for null before
            // use.
            HashSet<int> s;
            return f != null && f.Nos.TryGetValue(key, out s) ? s : null;
        }

        private static int SeriesFileTop(SeriesFileNos f, string key)
        {
            // Returns 0 when the file or key is absent, so that file then never raises the series
            // ceiling.
            int m;
            return f != null && f.Max.TryGetValue(key, out m) ? m : 0;
        }
    }
}
