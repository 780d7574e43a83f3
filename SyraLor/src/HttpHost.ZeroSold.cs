using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Zero-sold (zero-sold-yyyyMM.jsonl, zero-sold-act.jsonl) and stock-set skips (stock-set-at.json) ----

        /// <summary>A sale line that stock could not cover: Want sold, stock Before and After, Short the uncovered part.</summary>
        sealed class ZsHit
        {
            public ProdLite P;
            public string Id = "", Bc = "", Name = "";
            public double Want, Before, After, Short;
        }

        /// <summary>One logged zero-sold line of a product: its time, day number (AirDn) and quantity.</summary>
        sealed class ZsEv
        {
            public string At = "";
            public int Dn;
            public double Qty;
        }

        /// <summary>State of a product from the action log: open suggestion, last set, ignore and pending order.</summary>
        sealed class ZsSt
        {
            public string SugUid = "", SugAt = "", SetAt = "", IgnAt = "", OrdAt = "";
            public double OrdQty;
        }

        /// <summary>A product on the zero-sold list: Vis counts the sales after its last set or ignore.</summary>
        sealed class ZsRow
        {
            public string Key = "", Id = "", Bc = "", Name = "";
            public ProdLite P;
            public double Vis, Z7, Z30;
            public string LastZ = "", SugUid = "", OrdAt = "";
            public double OrdQty;
        }

        /// <summary>A product of a stock push: stock before the push (NaN when the product was unknown, Has false).</summary>
        sealed class SsCand
        {
            public string Id = "", Bc = "", At = "";
            public bool Has;
            public double Before;
        }

        /// <summary>
        /// A sale line not taken off stock because it was sold before the product's stock was last set
        /// (host ms). A struct: a repeated line adds its quantity to a copy written back to the list.
        /// </summary>
        struct SsHit
        {
            public string Id, Bc, Name;
            public double Qty;
            public long SaleAt, SetAt;
        }

        private readonly object _zsLock = new object();
        private readonly object _ssLock = new object();

        // 跳过日志：每行 {"uid":小票,"no":小票号,"id","bc","name","qty":未扣数,"saleAt","setAt":host ms,"at","dv"}，按月一档。
        private void SsLogSkips(string saleJson, List<SsHit> hits)
        {
            if (hits == null || hits.Count == 0) return;
            string uid = ShopTicketSync.JsonStr(saleJson, "uid");
            string no = ShopTicketSync.JsonStr(saleJson, "ticket_number");
            if (no.Length == 0) no = ShopTicketSync.JsonStr(saleJson, "number");
            if (no.Length == 0) no = ShopTicketSync.JsonStr(saleJson, "ticketNo");
            string dev = ShopTicketSync.JsonStr(saleJson, "deviceId");
            if (dev.Length == 0) dev = ShopTicketSync.JsonStr(saleJson, "device");
            string at = ZsNow();
            StringBuilder sb = new StringBuilder(256 * hits.Count);
            for (int i = 0; i < hits.Count; i++)
            {
                SsHit h = hits[i];
                sb.Append("{\"uid\":").Append(JsonQuote(uid)).Append(",\"no\":").Append(JsonQuote(no));
                sb.Append(",\"id\":").Append(JsonQuote(h.Id ?? "")).Append(",\"bc\":").Append(JsonQuote(h.Bc ?? ""))
                  .Append(",\"name\":").Append(JsonQuote(h.Name ?? ""));
                sb.Append(",\"qty\":").Append(NumInv(h.Qty))
                  .Append(",\"saleAt\":").Append(h.SaleAt.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"setAt\":").Append(h.SetAt.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"at\":").Append(JsonQuote(at)).Append(",\"dv\":").Append(JsonQuote(dev)).Append("}\n");
            }
            try
            {
                lock (_ssLock)
                {
                    Directory.CreateDirectory(StoreDir());
                    File.AppendAllText(SsSkipFile(DateTime.Now), sb.ToString(), new UTF8Encoding(false));
                }
                BootLog.Mark("[host] stock-set skip n=" + hits.Count);
            }
            catch { }
        }
    }
}
