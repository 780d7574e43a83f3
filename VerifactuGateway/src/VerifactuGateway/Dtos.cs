/*
 * Request bodies for queuing and for cancelling an invoice, each turned into the library's input
 * records by its To methods. EnqueueDto maps totals, lines and referenced invoices into an invoice
 * input. Both DTOs build the store input with the same defaults. A missing issue date becomes the
 * local current time.
 */
using VerifactuDll.Application.Inputs;

namespace VerifactuGateway;

internal sealed class EnqueueDto
{
    public long InvoiceId { get; set; }
    public string InvoiceType { get; set; } = "SIMPLIFIED";
    public string InvoiceNumber { get; set; } = "";
    public string? InvoiceUid { get; set; }
    public DateTime? IssuedAt { get; set; }
    public decimal Total { get; set; }
    public string? CustomerDocument { get; set; }
    public string? CustomerLegalName { get; set; }
    public string? CustomerName { get; set; }
    public List<LineDto> Items { get; set; } = new();
    public StoreDto Store { get; set; } = new();
    public List<SustDto>? Sustituidas { get; set; }
    public List<SustDto>? Rectificadas { get; set; }
    public string? RectifiedOriginalInvoiceType { get; set; }

    /// <summary>
    /// A null IssuedAt is filled with DateTime.Now when this runs, so two calls can give different
    /// times. A blank RectifiedOriginalInvoiceType is passed as null, and otherwise it is trimmed.
    /// </summary>
    public VerifactuInvoiceInput ToInvoice() =>
        new(
            InvoiceId,
            InvoiceType,
            InvoiceNumber,
            IssuedAt ?? DateTime.Now,
            Total,
            CustomerDocument,
            CustomerLegalName,
            CustomerName,
            null,
            Items.Select(i => new VerifactuInvoiceLineInput(i.Amount, i.TaxRate)).ToList(),
            MapSust(Sustituidas),
            MapSust(Rectificadas),
            string.IsNullOrWhiteSpace(RectifiedOriginalInvoiceType) ? null : RectifiedOriginalInvoiceType.Trim(),
            InvoiceUid);

    /// <summary>
    /// Rows with no issue date are skipped. A null NIF or series number becomes an empty string. A
    /// null or empty input returns null, and so does one where every row is skipped. Two rows where
    /// one lacks a date give a list of one.
    /// </summary>
    private static IReadOnlyList<VerifactuDll.Domain.Verifactu.FacturaSustituida>? MapSust(List<SustDto>? rows)
    {
        if (rows is null || rows.Count == 0) return null;
        var list = new List<VerifactuDll.Domain.Verifactu.FacturaSustituida>();
        foreach (var s in rows)
        {
            if (s.FechaExpedicionFacturaEmisor is null) continue;
            list.Add(new VerifactuDll.Domain.Verifactu.FacturaSustituida(
                (s.NifEmisor ?? "").Trim(),
                (s.NumSerieFacturaEmisor ?? "").Trim(),
                s.FechaExpedicionFacturaEmisor.Value));
        }

        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// A StoreId of 0 or less becomes 1, and a blank time zone becomes "Europe/Madrid".
    /// </summary>
    public VerifactuStoreInput ToStore() =>
        new(
            Store.StoreId <= 0 ? 1 : Store.StoreId,
            Store.TaxId, Store.LegalName, Store.Name,
            string.IsNullOrWhiteSpace(Store.TimeZone) ? "Europe/Madrid" : Store.TimeZone);
}

internal sealed class CancelDto
{
    public long InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public DateTime? IssuedAt { get; set; }
    public string? Status { get; set; } = "ISSUED";
    public string? InvoiceUid { get; set; }
    public StoreDto Store { get; set; } = new();

    public VerifactuCancellationInput ToInput() =>
        new(InvoiceId, InvoiceNumber, IssuedAt ?? DateTime.Now, Status, InvoiceUid);

    /// <summary>
    /// Same store defaults as EnqueueDto.ToStore.
    /// </summary>
    public VerifactuStoreInput ToStore() =>
        new(
            Store.StoreId <= 0 ? 1 : Store.StoreId,
            Store.TaxId, Store.LegalName, Store.Name,
            string.IsNullOrWhiteSpace(Store.TimeZone) ? "Europe/Madrid" : Store.TimeZone);
}
