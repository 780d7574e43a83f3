/*
 * Pushes pending stock transfers from the head-office machine to member shops, keeps the local
 * transfer list on disk, and runs the background thread for chain product, price and cost sync.
 * ChainTrPushDue picks due records under _trLock and builds their messages. ChainTrPush seals each
 * message with its target shop's key, sends them as one batch and maps the reply back to
 * per-message flags. Transfer records and sync settings each load once on first use and are
 * written back as whole JSON files. CsLoop runs the sync thread: it drains an inbox that CsOnHqMsg
 * fills and runs role-specific ticks between waits on _csWake.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- 转调发送：本机直接压给各成员分店 ----
        private void ChainTrPushDue(string me)
        {
            // One timestamp serves the whole pass, so the cooldown test and the PushMs written
            // back after sending use the same value.
            long nowMs = ChainNowMs();
            List<KeyValuePair<string, TrRec>> ms = new List<KeyValuePair<string, TrRec>>();
            lock (_trLock)
            {
                foreach (TrRec r in _trList)
                {
                    // needOut: the sending shop is another machine and has not confirmed shipping;
                    // needIn: the receiving shop is another machine, shipping is confirmed,
                    // receipt is not, and ChainTrHasShipped agrees.
                    bool needOut = r.From != me && !r.OutOk;
                    bool needIn = r.To != me && !r.InOk && r.OutOk
                                  && ChainTrHasShipped(r);
                    if (!needOut && !needIn) continue;
                    // Backoff by push count: the first push goes at once, pushes 1 to 47 wait 30
                    // minutes (1,800,000 ms), and from 48 on the wait is 6 hours (21,600,000 ms).
                    // Example: Pushes=3 with PushMs at 10:00 is skipped until 10:30.
                    long cd = r.Pushes == 0 ? 0 :
                              (r.Pushes < 48 ? 1800000L : 21600000L);
                    if (nowMs - r.PushMs < cd) continue;
                    // One record can yield two messages in the same pass, one to From and one to
                    // To.
                    if (needOut) ms.Add(new KeyValuePair<string, TrRec>(r.From, r));
                    if (needIn) ms.Add(new KeyValuePair<string, TrRec>(r.To, r));
                    // Collection stops once 60 messages are gathered, the same item cap that
                    // ChainTrPush puts on one batch.
                    if (ms.Count >= 60) break;
                }
            }
            if (ms.Count == 0) return;
            // The lock is taken again to serialize records. ChainTrJson with full=false leaves out
            // state fields and missing or short lines. The third element starts with a comma
            // because ChainTrPush appends it straight into the inner object.
            List<string[]> msgs = new List<string[]>();
            lock (_trLock)
                foreach (KeyValuePair<string, TrRec> t in ms)
                    msgs.Add(new[] { t.Key, "trnew",
                        ",\"tr\":" + ChainTrJson(t.Value, false) });
            // The network call runs outside _trLock, so other users of the transfer list are not
            // blocked for up to the 30 s timeout.
            bool[] res = ChainTrPush(msgs);
            lock (_trLock)
            {
                // A record sent to both sides counts one push per pass if either of its messages
                // succeeded. Failed messages are skipped before they reach seen.
                HashSet<TrRec> seen = new HashSet<TrRec>();
                for (int i = 0; i < ms.Count; i++)
                {
                    TrRec r = ms[i].Value;
                    if (!res[i] || !seen.Add(r)) continue;
                    r.Pushes++;
                    r.PushMs = nowMs;
                    // Marks the list so a later ChainTrSave persists the new push counters.
                    _trDirty = true;
                }
            }
        }

        // 多条转调打包发：每条用目标分店 key 加密
        private bool[] ChainTrPush(List<string[]> msgs)
        {
            // Flags line up by index with msgs. Any entry left false was not sent or not
            // confirmed.
            bool[] res = new bool[msgs.Count];
            if (msgs.Count == 0) return res;
            string gid, hq;
            // Only members with a key can be addressed, so a message to a shop without one stays
            // false.
            Dictionary<string, byte[]> keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            lock (_chainLock)
            {
                // Only the head-office role pushes. Every other role gets all-false flags without
                // a network call.
                if (_chainRole != "hq") return res;
                gid = _chainGid; hq = _chainHq;
                foreach (ChainMember m in _chainMembers)
                    if (m.Key != null) keys[m.Shop] = m.Key;
            }
            List<int> idx = new List<int>();
            StringBuilder arr = new StringBuilder();
            arr.Append("{\"gid\":").Append(JsonQuote(gid)).Append(",\"items\":[");
            // At most 60 items go into one batch; messages past that stay false.
            for (int i = 0; i < msgs.Count && idx.Count < 60; i++)
            {
                byte[] key;
                if (!keys.TryGetValue(msgs[i][0], out key)) continue;
                // The plaintext names kind, group, sender (the head office), target, seq 0 and the
                // current time. msgs[i][2] is appended raw, so it must be empty or begin with a
                // comma.
                string inner = "{\"v\":1,\"kind\":" + JsonQuote(msgs[i][1])
                    + ",\"gid\":" + JsonQuote(gid) + ",\"from\":" + JsonQuote(hq)
                    + ",\"to\":" + JsonQuote(msgs[i][0]) + ",\"seq\":0,\"ts\":"
                    + ChainNowMs().ToString(CultureInfo.InvariantCulture) + msgs[i][2] + "}";
                if (idx.Count > 0) arr.Append(',');
                // The outer item shows only the target shop. The real content is sealed with mode
                // 'P' under that shop's key.
                arr.Append("{\"to\":").Append(JsonQuote(msgs[i][0]))
                   .Append(",\"env\":").Append(JsonQuote(ChainSeal('P', key, inner))).Append('}');
                // idx maps each batch position back to its index in msgs, because skipped messages
                // leave gaps.
                idx.Add(i);
            }
            arr.Append("]}");
            if (idx.Count == 0) return res;
            int st;
            // A non-200 status or an empty reply leaves every flag false.
            string rt = ChainCall("push", arr.ToString(), 30000, out st);
            if (st != 200 || rt == null) return res;
            Dictionary<string, object> o = MiniJson.Parse(rt) as Dictionary<string, object>;
            List<object> its = WsArr(WsGet(o, "items"));
            // Reply items are matched by position. A missing or non-object item counts as
            // delivered, and otherwise its "ok" flag decides. Example: 3 items sent and 2
            // returned, so the third is marked true.
            for (int i = 0; i < idx.Count; i++)
            {
                Dictionary<string, object> it =
                    (i < its.Count) ? its[i] as Dictionary<string, object> : null;
                res[idx[i]] = it == null || WsBool(it, "ok");
            }
            return res;
        }

        // 本地存的转调单
        private TrRec ChainTrFindLocked(string trid)
        {
            // The caller must hold _trLock. This is a linear scan, and an empty or null trid finds
            // nothing.
            if (string.IsNullOrEmpty(trid)) return null;
            foreach (TrRec r in _trList) if (r.Trid == trid) return r;
            return null;
        }

        /// <summary>
        /// Walks from the end and removes records until the count drops to TrKeep. It keeps records
        /// whose own side is still unapplied, those with an ack due, and, on head office, those
        /// with either side unconfirmed. If too many qualify, the list stays above TrKeep.
        /// </summary>
        private void ChainTrTrimLocked(bool hq)
        {
            for (int i = _trList.Count - 1; i >= 0 && _trList.Count > TrKeep; i--)
            {
                TrRec r = _trList[i];
                bool keep = (r.MySide.Length > 0 && !r.Applied) || r.AckDue
                            || (hq && (!r.OutOk || !r.InOk));
                if (!keep) _trList.RemoveAt(i);
            }
        }

        /// <summary>
        /// Builds a record from parsed JSON, or returns null when it fails validation.
        /// </summary>
        private static TrRec ChainTrParse(Dictionary<string, object> t)
        {
            if (t == null) return null;
            TrRec r = new TrRec();
            r.Trid = WsStr(t, "trid");
            // A trid must be 1 to 40 characters of lowercase ASCII letters or digits.
            if (r.Trid.Length == 0 || r.Trid.Length > 40) return null;
            foreach (char c in r.Trid)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'z')) return null;
            r.No = TrClip(WsStr(t, "no"), 30);
            r.From = WsStr(t, "from"); r.To = WsStr(t, "to");
            r.FromName = TrClip(WsStr(t, "fromName"), 60);
            r.ToName = TrClip(WsStr(t, "toName"), 60);
            r.Src = TrClip(WsStr(t, "src"), 40);
            r.MySide = WsStr(t, "side");
            r.At = (long)WsNum(t, "at");
            r.OutOk = WsBool(t, "outOk"); r.InOk = WsBool(t, "inOk");
            r.OutAt = (long)WsNum(t, "outAt"); r.InAt = (long)WsNum(t, "inAt");
            r.MissN = (int)WsNum(t, "missN"); r.Applied = WsBool(t, "applied");
            r.AckDue = WsBool(t, "ackDue"); r.AppliedAt = (long)WsNum(t, "appliedAt");
            r.RcvOk = WsBool(t, "rcvOk");
            r.PushMs = (long)WsNum(t, "pushMs"); r.Pushes = (int)WsNum(t, "pushes");
            // Both shops must be present and different, otherwise the record is rejected even
            // after its fields were read.
            if (r.From.Length == 0 || r.To.Length == 0 || r.From == r.To) return null;
            foreach (object o in WsArr(WsGet(t, "lines")))
            {
                Dictionary<string, object> l = o as Dictionary<string, object>;
                // Only the first 500 valid lines are kept; the rest are ignored.
                if (l == null || r.Lines.Count >= 500) continue;
                TrLine ln = new TrLine();
                ln.B = TrClip(WsStr(l, "b").Trim(), 64);
                ln.N = TrClip(WsStr(l, "n"), ProdCodeMaxLen);
                // Quantity is floored and must lie in (0, BhStockMax]. Example: 2.7 becomes 2 and
                // is kept, while 0.4 becomes 0 and the line is dropped.
                ln.Q = Math.Floor(WsNum(l, "q"));
                ln.P = WsNum(l, "p");
                ln.Pk = (int)WsNum(l, "pk");
                ln.Miss = WsBool(l, "miss"); ln.Short = WsBool(l, "short");
                if (!(ln.B.Length > 0 && ln.Q > 0 && ln.Q <= BhStockMax)) continue;
                r.Lines.Add(ln);
            }
            // A record with no usable lines is rejected.
            return r.Lines.Count > 0 ? r : null;
        }

        private static string TrClip(string s, int n)
        {
            // Null becomes empty, and longer strings are cut to n characters.
            s = s ?? "";
            return s.Length <= n ? s : s.Substring(0, n);
        }

        // full=转调单全字段（本地/同步）；否则推送文本（不含状态字段，跳过缺货/不足行）
        private static string ChainTrJson(TrRec r, bool full)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"trid\":").Append(JsonQuote(r.Trid))
              .Append(",\"no\":").Append(JsonQuote(r.No))
              .Append(",\"from\":").Append(JsonQuote(r.From))
              .Append(",\"fromName\":").Append(JsonQuote(r.FromName))
              .Append(",\"to\":").Append(JsonQuote(r.To))
              .Append(",\"toName\":").Append(JsonQuote(r.ToName))
              .Append(",\"src\":").Append(JsonQuote(r.Src))
              .Append(",\"at\":").Append(r.At.ToString(CultureInfo.InvariantCulture));
            // Only the full form carries per-shop state, push counters and line flags, as used for
            // the local file.
            if (full)
            {
                sb.Append(",\"side\":").Append(JsonQuote(r.MySide))
                  .Append(",\"outOk\":").Append(r.OutOk ? "true" : "false")
                  .Append(",\"inOk\":").Append(r.InOk ? "true" : "false")
                  .Append(",\"outAt\":").Append(r.OutAt.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"inAt\":").Append(r.InAt.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"missN\":").Append(r.MissN)
                  .Append(",\"applied\":").Append(r.Applied ? "true" : "false")
                  .Append(",\"ackDue\":").Append(r.AckDue ? "true" : "false")
                  .Append(",\"appliedAt\":").Append(r.AppliedAt.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"rcvOk\":").Append(r.RcvOk ? "true" : "false")
                  .Append(",\"pushMs\":").Append(r.PushMs.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"pushes\":").Append(r.Pushes);
            }
            sb.Append(",\"lines\":[");
            bool first = true;
            for (int i = 0; i < r.Lines.Count; i++)
            {
                TrLine l = r.Lines[i];
                if (!full && (l.Miss || l.Short)) continue;
                // A separate first flag is needed because skipped lines mean the index can't
                // decide where commas go.
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"b\":").Append(JsonQuote(l.B))
                  .Append(",\"n\":").Append(JsonQuote(l.N))
                  .Append(",\"q\":").Append(RptQ(l.Q))
                  .Append(",\"p\":").Append(RptM(l.P))
                  .Append(",\"pk\":").Append(l.Pk);
                if (full && l.Miss) sb.Append(",\"miss\":true");
                if (full && l.Short) sb.Append(",\"short\":true");
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private void ChainTrEnsureLoaded()
        {
            lock (_trLock)
            {
                // The flag is set before reading, so the load runs at most once even if the read
                // throws.
                if (_trLoaded) return;
                _trLoaded = true;
                Dictionary<string, object> o = WsReadJsonFile(ChainTrFile());
                _trSeqYear = (int)WsNum(o, "seqYear");
                _trSeq = (int)WsNum(o, "seq");
                foreach (object x in WsArr(WsGet(o, "list")))
                {
                    TrRec r = ChainTrParse(x as Dictionary<string, object>);
                    // Unparseable records and repeated trids are dropped, and the first copy wins.
                    if (r != null && ChainTrFindLocked(r.Trid) == null) _trList.Add(r);
                }
                // Purchase data loads in the same locked step. Its errors are ignored so transfers
                // still load.
                try { ChainBuyLoadLocked(WsReadJsonFile(ChainBuyFile())); } catch { }
            }
        }

        private void ChainTrSave()
        {
            // _trSaveLock keeps two saves from writing files at once. The snapshot is built under
            // _trLock, and disk writes happen after that lock is released.
            lock (_trSaveLock)
            {
                StringBuilder sb = new StringBuilder(65536);
                StringBuilder bsb = null;
                lock (_trLock)
                {
                    // Nothing is written before the list has loaded, so an empty in-memory list
                    // never replaces the stored file.
                    if (!_trLoaded) return;
                    // Dirty flags are cleared at snapshot time, so a change made after this point
                    // marks the list again for a later save.
                    _trDirty = false;
                    _trSavedMs = ChainNowMs();
                    sb.Append("{\"v\":1,\"seqYear\":").Append(_trSeqYear)
                      .Append(",\"seq\":").Append(_trSeq).Append(",\"list\":[");
                    for (int i = 0; i < _trList.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(ChainTrJson(_trList[i], true));
                    }
                    sb.Append("]}");
                    if (_buyDirty)
                    {
                        _buyDirty = false;
                        bsb = new StringBuilder("{\"v\":1");
                        ChainBuySaveLocked(bsb);
                        bsb.Append('}');
                    }
                }
                // Write errors are swallowed.
                try { Directory.CreateDirectory(StoreDir()); WriteAtomic(ChainTrFile(), Encoding.UTF8.GetBytes(sb.ToString())); } catch { }
                if (bsb != null) try { WriteAtomic(ChainBuyFile(), Encoding.UTF8.GetBytes(bsb.ToString())); } catch { }
            }
        }

        // =====================================================================
        //  商品同步（总部→成员）+ 成本价同步（成员→总部）
        // =====================================================================
        private string CsFile() { return Path.Combine(StoreDir(), "chain-sync.json"); }
        private string CsExcFile() { return Path.Combine(StoreDir(), "chain-prods.json"); }

        private void CsEnsureLoaded()
        {
            lock (_csLock)
            {
                // Settings load once. prodSync and priceSync are only overwritten when the file
                // has them, so their field defaults stand otherwise.
                if (_csLoaded) return;
                _csLoaded = true;
                Dictionary<string, object> o = WsReadJsonFile(CsFile());
                if (WsGet(o, "prodSync") != null)
                    _csProdSync = WsBool(o, "prodSync");
                if (WsGet(o, "priceSync") != null)
                    _csPriceSync = WsBool(o, "priceSync");
                _csCostSync = WsBool(o, "costSync");
                _csPriceRule2 = WsBool(o, "priceRule2");
                CsLoadPf(o);
                CsLoadOut(o);
                CsLoadExc(WsReadJsonFile(CsExcFile()));
            }
        }

        private void CsMark(bool cfg, bool exc = false)
        {
            // Schedules a write about 1 s after the first mark. Later marks don't move the
            // deadline, so a burst of changes becomes one write.
            if (cfg) _csDirty = true;
            if (exc) _csDirtyExc = true;
            if (_csSaveDue == 0) _csSaveDue = Environment.TickCount + 1000;
        }

        private void CsSaveNow(bool force)
        {
            string cfg = null, exc = null;
            lock (_csLock)
            {
                // The subtraction compares TickCount values so the test holds across the counter's
                // wraparound. Example: 500 ms after marking, TickCount minus due is -500, so
                // nothing is written yet. A zero deadline means nothing is scheduled, and force
                // skips both checks.
                if (!force && (_csSaveDue == 0 || Environment.TickCount - _csSaveDue < 0)) return;
                _csSaveDue = 0;
                if (_csDirty)
                {
                    _csDirty = false;
                    StringBuilder sb = new StringBuilder();
                    sb.Append("{\"v\":1,\"prodSync\":").Append(_csProdSync ? "true" : "false")
                      .Append(",\"priceSync\":").Append(_csPriceSync ? "true" : "false")
                      .Append(",\"costSync\":").Append(_csCostSync ? "true" : "false")
                      .Append(",\"priceRule2\":").Append(_csPriceRule2 ? "true" : "false");
                    CsWritePf(sb);
                    CsWriteOut(sb);
                    sb.Append('}');
                    cfg = sb.ToString();
                }
                // Both JSON texts are built under _csLock and written after it is released.
                if (_csDirtyExc) { _csDirtyExc = false; exc = CsExcJson(); }
            }
            try
            {
                if (cfg != null) WriteAtomic(CsFile(), Encoding.UTF8.GetBytes(cfg));
                if (exc != null) WriteAtomic(CsExcFile(), Encoding.UTF8.GetBytes(exc));
            }
            catch { }
        }

        private bool CsPriceOn()
        {
            // Each getter loads settings first, so callers need no setup order.
            CsEnsureLoaded();
            lock (_csLock) return _csPriceSync;
        }
        private bool CsCostOn()
        {
            CsEnsureLoaded();
            lock (_csLock) return _csCostSync;
        }
        private bool CsProdOn()
        {
            CsEnsureLoaded();
            lock (_csLock) return _csProdSync;
        }

        private string CsShopNif()
        {
            try
            {
                string p = ShopSettingsFile();
                string txt = StoreFile.ReadText(p);
                if (txt == null) return "";
                // Any read or parse error yields an empty id.
                return CsNifNorm(ShopTicketSync.JsonStr(txt, "shopNif"));
            }
            catch { return ""; }
        }

        private static string CsNifNorm(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (s ?? "").ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            // Keeps only uppercase A–Z and digits, then drops a leading "ES" when more follows.
            // Example: " es-b12345678" becomes "ESB12345678", then "B12345678".
            if (sb.Length > 2 && sb[0] == 'E' && sb[1] == 'S') sb.Remove(0, 2);
            return sb.ToString();
        }

        private static string CsNifMask(string s)
        {
            // Shows the first and last three characters with a star for each of the rest. Example:
            // "B12345678" becomes "B*****678". Strings under 4 characters come back unmasked.
            if (string.IsNullOrEmpty(s) || s.Length < 4) return s ?? "";
            return s.Substring(0, 1) + new string('*', s.Length - 4)
                 + s.Substring(s.Length - 3);
        }

        // 现在是不是连锁成员机（关着就是 ""）
        private string CsRole()
        {
            // _chainOn is read without the lock. When chaining is off the role is empty no matter
            // what _chainRole holds.
            if (!_chainOn) return "";
            lock (_chainLock) return _chainRole;
        }

        // ---- 连锁同步线程 ----

        private void StartChainSyncAgent()
        {
            // Load errors are ignored so the thread still starts. Background and below-normal
            // priority keep it from holding up exit or the till.
            try { CsEnsureLoaded(); } catch { }
            _csThread = new Thread(CsLoop);
            _csThread.IsBackground = true;
            _csThread.Priority = ThreadPriority.BelowNormal;
            _csThread.Name = "TORRELOR-CHAIN-SYNC";
            _csThread.Start();
        }

        private void CsLoop()
        {
            // The first round waits MainPortWaitMs before starting.
            try { Thread.Sleep(MainPortWaitMs); } catch { }
            while (true)
            {
                int waitMs = QxWaitFirstMs;
                try
                {
                    // Due settings are flushed every round, even when the chain can't run.
                    CsSaveNow(false);
                    if (ChainCanRun())
                    {
                        CsDrainInbox();
                        string role = CsRole();
                        if (role == "hq") { CsHqTick(); }
                        else if (role == "branch") { CsBranchTick(); }
                        CsPriceRuleTick(role);
                        CsInbTick(role);
                        CsDlvTick(role);
                        CsStkTick(role);
                    }
                    else waitMs = 5000;
                }
                catch (ThreadAbortException) { throw; }
                catch { waitMs = AmMergeAt; }
                // 有推送就唤醒，没有就每 1.5s 一轮兜底
                try { _csWake.WaitOne(waitMs); } catch { }
                // The extra pause keeps rounds at least 300 ms apart even when _csWake is set
                // repeatedly.
                try { Thread.Sleep(300); } catch { }
            }
        }

        private void CsDrainInbox()
        {
            // At most 50 queued messages are handled per round, so the role ticks still run under
            // a flood. Each item is dequeued under the lock and handled outside it.
            for (int i = 0; i < 50; i++)
            {
                Dictionary<string, object> p;
                lock (_csLock)
                {
                    if (_csInbox.Count == 0) break;
                    p = _csInbox.Dequeue();
                }
                // A failing message is discarded so the rest of the queue still gets handled.
                try { CsHandleQueued(p); }
                catch { }
            }
        }

        private void CsHandleQueued(Dictionary<string, object> p)
        {
            string kind = WsStr(p, "kind");
            // Product updates wait up to 4 s for a quiet till before applying.
            if (kind == "prod") { CsWaitQuiet(4000); CsApplyProd(WsArr(WsGet(p, "items")), false, false); }
            else if (kind == "pfull") { CsOnPfull(p); }
        }

        // 避开正在收银的时段：等安静窗口，最多等 maxMs
        private void CsWaitQuiet(int maxMs)
        {
            // Returns once the till has been idle 8 s or the deadline passes, checking every 400
            // ms.
            long end = DateTime.UtcNow.Ticks + (long)maxMs * TimeSpan.TicksPerMillisecond;
            while (DateTime.UtcNow.Ticks < end
                   && CashierQuietTicks() < TimeSpan.FromSeconds(8).Ticks)
                try { Thread.Sleep(400); } catch { }
        }

        private bool CsOnHqMsg(Dictionary<string, object> p)
        {
            string kind = WsStr(p, "kind");
            // Product messages are queued for the sync thread rather than applied inline. The
            // queue holds at most 2000, and extras are dropped.
            if (kind == "prod" || kind == "pfull")
            {
                CsEnsureLoaded();
                lock (_csLock) { if (_csInbox.Count < 2000) _csInbox.Enqueue(p); }
                _csWake.Set();
                return true;
            }
            if (kind == "stka") { CsOnStkAnswer(p); return true; }
            if (kind == "inb") { CsOnInbList(p); return true; }
            if (kind == "inbundo")
            {
                // 扔线程池免得卡住投递
                ThreadPool.QueueUserWorkItem(delegate { try { CsOnInbUndo(p); } catch { } });
                return true;
            }
            if (kind == "dlv") { CsOnDlv(p); return true; }
            // False tells the caller the kind is not a sync message.
            return false;
        }

        private bool CsOnAsk(ChainMember cm, Dictionary<string, object> a)
        {
            // Dispatches a member shop's request by op, passing that member's shop id. Unknown ops
            // return false.
            string op = WsStr(a, "op");
            if (op == "pack") { CsOnPack(cm.Shop, WsStr(a, "run"), (int)WsNum(a, "part")); return true; }
            if (op == "presync") { CsOnPresync(cm.Shop, WsStr(a, "run"), WsBool(a, "fresh")); return true; }
            if (op == "stk") { CsOnStkReport(cm.Shop, a); return true; }
            if (op == "stkq") { CsOnStkQuery(cm.Shop, a); return true; }
            if (op == "inb") { CsOnInbFromBranch(cm.Shop, a); return true; }
            if (op == "dlvrcv") { CsOnDlvRcv(cm.Shop, a); return true; }
            return false;
        }

        private bool CsSendToHq(string op, string fields)
        {
            // Without this machine's shop id nothing is sent. fields must be empty or begin with a
            // comma, as it is spliced into the object.
            string me = ChainMyShop();
            if (string.IsNullOrEmpty(me)) return false;
            string inner = "{\"op\":" + JsonQuote(op)
                + ",\"from\":" + JsonQuote(me)
                + ",\"ts\":" + ChainNowMs().ToString(CultureInfo.InvariantCulture)
                + (fields ?? "") + "}";
            return ChainHubSendToHq(inner);
        }

        // 每 60 条一包发；返回与条数一一对应的成功标记
        private bool[] CsPushMsgs(List<string[]> msgs)
        {
            bool[] res = new bool[msgs.Count];
            // Sends in slices of 60 to match ChainTrPush's batch cap. Example: 130 messages go as
            // 60, 60 and 10, and each slice's flags are copied to the matching offsets.
            for (int off = 0; off < msgs.Count; off += 60)
            {
                int len = Math.Min(60, msgs.Count - off);
                bool[] r = ChainTrPush(msgs.GetRange(off, len));
                for (int k = 0; k < len; k++) res[off + k] = r[k];
            }
            return res;
        }

        private List<string[]> CsMemberList()
        {
            List<string[]> o = new List<string[]>();
            // Lists only members that have a key, as [shop, name], with a null name given as
            // empty.
            lock (_chainLock)
                foreach (ChainMember cm in _chainMembers)
                    if (cm.Key != null) o.Add(new[] { cm.Shop, cm.Name ?? "" });
            return o;
        }
    }
}
