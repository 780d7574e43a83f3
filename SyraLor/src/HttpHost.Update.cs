using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>A slave's update agent: idle until its first pass, then host, checking, ready, ...</summary>
        private volatile string _updAgentState = "idle";
        private volatile string _updAgentNote = "";
        /// <summary>Where the staged package came from: host or server.</summary>
        private volatile string _updAgentSource = "";
        private readonly object _updInfoLock = new object();
        private string _updInfoCache = "";
        private readonly AutoResetEvent _updWake = new AutoResetEvent(false);

        /// <summary>The release feed agent of a main till: idle, checking, downloading, latest, ...</summary>
        private volatile string _feedState = "idle";
        private volatile string _feedNote = "";
        /// <summary>The kind being downloaded ("" when none).</summary>
        private volatile string _feedKind = "";
        private readonly AutoResetEvent _feedWake = new AutoResetEvent(false);
    }
}
