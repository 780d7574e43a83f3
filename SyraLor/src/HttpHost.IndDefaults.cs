using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Industry packs: the defaults of the settings that differ by trade ----

        private readonly object _indLock = new object();
        /// <summary>The "indFixed" values and "indSub" of shop-settings.json as last read; the stamp starts unread.</summary>
        private Dictionary<string, object> _indFixed = new Dictionary<string, object>(StringComparer.Ordinal);
        private string _indSub = "";
        private long _indSsStamp = long.MinValue;
        /// <summary>The industry of this till, cached for 5 s; MinValue = not read yet.</summary>
        private int _indIndAt = int.MinValue;
        private string _indIndCache = "retail";
        /// <summary>Confirm tokens of /api/settings-toggle: token → key, value, expiry ticks, user. Also its lock.</summary>
        private readonly Dictionary<string, string[]> _indTokens = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// The table behind IndEff. Each key has one default per industry (Cols), a trade variant
        /// ("fruit" shop, "bar") may override it, and Old holds the value the program used before
        /// industry packs, which an upgraded shop keeps. Vals lists the values the wizard may set.
        /// Keys kept in shop-settings.json are InSettings; Voice are the ones the assistant may
        /// switch (after a confirm), Risk the ones it warns about.
        /// </summary>
        static class IndDefaults
        {
            public static readonly string[] Cols = { "retail", "supermarket", "restaurant", "claw", "wholesale" };

            private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                //                                 retail  super  rest   claw   wholesale
                { "mcsPick",        new string[] { "1",    "1",   "1",   "1",   "1" } },
                { "useWarehouse",   new string[] { "0",    "0",   "0",   "0",   "1" } },
                { "autoClsEnabled", new string[] { "1",    "1",   "0",   "0",   "1" } },
                { "restockOn",      new string[] { "1",    "1",   "0",   "0",   "1" } },
                { "credit",         new string[] { "0",    "0",   "0",   "0",   "1" } },
                { "palOn",          new string[] { "0",    "1",   "0",   "0",   "0" } },
                { "priceTail",      new string[] { "5",    "9",   "5",   "5",   "5" } },
                { "ivaRate",        new string[] { "21",   "21",  "10",  "21",  "21" } },
            };

            private static readonly Dictionary<string, Dictionary<string, string>> Subs = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            {
                { "fruit", new Dictionary<string, string>(StringComparer.Ordinal) { { "ivaRate", "4" }, { "restockOn", "0" } } },
                { "bar", new Dictionary<string, string>(StringComparer.Ordinal) { { "ivaRate", "10" } } },
            };

            public static readonly Dictionary<string, string> Old = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "mcsPick", "1" }, { "useWarehouse", "0" }, { "autoClsEnabled", "1" }, { "restockOn", "1" },
                { "credit", "0" }, { "palOn", "0" }, { "priceTail", "5" }, { "ivaRate", "21" },
            };

            public static readonly Dictionary<string, string[]> Vals = new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                { "mcsPick", new string[] { "0", "1" } },
                { "useWarehouse", new string[] { "0", "1" } },
                { "autoClsEnabled", new string[] { "0", "1" } },
                { "restockOn", new string[] { "0", "1" } },
                { "credit", new string[] { "0", "1" } },
                { "palOn", new string[] { "0", "1" } },
                { "priceTail", new string[] { "5", "9" } },
                { "ivaRate", new string[] { "0", "4", "10", "21" } },
            };

            public static readonly List<string> InSettings = new List<string> { "useWarehouse", "autoClsEnabled", "ivaRate" };

            public static readonly List<string> Voice = new List<string> { "useWarehouse", "autoClsEnabled", "restockOn", "palOn", "credit", "mcsPick" };

            public static readonly List<string> Risk = new List<string> { "useWarehouse", "credit" };

            /// <summary>The industry's default for key; an unknown industry counts as retail. Null when the key has none.</summary>
            public static string Get(string key, string industry, string sub)
            {
                if (string.IsNullOrEmpty(key)) return null;
                Dictionary<string, string> over;
                string v;
                if (!string.IsNullOrEmpty(sub) && Subs.TryGetValue(sub, out over) && over.TryGetValue(key, out v)) return v;
                string[] row;
                if (!Table.TryGetValue(key, out row)) return null;
                int col = Array.IndexOf(Cols, industry ?? "");
                return row[col < 0 ? 0 : col];
            }
        }
    }
}
