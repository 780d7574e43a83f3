using System;
using System.Collections.Generic;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- LAN: own addresses, hubs heard on the beacon, the slave's bind to its main till ----

        private readonly object _ipLock = new object();
        /// <summary>This PC's LAN addresses and its other addresses, refreshed by the address scan.</summary>
        private List<string> _cachedLan = new List<string>();
        private List<string> _cachedOther = new List<string>();

        private readonly object _lanLock = new object();
        /// <summary>Hubs heard on the UDP beacon: ip, port, device id, kind, tick heard; at most 8.</summary>
        private readonly List<string[]> _lanHubs = new List<string[]>();
        /// <summary>"ip:port" → tick of the last probe that found the bound main till, or another one; _wrongHubs is the lock of both.</summary>
        private readonly Dictionary<string, int> _okHubs = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _wrongHubs = new Dictionary<string, int>(StringComparer.Ordinal);

        private readonly object _bindLock = new object();
        /// <summary>The main till a slave is bound to (master-bind.txt): its device id, shop, addresses and relay shop.</summary>
        private string _bindDev = "";
        private string _bindShop = "";
        private readonly List<string> _bindAddrs = new List<string>();
        private string _bindRelayShop = "";
        private string _bindRelayBase = "";

        // ---- Peers: paired devices, pending requests, blocked ones ----

        private readonly object _peerLock = new object();
        /// <summary>Rows of ip, user, device id, seen at, key (paired-peers.txt and pending-peers.txt).</summary>
        private readonly List<string[]> _peers = new List<string[]>();
        private readonly List<string[]> _pending = new List<string[]>();
        private readonly List<string> _paired = new List<string>();
        private readonly List<string> _blocked = new List<string>();
        /// <summary>Device id → terminal kind (peer-term.txt).</summary>
        private readonly Dictionary<string, string> _peerTerms = new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly object _joinLock = new object();
        /// <summary>The 4-digit join code shown on the main till; null until first read.</summary>
        private string _joinCode;
        private readonly Dictionary<string, JoinTry> _joinTries = new Dictionary<string, JoinTry>(StringComparer.Ordinal);
        /// <summary>Times (ms) of failed joins from any address in the last 10 min.</summary>
        private readonly List<long> _joinGlobalFails = new List<long>();

        private readonly object _dkLock = new object();
        /// <summary>Issued device keys by hash (device-keys.txt).</summary>
        private readonly Dictionary<string, DevKey> _dkByHash = new Dictionary<string, DevKey>(StringComparer.Ordinal);

        private readonly object _sessLock = new object();
        private readonly Dictionary<string, UserSess> _sessByHash = new Dictionary<string, UserSess>(StringComparer.Ordinal);

        private string _accessCodeCache = "";
        /// <summary>Last time (ms) a refused push from an address was logged; also its lock.</summary>
        private readonly Dictionary<string, long> _pushRefusedAt = new Dictionary<string, long>(StringComparer.Ordinal);

        // ---- Relay (reaching the till from outside the LAN) ----

        private readonly object _relayGate = new object();
        private readonly object _relayRegGate = new object();
        /// <summary>off until the relay agent runs; then on, connecting, nolic or slave.</summary>
        private string _relayState = "off";
        private string _relayErr = "";
        private string _relayShop = "";
        private string _relayKey = "";
        /// <summary>Relay key ids by hash, memory only; also its lock.</summary>
        private readonly Dictionary<string, string> _relayKidOf = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _relayEcdhPub;
        private readonly object _webJoinLock = new object();

        // ---- Chain hub: the day summaries of the chain's shops ----

        private readonly object _hubLock = new object();
        private readonly Dictionary<string, HubSum> _hubSums = new Dictionary<string, HubSum>(StringComparer.Ordinal);
        private readonly AutoResetEvent _hubWake = new AutoResetEvent(false);
    }
}
