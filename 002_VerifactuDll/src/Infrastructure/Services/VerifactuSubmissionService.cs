/*
 * Moves stored invoice records through a status-driven submission queue. ProcessDueAsync picks the
 * due PENDING and RETRY_PENDING ids, passes each one to SubmitAsync and counts the outcomes.
 * RetryAsync and RequeueInterruptedAsync put records back into RETRY_PENDING with NextRetryAt
 * cleared, so the next cycle picks them up at once. GetStatsAsync counts records per status, and
 * InternalFailureAsync marks a record FAILED, adding an attempt row and an INTERNAL_FAILURE event.
 * Entity changes go through the shared DbContext and are stored only when SaveChangesAsync runs.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VerifactuDll.Application.Ports;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Entities;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// 队列驱动的 VeriFactu 提交服务。
/// 扫描到期的 PENDING/RETRY_PENDING 记录并逐条提交，
/// 回写记录状态 + 提交子表 + 审计事件。
/// </summary>
public partial class VerifactuSubmissionService : IVerifactuSubmissionService
{
    /// <summary>
    /// Limits the error text kept on the submission row. The event payload in InternalFailureAsync
    /// uses its own 500-character cut.
    /// </summary>
    private const int MaxErrorMessageLength = 1500;

    private readonly VerifactuDbContext _db;
    private readonly IVerifactuConfiguration _configuration;
    private readonly IVerifactuClient _client;
    private readonly IVerifactuXmlMapper _xmlMapper;
    private readonly IVerifactuXmlValidator _xmlValidator;
    private readonly IVerifactuResponseProcessor _processor;
    private readonly ILogger<VerifactuSubmissionService> _logger;
    private readonly VerifactuEventWriter _events;


    public VerifactuSubmissionService(
        VerifactuDbContext db,
        IVerifactuConfiguration configuration,
        IVerifactuClient client,
        IVerifactuXmlMapper xmlMapper,
        IVerifactuXmlValidator xmlValidator,
        IVerifactuResponseProcessor processor,
        ILogger<VerifactuSubmissionService> logger,
        VerifactuEventWriter events)
    {
        _db = db;
        _configuration = configuration;
        _client = client;
        _xmlMapper = xmlMapper;
        _xmlValidator = xmlValidator;
        _processor = processor;
        _logger = logger;
        _events = events;
    }

    /// <summary>
    /// 轮询到期记录：PENDING/RETRY_PENDING 且 NextRetryAt 已到。
    /// 逐条调用 SubmitAsync，统计各状态条数返回。
    /// </summary>
    public async Task<SubmissionCycleResult> ProcessDueAsync(CancellationToken ct = default)
    {
        // The time is read once so every row is compared with the same instant. A null NextRetryAt
        // counts as due straight away.
        var now = DateTime.UtcNow;

        // Only ids are loaded, in ascending order, so lower ids are submitted first and each one
        // is passed by id to SubmitAsync.
        var due = await _db.FacturacionRecords
            .Where(r =>
                (r.Status == "PENDING"
                 || r.Status == "RETRY_PENDING")
                && (r.NextRetryAt == null || r.NextRetryAt <= now))
            .OrderBy(r => r.Id)
            .Select(r => r.Id)
            .ToListAsync(ct);

        int accepted = 0, acceptedWithErrors = 0, rejected = 0, retryPending = 0, failed = 0, skipped = 0;

        foreach (var id in due)
        {
            var result = await SubmitAsync(id, ct);
            // A result whose Error is "skipped" counts only as skipped, whatever its Status.
            // Statuses outside the five cases below are not counted anywhere.
            if (result.Error == "skipped") { skipped++; continue; }

            switch (result.Status)
            {
                case "ACCEPTED": accepted++; break;
                case "ACCEPTED_WITH_ERRORS": acceptedWithErrors++; break;
                case "REJECTED": rejected++; break;
                case "RETRY_PENDING": retryPending++; break;
                case "FAILED": failed++; break;
            }
        }

        // Processed is the number of due ids, skipped ones included, so it can exceed the sum of
        // the outcome counters.
        return new SubmissionCycleResult(
            Processed: due.Count,
            Skipped: skipped,
            Accepted: accepted,
            AcceptedWithErrors: acceptedWithErrors,
            Rejected: rejected,
            RetryPending: retryPending,
            Failed: failed);
    }

    /// <summary>
    /// 手动重试记录：将状态重置为 RETRY_PENDING 让下一轮处理。
    /// </summary>
    public async Task<VerifactuRetryResult> RetryAsync(long facturacionRecordId, CancellationToken ct = default)
    {
        var entity = await _db.FacturacionRecords
            .FirstOrDefaultAsync(r => r.Id == facturacionRecordId, ct);

        if (entity is null)
            return new VerifactuRetryResult(null, "record_not_found");

        // Accepted records and records already queued or in flight are left unchanged. Any other
        // status, such as REJECTED or FAILED, falls through to the requeue below.
        switch (entity.Status)
        {
            case "ACCEPTED":
            case "ACCEPTED_WITH_ERRORS":
                return new VerifactuRetryResult(entity.Id, "already_accepted");

            case "PENDING":
            case "RETRY_PENDING":
            case "SUBMITTED":
                return new VerifactuRetryResult(entity.Id, "already_queued");
        }

        // Clearing NextRetryAt makes the record due on the next ProcessDueAsync. The event is
        // written after the save, so a failed save leaves no MANUAL_REQUEUE event.
        entity.Status = "RETRY_PENDING";
        entity.NextRetryAt = null;
        await _db.SaveChangesAsync(ct);
        await _events.WriteAsync(entity.Id, entity.StoreId, "MANUAL_REQUEUE", null, ct);

        _logger.LogInformation("VeriFactu record {RecordId} manually requeued", entity.Id);
        return new VerifactuRetryResult(entity.Id, null);
    }

    /// <summary>
    /// 启动兜底：将残留 SUBMITTED（进程中断）记录拉回 RETRY_PENDING，重新进入队列。
    /// </summary>
    public async Task<int> RequeueInterruptedAsync(CancellationToken ct = default)
    {
        // Loads every record still marked SUBMITTED, resets them all and saves them in one batch.
        // The save is skipped when there are none, and the returned count is the number of records
        // reset.
        var stuck = await _db.FacturacionRecords
            .Where(r => r.Status == "SUBMITTED")
            .ToListAsync(ct);

        foreach (var entity in stuck)
        {
            entity.Status = "RETRY_PENDING";
            entity.NextRetryAt = null;
        }
        if (stuck.Count > 0)
            await _db.SaveChangesAsync(ct);

        return stuck.Count;
    }

    /// <summary>
    /// 队列统计：各状态条数。
    /// </summary>
    public async Task<VerifactuQueueStats> GetStatsAsync(CancellationToken ct = default)
    {
        var groups = await _db.FacturacionRecords
            .GroupBy(r => r.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // A status with no rows counts as 0. Statuses not named below are left out of the stats.
        int Count(string status) => groups.FirstOrDefault(g => g.Status == status)?.Count ?? 0;

        return new VerifactuQueueStats(
            Count("PENDING"),
            Count("SUBMITTED"),
            Count("ACCEPTED"),
            Count("ACCEPTED_WITH_ERRORS"),
            Count("REJECTED"),
            Count("RETRY_PENDING"),
            Count("FAILED"));
    }

    // ─────────────────────────────────────────────
    //  内部故障处理
    // ─────────────────────────────────────────────

    private async Task<VerifactuProcessResult> InternalFailureAsync(
        FacturacionRecordEntity entity, string message, CancellationToken ct)
    {
        // The attempt number is the count of existing submission rows plus one, so a record with
        // two earlier attempts gets 3.
        var attempt = await _db.FacturacionSubmissions
            .CountAsync(s => s.FacturacionRecordId == entity.Id, ct) + 1;

        // FAILED with no NextRetryAt keeps the record out of ProcessDueAsync. Only RetryAsync
        // returns it to the queue.
        entity.Status = "FAILED";
        entity.NextRetryAt = null;

        _db.FacturacionSubmissions.Add(new FacturacionSubmissionEntity
        {
            StoreId = entity.StoreId,
            FacturacionRecordId = entity.Id,
            AttemptNumber = attempt,
            Status = "FAILED",
            AeatErrorMessage = message.Length > MaxErrorMessageLength
                ? message[..MaxErrorMessageLength]
                : message,
            SubmittedAt = DateTime.UtcNow,
            CompletedAt = DateTime.UtcNow
        });

        // The status change and the new attempt row are stored together in one save, before the
        // log entry and the event.
        await _db.SaveChangesAsync(ct);

        _logger.LogError("VeriFactu record {RecordId} internal submission failure: {Message}", entity.Id, message);
        await _events.WriteAsync(entity.Id, entity.StoreId,
            "INTERNAL_FAILURE",
            new { error = message.Length > 500 ? message[..500] : message },
            ct);
        return new VerifactuProcessResult("FAILED", null, null);
    }
}
