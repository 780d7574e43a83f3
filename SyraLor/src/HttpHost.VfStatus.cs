/*
 * Tracks the invoicing gateway's state for this host and turns it into status JSON and block
 * verdicts. A background loop first loads signed legal dates from disk. It then probes the gateway
 * for queue and certificate state on each pass, and fetches newer signed legal dates while no
 * start is recorded. Probe results are stored under _vfsSnapLock, and the status builder and the
 * owner change read them together with the local window's queue. Legal dates live under
 * _vfsLegalLock. Block checks gate new invoice series, and an owner change archives the current
 * range and starts a new one only after the queue is confirmed empty.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {

        // Lectura atómica de las fechas legales bajo un solo lock.
        private void VfsLegalDates(out string isD, out string otD, out string src, out long seq)
        {
            // All four fields are copied under the lock the writers use, so a caller never pairs
            // dates from one source with the seq of another.
            lock (_vfsLegalLock)
            {
                isD = _vfsLegalIs;
                otD = _vfsLegalOther;
                src = _vfsLegalSrc;
                seq = _vfsLegalSeq;
            }
        }

        private string VfsLegalFile()
        {
            // The fetcher writes this path and the loader reads it, with "legal-dates.sig"
            // alongside in the same directory; both names must stay in step.
            return Path.Combine(VfsDir(), "legal-dates.json");
        }

        // Firma sobre los BYTES del .json tal que salieron del cable.
        // En modo prueba TORRELOR_TEST_VF_DATES_PUB sustituye a la clave
        // integrada.
        private static bool VfsDatesVerify(byte[] data, string sigB64)
        {
            // Outside test mode pub is empty, so verification goes to ReleaseFeed.Verify; the
            // override key is read only while TestMode.On.
            string pub = TestMode.On
                ? (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_DATES_PUB") ?? "").Trim()
                : "";
            if (pub.Length == 0)
            {
                return ReleaseFeed.Verify(data, sigB64);
            }
            try
            {
                // A base64 decode error throws into the catch and returns false; only a 64-byte
                // signature goes on to key import.
                byte[] sig = Convert.FromBase64String((sigB64 ?? "").Trim());
                if (sig.Length != 64 || data == null || data.Length == 0)
                {
                    return false;
                }
                // The override key is imported as a CNG ECC public blob, and VerifyHash checks the
                // signature against the SHA-256 of the exact downloaded bytes, not of re-encoded
                // text.
                using (var key = System.Security.Cryptography.CngKey.Import(
                    Convert.FromBase64String(pub),
                    System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                using (var ec = new System.Security.Cryptography.ECDsaCng(key))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    ec.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                    return ec.VerifyHash(sha.ComputeHash(data), sig);
                }
            }
            catch
            {
                // A bad key blob, bad base64 or crypto error counts as a failed check instead of
                // escaping to the caller.
                return false;
            }
        }

        // Valida y parsea un .json de fechas (descargado o del disco). Si un
        // día no es YYYY-MM-DD real, se rechaza. `seq` entero >= 1.
        private static bool VfsDatesParse(
            byte[] data, string sigB64,
            out string isD, out string otD, out long seq)
        {
            isD = "";
            otD = "";
            seq = 0;
            // The 8192-byte cap matches the download cap in VfsFetchLegal, so a file accepted from
            // disk is never larger than one the fetch accepts.
            if (data == null || data.Length == 0 || data.Length > 8192)
            {
                return false;
            }
            // The signature is checked before any parsing, so bytes that fail verification never
            // reach the JSON parser.
            if (!VfsDatesVerify(data, sigB64))
            {
                return false;
            }
            Dictionary<string, object> o;
            try
            {
                o = MiniJson.Parse(
                    Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
            }
            catch
            {
                return false;
            }
            // A non-object document, or any format value other than 1, is rejected.
            if (o == null || MiniJson.Long(o, "format") != 1)
            {
                return false;
            }
            // The out values are filled before the final check, so a false result can leave
            // partial values; both callers return without using them when the result is false.
            isD = MiniJson.Str(o, "is");
            otD = MiniJson.Str(o, "other");
            seq = MiniJson.Long(o, "seq");
            // Real YYYY-MM-DD (incl. Feb 29 on non-leap years, etc.).
            return VfStart.LegalYmdOk(isD) && VfStart.LegalYmdOk(otD) && seq >= 1;
        }

        // Arranque: si hay un .json/.sig firmado de antes en disco, úsalo.
        private void VfsLoadLegalFile()
        {
            // Any I/O or parse exception is swallowed, which leaves the built-in dates in place.
            try
            {
                string jf = VfsLegalFile();
                string sf = Path.Combine(VfsDir(), "legal-dates.sig");
                // Both files must exist; a json without its signature is treated the same as no
                // file.
                if (!File.Exists(jf) || !File.Exists(sf))
                {
                    return;
                }
                string isD, otD;
                long seq;
                // The signature is read as ASCII text; VfsDatesVerify trims it before decoding.
                if (!VfsDatesParse(File.ReadAllBytes(jf),
                        File.ReadAllText(sf, Encoding.ASCII), out isD, out otD, out seq))
                {
                    try { BootLog.Mark("[vf] legal-dates.json on disk not valid, using built-in"); }
                    catch { }
                    return;
                }
                // Dates from disk are marked "server", so a later fetch runs the seq regression
                // check against them.
                lock (_vfsLegalLock)
                {
                    _vfsLegalIs = isD;
                    _vfsLegalOther = otD;
                    _vfsLegalSrc = "server";
                    _vfsLegalSeq = seq;
                }
            }
            catch { }
        }

        private string VfsLegalBaseUrl()
        {
            // Production uses the release feed's base URL. In test mode an empty override yields
            // "", which makes VfsFetchLegal return without fetching.
            if (!TestMode.On)
            {
                return ReleaseFeed.BaseUrl();
            }
            string b = (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_DATES_URL")
                        ?? "").Trim();
            if (b.Length == 0) return "";
            return b.EndsWith("/") ? b : (b + "/");
        }

        // Descarga + valida. Mismo origen que las actualizaciones: ReleaseFeed.
        private void VfsFetchLegal()
        {
            string b = VfsLegalBaseUrl();
            if (b.Length == 0)
            {
                return;
            }
            string mime;
            // The json download is capped at 8192 bytes, the same limit VfsDatesParse enforces.
            byte[] jf = ReleaseFeed.GetSmall(b + "vf-legal-dates.json",
                SlvMirFirstMs, 8192, out mime);
            if (jf == null)
            {
                // A failed json download schedules the next attempt one hour out.
                _vfsLegalNextFetch = DateTime.UtcNow.AddHours(1).Ticks;
                return;
            }
            byte[] sf = ReleaseFeed.GetSmall(b + "vf-legal-dates.sig",
                SlvMirFirstMs, 1024, out mime);
            // The next fetch is 12 hours out when both files arrived and one hour out when the
            // signature download failed. It is set before parsing, so a rejected file also waits
            // 12 hours.
            _vfsLegalNextFetch = DateTime.UtcNow.AddHours(sf != null ? 12 : 1).Ticks;
            if (sf == null)
            {
                return;
            }
            // The trimmed ASCII signature is the text written to disk below, so the loader later
            // verifies the exact text that was checked here.
            string sig = Encoding.ASCII.GetString(sf).Trim();
            string isD, otD;
            long seq;
            if (!VfsDatesParse(jf, sig, out isD, out otD, out seq))
            {
                try { BootLog.Mark("[vf] vf-legal-dates from server rejected"); }
                catch { }
                return; // firma no válida o fechas que no se entienden
            }
            lock (_vfsLegalLock)
            {
                // seq monótono del servidor: rechaza regresión; mismo seq y
                // mismas fechas => nada que hacer.
                if (_vfsLegalSrc == "server" && seq < _vfsLegalSeq) return;
                // The regression check above applies only when the current dates came from the
                // server. An equal seq with identical dates is a no-op, while an equal seq with
                // different dates falls through and replaces them.
                if (seq == _vfsLegalSeq && isD == _vfsLegalIs && otD == _vfsLegalOther)
                {
                    return;
                }
            }
            bool wrote = false;
            try
            {
                // The in-memory dates change only after both writes succeed; because of &&, a
                // failed json write skips the signature write.
                wrote = WriteAtomicOk(VfsLegalFile(), jf)
                     && WriteAtomicOk(Path.Combine(VfsDir(), "legal-dates.sig"), Encoding.ASCII.GetBytes(sig));
            }
            catch { wrote = false; }
            // On a failed write the previous dates stay in memory, and this run ends without
            // logging or refreshing.
            if (!wrote) return;
            lock (_vfsLegalLock)
            {
                _vfsLegalIs = isD;
                _vfsLegalOther = otD;
                _vfsLegalSrc = "server";
                _vfsLegalSeq = seq;
            }
            try
            {
                BootLog.Mark("[vf] legal dates from server seq=" + seq
                             + " is=" + isD + " other=" + otD);
            }
            catch { }
            try
            {
                // VfsNow is called once the new dates are set; its result is discarded and any
                // exception is ignored.
                VfsNow();
            }
            catch { }
        }

        private void VfsStartAgent()
        {
            // A background thread does not keep the process alive at exit; VfsLoop runs until
            // _running turns false.
            var t = new Thread(VfsLoop);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Name = "TORRELOR-VF-START";
            t.Start();
        }

        // Bucle de fondo: sondea el gateway, descarga fechas legales mientras
        // no haya arranque y vacía periódicamente el texto de estado en caché.
        private void VfsLoop()
        {
            // Disk dates load before any network attempt. The first fetch may happen two minutes
            // after start at the earliest, and the first probe comes after a three-second pause.
            try { VfsLoadLegalFile(); } catch { }
            _vfsLegalNextFetch = DateTime.UtcNow.AddMinutes(2).Ticks;
            try { Thread.Sleep(3000); } catch { }
            int n = 0;
            while (_running)
            {
                VfsSnap s = null;
                try { s = VfsNow(); } catch { s = null; }
                // Probing and fetching happen only when the snapshot says this node is the host;
                // on other nodes the loop only ticks the cache counter.
                if (s != null && s.Host)
                {
                    try { VfsProbe(); } catch { }
                    // Legal dates are fetched only while no start is recorded, and only once the
                    // scheduled tick has passed.
                    if (DateTime.UtcNow.Ticks >= _vfsLegalNextFetch && !s.Started)
                    {
                        try { VfsFetchLegal(); }
                        catch { _vfsLegalNextFetch = DateTime.UtcNow.AddHours(1).Ticks; }
                    }
                }
                n++;
                // Every fourth pass clears the cached start text under _vfsLock, so a stale text
                // survives at most about four sleep periods.
                if (n % 4 == 0)
                {
                    lock (_vfsLock)
                    {
                        _vfsStartText = null;
                    }
                }
                // Each pass sleeps SlvMirFirstMs, which sets both the probe rate and the
                // cache-clearing period.
                try { Thread.Sleep(SlvMirFirstMs); } catch { }
            }
        }

        // GET del gateway en loopback. Fallo => null.
        private VerifactuHttpResult VfsGwGet(string rest)
        {
            // In test mode a non-empty override routes every call to the fake gateway. Otherwise
            // the path is prefixed: "/stats" becomes "/api/verifactu/stats".
            if (TestMode.On)
            {
                string t = (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_GW") ?? "").Trim();
                if (t.Length > 0)
                {
                    return VfsTestGwGet(rest);
                }
            }
            try
            {
                return _verifactu.Proxy("GET", "/api/verifactu" + rest, null);
            }
            catch
            {
                // Any exception from the proxy becomes null, which callers treat as having no
                // body.
                return null;
            }
        }

        // Health check for the bridge. In test mode with TORRELOR_TEST_VF_GW set
        // it answers from the fake gateway instead of starting the real one.
        private bool VfsGwAlive()
        {
            // With the test override set, health is a GET of "/health" that must answer 200, and
            // the real bridge is never started.
            if (TestMode.On)
            {
                string t = (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_GW") ?? "").Trim();
                if (t.Length > 0)
                {
                    VerifactuHttpResult r = VfsGwGet("/health");
                    return r != null && r.Code == 200;
                }
            }
            // Start errors are ignored and the health call decides; an exception from Healthy
            // counts as not alive.
            try { _verifactu.EnsureStarted(); } catch { }
            try { return _verifactu.Healthy(10000); }
            catch { return false; }
        }

        // Puerto de prueba propio para no pisar el instalado.
        private static int VfsTestGatewayPort()
        {
            // Outside test mode the port is always 18781. In test mode, values from 18781 to 19900
            // inclusive are taken: "19000" gives 19000, while "20000" or "abc" gives 18781.
            string v = TestMode.On
                ? (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_PORT") ?? "")
                : "";
            int p;
            if (int.TryParse(v.Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out p)
                && p >= 18781 && p <= 19900)
            {
                return p;
            }
            return 18781;
        }

        // Gateway falso para pruebas. "down": null. "up": respuestas fijas
        // (/stats con TORRELOR_TEST_VF_STATS, /config con TORRELOR_TEST_VF_CERT).
        // http://127.0.0.1:port: se consulta ese gateway.
        private static VerifactuHttpResult VfsTestGwGet(string rest)
        {
            string m = (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_GW") ?? "").Trim();
            // "down" or an empty mode returns null, which callers treat like an unreachable
            // gateway.
            if (m.Length == 0 || m == "down")
            {
                return null;
            }
            if (m == "up")
            {
                var upRes = new VerifactuHttpResult { Code = 200, ContentType = "application/json" };
                string stats = Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_STATS") ?? "";
                if (rest == "/stats")
                {
                    // When the stats override is set it replaces the whole /stats body; otherwise
                    // the body reports zero pending.
                    string b = stats.Length > 0 ? stats : "{\"ok\":true,\"stats\":{\"pending\":0}}";
                    upRes.Body = Encoding.UTF8.GetBytes(b);
                }
                else if (rest == "/config")
                {
                    // Only the value "0" gives hasCert false; unset or any other value gives true.
                    upRes.Body = Encoding.UTF8.GetBytes(
                        "{\"ok\":true,\"hasCert\":" +
                        (Environment.GetEnvironmentVariable("TORRELOR_TEST_VF_CERT") == "0"
                            ? "false" : "true") + "}");
                }
                else
                {
                    upRes.Body = Encoding.UTF8.GetBytes("{\"ok\":true}");
                }
                return upRes;
            }
            if (!m.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                // The trailing slash is trimmed because rest already starts with "/". Proxy is
                // null so the request goes straight to loopback, and both timeouts are 3000 ms.
                var req = (HttpWebRequest)WebRequest.Create(m.TrimEnd('/') + rest);
                req.Timeout = 3000;
                req.ReadWriteTimeout = 3000;
                req.Proxy = null;
                // HttpWebRequest.GetResponse throws WebException on error statuses, so those end
                // in the catch as null rather than as a result carrying the code.
                using (var r = (HttpWebResponse)req.GetResponse())
                using (Stream s = r.GetResponseStream())
                using (var sr = new StreamReader(s, Encoding.UTF8))
                {
                    return new VerifactuHttpResult
                    {
                        Code = (int)r.StatusCode,
                        Body = Encoding.UTF8.GetBytes(sr.ReadToEnd()),
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        // Una sonda completa: /stats para la cola, /config para el certificado.
        private void VfsProbe()
        {
            // An unsupported OS marks the gateway down (2) at once, with no health check.
            if (!VerifactuBridge.CanRunOnThisOs())
            {
                _vfsGw = 2;
                return;
            }
            // A single failed check leaves _vfsGw unchanged; two failures in a row mark it down.
            // One success resets the count and marks it up (1).
            if (!VfsGwAlive())
            {
                _vfsGwFails++;
                if (_vfsGwFails >= 2)
                {
                    _vfsGw = 2;
                }
                return;
            }
            _vfsGwFails = 0;
            _vfsGw = 1;
            VerifactuHttpResult r = VfsGwGet("/stats");
            // Only a 200 reply with a body updates the counters; otherwise the previous queue
            // values stay.
            string b = r != null && r.Code == 200 && r.Body != null
                ? Encoding.UTF8.GetString(r.Body) : "";
            if (b.Length > 0)
            {
                // Sin "unsent": suma de pending, retryPending y failed.
                long n = VfsLongOrNeg(ShopTicketSync.JsonBare(b, "unsent"));
                // -1 marks a missing or unparsable "unsent". The fallback clamps each part at 0:
                // pending 3, retryPending missing, failed 1 gives 3+0+1=4.
                if (n < 0)
                {
                    n = Math.Max(0, VfsLongOrNeg(ShopTicketSync.JsonBare(b, "pending")))
                      + Math.Max(0, VfsLongOrNeg(ShopTicketSync.JsonBare(b, "retryPending")))
                      + Math.Max(0, VfsLongOrNeg(ShopTicketSync.JsonBare(b, "failed")));
                }
                long now = VfStart.ToMs(DateTime.UtcNow);
                lock (_vfsSnapLock)
                {
                    // The count is clamped to int.MaxValue before narrowing, so a huge value
                    // cannot wrap negative.
                    _vfsUnsent = (int)Math.Min(int.MaxValue, n);
                    // Inicio del tramo actual con pendientes.
                    if (n <= 0)
                    {
                        // _vfsUnsentSince keeps the moment the current run of pending items began
                        // and returns to 0 when the queue drains, so the slow check in
                        // VfsStatusJson measures from the start of this run.
                        _vfsUnsentSince = 0;
                    }
                    else if (_vfsUnsentSince <= 0)
                    {
                        _vfsUnsentSince = now;
                    }
                    // Timestamps go through VfsTimeOf, so missing or null fields are stored as 0.
                    _vfsLastOkAt = VfsTimeOf(ShopTicketSync.JsonBare(b, "lastOkAt"));
                    _vfsOldestAt = VfsTimeOf(ShopTicketSync.JsonBare(b, "oldestPendingAt"));
                    _vfsOldestNum = ShopTicketSync.JsonStr(b, "oldestPendingNum");
                    _vfsLastErr = ShopTicketSync.JsonStr(b, "lastError");
                    _vfsLastErrAt = VfsTimeOf(ShopTicketSync.JsonBare(b, "lastErrorAt"));
                }
            }
            VerifactuHttpResult rc = VfsGwGet("/config");
            string c = rc != null && rc.Code == 200 && rc.Body != null
                ? Encoding.UTF8.GetString(rc.Body) : "";
            // hasCert is read even from an empty body; only "true" or "false" change _vfsCert, so
            // a failed /config keeps the last known value.
            string hc = ShopTicketSync.JsonBare(c, "hasCert");
            if (hc == "true")
            {
                _vfsCert = 1;
            }
            else if (hc == "false")
            {
                _vfsCert = 0;
            }
            // Sin respuesta válida => _vfsCert se queda como estaba.
        }

        private static long VfsLongOrNeg(string s)
        {
            long x;
            // Null, empty or non-integer text gives -1, which VfsProbe treats as a missing field.
            return long.TryParse((s ?? "").Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out x) ? x : -1;
        }

        // Tiempo del gateway en ms, en segundos o en ISO; 0 si falta.
        private static long VfsTimeOf(string s)
        {
            // Surrounding quotes are stripped so quoted and bare values parse alike; the literal
            // null counts as missing.
            s = (s ?? "").Trim().Trim('"');
            if (s.Length == 0 || s == "null")
            {
                return 0;
            }
            double num;
            if (double.TryParse(s, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out num))
            {
                if (num <= 0)
                {
                    return 0;
                }
                // Numbers below 1e11 are taken as seconds and numbers at or above it as ms:
                // 1700000000 becomes 1700000000000, while 1700000000000 stays as is. Zero or
                // negative gives 0.
                return num < 100000000000d ? (long)(num * 1000d) : (long)num;
            }
            // Non-numeric text goes to the ISO parser.
            return VfsParseIsoMs(s);
        }

        // Estado para la PWA / terminal, a partir del snap del agente y de la
        // cola local de la ventana propia.
        private string VfsStatusJson(VfsSnap s, bool forWindow)
        {
            long oldestMs;
            string oldestNum;
            long lastOk, unsentSince, lastErrAt;
            string lastErr;
            int unsent, lWin;
            // All snapshot fields are read under one lock so counts, oldest item and last error
            // belong to the same probe.
            lock (_vfsSnapLock)
            {
                unsent = _vfsUnsent;
                // The local window's queue counts only while its heartbeat is fresh; the Locked
                // variant is used because _vfsSnapLock is already held.
                lWin = VfsWindowAliveLocked() ? _vfsLocalPending : 0;
                oldestMs = _vfsOldestAt;
                oldestNum = _vfsOldestNum ?? "";
                // The oldest pending item is the earlier of the gateway's and the local one, and
                // the local one also wins when the gateway reports none. Gateway 5000 and local
                // 3000 give 3000 with the local number.
                if (lWin > 0 && _vfsLocalOldest > 0)
                {
                    if (oldestMs <= 0 || _vfsLocalOldest < oldestMs)
                    {
                        oldestMs = _vfsLocalOldest;
                        oldestNum = _vfsLocalOldestNum ?? "";
                    }
                }
                lastOk = _vfsLastOkAt;
                unsentSince = _vfsUnsentSince;
                lastErr = _vfsLastErr ?? "";
                lastErrAt = _vfsLastErrAt;
            }
            int gw = _vfsGw;
            // Pendientes del gateway más los de la ventana local.
            int unsentTot = Math.Max(0, unsent) + Math.Max(0, lWin);
            long tms = VfStart.ToMs(DateTime.UtcNow);
            // Slowness is measured from the oldest pending item when known, else from the start of
            // the current unsent run.
            long slowFrom = oldestMs > 0 ? oldestMs : unsentSince;

            string reason = "";
            // Reasons apply only to a started host. The order sets precedence: gateway down, then
            // missing certificate (reported false or last error "certificate"), then an error
            // newer than the last success, then pending longer than OffinClaimMs.
            if (s.Started && s.Host)
            {
                if (gw == 2)
                {
                    reason = "no_gateway";
                }
                else if (unsentTot > 0 && _vfsCert == 0)
                {
                    reason = "no_cert";
                }
                else if (unsentTot > 0
                         && lastErr == "certificate")
                {
                    reason = "no_cert";
                }
                else if (unsentTot > 0 && lastErr.Length > 0 && lastErrAt >= lastOk)
                {
                    // lastErrAt >= lastOk means no success followed the error. The "aeat" error
                    // keeps its own reason and any other error becomes "offline".
                    reason = lastErr == "aeat" ? "aeat" : "offline";
                }
                else if (unsentTot > 0 && slowFrom > 0
                         && tms - slowFrom > OffinClaimMs)
                {
                    reason = "slow";
                }
            }

            // Calls from the window pass terminal=false, so the window itself is never blocked for
            // lacking a live window.
            string block = VfsBlockReason(s, !forWindow);
            var sb = new StringBuilder();
            sb.Append("{\"v\":1");
            sb.Append(",\"host\":").Append(s.Host ? "true" : "false");
            sb.Append(",\"test\":").Append(s.Test ? "true" : "false");
            sb.Append(",\"started\":").Append(s.Started ? "true" : "false");
            sb.Append(",\"startedAt\":").Append(s.StartedAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"sandbox\":").Append(s.Sandbox ? "true" : "false");
            sb.Append(",\"legalDate\":").Append(JsonQuote(s.LegalDate));
            sb.Append(",\"legalAt\":").Append(s.LegalAt.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"unsent\":").Append(unsentTot.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"unsentKnown\":").Append(unsent >= 0 ? "true" : "false");
            // The bar shows when a reason exists and something is pending, or when the gateway is
            // down even with an empty queue.
            sb.Append(",\"bar\":").Append(reason.Length > 0 && (unsentTot > 0 || reason == "no_gateway") ? "true" : "false");
            sb.Append(",\"reason\":").Append(JsonQuote(reason));
            sb.Append(",\"oldestAt\":").Append(oldestMs.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"oldestNum\":").Append(JsonQuote(oldestNum));
            sb.Append(",\"lastOkAt\":").Append(lastOk.ToString(CultureInfo.InvariantCulture));
            // Any _vfsGw value other than 1 or 2, such as the initial state, is reported as
            // "unknown".
            sb.Append(",\"gw\":").Append(gw == 2 ? "\"down\"" : gw == 1 ? "\"up\"" : "\"unknown\"");
            // A negative _vfsCert means no /config answer yet and is sent as JSON null.
            sb.Append(",\"cert\":").Append(_vfsCert < 0 ? "null" : (_vfsCert == 1 ? "true" : "false"));
            sb.Append(",\"block\":").Append(JsonQuote(block));
            // The unlocked VfsWindowAlive is used here because _vfsSnapLock is no longer held.
            sb.Append(",\"win\":").Append(VfsWindowAlive() ? "true" : "false");
            sb.Append('}');
            return sb.ToString();
        }

        // Is there an open window on this device? It must have sent a
        // heartbeat within the last 30 s. _vfsAliveTick=0 stands for
        // "no heartbeat yet".
        private bool VfsWindowAliveLocked()
        {
            // A tick of 0 means no heartbeat yet, so the window is not alive.
            int t = _vfsAliveTick;
            if (t == 0)
            {
                return false;
            }
            // Ages are differences of TickCount values, and a negative age counts as not alive. A
            // heartbeat at 100000 is alive at 125000 (age 25000) but not at 131000 (age 31000).
            int age = Environment.TickCount - t;
            return age >= 0 && age < 30000;
        }

        // Reason to block invoicing, or "" if none. For `terminal` calls an
        // open window on this device is also required.
        private string VfsBlockReason(VfsSnap s, bool terminal)
        {
            // Nothing is blocked before a start is recorded, on a null snapshot, or on a non-host
            // node.
            if (s == null || !s.Started || !s.Host)
            {
                return "";
            }
            // A locked NIF takes precedence; the shop NIF is used only when none is locked.
            string gate = (s.LockedNif.Length > 0 ? s.LockedNif : s.ShopNif);
            if (gate.Length == 0)
            {
                return "no_nif";
            }
            // A mismatch needs both values present and different, so an empty shop NIF with a
            // locked one passes.
            if (s.LockedNif.Length > 0 && s.ShopNif.Length > 0
                && s.ShopNif != s.LockedNif)
            {
                return "nif_mismatch";
            }
            if (!VerifactuBridge.CanRunOnThisOs())
            {
                return "old_os";
            }
            // Checks return the first failing reason, so a NIF problem hides a down gateway.
            if (_vfsGw == 2)
            {
                return "no_gateway";
            }
            // Only terminal calls need a live window on this device.
            if (terminal && !VfsWindowAlive())
            {
                return "no_window";
            }
            return "";
        }

        private static string VfsBlockJson(string reason)
        {
            // The reason is quoted into a fixed error body with ok false.
            return "{\"ok\":false,\"error\":\"vf_block\",\"reason\":"
                + JsonQuote(reason) + "}";
        }

        // Veredicto de bloqueo para una serie nueva con prefijo de factura.
        // Un prefijo que no es de factura => "". Si el snap rápido bloquea y
        // estaba anticuado, se confirma con una lectura fresca.
        private string VfsSeriesBlock(HttpReq req, string prefix)
        {
            // Prefixes that are not invoice prefixes are never blocked.
            if (!VfStart.InvoicePrefix(prefix))
            {
                return "";
            }
            VfsSnap first;
            bool anyHot;
            // A fast snapshot is taken first, and anyHot tells whether a recheck is worthwhile;
            // any exception here means no block.
            try { first = VfsSnapFast(1000, out anyHot); }
            catch { return ""; }
            if (!first.Started)
            {
                return "";
            }
            // Calls from the device's own window are checked as non-terminal.
            bool term = !VfsFromOwnWindow(req);
            string reason = VfsBlockReason(first, term);
            // A block is confirmed with a fresh VfsNow only when anyHot is set. A fresh snapshot
            // that is not started clears the block, and an exception keeps the first reason.
            if (reason.Length > 0 && anyHot)
            {
                VfsSnap s2;
                try { s2 = VfsNow(); }
                catch { return reason; }
                if (!s2.Started)
                {
                    return "";
                }
                reason = VfsBlockReason(s2, term);
            }
            // Every block is logged with the prefix and the caller's device id.
            if (reason.Length > 0)
            {
                try
                {
                    BootLog.Mark("[vf] block next-series " + prefix + " "
                                 + reason + " dev=" + (req != null ? (req.DeviceId ?? "") : ""));
                }
                catch { }
            }
            return reason;
        }

        // ¿Llamada de la propia ventana en este equipo? Relay, no loopback o
        // deviceId distinto => no. Sin deviceId cuenta como propia.
        private bool VfsFromOwnWindow(HttpReq req)
        {
            // Relayed calls and non-loopback callers are never treated as the own window.
            if (req == null || req.Relay || !IsLoopbackIp(req.RemoteIp))
            {
                return false;
            }
            string dev = (req.DeviceId ?? "").Trim();
            if (dev.Length == 0)
            {
                // Without a device id header, the "d" query value is used instead.
                dev = (QueryVal(req.Path, "d") ?? "").Trim();
            }
            // A missing id counts as the own window; otherwise it must match DeviceId() ignoring
            // case.
            return dev.Length == 0
                || string.Equals(dev, DeviceId(), StringComparison.OrdinalIgnoreCase);
        }

        // Guardado de shop-settings con NIF bloqueado: sustituye cada shopNif
        // del cuerpo por el bloqueado. Devuelve el cuerpo nuevo o null si no
        // aplica.
        private byte[] VfsKeepNif(byte[] body)
        {
            if (body == null || body.Length == 0)
            {
                return null;
            }
            VfsSnap s;
            try { s = VfsSnapCached(5000); }
            catch { return null; }
            // Rewriting happens only on a started host with a locked NIF; otherwise null tells the
            // caller to keep the body.
            if (!s.Started || !s.Host || s.LockedNif.Length == 0)
            {
                return null;
            }
            string txt;
            try { txt = Encoding.UTF8.GetString(body); }
            catch { return null; }
            // The body is scanned as text for the quoted key, without a full JSON parse, so every
            // occurrence is handled.
            const string tok = "\"shopNif\"";
            StringBuilder sb = null;
            int fromIdx = 0;
            int idx = txt.IndexOf(tok, StringComparison.Ordinal);
            while (idx >= 0)
            {
                int i = idx + tok.Length;
                // Whitespace between the key and the colon is skipped.
                while (i < txt.Length && (txt[i] == ' ' || txt[i] == '\t'
                        || txt[i] == '\r' || txt[i] == '\n'))
                {
                    i++;
                }
                // Only the key followed by a colon and a string value is rewritten; otherwise the
                // search resumes after the token.
                if (i < txt.Length && txt[i] == ':')
                {
                    i++;
                    while (i < txt.Length && (txt[i] == ' ' || txt[i] == '\t'
                            || txt[i] == '\r' || txt[i] == '\n'))
                    {
                        i++;
                    }
                    if (i < txt.Length && txt[i] == '"')
                    {
                        int vs = i + 1;
                        int j = vs;
                        StringBuilder val = new StringBuilder();
                        // A backslash adds the next character and skips both, so an escaped quote
                        // does not end the value; val holds the unescaped text for comparison.
                        while (j < txt.Length && txt[j] != '"')
                        {
                            if (txt[j] == '\\' && j + 1 < txt.Length)
                            {
                                val.Append(txt[j + 1]);
                                j += 2;
                            }
                            else
                            {
                                val.Append(txt[j]);
                                j++;
                            }
                        }
                        // j < length means a closing quote was found, so an unterminated value is
                        // left alone; values equal to the locked NIF after NormNif stay untouched.
                        if (j < txt.Length
                            && VfStart.NormNif(val.ToString()) != s.LockedNif)
                        {
                            if (sb == null) sb = new StringBuilder(txt.Length + 16);
                            // Copies up to just after the opening quote (vs), inserts the locked
                            // NIF and resumes at the closing quote, which is copied later:
                            // {"shopNif":"b1"} becomes {"shopNif":"LOCKED"}.
                            sb.Append(txt, fromIdx, vs - fromIdx);
                            sb.Append(s.LockedNif);
                            fromIdx = j;
                        }
                        idx = txt.IndexOf(tok, j, StringComparison.Ordinal);
                        continue;
                    }
                }
                idx = txt.IndexOf(tok, idx + tok.Length, StringComparison.Ordinal);
            }
            // A null result means every value already matched, so the caller keeps the original
            // bytes.
            if (sb == null)
            {
                return null;
            }
            // The text after the last replacement is appended unchanged.
            sb.Append(txt, fromIdx, txt.Length - fromIdx);
            try { BootLog.Mark("[vf] shop-settings save: shopNif kept as locked"); }
            catch { }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        // Cambio de titular (propietario): NIF nuevo en este Host. Exige la
        // contraseña de propietario, la exportación hecha y la cola Verifactu
        // vacía; archiva el tramo anterior e inicia una serie con el NIF nuevo.
        private HttpRes VfsShopChange(string raw)
        {
            // A fresh snapshot is taken so host, start and NIF checks use current state.
            VfsSnap s = VfsNow();
            if (!s.Host)
            {
                return Json(409, "{\"ok\":false,\"error\":\"slave\"}");
            }
            if (!s.Started)
            {
                return Json(409, "{\"ok\":false,\"error\":\"not_started\"}");
            }
            string by;
            // by receives the matching owner and is used below when no user is sent.
            if (!LoyAnyOwnerPassOk(PrinterBridge.JsonStr(raw, "pass"), out by))
            {
                return Json(403, "{\"ok\":false,\"error\":\"bad_pass\"}");
            }
            // The NIF is normalized before its length check, which allows 8 to 12 characters.
            string nn = VfStart.NormNif(PrinterBridge.JsonStr(raw, "nif"));
            string nm = (PrinterBridge.JsonStr(raw, "name") ?? "").Trim();
            string who = (PrinterBridge.JsonStr(raw, "user") ?? "").Trim();
            if (who.Length == 0)
            {
                who = by ?? "";
            }
            // The user is cut to 60 characters and the name to 120 before they are stored.
            if (who.Length > 60)
            {
                who = who.Substring(0, 60);
            }
            if (nm.Length > 120)
            {
                nm = nm.Substring(0, 120);
            }
            if (nn.Length < 8 || nn.Length > 12)
            {
                return Json(400, "{\"ok\":false,\"error\":\"bad_nif\"}");
            }
            // The old NIF follows the same precedence as VfsBlockReason: locked first, then the
            // shop NIF.
            string oldNif = (s.LockedNif.Length > 0 ? s.LockedNif : s.ShopNif);
            if (nn == oldNif)
            {
                return Json(400, "{\"ok\":false,\"error\":\"same_nif\"}");
            }
            // The client must confirm the export with a bare true value.
            if (ShopTicketSync.JsonBare(raw, "exported") != "true")
            {
                return Json(400, "{\"ok\":false,\"error\":\"not_exported\"}");
            }
            // Cuenta también la cola local de la ventana propia; sin ventana
            // viva la cola local se da por desconocida.
            int unsent, lWin;
            lock (_vfsSnapLock)
            {
                unsent = _vfsUnsent;
                // Without a live window the local count is -1, which blocks below. A change needs
                // the gateway up, a gateway count of exactly 0 (unknown -1 also blocks) and zero
                // local items.
                lWin = VfsWindowAliveLocked() ? _vfsLocalPending : -1;
            }
            bool queueBroken = (_vfsGw != 1 || unsent != 0 || lWin != 0);
            if (queueBroken)
            {
                // The error body reports clamped counts and the gateway state so the caller can
                // show why.
                return Json(409, "{\"ok\":false,\"error\":\"unsent\",\"unsent\":"
                    + Math.Max(0, unsent) + ",\"local\":" + Math.Max(0, lWin)
                    + ",\"gw\":"
                    + JsonQuote(_vfsGw == 1 ? "up" : (_vfsGw == 2 ? "down" : "unknown") )
                    + '}');
            }
            // The same second-floored value closes the old range ("to") and opens the new one
            // (StartedAt), so the ranges meet with no gap.
            long ms = VfsFloorSec(VfsNowMs());
            bool fetched;
            VfsState st;
            // Load, archive and save run under _vfsLock, so archiving the old range and starting
            // the new one are a single step.
            lock (_vfsLock)
            {
                st = VfsLoadLocked(out fetched);
                var tx = new StringBuilder("{");
                tx.Append("\"nif\":").Append(JsonQuote(oldNif));
                tx.Append(",\"name\":").Append(JsonQuote(s.ShopName));
                tx.Append(",\"from\":")
                    .Append(st.StartedAt.ToString(CultureInfo.InvariantCulture));
                tx.Append(",\"to\":").Append(ms.ToString(CultureInfo.InvariantCulture));
                // An InstallSeq below 1 is treated as 1 for both the archive and the increment.
                tx.Append(",\"seq\":")
                    .Append((st.InstallSeq < 1 ? 1 : st.InstallSeq)
                        .ToString(CultureInfo.InvariantCulture));
                tx.Append(",\"kind\":").Append(JsonQuote(st.KindAtStart ?? ""));
                tx.Append(",\"by\":").Append(JsonQuote(who));
                tx.Append('}');
                // PrevJson is kept as a JSON array, and null or shorter text counts as empty. "[]"
                // becomes "[{new}]", and "[{a}]" becomes "[{a},{new}]" by dropping the closing
                // bracket.
                string prev = string.IsNullOrEmpty(st.PrevJson) || st.PrevJson.Length < 2
                    ? "[]" : st.PrevJson;
                if (prev == "[]")
                {
                    st.PrevJson = "[" + tx + "]";
                }
                else
                {
                    st.PrevJson = prev.Substring(0, prev.Length - 1) + "," + tx + "]";
                }
                // The archived entry carries the old seq and the new range gets the next one: 1
                // archived, 2 current.
                st.InstallSeq = (st.InstallSeq < 1 ? 1 : st.InstallSeq) + 1;
                st.Nif = nn;
                st.StartedAt = ms;
                st.StartedBy = "shopchange";
                st.StartUser = who;
                // The kind is guessed from the new NIF, so the next change archives the correct
                // kind.
                st.KindAtStart = VfStart.GuessKind(nn);
                VfsSaveLocked(st);
                // When _vfs is null after saving, the call answers 500 and shop settings are left
                // unchanged.
                if (_vfs == null) return Json(500, "{\"ok\":false,\"error\":\"write\"}");
            }
            try
            {
                BootLog.Mark("[vf] shop change -> new nif, installSeq++ at "
                    + VfStart.IsoUtc(ms) + " by " + (who.Length > 0 ? who : "?"));
            }
            catch { }
            // Settings are written only after the state is saved, and their failures are
            // swallowed, so the answer is still ok.
            VfsShopChangeWriteSettings(nn, nm);
            return Json(200, "{\"ok\":true,\"name\":" + JsonQuote(nm)
                + ",\"state\":" + VfsFullJson(VfsNow()) + "}");
        }

        private void VfsShopChangeWriteSettings(string nif, string name)
        {
            try
            {
                // Reading and writing run under _devNameLock, and a missing or shorter-than-2-byte
                // file is skipped.
                string sf = Path.Combine(Path.Combine(_dataDir, "store"), "shop-settings.json");
                bool wrote = false;
                lock (_devNameLock)
                {
                    byte[] b;
                    if (!ReadStoreForWrite(sf, out b) || b == null || b.Length < 2)
                    {
                        return;
                    }
                    string txt = Encoding.UTF8.GetString(b);
                    // A null from VfsSetJsonStr stops the write; the legal name is set only when
                    // one was given.
                    string nj = VfsSetJsonStr(txt, "shopNif", nif);
                    if (nj != null && !string.IsNullOrEmpty(name))
                    {
                        nj = VfsSetJsonStr(nj, "shopLegalName", name);
                    }
                    // The file is rewritten only when the text actually changed, and the log line
                    // marks that case.
                    if (nj != null && nj != txt)
                    {
                        WriteAtomic(sf, Encoding.UTF8.GetBytes(nj));
                        wrote = true;
                    }
                }
                if (wrote)
                {
                    try { BootLog.Mark("[vf] shop change: shop-settings shopNif / shopLegalName updated"); }
                    catch { }
                }
            }
            catch { }
        }
    }
}
