/*
 * Checks connectivity to AEAT for the current store without submitting a real registro. It reads
 * the store's configuration, loads and checks the certificate, resolves the endpoint for the
 * configured environment, and sends a probe through IVerifactuClient. Success means AEAT answered
 * at all: either a normal response or a SOAP fault counts as OK. Configuration, certificate, HTTP
 * and network problems become failures carrying a code.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.Extensions.Logging;
using VerifactuDll.Application.Ports;
using VerifactuDll.Application.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Validates the configured VeriFactu certificate and API host without publishing
/// anything.
/// </summary>
public class VerifactuConnectionTestService : IVerifactuConnectionTestService
{
    private const string SuministroLrNs = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";

    private readonly IVerifactuStoreContext _storeContext;
    private readonly Application.Ports.IVerifactuConfiguration _configuration;
    private readonly IVerifactuClient _client;
    private readonly ILogger<VerifactuConnectionTestService> _logger;

    public VerifactuConnectionTestService(
        IVerifactuStoreContext storeContext,
        Application.Ports.IVerifactuConfiguration configuration,
        IVerifactuClient client,
        ILogger<VerifactuConnectionTestService> logger)
    {
        _storeContext = storeContext;
        _configuration = configuration;
        _client = client;
        _logger = logger;
    }

    public async Task<VerifactuConnectionTestResult> TestAsync(CancellationToken ct = default(CancellationToken))
    {
        // A missing or disabled configuration stops the test before any certificate or network
        // work.
        VerifactuStoreConfig cfg = await _configuration.GetForStoreAsync(_storeContext.StoreId, ct);
        if (cfg == null || !cfg.Enabled)
        {
            return VerifactuConnectionTestResult.Fail("verifactu_disabled", null);
        }

        X509Certificate2 certificate;
        try
        {
            // File and access errors map to certificate_not_found and CryptographicException to
            // invalid_certificate; any other exception from loading propagates.
            certificate = VerifactuCertificateLoader.Load(cfg.CertPath ?? string.Empty, cfg.CertPassword);
        }
        catch (Exception ex) when (ex is FileNotFoundException || ex is IOException || ex is UnauthorizedAccessException)
        {
            return VerifactuConnectionTestResult.Fail("certificate_not_found", ex.Message);
        }
        catch (CryptographicException ex2)
        {
            return VerifactuConnectionTestResult.Fail("invalid_certificate", ex2.Message);
        }

        try
        {
            // NotAfter is local time, so it is compared with DateTime.Now; a certificate whose end
            // is exactly now already counts as expired.
            if (certificate.NotAfter <= DateTime.Now)
            {
                return VerifactuConnectionTestResult.Fail("certificate_expired", $"Certificate expired on {certificate.NotAfter:yyyy-MM-dd}.");
            }

            // Resolve picks production only when Environment equals PRODUCTION, ignoring case and
            // surrounding spaces; anything else, including null, targets the sandbox, and this
            // call always uses the non-sello endpoint.
            string endpoint = VerifactuEndpoints.Resolve(cfg.Environment);
            VerifactuClientRequest request = new VerifactuClientRequest(endpoint, certificate, VerifactuClientRequest.DefaultTimeout);

            string diag = VerifactuCertificateLoader.Diagnose(certificate);
            _logger.LogDebug("VeriFactu connection test certificate:\n{Diag}", diag);

            // Build a minimal probe (an empty root element). AEAT will reject it with a
            // SOAP fault — but the fault itself proves the connection, certificate and
            // TLS handshake work.
            XmlDocument probe = BuildProbeEnvelope();
            VerifactuSubmitResult result = await _client.SubmitAsync(probe, request, ct);

            // No error code means AEAT returned a success status with a well-formed XML body.
            if (result.ErrorCode == null)
            {
                return VerifactuConnectionTestResult.Ok("AEAT responded OK via " + endpoint);
            }

            if (result.ErrorCode == "soap_fault")
            {
                (string _, string faultString) = VerifactuResponseParser.ParseFault(result.ResponseDocument);
                // The parsed fault string is shown when present; otherwise a fixed message
                // explains that the rejection was expected and the transport worked.
                return VerifactuConnectionTestResult.Ok(faultString == null
                    ? "AEAT responded with SOAP fault via " + endpoint + " (probe rejected as expected; transport OK)."
                    : "AEAT responded via " + endpoint + ": " + faultString);
            }

            // Any other code (http_error, timeout, network_error, invalid_response or the client's
            // configuration codes) is a failure, with the endpoint appended for diagnosis.
            return VerifactuConnectionTestResult.Fail(result.ErrorCode, result.ErrorMessage + " (endpoint: " + endpoint + ")");
        }
        finally
        {
            // This method loaded the certificate and owns it, so it is disposed on every exit
            // after loading, including when SubmitAsync throws.
            certificate.Dispose();
        }
    }

    /// <summary>
    /// The probe holds only the RegFactuSistemaFacturacion element in the SuministroLR namespace;
    /// VerifactuClient wraps it in the SOAP envelope before sending.
    /// </summary>
    private static XmlDocument BuildProbeEnvelope()
    {
        XmlDocument probe = new XmlDocument();
        XmlElement root = probe.CreateElement("sum", "RegFactuSistemaFacturacion", SuministroLrNs);
        probe.AppendChild(root);
        return probe;
    }
}
