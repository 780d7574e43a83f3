using System;
using System.Net;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// One parsed request. ReadRequest fills it from the socket, ServeLocal and the relay build
        /// it in-process; Handle reads the identity headers from it and caches the device key.
        /// </summary>
        sealed class HttpReq
        {
            public string Method, Path;
            public byte[] Body;
            public string AuthCode, DeviceId, DeviceKind, DeviceTerm, UserName;
            public string UserAgent, Accept, Range, IfModifiedSince;
            public string Origin, Referer, SecFetchDest, SecFetchMode;
            public IPAddress RemoteIp;
            // Tcp: came in over the listener; Relay: came in through the relay cloud.
            public bool Tcp, Relay;
            // KeyRec is looked up once per request; KeyDone tells a null result from "not yet".
            public bool KeyDone;
            public DevKey KeyRec;
        }

        /// <summary>
        /// One reply. WriteResponse sends Body; when FilePath is set WriteFileResponse streams
        /// FileCount bytes of the file from FileOffset instead (FileTotal is the whole length).
        /// </summary>
        sealed class HttpRes
        {
            public int Code;
            public string ContentType;
            public byte[] Body;
            public string CacheControl, LastModified;
            public bool NoStore;
            public string FilePath, FileName;
            public long FileOffset, FileCount, FileTotal;
            public HttpRes() { }
            public HttpRes(int code, string contentType, byte[] body) { Code = code; ContentType = contentType; Body = body; }
        }

        /// <summary>
        /// The reply of ServeLocal, handed to the UI process and to the slave catch-up.
        /// </summary>
        public sealed class LocalHttp
        {
            public int Code;
            public string ContentType;
            public byte[] Body;
        }
    }
}
