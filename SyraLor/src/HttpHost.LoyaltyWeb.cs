/*
 * Loyalty endpoints of the HTTP host, plus the background push of member pages to a remote
 * member-web API. Voucher redemption and balance adjustments change customer points under
 * _loyLock. Each reply is cached by request id so that a repeat gets the same answer, and every
 * in-memory change is undone when saving fails. A redeemed voucher is booked into the live ticket
 * lists under _liveLock and written to disk, with a revision check, before any points are debited.
 * Customer changes call LoyWebSchedule, whose single timer runs LoyWebFlush; the flush hashes each
 * member page, posts changed pages and token removals in signed batches, and records what the
 * server acknowledged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>Drop one vale by code from memory coping lists (reverted write).</summary>
        private void DropLiveVoucherLocked(string code)
        {
            // Both lists are walked from the end so that RemoveAt never shifts an element not yet
            // visited. Every entry whose code matches, ignoring case, is removed, not only the
            // first. Callers hold _liveLock around this call.
            for (int i = _liveVouchers.Count - 1; i >= 0; i--)
                if (string.Equals(ShopTicketSync.JsonStr(_liveVouchers[i], "code"), code, StringComparison.OrdinalIgnoreCase))
                    _liveVouchers.RemoveAt(i);
            for (int i = _recentVouchers.Count - 1; i >= 0; i--)
                if (string.Equals(ShopTicketSync.JsonStr(_recentVouchers[i], "code"), code, StringComparison.OrdinalIgnoreCase))
                    _recentVouchers.RemoveAt(i);
        }
        /// <summary>Write tickets.json now. The snapshot is taken under the live lock; the
        /// file is only written when no newer revision is already on disk.</summary>
        private bool LoyWriteLiveNow()
        {
            // rev is this snapshot's revision: _liveMemRev counts snapshots, and _liveFileRev
            // holds the revision last written to disk.
            bool locked = false; int rev; string bytes;
            try
            {
                // Monitor.Enter with the ref flag lets the finally block release the lock only
                // when it was actually taken.
                System.Threading.Monitor.Enter(_liveLock, ref locked);
                // Bumping the revision and serializing in the same critical section ties each
                // revision number to exactly one snapshot of the lists.
                _liveMemRev++; rev = _liveMemRev;
                bytes = SnapshotLiveTicketsJsonLocked();
            }
            finally { if (locked) System.Threading.Monitor.Exit(_liveLock); }
            // The file write takes its own lock, so the live lists are not held during disk I/O.
            bool fileLocked = false;
            try
            {
                System.Threading.Monitor.Enter(_liveFileWriteLock, ref fileLocked);
                // A newer snapshot already on disk supersedes this one, so this call reports
                // success. Example: snapshots 5 and 6 are taken and 6 is written first, setting
                // _liveFileRev to 6; snapshot 5 then returns true here instead of overwriting the
                // file with older data.
                if (_liveFileRev >= rev) return true;
                // On a failed write _liveFileRev stays unchanged, so a later call with a higher
                // revision still writes.
                if (!WriteLiveTicketsFile(bytes)) return false;
                _liveFileRev = rev;
                return true;
            }
            finally
            {
                if (fileLocked) System.Threading.Monitor.Exit(_liveFileWriteLock);
            }
        }

        /// <summary>
        /// Redeem points for a voucher: the vale is booked in the live tickets first, then
        /// the points are debited. A repeated request id gets the stored reply back.
        /// </summary>
        private HttpHost.HttpRes LoyRedeemVoucher(string raw)
        {
            // cid and units must be positive and units at most 1000. req must pass LoyReqIdOk,
            // because it keys the reply cache below.
            int cid = LoyInt(raw, "cid", 0);
            int units = LoyInt(raw, "units", 0);
            string req = ShopTicketSync.JsonStr(raw, "req").Trim();
            if (cid <= 0 || units <= 0 || units > 1000 || !LoyReqIdOk(req))
                return Json(400, "{\"ok\":false,\"error\":\"args\"}");
            string note = ShopTicketSync.JsonStr(raw, "note");
            // The note is cut to 200 characters before it goes into the voucher record.
            if (note.Length > 200) note = note.Substring(0, 200);

            string voucherJson; string canned; string code;
            LoySettings set; LoyCust c; int pts;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                string done;
                // A request id seen before returns its stored reply unchanged, without touching
                // points or vouchers again.
                if (_loyReqDone.TryGetValue(req, out done)) return Json(200, done);
                set = _loySet;
                if (!set.On) return Json(200, "{\"ok\":false,\"error\":\"off\"}");
                // Expiry runs before the balance is read, so the checks below see the balance
                // after expiry.
                LoyExpireLocked();
                c = LoyCustGet(cid, false);
                // Example: 3 units at RedeemPts 100 cost 300 points. The points test comes first:
                // a missing customer or a balance under 300 answers "points". A balance of 400
                // with MinPts 500 then answers "min".
                pts = units * set.RedeemPts;
                if (c == null || c.Points < pts) return Json(200, "{\"ok\":false,\"error\":\"points\"}");
                if (c.Points < set.MinPts) return Json(200, "{\"ok\":false,\"error\":\"min\"}");
                // With RedeemEur 5 the same 3 units give 15.00. A non-positive or NaN amount, for
                // example when RedeemEur is 0, is answered as args.
                double amount = Math.Round(units * set.RedeemEur, 2);
                if (!(amount > 0)) return Json(200, "{\"ok\":false,\"error\":\"args\"}");
                // The allocator's 0 and negative results are reported as two distinct errors,
                // write and seq.
                int num = LoyAllocHostVoucherNum();
                if (num == 0) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                if (num < 0) return Json(200, "{\"ok\":false,\"error\":\"seq\"}");
                // Here _liveLock nests inside _loyLock, and LoyWriteLiveNow below takes it again
                // in the same order.
                lock (_liveLock)
                {
                    code = LoyNewValeCode(num);
                    // Up to 16 further codes are drawn while the current one is already used by a
                    // live voucher.
                    for (int retries = 0; retries < 16 && LiveVoucherCodeTakenLocked(code); retries++)
                        code = LoyNewValeCode(num);
                    // created_ms is milliseconds since the Unix epoch in UTC.
                    long createdMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                    var vb = new StringBuilder();
                    // The voucher starts open with remaining equal to amount and origin "points".
                    // It links to the customer and to req, and its uid is "v-" followed by req.
                    vb.Append("{\"id\":").Append(num).Append(",\"uid\":").Append(JsonQuote("v-" + req))
                      .Append(",\"code\":").Append(JsonQuote(code))
                      .Append(",\"amount\":").Append(LoyNum(amount))
                      .Append(",\"remaining\":").Append(LoyNum(amount))
                      .Append(",\"status\":\"open\"")
                      .Append(",\"created_at\":").Append(JsonQuote(LoyNow()))
                      .Append(",\"created_ms\":").Append(createdMs.ToString(System.Globalization.CultureInfo.InvariantCulture))
                      .Append(",\"origin\":\"points\"")
                      .Append(",\"origin_sale_id\":0")
                      .Append(",\"parent_code\":\"\"")
                      .Append(",\"customer_id\":").Append(cid)
                      .Append(",\"loy_req\":").Append(JsonQuote(req))
                      .Append(",\"note\":").Append(JsonQuote(note)).Append('}');
                    voucherJson = vb.ToString();
                    var reservations = new List<string>();
                    reservations.Add(voucherJson);
                    // The voucher enters the live lists as a one-item reservation list before
                    // anything is written to disk.
                    AdoptLiveSalesLocked(null, reservations);
                }
                // The voucher must reach disk before points are taken. If the write fails, it is
                // removed from memory again and the balance is never touched.
                if (!LoyWriteLiveNow())
                {
                    bool droplk = false;
                    try { System.Threading.Monitor.Enter(_liveLock, ref droplk); DropLiveVoucherLocked(code); }
                    finally { if (droplk) System.Threading.Monitor.Exit(_liveLock); }
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                // The old balance and timestamp are kept so that a failed loyalty save can restore
                // them.
                int oldPts = c.Points; string oldAt = c.PtsAt;
                c.Points -= pts; c.PtsAt = LoyNow(); _loyRev++;
                // The success reply embeds the full voucher JSON and becomes the cached answer for
                // req.
                canned = "{\"ok\":true,\"pts\":" + pts + ",\"euros\":" + LoyNum(amount) + ",\"bal\":" + c.Points +
                         ",\"rev\":" + _loyRev +
                         ",\"code\":" + JsonQuote(code) + ",\"voucher\":" + voucherJson + "}";
                // The reply is cached, and the oldest request ids beyond LoyReqCap are moved into
                // old; then the loyalty data is saved. On a failed save everything is unwound:
                // balance and timestamp, the cache entry, and the evicted ids, put back at the
                // front in their original order. The voucher is also dropped and the live file
                // rewritten without it. Only after a successful save do the evicted ids lose their
                // cached replies.
                _loyReqDone[req] = canned; _loyReqOrder.Add(req); var old = new List<string>(); while (_loyReqOrder.Count > LoyReqCap) { old.Add(_loyReqOrder[0]); _loyReqOrder.RemoveAt(0); } if (!LoySaveLockedOk()) { c.Points = oldPts; c.PtsAt = oldAt; _loyReqDone.Remove(req); _loyReqOrder.Remove(req); for (int i = old.Count - 1; i >= 0; i--) _loyReqOrder.Insert(0, old[i]); bool dlk=false; try { System.Threading.Monitor.Enter(_liveLock, ref dlk); DropLiveVoucherLocked(code); } finally { if (dlk) System.Threading.Monitor.Exit(_liveLock); } LoyWriteLiveNow(); return Json(200, "{\"ok\":false,\"error\":\"write\"}"); } for (int i = 0; i < old.Count; i++) _loyReqDone.Remove(old[i]);
                // The log records the debit as negative points, together with the voucher code and
                // the new balance.
                LoyLog(cid, "redeem", -pts, 0, amount, code, c.Points, req);
            }
            // Notify, push and merge run only after the loyalty lock is released.
            string payload = "{\"vouchers\":[" + voucherJson + "]}";
            // The redemption is already committed at this point, so each follow-up swallows its
            // own exceptions. The peer push runs on a pool thread, so the reply does not wait for
            // it.
            try { NotifyLiveIngest(payload); } catch { }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { PushIngestToPeers(payload, ""); } catch { }
            });
            try { ScheduleLiveMerge(); } catch { }
            // Arms the member-web push so the new balance reaches the member page.
            LoyWebTouch();
            return Json(200, canned);
        }

        /// <summary>Cashier's correction / deduction of one customer's balance. It only
        /// counts when the supplied user and password match an owner account.</summary>
        private HttpHost.HttpRes LoyAdjust(string raw)
        {
            // pts is read as a double so that fractional, NaN and out-of-range inputs can be
            // caught before the int cast.
            int cid = LoyInt(raw, "cid", 0);
            double dpts = LoyDbl(raw, "pts", double.NaN);
            string uid = ShopTicketSync.JsonStr(raw, "uid").Trim();
            string reason = (ShopTicketSync.JsonStr(raw, "reason") ?? "").Trim();
            string who = (ShopTicketSync.JsonStr(raw, "user") ?? "").Trim();
            string pass = ShopTicketSync.JsonStr(raw, "pass") ?? "";
            // Conservative bound BEFORE cast: a NaN/Infinity double cast to int is
            // whatever the JIT gives back.
            if (cid <= 0 || double.IsNaN(dpts) || dpts != Math.Floor(dpts) || dpts == 0
                || dpts > 1000000 || dpts < -1000000 || !LoyReqIdOk(uid))
                return Json(400, "{\"ok\":false,\"error\":\"args\"}");
            // The bounds above keep this cast exact. Example: 2.5 fails the Floor test, and 0 or
            // 2000000 fail outright; -250 passes and becomes -250.
            int pts = (int)dpts;
            // A reason is required; it is trimmed and capped at 200 characters.
            if (reason.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"reason\"}");
            if (reason.Length > 200) reason = reason.Substring(0, 200);
            // The user name is cut to 64 characters before the owner check, so a longer name is
            // compared in its shortened form.
            if (who.Length > 64) who = who.Substring(0, 64);
            // The supplied pair must really match an owner account here, checked with
            // Passwords.Verify; no new credential exists.
            if (!LoyOwnerPassOk(who, pass)) return Json(200, "{\"ok\":false,\"error\":\"auth\"}");
            // "adj-" is only a prefix that keeps adjust request ids apart from other ones.
            string req = "adj-" + uid;
            string canned;
            // created records whether this call adds the customer row, so a failed save can remove
            // that row again.
            bool created = false; LoyCust c; int oldPts; string oldAt;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                string done;
                // A repeated uid returns the stored reply and does not apply the adjustment a
                // second time.
                if (_loyReqDone.TryGetValue(req, out done)) return Json(200, done);
                LoyExpireLocked();
                // Only a positive adjustment may create the customer's row.
                created = pts > 0 && !_loyCust.ContainsKey(cid);
                // Only a positive adjustment asks LoyCustGet to create a missing row; otherwise c
                // can be null.
                c = LoyCustGet(cid, pts > 0);
                int held = c == null ? 0 : c.Points;
                // The sum is taken as a long so a large negative pts cannot wrap around int.
                // Example: balance 100 with pts -150 gives -50, answered as neg with bal 100; a
                // missing customer answers neg with bal 0.
                if (c == null || (long)held + pts < 0)
                    return Json(200, "{\"ok\":false,\"error\":\"neg\",\"bal\":" + held + "}");
                // The prior balance and timestamp are saved for the rollback below.
                oldPts = held; oldAt = c.PtsAt;
                c.Points = held + pts; c.PtsAt = LoyNow(); _loyRev++;
                var bb = new StringBuilder();
                bb.Append("{\"ok\":true,\"pts\":").Append(pts).Append(",\"bal\":").Append(c.Points)
                  .Append(",\"rev\":").Append(_loyRev).Append(",\"customer\":");
                LoyCustJson(bb, c); bb.Append('}');
                canned = bb.ToString();
                // The reply is cached and evicted ids are moved into old, just as in
                // LoyRedeemVoucher.
                _loyReqDone[req] = canned; _loyReqOrder.Add(req);
                var old = new List<string>();
                while (_loyReqOrder.Count > LoyReqCap) { old.Add(_loyReqOrder[0]); _loyReqOrder.RemoveAt(0); }
                // A failed save restores balance and timestamp, removes a row this call created,
                // and takes back the cache entry.
                if (!LoySaveLockedOk())
                {
                    c.Points = oldPts; c.PtsAt = oldAt;
                    if (created) _loyCust.Remove(cid);
                    _loyReqDone.Remove(req); _loyReqOrder.Remove(req);
                    // Evicted ids are reinserted from the last one, so their order is restored:
                    // old [a, b] inserts b, then a, giving [a, b, ...].
                    for (int i = old.Count - 1; i >= 0; i--) _loyReqOrder.Insert(0, old[i]);
                    return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                // Only now, with the save done, do the evicted ids lose their cached replies.
                for (int i = 0; i < old.Count; i++) _loyReqDone.Remove(old[i]);
                // The log keeps the reason and the acting user alongside the signed points.
                LoyLog(cid, "adjust", pts, 0, 0, "", c.Points, reason, who);
            }
            LoyWebTouch();
            return Json(200, canned);
        }

        /// <summary>The authenticated-owner gate behind cashier adjust: users.json,
        /// Passwords.Verify and the owner flag. Owner = the "owner" field, or (none
        /// flagged) the first user.</summary>
        private bool LoyOwnerPassOk(string user, string pass)
        {
            // An empty user or password is refused without reading the users file.
            user = (user ?? "").Trim();
            if (user.Length == 0 || string.IsNullOrEmpty(pass)) return false;
            List<string> users;
            // The users file is read on every call; a missing file or any read or parse exception
            // refuses.
            try
            {
                string f = UsersFile();
                if (!File.Exists(f)) return false;
                users = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(f), "users");
            }
            catch { return false; }
            // First pass: does any user carry an owner flag of true or 1? If none does, the user
            // at index 0 counts as owner.
            bool anyFlag = false;
            for (int i = 0; i < users.Count; i++)
            {
                string b = ShopTicketSync.JsonBare(users[i], "owner");
                if (b == "true" || b == "1") { anyFlag = true; break; }
            }
            // Names are compared trimmed and case-insensitively. A matching entry that is not an
            // owner, or has no password key, is skipped and the search continues, so a later entry
            // with the same name can still succeed.
            for (int i = 0; i < users.Count; i++)
            {
                string u = users[i];
                string name = (ShopTicketSync.JsonStr(u, "username") ?? "").Trim();
                if (!string.Equals(name, user, StringComparison.OrdinalIgnoreCase)) continue;
                string b2 = ShopTicketSync.JsonBare(u, "owner");
                bool owner = b2 == "true" || b2 == "1" || (!anyFlag && i == 0);
                if (!owner) continue;
                // The stored password value is read from the raw object text directly after its
                // key.
                int kp = u.IndexOf("\"password\"", StringComparison.Ordinal);
                if (kp < 0) continue;
                string stored = ReadJsonStringAfterKey(u, kp + "\"password\"".Length);
                if (Passwords.Verify(pass, stored)) return true;
            }
            return false;
        }

        /// <summary>Reply with one customer and the current loyalty revision.</summary>
        private HttpHost.HttpRes LoyOneCustReply(HttpHost.LoyCust c, string extra)
        {
            // extra is appended as a raw JSON fragment after the customer, such as the url pair
            // from LoyWaLink. Both callers here hold _loyLock while _loyRev is read.
            var sb = new StringBuilder("{\"ok\":true,\"rev\":");
            sb.Append(_loyRev).Append(",\"customer\":");
            LoyCustJson(sb, c);
            if (!string.IsNullOrEmpty(extra)) sb.Append(',').Append(extra);
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>Make sure the customer has a loyalty code; saves only when something changed.</summary>
        private HttpHost.HttpRes LoyEnsureCode(int cid)
        {
            if (cid <= 0) return Json(400, "{\"ok\":false,\"error\":\"cid\"}");
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                // A missing row counts as a change, because LoyCustGet with true creates it; a
                // newly minted code counts too. Revision and save only happen on a change, so
                // repeated calls for a customer that already has a code write nothing.
                bool changed = !_loyCust.ContainsKey(cid);
                LoyCust c = LoyCustGet(cid, true);
                if (c.CKey.Length == 0) { c.CKey = LoyNewKey(); changed = true; }
                if (changed) { _loyRev++; LoySaveLocked(); }
                return LoyOneCustReply(c, "");
            }
        }

        /// <summary>
        /// Every call gets the fixed "disabled" error.
        /// </summary>
        private HttpHost.HttpRes LoyRenew(int cid)
        {
            return Json(200, "{\"ok\":false,\"error\":\"disabled\"}");
        }

        /// <summary>Member-web link for one customer; creates the code and web token on first use.</summary>
        private HttpHost.HttpRes LoyWaLink(int cid)
        {
            if (cid <= 0) return Json(400, "{\"ok\":false,\"error\":\"cid\"}");
            HttpHost.HttpRes res;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                LoyCust c = LoyCustGet(cid, true);
                bool changed = false;
                if (c.CKey.Length == 0) { c.CKey = LoyNewKey(); changed = true; }
                // A new token comes with an empty WebHash, so no stored hash can match and the
                // next flush pushes this page.
                if (c.Web.Length == 0) { c.Web = LoyNewTok(); c.WebHash = ""; changed = true; }
                if (changed) { _loyRev++; LoySaveLocked(); }
                // The link is LoyWebPage followed by the customer's web token.
                res = LoyOneCustReply(c, "\"url\":" + JsonQuote(LoyWebPage + c.Web));
            }
            // A push one second from now is armed after the lock is released.
            LoyWebSchedule(1000);
            return res;
        }

        /// <summary>Queue a member card or vale printout for the open window.</summary>
        private HttpHost.HttpRes LoyPrint(string raw)
        {
            string what = ShopTicketSync.JsonStr(raw, "what");
            // Only "member" and "vale" printouts are accepted.
            if (what != "member" && what != "vale") return Json(400, "{\"ok\":false,\"error\":\"what\"}");
            // The raw request body is embedded verbatim as the print job.
            string job = "{\"kind\":\"loyprint\",\"job\":" + raw + "}";
            // Nothing is queued when UiRecentlyPolled is false; the caller gets "no window"
            // instead.
            if (!UiRecentlyPolled()) return Json(200, "{\"ok\":false,\"error\":\"no window\"}");
            QueueUiPrint(job);
            return Json(200, "{\"ok\":true}");
        }

        /// <summary>
        /// Default push delay after a loyalty change: 20 seconds, unless an earlier push is already
        /// due.
        /// </summary>
        private void LoyWebTouch()
        {
            LoyWebSchedule(20000);
        }

        /// <summary>Arm the member-web push. An already earlier due time is never delayed.</summary>
        private void LoyWebSchedule(int dueMs)
        {
            // Any failure while arming is swallowed; the push then waits for the next schedule
            // call.
            try
            {
                // Slave data folders never arm the timer.
                if (YunImg.IsSlaveDir(_dataDir)) return;
                lock (_loyWebGate)
                {
                    // One millisecond is 10,000 ticks, so a 20000 ms delay adds 200,000,000 ticks
                    // to now.
                    long due = DateTime.UtcNow.Ticks + dueMs * 10000L;
                    // Example: a push due in 1 s stays when 20 s is asked. A pending 20 s push is
                    // pulled in to 3 s. A due of 0 means nothing is pending, so the timer is
                    // always re-armed.
                    if (_loyWebTimer != null && _loyWebDue > 0 && _loyWebDue <= due) return;
                    _loyWebDue = due;
                    // The one-shot timer is created on first use and re-armed with Change
                    // afterwards.
                    if (_loyWebTimer == null) _loyWebTimer = new System.Threading.Timer(LoyWebTick, null, dueMs, Timeout.Infinite);
                    else _loyWebTimer.Change(dueMs, Timeout.Infinite);
                }
            }
            catch { }
        }

        /// <summary>
        /// Timer callback: runs one LoyWebFlush and re-arms itself only on failure.
        /// </summary>
        private void LoyWebTick(object state)
        {
            // The due time is cleared first, so a schedule call made during or after the flush
            // re-arms the timer instead of treating a push as pending.
            lock (_loyWebGate) { _loyWebDue = 0; }
            // One flush at a time; a tick that finds one running tries again later.
            if (Interlocked.Exchange(ref _loyWebBusy, 1) == 1) { LoyWebSchedule(20000); return; }
            int retryMs = -1;
            try
            {
                // A false result or an exception retries after 300000 ms (five minutes). Success
                // leaves the timer idle until the next schedule call.
                try { if (!LoyWebFlush()) retryMs = 300000; }
                catch { retryMs = 300000; }
            }
            finally { Interlocked.Exchange(ref _loyWebBusy, 0); }
            if (retryMs > 0) LoyWebSchedule(retryMs);
        }

        /// <summary>Shortened name for the member page: first word plus initials; CJK names
        /// keep only their first character.</summary>
        private static string LoyInitials(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return "";
            // Any character in U+3400..U+9FFF anywhere in the name reduces it to the name's first
            // character plus "**". Example: "Li 王" gives "L**".
            for (int i = 0; i < name.Length; i++)
                if (name[i] >= '\u3400' && name[i] <= '\u9FFF') return name.Substring(0, 1) + "**";
            string[] parts = name.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            // The first word is kept up to 20 characters, then up to three further words become
            // initials. Example: "Ana María López Ruiz Díaz" gives "Ana M. L. R.".
            var sb = new StringBuilder(parts[0].Length > 20 ? parts[0].Substring(0, 20) : parts[0]);
            for (int i = 1; i < parts.Length && i < 4; i++)
                sb.Append(' ').Append(char.ToUpperInvariant(parts[i][0])).Append('.');
            return sb.ToString();
        }

        /// <summary>Customer id to name from the customers file; empty on any error.</summary>
        private Dictionary<int, string> LoyCustomerNames()
        {
            var names = new Dictionary<int, string>();
            try
            {
                string fp = CustomersFile();
                if (!File.Exists(fp)) return names;
                List<string> listc = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(fp), "customers");
                // Ids of 0 or below are skipped, and a repeated id keeps the last name. An
                // exception partway through returns the names collected so far.
                for (int i = 0; i < listc.Count; i++)
                {
                    int id = LoyInt(listc[i], "id", 0);
                    if (id > 0) names[id] = ShopTicketSync.JsonStr(listc[i], "name");
                }
            }
            catch { }
            return names;
        }

        /// <summary>Clear the web token and code of deleted customers and queue their web
        /// slot for removal. Call under _loyLock.</summary>
        private bool LoyDropDeletedLocked(System.Collections.Generic.HashSet<string> gone)
        {
            // A null or empty set changes nothing and reports false.
            if (gone == null || gone.Count == 0) return false;
            bool any = false;
            foreach (HttpHost.LoyCust c in _loyCust.Values)
            {
                // gone holds ids as invariant-culture strings, so each customer id is formatted
                // the same way before the lookup.
                if (!gone.Contains(c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))) continue;
                // Customers with neither token nor code are already cleared; skipping them lets a
                // repeated sweep report no change.
                if (c.Web.Length == 0 && c.CKey.Length == 0) continue;
                // Each token is queued for remote removal only once, even across repeated sweeps.
                if (c.Web.Length > 0 && !_loyWebDrop.Contains(c.Web)) _loyWebDrop.Add(c.Web);
                c.Web = ""; c.WebHash = ""; c.CKey = "";
                any = true;
            }
            // true tells the caller to bump the revision and save.
            return any;
        }

        /// <summary>One sweep per customer list save.</summary>
        private void LoyNoteCustomersChanged(System.Collections.Generic.HashSet<string> gone)
        {
            // Slave data folders never sweep; the host does.
            if (YunImg.IsSlaveDir(_dataDir)) return;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                // The revision moves and the data is saved only when a customer was actually
                // cleared.
                if (LoyDropDeletedLocked(gone)) { _loyRev++; LoySaveLocked(); }
            }
            // The member-web push is armed for 3 s and the stats job for QxWaitFirstMs.
            LoyWebSchedule(3000); LoyStatsSchedule(QxWaitFirstMs);
        }

        /// <summary>
        /// Returns true when nothing is left to do or every batch was acknowledged; false makes
        /// LoyWebTick retry later.
        /// </summary>
        private bool LoyWebFlush()
        {
            var items = new System.Collections.Generic.List<string[]>(); // [tok, json, hash, cid]
            System.Collections.Generic.List<string> drop;
            bool delivery;
            System.Collections.Generic.Dictionary<int, string> names;
            System.Collections.Generic.HashSet<string> disabled;
            System.Collections.Generic.HashSet<string> gone;
            // The first pass under the lock only decides whether there is any work. The file reads
            // below run outside the lock.
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                // The removal list is copied so the network calls below run without holding
                // _loyLock.
                drop = new System.Collections.Generic.List<string>(_loyWebDrop);
                delivery = _loySet.On;
                // No customer on the web and no pending removal -> nothing to sync.
                bool any = false;
                foreach (HttpHost.LoyCust c in _loyCust.Values) if (c.Web.Length > 0) { any = true; break; }
                if (!any && drop.Count == 0) return true;
            }
            names = LoyCustomerNames();
            disabled = LoyDisabledIds();
            // Deleted customers from the on-disk list. Missing/corrupt file => empty set.
            gone = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            try { string cf = CustomersFile(); if (File.Exists(cf)) ReadDeletedCustomerIds(File.ReadAllText(cf, System.Text.Encoding.UTF8), gone); } catch { }
            string shopName = "";
            try { string rawOfferShop = OfferWebShopJson(); shopName = PrinterBridge.JsonStr(rawOfferShop, "name") ?? ""; } catch { }
            // Shop-extra sources are read ONCE, outside the loop, and wrapped so a
            // failure there cannot fail the push.
            System.Collections.Generic.Dictionary<int, string> webExtras = null;
            try { webExtras = MemberWebExtrasSafe(); } catch { webExtras = null; }
            // Second pass: deleted customers are cleared first and the removal list is copied
            // again, so their tokens are removed remotely and left out of the pages built below.
            lock (_loyLock)
            {
                // A deletion needs its own push even when nothing else has moved.
                if (LoyDropDeletedLocked(gone)) { _loyRev++; LoySaveLocked(); drop = new System.Collections.Generic.List<string>(_loyWebDrop); }
                foreach (HttpHost.LoyCust c in _loyCust.Values)
                {
                    // Customers whose token fails LoyTokOk get no page.
                    if (!LoyTokOk(c.Web)) continue;
                    string name;
                    names.TryGetValue(c.Id, out name);
                    // A disabled member gets NO code: the page reads it as not
                    // a member.
                    StringBuilder jb = new StringBuilder();
                    // For a disabled customer the code is empty, "off" is set, and offers and
                    // extras are left out. With loyalty off, ptsOn is false and pts is 0.
                    jb.Append('{').Append("\"tok\":").Append(OfferJsonStr(c.Web))
                      .Append(",\"shop\":").Append(OfferJsonStr(Cut(shopName, ProdCodeMaxLen)))
                      .Append(",\"name\":").Append(OfferJsonStr(Cut(LoyInitials(name), 40)))
                      .Append(",\"code\":").Append(OfferJsonStr(disabled.Contains(c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) ? "" : LoyCode(c)))
                      .Append(",\"ptsOn\":").Append(delivery ? "true" : "false")
                      .Append(",\"pts\":").Append(delivery ? c.Points : 0)
                      .Append(",\"spent\":").Append(LoyNum(c.Spent));
                    if (disabled.Contains(c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))) jb.Append(",\"off\":true");
                    string offers = disabled.Contains(c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) ? "" : CiWebOffersJson(c.Id);
                    if (offers.Length > 0) jb.Append(",\"offers\":").Append(offers);
                    string we;
                    if (webExtras != null && !disabled.Contains(c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        && webExtras.TryGetValue(c.Id, out we)) jb.Append(we);
                    string json0 = jb.ToString() + "}";
                    // The hash covers the page without the "at" stamp, so an unchanged customer
                    // hashes the same on every flush and is skipped; "at" is added only to pages
                    // that will be sent.
                    string h = Sha256Hex(System.Text.Encoding.UTF8.GetBytes(json0));
                    if (h == c.WebHash) continue;
                    string json = jb.Append(",\"at\":").Append(OfferJsonStr(LoyNow())).Append('}').ToString();
                    // The customer id travels as a string so the last pass can find the customer
                    // again.
                    items.Add(new string[] { c.Web, json, h, c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                }
            }
            if (items.Count == 0 && drop.Count == 0) return true;
            string shop, key;
            // Without a shop id and key nothing can be signed, and the run counts as failed.
            if (!LoyWebKey(out shop, out key)) return false;
            bool allOk = true;
            var dropped = new System.Collections.Generic.List<string>();
            // Removals go out in batches of 100 tokens: 250 tokens make requests for 0-99, 100-199
            // and 200-249.
            for (int i = 0; i < drop.Count; i += 100)
            {
                var db = new StringBuilder(); db.Append("{\"toks\":[");
                int n = Math.Min(drop.Count, i + 100);
                for (int j = i; j < n; j++) { if (j > i) db.Append(','); db.Append(OfferJsonStr(drop[j])); }
                db.Append("]}");
                int st;
                string resp = LoyWebPost("del", db.ToString(), shop, key, out st);
                // A non-200 status, or a reply OfferWebOk rejects, marks the run failed; a 403
                // also passes the reply to OfferWebDropKey.
                if (st == 200 && OfferWebOk(resp))
                {
                    // A token counts as removed only if its quoted form appears in the reply; the
                    // rest stay queued.
                    for (int j = i; j < n; j++) if (resp.IndexOf("\"" + drop[j] + "\"", StringComparison.Ordinal) >= 0) dropped.Add(drop[j]);
                }
                else { allOk = false; if (st == 403) OfferWebDropKey(resp); }
            }
            var sent = new System.Collections.Generic.List<string[]>();
            for (int at = 0; at < items.Count; )
            {
                var b = new StringBuilder(); b.Append("{\"items\":[");
                int end = at; int bytes = 0;
                // A batch holds up to 100 pages and stays under 389120 characters, but always
                // takes at least one page. Example: pages of 153600 characters go two per batch,
                // since a third would bring the total to 460800.
                while (end < items.Count && end - at < 100 && (end == at || bytes + items[end][1].Length < 380 * 1024)) { bytes += items[end][1].Length; end++; }
                for (int i = at; i < end; i++) { if (i > at) b.Append(','); b.Append(items[i][1]); }
                b.Append("]}");
                int st;
                string resp = LoyWebPost("put", b.ToString(), shop, key, out st);
                if (st == 200 && OfferWebOk(resp))
                {
                    // Each page is confirmed by its quoted token appearing in the reply. An
                    // unconfirmed page keeps its old hash and is sent again on the next flush.
                    for (int i = at; i < end; i++)
                        if (resp.IndexOf("\"" + items[i][0] + "\"", StringComparison.Ordinal) >= 0) sent.Add(items[i]);
                        else allOk = false; // this customer was skipped (cap etc) - leave for next time
                }
                else { allOk = false; if (st == 403) OfferWebDropKey(resp); }
                at = end;
            }
            if (dropped.Count > 0 || sent.Count > 0)
            {
                // Third pass: acknowledged removals leave the queue and acknowledged pages store
                // their hash, all in one save.
                lock (_loyLock)
                {
                    for (int i = 0; i < dropped.Count; i++) _loyWebDrop.Remove(dropped[i]);
                    // A hash is stored only if the customer still has the same token. A token
                    // replaced during the network calls keeps its empty hash and is pushed again.
                    for (int i = 0; i < sent.Count; i++) { int cid; int.TryParse(sent[i][3], out cid); HttpHost.LoyCust c; if (_loyCust.TryGetValue(cid, out c) && c.Web == sent[i][0]) c.WebHash = sent[i][2]; }
                    LoySaveLocked();
                }
            }
            return allOk;
        }

        /// <summary>One signed POST to the member-web API. The signature covers method,
        /// path, shop, timestamp, nonce and the body hash.</summary>
        private string LoyWebPost(string op, string body, string shop, string key, out int status)
        {
            // The signed path is always /m/api/ plus op, even when the request goes to the test
            // base.
            string path = "/m/api/" + op;
            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(body);
            // The timestamp is whole seconds since the Unix epoch in UTC.
            string ts = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // 16 random bytes become a 32-character lowercase hex nonce.
            byte[] nb = new byte[16];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(nb);
            StringBuilder nb16 = new StringBuilder(AiqTokMax); for (int b = 0; b < nb.Length; b++) nb16.Append(nb[b].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            // The canonical string is six lines joined by newlines: method, path, shop, timestamp,
            // nonce, and the hex SHA-256 of the UTF-8 body.
            string canon = "POST\n" + path + "\n" + shop + "\n" + ts + "\n" + nb16 + "\n" + Sha256Hex(bodyBytes);
            string sig;
            // The key's ASCII bytes key HMAC-SHA256, and the result is hex-encoded into 64
            // lowercase characters.
            using (HMACSHA256 u = new HMACSHA256(System.Text.Encoding.ASCII.GetBytes(key)))
            {
                byte[] sigBytes = u.ComputeHash(System.Text.Encoding.UTF8.GetBytes(canon));
                StringBuilder shex = new StringBuilder(64); for (int b = 0; b < sigBytes.Length; b++) shex.Append(sigBytes[b].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                sig = shex.ToString();
            }
            var hdrs = new Dictionary<string, string>();
            // Shop, timestamp, nonce and signature travel in four request headers.
            hdrs["X-Torrelor-Shop"] = shop; hdrs["X-Torrelor-Ts"] = ts; hdrs["X-Torrelor-Nonce"] = nb16.ToString(); hdrs["X-Torrelor-Sig"] = sig;
            // The test override reroutes to a localhost fake - and ONLY to loopback.
            string tb = LoyTestBase();
            // With an accepted test base the request goes there; otherwise it goes to LoyWebApi
            // followed by op.
            string url = tb.Length > 0 ? tb + "/m/api/" + op : LoyWebApi + op;
            return OfferWebHttp(url, body, hdrs, out status);
        }

        /// <summary>The one test override, for a local fake of the member-web API.</summary>
        private static string LoyTestBase()
        {
            // The environment variable is read on every call; when it is absent the value is
            // empty.
            string b = System.Environment.GetEnvironmentVariable("TORRELOR_MEMBER_TEST") ?? "";
            // ONLY the host: loopback, nothing else.
            b = b.Trim().TrimEnd('/');
            return b.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) ? b : "";
        }
    }
}
