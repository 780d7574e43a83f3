using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Web POS: device licence codes and the user list ----
        private readonly object _wpLicLock = new object();
        /// <summary>"machine|code" → expiry of a phone device code ("" = not a phone code).</summary>
        private readonly Dictionary<string, string> _wpLicPeek = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Device → the last ticket numbers issued to it.</summary>
        private readonly Dictionary<string, List<string>> _wpLicIssued = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private readonly object _wpUsersLock = new object();
        /// <summary>Stamp of users.json when _wpUsers was read.</summary>
        private string _wpUsersSig = "";
    }
}
