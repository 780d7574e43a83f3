/*
 * Exercises the host's print routes against a network ticket printer played by a loopback TCP
 * listener. PrintTests runs on the shared "host" collection host, which is a test till: the four
 * device routes answer test_mode and the listener must receive nothing. Settings changed there are
 * put back before each test returns. DirectPrintTests starts an in-process host seeded with
 * printer-direct.json that points at the listener. The real ESC/POS and TSPL bytes then arrive and
 * are checked job by job, one job per connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// A network ticket printer on 127.0.0.1: a listener that keeps what each connection sends.
    /// </summary>
    public sealed class TcpPrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port. Port reads it back from LocalEndpoint,
        /// which holds it once the constructor has called Start.
        /// </summary>
        readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each connection's bytes form one entry, kept in arrival order. Access is guarded by
        /// locking this list, which is also the object Job waits on.
        /// </summary>
        readonly List<byte[]> _jobs = new List<byte[]>();
        public int Port { get { return ((IPEndPoint)_l.LocalEndpoint).Port; } }

        public TcpPrinter()
        {
            _l.Start();
            // The accept loop runs on a background thread so it cannot keep the test process
            // alive. Dispose stops the listener, which makes AcceptTcpClient throw and ends the
            // loop through the catch.
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (TcpClient c = _l.AcceptTcpClient())
                        using (var ms = new MemoryStream())
                        {
                            // CopyTo reads until the host closes its side, so a job is everything
                            // one connection sent. It is recorded only after that close.
                            c.GetStream().CopyTo(ms);
                            lock (_jobs) { _jobs.Add(ms.ToArray()); Monitor.PulseAll(_jobs); }
                        }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The n-th job (0-based), waiting for it up to 10 s; null when it never came.</summary>
        public byte[] Job(int n)
        {
            lock (_jobs)
            {
                // The 10-second deadline is fixed once. Each Wait gives up the lock for at most
                // 200 ms so the accept thread can add jobs, then the count is checked again.
                DateTime end = DateTime.UtcNow.AddSeconds(10);
                while (_jobs.Count <= n && DateTime.UtcNow < end) Monitor.Wait(_jobs, 200);
                // With fewer than n + 1 jobs at the deadline the answer is null. For example,
                // Job(2) with two jobs recorded returns null after about 10 s.
                return _jobs.Count > n ? _jobs[n] : null;
            }
        }

        public int Count { get { lock (_jobs) return _jobs.Count; } }

        public string CfgJson { get { return "{\"tMode\":\"direct\",\"tConn\":\"tcp\",\"tIp\":\"127.0.0.1\",\"tPort\":\"" + Port + "\",\"tWidth\":\"58\"}"; } }

        public void Dispose() { try { _l.Stop(); } catch { } }
    }

    /// <summary>
    /// The collection shares one host with the other "host" classes, and xUnit runs them one at a
    /// time. Any setting changed here outlives the test unless it is put back.
    /// </summary>
    [Collection("host")]
    public class PrintTests
    {
        readonly PosProc _h;
        public PrintTests(SharedHost h) { _h = h.P; }

        internal const string Ticket = "{\"sale\":{\"uid\":\"pr-1\",\"ticket_number\":\"PR1\",\"total\":3,\"payment_method\":\"cash\","
            + "\"items\":[{\"name\":\"Pan\",\"quantity\":3,\"price\":1,\"subtotal\":3}]}}";

        // A test till sends the ticket down the whole path to the direct printer it is set to,
        // and stops at the device: printing and the drawer answer test_mode, nothing is sent.
        [Fact]
        public void Test_till_stops_at_the_printer()
        {
            using (var prn = new TcpPrinter())
            {
                // Points the shared till at the listener. The finally below resets it to driver
                // mode, so later tests on this host do not keep a port that closes with the using
                // block.
                Reply set = _h.Post("/api/print-direct", prn.CfgJson);
                Assert.Equal("direct", ((Dictionary<string, object>)set["cfg"])["tMode"]);
                try
                {
                    Assert.Equal("test_mode", _h.Post("/api/print-ticket", Ticket)["error"]);
                    Assert.Equal("test_mode", _h.Post("/api/print", new { text = "hola" })["error"]);
                    Assert.Equal("test_mode", _h.Post("/api/drawer", "{}")["error"]);
                    Assert.Equal("test_mode", _h.Post("/api/print-label", new { product = new { name = "Pan", barcode = "8400000000902" } })["error"]);
                    // Leaves time for any connection the host might open to arrive before the
                    // count is checked.
                    Thread.Sleep(300);
                    Assert.Equal(0, prn.Count);
                }
                finally { _h.Post("/api/print-direct", new { tMode = "driver", tConn = "queue", tIp = "", tPort = "9100", tWidth = "80" }); }
            }
        }

        [Fact]
        public void Print_routes_check_what_they_are_given()
        {
            Assert.Equal(true, _h.Get("/api/printers")["ok"]);
            Assert.Equal(405, _h.Get("/api/printer").Code);
            Assert.Equal("empty", _h.Post("/api/printer", new { name = "" })["error"]);
            Assert.Equal("not found", _h.Post("/api/printer", new { name = "No Such Printer" })["error"]);

            Assert.Equal("empty", _h.Post("/api/print-ticket", "")["error"]);
            Assert.Equal("not a ticket", _h.Post("/api/print-ticket", new { sale = new { uid = "x" } })["error"]);
            // Changing the uid gives a ticket that passes the shape checks above. With the shared
            // host's printer settings it then stops at no printer.
            Assert.Equal("no printer", _h.Post("/api/print-ticket", Ticket.Replace("pr-1", "pr-2"))["error"]);
            Assert.Equal("empty", _h.Post("/api/print-label", new { product = new { price = 1 } })["error"]);
            Assert.Equal(405, _h.Get("/api/print-label").Code);

            // Direct-print settings keep only valid values.
            var cfg = (Dictionary<string, object>)_h.Post("/api/print-direct", new { tPort = "99999", tWidth = "58" })["cfg"];
            // A port of 99999 is outside the TCP range and is not taken, so the stored 9100 stays.
            // The 58 width sent beside it is kept.
            Assert.Equal("9100", cfg["tPort"]);
            Assert.Equal("58", cfg["tWidth"]);
            // Puts the width back to 80 for the other tests on this host.
            _h.Post("/api/print-direct", new { tWidth = "80" });

            Assert.Equal("unknown", _h.Get("/api/print-watch?id=nope")["state"]);
            Assert.Equal("a", _h.Post("/api/label-paper", new { lLayout = "a", lHeight = "120", lArrow = "sideways" })["layout"]);
            Reply paper = _h.Get("/api/label-paper");
            Assert.Equal("120", paper["h"]);
            // An arrow value the host does not take comes back as none, while the 120 height
            // posted with it is kept. The next line restores lr and 155.
            Assert.Equal("none", paper["arrow"]);
            _h.Post("/api/label-paper", new { lLayout = "lr", lHeight = "155" });
        }
    }

    /// <summary>
    /// Behind the test-mode stop, in this process (not a test till): the ESC/POS bytes reach a
    /// network printer on 127.0.0.1.
    /// </summary>
    public class DirectPrintTests
    {
        [Fact]
        public void Ticket_drawer_and_label_reach_a_network_printer()
        {
            // The file is written before the host starts, so direct mode is in force from the
            // first request. This process is not a test till, so these routes send real bytes.
            using (var prn = new TcpPrinter())
            using (var h = new InProc(d => File.WriteAllText(Path.Combine(d, "printer-direct.json"), prn.CfgJson)))
            {
                Reply t = h.Local("POST", "/api/print-ticket", PrintTests.Ticket);
                Assert.True(t.Text.Contains("\"ok\":true"), t.Text);
                byte[] job = prn.Job(0);
                Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00, 48, 0 }, Sub(job, 0, 8));  // ESC @, GS v 0 at 58 mm = 48 bytes a row
                Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, Sub(job, job.Length - 4, 4));      // partial cut
                // The same uid again answers dup. The final count of 3 (ticket, drawer, label)
                // shows the dup answer sent no second job.
                Assert.Equal(true, h.Local("POST", "/api/print-ticket", PrintTests.Ticket)["dup"]);

                Assert.Equal(true, h.Local("POST", "/api/drawer", "{}")["ok"]);
                // The drawer job is exactly five bytes: ESC p, pin 0, then two pulse-time bytes.
                Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x32, 0x96 }, prn.Job(1));

                // print-label is behind the licence gate: its handler is called here.
                Reply l = InProc.Res(h.Call("HandlePrintLabel", h.Req("POST", "/api/print-label", "{\"product\":{\"name\":\"Pan\",\"barcode\":\"8400000000902\",\"price\":1}}")));
                Assert.Equal(true, l["ok"]);
                // The label goes to the ticket printer here, and its job also starts with ESC.
                Assert.Equal(0x1B, prn.Job(2)[0]);
                Assert.Equal(3, prn.Count);
            }
        }

        // A label printer of its own speaking TSPL: the label image goes out as one TSPL job.
        [Fact]
        public void Label_image_goes_to_a_tspl_label_printer()
        {
            // Only the label side is set: TSPL over TCP to the listener with a 3 mm gap.
            using (var prn = new TcpPrinter())
            using (var h = new InProc(d => File.WriteAllText(Path.Combine(d, "printer-direct.json"),
                "{\"lMode\":\"tspl\",\"lConn\":\"tcp\",\"lIp\":\"127.0.0.1\",\"lPort\":\"" + prn.Port + "\",\"lGap\":\"3\"}")))
            {
                // A label print without an image is refused with empty.
                Assert.Equal("empty", h.Local("POST", "/api/print", "{\"paper\":\"label\"}")["error"]);
                Assert.Equal(true, h.Local("POST", "/api/print", "{\"paper\":\"label\",\"image\":\"" + Png(160, 80) + "\"}")["ok"]);
                string job = System.Text.Encoding.ASCII.GetString(prn.Job(0));
                // The 160×80-dot image gives SIZE 20.0 mm × 10.0 mm, which is 8 dots per mm. GAP
                // carries the lGap of 3.
                Assert.StartsWith("SIZE 20.0 mm,10.0 mm\r\nGAP 3.0 mm,0 mm\r\nDIRECTION 1\r\n", job);
                // BITMAP at 0,0 is 20 bytes wide (160 dots ÷ 8 bits) and 80 rows high, in mode 0.
                Assert.Contains("BITMAP 0,0,20,80,0,", job);
                Assert.EndsWith("\r\nPRINT 1,1\r\n", job);
            }
        }

        /// <summary>
        /// Returns base64 PNG of a white image with one black rectangle at 10,10, sized w/2 by
        /// hgt/4. At 160×80 the rectangle is 80×20, so the label bitmap has both colours.
        /// </summary>
        internal static string Png(int w, int hgt)
        {
            using (var bmp = new System.Drawing.Bitmap(w, hgt))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(System.Drawing.Color.White);
                g.FillRectangle(System.Drawing.Brushes.Black, 10, 10, w / 2, hgt / 4);
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Copies n bytes starting at off. Array.Copy throws when b is null or the range runs past
        /// its end, which fails the test.
        /// </summary>
        static byte[] Sub(byte[] b, int off, int n)
        {
            var r = new byte[n];
            Array.Copy(b, off, r, 0, n);
            return r;
        }
    }
}
