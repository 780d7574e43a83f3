/*
 * Turns stored invoice JSON into a sheet document and attaches it to receipt rows that carry an
 * invoice number but no sheet yet. It also serves the YC2 identity endpoint: parsing and
 * time-checking a code, relaying it to the cloud, and falling back to a local per-id cache when
 * the cloud gives no answer. On that fallback, a cached P-256 key checks the code's signature and
 * a one-time replay map refuses repeats. The per-id cache in `_yc` lives under `_ycLock` and is
 * saved to `ycode-cache.json`, while the replay and answer maps live only in memory. Loyalty
 * customers are read under `_loyLock` and receipt data under `_mwLock`, taken one after another
 * and never nested. A one-shot timer reschedules itself to drive the remote layout push.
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
        // The store's invoice as a sheet document for the receipt renderer.
        private static Dictionary<string, object> MwA4InvoiceDoc(Dictionary<string, object> inv)
        {
            // The invoice number falls back to the ticket number when empty, and the number and
            // timestamp are clipped to 30 and 19 characters for the sheet.
            var A4 = MwNew();
            var no = WsStr(inv, "invoice_number");
            if (no.Length == 0) no = WsStr(inv, "ticket_number");
            A4["no"] = MwClip(no, 30);
            A4["at"] = MwClip(WsStr(inv, "created_at"), 19);
            // Either a non-empty `rectifies_invoice` link or an explicit RECTIFICATIVE type
            // switches the title.
            bool rect = WsStr(inv, "rectifies_invoice").Length > 0
                     || WsStr(inv, "invoice_type") == "RECTIFICATIVE";
            A4["ti"] = rect ? "Factura rectificativa" : "Factura";
            if (WsGet(inv, "seller") is Dictionary<string, object> seller)
                A4["h"] = MwA4Head(k => WsStr(seller, k));
            A4["cu"] = MwA4CustLines(WsGet(inv, "customer") as Dictionary<string, object>);
            var lines = new List<object>();
            double sNet = 0, sTax = 0;
            // Each item line adds to the running `sNet` and `sTax` through the ref arguments; the
            // sheet stops at 40 lines even if more items exist.
            foreach (var li in WsArr(WsGet(inv, "items")))
                if (li is Dictionary<string, object> il)
                { lines.Add(MwA4Line(il, ref sNet, ref sTax)); if (lines.Count >= 40) break; }
            A4["lines"] = lines;
            double gross = MwA4Num(inv, "total", 0);
            // The rate may arrive as a fraction or a percentage: 0.21 becomes 21, while 21 stays
            // 21, so the later `rate / 100` is always a percentage divide.
            double rate = MwA4Num(inv, "tax_rate", 0.21);
            if (rate > 0 && rate < 1) rate *= 100;
            double net = MwA4Num(inv, "net", double.NaN);
            double tax = MwA4Num(inv, "tax", double.NaN);
            // With no stored net, both net and tax are derived from the gross, and any stored tax
            // is replaced. For example, a gross of 121 at 21 gives a net of 121 / 1.21 = 100 and a
            // tax of 21.
            if (double.IsNaN(net))
            { net = MwR(gross / (1 + rate / 100));     // gross-derived
              tax = MwR(gross - net); }
            // This branch is reached only when net was stored but tax was not, so tax becomes the
            // difference.
            if (double.IsNaN(tax)) tax = MwR(gross - net);
            // The small negative threshold keeps a total that is only a hair below zero from being
            // treated as a refund.
            bool neg = gross < -0.0005;
            MwA4Totals(A4, sNet, sTax, gross, net, tax, rate, neg);
            A4["tot"] = MwR(gross);                    // signed total: negative marks a refund
            A4["ot"] = MwClip(WsStr(inv, "origin_ticket"), 30);    // refund's link to the sale it voids
            return A4;
        }

        // Receipts cache a trimmed invoice next to the lean ticket line; resolve it
        // from the invoices ledger. Returns whether any row was attached.
        private bool MwA4FillInvoices()
        {
            // The first pass, under `_mwLock`, collects candidate rows and their day/ticket keys.
            // The file read and parsing happen after the lock is released.
            var jobs = new List<Dictionary<string, object>>();
            var keys = new List<string>();
            lock (_mwLock)
            {
                foreach (var dayKv in MwD(_mw, "rcpt"))
                {
                    if (!(dayKv.Value is List<object> lst)) continue;
                    foreach (var e in lst)
                    {
                        if (!(e is Dictionary<string, object> row)) continue;
                        // A row qualifies only when its invoice number has at least 3 characters
                        // and no sheet (`fv`) is attached yet.
                        if (WsStr(row, "inv").Length < 3 || WsGet(row, "fv") != null) continue;
                        // Keys that have already missed 40 times are skipped. For example, after
                        // its 40th miss, `day/ticket` is never retried while its counter stays in
                        // `_mwFvTry`.
                        if (_mwFvTry.TryGetValue(dayKv.Key + "/" + WsStr(row, "no"), out int t)
                            && t >= 40) continue;
                        jobs.Add(row); keys.Add(dayKv.Key + "/" + WsStr(row, "no"));
                    }
                }
            }
            if (jobs.Count == 0) return false;
            // A missing or unreadable `invoices.json` leaves the text empty, so every job in this
            // pass is counted as a miss.
            string text = "";
            try
            {
                var inv = Path.Combine(StoreDir(), "invoices.json");
                if (File.Exists(inv)) text = File.ReadAllText(inv, Encoding.UTF8);
            }
            catch { text = ""; }
            bool any = false;
            List<string> invs = null;
            for (int i = 0; i < jobs.Count; i++)
            {
                var row = jobs[i];
                string no, ticket;
                // The row dictionaries are shared with other users of `_mw`, so even these reads
                // take the lock.
                lock (_mwLock) { no = WsStr(row, "inv"); ticket = WsStr(row, "no"); }
                Dictionary<string, object> doc = null;
                // A cheap substring search over the whole file runs first. The invoices array is
                // parsed only when some number appears, and at most once per call.
                if (text.Length > 0 && text.IndexOf(no, StringComparison.Ordinal) >= 0)
                {
                    if (invs == null) invs = ShopTicketSync.ObjectsInArray(
                        Encoding.UTF8.GetBytes(text), "invoices");
                    for (int q = 0; q < invs.Count; q++)
                    {
                        if (invs[q].IndexOf(no, StringComparison.Ordinal) < 0) continue;
                        string inoL = ShopTicketSync.JsonStr(invs[q], "invoice_number");
                        if (inoL.Length == 0) inoL = ShopTicketSync.JsonStr(invs[q], "ticket_number");
                        // The substring filter can hit a number embedded in a longer one or in
                        // another field. The extracted invoice or ticket number must equal `no`
                        // exactly.
                        if (inoL != no) continue;                   // match the number exactly
                        var idoc = WsParse(invs[q]) as Dictionary<string, object>;
                        if (idoc == null) continue;
                        var orig = WsStr(idoc, "origin_ticket");
                        // When both the invoice's `origin_ticket` and the row's ticket are present
                        // they must agree, so a refund invoice is not attached to a different
                        // sale.
                        if (orig.Length > 0 && ticket.Length > 0 && orig != ticket) continue;
                        // The first exact match ends the search even if building the sheet throws;
                        // that case counts as a miss.
                        try { doc = MwA4InvoiceDoc(idoc); } catch { doc = null; }
                        break;
                    }
                }
                lock (_mwLock)
                {
                    if (doc != null)
                    {
                        row["fv"] = doc;
                        // Success clears the miss counter; a failure increments it, so repeated
                        // misses eventually reach the cap of 40.
                        _mwFvTry.Remove(keys[i]);
                        any = true;
                    }
                    else
                    {
                        _mwFvTry.TryGetValue(keys[i], out int miss);
                        _mwFvTry[keys[i]] = miss + 1;   // capped: never loop on a number that won't resolve
                    }
                }
            }
            return any;
        }

        // ============================================================ Beltario-Code

        // Identity/idempotency bridge for workstations that remained offline during a
        // cloud mutation.
        private string YcFile()
        { return Path.Combine(StoreDir(), "ycode-cache.json"); }

        /// <summary>
        /// Returns whole minutes since the Unix epoch. Seconds are truncated to a long before the
        /// integer division, so 125 seconds gives 2.
        /// </summary>
        private static long YcNowT()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0,
                DateTimeKind.Utc)).TotalSeconds / 60L;
        }

        /// <summary>
        /// Parses uppercase base36 with the most significant digit first, returning -1 on any other
        /// character. For example, "10" gives 36 and "0A" gives 10. Six digits fit easily in a
        /// long, and the input is already upper-cased by `YcNorm`.
        /// </summary>
        private static long YcUn36(string s)
        {
            long v = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                int d = c >= '0' && c <= '9' ? c - '0'
                      : c >= 'A' && c <= 'Z' ? c - 'A' + 10 : -1;
                if (d < 0) return -1;
                v = v * 36 + d;
            }
            return v;
        }

        // Base64url with optional padding (RFC 4648 5.1).
        private static byte[] YcUnB64u(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // The alphabet swap and padding turn base64url into standard base64 before decoding.
            // Malformed input returns null instead of throwing.
            string r = s.Replace('-', '+').Replace('_', '/');
            while (r.Length % 4 != 0) r += "=";
            try { return Convert.FromBase64String(r); }
            catch { return null; }
        }

        // A id is exactly 26 RFC 4648 uppercase/2-7 characters; signatures are exactly
        // 103 (515 bits: 512 plus three zero pad bits).
        private static bool YcB32Ok(string s, int len)
        {
            if (s == null || s.Length != len) return false;
            for (int i = 0; i < s.Length; i++)
                if ("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(s[i]) < 0) return false;
            return true;
        }

        /// <summary>
        /// Decodes unpadded RFC 4648 base32 into `len*5/8` bytes. For 103 characters that is 515
        /// bits, which gives 64 bytes with 3 leftover bits. A byte is emitted whenever 8 bits are
        /// buffered, and the mask keeps only the unconsumed bits, so `buf` never grows past 12
        /// bits.
        /// </summary>
        private static byte[] YcUnB32(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var outp = new byte[s.Length * 5 / 8];
            int buf = 0, bits = 0, n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int v = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(s[i]);
                if (v < 0) return null;
                buf = (buf << 5) | v; bits += 5;
                if (bits >= 8) { outp[n++] = (byte)((buf >> (bits - 8)) & 0xFF); bits -= 8; }
                buf &= (1 << bits) - 1;
            }
            // Leftover bits must be zero, so only one spelling of each signature is accepted.
            if ((buf & ((1 << bits) - 1)) != 0) return null;   // non-canonical trailing bits
            return outp;
        }

        // Lenient intake: drop whitespace and control characters, upper-case,
        // cap at 200 chars before any real check.
        private static string YcNorm(string code)
        {
            var sb = new StringBuilder(160);
            string src = code ?? "";
            for (int i = 0; i < src.Length && sb.Length < 200; i++)
            {
                char c = src[i];
                // Every character at or below U+0020 is dropped, which covers ASCII controls and
                // space but not other Unicode spaces. The 200-character cap applies to the kept
                // characters.
                if (c <= ' ') continue;
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        // Well-formed YC2 shape: YC2 + 26-char id + 6-char base36 minute + 103-char B32
        // signature - 138 characters, minute read as a big-endian base36 number.
        private static YcCode YcParse(string code)
        {
            code = YcNorm(code);
            // After normalising, the layout is: "YC2" at 0–2, id at 3–28, minute at 29–34 and
            // signature at 35–137.
            if (code.Length != 138 || !code.StartsWith("YC2", StringComparison.Ordinal)) return null;
            string yid = code.Substring(3, 26), t36 = code.Substring(29, 6),
                   sigB = code.Substring(35, 103);
            if (!YcB32Ok(yid, 26) || !YcB32Ok(sigB, 103)) return null;
            var y = new YcCode();
            y.Yid = yid; y.T36 = t36; y.T = YcUn36(t36);
            y.Sig = YcUnB32(sigB);
            // A negative minute means a non-base36 character. A signature that does not decode to
            // exactly 64 bytes is also refused.
            if (y.T < 0 || y.Sig == null || y.Sig.Length != 64) return null;
            return y;
        }

        // Accept codes whose minute lies within two minutes of now.
        private static bool YcTimeOk(long t)
        {
            // The window is five minutes wide: at `now` = 1000, minutes 998 through 1002 pass.
            return Math.Abs(t - YcNowT()) <= 2L;
        }

        // Offline Beltario-Code identity proof. The cached public key is a base64url
        // 65-byte uncompressed P-256 point; it is wrapped in a CNG ECC public blob and
        // checked with SHA-256 against the raw 64-byte r||s signature. Any failure
        // returns false, never an exception, so a malformed cache entry cannot crash
        // the host.
        private static bool YcVerify(string pubB64u, string msg, byte[] sig)
        {
            try
            {
                byte[] pt = YcUnB64u(pubB64u);
                // Only an uncompressed point is accepted: a 0x04 prefix followed by 64 bytes of X
                // then Y.
                if (pt == null || pt.Length != 65 || pt[0] != 0x04 || sig == null || sig.Length != 64)
                    return false;
                // The blob is an 8-byte header (a four-byte magic plus a little-endian key length)
                // followed by the point's X and Y copied without the 0x04 prefix.
                byte[] eb = new byte[8 + 64];
                eb[0] = (byte)'E'; eb[1] = (byte)'C'; eb[2] = (byte)'S'; eb[3] = (byte)'1';
                eb[4] = 0x20; eb[5] = eb[6] = eb[7] = 0;    // key size 32 bytes, little-endian
                Buffer.BlockCopy(pt, 1, eb, 8, 64);
                using (var key = System.Security.Cryptography.CngKey.Import(eb,
                    System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                using (var ec = new System.Security.Cryptography.ECDsaCng(key))
                {
                    ec.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                    // The message is hashed as ASCII. Callers build it as "YC2|" plus the id plus
                    // "|" plus the six-character minute, exactly as it appears in the code.
                    return ec.VerifyData(Encoding.ASCII.GetBytes(msg), sig);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Callers hold `_ycLock`. The loaded flag is set even when the file is missing or
        /// unparsable, so a bad file yields an empty cache once and is not reread; the next save
        /// overwrites it.
        /// </summary>
        private void YcEnsureLoaded()
        {
            if (_ycLoaded) return;
            Dictionary<string, object> doc = null;
            try
            {
                var raw = ReadBytesOrNull(YcFile());
                if (raw != null)
                {
                    string text = Encoding.UTF8.GetString(raw);
                    // A leading UTF-8 byte order mark would otherwise make the parse fail.
                    if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
                    doc = WsParse(text) as Dictionary<string, object>;
                }
            }
            catch { doc = null; }
            _yc = doc ?? MwNew();
            _ycLoaded = true;
        }

        /// <summary>
        /// With `create` false a missing id yields null. With `create` true an empty row is
        /// inserted into the `ids` map and returned.
        /// </summary>
        private Dictionary<string, object> YcIdRow(string yid, bool create)
        {
            var ids = MwD(_yc, "ids");
            var r = WsGet(ids, yid) as Dictionary<string, object>;
            if (r == null && create) { r = MwNew(); ids[yid] = r; }
            return r;
        }

        /// <summary>
        /// Runs under `_ycLock`. Over 5000 ids, rows are sorted by their `at` string, using ordinal
        /// comparison, and the smallest are removed until exactly 5000 remain; at 5003 rows, the
        /// first 3 are dropped.
        /// </summary>
        private void YcSaveLocked()
        {
            try
            {
                var ids = MwD(_yc, "ids");
                if (ids.Count > 5000)
                {
                    var rows = new List<KeyValuePair<string, object>>(ids);
                    rows.Sort((a, b) => string.CompareOrdinal(
                        WsStr(a.Value as Dictionary<string, object>, "at"),
                        WsStr(b.Value as Dictionary<string, object>, "at")));
                    for (int i = 0; i < rows.Count - 5000; i++) ids.Remove(rows[i].Key);
                }
                Directory.CreateDirectory(StoreDir());
                var sb = new StringBuilder(16384);
                WsWrite(sb, _yc);
                WriteAtomicOk(YcFile(), Encoding.UTF8.GetBytes(sb.ToString()));
            }
            catch { /* memory still answers; restart loses only the cache */ }
        }

        private void YcRemember(string yid, string pub, int cid, string name)
        {
            lock (_ycLock)
            {
                YcEnsureLoaded();
                var row = YcIdRow(yid, true);
                // Each field is overwritten only when supplied, so a join that passes a null key
                // keeps a key learned earlier from the cloud.
                if (!string.IsNullOrEmpty(pub)) row["pub"] = pub;
                // The customer id is stored as a double to match JSON numbers; readers cast it
                // back with `WsNum`.
                if (cid > 0) row["cid"] = (double)cid;
                if (name != null) row["name"] = MwClip(name, 40);
                row["at"] = MwNow();
                YcSaveLocked();
            }
        }

        // One use per code for ten minutes; expired entries are pruned when the map
        // grows large.
        private bool YcReplayTake(string key)
        {
            long now = DateTime.UtcNow.Ticks;
            lock (_ycLock)
            {
                // Pruning drops only expired keys and runs only above 20000 entries, so a map of
                // unexpired keys stays as large as it is.
                if (_ycReplay.Count > 20000)
                {
                    var stale = new List<string>();
                    foreach (var kv in _ycReplay) if (kv.Value < now) stale.Add(kv.Key);
                    for (int i = 0; i < stale.Count; i++) _ycReplay.Remove(stale[i]);
                }
                // A key that is still unexpired refuses the take. Otherwise the key is claimed, or
                // reclaimed, for another ten minutes.
                if (_ycReplay.TryGetValue(key, out long exp) && exp > now) return false;
                _ycReplay[key] = now + TimeSpan.FromMinutes(10).Ticks;
                return true;
            }
        }

        /// <summary>
        /// Returns the stored answer only if it was stored less than three minutes ago. An older
        /// entry stays in the map but is ignored.
        /// </summary>
        private string YcAnswerGet(string key)
        {
            lock (_ycLock)
            {
                if (_ycAnswerAt.TryGetValue(key, out long at)
                    && DateTime.UtcNow.Ticks - at < TimeSpan.FromMinutes(3).Ticks
                    && _ycAnswer.TryGetValue(key, out string v)) return v;
                return null;
            }
        }

        private void YcAnswerPut(string key, string json)
        {
            lock (_ycLock)
            {
                // Past 500 entries both maps are emptied together, so the answer and timestamp
                // maps never disagree about which keys exist.
                if (_ycAnswer.Count > 500) { _ycAnswer.Clear(); _ycAnswerAt.Clear(); }
                _ycAnswer[key] = json; _ycAnswerAt[key] = DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Returns 0 when the token fails the loyalty token check or no loaded customer holds it.
        /// Callers read 0 as "not a local member".
        /// </summary>
        private int YcCidByTok(string tok)
        {
            if (!LoyTokOk(tok)) return 0;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                foreach (var kv in _loyCust)
                    if (kv.Value.Web == tok) return kv.Value.Id;
            }
            return 0;
        }

        /// <summary>
        /// Builds the body of a member object without its outer braces; callers wrap it and append
        /// `yid` and `via`. Points read as 0 whenever points are switched off.
        /// </summary>
        private string YcMemberJson(int cid)
        {
            string code = "", tok = ""; int pts = 0;
            bool ptsOn;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                var c = LoyCustGet(cid, false);
                ptsOn = _loySet.On;
                if (c != null) { code = LoyCode(c); tok = c.Web; pts = ptsOn ? c.Points : 0; }
            }
            double bal = 0;                    // read outside _loyLock
            // The loyalty lock is released before `_mwLock` is taken, so the two are never held
            // together here. The balance stays 0 if the receipt data did not load.
            lock (_mwLock) { MwEnsureLoaded(); if (_mwLoaded) bal = MwBalNow(cid, false); }
            var nm = LoyCustomerNames();
            string nn; if (!nm.TryGetValue(cid, out nn)) nn = "";
            bool off = LoyDisabledIds().Contains(
                cid.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return "\"member\":true,\"cid\":" + cid + ",\"name\":" + JsonQuote(nn)
                + ",\"code\":" + JsonQuote(code) + ",\"tok\":" + JsonQuote(tok)
                + ",\"pts\":" + pts + ",\"ptsOn\":" + (ptsOn ? "true" : "false")
                + ",\"bal\":" + WsMoney(bal) + (off ? ",\"off\":true" : "");
        }

        // Stable frontdoor token so the cloud's `who` can match by extracted token.
        private string YcEnsureTok(int cid)
        {
            string tok;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                // This fetches or creates the customer record. A key or web token is minted only
                // when empty, and the revision bump and save happen only when something changed.
                var c = LoyCustGet(cid, true);
                bool dirty = false;
                if (c.CKey.Length == 0) { c.CKey = LoyNewKey(); dirty = true; }
                if (c.Web.Length == 0) { c.Web = LoyNewTok(); c.WebHash = ""; dirty = true; }
                if (dirty) { _loyRev++; LoySaveLocked(); }
                tok = c.Web;
            }
            LoyWebSchedule(1000);
            return tok;
        }

        // Frontdoor offline cache. The cloud remains authoritative; this cache only
        // lets a member re-present a code the process has already seen once it is
        // offline. Failures answer, never crash.
        private HttpRes HandleYCode(HttpReq req, string method)
        {
            // A secondary hub answers with HTTP 200 and an error body rather than serving the
            // cache.
            if (HubKind() == "slave")
                return Json(200, "{\"ok\":false,\"error\":\"slave\"}");
            if (method == "GET")
            {
                lock (_ycLock)
                {
                    YcEnsureLoaded();
                    // GET reports only sizes: cached ids and replay keys.
                    int cached = MwD(_yc, "ids").Count;
                    int replays = _ycReplay.Count;
                    return Json(200, "{\"ok\":true,\"cached\":" + cached + ",\"replay\":" + replays + "}");
                }
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");
            string body = BodyText(req != null ? req.Body : null);
            // The body must be between 1 and 8192 characters before any parsing.
            if (body.Length == 0 || body.Length > 8192)
                return Json(400, "{\"ok\":false,\"error\":\"size\"}");
            var root = WsParse(body) as Dictionary<string, object>;
            if (root == null) return Json(400, "{\"ok\":false,\"error\":\"json\"}");
            string op = WsStr(root, "op");
            if (op == "who") return YcWho(WsStr(root, "code"));
            if (op == "join") return YcJoin(WsStr(root, "yid"), WsStr(root, "jt"), WsStr(root, "name"));
            if (op == "num") return YcNum(WsStr(root, "num"), WsStr(root, "dev"), WsBool(root, "noProd"));
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        private static string YcErr(string e)
        { return "{\"ok\":false,\"error\":" + JsonQuote(e) + "}"; }

        // Intact code: relay first; offline falls back to the verified cache. Stale or
        // scrambled codes are refused with a reason the UI can word.
        private HttpRes YcWho(string code)
        {
            var c = YcParse(code);
            if (c == null) return Json(200, YcErr("format"));
            if (!YcTimeOk(c.T)) return Json(200, YcErr("expired"));
            // A repeat within three minutes gets the earlier answer, marked by replacing its
            // closing brace. For example, {"ok":true,...} becomes {"ok":true,...,"again":true}.
            string again = YcAnswerGet(c.Key);
            if (again != null)
                return Json(200, again.Substring(0, again.Length - 1) + ",\"again\":true}");
            string rk, me; bool haveKey = LoyWebKey(out rk, out me);
            if (haveKey)
            {
                int scode = 0; string rbody = "";
                try
                {
                    // The normalised code is sent rather than the raw input, so stray whitespace
                    // or lower case does not reach the cloud.
                    rbody = LoyWebPost("ycode/who",
                        "{\"code\":" + JsonQuote(YcNorm(code)) + "}", rk, me, out scode) ?? "";
                }
                catch { scode = 0; rbody = ""; }
                // Any status from 200 to 499 counts as the cloud's own verdict and ends here.
                // Status 0 (no answer or an exception) and 5xx fall through to the offline cache.
                if (scode >= 200 && scode < 500)   // an answer from the cloud itself
                {
                    var d = WsParse(rbody) as Dictionary<string, object>;
                    if (d == null) return Json(200, YcErr("net"));
                    if (!WsBool(d, "ok"))
                    {
                        string r = WsStr(d, "reason");
                        // Cloud reasons prefixed "yc" are passed on with the prefix removed; for
                        // example, "ycsig" becomes "sig". Everything else becomes "net".
                        if (r.StartsWith("yc", StringComparison.Ordinal))
                            return Json(200, YcErr(r.Substring(2)));
                        if (scode == 403) OfferWebDropKey(rbody);
                        return Json(200, YcErr("net"));
                    }
                    string pub = WsStr(d, "pub"), jt = WsStr(d, "jt"), nm = WsStr(d, "name");
                    // The result is ignored here; the call only marks the code as used, so
                    // presenting it again offline within ten minutes is refused as a replay.
                    YcReplayTake(c.Key);
                    // The cloud's member flag counts only when its token maps to a local customer;
                    // otherwise the non-member answer with the join token is returned.
                    int sm = WsBool(d, "member") ? YcCidByTok(WsStr(d, "tok")) : 0;
                    string sj;
                    if (sm > 0)
                    {
                        YcRemember(c.Yid, pub, sm, null);
                        sj = "{\"ok\":true," + YcMemberJson(sm) + ",\"yid\":" + JsonQuote(c.Yid) + ",\"via\":\"server\"}";
                    }
                    else
                    {
                        // Not a local member yet: hand back what a join needs.
                        YcRemember(c.Yid, pub, 0, nm);
                        sj = "{\"ok\":true,\"member\":false,\"name\":" + JsonQuote(nm)
                           + ",\"yid\":" + JsonQuote(c.Yid) + ",\"jt\":" + JsonQuote(jt)
                           + ",\"via\":\"server\"}";
                    }
                    YcAnswerPut(c.Key, sj);
                    return Json(200, sj);
                }
            }
            // ---- offline cache path: signature proof first, then one-shot replay ----
            int cid; string pub2;
            lock (_ycLock)
            {
                YcEnsureLoaded();
                var row = YcIdRow(c.Yid, false);
                pub2 = row != null ? WsStr(row, "pub") : "";
                cid = row != null ? (int)WsNum(row, "cid") : 0;
            }
            // The offline path needs both a cached key and a local customer id. An id remembered
            // only from a non-member answer has id 0 and is refused.
            if (pub2.Length == 0 || cid <= 0) return Json(200, YcErr("offline_new"));
            // The signature is checked before the replay take, so a code that fails verification
            // does not use up the one-time slot for its key.
            if (!YcVerify(pub2, "YC2|" + c.Yid + "|" + c.T36, c.Sig))
                return Json(200, YcErr("sig"));
            if (!YcReplayTake(c.Key)) return Json(200, YcErr("replay"));
            string json = "{\"ok\":true," + YcMemberJson(cid) + ",\"yid\":" + JsonQuote(c.Yid)
                        + ",\"via\":\"cache\"}";
            YcAnswerPut(c.Key, json);
            return Json(200, json);
        }

        // Numeric Beltario-Number: exactly six ASCII digits after stripping spaces/NBSP;
        // refused when an active product uses the number, unless noProd is set.
        private HttpRes YcNum(string num, string dev, bool noProd)
        {
            var nsb = new StringBuilder(8);
            string src = num ?? "";
            // Only the first 20 characters are read. Digits are kept, space and NBSP are skipped,
            // and any other character fails at once. "123 456" becomes "123456", while "1234567"
            // fails the length check.
            for (int i = 0; i < src.Length && i < 20; i++)
            {
                char c = src[i];
                if (c >= '0' && c <= '9') nsb.Append(c);
                else if (c == ' ' || c == '\u00A0') continue;
                else return Json(200, YcErr("nformat"));
            }
            string n = nsb.ToString();
            if (n.Length != 6) return Json(200, YcErr("nformat"));
            if (!noProd)
            {
                ProdLite hit = null;
                try { hit = FindProdLite(n, ""); }
                catch { hit = null; }
                // A matching product that is marked gone does not block the number.
                if (hit != null && !hit.Gone) return Json(200, YcErr("product"));
            }
            var dsb = new StringBuilder(64);
            string dv = dev ?? "";
            // Device characters outside letters, digits and "-_.:" are dropped silently, and the
            // result is capped at 64 characters.
            for (int i = 0; i < dv.Length && dsb.Length < 64; i++)
            {
                char c = dv[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || c == '-' || c == '_' || c == '.' || c == ':')
                    dsb.Append(c);
            }
            string rk, me;
            // Unlike the code lookup, the number lookup has no offline fallback: without a web key
            // it answers "net".
            if (!LoyWebKey(out rk, out me)) return Json(200, YcErr("net"));
            int code = 0; string rbody = "";
            try
            {
                rbody = LoyWebPost("ycode/num",
                    "{\"num\":" + JsonQuote(n) + ",\"dev\":" + JsonQuote(dsb.ToString())
                  + "}", rk, me, out code) ?? "";
            }
            catch { code = 0; rbody = ""; }
            if (code < 200 || code >= 500) return Json(200, YcErr("net"));
            var d = WsParse(rbody) as Dictionary<string, object>;
            if (d == null) return Json(200, YcErr("net"));
            if (!WsBool(d, "ok"))
            {
                string r = WsStr(d, "reason");
                // Reasons prefixed "ycn" lose only "yc", keeping the leading n; "ycnfail" becomes
                // "nfail", matching the local "nformat" and "nfail" codes.
                if (r.StartsWith("ycn", StringComparison.Ordinal))
                    return Json(200, YcErr(r.Substring(2)));
                if (code == 403) OfferWebDropKey(rbody);
                return Json(200, YcErr("net"));
            }
            string yid = WsStr(d, "yid");
            int scid = WsBool(d, "member") ? YcCidByTok(WsStr(d, "tok")) : 0;
            // Success needs both a locally known member token and a well-formed 26-character id.
            // Otherwise nothing is cached.
            if (scid <= 0 || !YcB32Ok(yid, 26)) return Json(200, YcErr("nfail"));
            YcRemember(yid, WsStr(d, "pub"), scid, null);
            return Json(200, "{\"ok\":true," + YcMemberJson(scid) + ",\"yid\":" + JsonQuote(yid)
                           + ",\"via\":\"num\"}");
        }

        /// <summary>
        /// Validates the id and join token, creates a local customer, gives it a web token and
        /// remembers the id, then asks the cloud to link the id to that token. The local customer
        /// stays in place whether or not the link succeeds.
        /// </summary>
        private HttpRes YcJoin(string yid, string jt, string name)
        {
            if (!YcB32Ok(yid, 26)) return Json(200, YcErr("yid"));
            if (string.IsNullOrEmpty(jt) || jt.Length > 64) return Json(200, YcErr("jt"));
            // Angle brackets are stripped before the 40-character clip; an empty result takes the
            // default name.
            name = MwClip((name ?? "").Replace("<", "").Replace(">", ""), 40);
            if (name.Length == 0) name = YcDefaultName;
            int cid = MwCreateCustomer(name, "", "", "", "", -1);
            if (cid <= 0) return Json(200, YcErr("write"));
            // A push failure is ignored, so the join still completes locally.
            try { CcPushCustomer(cid); } catch { }
            string tok = YcEnsureTok(cid);
            // Passing a null key keeps any key the cache already holds for this id.
            YcRemember(yid, null, cid, name);
            string rk, me; bool haveKey = LoyWebKey(out rk, out me);
            int code = 0; string rbody = "";
            if (haveKey)
            {
                try
                {
                    rbody = LoyWebPost("ycode/join",
                        "{\"yid\":" + JsonQuote(yid) + ",\"jt\":" + JsonQuote(jt)
                      + ",\"tok\":" + JsonQuote(tok) + "}", rk, me, out code) ?? "";
                }
                catch { code = 0; }
            }
            string gcode; lock (_loyLock) { var cc = LoyCustGet(cid, false); gcode = cc != null ? LoyCode(cc) : ""; }
            string head = "{\"ok\":true,\"cid\":" + cid + ",\"code\":" + JsonQuote(gcode)
                        + ",\"tok\":" + JsonQuote(tok) + ",\"name\":" + JsonQuote(name);
            // Only an HTTP 200 whose body passes the offer check counts as linked. Without a web
            // key the status stays 0, and the reported error becomes "net".
            bool linked = code == 200 && OfferWebOk(rbody);
            if (linked) return Json(200, head + ",\"linked\":true}");
            string why = code > 0 && rbody.Length > 0 ? (PrinterBridge.JsonStr(rbody, "reason") ?? "") : "";
            return Json(200, head + ",\"linked\":false,\"error\":" + JsonQuote(why.Length > 0 ? why : "net") + "}");
        }

        // Remote product layout files kept in the store directory.
        private string YlFile()
        { return Path.Combine(StoreDir(), "beltario-layout.json"); }

        private string YlImgDir()
        { return Path.Combine(StoreDir(), "beltario-layout"); }

        private string YlSentFile()
        { return Path.Combine(StoreDir(), "beltario-layout-sent.json"); }

        /// <summary>
        /// Secondary data directories never start the timer. The first run waits 90 seconds, or, in
        /// test mode, the millisecond value of a test environment variable when it is at least 500.
        /// </summary>
        private void YlBoot()
        {
            if (YunImg.IsSlaveDir(_dataDir)) return;          // hub-only scheduler
            int delay = 90000;
            int tms; string tv = Environment.GetEnvironmentVariable("TORRELOR_TEST_YL_MS") ?? "";
            if (TestMode.On && int.TryParse(tv, out tms) && tms >= 500) delay = tms;
            _ylTimer = new System.Threading.Timer(YlTick, null, delay, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// The timer is one-shot: each change sets a single due time with no period. A null timer,
        /// before boot, makes this a no-op, and exceptions from the timer are swallowed.
        /// </summary>
        private void YlSchedule(int dueMs)
        {
            try { if (_ylTimer != null) _ylTimer.Change(dueMs, System.Threading.Timeout.Infinite); }
            catch { }
        }

        /// <summary>
        /// Rescheduling happens after the push whether it succeeded or threw, so a failing push is
        /// retried every ten minutes. The log records only the exception's type name.
        /// </summary>
        private void YlTick(object state)
        {
            try { YlPushNow(); }
            catch (Exception e) { _ylErr = "error"; try { BootLog.Mark("beltario-layout error " + e.GetType().Name); } catch { } }
            YlSchedule(600000);
        }
    }
}
