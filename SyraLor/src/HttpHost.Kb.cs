/*
 * Collects knowledge-base events from HTTP requests and internal hooks, queues them in memory and
 * persists them on a background thread. KbEnqueue adds each event to the shared _kbPending list
 * and starts one worker thread. KbLoop wakes periodically and calls KbFlushNow when the cashier
 * has been quiet, the oldest pending event is old enough, or the queue is large. A flush resolves
 * deferred events, applies journaled ones to the in-memory maps under _kbLock, appends JSON lines
 * to the journal, fix and outbox files under _kbFileLock, compacts the journal into a snapshot
 * once it grows, and runs an upload tick. HandleKb serves recording, suggestions, stats, flushing
 * and owner-gated summary, list and delete over HTTP, and the lookup helpers read the same maps.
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
        /// Queues one event for the next flush. When the queue already holds KbMaxPending entries,
        /// the event is dropped without any signal to the caller. An existing "at" timestamp is
        /// kept, so a caller can supply its own time.
        /// </summary>
        private void KbEnqueue(Dictionary<string, object> ev)
        {
            if (ev == null) return;
            lock (_kbPending)
            {
                if (_kbPending.Count >= KbMaxPending) return;
                if (!ev.ContainsKey("at")) ev["at"] = KbNowIso();
                // Marks when the queue turned non-empty. KbLoop uses this to flush once the oldest
                // pending event has waited long enough, even while the cashier stays busy.
                if (_kbPending.Count == 0) _kbPendingSince = DateTime.UtcNow.Ticks;
                _kbPending.Add(ev);
            }
            // Called after the lock is released, so thread creation never happens while _kbPending
            // is held.
            KbStartWorker();
        }

        /// <summary>
        /// Starts the single worker thread at most once, using a check, a lock and a second check.
        /// A background thread does not keep the process alive, and lowest priority keeps it behind
        /// the request-handling work.
        /// </summary>
        private void KbStartWorker()
        {
            if (_kbThread != null) return;
            lock (_kbThreadGate)
            {
                if (_kbThread != null) return;
                Thread t = new Thread(KbLoop);
                t.IsBackground = true;
                t.Priority = ThreadPriority.Lowest;
                t.Name = "TORRELOR-KB";
                _kbThread = t;
                t.Start();
            }
        }

        /// <summary>
        /// Turns tab-separated rows into deferred "brandset" events, reading only the first 5000
        /// lines. Column 0 is the id, column 2 the barcode and column 3 the brand. For example,
        /// "17\tx\t690\tAcme" yields id "17", bc "690", brand "Acme". Rows with fewer than four
        /// columns or a blank brand are skipped. The product lookup waits until flush time, in
        /// KbResolveBrand.
        /// </summary>
        private void KbNoteBrandSet(string[] lines)
        {
            if (lines == null) return;
            for (int i = 0; i < lines.Length && i < 5000; i++)
            {
                string ln = lines[i].TrimEnd('\r');
                string[] cols = ln.Split(new char[] { '\t' });
                if (cols.Length < 4) continue;
                string brand = cols[3].Trim();
                if (brand.Length == 0) continue;
                Dictionary<string, object> m = new Dictionary<string, object>(StringComparer.Ordinal);
                m["t"] = "brandset";
                m["id"] = cols[0].Trim();
                m["bc"] = cols[2].Trim();
                m["brand"] = KbStr(brand, ProdCodeMaxLen);
                KbEnqueue(m);
            }
        }

        /// <summary>
        /// Records a supplier's column map parsed from JSON text. The "from" value, cut to 12
        /// chars, becomes the kind, defaulting to "excel". KbCleanEvent may reject the event (for
        /// example, an empty map), and KbEnqueue ignores the resulting null. Any parse error is
        /// swallowed, so a bad map never disturbs the caller.
        /// </summary>
        private void KbNoteColmap(string sup, string text)
        {
            try
            {
                Dictionary<string, object> st = MiniJson.Parse(text) as Dictionary<string, object>;
                if (st == null) return;
                Dictionary<string, object> m2 = new Dictionary<string, object>(StringComparer.Ordinal);
                m2["t"] = "colmap";
                m2["sup"] = sup;
                m2["map"] = MiniJson.Get(st, "map");
                string k = KbStr(MiniJson.Get(st, "from"), 12);
                m2["kind"] = k.Length > 0 ? k : "excel";
                m2["src"] = "excel-colmap";
                KbEnqueue(KbCleanEvent(m2));
            }
            catch { }
        }

        /// <summary>
        /// Returns the stored map for a supplier as a JSON fragment flagged with "kb":true, or null
        /// when there is no entry or its map is empty. The HTTP colmap action turns null into
        /// "entry":null.
        /// </summary>
        private string KbColmapEntryJson(string sup)
        {
            KbEnsureLoaded();
            KbColmap e;
            lock (_kbLock)
            {
                if (!_kbColmap.TryGetValue(sup, out e) || e.Map.Count == 0) return null;
                return "{\"map\":" + KbJson(e.Map) + ",\"at\":" + JsonQuote(e.At) + ",\"kb\":true}";
            }
        }

        /// <summary>
        /// Normalises an untrusted event into a new dictionary holding only the keys allowed for
        /// its kind. Each value is converted to a string and truncated: name, from and to to 200
        /// chars, all other keys to ProdCodeMaxLen, and u and eid to 64. Empty values are omitted.
        /// Kinds not listed explicitly fall to the last branch, which keeps only sup, kind and src.
        /// Returns null when the kind is not in KbKinds or a kind-specific rule fails.
        /// </summary>
        private static Dictionary<string, object> KbCleanEvent(Dictionary<string, object> raw)
        {
            if (raw == null) return null;
            string t = KbStr(MiniJson.Get(raw, "t"), 12);
            if (Array.IndexOf(KbKinds, t) < 0) return null;
            Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
            o["t"] = t;
            string[] keys;
            if (t == "cat" || t == "uncat") keys = new string[]{ "bc", "name", "sup", "c1", "c2", "src" };
            else if (t == "zh" || t == "unzh") keys = new string[]{ "bc", "name", "zh", "src" };
            else if (t == "brand") keys = new string[]{ "bc", "name", "kw", "brand", "src" };
            else if (t == "fix") keys = new string[]{ "bc", "sup", "col", "kind", "from", "to", "src" };
            else if (t == "ai") keys = new string[]{ "bc", "name", "k", "act", "c1", "c2", "ac1", "ac2", "src" };
            else if (t == "mm") keys = new string[]{ "id", "bc", "name", "omin", "omax", "nmin", "nmax", "src" };
            else keys = new string[]{ "sup", "kind", "src" };
            foreach (string k in keys)
            {
                // The caps apply before the validity checks below, so those checks see the
                // truncated values.
                int cap = k == "name" || k == "from" || k == "to" ? 200 : ProdCodeMaxLen;
                string v = KbStr(MiniJson.Get(raw, k), cap);
                if (v.Length > 0) o[k] = v;
            }
            string dv = KbStr(MiniJson.Get(raw, "u"), 64), by = KbStr(MiniJson.Get(raw, "eid"), 64);
            if (dv.Length > 0) o["u"] = dv;
            if (by.Length > 0) o["eid"] = by;
            // An ai event survives only if both its k and act values are in the fixed KbAiK and
            // KbAiAct lists.
            if (t == "ai")
            {
                if (Array.IndexOf(KbAiK, MiniJson.Str(o, "k")) < 0 || Array.IndexOf(KbAiAct, MiniJson.Str(o, "act")) < 0) return null;
            }
            if (t == "mm" && MiniJson.Str(o, "bc").Length == 0 && MiniJson.Str(o, "id").Length == 0) return null;
            if (t == "colmap")
            {
                Dictionary<string, object> km = KbCleanMap(MiniJson.Get(raw, "map"));
                if (km.Count == 0) return null;
                o["map"] = km;
            }
            // Any string value containing U+FFFD, the Unicode replacement character left by
            // mis-decoded text, rejects the whole event. The map value is not a string, so this
            // check skips it.
            foreach (KeyValuePair<string, object> p in o)
            {
                string s = p.Value as string;
                if (s != null && s.IndexOf('\uFFFD') >= 0) return null;
            }
            if (t == "cat" && KbUnassigned(MiniJson.Str(o, "c1"))) return null;
            if (t == "zh")
            {
                if (MiniJson.Str(o, "zh").Length == 0 || (MiniJson.Str(o, "name").Length == 0 && MiniJson.Str(o, "bc").Length == 0)) return null;
            }
            // A fix whose from equals to changes nothing, and this includes the case where both
            // are empty, so such events are dropped.
            if (t == "fix" && MiniJson.Str(o, "from") == MiniJson.Str(o, "to")) return null;
            if (t == "brand")
            {
                if (MiniJson.Str(o, "brand").Length == 0 || MiniJson.Str(o, "kw").Length == 0) return null;
            }
            // These kinds need at least a barcode or a name to key on. Without either, the event
            // could not be stored.
            if (t == "cat" || t == "uncat" || t == "unzh")
            {
                if (MiniJson.Str(o, "bc").Length == 0 && MiniJson.Str(o, "name").Length == 0) return null;
            }
            return o;
        }

        /// <summary>
        /// Worker loop that never exits, because each iteration swallows its own exceptions. It
        /// sleeps QxWaitFirstMs, reads the queue size and start time under the queue lock, and
        /// flushes only when a trigger fires.
        /// </summary>
        private void KbLoop()
        {
            while (true)
            {
                try { Thread.Sleep(QxWaitFirstMs); } catch { }
                try
                {
                    int n;
                    long since;
                    lock (_kbPending)
                    {
                        n = _kbPending.Count;
                        since = _kbPendingSince;
                    }
                    if (n == 0) continue;
                    long quiet = CashierQuietTicks();
                    // Three triggers: the cashier has been idle for KbQuietTicks, or the oldest
                    // pending event is at least 1,200,000,000 ticks of 100 ns old, or 2000 or more
                    // events are waiting.
                    bool go = quiet >= KbQuietTicks
                        || DateTime.UtcNow.Ticks - since >= 1200000000L   // 2 分钟
                        || n >= 2000;
                    if (!go) continue;
                    KbFlushNow();
                }
                catch { }
            }
        }

        /// <summary>
        /// Drains and persists the queue. _kbFlushGate keeps the worker and the HTTP "flush" action
        /// from running two flushes at once. The order of steps matters: product lookups run before
        /// _kbLock is taken, in-memory apply and serialisation run under _kbLock, and file writes
        /// run afterwards under _kbFileLock.
        /// </summary>
        private void KbFlushNow()
        {
            lock (_kbFlushGate)
            {
                List<Dictionary<string, object>> batch;
                lock (_kbPending)
                {
                    if (_kbPending.Count == 0) return;
                    // The queue is copied and cleared in one step, so new events can be enqueued
                    // while this batch is resolved and written.
                    batch = new List<Dictionary<string, object>>(_kbPending);
                    _kbPending.Clear();
                }
                KbEnsureLoaded();
                // Deferred kinds are completed here. A brandset becomes a brand event or null. An
                // mm event, or an ai event without a name, goes through KbResolveItem. An uncat
                // event with a barcode but no name gets the product name, and if the lookup fails
                // the event is kept as it is.
                for (int i = 0; i < batch.Count; i++)
                {
                    string t = MiniJson.Str(batch[i], "t");
                    if (t == "brandset")
                    {
                        batch[i] = KbResolveBrand(batch[i]);
                    }
                    else if (t == "mm" || (t == "ai" && MiniJson.Str(batch[i], "name").Length == 0))
                    {
                        batch[i] = KbResolveItem(batch[i]);
                    }
                    else if (t == "uncat" && MiniJson.Str(batch[i], "name").Length == 0 && MiniJson.Str(batch[i], "bc").Length > 0)
                    {
                        try
                        {
                            ProdLite p = FindProdLite(MiniJson.Str(batch[i], "bc"), "");
                            if (p != null) batch[i]["name"] = KbStr(AcName(p), 200);
                        }
                        catch { }
                    }
                }
                KbConfig cfg = KbGetConfig();
                string anon = cfg.Collect ? KbAnonId() : "";
                StringBuilder journal = new StringBuilder();
                StringBuilder fixes = new StringBuilder();
                StringBuilder outbox = new StringBuilder();
                int nJournal = 0, nFix = 0, nOutbox = 0;
                lock (_kbLock)
                {
                    for (int i = 0; i < batch.Count; i++)
                    {
                        Dictionary<string, object> ev = batch[i];
                        if (ev == null) continue;
                        string t = MiniJson.Str(ev, "t");
                        // ai and mm events are never applied or journaled; they can only reach the
                        // outbox. Fix events go to their own file and raise _kbFixLastAt to the
                        // ordinally greatest "at" seen.
                        if (t != "ai" && t != "mm")
                        {
                            if (t == "fix")
                            {
                                fixes.Append(KbJson(ev)).Append('\n');
                                nFix++;
                                string at = MiniJson.Str(ev, "at");
                                if (string.CompareOrdinal(at, _kbFixLastAt) > 0) _kbFixLastAt = at;
                            }
                            else
                            {
                                // Each journaled event gets the next sequence number as "s". The
                                // number is attached only while the event is applied and written
                                // to the journal line, then removed again.
                                _kbSeq++;
                                ev["s"] = _kbSeq;
                                KbApplyLocked(ev);
                                journal.Append(KbJson(ev)).Append('\n');
                                nJournal++;
                                ev.Remove("s");
                            }
                        }
                        if (cfg.Collect)
                        {
                            Dictionary<string, object> rec = KbAnonRecord(ev, anon);
                            if (rec != null)
                            {
                                outbox.Append(KbJson(rec)).Append('\n');
                                nOutbox++;
                            }
                        }
                    }
                }
                lock (_kbFileLock)
                {
                    // A counter grows only when its append succeeds. After a failed write, the
                    // counters keep matching what is actually on disk.
                    if (nJournal > 0 && KbAppend(KbJournalFile(), journal.ToString())) _kbJournalLines += nJournal;
                    if (nFix > 0 && KbAppend(KbFixFile(), fixes.ToString())) _kbFixN += nFix;
                    if (nOutbox > 0)
                    {
                        // The outbox is rotated before the append, so the new lines go to a fresh
                        // file once the old one has reached KbOutboxMax.
                        KbRotateOutbox();
                        if (KbAppend(KbOutboxFile(), outbox.ToString())) _kbOutboxN += nOutbox;
                    }
                    // Compaction runs with _kbFileLock still held, so no journal append can land
                    // between the snapshot write and the truncation of the journal.
                    if (_kbJournalLines >= KbCompactLines) KbCompactLocked();
                }
                try { KbUploadTick(cfg); } catch { }
            }
        }

        /// <summary>
        /// Turns a brandset event into a brand event by finding which token sequence of the brand
        /// appears inside the product name. Candidates are the brand's own tokens first, then the
        /// tokens of each known brand whose Name equals the brand exactly. The first candidate
        /// found as a contiguous run wins. For example, name tokens [x, y, z] and candidate [y, z]
        /// match at position 1, giving kw "y z". Returns null when there is no product, no match or
        /// an exception, and the flush then skips that entry.
        /// </summary>
        private Dictionary<string, object> KbResolveBrand(Dictionary<string, object> ev)
        {
            try
            {
                string brand = MiniJson.Str(ev, "brand");
                ProdLite p = FindProdLite(MiniJson.Str(ev, "bc"), MiniJson.Str(ev, "id"));
                if (p == null) return null;
                string name = AcName(p);
                List<string> toks = AcRawTokens(name);
                string kw = "";
                List<string[]> cands = new List<string[]>();
                cands.Add(AcRawTokens(brand).ToArray());
                List<AcBrand> brands = AcGetBrands();
                for (int i = 0; i < brands.Count; i++)
                {
                    if (brands[i].Name == brand) cands.Add(brands[i].Toks);
                }
                for (int i = 0; i < cands.Count && kw.Length == 0; i++)
                {
                    string[] c = cands[i];
                    if (c.Length == 0) continue;
                    for (int s = 0; s + c.Length <= toks.Count; s++)
                    {
                        bool hit = true;
                        for (int j = 0; j < c.Length; j++)
                        {
                            if (toks[s + j] != c[j]) { hit = false; break; }
                        }
                        if (hit)
                        {
                            kw = string.Join(" ", c);
                            break;
                        }
                    }
                }
                if (kw.Length == 0) return null;
                Dictionary<string, object> m = new Dictionary<string, object>(StringComparer.Ordinal);
                m["t"] = "brand";
                m["kw"] = kw;
                m["brand"] = brand;
                m["bc"] = p.Barcode ?? "";
                m["name"] = KbStr(name, 200);
                m["src"] = "autocls";
                m["at"] = MiniJson.Str(ev, "at");
                return m;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the outbox record for one event: a format version, the anonymous shop id, the app
        /// version, the time and the kind. Each kind copies a narrower list of keys; for example,
        /// cat and fix never copy sup. For colmap, fix and cat, the supplier is sent only as the
        /// KbSupHash value in supH. Returns null for any kind not listed here.
        /// </summary>
        private Dictionary<string, object> KbAnonRecord(Dictionary<string, object> ev, string anon)
        {
            if (ev == null) return null;
            string t = MiniJson.Str(ev, "t");
            Dictionary<string, object> r = new Dictionary<string, object>(StringComparer.Ordinal);
            r["v"] = 1;
            r["shop"] = anon;
            r["ver"] = "3.9.558.73";
            r["at"] = MiniJson.Str(ev, "at");
            r["t"] = t;
            string[] keys;
            if (t == "cat" || t == "uncat") keys = new string[]{ "bc", "name", "c1", "c2", "src" };
            else if (t == "zh" || t == "unzh") keys = new string[]{ "bc", "name", "zh", "src" };
            else if (t == "brand") keys = new string[]{ "bc", "name", "kw", "brand", "src" };
            else if (t == "fix") keys = new string[]{ "bc", "col", "kind", "from", "to", "src" };
            else if (t == "colmap") keys = new string[]{ "kind" };
            else if (t == "ai") keys = new string[]{ "bc", "name", "k", "act", "c1", "c2", "ac1", "ac2", "src" };
            else if (t == "mm") keys = new string[]{ "bc", "name", "c1", "c2", "omin", "omax", "nmin", "nmax", "week", "pack", "wmin", "wmax", "src" };
            else return null;
            string dv = MiniJson.Str(ev, "dv"), by = MiniJson.Str(ev, "by");
            if (dv.Length > 0) r["dv"] = dv;
            if (by.Length > 0) r["by"] = by;
            foreach (string k in keys)
            {
                string v = MiniJson.Str(ev, k);
                if (v.Length > 0) r[k] = v;
            }
            if (t == "colmap") r["map"] = MiniJson.Get(ev, "map");
            string sup = MiniJson.Str(ev, "sup");
            if (sup.Length > 0 && (t == "colmap" || t == "fix" || t == "cat")) r["supH"] = KbSupHash(sup);
            return r;
        }

        /// <summary>
        /// Appends UTF-8 text, creating the directory first if needed. Flush(true) asks the OS to
        /// write the data through to disk before returning. FileShare.Read lets readers open the
        /// file during the write. Returns false on any I/O error rather than throwing.
        /// </summary>
        private bool KbAppend(string path, string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] b = Encoding.UTF8.GetBytes(text);
                using (FileStream s = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    s.Write(b, 0, b.Length);
                    s.Flush(true);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Once the outbox reaches KbOutboxMax bytes, it replaces outbox.1.jsonl, so only one older
        /// generation is kept. If the rotation fails, the error is ignored and later appends keep
        /// growing the current file.
        /// </summary>
        private void KbRotateOutbox()
        {
            try
            {
                string ob = KbOutboxFile();
                FileInfo fi = new FileInfo(ob);
                if (!fi.Exists || fi.Length < KbOutboxMax) return;
                string old = Path.Combine(KbDir(), "outbox.1.jsonl");
                if (File.Exists(old)) File.Delete(old);
                File.Move(ob, old);
                _kbOutboxN = 0;
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the snapshot from memory and then empties the journal. Compaction is skipped
        /// unless the snapshot loaded successfully, and also when the current total plus deleted
        /// entries is below the total loaded at start, so a partial in-memory state never
        /// overwrites the snapshot. The journal is truncated only after the atomic snapshot write
        /// succeeds. If truncation fails, the line counter stays high and compaction is tried again
        /// on the next flush.
        /// </summary>
        private void KbCompactLocked()
        {
            string json;
            lock (_kbLock)
            {
                if (!_kbSnapOk) return;
                if (KbTotalLocked() + _kbDelN < _kbLoadedTotal) return;
                json = KbSnapJsonLocked();
            }
            if (json == null || json.Length < 10) return;
            if (!WriteAtomicOk(KbSnapFile(), Encoding.UTF8.GetBytes(json), true)) return;
            try
            {
                using (FileStream s = new FileStream(KbJournalFile(), FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    s.Flush(true);
                }
                _kbJournalLines = 0;
            }
            catch { }
        }

        /// <summary>
        /// Serialises every in-memory map by hand into one JSON object with v, seq, at, bc,
        /// catName, zhName, brand, colmap, fixGone and colmapGone. The caller must hold _kbLock.
        /// The "first" flag places commas between entries.
        /// </summary>
        private string KbSnapJsonLocked()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"v\":1,\"seq\":").Append(_kbSeq.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"at\":").Append(JsonQuote(KbNowIso()));
            sb.Append(",\"bc\":{");
            bool first = true;
            foreach (KeyValuePair<string, KbCat> p in _kbBc)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(p.Key)).Append(':');
                KbCatJson(sb, p.Value, true);
            }
            sb.Append("},\"catName\":{");
            first = true;
            foreach (KeyValuePair<string, KbCat> p in _kbCatName)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(p.Key)).Append(':');
                KbCatJson(sb, p.Value, false);
            }
            sb.Append("},\"zhName\":{");
            first = true;
            foreach (KeyValuePair<string, KbZh> p in _kbZh)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(p.Key)).Append(":{\"zh\":").Append(JsonQuote(p.Value.Zh));
                if (p.Value.Name.Length > 0) sb.Append(",\"name\":").Append(JsonQuote(p.Value.Name));
                sb.Append(",\"n\":").Append(p.Value.N).Append(",\"at\":").Append(JsonQuote(p.Value.At)).Append('}');
            }
            sb.Append("},\"brand\":{");
            first = true;
            foreach (KeyValuePair<string, KbBrand> p in _kbBrand)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(p.Key)).Append(":{\"brand\":").Append(JsonQuote(p.Value.Brand))
                  .Append(",\"n\":").Append(p.Value.N).Append(",\"at\":").Append(JsonQuote(p.Value.At)).Append('}');
            }
            sb.Append("},\"colmap\":{");
            first = true;
            foreach (KeyValuePair<string, KbColmap> p in _kbColmap)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(p.Key)).Append(":{\"map\":").Append(KbJson(p.Value.Map))
                  .Append(",\"kind\":").Append(JsonQuote(p.Value.Kind))
                  .Append(",\"n\":").Append(p.Value.N).Append(",\"at\":").Append(JsonQuote(p.Value.At)).Append('}');
            }
            sb.Append("},\"fixGone\":[");
            first = true;
            foreach (string s in _kbFixGone)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(s));
            }
            sb.Append("],\"colmapGone\":[");
            first = true;
            foreach (string s in _kbColmapGone)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(s));
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Barcode entries are written with full set to true, which adds name, zh and sup when they
        /// are non-empty. Name-keyed entries carry only the categories, the count and the time.
        /// </summary>
        private static void KbCatJson(StringBuilder sb, KbCat c, bool full)
        {
            sb.Append("{\"c1\":").Append(JsonQuote(c.C1)).Append(",\"c2\":").Append(JsonQuote(c.C2));
            if (full)
            {
                if (c.Name.Length > 0) sb.Append(",\"name\":").Append(JsonQuote(c.Name));
                if (c.Zh.Length > 0) sb.Append(",\"zh\":").Append(JsonQuote(c.Zh));
                if (c.Sup.Length > 0) sb.Append(",\"sup\":").Append(JsonQuote(c.Sup));
            }
            sb.Append(",\"n\":").Append(c.N).Append(",\"at\":").Append(JsonQuote(c.At)).Append('}');
        }

        /// <summary>
        /// Looks up the barcode key first and the name key second. An entry counts only if its c1
        /// is assigned and its count N is positive. src reports which key matched ("bc" or "name"),
        /// or stays empty when the result is null.
        /// </summary>
        private KbCat KbCatLookupLocked(string bc, string name, out string src)
        {
            src = "";
            KbCat c;
            string bk = KbBcKey(bc);
            if (bk.Length > 0 && _kbBc.TryGetValue(bk, out c) && !KbUnassigned(c.C1) && c.N > 0)
            {
                src = "bc";
                return c;
            }
            string nk = KbNameKey(name);
            if (nk.Length > 0 && _kbCatName.TryGetValue(nk, out c) && !KbUnassigned(c.C1) && c.N > 0)
            {
                src = "name";
                return c;
            }
            return null;
        }

        /// <summary>
        /// Tries the zh field of the barcode entry first, then the name-keyed _kbZh map. Returns an
        /// empty string when neither has a translation.
        /// </summary>
        private string KbZhLookupLocked(string bc, string name, out string src)
        {
            src = "";
            KbCat c;
            string bk = KbBcKey(bc);
            if (bk.Length > 0 && _kbBc.TryGetValue(bk, out c) && c.Zh.Length > 0)
            {
                src = "bc";
                return c.Zh;
            }
            KbZh z;
            string nk = KbNameKey(name);
            if (nk.Length > 0 && _kbZh.TryGetValue(nk, out z) && z.Zh.Length > 0)
            {
                src = "name";
                return z.Zh;
            }
            return "";
        }

        /// <summary>
        /// Returns null before the knowledge base has loaded; this method does not trigger loading.
        /// </summary>
        private KbCat KbCatFor(ProdLite p)
        {
            if (p == null || !_kbLoaded) return null;
            string src;
            lock (_kbLock)
            {
                if (_kbBc.Count == 0 && _kbCatName.Count == 0) return null;
                return KbCatLookupLocked(p.Barcode, AcName(p), out src);
            }
        }

        /// <summary>
        /// Scans the product name's tokens from left to right. _kbBrandFirst maps a first token to
        /// the brands that start with it, so only tokens from the second onward are compared. The
        /// earliest position in the name wins, and at one position the list order decides. The name
        /// is tokenised before the lock is taken, which keeps the locked section short.
        /// </summary>
        private string KbBrandFor(ProdLite p)
        {
            if (p == null || !_kbLoaded) return "";
            List<string> toks = AcRawTokens(AcName(p));
            lock (_kbLock)
            {
                if (_kbBrand.Count == 0) return "";
                for (int i = 0; i < toks.Count; i++)
                {
                    List<KbBrand> list;
                    if (!_kbBrandFirst.TryGetValue(toks[i], out list)) continue;
                    for (int j = 0; j < list.Count; j++)
                    {
                        string[] bt = list[j].Toks;
                        if (i + bt.Length > toks.Count) continue;
                        bool hit = true;
                        for (int k = 1; k < bt.Length; k++)
                        {
                            if (toks[i + k] != bt[k]) { hit = false; break; }
                        }
                        if (hit) return list[j].Brand;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Dispatches on the "action" query value. record, ai-consent, suggest-many and delete
        /// answer 405 to anything but POST. Any exception becomes a 500 carrying its message, and
        /// an unknown action gets a 400.
        /// </summary>
        private HttpRes HandleKb(HttpReq req, string method)
        {
            string path = req == null ? "" : (req.Path ?? "");
            string action = QueryVal(path, "action");
            try
            {
                if (action == "record")
                {
                    if (method != "POST") return Json(405, "{\"ok\":false}");
                    return KbRecord(req);
                }
                if (action == "up-status" || action == "up-set" || action == "up-run")
                {
                    return KbUpHandle(req, method, action);
                }
                if (action == "ai-consent")
                {
                    if (method != "POST") return Json(405, "{\"ok\":false}");
                    // Only a direct, non-relayed loopback request is passed as local to the
                    // consent handler.
                    return HaiConsentSet(req, IsLoopbackIp(req.RemoteIp) && !req.Relay, KbReqUser(req));
                }
                if (action == "suggest")
                {
                    KbEnsureLoaded();
                    return KbSuggest(QueryVal(path, "bc"), QueryVal(path, "name"));
                }
                if (action == "suggest-many")
                {
                    if (method != "POST") return Json(405, "{\"ok\":false}");
                    KbEnsureLoaded();
                    return KbSuggestMany(req.Body);
                }
                if (action == "colmap")
                {
                    string sup = ExcelColmapKey(QueryVal(path, "sup"));
                    if (sup.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"sup\"}");
                    string entry = KbColmapEntryJson(sup);
                    return Json(200, "{\"ok\":true,\"entry\":" + (entry ?? "null") + "}");
                }
                if (action == "stats")
                {
                    KbEnsureLoaded();
                    return Json(200, KbStatsJson());
                }
                if (action == "flush")
                {
                    // A manual flush is accepted only from a loopback address.
                    if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false}");
                    KbFlushNow();
                    return Json(200, KbStatsJson());
                }
                if (action == "summary" || action == "list" || action == "delete")
                {
                    Dictionary<string, object> body = null;
                    if (method == "POST")
                    {
                        try { body = MiniJson.Parse(BodyText(req.Body)) as Dictionary<string, object>; }
                        catch { body = null; }
                    }
                    // An authenticated user name is used first. Without one, only a direct
                    // loopback request that is not relayed may name the user, through the body or
                    // the query. Every other request ends up with an empty user, which KbOwnerOk
                    // then judges.
                    string user = !string.IsNullOrEmpty(req.UserName) ? req.UserName
                        : (!IsLoopbackIp(req.RemoteIp) || req.Relay ? ""
                        : (body != null ? MiniJson.Str(body, "user") : QueryVal(path, "user")));
                    if (!KbOwnerOk(user)) return Json(403, "{\"ok\":false,\"error\":\"owner\"}");
                    KbEnsureLoaded();
                    if (action == "summary") return Json(200, KbSummaryJson());
                    if (action == "list")
                    {
                        int page = 0, size = 50;
                        int.TryParse(QueryVal(path, "page"), NumberStyles.Integer, CultureInfo.InvariantCulture, out page);
                        int.TryParse(QueryVal(path, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                        return Json(200, KbListJson(QueryVal(path, "type"), QueryVal(path, "q"), page, size));
                    }
                    // Only delete reaches this point, since summary and list have already
                    // returned.
                    if (method != "POST") return Json(405, "{\"ok\":false}");
                    if (body == null) return Json(400, "{\"ok\":false,\"error\":\"json\"}");
                    return KbDelete(req, body, user);
                }
            }
            catch (Exception ex)
            {
                return Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}");
            }
            return Json(400, "{\"ok\":false,\"error\":\"action\"}");
        }

        /// <summary>
        /// Accepts a body of 2 bytes up to 2 MiB, holding either an object with an "ev" array or a
        /// bare array. At most the first 5000 entries are read. Each entry is cleaned, then its eid
        /// and u are removed before stamping and queueing. Rejected entries are not counted.
        /// Duplicates are counted but not queued, so a resend of 3 events with one rejected and one
        /// duplicate returns n = 2.
        /// </summary>
        private HttpRes KbRecord(HttpReq req)
        {
            byte[] body = req != null ? req.Body : null;
            if (body == null || body.Length < 2) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            if (body.Length > 2 * 1024 * 1024) return Json(400, "{\"ok\":false,\"error\":\"large\"}");
            object root;
            try
            {
                root = MiniJson.Parse(Encoding.UTF8.GetString(body));
            }
            catch
            {
                return Json(400, "{\"ok\":false,\"error\":\"json\"}");
            }
            List<object> list;
            Dictionary<string, object> obj = root as Dictionary<string, object>;
            if (obj != null) list = MiniJson.Get(obj, "ev") as List<object>;
            else list = root as List<object>;
            if (list == null) return Json(400, "{\"ok\":false,\"error\":\"ev\"}");
            int n = 0;
            for (int i = 0; i < list.Count && i < 5000; i++)
            {
                Dictionary<string, object> ev = KbCleanEvent(list[i] as Dictionary<string, object>);
                if (ev == null) continue;
                string eid = MiniJson.Str(ev, "eid");
                ev.Remove("eid");
                // The eid is checked for a repeat after removal, so it never reaches the stored
                // event.
                if (KbEidDup(eid))
                {
                    n++;
                    continue;
                }
                string u = MiniJson.Str(ev, "u");
                ev.Remove("u");
                KbStamp(ev, req, u);
                KbEnqueue(ev);
                n++;
            }
            return Json(200, "{\"ok\":true,\"n\":" + n.ToString(CultureInfo.InvariantCulture) + "}");
        }
    }
}
