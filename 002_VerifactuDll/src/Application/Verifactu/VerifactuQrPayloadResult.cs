namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Resultado de construir la URL de QR cuyo payload se parte de un mensaje SOAP/XML.
/// </summary>
/// <param name="Url">URL absoluta del QR, o <c>null</c> si hubo error.</param>
/// <param name="Error">Mensaje de error en castellano, o <c>null</c> si hubo éxito.</param>
public sealed record VerifactuQrPayloadResult(
    string? Url,
    string? Error)
{
    /// <summary>
    /// Crea un resultado exitoso.
    /// </summary>
    /// <param name="url">URL absoluta del QR.</param>
    public static VerifactuQrPayloadResult Ok(string url)
        => new(url, null);

    /// <summary>
    /// Crea un resultado fallido.
    /// </summary>
    /// <param name="error">Mensaje de error en castellano.</param>
    public static VerifactuQrPayloadResult Fail(string error)
        => new(null, error);
}
