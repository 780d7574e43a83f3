namespace VerifactuDll;

/// <summary>
/// Settings for the library; RegisterBackgroundWorker defaults to false, leaving registration to
/// host.
/// </summary>
public sealed class VerifactuOptions
{
    /// <summary>
    /// Si es true, la DLL registrará el BackgroundService automáticamente.
    /// Si es false, el host tendrá que registrarlo manualmente.
    /// </summary>
    public bool RegisterBackgroundWorker { get; set; }

}
