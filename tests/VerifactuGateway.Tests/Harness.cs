/*
 * Starts and drives the processes the gateway tests need. AeatFixture makes a self-signed server
 * certificate and a client .pfx in a temp folder, starts AeatStub with them and a settings file,
 * and reads the port from its READY line. Gateway writes start.json and config.json pointing at
 * that endpoint and thumbprint, picks a free port, starts VerifactuGateway, then offers JSON HTTP
 * helpers and polling. Proc runs either DLL with the same dotnet host and reads only the first
 * stdout line, so each program's READY line has to come first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace VerifactuGateway.Tests;

/// <summary>
/// The AEAT stand-in (stubs/Aeat) as a process, with a server certificate and a client .pfx made
/// here for the run.
/// </summary>
public sealed class AeatFixture : IDisposable
{
    public const string Password = "pfx-pass";
    /// <summary>
    /// Each fixture has its own temp folder, deleted in Dispose after the stub is stopped.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("vf-aeat-").FullName;
    public readonly string ClientPfx, Thumbprint, SettingsPath;
    public readonly int Port;
    readonly Process _proc;

    public AeatFixture()
    {
        using (var server = Cert("CN=127.0.0.1", DateTimeOffset.UtcNow.AddYears(1)))
        {
            File.WriteAllBytes(Path.Combine(Dir, "server.pfx"), server.Export(X509ContentType.Pfx, Password));
            // The SHA-256 thumbprint of the server certificate goes into each Gateway's start.json
            // as testServerThumbprint.
            Thumbprint = server.GetCertHashString(HashAlgorithmName.SHA256);
        }
        ClientPfx = Path.Combine(Dir, "client.pfx");
        File.WriteAllBytes(ClientPfx, Pfx(DateTimeOffset.UtcNow.AddYears(1)));
        SettingsPath = Path.Combine(Dir, "settings.json");
        // Writes the default settings before the stub is started with their path.
        Set();
        _proc = Proc.Start("AeatStub.dll", "--pfx", Path.Combine(Dir, "server.pfx"), "--password", Password,
            "--settings", SettingsPath);
        // The line is READY followed by the port, and the slice drops the prefix; "READY 44321"
        // gives 44321.
        Port = int.Parse(Proc.Ready(_proc)["READY ".Length..]);
    }

    public string Endpoint => $"https://127.0.0.1:{Port}/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";

    /// <summary>The stand-in's settings: TiempoEsperaEnvio, numbers it rejects, SOAP fault text.</summary>
    public void Set(int wait = 1, string[]? reject = null, string? fault = null) =>
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new { wait, reject, fault }));

    /// <summary>
    /// Makes a client certificate that ends at notAfter, exported under Password;
    /// Cert_Upload_RefusesWhatCannotBeUsed passes yesterday to get an expired one.
    /// </summary>
    public static byte[] Pfx(DateTimeOffset notAfter)
    {
        using var c = Cert("CN=Tienda Pruebas", notAfter);
        return c.Export(X509ContentType.Pfx, Password);
    }

    static X509Certificate2 Cert(string subject, DateTimeOffset notAfter)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        // Valid from two years before notAfter, so even a notAfter of yesterday gives a
        // certificate whose validity has already begun.
        return req.CreateSelfSigned(notAfter.AddYears(-2), notAfter);
    }

    public void Dispose()
    {
        Proc.Stop(_proc);
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// One VerifactuGateway process (--data DIR --port P --test-mode) on a fresh data folder, its
/// start.json and config.json pointing at the AEAT stand-in.
/// </summary>
public sealed class Gateway : IDisposable
{
    public const string Nif = "B12345678";
    /// <summary>
    /// The taxId equals the nif in start.json; the nif_mismatch test passes a different store.
    /// </summary>
    public static readonly object Store = new { taxId = Nif, legalName = "Tienda Pruebas SL", timeZone = "Europe/Madrid" };
    public readonly string Data = Directory.CreateTempSubdirectory("vf-gw-").FullName;
    public readonly int Port;
    readonly HttpClient _http;
    readonly Process _proc;

    public Gateway(AeatFixture aeat, bool startJson = true, bool cert = true, string env = "SANDBOX")
    {
        var vf = Directory.CreateDirectory(Path.Combine(Data, "verifactu")).FullName;
        // liveAt one day back lets invoices issued now pass the before_live check, and both
        // endpoints point at the stub, so SANDBOX and PRODUCTION send to the same service.
        if (startJson)
            File.WriteAllText(Path.Combine(vf, "start.json"), JsonSerializer.Serialize(new
            {
                env, liveAt = DateTime.UtcNow.AddDays(-1).ToString("o"), nif = Nif, sysNif = "X0000000T",
                sysName = "SISTEMAS PRUEBA SL", softwareName = "SYRALOR", softwareId = "HS", multiOt = "N", installSeq = 1,
                endpointSandbox = aeat.Endpoint, endpointProduction = aeat.Endpoint, testServerThumbprint = aeat.Thumbprint
            }));
        // config.json is always written; cert false leaves certPath null while the password stays
        // set.
        File.WriteAllText(Path.Combine(vf, "config.json"), JsonSerializer.Serialize(new
        {
            enabled = true, environment = "SANDBOX", certPath = cert ? aeat.ClientPfx : null, certPassword = AeatFixture.Password
        }));
        // Binding to port 0 lets the OS pick a free port, which is read and then released before
        // the gateway is told to use it.
        using (var l = new TcpListener(IPAddress.Loopback, 0))
        {
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
        }
        _proc = Proc.Start("VerifactuGateway.dll", "--data", Data, "--port", Port.ToString(), "--test-mode");
        // The gateway's first stdout line has to be READY and its port, or the constructor fails.
        Assert.Equal("READY " + Port, Proc.Ready(_proc));
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
    }

    public async Task<(int Code, JsonElement Json)> Send(string method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), path);
        // A string body goes out as-is through StringContent, so tests can post malformed JSON;
        // any other object is serialized with JsonContent.
        if (body != null) req.Content = body is string s ? new StringContent(s) : JsonContent.Create(body);
        using var res = await _http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement; Clone lets the element outlive its parsed
        // document.
        return ((int)res.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public async Task<JsonElement> Get(string path) => (await Send("GET", path)).Json;
    public async Task<JsonElement> Post(string path, object? body = null) => (await Send("POST", path, body)).Json;
    /// <summary>
    /// GetByteArrayAsync throws on a non-success status, so error cases go through Send instead.
    /// </summary>
    public Task<byte[]> Bytes(string path) => _http.GetByteArrayAsync(path);

    /// <summary>A simplified invoice of 10.00 at 21 %, issued now.</summary>
    public static object Invoice(long id, string number, object? store = null) => new
    {
        invoiceId = id, invoiceNumber = number, issuedAt = DateTimeOffset.UtcNow, total = 12.10m,
        items = new[] { new { amount = 10m, taxRate = 21m } }, store = store ?? Store
    };

    public async Task<long> Enqueue(long id, string number)
    {
        var r = await Post("/enqueue", Invoice(id, number));
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("recordId").GetInt64();
    }

    /// <summary>Polls GET path until done holds (30 s at most).</summary>
    public async Task<JsonElement> Until(string path, Func<JsonElement, bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var j = await Get(path);
            if (done(j)) return j;
            // The last reply goes into the timeout message, to show the state that was reached.
            if (sw.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException(path + ": " + j);
            await Task.Delay(200);
        }
    }

    /// <summary>GET /record/{id} once the record has the status.</summary>
    public Task<JsonElement> Record(long id, string status) =>
        Until($"/record/{id}", j => j.GetProperty("record").GetProperty("record").GetProperty("status").GetString() == status);

    public void Dispose()
    {
        _http.Dispose();
        Proc.Stop(_proc);
        // An IOException while deleting the folder is ignored, so Dispose still completes.
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

static class Proc
{
    /// <summary>Runs a program built beside the tests with the dotnet host that runs them.</summary>
    public static Process Start(string dll, params string[] args)
    {
        // DOTNET_HOST_PATH, when set, names the dotnet executable running the tests; otherwise
        // plain dotnet is started.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, UseShellExecute = false
        };
        // ArgumentList passes each argument separately, so paths with spaces reach the program
        // whole.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    /// <summary>The first line the program prints, which must be its READY line.</summary>
    public static string Ready(Process p) =>
        p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult() ?? "";

    public static void Stop(Process p)
    {
        // Kill(true) ends the process and its child processes; an InvalidOperationException is
        // ignored so the Process object is still disposed.
        try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
        p.Dispose();
    }
}
