/*
 * Tests three pieces of host logic directly, without a viewer process. They cover the
 * trusted-device list in Program.Cfg, the Pacer that turns one H.264 access unit into RTP packets,
 * and the marshalled playout-delay header extension. Each test starts from Host.Reset(), because
 * the trust test changes shared static configuration.
 */
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;

namespace ZalviZo.Tests;

/// <summary>Trust rules, Pacer packetisation and the playout-delay bytes.</summary>
public class RuleTests
{
    public RuleTests() => Host.Reset();

    [Fact]
    public void Trust_DropsExpiredAndOldFixedRefTokens_AndKeepsThe30MostRecentlyUsed()
    {
        Program.Cfg.FixedHash = HostSettings.Hash("123456789", "password1");
        var fixedRef = Program.Cfg.FixedHash.Substring(0, 16);
        Program.Cfg.Trusted.Add(new TrustEntry { Hash = new string('e', 64), FixedRef = fixedRef, Exp = DateTime.Now.AddSeconds(-1), LastUsed = DateTime.Now });
        Assert.Null(Trust.Find(new string('e', 64)));

        var first = Trust.Issue("first", "", "");
        for (int i = 1; i < 30; i++) Trust.Issue("n" + i, "", "");
        Assert.DoesNotContain(Program.Cfg.Trusted, e => e.Hash == new string('e', 64));
        var firstEntry = Trust.Find(HostSettings.Hash("123456789", first.code))!;
        Assert.Equal("first", firstEntry.Name);
        Trust.Touch(firstEntry);
        var lru = Program.Cfg.Trusted.First(e => e.Name == "n1");
        // Ageing n1 by a day makes it the least recently used entry, while first was just touched;
        // the thirty-first issue must evict n1 and keep the count at 30.
        lru.LastUsed = DateTime.Now.AddDays(-1);
        Trust.Issue("n30", "", "");
        Assert.Equal(30, Program.Cfg.Trusted.Count);
        Assert.DoesNotContain(lru, Program.Cfg.Trusted);
        Assert.Contains(firstEntry, Program.Cfg.Trusted);
        Assert.Null(Trust.Find(first.code));   // only the 64-hex hash finds an entry

        // A new fixed password changes the hash whose first 16 characters the entries carry as
        // FixedRef, so the old tokens stop matching and Hashes() lists none.
        Program.Cfg.FixedHash = HostSettings.Hash("123456789", "password2");
        Assert.Null(Trust.Find(firstEntry.Hash));
        Assert.Empty(Trust.Hashes());
    }

    [Fact]
    public void Pacer_DropsAud_SplitsLargeNalsIntoFuA_AndMarksTheLastPacket()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var pc = new RTCPeerConnection();
        pc.setRemoteDescription(new RTCSessionDescriptionInit { sdp = $"c=IN IP4 127.0.0.1\r\nm=video {((IPEndPoint)udp.Client.LocalEndPoint).Port} RTP/AVP 96\r\n" });
        // The access unit holds an AUD (type 9, which is dropped) and a 3000-byte IDR NAL (0x65
        // plus 2999 bytes). After a three-byte start code it holds a 100-byte non-IDR NAL (0x41
        // plus 99).
        var au = new List<byte> { 0, 0, 0, 1, 0x09, 0xF0, 0, 0, 0, 1, 0x65 };
        au.AddRange(Enumerable.Repeat((byte)0xAB, 2999));
        au.AddRange(new byte[] { 0, 0, 1, 0x41 });
        au.AddRange(Enumerable.Repeat((byte)0xCD, 99));
        using var pacer = new Pacer(pc, 96);
        pacer.Send(au.ToArray(), 3000);

        var pk = new List<byte[]>();
        udp.Client.ReceiveTimeout = 5000;
        IPEndPoint? from = null;
        for (int i = 0; i < 4; i++) pk.Add(udp.Receive(ref from));
        // Lengths exclude the 12-byte RTP header. The IDR NAL loses its header byte, leaving 2999
        // bytes split as 1198 + 1198 + 603, each with a two-byte FU indicator and header. The
        // 100-byte NAL is sent whole.
        Assert.Equal(new[] { 1200, 1200, 605, 100 }, pk.Select(p => p.Length - 12));
        // 0x7C is the FU-A indicator with NRI 3. FU headers 0x85, 0x05 and 0x45 mark the start,
        // middle and end fragments of type 5.
        Assert.Equal(new byte[] { 0x7C, 0x85 }, pk[0].Skip(12).Take(2));
        Assert.Equal(new byte[] { 0x7C, 0x05 }, pk[1].Skip(12).Take(2));
        Assert.Equal(new byte[] { 0x7C, 0x45 }, pk[2].Skip(12).Take(2));
        Assert.Equal(0x41, pk[3][12]);
        Assert.Equal(new[] { false, false, false, true }, pk.Select(p => (p[1] & 0x80) != 0));
        Assert.Single(pk.Select(p => BitConverter.ToUInt32(p, 4)).Distinct());
    }

    [Fact]
    public void PlayoutDelay_MarshalsTheOneByteElement_InTenMsUnitsCappedAt12Bits()
    {
        // The first byte packs the first argument as ID and 2 (length minus one). Then come a
        // 12-bit minimum (zero) and a 12-bit maximum in 10 ms units: 250 ms gives 25 (0x019),
        // 50000 ms caps at 0xFFF, and a negative value gives 0.
        Assert.Equal(new byte[] { 0x52, 0x00, 0x00, 0x19 }, new PlayoutDelayExtension(5, 250).Marshal());
        Assert.Equal(new byte[] { 0x12, 0x00, 0x0F, 0xFF }, new PlayoutDelayExtension(1, 50000).Marshal());
        Assert.Equal(new byte[] { 0x12, 0x00, 0x00, 0x00 }, new PlayoutDelayExtension(1, -5).Marshal());
    }
}
