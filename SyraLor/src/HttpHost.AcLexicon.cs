/*
 * Keeps a registry of deleted supplier codes in a JSON file, lets a slave mirror the master's
 * supplier deletions and category tree, and builds the feature-count model behind automatic
 * product classification. NoteHostSupplierGone and SupplierGoneJsonField both use _supGoneLock:
 * the first read-modify-writes the registry, the second serves it as a response fragment.
 * SlaveMirrorSupplierDeletes reads that fragment from the master's sync-gone endpoint, checks it
 * against the master's live supplier list and local pending keys, and then ingests deleted rows
 * locally. The classifier normalizes, tokenizes and stems product names into weighted features,
 * and parses the lexicon and brand tables once into static caches under _acStaticLock. AcBuild
 * then counts each feature per category and per category/sub label over the products that are
 * already labeled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace SyraLor
{
    // ──────────────────────────────────────────────────────────────
    //  HttpHost：供应商删除登记 / 从机镜像 / 自动分类
    // ──────────────────────────────────────────────────────────────
    public sealed partial class HttpHost
    {
        // ---- 供应商码统一规范化 ----
        //
        // 规范：null/trim/lower；纯数字码去前导零（全零保留一个 "0"）；含非数字字符的码原样返回。
        internal static string SlvMirSupCode(string code)
        {
            // Null becomes empty and letters are lowered, so "AB01" and "ab01" produce the same
            // key.
            string c = (code ?? "").Trim().ToLowerInvariant();
            if (c.Length == 0) return "";
            // Any non-digit character returns the lowered code as is, so "a007" keeps its zeros.
            for (int i = 0; i < c.Length; i++)
                if (c[i] < '0' || c[i] > '9') return c;
            int j = 0;
            while (j < c.Length - 1 && c[j] == '0') j++;
            return c.Substring(j);
        }

        // ---- 供应商删除登记簿（supplier-gone.json）----

        private string SupplierGoneFile()
        {
            return Path.Combine(StoreDir(), "supplier-gone.json");
        }

        /// <summary>
        /// 供应商行为 deleted:true 时登记 code→墓碑时刻 ms；未删除的行从登记簿移除。
        /// 从机（slave）不登记。
        /// </summary>
        private void NoteHostSupplierGone(List<string> suppliers)
        {
            // Empty input returns before the registry file is opened.
            if (suppliers == null || suppliers.Count == 0) return;
            // A slave never writes the registry; it only mirrors the master's.
            if (HubKind() == "slave") return;
            lock (_supGoneLock)
            {
                string gfpath = SupplierGoneFile();
                string raw = "";
                try
                {
                    // A missing file leaves raw empty, so the map starts fresh. A read failure
                    // returns instead, so the registry is not overwritten from an empty map.
                    if (File.Exists(gfpath)) raw = File.ReadAllText(gfpath, Encoding.UTF8);
                }
                catch { return; }
                Dictionary<string, long> gone = ParseNumMap(raw, "gone");
                bool changed = false;
                // Unix epoch milliseconds. Every row marked deleted in this call gets the same
                // tombstone time.
                long tomb = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                for (int i = 0; i < suppliers.Count; i++)
                {
                    string row = suppliers[i];
                    if (string.IsNullOrEmpty(row)) continue;
                    // When JsonStr finds no code, JsonBare is tried on the same row as a second
                    // extraction.
                    string code = PrinterBridge.JsonStr(row, "code");
                    if (code.Length == 0) code = ShopTicketSync.JsonBare(row, "code");
                    if (ShopTicketSync.IsUnassignedSupplierCode(code)) continue;
                    string k = SlvMirSupCode(code);
                    // All-zero codes normalize to "0" and are skipped, so "000" and "0" are never
                    // registered.
                    if (k.Length == 0 || k == "0") continue;
                    if (SupplierRowDeleted(row))
                    {
                        // A code that is deleted again has its tombstone overwritten with the
                        // newer time.
                        gone[k] = tomb;
                        changed = true;
                    }
                    else if (gone.Remove(k))
                    {
                        // A row that is not deleted and is still listed in the registry is removed
                        // from it, which clears an earlier deletion.
                        changed = true;
                    }
                }
                // When no entry was added, refreshed or removed, the file is not rewritten.
                if (!changed) return;
                // 文件格式：{"gone":{code:tombMs}}
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"gone\":{");
                bool gf = true;
                foreach (KeyValuePair<string, long> gp in gone)
                {
                    if (!gf) sb.Append(',');
                    gf = false;
                    // Timestamps use the invariant culture, so the number carries no locale
                    // separators.
                    sb.Append(JsonQuote(gp.Key)).Append(':').Append(gp.Value.ToString(CultureInfo.InvariantCulture));
                }
                sb.Append("}}");
                try
                {
                    Directory.CreateDirectory(StoreDir());
                    // Write failures are swallowed. The changes are then lost, and the next call
                    // starts again from whatever the file holds.
                    WriteAtomic(gfpath, Encoding.UTF8.GetBytes(sb.ToString()));
                }
                catch { }
            }
        }

        /// <summary>sync-gone 响应片段：`,"supplierGone":{...}`。</summary>
        private string SupplierGoneJsonField()
        {
            Dictionary<string, long> gone;
            // Taking the same lock as NoteHostSupplierGone keeps this read from running in the
            // middle of that method's read-modify-write.
            lock (_supGoneLock)
            {
                string raw = "";
                try
                {
                    string gpath = SupplierGoneFile();
                    if (File.Exists(gpath)) raw = File.ReadAllText(gpath, Encoding.UTF8);
                }
                catch { raw = ""; }
                gone = ParseNumMap(raw, "gone");
            }
            StringBuilder sb = new StringBuilder();
            // The leading comma means the caller places this fragment after other fields of an
            // object that is already open.
            sb.Append(",\"supplierGone\":{");
            bool gf = true;
            foreach (KeyValuePair<string, long> gp in gone)
            {
                if (!gf) sb.Append(',');
                gf = false;
                sb.Append(JsonQuote(gp.Key)).Append(':').Append(gp.Value.ToString(CultureInfo.InvariantCulture));
            }
            // This brace closes only the supplierGone object; the caller closes the outer object.
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// 从主机拉取供应商删除登记簿，把本机仍有、主机已删且本地无挂单的供应商行
        /// 补成 code+deleted 行写入本机。
        /// </summary>
        private void SlaveMirrorSupplierDeletes(string baseUrl)
        {
            string access = PeerAccessCode();
            string gjson = FetchRemoteJson("GET", baseUrl + "/api/sync-gone?" + MasterAuth(access),
                null, access, _deviceId ?? "", "pc", "", 20000);
            // The method stops on a failed fetch or a reply without "ok":true, and local suppliers
            // are left untouched.
            if (RemoteFailed(gjson) || gjson.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
            // A reply without a supplierGone field is a no-op, so an empty registry is never taken
            // as "nothing deleted".
            if (gjson.IndexOf("\"supplierGone\"", StringComparison.Ordinal) < 0) return; // 主机不提供供应商删除登记
            Dictionary<string, long> gone = ParseNumMap(gjson, "supplierGone");
            if (gone.Count == 0) return;

            // A second fetch gets the master's current supplier list. A code must be tombstoned
            // and also absent from this list before it is mirrored.
            string sseed = FetchRemoteJson("GET", baseUrl + "/api/phone-seed?part=suppliers&" + MasterAuth(access),
                null, access, _deviceId ?? "", "pc", "", 20000);
            if (RemoteFailed(sseed) || sseed.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
            List<string> serverVis = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(sseed), "suppliers");
            HashSet<string> serverCodes = new HashSet<string>(StringComparer.Ordinal);
            for (int gi = 0; gi < serverVis.Count; gi++)
            {
                // Master rows flagged deleted do not count as still existing there.
                if (JsonFlagTrue(serverVis[gi], "deleted")) continue;
                string k = SlvMirSupCode(PrinterBridge.JsonStr(serverVis[gi], "code"));
                if (k.Length > 0) serverCodes.Add(k);
            }

            HashSet<string> pendingKeys = SlvMirPendingSupplierKeys();
            // A null result means local pending data could not be read; the method then does
            // nothing rather than risk deleting a supplier that has unsent edits.
            if (pendingKeys == null) return; // 本地 pending 读不到时不处理
            List<string> prods = PhoneSeedSupplierList();
            List<string> sent = new List<string>();
            HashSet<string> sentKeys = new HashSet<string>(StringComparer.Ordinal);
            // Example: a local row with code "007" is sent when the registry holds "7", the master
            // list has no "7", and no pending entry matches its seed key.
            for (int si = 0; si < prods.Count; si++)
            {
                string srow = prods[si];
                if (string.IsNullOrEmpty(srow)) continue;
                if (JsonFlagTrue(srow, "deleted")) continue;
                string scode = PrinterBridge.JsonStr(srow, "code").Trim();
                if (scode.Length == 0 || ShopTicketSync.IsUnassignedSupplierCode(scode)) continue;
                string k = SlvMirSupCode(scode);
                if (k.Length == 0 || k == "0") continue;
                if (!gone.ContainsKey(k)) continue; // 主机未登记删除
                if (serverCodes.Contains(k)) continue; // 主机仍有该供应商
                string skey = SeedSupplierKey(srow);
                if (skey.Length > 0 && pendingKeys.Contains(skey)) continue; // 本地已有挂单
                // The check uses the normalized key, so local rows "7" and "007" produce only one
                // deletion row.
                if (!sentKeys.Add(k)) continue;
                // The local spelling of the code is kept, so the ingest matches the row exactly as
                // it is stored here.
                sent.Add("{\"code\":" + JsonQuote(scode) + ",\"name\":"
                         + JsonQuote(PrinterBridge.JsonStr(srow, "name")) + ",\"deleted\":true}");
            }
            if (sent.Count == 0) return;

            string body = "{\"suppliers\":[" + string.Join(",", sent.ToArray()) + "]}";
            // The rows are posted to this host's own ingest endpoint in-process, with the same
            // access code and device id.
            LocalHttp sing = ServeLocal("POST", "/api/ingest", Encoding.UTF8.GetBytes(body), access, _deviceId ?? "", "pc", "");
            if (sing == null || sing.Code != 200) return;
            // Deletes are applied right away only after ingest returns 200. Failures there are
            // swallowed, because the ingest has already recorded the rows.
            try { ApplySupplierDeletesNow(sent); } catch { }
            // _slvMirNote holds a short summary of the last mirror action.
            _slvMirNote = "suppliers -" + sent.Count;
            try { BootLog.Mark("[slave] suppliers mirror delete " + sent.Count); } catch { }
        }

        // ════════════════════════════════════════════════════════════════
        //  SlaveMirrorCatalog — 从机从主机拉取目录（分类树）镜像
        //
        //  本地 pending 中有目录挂单、或读取失败时不拉取；
        //  拉到的 catalog / catalogGone 以 catalogMirror 形式整体写入本机目录存储。
        // ════════════════════════════════════════════════════════════════
        private void SlaveMirrorCatalog(string baseUrl)
        {
            // 本地有目录挂单时不拉镜像，以免覆盖尚未上送的修改。
            bool havePend = false;
            try
            {
                // Pending ingest files are checked in both the store directory and the data
                // directory.
                string[] pendCand = { Path.Combine(StoreDir(), PendingIngestName), Path.Combine(_dataDir, PendingIngestName) };
                for (int pi = 0; pi < pendCand.Length; pi++)
                {
                    if (!File.Exists(pendCand[pi])) continue;
                    byte[] pb = File.ReadAllBytes(pendCand[pi]);
                    if (pb != null && pb.Length > 0 && ShopTicketSync.ObjectsInArray(pb, "catalog").Count > 0)
                    {
                        havePend = true;
                        break;
                    }
                }
            }
            catch { havePend = true; }
            if (havePend) return;

            string access = PeerAccessCode();
            string seed = FetchRemoteJson("GET", baseUrl + "/api/phone-seed?part=catalog&" + MasterAuth(access),
                null, access, _deviceId ?? "", "pc", "", 30000);
            if (RemoteFailed(seed) || seed.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return;
            byte[] seedBytes = Encoding.UTF8.GetBytes(seed);
            List<string> catObjs = ShopTicketSync.ObjectsInArray(seedBytes, "catalog");
            // A reply with an empty catalog array ends here, so an empty tree from the master
            // never replaces the local one.
            if (catObjs.Count == 0) return;
            // catalogGone holds ids of removed folders; they are passed through as quoted strings.
            List<string> cgIds = ShopTicketSync.StringsInArray(seedBytes, "catalogGone");
            StringBuilder ingest = new StringBuilder();
            ingest.Append("{\"catalog\":[").Append(string.Join(",", catObjs.ToArray()))
                .Append("],\"catalogGone\":[");
            for (int i = 0; i < cgIds.Count; i++)
            {
                if (i > 0) ingest.Append(',');
                ingest.Append(JsonQuote(cgIds[i]));
            }
            // The catalogMirror flag marks this ingest as a whole-tree replacement, not a merge of
            // individual edits.
            ingest.Append("],\"catalogMirror\":true}");
            byte[] ingestBytes = Encoding.UTF8.GetBytes(ingest.ToString());
            // A byte snapshot taken before the write lets the code tell a real change from a
            // rewrite that left the file identical.
            byte[] masterBefore = null;
            try
            {
                string mstore = CatalogStoreFile();
                if (File.Exists(mstore)) masterBefore = File.ReadAllBytes(mstore);
            }
            catch { masterBefore = null; }

            // 受保护的整体写入；被拒绝时不记录镜像。
            if (!WriteWholeCatalogGuarded(ingestBytes)) return;

            byte[] masterAfter = null;
            try
            {
                string mstoreAfter = CatalogStoreFile();
                if (File.Exists(mstoreAfter)) masterAfter = File.ReadAllBytes(mstoreAfter);
            }
            catch { masterAfter = null; }
            // Identical bytes skip the note and the log. If either snapshot failed, the mirror is
            // logged anyway.
            if (masterBefore != null && masterAfter != null && SameBytes(masterBefore, masterAfter)) return;
            _slvMirNote = "catalog " + catObjs.Count;
            try { BootLog.Mark("[slave] catalog mirror " + catObjs.Count + " folders"); } catch { }
        }

        // ---- 自动分类：分词 / 特征 / 词表 / 品牌 / 模型 ----

        private static HashSet<string> AcSet(string s)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            // Only spaces separate entries, empty entries are dropped, and duplicates collapse
            // into one ordinal entry.
            string[] parts = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
                set.Add(parts[i]);
            return set;
        }

        // 大写并去掉重音符号。
        private static string AcNorm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string up;
            try
            {
                // FormD splits accented letters into a base letter and a combining mark, so "é"
                // becomes "E" plus a mark. If normalization throws, the plain uppercase text is
                // used.
                up = s.ToUpperInvariant().Normalize(NormalizationForm.FormD);
            }
            catch
            {
                up = s.ToUpperInvariant();
            }
            StringBuilder sb = new StringBuilder(up.Length);
            for (int i = 0; i < up.Length; i++)
            {
                char ch = up[i];
                // Dropping nonspacing marks leaves the bare base letters, so "CAFÉ" becomes
                // "CAFE".
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        // 规范化后按非 A-Z/0-9 字符切分。
        private static List<string> AcRawTokens(string s)
        {
            List<string> toks = new List<string>();
            string norm = AcNorm(s);
            StringBuilder cur = new StringBuilder();
            // The loop runs one position past the end and reads a sentinel space there, so the
            // last token is flushed. Example: "Café-2L" gives "CAFE" and "2L".
            for (int i = 0; i <= norm.Length; i++)
            {
                char ch = i < norm.Length ? norm[i] : ' ';
                bool word = (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9');
                if (word)
                {
                    cur.Append(ch);
                }
                else if (cur.Length > 0)
                {
                    toks.Add(cur.ToString());
                    cur.Length = 0;
                }
            }
            return toks;
        }

        private static bool AcHasDigit(string w)
        {
            for (int i = 0; i < w.Length; i++)
                if (w[i] >= '0' && w[i] <= '9') return true;
            return false;
        }

        // 西语复数简单词干化。
        private static string AcStem(string w)
        {
            if (w == null) return "";
            // "ES" is removed only from words longer than five letters whose third-last letter is
            // one of N, R, L, D or Z. "CAJONES" becomes "CAJON", while "LAPICES" fails this test
            // and falls through to the S rule.
            if (w.Length > 5 && w.EndsWith("ES", StringComparison.Ordinal) && "NRLDZ".IndexOf(w[w.Length - 3]) >= 0)
                return w.Substring(0, w.Length - 2);
            // A single final S is removed from words longer than three letters: "VASOS" becomes
            // "VASO". "GAS" and words ending in "SS" stay unchanged.
            if (w.Length > 3 && w[w.Length - 1] == 'S' && w[w.Length - 2] != 'S')
                return w.Substring(0, w.Length - 1);
            return w;
        }

        // 核心词：长度≥2、不含数字、非停用词/颜色/尺寸词。
        private static List<string> AcCore(string name)
        {
            List<string> raw = AcRawTokens(name);
            List<string> core = new List<string>();
            for (int i = 0; i < raw.Count; i++)
            {
                string t = raw[i];
                // Filtering through the stop, colour and size word sets means core tokens carry
                // meaning only from the product's own nouns and adjectives.
                if (t.Length >= 2 && !AcHasDigit(t) && !AcStop.Contains(t) && !AcColors.Contains(t) && !AcSizeW.Contains(t))
                    core.Add(t);
            }
            return core;
        }

        // 只保留 CJK 统一汉字。
        private static string AcZhOnly(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Only the basic CJK block U+4E00–U+9FFF is kept; punctuation, kana and
                // extension-block characters are dropped.
                if (ch >= '\u4E00' && ch <= '\u9FFF') sb.Append(ch);
            }
            return sb.ToString();
        }

        private static string AcName(ProdLite p)
        {
            if (p == null) return "";
            // Name is used before NameEs. NameZh is never used here and is handled separately in
            // AcFeatures.
            if (p.Name != null && p.Name.Length > 0) return p.Name;
            if (p.NameEs != null && p.NameEs.Length > 0) return p.NameEs;
            return "";
        }

        // 特征：首词 H、首两词 B、其余词 T、介词后词 D、供应商 S/SH、中文二元组 Z。
        private static List<AcFeat> AcFeatures(ProdLite p, List<string> brandToks)
        {
            List<AcFeat> feats = new List<AcFeat>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            string name = AcName(p);
            List<string> core = AcCore(name);
            // Brand tokens are removed from the core unless that would leave it empty, so a name
            // made only of a brand keeps its words.
            if (brandToks != null && brandToks.Count > 0)
            {
                List<string> noBrand = new List<string>();
                for (int i = 0; i < core.Count; i++)
                    if (!brandToks.Contains(core[i])) noBrand.Add(core[i]);
                if (noBrand.Count > 0) core = noBrand;
            }
            string sup = AcNorm(p.Supplier ?? "").Trim();
            if (core.Count > 0)
            {
                string head = AcStem(core[0]);
                // The first core word gets the highest weight (4), the first two words as a pair
                // get 2, and later words get 1 each.
                AcAddFeat(feats, seen, "H:" + head, 4d);
                if (core.Count > 1)
                    AcAddFeat(feats, seen, "B:" + head + "_" + AcStem(core[1]), 2d);
                // Only core words 1 to 5 become T features, so long names add at most five.
                for (int i = 1; i < core.Count && i < 6; i++)
                    AcAddFeat(feats, seen, "T:" + AcStem(core[i]), 1d);
                // The preposition scan runs over raw tokens, which still contain words the core
                // filter may have dropped. The following word must be longer than two letters.
                List<string> raw = AcRawTokens(name);
                for (int i = 0; i + 1 < raw.Count; i++)
                {
                    string prep = raw[i];
                    if (prep == "DE" || prep == "PARA" || prep == "DEL" || prep == "CON")
                    {
                        string next = raw[i + 1];
                        if (next.Length > 2 && !AcStop.Contains(next) && !AcColors.Contains(next) && !AcHasDigit(next))
                            AcAddFeat(feats, seen, "D:" + AcStem(next), 2d);
                    }
                }
                if (sup.Length > 0)
                    AcAddFeat(feats, seen, "SH:" + sup + "|" + head, 2d);
            }
            if (sup.Length > 0)
                AcAddFeat(feats, seen, "S:" + sup, 0.5);
            string zh = AcZhOnly(p.NameZh);
            int zn = 0;
            // At most seven Chinese bigrams are produced. For a four-character name, three bigrams
            // are added and then the final character on its own.
            for (int i = 0; i + 1 < zh.Length && zn < 7; i++, zn++)
                AcAddFeat(feats, seen, "Z:" + zh.Substring(i, 2), AcC0);
            // zn never exceeds 7, so the last character is added whenever any Chinese text exists;
            // a one-character name yields only that character.
            if (zh.Length > 0 && zn < 8)
                AcAddFeat(feats, seen, "Z:" + zh.Substring(zh.Length - 1), AcC0);
            return feats;
        }

        private static void AcAddFeat(List<AcFeat> f, HashSet<string> seen, string k, double w)
        {
            // A repeated key keeps the weight it was first added with.
            if (seen.Contains(k)) return;
            seen.Add(k);
            f.Add(new AcFeat(k, w));
        }

        // 词表：每行 "[+]大类[,大类…][/子类|子类…]=词 词 …"；中文词、短语（a_b）与单词分别索引。
        private static AcLex AcGetLex()
        {
            lock (_acStaticLock)
            {
                // The lexicon is parsed once and cached in a static field; later calls return the
                // same instance.
                if (_acLex != null) return _acLex;
                AcLex lex = new AcLex();
                foreach (string rawLine in AutoClsLexText.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawLine.Trim();
                    int eq = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped.
                    if (eq <= 0) continue;
                    string left = line.Substring(0, eq);
                    string right = line.Substring(eq + 1);
                    AcLexTarget target = new AcLexTarget();
                    if (left.StartsWith("+", StringComparison.Ordinal))
                    {
                        // A leading '+' sets Extra on every word of the line.
                        target.Extra = true;
                        left = left.Substring(1);
                    }
                    int slash = left.IndexOf('/');
                    if (slash < 0)
                    {
                        target.Cat = left.Trim();
                        // With no slash the target has a single empty sub-category.
                        target.Subs = new string[] { "" };
                    }
                    else
                    {
                        target.Cat = left.Substring(0, slash).Trim();
                        target.Subs = left.Substring(slash + 1).Split(new char[] { '|' });
                    }
                    target.Cats = target.Cat.Split(new char[] { ',' });
                    for (int i = 0; i < target.Cats.Length; i++)
                        target.Cats[i] = target.Cats[i].Trim();
                    // A comma list fills Cats, and Cat is then reset to the first entry. Every
                    // word on the line shares this one target object.
                    target.Cat = target.Cats[0];
                    foreach (string rawWord in right.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string word = rawWord;
                        // A word with any CJK character goes to the Zh list unnormalized and
                        // unstemmed.
                        if (AcZhOnly(word).Length > 0)
                        {
                            lex.Zh.Add(new KeyValuePair<string, AcLexTarget>(word, target));
                            continue;
                        }
                        word = AcNorm(word);
                        int us = word.IndexOf('_');
                        // "A_B" indexes stem(A) to stem(B). Text after a second underscore is
                        // ignored, so "A_B_C" indexes only A to B. A leading underscore makes the
                        // word a single.
                        if (us > 0)
                        {
                            string head = AcStem(word.Substring(0, us));
                            string rest = word.Substring(us + 1);
                            int us2 = rest.IndexOf('_');
                            string tail = AcStem(us2 > 0 ? rest.Substring(0, us2) : rest);
                            List<KeyValuePair<string, AcLexTarget>> plist;
                            if (!lex.Phrase.TryGetValue(head, out plist))
                            {
                                plist = new List<KeyValuePair<string, AcLexTarget>>();
                                lex.Phrase[head] = plist;
                            }
                            plist.Add(new KeyValuePair<string, AcLexTarget>(tail, target));
                            lex.Vocab.Add(head);
                            lex.Vocab.Add(tail);
                        }
                        else
                        {
                            string stem = AcStem(word);
                            List<AcLexTarget> slist;
                            if (!lex.Single.TryGetValue(stem, out slist))
                            {
                                slist = new List<AcLexTarget>();
                                lex.Single[stem] = slist;
                            }
                            slist.Add(target);
                            lex.Vocab.Add(stem);
                        }
                    }
                }
                // Chinese entries are sorted longest first, so longer terms come before the
                // shorter terms they contain.
                lex.Zh.Sort((x, y) => y.Key.Length.CompareTo(x.Key.Length));
                _acLex = lex;
                return lex;
            }
        }

        // 品牌表：每行 "品牌|别名|…"，按词数降序（长的先匹配）。
        private static List<AcBrand> AcGetBrands()
        {
            lock (_acStaticLock)
            {
                // Like the lexicon, the brand list is built once and cached.
                if (_acBrands != null) return _acBrands;
                List<AcBrand> brands = new List<AcBrand>();
                foreach (string rawLine in AutoClsBrandText.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0) continue;
                    // Each alias, including the first field, becomes its own entry, and every
                    // entry carries the first field as its name.
                    string[] aliases = line.Split(new char[] { '|' });
                    string brandName = aliases[0].Trim();
                    for (int i = 0; i < aliases.Length; i++)
                    {
                        List<string> toks = AcRawTokens(aliases[i]);
                        if (toks.Count == 0) continue;
                        AcBrand b = new AcBrand();
                        b.Name = brandName;
                        b.Toks = toks.ToArray();
                        brands.Add(b);
                    }
                }
                // Longer token sequences sort first, so a multi-word brand is matched before a
                // shorter brand that is part of it.
                brands.Sort((x, y) => y.Toks.Length.CompareTo(x.Toks.Length));
                _acBrands = brands;
                return brands;
            }
        }

        // 依次在手工品牌、内置品牌表、额外品牌中找名称里连续出现的品牌词。
        private static string AcBrandOf(ProdLite p, List<AcBrand> extra, out bool sure, List<string> brandToks)
        {
            sure = false;
            List<string> toks = AcRawTokens(AcName(p));

            // The order is manual brands, then built-in brands, then the extra list, and the first
            // contiguous token match wins. sure is true exactly when a non-empty name is returned.
            List<AcBrand> man = _acManBrands;
            for (int bi = 0; bi < man.Count; bi++)
            {
                string[] bt = man[bi].Toks;
                for (int s = 0; s + bt.Length <= toks.Count; s++)
                {
                    bool hit = true;
                    for (int t = 0; t < bt.Length; t++)
                    {
                        if (toks[s + t] != bt[t]) { hit = false; break; }
                    }
                    if (!hit) continue;
                    sure = true;
                    if (brandToks != null)
                        for (int t = 0; t < bt.Length; t++) brandToks.Add(bt[t]);
                    return man[bi].Name;
                }
            }

            List<AcBrand> builtIn = AcGetBrands();
            for (int bi = 0; bi < builtIn.Count; bi++)
            {
                string[] bt = builtIn[bi].Toks;
                for (int s = 0; s + bt.Length <= toks.Count; s++)
                {
                    bool hit = true;
                    for (int t = 0; t < bt.Length; t++)
                    {
                        if (toks[s + t] != bt[t]) { hit = false; break; }
                    }
                    if (!hit) continue;
                    sure = true;
                    if (brandToks != null)
                        for (int t = 0; t < bt.Length; t++) brandToks.Add(bt[t]);
                    return builtIn[bi].Name;
                }
            }

            if (extra != null && extra.Count > 0)
            {
                for (int bi = 0; bi < extra.Count; bi++)
                {
                    string[] bt = extra[bi].Toks;
                    for (int s = 0; s + bt.Length <= toks.Count; s++)
                    {
                        bool hit = true;
                        for (int t = 0; t < bt.Length; t++)
                        {
                            if (toks[s + t] != bt[t]) { hit = false; break; }
                        }
                        if (!hit) continue;
                        sure = true;
                        if (brandToks != null)
                            for (int t = 0; t < bt.Length; t++) brandToks.Add(bt[t]);
                        return extra[bi].Name;
                    }
                }
            }
            return "";
        }

        // 逗号分隔的额外品牌列表。
        private static List<AcBrand> AcExtraBrands(string q)
        {
            // Names are rebuilt from the normalized tokens, so "l'oréal" is stored as "L OREAL".
            List<AcBrand> brands = new List<AcBrand>();
            if (string.IsNullOrEmpty(q)) return brands;
            foreach (string part in q.Split(new char[] { ',' }))
            {
                List<string> toks = AcRawTokens(part);
                if (toks.Count == 0) continue;
                AcBrand b = new AcBrand();
                b.Name = string.Join(" ", toks.ToArray());
                b.Toks = toks.ToArray();
                brands.Add(b);
            }
            brands.Sort((x, y) => y.Toks.Length.CompareTo(x.Toks.Length));
            return brands;
        }

        private List<ProdLite> AcSnapshot()
        {
            // The list is copied under the index lock so callers can iterate it without holding
            // the lock. The copy shares the same ProdLite instances.
            EnsureProductIndex();
            List<ProdLite> copy;
            lock (_prodIdxLock)
            {
                List<ProdLite> src = _prodList;
                copy = src != null ? new List<ProdLite>(src) : new List<ProdLite>();
            }
            return copy;
        }

        private string AcRev()
        {
            lock (_prodIdxLock)
            {
                // The revision is read under the same lock that guards the product list.
                return ProdIdxRevLocked();
            }
        }

        private static bool AcIsLabeled(ProdLite p, HashSet<string> known)
        {
            string cat = p.Category ?? "";
            // An empty category, the unassigned placeholder, or a category not in known leaves the
            // product unlabeled.
            if (cat.Length == 0 || cat == "未分配") return false;
            return known.Contains(cat);
        }

        // 用已标注商品统计 特征→大类 / 特征→(大类,子类) 计数。
        private static AcModel AcBuild(List<ProdLite> all, HashSet<string> known, HashSet<int> exclude)
        {
            AcModel model = new AcModel();
            model.Known = known;
            for (int i = 0; i < all.Count; i++)
            {
                ProdLite p = all[i];
                if (p == null || !AcIsLabeled(p, known)) continue;
                // Products whose Id is in exclude are skipped even when they are labeled.
                if (exclude != null && exclude.Contains(p.Id)) continue;
                string cat = p.Category;
                string sub = p.Sub ?? "";
                int catIdx;
                // Categories get indices in the order they are first seen, and Cats and CatIdx
                // stay in step.
                if (!model.CatIdx.TryGetValue(cat, out catIdx))
                {
                    catIdx = model.Cats.Count;
                    model.Cats.Add(cat);
                    model.CatIdx[cat] = catIdx;
                }
                // Labels are keyed by category and sub joined with a tab, so the same sub under
                // two categories gives two labels.
                string labKey = cat + "\t" + sub;
                int labIdx;
                if (!model.LabIdx.TryGetValue(labKey, out labIdx))
                {
                    labIdx = model.LabCat.Count;
                    model.LabCat.Add(catIdx);
                    model.LabCatName.Add(cat);
                    model.LabSub.Add(sub);
                    model.LabIdx[labKey] = labIdx;
                }
                int n;
                model.LabN.TryGetValue(labIdx, out n);
                model.LabN[labIdx] = n + 1;
                // SelfLab records the label index of each trained product, keyed by Id.
                model.SelfLab[p.Id] = labIdx;
                List<string> brandToks = new List<string>();
                bool sure;
                // The brand name is discarded and extra brands are not passed in; only the matched
                // tokens are used, to keep brand words out of the features.
                AcBrandOf(p, null, out sure, brandToks);
                List<AcFeat> feats = AcFeatures(p, brandToks);
                for (int f = 0; f < feats.Count; f++)
                {
                    // Each feature is counted once per product against both its category and its
                    // label.
                    AcBump(model.FCat, feats[f].Key, catIdx);
                    AcBump(model.FLab, feats[f].Key, labIdx);
                }
                model.Trained++;
            }
            return model;
        }

        private static void AcBump(Dictionary<string, Dictionary<int, int>> d, string k, int idx)
        {
            Dictionary<int, int> counts;
            // Inner counters are created on first use, so a missing feature or index counts from
            // zero.
            if (!d.TryGetValue(k, out counts))
            {
                counts = new Dictionary<int, int>();
                d[k] = counts;
            }
            int c;
            counts.TryGetValue(idx, out c);
            counts[idx] = c + 1;
        }
    }
}
