/*
 * Serves the due-albaran list that devices work through, per-document claims on it, marking
 * documents as hung, the reassignment ledger that gives customers to anonymous albaranes, and the
 * supplier cost index behind /api/product-suppliers. Hung uids come from a JSONL due file and
 * ledger entries from a JSONL ledger file; each is parsed again only when the file's size (and,
 * for the due file, its write time) changes. Claims live only in the _whDueLocks dictionary, last
 * 300 seconds and are pruned on each sweep. Every method here that uses the due caches, the claims
 * or the ledger is called, in the code shown, inside lock(_whDebtLock). The supplier helpers turn
 * dates into minutes and keep one merged entry per supplier for each product or barcode.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Re-parses the due file only when its length or last-write ticks differ from the cached
        /// pair, so repeated calls on an unchanged file cost one stat. A missing or unreadable file
        /// gives length -1 and an empty set.
        /// </summary>
        private void WhDueHungEnsureLocked()
        {
            string p = WhDueFile();
            long ln = -1; long tk = 0;
            // Any stat failure leaves ln -1 and tk 0, the same as a missing file.
            try { FileInfo fi = new FileInfo(p); if (fi.Exists) { ln = fi.Length; tk = fi.LastWriteTimeUtc.Ticks; } } catch { }
            // The first call always parses, because _whDueHung starts out null.
            if (_whDueHung != null && ln == _whDueBytes && tk == _whDueTicks) return;
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            if (ln > 0)
            {
                try
                {
                    // The share flags let the append in WhDueHangReq open the file while this
                    // reader still holds it.
                    using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false)))
                    {
                        string l;
                        while ((l = sr.ReadLine()) != null)
                        {
                            l = l.Trim();
                            // Blank lines, and anything that cannot be a JSON object, are skipped.
                            if (l.Length < 2 || l[0] != '{') continue;
                            // Only "hang" records count; lines of any other kind are ignored.
                            if (ShopTicketSync.TopStr(l, "kind") != "hang") continue;
                            string uid = ShopTicketSync.TopStr(l, "uid");
                            if (uid.Length > 0) set.Add(uid);
                        }
                    }
                }
                catch { if (_whDueHung != null) return; }
            }
            // This is reached with a full set, or with a partial set when a read failed and no
            // earlier cache exists. A failed read with a cache already in place returned above and
            // kept the old pair, so the next call retries.
            _whDueHung = set; _whDueBytes = ln; _whDueTicks = tk;
        }

        // Locks are short-lived; prune expired ones so the map never grows without bound.
        private void WhDueLocksSweepLocked()
        {
            if (_whDueLocks.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            List<string> dead = null;
            // Expired keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            foreach (KeyValuePair<string, WhDueLock> kv in _whDueLocks)
                if (kv.Value.Until <= now) { if (dead == null) dead = new List<string>(); dead.Add(kv.Key); }
            if (dead != null) for (int i = 0; i < dead.Count; i++) _whDueLocks.Remove(dead[i]);
        }

        // The active lock this device does NOT hold, or null (free / mine / expired).
        private WhDueLock WhDueLockedByOtherLocked(List<string> uids, string device)
        {
            // Sweeping first means an expired claim held by another device is never reported.
            WhDueLocksSweepLocked();
            if (uids == null || _whDueLocks.Count == 0) return null;
            for (int i = 0; i < uids.Count; i++)
            {
                WhDueLock l;
                // A null device compares as "", so a claim by any named device counts as someone
                // else's. The first such claim in uids order is returned.
                if (_whDueLocks.TryGetValue(uids[i], out l) && !string.Equals(l.Dev, device ?? "", StringComparison.Ordinal))
                    return l;
            }
            return null;
        }

        private static bool WhDueCandidate(WhDl d)
        {
            if (d == null || d.Ret || !WhIsAlbaranPm(d.Pm)) return false;
            // Only "pc" documents qualify. The ledger's virtual lines are written with Kind "host"
            // and fail here as well as on NoCol.
            if (!string.Equals(d.Kind, "pc", StringComparison.OrdinalIgnoreCase)) return false;
            if (d.NoCol) return false; // the "R.E." virtual error lines are debt receipts, never physical albaranes
            return true;
        }

        // Device that is holding the doc, with the seconds left on its lock.
        private static string WhDueLockJson(WhDueLock l)
        {
            if (l == null) return "null";
            // sec is the time left, truncated toward zero and clamped at 0. For example, 12.7
            // seconds left gives 12, and an overdue claim gives 0.
            return "{\"dev\":" + WhQ(l.Dev) + ",\"name\":" + WhQ(l.Name) + ",\"user\":" + WhQ(l.User) + ",\"sec\":" + Math.Max(0, (int)(l.Until - DateTime.UtcNow).TotalSeconds).ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// Builds the due list. Under the lock it filters the view to candidates that are neither
        /// hung nor pre-saved and that still owe something, and records remaining, paid and any
        /// claim for each. Sorting and JSON building happen after the lock is released.
        /// </summary>
        private string WhDueListJson()
        {
            List<WhDl> docs = new List<WhDl>();
            Dictionary<string, double> rem = new Dictionary<string, double>(StringComparer.Ordinal);
            Dictionary<string, double> paid = new Dictionary<string, double>(StringComparer.Ordinal);
            Dictionary<string, WhDueLock> locks = new Dictionary<string, WhDueLock>(StringComparer.Ordinal);
            lock (_whDebtLock)
            {
                // The flag is on only while the view is built, and the finally block turns it off
                // even if WhViewLocked throws.
                _whDlLazy = true;
                WhView v;
                try { v = WhViewLocked(false); }
                finally { _whDlLazy = false; }
                // These calls run before the loop because the loop reads _whDueHung, _whDuePre and
                // _whDueLocks.
                WhDueHungEnsureLocked();
                WhDueLocksSweepLocked();
                WhDueSinceLocked();
                foreach (WhDl d in v.All.Values)
                {
                    if (!WhDueCandidate(d)) continue;
                    // Hung and pre-saved albaranes are left out of the list.
                    if (_whDueHung.Contains(d.Uid) || _whDuePre.Contains(d.Uid)) continue;
                    double r = WhRem(v, d);
                    // Documents whose remaining amount is zero or negative, meaning fully paid,
                    // are dropped.
                    if (r <= 0) continue;
                    docs.Add(d);
                    rem[d.Uid] = r;
                    // Documents with no payment entry report paid 0.
                    if (v.Paid.TryGetValue(d.Uid, out double p)) paid[d.Uid] = p; else paid[d.Uid] = 0;
                    WhDueLock lk;
                    // Claim entries are captured while the lock is held, so the JSON written later
                    // does not touch _whDueLocks.
                    if (_whDueLocks.TryGetValue(d.Uid, out lk)) locks[d.Uid] = lk;
                }
            }
            // Newest first.
            docs.Sort(delegate (WhDl x, WhDl y)
            {
                // Sorts newest first by ordinal comparison of At, which orders dates correctly for
                // fixed-width text such as "yyyy-MM-dd HH:mm:ss". Ties fall back to No,
                // descending.
                int c = string.CompareOrdinal(y.At, x.At);
                return c != 0 ? c : string.CompareOrdinal(y.No, x.No);
            });
            int n = docs.Count; double sum = 0;
            // Rounding after each addition keeps binary drift out of the total. For example, 0.1 +
            // 0.2 gives 0.30000000000000004, which is stored as 0.3.
            for (int i = 0; i < docs.Count; i++) sum = Math.Round(sum + rem[docs[i].Uid], 2, MidpointRounding.AwayFromZero);
            // The capacity assumes about 220 characters per row, for at most the 300 rows written.
            StringBuilder sb = new StringBuilder(128 + Math.Min(n, 300) * 220);
            sb.Append("{\"ok\":true,\"n\":").Append(n).Append(",\"sum\":").Append(WhM(sum)).Append(",\"list\":[");
            // The list is capped at 300 rows; n and sum still cover every doc.
            for (int i = 0; i < docs.Count && i < 300; i++)
            {
                WhDl d = docs[i];
                // l stays null for an unclaimed document, and WhDueLockJson writes that as JSON
                // null.
                WhDueLock l; locks.TryGetValue(d.Uid, out l);
                if (i > 0) sb.Append(',');
                sb.Append("{\"uid\":").Append(WhQ(d.Uid))
                  .Append(",\"no\":").Append(WhQ(d.No))
                  .Append(",\"at\":").Append(WhQ(d.At))
                  .Append(",\"dev\":").Append(WhQ(d.Dev))
                  .Append(",\"cid\":").Append(WhQ(d.Cid))
                  .Append(",\"nif\":").Append(WhQ(d.Nif))
                  .Append(",\"name\":").Append(WhQ(d.Name))
                  .Append(",\"total\":").Append(WhM(d.Total))
                  .Append(",\"paid\":").Append(WhM(paid[d.Uid]))
                  .Append(",\"rem\":").Append(WhM(rem[d.Uid]))
                  .Append(",\"lock\":").Append(WhDueLockJson(l))
                  .Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // Try to claim a deu-albaran for this PDA. Free / own / expired → claim (or refresh, if we already hold
        // it); locked by another device → report who. The locks live only in memory (a restart just lets
        // everyone retry).
        private string WhDueLockReq(string raw)
        {
            string uid = (ShopTicketSync.JsonStr(raw, "uid") ?? "").Trim();
            string dev = WhCleanText(ShopTicketSync.JsonStr(raw, "device"), ProdCodeMaxLen);
            // The uid must be 1 to 96 characters after trimming, and the device must be non-empty
            // after cleaning to ProdCodeMaxLen.
            if (uid.Length == 0 || uid.Length > 96) return "{\"ok\":false,\"error\":\"uid\"}";
            if (dev.Length == 0) return "{\"ok\":false,\"error\":\"device\"}";
            lock (_whDebtLock)
            {
                WhView v = WhViewLocked(true);
                WhDl d;
                // Unlike the list, this check ignores Kind, NoCol and the hung set, so any
                // non-return albaran with a balance can be claimed.
                if (!v.All.TryGetValue(uid, out d) || d.Ret || !WhIsAlbaranPm(d.Pm)) return "{\"ok\":false,\"error\":\"no_al\"}";
                double rem = WhRem(v, d);
                if (rem <= 0) return "{\"ok\":false,\"error\":\"paid\",\"rem\":0}";
                WhDueLocksSweepLocked();
                WhDueLock cur;
                // A live claim by another device wins. The same device falls through and refreshes
                // its own claim.
                if (_whDueLocks.TryGetValue(uid, out cur) && !string.Equals(cur.Dev, dev, StringComparison.Ordinal))
                    return "{\"ok\":false,\"error\":\"locked\",\"lock\":" + WhDueLockJson(cur) + "}";
                // An existing entry is reused, so only Dev, Name, User and Until change.
                if (cur == null) { cur = new WhDueLock(); _whDueLocks[uid] = cur; }
                cur.Dev = dev;
                cur.Name = WhCleanText(ShopTicketSync.JsonStr(raw, "name"), 60);
                cur.User = WhCleanText(ShopTicketSync.JsonStr(raw, "user"), 60);
                // Each call, including a refresh, sets expiry to 300 seconds from now; the reply's
                // sec repeats that figure.
                cur.Until = DateTime.UtcNow.AddSeconds(300d);
                // pa stays 0 when no payment is recorded.
                double pa; v.Paid.TryGetValue(uid, out pa);
                return "{\"ok\":true,\"uid\":" + WhQ(uid) + ",\"no\":" + WhQ(d.No) + ",\"total\":" + WhM(d.Total) + ",\"paid\":" + WhM(pa) + ",\"rem\":" + WhM(rem) + ",\"sec\":" + 300.ToString(CultureInfo.InvariantCulture) + "}";
            }
        }
        /// <summary>
        /// Removes a claim only when the calling device holds it. The reply is ok even for an
        /// unknown uid or a claim held by someone else, so a repeated unlock is harmless.
        /// </summary>
        private string WhDueUnlockReq(string raw)
        {
            string uid = (ShopTicketSync.JsonStr(raw, "uid") ?? "").Trim();
            string dev = WhCleanText(ShopTicketSync.JsonStr(raw, "device"), ProdCodeMaxLen);
            lock (_whDebtLock)
            {
                WhDueLock cur;
                if (uid.Length > 0 && _whDueLocks.TryGetValue(uid, out cur) && string.Equals(cur.Dev, dev, StringComparison.Ordinal))
                    _whDueLocks.Remove(uid);
            }
            return "{\"ok\":true}";
        }

        // Mark a deu-albaran as "abandoned": a "hang" line appended to the due file drops it from the due
        // list, and any lock on it is released.
        private string WhDueHangReq(string raw)
        {
            string uid = (ShopTicketSync.JsonStr(raw, "uid") ?? "").Trim();
            string dev = WhCleanText(ShopTicketSync.JsonStr(raw, "device"), ProdCodeMaxLen);
            string user = WhCleanText(ShopTicketSync.JsonStr(raw, "user"), 60);
            if (uid.Length == 0 || uid.Length > 96) return "{\"ok\":false,\"error\":\"uid\"}";
            lock (_whDebtLock)
            {
                // Only existence and "not a return" are checked here; the payment method and
                // balance are not.
                WhView v = WhViewLocked(false);
                WhDl d;
                if (!v.All.TryGetValue(uid, out d) || d.Ret) return "{\"ok\":false,\"error\":\"no_al\"}";
                WhDueLocksSweepLocked();
                WhDueLock cur;
                // A live claim by another device blocks the hang; the device's own claim, or no
                // claim, lets it proceed.
                if (_whDueLocks.TryGetValue(uid, out cur) && !string.Equals(cur.Dev, dev, StringComparison.Ordinal))
                    return "{\"ok\":false,\"error\":\"locked\",\"lock\":" + WhDueLockJson(cur) + "}";
                // Refreshing the cache first means a hang already in the file is not written a
                // second time.
                WhDueHungEnsureLocked();
                // Hanging an already hung uid appends nothing, but it still releases the claim and
                // replies ok.
                if (!_whDueHung.Contains(uid))
                {
                    // The timestamp is local time, written in the fixed layout that the list sort
                    // relies on.
                    string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    string line = "{\"uid\":" + WhQ(uid) + ",\"no\":" + WhQ(d.No) + ",\"kind\":\"hang\",\"at\":" + WhQ(at) + ",\"user\":" + WhQ(user) + ",\"device\":" + WhQ(dev) + "}";
                    try
                    {
                        Directory.CreateDirectory(StoreDir());
                        byte[] b = new UTF8Encoding(false).GetBytes(line + "\n");
                        // Flush(true) pushes the bytes to disk before the reply goes out.
                        using (FileStream fs = new FileStream(WhDueFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
                        { fs.Write(b, 0, b.Length); fs.Flush(true); }
                    }
                    catch (Exception ex) { try { BootLog.Mark("wh-due hang fail " + ex.Message); } catch { } return "{\"ok\":false,\"error\":\"store_write\"}"; }
                    // The in-memory set and the cached size and ticks are updated to match the
                    // appended file, so the next ensure call does not re-parse. If the stat fails,
                    // the stale pair causes a re-parse, which yields the same set.
                    _whDueHung.Add(uid);
                    try { FileInfo fi = new FileInfo(WhDueFile()); _whDueBytes = fi.Length; _whDueTicks = fi.LastWriteTimeUtc.Ticks; } catch { }
                }
                // The claim is dropped whether or not a line was written.
                _whDueLocks.Remove(uid);
                return "{\"ok\":true,\"no\":" + WhQ(d.No) + "}";
            }
        }

        // ---------------------------------------------------------------
        // wh-reassign ledger - wrong-merge recovery: anonymous albaranes (and their returns) are assigned to a
        // customer, and a non-zero "re" amount adds a virtual "R.E." debt line for that customer.
        // Body: {uids:[..], nos:[..], cid:"..", nif:"..", name:"..", inv:"..", re:12.5 (0|null), at:"..", by:"..", device:".."}
        // ---------------------------------------------------------------
        private string WhRaFile() { return Path.Combine(StoreDir(), "wh-reassign.jsonl"); }

        /// <summary>
        /// The ledger cache is keyed on file length alone, with -1 for a missing file; any change
        /// in size triggers a full re-read.
        /// </summary>
        private void WhRaEnsureLocked()
        {
            string p = WhRaFile();
            long ln = -1;
            try { if (File.Exists(p)) ln = new FileInfo(p).Length; } catch { ln = -1; }
            if (_whRaList != null && ln == _whRaBytes) return; // unchanged - the last parse is reused
            List<WhRa> nl = new List<WhRa>();
            if (ln > 0)
            {
                // A read failure stores an empty list together with the current length, so the
                // file is not retried until its size changes.
                string[] lines; try { lines = File.ReadAllLines(p, new UTF8Encoding(false)); } catch { lines = new string[0]; }
                for (int i = 0; i < lines.Length; i++)
                {
                    // Unlike the due file, lines are not trimmed, so a line starting with
                    // whitespace is skipped.
                    string l = lines[i]; if (string.IsNullOrEmpty(l) || l[0] != '{') continue;
                    // Lines without an inv parse to null and are dropped.
                    WhRa r = WhRaOf(l); if (r != null) nl.Add(r);
                }
            }
            _whRaList = nl; _whRaBytes = ln;
        }

        /// <summary>
        /// Parses one ledger record, or null when inv is empty. cid is read bare with quotes
        /// trimmed, so both numbers and strings are accepted, and "0" or "null" become empty. nif
        /// is upper-cased.
        /// </summary>
        private static WhRa WhRaOf(string raw)
        {
            WhRa r = new WhRa();
            r.Inv = WhCleanText(ShopTicketSync.JsonStr(raw, "inv"), 40); if (r.Inv.Length == 0) return null;
            r.At = WhCleanText(ShopTicketSync.JsonStr(raw, "at"), 30);
            r.By = WhCleanText(ShopTicketSync.JsonStr(raw, "by"), 60);
            r.Dev = WhCleanText(ShopTicketSync.JsonStr(raw, "device"), ProdCodeMaxLen);
            r.Cid = WhCleanText(ShopTicketSync.JsonBare(raw, "cid").Trim('"'), 20); if (r.Cid == "0" || r.Cid == "null") r.Cid = "";
            r.Nif = WhCleanText(ShopTicketSync.JsonStr(raw, "nif"), 30).ToUpperInvariant();
            r.Name = WhCleanText(ShopTicketSync.JsonStr(raw, "name"), 60);
            r.Uids = WhStrArray(raw, "uids"); r.Nos = WhStrArray(raw, "nos");
            double re;
            // re is kept only if it parses as a finite number. Negatives are clamped to 0 (re -3
            // becomes 0) and the result is rounded to 2 decimals. Otherwise Re keeps its initial
            // value.
            if (double.TryParse(ShopTicketSync.JsonBare(raw, "re"), NumberStyles.Float, CultureInfo.InvariantCulture, out re)
                && !double.IsNaN(re) && !double.IsInfinity(re)) r.Re = Math.Round(Math.Max(0d, re), 2, MidpointRounding.AwayFromZero);
            return r;
        }

        // The ledger overlay: a doc that already carries a customer keeps its own; an unassigned doc (matched by
        // uid, or a return by its original number) gets the ledger's customer. Each ledger line with a "re"
        // amount adds a virtual "R.E." debt line.
        private void WhRaApplyLocked(Dictionary<string, WhDl> all)
        {
            if (all == null) return;
            // Any failure while loading the ledger leaves the documents untouched.
            try { WhRaEnsureLocked(); } catch { return; }
            if (_whRaList == null || _whRaList.Count == 0) return;
            Dictionary<string, WhRa> byUid = new Dictionary<string, WhRa>(StringComparer.Ordinal);
            Dictionary<string, WhRa> byNo = new Dictionary<string, WhRa>(StringComparer.OrdinalIgnoreCase);
            foreach (WhRa r in _whRaList)
            {
                // When several ledger lines list the same uid or number, the first line in the
                // file wins. Numbers are matched case-insensitively.
                foreach (string u in r.Uids) if (u.Length > 0 && !byUid.ContainsKey(u)) byUid[u] = r;
                foreach (string no in r.Nos) if (no.Length > 0 && !byNo.ContainsKey(no)) byNo[no] = r;
            }
            // Keys are copied because the loop writes to the map while walking it.
            List<string> keys = new List<string>(all.Keys);
            foreach (string k in keys)
            {
                WhDl d = all[k];
                WhRa r = null;
                // Non-returns are matched by their own uid; returns are matched by their original
                // number against the ledger's nos.
                if (!d.Ret) byUid.TryGetValue(d.Uid, out r);
                else if (d.OrigNo.Length > 0) byNo.TryGetValue(d.OrigNo, out r);
                // A document carrying any of cid, nif or name keeps its own customer.
                if (r == null || d.Cid.Length > 0 || d.Nif.Length > 0 || d.Name.Length > 0) continue;
                // A copy replaces the map entry, so the object the caller put in the map is not
                // modified.
                WhDl c = WhDlCopy(d);
                c.Cid = r.Cid; c.Nif = r.Nif; c.Name = r.Name;
                all[k] = c;
            }
            foreach (WhRa r in _whRaList)
            {
                // The threshold skips amounts that would print as 0.00, and the negated test also
                // skips NaN. With Re already rounded to 2 decimals, this means 0.01 or more.
                if (!(r.Re > 0.004)) continue;
                WhDl e = new WhDl();
                // A later ledger line that produces the same key overwrites the earlier virtual
                // line.
                e.Uid = "re-" + r.Inv;
                e.No = "R.E. " + r.Inv;
                e.At = r.At;
                // Day is the first ten characters of At, the yyyy-MM-dd part of the written
                // layout; a shorter At gives "".
                e.Day = r.At.Length >= 10 ? r.At.Substring(0, 10) : "";
                // Pm "Albaran" makes the line count as albaran debt, while Kind "host" and NoCol
                // keep it out of the due list.
                e.Pm = "Albaran";
                e.Cid = r.Cid; e.Nif = r.Nif; e.Name = r.Name;
                e.Total = r.Re;
                e.Kind = "host";
                e.Dev = r.Dev;
                e.NoCol = true;
                all[e.Uid] = e;
            }
        }

        /// <summary>
        /// Copies only the fields listed; any other WhDl member gets its default value.
        /// </summary>
        private static WhDl WhDlCopy(WhDl d)
        {
            return new WhDl
            {
                Uid = d.Uid, No = d.No, At = d.At, Day = d.Day, Pm = d.Pm,
                Cid = d.Cid, Nif = d.Nif, Name = d.Name, OrigNo = d.OrigNo, RenumFrom = d.RenumFrom,
                Kind = d.Kind, Dev = d.Dev, Total = d.Total, Ret = d.Ret, NoCol = d.NoCol
            };
        }

        // Appends one reassignment to the ledger. A repeated inv is reported as a duplicate; a uid already in
        // the ledger or a doc that is not anonymous is refused.
        private string WhReassignReq(string raw)
        {
            WhRa r = WhRaOf(raw);
            if (r == null) return "{\"ok\":false,\"error\":\"inv\"}";
            if (r.Uids.Count == 0) return "{\"ok\":false,\"error\":\"uids\"}";
            // A name alone is not enough; a cid or a nif is required.
            if (r.Cid.Length == 0 && r.Nif.Length == 0) return "{\"ok\":false,\"error\":\"cust\"}";
            lock (_whDebtLock)
            {
                WhRaEnsureLocked();
                // A repeated inv, matched case-insensitively, writes nothing and reports ok with
                // dup, so retrying the same request is harmless.
                foreach (WhRa x in _whRaList) if (string.Equals(x.Inv, r.Inv, StringComparison.OrdinalIgnoreCase)) return "{\"ok\":true,\"dup\":true}";
                Dictionary<string, WhDl> all = WhDlAllLocked(false);
                foreach (string u in r.Uids)
                {
                    // A uid already claimed by any ledger line is refused, and the reply names
                    // that line's inv.
                    foreach (WhRa x in _whRaList) if (x.Uids.Contains(u))
                            return "{\"ok\":false,\"error\":\"taken\",\"uid\":" + WhQ(u) + ",\"inv\":" + WhQ(x.Inv) + "}";
                    // The recovery exists for anonymous cash albaranes only: returns and docs with a customer
                    // on them are refused.
                    WhDl d;
                    // Uids not found in the document map pass this check; only known returns or
                    // known documents with a customer are refused.
                    if (all.TryGetValue(u, out d) && (d.Ret || d.Cid.Length > 0 || d.Nif.Length > 0 || d.Name.Length > 0))
                        return "{\"ok\":false,\"error\":\"not_varios\",\"uid\":" + WhQ(u) + "}";
                }
                // An empty at defaults to local time in the fixed layout.
                if (r.At.Length == 0) r.At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                StringBuilder sb = new StringBuilder(256);
                sb.Append("{\"inv\":").Append(WhQ(r.Inv)).Append(",\"at\":").Append(WhQ(r.At)).Append(",\"by\":").Append(WhQ(r.By))
                  .Append(",\"device\":").Append(WhQ(r.Dev)).Append(",\"cid\":").Append(WhQ(r.Cid)).Append(",\"nif\":").Append(WhQ(r.Nif))
                  .Append(",\"name\":").Append(WhQ(r.Name)).Append(",\"uids\":[");
                for (int i = 0; i < r.Uids.Count; i++) { if (i > 0) sb.Append(','); sb.Append(WhQ(r.Uids[i])); }
                sb.Append("],\"nos\":[");
                for (int i = 0; i < r.Nos.Count; i++) { if (i > 0) sb.Append(','); sb.Append(WhQ(r.Nos[i])); }
                sb.Append("],\"re\":").Append(WhM(r.Re)).Append("}\n");
                try
                {
                    Directory.CreateDirectory(StoreDir());
                    using (FileStream fs = new FileStream(WhRaFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        // GetBytes emits no byte order mark, so appended lines stay plain UTF-8.
                        byte[] b = Encoding.UTF8.GetBytes(sb.ToString()); fs.Write(b, 0, b.Length); fs.Flush(true);
                    }
                }
                catch (Exception ex) { return "{\"ok\":false,\"error\":\"write\",\"detail\":" + WhQ(ex.Message) + "}"; }
                // -2 never equals a real length or the missing-file -1, so the next
                // WhRaEnsureLocked always re-parses.
                _whRaList = null; _whRaBytes = -2; // force a re-read on the next build
            }
            // Logging happens outside the lock, and a logging failure does not change the reply.
            try { BootLog.Mark("wh-reassign " + r.Inv + " -> " + (r.Nif.Length > 0 ? r.Nif : r.Cid) + " n=" + r.Uids.Count + " re=" + r.Re.ToString("0.00", CultureInfo.InvariantCulture) + " by=" + r.By); } catch { }
            return "{\"ok\":true}";
        }

        // /api/product-suppliers - supplier cost overview served by the host. GET only; op=cheapest returns
        // one product's options, otherwise the full list.
        private HttpRes TryProdSupRoute(HttpReq req, string path, string method, bool loop, string device, string user, string kind)
        {
            // Null tells the caller this route does not handle the path. Checks then run in order:
            // pairing (only for non-loop requests), access, method and hub role.
            if (path != "/api/product-suppliers") return null;
            if (!loop)
            {
                if (IsBlocked(req, device) || !KeyPaired(req))
                    return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
            }
            if (!AllowDb(req)) return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            if (method != "GET") return Json(405, "{\"ok\":false}");
            if (HubKind() == "slave") return Json(409, "{\"ok\":false,\"error\":\"not_host\"}");
            bool cost = QxCostOk(loop, user, kind);
            // Query parameters are read from req.Path.
            string q = req != null ? req.Path : "";
            string op = QueryVal(q, "op") ?? "";
            if (op == "cheapest") return PsuCheapestJson(q, cost);
            return PsuListJson(q, cost);
        }

        // Minutes since PsuEpoch for a date text; 0 when it cannot be read.
        private static int PsuMinOf(string at)
        {
            // The cleaned text is cut to the longest layout it can fill. 19+ characters are parsed
            // with seconds, 16–18 to the minute, 10–15 as a date only, and under 10 gives 0.
            string m = LastArrNorm(at);
            if (m.Length < 10) return 0;
            DateTime dt; string fmt = m.Length >= 19 ? "yyyy-MM-dd HH:mm:ss" : m.Length >= 16 ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd"; string use = m.Length >= 19 ? m.Substring(0, 19) : m.Length >= 16 ? m.Substring(0, 16) : m.Substring(0, 10);
            if (!DateTime.TryParseExact(use, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return 0;
            double mn = (dt - PsuEpoch).TotalMinutes;
            // Results under one minute or beyond int range give 0, so 0 means unknown, and the
            // epoch itself also reads as 0.
            if (mn < 1.0 || mn > 2147483646.0) return 0;
            return (int)mn;
        }

        private static string PsuAtOf(int min)
        {
            // This is the inverse of PsuMinOf at minute precision; 0 or a negative value gives "".
            if (min <= 0) return "";
            return PsuEpoch.AddMinutes(min).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        private static string PsuNum(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            // Rounds to 4 decimals and drops trailing zeros: 1.23456 gives "1.2346" and 2.5 gives
            // "2.5".
            return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        }

        // One entry per supplier: entries of different sources within 10 minutes merge into the Src 1 one
        // (taking the other's cost when set); otherwise the newer wins, Src 1 on a tie. Counts add up.
        private static void PsuPut(List<PsuE> list, PsuE e)
        {
            // A linear scan by supplier number keeps at most one entry per supplier, and every
            // branch writes its result back with list[i]. Example: existing Src 2, Min 100, Cost 3
            // and new Src 1, Min 105, Cost 0 lie within 10 minutes, so the merged entry is Src 1,
            // Min 105, Cost 3, with N summed.
            for (int i = 0; i < list.Count; i++)
            {
                PsuE o = list[i];
                if (o.Sup == e.Sup)
                {
                    int n = o.N + e.N;
                    if (o.Src != e.Src && Math.Abs(o.Min - e.Min) <= 10)
                    {
                        PsuE rem = o.Src == 1 ? o : e; PsuE over = o.Src == 1 ? e : o;
                        PsuE M = rem; M.Min = Math.Max(o.Min, e.Min);
                        if (over.Cost > 0) M.Cost = over.Cost;
                        M.Src = 1; M.N = n; list[i] = M; return;
                    }
                    if (e.Min > o.Min || (e.Min == o.Min && e.Src == 1 && o.Src != 1))
                    {
                        e.N = n; list[i] = e; return;
                    }
                    o.N = n; list[i] = o; return;
                }
            }
            list.Add(e);
        }

        /// <summary>
        /// Assigns dense supplier numbers in order of first sight. SupKeys and SupRaw are indexed
        /// by that number, and the raw text comes from the first occurrence.
        /// </summary>
        private static int PsuSupNo(PsuIdx idx, string key, string raw)
        {
            int n;
            if (idx.SupNo.TryGetValue(key, out n)) return n;
            n = idx.SupKeys.Count;
            idx.SupKeys.Add(key); idx.SupRaw.Add(raw ?? "");
            idx.SupNo[key] = n;
            return n;
        }

        private static bool PsuHasCode(ProdLite p, string bc)
        {
            if (p == null || string.IsNullOrEmpty(bc)) return false;
            return SameCode(p.Barcode, bc) || CodesContain(p.Codes, bc);
        }

        // Product id for a barcode / id pair: 0 = unknown, -1 = barcode shared by several products.
        private int PsuResolveLocked(string bc, string idStr)
        {
            bc = (bc ?? "").Trim();
            idStr = (idStr ?? "").Trim();
            // An id of "0" is treated as no id.
            if (idStr == "0") idStr = "";
            ProdLite byId = null;
            if (idStr.Length > 0 && _prodById != null && _prodById.TryGetValue(idStr, out byId))
            {
                // A product marked Gone is ignored, as if the id were unknown.
                if (byId == null || byId.Gone) byId = null;
            }
            if (bc.Length == 0) return byId == null ? 0 : byId.Id;
            // The id's product wins when it carries the barcode among its barcode or codes.
            if (byId != null && PsuHasCode(byId, bc)) return byId.Id;
            List<ProdLite> group = BcGroupLocked(bc);
            // A barcode shared by several products resolves only through an id; without one the
            // result is -1.
            if (group != null && group.Count > 1) return byId == null ? -1 : byId.Id;
            ProdLite found = null;
            try { found = FindProdLiteLocked(bc, ""); } catch { found = null; }
            // A lookup hit is accepted only if it is not Gone and really carries the barcode; a
            // lookup exception counts as no hit.
            if (found != null && !found.Gone && PsuHasCode(found, bc)) return found.Id;
            return byId == null ? 0 : byId.Id;
        }

        private void PsuApplyRaw(PsuIdx idx, ChSupMap m, PsuRaw r, int pid, bool countN)
        {
            // Costs that are zero, negative, NaN or above 10,000,000 are dropped, as are
            // unassigned suppliers and suppliers with no key.
            if (r == null || !(r.Cost > 0) || r.Cost > 10000000.0) return;
            if (IsUnassignedSupplierToken(r.Sup)) return;
            string key = ChProdSupKey(m, r.Sup);
            if (key.Length == 0) return;
            PsuE e = default(PsuE);
            e.Sup = PsuSupNo(idx, key, r.Sup.Trim());
            e.Min = r.Min;
            e.Cost = (float)r.Cost;
            // A quantity outside the open range 0 to 10,000,000 is stored as 0.
            e.Qty = (r.Qty > 0 && r.Qty < 10000000.0) ? (float)r.Qty : 0f;
            // Only Src 1 rows add to the count, and only when countN is set.
            e.N = (r.Src == 1 && countN) ? 1 : 0;
            e.Src = r.Src;
            List<PsuE> lst;
            // Known products are indexed by id. Shared barcodes (-1) are dropped, and unknown
            // products (0) are indexed by a barcode of 1–64 characters.
            if (pid > 0)
            {
                if (!idx.ById.TryGetValue(pid, out lst)) { lst = new List<PsuE>(2); idx.ById[pid] = lst; }
            }
            else
            {
                if (pid < 0) return; // barcode shared by several products
                string bc = r.Bc.Trim();
                if (bc.Length == 0 || bc.Length > 64) return;
                if (!idx.ByBc.TryGetValue(bc, out lst)) { lst = new List<PsuE>(2); idx.ByBc[bc] = lst; }
            }
            PsuPut(lst, e);
            // Rows counts every applied row, including rows merged into an existing entry.
            idx.Rows++;
        }
    }
}
