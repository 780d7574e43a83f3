/*
 * Applies void, move and merge operations to open restaurant tabs, queues a print job for each
 * affected destination, and closes or removes tabs from _foodTabs when they end. It also builds a
 * per-waiter report for one day from the live tabs plus the monthly closed-tab files. Another part
 * prints a raster image straight to a configured printer on a worker thread. Dish data is kept in
 * dishes.json, with learned labels appended to a monthly log. Menus are made by handing a JSON
 * request to an external Python engine and reading its last JSON line, then served or opened from
 * the menus folder under names that pass Food7SafeName; the print, menu and open endpoints answer
 * loopback callers only.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Changes tab tb in place for a void, move or merge request r and returns true; any other
        /// kind returns false and changes nothing. The at, by and uid values are read once and
        /// reused for the audit entries and the job ids.
        /// </summary>
        private bool Food4Apply(string kind, Dictionary<string, object> r, Dictionary<string, object> tb)
        {
            string at = CS(r, "at"), by = CS(r, "by"), uid = CS(r, "uid");
            // A void lowers the line's quantity by the voided amount, both rounded to three
            // decimals to keep float drift out of the stored quantity: a line of 3 with 1 voided
            // keeps 2. The void is kept in the line's voids list with its clipped reason and note,
            // which the day report later prices.
            if (kind == "void")
            {
                Dictionary<string, object> l = FoodLine(tb, CS(r, "lid"));
                double q = Math.Round(CN(r, "qty"), 3);
                l["qty"] = Math.Round(CN(l, "qty") - q, 3);
                List<object> vl = CL(l, "voids");
                Dictionary<string, object> sv = new Dictionary<string, object>();
                sv["qty"] = q;
                sv["reason"] = ClawClip(CS(r, "reason"), 40);
                sv["note"] = ClawClip(CS(r, "note"), 200);
                // Only the exact string "true" marks the voided item as already made.
                sv["made"] = CS(r, "made") == "true";
                sv["at"] = at; sv["by"] = by;
                vl.Add(sv);
                l["voids"] = vl;
                // A void job is queued only when the line has a real destination; its id is uid
                // plus ":void", so one request yields at most one void job.
                string d = FoodDest(CS(l, "dest"));
                if (d != "none")
                {
                    Dictionary<string, object> si = new Dictionary<string, object>();
                    si["qty"] = q; si["name"] = CS(l, "name");
                    si["notes"] = CS(l, "notes");
                    Dictionary<string, object> j = Food4Job(uid + ":void", "void", d, at, by);
                    j["items"] = new List<object> { si };
                    j["reason"] = sv["reason"];
                    j["round"] = CN(l, "round");
                    Food4AddJob(tb, j);
                }
                // After the void the tab may have nothing left to pay, in which case it is closed
                // and dropped from _foodTabs.
                Food4CloseIfEmpty(tb, at, by, _foodTabs); return true;
            }
            // A move points the tab at the table found from r, logs the old and new number and
            // zone, and tells every destination that already received lines about the change.
            if (kind == "move")
            {
                Dictionary<string, object> dest = FoodTable(CS(r, "table"));
                // The old number and zone are read before the overwrite below, since both the move
                // record and the jobs need them.
                string fromNo = CS(tb, "no"), fromZone = CS(tb, "zone");
                tb["table"] = CS(dest, "id"); tb["zone"] = CS(dest, "zone"); tb["no"] = CS(dest, "no");
                List<object> mv = CL(tb, "moves");
                Dictionary<string, object> sm = new Dictionary<string, object>();
                sm["from"] = fromNo; sm["fromZone"] = fromZone; sm["to"] = CS(dest, "no"); sm["toZone"] = CS(dest, "zone");
                sm["at"] = at; sm["by"] = by;
                mv.Add(sm); tb["moves"] = mv;
                // One job per destination, each with id uid:dest; a tab with nothing sent yet
                // queues no move jobs.
                foreach (string d in Food4SentDests(tb))
                {
                    Dictionary<string, object> j = Food4Job(uid + ":" + d, "move", d, at, by);
                    j["from"] = fromNo; j["fromZone"] = fromZone; j["to"] = CS(dest, "no"); j["toZone"] = CS(dest, "zone");
                    Food4AddJob(tb, j);
                }
                return true;
            }
            // A merge moves every line with a positive quantity into the tab named by into, then
            // marks tb merged and removes it from _foodTabs.
            if (kind == "merge")
            {
                Dictionary<string, object> dst = FoodTabById(CS(r, "into"));
                List<object> lines = CL(dst, "lines");
                // Rounds of the moved lines are shifted past the target's round count: with dst at
                // round 2, a source line of round 1 becomes round 3, and dst ends at 2 plus the
                // source's round count. Lines with round below 1 keep their value.
                double roundOff = CN(dst, "round");
                foreach (object o in CL(tb, "lines"))
                {
                    Dictionary<string, object> line = o as Dictionary<string, object>;
                    if (line == null || CN(line, "qty") <= 0) continue;
                    // The same line dictionaries are added to the target, so the fromNo tag and
                    // the shifted round also show on tb's own lines list.
                    line["fromNo"] = CS(tb, "no");
                    if (CN(line, "round") >= 1) line["round"] = CN(line, "round") + roundOff;
                    lines.Add(line);
                }
                dst["lines"] = lines;
                dst["round"] = roundOff + CN(tb, "round");
                dst["seats"] = CN(dst, "seats") + CN(tb, "seats");
                // Notes are joined with a middle dot and clipped to 300 characters; an empty
                // source note leaves the target's note untouched.
                if (CS(tb, "note").Length > 0) dst["note"] = ClawClip((CS(dst, "note").Length > 0 ? CS(dst, "note") + " · " : "") + CS(tb, "note"), 300);
                // A target in bill status goes back to open, and rev is bumped once per merge.
                if (CS(dst, "status") == "bill") dst["status"] = "open";
                dst["rev"] = CN(dst, "rev") + 1;
                // Merge jobs are added to dst rather than tb, since tb leaves _foodTabs a few
                // lines below.
                foreach (string d in Food4SentDests(tb))
                {
                    Dictionary<string, object> j = Food4Job(uid + ":" + d, "merge", d, at, by);
                    j["from"] = CS(tb, "no"); j["fromZone"] = CS(tb, "zone");
                    j["to"] = CS(dst, "no"); j["toZone"] = CS(dst, "zone");
                    Food4AddJob(dst, j);
                }
                // A merged tab records the target's tid, not its table number, and gets the same
                // closing stamps as any closed tab.
                tb["status"] = "merged"; tb["mergedInto"] = CS(dst, "tid");
                tb["closedAt"] = at; tb["closedBy"] = by;
                _foodTabs.Remove(tb);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds an empty print job; printedAt and err start empty, items starts as an empty list
        /// and tries starts at 0.0 as a double.
        /// </summary>
        private static Dictionary<string, object> Food4Job(string jid, string kind, string dest, string at, string by)
        {
            Dictionary<string, object> j = new Dictionary<string, object>();
            j["jid"] = jid; j["kind"] = kind; j["dest"] = dest;
            j["at"] = at; j["by"] = by; j["printedAt"] = ""; j["err"] = "";
            j["tries"] = 0.0; j["items"] = new List<object>();
            return j;
        }
        /// <summary>
        /// Appends j to the tab's jobs, passes the list to Food2TrimJobs and stores it back under
        /// jobs.
        /// </summary>
        private static void Food4AddJob(Dictionary<string, object> tb, Dictionary<string, object> j)
        {
            List<object> jobs = CL(tb, "jobs"); jobs.Add(j); Food2TrimJobs(jobs); tb["jobs"] = jobs;
        }
        /// <summary>
        /// Closes tb only when every line has at most CodeEps left unpaid; the first line with more
        /// returns at once, and a tab with no lines closes too. Status becomes closed when any
        /// payment exists and cancel otherwise, and the tab is removed from the given list.
        /// </summary>
        private static void Food4CloseIfEmpty(Dictionary<string, object> tb, string at, string by, List<Dictionary<string, object>> tabs)
        {
            foreach (object o in CL(tb, "lines"))
            {
                Dictionary<string, object> l = o as Dictionary<string, object>;
                if (l != null && CN(l, "qty") - CN(l, "paid") > CodeEps) return;
            }
            tb["status"] = CL(tb, "pays").Count > 0 ? "closed" : "cancel";
            tb["closedAt"] = at; tb["closedBy"] = by;
            tabs.Remove(tb);
        }
        /// <summary>
        /// Collects the distinct destinations of lines that carry a sentAt stamp, in first-seen
        /// order, skipping those that map to none. Unsent lines never count, so moves and merges
        /// only notify destinations that already had lines sent to them.
        /// </summary>
        private static List<string> Food4SentDests(Dictionary<string, object> tb)
        {
            List<string> d = new List<string>();
            foreach (object o in CL(tb, "lines"))
            {
                Dictionary<string, object> l = o as Dictionary<string, object>;
                if (l != null && CS(l, "sentAt").Length != 0)
                {
                    string x = FoodDest(CS(l, "dest"));
                    if (x != "none" && !d.Contains(x)) d.Add(x);
                }
            }
            return d;
        }

        private HttpRes Food5DayLocked(string day)
        {
            // A blank or malformed day falls back to the local current date, and day is rewritten
            // in yyyy-MM-dd form because all matching below is an ordinal prefix test against at
            // stamps.
            day = (day ?? "").Trim();
            DateTime anchor;
            if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out anchor)) anchor = DateTime.Now;
            day = anchor.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Live tabs go in first, so when the same tid also appears in a closed file the dedup
            // below keeps the live copy. Closed files for the anchor's month and the month before
            // it are read.
            List<Dictionary<string, object>> all = new List<Dictionary<string, object>>(_foodTabs);
            string[] mk = { anchor.AddMonths(-1).ToString("yyyyMM", CultureInfo.InvariantCulture),
                anchor.ToString("yyyyMM", CultureInfo.InvariantCulture) };
            foreach (string m in mk)
            {
                string p = Path.Combine(FoodDir(), "closed-" + m + ".jsonl");
                if (!File.Exists(p)) continue;
                foreach (string ln in File.ReadAllLines(p, Encoding.UTF8))
                {
                    // Lines shorter than two characters and lines that fail to parse are skipped
                    // instead of failing the report.
                    if (ln.Length < 2) continue;
                    Dictionary<string, object> j;
                    try { j = MiniJson.Parse(ln) as Dictionary<string, object>; } catch { j = null; }
                    if (j != null) all.Add(j);
                }
            }
            Dictionary<string, FoodDayRow> by = new Dictionary<string, FoodDayRow>(StringComparer.Ordinal);
            HashSet<string> dedup = new HashSet<string>(StringComparer.Ordinal);
            foreach (Dictionary<string, object> tb in all)
            {
                string tid = CS(tb, "tid");
                // Tabs without a tid are ignored, and each tid counts once.
                if (tid.Length == 0 || !dedup.Add(tid)) continue;
                Dictionary<string, object> wObj = MiniJson.Get(tb, "waiter") as Dictionary<string, object>;
                string wn = wObj != null ? CS(wObj, "name") : "";
                // Tabs with no waiter name are grouped under a single dash row.
                if (wn.Length == 0) wn = "—";
                FoodDayRow row;
                if (!by.TryGetValue(wn, out row)) { row = new FoodDayRow(); row.Name = wn; by[wn] = row; }

                // Only payments whose at begins with the day count. A tip with method card goes to
                // TipCard; any other method, or none, goes to TipCash.
                bool dayHit = false;
                foreach (object o in CL(tb, "pays"))
                {
                    Dictionary<string, object> p = o as Dictionary<string, object>;
                    if (p == null || !CS(p, "at").StartsWith(day, StringComparison.Ordinal)) continue;
                    dayHit = true;
                    row.Pays++;
                    row.Sales += CN(p, "total");
                    Dictionary<string, object> tip = MiniJson.Get(p, "tip") as Dictionary<string, object>;
                    if (tip != null)
                    {
                        if (CS(tip, "method") == "card") row.TipCard += CN(tip, "amt");
                        else row.TipCash += CN(tip, "amt");
                    }
                }
                // Seats count once per tab per waiter, and only if the tab had a payment that day:
                // two payments on one tab give Pays 2, tabs 1 and its seats once.
                if (dayHit && row.Tabs.Add(tid)) row.Pax += CN(tb, "seats");

                // Voids are dated by their own stamp, so a tab can add voids to a day without any
                // payment on it. Each void is priced at its quantity times the line's current
                // price, e.g. 2 voided at 3.50 gives 7.00, and voids with reason Invitación are
                // also added to GiftAmt.
                foreach (object o in CL(tb, "lines"))
                {
                    Dictionary<string, object> l = o as Dictionary<string, object>;
                    if (l == null) continue;
                    foreach (object v in CL(l, "voids"))
                    {
                        Dictionary<string, object> sv = v as Dictionary<string, object>;
                        if (sv == null || !CS(sv, "at").StartsWith(day, StringComparison.Ordinal)) continue;
                        double amt = CN(sv, "qty") * CN(l, "price");
                        row.VoidQty += CN(sv, "qty");
                        row.VoidAmt += amt;
                        if (CS(sv, "reason") == "Invitación") row.GiftAmt += amt;
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"day\":").Append(PrinterBridge.JsonQuote(day)).Append(",\"rows\":[");
            bool first2 = true;
            foreach (FoodDayRow row in by.Values)
            {
                // Rows with neither payments nor voids are left out, so a waiter whose tabs only
                // had activity on other days does not appear.
                if (row.Pays == 0 && row.VoidQty == 0) continue;
                if (!first2) sb.Append(',');
                first2 = false;
                sb.Append("{\"name\":").Append(PrinterBridge.JsonQuote(row.Name))
                  .Append(",\"tabs\":").Append(row.Tabs.Count.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"pays\":").Append(row.Pays.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"pax\":").Append(ClawJ(row.Pax))
                  .Append(",\"sales\":").Append(ClawJ(ClawR2(row.Sales)))
                  .Append(",\"tipCash\":").Append(ClawJ(ClawR2(row.TipCash)))
                  .Append(",\"tipCard\":").Append(ClawJ(ClawR2(row.TipCard)))
                  .Append(",\"voidQty\":").Append(ClawJ(row.VoidQty))
                  .Append(",\"voidAmt\":").Append(ClawJ(ClawR2(row.VoidAmt)))
                  .Append(",\"giftAmt\":").Append(ClawJ(ClawR2(row.GiftAmt)))
                  .Append('}');
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        private HttpRes Food6PrintLocked(HttpReq req, Dictionary<string, object> body)
        {
            // Only loopback callers may print.
            if (req == null || !IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            string dest = CS(body, "dest");
            Dictionary<string, object> direct = MiniJson.Get(_foodCfg, "direct") as Dictionary<string, object>;
            Dictionary<string, object> p = direct != null ? MiniJson.Get(direct, dest) as Dictionary<string, object> : null;
            if (p == null || CS(p, "conn").Length == 0) return Json(200, "{\"ok\":false,\"error\":\"no_direct\"}");
            PrinterDirect.Target t = new PrinterDirect.Target();
            // Any conn other than tcp or com is treated as queue. A port that is unparsable or
            // outside 1 to 65535 falls back to 9100, a missing COM name to COM1 and a non-positive
            // or unparsable baud to 9600.
            t.Conn = CS(p, "conn") == "tcp" ? "tcp" : (CS(p, "conn") == "com" ? "com" : "queue");
            t.Ip = CS(p, "ip");
            int pn; t.Port = int.TryParse(CS(p, "port"), out pn) && pn > 0 && pn < 65536 ? pn : 9100;
            t.Com = CS(p, "com").Length > 0 ? CS(p, "com") : "COM1";
            int b; t.Baud = int.TryParse(CS(p, "baud"), out b) && b > 0 ? b : 9600;
            t.Queue = CS(p, "queue");
            // In test mode only a tcp target on the loopback address may be used.
            if (TestMode.On && !(t.Conn == "tcp" && (t.Ip == "127.0.0.1" || t.Ip == "localhost")))
                return Json(200, "{\"ok\":false,\"error\":\"test_mode\"}");
            // A non-empty result from Missing is returned as the error and nothing is printed.
            string miss = t.Missing();
            if (miss.Length > 0) return Json(200, "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(miss) + "}");
            // Width 58 selects 384 dots per line and any other width 576; cutting stays on unless
            // cut is exactly false.
            int dots = CS(p, "width") == "58" ? 384 : 576;
            bool cut = CS(p, "cut") != "false";
            string img = CS(body, "image");
            // An empty image is rejected before any thread starts.
            if (img.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            string err = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // The print runs on a background thread holding _foodDirectLock, so direct prints go
            // out one at a time. Decoded images are disposed in finally even when encoding or
            // sending throws, and err is set to empty on success or to the exception message
            // before done is signalled.
            new Thread(delegate()
            {
                try
                {
                    lock (_foodDirectLock)
                    {
                        List<Image> ims = PrinterDirect.DecodeImages(img);
                        try
                        {
                            if (ims.Count == 0) throw new InvalidOperationException("empty");
                            byte[] bytes = PrinterDirect.EscPosRaster(ims, dots, cut, 0, true);
                            PrinterDirect.Send(t, bytes, "TORRELOR comanda");
                        }
                        finally { foreach (Image im in ims) try { im.Dispose(); } catch { } }
                    }
                    err = "";
                }
                catch (Exception ex) { err = ex.Message ?? "error"; }
                try { done.Set(); } catch { }
            }) { IsBackground = true, Name = "TORRELOR-FoodDirect" }.Start();
            // If the print does not finish within AmMergeAt the reply is ok with pending true; the
            // thread keeps running and done is left open for it to set.
            if (!done.WaitOne(AmMergeAt))
                return Json(200, "{\"ok\":true,\"pending\":true,\"printer\":" + PrinterBridge.JsonQuote(t.Describe()) + "}");
            try { done.Close(); } catch { }
            // err is read only after done was signalled, so it already holds the thread's outcome.
            if (!string.IsNullOrEmpty(err))
                return Json(200, "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(err) + ",\"printer\":" + PrinterBridge.JsonQuote(t.Describe()) + "}");
            return Json(200, "{\"ok\":true,\"printer\":" + PrinterBridge.JsonQuote(t.Describe()) + "}");
        }

        private void Food7Load(string dir)
        {
            // When ClawReadObj yields null the dish map starts empty.
            _foodDishes = ClawReadObj(Path.Combine(dir, "dishes.json")) ?? new Dictionary<string, object>();
        }

        private string Food7Check(string kind, Dictionary<string, object> r)
        {
            // Returns "-" for kinds this check does not handle, an error code for a bad dish, and
            // null when a dish request passes: pid must be 1 to 40 characters and d must be an
            // object.
            if (kind != "dish") return "-";
            string pid = CS(r, "pid");
            if (pid.Length == 0 || pid.Length > 40) return "bad_pid";
            if (!(MiniJson.Get(r, "d") is Dictionary<string, object>)) return "bad_dish";
            return null;
        }

        private void Food7Apply(Dictionary<string, object> r)
        {
            // Stores d under pid, replacing any earlier entry; the pid and d rules from Food7Check
            // are not repeated here.
            _foodDishes[CS(r, "pid")] = MiniJson.Get(r, "d");
        }

        private void Food7AfterOp(string kind, Dictionary<string, object> r)
        {
            // After a dish op the whole dish map is rewritten to dishes.json, then any learn
            // entries are appended, one JSON object per line, to a log named by the current month.
            // Each entry keeps kind clipped to 20 characters plus item, ai and answer as sent,
            // stamped with the request's at. Errors while appending are swallowed, so a failed log
            // write does not fail the dish change.
            if (kind != "dish") return;
            WriteAtomicOk(Path.Combine(FoodDir(), "dishes.json"), Encoding.UTF8.GetBytes(ClawJ(_foodDishes)));
            List<object> learn = CL(r, "learn");
            if (learn.Count == 0) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (object o in learn)
                {
                    Dictionary<string, object> l = o as Dictionary<string, object>;
                    if (l == null) continue;
                    Dictionary<string, object> line = new Dictionary<string, object>();
                    line["kind"] = ClawClip(CS(l, "kind"), 20);
                    line["by"] = "staff"; line["src"] = "pos-food"; line["at"] = CS(r, "at");
                    line["item"] = MiniJson.Get(l, "item");
                    line["ai"] = MiniJson.Get(l, "ai");
                    line["answer"] = MiniJson.Get(l, "answer");
                    sb.Append(ClawJ(line)).Append('\n');
                }
                File.AppendAllText(Path.Combine(FoodDir(), "ai-labels-" + DateTime.Now.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl"),
                    sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        private string Food7MenuDir()
        {
            string dir = Path.Combine(FoodDir(), "menus");
            // Creates the menus folder if needed on every call, so callers can combine paths and
            // write without checking.
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static bool Food7SafeName(string f)
        {
            // Accepts 1 to 160 ASCII letters, digits, dashes, underscores or dots, not starting
            // with a dot and ending in .pdf or .png in any case. With no slash, backslash or colon
            // allowed, the combined path stays a file directly inside the menus folder.
            if (string.IsNullOrEmpty(f) || f.Length > 160) return false;
            foreach (char ch in f)
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '-' || ch == '_' || ch == '.')) return false;
            return !f.StartsWith(".", StringComparison.Ordinal)
                && (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
        }
        private static string Food7Slug(string s)
        {
            // Builds a lowercase ASCII slug: text is decomposed so accents split off and are
            // dropped, every run of other characters becomes one dash, and output stops at 30
            // characters before edge dashes are trimmed. "Crème Brûlée" gives "creme-brulee";
            // characters that do not decompose to ASCII, such as ß, become dashes.
            StringBuilder sb = new StringBuilder();
            string z = (s ?? "").Normalize(NormalizationForm.FormD);
            foreach (char ch in z)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                char lo = char.ToLowerInvariant(ch);
                if ((lo >= 'a' && lo <= 'z') || (lo >= '0' && lo <= '9')) sb.Append(lo);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
                if (sb.Length >= 30) break;
            }
            return sb.ToString().Trim('-');
        }

        private string Food7Img(Dictionary<string, object> it)
        {
            // Returns the product image path for pid if that file exists, else the YunImg file for
            // code if it exists, else null; any exception also yields null.
            string pid = CS(it, "pid"), code = CS(it, "code");
            try
            {
                if (pid.Length > 0)
                {
                    string p = Path.Combine(ProductImages.Dir(_dataDir), ProductImages.FileNameForId(pid));
                    if (File.Exists(p)) return p;
                }
                string f = YunImg.FileName(code);
                if (f.Length > 0)
                {
                    string p = Path.Combine(YunImg.Dir(_dataDir), f);
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            return null;
        }

        private static string Food7Python(out string engine)
        {
            // Always sets engine to the script path. Prefers the bundled interpreter; in test mode
            // it falls back to the path in the environment variable read below or to plain python,
            // and outside test mode returns null.
            engine = Path.Combine(AppPaths.Root, "menu-engine", "menu_engine.py");
            string bundled = Path.Combine(AppPaths.Root, "menu-engine", "python", "python.exe");
            if (File.Exists(bundled)) return bundled;
            if (TestMode.On)
            {
                string t = Environment.GetEnvironmentVariable("TORRELOR_MENU_PY");
                if (!string.IsNullOrEmpty(t)) return t;
                return "python";
            }
            return null;
        }

        private HttpRes Food7Menu(HttpReq req, Dictionary<string, object> body)
        {
            // Only loopback callers may generate menus.
            if (req == null || !IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            string ver = CS(body, "ver");
            // Only ver values 01, 02, 05, 06 and 10 are accepted; anything else is refused before
            // the engine is looked up.
            if (ver != "01" && ver != "02" && ver != "05" && ver != "06" && ver != "10")
                return Json(200, "{\"ok\":false,\"error\":\"bad_ver\"}");
            string engine;
            string py = Food7Python(out engine);
            if (py == null || !File.Exists(engine)) return Json(200, "{\"ok\":false,\"error\":\"no_engine\"}");
            // Each item's img is filled with a local image path before the request is written, or
            // null when wantImg is exactly false or no image file exists.
            foreach (object o in CL(body, "cats"))
            {
                Dictionary<string, object> c = o as Dictionary<string, object>;
                if (c == null) continue;
                foreach (object o2 in CL(c, "items"))
                {
                    Dictionary<string, object> it = o2 as Dictionary<string, object>;
                    if (it != null) it["img"] = CS(it, "wantImg") == "false" ? null : Food7Img(it);
                }
            }
            string dir = Food7MenuDir();
            Dictionary<string, object> shop = MiniJson.Get(body, "shop") as Dictionary<string, object>;
            string slug = Food7Slug(shop != null ? CS(shop, "name") : "");
            // The base name joins the shop slug (or carta when it is empty), the version, the
            // language slug and a local timestamp to the second: shop "Crème", ver 02 and lang
            // "es" give creme-carta-02-es- followed by the timestamp.
            string baseName = (slug.Length > 0 ? slug : "carta") + "-carta-" + ver + "-" + Food7Slug(CS(body, "lang")) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // out and base tell the engine where and under what name to write, and the request is
            // saved as base.json in the menus folder for the engine to read.
            body["out"] = dir;
            body["base"] = baseName;
            string jp = Path.Combine(dir, baseName + ".json");
            File.WriteAllText(jp, ClawJ(body), new UTF8Encoding(false));
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(py);
                // Both paths are quoted on the command line so folders with spaces reach the
                // engine as single arguments.
                psi.Arguments = "\"" + engine + "\" \"" + jp + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                // UTF-8 is set on both pipes and for Python's own streams so accented menu text
                // survives the output parse.
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                psi.WorkingDirectory = Path.GetDirectoryName(engine);
                using (System.Diagnostics.Process pr = System.Diagnostics.Process.Start(psi))
                {
                    try { pr.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; } catch { }
                    // Stderr and stdout are both read asynchronously, so a full pipe cannot block
                    // the engine and the wait below can time out.
                    System.Threading.Tasks.Task<string> er = pr.StandardError.ReadToEndAsync();
                    System.Threading.Tasks.Task<string> ot = pr.StandardOutput.ReadToEndAsync();
                    // If the engine runs past SlvAlignEveryMs it is killed and a timeout is
                    // reported.
                    if (!pr.WaitForExit(SlvAlignEveryMs)) { try { pr.Kill(); } catch { } return Json(200, "{\"ok\":false,\"error\":\"timeout\"}"); }
                    string outp = ot.Result;
                    string line = "";
                    // The last stdout line starting with a brace is taken as the engine's answer,
                    // ignoring any other output around it.
                    foreach (string l in outp.Split('\n')) if (l.Trim().StartsWith("{", StringComparison.Ordinal)) line = l.Trim();
                    // Without such a line the reply carries the last 300 characters of stderr as
                    // detail.
                    if (line.Length == 0)
                    {
                        string detail = ""; try { detail = er.Result; } catch { }
                        if (detail.Length > 300) detail = detail.Substring(detail.Length - 300);
                        return Json(200, "{\"ok\":false,\"error\":\"engine\",\"detail\":" + PrinterBridge.JsonQuote(detail) + "}");
                    }
                    // The last character of the answer line is cut and base is appended, so
                    // {"ok":true} becomes {"ok":true,"base":"creme-carta-02-es-..."}.
                    return Json(200, line.Substring(0, line.Length - 1) + ",\"base\":" + PrinterBridge.JsonQuote(baseName) + "}");
                }
            }
            catch (Exception ex) { return Json(200, "{\"ok\":false,\"error\":\"engine_start\",\"detail\":" + PrinterBridge.JsonQuote(ex.Message ?? "") + "}"); }
        }

        private HttpRes Food7File(string path)
        {
            // Serves a generated menu file named by the f query value, typed as PDF or PNG by its
            // extension, with NoStore set on the response.
            string f = QueryVal(path, "f");
            if (!Food7SafeName(f)) return Json(400, "{\"ok\":false,\"error\":\"bad_name\"}");
            string p = Path.Combine(Food7MenuDir(), f);
            if (!File.Exists(p)) return Json(404, "{\"ok\":false,\"error\":\"no_file\"}");
            HttpRes res = new HttpRes(200, f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "image/png", File.ReadAllBytes(p));
            res.NoStore = true;
            return res;
        }

        private HttpRes Food7Act(HttpReq req, Dictionary<string, object> body)
        {
            // Only loopback callers may open or share menu files.
            if (req == null || !IsLoopbackIp(req.RemoteIp)) return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            string f = CS(body, "f"), act = CS(body, "act"), text = CS(body, "text");
            if (!Food7SafeName(f)) return Json(400, "{\"ok\":false,\"error\":\"bad_name\"}");
            string p = Path.Combine(Food7MenuDir(), f);
            if (!File.Exists(p)) return Json(404, "{\"ok\":false,\"error\":\"no_file\"}");
            string url = "";
            string digits = "";
            // Only the digits of phone are kept; a nine-digit number gets 34 in front, so 9 digits
            // become 11.
            foreach (char ch in CS(body, "phone")) if (ch >= '0' && ch <= '9') digits += ch;
            if (digits.Length == 9) digits = "34" + digits;
            string mailTo = CS(body, "mailTo").Trim();
            // mailTo is blanked if it holds ?, &, a space or a line break, or has no @ after its
            // first character, so it cannot add extra parameters to the mailto link.
            if (mailTo.IndexOfAny(new char[] { '?', '&', ' ', '\r', '\n' }) >= 0 || mailTo.IndexOf('@') < 1) mailTo = "";
            // A WhatsApp link carries the number only when at least 8 digits remain; otherwise the
            // link has no number. Text and subject are escaped with EscapeDataString.
            if (act == "whatsapp") url = "https://wa.me/" + (digits.Length >= 8 ? digits : "") + "?text=" + Uri.EscapeDataString(text);
            else if (act == "mail") url = "mailto:" + mailTo + "?subject=" + Uri.EscapeDataString(CS(body, "subject")) + "&body=" + Uri.EscapeDataString(text);
            // In test mode nothing is launched unless the open-test variable is exactly 1, and the
            // reply then reports test true.
            bool doOpen = !TestMode.On || Environment.GetEnvironmentVariable("TORRELOR_TEST_MENU_OPEN") == "1";
            try
            {
                if (doOpen)
                {
                    // open launches the file with its associated program; any other act selects it
                    // in Explorer and then opens url when whatsapp or mail built one.
                    if (act == "open") System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
                    else
                    {
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + p + "\"");
                        if (url.Length > 0) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex) { return Json(200, "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message ?? "open") + "}"); }
            return Json(200, "{\"ok\":true,\"did\":" + PrinterBridge.JsonQuote(act) + ",\"file\":" + PrinterBridge.JsonQuote(p)
                + ",\"url\":" + PrinterBridge.JsonQuote(url) + ",\"test\":" + (doOpen ? "false" : "true") + "}");
        }

        private string Food8Check(string kind, Dictionary<string, object> r)
        {
            // Returns "-" for other kinds, nothing for a qsend without items, and dup when a tab
            // already exists under the request's uid, so a repeated send with the same uid is
            // refused; null lets it proceed.
            if (kind != "qsend") return "-";
            if (CL(r, "items").Count == 0) return "nothing";
            if (FoodTabById(CS(r, "uid")) != null) return "dup";
            return null;
        }
    }
}
