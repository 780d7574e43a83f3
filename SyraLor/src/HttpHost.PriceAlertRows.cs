/*
 * Keeps per-product price alerts and markups: it records "L:" items when a sale price changes and
 * "D:" items when a lower cost would allow a lower price, and it keeps a per-product markup map.
 * On ingest it can raise a price to the rounded cost×markup. Methods ending in Locked expect the
 * caller to hold _paLock. PaEnsureLoadedLocked fills the list, key index and markup map once from
 * two JSON files. Every change goes through PaTouchLocked, which bumps _paRev and sets the dirty
 * flag. PaSaveSoon then writes the snapshots on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows.Forms;
namespace SyraLor {
    public sealed partial class HttpHost {
    /// <summary>
    /// _paItems keeps insertion order, which is what trimming and serialization rely on, and
    /// _paByKey gives lookup by key. If a key is added twice, the index points to the newer object
    /// while both stay in the list.
    /// </summary>
    void PaAddLocked(PaItem it) { if (it == null) return; _paItems.Add(it); if (!string.IsNullOrEmpty(it.Key)) _paByKey[it.Key] = it; }
    /// <summary>
    /// Returns true when the alert set was changed and false when nothing was recorded. OldPrice is
    /// set only when the item is created, so a chain of edits is always compared to the first
    /// price. For example, 10.00 → 11.00 creates "up", and a later 11.00 → 10.00 matches OldPrice
    /// and removes the item.
    /// </summary>
    bool PaNotePriceLocked(string id, string uid, string bc, string name, double oldPrice, double newPrice,
            double oldCost, double newCost, double markup, string reason, string src, bool auto) {
        if (string.IsNullOrEmpty(id) || double.IsNaN(newPrice) || newPrice < 0) return false;
        // 0.004 is just under half a cent, so prices that round to the same two-decimal value
        // count as unchanged. The same tolerance is used throughout this file.
        if (Math.Abs(newPrice - oldPrice) < 0.004) return false;
        if (!PaOnCached()) return false;
        string keyPa = "L:" + id; PaItem x = PaFindLocked(keyPa);
        if (x != null) {
            // If a price returns to its starting value, or to a price already printed by hand, the
            // pending label no longer serves a purpose. It is removed, and that removal still
            // counts as a change.
            if (Math.Abs(newPrice - x.OldPrice) < 0.004 || PaHandPrintedLocked(id, newPrice)) { PaDropLocked(keyPa); PaTouchLocked(); return true; }
        } else {
            if (PaHandPrintedLocked(id, newPrice)) return false;
            x = new PaItem(); x.Key = keyPa; x.OldPrice = oldPrice; x.OldCost = oldCost; PaAddLocked(x);
        }
        // Kind is recomputed on every update against the original OldPrice. Any result that is not
        // a clear rise, including a drop, becomes a "label" item.
        x.Kind = newPrice > x.OldPrice + 0.004 ? "up" : "label"; x.Id = id; x.Uid = uid ?? ""; x.Barcode = bc ?? "";
        if (!string.IsNullOrEmpty(name)) x.Name = name; x.NewPrice = newPrice; x.NewCost = newCost; x.Markup = markup;
        x.At = PaNow(); x.Reason = reason ?? ""; x.Src = src ?? ""; x.Auto = auto;
        PaTouchLocked(); return true;
    }
    static string PaReasonOf(string src, bool importRow) { if (src == "chain") return "chain"; return importRow ? "import" : "edit"; }
    /// <summary>
    /// Records the price last printed by hand for an id, with a UTC timestamp. The !(price &gt; 0)
    /// test also rejects NaN. When the map is at PaHandPrintMax, entries older than
    /// PaHandPrintWindow ticks are removed first. If it is still full after that, the whole map is
    /// cleared so the new entry always fits.
    /// </summary>
    void PaNoteHandPrintLocked(string id, double price) {
        if (string.IsNullOrEmpty(id) || !(price > 0)) return;
        long now = DateTime.UtcNow.Ticks;
        if (_paHandPrinted.Count >= PaHandPrintMax) {
            var gone = new List<string>();
            foreach (var kv in _paHandPrinted) if (now - kv.Value.Ticks > PaHandPrintWindow) gone.Add(kv.Key);
            for (int i = 0; i < gone.Count; i++) _paHandPrinted.Remove(gone[i]);
            if (_paHandPrinted.Count >= PaHandPrintMax) _paHandPrinted.Clear();
        }
        _paHandPrinted[id] = new PaHandPrint { Price = price, Ticks = now };
    }
    /// <summary>
    /// Matches only within the time window and within 0.004 of the stored price. An expired entry
    /// is removed here, when it is looked up, rather than by a timer.
    /// </summary>
    bool PaHandPrintedLocked(string id, double price) {
        if (string.IsNullOrEmpty(id) || _paHandPrinted.Count == 0) return false;
        PaHandPrint h; if (!_paHandPrinted.TryGetValue(id, out h) || h == null) return false;
        if (DateTime.UtcNow.Ticks - h.Ticks > PaHandPrintWindow) { _paHandPrinted.Remove(id); return false; }
        return Math.Abs(h.Price - price) < 0.004;
    }
    string PaAlertsFile() { return Path.Combine(_dataDir, "store", "price-alerts.json"); }
    string PaMarkupsFile() { return Path.Combine(_dataDir, "store", "price-markups.json"); }

    /// <summary>
    /// PaNum keeps up to four decimals and trims trailing zeros, so 1.23456 → "1.2346" and 2.0 →
    /// "2". PaMoney always writes two decimals, so 3 → "3.00". Both use the invariant culture, so
    /// the decimal mark is always a dot.
    /// </summary>
    static string PaNum(double v) { return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture); }
    static string PaMoney(double v) { return Math.Round(v, 2).ToString("0.00", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Any empty, unparsable, NaN or infinite input becomes 0. NumberStyles.Float does not allow
    /// thousands separators, so "1,5" also gives 0.
    /// </summary>
    static double PaParse(string s) {
        if (string.IsNullOrEmpty(s)) return 0;
        double d;
        if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) && !double.IsNaN(d) && !double.IsInfinity(d)) return d;
        return 0;
    }
    /// <summary>
    /// A valid markup lies in (0, 20]. NaN already fails m &gt; 0.
    /// </summary>
    static bool PaMarkupOk(double m) { return m > 0 && m <= 20 && !double.IsNaN(m) && !double.IsInfinity(m); }
    // Quét key cấp đầu — trả giá trị chuỗi đã bóc quote, object/mảng lồng nguyên dạng, hoặc token số/true nguyên dạng.
    // Rỗng nếu không có. isStr cho biết giá trị là chuỗi (để giữ bảo toàn kiểu khi cần).
    static string PaField(string json, string key, out bool found, out bool isStr) {
        // Small scanner for top-level keys. It starts at the first '{' and walks key:value pairs.
        // Nested objects and arrays are skipped whole, so their keys can never match. The first
        // match wins. The scan stops and returns "" as soon as a key is not quoted or a colon is
        // missing.
        found = false; isStr = false;
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return "";
        int n = json.Length, i = 0; while (i < n && json[i] != '{') i++;
        if (i >= n) return ""; i++;
        while (i < n) {
            while (i < n && (json[i] == ' ' || json[i] == '\t' || json[i] == '\r' || json[i] == '\n' || json[i] == ',')) i++;
            if (i >= n || json[i] == '}') break;
            if (json[i] != '"') break;
            int end; string k = PaReadStr(json, i, out end); i = end;
            while (i < n && (json[i] == ' ' || json[i] == '\t' || json[i] == '\r' || json[i] == '\n')) i++;
            if (i >= n || json[i] != ':') break; i++;
            while (i < n && (json[i] == ' ' || json[i] == '\t' || json[i] == '\r' || json[i] == '\n')) i++;
            if (i >= n) break;
            bool match = string.Equals(k, key, StringComparison.Ordinal);
            char c = json[i];
            if (c == '"') {
                int e2; string v = PaReadStr(json, i, out e2);
                if (match) { found = true; isStr = true; return v; }
                i = e2;
            } else if (c == '{' || c == '[') {
                int e2 = PaSkipNested(json, i);
                if (match) { found = true; return json.Substring(i, e2 - i); }
                i = e2;
            } else {
                // A bare value runs until a comma, a closing bracket or whitespace. So `"rev":12,`
                // yields "12", and `null` is returned as the text "null".
                int s = i; while (i < n && json[i] != ',' && json[i] != '}' && json[i] != ']' && json[i] != ' ' && json[i] != '\t' && json[i] != '\r' && json[i] != '\n') i++;
                if (match) { found = true; return json.Substring(s, i - s); }
            }
        }
        return "";
    }
    /// <summary>
    /// q is the index of the opening quote. end becomes the index just past the closing quote, or
    /// the string length if the string never closes. An escape not listed here yields its second
    /// character, so \" gives ", \\ gives \ and \/ gives /.
    /// </summary>
    static string PaReadStr(string json, int q, out int end) {
        var sb = new StringBuilder(); int i = q + 1, n = json.Length;
        while (i < n) {
            char c = json[i];
            if (c == '"') { end = i + 1; return sb.ToString(); }
            if (c == '\\' && i + 1 < n) {
                char e = json[i + 1];
                if (e == 'n') sb.Append('\n'); else if (e == 'r') sb.Append('\r'); else if (e == 't') sb.Append('\t');
                else if (e == 'b') sb.Append('\b'); else if (e == 'f') sb.Append('\f');
                else if (e == 'u' && i + 5 < n) { int u; if (int.TryParse(json.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u)) { sb.Append((char)u); i += 6; continue; } sb.Append(e); }
                else sb.Append(e);
                i += 2; continue;
            }
            sb.Append(c); i++;
        }
        end = n; return sb.ToString();
    }
    /// <summary>
    /// Starting at an opening bracket, returns the index just past its matching close. Strings are
    /// skipped with PaReadStr, so brackets inside quotes are ignored. Any closing bracket lowers
    /// the depth. If the brackets never balance, the string length is returned.
    /// </summary>
    static int PaSkipNested(string json, int i) {
        int depth = 0, n = json.Length;
        while (i < n) {
            char c = json[i];
            if (c == '"') { int e; PaReadStr(json, i, out e); i = e; continue; }
            if (c == '{' || c == '[') depth++;
            else if (c == '}' || c == ']') { depth--; if (depth <= 0) return i + 1; }
            i++;
        }
        return n;
    }
    static string PaGet(string json, string key) {
        bool f, s; string v = PaField(json, key, out f, out s);
        if (!f) return "";
        // Bare null and empty tokens read as missing. A quoted value is returned as is, even when
        // it is empty.
        if (!s) { if (v == "null" || v.Length == 0) return ""; }
        return v;
    }
    /// <summary>
    /// A key whose value is null or an empty string counts as absent. Callers rely on this so that
    /// "price":null does not count as a price.
    /// </summary>
    static bool PaHas(string json, string key) { return PaGet(json, key).Length > 0; }
    /// <summary>
    /// Accepts true, the number 1, or the string "1".
    /// </summary>
    static bool PaFlag(string json, string key) { string v = PaGet(json, key); return v == "true" || v == "1"; }

    // Làm tròn LÊN tới giá có chữ số xu cuối là `tail` (5 hoặc 9).
    // Vd tail=5: 1.086→1.15, 1.05→1.05.
    internal static double PaRoundTail(double x, int tail) {
        // A non-positive or NaN input gives 0, and any tail other than 9 is treated as 5.
        if (!(x > 0)) return 0;
        if (tail != 9) tail = 5;
        // Rounding to six places first absorbs float noise before the ceiling. Without it, 1.05 ×
        // 100 = 105.00000000000001 would round up to 106. Example with tail 9: 2.30 → 230 cents, r
        // = 0 → 239 → 2.39.
        double cent = Math.Round(x * 100.0, 6);
        long c = (long)Math.Ceiling(cent);
        long r = c % 10;
        if (r < tail) c += (tail - r);
        else if (r > tail) c += (10 - r) + tail;
        return c / 100.0;
    }

    // ---------- File ----------
    void PaEnsureLoadedLocked() {
        // The flag is set before any I/O, so a read failure is never retried. Anything loaded
        // before an exception stays in place. A tail or "on" value stored in the file overrides
        // the configured tail and the current _paOn.
        if (_paLoaded) return; _paLoaded = true;
        _paTail = IndEffInt("priceTail", 5) == 9 ? 9 : 5;
        try {
            string f = PaAlertsFile();
            if (File.Exists(f)) {
                byte[] raw = File.ReadAllBytes(f); string s = Encoding.UTF8.GetString(raw);
                _paRev = (int)PaParse(PaGet(s, "rev"));
                string tj = PaGet(s, "tail"); if (tj.Length > 0) { int t2 = (int)PaParse(tj); _paTail = t2 == 9 ? 9 : 5; }
                string onj = PaGet(s, "on"); if (onj.Length > 0) _paOn = onj == "true" ? 1 : 0;
                // Each array element goes through PaItemFromJson. Elements that fail its checks
                // are skipped without error.
                List<string> items = ShopTicketSync.ObjectsInArray(raw, "items");
                for (int i = 0; i < items.Count; i++) { PaItem it = PaItemFromJson(items[i]); if (it != null) PaAddLocked(it); }
            }
        } catch { }
        try {
            string f = PaMarkupsFile();
            if (File.Exists(f)) {
                byte[] raw = File.ReadAllBytes(f);
                List<string> items = ShopTicketSync.ObjectsInArray(raw, "items");
                for (int i = 0; i < items.Count; i++) {
                    string it = items[i]; string id = PaGet(it, "id"); if (id.Length == 0) id = PaGet(it, "id");
                    double m = PaParse(PaGet(it, "m"));
                    // Only ids with a markup in the valid range are loaded. Bad entries are
                    // silently dropped and disappear at the next save.
                    if (id.Length > 0 && PaMarkupOk(m)) _paMarkup[id] = m;
                }
            }
        } catch { }
    }
    /// <summary>
    /// Returns null when key or id is missing, or when kind is not "up", "label" or "down". Numeric
    /// fields that are missing default to 0 through PaParse.
    /// </summary>
    static PaItem PaItemFromJson(string o) {
        if (string.IsNullOrEmpty(o)) return null;
        PaItem it = new PaItem();
        it.Key = PaGet(o, "key"); it.Kind = PaGet(o, "kind"); it.Id = PaGet(o, "id"); if (it.Id.Length == 0) it.Id = PaGet(o, "id");
        it.Uid = PaGet(o, "uid"); it.Barcode = PaGet(o, "barcode"); it.Name = PaGet(o, "name"); it.At = PaGet(o, "at");
        it.Reason = PaGet(o, "reason"); it.Src = PaGet(o, "src");
        it.OldPrice = PaParse(PaGet(o, "oldPrice")); it.NewPrice = PaParse(PaGet(o, "newPrice"));
        it.OldCost = PaParse(PaGet(o, "oldCost")); it.NewCost = PaParse(PaGet(o, "newCost")); it.Markup = PaParse(PaGet(o, "markup"));
        it.Auto = PaFlag(o, "auto");
        if (it.Key.Length == 0 || it.Id.Length == 0) return null;
        if (it.Kind != "up" && it.Kind != "label" && it.Kind != "down") return null;
        return it;
    }
    /// <summary>
    /// Prices are written with two decimals, and costs and markup with up to four. "auto" is
    /// written only when true, which reads back correctly because PaFlag treats a missing key as
    /// false.
    /// </summary>
    static void PaItemJson(StringBuilder sb, PaItem it) {
        sb.Append("{\"key\":").Append(PrinterBridge.JsonQuote(it.Key));
        sb.Append(",\"kind\":").Append(PrinterBridge.JsonQuote(it.Kind));
        sb.Append(",\"id\":").Append(PrinterBridge.JsonQuote(it.Id));
        sb.Append(",\"uid\":").Append(PrinterBridge.JsonQuote(it.Uid));
        sb.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(it.Barcode));
        sb.Append(",\"name\":").Append(PrinterBridge.JsonQuote(it.Name));
        sb.Append(",\"oldPrice\":").Append(PaMoney(it.OldPrice));
        sb.Append(",\"newPrice\":").Append(PaMoney(it.NewPrice));
        sb.Append(",\"oldCost\":").Append(PaNum(it.OldCost));
        sb.Append(",\"newCost\":").Append(PaNum(it.NewCost));
        sb.Append(",\"markup\":").Append(PaNum(it.Markup));
        sb.Append(",\"at\":").Append(PrinterBridge.JsonQuote(it.At));
        sb.Append(",\"reason\":").Append(PrinterBridge.JsonQuote(it.Reason));
        sb.Append(",\"src\":").Append(PrinterBridge.JsonQuote(it.Src));
        if (it.Auto) sb.Append(",\"auto\":true");
        sb.Append('}');
    }
    /// <summary>
    /// Builds the status reply. When alerts are off, only "down" items are counted and listed, and
    /// "label" is reported as 0. Without items, "same":true is sent instead of the array. noPal and
    /// palAll are fixed values.
    /// </summary>
    string PaStateJsonLocked(bool withItems) {
        var sb = new StringBuilder();
        sb.Append("{\"ok\":true,\"rev\":").Append(_paRev);
        sb.Append(",\"tail\":").Append(_paTail);
        sb.Append(",\"noPal\":1");
        bool on = PaOnCached();
        sb.Append(",\"palOn\":").Append(on ? "true" : "false").Append(",\"palAll\":1");
        int nl = 0, nd = 0;
        for (int i = 0; i < _paItems.Count; i++) {
            if (_paItems[i].Kind == "down") nd++; else if (on) nl++;
        }
        sb.Append(",\"label\":").Append(nl).Append(",\"down\":").Append(nd);
        if (withItems) {
            sb.Append(",\"items\":[");
            bool first = true;
            for (int i = 0; i < _paItems.Count; i++) {
                if (!on && _paItems[i].Kind != "down") continue;
                if (!first) sb.Append(','); first = false;
                PaItemJson(sb, _paItems[i]);
            }
            sb.Append(']');
        } else sb.Append(",\"same\":true");
        sb.Append('}');
        return sb.ToString();
    }
    void PaSaveSoon() {
        // The compare-exchange lets only one saver run at a time. A call made while one is running
        // returns at once, and the running saver or its finally block handles the pending flags.
        if (Interlocked.CompareExchange(ref _paSaveBusy, 1, 0) != 0) return;
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                // The 300 ms pause gathers changes made in quick succession into a single write.
                Thread.Sleep(300);
                for (int att = 0; att < 4; att++) {
                    bool wantA = _paDirtyAlerts, wantM = _paDirtyMarkups;
                    if (!wantA && !wantM) break;
                    // The flags are cleared before the snapshot is taken. A change made during
                    // serialization or the disk write sets them again, so the next pass or the
                    // reschedule in finally picks it up.
                    _paDirtyAlerts = false; _paDirtyMarkups = false;
                    string ja = null, jm = null;
                    // Only serialization happens under _paLock. The disk writes run after the lock
                    // is released, so request threads are not blocked by I/O.
                    lock (_paLock) {
                        if (wantA) {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("{\"v\":1,\"rev\":").Append(_paRev).Append(",\"tail\":").Append(_paTail);
                            // A negative _paOn is not written, so a later load keeps whatever
                            // value _paOn starts with.
                            if (_paOn >= 0) sb.Append(",\"on\":").Append(_paOn == 1 ? "true" : "false");
                            sb.Append(",\"items\":[");
                            for (int i = 0; i < _paItems.Count; i++) { if (i > 0) sb.Append(','); PaItemJson(sb, _paItems[i]); }
                            sb.Append("]}"); ja = sb.ToString();
                        }
                        if (wantM) {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("{\"v\":1,\"items\":[");
                            bool first = true;
                            foreach (var kv in _paMarkup) {
                                if (!first) sb.Append(','); first = false;
                                sb.Append("{\"id\":").Append(PrinterBridge.JsonQuote(kv.Key)).Append(",\"m\":").Append(PaNum(kv.Value)).Append('}');
                            }
                            sb.Append("]}"); jm = sb.ToString();
                        }
                    }
                    try {
                        Directory.CreateDirectory(Path.Combine(_dataDir, "store"));
                        if (ja != null) WriteAtomic(PaAlertsFile(), Encoding.UTF8.GetBytes(ja));
                        if (jm != null) WriteAtomic(PaMarkupsFile(), Encoding.UTF8.GetBytes(jm));
                    } catch { if (ja != null) _paDirtyAlerts = true; if (jm != null) _paDirtyMarkups = true; Thread.Sleep(1000); }
                }
            } catch { }
            finally { Interlocked.Exchange(ref _paSaveBusy, 0); if (_paDirtyAlerts || _paDirtyMarkups) PaSaveSoon(); }
        });
    }

    // ---------- rev ----------
    PaItem PaFindLocked(string key) { if (key == null) return null; PaItem v; return _paByKey.TryGetValue(key, out v) && v != null ? v : null; }
    /// <summary>
    /// Returns true whenever the key was indexed, even if the object is no longer in the list. The
    /// list is searched from the end because the most recent items sit there.
    /// </summary>
    bool PaDropLocked(string key) { PaItem v; if (key == null || !_paByKey.TryGetValue(key, out v)) return false; _paByKey.Remove(key); for (int i = _paItems.Count - 1; i >= 0; i--) if (object.ReferenceEquals(_paItems[i], v)) { _paItems.RemoveAt(i); return true; } return true; }
    /// <summary>
    /// Every mutation goes through here, so _paRev, which is sent to clients in the status JSON,
    /// changes with each edit.
    /// </summary>
    void PaTouchLocked() { _paRev++; _paDirtyAlerts = true;
        // Once the list grows past 20500, the oldest entries at the front are cut back to
        // PaMaxItems. An index entry is removed only if it still points to that same object, so a
        // newer item with the same key survives.
        if (_paItems.Count > 20500) {
            int drop = _paItems.Count - PaMaxItems;
            for (int i = 0; i < drop; i++) { PaItem d = _paItems[i]; PaItem live; if (d != null && d.Key != null && _paByKey.TryGetValue(d.Key, out live) && object.ReferenceEquals(d, live)) _paByKey.Remove(d.Key); }
            _paItems.RemoveRange(0, drop);
        }
    }
    bool PaAnyWorkLocked() { return _paMarkup.Count > 0 || _paItems.Count > 0; }
    /// <summary>
    /// ISO 8601 UTC timestamp with milliseconds, in invariant culture.
    /// </summary>
    static string PaNow() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
    // Quyết định giá khi giá vốn / markup đổi: giá vốn tăng hoặc markup đổi (dòng không tự đổi giá, không ghi giá tay)
    // → tự nâng giá lên rt(vốn×markup) nếu cao hơn giá cũ (auto:true); giá vốn giảm mà giá hiện tại cao hơn đích
    // → ghi mục "down". Trả giá cuối cùng của dòng.
    double PaDecideLocked(string id, string uid, string bc, string name, double oldCost, double oldPrice,
            bool hasCost, double newCost, bool hasPrice, double rowPrice, double markup, bool markupChanged,
            string reason, string src, out bool priceAuto, ref int up, ref int down,
            bool priceHand = false, bool noPal = false) {
        priceAuto = false;
        // p starts as the price from the row, or the stored price if the row has none. effCost
        // likewise falls back to the old cost.
        double p = hasPrice ? rowPrice : oldPrice;
        bool effCostSet = hasCost; double effCost = effCostSet ? newCost : oldCost;
        string key = "D:" + id; PaItem x = PaFindLocked(key);
        // With no markup, any pending "down" item is dropped, and only a plain price-change alert
        // is recorded.
        if (!(markup > 0)) {
            if (x != null) { PaDropLocked(key); PaTouchLocked(); }
            if (hasPrice && !noPal) PaNotePriceLocked(id, uid, bc, name, oldPrice, p, oldCost, effCost, 0, reason, src, false);
            return p;
        }
        // A row price that differs from the stored price counts as a manual change, and it blocks
        // the automatic raise.
        bool priceManual = hasPrice && Math.Abs(rowPrice - oldPrice) > 0.004;
        bool costUp = effCostSet && newCost > oldCost + 1e-5;
        bool costDown = effCostSet && newCost < oldCost - 1e-5;
        double what = effCost;
        if (!(what > 0)) {
            if (hasPrice && !noPal) PaNotePriceLocked(id, uid, bc, name, oldPrice, p, oldCost, effCost, markup, reason, src, false);
            return p;
        }
        // Example: cost goes from 2.00 to 2.40 with markup 1.5, tail 5 and old price 3.05. Then
        // want = rt(3.60) = 3.65, which is above 3.05. So p becomes 3.65, priceAuto is set and up
        // is incremented.
        double want = PaRoundTail(what * markup, _paTail);
        string utc = PaNow();
        if ((costUp || markupChanged) && !priceManual && !(priceHand && hasPrice) && want > oldPrice + 0.004) {
            p = want; priceAuto = true; up++;
        }
        // Any real price change is noted, marked "auto" when it was raised here. A raise above the
        // old price also cancels a pending "down" item, because the gap it described no longer
        // exists.
        if (Math.Abs(p - oldPrice) >= 0.004) {
            if (!noPal) PaNotePriceLocked(id, uid, bc, name, oldPrice, p, oldCost, effCost, markup, priceAuto ? "auto" : reason, src, priceAuto);
            if (p > oldPrice + 0.004 && x != null) { PaDropLocked(key); x = null; PaTouchLocked(); }
        }
        // Example: cost falls from 2.40 to 2.00 with markup 1.5 and price 3.65. Then want = 3.05,
        // which is below 3.65, so a "down" item is stored showing 3.65 → 3.05. Its OldPrice is the
        // current price, not the original price.
        if (costDown && want < p - 0.004 && !noPal) {
            if (x == null) { x = new PaItem(); x.Key = key; x.OldCost = oldCost; PaAddLocked(x); }
            x.Kind = "down"; x.Id = id; x.Uid = uid ?? ""; x.Barcode = bc ?? "";
            if (!string.IsNullOrEmpty(name)) x.Name = name;
            x.OldPrice = p; x.NewPrice = want; x.NewCost = effCost; x.Markup = markup;
            x.At = utc; x.Reason = reason; x.Src = src ?? ""; down++; PaTouchLocked();
        } else if (x != null && (costUp || costDown || (hasPrice && p <= x.NewPrice + 0.004))) {
            PaDropLocked(key); PaTouchLocked();
        } else if (x != null && hasPrice && Math.Abs(p - x.OldPrice) > 0.004) {
            x.OldPrice = p; PaTouchLocked();
        }
        return p;
    }
    // Bỏ key "price" của dòng rồi chèn lại giá mới ở đầu object.
    static string PaSetRowPrice(string row, double price) {
        // The price is placed first in the object. If the object is left empty after the old price
        // is removed, no comma is added, so `{}` becomes `{"price":3.65}`. Input without a '{' is
        // returned unchanged.
        string withoutPrice = DropJsonObjectKey(row, "price");
        string priceJson = PaMoney(price);
        int brace = withoutPrice.IndexOf('{');
        if (brace < 0) return row;
        int p = brace + 1;
        while (p < withoutPrice.Length && (withoutPrice[p] == ' ' || withoutPrice[p] == '\n' || withoutPrice[p] == '\r' || withoutPrice[p] == '\t')) p++;
        if (p < withoutPrice.Length && withoutPrice[p] == '}')
            return withoutPrice.Substring(0, brace + 1) + "\"price\":" + priceJson + withoutPrice.Substring(p);
        return withoutPrice.Substring(0, brace + 1) + "\"price\":" + priceJson + "," + withoutPrice.Substring(brace + 1);
    }

    /// <summary>
    /// Rewrites incoming product rows in place. It removes the markupSet, priceHand and no-pal
    /// control keys, updates the markup map, handles deleted rows, and runs PaDecideLocked against
    /// the cost and price in the product index. Raised prices are written back into the row and
    /// summarised in rowsOut. The return value is true when any row in products was modified.
    /// </summary>
    bool PaApplyIngestRows(List<string> products, string src, StringBuilder rowsOut, ref int up, ref int down) {
        if (products == null || products.Count == 0) return false;
        bool changed = false;
        bool anyPrice;
        lock (_paLock) {
            PaEnsureLoadedLocked();
            anyPrice = false;
            bool onNow = PaOnCached();
            // This is a cheap substring pre-scan that stops at the first row that could matter.
            // Rows with "price" count only while alerts are on. If nothing matches and no markups
            // or items exist, no row carries a control key, so returning early skips no stripping.
            for (int i = 0; i < products.Count && !anyPrice; i++) {
                if (products[i] == null) continue;
                if (products[i].IndexOf("\"markupSet\"", StringComparison.Ordinal) >= 0
                    || products[i].IndexOf("\"priceHand\"", StringComparison.Ordinal) >= 0
                    || PaRowHasNoPal(products[i])) { anyPrice = true; break; }
                if (onNow && products[i].IndexOf("\"price\"", StringComparison.Ordinal) >= 0) { anyPrice = true; break; }
            }
            if (!anyPrice && !PaAnyWorkLocked()) return false;
        }
        // Index errors are ignored. If the index is still not ready, every row is treated as
        // absent from it, and only markup bookkeeping happens.
        if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
        for (int i = 0; i < products.Count; i++) {
            string row = products[i];
            if (string.IsNullOrEmpty(row)) continue;
            // markupSet:true → bỏ key khỏi dòng, dùng markup của dòng
            bool markupSet = row.IndexOf("\"markupSet\"", StringComparison.Ordinal) >= 0 && PaFlag(row, "markupSet");
            if (markupSet) { row = DropJsonObjectKey(row, "markupSet"); products[i] = row; changed = true; }
            bool priceHand = false;
            if (row.IndexOf("\"priceHand\"", StringComparison.Ordinal) >= 0) {
                priceHand = PaFlag(row, "priceHand"); row = DropJsonObjectKey(row, "priceHand"); products[i] = row; changed = true;
            }
            bool noPal = false;
            if (PaRowHasNoPal(row)) { noPal = PaTakeNoPal(ref row); products[i] = row; changed = true; }
            // An id of "0" is treated as no id, so the product can be found only by barcode.
            string id = PaGet(row, "id"); if (id.Length == 0) id = PaGet(row, "id"); if (id == "0") id = "";
            string bc = PaGet(row, "barcode").Trim();
            bool deleted = PaFlag(row, "deleted");
            // Rows that set no markup, are not deleted and carry neither a price nor a cost have
            // nothing to decide.
            if (!markupSet && !deleted && row.IndexOf("\"price\"", StringComparison.Ordinal) < 0 && row.IndexOf("\"cost\"", StringComparison.Ordinal) < 0) continue;
            double markup = markupSet ? PaParse(PaGet(row, "markup")) : 0;
            // An out-of-range markup is ignored entirely. A markup of 0 with markupSet stays valid
            // and means the markup is cleared.
            if (markupSet && markup != 0 && !PaMarkupOk(markup)) { markupSet = false; markup = 0; } // markup sai → coi như không đụng
            double oldCost = 0, oldPrice = 0; string fuid = PaGet(row, "uid"); string fnameIdx = PaGet(row, "name");
            string fid = id;   // id dùng làm khoá markup map
            bool inIdx = false;
            if (_prodIdxReady) {
                bool idxLocked = false;
                try {
                    // The index lock is released before _paLock is taken, so this loop never holds
                    // both locks at once.
                    Monitor.Enter(_prodIdxLock, ref idxLocked);
                    ProdLite pe = FindProdLiteLocked(bc, id);
                    if (pe != null && !pe.Gone) {
                        inIdx = true;
                        // The index's numeric id takes precedence, so markups and alert keys stay
                        // consistent whether the row came with an id or only a barcode.
                        fid = pe.Id > 0 ? pe.Id.ToString(CultureInfo.InvariantCulture) : id; oldCost = pe.Cost; oldPrice = pe.Price;
                        if (fuid.Length == 0) fuid = pe.Uid ?? "";
                        if (fnameIdx.Length == 0) fnameIdx = pe.Name ?? "";
                        if (bc.Length == 0) bc = pe.Barcode ?? "";
                    }
                } finally { if (idxLocked) Monitor.Exit(_prodIdxLock); }
            }
            if (string.IsNullOrEmpty(fid)) continue;
            lock (_paLock) {
                // Deleting a product clears its markup and both its "L:" and "D:" alerts.
                if (deleted) {
                    // Hàng bị xoá → dọn markup và mục chờ theo id
                    {
                        bool removedMarkupHere = _paMarkup.Remove(fid); if (removedMarkupHere) _paDirtyMarkups = true;
                        bool droppedUp = PaDropLocked("L:" + fid), droppedDown = PaDropLocked("D:" + fid);
                        if (droppedUp || droppedDown) PaTouchLocked();
                    }
                    continue;
                }
                double effMarkup = 0;
                _paMarkup.TryGetValue(fid, out effMarkup);
                double prevMarkup = effMarkup;
                bool markupChanged = false;
                // Example: a stored markup of 1.4 and a row with markup 1.5 gives markupChanged =
                // true, and 1.5 is stored. A markup of 0 removes the entry.
                if (markupSet) {
                    effMarkup = (markup > 0) ? markup : 0;
                    markupChanged = Math.Abs(effMarkup - prevMarkup) > 1e-6;
                    if (markupChanged) { if (effMarkup > 0) _paMarkup[fid] = effMarkup; else _paMarkup.Remove(fid); _paDirtyMarkups = true; }
                }
                // Without an index entry, the old cost and price are unknown, so only the markup
                // map is updated.
                if (!inIdx) continue;
                bool hasCost = PaHas(row, "cost"), hasPrice = PaHas(row, "price");
                string costRaw = hasCost ? PaGet(row, "cost") : "", priceRaw = hasPrice ? PaGet(row, "price") : "";
                bool hasCostM = costRaw.Length > 0, hasPriceM = priceRaw.Length > 0;
                bool importRow = PaFlag(row, "importUpsert");
                // With no markup and no pending "down" item, only a plain price alert is recorded.
                // When the row has no cost, the old cost is kept.
                if (!(effMarkup > 0) && PaFindLocked("D:" + fid) == null) {
                    if (hasPriceM && !noPal) PaNotePriceLocked(fid, fuid, bc, fnameIdx, oldPrice, PaParse(priceRaw), oldCost, hasCostM ? PaParse(costRaw) : oldCost, 0, PaReasonOf(src, importRow), src, false);
                    continue;
                }
                if (!hasCostM && !hasPriceM && !markupChanged) continue;
                // The reason is "markup" only when the markup changed and the cost is absent or
                // unchanged within 1e-5. Otherwise it is chain, import or edit.
                string reason2 = (markupChanged && (!hasCostM || Math.Abs(PaParse(costRaw) - oldCost) <= 1e-5)) ? "markup" : PaReasonOf(src, importRow);
                bool priceAuto;
                double keep = PaDecideLocked(fid, fuid, bc, fnameIdx, oldCost, oldPrice, hasCostM, PaParse(costRaw), hasPriceM, PaParse(priceRaw),
                    effMarkup, markupChanged, reason2, src, out priceAuto, ref up, ref down, priceHand, noPal);
                // The row is rewritten so that whatever stores it afterwards gets the raised
                // price. rowsOut stops growing once it reaches 60000 characters.
                if (priceAuto) {
                    row = PaSetRowPrice(row, keep);
                    products[i] = row;
                    changed = true;
                    if (rowsOut != null && rowsOut.Length < 60000) {
                        if (rowsOut.Length > 0) rowsOut.Append(',');
                        rowsOut.Append("{\"id\":").Append(PrinterBridge.JsonQuote(fid))
                            .Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(bc))
                            .Append(",\"price\":").Append(PaMoney(keep)).Append('}');
                    }
                }
            }
        }
        // The save is requested after all locks are released, and it happens only if something was
        // marked dirty.
        if (_paDirtyAlerts || _paDirtyMarkups) PaSaveSoon();
        return changed;
    }
    }
}
