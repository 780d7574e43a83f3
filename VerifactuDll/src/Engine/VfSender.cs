/*
 * Drains unsent invoice records from the per-environment flow store and posts them to the AEAT
 * endpoint in batches, one batch at a time. RunAsync repeats CycleAsync, which picks the batch and
 * marks it SUBMITTED under the store's WriteLock, releases the lock during the HTTP call, then
 * takes it again to apply the response or mark the batch FAILED. The store's Changed event calls
 * Poke, which cuts short the pause between cycles. The last send time and the server-requested
 * wait are kept in State and in the flow file's metadata, and together they gate the next send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;
using VerifactuDll.Infrastructure.Services;

namespace VerifactuDll.Engine;

/// <summary>
/// 唯一的发送线程。
///
/// 严格按顺序,没有并发:
///   1. 连续两次发送至少相隔 WaitSeconds
///   2. 批大小 ≤ 1000
///   3. 取第一条还没发出的为起点,其后连续的同 Issuer 的同 EsIncident 的为一批
///   4. 应答里 TiempoEsperaEnvio 说几秒就等几秒
///   5. 应答里对不上的记录记 FAILED(见 ApplyResponse)
///   6. 没发出去 / 没收到回复,整批算 FAILED,30s 起按阶梯加长
/// </summary>
public sealed class VfSender
{
    /// <summary>一次最多发这么多条,超了得分批。</summary>
    public const int MaxBatch = 1000;

    /// <summary>发完一批之后要等这么多秒才能发下一批。</summary>
    public const int InitialWaitSeconds = 60;

    /// <summary>
    /// Retry ladder in seconds, indexed by how many submissions a record already has; MarkFailed
    /// clamps the index to the last entry.
    /// </summary>
    public static readonly int[] RetrySeconds = { 30, 60, 120, 300, 600, 1800, 3600 };

    private readonly VfStore _store;
    private readonly Func<VfRuntimeSettings> _settings;
    private readonly AeatClient _client;
    private readonly Func<DateTime> _now;
    private readonly Action<string> _log;
    /// <summary>
    /// Starts at zero; each Poke adds one count, and each pending count lets one WaitAsync in
    /// RunAsync return at once.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Flow paths already passed through RecoverInterrupted by this instance, compared
    /// case-insensitively.
    /// </summary>
    private readonly HashSet<string> _recovered = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Block reason, last error and last batch details written by each cycle; WaitSeconds and
    /// LastSendAtUtc here also drive the send gate.
    /// </summary>
    public VfSenderState State { get; } = new();

    public VfSender(VfStore store, Func<VfRuntimeSettings> settings, AeatClient? client = null,
        Func<DateTime>? utcNow = null, Action<string>? log = null)
    {
        _store = store;
        _settings = settings;
        _client = client ?? new AeatClient();
        _now = utcNow ?? (() => DateTime.UtcNow);
        _log = log ?? (_ => { });
        // A store change wakes the loop straight away instead of waiting for the current pause to
        // end.
        store.Changed += Poke;
    }

    /// <summary>新插了数据,叫醒等着发的线程,不用等下一次定时。</summary>
    public void Poke()
    {
        // Swallows only the exception raised when the count is already at its maximum; a wake is
        // already pending then.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Runs until ct is cancelled; a cycle that throws for any other reason is logged and retried
    /// after 30 seconds.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TimeSpan pause;
            try
            {
                pause = await CycleAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log("verifactu sender: " + ex);
                State.LastError = "internal_error";
                State.LastErrorAtUtc = _now();
                pause = TimeSpan.FromSeconds(30);
            }

            // Floor of 200 ms, so accumulated Pokes or zero pauses can't spin the loop.
            if (pause < TimeSpan.FromMilliseconds(200)) pause = TimeSpan.FromMilliseconds(200);
            try
            {
                // Returns early on a Poke; cancellation during the wait ends the loop.
                await _wake.WaitAsync(pause, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>一次循环,返回下一次看的时间。测试直接调这个。</summary>
    public async Task<TimeSpan> CycleAsync(CancellationToken ct)
    {
        var settings = _settings();

        if (!settings.IsOn)
        {
            State.Blocked = "verifactu_off";
            State.NextAttemptAtUtc = null;
            return TimeSpan.FromSeconds(30);
        }

        // Sending needs settings whose Source is exactly "start.json"; anything else blocks with
        // missing_start_state.
        if (settings.Source != "start.json")
        {
            State.Blocked = "missing_start_state";
            State.NextAttemptAtUtc = null;
            return TimeSpan.FromSeconds(30);
        }

        var flowPath = _store.PathFor(settings.Env);
        // No flow file yet for this environment: not a block, just nothing to send; look again in
        // 30 s.
        if (!File.Exists(flowPath))
        {
            State.Blocked = null;
            State.NextAttemptAtUtc = null;
            return TimeSpan.FromSeconds(30);
        }

        var db = await _store.OpenAsync(settings.Env, settings, ct);

        var now = _now();
        var items = new List<Item>();
        VfCertificate? cert = null;
        string sent;

        // Held only while choosing and marking the batch; released before the network call and
        // taken again to record the outcome.
        await _store.WriteLock.WaitAsync(ct);
        try
        {
            // Add returns true only the first time a path is seen, so leftovers from an earlier
            // run are requeued once per path.
            if (_recovered.Add(flowPath)) RecoverInterrupted(flowPath, now);
            // Reloaded every cycle, so metadata in the file overrides the in-memory wait and send
            // times.
            LoadFlow(flowPath);

            using var ctx = VfStore.Context(flowPath);
            var query = ctx.FacturacionRecords
                .Where(r => VfStatus.Unsent.Contains(r.Status));
            var live = LiveAtFor(settings, db);
            // Records created before the live threshold are never picked, so they are never sent.
            if (live is not null) query = query.Where(r => r.CreatedAt >= live.Value);
            // Oldest first by Id, at most MaxBatch rows; the batch always starts at rows[0].
            var rows = query.OrderBy(r => r.Id).Take(MaxBatch).ToList();

            if (rows.Count == 0)
            {
                State.NextAttemptAtUtc = null;
                State.Blocked = null;
                return TimeSpan.FromMinutes(5);
            }

            // Earliest time the next send is allowed, e.g. last send 10:00:00 with WaitSeconds 60
            // gives 10:01:00.
            var gate = State.LastSendAtUtc is { } t ? t.AddSeconds(State.WaitSeconds) : (DateTime?)null;
            // Only the first row's retry time is checked here; if it lies in the future the cycle
            // sleeps until then, within Clamp's limits.
            if (rows[0].NextRetryAt is { } retry && retry > now)
            {
                State.NextAttemptAtUtc = retry;
                return Clamp(retry - now);
            }

            // Counts fetched rows that have no retry time or whose retry time has passed.
            var waitingRetry = rows.Count(r => r.NextRetryAt is null || r.NextRetryAt <= now);
            // The gate is skipped only when all 1000 fetched rows are due; otherwise the cycle
            // waits for it.
            if (gate is { } g && g > now && waitingRetry < MaxBatch)
            {
                State.NextAttemptAtUtc = g;
                return Clamp(g - now);
            }

            // 证书在发送周期加载,不影响本地入库。
            var (loadedCert, reason, reasonDetail) = VfCertificates.Load(settings.CertPath, settings.CertPassword, now);
            // LastErrorAtUtc changes only when the block reason changes, so it keeps the time this
            // block began; retry in 60 s.
            if (loadedCert is null)
            {
                if (State.Blocked != reason) State.LastErrorAtUtc = now;
                State.Blocked = reason;
                State.BlockedDetail = reasonDetail;
                State.NextAttemptAtUtc = now.AddSeconds(60);
                return TimeSpan.FromSeconds(60);
            }
            cert = loadedCert;
            State.Blocked = null;
            State.BlockedDetail = null;

            // 预查这批涉及的记录的旧 submission
            var ids = rows.Select(r => r.Id).ToList();
            // Records with any earlier FAILED submission are sent as incident records, like late
            // ones.
            var failedBefore = ctx.FacturacionSubmissions
                .Where(x => ids.Contains(x.FacturacionRecordId) && x.Status == "FAILED")
                .Select(x => x.FacturacionRecordId).Distinct().ToHashSet();

            // Age in seconds beyond which a record counts as late, e.g. WaitSeconds 60 gives
            // max(180, 180) = 180 and WaitSeconds 120 gives 300.
            var lateAfter = Math.Max(180, 2 * State.WaitSeconds + 60);

            // 同 Issuer 同 EsIncident 同迟报,连续的才成一批
            var first = rows[0];
            // The batch's issuer and incident flag come from the first row; later rows must match
            // both.
            bool incident = Late(now, first, lateAfter) || failedBefore.Contains(first.Id);
            string issuer = first.IssuerNif;
            FacturacionChainEntry? last = null;
            string? lastHash = null;

            foreach (var r in rows)
            {
                // Stops at the first row that differs; it and every row after it wait for a later
                // cycle.
                if (r.IssuerNif != issuer || (Late(now, r, lateAfter) || failedBefore.Contains(r.Id)) != incident) break;
                // A row not yet due for retry also ends the batch.
                if (r.NextRetryAt is { } nextRetry && nextRetry > now) break;

                // A record with a PreviousHash needs its predecessor's chain entry for the XML.
                FacturacionChainEntry? prev = null;
                if (!string.IsNullOrEmpty(r.PreviousHash))
                {
                    // When the predecessor is the row just added to this batch, its entry is
                    // reused without a query.
                    if (lastHash == r.PreviousHash) prev = last;
                    else prev = PrevEntry(ctx, r);
                    if (prev is null)
                    {
                        _log($"verifactu sender: record {r.Id} 找不到上一条 {r.PreviousHash}");
                        // No predecessor found: the batch ends before this record.
                        break;
                    }
                }

                var item = BuildItem(r, prev);
                if (item is null)
                {
                    _log($"verifactu sender: record {r.Id} 存库 JSON 读不出来");
                    break;
                }
                items.Add(item);
                // Remembered so the next row can chain to this one through its PreviousHash.
                lastHash = r.CurrentHash;
                last = item.Alta is not null
                    ? FacturacionChainEntry.FromAlta(item.Alta, r.CurrentHash)
                    : FacturacionChainEntry.FromAnulacion(item.Anul!, r.CurrentHash);
            }

            // Reached when the first row itself could not be built or chained; it gets the retry
            // ladder like any failure.
            if (items.Count == 0)
            {
                // 拿去发也拼合不出来:标 FAILED,不然会堵住比它晚的记录。
                MarkFailed(ctx, new[] { first }, now, "record_unreadable",
                    "No se puede reconstruir el registro.", null, null);
                ctx.SaveChanges();
                // The send path is skipped, so the certificate is released here.
                cert.Dispose();
                cert = null;
                return TimeSpan.FromSeconds(5);
            }

            // The header name is taken from the first item, Alta or Anulacion.
            var issuerName = items[0].Alta?.NombreRazon ?? items[0].Anul!.NombreRazon;
            var doc = new VerifactuXmlMapper().BuildBatch(issuerName, issuer, incident,
                items.Select(i => new VerifactuXmlMapper.BatchItem(i.Alta, i.Anul, i.Row.CurrentHash, i.Prev)).ToList());
            // The envelope text is kept for the HTTP call made after the lock is released.
            sent = AeatSoap.Envelope(doc);
            // Pairs the i-th RegistroFactura element with items[i] by position.
            var registros = doc.DocumentElement!.ChildNodes.OfType<System.Xml.XmlElement>()
                .Where(e => e.LocalName == "RegistroFactura").Select(e => e.OuterXml).ToList();
            // Each stored request payload is the shared Cabecera plus that record's own element.
            string fact = doc.DocumentElement.ChildNodes.OfType<System.Xml.XmlElement>()
                .First(e => e.LocalName == "Cabecera").OuterXml;

            // Existing submissions per record; the new attempt number is that count plus one.
            var stats = ctx.FacturacionSubmissions
                .Where(x => ids.Contains(x.FacturacionRecordId))
                .GroupBy(x => x.FacturacionRecordId)
                .Select(g => new { Id = g.Key, N = g.Count() })
                .ToDictionary(x => x.Id, x => x.N);
            for (int i = 0; i < items.Count; i++)
            {
                var r = items[i].Row;
                // Saved as SUBMITTED before the call, so a crash mid-send leaves rows for
                // RecoverInterrupted.
                r.Status = "SUBMITTED";
                r.UpdatedAt = now;
                VfStore.AddEvent(ctx, r, "SUBMISSION_STARTED", "{}");
                ctx.FacturacionSubmissions.Add(new FacturacionSubmissionEntity
                {
                    StoreId = r.StoreId, FacturacionRecordId = r.Id,
                    AttemptNumber = stats.GetValueOrDefault(r.Id) + 1,
                    Status = "SUBMITTED", RequestPayload = fact + registros[i],
                    SubmittedAt = now, CreatedAt = now, UpdatedAt = now,
                });
            }
            // Committed before the lock is released and the request is sent.
            ctx.SaveChanges();

            State.LastBatchSize = items.Count;
            State.LastBatchIncidencia = incident;
        }
        finally
        {
            _store.WriteLock.Release();
        }

        AeatCallResult call;
        try
        {
            // The certificate is disposed in finally whether the post returns or throws.
            call = await _client.PostAsync(settings.Endpoint, sent, cert, settings.TestServerThumbprint, ct);
        }
        finally
        {
            cert?.Dispose();
        }

        // Completion time used for every status, event and submission written below.
        var done = _now();

        await _store.WriteLock.WaitAsync(ct);
        try
        {
            // A new context reloads the batch rows, since the earlier context ended with the first
            // lock.
            using var ctx = VfStore.Context(flowPath);
            var ids = items.Select(i => i.Row.Id).ToList();
            var rows = ctx.FacturacionRecords.Where(r => ids.Contains(r.Id)).ToDictionary(r => r.Id);
            // For each record, the SUBMITTED submission with the highest Id, i.e. the one just
            // added.
            var subs = ctx.FacturacionSubmissions
                .Where(x => ids.Contains(x.FacturacionRecordId) && x.Status == "SUBMITTED")
                .ToList().GroupBy(x => x.FacturacionRecordId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Id).First());
            // Same order as items, so MarkFailed walks records in send order.
            var batch = items.Select(i => rows[i.Row.Id]).ToList();

            // Nothing reached the server: the whole batch fails and SaveFlow isn't called, so the
            // send gate doesn't move.
            if (!call.Transported)
            {
                MarkFailed(ctx, batch, done, call.TransportError!, call.Detail, null, null, subs);
                State.LastError = call.TransportError;
                State.LastErrorAtUtc = done;
            }
            else
            {
                var xml = TryXml(call.Body);
                // Only a recognised response root counts as an answer; the server's wait replaces
                // WaitSeconds when present.
                if (xml is not null && VerifactuResponseParser.IsRespuestaRoot(xml))
                {
                    var wait = VerifactuResponseParser.ParseTiempoEspera(xml);
                    ApplyResponse(ctx, items, rows, subs, xml, done);
                    // Recording the send time here makes the next batch wait the new interval.
                    SaveFlow(flowPath, done, wait ?? State.WaitSeconds);
                }
                else
                {
                    // Defaults to the HTTP status, e.g. http_500, unless the body parses as a SOAP
                    // fault.
                    string code = $"http_{call.HttpStatus}";
                    string? detail = null;
                    int? aeatCode = null;
                    if (xml is not null)
                    {
                        var (faultCode, faultString) = VerifactuResponseParser.ParseFault(xml);
                        if (faultCode is not null || faultString is not null)
                        {
                            code = "soap_fault";
                            detail = faultString;
                            aeatCode = AeatSoap.FaultCode(faultString);
                        }
                    }
                    // An unusable answer still counts as a send, so the gate advances before the
                    // batch is failed.
                    SaveFlow(flowPath, done, State.WaitSeconds);
                    MarkFailed(ctx, batch, done, code, detail ?? Short(call.Body), aeatCode, call.Body, subs);
                    State.LastError = code;
                    State.LastErrorAtUtc = done;
                }
            }
            ctx.SaveChanges();
        }
        finally
        {
            _store.WriteLock.Release();
        }

        // After a real send, look again in a second; the gate decides whether the next batch may
        // go.
        return TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// 每条记录按号码、日期(和 TipoOperacion)认领一行应答;
    /// 认领不到的记录整条记 FAILED。
    /// </summary>
    private void ApplyResponse(VerifactuDbContext db, List<Item> items,
        Dictionary<long, FacturacionRecordEntity> rows,
        Dictionary<long, FacturacionSubmissionEntity> subs, XmlDocument x, DateTime done)
    {
        // Header fields apply to every record; the details are the per-record lines.
        var resp = VerifactuResponseParser.Parse(x);
        var lines = VerifactuResponseParser.ParseDetails(x).ToList();
        State.LastEstadoEnvio = resp.EstadoEnvio;
        DateTime? ts = DateTimeOffset.TryParse(resp.TimestampPresentacion,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.UtcDateTime : null;

        // Each line can be claimed once, so two records with the same number and date take
        // separate lines in order.
        var claimed = new bool[lines.Count];
        var missing = new List<FacturacionRecordEntity>();
        foreach (var i in items)
        {
            var r = rows[i.Row.Id];
            int idx = -1;
            for (int k = 0; k < lines.Count; k++)
            {
                if (claimed[k]) continue;
                var l = lines[k];
                if ((l.Line.NumSerieFactura ?? "").Trim() != i.NumSerie) continue;
                if ((l.Line.FechaExpedicionFactura ?? "").Trim() != i.Fecha) continue;
                var op = (l.TipoOperacion ?? "").Trim();
                // A line without TipoOperacion matches either kind; otherwise it must match the
                // record's kind.
                if (op.Length > 0 && !string.Equals(op, i.Kind == "ALTA" ? "Alta" : "Anulacion", StringComparison.OrdinalIgnoreCase)) continue;
                idx = k;
                break;
            }
            // No free matching line: the record is collected and failed after the loop.
            if (idx < 0) { missing.Add(r); continue; }

            claimed[idx] = true;
            var line = lines[idx];
            string status = MapStatus(line);
            r.Status = status;
            // Any answered record, REJECTED included, loses its retry time.
            r.NextRetryAt = null;
            r.UpdatedAt = done;

            if (subs.TryGetValue(r.Id, out var s))
            {
                s.Status = status;
                s.AeatEstadoEnvio = Cut(resp.EstadoEnvio, 40);
                s.AeatEstadoRegistro = Cut(line.Line.EstadoRegistro, 40);
                s.AeatErrorCode = line.Line.CodigoError;
                s.AeatErrorMessage = Cut(line.Line.DescripcionError, 1500);
                s.Csv = Cut(resp.Csv, 100);
                s.TimestampPresentacion = ts;
                s.ResponsePayload = line.Xml;
                s.CompletedAt = done;
                s.UpdatedAt = done;
            }

            VfStore.AddEvent(db, r, "SUBMISSION_FINISHED",
                JsonSerializer.Serialize(new { status, csv = resp.Csv, code = line.Line.CodigoError }));
            // Only accepted lines move LastOkAtUtc, which SaveFlow then persists.
            if (status is "ACCEPTED" or "ACCEPTED_WITH_ERRORS") State.LastOkAtUtc = done;
        }

        // A parseable response clears the last error, even when some records are failed below for
        // lacking a line.
        State.LastError = null;
        State.LastErrorAtUtc = null;

        if (missing.Count > 0)
            MarkFailed(db, missing, done, "no_response_line",
                "La respuesta de la AEAT no incluye este registro.", null, null, subs);
    }

    /// <summary>
    /// 发出去没拿到回复,整批标 FAILED,按阶梯推迟 30s..3600s。
    /// </summary>
    private void MarkFailed(VerifactuDbContext db, IEnumerable<FacturacionRecordEntity> recs,
        DateTime now, string code, string detail, int? aeatCode, string? body,
        Dictionary<long, FacturacionSubmissionEntity>? subs = null)
    {
        // Only the first record that has a submission keeps the response body, so it isn't stored
        // once per record.
        bool first = true;
        var list = recs.ToList();
        var ids = list.Select(r => r.Id).ToList();
        // The counts include the submission made for this attempt, so the first failure has count
        // 1.
        var stats = db.FacturacionSubmissions.Where(x => ids.Contains(x.FacturacionRecordId))
            .GroupBy(x => x.FacturacionRecordId)
            .Select(g => new { Id = g.Key, N = g.Count() })
            .ToDictionary(x => x.Id, x => x.N);
        foreach (var r in list)
        {
            int attempt = stats.GetValueOrDefault(r.Id);
            // Count 1 gives 30 s, 3 gives 120 s, 10 or more gives 3600 s; a record with no
            // submission also gets 30 s.
            int wait = RetrySeconds[Math.Clamp(attempt - 1, 0, RetrySeconds.Length - 1)];

            r.Status = "FAILED";
            // Never earlier than the current send wait, capped at 3600 s, e.g. ladder 30 s with
            // WaitSeconds 60 gives 60 s.
            r.NextRetryAt = now.AddSeconds(Math.Max(wait, Math.Min(State.WaitSeconds, 3600)));
            r.UpdatedAt = now;

            if (subs is not null && subs.TryGetValue(r.Id, out var s))
            {
                s.Status = "FAILED";
                s.TransportErrorCode = Cut(code, 40);
                s.AeatErrorCode = aeatCode;
                s.AeatErrorMessage = Cut(detail, 1500);
                s.ResponsePayload = first ? body : null;
                s.CompletedAt = now;
                s.UpdatedAt = now;
                first = false;
            }

            VfStore.AddEvent(db, r, "SUBMISSION_FINISHED", JsonSerializer.Serialize(new { status = "FAILED", error = code }));
        }
    }

    /// <summary>
    /// Rows left SUBMITTED had no outcome recorded; they and their open submissions become FAILED
    /// with code interrupted.
    /// </summary>
    private void RecoverInterrupted(string path, DateTime now)
    {
        using var db = VfStore.Context(path);
        var rows = db.FacturacionRecords.Where(r => r.Status == "SUBMITTED").ToList();
        if (rows.Count == 0) return;
        var ids = rows.Select(r => r.Id).ToList();
        var subs = db.FacturacionSubmissions.Where(x => ids.Contains(x.FacturacionRecordId) && x.Status == "SUBMITTED").ToList();
        foreach (var x in subs)
        {
            x.Status = "FAILED";
            x.TransportErrorCode = "interrupted";
            x.CompletedAt = now; x.UpdatedAt = now;
        }
        foreach (var r in rows)
        {
            r.Status = "FAILED";
            // Retry time now makes them due again at once.
            r.NextRetryAt = now;
            r.UpdatedAt = now;
            VfStore.AddEvent(db, r, "SUBMISSION_INTERRUPTED", "{}");
        }
        db.SaveChanges();
        _log($"verifactu sender: {rows.Count} 条上次没发完，重新排队");
    }

    /// <summary>
    /// Tries the issuer's immediately earlier record first, then any record whose CurrentHash
    /// equals this PreviousHash, newest first.
    /// </summary>
    private static FacturacionChainEntry? PrevEntry(VerifactuDbContext db, FacturacionRecordEntity r)
    {
        var p = db.FacturacionRecords.Where(x => x.Id < r.Id && x.IssuerNif == r.IssuerNif)
            .OrderByDescending(x => x.Id).FirstOrDefault();
        if (p is null || p.CurrentHash != r.PreviousHash)
            p = db.FacturacionRecords.Where(x => x.CurrentHash == r.PreviousHash).OrderByDescending(x => x.Id).FirstOrDefault();
        return p is null ? null : StoredRecords.ToChainEntry(p);
    }

    /// <summary>
    /// Returns null for payloads that fail to deserialise or lack required parts; only
    /// JsonException is caught.
    /// </summary>
    private static Item? BuildItem(FacturacionRecordEntity r, FacturacionChainEntry? prev)
    {
        try
        {
            if (StoredRecords.IsAnulacion(r))
            {
                var a = FacturacionRecordJson.DeserializeAnulacion(r.RecordPayload);
                if (a is null || a.SistemaInformatico is null) return null;
                // Number and date are trimmed and formatted as dd-MM-yyyy, the form ApplyResponse
                // compares against response lines.
                return new Item(r, null, a, prev, "ANULACION",
                    a.NumSerieFacturaAnulada.Trim(), a.FechaExpedicionFacturaAnulada.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));
            }
            var alta = FacturacionRecordJson.Deserialize(r.RecordPayload);
            // An Alta needs a SistemaInformatico and at least one Desglose line.
            if (alta is null || alta.SistemaInformatico is null || alta.Desglose is null || alta.Desglose.Count == 0) return null;
            return new Item(r, alta, null, prev, "ALTA",
                alta.NumSerieFactura.Trim(), alta.FechaExpedicion.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keys that are missing or don't parse leave State unchanged; a negative wait is ignored.
    /// </summary>
    private void LoadFlow(string path)
    {
        var m = VfStore.Meta.Read(path);
        if (int.TryParse(m.GetValueOrDefault("wait_seconds"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) && w >= 0)
            State.WaitSeconds = w;
        if (DateTime.TryParse(m.GetValueOrDefault("last_send_at"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var s))
            State.LastSendAtUtc = s.ToUniversalTime();
        if (DateTime.TryParse(m.GetValueOrDefault("last_ok_at"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var ok))
            State.LastOkAtUtc = ok.ToUniversalTime();
    }

    /// <summary>
    /// Updates State and the file together; last_ok_at is written only once known. Round-trip "o"
    /// format matches LoadFlow's parsing.
    /// </summary>
    private void SaveFlow(string path, DateTime sentAt, int waitSeconds)
    {
        State.LastSendAtUtc = sentAt;
        State.WaitSeconds = waitSeconds;
        var m = new Dictionary<string, string>
        {
            ["last_send_at"] = sentAt.ToString("o", CultureInfo.InvariantCulture),
            ["wait_seconds"] = waitSeconds.ToString(CultureInfo.InvariantCulture),
        };
        if (State.LastOkAtUtc is { } ok)
            m["last_ok_at"] = ok.ToString("o", CultureInfo.InvariantCulture);
        VfStore.Meta.Write(path, m);
    }

    /// <summary>存库这一端读不出 XML 就当没收到回复,按 FAILED 处理。</summary>
    private static XmlDocument? TryXml(string body)
    {
        // Empty or whitespace bodies count as no response.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // DTDs are prohibited and no resolver is set, so no external content is loaded while
            // parsing.
            var doc = new XmlDocument { XmlResolver = null };
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var r = XmlReader.Create(new StringReader(body), settings);
            doc.Load(r);
            return doc;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Correcto 已正确登记 / AceptadoConErrores 已正确登记但有错误 /
    /// 重复时看 EstadoDuplicado;其余都算 REJECTED。
    /// </summary>
    public static string MapStatus(VerifactuResponseLineDetail d)
    {
        // EstadoRegistro wins; the duplicate state is consulted only when it isn't Correcto or
        // AceptadoConErrores.
        string es = (d.Line.EstadoRegistro ?? "").Trim();
        if (es.Equals("Correcto", StringComparison.OrdinalIgnoreCase)) return "ACCEPTED";
        if (es.Equals("AceptadoConErrores", StringComparison.OrdinalIgnoreCase)) return "ACCEPTED_WITH_ERRORS";
        if (d.Duplicado)
        {
            string dup = (d.EstadoDuplicado ?? "").Trim();
            if (dup.Equals("AceptadaConErrores", StringComparison.OrdinalIgnoreCase)) return "ACCEPTED_WITH_ERRORS";
            if (dup.Equals("Correcta", StringComparison.OrdinalIgnoreCase)
                || dup.Equals("Anulada", StringComparison.OrdinalIgnoreCase)) return "ACCEPTED";
        }
        return "REJECTED";
    }

    /// <summary>记录下限:先用配置的 LiveAtUtc,没有时生产环境退回库里的。</summary>
    public static DateTime? LiveAtFor(VfRuntimeSettings s, VfDbInfo? info) =>
        s.LiveAtUtc ?? (s.IsProduction ? info?.LiveAtUtc : null);

    /// <summary>发送失败的去向。</summary>
    public static string? Category(string? code) => code switch
    {
        null or "" or "verifactu_off" => null,
        "missing_start_state" => "config",
        "tls_error" or "certificate_not_found" or "certificate_password_wrong"
            or "certificate_no_private_key" or "certificate_expired" => "certificate",
        "timeout" or "network_error" or "dns_error" or "http_error" => "offline",
        _ => "aeat",
    };

    /// <summary>
    /// Keeps a wait between 200 ms and 5 minutes, so a far-off retry or gate is rechecked at least
    /// every 5 minutes.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan t)
    {
        if (t < TimeSpan.FromMilliseconds(200)) return TimeSpan.FromMilliseconds(200);
        if (t > TimeSpan.FromMinutes(5)) return TimeSpan.FromMinutes(5);
        return t;
    }

    /// <summary>
    /// Non-UTC kinds are relabelled as UTC without converting the clock value.
    /// </summary>
    private static DateTime AsUtc(DateTime t) =>
        t.Kind == DateTimeKind.Utc ? t : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>
    /// Truncates to n characters; null, empty or short strings come back unchanged.
    /// </summary>
    private static string? Cut(string? s, int n) => s is { Length: > 0 } && s.Length > n ? s[..n] : s;
    /// <summary>
    /// Same as Cut with a 300-character limit, for raw bodies stored as error detail.
    /// </summary>
    private static string? Short(string? s) => s is { Length: > 0 } && s.Length > 300 ? s[..300] : s;

    /// <summary>
    /// Late when the record's age exceeds the threshold, e.g. created 200 s ago against 180 is
    /// late.
    /// </summary>
    private static bool Late(DateTime now, FacturacionRecordEntity r, double maxFactura)
    {
        double wait = (now - AsUtc(r.CreatedAt)).TotalSeconds;
        return wait > maxFactura;
    }

    /// <summary>
    /// NumSerie, Fecha and Kind are the keys ApplyResponse uses to claim response lines.
    /// </summary>
    private sealed record Item(FacturacionRecordEntity Row, FacturacionRecord? Alta, FacturacionAnulacionRecord? Anul,
        FacturacionChainEntry? Prev, string Kind, string NumSerie, string Fecha);
}
