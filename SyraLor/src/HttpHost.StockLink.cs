/*
 * Links child products to a main product so they share one shop stock figure, and keeps a separate
 * set of code-share "split" product ids on disk. A stock change on a child is applied as a delta
 * to its main, and the main's stock is then copied to every child; edits that come in as upserts
 * go through a separate hook that decides whether the child or the main wins. Product ids whose
 * stock or followed price must be sent out collect in two sets under _slFlushGate, and at most one
 * delayed worker drains them into live-store rows, a saved file, and a push to peers. A re-entry
 * flag, _slInHook, stops writes made by these hooks from running the hooks again, and slave hubs
 * skip propagation and send link reads and writes to the master.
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
        // ---- 库存联动 stockLink(扫 B 卖 A)----
        // _slChildMain = childId -> mainId;_slMains = mainId 集合;_slFollow = 跟价子。

        private static void StockLinkSetMap(Dictionary<int, int> nx)
        {
            // Both collections are replaced whole rather than edited in place; _slMains is built
            // from the map's values, so an id is a main only while at least one child points to
            // it.
            _slMains = new HashSet<int>(nx.Values);
            _slChildMain = nx;
        }
        private string StockLinkFile() { return Path.Combine(StoreDir(), "stock-link.json"); }
        private string StockLinkLogFile() { return Path.Combine(StoreDir(), "stock-link.jsonl"); }

        private static int StockLinkMainOf(int id)
        {
            // Returns 0 for any id that is not a child, so callers treat 0 as "not linked as a
            // child".
            int m; return _slChildMain.TryGetValue(id, out m) ? m : 0;
        }

        internal static bool StockLinkIsChild(int id) { return id > 0 && _slChildMain.ContainsKey(id); }

        private static bool StockLinkAny(int id)
        {
            // An empty map short-circuits before any lookup, and ids of zero or below are never
            // linked.
            if (id <= 0 || _slChildMain.Count == 0) { return false; }
            return _slChildMain.ContainsKey(id) || _slMains.Contains(id);
        }
        // 主品实例(StockShop 权威):子传进来取 main 的实例,主传自己
        private ProdLite StockLinkMainProdLocked(ProdLite p)
        {
            // A null product comes back as null. An unlinked product, or a child whose main is
            // missing or marked Gone, comes back unchanged, so callers always get some instance to
            // read stock from.
            if (p == null || _slChildMain.Count == 0) { return p; }
            int mid = StockLinkMainOf(p.Id);
            if (mid <= 0) { return p; }
            ProdLite m = SlProdLocked(mid);
            return m != null ? m : p;
        }

        // 同组 id 字符串:主品在前,子品按 id 排序
        private static List<string> StockLinkGroupIdStrs(string id)
        {
            // Example: with map {5→3, 7→3}, both "7" and "3" give ["3","5","7"]. Unparseable or
            // unlinked ids give an empty list.
            var res = new List<string>();
            int pid;
            if (_slChildMain.Count == 0 || string.IsNullOrEmpty(id)
                || !int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) { return res; }
            int main = StockLinkMainOf(pid);
            if (main <= 0)
            {
                // The id is not a child, so it only counts if it is itself a main.
                if (!_slMains.Contains(pid)) { return res; }
                main = pid;
            }
            res.Add(main.ToString(CultureInfo.InvariantCulture));
            List<int> kids = StockLinkChildrenOf(main);
            for (int i = 0; i < kids.Count; i++)
            {
                res.Add(kids[i].ToString(CultureInfo.InvariantCulture));
            }
            return res;
        }

        private static List<int> StockLinkChildrenOf(int mainId)
        {
            var kids = new List<int>();
            // Scans the whole map on each call, so the cost grows with the number of links. The
            // result is sorted ascending so group order is stable.
            if (!_slMains.Contains(mainId)) { return kids; }
            foreach (KeyValuePair<int, int> kv in _slChildMain)
            {
                if (kv.Value == mainId) { kids.Add(kv.Key); }
            }
            kids.Sort();
            return kids;
        }

        private ProdLite SlProdLocked(int id)
        {
            ProdLite p = null;
            if (id > 0 && _prodById != null)
            {
                // The index is keyed by the id's invariant string form.
                _prodById.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out p);
            }
            // A product marked Gone is treated as absent, so every caller in this file skips
            // soft-deleted items.
            if (p == null || p.Gone) { return null; }
            return p;
        }

        // 子品库存变动量落到主品 A;主品改后整组镜像
        private void StockLinkAfterLocked(ProdLite p, double before)
        {
            // `before` is the product's StockShop before the change. The _slInHook guard stops the
            // mirror and patch writes below from running this hook again.
            if (p == null || p.Id <= 0 || _slInHook || _slChildMain.Count == 0) { return; }

            // Slave hubs do not propagate; they take linked stock from the master.
            if (HubKind() == "slave") { return; }
            int main = StockLinkMainOf(p.Id);
            // For a child, m is its main. For a main that has children, m is the product itself.
            // For anything else there is nothing to propagate.
            ProdLite m = main > 0 ? SlProdLocked(main) : (StockLinkChildrenOf(p.Id).Count > 0 ? p : null);
            if (m == null) { return; }
            _slInHook = true;
            try
            {
                if (!ReferenceEquals(m, p))
                {
                    // Only the child's change is passed on. Example: child goes from 10 to 8 with
                    // main at 50, so delta is -2 and the main becomes StockFloor(48); the mirror
                    // then sets the child to 48 as well.
                    double delta = CodeR(p.StockShop - before);
                    if (Math.Abs(delta) > CodeEps)
                    {
                        m.StockShop = StockFloor(CodeR(m.StockShop + delta));
                        m.StockUpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                    }
                }
                // Runs for a main edit as well, so every child gets the main's stock.
                StockLinkMirrorLocked(m);
            }
            finally { _slInHook = false; }
        }

        // 抄主品的库存/更新时间(价格不抄)到所有子;all=true 时主品和全部子品都进推送队列
        private void StockLinkMirrorLocked(ProdLite main) { StockLinkMirrorLocked(main, true); }
        /// <summary>
        /// With all=false, only children whose stock differed are queued, and the main and the
        /// timestamps are left alone.
        /// </summary>
        private void StockLinkMirrorLocked(ProdLite main, bool all)
        {
            if (main == null) { return; }
            List<int> kids = StockLinkChildrenOf(main.Id);
            if (kids.Count == 0) { return; }
            bool queued = false;
            if (all)
            {
                lock (_slFlushGate) { _slPushStock.Add(main.Id); }
                queued = true;
            }
            for (int i = 0; i < kids.Count; i++)
            {
                ProdLite c = SlProdLocked(kids[i]);
                if (c == null) { continue; }
                bool stockChanged = Math.Abs(c.StockShop - main.StockShop) > CodeEps;
                if (stockChanged) { c.StockShop = main.StockShop; }
                if (all)
                {
                    // The timestamps use a fixed-width UTC ISO format, so an ordinal string
                    // compare orders them by time. A null counts as empty, which sorts before any
                    // real stamp.
                    if (string.CompareOrdinal(main.StockUpdatedAt ?? "", c.StockUpdatedAt ?? "") > 0)
                    {
                        c.StockUpdatedAt = main.StockUpdatedAt;
                    }
                }
                if (all || stockChanged)
                {
                    lock (_slFlushGate) { _slPushStock.Add(c.Id); }
                    queued = true;
                }
            }
            // The flush is only scheduled when some id was actually queued.
            if (!queued) { return; }
            StockLinkFlushSoon();
        }

        /// <summary>
        /// obj is the edit's JSON text. Its stockSet flag and stockUpdatedAt field decide whether a
        /// child's edited stock becomes the group's stock.
        /// </summary>
        private void StockLinkAfterUpsertLocked(ProdLite cur, string obj)
        {
            if (cur == null || cur.Id <= 0 || _slInHook || _slChildMain.Count == 0
                || string.IsNullOrEmpty(obj)) { return; }

            if (HubKind() == "slave") { return; }
            int main = StockLinkMainOf(cur.Id);
            // A product with no main that is not itself a main with children is not in any group,
            // and the hook returns.
            bool curIsMain = main == 0 && StockLinkChildrenOf(cur.Id).Count > 0;
            if (main == 0 && !curIsMain) { return; }
            _slInHook = true;
            try
            {
                ProdLite m = curIsMain ? cur : SlProdLocked(main);
                if (m == null) { return; }
                // For a main, only the stockSet flag can make childEditBump true, because the
                // timestamp clause requires a child.
                string upd = (PrinterBridge.JsonStr(obj, "stockUpdatedAt") ?? "").Trim();
                // 子品编辑库存仍算权威(stockSet 或库存时间更新);主品编辑抄入口库存再镜像
                bool childEditBump = JsonFlagTrue(obj, "stockSet")
                    || (!curIsMain && upd.Length > 0 && string.CompareOrdinal(upd, m.StockUpdatedAt ?? "") > 0
                        && Math.Abs(cur.StockShop - m.StockShop) > CodeEps);
                // If a child edit does not qualify, changed stays false. The mirror below then
                // only resets children that differ from the main, which writes the main's stock
                // back over the child's edit.
                bool changed = false;
                if (!curIsMain && childEditBump
                    && Math.Abs(cur.StockShop - m.StockShop) > CodeEps)
                {
                    // edited a linked child's own stock → becomes authority
                    StockLinkNote("edit-child", cur.Id, m.Id, m.StockShop, cur.StockShop);
                    m.StockShop = StockFloor(cur.StockShop);
                    if (upd.Length > 0) { m.StockUpdatedAt = upd; }
                    changed = true;
                }
                // all=true (main and every child queued) only when a child took over or a main was
                // saved with stockSet.
                StockLinkMirrorLocked(m, changed || (curIsMain && childEditBump));
                // Only a main edit whose JSON carries a price field queues price pushes, and only
                // for children in _slFollow whose price differs from the main's.
                if (curIsMain && JsonHasField(obj, "price"))
                {
                    List<int> kids = StockLinkChildrenOf(m.Id);
                    foreach (int kid in kids)
                    {
                        if (!_slFollow.Contains(kid)) { continue; }
                        ProdLite c = SlProdLocked(kid);
                        if (c != null && Math.Abs(c.Price - m.Price) >= 0.00001)
                        {
                            lock (_slFlushGate) { _slPushPrice.Add(kid); }
                        }
                    }
                    StockLinkFlushSoon();
                }
            }
            finally { _slInHook = false; }
        }

        // 非 slave:把每组主品库存镜像到子品
        private void StockLinkReconcileLocked()
        {
            // Example: a child at 12 under a main at 10 is logged as "boot-mirror" and then set to
            // 10. Groups whose main is missing or Gone are skipped and their children are left
            // unchanged.
            if (_slChildMain.Count == 0 || HubKind() == "slave") { return; }
            var mains = new HashSet<int>(_slChildMain.Values);
            foreach (int mid in mains)
            {
                ProdLite m = SlProdLocked(mid);
                if (m == null)
                {
                    continue;
                }
                List<int> kids = StockLinkChildrenOf(mid);
                for (int i = 0; i < kids.Count; i++)
                {
                    ProdLite c = SlProdLocked(kids[i]);
                    if (c != null && Math.Abs(c.StockShop - m.StockShop) > CodeEps)
                    {
                        StockLinkNote("boot-mirror", c.Id, m.Id, m.StockShop, c.StockShop);
                    }
                }
                StockLinkMirrorLocked(m);
            }
        }

        private void StockLinkFlushSoon()
        {
            // The 0→1 swap lets only one worker be pending; calls made while one is pending just
            // add to the sets it will drain.
            if (Interlocked.CompareExchange(ref _slFlushQueued, 1, 0) != 0) { return; }
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The short pause lets more ids queued in the same burst go out in one batch.
                try { Thread.Sleep(120); } catch { }
                try { StockLinkFlush(); }
                catch (Exception ex) { try { BootLog.Mark("[stocklink] flush " + ex.GetType().Name); } catch { } }
            });
        }

        private void StockLinkFlush()
        {
            // The flag is cleared before draining, so ids queued while this flush runs schedule a
            // new one instead of being lost.
            Interlocked.Exchange(ref _slFlushQueued, 0);
            List<int> stocks, prices;
            lock (_slFlushGate)
            {
                // Both sets are copied and cleared under _slFlushGate, so ids added later go to
                // the next batch.
                stocks = new List<int>(_slPushStock); _slPushStock.Clear();
                prices = new List<int>(_slPushPrice); _slPushPrice.Clear();
            }
            if (stocks.Count == 0 && prices.Count == 0) { return; }
            string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var rows = new List<string>(); // 库存信封(stocks)
            var ids = new List<int>();
            var prodPatch = new List<string>(); // 子品跟价 products patch
            lock (_prodIdxLock)
            {
                for (int i = 0; i < prices.Count; i++)
                {
                    ProdLite c = SlProdLocked(prices[i]), m = c != null ? SlProdLocked(StockLinkMainOf(c.Id)) : null;
                    // Skips a follower that was unlinked or whose main is missing; it then gets no
                    // patch.
                    if (c == null || m == null) { continue; }
                    var po = new StringBuilder();
                    po.Append("{\"importUpsert\":true,\"id\":").Append(c.Id);
                    if ((c.Uid ?? "").Length > 0) { po.Append(",\"uid\":").Append(JsonQuoteStr(c.Uid)); }
                    po.Append(",\"barcode\":").Append(JsonQuoteStr(c.Barcode ?? ""));
                    po.Append(",\"price\":").Append(NumInv(m.Price));
                    po.Append(",\"updatedAt\":").Append(JsonQuoteStr(stamp)).Append('}');
                    prodPatch.Add(po.ToString());
                    // The note records the main's price as the new value and the child's current
                    // price as the old one.
                    StockLinkNote("price-follow", c.Id, m.Id, m.Price, c.Price);
                }
                // 子跟价进商品存储(id/barcode/price)
                _slInHook = true;
                try { if (prodPatch.Count > 0) { PatchProdLites(prodPatch, null, null); } }
                finally { _slInHook = false; }
                for (int i = 0; i < stocks.Count; i++)
                {
                    ProdLite p = SlProdLocked(stocks[i]);
                    if (p == null) { continue; }
                    string row = StocktakeLiveFromLite(p, p.StockShop, stamp);
                    row = CodeStockStampRow(row, p);
                    // A row with no stockLink key gets explicit stockLink:null and stockLinkN:0
                    // written in just before its closing brace.
                    if (row.IndexOf("\"stockLink\"", StringComparison.Ordinal) < 0 && row.EndsWith("}", StringComparison.Ordinal))
                    {
                        row = row.Substring(0, row.Length - 1)
                            + ",\"stockLink\":null,\"stockLinkN\":0}";
                    }
                    rows.Add(row);
                    ids.Add(p.Id);
                }
            }
            // _prodIdxLock has been released before _liveLock is taken, so the two locks are not
            // held together here.
            lock (_liveLock)
            {
                if (prodPatch.Count > 0) { AdoptLiveProductsLocked(prodPatch); }
                if (rows.Count > 0) { AdoptLiveStocksLocked(rows); }
                _liveMemRev++;
            }
            // adopt 后再核一次:索引里的库存和已推的行对不上 → 再补一条
            var stockAdvFlush = new List<string>();
            lock (_prodIdxLock)
            {
                string fixStamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                for (int i = 0; i < rows.Count; i++)
                {
                    ProdLite p = SlProdLocked(ids[i]);
                    if (p == null) { continue; }
                    // Compares the formatted index stock with the row's raw stockShop text. If
                    // stock moved while the row was being adopted, a fresh row with a new stamp is
                    // adopted and also sent to peers.
                    if (NumInv(p.StockShop) != ShopTicketSync.JsonBare(rows[i], "stockShop"))
                    {
                        stockAdvFlush.Add(CodeStockStampRow(StocktakeLiveFromLite(p, p.StockShop, fixStamp), p));
                    }
                }
            }
            if (stockAdvFlush.Count > 0)
            {
                lock (_liveLock) { AdoptLiveStocksLocked(stockAdvFlush); }
                rows.AddRange(stockAdvFlush);
            }
            // Save and merge run before the envelope is sent. A merge failure is ignored so the
            // notify and push still happen.
            SaveLiveTicketsOutside();
            try { ScheduleLiveMerge(true); } catch { }

            // Envelope shape: {"products":[...],"stocks":[...]}, with either part left out when
            // empty; if both are empty it is "{}".
            var env = new StringBuilder("{");
            if (prodPatch.Count > 0)
            {
                env.Append("\"products\":[").Append(string.Join(",", prodPatch.ToArray())).Append(']');
            }
            if (rows.Count > 0)
            {
                env.Append(prodPatch.Count > 0 ? "," : "");
                env.Append("\"stocks\":[").Append(string.Join(",", rows.ToArray())).Append(']');
            }
            string payload = env.Append('}').ToString();
            NotifyLiveIngest(payload);
            // The peer push runs on its own pool thread, and its failures are swallowed.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { PushIngestToPeers(payload, ""); } catch { }
            });
        }

        // 商品 JSON 里附加的联动字段:子品带主品信息,主品带子品列表
        private string StockLinkJsonPart(ProdLite p)
        {
            // The returned text starts with a comma, for splicing into an existing product object.
            // Unlinked products get "".
            if (p == null || p.Id <= 0 || _slChildMain.Count == 0) { return ""; }
            int main = StockLinkMainOf(p.Id);
            if (main > 0)
            {
                string mainBc = "";
                // The main's barcode is read under _prodIdxLock; it is empty when the main is
                // missing or Gone.
                lock (_prodIdxLock)
                {
                    ProdLite m = SlProdLocked(main);
                    if (m != null) { mainBc = m.Barcode ?? ""; }
                }
                // n counts the main plus all its children. Example: main 3 with children 5 and 7
                // gives n=3 for child 5.
                int n = StockLinkChildrenOf(main).Count + 1;
                return ",\"stockLink\":{\"main\":" + main.ToString(CultureInfo.InvariantCulture)
                    + ",\"mainBc\":" + JsonQuoteStr(mainBc)
                    + ",\"n\":" + n.ToString(CultureInfo.InvariantCulture)
                    + (_slFollow.Contains(p.Id) ? ",\"follow\":true" : "")
                    + "}";
            }
            List<int> kids = StockLinkChildrenOf(p.Id);
            if (kids.Count == 0) { return ""; }
            // A main reports stockLink:null, its group size and its sorted child ids, for example
            // "stockLinkN":3,"stockLinkKids":[5,7].
            var sb = new StringBuilder(",\"stockLink\":null,\"stockLinkN\":").Append(kids.Count + 1).Append(",\"stockLinkKids\":[");
            for (int i = 0; i < kids.Count; i++)
            {
                if (i > 0) { sb.Append(','); }
                sb.Append(kids[i]);
            }
            return sb.Append(']').ToString();
        }

        private string StockLinkOneJsonLocked(ProdLite p, bool isMain)
        {
            var sb = new StringBuilder();
            // Falls back to NameEs when Name is empty.
            string name = (p.Name ?? "").Length > 0 ? p.Name : (p.NameEs ?? "");
            sb.Append("{\"id\":").Append(p.Id).Append(",\"barcode\":").Append(JsonQuoteStr(p.Barcode ?? ""));
            sb.Append(",\"name\":").Append(JsonQuoteStr(name)).Append(",\"supplier\":").Append(JsonQuoteStr(p.Supplier ?? ""));
            sb.Append(",\"stock\":").Append(NumInv(p.StockShop)).Append(",\"price\":").Append(NumInv(p.Price));
            if ((p.Image ?? "").Length > 0) { sb.Append(",\"image\":").Append(JsonQuoteStr(p.Image)); }
            if (isMain) { sb.Append(",\"main\":true"); }
            if (_slFollow.Contains(p.Id)) { sb.Append(",\"follow\":true"); }
            return sb.Append('}').ToString();
        }

        // /api/codestock-link:slave 的读转给 master,写走 master 代理
        private HttpRes StockLinkRoute(HttpReq req, string method, bool loop, string user, string device, string kind)
        {
            if (method == "GET")
            {
                // Only slave hubs forward reads. On a non-slave, reads are served from the local
                // map.
                if (HubKind() != "slave") { return StockLinkGet(req); }
                // Reduces the configured master address to host[:port], dropping the scheme and
                // any path. A default port is added when none is given.
                string host = (_masterHost ?? "").Replace("http://", "").Replace("https://", "").Trim().TrimEnd('/');
                int slash = host.IndexOf('/');
                if (slash >= 0) { host = host.Substring(0, slash); }
                if (host.Length == 0) { return Json(200, "{\"ok\":false,\"error\":\"no_master\"}"); }
                if (host.IndexOf(':') < 0) { host += ":18765"; }
                // The caller's query string is passed on unchanged to the master.
                int q = (req.Path ?? "").IndexOf('?');
                string body = FetchRemoteJson("GET", "http://" + host + "/api/codestock-link" + (q >= 0 ? req.Path.Substring(q) : ""),
                    "", "", _deviceId, "pc", user ?? "", 10000);
                // A master reply that is empty or not a JSON object becomes ok:false with status
                // 200, not an error status.
                if (string.IsNullOrEmpty(body) || !body.TrimStart().StartsWith("{"))
                {
                    return Json(200, "{\"ok\":false,\"error\":\"master\"}");
                }
                return Json(200, body);
            }
            if (method != "POST") { return Json(405, "{\"ok\":false}"); }
            if (HubKind() == "slave") { return CodeStockViaMaster(req, user, "/api/codestock-link"); }
            // The permission check is skipped for loop requests and for kind "web"; all other
            // callers need ProdMergePermOk.
            if (!loop && kind != "web" && !ProdMergePermOk(user, kind))
            {
                return Json(403, "{\"ok\":false,\"error\":\"perm\"}");
            }
            string text = BodyText(req != null ? req.Body : null);
            string op = (ShopTicketSync.JsonStr(text, "op") ?? "").Trim();
            if (op == "link") { return StockLinkDoLink(text, user, device); }
            if (op == "unlink") { return StockLinkDoUnlink(text, user, device); }
            if (op == "price") { return StockLinkDoPrice(text, user); }
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        private HttpRes StockLinkGet(HttpReq req)
        {
            // all=1 returns the whole child→main map as an object keyed by child id.
            if (QueryVal(req.Path, "all") == "1")
            {
                var sb = new StringBuilder("{\"ok\":true");
                sb.Append(",\"links\":{");
                bool first = true;
                foreach (KeyValuePair<int, int> kv in _slChildMain)
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    sb.Append('"').Append(kv.Key).Append("\":").Append(kv.Value);
                }
                return Json(200, sb.Append("}}").ToString());
            }
            int id = 0;
            // An unparseable id leaves 0, which then gets the "none" reply.
            int.TryParse(QueryVal(req.Path, "id") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
            return StockLinkGetId(id);
        }

        private HttpRes StockLinkGetId(int id)
        {
            var sb = new StringBuilder("{\"ok\":true");
            lock (_prodIdxLock)
            {
                int main = StockLinkMainOf(id);
                // The group is resolved the same way as StockLinkGroupIdStrs: a child goes to its
                // main, and a main goes to itself.
                if (main == 0 && StockLinkChildrenOf(id).Count > 0) { main = id; }
                if (main == 0)
                {
                    // Returning inside the lock is fine, because the lock is released on exit.
                    return Json(200, "{\"ok\":true,\"none\":true,\"id\":" + id.ToString(CultureInfo.InvariantCulture) + "}");
                }
                ProdLite m = SlProdLocked(main);
                sb.Append(",\"id\":").Append(id).Append(",\"mainId\":").Append(main).Append(",\"items\":[");
                // The main comes first, flagged main:true, then the children in id order. Missing
                // or Gone members are left out.
                if (m != null) { sb.Append(StockLinkOneJsonLocked(m, true)); }
                List<int> kids = StockLinkChildrenOf(main);
                for (int i = 0; i < kids.Count; i++)
                {
                    ProdLite c = SlProdLocked(kids[i]);
                    if (c != null) { sb.Append(',').Append(StockLinkOneJsonLocked(c, false)); }
                }
                sb.Append("]}");
            }
            return Json(200, sb.ToString());
        }

        private static string DropCodeShareKeys(string row)
        {
            // Cheap substring check first: rows with none of these keys are returned as they are.
            // The "\"stockLink" probe also matches stockLinkN and stockLinkKids.
            if (string.IsNullOrEmpty(row)
                || (row.IndexOf("\"codeShare", StringComparison.Ordinal) < 0
                    && row.IndexOf("\"codeSplit", StringComparison.Ordinal) < 0
                    && row.IndexOf("\"stockLink", StringComparison.Ordinal) < 0)) { return row; }
            row = DropJsonObjectKey(row, "codeShare");
            row = DropJsonObjectKey(row, "codeShareSet");
            row = DropJsonObjectKey(row, "codeSplit");
            row = DropJsonObjectKey(row, "stockLink");
            row = DropJsonObjectKey(row, "stockLinkN");
            row = DropJsonObjectKey(row, "stockLinkKids");
            return row;
        }

        // ---- 同款(全局单码)----
        // 磁盘真源:codeshare-link.json
        // { "v":2, "at":"iso", "split":[productId,...] } = 被取舍的 id 集合(存在即「取舍」)
        private void CodeShareSaveSoon()
        {
            // Same single-pending pattern as StockLinkFlushSoon; the pause is SlvImgGapMs and
            // errors are swallowed.
            if (Interlocked.CompareExchange(ref _codeShareSaveQueued, 1, 0) != 0) { return; }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Thread.Sleep(SlvImgGapMs); } catch { }
                try { CodeShareSaveNow(); } catch { }
            });
        }

        private void CodeShareLoad()
        {
            // Stock links are loaded first, before the split set.
            StockLinkLoad();
            try
            {
                string path = CodeSplitFile();
                if (File.Exists(path) || File.Exists(path + ".bak"))
                {
                    // The main file is tried first, then its .bak; the first one that parses and
                    // has a "split" array wins.
                    string[] cands = { path, path + ".bak" };
                    for (int ci = 0; ci < cands.Length; ci++)
                    {
                        if (!File.Exists(cands[ci])) { continue; }
                        Dictionary<string, object> doc = null;
                        try { doc = WsParse(File.ReadAllText(cands[ci], Encoding.UTF8)) as Dictionary<string, object>; }
                        catch { doc = null; }
                        var arr = doc != null ? WsGet(doc, "split") as List<object> : null;
                        if (arr == null) { continue; }
                        var split = new HashSet<int>();
                        for (int k = 0; k < arr.Count; k++)
                        {
                            try
                            {
                                int pid = Convert.ToInt32(arr[k], CultureInfo.InvariantCulture);
                                // Entries that are not numbers, or are zero or negative, are
                                // dropped one by one without rejecting the file.
                                if (pid > 0) { split.Add(pid); }
                            }
                            catch { }
                        }
                        lock (_codeShareGate) { _codeSplitIds = split; }
                        try { BootLog.Mark("[codeshare] loaded split n=" + split.Count); } catch { }
                        return;
                    }
                    // A file exists but neither copy is readable: the in-memory set is kept and
                    // nothing is saved, so the bad file is not overwritten.
                    try { BootLog.Mark("[codeshare] split file unreadable, keep memory"); } catch { }
                    return;
                }
                // 首次运行:默认共用,取舍集从 fix log 重建(slave 为空)
                HashSet<int> fromLog = HubKind() == "slave" ? new HashSet<int>() : CodeSplitFromFixLog();
                lock (_codeShareGate) { _codeSplitIds = fromLog; }
                try
                {
                    string stockFile = CodeStockFile();
                    if (File.Exists(stockFile))
                    {
                        // The stock file is backed up once, named with a local-time stamp; an
                        // existing backup is never overwritten.
                        string backup = stockFile + ".before-mcshare-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                        if (!File.Exists(backup)) { File.Copy(stockFile, backup, false); }
                    }
                }
                catch { }
                // Writes the split file right away, so later boots take the load path instead of
                // this one.
                CodeShareSaveNow();
                try { BootLog.Mark("[codeshare] first run: default shared, split from fix log n=" + fromLog.Count); } catch { }
            }
            catch (Exception ex)
            {
                try { BootLog.Mark("[codeshare] load failed " + ex.GetType().Name); } catch { }
            }
        }

        // fix log 里 note=set 的 share-off / share-on 依次重放
        private HashSet<int> CodeSplitFromFixLog()
        {
            var split = new HashSet<int>();
            try
            {
                string path = CodeStockFixFile();
                if (!File.Exists(path)) { return split; }
                using (var rd = new StreamReader(path, Encoding.UTF8))
                {
                    string line;
                    while ((line = rd.ReadLine()) != null)
                    {
                        // Cheap filter: "\"share-o" matches both share-off and share-on before the
                        // line is parsed.
                        if (line.IndexOf("\"share-o", StringComparison.Ordinal) < 0) { continue; }
                        Dictionary<string, object> o = null;
                        try { o = WsParse(line) as Dictionary<string, object>; }
                        catch { o = null; }
                        if (o == null) { continue; }
                        string why = WsStr(o, "why") ?? "";
                        bool off = why == "share-off";
                        bool on = why == "share-on";
                        if (!off && !on) { continue; }
                        if ((WsStr(o, "note") ?? "") != "set") { continue; }
                        int pid = (int)WsNum(o, "id");
                        if (pid <= 0) { continue; }
                        // Entries are replayed in file order, so the last one for an id wins.
                        // Example: off, on, off for id 9 leaves 9 in the set.
                        if (off) { split.Add(pid); } else { split.Remove(pid); }
                    }
                }
            }
            catch { }
            return split;
        }

        private void CodeShareSaveNow()
        {
            // The flag is cleared before the snapshot, so a change made during the write queues
            // another save.
            Interlocked.Exchange(ref _codeShareSaveQueued, 0);
            var ids0 = new List<int>(_codeSplitIds);
            // Sorted ids keep the file stable between saves of the same set.
            ids0.Sort();
            var sb0 = new StringBuilder();
            sb0.Append("{\"v\":2,\"at\":").Append(JsonQuoteStr(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
            sb0.Append(",\"split\":[");
            for (int i = 0; i < ids0.Count; i++)
            {
                if (i > 0) { sb0.Append(','); }
                sb0.Append(ids0[i].ToString(CultureInfo.InvariantCulture));
            }
            sb0.Append("]}");
            lock (_codeSaveLock)
            {
                try { Directory.CreateDirectory(StoreDir()); } catch { }
                // Writes UTF-8 without a BOM under _codeSaveLock. A failed write schedules another
                // save, so retries keep going until one succeeds.
                if (!WriteAtomicOk(CodeSplitFile(), (new UTF8Encoding(false)).GetBytes(sb0.ToString()), true))
                {
                    CodeShareSaveSoon(); // 磁盘瞬时不可写,稍后重试
                }
            }
        }
    }
}
