/*
 * Runs whole sessions through the real signalling path. The Relay fixture starts relay.py on a
 * free loopback port and runs Program.Signal against it in the background. Each test starts
 * viewer.py processes that join as device 123456789 and exchange JSON messages typed by "t".
 * Consent is answered by clicking the host's dialog on the UI thread, and host events are read
 * from Host.Events. Req and Recorded tag requests with the calling test's name so its History
 * entries can be picked out.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ZalviZo.Tests;

/// <summary>The signalling stand-in (stubs/Signal/relay.py) and the program's signalling loop, shared by the session tests.</summary>
public sealed class Relay : IDisposable
{
    public readonly int Port;
    public Proc P;

    public Relay()
    {
        // Binding to port 0 only serves to learn a free port number; the listener stops so
        // relay.py can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        P = Start();
        Host.Reset();
        Task.Run(() => Program.Signal(new Uri($"ws://127.0.0.1:{Port}")));
    }

    public Proc Start()
    {
        var p = new Proc("python3", $"\"{Path.Combine(Proc.Stubs, "relay.py")}\" {Port}");
        // Blocks until the relay prints its ready line with this port, so callers do not race its
        // startup.
        p.Out.Next("ready", Port.ToString());
        return p;
    }

    public void Dispose() => P.Dispose();
}

/// <summary>Requests, the session, streaming, clipboard, ending, losing the server; viewer.py plays the viewer.</summary>
public class SessionTests : IClassFixture<Relay>, IDisposable
{
    readonly Relay relay;

    public SessionTests(Relay r)
    {
        relay = r;
        Host.Reset();
        Embed.On = true;
        Host.Events.Clear();
    }

    /// <summary>A session a test leaves open ends before the next test starts.</summary>
    public void Dispose() => Program.Kick();

    /// <summary>A viewer joined to this host: the relay first hands it the host's state.</summary>
    Proc Viewer()
    {
        // When the first typed message is not state, the viewer is discarded and a new one is
        // started after 200 ms. The assertion fails once i reaches 50, so there are at most 51
        // tries.
        for (int i = 0; ; i++)
        {
            var v = new Proc("python3", $"\"{Path.Combine(Proc.Stubs, "viewer.py")}\" ws://127.0.0.1:{relay.Port}/ 123456789");
            if (v.Out.Next(e => e.TryGetProperty("t", out _)).GetProperty("t").GetString() == "state") return v;
            v.Dispose();
            Assert.True(i < 50, "viewer never joined");
            Thread.Sleep(200);
        }
    }

    /// <summary>Each test asks under its own name: a session a test leaves open may still be recorded meanwhile.</summary>
    static string Req(string pass, string token = "", [System.Runtime.CompilerServices.CallerMemberName] string name = "") => JsonSerializer.Serialize(new { t = "req", name, dev = "web", pass, token });
    static IEnumerable<HistoryEntry> Recorded([System.Runtime.CompilerServices.CallerMemberName] string name = "") => History.Load().Where(h => h.Name == name);

    static void Consent(string button)
    {
        var f = Host.Open<ConsentForm>();
        Host.Do(() => Host.Click(Host.Pill(f, L.T(button))));
    }

    /// <summary>
    /// The caller's name is passed on to Req explicitly; otherwise Req's own CallerMemberName would
    /// record the request as Connect.
    /// </summary>
    Proc Connect([System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        var v = Viewer();
        v.Send(Req(Program.Password, "", name));
        Consent("yes");
        v.Out.Next("t", "offer");
        return v;
    }

    static BannerForm? Banner() => Host.Do(() => Host.Field<BannerForm?>(Host.Ui, "banner"));

    [Fact]
    public void RightPassword_AfterConsent_StartsTheSession()
    {
        using var v = Viewer();
        v.Send(Req(Program.Password));
        const string me = nameof(RightPassword_AfterConsent_StartsTheSession);
        Assert.Equal(me, Host.Events.Next("ev", "asking").GetProperty("name").GetString());
        Consent("yes");
        Assert.Equal(me, Host.Events.Next("ev", "connected").GetProperty("name").GetString());
        v.Out.Next("t", "offer");
        Assert.Equal(me, Program.Current!.Name);
        Host.Until(() => Host.Do(() => Banner()?.Visible == true));

        v.Send("{\"t\":\"bye\"}");
        Assert.Equal("viewer", Host.Events.Next("ev", "disconnected").GetProperty("by").GetString());
        var h = Recorded().Single();
        Assert.Equal(("web", "127.0.0.1", "ok"), (h.Dev, h.Ip, h.Result));
    }

    [Fact]
    public void WrongPassword_OrRefusal_IsDenied_AndRecorded()
    {
        using var v = Viewer();
        // Picks whichever of two passwords differs from the current one, so the request is
        // certainly wrong.
        v.Send(Req(Program.Password == "000000" ? "111111" : "000000"));
        Assert.Equal("badpass", v.Out.Next("t", "deny").GetProperty("why").GetString());
        Assert.Equal("badpass", Host.Events.Next("ev", "denied").GetProperty("why").GetString());
        v.Send(Req(Program.Password));
        Consent("no");
        Assert.Equal("no", v.Out.Next("t", "deny").GetProperty("why").GetString());
        Assert.Null(Program.Current);
        Assert.Equal(new[] { "badpass", "no" }, Recorded().Select(h => h.Result));
    }

    [Fact]
    public void WhileTheOwnerIsAsked_ASecondRequestIsBusy_AndAViewerThatLeftIsNotConnected()
    {
        using var v = Viewer();
        v.Send(Req(Program.Password));
        v.Send("{\"t\":\"bye\"}");   // the relay's word for a viewer that leaves
        v.Send(Req(Program.Password));
        Assert.Equal("busy", v.Out.Next("t", "deny").GetProperty("why").GetString());
        Consent("yes");
        // The owner said yes after the viewer had left, so the host goes back to waiting instead
        // of connecting. As the final assertion shows, that request adds no History entry.
        Host.Until(() => Program.State == "waiting");
        v.Send(Req(""));
        Assert.Equal("badpass", v.Out.Next("t", "deny").GetProperty("why").GetString());
        Assert.Equal(new[] { "busy", "badpass" }, Recorded().Select(h => h.Result));
    }

    [Fact]
    public void StandInFrame_ReachesTheViewer_AsPacedRtpWithPlayoutDelay()
    {
        using var v = Connect();
        bool Rtp(JsonElement e, Func<JsonElement, bool> f) => e.TryGetProperty("rtp", out var r) && f(r);
        // Rtp matches only messages carrying an rtp object. A first payload byte of 0x67 is the
        // SPS NAL, sent unfragmented.
        var sps = v.Out.Next(e => Rtp(e, r => r.GetProperty("p0").GetInt32() == 0x67)).GetProperty("rtp");
        Assert.Equal("bede00011200000a", sps.GetProperty("ext").GetString());   // extmap 1, min 0, max 10 x 10 ms
        Assert.Equal(96, sps.GetProperty("pt").GetInt32());
        // The IDR frame arrives as FU-A fragments: the start (0x85) here, then the marked packet
        // ends it with FU header 0x45.
        v.Out.Next(e => Rtp(e, r => r.GetProperty("p0").GetInt32() == 0x7C && r.GetProperty("p1").GetInt32() == 0x85));
        var last = v.Out.Next(e => Rtp(e, r => r.GetProperty("m").GetInt32() == 1)).GetProperty("rtp");
        Assert.Equal(0x45, last.GetProperty("p1").GetInt32());
        // Equal timestamps show that the SPS and the last IDR fragment belong to one access unit.
        Assert.Equal(sps.GetProperty("ts").GetUInt32(), last.GetProperty("ts").GetUInt32());
    }

    [Fact]
    public void Clipboard_CrossesBothWays()
    {
        using var v = Connect();
        v.Send("{\"t\":\"clip\",\"text\":\"from viewer\"}");
        Host.Until(() => Host.Do(() => Clipboard.GetText()) == "from viewer");
        Host.Do(() => Clipboard.SetText("from host"));
        Assert.Equal("from host", v.Out.Next("t", "clip").GetProperty("text").GetString());
    }

    [Fact]
    public void DisconnectButton_AndKickCommand_EndTheSession()
    {
        using (var v = Connect())
        {
            Host.Until(() => Banner()?.Visible == true);
            Host.Do(() => Host.Click(Host.Pill(Banner()!, L.T("disconnect"))));
            v.Out.Next("t", "bye");
            Assert.Equal("host", Host.Events.Next("ev", "disconnected").GetProperty("by").GetString());
            // After the disconnect the banner field is cleared, not merely hidden.
            Host.Until(() => Banner() == null);
        }
        using (var v = Connect())
        {
            // Command returns true for kick, which ends the session as the disconnect button did.
            Assert.True(Embed.Command("kick"));
            v.Out.Next("t", "bye");
            Assert.Null(Program.Current);
        }
        // Both endings, by button and by command, are recorded with the result kick.
        Assert.Equal(new[] { "kick", "kick" }, Recorded().Select(h => h.Result));
    }

    [Fact]
    public void FixedPasswordWhenUnattended_AndATrustedToken_NeedNoConsent()
    {
        Embed.On = false;
        // With a fixed password and unattended mode on, the request is answered with an offer
        // straight away, with no consent dialog.
        Program.Cfg.FixedHash = HostSettings.Hash("123456789", "fixedpass1");
        Program.Cfg.Unattended = true;
        string code;
        using (var v = Viewer())
        {
            v.Send(Req("fixedpass1"));
            v.Out.Next("t", "offer");
            // A trust message during the session yields a code that later replaces the password.
            v.Send("{\"t\":\"trust\"}");
            code = v.Out.Next("t", "trusted").GetProperty("code").GetString()!;
            v.Send("{\"t\":\"bye\"}");
            Host.Until(() => Program.Current == null);
        }
        // Unattended is off for the second session and the password is empty, so only the trusted
        // token can skip consent.
        Program.Cfg.Unattended = false;
        var used = Program.Cfg.Trusted.Single().LastUsed;
        using (var v = Viewer())
        {
            v.Send(Req("", code));
            v.Out.Next("t", "offer");
            Assert.True(Program.Cfg.Trusted.Single().LastUsed > used);
        }
        Assert.Empty(Host.Do(() => Application.OpenForms.OfType<ConsentForm>().ToArray()));
    }

    [Fact]
    public void LosingTheSignallingServer_GivesSignalLost_AndItsReturnSignalOk()
    {
        // Killing the relay makes the signalling loop report signal-lost. A new relay on the same
        // port lets it reconnect and report signal-ok.
        relay.P.Dispose();
        Host.Events.Next("ev", "signal-lost");
        // Replacing P keeps the fixture's Dispose aimed at the running relay.
        relay.P = relay.Start();
        Host.Events.Next("ev", "signal-ok");
        using var v = Viewer();
        v.Send(Req(""));
        // Once reconnected, the host answers requests again, here by refusing an empty password.
        Assert.Equal("badpass", v.Out.Next("t", "deny").GetProperty("why").GetString());
    }
}
