/*
 * Fills extra per-row columns in place for a batch of QxAsk rows: products sharing a short code,
 * the last stocktake line, 30-day and 12-month sales, price-alert labels and markups, web-shop
 * mapping, stock and sold counts, and the product's last-updated time. The stocktake map and the
 * sales snapshot are caches tied to a file's length and last-write ticks. When those change, a
 * Kick method starts a background rebuild thread, guarded by an Interlocked busy flag and
 * signalled through a done event. Only a caller that finds no cache at all waits, up to
 * QxWaitFirstMs; other callers keep the older cache until the rebuild publishes. The last helpers
 * rank tag matches and drop repeated document uids.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// 对快照返回的商品，按「本地编码一致判据」算短编码共享（目录「短编码」列）。
        /// 批量：只上一次 prod.json + 快照与短编码全表；不按行读盘。
        /// </summary>
        void QxShortSharers(List<QxAsk> asks) {
            // Each distinct non-empty short code gets one empty result list; the dictionary
            // ignores case, so "ab1" and "AB1" share a list.
            var want = new Dictionary<string, List<ProdLite>>(StringComparer.OrdinalIgnoreCase);
            int i;
            for (i = 0; i < asks.Count; i++) {
                if (asks[i].ScCode.Length == 0 || want.ContainsKey(asks[i].ScCode)) continue;
                want[asks[i].ScCode] = new List<ProdLite>();
            }
            if (want.Count == 0) return;
            // One pass over the whole product list under its index lock serves every code in the
            // batch, instead of one lookup per row.
            lock (_prodIdxLock) {
                // With no product list loaded, the method returns here and leaves every ask's Sc
                // untouched.
                if (_prodList == null) return;
                var seen = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
                for (int k = 0; k < _prodList.Count; k++) {
                    var ent = _prodList[k];
                    if (ent == null || ent.Gone) continue;
                    string sc = (ent.ShortCode ?? "").Trim();
                    if (sc.Length == 0) continue;
                    List<ProdLite> keep;
                    if (!want.TryGetValue(sc, out keep)) continue;
                    // A product whose barcode SameCode matches against the short code itself is
                    // left out, so only other products carrying that short code are listed.
                    if (SameCode(ent.Barcode, sc)) continue;
                    HashSet<int> ids;
                    if (!seen.TryGetValue(sc, out ids)) { ids = new HashSet<int>(); seen[sc] = ids; }
                    // Duplicate ids under one code are dropped; products with an id of zero or
                    // less are not deduplicated and are all kept.
                    if (ent.Id > 0 && !ids.Add(ent.Id)) continue;
                    keep.Add(ent);
                }
            }
            // Asks with the same short code receive the same list instance, so changing one row's
            // Sc list changes the others.
            for (i = 0; i < asks.Count; i++) {
                if (asks[i].ScCode.Length == 0) continue;
                List<ProdLite> lst;
                if (want.TryGetValue(asks[i].ScCode, out lst)) asks[i].Sc = lst;
            }
        }

        /// <summary>
        /// 盘点：条码→最后一次盘点记录。按盘点履历文件身份缓存，变化时后台重建。
        /// </summary>
        bool QxStkFill(List<QxAsk> asks) {
            // The file's length and last-write ticks identify its version. A missing file or a
            // failed stat leaves -1 and 0, the same stamp QxStkBuild stores for a missing file, so
            // an absent history still counts as cached.
            string path = StocktakeHistoryFile();
            long bytes = -1, ticks = 0;
            try {
                if (File.Exists(path)) {
                    var fi = new FileInfo(path);
                    bytes = fi.Length;
                    ticks = fi.LastWriteTimeUtc.Ticks;
                }
            } catch { }
            lock (_qxStkLock) {
                // Fast path: the cache matches the current file version, so rows are filled
                // directly and no rebuild is started.
                if (_qxStk != null && _qxStkBytes == bytes && _qxStkTicks == ticks) {
                    for (int j = 0; j < asks.Count; j++) {
                        var a = asks[j];
                        if (a.Bc.Length == 0) continue;
                        QxStkHit h2;
                        if (!_qxStk.TryGetValue(a.Bc, out h2)) continue;
                        a.StkAt = h2.At;
                        a.StkAdd = h2.Add;
                        a.HasStk = true;
                    }
                    return true;
                }
            }
            // Reaching here means the cache is missing or stale. Only a call with no cache at all
            // blocks for the rebuild; a stale cache is served as is while the background thread
            // refreshes it.
            bool first;
            lock (_qxStkLock) first = _qxStk == null;
            QxStkKick();
            if (first)
                try { _qxStkDone.WaitOne(QxWaitFirstMs); } catch { }
            lock (_qxStkLock) {
                // Still null after the wait, from a timeout or a failed build: report no stocktake
                // data rather than wait longer.
                if (_qxStk == null) return false;
                for (int i = 0; i < asks.Count; i++) {
                    var a = asks[i];
                    if (a.Bc.Length == 0) continue;
                    QxStkHit h;
                    if (!_qxStk.TryGetValue(a.Bc, out h)) continue;
                    a.StkAt = h.At;
                    a.StkAdd = h.Add;
                    a.HasStk = true;
                }
            }
            return true;
        }

        void QxStkKick() {
            // Only the caller that flips the flag from 0 to 1 starts a thread; concurrent kicks
            // return at once and rely on the running build.
            if (Interlocked.Exchange(ref _qxStkBusy, 1) == 1) return;
            // The event is reset before the thread starts, so a first-time waiter cannot see the
            // previous build's signal.
            try { _qxStkDone.Reset(); } catch { }
            new Thread(delegate() {
                try {
                    QxStkBuild();
                } catch { }
                finally {
                    // The flag is cleared and the event set in finally, so a build that throws or
                    // returns early still releases waiters and lets the next kick run.
                    Interlocked.Exchange(ref _qxStkBusy, 0);
                    try { _qxStkDone.Set(); } catch { }
                }
            }) { IsBackground = true, Name = "TORRELOR-QX-STK", Priority = ThreadPriority.BelowNormal }.Start();
        }

        void QxStkBuild() {
            string path = StocktakeHistoryFile();
            byte[] obj = null;
            long bytes = -1, ticks = 0;
            // The stat and the read happen under the history lock, so the stored length and ticks
            // belong to the same bytes that were read.
            lock (_stocktakeHistLock) {
                try {
                    if (File.Exists(path)) {
                        var fi = new FileInfo(path);
                        bytes = fi.Length;
                        ticks = fi.LastWriteTimeUtc.Ticks;
                        obj = File.ReadAllBytes(path);
                    }
                } catch { return; }
            }
            // An I/O failure has already returned by this point, leaving the old cache and stamp
            // in place; a missing file yields an empty map stamped -1 and 0.
            var map = new Dictionary<string, QxStkHit>(StringComparer.Ordinal);
            if (obj != null && obj.Length > 2) {
                // Records come from the "hist" array in file order. With overwrite false, the
                // first record holding a barcode claims it and later records are ignored.
                var recs = ShopTicketSync.ObjectsInArray(obj, "hist");
                for (int i = 0; i < recs.Count; i++)
                    QxStkAddRecord(map, recs[i], false);
            }
            // The new map replaces the old reference whole under the cache lock, so readers see
            // the old map or the new one, never a half-built one.
            lock (_qxStkLock) {
                _qxStk = map;
                _qxStkBytes = bytes;
                _qxStkTicks = ticks;
            }
        }

        /// <summary>overwrite=true 用于平板刚上传的最新一笔实盘，避免被旧缓存挡住。</summary>
        static void QxStkAddRecord(Dictionary<string, QxStkHit> map, string rec, bool overwrite) {
            if (string.IsNullOrEmpty(rec) || map == null) return;
            string at = ShopTicketSync.JsonStr(rec, "at");
            // A record without the literal text "items" is skipped before any array parsing.
            int ib = rec.IndexOf("\"items\"", StringComparison.Ordinal);
            if (ib < 0) return;
            var items = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(rec), "items");
            for (int k = 0; k < items.Count; k++) {
                string it = items[k];
                // Keys are trimmed and lower-cased, and only lengths 1 to 64 are kept; for example
                // " AB12 " becomes "ab12".
                string bc = ShopTicketSync.JsonStr(it, "barcode").Trim().ToLowerInvariant();
                if (bc.Length == 0 || bc.Length > 64) continue;
                // When not overwriting, an existing key wins and the item's add value is not even
                // parsed.
                if (!overwrite && map.ContainsKey(bc)) continue;
                string addS = ShopTicketSync.JsonBare(it, "add");
                double add;
                // add is parsed with the invariant culture, so a dot is the decimal separator.
                // Unparsable, NaN or infinite values drop only that item, and every kept item of
                // one record shares the record's "at" string.
                if (!double.TryParse(addS, NumberStyles.Float, CultureInfo.InvariantCulture, out add)) continue;
                if (double.IsNaN(add) || double.IsInfinity(add)) continue;
                map[bc] = new QxStkHit { At = at, Add = add };
            }
        }

        /// <summary>平板 POST /__stocktake 成功后调用，缓存新一笔，后续快照不等重建。</summary>
        void QxStkNote(byte[] obj) {
            if (obj == null || obj.Length < 2) return;
            string rec = Encoding.UTF8.GetString(obj);
            string path = StocktakeHistoryFile();
            long bytes = -1, ticks = 0;
            try {
                var fi = new FileInfo(path);
                if (fi.Exists) { bytes = fi.Length; ticks = fi.LastWriteTimeUtc.Ticks; }
            } catch { }
            lock (_qxStkLock) {
                // With no cache yet there is nothing to patch; the first QxStkFill builds the full
                // map from the file instead.
                if (_qxStk == null) return;
                QxStkAddRecord(_qxStk, rec, true);
                // Stamping the cache with the file's current identity makes the next QxStkFill
                // treat it as fresh, so this write does not start a full rebuild; the record just
                // merged stands in for it.
                _qxStkBytes = bytes;
                _qxStkTicks = ticks;
            }
        }

        bool QxS30Fill(List<QxAsk> asks) {
            // The snapshot field is read once into a local; a rebuild may swap _qxS30 meanwhile,
            // but this call keeps working on one consistent snapshot.
            QxS30Snap snap = _qxS30;
            string today = RptYmd(DateTime.Today);
            // A snapshot is stale when it is missing, built on another day, or when SalesStat
            // reports a length or ticks differing from those stamped at build time; a failed
            // SalesStat does not mark it stale.
            bool stale = snap == null || snap.Ymd != today;
            long b1, t1; bool e1;
            if (!stale && SalesStat(SalesFile(), out b1, out t1, out e1))
                if (b1 != snap.Bytes || t1 != snap.Ticks) stale = true;
            if (stale) {
                bool first = snap == null;
                QxS30Kick(first);
                // Only a first-ever call waits and re-reads the field. Otherwise the stale
                // snapshot keeps being used while QxS30Kick, which may also decline to start,
                // refreshes it.
                if (first) {
                    try { _qxS30Done.WaitOne(QxWaitFirstMs); } catch { }
                    snap = _qxS30;
                }
            }
            if (snap == null) return false;
            Dictionary<string, RptDay> live = null;
            // The live overlay adds sales not yet in the snapshot; if it throws, the snapshot
            // figures are used alone.
            try { live = RptLiveOverlay(); } catch { live = null; }
            // The 30-day window runs from 29 days before today through today, both ends included,
            // compared as ordinal strings.
            string cut = RptYmd(DateTime.Today.AddDays(-29));
            int i;
            for (i = 0; i < asks.Count; i++) {
                var a = asks[i];
                // A barcode that IsDupBarcode flags is not used for matching, so the row is found
                // by id and link group only.
                string bc = a.Bc.Length > 0 && !IsDupBarcode(a.Bc) ? a.Bc : "";
                // Snapshot row keys are collected in a set, so a row reached by id, barcode and
                // link group is summed once.
                var keys = new HashSet<string>(StringComparer.Ordinal);
                List<string> lst;
                if (a.Id.Length > 0 && snap.ById.TryGetValue(a.Id, out lst)) {
                    int k;
                    for (k = 0; k < lst.Count; k++) keys.Add(lst[k]);
                }
                if (bc.Length > 0 && snap.ByBc.TryGetValue(bc, out lst)) {
                    int k;
                    for (k = 0; k < lst.Count; k++) keys.Add(lst[k]);
                }
                // Products in the same stock link group add their sales to this row's 30-day
                // total.
                var grpStrs = StockLinkGroupIdStrs(a.Id);
                int gj;
                for (gj = 0; gj < grpStrs.Count; gj++) {
                    if (!snap.ById.TryGetValue(grpStrs[gj], out lst)) continue;
                    int k; for (k = 0; k < lst.Count; k++) keys.Add(lst[k]);
                }
                double qty = 0;
                foreach (var k in keys) {
                    RptProd rp;
                    if (snap.Rows.TryGetValue(k, out rp)) qty += rp.Qty;
                }
                // Live days outside the window, including any after today, are skipped; live
                // products match by id, barcode or link-group id.
                if (live != null) {
                    foreach (var kv in live) {
                        if (string.CompareOrdinal(kv.Key, cut) < 0 || string.CompareOrdinal(kv.Key, today) > 0) continue;
                        foreach (var pv in kv.Value.Prods) {
                            var p = pv.Value;
                            bool hit = (a.Id.Length > 0 && p.Id == a.Id)
                                     || (bc.Length > 0 && p.Bc == bc)
                                     || (grpStrs.Count > 0 && grpStrs.Contains(p.Id));
                            if (!hit) continue;
                            qty += p.Qty;
                        }
                    }
                }
                a.S30 = qty; a.HasS30 = true;
                // The 12-month figures use id and barcode only; link-group products are not added
                // here.
                var mk = new HashSet<string>(StringComparer.Ordinal);
                List<string> lm;
                if (a.Id.Length > 0 && snap.M12ById.TryGetValue(a.Id, out lm)) { int k; for (k = 0; k < lm.Count; k++) mk.Add(lm[k]); }
                if (bc.Length > 0 && snap.M12ByBc.TryGetValue(bc, out lm)) { int k; for (k = 0; k < lm.Count; k++) mk.Add(lm[k]); }
                // qm holds 12 monthly quantities and am 12 monthly amounts. Snapshot rows store
                // quantities in slots 0 to 11 and amounts in 12 to 23, and a shorter row adds
                // quantity only.
                var qm = new double[12]; var am = new double[12];
                foreach (var bcKey in mk) {
                    double[] row;
                    if (!snap.M12Rows.TryGetValue(bcKey, out row)) continue;
                    int t;
                    for (t = 0; t < 12; t++) { qm[t] += row[t]; if (row.Length >= 24) am[t] += row[12 + t]; }
                }
                if (live != null) {
                    foreach (var kv in live) {
                        int mi = QxMonIdx(snap.MonStart, kv.Key, today);
                        if (mi < 0) continue;
                        foreach (var pv in kv.Value.Prods) {
                            var p = pv.Value;
                            bool hitL = (a.Id.Length > 0 && p.Id == a.Id) || (bc.Length > 0 && p.Bc == bc);
                            if (!hitL) continue;
                            qm[mi] += p.Qty; am[mi] += p.Amt;
                        }
                    }
                }
                a.M12 = qm; a.A12 = am;
            }
            return true;
        }

        /// <summary>落在 12 个月份槽里的下标；today 用于过滤未来日。</summary>
        static int QxMonIdx(string[] monStart, string ymd, string today) {
            // Returns -1 unless monStart holds 12 month starts with the first one set.
            if (monStart == null || monStart.Length != 12 || monStart[0] == null) return -1;
            if (string.CompareOrdinal(ymd, monStart[0]) < 0) return -1;
            if (string.CompareOrdinal(ymd, today) > 0) return -1;
            // Scans from the newest month back and returns the last start not after ymd. With
            // monStart[11] the first day of the current month, a day this month gives 11 and a day
            // last month gives 10. Ordinal comparison needs the day strings to sort like the dates
            // they encode.
            for (int t = 11; t >= 0; t--)
                if (string.CompareOrdinal(ymd, monStart[t]) >= 0) return t;
            return -1;
        }

        void QxS30Kick(bool first) {
            long now = DateTime.UtcNow.Ticks;
            if (!first) {
                // Ticks are 100 ns, so 600000000 is 60 seconds. Non-first kicks run at most once a
                // minute and not while YunAllCashierBusy is true; a first kick skips both checks.
                if (now - Interlocked.Read(ref _qxS30KickTicks) < 600000000L) return;
                if (YunAllCashierBusy()) return;
            }
            // The kick time is recorded only after winning the busy flag, so a kick refused
            // because a build is running does not delay the next allowed one.
            if (Interlocked.Exchange(ref _qxS30Busy, 1) == 1) return;
            Interlocked.Exchange(ref _qxS30KickTicks, now);
            try { _qxS30Done.Reset(); } catch { }
            new Thread(delegate() {
                try {
                    QxS30Build();
                } catch { }
                finally {
                    Interlocked.Exchange(ref _qxS30Busy, 0);
                    try { _qxS30Done.Set(); } catch { }
                }
            }) { IsBackground = true, Name = "TORRELOR-QX-S30", Priority = ThreadPriority.BelowNormal }.Start();
        }

        void QxS30Build() {
            var snap = new QxS30Snap();
            DateTime today = DateTime.Today;
            snap.Ymd = RptYmd(today);
            string cut = RptYmd(today.AddDays(-29));
            DateTime firstM = new DateTime(today.Year, today.Month, 1);
            int mi;
            // Slot 11 is the first day of the current month and slot 0 the first day eleven months
            // earlier; AddMonths rolls over year boundaries.
            for (mi = 0; mi < 12; mi++) snap.MonStart[mi] = RptYmd(firstM.AddMonths(mi - 11));
            int daysN;
            bool okR;
            lock (_rptGate) {
                // If the refresh fails and no earlier daily data exist, nothing is published and
                // _qxS30 keeps its previous value; if earlier data exist, they are used.
                okR = RptRefreshDays(out daysN);
                if (!okR && _rptDays == null) return;
                // The sales stamp is copied so QxS30Fill can tell later whether the sales file has
                // changed since this build.
                snap.Bytes = _rptStampBytes;
                snap.Ticks = _rptStampTicks;
                foreach (var kv in _rptDays) {
                    int mj = QxMonIdx(snap.MonStart, kv.Key, snap.Ymd);
                    if (mj >= 0) {
                        foreach (var pv in kv.Value.Prods) {
                            double[] row;
                            // Id and barcode indexes are added only when a key first gets a row,
                            // so each key appears once per index, under the id and barcode of its
                            // first sale.
                            if (!snap.M12Rows.TryGetValue(pv.Key, out row)) {
                                row = new double[24];
                                snap.M12Rows[pv.Key] = row;
                                List<string> lst;
                                if (pv.Value.Id.Length > 0) {
                                    if (!snap.M12ById.TryGetValue(pv.Value.Id, out lst)) { lst = new List<string>(); snap.M12ById[pv.Value.Id] = lst; }
                                    lst.Add(pv.Key);
                                }
                                if (pv.Value.Bc.Length > 0) {
                                    if (!snap.M12ByBc.TryGetValue(pv.Value.Bc, out lst)) { lst = new List<string>(); snap.M12ByBc[pv.Value.Bc] = lst; }
                                    lst.Add(pv.Key);
                                }
                            }
                            // Example: a sale of 2 units for 30.0 in the month at slot 10 adds 2
                            // to row[10] and 30.0 to row[22].
                            row[mj] += pv.Value.Qty; row[12 + mj] += pv.Value.Amt;
                        }
                    }
                    // The same day also feeds the 30-day rows when it lies between cut and today
                    // inclusive.
                    if (string.CompareOrdinal(kv.Key, cut) < 0 || string.CompareOrdinal(kv.Key, snap.Ymd) > 0) continue;
                    foreach (var pv in kv.Value.Prods) {
                        var sp = pv.Value;
                        RptProd d;
                        // A 30-day row takes its id and barcode from the first occurrence of its
                        // key, then sums quantity and amount over the window.
                        if (!snap.Rows.TryGetValue(pv.Key, out d)) {
                            d = new RptProd { Id = sp.Id, Bc = sp.Bc };
                            snap.Rows[pv.Key] = d;
                        }
                        d.Qty += sp.Qty;
                        d.Amt += sp.Amt;
                    }
                }
            }
            foreach (var kv in snap.Rows) {
                var r = kv.Value;
                List<string> lst;
                if (r.Id.Length > 0) {
                    if (!snap.ById.TryGetValue(r.Id, out lst)) { lst = new List<string>(); snap.ById[r.Id] = lst; }
                    lst.Add(kv.Key);
                }
                if (r.Bc.Length > 0) {
                    if (!snap.ByBc.TryGetValue(r.Bc, out lst)) { lst = new List<string>(); snap.ByBc[r.Bc] = lst; }
                    lst.Add(kv.Key);
                }
            }
            // The snapshot is published by one reference assignment at the end, so readers never
            // see it partly filled.
            _qxS30 = snap;
        }

        void QxPriceAlerts(List<QxAsk> asks) {
            lock (_paLock) {
                PaEnsureLoadedLocked();
                for (int i = 0; i < asks.Count; i++) {
                    var a = asks[i];
                    // Only positive markups are copied into Mk, and this runs even when the alert
                    // checks below return early.
                    if (a.Id.Length > 0 && _paMarkup.ContainsKey(a.Id) && _paMarkup[a.Id] > 0) {
                        a.Mk = _paMarkup[a.Id];
                    }
                }
                if (_paItems.Count == 0) return;
                if (!PaOnCached()) return;   // 判据暂不可读 → 本轮不亮章
                for (int i = 0; i < _paItems.Count; i++) {
                    var it = _paItems[i];
                    if (it == null || it.Kind == "down") continue;   // 降价不报
                    string bc = (it.Barcode ?? "").Trim().ToLowerInvariant(), pid = (it.Id ?? "").Trim();
                    for (int j = 0; j < asks.Count; j++) {
                        var a = asks[j];
                        if (a.Lbl) continue;   // 已标记则跳过
                        // An alert with an id labels only the row with that id; rows already
                        // labelled are skipped.
                        if (pid.Length > 0 && a.Id.Length > 0 && pid == a.Id) { a.Lbl = true; continue; }
                        // By barcode, a row is labelled only when the ids do not conflict: either
                        // side lacks an id, or both ids are equal. The alert barcode is trimmed
                        // and lower-cased; the row's Bc is compared as stored.
                        if (bc.Length > 0 && bc == a.Bc && (pid.Length == 0 || a.Id.Length == 0 || pid == a.Id)) a.Lbl = true;
                    }
                }
            }
        }

        /// <summary>
        /// 网店对接：标出已映射的商品，填网店库存与已扣减（减退回）数量；有平台启用时返回 true。
        /// </summary>
        bool QxWeb(List<QxAsk> asks) {
            if (HubKind() == "slave") return false;
            bool any = false;
            lock (_wsLock) {
                // With no web-shop config loaded, the result is false even if mapping data exist.
                if (_wsCfg == null) return false;
                int pi;
                for (pi = 0; pi < WsPlats.Length; pi++) {
                    string plat = WsPlats[pi];
                    var cfg = WsGet(_wsCfg, plat) as Dictionary<string, object>;
                    // A platform counts toward the true result once enabled, even when it has no
                    // mapping or no row matches.
                    if (cfg == null || !WsBool(cfg, "enabled")) continue;
                    any = true;
                    Dictionary<string, object> map;
                    if (!_wsMaps.TryGetValue(plat, out map) || map == null || map.Count == 0) continue;
                    Dictionary<string, object> st = _wsState != null ? WsGet(_wsState, plat) as Dictionary<string, object> : null;
                    Dictionary<string, object> snap = st != null ? WsGet(st, "snap") as Dictionary<string, object> : null;
                    var hitAsk = new bool[asks.Count];
                    bool anyL = false;
                    foreach (var kv in map) {
                        var w = kv.Value as Dictionary<string, object>;
                        if (w == null) continue;
                        // Each mapping entry names a product by pid or barcode. QxWebAsk picks the
                        // batch row, and the entry's key looks up stock in the platform's
                        // snapshot.
                        int ai = QxWebAsk(asks, WsStr(w, "pid"), WsStr(w, "bc"));
                        if (ai < 0) continue;
                        var a = asks[ai];
                        a.Web = true; hitAsk[ai] = true; anyL = true;
                        object v;
                        if (snap != null && snap.TryGetValue(kv.Key, out v) && v != null) {
                            a.WebStock = WsD(v); a.HasWebStock = true;
                        }
                    }
                    if (!anyL) continue;
                    var seen = _wsSeen != null ? WsGet(_wsSeen, plat) as Dictionary<string, object> : null;
                    if (seen == null) continue;
                    foreach (var kv in seen) {
                        var ss = kv.Value as Dictionary<string, object>;
                        // Only order records whose st is "done" contribute; each deducted line is
                        // netted against the return stored under the same key.
                        if (ss == null || WsStr(ss, "st") != "done") continue;
                        var ded = WsGet(ss, "ded") as Dictionary<string, object>;
                        if (ded == null) continue;
                        var ret = WsGet(ss, "ret") as Dictionary<string, object>;
                        foreach (var dv in ded) {
                            var d = dv.Value as Dictionary<string, object>;
                            if (d == null) continue;
                            int ai = QxWebAsk(asks, WsStr(d, "pid"), WsStr(d, "bc"));
                            // Lines for rows this platform's mapping did not match are ignored.
                            if (ai < 0 || !hitAsk[ai]) continue;
                            double q2 = WsNum(d, "q");
                            double r2 = ret != null ? WsNum(ret, dv.Key) : 0;
                            // Example: 5 deducted and 2 returned adds 3. WebSold accumulates
                            // across orders and across enabled platforms.
                            asks[ai].WebSold += (q2 - r2);
                        }
                    }
                }
            }
            return any;
        }

        /// <param name="pid">商品 id 字符串；有则优先按它命中，否则按条码</param>
        static int QxWebAsk(List<QxAsk> asks, string pid, string bc) {
            pid = (pid ?? "").Trim();
            bc = (bc ?? "").Trim().ToLowerInvariant();
            // A pid other than "0" decides alone: if no row has that id, the result is -1 and the
            // barcode is not tried.
            if (pid.Length > 0 && pid != "0") {
                for (int x = 0; x < asks.Count; x++)
                    if (asks[x].Id.Length > 0 && asks[x].Id == pid) return x;
                return -1;
            }
            // With no usable pid, the lower-cased barcode is matched against row Bc values; the
            // first matching row wins in both searches.
            if (bc.Length == 0) return -1;
            for (int x = 0; x < asks.Count; x++)
                if (asks[x].Bc.Length > 0 && asks[x].Bc == bc) return x;
            return -1;
        }

        /// <summary>
        /// 平板推来的商品块顺手记一下其 updatedAt（写商品后的即时兜底）。
        /// </summary>
        internal void QxNoteIngestUpd(List<string> products) {
            // Empty batches and batches of more than 400 products are ignored.
            if (products == null || products.Count == 0 || products.Count > 400) return;
            try {
                lock (_qxUpdLock) {
                    for (int i = 0; i < products.Count; i++) {
                        string ob = products[i];
                        if (string.IsNullOrEmpty(ob) || JsonFlagTrue(ob, "deleted")) continue;
                        string u = ShopTicketSync.JsonStr(ob, "updatedAt").Trim();
                        if (u.Length < 10 || u.Length > 40) continue;
                        // id is read as a bare value and stripped of quotes, so numeric and quoted
                        // ids give the same key.
                        string id = ShopTicketSync.JsonBare(ob, "id").Trim().Trim('"');
                        string bc = ShopTicketSync.JsonStr(ob, "barcode").Trim();
                        // The map is cleared whole when it reaches 4000 keys, which bounds its
                        // size but drops all earlier notes.
                        if (_qxRecentUpd.Count >= 4000) _qxRecentUpd.Clear();
                        // Keys are prefixed "i:" for ids and "b:" for barcodes so the two never
                        // collide; ids "0" and "null" are not stored.
                        if (id.Length > 0 && id != "0" && id != "null") QxKeepNewer(_qxRecentUpd, "i:" + id, u);
                        if (bc.Length > 0) QxKeepNewer(_qxRecentUpd, "b:" + bc, u);
                    }
                }
            } catch { }
        }

        static bool QxUpdNewer(string a, string b) {
            // Returns whether b should replace a: an empty b never does, and an empty a is always
            // replaced.
            if (string.IsNullOrEmpty(b)) return false;
            if (string.IsNullOrEmpty(a)) return true;
            DateTime da, db;
            // Text without an offset is taken as local time, and both values are converted to UTC,
            // so values written with different offsets compare as instants.
            bool ia = DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out da);
            bool ib = DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out db);
            if (ia && ib) return db > da;
            // If either value fails to parse, ordinal string comparison decides.
            return string.CompareOrdinal(b, a) > 0;
        }

        static void QxKeepNewer(Dictionary<string, string> map, string key, string u) {
            string cur;
            // The stored value changes only for a new key or a newer u, so an older note arriving
            // later cannot replace a newer one.
            if (!map.TryGetValue(key, out cur) || QxUpdNewer(cur, u)) map[key] = u;
        }

        void QxRecentUpdApply(List<QxAsk> asks) {
            lock (_qxUpdLock) {
                if (_qxRecentUpd.Count == 0) return;
                for (int i = 0; i < asks.Count; i++) {
                    var a = asks[i];
                    if (a.P == null) continue;
                    string u;
                    // Lookups use the product id formatted with the invariant culture and the
                    // barcode as stored; a note replaces Upd only when it is newer than the row's
                    // current value.
                    if (_qxRecentUpd.TryGetValue("i:" + a.P.Id.ToString(CultureInfo.InvariantCulture), out u) && QxUpdNewer(a.Upd, u)) a.Upd = u;
                    if (!string.IsNullOrEmpty(a.P.Barcode) && _qxRecentUpd.TryGetValue("b:" + a.P.Barcode, out u) && QxUpdNewer(a.Upd, u)) a.Upd = u;
                }
            }
        }

        /// <summary>取各行「商品表最后修改时间」：平板上传审计（与 QxRecentUpdApply 合并优先）+ 磁盘 span。</summary>
        void QxUpdatedAt(List<QxAsk> asks) {
            // Disk values are read first and recent notes applied after, so a newer note overrides
            // the disk value; each step's failure is swallowed separately.
            try { QxUpdatedAtDisk(asks); } catch { }
            try { QxRecentUpdApply(asks); } catch { }
        }

        /// <summary>按 prod.json 索引(off/len)按行随机读条目；索引未就绪或文件身份已变则跳过。</summary>
        void QxUpdatedAtDisk(List<QxAsk> asks) {
            if (!_prodIdxReady) return;
            string file = ShopFile();
            FileInfo fi;
            try { fi = new FileInfo(file); } catch { return; }
            // The stored offsets belong to one version of the product file; if its length or
            // last-write ticks differ from the indexed ones, no span is read.
            if (!fi.Exists || fi.Length != _spanBytes || fi.LastWriteTimeUtc.Ticks != _spanTicks) return;
            bool any = false;
            for (int i = 0; i < asks.Count; i++) {
                var a = asks[i];
                // The pre-scan avoids opening the file when no row has a usable span: an offset of
                // at least 0 and a length from 2 to 262144 bytes.
                if (a.P != null && a.Off >= 0 && a.Len >= 2 && a.Len <= 262144) { any = true; break; }
            }
            if (!any) return;
            // The file is shared for read, write and delete, so other writers are not blocked
            // during the reads.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                for (int i = 0; i < asks.Count; i++) {
                    var a = asks[i];
                    if (a.P == null || a.Off < 0 || a.Len < 2 || a.Len > 262144) continue;
                    if ((long)a.Off + (long)a.Len > fs.Length) continue;
                    byte[] buf = new byte[a.Len];
                    fs.Position = a.Off;
                    int rd = 0;
                    // Read may return fewer bytes than requested, so the loop continues until the
                    // span is full or the stream ends.
                    while (rd < buf.Length) {
                        int n = fs.Read(buf, rd, buf.Length - rd);
                        if (n <= 0) break;
                        rd += n;
                    }
                    // A short read or a span not starting with '{' is skipped, and SpanIsProduct
                    // must accept the bytes for this product before updatedAt is taken.
                    if (rd != buf.Length || buf[0] != (byte)'{') continue;
                    if (!SpanIsProduct(buf, a.P)) continue;
                    string u = QuickByteStr(buf, 0, buf.Length - 1, "updatedAt");
                    if (u.Length >= 10 && u.Length <= 40) a.Upd = u;
                }
            }
        }

        static bool DocUidOnce(Dictionary<string, bool> seenUid, string json) {
            string uid = ShopTicketSync.JsonStr(json, "uid");
            // Records without a uid are always kept; a uid already seen returns false, and a first
            // sighting is recorded.
            if (uid.Length == 0) return true;
            if (seenUid.ContainsKey(uid)) return false;
            seenUid[uid] = true;
            return true;
        }

        /// <summary>标签匹配强度：3=完全相同；2=尾段相同或字母前缀与数字尾段均相同；1=仅子串包含；0=无。</summary>
        static int DocFindRank(string key, string want) {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(want)) return 0;
            if (key == want) return 3;
            // Comparison is ordinal and case-sensitive, and below 3 characters only an exact match
            // counts. For key "AB0012", want "0012" is a suffix and scores 2. Want "AB12" has
            // prefix "AB" and digit tail "12", both matching, so it scores 2. Want "B001" is only
            // contained and scores 1.
            if (want.Length < 3) return 0;
            // 尾段相同
            if (key.EndsWith(want, StringComparison.Ordinal)) return 2;
            // 字母前缀与数字尾段分别相同
            int p = 0;
            while (p < want.Length && want[p] >= 'A' && want[p] <= 'Z') p++;
            // The prefix counts only uppercase A to Z, and the remainder must be at least two
            // characters, all ASCII digits.
            if (p > 0 && want.Length - p >= 2 && DocAllDigits(want, p)
                && key.StartsWith(want.Substring(0, p), StringComparison.Ordinal)
                && key.EndsWith(want.Substring(p), StringComparison.Ordinal)) return 2;
            // 子串包含
            if (key.IndexOf(want, StringComparison.Ordinal) >= 0) return 1;
            return 0;
        }

        /// <summary>
        /// Returns false when nothing remains from index from onward, so a want made only of
        /// letters never uses the prefix-and-tail rule.
        /// </summary>
        static bool DocAllDigits(string s, int from) {
            if (s == null || from >= s.Length) return false;
            for (int i = from; i < s.Length; i++) {
                char c = s[i];
                if (c < '0' || c > '9') return false;
            }
            return true;
        }
    }
}
