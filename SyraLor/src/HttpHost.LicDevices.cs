/*
 * Keeps two local ledgers of licence codes and reports their progress to a cloud service, plus
 * some request-gating helpers. The device ledger holds codes for employee devices: devices report
 * results through LicDevReport, the UI reads it through LicDevListJson, and a throttled background
 * cycle (LicDevKickNow, then LicDevCycle) sends unreported state changes in a signed /devpull call
 * and merges the returned codes through LicDevAbsorb. The direct ledger is lic-direct.json, which
 * holds codes applied on this machine; it is loaded once into _licDirRows, and cloud-offered codes
 * wait in _licDirPending while reports are retried by timer. Every ledger read or write here runs
 * under _licDevLock or _licDirLock, and the helpers ending in Locked expect the caller to hold
 * that lock. The remaining methods handle tamper and licence blocking, test-mode routes, refused
 * pushes and verifactu paths and clock offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 员工机上报授权码收到的回执: 只有 applied/kept 算做完, 其余记为失败.
        private string LicDevReport(string body)
        {
            // A body that fails to parse, or parses to something other than an object, gets the
            // same "bad" error as a body with missing fields.
            Dictionary<string, object> p;
            try { p = MiniJson.Parse(body ?? "") as Dictionary<string, object>; }
            catch { p = null; }
            if (p == null) return "{\"ok\":false,\"error\":\"bad\"}";
            string dev = LicDevDigits(MiniJson.Str(p, "m"), 8);
            string code = LicenseCrypto.Normalize(MiniJson.Str(p, "code"));
            // how is lower-cased so the "applied"/"kept" checks below ignore case.
            string how = LicDevClip(MiniJson.Str(p, "how"), 20).ToLowerInvariant();
            // exp is only stored further down when it is exactly 10 characters long.
            string exp = LicDevClip(MiniJson.Str(p, "exp"), 10);
            // The device must come out of LicDevDigits exactly 8 long and the code must normalize
            // to something non-empty, or the report is rejected before the lock is taken.
            if (dev.Length != 8 || code.Length == 0)
                return "{\"ok\":false,\"error\":\"bad\"}";
            bool found = false;
            lock (_licDevLock)
            {
                bool bad;
                List<LicDevRow> rows = LicDevRowsLocked(out bad);
                // An unreadable store returns an error instead of editing and saving a list that
                // may not reflect the file.
                if (bad) return "{\"ok\":false,\"error\":\"store_read\"}";
                string now = LicDevNowIso();
                // Every row matching both device and code is updated, not only the first, so
                // duplicate rows stay in step.
                for (int i = 0; i < rows.Count; i++)
                {
                    LicDevRow r = rows[i];
                    if (r.Dev != dev || r.Code != code) continue;
                    found = true;
                    // A row with no SentAt gets the report time, so a row that is reported before
                    // it was marked sent still shows a send time.
                    if (r.SentAt.Length == 0) r.SentAt = now;
                    if (how == "applied" || how == "kept")
                    {
                        // "done" is sticky: a repeated applied/kept keeps the first DoneAt, and
                        // the else-if below means a later failure report (e.g. applied, then how
                        // "x") never turns a done row into "fail".
                        if (r.State != "done")
                        {
                            r.State = "done";
                            r.DoneAt = now;
                        }
                        r.How = how;
                        if (exp.Length == 10) r.DoneExp = exp;
                    }
                    else if (r.State != "done")
                    {
                        r.State = "fail";
                        // An empty how is recorded as "bad" so a failed row always carries a
                        // reason.
                        r.How = how.Length > 0 ? how : "bad";
                        r.DoneAt = now;
                    }
                }
                // Nothing is written when no row matched, and the caller gets not_found.
                if (found) LicDevSaveLocked();
            }
            if (!found) return "{\"ok\":false,\"error\":\"not_found\"}";
            // A successful report asks for a fast sync so the cloud hears of the change soon; if
            // throttled, a follow-up is scheduled.
            LicDevKickReport();
            return "{\"ok\":true}";
        }

        private string LicDevListJson()
        {
            // Builds the UI listing: machine id, role, time of the last accepted cloud sync, then
            // ledger rows.
            var sb = new StringBuilder("{\"ok\":true,\"machine\":");
            sb.Append(JsonQuote(WsLicMachine() ?? "")).Append(",\"role\":")
                .Append(JsonQuote(DeviceRole()));
            // Interlocked.Read gives an atomic 64-bit read of a value the background cycle writes.
            long cloudAt = Interlocked.Read(ref _licDevCloudAt);
            sb.Append(",\"cloudAt\":").Append(cloudAt.ToString(
                System.Globalization.CultureInfo.InvariantCulture))
                .Append(",\"list\":[");
            lock (_licDevLock)
            {
                bool bad;
                List<LicDevRow> rows = LicDevRowsLocked(out bad);
                int n = 0;
                // Walks from the end so the newest rows come first, capped at 200; with 350 rows
                // it emits indexes 349 down to 150.
                for (int i = rows.Count - 1; i >= 0 && n < 200; i--)
                {
                    LicDevRow r = rows[i];
                    if (n++ > 0) sb.Append(',');
                    // Only the last 6 characters of a code are exposed; shorter codes are shown
                    // whole.
                    string tail = r.Code.Length > 6
                        ? r.Code.Substring(r.Code.Length - 6) : r.Code;
                    sb.Append("{\"dev\":").Append(JsonQuote(r.Dev))
                        .Append(",\"kind\":").Append(JsonQuote(r.Kind))
                        .Append(",\"exp\":").Append(JsonQuote(r.Exp))
                        .Append(",\"state\":").Append(JsonQuote(r.State))
                        .Append(",\"got\":").Append(JsonQuote(r.Got))
                        .Append(",\"sentAt\":").Append(JsonQuote(r.SentAt))
                        .Append(",\"doneAt\":").Append(JsonQuote(r.DoneAt))
                        .Append(",\"how\":").Append(JsonQuote(r.How))
                        .Append(",\"tail\":").Append(JsonQuote(tail))
                        .Append('}');
                }
                // readBad lets the client tell an unreadable store from an empty ledger.
                sb.Append(bad ? "],\"readBad\":true}" : "]}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Thin wrapper that drops whether a cycle was actually started.
        /// </summary>
        private void LicDevKick(bool fast)
        {
            LicDevKickNow(fast);
        }

        private bool LicDevKickNow(bool fast)
        {
            // No syncing in test mode or on a device whose role is "slave".
            if (TestMode.On) return false;
            if (DeviceRole() == "slave") return false;
            long now = LicRemoteNowMs();
            // Throttle measured from the last start: 20 s when fast, 120 s otherwise. Last start
            // at 100000 ms and now 115000 ms gives 15000, so even a fast kick is refused.
            if (now - Interlocked.Read(ref _licDevAt) < (fast ? 20000L : 120000L))
                return false;
            // The busy flag lets only one cycle run at once; it is cleared in the finally block
            // even when the cycle throws.
            if (Interlocked.CompareExchange(ref _licDevBusy, 1, 0) != 0)
                return false;
            // The start time is stamped before queuing, so the throttle counts from launch, not
            // from completion.
            Interlocked.Exchange(ref _licDevAt, now);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    try { LicDevCycle(); }
                    catch { }
                }
                finally
                {
                    Interlocked.Exchange(ref _licDevBusy, 0);
                }
            });
            return true;
        }

        private void LicDevKickReport()
        {
            // If the fast kick is refused for any reason, a follow-up is scheduled for when the 20
            // s window reopens.
            if (!LicDevKickNow(true))
                LicDevAgainAfter(20000L);
        }

        // 这一轮节流没赶上时, 过一段时间再补一轮.
        private void LicDevAgainAfter(long gapMs)
        {
            if (TestMode.On || DeviceRole() == "slave") return;
            // _licDevAgain allows a single pending follow-up; further calls are ignored until its
            // timer fires.
            if (Interlocked.CompareExchange(ref _licDevAgain, 1, 0) != 0) return;
            // Wait is what remains of the window: gap 20000 with the last start 5000 ms ago gives
            // 15000. It never drops below 3000, and 500 ms is added so the timer lands just after
            // the window reopens.
            long wait = gapMs - (LicRemoteNowMs() - Interlocked.Read(ref _licDevAt));
            if (wait < 3000L) wait = 3000L;
            try
            {
                TimerCallback cb = _ =>
                {
                    // The flag is cleared before the work so the callback itself may schedule
                    // another follow-up.
                    Interlocked.Exchange(ref _licDevAgain, 0);
                    try
                    {
                        // Only re-kicks while something is unreported; since LicDevKickReport can
                        // reschedule, this repeats until a kick starts or nothing is left.
                        if (LicDevHasUnreported()) LicDevKickReport();
                    }
                    catch { }
                };
                // One-shot timer (period -1). It is kept in _licDevAgainTimer so it stays
                // referenced, and any earlier timer is disposed.
                var t = new System.Threading.Timer(cb, null, wait + 500L, -1L);
                System.Threading.Timer old = Interlocked.Exchange(ref _licDevAgainTimer, t);
                if (old != null) old.Dispose();
            }
            catch
            {
                // If the timer cannot be created, the flag is reset so a later call can try again.
                Interlocked.Exchange(ref _licDevAgain, 0);
            }
        }

        private bool LicDevHasUnreported()
        {
            lock (_licDevLock)
            {
                bool bad;
                List<LicDevRow> rows = LicDevRowsLocked(out bad);
                for (int i = 0; i < rows.Count; i++)
                {
                    LicDevRow r = rows[i];
                    // A row needs reporting when its state is sent, done or fail and differs from
                    // Rep, the last state the cloud acknowledged.
                    if (r.State != r.Rep &&
                        (r.State == "sent" || r.State == "done" || r.State == "fail"))
                        return true;
                }
            }
            return false;
        }

        private void LicDevCycle()
        {
            string machine = WsLicMachine();
            // A cycle needs an 8-character machine id.
            if (machine == null || machine.Length != 8) return;
            string key = LicClock.SealGet("pullkey");
            // Without a pull key, one remote licence GET is tried and the key is read again; if
            // still empty, this cycle gives up.
            if (key.Length == 0)
            {
                try { LicRemoteJson("GET", "", true); }
                catch { }
                key = LicClock.SealGet("pullkey");
                if (key.Length == 0) return;
            }
            var reps = new List<string[]>();
            // reps records exactly which code/state pairs go into this request, so the
            // acknowledgement later marks only those.
            string done = LicDevDoneJson(reps);
            string nonce = LicRemoteNonce();
            long ts = LicRemoteTs();
            string tsText = ts.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The signature covers only "devpull|machine|nonce|ts", not the done payload.
            string sig = LicRemoteSign(key,
                "devpull|" + machine + "|" + nonce + "|" + tsText);
            Dictionary<string, object> res = LicRemoteParse(LicenseCrypto.CloudCall(
                "/devpull",
                "{\"machine\":" + JsonQuote(machine) + ",\"nonce\":" + JsonQuote(nonce)
                + ",\"ts\":" + tsText + ",\"sig\":" + JsonQuote(sig)
                + ",\"done\":" + done + "}"));
            // On a failed call with reports in flight, another attempt is scheduled about 120 s
            // after the last start.
            if (res == null)
            {
                if (reps.Count > 0) LicDevAgainAfter(120000L);
                return;
            }
            LicRemoteServerTime(res, machine, nonce);
            // On not-ok or keyPending nothing is absorbed, so the reports stay unacknowledged and
            // are sent again next cycle.
            if (!LicRemoteBool(res, "ok") || LicRemoteBool(res, "keyPending")) return;
            object reg = MiniJson.Get(res, "reg");
            // Only an explicit reg:false stops here; a missing reg continues.
            if (reg is bool && !(bool)reg) return;
            // The cloud time shown in the listing is only updated once the response passes these
            // checks.
            Interlocked.Exchange(ref _licDevCloudAt, LicRemoteNowMs());
            LicDevAbsorb(MiniJson.Get(res, "codes") as List<object>,
                LicRemoteBool(res, "all"), reps);
        }

        private string LicDevDoneJson(List<string[]> reps)
        {
            var sb = new StringBuilder("[");
            lock (_licDevLock)
            {
                bool bad;
                List<LicDevRow> rows = LicDevRowsLocked(out bad);
                // Up to 100 rows per request, scanned from the start of the list, using the same
                // test as LicDevHasUnreported.
                for (int i = 0; i < rows.Count && reps.Count < 100; i++)
                {
                    LicDevRow r = rows[i];
                    if (r.State == r.Rep) continue;
                    if (r.State != "sent" && r.State != "done" && r.State != "fail") continue;
                    if (reps.Count > 0) sb.Append(',');
                    sb.Append("{\"code\":").Append(JsonQuote(r.Code))
                        .Append(",\"dev\":").Append(JsonQuote(r.Dev))
                        .Append(",\"state\":").Append(JsonQuote(r.State))
                        .Append(",\"how\":").Append(JsonQuote(r.How))
                        .Append(",\"exp\":").Append(JsonQuote(r.DoneExp))
                        .Append(",\"at\":").Append(JsonQuote(
                            r.State == "sent" ? r.SentAt : r.DoneAt))
                        .Append('}');
                    reps.Add(new string[] { r.Code, r.State });
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        private void LicDevAbsorb(List<object> codes, bool all, List<string[]> reps)
        {
            string now = LicDevNowIso();
            lock (_licDevLock)
            {
                bool bad;
                List<LicDevRow> rows = LicDevRowsLocked(out bad);
                // If the store cannot be read, nothing is applied, so the acknowledgements are
                // simply resent next cycle.
                if (bad) return;
                bool changed = false;
                for (int i = 0; i < reps.Count; i++)
                {
                    for (int j = 0; j < rows.Count; j++)
                    {
                        // An acknowledgement counts only while the row still has the state that
                        // was reported; if it moved (e.g. sent to done) during the call, Rep lags
                        // and the new state goes out next cycle.
                        if (rows[j].Code == reps[i][0] && rows[j].State == reps[i][1]
                            && rows[j].Rep != reps[i][1])
                        {
                            rows[j].Rep = reps[i][1];
                            changed = true;
                        }
                    }
                }
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // At most the first 500 items are considered; non-object items are skipped.
                for (int i = 0; codes != null && i < codes.Count && i < 500; i++)
                {
                    var item = codes[i] as Dictionary<string, object>;
                    if (item == null) continue;
                    string code = LicenseCrypto.Normalize(MiniJson.Str(item, "code"));
                    string dev = LicDevDigits(MiniJson.Str(item, "dev"), 8);
                    string kind, exp;
                    // The code must pass PeekDevCode for that device, which also yields kind and
                    // expiry; rejected items are not marked seen.
                    if (!LicenseCrypto.PeekDevCode(code, dev, out kind, out exp)) continue;
                    // Codes already in the ledger are marked seen too, so the "all" pass below
                    // does not expire them.
                    seen.Add(code);
                    bool known = false;
                    for (int j = 0; j < rows.Count; j++)
                    {
                        if (rows[j].Code == code) { known = true; break; }
                    }
                    // Existing rows are never overwritten by cloud data.
                    if (known) continue;
                    var row = new LicDevRow();
                    row.Code = code;
                    row.Dev = dev;
                    row.Kind = kind;
                    row.Exp = exp;
                    row.At = LicDevClip(MiniJson.Str(item, "at"), AiqTokMax);
                    row.Got = now;
                    rows.Add(row);
                    changed = true;
                }
                // When the cloud says its list is complete, rows still in "wait" that it did not
                // list become "gone"; a missing codes list skips this.
                if (all && codes != null)
                {
                    for (int j = 0; j < rows.Count; j++)
                    {
                        if (rows[j].State == "wait" && !seen.Contains(rows[j].Code))
                        {
                            rows[j].State = "gone";
                            changed = true;
                        }
                    }
                }
                // Caps the ledger at 2000 by removing done or gone rows from the front. With 2003
                // rows the first three such rows go; if there are too few, the list stays above
                // the cap. The list is saved either way.
                if (rows.Count > 2000)
                {
                    int excess = rows.Count - 2000;
                    int k = 0;
                    while (k < rows.Count && excess > 0)
                    {
                        if (rows[k].State == "done" || rows[k].State == "gone")
                        {
                            rows.RemoveAt(k);
                            excess--;
                        }
                        else k++;
                    }
                    changed = true;
                }
                if (changed) LicDevSaveLocked();
            }
        }

        private string LicDirFile()
        { return Path.Combine(StoreDir(), "lic-direct.json"); }

        private List<LicDirRow> LicDirRowsLocked(out bool bad)
        {
            bad = false;
            // After the first successful load the cached list is returned and the file is not read
            // again.
            if (_licDirRows != null) return _licDirRows;
            string file = LicDirFile();
            var rows = new List<LicDirRow>();
            // A missing file counts as an empty ledger and is cached.
            if (!File.Exists(file))
            {
                _licDirRows = rows;
                return rows;
            }
            // For 60 s after a failed read, calls report bad without touching the disk; failures
            // are never cached, so reading resumes afterwards.
            if (LicRemoteNowMs() - _licDirBadAt < 60000L)
            {
                bad = true;
                return rows;
            }
            // Up to three attempts 100 ms apart; rows from a failed attempt are cleared.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var doc = MiniJson.Parse(File.ReadAllText(file, Encoding.UTF8))
                        as Dictionary<string, object>;
                    var list = doc == null ? null : MiniJson.Get(doc, "list") as List<object>;
                    // A document without a list is treated as unreadable rather than empty.
                    if (list == null) throw new FormatException("list");
                    for (int i = 0; i < list.Count; i++)
                    {
                        var item = list[i] as Dictionary<string, object>;
                        if (item == null) continue;
                        var row = new LicDirRow();
                        row.Code = LicenseCrypto.Normalize(MiniJson.Str(item, "code"));
                        if (row.Code.Length == 0) continue;
                        row.How = MiniJson.Str(item, "how");
                        row.Exp = MiniJson.Str(item, "exp");
                        row.At = MiniJson.Str(item, "at");
                        row.Rep = LicRemoteBool(item, "rep");
                        rows.Add(row);
                    }
                    _licDirRows = rows;
                    return rows;
                }
                catch
                {
                    rows.Clear();
                }
                try { Thread.Sleep(100); }
                catch { }
            }
            // When bad is set, _licDirRows stays unset, so LicDirSaveLocked writes nothing and an
            // unreadable file is not replaced by an empty list.
            bad = true;
            _licDirBadAt = LicRemoteNowMs();
            try
            {
                BootLog.Mark("[licdirect] lic-direct.json unreadable, not writing this time");
            }
            catch { }
            return rows;
        }

        private void LicDirSaveLocked()
        {
            List<LicDirRow> rows = _licDirRows;
            // Nothing loaded means nothing to save.
            if (rows == null) return;
            // Caps the file at 200 rows, each round dropping the first reported row, or the first
            // row if none are reported; 202 rows with reported rows at 5 and 9 lose those two.
            while (rows.Count > 200)
            {
                int drop = -1;
                for (int i = 0; i < rows.Count && drop < 0; i++)
                {
                    if (rows[i].Rep) drop = i;
                }
                rows.RemoveAt(drop < 0 ? 0 : drop);
            }
            var sb = new StringBuilder("{\"v\":1,\"list\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                LicDirRow r = rows[i];
                if (i > 0) sb.Append(",\n");
                sb.Append("{\"code\":").Append(JsonQuote(r.Code))
                    .Append(",\"how\":").Append(JsonQuote(r.How))
                    .Append(",\"exp\":").Append(JsonQuote(r.Exp))
                    .Append(",\"at\":").Append(JsonQuote(r.At))
                    .Append(",\"rep\":").Append(r.Rep ? "true" : "false")
                    .Append('}');
            }
            sb.Append("]}\n");
            try
            {
                // Write errors are swallowed; the in-memory list stays current and the next save
                // writes it again.
                Directory.CreateDirectory(StoreDir());
                WriteAtomic(LicDirFile(), new UTF8Encoding(false).GetBytes(sb.ToString()));
            }
            catch { }
        }

        private string LicDirDoneJson(List<string> reps)
        {
            var sb = new StringBuilder("[");
            lock (_licDirLock)
            {
                bool bad;
                List<LicDirRow> rows = LicDirRowsLocked(out bad);
                // Up to 100 unreported rows; their codes go into reps so LicDirTake can mark them
                // once the cloud acknowledges.
                for (int i = 0; i < rows.Count && reps.Count < 100; i++)
                {
                    LicDirRow r = rows[i];
                    if (r.Rep) continue;
                    if (reps.Count > 0) sb.Append(',');
                    sb.Append("{\"code\":").Append(JsonQuote(r.Code))
                        .Append(",\"how\":").Append(JsonQuote(r.How))
                        .Append(",\"exp\":").Append(JsonQuote(r.Exp))
                        .Append(",\"at\":").Append(JsonQuote(r.At))
                        .Append('}');
                    reps.Add(r.Code);
                }
            }
            return sb.Append(']').ToString();
        }

        private void LicDirTake(Dictionary<string, object> p, string machine,
            List<string> reps)
        {
            var codes = MiniJson.Get(p, "codes") as List<object>;
            // Any non-null "acked" value counts as an acknowledgement of every code in reps.
            bool acked = MiniJson.Get(p, "acked") != null;
            lock (_licDirLock)
            {
                bool bad;
                List<LicDirRow> rows = LicDirRowsLocked(out bad);
                bool changed = false;
                if (acked && !bad)
                {
                    for (int i = 0; i < reps.Count; i++)
                    {
                        for (int j = 0; j < rows.Count; j++)
                        {
                            if (rows[j].Code == reps[i] && !rows[j].Rep)
                            {
                                rows[j].Rep = true;
                                changed = true;
                            }
                        }
                    }
                }
                if (changed) LicDirSaveLocked();
                // Without a codes list the pending list is left as it was; a present list, even
                // empty, replaces it.
                if (codes == null) return;
                var pending = new List<string>();
                // Up to 100 distinct codes that LicDirAccept allows for this machine and that are
                // not already in the ledger.
                for (int i = 0; i < codes.Count && pending.Count < 100; i++)
                {
                    var item = codes[i] as Dictionary<string, object>;
                    string code = LicenseCrypto.Normalize(
                        item == null ? "" : MiniJson.Str(item, "code"));
                    if (code.Length == 0 || pending.Contains(code)
                        || !LicDirAccept(code, machine))
                        continue;
                    bool known = false;
                    for (int j = 0; j < rows.Count && !known; j++)
                    {
                        if (rows[j].Code == code) known = true;
                    }
                    if (!known) pending.Add(code);
                }
                _licDirPending = pending;
            }
        }

        private static bool LicDirAccept(string code, string machine)
        {
            // The code must parse for this machine and name it. A pack needs an item list, a term
            // needs one of the listed purposes, and any other kind is refused.
            LicenseHit hit = LicenseCrypto.Parse(code, machine);
            if (!hit.Ok || hit.Machine != machine) return false;
            if (hit.Kind == "pack") return hit.Items != null;
            if (hit.Kind != "term") return false;
            string purpose = hit.Purpose ?? "";
            return purpose == "open" || purpose == "yun" || purpose == "chain"
                || purpose == "webshop" || purpose == "slave" || purpose == "shop"
                || purpose == "role";
        }

        private string LicDirPendingJson()
        {
            var sb = new StringBuilder("[");
            lock (_licDirLock)
            {
                // Only the code strings are exposed to the caller.
                for (int i = 0; i < _licDirPending.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"code\":").Append(JsonQuote(_licDirPending[i])).Append('}');
                }
            }
            return sb.Append(']').ToString();
        }

        private void LicDirApplied(string code, string how, string exp)
        {
            code = LicenseCrypto.Normalize(code);
            if (code.Length == 0) return;
            // An empty how becomes "applied"; exp is kept only when exactly 10 characters long.
            how = LicDevClip(how, 20).ToLowerInvariant();
            if (how.Length == 0) how = "applied";
            exp = LicDevClip(exp, 10);
            lock (_licDirLock)
            {
                // The code leaves the pending list even when the store cannot be read.
                _licDirPending.Remove(code);
                bool bad;
                List<LicDirRow> rows = LicDirRowsLocked(out bad);
                if (bad) return;
                LicDirRow row = null;
                for (int i = 0; i < rows.Count && row == null; i++)
                {
                    if (rows[i].Code == code) row = rows[i];
                }
                // Recording the same how again does nothing; a different how overwrites the row
                // and marks it unreported again.
                if (row != null && row.How == how) return;
                if (row == null)
                {
                    row = new LicDirRow();
                    row.Code = code;
                    rows.Add(row);
                }
                row.How = how;
                row.Exp = exp.Length == 10 ? exp : "";
                row.At = LicDevNowIso();
                row.Rep = false;
                LicDirSaveLocked();
            }
            // Resetting the try counter gives the retry chain a fresh run; the first report is
            // tried about 20 s later.
            Interlocked.Exchange(ref _licDirTries, 0);
            LicDirAgainAfter(20000L);
        }

        private bool LicDirHasUnreported()
        {
            lock (_licDirLock)
            {
                bool bad;
                List<LicDirRow> rows = LicDirRowsLocked(out bad);
                for (int i = 0; i < rows.Count; i++)
                {
                    if (!rows[i].Rep) return true;
                }
            }
            return false;
        }

        private void LicDirAgainAfter(long ms)
        {
            if (TestMode.On) return;
            // Only one pending timer; unlike the device variant, ms is used as given.
            if (Interlocked.CompareExchange(ref _licDirAgain, 1, 0) != 0) return;
            try
            {
                TimerCallback cb = _ =>
                {
                    Interlocked.Exchange(ref _licDirAgain, 0);
                    try { LicDirReportNow(); }
                    catch { }
                };
                var t = new System.Threading.Timer(cb, null, ms, -1L);
                System.Threading.Timer old = Interlocked.Exchange(ref _licDirTimer, t);
                if (old != null) old.Dispose();
            }
            catch
            {
                Interlocked.Exchange(ref _licDirAgain, 0);
            }
        }

        private void LicDirReportNow()
        {
            if (!LicDirHasUnreported()) return;
            // Shares the busy flag with the remote licence cycle; if that is running, the report
            // is retried in 20 s.
            if (Interlocked.CompareExchange(ref _licRemoteBusy, 1, 0) != 0)
            {
                LicDirAgainAfter(20000L);
                return;
            }
            try
            {
                try
                {
                    // A successful cycle updates _licRemoteAt to now.
                    if (LicRemoteCycle(true)) _licRemoteAt = LicRemoteNowMs();
                }
                catch { }
            }
            finally
            {
                Interlocked.Exchange(ref _licRemoteBusy, 0);
            }
            // Retries every 120 s while rows are unreported; the counter ends the chain after nine
            // reschedules until LicDirApplied resets it. Busy retries do not count.
            if (LicDirHasUnreported() && Interlocked.Increment(ref _licDirTries) < 10)
                LicDirAgainAfter(120000L);
        }

        private string AppRoot()
        {
            // The parent of the web folder, or the web folder itself if the path cannot be
            // resolved.
            try { return Path.GetFullPath(Path.Combine(_www, "..")); }
            catch { return _www; }
        }

        private void StartTamperGuard()
        {
            try
            {
                // The agent gets the app root, web and data folders, the device id and a predicate
                // comparing CashierQuietTicks with 30000000; a failure here still lets the licence
                // load below run.
                TamperGuard.StartAgent(AppRoot(), _www, _dataDir,
                    _deviceId,
                    // 收款中先不杀程序: 正在开的单忙完再说.
                    () => CashierQuietTicks()
                        < 30000000L);
            }
            catch { }
            try { HostLicense.Get(_dataDir); } catch { }
        }

        private string ServeBlockReason()
        {
            // A tripped tamper state wins over any licence reason, and Touch is called on each
            // such request.
            if (TamperState.Tripped)
            {
                try { TamperGuard.Touch(AppRoot(), _www, _dataDir, _deviceId); }
                catch { }
                return "tampered";
            }
            return HostLicense.BlockCode(_dataDir, HubKind() == "slave");
        }

        private string LicenseGateNow(HostLicense.State s)
        {
            // A null block code becomes an empty string, so callers can test the length.
            return HostLicense.BlockCodeOf(s, HubKind() == "slave", true) ?? "";
        }

        // 分机以授权/防篡改为由拒收推送时, 每个 IP 十分钟最多记一次日志.
        private bool NotePushRefused(string ip, string got)
        {
            // Returns false unless the reply has an error that starts with "license_" or is
            // "tampered"; true means it was such a refusal, whether or not it gets logged.
            if (string.IsNullOrEmpty(got)
                || got.IndexOf("\"error\"", StringComparison.Ordinal) < 0)
                return false;
            string err = PrinterBridge.JsonStr(got, "error") ?? "";
            if (!err.StartsWith("license_", StringComparison.Ordinal) && err != "tampered")
                return false;
            // Ticks divided by 10000 give milliseconds, so 600000 is ten minutes; now < last also
            // logs again if the clock went back.
            long now = DateTime.UtcNow.Ticks / 10000L;
            bool log;
            lock (_pushRefusedAt)
            {
                long last;
                // A null IP shares the key "" with other missing addresses.
                log = !_pushRefusedAt.TryGetValue(ip ?? "", out last)
                    || now - last >= 600000L || now < last;
                if (log) _pushRefusedAt[ip ?? ""] = now;
            }
            if (!log) return true;
            string name = "";
            try
            {
                lock (_peerLock)
                {
                    // The peer name comes from the first _peers entry whose first element equals
                    // the IP; failures leave it empty.
                    for (int i = 0; i < _peers.Count; i++)
                    {
                        if (_peers[i][0] == ip)
                        {
                            name = _peers[i][2] ?? "";
                            break;
                        }
                    }
                }
            }
            catch { }
            try
            {
                BootLog.Mark("[push] slave " + ip + (name.Length > 0 ? " " + name : "")
                    + " refused /api/ingest: " + err
                    + " (its own gate; this push was dropped, it catches up after it is licensed)");
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Returns null to let the request through, or a response that stops it. Update routes are
        /// always refused; relay and webshop routes only when their test flags are off.
        /// </summary>
        private HttpRes TestModeBlock(HttpReq req, string path,
            string method)
        {
            if (path.StartsWith("/api/update/",
                StringComparison.OrdinalIgnoreCase))
                return Json(403, "{\"ok\":false,\"error\":\"test_mode\"}");
            if (path.StartsWith("/api/relay",
                StringComparison.OrdinalIgnoreCase) && !TestMode.RelayOk)
                return Json(403, "{\"ok\":false,\"error\":\"test_mode\"}");
            if (path.StartsWith("/api/webshop",
                StringComparison.OrdinalIgnoreCase) && !TestMode.WebShopOk)
                return Json(403, "{\"ok\":false,\"error\":\"test_mode\"}");
            // These three routes each have one test-mode allowance; otherwise they fall through to
            // the 403 below.
            if (path == "/api/office-pos" && OffinTestUrlOk())
                return null;
            if (path == "/api/chain" && TestMode.RelayOk)
                return null;
            if (path == "/api/yun-all" && YunImg.IsSlaveDir(_dataDir))
                return null;
            if (path == "/api/chain" || path == "/api/office-pos"
                || path == "/api/yun-all")
                return Json(403, "{\"ok\":false,\"error\":\"test_mode\"}");
            // Remote licence calls get a 200 carrying an error, not an HTTP failure.
            if (path == "/api/license/remote")
                return Json(200, "{\"ok\":false," + "\"error\":\"test_mode\"}");
            if (path == "/api/license/parse")
            {
                // Parsing works offline in test mode: POST only, with machine from the body or
                // else the query string.
                if (method != "POST") return Json(405, "{\"ok\":false}");
                string pb = BodyText(req.Body);
                string pc = PrinterBridge.JsonStr(pb, "code");
                string pm = PrinterBridge.JsonStr(pb, "machine");
                if (pm.Length == 0) pm = QueryVal(req.Path, "machine");
                return Json(200,
                    LicenseCrypto.ToJson(LicenseCrypto.Parse(pc, pm)));
            }
            return null;
        }

        private string VfsDir()
        { return Path.Combine(_dataDir, "verifactu"); }
        private string VfsStateFile()
        { return Path.Combine(VfsDir(), "vf-start-state.json"); }
        private string VfsStartFile()
        { return Path.Combine(VfsDir(), "start.json"); }

        private static long VfsReadTestOffset()
        {
            // Only in test mode. The variable may be integer milliseconds or ISO text, and the
            // offset is target minus now, so a target 1000 ms ahead gives +1000. Unparseable
            // values give 0.
            if (!TestMode.On) return 0;
            string s = (Environment.GetEnvironmentVariable(
                "TORRELOR_TEST_VF_NOW") ?? "").Trim();
            if (s.Length == 0) return 0;
            long v;
            if (!long.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v))
            {
                v = VfsParseIsoMs(s);
                if (v <= 0) return 0;
            }
            return v - VfStart.ToMs(DateTime.UtcNow);
        }

        private static long VfsParseIsoMs(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return 0;
            DateTime d;
            // Text without a zone is taken as UTC and zoned text is converted to UTC; failure
            // yields 0.
            if (!DateTime.TryParse(iso,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out d)) return 0;
            return VfStart.ToMs(DateTime.SpecifyKind(d, DateTimeKind.Utc));
        }

        private long VfsNowMs()
        {
            long now;
            // LicClock is preferred, with the system UTC clock if it throws; the test offset is
            // then added.
            try { now = LicClock.NowMs(); }
            catch { now = VfStart.ToMs(DateTime.UtcNow); }
            return now + VfsTestOffsetMs;
        }

        /// <summary>
        /// Truncates to whole seconds, e.g. 12345 gives 12000; zero or negative gives 0.
        /// </summary>
        private static long VfsFloorSec(long ms)
        { return ms > 0 ? (ms / 1000) * 1000 : 0; }
    }
}
