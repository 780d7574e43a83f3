/*
 * Keeps per-day sales summaries built from the sales file, re-reading only the days whose content
 * changed. An index pass records each sale object's offset, length and hash by day, and a read
 * pass re-derives changed days in offset order into InsDay records: tickets, hourly totals,
 * per-product sums, baskets and customers. The day map is saved to a tab-separated cache on a pool
 * thread and loaded once on first refresh; a partial cache file is ignored. Sales held in memory
 * but not yet on disk are summed into a separate overlay. Queries pick a date range, walk disk
 * days with the overlay as fallback, sum per product key, resolve keys to catalog products and
 * merge keys that resolve to the same product.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
public sealed partial class HttpHost
{
    /// <summary>
    /// Returns false when stat, scan or any read fails, leaving the stamps untouched so the next
    /// call tries again; on success `dirty` is the number of days rebuilt plus days removed.
    /// </summary>
    private bool InsRefreshDays(out int dirty)
    {
        dirty = 0;
        // The day map is created lazily, and the disk cache is tried only once per instance
        // because of _insDiskTried; if loading throws, refresh starts from an empty map.
        if (_insDays == null) {
            _insDays = new Dictionary<string, InsDay>(StringComparer.Ordinal);
            if (!_insDiskTried) {
                _insDiskTried = true;
                try { InsLoadCache(); } catch { _insDays = new Dictionary<string, InsDay>(StringComparer.Ordinal); }
            }
        }
        string file = SalesFile();
        long sz, mt; bool ex;
        // If the file cannot be stat'ed, nothing is changed and the caller gets false.
        if (!SalesStat(file, out sz, out mt, out ex)) return false;
        if (!ex) {
            // A missing sales file empties the day map and resets the index and stamps, so a file
            // that reappears is scanned in full.
            if (_insDays.Count > 0) { _insDays.Clear(); dirty = 1; }
            _insPos = new Dictionary<string, List<RptPos>>(StringComparer.Ordinal);
            _insStampBytes = -1; _insStampTicks = 0;
            return true;
        }
        // Same size, same modification ticks and an existing index mean nothing changed; `dirty`
        // stays 0.
        if (sz == _insStampBytes && mt == _insStampTicks && _insPos != null) return true;

        // Pasada de ÍNDICE: un escaneo de SOLO LECTURA que solo deja posiciones.
        Dictionary<string, List<RptPos>> posByDay = new Dictionary<string, List<RptPos>>(StringComparer.Ordinal);
        // A day's signature adds h*31+len for each object, wrapping in ulong, so object order does
        // not matter. Hashes 2 and 5 with lengths 10 and 20 give 72+175=247.
        Dictionary<string, ulong> sigByDay = new Dictionary<string, ulong>(StringComparer.Ordinal);
        // The object count is compared alongside the signature, so a day with one more or one
        // fewer object is rebuilt even if its sum comes out the same.
        Dictionary<string, int> nByDay = new Dictionary<string, int>(StringComparer.Ordinal);
        bool ok;
        try {
            // The read share lets other writers keep appending or replacing the file during the
            // scan. The buffer is 64 KiB.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16)) {
                long fileLen = fs.Length;
                ok = RptStreamObjects(fs, delegate(long off, byte[] buf, int len) {
                    string ymd = RptYmdOf(buf, len);
                    // Objects without a 10-character day are left out of the index and of every
                    // summary.
                    if (ymd.Length != 10) return;
                    ulong h = RptHash(buf, 0, len);
                    RptPos p = new RptPos(); p.Off = off; p.Len = len; p.Hash = h;
                    List<RptPos> lp;
                    if (!posByDay.TryGetValue(ymd, out lp)) { lp = new List<RptPos>(); posByDay[ymd] = lp; sigByDay[ymd] = 0; nByDay[ymd] = 0; }
                    lp.Add(p);
                    sigByDay[ymd] = sigByDay[ymd] + h * 31 + (ulong)len;
                    nByDay[ymd] = nByDay[ymd] + 1;
                });
                // A failed scan returns before _insDays, the index or the stamps are touched.
                if (!ok) { return false; }

                // Días a re-derivar: los nuevos o que cambiaron de firma; aparte, los que desaparecieron.
                List<string> dirtyDays = new List<string>();
                foreach (KeyValuePair<string, List<RptPos>> kv in posByDay) {
                    InsDay e;
                    // A day is rebuilt when it is not cached or when its signature or object count
                    // differs from the cached one.
                    if (!_insDays.TryGetValue(kv.Key, out e) || e.Sig != sigByDay[kv.Key] || e.ObjN != nByDay[kv.Key]) dirtyDays.Add(kv.Key);
                }
                List<string> gone = new List<string>();
                // Days in the cache with no objects left in the file are dropped below.
                foreach (string ymd in _insDays.Keys) if (!posByDay.ContainsKey(ymd)) gone.Add(ymd);

                // Leer en orden de offset convierte el barrido en lectura casi secuencial.
                Dictionary<string, InsDay> rebuilt = new Dictionary<string, InsDay>(StringComparer.Ordinal);
                // Each changed day gets a fresh InsDay and is rebuilt from all its objects, not
                // patched from the cached copy.
                if (dirtyDays.Count > 0) {
                    List<RptPos> jour = new List<RptPos>();
                    // Maps each position back to its day after the positions of all changed days
                    // are merged into one list.
                    Dictionary<RptPos, string> dayOf = new Dictionary<RptPos, string>();
                    for (int i = 0; i < dirtyDays.Count; i++) {
                        List<RptPos> lp = posByDay[dirtyDays[i]];
                        for (int k = 0; k < lp.Count; k++) { jour.Add(lp[k]); dayOf[lp[k]] = dirtyDays[i]; }
                        InsDay d = new InsDay(); d.Ymd = dirtyDays[i]; d.Sig = sigByDay[dirtyDays[i]]; d.ObjN = nByDay[dirtyDays[i]];
                        rebuilt[dirtyDays[i]] = d;
                    }
                    // Sorting by offset across all changed days turns the reads into forward seeks
                    // through the file.
                    jour.Sort(delegate(RptPos a, RptPos b) { return a.Off.CompareTo(b.Off); });
                    // Deduplicación de ventas por día.
                    Dictionary<string, HashSet<string>> seenBy = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                    // One read buffer is shared by all reads; InsReadObj replaces it through `ref`
                    // when an object is larger.
                    byte[] cb = new byte[1 << 16];
                    for (int i = 0; i < jour.Count; i++) {
                        RptPos p = jour[i];
                        string full = InsReadObj(fs, fileLen, p, ref cb);
                        // Returning here leaves _insDays unchanged, because rebuilt days are
                        // merged only after every object has been read.
                        if (full == null) return false;             // falló al leer
                        string dayV = dayOf[p];
                        HashSet<string> seen;
                        if (!seenBy.TryGetValue(dayV, out seen)) { seen = new HashSet<string>(StringComparer.Ordinal); seenBy[dayV] = seen; }
                        // A null scratch list makes InsAddSale allocate a new item list for each
                        // sale.
                        InsAddSale(rebuilt[dayV], full, seen, null);
                        // Every 1024 objects the thread yields its time slice.
                        if ((i & 1023) == 1023) Thread.Sleep(0);
                    }
                }

                // Removals and replacements happen only after all reads succeeded, so readers
                // never see a half-rebuilt day.
                for (int i = 0; i < gone.Count; i++) _insDays.Remove(gone[i]);
                foreach (KeyValuePair<string, InsDay> kv in rebuilt) _insDays[kv.Key] = kv.Value;
                dirty = dirtyDays.Count + gone.Count;
            }
        } catch { return false; }
        // The new index and stamps are kept even when no day changed, so the next call with the
        // same file returns early.
        _insPos = posByDay;
        _insStampBytes = sz; _insStampTicks = mt;
        // Saving and clearing cached results happen only when at least one day was rebuilt or
        // removed.
        if (dirty > 0) {
            // Cambió el índice: los resultados en caché dependen de él, se invalidan todos.
            InsSaveCacheAsync();
            // _insRes is used as its own lock.
            lock (_insRes) _insRes.Clear();
        }
        return true;
    }

    // Lee la venta a la que apunta el índice; null si no puede leerse entera.
    private static string InsReadObj(FileStream fs, long fileLen, RptPos p, ref byte[] buf) {
        if (p.Off < 0 || p.Off + p.Len > fileLen) return null;
        if (buf.Length < p.Len) buf = new byte[Math.Max(p.Len, buf.Length * 2)];
        fs.Seek(p.Off, SeekOrigin.Begin);
        int got = 0;
        while (got < p.Len) {
            int r = fs.Read(buf, got, p.Len - got);
            // A zero read means end of file; the short count then yields null below.
            if (r <= 0) break;
            got += r;
        }
        if (got != p.Len) return null;
        if (RptHash(buf, 0, p.Len) != p.Hash) return null;       // el archivo cambió bajo el índice
        return Encoding.UTF8.GetString(buf, 0, p.Len);
    }

    // PRODUCTOS DE UNA VENTA por escaneo O(n): trackear llaves, comillas y escapes.
    private static void InsEachItem(string arr, List<string> outL) {
        outL.Clear();
        // The list is cleared first, so null, empty or non-array input leaves it empty.
        if (string.IsNullOrEmpty(arr) || arr[0] != '[') return;
        int i = 1, n = arr.Length;
        while (i < n) {
            char c = arr[i];
            // A closing bracket at top level ends the array; anything after it, such as the rest
            // of an uncompacted sale, is ignored.
            if (c == ']') return;
            if (c != '{') { i++; continue; }
            int d = 0, st = i, end = -1;
            bool st2 = false, esc = false;
            for (; i < n; i++) {
                char ch = arr[i];
                if (st2) {
                    if (esc) { esc = false; }
                    else if (ch == '\\') { esc = true; }
                    else if (ch == '"') { st2 = false; }
                    continue;
                }
                if (ch == '"') { st2 = true; }
                else if (ch == '{' || ch == '[') { d++; }
                else if (ch == '}' || ch == ']') { d--; if (d == 0) { end = i; break; } }
            }
            // An unterminated object stops the scan; the objects found before it are kept.
            if (end < 0) return;
            outL.Add(arr.Substring(st, end - st + 1));
            i = end + 1;
        }
    }

    // Llave del producto = producto_id + codigo de barras del ítem.
    // Sin ninguno de los dos, la llave es el nombre del ítem.
    private static string InsItemKey(string it, out string id, out string bc, out string name) {
        id = ShopTicketSync.JsonBare(it, "product_id").Trim();
        if (id == "0" || id == "null") id = "";
        bc = ShopTicketSync.JsonStr(it, "barcode").Trim().ToLowerInvariant();
        name = ShopTicketSync.JsonStr(it, "product_name");
        if (id.Length <= 0 && bc.Length <= 0)
            return "~" + name.Trim().ToLowerInvariant();
        return id + "|" + bc;
    }

    // Costo unitario del ítem, registrado en la venta.
    // 0 si falta o ilegible.
    private static double InsItemCost(string it) {
        // The substring test skips three parses when no cost field can be present. Then cost,
        // unit_cost and cost_price are tried in turn, and the first positive value wins; negative,
        // zero or NaN values give 0.
        if (it.IndexOf("cost", StringComparison.OrdinalIgnoreCase) < 0) return 0;
        double v = RptNum(ShopTicketSync.JsonBare(it, "cost"));
        if (!(v > 0)) v = RptNum(ShopTicketSync.JsonBare(it, "unit_cost"));
        if (!(v > 0)) v = RptNum(ShopTicketSync.JsonBare(it, "cost_price"));
        return v > 0 ? v : 0;
    }

    // Parsea UNA venta: completa o ya compactada (RptCompactSale).
    // Una venta cuya llave ya se vio en `seen` no se cuenta de nuevo.
    private static bool InsParseSale(string full, HashSet<string> seen, out string one, out string itemsArr, out bool ret, out bool vale)
    {
        one = null; itemsArr = null; ret = false; vale = false;
        if (string.IsNullOrEmpty(full)) return false;
        if (ShopTicketSync.IsWebSale(full)) return false;
        int ss, se;
        one = RptCompactSale(full, out ss, out se);
        // When compaction returned the input unchanged and found no item span, the span runs from
        // the first `[` after "items" to the end of the text. InsEachItem stops at the array's
        // closing bracket.
        if (ss < 0 && ReferenceEquals(one, full)) {
            int iIt = full.IndexOf("\"items\"", StringComparison.Ordinal);
            int bracket = iIt < 0 ? -1 : full.IndexOf('[', iIt);
            if (bracket >= 0) { ss = bracket; se = full.Length; }
        }
        string key = RptSaleKey(one);
        // An empty sale key, or a null `seen`, turns deduplication off for that sale.
        if (key.Length > 0 && seen != null) {
            if (seen.Contains(key)) return false;
            seen.Add(key);
        }
        string dt = ShopTicketSync.JsonStr(one, "doc_type");
        if (dt.Length == 0) dt = ShopTicketSync.JsonStr(one, "docType");
        ret = string.Equals(dt, "return", StringComparison.OrdinalIgnoreCase);
        // A return is never also treated as a voucher issue; a non-return with any vale_issue text
        // is one.
        vale = !ret && ShopTicketSync.JsonStr(one, "vale_issue").Length > 0;
        // The item text is cut from `full`, using the span that came back with it.
        itemsArr = ss < 0 ? "" : full.Substring(ss, se - ss);
        return true;
    }

    // Identificador estable de la llave de producto en el catálogo de interning.
    private int InsKey(string k)
    {
        int id;
        if (_insKeyId.TryGetValue(k, out id)) return id;
        id = _insKeys.Count;
        _insKeys.Add(k);
        _insKeyId[k] = id;
        return id;
    }

    // `scratch`: lista reusable para el barrido de ítems.
    // scratch null → crea una.
    private void InsAddSale(InsDay d, string full, HashSet<string> seen, List<string> scratch)
    {
        string one, itemsArr; bool ret, vale;
        if (!InsParseSale(full, seen, out one, out itemsArr, out ret, out vale)) return;
        if (vale) return;   // vale no es venta

        List<string> items = scratch ?? new List<string>();
        InsEachItem(itemsArr, items);

        // `total` is set only in the sale branch, and only that branch reads it.
        double total;
        if (ret) {
            // Una devolución no es una venta.
            d.RetN++;
        } else {
            total = RptNum(ShopTicketSync.JsonBare(one, "total"));
            d.TkN++; d.TkAmt += total; d.Totals.Add((float)total);
            d.Lines += items.Count;

            string createdV = ShopTicketSync.JsonStr(one, "created_at");
            if (createdV.Length == 0) createdV = ShopTicketSync.JsonStr(one, "createdAt");
            // In a yyyy-MM-ddTHH:mm timestamp, characters 11 and 12 are the hour; a shorter or
            // non-numeric value leaves the hourly arrays untouched.
            if (createdV.Length >= 13) {
                int h;
                if (int.TryParse(createdV.Substring(11, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out h) && h >= 0 && h < 24) {
                    d.HourN[h]++; d.HourAmt[h] += total;
                }
            }

            // Cliente y fecha de cada venta, leídos de la venta completa.
            string cust = "";
            string custName = "";
            // Parseo de cliente únicamente cuando la venta trae dato de cliente.
            if (full.IndexOf("\"customer_", StringComparison.Ordinal) >= 0) {
                cust = ShopTicketSync.JsonBare(full, "customer_id").Trim().Trim('"');
                if (cust == "0" || cust == "null") cust = "";
                custName = ShopTicketSync.JsonStr(full, "customer_name").Trim();
            }
            if (cust.Length > 0 || custName.Length > 0) {
                InsCust it = new InsCust();
                // A customer id is preferred over the name, as in "id:7"; otherwise the lowercased
                // name is used. `At` keeps at most 16 characters of the timestamp, down to the
                // minute.
                it.Key = cust.Length > 0 ? ("id:" + cust) : ("n:" + custName.ToLowerInvariant());
                it.Name = custName; it.Amt = total;
                it.At = createdV.Length >= 16 ? createdV.Substring(0, 16) : createdV;
                d.Custs.Add(it);
            }
        }

        // Dedup por producto dentro de la venta: una venta guarda el mismo ítem
        // varias veces (re-escaneo del mismo código).
        HashSet<string> tkSeen = new HashSet<string>(StringComparer.Ordinal);
        // Cesta de la venta: solo para ventas vigentes.
        bool retSale = ret;
        List<int> basket = retSale ? null : new List<int>();

        for (int k = 0; k < items.Count; k++) {
            string it = items[k];
            double qty = RptNum(ShopTicketSync.JsonBare(it, "quantity"));
            double sub = RptNum(ShopTicketSync.JsonBare(it, "subtotal"));
            string id, bc, name;
            string pk = InsItemKey(it, out id, out bc, out name);
            InsProd p;
            if (!d.Prods.TryGetValue(pk, out p)) { p = new InsProd(); p.Id = id; p.Bc = bc; p.Name = name; d.Prods[pk] = p; }
            // A negative quantity inside a normal sale is also counted as returned, using absolute
            // values.
            bool negative = retSale || qty < 0;
            if (negative) {
                // Devolución: se acumula aparte de lo vendido.
                p.RetQty += Math.Abs(qty); p.RetAmt += Math.Abs(sub);
            } else {
                p.SoldQty += qty; p.SoldAmt += sub;
                // Cada unidad con el costo registrado en su venta.
                double cost = InsItemCost(it);
                // RecQty counts only units that carry a cost, so RecCost/RecQty is the average
                // recorded cost of those units.
                if (cost > 0) { p.RecCost += qty * cost; p.RecQty += qty; }
                if (tkSeen.Add(pk)) {
                    p.TkN++;
                    // Only products with a positive quantity, each once per sale, go into the
                    // basket; from the 61st distinct product on, none are added.
                    if (basket != null && qty > 0 && basket.Count < 60) basket.Add(InsKey(pk));
                }
            }
        }
        // Cesta de la venta: las llaves únicas de producto, hasta 60.
        if (basket != null && basket.Count > 0) d.Baskets.Add(basket.ToArray());
    }

    // Días armados con las ventas que todavía no están en disco.
    private System.Collections.Generic.Dictionary<string, HttpHost.InsDay> InsLiveOverlay() {
        var live = new System.Collections.Generic.Dictionary<string, HttpHost.InsDay>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.Ordinal);
        var sales = InsLiveSales();
        if (sales.Count == 0) return live;
        var seen = new System.Collections.Generic.HashSet<string>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.Ordinal);
        var scratch = new System.Collections.Generic.List<string>();
        for (int i = 0; i < sales.Count; i++) {
            var s = sales[i];
            var ymd = ShopTicketSync.SaleYmd(s);
            if (ymd.Length != 10) continue;
            HttpHost.InsDay d;
            if (!live.TryGetValue(ymd, out d)) { d = new HttpHost.InsDay(); d.Ymd = ymd; live[ymd] = d; }
            InsAddSale(d, s, seen, scratch);
        }
        return live;
    }

    // Ventas en memoria que aún no están escritas en disco.
    private System.Collections.Generic.List<string> InsLiveSales() {
        // Copia de los dos registros bajo su cerrojo propio.
        var q = new System.Collections.Generic.List<string>();
        {
            bool _msLk = false;
            try {
                System.Threading.Monitor.Enter(_liveLock, ref _msLk);
                for (int i = 0; i < _liveSales.Count; i++) q.Add(_liveSales[i]);
                for (int i = 0; i < _recentSalesList.Count; i++) q.Add(_recentSalesList[i]);
            } finally {
                if (_msLk) System.Threading.Monitor.Exit(_liveLock);
            }
        }
        var agg = new System.Collections.Generic.List<string>();
        for (int i = 0; i < q.Count; i++) {
            var it = q[i];
            if (string.IsNullOrEmpty(it)) continue;
            var uid = ShopTicketSync.JsonStr(it, "uid");
            if (uid.Length > 0) {
                bool onDisk;
                try { onDisk = SaleUidOnDisk(uid); } catch { onDisk = true; }
                if (onDisk) continue;
            }
            agg.Add(it);
        }
        return agg;
    }

    /// <summary>
    /// Walks every calendar day from `from` to `to`, both included. A day present on disk is taken
    /// from there, and the live overlay is used only for days the disk map lacks.
    /// </summary>
    private System.Collections.Generic.IEnumerable<InsDay> InsDaysIn(string from, string to, System.Collections.Generic.Dictionary<string, InsDay> live)
    {
        for (var d = RptDate(from); d <= RptDate(to); d = d.AddDays(1)) {
            var ymd = RptYmd(d);
            InsDay s;
            if (!_insDays.TryGetValue(ymd, out s)) live.TryGetValue(ymd, out s);
            if (s != null) yield return s;
        }
    }

    private void InsSaveCacheAsync() {
        // If a save is already running, this call returns without saving; the next change that
        // triggers a save will write the full map.
        if (System.Threading.Interlocked.CompareExchange(ref _insSaveBusy, 1, 0) != 0) return;
        // The text is built on the calling thread from _insDays, and only the file write moves to
        // the pool.
        var sb = new System.Text.StringBuilder(1 << 20);
        sb.Append(InsCacheMagic).Append('\n');
        foreach (var kv in _insDays) {
            var e = kv.Value;
            // A D line holds, tab-separated: day, signature, object count, ticket count, amount,
            // lines, returns, then 24 comma-separated hour counts and 24 hour amounts.
            // InsLoadCache needs at least 10 fields.
            sb.Append("D\t").Append(e.Ymd).Append('\t').Append(e.Sig.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t').Append(e.ObjN).Append('\t').Append(e.TkN).Append('\t').Append(RptD(e.TkAmt)).Append('\t').Append(e.Lines).Append('\t').Append(e.RetN).Append('\t');
            for (int i = 0; i < 24; i++) { if (i > 0) sb.Append(','); sb.Append(e.HourN[i]); }
            sb.Append('\t');
            for (int i = 0; i < 24; i++) { if (i > 0) sb.Append(','); sb.Append(RptD(e.HourAmt[i])); }
            sb.Append('\n');
            foreach (var pd in e.Prods) {
                var p = pd.Value;
                // A P line holds the product key, id, barcode, six sums, the ticket count and the
                // name: 12 fields, matching the loader.
                sb.Append("P\t").Append(RptClean(pd.Key)).Append('\t').Append(RptClean(p.Id)).Append('\t').Append(RptClean(p.Bc)).Append('\t').Append(RptD(p.SoldQty)).Append('\t').Append(RptD(p.SoldAmt)).Append('\t').Append(RptD(p.RetQty)).Append('\t').Append(RptD(p.RetAmt)).Append('\t').Append(RptD(p.RecCost)).Append('\t').Append(RptD(p.RecQty)).Append('\t').Append(p.TkN).Append('\t').Append(RptClean(p.Name)).Append('\n');
            }
            if (e.Totals.Count > 0) {
                sb.Append("T\t");
                for (int i = 0; i < e.Totals.Count; i++) { if (i > 0) sb.Append(','); sb.Append(RptD(e.Totals[i])); }
                sb.Append('\n');
            }
            if (e.Baskets.Count > 0) {
                sb.Append("K\t");
                for (int i = 0; i < e.Baskets.Count; i++) {
                    // Baskets are separated by \x1e and the keys inside one basket by \x1f; keys
                    // are written as strings because interned ids are not persisted.
                    if (i > 0) sb.Append('\x1e');
                    int[] b = e.Baskets[i];
                    for (int k = 0; k < b.Length; k++) { if (k > 0) sb.Append('\x1f'); sb.Append(RptClean(_insKeys[b[k]])); }
                }
                sb.Append('\n');
            }
            for (int i = 0; i < e.Custs.Count; i++) sb.Append("C\t").Append(RptClean(e.Custs[i].Key)).Append('\t').Append(RptD(e.Custs[i].Amt)).Append('\t').Append(RptClean(e.Custs[i].At)).Append('\t').Append(RptClean(e.Custs[i].Name)).Append('\n');
        }
        // The closing E line is what InsLoadCache checks before it accepts the file.
        sb.Append("E\n");
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        var file = InsCacheFile();
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
                // The write runs at below-normal priority.
                WriteAtomicOk(file, body, false);
            } catch { } finally {
                // El hilo vuelve al pool: se le devuelve la prioridad normal.
                try { Thread.CurrentThread.Priority = ThreadPriority.Normal; } catch { }
                // Libera el turno para el próximo guardado.
                Interlocked.Exchange(ref _insSaveBusy, 0);
            }
        });
    }

    /// <summary>
    /// Replaces _insDays only when the magic line matches, every D signature parses and the E line
    /// is reached. A missing file leaves the map as it was. P, T, K and C lines before any D line,
    /// or with too few fields, are skipped, and a later D line for the same day replaces the
    /// earlier one.
    /// </summary>
    private void InsLoadCache() {
        string f = InsCacheFile();
        if (!File.Exists(f)) return;
        Dictionary<string, InsDay> map = new Dictionary<string, InsDay>(StringComparer.Ordinal);
        bool end = false;
        using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (StreamReader r = new StreamReader(fs, Encoding.UTF8)) {
            // A different first line means another format, and nothing is loaded.
            if (r.ReadLine() != InsCacheMagic) return;
            InsDay cur = null;
            string ln;
            while ((ln = r.ReadLine()) != null) {
                if (ln == "E") { end = true; break; }
                string[] f2 = ln.Split('\t');
                if (f2.Length == 0) continue;
                if (f2[0] == "D" && f2.Length >= 10) {
                    InsDay e = new InsDay();
                    e.Ymd = f2[1];
                    ulong sig;
                    // Sin firma legible el caché no se usa.
                    if (!ulong.TryParse(f2[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out sig)) return;
                    e.Sig = sig;
                    int.TryParse(f2[3], out e.ObjN);
                    int.TryParse(f2[4], out e.TkN); e.TkAmt = RptNum(f2[5]); int.TryParse(f2[6], out e.Lines); int.TryParse(f2[7], out e.RetN);
                    string[] hn = f2[8].Split(','), ha = f2[9].Split(',');
                    for (int i = 0; i < 24 && i < hn.Length; i++) int.TryParse(hn[i], out e.HourN[i]);
                    for (int i = 0; i < 24 && i < ha.Length; i++) e.HourAmt[i] = RptNum(ha[i]);
                    map[e.Ymd] = e; cur = e;
                } else if (f2[0] == "P" && f2.Length >= 12 && cur != null) {
                    InsProd p = new InsProd();
                    p.Id = f2[2]; p.Bc = f2[3];
                    p.SoldQty = RptNum(f2[4]); p.SoldAmt = RptNum(f2[5]); p.RetQty = RptNum(f2[6]); p.RetAmt = RptNum(f2[7]);
                    p.RecCost = RptNum(f2[8]); p.RecQty = RptNum(f2[9]); int.TryParse(f2[10], out p.TkN); p.Name = f2[11];
                    cur.Prods[f2[1]] = p;
                } else if (f2[0] == "T" && f2.Length >= 2 && cur != null) {
                    string[] ts = f2[1].Split(',');
                    for (int i = 0; i < ts.Length; i++) if (ts[i].Length > 0) cur.Totals.Add((float)RptNum(ts[i]));
                } else if (f2[0] == "K" && f2.Length >= 2 && cur != null) {
                    string[] bs = f2[1].Split('\x1e');
                    for (int i = 0; i < bs.Length; i++) {
                        if (bs[i].Length == 0) continue;
                        string[] ks = bs[i].Split('\x1f');
                        int[] b = new int[ks.Length];
                        // Basket keys are interned again, so their ids depend on this process's
                        // load order.
                        for (int j = 0; j < ks.Length; j++) b[j] = InsKey(ks[j]);
                        cur.Baskets.Add(b);
                    }
                } else if (f2[0] == "C" && f2.Length >= 5 && cur != null) {
                    InsCust cc = new InsCust(); cc.Key = f2[1]; cc.Amt = RptNum(f2[2]); cc.At = f2[3]; cc.Name = f2[4];
                    cur.Custs.Add(cc);
                }
            }
        }
        // Sin la línea E (archivo a medias) no se usa lo leído.
        if (end) _insDays = map;
    }

    /// <summary>
    /// Uses the local clock's date.
    /// </summary>
    private static string InsToday() { return RptYmd(DateTime.Now); }

    /// <summary>
    /// One given bound is copied to the other. With neither, the range runs from the earliest day
    /// known on disk or live, or today if none, up to today. Reversed bounds are swapped, the end
    /// is capped at today, and a start later than today becomes today. `days` counts both ends, so
    /// bounds three days apart give 4, and it is never below 1.
    /// </summary>
    private void InsRange(string qp, Dictionary<string, InsDay> live, out string from, out string to, out int days) {
        from = YmdQuery(QueryVal(qp, "from"));
        to = YmdQuery(QueryVal(qp, "to"));
        string today = InsToday();
        if (from.Length == 10 && to.Length != 10) to = from;
        if (to.Length == 10 && from.Length != 10) from = to;
        if (from.Length != 10) {
            string mn = "";
            foreach (string y in _insDays.Keys) if (mn.Length == 0 || string.CompareOrdinal(y, mn) < 0) mn = y;
            foreach (string y in live.Keys) if (mn.Length == 0 || string.CompareOrdinal(y, mn) < 0) mn = y;
            from = mn.Length == 10 ? mn : today;
            to = today;
        }
        if (string.CompareOrdinal(from, to) > 0) { string t = from; from = to; to = t; }
        if (string.CompareOrdinal(to, today) > 0) to = today;
        if (string.CompareOrdinal(from, to) > 0) from = to;
        days = (int)(RptDate(to) - RptDate(from)).TotalDays + 1;
        if (days < 1) days = 1;
    }

    /// <summary>
    /// Sums each product key over the days in the range. Id, barcode and name come from the first
    /// day that has the key.
    /// </summary>
    private Dictionary<string, InsAgg> InsAggregate(string from, string to, Dictionary<string, InsDay> live)
    {
        Dictionary<string, InsAgg> aggs = new Dictionary<string, InsAgg>(StringComparer.Ordinal);
        foreach (InsDay e in InsDaysIn(from, to, live)) foreach (KeyValuePair<string, InsProd> kv in e.Prods) {
            InsAgg a;
            if (!aggs.TryGetValue(kv.Key, out a)) { a = new InsAgg(); a.Key = kv.Key; a.Id = kv.Value.Id; a.Bc = kv.Value.Bc; a.Name = kv.Value.Name; aggs[kv.Key] = a; }
            InsProd v = kv.Value;
            a.SoldQty += v.SoldQty; a.SoldAmt += v.SoldAmt; a.RetQty += v.RetQty; a.RetAmt += v.RetAmt;
            a.RecCost += v.RecCost; a.RecQty += v.RecQty; a.TkN += v.TkN;
        }
        return aggs;
    }

    /// <summary>
    /// Links each unresolved summary that has an id or barcode to its catalog product. Keys with
    /// neither, such as name-only ones, stay unlinked. The product index lock is held for blocks of
    /// 2000 and released between them. A lookup that throws counts as no match, and products marked
    /// Gone are not linked.
    /// </summary>
    private void InsResolve(Dictionary<string, InsAgg> aggs) {
        var keys = new System.Collections.Generic.List<HttpHost.InsAgg>(aggs.Values);
        int oNdx = 0;
        while (oNdx < keys.Count) {
            // Bloques de 2000 por toma del cerrojo del índice de productos.
            int n = Math.Min(keys.Count, oNdx + 2000);
            bool _ilt = false;
            try {
                System.Threading.Monitor.Enter(_prodIdxLock, ref _ilt);
                for (; oNdx < n; oNdx++) {
                    var r = keys[oNdx];
                    if (r.P != null) continue;
                    if (r.Id.Length == 0 && r.Bc.Length == 0) continue;
                    HttpHost.ProdLite hit = null;
                    try { hit = FindProdLiteLocked(r.Bc, r.Id); } catch { hit = null; }
                    if (hit != null && !hit.Gone) r.P = hit;
                }
            } finally {
                if (_ilt) System.Threading.Monitor.Exit(_prodIdxLock);
            }
            // Cede el turno entre bloques.
            System.Threading.Thread.Sleep(0);
        }
    }

    /// <summary>
    /// Merges summaries that resolved to the same product object and drops unresolved ones. The
    /// merged entry keeps the first key and name it met, and takes its id and barcode from the
    /// product, so keys "12|" and "12|abc" that both resolve to product 12 become one entry with
    /// their sums added.
    /// </summary>
    private static Dictionary<ProdLite, InsAgg> InsCollapse(Dictionary<string, InsAgg> aggs) {
        Dictionary<ProdLite, InsAgg> byProd = new Dictionary<ProdLite, InsAgg>();
        foreach (KeyValuePair<string, InsAgg> kv in aggs) {
            InsAgg a = kv.Value;
            if (a.P == null) continue;
            InsAgg b;
            if (!byProd.TryGetValue(a.P, out b)) { b = new InsAgg(); b.P = a.P; b.Key = kv.Key; b.Id = a.P.Id.ToString(CultureInfo.InvariantCulture); b.Bc = a.P.Barcode ?? ""; b.Name = a.Name; byProd[a.P] = b; }
            b.SoldQty += a.SoldQty; b.SoldAmt += a.SoldAmt; b.RetQty += a.RetQty; b.RetAmt += a.RetAmt; b.RecCost += a.RecCost; b.RecQty += a.RecQty; b.TkN += a.TkN;
        }
        return byProd;
    }
}
}
