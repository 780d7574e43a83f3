/*
 * Immutable issuing-store data passed with each invoice to the record builder and the
 * orchestrator.
 */
namespace VerifactuDll.Application.Inputs;

public sealed record VerifactuStoreInput(
    long StoreId,
    string? TaxId,
    string? LegalName,
    string? Name,
    string? TimeZone);
