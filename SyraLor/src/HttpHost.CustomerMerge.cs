/*
 * Reconciles customer rows and hands out invoice numbers, all against JSON stores on disk.
 * Incoming customer rows get their codes from rows already merged, matched by Id or else by tax
 * number. At boot, only on an issuing hub, missing codes are filled in the customers file under
 * the file lock; the changed rows are then pushed to the live feed. The merge lays incoming rows
 * over the disk list by Id, tax number or name key and applies delete markers last. Official
 * numbers come from a per-month counter in the invoices store, guarded by the series lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Returns the same list instance when no row needs a change; otherwise returns a copy with
        /// the changed rows replaced, so callers may compare by reference.
        /// </summary>
        static List<string> CustCodeFillIncoming(List<string> add, List<string> merged)
        {
            if (add == null || add.Count == 0 || merged == null || merged.Count == 0) return add;
            /* 已有客户的编号按 Id / 税号回填到新来的行。 */
            var byId = new Dictionary<string, int>(StringComparer.Ordinal);
            var byNif = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only rows with a positive code are indexed. A row goes in by Id when it has one and
            // by tax number only when it has no Id. On duplicate keys the later row wins.
            for (int i = 0; i < merged.Count; i++)
            {
                int c = CustCodeOfRow(merged[i]);
                if (c <= 0) continue;
                string id = CustomerIdKey(merged[i]);
                if (id.Length > 0) byId[id] = c;
                else
                {
                    string nif = CustomerNifKey(merged[i]);
                    if (nif.Length > 0) byNif[nif] = c;
                }
            }
            List<string> fixedRows = null;
            for (int i = 0; i < add.Count; i++)
            {
                string row = add[i];
                if (string.IsNullOrEmpty(row) || CustomerDeleted(row)) continue;
                int c;
                string id = CustomerIdKey(row);
                // An incoming row is looked up the same way it would have been indexed, so a row
                // with an Id never falls back to its tax number. A row with neither key looks up
                // the empty string, which was never stored, and so is left alone.
                if ((id.Length > 0 ? byId.TryGetValue(id, out c) : byNif.TryGetValue(CustomerNifKey(row), out c))
                    && CustCodeOfRow(row) != c)
                {
                    string set = CustSetCode(row, CustCodeText(c));
                    // If CustSetCode leaves the text unchanged, nothing is copied.
                    if (string.Equals(set, row, StringComparison.Ordinal)) continue;
                    // Copy on first write, so the caller's list stays untouched until a row really
                    // differs.
                    if (fixedRows == null) fixedRows = new List<string>(add);
                    fixedRows[i] = set;
                }
            }
            return fixedRows ?? add;
        }

        void CustCodeBoot()
        {
            // Only a code-issuing hub rewrites the file; other roles just record why the step was
            // skipped.
            if (!CustCodeIssuer())
            {
                _custCodeBootNote = "skip role=" + HubKind() + " known=" + _roleKnown;
                return;
            }
            List<string> fixedNow = null;
            lock (_custFileLock)
            {
                string path = CustomersFile();
                if (!File.Exists(path)) { _custCodeBootNote = "no file"; return; }
                byte[] raw;
                if (!ReadStoreForWrite(path, out raw) || raw == null)
                { _custCodeBootNote = "read fail"; return; }
                string text = Encoding.UTF8.GetString(raw);
                var rows = ShopTicketSync.ObjectsInArray(raw, "customers");
                int next = CustCodeFileNext(text);
                var changed = new List<int>();
                var fixedRows = new List<string>(rows);
                // CustCodeAssign fills codes starting from the file's next value. It records the
                // indexes of the rows it touched in changed and returns the next free code
                // afterwards.
                int assigned = CustCodeAssign(rows, fixedRows, next, true, changed);
                // Nothing was filled and the counter already matches, so the file is not
                // rewritten.
                if (changed.Count == 0 && next == assigned)
                {
                    _custCodeBootNote = "ok n=" + rows.Count + " next=" + assigned;
                    return;
                }
                int nid = 1;
                // TryParse sets nid to 0 on failure, overwriting the 1. MaxCustomerNextId then
                // lifts it from the rows.
                int.TryParse(ShopTicketSync.JsonBare(text, "nextCustomerId"), out nid);
                nid = MaxCustomerNextId(rows, nid);
                var dels = new HashSet<string>(StringComparer.Ordinal);
                // Deleted Ids are carried over so the rewrite keeps the tombstones.
                ReadDeletedCustomerIds(text, dels);
                if (!WriteAtomicOk(path, BuildCustomersStoreBytes(rows, nid, dels, assigned)))
                { _custCodeBootNote = "write fail"; return; }
                _custCodeBootNote = "filled " + changed.Count + " of " + rows.Count + " next=" + assigned;
                BootLog.Mark("cust-code " + _custCodeBootNote);
                if (changed.Count > 0)
                {
                    fixedNow = new List<string>(changed.Count);
                    for (int i = 0; i < changed.Count; i++) fixedNow.Add(rows[changed[i]]);
                }
            }
            // The live-feed notes run after the file lock is released, so this method never holds
            // both locks at once.
            if (fixedNow == null) return;
            lock (_liveLock) for (int i = 0; i < fixedNow.Count; i++) NoteLiveLocked("customer", fixedNow[i]);
        }

        /// <summary>把收到的客户行逐条合并进磁盘列表：没见过的追加，updatedAt 新的替换，不砍已有行；
        ///  带删除标记的行按 Id / 税号移除对应客户。</summary>
        static List<string> CustMergeKeep(List<string> incoming, List<string> disk)
        {
            var inc = incoming ?? new List<string>();
            var old = disk ?? new List<string>();
            // True when the incoming batch is less than half the disk list, e.g. 4 incoming
            // against 10 on disk (8 < 10). In that case a tie on updatedAt lets the incoming row
            // replace the disk row.
            bool preferDiskClient = old.Count > 0 && inc.Count * 2 < old.Count;
            /* 索引三维：Id / 税号 / 无 Id 无税号行的姓名键。 */
            var byId = new Dictionary<string, int>(StringComparer.Ordinal);
            var byNif = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byBare = new Dictionary<string, int>(StringComparer.Ordinal);
            var list = new List<string>(old.Count + inc.Count);
            // Deleted rows already on disk are dropped here rather than carried forward.
            for (int i = 0; i < old.Count; i++)   /* 本地（上次保存/拉合的结果）按原顺序打底 */
            {
                string r = old[i];
                if (string.IsNullOrEmpty(r) || CustomerDeleted(r)) continue;
                list.Add(r); CustIndex(r, list.Count - 1, byId, byNif, byBare);
            }
            List<string> delAsk = null;
            for (int i = 0; i < inc.Count; i++)
            {
                string row = inc[i];
                if (string.IsNullOrEmpty(row)) continue;
                // Delete markers are set aside and applied only after every upsert, so a later
                // live row in the same batch cannot bring a dropped customer back.
                if (CustomerDeleted(row))
                {
                    if (delAsk == null) delAsk = new List<string>();
                    delAsk.Add(row);
                    continue;
                }
                // Matching goes by Id or tax number first, then by name key for rows that have
                // neither. Duplicates within the batch therefore match the copy added earlier and
                // are settled by updatedAt.
                int j = FindCustomerIdx(row, byId, byNif);
                if (j < 0)
                {
                    string nk = CustBareKey(row);
                    int b;
                    if (nk.Length > 0 && byBare.TryGetValue(nk, out b)) j = b;
                }
                if (j < 0) { list.Add(row); CustIndex(row, list.Count - 1, byId, byNif, byBare); continue; }
                int cmp = CustomerUpdatedCmp(row, list[j]);
                if (cmp < 0) continue;       /* 本地版本更新 */
                if (cmp == 0 && !preferDiskClient) continue;
                // The old row's keys are removed before the new row is indexed, so keys the new
                // row no longer has stop pointing at this slot.
                UnindexCustomer(list[j], byId, byNif);
                string ob = CustBareKey(list[j]);
                if (ob.Length > 0) byBare.Remove(ob);
                list[j] = row;
                CustIndex(row, j, byId, byNif, byBare);
            }
            if (delAsk != null) CustDropAsked(list, delAsk);
            return list;
        }

        static void CustIndex(string row, int idx, Dictionary<string, int> byId,
            Dictionary<string, int> byNif, Dictionary<string, int> byBare)
        {
            // Later rows overwrite earlier index entries for the same key.
            IndexCustomer(row, idx, byId, byNif);
            string b = CustBareKey(row);
            if (b.Length > 0) byBare[b] = idx;
        }

        /// <summary>无 Id 且无税号的行的姓名键：merge 的第三轮匹配键（有 Id 或税号的行返回空串）。
        /// 键带 m:/t: 前缀，姓名键与整行键不共用一张映射。</summary>
        static string CustBareKey(string row)
        {
            if (string.IsNullOrEmpty(row)) return "";
            if (CustomerIdKey(row).Length > 0 || CustomerNifKey(row).Length > 0) return "";
            // Names are trimmed and lower-cased, so " Ana " and "ANA" share the key "m:ana".
            string name = (ShopTicketSync.JsonStr(row, "name") ?? "").Trim().ToLowerInvariant();
            if (name.Length <= 0) return "t:" + row.Trim(); /* 没有名字的行只认完全相同的那条 */
            return "m:" + name;
        }
        static void CustDropAsked(List<string> list, List<string> dels)
        {
            for (int i = 0; i < dels.Count; i++)
            {
                string id = CustomerIdKey(dels[i]);
                // The tax number is used only when the marker has no Id, the same priority the
                // merge uses.
                string nif = id.Length > 0 ? "" : CustomerNifKey(dels[i]);
                if (id.Length == 0 && nif.Length == 0) continue;
                // The scan runs backwards so RemoveAt does not shift rows still to be visited. An
                // Id match removes every row with that Id; a tax-number match removes only the
                // last matching row and stops.
                for (int j = list.Count - 1; j >= 0; j--)
                {
                    bool hit = id.Length > 0
                        ? string.Equals(CustomerIdKey(list[j]), id, StringComparison.Ordinal)
                        : string.Equals(CustomerNifKey(list[j]), nif, StringComparison.OrdinalIgnoreCase);
                    if (hit) { list.RemoveAt(j); if (id.Length == 0) break; }
                }
            }
        }

        void RouteIncomingCustomers(byte[] shop)
        {
            byte[] arr = ShopTicketSync.CopyArrayWrapped(shop, "customers", "customers");
            // Under two bytes there is not even "[]", so there is nothing to route.
            if (arr == null || arr.Length < 2) return;
            string path = CustomersFile();
            try
            {
                if (File.Exists(path))
                {
                    var disk = File.ReadAllBytes(path);
                    int keep = ShopTicketSync.CountArrayObjects(disk, "customers");
                    // Several guards keep the disk file: the generic keep rule, a disk file that
                    // is not thinner and already holds customers, or a disk file at least as large
                    // with at least as many objects as the shop payload.
                    if (KeepExistingStore("customers.json", arr, disk)) return;
                    if (!ShopTicketSync.ModuleThinner(disk, "customers", shop, "customers")
                        && disk.Length >= 8 && keep > 0) return;
                    if (disk.Length >= arr.Length && keep >= ShopTicketSync.CountArrayObjects(shop, "customers")) return;
                }
                var rows = ShopTicketSync.ObjectsInArray(arr, "customers");
                var sb = new StringBuilder(arr.Length + 64);
                // The store is rebuilt with only the customers array plus the two optional fields
                // below. Any other top-level field on disk is not carried over.
                sb.Append("{\"customers\":[");
                for (int i = 0; i < rows.Count; i++) { if (i > 0) sb.Append(','); sb.Append(rows[i]); }
                sb.Append(']');
                byte[] ids = ShopTicketSync.CopyValueRaw(shop, "deletedCustomerIds");
                // deletedCustomerIds is copied only when its raw value is a JSON array.
                if (ids != null && ids.Length >= 2 && ids[0] == (byte)'[')
                    sb.Append(",\"deletedCustomerIds\":").Append(Encoding.UTF8.GetString(ids));
                byte[] nx = ShopTicketSync.CopyValueRaw(shop, "nextCustomerId");
                int nextId;
                // nextCustomerId is written only as a positive integer; anything else is left out.
                if (nx != null && int.TryParse(Encoding.UTF8.GetString(nx).Trim(), out nextId) && nextId > 0)
                    sb.Append(",\"nextCustomerId\":").Append(nextId);
                sb.Append('}');
                WriteCustomersRawOk(sb.ToString());
            }
            catch { }
        }

        // ---------- 发票官方顺序号 ----------
        /// <summary>yyMM：两位年 + 两位月，月须 01–12（如 2731 非法）。</summary>
        static bool ValidOfficialMonth(string month)
        {
            if (string.IsNullOrEmpty(month) || month.Length != 4) return false;
            if (!AllDigitsSpan(month, 0, 4)) return false;
            // Only the month digits are range-checked; any two-digit year is accepted.
            int mm = (month[2] - '0') * 10 + (month[3] - '0');
            return mm >= 1 && mm <= 12;
        }

        static string FormatOfficialMonthlyNumber(string month, int seq)
        {
            if (seq < 1) seq = 1;
            // Sequences under 1000 are zero-padded to three digits: month "2405" with seq 7 gives
            // "F-2405007", and seq 1234 gives "F-24051234".
            return "F-" + month + (seq < 1000 ? seq.ToString("D3") : seq.ToString());
        }

        HttpRes HandleNextOfficial(string method, HttpReq req)
        {
            string month = QueryVal(req != null ? req.Path : "", "month");
            string body = BodyText(req != null ? req.Body : null);
            if (string.IsNullOrEmpty(month)) month = PrinterBridge.JsonStr(body, "month");
            month = (month ?? "").Trim();
            // A missing or malformed month falls back to the current local year and month.
            if (!ValidOfficialMonth(month)) month = DateTime.Now.ToString("yyMM");
            bool alloc = method == "POST"
                || StringEquals(QueryVal(req != null ? req.Path : "", "alloc"), "1");
            if (alloc)
            {
                // When a VFS series block is available, it answers the allocation and the store is
                // not touched.
                string blk = VfsSeriesBlock(req, "FC");
                if (blk.Length > 0) return Json(200, VfsBlockJson(blk));
            }
            lock (_seriesLock)
            {
                var guids = new List<string>();
                int globalNext = 1;
                var officialByDate = new Dictionary<string, int>(StringComparer.Ordinal);
                var officialByMonth = new Dictionary<string, int>(StringComparer.Ordinal);
                string invPath = InvoicesFile();
                // sawStore stays false only when the file exists but could not be read. In that
                // case a number is still reported, but nothing is reserved.
                bool sawStore = !File.Exists(invPath);
                if (File.Exists(invPath))
                {
                    try
                    {
                        var raw = File.ReadAllBytes(invPath);
                        string txt = Encoding.UTF8.GetString(raw);
                        guids = ShopTicketSync.ObjectsInArray(raw, "invoices");
                        int diskNext = 0;
                        int.TryParse(ShopTicketSync.JsonBare(txt, "nextOfficialNum"), out diskNext);
                        if (diskNext > globalNext) globalNext = diskNext;
                        MergeOfficialByDate(officialByDate, ParseOfficialByDateJson(txt));
                        MergeOfficialByDate(officialByMonth, ParseOfficialByMonthJson(txt));
                        sawStore = true;
                    }
                    catch { }
                }
                // The counters are raised from numbers already present on the invoices, so a stale
                // counter cannot hand out a number that is already used.
                ApplyInvoiceNumbersToCounters(guids, ref globalNext, officialByDate, officialByMonth);
                int seq = 1;
                int taken;
                // The month map holds the next free sequence. With no entry, the month starts at
                // 1.
                if (officialByMonth.TryGetValue(month, out taken) && taken > seq) seq = taken;
                string number = FormatOfficialMonthlyNumber(month, seq);
                if (alloc && sawStore)
                {
                    // The month counter is saved as seq+1. A failed write returns no number.
                    officialByMonth[month] = seq + 1;
                    try
                    {
                        Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
                        if (!WriteAtomicOk(invPath, BuildInvoicesStoreBytes(guids, globalNext, officialByDate, officialByMonth)))
                            return Json(500, "{\"ok\":false}");
                    }
                    catch { return Json(500, "{\"ok\":false}"); }
                }
                // For a peek, next equals seq; after an allocation it is seq + 1, the value just
                // stored.
                return Json(200, "{\"ok\":true,\"number\":" + JsonQuote(number) + ",\"month\":"
                    + JsonQuote(month) + ",\"seq\":" + seq + ",\"next\":" + (seq + (alloc ? 1 : 0)) + "}");
            }
        }
    }
}
