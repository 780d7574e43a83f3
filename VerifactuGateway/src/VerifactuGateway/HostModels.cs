/*
 * Plain settable classes that request JSON is deserialized into; CertUpload is read by the
 * certificate upload route.
 */
namespace VerifactuGateway;

internal sealed class CertUpload
{
    public string? PfxBase64 { get; set; }
    public string? Password { get; set; }
}

internal sealed class LineDto
{
    public decimal Amount { get; set; }
    public decimal TaxRate { get; set; }
}

internal sealed class SustDto
{
    public string? NifEmisor { get; set; }
    public string? NumSerieFacturaEmisor { get; set; }
    public DateTime? FechaExpedicionFacturaEmisor { get; set; }
}

internal sealed class StoreDto
{
    /// <summary>
    /// Defaults to 1 when the body omits it, the same id HostStoreContext reports.
    /// </summary>
    public long StoreId { get; set; } = 1;
    public string? TaxId { get; set; }
    public string? LegalName { get; set; }
    public string? Name { get; set; }
    public string? TimeZone { get; set; }
}
