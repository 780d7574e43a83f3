using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Verifactu state of the host (VfsNow, the legal dates, the gateway counters) ----

        private readonly object _vfsLock = new object();
        private readonly object _vfsSnapLock = new object();
        private readonly object _vfsReadLock = new object();
        private readonly object _vfsLegalLock = new object();

        /// <summary>
        /// Legal start dates built into the program (companies under corporate tax, and everyone
        /// else); a signed legal-dates.json from the release feed replaces them ("server").
        /// </summary>
        private string _vfsLegalIs = "2027-01-01";
        private string _vfsLegalOther = "2027-07-01";
        private string _vfsLegalSrc = "builtin";

        /// <summary>The last shop-settings, kv.json and config.json read; the stamps start unread.</summary>
        private VfsShop _vfsShop = new VfsShop();
        private long _vfsShopStamp = long.MinValue;
        private long _vfsKvStamp = long.MinValue;
        private long _vfsCfgStamp = long.MinValue;

        /// <summary>From the gateway's /status and /config: unsent count, the oldest unsent number, its last error; -1 = certificate not known yet.</summary>
        private int _vfsUnsent;
        private string _vfsOldestNum = "";
        private string _vfsLastErr = "";
        private int _vfsCert = -1;
        /// <summary>The oldest unsent number the page reports for itself (?alive=1&amp;ln=).</summary>
        private string _vfsLocalOldestNum = "";

        /// <summary>Sets a string member of the shop settings (under "settings" or at the root); null when it cannot be placed.</summary>
        private static string VfsSetJsonStr(string text, string key, string value)
        {
            return IndSsSetRaw(text, key, JsonQuote(value ?? ""));
        }

        /// <summary>Dates, kinds and NIFs of the Verifactu start. Times are Unix milliseconds, UTC.</summary>
        internal static class VfStart
        {
            private static readonly long EpochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
            private static readonly Regex YmdRx = new Regex(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);

            public static long ToMs(DateTime d)
            {
                if (d.Kind == DateTimeKind.Local) d = d.ToUniversalTime();
                return (d.Ticks - EpochTicks) / TimeSpan.TicksPerMillisecond;
            }

            /// <summary>"2027-01-01T00:00:00.000Z"; "" for 0 or less.</summary>
            public static string IsoUtc(long ms)
            {
                if (ms <= 0) return "";
                try
                {
                    return new DateTime(EpochTicks + ms * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc)
                        .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                }
                catch { return ""; }
            }

            /// <summary>"is" (corporate tax) or "other" (personal income tax and the rest).</summary>
            public static bool ValidKind(string kind)
            {
                return kind == "is" || kind == "other";
            }

            /// <summary>
            /// People (a DNI starts with a digit, a NIE with X, Y or Z; K, L and M are other
            /// personal NIFs) and entities taxed through their members (E communities of goods, J
            /// civil partnerships) are "other"; companies and other entities are "is". With no NIF
            /// the default is "is".
            /// </summary>
            public static string GuessKind(string nif)
            {
                string n = NormNif(nif);
                if (n.Length == 0) return "is";
                char c = n[0];
                if (c >= '0' && c <= '9') return "other";
                if ("KLMXYZEJ".IndexOf(c) >= 0) return "other";
                return "is";
            }

            /// <summary>Upper case without spaces, dots or dashes, and without an "ES" VAT prefix.</summary>
            public static string NormNif(string nif)
            {
                if (string.IsNullOrEmpty(nif)) return "";
                var sb = new System.Text.StringBuilder(nif.Length);
                foreach (char ch in nif.Trim().ToUpperInvariant())
                    if (!char.IsWhiteSpace(ch) && ch != '.' && ch != '-' && ch != '/') sb.Append(ch);
                string n = sb.ToString();
                if (n.Length == 11 && n.StartsWith("ES", StringComparison.Ordinal)) n = n.Substring(2);
                return n;
            }

            /// <summary>Series whose numbers are invoices under Verifactu (the same set that keeps a per-uid memory).</summary>
            public static bool InvoicePrefix(string prefix)
            {
                return prefix == "FC" || prefix == "FS" || prefix == "FR";
            }

            /// <summary>A real calendar day written yyyy-MM-dd.</summary>
            public static bool ValidYmd(string ymd)
            {
                DateTime d;
                return ParseYmd(ymd, out d);
            }

            /// <summary>A real day no earlier than 2025, when the Verifactu rules came in.</summary>
            public static bool LegalYmdOk(string ymd)
            {
                DateTime d;
                return ParseYmd(ymd, out d) && d.Year >= 2025;
            }

            /// <summary>
            /// The instant the day starts in Madrid (CET, CEST in summer), in UTC milliseconds; 0
            /// for a date that cannot be read. Summer time runs from 01:00 UTC on the last Sunday
            /// of March to 01:00 UTC on the last Sunday of October.
            /// </summary>
            public static long MadridMidnightUtcMs(string ymd)
            {
                DateTime d;
                if (!ParseYmd(ymd, out d)) return 0;
                DateTime utc = DateTime.SpecifyKind(d, DateTimeKind.Utc).AddHours(-1);
                DateTime summerFrom = LastSunday(d.Year, 3).AddHours(1);
                DateTime summerTo = LastSunday(d.Year, 10).AddHours(1);
                if (utc >= summerFrom && utc < summerTo) utc = utc.AddHours(-1);
                return ToMs(utc);
            }

            /// <summary>Whole days left until the legal date starts (rounded up); 0 once it has come or when the date is unknown.</summary>
            public static int DaysLeft(long nowMs, string ymd)
            {
                long at = MadridMidnightUtcMs(ymd);
                if (at <= 0 || nowMs >= at) return 0;
                long day = 24L * 3600 * 1000;
                return (int)((at - nowMs + day - 1) / day);
            }

            private static bool ParseYmd(string ymd, out DateTime d)
            {
                d = DateTime.MinValue;
                if (string.IsNullOrEmpty(ymd) || !YmdRx.IsMatch(ymd)) return false;
                return DateTime.TryParseExact(ymd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
            }

            private static DateTime LastSunday(int year, int month)
            {
                DateTime d = new DateTime(year, month, DateTime.DaysInMonth(year, month), 0, 0, 0, DateTimeKind.Utc);
                while (d.DayOfWeek != DayOfWeek.Sunday) d = d.AddDays(-1);
                return d;
            }
        }
    }
}
