/*
 * Keeps product prices in step between a head shop and its branches through a signed relay
 * channel. On the head side, ChainNotePrice queues price and cost edits per barcode and wakes the
 * push thread, and ChainPushOnce sends the queue to every keyed member in sealed batches; members
 * flagged Full also receive the whole catalog. On the branch side, the pull thread long-polls for
 * messages, ChainHandleMsg checks sender, group and sequence, and ChainApplyPrices writes accepted
 * prices into local products through the in-process ingest handler. Shared chain state sits behind
 * _chainLock, which is released before any network call or ingest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;
using System.Drawing.Imaging;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Reflection;



namespace SyraLor {
    public sealed partial class HttpHost {

        // ---------------- 체인(본사-지사) ----------------

        // 상품 가격/원가 변경 기록. 본사는 지사로 보낼 항목을 쌓고, 지사는 본사가와 다른 독자 가격을 기억한다.
        private void ChainNotePrice(string bc, string name, double oldP, double newP, double cost, double oldC) {
            // Nothing is noted while the chain is off or when the barcode is empty.
            if (!_chainOn || string.IsNullOrEmpty(bc)) return;
            // A NaN old price means the previous price is unknown, so it counts as a change.
            // Differences under 0.004 count as equal: 10.001 against 10.004 differs by 0.003 and
            // is treated as the same price.
            bool samePrice = !double.IsNaN(oldP) && Math.Abs(oldP - newP) < 0.004;
            // A cost change needs real numbers on both sides; a NaN old or new cost never counts
            // as a cost change.
            bool costChanged = !double.IsNaN(cost) && !double.IsInfinity(cost) && !double.IsNaN(oldC) && Math.Abs(oldC - cost) >= 0.004;
            if (samePrice && !costChanged) return;
            // An invalid new price is rejected only after the no-change check, so an unchanged
            // edit returns before this test runs.
            if (newP < 0d || double.IsNaN(newP) || double.IsInfinity(newP)) return;

            // The push thread is signalled only after _chainLock is released.
            bool kick = false;
            lock (_chainLock) {
                if (_chainRole == "hq") {
                    // On the head side, a cost-only edit is queued only when cost sync is on.
                    if (samePrice && !_chainCostSync) return;
                    // With no members there is nobody to send to, so nothing is queued.
                    if (_chainMembers.Count == 0) return;
                    long t = ChainNowMs();
                    // Queue timestamps rise strictly even if the clock repeats or steps back. If
                    // the last stamp was 1000 and the clock reads 1000 or 990, this entry gets
                    // 1001.
                    if (t <= _chainLastT) t = _chainLastT + 1L;
                    _chainLastT = t;
                    ChainOut item;
                    // Each barcode has one queue entry, so repeated edits before a push overwrite
                    // each other and only the latest values are sent.
                    bool isNew = !_chainOut.TryGetValue(bc, out item);
                    if (isNew) {
                        item = new ChainOut();
                        item.Bc = bc;
                        _chainOut[bc] = item;
                    }
                    item.P = Math.Round(newP, 2);
                    item.T = t;
                    if (!string.IsNullOrEmpty(name)) {
                        item.N = name.Length > ProdCodeMaxLen ? name.Substring(0, ProdCodeMaxLen) : name;
                    }
                    // A price change always clears CostOnly. A pure cost change sets it only on a
                    // new entry, so an entry that already holds a pending price change still sends
                    // its price.
                    if (!samePrice) {
                        item.CostOnly = false;
                    } else if (isNew) {
                        item.CostOnly = true;
                    }
                    // HasC records whether a cost came with this edit; C keeps its previous value
                    // when it did not.
                    item.HasC = !double.IsNaN(cost);
                    if (item.HasC) item.C = cost;
                    ChainMarkLocked(true, false, true);
                    kick = true;
                } else if (_chainRole == "branch" && _chainBranchEditCustom && CsPricePending()) {
                    if (samePrice) return;
                    ChainPrice cp;
                    _chainPrices.TryGetValue(bc, out cp);
                    // Only barcodes that already have a price from the head shop are tracked.
                    if (cp == null || !cp.HasHq) return;
                    // Setting the price back to the head shop's price drops the branch's own
                    // price, so later head-shop prices apply again.
                    if (Math.Abs(cp.Hq - newP) < 0.004) {
                        if (cp.HasCustom) {
                            cp.HasCustom = false;
                            ChainMarkLocked(false, true, false);
                        }
                    } else if (!cp.HasCustom || Math.Abs(cp.Custom - newP) >= 0.004) {
                        cp.HasCustom = true;
                        cp.Custom = Math.Round(newP, 2);
                        ChainMarkLocked(false, true, false);
                    }
                }
            }
            if (kick) _chainKick.Set();
        }

        /// <summary>
        /// Starts the chain threads after loading saved state. A load failure is swallowed so both
        /// threads still start, and each further agent starts in its own try so one failure does
        /// not stop the others.
        /// </summary>
        private void StartChainAgent() {
            try {
                ChainEnsureLoaded();
            }
            catch {
            }
            Thread push = new Thread(ChainPushLoop);
            push.IsBackground = true;
            push.Priority = ThreadPriority.BelowNormal;
            // Both threads are background threads at below-normal priority, so they do not keep
            // the process alive.
            push.Name = "TORRELOR-CHAIN-PUSH";
            push.Start();
            Thread pull = new Thread(ChainPullLoop);
            pull.IsBackground = true;
            pull.Priority = ThreadPriority.BelowNormal;
            pull.Name = "TORRELOR-CHAIN-PULL";
            pull.Start();
            try {
                StartChainHubAgent();
            }
            catch {
            }
            try {
                StartChainTrAgent();
            }
            catch {
            }
            try {
                StartChainSyncAgent();
            }
            catch {
            }
        }

        /// <summary>
        /// The chain runs only when it is enabled, this host's hub kind is not "slave", a role or a
        /// pending join id is set, and the license check passes. The license check runs after
        /// _chainLock is released.
        /// </summary>
        private bool ChainCanRun() {
            if (!_chainOn) return false;

            if (HubKind() == "slave") {
                return false;
            }

            bool b;
            bool flag = false;
            try {
                Monitor.Enter(_chainLock, ref flag);
                b = (_chainRole.Length > 0 || _chainPendingJid.Length > 0);
            }
            finally {
                if (flag) {
                    Monitor.Exit(_chainLock);
                }
            }
            return b && ChainLicOk();
        }

        /// <summary>
        /// Waits 9 seconds, then loops: save state, push once, then wait on _chainKick. A failed
        /// push or an exception stretches the wait from 2000 ms to SlvMirFirstMs. ChainNotePrice
        /// and resync requests set the kick, which ends the wait early.
        /// </summary>
        private void ChainPushLoop() {
            try {
                Thread.Sleep(9000);
            }
            catch {
            }
            while (true) {
                int wait = 2000;
                try {
                    ChainSaveNow(false);
                    if (ChainCanRun() && !ChainPushOnce()) {
                        wait = SlvMirFirstMs;
                    }
                }
                catch (ThreadAbortException) {
                    throw;
                }
                catch {
                    wait = SlvMirFirstMs;
                }
                try {
                    _chainKick.WaitOne(wait);
                }
                catch {
                }
                try {
                    // This pause follows every wake, so a burst of kicks starts a push at most
                    // about every 300 ms.
                    Thread.Sleep(300);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Waits 10 seconds, then pulls in a loop. A successful pull loops at once because the pull
        /// itself holds the request open. Failures back off by doubling from 3000 ms to a 60000 ms
        /// cap (3, 6, 12, 24, 48, 60 seconds), and success resets the backoff. When the chain
        /// cannot run, the loop polls every 5 seconds and leaves the backoff unchanged.
        /// </summary>
        private void ChainPullLoop() {
            try {
                Thread.Sleep(10000);
            }
            catch {
            }
            int backoff = 3000;
            while (true) {
                int wait = 0;
                try {
                    if (!ChainCanRun()) {
                        wait = 5000;
                    } else if (ChainPullOnce(true)) {
                        backoff = 3000;
                    } else {
                        wait = backoff;
                        backoff = Math.Min(backoff * 2, 60000);
                    }
                }
                catch (ThreadAbortException) {
                    throw;
                }
                catch {
                    wait = backoff;
                    backoff = Math.Min(backoff * 2, 60000);
                }
                if (wait > 0) {
                    try {
                        Thread.Sleep(wait);
                    }
                    catch {
                    }
                }
            }
        }

        // ----- VPS g/ 채널 호출 -----
        private string ChainCall(string op, string json, int timeoutMs, out int status) {
            // Returns null with status 0 when no relay key can be obtained, and records "relay" as
            // the chain error.
            status = 0;
            string shop;
            string key;
            if (!RelayEnsureKey(out shop, out key)) {
                lock (_chainLock) {
                    _chainErr = "relay";
                }
                return null;
            }
            string lic;
            lock (_chainLock) {
                lic = _chainLic;
            }
            // The license is added as the first field of a JSON object body. "{}" becomes
            // {"lic":"…"} and {"after":5} becomes {"lic":"…","after":5}.
            if (!string.IsNullOrEmpty(lic) && json.StartsWith("{", StringComparison.Ordinal)) {
                json = "{\"lic\":" + JsonQuote(lic) + (json.Trim() == "{}" ? "}" : "," + json.Substring(1));
            }
            Dictionary<string, string> headers;
            byte[] resp = RelaySigned("g/" + op, Encoding.UTF8.GetBytes(json), null, shop, key, timeoutMs, out status, out headers);
            // A 403 with error "register" or "sig" drops the relay key, obtains a new one and
            // retries once. If no new key can be obtained, the 403 body text is returned with
            // status still 403.
            if (status == 403 && resp != null) {
                string why = PrinterBridge.JsonStr(Encoding.UTF8.GetString(resp), "error") ?? "";
                if (why == "register" || why == "sig") {
                    RelayDropKey();
                    if (!RelayEnsureKey(out shop, out key)) {
                        return Encoding.UTF8.GetString(resp);
                    }
                    resp = RelaySigned("g/" + op, Encoding.UTF8.GetBytes(json), null, shop, key, timeoutMs, out status, out headers);
                }
            }
            if (resp == null) return null;
            return Encoding.UTF8.GetString(resp);
        }

        /// <summary>
        /// Gives " code" to append to an error status, but only when the reply's "error" field is 1
        /// to 32 characters of lowercase letters or underscores; anything else gives "". For
        /// example, {"error":"bad_gid"} yields " bad_gid", so _chainErr reads "push 400 bad_gid".
        /// </summary>
        private static string ChainErrWhy(string r) {
            string a = (r == null) ? "" : (PrinterBridge.JsonStr(r, "error") ?? "");
            if (a.Length == 0 || a.Length > 32) return "";
            foreach (char c in a)
                if ((c < 'a' || c > 'z') && c != '_') { return ""; }
            return " " + a;
        }

        /// <summary>
        /// Prefers the shop returned by RelayEnsureKey. If that fails, it falls back to the last
        /// _relayShop read under _relayGate.
        /// </summary>
        private string ChainMyShop() {
            string text;
            string text2;
            if (this.RelayEnsureKey(out text, out text2)) return text;
            bool flag = false;
            string result;
            try {
                Monitor.Enter(this._relayGate, ref flag);
                result = this._relayShop;
            }
            finally {
                if (flag) Monitor.Exit(this._relayGate);
            }
            return result;
        }

        // ---------------- 체인 본사: 밀기(본사→지사) ----------------

        private bool ChainPushOnce() {
            List<ChainOut> list = new List<ChainOut>();
            List<ChainMember> list2 = new List<ChainMember>();
            string gid;
            string hq;
            bool costSync;
            bool flag = false;
            try {
                Monitor.Enter(_chainLock, ref flag);
                // Not being the head shop, or having no keyed members, counts as success, so the
                // push loop keeps its short wait.
                if (_chainRole != "hq") {
                    return true;
                }
                gid = _chainGid;
                hq = _chainHq;
                costSync = _chainCostSync;
                // Entries are copied so the lock can be released during network calls. The copied
                // T is used afterwards to spot entries that were edited during the send.
                foreach (ChainOut value in _chainOut.Values) {
                    ChainOut chainOut = new ChainOut();
                    chainOut.Bc = value.Bc;
                    chainOut.P = value.P;
                    chainOut.T = value.T;
                    chainOut.N = value.N;
                    chainOut.HasC = value.HasC;
                    chainOut.C = value.C;
                    chainOut.CostOnly = value.CostOnly;
                    list.Add(chainOut);
                }
                foreach (ChainMember member in _chainMembers) {
                    // Members without a key are skipped because their envelopes cannot be sealed.
                    if (member.Key != null) {
                        list2.Add(member);
                    }
                }
            }
            finally {
                if (flag) {
                    Monitor.Exit(_chainLock);
                }
            }
            if (list2.Count == 0) {
                return true;
            }
            bool flag2 = true;
            if (list.Count > 0) {
                // Oldest edits are sent first.
                list.Sort(delegate(ChainOut a, ChainOut b) {
                    return a.T.CompareTo(b.T);
                });
                // Items go out in chunks of 400, so 950 items are sent as 400, 400 and 150. The
                // first failed chunk stops the loop, and every entry stays queued.
                for (int i = 0; i < list.Count; i += 400) {
                    int at = Math.Min(400, list.Count - i);
                    if (!(flag2 = ChainPushChunk(gid, hq, list2, list, i, at, costSync, "price"))) {
                        break;
                    }
                }
                if (flag2) {
                    bool flag4 = false;
                    try {
                        Monitor.Enter(_chainLock, ref flag4);
                        foreach (ChainOut item in list) {
                            ChainOut value2;
                            // An entry is removed only if its T is unchanged. An edit made during
                            // the send carries a newer T and stays queued for the next pass.
                            if (_chainOut.TryGetValue(item.Bc, out value2) && value2.T == item.T) {
                                _chainOut.Remove(item.Bc);
                            }
                        }
                        _chainLastPushMs = ChainNowMs();
                        ChainMarkLocked(true, false, true);
                    }
                    finally {
                        if (flag4) {
                            Monitor.Exit(_chainLock);
                        }
                    }
                }
            }
            // Full catalog pushes run only while everything so far has succeeded. Full is cleared
            // only after success, so a failed member is retried on a later pass, and one failure
            // skips the remaining members this pass.
            foreach (ChainMember member2 in list2) {
                if (flag2 && member2.Full) {
                    flag2 = ChainPushFull(gid, hq, member2, costSync);
                    if (flag2) {
                        bool flag5 = false;
                        try {
                            Monitor.Enter(_chainLock, ref flag5);
                            member2.Full = false;
                            ChainMarkLocked(true, false, false);
                        }
                        finally {
                            if (flag5) {
                                Monitor.Exit(_chainLock);
                            }
                        }
                    }
                }
            }
            ChainSaveNow(true);
            // False makes the push loop wait SlvMirFirstMs before trying again.
            return flag2;
        }

        // 전체를 보내는 길은 상품 색인을 기다린다 — 색인이 준비되지 않으면 성공으로 보지 않는다.
        private bool ChainPushFull(string gid, string me, ChainMember cm, bool costSync) {
            // Without a ready product index this fails, so the member keeps Full set and is
            // retried later.
            if (!_prodIdxReady) {
                try {
                    EnsureProductIndex();
                }
                catch {
                }
                if (!_prodIdxReady) return false;
            }
            List<ChainOut> rows = new List<ChainOut>();
            long t;
            lock (_chainLock) {
                // Every row gets the same latest queue timestamp. A branch with an equal or older
                // stored time for a barcode then accepts the row.
                t = _chainLastT;
            }
            lock (_prodIdxLock) {
                if (_prodList != null) {
                    foreach (ProdLite p in _prodList) {
                        // Products marked Gone or without a barcode are left out. Cost is always
                        // attached here, but ChainPushChunk sends it only when cost sync is on.
                        if (p == null || p.Gone || string.IsNullOrEmpty(p.Barcode)) continue;
                        ChainOut row = new ChainOut();
                        row.Bc = p.Barcode.Trim();
                        row.P = Math.Round(p.Price, 2);
                        row.HasC = true;
                        row.C = p.Cost;
                        row.N = p.Name ?? "";
                        if (row.N.Length > ProdCodeMaxLen) {
                            row.N = row.N.Substring(0, ProdCodeMaxLen);
                        }
                        row.T = t;
                        rows.Add(row);
                    }
                }
            }
            List<ChainMember> target = new List<ChainMember>();
            target.Add(cm);
            // The catalog goes only to this one member, in chunks of 400 with a 50 ms pause
            // between chunks. The first failed chunk ends the push.
            for (int i = 0; i < rows.Count; i += 400) {
                int n = Math.Min(400, rows.Count - i);
                if (!ChainPushChunk(gid, me, target, rows, i, n, costSync, "full")) {
                    return false;
                }
                try {
                    Thread.Sleep(50);
                }
                catch {
                }
            }
            return true;
        }

        /// <summary>
        /// The item list is built once and then wrapped in a separate envelope per member, sealed
        /// with that member's key. One relay request carries a {to, env} pair for every member.
        /// Name is omitted when empty, "c" is sent only with cost sync and a known cost, and "o":1
        /// marks a cost-only entry.
        /// </summary>
        private bool ChainPushChunk(string gid, string me, List<ChainMember> mem, List<ChainOut> list, int at, int n, bool costSync, string kind) {
            StringBuilder items = new StringBuilder();
            for (int i = at; i < at + n; i++) {
                ChainOut c = list[i];
                if (i > at) items.Append(',');
                items.Append("{\"b\":").Append(JsonQuote(c.Bc))
                     .Append(",\"p\":").Append(ChainMoney(c.P))
                     .Append(",\"t\":").Append(c.T.ToString(CultureInfo.InvariantCulture));
                if (c.N.Length > 0) {
                    items.Append(",\"n\":").Append(JsonQuote(c.N));
                }
                if (costSync && c.HasC) {
                    items.Append(",\"c\":").Append(ChainMoney(c.C));
                }
                if (c.CostOnly) {
                    items.Append(",\"o\":1");
                }
                items.Append('}');
            }
            string itemsJson = items.ToString();

            StringBuilder body = new StringBuilder();
            body.Append("{\"gid\":").Append(JsonQuote(gid)).Append(",\"items\":[");
            List<long> seqs = new List<long>();
            lock (_chainLock) {
                for (int m = 0; m < mem.Count; m++) {
                    ChainMember member = mem[m];
                    // The next sequence number is taken and OutSeq advanced here, so every send
                    // carries a fresh seq, even a resend after a reply that never arrived.
                    long seq = member.OutSeq + 1L;
                    member.OutSeq = seq;
                    seqs.Add(seq);
                    string env = "{\"v\":1,\"kind\":" + JsonQuote(kind)
                        + ",\"gid\":" + JsonQuote(gid)
                        + ",\"from\":" + JsonQuote(me)
                        + ",\"to\":" + JsonQuote(member.Shop)
                        + ",\"seq\":" + seq.ToString(CultureInfo.InvariantCulture)
                        + ",\"ts\":" + ChainNowMs().ToString(CultureInfo.InvariantCulture)
                        + ",\"items\":[" + itemsJson + "]}";
                    if (m > 0) body.Append(',');
                    body.Append("{\"to\":").Append(JsonQuote(member.Shop))
                        .Append(",\"env\":").Append(JsonQuote(ChainSeal('P', member.Key, env)))
                        .Append('}');
                }
                // Marked after the sequence numbers advance so the new OutSeq values are saved
                // even if the send fails.
                ChainMarkLocked(true, false, false);
            }
            body.Append("]}");

            int status;
            // The push request is given 30 seconds.
            string resp = ChainCall("push", body.ToString(), 30000, out status);
            if (status != 200 || resp == null) {
                lock (_chainLock) {
                    // A 402 is recorded as a license error. Anything else is recorded as "push",
                    // the status and any short error code.
                    _chainErr = status == 402 ? "chain_license" : "push " + status + ChainErrWhy(resp);
                }
                return false;
            }
            lock (_chainLock) {
                for (int m = 0; m < mem.Count; m++) {
                    mem[m].OutSeq = seqs[m];
                }
                // A successful push clears the last chain error.
                _chainErr = "";
                ChainMarkLocked(true, false, false);
            }
            return true;
        }

        // ---------------- 체인: 받기(VPS → 이 매장) ----------------

        private bool ChainPullOnce(bool hold) {
            // The cursor is read under the lock, and the request runs without it.
            long after;
            lock (_chainLock) {
                after = _chainAfter;
            }
            int status;
            // With hold, the relay may keep the request open, and the timeout is 40 seconds.
            // Without hold, "hold":false is sent and the timeout is SlvMirFirstMs.
            string resp = ChainCall("pull",
                "{\"after\":" + after.ToString(CultureInfo.InvariantCulture) + (hold ? "" : ",\"hold\":false") + "}",
                hold ? 40000 : SlvMirFirstMs, out status);
            if (status != 200 || resp == null) {
                lock (_chainLock) {
                    _chainErr = status == 402 ? "chain_license" : "pull " + status + ChainErrWhy(resp);
                }
                return false;
            }
            Dictionary<string, object> root = MiniJson.Parse(resp) as Dictionary<string, object>;
            if (root == null) return false;
            // A reset reply sets the cursor to 0 and processes nothing this round, so the next
            // pull starts from the beginning.
            if (WsBool(root, "reset")) {
                lock (_chainLock) {
                    _chainAfter = 0L;
                    ChainMarkLocked(true, false, false);
                }
                return true;
            }
            List<object> msgs = WsArr(WsGet(root, "msgs"));
            long last = after;
            foreach (object o in msgs) {
                Dictionary<string, object> msg = o as Dictionary<string, object>;
                if (msg == null) continue;
                long s = (long)WsNum(msg, "s");
                // Messages at or below the cursor are skipped. A handler exception is swallowed
                // and the cursor still moves past that message, so a message that throws is not
                // retried.
                if (s <= last) continue;
                try {
                    ChainHandleMsg(WsStr(msg, "k"), WsStr(msg, "f"), WsStr(msg, "e"));
                }
                catch {
                }
                last = s;
            }
            // A gap means messages were lost. A full resend is requested after the cursor is
            // stored.
            bool gap = WsBool(root, "gap");
            lock (_chainLock) {
                _chainErr = "";
                // State is marked for saving only when the cursor actually moved.
                if (last != _chainAfter) {
                    _chainAfter = last;
                    ChainMarkLocked(true, false, false);
                }
            }
            if (gap) {
                ChainAskResync();
            }
            ChainSaveNow(true);
            return true;
        }

        /// <summary>
        /// Routes a relay message by its kind and this shop's role. The role is read once, so a
        /// role change during handling is not seen.
        /// </summary>
        private void ChainHandleMsg(string kind, string from, string env) {
            string role;
            lock (_chainLock) {
                role = _chainRole;
            }

            if (kind == "join" && role == "hq") {
                ChainHandleJoin(from, env);
                return;
            }

            if (kind == "left" && role == "hq") {
                lock (_chainLock) {
                    // The member that left is removed. When none remain, pending edits are
                    // dropped, matching ChainNotePrice, which queues nothing without members.
                    _chainMembers.RemoveAll(delegate(ChainMember x) {
                        return x.Shop == from;
                    });
                    if (_chainMembers.Count == 0) {
                        _chainOut.Clear();
                    }
                    ChainMarkLocked(true, false, true);
                }
                return;
            }

            if (kind == "ask" && role == "hq") {
                ChainMember sender = null;
                lock (_chainLock) {
                    // The sender is matched by shop. If shops repeat, the last match wins.
                    foreach (ChainMember m in _chainMembers) {
                        if (m.Shop == from) sender = m;
                    }
                }
                if (sender == null || sender.Key == null) return;
                // The request is opened with the sender's key under 'A'. The inner "from" must
                // equal the relay's "from", or the request is ignored.
                string plain = ChainOpen('A', sender.Key, env);
                if (plain == null) return;
                Dictionary<string, object> ask = MiniJson.Parse(plain) as Dictionary<string, object>;
                if (ask == null || WsStr(ask, "from") != from) return;
                if (WsStr(ask, "op") == "resync") {
                    lock (_chainLock) {
                        // A resync request flags the member for a full catalog and wakes the push
                        // thread.
                        sender.Full = true;
                        ChainMarkLocked(true, false, false);
                    }
                    _chainKick.Set();
                    return;
                }
                // Other requests are offered in turn to CsOnAsk, ChainTrOnAsk and ChainHubOnAsk,
                // and the first two stop the chain when they accept.
                if (CsOnAsk(sender, ask)) return;
                if (ChainTrOnAsk(sender, ask)) return;
                ChainHubOnAsk(sender, ask, plain);
                return;
            }

            if (kind == "kicked" && role == "branch") {
                lock (_chainLock) {
                    // Here env carries a group id, and the group is left only if it matches the
                    // current one.
                    if (env == _chainGid) {
                        ChainClearGroupLocked();
                    }
                }
                return;
            }

            // Anything else is handled only when it is "price" on a branch.
            if (kind != "price" || role != "branch") return;

            byte[] myKey;
            string gid;
            string hq;
            lock (_chainLock) {
                myKey = _chainMyKey;
                gid = _chainGid;
                hq = _chainHq;
            }
            // The outer sender must be the head shop. The envelope is opened with this branch's
            // key, and the inner gid, from and to must match the current group, head shop and this
            // shop.
            if (from != hq) return;
            string body = ChainOpen('P', myKey, env);
            if (body == null) return;
            Dictionary<string, object> msg = MiniJson.Parse(body) as Dictionary<string, object>;
            if (msg == null || WsStr(msg, "gid") != gid || WsStr(msg, "from") != hq || WsStr(msg, "to") != ChainMyShop()) return;

            string sub = WsStr(msg, "kind");
            // These subkinds are routed before the sequence check, so they do not use up a
            // sequence number.
            if (sub == "sumreq" || sub == "q") {
                ChainHubOnHqMsg(msg);
                return;
            }
            if (sub == "trnew" || sub == "trhave" || sub == "rsreq") {
                ChainTrOnHqMsg(msg);
                return;
            }
            if (CsOnHqMsg(msg)) return;

            long seq = (long)WsNum(msg, "seq");
            lock (_chainLock) {
                // Only a sequence above the last one is applied. With _chainInSeq at 41, a repeat
                // of 41 is dropped and 42 is applied.
                if (seq <= _chainInSeq) return;
                _chainInSeq = seq;
                _chainLastRecvMs = ChainNowMs();
                ChainMarkLocked(true, false, false);
            }
            ChainApplyPrices(WsArr(WsGet(msg, "items")));
        }

        /// <summary>
        /// The caller must hold _chainLock. All group membership, keys, members, queued edits, the
        /// incoming sequence and stored prices are reset, and every state part is marked.
        /// </summary>
        private void ChainClearGroupLocked() {
            _chainRole = "";
            _chainGid = "";
            _chainHq = "";
            _chainHqName = "";
            _chainMyKey = null;
            _chainJoinKey = null;
            _chainJoinSecret = "";
            _chainMembers.Clear();
            _chainOut.Clear();
            _chainInSeq = 0L;
            _chainPrices.Clear();
            ChainMarkLocked(true, true, true);
        }

        // ---------------- 체인 지사: 본사 판매가 → 로컬 상품 ----------------

        private void ChainApplyPrices(List<object> items) {
            // Works in two phases: under the lock, stored prices are updated and ingest rows are
            // built; after the lock is released, rows are ingested in batches.
            if (items == null || items.Count == 0) return;
            if (!_prodIdxReady) {
                try {
                    EnsureProductIndex();
                }
                catch {
                }
            }
            List<string> rows = new List<string>();
            // One UTC timestamp with milliseconds is used for every row in this batch.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            lock (_chainLock) {
                foreach (object o in items) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    string bc = WsStr(d, "b").Trim();
                    // Empty barcodes and barcodes over 64 characters are skipped.
                    if (bc.Length == 0 || bc.Length > 64) continue;
                    double price = Math.Round(WsNum(d, "p"), 2);
                    if (price < 0d) continue;
                    long t = (long)WsNum(d, "t");
                    ChainPrice cp;
                    if (!_chainPrices.TryGetValue(bc, out cp)) {
                        cp = new ChainPrice();
                        cp.Bc = bc;
                        _chainPrices[bc] = cp;
                    }
                    // Prices older than the stored head-shop time are ignored. Equal times are
                    // accepted, which lets a full catalog push overwrite.
                    if (cp.HasHq && t < cp.HqT) continue;
                    cp.HasHq = true;
                    cp.Hq = price;
                    cp.HqT = t;
                    string name = WsStr(d, "n");
                    if (name.Length > 0) cp.Name = name;
                    // The head-shop cost is recorded only when the item carries "c".
                    if (WsGet(d, "c") != null) {
                        cp.HasHqCost = true;
                        cp.HqCost = WsNum(d, "c");
                    }

                    ProdLite prod = null;
                    if (_prodIdxReady) {
                        lock (_prodIdxLock) {
                            prod = FindProdLiteLocked(bc, "");
                        }
                    }
                    // The head-shop price is still stored for products that are missing or gone,
                    // but nothing is written locally.
                    if (prod == null || prod.Gone) {
                        cp.Missing = true;
                        continue;
                    }
                    cp.Missing = false;

                    bool syncCost = WsGet(d, "c") != null && CsCostOn();
                    double cost = WsNum(d, "c");
                    bool costOnly = WsGet(d, "o") != null;
                    // When the branch has its own price and strict mode is off, the local price is
                    // left alone, and the item matters only if cost sync applies.
                    bool keepCustom = cp.HasCustom && !CsPriceStrict();
                    if (keepCustom && !syncCost) continue;

                    // The price is written only for a non-cost-only item, with no kept branch
                    // price, a difference of at least 0.004, and price sync on. A local 1200
                    // against a head-shop 1250 is written; 1200 against 1200.003 is not.
                    bool setPrice = !costOnly && !keepCustom && Math.Abs(prod.Price - price) >= 0.004 && CsPriceOn();
                    bool setCost = syncCost && Math.Abs(prod.Cost - cost) >= 0.004;
                    if (!setPrice && !setCost) continue;

                    StringBuilder row = new StringBuilder();
                    // The row names the product by id, by its own barcode or the incoming one, and
                    // by uid when present.
                    row.Append("{\"importUpsert\":true,\"id\":").Append(prod.Id.ToString(CultureInfo.InvariantCulture));
                    row.Append(",\"barcode\":").Append(JsonQuote(prod.Barcode ?? bc));
                    if (!string.IsNullOrEmpty(prod.Uid)) {
                        row.Append(",\"uid\":").Append(JsonQuote(prod.Uid));
                    }
                    if (setPrice) {
                        row.Append(",\"price\":").Append(ChainMoney(price));
                    }
                    if (setCost) {
                        row.Append(",\"cost\":").Append(ChainMoney(cost));
                    }
                    row.Append(",\"updatedAt\":").Append(JsonQuote(now)).Append('}');
                    rows.Add(row.ToString());
                }
                ChainMarkLocked(false, true, false);
            }
            // Rows are ingested in batches of 300, so 650 rows go as 300, 300 and 50.
            for (int i = 0; i < rows.Count; i += 300) {
                int n = Math.Min(300, rows.Count - i);
                ChainIngestRows(rows.GetRange(i, n));
            }
        }

        // 지사 반영분은 로컬 /api/ingest 경로로 저장한다.
        private bool ChainIngestRows(List<string> rows) {
            // The rows are passed to HandleIngest as an in-process POST from loopback with device
            // kind "chain". Only a 200 reply counts as success, and an exception counts as
            // failure.
            if (rows == null || rows.Count == 0) return true;
            HttpReq req = new HttpReq();
            req.Method = "POST";
            req.Path = "/api/ingest";
            req.Body = Encoding.UTF8.GetBytes("{\"importUpsert\":true,\"products\":[" + string.Join(",", rows.ToArray()) + "]}");
            req.RemoteIp = IPAddress.Loopback;
            req.DeviceKind = "chain";
            HttpRes res = null;
            try {
                res = HandleIngest(req);
            }
            catch {
                res = null;
            }
            return res != null && res.Code == 200;
        }

    }
}
