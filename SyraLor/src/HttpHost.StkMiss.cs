/*
 * Keeps two stores for stocktake work. The first is PO check records. They live in a tab-separated
 * append-only file plus the Excel check set, are loaded lazily into _stkPoDone, and are consulted
 * to allow or refuse barcodes and to add checked fields to purchase rows and replies. The second
 * is missing-item rows, kept in a JSON file of the form {"v":1,"rows":[...]}; it is read whole and
 * rewritten whole under _stkMissLock, and HandleStkMiss reaches it after forwarding to the master
 * when this hub is a slave. StkPoLoadLocked needs _stkImportLock, and every shown lookup through
 * it takes that lock first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Fills the source kind and device id used for a PO check record. The device id comes from
        /// the request header, then the query value "d", then the body field "deviceId". A null
        /// request leaves both outputs empty, and a non-TCP request gets "pc" with the device id
        /// already filled.
        /// </summary>
        static void StkPoWho(HttpReq req, string rawBody, out string src, out string dev)
        {
            src = "";
            dev = "";
            if (req == null) return;
            dev = (req.DeviceId ?? "").Trim();
            if (dev.Length == 0) dev = QueryVal(req.Path ?? "", "d");
            if (dev.Length == 0 && rawBody != null) dev = PrinterBridge.JsonStr(rawBody, "deviceId");
            if (!req.Tcp)
            {
                // 非 TCP 入口当 PC。
                src = "pc";
                return;
            }
            string term = (req.DeviceTerm ?? "").Trim();
            if (term.Length == 0) term = QueryVal(req.Path ?? "", "term");
            string kind = (req.DeviceKind ?? "").Trim();
            if (kind.Length == 0) kind = QueryVal(req.Path ?? "", "kind");
            string t = term.ToLowerInvariant();
            // The term wins only when it is "s60" or "v3", compared case-insensitively; otherwise
            // the kind is used. Example: term "V3" with kind "phone" gives "v3", and term "x" with
            // kind "Phone" gives "phone".
            src = t == "s60" || t == "v3" ? t : kind.ToLowerInvariant();
            // 补救：身份头没带到 → 连接来自回环就是本机 PC。
            if (src.Length == 0 && IsLoopbackIp(req.RemoteIp)) src = "pc";
            // The 20-character cap matches the Src cap applied when a record is remembered and
            // when a missing-item row is parsed.
            if (src.Length > 20) src = src.Substring(0, 20);
        }

        /// <summary>
        /// Loads the PO check records once. After that _stkPoDone is non-null and this returns at
        /// once, unless a record file could not be read, in which case the next call loads again.
        /// The caller must hold _stkImportLock.
        /// </summary>
        void StkPoLoadLocked()
        {
            // An early return happens only when a map exists and the last load did not fail. A
            // stale flag forces a fresh read, and that read is merged with whatever is already in
            // memory.
            if (_stkPoDone != null && !_stkPoStale) return;
            bool readOk = true;
            Dictionary<string, StkPoRec> m = new Dictionary<string, StkPoRec>(StringComparer.Ordinal);
            // 超过 400 天的记录不再载入。
            long cutoff = DateTime.UtcNow.AddDays(-400).Ticks;
            // Any exception while reading the file marks this load as not ok. Records parsed
            // before the failure stay in the map.
            try
            {
                string path = StkPoFile();
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string[] f = line.Split('\t');
                        // 0=po 1=ticks 2=job 3=src 4=dev；前两个必填
                        if (f.Length < 2) continue;
                        string po = StkPoNorm(f[0]);
                        // When a PO appears more than once in the file, the first line wins.
                        // Remembering only appends POs that are not yet known, so that is the
                        // earliest record.
                        if (po.Length == 0 || m.ContainsKey(po)) continue;
                        long ticks;
                        // Lines whose ticks don't parse are skipped, the same as lines older than
                        // the cutoff.
                        if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) ||
                            ticks < cutoff) continue;
                        StkPoRec r = new StkPoRec();
                        r.Ticks = ticks;
                        // Missing trailing columns become empty strings, so a two-column line
                        // loads as a record with no job, source or device.
                        r.Job = f.Length > 2 ? f[2].Trim() : "";
                        r.Src = f.Length > 3 ? f[3].Trim() : "";
                        r.Dev = f.Length > 4 ? f[4].Trim() : "";
                        m[po] = r;
                    }
            }
            catch { readOk = false; }
            // 老档：Excel 核对集合里有但核对记录缺失的 PO。
            try
            {
                // A bad Excel load also makes this load stale, so both sources are retried on the
                // next call.
                StkExcelLoadLocked();
                if (_stkExcelLoadBad) readOk = false;
                // Excel entries are not filtered by the 400-day cutoff. Their values are compared
                // with record Ticks, so they are treated as the same tick scale.
                foreach (KeyValuePair<string, long> de in _stkExcelDone)
                {
                    // Only the part of the key before its first tab is taken as the PO. Keys with
                    // no tab, or with a tab at position 0, are skipped.
                    int tab = de.Key.IndexOf('\t');
                    if (tab <= 0) continue;
                    string po = StkPoNorm(de.Key.Substring(0, tab));
                    if (po.Length == 0) continue;
                    StkPoRec cur;
                    if (m.TryGetValue(po, out cur))
                    {
                        // For an existing record without a job, the earlier time is kept. Example:
                        // a record at 500 with an Excel value of 300 becomes 300. Records that
                        // have a job keep their own time.
                        if (cur.Job.Length == 0 && de.Value < cur.Ticks) cur.Ticks = de.Value;
                    }
                    else
                    {
                        // An Excel-only PO gets a record with only Ticks set. StkPoAllowLocked
                        // refuses every barcode for a record whose job is empty, because it needs
                        // a non-empty, matching job.
                        StkPoRec r = new StkPoRec();
                        r.Ticks = de.Value;
                        m[po] = r;
                    }
                }
            }
            catch { }
            // Records already held in memory from an earlier load are kept.
            if (_stkPoDone != null)
                foreach (KeyValuePair<string, StkPoRec> kv in _stkPoDone)
                    if (!m.ContainsKey(kv.Key)) m[kv.Key] = kv.Value;
            // An exception in the Excel merge is swallowed and does not mark the load stale by
            // itself. Only a file read failure or _stkExcelLoadBad does.
            _stkPoStale = !readOk;
            _stkPoDone = m;
        }

        /// <summary>
        /// Set when the last load hit a read error. It makes the next StkPoLoadLocked call read the
        /// sources again.
        /// </summary>
        bool _stkPoStale;

        /// <summary>
        /// Normalizes the PO first, and an empty result returns null without loading anything. The
        /// record returned is the instance stored in _stkPoDone, not a copy.
        /// </summary>
        StkPoRec StkPoGetLocked(string po)
        {
            po = StkPoNorm(po);
            if (po.Length == 0) return null;
            StkPoLoadLocked();
            StkPoRec v;
            if (!_stkPoDone.TryGetValue(po, out v)) return null;
            return v;
        }

        /// <summary>条码能否收进这个 PO：无记录时放行；已有记录时只有 job 非空且相同才放行。</summary>
        bool StkPoAllowLocked(string po, string job, out StkPoRec rec)
        {
            // With no record, any job is allowed, even an empty one. Example: for a record with
            // job "J1", "J1" passes, while "j1" (ordinal compare) and "" fail.
            rec = StkPoGetLocked(po);
            if (rec == null) return true;
            return !string.IsNullOrEmpty(job) && rec.Job.Length > 0
                && string.Equals(rec.Job, job, StringComparison.Ordinal);
        }

        /// <summary>首次接受的核对口径持久化。</summary>
        void StkPoRememberLocked(string po, string job, string src, string dev)
        {
            // The first accepted record wins: a PO that is already known is changed neither in
            // memory nor in the file.
            po = StkPoNorm(po);
            if (po.Length == 0) return;
            StkPoLoadLocked();
            if (_stkPoDone.ContainsKey(po)) return;
            StkPoRec r = new StkPoRec();
            r.Ticks = DateTime.UtcNow.Ticks;
            r.Job = StkPoField(job, 100);
            r.Src = StkPoField(src, 20);
            r.Dev = StkPoField(dev, ProdCodeMaxLen);
            // The map is updated before the append. If the append throws, the error is ignored and
            // the record exists only in this process's memory.
            _stkPoDone[po] = r;
            try
            {
                Directory.CreateDirectory(StoreDir());
                // The columns are written in the order the loader reads them: po, ticks, job, src,
                // dev. The file is UTF-8 without a byte-order mark.
                File.AppendAllText(StkPoFile(),
                    po + "\t" + r.Ticks.ToString(CultureInfo.InvariantCulture) + "\t"
                    + r.Job + "\t" + r.Src + "\t" + r.Dev + "\n",
                    new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Keeps only ASCII letters and digits, then the last four, in upper case. Example:
        /// "ab-12:cd" becomes "ab12cd", then "12CD"; an id with no such characters gives "".
        /// </summary>
        static string StkPoDevTail(string dev)
        {
            StringBuilder sb = new StringBuilder();
            string s = dev ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')) sb.Append(ch);
            }
            string t = sb.ToString();
            if (t.Length > 4) t = t.Substring(t.Length - 4);
            return t.ToUpperInvariant();
        }

        /// <summary>
        /// Subtracts the fixed offset and divides by 10000 ticks per millisecond. Ticks at or below
        /// the offset give 0. Example: offset + 25000 ticks gives 2.
        /// </summary>
        static long StkPoMs(long ticks)
        {
            if (ticks <= 621355968000000000L) return 0;
            return (ticks - 621355968000000000L) / 10000L;
        }

        /// <summary>
        /// A null record gives at 0 and empty src and dev. The device id is reduced to
        /// StkPoDevTail, so the full id is not sent out.
        /// </summary>
        static string StkPoInfoJson(string po, StkPoRec r)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"po\":").Append(JsonQuote(po ?? ""));
            sb.Append(",\"at\":").Append(r == null ? "0" : StkPoMs(r.Ticks).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"src\":").Append(JsonQuote(r == null ? "" : r.Src));
            sb.Append(",\"dev\":").Append(JsonQuote(r == null ? "" : StkPoDevTail(r.Dev)));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" when there are no POs, so the caller can append it unconditionally. The
        /// output starts with a comma because it goes inside an open JSON object. The row count is
        /// passed in and is not derived from the dictionary.
        /// </summary>
        static string StkPoCheckedTail(Dictionary<string, StkPoRec> pos, int rows)
        {
            if (pos == null || pos.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append(",\"excelCheckedCount\":").Append(rows.ToString(CultureInfo.InvariantCulture))
                .Append(",\"excelChecked\":[");
            bool first = true;
            foreach (KeyValuePair<string, StkPoRec> kv in pos)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(StkPoInfoJson(kv.Key, kv.Value));
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>给进货列表里已核对的记录补上 checked* 字段。</summary>
        List<string> StkPoMarkList(List<string> rows)
        {
            // A null or empty list is returned as the same instance. Each row's "uid" is looked up
            // as the PO key, and the lock is held across the loop so a single load serves every
            // row.
            if (rows == null || rows.Count == 0) return rows;
            List<string> result = new List<string>(rows.Count);
            lock (_stkImportLock)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    string row = rows[i] ?? "";
                    StkPoRec rec = StkPoGetLocked(PrinterBridge.JsonStr(row, "uid"));
                    int end = row.LastIndexOf('}');
                    // Rows with no record, or with no '}', pass through unchanged. Otherwise the
                    // checked fields are inserted just before the last '}'.
                    if (rec == null || end < 0) result.Add(row);
                    else result.Add(row.Substring(0, end) + StkPoMarkFields(rec) + row.Substring(end));
                }
            }
            return result;
        }

        static string StkPoMarkFields(StkPoRec r)
        {
            // The leading comma assumes the object already has at least one field.
            return ",\"checked\":true,\"checkedAt\":" + StkPoMs(r.Ticks).ToString(CultureInfo.InvariantCulture)
                + ",\"checkedSrc\":" + JsonQuote(r.Src)
                + ",\"checkedDev\":" + JsonQuote(StkPoDevTail(r.Dev));
        }

        /// <summary>单条进货记录回包；没有 uid 但有 po 时以 "po-id-" + po 作 uid。</summary>
        HttpRes StkPoOneReply(byte[] obj)
        {
            // When there is no uid but there is a po, the id becomes "po-id-" + po and is written
            // into the JSON. StkPoBatchCodesRead recognises that prefix and reads by po id instead
            // of uid.
            string uid, po;
            PurchaseLog.TopIdsOf(obj, out uid, out po);
            string text = Encoding.UTF8.GetString(obj);
            if (string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(po))
            {
                uid = "po-id-" + po;
                int end = text.LastIndexOf('}');
                // The check is end > 0, not >= 0, so text whose only '}' is at position 0 is left
                // unchanged.
                if (end > 0) text = text.Substring(0, end) + ",\"uid\":" + JsonQuote(uid) + text.Substring(end);
            }
            StkPoRec rec;
            lock (_stkImportLock)
            {
                // The lock is held only for the lookup; the reply is built outside it.
                rec = StkPoGetLocked(uid);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true");
            if (rec != null) sb.Append(",\"checked\":").Append(StkPoInfoJson(uid, rec));
            // The purchase bytes are embedded as raw text, so they must already be a JSON value.
            sb.Append(",\"purchase\":").Append(text).Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>PO 对应进货单的全部条码（带缓存，最多缓存 64 个 PO）。</summary>
        List<string> StkPoBatchCodes(string rawPo)
        {
            // Empty results are not cached, so a PO whose purchase shows up later is read again.
            // When 64 entries are present, the whole cache is cleared before the new one is added.
            // The cached list instance is shared with every caller.
            string po = StkPoNorm(rawPo);
            if (po.Length == 0) return new List<string>();
            List<string> cached;
            lock (_stkPoCodes)
            {
                if (_stkPoCodes.TryGetValue(po, out cached)) return cached;
            }
            // The read runs outside the cache lock, so two callers can read the same PO at once;
            // the later store replaces the earlier one.
            List<string> codes = StkPoBatchCodesRead(po);
            if (codes.Count == 0) return codes;
            lock (_stkPoCodes)
            {
                if (_stkPoCodes.Count >= 64) _stkPoCodes.Clear();
                _stkPoCodes[po] = codes;
            }
            return codes;
        }

        /// <summary>
        /// Example: "po-id-123" reads with uid "" and po id "123", while "ABC" reads with uid "ABC"
        /// and po id "". Results shorter than 2 bytes give an empty list.
        /// </summary>
        List<string> StkPoBatchCodesRead(string norm)
        {
            List<string> codes = new List<string>();
            string uid = norm;
            string poId = "";
            if (norm.StartsWith("po-id-", StringComparison.Ordinal))
            {
                poId = norm.Substring(6);
                uid = "";
            }
            byte[] obj;
            lock (_purchaseLogLock)
            {
                obj = PurchaseLog.One(PurchasesStoreFile(), uid, poId);
            }
            if (obj == null || obj.Length < 2) return codes;
            List<string> items = ShopTicketSync.ObjectsInArray(obj, "items");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Barcodes are cleaned, de-duplicated case-insensitively (the first spelling is kept),
            // and capped at 20000.
            for (int i = 0; i < items.Count && codes.Count < 20000; i++)
            {
                string bc = StkExcelClean(PrinterBridge.JsonStr(items[i], "barcode"));
                if (bc.Length != 0 && seen.Add(bc.ToLowerInvariant())) codes.Add(bc);
            }
            return codes;
        }

        /// <summary>stk-miss 列表的附加段：done（Excel 已核对 + 已核对 PO 的全部条码）和 checked（核对记录）。</summary>
        string StkPoMissTail(HashSet<string> pos)
        {
            // Records for the requested POs are gathered under _stkImportLock. Batch codes are
            // read afterwards, outside it, under their own locks.
            if (pos == null || pos.Count == 0) return "";
            Dictionary<string, StkPoRec> hit = new Dictionary<string, StkPoRec>(StringComparer.Ordinal);
            lock (_stkImportLock)
            {
                foreach (string po in pos)
                {
                    StkPoRec rec = StkPoGetLocked(po);
                    if (rec != null) hit[po] = rec;
                }
            }
            // StkExcelDoneJson's text is treated as a JSON array, and each new entry is inserted
            // before its closing bracket.
            StringBuilder done = new StringBuilder(StkExcelDoneJson(pos));
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, StkPoRec> kv in hit)
            {
                List<string> codes = StkPoBatchCodes(kv.Key);
                for (int i = 0; i < codes.Count; i++)
                {
                    // Duplicates are keyed by PO plus lower-cased barcode, and only among entries
                    // added in this loop.
                    if (!seen.Add(kv.Key + "\t" + codes[i].ToLowerInvariant())) continue;
                    // A length above 2 means the array already has an element. Example: "[]" has
                    // length 2, so the first insert gives "[{...}]" with no comma, and later
                    // inserts add one.
                    if (done.Length > 2) done.Insert(done.Length - 1, ",");
                    done.Insert(done.Length - 1,
                        "{\"po\":" + JsonQuote(kv.Key) + ",\"barcode\":" + JsonQuote(codes[i]) + "}");
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(",\"done\":").Append(done.ToString()).Append(",\"checked\":[");
            bool first = true;
            foreach (KeyValuePair<string, StkPoRec> kv in hit)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(StkPoInfoJson(kv.Key, kv.Value));
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>Hub 缺件登记持久层。</summary>
        string StkMissFile()
        {
            return Path.Combine(StoreDir(), "stk-miss.json");
        }

        /// <summary>
        /// Valid ids are 1 to 70 characters of ASCII letters, digits, '-' and '_'. Example: "a_1-B"
        /// passes; "a.b" and "" fail.
        /// </summary>
        static bool StkMissIdOk(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 70) return false;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z')
                          || (c >= 'A' && c <= 'Z') || c == '-' || c == '_';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, truncated by the cast.
        /// </summary>
        static long StkMissNowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1,
                   0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Missing, unparsable, NaN or infinite values all give 0. The parse uses the invariant
        /// culture with float styles, so "1e3" gives 1000 and "1,5" gives 0.
        /// </summary>
        static double StkMissNum(Dictionary<string, string> top, string key)
        {
            string raw = HeldStkStr(top, key);
            double v;
            if (raw.Length == 0 || !double.TryParse(raw,
                NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0;
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
            return v;
        }

        /// <summary>
        /// Trims first, then cuts to max. Example: "  abcdef " with max 3 gives "abc".
        /// </summary>
        static string StkMissStr(Dictionary<string, string> top, string key, int max)
        {
            string tmp = HeldStkStr(top, key).Trim();
            return tmp.Length <= max ? tmp : tmp.Substring(0, max);
        }

        /// <summary>一行 stk-miss JSON → 行对象。</summary>
        static StkMissRow StkMissParse(string json)
        {
            // Returns null when the text isn't an object, the id fails StkMissIdOk, or the barcode
            // is empty. Every other field falls back to "" or 0.
            Dictionary<string, string> top = HeldStkTop(json);
            if (top == null) return null;
            StkMissRow r = new StkMissRow();
            r.Id = StkMissStr(top, "id", ProdCodeMaxLen);
            if (!StkMissIdOk(r.Id)) return null;
            r.Bc = StkMissStr(top, "barcode", ProdCodeMaxLen);
            if (r.Bc.Length == 0) return null;
            // A po is capped at 120 characters, as in the stocktake Excel keys.
            r.Po = StkMissStr(top, "po", 120);
            r.Name = StkMissStr(top, "name", 300);
            r.NameZh = StkMissStr(top, "nameZh", 300);
            r.Hist = StkMissStr(top, "hist", 100);
            r.Src = StkMissStr(top, "src", 20);
            r.Dev = StkMissStr(top, "dev", 100);
            r.SupCode = StkMissStr(top, "supCode", 40);
            r.SupName = StkMissStr(top, "supName", 200);
            string st = StkMissStr(top, "st", 10);
            // Status matching is case-sensitive; anything other than "back" or "clear", including
            // "Back", becomes "open".
            r.St = (st == "back" || st == "clear") ? st : "open";
            r.Tok = StkMissStr(top, "tok", 100);
            r.BackHist = StkMissStr(top, "backHist", 100);
            r.User = StkMissStr(top, "user", 100);
            // The cast to long truncates toward zero. Example: 12.9 gives 12 and -0.5 gives 0.
            r.Pid = (long)StkMissNum(top, "productId");
            r.N = StkMissNum(top, "n");
            r.Back = StkMissNum(top, "back");
            r.At = (long)StkMissNum(top, "at");
            r.BackAt = (long)StkMissNum(top, "backAt");
            r.ClearAt = (long)StkMissNum(top, "clearAt");
            return r;
        }

        /// <summary>
        /// With full false, dev, tok and user are left out; replies use that form and disk writes
        /// use full. productId is written only when above 0, and the back and clear fields only for
        /// their own status, so after a re-parse the omitted values come back as 0 or "".
        /// </summary>
        static string StkMissJson(StkMissRow r, bool full)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("{\"id\":").Append(JsonQuote(r.Id));
            sb.Append(",\"po\":").Append(JsonQuote(r.Po));
            sb.Append(",\"barcode\":").Append(JsonQuote(r.Bc));
            if (r.Pid > 0) sb.Append(",\"productId\":")
                .Append(r.Pid.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"name\":").Append(JsonQuote(r.Name));
            sb.Append(",\"nameZh\":").Append(JsonQuote(r.NameZh));
            sb.Append(",\"n\":").Append(NumInv(r.N));
            sb.Append(",\"hist\":").Append(JsonQuote(r.Hist));
            sb.Append(",\"supCode\":").Append(JsonQuote(r.SupCode));
            sb.Append(",\"supName\":").Append(JsonQuote(r.SupName));
            sb.Append(",\"src\":").Append(JsonQuote(r.Src));
            sb.Append(",\"at\":").Append(r.At.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"st\":").Append(JsonQuote(r.St));
            if (r.St == "back")
            {
                sb.Append(",\"back\":").Append(NumInv(r.Back));
                sb.Append(",\"backAt\":").Append(r.BackAt.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"backHist\":").Append(JsonQuote(r.BackHist));
            }
            if (r.St == "clear") sb.Append(",\"clearAt\":")
                .Append(r.ClearAt.ToString(CultureInfo.InvariantCulture));
            if (full)
            {
                sb.Append(",\"dev\":").Append(JsonQuote(r.Dev));
                sb.Append(",\"tok\":").Append(JsonQuote(r.Tok));
                sb.Append(",\"user\":").Append(JsonQuote(r.User));
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>读全部行。文件不存在 → 空表；文件存在但坏了 → null（调用方报 read）。
        /// 不能混：坏了还返回空表，POS 就会把缺件单静默吃掉。</summary>
        List<StkMissRow> StkMissRead()
        {
            List<StkMissRow> rows = new List<StkMissRow>();
            string path = StkMissFile();
            if (!File.Exists(path)) return rows;
            byte[] raw;
            // A read exception returns null, meaning a broken file rather than an empty one.
            try { raw = File.ReadAllBytes(path); }
            catch { return null; }
            // 空串也要认坏档（保留原文件不覆盖）。空但合法的写法是 {"v":1,"rows":[]}。
            if (raw.Length == 0) return null;
            string text = Encoding.UTF8.GetString(raw).Trim().TrimStart('\uFEFF');
            Dictionary<string, string> top = HeldStkTop(text);
            if (top == null) return null;
            string arr;
            // A missing "rows" key or a non-array value counts as a broken file.
            if (!top.TryGetValue("rows", out arr) || arr.Length < 2 || arr[0] != '[') return null;
            List<string> items = HeldStkArrayItems(arr);
            for (int i = 0; i < items.Count; i++)
            {
                // Items that fail StkMissParse are dropped here, so the next StkMissWrite saves
                // the file without them.
                StkMissRow r = StkMissParse(items[i]);
                if (r != null) rows.Add(r);
            }
            // 过期/超量清理在写盘前做过（StkMissWrite）；这里只读。
            return rows;
        }

        /// <summary>写全部行。先砍过期（已完成行保留 60 天），超量则砍最旧的
        /// 已完成行；缺件行永不因超量被砍。</summary>
        bool StkMissWrite(List<StkMissRow> list)
        {
            // A finished row's age comes from BackAt or ClearAt, falling back to At. A row whose
            // time is still 0 never expires. keepMs is 60 days.
            long now = StkMissNowMs();
            const long keepMs = 60L * 24 * 3600 * 1000;
            const int maxRows = 5000;
            List<StkMissRow> keep = new List<StkMissRow>();
            for (int i = 0; i < list.Count; i++)
            {
                StkMissRow r = list[i];
                if (r.St != "open")
                {
                    long at = r.St == "back" ? r.BackAt : r.ClearAt;
                    if (at <= 0) at = r.At;
                    if (at > 0 && at < now - keepMs) continue;
                }
                keep.Add(r);
            }
            // Trimming goes in list order, which is insertion order. Example: 5003 kept rows drop
            // the first three non-open rows. Open rows are never trimmed, so the file can hold
            // more than 5000 rows.
            int over = keep.Count - maxRows;
            if (over > 0)
            {
                List<StkMissRow> r2 = new List<StkMissRow>();
                for (int i = 0; i < keep.Count; i++)
                {
                    if (over > 0 && keep[i].St != "open") { over--; continue; }
                    r2.Add(keep[i]);
                }
                keep = r2;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"v\":1,\"rows\":[");
            for (int i = 0; i < keep.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(StkMissJson(keep[i], true));
            }
            sb.Append("]}");
            try
            {
                Directory.CreateDirectory(StoreDir());
                // Only after a successful write is the caller's list replaced with the kept rows,
                // so it matches the disk. On failure the list is untouched and false is returned.
                bool ok = WriteAtomicOk(StkMissFile(), Encoding.UTF8.GetBytes(sb.ToString()), true);
                if (ok)
                {
                    list.Clear();
                    list.AddRange(keep);
                }
                return ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Linear ordinal search; the first matching id is returned, or null.
        /// </summary>
        static StkMissRow StkMissFind(List<StkMissRow> list, string id)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].Id, id, StringComparison.Ordinal)) return list[i];
            return null;
        }

        /// <summary>
        /// Splits on commas, trims, drops empty parts and compares ordinally. Example: " A,,b "
        /// gives {"A","b"}.
        /// </summary>
        static HashSet<string> StkMissSplit(string raw)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw)) return set;
            foreach (string s in raw.Split(new char[] { ',' }))
            {
                string t = s.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>/api/stk-miss。loop=本机环回时设备名一律用 Hub 自有 deviceId。</summary>
        HttpRes HandleStkMiss(string method, HttpReq req, bool loop, string device, string kind)
        {
            // slave：文件在 master 上，转发。
            if (HubKind() == "slave")
            {
                // Only po and ids are passed on from the query, with auth from MasterAuth. The
                // forward identifies as this hub's _deviceId with kind "pc", and any method is
                // forwarded as received.
                string mBase = MasterBaseUrl();
                if (mBase.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"net\"}");
                string mCode = PeerAccessCode();
                string q = "";
                string rawPath = req == null ? "" : req.Path ?? "";
                int qi = rawPath.IndexOf('?');
                if (qi >= 0)
                {
                    string po = QueryVal(rawPath, "po");
                    string ids = QueryVal(rawPath, "ids");
                    if (po.Length > 0) q += "&po=" + Uri.EscapeDataString(po);
                    if (ids.Length > 0) q += "&ids=" + Uri.EscapeDataString(ids);
                }
                string url = mBase + "/api/stk-miss?" + MasterAuth(mCode) + q;
                string postBody = method == "POST" ? BodyText(req == null ? null : req.Body) : null;
                string mOut = null;
                try
                {
                    mOut = FetchRemoteJson(method, url, postBody, mCode, _deviceId, "pc", "", 60000);
                }
                catch { mOut = null; }
                // A missing master URL, a thrown fetch or an empty answer all give the "net" error
                // with HTTP 200. Otherwise the master's body is passed through unchanged.
                if (string.IsNullOrEmpty(mOut)) return Json(200, "{\"ok\":false,\"error\":\"net\"}");
                return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(mOut));
            }

            // Loopback callers are recorded under the hub's own device id and kind "pc". Other
            // callers use the supplied device and the normalized kind.
            string who = loop ? (_deviceId ?? "") : (device ?? "").Trim();
            if (method == "GET") return StkMissList(req == null ? "" : req.Path);
            if (method != "POST") return Json(405, "{\"ok\":false}");
            byte[] body = req == null ? null : req.Body;
            if (body == null || body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // Bodies above 4194304 bytes are refused before parsing.
            if (body.Length > 4 * 1024 * 1024) return Json(413, "{\"ok\":false,\"error\":\"too_large\"}");
            string text = BodyText(body).Trim().TrimStart('\uFEFF');
            Dictionary<string, string> top = HeldStkTop(text);
            if (top == null) return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
            // Any op other than add, clear or back gets a 400 "op" error.
            string op = HeldStkStr(top, "op");
            if (op == "add" || op == "clear")
                return StkMissAddOrClear(top, op == "clear", who, loop ? "pc" : NormalizeKindSafe(kind));
            if (op == "back") return StkMissBack(top, who, loop ? "pc" : NormalizeKindSafe(kind));
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        /// <summary>GET ?po=CSV&ids=CSV。两个都省略 → 全部 open；任一给了 → 按作用域过滤。</summary>
        HttpRes StkMissList(string path)
        {
            // With no filter, only open rows are listed. With po or ids, a row matches when its po
            // or its id is listed, whatever its status. Example: ?po=A&ids=x returns every row
            // with po A plus row x.
            HashSet<string> pos = StkMissSplit(QueryVal(path, "po"));
            HashSet<string> ids = StkMissSplit(QueryVal(path, "ids"));
            List<StkMissRow> list;
            // Only the read holds the lock; StkMissRead builds a new list each call, so filtering
            // runs outside it.
            lock (_stkMissLock) { list = StkMissRead(); }
            if (list == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
            bool scoped = pos.Count > 0 || ids.Count > 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"rows\":[");
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                StkMissRow r = list[i];
                bool hit = scoped ? (pos.Contains(r.Po) || ids.Contains(r.Id))
                                  : (r.St == "open");
                if (!hit) continue;
                if (n > 0) sb.Append(',');
                sb.Append(StkMissJson(r, false));
                n++;
            }
            sb.Append("],\"n\":").Append(n);
            // 带 po：附上已核对条码与核对记录；出错时只给 Excel 已核对条码。
            if (pos.Count > 0)
            {
                // Any exception in the checked tail falls back to the Excel-only "done" array with
                // no "checked" list.
                string mark = null;
                try { mark = StkPoMissTail(pos); }
                catch { mark = null; }
                if (mark != null) sb.Append(mark);
                else sb.Append(",\"done\":").Append(StkExcelDoneJson(pos));
            }
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>op=add（rows[]）/ op=clear（rows[] 和/或 ids[]）。行已存在则不重复添加。</summary>
        HttpRes StkMissAddOrClear(Dictionary<string, string> top, bool clear, string dev, string kind)
        {
            // rows is used only when it is array-shaped, and ids is read only for clear. Quoted
            // ids are unquoted and invalid ones are skipped. When both are empty, the request is
            // refused before the lock is taken.
            List<string> arrItems = new List<string>();
            string a;
            if (top.TryGetValue("rows", out a) && a.Length >= 2 && a[0] == '[')
                arrItems = HeldStkArrayItems(a);
            List<string> ids = new List<string>();
            string ia;
            if (clear && top.TryGetValue("ids", out ia) && ia.Length >= 2 && ia[0] == '[')
            {
                List<string> ii = HeldStkArrayItems(ia);
                for (int i = 0; i < ii.Count; i++)
                {
                    string id = ii[i].Trim();
                    if (id.Length >= 2 && id[0] == '"') id = HeldStkUnquote(id);
                    if (StkMissIdOk(id)) ids.Add(id);
                }
            }
            if (arrItems.Count == 0 && ids.Count == 0)
                return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            long now = StkMissNowMs();
            // Read, change and write all run under _stkMissLock, so concurrent posts can't
            // overwrite each other's rows.
            lock (_stkMissLock)
            {
                List<StkMissRow> list = StkMissRead();
                if (list == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
                List<StkMissRow> outRows = new List<StkMissRow>();
                int changed = 0;
                for (int i = 0; i < arrItems.Count; i++)
                {
                    StkMissRow row = StkMissParse(arrItems[i]);
                    if (row == null) continue;
                    StkMissRow ex = StkMissFind(list, row.Id);
                    // A new row with a positive n is registered. Its back fields and tok are
                    // reset, a positive client At is kept, and an empty dev or src is filled from
                    // the caller; with clear it is registered already cleared. A later duplicate
                    // id in the same batch finds this row and is treated as existing.
                    if (ex == null)
                    {
                        // 数量不为正的新行不登记。
                        if (row.N <= 0d) continue;
                        row.St = clear ? "clear" : "open";
                        row.Back = 0; row.BackAt = 0; row.Tok = ""; row.BackHist = "";
                        row.ClearAt = clear ? now : 0;
                        if (row.At <= 0) row.At = now;
                        if (row.Dev.Length == 0) row.Dev = dev ?? "";
                        if (row.Src.Length == 0) row.Src = kind ?? "";
                        list.Add(row);
                        ex = row;
                        changed++;
                    }
                    else if (clear && ex.St == "open") { ex.St = "clear"; ex.ClearAt = now; changed++; }
                    outRows.Add(ex);
                }
                // Ids that aren't found are skipped and not echoed. An id sent both in rows and in
                // ids is echoed twice.
                for (int i = 0; i < ids.Count; i++)
                {
                    StkMissRow ex = StkMissFind(list, ids[i]);
                    if (ex != null)
                    {
                        if (ex.St == "open") { ex.St = "clear"; ex.ClearAt = now; changed++; }
                        outRows.Add(ex);
                    }
                }
                // Nothing is written when no row changed. On a write failure the in-memory changes
                // are discarded along with this local list, because the next call re-reads the
                // file.
                if (changed > 0 && !StkMissWrite(list))
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"ok\":true,\"changed\":").Append(changed).Append(",\"rows\":[");
                for (int i = 0; i < outRows.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(StkMissJson(outRows[i], false));
                }
                sb.Append("]}");
                return Json(200, sb.ToString());
            }
        }
    }
}
