namespace VerifactuDll.Application.Verifactu;

/// <summary>
/// Resultado de generar una imagen QR Veri*Factu.
/// </summary>
public sealed record VerifactuQrImageResult(
    byte[]? Png,
    int SizePx,
    string? Error)
{
    /// <summary>
    /// Crea un resultado exitoso.
    /// </summary>
    /// <param name="png">Bytes PNG de la imagen.</param>
    /// <param name="sizePx">Tamaño solicitado en píxeles.</param>
    public static VerifactuQrImageResult Ok(byte[] png, int sizePx)
        => new(png, sizePx, null);

    /// <summary>
    /// Crea un resultado fallido.
    /// </summary>
    /// <param name="error">Mensaje de error en castellano.</param>
    public static VerifactuQrImageResult Fail(string error)
        => new(null, 0, error);
}
