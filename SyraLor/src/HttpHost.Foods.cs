/*
 * Handles the restaurant tab operations posted to the HTTP host. Each request body is copied into
 * a record stamped with server time, author and device. The record is validated, appended to a
 * monthly journal, then applied to the in-memory open tabs, floor layout or print-station config.
 * FoodOpLocked drives the path: FoodCheckLocked chooses a validator by "op" (the
 * Food2/Food4/Food7/Food8 checks return "-" for ops they do not own), then FoodApplyLocked mutates
 * state and returns the tab it touched. After-op hooks archive finished tabs, and the open state
 * is saved before _foodRev increases. Sending lines creates print jobs per destination, bill
 * creates a "cuenta" job, and each tab keeps at most 40 jobs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// A rejected request still gets HTTP 200, with ok false, the error code, and the current
        /// rev, layout, tabs and cfg, so the client can resync from the reply alone. The record is
        /// a shallow copy of the body: nested lists and objects are shared with the request.
        /// </summary>
        HttpRes FoodOpLocked(Dictionary<string, object> body)
        {
            var op = CS(body, "op");
            var rec = new Dictionary<string, object>();
            foreach (var kv in body) rec[kv.Key] = kv.Value;
            // The client's own "at" is always overwritten with the server's local clock, to the
            // second and without a zone, so every later step timestamps with server time.
            rec["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            rec["by"] = ClawClip(CS(body, "by"), 60);
            rec["dev"] = ClawClip(CS(body, "dev"), ProdCodeMaxLen);
            // Validation sees the clipped by/dev values. A non-null result is an error code and
            // nothing is journaled or changed.
            var bad = FoodCheckLocked(rec);
            if (bad != null)
                return Json(200, "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(bad)
                    + ",\"rev\":" + _foodRev.ToString(CultureInfo.InvariantCulture)
                    + ",\"layout\":" + ClawJ(_foodLayout) + ",\"tabs\":" + ClawJ(_foodTabs)
                    + ",\"cfg\":" + ClawJ(_foodCfg) + "}");
            // Only an open on the take-away table "sp-take" gets a "sub" number, and it is taken
            // after validation so rejected opens do not consume one.
            if (op == "open" && CS(rec, "table") == "sp-take") rec["sub"] = Food9TakeNo();
            // Only accepted records consume a sequence number. It is stored as a double, like the
            // other numbers in these JSON dictionaries.
            _foodSeq++;
            rec["seq"] = (double)_foodSeq;
            // The journal file is chosen per month from the server clock. The record is appended
            // as one JSON line (UTF-8, no BOM) before it is applied in memory.
            var jf = Path.Combine(FoodDir(), "ops-" + DateTime.Now.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl");
            File.AppendAllText(jf, ClawJ(rec) + "\n", new UTF8Encoding(false));
            _foodUids.Add(CS(rec, "uid"));
            string err;
            // FoodApplyLocked re-runs FoodCheckLocked on the same record. It returns the tab it
            // changed, or null for layout, cfg and dish ops.
            var touched = FoodApplyLocked(rec, out err);
            // Food3AfterOp archives the tab when this op finished it. It must run after apply,
            // because it reads the tab's new status.
            Food3AfterOp(op, touched);
            Food7AfterOp(op, rec);
            // The open tabs are saved after every accepted op. Layout and cfg are only written to
            // their own files when that op changed them.
            FoodSaveOpenLocked();
            if (op == "layout")
                WriteAtomicOk(Path.Combine(FoodDir(), "layout.json"), Encoding.UTF8.GetBytes(ClawJ(_foodLayout)));
            if (op == "cfg") Food2SaveCfg();
            // The revision is bumped last, so the reply built next carries the new value.
            _foodRev++;
            var extra = new Dictionary<string, object>();
            // For an open, the touched tab's tid is the request uid, which lets the client learn
            // the id of the tab it just created.
            if (touched != null) extra["tid"] = CS(touched, "tid");
            return FoodReplyLocked(false, extra);
        }

        // ---- 重建 + 校验 -------------------------------------------------------

        Dictionary<string, object> FoodTabById(string tid)
        {
            // Linear scan of the open tabs that returns the first tid match, or null. Tabs removed
            // by cancel or by full payment are no longer found here.
            foreach (var tb in _foodTabs)
                if (CS(tb, "tid") == tid)
                    return tb;
            return null;
        }

        /// <summary>
        /// Returns the first open tab seated at the table. Move uses it to refuse an occupied
        /// target.
        /// </summary>
        Dictionary<string, object> FoodTabByTable(string table)
        {
            foreach (var tb in _foodTabs)
                if (CS(tb, "table") == table)
                    return tb;
            return null;
        }

        /// <summary>
        /// Looks in the layout's "tables" list first and falls back to the built-in special tables.
        /// The result is null when neither knows the id.
        /// </summary>
        Dictionary<string, object> FoodTable(string id)
        {
            foreach (var o in CL(_foodLayout, "tables"))
            {
                var t = o as Dictionary<string, object>;
                if (t != null && CS(t, "id") == id) return t;
            }
            return Food9SpecialTable(id);   // 外带/吧台台位
        }

        /// <summary>
        /// Returns the first line of the tab whose lid matches, skipping non-dictionary entries. It
        /// returns null when there is no match.
        /// </summary>
        static Dictionary<string, object> FoodLine(Dictionary<string, object> tab, string lid)
        {
            foreach (var o in CL(tab, "lines"))
            {
                var l = o as Dictionary<string, object>;
                if (l != null && CS(l, "lid") == lid) return l;
            }
            return null;
        }

        /// <summary>
        /// Returns null to accept the record, otherwise an error code. The order matters: open,
        /// layout and cfg are decided first, then the Food8 and Food7 checks, which return "-" for
        /// ops they do not own. Only then is the tab looked up and Food2Check consulted, before the
        /// line-level ops here. Anything left over yields "op".
        /// </summary>
        string FoodCheckLocked(Dictionary<string, object> r)
        {
            string op = CS(r, "op"), sub, bad;
            if (op == "open")
            {
                sub = CS(r, "table");
                return Food9OpenCheck(sub);     // 内建桌台（sp-*）也走这里
            }
            if (op == "layout")
            {
                // Both "zones" and "tables" must be JSON arrays. Their contents are not checked
                // beyond collecting table ids.
                if (!(MiniJson.Get(r, "zones") is List<object>) || !(MiniJson.Get(r, "tables") is List<object>))
                    return "bad_layout";
                var used = new HashSet<string>(StringComparer.Ordinal);
                foreach (var o in CL(r, "tables"))
                {
                    var t = o as Dictionary<string, object>;
                    if (t != null) used.Add(CS(t, "id"));
                }
                // A new layout is refused while an open tab sits on a table the layout would drop.
                // For example, a tab on "T5" with "T5" missing from the new tables gives
                // "table_busy". Special sp-* tables and quick tabs with an empty table are exempt.
                foreach (var tb in _foodTabs)
                {
                    // 外带/吧台台位（sp-*）不在布局里，不算占用
                    if (!used.Contains(CS(tb, "table")) && !Food9IsSpecial(CS(tb, "table"))
                        && !(tb.ContainsKey("quick") && CS(tb, "table") == ""))
                        return "table_busy";
                }
                return null;
            }
            if (op == "cfg") return null;         // 打印站设定：不校验
            bad = Food8Check(op, r);
            if (bad != "-") return bad;
            bad = Food7Check(op, r);
            if (bad != "-") return bad;
            var tb2 = FoodTabById(CS(r, "tid"));
            bad = Food2Check(op, r, tb2);
            if (bad != "-") return bad;
            // Food2Check has already answered for ops it owns. Every remaining op needs an
            // existing open tab.
            if (tb2 == null) return "no_tab";
            // Each entry in "set" needs a lid of 1 to 90 characters. An existing line is locked
            // once any quantity is paid or it has been sent. Qty must be between 0 and 9999. A new
            // line with positive qty needs a name, while qty 0 for an unknown lid passes and
            // changes nothing.
            if (op == "lines")
            {
                foreach (var o in CL(r, "set"))
                {
                    var s = o as Dictionary<string, object>;
                    if (s == null || CS(s, "lid").Length == 0 || CS(s, "lid").Length > 90) return "bad_line";
                    var l = FoodLine(tb2, CS(s, "lid"));
                    if (l != null && CN(l, "paid") > 0) return "paid_locked";
                    if (l != null && CS(l, "sentAt").Length > 0) return "sent_locked";
                    var q = CN(s, "qty");
                    if (q < 0 || q > 9999) return "bad_qty";
                    if (l == null && q > 0 && CS(s, "name").Length == 0) return "bad_line";
                }
                return null;
            }
            if (op == "seats" || op == "tnote") return null;
            if (op == "barsub") return BarSubCheck(r, tb2);
            // Cancel is allowed outright when no line has an unpaid remainder above CodeEps.
            // Otherwise any sent line with qty above 0 blocks it with "has_sent", and any line
            // with a payment blocks it with "has_paid". For example, one line with qty 2, paid 0,
            // already sent gives "has_sent".
            if (op == "cancel")
            {
                var flagged = false;
                foreach (var o in CL(tb2, "lines"))
                {
                    var l = o as Dictionary<string, object>;
                    if (l != null && CN(l, "qty") - CN(l, "paid") > CodeEps) flagged = true;
                }
                if (!flagged) return null;        // 没有未付的行：直接可取消
                foreach (var o in CL(tb2, "lines"))
                {
                    var l = o as Dictionary<string, object>;
                    if (l != null && CS(l, "sentAt").Length > 0 && CN(l, "qty") > 0) return "has_sent";
                    if (l != null && CN(l, "paid") > 0) return "has_paid";
                }
                return null;
            }
            return "op";
        }

        // 返回本次碰到的 tab，不改请求内容。
        Dictionary<string, object> FoodApplyLocked(Dictionary<string, object> r, out string err)
        {
            // The record is validated again here. On failure the code goes out through err and
            // nothing is changed.
            err = FoodCheckLocked(r);
            if (err != null) return null;
            string op = CS(r, "op"), at = CS(r, "at"), by = CS(r, "by");
            // The new tab's tid is the request uid. Table id, zone and number come from the layout
            // or special table rather than from the request. A seat count outside 1–999 is stored
            // as 0.
            if (op == "open")
            {
                var tb = new Dictionary<string, object>();
                var tbl = FoodTable(CS(r, "table"));  // 桌名/区名取自布局
                tb["tid"] = CS(r, "uid");
                tb["table"] = CS(tbl, "id");
                tb["zone"] = CS(tbl, "zone");
                tb["no"] = CS(tbl, "no");
                var sa = CN(r, "seats");
                tb["seats"] = sa > 0 && sa < 1000 ? sa : 0;
                tb["waiter"] = new Dictionary<string, object> { { "id", ClawClip(CS(r, "byId"), 40) }, { "name", by } };
                Food9OpenExtra(tb, r);               // 内建外带/吧台台位的附加字段
                tb["openedAt"] = at;
                tb["status"] = "open";
                tb["note"] = ClawClip(CS(r, "note"), 300);
                tb["lines"] = new List<object>();
                tb["rev"] = 1.0;
                _foodTabs.Add(tb);
                return tb;
            }
            // The layout is replaced whole with the request's lists. "v" goes up by one from the
            // previous version, or from 0 when there was none.
            if (op == "layout")
            {
                var L = new Dictionary<string, object>();
                L["zones"] = MiniJson.Get(r, "zones");
                L["tables"] = MiniJson.Get(r, "tables");
                L["v"] = CN(_foodLayout, "v") + 1.0;
                _foodLayout = L;
                return null;
            }
            if (op == "cfg")
            {
                Food2ApplyCfg(r);
                return null;
            }
            if (op == "dish") { Food7Apply(r); return null; }
            if (op == "qsend") return Food8Apply(r);              // 外带·吧台接单
            // Ops owned by Food2Apply (pay, void/move/merge via Food4, send, bill, hpclaim,
            // printed, reprint) bump the tab rev here and return early. "printed" additionally
            // triggers Food8Sweep.
            var tab = FoodTabById(CS(r, "tid"));
            if (Food2Apply(op, r, tab))          // 付款/送单/结账单/打印回报等
            {
                tab["rev"] = CN(tab, "rev") + 1.0;
                if (op == "printed") Food8Sweep();   // 打印回报后清理
                return tab;
            }
            // Editing lines moves a tab out of "bill" status back to "open". Quantities are
            // rounded to 3 decimals, so 1.23456 becomes 1.235. A quantity of 0 or less deletes the
            // line if it exists.
            if (op == "lines")
            {
                if (CS(tab, "status") == "bill") tab["status"] = "open";
                var lines = CL(tab, "lines");
                foreach (var o in CL(r, "set"))
                {
                    var s = (Dictionary<string, object>)o;
                    var lid = CS(s, "lid");
                    var qty = Math.Round(CN(s, "qty"), 3);
                    var l = FoodLine(tab, lid);
                    if (qty <= 0)
                    {
                        if (l != null) lines.Remove(l);
                        continue;
                    }
                    // A new line gets its identity fields from the request, clipped, with round 0
                    // and empty sentAt/servedAt. Happy-hour data is kept only when "hh" reads as
                    // the string "true".
                    if (l == null)
                    {
                        l = new Dictionary<string, object>();
                        l["lid"] = lid;
                        l["pid"] = ClawClip(CS(s, "pid"), 40);
                        l["code"] = ClawClip(CS(s, "code"), 60);
                        l["name"] = ClawClip(CS(s, "name"), 120);
                        l["price"] = ClawR2(CN(s, "price"));
                        l["dest"] = ClawClip(CS(s, "dest"), 20);
                        l["addedAt"] = at;
                        l["addedBy"] = by;
                        l["round"] = 0.0;
                        l["sentAt"] = "";
                        l["servedAt"] = "";
                        if (CS(s, "hh") == "true") { l["hh"] = true; l["orig"] = ClawR2(CN(s, "orig")); }
                        lines.Add(l);
                    }
                    // The quantity is always set. Notes, mods and price are only replaced when
                    // present in the request, and price only while the line is unsent.
                    l["qty"] = qty;
                    if (MiniJson.Get(s, "notes") != null) l["notes"] = ClawClip(CS(s, "notes"), 300);
                    if (MiniJson.Get(s, "mods") is List<object>) l["mods"] = MiniJson.Get(s, "mods");
                    if (MiniJson.Get(s, "price") != null && CS(l, "sentAt").Length == 0)
                        l["price"] = ClawR2(CN(s, "price"));
                    Food10LineExtra(l, s);
                }
                tab["lines"] = lines;
            }
            else if (op == "seats")
            {
                var sa = CN(r, "seats");
                tab["seats"] = sa > 0 && sa < 1000 ? sa : 0;
            }
            else if (op == "tnote")
                tab["note"] = ClawClip(CS(r, "note"), 300);
            else if (op == "barsub") BarSubApply(r, tab);
            else if (op == "cancel")
            {
                // The cancelled tab leaves the open list. It is marked "closed" if it already has
                // payments, otherwise "cancel". It is returned without a rev bump so Food3AfterOp
                // can archive it.
                _foodTabs.Remove(tab);
                tab["status"] = CL(tab, "pays").Count > 0 ? "closed" : "cancel";
                tab["closedAt"] = at;
                tab["closedBy"] = by;
                return tab;
            }
            tab["rev"] = CN(tab, "rev") + 1.0;
            return tab;
        }

        // ---- 打印机站的设定：路由、打印机、备注短语、修饰 ------
        void Food2Load(string dir)
        {
            // A missing or unreadable cfg.json (a null result) leaves an empty config.
            _foodCfg = ClawReadObj(Path.Combine(dir, "cfg.json")) ?? new Dictionary<string, object>();
        }

        void Food2SaveCfg() { WriteAtomicOk(Path.Combine(FoodDir(), "cfg.json"), Encoding.UTF8.GetBytes(ClawJ(_foodCfg))); }

        /// <summary>
        /// Only "kitchen" and "none" survive normalization. Everything else, including empty, maps
        /// to "bar", so " Kitchen " becomes "kitchen" and "grill" becomes "bar".
        /// </summary>
        static string FoodDest(string d)
        {
            d = (d ?? "").Trim().ToLowerInvariant();
            return d == "kitchen" || d == "none" ? d : "bar";
        }

        /// <summary>
        /// Returns the first job on the tab with the given jid, or null.
        /// </summary>
        static Dictionary<string, object> FoodJob(Dictionary<string, object> tb, string jid)
        {
            foreach (var o in CL(tb, "jobs"))
            {
                var j = o as Dictionary<string, object>;
                if (j != null && CS(j, "jid") == jid) return j;
            }
            return null;
        }

        // "-" = 不归这里管
        string Food2Check(string kind, Dictionary<string, object> r, Dictionary<string, object> tb)
        {
            // "-" tells FoodCheckLocked this validator does not own the op. hpclaim, printed and
            // reprint need both a tab and an existing job with the given jid.
            if (kind == "cfg") return null;
            if (kind == "pay") return Food3PayCheck(r, tb);
            if (kind == "void" || kind == "move" || kind == "merge") return Food4Check(kind, r, tb);
            if (kind == "hpclaim")
            {
                if (tb == null) return "no_tab";
                return FoodJob(tb, CS(r, "jid")) != null ? null : "no_job";
            }
            if (kind != "send" && kind != "bill" && kind != "printed" && kind != "reprint") return "-";
            if (tb == null) return "no_tab";
            if (kind == "send") return Food10SendCheck(tb, r);
            // A bill needs at least one line with any unpaid quantity above zero; otherwise
            // "nothing".
            if (kind == "bill")
            {
                foreach (var o in CL(tb, "lines"))
                {
                    var l = o as Dictionary<string, object>;
                    if (l != null && CN(l, "qty") - CN(l, "paid") > 0) return null;
                }
                return "nothing";
            }
            return FoodJob(tb, CS(r, "jid")) != null ? null : "no_job";
        }

        /// <summary>
        /// Only these keys are copied. A key absent from the request keeps its old value, and a
        /// present one is replaced whole without inspecting its contents.
        /// </summary>
        void Food2ApplyCfg(Dictionary<string, object> r)
        {
            var keys = new[] { "routes", "printers", "notes", "mods", "modMap", "direct", "hh", "menuDia", "menuShop", "caja", "menus", "courses" };
            foreach (var k in keys)
            {
                var v = MiniJson.Get(r, k);
                if (v != null) _foodCfg[k] = v;
            }
        }

        /// <summary>
        /// Returns true when this method handled the op, which tells FoodApplyLocked to bump the
        /// tab rev and return.
        /// </summary>
        bool Food2Apply(string kind, Dictionary<string, object> r, Dictionary<string, object> tb)
        {
            string at = CS(r, "at"), by = CS(r, "by"), uid = CS(r, "uid");
            if (kind == "pay")
            {
                Food3PayApply(r, tb);
                return true;
            }
            if (Food4Apply(kind, r, tb)) return true;
            // The tab round rises by one only if some unsent line with qty above 0 has a course at
            // or below fire. A send with nothing eligible reuses the current round.
            if (kind == "send")
            {
                var fire = Food10Fire(tb, r);
                var march = Math.Round(CN(r, "march"));
                var any = false;
                foreach (var o in CL(tb, "lines"))
                {
                    var l = o as Dictionary<string, object>;
                    if (l != null && CS(l, "sentAt").Length == 0 && CN(l, "qty") > 0 && CN(l, "course") <= fire)
                    {
                        any = true;
                        break;
                    }
                }
                var round = CN(tb, "round") + (any ? 1 : 0);
                tb["round"] = round;
                // The request's "routes" map, keyed by lid, overrides a line's stored dest. A line
                // routed to "none" is still marked sent but produces no print item.
                var routes = MiniJson.Get(r, "routes") as Dictionary<string, object> ?? new Dictionary<string, object>();
                var byDest = new Dictionary<string, List<object>>(StringComparer.Ordinal);
                var order = new List<string>();
                foreach (var o in CL(tb, "lines"))
                {
                    var l = o as Dictionary<string, object>;
                    if (l == null || CS(l, "sentAt").Length > 0 || CN(l, "qty") <= 0 || Food10Hold(l, fire, at)) continue;
                    var lid = CS(l, "lid");
                    var dest = FoodDest(CS(routes, lid).Length > 0 ? CS(routes, lid) : CS(l, "dest"));
                    l["dest"] = dest;
                    l["sentAt"] = at;
                    l["sentBy"] = by;
                    l["round"] = round;
                    if (dest == "none") continue;
                    if (!byDest.ContainsKey(dest))
                    {
                        byDest[dest] = new List<object>();
                        order.Add(dest);
                    }
                    var item = new Dictionary<string, object>();
                    item["lid"] = lid;
                    item["qty"] = CN(l, "qty");
                    item["name"] = CS(l, "name");
                    item["notes"] = CS(l, "notes");
                    Food10JobItem(l, item);
                    byDest[dest].Add(item);
                }
                var jobs = CL(tb, "jobs");
                // One comanda job is made per destination, in first-seen order, with jid
                // "uid:dest", for example "u1:kitchen". "march" is stored only when the rounded
                // value is positive.
                foreach (var dest in order)
                {
                    var job = new Dictionary<string, object>();
                    job["jid"] = uid + ":" + dest;
                    job["kind"] = "comanda";
                    job["dest"] = dest;
                    job["round"] = round;
                    if (march > 0) job["march"] = march;
                    job["items"] = byDest[dest];
                    job["at"] = at;
                    job["by"] = by;
                    job["printedAt"] = "";
                    job["err"] = "";
                    job["tries"] = 0.0;
                    jobs.Add(job);
                }
                Food2TrimJobs(jobs);
                tb["jobs"] = jobs;
                return true;
            }
            // The bill job lists each line's remaining unpaid quantity, skipping lines within
            // CodeEps of fully paid. The optional "cn" map, keyed by lid, adds a clipped alternate
            // name per item.
            if (kind == "bill")
            {
                tb["status"] = "bill";
                tb["billAt"] = at;
                var items = new List<object>();
                foreach (var o in CL(tb, "lines"))
                {
                    var l = o as Dictionary<string, object>;
                    if (l == null) continue;
                    var left = CN(l, "qty") - CN(l, "paid");
                    if (left <= CodeEps) continue;
                    var item = new Dictionary<string, object>();
                    item["qty"] = Math.Round(left, 3);
                    item["name"] = CS(l, "name");
                    item["price"] = CN(l, "price");
                    var cnMap = MiniJson.Get(r, "cn") as Dictionary<string, object>;
                    var cn = cnMap != null ? CS(cnMap, CS(l, "lid")) : "";
                    if (cn.Length > 0) item["cn"] = ClawClip(cn, 120);
                    Food10BillItem(l, item);
                    items.Add(item);
                }
                var jobs = CL(tb, "jobs");
                var job = new Dictionary<string, object>();
                job["jid"] = uid + ":cuenta";
                job["kind"] = "cuenta";
                job["dest"] = "cuenta";
                job["items"] = items;
                if (MiniJson.Get(r, "cs") is Dictionary<string, object>) job["cs"] = MiniJson.Get(r, "cs");
                if (CS(r, "byc").Length > 0) job["byc"] = ClawClip(CS(r, "byc"), 60);
                job["at"] = at;
                job["by"] = by;
                job["printedAt"] = "";
                job["err"] = "";
                job["tries"] = 0.0;
                jobs.Add(job);
                Food2TrimJobs(jobs);
                tb["jobs"] = jobs;
                return true;
            }
            if (kind == "hpclaim")
            {
                var job = FoodJob(tb, CS(r, "jid"));
                job["hpAt"] = at;
                job["hpRe"] = CS(r, "re");
                return true;
            }
            // Every report counts as a try. Success stamps printedAt and clears err; failure keeps
            // printedAt and stores the given error or "fail".
            if (kind == "printed")
            {
                var job = FoodJob(tb, CS(r, "jid"));
                job["tries"] = CN(job, "tries") + 1.0;
                if (CS(r, "ok") == "true")
                {
                    job["printedAt"] = at;
                    job["err"] = "";
                }
                else
                    job["err"] = ClawClip(CS(r, "err").Length > 0 ? CS(r, "err") : "fail", 120);
                return true;
            }
            // Clearing printedAt and err makes the job look unprinted again. The tries count is
            // kept.
            if (kind == "reprint")
            {
                var job = FoodJob(tb, CS(r, "jid"));
                job["printedAt"] = "";
                job["err"] = "";
                job["reAt"] = at;
                job["reBy"] = by;
                return true;
            }
            return false;
        }

        // 最多留 40 个任务：先丢已打印的，没有就丢最旧的
        static void Food2TrimJobs(List<object> jobs)
        {
            // Each pass drops the first printed job, or index 0 when none is printed. For example,
            // 42 unprinted jobs lose their two oldest entries.
            while (jobs.Count > 40)
            {
                var idx = -1;
                for (var i = 0; i < jobs.Count; i++)
                {
                    var j = jobs[i] as Dictionary<string, object>;
                    if (j != null && CS(j, "printedAt").Length > 0)
                    {
                        idx = i;
                        break;
                    }
                }
                if (idx < 0) idx = 0;
                jobs.RemoveAt(idx);
            }
        }

        // ---- 付款 ---------------------------------------------------------------

        string Food3PayCheck(Dictionary<string, object> r, Dictionary<string, object> tb)
        {
            // Every entry in "paid" needs positive qty and an existing lid. Overpayment is not
            // rejected here; the apply step clamps it.
            if (tb == null) return "no_tab";
            var sale = MiniJson.Get(r, "sale") as Dictionary<string, object>;
            if (sale == null || CS(sale, "uid").Length == 0) return "no_sale";
            var paid = CL(r, "paid");
            if (paid.Count == 0) return "nothing";
            foreach (var o in paid)
            {
                var p = o as Dictionary<string, object>;
                if (p == null || CN(p, "qty") <= 0) return "bad_qty";
                if (FoodLine(tb, CS(p, "lid")) == null) return "bad_line";
            }
            return null;
        }

        void Food3PayApply(Dictionary<string, object> r, Dictionary<string, object> tb)
        {
            var sale = (Dictionary<string, object>)MiniJson.Get(r, "sale");
            var items = new List<object>();
            foreach (var o in CL(r, "paid"))
            {
                var p = (Dictionary<string, object>)o;
                var l = FoodLine(tb, CS(p, "lid"));
                var qty = CN(l, "qty");
                var done = CN(l, "paid");
                // The paid amount is clamped to what is still owed. For example, with qty 3, paid
                // 2 and a request for 5, take is 1 and paid becomes 3. An already fully paid line
                // is skipped.
                var take = Math.Min(Math.Round(CN(p, "qty"), 3), Math.Max(0, qty - done));
                if (take <= 0) continue;
                l["paid"] = Math.Round(done + take, 3);
                var item = new Dictionary<string, object>();
                item["lid"] = CS(l, "lid");
                item["qty"] = take;
                item["name"] = CS(l, "name");
                item["price"] = CN(l, "price");
                items.Add(item);
            }
            var pays = CL(tb, "pays");
            var pay = new Dictionary<string, object>();
            pay["saleUid"] = ClawClip(CS(sale, "uid"), 90);
            pay["no"] = ClawClip(CS(sale, "no"), 40);
            pay["total"] = ClawR2(CN(sale, "total"));
            pay["method"] = ClawClip(CS(sale, "method"), 30);
            pay["at"] = CS(r, "at");
            pay["by"] = CS(r, "by");
            pay["items"] = items;
            // A tip is recorded only when its amount is above 0, capped at 9999. Its method is
            // "card" only when it says so, otherwise "cash". A split is kept only above 1 and
            // capped at 99.
            var tip = MiniJson.Get(r, "tip") as Dictionary<string, object>;
            if (tip != null && CN(tip, "amt") > 0)
            {
                var t = new Dictionary<string, object>();
                t["amt"] = ClawR2(Math.Min(CN(tip, "amt"), 9999));
                t["method"] = CS(tip, "method") == "card" ? "card" : "cash";
                pay["tip"] = t;
            }
            if (CN(r, "split") > 1) pay["split"] = Math.Min(CN(r, "split"), 99);
            if (MiniJson.Get(r, "pays") is List<object>) pay["pays"] = Food10Pays(r);
            pays.Add(pay);
            tb["pays"] = pays;
            // When no line has an unpaid remainder above CodeEps, the tab is closed and removed
            // from the open list. Because the op is "pay", Food3AfterOp then archives it.
            var open = false;
            foreach (var o in CL(tb, "lines"))
            {
                var l = o as Dictionary<string, object>;
                if (l != null && CN(l, "qty") - CN(l, "paid") > CodeEps)
                {
                    open = true;
                    break;
                }
            }
            if (open) return;
            tb["status"] = "closed";
            tb["closedAt"] = CS(r, "at");
            tb["closedBy"] = CS(r, "by");
            _foodTabs.Remove(tb);
        }

        // 结束的账单追加到 closed-YYYYMM.jsonl
        void Food3AfterOp(string kind, Dictionary<string, object> tab)
        {
            // Only cancel, pay, merge and void ops whose tab ended as cancel, closed or merged are
            // archived. Write errors are swallowed, so the op still succeeds.
            if (tab == null || kind != "cancel" && kind != "pay" && kind != "merge" && kind != "void") return;
            var status = CS(tab, "status");
            if (status != "cancel" && status != "closed" && status != "merged") return;
            try
            {
                var jf = Path.Combine(FoodDir(), "closed-" + DateTime.Now.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl");
                File.AppendAllText(jf, ClawJ(tab) + "\n", new UTF8Encoding(false));
            }
            catch { }
        }

        // ---- 作废 / 换桌 / 并桌 ---------------------------------------------------

        string Food4Check(string kind, Dictionary<string, object> r, Dictionary<string, object> tb)
        {
            // A void needs a sent line, a reason, and a qty above 0 and no more than unpaid plus
            // CodeEps (qty 4 with paid 1 allows up to 3). A move needs a known, different and
            // unoccupied table. A merge needs a different existing target and no payments on the
            // source.
            if (tb == null) return "no_tab";
            if (kind == "void")
            {
                var l = FoodLine(tb, CS(r, "lid"));
                if (l == null) return "bad_line";
                if (CS(l, "sentAt").Length == 0) return "not_sent";
                var q = CN(r, "qty");
                if (q <= 0 || q > CN(l, "qty") - CN(l, "paid") + CodeEps) return "bad_qty";
                if (CS(r, "reason").Length == 0) return "need_reason";
                return null;
            }
            if (kind == "move")
            {
                var table = CS(r, "table");
                if (FoodTable(table) == null) return "no_table";
                if (table == CS(tb, "table")) return "same";
                if (FoodTabByTable(table) != null) return "busy";
                return null;
            }
            if (kind == "merge")
            {
                var into = FoodTabById(CS(r, "into"));
                if (into == null) return "no_tab";
                if (CS(into, "tid") == CS(tb, "tid")) return "same";
                foreach (var o in CL(tb, "lines"))
                {
                    var l = o as Dictionary<string, object>;
                    if (l != null && CN(l, "paid") > 0) return "has_paid";
                }
                return null;
            }
            return "-";
        }
    }
}
