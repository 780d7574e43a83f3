/*
 * Wraps a fingerprint string so that only a valid or empty value can be constructed; ToString
 * returns the raw value.
 */
namespace VerifactuDll.Domain.Verifactu;

/// <summary>
/// VeriFactu fingerprint: 64 uppercase hexadecimal characters.
/// Empty string is allowed and means "no previous hash" (first record in chain).
/// </summary>
public sealed record VerifactuHuella
{
    public const int Length = 64;
    private readonly string _value;

    public static VerifactuHuella Empty { get; } = new(string.Empty);

    public VerifactuHuella(string value)
    {
        // Empty skips the check; lowercase hex or a 63-character string throws, since IsValid
        // accepts only 0-9 and A-F at exactly 64 characters.
        if (value.Length > 0 && !IsValid(value))
            throw new ArgumentException(
                $"Invalid VeriFactu huella: '{value}'. Expected 64 uppercase hex characters.",
                nameof(value));

        this._value = value;
    }

    public string Value
    {
        get { return _value; }
    }

    public static bool IsValid(string? value)
    {
        return value != null && value.Length == Length && value.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'));
    }

    /// <summary>
    /// Null and empty both count as acceptable here, while IsValid rejects both.
    /// </summary>
    public static bool IsValidOrEmpty(string? value)
        => string.IsNullOrEmpty(value) || IsValid(value);

    public override string ToString()
        => Value;
}
