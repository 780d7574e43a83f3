using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    /// <summary>
    /// One licence code as read for one machine. Ok only when the issuer's signature verifies,
    /// the code is bound to that machine and it has not expired; Reason says why not
    /// ("empty", "bad", "machine", "expired", "purpose").
    /// </summary>
    internal sealed class LicenseHit
    {
        public bool Ok;
        public string Code = "";
        /// <summary>master (never expires), term (one purpose), pack (several items) or phone.</summary>
        public string Kind = "";
        public string Purpose = "";
        public string Machine = "";
        public string ExpiresAt = "";
        public string Reason = "";
        public string Industry = "";
        public string IndustrySub = "";
        /// <summary>The items of a pack, each with its purpose and expiry; null for other kinds.</summary>
        public List<LicenseHit> Items;
    }

    /// <summary>
    /// Licence codes: "HSU1." + Base64url(JSON payload) + "." + Base64url(ECDSA P-256 signature
    /// over the ASCII text before the second dot). Payload keys: k kind, m machine (8 digits),
    /// p purpose, e expiry yyyy-MM-dd, i pack items [{p,e}], ind industry, sub trade variant.
    /// Also the licence cloud (/reg, /pull, /devpull, /remote/token).
    /// </summary>
    internal static class LicenseCrypto
    {
        const string Prefix = "HSU1.";
        /// <summary>
        /// The issuer's public key (CNG ECC public blob, Base64) that signs licence codes and the
        /// cloud's time. It is not part of these sources: while it is empty no code and no time
        /// verifies, so every code reads as "bad".
        /// </summary>
        private const string PublicBlobB64 = "";
        /// <summary>Licence cloud; TORRELOR_LIC_URL overrides it (loopback only in test mode).</summary>
        const string CloudDefault = "https://torrelor.example/lic";

        /// <summary>Drops whitespace that pasting leaves inside a code and upper-cases the prefix.</summary>
        public static string Normalize(string code)
        {
            if (code == null) return "";
            StringBuilder sb = new StringBuilder(code.Length);
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                if (char.IsWhiteSpace(c) || c == '\u200B' || c == '\uFEFF') continue;
                sb.Append(c);
            }
            string s = sb.ToString();
            if (s.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) s = Prefix + s.Substring(Prefix.Length);
            return s;
        }

        /// <summary>Whether the code says it is a pack; only picks the parse path, grants nothing.</summary>
        public static bool IsPackCode(string code)
        {
            Dictionary<string, object> p = Open(Normalize(code), false);
            return p != null && MiniJson.Str(p, "k") == "pack";
        }

        public static LicenseHit Parse(string code, string machine)
        {
            LicenseHit h = new LicenseHit();
            h.Code = Normalize(code);
            if (h.Code.Length == 0) { h.Reason = "empty"; return h; }
            Dictionary<string, object> p = Open(h.Code, true);
            if (p == null) { h.Reason = "bad"; return h; }
            Fill(h, p);
            if (h.Kind.Length == 0 || h.Machine.Length != 8) { h.Reason = "bad"; return h; }
            if (h.Machine != (machine ?? "").Trim()) { h.Reason = "machine"; return h; }
            string today = LicClock.LocalYmd();
            if (h.Kind == "pack")
            {
                if (h.Items == null) { h.Reason = "bad"; return h; }
                for (int i = 0; i < h.Items.Count; i++)
                {
                    LicenseHit it = h.Items[i];
                    it.Ok = !Expired(it.ExpiresAt, today);
                    it.Reason = it.Ok ? "" : "expired";
                }
                h.Ok = true;
                return h;
            }
            if (h.Kind != "master" && Expired(h.ExpiresAt, today)) { h.Reason = "expired"; return h; }
            h.Ok = true;
            return h;
        }

        /// <summary>
        /// The code read for one purpose: a pack answers with its item of that purpose (the one
        /// that runs longest), a term code of another purpose gives "purpose". A master code is
        /// returned as it is; callers decide whether it counts.
        /// </summary>
        public static LicenseHit ParseFor(string code, string machine, string purpose)
        {
            LicenseHit h = Parse(code, machine);
            if (h.Kind == "pack" && h.Items != null)
            {
                if (!h.Ok) return h;
                LicenseHit best = null;
                for (int i = 0; i < h.Items.Count; i++)
                {
                    LicenseHit it = h.Items[i];
                    if (it.Purpose != purpose) continue;
                    if (best == null || string.CompareOrdinal(it.ExpiresAt, best.ExpiresAt) > 0) best = it;
                }
                LicenseHit r = new LicenseHit();
                r.Code = h.Code; r.Kind = "pack"; r.Machine = h.Machine;
                r.Industry = h.Industry; r.IndustrySub = h.IndustrySub;
                if (best == null) { r.Reason = "purpose"; return r; }
                r.Purpose = best.Purpose; r.ExpiresAt = best.ExpiresAt;
                r.Ok = best.Ok; r.Reason = best.Reason;
                return r;
            }
            if (h.Kind == "term" && (h.Ok || h.Reason == "expired") && h.Purpose != purpose)
            {
                h.Ok = false;
                h.Reason = "purpose";
            }
            return h;
        }

        public static string ParseJson(string code, string machine)
        {
            return ToJson(Parse(code, machine));
        }

        public static string ToJson(LicenseHit h)
        {
            if (h == null) return "{\"ok\":false,\"reason\":\"bad\"}";
            StringBuilder sb = new StringBuilder("{\"ok\":");
            sb.Append(h.Ok ? "true" : "false");
            sb.Append(",\"code\":").Append(PrinterBridge.JsonQuote(h.Code));
            sb.Append(",\"kind\":").Append(PrinterBridge.JsonQuote(h.Kind));
            sb.Append(",\"purpose\":").Append(PrinterBridge.JsonQuote(h.Purpose));
            sb.Append(",\"machine\":").Append(PrinterBridge.JsonQuote(h.Machine));
            sb.Append(",\"expiresAt\":").Append(PrinterBridge.JsonQuote(h.ExpiresAt));
            sb.Append(",\"reason\":").Append(PrinterBridge.JsonQuote(h.Reason));
            sb.Append(",\"industry\":").Append(PrinterBridge.JsonQuote(h.Industry));
            sb.Append(",\"sub\":").Append(PrinterBridge.JsonQuote(h.IndustrySub));
            sb.Append(",\"items\":");
            if (h.Items == null) sb.Append("null");
            else
            {
                sb.Append('[');
                for (int i = 0; i < h.Items.Count; i++)
                {
                    LicenseHit it = h.Items[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"purpose\":").Append(PrinterBridge.JsonQuote(it.Purpose))
                      .Append(",\"expiresAt\":").Append(PrinterBridge.JsonQuote(it.ExpiresAt))
                      .Append(",\"ok\":").Append(it.Ok ? "true" : "false").Append('}');
                }
                sb.Append(']');
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Reads a verified code without binding it to a machine: its kind, machine and expiry;
        /// tailExp is the latest expiry of a pack's items (the expiry itself for other kinds).
        /// </summary>
        public static bool PeekCode(string code, out string kind, out string machine, out string exp, out string tailExp)
        {
            kind = ""; machine = ""; exp = ""; tailExp = "";
            Dictionary<string, object> p = Open(Normalize(code), true);
            if (p == null) return false;
            LicenseHit h = new LicenseHit();
            Fill(h, p);
            kind = h.Kind; machine = h.Machine; exp = h.ExpiresAt; tailExp = h.ExpiresAt;
            if (h.Items != null)
                for (int i = 0; i < h.Items.Count; i++)
                    if (string.CompareOrdinal(h.Items[i].ExpiresAt, tailExp) > 0) tailExp = h.Items[i].ExpiresAt;
            return kind.Length > 0;
        }

        /// <summary>A verified code issued for device dev: its kind and expiry (expiry not judged).</summary>
        public static bool PeekDevCode(string code, string dev, out string kind, out string exp)
        {
            kind = ""; exp = "";
            string k, m, e, t;
            if (!PeekCode(code, out k, out m, out e, out t)) return false;
            if (m.Length != 8 || m != (dev ?? "")) return false;
            kind = k; exp = e;
            return true;
        }

        /// <summary>
        /// Why a phone code typed by hand does not apply to machine mach: "ok", "bad",
        /// "kind", "machine" (codeMach says whose it is) or "expired" (exp says when).
        /// </summary>
        public static string WhyDevCode(string code, string mach, string today, out string exp, out string codeMach)
        {
            exp = ""; codeMach = "";
            string k, t;
            if (!PeekCode(code, out k, out codeMach, out exp, out t)) return "bad";
            if (k != "phone") return "kind";
            if (codeMach != (mach ?? "")) return "machine";
            if (exp.Length != 10) return "bad";
            if (string.CompareOrdinal(exp, today ?? "") < 0) return "expired";
            return "ok";
        }

        /// <summary>The cloud's signed time for this machine and this request's nonce.</summary>
        public static bool VerifyServerTime(string machine, string nonce, long nowMs, string sig)
        {
            if (nowMs <= 0 || string.IsNullOrEmpty(nonce)) return false;
            string msg = "time|" + (machine ?? "") + "|" + nonce + "|" + nowMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Verify(Encoding.ASCII.GetBytes(msg), sig);
        }

        /// <summary>
        /// POSTs a JSON body to the licence cloud; the reply body, also for an error status, or
        /// "" when the cloud cannot be reached (callers treat "" as a network error).
        /// </summary>
        public static string CloudCall(string path, string body)
        {
            string b = CloudBase();
            if (!CloudAllowed(b)) return "";
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(b + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.UserAgent = "SYRALOR/" + AppVersion.Text;
                byte[] data = Encoding.UTF8.GetBytes(body ?? "");
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (WebException wx)
            {
                // A refusal comes back as an error status with a JSON reason; it is handed on.
                try
                {
                    if (wx.Response != null)
                        using (StreamReader r = new StreamReader(wx.Response.GetResponseStream(), Encoding.UTF8))
                            return r.ReadToEnd();
                }
                catch { }
                return "";
            }
            catch
            {
                return "";
            }
        }

        static string CloudBase()
        {
            string o = "";
            try { o = (Environment.GetEnvironmentVariable("TORRELOR_LIC_URL") ?? "").Trim(); } catch { }
            return (o.Length > 0 ? o : CloudDefault).TrimEnd('/');
        }

        // Like the other clouds: https only; in test mode only a loopback base.
        static bool CloudAllowed(string b)
        {
            bool local = b.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || b.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase);
            if (TestMode.On) return local;
            return b.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        static bool Expired(string exp, string today)
        {
            // No expiry means none; a date is still valid on its own day.
            if (string.IsNullOrEmpty(exp)) return false;
            return string.CompareOrdinal(exp, today) < 0;
        }

        static void Fill(LicenseHit h, Dictionary<string, object> p)
        {
            h.Kind = MiniJson.Str(p, "k");
            h.Machine = MiniJson.Str(p, "m");
            h.Purpose = MiniJson.Str(p, "p");
            h.ExpiresAt = MiniJson.Str(p, "e");
            h.Industry = MiniJson.Str(p, "ind");
            h.IndustrySub = MiniJson.Str(p, "sub");
            List<object> items = MiniJson.Get(p, "i") as List<object>;
            if (h.Kind != "pack" || items == null) return;
            h.Items = new List<LicenseHit>();
            for (int i = 0; i < items.Count; i++)
            {
                Dictionary<string, object> o = items[i] as Dictionary<string, object>;
                if (o == null) continue;
                LicenseHit it = new LicenseHit();
                it.Code = h.Code; it.Kind = "term"; it.Machine = h.Machine;
                it.Purpose = MiniJson.Str(o, "p");
                it.ExpiresAt = MiniJson.Str(o, "e");
                if (it.Purpose.Length > 0) h.Items.Add(it);
                if (string.CompareOrdinal(it.ExpiresAt, h.ExpiresAt) > 0) h.ExpiresAt = it.ExpiresAt;
            }
        }

        /// <summary>The payload of a code, or null; with verify, only when the signature verifies.</summary>
        static Dictionary<string, object> Open(string code, bool verify)
        {
            if (string.IsNullOrEmpty(code) || !code.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            int dot = code.IndexOf('.', Prefix.Length);
            if (dot <= Prefix.Length || dot == code.Length - 1) return null;
            if (verify && !Verify(Encoding.ASCII.GetBytes(code.Substring(0, dot)), code.Substring(dot + 1))) return null;
            byte[] raw = B64Url(code.Substring(Prefix.Length, dot - Prefix.Length));
            if (raw == null) return null;
            try { return MiniJson.Parse(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>; }
            catch { return null; }
        }

        /// <summary>ECDSA (SHA-256) over data with the issuer's key; a 64-byte Base64url signature.</summary>
        static bool Verify(byte[] data, string sig64)
        {
            if (PublicBlobB64.Length == 0) return false;
            try
            {
                byte[] sig = B64Url(sig64);
                if (sig == null || sig.Length != 64 || data == null || data.Length == 0) return false;
                using (CngKey k = CngKey.Import(Convert.FromBase64String(PublicBlobB64), CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng e = new ECDsaCng(k))
                using (SHA256 h = SHA256.Create())
                    return e.VerifyHash(h.ComputeHash(data), sig);
            }
            catch { return false; }
        }

        static byte[] B64Url(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string t = s.Replace('-', '+').Replace('_', '/');
            while (t.Length % 4 != 0) t += "=";
            try { return Convert.FromBase64String(t); }
            catch { return null; }
        }
    }
}
