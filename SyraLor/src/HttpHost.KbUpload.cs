/*
 * Uploads locally logged events to a remote service in signed batches once the shop owner has
 * consented, and supplies the helpers that tag, de-duplicate and enrich those events before they
 * are logged. KbUpTick is the scheduler: it returns how many milliseconds to wait before the next
 * call, checks host role, network, consent and cashier activity, then calls KbUpOnce up to 50
 * times. KbUpOnce picks the rotated or current outbox file by a hash of its first line and resumes
 * from a saved byte offset. It turns up to 200 lines into rows with KbUpRow, posts them through
 * KbUpPost and saves the cursor only after a successful post. Backoff state (_kbUpFails,
 * _kbUpNextTry, _kbUpErr) is shared between the tick, KbUpBackoff and the status JSON served by
 * KbUpHandle.
 */
using System;
using System.Text;
using System.Linq;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using System.ServiceProcess;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // Background upload: runs only on the host, only after the owner has agreed,
        // and yields whenever the cashier has been active recently.
        private int KbUpTick(bool force)
        {
            // The config is read once here; the loop re-reads it before every batch so a
            // switch-off stops uploading between batches, while each batch still carries this
            // snapshot's AgreedAt.
            KbUpCfg cfg = KbUpGetCfg();
            // When this is not the host or network use is not allowed, poll again in a minute
            // without touching the backoff counters.
            if (!YsIsHost() || !KbUpNetAllowed())
            {
                return 60000;
            }
            // Off with the withdrawal already delivered means nothing to do; off with OffSent
            // false falls through so the withdrawal notice gets posted.
            if (!cfg.On && cfg.OffSent)
            {
                return 60000;
            }
            long now = DateTime.UtcNow.Ticks;
            // force skips the backoff window. Otherwise the remaining wait is converted from
            // 100-ns ticks to ms by dividing by 10000 and clamped to 1–60 s, e.g. 250000000 ticks
            // left gives 25000 ms.
            if (!force && now < _kbUpNextTry)
            {
                return (int)Math.Min(60000L, Math.Max(1000L, (_kbUpNextTry - now) / 10000L));
            }
            // No network interface counts as a failure, so repeated outages lengthen the backoff.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                _kbUpErr = "net";
                return KbUpBackoff();
            }
            // Unless forced, the cashier must have been quiet for at least the threshold; the same
            // check is repeated before every batch in the loop below.
            if (!force && CashierQuietTicks() < 150000000L)
            {
                return 5000;
            }
            string machine, key;
            // Missing credentials also go through the backoff, so they are retried with growing
            // delays rather than every minute.
            if (!KbUpCreds(out machine, out key))
            {
                return KbUpBackoff();
            }
            // TryEnter rather than Enter means that a second tick, such as a forced up-run
            // arriving during a background run, returns at once instead of blocking, so only one
            // run uploads at a time. The matching Exit is in the finally block.
            if (!Monitor.TryEnter(_kbUpRunGate))
            {
                return 5000;
            }
            try
            {
                // Consent was withdrawn but the server has not been told yet, so only the
                // withdrawal is posted and no data is sent.
                if (!cfg.On)
                {
                    return KbUpSendOff(cfg, machine, key);
                }
                // At most 50 batches of up to 200 lines (10000 lines) per tick; after that the
                // tick returns 5000 and the next call continues from the saved cursor.
                for (int round = 0; round < 50; round++)
                {
                    if (!KbUpGetCfg().On)
                    {
                        return 1000;
                    }
                    if (!force && CashierQuietTicks() < 150000000L)
                    {
                        return 5000;
                    }
                    string result = KbUpOnce(cfg, machine, key);
                    // "none" means both files are drained: the pending flag, error and fail count
                    // are cleared, and the two other upload ticks run with their exceptions
                    // swallowed so they cannot change this schedule.
                    if (result == "none")
                    {
                        _kbUpLeft = false;
                        _kbUpErr = "";
                        _kbUpFails = 0;
                        try
                        {
                            YunFixUpTick(cfg, machine, key);
                        }
                        catch
                        {
                        }
                        try
                        {
                            ShotAiUpTick(cfg, machine, key);
                        }
                        catch
                        {
                        }
                        return 60000;
                    }
                    // Every other result (net, disk, key, consent, rate) becomes the visible
                    // lastErr and sets a new backoff deadline; the cursor was not advanced, so the
                    // same batch is retried.
                    if (result != "ok")
                    {
                        _kbUpErr = result;
                        return KbUpBackoff();
                    }
                    // A successful batch resets the fail counter, so the next failure starts again
                    // at a one-minute wait.
                    _kbUpErr = "";
                    _kbUpFails = 0;
                    // Normal runs pause 3 s between batches; a forced run sends its batches back
                    // to back.
                    if (!force)
                    {
                        try
                        {
                            Thread.Sleep(3000);
                        }
                        catch
                        {
                        }
                    }
                }
                return 5000;
            }
            finally
            {
                Monitor.Exit(_kbUpRunGate);
            }
        }

        /// <summary>
        /// Exponential backoff: the wait is 60 s shifted left by the fail count capped at 5, and
        /// the counter is increased after the shift is taken, so the first failure waits 1 min,
        /// then 2, 4, 8, 16, and from the sixth on 30 min because of the cap. Only up to 60 s is
        /// returned; the deadline check in KbUpTick keeps later calls waiting until _kbUpNextTry.
        /// </summary>
        private int KbUpBackoff()
        {
            int shift = Math.Min(_kbUpFails, 5);
            _kbUpFails++;
            // Example: with _kbUpFails 3 the wait is 60000 << 3 = 480000 ms (8 min); with 5 it is
            // 1920000, which is clamped to 1800000.
            long waitMs = Math.Min(1800000L, 60000L << shift);
            _kbUpNextTry = DateTime.UtcNow.Ticks + waitMs * 10000L;
            return (int)Math.Min(60000L, waitMs);
        }

        /// <summary>
        /// Posts consent=false and ignores the response body. Only a 200 reply stores OffSent=true,
        /// which stops the notice being resent; any other status backs off and the next tick tries
        /// again.
        /// </summary>
        private int KbUpSendOff(KbUpCfg c, string machine, string key)
        {
            int status;
            KbUpPost("/up/consent", "{\"consent\":false}", machine, key, out status);
            if (status != 200)
            {
                _kbUpErr = "net";
                return KbUpBackoff();
            }
            // A new config object keeps the agreement and off timestamps and changes only On and
            // OffSent.
            KbUpCfg next = new KbUpCfg();
            next.On = false;
            next.AgreedAt = c.AgreedAt;
            next.AgreedBy = c.AgreedBy;
            next.OffAt = c.OffAt;
            next.OffSent = true;
            KbUpSaveCfg(next);
            return 60000;
        }

        /// <summary>
        /// Reads the upload cursor from its JSON file. A missing, unreadable or malformed file
        /// silently yields a fresh KbUpPos, which KbUpOnce treats as a head mismatch and so
        /// restarts at offset 0.
        /// </summary>
        private KbUpPos KbUpLoadPos()
        {
            KbUpPos pos = new KbUpPos();
            try
            {
                string file = KbUpCursorFile();
                if (File.Exists(file))
                {
                    Dictionary<string, object> map = MiniJson.Parse(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                    if (map != null)
                    {
                        pos.Head = MiniJson.Str(map, "head");
                        pos.Off = MiniJson.Long(map, "off");
                        pos.Lines = MiniJson.Long(map, "lines");
                        pos.Sent = MiniJson.Long(map, "sent");
                    }
                }
            }
            catch
            {
            }
            return pos;
        }

        /// <summary>
        /// Persists the cursor with a timestamp. When the write fails, KbUpOnce reports "disk" and
        /// the next run reloads the old cursor and resends that batch; KbUpRow's content-derived
        /// ids make the repeated rows identical.
        /// </summary>
        private bool KbUpSavePos(KbUpPos p)
        {
            Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.Ordinal);
            map["head"] = p.Head;
            map["off"] = p.Off;
            map["lines"] = p.Lines;
            map["sent"] = p.Sent;
            map["at"] = KbNowIso();
            return WriteAtomicOk(KbUpCursorFile(), Encoding.UTF8.GetBytes(KbJson(map)), false);
        }

        // Identifies a file by a short hash of its first line.
        private static string KbUpHead(string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return "";
                }
                // The file is opened with read, write and delete sharing so the writer can keep
                // appending and the file can be rotated while it is open.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Only the first 4096 bytes are examined. If no newline appears in them,
                    // because the first line is longer or the file is still empty, the result is
                    // "" and the file counts as absent.
                    byte[] buf = new byte[4096];
                    int read = fs.Read(buf, 0, buf.Length);
                    int nl = Array.IndexOf<byte>(buf, (byte)10, 0, Math.Max(0, read));
                    // nl <= 0 covers both "no newline" (-1) and an empty first line (0).
                    if (nl <= 0)
                    {
                        return "";
                    }
                    using (SHA1 sha = SHA1.Create())
                    {
                        // Only the bytes before the first newline are hashed, and 8 hash bytes
                        // give a 16-hex-char id. Because a file keeps its first line when the
                        // outbox is renamed to outbox.1, the cursor follows the file across
                        // rotation.
                        byte[] hash = sha.ComputeHash(buf, 0, nl);
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < 8; i++)
                        {
                            sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                        }
                        return sb.ToString();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sends one batch and returns "none", "ok" or an error code. File choice and reading
        /// happen under _kbFileLock, which KbEidDup also takes around its appends; the network post
        /// happens after the lock is released.
        /// </summary>
        private string KbUpOnce(KbUpCfg c, string machine, string key)
        {
            string rotatedFile = Path.Combine(KbDir(), "outbox.1.jsonl");
            string outboxFile = KbOutboxFile();
            List<string> lines = new List<string>();
            KbUpPos pos = KbUpLoadPos();
            string file;
            long nextOff;
            bool atEnd = false;
            lock (_kbFileLock)
            {
                string rotatedHead = KbUpHead(rotatedFile);
                string outboxHead = KbUpHead(outboxFile);
                // The current outbox is checked first: a cursor whose head matches it continues
                // there, otherwise a match with the rotated file continues in that file.
                if (pos.Head.Length > 0 && pos.Head == outboxHead)
                {
                    file = outboxFile;
                }
                else if (pos.Head.Length > 0 && pos.Head == rotatedHead)
                {
                    file = rotatedFile;
                }
                else
                {
                    // With no match the rotated file is preferred because it holds older lines;
                    // the cursor takes the chosen file's head and starts at 0. When neither file
                    // has a head, file is null and "none" is returned.
                    file = rotatedHead.Length > 0 ? rotatedFile : outboxHead.Length > 0 ? outboxFile : null;
                    pos.Head = file == rotatedFile ? rotatedHead : outboxHead;
                    pos.Off = 0L;
                }
                if (file == null)
                {
                    return "none";
                }
                nextOff = pos.Off;
                try
                {
                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        // A file shorter than the saved offset but with the same first line has
                        // been rewritten, so reading restarts from its beginning.
                        if (pos.Off > fs.Length)
                        {
                            pos.Off = 0L;
                            nextOff = 0L;
                        }
                        fs.Seek(pos.Off, SeekOrigin.Begin);
                        // A single read of up to 256 KiB is made. Only complete newline-terminated
                        // lines are taken, at most 200, so a trailing partial line stays in the
                        // file for a later batch.
                        byte[] buf = new byte[262144];
                        int read = fs.Read(buf, 0, buf.Length);
                        int start = 0;
                        while (lines.Count < 200)
                        {
                            int nl = Array.IndexOf<byte>(buf, (byte)10, start, read - start);
                            if (nl < 0)
                            {
                                break;
                            }
                            lines.Add(Encoding.UTF8.GetString(buf, start, nl - start));
                            start = nl + 1;
                        }
                        // The offset advances by the bytes consumed, newlines included: from
                        // offset 1000, three lines totalling 450 bytes give 1450. atEnd is true
                        // once that reaches the file length.
                        nextOff = pos.Off + start;
                        atEnd = nextOff >= fs.Length;
                    }
                }
                catch
                {
                    return "disk";
                }
                if (lines.Count == 0)
                {
                    // An empty read at the end of the rotated file while an outbox exists moves
                    // the cursor to the outbox at offset 0 and returns "ok", so the loop continues
                    // at once with the current file.
                    if (atEnd && file == rotatedFile && outboxHead.Length > 0)
                    {
                        pos.Head = outboxHead;
                        pos.Off = 0L;
                        KbUpSavePos(pos);
                        return "ok";
                    }
                }
            }
            // Nothing readable in the chosen file (drained, or only a partial line) ends the run
            // for this tick.
            if (lines.Count == 0)
            {
                return "none";
            }
            // Lines that KbUpRow rejects are dropped from the payload but still count as read and
            // are moved past.
            string anon = KbAnonId();
            StringBuilder rows = new StringBuilder();
            int count = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                string row = KbUpRow(lines[i], anon);
                if (row != null)
                {
                    if (count > 0)
                    {
                        rows.Append(',');
                    }
                    rows.Append(row);
                    count++;
                }
            }
            long got = 0L;
            // When every line was dropped, nothing is posted, yet the cursor still advances so
            // those lines are not read again.
            if (count > 0)
            {
                // The payload has the consent flag, the stored agreement time, a fixed version
                // string and the rows array.
                string body = "{\"consent\":true,\"consentAt\":" + JsonQuote(c.AgreedAt) + ",\"ver\":" + JsonQuote("3.9.558.73") + ",\"rows\":[" + rows + "]}";
                int status;
                string resp = KbUpPost("/up/kb", body, machine, key, out status);
                // A 403 is split by its body: text containing "consent" yields "consent", anything
                // else yields "key".
                if (status == 403)
                {
                    return resp != null && resp.IndexOf("consent", StringComparison.Ordinal) >= 0 ? "consent" : "key";
                }
                if (status == 429)
                {
                    return "rate";
                }
                if (status != 200)
                {
                    return "net";
                }
                // The accepted count defaults to the number of rows sent and is replaced by the
                // server's "got" value when the reply carries one.
                got = count;
                try
                {
                    Dictionary<string, object> reply = MiniJson.Parse(resp ?? "") as Dictionary<string, object>;
                    if (reply != null && MiniJson.Get(reply, "got") != null)
                    {
                        got = MiniJson.Long(reply, "got");
                    }
                }
                catch
                {
                }
                // _kbUpLock guards the counters that KbUpStatusJson also reads. The daily counter
                // resets whenever the local date (DateTime.Now, not UTC) changes.
                lock (_kbUpLock)
                {
                    _kbUpSent += got;
                    string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (today != _kbUpTodayDay)
                    {
                        _kbUpTodayDay = today;
                        _kbUpToday = 0;
                    }
                    _kbUpToday += (int)got;
                }
                _kbUpLastAt = KbNowIso();
            }
            // The cursor is advanced only here, after a 200 reply or when there were no rows to
            // send, so every error path leaves the batch to be retried.
            pos.Off = nextOff;
            pos.Lines += lines.Count;
            pos.Sent += got;
            _kbUpLines = pos.Lines;
            // _kbUpLeft stays true while the current file still has bytes past the cursor.
            _kbUpLeft = !atEnd;
            if (!KbUpSavePos(pos))
            {
                return "disk";
            }
            return "ok";
        }

        /// <summary>
        /// Converts one logged line to an upload row. Unparseable JSON, non-objects and kinds
        /// missing from KbUpKinds return null. Only the listed fields with non-empty string values
        /// are copied, so anything else in the event, such as the "by" user code or an "id", is not
        /// uploaded.
        /// </summary>
        private static string KbUpRow(string line, string anon)
        {
            Dictionary<string, object> ev;
            try
            {
                ev = MiniJson.Parse(line) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
            if (ev == null)
            {
                return null;
            }
            string kind = MiniJson.Str(ev, "t");
            if (Array.IndexOf<string>(KbUpKinds, kind) < 0)
            {
                return null;
            }
            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.Ordinal);
            // The row id is a hash of the installation's anon id plus the raw line, so the same
            // line from the same installation always gets the same id.
            row["id"] = KbUpId(anon + "|" + line);
            string[] fields = new string[] { "t", "bc", "name", "zh", "c1", "c2", "ac1", "ac2", "k", "act", "kw", "brand", "src", "at", "ver", "dv", "omin", "omax", "nmin", "nmax", "week", "pack", "wmin", "wmax" };
            for (int i = 0; i < fields.Length; i++)
            {
                string value = MiniJson.Str(ev, fields[i]);
                if (value.Length > 0)
                {
                    row[fields[i]] = value;
                }
            }
            return KbJson(row);
        }

        /// <summary>
        /// Returns the first 12 bytes of SHA-256 as 24 lowercase hex characters.
        /// </summary>
        private static string KbUpId(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 12; i++)
                {
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Signs and posts a JSON body. The signed string joins a fixed prefix, the method, path,
        /// machine, timestamp, nonce and hex SHA-256 of the body, and it travels in headers along
        /// with the machine, timestamp and nonce. On return status is 0 with a null body when the
        /// network is not allowed, signing produced nothing, or no HTTP response arrived; callers
        /// turn that into "net".
        /// </summary>
        private string KbUpPost(string path, string body, string machine, string key, out int status)
        {
            status = 0;
            if (!KbUpNetAllowed())
            {
                return null;
            }
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                string bodyHash;
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(data);
                    StringBuilder sb = new StringBuilder(64);
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                    }
                    bodyHash = sb.ToString();
                }
                string nonce = LicRemoteNonce();
                long ts = LicRemoteTs();
                string sig = LicRemoteSign(key, "ait|POST|" + path + "|" + machine + "|" + ts.ToString(CultureInfo.InvariantCulture) + "|" + nonce + "|" + bodyHash);
                if (sig.Length == 0)
                {
                    return null;
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(KbUpBase() + path);
                request.Method = "POST";
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                // A null Proxy makes the request connect directly; KeepAlive together with a fixed
                // ConnectionGroupName lets these uploads reuse their own pooled connections.
                request.Proxy = null;
                request.KeepAlive = true;
                request.ConnectionGroupName = "torrelor-kb-up";
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                try
                {
                    // Turning off Expect: 100-continue sends the body at once instead of waiting
                    // for an extra server round trip.
                    request.ServicePoint.Expect100Continue = false;
                }
                catch
                {
                }
                request.Headers["X-Torrelor-Machine"] = machine;
                request.Headers["X-Torrelor-Ts"] = ts.ToString(CultureInfo.InvariantCulture);
                request.Headers["X-Torrelor-Nonce"] = nonce;
                request.Headers["X-Torrelor-Sig"] = sig;
                request.ContentType = "application/json; charset=utf-8";
                // ContentLength is the UTF-8 byte count, which differs from the string length for
                // non-ASCII text.
                request.ContentLength = data.Length;
                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(data, 0, data.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    status = (int)response.StatusCode;
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (WebException ex)
            {
                // Non-success HTTP statuses arrive as a WebException; its status and body are
                // returned so callers can tell 403 and 429 apart. Exceptions without a response,
                // such as timeouts, return null with status 0.
                HttpWebResponse errResponse = ex.Response as HttpWebResponse;
                if (errResponse == null)
                {
                    return null;
                }
                try
                {
                    status = (int)errResponse.StatusCode;
                    using (StreamReader reader = new StreamReader(errResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch
                {
                    return null;
                }
                finally
                {
                    try
                    {
                        errResponse.Close();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private string KbDevFile()
        {
            return Path.Combine(KbDir(), "devices.json");
        }

        /// <summary>
        /// One seen event id per line; KbEidDup loads and maintains it.
        /// </summary>
        private string KbEidFile()
        {
            return Path.Combine(KbDir(), "eids.txt");
        }

        /// <summary>
        /// Prefers the request's UserName and falls back to the "u" query parameter; a null request
        /// gives "".
        /// </summary>
        private static string KbReqUser(HttpReq req)
        {
            if (req == null)
            {
                return "";
            }
            if (!string.IsNullOrEmpty(req.UserName))
            {
                return req.UserName.Trim();
            }
            return (QueryVal(req.Path ?? "", "u") ?? "").Trim();
        }

        /// <summary>
        /// Same order as KbReqUser: DeviceId first, then the "d" query parameter.
        /// </summary>
        private static string KbReqDev(HttpReq req)
        {
            if (req == null)
            {
                return "";
            }
            if (!string.IsNullOrEmpty(req.DeviceId))
            {
                return req.DeviceId.Trim();
            }
            return (QueryVal(req.Path ?? "", "d") ?? "").Trim();
        }

        /// <summary>
        /// The "kind" query parameter is honoured only when it is exactly "phone"; otherwise the
        /// request's DeviceKind is used.
        /// </summary>
        private static string KbReqKind(HttpReq req)
        {
            if (req == null)
            {
                return "";
            }
            string kind = (QueryVal(req.Path ?? "", "kind") ?? "").Trim();
            if (kind == "phone")
            {
                return kind;
            }
            return (req.DeviceKind ?? "").Trim();
        }

        // Maps a device id to a short stable tag (host, pc1, phone2, ...).
        private string KbDevTag(HttpReq req)
        {
            // Requests from loopback, or carrying this machine's own device id (checked below),
            // are tagged "host".
            if (req == null || IsLoopbackIp(req.RemoteIp))
            {
                return "host";
            }
            string dev = KbReqDev(req);
            bool phone = string.Equals(KbReqKind(req), "phone", StringComparison.OrdinalIgnoreCase);
            // A device without an id gets a bare "phone" or "pc" that is not stored or numbered.
            if (dev.Length == 0)
            {
                return phone ? "phone" : "pc";
            }
            if (dev == DeviceId())
            {
                return "host";
            }
            lock (_kbDevLock)
            {
                // The stored map is loaded from devices.json once per process; non-string or empty
                // values are skipped, and a load error leaves the map empty.
                if (_kbDevs == null)
                {
                    _kbDevs = new Dictionary<string, string>(StringComparer.Ordinal);
                    try
                    {
                        if (File.Exists(KbDevFile()))
                        {
                            Dictionary<string, object> saved = MiniJson.Parse(File.ReadAllText(KbDevFile(), Encoding.UTF8)) as Dictionary<string, object>;
                            if (saved != null)
                            {
                                foreach (KeyValuePair<string, object> kv in saved)
                                {
                                    string value = kv.Value as string;
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        _kbDevs[kv.Key] = value;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                string tag;
                if (_kbDevs.TryGetValue(dev, out tag))
                {
                    return tag;
                }
                string prefix = phone ? "phone" : "pc";
                // The number is one more than the count of stored tags with the same prefix: with
                // pc1 and pc2 saved, a new PC gets pc3. Phone tags never match the "pc" prefix.
                int n = 1;
                foreach (string existing in _kbDevs.Values)
                {
                    if (existing.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        n++;
                    }
                }
                tag = prefix + n.ToString(CultureInfo.InvariantCulture);
                _kbDevs[dev] = tag;
                // The whole map is rewritten atomically for each new device. Save errors are
                // ignored, in which case the new tag lasts only in memory for this process.
                Dictionary<string, object> toSave = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> kv in _kbDevs)
                {
                    toSave[kv.Key] = kv.Value;
                }
                try
                {
                    Directory.CreateDirectory(KbDir());
                    WriteAtomicOk(KbDevFile(), Encoding.UTF8.GetBytes(KbJson(toSave)), false);
                }
                catch
                {
                }
                return tag;
            }
        }

        /// <summary>
        /// Produces "u" plus 8 hex chars from SHA-256 of the anon id and the trimmed, lower-cased
        /// user, so "Anna " and "anna" map to the same code. An empty user gives "".
        /// </summary>
        private string KbUserCode(string user)
        {
            user = (user ?? "").Trim().ToLowerInvariant();
            if (user.Length == 0)
            {
                return "";
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(KbAnonId() + "|user|" + user));
                StringBuilder sb = new StringBuilder("u");
                for (int i = 0; i < 4; i++)
                {
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Every event gets a device tag. "by" is added only when a user code results, and an
        /// explicit user argument wins over the user taken from the request.
        /// </summary>
        private void KbStamp(Dictionary<string, object> ev, HttpReq req, string user)
        {
            ev["dv"] = KbDevTag(req);
            string code = KbUserCode(user != null && user.Length > 0 ? user : KbReqUser(req));
            if (code.Length > 0)
            {
                ev["by"] = code;
            }
        }

        /// <summary>
        /// Returns true when the event id was seen before and otherwise records it. An empty id is
        /// never a duplicate. The set is loaded lazily from the file and paired with a FIFO queue
        /// so only the 60000 newest ids are kept; it shares _kbDevLock with KbDevTag.
        /// </summary>
        private bool KbEidDup(string eid)
        {
            if (string.IsNullOrEmpty(eid))
            {
                return false;
            }
            lock (_kbDevLock)
            {
                if (_kbEids == null)
                {
                    _kbEids = new HashSet<string>(StringComparer.Ordinal);
                    try
                    {
                        if (File.Exists(KbEidFile()))
                        {
                            foreach (string raw in File.ReadAllLines(KbEidFile(), Encoding.UTF8))
                            {
                                string line = raw.Trim();
                                // HashSet.Add returns false for repeated lines in the file, so the
                                // queue holds each id once.
                                if (line.Length > 0 && _kbEids.Add(line))
                                {
                                    _kbEidOrder.Enqueue(line);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                if (_kbEids.Contains(eid))
                {
                    return true;
                }
                _kbEids.Add(eid);
                _kbEidOrder.Enqueue(eid);
                bool trimmed = false;
                // The oldest ids are evicted first: at 60001 entries one is removed and the file
                // is rewritten with the remaining 60000; without eviction the id is simply
                // appended under _kbFileLock.
                while (_kbEidOrder.Count > 60000)
                {
                    _kbEids.Remove(_kbEidOrder.Dequeue());
                    trimmed = true;
                }
                try
                {
                    Directory.CreateDirectory(KbDir());
                    if (trimmed)
                    {
                        WriteAtomicOk(KbEidFile(), Encoding.UTF8.GetBytes(string.Join("\n", _kbEidOrder.ToArray()) + "\n"), false);
                    }
                    else
                    {
                        lock (_kbFileLock)
                        {
                            KbAppend(KbEidFile(), eid + "\n");
                        }
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        private void KbNoteAi(string k, string act, string bc, HttpReq req)
        {
            KbNoteAi(k, act, bc, req, "");
        }

        /// <summary>
        /// Builds an "ai" event with the barcode cut to 40 chars and an optional source, stamps
        /// device and user, and queues it; any exception is swallowed so the caller is never
        /// affected.
        /// </summary>
        private void KbNoteAi(string k, string act, string bc, HttpReq req, string src)
        {
            try
            {
                Dictionary<string, object> ev = new Dictionary<string, object>(StringComparer.Ordinal);
                ev["t"] = "ai";
                ev["k"] = k;
                ev["act"] = act;
                if (!string.IsNullOrEmpty(bc))
                {
                    ev["bc"] = KbStr(bc, 40);
                }
                if (!string.IsNullOrEmpty(src))
                {
                    ev["src"] = src;
                }
                KbStamp(ev, req, null);
                KbEnqueue(ev);
            }
            catch
            {
            }
        }

        private void KbNoteAiMany(string k, string act, List<string> bcs, HttpReq req)
        {
            if (bcs == null)
            {
                return;
            }
            // Only the first 2000 barcodes are recorded.
            for (int i = 0; i < bcs.Count && i < 2000; i++)
            {
                KbNoteAi(k, act, bcs[i], req);
            }
        }

        /// <summary>
        /// Fills in name and barcode from the product lookup. For "mm" events it returns null when
        /// there is no barcode or id, or no matching product, and otherwise adds category, pack
        /// size and weekly figures before marking the product. Any exception returns the event as
        /// it is.
        /// </summary>
        private Dictionary<string, object> KbResolveItem(Dictionary<string, object> ev)
        {
            try
            {
                string kind = MiniJson.Str(ev, "t");
                string bc = MiniJson.Str(ev, "bc");
                string id = MiniJson.Str(ev, "id");
                if (bc.Length == 0 && id.Length == 0)
                {
                    return kind == "mm" ? null : ev;
                }
                ProdLite prod = FindProdLite(bc, id);
                if (prod == null)
                {
                    return kind == "mm" ? null : ev;
                }
                if (MiniJson.Str(ev, "name").Length == 0)
                {
                    ev["name"] = KbStr(AcName(prod), 200);
                }
                if (bc.Length == 0)
                {
                    if ((prod.Barcode ?? "").Length > 0)
                    {
                        ev["bc"] = prod.Barcode;
                    }
                }
                if (kind != "mm")
                {
                    return ev;
                }
                ev["c1"] = KbStr(prod.Category, ProdCodeMaxLen);
                ev["c2"] = KbStr(prod.Sub, ProdCodeMaxLen);
                // A pack size of 1 or less is written as "0".
                int pack = prod.PackQty > 1 ? prod.PackQty : 0;
                ev["pack"] = pack.ToString(CultureInfo.InvariantCulture);
                double week = AmWeekFor(prod);
                // A negative AmWeekFor result adds no weekly fields. A zero week writes "week" but
                // skips the ratios, which avoids dividing by zero.
                if (week >= 0d)
                {
                    ev["week"] = week.ToString("0.##", CultureInfo.InvariantCulture);
                    double newMin = AmParse(MiniJson.Str(ev, "nmin"), -1d);
                    double newMax = AmParse(MiniJson.Str(ev, "nmax"), -1d);
                    if (week > 0d && newMin >= 0d)
                    {
                        // Example: week 14 with nmin "28" gives wmin "2", and nmax "35" gives wmax
                        // "2.5"; "0.##" keeps at most two decimals.
                        ev["wmin"] = (newMin / week).ToString("0.##", CultureInfo.InvariantCulture);
                    }
                    if (week > 0d && newMax >= 0d)
                    {
                        ev["wmax"] = (newMax / week).ToString("0.##", CultureInfo.InvariantCulture);
                    }
                }
                AmMarkHand(prod);
                return ev;
            }
            catch
            {
                return ev;
            }
        }

        private void KbUploadTick(KbConfig cfg)
        {
            // Only when uploading is enabled does this set the wake event; errors from Set are
            // ignored.
            if (KbUpGetCfg().On)
            {
                try
                {
                    _kbUpWake.Set();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Null or loopback requests are allowed. Owner checks go through KbOwnerOk; any other
        /// request needs the "minmax" right for its user and device kind.
        /// </summary>
        private bool AmPermOk(HttpReq req, bool owner)
        {
            if (req == null || IsLoopbackIp(req.RemoteIp))
            {
                return true;
            }
            string user = KbReqUser(req);
            if (owner)
            {
                return KbOwnerOk(user);
            }
            return HaiUserCan(user, KbReqKind(req), "minmax");
        }

        private HttpRes KbUpHandle(HttpReq req, string method, string action)
        {
            // Status is served for any method and any caller.
            if (action == "up-status")
            {
                return Json(200, KbUpStatusJson());
            }
            if (action == "up-run")
            {
                // A forced run is accepted only from loopback. The reply carries the returned wait
                // in ms, or the exception message when the tick threw.
                if (!IsLoopbackIp(req.RemoteIp))
                {
                    return Json(403, "{\"ok\":false}");
                }
                string wait = "";
                try
                {
                    wait = KbUpTick(true).ToString(CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    wait = ex.Message;
                }
                return Json(200, "{\"ok\":true,\"wait\":" + JsonQuote(wait) + ",\"status\":" + KbUpStatusJson() + "}");
            }
            if (method != "POST")
            {
                return Json(405, "{\"ok\":false}");
            }
            // up-set is always refused with "bound" and the current status.
            if (action == "up-set")
            {
                return Json(200, "{\"ok\":false,\"error\":\"bound\",\"status\":" + KbUpStatusJson() + "}");
            }
            string body = BodyText(req.Body);
            // The flag is found by exact substring, so it only counts when written as "on":true
            // without spaces; anything else is treated as a request to switch off.
            bool on = body.IndexOf("\"on\":true", StringComparison.Ordinal) >= 0;
            // The request's user is used when present, otherwise the body's "user" field; either
            // way it must pass the owner check.
            string user = KbReqUser(req).Length > 0 ? KbReqUser(req) : (ShopTicketSync.JsonStr(body, "user") ?? "");
            if (!KbOwnerOk(user))
            {
                return Json(200, "{\"ok\":false,\"error\":\"owner\"}");
            }
            KbUpCfg current = KbUpGetCfg();
            KbUpCfg next = new KbUpCfg();
            next.AgreedAt = current.AgreedAt;
            next.AgreedBy = current.AgreedBy;
            next.OffAt = current.OffAt;
            next.OffSent = current.OffSent;
            // Switching on needs the host role, an explicit "agree":true and a valid owner
            // password. It records the agreement time and a hashed owner code, and sets OffSent
            // true so no withdrawal is pending.
            if (on)
            {
                if (!YsIsHost())
                {
                    return Json(200, "{\"ok\":false,\"error\":\"slave\"}");
                }
                if (body.IndexOf("\"agree\":true", StringComparison.Ordinal) < 0)
                {
                    return Json(200, "{\"ok\":false,\"error\":\"agree\"}");
                }
                string pass = ShopTicketSync.JsonStr(body, "pass") ?? "";
                string ownerName;
                if (!LoyAnyOwnerPassOk(pass, out ownerName))
                {
                    return Json(200, "{\"ok\":false,\"error\":\"auth\"}");
                }
                next.On = true;
                next.AgreedAt = KbNowIso();
                next.AgreedBy = KbUserCode(ownerName ?? user);
                next.OffSent = true;
            }
            else
            {
                // Switching off an enabled upload records the off time and clears OffSent, so the
                // next tick posts the withdrawal once; switching off while already off keeps the
                // earlier values.
                if (current.On)
                {
                    next.OffAt = KbNowIso();
                    next.OffSent = false;
                }
                next.On = false;
            }
            if (!KbUpSaveCfg(next))
            {
                return Json(200, "{\"ok\":false,\"error\":\"disk\"}");
            }
            KbUpKick();
            return Json(200, KbUpStatusJson());
        }

        /// <summary>
        /// Builds the status object. "sent" is the larger of the in-memory counter and the cursor's
        /// saved total; "today" drops to 0 once the local date no longer matches the day of the
        /// last upload. AI settings are included only when they can be read.
        /// </summary>
        private string KbUpStatusJson()
        {
            KbUpCfg cfg = KbUpGetCfg();
            KbUpPos pos = KbUpLoadPos();
            long sent;
            int today;
            lock (_kbUpLock)
            {
                sent = _kbUpSent;
                string day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                today = day == _kbUpTodayDay ? _kbUpToday : 0;
            }
            StringBuilder sb = new StringBuilder("{\"ok\":true");
            sb.Append(",\"on\":").Append(cfg.On ? "true" : "false");
            sb.Append(",\"agreedAt\":").Append(JsonQuote(cfg.AgreedAt ?? ""));
            sb.Append(",\"host\":").Append(YsIsHost() ? "true" : "false");
            sb.Append(",\"sent\":").Append(Math.Max(sent, pos.Sent).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"lines\":").Append(pos.Lines.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"today\":").Append(today.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"left\":").Append(_kbUpLeft ? "true" : "false");
            sb.Append(",\"lastAt\":").Append(JsonQuote(_kbUpLastAt ?? ""));
            sb.Append(",\"lastErr\":").Append(JsonQuote(_kbUpErr ?? ""));
            HaiSet set = null;
            try
            {
                set = HaiGetSet();
            }
            catch
            {
                set = null;
            }
            if (set != null)
            {
                sb.Append(",\"bound\":true,\"ai\":").Append(HaiSetJsonOut(set));
            }
            sb.Append(",\"fixLeft\":").Append(YunFixPendingCount().ToString(CultureInfo.InvariantCulture));
            sb.Append('}');
            return sb.ToString();
        }

        private bool PaOnCached()
        {
            // A non-negative _paOn acts as a fixed override, where 1 means on and any other value
            // means off.
            if (_paOn >= 0)
            {
                return _paOn == 1;
            }
            int now = Environment.TickCount;
            // Otherwise the setting is cached for 3 s on Environment.TickCount; the subtraction
            // still works when the counter wraps, and int.MinValue marks "never read". Read at
            // 1000, a call at 3500 uses the cache and one at 4000 reads again.
            if (_paOnAt != int.MinValue && now - _paOnAt >= 0 && now - _paOnAt < 3000)
            {
                return _paOnC;
            }
            bool on = false;
            try
            {
                on = IndEffBool("palOn", false);
            }
            catch
            {
                on = false;
            }
            _paOnC = on;
            _paOnAt = now;
            return on;
        }
    }
}
