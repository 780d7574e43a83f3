/*
 * Turns queued restaurant print jobs (kitchen and bar orders, void, merge and table-change slips,
 * customer bills) into PNG tickets and sends them to a printer. Food11Pass drives one step: under
 * _foodLock it loads food state, picks the first pending job, re-parses copies of its tab, job and
 * layout, and records an "hpclaim" op. It then draws and sends without the lock and records the
 * outcome as a "printed" op back under the lock. The Fd helpers format Spanish labels, times,
 * quantities and money, and strip CJK text from customer-facing fields. PrintSmNum and PrintSmLine
 * format weighed or discounted lines from raw JSON item text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        #region fast printing UI

        /// <summary>
        /// Returns 0 when there was nothing to do and 1 when it marked or printed something, so a
        /// caller can keep calling while it gets 1; first is passed by ref so the restart sweep
        /// happens only once per caller flag.
        /// </summary>
        private int Food11Pass(ref bool first)
        {
            if (!FoodOn()) return 0;
            // A hub running in the "slave" role never prints; only the host side claims jobs.
            if (HubKind() == "slave") return 0;
            Dictionary<string, object> tab = null, job = null, layout = null;
            string tid = "", jid = "";
            lock (_foodLock)
            {
                // If the food state cannot be loaded, the pass does no work.
                if (!FoodLoadLocked()) return 0;
                if (first)
                {
                    first = false;
                    var stale = new List<string[]>();
                    foreach (var t in _foodTabs)
                    {
                        foreach (var o in CL(t, "jobs"))
                        {
                            var j = o as Dictionary<string, object>;
                            // Stale means unprinted, no error, claimed (hpAt set) and hpRe equal
                            // to the current reAt, so the claim belongs to the latest print
                            // request and was cut off by a restart; a job whose reAt differs from
                            // hpRe is not swept here.
                            if (j != null && CS(j, "printedAt").Length == 0 && CS(j, "err").Length == 0 && CS(j, "hpAt").Length > 0 && CS(j, "hpRe") == CS(j, "reAt"))
                                stale.Add(new string[] { CS(t, "tid"), CS(j, "jid") });
                        }
                    }
                    // Ids are collected first and marked afterwards, so the job lists are not
                    // being walked while Food11Mark applies ops.
                    foreach (var s in stale) Food11Mark(s[0], s[1], false, "host_restart");
                    // After a sweep the pass ends with 1; pending jobs are picked up on the next
                    // call.
                    if (stale.Count > 0) return 1;
                }
                // The first pending job in tab order wins; the inner break and the check after the
                // inner loop stop both loops.
                foreach (var t in _foodTabs)
                {
                    foreach (var o in CL(t, "jobs"))
                    {
                        var j = o as Dictionary<string, object>;
                        if (Food11Pending(j))
                        {
                            tid = CS(t, "tid");
                            jid = CS(j, "jid");
                            // Copies are made while the lock is held, so drawing outside the lock
                            // works on its own dictionaries rather than the shared _foodTabs and
                            // _foodLayout.
                            tab = MiniJson.Parse(ClawJ(t)) as Dictionary<string, object>;
                            job = MiniJson.Parse(ClawJ(j)) as Dictionary<string, object>;
                            break;
                        }
                    }
                    if (job != null) break;
                }
                if (job == null) return 0;
                layout = MiniJson.Parse(ClawJ(_foodLayout)) as Dictionary<string, object>;
                // The claim carries the job's reAt as re, the same value the restart sweep
                // compares hpRe against.
                var claim = new Dictionary<string, object>();
                claim["op"] = "hpclaim";
                claim["uid"] = Food11Uid();
                claim["tid"] = tid;
                claim["jid"] = jid;
                claim["re"] = CS(job, "reAt");
                claim["by"] = "host";
                claim["dev"] = _deviceId ?? "";
                FoodOpLocked(claim);
            }
            string err = "";
            bool ok = false;
            // Drawing and sending run outside _foodLock so a slow printer does not hold up other
            // food operations.
            try
            {
                ok = Food11Print(tab, job, layout, out err);
            }
            catch (Exception ex)
            {
                ok = false;
                // Drawing exceptions become an error prefixed "draw " instead of escaping the
                // pass.
                err = "draw " + (ex.Message ?? "");
            }
            lock (_foodLock)
            {
                // The outcome is recorded whether it succeeded or not, so a claimed job does not
                // stay claimed without a result.
                Food11Mark(tid, jid, ok, ok ? "" : err);
            }
            return 1;
        }

        /// <summary>
        /// Caller must hold _foodLock, as both call sites do; a failure with empty text is recorded
        /// as "fail", and the text is passed through ClawClip with 120.
        /// </summary>
        private void Food11Mark(string tid, string jid, bool ok, string err)
        {
            var op = new Dictionary<string, object>();
            op["op"] = "printed";
            op["uid"] = Food11Uid();
            op["tid"] = tid;
            op["jid"] = jid;
            op["ok"] = ok;
            op["err"] = ok ? "" : ClawClip(string.IsNullOrEmpty(err) ? "fail" : err, 120);
            op["by"] = "host";
            op["dev"] = _deviceId ?? "";
            FoodOpLocked(op);
        }

        /// <summary>
        /// kind "cuenta" draws a bill, "comanda" an order ticket, and any other kind a slip; the
        /// bitmap is disposed once it is encoded as a PNG data URI.
        /// </summary>
        private bool Food11Print(Dictionary<string, object> tab, Dictionary<string, object> job, Dictionary<string, object> layout, out string err)
        {
            err = "";
            string kind = CS(job, "kind");
            string dest = CS(job, "dest");
            string img;
            using (Bitmap bmp = kind == "cuenta" ? Food11Cuenta(tab, job, layout) : (kind == "comanda" ? Food11Comanda(tab, job, layout) : Food11Slip(tab, job, layout)))
            {
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    img = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            // A "direct" entry keyed by dest with a non-empty conn sends straight to the device
            // and skips the printer bridge entirely.
            var direct = MiniJson.Get(_foodCfg, "direct") as Dictionary<string, object>;
            var target = direct != null ? MiniJson.Get(direct, dest) as Dictionary<string, object> : null;
            if (target != null && CS(target, "conn").Length > 0) return Food11Direct(target, img, out err);
            var printers = MiniJson.Get(_foodCfg, "printers") as Dictionary<string, object>;
            string printer = printers != null ? CS(printers, dest) : "";
            // Otherwise the printer name comes from "printers" by dest, empty when absent, and
            // success is detected only by the substring "ok":true in the JSON reply.
            string res = _printers.PrintJson(printer, "", img, "ticket");
            if (res != null && res.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) return true;
            // On failure the reply's "error" field is used, or "fail" when that is empty.
            err = PrinterBridge.JsonStr(res ?? "", "error");
            if (string.IsNullOrEmpty(err)) err = "fail";
            return false;
        }

        /// <summary>
        /// Builds the device target from config with fallbacks: conn other than "tcp" or "com"
        /// becomes "queue", port 9100 when missing, non-numeric or outside 1–65535, com "COM1",
        /// baud 9600 when not positive.
        /// </summary>
        private static bool Food11Direct(Dictionary<string, object> d, string img, out string err)
        {
            err = "";
            var t = new PrinterDirect.Target();
            t.Conn = CS(d, "conn") == "tcp" ? "tcp" : (CS(d, "conn") == "com" ? "com" : "queue");
            t.Ip = CS(d, "ip");
            int port;
            t.Port = int.TryParse(CS(d, "port"), out port) && port > 0 && port < 65536 ? port : 9100;
            t.Com = CS(d, "com").Length > 0 ? CS(d, "com") : "COM1";
            int baud;
            t.Baud = int.TryParse(CS(d, "baud"), out baud) && baud > 0 ? baud : 9600;
            t.Queue = CS(d, "queue");
            if (TestMode.On)
            {
                if (t.Conn != "tcp" || (t.Ip != "127.0.0.1" && t.Ip != "localhost"))
                {
                    err = "test_mode";
                    return false;
                }
            }
            // Missing() returns non-empty text when the target lacks a required setting, and that
            // text becomes the error.
            string missing = t.Missing();
            if (missing.Length > 0)
            {
                err = missing;
                return false;
            }
            // Width "58" selects a 384-dot raster; any other value, including empty, selects 576;
            // cutting is on unless cut is exactly "false".
            int width = CS(d, "width") == "58" ? 384 : 576;
            bool cut = CS(d, "cut") != "false";
            try
            {
                // _foodDirectLock makes direct sends run one at a time.
                lock (_foodDirectLock)
                {
                    List<Image> imgs = PrinterDirect.DecodeImages(img);
                    try
                    {
                        // An image that decodes to nothing fails with "empty" through the catch
                        // below.
                        if (imgs.Count == 0) throw new InvalidOperationException("empty");
                        byte[] data = PrinterDirect.EscPosRaster(imgs, width, cut, 0, true);
                        PrinterDirect.Send(t, data, "TORRELOR comanda");
                    }
                    finally
                    {
                        // Decoded images are disposed even when rastering or sending throws;
                        // disposal errors are ignored.
                        foreach (var im in imgs)
                        {
                            try { im.Dispose(); } catch { }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message ?? "error";
                return false;
            }
        }

        /// <summary>
        /// True when any character lies in the CJK Unified Ideographs, Extension A or Compatibility
        /// Ideographs blocks; null or empty gives false.
        /// </summary>
        static bool FdHasHan(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char ch in s)
            {
                if ((ch >= 0x3400 && ch <= 0x4DBF) || (ch >= 0x4E00 && ch <= 0x9FFF) || (ch >= 0xF900 && ch <= 0xFAFF)) return true;
            }
            return false;
        }

        /// <summary>
        /// Strings without ideographs come back unchanged (null becomes ""); otherwise ideographs,
        /// CJK punctuation and fullwidth punctuation become spaces and the result is tidied, with
        /// fb returned when nothing remains.
        /// </summary>
        static string FdCust(string s, string fb)
        {
            s = s ?? "";
            if (!FdHasHan(s)) return s;
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                bool drop = (ch >= 0x3000 && ch <= 0x303F) || (ch >= 0x3400 && ch <= 0x4DBF) || (ch >= 0x4E00 && ch <= 0x9FFF)
                    || (ch >= 0xF900 && ch <= 0xFAFF) || (ch >= 0xFF01 && ch <= 0xFF0F) || (ch >= 0xFF1A && ch <= 0xFF20);
                sb.Append(drop ? ' ' : ch);
            }
            // Parentheses left empty are removed before spaces are collapsed, e.g. "Pollo (宫)"
            // becomes "Pollo ( )", then "Pollo  ", then "Pollo" after collapsing and trimming.
            string r = sb.ToString().Replace("()", " ").Replace("( )", " ");
            while (r.IndexOf("  ", StringComparison.Ordinal) >= 0) r = r.Replace("  ", " ");
            r = r.Trim();
            return r.Length > 0 ? r : fb;
        }

        /// <summary>
        /// Takes the five characters after 'T', so "…T14:30:05" gives "14:30"; null, no 'T' or too
        /// few characters after it gives "".
        /// </summary>
        static string FdHm(string at)
        {
            int i = (at ?? "").IndexOf('T');
            if (i < 0 || at.Length < i + 6) return "";
            return at.Substring(i + 1, 5);
        }

        /// <summary>
        /// Rounds to three decimals, drops trailing zeros and uses a decimal comma: 2.5 gives
        /// "2,5", 3 gives "3", 0.1234 gives "0,123".
        /// </summary>
        static string FdNum(double v)
        {
            return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// Rounds to cents and always shows two decimals with a comma plus a euro suffix: 7.5 gives
        /// "7,50 €".
        /// </summary>
        static string FdMoney(double v)
        {
            return (Math.Round(v * 100d) / 100d).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " €";
        }

        /// <summary>
        /// Any dest other than the three named ones, including empty, prints as "BARRA".
        /// </summary>
        static string FdDestEs(string d)
        {
            if (d == "kitchen") return "COCINA";
            if (d == "none") return "";
            if (d == "cuenta") return "CUENTA";
            return "BARRA";
        }

        /// <summary>
        /// Zero, negative or NaN gives a dash; otherwise the rounded course with º, so 2.4 gives
        /// "2º".
        /// </summary>
        static string FdCourseTag(double n)
        {
            if (!(n > 0)) return "—";
            return FdNum(Math.Round(n)) + "º";
        }

        /// <summary>
        /// Course is rounded first; 0 is "DIRECTO", 1 to 3 have names, and any other value prints
        /// as its number with º, e.g. 4 gives "4º".
        /// </summary>
        static string FdCourseEs(double n)
        {
            int c = (int)Math.Round(n);
            if (c == 0) return "DIRECTO";
            if (c == 1) return "1º PRIMEROS";
            if (c == 2) return "2º SEGUNDOS";
            if (c == 3) return "3º POSTRES";
            return c.ToString(CultureInfo.InvariantCulture) + "º";
        }

        /// <summary>
        /// Returns the first zone whose id matches, or null when none does.
        /// </summary>
        static Dictionary<string, object> FdZone(Dictionary<string, object> layout, string id)
        {
            foreach (var o in CL(layout, "zones"))
            {
                var z = o as Dictionary<string, object>;
                if (z != null && CS(z, "id") == id) return z;
            }
            return null;
        }

        /// <summary>
        /// Only a real boolean true counts; a string "true" or a number gives false.
        /// </summary>
        static bool FdBool(Dictionary<string, object> o, string k)
        {
            object v = MiniJson.Get(o, k);
            return v is bool && (bool)v;
        }

        /// <summary>
        /// Checks run in order: bar spot, takeaway, quick tab, then layout lookup; cust strips CJK
        /// from sub and the zone name for the bill, while a quick tab's label is always stripped,
        /// falling back to "BARRA".
        /// </summary>
        static string FdTableName(Dictionary<string, object> tab, Dictionary<string, object> layout, bool cust)
        {
            string table = CS(tab, "table");
            string sub = CS(tab, "sub");
            if (cust) sub = FdCust(sub, "");
            if (table == "sp-bar") return "BARRA" + (sub.Length > 0 ? " · " + sub : "");
            if (table == "sp-take") return "PARA LLEVAR " + sub;
            if (FdBool(tab, "quick")) return FdCust(CS(tab, "label").Length > 0 ? CS(tab, "label") : "BARRA", "BARRA");
            string no = CS(tab, "no");
            // The tab's own "no" is replaced by the number of the layout table with the same id
            // when that number is non-empty.
            foreach (var o in CL(layout, "tables"))
            {
                var t = o as Dictionary<string, object>;
                if (t != null && CS(t, "id") == table && CS(t, "no").Length > 0) { no = CS(t, "no"); break; }
            }
            var z = FdZone(layout, CS(tab, "zone"));
            // A zone flagged bar prints "BARRA n" with no zone name; otherwise "MESA n" plus the
            // zone name when there is one.
            if (z != null && FdBool(z, "bar")) return "BARRA " + no;
            string zn = z != null ? FdCust(CS(z, "name"), "") : "";
            return "MESA " + no + (zn.Length > 0 ? " · " + zn : "");
        }

        // Comanda tipográfica, lenguaje de despacho: lo que cambia enorme =
        // destino · marchar · ronda.
        static Bitmap Food11Comanda(Dictionary<string, object> tab, Dictionary<string, object> job, Dictionary<string, object> layout)
        {
            // Drawn on a fixed 576-wide paper; y is the running vertical position, each block
            // advancing it by fixed amounts, and Done receives the final height.
            using (var P = new Fd11Paper())
            {
                float y = 16;
                P.Box(0, y, 576, 56);
                // A non-empty reAt marks the ticket as a reprint in the header box.
                P.T(FdDestEs(CS(job, "dest")) + (CS(job, "reAt").Length > 0 ? " · REIMPRESIÓN" : ""), 40, true, false, 288f, y + 8, 'c', true);
                y += 70;
                P.T(FdTableName(tab, layout, false), 56, true, false, 288f, y, 'c');
                y += 70;
                // The round line shrinks from 32 to 28 when the MARCHAR box is drawn above it.
                float bigY = 32;
                double march = CN(job, "march");
                if (march > 0) { P.Box(40, y - 4, 496, 50); P.T("MARCHAR " + FdCourseTag(march), 40, true, false, 288f, y, 'c', true); y += 54; bigY = 28; }
                // Rounds below 1 print as 1; any round above 1 is flagged as an addition.
                double round = CN(job, "round"); if (round < 1) round = 1;
                P.T("RONDA " + FdNum(round) + (round > 1 ? " · AÑADIDO" : ""), bigY, true, false, 288f, y, 'c');
                y += 44;
                double seats = CN(tab, "seats");
                P.T((seats > 0 ? FdNum(seats) + " pax · " : "") + "Camarero: " + CS(job, "by") + " · " + FdHm(CS(job, "at")), 26, false, false, 288f, y, 'c'); y += 40;
                string note = CS(tab, "note");
                if (note.Length > 0)
                {
                    // The note is wrapped to 536 wide and the box grows with it: 3 lines give a
                    // box 3*38+12 = 126 high.
                    var nl = P.Wrap("¡ " + note + " !", 30, true, false, 536);
                    P.Box(8, y, 560, nl.Count * 38 + 12);
                    for (int i = 0; i < nl.Count; i++) P.T(nl[i], 30, true, false, 20, y + 6 + i * 38, 'l', true);
                    y += nl.Count * 38 + 20;
                }
                P.Box(0, y, 576, 3); y += 14;
                var items = new List<Dictionary<string, object>>();
                foreach (var o in CL(job, "items"))
                {
                    var it = o as Dictionary<string, object>; if (it != null) items.Add(it);
                }
                bool anyCourse = false;
                // Items are regrouped by course only when at least one item has a positive course.
                foreach (var it in items) if (CN(it, "course") > 0) { anyCourse = true; break; }
                if (anyCourse)  // plato a tiempo: los primeros antes que los segundos
                {
                    // Each item is paired with its index as a tie-breaker, because List.Sort is
                    // not stable; items of the same course keep their original order.
                    var pairs = new List<KeyValuePair<int, Dictionary<string, object>>>();
                    for (int i = 0; i < items.Count; i++) pairs.Add(new KeyValuePair<int, Dictionary<string, object>>(i, items[i]));
                    pairs.Sort(delegate(KeyValuePair<int, Dictionary<string, object>> a, KeyValuePair<int, Dictionary<string, object>> b) { int c = CN(a.Value, "course").CompareTo(CN(b.Value, "course")); return c != 0 ? c : a.Key.CompareTo(b.Key); });
                    items.Clear();
                    foreach (var kv in pairs) items.Add(kv.Value);
                }
                double lastCourse = -1, units = 0;
                foreach (var it in items)
                {
                    double course = CN(it, "course");
                    // A header is printed whenever the course changes; items with course 0 sort
                    // first and print under "DIRECTO".
                    if (anyCourse && course != lastCourse) { lastCourse = course; P.T("— " + FdCourseEs(course) + " —", 28, true, false, 8, y, 'l'); y += 40; }
                    units += CN(it, "qty");
                    P.T(FdNum(CN(it, "qty")), 40, true, false, 8, y, 'l');
                    // The name wraps to 440 wide starting at x 110, each wrapped line taking 48
                    // high.
                    var nw = P.Wrap(CS(it, "name"), 40, true, false, 440);
                    for (int i = 0; i < nw.Count; i++) P.T(nw[i], 40, true, false, 110, y + i * 48, 'l');
                    y += nw.Count * 48;
                    string menu = CS(it, "menu");
                    if (menu.Length > 0) { P.T("(" + ClawClip(menu, 30) + ")", 26, false, true, 110, y, 'l'); y += 32; }
                    string nts = CS(it, "notes");
                    if (nts.Length > 0) { var nn = P.Wrap(nts, 30, false, true, 470); for (int i = 0; i < nn.Count; i++) P.T("> " + nn[i], 30, false, true, 110, y + i * 36, 'l'); y += nn.Count * 36; }
                    y += 14;
                }
                P.Box(0, y, 576, 3); y += 14;
                // Units is the sum of qty, with "ud" only when it is exactly 1; the line count
                // covers only items that were dictionaries.
                P.T(FdNum(units) + (units == 1 ? " ud · " : " uds · ") + items.Count.ToString(CultureInfo.InvariantCulture) + (items.Count == 1 ? " línea" : " líneas"), 24, false, false, 8, y, 'l');
                // Replacing 'T' and cutting to 16 characters leaves the date and hh:mm.
                string at = CS(job, "at").Replace('T', ' ');
                P.T(at.Length > 16 ? at.Substring(0, 16) : at, 24, false, false, 568, y, 'r');
                return P.Done(y + 60);
            }
        }

        // Slip operativo: la transacción en mayúsculas. Anulaciones: artículo
        // y motivo grandes.
        static Bitmap Food11Slip(Dictionary<string, object> tab, Dictionary<string, object> job, Dictionary<string, object> layout)
        {
            using (var P = new Fd11Paper())
            {
                // kind "void" is a cancellation, "merge" joins tables, and any other kind is drawn
                // as a table change.
                string k = CS(job, "kind"), title = k == "void" ? "ANULACIÓN" : (k == "merge" ? "JUNTAR MESAS" : "CAMBIO DE MESA");
                float y = 16;
                P.Box(0, y, 576, 56);
                P.T(title + " · " + FdDestEs(CS(job, "dest")), 40, true, false, 288f, y + 8, 'c', true);
                y += 70;
                if (k == "void")
                {
                    P.T(FdTableName(tab, layout, false), 52, true, false, 288f, y, 'c'); y += 66;
                    // The round is shown only when it is positive.
                    double round = CN(job, "round");
                    P.T("Camarero: " + CS(job, "by") + " · " + FdHm(CS(job, "at")) + (round > 0 ? " · Ronda " + FdNum(round) : ""), 26, false, false, 288f, y, 'c'); y += 40;
                    foreach (var o in CL(job, "items"))
                    {
                        var it = o as Dictionary<string, object>; if (it == null) continue;
                        // Voided quantities print with a leading minus sign.
                        P.T("-" + FdNum(CN(it, "qty")), 40, true, false, 8, y, 'l');
                        var nw = P.Wrap(CS(it, "name"), 40, true, false, 440);
                        for (int i = 0; i < nw.Count; i++) P.T(nw[i], 40, true, false, 110, y + i * 48, 'l');
                        y += nw.Count * 48 + 10;
                    }
                    P.T("Motivo: " + CS(job, "reason"), 30, false, true, 8, y, 'l'); y += 50;
                }
                else
                {
                    // An unknown zone id yields null, and FdSlipName then prints a plain "MESA n".
                    var fz = FdZone(layout, CS(job, "fromZone")); var tz = FdZone(layout, CS(job, "toZone"));
                    P.T(FdSlipName(CS(job, "from"), fz), 44, true, false, 288f, y, 'c'); y += 56;
                    P.T("↓", 40, true, false, 288f, y, 'c'); y += 46;
                    P.T(FdSlipName(CS(job, "to"), tz), 52, true, false, 288f, y, 'c'); y += 70;
                    P.T("Camarero: " + CS(job, "by") + " · " + FdHm(CS(job, "at")), 26, false, false, 288f, y, 'c'); y += 40;
                }
                return P.Done(y + 40);
            }
        }

        /// <summary>
        /// A bar zone gives "BARRA n"; any other found zone appends its name; no zone gives "MESA
        /// n" alone.
        /// </summary>
        static string FdSlipName(string no, Dictionary<string, object> z)
        {
            bool bar = z != null && FdBool(z, "bar");
            return (bar ? "BARRA " : "MESA ") + no + (z != null && !bar ? " · " + CS(z, "name") : "");
        }

        // Cuenta: tienda arriba, mesa · pax · camarero, líneas juntas y
        // modificadores indentados, NO VÁLIDO COMO FACTURA debajo.
        private Bitmap Food11Cuenta(Dictionary<string, object> tab, Dictionary<string, object> job, Dictionary<string, object> layout)
        {
            // Bill lines merge by name, price and lid: two "Caña" items at 2.0 without lid become
            // one row with qty 2, while items with different lids stay separate; modifier items
            // (sub true) are kept aside.
            var rows = new List<Dictionary<string, object>>();
            var merged = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            var subs = new List<Dictionary<string, object>>();
            foreach (var o in CL(job, "items"))
            {
                var it = o as Dictionary<string, object>; if (it == null) continue;
                if (FdBool(it, "sub")) { subs.Add(it); continue; }
                string key = CS(it, "name") + "|" + CN(it, "price").ToString("R", CultureInfo.InvariantCulture) + (CS(it, "lid").Length > 0 ? "|" + CS(it, "lid") : "");
                Dictionary<string, object> ex;
                // A merged row keeps the customer name of its first item and adds up the
                // quantities.
                if (merged.TryGetValue(key, out ex)) ex["qty"] = CN(ex, "qty") + CN(it, "qty");
                else
                {
                    var r = new Dictionary<string, object>();
                    r["name"] = FdItemCust(it); r["price"] = CN(it, "price"); r["qty"] = CN(it, "qty"); r["lid"] = CS(it, "lid");
                    merged[key] = r; rows.Add(r);
                }
            }
            // Shop header values come back as name, legal name, NIF and address, each possibly
            // empty.
            string[] sh = Food11Shop(job);
            using (var P = new Fd11Paper())
            {
                float y = 24;
                // FdFit returns y unchanged, so the caller adds the spacing after each header
                // line.
                y = FdFit(P, sh[0].Length > 0 ? sh[0] : "CUENTA", 40, true, y); y += 50;
                if (sh[1].Length > 0) { FdFit(P, sh[1] + (sh[2].Length > 0 ? " · NIF " + sh[2] : ""), 24, false, y); y += 32; }
                if (sh[3].Length > 0) { FdFit(P, sh[3], 24, false, y); y += 32; }
                y += 8;
                P.T("CUENTA · " + FdTableName(tab, layout, true), 34, true, false, 288f, y, 'c'); y += 46;
                string at = CS(job, "at").Replace('T', ' ');
                if (at.Length > 16) at = at.Substring(0, 16);
                double seats = CN(tab, "seats");
                // The waiter shown is byc when set, else the CJK-stripped by.
                string who = CS(job, "byc").Length > 0 ? CS(job, "byc") : FdCust(CS(job, "by"), "");
                if (FdHasHan(who)) who = ""; // nombre con ideogramas: no va en el ticket
                P.T(at + (seats > 0 ? " · " + FdNum(seats) + " pax" : "") + (who.Length > 0 ? " · " + who : ""), 24, false, false, 288f, y, 'c'); y += 38;
                P.Box(0, y, 576, 2); y += 12;
                double total = 0;
                foreach (var it in rows)
                {
                    // Line totals are summed unrounded; rounding to cents happens only when
                    // FdMoney formats them.
                    double ln = CN(it, "price") * CN(it, "qty"); total += ln;
                    var nw = P.Wrap(CS(it, "name"), 28, false, false, 300);
                    P.T(FdNum(CN(it, "qty")), 28, false, false, 8, y, 'l');
                    for (int i = 0; i < nw.Count; i++) P.T(nw[i], 28, false, false, 70, y + i * 34, 'l');
                    // Per-line amounts drop the euro suffix; only the total shows it.
                    P.T(FdMoney(ln).Replace(" €", ""), 28, false, false, 568, y, 'r');
                    y += nw.Count * 34 + 4;
                    string lid = CS(it, "lid"); // sus modificadores van DEBAJO
                    // Only modifiers whose "of" equals this row's lid are printed under it,
                    // indented and passed through ClawClip with 34.
                    if (lid.Length > 0)
                        foreach (var sub in subs)
                            if (CS(sub, "of") == lid) { P.T("   · " + ClawClip(FdItemCust(sub), 34), 24, false, false, 70, y, 'l'); y += 30; }
                }
                // The total is price times qty summed over merged rows; modifier items add nothing
                // to it.
                P.Box(0, y + 4, 576, 2); y += 18;
                P.T("TOTAL", 44, true, false, 8, y, 'l');
                P.T(FdMoney(total), 44, true, false, 568, y, 'r'); y += 60;
                P.T("IVA incluido", 24, false, false, 568, y, 'r'); y += 40;
                P.T("DOCUMENTO NO VÁLIDO COMO FACTURA", 26, true, false, 288f, y, 'c'); y += 34;
                P.T("Pida su factura simplificada al pagar · Gracias", 22, false, false, 288f, y, 'c'); y += 30;
                return P.Done(y + 46);
            }
        }

        // Nombre para el cliente: el código "cn" si no lleva ideogramas; si no,
        // el nombre SIN caracteres CJK.
        static string FdItemCust(Dictionary<string, object> it)
        {
            string cn = CS(it, "cn");
            if (cn.Length > 0 && !FdHasHan(cn)) return cn;
            // When the name is entirely ideographs, the line prints as "Artículo".
            return FdCust(CS(it, "name"), "Artículo");
        }

        /// <summary>
        /// Shrinks the size one step at a time until the text is at most 560 wide or the size
        /// reaches 14, then centres it at x 288.
        /// </summary>
        static float FdFit(Fd11Paper p, string t, float px, bool bold, float y)
        {
            float size = px;
            while (p.W(t, size, bold, false) > 560f && size > 14f) size--;
            p.T(t, size, bold, false, 288f, y, 'c', false);
            return y;
        }

        /// <summary>
        /// Prefers the job's "cs" object; without it, reads shop-settings.json from StoreDir, and
        /// any read or parse error leaves the fields empty.
        /// </summary>
        private string[] Food11Shop(Dictionary<string, object> job)
        {
            var cs = MiniJson.Get(job, "cs") as Dictionary<string, object>;
            string name = "", legal = "", nif = "", addr = "";
            if (cs != null) { name = CS(cs, "name"); legal = CS(cs, "legal"); nif = CS(cs, "nif"); addr = CS(cs, "addr"); }
            else
            {
                // Sin el objeto en el trabajo (bridge viejo) → settings del hub: la
                // parte emisora nunca sale ciega si el hub sí la sabe.
                try
                {
                    string sf = Path.Combine(StoreDir(), "shop-settings.json");
                    if (File.Exists(sf))
                    {
                        string jj = File.ReadAllText(sf, Encoding.UTF8);
                        name = (PrinterBridge.JsonStr(jj, "shopName") ?? "").Trim();
                        legal = (PrinterBridge.JsonStr(jj, "shopLegalName") ?? "").Trim();
                        nif = (PrinterBridge.JsonStr(jj, "shopNif") ?? "").Trim();
                        string a1 = (PrinterBridge.JsonStr(jj, "shopAddress") ?? "").Trim();
                        string a2 = ((PrinterBridge.JsonStr(jj, "shopPostalCode") ?? "").Trim() + " " + (PrinterBridge.JsonStr(jj, "shopCity") ?? "").Trim()).Trim();
                        // Street and postal code with city are joined as "street, code city" when
                        // both exist, otherwise whichever one is non-empty.
                        addr = a1.Length > 0 && a2.Length > 0 ? a1 + ", " + a2 : a1 + a2;
                    }
                }
                catch { }
            }
            // All four values are CJK-stripped, falling back to "" when nothing is left.
            return new string[] { FdCust(name, ""), FdCust(legal, ""), FdCust(nif, ""), FdCust(addr, "") };
        }

        /// <summary>
        /// Tries the bare JSON value first, then the string form; quotes are trimmed, and
        /// unparsable, NaN or infinite values give 0.
        /// </summary>
        static double PrintSmNum(string item, string key)
        {
            string t = ShopTicketSync.JsonBare(item, key);
            if (t.Length == 0 || t == "null") t = ShopTicketSync.JsonStr(item, key);
            if (t.Length > 0)
            {
                double d;
                if (double.TryParse(t.Trim().Trim('"'), NumberStyles.Any, CultureInfo.InvariantCulture, out d) && !double.IsNaN(d) && !double.IsInfinity(d)) return d;
            }
            return 0;
        }
        /// <summary>
        /// Returns null unless the unit is kg (any case) or sm_off is positive; quantity and
        /// subtotal are used as absolute values, and the discount is added back to the line total.
        /// </summary>
        static string PrintSmLine(string item, string qty, string price, string sub, bool ret, CultureInfo inv)
        {
            bool kg = string.Equals(ShopTicketSync.JsonStr(item, "unit"), "kg", StringComparison.OrdinalIgnoreCase);
            double off = PrintSmNum(item, "sm_off");
            if (!kg && !(off > 0)) return null;
            double qm = Math.Abs(PrintSmNum(item, "quantity"));
            double lineTot = Math.Abs(PrintSmNum(item, "subtotal")) + off;
            // With quantity 0.5 kg, subtotal 4 and no discount, the unit price is 4/0.5 = 8 and
            // the line reads "  0.500 kg x €8.00/kg  €4.00"; ret puts a minus before the total.
            double unitP = qm > 0 ? lineTot / qm : Math.Abs(PrintSmNum(item, "unit_price")) + (qm > 0 ? off / qm : 0);
            string left = kg ? qm.ToString("0.000", inv) + " kg" : qty;
            return "  " + left + " x €" + unitP.ToString("0.00", inv) + (kg ? "/kg" : "") + "  " + (ret ? "-" : "") + "€" + lineTot.ToString("0.00", inv);
        }
        #endregion
    }
}
