using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Faltas de compra (purchase-gap): sugerencias y confirmación del dueño ----

        /// <summary>
        /// One product the purchase-gap check flags. Day numbers (LastDn, OtherDn) are AirDn
        /// values; -1 means none, as does OutDays -1. Zh/Es/Ca are the sentence shown.
        /// </summary>
        sealed class PgInfo
        {
            public ProdLite P;
            public string Uid = "", Kind = "", Verdict = "";
            public double Stock, Sold30, Sug;
            public int OutDays = -1;
            /// <summary>Last purchase from this supplier: day, date text, quantity, units sold since, purchase count.</summary>
            public int LastDn = -1;
            public string LastAt = "";
            public double LastQty, Since;
            public int N;
            /// <summary>Last purchase from another supplier.</summary>
            public int OtherDn = -1;
            public string OtherAt = "", OtherSup = "";
            public double OtherQty;
            public string Zh = "", Es = "", Ca = "";
        }

        /// <summary>Result of a purchase-gap check: flagged rows, products looked at, and the stop notice.</summary>
        sealed class PgOut
        {
            public bool Ready;
            public int Products;
            public List<PgInfo> Gap = new List<PgInfo>();
            public bool Stop;
            public int StopDays, StopN, StopMoved;
            public string StopZh = "", StopEs = "", StopCa = "";
        }

        /// <summary>Guards _pgAct and purchase-gap.jsonl.</summary>
        private readonly object _pgLock = new object();

        private static string PgName(ProdLite p)
        {
            return RptProdName(p, "");
        }

        // The last purchase from this supplier: date, days since, quantity, sold since and count.
        private static void PgPbJson(StringBuilder sb, PgInfo x, int today)
        {
            if (x.LastDn < 0) return;
            sb.Append(",\"pb\":{\"at\":").Append(JsonQuote(x.LastAt)).Append(",\"d\":").Append(today - x.LastDn);
            if (x.LastQty > 0d) sb.Append(",\"q\":").Append(NumInv(x.LastQty));
            sb.Append(",\"since\":").Append(NumInv(Math.Round(x.Since, 3))).Append(",\"n\":").Append(x.N).Append('}');
        }

        /// <summary>Confirmation log: one JSON line per suggestion ("act":"sug") and per owner verdict.</summary>
        private string PgActFile()
        {
            return Path.Combine(StoreDir(), "purchase-gap.jsonl");
        }

        // Caller holds _pgLock. _pgAct: uid -> last act. A missing log is empty; false when it cannot be read.
        private bool PgActLoadLocked()
        {
            if (_pgAct != null) return true;
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string f = PgActFile();
                if (File.Exists(f))
                {
                    using (var rd = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete), Encoding.UTF8))
                    {
                        string line;
                        while ((line = rd.ReadLine()) != null) PgActNote(m, line);
                    }
                }
            }
            catch { return false; }
            _pgAct = m;
            return true;
        }

        // Caller holds _pgLock. Appends whole lines and flushes them; the map follows only a written log.
        private bool PgActAppendLocked(List<string> lines)
        {
            if (lines == null || lines.Count == 0) return true;
            if (!PgActLoadLocked()) return false;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Count; i++) sb.Append(lines[i]).Append('\n');
            try
            {
                Directory.CreateDirectory(StoreDir());
                byte[] bytes = new UTF8Encoding(false).GetBytes(sb.ToString());
                using (var fs = new FileStream(PgActFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
            }
            catch { return false; }
            for (int i = 0; i < lines.Count; i++) PgActNote(_pgAct, lines[i]);
            return true;
        }

        private static void PgActNote(Dictionary<string, string> m, string line)
        {
            if (string.IsNullOrEmpty(line) || line[0] != '{') return;
            string uid = ShopTicketSync.JsonStr(line, "uid");
            string act = ShopTicketSync.JsonStr(line, "act");
            if (uid.Length > 0 && act.Length > 0) m[uid] = act;
        }
    }
}
