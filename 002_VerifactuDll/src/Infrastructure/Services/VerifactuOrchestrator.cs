/*
 * Registers invoices and their cancellations as hash-chained billing records, and returns failures
 * as result codes rather than exceptions. Each method first runs its configuration and input
 * checks with no lock held. It then enters a lock keyed by the trimmed issuer NIF. Inside the lock
 * it builds the record, asks the hash chain for the record's fingerprint, persists the record with
 * that chain and writes an audit event. The NIF, trimmed the same way, is both the lock key and
 * the chain key, so "B1 " and "B1" share one lock and one chain.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VerifactuDll.Application.Inputs;
using VerifactuDll.Application.Ports;
using VerifactuDll.Application.Verifactu;
using VerifactuDll.Domain.Entities;
using VerifactuDll.Domain.Verifactu;
using VerifactuDll.Infrastructure.Persistence;

namespace VerifactuDll.Infrastructure.Services;

public class VerifactuOrchestrator : IVerifactuOrchestrator
{
    private readonly VerifactuDbContext _db;
    private readonly IVerifactuConfiguration _configuration;
    private readonly IFacturacionRecordBuilder _builder;
    private readonly IVerifactuHashChain _hashChain;
    private readonly IFacturacionRecordStore _store;
    private readonly IVerifactuSystemInfoSource _systemInfoSource;
    private readonly VerifactuEventWriter _events;
    private readonly IVerifactuInvoiceStatusUpdater _invoiceStatusUpdater;
    private readonly IVerifactuCurrentUser _currentUser;

    public VerifactuOrchestrator(
        VerifactuDbContext db,
        IVerifactuConfiguration configuration,
        IFacturacionRecordBuilder builder,
        IVerifactuHashChain hashChain,
        IFacturacionRecordStore store,
        IVerifactuSystemInfoSource systemInfoSource,
        VerifactuEventWriter events,
        IVerifactuInvoiceStatusUpdater invoiceStatusUpdater,
        IVerifactuCurrentUser currentUser)
    {
        _db = db;
        _configuration = configuration;
        _builder = builder;
        _hashChain = hashChain;
        _store = store;
        _systemInfoSource = systemInfoSource;
        _events = events;
        _invoiceStatusUpdater = invoiceStatusUpdater;
        _currentUser = currentUser;
    }

    public async Task<VerifactuOrchestrationResult> EnqueueAsync(
        VerifactuInvoiceInput invoice, VerifactuStoreInput store, CancellationToken ct = default)
    {
        // These checks run before the lock is taken, so a rejected call never blocks other calls
        // for the same issuer.
        var config = await _configuration.GetForStoreAsync(store.StoreId, ct);
        if (config == null || !config.Enabled)
        {
            return VerifactuOrchestrationResult.Fail("verifactu_disabled");
        }

        if (string.IsNullOrWhiteSpace(store.TaxId))
        {
            return VerifactuOrchestrationResult.Fail("missing_issuer_nif");
        }

        if (!_systemInfoSource.TryResolve(store.StoreId, out var systemInfo, out var systemError))
        {
            // The resolver may fail without an error text, so a generic code is used then.
            return VerifactuOrchestrationResult.Fail(systemError ?? "missing_system_config");
        }

        var issuerNif = store.TaxId.Trim();
        // Chain building and the insert for one NIF run one caller at a time inside this lock;
        // different issuers do not wait on each other.
        return await VerifactuChainGate.WithLockAsync(issuerNif, async () =>
        {
            // Taken after the lock is acquired, so it is read only once any earlier record for
            // this issuer has been chained and stored.
            var now = VerifactuTime.Now();
            var built = _builder.Build(invoice, store, systemInfo, now);
            if (built.Record == null)
            {
                return VerifactuOrchestrationResult.Fail(built.Error ?? "build_failed");
            }

            var chain = await _hashChain.BuildAsync(built.Record, issuerNif, ct);
            // A chain result with no error but an empty fingerprint is treated as a failure too.
            if (chain.Error != null || string.IsNullOrEmpty(chain.Huella))
            {
                return VerifactuOrchestrationResult.Fail(chain.Error ?? "hash_failed");
            }

            try
            {
                var persisted = await _store.AddAsync(
                    built.Record, chain, invoice.InvoiceId, store.StoreId, _currentUser.UserId, invoice.InvoiceUid, ct);
                if (persisted.Error != null)
                {
                    return VerifactuOrchestrationResult.Fail(persisted.Error);
                }

                // Once the store reports no error its Id is assumed to be set. The event is
                // written only after the insert, so it always refers to a stored record id.
                await _events.WriteAsync(
                    persisted.Id!.Value, store.StoreId, "RECORD_CREATED",
                    new { InvoiceId = invoice.InvoiceId, NumSerie = built.Record.NumSerieFactura, TipoFactura = built.Record.TipoFactura }, ct);

                return VerifactuOrchestrationResult.Ok(persisted.Id.Value);
            }
            catch (DbUpdateException)
            {
                return VerifactuOrchestrationResult.Fail("duplicate_record");
            }
        }, ct);
    }

    public async Task<VerifactuOrchestrationResult> CancelAsync(
        VerifactuCancellationInput input, VerifactuStoreInput store, CancellationToken ct = default)
    {
        // This lookup runs before the status rule, so repeating a cancel for an invoice that
        // already has an ANULACION returns that record's id instead of invalid_state.
        var existing = await _db.FacturacionRecords.FirstOrDefaultAsync(
            r => r.InvoiceId == input.InvoiceId && r.RecordKind == "ANULACION", ct);
        if (existing != null)
        {
            return VerifactuOrchestrationResult.Ok(existing.Id);
        }

        // Only invoices whose status is exactly "ISSUED" may be cancelled; the comparison is
        // case-sensitive.
        if (input.Status != "ISSUED")
        {
            return VerifactuOrchestrationResult.Fail("invalid_state");
        }

        if (string.IsNullOrWhiteSpace(store.TaxId))
        {
            return VerifactuOrchestrationResult.Fail("missing_issuer_nif");
        }

        if (!_systemInfoSource.TryResolve(store.StoreId, out var systemInfo, out var systemError))
        {
            return VerifactuOrchestrationResult.Fail(systemError ?? "missing_system_config");
        }

        // A cancellation needs an existing ALTA record for the same invoice; otherwise there is
        // nothing to annul.
        if (await _db.FacturacionRecords.FirstOrDefaultAsync(
                r => r.InvoiceId == input.InvoiceId && r.RecordKind == "ALTA", ct) == null)
        {
            return VerifactuOrchestrationResult.Fail("no_record");
        }

        var issuerNif = store.TaxId.Trim();
        return await VerifactuChainGate.WithLockAsync(issuerNif, async () =>
        {
            // The record is built here, not through the builder. The name falls back from
            // LegalName to Name to an empty string. A missing IssuedAt becomes DateTime.MinValue
            // before it is converted to the store's date.
            var anulacion = new FacturacionAnulacionRecord
            {
                SistemaInformatico = systemInfo,
                NombreRazon = (store.LegalName ?? store.Name ?? string.Empty).Trim(),
                NifEmisorAnulado = issuerNif,
                NumSerieFacturaAnulada = input.InvoiceNumber,
                FechaExpedicionFacturaAnulada = VerifactuTime.StoreDate(input.IssuedAt ?? DateTime.MinValue, store.TimeZone),
                FechaHoraHusoGenRegistro = VerifactuTime.Now()
            };
            var chain = await _hashChain.BuildAnulacionAsync(anulacion, issuerNif, ct);
            if (chain.Error != null || string.IsNullOrEmpty(chain.Huella))
            {
                return VerifactuOrchestrationResult.Fail(chain.Error ?? "hash_failed");
            }

            try
            {
                var persisted = await _store.AddAnulacionAsync(
                    anulacion, chain, input.InvoiceId, store.StoreId, _currentUser.UserId, input.InvoiceUid, ct);
                if (persisted.Error != null)
                {
                    return VerifactuOrchestrationResult.Fail(persisted.Error);
                }

                // The invoice is marked cancelled only after the annulment record is stored, so a
                // failed insert leaves the invoice status unchanged.
                await _invoiceStatusUpdater.MarkCancelledAsync(input.InvoiceId, ct);
                await _events.WriteAsync(
                    persisted.Id!.Value, store.StoreId, "ANULACION_CREATED",
                    new { InvoiceId = input.InvoiceId, NumSerie = input.InvoiceNumber }, ct);

                return VerifactuOrchestrationResult.Ok(persisted.Id.Value);
            }
            catch (DbUpdateException)
            {
                return VerifactuOrchestrationResult.Fail("duplicate_record");
            }
        }, ct);
    }
}
