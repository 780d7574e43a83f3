/*
 * Immutable records carry monitoring data: per-attempt submission results, logged events,
 * aggregate status counts with environment and certificate state, and paging and filter parameters
 * for searches.
 */
using System;

namespace VerifactuDll.Application.Verifactu;

public sealed record VerifactuMonitorSubmissionDto(
    long Id,
    int AttemptNumber,
    string Status,
    string? TransportErrorCode,
    string? AeatEstadoEnvio,
    string? AeatEstadoRegistro,
    int? AeatErrorCode,
    string? AeatErrorMessage,
    string? Csv,
    DateTime SubmittedAt,
    DateTime? CompletedAt);

public sealed record VerifactuMonitorEventDto(
    long Id,
    string EventType,
    string? EventData,
    DateTime CreatedAt);

public sealed record VerifactuMonitorStatsDto(
    int Pending,
    int Submitted,
    int Accepted,
    int AcceptedWithErrors,
    int Rejected,
    int RetryPending,
    int Failed,
    int Total,
    bool VerifactuEnabled,
    string Environment,
    string CertificateStatus,
    DateTime? CertificateExpiresAt);

/// <summary>
/// Omitted arguments default to page 1 with 20 rows per page, and to null Status and RecordKind.
/// </summary>
public sealed record VerifactuMonitorSearchQuery(
    int Page = 1,
    int PageSize = 20,
    string? Status = null,
    string? RecordKind = null);
