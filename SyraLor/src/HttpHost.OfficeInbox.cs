/*
 * Keeps the office POS state file in step with memory and runs a background inbox worker that
 * fetches files sent to this till from OfficeCloud. ReadOfficePos and WriteOfficePos do
 * read-modify-write cycles on that file under _officeLock, and the POS code is stored only in its
 * protected form. OffinStart launches one thread whose OffinLoop calls OffinTick. Each tick reads
 * the state, loads the inbox list, pulls the item list, downloads a few files into the store's
 * office-inbox folder and acknowledges items marked done. The item list and its log dedupe are
 * guarded by _offinLock, and the pull, ack and busy timestamps are swapped with Interlocked.
 * OffinKick wakes the loop early.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Turns one push result into a single BootLog line. r of 1 means success, -2 a skip, and
        /// anything else a failure described by err. Skips and stopping errors are quiet: the same
        /// outcome text is dropped if it was last logged under 10 minutes (600,000 ms) ago, while
        /// successes and ordinary failures always log. Any exception is swallowed so logging cannot
        /// break the push path.
        /// </summary>
        private void OfficeLogPush(int r, string err, int status, string srvErr, List<string> days, bool quick, long ms, bool stock)
        {
            try
            {
                string outcome = r == 1 ? "ok" : r == -2 ? "skip " + err : "fail " + err;
                long now = OfficeUnixMs();
                bool quiet = r == -2 || OfficeErrStops(err);
                // The last outcome and its time are shared with other threads, so the compare and
                // the update happen together under the lock. Non-quiet outcomes still refresh
                // them, which restarts the 10-minute window.
                lock (_officeLock)
                {
                    if (quiet && string.Equals(_officeLogLast, outcome, StringComparison.Ordinal) && now - _officeLogLastAt < 600000L)
                    {
                        return;
                    }
                    _officeLogLast = outcome;
                    _officeLogLastAt = now;
                }

                StringBuilder line = new StringBuilder("[office] push ").Append(outcome);
                if (status > 0)
                {
                    line.Append(" http=").Append(status.ToString(CultureInfo.InvariantCulture));
                }
                if (!string.IsNullOrEmpty(srvErr))
                {
                    line.Append(" srv=").Append(ClipOfficeText(srvErr, 40));
                }
                line.Append(quick ? " quick" : " full");
                // Days are summarised as a count plus first and last entry. For example, three
                // entries d1, d2, d3 give " days=3 d1..d3", and a single entry gives " days=1 d1".
                if (days != null && days.Count > 0)
                {
                    line.Append(" days=").Append(days.Count.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(days[0]);
                    if (days.Count > 1)
                    {
                        line.Append("..").Append(days[days.Count - 1]);
                    }
                }
                if (stock)
                {
                    line.Append(" stock");
                }
                if (r != -2)
                {
                    line.Append(" ms=").Append(ms.ToString(CultureInfo.InvariantCulture));
                }
                // A stopping error gets the STOP hint. Only r == -1 gets "retry later", so other
                // failure codes end with neither.
                if (OfficeErrStops(err))
                {
                    line.Append(" | STOP: auto push stopped, retry once a day (and at start); saving the pos code in settings pushes at once");
                }
                else if (r == -1)
                {
                    line.Append(" | retry later");
                }
                BootLog.Mark(line.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds an OfficePosState from the JSON state file. A missing or empty file yields
        /// defaults. A file that stays unreadable after three tries yields ReadFailed, which
        /// WriteOfficePos honours by refusing to write. Callers in this file hold _officeLock
        /// around it.
        /// </summary>
        private OfficePosState ReadOfficePos()
        {
            OfficePosState state = new OfficePosState();
            string path = OfficePosFile();
            if (!File.Exists(path))
            {
                OfficeNoteState(state);
                return state;
            }

            string text = null;
            // Up to three read attempts, with a 120 ms pause after the first and second failures
            // only. The point is to ride out a file briefly held by another writer.
            for (int attempt = 0; attempt < 3 && text == null; attempt++)
            {
                try
                {
                    text = File.ReadAllText(path, Encoding.UTF8);
                }
                catch
                {
                    text = null;
                    if (attempt < 2)
                    {
                        try
                        {
                            Thread.Sleep(120);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // ReadFailed is returned without OfficeNoteState and without field values. It must
            // reach WriteOfficePos intact so the file on disk is never replaced by this empty
            // state.
            if (text == null)
            {
                state.ReadFailed = true;
                return state;
            }
            if (string.IsNullOrEmpty(text))
            {
                OfficeNoteState(state);
                return state;
            }

            state.Code = NormOfficeCode(ShopTicketSync.JsonStr(text, "code"));
            string enc = ShopTicketSync.JsonStr(text, "posCodeEnc");
            state.PosCodeEnc = enc;
            // The protected code is kept in PosCodeEnc even when unprotecting fails. PosCodeBad is
            // then set and the plain code stays empty, so a later write re-saves the same
            // protected text rather than losing it.
            if (enc.Length > 0)
            {
                string why;
                state.PosCode = NormOfficePosCode(OfficePosCodeUnprotect(enc, out why));
                state.PosCodeFromEnc = state.PosCode;
                state.PosCodeBad = state.PosCode.Length == 0;
                if (state.PosCodeBad)
                {
                    OfficeLogDecrypt(why);
                }
            }
            state.DoneDay = ShopTicketSync.JsonStr(text, "doneDay");
            string closeAt = NormOfficeCloseAt(ShopTicketSync.JsonStr(text, "closeAt"));
            // An empty or invalid closeAt after NormOfficeCloseAt falls back to
            // OfficeDefaultCloseAt. WriteOfficePos applies the same rule, so both directions
            // agree.
            state.CloseAt = closeAt.Length > 0 ? closeAt : OfficeDefaultCloseAt;
            long lastTry;
            // lastTry is stored as a quoted string. Only a positive integer is accepted, so "" or
            // "0" leaves LastTry at its default.
            if (long.TryParse(ShopTicketSync.JsonStr(text, "lastTry"), NumberStyles.Integer, CultureInfo.InvariantCulture, out lastTry) && lastTry > 0L)
            {
                state.LastTry = lastTry;
            }
            state.LastError = ShopTicketSync.JsonStr(text, "lastError");
            state.LastUpload = ShopTicketSync.JsonStr(text, "lastUpload");
            state.DeviceId = FormatShownMachine(ShopTicketSync.JsonStr(text, "deviceId"));
            state.Company = ShopTicketSync.JsonStr(text, "company");
            state.ShopName = ShopTicketSync.JsonStr(text, "shopName");
            state.StockSig = ShopTicketSync.JsonStr(text, "stockSig");
            // The search text matches exactly what WriteOfficePos emits, where "sent" always
            // follows another field and so is preceded by a comma.
            int sentAt = text.IndexOf(",\"sent\":", StringComparison.Ordinal);
            if (sentAt >= 0)
            {
                ParseOfficeSent(text, sentAt, state.Sent);
            }
            OfficeNoteState(state);
            return state;
        }

        /// <summary>
        /// Logs an unprotect failure once per distinct reason. The same reason repeating is silent
        /// until a different reason is logged in between. The user name and interactive flag are
        /// included since they bear on per-user protection.
        /// </summary>
        private void OfficeLogDecrypt(string why)
        {
            try
            {
                string reason = why ?? "";
                lock (_officeLock)
                {
                    if (string.Equals(_officeDecryptLogged, reason, StringComparison.Ordinal))
                    {
                        return;
                    }
                    _officeDecryptLogged = reason;
                }
                BootLog.Mark("[office] pos code in office-pos.json cannot be decrypted on this PC (kept as is): " + reason + " user=" + Environment.UserName + " interactive=" + (Environment.UserInteractive ? "1" : "0"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the protected code to store. An empty plain code keeps the existing protected
        /// text, which covers an undecryptable code. A plain code unchanged since it was
        /// unprotected reuses the existing text without protecting it again. Only a new plain code
        /// is protected afresh. If that fails (empty result), the previous protected text is kept
        /// and a log line notes it.
        /// </summary>
        private static string OfficePosCodeEncFor(OfficePosState s)
        {
            string plain = s.PosCode ?? "";
            string enc = s.PosCodeEnc ?? "";
            if (plain.Length == 0)
            {
                return enc;
            }
            if (enc.Length > 0 && string.Equals(plain, s.PosCodeFromEnc ?? "", StringComparison.Ordinal))
            {
                return enc;
            }
            string fresh = OfficePosCodeProtect(plain);
            if (fresh.Length == 0)
            {
                try
                {
                    BootLog.Mark("[office] pos code encrypt failed, file keeps the previous one");
                }
                catch
                {
                }
                return enc;
            }
            return fresh;
        }

        /// <summary>
        /// Serialises the state to JSON and writes it with WriteAtomic. Every field is written,
        /// with empty strings for nulls, so ReadOfficePos can read any field back.
        /// </summary>
        private void WriteOfficePos(OfficePosState s)
        {
            if (s == null)
            {
                s = new OfficePosState();
            }
            // Writing a state whose read failed would replace the real file with defaults, so
            // nothing is written.
            if (s.ReadFailed)
            {
                return;
            }
            if (s.Sent == null)
            {
                s.Sent = new Dictionary<string, string>(StringComparer.Ordinal);
            }

            string enc = OfficePosCodeEncFor(s);
            StringBuilder json = new StringBuilder();
            json.Append("{\"code\":").Append(JsonQuote(s.Code ?? ""));
            json.Append(",\"posCodeEnc\":").Append(JsonQuote(enc));
            json.Append(",\"doneDay\":").Append(JsonQuote(s.DoneDay ?? ""));
            string closeAt = NormOfficeCloseAt(s.CloseAt);
            json.Append(",\"closeAt\":").Append(JsonQuote(closeAt.Length > 0 ? closeAt : OfficeDefaultCloseAt));
            json.Append(",\"lastTry\":").Append(JsonQuote(s.LastTry > 0L ? s.LastTry.ToString(CultureInfo.InvariantCulture) : ""));
            json.Append(",\"lastError\":").Append(JsonQuote(s.LastError ?? ""));
            json.Append(",\"lastUpload\":").Append(JsonQuote(s.LastUpload ?? ""));
            json.Append(",\"deviceId\":").Append(JsonQuote(s.DeviceId ?? ""));
            json.Append(",\"company\":").Append(JsonQuote(s.Company ?? ""));
            json.Append(",\"shopName\":").Append(JsonQuote(s.ShopName ?? ""));
            json.Append(",\"stockSig\":").Append(JsonQuote(s.StockSig ?? ""));
            json.Append(",\"sent\":{");
            // Sent keys are sorted ordinally so the same map always produces the same file text.
            List<string> keys = new List<string>(s.Sent.Keys);
            keys.Sort(StringComparer.Ordinal);
            bool first = true;
            for (int i = 0; i < keys.Count; i++)
            {
                string value;
                // Entries with null or empty values are left out. Removing a day's value therefore
                // removes the key from the file.
                if (s.Sent.TryGetValue(keys[i], out value) && value != null && value.Length != 0)
                {
                    if (!first)
                    {
                        json.Append(',');
                    }
                    first = false;
                    json.Append(JsonQuote(keys[i])).Append(':').Append(JsonQuote(value));
                }
            }
            json.Append("}}");
            // After the write, the memory state mirrors the file. The next OfficePosCodeEncFor
            // call sees PosCode equal to PosCodeFromEnc and reuses enc without protecting again.
            WriteAtomic(OfficePosFile(), Encoding.UTF8.GetBytes(json.ToString()));
            s.PosCodeEnc = enc;
            s.PosCodeFromEnc = s.PosCode ?? "";
            OfficeNoteState(s);
        }

        /// <summary>
        /// Hand-scans the "sent" object starting at the first '{' after from. It reads
        /// "key":"value" pairs separated by commas or whitespace and stops at '}', at the end of
        /// the text, or at anything it does not expect. For example, {"abcdefghij":"x","k":"y"}
        /// stores abcdefghij→x, skips k and ends at '}'.
        /// </summary>
        private static void ParseOfficeSent(string t, int from, Dictionary<string, string> sent)
        {
            if (t == null || sent == null)
            {
                return;
            }
            int open = t.IndexOf('{', from);
            if (open < 0)
            {
                return;
            }
            int pos = open + 1;
            while (pos < t.Length)
            {
                while (pos < t.Length && (t[pos] == ' ' || t[pos] == ',' || t[pos] == '\r' || t[pos] == '\n' || t[pos] == '\t'))
                {
                    pos++;
                }
                if (pos >= t.Length)
                {
                    return;
                }
                if (t[pos] == '}')
                {
                    return;
                }
                if (t[pos] != '"')
                {
                    return;
                }
                int keyEnd = t.IndexOf('"', pos + 1);
                if (keyEnd < 0)
                {
                    return;
                }
                string key = t.Substring(pos + 1, keyEnd - pos - 1);
                int colon = t.IndexOf(':', keyEnd + 1);
                if (colon < 0)
                {
                    return;
                }
                int valueStart = t.IndexOf('"', colon + 1);
                if (valueStart < 0)
                {
                    return;
                }
                int valueEnd = t.IndexOf('"', valueStart + 1);
                if (valueEnd < 0)
                {
                    return;
                }
                // Only keys of exactly ten characters are stored. Others are stepped over so
                // parsing continues.
                if (key.Length == 10)
                {
                    sent[key] = t.Substring(valueStart + 1, valueEnd - valueStart - 1);
                }
                pos = valueEnd + 1;
            }
        }

        /// <summary>
        /// Outside test mode this is always 60,000 ms. In test mode, TORRELOR_TEST_OFFIN_MS may
        /// lower it, but only to a whole number between 1,000 and 60,000. Anything else falls back
        /// to 60,000.
        /// </summary>
        private static int OffinReadMin()
        {
            if (!TestMode.On)
            {
                return 60000;
            }
            int ms;
            if (int.TryParse((Environment.GetEnvironmentVariable("TORRELOR_TEST_OFFIN_MS") ?? "").Trim(), out ms) && ms >= 1000 && ms <= 60000)
            {
                return ms;
            }
            return 60000;
        }

        private static bool OffinTestUrlOk()
        {
            return OfficeCloud.StartsWith("http://127.0.0.1:", StringComparison.Ordinal);
        }

        private void OffinStart()
        {
            // In test mode the worker starts only when OfficeCloud points at a loopback address.
            if (TestMode.On && !OffinTestUrlOk())
            {
                return;
            }
            // The exchange lets only the first caller start the thread. Later calls see 1 and
            // return.
            if (Interlocked.Exchange(ref _offinStarted, 1) == 1)
            {
                return;
            }
            new Thread(OffinLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "TORRELOR-OFFICE-INBOX"
            }.Start();
        }

        /// <summary>
        /// Zeroing _offinNextPull makes the next tick pull at once. Zeroing _offinBusySince
        /// restarts the cashier-busy grace period from scratch. OffinLpReset is called, then the
        /// wake event cuts the loop's current wait short.
        /// </summary>
        private void OffinKick()
        {
            Interlocked.Exchange(ref _offinNextPull, 0L);
            Interlocked.Exchange(ref _offinBusySince, 0L);
            OffinLpReset();
            try
            {
                _offinWake.Set();
            }
            catch
            {
            }
        }

        private void OffinLoop()
        {
            try
            {
                // The first tick is delayed 25 s (2 s in test mode) unless OffinKick wakes the
                // loop sooner.
                _offinWake.WaitOne(TestMode.On ? 2000 : 25000);
            }
            catch
            {
            }
            while (_running)
            {
                int wait = OffinMin;
                try
                {
                    // OffinTick returns the next wait in milliseconds. An exception falls back to
                    // OffinMin so the loop keeps running.
                    wait = OffinTick();
                }
                catch
                {
                    wait = OffinMin;
                }
                if (!_running)
                {
                    return;
                }
                try
                {
                    // At least 500 ms between ticks even when OffinTick returns 0 or less. A kick
                    // ends the wait early.
                    _offinWake.WaitOne(Math.Max(500, wait));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs one inbox cycle and returns how long to wait before the next. A role that is not
        /// yet known retries in 3 s, and a slave hub turns the inbox off. A failed state read
        /// retries in 10 s.
        /// </summary>
        private int OffinTick()
        {
            if (!_roleKnown)
            {
                return 3000;
            }
            if (HubKind() == "slave")
            {
                _offinOn = false;
                _offinErr = "";
                return OffinMin;
            }

            OfficePosState st;
            lock (_officeLock)
            {
                st = ReadOfficePos();
            }
            if (st.ReadFailed)
            {
                return 10000;
            }
            // The inbox is active only when both a code and a company are stored. Otherwise the
            // status is cleared and the worker idles at OffinMin.
            bool bound = !string.IsNullOrEmpty(st.Code) && !string.IsNullOrEmpty(st.Company);
            if (!bound)
            {
                _offinOn = false;
                _offinErr = "";
                return OffinMin;
            }
            _offinOn = true;
            string err = st.LastError ?? "";
            // With no stored error, a missing POS code is still reported: "pos_code_read" when it
            // could not be unprotected, "need_pos_code" when none was saved.
            if (err.Length == 0 && string.IsNullOrEmpty(st.PosCode))
            {
                err = st.PosCodeBad ? "pos_code_read" : "need_pos_code";
            }
            OffinEnsureLoaded();
            // With a stopping error, no network calls are made. Only housekeeping runs until the
            // state changes, for example through OffinKick after a new code is saved.
            if (OfficeErrStops(err))
            {
                _offinErr = err;
                OffinHousekeep();
                return OffinMin;
            }

            long nowTicks = DateTime.UtcNow.Ticks;
            // Ticks are 100 ns units, so 30,000,000 is 3 s and 1,800,000,000 is 180 s. While
            // CashierQuietTicks is under 3 s, the tick backs off in 3 s steps. After 180 s of
            // continuous activity it proceeds anyway.
            if (CashierQuietTicks() < 30000000L)
            {
                long busySince = Interlocked.Read(ref _offinBusySince);
                if (busySince == 0L)
                {
                    Interlocked.Exchange(ref _offinBusySince, nowTicks);
                    return 3000;
                }
                if (nowTicks - busySince < 1800000000L)
                {
                    return 3000;
                }
            }
            Interlocked.Exchange(ref _offinBusySince, 0L);

            long now = OfficeUnixMs();
            int wait = OffinMin;
            if (now >= Interlocked.Read(ref _offinNextPull))
            {
                int pullWait = OffinPull(st);
                // The next pull is set 1 s before now plus pullWait. With pullWait 60,000, the
                // next pull is due 59 s after this one.
                Interlocked.Exchange(ref _offinNextPull, now + pullWait - 1000L);
            }
            if (OfficeErrStops(_offinErr))
            {
                OffinHousekeep();
                return OffinMin;
            }
            // Downloads run only when the pull left no error, and at most three per tick. If more
            // remain, the next tick comes after 4 s instead of OffinMin.
            if (_offinErr.Length == 0 && OffinDownloadSome(st, 3))
            {
                wait = 4000;
            }
            // _offinNextAck is pushed forward only after a failed ack. Otherwise acks are
            // attempted on every tick that gets this far.
            if (now >= Interlocked.Read(ref _offinNextAck))
            {
                OffinAckSome(st);
            }
            OffinHousekeep();
            // The wait never overshoots the next pull. If the pull is already due, 0 is returned
            // and OffinLoop's 500 ms floor applies.
            long untilPull = Interlocked.Read(ref _offinNextPull) - OfficeUnixMs();
            if (untilPull < wait)
            {
                wait = untilPull > 0L ? (int)untilPull : 0;
            }
            return wait;
        }

        /// <summary>
        /// Builds the request URL from OfficeCloud, path and the escaped code. dev comes from the
        /// stored device id, or ShownMachine when that is empty, and is omitted if both are empty.
        /// more is appended unescaped, so callers escape its values.
        /// </summary>
        private string OffinUrl(OfficePosState st, string path, string more)
        {
            string dev = FormatShownMachine(st.DeviceId);
            if (dev.Length == 0)
            {
                dev = ShownMachine();
            }
            return OfficeCloud + path + "?code=" + Uri.EscapeDataString(st.Code ?? "") + (dev.Length > 0 ? "&dev=" + Uri.EscapeDataString(dev) : "") + (more ?? "");
        }

        private int OffinPull(OfficePosState st)
        {
            // When OffinLpNow says so, the pull goes through OffinPullLp instead of this plain
            // GET.
            if (OffinLpNow())
            {
                return OffinPullLp(st);
            }
            Interlocked.Exchange(ref _offinTryAt, OfficeUnixMs());
            int status;
            // A 20 s GET authenticated with the POS code. A 200 with OfficeBodyOk must also
            // contain an "items" list to count as success.
            string body = OfficeHttp("GET", OffinUrl(st, "/posinbox/pull", ""), null, st.PosCode, 20000, out status);
            if (status == 200 && OfficeBodyOk(body))
            {
                List<object> items = null;
                try
                {
                    Dictionary<string, object> root = MiniJson.Parse(body) as Dictionary<string, object>;
                    items = MiniJson.Get(root, "items") as List<object>;
                }
                catch
                {
                    items = null;
                }
                // A 200 response without a parsable items list is treated like a network error.
                if (items == null)
                {
                    _offinErr = "net";
                    return OffinMin;
                }
                OffinMerge(items);
                _offinErr = "";
                Interlocked.Exchange(ref _offinOkAt, OfficeUnixMs());
                return OffinMin;
            }

            string err = OffinErrOf(status, body);
            OffinLogOnce("[office-inbox] pull http=" + status.ToString(CultureInfo.InvariantCulture) + " err=" + err);
            // A stopping error is also saved to the state file through OffinMarkStop, so it
            // survives a restart and ends network calls on later ticks.
            if (OfficeErrStops(err))
            {
                OffinMarkStop(st, err);
                _offinErr = err;
                return OffinMin;
            }
            _offinErr = err;
            // An unbound code waits 10 times OffinMin and an expired one 60 times OffinMin. Other
            // errors retry after OffinMin.
            if (err == "unbound")
            {
                return OffinMin * 10;
            }
            if (err == "expired")
            {
                return OffinMin * 60;
            }
            return OffinMin;
        }

        /// <summary>
        /// Maps a response to one inbox error word. Status 0 is "net". A 403 with one of the three
        /// pos_code errors passes through unchanged, and that check comes before the auth check.
        /// 401, or an "auth" error at any status, is "auth". 403 with pos_code_unbound is
        /// "unbound", and 403 with expired is "expired". Everything else is "net".
        /// </summary>
        private static string OffinErrOf(int status, string body)
        {
            if (status == 0)
            {
                return "net";
            }
            string err = ShopTicketSync.JsonStr(body ?? "", "error");
            if (status == 403 && (err == "pos_code_bad" || err == "pos_code_off" || err == "pos_code_other_shop"))
            {
                return err;
            }
            if (status == 401 || err == "auth")
            {
                return "auth";
            }
            if (status == 403 && err == "pos_code_unbound")
            {
                return "unbound";
            }
            if (status == 403 && err == "expired")
            {
                return "expired";
            }
            return "net";
        }

        /// <summary>
        /// Records a stopping error in the state file, but only if the code and POS code on disk
        /// still match those the failed request used. A code saved in the meantime is therefore not
        /// marked stopped by an answer meant for the old one.
        /// </summary>
        private void OffinMarkStop(OfficePosState sent, string err)
        {
            lock (_officeLock)
            {
                OfficePosState current = ReadOfficePos();
                if (current.ReadFailed)
                {
                    return;
                }
                if (!string.Equals(current.Code, sent.Code, StringComparison.Ordinal))
                {
                    return;
                }
                if (!string.Equals(current.PosCode, sent.PosCode, StringComparison.Ordinal))
                {
                    return;
                }
                current.LastError = err ?? "";
                current.LastTry = OfficeUnixMs();
                WriteOfficePos(current);
            }
        }

        /// <summary>
        /// Picks download candidates under the lock, then downloads outside it so the lock is not
        /// held during network calls. Returns true when candidates remain beyond those attempted,
        /// which the tick uses to come back in 4 s.
        /// </summary>
        private bool OffinDownloadSome(OfficePosState st, int max)
        {
            List<string> ids = new List<string>();
            long now = OfficeUnixMs();
            lock (_offinLock)
            {
                if (_offinItems == null)
                {
                    return false;
                }
                for (int i = 0; i < _offinItems.Count; i++)
                {
                    OffinItem item = _offinItems[i];
                    // Candidates must not be gone, done here or on the server, or downloaded
                    // already. They must also be no older than 7 days (604,800,000 ms), unless their
                    // age is unknown, and within the size limit.
                    if (!item.Gone && item.DoneAt <= 0L && item.SrvDoneAt <= 0L && item.File.Length <= 0 && (item.At <= 0L || now - item.At <= 604800000L) && item.Size <= OffinMaxBytes)
                    {
                        ids.Add(item.Id);
                    }
                }
            }
            int done = 0;
            for (int i = 0; i < ids.Count && done < max; done++, i++)
            {
                // After the first download, a busy cashier (under 3 s quiet) ends the batch. The
                // return is true so the rest are tried soon.
                if (i > 0 && CashierQuietTicks() < 30000000L)
                {
                    return true;
                }
                OffinDownloadOne(st, ids[i]);
            }
            // done counts attempts, not successes. With five candidates and max 3, three are tried
            // and true is returned.
            return ids.Count > done;
        }

        /// <summary>
        /// Fetches one file as JSON with name, mime and base64 content, using a 60 s timeout. The
        /// file is saved as the sanitised id plus an extension, and the item's File is recorded so
        /// it is not fetched again.
        /// </summary>
        private void OffinDownloadOne(OfficePosState st, string id)
        {
            int status;
            string body = OfficeHttp("GET", OffinUrl(st, "/posinbox/file", "&id=" + Uri.EscapeDataString(id)), null, st.PosCode, 60000, out status);
            if (status == 200 && OfficeBodyOk(body))
            {
                byte[] data = null;
                string name = "";
                string mime = "";
                try
                {
                    Dictionary<string, object> root = MiniJson.Parse(body) as Dictionary<string, object>;
                    name = MiniJson.Str(root, "name");
                    mime = MiniJson.Str(root, "mime");
                    data = Convert.FromBase64String(MiniJson.Str(root, "b64"));
                }
                catch
                {
                    data = null;
                }
                // The response text is released before the file is written. The decoded bytes must
                // be non-empty and within OffinMaxBytes.
                body = null;
                if (data == null || data.Length == 0 || data.Length > OffinMaxBytes)
                {
                    return;
                }
                string fileName = OffinSafeId(id) + "." + OffinExt(name, mime);
                string path = Path.Combine(OffinDir(), fileName);
                if (!WriteAtomicOk(path, data, true))
                {
                    return;
                }
                // The item is looked up again by id under the lock, since the list can change
                // during the download.
                lock (_offinLock)
                {
                    OffinItem item = OffinFind(id);
                    if (item != null)
                    {
                        item.File = fileName;
                        _offinDirty = true;
                    }
                }
                OffinSave();
                return;
            }

            string srvErr = ShopTicketSync.JsonStr(body ?? "", "error");
            // A 404 with gone or no_item marks the item Gone, which removes it from later download
            // candidates.
            if (status == 404 && (srvErr == "gone" || srvErr == "no_item"))
            {
                lock (_offinLock)
                {
                    OffinItem item = OffinFind(id);
                    if (item != null && !item.Gone)
                    {
                        item.Gone = true;
                        _offinDirty = true;
                    }
                }
                OffinSave();
                return;
            }
            // Other failures leave the item as it was, so it is retried on a later tick. Only
            // stopping errors are recorded.
            string err = OffinErrOf(status, body);
            if (OfficeErrStops(err))
            {
                OffinMarkStop(st, err);
                _offinErr = err;
            }
        }

        /// <summary>
        /// Sends acks for up to ten items marked done and not yet acked, in list order. The first
        /// failure ends the batch.
        /// </summary>
        private void OffinAckSome(OfficePosState st)
        {
            List<OffinItem> pending = new List<OffinItem>();
            lock (_offinLock)
            {
                if (_offinItems == null)
                {
                    return;
                }
                for (int i = 0; i < _offinItems.Count && pending.Count < 10; i++)
                {
                    OffinItem item = _offinItems[i];
                    if (item.DoneAt > 0L && !item.Acked)
                    {
                        pending.Add(item);
                    }
                }
            }

            for (int i = 0; i < pending.Count; i++)
            {
                OffinItem item = pending[i];
                string by;
                // by joins DoneBy and DoneName with " · " only when both are present and clips the
                // result to 60 characters. For example, "12" and "X" give "12 · X", and "" with
                // "X" gives "X".
                lock (_offinLock)
                {
                    by = OffinClip((item.DoneBy.Length > 0 ? item.DoneBy : "") + (item.DoneName.Length > 0 ? (item.DoneBy.Length > 0 ? " · " : "") + item.DoneName : ""), 60);
                }
                StringBuilder json = new StringBuilder();
                json.Append("{\"id\":").Append(JsonQuote(item.Id));
                json.Append(",\"sup\":").Append(JsonQuote(OffinClip(item.DoneSup, ProdCodeMaxLen)));
                json.Append(",\"n\":").Append(item.DoneN.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"by\":").Append(JsonQuote(by)).Append('}');
                int status;
                string body = OfficeHttp("POST", OffinUrl(st, "/posinbox/ack", ""), Encoding.UTF8.GetBytes(json.ToString()), st.PosCode, 20000, out status);
                string srvErr = ShopTicketSync.JsonStr(body ?? "", "error");
                bool ok = status == 200 && OfficeBodyOk(body);
                // A 404 no_item counts as acked, since the server no longer holds the item.
                if (ok || status == 404 && srvErr == "no_item")
                {
                    lock (_offinLock)
                    {
                        item.Acked = true;
                        _offinDirty = true;
                    }
                    OffinSave();
                    continue;
                }
                string err = OffinErrOf(status, body);
                if (OfficeErrStops(err))
                {
                    OffinMarkStop(st, err);
                    _offinErr = err;
                    return;
                }
                // An ordinary failure postpones all acks by OffinMin rather than retrying on every
                // tick.
                Interlocked.Exchange(ref _offinNextAck, OfficeUnixMs() + OffinMin);
                return;
            }
        }

        /// <summary>
        /// Suppresses a line identical to the previous one for 10 minutes (600,000 ms). A different
        /// line resets the window.
        /// </summary>
        private void OffinLogOnce(string line)
        {
            try
            {
                long now = OfficeUnixMs();
                lock (_offinLock)
                {
                    if (line == _offinLogLast && now - _offinLogAt < 600000L)
                    {
                        return;
                    }
                    _offinLogLast = line;
                    _offinLogAt = now;
                }
                BootLog.Mark(line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces CR and LF with spaces, trims, then cuts to at most n characters. Null or empty
        /// gives "".
        /// </summary>
        private static string OffinClip(string s, int n)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (s.Length <= n)
            {
                return s;
            }
            return s.Substring(0, n);
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '-' and '_', up to 48 characters. For example,
        /// "ab/../c d" becomes "abcd". This keeps ids used in file names free of path characters.
        /// </summary>
        private static string OffinSafeId(string id)
        {
            StringBuilder safe = new StringBuilder();
            string src = id ?? "";
            for (int i = 0; i < src.Length && safe.Length < 48; i++)
            {
                char ch = src[i];
                if (ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch == '-' || ch == '_')
                {
                    safe.Append(ch);
                }
            }
            return safe.ToString();
        }

        /// <summary>
        /// The extension comes from the file name's suffix first and the mime type second. Anything
        /// unrecognised gives "bin".
        /// </summary>
        private static string OffinExt(string name, string mime)
        {
            string n = (name ?? "").ToLowerInvariant().Trim();
            string m = (mime ?? "").ToLowerInvariant();
            if (n.EndsWith(".pdf", StringComparison.Ordinal))
            {
                return "pdf";
            }
            if (n.EndsWith(".xlsx", StringComparison.Ordinal))
            {
                return "xlsx";
            }
            if (n.EndsWith(".xls", StringComparison.Ordinal))
            {
                return "xls";
            }
            if (n.EndsWith(".csv", StringComparison.Ordinal))
            {
                return "csv";
            }
            if (m.Contains("pdf"))
            {
                return "pdf";
            }
            if (m.Contains("csv"))
            {
                return "csv";
            }
            if (m.Contains("openxmlformats") || m.Contains("spreadsheetml"))
            {
                return "xlsx";
            }
            if (m.Contains("excel"))
            {
                return "xls";
            }
            return "bin";
        }

        private string OffinDir()
        {
            return Path.Combine(StoreDir(), "office-inbox");
        }

        private string OffinListFile()
        {
            return Path.Combine(OffinDir(), "list.json");
        }

        private OffinItem OffinFind(string id)
        {
            if (_offinItems == null || string.IsNullOrEmpty(id))
            {
                return null;
            }
            for (int i = 0; i < _offinItems.Count; i++)
            {
                if (string.Equals(_offinItems[i].Id, id, StringComparison.Ordinal))
                {
                    return _offinItems[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Loads list.json once. A missing file yields an empty list. A read or parse failure keeps
        /// the current list (or an empty one) and sets _offinLoadBad so the next call tries again.
        /// </summary>
        private void OffinEnsureLoaded()
        {
            lock (_offinLock)
            {
                if (_offinItems != null && !_offinLoadBad)
                {
                    return;
                }
                string path = OffinListFile();
                if (!File.Exists(path))
                {
                    if (_offinItems == null)
                    {
                        _offinItems = new List<OffinItem>();
                    }
                    _offinLoadBad = false;
                    return;
                }
                string text = null;
                try
                {
                    text = File.ReadAllText(path, Encoding.UTF8);
                }
                catch
                {
                    text = null;
                }
                List<OffinItem> loaded = text == null ? null : OffinParseList(text);
                if (loaded == null)
                {
                    if (_offinItems == null)
                    {
                        _offinItems = new List<OffinItem>();
                    }
                    _offinLoadBad = true;
                    return;
                }
                // Items in memory but absent from the file are appended. Items present in both
                // take the file's version. For example, memory {A,B} with file {B,C} gives {B from
                // the file, C, A}.
                if (_offinItems != null)
                {
                    for (int i = 0; i < _offinItems.Count; i++)
                    {
                        bool found = false;
                        for (int j = 0; j < loaded.Count && !found; j++)
                        {
                            found = loaded[j].Id == _offinItems[i].Id;
                        }
                        if (!found)
                        {
                            loaded.Add(_offinItems[i]);
                        }
                    }
                }
                _offinItems = loaded;
                _offinLoadBad = false;
            }
        }

        /// <summary>
        /// Parses list.json into items. Returns null when the text cannot be parsed or has no items
        /// array. Rows that are not objects, or whose id is empty after OffinSafeId, are skipped.
        /// </summary>
        private static List<OffinItem> OffinParseList(string t)
        {
            try
            {
                Dictionary<string, object> root = MiniJson.Parse(t) as Dictionary<string, object>;
                List<object> rows = MiniJson.Get(root, "items") as List<object>;
                if (rows == null)
                {
                    return null;
                }
                List<OffinItem> list = new List<OffinItem>();
                for (int i = 0; i < rows.Count; i++)
                {
                    Dictionary<string, object> row = rows[i] as Dictionary<string, object>;
                    if (row == null)
                    {
                        continue;
                    }
                    OffinItem item = new OffinItem();
                    item.Id = OffinSafeId(MiniJson.Str(row, "id"));
                    if (item.Id.Length == 0)
                    {
                        continue;
                    }
                    item.Name = MiniJson.Str(row, "name");
                    item.Mime = MiniJson.Str(row, "mime");
                    item.From = MiniJson.Str(row, "from");
                    item.Subj = MiniJson.Str(row, "subj");
                    item.ByName = MiniJson.Str(row, "byName");
                    item.File = MiniJson.Str(row, "file");
                    item.Size = MiniJson.Long(row, "size");
                    item.At = MiniJson.Long(row, "at");
                    // Flags are stored as numbers, and only the value 1 counts as true.
                    item.Gone = MiniJson.Long(row, "gone") == 1L;
                    item.Auto = MiniJson.Long(row, "auto") == 1L;
                    item.SrvDoneAt = MiniJson.Long(row, "srvDoneAt");
                    item.SrvDoneSup = MiniJson.Str(row, "srvDoneSup");
                    item.SrvDoneN = (int)MiniJson.Long(row, "srvDoneN");
                    item.DoneAt = MiniJson.Long(row, "doneAt");
                    item.DoneSup = MiniJson.Str(row, "doneSup");
                    item.DoneBy = MiniJson.Str(row, "doneBy");
                    item.DoneDev = MiniJson.Str(row, "doneDev");
                    item.DoneKind = MiniJson.Str(row, "doneKind");
                    item.DoneName = MiniJson.Str(row, "doneName");
                    item.DoneTill = (int)MiniJson.Long(row, "doneTill");
                    item.DoneN = (int)MiniJson.Long(row, "doneN");
                    item.Acked = MiniJson.Long(row, "acked") == 1L;
                    OffinSkipParse(row, item);
                    OffinNoteParse(row, item);
                    list.Add(item);
                }
                return list;
            }
            catch
            {
                return null;
            }
        }
    }
}
