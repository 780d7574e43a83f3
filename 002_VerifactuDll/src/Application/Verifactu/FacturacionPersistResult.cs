/*
 * Carries the outcome of persisting a billing record: an Id when stored, or an Error holding a
 * code such as the two constants here.
 */
namespace VerifactuDll.Application.Verifactu;

public sealed record FacturacionPersistResult
{
    public const string DuplicateRecord = "duplicate_record";
    public const string InvalidHash = "invalid_hash";

    public long? Id { get; init; }
    public string? Error { get; init; }

    public FacturacionPersistResult(long? Id, string? Error)
    {
        this.Id = Id;
        this.Error = Error;
    }

    public void Deconstruct(out long? Id, out string? Error)
    {
        Id = (this.Id);
        Error = (this.Error);
    }
}
