/*
 * Lowercase snake_case codes for client failures: a missing endpoint, certificate problems,
 * timeouts, network or HTTP errors, SOAP faults, and unusable responses.
 */
namespace VerifactuDll.Application.Verifactu;

public static class VerifactuClientErrorCodes
{
    public const string EndpointNotConfigured = "endpoint_not_configured";
    public const string CertificateNotFound = "certificate_not_found";
    public const string InvalidCertificate = "invalid_certificate";
    public const string CertificateExpired = "certificate_expired";
    public const string Timeout = "timeout";
    public const string NetworkError = "network_error";
    public const string HttpError = "http_error";
    public const string SoapFault = "soap_fault";
    public const string InvalidResponse = "invalid_response";
}
