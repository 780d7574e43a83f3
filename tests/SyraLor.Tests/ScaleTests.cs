using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>
    /// A serial scale on a pseudo-terminal pair (socat): the till opens one end as its serial port,
    /// the test answers on the other end the way a scale speaking a protocol of ScaleProto does.
    /// </summary>
    public sealed class PtyScale : IDisposable
    {
        readonly Process _socat;
        readonly string _dir = Path.Combine(Path.GetTempPath(), "syr-scale-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string Port;
        readonly FileStream _peer, _peerIn;

        /// <param name="answer">the scale: given each request byte, the bytes it sends back (null: none)</param>
        public PtyScale(Func<byte, byte[]> answer)
        {
            Directory.CreateDirectory(_dir);
            string a = Path.Combine(_dir, "pos"), b = Path.Combine(_dir, "scale");
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + a + " pty,raw,echo=0,link=" + b) { UseShellExecute = false });
            for (int i = 0; i < 50 && !(File.Exists(a) && File.Exists(b)); i++) Thread.Sleep(100);
            Port = ReadLink(a);
            _peer = new FileStream(b, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            _peerIn = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            new Thread(() =>
            {
                var one = new byte[1];
                try
                {
                    while (_peerIn.Read(one, 0, 1) == 1)
                    {
                        byte[] r = answer(one[0]);
                        if (r != null) { _peer.Write(r, 0, r.Length); _peer.Flush(); }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        static string ReadLink(string link)
        {
            var p = Process.Start(new ProcessStartInfo("readlink", "-f " + link) { UseShellExecute = false, RedirectStandardOutput = true });
            string s = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return s;
        }

        /// <summary>Sends the frame every 20 ms, unasked, until disposed (a streaming scale).</summary>
        public void Stream(byte[] frame)
        {
            new Thread(() =>
            {
                try { while (true) { _peer.Write(frame, 0, frame.Length); _peer.Flush(); Thread.Sleep(20); } }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { _peer.Dispose(); _peerIn.Dispose(); } catch { }
            try { if (!_socat.HasExited) _socat.Kill(); _socat.WaitForExit(5000); } catch { }
            try { Directory.Delete(_dir, true); } catch { }
        }
    }

    /// <summary>
    /// The till's end of the pseudo-terminal as the byte link ScaleReader talks through
    /// (IScalePort, chosen by ScaleReader.Opener): a pty has no modem-control lines, so the serial
    /// port class itself cannot open it (see the test), but the protocol exchange runs unchanged.
    /// </summary>
    sealed class PtyLink : System.Runtime.Remoting.Proxies.RealProxy
    {
        readonly FileStream _fs, _rd;
        readonly System.Collections.Concurrent.BlockingCollection<int> _in = new System.Collections.Concurrent.BlockingCollection<int>();

        PtyLink(Type t, string port) : base(t)
        {
            _fs = new FileStream(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            _rd = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            new Thread(() =>
            {
                var one = new byte[1];
                try { while (_rd.Read(one, 0, 1) == 1) _in.Add(one[0]); } catch { }
            }) { IsBackground = true }.Start();
        }

        static T Open<T>(string port, int baud, object def) where T : class
        {
            return (T)new PtyLink(typeof(T), port).GetTransparentProxy();
        }

        /// <summary>Runs body with ScaleReader opening its ports as pty links.</summary>
        public static void Use(Action body)
        {
            Assembly a = typeof(HttpHost).Assembly;
            Type port = a.GetType("SyraLor.IScalePort"), def = a.GetType("SyraLor.ScaleProtoDef");
            FieldInfo f = a.GetType("SyraLor.ScaleReader").GetField("Opener", BindingFlags.NonPublic | BindingFlags.Static);
            object was = f.GetValue(null);
            f.SetValue(null, Delegate.CreateDelegate(typeof(Func<,,,>).MakeGenericType(typeof(string), typeof(int), def, port),
                typeof(PtyLink).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(port)));
            try { body(); }
            finally { f.SetValue(null, was); }
        }

        public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage msg)
        {
            var call = (System.Runtime.Remoting.Messaging.IMethodCallMessage)msg;
            object ret = null;
            switch (call.MethodName)
            {
                case "Write": var b = (byte[])call.Args[0]; _fs.Write(b, 0, b.Length); _fs.Flush(); break;
                case "ReadByte": int v; ret = _in.TryTake(out v, (int)call.Args[0]) ? v : -1; break;
                case "Discard": int x; while (_in.TryTake(out x)) { } break;
                case "Dispose": _fs.Dispose(); _rd.Dispose(); break;
            }
            return new System.Runtime.Remoting.Messaging.ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
        }
    }

    [Collection("host")]
    public class ScaleTests
    {
        readonly PosProc _h;
        public ScaleTests(SharedHost h) { _h = h.P; }

        static readonly Type Reader = typeof(HttpHost).Assembly.GetType("SyraLor.ScaleReader");

        static object Read(string brand, string port, int baud, int wait)
        {
            return Reader.GetMethod("Read", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { brand, port, baud, wait });
        }

        // A retail till refuses the scale (the supermarket industry comes with the licence);
        // behind that gate the reader weighs on a Toledo 8217 scale at the end of a serial line.
        [Fact]
        public void Scale_is_supermarket_only_and_weighs_behind_the_gate()
        {
            foreach (string p in new[] { "/api/scale/hello", "/api/scale/ports", "/api/scale/read?port=/dev/ttyS0" })
            {
                Reply r = _h.Get(p);
                Assert.Equal(404, r.Code);
                Assert.Equal("not_supermarket", r["error"]);
            }

            // 'W' asks for the weight; the scale answers STX 01.234 CR.
            using (var scale = new PtyScale(b => b == 0x57 ? Encoding.ASCII.GetBytes("\u000201.234\r") : null))
            using (var h = new InProc())
            {
                // The serial port class needs the DTR/RTS lines a pseudo-terminal does not have.
                Assert.Equal("no_port", Json(h, Read("mettler", scale.Port, 9600, 0))["error"]);
                PtyLink.Use(() =>
                {
                    Reply w = Json(h, Read("mettler", scale.Port, 9600, 0));
                    Assert.Equal(true, w["ok"]);
                    Assert.Equal(1.234, Convert.ToDouble(w["kg"]));
                    Assert.Equal("toledo8217", w["proto"]);
                    Assert.Equal(true, w["stable"]);
                    Assert.Equal("0230312E3233340D", w["raw"]);
                });
            }
        }

        [Fact]
        public void Reader_reports_a_silent_scale_a_stream_and_a_missing_port()
        {
            using (var h = new InProc())
            {
                Assert.Equal("no_port", Json(h, Read("auto", "", 0, 0))["error"]);
                Assert.Equal("no_port", Json(h, Read("mettler", "/dev/no-such-scale", 9600, 0))["error"]);
                Assert.Equal("bad_brand", Json(h, Read("nobrand", "/dev/no-such-scale", 0, 0))["error"]);
                PtyLink.Use(() =>
                {
                    using (var silent = new PtyScale(b => null))
                        Assert.Equal("no_reply", Json(h, Read("mettler", silent.Port, 9600, 0))["error"]);
                    // An overloaded Toledo scale answers '?' with the overload bit.
                    using (var over = new PtyScale(b => b == 0x57 ? new byte[] { 0x02, (byte)'?', 0x02, 0x0D } : null))
                    {
                        Reply r = Json(h, Read("mettler", over.Port, 9600, 500));
                        Assert.Equal(false, r["ok"]);
                        Assert.Equal("overload", r["error"]);
                        Assert.Equal("", r["kg"]);
                    }
                    // A scale that streams unasked is not a polled one: the reader says so.
                    using (var chatty = new PtyScale(b => null))
                    {
                        chatty.Stream(Encoding.ASCII.GetBytes("ST,GS,+0001.20kg\r\n"));
                        Assert.Equal("stream", Json(h, Read("mettler", chatty.Port, 9600, 0))["error"]);
                    }
                    // A streaming Dahua scale may write the decimal comma, also before its unit.
                    foreach (string frame in new[] { "ST,GS,0,250kg\r\n", "ST,GS,0.250,kg\r\n" })
                        using (var dahua = new PtyScale(b => null))
                        {
                            dahua.Stream(Encoding.ASCII.GetBytes(frame));
                            Reply w = Json(h, Read("dahua", dahua.Port, 9600, 0));
                            Assert.Equal(true, w["ok"]);
                            Assert.Equal(0.25, Convert.ToDouble(w["kg"]));
                        }
                });
            }
        }

        static Reply Json(InProc h, object reading)
        {
            string s = (string)h.Call("ScaleJson", reading);
            return new Reply(200, "application/json", Encoding.UTF8.GetBytes(s));
        }
    }
}
