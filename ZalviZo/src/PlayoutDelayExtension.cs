using SIPSorcery.Net;
using System;

namespace ZalviZo;

// Minimal RTP header extension implementing
// http://www.webrtc.org/experiments/rtp-hdrext/playout-delay.
// This is a sender-side only implementation.
// https://static.testrtc.com/docs/Intricacies-of-the-WebRTC-API-playout-delay-contentHint-etc.pdf
internal sealed class PlayoutDelayExtension : RTPHeaderExtension
{
    public const string Uri = "http://www.webrtc.org/experiments/rtp-hdrext/playout-delay";
    private readonly int maxUnits; // each unit equals 10 ms, restricted to 12 bits

    /// <param name="id">Per-session one-byte extension identifier, must be in 1..14</param>
    /// <param name="maxMs">Maximum allowed playout delay targeting the decoder in milliseconds</param>
    public PlayoutDelayExtension(int id, int maxMs) : base(
        id, Uri,
        3,
        RTPHeaderExtensionType.OneByte,
        [SDPMediaTypesEnum.video])
    {
        // Division truncates, so 15 ms becomes one unit. Negative input becomes 0, and anything
        // above 40950 ms caps at 0xFFF.
        maxUnits = Math.Min(Math.Max(maxMs / 10, 0), 0xFFF); // restricted to the 12-bit field
    }

    // The actual values live in fields, so there is nothing to set here.
    public override void Set(object value) { }

    /// <summary>
    /// The low nibble of the first byte holds the data length minus one, so 3 bytes are written as
    /// 2.
    /// </summary>
    public override byte[] Marshal()
    {
        // Min delay takes 12 bits: the zero byte plus the high nibble of the next byte. maxUnits
        // >> 8 is at most 0xF, so it fills only the low nibble. For example, 250 ms gives 25
        // units, written as 00 00 19.
        return new byte[]
        {
            (byte)((Id << 4) | (ExtensionSize - 1)),
            0x00,                               // min delay 0
            (byte)(maxUnits >> 8),
            (byte)(maxUnits & 0xFF)
        };
    }

    // Received values are not used.
    public override object Unmarshal(RTPHeader header, byte[] data) => 0;
}
