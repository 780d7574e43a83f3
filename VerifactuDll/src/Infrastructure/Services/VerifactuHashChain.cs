using System.Security.Cryptography;
using System.Text;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>Resultado del cálculo de huella, con el input canónico para auditoría.</summary>
public sealed record HashChainResult(string? Huella, string? PreviousHash, string? CanonicalInput, bool IsFirst, string? Error);

/// <summary>
/// Calculador de la cadena de hash Verifactu: la huella es el SHA-256 (hex en
/// mayúsculas) de la cadena canónica del registro, que incluye la huella del
/// registro anterior. <see cref="LastEntry"/> consulta el último registro del
/// emisor en el espejo local.
/// </summary>
public sealed class VerifactuHashChain
{
    /// <summary>
    /// Database context used only by LastEntry; Compute and ComputeAnulacion never touch it.
    /// </summary>
    private readonly VerifactuDbContext _db;
    public VerifactuHashChain(VerifactuDbContext db) => _db = db;

    /// <summary>
    /// Accepts exactly 64 uppercase hex characters, the form Sha256Hex produces; lowercase hex is
    /// rejected, so a stored hash must not be lowercased before chaining.
    /// </summary>
    public static bool IsValidHuella(string? h)
    {
        if (h is null || h.Length != 64) return false;
        foreach (var c in h)
            if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return false;
        return true;
    }

    /// <summary>Calcula la huella de un alta. previousHash vacío/null = primer registro (huella inicial "").</summary>
    public HashChainResult Compute(FacturacionRecord rec, string? previousHash)
    {
        // Null, empty or whitespace-only previous hash all mean first record of the chain, hashed
        // with an empty Huella field.
        var isFirst = string.IsNullOrWhiteSpace(previousHash);
        var prev = isFirst ? "" : previousHash!.Trim();
        // Checked before the record so a malformed previous hash is reported even when the record
        // is also invalid; IsFirst is false here.
        if (!isFirst && !IsValidHuella(prev))
            return new HashChainResult(null, previousHash, null, false, "invalid_previous_hash");
        // Date, amounts and timestamp are not validated here; only the text fields that identify
        // the invoice.
        if (rec is null || string.IsNullOrWhiteSpace(rec.Nif) || string.IsNullOrWhiteSpace(rec.NumSerieFactura) || string.IsNullOrWhiteSpace(rec.TipoFactura))
            return new HashChainResult(null, previousHash, null, isFirst, "invalid_record");

        // The returned PreviousHash is the trimmed value actually hashed, not the raw argument, so
        // audits can replay CanonicalInput exactly.
        var canonical = CanonicalAlta(rec, prev);
        return new HashChainResult(Sha256Hex(canonical), prev, canonical, isFirst, null);
    }

    /// <summary>Calcula la huella de una anulación (mismo algoritmo, campos canónicos de anulación).</summary>
    public HashChainResult ComputeAnulacion(FacturacionAnulacionRecord rec, string? previousHash)
    {
        var isFirst = string.IsNullOrWhiteSpace(previousHash);
        var prev = isFirst ? "" : previousHash!.Trim();
        if (!isFirst && !IsValidHuella(prev))
            return new HashChainResult(null, previousHash, null, false, "invalid_previous_hash");
        // Cancellation records need only issuer and series number; there is no type or amount
        // field in their canonical string.
        if (rec is null || string.IsNullOrWhiteSpace(rec.NifEmisorAnulado) || string.IsNullOrWhiteSpace(rec.NumSerieFacturaAnulada))
            return new HashChainResult(null, previousHash, null, isFirst, "invalid_record");

        var canonical = CanonicalAnulacion(rec, prev);
        return new HashChainResult(Sha256Hex(canonical), prev, canonical, isFirst, null);
    }

    /// <summary>Cadena canónica de alta, campos en orden fijo.</summary>
    public static string CanonicalAlta(FacturacionRecord rec, string previousHash)
        => "IDEmisorFactura=" + V(rec.Nif)
         + "&NumSerieFactura=" + V(rec.NumSerieFactura)
         + "&FechaExpedicionFactura=" + Num.Date(rec.FechaExpedicion)
         + "&TipoFactura=" + V(rec.TipoFactura)
         + "&CuotaTotal=" + Num.Amount(rec.CuotaTotal)
         + "&ImporteTotal=" + Num.Amount(rec.ImporteTotal)
         + "&Huella=" + V(previousHash)
         + "&FechaHoraHusoGenRegistro=" + Num.DateTimeHuso(rec.FechaHoraHusoGenRegistro);

    /// <summary>Cadena canónica de anulación, campos en orden fijo.</summary>
    public static string CanonicalAnulacion(FacturacionAnulacionRecord rec, string previousHash)
        => "IDEmisorFacturaAnulada=" + V(rec.NifEmisorAnulado)
         + "&NumSerieFacturaAnulada=" + V(rec.NumSerieFacturaAnulada)
         + "&FechaExpedicionFacturaAnulada=" + Num.Date(rec.FechaExpedicionFacturaAnulada)
         + "&Huella=" + V(previousHash)
         + "&FechaHoraHusoGenRegistro=" + Num.DateTimeHuso(rec.FechaHoraHusoGenRegistro);

    /// <summary>
    /// Convert.ToHexString emits uppercase hex, 64 chars for SHA-256, which is what IsValidHuella
    /// expects of the next record's previous hash.
    /// </summary>
    public static string Sha256Hex(string input)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(input)));

    /// <summary>Trim defensivo de cada campo.</summary>
    private static string V(string? s) => (s ?? "").Trim();

    /// <summary>Último registro de facturación del emisor en el espejo local (null si no hay; primer registro usa huella inicial "").</summary>
    public FacturacionChainEntry? LastEntry(string issuerNif)
    {
        // Without a context the issuer is treated as having no prior record, i.e. the next hash
        // starts a new chain.
        if (_db is null) return null;
        // Highest Id is taken as the latest record, so chain order relies on Ids increasing with
        // insertion order.
        var row = _db.FacturacionRecords.Where(r => r.IssuerNif == issuerNif).OrderByDescending(r => r.Id).FirstOrDefault();
        return row is null ? null : StoredRecords.ToChainEntry(row);
    }
}
