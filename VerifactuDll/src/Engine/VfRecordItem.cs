using System;

namespace VerifactuDll.Engine;

/// <summary>
/// Item resumido de un registro de facturacion (FASE 2). Proyecta <c>VfRecord</c>
/// SIN el XML completo (<c>RecordXml</c>) ni <c>Aeat*</c> join: es seguro para serializar
/// y mostrar en la UI administrativa local.
///
/// C2.10.5: rename zero-drift de <c>AeatStatus</c> -> <c>Status</c> (norma Verifactu usa "EstadoRegistro").
/// </summary>
/// <param name="Id">Id del registro</param>
/// <param name="InvoiceId">Id de la factura asociada</param>
/// <param name="InvoiceNumber">Numero de factura (Invoice.Number)</param>
/// <param name="RecordKind">FACTURA/ANULACION/RECTIFICATIVA</param>
/// <param name="Status">Pending/Accepted/Rejected/Error/Duplicate</param>
/// <param name="IssuerNif">NIF del emisor</param>
/// <param name="PreviousHash">Huella previa (null si primer registro)</param>
/// <param name="CurrentHash">Huella propia</param>
/// <param name="IsFirst">True para el primer registro del emisor</param>
/// <param name="SubmissionCount">Intentos de envio</param>
/// <param name="CreatedAt">Creacion UTC</param>
public sealed record VfRecordItem(
    long Id,
    long InvoiceId,
    string? InvoiceNumber,
    string RecordKind,
    string Status,
    string IssuerNif,
    string? PreviousHash,
    string CurrentHash,
    bool IsFirst,
    int SubmissionCount,
    DateTime CreatedAt)
{
    /// <summary>UID de factura (nullable, anulaciones por NumSerie)</summary>
    public string? InvoiceUid { get; init; }

    /// <summary>Proximo reintento (null = sin reintento programado)</summary>
    public DateTime? NextRetryAt { get; init; }

    /// <summary>HTTP/SOAP del intento ultimo (null si aceptado)</summary>
    public string? TransportErrorCode { get; init; }

    /// <summary>Codigo AEAT del ultimo intento (null si aceptado)</summary>
    public int? AeatErrorCode { get; init; }

    /// <summary>Motivo AEAT del ultimo intento (null si aceptado)</summary>
    public string? AeatErrorMessage { get; init; }

    /// <summary>Codigo Seguro Verificacion (null hasta aceptacion AEAT)</summary>
    public string? Csv { get; init; }

    /// <summary>True si el registro se genero en modo pruebas (antes del paso a produccion).
    /// FASE 16c.3. null si no aplica (p.ej. lista sin metadata de modo).</summary>
    public bool? BeforeLive { get; init; }
}
