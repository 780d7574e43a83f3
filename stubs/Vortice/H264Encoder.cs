// Plain stand-in for the H.264 encoders (Media Foundation MFTs: the hardware one is a GPU device, the
// software one a Windows codec). Compiled into ZalviZoHost, since IVideoEncoder is internal to it.
// HwH264Encoder always fails to open, so EncoderFactory falls back to H264Encoder. H264Encoder does
// not compress: each frame becomes one Annex-B access unit (AUD, then SPS, PPS and an IDR slice on a
// key frame, else a non-IDR slice) whose slice body is cut from the NV12 luma, sized by the bitrate.
namespace ZalviZo;

internal sealed class HwH264Encoder : IVideoEncoder
{
    public HwH264Encoder(int w, int h, int fps, int bitrate) => throw new NotSupportedException("no hardware H.264 encoder (stand-in)");
    public string Name => "hw";
    public byte[]? Encode(byte[] nv12) => null;
    public bool RequestKeyFrame() => false;
    public bool SetBitrate(int bps) => false;
    public void Dispose() { }
}

internal sealed class H264Encoder : IVideoEncoder
{
    readonly int w, h, fps;
    int bitrate;
    bool key = true;
    public H264Encoder(int w, int h, int fps, int bitrate) { this.w = w; this.h = h; this.fps = fps; this.bitrate = bitrate; }
    public string Name => "sw";
    public byte[]? Encode(byte[] nv12)
    {
        if (nv12.Length < w * h) return null;
        var au = new List<byte> { 0, 0, 0, 1, 0x09, 0xF0 };
        if (key) au.AddRange(new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0xC0, 0x1F, 0, 0, 0, 1, 0x68, 0xCE, 0x3C, 0x80 });
        au.AddRange(new byte[] { 0, 0, 0, 1, (byte)(key ? 0x65 : 0x41) });
        // OR-ing in the low bit keeps zero bytes, and so start-code emulation, out of the slice body.
        int n = Math.Min(w * h, Math.Max(64, bitrate / 8 / Math.Max(1, fps)));
        for (int i = 0; i < n; i++) au.Add((byte)(nv12[i] | 1));
        key = false;
        return au.ToArray();
    }
    public bool RequestKeyFrame() { key = true; return true; }
    public bool SetBitrate(int bps) { bitrate = bps; return true; }
    public void Dispose() { }
}
