using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Espejo de imágenes del esclavo (SlaveImg*) ----
        private readonly object _slvImgGate = new object();
        private readonly AutoResetEvent _slvImgWake = new AutoResetEvent(false);
        /// <summary>idle | wait | count | run | done.</summary>
        private string _slvImgPhase = "idle";
        private string _slvImgWhy = "";
        /// <summary>The master device the image state belongs to.</summary>
        private string _slvImgDev = "";
        /// <summary>Cursors of img-removed-since.txt / img-keep-since.txt; -1 = not read yet.</summary>
        private long _slvImgRmSince = -1;
        private long _slvImgKeepSince = -1;

        // ---- Alineación por cubos (SlaveStockAlignTick) y espejo de la tienda ----
        private string _slvAlignState = "";
        private string _slvAlignNote = "";
        private string _slvAlignAt = "";
        private int _slvAlignDiff;
        /// <summary>Last bucket aligned; -1 starts the next pass from the first.</summary>
        private int _slvAlignCursor = -1;
        /// <summary>"id|digest" → fetch attempts; the map is its own lock.</summary>
        private readonly Dictionary<string, int> _slvAlignTries = new Dictionary<string, int>(StringComparer.Ordinal);
        private string _slvMirNote = "";
        private readonly object _slvMirUsersLock = new object();
        /// <summary>Sale uids the master had no text for; the set is its own lock.</summary>
        private readonly HashSet<string> _slaveCatchSkip = new HashSet<string>(StringComparer.Ordinal);

        // ---- /api/prod-digest?sum=1 cache (per index rev) ----
        private readonly object _digestSumLock = new object();
        private string _digestSumRev = "";
        private string _digestSumJson = "";

        /// <summary>
        /// Digest helpers for a product file: the bucket of an id (span 1000, as DigestHead
        /// announces), a product's "digest" field read as hex, and the stand-in hash of a product
        /// that carries none (id, updatedAt and deleted mixed FNV-1a style).
        /// </summary>
        static class ProdDigest
        {
            public const int Span = 1000;

            public static int Bucket(int id)
            {
                return id < 0 ? 0 : id / Span;
            }

            public static bool TryHex(string s, out long h)
            {
                h = 0;
                string t = (s ?? "").Trim();
                if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
                if (t.Length == 0 || t.Length > 16) return false;
                ulong v;
                if (!ulong.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v)) return false;
                h = unchecked((long)v);
                return true;
            }

            public static long FallbackID(int id, int upd, int del)
            {
                ulong h = 14695981039346656037UL;
                h = Mix(h, id);
                h = Mix(h, upd);
                h = Mix(h, del);
                return unchecked((long)h);
            }

            static ulong Mix(ulong h, int v)
            {
                unchecked
                {
                    uint u = (uint)v;
                    for (int i = 0; i < 4; i++)
                    {
                        h ^= (byte)(u >> (i * 8));
                        h *= 1099511628211UL;
                    }
                }
                return h;
            }
        }

        /// <summary>A JSON flag set to true or 1 (see JsonFlagTrue).</summary>
        private static bool SJsonBareBool(string json, string key)
        {
            return JsonFlagTrue(json, key);
        }
    }
}
