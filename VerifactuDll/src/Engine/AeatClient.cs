using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VerifactuDll.Engine
{
    /// <summary>
    /// Resultado crudo de una llamada a AEAT. <c>TransportError</c> es NULL cuando la
    /// llamada llegó al servidor y este respondió (con o sin fault).
    /// Si <c>TransportError</c> es no nulo, la llamada no llegó a completarse y
    /// <c>Detail</c> lleva el mensaje del error.
    /// </summary>
    public sealed record AeatCallResult(int HttpStatus, string Body, string TransportError, string Detail)
    {
        /// <summary>
        /// False only when the request never got a response. An HTTP 500 carrying a SOAP fault
        /// still counts as transported.
        /// </summary>
        public bool Transported => TransportError == null;
    }

    /// <summary>
    /// Sobres SOAP de las llamadas a AEAT. Construidos por string para que los
    /// namespaces queden exactamente como la WSDL los espera.
    /// </summary>
    public static class AeatSoap
    {
        public const string NsSoapEnv   = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string NsConsultaLR = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/ConsultaLR.xsd";

        /// <summary>Envuelve el elemento raíz de <paramref name="body"/> en
        ///     <c>soapenv:Envelope/soapenv:Body</c>, con un <c>soapenv:Header</c> vacío.</summary>
        public static string Envelope(System.Xml.XmlDocument body)
        {
            // Only the root element's OuterXml is embedded, so any XML declaration of the body
            // document is dropped and not duplicated inside the envelope.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                + "<soapenv:Header/>"
                + "<soapenv:Body>" + body.DocumentElement.OuterXml + "</soapenv:Body>"
                + "</soapenv:Envelope>";
        }

        /// <summary>Sobre de consulta de las facturas del obligado a emitir
        ///     (IDVersion + ObligadoEmision) filtradas por Ejercicio/Periodo del mes indicado.</summary>
        public static string ConsultaEnvelope(string nombre, string nif, DateTime monthUtc)
        {
            var doc = new System.Xml.XmlDocument();
            var root = doc.CreateElement("con", "ConsultaFactuSistemaFacturacion", NsConsultaLR);
            // The xmlns:sum declaration is placed on the root so that child sum elements reuse
            // that prefix instead of declaring it again on each one.
            root.SetAttribute("xmlns:con", NsConsultaLR);
            root.SetAttribute("xmlns:sum", "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd");
            doc.AppendChild(root);
            var p = doc.CreateElement("con", "Cabecera", NsConsultaLR);
            root.AppendChild(p);
            AppendEl(p, "sum", "IDVersion", "1.0", doc);
            var who = AppendEl(p, "sum", "ObligadoEmision", null, doc);
            AppendEl(who, "sum", "NombreRazon", nombre, doc);
            AppendEl(who, "sum", "NIF", nif, doc);
            var fq = doc.CreateElement("con", "FiltroConsulta", NsConsultaLR);
            root.AppendChild(fq);
            var pi = AppendEl(fq, "con", "PeriodoImputacion", null, doc);
            // Only the year and month of monthUtc are used. March 2024 becomes Ejercicio "2024"
            // and Periodo "03", with a two-digit month.
            AppendEl(pi, "sum", "Ejercicio", monthUtc.ToString("yyyy", System.Globalization.CultureInfo.InvariantCulture), doc);
            AppendEl(pi, "sum", "Periodo", monthUtc.ToString("MM", System.Globalization.CultureInfo.InvariantCulture), doc);
            return Envelope(doc);
        }

        /// <summary>Código de error de una faultstring que contiene "Codigo[nnnn]".
        ///     null si no encuentra un código numérico.</summary>
        public static int? FaultCode(string faultString)
        {
            if (string.IsNullOrEmpty(faultString)) return null;
            // The search is case-insensitive. In "Codigo[4102] x", p points at 'C', and the digits
            // run from p+7 up to the ']'.
            int p = faultString.IndexOf("Codigo[", StringComparison.OrdinalIgnoreCase);
            if (p < 0) return null;
            int e = faultString.IndexOf(']', p);
            // A ']' that appears only before "Codigo[" makes IndexOf from p return -1 and the
            // method return null. "Codigo[]" and non-numeric text also return null.
            if (e <= p) return null;
            return int.TryParse(
                faultString.AsSpan(p + 7, e - p - 7),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out int code)
                ? code : null;
        }

        private static System.Xml.XmlElement AppendEl(System.Xml.XmlElement p, string prefix, string name, string text, System.Xml.XmlDocument doc)
        {
            // Any prefix other than "con" is mapped to the SuministroInformacion namespace.
            var e = doc.CreateElement(prefix, name,
                prefix == "con" ? NsConsultaLR : "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd");
            if (text != null) e.InnerText = text;
            p.AppendChild(e);
            return e;
        }
    }

    /// <summary>
    /// Cliente HTTPS hacia AEAT con autenticación TLS mutua por certificado de cliente.
    /// Timeout de conexión de 20 s y de toda la operación de 120 s por defecto.
    /// </summary>
    public sealed class AeatClient
    {
        private readonly TimeSpan _timeout;

        public AeatClient(TimeSpan? timeout = null)
        {
            // This is the total HttpClient timeout for send plus reading the body. Connecting has
            // its own separate 20 s limit.
            _timeout = timeout ?? TimeSpan.FromSeconds(120);
        }

        /// <summary>
        /// Envía el SOAP (UTF-8 sin BOM) con el certificado de cliente: la hoja más los
        /// certificados del PFX sin clave privada (<see cref="Extra"/>). Los fallos de
        /// transporte se devuelven en <c>TransportError</c>: bad_endpoint, timeout,
        /// tls_error, dns_error, network_error o http_error.
        /// </summary>
        public async Task<AeatCallResult> PostAsync(string endpoint, string soapXml, VfCertificate cert, string testServerThumbprint, CancellationToken ct)
        {
            // Plain http and relative URLs are rejected before any handler is built, so no request
            // leaves the process.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return new AeatCallResult(0, null, "bad_endpoint", endpoint);
            }

            var handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(20),
                PooledConnectionLifetime = TimeSpan.FromMinutes(1),
                AutomaticDecompression = DecompressionMethods.All,
                UseProxy = false, // no se usa el proxy del sistema
            };
            handler.SslOptions.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
            // The certificate context is created in offline mode (true), so building the chain
            // does not download missing intermediates.
            handler.SslOptions.ClientCertificateContext =
                System.Net.Security.SslStreamCertificateContext.Create(cert.Leaf, Extra(cert), true);
            // Solo contra un servidor de pruebas local con huella configurada: se acepta
            // únicamente el certificado de servidor cuya huella SHA-256 coincide.
            if (uri.IsLoopback && !string.IsNullOrWhiteSpace(testServerThumbprint))
            {
                // Colons are stripped so that "AB:CD:..." and "ABCD..." both match the hex hash,
                // compared case-insensitively.
                string want = testServerThumbprint.Replace(":", "").Trim();
                handler.SslOptions.RemoteCertificateValidationCallback = (_, srv, _, _) =>
                    srv is X509Certificate2 x && string.Equals(x.GetCertHashString(HashAlgorithmName.SHA256), want, StringComparison.OrdinalIgnoreCase);
            }

            // A new handler and client are created for each call and disposed at the end, so the
            // TLS certificate and pinning settings never leak between calls.
            using var http = new HttpClient(handler) { Timeout = _timeout };
            // El sobre se manda en UTF-8 sin BOM, con charset "utf-8" en la cabecera.
            using var req = new HttpRequestMessage(HttpMethod.Post, uri);
            req.Content = new ByteArrayContent(new UTF8Encoding(false).GetBytes(soapXml));
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
            // An empty quoted SOAPAction is added without validation so that the literal "" is
            // sent.
            req.Headers.TryAddWithoutValidation("SOAPAction", "\"\"");

            try
            {
                using var resp = await http.SendAsync(req, ct);
                string body = await resp.Content.ReadAsStringAsync(ct);
                // Non-success status codes are not thrown. The body is returned so the caller can
                // parse any fault.
                return new AeatCallResult((int)resp.StatusCode, body, null, null);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                return new AeatCallResult(0, null, "timeout", ex.Message);
            }
            catch (HttpRequestException ex)
            {
                // The inner exception decides the category. A host-not-found socket error becomes
                // dns_error, while other socket or IO errors become network_error.
                string err = ex.InnerException is AuthenticationException ? "tls_error"
                    : ex.InnerException is System.Net.Sockets.SocketException se
                        ? (se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ? "dns_error" : "network_error")
                    : ex.InnerException is IOException ? "network_error"
                    : "http_error";
                return new AeatCallResult(0, null, err, (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>Certificados del PFX distintos de la hoja y sin clave privada
        /// (intermedias y raíz), que se presentan junto a la hoja en el handshake.</summary>
        private static X509Certificate2Collection Extra(VfCertificate c)
        {
            var col = new X509Certificate2Collection();
            foreach (var x in c.All)
            {
                // The leaf is excluded by reference, and any other certificate that holds a key is
                // never presented as an intermediate.
                if (!ReferenceEquals(x, c.Leaf) && !x.HasPrivateKey)
                {
                    col.Add(x);
                }
            }
            return col;
        }
    }
}
