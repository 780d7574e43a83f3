/*
 * Serves product digests so a slave hub can check its product index against the master's, and runs
 * the slave-side agent that decides when to rebuild from the master. The master side hashes each
 * product with DigestHashLite and groups products into id buckets, each holding a count and a
 * wrapped hash sum. It answers a bucket summary, per-bucket item lists, or full records looked up
 * by id or barcode, and it keeps a copy of the shop file that peers can download by byte range. On
 * a slave, a background thread started by StartProdRebuildAgent calls ProdRebuildOnce
 * periodically: it fetches the master summary, builds the local one through the same handler, and
 * compares the buckets. The _rb fields it writes are read back by the status handler, and
 * _rbHoldDigest makes HandleProdDigest refuse loopback digest requests while a hold is set.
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
        /// Folds a product's compared fields into one 32-bit value in a fixed order that master and
        /// slave must share, since buckets match only when every product hashes alike on both
        /// sides. Null text folds as an empty string, so null and "" give the same hash, and a
        /// missing MaxStock also folds as an empty string rather than a number.
        /// </summary>
        private static uint DigestHashLite(ProdLite p)
        {
            uint h = 2166136261u;
            h = DgStr(h, p.Id.ToString(CultureInfo.InvariantCulture));
            h = DgStr(h, p.Barcode ?? ""); h = DgStr(h, p.Name ?? ""); h = DgStr(h, p.NameZh ?? "");
            h = DgNum(h, p.Price); h = DgNum(h, p.Cost); h = DgNum(h, p.StockShop);
            h = DgNum(h, p.MinStock);
            if (p.HasMaxStock) h = DgNum(h, p.MaxStock); else h = DgStr(h, "");
            h = DgStr(h, p.Supplier ?? ""); h = DgStr(h, p.Category ?? "");
            h = DgStr(h, p.Sub ?? ""); h = DgStr(h, p.ShortCode ?? "");
            h = DgNum(h, p.Discount);
            return h;
        }

        /// <summary>
        /// Copies the live products out of the index so hashing runs without the index lock, and
        /// reads the index revision under that same lock so rev describes exactly the copied
        /// contents. Returns null when the index cannot be made ready or has no id map.
        /// </summary>
        private List<ProdLite> DigestSnapshot(out string rev)
        {
            rev = "";
            // Building the index may throw; the exception is swallowed and the readiness flag
            // decides the outcome.
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return null;
            List<KeyValuePair<string, ProdLite>> list;
            lock (_prodIdxLock)
            {
                rev = ProdIdxRevLocked();
                if (_prodById == null) return null;
                list = new List<KeyValuePair<string, ProdLite>>(_prodById);
            }
            var outp = new List<ProdLite>(list.Count);
            var seenIds = new HashSet<int>();
            for (int ii = 0; ii < list.Count; ii++)
            {
                var pr = list[ii].Value;
                if (pr == null || pr.Gone || pr.Id <= 0) continue;
                // Only entries stored under the product's own id text count: a product with Id 42
                // kept under key "0042" or any other key is skipped, so each product is hashed
                // once, through its id entry.
                if (!string.Equals(list[ii].Key, pr.Id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)) continue;
                if (!seenIds.Add(pr.Id)) continue;
                outp.Add(pr);
            }
            return outp;
        }

        /// <summary>
        /// Dispatches a digest request by its query. An ids or bcs parameter selects the record
        /// lookup; otherwise a b parameter selects per-bucket items; with none of them the bucket
        /// summary is returned.
        /// </summary>
        private HttpRes HandleProdDigest(HttpReq req)
        {
            string q = req != null ? req.Path : "";
            // While the rebuild agent holds digests, a slave answers loopback callers with
            // notReady and rebuild set, instead of digest data from an index the agent has found
            // out of step with the master.
            if (_rbHoldDigest && req != null && IsLoopbackIp(req.RemoteIp) && HubKind() == "slave") return Json(200, "{\"ok\":false,\"notReady\":true,\"rebuild\":true}");
            NoteWindowDigestBuckets(req, q);
            string ids = QueryVal(q, "ids");
            string bcs = QueryVal(q, "bcs");
            // ids and bcs take precedence over b when both appear.
            if (ids.Length > 0 || bcs.Length > 0) return ProdDigestByIds(ids, bcs);
            string b = QueryVal(q, "b");
            if (b.Length > 0) return ProdDigestBuckets(b);
            return ProdDigestSummary();
        }

        /// <summary>
        /// Opens the digest JSON object with the span, index revision, live epoch and sequence but
        /// leaves it unclosed, so each caller appends its own fields and the final brace.
        /// </summary>
        private string DigestHead(string rev)
        {
            string ep; long sq;
            // Epoch and sequence are read under one lock so the pair comes from the same moment.
            lock (_liveLock) { ep = _liveEpoch ?? ""; sq = _liveNoteSeq; }
            return "{\"ok\":true,\"span\":" + DigestBucketSpan + ",\"rev\":" + JsonQuote(rev ?? "") + ",\"epoch\":" + JsonQuote(ep) + ",\"seq\":" + sq.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Answers the bucket summary, caching the part after the head keyed by index revision. The
        /// head is rebuilt on every call, so epoch and seq stay current even when cached buckets
        /// are reused. Output is the head followed by "total":N,"b":[[bucket,count,sum],...], which
        /// ParseDigestBuckets reads back.
        /// </summary>
        private HttpRes ProdDigestSummary()
        {
            string rev;
            var outp = DigestSnapshot(out rev);
            if (outp == null) return Json(200, "{\"ok\":false,\"notReady\":true}");
            lock (_digestSumLock)
            {
                // A cache hit needs an equal revision and a non-empty cached body; an empty body
                // means nothing has been cached yet.
                if (_digestSumRev == rev && _digestSumJson.Length > 0)
                    return Json(200, DigestHead(rev) + _digestSumJson);
            }
            // Sorted so buckets come out in ascending index order.
            var b = new SortedDictionary<int, long[]>();
            for (int i = 0; i < outp.Count; i++) DigestBucketAdd(b, outp[i]);
            var sb = new StringBuilder();
            sb.Append(",\"total\":").Append(outp.Count);
            sb.Append(",\"b\":[");
            bool first = true;
            foreach (var kv in b)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('[').Append(kv.Key).Append(',').Append(kv.Value[0]).Append(',').Append(kv.Value[1]).Append(']');
            }
            sb.Append("]}");
            string sumStr = sb.ToString();
            // Two calls that miss the cache at the same time both build the body, and the later
            // write replaces the earlier one.
            lock (_digestSumLock) { _digestSumRev = rev; _digestSumJson = sumStr; }
            return Json(200, DigestHead(rev) + sumStr);
        }

        // Adds one product to its bucket as [count, folded sum of DigestHashLite]. The slave's
        // check of a downloaded snapshot (DigestBucketsOfShop) builds its buckets here too.
        private static void DigestBucketAdd(IDictionary<int, long[]> b, ProdLite x)
        {
            // Ids map to buckets by integer division: if DigestBucketSpan were 100, ids 200
            // through 299 would all share bucket 2.
            int idx = x.Id / DigestBucketSpan;
            long[] bv;
            if (!b.TryGetValue(idx, out bv)) { bv = new long[2]; b[idx] = bv; }
            // The sum is narrowed to uint before adding, so it wraps modulo 2^32 and stays within
            // 0..4294967295: 4000000000 plus a hash of 500000000 stores 205032704. Because
            // addition ignores order, the sum does not depend on the order in which products are
            // added.
            bv[0]++; unchecked { bv[1] = (uint)bv[1] + DigestHashLite(x); }
        }

        // 小桶模式：只返回【被请求的桶】里的 (id,hash,条码,商品号)。
        private HttpRes ProdDigestBuckets(string raw)
        {
            // Collects distinct non-negative bucket numbers, at most AiqTokMax of them. Blank,
            // negative or non-integer tokens are dropped, and a repeated number does not use up
            // the limit.
            var want = new HashSet<int>();
            string[] parts = raw.Split(',');
            int i;
            for (i = 0; i < parts.Length && want.Count < AiqTokMax; i++)
            {
                int k;
                if (int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out k) && k >= 0) want.Add(k);
            }
            string rev;
            var outp = DigestSnapshot(out rev);
            if (outp == null) return Json(200, "{\"ok\":false,\"notReady\":true}");
            var sb = new StringBuilder();
            sb.Append(DigestHead(rev));
            sb.Append(",\"items\":[");
            bool first = true;
            for (i = 0; i < outp.Count; i++)
            {
                ProdLite p = outp[i];
                // Items keep snapshot order, not bucket order; a request naming no valid bucket
                // gets an empty items list.
                if (!want.Contains(p.Id / DigestBucketSpan)) continue;
                if (!first) sb.Append(',');
                first = false;
                // Each item is [id, hash as unsigned decimal, barcode, Uid], the shape
                // ParseDigestItems reads on the other side.
                sb.Append('[').Append(p.Id).Append(',')
                  .Append(DigestHashLite(p).ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(PrinterBridge.JsonQuote(p.Barcode ?? "")).Append(',')
                  .Append(PrinterBridge.JsonQuote(p.Uid ?? "")).Append(']');
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Looks up full records for up to 400 id tokens and 400 barcode tokens. Each found
        /// product's object JSON goes out with its digest hash in a parallel array, so hash[k]
        /// belongs to products[k]. Tokens that match no live product are echoed back in missing or
        /// missingBc, in request order.
        /// </summary>
        private HttpRes ProdDigestByIds(string ids, string bcs)
        {
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            if (!_prodIdxReady) return Json(200, "{\"ok\":false,\"notReady\":true}");
            var wantIds = new List<string>();
            string[] pid = (ids ?? "").Split(',');
            for (int ii = 0; ii < pid.Length; ii++)
            {
                string t = pid[ii].Trim();
                // Blank tokens are skipped, and tokens past the first 400 are silently dropped.
                if (t.Length > 0 && wantIds.Count < 400) wantIds.Add(t);
            }
            var wantBcs = new List<string>();
            string[] pbc = (bcs ?? "").Split(',');
            for (int ii = 0; ii < pbc.Length; ii++)
            {
                string t = pbc[ii].Trim();
                if (t.Length > 0 && wantBcs.Count < 400) wantBcs.Add(t);
            }
            var outList = new List<ProdLite>();
            var missIds = new List<string>();
            var missBcs = new List<string>();
            // A product found through both an id and a barcode, or named twice, is listed once, so
            // products can be shorter than the two request lists together.
            var seenObj = new HashSet<ProdLite>();
            lock (_prodIdxLock)
            {
                for (int k = 0; k < wantIds.Count; k++)
                {
                    ProdLite px = null;
                    if (_prodById != null) _prodById.TryGetValue(wantIds[k], out px);
                    // An id matches only when the requested text is the product's exact id text,
                    // so "042" misses even if some entry is stored under it. Gone products count
                    // as missing.
                    if (px == null || px.Gone || !string.Equals(px.Id.ToString(CultureInfo.InvariantCulture), wantIds[k], StringComparison.Ordinal))
                    { missIds.Add(wantIds[k]); continue; }
                    if (seenObj.Add(px)) outList.Add(px);
                }
                for (int k = 0; k < wantBcs.Count; k++)
                {
                    // Barcode lookups run while _prodIdxLock is still held, like the id lookups
                    // above.
                    ProdLite py = FindProdLiteLocked(wantBcs[k], "");
                    if (py == null || py.Gone) { missBcs.Add(wantBcs[k]); continue; }
                    if (seenObj.Add(py)) outList.Add(py);
                }
            }
            // The JSON is built after the lock is released, from the references collected under
            // it.
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"products\":[");
            for (int k = 0; k < outList.Count; k++)
            {
                if (k > 0) sb.Append(',');
                sb.Append(ProdLiteObjectJson(outList[k]));
            }
            sb.Append("],\"hash\":[");
            for (int k = 0; k < outList.Count; k++)
            {
                if (k > 0) sb.Append(',');
                sb.Append(DigestHashLite(outList[k]).ToString(CultureInfo.InvariantCulture));
            }
            sb.Append("],\"missing\":[");
            for (int k = 0; k < missIds.Count; k++)
            {
                if (k > 0) sb.Append(',');
                sb.Append(PrinterBridge.JsonQuote(missIds[k]));
            }
            sb.Append("],\"missingBc\":[");
            for (int k = 0; k < missBcs.Count; k++)
            {
                if (k > 0) sb.Append(',');
                sb.Append(PrinterBridge.JsonQuote(missBcs[k]));
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        private string PeerAccessCode() { return MyMasterKey(); }

        /// <summary>
        /// Holds the agent's seq, at and ticks lines, in the format LoadRbState reads and
        /// SaveRbState writes.
        /// </summary>
        private string RbStateFile() { return Path.Combine(_dataDir, "prod-rebuild.txt"); }

        private string SnapDir() { return Path.Combine(_dataDir, "snap"); }

        private string SnapFile() { return Path.Combine(SnapDir(), "prod-snap.json"); }

        /// <summary>
        /// On a master, get=1 streams the shop-file snapshot, honoring a byte-range start. Without
        /// get=1 it refreshes that snapshot from the shop file and reports its size and the
        /// source's write-time stamp. Slaves refuse with 403.
        /// </summary>
        private HttpRes HandleProdSnap(HttpReq req)
        {
            if (HubKind() == "slave") return Json(403, "{\"ok\":false,\"error\":\"not_master\"}");
            string q = req != null ? req.Path : "";
            if (QueryVal(q, "get") == "1")
            {
                string gp = SnapFile();
                long total;
                // FileInfo.Length throws when the snapshot file does not exist, and that case is
                // reported as 404.
                try { total = new FileInfo(gp).Length; }
                catch { return Json(404, "{\"ok\":false,\"error\":\"no_snap\"}"); }
                // With no usable Range header, the whole file is sent with status 200.
                long start = 0, end = total - 1;
                bool isRange = false;
                string r = (req.Range ?? "").Trim();
                // Only the start offset of "bytes=N-" is read, and the response always runs to end
                // of file: with a 1000-byte file, "bytes=400-" gives 206 with offset 400 and 600
                // bytes. A suffix form such as "bytes=-500" has its dash at index 0, leaves ra at
                // -1 and yields 416, as does a start at or past the file size.
                if (r.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                {
                    string spec = r.Substring(6);
                    int dash = spec.IndexOf('-');
                    long ra = -1;
                    if (dash > 0) long.TryParse(spec.Substring(0, dash).Trim(), out ra);
                    if (ra < 0 || ra >= total) return Json(416, "{\"ok\":false,\"error\":\"range\"}");
                    start = ra; isRange = true;
                }
                // The file slice travels in the File fields rather than the body, with caching
                // disabled through NoStore.
                return new HttpRes(isRange ? 206 : 200, "application/json", new byte[0])
                {
                    NoStore = true,
                    FilePath = gp, FileOffset = start, FileCount = end - start + 1, FileTotal = total,
                    FileName = "prod-snap.json"
                };
            }
            // Locks are taken in the order _snapLock then _shopWriteLock. Reading the source's
            // time and size and making the copy all happen under _shopWriteLock.
            lock (_snapLock)
            {
                try
                {
                    string sp = ShopFile();
                    if (!File.Exists(sp)) return Json(200, "{\"ok\":false,\"error\":\"no_shop\"}");
                    string snap = SnapFile();
                    Directory.CreateDirectory(SnapDir());
                    lock (_shopWriteLock)
                    {
                        var si0 = new FileInfo(sp);
                        long t0 = si0.LastWriteTimeUtc.Ticks;
                        long sz0 = si0.Length;
                        // The snapshot counts as current only if it exists, the recorded source
                        // write time and size still match, and the copy has the same length as the
                        // source.
                        bool fresh = File.Exists(snap)
                            && t0 == _snapSrcTicks
                            && sz0 == _snapSrcBytes
                            && new FileInfo(snap).Length == sz0;
                        if (!fresh)
                        {
                            // Copying to a .tmp file first means prod-snap.json is only ever
                            // replaced by a finished copy, never one still being written.
                            string tmp = snap + ".tmp";
                            File.Copy(sp, tmp, true);
                            if (File.Exists(snap)) File.Delete(snap);
                            File.Move(tmp, snap);
                            _snapSrcTicks = t0;
                            _snapSrcBytes = sz0;
                        }
                    }
                    long sz = new FileInfo(snap).Length;
                    // stamp is the recorded source write time in ticks, left unchanged when no
                    // copy was needed.
                    return Json(200, "{\"ok\":true,\"size\":" + sz.ToString(CultureInfo.InvariantCulture)
                        + ",\"stamp\":" + _snapSrcTicks.ToString(CultureInfo.InvariantCulture) + "}");
                }
                catch (Exception ex)
                {
                    // Failures are reported in the body with status 200 and ok false, not as an
                    // HTTP error.
                    return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}");
                }
            }
        }

        /// <summary>
        /// Reports the agent's role, state, note, counters, hold flag and background-align status
        /// as one JSON object. The fields are read as they stand, without a lock.
        /// </summary>
        private HttpRes HandleProdRebuildStatus()
        {
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"role\":").Append(JsonQuote(HubKind()));
            sb.Append(",\"state\":").Append(JsonQuote(_rbState ?? ""));
            sb.Append(",\"note\":").Append(JsonQuote(_rbNote ?? ""));
            sb.Append(",\"seq\":").Append(_rbSeq);
            sb.Append(",\"lastAt\":").Append(JsonQuote(_rbLastAt ?? ""));
            sb.Append(",\"mismatch\":").Append(_rbMismatch);
            sb.Append(",\"diffBuckets\":").Append(_rbDiffBuckets);
            sb.Append(",\"checks\":").Append(_rbChecks);
            sb.Append(",\"hold\":").Append(_rbHoldDigest ? "true" : "false");
            sb.Append(",\"bgAlign\":").Append(SlaveAlignStatusJson());
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// Loads the persisted rebuild record before the thread starts, so the first pass already
        /// knows when the last rebuild finished. A background thread does not keep the process
        /// alive, and below-normal priority places the checks behind other work.
        /// </summary>
        private void StartProdRebuildAgent()
        {
            LoadRbState();
            var th = new Thread(ProdRebuildLoop);
            th.IsBackground = true;
            th.Priority = ThreadPriority.BelowNormal;
            th.Name = "TORRELOR-REBUILD";
            th.Start();
        }

        /// <summary>
        /// Reads seq=, at= and ticks= lines; unknown lines are ignored, and a read error leaves the
        /// fields as they were.
        /// </summary>
        private void LoadRbState()
        {
            try
            {
                string p = RbStateFile();
                if (!File.Exists(p)) return;
                string t = File.ReadAllText(p, Encoding.UTF8);
                string[] lines = t.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i].Trim();
                    // TryParse writes 0 into the field when the text is not a number, so a damaged
                    // seq or ticks line resets that value.
                    if (ln.StartsWith("seq=", StringComparison.Ordinal)) { int.TryParse(ln.Substring(4), out _rbSeq); }
                    else if (ln.StartsWith("at=", StringComparison.Ordinal)) { _rbLastAt = ln.Substring(3); }
                    else if (ln.StartsWith("ticks=", StringComparison.Ordinal)) { long.TryParse(ln.Substring(6), out _rbLastDoneTicks); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the three lines LoadRbState reads, as UTF-8 without a byte-order mark; write
        /// errors are ignored.
        /// </summary>
        private void SaveRbState()
        {
            try
            {
                File.WriteAllText(RbStateFile(), "seq=" + _rbSeq + "\nat=" + _rbLastAt + "\nticks="
                    + _rbLastDoneTicks.ToString(CultureInfo.InvariantCulture) + "\n", new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Waits 90 seconds after start, then runs one check every 5 minutes, or every 60 seconds
        /// while ProdRebuildOnce asks for a quick retry. _running is tested only after each sleep,
        /// so stopping can take up to one full wait.
        /// </summary>
        private void ProdRebuildLoop()
        {
            int firstDelay = 90000;
            int idleWait = 300000;
            Thread.Sleep(firstDelay);
            while (_running)
            {
                int wait = idleWait;
                try
                {
                    bool busy = ProdRebuildOnce();
                    if (busy) wait = Math.Min(idleWait, 60000);
                }
                catch (Exception ex)
                {
                    // An exception ends only this pass; the loop carries on after the normal wait.
                    _rbState = "error";
                    _rbNote = ex.Message;
                }
                Thread.Sleep(wait);
            }
        }

        private string MasterBaseUrl()
        {
            string ip = (_masterHost ?? "").Trim();
            if (ip.Length == 0) return "";
            string b = ip.IndexOf("://", StringComparison.Ordinal) < 0 ? "http://" + ip : ip;
            b = b.TrimEnd('/');
            Uri u;
            if (!Uri.TryCreate(b, UriKind.Absolute, out u)) return "";
            if (u.IsDefaultPort) b = "http://" + u.Host + ":18765";
            return b;
        }

        /// <summary>
        /// Query-string credentials for master calls: the access code and device id, both
        /// URL-escaped, plus kind=pc.
        /// </summary>
        private string MasterAuth(string code)
        {
            return "k=" + Uri.EscapeDataString(code) + "&d=" + Uri.EscapeDataString(_deviceId ?? "") + "&kind=pc";
        }

        /// <summary>
        /// Reports whether either pending-ingest file, in the store directory or the data
        /// directory, still holds a non-empty products or stocks array. A file that cannot be read
        /// also returns true, so a read error delays the rebuild just as pending changes do.
        /// </summary>
        private bool SlaveHasUnpushedProducts()
        {
            string[] files = new[] { Path.Combine(StoreDir(), PendingIngestName), Path.Combine(_dataDir, PendingIngestName) };
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    if (!File.Exists(files[i])) continue;
                    string body = File.ReadAllText(files[i], Encoding.UTF8);
                    if (ArrayNonEmpty(body, "products") || ArrayNonEmpty(body, "stocks")) return true;
                }
                catch { return true; }
            }
            return false;
        }

        /// <summary>
        /// Starts a wait timer on the first call and returns false. Later calls return true once 10
        /// minutes have passed (600000 ms times 10000 ticks per ms). ProdRebuildOnce clears the
        /// timer only when all buckets match.
        /// </summary>
        private bool RbWaitedEnough()
        {
            long now = DateTime.UtcNow.Ticks;
            if (_rbWaitSince <= 0) { _rbWaitSince = now; return false; }
            long cap = 600000L * 10000L;
            return (now - _rbWaitSince) >= cap;
        }

        /// <summary>
        /// Finds every occurrence of the quoted key and returns true when one is followed,
        /// whitespace aside, by a colon, an opening bracket and then anything other than a closing
        /// bracket. "products": [ {} ] gives true; "products":[] and "products":null give false. It
        /// is a text scan, so the key is matched at any nesting depth.
        /// </summary>
        private static bool ArrayNonEmpty(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return false;
            string k = "\"" + key + "\"";
            int idx = json.IndexOf(k, StringComparison.Ordinal);
            while (idx >= 0)
            {
                int p = idx + k.Length;
                while (p < json.Length && char.IsWhiteSpace(json[p])) p++;
                if (p < json.Length && json[p] == ':')
                {
                    p++;
                    while (p < json.Length && char.IsWhiteSpace(json[p])) p++;
                    if (p < json.Length && json[p] == '[')
                    {
                        p++;
                        while (p < json.Length && char.IsWhiteSpace(json[p])) p++;
                        if (p < json.Length && json[p] != ']') return true;
                    }
                }
                // Continues after this match, so a later occurrence of the key can still count.
                idx = json.IndexOf(k, idx + k.Length, StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Reads the summary shape produced by ProdDigestSummary into a map from bucket to [count,
        /// sum]. total comes from the top-level total field, or is -1 when absent, and is set even
        /// when the method then returns null. Null means the text is empty, has no "b":[ marker, or
        /// holds an entry not starting with '['. Entries with fewer than three parts or non-numeric
        /// parts are skipped.
        /// </summary>
        private static Dictionary<int, long[]> ParseDigestBuckets(string raw, out int total)
        {
            total = -1;
            long v;
            if (long.TryParse(ShopTicketSync.JsonBare(raw ?? "", "total"), out v)) total = (int)v;
            var map = new Dictionary<int, long[]>();
            if (string.IsNullOrEmpty(raw)) return null;
            // The marker has no whitespace after the colon, matching the compact JSON the summary
            // writer emits.
            int ai = raw.IndexOf("\"b\":[", StringComparison.Ordinal);
            if (ai < 0) return null;
            int p = ai + 5;
            while (p < raw.Length)
            {
                while (p < raw.Length && (raw[p] == ',' || char.IsWhiteSpace(raw[p]))) p++;
                if (p >= raw.Length || raw[p] == ']') break;
                // Any character other than '[', a comma, whitespace or ']' makes the whole array
                // unusable.
                if (raw[p] != '[') return null;
                int e = raw.IndexOf(']', p);
                if (e < 0) return null;
                string[] part = raw.Substring(p + 1, e - p - 1).Split(',');
                int bi; long c, s;
                if (part.Length >= 3 && int.TryParse(part[0].Trim(), out bi) && long.TryParse(part[1].Trim(), out c)
                    && long.TryParse(part[2].Trim(), out s)) map[bi] = new long[] { c, s };
                p = e + 1;
            }
            return map;
        }

        /// <summary>
        /// Reads the items shape produced by ProdDigestBuckets into [int id, hash text, barcode,
        /// Uid], with Uid "" when only three fields are present. Returns null on empty text, a
        /// missing "items":[ marker, or an item not starting with '['. An id that does not parse
        /// becomes 0.
        /// </summary>
        private static List<object[]> ParseDigestItems(string raw)
        {
            var list = new List<object[]>();
            if (string.IsNullOrEmpty(raw)) return null;
            int ai = raw.IndexOf("\"items\":[", StringComparison.Ordinal);
            if (ai < 0) return null;
            int p = ai + 9;
            while (p < raw.Length)
            {
                while (p < raw.Length && (raw[p] == ',' || char.IsWhiteSpace(raw[p]))) p++;
                if (p >= raw.Length || raw[p] == ']') break;
                if (raw[p] != '[') return null;
                p++;
                var f = new List<string>();
                while (p < raw.Length)
                {
                    while (p < raw.Length && (raw[p] == ',' || char.IsWhiteSpace(raw[p]))) p++;
                    if (p >= raw.Length || raw[p] == ']') break;
                    if (raw[p] == '"')
                    {
                        var sb = new StringBuilder();
                        p++;
                        while (p < raw.Length && raw[p] != '"')
                        {
                            if (raw[p] == '\\' && p + 1 < raw.Length)
                            {
                                char nx = raw[p + 1];
                                if (nx == 'u' && p + 5 < raw.Length)
                                {
                                    int cp;
                                    if (int.TryParse(raw.Substring(p + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cp)) sb.Append((char)cp);
                                    p += 6;
                                }
                                else { sb.Append(nx == 't' ? '\t' : nx == 'n' ? '\n' : nx == 'r' ? '\r' : nx); p += 2; }
                            }
                            else { sb.Append(raw[p]); p++; }
                        }
                        p++;
                        f.Add(sb.ToString());
                    }
                    else
                    {
                        // Unquoted fields, such as the id and hash, run to the next comma or
                        // closing bracket.
                        int st = p;
                        while (p < raw.Length && raw[p] != ',' && raw[p] != ']') p++;
                        f.Add(raw.Substring(st, p - st).Trim());
                    }
                }
                p++;
                // Items with fewer than three fields are dropped.
                if (f.Count >= 3)
                {
                    int id; int.TryParse(f[0], out id);
                    list.Add(new object[] { id, f[1], f[2], f.Count > 3 ? f[3] : "" });
                }
            }
            return list;
        }

        /// <summary>
        /// Runs the local summary through the same handler the master serves, so both sides are
        /// parsed by ParseDigestBuckets. A notReady body has no "b" array and parses to null.
        /// </summary>
        private string LocalDigestSumJson()
        {
            HttpRes res = ProdDigestSummary();
            if (res == null || res.Body == null) return "";
            return Encoding.UTF8.GetString(res.Body);
        }

        /// <summary>
        /// Runs one comparison pass on a slave and returns true when the loop should retry after 60
        /// seconds instead of 5 minutes. It fetches the master summary, builds the local one, lists
        /// the differing buckets and counts id mismatches in them through CountIdMismatches. It
        /// then settles, holds digests, waits, or rebuilds from the master.
        /// </summary>
        private bool ProdRebuildOnce()
        {
            // If another pass holds the run lock, this one returns at once, doing no work and
            // asking for no quick retry.
            if (!System.Threading.Monitor.TryEnter(_rbRunLock)) return false;
            try
            {
                // On a non-slave the agent only records its role and releases any hold.
                if (HubKind() != "slave")
                {
                    _rbState = "host";
                    _rbHoldDigest = false;
                    return false;
                }
                string baseUrl = MasterBaseUrl();
                if (baseUrl.Length == 0)
                {
                    _rbState = "no_master";
                    return false;
                }

                if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
                if (!_prodIdxReady)
                {
                    _rbState = "index_not_ready";
                    return true;
                }

                _rbChecks++;
                string code = PeerAccessCode();
                string auth = MasterAuth(code);
                string rsum = FetchRemoteJson("GET", baseUrl + "/api/prod-digest?sum=1&" + auth, null, code, _deviceId, "pc", "", 20000);
                int msum;
                var m = ParseDigestBuckets(rsum, out msum);
                // A missing or malformed reply, or a master reporting zero products, counts as
                // unavailable. The first 160 characters of the reply are kept as the note.
                if (m == null || msum <= 0)
                {
                    _rbState = "master_unavailable";
                    _rbNote = rsum != null && rsum.Length > 160 ? rsum.Substring(0, 160) : (rsum ?? "");
                    return false;
                }

                int lsum;
                // If the local index does not yield a summary, the pass asks for a quick retry.
                var l = ParseDigestBuckets(LocalDigestSumJson(), out lsum);
                if (l == null)
                {
                    _rbState = "local_not_ready";
                    return true;
                }

                // A bucket differs when its count or sum differs, or when it exists on only one
                // side. For example, master bucket 3 with [100, 555] against local [99, 540]
                // differs, and a bucket 7 present only locally differs too.
                var diff = new System.Collections.Generic.List<int>();
                long[] lv;
                foreach (var kv in m)
                {
                    if (!l.TryGetValue(kv.Key, out lv) || lv[0] != kv.Value[0] || lv[1] != kv.Value[1]) diff.Add(kv.Key);
                }
                foreach (var kv in l)
                {
                    if (!m.ContainsKey(kv.Key)) diff.Add(kv.Key);
                }
                _rbDiffBuckets = diff.Count;

                if (diff.Count == 0)
                {
                    _rbState = "ok";
                    _rbNote = "";
                    _rbMismatch = 0;
                    _rbMismatchStreak = 0;
                    _rbWideStreak = 0;
                    _rbWaitSince = 0;
                    _rbHoldDigest = false;
                    return false;
                }

                int mism = CountIdMismatches(baseUrl, auth, code, diff);
                if (mism < 0)
                {
                    _rbState = "check_failed";
                    return false;
                }
                _rbMismatch = mism;
                // Wide means at least half of the master's buckets differ and at least 4 do: 5 of
                // 10 is wide, while 3 of 4 is not.
                bool wide = (diff.Count * 2) >= Math.Max(m.Count, 1) && diff.Count >= 4;
                _rbWideStreak = wide ? _rbWideStreak + 1 : 0;
                _rbMismatchStreak = mism > 0 ? _rbMismatchStreak + 1 : 0;

                // Differing buckets with no id mismatch set the state to incremental and lift the
                // hold, unless wide differences have lasted three passes in a row.
                if (mism == 0 && _rbWideStreak < 3)
                {
                    _rbState = "incremental";
                    _rbNote = "diff=" + diff.Count;
                    _rbHoldDigest = false;
                    return false;
                }

                // From here on, HandleProdDigest answers loopback digest requests with notReady
                // until a later pass clears the hold.
                _rbHoldDigest = true;

                // A rebuild finished within the last hour (3600000 ms times 10000 ticks) counts as
                // recent.
                bool recentRebuild = _rbLastDoneTicks > 0
                    && (DateTime.UtcNow.Ticks - _rbLastDoneTicks) < 3600000L * 10000L;
                // A rebuild is due on 20 or more mismatches, on mismatches in two passes running,
                // or on three wide passes running.
                bool needRebuild = mism >= 20
                    || _rbMismatchStreak >= 2
                    || _rbWideStreak >= 3;
                // After a recent rebuild, a due rebuild is deferred unless mismatches reach 200 or
                // the wide streak reaches 6. For example, 25 mismatches 30 minutes after a rebuild
                // give rebuild_pending and a retry in 60 seconds.
                if (recentRebuild && mism < 200 && _rbWideStreak < 6) needRebuild = false;
                if (!needRebuild)
                {
                    _rbState = "rebuild_pending";
                    _rbNote = "mismatch=" + mism + " diff=" + diff.Count;
                    return true;
                }

                // Unpushed local product or stock changes delay the rebuild for about 10 minutes,
                // after which it goes ahead anyway; the note explains the wait.
                if (SlaveHasUnpushedProducts() && !RbWaitedEnough())
                {
                    _rbState = "wait_unpushed";
                    _rbNote = ShellText.Tr("副机还有没推给主机的商品改动，推完再重建",
                        "Este auxiliar tiene cambios de productos sin enviar al servidor; se reconstruirá cuando se envíen",
                        "Aquest auxiliar té canvis de productes sense enviar al servidor; es reconstruirà quan s'enviïn");
                    return true;
                }

                // The pass returns whatever RebuildFromMaster returns.
                return RebuildFromMaster(baseUrl, auth, code);
            }
            finally
            {
                System.Threading.Monitor.Exit(_rbRunLock);
            }
        }
    }
}
