using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- store\series.json: the next number of each series, by prefix and year ----

        /// <summary>
        /// Called under _seriesLock. Gives the counters of series.json, and keeps its other
        /// top-level members in _seriesExtra. A file that is there but cannot be read sets
        /// _seriesLoadBad and gives empty counters, which must never be saved over it.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> LoadSeriesLocked()
        {
            string json;
            try
            {
                byte[] raw = StoreFile.ReadBytes(SeriesFile());
                json = raw == null ? "" : Encoding.UTF8.GetString(raw);
            }
            catch (Exception ex)
            {
                _seriesLoadBad = true;
                try { BootLog.Mark("[host] series.json unreadable: " + ex.Message); } catch { }
                return EmptySeriesMap();
            }
            _seriesLoadBad = false;
            _seriesExtra = SeriesExtraFromJson(json);
            return ParseSeriesMap(json);
        }

        /// <summary>Called under _seriesLock: writes the counters and _seriesExtra back, never after a failed load.</summary>
        private void SaveSeriesLocked(Dictionary<string, Dictionary<string, int>> map)
        {
            if (_seriesLoadBad || map == null) return;
            string json = SeriesMapJson(map, _seriesExtra ?? "");
            if (!WriteAtomicOk(SeriesFile(), Encoding.UTF8.GetBytes(json)))
            {
                try { BootLog.Mark("[host] series.json write failed"); } catch { }
            }
        }

        /// <summary>Moves the counter of no's series past it: after PR-2026-000041 the next is at least 42.</summary>
        private static void BumpSeriesLocked(Dictionary<string, Dictionary<string, int>> root, string no)
        {
            string prefix, year;
            int seq;
            if (root == null || !ParseSeriesNumber(no, out prefix, out year, out seq)) return;
            Dictionary<string, int> years;
            if (!root.TryGetValue(prefix, out years) || years == null)
            {
                years = new Dictionary<string, int>(StringComparer.Ordinal);
                root[prefix] = years;
            }
            int cur;
            if (!years.TryGetValue(year, out cur) || cur < seq + 1) years[year] = seq + 1;
        }

        /// <summary>
        /// A series.json that arrives from the page, an import or a shop file can only move the
        /// counters forward: per prefix and year the larger value stays, and its other members
        /// are merged in.
        /// </summary>
        private void WriteSeriesRaw(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Trim().Length < 2) return;
            lock (_seriesLock)
            {
                var map = LoadSeriesLocked();
                if (_seriesLoadBad) return;
                MergeSeriesMap(map, ParseSeriesMap(text));
                _seriesExtra = MergeSeriesExtra(_seriesExtra ?? "", SeriesExtraFromJson(text));
                SaveSeriesLocked(map);
            }
        }

        /// <summary>
        /// Called under _snClaimLock by ingest. A pushed sale whose number another sale already
        /// holds (on disk, in memory, claimed in the last minutes, or earlier in the same batch)
        /// gets the next free number of its series; the list is updated in place and the renames
        /// come back as [{"uid","from","to"}]. A number that cannot be replaced is left as it came.
        /// </summary>
        private string RenumberCollidingSalesCore(List<string> sales)
        {
            StringBuilder sb = new StringBuilder("[");
            List<string> live = new List<string>();
            lock (_liveLock) { live.AddRange(_liveSales); live.AddRange(_recentSalesList); }
            Dictionary<string, string> batch = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < sales.Count; i++)
            {
                string s = sales[i];
                if (string.IsNullOrEmpty(s)) continue;
                string uid = ShopTicketSync.JsonStr(s, "uid");
                string no = ShopTicketSync.TopStr(s, "ticket_number");
                if (uid.Length == 0 || no.Length == 0) continue;
                string owner;
                bool clash = (batch.TryGetValue(no, out owner) && owner != uid) || SaleNoTakenByOther(no, uid, live);
                string prefix, year;
                int seq;
                if (!clash || !ParseSeriesNumber(no, out prefix, out year, out seq))
                {
                    if (!batch.ContainsKey(no)) batch[no] = uid;
                    continue;
                }
                string self = uid;
                Func<string, bool> taken = delegate (string cand)
                {
                    string o;
                    return (batch.TryGetValue(cand, out o) && o != self) || SaleNoTakenByOther(cand, self, live) || SnIssuedToOther(cand, self);
                };
                string neu = AllocFreeSeriesLocked(prefix, year, taken, live, null);
                string renamed;
                if (neu.Length == 0 || !ShopTicketSync.TryRenumberSaleJson(s, neu, out renamed))
                {
                    try { BootLog.Mark("[host] series renum failed " + no + " uid=" + uid); } catch { }
                    continue;
                }
                sales[i] = renamed;
                batch[neu] = uid;
                SnNoteRenum(uid, no, neu);
                if (sb.Length > 1) sb.Append(',');
                sb.Append("{\"uid\":").Append(JsonQuote(uid)).Append(",\"from\":").Append(JsonQuote(no))
                  .Append(",\"to\":").Append(JsonQuote(neu)).Append('}');
                try { BootLog.Mark("[host] series renum " + no + "->" + neu + " uid=" + uid); } catch { }
            }
            sb.Append(']');
            return sb.ToString();
        }

        private bool SaleNoTakenByOther(string no, string uid, List<string> live)
        {
            return DiskTicketUsedByOther(no, uid) || SnClaimedByOther(no, uid)
                || ShopTicketSync.TicketUsedByOther(null, live, no, uid);
        }
    }
}
