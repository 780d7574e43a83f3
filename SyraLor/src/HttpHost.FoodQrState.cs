using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Table QR orders (foodqr): state of the link with the cloud ----
        private readonly object _fqLock = new object();
        /// <summary>Order ids to confirm to the cloud on the next qrsync.</summary>
        private readonly List<string> _fqAck = new List<string>();
        /// <summary>Order state changes waiting for the next qrsync.</summary>
        private readonly List<Dictionary<string, object>> _fqStOut = new List<Dictionary<string, object>>();
        /// <summary>Starts dirty so the menu is sent once after every start.</summary>
        private volatile bool _fqMenuDirty = true;
        private string _fqErr = "";
    }
}
