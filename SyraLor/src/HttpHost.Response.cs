/*
 * Writes an HttpRes to the socket as a raw HTTP/1.1 response. File-backed responses go to
 * WriteFileResponse; all others get a status line, fixed CORS headers, optional caching headers
 * and the in-memory body.
 */
using Microsoft.Win32;
using System;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        private static void WriteResponse(NetworkStream ns, HttpRes res)
        {
            // A null response becomes a 500 JSON error, so the code below can read res freely.
            if (res == null) res = Json(500, "{\"ok\":false}");
            // A non-empty FilePath hands the whole response to WriteFileResponse and skips
            // everything below.
            if (!string.IsNullOrEmpty(res.FilePath)) { WriteFileResponse(ns, res); return; }
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(res.Code).Append(' ');
            // Codes not listed here, such as 500, get the phrase "Error", but the number is still
            // sent as given.
            if (res.Code == 200) sb.Append("OK");
            else if (res.Code == 202) sb.Append("Accepted");
            else if (res.Code == 204) sb.Append("No Content");
            else if (res.Code == 304) sb.Append("Not Modified");
            else if (res.Code == 400) sb.Append("Bad Request");
            else if (res.Code == 403) sb.Append("Forbidden");
            else if (res.Code == 404) sb.Append("Not Found");
            else if (res.Code == 405) sb.Append("Method Not Allowed");
            else if (res.Code == 413) sb.Append("Payload Too Large");
            else if (res.Code == 416) sb.Append("Range Not Satisfiable");
            else if (res.Code == 401) sb.Append("Unauthorized");
            else sb.Append("Error");
            sb.Append("\r\n");
            sb.Append("Content-Type: ").Append(res.ContentType).Append("\r\n");
            // A null Body counts as 0 bytes, so the client does not wait for data.
            sb.Append("Content-Length: ").Append(res.Body == null ? 0 : res.Body.Length).Append("\r\n");
            sb.Append("Access-Control-Allow-Origin: *\r\n");
            sb.Append("Access-Control-Allow-Methods: GET,POST,OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: Content-Type, X-Torrelor-Code, X-Torrelor-Device, X-Torrelor-Kind, X-Torrelor-User\r\n");
            // NoStore wins over CacheControl, so at most one Cache-Control header is written.
            if (res.NoStore) sb.Append("Cache-Control: no-store\r\n");
            else if (!string.IsNullOrEmpty(res.CacheControl)) sb.Append("Cache-Control: ").Append(res.CacheControl).Append("\r\n");
            // Exposing Last-Modified lets cross-origin scripts read it.
            if (!string.IsNullOrEmpty(res.LastModified)) { sb.Append("Last-Modified: ").Append(res.LastModified).Append("\r\n"); sb.Append("Access-Control-Expose-Headers: Last-Modified\r\n"); }
            sb.Append("Connection: close\r\n\r\n");
            // Encoding.ASCII turns any non-ASCII character in a header value into '?'.
            byte[] header = Encoding.ASCII.GetBytes(sb.ToString());
            ns.Write(header, 0, header.Length);
            // An empty body writes nothing after the blank line that ends the headers.
            if (res.Body != null && res.Body.Length > 0) ns.Write(res.Body, 0, res.Body.Length);
            ns.Flush();
        }
    }
}
