/*
 * Supplies the application name and picks one of three translations, using the torrelor_lang entry
 * of the shop's kv.json. Lang finds the data folder lazily through FindDataDirQuiet and caches the
 * language it resolves. It rechecks the file at most every two seconds and re-parses it only when
 * the path, size or last write time changed. SetInstallRoot and SetDataDir reset the cached state
 * under the same Gate lock, so the next Lang read starts over. Failures fall back to zh, or to the
 * last known language when kv.json has vanished.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
namespace SyraLor
{
    /// <summary>外壳文案：应用名与三语（zh/es/ca）文案选取，语言跟随店数据里 kv.json 的设置。</summary>
    public static class ShellText
    {
        public const string NameEn = "SYRALOR";
        public const string NameZh = "快捷收银";

        /// <summary>
        /// Base folder for data discovery. When null or empty, FindDataDirQuiet uses the
        /// executable's folder instead.
        /// </summary>
        private static string _installRoot;
        /// <summary>
        /// Cached data folder. Null or empty makes KvPathLocked run discovery again.
        /// </summary>
        private static string _dataDir;
        /// <summary>
        /// Last resolved language. Null makes the next Lang read skip the two-second throttle.
        /// </summary>
        private static string _lang;
        /// <summary>
        /// Environment.TickCount at the last kv.json check, used for the two-second throttle.
        /// </summary>
        private static int _checkedAt;

        /// <summary>
        /// Changing the root also drops the data folder and language, because both were derived
        /// from the old root.
        /// </summary>
        public static void SetInstallRoot(string dir)
        {
            lock (Gate)
            {
                _installRoot = dir;
                _dataDir = null;
                _lang = null;
            }
        }

        /// <summary>Windows 界面语言是否为中文。</summary>
        public static bool ZhWindows
        {
            get
            {
                try
                {
                    // Any culture whose name starts with zh counts, for example zh-CN or zh-TW. A
                    // failure to read the culture gives false.
                    string n = CultureInfo.CurrentUICulture.Name;
                    return n != null && n.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// An explicit folder replaces discovery. Only the language is cleared, so the next read
        /// parses kv.json from the new folder.
        /// </summary>
        public static void SetDataDir(string dir)
        {
            lock (Gate)
            {
                _dataDir = dir;
                _lang = null;
            }
        }

        /// <summary>
        /// These names follow the Windows UI language, not the kv.json language that Tr uses.
        /// </summary>
        public static string AppName { get { return ZhWindows ? NameZh : NameEn; } }
        public static string OtherAppName { get { return ZhWindows ? NameEn : NameZh; } }

        /// <summary>三语 Tr(zh,es,ca)：按当前语言取对应译文；ca 缺译文落 es，再缺落中文。</summary>
        public static string Tr(string zh, string es, string ca)
        {
            // Lang may touch the file system on each call, subject to its throttle. Example: with
            // Lang ca, Tr("中", "Hola", "") falls back to Hola; with es selected and es empty, the
            // zh text is returned.
            string l = Lang;
            if (l == "es") return string.IsNullOrEmpty(es) ? zh : es;
            if (l == "ca") return string.IsNullOrEmpty(ca) ? (string.IsNullOrEmpty(es) ? zh : es) : ca;
            return zh;
        }

        /// <summary>当前语言（zh/es/ca）：2 s 节流；按 kv.json 的路径+大小+最后修改时间缓存，变了才重读；读不到就是 zh。</summary>
        public static string Lang
        {
            get
            {
                try
                {
                    lock (Gate)
                    {
                        // Example: checked at 1000 and read again at 2500 gives a difference of
                        // 1500, which is under 2000, so the cached value returns. A negative
                        // difference is treated as stale.
                        int now = Environment.TickCount;
                        if (_lang != null && now - _checkedAt >= 0 && now - _checkedAt < 2000)
                            return _lang;
                        _checkedAt = now;
                        // The first call may trigger data folder discovery inside the lock.
                        string kv = KvPathLocked();
                        // Without kv.json, the previous language is kept if there is one;
                        // otherwise the value settles on zh.
                        if (kv.Length == 0) { if (_lang == null) _lang = "zh"; return _lang; }
                        DateTime stamp = DateTime.MinValue;
                        // These sentinels stay when the file info cannot be read, so a later
                        // readable state compares as changed.
                        long len = -1;
                        try
                        {
                            FileInfo fi = new FileInfo(kv);
                            stamp = fi.LastWriteTimeUtc;
                            len = fi.Length;
                        }
                        catch { }
                        // An unchanged path, write time and size mean the cached language is still
                        // valid, and the file is not reopened.
                        if (_lang != null && kv == _kvPath && stamp == _kvStamp && len == _kvLen) return _lang;
                        _kvPath = kv;
                        _kvStamp = stamp;
                        _kvLen = len;
                        // The snapshot is stored before parsing, so a failed parse caches zh for
                        // this file state until it changes.
                        _lang = ReadLang(kv);
                        return _lang;
                    }
                }
                catch { return "zh"; }
            }
        }
        /// <summary>
        /// Takes the first torrelor_lang entry whose value is exactly zh, es or ca. Any other
        /// value, a missing key or a read error gives zh.
        /// </summary>
        private static string ReadLang(string kv)
        {
            try
            {
                string json;
                // The share flags let another process keep writing, replacing or deleting kv.json
                // while it is read.
                using (FileStream fs = new FileStream(kv, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    json = sr.ReadToEnd();
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    json, "\"torrelor_lang\"\\s*:\\s*\"(zh|es|ca)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "zh";
        }
        /// <summary>
        /// The caller must hold Gate, since this reads and writes _dataDir. A discovered folder is
        /// cached. An empty result is stored too, but being empty it is searched again next time.
        /// store\kv.json takes precedence over kv.json at the folder root.
        /// </summary>
        private static string KvPathLocked()
        {
            string d = _dataDir;
            if (string.IsNullOrEmpty(d)) { d = FindDataDirQuiet(_installRoot); _dataDir = d; }
            if (string.IsNullOrEmpty(d)) return "";
            try
            {
                string kv = Path.Combine(d, "store", "kv.json");
                if (File.Exists(kv)) return kv;
                string flat = Path.Combine(d, "kv.json");
                if (File.Exists(flat)) return flat;
            }
            catch { }
            return "";
        }
        /// <summary>店数据目录判据：shop.json/users.json/kv.json/store/kv.json 任一存在。</summary>
        private static bool LooksLikeShop(string dir)
        {
            try
            {
                // An empty or missing directory, or any IO error, means the folder is not a shop
                // folder.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                return File.Exists(Path.Combine(dir, "shop.json")) ||
                    File.Exists(Path.Combine(dir, "users.json")) ||
                    File.Exists(Path.Combine(dir, "kv.json")) ||
                    File.Exists(Path.Combine(dir, "store", "kv.json"));
            }
            catch { return false; }
        }
        /// <summary>
        /// Reads a pointer file that holds a folder path. Whitespace is trimmed, and a relative
        /// path is resolved against the current working directory. A missing, empty or unreadable
        /// file gives an empty string, which LooksLikeShop rejects.
        /// </summary>
        private static string ReadPointer(string file)
        {
            try
            {
                if (!File.Exists(file)) return "";
                string raw = File.ReadAllText(file, Encoding.UTF8).Trim();
                return raw.Length == 0 ? "" : Path.GetFullPath(raw);
            }
            catch { return ""; }
        }
        /// <summary>按顺序找店数据目录：安装目录\data、两处指针文件、固定盘符路径、公共数据目录\data；找不到返回空串。</summary>
        public static string FindDataDirQuiet(string installRoot)
        {
            try
            {
                string inst = installRoot;
                // Without an install root, the candidates are built from the running executable's
                // folder.
                if (string.IsNullOrEmpty(inst)) inst = Path.GetDirectoryName(Application.ExecutablePath);
                string com = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYRALOR");
                // The first candidate that looks like a shop folder wins. So the install's own
                // data folder beats both pointer files, and the fixed drive path beats the shared
                // data folder.
                string[] cands = {
                    Path.Combine(inst, "data"),
                    ReadPointer(Path.Combine(inst, "data.root")),
                    ReadPointer(Path.Combine(com, "data-root.txt")),
                    @"D:\syralor windows\data",
                    Path.Combine(com, "data")
                };
                for (int i = 0; i < cands.Length; i++)
                    if (LooksLikeShop(cands[i])) return cands[i];
            }
            catch { }
            return "";
        }

        private static readonly object Gate = new object();
        private static string _kvPath = "";
        private static DateTime _kvStamp = DateTime.MinValue;
        private static long _kvLen = -1;
    }
}
