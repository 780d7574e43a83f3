/*
 * Keeps the settings, per-product hand flags and recent run history for the automatic min/max
 * feature, and serves them over HTTP. Each piece persists as a tab- or JSON-text file in the store
 * directory and is loaded lazily under _amLock by AmEnsureLoadedLocked. Every save path writes the
 * file and rolls back the in-memory change on failure. HandleAutoMinMax dispatches GET reads and
 * POST changes. A background thread started by StartAutoMinMaxAgent polls AmDue and calls AmRunNow
 * once per night window while cashiers are quiet. Static helpers compute the night window and a
 * spike-resistant weekly sales rate, and wait for cashiers or the live merge queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor {
    public sealed partial class HttpHost {
        // Loads config, hand lines and run history once; a missing or broken file keeps the defaults.
        private void AmEnsureLoadedLocked() {
            if (_amLoaded) return;
            // The flag is set before reading, so a failed or partial load is not retried on later
            // calls. Each of the three blocks has its own catch, so a broken config still lets
            // hand lines and runs load.
            _amLoaded = true;
            try {
                string cf = AmCfgFile();
                if (File.Exists(cf)) {
                    string b = Encoding.UTF8.GetString(File.ReadAllBytes(cf));
                    var c = new AmCfg();
                    // "on" is read as a bare JSON token, and anything other than true means off.
                    c.On = ShopTicketSync.JsonBare(b, "on") == "true";
                    // A missing, zero or negative width falls back to the default through
                    // AmClampW, e.g. "minW":0 gives 2.
                    c.MinW = AmClampW(AmParse(ShopTicketSync.JsonBare(b, "minW"), 2), 2);
                    c.MaxW = AmClampW(AmParse(ShopTicketSync.JsonBare(b, "maxW"), 4), 4);
                    // The loader only enforces max >= min, while the "set" op requires max
                    // strictly greater than min.
                    if (c.MaxW < c.MinW) c.MaxW = c.MinW;
                    c.OnAt = ShopTicketSync.JsonStr(b, "onAt") ?? "";
                    c.LastRunAt = ShopTicketSync.JsonStr(b, "lastRunAt") ?? "";
                    c.LastTryAt = ShopTicketSync.JsonStr(b, "lastTryAt") ?? "";
                    // _amCfg is replaced only after every field parsed, so an exception keeps the
                    // previous defaults.
                    _amCfg = c;
                }
            } catch { }
            try {
                string hf = AmHandFile();
                if (File.Exists(hf)) {
                    foreach (string line in File.ReadAllLines(hf, Encoding.UTF8)) {
                        string[] t = line.Split('\t');
                        // The key is the trimmed first tab field. Blank keys and '#' lines, such
                        // as the header AmSaveHandLocked writes, are skipped. A later duplicate
                        // overwrites an earlier one, and a line without a second field gets an
                        // empty timestamp.
                        if (t.Length >= 1 && t[0].Trim().Length != 0 && !t[0].StartsWith("#", StringComparison.Ordinal))
                            _amHand[t[0].Trim()] = t.Length > 1 ? t[1] : "";
                    }
                }
            } catch { }
            try {
                string rf = AmRunsFile();
                if (File.Exists(rf)) {
                    string[] lines = File.ReadAllLines(rf, Encoding.UTF8);
                    var runs = new List<AmRun>();
                    for (int i = 0; i < lines.Length; i++) {
                        string[] t = lines[i].Split('\t');
                        // Only "R" records with at least ten fields count, so the '#' header and
                        // short lines are skipped.
                        if (t.Length < 10 || t[0] != "R") continue;
                        var r = new AmRun();
                        r.Id = t[1]; r.At = t[2];
                        r.Undone = t[3] == "1"; r.UndoneAt = t[4];
                        // A failed TryParse leaves the field at 0.
                        int.TryParse(t[5], out r.UndoneN);
                        int.TryParse(t[6], out r.UndoSkip);
                        long.TryParse(t[7], out r.Ms);
                        int.TryParse(t[8], out r.Seen);
                        int.TryParse(t[9], out r.N);
                        // A negative count means it is unknown, so it is recounted from the run
                        // file's row lines.
                        if (r.N < 0) r.N = AmCountRows(r.Id);
                        runs.Add(r);
                    }
                    // The list is swapped only after the whole file parsed, so an exception part
                    // way through leaves the old history intact.
                    _amRuns.Clear();
                    _amRuns.AddRange(runs);
                }
            } catch { }
        }

        private int AmCountRows(string id) {
            int n = 0;
            try {
                // The shared ReadWrite/Delete mode lets this read a run file that is being written
                // or pruned. A missing file returns whatever was counted, normally 0.
                using (var f = new StreamReader(new FileStream(AmRunFile(id), FileMode.Open,
                        FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8)) {
                    string line;
                    while ((line = f.ReadLine()) != null)
                        if (line.StartsWith("I\t", StringComparison.Ordinal)) n++;
                }
            } catch { }
            return n;
        }

        private static double AmClampW(double v, double dflt) {
            // NaN, zero and negatives return the caller's default. Otherwise the value is clamped
            // to 0.5..26 weeks and rounded to a half-week. Math.Round rounds ties to even, so 3.3
            // gives 3.5, 1.25 gives 1.0 and 1.75 gives 2.0.
            if (!(v > 0)) return dflt;
            if (v < 0.5) v = 0.5;
            if (v > 26) v = 26;
            return Math.Round(v * 2) / 2;
        }
        private bool AmSaveCfgLocked() {
            AmCfg c = _amCfg;
            var sb = new StringBuilder();
            // The whole config is rewritten as one small JSON object. Numbers go through AmNum and
            // strings through JsonQuote.
            sb.Append("{\"on\":").Append(c.On ? "true" : "false")
              .Append(",\"minW\":").Append(AmNum(c.MinW)).Append(",\"maxW\":").Append(AmNum(c.MaxW))
              .Append(",\"onAt\":").Append(JsonQuote(c.OnAt))
              .Append(",\"lastRunAt\":").Append(JsonQuote(c.LastRunAt))
              .Append(",\"lastTryAt\":").Append(JsonQuote(c.LastTryAt))
              .Append('}');
            try {
                Directory.CreateDirectory(StoreDir());
                // Returns false on any failure, which the "set" op uses to roll back its in-memory
                // changes.
                return WriteAtomicOk(AmCfgFile(), Encoding.UTF8.GetBytes(sb.ToString()), true);
            } catch { return false; }
        }
        private bool AmSaveHandLocked() {
            // The header starts with '#', which the loader skips.
            var sb = new StringBuilder("#TORRELOR auto-minmax hand v1\n");
            foreach (var kv in _amHand) {
                sb.Append(AmClean(kv.Key)).Append('\t').Append(AmClean(kv.Value)).Append('\n');
            }
            try {
                Directory.CreateDirectory(StoreDir());
                return WriteAtomicOk(AmHandFile(), Encoding.UTF8.GetBytes(sb.ToString()), true);
            } catch { return false; }
        }
        private bool AmSaveRunsLocked() {
            while (_amRuns.Count > 3) _amRuns.RemoveAt(0);
            var sb = new StringBuilder("#TORRELOR auto-minmax runs v2\n");
            // Matching ignores case so it agrees with Windows file names.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _amRuns.Count; i++) {
                AmRun r = _amRuns[i];
                keep.Add(Path.GetFileName(AmRunFile(r.Id)));
                sb.Append("R\t").Append(AmClean(r.Id)).Append('\t').Append(AmClean(r.At)).Append('\t')
                  .Append(r.Undone ? "1" : "0").Append('\t').Append(AmClean(r.UndoneAt)).Append('\t')
                  .Append(r.UndoneN).Append('\t').Append(r.UndoSkip).Append('\t')
                  .Append(r.Ms).Append('\t').Append(r.Seen).Append('\t').Append(r.N).Append('\n');
            }
            bool ok;
            try {
                Directory.CreateDirectory(StoreDir());
                ok = WriteAtomicOk(AmRunsFile(), Encoding.UTF8.GetBytes(sb.ToString()), true);
            } catch { ok = false; }
            // Pruning happens only after the index was written, so a failed write never deletes
            // run files that the old index on disk still lists.
            if (ok) {
                try {
                    foreach (string f in Directory.GetFiles(StoreDir(), "auto-minmax-run-*.txt"))
                        if (!keep.Contains(Path.GetFileName(f))) { try { File.Delete(f); } catch { } }
                    string[] reps = Directory.GetFiles(StoreDir(), "auto-minmax-rep-*.txt");
                    Array.Sort(reps, StringComparer.OrdinalIgnoreCase);
                    // Reports are sorted by name, and all but the last AmKeepReps are candidates
                    // for deletion. A report is spared while its matching run file (name with
                    // -rep- turned into -run-) is still kept. With 5 reports and AmKeepReps 2,
                    // indexes 0..2 are checked.
                    for (int i = 0; i + AmKeepReps < reps.Length; i++)
                        if (!keep.Contains(Path.GetFileName(reps[i]).Replace("-rep-", "-run-")))
                            { try { File.Delete(reps[i]); } catch { } }
                } catch { }
            }
            return ok;
        }
        // Table row: id \t bc \t name \t oMin \t oHas \t oMax \t nMin \t nMax \t week \t pack.
        private static void AmRowLine(StreamWriter w, AmRow r) {
            // The "I\t" marker is what AmCountRows, AmRowsJson and AmRowParse look for. The id and
            // pack are written raw, and the text fields are passed through AmClean.
            w.Write("I\t"); w.Write(r.Id); w.Write('\t');
            w.Write(AmClean(r.Bc)); w.Write('\t'); w.Write(AmClean(r.Name));
            w.Write('\t'); w.Write(AmNum(r.OMin));
            w.Write('\t'); w.Write(r.OHas ? "1" : "0"); w.Write('\t'); w.Write(AmNum(r.OMax));
            w.Write('\t'); w.Write(AmNum(r.NMin)); w.Write('\t'); w.Write(AmNum(r.NMax));
            // An invariant format with up to three decimals keeps '.' as the separator whatever
            // the machine culture.
            w.Write('\t'); w.Write(r.Week.ToString("0.###", CultureInfo.InvariantCulture)); w.Write('\t'); w.Write(r.Pack);
            w.Write('\n');
        }
        // Not an 'I' line or truncated -> null.
        private static AmRow AmRowParse(string line) {
            if (line == null || !line.StartsWith("I\t", StringComparison.Ordinal)) return null;
            string[] t = line.Split('\t');
            // Eleven fields means the marker plus the ten columns AmRowLine writes.
            if (t.Length < 11) return null;
            var r = new AmRow();
            // Unparsable integers become 0 and numeric fields fall back to 0 through AmParse.
            int.TryParse(t[1], out r.Id);
            r.Bc = t[2]; r.Name = t[3];
            r.OMin = AmParse(t[4], 0); r.OHas = t[5] == "1"; r.OMax = AmParse(t[6], 0);
            r.NMin = AmParse(t[7], 0); r.NMax = AmParse(t[8], 0);
            r.Week = AmParse(t[9], 0); int.TryParse(t[10], out r.Pack);
            return r;
        }

        // GET: op=rows|rep|spike|item, otherwise the state.  POST: set | hand | auto |
        // undo | run | spike-ok | spike-no | spike-run | useai.
        private HttpRes HandleAutoMinMax(HttpReq req, string method) {
            // A slave hub answers every op, GET or POST, with an error.
            if (HubKind() == "slave") return Json(200, "{\"ok\":false,\"error\":\"slave\"}");
            string qp = req == null ? "" : req.Path;
            if (method == "GET") {
                string op = (QueryVal(qp, "op") ?? "").Trim().ToLowerInvariant();
                // Row paging has no permission check, unlike "rep" and "spike" below.
                if (op == "rows") return Json(200, AmRowsJson(qp));
                if (op == "rep")   { if (!AmPermOk(req, false)) return Json(403, "{\"ok\":false,\"error\":\"perm\"}");
                                     return Json(200, AmRepJson(qp)); }
                if (op == "spike") { if (!AmPermOk(req, false)) return Json(403, "{\"ok\":false,\"error\":\"perm\"}");
                                     return Json(200, AmSpikeJson()); }
                // The key is resolved before _amLock is taken, so the product-index lock is never
                // acquired while _amLock is held.
                string key = op == "item" ? AmKeyOf(QueryVal(qp,"id"), QueryVal(qp,"bc")) : "";
                lock (_amLock) {
                    AmEnsureLoadedLocked();
                    if (op == "item") {
                        string handAt = "";
                        bool have = key.Length>0 && _amHand.TryGetValue(key, out handAt);
                        // TryGetValue sets handAt to null on a miss, so it is reset for JsonQuote.
                        if(!have) handAt="";
                        return Json(200, "{\"ok\":true,\"on\":"+(_amCfg.On?"true":"false")
                            +",\"id\":"+JsonQuote(key)+",\"hand\":"+(have?"true":"false")
                            +",\"handAt\":"+JsonQuote(handAt)+"}");
                    }
                    return Json(200, AmStateJsonLocked());
                }
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");
            string b = BodyText(req == null ? null : req.Body);
            // The body must be 2 to 65536 characters. Anything else is rejected before any op is
            // read.
            if (b.Length < 2 || b.Length > 65536) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
            string o = (ShopTicketSync.JsonStr(b, "op") ?? "").Trim().ToLowerInvariant();
            // These ops and the spike decisions need the higher permission level, reported as
            // "owner". "useai" needs only the lower level.
            if (o == "set" || o == "undo" || o == "run") { if (!AmPermOk(req, true)) return Json(403, "{\"ok\":false,\"error\":\"owner\"}"); }
            if (o == "spike-ok" || o == "spike-no" || o == "spike-run") {
                if (!AmPermOk(req, true)) return Json(403, "{\"ok\":false,\"error\":\"owner\"}");
                if (o == "spike-run") {
                    return Json(200, "{\"ok\":true,\"result\":" + JsonQuote(AmSpikeCheck()) + "}");
                }
                return AmSpikeJudge(req, b, o == "spike-ok");
            }
            if (o == "useai") { if (!AmPermOk(req, false)) return Json(403, "{\"ok\":false,\"error\":\"perm\"}");
                                return AmUseAi(req, b); }
            if (o == "set") {
                lock (_amLock) {
                    AmEnsureLoadedLocked();
                    AmCfg c = _amCfg;
                    bool wasOn = c.On;
                    double oldMin = c.MinW, oldMax = c.MaxW;
                    string oldAt = c.OnAt;              // set ONLY on OFF->ON below - a failed write must roll it back too
                    string s1 = ShopTicketSync.JsonBare(b, "minW"), s2 = ShopTicketSync.JsonBare(b, "maxW");
                    // An absent field keeps the current value. An unusable one also keeps it,
                    // because the current value is both the parse and the clamp default.
                    double wMin = s1.Length>0 ? AmClampW(AmParse(s1,c.MinW), c.MinW) : c.MinW;
                    double wMax = s2.Length>0 ? AmClampW(AmParse(s2,c.MaxW), c.MaxW) : c.MaxW;
                    // Equal widths are rejected too. Nothing has been modified yet, so no rollback
                    // is needed.
                    if (wMax <= wMin) return Json(200, "{\"ok\":false,\"error\":\"order\"}");
                    string onS = ShopTicketSync.JsonBare(b, "on");
                    // Any other "on" text, or none, leaves the flag as it was.
                    if (onS == "true" || onS == "1") c.On = true;
                    else if (onS == "false" || onS == "0") c.On = false;
                    c.MinW = wMin; c.MaxW = wMax;
                    if (c.On && !wasOn) c.OnAt = AmNow();
                    // On a failed write every touched field is restored, so memory keeps matching
                    // the file.
                    if (!AmSaveCfgLocked()) {
                        c.On = wasOn; c.MinW = oldMin; c.MaxW = oldMax; c.OnAt = oldAt;
                        return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                    }
                    // HaiAmKick runs only after a successful save that switched the feature from
                    // off to on.
                    if (c.On && !wasOn) HaiAmKick();
                    return Json(200, AmStateJsonLocked());
                }
            }
            if (o == "hand" || o == "auto") {
                // The id is read as a bare token with quotes stripped, so numeric and quoted ids
                // both work. The barcode is read as a string.
                string id = ShopTicketSync.JsonBare(b, "id").Trim().Trim('"'), bc = (ShopTicketSync.JsonStr(b, "barcode") ?? "").Trim();
                string key = AmKeyOf(id, bc);
                if (key.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"product\"}");
                lock (_amLock) {
                    AmEnsureLoadedLocked();
                    bool changed = false;
                    string oldAt;
                    // The old timestamp is kept so a failed "auto" removal can be put back as it
                    // was.
                    if (!_amHand.TryGetValue(key, out oldAt)) oldAt = "";
                    if (o == "hand") {
                        // Marking an already-hand product keeps its original timestamp and skips
                        // the file write.
                        if (!_amHand.ContainsKey(key)) { _amHand[key] = AmNow(); changed = true; }
                    } else {
                        changed = _amHand.Remove(key);
                    }
                    // The file is written only when the set changed. On failure the single change
                    // is reversed.
                    if (changed && !AmSaveHandLocked()) {
                        if (o == "hand") _amHand.Remove(key); else _amHand[key] = oldAt;
                        return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                    }
                    bool has = _amHand.ContainsKey(key);
                    // The note is logged only when a product actually left hand mode.
                    if (changed && o == "auto") KbNoteAi("minmax", "ok", bc, req);
                    return Json(200, "{\"ok\":true,\"on\":" + (_amCfg.On ? "true" : "false")
                        + ",\"id\":" + JsonQuote(key) + ",\"hand\":" + (has ? "true" : "false")
                        + ",\"handAt\":" + JsonQuote(has ? _amHand[key] : "")
                        + ",\"handN\":" + _amHand.Count + "}");
                }
            }
            if (o == "undo") {
                string runId = (ShopTicketSync.JsonStr(b, "run") ?? "").Trim();
                // An empty string means the undo started, and any other text is the error returned
                // to the client.
                string err = AmUndoStart(runId);
                if (err.Length > 0) return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(err) + "}");
                KbNoteAi("minmax", "undo", "", req);
                lock (_amLock) { return Json(200, AmStateJsonLocked()); }
            }
            if (o == "run") {
                // The manual run executes outside _amLock, and the lock is taken afterwards only
                // to read the resulting state.
                string res = AmRunNow(true);
                lock (_amLock) {
                    string st = AmStateJsonLocked();        // "{...state...}" -> "{result:...,...}"
                    // Dropping the state's first brace splices "result" in as the first member,
                    // e.g. {"ok":true,...} becomes {"result":"...","ok":true,...}.
                    return Json(200, "{\"result\":" + JsonQuote(res) + "," + st.Substring(1));
                }
            }
            return Json(200, "{\"ok\":false,\"error\":\"op\"}");
        }

        // Prefers the live, not-gone product found by barcode, then by id; falls back to the raw id.
        private string AmKeyOf(string idRaw, string bc) {
            idRaw = (idRaw ?? "").Trim().Trim('"'); bc = (bc ?? "").Trim();
            // "0" counts as no id.
            if (idRaw == "0") idRaw = "";
            // If the index cannot be built, lookups are skipped and the raw id is returned.
            try { EnsureProductIndex(); } catch { }
            if (_prodIdxReady) lock (_prodIdxLock) {
                ProdLite p = null;
                // The barcode is tried first, with the id passed along to the lookup.
                if (bc.Length>0) p = FindProdLiteLocked(bc, idRaw);
                // A barcode miss or a gone product falls back to lookup by id.
                if (p == null || p.Gone) { if (idRaw.Length>0 && _prodById != null) _prodById.TryGetValue(idRaw, out p); }
                // Only a live product with a positive id replaces the input. A gone match leaves
                // the trimmed raw id.
                if (p != null && !p.Gone && p.Id>0) return p.Id.ToString(CultureInfo.InvariantCulture);
            }
            return idRaw;
        }

        // The next night window the idle thread will target: right now if tonight's
        // run is still pending, otherwise the 22:00 of the upcoming night.
        private string AmNextAt() {
            AmCfg c = _amCfg;
            if (!c.On) return "";
            DateTime last, now = AmClock();
            // A last run inside the current window, from AmNightStart(now) to at most a day ahead,
            // means tonight is done, so the next target is the following night's start. At 23:30
            // or 03:00 after a run at 22:40 of the same night, the answer is the next day at
            // AmNightH.
            if (c.LastRunAt.Length>0 && DateTime.TryParseExact(c.LastRunAt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out last) && last >= AmNightStart(now) && last <= now.AddDays(1)) return AmNightStart(now).AddDays(1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return AmNow();       // now: tonight's job is still pending
        }

        // Called under _amLock.
        private string AmStateJsonLocked() {
            AmCfg c = _amCfg;
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"on\":").Append(c.On ? "true" : "false")
              .Append(",\"minW\":").Append(AmNum(c.MinW))
              .Append(",\"maxW\":").Append(AmNum(c.MaxW))
              .Append(",\"onAt\":").Append(JsonQuote(c.OnAt))
              .Append(",\"lastRunAt\":").Append(JsonQuote(c.LastRunAt))
              .Append(",\"nextAt\":").Append(JsonQuote(AmNextAt()))
              .Append(",\"running\":").Append(_amBusy != 0 ? "true" : "false")
              .Append(",\"state\":").Append(JsonQuote(_amState ?? ""))
              .Append(",\"handN\":").Append(_amHand.Count)
              .Append(",\"every\":\"day\"")
              .Append(",\"nightH\":").Append(AmNightH)
              .Append(",\"dayH\":").Append(7)
              .Append(",\"spikeN\":").Append(AmSpikeOpenN())
              .Append(",\"aiOn\":").Append((HubKind() == "slave" ? HaiGetSet().On : HaiGetSet().Active) ? "true" : "false");
            AmRun last = _amRuns.Count > 0 ? _amRuns[_amRuns.Count - 1] : null;
            if (last != null) {
                sb.Append(",\"last\":{\"id\":").Append(JsonQuote(last.Id))
                  .Append(",\"at\":").Append(JsonQuote(last.At))
                  .Append(",\"n\":").Append(last.N < 0 ? 0 : last.N)
                  .Append(",\"seen\":").Append(last.Seen)
                  .Append(",\"ms\":").Append(last.Ms)
                  .Append(",\"undone\":").Append(last.Undone ? "true" : "false")
                  .Append(",\"undoneAt\":").Append(JsonQuote(last.UndoneAt))
                  .Append(",\"undoneN\":").Append(last.UndoneN)
                  .Append(",\"undoSkip\":").Append(last.UndoSkip)
                  .Append('}');
            }
            sb.Append('}');
            return sb.ToString();
        }

        // Paged table rows for the latest run: {"run":"...","at":"...",
        // "undone":...,"total":n,"off":o,"rows":[{...} ...]}.  The run file is
        // streamed outside _amLock.
        private string AmRowsJson(string qp) {
            AmRun last;
            lock (_amLock) {
                AmEnsureLoadedLocked();
                // Only the latest run is captured under the lock. The file itself is streamed
                // afterwards.
                last = _amRuns.Count > 0 ? _amRuns[_amRuns.Count - 1] : null;
            }
            int off = InsInt(QueryVal(qp, "off"), 0, 0, int.MaxValue);
            // The offset is at least 0 and the page size defaults to 100, within 1..2000.
            int n = InsInt(QueryVal(qp, "n"), 100, 1, 2000);
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true");
            if (last == null) { sb.Append(",\"total\":0,\"rows\":[]}"); return sb.ToString(); }
            sb.Append(",\"run\":").Append(JsonQuote(last.Id))
              .Append(",\"at\":").Append(JsonQuote(last.At))
              .Append(",\"undone\":").Append(last.Undone ? "true" : "false")
              .Append(",\"total\":").Append(last.N<0 ? 0 : last.N)
              .Append(",\"off\":").Append(off)
              .Append(",\"rows\":[");
            int seen = 0, sent = 0;
            try {
                using (var f = new StreamReader(new FileStream(AmRunFile(last.Id), FileMode.Open,
                        FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8)) {
                    string line;
                    while (sent < n && (line = f.ReadLine()) != null) {
                        if (!line.StartsWith("I\t", StringComparison.Ordinal)) continue;
                        // The offset counts row lines, including any that later fail to parse, so
                        // pages are aligned to lines in the file.
                        if (seen++ < off) continue;
                        AmRow r = AmRowParse(line);
                        if (r == null) continue;
                        // A comma goes before every row except the first one sent.
                        if (sent++ > 0) sb.Append(',');
                        sb.Append("{\"id\":").Append(r.Id)
                          .Append(",\"bc\":").Append(JsonQuote(r.Bc))
                          .Append(",\"name\":").Append(JsonQuote(r.Name))
                          .Append(",\"oMin\":").Append(AmNum(r.OMin))
                          .Append(",\"oMax\":").Append(r.OHas ? AmNum(r.OMax) : "null")
                          .Append(",\"nMin\":").Append(AmNum(r.NMin))
                          .Append(",\"nMax\":").Append(AmNum(r.NMax))
                          .Append(",\"week\":").Append(r.Week.ToString("0.##", CultureInfo.InvariantCulture));
                        // The pack size is included only when it is greater than 1.
                        if (r.Pack > 1) sb.Append(",\"pack\":").Append(r.Pack);
                        sb.Append('}');
                    }
                }
            } catch { /* file being pruned/removed concurrently - short read is fine */ }
            sb.Append("]}");
            return sb.ToString();
        }

        private void StartAutoMinMaxAgent() {
            // The background flag keeps the thread from holding the process open, and its priority
            // is below normal.
            new Thread(AmLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "TORRELOR-AUTO-MINMAX" }.Start();
        }

        // Waits 2 minutes after start, then checks every 5 minutes (or when woken).
        private void AmLoop() {
            // A _amWake signal can end either wait early.
            _amWake.WaitOne(120000);
            while (_running) {
                try {
                    // A run starts only once the hub role is known and is not slave, a run is due,
                    // and the cashier has been quiet for at least AmQuietTicks. Exceptions are
                    // swallowed so the loop keeps polling.
                    if (_roleKnown && HubKind() != "slave" && AmDue() && CashierQuietTicks() >= AmQuietTicks)
                        AmRunNow(false);
                } catch { }
                _amWake.WaitOne(300000);
            }
        }

        // Due when on, not tried within the last hour, and not yet run this night.
        private bool AmDue() {
            lock (_amLock) {
                AmEnsureLoadedLocked();
                AmCfg c = _amCfg;
                if (!c.On) return false;
                DateTime now = AmClock(), t;
                // Any try within the last hour blocks another, whether or not it ran. An
                // unparsable LastTryAt is ignored.
                if (c.LastTryAt.Length > 0 && DateTime.TryParseExact(c.LastTryAt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t) && now - t < TimeSpan.FromHours(1)) return false;
                if (c.LastRunAt.Length == 0) return true;
                // A missing or unparsable last-run stamp counts as due.
                if (!DateTime.TryParseExact(c.LastRunAt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return true;
                // The job is due if the last run is before this night's start, or more than a day
                // in the future. With a run at 22:30 the previous night, 23:00 tonight is due
                // again.
                return t < AmNightStart(now) || t > now.AddDays(1);
            }
        }

        private static DateTime AmNightStart(DateTime now) {
            // Before AmNightH, the current night began on the previous calendar day, so at 03:00
            // this returns yesterday at AmNightH.
            DateTime d = now.Hour >= AmNightH ? now.Date : now.Date.AddDays(-1);
            return d.AddHours(AmNightH);
        }

        private static bool AmIsNight(DateTime now) {
            // The window wraps midnight: from AmNightH through the last hour before 07:00.
            return now.Hour >= AmNightH || now.Hour < 7;
        }

        private static DateTime AmEndDay(DateTime now) {
            // Before AmNightH the last complete day is yesterday. From AmNightH on it is today.
            if (now.Hour < AmNightH) return now.Date.AddDays(-1);
            return now.Date;
        }

        // Weekly rate from daily sales with spikes capped twice: first at
        // max(3x mean, mean+5), then again against the capped mean.
        internal static double AmRobustWeek(float[] days, int spanDays, double net) {
            // No net sales or no span gives 0.
            if (!(net > 0) || spanDays <= 0) return 0;
            // Without daily data the rate is a plain average, e.g. net 30 over 14 days gives 15
            // per week.
            if (days == null || days.Length == 0) return net / (spanDays / 7d);
            // Only the last spanDays entries are used, but averages still divide by spanDays even
            // if fewer days exist.
            int from = Math.Max(0, days.Length - spanDays);
            double mean = net / spanDays;
            // Example with spanDays 7, net 21 and days [1,1,1,1,1,1,15]. The mean is 3 and the cap
            // is max(9,8)=9, so the sum is 15.
            double cap = Math.Max(3 * mean, mean + 5);
            double sum = 0;
            for (int i = from; i < days.Length; i++) sum += Math.Min((double)days[i], cap);
            // All-zero days keep the original mean. In the example mean2 is 15/7≈2.14, cap2 is
            // max(6.43,7.14)=7.14, and the weekly rate is about 13.14.
            double mean2 = sum > 0 ? sum / spanDays : mean;
            double cap2 = Math.Max(3 * mean2, mean2 + 5);
            double sum2 = 0;
            for (int i = from; i < days.Length; i++) sum2 += Math.Min((double)days[i], cap2);
            if (!(sum2 > 0)) return 0;
            return sum2 / (spanDays / 7d);
        }

        // Lets a busy cashier go first, for at most 10 minutes.
        private static void AmYield() {
            // 6,000,000,000 ticks of 100 ns is 600 seconds. The cashier check is polled every 200
            // ms until the deadline.
            Thread.Sleep(1);
            long until = DateTime.UtcNow.Ticks + 6000000000L;
            while (YunAllCashierBusy() && DateTime.UtcNow.Ticks < until) Thread.Sleep(200);
        }

        // Starts a live merge and waits up to 10 minutes for the queue to settle.
        private void AmMergeAndWait() {
            // A failure to schedule the merge is ignored, and the wait still runs.
            try { ScheduleLiveMerge(true); } catch { }
            long until = DateTime.UtcNow.Ticks + 6000000000L;
            while (DateTime.UtcNow.Ticks < until) {
                // Polls every SlvImgGapMs, reading the queue size and busy flag under _liveLock.
                Thread.Sleep(SlvImgGapMs);
                int pending, busy;
                lock (_liveLock) {
                    pending = _liveProducts.Count;
                    busy = _liveMergeBusy;
                }
                if (pending == 0) break;
                // Fewer than 1000 pending with no merge in progress also counts as settled. After
                // 10 minutes the method returns regardless.
                if (pending < 1000 && busy == 0) return;
            }
        }
    }
}
