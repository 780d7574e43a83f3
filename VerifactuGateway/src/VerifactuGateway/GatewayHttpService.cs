using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VerifactuDll.Application.Common;
using VerifactuDll.Application.Verifactu;

namespace VerifactuGateway;

internal sealed class GatewayHttpService : IHostedService
{
    /// <summary>
    /// Creates one scope per request, so scoped services are disposed when that request's handler
    /// finishes.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly HostPaths _paths;
    private HttpListener? _listener;
    /// <summary>
    /// Cancelled by StopAsync; its token is passed to the accept loop and to every handler.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public GatewayHttpService(IServiceScopeFactory scopes, HostPaths paths)
    {
        _scopes = scopes;
        _paths = paths;
    }

    /// <summary>
    /// Returns as soon as the listener is bound, leaving the accept loop on a pool thread. If Start
    /// throws, the READY line is never written, so it appears only after the port is actually open.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{_paths.Port}/");
        _listener.Start();
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => Loop(_cts.Token));
        Console.WriteLine($"READY {_paths.Port}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancelling before stopping the listener makes the loop treat the resulting GetContextAsync
    /// failure as a shutdown. The loop is awaited for at most two seconds, and errors or timeouts
    /// are swallowed so host shutdown continues.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        if (_loop != null)
        {
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken); } catch { }
        }
    }

    private async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener != null)
        {
            HttpListenerContext? ctx = null;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch
            {
                // While not cancelled, an accept failure leaves ctx null and the loop tries again;
                // once cancelled, the failure ends the loop.
                if (ct.IsCancellationRequested) break;
            }

            if (ctx == null) continue;
            // Handlers are not awaited, so a slow request never blocks accepting the next one.
            // Passing the token to Task.Run skips a handler that has not yet started when
            // cancellation occurs.
            _ = Task.Run(() => Handle(ctx, ct), ct);
        }
    }

    private async Task Handle(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
            var req = ctx.Request;
            var path = req.Url?.AbsolutePath ?? "/";
            var method = (req.HttpMethod ?? "GET").ToUpperInvariant();

            // Preflight requests get 204 with no body and skip routing entirely.
            if (method == "OPTIONS")
            {
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            string body = "";
            if (req.HasEntityBody)
            {
                // UTF-8 is used only when the request's ContentEncoding is null.
                using var sr = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8);
                body = await sr.ReadToEndAsync(ct);
            }

            using var scope = _scopes.CreateScope();
            var sp = scope.ServiceProvider;

            // Status, content type and raw bytes start as JSON 200 defaults, and each branch
            // overrides only what it needs. raw stays null unless the QR image route fills it.
            int code = 200;
            const string contentTypeJson = "application/json; charset=utf-8";
            var contentType = contentTypeJson;
            byte[]? raw = null;
            object? payload;
            {
                // Answers on both "/health" and "/" for any method.
                if (path == "/health" || path == "/")
                    payload = new { ok = true, service = "verifactu-gateway", port = _paths.Port };
                else if (path == "/config" && method == "GET")
                {
                    // Checks that the certificate file exists on disk. Only a flag for the
                    // password is returned, never its value.
                    var cfgRaw = HostCfg.Load(_paths.CfgPath);
                    payload = new
                    {
                        ok = true, enabled = cfgRaw.Enabled, environment = cfgRaw.Environment,
                        certConfigured = !string.IsNullOrWhiteSpace(cfgRaw.CertPath) && File.Exists(cfgRaw.CertPath),
                        certPath = cfgRaw.CertPath,
                        certPasswordSet = !string.IsNullOrEmpty(cfgRaw.CertPassword),
                        sysNif = cfgRaw.SysNif, sysNombreRazon = cfgRaw.SysNombreRazon
                    };
                }
                else if (path == "/config" && method == "POST")
                {
                    // An empty body becomes "{}", so a bare POST deserializes to defaults. Enabled
                    // is always copied, so omitting it turns the gateway off, while the other
                    // fields change only when non-blank. The certificate path is not settable
                    // here.
                    var inc = JsonSerializer.Deserialize<HostCfg>(string.IsNullOrWhiteSpace(body) ? "{}" : body, HostCfg.Json) ?? new HostCfg();
                    var cfg = HostCfg.Load(_paths.CfgPath);
                    cfg.Enabled = inc.Enabled;
                    // Example: " sandbox " is stored as "SANDBOX".
                    if (!string.IsNullOrWhiteSpace(inc.Environment)) cfg.Environment = inc.Environment.Trim().ToUpperInvariant();
                    if (!string.IsNullOrEmpty(inc.CertPassword)) cfg.CertPassword = inc.CertPassword;
                    if (!string.IsNullOrWhiteSpace(inc.SysNif)) cfg.SysNif = inc.SysNif.Trim();
                    if (!string.IsNullOrWhiteSpace(inc.SysNombreRazon)) cfg.SysNombreRazon = inc.SysNombreRazon.Trim();
                    cfg.Save(_paths.CfgPath);
                    // Pushes the saved NIF and company name into the process environment
                    // immediately, without a restart.
                    HostCfg.ApplySystemInfo(cfg);
                    payload = new { ok = true, enabled = cfg.Enabled, environment = cfg.Environment };
                }
                else if (path == "/cert" && method == "POST")
                {
                    var incoming = JsonSerializer.Deserialize<CertUpload>(string.IsNullOrWhiteSpace(body) ? "{}" : body, HostCfg.Json);
                    if (incoming == null || string.IsNullOrWhiteSpace(incoming.PfxBase64))
                    {
                        code = 400;
                        payload = new { ok = false, error = "missing_certificate" };
                    }
                    else
                    {
                        byte[]? bytes;
                        // Malformed base64 throws, and the null that results turns into a 400
                        // invalid_certificate response.
                        try { bytes = Convert.FromBase64String(incoming.PfxBase64.Trim()); }
                        catch { bytes = null; }

                        if (bytes == null)
                        {
                            code = 400;
                            payload = new { ok = false, error = "invalid_certificate" };
                        }
                        else
                        {
                            // Always writes the same file name in VfDir, so a new upload replaces
                            // the previous certificate. The stored password is kept unless the
                            // upload carries a new one.
                            var dest = Path.Combine(_paths.VfDir, "cert.pfx");
                            await File.WriteAllBytesAsync(dest, bytes, ct);

                            var cfg = HostCfg.Load(_paths.CfgPath);
                            cfg.CertPath = dest;
                            if (!string.IsNullOrEmpty(incoming.Password)) cfg.CertPassword = incoming.Password;
                            cfg.Save(_paths.CfgPath);
                            payload = new { ok = true, path = dest };
                        }
                    }
                }
                else if (path == "/test" && method == "POST")
                {
                    // A failed test is reported in the JSON body, and the HTTP status stays 200.
                    var test = sp.GetRequiredService<IVerifactuConnectionTestService>();
                    var testResult = await test.TestAsync(ct);
                    payload = new { ok = testResult.Success, error = testResult.Error, detail = testResult.Detail };
                }
                else if (path == "/enqueue" && method == "POST")
                {
                    var dto = JsonSerializer.Deserialize<EnqueueDto>(string.IsNullOrWhiteSpace(body) ? "{}" : body, HostCfg.Json);
                    if (dto == null) { code = 400; payload = new { ok = false, error = "invalid_body" }; }
                    else
                    {
                        var orch = sp.GetRequiredService<IVerifactuOrchestrator>();
                        var r = await orch.EnqueueAsync(dto.ToInvoice(), dto.ToStore(), ct);
                        // A duplicate record is reported as an idempotent success.
                        var isDuplicate = r.Error == "duplicate_record";
                        // For a duplicate, error is set to null and HostCfg.Json omits nulls, so
                        // the response has ok true, idempotent true and no error field.
                        payload = new { ok = r.Error == null || isDuplicate, recordId = r.RecordId, error = isDuplicate ? null : r.Error, idempotent = isDuplicate };
                    }
                }
                else if (path == "/cancel" && method == "POST")
                {
                    var dto = JsonSerializer.Deserialize<CancelDto>(string.IsNullOrWhiteSpace(body) ? "{}" : body, HostCfg.Json);
                    if (dto == null) { code = 400; payload = new { ok = false, error = "invalid_body" }; }
                    else
                    {
                        var orch = sp.GetRequiredService<IVerifactuOrchestrator>();
                        var r = await orch.CancelAsync(dto.ToInput(), dto.ToStore(), ct);
                        payload = new { ok = r.Error == null, recordId = r.RecordId, error = r.Error };
                    }
                }
                else if (path == "/stats")
                {
                    // Matches any method, as does "/records".
                    var svc = sp.GetRequiredService<IVerifactuMonitorService>();
                    var s = await svc.GetStatsAsync(ct);
                    payload = new { ok = true, stats = s };
                }
                else if (path == "/records")
                {
                    var svc = sp.GetRequiredService<IVerifactuMonitorService>();
                    // Non-numeric, zero or negative values fall back to page 1 and 20 per page.
                    // The status and recordKind values pass through as given, including null when
                    // absent.
                    var page = ParseInt(req.QueryString["page"], 1);
                    var size = ParseInt(req.QueryString["pageSize"], 20);
                    var probeStatus = req.QueryString["status"];
                    var q = new VerifactuMonitorSearchQuery(page, size, probeStatus, req.QueryString["recordKind"]);
                    var r = await svc.ListRecordsAsync(q, ct);
                    payload = new { ok = true, items = r.Items, total = r.Total, page = r.Page, pageSize = r.PageSize };
                }
                else if (path.StartsWith("/record/", StringComparison.Ordinal) && method == "GET")
                {
                    // "/record/42" yields id 42, while "/record/abc" or "/record/" gives 400
                    // bad_id.
                    if (!long.TryParse(path["/record/".Length..], out var id)) { code = 400; payload = new { ok = false, error = "bad_id" }; }
                    else
                    {
                        var svc = sp.GetRequiredService<IVerifactuMonitorService>();
                        var d = await svc.GetRecordAsync(id, ct);
                        payload = d == null ? new { ok = false, error = "not_found" } : new { ok = true, record = d };
                        // A missing record gets a real 404 status, not just ok false.
                        if (d == null) code = 404;
                    }
                }
                else if (path.StartsWith("/qr/", StringComparison.Ordinal) && path.EndsWith("/png", StringComparison.Ordinal))
                {
                    // Cuts the four-character "/qr/" prefix and the "/png" suffix, so "/qr/42/png"
                    // gives "42". This branch must come before the general "/qr/" one, which would
                    // otherwise fail to parse "42/png".
                    var idPart = path[4..^4];
                    if (!long.TryParse(idPart, out var id)) { code = 400; payload = new { ok = false, error = "bad_id" }; }
                    else
                    {
                        var qrSvc = sp.GetRequiredService<IVerifactuInvoiceQrService>();
                        var result = await qrSvc.GetImageAsync(id, 280, ct);
                        // When no image comes back, the status stays 200 and the JSON carries the
                        // service error, or "qr_failed" if it gave none.
                        if (result.Png == null) payload = new { ok = false, error = result.Error ?? "qr_failed" };
                        else
                        {
                            raw = result.Png;
                            contentType = "image/png";
                            // Only satisfies definite assignment, because raw takes precedence
                            // when the response is written.
                            payload = new { ok = true };
                        }
                    }
                }
                else if (path.StartsWith("/qr/", StringComparison.Ordinal))
                {
                    // "/qr/42" returns the QR data as JSON; ok is true exactly when the service
                    // reports no error.
                    if (!long.TryParse(path["/qr/".Length..], out var id)) { code = 400; payload = new { ok = false, error = "bad_id" }; }
                    else
                    {
                        var qrSvc = sp.GetRequiredService<IVerifactuInvoiceQrService>();
                        var result = await qrSvc.GetPayloadAsync(id, ct);
                        payload = new
                        {
                            ok = result.Error == null,
                            url = result.Url,
                            nif = result.Nif,
                            numSerie = result.NumSerie,
                            fecha = result.Fecha,
                            importe = result.Importe,
                            status = result.RecordStatus,
                            environment = result.Environment,
                            hash = result.Hash,
                            error = result.Error,
                        };
                    }
                }
                else if (path.StartsWith("/retry/", StringComparison.Ordinal) && method == "POST")
                {
                    if (!long.TryParse(path["/retry/".Length..], out var id)) { code = 400; payload = new { ok = false, error = "bad_id" }; }
                    else
                    {
                        var sub = sp.GetRequiredService<IVerifactuSubmissionService>();
                        var r = await sub.RetryAsync(id, ct);
                        payload = new { ok = r.Error == null, error = r.Error };
                    }
                }
                else
                {
                    // Unknown paths and known paths with the wrong method both end here.
                    code = 404;
                    payload = new { ok = false, error = "not_found" };
                }
            }

            var res = ctx.Response;
            res.StatusCode = code;
            res.ContentType = contentType;
            res.Headers["Cache-Control"] = "no-store";
            // The PNG bytes are sent as they are. Otherwise the payload is serialized with
            // camelCase names and null members omitted.
            var outBytes = raw ?? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload!, HostCfg.Json));
            // The length is set before writing, so the response carries a Content-Length.
            res.ContentLength64 = outBytes.Length;
            await res.OutputStream.WriteAsync(outBytes, ct);
            res.Close();
        }
        catch (Exception ex)
        {
            try
            {
                // If the response was already written or closed, setting it up again throws and
                // the inner catch drops that error. Otherwise the client gets the exception
                // message as detail.
                var res = ctx.Response;
                res.StatusCode = 500;
                res.ContentType = "application/json; charset=utf-8";
                var err = JsonSerializer.Serialize(new { ok = false, error = "gateway_error", detail = ex.Message }, HostCfg.Json);
                var bytes = Encoding.UTF8.GetBytes(err);
                res.ContentLength64 = bytes.Length;
                await res.OutputStream.WriteAsync(bytes);
                res.Close();
            }
            catch { }
        }
    }

    /// <summary>
    /// Accepts only positive integers: "3" gives 3, while "0", "-1", "x" or null give the fallback.
    /// </summary>
    private static int ParseInt(string? s, int fallback)
    {
        return int.TryParse(s, out var v) && v > 0 ? v : fallback;
    }
}
