/*
 * Provides the application name and picks one of three translations for each message, using the
 * torrelor_lang value stored in the shop's kv.json. Lang finds the data folder on first use
 * through FindDataDirQuiet and caches the language. It rechecks at most every two seconds and
 * re-parses only when the file's path, write time or length changed. SetInstallRoot and SetDataDir
 * clear the cache under the same Gate lock, so the next Lang read resolves again. Unreadable or
 * missing settings give zh, unless an earlier language is already cached.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SyraLor
{
    /// <summary>继承安装目录里的显示语言；只自己读 data\store\kv.json 里的 torrelor_lang。</summary>
    public static class ShellText
    {
        public const string NameEn = "SYRALOR";
        public const string NameZh = "华速收银";

        /// <summary>
        /// Base folder for discovery. When empty, the executable's folder is used.
        /// </summary>
        static string _installRoot;
        /// <summary>
        /// Cached data folder. Empty makes KvPathLocked search again.
        /// </summary>
        static string _dataDir;
        /// <summary>
        /// Cached language. Null bypasses the throttle on the next read.
        /// </summary>
        static string _lang;
        static int _checkedAt;   // 上次检查 kv.json 时的 Environment.TickCount
        static readonly object Gate = new object();
        /// <summary>
        /// Path, write time and length of kv.json at the last parse. Lang reuses _lang while all
        /// three are unchanged.
        /// </summary>
        static string _kvPath = "";
        static DateTime _kvStamp = DateTime.MinValue;
        static long _kvLen = -1;

        public static void SetInstallRoot(string dir)
        {
            // The data folder is derived from the root, so both it and the language are cleared.
            lock (Gate) { _installRoot = dir; _dataDir = null; _lang = null; }
        }

        public static void SetDataDir(string dir)
        {
            // Overrides discovery and clears only the language.
            lock (Gate) { _dataDir = dir; _lang = null; }
        }

        public static bool ZhWindows
        {
            get
            {
                try
                {
                    string n = CultureInfo.CurrentUICulture.Name;
                    // Any culture name starting with zh counts, for example zh-TW. A failure gives
                    // false.
                    return n != null && n.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// These names follow the Windows UI language, not the kv.json setting.
        /// </summary>
        public static string AppName { get { return ZhWindows ? NameZh : NameEn; } }
        public static string OtherAppName { get { return ZhWindows ? NameEn : NameZh; } }

        /// <summary>继承 kv.torrelor_lang（zh / es / ca）。</summary>
        public static string Tr(string zh, string es, string ca)
        {
            // Example: with Lang ca, Tr("中", "", "") returns the zh text because both ca and es
            // are empty. Any value other than es or ca yields zh.
            string l = Lang;
            if (l == "es") return string.IsNullOrEmpty(es) ? zh : es;
            if (l == "ca") return string.IsNullOrEmpty(ca) ? (string.IsNullOrEmpty(es) ? zh : es) : ca;
            return zh;
        }

        /// <summary>语言值缓存 2 秒；之后按 kv.json 的路径、修改时间和长度判断是否需要重读。</summary>
        public static string Lang
        {
            get
            {
                try
                {
                    lock (Gate)
                    {
                        int now = Environment.TickCount;
                        // The int subtraction tolerates TickCount wrapping. A negative difference
                        // counts as stale and forces a recheck.
                        if (_lang != null && now - _checkedAt >= 0 && now - _checkedAt < 2000)
                            return _lang;
                        _checkedAt = now;
                        string kv = KvPathLocked();
                        // No kv.json: keep the last language if one exists, else settle on zh.
                        if (kv.Length == 0) { if (_lang == null) _lang = "zh"; return _lang; }
                        // These sentinels survive a failed FileInfo read, so a later readable
                        // state always differs.
                        DateTime stamp = DateTime.MinValue; long len = -1;
                        try { FileInfo fi = new FileInfo(kv); stamp = fi.LastWriteTimeUtc; len = fi.Length; }
                        catch { }
                        if (_lang != null && kv == _kvPath && stamp == _kvStamp && len == _kvLen)
                            return _lang;
                        // The snapshot is stored before parsing, so a failed parse caches zh until
                        // the file changes.
                        _kvPath = kv; _kvStamp = stamp; _kvLen = len;
                        _lang = ReadLang(kv);
                        return _lang;
                    }
                }
                catch { }
                return "zh";
            }
        }

        /// <summary>
        /// The first torrelor_lang entry with the value zh, es or ca wins. Anything else, or a read
        /// error, gives zh.
        /// </summary>
        static string ReadLang(string kv)
        {
            try
            {
                string json;
                // 只读打开，并允许主程序同时写入或替换 kv.json
                using (FileStream fs = new FileStream(kv, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    json = sr.ReadToEnd();
                Match m = Regex.Match(json, "\"torrelor_lang\"\\s*:\\s*\"(zh|es|ca)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "zh";
        }

        /// <summary>
        /// The caller must hold Gate. A found folder is cached. store\kv.json is preferred over
        /// kv.json at the folder root, and a folder without either gives an empty string.
        /// </summary>
        static string KvPathLocked()
        {
            string root = _dataDir;
            if (string.IsNullOrEmpty(root))
            {
                root = FindDataDirQuiet(_installRoot);
                _dataDir = root;
            }
            if (string.IsNullOrEmpty(root)) return "";
            try
            {
                string store = Path.Combine(root, "store", "kv.json");
                if (File.Exists(store)) return store;
                string flat = Path.Combine(root, "kv.json");
                if (File.Exists(flat)) return flat;
            }
            catch { }
            return "";
        }

        static bool LooksLikeShop(string dir)
        {
            try
            {
                // Empty, missing or unreadable directories are not treated as shop folders.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                return File.Exists(Path.Combine(dir, "shop.json"))
                    || File.Exists(Path.Combine(dir, "users.json"))
                    || File.Exists(Path.Combine(dir, "kv.json"))
                    || File.Exists(Path.Combine(dir, "store", "kv.json"));
            }
            catch { return false; }
        }

        /// <summary>
        /// A pointer file holds one folder path. It is trimmed, and a relative path is resolved
        /// against the current working directory. Missing or empty files give an empty string,
        /// which fails LooksLikeShop.
        /// </summary>
        static string ReadPointer(string file)
        {
            try
            {
                if (!File.Exists(file)) return "";
                string txt = File.ReadAllText(file, Encoding.UTF8).Trim();
                return txt.Length == 0 ? "" : Path.GetFullPath(txt);
            }
            catch { return ""; }
        }

        /// <summary>按顺序查找本机的数据目录：安装目录下的 data、data.root 指针、
        /// ProgramData 里的指针、固定路径、ProgramData 里的 data。</summary>
        public static string FindDataDirQuiet(string installRoot)
        {
            try
            {
            string root = installRoot;
            if (string.IsNullOrEmpty(root))
                root = Path.GetDirectoryName(Application.ExecutablePath);
            string pd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYRALOR");
            string[] cand = new string[] {
                Path.Combine(root, "data"),
                ReadPointer(Path.Combine(root, "data.root")),
                ReadPointer(Path.Combine(pd, "data-root.txt")),
                @"D:\syralor windows\data",
                Path.Combine(pd, "data")
            };
            // The first candidate passing LooksLikeShop wins, so the install's data folder beats
            // both pointers. Any exception while building the list returns an empty string.
            for (int i = 0; i < cand.Length; i++)
                if (LooksLikeShop(cand[i])) return cand[i];
            }
            catch { }
            return "";
        }
    }
}
