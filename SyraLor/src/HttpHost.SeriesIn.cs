using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// What a till pushes moves the document series past it: its nextSeries block is merged
        /// into series.json, and the numbers of its sales (ticket_number) and invoices
        /// (invoice_number) raise their counters, so this host never hands out a number a till
        /// already used. Counters only move forward; an unreadable series.json is left alone.
        /// </summary>
        private void MergeIncomingSeries(string json, List<string> sales, List<string> invoices)
        {
            string block = string.IsNullOrEmpty(json) ? "" : ExtractJsonObject(json, "nextSeries");
            if (block.Length > 0) WriteSeriesRaw(block);
            List<string> nos = new List<string>();
            if (sales != null)
                for (int i = 0; i < sales.Count; i++)
                {
                    string no = (ShopTicketSync.TopStr(sales[i], "ticket_number") ?? "").Trim();
                    if (no.Length > 0) nos.Add(no);
                }
            if (invoices != null)
                for (int i = 0; i < invoices.Count; i++)
                {
                    string no = (ShopTicketSync.TopStr(invoices[i], "invoice_number") ?? "").Trim();
                    if (no.Length > 0) nos.Add(no);
                }
            if (nos.Count == 0) return;
            for (int i = 0; i < nos.Count; i++) SeriesUsedNote(nos[i]);
            lock (_seriesLock)
            {
                Dictionary<string, Dictionary<string, int>> map = LoadSeriesLocked();
                if (_seriesLoadBad) return;
                string before = SeriesMapJson(map);
                for (int i = 0; i < nos.Count; i++) BumpSeriesLocked(map, nos[i]);
                if (SeriesMapJson(map) != before) SaveSeriesLocked(map);
            }
        }
    }
}
