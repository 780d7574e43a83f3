/*
 * Serves the product clean-up endpoints: a paged scan of candidate products, an
 * owner-password-checked bulk delete, and a recycle bin recording what was removed. PcScan and
 * PcDelete both get candidate rows from PcCompute using criteria parsed from the query or body.
 * PcDeleteRows saves the picked products to a per-batch jsonl file under prod-recycle, appends a
 * batch line to index.jsonl, sends deletion flags through the local ingest endpoint in chunks,
 * then appends a done line. PcBatches replays index.jsonl into batch summaries for PcBin and
 * PcBinItems, which read item detail back from the batch files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Writes one scan row as a JSON object into sb. Null text fields become empty strings,
        /// image is written only when non-empty, numbers go through NumInv, and sold, in and cr are
        /// quoted as the caller supplied them.
        /// </summary>
        static void PcRowJson(StringBuilder sb, ProdLite p, string sold, string inn, string cr)
        {
            sb.Append("{\"id\":").Append(p.Id);
            sb.Append(",\"uid\":").Append(JsonQuote(p.Uid ?? ""));
            sb.Append(",\"barcode\":").Append(JsonQuote(p.Barcode ?? ""));
            sb.Append(",\"name\":").Append(JsonQuote(p.Name ?? ""));
            sb.Append(",\"nameEs\":").Append(JsonQuote(p.NameEs ?? ""));
            sb.Append(",\"nameZh\":").Append(JsonQuote(p.NameZh ?? ""));
            if (!string.IsNullOrEmpty(p.Image)) sb.Append(",\"image\":").Append(JsonQuote(p.Image));
            sb.Append(",\"supplier\":").Append(JsonQuote(p.Supplier ?? ""));
            sb.Append(",\"category\":").Append(JsonQuote(p.Category ?? ""));
            sb.Append(",\"subcategory\":").Append(JsonQuote(p.Sub ?? ""));
            sb.Append(",\"stock\":").Append(NumInv(p.StockShop));
            sb.Append(",\"stockWarehouse\":").Append(NumInv(p.StockWh));
            sb.Append(",\"cost\":").Append(NumInv(p.Cost));
            sb.Append(",\"price\":").Append(NumInv(p.Price));
            sb.Append(",\"sold\":").Append(JsonQuote(sold ?? ""));
            sb.Append(",\"in\":").Append(JsonQuote(inn ?? ""));
            sb.Append(",\"cr\":").Append(JsonQuote(cr ?? ""));
            sb.Append("}");
        }
        /// <summary>
        /// Returns ready:false while PcCompute has no result, otherwise summary figures plus one
        /// page of rows.
        /// </summary>
        HttpRes PcScan(HttpReq req)
        {
            var p = req.Path ?? "";
            var c = PcCritFromQuery(p);
            var res = PcCompute(c, true);
            if (res == null) return Json(200, "{\"ok\":true,\"ready\":false}");
            // TryParse sets its output to 0 on bad or missing input, so a missing off gives 0 and
            // a missing lim gives 0, which the check below turns back into 200.
            int off = 0, lim = 200;
            int.TryParse(QueryVal(p, "off") ?? "", out off);
            int.TryParse(QueryVal(p, "lim") ?? "", out lim);
            if (off < 0) off = 0;
            // lim is held to 1..1000; for example lim=5000 or lim=-3 becomes 200.
            if (lim <= 0 || lim > 1000) lim = 200;
            var sb = new StringBuilder(4096 + lim * 300);
            sb.Append("{\"ok\":true,\"ready\":true,\"total\":").Append(res.Rows.Count);
            sb.Append(",\"hiddenStock\":").Append(res.HiddenStock);
            sb.Append(",\"stockN\":").Append(res.StockN);
            sb.Append(",\"stockQty\":").Append(NumInv(res.StockQty));
            sb.Append(",\"stockVal\":").Append(NumInv(Math.Round(res.StockVal, 2)));
            sb.Append(",\"docs\":").Append(res.Docs);
            // res.At is read as UTC ticks and shown in local time to the minute.
            sb.Append(",\"calcAt\":").Append(JsonQuote(new DateTime(res.At, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)));
            sb.Append(",\"ms\":").Append(res.Ms);
            // The cutoff is today's local date minus c.Days days, written as a date only.
            sb.Append(",\"cutoff\":").Append(JsonQuote(DateTime.Now.Date.AddDays(-c.Days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
            sb.Append(",\"rows\":[");
            // Example: 450 rows, off=400, lim=200 gives end=450 and rows 400..449; an off past the
            // row count leaves the rows array empty.
            int end = Math.Min(res.Rows.Count, off + lim);
            for (int i = off; i < end; i++)
            {
                if (i > off) sb.Append(',');
                var r = res.Rows[i];
                PcRowJson(sb, r.P, r.Sold, r.In, r.Cr);
            }
            sb.Append("]");
            // Stocked ids cover every row of the result, not just this page, and are sent only
            // with the first page and only when the criteria ask for stock.
            if (off == 0 && c.WithStock)
            {
                sb.Append(",\"stockIds\":[");
                bool first = true;
                for (int i = 0; i < res.Rows.Count; i++)
                {
                    var pr = res.Rows[i].P;
                    // Shop and warehouse stock are summed, so 3 in shop and -3 in warehouse gives
                    // 0 and the id is left out.
                    if (pr.StockShop + pr.StockWh <= 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(pr.Id);
                }
                sb.Append(']');
            }
            sb.Append('}');
            return Json(200, sb.ToString());
        }
        /// <summary>
        /// Pulls positive integers from the first bracketed list after the quoted key, by string
        /// search rather than a JSON parser. Entries may be bare or quoted; blanks, non-numbers,
        /// zero and negatives are dropped and duplicates collapse. Example: "ids":[3,"7",0,x,3]
        /// gives {3,7}. A missing key or bracket gives an empty set.
        /// </summary>
        static HashSet<int> PcIntArray(string raw, string key)
        {
            var set = new HashSet<int>();
            if (string.IsNullOrEmpty(raw)) return set;
            int i = raw.IndexOf("\"" + key + "\"", StringComparison.Ordinal); if (i < 0) return set;
            int a = raw.IndexOf('[', i); if (a < 0) return set;
            int z = raw.IndexOf(']', a); if (z < 0) return set;
            // The segment runs from the [ to the first ] after it.
            var seg = raw.Substring(a + 1, z - a - 1);
            foreach (var t in seg.Split(','))
            {
                int v;
                if (int.TryParse(t.Trim().Trim('"'), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0) set.Add(v);
            }
            return set;
        }
        /// <summary>
        /// Deletes candidate products chosen either by an ids list or by all rows minus an except
        /// list, after checking an owner password.
        /// </summary>
        HttpRes PcDelete(HttpReq req)
        {
            var raw = BodyText(req.Body);
            string who;
            // The password comes from the body's pass field; on success who holds the owner name
            // used in the log and the batch record.
            if (!LoyAnyOwnerPassOk(ShopTicketSync.JsonStr(raw, "pass") ?? "", out who)) return Json(200, "{\"ok\":false,\"error\":\"auth\"}");
            var c = PcCritFromJson(raw);
            // all is true only for the values true or 1, quoted or not.
            bool all = ShopTicketSync.JsonBare(raw, "all").Trim('"') is string sa && (sa == "true" || sa == "1");
            var only = PcIntArray(raw, "ids");
            var except = PcIntArray(raw, "except");
            if (!all && only.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"none\"}");
            // Candidates are recomputed from the body's criteria, so only requested ids that still
            // match are deleted.
            var res = PcCompute(c, false);
            if (res == null) return Json(200, "{\"ok\":false,\"error\":\"not_ready\"}");
            var pick = new List<PcRow>();
            var wantIds = new HashSet<int>();
            for (int i = 0; i < res.Rows.Count; i++)
            {
                int pid = res.Rows[i].P.Id;
                // Example: rows 4, 5 and 6 with all=true and except={5} pick 4 and 6; with
                // all=false and ids={5,9} they pick 5, and 9 is counted as skipped below.
                bool want = all ? !except.Contains(pid) : only.Contains(pid);
                if (!want) continue;
                pick.Add(res.Rows[i]);
                wantIds.Add(pid);
            }
            int skipped = 0;
            // skipped is counted only in ids mode; in all mode it stays 0.
            if (!all) foreach (int pid in only) if (!wantIds.Contains(pid)) skipped++;
            if (pick.Count == 0) return Json(200, "{\"ok\":false,\"error\":\"none\",\"skipped\":" + skipped + "}");
            var user = (req.UserName ?? "").Trim();
            // The request's user name wins; the body's user field is used only when the request
            // has none.
            if (user.Length == 0) user = (ShopTicketSync.JsonStr(raw, "user") ?? "").Trim();
            var wsw = Stopwatch.StartNew();
            string batch;
            int done = PcDeleteRows(pick, c, user, who, req, out batch);
            // _pcLast is reset under _pcLock whether or not any row was applied.
            lock (_pcLock) _pcLast = null;
            // Logging errors are swallowed so they cannot change the response.
            try { BootLog.Mark("[prod-clean] delete batch=" + batch + " want=" + pick.Count + " done=" + done + " skipped=" + skipped + " by=" + who + " ms=" + wsw.ElapsedMilliseconds); } catch { }
            // done counts products confirmed gone from the live index, so 0 is reported as an
            // ingest error while still returning the batch name, whose files are already written.
            if (done <= 0) return Json(200, "{\"ok\":false,\"error\":\"ingest\",\"batch\":" + JsonQuote(batch) + "}");
            return Json(200, "{\"ok\":true,\"n\":" + done + ",\"want\":" + pick.Count + ",\"skipped\":" + skipped + ",\"batch\":" + JsonQuote(batch) + ",\"ms\":" + wsw.ElapsedMilliseconds + "}");
        }

        /// <summary>
        /// Recycle bin folder under the store directory, holding settings.json, index.jsonl and one
        /// jsonl file per batch.
        /// </summary>
        string PcBinDir()
        {
            return Path.Combine(StoreDir(), "prod-recycle");
        }
        /// <summary>
        /// Reads retention days from the keep field of settings.json. A missing file, an
        /// unparseable or negative value, or any exception falls back to 30; zero is accepted and
        /// PcDaysLeft treats it as no limit.
        /// </summary>
        int PcKeepDays()
        {
            try
            {
                string f = Path.Combine(PcBinDir(), "settings.json");
                if (File.Exists(f))
                {
                    string raw = File.ReadAllText(f, Encoding.UTF8);
                    int k;
                    if (int.TryParse(ShopTicketSync.JsonBare(raw, "keep").Trim('"'), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out k) && k >= 0) return k;
                }
            }
            catch { }
            return 30;
        }
        /// <summary>
        /// Appends one line to index.jsonl under _pcBinLock, creating the folder first. Flush(true)
        /// pushes the bytes to disk before returning, and FileShare.Read lets readers open the file
        /// meanwhile.
        /// </summary>
        void PcAppendIndex(string line)
        {
            lock (_pcBinLock)
            {
                Directory.CreateDirectory(PcBinDir());
                string f = Path.Combine(PcBinDir(), "index.jsonl");
                using (var fs = new FileStream(f, FileMode.Append, FileAccess.Write, FileShare.Read)) { var bb = new UTF8Encoding(false).GetBytes(line + "\n"); fs.Write(bb, 0, bb.Length); fs.Flush(true); }
            }
        }
        /// <summary>
        /// Reads under the same lock as PcAppendIndex so a line being appended is not read
        /// half-written; only lines longer than two characters starting with { are kept.
        /// </summary>
        List<string> PcIndexLines()
        {
            lock (_pcBinLock)
            {
                var outLines = new List<string>();
                string f = Path.Combine(PcBinDir(), "index.jsonl");
                if (!File.Exists(f)) return outLines;
                foreach (var l0 in File.ReadAllLines(f, Encoding.UTF8))
                    if (l0.Length > 2 && l0[0] == '{') outLines.Add(l0);
                return outLines;
            }
        }
        /// <summary>
        /// Runs the body through the app's own /api/ingest handler in-process via ServeLocal,
        /// passing the caller's auth code, device and user. Success needs a 200 reply whose body
        /// contains the literal text "ok":true.
        /// </summary>
        bool PcIngest(string body, HttpReq req)
        {
            var r = ServeLocal("POST", "/api/ingest", Encoding.UTF8.GetBytes(body), req.AuthCode ?? "", req.DeviceId ?? "", "pc", req.UserName ?? "");
            if (r == null || r.Code != 200 || r.Body == null) return false;
            string res = Encoding.UTF8.GetString(r.Body);
            return res.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
        }
        /// <summary>
        /// Deletes the picked products in stages: saves their raw product JSON to a new batch file,
        /// records the batch in the index, then sends deletion flags through ingest in chunks of
        /// 2000, stopping at the first failed chunk. Returns how many sent products are no longer
        /// live and records that in a done line.
        /// </summary>
        int PcDeleteRows(List<PcRow> pick, PcCrit c, string user, string owner, HttpReq req, out string batch)
        {
            var now = DateTime.Now;
            // The batch name is the local timestamp plus four hex characters from a new GUID, so
            // two deletes in the same second still get separate files.
            string sOw = now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0,4);
            batch = sOw;
            var ppsLocal = new List<ProdLite>(pick.Count);
            for (int tm = 0; tm < pick.Count; tm++) ppsLocal.Add(pick[tm].P);
            // rawLocal is read by the same index as pick, so rawLocal[k] is the stored JSON for
            // pick[k].
            var rawLocal = PcRawProducts(ppsLocal);
            int stN = 0; double stQ = 0, stV = 0;
            Directory.CreateDirectory(PcBinDir());
            var bf = Path.Combine(PcBinDir(), sOw + ".jsonl");
            // The batch file is written and closed before any deletion is sent, so the saved copy
            // exists even if ingest fails.
            using (var sw = new StreamWriter(bf, false, new UTF8Encoding(false)))
            {
                for (int k = 0; k < pick.Count; k++)
                {
                    var r = pick[k];
                    double q = r.P.StockShop + r.P.StockWh;
                    // Only positive combined stock counts, and cost only when positive. Example:
                    // shop 2 plus warehouse 3 at cost 4.5 adds 1 to stN, 5 to stQ and 22.5 to stV.
                    if (q > 0) { stN++; stQ += q; stV += q * (r.P.Cost > 0 ? r.P.Cost : 0); }
                    sw.Write("{\"id\":" + r.P.Id + ",\"sold\":" + JsonQuote(r.Sold) + ",\"in\":" + JsonQuote(r.In) + ",\"cr\":" + JsonQuote(r.Cr) + ",\"p\":" + rawLocal[k] + "}\n");
                }
                sw.Flush(); sw.BaseStream.Flush();
            }
            // The batch line goes in before ingest, so the batch shows in the bin even if no chunk
            // is accepted; its done line then carries n=0.
            PcAppendIndex("{\"t\":\"batch\",\"b\":" + JsonQuote(sOw) + ",\"at\":" + JsonQuote(now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)) + ",\"user\":" + JsonQuote(user ?? "") + ",\"owner\":" + JsonQuote(owner ?? "") + ",\"n\":" + pick.Count + ",\"stN\":" + stN + ",\"stQ\":" + NumInv(stQ) + ",\"stV\":" + NumInv(Math.Round(stV, 2)) + ",\"days\":" + c.Days + "}");
            // One UTC timestamp with milliseconds is shared by every deletion in the batch.
            string nowIso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            int progN = 0;
            const int ingestChunk = 2000;
            // Example: 4500 picks send 0..1999, 2000..3999 and 4000..4499; if the second chunk
            // fails, progN stays 2000 and the third is not sent.
            for (int off = 0; off < pick.Count; off += ingestChunk)
            {
                int end = Math.Min(pick.Count, off + ingestChunk);
                var sbChunk = new StringBuilder(64 + (end - off) * StkExtraDays);
                for (int k = off; k < end; k++)
                {
                    var pr = pick[k].P;
                    if (k > off) sbChunk.Append(',');
                    // Each entry names the product by id, uid and barcode and marks it deleted
                    // with the shared timestamp.
                    sbChunk.Append("{\"id\":").Append(pr.Id).Append(",\"uid\":").Append(JsonQuote(pr.Uid ?? "")).Append(",\"barcode\":").Append(JsonQuote(pr.Barcode ?? "")).Append(",\"deleted\":true,\"deletedAt\":").Append(JsonQuote(nowIso)).Append('}');
                }
                if (!PcIngest("{\"importUpsert\":true,\"pcBinDone\":true,\"products\":[" + sbChunk + "]}", req)) break;
                // Live listeners get the same chunk only after ingest accepted it; their errors
                // are ignored.
                try { NotifyLiveIngest("{\"products\":[" + sbChunk + "]}"); } catch { }
                progN = end;
            }
            // Only the first progN products, the ones actually sent, are checked against the live
            // index.
            int gone = 0;
            for (int k = 0; k < progN; k++)
                if (!PcIdLive(pick[k].P.Id)) gone++;
            if (gone < progN) { try { BootLog.Mark("[prod-clean] delete not applied n=" + (progN - gone)); } catch { } }
            PcAppendIndex("{\"t\":\"done\",\"b\":" + JsonQuote(batch) + ",\"n\":" + progN + ",\"gone\":" + gone + "}");
            return gone;
        }
        /// <summary>
        /// Rebuilds batch summaries by replaying index lines in file order. A batch line creates a
        /// summary, or replaces an earlier one of the same name in its list position while adding
        /// its N and keeping its restored set. add lines raise N, done lines set Done, restore
        /// lines add ids; lines for unknown batches are ignored.
        /// </summary>
        List<PcBatch> PcBatches()
        {
            var map = new Dictionary<string, PcBatch>(StringComparer.Ordinal);
            var outList = new List<PcBatch>();
            foreach (var line in PcIndexLines())
            {
                string t = ShopTicketSync.JsonStr(line, "t");
                string b = ShopTicketSync.JsonStr(line, "b");
                if (b.Length == 0) continue;
                if (t == "batch")
                {
                    // User starts as the owner and is replaced by the user field when that is
                    // non-empty.
                    var x = new PcBatch { B = b, At = ShopTicketSync.JsonStr(line, "at"),
                        User = ShopTicketSync.JsonStr(line, "owner")
                    };
                    string qc = ShopTicketSync.JsonStr(line, "user");
                    if (qc.Length > 0) x.User = qc;
                    int.TryParse(ShopTicketSync.JsonBare(line, "n"), out x.N);
                    int.TryParse(ShopTicketSync.JsonBare(line, "stN"), out x.StN);
                    double.TryParse(ShopTicketSync.JsonBare(line, "stQ"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out x.StQ);
                    double.TryParse(ShopTicketSync.JsonBare(line, "stV"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out x.StV);
                    int.TryParse(ShopTicketSync.JsonBare(line, "days"), out x.Days);
                    // PcDeleteRows writes no kind field, so its batches count as clean; kind one
                    // batches keep src, at and user on each item line, read by PcBinItems.
                    x.One = ShopTicketSync.JsonStr(line, "kind") == "one";
                    PcBatch old; var replaced = false;
                    // Example: two batch lines for B with n 3 and 2 give one summary with N 5, in
                    // the position where B first appeared.
                    if (map.TryGetValue(b, out old)) { x.N += old.N; x.Restored = old.Restored; replaced = true; }
                    else outList.Add(x);
                    map[b] = x;
                    if (replaced) outList[outList.IndexOf(old)] = x;
                }
                else
                {
                    PcBatch x;
                    if (!map.TryGetValue(b, out x)) continue;
                    if (t == "add")
                    {
                        int k;
                        if (int.TryParse(ShopTicketSync.JsonBare(line, "n"), out k)) x.N += k;
                    }
                    else if (t == "done")
                    {
                        int.TryParse(ShopTicketSync.JsonBare(line, "n"), out x.Done);
                    }
                    else if (t == "restore")
                    {
                        foreach (int id in PcIntArray(line, "ids")) x.Restored.Add(id);
                    }
                }
            }
            outList.Reverse(); // pi resan anlè
            return outList;
        }
        /// <summary>
        /// Days before a batch expires, rounded up: keep 30 and a batch 29.2 days old gives
        /// ceiling(0.8)=1, and 30 days or more gives 0. keep 0 returns -1, and an unparseable at
        /// gives the full keep.
        /// </summary>
        static int PcDaysLeft(PcBatch x, int keep)
        {
            if (keep <= 0) return -1; // san limit
            DateTime d;
            if (!DateTime.TryParseExact(x.At, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d))
                return keep;
            double left = keep - (DateTime.Now - d).TotalDays;
            if (left <= 0) return 0;
            return (int)Math.Ceiling(left);
        }
        /// <summary>
        /// Lists unexpired batches that removed something; expired ones are only counted in
        /// archived.
        /// </summary>
        HttpRes PcBin()
        {
            int keep = PcKeepDays();
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"keep\":").Append(keep).Append(",\"batches\":[");
            bool first = true; int archived = 0;
            foreach (var x in PcBatches())
            {
                int left = PcDaysLeft(x, keep);
                // Done, once a done line set it to 0 or more, is used as the removed count instead
                // of N.
                int removed = x.Done >= 0 ? x.Done : x.N;
                // Expiry is checked first, so an expired batch counts as archived even if it
                // removed nothing.
                if (left == 0) { archived++; continue; }
                if (removed <= 0) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"b\":").Append(JsonQuote(x.B)).Append(",\"at\":").Append(JsonQuote(x.At))
                  .Append(",\"user\":").Append(JsonQuote(x.User)).Append(",\"n\":").Append(removed)
                  .Append(",\"restored\":").Append(x.Restored.Count).Append(",\"left\":").Append(left)
                  .Append(",\"stN\":").Append(x.StN).Append(",\"stV\":").Append(NumInv(x.StV))
                  .Append(",\"days\":").Append(x.Days).Append(",\"kind\":").Append(JsonQuote(x.One?"one":"clean"))
                  .Append('}');
            }
            sb.Append("],\"archived\":").Append(archived).Append('}');
            return Json(200, sb.ToString());
        }
        /// <summary>
        /// Linear search over the replayed batches; a null or empty name returns null, and a
        /// repeated name finds its merged summary.
        /// </summary>
        PcBatch PcFindBatch(string b)
        {
            if (string.IsNullOrEmpty(b)) return null;
            foreach (var x in PcBatches()) if (x.B == b) return x;
            return null;
        }
        /// <summary>
        /// Reads a batch file's object lines, refusing names with characters invalid in file names.
        /// Clean batches stop after the removed count, so a partly ingested batch returns only the
        /// first Done products, in the order they were sent; one batches return every line.
        /// </summary>
        List<string> PcBatchLines(PcBatch x)
        {
            var outList = new List<string>();
            string f = Path.Combine(PcBinDir(), x.B + ".jsonl");
            if (x.B.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(f)) return outList;
            int want = x.One ? int.MaxValue : x.Done >= 0 ? x.Done : x.N;
            foreach (var l0 in File.ReadLines(f, Encoding.UTF8))
            {
                if (outList.Count >= want) break;
                if (l0.Length > 2 && l0[0] == '{') outList.Add(l0);
            }
            return outList;
        }
        /// <summary>
        /// A product is live when the id index holds it, non-null and not Gone; the key is the id
        /// as invariant-culture text.
        /// </summary>
        bool PcIdLive(int id)
        {
            ProdLite pr; bool ok;
            lock (_prodIdxLock)
                ok = _prodById != null && _prodById.TryGetValue(id.ToString(System.Globalization.CultureInfo.InvariantCulture), out pr) && pr != null && !pr.Gone;
            return ok;
        }
        /// <summary>
        /// Tells whether a barcode belongs to a live product, first through the barcode index, then
        /// through CodeHolderLocked, whose holder counts only when not Gone and its out flag is
        /// set. Blank barcodes are never taken, and an exception in the second lookup counts as not
        /// taken.
        /// </summary>
        bool PcBcTaken(string bc)
        {
            bc = (bc ?? "").Trim();
            if (bc.Length == 0) return false;
            lock (_prodIdxLock)
            {
                ProdLite pr;
                if (_prodByBc != null && _prodByBc.TryGetValue(bc, out pr) && pr != null && !pr.Gone) return true;
                try
                {
                    bool g;
                    var h = CodeHolderLocked(bc, out g);
                    return h != null && !h.Gone && g;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Pages through saved items of one batch, or of every unexpired batch with removals when b
        /// is *, filtered by a lowercase text query and by source. An unknown batch gives error
        /// batch. total counts filtered matches across the chosen batches, while n and restored sum
        /// file lines and restored ids regardless of filters.
        /// </summary>
        HttpRes PcBinItems(HttpReq req)
        {
            var p = req.Path ?? "";
            string b = QueryVal(p, "b") ?? "";
            var xs = new List<PcBatch>();
            if (b == "*")
            {
                int keep0 = PcKeepDays();
                foreach (var x in PcBatches())
                    if (PcDaysLeft(x, keep0) != 0 && (x.Done >= 0 ? x.Done : x.N) > 0) xs.Add(x);
            }
            else
            {
                var x = PcFindBatch(b);
                if (x == null) return Json(200, "{\"ok\":false,\"error\":\"batch\"}");
                xs.Add(x);
            }
            int off = 0, lim = 200;
            int.TryParse(QueryVal(p, "off") ?? "", out off);
            int.TryParse(QueryVal(p, "lim") ?? "", out lim);
            if (off < 0) off = 0;
            if (lim <= 0 || lim > 1000) lim = 200;
            var fq = (QueryVal(p, "q") ?? "").Trim().ToLowerInvariant();
            var fsrc = (QueryVal(p, "src") ?? "").Trim().ToLowerInvariant();
            var sb = new StringBuilder();
            int total = 0, nAll = 0, rAll = 0;
            sb.Append("{\"ok\":true,\"rows\":[");
            bool first = true;
            foreach (var x in xs)
            {
                var lines = PcBatchLines(x);
                nAll += lines.Count;
                rAll += x.Restored.Count;
                for (int k = 0; k < lines.Count; k++)
                {
                    int i = x.One ? lines.Count - 1 - k : k; // one = pi nouvo anlè
                    string line = lines[i];
                    // Items of clean batches always have source clean; one batches take src from
                    // each line.
                    string rsrc = x.One ? (ShopTicketSync.JsonStr(line, "src") ?? "") : "clean";
                    if (fsrc.Length > 0 && fsrc != rsrc) continue;
                    // p0 is the saved product object, used for both the search and the output
                    // fields.
                    string p0 = LsSubObject(line, "p");
                    if (fq.Length > 0)
                    {
                        // The match is a lowercase substring test over names, barcode and
                        // shortCode joined by spaces, so a query with a space can match across two
                        // adjacent fields.
                        var hay = (ShopTicketSync.JsonStr(p0, "name") + " " + ShopTicketSync.JsonStr(p0, "nameEs") + " " + ShopTicketSync.JsonStr(p0, "nameZh") + " " + ShopTicketSync.JsonStr(p0, "barcode") + " " + ShopTicketSync.JsonStr(p0, "shortCode")).ToLowerInvariant();
                        if (hay.IndexOf(fq, StringComparison.Ordinal) < 0) continue;
                    }
                    total++;
                    // total counts every match for paging; only matches off+1 to off+lim are
                    // written. Example: off 200 and lim 200 write matches 201 to 400.
                    if (total <= off || total > off + lim) continue;
                    int id; int.TryParse(ShopTicketSync.JsonBare(line, "id"), out id);
                    // state is restored when the id is in the batch's restored set, live when the
                    // product exists in the live index, and empty otherwise.
                    string state = x.Restored.Contains(id) ? "restored" : (PcIdLive(id) ? "live" : "");
                    if (!first) sb.Append(',');
                    first = false;
                    // Stock prefers stockShop and falls back to stock; a missing warehouse value
                    // gives 0.
                    sb.Append("{\"id\":").Append(id)
                      .Append(",\"b\":").Append(JsonQuote(x.B))
                      .Append(",\"src\":").Append(JsonQuote(rsrc))
                      .Append(",\"at\":").Append(JsonQuote(x.One ? ShopTicketSync.JsonStr(line, "at") : x.At))
                      .Append(",\"user\":").Append(JsonQuote(x.One ? ShopTicketSync.JsonStr(line, "user") : x.User))
                      .Append(",\"sold\":").Append(JsonQuote(ShopTicketSync.JsonStr(line, "sold")))
                      .Append(",\"in\":").Append(JsonQuote(ShopTicketSync.JsonStr(line, "in")))
                      .Append(",\"state\":").Append(JsonQuote(state))
                      .Append(",\"barcode\":").Append(JsonQuote(ShopTicketSync.JsonStr(p0, "barcode")))
                      .Append(",\"name\":").Append(JsonQuote(ShopTicketSync.JsonStr(p0, "name")))
                      .Append(",\"nameEs\":").Append(JsonQuote(ShopTicketSync.JsonStr(p0, "nameEs")))
                      .Append(",\"nameZh\":").Append(JsonQuote(ShopTicketSync.JsonStr(p0, "nameZh")))
                      .Append(",\"image\":").Append(JsonQuote(ShopTicketSync.JsonStr(p0, "image")))
                      .Append(",\"supplier\":").Append(JsonQuote(ShopTicketSync.JsonStr(p0, "supplier")))
                      .Append(",\"category\":").Append(JsonQuote(ShopTicketSync.JsonStr(p0, "category")))
                      .Append(",\"stock\":").Append(NumOr0(ShopTicketSync.JsonBare(p0, "stockShop"), ShopTicketSync.JsonBare(p0, "stock")))
                      .Append(",\"stockWarehouse\":").Append(NumOr0(ShopTicketSync.JsonBare(p0, "stockWarehouse"), ""))
                      .Append('}');
                }
            }
            sb.Append("],\"total\":").Append(total).Append(",\"n\":").Append(nAll).Append(",\"restored\":").Append(rAll).Append('}');
            return Json(200, sb.ToString());
        }
        /// <summary>
        /// Formats the first of two raw JSON values that parses as a number after stripping quotes.
        /// Example: an unparseable a and b "\"4\"" give 4; if neither parses the result is 0.
        /// </summary>
        static string NumOr0(string a, string b)
        {
            double v;
            if (double.TryParse((a ?? "").Trim('"'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) return NumInv(v);
            if (double.TryParse((b ?? "").Trim('"'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) return NumInv(v);
            return "0";
        }
    }
}
