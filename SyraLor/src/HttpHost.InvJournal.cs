/*
 * Keeps customer records and recovered invoices safe across two JSON stores. Customer lists are
 * merged by id or NIF, and a newer updatedAt wins. Invoices found in pending queue files, and not
 * already on disk or in the journal, are first appended as one line per batch to a write-through
 * journal file. A debounced timer then compacts the journal: it copies missing customers and
 * invoices into the stores and rewrites the journal without the lines whose invoices are now on
 * disk. Locks are taken as _invCompactLock, then _invFileLock or _invJournalLock, while
 * _invPendLock serializes recovery passes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Customer store path inside the data directory's store folder; InvJournalCustomersMissing
        /// reads it to decide whether journal customers must be written.
        /// </summary>
        public string CustomersFile()
        {
            return Path.Combine(_dataDir, "store", "customers.json");
        }

        /// <summary>
        /// Match key from the "nif" field, trimmed and upper-cased so " b12 " and "B12" are one
        /// customer; an empty result means the record has no NIF key.
        /// </summary>
        private static string CustomerNifKey(string json)
        {
            string nif = ShopTicketSync.JsonStr(json, "nif");
            if (string.IsNullOrEmpty(nif)) return "";
            return nif.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Id key from the bare "id" value; a blank id or "0" counts as no id, so such records fall
        /// back to NIF matching (e.g. "id":0 gives "").
        /// </summary>
        private static string CustomerIdKey(string json)
        {
            string id = ShopTicketSync.JsonBare(json, "id");
            if (string.IsNullOrEmpty(id)) return "";
            id = id.Trim();
            if (id.Length == 0 || id == "0") return "";
            return id;
        }

        /// <summary>
        /// Accepts the flag as bare true or as the string "true", in any letter case; a missing
        /// field or any other value means not deleted.
        /// </summary>
        private static bool CustomerDeleted(string json)
        {
            if (string.IsNullOrEmpty(json)) return false;
            string d = ShopTicketSync.JsonBare(json, "deleted");
            if (string.IsNullOrEmpty(d)) d = ShopTicketSync.JsonStr(json, "deleted");
            return d != null && d.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static string CustomerUpdatedAt(string json)
        {
            return ShopTicketSync.JsonStr(json, "updatedAt");
        }

        /// <summary>
        /// Orders two records by their updatedAt text with ordinal comparison; a record with a
        /// stamp beats one without, and two without are equal. Ordinal order matches time order
        /// only when all stamps share one fixed-width sortable format.
        /// </summary>
        private static int CustomerUpdatedCmp(string a, string b)
        {
            string ua = CustomerUpdatedAt(a);
            string ub = CustomerUpdatedAt(b);
            if (string.IsNullOrEmpty(ua) && string.IsNullOrEmpty(ub)) return 0;
            if (string.IsNullOrEmpty(ua)) return -1;
            if (string.IsNullOrEmpty(ub)) return 1;
            return string.CompareOrdinal(ua, ub);
        }

        /// <summary>
        /// Maps the record's id and NIF keys to its list position; a later record with the same key
        /// overwrites the earlier mapping.
        /// </summary>
        private static void IndexCustomer(string json, int idx, Dictionary<string, int> byId, Dictionary<string, int> byNif)
        {
            string id = CustomerIdKey(json);
            string nif = CustomerNifKey(json);
            if (id.Length > 0) byId[id] = idx;
            if (nif.Length > 0) byNif[nif] = idx;
        }

        /// <summary>
        /// Drops the id and NIF keys of a record that is about to be removed or replaced, so no key
        /// keeps pointing at a stale slot.
        /// </summary>
        private static void UnindexCustomer(string json, Dictionary<string, int> byId, Dictionary<string, int> byNif)
        {
            string id = CustomerIdKey(json);
            string nif = CustomerNifKey(json);
            if (id.Length > 0) byId.Remove(id);
            if (nif.Length > 0) byNif.Remove(nif);
        }

        /// <summary>
        /// Looks up by id first and uses the NIF only when the record has no id or its id is not
        /// indexed; e.g. id 7 unknown but NIF B1 at slot 2 returns 2, and -1 means no match.
        /// </summary>
        private static int FindCustomerIdx(string json, Dictionary<string, int> byId, Dictionary<string, int> byNif)
        {
            string id = CustomerIdKey(json);
            if (id.Length > 0)
            {
                int i;
                if (byId.TryGetValue(id, out i)) return i;
            }
            string nif = CustomerNifKey(json);
            if (nif.Length > 0)
            {
                int n;
                if (byNif.TryGetValue(nif, out n)) return n;
            }
            return -1;
        }

        /// <summary>
        /// Applies one record to the merged list: a deleted record removes its match, an unknown
        /// one is appended, and a known one replaces the stored copy when its updatedAt is equal or
        /// newer, so on a tie the record applied later wins.
        /// </summary>
        private static void UpsertCustomerJson(List<string> list, Dictionary<string, int> byId, Dictionary<string, int> byNif, string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (CustomerDeleted(json))
            {
                int d = FindCustomerIdx(json, byId, byNif);
                if (d >= 0)
                {
                    UnindexCustomer(list[d], byId, byNif);
                    list.RemoveAt(d);
                    // A full reindex is needed because RemoveAt shifts every later record down one
                    // slot, which leaves their stored indexes off by one.
                    byId.Clear();
                    byNif.Clear();
                    for (int r = 0; r < list.Count; r++) IndexCustomer(list[r], r, byId, byNif);
                }
                return;
            }
            int idx = FindCustomerIdx(json, byId, byNif);
            if (idx < 0)
            {
                list.Add(json);
                IndexCustomer(json, list.Count - 1, byId, byNif);
            }
            else if (CustomerUpdatedCmp(json, list[idx]) >= 0)
            {
                // The old copy's keys are removed first because the new JSON may carry a different
                // id or NIF, and the old key would otherwise still resolve to this slot.
                UnindexCustomer(list[idx], byId, byNif);
                list[idx] = json;
                IndexCustomer(json, idx, byId, byNif);
            }
        }

        /// <summary>
        /// Merges an incoming customer list with the one on disk; null lists count as empty. Which
        /// side forms the base decides whether disk-only customers survive.
        /// </summary>
        private static List<string> MergeCustomerJsons(List<string> incoming, List<string> disk)
        {
            List<string> inc = incoming ?? new List<string>();
            List<string> dsk = disk ?? new List<string>();
            var byId = new Dictionary<string, int>(StringComparer.Ordinal);
            var byNif = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var merged = new List<string>();
            // Disk wins only when it is non-empty and incoming has fewer than half as many
            // records: disk 10 and incoming 4 gives 8 < 10, so every disk record is kept and
            // incoming is applied on top; with incoming 5 it is 10 < 10, false, and incoming
            // becomes the base.
            bool diskWins = dsk.Count > 0 && inc.Count * 2 < dsk.Count;
            if (diskWins)
            {
                for (int x = 0; x < dsk.Count; x++) UpsertCustomerJson(merged, byId, byNif, dsk[x]);
                for (int x = 0; x < inc.Count; x++) UpsertCustomerJson(merged, byId, byNif, inc[x]);
                return merged;
            }
            for (int i = 0; i < inc.Count; i++) UpsertCustomerJson(merged, byId, byNif, inc[i]);
            for (int i = 0; i < dsk.Count; i++)
            {
                // In the incoming-based case, disk records can only refresh or delete customers
                // already present, so a customer missing from the incoming list is not restored
                // from disk.
                if (FindCustomerIdx(dsk[i], byId, byNif) >= 0) UpsertCustomerJson(merged, byId, byNif, dsk[i]);
            }
            return merged;
        }

        /// <summary>
        /// Finds the first "[" after the "deletedCustomerIds" key and the first "]" after it,
        /// splits the text between them on commas, and adds each positive integer in invariant
        /// form; e.g. "[ 3, 05,-1,x]" adds "3" and "5".
        /// </summary>
        private static void ReadDeletedCustomerIds(string json, HashSet<string> into)
        {
            if (string.IsNullOrEmpty(json) || into == null) return;
            int k = json.IndexOf("\"deletedCustomerIds\"", StringComparison.Ordinal);
            if (k < 0) return;
            int a = json.IndexOf('[', k), z = a >= 0 ? json.IndexOf(']', a) : -1;
            if (a < 0 || z < 0) return;
            string inner = json.Substring(a + 1, z - a - 1);
            foreach (string tok in inner.Split(','))
            {
                int id;
                if (int.TryParse(tok.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0)
                    into.Add(id.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the element after a removed one; records
        /// without an id are always kept.
        /// </summary>
        private static void DropDeletedCustomers(List<string> list, HashSet<string> gone)
        {
            if (list == null || gone == null || gone.Count == 0) return;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                string id = CustomerIdKey(list[i]);
                if (id.Length > 0 && gone.Contains(id)) list.RemoveAt(i);
            }
        }

        /// <summary>Builds a full customers.json (list + tombstones + counters).</summary>
        private static byte[] BuildCustomersStoreBytes(List<string> list, int nextId, HashSet<string> gone, int nextCode = 0)
        {
            // Customer records are copied verbatim, tombstones are parsed again and invalid or
            // non-positive entries skipped, nextCustomerId is at least 1, and nextCustomerCode is
            // written only when positive; e.g. nextId 0 and gone {"4","x"} yield
            // "deletedCustomerIds":[4],"nextCustomerId":1.
            var sb = new StringBuilder();
            sb.Append("{\"customers\":[");
            if (list != null)
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(list[i]);
                }
            sb.Append("],\"deletedCustomerIds\":[");
            if (gone != null)
            {
                bool first = true;
                foreach (string ent in gone)
                {
                    int id;
                    if (!int.TryParse(ent, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(id);
                }
            }
            sb.Append("],\"nextCustomerId\":");
            sb.Append(nextId < 1 ? 1 : nextId);
            if (nextCode > 0)
            {
                sb.Append(",\"nextCustomerCode\":").Append(nextCode.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append('}');
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Returns the larger of the hint (at least 1) and the highest numeric id plus one; ids
        /// that fail to parse leave id at 0 and change nothing. E.g. hint 5 with ids 3 and 9 gives
        /// 10.
        /// </summary>
        private static int MaxCustomerNextId(List<string> list, int hint)
        {
            int next = hint < 1 ? 1 : hint;
            if (list == null) return next;
            for (int i = 0; i < list.Count; i++)
            {
                int id;
                int.TryParse(CustomerIdKey(list[i]), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
                if (id >= next) next = id + 1;
            }
            return next;
        }

        // ---- invoice journal -------------------------------------------
        // invoices.json is a snapshot that gets rewritten. Recovered invoices
        // are appended to the journal first (write-through), then merged into
        // the snapshot. Reads and compaction merge missing invoices from it.

        // Lock order everywhere: _invCompactLock, then _invJournalLock.
        private bool InvJournalAppend(List<string> invoices, List<string> customers)
        {
            // Builds one newline-terminated journal record holding a timestamp, the invoices and
            // the customers before taking the lock, so the lock covers only file I/O. Customers
            // whose InvJournalOneLine text is empty are skipped; invoices are not.
            var line = new StringBuilder(4096);
            line.Append("{\"at\":").Append(JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));
            line.Append(",\"invoices\":[");
            for (int i = 0; i < invoices.Count; i++)
            {
                if (i > 0) line.Append(',');
                line.Append(InvJournalOneLine(invoices[i]));
            }
            line.Append("],\"customers\":[");
            int ci = 0;
            for (int i = 0; customers != null && i < customers.Count; i++)
            {
                string cj = InvJournalOneLine(customers[i]);
                if (cj.Length == 0) continue;
                if (ci++ > 0) line.Append(',');
                line.Append(cj);
            }
            line.Append("]}\n");
            byte[] data = Encoding.UTF8.GetBytes(line.ToString());
            var sw = Stopwatch.StartNew();
            lock (_invJournalLock)
            {
                // Up to 8 attempts, sleeping 30 ms after an I/O or access error such as a sharing
                // conflict; any other exception stops retrying at once.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
                        // ReadWrite access lets the last byte be inspected, FileShare.Read lets
                        // readers open the journal meanwhile, and WriteThrough together with
                        // Flush(true) puts the record on disk before true is returned, which
                        // callers rely on before merging elsewhere.
                        using (var fs = new FileStream(InvJournalFile(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough))
                        {
                            // Last record may lack a trailing '\n' (power loss) — heal before append.
                            long len = fs.Length;
                            if (len > 0)
                            {
                                // Without the added newline the new record would be joined to the
                                // torn tail on one line, and InvJournalLineOk would then reject
                                // both.
                                fs.Seek(len - 1, SeekOrigin.Begin);
                                if (fs.ReadByte() != 10) fs.WriteByte((byte)'\n');
                            }
                            fs.Seek(0, SeekOrigin.End);
                            fs.Write(data, 0, data.Length);
                            fs.Flush(true);
                        }
                        // Appends taking more than 300 ms are logged with their attempt count;
                        // logging failures are ignored so they cannot turn a successful append
                        // into a failure.
                        if (sw.ElapsedMilliseconds > 300)
                        {
                            try { BootLog.Mark("[host] inv-journal append slow ms=" + sw.ElapsedMilliseconds + " tries=" + (attempt + 1)); } catch { }
                        }
                        return true;
                    }
                    catch (IOException) { try { Thread.Sleep(30); } catch { } }
                    catch (UnauthorizedAccessException) { try { Thread.Sleep(30); } catch { } }
                    catch { break; }
                }
            }
            // Reached after all attempts fail or on an unexpected error; false makes InvRecoverAdd
            // return -1, so the pending files are read again on a later pass.
            try { BootLog.Mark("[host] inv-journal append failed n=" + invoices.Count); } catch { }
            return false;
        }

        /// <summary>
        /// True when line is a complete one-line JSON object {...} outside of string literals.
        /// </summary>
        private static bool InvJournalLineOk(string s)
        {
            // Counts { and [ together as depth while skipping everything inside string literals;
            // e.g. {"a":"}"} passes because the quoted brace is ignored, while a torn
            // {"invoices":[{ fails.
            if (string.IsNullOrEmpty(s) || s[0] != '{' || s[s.Length - 1] != '}') return false;
            int depth = 0;
            bool inStr = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (inStr)
                {
                    // Skips the escaped character so \" does not end the string.
                    if (c == '\\' && i + 1 < s.Length) { i++; continue; }
                    if (c == '"') { inStr = false; }
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') depth++;
                else if (c == '[') depth++;
                else if (c == '}') { depth--; if (depth < 0) return false; }
                else if (c == ']') { depth--; if (depth < 0) return false; }
            }
            return depth == 0 && !inStr;
        }

        /// <summary>
        /// Only the file read happens under the journal lock. A missing journal gives an empty
        /// list, and a failed read gives null, which callers treat as unreadable and a reason to
        /// retry, not as empty. Blank, BOM-prefixed and incomplete lines are cleaned or dropped.
        /// </summary>
        private List<string> InvJournalLines()
        {
            var joinLines = new List<string>();
            byte[] data;
            lock (_invJournalLock)
            {
                string jf = InvJournalFile();
                if (!File.Exists(jf)) return joinLines;
                data = ReadPendingFile(jf);
            }
            if (data == null) return null;
            string all = Encoding.UTF8.GetString(data);
            string[] seen = all.Split('\n');
            for (int i = 0; i < seen.Length; i++)
            {
                string one = seen[i].Trim().TrimStart('\uFEFF');
                if (one.Length == 0) continue;
                if (!InvJournalLineOk(one)) continue;
                joinLines.Add(one);
            }
            return joinLines;
        }

        private static void InvJournalCollect(List<string> lines, List<string> invs, List<string> custs)
        {
            var seenInv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenCst = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int x = lines.Count - 1; x >= 0; x--)
            {
                byte[] one = Encoding.UTF8.GetBytes(lines[x]);
                List<string> lineInvs = ShopTicketSync.ObjectsInArray(one, "invoices");
                for (int k = lineInvs.Count - 1; k >= 0; k--)
                {
                    string num = ShopTicketSync.JsonStr(lineInvs[k], "invoice_number");
                    if (num.Length == 0 || !seenInv.Add(num)) continue;
                    invs.Insert(0, lineInvs[k]);
                }
                if (custs == null) continue;
                List<string> lineCusts = ShopTicketSync.ObjectsInArray(one, "customers");
                for (int c = lineCusts.Count - 1; c >= 0; c--)
                {
                    string idk = CustomerIdKey(lineCusts[c]);
                    // The "i:" and "n:" prefixes keep an id key and a NIF key with the same text
                    // from colliding; the id is used whenever present.
                    string key = idk.Length > 0 ? ("i:" + idk) : (CustomerNifKey(lineCusts[c]).Length > 0 ? ("n:" + CustomerNifKey(lineCusts[c])) : "");
                    if (key.Length == 0 || !seenCst.Add(key)) continue;
                    custs.Insert(0, lineCusts[c]);
                }
            }
        }

        /// <summary>
        /// Returns the list with journal invoices it lacks in front, so they are visible before
        /// compaction. A missing or unreadable journal, or nothing missing, returns the same list
        /// instance, which may be null.
        /// </summary>
        private List<string> InvJournalPrepend(List<string> list)
        {
            List<string> joinLines = InvJournalLines();
            if (joinLines == null || joinLines.Count == 0) return list;

            var allInvs = new List<string>();
            InvJournalCollect(joinLines, allInvs, null);
            if (allInvs.Count == 0) return list;

            var byNum = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; list != null && i < list.Count; i++)
            {
                string num = ShopTicketSync.JsonStr(list[i], "invoice_number");
                if (num.Length > 0) byNum.Add(num);
            }

            var missing = new List<string>();
            // Walking allInvs backwards puts the missing invoices newest first ahead of the
            // existing list; numbers here are never empty because InvJournalCollect drops invoices
            // without one.
            for (int i = allInvs.Count - 1; i >= 0; i--)
            {
                string num = ShopTicketSync.JsonStr(allInvs[i], "invoice_number");
                if (!byNum.Contains(num)) missing.Add(allInvs[i]);
            }
            if (missing.Count == 0) return list;

            if (list != null) missing.AddRange(list);
            return missing;
        }

        /// <summary>
        /// Passes the journal's customers, with the current list, to CustMergeKeep; the invoice
        /// list is collected only because InvJournalCollect requires one. The input is returned
        /// unchanged when the journal is missing, unreadable or holds no customers.
        /// </summary>
        private List<string> InvJournalMergeCustomers(List<string> all)
        {
            List<string> joinLines = InvJournalLines();
            if (joinLines == null || joinLines.Count == 0) return all;
            var inv = new List<string>();
            var cust = new List<string>();
            InvJournalCollect(joinLines, inv, cust);
            if (cust.Count == 0) return all;
            return CustMergeKeep(cust, all ?? new List<string>());
        }

        /// <summary>
        /// Starts pending-file polling, then schedules a compaction in 5 s when a journal already
        /// exists so that lines left from an earlier run get merged. The two steps fail
        /// independently.
        /// </summary>
        private void StartInvJournalAgent()
        {
            try { StartInvPendingAgent(); } catch { }
            try
            {
                if (File.Exists(InvJournalFile()))
                    InvJournalCompactSoon(5000);
            }
            catch { }
        }

        private void InvJournalCompactSoon()
        {
            InvJournalCompactSoon(InvCompactDelayMs);
        }

        /// <summary>
        /// Debounces compaction with a ceiling: each call moves the one-shot timer to delayMs, but
        /// never later than one minute after the first request since the last successful
        /// compaction. E.g. with a 10 s delay and a call at 55 s, maxWait is 5000, so it fires at
        /// 60 s. The journal lock guards the timer and _invCompactFirstTicks.
        /// </summary>
        private void InvJournalCompactSoon(int delayMs)
        {
            lock (_invJournalLock)
            {
                long now = DateTime.UtcNow.Ticks;
                if (_invCompactFirstTicks == 0) _invCompactFirstTicks = now;
                long maxWait = (_invCompactFirstTicks + TimeSpan.FromMinutes(1).Ticks - now) / TimeSpan.TicksPerMillisecond;
                int due = delayMs;
                if (maxWait < due) due = maxWait < 0 ? 0 : (int)maxWait;
                if (_invCompactTimer == null)
                    _invCompactTimer = new Timer(delegate { InvJournalCompactTick(); }, null, due, Timeout.Infinite);
                else
                    _invCompactTimer.Change(due, Timeout.Infinite);
            }
        }

        /// <summary>
        /// A failed or throwing compaction is retried in 30 s; _invCompactFirstTicks is left set,
        /// so the one-minute ceiling still applies to further requests.
        /// </summary>
        private void InvJournalCompactTick()
        {
            bool ok = false;
            try { ok = InvJournalCompact(); }
            catch { ok = false; }
            if (ok) return;
            lock (_invJournalLock)
            {
                try { if (_invCompactTimer != null) _invCompactTimer.Change(30000, Timeout.Infinite); } catch { }
            }
        }

        /// <summary>
        /// Invoice numbers already on disk. null = cannot trust (missing/corrupt).
        /// </summary>
        private Dictionary<string, string> InvNumbersOnDisk()
        {
            // Maps each invoice number in the store to its hash, the first occurrence winning. A
            // failed ReadStoreForWrite returns null so callers abort, while null content gives an
            // empty map.
            var on = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            byte[] cur;
            if (!ReadStoreForWrite(InvoicesFile(), out cur)) return null;
            if (cur == null) return on;
            List<string> curInv = ShopTicketSync.ObjectsInArray(cur, "invoices");
            for (int i = 0; i < curInv.Count; i++)
            {
                string num = ShopTicketSync.JsonStr(curInv[i], "invoice_number");
                if (num.Length > 0 && !on.ContainsKey(num))
                    on[num] = ShopTicketSync.JsonStr(curInv[i], "hash");
            }
            return on;
        }

        /// <summary>
        /// True if journal customers are missing or stale vs customers.json.
        /// </summary>
        private bool InvJournalCustomersMissing(List<string> custs)
        {
            // True means customers.json must be written: the store cannot be read, a journal
            // customer has no id or NIF match there, or the journal copy has a strictly newer
            // updatedAt. Customers whose id is tombstoned are ignored so deleted customers do not
            // force a rewrite.
            byte[] robot;
            if (!ReadStoreForWrite(CustomersFile(), out robot)) return true;
            List<string> list = robot != null ? ShopTicketSync.ObjectsInArray(robot, "customers") : new List<string>();
            var gone = new HashSet<string>(StringComparer.Ordinal);
            if (robot != null) ReadDeletedCustomerIds(Encoding.UTF8.GetString(robot), gone);

            var byId = new Dictionary<string, int>(StringComparer.Ordinal);
            var byNif = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < list.Count; i++) IndexCustomer(list[i], i, byId, byNif);

            for (int i = 0; i < custs.Count; i++)
            {
                string cid = CustomerIdKey(custs[i]);
                if (cid.Length > 0 && gone.Contains(cid)) continue;
                int idx = FindCustomerIdx(custs[i], byId, byNif);
                if (idx < 0) return true;
                if (CustomerUpdatedCmp(custs[i], list[idx]) > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs in a fixed order: read the journal, bring customers up to date, write invoices
        /// missing from the store under _invFileLock, work out which lines are fully on disk, then
        /// rewrite the journal under its own lock. Any false return leads to a retry from
        /// InvJournalCompactTick.
        /// </summary>
        private bool InvJournalCompact()
        {
            lock (_invCompactLock)
            {
                List<string> joinLines = InvJournalLines();
                if (joinLines == null) return false; // unreadable — try later
                var allInvs = new List<string>();
                var allCusts = new List<string>();
                InvJournalCollect(joinLines, allInvs, allCusts);
                if (allCusts.Count > 0 && InvJournalCustomersMissing(allCusts))
                {
                    // A failed customer write stops compaction before any invoice work, leaving
                    // the journal untouched.
                    if (!WriteCustomersRawOk("{\"customers\":[" + string.Join(",", allCusts.ToArray()) + "]}"))
                        return false;
                }

                Dictionary<string, string> on;
                bool invLocked = false;
                try
                {
                    // The ref flag lets the finally block release the monitor only when it was
                    // actually acquired, including on the early returns inside the try.
                    Monitor.Enter(_invFileLock, ref invLocked);
                    on = InvNumbersOnDisk();
                    if (on == null) return false;

                    var missing = new List<string>();
                    for (int i = 0; i < allInvs.Count; i++)
                    {
                        string num = ShopTicketSync.JsonStr(allInvs[i], "invoice_number");
                        // Only numbers absent from the store are written; an invoice that shares a
                        // number but has a different hash is not overwritten, and
                        // InvJournalLineMerged keeps its line.
                        if (!on.ContainsKey(num)) missing.Add(allInvs[i]);
                    }
                    if (missing.Count > 0)
                    {
                        if (!WriteInvoicesRawLocked("{\"invoices\":[" + string.Join(",", missing.ToArray()) + "]}"))
                            return false;
                        // Re-reading makes the merged-line check use the store as it now stands on
                        // disk.
                        on = InvNumbersOnDisk();
                        if (on == null) return false;
                    }
                }
                finally { if (invLocked) Monitor.Exit(_invFileLock); }

                var mergedLines = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < joinLines.Count; i++)
                {
                    if (InvJournalLineMerged(joinLines[i], on)) mergedLines.Add(joinLines[i]);
                }

                lock (_invJournalLock)
                {
                    string jf = InvJournalFile();
                    // The journal is read again under its lock because appends may have happened
                    // since InvJournalLines. Those new lines are not in mergedLines and so are
                    // kept. A vanished file counts as done, while an unreadable one fails.
                    byte[] data = File.Exists(jf) ? ReadPendingFile(jf) : null;
                    if (data == null)
                    {
                        if (!File.Exists(jf))
                        {
                            _invCompactFirstTicks = 0;
                            return true;
                        }
                        return false;
                    }

                    string[] lines = Encoding.UTF8.GetString(data).Split('\n');
                    var keep = new StringBuilder();
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i].Trim().TrimStart('\uFEFF');
                        if (line.Length == 0) continue;
                        if (!InvJournalLineOk(line)) continue; // drop crash-truncated tail
                        if (mergedLines.Contains(line)) continue;
                        keep.Append(line).Append('\n');
                    }

                    // When every line is merged the journal is deleted, along with any .bak
                    // sibling, where a delete failure is ignored; a failure to delete the journal
                    // itself makes the pass fail.
                    if (keep.Length == 0)
                    {
                        try { File.Delete(jf); }
                        catch { return false; }
                        try { if (File.Exists(jf + ".bak")) File.Delete(jf + ".bak"); }
                        catch { }
                        _invCompactFirstTicks = 0;
                        return true;
                    }
                    // Otherwise the remaining lines are written through WriteAtomicOk; the ceiling
                    // timestamp is reset only when this succeeds.
                    if (!WriteAtomicOk(jf, Encoding.UTF8.GetBytes(keep.ToString()))) return false;
                    _invCompactFirstTicks = 0;
                }
                return true;
            }
        }

        /// <summary>
        /// A line counts as merged when every numbered invoice in it is on disk and, where both
        /// hashes are non-empty, the hashes match. E.g. F-17 with hash abc in the journal but abd
        /// on disk keeps the line and logs it. A line with no numbered invoices counts as merged.
        /// </summary>
        private bool InvJournalLineMerged(string line, Dictionary<string, string> onDisk)
        {
            List<string> cur = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(line), "invoices");
            for (int k = 0; k < cur.Count; k++)
            {
                string num = ShopTicketSync.JsonStr(cur[k], "invoice_number");
                if (num.Length == 0) continue;
                string disk;
                if (!onDisk.TryGetValue(num, out disk)) return false;
                string h = ShopTicketSync.JsonStr(cur[k], "hash");
                if (disk.Length > 0 && h.Length > 0 && !string.Equals(disk, h, StringComparison.Ordinal))
                {
                    try { BootLog.Mark("[host] inv-journal kept " + num + " (same number, different invoice on disk)"); } catch { }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One recovery pass tagged "boot"; errors are swallowed.
        /// </summary>
        private void InvPendingBoot()
        {
            try { InvRecoverPending("boot"); } catch { }
        }

        /// <summary>
        /// Recovers every InvPendTickMs, the first pass after the same delay; each tick's
        /// exceptions are swallowed so later ticks still run.
        /// </summary>
        private void StartInvPendingAgent()
        {
            try
            {
                _invPendTimer = new Timer(delegate { try { InvRecoverPending("tick"); } catch { } }, null, InvPendTickMs, InvPendTickMs);
            }
            catch { }
        }

        /// <summary>
        /// Change stamp of the form "length:ticks"; "" means the file does not exist, and null
        /// means it could not be checked, so the caller skips it and records nothing for that pass.
        /// </summary>
        private static string InvPendStamp(string file)
        {
            try
            {
                var fi = new FileInfo(file);
                if (!fi.Exists) return "";
                return fi.Length.ToString() + ":" + fi.LastWriteTimeUtc.Ticks.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Recover invoices left in the pending queue files. A file is re-read
        /// whenever its size or modification time changes.
        /// </summary>
        private int InvRecoverPending(string why)
        {
            // Slave hubs recover nothing. _invPendLock stops boot and timer passes from
            // overlapping, and only files whose stamp changed since the last recorded pass are
            // read.
            if (HubKind() == "slave") return 0;
            lock (_invPendLock)
            {
                string[] files = PendingQueueFiles();
                var invs = new List<string>();
                var custs = new List<string>();
                var next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int fi = 0; fi < files.Length; fi++)
                {
                    string stamp = InvPendStamp(files[fi]);
                    if (stamp == null) continue;
                    string seen;
                    // An unchanged stamp means the file was already handled.
                    if (_invPendSeen.TryGetValue(files[fi], out seen) && seen == stamp) continue;
                    if (stamp.Length > 0)
                    {
                        byte[] robot = ReadPendingFile(files[fi]);
                        if (robot == null) continue;
                        invs.AddRange(ShopTicketSync.ObjectsInArray(robot, "invoices"));
                        custs.AddRange(ShopTicketSync.ObjectsInArray(robot, "customers"));
                    }
                    next[files[fi]] = stamp;
                }
                int recovered = 0;
                if (invs.Count > 0)
                {
                    recovered = InvRecoverAdd(invs, custs, why);
                    if (recovered < 0) return 0;
                }
                // Stamps are recorded only after recovery succeeded or there was nothing to add,
                // so after a failed pass the same files are read again.
                foreach (KeyValuePair<string, string> kv in next) _invPendSeen[kv.Key] = kv.Value;
                return recovered;
            }
        }

        /// <summary>
        /// Accepts only invoices whose number is in neither the store nor the journal; -1 is
        /// returned when either cannot be read. Customers ride along only if their NIF matches an
        /// accepted invoice's "nif" field and they are not marked deleted. The journal append must
        /// succeed before anything else happens.
        /// </summary>
        private int InvRecoverAdd(List<string> invs, List<string> custs, string why)
        {
            Dictionary<string, string> on = InvNumbersOnDisk();
            List<string> joinLines = InvJournalLines();
            if (on == null || joinLines == null) return -1;
            var have = new HashSet<string>(on.Keys, StringComparer.OrdinalIgnoreCase);
            var allInvs = new List<string>();
            InvJournalCollect(joinLines, allInvs, null);
            for (int i = 0; i < allInvs.Count; i++) have.Add(ShopTicketSync.JsonStr(allInvs[i], "invoice_number"));

            var acceptedInv = new List<string>();
            var acceptedNifs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var recNums = new StringBuilder();
            for (int i = invs.Count - 1; i >= 0; i--)
            {
                string num = ShopTicketSync.JsonStr(invs[i], "invoice_number");
                // have.Add also removes duplicates within the batch; walking backwards means the
                // last copy wins: [A, B, A'] with A' numbered like A yields [B, A'].
                if (num.Length == 0 || !have.Add(num)) continue;
                acceptedInv.Insert(0, invs[i]);
                string n = CustomerNifKey(invs[i]);
                if (n.Length > 0) acceptedNifs.Add(n);
                recNums.Insert(0, num + " ");
            }
            if (acceptedInv.Count == 0) return 0;

            var acceptedCust = new List<string>();
            var custSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int c = custs.Count - 1; c >= 0; c--)
            {
                // Customers are kept once per NIF, the last copy winning, and only for NIFs of
                // invoices accepted in this batch.
                string nif = CustomerNifKey(custs[c]);
                if (nif.Length == 0 || !acceptedNifs.Contains(nif)) continue;
                if (CustomerDeleted(custs[c])) continue;
                if (!custSeen.Add(nif)) continue;
                acceptedCust.Insert(0, custs[c]);
            }

            // Durable journal first.
            if (!InvJournalAppend(acceptedInv, acceptedCust)) return -1;

            // A failure in MergeIncomingSeries is ignored because the invoices are already in the
            // journal, and the scheduled compaction writes any that are still missing into the
            // invoice store.
            try { MergeIncomingSeries(null, null, acceptedInv); } catch { }
            InvJournalCompactSoon();
            try { BootLog.Mark("[host] inv-pending " + why + " recovered=" + acceptedInv.Count + " customers=" + acceptedCust.Count + " " + recNums.ToString().Trim()); } catch { }
            return acceptedInv.Count;
        }

    }
}
