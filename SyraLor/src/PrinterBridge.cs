/*
 * Carries a host UI's printing requests, passed as strings and answered as hand-built JSON, to
 * Windows printers in one of two ways. The first is the driver path through
 * System.Drawing.Printing, which prints text, A4 pages and 1-bit receipt images. The second is a
 * direct channel: DirectPrintCfg, loaded from printer-direct.json, picks a PrinterDirect target,
 * and ESC/POS or TSPL bytes are built and sent on a background thread under one process-wide lock.
 * A printer name paired in printer.json is used first, then the system default. Queue-based jobs
 * get a watch id that PrinterGuard uses to track the spooled job. A thread-static token links
 * status marks to the thread of the request that made them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Drawing.Printing;
namespace SyraLor {
    public sealed class PrinterBridge {
        /// <summary>
        /// _prefFile holds only the paired driver printer name. _directFile holds the direct-print
        /// settings, which are also the only store of label paper keys. Both files sit under the
        /// data directory that the constructor creates.
        /// </summary>
        readonly string _prefFile, _directFile;
        /// <summary>
        /// This is the caller's status token. The five-argument PrintJson sets it for the length of
        /// one call, and RunDirect and the four-argument PrintJson read it. Being ThreadStatic,
        /// worker threads see null, so RunDirect copies it into a local before it starts the
        /// worker.
        /// </summary>
        [ThreadStatic] static string _pt;
        /// <summary>
        /// The deferred payload builder. RunDirect calls it on its worker thread inside
        /// _directLock, so decoding and encoding images happen off the request thread and are
        /// serialized with the send.
        /// </summary>
        delegate byte[] DirectBuild();
        public PrinterBridge(string dataDir) {
            // The directory is created up front so that later writes by SetPaired and
            // DirectPrintCfg.Save do not fail for lack of a folder.
            Directory.CreateDirectory(dataDir);
            _prefFile = Path.Combine(dataDir, "printer.json");
            _directFile = Path.Combine(dataDir, "printer-direct.json");
        }
        // ---- 直连打印／纸张选择（小票 USB/串口/网口，标签 USB，A4 固定走驱动） ----
        public DirectPrintCfg DirectCfg() { return DirectPrintCfg.Load(_directFile); }
        public string SaveDirectJson(string body) {
            try {
                // The stored config is loaded first, and Apply then merges the body into it, so a
                // partial body only changes the keys it carries. Any exception from load, merge or
                // save becomes save_failed, with the exception message in detail.
                DirectPrintCfg cfg = DirectCfg();
                cfg.Apply(body ?? "", true);
                cfg.Save(_directFile);
                return "{\"ok\":true,\"cfg\":" + cfg.ToJson() + "}";
            } catch (Exception ex) { return "{\"ok\":false,\"error\":\"save_failed\",\"detail\":" + JsonQuote(ex.Message) + "}"; }
        }
        // 设置页用：已装打印机 + 总线枚举 + 当前配置 + 最近一次状态
        public string DirectInfoJson() {
            // The driver printer reported here is the paired name if one is set, otherwise the
            // system default. drvW is measured only when that printer is installed and is 0
            // otherwise.
            DirectPrintCfg cfg = DirectCfg();
            List<string> printers = PrinterDirect.InstalledPrinters();
            string paired = GetPaired();
            string defName = "";
            // PrinterSettings with no name reports the system default printer. Any exception
            // leaves defName empty.
            try { defName = new PrinterSettings().PrinterName ?? ""; } catch { }
            string drvName = paired.Length > 0 ? paired : defName;
            bool drvOk = drvName.Length > 0 && PrinterExists(drvName);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"cfg\":").Append(cfg.ToJson());
            sb.Append(",\"paired\":").Append(JsonQuote(paired));
            sb.Append(",\"pairedOk\":").Append(drvOk ? "true" : "false");
            sb.Append(",\"drvW\":").Append(drvOk ? DriverTicketW(drvName) : 0);
            sb.Append(",\"labelIsTicket\":").Append(
                PrinterLabelRoute.LabelIsTicketPrinter(cfg, "", paired) ? "true" : "false");
            sb.Append(",\"printers\":[");
            for (int i = 0; i < printers.Count; i++) { if (i > 0) sb.Append(','); sb.Append(JsonQuote(printers[i])); }
            sb.Append("],\"usb\":[");
            // Any exception from USB enumeration is swallowed. The closing bracket and the rest of
            // the object are appended after the try.
            try {
                List<PrinterDirect.UsbPort> ports = PrinterDirect.UsbPorts();
                for (int i = 0; i < ports.Count; i++) {
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"port\":").Append(JsonQuote(ports[i].Name));
                    sb.Append(",\"desc\":").Append(JsonQuote(ports[i].Desc));
                    sb.Append(",\"printers\":[");
                    for (int k = 0; k < ports[i].Printers.Count; k++) {
                        if (k > 0) sb.Append(',');
                        sb.Append(JsonQuote(ports[i].Printers[k]));
                    }
                    sb.Append("]}");
                }
            } catch { }
            sb.Append("],\"com\":[");
            string[] coms = PrinterDirect.ComPorts();
            for (int i = 0; i < coms.Length; i++) { if (i > 0) sb.Append(','); sb.Append(JsonQuote(coms[i])); }
            sb.Append(']');
            // The three status strings are read under the same lock that DirectMark writes them
            // with, so the UI gets one consistent snapshot.
            lock (_directStateLock) {
                sb.Append(",\"lastErr\":").Append(JsonQuote(_directLastErr));
                sb.Append(",\"lastErrAt\":").Append(JsonQuote(_directLastErrAt));
                sb.Append(",\"lastOkAt\":").Append(JsonQuote(_directLastOkAt));
            }
            sb.Append('}');
            return sb.ToString();
        }
        /// <summary>
        /// An empty or null err counts as success and moves only lastOkAt. A failure sets lastErr
        /// and lastErrAt but keeps the last success time, so the UI can compare the two timestamps.
        /// Times are local clock strings.
        /// </summary>
        static void DirectMark(string err) {
            string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            lock (_directStateLock) {
                if (string.IsNullOrEmpty(err)) _directLastOkAt = at; else { _directLastErr = err; _directLastErrAt = at; }
            }
            try { BootLog.Mark("print direct " + (string.IsNullOrEmpty(err) ? "ok" : "fail " + err)); } catch { }
        }
        // 后台打开/写入，最多等 8 秒。
        static string RunDirect(PrinterDirect.Target t, DirectBuild build, string docName) {
            // Missing returns a non-empty reason when the target is not fully configured. That
            // reason is returned as the error code before any thread starts.
            string miss = t.Missing();
            if (miss.Length > 0) return "{\"ok\":false,\"error\":\"" + miss + "\",\"direct\":true}";
            // Every connection kind other than tcp and com goes through a named Windows queue,
            // t.Queue. Only those kinds can be checked for offline state and watched in the
            // spooler.
            bool viaQueue = t.Conn != "tcp" && t.Conn != "com";
            // 监控本来按打印机队列统计，USB/网口直灌不经过队列；
            // 队列类直连仍纳入离线状态挡板，TCP/COM 直连保留异步速成。
            string pt = _pt ?? "";
            // 状态标记必须登记在【提交者线程】上。直连是异步的，提交者立刻返回；
            // 若把标记推迟到队列线程里，前端收到响应时标记还在别的线程的 ThreadStatic。
            if (viaQueue) {
                // When the queue reports a blocking condition, the caller's token is marked failed
                // and nothing is sent.
                string offline = PrinterGuard.Check(t.Queue);
                if (offline.Length > 0) PrinterGuard.MarkFailed(pt, offline);
                if (offline.Length > 0)
                    return "{\"ok\":false,\"direct\":true,\"error\":" + JsonQuote(offline) +
                        ",\"printer\":" + JsonQuote(t.Describe()) + "}";
            }
            // Only queue targets get a watch id. It reuses the caller's token when PrinterGuard
            // accepts it as a watch id.
            string watchId = viaQueue ? TakeWatchId(pt) : "";
            string docPre = docName ?? "";
            string err = null;
            // The worker signals this event after it has recorded its outcome. The caller waits on
            // it below.
            ManualResetEvent done = new ManualResetEvent(false);
            new System.Threading.Thread(delegate () {
                try {
                    // 全局锁：POS 与标签机共用一个进程，直连打印机在同一时刻只能被一个作业原子占用
                    lock (_directLock) {
                        // Building happens inside the lock. Two jobs therefore never interleave
                        // their encoding and sending on the shared direct printer.
                        byte[] data = build();
                        // 发送【之前】截取队列里已有的作业编号（它们都不属于本次作业）
                        HashSet<int> viaBefore = viaQueue ? PrinterGuard.OurJobIds(t.Queue) : null;
                        DateTime sent = DateTime.UtcNow;
                        PrinterDirect.Send(t, data, docName);
                        if (viaQueue) PrinterGuard.Watch(watchId, t.Queue, viaBefore, sent, docPre);
                    }
                    err = "";
                } catch (Exception x) { err = x.Message ?? "error"; }
                // The mark is made on the worker thread, so it records the real outcome even after
                // the caller has stopped waiting and returned pending.
                DirectMark(err);
                // TCP/COM 直连没有 Windows 后台队列，状态隧道必须由最终写入结果直接翻转。
                if (!viaQueue && pt.Length > 0) {
                    if (string.IsNullOrEmpty(err)) PrinterGuard.MarkOk(pt);
                    else PrinterGuard.MarkFailed(pt, err);
                }
                // The worker sets the event even when the caller has timed out. Set and Close are
                // each wrapped in their own try.
                try { done.Set(); } catch { }
            }) { IsBackground = true, Name = "TORRELOR-PrintDirect" }.Start();
            // 最多等 8 秒。快则保留原来的同步结果；慢则放后台继续，失败只记入诊断状态。
            bool finished = done.WaitOne(8000);
            // 队列直连返回监控编号，前端「查看状态」能跟到这笔真实作业
            string watchField = watchId.Length > 0 ? ",\"watch\":" + JsonQuote(watchId) : "";
            // On timeout the reply is ok with pending set. The final outcome then reaches only
            // DirectMark's state and, for TCP or COM with a token, the PrinterGuard mark. The
            // event is not closed here because the worker still signals it.
            if (!finished)
                return "{\"ok\":true,\"direct\":true,\"pending\":true,\"printer\":" + JsonQuote(t.Describe()) + watchField + "}";
            // Closing is done only on the finished path, after the worker has already set the
            // event.
            try { done.Close(); } catch { }
            if (!string.IsNullOrEmpty(err))
                return "{\"ok\":false,\"direct\":true,\"error\":" + JsonQuote(err) + ",\"printer\":" + JsonQuote(t.Describe()) + "}";
            return "{\"ok\":true,\"direct\":true,\"printer\":" + JsonQuote(t.Describe()) + watchField + "}";
        }
        /// <summary>
        /// A tWidth of "58" gives 384 dots. Any other value, including empty or "80", gives 576.
        /// </summary>
        static int TicketDots(DirectPrintCfg c) { return c["tWidth"] == "58" ? 384 : 576; }
        /// <summary>
        /// The three-argument form prints as a ticket. Its isLabel of false makes the final
        /// EscPosRaster flag true.
        /// </summary>
        static string DirectTicketJson(DirectPrintCfg c, string text, string imageB64) { return DirectTicketJson(c, text, imageB64, false); }
        static string DirectTicketJson(DirectPrintCfg c, string text, string imageB64, bool isLabel) {
            PrinterDirect.Target t = c.TargetOf("t");
            // Settings are read on the caller's thread before the worker starts. Cutting is on
            // unless tCut is exactly "0". An unparsable tFeed leaves feedMm at 0.
            int dots = TicketDots(c); bool cut = c["tCut"] != "0";
            int feedMm = 0; int.TryParse(c["tFeed"], out feedMm);
            string pImg = imageB64, pText = text;
            return RunDirect(t, delegate () {
                List<Image> pages = new List<Image>();
                try {
                    // An image takes priority over text. With neither, a one-line placeholder is
                    // rendered at the ticket's dot width. A decoded list with no pages throws
                    // "empty", and RunDirect returns that as the error.
                    if (!string.IsNullOrEmpty(pImg)) pages = PrinterDirect.DecodeImages(pImg);
                    else { pages.Add(PrinterDirect.TextImage(string.IsNullOrEmpty(pText) ? "SYRALOR\n" : pText, dots)); }
                    if (pages.Count == 0) throw new InvalidOperationException("empty");
                    // The last argument is true for tickets and false for label images that fell
                    // back to the ticket printer.
                    return PrinterDirect.EscPosRaster(pages, dots, cut, feedMm, !isLabel);
                } finally { for (int i = 0; i < pages.Count; i++) { try { pages[i].Dispose(); } catch { } } }
            }, "SYRALOR ticket");
        }
        static string DirectLabelJson(DirectPrintCfg c, string imageB64) {
            PrinterDirect.Target t = c.TargetOf("l");
            // Any lDpi other than "300" prints at 203 dpi. lGap is parsed with the invariant
            // culture, so "2.5" reads the same under any system locale.
            int dpi = c["lDpi"] == "300" ? 300 : 203;
            double gap = 2; double.TryParse(c["lGap"], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out gap);
            // Inversion is on only for "1". Direction is on unless lDir is "0".
            bool inv = c["lInvert"] == "1", dir1 = c["lDir"] != "0";
            string pImg = imageB64;
            // A label with no image is rejected at once, before any target check or worker thread.
            if (string.IsNullOrEmpty(pImg)) return "{\"ok\":false,\"error\":\"empty\",\"direct\":true}";
            return RunDirect(t, delegate () {
                List<Image> pages = PrinterDirect.DecodeImages(pImg);
                try {
                    if (pages.Count == 0) throw new InvalidOperationException("empty");
                    // Each page is encoded as its own TSPL job, and the results are concatenated
                    // so that a multi-page label goes out in one Send.
                    MemoryStream ms = new MemoryStream();
                    for (int i = 0; i < pages.Count; i++) {
                        byte[] one = PrinterDirect.TsplLabel(pages[i], dpi, gap, inv, dir1);
                        ms.Write(one, 0, one.Length);
                    }
                    return ms.ToArray();
                } finally { for (int i = 0; i < pages.Count; i++) { try { pages[i].Dispose(); } catch { } } }
            }, "SYRALOR label");
        }
        public string ListJson() {
            // When nothing is paired, the first plausible receipt printer is paired and saved, so
            // merely listing printers can write printer.json.
            string paired = GetPaired();
            string defName = "";
            try { defName = new PrinterSettings().PrinterName ?? ""; } catch { }
            List<string> names = new List<string>();
            try { foreach (string n in PrinterSettings.InstalledPrinters) { if (!string.IsNullOrEmpty(n)) names.Add(n); } }
            catch { }
            if (string.IsNullOrEmpty(paired)) {
                string guess = GuessTmT70(names, defName);
                if (!string.IsNullOrEmpty(guess)) {
                    SetPaired(guess);
                    paired = guess;
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"paired\":").Append(JsonQuote(paired));
            sb.Append(",\"defaultName\":").Append(JsonQuote(defName));
            sb.Append(",\"printers\":[");
            bool f = true;
            for (int i = 0; i < names.Count; i++) {
                if (!f) sb.Append(',');
                f = false;
                string name = names[i];
                sb.Append("{\"name\":").Append(JsonQuote(name));
                // Names are matched to the default case-insensitively, the same way PrinterExists
                // matches them.
                sb.Append(",\"isDefault\":").Append(string.Equals(name, defName, StringComparison.OrdinalIgnoreCase) ? "true" : "false");
                sb.Append(",\"kind\":").Append(JsonQuote(KindOf(name)));
                string port = PortOf(name);
                sb.Append(",\"port\":").Append(JsonQuote(port));
                sb.Append(",\"conn\":").Append(JsonQuote(ConnOf(name, port)));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }
        // 打印机端口名（注册表 Printers\名称 的 Port 值）。网络/共享打印机为空。
        internal static string PortOf(string name) {
            // Names beginning with two backslashes are shared-printer paths and have no local
            // registry entry here. They return an empty port.
            if (string.IsNullOrEmpty(name) || name.StartsWith("\\\\")) return "";
            try {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + name)) {
                    // A missing key, or one with no Port value, gives an empty string instead of
                    // an exception.
                    object v = k == null ? null : k.GetValue("Port");
                    return v == null ? "" : v.ToString().Trim();
                }
            } catch { return ""; }
        }
        // 端口归类：判断安装的是 USB 还是蓝牙打印机的依据。
        internal static string ConnOf(string name, string port) {
            // Order matters here. Share paths are caught first, and virtual printers, found by
            // name or by a prompt, file or null port, are caught before the empty-port test. For
            // example, a printer named "Save as PDF" on port "PORTPROMPT:" is "pdf", "USB001" is
            // "usb", and a port starting with four dot-separated groups of one to three digits is
            // "net".
            string u = (name ?? "").ToUpperInvariant(), p = (port ?? "").ToUpperInvariant();
            if (u.StartsWith("\\\\")) return "net";
            if (u.IndexOf("PDF") >= 0 || u.IndexOf("XPS") >= 0 || u.IndexOf("ONENOTE") >= 0
                || p.StartsWith("PORTPROMPT") || p.StartsWith("FILE:") || p.StartsWith("NUL")) return "pdf";
            if (p.Length == 0) return "other";
            if (p.StartsWith("USB") || p.StartsWith("DOT4") || p.StartsWith("ESDPRT")) return "usb";
            if (p.IndexOf("BTH") >= 0 || p.IndexOf("BLUETOOTH") >= 0) return "bt";
            if (p.StartsWith("IP_") || p.StartsWith("WSD") || p.StartsWith("TCP") || p.StartsWith("HTTP")
                || p.StartsWith("\\\\") || Regex.IsMatch(p, @"^\d{1,3}(\.\d{1,3}){3}")) return "net";
            return "other";
        }
        public string PairJson(string name) {
            // The name is trimmed and must belong to an installed printer before it is saved as
            // the pairing.
            name = (name ?? "").Trim();
            if (name.Length == 0) return "{\"ok\":false,\"error\":\"empty\"}";
            if (!PrinterExists(name)) return "{\"ok\":false,\"error\":\"not found\"}";
            SetPaired(name);
            return "{\"ok\":true,\"paired\":" + JsonQuote(name) + "}";
        }
        public string KickDrawerJson(string printer) {
            // Repeat pulses within 1400 ms are answered as ok with dedup set and are not sent. For
            // example, a kick at tick 10000 followed by one at 11000 is deduplicated, while one at
            // 11500 is sent. A zero last tick, or a negative difference, never counts as a repeat.
            if (TestMode.On) return "{\"ok\":false,\"error\":\"test_mode\"}";
            DirectPrintCfg cfg = DirectCfg();
            if (cfg.TicketDirect) { // 小票 USB/串口/网口：钱箱脉冲走当前直连通道
                int nowMs = Environment.TickCount;
                int diffMs = nowMs - _lastKickTick;
                if (_lastKickTick != 0 && diffMs >= 0 && diffMs < 1400) return "{\"ok\":true,\"direct\":true,\"dedup\":true}";
                // On the direct path the tick is stored before sending, so even a failed direct
                // kick blocks repeats for the next 1.4 s.
                _lastKickTick = nowMs;
                return RunDirect(cfg.TargetOf("t"), delegate () { return PrinterDirect.EscPosDrawer(); }, "TORRELOR DRAWER");
            }
            // 钱箱 RAW 脉冲「指名送到已装的打印机」：前端选了哪台就用哪台，服务端不替它换。
            // 空白或不存在时取绑定 → 系统默认。
            printer = (printer ?? "").Trim();
            // The chosen printer is the caller's choice first, then the paired printer, then the
            // system default.
            if (printer.Length == 0) printer = GetPaired();
            if (printer.Length == 0) {
                try { printer = new PrinterSettings().PrinterName ?? ""; } catch { }
            }
            if (printer.Length == 0) return "{\"ok\":false,\"error\":\"no printer\"}";
            if (!PrinterExists(printer)) return "{\"ok\":false,\"error\":\"not found\"}";
            int nowMs2 = Environment.TickCount;
            int diffMs2 = nowMs2 - _lastKickTick;
            if (_lastKickTick != 0 && diffMs2 >= 0 && diffMs2 < 1400) return "{\"ok\":true,\"printer\":" + JsonQuote(printer) + ",\"dedup\":true}";
            // 【掉线挡板】RAW 直发一样是写打印机：离线 / 缺纸 / 盖子开着的
            // 打印机，Win32 WritePrinter 照样「成功」，钱箱弹不出来。
            string dwGuard = PrinterGuard.Check(printer);
            // A blocked printer returns an error without storing the tick, so a retry after the
            // condition clears is not deduplicated.
            if (dwGuard.Length > 0) return "{\"ok\":false,\"error\":" + JsonQuote(dwGuard) + ",\"printer\":" + JsonQuote(printer) + "}";
            _lastKickTick = nowMs2;
            try {
                // 截取发送【之前】队列里已有的作业编号，钱箱 RAW 直写也登记监控。
                HashSet<int> viaDrv = null;
                try { viaDrv = PrinterGuard.OurJobIds(printer); } catch { viaDrv = null; }
                DateTime drvSent = DateTime.UtcNow;
                // The pulse is written on the request thread, unlike print jobs, and a fresh watch
                // id is always made for it rather than reusing a token.
                KickDrawer(printer);
                string watchId = PrinterGuard.NewWatchId();
                try { PrinterGuard.Watch(watchId, printer, viaDrv, drvSent, "TORRELOR DRAWER"); } catch { }
                return "{\"ok\":true,\"printer\":" + JsonQuote(printer) + ",\"watch\":" + JsonQuote(watchId) + "}";
            }
            catch (Exception x) { return "{\"ok\":false,\"error\":" + JsonQuote(x.Message) + "}"; }
        }
        // 打印状态监控编号：沿用客户端传来的合法编号，否则新建一个。
        static string TakeWatchId(string pt) {
            // A token that PrinterGuard accepts as a watch id becomes the job's watch id, so the
            // client can poll with the id it already holds.
            return !string.IsNullOrEmpty(pt) && PrinterGuard.IsWatchId(pt) ? pt : PrinterGuard.NewWatchId();
        }
        public string PrintJson(string printer, string text, string imageB64, string paper, string token) {
            if (TestMode.On) return "{\"ok\":false,\"error\":\"test_mode\"}";
            // The token applies for the whole call. Any reply containing "ok":false marks it
            // failed, with the reply's error field as the reason. The finally block clears it so a
            // reused thread does not carry it into the next request.
            _pt = (token ?? "").Trim();
            try {
                string rJson = PrintJson(printer, text, imageB64, paper);
                if (_pt.Length > 0 && rJson != null && rJson.IndexOf("\"ok\":false", StringComparison.Ordinal) >= 0)
                    PrinterGuard.MarkFailed(_pt, JsonStr(rJson, "error"));
                return rJson;
            }
            finally { _pt = ""; }
        }
        public string PrintJson(string printer, string text, string imageB64, string paper) {
            if (TestMode.On) return "{\"ok\":false,\"error\":\"test_mode\"}";
            printer = (printer ?? "").Trim();
            // Routing works as follows. A label goes to TSPL when label direct printing is set and
            // the label target is not the ticket printer; otherwise it becomes a ticket flagged as
            // a label image. With ticket direct printing on, everything except a real A4 job uses
            // ESC/POS. Everything else goes through the driver.
            paper = (paper ?? "").Trim().ToLowerInvariant();
            DirectPrintCfg cfg = DirectCfg();
            bool labelImg = false;
            if (paper == "label") {
                // 标签机有 TSPL 直连且目标不是小票机 → 送标签机；否则老老实实走打印系统（A4 分页兜底）
                if (cfg.LabelTspl && !PrinterLabelRoute.LabelIsTicketPrinter(cfg, printer, GetPaired()))
                    return DirectLabelJson(cfg, imageB64);
                paper = "ticket";
                labelImg = true;
            }
            if (cfg.TicketDirect) { // A4 仍走驱动，其余小票/标签小图走 ESC/POS 直连
                bool isA4 = false;
                if (paper == "a4") {
                    // A4 stays on the driver only if the resolved printer is installed and is not
                    // the direct ticket queue itself. For example, with tConn "queue" and tQueue
                    // "POS80", an A4 request to "pos80" goes direct.
                    string chk = printer.Length > 0 ? printer : GetPaired();
                    if (chk.Length == 0) { try { chk = new PrinterSettings().PrinterName ?? ""; } catch { } }
                    // 目标就是直连小票队列本身时，A4 也回到直连
                    isA4 = chk.Length > 0 && PrinterExists(chk)
                        && !(cfg["tConn"] == "queue" && string.Equals(chk, cfg["tQueue"], StringComparison.OrdinalIgnoreCase));
                }
                if (!isA4) return DirectTicketJson(cfg, text, imageB64, labelImg);
            }
            if (printer.Length == 0) printer = GetPaired();
            if (printer.Length == 0) { try { printer = new PrinterSettings().PrinterName ?? ""; } catch { } }
            if (printer.Length == 0) return "{\"ok\":false,\"error\":\"no printer\"}";
            if (!PrinterExists(printer)) return "{\"ok\":false,\"error\":\"not found\"}";
            string guard = PrinterGuard.Check(printer);
            // When called without a token, _pt is empty here.
            if (guard.Length > 0) PrinterGuard.MarkFailed(_pt, guard);
            if (guard.Length > 0) return "{\"ok\":false,\"error\":" + JsonQuote(guard) + ",\"printer\":" + JsonQuote(printer) + "}";
            // 每个打印作业都带一个监控编号，页面靠它轮询作业状态
            string watchId = TakeWatchId(_pt);
            bool a4 = paper == "a4";
            // Empty text is replaced by a placeholder line so the driver job is never blank.
            if (string.IsNullOrEmpty(text)) text = "SYRALOR\n";
            string pName = printer, pText = text, pImg = imageB64;
            try {
                // The worker takes a job-id baseline, prints, and then registers the watch even if
                // printing threw, because the print exception is swallowed. Any failure after
                // submission is visible only through the watch.
                ThreadStart start = delegate () {
                    HashSet<int> viaBaseline = null; DateTime viaSent = DateTime.UtcNow;
                    try { viaBaseline = PrinterGuard.OurJobIds(pName); } catch { viaBaseline = null; }
                    try {
                        // A4 整页；小票/标签图片见 PrintImagePages
                        if (!string.IsNullOrEmpty(pImg)) PrintImage(pName, pImg, a4, !labelImg);
                        else PrintTicket(pName, pText, a4);
                    } catch { }
                    try { PrinterGuard.Watch(watchId, pName, viaBaseline, viaSent, "SYRALOR"); } catch { }
                };
                Thread th = new Thread(start);
                th.IsBackground = true;
                // The job runs on its own background STA thread, and the reply is sent right after
                // Start. An ok reply here means only that the job was started.
                th.SetApartmentState(ApartmentState.STA);
                th.Name = "TORRELOR-Print";
                th.Start();
                // The first driver print while nothing is paired makes that printer the pairing.
                if (GetPaired().Length == 0) SetPaired(printer);
                return "{\"ok\":true,\"printer\":" + JsonQuote(printer)
                    + ",\"watch\":" + JsonQuote(watchId) + "}";
            } catch (Exception x) { return "{\"ok\":false,\"error\":" + JsonQuote(x.Message) + "}"; }
        }
        /// <summary>
        /// An empty string means nothing blocks printing. Incomplete targets and TCP or COM targets
        /// never block, and any exception also yields an empty string.
        /// </summary>
        public string TicketBlockReason() {
            try {
                DirectPrintCfg cfg = DirectCfg();
                if (cfg.TicketDirect) {
                    // 串口/网口直连没有 Windows 后台队列，不走队列挡板
                    PrinterDirect.Target t = cfg.TargetOf("t");
                    if (t.Missing().Length > 0 || t.Conn == "tcp" || t.Conn == "com") return "";
                    return PrinterGuard.Check(t.Queue);
                }
                string printer = GetPaired();
                if (printer.Length == 0) { try { printer = new PrinterSettings().PrinterName ?? ""; } catch { } }
                if (printer.Length == 0 || !PrinterExists(printer)) return "";
                return PrinterGuard.Check(printer);
            }
            catch { return ""; }
        }
        // 标签专用挡板：目标是标签机（或标签兼任小票机）时只看标签这一路（USB 队列/网口）
        public string LabelBlockReason() {
            try {
                DirectPrintCfg cfg = DirectCfg();
                // The label's own channel is checked only when it prints TSPL to a printer other
                // than the ticket printer. In every other case the ticket check decides.
                if (cfg.LabelTspl && !PrinterLabelRoute.LabelIsTicketPrinter(cfg, "", GetPaired())) {
                    PrinterDirect.Target t = cfg.TargetOf("l");
                    if (t.Missing().Length > 0 || t.Conn == "tcp" || t.Conn == "com") return "";
                    return PrinterGuard.Check(t.Queue);
                }
            }
            catch { return ""; }
            return TicketBlockReason(); // 兜底
        }
        public string PrintWatchJson(string id) { return PrinterGuard.WatchJson(id); }
        public string GetPaired() {
            try {
                if (!File.Exists(_prefFile)) return "";
                // Only the "name" string is read back from the pairing file. A missing or
                // unreadable file means no pairing.
                return JsonStr(File.ReadAllText(_prefFile, Encoding.UTF8), "name");
            } catch { return ""; }
        }
        public bool HasPrinter() {
            DirectPrintCfg cfg = DirectCfg();
            // With ticket direct printing on, only the direct target's configuration matters.
            // Installed driver printers are not consulted.
            if (cfg.TicketDirect) return cfg.TargetOf("t").Missing().Length == 0;
            string name = GetPaired();
            if (name.Length == 0) { try { name = new PrinterSettings().PrinterName ?? ""; } catch { } }
            if (name.Length == 0) return false;
            return PrinterExists(name);
        }
        public void SetPaired(string name) {
            try {
                // The whole file is rewritten with the name and a local timestamp. Write failures
                // are silently ignored.
                string json = "{\"name\":" + JsonQuote(name) + ",\"at\":" + JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "}";
                File.WriteAllText(_prefFile, json, Encoding.UTF8);
            } catch { }
        }
        static string GuessTmT70(List<string> names, string def) {
            // The first installed name containing the first model pattern wins, then the first
            // containing the second pattern. Only after those is the default printer accepted, if
            // its kind is one of the three receipt kinds; otherwise the result is empty.
            for (int i = 0; i < names.Count; i++) if (names[i].IndexOf("TM-T70", StringComparison.OrdinalIgnoreCase) >= 0) return names[i];
            for (int i = 0; i < names.Count; i++) if (names[i].IndexOf("EPSON TM", StringComparison.OrdinalIgnoreCase) >= 0) return names[i];
            if (!string.IsNullOrEmpty(def)) { string k = KindOf(def); if (k == "tm-t70" || k == "epson" || k == "pos80") return def; }
            return "";
        }
        static string KindOf(string name) {
            // The first matching rule wins, so the receipt patterns take precedence over the
            // virtual and A4 rules. Any name containing "A4", such as "Office A4 Laser", is "a4".
            // A name containing "THERMAL" is "pos80" even if it also contains "PDF".
            string u = name == null ? "" : name.ToUpperInvariant();
            if (u.IndexOf("TM-T") >= 0) return "tm-t70";
            if (u.IndexOf("EPSON TM") >= 0) return "epson";
            if (u.IndexOf("POS-80") >= 0 || u.IndexOf("POS80") >= 0 || u.IndexOf("80MM") >= 0 || u.IndexOf("THERMAL") >= 0 || u.IndexOf("RECEIPT") >= 0) return "pos80";
            if (u.IndexOf("PDF") >= 0 || u.IndexOf("XPS") >= 0 || u.IndexOf("FAX") >= 0 || u.IndexOf("ONENOTE") >= 0 || u.IndexOf("WPS") >= 0) return "virtual";
            if (u.IndexOf("LASER") >= 0 || u.IndexOf("INKJET") >= 0 || u.IndexOf("DESKJET") >= 0 || u.IndexOf("OFFICEJET") >= 0 || u.IndexOf("PIXMA") >= 0 || u.IndexOf("A4") >= 0
                || u.IndexOf("XEROX") >= 0 || u.IndexOf("KYOCERA") >= 0 || u.IndexOf("BROTHER") >= 0 || u.IndexOf("ECOTANK") >= 0
                || u.IndexOf("WORKFORCE") >= 0 || u.IndexOf("EXPRESSION") >= 0 || u.IndexOf("CANON") >= 0
                || u.IndexOf("HP ") >= 0 || (u.IndexOf("EPSON") >= 0 && u.IndexOf(" TM") < 0)) return "a4";
            return "other";
        }
        static bool PrinterExists(string name) {
            // The match is case-insensitive over the installed list. An enumeration failure is
            // reported as not installed.
            try { foreach (string n in PrinterSettings.InstalledPrinters) if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
            return false;
        }

        // 热敏小票：先把图按亮度阈值转成纯黑白，不交给驱动插值；尺寸原样保留。
        static Bitmap ToThermalMono(Image src) {
            int w = src.Width, h = src.Height;
            // Drawing onto a white ARGB canvas flattens transparency and palette formats into
            // plain 32-bit pixels before the threshold pass.
            Bitmap clear = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(clear)) {
                g.Clear(Color.White);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, w, h, GraphicsUnit.Pixel);
            }
            System.Drawing.Imaging.BitmapData data = clear.LockBits(new Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try {
                // The stride is taken as an absolute value in case rows are stored bottom-up. Each
                // pixel is four bytes in blue, green, red, alpha order.
                int len = Math.Abs(data.Stride) * h;
                byte[] buffer = new byte[len];
                Marshal.Copy(data.Scan0, buffer, 0, len);
                for (int i = 0; i + 2 < buffer.Length; i += 4) {
                    // The weights sum to 256, so shifting right by 8 gives a 0 to 255 luminance.
                    // For example, grey 128 gives 128 and turns black, while grey 200 gives 200
                    // and stays white.
                    int lum = (buffer[i] * 29 + buffer[i + 1] * 150 + buffer[i + 2] * 77) >> 8;
                    // Anything darker than 178 becomes black. Alpha is forced opaque, and
                    // transparent areas were drawn over white, so they stay white.
                    byte v = lum < 178 ? (byte)0 : (byte)255;
                    buffer[i] = v; buffer[i + 1] = v; buffer[i + 2] = v; buffer[i + 3] = 255;
                }
                Marshal.Copy(buffer, 0, data.Scan0, len);
            } finally { clear.UnlockBits(data); }
            // The caller owns the returned bitmap and must dispose it.
            return clear;
        }

        void PrintImage(string printer, string imageB64, bool a4, bool ticketFit) {
            // 多张图可用 | 拼成一个文档
            string[] parts = (imageB64 ?? "").Split('|');
            var images = new List<Image>();
            try {
                for (int i = 0; i < parts.Length; i++) {
                    string b64 = parts[i].Trim(); if (b64.Length == 0) continue;
                    int comma = b64.IndexOf("base64,"); if (comma >= 0) b64 = b64.Substring(comma + 7);
                    // Invalid base64 or image data throws here. The exception escapes to the print
                    // thread in PrintJson, which swallows it.
                    byte[] bytes = Convert.FromBase64String(b64);
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Image src = Image.FromStream(ms)) images.Add(a4 ? (Image)new Bitmap(src) : ToThermalMono(src));
                }
                // If every part was blank, nothing is sent to the printer at all.
                if (images.Count == 0) return;
                if (a4) PrinterA4Fit.Prepare(images); // A4 图先交给 PrinterA4Fit 预处理
                // 整个文档走一个 PrintDocument，PrintPage 逐个吐出所有图
                PrintImagePages(printer, images, a4, ticketFit);
            } finally { for (int i = 0; i < images.Count; i++) { try { images[i].Dispose(); } catch { } } }
        }

        /// <summary>打印机驱动实际的可用打印宽度（点）：按 TM-T70 条带纸量一次驱动的可印区，
        /// 量不到时退回名义 276；A4 类或无效打印机返回 0。</summary>
        internal static int DriverTicketW(string printer) {
            // The page is set to a 280-wide strip and the driver's visible width is measured. Only
            // readings above 50 and below 240 are trusted, and they are reduced by 4; anything
            // else keeps 276. For example, a reading of 210 gives 206, and 270 gives 276.
            if (string.IsNullOrEmpty(printer) || KindOf(printer) == "a4") return 0;
            try {
                PrinterSettings ps = new PrinterSettings();
                ps.PrinterName = printer;
                if (!ps.IsValid) return 0;
                PageSettings pg = new PageSettings(ps);
                pg.Margins = new Margins(2, 2, 2, 2);
                try { pg.PaperSize = new PaperSize("TM-T70", 280, 6000); } catch { }
                float w = 276f; // 驱动量不到时退回名义值
                using (Graphics g = ps.CreateMeasurementGraphics(pg)) {
                    float drv = g.VisibleClipBounds.Width;
                    if (drv > 50 && drv < 240) w = Math.Min(w, drv - 4);
                }
                return (int)Math.Round((double)w);
            } catch { return 0; }
        }

        void PrintImagePages(string printer, List<Image> pages, bool a4, bool ticketFit) {
            // a4Sheet also covers ticket images sent to an A4-kind printer, which get A4 paper but
            // are drawn narrow rather than fitted to the page.
            int pageAt = 0; bool a4Sheet = a4 || KindOf(printer) == "a4";
            PrintDocument doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printer;
            doc.PrintController = new StandardPrintController();
            doc.DocumentName = a4 ? "SYRALOR A4" : "SYRALOR ticket";
            if (a4Sheet) {
                doc.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
                try { doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169); } catch { }
            } else {
                // 热敏条带纸：2/2 页边，宽度在打印时按驱动实际印刷区收窄（见 DriverTicketW）。
                doc.DefaultPageSettings.Margins = new Margins(2, 2, 2, 2);
                try { doc.DefaultPageSettings.PaperSize = new PaperSize("TM-T70", 280, 6000); } catch { }
            }
            doc.PrintPage += delegate (object sender, PrintPageEventArgs e) {
                // A4 用高质量绘制；小票/标签是 1bpp 位图，用最近邻避免被半色调成斑点。
                if (a4) {
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                } else {
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    e.Graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                }
                // pageAt persists across PrintPage calls and selects the next image. The index is
                // clamped to the last image, and HasMorePages stays true until every image has
                // been drawn.
                Image img = pages[pageAt < pages.Count ? pageAt : pages.Count - 1];
                pageAt++;
                e.HasMorePages = pageAt < pages.Count;
                if (a4) { PrinterA4Fit.Draw(e, img); return; }
                Rectangle b = e.MarginBounds;
                float thermalW = b.Width;
                // On an A4 sheet a ticket image is limited to 80 mm, converted at the device's
                // horizontal DPI.
                if (a4Sheet) thermalW = Math.Min(thermalW, e.Graphics.DpiX * 80f / 25.4f);
                // 按驱动实际印刷区收窄宽度（见 DriverTicketW），高度按同一比例缩放。
                if (ticketFit && !a4Sheet) {
                    float drvW = 0f;
                    try { drvW = e.Graphics.VisibleClipBounds.Width; } catch { drvW = 0f; }
                    // The width is narrowed to the driver's visible area when that reading is
                    // plausible. For example, a reading of 200 with a left margin of 2 allows 196.
                    if (drvW > 50 && drvW < 240) thermalW = Math.Min(thermalW, drvW - b.Left - 2f);
                }
                // Width and height share one scale factor, which keeps the aspect ratio. For
                // example, a 576×800 image at width 196 scales by about 0.340 and is drawn at
                // 196×272.
                float s = thermalW / img.Width;
                int tw = Math.Max(1, (int)Math.Round(img.Width * s));
                int th = Math.Max(1, (int)Math.Round(img.Height * s));
                e.Graphics.DrawImage(img, new Rectangle(b.Left, b.Top, tw, th),
                    0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
            };
            doc.Print();
        }

        void PrintTicket(string printer, string text, bool a4) {
            int idx = 0;
            // All line endings are normalized to a single newline. idx lives outside the handler,
            // so each A4 page resumes at the line where the previous page stopped.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            PrintDocument doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printer;
            doc.PrintController = new StandardPrintController();
            doc.DocumentName = "SYRALOR";
            if (a4) {
                doc.DefaultPageSettings.Margins = new Margins(50, 50, 40, 40);
                try { doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169); } catch { }
            } else {
                doc.DefaultPageSettings.Margins = new Margins(12, 12, 8, 8);
                try { PaperSize ts = new PaperSize("TM-T70", 280, 6000); doc.DefaultPageSettings.PaperSize = ts; doc.PrinterSettings.DefaultPageSettings.PaperSize = ts; } catch { }
            }
            doc.PrintPage += delegate (object sender, PrintPageEventArgs e) {
                Font body = new Font("Arial", a4 ? 11f : 10f, FontStyle.Regular);
                Font head = new Font("Arial", a4 ? 14f : 12.5f, FontStyle.Bold);
                float y = e.MarginBounds.Top, bot = e.MarginBounds.Bottom, w = e.MarginBounds.Width;
                while (idx < lines.Length) {
                    string ln = lines[idx];
                    // Bold applies to the first line, to any line containing TOTAL, and to
                    // separator lines starting with four equals signs or four dashes.
                    bool bold = idx == 0 || ln.IndexOf("TOTAL", StringComparison.OrdinalIgnoreCase) >= 0 || ln.StartsWith("====") || ln.StartsWith("----");
                    Font f = bold ? head : body;
                    float h = f.GetHeight(e.Graphics) + 1;
                    // Only A4 breaks pages. Ticket text runs as one long page. The idx > 0 test
                    // lets the very first line print even when it does not fit.
                    if (a4 && y + h > bot && idx > 0) { e.HasMorePages = true; return; } // A4 无分纸孔，按行分页
                    // The layout box is twice the line height, so an overlong line can wrap into
                    // the space of the next one.
                    e.Graphics.DrawString(ln, f, Brushes.Black, new RectangleF(e.MarginBounds.Left, y, w, h * 2));
                    y += h; idx++;
                }
                e.HasMorePages = false;
                body.Dispose(); head.Dispose();
            };
            doc.Print();
        }

        void KickDrawer(string printer) {
            // ESC p 0 脉冲 - 经典打印机钱箱指令
            byte[] cmd = new byte[] { 0x1B, 0x70, 0x00, 0x32, 0x96 }; // 导通 50×2ms，断开 150×2ms
            // The command goes through the raw spooler path, bypassing the driver's rendering.
            RawBytes(printer, cmd, "TORRELOR DRAWER");
        }

        static void RawBytes(string printer, byte[] data, string docName) {
            // If the printer cannot be opened, or a document cannot be started, the method returns
            // silently. The nested finally blocks then end the page, document and handle in
            // reverse order.
            IntPtr h; if (!OpenPrinter(printer, out h, IntPtr.Zero) || h == IntPtr.Zero) return;
            try {
                DOCINFOA di = new DOCINFOA(); di.pDocName = string.IsNullOrEmpty(docName) ? "TORRELOR RAW" : docName; di.pDataType = "RAW";
                if (!StartDocPrinter(h, 1, di)) return;
                try { StartPagePrinter(h);
                    IntPtr p = Marshal.AllocHGlobal(data.Length);
                    try { Marshal.Copy(data, 0, p, data.Length); int written; WritePrinter(h, p, data.Length, out written); }
                    finally { Marshal.FreeHGlobal(p); }
                    EndPagePrinter(h);
                } finally { EndDocPrinter(h); }
            } finally { ClosePrinter(h); }
        }

        /// <summary>
        /// These are the winspool entry points for raw spooling. StartDocPrinter takes the ANSI
        /// level-1 document structure defined below.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)] static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)] static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOA di);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Field order must stay name, output file, data type to match the level-1 document layout.
        /// pOutputFile left null means no redirection to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        class DOCINFOA {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        public static string JsonStr(string json, string key) {
            if (json == null || key == null) return "";
            string p = "\"" + key + "\"";
            int i = json.IndexOf(p, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i = json.IndexOf(':', i);
            if (i < 0) return "";
            while (i + 1 < json.Length && json[i + 1] == ' ') i++;
            if (i + 1 >= json.Length || json[i + 1] != '"') return "";
            i += 2;
            StringBuilder sb = new StringBuilder();
            while (i < json.Length) {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length) {
                    char n = json[i + 1]; i++;
                    if (n == 'n') sb.Append('\n'); else if (n == 'r') sb.Append('\r'); else if (n == 't') sb.Append('\t'); else if (n == '"') sb.Append('"'); else if (n == '\\') sb.Append('\\'); else sb.Append(n);
                } else if (c == '"') break;
                else sb.Append(c);
                i++;
            }
            return sb.ToString();
        }
        public static string JsonQuote(string s) {
            // Null becomes an empty JSON string. Only backslash, quote, newline, carriage return
            // and tab are escaped; every other character is copied as it is.
            if (s == null) return "\"\"";
            StringBuilder sb = new StringBuilder("\"");
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c == '\\' || c == '"') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n"); else if (c == '\r') sb.Append("\\r"); else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// The lock serializes all direct jobs in the process. The state lock guards the three
        /// last-status strings below.
        /// </summary>
        static readonly object _directLock = new object();
        static readonly object _directStateLock = new object();
        static string _directLastErr = "", _directLastErrAt = "", _directLastOkAt = "";
        // 标签纸尺寸只存在直连配置里（唯一来源）
        static readonly string[] LabelPaperKeys = new string[] { "lHeight", "lOffY", "lLayout", "lArrow" };

        // 钱箱去重（1.4 秒）用的上次脉冲时刻（Environment.TickCount）
        static int _lastKickTick;

        /// <summary>
        /// The four label paper values are returned as strings, exactly as stored in the direct
        /// config.
        /// </summary>
        public string LabelPaperJson() {
            DirectPrintCfg cfg = DirectCfg();
            StringBuilder sb = new StringBuilder("{\"ok\":true");
            sb.Append(",\"h\":").Append(JsonQuote(cfg["lHeight"]));
            sb.Append(",\"offY\":").Append(JsonQuote(cfg["lOffY"]));
            sb.Append(",\"layout\":").Append(JsonQuote(cfg["lLayout"]));
            sb.Append(",\"arrow\":").Append(JsonQuote(cfg["lArrow"]));
            return sb.Append('}').ToString();
        }
        // 前端只传宿主要保存的纸张键；同步写入直连配置（唯一来源）
        public string SaveLabelPaperJson(string body) {
            // Only whitelisted keys whose quoted name appears literally in the body are copied,
            // and each is trimmed. For example, {"lHeight":"40","foo":"x"} applies just
            // {"lHeight":"40"}. A key whose value is not a string is saved as empty.
            try {
                body = body ?? "";
                StringBuilder sb = new StringBuilder("{");
                for (int i = 0; i < LabelPaperKeys.Length; i++) {
                    string id = LabelPaperKeys[i];
                    if (body.IndexOf("\"" + id + "\"", StringComparison.Ordinal) < 0) continue;
                    string val = JsonStr(body, id).Trim();
                    if (sb.Length > 1) sb.Append(',');
                    sb.Append('"').Append(id).Append("\":").Append(JsonQuote(val));
                }
                sb.Append('}');
                DirectPrintCfg direct = DirectCfg();
                direct.Apply(sb.ToString(), true); // 只改传入键，其它配置一律不动
                direct.Save(_directFile);
                return LabelPaperJson();
            } catch (Exception ex) { return "{\"ok\":false,\"error\":\"save_failed\",\"detail\":" + JsonQuote(ex.Message) + "}"; }
        }
    }
}
