using System;

namespace VerifactuDll.Engine;

/// <summary>
/// Snapshot de estado operativo Verifactu (FASE 2). Read-only:
/// agregados sobre <c>VfRecord</c> + estado del cliente + reloj inyectable.
/// Esquema estable — no cambiar nombres de campo.
/// </summary>
/// <param name="Pending">Registros Pending (en cola inicial)</param>
/// <param name="Submitted">Registros Submitted (en vuelo)</param>
/// <param name="Accepted">Registros Accepted</param>
/// <param name="AcceptedWithErrors">Registros AcceptedWithErrors</param>
/// <param name="Rejected">Registros Rejected</param>
/// <param name="RetryPending">Registros RetryPending (pendiente de reintento)</param>
/// <param name="Failed">Registros Failed</param>
/// <param name="Total">Suma de todos los registros</param>
/// <param name="VerifactuEnabled">Estado del flag Settings.VerifactuEnabled</param>
/// <param name="Environment">Entorno (Pre/Pro) del cliente</param>
public sealed record VfStats(
    int Pending,
    int Submitted,
    int Accepted,
    int AcceptedWithErrors,
    int Rejected,
    int RetryPending,
    int Failed,
    int Total,
    bool VerifactuEnabled,
    string Environment)
{
    /// <summary>Registros pendientes de envio (Pending + RetryPending) (C2.10.1)</summary>
    public int Unsent { get; init; } // C2.10.1

    /// <summary>FechaCreacion del peor pendiente, o null si no hay (C2.10.1)</summary>
    public DateTime? OldestPendingAt { get; init; } // C2.10.1

    /// <summary>NumSerieFactura del peor pendiente, o null si no hay (C2.10.1)</summary>
    public string? OldestPendingNum { get; init; } // C2.10.1

    /// <summary>Ultima aceptacion AEAT (UTC), o null si no hay (C2.10.3)</summary>
    public DateTime? LastOkAt { get; init; } // C2.10.3

    /// <summary>Proximo intento programado (UTC), o null si no hay (C2.10.3)</summary>
    public DateTime? NextAttemptAt { get; init; } // C2.10.3

    /// <summary>Motivo de bloqueo, o null si no hay (C2.10.3, valores: "circuit-open" / "tls-trust")</summary>
    public string? Blocked { get; init; } // C2.10.3

    /// <summary>Ultimo error operativo, o null si no hay (C2.10.4 ALTA)</summary>
    public string? LastError { get; init; } // C2.10.4 ALTA

    /// <summary>Tipo de fallo tokenizado (TIMEOUT/TLS/HTTP_5XX/SOAP/XML/SIN_RED/AEAT_REJECT/OTRO), o null (C2.10.4 ALTA)</summary>
    public string? LastErrorCode { get; init; } // C2.10.4 ALTA

    /// <summary>Fecha del ultimo error (UTC), o null (C2.10.4 ALTA)</summary>
    public DateTime? LastErrorAt { get; init; } // C2.10.4 ALTA

    /// <summary>Fecha del ultimo envio a la AEAT (UTC, sea OK o error), o null si no hubo envios (C2.10.4 MEDIA-1)</summary>
    public DateTime? LastSendAt { get; init; } // C2.10.4 MEDIA-1 (reformulado nombre "last-send-at")

    /// <summary>Segundos restantes hasta NextAttemptAt (UTC), o null si no hay NextAttemptAt o ya paso, o Blocked!=null (C2.10.4 MEDIA-3)</summary>
    public int? WaitSeconds { get; init; } // C2.10.4 MEDIA-3

    /// <summary>Fecha de paso a modo produccion normativo, o null si no aplica (FASE 16c.3)</summary>
    public DateTime? LiveAt { get; init; } // 16c.3

    /// <summary>Fecha de expiracion del certificado, o null si no aplica (FASE 16c.3)</summary>
    public DateTime? CertificateExpiresAt { get; init; } // 16c.3
}
