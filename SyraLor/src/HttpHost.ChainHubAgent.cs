using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Starts the chain board loop. Head office asks the branches for their summaries every
        /// HubReqEveryMs (with the product lists every HubListsEveryMs) and keeps the board in
        /// store\chain-hub.json; a branch sends its own summary on the same beat. _hubWake brings
        /// a round forward (an urgent request, a morning brief).
        /// </summary>
        private void StartChainHubAgent()
        {
            Thread t = new Thread(ChainHubLoop);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Name = "TORRELOR-CHAIN-HUB";
            t.Start();
        }

        private void ChainHubLoop()
        {
            // Starts after the push and pull loops have settled.
            try { _hubWake.WaitOne(30000); } catch { return; }
            while (true)
            {
                try { if (ChainCanRun()) ChainHubTick(); } catch { }
                try { ChainHubSave(false); } catch { }
                try { _hubWake.WaitOne(60000); } catch { break; }
            }
        }

        private void ChainHubTick()
        {
            string role;
            lock (_chainLock) role = _chainRole;
            long now = ChainNowMs();
            if (role == "hq")
            {
                ChainHubLoad();
                bool ask, lists;
                lock (_hubLock)
                {
                    // An urgent request newer than the last round is answered now.
                    ask = _hubSumReqUrgentMs > _hubSumReqMs || now - _hubSumReqMs >= HubReqEveryMs;
                    lists = now - _hubListsMs >= HubListsEveryMs;
                }
                if (ask) ChainHubAskSums(lists);
                return;
            }
            if (role != "branch") return;
            bool due, withLists;
            lock (_hubLock)
            {
                due = now - _hubSentSumMs >= HubReqEveryMs;
                withLists = now - _hubListsMs >= HubListsEveryMs;
            }
            if (!due) return;
            string s = ChainHubSumText(withLists);
            if (s == null || !ChainHubSendToHq(s)) return;
            lock (_hubLock)
            {
                _hubSentSumMs = now;
                if (withLists) _hubListsMs = now;
            }
        }

        private string ChainHubFile() { return Path.Combine(StoreDir(), "chain-hub.json"); }

        // The summaries of the last run, so the board is not empty after a restart.
        private void ChainHubLoad()
        {
            lock (_hubLock) { if (_hubLoaded) return; _hubLoaded = true; }
            List<string> sums;
            try
            {
                string f = ChainHubFile();
                if (!File.Exists(f)) return;
                sums = ShopTicketSync.ObjectsInArray(File.ReadAllBytes(f), "sums");
            }
            catch { return; }
            for (int i = 0; i < sums.Count; i++)
            {
                Dictionary<string, object> d;
                try { d = MiniJson.Parse(sums[i]) as Dictionary<string, object>; } catch { d = null; }
                if (d == null) continue;
                string shop = WsStr(d, "from");
                if (shop.Length == 0) continue;
                ChainHubTakeSum(shop, d, sums[i]);
                lock (_hubLock)
                {
                    HubSum s;
                    // A loaded summary was received when it was made, not now.
                    if (_hubSums.TryGetValue(shop, out s) && s.Raw == sums[i]) s.RecvMs = s.AtMs;
                }
            }
            lock (_hubLock) _hubDirty = false;
        }

        private void ChainHubSave(bool force)
        {
            string body;
            long now = ChainNowMs();
            lock (_hubLock)
            {
                if (!_hubDirty || (!force && now - _hubSavedMs < 60000)) return;
                StringBuilder sb = new StringBuilder("{\"sums\":[");
                bool first = true;
                foreach (KeyValuePair<string, HubSum> kv in _hubSums)
                {
                    string raw = kv.Value.Raw ?? "";
                    if (raw.Length < 2 || raw[0] != '{') continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(raw);
                }
                body = sb.Append("]}").ToString();
                _hubDirty = false;
                _hubSavedMs = now;
            }
            if (!WriteAtomicOk(ChainHubFile(), new UTF8Encoding(false).GetBytes(body)))
                lock (_hubLock) _hubDirty = true;
        }
    }
}
