/*
 * Runs the office link of the local HTTP host. A loopback-only endpoint reads the link status,
 * sets the daily close time, clears the link, or checks a company code against the office cloud
 * and stores it with its POS code. A push routine sums the last 32 days of sales, signs each day
 * and uploads only the days whose signature changed. Shared state lives in the office-pos file and
 * is always read and rewritten under _officeLock. The endpoint resets retry state and signals
 * _officeWake, and each push records its result through OfficePosMark.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Serialization;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Only callers on the loopback address are served, and a hub that reports "slave" is
        /// refused. GET returns the status JSON. POST takes one of three paths: a close time alone,
        /// an empty code (stop), or a code to check and save. Most outcomes answer HTTP 200 with an
        /// "ok" flag and an error word, so the caller reads the JSON rather than the status.
        /// </summary>
        private HttpRes HandleOfficePos(HttpReq req, string method)
        {
            if (req == null || !IsLoopbackIp(req.RemoteIp))
                return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            if (HubKind() == "slave")
                return Json(403, "{\"ok\":false,\"error\":\"slave\"}");
            if (method == "GET")
                return Json(200, OfficePosStatusJson());
            if (method != "POST")
                return Json(405, "{\"ok\":false}");

            string body = BodyText(req.Body);
            // The body is treated as a close-time update only when it holds "closeAt" and no
            // "code" key. The test is a plain substring test, so a body that carries both keys
            // falls through to the code path.
            if (body.IndexOf("\"closeAt\"", StringComparison.Ordinal) >= 0 && body.IndexOf("\"code\"", StringComparison.Ordinal) < 0)
            {
                string closeAt = NormOfficeCloseAt(ShopTicketSync.JsonStr(body, "closeAt"));
                if (closeAt.Length == 0)
                    return Json(200, "{\"ok\":false,\"error\":\"bad_close_at\"}");
                // A failed state read returns "busy" and writes nothing, so a half-read file is
                // never saved back over the real one.
                lock (_officeLock) { OfficePosState t = ReadOfficePos(); if (t.ReadFailed) return Json(200, "{\"ok\":false,\"error\":\"busy\"}"); t.CloseAt = closeAt; WriteOfficePos(t); }
                // The cached close minute is updated after the file write, and the wake handle is
                // then signalled so the new time takes effect without waiting.
                _officeCloseMin = OfficeCloseMinutes(closeAt);
                try { _officeWake.Set(); } catch { }
                return Json(200, "{\"ok\":true,\"closeAt\":" + JsonQuote(closeAt) + "}");
            }

            string code = NormOfficeCode(ShopTicketSync.JsonStr(body, "code"));
            string machine = FormatShownMachine(ShopTicketSync.JsonStr(body, "deviceId"));
            string posCode = NormOfficePosCode(ShopTicketSync.JsonStr(body, "posCode"));
            // A device id that yields no eight-digit number falls back to the number derived from
            // this host's own id.
            if (machine.Length == 0)
                machine = ShownMachine();

            // An empty or all-invalid code stops the link. The code, company and error fields are
            // cleared, but PosCode and the Sent signatures stay in the file.
            if (code.Length == 0)
            {
                lock (_officeLock)
                {
                    OfficePosState t = ReadOfficePos();
                    if (t.ReadFailed) return Json(200, "{\"ok\":false,\"error\":\"busy\"}");
                    t.Code = "";
                    t.Company = "";
                    t.LastError = "";
                    t.LastTry = 0;
                    if (machine.Length > 0)
                        t.DeviceId = machine;
                    string sn = ReadOfficeShopName();
                    if (sn.Length > 0)
                        t.ShopName = sn;
                    WriteOfficePos(t);
                }
                _officeOn = false;
                Interlocked.Exchange(ref _officeRetryAt, 0L);
                return Json(200, "{\"ok\":true,\"stopped\":true}");
            }

            // With no POS code in the request, the stored one is reused only when the same company
            // code is already saved. A new code always needs its POS code.
            if (posCode.Length == 0)
            {
                lock (_officeLock)
                {
                    OfficePosState prev = ReadOfficePos();
                    if (string.Equals(prev.Code, code, StringComparison.Ordinal))
                        posCode = prev.PosCode ?? "";
                }
                if (posCode.Length == 0)
                    return Json(200, "{\"ok\":false,\"error\":\"need_pos_code\"}");
            }

            int infoStatus;
            // The code is checked against the cloud's /info endpoint before anything is saved. A
            // usable answer needs HTTP 200, an ok body and a non-empty "name", clipped to 120
            // characters.
            string info = OfficeHttp("GET", OfficeCloud + "/info?code=" + Uri.EscapeDataString(code), null, null, out infoStatus);
            string company = "";
            if (infoStatus == 200 && OfficeBodyOk(info))
                company = ClipOfficeText(ShopTicketSync.JsonStr(info, "name"), 120);
            if (company.Length == 0)
            {
                string infoErr = ShopTicketSync.JsonStr(info ?? "", "error");
                try { BootLog.Mark("[office] save: /info http=" + infoStatus.ToString(CultureInfo.InvariantCulture) + (infoErr.Length > 0 ? " srv=" + ClipOfficeText(infoErr, 40) : "")); } catch { }
                // Status 0 from OfficeHttp is reported as "offline".
                if (infoStatus == 0)
                    return Json(200, "{\"ok\":false,\"error\":\"offline\"}");
                // A 200 answer that still gave no company name counts as a bad code, the same as
                // 404 or a not_found or no_company error. Any other status is passed back as a
                // server error.
                if (infoStatus == 404 || infoStatus == 200 || infoErr == "no_company" || infoErr == "not_found")
                    return Json(200, "{\"ok\":false,\"error\":\"bad_code\"}");
                return Json(200, "{\"ok\":false,\"error\":\"server\",\"status\":" + infoStatus.ToString(CultureInfo.InvariantCulture) + "}");
            }

            lock (_officeLock)
            {
                OfficePosState st = ReadOfficePos();
                if (st.ReadFailed) return Json(200, "{\"ok\":false,\"error\":\"busy\"}");
                // Switching to a different company code clears the sent-day signatures, LastUpload
                // and StockSig. The next push then resends every day and the stock for the new
                // company instead of trusting signatures made for the old one.
                bool changed = !string.Equals(st.Code, code, StringComparison.Ordinal);
                // DoneDay is reset, so the next full push writes a fresh one.
                st.Code = code; st.Company = company; st.PosCode = posCode; st.LastError = ""; st.LastTry = 0; st.DoneDay = "";
                if (machine.Length > 0)
                    st.DeviceId = machine;
                string sn = ReadOfficeShopName();
                if (sn.Length > 0)
                    st.ShopName = sn;
                if (changed) { st.Sent.Clear(); st.LastUpload = ""; st.StockSig = ""; }
                WriteOfficePos(st);
            }
            // The quick-fail count and retry time are reset, and _officeForce is set to 1, so the
            // next cycle pushes at once instead of waiting out an earlier backoff.
            _officeQuickFails = 0;
            Interlocked.Exchange(ref _officeRetryAt, 0L);
            Interlocked.Exchange(ref _officeForce, 1);
            try { _officeWake.Set(); } catch { }
            OffinKick();
            return Json(200, "{\"ok\":true,\"code\":" + JsonQuote(code) + ",\"company\":" + JsonQuote(company) + "}");
        }

        /// <summary>
        /// The state is read under the lock, but the JSON is built outside it. The POS code itself
        /// is never written out, only whether one exists.
        /// </summary>
        private string OfficePosStatusJson()
        {
            OfficePosState s;
            lock (_officeLock) s = ReadOfficePos();
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"code\":").Append(JsonQuote(s.Code ?? ""));
            sb.Append(",\"company\":").Append(JsonQuote(s.Company ?? ""));
            sb.Append(",\"hasPosCode\":").Append(string.IsNullOrEmpty(s.PosCode) ? "false" : "true");
            sb.Append(",\"deviceId\":").Append(JsonQuote(s.DeviceId ?? ""));
            sb.Append(",\"shopName\":").Append(JsonQuote(s.ShopName ?? ""));
            sb.Append(",\"lastUpload\":").Append(JsonQuote(s.LastUpload ?? ""));
            string le = s.LastError ?? "";
            // With no stored error but a code and no POS code, a derived error is shown. It is
            // "pos_code_read" when the stored POS code could not be read, else "need_pos_code".
            if (le.Length == 0 && !string.IsNullOrEmpty(s.Code) && string.IsNullOrEmpty(s.PosCode))
                le = s.PosCodeBad ? "pos_code_read" : "need_pos_code";
            sb.Append(",\"lastError\":").Append(JsonQuote(le));
            sb.Append(",\"doneDay\":").Append(JsonQuote(s.DoneDay ?? ""));
            string closeAt = NormOfficeCloseAt(s.CloseAt);
            // A stored close time that does not normalise is replaced by OfficeDefaultCloseAt, so
            // the field is never empty.
            sb.Append(",\"closeAt\":").Append(JsonQuote(closeAt.Length > 0 ? closeAt : OfficeDefaultCloseAt));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Returns 0 when there is nothing to send or the push is skipped, 1 after an accepted
        /// upload, -1 for a missing POS code, a missing device number or a rejected upload, and -2
        /// when the sales file or the index cannot be built. err carries the short error word.
        /// </summary>
        private int OfficePushCore(OfficePosState state, bool quick, int timeoutMs, out string err)
        {
            err = "";
            if (HubKind() == "slave")
                return 0;
            if (state == null || string.IsNullOrEmpty(state.Code) || string.IsNullOrEmpty(state.Company))
                return 0;

            // Days use the local calendar date in yyyy-MM-dd form, and these strings are the keys
            // of state.Sent.
            DateTime today = DateTime.Now.Date;
            string todayDay = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string yesterdayDay = today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            DateTime sum1d = today;
            // The window starts 31 days before today and runs through today. For example, if today
            // is the 31st of a 31-day month, it covers from the last day of the month before
            // through today: 32 days in all.
            DateTime sum1m = today.AddDays(-1).AddDays(-30);
            List<string> days = new List<string>();
            for (DateTime cur = sum1m; cur <= sum1d; cur = cur.AddDays(1))
                days.Add(cur.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            // Only a full (non-quick) run may record today as DoneDay. This value is passed to
            // OfficePosMark only on success or when nothing changed.
            string shownBeforeLock = quick ? null : todayDay;
            string machine = FormatShownMachine(state.DeviceId);
            if (machine.Length == 0) machine = ShownMachine();
            string shopName = ReadOfficeShopName();
            // The shop name from the settings file wins, and the stored one is used only when the
            // settings give none.
            if (shopName.Length == 0) shopName = state.ShopName ?? "";
            shopName = ClipOfficeText(shopName, ProdCodeMaxLen);

            if (string.IsNullOrEmpty(state.PosCode))
            {
                // Without a POS code nothing is uploaded, but the error is still recorded so the
                // status endpoint can show it.
                err = state.PosCodeBad ? "pos_code_read" : "need_pos_code";
                OfficePosMark(state, machine, shopName, days, null, null, err, null);
                OfficeLogPush(-1, err, 0, null, quick, 0, false);
                return -1;
            }

            string salesPath = SalesFile();
            List<string> recent = CopyOfficeRecentSales();
            bool readOk;
            byte[] data = ReadOfficeSalesBytes(salesPath, out readOk);
            // An unreadable sales file aborts this round with -2. A null buffer with readOk true
            // only means there is no file, and the round goes on with the in-memory sales.
            if (!readOk)
            {
                err = "read";
                OfficeLogPush(-2, err, 0, null, quick, 0, false);
                return -2;
            }

            Dictionary<string, string> sigs = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> amtsOut = new Dictionary<string, string>(StringComparer.Ordinal);
            List<string> pushDays = new List<string>();
            HashSet<string> needSum = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < days.Count; i++)
            {
                string day = days[i];
                string prev;
                bool had = state.Sent.TryGetValue(day, out prev);
                // In quick mode a day already sent, other than today and yesterday, keeps its
                // stored signature and is not summed again. Every other day goes into needSum to
                // be recomputed.
                if (quick && had && day != todayDay && day != yesterdayDay)
                    sigs[day] = prev;
                else
                    needSum.Add(day);
            }

            /* Scan at lowered priority so the UI thread keeps the disk and the
               CPU; the priority is restored in the finally below and the file
               buffer is released once indexed. */
            string stockJson = null;
            ThreadPriority oldPrio = ThreadPriority.Normal;
            try
            {
                try { oldPrio = Thread.CurrentThread.Priority;
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
                // Builds the per-day aggregates for the needSum days from the file bytes and the
                // recent-sale copy.
                Dictionary<string, OffDay> byDay = OffDaysFor(data, needSum, recent);
                data = null;
                OffCtx offCtx = OffBuildCtx(byDay.Values);
                // A null index context aborts with -2 before any upload.
                if (offCtx == null) { err = "index"; OfficeLogPush(-2, err, 0, null, quick, 0, false); return -2; }
                for (int i = 0; i < days.Count; i++)
                {
                    string day = days[i];
                    OffDay agg;
                    // A day with no aggregate gets no fresh amount or signature in this round.
                    if (!byDay.TryGetValue(day, out agg)) continue;
                    string prevAmt;
                    bool hadAmt = state.Sent.TryGetValue(day, out prevAmt);

                    /* Extra charges for this day are swapped into the aggregate
                       only for the build, then restored. */
                    ShopTicketSync.DayCashSum savedPay = agg.All.Pay;
                    string amtJson;
                    try { agg.All.Pay = WhCobroPlus(savedPay, day); amtJson = OffDayAllJson(agg, offCtx); }
                    finally { agg.All.Pay = savedPay; }
                    string sig = OffSig(amtJson);
                    amtsOut[day] = amtJson;
                    sigs[day] = sig;
                    // A day is queued for upload when it was never sent or its new signature
                    // differs from the stored one.
                    if (!hadAmt || !string.Equals(prevAmt, sig, StringComparison.Ordinal))
                        pushDays.Add(day);
                }
                stockJson = OffStockJson();
            }
            finally
            {
                try { Thread.CurrentThread.Priority = oldPrio; } catch { }
            }

            string stockSig = stockJson != null ? OffSig(stockJson) : null;
            bool stockChanged = stockSig != null && !string.Equals(stockSig, state.StockSig ?? "", StringComparison.Ordinal);
            // When no day changed but the stock signature did, today is sent anyway so the stock
            // block has a day to travel with. This happens only if today has a freshly built
            // amount.
            if (pushDays.Count == 0)
            {
                if (stockChanged && amtsOut.ContainsKey(todayDay))
                    pushDays.Add(todayDay);
            }
            if (pushDays.Count == 0)
            {
                // Nothing to send: a full run still records signatures, LastUpload and DoneDay,
                // and a quick run writes nothing.
                if (!quick)
                    OfficePosMark(state, machine, shopName, days, sigs, null, "", shownBeforeLock);
                return 0;
            }
            // Without an eight-digit device number the batch has no key to file under, so the
            // round fails with "push".
            if (machine.Length == 0)
            {
                err = "push";
                OfficePosMark(state, machine, shopName, days, sigs, null, err, null);
                return -1;
            }
            // HubKind is read again right before the upload, so a hub that reports "slave" at this
            // point never sends, even if it did not at the start.
            if (HubKind() == "slave")
                return 0;
            // One timestamp stamps the stock block and every day in this batch.
            long nowMs = OfficeUnixMs();
            StringBuilder batch = new StringBuilder();
            // The payload has the shape
            // {"posShops":{device:{"deviceId","name","stock"?,"days":{day:{fields,"at"}}}}}. The
            // four closing braces end days, the device entry, posShops and the root.
            batch.Append("{\"posShops\":{");
            batch.Append(JsonQuote(machine));
            batch.Append(":{\"deviceId\":").Append(JsonQuote(machine));
            batch.Append(",\"name\":").Append(JsonQuote(shopName));
            if (stockJson != null)
            {
                batch.Append(",\"stock\":{\"at\":").Append(nowMs.ToString(CultureInfo.InvariantCulture));
                batch.Append(',').Append(stockJson).Append('}');
            }
            batch.Append(",\"days\":{");
            for (int i = 0; i < pushDays.Count; i++)
            {
                if (i > 0) batch.Append(',');
                string d = pushDays[i];
                batch.Append(JsonQuote(d));
                batch.Append(":{").Append(amtsOut[d]);
                batch.Append(",\"at\":").Append(nowMs.ToString(CultureInfo.InvariantCulture));
                batch.Append('}');
            }
            batch.Append("}}}}");

            long pushStart = OfficeUnixMs();
            int status;
            // The POS code is handed to OfficeHttp separately from the URL, and the company code
            // goes in the query string.
            string body = OfficeHttp("POST", OfficeCloud + "/pospush?code=" + Uri.EscapeDataString(state.Code),
                Encoding.UTF8.GetBytes(batch.ToString()), state.PosCode, timeoutMs, out status);
            if (status == 200 && OfficeBodyOk(body))
            {
                // Only on an accepted upload are the pushed days' signatures and the stock
                // signature stored, so a failed push leaves them marked unsent for the next round.
                OfficePosMark(state, machine, shopName, days, sigs, pushDays, "", shownBeforeLock, stockJson != null ? stockSig : null);
                OfficeLogPush(1, "", status, pushDays, quick, OfficeUnixMs() - pushStart, stockJson != null);
                return 1;
            }
            err = OfficeErrCode(status, body);
            // The failure path passes no pushed days, so Sent is unchanged and only the error and
            // LastTry are written.
            OfficePosMark(state, machine, shopName, days, sigs, null, err, null);
            OfficeLogPush(-1, err, status, ShopTicketSync.JsonStr(body ?? "", "error"), pushDays, quick, OfficeUnixMs() - pushStart, stockJson != null);
            return -1;
        }

        /// <summary>
        /// Maps an HTTP status and the server's error word to a short code, and the order of the
        /// checks matters. For example, a 403 with "expired" maps to "expired", while a 403 with
        /// any other word falls past the specific checks and ends as "push". A 429 or 5xx maps to
        /// "push" even if its body says not_found.
        /// </summary>
        private static string OfficeErrCode(int status, string body)
        {
            if (status == 0) return "offline";
            string se = ShopTicketSync.JsonStr(body ?? "", "error");
            if (status == 403 && se == "pos_code_bad") return "pos_code_bad";
            if (status == 403 && se == "pos_code_off") return "pos_code_off";
            if (status == 403 && se == "pos_code_other_shop") return "pos_code_other_shop";
            if (status == 401 || se == "auth") return "auth";
            if (status == 403 && se == "expired") return "expired";
            if (status == 429 || status >= 500) return "push";
            if (status == 404 || se == "not_found" || se == "no_company") return "not_found";
            return "push";
        }

        /// <summary>
        /// Overload without a stock signature, so StockSig is left untouched.
        /// </summary>
        private void OfficePosMark(OfficePosState sent, string machine, string shopName,
            List<string> days, Dictionary<string, string> amts, List<string> pushed, string error, string doneDay)
        { OfficePosMark(sent, machine, shopName, days, amts, pushed, error, doneDay, null); }

        /// <summary>
        /// Rereads the file under the lock and applies the result of a push that may have taken a
        /// long time. If the stored code or POS code no longer matches the one the push used, the
        /// result is dropped, so a stale push cannot overwrite a newer setup.
        /// </summary>
        private void OfficePosMark(OfficePosState sent, string machine, string shopName,
            List<string> days, Dictionary<string, string> amts, List<string> pushed, string error, string doneDay, string stockSig)
        {
            lock (_officeLock)
            {
                OfficePosState st = ReadOfficePos();
                if (!string.Equals(st.Code, sent.Code, StringComparison.Ordinal)) return;
                if (!string.Equals(st.PosCode, sent.PosCode, StringComparison.Ordinal)) return;
                // A device id is filled in only when none is stored yet, and a stored one is never
                // replaced here.
                if (machine != null && machine.Length > 0 && (st.DeviceId == null || st.DeviceId.Length == 0))
                    st.DeviceId = machine;
                if (shopName != null && shopName.Length > 0)
                    st.ShopName = shopName;
                if (pushed != null)
                {
                    for (int i = 0; i < pushed.Count; i++)
                    {
                        string day = pushed[i];
                        string sig;
                        // A pushed day is recorded only when a non-empty signature for it is
                        // present in amts.
                        if (amts != null && amts.TryGetValue(day, out sig) && sig.Length > 0)
                            st.Sent[day] = sig;
                    }
                }
                // Sent is trimmed to the current 32-day window before LastUpload is derived, so
                // old days do not pile up in the file.
                OfficePruneSent(st.Sent, days);
                if (amts != null)
                    st.LastUpload = OfficeContiguous(days, st.Sent, amts);
                st.LastError = error ?? "";
                // LastTry holds the Unix-millisecond time of the last failure and is 0 after a
                // success, which tells the retry logic whether it is backing off.
                if (st.LastError.Length > 0)
                    st.LastTry = OfficeUnixMs();
                else
                    st.LastTry = 0;
                if (!string.IsNullOrEmpty(doneDay))
                    st.DoneDay = doneDay;
                if (!string.IsNullOrEmpty(stockSig))
                    st.StockSig = stockSig;
                WriteOfficePos(st);
            }
        }

        /// <summary>
        /// Returns the last day of the unbroken run, from the oldest day in the window, whose
        /// stored signature equals the freshly computed one. For example, with days d1, d2 and d3,
        /// where d1 and d2 match and d3 differs, the result is d2. If d1 already differs, the
        /// result is "".
        /// </summary>
        private static string OfficeContiguous(List<string> days, Dictionary<string, string> sent, Dictionary<string, string> sigs)
        {
            string last = "";
            if (days == null || sent == null || sigs == null) return last;
            for (int i = 0; i < days.Count; i++)
            {
                string day = days[i];
                string a, b;
                if (!sent.TryGetValue(day, out a) || !sigs.TryGetValue(day, out b) || !string.Equals(a, b, StringComparison.Ordinal))
                    break;
                last = day;
            }
            return last;
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards, because removing from a Dictionary while
        /// enumerating its keys throws.
        /// </summary>
        private static void OfficePruneSent(Dictionary<string, string> sent, List<string> days)
        {
            if (sent == null || days == null) return;
            Dictionary<string, bool> keep = new Dictionary<string, bool>(StringComparer.Ordinal);
            for (int i = 0; i < days.Count; i++) keep[days[i]] = true;
            List<string> drop = new List<string>();
            foreach (string k in sent.Keys)
                if (!keep.ContainsKey(k)) drop.Add(k);
            for (int i = 0; i < drop.Count; i++) sent.Remove(drop[i]);
        }

        /// <summary>
        /// Sums one day from the sales file, then from the in-memory sales whose created_at (or
        /// createdAt) starts with that yyyy-MM-dd day. Both passes share one dedupe dictionary.
        /// Extra charges are added last, and any failure there is ignored, leaving the sales
        /// totals.
        /// </summary>
        private ShopTicketSync.DayCashSum SumOfficeDay(byte[] data, string day, List<string> recent)
        {
            ShopTicketSync.DayCashSum sum = new ShopTicketSync.DayCashSum();
            Dictionary<string, bool> dedupe = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (data != null && data.Length >= 2)
                ShopTicketSync.SumDayCashFile(data, day, sum, dedupe);
            if (recent != null)
                for (int i = 0; i < recent.Count; i++)
                {
                    string line = recent[i];
                    if (string.IsNullOrEmpty(line)) continue;
                    string at = ShopTicketSync.JsonStr(line, "created_at");
                    if (at.Length == 0) at = ShopTicketSync.JsonStr(line, "createdAt");
                    // Only the first ten characters, the date part, are compared, so a timestamp
                    // shorter than ten characters never matches.
                    string sd = at.Length >= 10 ? at.Substring(0, 10) : "";
                    if (sd != day) continue;
                    ShopTicketSync.AddSalePayParts(sum, line, dedupe);
                }
            try { WhCobroSumInto(sum, day, day); } catch { }
            return sum;
        }

        /* Reads the sales file, falling back to the shop file, with up to
           three attempts to ride out a writer's atomic replace. */
        private byte[] ReadOfficeSalesBytes(string salesPath, out bool ok)
        {
            // ok starts true, so a null return with ok true means neither file exists or both are
            // under two bytes.
            ok = true;
            for (int a = 0; a < 3; a++)
            {
                try
                {
                    if (!string.IsNullOrEmpty(salesPath) && File.Exists(salesPath))
                    {
                        var fi = new System.IO.FileInfo(salesPath);
                        // A file shorter than two bytes is treated as absent, and the shop file is
                        // tried next.
                        if (fi.Length >= 2)
                            return File.ReadAllBytes(salesPath);
                    }
                    string prod = ShopFile();
                    if (!string.IsNullOrEmpty(prod) && File.Exists(prod))
                    {
                        var fi2 = new System.IO.FileInfo(prod);
                        if (fi2.Length >= 2)
                            return File.ReadAllBytes(prod);
                    }
                    return null;
                }
                catch { }
                // A failed attempt waits 150 ms before the next one. With three attempts, giving
                // up takes about 450 ms.
                try { Thread.Sleep(150); } catch { }
            }
            /* after the retries the caller skips this round rather than
               publish a possibly wrong snapshot. */
            ok = false;
            return null;
        }

        private List<string> CopyOfficeRecentSales()
        {
            // The live sales are copied first, then the recent list, under _liveLock. The scan
            // then works on a private snapshot while the lists keep changing.
            lock (_liveLock)
            {
                List<string> copy = new List<string>(_recentSalesList.Count + _liveSales.Count);
                for (int i = 0; i < _liveSales.Count; i++) copy.Add(_liveSales[i]);
                for (int i = 0; i < _recentSalesList.Count; i++) copy.Add(_recentSalesList[i]);
                return copy;
            }
        }

        /* Office code file in the store dir. */
        private string OfficePosFile()
        {
            return Path.Combine(StoreDir(), "office-pos.json");
        }

        /// <summary>
        /// Returns "" when the settings file is missing, unreadable or has no shopName. The name is
        /// clipped to ProdCodeMaxLen.
        /// </summary>
        private string ReadOfficeShopName()
        {
            try
            {
                string f = ShopSettingsFile();
                string raw = StoreFile.ReadText(f);
                if (raw == null) return "";
                return ClipOfficeText(ShopTicketSync.JsonStr(raw, "shopName"), ProdCodeMaxLen);
            }
            catch { return ""; }
        }

        /// <summary>
        /// A missing _deviceId falls back to "dev", so the result is always a valid eight-digit
        /// number formatted as ####-####.
        /// </summary>
        private string ShownMachine()
        {
            string raw = _deviceId;
            if (raw == null || raw.Length == 0) raw = "dev";
            return FormatShownMachine(MachineDigits(raw));
        }

        /// <summary>
        /// Hashes the id with 32-bit FNV-1a constants. The product is computed as a double and
        /// wrapped by JsToUint32, so the hash follows JavaScript number arithmetic. 10000000 + h %
        /// 90000000 always lands in 10000000..99999999, which means exactly eight digits.
        /// </summary>
        private static string MachineDigits(string id)
        {
            if (string.IsNullOrEmpty(id)) id = "dev";
            uint h = 2166136261;
            for (int i = 0; i < id.Length; i++)
            {
                uint j = h ^ id[i];
                h = JsToUint32(j * 16777619.0);
            }
            return (10000000 + (int)(h % 90000000U)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Follows ECMAScript ToUint32. NaN, infinities and 0 give 0. Otherwise the value is
        /// truncated toward zero and taken modulo 2^32, and negatives wrap. For example, -1 gives
        /// 4294967295.
        /// </summary>
        private static uint JsToUint32(double n)
        {
            if (double.IsNaN(n) || double.IsInfinity(n) || n == 0) return 0;
            double x = n < 0 ? Math.Floor(-n) : Math.Floor(n);
            double r = x % 4294967296.0;
            if (n < 0)
            {
                if (r == 0) return 0;
                r = 4294967296.0 - r;
            }
            if (r < 0) r += 4294967296.0;
            return (uint)r;
        }

        /// <summary>
        /// Keeps the first eight digits and ignores every other character. For example,
        /// "ab12-34x5678" becomes "1234-5678". Fewer than eight digits give "".
        /// </summary>
        private static string FormatShownMachine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder datos = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9') datos.Append(c);
                if (datos.Length >= 8) break;
            }
            if (datos.Length != 8) return "";
            string d = datos.ToString();
            return d.Substring(0, 4) + "-" + d.Substring(4, 4);
        }

        /// <summary>
        /// Keeps only A-Z and 0-9 after folding a-z to upper case. For example, "ab-12 c" becomes
        /// "AB12C".
        /// </summary>
        private static string NormOfficeCode(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Upper-case a-z only (no Unicode upper-casing).
                if (c >= 'a' && c <= 'z') c = (char)(c - 32);
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tabs and line breaks become spaces and other control characters are dropped. max counts
        /// characters before the final Trim, so the result can be shorter than max.
        /// </summary>
        private static string ClipOfficeText(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || max < 1) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length && sb.Length < max; i++)
            {
                char c = s[i];
                if (c == '\r' || c == '\n' || c == '\t') c = ' ';
                if (c >= ' ') sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /* Fields of one day in the office payload. */
        internal static string OfficeDayFieldsJson(ShopTicketSync.DayCashSum o)
        {
            // Builds the inner fields only, without braces. The caller wraps them and may append
            // more fields such as "at".
            if (o == null) o = new ShopTicketSync.DayCashSum();
            StringBuilder b = new StringBuilder(200);
            b.Append("\"rev\":").Append(OfficeMoney(o.Turnover));
            b.Append(",\"cash\":").Append(OfficeMoney(o.Cash));
            b.Append(",\"card\":").Append(OfficeMoney(o.Card));
            b.Append(",\"bizum\":").Append(OfficeMoney(o.Bizum));
            b.Append(",\"voucher\":").Append(OfficeMoney(o.Voucher));
            b.Append(",\"refund\":").Append(OfficeMoney(o.ReturnAmt));
            b.Append(",\"n\":").Append(o.N.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"cashN\":").Append(o.NCash.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"cardN\":").Append(o.NCard.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"bizumN\":").Append(o.NBizum.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"voucherN\":").Append(o.NVoucher.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"refundN\":").Append(o.NReturn.ToString(CultureInfo.InvariantCulture));
            return b.ToString();
        }

        /* day signature. "v2|" tags the format so a serialization
           change can never collide with a stored v1 signature. */
        private static string OfficeAmountSig(ShopTicketSync.DayCashSum o)
        {
            if (o == null) o = new ShopTicketSync.DayCashSum();
            // Uses the same fields and OfficeMoney formatting as OfficeDayFieldsJson, so equal
            // totals always give an equal signature.
            return "v2|" + OfficeMoney(o.Turnover)
                + "|" + OfficeMoney(o.Cash)
                + "|" + OfficeMoney(o.Card)
                + "|" + OfficeMoney(o.Bizum)
                + "|" + OfficeMoney(o.Voucher)
                + "|" + OfficeMoney(o.ReturnAmt)
                + "|" + o.N.ToString(CultureInfo.InvariantCulture)
                + "|" + o.NCash.ToString(CultureInfo.InvariantCulture)
                + "|" + o.NCard.ToString(CultureInfo.InvariantCulture)
                + "|" + o.NBizum.ToString(CultureInfo.InvariantCulture)
                + "|" + o.NVoucher.ToString(CultureInfo.InvariantCulture)
                + "|" + o.NReturn.ToString(CultureInfo.InvariantCulture);
        }

        /* DPAPI-protected POS code so the office key is not stored in
           plaintext. Falls back to "" on failure. */
        private static string OfficePosCodeProtect(string key)
        {
            // LocalMachine scope binds the blob to this computer rather than to one user account.
            // OfficePosCodeEntropy must be the same when unprotecting.
            if (string.IsNullOrEmpty(key)) return "";
            try
            {
                byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(key), OfficePosCodeEntropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(protectedBytes);
            }
            catch { return ""; }
        }

        /* On failure returns "" and sets why to the exception type,
           HRESULT and message. */
        private static string OfficePosCodeUnprotect(string b64, out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(b64)) return "";
            byte[] dec;
            try
            {
                // Invalid Base64 also lands in the catch, as a FormatException.
                dec = ProtectedData.Unprotect(Convert.FromBase64String(b64), OfficePosCodeEntropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(dec);
            }
            catch (Exception ex1)
            {
                int hr0 = 0;
                try { hr0 = Marshal.GetHRForException(ex1); } catch { }
                // why reads as "<type> 0x<HRESULT in 8 hex digits> <message clipped to 120>".
                why = ex1.GetType().Name + " 0x" + hr0.ToString("X8", CultureInfo.InvariantCulture) + " " + ClipOfficeText(ex1.Message, 120);
                return "";
            }
        }

        /// <summary>
        /// Keeps printable ASCII except quote and backslash, up to 64 characters, so the code can
        /// be embedded in JSON or a header as is. For example, " ab\"c " becomes "abc".
        /// </summary>
        private static string NormOfficePosCode(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length && sb.Length < 64; i++)
            {
                char c = s[i];
                if (c >= ' ' && c < 127 && c != '"' && c != '\\') sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        private static string OfficeMoney(double n)
        {
            if (double.IsNaN(n) || double.IsInfinity(n)) n = 0;
            // Rounds to cents with halves away from zero, then drops trailing zeros and a bare
            // point. For example, 12.50 becomes "12.5", 3.00 becomes "3" and 0.004 becomes "0".
            n = Math.Round(n, 2, MidpointRounding.AwayFromZero);
            string s = n.ToString("0.00", CultureInfo.InvariantCulture);
            if (s.EndsWith("0", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            if (s.EndsWith("0", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            if (s.EndsWith(".", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            return s.Length == 0 || s == "-" ? "0" : s;
        }

        private static long OfficeUnixMs()
        {
            // Milliseconds since the Unix epoch in UTC, unaffected by the local time zone.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static bool OfficeBodyOk(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // A case-insensitive substring test that accepts "ok":true with or without one space
            // after the colon, anywhere in the body.
            if (body.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return body.IndexOf("\"ok\": true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

    }
}
