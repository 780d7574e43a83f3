/*
 * Loads and maintains an in-memory knowledge base that holds category votes keyed by barcode and
 * by product-name key, mnemonic (zh) codes, brand phrases, and per-supplier column blueprints.
 * KbEnsureLoaded runs KbLoad once. KbLoad reads a JSON snapshot, replays journal lines whose
 * sequence number is above the snapshot's, folds in legacy excel-colmap files, and counts fix
 * records. Events are applied by KbApplyLocked, which dispatches on the event type "t" and expects
 * _kbLock to be held. Deletes leave tombstone sets, so removed blueprints and fixes are not
 * re-learned. The config and the anonymous id are small files under KbDir, cached in fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using HttpListener = System.Net.HttpListener;
using JsonValue = System.Collections.Generic.Dictionary<string, object>;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== 知识库（快照 + 增量日志）=====
        private string KbOutboxFile()
        {
            // Append-only JSON-lines file; KbLoad hands migrated events to KbEnqueue for it.
            return Path.Combine(KbDir(), "outbox.jsonl");
        }

        private string KbConfigFile()
        {
            // Holds the collect/upload switches and the upload URL read by KbGetConfig.
            return Path.Combine(KbDir(), "config.json");
        }

        // ----- 少量通用工具 -----
        private static string KbStr(object v, int max)
        {
            // Strings pass through as they are. Doubles use round-trip "R" formatting, so 2.5
            // becomes "2.5". Booleans become "true"/"false". Any other type, including int and
            // null, becomes "".
            string s = v as string;
            if (s == null)
            {
                if (v is double) s = ((double)v).ToString("R", CultureInfo.InvariantCulture);
                else if (v is bool) s = (bool)v ? "true" : "false";
                else s = "";
            }
            // Tabs and line breaks become spaces before trimming, so the result fits on a single
            // line. Truncation to max happens after trimming.
            s = s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            if (s.Length > max) s = s.Substring(0, max);
            return s;
        }

        private static string KbBcKey(string bc)
        {
            // Returns "" for null, blank, or over-40-character input; callers treat "" as "no
            // barcode key". Otherwise the key is trimmed and upper-cased, so " ab12 " and "AB12"
            // collide.
            if (bc == null) return "";
            bc = bc.Trim();
            if (bc.Length == 0 || bc.Length > 40) return "";
            return bc.ToUpperInvariant();
        }

        // 商品名 key（跨门店匹配用）：AcNorm 规整后只留字母、数字、汉字，其余折成单个空格。
        private static string KbNameKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string norm = AcNorm(name);
            StringBuilder sb = new StringBuilder(norm.Length);
            bool pendingSpace = false;
            for (int i = 0; i < norm.Length; i++)
            {
                char c = norm[i];
                // Only A–Z, 0–9 and the CJK range U+4E00–U+9FFF count as word characters;
                // lowercase letters are treated as separators. For example, a normalized
                // "COCA-COLA  330ML" yields "COCA COLA 330ML".
                bool isWord = (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || (c >= 0x4E00 && c <= 0x9FFF);
                if (isWord)
                {
                    // The sb.Length check drops leading separators. Trailing separators leave
                    // pendingSpace set but never emit a space.
                    if (pendingSpace && sb.Length > 0) sb.Append(' ');
                    sb.Append(c);
                    pendingSpace = false;
                }
                else pendingSpace = true;
            }
            string key = sb.ToString();
            // Keys under 3 characters, such as "AB", are rejected as too weak for cross-store
            // matching. Longer keys are capped at 160 characters.
            if (key.Length < 3) return "";
            if (key.Length > 160) key = key.Substring(0, 160);
            return key;
        }

        private static bool KbUnassigned(string c1)
        {
            if (c1 == null) return true;
            c1 = c1.Trim();
            // Null, blank, and the literal unassigned placeholder all count as "no category".
            return c1.Length == 0 || c1 == "未分配";
        }

        private static string KbNowIso()
        {
            // UTC with second precision and a literal Z suffix, formatted culture-independently.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // 极简序列化（与 MiniJson.Parse 结果同形：Dictionary<string,object> / List<object> / string / double / bool）
        private static void KbJsonWrite(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            string s = v as string;
            if (s != null) { sb.Append(JsonQuote(s)); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // "R" keeps the double round-trippable through the parser.
            if (v is double) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            // Ints and longs are accepted even though parsed data yields doubles, so values built
            // in code serialize as plain numbers.
            if (v is int) { sb.Append(((int)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is long) { sb.Append(((long)v).ToString(CultureInfo.InvariantCulture)); return; }
            Dictionary<string, object> map = v as Dictionary<string, object>;
            if (map != null)
            {
                sb.Append('{');
                bool first = true;
                // Members are written in the dictionary's enumeration order.
                foreach (KeyValuePair<string, object> kv in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonQuote(kv.Key)).Append(':');
                    KbJsonWrite(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            List<object> list = v as List<object>;
            if (list != null)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    KbJsonWrite(sb, list[i]);
                }
                sb.Append(']');
                return;
            }
            // Any other type is written as its quoted ToString() instead of failing.
            sb.Append(JsonQuote(v.ToString()));
        }

        private static string KbJson(object v)
        {
            StringBuilder sb = new StringBuilder();
            KbJsonWrite(sb, v);
            return sb.ToString();
        }

        // 供应商表头蓝图里的「字段→列」清洗：键值都转成截短的字符串，空的丢掉，并设条数上限防污染。
        private static JsonValue KbCleanMap(object raw)
        {
            // Input that is not a dictionary gives an empty map; callers treat an empty map as
            // "nothing learned".
            JsonValue m = raw as JsonValue;
            JsonValue r = new JsonValue(StringComparer.Ordinal);
            if (m == null) return r;
            foreach (KeyValuePair<string, object> kv in m)
            {
                // The entry-count cap and the key length both come from class constants; values
                // are capped at 40 characters.
                if (r.Count >= ProdCodeMaxLen) break;
                string k = KbStr(kv.Key, StkExtraDays);
                string v = KbStr(kv.Value, 40);
                // Pairs whose key or value is empty after KbStr are dropped, so non-string,
                // non-number, non-bool values vanish.
                if (k.Length == 0 || v.Length == 0) continue;
                r[k] = v;
            }
            return r;
        }

        // 采集开关：每次调用前检查 config 文件戳（文件改动后热生效）。
        private KbConfig KbGetConfig()
        {
            string p = KbConfigFile();
            long stamp = 0;
            try
            {
                FileInfo fi = new FileInfo(p);
                // The stamp is LastWriteTimeUtc ticks XOR the file length, so a change to either
                // one invalidates the cache. A missing or unreadable file gives 0.
                stamp = fi.Exists ? fi.LastWriteTimeUtc.Ticks ^ fi.Length : 0L;
            }
            catch { }
            // A cached config is reused only while the stamp is unchanged. The first call always
            // parses because _kbCfg is still null.
            if (_kbCfg != null && stamp == _kbCfgStamp) return _kbCfg;
            KbConfig cfg = new KbConfig();
            try
            {
                if (File.Exists(p))
                {
                    JsonValue o = MiniJson.Parse(File.ReadAllText(p, Encoding.UTF8)) as JsonValue;
                    if (o != null)
                    {
                        object v;
                        // Only real JSON booleans are taken; a string "true" leaves the KbConfig
                        // default in place.
                        if (o.TryGetValue("collect", out v) && v is bool) cfg.Collect = (bool)v;
                        if (o.TryGetValue("upload", out v) && v is bool) cfg.Upload = (bool)v;
                        cfg.Url = MiniJson.Str(o, "url");
                    }
                }
                else
                {
                    Directory.CreateDirectory(KbDir());    // 默认文件：采集开、上传关、无上传地址
                    WriteAtomicOk(p, Encoding.UTF8.GetBytes("{\"collect\":true,\"upload\":false,\"url\":\"\"}"), false);
                    // The stamp is recomputed after writing the default file, so the next call
                    // matches it and skips the reparse.
                    try { stamp = new FileInfo(p).LastWriteTimeUtc.Ticks ^ new FileInfo(p).Length; } catch { }
                }
            }
            catch { }
            _kbCfg = cfg;
            _kbCfgStamp = stamp;
            return cfg;
        }

        // 匿名身份：首次生成随机 id 并固定保存到文件。
        private string KbAnonId()
        {
            // _kbAnon is compared by Length, so it must start as "" rather than null.
            if (_kbAnon.Length > 0) return _kbAnon;
            string p = Path.Combine(KbDir(), "anon-id.txt");
            try
            {
                if (File.Exists(p))
                {
                    string id = File.ReadAllText(p, Encoding.UTF8).Trim();
                    // Stored ids shorter than 16 characters are treated as invalid and replaced
                    // with a new one.
                    if (id.Length >= 16) { _kbAnon = id; return id; }
                }
                // "kb-" plus 20 hex characters of a GUID, 23 characters in all.
                string fresh = "kb-" + Guid.NewGuid().ToString("N").Substring(0, 20);
                Directory.CreateDirectory(KbDir());
                if (WriteAtomicOk(p, Encoding.UTF8.GetBytes(fresh), false)) _kbAnon = fresh;  // 写成功再缓存
                return fresh;
            }
            catch { return "kb-unknown"; }    // 不因 id 读写失败中断采集
        }

        // 供应商名只送「匿名 id + 供应商名」的摘要。
        private string KbSupHash(string sup)
        {
            if (string.IsNullOrEmpty(sup)) return "";
            try
            {
                using (SHA1 sha = SHA1.Create())
                {
                    // The anonymous id is mixed into the hash, so the same supplier name gives
                    // different hashes on different installs. A failure in KbAnonId feeds
                    // "kb-unknown" into the hash.
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(KbAnonId() + "|" + sup));
                    StringBuilder sb = new StringBuilder();
                    // Only the first 6 digest bytes are kept; each is printed as two lowercase hex
                    // digits.
                    for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();                 // 12 位；仅用于匿名键
                }
            }
            catch { return ""; }
        }

        // ===== 载入：快照 + 增量日志（两把锁序：load gate → _kbLock，不交错）=====
        private void KbEnsureLoaded()
        {
            // Double-checked: the unlocked test avoids the gate after loading, and the second test
            // inside the gate stops a racing caller from loading twice.
            if (_kbLoaded) return;
            lock (_kbLoadGate)
            {
                if (_kbLoaded) return;
                try { KbLoad(); } catch { }
                // Set even when KbLoad throws, so a failed load is not retried and the base stays
                // as far as it got.
                _kbLoaded = true;
            }
        }

        private void KbLoad()
        {
            long coveredSeq = 0;              // 快照已含到的最大序号（增量日志里 ≤ 它的行一律跳过）
            string snap = KbSnapFile();
            bool snapOk = true;
            lock (_kbLock)
            {
                if (File.Exists(snap))
                {
                    try
                    {
                        string raw = File.ReadAllText(snap, Encoding.UTF8);
                        // A blank or unparsable snapshot marks _kbSnapOk false and loads nothing
                        // from it; coveredSeq stays 0, so the whole journal is replayed.
                        if (raw.Trim().Length == 0) snapOk = false;
                        else
                        {
                            JsonValue o = MiniJson.Parse(raw) as JsonValue;
                            if (o == null) snapOk = false;
                            else
                            {
                                coveredSeq = MiniJson.Long(o, "seq");
                                KbLoadSnap(o);
                            }
                        }
                    }
                    catch { snapOk = false; }
                }
                _kbSnapOk = snapOk;
                // _kbSeq starts at the snapshot's sequence and only moves forward during replay.
                _kbSeq = coveredSeq;   // 快照序号作为起点
            }
            // 回放增量日志（文件在锁外读，回放时再上锁）
            int lines = 0;
            try
            {
                string jr = KbJournalFile();
                if (File.Exists(jr))
                {
                    // The whole journal is read before the lock is taken, so file IO does not hold
                    // _kbLock.
                    string[] rows = File.ReadAllLines(jr, Encoding.UTF8);
                    lock (_kbLock)
                    {
                        for (int i = 0; i < rows.Length; i++)
                        {
                            string line = rows[i].Trim();
                            if (line.Length < 2) continue;
                            // Counts every non-trivial line, including ones that fail to parse or
                            // are skipped as already covered.
                            lines++;
                            JsonValue ev = null;
                            try { ev = MiniJson.Parse(line) as JsonValue; }
                            catch { ev = null; }   // 崩溃尾行残片（如末行缺 }）——静默跳过
                            if (ev == null) continue;
                            long sq = MiniJson.Long(ev, "s");
                            // Example: with snapshot seq 120 and journal lines s=118..125, only
                            // 121..125 are applied and _kbSeq ends at 125. Lines with no "s" are
                            // not applied unless the snapshot had no seq.
                            if (sq > coveredSeq) { KbApplyLocked(ev); if (sq > _kbSeq) _kbSeq = sq; }
                        }
                    }
                }
            }
            catch { }
            List<JsonValue> imported;
            lock (_kbLock)
            {
                _kbJournalLines = lines;
                // The migration sees the replayed state, so blueprints or tombstones from the
                // journal decide which legacy files are skipped.
                imported = KbImportOldColmapLocked();   // 一次性把旧版 excel-colmap 蓝图并进来
                _kbLoadedTotal = KbTotalLocked();
                // Resets the delete counter; deletes replayed during the load are not counted
                // anyway, because _kbLoaded is still false.
                _kbDelN = 0;
            }
            // Migrated events are enqueued after _kbLock is released.
            for (int i = 0; i < imported.Count; i++) KbEnqueue(imported[i]);   // 入 outbox 等上传
            // 修正记录：流式读，计行数并取末条时间
            try
            {
                string fx = KbFixFile();
                if (File.Exists(fx))
                {
                    int n = 0; string lastLine = "";
                    using (StreamReader sr = new StreamReader(fx, Encoding.UTF8))
                    {
                        string line;
                        // n counts every line, blank ones included; lastLine keeps the last line
                        // with more than one non-space character.
                        while ((line = sr.ReadLine()) != null) { n++; if (line.Trim().Length > 1) lastLine = line; }
                    }
                    _kbFixN = n;
                    try
                    {
                        JsonValue m = lastLine.Length > 0 ? (MiniJson.Parse(lastLine) as JsonValue) : null;
                        if (m != null) _kbFixLastAt = MiniJson.Str(m, "at");
                    }
                    catch { }   // 半行/旧格式——忽略
                }
            }
            catch { }
        }

        private int KbTotalLocked()
        {
            // Sums entries across the five maps; tombstone sets are not counted.
            return _kbBc.Count + _kbCatName.Count + _kbZh.Count + _kbBrand.Count + _kbColmap.Count;
        }

        // 一次性迁移：旧版 excel-colmap\*.json（供应商 key 取文件名）→ 知识库供应商蓝图(colmap)。
        // 每个 key 只迁一次：已有蓝图不覆盖；已删除的不再回来。迁移项标 src=excel-colmap-import，由调用方送入 outbox。
        private List<JsonValue> KbImportOldColmapLocked()
        {
            List<JsonValue> evs = new List<JsonValue>();
            try
            {
                string dir = Path.Combine(StoreDir(), "excel-colmap");
                if (!Directory.Exists(dir)) return evs;
                string[] files = Directory.GetFiles(dir, "*.json");
                // At most 2000 legacy files are considered per load.
                for (int i = 0; i < files.Length && i < 2000; i++)
                {
                    try
                    {
                        string key = Path.GetFileNameWithoutExtension(files[i]);
                        // The raw file name is the supplier key. It is skipped if ExcelColmapKey
                        // rejects it, a blueprint already exists, or it was deleted before, which
                        // keeps the migration to one time per key.
                        if (ExcelColmapKey(key).Length == 0 || _kbColmap.ContainsKey(key) || _kbColmapGone.Contains(key)) continue;
                        JsonValue o = MiniJson.Parse(File.ReadAllText(files[i], Encoding.UTF8)) as JsonValue;
                        if (o == null) continue;
                        JsonValue map = KbCleanMap(MiniJson.Get(o, "map"));
                        if (map.Count == 0) continue;
                        JsonValue ev = new JsonValue(StringComparer.Ordinal);
                        ev["t"] = "colmap"; ev["sup"] = key; ev["kind"] = "excel"; ev["src"] = "excel-colmap-import"; ev["map"] = map;
                        string at = KbStr(MiniJson.Get(o, "at"), 40);
                        // Uses the legacy file's own timestamp when it has one; otherwise the
                        // current UTC time.
                        ev["at"] = at.Length > 0 ? at : KbNowIso();
                        // Applying the event gives a new blueprint N=1, just as a live colmap
                        // event would.
                        KbApplyLocked(ev);
                        evs.Add(ev);
                    }
                    catch { }
                }
            }
            catch { }
            return evs;
        }

        private void KbLoadSnap(JsonValue o)
        {
            JsonValue m = MiniJson.Get(o, "bc") as JsonValue;
            if (m != null)
                foreach (KeyValuePair<string, object> kv in m)
                {
                    // Barcode entries load even without a category, because an entry may exist
                    // only to carry a zh code.
                    KbCat e = KbCatFrom(kv.Value as JsonValue);
                    if (e != null) _kbBc[kv.Key] = e;
                }
            m = MiniJson.Get(o, "catName") as JsonValue;
            if (m != null)
                foreach (KeyValuePair<string, object> kv in m)
                {
                    KbCat e = KbCatFrom(kv.Value as JsonValue);
                    if (e != null && !KbUnassigned(e.C1)) _kbCatName[kv.Key] = e;   // 脏条目（空/未分配）跳过
                }
            m = MiniJson.Get(o, "zhName") as JsonValue;
            if (m != null)
                foreach (KeyValuePair<string, object> kv in m)
                {
                    JsonValue e = kv.Value as JsonValue;
                    if (e == null) continue;
                    KbZh z = new KbZh();
                    z.Name = MiniJson.Str(e, "name"); z.Zh = MiniJson.Str(e, "zh");
                    z.N = (int)MiniJson.Long(e, "n"); z.At = MiniJson.Str(e, "at");
                    // Entries with an empty zh code are dropped.
                    if (z.Zh.Length > 0) _kbZh[kv.Key] = z;
                }
            m = MiniJson.Get(o, "brand") as JsonValue;
            if (m != null)
                foreach (KeyValuePair<string, object> kv in m)
                {
                    JsonValue e = kv.Value as JsonValue;
                    if (e == null) continue;
                    // bump=false makes a snapshot count of 0 or less load as 1 for a new phrase.
                    KbPutBrandLocked(kv.Key, MiniJson.Str(e, "brand"), (int)MiniJson.Long(e, "n"), MiniJson.Str(e, "at"), false);
                }
            JsonValue m2 = MiniJson.Get(o, "colmap") as JsonValue;
            if (m2 != null)
                foreach (KeyValuePair<string, object> kv in m2)
                {
                    JsonValue e = kv.Value as JsonValue;
                    if (e == null) continue;
                    KbColmap c = new KbColmap();
                    c.Map = KbCleanMap(MiniJson.Get(e, "map"));
                    c.Kind = MiniJson.Str(e, "kind"); c.N = (int)MiniJson.Long(e, "n"); c.At = MiniJson.Str(e, "at");
                    // Blueprints whose map is empty after cleaning are dropped.
                    if (c.Map.Count > 0) _kbColmap[kv.Key] = c;
                }
            List<object> gone = MiniJson.Get(o, "fixGone") as List<object>;
            if (gone != null)
                for (int i = 0; i < gone.Count; i++)
                {
                    string k = gone[i] as string;
                    // Tombstones for fixes; KbApplyDelLocked adds to this set.
                    if (!string.IsNullOrEmpty(k)) _kbFixGone.Add(k);
                }
            List<object> goneC = MiniJson.Get(o, "colmapGone") as List<object>;
            if (goneC != null)
                for (int i = 0; i < goneC.Count; i++)
                {
                    string k = goneC[i] as string;
                    // Supplier tombstones; they block legacy migration and are cleared only when a
                    // live colmap event re-learns the supplier.
                    if (!string.IsNullOrEmpty(k)) _kbColmapGone.Add(k);
                }
        }

        // 分类记忆条目构建
        private static KbCat KbCatFrom(JsonValue d)
        {
            // Returns null for a non-object value, so malformed snapshot entries are skipped.
            if (d == null) return null;
            KbCat e = new KbCat();
            e.C1 = MiniJson.Str(d, "c1"); e.C2 = MiniJson.Str(d, "c2"); e.Name = MiniJson.Str(d, "name");
            e.Zh = MiniJson.Str(d, "zh"); e.Sup = MiniJson.Str(d, "sup"); e.N = (int)MiniJson.Long(d, "n");
            e.At = MiniJson.Str(d, "at");
            return e;
        }

        // 品牌词组：按空格切词，首词建索引
        private void KbPutBrandLocked(string kw, string brand, int n, string at, bool bump)
        {
            // Empty phrase or brand is ignored.
            if (string.IsNullOrEmpty(kw) || string.IsNullOrEmpty(brand)) return;
            KbBrand existing;
            if (_kbBrand.TryGetValue(kw, out existing))
            {
                // Same brand: a live event (bump) adds one, while a snapshot load keeps the larger
                // count. A different brand replaces the old one with count 1, or with n taken
                // as-is. Toks is not recomputed because the key phrase is unchanged.
                if (existing.Brand == brand) existing.N = bump ? existing.N + 1 : Math.Max(existing.N, n);
                else { existing.Brand = brand; existing.N = bump ? 1 : n; }
                existing.At = at;
                return;
            }
            KbBrand b = new KbBrand();
            b.Brand = brand;
            b.Toks = kw.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            b.N = bump ? 1 : Math.Max(1, n);
            b.At = at;
            // A phrase that is all spaces produces no tokens and is not stored.
            if (b.Toks.Length == 0) return;
            _kbBrand[kw] = b;
            List<KbBrand> lst;
            if (!_kbBrandFirst.TryGetValue(b.Toks[0], out lst)) { lst = new List<KbBrand>(); _kbBrandFirst[b.Toks[0]] = lst; }
            lst.Add(b);
            // The list is re-sorted on every insert. Example: under first token "DR", "DR OETKER"
            // (2 tokens) sorts ahead of "DR" (1 token), so the longer phrase is tried first.
            lst.Sort(delegate (KbBrand x, KbBrand y) { return y.Toks.Length.CompareTo(x.Toks.Length); });   // 词组长的先比较，包含关系不误配
        }

        private static void KbBumpCat(Dictionary<string, KbCat> map, string key, string c1, string c2, string name, string sup, string at)
        {
            KbCat e;
            if (!map.TryGetValue(key, out e)) { e = new KbCat(); map[key] = e; }
            // Example: votes A/B, A/B, then C/D leave C/D with N=1. The same pair again gives N=2.
            if (e.C1 == c1 && e.C2 == c2) e.N++;
            else { e.C1 = c1; e.C2 = c2; e.N = 1; }   // 改判：分组不同 → 计数归 1
            // Name and supplier are overwritten only with non-empty values, so an event without
            // them keeps the previous ones.
            if (name.Length > 0) e.Name = name;
            if (sup.Length > 0) e.Sup = sup;
            e.At = at;
        }

        // ===== 事件应用（调用处必持 _kbLock）=====
        private void KbApplyLocked(JsonValue ev)
        {
            // Event types not listed below are ignored.
            string t = MiniJson.Str(ev, "t");
            string at = MiniJson.Str(ev, "at");
            if (t == "cat")
            {
                string c1 = MiniJson.Str(ev, "c1"), c2 = MiniJson.Str(ev, "c2");
                if (KbUnassigned(c1)) return;   // 未分配 = 什么都没说
                string bc = KbBcKey(MiniJson.Str(ev, "bc"));
                string name = MiniJson.Str(ev, "name");
                string sup = MiniJson.Str(ev, "sup");
                if (bc.Length > 0) KbBumpCat(_kbBc, bc, c1, c2, name, sup, at);
                string nk = KbNameKey(name);
                // The name-key vote receives "" for name and sup, so cross-store entries record
                // only the category pair and time.
                if (nk.Length > 0) KbBumpCat(_kbCatName, nk, c1, c2, "", "", at);
            }
            else if (t == "uncat")   // 改判减票：取消分类走这里——不减票的话，旧票会把取消又捞回去
            {
                string c1 = MiniJson.Str(ev, "c1"), c2 = MiniJson.Str(ev, "c2");
                string bc = KbBcKey(MiniJson.Str(ev, "bc"));
                KbCat byBc;
                // A vote is removed only when the entry still holds the same c1/c2; withdrawing a
                // pair that was already overridden does nothing.
                if (bc.Length > 0 && _kbBc.TryGetValue(bc, out byBc) && byBc.C1 == c1 && byBc.C2 == c2)
                {
                    byBc.N--;
                    // At zero, the barcode entry loses its category but stays if it still carries
                    // a zh code.
                    if (byBc.N <= 0) { byBc.C1 = ""; byBc.C2 = ""; byBc.N = 0; if (byBc.Zh.Length == 0) _kbBc.Remove(bc); }
                }
                string nk = KbNameKey(MiniJson.Str(ev, "name"));
                KbCat byName;
                if (nk.Length > 0 && _kbCatName.TryGetValue(nk, out byName) && byName.C1 == c1 && byName.C2 == c2)
                {
                    byName.N--;
                    if (byName.N <= 0) _kbCatName.Remove(nk);
                }
            }
            else if (t == "zh")
            {
                string zh = MiniJson.Str(ev, "zh");
                if (zh.Length == 0) return;
                string nk = KbNameKey(MiniJson.Str(ev, "name"));
                if (nk.Length > 0)
                {
                    KbZh e;
                    // Same counting rule as categories: the same zh adds one, and a different zh
                    // replaces it with N=1.
                    if (!_kbZh.TryGetValue(nk, out e)) { e = new KbZh(); _kbZh[nk] = e; }
                    if (e.Zh == zh) e.N++; else { e.Zh = zh; e.N = 1; }
                    e.At = at;
                    string n = MiniJson.Str(ev, "name");
                    if (n.Length > 0) e.Name = n;
                }
                string bc = KbBcKey(MiniJson.Str(ev, "bc"));
                if (bc.Length > 0)
                {
                    // 有条码时条码条目也记下助记码
                    KbCat e;
                    // A barcode entry created here carries only name, time and zh; it has no
                    // category until a cat event arrives.
                    if (!_kbBc.TryGetValue(bc, out e)) { e = new KbCat(); _kbBc[bc] = e; e.Name = MiniJson.Str(ev, "name"); e.At = at; }
                    e.Zh = zh;
                }
            }
            else if (t == "unzh")   // 助记回撤走这里
            {
                string zh = MiniJson.Str(ev, "zh");
                string nk = KbNameKey(MiniJson.Str(ev, "name"));
                KbZh e;
                // An empty zh in the event matches any stored code; otherwise only an exactly
                // matching code is removed.
                if (nk.Length > 0 && _kbZh.TryGetValue(nk, out e) && (zh.Length == 0 || e.Zh == zh)) _kbZh.Remove(nk);
                string bc = KbBcKey(MiniJson.Str(ev, "bc"));
                KbCat ce;
                if (bc.Length > 0 && _kbBc.TryGetValue(bc, out ce) && ce.Zh.Length > 0 && (zh.Length == 0 || ce.Zh == zh))
                {
                    ce.Zh = "";
                    // A barcode entry that still holds a live category keeps its other fields and
                    // loses only the zh code.
                    if (KbUnassigned(ce.C1) || ce.N <= 0) _kbBc.Remove(bc);   // 没有分类了 → 整条腾出
                }
            }
            else if (t == "brand")
            {
                // Live brand events always bump, so repeated confirmations of the same phrase and
                // brand raise N by one each time.
                KbPutBrandLocked(MiniJson.Str(ev, "kw"), MiniJson.Str(ev, "brand"), 1, at, true);
            }
            else if (t == "colmap")
            {
                string sup = MiniJson.Str(ev, "sup");
                JsonValue map = KbCleanMap(MiniJson.Get(ev, "map"));
                if (sup.Length == 0 || map.Count == 0) return;   // 没供应商 key / 没认出任何列 → 学不到东西
                KbColmap e;
                if (!_kbColmap.TryGetValue(sup, out e)) { e = new KbColmap(); _kbColmap[sup] = e; }
                // The cleaned map replaces the stored one wholesale instead of merging column by
                // column.
                e.Map = map;
                string kind = MiniJson.Str(ev, "kind");
                if (kind.Length > 0) e.Kind = kind;
                e.N++; e.At = at;                        // 采纳次数 +1
                _kbColmapGone.Remove(sup);                 // 重新学到 = 撤销删除标记
            }
            else if (t == "del")
            {
                // "k" selects the knowledge kind, "by" selects the key type for categories, and
                // "key" is the entry key.
                KbApplyDelLocked(MiniJson.Str(ev, "k"), MiniJson.Str(ev, "by"), MiniJson.Str(ev, "key"));
            }
        }

        // 删除：分类按 by=name（商品名 key）或条码 key——只删知识条目，不碰价格库。
        private bool KbApplyDelLocked(string k, string by, string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            bool hit = false;
            if (k == "cat")
            {
                // Any "by" other than "name" is treated as a barcode key.
                if (by == "name") hit = _kbCatName.Remove(key);
                else
                {
                    KbCat d;
                    if (_kbBc.TryGetValue(key, out d))
                    {
                        string nk = KbNameKey(d.Name);
                        KbCat byName;
                        // Only the name vote with the same pair is removed; a name vote that now
                        // points to another category is left alone.
                        if (nk.Length > 0 && _kbCatName.TryGetValue(nk, out byName) && byName.C1 == d.C1 && byName.C2 == d.C2)
                            _kbCatName.Remove(nk);   // 同一判定的跨店票一并作废（不碰别的分组的票）
                        // A barcode entry that holds a zh code is kept with its category cleared
                        // and count 0, so the mnemonic survives.
                        if (d.Zh.Length == 0) _kbBc.Remove(key); else { d.C1 = ""; d.C2 = ""; d.N = 0; }
                        hit = true;
                    }
                }
            }
            else if (k == "zh")
            {
                KbZh z;
                if (_kbZh.TryGetValue(key, out z))
                {
                    _kbZh.Remove(key);
                    hit = true;
                    List<string> bs = null;
                    foreach (KeyValuePair<string, KbCat> kv in _kbBc)
                    {
                        KbCat ce = kv.Value;
                        // A barcode entry is cleared only if its zh matches and its name maps to
                        // the same name key.
                        if (ce.Zh.Length > 0 && ce.Zh == z.Zh && KbNameKey(ce.Name) == key)
                        {
                            ce.Zh = "";
                            // Keys are collected during the loop and removed after it, because
                            // _kbBc is being enumerated.
                            if (KbUnassigned(ce.C1) || ce.N <= 0) { if (bs == null) bs = new List<string>(); bs.Add(kv.Key); }
                        }
                    }
                    if (bs != null) for (int i = 0; i < bs.Count; i++) _kbBc.Remove(bs[i]);
                }
            }
            else if (k == "brand")
            {
                KbBrand b;
                if (_kbBrand.TryGetValue(key, out b))
                {
                    _kbBrand.Remove(key);
                    List<KbBrand> lst;
                    if (b.Toks.Length > 0 && _kbBrandFirst.TryGetValue(b.Toks[0], out lst))
                    {
                        lst.Remove(b);
                        // An empty first-token list is dropped, so the index holds no empty
                        // buckets.
                        if (lst.Count == 0) _kbBrandFirst.Remove(b.Toks[0]);
                    }
                    hit = true;
                }
            }
            else if (k == "colmap")
            {
                hit = _kbColmap.Remove(key);
                // The tombstone is recorded even when no blueprint existed, so a later legacy
                // migration cannot bring the key back.
                _kbColmapGone.Add(key);   // 删掉的供应商蓝图不再回来
            }
            else if (k == "fix") hit = _kbFixGone.Add(key);   // 删掉的修正不再回来
            // Only deletes applied after loading completes are counted; KbLoad also resets the
            // counter to 0.
            if (hit && _kbLoaded) _kbDelN++;
            return hit;
        }

    }
}
