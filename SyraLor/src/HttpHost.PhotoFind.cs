using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Búsqueda por foto (photo-find) ----

        /// <summary>A shop product matched by a photo: score and source (own | yun | cat).</summary>
        sealed class PfHit
        {
            public ProdLite P;
            public double S;
            public string Src = "";
        }

        /// <summary>
        /// One search kept for the verdict that may follow: fid, local time, what the AI answered
        /// (Ai) and what was asked (In), both JSON objects, the top score and UTC ticks.
        /// </summary>
        sealed class PfRec
        {
            public string Fid = "", At = "", Ai = "{}", In = "{}";
            public double Top;
            public long Ticks;
        }

        /// <summary>Photo vector as int8 with its scale, tied to the photo file's size and UTC write ticks.</summary>
        sealed class PfVec
        {
            public long Size;
            public long Mtime;
            public float Scale;
            public sbyte[] Q;
        }

        /// <summary>Guards _pfVecs, _pfVecDirty and _pfRecs.</summary>
        private readonly object _pfLock = new object();
        /// <summary>Recent searches by fid (at most about 300).</summary>
        private readonly Dictionary<string, PfRec> _pfRecs = new Dictionary<string, PfRec>(StringComparer.Ordinal);
        /// <summary>How the AI service answered the last search (ai | net | busy | none | key | err | lic) and when.</summary>
        private string _pfSrv = "";
        private string _pfSrvAt = "";
    }
}
