/*
 * Keeps image vectors for product photos up to date by posting changed image files to a remote
 * /img/find endpoint. It also writes photo-find suggestion and verdict review records, finds each
 * barcode's latest arrival time by streaming the purchase and stocktake JSON files, and rebuilds a
 * sales aggregate on a background thread. `_pfLock` guards `_pfVecs` and `_pfRecs`. `_lastArrLock`
 * with `_lastArrGate` guards the cached arrival map and its file stamp. `_soldAllLock` with
 * `_soldAllGate` guards the sales aggregate and the maps derived from it. The long-running passes
 * sleep between steps and swallow exceptions, so a failure leaves the earlier state in place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Runs one indexing pass in two phases. Under `_pfLock` it works out which live product
        /// images lack a current vector and drops vectors for files no product uses any more.
        /// Outside the lock it fetches vectors for the missing files one by one, newest file first,
        /// and takes the lock again only to store each result.
        /// </summary>
        void PfIdxOnce()
        {
            try
            {
                List<ProdLite> sic = AcSnapshot();
                string imgDir = ProductImages.Dir(_dataDir);
                HashSet<string> live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<string> lostFiles = new List<string>();
                lock (_pfLock)
                {
                    // Called while `_pfLock` is held, before `_pfVecs` is read, so the comparison
                    // below sees the loaded vectors.
                    PfVecLoadLocked();
                    for (int si = 0; si < sic.Count; si++)
                    {
                        ProdLite pp = sic[si];
                        if (pp == null || pp.Gone) continue;
                        string f = PfOwnFile(pp);
                        // A null result means the product has no own image file. `live.Add`
                        // returning false means another product already used this file, so a
                        // shared file is checked and queued only once.
                        if (f == null || !live.Add(f)) continue;
                        PfVec vv;
                        if (_pfVecs.TryGetValue(f, out vv))
                        {
                            try
                            {
                                FileInfo fi = new FileInfo(Path.Combine(imgDir, f));
                                // A stored vector counts as current only when both the file length
                                // and the last-write ticks match. If reading the file info throws,
                                // the file is skipped and its old vector is kept.
                                if (fi.Exists && fi.Length == vv.Size && fi.LastWriteTimeUtc.Ticks == vv.Mtime)
                                    continue;
                            }
                            catch { continue; }
                        }
                        lostFiles.Add(f);
                    }
                    List<string> drop = new List<string>();
                    foreach (string k in _pfVecs.Keys)
                        if (!live.Contains(k)) drop.Add(k);
                    for (int di = 0; di < drop.Count; di++)
                        _pfVecs.Remove(drop[di]);
                    // Only removals set the dirty flag here; the save below persists them.
                    if (drop.Count > 0) _pfVecDirty = true;
                }
                string s, u;
                // With nothing to build, or without upload credentials, the pass still saves so
                // that entries dropped above are written out.
                if (lostFiles.Count == 0 || !KbUpCreds(out s, out u))
                {
                    PfVecSave();
                    return;
                }
                // Last-write ticks are read once before sorting, so the comparer stays consistent
                // and doesn't touch the disk per comparison. An unreadable file gets 0 and sorts
                // last.
                Dictionary<string, long> mt =
                    new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                for (int fi0 = 0; fi0 < lostFiles.Count; fi0++)
                {
                    long tk = 0;
                    try { tk = File.GetLastWriteTimeUtc(Path.Combine(imgDir, lostFiles[fi0])).Ticks; }
                    catch { }
                    mt[lostFiles[fi0]] = tk;
                }
                lostFiles.Sort(delegate(string a, string b)
                {
                    // Comparing b to a gives descending order: ticks 200 come before ticks 100.
                    // Equal ticks fall back to ordinal file name, so the order is deterministic.
                    int cm = mt[b].CompareTo(mt[a]);
                    return cm != 0 ? cm : string.CompareOrdinal(a, b);
                });
                // The deadline caps how long the loop waits for a quiet period: 30 minutes from
                // the last processed file. It is pushed forward after each file.
                long deadline = DateTime.UtcNow.AddMinutes(30).Ticks;
                int built = 0;
                for (int q = 0; q < lostFiles.Count; q++)
                {
                    // Polls every 5 seconds until PfIdxQuietNow allows work. If the deadline
                    // passes first, progress is saved and the pass ends.
                    while (!PfIdxQuietNow())
                    {
                        if (DateTime.UtcNow.Ticks > deadline) { PfVecSave(); return; }
                        Thread.Sleep(5000);
                    }
                    string fp = Path.Combine(imgDir, lostFiles[q]);
                    byte[] bytes;
                    FileInfo fi;
                    try
                    {
                        fi = new FileInfo(fp);
                        // Files under 64 bytes or over 600000 bytes are skipped without a request,
                        // and so are files that vanished or can't be read. They stay missing and
                        // are retried on the next pass.
                        if (!fi.Exists || fi.Length < 64 || fi.Length > 600000) continue;
                        bytes = File.ReadAllBytes(fp);
                    }
                    catch { continue; }
                    int code;
                    string body = KbUpPost("/img/find",
                        "{\"image\":" + JsonQuote(Convert.ToBase64String(bytes)) + ",\"only\":\"vec\"}",
                        s, u, out code);
                    // No response pauses indexing for 10 minutes; a 404 or 403 pauses it for 60.
                    // `_pfIdxPauseUntil` is written with Interlocked because other threads read
                    // it. Breaking out still reaches the final save.
                    if (body == null || code == 404 || code == 403)
                    {
                        Interlocked.Exchange(ref _pfIdxPauseUntil,
                            DateTime.UtcNow.AddMinutes(body == null ? 10 : 60).Ticks);
                        break;
                    }
                    // On 503 or 429 the loop waits 30 seconds and moves to the next file. This
                    // file isn't retried in this pass, and the deadline reset and 6-second pause
                    // are skipped.
                    if (code == 503 || code == 429) { Thread.Sleep(30000); continue; }
                    Dictionary<string, object> d = WsParse(body) as Dictionary<string, object>;
                    // A body that isn't an object or has no usable "vec" produces no entry, so the
                    // file is requested again on a later pass.
                    float[] vec = d != null ? PfVecOf(WsArr(WsGet(d, "vec"))) : null;
                    if (vec != null)
                    {
                        PfVec qv = PfQuant(vec);
                        if (qv != null)
                        {
                            // Size and mtime come from the FileInfo taken before the bytes were
                            // read. A file rewritten after that point won't match on the next pass
                            // and is rebuilt.
                            qv.Size = fi.Length;
                            qv.Mtime = fi.LastWriteTimeUtc.Ticks;
                            lock (_pfLock) { _pfVecs[lostFiles[q]] = qv; _pfVecDirty = true; }
                            built++;
                        }
                    }
                    // Saves every 25 built vectors, for example after the 25th and the 50th, so a
                    // long pass loses little if it stops.
                    if (built > 0 && (built % 25) == 0) PfVecSave();
                    deadline = DateTime.UtcNow.AddMinutes(30).Ticks;
                    Thread.Sleep(6000);
                }
                PfVecSave();
            }
            catch { }
        }

        /// <summary>
        /// The uid is built from the first 8 hex characters of the SHA-1 of the device id ("host"
        /// if hashing throws), the device tag, "-photo-find-" and the fid. The same fid on the same
        /// device always gives the same uid, which links a suggestion event to its later verdict.
        /// </summary>
        string PfRevUid(string fid, HttpReq req)
        {
            string home = "";
            try { home = Sha1Hex(DeviceId() ?? ""); } catch { }
            return (home.Length >= 8 ? home.Substring(0, 8) : "host")
                + "-" + KbDevTag(req) + "-photo-find-" + fid;
        }

        /// <summary>
        /// Writes the "ev" record for a suggestion, keyed by the record's own time. The score is
        /// r.Top rounded to 4 places, and the "why" entry repeats it rounded to 3.
        /// </summary>
        void PfRevEv(PfRec r, HttpReq req)
        {
            StringBuilder sb = new StringBuilder(1024);
            sb.Append("{\"v\":1,\"uid\":").Append(JsonQuote(PfRevUid(r.Fid, req)))
              .Append(",\"kind\":\"photo-find\",\"dv\":").Append(JsonQuote(KbDevTag(req)));
            sb.Append(",\"aiAt\":").Append(JsonQuote(AlzIso(r.At)))
              .Append(",\"mode\":\"suggest\",\"score\":")
              .Append(NumInv(Math.Round(r.Top, 4)));
            // r.In and r.Ai are appended unquoted, so they must already hold valid JSON values.
            sb.Append(",\"in\":").Append(r.In).Append(",\"ai\":").Append(r.Ai);
            sb.Append(",\"why\":[\"top:").Append(NumInv(Math.Round(r.Top, 3))).Append("\"]");
            sb.Append(",\"model\":\"photofind@r67/siglip2-b16\"")
              .Append(",\"src\":\"PhotoFind\",\"ver\":").Append(JsonQuote("3.9.558.73")).Append('}');
            AlzRevWrite("ev", r.At, sb.ToString());
        }

        /// <summary>
        /// Records a user's verdict on a photo-find suggestion and returns it. A fid outside 8–40
        /// characters after trimming is rejected with 400. If no suggestion record is held for the
        /// fid, aiAt falls back to the current time, the score to 0, and "in"/"ai" are left out.
        /// </summary>
        HttpRes PfJudge(HttpReq req, Dictionary<string, object> body, string op)
        {
            string fid = WsStr(body, "fid").Trim();
            if (fid.Length < 8 || fid.Length > 40) return Json(400, "{\"ok\":false,\"error\":\"fid\"}");
            PfRec r;
            lock (_pfLock) _pfRecs.TryGetValue(fid, out r);
            string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            int rank = (int)WsNum(body, "rank");
            string src = WsStr(body, "src") == "yun" ? "yun" : "shop";
            // op "none" means the suggestion was wrong. Choosing rank 0 from the shop source means
            // it was right. Anything else is "edited": for example rank 2 from "shop", or any rank
            // from "yun".
            string verdict = op == "none" ? "wrong"
                : (rank == 0 && src == "shop" ? "right" : "edited");
            // For op "none" there is no chosen product, so human stays empty and the "human" field
            // is omitted.
            string human = op == "none" ? "" :
                "{\"id\":" + ((long)WsNum(body, "id")).ToString(CultureInfo.InvariantCulture)
              + ",\"b\":" + JsonQuote(YunImg.NormBarcode(WsStr(body, "b")))
              + ",\"src\":" + JsonQuote(src)
              + ",\"rank\":" + rank.ToString(CultureInfo.InvariantCulture) + "}";
            string uid = PfRevUid(fid, req), who = KbReqUser(req);
            StringBuilder sb = new StringBuilder(1024);
            // The record id is the SHA-1 of uid, verdict and human joined by "|". Repeating the
            // same judgement yields the same id, while a different pick yields a new one.
            sb.Append("{\"v\":1,\"t\":\"rev\",\"id\":")
              .Append(JsonQuote(Sha1Hex(uid + "|" + verdict + "|" + human)))
              .Append(",\"uid\":").Append(JsonQuote(uid))
              .Append(",\"kind\":\"photo-find\",\"dv\":").Append(JsonQuote(KbDevTag(req)));
            // An empty user name, or one that passes KbOwnerOk, is tagged "owner"; any other user
            // is tagged "staff".
            sb.Append(",\"role\":").Append(JsonQuote(who.Length == 0 || KbOwnerOk(who) ? "owner" : "staff"))
              .Append(",\"aiAt\":").Append(JsonQuote(AlzIso(r != null ? r.At : at)))
              .Append(",\"at\":").Append(JsonQuote(AlzIso(at)));
            sb.Append(",\"mode\":\"suggest\",\"verdict\":").Append(JsonQuote(verdict))
              .Append(",\"score\":")
              .Append(NumInv(Math.Round(r != null ? r.Top : 0, 4)));
            if (r != null) sb.Append(",\"in\":").Append(r.In).Append(",\"ai\":").Append(r.Ai);
            if (human.Length > 0) sb.Append(",\"human\":").Append(human);
            sb.Append(",\"model\":\"photofind@r67/siglip2-b16\"")
              .Append(",\"src\":\"PhotoFind\",\"ver\":").Append(JsonQuote("3.9.558.73")).Append('}');
            AlzRevWrite("rv", at, sb.ToString());
            return Json(200, "{\"ok\":true,\"verdict\":" + JsonQuote(verdict) + "}");
        }

        /// <summary>
        /// Returns, for each distinct non-empty barcode, the later of two sources: the cached back
        /// index and CiIntakeOf. Both are strings starting "yyyy-MM-dd", so an ordinal comparison
        /// picks the later time. If either source throws it is treated as empty. Barcodes with no
        /// time from either source are left out of the result.
        /// </summary>
        Dictionary<string, string> LastArrivalFor(List<string> bcs)
        {
            Dictionary<string, string> m =
                new Dictionary<string, string>(StringComparer.Ordinal);
            if (bcs == null || bcs.Count == 0) return m;
            Dictionary<string, string> back = null;
            try { back = LastArrBackIndex(); } catch { back = null; }
            Dictionary<string, string> byId =
                new Dictionary<string, string>(StringComparer.Ordinal);
            // CiIntakeOf fills byId, which is then looked up by the same barcode strings. Its
            // values are normalized before comparing so their format matches the index.
            try { CiIntakeOf(bcs, byId, null); } catch { }
            for (int i = 0; i < bcs.Count; i++)
            {
                string bc = bcs[i];
                if (string.IsNullOrEmpty(bc) || m.ContainsKey(bc)) continue;
                string v = "", b;
                if (back != null && back.TryGetValue(bc, out b) && b != null) v = b;
                if (byId.TryGetValue(bc, out b))
                {
                    b = LastArrNorm(b);
                    if (string.CompareOrdinal(b, v) > 0) v = b;
                }
                if (v.Length > 0) m[bc] = v;
            }
            return m;
        }
        /// <summary>
        /// The stamp is "length:lastWriteTicks", or "-" when the path is empty, missing or
        /// unreadable. Any change in size or write time changes the stamp.
        /// </summary>
        static string LastArrFileStamp(string f)
        {
            try
            {
                if (!string.IsNullOrEmpty(f) && File.Exists(f))
                {
                    FileInfo fi = new FileInfo(f);
                    return fi.Length.ToString(CultureInfo.InvariantCulture) + ":" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }
            return "-";
        }
        /// <summary>
        /// The first call builds the map synchronously. `_lastArrGate` plus a recheck makes
        /// concurrent first callers wait for, and share, a single build. Later calls return the
        /// current map at once. When the combined file stamp differs and no rebuild is running
        /// (`_lastArrBusy` swapped from 0 to 1), a low-priority thread rebuilds it, and callers
        /// keep the old map until the swap.
        /// </summary>
        Dictionary<string, string> LastArrBackIndex()
        {
            string stamp = LastArrFileStamp(PurchasesStoreFile()) + "|"
                         + LastArrFileStamp(StocktakeHistoryFile());
            Dictionary<string, string> m;
            string old;
            lock (_lastArrLock) { m = _lastArrBack; old = _lastArrStamp; }
            if (m == null)
            {
                lock (_lastArrGate)
                {
                    Dictionary<string, string> cur;
                    lock (_lastArrLock) cur = _lastArrBack;
                    if (cur != null) return cur;
                    Dictionary<string, string> nm = null;
                    try { nm = LastArrBuild(); } catch { nm = null; }
                    lock (_lastArrLock)
                    {
                        if (_lastArrBack == null)
                        {
                            _lastArrBack = nm ?? new Dictionary<string, string>(StringComparer.Ordinal);
                            // A failed first build stores an empty map with an empty stamp. That
                            // never equals a real stamp, so the next call starts a background
                            // retry.
                            _lastArrStamp = (nm != null) ? stamp : "";
                        }
                        return _lastArrBack;
                    }
                }
            }
            if (!string.Equals(old, stamp, StringComparison.Ordinal)
                && Interlocked.CompareExchange(ref _lastArrBusy, 1, 0) == 0)
            {
                try
                {
                    new Thread(delegate()
                    {
                        try
                        {
                            Dictionary<string, string> nm = LastArrBuild();
                            // A null build means a scan failed. The old map and stamp are kept, so
                            // the next call with the same files tries again.
                            if (nm != null) lock (_lastArrLock) { _lastArrBack = nm; _lastArrStamp = stamp; }
                        }
                        catch { }
                        finally { Interlocked.Exchange(ref _lastArrBusy, 0); }
                    }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
                }
                catch { Interlocked.Exchange(ref _lastArrBusy, 0); }
            }
            return m;
        }

        /// <summary>
        /// Scans purchases, then stocktake history; if either scan fails the whole build returns
        /// null. Item barcodes go straight into byBc. Record ids in byId are resolved through
        /// `_prodById` to the product's trimmed, lower-cased barcode. LastArrPut keeps the later
        /// time wherever both paths supply one.
        /// </summary>
        Dictionary<string, string> LastArrBuild()
        {
            Dictionary<string, string> byBc =
                new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> byId =
                new Dictionary<string, string>(StringComparer.Ordinal);
            if (!LastArrScan(PurchasesStoreFile(), false, byBc, byId)) return null;
            if (!LastArrScan(StocktakeHistoryFile(), true, byBc, byId)) return null;
            if (byId.Count > 0)
            {
                List<KeyValuePair<string, string>> ids =
                    new List<KeyValuePair<string, string>>(byId);
                int p = 0;
                while (p < ids.Count)
                {
                    // Works in batches of 4000, releasing `_prodIdxLock` and yielding between
                    // batches so other users of the product index aren't blocked for the whole
                    // list.
                    int end = Math.Min(ids.Count, p + 4000);
                    lock (_prodIdxLock)
                    {
                        for (; p < end; p++)
                        {
                            // With no product index the loop still advances p, so the batch ends
                            // without adding anything.
                            if (_prodById == null) continue;
                            ProdLite pr;
                            if (!_prodById.TryGetValue(ids[p].Key, out pr) || pr == null
                                || pr.Gone || string.IsNullOrEmpty(pr.Barcode)) continue;
                            LastArrPut(byBc, pr.Barcode.Trim().ToLowerInvariant(), ids[p].Value);
                        }
                    }
                    Thread.Sleep(0);
                }
            }
            return byBc;
        }

        /// <summary>
        /// Keeps the ordinally greater value per key, which for same-format time strings is the
        /// later one. Empty keys, empty values and keys over 64 characters are ignored.
        /// </summary>
        static void LastArrPut(Dictionary<string, string> m, string k, string v)
        {
            if (string.IsNullOrEmpty(k) || k.Length > 64 || string.IsNullOrEmpty(v)) return;
            string o;
            if (!m.TryGetValue(k, out o) || string.CompareOrdinal(v, o) > 0) m[k] = v;
        }
        /// <summary>
        /// Returns true for an empty path or a missing file, which contributes nothing, and false
        /// if opening or parsing fails. Items reported by onItem are buffered in recItems until
        /// their enclosing record closes; then each item's barcode gets that record's "lt" time.
        /// </summary>
        static bool LastArrScan(string file, bool stk,
            Dictionary<string, string> byBc, Dictionary<string, string> byId)
        {
            try { if (string.IsNullOrEmpty(file) || !File.Exists(file)) return true; }
            catch { return true; }
            List<string[]> recItems = new List<string[]>();
            LastArrItemFn onItem = delegate(string ij)
            {
                // Item text over 400 characters is ignored. The barcode token is read after the
                // "b" key, or after "p" when there is no "b".
                if (ij == null || ij.Length > 400) return;
                int bi = ij.IndexOf("\"b\"", StringComparison.Ordinal);
                int pi = ij.IndexOf("\"p\"", StringComparison.Ordinal);
                string ibc = FbEXtractToken(ij, bi >= 0 ? bi : pi);
                if (ibc.Length > 0) recItems.Add(new string[] { ibc, ij });
            };
            LastArrRecFn onRec = delegate(string rec)
            {
                // Records over 1048576 characters are ignored. The last "lt" in the record text is
                // used.
                if (rec == null || rec.Length > 1048576) return;
                int lt = rec.LastIndexOf("\"lt\"", StringComparison.Ordinal);
                if (lt < 0) return;
                string v = LastArrNorm(FbEXtractToken(rec, lt));
                if (v.Length == 0) return;
                LastArrPut(byId, stk ? FbEXtractToken(rec, rec.IndexOf("\"id\"", StringComparison.Ordinal)) : FbEXtractToken(rec, rec.IndexOf("\"id\"", StringComparison.Ordinal)), v);
                for (int i = 0; i < recItems.Count; i++)
                    LastArrPut(byBc, recItems[i][0], v);
                recItems.Clear();
            };
            try
            {
                // Sharing ReadWrite and Delete lets the file be scanned while other code holds it
                // open for writing; the buffer is 64 KiB.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1 << 16))
                    return LastArrStream(fs, onItem, onRec);
            }
            catch { return false; }
        }

        /// <summary>
        /// Turns a time string into local "yyyy-MM-dd HH:mm:ss" form, or "" if unusable. Strings
        /// shorter than 10 characters are rejected.
        /// </summary>
        static string LastArrNorm(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length < 10) return "";
            int t = s.IndexOf('T');
            // A 'T' followed by a zone (a trailing Z, or '+' or '-' after the T) is parsed as an
            // offset and converted to local time. Without a zone, the text is kept as written.
            bool ranged = t > 0 && (s.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                || s.IndexOf('+', t) > 0 || s.IndexOf('-', t) > 0);
            DateTimeOffset dto;
            if (ranged && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out dto))
                return dto.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Without a zone, "yyyy-MM-ddTHH:mm:ss.fff" becomes "yyyy-MM-dd HH:mm:ss": T becomes a
            // space, the fraction is cut at the first '.' from index 10, and the result is capped
            // at 19 characters. Only the date part is validated.
            s = s.Replace('T', ' ');
            int dot = s.IndexOf('.', 10);
            if (dot > 0) s = s.Substring(0, dot);
            if (s.Length > 19) s = s.Substring(0, 19);
            DateTime dt;
            if (!DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return "";
            return s;
        }

        /// <summary>
        /// Scans JSON bytes, tracking nesting depth and whether the scanner is inside a string
        /// (with backslash escapes), so braces inside strings don't count. Depth rises on '{' or
        /// '[' and falls on '}' or ']'. An object opened from depth 2 to 3 is a record, reported
        /// when depth returns to 2. An object opened from depth 4 to 5 is an item, reported when
        /// depth returns to 4. Returns false if depth goes negative or the stream ends with depth
        /// not 0.
        /// </summary>
        static bool LastArrStream(Stream fs, LastArrItemFn onItem, LastArrRecFn onRec)
        {
            byte[] buf = new byte[1 << 18];
            MemoryStream cur = new MemoryStream(), item = new MemoryStream();
            int depth = 0;
            bool inStr = false, esc = false, inItem = false;
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    byte b = buf[i];
                    int d0 = depth;
                    if (inStr)
                    {
                        if (esc) esc = false;
                        else if (b == 0x5C) esc = true;
                        else if (b == 0x22) inStr = false;
                    }
                    else if (b == 0x22) inStr = true;
                    else if (b == 0x7B || b == 0x5B) depth++;
                    else if (b == 0x7D || b == 0x5D)
                    {
                        depth--;
                        if (depth < 0) return false;
                    }
                    // For example, in {"k":[{"id":..,"items":[{"b":..}]}]} the outer '{' is depth
                    // 1, '[' 2, the record '{' 3, the items '[' 4 and each item '{' 5.
                    if (!inItem && d0 == 4 && depth == 5 && b == 0x7B)
                    {
                        inItem = true;
                        item.SetLength(0);
                    }
                    if (inItem)
                    {
                        // Item text is capped at 1 MiB; bytes past the cap are dropped but the
                        // truncated text is still reported.
                        if (item.Length < (1 << 20)) item.WriteByte(b);
                        if (depth == 4 && d0 == 5)
                        {
                            inItem = false;
                            try { onItem(Encoding.UTF8.GetString(item.GetBuffer(), 0, (int)item.Length)); }
                            catch { }
                        }
                        // Item bytes are kept out of the record buffer, so record text never
                        // contains its items.
                        continue;
                    }
                    if (d0 == 2 && depth == 3) cur.SetLength(0);
                    // Only bytes read at depth 3 itself are stored, so the record text holds just
                    // its top-level keys, like "id" and "lt", and is capped at 65536 bytes.
                    if (d0 >= 3 && depth >= 3 && d0 <= 3 && depth <= 3)
                    {
                        if (cur.Length < (1 << 16)) cur.WriteByte(b);
                    }
                    else if (d0 == 2 && depth == 3) cur.WriteByte(b);
                    if (d0 == 3 && depth == 2)
                    {
                        cur.WriteByte(b);
                        try { onRec(Encoding.UTF8.GetString(cur.GetBuffer(), 0, (int)cur.Length)); }
                        catch { }
                        cur.SetLength(0);
                    }
                }
            }
            return depth == 0;
        }

        /// <summary>
        /// Reports the sales file path with ticks 0 and bytes -1 when the file is missing or can't
        /// be read.
        /// </summary>
        void SoldSalesStamp(out string path, out long ticks, out long bytes)
        {
            path = SalesFile();
            ticks = 0;
            bytes = -1;
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    FileInfo fi = new FileInfo(path);
                    ticks = fi.LastWriteTimeUtc.Ticks;
                    bytes = fi.Length;
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the live sales, then the recent sales, under `_liveLock`. The signature combines
        /// the count with the length and hash of the first and last entries: a cheap change marker
        /// rather than a full comparison.
        /// </summary>
        List<string> SoldLiveCopy(out string sig)
        {
            List<string> all;
            lock (_liveLock)
            {
                all = new List<string>(_recentSalesList.Count + _liveSales.Count);
                for (int i = 0; i < _liveSales.Count; i++) all.Add(_liveSales[i]);
                for (int i = 0; i < _recentSalesList.Count; i++) all.Add(_recentSalesList[i]);
            }
            string head = all.Count > 0 ? (all[0] ?? "") : "";
            string tail = all.Count > 0 ? (all[all.Count - 1] ?? "") : "";
            sig = all.Count.ToString(CultureInfo.InvariantCulture) + "|"
                + head.Length + ":" + head.GetHashCode() + "|"
                + tail.Length + ":" + tail.GetHashCode();
            return all;
        }

        /// <summary>
        /// Builds a fresh sales aggregate. A sales file of at least 2 bytes is streamed; otherwise
        /// the module bytes are read instead. Live and recent sales are then folded in. ok turns
        /// false only if streaming reports failure or the scan throws, while a failing live entry
        /// is just skipped.
        /// </summary>
        ShopTicketSync.SupSalesAgg SoldScanAll(out long ticks, out long bytes, out bool ok)
        {
            string path; SoldSalesStamp(out path, out ticks, out bytes);
            ShopTicketSync.SupSalesAgg agg = new ShopTicketSync.SupSalesAgg();
            agg.PlSeq = PlSeqNow();
            Stopwatch sw = Stopwatch.StartNew();
            ok = true;
            try
            {
                if (bytes >= 2)
                    ok = ShopTicketSync.StreamSalesFileToSupAgg(path, "", "", agg);
                else
                {
                    byte[] raw = ReadSalesModuleBytes();
                    if (raw != null) ShopTicketSync.SalesBytesToSupAgg(raw, "", "", agg);
                }
            }
            catch { ok = false; }
            string sig = null;
            List<string> ring = SoldLiveCopy(out sig);
            for (int j = 0; j < ring.Count; j++)
            {
                try { ShopTicketSync.AddSaleJsonToSupAgg(ring[j], "", "", agg); }
                catch { }
            }
            agg.SalePos.Clear();
            agg.SaleNeg.Clear();
            agg.ScanMs = sw.ElapsedMilliseconds;
            return agg;
        }

        /// <summary>
        /// Replaces the aggregate and its file stamp, and clears the live signature and the derived
        /// id and barcode maps so they are rebuilt against the new aggregate.
        /// </summary>
        void SoldSwapIn(ShopTicketSync.SupSalesAgg a, long ticks, long bytes)
        {
            lock (_soldAllLock)
            {
                _soldAll = a;
                _soldAllTicks = ticks;
                _soldAllBytes = bytes;
                _soldAllAtUtc = DateTime.UtcNow.Ticks;
                _soldAllLiveSig = "";
                _soldById = null;
                _soldByBc = null;
                _soldMapN = 0;
            }
        }

        /// <summary>
        /// Repeated calls are ignored while `_soldAllScanning` is set, and `_soldAllGate` keeps
        /// scans from overlapping. A failed scan keeps the previous aggregate and only updates
        /// `_soldAllAtUtc`, recording when the attempt was made.
        /// </summary>
        void SoldRescanInBackground()
        {
            if (_soldAllScanning) return;
            _soldAllScanning = true;
            Thread th = new Thread(delegate()
            {
                try
                {
                    lock (_soldAllGate)
                    {
                        long ticks, bytes;
                        bool ok;
                        ShopTicketSync.SupSalesAgg a = SoldScanAll(out ticks, out bytes, out ok);
                        if (ok) SoldSwapIn(a, ticks, bytes);
                        else lock (_soldAllLock)
                        {
                            _soldAllAtUtc = DateTime.UtcNow.Ticks;
                        }
                    }
                }
                catch { }
                finally { _soldAllScanning = false; }
            });
            th.IsBackground = true;
            try { th.Priority = ThreadPriority.BelowNormal; } catch { }
            th.Start();
        }

        /// <summary>
        /// Appends index k to the list for key, creating a list with capacity 2 on first use. Empty
        /// keys are skipped.
        /// </summary>
        static void SoldMapAdd(Dictionary<string, List<int>> m, string key, int k)
        {
            if (key.Length == 0) return;
            List<int> l;
            if (!m.TryGetValue(key, out l)) { l = new List<int>(2); m[key] = l; }
            l.Add(k);
        }

        /// <summary>
        /// Splits "barcode~id" and trims both parts: "123~45" gives barcode "123" and id "45", and
        /// "0~45" gives an empty barcode with id "45". When both are present and IsDupBarcode(id)
        /// holds, the id is dropped and the rule is keyed on the barcode alone.
        /// </summary>
        SoldRule SoldBatchRule(string one)
        {
            int q = one.IndexOf('~');
            string bc = (q >= 0 ? one.Substring(0, q) : one).Trim();
            string id = (q >= 0 ? one.Substring(q + 1) : "").Trim();
            if (bc == "0") bc = "";
            if (bc.Length > 0 && id.Length > 0 && IsDupBarcode(id)) id = "";
            return SoldRuleFor(bc, id);
        }

        /// <summary>
        /// Gives each aggregate index k a slot in the parallel ids/bcs/qty lists the first time any
        /// caller sees it, recorded in at. The quantity is PosQty minus NegQty. For example, k=7
        /// first seen when ids holds 3 entries gets slot 3.
        /// </summary>
        static void SoldBatchTake(ShopTicketSync.SupSalesAgg a, List<int> l,
            List<int> mine, Dictionary<int, int> at,
            List<string> ids, List<string> bcs, List<double> qty)
        {
            for (int j = 0; j < l.Count; j++)
            {
                int k = l[j], s;
                if (!at.TryGetValue(k, out s))
                {
                    s = ids.Count;
                    at[k] = s;
                    ids.Add(a.KeyId[k] ?? "");
                    bcs.Add(a.KeyBc[k] ?? "");
                    qty.Add(a.PosQty[k] - a.NegQty[k]);
                }
                // mine gets each slot at most once, even if l repeats an index.
                if (!mine.Contains(s)) mine.Add(s);
            }
        }

    }
}
