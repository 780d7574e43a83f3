/*
 * Keeps the stock-link state on disk and in a side log. Change handlers call StockLinkNote for a
 * log line and StockLinkSaveSoon for the state file. StockLinkSaveSoon gathers calls into one
 * delayed write of the whole child-to-main map and price-follow set. StockLinkLoad reads that
 * file, or its .bak copy, back on a non-slave hub. The log and state writes share _codeSaveLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 재고 연동 로그 — 파일 쓰기 락을 쓴다.
        private void StockLinkNote(string why, int child, int main, double a, double b) {
            // The short form logs with no user or device and a before value of 0.
            StockLinkNote(why, child, main, a, b, "", "", 0);
        }

        private void StockLinkNote(string why, int child, int main, double a, double b,
                                   string user, string device, double before) {
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"at\":").Append(JsonQuoteStr(DateTime.UtcNow.ToString(
                    "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
                sb.Append(",\"why\":").Append(JsonQuoteStr(why))
                  .Append(",\"child\":").Append(child).Append(",\"main\":").Append(main);
                sb.Append(",\"a\":").Append(NumInv(a)).Append(",\"b\":").Append(NumInv(b))
                  .Append(",\"before\":").Append(NumInv(before));
                // Empty user and device fields are left out of the line.
                if (!String.IsNullOrEmpty(user))
                    sb.Append(",\"user\":").Append(JsonQuoteStr(user));
                if (!String.IsNullOrEmpty(device))
                    sb.Append(",\"device\":").Append(JsonQuoteStr(device));
                string line = sb.Append("}\n").ToString();
                // The append runs on the thread pool, so the caller never waits on the file and
                // errors are dropped; lines from calls made close together may land in either
                // order.
                ThreadPool.QueueUserWorkItem(delegate {
                    try {
                        lock (_codeSaveLock)
                            File.AppendAllText(StockLinkLogFile(), line, new UTF8Encoding(false));
                    } catch { }
                });
            } catch { }
        }

        private void StockLinkSaveSoon() {
            // Only the call that moves _slSaveQueued from 0 to 1 schedules a save; later calls
            // before it runs share that one write 200 ms later.
            if (Interlocked.CompareExchange(ref _slSaveQueued, 1, 0) != 0)
                return;
            ThreadPool.QueueUserWorkItem(delegate {
                try { Thread.Sleep(200); } catch { }
                try { StockLinkSaveNow(); } catch { }
            });
        }

        private void StockLinkSaveNow() {
            // The flag is cleared before the snapshot is built, so a change made meanwhile
            // schedules another save instead of being lost.
            Interlocked.Exchange(ref _slSaveQueued, 0);
            StringBuilder sb = new StringBuilder("{\"v\":1,\"at\":");
            sb.Append(JsonQuoteStr(DateTime.UtcNow.ToString(
                "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
            sb.Append(",\"links\":{");
            // Keys and follow ids are sorted so the same state always writes the same text.
            var keys = new List<int>(_slChildMain.Keys);
            keys.Sort();
            for (int i = 0; i < keys.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(keys[i]).Append("\":")
                  .Append(_slChildMain[keys[i]]);
            }
            sb.Append("},\"priceFollow\":[");
            var fk = new List<int>(_slFollow);
            fk.Sort();
            for (int i = 0; i < fk.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append(fk[i]);
            }
            sb.Append("]}");
            lock (_codeSaveLock) {
                try { Directory.CreateDirectory(StoreDir()); } catch { }
                // On a failed write the save is queued again; the flag is already 0, so this call
                // does schedule one.
                if (!WriteAtomicOk(StockLinkFile(),
                        new UTF8Encoding(false).GetBytes(sb.ToString()), true))
                    StockLinkSaveSoon();   // 쓰기 실패하면 다시 시도한다
            }
        }

        // 메모리·파일 읽기만, 네트워크 없음.
        private void StockLinkLoad() {
            if (HubKind() == "slave")
                return;   // 재고 지표는 메인만 갖는다 — 종속은 메인 값을 받는다
            try {
                string a = StockLinkFile();
                // The main file is tried first, then its .bak; the first that parses and has a
                // links object is used and the other is not read.
                string[] paths = { a, a + ".bak" };
                for (int pi = 0; pi < paths.Length; pi++) {
                    if (!File.Exists(paths[pi])) continue;
                    Dictionary<string, object> o = null;
                    try { o = WsParse(File.ReadAllText(paths[pi], Encoding.UTF8))
                        as Dictionary<string, object>; } catch { o = null; }
                    Dictionary<string, object> links =
                        (o != null) ? WsGet(o, "links") as Dictionary<string, object> : null;
                    if (links == null) continue;
                    var map = new Dictionary<int, int>();
                    foreach (KeyValuePair<string, object> kv in links) {
                        int child, main;
                        if (!Int32.TryParse(kv.Key, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out child)) continue;
                        try { main = Convert.ToInt32(kv.Value, CultureInfo.InvariantCulture); }
                        catch { continue; }
                        // Entries with a non-numeric key, a non-positive id or a self link are
                        // dropped.
                        if (child <= 0 || main <= 0 || child == main) continue;
                        map[child] = main;
                    }
                    var follow = new HashSet<int>();
                    List<object> fl = WsGet(o, "priceFollow") as List<object>;
                    if (fl != null)
                        for (int i = 0; i < fl.Count; i++) {
                            try {
                                int f = Convert.ToInt32(fl[i], CultureInfo.InvariantCulture);
                                // A follow id is kept only if it is a linked child in the loaded
                                // map.
                                if (map.ContainsKey(f)) follow.Add(f);
                            } catch { }
                        }
                    lock (_slGate) {
                        StockLinkSetMap(map);
                        _slFollow = follow;
                    }
                    try { BootLog.Mark("[stocklink] loaded n=" + map.Count); } catch { }
                    return;
                }
            } catch (Exception ex) {
                try { BootLog.Mark("[stocklink] load failed " + ex.GetType().Name); } catch { }
            }
        }
    }
}
