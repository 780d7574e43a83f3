using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;


namespace ZalviZo;


// Leaky-bucket pacer with a dedicated sender thread fed by the encoder.
// timeBeginPeriod(1) makes the Thread.Sleep(1) wait in the sender loop about
// 1 ms instead of the default ~15.6 ms timer granule, so packets are not sent
// in multi-millisecond bursts.
// NALs larger than one RTP payload are fragmented into FU-A packets.
internal sealed class Pacer : IDisposable
{
    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint p);
    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint p);

    private const int MaxPayload = 1200;
    private const int BucketBytes = 30_000;

    private readonly RTCPeerConnection pc;
    private readonly int payloadType;
    private readonly Queue<(byte[] p, uint ts90k, bool marker)> q = new();
    private readonly object lk = new();
    private readonly Thread th;
    private readonly Stopwatch sw = Stopwatch.StartNew();
    private volatile bool run = true;
    private uint ts = (uint)new Random().Next();
    private double tokens = BucketBytes;
    private double lastRefill;
    private long queuedBytes;
    public volatile int PaceKbps = 12000;

    public long Packets, PacedWaits;

    public Pacer(RTCPeerConnection pc, int payloadType)
    {
        this.pc = pc;
        this.payloadType = payloadType;
        try { timeBeginPeriod(1); } catch (DllNotFoundException) { } // no winmm under Mono
        th = new Thread(Loop) { IsBackground = true, Name = "pacer", Priority = ThreadPriority.AboveNormal };
        th.Start();
    }

    // How many ms of paced backlog are queued.
    public double BacklogMs
    {
        get
        {
            lock (lk)
                return queuedBytes * 8.0 / Math.Max(1, PaceKbps);
        }
    }

    public void Send(byte[] au, uint dur90k)
    {
        // Timestamp advances before packetizing, so the first frame already lands one duration
        // past the random start.
        ts += dur90k;
        var nals = SplitNals(au);
        var pkts = new List<byte[]>();
        foreach (var (off, len) in nals)
        {
            if ((au[off] & 0x1F) == 9) continue; // AUD: not useful to decoders.
            if (len <= MaxPayload) { pkts.Add(au.AsSpan(off, len).ToArray()); continue; }
            // FU-A indicator keeps the original F and NRI bits with type 28; the FU header carries
            // the original NAL type. The original header byte is dropped, hence p starts at off +
            // 1.
            byte nh = (byte)((au[off] & 0xE0) | 28), h = (byte)(au[off] & 0x1F);
            int p = off + 1, end = off + len; bool first = true;
            while (p < end)
            {
                int c = Math.Min(MaxPayload - 2, end - p);
                var f = new byte[c + 2];
                f[0] = nh;
                // Start bit on the first fragment, end bit when this chunk reaches the NAL end.
                // Example: a 3000-byte NAL gives 2999 body bytes in chunks of 1198, 1198 and 603.
                f[1] = (byte)(h | (first ? 0x80 : 0) | (p + c >= end ? 0x40 : 0));
                Buffer.BlockCopy(au, p, f, 2, c);
                pkts.Add(f); p += c; first = false;
            }
        }
        lock (lk)
        {
            for (int i = 0; i < pkts.Count; i++)
            {
                // Only the last packet of the access unit carries the RTP marker bit, so the
                // viewer knows the frame is complete; every packet of one Send shares the same
                // timestamp.
                q.Enqueue((pkts[i], ts, i == pkts.Count - 1));
                queuedBytes += pkts[i].Length;
            }
            // Wake the sender as soon as there is work.
            Monitor.Pulse(lk);
        }
    }

    // Split an Annex-B access unit into NAL units. A single zero byte directly
    // before a start code is treated as the leading byte of a 4-byte start code
    // and left out of the preceding NAL.
    private static List<(int off, int len)> SplitNals(byte[] a)
    {
        var r = new List<(int off, int len)>();
        int s = -1;
        for (int i = 0; i + 2 < a.Length; i++)
        {
            if (a[i] == 0 && a[i + 1] == 0 && a[i + 2] == 1)
            {
                if (s >= 0)
                {
                    int e = i;
                    // Drops the extra zero of a 4-byte start code so it is not counted as trailing
                    // data of this NAL.
                    if (e > s && a[e - 1] == 0) e--;
                    r.Add((s, e - s));
                }
                s = i + 3;
                i += 2;
            }
        }
        if (s >= 0 && s < a.Length) r.Add((s, a.Length - s));
        return r;
    }

    private void Loop()
    {
        while (run)
        {
            (byte[] p, uint t, bool m) pkt;
            lock (lk)
            {
                while (run && q.Count == 0) Monitor.Wait(lk, 200);
                if (!run) break;
                // Peek, not Dequeue, so a packet waiting for tokens stays counted in queuedBytes
                // and BacklogMs.
                pkt = q.Peek();
            }
            double now = sw.Elapsed.TotalMilliseconds;
            // Refill rate is PaceKbps / 8 bytes per ms; at 12000 kbps that is 1500 bytes/ms, so an
            // empty 30000-byte bucket refills in 20 ms. The cap bounds any burst to BucketBytes.
            tokens = Math.Min(BucketBytes, tokens + (now - lastRefill) * PaceKbps / 8.0);
            lastRefill = now;
            if (tokens < pkt.p.Length)
            {
                PacedWaits++;
                Thread.Sleep(1); // timeBeginPeriod(1) makes this ~1 ms, not ~15.6 ms.
                continue;
            }
            tokens -= pkt.p.Length;
            lock (lk) { q.Dequeue(); queuedBytes -= pkt.p.Length; }
            try { pc.SendRtpRaw(SDPMediaTypesEnum.video, pkt.p, pkt.t, pkt.m ? 1 : 0, payloadType); Packets++; }
            catch { /* transport gone */ }
        }
    }

    public void Dispose()
    {
        run = false;
        lock (lk) Monitor.PulseAll(lk);
        try { timeEndPeriod(1); } catch (DllNotFoundException) { }
    }
}
