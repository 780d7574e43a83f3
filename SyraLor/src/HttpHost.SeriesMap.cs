/*
 * Answers a ticket print call with a per-sale duplicate guard, rewrites a sale's ticket number to
 * the one the host already holds for the same uid, and keeps per-prefix, per-year series counters
 * in a JSON file. Duplicate state is a lock-protected map from a uid or ticket-number key to the
 * time and print watch id of the last accepted attempt; failed attempts are removed so a retry
 * goes through. Series counters are read by ParseSeriesMap, combined by taking the higher value
 * and written by SeriesMapJson. Members of that file that are not known prefixes travel alongside
 * as a raw extra string merged by MergeSeriesExtra. AllocFreeSeriesLocked and
 * MergeSeriesExtrasLocked both load and save under _seriesLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Returns HTTP 200 in every branch; the JSON ok, dup and error fields carry the outcome.
        /// The duplicate key is claimed first, and each path that ends without a print under way
        /// (no printer, an exception, ok:false from the printer) releases it with PrintDupForget so
        /// the next request is not reported as a duplicate.
        /// </summary>
        private HttpRes PrintTicketOnce(string sale) {
            string key = PrintDupKey(sale);
            long ago;
            if (!PrintDupTake(key, out ago)) {
                try {
                    BootLog.Mark("print-ticket dup " + key + " ago=" + ago + "ms");
                } catch {
                }
                // ago is reported in whole seconds by integer division: 59999 ms becomes 59.
                return Json(200, "{\"ok\":true,\"dup\":true,\"ago\":" +
                    (ago / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");
            }
            // When the UI has polled recently the print is handed to it instead of the direct
            // printer. The watch id is stored on the entry before queueing, so a watch that later
            // fails lets a retry through via PrintDupFailed.
            if (UiRecentlyPolled()) {
                string pw = PrinterGuard.NewWatchId();
                PrintDupNote(key, pw);
                QueueUiPrint(WithPrintToken(sale, pw));
                try {
                    BootLog.Mark("print-ticket queued " + key + " watch=" + pw);
                } catch {
                }
                return Json(200, "{\"ok\":true,\"watch\":" + JsonQuote(pw) + "}");
            }
            // With no printer nothing is printed, so the claim is dropped.
            if (!_printers.HasPrinter()) {
                PrintDupForget(key);
                return Json(200, "{\"ok\":false,\"error\":\"no printer\"}");
            }
            string text = SaleTicketText(sale);
            string outJ;
            // An exception from the printer bridge is reported as host not ready rather than
            // propagated.
            try {
                outJ = _printers.PrintJson("", text, "", "ticket", "");
            } catch {
                PrintDupForget(key);
                return Json(200, "{\"ok\":false,\"error\":\"host not ready\"}");
            }
            // An empty bridge reply counts as success.
            if (string.IsNullOrEmpty(outJ))
                outJ = "{\"ok\":true}";
            // Failure is detected by a plain substring search on the reply. On success the reply's
            // watch id replaces the empty placeholder on the entry; a null id is stored as empty.
            if (outJ.IndexOf("\"ok\":false", StringComparison.Ordinal) >= 0)
                PrintDupForget(key);
            else
                PrintDupNote(key, PrinterBridge.JsonStr(outJ, "watch"));
            return Json(200, outJ);
        }

        /// <summary>
        /// uid takes priority over ticket number, and the number is tried as a JSON string first,
        /// then as a bare value. Returns empty when neither is present, which turns off
        /// deduplication for that sale because Take, Note and Forget all ignore an empty key.
        /// </summary>
        private static string PrintDupKey(string sale) {
            string uid = (PrinterBridge.JsonStr(sale, "uid") ?? "").Trim();
            if (uid.Length > 0)
                return "u:" + uid;
            string tn = (PrinterBridge.JsonStr(sale, "ticket_number") ?? "").Trim();
            if (tn.Length == 0)
                tn = (JsonBareOrStr(sale, "ticket_number") ?? "").Trim();
            return tn.Length > 0 ? "t:" + tn : "";
        }

        /// <summary>
        /// An entry whose print watch reports state failed no longer blocks a reprint. Empty watch
        /// ids, including the placeholder written by PrintDupTake, count as not failed.
        /// </summary>
        private static bool PrintDupFailed(string watch) {
            if (string.IsNullOrEmpty(watch))
                return false;
            string j = PrinterGuard.WatchJson(watch);
            return j.IndexOf("\"state\":\"failed\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns false (duplicate) only when the key was stored less than 60000 ms ago, the
        /// stored time is not later than now, and its watch has not failed. Otherwise the key is
        /// claimed at once inside the lock with an empty watch, so an identical request arriving
        /// right after is refused. Example: stored at 10000 and now 40000 gives agoMs 30000 and
        /// false; now 70000 claims afresh.
        /// </summary>
        private bool PrintDupTake(string key, out long agoMs) {
            agoMs = 0;
            if (string.IsNullOrEmpty(key))
                return true;
            long now = PrintPeerNowMs();
            lock (_printDupLock) {
                KeyValuePair<long, string> seen;
                if (_printDupSeen.TryGetValue(key, out seen) && now >= seen.Key &&
                    now - seen.Key < 60000L && !PrintDupFailed(seen.Value)) {
                    agoMs = now - seen.Key;
                    return false;
                }
                PrintDupPutLocked(key, now, "");
                return true;
            }
        }

        /// <summary>
        /// Refreshes the timestamp as well as the watch, so the 60 s window restarts from this
        /// call.
        /// </summary>
        private void PrintDupNote(string key, string watch) {
            if (string.IsNullOrEmpty(key))
                return;
            lock (_printDupLock) {
                PrintDupPutLocked(key, PrintPeerNowMs(), watch ?? "");
            }
        }

        private void PrintDupForget(string key) {
            if (string.IsNullOrEmpty(key))
                return;
            lock (_printDupLock) {
                _printDupSeen.Remove(key);
            }
        }

        /// <summary>
        /// Caller must hold _printDupLock. Pruning starts only above 300 entries: entries aged
        /// 60000 ms or more, or dated after now, are dropped, and if more than 300 still remain,
        /// every entry is cleared. The map therefore stays bounded at the cost of losing fresh
        /// claims.
        /// </summary>
        private void PrintDupPutLocked(string key, long now, string watch) {
            if (_printDupSeen.Count > 300) {
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, KeyValuePair<long, string>> kv in _printDupSeen) {
                    long age = now - kv.Value.Key;
                    if (age < 0 || age >= 60000L)
                        stale.Add(kv.Key);
                }
                for (int i = 0; i < stale.Count; i++)
                    _printDupSeen.Remove(stale[i]);
                if (_printDupSeen.Count > 300)
                    _printDupSeen.Clear();
            }
            _printDupSeen[key] = new KeyValuePair<long, string>(now, watch);
        }

        /// <summary>
        /// Returns the same sale reference whenever a lookup fails or throws. The number is swapped
        /// only when the host holds a row with the same uid whose ticket_number differs and both
        /// numbers parse with the same prefix; the years and sequences may differ.
        /// </summary>
        private string SnPrintHostNo(string sale) {
            try {
                if (string.IsNullOrEmpty(sale))
                    return sale;
                string uid = ShopTicketSync.TopStr(sale, "uid").Trim();
                if (uid.Length == 0)
                    return sale;
                string no = ShopTicketSync.TopStr(sale, "ticket_number");
                if (no.Length == 0)
                    return sale;
                string row = null;
                // Waits at most 30 ms for _liveLock; if the lock is busy, the sale prints with its
                // own number instead of blocking.
                if (!Monitor.TryEnter(_liveLock, 30))
                    return sale;
                try {
                    // Live sales are searched before the recent list, so a live row wins.
                    row = SnPrintRowOfUid(_liveSales, uid);
                    if (row == null)
                        row = SnPrintRowOfUid(_recentSalesList, uid);
                } finally {
                    Monitor.Exit(_liveLock);
                }
                if (row == null)
                    return sale;
                string rowNo = ShopTicketSync.TopStr(row, "ticket_number");
                // Numbers equal ignoring case need no swap.
                if (rowNo.Length == 0 || string.Equals(rowNo, no, StringComparison.OrdinalIgnoreCase))
                    return sale;
                string prA, yrA, prB, yrB;
                int seqA, seqB;
                if (!ParseSeriesNumber(no, out prA, out yrA, out seqA)
                    || !ParseSeriesNumber(rowNo, out prB, out yrB, out seqB))
                    return sale;
                if (!string.Equals(prA, prB, StringComparison.OrdinalIgnoreCase))
                    return sale;
                string swapped = SnPrintSwapNo(sale, no, rowNo,
                    ShopTicketSync.TopStr(row, "verifactuQrUrl"));
                // SnPrintSwapNo returns the original reference when its ticket_number replacement
                // does not take, so a reference check tells whether anything changed before
                // logging.
                if (!ReferenceEquals(swapped, sale)) {
                    try {
                        BootLog.Mark("print-ticket hostno " + uid + " " + no + "->" + rowNo);
                    } catch {
                    }
                }
                return swapped;
            } catch {
                return sale;
            }
        }

        /// <summary>
        /// IndexOf is a cheap prefilter; the real match is the trimmed top-level uid, so a uid
        /// appearing elsewhere in the row text is not accepted. The first match in list order wins,
        /// and a null list gives null.
        /// </summary>
        private static string SnPrintRowOfUid(List<string> rows, string uid) {
            if (rows == null)
                return null;
            for (int i = 0; i < rows.Count; i++) {
                string row = rows[i];
                if (string.IsNullOrEmpty(row))
                    continue;
                if (row.IndexOf(uid, StringComparison.Ordinal) < 0)
                    continue;
                if (ShopTicketSync.TopStr(row, "uid").Trim() != uid)
                    continue;
                return row;
            }
            return null;
        }

        /// <summary>
        /// The replacement is verified by reading ticket_number back; if it did not take, the
        /// original sale is returned untouched. invoice_number and origin_ticket follow only when
        /// they equal the old number, and origin_ticket is left alone when doc_type is return.
        /// </summary>
        private static string SnPrintSwapNo(string sale, string old, string neu, string hostQr) {
            string outJ = ShopTicketSync.ReplaceJsonString(sale, "ticket_number", neu);
            if (ShopTicketSync.TopStr(outJ, "ticket_number") != neu)
                return sale;
            if (ShopTicketSync.TopStr(outJ, "invoice_number") == old)
                outJ = ShopTicketSync.ReplaceJsonString(outJ, "invoice_number", neu);
            if (ShopTicketSync.TopStr(outJ, "doc_type") != "return" &&
                ShopTicketSync.TopStr(outJ, "origin_ticket") == old)
                outJ = ShopTicketSync.ReplaceJsonString(outJ, "origin_ticket", neu);
            string qr = ShopTicketSync.TopStr(outJ, "verifactuQrUrl");
            // The QR is touched only when the sale has one. The host row's QR is used as it is if
            // its numserie already equals the new number; otherwise the sale's own QR gets its
            // numserie value rewritten. An empty rewrite or an unchanged URL leaves the field
            // alone, and the replacement is read back before it is kept.
            if (qr.Length > 0) {
                string fixedQr = SnPrintQrHasNo(hostQr, neu)
                    ? hostQr
                    : SnPrintQrWithNo(qr, neu);
                if (fixedQr.Length > 0 && fixedQr != qr) {
                    string j2 = ShopTicketSync.ReplaceJsonString(outJ, "verifactuQrUrl", fixedQr);
                    if (ShopTicketSync.TopStr(j2, "verifactuQrUrl") == fixedQr)
                        outJ = j2;
                }
            }
            return outJ;
        }

        /// <summary>
        /// Takes the numserie query value from its start up to the next ampersand or the end,
        /// percent-decodes it and compares ignoring case. A null or empty URL, a missing parameter
        /// or a malformed escape gives false.
        /// </summary>
        private static bool SnPrintQrHasNo(string url, string no) {
            if (string.IsNullOrEmpty(url))
                return false;
            int n = url.IndexOf("numserie=", StringComparison.OrdinalIgnoreCase);
            if (n < 0)
                return false;
            int vs = n + "numserie=".Length;
            int amp = url.IndexOf('&', vs);
            if (amp < 0)
                amp = url.Length;
            string cur;
            try {
                cur = Uri.UnescapeDataString(url.Substring(vs, amp - vs));
            } catch {
                return false;
            }
            return string.Equals(cur, no, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces only the value after the first numserie=, keeping everything before it and from
        /// the next ampersand on, with the new number percent-escaped. Example:
        /// a?numserie=A1&amp;b=2 with X-9 becomes a?numserie=X-9&amp;b=2. Returns empty when the
        /// parameter is absent, which the caller treats as no change.
        /// </summary>
        private static string SnPrintQrWithNo(string url, string no) {
            int n = url.IndexOf("numserie=", StringComparison.OrdinalIgnoreCase);
            if (n < 0)
                return "";
            int vs = n + "numserie=".Length;
            int amp = url.IndexOf('&', vs);
            if (amp < 0)
                amp = url.Length;
            return url.Substring(0, vs) + Uri.EscapeDataString(no) + url.Substring(amp);
        }

        private string SeriesFile() {
            return Path.Combine(_dataDir, "store", "series.json");
        }

        /// <summary>
        /// Prefix keys compare ignoring case and year keys ordinally. Every known prefix starts
        /// with an empty year map, so callers can index map[prefix] for any entry of SeriesPrefixes
        /// without a check.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> EmptySeriesMap() {
            Dictionary<string, Dictionary<string, int>> map =
                new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < SeriesPrefixes.Length; i++)
                map[SeriesPrefixes[i]] = new Dictionary<string, int>(StringComparer.Ordinal);
            return map;
        }

        /// <summary>
        /// A lenient scan rather than a JSON parser: for each known prefix it takes that prefix's
        /// object and looks for quoted four-digit keys followed closely by a colon and an unsigned
        /// integer. Members under other prefixes are ignored here and kept by SeriesExtraFromJson.
        /// Null or empty input yields the empty map.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> ParseSeriesMap(string json) {
            var map = EmptySeriesMap();
            if (string.IsNullOrEmpty(json))
                return map;
            for (int p = 0; p < SeriesPrefixes.Length; p++) {
                string prefix = SeriesPrefixes[p];
                string obj = ExtractJsonObject(json, prefix);
                if (string.IsNullOrEmpty(obj))
                    continue;
                int pos = 0;
                while (pos < obj.Length) {
                    int q1 = obj.IndexOf('"', pos);
                    if (q1 < 0)
                        break;
                    int q2 = obj.IndexOf('"', q1 + 1);
                    if (q2 < 0)
                        break;
                    string yearKey = obj.Substring(q1 + 1, q2 - q1 - 1);
                    pos = q2 + 1;
                    if (!Regex.IsMatch(yearKey, @"^\d{4}$"))
                        continue;
                    int colon = obj.IndexOf(':', q2);
                    // A colon more than 8 characters past the closing quote is taken to belong to
                    // something later, and the key is skipped.
                    if (colon < 0 || colon > q2 + 8)
                        continue;
                    int vs = colon + 1;
                    while (vs < obj.Length && (obj[vs] == ' ' || obj[vs] == '\t'))
                        vs++;
                    int ve = vs;
                    while (ve < obj.Length && obj[ve] >= '0' && obj[ve] <= '9')
                        ve++;
                    int nextVal;
                    // Only positive values that fit an int are kept, and a year seen twice keeps
                    // the higher value. Example: a year key with value 42 keeps 42, while 0, a
                    // minus sign, a quoted number or an int overflow is skipped.
                    if (ve > vs && int.TryParse(obj.Substring(vs, ve - vs), out nextVal) && nextVal > 0) {
                        int prev;
                        if (!map[prefix].TryGetValue(yearKey, out prev) || nextVal > prev)
                            map[prefix][yearKey] = nextVal;
                    }
                    pos = ve > 0 ? ve : q2 + 1;
                }
            }
            return map;
        }

        /// <summary>
        /// Takes the higher counter per prefix and year, so merging never moves a counter
        /// backwards; a prefix missing from dst is copied whole. Only prefixes in SeriesPrefixes
        /// are considered, and a null map makes it a no-op.
        /// </summary>
        private static void MergeSeriesMap(Dictionary<string, Dictionary<string, int>> dst,
                                           Dictionary<string, Dictionary<string, int>> src) {
            if (dst == null || src == null)
                return;
            for (int p = 0; p < SeriesPrefixes.Length; p++) {
                string prefix = SeriesPrefixes[p];
                Dictionary<string, int> add;
                if (!src.TryGetValue(prefix, out add) || add == null)
                    continue;
                Dictionary<string, int> cur;
                if (!dst.TryGetValue(prefix, out cur) || cur == null) {
                    dst[prefix] = new Dictionary<string, int>(add, StringComparer.Ordinal);
                    continue;
                }
                foreach (KeyValuePair<string, int> kv in add) {
                    int prev;
                    if (!cur.TryGetValue(kv.Key, out prev) || kv.Value > prev)
                        cur[kv.Key] = kv.Value;
                }
            }
        }

        private static string SeriesMapJson(Dictionary<string, Dictionary<string, int>> map) {
            return SeriesMapJson(map, "");
        }

        /// Serie diskowe + zachowane nieznane prefiksy.
        private static string SeriesMapJson(Dictionary<string, Dictionary<string, int>> map, string extra) {
            // Prefixes are written in SeriesPrefixes order. AL and PR are left out unless some
            // year has a counter of 1 or more, while the others are written even when empty, and
            // counters below 1 are dropped. extra is raw member text appended after the prefixes
            // once stray leading or trailing commas are trimmed, so it must already be well-formed
            // members.
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            for (int p = 0; p < SeriesPrefixes.Length; p++) {
                string prefix = SeriesPrefixes[p];
                if ((prefix == "AL" || prefix == "PR") && !SeriesYearsUsed(map, prefix))
                    continue;
                if (p > 0)
                    sb.Append(',');
                sb.Append('"').Append(prefix).Append("\":{");
                Dictionary<string, int> years;
                if (map != null && map.TryGetValue(prefix, out years) && years != null) {
                    bool fy = true;
                    foreach (KeyValuePair<string, int> kv in years) {
                        if (kv.Value < 1)
                            continue;
                        if (!fy)
                            sb.Append(',');
                        fy = false;
                        sb.Append('"').Append(kv.Key).Append("\":").Append(kv.Value);
                    }
                }
                sb.Append('}');
            }
            extra = (extra ?? "").Trim().TrimStart(',').TrimEnd(',');
            if (extra.Length > 0) {
                sb.Append(',');
                sb.Append(extra);
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Walks the top-level members of a series file and returns, as raw comma-joined text,
        /// every member whose key is not a known prefix, so it can be written back unchanged.
        /// Scanning stops at the first thing that does not look like a quoted key; input without an
        /// opening brace, or empty input, yields an empty string.
        /// </summary>
        private static string SeriesExtraFromJson(string json) {
            if (string.IsNullOrEmpty(json))
                return "";
            StringBuilder sb = new StringBuilder();
            int pos = json.IndexOf('{');
            if (pos < 0)
                return "";
            pos++;
            while (pos < json.Length) {
                while (pos < json.Length && (json[pos] == ' ' || json[pos] == '\n' || json[pos] == '\r'
                    || json[pos] == '\t' || json[pos] == ','))
                    pos++;
                if (pos >= json.Length || json[pos] == '}')
                    break;
                if (json[pos] != '"')
                    break;
                int key1 = json.IndexOf('"', pos + 1);
                if (key1 < 0)
                    break;
                string key = json.Substring(pos + 1, key1 - pos - 1);
                int colon = json.IndexOf(':', key1);
                if (colon < 0)
                    break;
                int vs = colon + 1;
                while (vs < json.Length && (json[vs] == ' ' || json[vs] == '\t'))
                    vs++;
                if (vs >= json.Length)
                    break;
                int ve;
                // Object values end at the matching brace by depth count, and braces inside
                // strings are counted too. If the object never closes, ve stays at vs and the
                // member is dropped.
                if (json[vs] == '{') {
                    int depth = 0;
                    ve = vs;
                    for (int i = vs; i < json.Length; i++) {
                        if (json[i] == '{')
                            depth++;
                        else if (json[i] == '}') {
                            depth--;
                            if (depth == 0) {
                                ve = i + 1;
                                break;
                            }
                        }
                    }
                } else {
                    ve = vs;
                    // String values end at the closing quote, with backslash escapes skipped;
                    // other values end at the next comma or closing brace.
                    if (json[vs] == '"') {
                        ve = vs + 1;
                        while (ve < json.Length) {
                            if (json[ve] == '\\' && ve + 1 < json.Length)
                                ve += 2;
                            else if (json[ve] == '"') {
                                ve++;
                                break;
                            } else
                                ve++;
                        }
                    } else {
                        while (ve < json.Length && json[ve] != ',' && json[ve] != '}')
                            ve++;
                    }
                }
                bool known = false;
                for (int p = 0; p < SeriesPrefixes.Length; p++) {
                    if (string.Equals(key, SeriesPrefixes[p], StringComparison.OrdinalIgnoreCase)) {
                        known = true;
                        break;
                    }
                }
                if (!known && ve > vs) {
                    if (sb.Length > 0)
                        sb.Append(',');
                    sb.Append('"').Append(key).Append("\":")
                        .Append(json, vs, ve - vs);
                }
                pos = ve;
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when the prefix has at least one counter of 1 or more; a missing or null entry
        /// counts as unused.
        /// </summary>
        private static bool SeriesYearsUsed(Dictionary<string, Dictionary<string, int>> map, string p) {
            Dictionary<string, int> years;
            if (map == null || !map.TryGetValue(p, out years) || years == null)
                return false;
            foreach (KeyValuePair<string, int> kv in years) {
                if (kv.Value >= 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same member scanner as SeriesExtraFromJson but over text without surrounding
        /// braces, and it keeps every key. Values are stored as trimmed raw JSON text; keys compare
        /// ignoring case, and a later duplicate overwrites an earlier one. An unclosed object value
        /// ends the scan.
        /// </summary>
        private static Dictionary<string, string> ParseExtraPairs(string extra) {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(extra))
                return map;
            int pos = 0;
            while (pos < extra.Length) {
                while (pos < extra.Length && (extra[pos] == ' ' || extra[pos] == '\n' || extra[pos] == '\r'
                    || extra[pos] == '\t' || extra[pos] == ','))
                    pos++;
                if (pos >= extra.Length || extra[pos] != '"')
                    break;
                int key1 = extra.IndexOf('"', pos + 1);
                if (key1 < 0)
                    break;
                string key = extra.Substring(pos + 1, key1 - pos - 1);
                int colon = extra.IndexOf(':', key1);
                if (colon < 0)
                    break;
                int vs = colon + 1;
                while (vs < extra.Length && (extra[vs] == ' ' || extra[vs] == '\t'))
                    vs++;
                if (vs >= extra.Length)
                    break;
                int ve = vs;
                if (extra[vs] == '{') {
                    int depth = 0;
                    for (int i = vs; i < extra.Length; i++) {
                        if (extra[i] == '{')
                            depth++;
                        else if (extra[i] == '}') {
                            depth--;
                            if (depth == 0) {
                                ve = i + 1;
                                break;
                            }
                        }
                    }
                } else {
                    if (extra[vs] == '"') {
                        ve = vs + 1;
                        while (ve < extra.Length) {
                            if (extra[ve] == '\\' && ve + 1 < extra.Length)
                                ve += 2;
                            else if (extra[ve] == '"') {
                                ve++;
                                break;
                            } else
                                ve++;
                        }
                    } else {
                        while (ve < extra.Length && extra[ve] != ',' && extra[ve] != '}')
                            ve++;
                    }
                }
                if (ve > vs && !string.IsNullOrEmpty(key))
                    map[key] = extra.Substring(vs, ve - vs).Trim();
                pos = ve;
            }
            return map;
        }

        /// <summary>
        /// Reverses ParseExtraPairs: values are emitted raw, without quoting, in dictionary
        /// enumeration order. A null or empty map gives an empty string, which SeriesMapJson treats
        /// as no extra.
        /// </summary>
        private static string ExtraPairsJson(Dictionary<string, string> map) {
            if (map == null || map.Count == 0)
                return "";
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in map) {
                if (string.IsNullOrEmpty(kv.Key) || kv.Value == null)
                    continue;
                if (sb.Length > 0)
                    sb.Append(',');
                sb.Append('"').Append(kv.Key).Append("\":").Append(kv.Value);
            }
            return sb.ToString();
        }

        /// Merge pairs; nextVoucherNum takes the higher value within 1..1000000.
        private static string MergeSeriesExtra(string disk, string incoming) {
            // disk is parsed before the loop, and afterwards the parameter is reused as the out
            // variable holding each key's disk value. For other keys, a value missing or empty on
            // disk takes the incoming one, two objects recurse, and any other pair is overwritten
            // by the incoming value.
            Dictionary<string, string> cur = ParseExtraPairs(disk);
            Dictionary<string, string> add = ParseExtraPairs(incoming);
            foreach (KeyValuePair<string, string> kv in add) {
                // Example: disk 40 and incoming 35 keeps 40; a disk value abc with incoming 12
                // gives 12; incoming 0 is ignored.
                if (string.Equals(kv.Key, "nextVoucherNum", StringComparison.OrdinalIgnoreCase)) {
                    int nIn;
                    bool inBad = !int.TryParse(kv.Value.Trim(), out nIn) || nIn < 1 || nIn > 1000000;
                    string have;
                    int io;
                    bool outBad = !cur.TryGetValue(kv.Key, out have)
                        || have == null
                        || !int.TryParse(have.Trim(), out io)
                        || io < 1 || io > 1000000;
                    if (!inBad && (outBad || nIn > int.Parse(have.Trim())))
                        cur[kv.Key] = nIn.ToString(System.Globalization.CultureInfo.InvariantCulture);
                } else if (!cur.TryGetValue(kv.Key, out disk) || string.IsNullOrEmpty(disk))
                    cur[kv.Key] = kv.Value;
                else {
                    // Two integers keep the larger: disk 7 and incoming 5 keep 7.
                    int oldN, newN;
                    string dt = disk.Trim(), it = kv.Value.Trim();
                    if (int.TryParse(dt, out oldN) && int.TryParse(it, out newN))
                        cur[kv.Key] = (newN > oldN ? newN : oldN).ToString();
                    else if (dt.StartsWith("{") && it.StartsWith("{"))
                        // A section is merged member by member, so its counters only move forward too.
                        cur[kv.Key] = "{" + MergeSeriesExtra(dt.Substring(1, dt.Length - 2), it.Substring(1, it.Length - 2)) + "}";
                    else
                        cur[kv.Key] = kv.Value;
                }
            }
            return ExtraPairsJson(cur);
        }

        /// <summary>
        /// raw is decoded as UTF-8 and appended unquoted after the key as a JSON value, so a string
        /// value must arrive with its own quotes. A null or empty byte array or key leaves extra
        /// unchanged.
        /// </summary>
        private static string UpsertExtra(string extra, string key, byte[] raw) {
            if (raw == null || raw.Length == 0 || string.IsNullOrEmpty(key))
                return extra;
            string frag = "\"" + key + "\":" + Encoding.UTF8.GetString(raw);
            return MergeSeriesExtra(extra, frag);
        }

        /// <summary>
        /// Loads the counter map first, then reads _seriesExtra and merges each key with the value
        /// at the same index, stopping at the shorter array. _seriesExtra is assigned before
        /// SaveSeriesLocked is called with the reloaded map, all under _seriesLock.
        /// </summary>
        private void MergeSeriesExtrasLocked(string[] keys, byte[][] values) {
            lock (_seriesLock) {
                var map = LoadSeriesLocked();
                string extra = _seriesExtra ?? "";
                if (keys != null) {
                    for (int i = 0; i < keys.Length; i++) {
                        if (values == null || i >= values.Length)
                            break;
                        extra = UpsertExtra(extra, keys[i], values[i]);
                    }
                }
                _seriesExtra = extra;
                SaveSeriesLocked(map);
            }
        }

        /// <summary>
        /// Accepts one of the seven listed prefixes, a four-digit year and a 1 to 6 digit sequence,
        /// ignoring case after trimming; the prefix comes back upper-cased. Example: fc-NNNN-0042
        /// gives FC and seq 42, while an all-zero sequence fails because seq must be positive. On
        /// failure the outputs are empty or zero.
        /// </summary>
        private static bool ParseSeriesNumber(string num, out string prefix, out string year, out int seq) {
            prefix = "";
            year = "";
            seq = 0;
            if (string.IsNullOrEmpty(num))
                return false;
            Match m = Regex.Match(num.Trim(), @"^(SF|FC|RC|FS|FR|AL|PR)-(\d{4})-(\d{1,6})$",
                RegexOptions.IgnoreCase);
            if (!m.Success)
                return false;
            prefix = m.Groups[1].Value.ToUpperInvariant();
            year = m.Groups[2].Value;
            return int.TryParse(m.Groups[3].Value, out seq) && seq > 0;
        }

        /// <summary>
        /// Returns empty when the series file failed to load. Otherwise it starts at the stored
        /// counter, passes it through SeriesForwardLocked (which may also replace taken), then
        /// tries consecutive six-digit candidates until taken rejects none. The stored value
        /// becomes one past the number returned: stored 5 with -000005 taken returns -000006 and
        /// stores 7.
        /// </summary>
        private string AllocFreeSeriesLocked(string prefix, string year, Func<string, bool> taken,
                                             IEnumerable<string> liveJson = null,
                                             IEnumerable<string> usedNos = null) {
            lock (_seriesLock) {
                var map = LoadSeriesLocked();
                if (_seriesLoadBad)
                    return "";
                Dictionary<string, int> years;
                if (!map.TryGetValue(prefix, out years) || years == null) {
                    years = new Dictionary<string, int>(StringComparer.Ordinal);
                    map[prefix] = years;
                }
                int next = 1;
                int prev;
                // A stored value of 0 or 1 both start the search at 1.
                if (years.TryGetValue(year, out prev) && prev > next)
                    next = prev;
                next = SeriesForwardLocked(prefix, year, next, ref taken, liveJson, usedNos);
                string no = "";
                for (int tries = 0; tries < 999000; tries++) {
                    string cand = prefix + "-" + year + "-" + next.ToString("D6");
                    next++;
                    if (taken != null && taken(cand)) {
                        // Logged once, when the 1000th candidate is also taken; the search carries
                        // on.
                        if (tries == 999) {
                            try {
                                BootLog.Mark("[host] series far behind " + prefix + "-" + year
                                             + " seq=" + next);
                            } catch {
                            }
                        }
                        continue;
                    }
                    no = cand;
                    break;
                }
                // Nothing is noted or saved when no free number turned up in 999000 tries.
                if (no.Length == 0)
                    return "";
                SeriesUsedNote(no);
                years[year] = next;
                SaveSeriesLocked(map);
                return no;
            }
        }

        /// <summary>
        /// Null or empty input returns an empty JSON array without taking the lock. Renumbering and
        /// claiming run under one hold of _snClaimLock, so no other caller of that lock runs
        /// between them.
        /// </summary>
        private string RenumberCollidingSales(List<string> sales) {
            if (sales == null || sales.Count == 0)
                return "[]";
            lock (_snClaimLock) {
                string outJ = RenumberCollidingSalesCore(sales);
                SnClaimSales(sales);
                return outJ;
            }
        }
    }
}
