using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Schema;
using Microsoft.EntityFrameworkCore;
using VerifactuDll.AEAT.Common;
using VerifactuDll.AEAT.Common.Auth;
using VerifactuDll.AEAT.Common.Http;
using VerifactuDll.Domain.Common;
using VerifactuDll.Domain.Common.Enums;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Domain.Verifactu.Xml;
using VerifactuDll.Infrastructure;
using VerifactuDll.Infrastructure.Entities;
using VerifactuDll.AEAT.Verifactu;
using VerifactuDll.Application.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace VerifactuDll.Application.Verifactu
{
    /// <summary>
    /// Result of building an invoice QR code; every field is nullable so one shape can carry either
    /// the invoice data and link or just an error message.
    /// </summary>
    public sealed record VerifactuInvoiceQrResult(
        string? Url,
        string? Nif,
        string? NumSerie,
        string? Fecha,
        decimal? Importe,
        string? RecordStatus,
        string? Environment,
        string? Hash,
        string? Error)
    {
        /// <summary>
        /// Builds a failure result: the positional arguments set all eight data fields to null and
        /// only Error gets the given text, which may itself be null.
        /// </summary>
        public static VerifactuInvoiceQrResult Fail(string? error) =>
            new(null, null, null, null, null, null, null, null, error);
    }

    /// <summary>
    /// Flat summary row for one record, pairing its hash with the previous one; PreviousHash is
    /// nullable and NextRetryAt is null when no retry time is stored.
    /// </summary>
    public sealed record VerifactuMonitorRecordDto(
        long Id,
        long InvoiceId,
        string InvoiceNumber,
        string RecordKind,
        string Status,
        string IssuerNif,
        string? PreviousHash,
        string CurrentHash,
        bool IsFirst,
        int SubmissionCount,
        DateTime? NextRetryAt,
        DateTime CreatedAt);

    /// <summary>
    /// Detail view wrapping the summary row with the stored payload text, an optional canonical
    /// payload and read-only lists of submissions and events.
    /// </summary>
    public sealed record VerifactuMonitorDetailDto(
        VerifactuMonitorRecordDto Record,
        string RecordPayload,
        string? CanonicalPayload,
        IReadOnlyList<VerifactuMonitorSubmissionDto> Submissions,
        IReadOnlyList<VerifactuMonitorEventDto> Events);
}
