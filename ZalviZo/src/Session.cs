using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace ZalviZo;

/// <summary>一次远程会话：对方是谁、从何时起；主屏画面经采集 → NV12 → H.264 → Pacer 发成 RTP，剪贴板经信令互传。</summary>
internal sealed class Session : IDisposable
{
    const int Fps = 30, PayloadType = 96, Bitrate = 4_000_000, PlayoutExtId = 1, PlayoutMaxMs = 100;
    public string Name { get; }
    public string Dev { get; }
    public string Ip { get; }
    public DateTime Since { get; } = DateTime.Now;
    readonly RTCPeerConnection pc = new();
    Pacer? pacer;
    Thread? th;
    volatile bool run = true;
    /// <summary>Set when the capture loop has ended; Mono 6.8 can crash in Thread.Join on a thread that is ending.</summary>
    readonly ManualResetEventSlim ended = new();

    public Session(string name, string dev, string ip)
    {
        Name = name; Dev = dev; Ip = ip;
        var track = new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.H264, PayloadType), MediaStreamStatusEnum.SendOnly);
        track.HeaderExtensions.Add(PlayoutExtId, new PlayoutDelayExtension(PlayoutExtId, PlayoutMaxMs));
        pc.addTrack(track);
    }

    public string Offer()
    {
        var o = pc.createOffer();
        pc.setLocalDescription(o);
        return o.sdp;
    }

    /// <summary>The viewer's answer says where the video goes; streaming starts then, once.</summary>
    public void Answer(string sdp)
    {
        if (pacer != null || pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp }) != SetDescriptionResultEnum.OK) return;
        pacer = new Pacer(pc, PayloadType);
        th = new Thread(Stream) { IsBackground = true, Name = "capture" };
        th.Start();
    }

    void Stream()
    {
        using var cap = new ScreenCapture();
        IVideoEncoder? enc = null;
        byte[] nv12 = [];
        try
        {
            while (run)
            {
                cap.Poll(100);
                // A frame is skipped while more than 200 ms of packets wait in the pacer.
                if (!cap.HasNew || pacer!.BacklogMs > 200) continue;
                if (enc == null) { enc = EncoderFactory.Create(cap.OutWidth, cap.OutHeight, Fps, Bitrate); nv12 = new byte[cap.OutWidth * cap.OutHeight * 3 / 2]; }
                cap.ToNV12(nv12);
                var au = enc.Encode(nv12);
                if (au != null) pacer.Send(au, 90000 / Fps);
            }
        }
        finally { enc?.Dispose(); ended.Set(); }
    }

    public void SendClip(string text) => Program.Send(new { t = "clip", text });

    public void Dispose()
    {
        run = false;
        if (th != null) ended.Wait(1000);
        pacer?.Dispose();
        pc.close();
    }
}
