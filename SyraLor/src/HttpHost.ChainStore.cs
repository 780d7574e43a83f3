/*
 * Keeps this till's chain-group state on disk and in memory, and also queues product photos from
 * the web till as pending JSON files. ChainEnsureLoaded reads the config, the machine-protected
 * keys file, the per-barcode price file and the outbox once into fields guarded by _chainLock.
 * Callers then change those fields under the lock and call ChainMarkLocked, and ChainSaveNow
 * writes only the dirty parts once the short delay has passed or when forced. The rest derives the
 * join key, seals and opens group messages, builds and parses join codes, checks the chain licence
 * and passes edited product prices on to ChainNotePrice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Queues one photo of product p as a JSON file in the pending folder, holding the base64
        /// JPEG and the product's fields; n is the photo's position, and only n == 0 is marked as
        /// the main photo. Nothing is written when the same product already has a pending file
        /// whose name ends with the same 12-character hash prefix, so a repeated upload of
        /// identical bytes is dropped. Nothing is written either once the folder holds 200 or more
        /// JSON files.
        /// </summary>
        private void WebPosShotAiSave(ProdLite p, byte[] bytes, string jpegB64, int n)
        {
            string dir = Path.Combine(ShotAiDir(), "pending");
            Directory.CreateDirectory(dir);
            string sha = ImgKeep.Sha256Hex(bytes);
            string id = ImgKeep.SafeId(p.Id.ToString(CultureInfo.InvariantCulture));
            // Pending names have the form at-id-n-tag.json, so this glob gathers this product's
            // files and the loop below compares only their tag suffix.
            string[] ex = Directory.GetFiles(dir, "*-" + id + "-*.json");
            string tag = sha.Substring(0, 12);
            int ei;
            for (ei = 0; ei < ex.Length; ei++)
                if (Path.GetFileName(ex[ei]).EndsWith("-" + tag + ".json", StringComparison.Ordinal)) return;
            if (Directory.GetFiles(dir, "*.json").Length >= 200) return;
            long at = ImgKeep.NowMs();
            StringBuilder d = new StringBuilder(jpegB64.Length + 400);
            d.Append("{\"t\":\"shot\",\"src\":\"webpos\",\"at\":").Append(at.ToString(CultureInfo.InvariantCulture));
            d.Append(",\"id\":").Append(JsonQuote(id));
            d.Append(",\"bc\":").Append(JsonQuote(p.Barcode ?? ""));
            // The Spanish name is used when it is set; otherwise the plain name is used.
            d.Append(",\"name\":").Append(JsonQuote(p.NameEs.Length > 0 ? p.NameEs : p.Name));
            d.Append(",\"nameZh\":").Append(JsonQuote(p.NameZh ?? ""));
            d.Append(",\"cat\":").Append(JsonQuote(p.Category ?? "")).Append(",\"sub\":").Append(JsonQuote(p.Sub ?? ""));
            d.Append(",\"main\":").Append(n == 0 ? "true" : "false");
            d.Append(",\"sha\":").Append(JsonQuote(sha));
            d.Append(",\"img\":").Append(JsonQuote(jpegB64));
            d.Append('}');
            // Example: at 1700000000000 ms, id 42, photo 1 and hash prefix abcdef012345 give the
            // name 1700000000000-42-1-abcdef012345.json. Starting with the timestamp makes the
            // names sort by time.
            string nm = at.ToString(CultureInfo.InvariantCulture) + "-" + id + "-" + n.ToString(CultureInfo.InvariantCulture) + "-" + tag + ".json";
            File.WriteAllText(Path.Combine(dir, nm), d.ToString(), new UTF8Encoding(false));
        }
        private string ChainCfgFile() { return Path.Combine(StoreDir(), "chain.json"); }
        private string ChainKeysFile() { return Path.Combine(StoreDir(), "chain-keys.dat"); }
        private string ChainPricesFile() { return Path.Combine(StoreDir(), "chain-prices.json"); }
        private string ChainOutFile() { return Path.Combine(StoreDir(), "chain-outbox.json"); }
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, the unit used by every stored time field.
        /// </summary>
        private static long ChainNowMs() { return (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds; }
        /// <summary>
        /// Rounds to two decimals and always prints two in invariant culture, so 3.456 becomes
        /// "3.46" and 5 becomes "5.00".
        /// </summary>
        private static string ChainMoney(double v) { return Math.Round(v, 2).ToString("0.00", CultureInfo.InvariantCulture); }
        private bool _chainKeysLoadFailed;
        /// <summary>
        /// Loads all chain state exactly once; every later call returns at once because
        /// _chainLoaded is set before anything is read. It runs under _chainLock, so readers that
        /// lock the same object never see a half-loaded state.
        /// </summary>
        private void ChainEnsureLoaded()
        {
            lock (_chainLock)
            {
                if (_chainLoaded) return;
                _chainLoaded = true;
                Dictionary<string, object> c = WsReadJsonFile(ChainCfgFile());
                _chainOn = WsBool(c, "on");
                _chainRole = WsStr(c, "role");
                // Any role other than "hq" or "branch" is treated as not being in a group.
                if (_chainRole != "hq" && _chainRole != "branch") _chainRole = "";
                _chainGid = WsStr(c, "gid"); _chainHq = WsStr(c, "hq"); _chainHqName = WsStr(c, "hqName");
                _chainCostSync = WsBool(c, "costSync");
                // When the key is absent, branches may edit custom prices by default; only an
                // explicit false turns this off.
                _chainBranchEditCustom = WsGet(c, "branchEditCustom") == null || WsBool(c, "branchEditCustom");
                _chainAfter = (long)WsNum(c, "after"); _chainInSeq = (long)WsNum(c, "inSeq"); _chainLastT = (long)WsNum(c, "lastT");
                _chainJoinFails = (int)WsNum(c, "joinFails");
                _chainPendingJid = WsStr(c, "pendingJid"); _chainPendingGid = WsStr(c, "pendingGid");
                _chainLic = WsStr(c, "lic");
                foreach (object o in WsArr(WsGet(c, "members")))
                {
                    Dictionary<string, object> m = o as Dictionary<string, object>; if (m == null) continue;
                    ChainMember cm = new ChainMember();
                    cm.Shop = WsStr(m, "shop"); cm.Name = WsStr(m, "name"); cm.Addr = WsStr(m, "addr"); cm.City = WsStr(m, "city");
                    cm.JoinedMs = (long)WsNum(m, "joined"); cm.OutSeq = (long)WsNum(m, "outSeq"); cm.Full = WsBool(m, "full");
                    // Only members with an 8-character shop code are kept, the same length the
                    // join code uses for group ids.
                    if (cm.Shop.Length == 8) _chainMembers.Add(cm);
                }
                try
                {
                    string f = ChainKeysFile();
                    if (File.Exists(f))
                    {
                        // The keys file is machine-scope DPAPI data with ChainEntropy as extra
                        // entropy. A failure here, or while parsing, sets _chainKeysLoadFailed so
                        // that the save path does not overwrite the unreadable file with empty
                        // keys.
                        byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(f), ChainEntropy, DataProtectionScope.LocalMachine);
                        Dictionary<string, object> k = MiniJson.Parse(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>;
                        _chainJoinSecret = WsStr(k, "join");
                        _chainJoinKey = ChainB64(WsStr(k, "joinKey"));
                        _chainMyKey = ChainB64(WsStr(k, "my"));
                        _chainPendingKey = ChainB64(WsStr(k, "pending"));
                        Dictionary<string, object> dm = WsGet(k, "members") as Dictionary<string, object>;
                        // Member keys are matched by shop code, so a key is kept only for a shop
                        // already present in the config's member list.
                        if (dm != null) foreach (ChainMember cm in _chainMembers) cm.Key = ChainB64(WsStr(dm, cm.Shop));
                    }
                }
                catch { _chainKeysLoadFailed = true; }
                Dictionary<string, object> prices = WsReadJsonFile(ChainPricesFile());
                foreach (KeyValuePair<string, object> kv in prices)
                {
                    Dictionary<string, object> m = kv.Value as Dictionary<string, object>; if (m == null || kv.Key.Length == 0) continue;
                    ChainPrice p = new ChainPrice(); p.Bc = kv.Key;
                    // Presence flags record whether a field was stored at all, because a missing
                    // value and a zero both come back from WsNum as a number.
                    p.HasHq = WsGet(m, "h") != null; p.Hq = WsNum(m, "h"); p.HqT = (long)WsNum(m, "t");
                    p.HasCustom = WsGet(m, "c") != null; p.Custom = WsNum(m, "c");
                    p.HasHqCost = WsGet(m, "hc") != null; p.HqCost = WsNum(m, "hc");
                    p.Name = WsStr(m, "n");
                    p.Missing = WsBool(m, "m");
                    _chainPrices[p.Bc] = p;
                }
                Dictionary<string, object> ob = WsReadJsonFile(ChainOutFile());
                foreach (KeyValuePair<string, object> kv in ob)
                {
                    Dictionary<string, object> m = kv.Value as Dictionary<string, object>; if (m == null || kv.Key.Length == 0) continue;
                    ChainOut o = new ChainOut(); o.Bc = kv.Key; o.P = WsNum(m, "p"); o.HasC = WsGet(m, "c") != null; o.C = WsNum(m, "c"); o.T = (long)WsNum(m, "t"); o.N = WsStr(m, "n");
                    // Any stored "o" value marks the entry as cost-only, because only its presence
                    // is checked; the save path writes it as 1.
                    o.CostOnly = WsGet(m, "o") != null;
                    _chainOut[o.Bc] = o;
                }
            }
        }
        /// <summary>
        /// Returns null for an empty or malformed base64 string, so a bad stored key reads back as
        /// no key instead of throwing.
        /// </summary>
        private static byte[] ChainB64(string s) { if (string.IsNullOrEmpty(s)) return null; try { return Convert.FromBase64String(s); } catch { return null; } }
        /// <summary>
        /// The caller must hold _chainLock. Each flag picks a file to rewrite, and a price change
        /// also bumps _chainPricesRev. The save time is set only by the first mark after a save,
        /// 800 ms later, so a burst of changes is written once instead of each change pushing the
        /// save further back.
        /// </summary>
        private void ChainMarkLocked(bool cfg, bool prices = false, bool outbox = false)
        {
            if (cfg) _chainDirtyCfg = true;
            if (prices) { _chainDirtyPrices = true; _chainPricesRev++; }
            if (outbox) _chainDirtyOut = true;
            if (_chainSaveDue == 0) _chainSaveDue = Environment.TickCount + 800;
        }
        /// <summary>
        /// Serialises the dirty parts under the lock and writes the files after releasing it, so
        /// file I/O never blocks other users of _chainLock. Without force it does nothing until the
        /// time set by ChainMarkLocked has passed. Any write error is swallowed.
        /// </summary>
        private void ChainSaveNow(bool force)
        {
            string cfgText = null, keysJson = null, priceText = null, outText = null;
            lock (_chainLock)
            {
                if (!force)
                {
                    if (_chainSaveDue == 0) return;
                    // The two tick counts are subtracted and the result is tested for sign, so the
                    // check still holds when Environment.TickCount wraps around.
                    if (Environment.TickCount - _chainSaveDue < 0) return;
                }
                _chainSaveDue = 0;
                if (_chainDirtyCfg)
                {
                    _chainDirtyCfg = false;
                    Dictionary<string, object> c = new Dictionary<string, object>(StringComparer.Ordinal);
                    // The "v" field is written with the value 1; the loader shown here does not
                    // read it.
                    c["v"] = 1d; c["on"] = _chainOn; c["role"] = _chainRole; c["gid"] = _chainGid;
                    c["hq"] = _chainHq; c["hqName"] = _chainHqName; c["costSync"] = _chainCostSync; c["branchEditCustom"] = _chainBranchEditCustom;
                    c["after"] = (double)_chainAfter; c["inSeq"] = (double)_chainInSeq; c["lastT"] = (double)_chainLastT;
                    c["joinFails"] = (double)_chainJoinFails;
                    c["pendingJid"] = _chainPendingJid; c["pendingGid"] = _chainPendingGid; c["lic"] = _chainLic;
                    List<object> arr = new List<object>();
                    Dictionary<string, object> keysMembers = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (ChainMember cm in _chainMembers)
                    {
                        Dictionary<string, object> e = new Dictionary<string, object>(StringComparer.Ordinal);
                        e["shop"] = cm.Shop; e["name"] = cm.Name; e["addr"] = cm.Addr ?? ""; e["city"] = cm.City ?? "";
                        e["joined"] = (double)cm.JoinedMs; e["outSeq"] = (double)cm.OutSeq; e["full"] = cm.Full;
                        arr.Add(e);
                        // Member keys go to the separate keys file, not the plain config, so only
                        // shop entries appear in the config file.
                        if (cm.Key != null) keysMembers[cm.Shop] = Convert.ToBase64String(cm.Key);
                    }
                    c["members"] = arr;
                    StringBuilder sb = new StringBuilder(); WsWrite(sb, c); cfgText = sb.ToString();
                    Dictionary<string, object> keys = new Dictionary<string, object>(StringComparer.Ordinal);
                    keys["join"] = _chainJoinSecret;
                    keys["joinKey"] = _chainJoinKey != null ? Convert.ToBase64String(_chainJoinKey) : "";
                    keys["my"] = _chainMyKey != null ? Convert.ToBase64String(_chainMyKey) : "";
                    keys["pending"] = _chainPendingKey != null ? Convert.ToBase64String(_chainPendingKey) : "";
                    keys["members"] = keysMembers;
                    StringBuilder ks = new StringBuilder(); WsWrite(ks, keys); keysJson = ks.ToString();
                    // After a failed read the keys file is left as it is until this till holds a
                    // key of its own to store (a new group, join or member).
                    if (_chainKeysLoadFailed)
                    {
                        // The keys text is dropped only while no key of any kind is held; once one
                        // exists, the flag is cleared and the file is rewritten.
                        if (_chainJoinKey == null && _chainMyKey == null && _chainPendingKey == null && keysMembers.Count == 0) keysJson = null;
                        else _chainKeysLoadFailed = false;
                    }
                }
                if (_chainDirtyPrices)
                {
                    _chainDirtyPrices = false;
                    StringBuilder sb = new StringBuilder(_chainPrices.Count * 40 + 16);
                    sb.Append('{');
                    bool first = true;
                    foreach (ChainPrice cp in _chainPrices.Values)
                    {
                        if (!first) sb.Append(','); first = false;
                        sb.Append(JsonQuote(cp.Bc)).Append(":{");
                        bool any = false;
                        // Each entry writes only the fields it has. The HQ price is written
                        // together with its time; costs keep up to four decimals, so 1.23456 is
                        // stored as "1.2346".
                        if (cp.HasHq) { sb.Append("\"h\":").Append(ChainMoney(cp.Hq)).Append(",\"t\":").Append(cp.HqT.ToString(CultureInfo.InvariantCulture)); any = true; }
                        if (cp.HasCustom) { if (any) sb.Append(','); sb.Append("\"c\":").Append(ChainMoney(cp.Custom)); any = true; }
                        // The comma is written only when an earlier field was written, so an entry
                        // with no fields comes out as {}.
                        if (cp.HasHqCost) { if (any) sb.Append(','); sb.Append("\"hc\":").Append(cp.HqCost.ToString("0.####", CultureInfo.InvariantCulture)); any = true; }
                        if (cp.Name.Length > 0) { if (any) sb.Append(','); sb.Append("\"n\":").Append(JsonQuote(cp.Name)); any = true; }
                        if (cp.Missing) { if (any) sb.Append(','); sb.Append("\"m\":true"); }
                        sb.Append('}');
                    }
                    sb.Append('}');
                    priceText = sb.ToString();
                }
                if (_chainDirtyOut)
                {
                    _chainDirtyOut = false;
                    StringBuilder sb = new StringBuilder();
                    sb.Append('{');
                    bool first = true;
                    foreach (ChainOut co in _chainOut.Values)
                    {
                        if (!first) sb.Append(','); first = false;
                        // Outbox entries always carry a price and a time, and add the cost, name
                        // and cost-only mark only when present, matching what ChainEnsureLoaded
                        // reads back.
                        sb.Append(JsonQuote(co.Bc)).Append(":{\"p\":").Append(ChainMoney(co.P)).Append(",\"t\":").Append(co.T.ToString(CultureInfo.InvariantCulture));
                        if (co.HasC) sb.Append(",\"c\":").Append(ChainMoney(co.C));
                        if (co.N.Length > 0) sb.Append(",\"n\":").Append(JsonQuote(co.N));
                        if (co.CostOnly) sb.Append(",\"o\":1");
                        sb.Append('}');
                    }
                    sb.Append('}');
                    outText = sb.ToString();
                }
            }
            try
            {
                if (cfgText != null)
                {
                    // The config and keys files are written together, so member entries and
                    // their keys stay matched, except while an unreadable keys file is kept. The
                    // keys are protected with machine-scope DPAPI, so any account on this machine
                    // can read them back, but another machine cannot.
                    WriteAtomic(ChainCfgFile(), Encoding.UTF8.GetBytes(cfgText));
                    if (keysJson != null) WriteAtomic(ChainKeysFile(), ProtectedData.Protect(Encoding.UTF8.GetBytes(keysJson), ChainEntropy, DataProtectionScope.LocalMachine));
                }
                if (priceText != null) WriteAtomic(ChainPricesFile(), Encoding.UTF8.GetBytes(priceText));
                if (outText != null) WriteAtomic(ChainOutFile(), Encoding.UTF8.GetBytes(outText));
            }
            catch { }
        }
        /// <summary>
        /// Produces the first 32-byte block of PBKDF2 with HMAC-SHA256: the salt followed by the
        /// big-endian block index 1 is hashed, and each later round hashes the previous result and
        /// XORs it into the total. The output is the length of one SHA-256 digest; iter must be at
        /// least 1.
        /// </summary>
        private static byte[] ChainPbkdf2(string secret, string salt, int iter)
        {
            byte[] pw = Encoding.UTF8.GetBytes(secret);
            byte[] sb = Encoding.UTF8.GetBytes(salt);
            byte[] block = new byte[sb.Length + 4];
            Buffer.BlockCopy(sb, 0, block, 0, sb.Length);
            block[block.Length - 1] = 1;
            using (HMACSHA256 h = new HMACSHA256(pw))
            {
                byte[] u = h.ComputeHash(block);
                byte[] acc = (byte[])u.Clone();
                for (int i = 1; i < iter; i++)
                {
                    u = h.ComputeHash(u);
                    for (int j = 0; j < acc.Length; j++) acc[j] ^= u[j];
                }
                return acc;
            }
        }
        /// <summary>
        /// The key depends on the join secret, the optional password (null counts as empty) and the
        /// group id through the salt, so the same secret gives different keys in different groups.
        /// 120000 rounds make each guess slow.
        /// </summary>
        private static byte[] ChainJoinKeyOf(string gid, string joinSecret, string password)
        { return ChainPbkdf2(joinSecret + "|" + (password ?? ""), "torrelor-chain-join|" + gid, 120000); }
        /// <summary>
        /// Splits one key into separate encryption and MAC keys using two fixed labels, so the same
        /// bytes are never used for both AES and the tag.
        /// </summary>
        private static void ChainSubKeys(byte[] k, out byte[] enc, out byte[] mac)
        {
            byte[] a = Encoding.UTF8.GetBytes("torrelor-chain-enc"), m = Encoding.UTF8.GetBytes("torrelor-chain-mac");
            enc = RelayHmac(k, a, 0, a.Length); mac = RelayHmac(k, m, 0, m.Length);
        }
        /// <summary>
        /// Message layout: the three bytes H, C and 1, then the kind character, a random 16-byte
        /// IV, the AES-CBC ciphertext, and finally the first AiqTokMax bytes of the RelayHmac tag
        /// computed over everything before it. The kind byte is covered by the tag, so a message
        /// sealed for one kind will not open as another.
        /// </summary>
        private static string ChainSeal(char kind, byte[] key, string plain)
        {
            byte[] enc, mac; ChainSubKeys(key, out enc, out mac);
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(iv);
            byte[] pt = Encoding.UTF8.GetBytes(plain);
            byte[] ct;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = enc; aes.IV = iv;
                using (ICryptoTransform t = aes.CreateEncryptor()) ct = t.TransformFinalBlock(pt, 0, pt.Length);
            }
            // The buffer leaves AiqTokMax free bytes at the end; the tag is computed over the part
            // before them and then copied into them.
            byte[] o = new byte[20 + ct.Length + AiqTokMax];
            o[0] = (byte)'H'; o[1] = (byte)'C'; o[2] = (byte)'1'; o[3] = (byte)kind;
            Buffer.BlockCopy(iv, 0, o, 4, 16);
            Buffer.BlockCopy(ct, 0, o, 20, ct.Length);
            byte[] tag = RelayHmac(mac, o, 0, o.Length - AiqTokMax);
            Buffer.BlockCopy(tag, 0, o, o.Length - AiqTokMax, AiqTokMax);
            return Convert.ToBase64String(o);
        }
        /// <summary>
        /// Returns null for a missing key, bad base64, a short or wrongly headed message, a tag
        /// that does not match, or a decryption failure. The tag is checked before any decryption
        /// is attempted.
        /// </summary>
        private static string ChainOpen(char kind, byte[] key, string b64)
        {
            if (key == null || string.IsNullOrEmpty(b64)) return null;
            byte[] raw;
            try { raw = Convert.FromBase64String(b64); } catch { return null; }
            // The smallest valid message is the 20-byte header and IV, one 16-byte cipher block
            // and the tag.
            if (raw.Length < 20 + 16 + AiqTokMax) return null;
            if (raw[0] != (byte)'H' || raw[1] != (byte)'C' || raw[2] != (byte)'1' || raw[3] != (byte)kind) return null;
            byte[] enc, mac; ChainSubKeys(key, out enc, out mac);
            byte[] tag = RelayHmac(mac, raw, 0, raw.Length - AiqTokMax);
            if (!BytesEq(tag, 0, raw, raw.Length - AiqTokMax, AiqTokMax)) return null;
            int ctl = raw.Length - 20 - AiqTokMax;
            if (ctl <= 0 || ctl % 16 != 0) return null;
            byte[] iv = new byte[16]; Buffer.BlockCopy(raw, 4, iv, 0, 16);
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = enc; aes.IV = iv;
                    using (ICryptoTransform t = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(t.TransformFinalBlock(raw, 20, ctl));
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Each random byte picks one of 32 base32 characters. Since 256 is a multiple of 32, the
        /// modulo keeps every character equally likely, and each character carries 5 bits.
        /// </summary>
        private static string ChainRandB32(int n)
        {
            byte[] r = new byte[n];
            using (RNGCryptoServiceProvider s = new RNGCryptoServiceProvider()) s.GetBytes(r);
            StringBuilder b = new StringBuilder(n);
            for (int i = 0; i < n; i++) b.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[r[i] % 32]);
            return b.ToString();
        }
        private static byte[] ChainRandKey()
        {
            byte[] k = new byte[32];
            using (RNGCryptoServiceProvider s = new RNGCryptoServiceProvider()) s.GetBytes(k);
            return k;
        }
        /// <summary>
        /// Formats an 8-character group id and an 8-character secret as HG-XXXX-XXXX-XXXX-XXXX; any
        /// other lengths give an empty string.
        /// </summary>
        private static string ChainCodeText(string gid, string secret)
        {
            if (gid.Length != 8 || secret.Length != 8) return "";
            return "HG-" + gid.Substring(0, 4) + "-" + gid.Substring(4) + "-" + secret.Substring(0, 4) + "-" + secret.Substring(4);
        }
        private static bool ChainParseCode(string code, out string gid, out string secret)
        {
            gid = ""; secret = "";
            StringBuilder r = new StringBuilder();
            string up = (code ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if (c == '0') c = 'O'; else if (c == '1') c = 'I'; else if (c == '8') c = 'B';
                if ((c >= 'A' && c <= 'Z') || (c >= '2' && c <= '7')) r.Append(c);
            }
            string s = r.ToString();
            // HG is removed only when the cleaned text is 18 characters long, so a 16-character
            // code whose group id starts with HG is left intact.
            if (s.Length == 18 && s.StartsWith("HG", StringComparison.Ordinal)) s = s.Substring(2);
            if (s.Length != 16) return false;
            gid = s.Substring(0, 8); secret = s.Substring(8);
            return true;
        }
        /// <summary>
        /// True when any user marked as owner has a stored password that the given password
        /// verifies against. The users file may hold either an object with a "users" array or a
        /// bare array; a missing or unreadable file, or any error, gives false.
        /// </summary>
        private bool ChainOwnerPasswordOk(string password)
        {
            if (string.IsNullOrEmpty(password)) return false;
            try
            {
                string f = UsersFile();
                if (!File.Exists(f)) return false;
                object root = MiniJson.Parse(File.ReadAllText(f, Encoding.UTF8));
                Dictionary<string, object> o = root as Dictionary<string, object>;
                List<object> list = o != null ? WsGet(o, "users") as List<object> : root as List<object>;
                if (list == null) return false;
                foreach (object e in list)
                {
                    Dictionary<string, object> u = e as Dictionary<string, object>;
                    if (u != null && WsBool(u, "owner") && Passwords.Verify(password, WsStr(u, "password"))) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Uses the digits output of OfferWebLicence as this machine's identity for licence checks;
        /// the other output is ignored.
        /// </summary>
        private string ChainMachine()
        {
            string owned, digits;
            OfferWebLicence(out owned, out digits);
            return digits;
        }
        /// <summary>
        /// Checks the stored chain licence in this order: empty, tamper flag, then parsing against
        /// this machine for the "chain" purpose. why returns none, tampered, expired, purpose or
        /// bad. exp is filled in once parsing has run, even when the licence is then rejected.
        /// </summary>
        private bool ChainLicOk(out string exp, out string why)
        {
            string lic; lock (_chainLock) lic = _chainLic;
            exp = ""; why = "";
            if (string.IsNullOrEmpty(lic)) { why = "none"; return false; }
            if (TamperState.Tripped) { why = "tampered"; return false; }
            LicenseHit h = LicenseCrypto.ParseFor(lic, ChainMachine(), "chain");
            exp = h.ExpiresAt ?? "";
            if (h.Reason == "expired") { why = "expired"; return false; }
            if (h.Reason == "purpose") { why = "purpose"; return false; }
            if (!h.Ok) { why = "bad"; return false; }
            if (h.Purpose != "chain") { why = "purpose"; return false; }
            return true;
        }
        private bool ChainLicOk()
        {
            string e, w; return ChainLicOk(out e, out w);
        }
        /// <summary>
        /// An empty code removes the licence, but only with a valid owner password: with no
        /// password the result is 400, with a wrong one 403. A non-empty code must parse for this
        /// machine with the chain purpose; otherwise the result is lic_purpose, lic_expired or
        /// lic_bad, with status 400.
        /// </summary>
        private HttpRes ChainSetLicense(string code, string password)
        {
            code = LicenseCrypto.Normalize(code ?? "") ?? "";
            if (code.Length == 0)
            {
                if (string.IsNullOrEmpty(password)) return Json(400, "{\"ok\":false,\"error\":\"lic_empty\"}");
                if (!ChainOwnerPasswordOk(password)) return Json(403, "{\"ok\":false,\"error\":\"bad_password\"}");
                lock (_chainLock) { _chainLic = ""; ChainMarkLocked(true, false, false); }
                ChainSaveNow(true);
                return Json(200, ChainStateJson(true));
            }
            bool pack = LicenseCrypto.IsPackCode(code);
            // Pack codes are parsed with the chain purpose requested. Other codes are parsed
            // plainly and their purpose is checked on the next line.
            LicenseHit h = pack ? LicenseCrypto.ParseFor(code, ChainMachine(), "chain") : LicenseCrypto.Parse(code, ChainMachine());
            if (pack && h.Reason == "purpose") return Json(400, "{\"ok\":false,\"error\":\"lic_purpose\"}");
            if (h.Ok && h.Purpose != "chain") return Json(400, "{\"ok\":false,\"error\":\"lic_purpose\"}");
            if (!h.Ok) return Json(400, "{\"ok\":false,\"error\":" + JsonQuote(h.Reason == "expired" ? "lic_expired" : "lic_bad") + "}");
            string cur, why;
            if (pack && ChainLicOk(out cur, out why))
            {
                // A pack code whose expiry does not come after the current valid licence's expiry
                // is accepted, but the stored licence is left as it is; the expiries are compared
                // as ordinal strings.
                if (string.CompareOrdinal(cur ?? "", h.ExpiresAt ?? "") >= 0) return Json(200, ChainStateJson(true));
            }
            lock (_chainLock) { _chainLic = h.Code; ChainMarkLocked(true, false, false); }
            ChainSaveNow(true);
            // Signals _chainKick after the new licence has been saved.
            _chainKick.Set();
            return Json(200, ChainStateJson(true));
        }
        /// <summary>
        /// Passes price and cost changes from ingested product rows on to ChainNotePrice. It does
        /// nothing when the chain is off or this till has no role. Rows from a request whose device
        /// kind is "chain" are skipped, so changes that arrive through the chain are not noted a
        /// second time.
        /// </summary>
        private void ChainNoteIngestRows(List<string> products, HttpReq req)
        {
            if (!_chainOn || products == null || products.Count == 0) return;
            string role; lock (_chainLock) role = _chainRole;
            if (role.Length == 0) return;
            string dk = req == null ? "" : (req.DeviceKind ?? "");
            if (dk == "chain") return;
            for (int i = 0; i < products.Count; i++)
            {
                string line = products[i];
                if (string.IsNullOrEmpty(line) || PaFlag(line, "deleted")) continue;
                string ps = PaHas(line, "price") ? PaGet(line, "price") : "";
                string cs = PaHas(line, "cost") ? PaGet(line, "cost") : "";
                // Rows that carry neither a price nor a cost, and rows flagged as deleted, cannot
                // change chain prices and are skipped.
                if (ps.Length == 0 && cs.Length == 0) continue;
                double price = ps.Length > 0 ? PaParse(ps) : double.NaN;
                string bc = PaGet(line, "barcode").Trim();
                // An id of "0" is treated as no id, so lookup then relies on the barcode.
                string idRaw = PaGet(line, "id"); if (idRaw == "0") idRaw = "";
                string name = PaGet(line, "name");
                double oldP = double.NaN, oldCost = double.NaN; bool knownOld = false;
                // The existing product provides the old price and cost, and fills in a missing
                // barcode or name. The lookup is skipped until the product index is ready.
                if (_prodIdxReady)
                {
                    lock (_prodIdxLock)
                    {
                        ProdLite p = FindProdLiteLocked(bc, idRaw);
                        if (p != null && !p.Gone)
                        {
                            knownOld = true; oldP = p.Price; oldCost = p.Cost;
                            if (bc.Length == 0) bc = p.Barcode ?? "";
                            if (name.Length == 0) name = p.Name ?? "";
                        }
                    }
                }
                if (bc.Length == 0) continue;
                // A row with only a cost keeps the known current price. Example: a cost of 2.5 for
                // a product priced 4.00 is noted with old and new price both 4.00 and cost 2.5. If
                // the product is unknown, the row is dropped.
                if (ps.Length == 0)
                {
                    if (!knownOld) continue;
                    price = oldP;
                }
                double cost = cs.Length > 0 ? PaParse(cs) : double.NaN;
                ChainNotePrice(bc, name, knownOld ? oldP : double.NaN, price, cost, knownOld ? oldCost : double.NaN);
            }
        }
        /// <summary>
        /// Same as the six-argument form, with the old cost passed as NaN.
        /// </summary>
        private void ChainNotePrice(string bc, string name, double oldP, double newP, double cost)
        { ChainNotePrice(bc, name, oldP, newP, cost, double.NaN); }
    }
}
