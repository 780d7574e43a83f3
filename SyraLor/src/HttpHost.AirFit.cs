/*
 * Runs the restock analysis in the background, plus small helpers for AI feature flags and for
 * counting pending fix files. Goods received go through AirNoteIntake into the in-memory _airIn
 * table, guarded by _airLock, and are also appended to a tab-separated intake file. AirNoteIntake
 * then sets _airDirty and signals _airWake. AirLoop wakes on that signal or on a timer and asks
 * AirDue whether a run is needed. AirRunNow then backfills, computes a fresh _airRes and writes
 * the per-day state and log. AirFitSes is the forecasting step: it fits a weekday-seasonal
 * exponential smoothing model to a daily series. AirStreamRecords and AirLoadOrders feed it from
 * JSON streams and order files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor {
public sealed partial class HttpHost {
    /// <summary>
    /// Maps a block name to its permission sub-key; any name not listed gives an empty string.
    /// </summary>
    static string HaiSubKey(string block) { if (block == "ana") return "aiAna"; if (block == "restock") return "aiRestock"; if (block == "promo") return "aiPromo"; if (block == "cls") return "aiCls"; if (block == "scan") return "aiScan"; if (block == "ask") return "aiAsk"; if (block == "minmax") return "aiMinMax"; return ""; }
    /// <summary>
    /// Only these four sub-keys are on when no value has been stored.
    /// </summary>
    static bool HaiSubDefault(string sub) { return sub == "aiAsk" || sub == "aiRestock" || sub == "aiCls" || sub == "aiScan"; } // 其余缺省关
    /// <summary>
    /// A stored value counts only when it is a real bool; a stored string or number falls back to
    /// the default.
    /// </summary>
    static bool HaiPermBool(Dictionary<string, object> d, string key, bool dflt) { object o = WsGet(d, key); return o is bool ? (bool)o : dflt; } // 没存过=用内置缺省

    /// <summary>
    /// Counts the .json files in the "pending" subfolder; a missing folder or any IO error gives 0.
    /// </summary>
    int YunFixPendingCount() { try { string d = Path.Combine(YunFixDir(), "pending"); return Directory.Exists(d) ? Directory.GetFiles(d, "*.json").Length : 0; } catch { return 0; } }

    // [AI补货 v2] 需求预测/订货清单 · 盒子跑 · 总开关缺省开(只分析展示·不自动下单)
    string AirFile(string name) { return Path.Combine(StoreDir(), name); }
    /// <summary>
    /// Day number counted from AirEpoch using the date part only, so two times on the same day give
    /// the same number.
    /// </summary>
    static int AirDn(DateTime d) { return (int)(d.Date - AirEpoch).TotalDays; }
    static string AirYmd(int dn) { return RptYmd(AirEpoch.AddDays(dn)); }
    /// <summary>
    /// Only the first ten characters are parsed, so a timestamp with a time part still gives its
    /// day. Unparsable or short input gives -1, and callers treat a negative day as invalid.
    /// </summary>
    static int AirDnOf(string ymd) {
        if (string.IsNullOrEmpty(ymd) || ymd.Length < 10) return -1;
        DateTime d;
        if (!DateTime.TryParseExact(ymd.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return -1;
        return AirDn(d);
    }

    /// <summary>
    /// Settings start from built-in values, and the on flag starts from the shop-wide restockOn.
    /// The settings file overrides these field by field. Any other value for "on" keeps the
    /// inherited flag. An exception part-way through keeps the fields already read.
    /// </summary>
    AirSet AirLoadSet() {
        AirSet s = new AirSet();
        s.On = IndEffBool("restockOn", true);
        try {
            string p = AirFile("ai-restock-settings.json");
            if (!File.Exists(p)) return s;
            string js = Encoding.UTF8.GetString(File.ReadAllBytes(p));
            string on = ShopTicketSync.JsonBare(js, "on").Trim();
            if (on == "false" || on == "0") s.On = false;
            else if (on == "true" || on == "1") s.On = true;
            s.MinDays = InsInt(ShopTicketSync.JsonBare(js, "minDays"), 20, 1, 30);
            s.StaleDays = InsInt(ShopTicketSync.JsonBare(js, "staleDays"), 30, 1, PgWin);
            s.StockDays = InsInt(ShopTicketSync.JsonBare(js, "stockDays"), 7, 1, 90);
            s.Lead = InsInt(ShopTicketSync.JsonBare(js, "lead"), 7, 0, 90);
            s.Safety = InsInt(ShopTicketSync.JsonBare(js, "safety"), 7, 0, 90);
        } catch { }
        return s;
    }
    static string AirSetJson(AirSet s) {
        // scoreMin is not stored in the file; it is derived from MinDays each time the settings
        // are serialized.
        return "{\"on\":" + (s.On ? "true" : "false") + ",\"minDays\":" + s.MinDays + ",\"staleDays\":" + s.StaleDays + ",\"stockDays\":" + s.StockDays +
            ",\"lead\":" + s.Lead + ",\"safety\":" + s.Safety + ",\"scoreMin\":" + AirScoreMin(s) + "}";
    }
    static int AirScoreMin(AirSet s) {
        // MinDays is taken as a share of a 30-day month, so MinDays 15 gives a share of 0.5 and
        // halves the PfYunMin term. The AcLexExtraK term is added twice and does not scale with
        // the share.
        double share = s.MinDays / 30d;
        return (int)Math.Round(100d * (PfYunMin * share + AcLexExtraK + AcLexExtraK));
    }

    void AirInLoadLocked() {
        // The table is created before the file is read, so a failed or partial read still leaves a
        // table and is never retried.
        if (_airIn != null) return;
        _airIn = new Dictionary<string, AirIn>(StringComparer.Ordinal);
        try {
            string p = AirFile("ai-restock-intake.txt");
            if (!File.Exists(p)) return;
            // The file is opened with shared read/write/delete access, so appends from
            // AirNoteIntake are not blocked while it loads.
            using (StreamReader r = new StreamReader(new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8)) {
                string line;
                while ((line = r.ReadLine()) != null) {
                    string[] cols = line.Split('\t');
                    // Each line holds day, barcode, quantity and an optional cost, separated by
                    // tabs. Lines with a bad day, an empty barcode or a bad quantity are skipped;
                    // an unparsable cost becomes NaN.
                    if (cols.Length < 3) continue;
                    int dn = AirDnOf(cols[0]);
                    double q;
                    if (dn < 0 || cols[1].Length == 0 || !double.TryParse(cols[2], NumberStyles.Float, CultureInfo.InvariantCulture, out q)) continue;
                    double cost = double.NaN;
                    if (cols.Length >= 4 && cols[3].Length > 0 && !double.TryParse(cols[3], NumberStyles.Float, CultureInfo.InvariantCulture, out cost)) cost = double.NaN;
                    AirInAddLocked(cols[1], dn, q, cost);
                }
            }
        } catch { }
    }
    bool AirInAddLocked(string bc, int dn, double q) { return AirInAddLocked(bc, dn, q, double.NaN); }
    bool AirInAddLocked(string bc, int dn, double q, double cost) {
        // The negated comparison also rejects NaN, zero and negative quantities.
        if (!(q > 0) || double.IsInfinity(q)) return false;
        AirIn it;
        if (!_airIn.TryGetValue(bc, out it)) { it = new AirIn(); _airIn[bc] = it; }
        // An entry with the same day and a quantity within 1e-6 counts as a duplicate. This makes
        // reloading or noting the same receipt twice a no-op, and the false result stops the
        // caller from appending it again.
        for (int i = it.Day.Count - 1; i >= 0; i--) if (it.Day[i] == dn && Math.Abs(it.Qty[i] - q) < 1e-6) return false;
        int at = it.Day.Count;
        while (at > 0 && it.Day[at - 1] > dn) at--;
        it.Day.Insert(at, dn);
        it.Qty.Insert(at, q);
        while (it.Cost.Count < it.Day.Count - 1) it.Cost.Add(double.NaN);
        it.Cost.Insert(Math.Min(at, it.Cost.Count), cost);
        return true;
    }

    void AirNoteIntake(List<string> barcodes, List<double> qtys) {
        if (barcodes == null || barcodes.Count == 0) return;
        int dn = AirDn(DateTime.Now);
        string ymd = AirYmd(dn);
        StringBuilder sb = new StringBuilder();
        bool added = false;
        // Product costs are looked up before taking _airLock, so product lookups never run while
        // the intake table is locked. Only positive costs are kept.
        double[] costs = new double[barcodes.Count];
        for (int i = 0; i < barcodes.Count; i++) {
            costs[i] = double.NaN;
            try {
                ProdLite p = FindProdLite((barcodes[i] ?? "").Trim(), "");
                if (p != null && p.Cost > 0) costs[i] = p.Cost;
            } catch { }
        }
        lock (_airLock) {
            AirInLoadLocked();
            for (int i = 0; i < barcodes.Count; i++) {
                string bc = (barcodes[i] ?? "").Trim().ToLowerInvariant();
                // Barcodes are stored trimmed and lowercased. Tabs and newlines are refused
                // because they would break the tab-separated line format.
                if (bc.Length == 0 || bc.Length > 64 || bc.IndexOf('\t') >= 0 || bc.IndexOf('\n') >= 0) continue;
                double q = qtys != null && i < qtys.Count ? qtys[i] : 0;
                // Only entries accepted as new are written to the file, so the file and memory
                // stay in step apart from rounding.
                if (!(q > 0) || !AirInAddLocked(bc, dn, q, costs[i])) continue;
                // The quantity is written with at most three decimals and the cost with four, so
                // 1.23456 is saved as 1.235.
                sb.Append(ymd).Append('\t').Append(bc).Append('\t').Append(q.ToString("0.###", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(double.IsNaN(costs[i]) ? "" : costs[i].ToString("0.####", CultureInfo.InvariantCulture)).Append('\n');
                _airNoteAt[bc] = DateTime.Now.Ticks;
                added = true;
            }
            if (sb.Length > 0) {
                // A failed append is ignored; the in-memory entry stays, but it is lost on the
                // next reload.
                try { Directory.CreateDirectory(StoreDir()); File.AppendAllText(AirFile("ai-restock-intake.txt"), sb.ToString(), new UTF8Encoding(false)); } catch { }
            }
        }
        // Waking the loop lets AirDue consider a same-day rerun now, instead of after the
        // five-minute wait.
        if (added) { _airDirty = true; try { _airWake.Set(); } catch { } }
    }

    /// <summary>
    /// Scans JSON byte by byte, counting both braces and brackets as depth, and ignoring them
    /// inside strings. UTF-8 continuation bytes are never ASCII, so a byte scan cannot mistake them
    /// for structure. Example layout: {"x":[{"a":1,"items":[{...}]}]} puts each record object at
    /// depth 3 and each item object at depth 5.
    /// </summary>
    static bool AirStreamRecords(Stream fs, AirItemFn onItem, AirRecFn onRec) {
        byte[] buf = new byte[262144];
        MemoryStream rec = new MemoryStream();
        MemoryStream item = new MemoryStream();
        int depth = 0;
        bool inStr = false, esc = false, inItem = false;
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
            for (int i = 0; i < n; i++) {
                byte ch = buf[i];
                int prev = depth;
                if (inStr) {
                    if (esc) esc = false;
                    else if (ch == '\\') esc = true;
                    else if (ch == '"') inStr = false;
                } else if (ch == '"') inStr = true;
                else if (ch == '{' || ch == '[') depth++;
                else if (ch == '}' || ch == ']') { depth--; if (depth < 0) return false; }
                // An item starts at a brace that enters depth 5 from depth 4. Its bytes go to
                // onItem when depth drops back to 4.
                if (!inItem && prev == 4 && depth == 5 && ch == '{') { inItem = true; item.SetLength(0); }
                if (inItem) {
                    // Bytes past 1 MiB are dropped, so an oversized item reaches onItem truncated;
                    // its parse error is swallowed by the try below.
                    if (item.Length < 1048576) item.WriteByte(ch);
                    if (depth == 4 && prev == 5) {
                        inItem = false;
                        try { onItem(Encoding.UTF8.GetString(item.GetBuffer(), 0, (int)item.Length)); } catch { }
                    }
                } else {
                    // Outside items, a record buffer restarts whenever depth enters 3. It keeps
                    // only bytes seen at depth 3, up to 64 KiB. Nested arrays and objects are left
                    // out entirely, so a field like "items":[...] appears as just "items":.
                    if (prev == 2 && depth == 3) rec.SetLength(0);
                    if (prev == 3 && depth == 3 && rec.Length < 65536) rec.WriteByte(ch);
                    else if (prev == 2 && depth == 3) rec.WriteByte(ch);
                    // The closing brace that returns to depth 2 completes the record. It is
                    // written and the record is handed to onRec.
                    if (prev == 3 && depth == 2) {
                        rec.WriteByte(ch);
                        try { onRec(Encoding.UTF8.GetString(rec.GetBuffer(), 0, (int)rec.Length)); } catch { }
                        rec.SetLength(0);
                    }
                }
            }
        }
        // Returns false for a stray closer, and also when the stream ends with unclosed brackets.
        return depth == 0;
    }

    string AirStateGet(string key) {
        try {
            string p = AirFile("ai-restock-state.json");
            if (!File.Exists(p)) return "";
            // Returns one string field of the state file; a missing file or read error gives an
            // empty string.
            return ShopTicketSync.JsonStr(File.ReadAllText(p, Encoding.UTF8), key);
        } catch { return ""; }
    }
    void AirStateSet(string key, string val) {
        // Read-modify-write under AirStateLock. The file is rebuilt from the three fixed keys plus
        // the key being set, so any other key in the file is dropped.
        lock (AirStateLock) {
            string p = AirFile("ai-restock-state.json");
            string[] keys = { "backfill", "lastRun", "lastOutcome" };
            Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string k in keys) kv[k] = AirStateGet(k);
            kv[key] = val ?? "";
            StringBuilder sb = new StringBuilder("{");
            int n = 0;
            foreach (KeyValuePair<string, string> e in kv) {
                if (n++ > 0) sb.Append(',');
                sb.Append(JsonQuote(e.Key)).Append(':').Append(JsonQuote(e.Value));
            }
            sb.Append('}');
            try { Directory.CreateDirectory(StoreDir()); WriteAtomicOk(p, Encoding.UTF8.GetBytes(sb.ToString()), false); } catch { }
        }
    }

    /// <summary>
    /// Merges two sources and keeps orders dated fromDn or later: the tab-separated restock order
    /// log, and the purchase order JSON file. Each source has its own try, so a failure in one
    /// still returns the other's orders.
    /// </summary>
    List<AirOrder> AirLoadOrders(int fromDn) {
        List<AirOrder> list = new List<AirOrder>();
        try {
            string p = AirFile("ai-restock-orders.txt");
            if (File.Exists(p)) {
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8)) {
                    string[] cols = line.Split('\t');
                    if (cols.Length < 3) continue;
                    int dn = AirDnOf(cols[0]);
                    if (dn < fromDn) continue;
                    AirOrder o = new AirOrder();
                    o.Dn = dn;
                    o.Sup = cols[1];
                    foreach (string s in cols[2].Split(',')) {
                        string bc = s.Trim().ToLowerInvariant();
                        if (bc.Length > 0) o.Bcs.Add(bc);
                    }
                    if (o.Bcs.Count > 0) list.Add(o);
                }
            }
        } catch { }
        try {
            string po = PoOrdFile();
            if (File.Exists(po)) {
                Dictionary<string, object> root = WsParse(File.ReadAllText(po, Encoding.UTF8)) as Dictionary<string, object>;
                List<object> orders = root != null ? WsGet(root, "orders") as List<object> : null;
                for (int i = 0; orders != null && i < orders.Count; i++) {
                    Dictionary<string, object> od = orders[i] as Dictionary<string, object>;
                    DateTime at;
                    // Order times are parsed as UTC and converted to local time before taking the
                    // day, so late-evening orders land on the local day. These orders carry no
                    // supplier, and their barcodes are de-duplicated.
                    if (od == null || !DateTime.TryParse(WsStr(od, "at") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at)) continue;
                    int dn = AirDn(at.ToLocalTime());
                    if (dn < fromDn) continue;
                    AirOrder o = new AirOrder();
                    o.Dn = dn;
                    List<object> lines = WsGet(od, "lines") as List<object>;
                    for (int j = 0; lines != null && j < lines.Count; j++) {
                        Dictionary<string, object> ln = lines[j] as Dictionary<string, object>;
                        string bc = ln != null ? (WsStr(ln, "barcode") ?? "").Trim().ToLowerInvariant() : "";
                        if (bc.Length > 0 && !o.Bcs.Contains(bc)) o.Bcs.Add(bc);
                    }
                    if (o.Bcs.Count > 0) list.Add(o);
                }
            }
        } catch { }
        return list;
    }

    HttpRes AirSaveOrder(HttpReq req) {
        byte[] body = req != null ? req.Body : null;
        // Bodies under 2 bytes or over 1 MiB are rejected with 400. Later failures still answer
        // 200 with ok false and an error code.
        if (body == null || body.Length < 2 || body.Length > 1048576) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
        string js = Encoding.UTF8.GetString(body);
        string sup = ShopTicketSync.JsonStr(js, "sup").Trim().ToLowerInvariant().Replace("\t", " ");
        List<string> bcs = new List<string>();
        // The barcode list is taken from the first '[' after the "bcs" key up to the next ']'.
        // Each comma-separated piece is trimmed and unquoted. At most 5000 are kept, each 1 to 64
        // characters with no tab or comma, so the saved line stays parsable by AirLoadOrders.
        int key = js.IndexOf("\"bcs\"", StringComparison.Ordinal);
        int open = key >= 0 ? js.IndexOf('[', key) : -1;
        int close = open >= 0 ? js.IndexOf(']', open) : -1;
        if (open >= 0 && close > open) {
            string[] parts = js.Substring(open + 1, close - open - 1).Split(',');
            for (int i = 0; i < parts.Length && bcs.Count < 5000; i++) {
                string bc = parts[i].Trim().Trim('"').Trim().ToLowerInvariant();
                if (bc.Length > 0 && bc.Length <= 64 && bc.IndexOf('\t') < 0 && bc.IndexOf(',') < 0) bcs.Add(bc);
            }
        }
        if (bcs.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"empty\"}");
        try {
            Directory.CreateDirectory(StoreDir());
            // The append runs under _airLock so it does not interleave with other restock writes.
            lock (_airLock) File.AppendAllText(AirFile("ai-restock-orders.txt"), RptYmd(DateTime.Now) + "\t" + sup + "\t" + string.Join(",", bcs.ToArray()) + "\n", new UTF8Encoding(false));
        } catch { return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
        KbNoteAiMany("restock", "ok", bcs, req);
        return Json(200, "{\"ok\":true,\"n\":" + bcs.Count + "}");
    }

    /// <summary>
    /// Fits a daily series y over [from,to), using only days marked in use. wd must give each day's
    /// weekday as 0-6 in DayOfWeek order. Outputs are the final smoothed level, seven weekday
    /// factors, the residual spread and the raw mean. Returns false when fewer than AmKeepReps days
    /// are used. A non-positive mean returns true with level 0 and every factor 1.
    /// </summary>
    static bool AirFitSes(double[] y, bool[] use, int[] wd, int from, int to, out double level, out double[] f, out double sd, out double mean) {
        level = 0; sd = 0; mean = 0;
        f = new double[7];
        for (int i = 0; i < 7; i++) f[i] = 1;
        double[] wdSum = new double[7];
        int[] wdCnt = new int[7];
        double sum = 0;
        int cnt = 0;
        for (int t = from; t < to; t++) {
            if (!use[t]) continue;
            wdSum[wd[t]] += y[t]; wdCnt[wd[t]]++; sum += y[t]; cnt++;
        }
        if (cnt < AmKeepReps) return false;
        mean = sum / cnt;
        if (!(mean > 0)) return true;
        for (int w = 0; w < 7; w++) {
            if (wdCnt[w] == 0) continue;
            double raw = wdSum[w] / wdCnt[w] / mean;
            // Each weekday factor is shrunk toward 1 as if by two extra days at factor 1. Example:
            // a raw factor of 1.6 from 3 days gives (4.8+2)/5 = 1.36.
            f[w] = (raw * wdCnt[w] + 2) / (wdCnt[w] + 2);
        }
        double norm = 0;
        for (int t = from; t < to; t++) if (use[t]) norm += f[wd[t]];
        norm /= cnt;
        // Rescales the factors so their average over the used days is 1, keeping level times
        // factor on the scale of y.
        if (norm > 0) for (int w = 0; w < 7; w++) f[w] /= norm;

        double[] alphas = { PfOwnBonus, 0.05, 0.1, 0.2, 0.3, 0.5 };
        double[] lv = new double[to];
        double[] err = new double[alphas.Length];
        double[] sds = new double[alphas.Length];
        double[] ends = new double[alphas.Length];
        for (int r = 0; r < alphas.Length; r++) {
            double alpha = alphas[r];
            double lvl = 0;
            int seed = 0;
            // The starting level is the de-seasonalized average of the first AmKeepReps usable
            // days. If none qualify, the plain mean is used.
            for (int t = from; t < to && seed < AmKeepReps; t++) {
                if (use[t] && f[wd[t]] > 0.2) { lvl += y[t] / f[wd[t]]; seed++; }
            }
            lvl = seed > 0 ? lvl / seed : mean;
            double ss = 0;
            int ssN = 0, seen = 0;
            for (int t = from; t < to; t++) {
                // lv[t] holds the level known before day t is seen; the weekly check below
                // forecasts from it without look-ahead.
                lv[t] = lvl;
                if (!use[t]) continue;
                double fac = f[wd[t]];
                double res = y[t] - lvl * fac;
                // The first seven used days are left out of the spread while the level settles.
                if (++seen > 7) { ss += res * res; ssN++; }
                // Days whose factor is 0.2 or less do not update the level, which avoids dividing
                // by a tiny factor. The level is clamped at zero.
                if (fac > 0.2) lvl += alpha * (y[t] / fac - lvl);
                if (lvl < 0) lvl = 0;
            }
            ends[r] = lvl;
            sds[r] = ssN > 0 ? Math.Sqrt(ss / ssN) : 0;
            double wkErr = 0;
            int wkN = 0;
            // Scores each alpha by the mean squared error of 7-day sum forecasts made from lv[t].
            // With no full window, it uses the in-sample residual variance, or MaxValue if there
            // is none.
            for (int t = from + AmKeepReps; t + 7 <= to; t++) {
                double act = 0, fc = 0;
                for (int k = t; k < t + 7; k++) {
                    if (use[k]) act += y[k];
                    fc += lv[t] * (use[k] ? f[wd[k]] : 0);
                }
                wkErr += (fc - act) * (fc - act);
                wkN++;
            }
            err[r] = wkN > 0 ? wkErr / wkN : ssN > 0 ? ss / ssN : double.MaxValue;
        }
        int best = 0;
        for (int r = 1; r < alphas.Length; r++) if (err[r] < err[best]) best = r;
        // Takes the earliest alpha in list order whose error is within 5% of the best. Example:
        // errors 110, 104, 102, 100 for 0.05, 0.1, 0.2, 0.3 pick 0.1, provided the first entry's
        // error is above 105.
        for (int r = 0; r < best; r++) if (err[r] <= err[best] * 1.05) { best = r; break; }
        level = ends[best];
        sd = sds[best];
        return true;
    }
    /// <summary>
    /// Looks up the factor by DayOfWeek, with Sunday as 0, matching the wd convention AirFitSes
    /// expects.
    /// </summary>
    static double AirWeekdayFactor(double[] f, int dn) { return f[(int)AirEpoch.AddDays(dn).DayOfWeek]; }

    void StartAiRestockAgent() {
        new Thread(AirLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "TORRELOR-AI-RESTOCK" }.Start();
    }
    void AirLoop() {
        // The first check comes after 90 seconds, or sooner if woken. Later checks come every five
        // minutes or on AirKick/intake.
        _airWake.WaitOne(90000);
        while (_running) {
            // Only runs once the role is known and this host is not a slave.
            try { if (_roleKnown && HubKind() != "slave" && AirDue()) AirRunNow(); } catch { }
            _airWake.WaitOne(300000);
        }
    }
    bool AirDue() {
        AirSet s = AirLoadSet();
        if (!s.On) return false;
        long quiet = CashierQuietTicks();
        AirRes last = _airRes;
        string today = RptYmd(DateTime.Now);
        DateTime now = DateTime.Now;
        // First run of a new day: before 07:00 it waits, unless there has never been a result.
        // Otherwise it runs when the cashier has been quiet long enough, or after 13:00
        // regardless.
        if (last == null || last.Day != today) {
            if (now.Hour < 7 && last != null) return false;
            return quiet >= AmQuietTicks || now.Hour >= 13 || last == null;
        }
        // Same-day reruns need new intake, a quiet cashier and 1,800,000,000 ticks since the last
        // result, which is 180 seconds.
        return _airDirty && quiet >= AmQuietTicks && DateTime.Now.Ticks - last.AtTicks > 1800000000L;
    }
    void AirKick() { try { _airWake.Set(); } catch { } }
    void AirRunNow() {
        // The CompareExchange lets only one run proceed; a concurrent call returns at once.
        if (Interlocked.CompareExchange(ref _airBusy, 1, 0) != 0) return;
        ThreadPriority old = ThreadPriority.Normal;
        try { old = Thread.CurrentThread.Priority; Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
        try {
            // The dirty flag is cleared before work starts, so intake noted during the run
            // triggers another run.
            _airDirty = false;
            try { EnsureProductIndex(); } catch { }
            // Without a ready product index the run is abandoned and marked dirty, to retry next
            // cycle.
            if (!_prodIdxReady || _prodById == null) { _airDirty = true; return; }
            AirBackfill();
            AirRes res = AirCompute();
            if (res != null) {
                // The log and outcome steps run only on the first result of a day, going by
                // lastRun in the state file.
                bool newDay = AirStateGet("lastRun") != res.Day;
                _airRes = res;
                if (newDay) {
                    AirStateSet("lastRun", res.Day);
                    try { AirWriteLog(res); } catch { }
                    try { AirOutcomes(res.Day); } catch { }
                }
            } else _airDirty = true;
        } catch { _airDirty = true; }
        finally {
            try { Thread.CurrentThread.Priority = old; } catch { }
            Interlocked.Exchange(ref _airBusy, 0);
        }
    }
    /// <summary>
    /// Fills outL with the stored day then the live day for ymd, so it holds zero, one or two
    /// entries.
    /// </summary>
    void AirDaysOf(string ymd, Dictionary<string, InsDay> live, List<InsDay> outL) {
        outL.Clear();
        InsDay d;
        if (_insDays != null && _insDays.TryGetValue(ymd, out d)) outL.Add(d);
        if (live != null && live.TryGetValue(ymd, out d)) outL.Add(d);
    }

}

}
