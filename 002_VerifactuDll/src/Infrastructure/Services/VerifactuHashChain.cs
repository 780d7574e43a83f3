/*
 * Computes the SHA-256 fingerprint (huella) of VeriFactu alta and anulación registros and links
 * each one to the previous fingerprint of the same issuer. The Build methods fetch the issuer's
 * most recent record through IPreviousRecordRepository. They pass its huella, or an empty string
 * when there is none, to the Compute methods. Those methods check the previous hash, format the
 * dates with the invariant culture and hand the fields to VerifactuHash, which builds the
 * key=value input and hashes it. Each result carries the hash, the previous hash, the exact input,
 * a first-in-chain flag and an error code.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Computes VeriFactu record fingerprints (huella) and chains consecutive registros
/// inside their issuer. A record's own hash covers the hash of the previous registro,
/// so the chain cannot be silently edited or skipped.
/// </summary>
public class VerifactuHashChain : IVerifactuHashChain
{
    private readonly IPreviousRecordRepository _previous;

    public VerifactuHashChain(IPreviousRecordRepository previous)
    {
        _previous = previous;
    }

    public HashChainResult Compute(FacturacionRecord record, string? previousHash)
    {
        // When the previous hash fails VerifactuHuella.IsValidOrEmpty, no hash is computed: hash
        // and input are null, the rejected value is echoed back and the error is
        // invalid_previous_hash.
        if (!VerifactuHuella.IsValidOrEmpty(previousHash))
        {
            return new HashChainResult(null, previousHash, null, false, "invalid_previous_hash");
        }

        // Formatting with the invariant culture keeps the hashed text independent of the server's
        // locale, so the same record always yields the same hash.
        var fecha = record.FechaExpedicion.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        // This format also uses the invariant culture, like the date above; the zzz offset yields e.g.
        // "+01:00".
        var generatedAt = record.FechaHoraHusoGenRegistro.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        // The input string is returned alongside the hash so the exact hashed text can be stored
        // or inspected; VerifactuHash.Compute rebuilds the same string from the same arguments.
        var input = VerifactuHash.BuildInput(
            record.Nif,
            record.NumSerieFactura,
            fecha,
            record.TipoFactura,
            record.CuotaTotal,
            record.ImporteTotal,
            previousHash,
            generatedAt);

        var rawHash = VerifactuHash.Compute(
            record.Nif,
            record.NumSerieFactura,
            fecha,
            record.TipoFactura,
            record.CuotaTotal,
            record.ImporteTotal,
            previousHash,
            generatedAt);

        // The fourth value is true when previousHash is null or empty, meaning this record opens
        // the issuer's chain.
        return new HashChainResult(
            rawHash,
            previousHash,
            input,
            string.IsNullOrEmpty(previousHash),
            null);
    }

    public async Task<HashChainResult> BuildAsync(FacturacionRecord record, string issuerNif, CancellationToken ct = default)
    {
        // The issuer's most recent record supplies the previous huella; with no record, the empty
        // string makes this the first link.
        var prev = await _previous.GetMostRecentAsync(issuerNif, ct);
        return Compute(record, prev?.Huella ?? string.Empty);
    }

    /// <summary>Computa la Huella del registro de anulación (spec: las huellas difieren).</summary>
    public HashChainResult ComputeAnulacion(FacturacionAnulacionRecord record, string? previousHash)
    {
        if (!VerifactuHuella.IsValidOrEmpty(previousHash))
        {
            return new HashChainResult(null, previousHash, null, false, "invalid_previous_hash");
        }

        // The anulación input covers the cancelled invoice's issuer, series and issue date plus
        // the chain fields, with no type or amounts, so its hash differs from the alta hash of the
        // same invoice.
        var fecha = record.FechaExpedicionFacturaAnulada.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        var generatedAt = record.FechaHoraHusoGenRegistro.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        var input = VerifactuHash.BuildAnulacionInput(
            record.NifEmisorAnulado,
            record.NumSerieFacturaAnulada,
            fecha,
            previousHash,
            generatedAt);

        var hash = VerifactuHash.ComputeAnulacion(
            record.NifEmisorAnulado,
            record.NumSerieFacturaAnulada,
            fecha,
            previousHash,
            generatedAt);

        return new HashChainResult(
            hash,
            previousHash,
            input,
            string.IsNullOrEmpty(previousHash),
            null);
    }

    /// <summary>Encadena la anulación al último registro del emisor.</summary>
    public async Task<HashChainResult> BuildAnulacionAsync(FacturacionAnulacionRecord record, string issuerNif, CancellationToken ct = default)
    {
        // Uses the same most-recent lookup as BuildAsync, so an anulación links to whatever record
        // the repository returns for this issuer.
        var prev = await _previous.GetMostRecentAsync(issuerNif, ct);
        return ComputeAnulacion(record, prev?.Huella ?? string.Empty);
    }
}

/// <summary>
/// Builds the hash input as field=value pairs joined by &amp; in a fixed order and hashes its UTF-8
/// bytes with SHA-256.
/// </summary>
internal static class VerifactuHash
{
    /// <summary>
    /// Every field is trimmed and null becomes empty; amounts use F2 with a dot, so 12.5 gives
    /// 12.50, 100 gives 100.00 and 1234.567 gives 1234.57. With no previous record the pair reads
    /// "Huella=" with nothing after it.
    /// </summary>
    public static string BuildInput(
        string issuerNif,
        string seriesNumber,
        string issueDate,
        string invoiceKind,
        decimal totalTax,
        decimal totalAmount,
        string previousHash,
        string generatedAt)
    {
        // Amounts use two decimals and the fields keep the official order.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"IDEmisorFactura={Trim(issuerNif)}" +
            $"&NumSerieFactura={Trim(seriesNumber)}" +
            $"&FechaExpedicionFactura={Trim(issueDate)}" +
            $"&TipoFactura={Trim(invoiceKind)}" +
            $"&CuotaTotal={totalTax.ToString("F2", CultureInfo.InvariantCulture)}" +
            $"&ImporteTotal={totalAmount.ToString("F2", CultureInfo.InvariantCulture)}" +
            $"&Huella={Trim(previousHash)}" +
            $"&FechaHoraHusoGenRegistro={Trim(generatedAt)}");
    }

    /// <summary>
    /// Hashes exactly the string BuildInput returns, so the returned input and hash always match
    /// for the same arguments.
    /// </summary>
    public static string Compute(
        string issuerNif,
        string seriesNumber,
        string issueDate,
        string invoiceKind,
        decimal totalTax,
        decimal totalAmount,
        string previousHash,
        string generatedAt)
    {
        var input = BuildInput(issuerNif, seriesNumber, issueDate, invoiceKind, totalTax, totalAmount, previousHash, generatedAt);
        // Convert.ToHexString emits uppercase, so the 32-byte digest becomes 64 uppercase hex
        // digits.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Input de Huella del registro de anulación: IDEmisorFacturaAnulada,
    /// NumSerieFacturaAnulada, FechaExpedicionFacturaAnulada, Huella anterior y momento de generación.
    /// </summary>
    public static string BuildAnulacionInput(
        string issuerNifAnulado,
        string seriesNumberAnulada,
        string issueDateAnulada,
        string previousHash,
        string generatedAt)
    {
        // Same trimming and invariant-culture rules as BuildInput, but with only the five fields,
        // in the order written.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"IDEmisorFacturaAnulada={Trim(issuerNifAnulado)}" +
            $"&NumSerieFacturaAnulada={Trim(seriesNumberAnulada)}" +
            $"&FechaExpedicionFacturaAnulada={Trim(issueDateAnulada)}" +
            $"&Huella={Trim(previousHash)}" +
            $"&FechaHoraHusoGenRegistro={Trim(generatedAt)}");
    }

    public static string ComputeAnulacion(
        string issuerNifAnulado,
        string seriesNumberAnulada,
        string issueDateAnulada,
        string previousHash,
        string generatedAt)
    {
        var input = BuildAnulacionInput(issuerNifAnulado, seriesNumberAnulada, issueDateAnulada, previousHash, generatedAt);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// A null-tolerant trim used on every field, so surrounding whitespace never changes a hash.
    /// </summary>
    private static string Trim(string? s) => (s ?? string.Empty).Trim();
}
