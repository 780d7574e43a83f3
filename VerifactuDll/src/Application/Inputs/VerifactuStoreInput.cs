namespace VerifactuDll.Application.Inputs;

/// <summary>
/// Issuing entity resolved from the sales store. It identifies the Sujeto
/// Obligado and the time zone used to materialise the regulatory clock.
/// </summary>
public sealed record VerifactuStoreInput(
    long StoreId,
    string TaxId,
    string LegalName,
    string Name,
    string TimeZone);
