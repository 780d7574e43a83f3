/*
 * Serves a WebView page and a product-category predictor. KvBootScript is a COM-visible bridge
 * whose methods read JSON files under the data store folder. They retry briefly while a file is
 * busy or half-written, and on failure they return a sentinel string rather than throwing.
 * UserHeader turns an operator name into an ASCII-only header value and back. AiCatModel loads a
 * binary model and Predict scores an item with it: text is normalized into code points, hashed
 * into three feature groups, looked up in the sorted key table, and scored first by L1, then by
 * L2. A Scratch holds all per-call buffers and is overwritten on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    // 桥接:供网页同步读取已落盘的启动数据与待上传小票。
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class KvBootScript
    {
        // 读 store/kv.json;仅当内容是完整的 JSON 对象时返回,否则重试,最终返回空串。
        public string read()
        {
            // Three attempts with a 40 ms pause between them. A file caught mid-write, for example
            // "{\"a\":1" with no closing brace, fails the brace test and is read again.
            for (int a = 0; a < 3; a++)
            {
                try
                {
                    string p = Path.Combine(Path.Combine(AppPaths.Data, "store"), "kv.json");
                    string s = StoreFile.ReadText(p);
                    if (s == null) return ""; // 读不到直接放弃
                    s = s.Trim();
                    // Only the first and last characters are tested and nothing is parsed, so the
                    // two-character text "{}" passes.
                    if (s.Length >= 2 && s[0] == '{' && s[s.Length - 1] == '}') return s;
                }
                catch { }
                // The pause also follows a caught exception, so a locked file gets the same retry
                // as a truncated one.
                try { Thread.Sleep(40); } catch { }
            }
            return "";
        }

        // 待上传小票:从两个 pending 文件中取出 invoices / customers,按通道拼成一个 JSON 对象。
        // 文件缺失或没有内容的通道不出现在结果里。
        public string readPendingInvoices()
        {
            // Output shapes: with only the ui file holding data the result is {"ui":{...}}, and
            // with neither it is "{}".
            var sb = new StringBuilder("{");
            AppendPendingPart(sb, "main", "pending-ingest.json");
            AppendPendingPart(sb, "ui", "pending-ingest.ui.json");
            sb.Append('}');
            return sb.ToString();
        }

        // 单通道原文:文件不存在返回 "0",读到完整内容返回 "1" + 原文(去 BOM),
        // 多次重试仍被占用或读不全则返回空串。
        public string readPendingRaw(string which)
        {
            // Any other value of which, including null, returns the same empty string that a busy
            // file produces.
            string name = which == "main" ? "pending-ingest.json"
                        : which == "ui" ? "pending-ingest.ui.json" : "";
            if (name.Length == 0) return "";
            string path;
            try { path = Path.Combine(Path.Combine(AppPaths.Data, "store"), name); } catch { return ""; }
            // Five attempts here, compared with three in read and AppendPendingPart.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try {
                    // The existence check sits inside the loop, so a file deleted between attempts
                    // yields "0" rather than an empty string.
                    if (!File.Exists(path)) return "0";
                    // These share flags let a writer keep the file open, or delete or rename it,
                    // while this read is in progress.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                        // The buffer is sized from the length at open. If the file shrinks during
                        // the read, q ends below that length and the loop retries.
                        Byte[] buf = new Byte[fs.Length]; int q = 0;
                        while (q < buf.Length) { int n = fs.Read(buf, q, buf.Length - q); if (n <= 0) break; q += n; }
                        if (q == buf.Length) {
                            string raw = Encoding.UTF8.GetString(buf);
                            if (raw.Length > 0 && raw[0] == '\uFEFF') raw = raw.Substring(1);
                            // The "1" prefix keeps an existing empty file, which returns "1",
                            // distinct from a missing file, which returns "0".
                            return "1" + raw;
                        }
                    }
                } catch (FileNotFoundException) { return "0"; }
                catch { }
                try { Thread.Sleep(40); } catch { }
            }
            return "";  // 占用/读不全:前端重试
        }

        static void AppendPendingPart(StringBuilder sb, string tag, string name)
        {
            Byte[] buf = null;
            // The loop stops as soon as one complete read fills buf.
            for (int attempt = 0; attempt < 3 && buf == null; attempt++)
            {
                try
                {
                    string path = Path.Combine(Path.Combine(AppPaths.Data, "store"), name);
                    // A missing file leaves the channel out entirely rather than emitting empty
                    // arrays.
                    if (!File.Exists(path)) return;
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        Byte[] b = new Byte[fs.Length]; int q = 0;
                        while (q < b.Length) { int n = fs.Read(b, q, b.Length - q); if (n <= 0) break; q += n; }
                        if (q == b.Length) buf = b;
                    }
                }
                catch { }
                if (buf == null) { try { Thread.Sleep(40); } catch { } }
            }
            // After three incomplete reads the channel is also silently omitted.
            if (buf == null) return;
            var invs = ShopTicketSync.ObjectsInArray(buf, "invoices");
            var custs = ShopTicketSync.ObjectsInArray(buf, "customers");
            if (invs.Count == 0 && custs.Count == 0) return;
            // Any length beyond the opening "{" means an earlier channel was written, so the comma
            // appears only between channels.
            if (sb.Length > 1) sb.Append(',');
            // The extracted objects are spliced in as raw JSON text, giving
            // "tag":{"invoices":[...],"customers":[...]}.
            sb.Append('"').Append(tag).Append("\":{\"invoices\":[")
              .Append(string.Join(",", invs.ToArray()))
              .Append("],\"customers\":[")
              .Append(string.Join(",", custs.ToArray()))
              .Append("]}");
        }
    }

    // 操作员名放进 HTTP 头前的编码:全是可打印 ASCII 时原样使用,
    // 否则编成 =?UTF-8?B?...?= 形式,让头部只含 ASCII;Decode 做反向还原。
    public static class UserHeader
    {
        /// <summary>
        /// Head and Tail form the RFC 2047 encoded-word with the B (base64) encoding and the UTF-8
        /// charset.
        /// </summary>
        const string Head = "=?UTF-8?B?", Tail = "?=";
        public static string Encode(string user)
        {
            if (string.IsNullOrEmpty(user)) return user ?? "";
            bool ascii = true;
            // Only 0x20–0x7E count as plain, so a tab or any non-ASCII character forces encoding.
            // For example "Li" is returned unchanged, while the name 李 (UTF-8 E6 9D 8E) becomes
            // "=?UTF-8?B?5p2O?=".
            for (int i = 0; i < user.Length; i++) { char c = user[i]; if (c < 0x20 || c > 0x7e) { ascii = false; break; } }
            if (ascii) return user;
            try { return Head + Convert.ToBase64String(Encoding.UTF8.GetBytes(user)) + Tail; }
            catch { return ""; }
        }
        public static string Decode(string val)
        {
            if (string.IsNullOrEmpty(val)) return val ?? "";
            string t = val.Trim();
            // The trimmed value must be longer than the 12 characters of Head plus Tail, so at
            // least one base64 character lies between them.
            if (t.Length <= Head.Length + Tail.Length) return val;
            // Head is matched case-insensitively, so "=?utf-8?b?" is also accepted, while Tail is
            // matched ordinally.
            if (!t.StartsWith(Head, StringComparison.OrdinalIgnoreCase) || !t.EndsWith(Tail, StringComparison.Ordinal)) return val;
            try { byte[] b = Convert.FromBase64String(t.Substring(Head.Length, t.Length - Head.Length - Tail.Length));
                  // Empty decoded text and bad base64 both return the original untrimmed input, so
                  // Decode never throws.
                  string s = Encoding.UTF8.GetString(b); return s.Length > 0 ? s : val; }
            catch { return val; }
        }
    }

    // 商品分类推断模型
    //
    // 两层(L1 大类 / L2 路径),每层是按折组织的逻辑回归头,按折 Platt 标定后取平均。
    // 特征:字符 n-gram(词两端补空格)、词与相邻词对、供应商/条码元特征,均以 FNV-1a 哈希成 key,
    // 在升序 key 表里二分查找特征编号。
    // log1p 风格的 tf * idf -> l2 归一化 -> 乘 scale -> 按槽累加权重 -> 标定。
    // 用 double 做累加。
    public sealed class AiCatModel
    {
        public const string FileName = "torrelor-cat-v1.bin";
        /// <summary>
        /// The model file's length in bytes, set during Load.
        /// </summary>
        public Int64 Bytes;
        public Int32 Terms { get { return _keys.Length; } }
        public String Version = "", TrainedOn = "";
        public Sub L1, L2;

        /// <summary>
        /// Standard 64-bit FNV-1a offset basis and prime.
        /// </summary>
        const UInt64 FnvOff = 14695981039346656037UL;
        const UInt64 FnvPrime = 1099511628211UL;

        UInt64[] _keys = new UInt64[0];   // 升序,下标 == 特征编号
        public Int64 ApproxMemory()
        {
            // Counts only array payloads: 8 bytes per key, 4 per idf and Start entry, 1 per slot,
            // 2 per weight. Class strings and object overhead are excluded.
            Int64 s = _keys.Length * 8L;
            foreach (var m in new Sub[]{L1,L2}) if (m != null) s += m.Idf.Length*4L + m.Start.Length*4L + m.Slot.Length + m.W.Length*2L;
            return s;
        }

        // ---------------- 装载 ----------------
        public static AiCatModel Load(String path)
        {
            // The file is read strictly in sequence: magic, format, header JSON, keys, then for
            // each model idf, Start, Slot and W. Any size mismatch aborts with
            // InvalidDataException.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (var br = new BinaryReader(fs))
            {
                var f = new AiCatModel(); f.Bytes = fs.Length;
                var mg = br.ReadBytes(4); if (mg.Length != 4 || mg[0]!=72||mg[1]!=83||mg[2]!=65||mg[3]!=73) throw new InvalidDataException("ai magic");
                int fmt = br.ReadInt32(); if (fmt != 1) throw new InvalidDataException("ai format " + fmt);
                // The header may be at most 1<<22 = 4,194,304 bytes.
                int hl = br.ReadInt32(); if (hl <= 0 || hl > (1<<22)) throw new InvalidDataException("ai head");
                var text = Encoding.UTF8.GetString(br.ReadBytes(hl));
                var head = MiniJson.Parse(text) as Dictionary<String, Object>;
                if (head == null) throw new InvalidDataException("ai head json");
                f.Version = MiniJson.Str(head, "version"); f.TrainedOn = MiniJson.Str(head, "trainedOn");
                var models = MiniJson.Get(head, "models") as List<Object>;
                // Exactly two model heads are required; the first becomes L1 and the second L2.
                if (models == null || models.Count != 2) throw new InvalidDataException("ai models");

                int N = br.ReadInt32();
                if (N <= 0 || N > 20000000) throw new InvalidDataException("ai terms");
                f._keys = new UInt64[N];
                // BlockCopy reinterprets the raw bytes in the machine's byte order, with no
                // per-value conversion.
                var kbytes = br.ReadBytes(N * 8); if (kbytes.Length != N*8) throw new InvalidDataException("ai keys");
                Buffer.BlockCopy(kbytes, 0, f._keys, 0, kbytes.Length);
                // Keys must be strictly ascending, which rules out duplicates and is what Find's
                // binary search relies on.
                for (int i = 1; i < N; i++) if (f._keys[i] <= f._keys[i-1]) throw new InvalidDataException("ai keys order");

                var subs = new Sub[2];
                for (int m = 0; m < 2; m++)
                {
                    var hm = models[m] as Dictionary<String, Object>; if (hm == null) throw new InvalidDataException("ai model head");
                    var s = new Sub();
                    s.Name = MiniJson.Str(hm, "name");
                    var cl = MiniJson.Get(hm, "classes") as List<Object>; if (cl == null || cl.Count == 0) throw new InvalidDataException("ai classes");
                    s.Classes = new String[cl.Count];
                    for (int i = 0; i < cl.Count; i++) s.Classes[i] = Convert.ToString(cl[i], System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    s.K = s.Classes.Length;
                    s.F = (int)Num(MiniJson.Get(hm, "folds"));
                    // F*K must fit in one byte because Slot is a byte array. For example F=5, K=50
                    // gives 250 and is accepted, while K=52 gives 260 and is rejected.
                    if (s.F <= 0 || s.F*s.K > 256) throw new InvalidDataException("ai folds");
                    s.Scale = (float)Num(MiniJson.Get(hm, "scale"));
                    // Stored row-major, one row per fold, so class k of fold f sits at f*K+k, the
                    // same index Slot uses.
                    s.Icpt = Flat(MiniJson.Get(hm, "intercept"), s.F, s.K);
                    s.SigA = Flat(MiniJson.Get(hm, "sigA"), s.F, s.K);
                    s.SigB = Flat(MiniJson.Get(hm, "sigB"), s.F, s.K);

                    s.Idf = new Single[N];
                    var ib = br.ReadBytes(N * 4); if (ib.Length != N*4) throw new InvalidDataException("ai idf");
                    Buffer.BlockCopy(ib, 0, s.Idf, 0, ib.Length);
                    // This is a CSR layout. Feature i owns the Slot and W entries from Start[i] up
                    // to, but not including, Start[i+1], hence N+1 entries.
                    s.Start = new Int32[N + 1];
                    var sb_ = br.ReadBytes((N + 1) * 4); if (sb_.Length != (N + 1) * 4) throw new InvalidDataException("ai start");
                    Buffer.BlockCopy(sb_, 0, s.Start, 0, sb_.Length);
                    int total = s.Start[N]; if (total < 0 || total > 200000000) throw new InvalidDataException("ai nnz");
                    for (int i = 0; i < N; i++) if (s.Start[i+1] < s.Start[i]) throw new InvalidDataException("ai start order");
                    s.Slot = br.ReadBytes(total); if (s.Slot.Length != total) throw new InvalidDataException("ai slot");
                    for (int i = 0; i < total; i++) if (s.Slot[i] >= s.F * s.K) throw new InvalidDataException("ai slot range"); // 热路径不再每项比较
                    s.W = new Int16[total];
                    var wb = br.ReadBytes(total * 2); if (wb.Length != total * 2) throw new InvalidDataException("ai w");
                    Buffer.BlockCopy(wb, 0, s.W, 0, wb.Length);
                    subs[m] = s;
                }
                f.L1 = subs[0]; f.L2 = subs[1];
                return f;
            }
        }
        /// <summary>
        /// A missing or unconvertible value becomes 0. A missing "folds" therefore fails the F
        /// check, while a missing "scale" loads and makes every feature contribution zero.
        /// </summary>
        static double Num(Object o)
        {
            if (o == null) return 0;
            try { return Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }
        static double[] Flat(Object o, int f, int k)
        {
            var rows = o as List<Object>; if (rows == null || rows.Count != f) throw new InvalidDataException("ai head array");
            var r = new double[f * k];
            for (int i = 0; i < f; i++)
            {
                var row = rows[i] as List<Object>; if (row == null || row.Count != k) throw new InvalidDataException("ai head row");
                for (int j = 0; j < k; j++) r[i*k+j] = Num(row[j]);
            }
            return r;
        }

        // ---------------- 归一化 ----------------
        // 空白:char.IsWhiteSpace 之外再算上控制字符 U+001C..U+001F。
        static bool IsSpaceCp(int c)
        {
            if (c < 0x10000 && char.IsWhiteSpace((char)c)) return true;
            return c >= 0x1C && c <= 0x1F;
        }
        /// <summary>
        /// Underscore, letters and numbers form words, so punctuation and symbols split them. Code
        /// points above U+FFFF are classified through a surrogate-pair string.
        /// </summary>
        static bool IsWordCp(int c)
        {
            if (c == 95) return true;                          // _
            UnicodeCategory cat;
            if (c < 0x10000) cat = CharUnicodeInfo.GetUnicodeCategory((char)c);
            else
            {
                try { cat = CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(c), 0); }
                catch { return false; }
            }
            switch (cat)
            {
                case UnicodeCategory.UppercaseLetter: case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter: case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.OtherLetter: case UnicodeCategory.DecimalDigitNumber:
                case UnicodeCategory.LetterNumber: case UnicodeCategory.OtherNumber:
                    return true;
                default: return false;
            }
        }
        // 转小写并输出码点序列;连续空白压成一个空格,去掉首尾空白
        static void NormCps(string s, List<int> cps)
        {
            cps.Clear();
            if (string.IsNullOrEmpty(s)) return;
            // Lowercasing happens before surrogate pairing. A lone surrogate is kept as its own
            // code unit value.
            string lo = s.ToLowerInvariant();
            bool sp = false;
            for (int i = 0; i < lo.Length; i++)
            {
                int c = lo[i];
                if (char.IsHighSurrogate(lo[i]) && i + 1 < lo.Length && char.IsLowSurrogate(lo[i + 1])) { c = char.ConvertToUtf32(lo[i], lo[i + 1]); i++; }
                if (IsSpaceCp(c)) { sp = true; continue; }
                // A space is emitted only before a non-space and only after earlier output. For
                // example "  Ab\tC  " becomes a, b, space, c.
                if (sp && cps.Count > 0) cps.Add(32);
                sp = false;
                cps.Add(c);
            }
        }

        // ---------------- 特征 key(FNV-1a) ----------------
        static UInt64 FnvByte(UInt64 h, int b) { h ^= (byte)b; return h * FnvPrime; }
        /// <summary>
        /// Hashes the UTF-8 bytes of a code point without allocating, so the key matches FNV-1a
        /// over the UTF-8 encoding of the text.
        /// </summary>
        static UInt64 FnvCp(UInt64 h, int c)   // 按 UTF-8 编码后逐字节
        {
            if (c < 0x80) return FnvByte(h, c);
            if (c < 0x800) { h = FnvByte(h, 0xC0 | (c >> 6)); return FnvByte(h, 0x80 | (c & 63)); }
            if (c < 0x10000) { h = FnvByte(h, 0xE0 | (c >> 12)); h = FnvByte(h, 0x80 | ((c >> 6) & 63)); return FnvByte(h, 0x80 | (c & 63)); }
            h = FnvByte(h, 0xF0 | (c >> 18)); h = FnvByte(h, 0x80 | ((c >> 12) & 63)); h = FnvByte(h, 0x80 | ((c >> 6) & 63)); return FnvByte(h, 0x80 | (c & 63));
        }
        /// <summary>
        /// The tag byte and the byte 1 that follows it keep the 'c', 'w' and 'm' families apart
        /// even for identical text.
        /// </summary>
        static UInt64 Prefix(char g) { UInt64 h = FnvByte(FnvOff, g); return FnvByte(h, 1); }   // tag + 分隔字节
        static void Bump(Dictionary<UInt64, int> d, UInt64 k) { int v; d.TryGetValue(k, out v); d[k] = v + 1; }

        /// <summary>
        /// Each space-delimited word is padded with a space at both ends. For "ab" the padded
        /// buffer is " ab ", giving 4 unigrams, then " a", "ab", "b ", then " ab", "ab ", then " ab
        /// " once, after which the loop stops. Counts accumulate across words, so the lone space
        /// unigram is counted twice per word.
        /// </summary>
        static void CharWb(List<int> cps, Dictionary<UInt64, int> cnt)
        {
            UInt64 pre = Prefix('c'); var buf = new int[cps.Count + 2]; int i = 0;
            while (i < cps.Count)
            {
                while (i < cps.Count && IsSpaceCp(cps[i])) i++;
                if (i >= cps.Count) break;
                int j = i; while (j < cps.Count && !IsSpaceCp(cps[j])) j++;
                int L = j - i + 2; buf[0] = 32; for (int t = i; t < j; t++) buf[t - i + 1] = cps[t]; buf[L - 1] = 32;
                for (int n = 1; n <= 4; n++)
                {
                    int wlen = L;
                    int s = 0;
                    Bump(cnt, HashRange(pre, buf, s, Math.Min(n, wlen)));
                    while (s + n < wlen) { s++; Bump(cnt, HashRange(pre, buf, s, Math.Min(n, wlen - s))); }
                    if (s == 0) break;                     // 词窗已不长于 n,更长的 n-gram 不再取
                }
                i = j;
            }
        }
        static UInt64 HashRange(UInt64 h, int[] a, int from, int len) { for (int i = 0; i < len; i++) h = FnvCp(h, a[from + i]); return h; }
        /// <summary>
        /// Each run of word characters is counted, along with each adjacent pair joined by a space.
        /// prev survives punctuation, so "a-b" gives "a", "b" and "a b".
        /// </summary>
        static void Words(List<int> cps, Dictionary<UInt64, int> cnt)
        {
            UInt64 pre = Prefix('w');
            int prev = -1, prevLen = 0, i = 0;
            while (i < cps.Count)
            {
                if (!IsWordCp(cps[i])) { i++; continue; }
                int j = i; while (j < cps.Count && IsWordCp(cps[j])) j++;
                UInt64 h = pre; for (int k = i; k < j; k++) h = FnvCp(h, cps[k]);
                Bump(cnt, h);
                if (prev >= 0)
                {
                    UInt64 h2 = pre; for (int k = prev; k < prev + prevLen; k++) h2 = FnvCp(h2, cps[k]);
                    h2 = FnvCp(h2, 32); for (int k = i; k < j; k++) h2 = FnvCp(h2, cps[k]);
                    Bump(cnt, h2);
                }
                prev = i; prevLen = j - i; i = j;
            }
        }
        static void MetaTok(Dictionary<UInt64, int> cnt, string s)
        {
            UInt64 h = Prefix('m'); int i = 0; while (i < s.Length) { int c = s[i]; if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { c = char.ConvertToUtf32(s[i], s[i + 1]); i++; } h = FnvCp(h, c); i++; }
            Bump(cnt, h);
        }
        /// <summary>
        /// tmp is the caller's code-point list and is overwritten here, which is why Meta must run
        /// after CharWb and Words. Internal spaces in the supplier become '_', and an empty
        /// supplier still yields the token "sup_".
        /// </summary>
        static void Meta(string barcode, string supplier, List<int> tmp, Dictionary<UInt64, int> cnt)
        {
            NormCps(supplier, tmp);
            var sb = new StringBuilder("sup_");
            for (int i = 0; i < tmp.Count; i++) { int c = tmp[i]; if (c == 32) sb.Append('_'); else sb.Append(char.ConvertFromUtf32(c)); }
            string sup = sb.ToString().ToLowerInvariant();
            MetaTok(cnt, sup);
            var bd = new StringBuilder();
            string bs = barcode ?? "";
            for (int i = 0; i < bs.Length; i++) if (char.IsDigit(bs[i])) bd.Append(bs[i]);
            string d = bd.ToString();
            // With at least 8 digits, "6901234567892" yields bc3_690, bc7_6901234 and
            // bc9_690123456, and an 8-digit code takes all 8 for the bc9 token. Shorter input
            // yields only a length token, for example "12-34" gives bclen_4. char.IsDigit also
            // accepts non-ASCII decimal digits.
            if (d.Length >= 8) { MetaTok(cnt, "bc3_" + d.Substring(0, 3)); MetaTok(cnt, "bc7_" + d.Substring(0, 7)); MetaTok(cnt, "bc9_" + d.Substring(0, Math.Min(9, d.Length))); }  // 条码前缀段
            else MetaTok(cnt, "bclen_" + d.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the feature index, or -1 for a key absent from training; such features are
        /// skipped in Score.
        /// </summary>
        int Find(UInt64 k)
        {
            int lo = 0, hi = _keys.Length - 1;
            while (lo <= hi) { int m = (lo + hi) >> 1; UInt64 v = _keys[m]; if (v == k) return m; if (v < k) lo = m + 1; else hi = m - 1; }
            return -1;
        }

        // ---------------- 推断 ----------------
        // 工作区由 Scratch 提供,调用方可按线程各持一份
        public Result Predict(String name, String nameZh, String barcode, String supplier, Scratch s)
        {
            // Without a Scratch every call allocates fresh buffers.
            if (s == null) s = new Scratch();
            for (int i = 0; i < 3; i++) s.Cnt[i].Clear();
            // For name "Milk" and a null nameZh the text is "Milk ", and normalization drops the
            // trailing space.
            string txt = (name ?? "") + " " + (nameZh ?? "");   // 两段以空格连接
            NormCps(txt, s.Cps);
            CharWb(s.Cps, s.Cnt[0]);                            // 顺序固定:char, word, meta
            Words(s.Cps, s.Cnt[1]);
            Meta(barcode, supplier, s.Cps, s.Cnt[2]);

            var r = new Result();
            // Score writes into s.Prob, so Conf must be read before the L2 call overwrites it.
            int p1 = Score(L1, s);
            r.Top = L1.Classes[p1]; r.Conf = s.Prob[p1];
            int p2 = Score(L2, s);
            r.Path = L2.Classes[p2]; r.PathConf = s.Prob[p2];
            int slash = r.Path.IndexOf('/');
            // For example, Top "drink" with Path "drink/tea" gives SubName "tea", while Path
            // "food/tea" leaves SubName empty.
            if (slash > 0 && r.Path.Substring(0, slash) == r.Top) r.SubName = r.Path.Substring(slash + 1);
            return r;
        }

        int Score(Sub m, Scratch s)
        {
            int cells = m.F * m.K;
            // Buffers only grow; Prob is sized to at least 128 so later models rarely reallocate.
            if (s.Acc.Length < cells) s.Acc = new double[cells];
            if (s.Prob.Length < m.K) s.Prob = new double[Math.Max(m.K, 128)];
            Array.Clear(s.Acc, 0, cells);
            double scale = m.Scale;

            for (int mb = 0; mb < 3; mb++)                     // 每组特征(char, word, meta)各自归一化
            {
                s.TermIdx.Clear(); s.TermVal.Clear();
                double n2 = 0;
                foreach (var kv in s.Cnt[mb])
                {
                    int idx = Find(kv.Key);
                    if (idx < 0) continue;
                    float idf = m.Idf[idx]; if (idf == 0) continue;   // idf 为 0 的特征不参与
                    // The term weight is 1+ln(count): a count of 1 gives 1.0 and a count of 3
                    // gives about 2.099, then multiplied by idf.
                    double v = (1 + Math.Log(kv.Value)) * idf;
                    s.TermIdx.Add(idx); s.TermVal.Add(v); n2 += v * v;
                }
                if (n2 <= 0) continue;
                // Each group is scaled to length Scale. For example, values 3 and 4 give n2=25 and
                // updates of 0.6·Scale and 0.8·Scale.
                double inv = scale / Math.Sqrt(n2);
                for (int t = 0; t < s.TermIdx.Count; t++)
                {
                    int idx = s.TermIdx[t]; double upd = s.TermVal[t] * inv;
                    int s0 = m.Start[idx], s1 = m.Start[idx + 1];
                    for (int q = s0; q < s1; q++)
                    {
                        int slot = m.Slot[q];                  // 装载时已校验 slot < F*K
                        // The Int16 weights are used as raw integers; any scaling comes from Scale
                        // and the Platt parameters.
                        s.Acc[slot] += m.W[q] * upd;
                    }
                }
            }
            // 按折 Platt 标定、折内归一,再对各折取平均
            for (int i = 0; i < m.K; i++) s.Prob[i] = 0;
            for (int f = 0; f < m.F; f++)
            {
                double cn = 0; int b = f * m.K;
                for (int k = 0; k < m.K; k++)
                {
                    double t = s.Acc[b + k] + m.Icpt[b + k];
                    // Platt sigmoid 1/(1+exp(A·t+B)). With A=-1, B=0 and t=0 it gives 0.5, and
                    // with negative A a larger t gives a larger value.
                    double e = 1 / (1 + Math.Exp(m.SigA[b + k] * t + m.SigB[b + k]));
                    s.Acc[b + k] = e; cn += e;
                }
                // Each fold's sigmoids are renormalized to sum to 1. Only if all underflow to zero
                // does the fold contribute a uniform 1/K.
                for (int k = 0; k < m.K; k++) s.Prob[k] += cn > 0 ? s.Acc[b + k] / cn : 1.0 / m.K;
            }
            // The strict > keeps the lowest index when classes tie.
            int arg = 0; for (int k = 0; k < m.K; k++) { s.Prob[k] /= m.F; if (s.Prob[k] > s.Prob[arg]) arg = k; }
            return arg;
        }

        // ---------------- Scratch(线程私有) ----------------
        public sealed class Scratch
        {
            /// <summary>
            /// Every field is overwritten on each Predict, so one instance must not serve
            /// concurrent calls.
            /// </summary>
            internal readonly List<int> Cps = new List<int>(256);
            internal readonly Dictionary<UInt64, int>[] Cnt = new Dictionary<UInt64, int>[]{ new Dictionary<UInt64,int>(), new Dictionary<UInt64,int>(), new Dictionary<UInt64,int>() };
            internal double[] Acc = new double[0], Prob = new double[0];
            internal readonly List<int> TermIdx = new List<int>(512);
            internal readonly List<double> TermVal = new List<double>(512);
        }

        /// <summary>
        /// One layer of the model. Slot values index the fold-by-class grid as fold*K+class,
        /// matching Icpt, SigA and SigB.
        /// </summary>
        public sealed class Sub
        {
            public String Name = ""; public int K, F;
            public String[] Classes = new String[0];
            public float Scale;
            public double[] Icpt = new double[0], SigA = new double[0], SigB = new double[0];
            public Single[] Idf = new Single[0];
            public Int32[] Start = new Int32[0];
            public byte[] Slot = new byte[0];
            public Int16[] W = new Int16[0];
        }
        /// <summary>
        /// Conf and PathConf are the fold-averaged normalized probabilities of the chosen classes.
        /// </summary>
        public sealed class Result { public String Top = "", Path = "", SubName = ""; public double Conf, PathConf; }
    }
}
