/*
 * Runs the built ZalviZoHost.exe under mono with XDG_DATA_HOME pointed at a test directory, so
 * each start keeps its data there. It then reads the JSON event lines the host writes to standard
 * output. The last test instead calls Embed in-process and checks the events its commands raise.
 */
namespace ZalviZo.Tests;

/// <summary>The starts SyraLor makes (ZalviZoHost.exe under mono), and the embed pipe behind the licence gate.</summary>
public class StartTests
{
    static readonly string Exe = Path.Combine(Proc.Bin, "ZalviZoHost.exe");

    static Proc Start(string args, string data) => new("mono", $"\"{Exe}\" {args}", new() { ["XDG_DATA_HOME"] = data });

    [Fact]
    public void DeviceId_PrintsItsLine_AndKeepsTheIdInDeviceIdTxt()
    {
        var data = Path.Combine(Host.Data, "start");
        // Id runs the host once, takes the id from its device-id event and requires exit code 0
        // within 10 seconds.
        string Id() { using var p = Start("--device-id", data); var id = p.Out.Next("ev", "device-id").GetProperty("id").GetString()!; Assert.True(p.P.WaitForExit(10000)); Assert.Equal(0, p.P.ExitCode); return id; }
        var id = Id();
        // The id is nine digits without a leading zero, and a second run returns the same value
        // kept in device-id.txt.
        Assert.Matches("^[1-9][0-9]{8}$", id);
        Assert.Equal(id, File.ReadAllText(Path.Combine(data, "ZalviZo", "device-id.txt")));
        Assert.Equal(id, Id());
    }

    [Fact]
    public void Embed_RefusesALicenceThatCannotBeVerified()
    {
        // The licence is HR1, a base64url payload without padding, and a signature of 64 zero
        // bytes. The host must reject it with why sig and exit with code 6.
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"rdev\":\"123456789\",\"exp\":4102444800}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var sig = Convert.ToBase64String(new byte[64]).TrimEnd('=');
        using var p = Start($"--embed --parent-pid {System.Diagnostics.Process.GetCurrentProcess().Id} --lang en --lic HR1.{payload}.{sig}", Path.Combine(Host.Data, "start"));
        Assert.Equal("sig", p.Out.Next("ev", "lic-invalid").GetProperty("why").GetString());
        Assert.True(p.P.WaitForExit(10000));
        Assert.Equal(6, p.P.ExitCode);
    }

    [Fact]
    public void Embed_AnswersStdinCommandsWithEvents()
    {
        Host.Reset();
        Embed.On = true;
        Host.Events.Clear();
        Embed.Info("ready");
        var ready = Host.Events.Next("ev", "ready");
        Assert.Equal("123456789", ready.GetProperty("id").GetString());
        Assert.Equal("waiting", ready.GetProperty("state").GetString());
        var old = ready.GetProperty("pass").GetString();

        // Command returns true for each command handled here, and false only for stop.
        Assert.True(Embed.Command("renew"));
        var pass = Host.Events.Next("ev", "pass").GetProperty("pass").GetString();
        Assert.NotEqual(old, pass);
        Assert.True(Embed.Command("info"));
        Assert.Equal(pass, Host.Events.Next("ev", "info").GetProperty("pass").GetString());
        Assert.True(Embed.Command("lic HR1.e30.AAAA"));
        Assert.Equal("sig", Host.Events.Next("ev", "lic-invalid").GetProperty("why").GetString());
        Assert.False(Embed.Command("stop"));
    }
}
