/*
 * Keeps a shared set of sticky notes and a separate yigo layout in the store folder and serves
 * both as JSON. MemoApply locks _memoLock, loads memos.json into notes, deletion stamps ("gone")
 * and allowed layout keys, merges any posted set by timestamp, trims to the newest entries, writes
 * only when something changed, and replies with the merged set, a revision and the host clock.
 * MemoRev derives that revision from the file's size and write time. HandleYigoLayout stores one
 * layout object whole, revisioned by a SHA-256 prefix of its bytes so clients can poll and get
 * "same".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== 便签（store\memos.json）=====
        // {"notes":[{"id":..,"ts":ms,...}],"gone":[{"id":..,"ts":ms}],"layout":{"memoW":..,"memoP…":..}}
        // Every device posts what it holds; the host keeps the newer copy of each note (by ts),
        // remembers deletions in "gone" so an old copy cannot bring a note back, and answers
        // with the merged set.
        private readonly object _memoLock = new object();

        private string MemosFile()
        {
            return Path.Combine(StoreDir(), "memos.json");
        }

        /// <summary>Revision of the memo set: the file's size and write time ("0" with no file).</summary>
        private string MemoRev()
        {
            try
            {
                FileInfo fi = new FileInfo(MemosFile());
                if (!fi.Exists) return "0";
                // Any rewrite changes the size or the write time, so the rev changes; a stat
                // failure gives "", which never equals the "0" of a missing file.
                return fi.Length.ToString("x", CultureInfo.InvariantCulture) + "-" + fi.LastWriteTimeUtc.Ticks.ToString("x", CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        private static string MemoQuote(string s)
        {
            return JsonQuote(s ?? "");
        }

        /// <summary>Host clock in Unix milliseconds; devices stamp their edits against it.</summary>
        private static long MemoNowMs()
        {
            // Truncated to whole milliseconds since 1970 UTC, the same scale as the "ts" stamps
            // devices send.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static long MemoTs(Dictionary<string, object> o)
        {
            object v = MiniJson.Get(o, "ts");
            // MiniJson yields numbers as double; a missing or non-numeric stamp reads as 0, older
            // than any stamped copy.
            return v is double ? (long)(double)v : 0L;
        }

        private static string MemoId(object v)
        {
            Dictionary<string, object> o = v as Dictionary<string, object>;
            string id = o != null ? MiniJson.Str(o, "id") : (v as string ?? "");
            id = id.Trim();
            // Ids over 64 characters become "", and every caller skips empty ids, so such notes
            // and deletions are dropped.
            return id.Length > 64 ? "" : id;
        }

        private static bool MemoLayoutKey(string k)
        {
            foreach (string p in MemoLayoutKeys)
            {
                // A pattern ending in "*" matches by prefix (for example "ab*" accepts "abc"); any
                // other pattern must match exactly.
                if (p.EndsWith("*", StringComparison.Ordinal) ? k.StartsWith(p.Substring(0, p.Length - 1), StringComparison.Ordinal) : k == p)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// o == null only reads. Otherwise merges the posted notes, deletions ("gone", or
        /// "cleared":true for everything the post no longer holds) and layout keys into
        /// memos.json. Returns the merged set; sc is the HTTP status.
        /// </summary>
        private string MemoApply(Dictionary<string, object> o, out int sc)
        {
            lock (_memoLock)
            {
                string path = MemosFile();
                byte[] raw;
                // On a failed store read nothing is merged or written, so the file is never
                // replaced by a set built from nothing.
                if (!ReadStoreForWrite(path, out raw)) { sc = 503; return "{\"ok\":false,\"error\":\"store_read\"}"; }
                Dictionary<string, object> doc = null;
                if (raw != null && raw.Length > 0)
                {
                    // A corrupt or non-object file reads as empty; the next change then overwrites
                    // it.
                    try { doc = MiniJson.Parse(Encoding.UTF8.GetString(raw).Trim().TrimStart('\uFEFF')) as Dictionary<string, object>; }
                    catch { doc = null; }
                }
                List<Dictionary<string, object>> notes = new List<Dictionary<string, object>>();
                Dictionary<string, long> gone = new Dictionary<string, long>(StringComparer.Ordinal);
                Dictionary<string, object> layout = new Dictionary<string, object>(StringComparer.Ordinal);
                if (doc != null)
                {
                    List<object> ln = MiniJson.Get(doc, "notes") as List<object>;
                    if (ln != null) foreach (object x in ln) { Dictionary<string, object> n = x as Dictionary<string, object>; if (n != null && MemoId(n).Length > 0) notes.Add(n); }
                    List<object> lg = MiniJson.Get(doc, "gone") as List<object>;
                    // Deletions may be bare id strings (stamp 0) or {id,ts} objects; a later
                    // duplicate id overwrites an earlier one.
                    if (lg != null) foreach (object x in lg) { string id = MemoId(x); if (id.Length > 0) gone[id] = x is Dictionary<string, object> ? MemoTs((Dictionary<string, object>)x) : 0L; }
                    Dictionary<string, object> ly = MiniJson.Get(doc, "layout") as Dictionary<string, object>;
                    if (ly != null) foreach (KeyValuePair<string, object> kv in ly) if (MemoLayoutKey(kv.Key)) layout[kv.Key] = kv.Value;
                }

                bool changed = false;
                if (o != null)
                {
                    long now = MemoNowMs();
                    HashSet<string> posted = new HashSet<string>(StringComparer.Ordinal);
                    List<object> inNotes = MiniJson.Get(o, "notes") as List<object>;
                    if (inNotes != null)
                    {
                        foreach (object x in inNotes)
                        {
                            Dictionary<string, object> n = x as Dictionary<string, object>;
                            string id = MemoId(n);
                            if (id.Length == 0) continue;
                            posted.Add(id);
                            // A note posted without a stamp counts as edited now.
                            if (!(MiniJson.Get(n, "ts") is double)) n["ts"] = (double)now;
                            long ts = MemoTs(n);
                            long gt;
                            // A deletion at or after the note's stamp wins: with gone at 1000,
                            // posted copies stamped 900 or 1000 are skipped, while 1001 goes on
                            // and brings the note back.
                            if (gone.TryGetValue(id, out gt) && gt >= ts) continue;
                            int at = notes.FindIndex(delegate (Dictionary<string, object> m) { return MemoId(m) == id; });
                            if (at < 0) { notes.Add(n); changed = true; }
                            else if (ts >= MemoTs(notes[at]) && KbJson(n) != KbJson(notes[at])) { notes[at] = n; changed = true; }
                        }
                    }
                    List<object> inGone = MiniJson.Get(o, "gone") as List<object>;
                    if (inGone != null)
                    {
                        foreach (object x in inGone)
                        {
                            string id = MemoId(x);
                            if (id.Length == 0) continue;
                            long ts = x is Dictionary<string, object> ? MemoTs((Dictionary<string, object>)x) : 0L;
                            // A deletion with no positive stamp counts as made now.
                            if (ts <= 0) ts = now;
                            long gt;
                            // A deletion stamp only moves forward; an older repeat of a known
                            // deletion changes nothing.
                            if (!gone.TryGetValue(id, out gt) || ts > gt) { gone[id] = ts; changed = true; }
                        }
                    }
                    object cl = MiniJson.Get(o, "cleared");
                    // Every stored note not in this post gets deleted as of now; posted ids count
                    // even when a deletion made them skip above.
                    if (cl is bool && (bool)cl)
                    {
                        foreach (Dictionary<string, object> n in notes)
                        {
                            string id = MemoId(n);
                            if (!posted.Contains(id)) { gone[id] = now; changed = true; }
                        }
                    }
                    // A deletion newer than a note's last edit removes it.
                    int before = notes.Count;
                    // This pass also removes stored notes hit by deletions posted in this call,
                    // not only the ones just added.
                    notes.RemoveAll(delegate (Dictionary<string, object> n) { long gt; return gone.TryGetValue(MemoId(n), out gt) && gt >= MemoTs(n); });
                    if (notes.Count != before) changed = true;
                    Dictionary<string, object> inLayout = MiniJson.Get(o, "layout") as Dictionary<string, object>;
                    if (inLayout != null)
                    {
                        foreach (KeyValuePair<string, object> kv in inLayout)
                        {
                            if (!MemoLayoutKey(kv.Key)) continue;
                            object cur;
                            // Layout is merged key by key: keys outside MemoLayoutKeys are
                            // ignored, unposted keys keep their values, equal values are not a
                            // change.
                            if (layout.TryGetValue(kv.Key, out cur) && KbJson(cur) == KbJson(kv.Value)) continue;
                            layout[kv.Key] = kv.Value;
                            changed = true;
                        }
                    }
                    // Only the newest notes and deletions are kept.
                    if (notes.Count > MemoMaxNotes)
                    {
                        List<Dictionary<string, object>> byTs = new List<Dictionary<string, object>>(notes);
                        byTs.Sort(delegate (Dictionary<string, object> a, Dictionary<string, object> b) { return MemoTs(b).CompareTo(MemoTs(a)); });
                        // The set holds the dictionary objects themselves, so membership is by
                        // reference, not by content.
                        HashSet<Dictionary<string, object>> keep = new HashSet<Dictionary<string, object>>(byTs.GetRange(0, MemoMaxNotes));
                        notes.RemoveAll(delegate (Dictionary<string, object> n) { return !keep.Contains(n); });
                    }
                    // Only the MemoMaxGone newest deletions stay; once one is dropped, an old copy
                    // of that note can be accepted again.
                    if (gone.Count > MemoMaxGone)
                    {
                        List<KeyValuePair<string, long>> gl = new List<KeyValuePair<string, long>>(gone);
                        gl.Sort(delegate (KeyValuePair<string, long> a, KeyValuePair<string, long> b) { return b.Value.CompareTo(a.Value); });
                        gone.Clear();
                        for (int i = 0; i < MemoMaxGone; i++) gone[gl[i].Key] = gl[i].Value;
                    }
                }

                // The body has no outer braces so the same text serves both as the file content
                // and as the tail of the reply.
                StringBuilder body = new StringBuilder();
                body.Append("\"notes\":[");
                for (int i = 0; i < notes.Count; i++) { if (i > 0) body.Append(','); body.Append(KbJson(notes[i])); }
                body.Append("],\"gone\":[");
                int g = 0;
                foreach (KeyValuePair<string, long> kv in gone)
                {
                    if (g++ > 0) body.Append(',');
                    body.Append("{\"id\":").Append(MemoQuote(kv.Key)).Append(",\"ts\":").Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('}');
                }
                body.Append("],\"layout\":").Append(KbJson(layout));
                // Without a change nothing is written, so a plain read keeps the rev stable; a
                // failed write answers 500 without the merged set.
                if (changed && !WriteAtomicOk(path, Encoding.UTF8.GetBytes("{" + body + "}")))
                {
                    sc = 500;
                    return "{\"ok\":false,\"error\":\"disk\"}";
                }
                sc = 200;
                // The rev is read after the write so it names the file just stored; hostNow lets
                // devices stamp edits on the host clock.
                return "{\"ok\":true,\"rev\":" + MemoQuote(MemoRev()) + ",\"hostNow\":" + MemoNowMs().ToString(CultureInfo.InvariantCulture) + "," + body + "}";
            }
        }

        // ===== yigo 版面（store\yigo-layout.json）=====
        // GET → {ok,rev,layout}; the same rev answers only "same". POST {layout:{…}} (or the bare
        // object) replaces the stored layout.
        private HttpRes HandleYigoLayout(HttpReq req, string method)
        {
            string path = Path.Combine(StoreDir(), "yigo-layout.json");
            if (method == "GET")
            {
                byte[] raw;
                if (!ReadStoreForWrite(path, out raw)) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                string lay = raw != null ? Encoding.UTF8.GetString(raw).Trim().TrimStart('\uFEFF') : "";
                // A missing, empty or non-object file is served as an empty object, not as an
                // error.
                if (lay.Length < 2 || lay[0] != '{') lay = "{}";
                // The rev is the first 16 hex digits of the SHA-256 of the stored bytes, "0" with
                // no file; POST computes it over the same bytes it writes, so the rev it returns
                // matches a later GET.
                string rev = raw != null && raw.Length > 0 ? Sha256Hex(raw).Substring(0, 16) : "0";
                string seen = (QueryVal(req != null ? req.Path ?? "" : "", "rev") ?? "").Trim();
                if (seen.Length > 0 && seen == rev) return Json(200, "{\"ok\":true,\"same\":true,\"rev\":" + JsonQuote(rev) + "}");
                return Json(200, "{\"ok\":true,\"rev\":" + JsonQuote(rev) + ",\"layout\":" + lay + "}");
            }
            if (method == "POST")
            {
                byte[] b = req != null ? req.Body : null;
                if (b == null || b.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                // Bodies over 1 MiB are refused before parsing.
                if (b.Length > 1 << 20) return Json(413, "{\"ok\":false,\"error\":\"too large\"}");
                Dictionary<string, object> o;
                try { o = MiniJson.Parse(Encoding.UTF8.GetString(b).Trim().TrimStart('\uFEFF')) as Dictionary<string, object>; }
                catch { o = null; }
                if (o == null) return Json(400, "{\"ok\":false,\"error\":\"bad json\"}");
                // A body whose "layout" is an object stores that object; any other body is stored
                // whole, including a non-object "layout" key.
                Dictionary<string, object> lay = MiniJson.Get(o, "layout") as Dictionary<string, object> ?? o;
                // The layout is re-serialized before writing, so the stored bytes, and the rev,
                // need not equal the posted text.
                byte[] next = Encoding.UTF8.GetBytes(KbJson(lay));
                if (!WriteAtomicOk(path, next)) return Json(500, "{\"ok\":false,\"error\":\"disk\"}");
                return Json(200, "{\"ok\":true,\"rev\":" + JsonQuote(Sha256Hex(next).Substring(0, 16)) + "}");
            }
            // Any method other than GET or POST gets 405.
            return Json(405, "{\"ok\":false}");
        }
    }
}
