/*
 * Rebuilds the VeriFactu QR URL, and optionally a PNG of it, for an invoice already registered in
 * the current store. GetPayloadAsync loads the stored record and deserializes its JSON payload. It
 * then reads the store's environment and passes issuer, series, issue date and total to the
 * payload builder. GetImageAsync reuses that result and renders the URL with the image generator.
 * Failures come back as result objects carrying an error code.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VerifactuDll.Application.Ports;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Entities;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Re-derives the printable VeriFactu QR payload for a stored factura registro.
/// The registro payload (with its series/prefix) is the authoritative input, so the
/// QR always matches the registro's series.
/// </summary>
public class VerifactuInvoiceQrService : IVerifactuInvoiceQrService
{
    private readonly VerifactuDbContext _db;
    private readonly IVerifactuStoreContext _storeContext;
    private readonly Application.Ports.IVerifactuConfiguration _configuration;
    private readonly IVerifactuQrPayloadBuilder _payloadBuilder;
    private readonly IVerifactuQrImageGenerator _imageGenerator;

    public VerifactuInvoiceQrService(
        VerifactuDbContext db,
        IVerifactuStoreContext storeContext,
        Application.Ports.IVerifactuConfiguration configuration,
        IVerifactuQrPayloadBuilder payloadBuilder,
        IVerifactuQrImageGenerator imageGenerator)
    {
        _db = db;
        _storeContext = storeContext;
        _configuration = configuration;
        _payloadBuilder = payloadBuilder;
        _imageGenerator = imageGenerator;
    }

    public async Task<VerifactuInvoiceQrResult> GetPayloadAsync(long invoiceId, CancellationToken ct = default)
    {
        // Filtering by the current StoreId keeps an invoice id belonging to another store from
        // being resolved here.
        FacturacionRecordEntity? entity = await _db.FacturacionRecords
            .FirstOrDefaultAsync(r => r.InvoiceId == invoiceId && r.StoreId == _storeContext.StoreId, ct);
        if (entity == null)
        {
            return VerifactuInvoiceQrResult.Fail("record_not_found");
        }

        Domain.Verifactu.FacturacionRecord record;
        try
        {
            // Only a JsonException becomes invalid_record; any other deserialization error
            // propagates.
            record = FacturacionRecordJson.Deserialize(entity.RecordPayload);
        }
        catch (JsonException)
        {
            return VerifactuInvoiceQrResult.Fail("invalid_record");
        }

        // When there is no configuration or no Environment value, "SANDBOX" is passed to the
        // builder.
        var env = (await _configuration.GetForStoreAsync(_storeContext.StoreId, ct))?.Environment ?? "SANDBOX";
        // Build the QR data from the registro itself.
        var data = new VerifactuQrData(record.Nif, record.NumSerieFactura, record.FechaExpedicion, record.ImporteTotal, null);
        var built = _payloadBuilder.Build(data, env);
        // A builder error is passed through; a missing URL without an error reports
        // invalid_record.
        if (built.Error != null || built.Url == null)
        {
            return VerifactuInvoiceQrResult.Fail(built.Error ?? "invalid_record");
        }

        // The date is returned as dd-MM-yyyy, while status and current hash come from the stored
        // entity rather than the payload.
        return new VerifactuInvoiceQrResult(
            built.Url,
            record.Nif,
            record.NumSerieFactura,
            record.FechaExpedicion.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            record.ImporteTotal,
            entity.Status,
            env,
            entity.CurrentHash,
            null);
    }

    public async Task<VerifactuInvoiceQrImageResult> GetImageAsync(long invoiceId, int sizePx, CancellationToken ct = default)
    {
        var payload = await GetPayloadAsync(invoiceId, ct);
        if (payload.Error != null || payload.Url == null)
        {
            return VerifactuInvoiceQrImageResult.Fail(payload.Error ?? "invalid_record");
        }

        // sizePx is passed on unchecked; a generator error, or a missing PNG, fails with that
        // error or with invalid_size.
        var img = _imageGenerator.GeneratePng(payload.Url, sizePx);
        return img.Error != null || img.Png == null
            ? VerifactuInvoiceQrImageResult.Fail(img.Error ?? "invalid_size")
            : VerifactuInvoiceQrImageResult.Ok(img.Png);
    }
}
