/*
 * Keeps the desktop app package current in two roles. On a slave, UpdateAgentOnce asks the master
 * bridge (and, on a manual check, also the release feed) for a newer desktop package, downloads it
 * into the incoming folder, verifies it and records it in pending.txt, reporting progress through
 * the _updAgent* fields. On a hub, a background thread runs FeedLoop, which calls FeedRun on a
 * schedule or on request to fetch the manifest, download newer desktop packages into feed-dl,
 * check their sha256 and import them, keeping timing state in feed-state.txt. HandleFeed exposes
 * status and triggers to loopback callers, and _feedDone/_feedTotal carry download progress shared
 * by both paths.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyraLor
{
    /// <summary>
    /// Tablet ↔ laptop HTTP bridge.
    /// </summary>
    public sealed partial class HttpHost
    {

        /// <summary>
        /// One pass of the slave update agent; the only result is the state, note and source
        /// fields, left at a state such as host, latest, rolled_back, ready, wait_lan,
        /// download_failed, sha_mismatch or not_setup by the many early returns.
        /// </summary>
        private void UpdateAgentOnce(bool manual)
        {
            // Runs first so none of the staged-package checks below can pick up a package at or
            // below the running version.
            CleanIncomingIfInstalled();
            // Role-aware: only a slave running the desktop app fetches the app package.
            if (HubKind() != "slave")
            {
                _updAgentState = "host";
                _updAgentNote = "";
                return;
            }
            if (manual) { _updAgentState = "checking"; _updAgentNote = ""; }

            // Running version that every comparison uses; CleanIncomingIfInstalled holds the same
            // literal, so both must change together.
            const string cur = "3.9.558.73";
            string state = "";
            string note = "";
            // rVer, rSha and rSize describe the master's offer; rVer is blanked whenever that
            // offer is rejected, so an empty rVer tells ChooseSource there is no master candidate.
            string rVer = "", rSha = "", dev = "";
            long rSize = 0;
            string host = "";
            string bd = "";
            // k2 carries the access code and device id as a query string and is reused for the
            // file request further down.
            string k2 = "";
            string master = (_masterHost ?? "").Trim();
            if (master.Length > 0)
            {
                host = master.IndexOf("://", StringComparison.Ordinal) < 0 ? "http://" + master : master;
                host = host.TrimEnd('/');
                Uri hu;
                if (!Uri.TryCreate(host, UriKind.Absolute, out hu)) state = "bad_master";
                else
                {
                    // no port given: use the bridge port
                    if (hu.IsDefaultPort) host = "http://" + hu.Host + ":18765";
                    dev = PeerAccessCode();
                    k2 = "k=" + Uri.EscapeDataString(dev) + "&d=" + Uri.EscapeDataString(_deviceId ?? "") + "&kind=pc";
                    // A null reply becomes "", so every search below misses and the state ends as
                    // "none".
                    string rej = FetchRemoteJson("GET", host + "/api/update/info?" + k2, null, dev, _deviceId, "pc", "", 8000) ?? "";
                    int ha = rej.IndexOf("\"host\":{", StringComparison.Ordinal);
                    // The host's deviceId is kept as a fallback bound device for the feed check.
                    if (ha >= 0) bd = (PrinterBridge.JsonStr(rej.Substring(ha), "deviceId") ?? "").Trim();
                    int da = rej.IndexOf("\"desktop\":{", StringComparison.Ordinal);
                    // No desktop object in the reply: state "none", with the first 120 characters
                    // of the reply kept as the note for display.
                    if (da < 0)
                    {
                        state = "none";
                        note = rej.Length > 120 ? rej.Substring(0, 120) : rej;
                    }
                    else
                    {
                        // The segment ends at the first '}' after the desktop object's start, so
                        // fields nested inside a deeper object would not be read.
                        int de = rej.IndexOf('}', da);
                        string seg = de > da ? rej.Substring(da + 10, de - (da + 9)) : "";
                        rVer = PrinterBridge.JsonStr(seg, "version") ?? "";
                        rSha = PrinterBridge.JsonStr(seg, "sha256") ?? "";
                        long.TryParse(ShopTicketSync.JsonBare(seg, "size"), out rSize);
                        if (rVer.Length == 0 || rSha.Length != 64 || rSize <= 0) { state = "none"; rVer = ""; }
                        else if (UpdatePkg.CompareVersion(rVer, cur) <= 0) { state = "latest"; note = rVer; rVer = ""; }
                        else if (UpgradeGuard.WasRolledBack(rVer)) { state = "rolled_back"; note = rVer; rVer = ""; }
                    }
                }
            }
            else state = "no_master";
            // Manual check only: also ask the release feed.
            ReleaseFeed.Pkg fp = null; string fbase = "";
            bool serverOk = false;
            // Only a manual check also asks the feed, using the bound device or else the host's
            // device id.
            if (manual)
            {
                string bdev = BoundDev();
                if (bdev.Length == 0) bdev = bd;
                fbase = ReleaseFeed.BaseUrl();
                string ferr;
                fp = SlaveFeedCheck(fbase, bdev, out ferr);
                // serverOk means the feed answered without error, even when it offered nothing
                // newer; it is what turns a missing master into "latest" below.
                serverOk = string.IsNullOrEmpty(ferr);
                // A rolled-back feed version is dropped; it is shown as rolled_back only when the
                // master offered nothing.
                if (fp != null && UpgradeGuard.WasRolledBack(fp.Version))
                {
                    if (rVer.Length == 0) { state = "rolled_back"; note = fp.Version; }
                    fp = null;
                }
            }
            // An empty result means neither candidate is taken; "server" selects the feed package
            // and any other value the master's.
            string src = ReleaseFeed.ChooseSource(rVer, fp == null ? "" : fp.Version, cur);
            if (src.Length == 0)
            {
                // Example: no master configured but the feed answered with nothing newer, so the
                // state shown is "latest" rather than "no_master".
                if (serverOk && (state == "none" || state == "no_master" || state == "bad_master" || state == ""))
                    state = "latest";
                _updAgentState = state.Length > 0 ? state : "none"; _updAgentNote = note;
                // src is empty on this path, so the source shown is "server" when the feed
                // answered, else "host".
                _updAgentSource = src.Length == 0 ? (serverOk ? "server" : "host") : src;
                // already-staged exe left from an earlier pending that nothing else claims
                string inc2 = Path.Combine(UpdatePkg.IncomingDir, "pending.txt");
                string pv2, pf2; long ps2;
                if (ReadPendingLine(inc2, out pv2, out pf2, out ps2)
                    && UpdatePkg.CompareVersion(pv2, cur) > 0 && !UpgradeGuard.WasRolledBack(pv2)
                    && File.Exists(pf2) && new FileInfo(pf2).Length == ps2)
                {
                    _updAgentState = "ready"; _updAgentNote = pv2;
                    string bodyP2 = "";
                    try { bodyP2 = File.ReadAllText(inc2, Encoding.UTF8); } catch { }
                    // The source comes from the pending file's own source= line.
                    _updAgentSource = bodyP2.IndexOf("source=server", StringComparison.Ordinal) >= 0 ? "server" : "host";
                }
                return;
            }
            // The chosen package's version, digest and size, taken from the feed or the master
            // according to src.
            string pVer = src == "server" ? fp.Version : rVer;
            string pSha = src == "server" ? fp.Sha256 : rSha;
            long pSize = src == "server" ? fp.Size : rSize;
            _updAgentSource = src;

            // ── stage the pending package (max 1) ──
            string inc = UpdatePkg.IncomingDir;
            // Created each time so the staging, the .part download and pending.txt all have a
            // folder.
            Directory.CreateDirectory(inc);
            string file = Path.Combine(inc, "desktop-" + SafeName(pVer) + ".exe");
            string pendFile = Path.Combine(inc, "pending.txt");
            // a newer package is already staged? then nothing to do
            string pv, pf; long ps;
            // A strictly newer package already staged wins over this one; an equal version falls
            // through to the same-package check below.
            if (ReadPendingLine(pendFile, out pv, out pf, out ps)
                && UpdatePkg.CompareVersion(pv, pVer) > 0 && !UpgradeGuard.WasRolledBack(pv)
                && File.Exists(pf) && new FileInfo(pf).Length == ps)
            {
                _updAgentState = "ready"; _updAgentNote = pv;
                string bodyP = ""; try { bodyP = File.ReadAllText(pendFile, Encoding.UTF8); } catch { } _updAgentSource = bodyP.IndexOf("source=server", StringComparison.Ordinal) >= 0 ? "server" : "host";
                return;
            }
            // The same package is already staged when its file has the expected size and
            // pending.txt mentions its sha256 (any case); then nothing is downloaded.
            if (File.Exists(file) && new FileInfo(file).Length == pSize && File.Exists(pendFile))
            {
                string pb = ""; try { pb = File.ReadAllText(pendFile, Encoding.UTF8); } catch { }
                if (pb.IndexOf("sha256=" + pSha, StringComparison.OrdinalIgnoreCase) >= 0) { _updAgentState = "ready"; _updAgentNote = pVer; if (pb.IndexOf("source=server", StringComparison.Ordinal) >= 0) _updAgentSource = "server"; else if (pb.IndexOf("source=host", StringComparison.Ordinal) >= 0) _updAgentSource = "host"; return; }
            }
            // host package but the host is only reached over the relay: wait for LAN
            if (src == "host" && _viaRelay) { _updAgentState = "wait_lan"; _updAgentNote = pVer; return; }

            // State becomes downloading before either transfer starts.
            _updAgentState = "downloading"; _updAgentNote = pVer;
            // Data lands in a .part file that is renamed only after verification, so the final
            // name never points at half a file.
            string part = file + ".part";
            string derr;
            bool ok;
            if (src == "server")
            {
                string durl = ReleaseFeed.FileUrl(fbase, fp.Url);
                if (durl.Length == 0) { _updAgentState = "download_failed"; _updAgentNote = "bad_url"; return; }
                UpdatePkg.Log("agent download ver=" + pVer + " size=" + pSize + " from server " + durl);
                // Progress counters are shared with the feed status, and _feedKind "desktop"
                // labels this transfer there.
                System.Threading.Interlocked.Exchange(ref _feedDone, 0);
                System.Threading.Interlocked.Exchange(ref _feedTotal, pSize);
                _feedKind = "desktop";
                HttpHost self = this;
                // The first callback is true while the cashier was active within the last minute,
                // the second stores bytes done, the third is true once the host stops running.
                ok = ReleaseFeed.Download(durl, part, pSize,
                    delegate() { return CashierQuietTicks() < TimeSpan.TicksPerMinute; },
                    delegate(long d, long t) { System.Threading.Interlocked.Exchange(ref self._feedDone, d); },
                    delegate() { return !self._running; }, out derr);
            }
            else
            {
                UpdatePkg.Log("agent download ver=" + pVer + " size=" + pSize + " from " + host);
                // The master path uses DownloadRange, which takes only LAN or loopback addresses,
                // with the same k2 credentials as the info request.
                ok = DownloadRange(host + "/api/update/file?kind=desktop&" + k2, part, pSize, dev, _deviceId, out derr);
            }
            if (!ok)
            {
                _updAgentState = "download_failed"; _updAgentNote = derr;
                UpdatePkg.Log("agent download failed " + src + " " + derr);
                return;
            }
            string cerr;
            // A "sha256" error maps to sha_mismatch and any other to not_setup; the part file is
            // removed so the next pass starts from zero.
            if (!ReleaseFeed.CheckDesktopFile(part, pSha, pVer, out cerr))
            {
                try { File.Delete(part); } catch { }
                _updAgentState = cerr == "sha256" ? "sha_mismatch" : "not_setup";
                UpdatePkg.Log("agent check failed " + src + " " + cerr + " ver=" + pVer);
                return;
            }
            // Any file already under the final name is replaced by the verified download.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
            File.Move(part, file);
            // keep only the newest staged package
            try
            {
                // The pattern also matches leftover .part files of other versions, so these go as
                // well.
                foreach (string old in Directory.GetFiles(inc, "desktop-*.exe*"))
                    if (!String.Equals(old, file, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(old); } catch { } }
            }
            catch { }
            // pending.txt is written last, so it only ever names a file already in place; its
            // key=value lines are read by ReadPendingLine, PendingVersion and
            // CleanIncomingIfInstalled.
            File.WriteAllText(pendFile,
                "version=" + pVer + "\n" +
                "sha256=" + pSha + "\n" +
                "size=" + pSize + "\n" +
                "file=" + file + "\n" +
                "source=" + src + "\n",
                Encoding.UTF8);
            _updAgentState = "ready"; _updAgentNote = pVer;
            UpdatePkg.Log("agent ready ver=" + pVer + " src=" + src + " file=" + file);
        }

        // Any staged pending whose version is NOT newer than what is running now
        // is stale, and goes (together with its staged exe).
        private static void CleanIncomingIfInstalled()
        {
            // Every failure here is ignored and leaves the folder as it was.
            try
            {
                string pend = Path.Combine(UpdatePkg.IncomingDir, "pending.txt");
                if (!File.Exists(pend)) return;
                string body = File.ReadAllText(pend, Encoding.UTF8);
                string okVer = "";
                // If version= appears more than once, the last one wins.
                foreach (string l in body.Split('\n'))
                    if (l.StartsWith("version=", StringComparison.Ordinal)) okVer = l.Substring(8).Trim();
                if (okVer.Length == 0 || UpdatePkg.CompareVersion(okVer, "3.9.558.73") > 0) return;
                foreach (string f in Directory.GetFiles(UpdatePkg.IncomingDir))
                {
                    string nm = Path.GetFileName(f);
                    // Only desktop-* files, pending.txt and last-fail.txt are removed; other files
                    // in the folder stay.
                    if (nm.StartsWith("desktop-", StringComparison.OrdinalIgnoreCase)
                        || nm == "pending.txt" || nm == "last-fail.txt")
                    { try { File.Delete(f); } catch { } }
                }
                UpdatePkg.Log("agent cleaned installed ver=" + okVer);
            }
            catch { }
        }

        // file-name-safe rendering of a version ("3.9.558.44" → same; anything odd → _)
        private static string SafeName(string s)
        {
            // Example: "3.9/x" becomes "3.9_x" and null gives ""; only ASCII letters, digits, '.'
            // and '-' pass through.
            StringBuilder sb = new StringBuilder();
            string u = s ?? "";
            for (int i = 0; i < u.Length; i++)
            {
                char c = u[i];
                sb.Append(c >= '0' && c <= '9' || c >= 'a' && c <= 'z'
                          || c >= 'A' && c <= 'Z' || c == '.' || c == '-' ? c : '_');
            }
            return sb.ToString();
        }

        // GET url → part file. Resumes with Range; retries; 5s connect.
        private static bool DownloadRange(string url, string part, long size, string code, string device, out string err)
        {
            err = "";
            Uri u;
            // Only an absolute URL whose host is a literal IP address can pass; a host name fails
            // IPAddress.TryParse and gives "lan only".
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) { err = "bad url"; return false; }
            IPAddress ip;
            if (!IPAddress.TryParse(u.Host, out ip) || !(IsLanIp(ip) || IPAddress.IsLoopback(ip))) { err = "lan only"; return false; }

            // Up to five attempts, each first measuring the part file so a transfer resumes where
            // the last one stopped.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                long have = 0;
                try { if (File.Exists(part)) have = new FileInfo(part).Length; } catch { }
                // A part file longer than expected is discarded; exactly the expected size counts
                // as done without connecting.
                if (have > size) { try { File.Delete(part); } catch { } have = 0; }
                if (have == size) return true;
                try
                {
                    using (TcpClient c = new TcpClient(ip.AddressFamily))
                    {
                        // Connect waits at most 5 seconds; the timeout is thrown and handled like
                        // any other failed attempt.
                        IAsyncResult ar = c.BeginConnect(ip, u.Port, null, null);
                        if (!ar.AsyncWaitHandle.WaitOne(5000)) throw new IOException("connect timeout");
                        c.EndConnect(ar);
                        c.ReceiveTimeout = 30000; c.SendTimeout = 15000;
                        NetworkStream ns = c.GetStream();
                        StringBuilder rq = new StringBuilder();
                        // Plain HTTP/1.1 request; Range is sent only when resuming, and
                        // Connection: close lets the server end the stream.
                        rq.Append("GET ").Append(u.PathAndQuery).Append(" HTTP/1.1\r\n");
                        rq.Append("Host: ").Append(u.Host).Append(':').Append(u.Port).Append("\r\n");
                        rq.Append("X-Torrelor-Code: ").Append(code ?? "").Append("\r\n");
                        rq.Append("X-Torrelor-Device: ").Append(device ?? "").Append("\r\n");
                        rq.Append("X-Torrelor-Kind: pc\r\n");
                        if (have > 0) rq.Append("Range: bytes=").Append(have).Append("-\r\n");
                        rq.Append("Connection: close\r\n\r\n");
                        byte[] req = Encoding.ASCII.GetBytes(rq.ToString());
                        ns.Write(req, 0, req.Length);
                        // head
                        MemoryStream hb = new MemoryStream();
                        // st counts progress through CR LF CR LF, going 0→1→2→3→4; any other byte
                        // resets it, and a stray CR restarts at 1. The head is capped at 16 KiB.
                        int st = 0;
                        while (st < 4)
                        {
                            int b = ns.ReadByte();
                            if (b < 0) throw new IOException("eof head");
                            hb.WriteByte((byte)b);
                            if (b == 13 && (st == 0 || st == 2)) st++;
                            else if (b == 10 && (st == 1 || st == 3)) st++;
                            else st = (b == 13) ? 1 : 0;
                            if (hb.Length > 16 * 1024) throw new IOException("head too big");
                        }
                        string head = Encoding.ASCII.GetString(hb.ToArray());
                        string[] hl = head.Replace("\r\n", "\n").Split('\n');
                        // Example: "HTTP/1.1 206 Partial Content" gives 206; an unreadable status
                        // stays 0 and ends with "http 0".
                        string[] sp = hl[0].Split(' ');
                        int code2 = 0; if (sp.Length >= 2) int.TryParse(sp[1], out code2);
                        long cl = -1;
                        // Content-Length is matched in any case; when missing it stays -1 and
                        // fails the length check.
                        for (int i = 1; i < hl.Length; i++)
                        {
                            int cp = hl[i].IndexOf(':');
                            if (cp > 0 && hl[i].Substring(0, cp).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                                long.TryParse(hl[i].Substring(cp + 1).Trim(), out cl);
                        }
                        FileMode mode;
                        // 206 while resuming appends; 200 means the range was not honoured, so the
                        // file restarts from zero; 416 drops the part and tries again.
                        if (code2 == 206 && have > 0) mode = FileMode.Append;
                        else if (code2 == 200) { mode = FileMode.Create; have = 0; }
                        else if (code2 == 416) { try { File.Delete(part); } catch { } err = "416"; continue; }
                        else { err = "http " + code2; return false; }
                        // Example: size 1000 and have 400 need a 206 carrying 600 bytes; a
                        // mismatch deletes the part and retries at once, skipping the delay below.
                        if (cl < 0 || have + cl != size) { err = "length " + cl; try { File.Delete(part); } catch { } continue; }
                        using (FileStream fs = new FileStream(part, mode, FileAccess.Write, FileShare.Read, 64 * 1024))
                        {
                            byte[] buf = new byte[65536];
                            long left = cl;
                            // Copies exactly cl bytes; a stream that ends early leaves a shorter
                            // part that the next attempt resumes.
                            while (left > 0)
                            {
                                int n = ns.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                if (n <= 0) break;
                                fs.Write(buf, 0, n);
                                left -= n;
                            }
                        }
                    }
                }
                catch (Exception e) { err = e.Message; }
                // Success is judged only by the file reaching the expected length, even after an
                // exception.
                try { if (File.Exists(part) && new FileInfo(part).Length == size) return true; } catch { }
                // Waits 2, 4, 6, 8, then 10 seconds between attempts.
                Thread.Sleep(2000 * (attempt + 1));
            }
            // "incomplete" covers attempts that ended without any recorded error.
            if (err.Length == 0) err = "incomplete";
            return false;
        }

        private static string FeedStateFile
        {
            get { return Path.Combine(UpdatePkg.Root, "feed-state.txt"); }
        }

        /// <summary>
        /// Reads key=value lines and ignores unknown keys; a number that fails to parse is left at
        /// zero.
        /// </summary>
        private static FeedSaved FeedLoad()
        {
            FeedSaved s = new FeedSaved();
            try
            {
                if (File.Exists(FeedStateFile))
                {
                    string body = File.ReadAllText(FeedStateFile, Encoding.UTF8);
                    foreach (string l in body.Split('\n'))
                    {
                        int eq = l.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = l.Substring(0, eq).Trim();
                        string v = l.Substring(eq + 1).Trim();
                        if (k == "firstRun") long.TryParse(v, out s.FirstRun);
                        else if (k == "lastCheck") long.TryParse(v, out s.LastCheck);
                        else if (k == "lastTry") long.TryParse(v, out s.LastTry);
                        else if (k == "seq") long.TryParse(v, out s.Seq);
                        else if (k == "lastError") s.LastError = v;
                    }
                }
            }
            catch { }
            // The first load stamps FirstRun and saves it, so the automatic check period counts
            // from first run.
            if (s.FirstRun <= 0)
            {
                s.FirstRun = DateTime.UtcNow.Ticks;
                FeedSave(s);
            }
            return s;
        }

        /// <summary>
        /// Writes a .tmp file and then swaps it in; lastError is flattened to one line so each key
        /// keeps its own line; any failure is ignored.
        /// </summary>
        private static void FeedSave(FeedSaved s)
        {
            try
            {
                Directory.CreateDirectory(UpdatePkg.Root);
                string tmp = FeedStateFile + ".tmp";
                File.WriteAllText(tmp,
                    "firstRun=" + s.FirstRun + "\n" +
                    "lastCheck=" + s.LastCheck + "\n" +
                    "lastTry=" + s.LastTry + "\n" +
                    "seq=" + s.Seq + "\n" +
                    "lastError=" + (s.LastError ?? "").Replace("\n", " ").Replace("\r", " ") + "\n",
                    Encoding.UTF8);
                if (File.Exists(FeedStateFile)) File.Delete(FeedStateFile);
                File.Move(tmp, FeedStateFile);
            }
            catch { }
        }

        // next automatic check: a period after the last good check (or first run),
        // but never sooner than the retry delay after the last try
        private static long FeedNextAuto(FeedSaved s)
        {
            // Without a good check yet, the period counts from FirstRun; a recent try pushes the
            // time out to LastTry plus RetryAfterFail when that is later.
            long since = s.LastCheck > 0 ? s.LastCheck : s.FirstRun;
            long next = since + ReleaseFeed.AutoCheckEvery.Ticks;
            if (s.LastTry > 0 && s.LastTry + ReleaseFeed.RetryAfterFail.Ticks > next)
                next = s.LastTry + ReleaseFeed.RetryAfterFail.Ticks;
            return next;
        }

        // ticks since the last cashier activity (MaxValue if none seen)
        private static long CashierQuietTicks()
        {
            // The time is read atomically; zero or below means no activity seen, which counts as
            // quiet for as long as it lasts.
            long at = Interlocked.Read(ref _yunAllCashierAt);
            if (at <= 0) return long.MaxValue;
            return DateTime.UtcNow.Ticks - at;
        }

        private void StartFeedAgent()
        {
            // A background thread, so it does not keep the process alive on exit.
            Thread t = new Thread(FeedLoop);
            t.IsBackground = true; t.Priority = ThreadPriority.BelowNormal; t.Name = "TORRELOR-FEED";
            t.Start();
        }

        private void FeedLoop()
        {
            // First check waits up to 90 seconds unless _feedWake is set sooner.
            _feedWake.WaitOne(90000);
            while (_running)
            {
                // Takes and clears the manual request in one step, so a request is used once.
                bool manual = Interlocked.Exchange(ref _feedManualReq, 0) == 1;
                try
                {
                    // Nothing runs until the role is known; a slave only reports "slave", its
                    // updates going through UpdateAgentOnce.
                    if (_roleKnown)
                    {
                        if (HubKind() == "slave") _feedState = "slave";
                        else
                        {
                            FeedSaved s = FeedLoad();
                            // automatic checks only after 10 quiet minutes at the cashier
                            bool due = DateTime.UtcNow.Ticks >= FeedNextAuto(s)
                                       && CashierQuietTicks() >= 10L * TimeSpan.TicksPerMinute;
                            // A manual request runs at once; an automatic one also needs the
                            // next-auto time reached and 10 quiet minutes at the cashier.
                            if (manual || due) FeedRun(manual);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are recorded and the loop carries on.
                    _feedState = "error"; _feedNote = e.Message;
                    UpdatePkg.Log("feed error " + e.Message);
                }
                // Rechecks after 5 seconds following a manual request, otherwise after 10 minutes;
                // setting _feedWake cuts either wait short.
                _feedWake.WaitOne(manual ? 5000 : 600000);
            }
        }

        private void FeedRun(bool manual)
        {
            // A run already in progress makes this call return without doing anything.
            if (Interlocked.CompareExchange(ref _feedRunning, 1, 0) != 0) return;
            try
            {
                FeedSaved s = FeedLoad();
                // LastTry is stamped before any network access, so a failing run also delays the
                // next automatic one.
                s.LastTry = DateTime.UtcNow.Ticks;
                _feedState = "checking"; _feedNote = ""; _feedKind = "";
                // Device apks are cleared on every run, before the manifest is fetched.
                FeedDropDeviceApks();
                string fbase = ReleaseFeed.BaseUrl();
                UpdatePkg.Log("feed check manual=" + manual + " base=" + fbase);
                string ferr;
                ReleaseFeed.Manifest mf = ReleaseFeed.Fetch(fbase, out ferr);
                // A failed fetch is shown as bad_signature for that error and net_error for any
                // other.
                if (mf == null)
                {
                    s.LastError = ferr;
                    FeedSave(s);
                    _feedState = ferr == "bad_signature" ? "bad_signature" : "net_error";
                    _feedNote = ferr;
                    UpdatePkg.Log("feed fail " + ferr);
                    return;
                }
                // A manifest with a lower seq than the last accepted one is refused; an equal seq
                // is accepted.
                if (mf.Seq < s.Seq)
                {
                    s.LastError = "old_manifest " + mf.Seq + "<" + s.Seq;
                    FeedSave(s);
                    _feedState = "bad_signature"; _feedNote = s.LastError;
                    UpdatePkg.Log("feed " + s.LastError);
                    return;
                }
                s.Seq = mf.Seq;
                bool allOk = true;
                int got = 0;
                // Only desktop packages are taken from the feed.
                string[] kinds = { "desktop" };
                for (int i = 0; i < kinds.Length && _running; i++)
                {
                    string kind = kinds[i];
                    ReleaseFeed.Pkg p = ReleaseFeed.Pick(mf, kind, _deviceId);
                    if (p == null) continue;
                    UpdatePkg.Item have = UpdatePkg.Current(kind);
                    // Skips kinds with no package in the manifest, nothing newer than what is
                    // held, or a rolled-back desktop version.
                    if (!ReleaseFeed.NewerThanItem(p, have)) continue;
                    if (kind == "desktop" && UpgradeGuard.WasRolledBack(p.Version)) continue;
                    string err;
                    if (FeedFetchOne(fbase, p, out err)) got++;
                    else
                    {
                        allOk = false;
                        s.LastError = kind + " " + err;
                        UpdatePkg.Log("feed " + kind + " fail " + err);
                    }
                }
                // _updInfoAt is zeroed under the lock that guards it.
                lock (_updInfoLock) { _updInfoAt = 0; }
                // LastCheck advances only when every package succeeded, so a failed run is retried
                // on the FeedNextAuto schedule.
                if (allOk) { s.LastCheck = DateTime.UtcNow.Ticks; s.LastError = ""; }
                FeedSave(s);
                _feedKind = "";
                if (!allOk) { _feedState = "download_failed"; _feedNote = s.LastError; }
                else
                {
                    // The note holds the number of packages fetched.
                    _feedState = got > 0 ? "downloaded" : "latest";
                    _feedNote = got.ToString(CultureInfo.InvariantCulture);
                }
                UpdatePkg.Log("feed done state=" + _feedState + " got=" + got + " seq=" + mf.Seq);
            }
            finally { Interlocked.Exchange(ref _feedRunning, 0); }
        }

        // device apks are not taken from the feed: drop any downloaded or imported ones
        private static void FeedDropDeviceApks()
        {
            // These device kinds are never taken from the feed.
            string[] kinds = { "phone", "s60", "v3" };
            try
            {
                // Removes files of these kinds from the feed download folder.
                string dl = Path.Combine(UpdatePkg.Root, "feed-dl");
                if (Directory.Exists(dl))
                {
                    for (int i = 0; i < kinds.Length; i++)
                        foreach (string f in Directory.GetFiles(dl, kinds[i] + "-*"))
                        {
                            try { File.Delete(f); UpdatePkg.Log("feed drop " + f); } catch { }
                        }
                }
            }
            catch { }
            // In each kind's folder, .part files go whatever their source, but an .apk goes only
            // when its meta says "feed", meta first.
            for (int i = 0; i < kinds.Length; i++)
            {
                try
                {
                    string dir = UpdatePkg.KindDir(kinds[i]);
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir))
                    {
                        string ext = (Path.GetExtension(f) ?? "").ToLowerInvariant();
                        if (ext == ".part") { try { File.Delete(f); } catch { } continue; }
                        if (ext != ".apk") continue;
                        UpdatePkg.Item it = UpdatePkg.ReadMeta(f);
                        if (it == null || it.Source != "feed") continue;
                        try { File.Delete(f + ".meta"); } catch { }
                        try { File.Delete(f); UpdatePkg.Log("feed drop " + f); } catch { }
                    }
                }
                catch { }
            }
        }

        private bool FeedFetchOne(string baseUrl, ReleaseFeed.Pkg p, out string err)
        {
            err = "";
            // An empty URL from FileUrl ends with "bad_url".
            string url = ReleaseFeed.FileUrl(baseUrl, p.Url);
            if (url.Length == 0) { err = "bad_url"; return false; }
            string dir = Path.Combine(UpdatePkg.Root, "feed-dl");
            Directory.CreateDirectory(dir);
            string ext = p.Kind == "desktop" ? ".exe" : ".apk";
            string stem = p.Kind + "-" + SafeName(p.Version) + "-" + p.VersionCode;
            string part = Path.Combine(dir, stem + ext + ".part");
            string file = Path.Combine(dir, stem + ext);
            // keep only this package's partial download
            try
            {
                // Deletes every other file of this kind in feed-dl, a finished file with this stem
                // included; only this package's .part is kept for resuming.
                foreach (string old in Directory.GetFiles(dir, p.Kind + "-*"))
                    if (!string.Equals(old, part, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(old); } catch { } }
            }
            catch { }
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                // Needs twice the package size plus 300 MiB free; if the drive cannot be queried,
                // the check is skipped.
                if (drive.AvailableFreeSpace < p.Size * 2 + 300L * 1024 * 1024) { err = "disk_full"; return false; }
            }
            catch { }
            _feedState = "downloading";
            _feedKind = p.Kind;
            _feedNote = p.Kind == "desktop" ? p.Version : p.Version + " (" + p.VersionCode + ")";
            // Progress counters restart for this package.
            Interlocked.Exchange(ref _feedDone, 0);
            Interlocked.Exchange(ref _feedTotal, p.Size);
            UpdatePkg.Log("feed download " + p.Kind + " " + p.Version + " code=" + p.VersionCode + " size=" + p.Size + " " + url);
            HttpHost self = this;
            bool ok = ReleaseFeed.Download(url, part, p.Size,
                delegate() { return CashierQuietTicks() < TimeSpan.TicksPerMinute; },
                delegate(long d, long t) { Interlocked.Exchange(ref self._feedDone, d); },
                delegate() { return !self._running; }, out err);
            if (!ok) return false;
            string sha = UpdatePkg.Sha256File(part);
            // The digest is compared in any case; a mismatch deletes the part so it is not
            // resumed.
            if (!string.Equals(sha, p.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(part); } catch { }
                err = "sha256";
                return false;
            }
            try { if (File.Exists(file)) File.Delete(file); } catch { }
            File.Move(part, file);
            // The verified file is imported with source "feed"; on failure ImportVerified sets err
            // and the file is deleted.
            UpdatePkg.Item item = UpdatePkg.ImportVerified(file, p.Kind, p.Version, p.VersionCode, p.Name, p.MinHost,
                p.NotesZh, p.NotesEs, p.NotesCa, "feed", out err);
            if (item == null)
            {
                try { File.Delete(file); } catch { }
                return false;
            }
            return true;
        }

        private HttpRes HandleFeed(HttpReq req, string path, string method)
        {
            // Every feed route answers loopback callers only.
            if (!IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            // The status route answers any method; the rest need POST.
            if (path == "/api/update/feed") return Json(200, FeedJson());
            if (method != "POST") return Json(405, "{\"ok\":false}");
            if (path == "/api/update/feed-check")
            {
                // A slave gets a manual agent request and its own wake event, while a hub gets a
                // feed request.
                if (HubKind() == "slave")
                {
                    Interlocked.Exchange(ref _updManualReq, 1);
                    _updAgentState = "checking"; _updAgentNote = "";
                    _updWake.Set();
                    return Json(200, "{\"ok\":true,\"role\":\"slave\"}");
                }
                Interlocked.Exchange(ref _feedManualReq, 1);
                // The atomic read only marks "checking" when no feed run is in progress, so a live
                // state is not overwritten.
                if (Interlocked.CompareExchange(ref _feedRunning, 0, 0) == 0) _feedState = "checking";
                _feedWake.Set();
                return Json(200, "{\"ok\":true,\"role\":\"hub\"}");
            }
            if (path == "/api/update/approve") return Json(200, FeedApprove());
            return Json(404, "{\"ok\":false}");
        }

        private static string FeedWhen(long ticks)
        {
            // Stored ticks are UTC and shown as local time "yyyy-MM-dd HH:mm"; zero or invalid
            // ticks give "".
            if (ticks <= 0) return "";
            try
            {
                return new DateTime(ticks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        private static string PendingVersion()
        {
            try
            {
                string pend = Path.Combine(UpdatePkg.IncomingDir, "pending.txt");
                if (!File.Exists(pend)) return "";
                // Returns the first version= line, while CleanIncomingIfInstalled keeps the last.
                foreach (string l in File.ReadAllText(pend, Encoding.UTF8).Split('\n'))
                    if (l.StartsWith("version=", StringComparison.Ordinal)) return l.Substring(8).Trim();
            }
            catch { }
            return "";
        }
    }
}
