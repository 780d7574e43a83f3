/*
 * Runs the TORRELOR-AI background agent and the HTTP side of its settings, consent and per-user
 * permissions, and turns price-comparison results into an AI card. StartTorrelorAiAgent starts one
 * background thread, HaiLoop, which wakes on _haiWake, _aiWake, _airWake or a timeout and calls
 * HaiTick. When the cached settings are Active and the hub is not a slave, HaiTick runs analysis,
 * restock, min/max and HaiAlzStep in that order, drains the _haiAsks queue between steps, and
 * sleeps for the shortest interval they return. Request threads queue work with HaiEnqueue, and
 * each job's Started and Skip flags decide under the job's lock whether the loop or the caller
 * runs it. Settings writes take HaiSetFileLock, drop the cache, reread the file and atomically
 * write a changed copy. HaiGate maps routes to AI blocks and checks the on switch, consent and
 * users.json perms.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SyraLor {
    /// <summary>PC 云 TORRELOR-AI: 在这台机器的后台线程按时辰算三档任务, 收银忙时不开跑:
    ///   ① AI 分析(AiTick)
    ///   ② AI 备货建议单(AirRunNow)
    ///   ③ AI 最小/最大库存(AmRunNow, 独立 nightly 任务 HaiAmStep)
    /// 另含开关/时辰/同意设置(torrelor-ai.json)和按用户的权限门控。</summary>
    public sealed partial class HttpHost {
        // 比价结果 → AI 提示卡: 有多少件商品别家进价更便宜, 取第一条做例子
        private static AiItem AiFromCostCompare(string j) {
            // The checks are raw substring searches on the JSON text, so a reply that is not ok,
            // or is still loading, yields no card before any parsing.
            if (j == null || j.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0 || j.IndexOf("\"loading\":true", StringComparison.Ordinal) >= 0) { return null; }
            Dictionary<string, object> r = WsParse(j) as Dictionary<string, object>;
            if (r == null) { return null; }
            int total = 0; object tv = WsGet(r, "total");
            if (tv != null) { int.TryParse(Convert.ToString(tv, Inv), out total); }
            // A missing or unparsable total stays 0 and gives no card, so the card only appears
            // when at least one item is cheaper elsewhere.
            if (total <= 0) { return null; }
            List<object> rows = WsGet(r, "rows") as List<object>;
            // Only the first row is used as the example, and only when it is an object; otherwise
            // the card carries the count alone and "top" becomes JSON null.
            Dictionary<string, object> top = rows != null && rows.Count > 0 ? rows[0] as Dictionary<string, object> : null;
            AiItem it = new AiItem { Kind = "price_compare", Level = "info", Score = total };
            string exZh = "", exEs = "", exCa = "", topJson = "null";
            if (top != null) {
                string name = WsStr(top, "name") ?? ""; string nameZh = WsStr(top, "nameZh") ?? "";
                double aCost = AiPd(Convert.ToString(WsGet(top, "aCost"), Inv)); double bCost = AiPd(Convert.ToString(WsGet(top, "bCost"), Inv));
                string aName = WsStr(top, "aName") ?? ""; string bName = WsStr(top, "bName") ?? "";
                // Saving is a fraction of the current cost: with aCost 2.00 and bCost 1.50 it is
                // (2.00-1.50)/2.00 = 0.25. A zero or negative aCost gives 0 so the division never
                // runs on zero.
                double save = aCost > 0d ? (aCost - bCost) / aCost : 0d;
                exZh = "例如 " + (nameZh.Length > 0 ? nameZh : name) + "：现在从 " + aName + " 进 " + AiEur(0, aCost) + "，" + bName + " 只要 " + AiEur(0, bCost) + "（便宜 " + AiPctTxt(save) + "）。";
                exEs = "Por ejemplo " + name + ": ahora a " + aName + " por " + AiEur(1, aCost) + ", " + bName + " lo da a " + AiEur(1, bCost) + " (" + AiPctTxt(save) + " menos).";
                exCa = "Per exemple " + name + ": ara a " + aName + " per " + AiEur(2, aCost) + ", " + bName + " el dona a " + AiEur(2, bCost) + " (" + AiPctTxt(save) + " menys).";
                topJson = "{\"name\":" + AiJs(name) + ",\"aName\":" + AiJs(aName) + ",\"aCost\":" + RptD(aCost) + ",\"bName\":" + AiJs(bName) + ",\"bCost\":" + RptD(bCost) + "}";
            }
            // The three texts are the title, the body with the example, and the basis note, each
            // given in Chinese, Spanish and Catalan through T3.
            AiSetT(it, T3("华速比价：可以换更便宜的供应商", "Comparador TORRELOR: proveedores más baratos", "Comparador TORRELOR: proveïdors més barats"),
                T3("有 " + total + " 件商品别家进价更便宜。" + exZh, total + " artículos son más baratos en otro proveedor. " + exEs, total + " articles són més barats en un altre proveïdor. " + exCa),
                T3("按华速比价最近几个月的进价记录（入库时记下）。在供应商的「比价」里打勾确认才换。", "Según el historial de costes de compra de los últimos meses (Comparador TORRELOR). Solo se cambia si lo confirma.", "Segons l'historial de costos de compra dels darrers mesos (Comparador TORRELOR). Només es canvia si ho confirmeu."));
            // Score and Data both carry the same total, and costShown marks that purchase costs
            // appear in this card's data.
            it.Data = "{\"total\":" + total + ",\"top\":" + topJson + ",\"costShown\":true}";
            return it;
        }
        // HAi 作业队列(受 _haiLock 守)
        private sealed class HaiJob { public string Name; public System.Threading.ThreadStart Work;
            public bool Skip; public bool Started; }
        /// <summary>
        /// Consent counts only while ConsentVer equals the current HaiTermsVer, so a new terms
        /// version makes Consented and Active false until the owner agrees again. Defaults are on,
        /// slot "06" and no consent.
        /// </summary>
        internal sealed class HaiSet { public bool On=true; public string When="06"; public string ConsentVer=""; public string ConsentAt=""; public string ConsentBy=""; public string Legacy=""; public bool Consented { get { return ConsentVer == HaiTermsVer; } } public bool Active { get { return On && ConsentVer == HaiTermsVer; } } }	//  Legacy="1" 老店首采一次标志
        /// <summary>
        /// Cache for users.json, valid only while the file's length and last-write time match Len
        /// and Ticks.
        /// </summary>
        private sealed class HaiUsers { public long Len; public long Ticks; public List<object> Users; }
        // torrelor-ai.json {on,when,consentVer,consentAt,consentBy,legacy}
        private string HaiFile() { return System.IO.Path.Combine(StoreDir(), "torrelor-ai.json"); }
        /// <summary>
        /// Returns the cached settings for up to KbQuietTicks. Callers that must see the file
        /// itself set _haiSet to null first. A missing file or any read or parse error leaves the
        /// defaults in place, and those defaults are cached too.
        /// </summary>
        private HaiSet HaiGetSet() {
            long now = DateTime.UtcNow.Ticks; HaiSet c = _haiSet;
            // Cache age is measured in UTC ticks from _haiSetAt, the time of the last read or
            // successful write.
            if (c != null && now - _haiSetAt < KbQuietTicks) { return c; }
            HaiSet s = new HaiSet();
            try { string p = HaiFile();
                if (System.IO.File.Exists(p)) { string t = Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(p));
                    string bo = ShopTicketSync.JsonBare(t, "on").Trim();
                    if (bo == "false" || bo == "0") { s.On = false; }             // 只认显式关
                    // Anything other than "22" or "idle" is normalised to "06".
                    s.When = HaiWhen(ShopTicketSync.JsonStr(t, "when"));
                    s.ConsentVer = ShopTicketSync.JsonStr(t, "consentVer") ?? "";
                    s.ConsentAt = ShopTicketSync.JsonStr(t, "consentAt") ?? "";
                    s.ConsentBy = ShopTicketSync.JsonStr(t, "consentBy") ?? "";
                    s.Legacy = ShopTicketSync.JsonStr(t, "legacy") ?? ""; } } catch { }
            // Missing or failed reads are cached like real ones, so the file is not reread on
            // every tick.
            _haiSet = s; _haiSetAt = now; return s;
        }
        // 时辰: 默认 06, 22 = 夜间, idle = 不按时辰
        private static string HaiWhen(string w) { w = (w ?? "").Trim().ToLowerInvariant(); return (w == "22" || w == "idle") ? w : "06"; }
        /// <summary>
        /// Persisted form. Unlike the outward JSON, it keeps consentBy and legacy so they survive a
        /// reload.
        /// </summary>
        private static string HaiSetJson(HaiSet s) { return "{\"on\":" + (s.On ? "true" : "false") + ",\"when\":" + JsonQuote(s.When) + ",\"consentVer\":" + JsonQuote(s.ConsentVer ?? "") + ",\"consentAt\":" + JsonQuote(s.ConsentAt ?? "") + ",\"consentBy\":" + JsonQuote(s.ConsentBy ?? "") + ",\"legacy\":" + JsonQuote(s.Legacy ?? "") + "}"; }
        private static string HaiSetJsonOut(HaiSet s) {	// 对外: 多 consent/active/need/termsVer
            // need tells the client which consent prompt to show, and it is empty when AI is off
            // or already consented. A stored consent for an older terms version gives "renew", a
            // legacy shop that never consented gives "old", and any other shop gives "new".
            string need = ""; if (s.On && !s.Consented) { need = (s.ConsentVer ?? "").Length > 0 ? "renew" : (s.Legacy=="1" ? "old" : "new"); }
            return "{\"on\":" + (s.On ? "true" : "false") + ",\"when\":" + JsonQuote(s.When) + ",\"consent\":" + (s.Consented ? "true" : "false") + ",\"active\":" + (s.Active ? "true" : "false") + ",\"need\":" + JsonQuote(need) + ",\"termsVer\":" + JsonQuote(HaiTermsVer) + ",\"consentVer\":" + JsonQuote(s.ConsentVer ?? "") + ",\"consentAt\":" + JsonQuote(s.ConsentAt ?? "") + "}";
        }
        /// <summary>
        /// The cache is replaced only after the atomic write succeeds. On any exception it returns
        /// false and the previous cached settings stay in place.
        /// </summary>
        private bool HaiWriteSetLocked(HaiSet n) { // 假设 HaiSetFileLock 已占
            try { System.IO.Directory.CreateDirectory(StoreDir());
                WriteAtomic(HaiFile(), new UTF8Encoding(false).GetBytes(HaiSetJson(n))); }
            catch { return false; }
            _haiSet = n; _haiSetAt = DateTime.UtcNow.Ticks; return true;
        }
        /// <summary>
        /// Callers change this copy rather than the cached object, so readers without the lock
        /// never see half-applied changes and a failed write leaves the cache untouched.
        /// </summary>
        private static HaiSet HaiCopy(HaiSet s) {
            return new HaiSet { On=s.On, When=s.When, ConsentVer=s.ConsentVer, ConsentAt=s.ConsentAt, ConsentBy=s.ConsentBy, Legacy=s.Legacy };
        }
        private void HaiLegacyInit() {	// 只标记老店(legacy), 不代为同意
            // Slaves never write torrelor-ai.json.
            try { if (HubKind() == "slave") { return; }
                // The cache is cleared inside the lock so the legacy decision is based on the file
                // as it is now.
                bool lk = false; try { Monitor.Enter(HaiSetFileLock, ref lk); _haiSet = null; var c = HaiGetSet();
                    // Legacy is decided once: after "0" or "1" has been written, later starts
                    // leave it alone.
                    if ((c.Legacy ?? "").Length > 0) { return; }
                    // A shop counts as legacy when shop.json already exists in the data directory
                    // or a settings file exists. The write result is ignored, so a failed write
                    // means the same check simply runs again on the next start.
                    var nn = HaiCopy(c); nn.Legacy = (System.IO.File.Exists(System.IO.Path.Combine(_dataDir, "shop.json")) || System.IO.File.Exists(HaiFile())) ? "1" : "0"; HaiWriteSetLocked(nn);
                } finally { if (lk) { Monitor.Exit(HaiSetFileLock); } }
            } catch { }
        }

        /// <summary>
        /// The start time both delays automatic restock in scheduled mode and sets the first
        /// idle-mode restock check to PendingAgeTicks after start.
        /// </summary>
        private void StartTorrelorAiAgent() {
            _haiStartTicks = DateTime.UtcNow.Ticks; HaiLegacyInit();
            _haiAirCheckAt = _haiStartTicks + PendingAgeTicks;
            new System.Threading.Thread(HaiLoop) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "TORRELOR-AI" }.Start();
        }
        private void HaiLoop() {
            // The array order fixes the WaitAny indexes: 0 is a general wake, 1 asks for analysis
            // and 2 asks for a restock check.
            System.Threading.WaitHandle[] wh = new System.Threading.WaitHandle[] { _haiWake, _aiWake, _airWake };
            // The first tick waits up to SlvMirFirstMs unless one of the handles is signalled
            // earlier.
            int wait = System.Threading.WaitHandle.WaitAny(wh, SlvMirFirstMs);	// _aiWake → 分析重算; _airWake → 备货立即检查
            while (_running) {
                if (wait == 1) { _haiAnaAsk = true; }
                // Clearing the check time makes the idle-mode restock check in HaiAirStep run on
                // this tick instead of after its five-minute spacing.
                if (wait == 2) { _haiAirCheckAt = 0; }
                int sleep = 60000;
                // A throwing tick falls back to a one-minute sleep, so one failure never ends the
                // thread.
                try { sleep = HaiTick(); } catch { }
                // At least one second always passes between ticks, even when a step asks for less.
                wait = System.Threading.WaitHandle.WaitAny(wh, Math.Max(1000, sleep));
            }
        }
        private int HaiTick() {
            HaiSet s = HaiGetSet();
            // 先清排队里现在不需要的作业
            HaiDrainAsks(s.Active);
            if (!s.Active) { return 60000; }	// 开 HAi 但未同意也不自动跑
            if (!_roleKnown || HubKind() == "slave") { return 30000; }	// 角色未知/从机 = 不跑
            // The queue is drained after each step, so queued request work waits behind at most
            // one step rather than the whole tick.
            int haiNext = HaiAnaStep(s);
            HaiDrainAsks(true);
            int restN = HaiAirStep(s);
            HaiDrainAsks(true);
            int amN = HaiAmStep();
            HaiDrainAsks(true);
            int alzN = HaiAlzStep();
            return Math.Min(Math.Min(haiNext, restN), Math.Min(amN, alzN));	// 哪班先到就按哪班
        }
        // 锁内取首作业, 锁外才跑; 被标 Skip 的跳过
        private void HaiDrainAsks(bool on) {
            // Repeats until the queue is empty. The list lock is held only while taking the head,
            // so HaiEnqueue callers are never blocked by a running job.
            for (;;) {
                HaiJob job = null; bool got = false;
                try { Monitor.Enter(_haiLock, ref got); if (_haiAsks.Count > 0) { job = _haiAsks.First.Value; _haiAsks.RemoveFirst(); } }
                finally { if (got) { Monitor.Exit(_haiLock); } }
                if (job == null) { return; }
                // This lock pairs with the one in HaiLowPri. Whichever side takes it first wins:
                // either Started is set here and the loop runs the job, or Skip was already set
                // and the job is dropped.
                lock (job) {
                    if (!on && job.Name == "restock") { job.Skip = true; }
                    if (job.Skip) { continue; }
                    job.Started = true;
                }
                // Request-driven "cls" work runs at Lowest priority, and other jobs at
                // BelowNormal.
                HaiRun(job.Name, job.Work, job.Name == "cls" ? System.Threading.ThreadPriority.Lowest : System.Threading.ThreadPriority.BelowNormal);
            }
        }
        /// <summary>
        /// Sets the thread priority for the job and publishes its name in _haiNow, which the status
        /// endpoint reports as "running". Any exception from the job is swallowed, and the previous
        /// priority is restored afterwards.
        /// </summary>
        private void HaiRun(string name, System.Threading.ThreadStart work, System.Threading.ThreadPriority pri) {
            System.Threading.ThreadPriority had = System.Threading.ThreadPriority.BelowNormal;
            try { had = System.Threading.Thread.CurrentThread.Priority; System.Threading.Thread.CurrentThread.Priority = pri; } catch { }
            _haiNow = name;
            try { work(); } catch { } finally { _haiNow = ""; try { System.Threading.Thread.CurrentThread.Priority = had; } catch { } }
        }
        private HaiJob HaiEnqueue(string name, System.Threading.ThreadStart work) {
            HaiJob job = new HaiJob { Name = name, Work = work };
            bool got = false;
            // The job goes to the tail, so jobs run in the order they were queued.
            try { Monitor.Enter(_haiLock, ref got); _haiAsks.AddLast(job); } finally { if (got) { Monitor.Exit(_haiLock); } }
            // Signals index 0, which only wakes the loop without setting the analysis or restock
            // flags.
            try { _haiWake.Set(); } catch { }
            return job;
        }
        // 排进 AI 队列低优先跑; 20 秒还没开跑就撤回, 在本线程自己跑
        private HttpHost.HttpRes HaiLowPri(AcWork work) {
            // res and err are filled by whichever thread runs the work, either the loop or this
            // caller.
            HttpHost.HttpRes res = null; Exception err = null;
            using (System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false)) {
                // The closure always signals done, even when the work throws, so the waiting
                // thread is released.
                HaiJob job = HaiEnqueue("cls", () => { try { res = work(); } catch (Exception ex) { err = ex; } finally { done.Set(); } });
                // If the loop has not finished the job within 20 seconds, the caller tries to take
                // it back.
                if (!done.WaitOne(20000)) {
                    bool stolen = false; bool got = false;
                    // The job can only be taken back while it has not started. Setting Skip makes
                    // HaiDrainAsks drop it later, so the work never runs twice.
                    try { Monitor.Enter(job, ref got); if (!job.Started) { job.Skip = true; stolen = true; } }
                    finally { if (got) { Monitor.Exit(job); } }
                    if (stolen) {
                        System.Threading.ThreadPriority had = System.Threading.ThreadPriority.Normal;
                        try { had = System.Threading.Thread.CurrentThread.Priority; System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal; } catch { }
                        // The caller runs the work on its own thread at BelowNormal and then
                        // restores its own priority.
                        try { res = work(); } catch (Exception ex) { err = ex; } finally { try { System.Threading.Thread.CurrentThread.Priority = had; } catch { } }
                    }
                    else { done.WaitOne(); }	// 已在跑 → 等它跑完
                }
            }
            // A null result is an error: the work's exception is rethrown, or a generic "autocls"
            // exception if the work returned null without throwing.
            if (res == null) { throw err ?? new Exception("autocls"); }
            return res;
        }
        // 时辰锚 key: "yyyy-MM-dd@22" 或 "yyyy-MM-dd@6", 未到点算前一天; idle = ""
        private static string HaiSlotKey(HaiSet set, System.DateTime now) {
            if (set.When == "idle") { return ""; }
            // Before the slot hour the key belongs to the previous day. With When "06", 05:30 on
            // the 10th gives "09@6" and 07:00 gives "10@6", so each job runs once per local day.
            int h = (set.When == "22") ? AmNightH : 6;
            DateTime biz = (now.Hour >= h) ? now.Date : now.Date.AddDays(-1);
            return biz.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "@" + h;
        }
        /// <summary>
        /// A job is due when no slot is recorded for its name or the recorded slot differs from the
        /// current one. An empty slot, which means idle mode, is never due.
        /// </summary>
        private bool HaiSlotDue(string job, string slot) {
            if (slot.Length == 0) { return false; }
            string done; bool got = false, due;
            try { Monitor.Enter(_haiLock, ref got); due = !_haiSlotDone.TryGetValue(job, out done) || done != slot; }
            finally { if (got) { Monitor.Exit(_haiLock); } }
            return due;
        }
        /// <summary>
        /// Records the finished slot under _haiLock. An empty slot is ignored, so idle mode never
        /// marks anything.
        /// </summary>
        private void HaiSlotMark(string job, string slot) {
            if (slot.Length == 0) { return; }
            bool got = false;
            try { Monitor.Enter(_haiLock, ref got); _haiSlotDone[job] = slot; }
            finally { if (got) { Monitor.Exit(_haiLock); } }
        }
        // ① AI 分析: 每个新时辰锚 + 手动(_haiAnaAsk)。返回下次间隔 ms
        private int HaiAnaStep(HaiSet set) {
            int ms = 60000;
            // In idle mode there is no slot, so AiTick is called on every tick and its returned
            // interval sets the pace.
            if (set.When == "idle") {
                _haiAnaAsk = false;
                _haiNow = "ana";
                try { ms = AiTick(); } finally { _haiNow = ""; }
                return ms;
            }
            string slot = HaiSlotKey(set, System.DateTime.Now);
            bool due = HaiSlotDue("ana", slot);
            // With no snapshot yet, analysis always runs, so the first tick after start computes
            // one even when the slot is already marked.
            if (_aiSnap != null && !due && !_haiAnaAsk) { return 60000; }
            _haiNow = "ana";
            try { ms = AiTick(); } finally { _haiNow = ""; }
            // A return below 60000 means AiTick has more work, so the manual ask and the slot stay
            // open and it is called again soon.
            if (ms >= 60000) { _haiAnaAsk = false; if (due) { HaiSlotMark("ana", slot); } }
            return ms; // >=60000 = 算完收工
        }
        // ② AI 备货建议单
        private int HaiAirStep(HaiSet set) {
            long tNow = DateTime.UtcNow.Ticks;
            if (set.When == "idle") {
                // The remaining wait is converted from ticks to milliseconds (10,000 ticks per ms)
                // and clamped to 1–60 seconds.
                if (tNow < _haiAirCheckAt) { return (int)Math.Min(60000, Math.Max(1000, (_haiAirCheckAt - tNow) / 10000)); }
                // 5 × 60 × 1,000,000 × 10 = 3,000,000,000 ticks, which is 300 seconds.
                _haiAirCheckAt = tNow + 5L * 60 * 1000000L * 10; // 5 分钟后再查
                _haiAirAsk = false;
                // In idle mode AirDue alone decides whether a restock run is needed, and the run
                // happens right away on the loop thread.
                if (AirDue()) { HaiRun("restock", AirRunNow, System.Threading.ThreadPriority.BelowNormal); }
                return 60000;
            }
            AirSet a = AirLoadSet();
            if (!a.On) { return 60000; } // 只认显式开
            string slot = HaiSlotKey(set, System.DateTime.Now);
            bool due = HaiSlotDue("restock", slot);
            // Without an existing result, a new slot or a manual ask, the step only waits.
            bool haveRes = _airRes != null; bool ask = _haiAirAsk;
            if (haveRes && !due && !ask) { return 60000; }
            if (!ask && tNow - _haiStartTicks < PendingAgeTicks) { return 10000; } // 刚启动不自动跑; 手动不受此限
            // _haiAirBusySince keeps the first busy moment across ticks, and the step retries
            // every 4 seconds.
            if (CashierQuietTicks() < HaiQuietTicks) {
                if (_haiAirBusySince == 0) { _haiAirBusySince = tNow; }
                // 3 × 60 × 1,000,000 × 10 = 1,800,000,000 ticks, which is 180 seconds of waiting
                // at most.
                if (tNow - _haiAirBusySince < 3L * 60 * 1000000L * 10) { return 4000; } // 收银忙: 最多等 3 分钟, 之后照跑
            }
            // Reset here so that a later busy period starts its own three-minute count.
            _haiAirBusySince = 0;
            _haiAirAsk = false;
            HaiRun("restock", AirRunNow, System.Threading.ThreadPriority.BelowNormal);
            if (_airRes == null) { return 30000; } // 还没结果 → 一会儿再来
            // The slot is marked only once a result exists, so a run that produced nothing is
            // retried on the same slot.
            if (due) { HaiSlotMark("restock", slot); }
            return 60000;
        }
        // ③ AI 最小/最大: 到点(AmDue)且收银静默才跑
        private int HaiAmStep() {
            int ms = 300000;
            // AmSpikeStep runs on every tick, whether or not min/max is due, and its interval is
            // kept unless min/max needs a sooner look. If it throws, the default of five minutes
            // stays.
            try { ms = AmSpikeStep(); } catch { }
            if (!AmDue()) { return ms; }
            if (CashierQuietTicks() < AmQuietTicks) { return Math.Min(ms, 30000); } // 收银忙: 30 秒后再看
            // AmRunNow runs with false, and the result of AmDue decides whether it runs again on
            // later ticks.
            HaiRun("minmax", () => AmRunNow(false), System.Threading.ThreadPriority.BelowNormal);
            return 60000;
        }
        /// <summary>
        /// Only wakes the loop, so AmDue is checked again on the next tick.
        /// </summary>
        private void HaiAmKick() { try { _haiWake.Set(); } catch { } }
        private void HaiAirKick(bool now) {	// now = 直接排队; 否则下一拍就查
            _haiAirAsk = true;
            // The queued job runs at the next drain, but it is dropped there while AI is not
            // Active.
            if (now) { HaiEnqueue("restock", AirRunNow); }
            else { _haiAirCheckAt = 0; try { _haiWake.Set(); } catch { } }
        }
        private HttpHost.HttpRes HandleTorrelorAi(HttpHost.HttpReq req, string method, bool loop, string user) {
            string full = req != null ? (req.Path ?? "") : "";
            // kind comes from the query string, is lower-cased, and defaults to "status".
            string kind = (QueryVal(full, "kind") ?? "").Trim().ToLowerInvariant();
            if (kind.Length == 0) { kind = "status"; }
            if (kind == "settings" && method == "POST") { return HaiSaveSet(req, loop, user); }
            // Consent is treated as local only for loopback requests that were not relayed.
            if (kind == "consent" && method == "POST") { return HaiConsentSet(req, loop && !req.Relay, user); }
            // Only the two POST kinds above are accepted, and every other kind must be GET.
            if (method != "GET") { return Json(405, "{\"ok\":false}"); }
            HaiSet set = HaiGetSet();
            if (kind == "settings") { return Json(200, "{\"ok\":true,\"set\":" + HaiSetJsonOut(set) + "}"); }
            if (kind != "status") { return Json(400, "{\"ok\":false,\"error\":\"kind\"}"); }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
            sb.Append("{\"ok\":true,\"set\":").Append(HaiSetJsonOut(set));
            sb.Append(",\"slave\":").Append(HubKind() == "slave" ? "true" : "false");
            sb.Append(",\"running\":").Append(JsonQuote(_haiNow ?? ""));
            int qn; bool got = false;
            // The queue count is read under _haiLock, as every other access to _haiAsks is.
            try { Monitor.Enter(_haiLock, ref got); qn = _haiAsks.Count; } finally { if (got) { Monitor.Exit(_haiLock); } }
            sb.Append(",\"queue\":").Append(qn);
            sb.Append(",\"busy\":").Append(CashierQuietTicks() < HaiQuietTicks ? "true" : "false");
            AiSnap sn = _aiSnap;
            sb.Append(",\"anaAt\":").Append(JsonQuote(sn != null ? sn.Built.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : ""));
            AirRes ar = _airRes;
            string t = (ar != null ? ar.At : "") ?? "";
            // Only the first 16 characters of the restock time are sent.
            if (t.Length > 16) { t = t.Substring(0, 16); }
            sb.Append(",\"restockAt\":").Append(JsonQuote(t));
            sb.Append('}');
            return Json(200, sb.ToString());
        }
        private HttpHost.HttpRes HaiSaveSet(HttpHost.HttpReq req, bool loop, string user) {
            // Loopback requests that were not relayed skip the owner check, and all others need
            // KbOwnerOk.
            if (!loop || req.Relay) { if (!KbOwnerOk(user)) { return Json(403, "{\"ok\":false,\"error\":\"owner\"}"); } }
            // The body must be 2 to 4096 bytes.
            byte[] body = req != null ? req.Body : null; if (body == null || body.Length < 2 || body.Length > 4096) { return Json(400, "{\"ok\":false,\"error\":\"body\"}"); }
            string t = Encoding.UTF8.GetString(body);
            HaiSet n;
            HaiSet saved; bool was;
            string bo; string wv;
            bool lk = false;
            // was records whether AI was Active before the change, which decides the upload sync
            // after the lock is released.
            try { Monitor.Enter(HaiSetFileLock, ref lk); _haiSet = null; HaiSet c = HaiGetSet(); was = c.Active;
                n = HaiCopy(c);
                // Only "true"/"1" and "false"/"0" change the switch. A missing or other value
                // keeps the current setting.
                bo = ShopTicketSync.JsonBare(t, "on").Trim(); if (bo == "true" || bo == "1") { n.On = true; } else if (bo == "false" || bo == "0") { n.On = false; }
                wv = ShopTicketSync.JsonStr(t, "when"); if (!string.IsNullOrEmpty(wv)) { n.When = HaiWhen(wv); }
                // Turning AI off clears the stored consent, so after turning it back on it stays
                // inactive until the owner agrees again.
                if (!n.On) { n.ConsentVer = ""; n.ConsentAt = ""; n.ConsentBy = ""; }
                // Returning here still releases the lock in the finally block, and the cache keeps
                // the old settings.
                if (!HaiWriteSetLocked(n)) { return Json(500, "{\"ok\":false,\"error\":\"write\"}"); }
                saved = n;
            } finally { if (lk) { Monitor.Exit(HaiSetFileLock); } }
            // The upload switch is turned off only when AI goes from active to inactive, and this
            // happens outside the file lock.
            if (was && !saved.Active) { HaiUploadSync(false, ""); }
            try { _haiWake.Set(); } catch { }
            return Json(200, "{\"ok\":true,\"set\":" + HaiSetJsonOut(saved) + "}");
        }
        private HttpHost.HttpRes HaiConsentSet(HttpHost.HttpReq req, bool local, string user) {
            // Slaves refuse consent with status 200 and ok:false.
            if (HubKind() == "slave") { return Json(200, "{\"ok\":false,\"error\":\"slave\"}"); }
            byte[] b = req != null ? req.Body : null; if (b == null || b.Length < 2 || b.Length > 4096) { return Json(400, "{\"ok\":false,\"error\":\"body\"}"); }
            string t = Encoding.UTF8.GetString(b);
            // A local caller without a user may name one in the body, and that name is then
            // checked as an owner only on decline.
            if (local && string.IsNullOrEmpty(user)) { user = ShopTicketSync.JsonStr(t, "user") ?? ""; }
            // Remote callers must be owners before either agree or decline is looked at.
            if (!local && !KbOwnerOk(user)) { return Json(200, "{\"ok\":false,\"error\":\"owner\"}"); }
            bool agree = ShopTicketSync.JsonBare(t, "agree").Trim() == "true";
            bool deny = ShopTicketSync.JsonBare(t, "decline").Trim() == "true";
            // Exactly one of agree and decline must be true. Both or neither gives 400.
            if (agree == deny) { return Json(400, "{\"ok\":false,\"error\":\"op\"}"); }
            string by = "";
            if (agree) {
                string ver = ShopTicketSync.JsonStr(t, "ver") ?? "";
                // Agreement must name the current terms version, and the reply returns that
                // version so the client can show the right text.
                if (ver != HaiTermsVer) { return Json(200, "{\"ok\":false,\"error\":\"ver\",\"termsVer\":" + JsonQuote(HaiTermsVer) + "}"); }
                string pass = ShopTicketSync.JsonStr(t, "pass") ?? "";
                // Agreeing needs an owner password. LoyAnyOwnerPassOk supplies the name recorded
                // as ConsentBy.
                if (!LoyAnyOwnerPassOk(pass, out by)) { return Json(200, "{\"ok\":false,\"error\":\"auth\"}"); }
            } else if (local && user.Length > 0 && !KbOwnerOk(user)) { return Json(200, "{\"ok\":false,\"error\":\"owner\"}"); }
            HaiSet n; bool was; HaiSet saved;
            bool lk = false;
            try { Monitor.Enter(HaiSetFileLock, ref lk); _haiSet = null; HaiSet c = HaiGetSet(); was = c.Active;
                n = HaiCopy(c);
                // ConsentBy prefers the name from the password check and falls back to the request
                // user.
                if (agree) { n.On = true; n.ConsentVer = HaiTermsVer; n.ConsentAt = KbNowIso(); n.ConsentBy = (by ?? "").Length > 0 ? by : user; }
                else { n.On = false; n.ConsentVer = ""; n.ConsentAt = ""; n.ConsentBy = ""; }
                if (!HaiWriteSetLocked(n)) { return Json(500, "{\"ok\":false,\"error\":\"write\"}"); }
                saved = n;
            } finally { if (lk) { Monitor.Exit(HaiSetFileLock); } }
            // Agreement always turns the upload switch on with the same consent time. Decline
            // turns it off only if AI had been active.
            if (agree) { HaiUploadSync(true, saved.ConsentAt); }
            else if (was) { HaiUploadSync(false, ""); }
            try { _haiWake.Set(); } catch { }
            try { BootLog.Mark("[aiconsent] " + (agree ? ("agree " + HaiTermsVer) : "decline")); } catch { }
            // The reply includes the upload status right after the sync.
            return Json(200, "{\"ok\":true,\"set\":" + HaiSetJsonOut(saved) + ",\"up\":" + KbUpStatusJson() + "}");
        }
        private void HaiUploadSync(bool on, string at) {	// 同步上传开关 agreedAt/offAt 并立即推送
            try { KbUpCfg c = KbUpFileCfg(), n = new KbUpCfg();
                // Previous agreed and off fields are carried over, so each branch changes only
                // what it needs.
                n.AgreedAt = c.AgreedAt; n.AgreedBy = c.AgreedBy; n.OffAt = c.OffAt; n.OffSent = c.OffSent;
                // On agreement, OffSent is set to true, which settles any off notice still
                // pending.
                if (on) { n.On = true; n.AgreedAt = (at ?? "").Length > 0 ? at : KbNowIso(); n.AgreedBy = HaiTermsVer; n.OffSent = true; }
                else { if (c.On) { n.OffAt = KbNowIso(); n.OffSent = false; } n.On = false; }
                // Saves the upload config and pushes it at once. Any failure is swallowed.
                KbUpSaveCfg(n); KbUpKick();
            } catch { }
        }
        // 路由 → AI 权限块(ana/restock/promo/cls/move); null = 不归 AI 管
        private static string HaiBlockOf(string path, string full) {
            if (path == "/api/ai-analysis" || path == "/api/report-stats") { return "ana"; }
            if (path == "/api/ai-restock") { return "restock"; }
            // report-insight with kind=restock belongs to the restock block. Checked before the
            // general report-insight case below.
            if (path == "/api/report-insight" && (QueryVal(full, "kind") ?? "").Trim().ToLowerInvariant() == "restock") { return "restock"; }
            if (path == "/api/report-insight") {
                string rk = (QueryVal(full, "kind") ?? "").Trim().ToLowerInvariant();
                // Promo kinds get their own block, and every other report-insight kind counts as
                // analysis.
                if (rk == "promosuggest" || rk == "promoslow") { return "promo"; }
                return "ana";
            }
            if (path == "/api/autocls") {
                string ca = (QueryVal(full, "action") ?? "").Trim();
                if (ca == "state" || ca == "brands" || ca == "brandlist" || ca == "brand-set") { return null; }
                if (ca == "brand-man" || ca == "brand-man-save" || ca == "brand-man-del" || ca == "brand-preview") { return null; } // 品牌库管理/预览不算 AI
                return "cls";
            }
            if (path == "/api/chain-hub") {
                string chainOp = (QueryVal(full, "op") ?? "").Trim();
                // Only the transfer op of chain-hub is gated, as "move". Other ops return null and
                // are not treated as AI.
                if (chainOp == "transfer") { return "move"; }
            }
            return null;
        }
        /// <summary>
        /// Returns null to let the request continue, or a 403 response that ends it.
        /// </summary>
        private HttpHost.HttpRes HaiGate(HttpHost.HttpReq req, string path, bool loop, string user, string devKind) {
            if (req == null) { return null; }
            string blk = HaiBlockOf(path, req.Path ?? ""); if (blk == null) { return null; }
            // Non-loopback requests without a paired key are not stopped here.
            if (!loop && !KeyPaired(req)) { return null; }
            HaiSet hs = HaiGetSet();
            // When AI is switched off, the request is refused even on a slave.
            if (!hs.On) { return Json(403, "{\"ok\":false,\"error\":\"ai_off\"}"); }
            if (!hs.Consented && HubKind() != "slave") { return Json(403, "{\"ok\":false,\"error\":\"ai_consent\"}"); }	// 未同意不放行(从机除外)
            if (loop && !req.Relay) { return null; } // 本机回环直接放行
            // The per-user check applies to remote and relayed requests only.
            if (!HaiUserCan(user, devKind, blk)) { return Json(403, "{\"ok\":false,\"error\":\"ai_perm\"}"); }
            return null;
        }
        // users.json 用户数组(无文件 = null = 不挡)
        private List<object> HaiUserList() {
            // Without users.json, null tells HaiUserPack to allow everyone.
            try { System.IO.FileInfo fi = new System.IO.FileInfo(UsersFile()); if (!fi.Exists) { return null; }
                HaiUsers c = _haiUsers; long tk = fi.LastWriteTimeUtc.Ticks;
                // The cache is reused while the file's length and last-write time are unchanged.
                if (c != null && c.Len == fi.Length && c.Ticks == tk) { return c.Users; }
                object o = WsParse(System.IO.File.ReadAllText(fi.FullName, Encoding.UTF8));
                Dictionary<string, object> r = o as Dictionary<string, object>;
                // Accepts both an object with a "users" array and a bare array.
                List<object> us = r != null ? (WsGet(r, "users") as List<object>) : (o as List<object>);
                // On a parse error a list that matches no user is returned and not cached, so every
                // gated user is blocked until the file is readable again.
                if (us == null) { return new List<object> { null }; }
                // Read failures also return the one-null list without caching it, so the file is
                // read again on the next call.
                _haiUsers = new HaiUsers { Len = fi.Length, Ticks = tk, Users = us }; return us; } catch { return new List<object> { null }; }
        }
        // all=true: 店主/无用户档/无 perms → 全放行; 返回 null 且 all=false → 不放行; 否则返回该机种的权限表
        private Dictionary<string, object> HaiUserPack(string user, string devKind, out bool all) {
            all = false;
            List<object> us = HaiUserList();
            // Only a missing file or an empty array allows everyone. The one-null error list has
            // one entry, so it blocks.
            if (us == null || us.Count == 0) { all = true; return null; }
            // A gated request without a user name is refused.
            user = (user ?? "").Trim(); if (user.Length == 0) { return null; }
            bool hasOwner = false; int idx = -1;
            // hasOwner looks at every entry, while idx keeps the first username that matches
            // without regard to case.
            for (int i = 0; i < us.Count; i++) { Dictionary<string, object> el = us[i] as Dictionary<string, object>; if (el == null) { continue; }
                if (WsBool(el, "owner")) { hasOwner = true; }
                if (idx < 0 && string.Equals((WsStr(el, "username") ?? "").Trim(), user, StringComparison.OrdinalIgnoreCase)) { idx = i; }
            }
            if (idx < 0) { return null; }
            Dictionary<string, object> ua = us[idx] as Dictionary<string, object>; // 没有标 owner 时第一个用户当店主
            // An entry flagged owner passes. With no owner flag anywhere in the file, the user at
            // index 0 passes.
            if (WsBool(ua, "owner") || !hasOwner && idx == 0) { all = true; return null; }
            Dictionary<string, object> perms = WsGet(ua, "perms") as Dictionary<string, object>;
            if (perms == null) { all = true; return null; } // 旧格式无 perms = 不挡
            bool phone = string.Equals((devKind ?? "").Trim(), "phone", StringComparison.OrdinalIgnoreCase);
            // Phone devices read the "phone" table and all others read "pc"; when that table is
            // missing, the whole perms object is used.
            Dictionary<string, object> set = WsGet(perms, phone ? "phone" : "pc") as Dictionary<string, object>;
            return set ?? perms; // 旧格式没有 pc/phone 分机种
        }
        // move 只给店主
        private bool HaiUserCan(string user, string devKind, string block) {
            bool all; Dictionary<string, object> pack = HaiUserPack(user, devKind, out all);
            if (all) { return true; }
            // move is only for users who pass the all case above.
            if (pack == null || block == "move") { return false; }
            // The master "ai" switch defaults to allowed when absent, and turning it off blocks
            // every AI block.
            if (!HaiPermBool(pack, "ai", true)) { return false; }
            // Blocks without a sub-key need only the master switch, and the others read their own
            // flag with its default.
            string need = HaiSubKey(block); if (need.Length == 0) { return true; }
            return HaiPermBool(pack, need, HaiSubDefault(need));
        }
        // 员工数据: 需 ana 权限且 aiStaff 开(默认关)
        private bool HaiStaffAnoOk(string user, string devKind) {
            bool all; Dictionary<string, object> p = HaiUserPack(user, devKind, out all);
            if (all) { return true; }
            // A user without the analysis right never sees staff data.
            if (p == null || !HaiUserCan(user, devKind, "ana")) { return false; }
            // Staff data stays hidden unless aiStaff is set explicitly.
            return HaiPermBool(p, "aiStaff", false);
        }
    }
}
