using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>A feature key of a product name (H:, B:, T:, D:, S:, SH:, Z:) and its weight.</summary>
        sealed class AcFeat
        {
            public string Key = "";
            public double W;
            public AcFeat(string key, double w) { Key = key; W = w; }
        }
        /// <summary>The category (and candidate subcategories) one lexicon line points at.</summary>
        sealed class AcLexTarget
        {
            public string Cat = "";
            public string[] Cats;
            public string[] Subs = new string[0];
            /// <summary>"+" lines: a category of the extra set, weighed down where the store lacks it.</summary>
            public bool Extra;
        }
        /// <summary>The word lexicon built from AutoClsLexText by AcGetLex.</summary>
        sealed class AcLex
        {
            public Dictionary<string, List<AcLexTarget>> Single = new Dictionary<string, List<AcLexTarget>>(StringComparer.Ordinal);
            /// <summary>Phrase head stem → (tail stem, target).</summary>
            public Dictionary<string, List<KeyValuePair<string, AcLexTarget>>> Phrase =
                new Dictionary<string, List<KeyValuePair<string, AcLexTarget>>>(StringComparer.Ordinal);
            public List<KeyValuePair<string, AcLexTarget>> Zh = new List<KeyValuePair<string, AcLexTarget>>();
            public HashSet<string> Vocab = new HashSet<string>(StringComparer.Ordinal);
        }
        /// <summary>Work of one auto-classification request, run on a low-priority thread.</summary>
        private delegate HttpRes AcWork();

        private readonly object _acLock = new object();
        private readonly object _acBuildGate = new object();
        private string _acModelKey = "";
        private readonly object _acBrandLock = new object();
        private long _acBrandStamp;
        private readonly object _acSwLock = new object();
        private long _acSwStamp;
        /// <summary>autoClsEnabled is on by default.</summary>
        private bool _acSwOn = true;

        /// <summary>True for a brand of the manual brand library (brand-manual.json).</summary>
        private static bool AcManHas(string name)
        {
            HashSet<string> man = _acManNames;
            if (man == null || string.IsNullOrEmpty(name)) return false;
            return man.Contains(name) || man.Contains(name.Trim().ToUpperInvariant());
        }
    }
}
