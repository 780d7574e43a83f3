/*
 * Keeps three kinds of store data. The first is a keep-alive file of claimed held stocktakes, with
 * at most one record per uid, read and written through a small top-level JSON scanner. The second
 * is invoices.json, where incoming invoices are merged with stored ones and with the journal, and
 * the official numbering counters only ever rise. The third is the ticket layout file. Invoice
 * writes go through WriteInvoicesRawOk, which holds _invFileLock and writes invoices.json; only
 * after that succeeds does it patch the bundled copy in the shop file under _shopWriteLock.
 * HandleInvJournal and InvJournalIngest try the journal first and fall back to that same direct
 * write.
 */
using System;
using System.IO;
using System.Text;

namespace SyraLor {
    public sealed partial class HttpHost {
        // ===== Held-stocktakes claim keep-alive =====
        private static System.Collections.Generic.Dictionary<string, string> HeldStkTop(string obj) {
            // Splits only the top level of a JSON object into a map from each unquoted key to the
            // raw text of its value, so nested objects and arrays stay as strings for a second
            // pass. Any structural problem gives null, never a partial map. A repeated key keeps
            // its last value because the indexer overwrites.
            if (string.IsNullOrEmpty(obj)) return null;
            string t = obj.Trim();
            if (t.Length < 2 || t[0] != '{') return null;
            var d = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            int i = HeldStkSkipWs(t, 1);
            // Caps the loop at 100000 passes so a scanner that stops advancing cannot spin
            // forever; hitting the cap, or running off the end without a closing brace, falls
            // through to null.
            int guard = 0;
            while (i < t.Length && guard++ < 100000) {
                if (t[i] == '}') return d;
                // Commas are skipped without checking that they sit between pairs, so "{,\"a\":1}"
                // still parses to one entry.
                if (t[i] == ',') { i = HeldStkSkipWs(t, i + 1); continue; }
                if (t[i] != '"') return null;
                int k0 = HeldStkValueEnd(t, i);
                if (k0 < 0) return null;
                // k0 is the index of the key's closing quote, so the substring includes both
                // quotes before unquoting.
                string key = HeldStkUnquote(t.Substring(i, k0 - i + 1));
                i = HeldStkSkipWs(t, k0 + 1);
                if (i >= t.Length || t[i] != ':') return null;
                i = HeldStkSkipWs(t, i + 1);
                int v0 = HeldStkValueEnd(t, i);
                if (v0 < 0) return null;
                d[key] = t.Substring(i, v0 - i + 1);
                i = HeldStkSkipWs(t, v0 + 1);
            }
            return null;
        }

        // Split a JSON array into its top-level element texts.
        private static System.Collections.Generic.List<string> HeldStkArrayItems(string arr) {
            // Unlike HeldStkTop, a problem here keeps what was already collected instead of
            // failing; non-array input gives an empty list, and the guard allows up to 1000000
            // passes.
            var list = new System.Collections.Generic.List<string>();
            if (string.IsNullOrEmpty(arr)) return list;
            string t = arr.Trim();
            if (t.Length < 2 || t[0] != '[') return list;
            int i = HeldStkSkipWs(t, 1);
            int guard = 0;
            while (i < t.Length && guard++ < 1000000) {
                if (t[i] == ']') break;
                if (t[i] == ',') { i = HeldStkSkipWs(t, i + 1); continue; }
                int e = HeldStkValueEnd(t, i);
                // An element whose end cannot be found stops the split, so elements before it are
                // still returned.
                if (e < 0) break;
                list.Add(t.Substring(i, e - i + 1));
                i = HeldStkSkipWs(t, e + 1);
            }
            return list;
        }

        private string HeldStkKeepFile() {
            return Path.Combine(StoreDir(), "held-stocktakes-claimed.json");
        }

        private static long HeldStkKeepNowMs() {
            // Milliseconds since the Unix epoch in UTC; the same clock stamps records in
            // HeldStkKeepNoteLocked and computes the expiry cut.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static long HeldStkKeepCutMs() {
            // 604800000 is 7 × 24 × 60 × 60 × 1000; records stamped before this cut are dropped by
            // the writer and refused by the finder.
            return HeldStkKeepNowMs() - 604800000L; // 7 days
        }

        // Read the claim keep-alive store. NULL when the file exists but is unreadable/malformed
        // (caller must preserve it — never clobber what it cannot parse). Empty list when absent.
        private System.Collections.Generic.List<HeldStkKeepRec> HeldStkKeepRead() {
            // Single claim entries that fail checks are skipped without failing the whole read. An
            // entry needs a non-empty uid and dev, a hold whose text starts with '{', and an
            // integer "at". Expired records are not filtered here.
            var outList = new System.Collections.Generic.List<HeldStkKeepRec>();
            string fp = HeldStkKeepFile();
            if (!File.Exists(fp)) return outList;
            byte[] raw;
            try { raw = File.ReadAllBytes(fp); }
            catch { return null; }
            // A zero-length file counts as malformed, so the caller preserves it rather than
            // overwriting it.
            if (raw == null || raw.Length == 0) return null;
            string s = Encoding.UTF8.GetString(raw).Trim().TrimStart('\uFEFF');
            var top = HeldStkTop(s);
            string arr;
            // The top level must carry a "claims" value that starts with '['; for example
            // {"v":1,"claims":{}} yields null, not an empty list.
            if (top == null || !top.TryGetValue("claims", out arr) || arr == null || arr.Length < 2 || arr[0] != '[') return null;
            var items = HeldStkArrayItems(arr);
            for (int k = 0; k < items.Count; k++) {
                var m = HeldStkTop(items[k]);
                string hold;
                if (m == null || !m.TryGetValue("hold", out hold) || hold == null) continue;
                var rec = new HeldStkKeepRec();
                rec.Uid = HeldStkStr(m, "uid").Trim();
                rec.Dev = HeldStkStr(m, "dev").Trim();
                // The hold stays as raw JSON object text; HeldStkKeepWrite appends it verbatim, so
                // the leading '{' check below is what keeps the file parseable.
                rec.Hold = hold.Trim();
                if (rec.Uid.Length == 0 || rec.Dev.Length == 0 || rec.Hold.Length < 2 || rec.Hold[0] != '{') continue;
                long at;
                // A missing or non-numeric "at" drops the entry, since expiry cannot be judged
                // without it.
                if (!long.TryParse(HeldStkStr(m, "at"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out at)) continue;
                rec.At = at;
                outList.Add(rec);
            }
            return outList;
        }

        // Keep the store bounded: 200 live claims / 60MB of holds, in list order.
        private bool HeldStkKeepWrite(System.Collections.Generic.List<HeldStkKeepRec> list) {
            // Records go out in list order, skipping nulls and expired entries. Writing stops at
            // the first record that would pass 200 records or 62914560 hold characters (60 × 1024
            // × 1024, counted in chars, not bytes). Because HeldStkKeepNoteLocked puts the newest
            // record first, the oldest records are the ones cut.
            long cut = HeldStkKeepCutMs();
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"v\":1,\"claims\":[");
            int kept = 0;
            long held = 0;
            for (int i = 0; i < list.Count; i++) {
                var c = list[i];
                if (c == null || c.At < cut) continue;
                // This is a break, not a skip: once one hold would overflow the cap, every later
                // record is dropped too, even small ones.
                if (kept >= 200 || held + c.Hold.Length > 62914560L) break;
                if (kept > 0) sb.Append(',');
                sb.Append("{\"uid\":").Append(JsonQuote(c.Uid));
                sb.Append(",\"dev\":").Append(JsonQuote(c.Dev));
                sb.Append(",\"at\":").Append(c.At.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"hold\":").Append(c.Hold).Append('}');
                kept++;
                held += c.Hold.Length;
            }
            sb.Append("]}");
            try {
                Directory.CreateDirectory(StoreDir());
                // Any exception from creating the folder or writing becomes false; otherwise
                // WriteAtomicOk's own result is returned.
                return WriteAtomicOk(HeldStkKeepFile(), Encoding.UTF8.GetBytes(sb.ToString()), true);
            } catch { return false; }
        }

        // Upsert this claim's hold, then prune + cap atomically.
        private void HeldStkKeepNoteLocked(string uid, string dev, string hold) {
            // Builds a new list with this claim first, stamped now, followed by every older record
            // whose uid differs. That keeps at most one record per uid and keeps the list
            // newest-first, which the write caps depend on.
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(dev) || string.IsNullOrEmpty(hold)) return;
            try {
                var list = HeldStkKeepRead();
                if (list == null) {
                    // Present but unreadable: preserve it for forensics, then start a fresh store.
                    try { string fp = HeldStkKeepFile(); File.Move(fp, fp + ".bad-" + System.DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { }
                    // The rename is best effort; either way the claim is recorded into a fresh
                    // list, so older claims from the unreadable file are not carried over.
                    list = new System.Collections.Generic.List<HeldStkKeepRec>();
                }
                var rebuilt = new System.Collections.Generic.List<HeldStkKeepRec>(list.Count + 1);
                var rec = new HeldStkKeepRec();
                rec.Uid = uid; rec.Dev = dev; rec.Hold = hold.Trim(); rec.At = HeldStkKeepNowMs();
                rebuilt.Add(rec);
                for (int i = 0; i < list.Count; i++) {
                    // Matching is by uid alone with ordinal comparison, so a claim from another
                    // device replaces the previous device's record for that uid.
                    if (list[i] != null && !string.Equals(list[i].Uid, uid, StringComparison.Ordinal)) rebuilt.Add(list[i]);
                }
                // The write result is ignored and all exceptions are swallowed, so a failed note
                // never reaches the caller.
                HeldStkKeepWrite(rebuilt);
            } catch { /* advisory only */ }
        }

        // The hold is returned only for the same claim and device, and only while it is unexpired.
        private string HeldStkKeepFindLocked(string uid, string dev) {
            // Looks only at the first record for the uid, which is the only one after
            // HeldStkKeepNoteLocked. If that record is expired or belongs to another device, the
            // result is null rather than a further search. For example, a record for device A
            // stamped eight days ago returns null even when device A asks.
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(dev)) return null;
            System.Collections.Generic.List<HeldStkKeepRec> list;
            try { list = HeldStkKeepRead(); } catch { return null; }
            // An unreadable store reads as no claim; unlike the note path, this path leaves the
            // file where it is.
            if (list == null) return null;
            long cut = HeldStkKeepCutMs();
            for (int i = 0; i < list.Count; i++) {
                var c = list[i];
                if (c != null && string.Equals(c.Uid, uid, StringComparison.Ordinal)) {
                    return (c.At >= cut && string.Equals(c.Dev, dev, StringComparison.Ordinal)) ? c.Hold : null;
                }
            }
            return null;
        }

        // ===== Invoice merge: union by invoice_number (documents never vanish) =====
        private static void UnionInvoiceJsonsAdd(System.Collections.Generic.List<string> list, System.Collections.Generic.Dictionary<string, bool> have, System.Collections.Generic.List<string> src) {
            // Keys each invoice by invoice_number, else uid, else the bare id, and the first text
            // seen for a key wins. Entries with none of the three are dropped. The "have" map is
            // shared across calls, so a second source only adds keys the first lacked.
            if (src == null) return;
            for (int i = 0; i < src.Count; i++) {
                string j = src[i];
                if (string.IsNullOrEmpty(j)) continue;
                string key = ShopTicketSync.JsonStr(j, "invoice_number");
                if (key.Length == 0) key = ShopTicketSync.JsonStr(j, "uid");
                if (key.Length == 0) key = ShopTicketSync.JsonBare(j, "id");
                if (key.Length == 0 || have.ContainsKey(key)) continue;
                have[key] = true;
                list.Add(j);
            }
        }

        private static System.Collections.Generic.List<string> UnionInvoiceJsons(System.Collections.Generic.List<string> a, System.Collections.Generic.List<string> b) {
            var outList = new System.Collections.Generic.List<string>();
            // Case-insensitive keys make "F-1" and "f-1" the same invoice. Entries from a win over
            // b, and the output lists a's entries first, then b's new ones.
            var have = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            UnionInvoiceJsonsAdd(outList, have, a);
            UnionInvoiceJsonsAdd(outList, have, b);
            return outList;
        }

        private static bool AllDigitsSpan(string s, int start, int len) {
            // Accepts ASCII digits only and returns false for an empty or out-of-range span, so
            // callers can pass computed lengths without checking them first.
            if (s == null || start < 0 || len < 1 || start + len > s.Length) return false;
            for (int i = 0; i < len; i++) {
                char c = s[start + i];
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        // Official numbers: F-YYYYMMDD-N (dated), F-YYMMNNN and YYMMNNN (monthly), F-N (plain sequence).
        private static bool ParseOfficialInvoiceNumber(string num, out bool dated, out bool monthly, out string key, out int seq) {
            // Worked cases: "F-12345678-7" is dated with key "12345678" and seq 7. "F-9912005" is
            // monthly, since digits 3–4 give month 12, with key "9912" and seq 5. "F-9913005" has
            // month 13, so it falls to a plain sequence 9913005. "F-42" is plain with seq 42.
            // "F-1234-5" fails. The flags can be set even when the result is false, so callers
            // must check the return value first.
            dated = false; monthly = false; key = ""; seq = 0;
            if (string.IsNullOrEmpty(num) || num.Length < 3) return false;
            if (num[0] == 'F' || num[0] == 'f') {
                if (num.Length < 3 || num[1] != '-') return false;
                int pos = 2;
                int dash2 = num.IndexOf('-', pos);
                // The dated form needs a second dash exactly eight characters after "F-" and at
                // least one digit after that dash.
                if (dash2 == pos + 8 && dash2 + 1 < num.Length && AllDigitsSpan(num, pos, 8) && AllDigitsSpan(num, dash2 + 1, num.Length - dash2 - 1)) {
                    dated = true;
                    key = num.Substring(pos, 8);
                    return int.TryParse(num.Substring(dash2 + 1), out seq) && seq > 0;
                }
                // No second dash and all digits after "F-"; seven or more digits with a valid
                // month in the third and fourth digit read as monthly, anything else as a plain
                // sequence.
                if (dash2 < 0 && AllDigitsSpan(num, pos, num.Length - pos)) {
                    int restLen = num.Length - pos;
                    if (restLen >= 7) {
                        int mm = (num[pos + 2] - '0') * 10 + (num[pos + 3] - '0');
                        if (mm >= 1 && mm <= 12 && restLen - 4 >= 3) {
                            monthly = true;
                            key = num.Substring(pos, 4);
                            return int.TryParse(num.Substring(pos + 4), out seq) && seq > 0;
                        }
                    }
                    return int.TryParse(num.Substring(pos), out seq) && seq > 0;
                }
                return false;
            }
            // An unprefixed number must be at least seven digits with a valid month; shorter or
            // non-digit text is not official.
            if (num.Length >= 7 && AllDigitsSpan(num, 0, num.Length)) {
                int mm = (num[2] - '0') * 10 + (num[3] - '0');
                if (mm >= 1 && mm <= 12 && num.Length - 4 >= 3) {
                    monthly = true;
                    key = num.Substring(0, 4);
                    return int.TryParse(num.Substring(4), out seq) && seq > 0;
                }
            }
            return false;
        }

        private static System.Collections.Generic.Dictionary<string, int> ParseOfficialMapJson(string json, string field, int keyLen) {
            // Scans raw text rather than parsing JSON. It finds the quoted field name
            // case-insensitively, takes the next '{', and finds its matching '}' by counting
            // depth. Inside, it reads "key": digits pairs, keeping keys of exactly keyLen digits
            // with positive values and the larger value for repeated keys. For example,
            // {"9912":6,"x":3} with keyLen 4 gives {"9912":6}.
            var outD = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(field) || keyLen < 1) return outD;
            int start = json.IndexOf("\"" + field + "\"", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return outD;
            int braceOpen = json.IndexOf('{', start);
            if (braceOpen < 0) return outD;
            int depth = 0, braceClose = -1;
            for (int p = braceOpen; p < json.Length; p++) {
                char ch = json[p];
                if (ch == '{') depth++;
                else if (ch == '}') { depth--; if (depth == 0) { braceClose = p; break; } }
            }
            if (braceClose < 0) return outD;
            string body = json.Substring(braceOpen + 1, braceClose - braceOpen - 1);
            int i = 0;
            while (i < body.Length) {
                int q1 = body.IndexOf('"', i);
                if (q1 < 0) break;
                int q2 = body.IndexOf('"', q1 + 1);
                if (q2 < 0) break;
                string key = body.Substring(q1 + 1, q2 - q1 - 1);
                int colon = body.IndexOf(':', q2);
                if (colon < 0) break;
                int vs = colon + 1;
                while (vs < body.Length && (body[vs] == ' ' || body[vs] == '\t')) vs++;
                int ve = vs;
                while (ve < body.Length && body[ve] >= '0' && body[ve] <= '9') ve++;
                if (key.Length == keyLen && AllDigitsSpan(key, 0, keyLen)) {
                    int val;
                    if (int.TryParse(body.Substring(vs, ve - vs), out val) && val > 0) {
                        int prev;
                        if (!outD.TryGetValue(key, out prev) || val > prev) outD[key] = val;
                    }
                }
                // Moves past the value, or just past the key's closing quote when no digits were
                // read, so every pass makes progress.
                i = ve > q2 ? ve : q2 + 1;
            }
            return outD;
        }

        private static System.Collections.Generic.Dictionary<string, int> ParseOfficialByDateJson(string json) {
            // Date counters are keyed by eight-digit dated keys.
            return ParseOfficialMapJson(json, "nextOfficialByDate", 8);
        }

        private static System.Collections.Generic.Dictionary<string, int> ParseOfficialByMonthJson(string json) {
            // Month counters are keyed by four-digit monthly keys.
            return ParseOfficialMapJson(json, "nextOfficialByMonth", 4);
        }

        private static void MergeOfficialByDate(System.Collections.Generic.Dictionary<string, int> dst, System.Collections.Generic.Dictionary<string, int> src) {
            // Keeps the larger value per key, so merging any source can only raise a counter; it
            // serves both the date and month maps.
            if (dst == null || src == null) return;
            foreach (var kv in src) {
                int cur;
                if (!dst.TryGetValue(kv.Key, out cur) || kv.Value > cur) dst[kv.Key] = kv.Value;
            }
        }

        // Widen counters so a stale peer never reuses a number already in the merged list.
        private static void ApplyInvoiceNumbersToCounters(System.Collections.Generic.List<string> invs, ref int nextNum, System.Collections.Generic.Dictionary<string, int> byDate, System.Collections.Generic.Dictionary<string, int> byMonth) {
            // Raises the counter for each parseable invoice number to seq + 1 when that is higher.
            // For example, invoice "F-12345678-7" lifts byDate["12345678"] from 5 to 8, and "F-42"
            // lifts nextNum from 10 to 43; dated and monthly numbers never touch nextNum. Callers
            // here always pass non-null maps, so their updates are visible to the caller.
            if (nextNum < 1) nextNum = 1;
            if (invs == null) return;
            if (byDate == null) byDate = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            if (byMonth == null) byMonth = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < invs.Count; i++) {
                string num = ShopTicketSync.JsonStr(invs[i], "invoice_number");
                bool dated, monthly;
                string key;
                int seq;
                if (!ParseOfficialInvoiceNumber(num, out dated, out monthly, out key, out seq)) continue;
                if (seq <= 0) continue;
                int mn = seq + 1;
                if (monthly) {
                    int cur;
                    if (!byMonth.TryGetValue(key, out cur) || mn > cur) byMonth[key] = mn;
                } else if (dated) {
                    int cur;
                    if (!byDate.TryGetValue(key, out cur) || mn > cur) byDate[key] = mn;
                } else if (mn > nextNum) {
                    nextNum = mn;
                }
            }
        }

        private static void AppendOfficialMap(System.Text.StringBuilder sb, System.Collections.Generic.Dictionary<string, int> map) {
            // Keys are sorted ordinally so the same map always produces the same text; they are
            // written unescaped and are digit strings from the parsers above.
            if (map == null || map.Count == 0) return;
            var keys = new System.Collections.Generic.List<string>(map.Keys);
            keys.Sort(StringComparer.Ordinal);
            for (int i = 0; i < keys.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(keys[i]).Append("\":").Append(map[keys[i]]);
            }
        }

        private static byte[] BuildInvoicesStoreBytes(System.Collections.Generic.List<string> invs, int nextNum, System.Collections.Generic.Dictionary<string, int> byDate, System.Collections.Generic.Dictionary<string, int> byMonth) {
            // Invoice texts are appended verbatim, producing the same fields that InvoicesBootJson
            // and WriteInvoicesRawLocked read back; a nextNum below 1 is written as 1.
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"invoices\":[");
            if (invs != null) {
                for (int i = 0; i < invs.Count; i++) {
                    if (i > 0) sb.Append(',');
                    sb.Append(invs[i]);
                }
            }
            sb.Append("],\"nextOfficialNum\":");
            sb.Append(nextNum < 1 ? 1 : nextNum);
            sb.Append(",\"nextOfficialByDate\":{");
            AppendOfficialMap(sb, byDate);
            sb.Append("},\"nextOfficialByMonth\":{");
            AppendOfficialMap(sb, byMonth);
            sb.Append("}}");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private System.Collections.Generic.List<string> ShopFileInvoices() {
            // The read holds _shopWriteLock so it cannot interleave with PatchShopInvoices
            // rewriting the same file; any failure gives an empty list.
            try {
                string f = ShopFile();
                if (!File.Exists(f)) return new System.Collections.Generic.List<string>();
                byte[] raw;
                lock (_shopWriteLock) { raw = File.ReadAllBytes(f); }
                return ShopTicketSync.ObjectsInArray(raw, "invoices");
            } catch {
                return new System.Collections.Generic.List<string>();
            }
        }

        public string InvoicesBootJson() {
            // Builds the startup payload from invoices.json and its counters. The shop file is
            // consulted only when invoices.json yields no invoices, journal entries are merged in,
            // and the counters are widened. It returns "" when there are no invoices or on any
            // error, even if counters exist, and it writes nothing.
            try {
                string f = InvoicesFile();
                var list = new System.Collections.Generic.List<string>();
                int nextNum = 1;
                var byDate = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                var byMonth = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                if (File.Exists(f)) {
                    byte[] raw = File.ReadAllBytes(f);
                    string s = Encoding.UTF8.GetString(raw);
                    list = ShopTicketSync.ObjectsInArray(raw, "invoices");
                    int n = 0;
                    int.TryParse(ShopTicketSync.JsonBare(s, "nextOfficialNum"), out n);
                    if (n > nextNum) nextNum = n;
                    MergeOfficialByDate(byDate, ParseOfficialByDateJson(s));
                    MergeOfficialByDate(byMonth, ParseOfficialByMonthJson(s));
                }
                var fromShop = list.Count > 0 ? new System.Collections.Generic.List<string>() : ShopFileInvoices();
                var invs = UnionInvoiceJsons(list, fromShop);
                // The journal merge comes before counter widening, so numbers on journaled
                // invoices also raise the counters.
                invs = InvJournalPrepend(invs);
                ApplyInvoiceNumbersToCounters(invs, ref nextNum, byDate, byMonth);
                if (invs.Count == 0) return "";
                return Encoding.UTF8.GetString(BuildInvoicesStoreBytes(invs, nextNum, byDate, byMonth));
            } catch {
                return "";
            }
        }

        public void WriteInvoicesRaw(string json) {
            // Same as WriteInvoicesRawOk with the success flag discarded.
            WriteInvoicesRawOk(json);
        }

        // Never regress the official sequence (the legal number) nor discard an invoice that exists
        // only in invoices.json.
        public bool WriteInvoicesRawOk(string json) {
            bool got = false;
            bool ok;
            try {
                // Passing "got" by ref lets the finally release the lock only if it was really
                // taken.
                System.Threading.Monitor.Enter(_invFileLock, ref got);
                ok = WriteInvoicesRawLocked(json);
            } finally {
                if (got) System.Threading.Monitor.Exit(_invFileLock);
            }
            return ok;
        }

        private bool WriteInvoicesRawLocked(string json) {
            // Empty or too-short input, and text that neither mentions "invoices" nor starts with
            // '[', count as no-ops and return true, so callers do not treat them as failures.
            if (string.IsNullOrEmpty(json)) return true;
            string t = json.Trim().TrimStart('\uFEFF');
            if (t.Length < 2) return true;
            if (t.IndexOf("\"invoices\"", StringComparison.Ordinal) < 0 && t[0] != '[') return true;
            try {
                Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
                string f = InvoicesFile();
                byte[] incomingRaw = Encoding.UTF8.GetBytes(json);
                var invs = ShopTicketSync.ObjectsInArray(incomingRaw, "invoices");
                // A bare array is wrapped as {"invoices":...} so the same extractor can pull out
                // its objects.
                if (invs.Count == 0 && t[0] == '[') {
                    invs = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes("{\"invoices\":" + t + "}"), "invoices");
                }
                var oldList = new System.Collections.Generic.List<string>();
                int nextNum = 1;
                var byDate = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                var byMonth = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                byte[] storeRaw;
                // A false read aborts the save with false; a null buffer with true is handled as
                // no existing store.
                if (!ReadStoreForWrite(f, out storeRaw)) return false;
                if (storeRaw != null) {
                    // When the incoming text yielded no invoices, KeepExistingStore decides
                    // whether to leave the stored file untouched.
                    if (invs.Count == 0 && KeepExistingStore("invoices.json", incomingRaw, storeRaw)) {
                        return true;
                    }
                    string s = Encoding.UTF8.GetString(storeRaw);
                    oldList = ShopTicketSync.ObjectsInArray(storeRaw, "invoices");
                    int n = 0;
                    int.TryParse(ShopTicketSync.JsonBare(s, "nextOfficialNum"), out n);
                    if (n > nextNum) nextNum = n;
                    MergeOfficialByDate(byDate, ParseOfficialByDateJson(s));
                    MergeOfficialByDate(byMonth, ParseOfficialByMonthJson(s));
                }
                int incNext = 0;
                int.TryParse(ShopTicketSync.JsonBare(t, "nextOfficialNum"), out incNext);
                // Stored and incoming counters are merged by maximum, so a store at 12 and a peer
                // sending 9 keep 12.
                if (incNext > nextNum) nextNum = incNext;
                MergeOfficialByDate(byDate, ParseOfficialByDateJson(t));
                MergeOfficialByDate(byMonth, ParseOfficialByMonthJson(t));

                // Incoming invoices come first, so for the same key the incoming text replaces the
                // stored one, while invoices only in the store are kept.
                var outList = UnionInvoiceJsons(invs, oldList);
                // An invoice sitting in the journal would otherwise be wiped by an
                // invoices.json save that has not seen it yet. Never let the journal lose.
                outList = InvJournalPrepend(outList);
                // An empty merge cannot replace a store that had invoices; it reports success
                // without writing.
                if (outList.Count == 0 && oldList.Count > 0) return true; // corrupt/empty write from peer: ignore
                ApplyInvoiceNumbersToCounters(outList, ref nextNum, byDate, byMonth);
                byte[] toWrite = BuildInvoicesStoreBytes(outList, nextNum, byDate, byMonth);
                // The shop copy is patched only after invoices.json is written, and patch failures
                // do not change the result.
                if (!WriteAtomicOk(f, toWrite)) return false;
                PatchShopInvoices(outList);
                return true;
            } catch {
                return false;
            }
        }

        private void PatchShopInvoices(System.Collections.Generic.List<string> invs) {
            // Nothing happens when HubKind is "slave" or when the shop file no longer bundles
            // invoices. Exceptions from those checks are swallowed, and patching then goes ahead.
            if (invs == null || invs.Count == 0) return;
            try { if (HubKind() == "slave") return; } catch { }
            // Skip once shop.json is split and no longer bundles the invoices.
            try {
                if (ShopSplitMarked() || !ShopStillBundledPeek()) return;
            } catch { }
            lock (_shopWriteLock) {
                try {
                    string f = ShopFile();
                    if (!File.Exists(f)) return;
                    byte[] shopRaw = File.ReadAllBytes(f);
                    byte[] shopUp = ShopTicketSync.InsertInvoices(shopRaw, invs);
                    // InsertInvoices returning the same array means there is nothing to change, so
                    // no write happens.
                    if (ReferenceEquals(shopUp, shopRaw)) return;
                    WriteAtomic(f, shopUp);
                    try {
                        var fi = new System.IO.FileInfo(f);
                        // Stats are refreshed from the new bytes with the file's write time and
                        // length; failures here leave the written file as is.
                        ScanShopStats(shopUp, fi.LastWriteTimeUtc.Ticks, shopUp.LongLength);
                    } catch { }
                } catch { }
            }
        }

        // === Ticket template, kept in store/ with a legacy copy in the data folder as fallback. ===
        public string TicketLayoutFile() { return Path.Combine(_dataDir, "store", "ticket-layout.json"); }

        public string TicketLayoutBootJson() {
            // Tries the store path first, then the legacy data-folder copy. The first existing
            // file whose text contains '{' wins, read errors move on to the next path, and ""
            // means neither path worked.
            string[] paths = new string[] {
                TicketLayoutFile(),
                Path.Combine(_dataDir, "ticket-layout.json")
            };
            for (int i = 0; i < paths.Length; i++) {
                try {
                    if (File.Exists(paths[i])) {
                        string s = File.ReadAllText(paths[i], Encoding.UTF8);
                        if (!string.IsNullOrEmpty(s) && s.IndexOf('{') >= 0) return s;
                    }
                } catch { }
            }
            return "";
        }

        public void WriteTicketLayoutRaw(string json) {
            // Writes only the store path; because boot checks that path first, the legacy copy
            // stops being used after the first save.
            if (string.IsNullOrEmpty(json) || json.IndexOf('{') < 0) return;
            try {
                Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
                WriteAtomic(TicketLayoutFile(), Encoding.UTF8.GetBytes(json));
            } catch { }
        }

        // ===== Invoice journal (durable incremental save) =====
        private string InvJournalFile() { return Path.Combine(_dataDir, "store", InvJournalName); }

        private HttpRes HandleInvJournal(string method, HttpReq req) {
            // Accepts only POST with a body holding at least one invoice object; customers are
            // optional. The journal is tried first. If it fails, invoices and customers are
            // written directly, and only a failed invoice write gives 503, since the customer
            // write result is ignored. Compaction is scheduled only after a successful journal
            // append.
            if (method != "POST") return Json(405, "{\"ok\":false}");
            byte[] body = req != null ? req.Body : null;
            if (body == null || body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            var invs = ShopTicketSync.ObjectsInArray(body, "invoices");
            var custs = ShopTicketSync.ObjectsInArray(body, "customers");
            if (invs.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"no_invoice\"}");
            bool journaled = InvJournalAppend(invs, custs);
            if (!journaled) {
                bool ok = WriteInvoicesRawOk("{\"invoices\":[" + string.Join(",", invs) + "]}");
                if (custs.Count > 0) WriteCustomersRawOk("{\"customers\":[" + string.Join(",", custs) + "]}");
                if (!ok) return Json(503, "{\"ok\":false,\"error\":\"store_write\"}");
            }
            try {
                string bodyText = Encoding.UTF8.GetString(body);
                // The series merge runs after the invoices are stored either way, and its errors
                // do not affect the response.
                MergeIncomingSeries(bodyText, null, invs);
            } catch { }
            if (journaled) InvJournalCompactSoon();
            return Json(200, "{\"ok\":true,\"journal\":" + (journaled ? "true" : "false") + "}");
        }

        // Journals the given invoices. A remote batch carrying more than 8 customers journals the
        // invoices only; otherwise only the customers the invoices reference go along.
        // Falls back to a direct invoices.json write when the journal append fails.
        private HttpRes InvJournalIngest(System.Collections.Generic.List<string> invoices, System.Collections.Generic.List<string> customers, bool remote) {
            // A null result means success or nothing to do, and an HttpRes is returned only on
            // failure. The direct-write fallback carries invoices only and no customers.
            if (invoices == null || invoices.Count == 0) return null;
            // A remote batch of nine or more customers passes a null customer list to the append.
            System.Collections.Generic.List<string> ownCust = (remote && customers != null && customers.Count > 8)
                ? null : InvJournalOwnCustomers(invoices, customers);
            if (InvJournalAppend(invoices, ownCust)) { InvJournalCompactSoon(); return null; }
            if (WriteInvoicesRawOk("{\"invoices\":[" + string.Join(",", invoices) + "]}")) return null;
            return Json(503, "{\"ok\":false,\"error\":\"store_write\"}");
        }

        // Keep only the non-deleted customers these invoices reference.
        private static System.Collections.Generic.List<string> InvJournalOwnCustomers(System.Collections.Generic.List<string> invoices, System.Collections.Generic.List<string> customers) {
            // Joins invoices and customers on CustomerNifKey, case-insensitively, and keeps only
            // customers that match a referenced key and are not marked deleted; an empty or null
            // customer list gives an empty result.
            var outc = new System.Collections.Generic.List<string>();
            if (customers == null || customers.Count == 0) return outc;
            var keep = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < invoices.Count; i++) {
                string k = CustomerNifKey(invoices[i]);
                if (k.Length > 0) keep.Add(k);
            }
            for (int j = 0; j < customers.Count; j++) {
                string k = CustomerNifKey(customers[j]);
                if (k.Length > 0 && keep.Contains(k) && !CustomerDeleted(customers[j])) outc.Add(customers[j]);
            }
            return outc;
        }

        private static string InvJournalOneLine(string json) {
            if (string.IsNullOrEmpty(json)) return "";
            // Text without line breaks is returned unchanged. Otherwise each CR and each LF
            // becomes a separate space, so a CRLF pair turns into two spaces and the text fits on
            // one line.
            if (json.IndexOf('\n') < 0 && json.IndexOf('\r') < 0) return json;
            return json.Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
