/*
 * Serves the knowledge-base side of the HTTP host: single and batch lookups, stats and summary
 * JSON, paged row listing with search, audited deletion, and the settings and background thread of
 * the upload channel. Lookups, listing and deletion all read the in-memory tables under _kbLock.
 * Listing flattens a table, or the parsed fix log, into KbRow objects through KbRowsOf, filters
 * them with KbRowMatch and pages them in KbListJson. KbDelete writes an audit line first, then
 * queues a delete event, flushes it, and returns a fresh summary. The upload part merges the file
 * config with HaiGetSet, checks the base address and credentials, and runs one low-priority thread
 * that KbUpKick can wake early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        private HttpRes KbSuggest(string bc, string name)
        {
            // JSON is built by hand with JsonQuote for every string, so the response is always an
            // object with "ok", "cat" and "zh", and "cat" or "zh" is null on a miss. The status is
            // 200 even when both lookups miss.
            StringBuilder sb = new StringBuilder("{\"ok\":true");
            // Both lookups run in one hold of _kbLock, so the category and zh answers come from
            // the same table state.
            lock (_kbLock)
            {
                string cSrc, zSrc;
                KbCat kc = KbCatLookupLocked(bc, name, out cSrc);
                if (kc != null)
                    sb.Append(",\"cat\":{\"c1\":").Append(JsonQuote(kc.C1)).Append(",\"c2\":")
                        .Append(JsonQuote(kc.C2)).Append(",\"n\":").Append(kc.N)
                        .Append(",\"src\":").Append(JsonQuote(cSrc)).Append('}');
                else
                    sb.Append(",\"cat\":null");
                string zh = KbZhLookupLocked(bc, name, out zSrc);
                // A zh miss is detected by an empty result string, and src is only sent with a
                // hit.
                if (zh.Length > 0)
                    sb.Append(",\"zh\":{\"zh\":").Append(JsonQuote(zh))
                        .Append(",\"src\":").Append(JsonQuote(zSrc)).Append('}');
                else
                    sb.Append(",\"zh\":null");
            }
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>批量查表（整单建议用）：请求 5000 行封顶；返回按请求顺序的 [c1,c2,zh] 行。</summary>
        private HttpRes KbSuggestMany(byte[] body)
        {
            // Each body line is one request row: the barcode, then a tab, then the name.
            string txt = BodyText(body);
            string[] lines = txt.Split('\n');
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"rows\":[");
            int hits = 0;
            lock (_kbLock)
            {
                for (int i = 0; i < lines.Length && i < 5000; i++)
                {
                    // Only an empty last line is skipped. That is the piece after a trailing
                    // newline, so "a\tb\n" gives one row, not two. A blank line in the middle
                    // still yields a ["","",""] row, which keeps the output positions aligned with
                    // the request lines.
                    if (i == lines.Length - 1 && lines[i].Trim().Length == 0) break;
                    // A trailing carriage return is stripped so that CRLF bodies look up the same
                    // keys as LF bodies.
                    string ln = lines[i].TrimEnd('\r');
                    string[] f = ln.Split('\t');
                    // Missing fields become empty strings. A line with no tab is looked up by
                    // barcode with an empty name.
                    string bc = f.Length > 0 ? f[0] : "", nm = f.Length > 1 ? f[1] : "";
                    string cs, zs;
                    KbCat kc = KbCatLookupLocked(bc, nm, out cs);
                    string zh = KbZhLookupLocked(bc, nm, out zs);
                    // The comma check on i is valid because the only early exit is on the last
                    // line, so no row before it is skipped.
                    if (i > 0) sb.Append(',');
                    sb.Append('[').Append(JsonQuote(kc != null ? kc.C1 : ""))
                        .Append(',').Append(JsonQuote(kc != null ? kc.C2 : ""))
                        .Append(',').Append(JsonQuote(zh)).Append(']');
                    // hits counts rows where either lookup found something. For three lines where
                    // one has only a category and two have nothing, hits is 1.
                    if (kc != null || zh.Length > 0) hits++;
                }
            }
            sb.Append("],\"hits\":").Append(hits).Append('}');
            return Json(200, sb.ToString());
        }

        private string KbStatsJson()
        {
            int pending;
            // The pending count is read under its own lock, and that lock is released before
            // _kbLock is taken, so the two are never held together here.
            lock (_kbPending) pending = _kbPending.Count;
            KbConfig cfg = KbGetConfig();
            string s;
            lock (_kbLock)
            {
                s = "{\"ok\":true,\"bc\":" + _kbBc.Count + ",\"catName\":" + _kbCatName.Count
                    + ",\"zh\":" + _kbZh.Count + ",\"brand\":" + _kbBrand.Count + ",\"colmap\":" + _kbColmap.Count
                    + ",\"fix\":" + _kbFixN + ",\"pending\":" + pending
                    + ",\"seq\":" + _kbSeq.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ",\"journal\":" + _kbJournalLines + ",\"outbox\":" + _kbOutboxN
                    + ",\"collect\":" + (cfg.Collect ? "true" : "false") + ",\"upload\":" + (KbUpGetCfg().On ? "true" : "false")
                    + ",\"snapOk\":" + (_kbSnapOk ? "true" : "false") + "}";
            }
            return s;
        }

        /// <summary>KB 管理入口：users.json 不存在或用户表为空时放行；否则按用户名（不区分大小写）查找——
        /// 该用户带 owner 标记即放行；整表没有任何 owner 时，只放行槽位 0 的用户。</summary>
        private bool KbOwnerOk(string user)
        {
            // The name is trimmed and null becomes empty, so " Alice " and "alice" match the same
            // stored username.
            try
            {
                user = (user ?? "").Trim();
                string uf = UsersFile();
                if (!File.Exists(uf)) return true;
                object parsed = WsParse(File.ReadAllText(uf, Encoding.UTF8));
                // A users file that cannot be parsed lets no one in.
                if (parsed == null) return false;
                Dictionary<string, object> root = parsed as Dictionary<string, object>;
                // The file may be either an object holding a "users" array or a bare array of
                // users.
                List<object> users = root != null ? WsGet(root, "users") as List<object> : parsed as List<object>;
                if (users == null || users.Count == 0) return true;
                // Once a non-empty user table exists, a blank user name is refused.
                if (user.Length == 0) return false;
                bool anyOwner = false;
                int idx = -1;
                for (int i = 0; i < users.Count; i++)
                {
                    Dictionary<string, object> u = users[i] as Dictionary<string, object>;
                    if (u == null) continue;
                    if (WsBool(u, "owner")) anyOwner = true;
                    // The loop does not stop at the match, because anyOwner must see every entry.
                    // Only the first entry with a matching name counts, so later duplicates are
                    // ignored.
                    if (idx < 0 && string.Equals((WsStr(u, "username") ?? "").Trim(), user, StringComparison.OrdinalIgnoreCase)) idx = i;
                }
                if (idx < 0) return false;
                Dictionary<string, object> me = users[idx] as Dictionary<string, object>;
                if (WsBool(me, "owner")) return true;
                // With users [alice, bob] and no owner flags, alice is allowed and bob is refused.
                // If either user has an owner flag, only flagged users pass.
                return !anyOwner && idx == 0;
            }
            catch { return false; }
        }

        /// <summary>修正日志：一次读全文件，物理行号作 key；按文件长度缓存解析结果，只保留最近 20000 行。</summary>
        private List<KbRow> KbFixRows()
        {
            // The gate serializes cache checks and rebuilds, so concurrent callers never parse the
            // file at the same time.
            lock (_kbFixViewGate)
            {
                string fp = KbFixFile();
                long stamp = 0;
                // The stamp is the file length. A missing file, or a failed stat, gives 0.
                try { FileInfo fi = new FileInfo(fp); stamp = fi.Exists ? fi.Length : 0; } catch { }
                // The cached list is reused as long as the file length equals the stamp from the
                // last parse.
                if (_kbFixView != null && stamp == _kbFixViewStamp) return _kbFixView;
                List<KbRow> rows = new List<KbRow>();
                try
                {
                    if (File.Exists(fp))
                    {
                        // FileShare.ReadWrite lets the log be read while another handle has it
                        // open for writing.
                        using (FileStream fs = new FileStream(fp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            int ln = 0;
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                // ln counts every physical line, including blank and unparsable
                                // ones, so each Key stays the real line number. That number is
                                // what _kbFixGone and KbDelete use to identify a fix.
                                ln++;
                                // A trimmed line shorter than two characters cannot hold a JSON
                                // object, so it is skipped without parsing.
                                if (line.Trim().Length < 2) continue;
                                Dictionary<string, object> fix = null;
                                try { fix = MiniJson.Parse(line) as Dictionary<string, object>; } catch { fix = null; }
                                if (fix == null) continue;
                                KbRow r = new KbRow();
                                r.K = "fix"; r.Key = ln.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                r.Bc = MiniJson.Str(fix, "bc"); r.Sup = MiniJson.Str(fix, "sup"); r.Col = MiniJson.Str(fix, "col");
                                r.Kind = MiniJson.Str(fix, "kind"); r.From = MiniJson.Str(fix, "from");
                                r.To = MiniJson.Str(fix, "to"); r.Src = MiniJson.Str(fix, "src"); r.At = MiniJson.Str(fix, "at");
                                r.N = 1;
                                rows.Add(r);
                                // Trimming in batches keeps memory bounded during the read. Once
                                // the count passes 22000 the oldest rows are dropped back to
                                // 20000, so the costly RemoveRange runs about once every 2000
                                // rows.
                                if (rows.Count > 22000) rows.RemoveRange(0, rows.Count - 20000);
                            }
                        }
                    }
                }
                catch { }
                // This final trim covers counts between 20001 and 22000. For example, 21000 rows
                // lose their oldest 1000.
                if (rows.Count > 20000) rows.RemoveRange(0, rows.Count - 20000);
                _kbFixView = rows;
                _kbFixViewStamp = stamp;
                return rows;
            }
        }

        private List<KbRow> KbRowsOf(string type)
        {
            List<KbRow> rows = new List<KbRow>();
            if (type == "fix")
            {
                // The cached fix list is shared between callers. Copying its references into a new
                // list lets the later Sort run without reordering the cache.
                List<KbRow> all = KbFixRows();
                HashSet<string> gone;
                // The deleted-key set is copied under _kbLock, so the filtering runs without
                // holding the lock.
                lock (_kbLock) gone = new HashSet<string>(_kbFixGone, StringComparer.Ordinal);
                for (int i = 0; i < all.Count; i++) if (!gone.Contains(all[i].Key)) rows.Add(all[i]);
            }
            else lock (_kbLock)
            {
                if (type == "cat")
                {
                    foreach (KeyValuePair<string, KbCat> kv in _kbBc)
                    {
                        KbCat c = kv.Value;
                        // Rows with an unassigned first category, or an N of zero or less, are
                        // left out. Such rows can therefore be neither listed nor deleted.
                        if (KbUnassigned(c.C1) || c.N <= 0) continue; // 未知行不进查询视图
                        KbRow r = new KbRow(); r.K = "cat"; r.By = "bc"; r.Key = kv.Key; r.Bc = kv.Key;
                        r.Name = c.Name; r.Zh = c.Zh; r.C1 = c.C1; r.C2 = c.C2; r.Sup = c.Sup;
                        r.N = c.N; r.At = c.At; rows.Add(r);
                    }
                    foreach (KeyValuePair<string, KbCat> kv in _kbCatName)
                    {
                        KbCat c = kv.Value;
                        if (KbUnassigned(c.C1) || c.N <= 0) continue;
                        KbRow r = new KbRow(); r.K = "cat"; r.By = "name"; r.Key = kv.Key; r.Name = kv.Key;
                        r.C1 = c.C1; r.C2 = c.C2; r.N = c.N; r.At = c.At; rows.Add(r);
                    }
                }
                else if (type == "zh")
                    foreach (KeyValuePair<string, KbZh> kv in _kbZh)
                    {
                        KbRow r = new KbRow(); r.K = "zh"; r.Key = kv.Key;
                        // A zh entry with an empty Name shows its key as the name.
                        r.Name = kv.Value.Name.Length > 0 ? kv.Value.Name : kv.Key;
                        r.Zh = kv.Value.Zh; r.N = kv.Value.N; r.At = kv.Value.At; rows.Add(r);
                    }
                else if (type == "brand")
                    foreach (KeyValuePair<string, KbBrand> kv in _kbBrand)
                    {
                        KbRow r = new KbRow(); r.K = "brand"; r.Key = kv.Key; r.Name = kv.Value.Brand;
                        r.N = kv.Value.N; r.At = kv.Value.At; rows.Add(r);
                    }
                else if (type == "colmap")
                    foreach (KeyValuePair<string, KbColmap> kv in _kbColmap)
                    {
                        KbRow r = new KbRow(); r.K = "colmap"; r.Key = kv.Key; r.Sup = kv.Key; r.Kind = kv.Value.Kind;
                        r.MapJson = KbJson(kv.Value.Map); r.N = kv.Value.N; r.At = kv.Value.At; rows.Add(r);
                    }
            }
            // A by-name row is dropped when a by-barcode row already carries the same name key and
            // the same C1 and C2. For example, a barcode row named "Foo" with C1 A and C2 B hides
            // the name row keyed KbNameKey("Foo") with A and B, but keeps that row if its C2
            // differs. The name row's Key is compared directly with KbNameKey of the barcode row's
            // Name.
            if (type == "cat")
            {
                HashSet<string> covered = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].By == "bc")
                    {
                        string nk = KbNameKey(rows[i].Name);
                        if (nk.Length > 0) covered.Add(nk + "\x01" + rows[i].C1 + "\x01" + rows[i].C2);
                    }
                rows.RemoveAll(delegate(KbRow x) { return x.By == "name" && covered.Contains(x.Key + "\x01" + x.C1 + "\x01" + x.C2); });
            }
            // Rows are ordered newest first by an ordinal compare of At, with ties broken by Key
            // ascending. KbSummaryJson relies on this order when it reads rs[0] as the newest row.
            rows.Sort(delegate(KbRow a, KbRow b)
            {
                int c = string.CompareOrdinal(b.At, a.At);
                return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
            });
            return rows;
        }

        private static bool KbRowMatch(KbRow x, string qUp, string qNorm)
        {
            // An empty query matches every row.
            if (qUp.Length == 0) return true;
            string[] f = { x.Bc, x.Name, x.Zh, x.Sup, x.Key, x.Col, x.From, x.To, x.C1, x.C2 };
            for (int i = 0; i < f.Length; i++)
            {
                string v = f[i];
                if (string.IsNullOrEmpty(v)) continue;
                // Case is ignored by upper-casing each field and searching for the upper-cased
                // query. The AcNorm form is then tried, so normalized spellings can match too.
                if (v.ToUpperInvariant().IndexOf(qUp, StringComparison.Ordinal) >= 0) return true;
                if (qNorm.Length > 0 && AcNorm(v).IndexOf(qNorm, StringComparison.Ordinal) >= 0) return true;
            }
            // The map JSON is only searched by raw upper-cased text, not in its AcNorm form.
            if (x.MapJson.Length > 0 && x.MapJson.ToUpperInvariant().IndexOf(qUp, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private string KbSummaryJson()
        {
            StringBuilder sb = new StringBuilder("{\"ok\":true");
            int total = 0;
            string last = "";
            for (int i = 0; i < KbViewTypes.Length; i++)
            {
                string t = KbViewTypes[i];
                int n;
                if (t == "fix")
                {
                    // The fix count comes from counters rather than from reading the log: _kbFixN
                    // minus the deleted keys, clamped at 0. The ref-bool form of Monitor.Enter
                    // releases the lock only if it was actually taken.
                    bool tookF = false; try { Monitor.Enter(_kbLock, ref tookF); n = Math.Max(0, _kbFixN - _kbFixGone.Count); } finally { if (tookF) Monitor.Exit(_kbLock); }
                    if (string.CompareOrdinal(_kbFixLastAt, last) > 0) last = _kbFixLastAt;
                }
                else
                {
                    // Every other type builds its full row list, including the cat de-duplication,
                    // so its count matches what KbListJson would list.
                    List<KbRow> rs = KbRowsOf(t);
                    n = rs.Count;
                    // Because KbRowsOf sorts newest first, rs[0].At is the latest time of that
                    // type, and last ends up as the largest time across all types.
                    if (rs.Count > 0 && string.CompareOrdinal(rs[0].At, last) > 0) last = rs[0].At;
                }
                total += n;
                sb.Append(",\"").Append(t).Append("\":").Append(n.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            int pend;
            bool tookP = false; try { Monitor.Enter(_kbPending, ref tookP); pend = _kbPending.Count; } finally { if (tookP) Monitor.Exit(_kbPending); }
            sb.Append(",\"total\":").Append(total.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"lastAt\":").Append(JsonQuote(last));
            sb.Append(",\"pending\":").Append(pend.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append('}');
            return sb.ToString();
        }

        private string KbListJson(string type, string q, int page, int size)
        {
            // An unknown type falls back to "cat". The page size is clamped to 1–200, with a
            // default of 50.
            if (Array.IndexOf(KbViewTypes, type) < 0) type = "cat";
            if (size <= 0) size = 50;
            if (size > 200) size = 200;
            if (page < 0) page = 0;
            q = (q ?? "").Trim();
            // The query is trimmed and cut to 120 characters before matching.
            if (q.Length > 120) q = q.Substring(0, 120);
            string qUp = q.ToUpperInvariant();
            string qNorm = q.Length > 0 ? AcNorm(q).Trim() : "";
            List<KbRow> all = KbRowsOf(type);
            List<KbRow> hit = qUp.Length == 0 ? all : all.FindAll(delegate(KbRow x) { return KbRowMatch(x, qUp, qNorm); });
            int total = hit.Count;
            // This is a ceiling division with a floor of one page. For 101 hits at size 50 it
            // gives 3 pages, and for 0 hits it gives 1.
            int pages = Math.Max(1, (total + size - 1) / size);
            // A page past the end is clamped to the last page. With no hits, page 0 gives lo = hi
            // = 0 and an empty rows array.
            if (page >= pages) page = pages - 1;
            int lo = page * size, hi = Math.Min(total, lo + size);
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"type\":");
            sb.Append(JsonQuote(type)).Append(",\"total\":").Append(total).Append(",\"page\":").Append(page)
                .Append(",\"size\":").Append(size).Append(",\"pages\":").Append(pages);
            sb.Append(",\"rows\":[");
            for (int i = lo; i < hi; i++)
            {
                KbRow x = hit[i];
                if (i > lo) sb.Append(',');
                sb.Append("{\"k\":").Append(JsonQuote(x.K)).Append(",\"key\":").Append(JsonQuote(x.Key));
                // Empty fields are left out of each row object to keep responses small.
                if (x.By.Length > 0) sb.Append(",\"by\":").Append(JsonQuote(x.By));
                if (x.Bc.Length > 0) sb.Append(",\"bc\":").Append(JsonQuote(x.Bc));
                if (x.Name.Length > 0) sb.Append(",\"name\":").Append(JsonQuote(x.Name));
                if (x.Zh.Length > 0) sb.Append(",\"zh\":").Append(JsonQuote(x.Zh));
                if (x.C1.Length > 0) sb.Append(",\"c1\":").Append(JsonQuote(x.C1));
                if (x.C2.Length > 0) sb.Append(",\"c2\":").Append(JsonQuote(x.C2));
                if (x.Sup.Length > 0) sb.Append(",\"sup\":").Append(JsonQuote(x.Sup));
                if (x.Kind.Length > 0) sb.Append(",\"kind\":").Append(JsonQuote(x.Kind));
                if (x.Col.Length > 0) sb.Append(",\"col\":").Append(JsonQuote(x.Col));
                // Fix rows always carry from and to, even when empty.
                if (x.K == "fix")
                {
                    sb.Append(",\"from\":").Append(JsonQuote(x.From)).Append(",\"to\":").Append(JsonQuote(x.To));
                }
                if (x.Src.Length > 0) sb.Append(",\"src\":").Append(JsonQuote(x.Src));
                // MapJson is inserted unquoted because it already holds JSON text produced by
                // KbJson.
                if (x.MapJson.Length > 0) sb.Append(",\"map\":").Append(x.MapJson);
                sb.Append(",\"n\":").Append(x.N).Append(",\"at\":").Append(JsonQuote(x.At)).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private HttpRes KbDelete(HttpReq req, Dictionary<string, object> body, string user)
        {
            // Each field is clipped by KbStr to a fixed length before it is used or logged.
            string k = KbStr(MiniJson.Get(body, "k"), 12), by = KbStr(MiniJson.Get(body, "by"), 8);
            string key = KbStr(MiniJson.Get(body, "key"), 200);
            if (Array.IndexOf(KbViewTypes, k) < 0 || key.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"key\"}");
            // For cat, anything but by="name" is treated as a barcode delete, and the key goes
            // through KbBcKey. A key that becomes empty is rejected with 400.
            if (k == "cat" && by != "name")
            {
                by = "bc";
                key = KbBcKey(key);
                if (key.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"key\"}");
            }
            if (k != "cat") by = "";
            KbRow old = null;
            // The target must appear in the current view, so hidden cat rows, or fix lines already
            // deleted, return 404 "gone". A repeated delete of the same fix also gets 404.
            List<KbRow> rows = KbRowsOf(k);
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Key == key && (k != "cat" || rows[i].By == by)) { old = rows[i]; break; }
            if (old == null) return Json(404, "{\"ok\":false,\"error\":\"gone\"}");
            // 先记日志；日志写不进就不删。
            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.Ordinal);
            row["at"] = KbNowIso();
            row["act"] = "delete"; row["k"] = k;
            if (by.Length > 0) row["by"] = by;
            row["key"] = key;
            row["user"] = KbStr(user, 64);
            row["dev"] = KbStr(req != null ? req.DeviceId : "", 64);
            row["kind"] = KbStr(req != null ? req.DeviceKind : "", 16);
            row["ip"] = req != null && req.RemoteIp != null ? req.RemoteIp.ToString() : "";
            // The previous row contents go into the log, so the audit line records what was
            // removed.
            Dictionary<string, object> was = new Dictionary<string, object>(StringComparer.Ordinal);
            if (old.Bc.Length > 0) was["bc"] = old.Bc;
            if (old.Name.Length > 0) was["name"] = old.Name;
            if (old.Zh.Length > 0) was["zh"] = old.Zh;
            if (old.C1.Length > 0) was["c1"] = old.C1;
            if (old.C2.Length > 0) was["c2"] = old.C2;
            if (old.Sup.Length > 0) was["sup"] = old.Sup;
            if (old.Kind.Length > 0) was["kind"] = old.Kind;
            if (old.Col.Length > 0) was["col"] = old.Col;
            if (k == "fix") { was["from"] = old.From; was["to"] = old.To; }
            // The map is parsed back into an object so the log nests real JSON. If parsing fails,
            // the map is just left out.
            if (old.MapJson.Length > 0) { try { was["map"] = MiniJson.Parse(old.MapJson); } catch { } }
            was["n"] = old.N; was["at"] = old.At;
            row["old"] = was;
            bool logged;
            lock (_kbFileLock) logged = KbAppend(Path.Combine(KbDir(), "delete-log.jsonl"), KbJson(row) + "\n");
            // If the log append fails, the call returns 503 before anything is queued, and nothing
            // is deleted.
            if (!logged) return Json(503, "{\"ok\":false,\"error\":\"log\"}");
            Dictionary<string, object> ev = new Dictionary<string, object>(StringComparer.Ordinal);
            // The queued event leaves out the device, IP and old-row details that the log line
            // carries.
            ev["t"] = "del"; ev["k"] = k; if (by.Length > 0) ev["by"] = by; ev["key"] = key;
            ev["user"] = KbStr(user, 64); ev["at"] = row["at"];
            KbEnqueue(ev);
            // The event is flushed before the summary is built, so the counts returned to the
            // client already reflect the delete.
            KbFlushNow();
            return Json(200, "{\"ok\":true,\"summary\":" + KbSummaryJson() + "}");
        }

        // ---------- 上传通道 ----------

        private string KbUpCfgFile() { return Path.Combine(KbDir(), "upload.json"); }
        private string KbUpCursorFile() { return Path.Combine(KbDir(), "up-cursor.json"); }

        /// <summary>开关跟随 HaiGetSet().Active；开着且有 ConsentAt 时同意时间取它，否则取 upload.json 的 agreedAt；
        /// 其余字段取自 upload.json。</summary>
        private KbUpCfg KbUpGetCfg()
        {
            KbUpCfg f = KbUpFileCfg();
            // An exception from HaiGetSet is treated as the switch being off.
            HaiSet hs = null; try { hs = HaiGetSet(); } catch { hs = null; }
            KbUpCfg c = new KbUpCfg(); c.On = hs != null && hs.Active;
            // When the switch is on and ConsentAt is non-empty, that time is used. Otherwise
            // agreedAt from the file is used.
            c.AgreedAt = c.On && (hs.ConsentAt ?? "").Length > 0 ? hs.ConsentAt : f.AgreedAt;
            c.AgreedBy = f.AgreedBy; c.OffAt = f.OffAt; c.OffSent = f.OffSent;
            return c;
        }

        private KbUpCfg KbUpFileCfg()
        {
            lock (_kbUpLock)
            {
                // The first load is cached in _kbUpCfg, including the defaults when the file is
                // missing or unreadable. Later calls return that same instance until KbUpSaveCfg
                // replaces it.
                if (_kbUpCfg != null) return _kbUpCfg;
                KbUpCfg c = new KbUpCfg();
                try
                {
                    string f = KbUpCfgFile();
                    if (File.Exists(f))
                    {
                        Dictionary<string, object> m = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                        if (m != null)
                        {
                            object o = MiniJson.Get(m, "on");
                            // on is true only when the file holds a literal boolean true.
                            c.On = o is bool && (bool)o;
                            c.AgreedAt = MiniJson.Str(m, "agreedAt");
                            c.AgreedBy = MiniJson.Str(m, "agreedBy");
                            c.OffAt = MiniJson.Str(m, "offAt");
                            o = MiniJson.Get(m, "offSent");
                            // An absent or non-boolean offSent reads as true. Only an explicit
                            // false reads as false.
                            c.OffSent = !(o is bool) || (bool)o; // 缺省视为已送达
                        }
                    }
                }
                catch { }
                _kbUpCfg = c;
                return c;
            }
        }

        private bool KbUpSaveCfg(KbUpCfg c)
        {
            Dictionary<string, object> m = new Dictionary<string, object>(StringComparer.Ordinal);
            // Null strings are saved as empty strings.
            m["on"] = c.On; m["agreedAt"] = c.AgreedAt ?? ""; m["agreedBy"] = c.AgreedBy ?? "";
            m["offAt"] = c.OffAt ?? ""; m["offSent"] = c.OffSent;
            try
            {
                Directory.CreateDirectory(KbDir());
                if (!WriteAtomicOk(KbUpCfgFile(), Encoding.UTF8.GetBytes(KbJson(m)), true)) return false;
                // The cache is replaced only after the atomic write succeeds, so a failed save
                // keeps the old config and returns false.
                lock (_kbUpLock) _kbUpCfg = c;
                return true;
            }
            catch { return false; }
        }

        private string KbUpBase()
        {
            // 运维/测试覆盖专用（如隧道 http://127.0.0.1:18089/ait）；默认 https://kb.example/ait。
            string o = Environment.GetEnvironmentVariable("TORRELOR_AIT_URL");
            // Trailing slashes are trimmed from the override so callers can append paths directly.
            if (!string.IsNullOrEmpty(o)) return o.TrimEnd('/');
            return "https://kb.example/ait";
        }

        private bool KbUpNetAllowed()
        {
            string b = KbUpBase();
            // In test mode only a plain-http loopback base is allowed, and any other base, https
            // included, is refused. Outside test mode only an https base is allowed.
            bool mockBase = b.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase) || b.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase);
            if (TestMode.On) return mockBase;
            return b.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>取 machine+key：测试模式走环境变量；否则 machine 来自 OfferWebLicence，
        /// key 来自 LicClock 封存的 pullkey（密钥仍在领取中则失败）。</summary>
        private bool KbUpCreds(out string machine, out string key)
        {
            // Both outputs start empty so every failure path returns defined strings. _kbUpErr
            // records why the call failed.
            machine = ""; key = "";
            if (TestMode.On)
            {
                machine = Environment.GetEnvironmentVariable("TORRELOR_AIT_TEST_MACHINE") ?? "";
                key = Environment.GetEnvironmentVariable("TORRELOR_AIT_TEST_KEY") ?? "";
            }
            else
            {
                string dump;
                OfferWebLicence(out dump, out machine);
                bool pend;
                lock (_licRemoteLock) pend = _licRemoteKeyPending;
                // While the remote key is still pending, the call fails before reading the sealed
                // key.
                if (pend) { _kbUpErr = "key"; return false; }
                key = LicClock.SealGet("pullkey") ?? "";
            }
            // The machine value must be exactly 8 characters and the key at least 32. Test-mode
            // values are held to the same limits.
            if (machine == null || machine.Length != 8) { _kbUpErr = "lic"; return false; }
            if (key.Length < 32) { _kbUpErr = "key"; return false; }
            return true;
        }

        private void KbUpStart()
        {
            // The unlocked check is a fast path. The check under _kbUpRunGate makes sure only one
            // thread is ever created.
            if (_kbUpThread != null) return;
            lock (_kbUpRunGate)
            {
                if (_kbUpThread != null) return;
                Thread t = new Thread(KbUpLoop);
                // As a background thread it does not keep the process alive at exit, and the
                // lowest priority keeps it behind request handling.
                t.IsBackground = true;
                t.Priority = ThreadPriority.Lowest;
                t.Name = "TORRELOR-KB-UP";
                _kbUpThread = t;
                t.Start();
            }
        }

        private void KbUpKick()
        {
            // Clearing _kbUpNextTry and then signalling the wake event lets a sleeping loop return
            // from WaitOne and run a tick right away instead of waiting out its interval.
            _kbUpNextTry = 0;
            KbUpStart();
            try { if (_kbUpWake != null) _kbUpWake.Set(); } catch { }
        }

        /// <summary>上传线程：启动后先等一会儿（测试 3 秒、正式 45 秒），之后按 KbUpTick 给出的间隔循环，
        /// 间隔至少 1 秒；单轮异常吞掉，下一轮再来。</summary>
        private void KbUpLoop()
        {
            // A kick can cut this startup delay short as well.
            _kbUpWake.WaitOne(TestMode.On ? 3000 : 45000);
            while (_running)
            {
                // If KbUpTick throws, the next round waits the 20-second default.
                int wait = 20000;
                try { wait = KbUpTick(false); } catch { }
                // The loop checks _running only after each wait, so a stop takes effect within one
                // interval or on the next wake.
                _kbUpWake.WaitOne(Math.Max(1000, wait));
            }
        }
    }
}
