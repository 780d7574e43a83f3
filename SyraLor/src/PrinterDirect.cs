using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SyraLor {
    /// <summary>
    /// Direct printing without the printer driver's rendering: tickets as ESC/POS raster, labels
    /// as TSPL and the drawer pulse, all as raw bytes. They go to a Windows queue with the RAW
    /// data type (a USB printer needs a queue on its USB port, see AutoAddUsbJson), to a TCP
    /// port (9100) or to a serial port. Send throws on any failure; callers turn the message
    /// into their "error".
    /// </summary>
    public static class PrinterDirect {
        /// <summary>Where the bytes go: Conn "queue" (Windows queue name), "tcp" (Ip:Port) or "com" (Com at Baud).</summary>
        public sealed class Target {
            public string Conn = "queue";
            public string Queue = "";
            public string Ip = "";
            public int Port = 9100;
            public string Com = "";
            public int Baud = 9600;

            /// <summary>Empty when the target is complete, else the error code of what is missing.</summary>
            public string Missing() {
                if (Conn == "tcp") {
                    if ((Ip ?? "").Trim().Length == 0) return "no_ip";
                    return Port > 0 && Port < 65536 ? "" : "no_port";
                }
                if (Conn == "com") return (Com ?? "").Trim().Length == 0 ? "no_com" : "";
                return (Queue ?? "").Trim().Length == 0 ? "no_queue" : "";
            }

            /// <summary>Short text for the "printer" field of the replies.</summary>
            public string Describe() {
                if (Conn == "tcp") return (Ip ?? "").Trim() + ":" + Port.ToString(CultureInfo.InvariantCulture);
                if (Conn == "com") return (Com ?? "").Trim() + " " + Baud.ToString(CultureInfo.InvariantCulture);
                return (Queue ?? "").Trim();
            }
        }

        /// <summary>A USB printer port of the spooler and the queues installed on it.</summary>
        public sealed class UsbPort {
            public string Name = "";
            public string Desc = "";
            public List<string> Printers = new List<string>();
        }

        // ---- enumeration ----

        public static List<string> InstalledPrinters() {
            List<string> names = new List<string>();
            try { foreach (string n in PrinterSettings.InstalledPrinters) if (!string.IsNullOrEmpty(n)) names.Add(n); }
            catch { }
            return names;
        }

        public static string[] ComPorts() {
            try { string[] p = SerialPort.GetPortNames(); Array.Sort(p, StringComparer.OrdinalIgnoreCase); return p; }
            catch { return new string[0]; }
        }

        /// <summary>USB ports known to the spooler (USB001, …), each with the queues that print to it.</summary>
        public static List<UsbPort> UsbPorts() {
            List<UsbPort> res = new List<UsbPort>();
            int needed, returned;
            EnumPorts(null, 2, IntPtr.Zero, 0, out needed, out returned);
            if (needed <= 0) return res;
            IntPtr buf = Marshal.AllocHGlobal(needed);
            try {
                if (!EnumPorts(null, 2, buf, needed, out needed, out returned)) throw new Win32Exception(Marshal.GetLastWin32Error());
                int size = Marshal.SizeOf(typeof(PORT_INFO_2));
                for (int i = 0; i < returned; i++) {
                    PORT_INFO_2 pi = (PORT_INFO_2)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * size), typeof(PORT_INFO_2));
                    string name = (pi.pPortName ?? "").Trim();
                    if (!name.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) continue;
                    UsbPort u = new UsbPort();
                    u.Name = name;
                    u.Desc = (pi.pDescription ?? "").Trim();
                    res.Add(u);
                }
            } finally { Marshal.FreeHGlobal(buf); }
            if (res.Count == 0) return res;
            foreach (string q in InstalledPrinters()) {
                // A queue may print to several ports ("USB001,USB002").
                foreach (string port in PrinterBridge.PortOf(q).Split(',')) {
                    foreach (UsbPort u in res)
                        if (string.Equals(u.Name, port.Trim(), StringComparison.OrdinalIgnoreCase)) u.Printers.Add(q);
                }
            }
            res.Sort(delegate (UsbPort a, UsbPort b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            return res;
        }

        /// <summary>
        /// Gives a USB printer a queue the direct path can write to: the port named by prefer (or
        /// holding the queue named by prefer), else the first USB port with no queue. A port that
        /// already has one answers with it. A new queue uses the inbox "Generic / Text Only" driver,
        /// which passes RAW bytes untouched; adding a printer needs administrator rights, so
        /// Windows asks for elevation.
        /// </summary>
        public static string AutoAddUsbJson(string prefer) {
            if (TestMode.On) return "{\"ok\":false,\"error\":\"test_mode\"}";
            List<UsbPort> ports;
            try { ports = UsbPorts(); }
            catch (Exception x) { return "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(x.Message) + "}"; }
            if (ports.Count == 0) return "{\"ok\":false,\"error\":\"no_usb\"}";
            prefer = (prefer ?? "").Trim();
            UsbPort pick = null;
            if (prefer.Length > 0) {
                foreach (UsbPort u in ports) if (string.Equals(u.Name, prefer, StringComparison.OrdinalIgnoreCase)) { pick = u; break; }
                if (pick == null)
                    foreach (UsbPort u in ports)
                        foreach (string q in u.Printers) if (string.Equals(q, prefer, StringComparison.OrdinalIgnoreCase)) pick = u;
            }
            if (pick == null) foreach (UsbPort u in ports) if (u.Printers.Count == 0) { pick = u; break; }
            if (pick == null) pick = ports[0];
            if (pick.Printers.Count > 0)
                return "{\"ok\":true,\"added\":false,\"queue\":" + PrinterBridge.JsonQuote(pick.Printers[0]) + ",\"port\":" + PrinterBridge.JsonQuote(pick.Name) + "}";
            string name = "SYRALOR " + pick.Name;
            string inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "inf", "ntprint.inf");
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "rundll32.exe";
                psi.Arguments = "printui.dll,PrintUIEntry /if /b \"" + name + "\" /f \"" + inf + "\" /r \"" + pick.Name + "\" /m \"Generic / Text Only\" /z /u /q";
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = Process.Start(psi);
                if (p != null && !p.WaitForExit(60000)) { try { p.Kill(); } catch { } }
            }
            catch (Win32Exception x) {
                // 1223: the user said no to the elevation prompt.
                if (x.NativeErrorCode == 1223) return "{\"ok\":false,\"error\":\"cancelled\"}";
                return "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(x.Message) + "}";
            }
            catch (Exception x) { return "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(x.Message) + "}"; }
            foreach (string q in InstalledPrinters())
                if (string.Equals(q, name, StringComparison.OrdinalIgnoreCase))
                    return "{\"ok\":true,\"added\":true,\"queue\":" + PrinterBridge.JsonQuote(q) + ",\"port\":" + PrinterBridge.JsonQuote(pick.Name) + "}";
            return "{\"ok\":false,\"error\":\"add_failed\",\"port\":" + PrinterBridge.JsonQuote(pick.Name) + "}";
        }

        // ---- images ----

        /// <summary>Images of a page list: base64 PNG/JPEG parts joined by '|', each with or without a data: prefix.</summary>
        public static List<Image> DecodeImages(string b64) {
            List<Image> res = new List<Image>();
            try {
                foreach (string part in (b64 ?? "").Split('|')) {
                    string s = part.Trim();
                    if (s.Length == 0) continue;
                    int comma = s.IndexOf("base64,", StringComparison.Ordinal);
                    if (comma >= 0) s = s.Substring(comma + 7);
                    byte[] bytes = Convert.FromBase64String(s);
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Image src = Image.FromStream(ms)) res.Add(new Bitmap(src));
                }
            } catch {
                foreach (Image im in res) { try { im.Dispose(); } catch { } }
                throw;
            }
            return res;
        }

        /// <summary>
        /// A plain-text ticket drawn dots wide, with the same emphasis as the driver path: the
        /// first line, TOTAL lines and ==== / ---- rules in bold. Long lines wrap.
        /// </summary>
        public static Image TextImage(string text, int dots) {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // 28 px at 576 dots is the 10 pt of the driver path on 80 mm paper.
            float px = Math.Max(12f, dots * 28f / 576f);
            using (Font body = new Font("Arial", px, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Font head = new Font("Arial", px * 1.25f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics pg = Graphics.FromImage(probe)) {
                float[] hs = new float[lines.Length];
                float total = 16;
                for (int i = 0; i < lines.Length; i++) {
                    Font f = LineBold(lines[i], i) ? head : body;
                    hs[i] = Math.Max(f.GetHeight(pg), pg.MeasureString(lines[i].Length == 0 ? " " : lines[i], f, dots).Height) + 1;
                    total += hs[i];
                }
                Bitmap bmp = new Bitmap(dots, Math.Max(1, (int)Math.Ceiling(total)));
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.White);
                    g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                    float y = 8;
                    for (int i = 0; i < lines.Length; i++) {
                        g.DrawString(lines[i], LineBold(lines[i], i) ? head : body, Brushes.Black, new RectangleF(0, y, dots, hs[i]));
                        y += hs[i];
                    }
                }
                return bmp;
            }
        }

        static bool LineBold(string ln, int idx) {
            return idx == 0 || ln.IndexOf("TOTAL", StringComparison.OrdinalIgnoreCase) >= 0 || ln.StartsWith("====") || ln.StartsWith("----");
        }

        /// <summary>
        /// Draws img at w × h, offset xOff, on a white canvas canvasW wide and packs it to 1 bit
        /// per dot, MSB first, rows of canvasW / 8 bytes. Darker than 178 is black, the same
        /// threshold as the driver's thermal path. blackBit is the bit value of a black dot.
        /// </summary>
        static byte[] MonoBits(Image img, int w, int h, int canvasW, int xOff, int blackBit) {
            int rowBytes = canvasW / 8;
            byte[] bits = new byte[rowBytes * h];
            using (Bitmap canvas = new Bitmap(canvasW, h, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(canvas)) {
                    g.Clear(Color.White);
                    bool same = w == img.Width && h == img.Height;
                    g.InterpolationMode = same ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(img, new Rectangle(xOff, 0, w, h), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
                }
                BitmapData data = canvas.LockBits(new Rectangle(0, 0, canvasW, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try {
                    int stride = Math.Abs(data.Stride);
                    byte[] px = new byte[stride * h];
                    Marshal.Copy(data.Scan0, px, 0, px.Length);
                    for (int y = 0; y < h; y++) {
                        for (int x = 0; x < canvasW; x++) {
                            int o = y * stride + x * 4;
                            int lum = (px[o] * 29 + px[o + 1] * 150 + px[o + 2] * 77) >> 8;
                            // Transparent pixels count as paper.
                            bool black = px[o + 3] >= 128 && lum < 178;
                            if (black == (blackBit == 1)) bits[y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                        }
                    }
                } finally { canvas.UnlockBits(data); }
            }
            return bits;
        }

        // ---- ESC/POS ----

        /// <summary>
        /// ESC/POS for a ticket: each page as a GS v 0 raster dots wide (centred), then feedMm of
        /// paper and, with cut, a partial cut. fit scales every page to the full width (tickets);
        /// without it a page keeps its size and is only shrunk when wider (labels sent to the
        /// ticket printer).
        /// </summary>
        public static byte[] EscPosRaster(List<Image> pages, int dots, bool cut, int feedMm, bool fit) {
            if (dots < 8) dots = 576;
            dots -= dots % 8;
            MemoryStream ms = new MemoryStream();
            ms.Write(new byte[] { 0x1B, 0x40 }, 0, 2);   // ESC @
            foreach (Image page in pages) {
                if (page == null || page.Width <= 0 || page.Height <= 0) continue;
                int w = fit || page.Width > dots ? dots : page.Width;
                int h = Math.Max(1, (int)Math.Round(page.Height * (double)w / page.Width));
                byte[] bits = MonoBits(page, w, h, dots, (dots - w) / 2, 1);
                int rowBytes = dots / 8;
                // Printers buffer a limited raster, so the page goes out in bands.
                for (int y0 = 0; y0 < h; y0 += 256) {
                    int n = Math.Min(256, h - y0);
                    ms.Write(new byte[] { 0x1D, 0x76, 0x30, 0x00, (byte)(rowBytes & 0xFF), (byte)(rowBytes >> 8), (byte)(n & 0xFF), (byte)(n >> 8) }, 0, 8);
                    ms.Write(bits, y0 * rowBytes, n * rowBytes);
                }
            }
            // ESC J n feeds n dots; 203 dpi is 8 dots per mm.
            for (int feed = Math.Max(0, feedMm) * 8; feed > 0; feed -= 255)
                ms.Write(new byte[] { 0x1B, 0x4A, (byte)Math.Min(255, feed) }, 0, 3);
            if (cut) ms.Write(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, 0, 4);   // GS V 66 0: feed to the cutter, partial cut
            else ms.Write(new byte[] { 0x1B, 0x64, 0x04 }, 0, 3);             // ESC d 4: room to tear off
            return ms.ToArray();
        }

        /// <summary>ESC p 0: pulse on pin 2 for 50 × 2 ms, off 150 × 2 ms (the same pulse as the driver path).</summary>
        public static byte[] EscPosDrawer() {
            return new byte[] { 0x1B, 0x70, 0x00, 0x32, 0x96 };
        }

        // ---- TSPL ----

        /// <summary>
        /// One TSPL job printing the page at its own size: SIZE from the pixels at dpi, GAP gapMm
        /// between labels, DIRECTION 1 or 0, the page as a BITMAP. TSPL prints 0 bits, so black
        /// is 0 unless invert (for printers that read it the other way).
        /// </summary>
        public static byte[] TsplLabel(Image page, int dpi, double gapMm, bool invert, bool dir1) {
            if (page == null || page.Width <= 0 || page.Height <= 0) throw new InvalidOperationException("empty");
            double dpmm = (dpi > 0 ? dpi : 203) / 25.4;
            int w = page.Width, h = page.Height;
            int canvasW = (w + 7) / 8 * 8;
            byte[] bits = MonoBits(page, w, h, canvasW, 0, invert ? 1 : 0);
            CultureInfo inv = CultureInfo.InvariantCulture;
            string head = "SIZE " + (w / dpmm).ToString("0.0", inv) + " mm," + (h / dpmm).ToString("0.0", inv) + " mm\r\n"
                + "GAP " + Math.Max(0, gapMm).ToString("0.0", inv) + " mm,0 mm\r\n"
                + "DIRECTION " + (dir1 ? "1" : "0") + "\r\n"
                + "REFERENCE 0,0\r\nCLS\r\n"
                + "BITMAP 0,0," + (canvasW / 8).ToString(inv) + "," + h.ToString(inv) + ",0,";
            MemoryStream ms = new MemoryStream();
            byte[] a = Encoding.ASCII.GetBytes(head);
            ms.Write(a, 0, a.Length);
            ms.Write(bits, 0, bits.Length);
            byte[] z = Encoding.ASCII.GetBytes("\r\nPRINT 1,1\r\n");
            ms.Write(z, 0, z.Length);
            return ms.ToArray();
        }

        // ---- sending ----

        public static void Send(Target t, byte[] data, string docName) {
            if (t == null) throw new ArgumentNullException("t");
            if (data == null || data.Length == 0) throw new InvalidOperationException("empty");
            string miss = t.Missing();
            if (miss.Length > 0) throw new InvalidOperationException(miss);
            if (t.Conn == "tcp") SendTcp(t, data);
            else if (t.Conn == "com") SendCom(t, data);
            else SendQueue(t.Queue.Trim(), data, string.IsNullOrEmpty(docName) ? "SYRALOR RAW" : docName);
        }

        static void SendTcp(Target t, byte[] data) {
            using (TcpClient c = new TcpClient()) {
                IAsyncResult ar = c.BeginConnect(t.Ip.Trim(), t.Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(4000)) throw new IOException("no answer from " + t.Describe());
                c.EndConnect(ar);
                c.SendTimeout = 15000;
                NetworkStream s = c.GetStream();
                s.Write(data, 0, data.Length);
                s.Flush();
                // The printer gets the end of the stream before the socket goes away.
                c.Client.Shutdown(SocketShutdown.Send);
            }
        }

        static void SendCom(Target t, byte[] data) {
            using (SerialPort sp = new SerialPort(t.Com.Trim(), t.Baud > 0 ? t.Baud : 9600, Parity.None, 8, StopBits.One)) {
                sp.Handshake = Handshake.None;
                sp.DtrEnable = true; sp.RtsEnable = true;
                sp.WriteTimeout = 15000;
                sp.Open();
                sp.Write(data, 0, data.Length);
                // Closing drops what the driver still holds, so wait for it to drain.
                DateTime until = DateTime.UtcNow.AddSeconds(15);
                while (sp.BytesToWrite > 0 && DateTime.UtcNow < until) Thread.Sleep(20);
            }
        }

        static void SendQueue(string queue, byte[] data, string docName) {
            IntPtr h;
            if (!OpenPrinter(queue, out h, IntPtr.Zero) || h == IntPtr.Zero)
                throw new IOException(queue + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            try {
                DOC_INFO_1 di = new DOC_INFO_1();
                di.pDocName = docName;
                di.pDataType = "RAW";
                if (StartDocPrinter(h, 1, di) == 0) throw new IOException(queue + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                try {
                    StartPagePrinter(h);
                    IntPtr p = Marshal.AllocHGlobal(data.Length);
                    try {
                        Marshal.Copy(data, 0, p, data.Length);
                        int written;
                        if (!WritePrinter(h, p, data.Length, out written)) throw new IOException(queue + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                        if (written != data.Length) throw new IOException(queue + ": short write");
                    } finally { Marshal.FreeHGlobal(p); }
                    EndPagePrinter(h);
                } finally { EndDocPrinter(h); }
            } finally { ClosePrinter(h); }
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")] static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")] static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 di);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumPortsW")] static extern bool EnumPorts(string pName, int level, IntPtr pPorts, int cbBuf, out int pcbNeeded, out int pcReturned);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DOC_INFO_1 {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PORT_INFO_2 {
            public string pPortName;
            public string pMonitorName;
            public string pDescription;
            public int fPortType;
            public int Reserved;
        }
    }
}
