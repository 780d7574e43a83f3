/*
 * Reads one weight from a serial scale, trying protocol and baud combinations until a device
 * answers with a frame its parser accepts. Read takes a process-wide lock and builds a plan from
 * the brand table, with the last working combination for that port and brand first. It then calls
 * Once for each entry, which opens the port through the replaceable Opener, polls with a request
 * or listens to a stream, and closes the port again. NextFrame cuts frames at the protocol's
 * terminator and the protocol's function parses them, while failures come back as readings
 * carrying a short error code and the raw bytes in hex. A moving weight can be re-polled until it
 * settles or the caller's wait runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace SyraLor
{
        /// <summary>
        /// Serial implementation of IScalePort, opened with the protocol's parity, data and stop
        /// bits, no handshake, and DTR and RTS raised.
        /// </summary>
        internal sealed class SerialScalePort : IScalePort, IDisposable
        {
            private readonly SerialPort _sp;
            private Stream _bs;

            public SerialScalePort(string port, int baud, ScaleProtoDef d)
            {
                // Installs the process-wide unhandled-exception logger the first time any port is
                // opened.
                ScaleGuard.Hook();
                _sp = new SerialPort(port, baud, d.Par, d.Bits, d.Stop);
                _sp.Handshake = Handshake.None; _sp.DtrEnable = true; _sp.RtsEnable = true;
                _sp.ReadTimeout = 300; _sp.WriteTimeout = 300;
                _sp.Open();
                // Keeps the base stream and suppresses its finalizer, so the garbage collector
                // never finalizes it; Dispose disposes it directly when closing the port fails.
                try { _bs = _sp.BaseStream; GC.SuppressFinalize(_bs); } catch { _bs = null; }
            }

            public void Write(byte[] b)
            {
                // Timeouts pass through unchanged, which Once reports as no_reply. Any other
                // failure becomes an IOException, which Once reports as no_port.
                try { _sp.Write(b, 0, b.Length); }
                catch (TimeoutException) { throw; }
                catch (Exception ex) { throw new IOException("port gone", ex); }
            }

            public int ReadByte(int timeoutMs)
            {
                // Returns -1 on timeout instead of throwing, and raises timeouts below 1 ms to 1
                // ms.
                try { _sp.ReadTimeout = timeoutMs < 1 ? 1 : timeoutMs; return _sp.ReadByte(); }
                catch (TimeoutException) { return -1; }
                catch (Exception ex) { throw new IOException("port gone", ex); }
            }

            public void Discard()
            {
                // Drops bytes already received, so a new request is not answered by stale data;
                // errors are ignored.
                try { _sp.DiscardInBuffer(); } catch { }
            }

            /// <summary>
            /// Every step swallows its errors, so disposal never throws. If Close throws, the base
            /// stream is disposed by hand before the port itself.
            /// </summary>
            public void Dispose()
            {
                try { if (_sp.IsOpen) { _sp.Close(); } }
                catch
                {
                    try { if (_bs != null) { _bs.Dispose(); } } catch { }
                }
                try { _sp.Dispose(); } catch { }
            }
        }

    internal static class ScaleReader
    {
        /// <summary>
        /// Serializes calls to Read and guards LastGood, which is only touched under this lock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Maps "port|brand" to "protocolId|baud" of the last successful read, with keys compared
        /// without regard to case.
        /// </summary>
        private static readonly Dictionary<string, string> LastGood = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Listening window for streaming protocols in ReadCont.
        /// </summary>
        private const int ContMs = 900;

        /// <summary>
        /// Creates the port for each attempt and can be replaced. Once turns the exceptions it
        /// throws while opening into port_busy or no_port.
        /// </summary>
        internal static Func<string, int, ScaleProtoDef, IScalePort> Opener = delegate(string port, int baud, ScaleProtoDef d)
        {
            return new SerialScalePort(port, baud, d);
        };

        /// <summary>
        /// Silence is required for this long before a request is sent. A byte arriving in that time
        /// means the device is streaming, so the polled attempt fails with stream and the plan
        /// moves on.
        /// </summary>
        internal static int PreListenMs = 40;

        /// <summary>
        /// Port names sorted without regard to case, or an empty array when enumeration fails.
        /// </summary>
        public static string[] Ports()
        {
            try { string[] p = SerialPort.GetPortNames(); Array.Sort(p, StringComparer.OrdinalIgnoreCase); return p; }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Receive buffer reused across frames. Got stays set once any byte arrives, which tells
        /// silence apart from unreadable data.
        /// </summary>
        private sealed class Frame
        {
            public readonly byte[] Buf = new byte[96];
            public int N;
            public bool Got;
        }

        public static ScaleReading Read(string brand, string port, int baud, int waitMs)
        {
            if (string.IsNullOrEmpty(port)) { return Fail("no_port"); }
            // Waits up to 1500 ms for another Read to finish, then reports busy.
            if (!Monitor.TryEnter(Gate, 1500)) { return Fail("busy"); }
            try
            {
                var plan = Plan(brand, port, baud);
                if (plan.Count == 0) { return Fail("bad_brand"); }
                ScaleReading firstErr = null;
                for (int i = 0; i < plan.Count; i++)
                {
                    ScaleReading r = Once(port, plan[i].Value, plan[i].Key);
                    // A missing or locked port ends the search at once, because no other
                    // combination can help.
                    if (r.Err == "no_port" || r.Err == "port_busy") { return r; }
                    if (!r.Ok)
                    {
                        // Keeps the first failure, except that a no_reply is replaced by the next
                        // failure: for no_reply, stream, bad_frame the result is stream.
                        if (firstErr == null || firstErr.Err == "no_reply") { firstErr = r; }
                    }
                    else
                    {
                        // Remembers the working combination, so the next Read for this port and
                        // brand tries it first.
                        LastGood[port + "|" + (brand ?? "")] = plan[i].Key.Id + "|" + plan[i].Value;
                        // Returns without waiting when the reading is already stable, when no wait
                        // was asked for, or when overload or under is reported.
                        if (r.Stable || waitMs <= 0 || r.Err == "overload" || r.Err == "under") { return r; }
                        return WaitStable(port, plan[i].Value, plan[i].Key, r, waitMs);
                    }
                }
                return firstErr ?? Fail("no_reply");
            }
            catch (Exception) { return Fail("no_port"); }
            finally { Monitor.Exit(Gate); }
        }

        /// <summary>
        /// Re-reads every 120 ms with the protocol and baud that just worked, until it gets a
        /// stable, overload or under reading or the deadline passes. A no_reply, no_port or
        /// port_busy aborts with that failure, while other failures are skipped and the last good
        /// reading is kept.
        /// </summary>
        private static ScaleReading WaitStable(string port, int baud, ScaleProtoDef d,
            ScaleReading last, int waitMs)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (DateTime.UtcNow < until)
            {
                Thread.Sleep(120);
                ScaleReading r = Once(port, baud, d);
                if (!r.Ok)
                {
                    if (r.Err == "no_reply" || r.Err == "no_port" || r.Err == "port_busy") { return r; }
                    continue;
                }
                last = r;
                if (r.Stable || r.Err == "overload" || r.Err == "under") { return r; }
            }
            // At the deadline the last reading is returned, marked unstable if no error was
            // recorded.
            if (!last.Stable && last.Err.Length == 0) { last.Err = "unstable"; }
            return last;
        }

        /// <summary>
        /// Builds the ordered attempt list. The remembered combination goes first, when its
        /// protocol still exists and matches a fixed baud, then each brand protocol follows with
        /// either the fixed baud or its own baud list, skipping the remembered pair. For example,
        /// brand auto with baud 9600 tries every definition once at 9600.
        /// </summary>
        private static List<KeyValuePair<ScaleProtoDef, int>> Plan(string brand, string port, int baud)
        {
            var R = new List<KeyValuePair<ScaleProtoDef, int>>();
            ScaleProtoDef[] defs = ScaleProto.ForBrand(brand);
            string lg;
            if (LastGood.TryGetValue(port + "|" + (brand ?? ""), out lg))
            {
                string[] p = lg.Split('|');
                ScaleProtoDef ld = ScaleProto.ById(p[0]);
                int lb;
                if (ld != null && p.Length == 2 && int.TryParse(p[1], out lb) && (baud <= 0 || baud == lb))
                {
                    R.Add(new KeyValuePair<ScaleProtoDef, int>(ld, lb));
                }
            }
            for (int d = 0; d < defs.Length; d++)
            {
                // A positive baud replaces every protocol's own baud list.
                int[] bauds = baud > 0 ? new int[] { baud } : defs[d].Bauds;
                for (int b = 0; b < bauds.Length; b++)
                {
                    bool dup = false;
                    for (int k = 0; k < R.Count; k++)
                    {
                        if (R[k].Key.Id == defs[d].Id && R[k].Value == bauds[b]) { dup = true; break; }
                    }
                    if (!dup) { R.Add(new KeyValuePair<ScaleProtoDef, int>(defs[d], bauds[b])); }
                }
            }
            return R;
        }

        /// <summary>
        /// One attempt on a newly opened port, which is always disposed afterwards.
        /// </summary>
        internal static ScaleReading Once(string port, int baud, ScaleProtoDef d)
        {
            IScalePort sp = null;
            try
            {
                try
                {
                    sp = Opener(port, baud, d);
                }
                catch (UnauthorizedAccessException) { return Fail("port_busy"); }
                catch (IOException) { return Fail("no_port"); }
                catch (ArgumentException) { return Fail("no_port"); }
                catch (InvalidOperationException) { return Fail("port_busy"); }

                sp.Discard();
                ScaleReading r;

                // A protocol without a request is listened to, and any other is polled.
                if (d.Ask == null) { r = ReadCont(sp, d); }
                else { r = ReadAsk(sp, d); }

                // An accepted but moving reading with no error is labelled unstable, and every
                // accepted reading records the protocol id and baud used.
                if (r.Ok && !r.Stable && r.Err.Length == 0) { r.Err = "unstable"; }
                if (r.Ok) { r.Proto = d.Id; r.Baud = baud; }
                return r;
            }
            catch (TimeoutException) { return Fail("no_reply"); }
            catch (IOException) { return Fail("no_port"); }
            catch (InvalidOperationException) { return Fail("no_port"); }
            catch (UnauthorizedAccessException) { return Fail("no_port"); }
            finally { if (sp != null) { try { sp.Dispose(); } catch { } } }
        }

        /// <summary>
        /// Polled read: listens briefly for unsolicited data and sends the request. If the protocol
        /// has a second request, it waits for one acknowledgment byte before sending it. It then
        /// takes one frame within the protocol's TimeoutMs.
        /// </summary>
        private static ScaleReading ReadAsk(IScalePort sp, ScaleProtoDef d)
        {
            if (PreListenMs > 0)
            {
                int pre = sp.ReadByte(PreListenMs);
                if (pre >= 0) { return Fail("stream"); }
            }
            sp.Write(d.Ask);
            if (d.Ask2 != null)
            {
                int a = sp.ReadByte(d.TimeoutMs);
                if (a < 0) { return Fail("no_reply"); }
                sp.Write(d.Ask2);
            }
            var F = new Frame();
            if (!NextFrame(sp, d, DateTime.UtcNow.AddMilliseconds(d.TimeoutMs), false, F))
            { return Fail(F.Got ? "bad_frame" : "no_reply", F.Buf, F.N); }
            ScaleReading r = ParseOne(d, F);
            return r ?? Fail("bad_frame", F.Buf, F.N);
        }

        /// <summary>
        /// Streaming read within ContMs. The first frame search discards bytes up to the first
        /// terminator, because listening can begin mid-frame. Frames with a status are returned at
        /// once. Frames without one need a second consecutive frame within 0.0005 kg: 1.250 then
        /// 1.250 is stable, while 1.250 then 1.255 keeps waiting. An unreadable frame breaks the
        /// pair.
        /// </summary>
        private static ScaleReading ReadCont(IScalePort sp, ScaleProtoDef d)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(ContMs);
            var F = new Frame();
            bool started = false;
            ScaleReading prev = null;
            bool any = false;
            while (DateTime.UtcNow < until)
            {
                if (!NextFrame(sp, d, until, !started, F)) { break; }
                started = true;
                any = true;
                ScaleReading r = ParseOne(d, F);
                if (r == null) { prev = null; continue; }
                if (!r.NoStatus) { return r; }
                if (prev != null && prev.Ok && prev.Err.Length == 0 && r.Err.Length == 0
                    && Math.Abs(prev.Kg - r.Kg) < 0.0005)
                {
                    r.Stable = true; return r;
                }
                prev = r;
            }
            // Out of time, the last status-less reading comes back not stable, and Once labels it
            // unstable.
            if (prev != null) { return prev; }
            // Raw bytes are attached only when at least one frame completed.
            return Fail(F.Got ? "bad_frame" : "no_reply", F.Buf, any ? F.N : 0);
        }

        /// <summary>
        /// Collects bytes into f until the terminator, working to one shared deadline, and returns
        /// false on a read timeout or when the deadline passes. With drop set, bytes up to and
        /// including the next terminator are skipped.
        /// </summary>
        private static bool NextFrame(IScalePort sp, ScaleProtoDef d, DateTime until,
            bool drop, Frame f)
        {
            f.N = 0;
            while (DateTime.UtcNow < until)
            {
                int rem = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                int ch = sp.ReadByte(rem < 1 ? 1 : rem);
                if (ch < 0) { return false; }
                f.Got = true;
                if (drop) { if (ch == d.End) { drop = false; } continue; }
                // When the 96-byte buffer overflows, the partial frame is thrown away and, unless
                // this byte is the terminator, the rest of that frame is skipped.
                if (f.N >= f.Buf.Length) { f.N = 0; drop = (ch != d.End); continue; }
                f.Buf[f.N++] = (byte)ch;
                if (ch == d.End)
                {
                    // Frames shorter than MinLen, terminator included, are discarded and reading
                    // continues.
                    if (f.N >= d.MinLen) { return true; }
                    f.N = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// A parser exception counts as an unreadable frame, and an accepted reading gets the raw
        /// frame in hex.
        /// </summary>
        private static ScaleReading ParseOne(ScaleProtoDef d, Frame f)
        {
            ScaleReading r;
            try { r = d.Parse(f.Buf, f.N); } catch { r = null; }
            if (r == null) { return null; }
            r.Raw = Hex(f.Buf, f.N);
            return r;
        }

        /// <summary>
        /// A reading carrying only an error code.
        /// </summary>
        internal static ScaleReading Fail(string err) { return new ScaleReading() { Err = err }; }
        private static ScaleReading Fail(string err, byte[] b, int n)
        {
            ScaleReading r = Fail(err); r.Raw = Hex(b, n); return r;
        }

        /// <summary>
        /// Upper-case hex of the first n bytes, two characters each: {0x02, 0x3F} gives "023F".
        /// </summary>
        internal static string Hex(byte[] b, int n)
        {
            char[] h = new char[n * 2];
            for (int i = 0; i < n; i++)
            {
                h[i * 2] = "0123456789ABCDEF"[b[i] >> 4];
                h[i * 2 + 1] = "0123456789ABCDEF"[b[i] & 15];
            }
            return new string(h);
        }
    }

    /// <summary>
    /// Logs unhandled exceptions through BootLog.Mark, subscribing once per process.
    /// </summary>
    internal static class ScaleGuard
    {
        private static int _hooked;

        internal static void Hook()
        {
            // The interlocked exchange lets only the first caller subscribe, even when calls are
            // concurrent.
            if (Interlocked.Exchange(ref _hooked, 1) != 0) { return; }
            try
            {
                AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
                {
                    try
                    {
                        var ex = e.ExceptionObject as Exception;
                        // Type, message and stack trace are flattened onto one line, and the
                        // handler swallows its own errors.
                        BootLog.Mark("unhandled " + (ex == null ? "?" : ex.GetType().Name + " " + ex.Message
                            + " @" + (ex.StackTrace ?? "").Replace("\r", " ").Replace("\n", " ")));
                    }
                    catch { }
                };
            }
            catch { }
        }
    }
}
