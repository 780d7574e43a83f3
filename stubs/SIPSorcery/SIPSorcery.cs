// Small replacement for SIPSorcery, the WebRTC library ZalviZoHost sends its video with (not served by
// NuGet). It keeps only the members ZalviZoHost calls. The offer names a local UDP port and the RTP header
// extensions; setRemoteDescription takes the peer's address from the answer's c= and m= lines, and
// SendRtpRaw sends plain RTP packets (RFC 3550, one-byte header extensions of RFC 8285) there.
// There is no ICE, DTLS or SRTP.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    public enum VideoCodecsEnum { H264 }

    public sealed class VideoFormat
    {
        public VideoCodecsEnum Codec { get; }
        public int FormatID { get; }
        public int ClockRate { get; }
        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000) { Codec = codec; FormatID = formatID; ClockRate = clockRate; }
    }
}

namespace SIPSorcery.Media
{
    /// <summary>The media sources of the library are not used; this only gives the namespace a type.</summary>
    internal static class MediaNamespace { }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio, video, application }
    public enum RTPHeaderExtensionType { OneByte, TwoByte }
    public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }
    public enum RTCSdpType { offer, answer }
    public enum SetDescriptionResultEnum { OK, Error }

    public sealed class RTPHeader { }

    public abstract class RTPHeaderExtension
    {
        public int Id { get; }
        public string Uri { get; }
        public int ExtensionSize { get; }
        public RTPHeaderExtensionType Type { get; }
        public SDPMediaTypesEnum[] Media { get; }
        protected RTPHeaderExtension(int id, string uri, int extensionSize, RTPHeaderExtensionType type, params SDPMediaTypesEnum[] media)
        { Id = id; Uri = uri; ExtensionSize = extensionSize; Type = type; Media = media; }
        public abstract void Set(object value);
        /// <summary>The whole element: the id/length byte followed by the data.</summary>
        public abstract byte[] Marshal();
        public abstract object Unmarshal(RTPHeader header, byte[] data);
    }

    public sealed class MediaStreamTrack
    {
        public SDPMediaTypesEnum Kind => SDPMediaTypesEnum.video;
        public VideoFormat Format { get; }
        public MediaStreamStatusEnum StreamStatus { get; }
        public Dictionary<int, RTPHeaderExtension> HeaderExtensions { get; } = new();
        public MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum status = MediaStreamStatusEnum.SendRecv) { Format = format; StreamStatus = status; }
    }

    public sealed class RTCSessionDescriptionInit
    {
        public RTCSdpType type { get; set; }
        public string sdp { get; set; } = "";
    }

    public sealed class RTCPeerConnection : IDisposable
    {
        readonly UdpClient udp = new(new IPEndPoint(IPAddress.Any, 0));
        readonly uint ssrc = (uint)new Random().Next();
        MediaStreamTrack? video;
        IPEndPoint? remote;
        ushort seq = (ushort)new Random().Next();

        public void addTrack(MediaStreamTrack track) => video = track;

        public RTCSessionDescriptionInit createOffer()
        {
            var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            var sb = new StringBuilder($"v=0\r\no=- {ssrc} 1 IN IP4 0.0.0.0\r\ns=-\r\nc=IN IP4 0.0.0.0\r\nt=0 0\r\n");
            if (video != null)
            {
                int pt = video.Format.FormatID;
                sb.Append($"m=video {port} RTP/AVP {pt}\r\na=rtpmap:{pt} {video.Format.Codec}/{video.Format.ClockRate}\r\n");
                foreach (var e in video.HeaderExtensions.Values) sb.Append($"a=extmap:{e.Id} {e.Uri}\r\n");
                sb.Append(video.StreamStatus == MediaStreamStatusEnum.SendOnly ? "a=sendonly\r\n" : "a=sendrecv\r\n");
            }
            return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sb.ToString() };
        }

        public Task setLocalDescription(RTCSessionDescriptionInit init) => Task.CompletedTask;

        /// <summary>Takes the peer's address from "c=IN IP4 addr" and its port from "m=video port".</summary>
        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
        {
            IPAddress? addr = null; int port = 0;
            foreach (var raw in init.sdp.Split('\n'))
            {
                var l = raw.Trim();
                if (l.StartsWith("c=IN IP4 ")) IPAddress.TryParse(l.Substring(9), out addr);
                else if (l.StartsWith("m=video ")) int.TryParse(l.Split(' ')[1], out port);
            }
            if (addr == null || port <= 0 || port > 65535) return SetDescriptionResultEnum.Error;
            remote = new IPEndPoint(addr, port);
            return SetDescriptionResultEnum.OK;
        }

        /// <summary>Sends one RTP packet with the track's header extensions.</summary>
        public void SendRtpRaw(SDPMediaTypesEnum mediaType, byte[] payload, uint timestamp, int markerBit, int payloadTypeID)
        {
            var to = remote ?? throw new InvalidOperationException("no remote description");
            var ext = new List<byte>();
            if (video != null) foreach (var e in video.HeaderExtensions.Values) ext.AddRange(e.Marshal());
            while (ext.Count % 4 != 0) ext.Add(0);
            int hl = 12 + (ext.Count > 0 ? 4 + ext.Count : 0);
            var p = new byte[hl + payload.Length];
            p[0] = (byte)(0x80 | (ext.Count > 0 ? 0x10 : 0));
            p[1] = (byte)((markerBit != 0 ? 0x80 : 0) | (payloadTypeID & 0x7F));
            ushort s; lock (udp) s = seq++;
            Put(p, 2, s, 2); Put(p, 4, timestamp, 4); Put(p, 8, ssrc, 4);
            if (ext.Count > 0)
            {
                p[12] = 0xBE; p[13] = 0xDE; Put(p, 14, (uint)(ext.Count / 4), 2);
                ext.CopyTo(p, 16);
            }
            Buffer.BlockCopy(payload, 0, p, hl, payload.Length);
            udp.Send(p, p.Length, to);
        }

        static void Put(byte[] b, int at, uint v, int n) { for (int i = n - 1; i >= 0; i--, v >>= 8) b[at + i] = (byte)v; }

        public void close() => udp.Close();
        public void Dispose() => close();
    }
}
