/*
 * Wraps a VeriFactu registro document in a SOAP 1.1 envelope and posts it over HTTPS, presenting
 * the request's client certificate during the TLS handshake. SubmitAsync first checks the endpoint
 * and certificate. It then builds the envelope, asks the handler factory for a handler bound to
 * that certificate, and sends a single POST through a per-call HttpClient. HTTP errors, SOAP
 * faults, malformed bodies, timeouts and network failures are reported as a VerifactuSubmitResult
 * carrying an error code and message. Cancellation through the caller's own token is rethrown
 * instead of being reported.
 */
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Logging;
using VerifactuDll.Application.Verifactu;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>
/// Infrastructure adapter: posts the SOAP envelope over mutual-TLS with the
/// store's client certificate. This VeriFactu path has no service token.
/// </summary>
public sealed class VerifactuClient : IVerifactuClient
{
    private const string SoapEnvelopeNs = "http://schemas.xmlsoap.org/soap/envelope/";
    /// <summary>
    /// Added with TryAddWithoutValidation at the send site, so this value goes out as the
    /// SOAPAction header exactly as written, without header-format parsing.
    /// </summary>
    private const string SoapActionHeader = "\"\"";

    private readonly Microsoft.Extensions.Logging.ILogger<VerifactuClient> _logger;
    /// <summary>
    /// Turns the request's certificate into the message handler for one send; the one-argument
    /// constructor uses CreateHandler, and the two-argument one lets a caller substitute another
    /// handler.
    /// </summary>
    private readonly Func<X509Certificate2, HttpMessageHandler> _handlerFactory;

    public VerifactuClient(Microsoft.Extensions.Logging.ILogger<VerifactuClient> logger)
        : this(logger, CreateHandler)
    {
    }

    public VerifactuClient(Microsoft.Extensions.Logging.ILogger<VerifactuClient> logger, Func<X509Certificate2, HttpMessageHandler> handlerFactory)
    {
        _logger = logger;
        _handlerFactory = handlerFactory;
    }

    public async Task<VerifactuSubmitResult> SubmitAsync(
        XmlDocument registroXml,
        VerifactuClientRequest request,
        CancellationToken ct = default)
    {
        // Configuration checks return error results before any network work, so a missing URL or
        // certificate never reaches the handler factory.
        if (string.IsNullOrWhiteSpace(request.EndpointUrl))
        {
            return new VerifactuSubmitResult(null, "endpoint_not_configured", "AEAT endpoint URL is empty.");
        }

        if (request.ClientCertificate == null)
        {
            return new VerifactuSubmitResult(null, "certificate_not_found", "VeriFactu client certificate is not configured.");
        }

        // A zero or negative timeout falls back to DefaultTimeout; for example TimeSpan.Zero
        // becomes DefaultTimeout, while 30 seconds stays 30 seconds.
        var timeout = request.Timeout > TimeSpan.Zero ? request.Timeout : VerifactuClientRequest.DefaultTimeout;
        var envelope = BuildEnvelope(registroXml);
        var payload = envelope.OuterXml;

        // The endpoint is logged through SafeEndpoint, so any query string or fragment stays out
        // of the log.
        _logger.LogDebug(
            "VeriFactu submit to {Endpoint} with certificate {Subject} ({Thumbprint})",
            SafeEndpoint(request.EndpointUrl),
            request.ClientCertificate.Subject,
            request.ClientCertificate.Thumbprint);

        try
        {
            // A new handler and client are built for every call because the handler carries this
            // request's client certificate; both are disposed when the try block ends.
            using var handler = _handlerFactory(request.ClientCertificate);
            using var client = new HttpClient(handler) { Timeout = timeout };

            using var content = new StringContent(payload, Encoding.UTF8, "text/xml");
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.EndpointUrl)
            {
                Content = content
            };
            httpRequest.Headers.TryAddWithoutValidation("SOAPAction", SoapActionHeader);

            // SendAsync does not throw on an HTTP error status, so every status is handled below;
            // transport failures surface as HttpRequestException.
            using var response = await client.SendAsync(httpRequest, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            _logger.LogDebug(
                "VeriFactu response HTTP {StatusCode} ({Bytes} bytes)",
                (int)response.StatusCode, body.Length);

            if (!response.IsSuccessStatusCode)
            {
                // Some AEAT soap faults return HTTP 500 with a body we can still parse.
                var parsed = TryParseXml(body);
                if (parsed != null && ContainsSoapFault(parsed))
                {
                    return new VerifactuSubmitResult(parsed, "soap_fault", $"SOAP fault (HTTP {(int)response.StatusCode}).");
                }

                return new VerifactuSubmitResult(null, "http_error", $"HTTP {(int)response.StatusCode}.");
            }

            // A success status still needs a well-formed XML body; the document is returned
            // without inspection, so a fault inside a 2xx body is left to the caller.
            var doc = TryParseXml(body);
            if (doc == null)
            {
                return new VerifactuSubmitResult(null, "invalid_response", "Response body is not well-formed XML.");
            }

            return new VerifactuSubmitResult(doc, null, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient's Timeout surfaces as a cancellation while the caller's token is still
            // live; the filter maps only that case to a timeout result, printed in whole seconds
            // (e.g. "after 30s").
            return new VerifactuSubmitResult(null, "timeout", $"Request timed out after {timeout.TotalSeconds:0}s.");
        }
        catch (HttpRequestException ex)
        {
            // The inner exception's type and message are appended, so the result shows the
            // underlying TLS or socket cause and not just the outer message.
            var detail = ex.InnerException != null
                ? $"{ex.Message} → {ex.InnerException.GetType().Name}: {ex.InnerException.Message}"
                : ex.Message;

            _logger.LogWarning(ex, "VeriFactu HTTPS request failed: {Detail}", detail);
            return new VerifactuSubmitResult(null, "network_error", detail);
        }
    }

    /// <summary>
    /// Builds soapenv:Envelope/soapenv:Body and deep-imports the registro root into it; ImportNode
    /// copies the node into the new document, leaving registroXml unchanged, and requires
    /// registroXml to have a document element.
    /// </summary>
    private static XmlDocument BuildEnvelope(XmlDocument registroXml)
    {
        var envelope = new XmlDocument();
        var root = envelope.CreateElement("soapenv", "Envelope", SoapEnvelopeNs);
        envelope.AppendChild(root);
        var body = envelope.CreateElement("soapenv", "Body", SoapEnvelopeNs);
        root.AppendChild(body);
        var imported = envelope.ImportNode(registroXml.DocumentElement!, deep: true);
        body.AppendChild(imported);
        return envelope;
    }

    /// <summary>
    /// Returns null instead of throwing on a body that is not well-formed XML, letting callers
    /// choose between an error result and a SOAP-fault result.
    /// </summary>
    private static XmlDocument? TryParseXml(string body)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(body);
            return doc;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static bool ContainsSoapFault(XmlDocument doc)
    {
        // Namespace-agnostic: the fault element lives in the soap namespace.
        return doc.SelectNodes("//*[local-name()='Fault']").Count > 0;
    }

    /// <summary>
    /// Keeps scheme, host and path of an absolute URL and drops query and fragment for logging; a
    /// string that does not parse as an absolute URI is returned as is.
    /// </summary>
    private static string SafeEndpoint(string endpointUrl)
    {
        if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out var uri))
        {
            return endpointUrl;
        }

        return uri.GetLeftPart(UriPartial.Path);
    }

    /// <summary>
    /// Default handler: a SocketsHttpHandler limited to TLS 1.2 and 1.3 that offers the given
    /// certificate as its client certificate.
    /// </summary>
    private static HttpMessageHandler CreateHandler(X509Certificate2 cert)
    {
        // The server certificate is validated by the platform's default checks.
        var sslOptions = new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        };

        if (cert != null)
        {
            sslOptions.ClientCertificates = new X509CertificateCollection { cert };
        }

        return new SocketsHttpHandler
        {
            SslOptions = sslOptions
        };
    }
}
