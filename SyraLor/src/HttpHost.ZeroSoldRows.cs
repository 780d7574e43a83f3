/*
 * Tracks products sold while their shop stock could not cover the sale, and turns them into a
 * reorder list. ZsApplySale compares each product's stock before and after ApplyProdLiteSaleStock
 * runs, and queues one JSON line per short product. ZsWrite appends those lines to monthly files
 * under _zsLock and folds them into in-memory event lists keyed by product. A separate action log
 * replays sug/set/ignore/order/unorder entries into per-product state. ZsRows combines both logs
 * into rows for products still at zero stock, ZsListJson renders them with suggested quantities,
 * and new suggestions are logged once and emitted as ev/rv records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Parses the sale's items array, lets ApplyProdLiteSaleStock deduct stock, and reports the
        /// products that went short. A parse failure leaves items null, so the stock step still
        /// runs but no zero-sold detection happens.
        /// </summary>
        private void ZsApplySale(string saleJson, HashSet<string> skipStocked) {
            List<string> items = null;
            try {
                if (!string.IsNullOrEmpty(saleJson)) items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(saleJson), "items");
            } catch { items = null; }
            List<ZsHit> hits = null;
            List<SsHit> ssHits = null;
            HashSet<string> prodNala = skipStocked;
            // Detection and the stock update share _prodIdxLock, so the before values captured in
            // plb and the after values read later come from the same update.
            lock (_prodIdxLock) {
                List<ProdLite> plp = null;
                List<double> plw = null;
                List<double> plb = null;
                // With no barcode index loaded, detection is skipped and only the stock update
                // runs.
                if (items != null && _prodByBc != null) {
                    try {
                        plp = new List<ProdLite>(4);
                        plw = new List<double>(4);
                        plb = new List<double>(4);
                        for (int i = 0; i < items.Count; i++) {
                            string it = items[i];
                            string bc = PrinterBridge.JsonStr(it, "barcode");
                            string pid = ShopTicketSync.JsonBare(it, "product_id");
                            // product_id is preferred, and id is the fallback for lines that carry
                            // only that field.
                            if (pid.Length == 0) pid = ShopTicketSync.JsonBare(it, "id");
                            double q = ParseNum(JsonNumber(it, "qty"));
                            if (q == 0) q = ParseNum(JsonNumber(it, "quantity"));
                            // Zero, NaN and infinite quantities are ignored. A negative quantity
                            // passes here, but the product's summed quantity is dropped later by
                            // the qIn <= 0 check unless other lines outweigh it.
                            if (q == 0 || double.IsNaN(q) || double.IsInfinity(q)) continue;
                            ProdLite p = FindProdLiteLocked(bc, pid);
                            if (p == null) continue;
                            string ssLine = it;
                            if (!SaleLineMatchesProdLite(ssLine, bc, p)) continue;
                            // Once a product is recorded as an SsSkipLine hit, later lines for it
                            // only add their quantity to that hit and bypass the checks below.
                            if (ssHits != null) {
                                int dupIx = ssHits.FindIndex(x => x.Id == p.Id.ToString(CultureInfo.InvariantCulture));
                                if (dupIx >= 0) {
                                    SsHit dupH = ssHits[dupIx];
                                    dupH.Qty += q;
                                    ssHits[dupIx] = dupH;
                                    continue;
                                }
                            }
                            if (ProdLiteSkipHit(prodNala, bc, pid, p)) continue;
                            long sold, set;
                            // When SsSkipLine returns true, the product goes into prodNala as
                            // i:<id> and is passed among the skip keys to ApplyProdLiteSaleStock.
                            // It is logged through SsLogSkips instead of being checked for a
                            // shortfall.
                            if (SsSkipLine(saleJson, p, out sold, out set)) {
                                // Copy-on-write: the first skip clones skipStocked, or starts an
                                // empty case-insensitive set, so additions never reach the
                                // caller's set.
                                if (ReferenceEquals(prodNala, skipStocked))
                                    prodNala = skipStocked != null ? new HashSet<string>(skipStocked, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                prodNala.Add("i:" + p.Id.ToString(CultureInfo.InvariantCulture));
                                if (ssHits == null) ssHits = new List<SsHit>(2);
                                SsHit sh = new SsHit();
                                sh.Id = p.Id.ToString(CultureInfo.InvariantCulture);
                                sh.Bc = p.Barcode ?? "";
                                sh.Name = AcName(p);
                                sh.Qty = q;
                                sh.SaleAt = sold;
                                sh.SetAt = set;
                                ssHits.Add(sh);
                                continue;
                            }
                            // Lines for the same ProdLite are summed, and its stock is captured
                            // once, before any deduction. Example: lines of 2 and 3 against stock
                            // 4 give plw 5 and plb 4.
                            int pi = plp.IndexOf(p);
                            if (pi >= 0) plw[pi] += q; else { plp.Add(p); plw.Add(q); plb.Add(p.StockShop); }
                        }
                    } catch { plp = null; }
                }
                // Runs even when detection threw or found nothing, so stock is still deducted with
                // the extra skip keys.
                ApplyProdLiteSaleStock(saleJson, prodNala);
                if (plp != null)
                    for (int k = 0; k < plp.Count; k++) {
                        double qIn = plw[k], before = plb[k], after = plp[k].StockShop;
                        if (qIn <= 0) continue;
                        // A product counts only if it ended at about zero and its after value
                        // equals StockFloor(before - qIn), which ties the drop to this sale's full
                        // quantity.
                        if (after > CodeEps || Math.Abs(after - StockFloor(before - qIn)) > CodeEps) continue;
                        // The short amount is the claimed quantity beyond the positive stock on
                        // hand. Example: before 2 and qIn 5 give 3; before -1 gives 5; before 5
                        // and qIn 5 give 0, which the next check skips.
                        double sh = Math.Round(qIn - Math.Max(0, before), 3);
                        if (sh <= CodeEps) continue;
                        if (hits == null) hits = new List<ZsHit>(2);
                        ZsHit h = new ZsHit();
                        h.P = plp[k];
                        h.Id = plp[k].Id.ToString(CultureInfo.InvariantCulture);
                        h.Bc = plp[k].Barcode ?? "";
                        h.Name = AcName(plp[k]);
                        h.Want = qIn;
                        h.Before = before;
                        h.After = after;
                        h.Short = sh;
                        hits.Add(h);
                    }
            }
            // Both notes run after _prodIdxLock is released.
            if (hits != null) ZsNote(saleJson, hits);
            if (ssHits != null) SsLogSkips(saleJson, ssHits);
        }

        // 落单：{"uid":审计ticket UID,"no":小票号,"id":货品 ID,"bc":条码,"name":品名,"qty":少扣数,"want":声称售量,"before":库存,"at":时间,"dv":机台}。
        // 幂等键 = uid|id|bc（同张小票同品只记一次）。
        private void ZsNote(string saleJson, List<ZsHit> hits) {
            // The uid is part of the uid|id|bc idempotency key. Without one, the first 16 hex
            // characters of the SHA-1 of the raw sale JSON are used, so the same payload maps to
            // the same key. If hashing throws, nothing is recorded.
            string uid = ShopTicketSync.JsonStr(saleJson, "uid");
            if (uid.Length == 0) {
                try { uid = "h" + Sha1Hex(saleJson).Substring(0, 16); }
                catch { return; }
            }
            // Ticket number and device come from the first non-empty of several field names, and
            // either may end up empty.
            string no = ShopTicketSync.JsonStr(saleJson, "ticket_number");
            if (no.Length == 0) no = ShopTicketSync.JsonStr(saleJson, "number");
            if (no.Length == 0) no = ShopTicketSync.JsonStr(saleJson, "ticketNo");
            string dev = ShopTicketSync.JsonStr(saleJson, "deviceId");
            if (dev.Length == 0) dev = ShopTicketSync.JsonStr(saleJson, "device");
            // All lines of one ticket share a single timestamp.
            string at = ZsNow();
            List<string> lines = new List<string>(hits.Count);
            for (int i = 0; i < hits.Count; i++) {
                ZsHit h = hits[i];
                StringBuilder sb = new StringBuilder(256);
                sb.Append("{\"uid\":").Append(JsonQuote(uid)).Append(",\"no\":").Append(JsonQuote(no));
                sb.Append(",\"id\":").Append(JsonQuote(h.Id)).Append(",\"bc\":").Append(JsonQuote(h.Bc)).Append(",\"name\":").Append(JsonQuote(h.Name));
                // qty holds the short amount, not the sold quantity; want keeps the claimed sale
                // quantity.
                sb.Append(",\"qty\":").Append(NumInv(h.Short)).Append(",\"want\":").Append(NumInv(h.Want)).Append(",\"before\":").Append(NumInv(h.Before));
                sb.Append(",\"at\":").Append(JsonQuote(at)).Append(",\"dv\":").Append(JsonQuote(dev)).Append('}');
                lines.Add(sb.ToString());
            }
            // File work runs on the thread pool so the sale path does not wait on disk, and any
            // exception there is swallowed.
            ThreadPool.QueueUserWorkItem(delegate { try { ZsWrite(lines); } catch { } });
        }

        /// <summary>
        /// Adds lines to _zsPend and flushes every pending line not yet recorded. If loading or
        /// appending fails, the lines stay pending and go out with the next call, since nothing
        /// retries on its own.
        /// </summary>
        private void ZsWrite(List<string> lines) {
            lock (_zsLock) {
                if (_zsPend == null) _zsPend = new List<string>();
                _zsPend.AddRange(lines);
                if (!ZsLoadLocked()) return;
                StringBuilder sb = new StringBuilder();
                List<string> neo = new List<string>();
                for (int i = 0; i < _zsPend.Count; i++) {
                    string line = _zsPend[i];
                    string key = ShopTicketSync.JsonStr(line, "uid") + "|" + ShopTicketSync.JsonStr(line, "id") + "|" + ShopTicketSync.JsonStr(line, "bc");
                    // Keys already present from the loaded months or from earlier writes are
                    // dropped, so a re-sent ticket is counted once.
                    if (_zsSeen.Contains(key)) continue;
                    neo.Add(line);
                    sb.Append(line).Append('\n');
                }
                if (neo.Count == 0) { _zsPend.Clear(); return; }
                try {
                    Directory.CreateDirectory(StoreDir());
                    // The target file is chosen by the current month, which falls inside the
                    // three-month window ZsLoadLocked reads.
                    File.AppendAllText(ZsFile(DateTime.Now), sb.ToString(), new UTF8Encoding(false));
                } catch { return; /* 留 _zsPend 下回再试 */ }
                // Memory is updated only after the append succeeded, so _zsSeen never holds a key
                // that is missing from disk.
                _zsPend.Clear();
                for (int i = 0; i < neo.Count; i++) ZsTakeLocked(neo[i]);
                try { BootLog.Mark("[host] zero-sold n=" + neo.Count); } catch { }
            }
        }

        // _zsLock 下调用。懒读当月 + 前两月：uid|id|bc 幂等（跨文件去重）。坏行跳过，读失败下回重读。
        private bool ZsLoadLocked() {
            if (_zsLoaded) return true;
            _zsEv = new Dictionary<string, List<ZsEv>>(StringComparer.Ordinal);
            _zsInfo = new Dictionary<string, string[]>(StringComparer.Ordinal);
            _zsSeen = new HashSet<string>(StringComparer.Ordinal);
            DateTime n = DateTime.Now;
            DateTime m0 = new DateTime(n.Year, n.Month, 1);
            try {
                // Months are read oldest first, so the latest name for a product is what remains
                // in _zsInfo. Example: in March, k = 2, 1, 0 reads January, February, then March.
                for (int k = 2; k >= 0; k--) {
                    string path = ZsFile(m0.AddMonths(-k));
                    if (!File.Exists(path)) continue;
                    // The sharing flags let other handles keep writing to or deleting the file
                    // while it is read.
                    using (StreamReader rd = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8)) {
                        string line;
                        while ((line = rd.ReadLine()) != null) {
                            line = line.Trim();
                            // Only lines that look like a single JSON object are taken.
                            if (line.Length < 2 || line[0] != '{' || line[line.Length - 1] != '}') continue;
                            ZsTakeLocked(line);
                        }
                    }
                }
            } catch { _zsEv = null; _zsInfo = null; _zsSeen = null; return false; }
            _zsLoaded = true;
            return true;
        }

        /// <summary>
        /// Folds one zero-sold line into memory. It marks uid|id|bc as seen, appends an event under
        /// the product's ZsKey, and refreshes the id, barcode and name stored for that key.
        /// </summary>
        private void ZsTakeLocked(string line) {
            string uid = ShopTicketSync.JsonStr(line, "uid");
            string id = ShopTicketSync.JsonStr(line, "id");
            string bc = ShopTicketSync.JsonStr(line, "bc");
            string seen = uid + "|" + id + "|" + bc;
            if (!_zsSeen.Add(seen)) return;  // 幂等：_zsSeen 是 _zsLock 下的 HashSet，重复 uid|id|bc 不重复计
            string key = ZsKey(id, bc);
            // A line without a usable product key stays marked as seen but adds no event.
            if (key.Length == 0) return;
            ZsEv e = new ZsEv();
            e.At = ShopTicketSync.JsonStr(line, "at");
            e.Dn = AirDnOf(e.At);
            e.Qty = LoyDbl(line, "qty", 0);
            // Non-positive or NaN quantities, and timestamps that AirDnOf turns into a negative
            // day number, are dropped but remain in _zsSeen.
            if (!(e.Qty > 0) || e.Dn < 0) return;
            List<ZsEv> lst;
            if (!_zsEv.TryGetValue(key, out lst)) { lst = new List<ZsEv>(2); _zsEv[key] = lst; }
            lst.Add(e);
            // The last line for a key wins, so the name shown is the most recent one.
            _zsInfo[key] = new string[] { id, bc, ShopTicketSync.JsonStr(line, "name") };
        }

        // 自 fromDn 起、且晚于 afterAt（空则不限）的少扣量合计；lastAt = 计入者中最晚的 at。
        private static double ZsSumLocked(List<ZsEv> l, int fromDn, string afterAt, out string lastAt) {
            lastAt = "";
            double sum = 0;
            if (l == null) return 0;
            // Example: events on day 100 (qty 2) and day 105 (qty 3), with fromDn 101 and no
            // afterAt, give 3, and lastAt is the day-105 timestamp.
            for (int i = 0; i < l.Count; i++) {
                ZsEv e = l[i];
                if (e.Dn < fromDn) continue;
                // at values are compared as ordinal strings, so they must keep one sortable format
                // for this cutoff to act chronologically.
                if (afterAt.Length > 0 && string.CompareOrdinal(e.At, afterAt) <= 0) continue;
                sum += e.Qty;
                if (string.CompareOrdinal(e.At, lastAt) > 0) lastAt = e.At;
            }
            return sum;
        }

        // ---- 动作日志 zero-sold-act.jsonl：sug/set/ignore/order/unorder ----
        // set/ignore 之后的销量不再计入可见量；动作按 uid 幂等。
        private string ZsActFile() { return Path.Combine(StoreDir(), "zero-sold-act.jsonl"); }
        /// <summary>
        /// Replays the whole action log into fresh maps and publishes them only after the read
        /// completes. A failed read leaves _zsActLoaded false, so a later call tries again.
        /// </summary>
        private bool ZsActLoadLocked() {
            if (_zsActLoaded) return true;
            Dictionary<string, ZsSt> st = new Dictionary<string, ZsSt>(StringComparer.Ordinal);
            Dictionary<string, string> by = new Dictionary<string, string>(StringComparer.Ordinal);
            try {
                string path = ZsActFile();
                if (File.Exists(path)) using (StreamReader rd = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8)) {
                    string line;
                    while ((line = rd.ReadLine()) != null) { line = line.Trim(); if (line.Length >= 2 && line[0] == '{' && line[line.Length - 1] == '}') ZsActReplay(st, by, line); }
                }
            } catch { return false; }
            _zsSt = st; _zsActByUid = by; _zsActLoaded = true;
            return true;
        }
        /// <summary>
        /// Applies one action to its product's state. A uid seen before is ignored, so the earliest
        /// line for a uid wins on replay.
        /// </summary>
        private static void ZsActReplay(Dictionary<string, ZsSt> st, Dictionary<string, string> by, string line) {
            string auid = ShopTicketSync.JsonStr(line, "uid");
            if (auid.Length == 0 || by.ContainsKey(auid)) return;  // uid 幂等
            by[auid] = line;
            string key = ZsKey(ShopTicketSync.JsonStr(line, "id"), ShopTicketSync.JsonStr(line, "bc"));
            if (key.Length == 0) return;
            ZsSt e; if (!st.TryGetValue(key, out e)) { e = new ZsSt(); st[key] = e; }
            string act = ShopTicketSync.JsonStr(line, "act"), at = ShopTicketSync.JsonStr(line, "at");
            // set and ignore clear SugUid, so the next ZsRows call with noteSug records a fresh
            // suggestion for the product; unorder drops the pending order.
            if (act == "sug") { e.SugUid = auid; e.SugAt = at; }
            else if (act == "set") { e.SetAt = at; e.SugUid = ""; }
            else if (act == "ignore") { e.IgnAt = at; e.SugUid = ""; }
            else if (act == "order") { e.OrdAt = at; e.OrdQty = LoyDbl(line, "qty", 0); }
            else if (act == "unorder") { e.OrdQty = 0; e.OrdAt = ""; }
        }
        /// <summary>
        /// Callers hold _zsLock, as ZsNoteSug does. The file is written before the lines are
        /// replayed, so in-memory state is never ahead of the log.
        /// </summary>
        private bool ZsActAppendLocked(List<string> lines) {
            if (lines == null || lines.Count == 0) return true;
            if (!ZsActLoadLocked()) return false;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Count; i++) sb.Append(lines[i]).Append('\n');
            try { Directory.CreateDirectory(StoreDir()); File.AppendAllText(ZsActFile(), sb.ToString(), new UTF8Encoding(false)); } catch { return false; }
            for (int i = 0; i < lines.Count; i++) ZsActReplay(_zsSt, _zsActByUid, lines[i]);
            return true;
        }
        /// <summary>
        /// extra is inserted verbatim before the closing brace, so it must begin with a comma.
        /// </summary>
        private static string ZsActLine(string uid, string act, string id, string bc, string name, string extra) {
            return "{\"uid\":" + JsonQuote(uid) + ",\"act\":" + JsonQuote(act) + ",\"at\":" + JsonQuote(ZsNow()) + ",\"id\":" + JsonQuote(id ?? "") + ",\"bc\":" + JsonQuote(bc ?? "") + ",\"name\":" + JsonQuote(name ?? "") + (extra ?? "") + "}";
        }
        /// <summary>
        /// Returns the later of two timestamps by ordinal comparison, with null treated as empty;
        /// ZsRows uses it to find the most recent set or ignore.
        /// </summary>
        private static string ZsMax(string a, string b) { return string.CompareOrdinal(a ?? "", b ?? "") >= 0 ? (a ?? "") : (b ?? ""); }

        // 已算好的规则行：_zsLock 下读账 + 读/补写 sug 动作。
        private List<ZsRow> ZsRows(bool noteSug) {
            List<ZsRow> rows = new List<ZsRow>();
            int today = AirDn(DateTime.Now);
            lock (_zsLock) {
                if (!ZsLoadLocked() || !ZsActLoadLocked()) return null;
                foreach (KeyValuePair<string, List<ZsEv>> kv in _zsEv) {
                    ZsSt st; _zsSt.TryGetValue(kv.Key, out st);
                    // Short sales before the latest set or ignore are left out of Vis, so acting
                    // on a row removes it until new short sales arrive.
                    string resume = st != null ? ZsMax(st.SetAt, st.IgnAt) : "";
                    string lastZ;
                    // Windows are inclusive: today - 29 through today covers 30 day numbers, and
                    // today - 6 through today covers 7.
                    double vis = ZsSumLocked(kv.Value, today - 29, resume, out lastZ);
                    if (vis <= 0) continue;
                    ZsRow r = new ZsRow();
                    r.Key = kv.Key; r.Vis = vis; r.LastZ = lastZ;
                    string l7, l30;
                    // Z7 and Z30 ignore the resume point, so they show the full recent history
                    // even after a set or ignore.
                    r.Z7 = ZsSumLocked(kv.Value, today - 6, "", out l7);
                    r.Z30 = ZsSumLocked(kv.Value, today - 29, "", out l30);
                    // Every key in _zsEv has an _zsInfo entry, because ZsTakeLocked writes both
                    // together.
                    string[] inf = _zsInfo[kv.Key]; r.Id = inf[0]; r.Bc = inf[1]; r.Name = inf[2];
                    if (st != null) {
                        r.SugUid = st.SugUid;
                        // 压单只在 AmKeepReps 天内有效
                        if (st.OrdQty > 0 && AirDnOf(st.OrdAt) >= today - AmKeepReps) { r.OrdQty = st.OrdQty; r.OrdAt = st.OrdAt; }
                    }
                    rows.Add(r);
                }
            }
            // Product checks run after _zsLock is released, and stock is read under _prodIdxLock,
            // so the two locks are never held together here.
            List<ZsRow> outRows = new List<ZsRow>(rows.Count);
            for (int i = 0; i < rows.Count; i++) {
                ProdLite p = FindProdLite(rows[i].Bc, rows[i].Id);
                if (p == null || p.Gone) continue;
                double stock;
                lock (_prodIdxLock) stock = p.StockShop;
                if (stock > CodeEps) continue;  // 删掉的/回货了的不进榜
                rows[i].P = p; outRows.Add(rows[i]);
            }
            // Sorted by 7-day short quantity, then by visible quantity, both descending.
            outRows.Sort(delegate (ZsRow a, ZsRow b) { int c = b.Z7.CompareTo(a.Z7); return c != 0 ? c : b.Vis.CompareTo(a.Vis); });
            if (noteSug) ZsNoteSug(outRows);
            return outRows;
        }

        // 建议的幂等记账：尚无 sug 的行补记一次 sug 动作并发 ev。
        private void ZsNoteSug(List<ZsRow> rows) {
            // Rows without a SugUid get a suggestion uid built from the date and the product key.
            List<string> lines = new List<string>();
            List<ZsRow> neo = new List<ZsRow>();
            string day = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            lock (_zsLock) {
                if (!ZsActLoadLocked()) return;
                for (int i = 0; i < rows.Count; i++) {
                    ZsRow r = rows[i];
                    if (r.SugUid.Length > 0) continue;
                    // A # in the key is replaced by i before AlzSafe. A uid already in the log
                    // gets -2, then -3, and so on up to -99.
                    string baseUid = "zs" + day + "-" + AlzSafe(r.Key.Replace("#", "i"));
                    string uid = baseUid;
                    for (int s = 2; _zsActByUid.ContainsKey(uid) && s < 100; s++) uid = baseUid + "-" + s.ToString(CultureInfo.InvariantCulture);
                    r.SugUid = uid;
                    lines.Add(ZsActLine(uid, "sug", r.Id, r.Bc, r.Name, ",\"stock\":" + NumInv(r.P.StockShop) + ",\"z7\":" + NumInv(r.Z7) + ",\"z30\":" + NumInv(r.Z30)));
                    neo.Add(r);
                }
                // If nothing is new or the append fails, no ev record is written.
                if (lines.Count == 0 || !ZsActAppendLocked(lines)) return;
            }
            // One ev record is written per newly logged suggestion, outside _zsLock.
            for (int i = 0; i < neo.Count; i++) ZsRevEv(neo[i]);
        }

        // kind=zerosold 的 ev/rv（v=1）。
        private string ZsRevUid(string sid) {
            // The prefix is the first 8 hex characters of the SHA-1 of the device id, or host if
            // hashing fails. The same sid on the same device yields the same uid, which links the
            // ev and rv records of one suggestion.
            string d = ""; try { d = Sha1Hex(DeviceId() ?? ""); } catch { }
            return (d.Length >= 8 ? d.Substring(0, 8) : "host") + "-host-zerosold-" + sid;
        }
        /// <summary>
        /// Payload shared by ev and rv records; the why list repeats the 30-day figure.
        /// </summary>
        private static void ZsRevIn(StringBuilder sb, string bc, string name, double stock, double z7, double z30) {
            sb.Append(",\"in\":{\"b\":").Append(JsonQuote(bc)).Append(",\"name\":").Append(JsonQuote(name)).Append(",\"stock\":").Append(NumInv(stock));
            sb.Append(",\"z7\":").Append(NumInv(z7)).Append(",\"z30\":").Append(NumInv(z30)).Append('}');
            sb.Append(",\"ai\":{\"zerosold\":true},\"why\":[\"stock:0\",\"sold-at-zero-30d:").Append(NumInv(z30)).Append("\"]");
            sb.Append(",\"model\":\"zerosold-rule@r67\",\"src\":\"ZeroSold\",\"ver\":").Append(JsonQuote("3.9.558.73"));
        }
        private void ZsRevEv(ZsRow r) {
            string at = AlzNow();
            StringBuilder sb = new StringBuilder(512);
            sb.Append("{\"v\":1,\"uid\":").Append(JsonQuote(ZsRevUid(r.SugUid))).Append(",\"kind\":\"zerosold\",\"dv\":\"host\"");
            sb.Append(",\"aiAt\":").Append(JsonQuote(AlzIso(at))).Append(",\"mode\":\"suggest\",\"score\":0.8");
            ZsRevIn(sb, r.Bc, r.Name, r.P != null ? r.P.StockShop : 0, r.Z7, r.Z30);
            sb.Append('}');
            AlzRevWrite("ev", at, sb.ToString());
        }
        private void ZsRevRv(string sugUid, string bc, string name, double z7, double z30, string verdict, string humanKey, double humanVal, HttpReq req) {
            // Nothing is written when no suggestion uid is known. The record id hashes uid,
            // verdict, human key and time, so repeated reviews get distinct ids.
            if (string.IsNullOrEmpty(sugUid)) return;
            string rvUid = ZsRevUid(sugUid);
            string at = AlzNow();
            string user = KbReqUser(req);
            StringBuilder sb = new StringBuilder(640);
            sb.Append("{\"v\":1,\"t\":\"rev\",\"id\":").Append(JsonQuote(Sha1Hex(rvUid + "|" + verdict + "|" + humanKey + "|" + at)));
            sb.Append(",\"uid\":").Append(JsonQuote(rvUid)).Append(",\"kind\":\"zerosold\",\"dv\":").Append(JsonQuote(KbDevTag(req)));
            string by = KbUserCode(user); if (by.Length > 0) sb.Append(",\"by\":").Append(JsonQuote(by));
            // A request with no user is recorded as owner.
            sb.Append(",\"role\":").Append(JsonQuote(user.Length == 0 || KbOwnerOk(user) ? "owner" : "staff"));
            sb.Append(",\"at\":").Append(JsonQuote(AlzIso(at))).Append(",\"mode\":\"suggest\",\"verdict\":").Append(JsonQuote(verdict)).Append(",\"score\":0.8");
            // Review records send stock as 0.
            ZsRevIn(sb, bc, name, 0, z7, z30);
            // The human object appears only when a human key is given.
            if (humanKey.Length > 0) sb.Append(",\"human\":{").Append(JsonQuote(humanKey)).Append(':').Append(NumInv(humanVal)).Append('}');
            sb.Append('}');
            AlzRevWrite("rv", at, sb.ToString());
        }

        // 单行建议量：有实时补货行 → 直接用它的建议；否则按 30 日零库存销量的日均兜底。
        private static double ZsSug(ZsRow r, AirLive l, AirSet set, out double daily) {
            daily = 0;
            // A live restock row replaces the fallback completely, including pack rounding.
            if (l != null) { daily = l.R.Daily; return l.Sug; }
            ProdLite p = r.P;
            double stock = Math.Max(0, p.StockShop);
            daily = r.Z30 / 30;
            // Covers lead plus safety days, with at least one day, minus stock on hand. Example:
            // Z30 of 15 gives daily 0.5; with lead+safety 7 and stock 0, ceil(3.5) is 4.
            double sug = Math.Ceiling(daily * Math.Max(1, set.Lead + set.Safety) - stock);
            // The amount is raised to fill up to max stock, or up to twice the minimum when no max
            // is set.
            if (p.HasMaxStock && p.MaxStock > 0) sug = Math.Max(sug, p.MaxStock - stock);
            else if (p.MinStock > 0) sug = Math.Max(sug, p.MinStock * 2 - stock);
            // The amount is never below the 7-day short quantity rounded up. In the example, Z7 of
            // 5 raises 4 to 5.
            sug = Math.Max(sug, Math.Ceiling(r.Z7));
            if (sug < 1) sug = 1;
            // Rounded up to whole packs: with PackQty 6, 5 becomes 6.
            if (p.PackQty > 1) sug = Math.Ceiling(sug / p.PackQty) * p.PackQty;
            return sug;
        }

        /// <summary>
        /// Serves the zero-sold list as JSON. Building it also logs suggestions for new rows.
        /// </summary>
        private HttpRes ZsListJson(HttpReq req) {
            List<ZsRow> rows = ZsRows(true);
            // A read failure is reported in the body, with status 200.
            if (rows == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
            bool cost = QueryVal(req != null ? req.Path : "", "cost") == "1";
            AirSet set = AirLoadSet();
            Dictionary<ProdLite, AirLive> liveBy = new Dictionary<ProdLite, AirLive>();
            AirRes ar = _airRes;
            // Live restock rows are indexed by product. If this fails, the map stays empty and
            // every row uses the fallback suggestion.
            if (ar != null) { try { List<AirLive> ls = AirLiveRows(ar); for (int i = 0; i < ls.Count; i++) if (ls[i].R != null && ls[i].R.P != null) liveBy[ls[i].R.P] = ls[i]; } catch { } }
            Dictionary<string, int> inDay = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, double> inQty = new Dictionary<string, double>(StringComparer.Ordinal);
            // For each row, the last entry in the inbound record for its trimmed, lower-cased
            // barcode gives the latest delivery day and quantity. Rows without a barcode get no
            // delivery data.
            lock (_airLock) { try { AirInLoadLocked(); for (int i = 0; i < rows.Count; i++) { string bkey = (rows[i].P.Barcode ?? "").Trim().ToLowerInvariant(); if (bkey.Length == 0) continue; AirIn b; if (_airIn != null && _airIn.TryGetValue(bkey, out b) && b.Day.Count > 0) { inDay[rows[i].Key] = b.Day[b.Day.Count - 1]; inQty[rows[i].Key] = b.Qty[b.Qty.Count - 1]; } } } catch { } }
            InsSupInfo sup = null; try { sup = InsSuppliers(); } catch { sup = null; }  // 供应商名单
            double sold = 0; StringBuilder sb = new StringBuilder(8192);
            sb.Append("{\"ok\":true,\"cost\":").Append(cost ? "true" : "false").Append(",\"zs\":{\"n\":").Append(rows.Count).Append(",\"rows\":[");
            int k = 0;
            // At most 500 rows are written. n reports the full count, while sold sums Vis only
            // over the rows written.
            for (int i = 0; i < rows.Count && i < 500; i++) {
                ZsRow r = rows[i]; ProdLite p = r.P;
                AirLive l; liveBy.TryGetValue(p, out l);
                double daily;
                double sugV = ZsSug(r, l, set, out daily);
                int ind; bool hasIn = inDay.TryGetValue(r.Key, out ind);
                // A pending order counts as received once a delivery arrives on or after its order
                // day, and it is then left out of the output.
                if (r.OrdQty > 0 && hasIn && ind >= AirDnOf(r.OrdAt)) r.OrdQty = 0;
                sold += r.Vis;
                if (k++ > 0) sb.Append(',');
                InsProdHead(sb, p, r.Name);
                sb.Append(",\"stock\":").Append(RptQ(p.StockShop)).Append(",\"z7\":").Append(RptQ(r.Z7)).Append(",\"z30\":").Append(RptQ(r.Z30)).Append(",\"zVis\":").Append(RptQ(r.Vis));
                sb.Append(",\"lastZ\":").Append(JsonQuote(r.LastZ));
                sb.Append(",\"lastIn\":").Append(JsonQuote(hasIn ? AirYmd(ind) : ""));
                double ii; if (hasIn && inQty.TryGetValue(r.Key, out ii) && ii > 0) sb.Append(",\"lastInQty\":").Append(RptQ(ii));
                sb.Append(",\"sug\":").Append(RptQ(sugV)).Append(",\"daily\":").Append(RptQ(Math.Round(daily, 2)));
                if (l != null) sb.Append(",\"inRestock\":true");
                if (p.MinStock > 0) sb.Append(",\"min\":").Append(RptQ(p.MinStock));
                if (p.HasMaxStock) sb.Append(",\"max\":").Append(RptQ(p.MaxStock));
                if (p.PackQty > 1) sb.Append(",\"pack\":").Append(p.PackQty);
                // Supplier fields are left out for a row whose lookup throws.
                if (sup != null) try { string kk = InsSupKey(p, sup); sb.Append(",\"supK\":").Append(JsonQuote(kk)).Append(",\"sup\":").Append(JsonQuote(InsSupName(kk, p, sup))).Append(",\"supCode\":").Append(JsonQuote(InsSupCode(kk, sup))); } catch { }
                if (r.OrdQty > 0) sb.Append(",\"ord\":").Append(RptQ(r.OrdQty)).Append(",\"ordAt\":").Append(JsonQuote(r.OrdAt));
                if (r.SugUid.Length > 0) sb.Append(",\"sid\":").Append(JsonQuote(r.SugUid));
                sb.Append(",\"price\":").Append(RptM(p.Price));
                // Cost is included only when the query has cost=1.
                if (cost) sb.Append(",\"cost\":").Append(RptD(p.Cost));
                sb.Append('}');
            }
            sb.Append("],\"sold\":").Append(RptQ(sold)).Append("}}");
            return Json(200, sb.ToString());
        }
    }
}
