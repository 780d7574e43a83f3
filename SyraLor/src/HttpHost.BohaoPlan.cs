/*
 * Previews and records a package import (the Bh methods) and serves the warehouse debt and
 * owner-check endpoints. BhPlan is a dry run: it reads the package's jsonl lines, calls the
 * supplier, catalog and customer steps with their last flag false, classifies products against the
 * in-memory product index under _prodIdxLock, and returns a JSON summary. BhPurchase and
 * BhWriteReport read a BhState filled during the import. On the debt side, HandleWhDebt dispatches
 * by op, and WhDlScan walks a raw sales byte array, parsing candidate objects into WhDl records
 * through WhDlOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Builds a promo sheet that starts switched off (On false), with Min and Limit at zero.
        /// The bc and px list objects are stored as given, not copied. Grps gets one empty group
        /// per barcode so it stays index-aligned with Barcodes; px is not checked against that
        /// length.
        /// </summary>
        private static HttpHost.PromoSheet BhPromoSheet(List<string> bc, List<double> px, string from, string until, bool member)
        {
            PromoSheet s = new PromoSheet();
            s.Code = NewPromoCode(); s.From = from; s.Until = until; s.On = false;
            s.Min = 0; s.Limit = 0; s.Member = member;
            s.Note = member ? "Bohao · precio socio" : "Bohao · precio oferta";
            s.Barcodes = bc; s.Prices = px;
            for (int i = 0; i < bc.Count; i++) s.Grps.Add("");
            return s;
        }

        // ── the import itself ────────────────────────────────────────

        // Stock of the newly created products goes in as one purchase line
        // through HandlePurchaseLog; "po-bohao-"+pkgId is its uid.
        private void BhPurchase(List<Dictionary<string, object>> prods, BhState st, BhPkg pk)
        {
            // The wholesale flag decides which sell price BhSellPrice picks for each row.
            bool wholesale = HostLicense.IsWholesale(_dataDir);
            int items = 0;
            double units = 0;
            StringBuilder sb = new StringBuilder();
            foreach (Dictionary<string, object> r in prods)
            {
                string holder;
                // Only rows whose st.Prod holder ends in "|new" get stock; the text before the
                // first '|' becomes product_id. Rows matched to products that already existed are
                // left out.
                if (!st.Prod.TryGetValue(BhS(r, "bid"), out holder) || !holder.EndsWith("|new")) continue;
                double stockVal = BhD(r, "stock");
                // Stock of zero, below zero or above BhStockMax is left out: 12 passes, -3 and 0
                // do not.
                if (stockVal <= 0 || stockVal > BhStockMax) continue;
                // items++ > 0 writes a comma before every object except the first.
                if (items++ > 0) sb.Append(',');
                sb.Append("{\"product_id\":").Append(holder.Split('|')[0])
                  .Append(",\"barcode\":").Append(BhQ(BhS(r, "barcode")))
                  .Append(",\"name\":").Append(BhQ(BhS(r, "name")))
                  .Append(",\"qty\":").Append(BhN(stockVal))
                  .Append(",\"cost\":").Append(BhN(BhD(r, "cost")))
                  .Append(",\"price\":").Append(BhN(BhSellPrice(r, wholesale)))
                  .Append('}');
                units += stockVal;
            }
            // The counters are recorded even when they are zero, so the report shows them.
            st.Add("po.items", items); st.Add("stock.qty", (int)Math.Round(units));
            if (items == 0) return;   // nothing at stock — guarded here, HandlePurchaseLog never sees an empty list
            // The id is UTC milliseconds since the Unix epoch, while created_at uses local time.
            // The uid depends only on PkgId, so it is the same on every run of the same package.
            long ms = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            string json = "{\"id\":" + ms + ",\"uid\":" + BhQ("po-bohao-" + pk.PkgId) + ",\"source\":\"bohao\",\"from\":\"bohao\",\"dest\":\"shop\",\"supplier\":" + BhQ("博浩导入 / Bohao") + ",\"created_at\":" + BhQ(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + ",\"devKind\":\"pc\",\"items\":[" + sb + "]}";
            // The request is built in memory with a loopback address and passed straight to
            // HandlePurchaseLog; nothing goes over the network.
            HttpReq fake = new HttpReq();
            fake.Method = "POST"; fake.Path = "/api/purchase-log";
            fake.Body = Encoding.UTF8.GetBytes(json);
            fake.RemoteIp = IPAddress.Loopback;
            HttpRes res = HandlePurchaseLog(fake);
            string rb = res != null && res.Body != null ? Encoding.UTF8.GetString(res.Body) : "";
            // Success is detected only by the substring "ok":true in the response body. A null
            // response, an empty body or any other text records a po/write skip that carries the
            // body.
            if (rb.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) st.Skip("po", "write", rb);
        }

        /// <summary>
        /// Returns the preview JSON without creating products. A product row is skipped if it has
        /// no barcode, no name, or repeats a barcode (case-insensitive). Otherwise CodeHolderLocked
        /// finds the barcode's holder, ignoring tombstones. A live holder counts as existing when
        /// the out flag is set and as skipped when it is not. A row with no holder counts as new.
        /// </summary>
        private string BhPlan(BhPkg pk)
        {
            // The index is built before the lock is taken, and only once it is not ready.
            if (!_prodIdxReady) EnsureProductIndex();
            BhState st = new BhState();
            List<Dictionary<string, object>> custs = pk.Lines("customers.jsonl");
            string sup = BhSuppliers(pk.Lines("suppliers.jsonl"), st, false);
            string cat = BhCatalog(pk.Categories(), st, null, false);
            string cust = BhCustomers(custs, st, false, pk.Industry);
            bool wh = HostLicense.IsWholesale(_dataDir);

            // withRe is only counted when the shop is wholesale; merged adds up the mergedFrom
            // list lengths.
            int merged = 0, withPts = 0, withRebate = 0, withDebt = 0, withRe = 0;
            foreach (Dictionary<string, object> c in custs)
            {
                merged += BhL(c, "mergedFrom").Count;
                if (BhD(c, "points") > 0) withPts++;
                if (BhD(c, "rebate") > 0) withRebate++;
                if (BhD(c, "debt") > 0) withDebt++;
                if (wh && BhB(c, "re")) withRe++;
            }

            List<Dictionary<string, object>> prods = pk.Lines("products.jsonl");
            int total = 0, isNew = 0, existing = 0, skip = 0, blocked = 0, withCodes = 0, codeTaken = 0, img = 0, neg = 0, whP = 0;
            double units = 0;
            bool lGone;
            ProdLite lH;
            // pkgBars is filled before the main loop, so an extra code that equals any package
            // barcode counts as taken, even one from a later row.
            HashSet<string> seenB = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> pkgBars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> r in prods) pkgBars.Add(BhS(r, "barcode"));
            lock (_prodIdxLock)
            {
                foreach (Dictionary<string, object> r in prods)
                {
                    total++;
                    // Blocked is counted before the skip checks, so a blocked row is also counted
                    // in another bucket.
                    if (BhB(r, "blocked")) blocked++;
                    string b = BhS(r, "barcode");
                    // With barcodes "ABC" then "abc", seenB.Add fails on the second, so that row
                    // is skipped.
                    if (b.Length == 0 || BhS(r, "name").Length == 0 || !seenB.Add(b)) { skip++; continue; }
                    lH = CodeHolderLocked(b, out lGone);
                    // A tombstone counts as no holder at all.
                    if (lH != null && lH.Gone) lH = null;
                    if (lH != null && !lGone) { skip++; continue; }
                    if (lH != null) { existing++; continue; }
                    isNew++;
                    if (wh && BhD(r, "wholesale") > 0) whP++;
                    // Negative stock only raises neg; stock above BhStockMax is neither counted
                    // nor added. This matches the rows BhPurchase leaves out.
                    double st2 = BhD(r, "stock");
                    if (st2 < 0) neg++;
                    else if (st2 <= BhStockMax) units += st2;
                    if (BhS(r, "img").Length > 0) img++;
                    List<string> cs = BhL(r, "codes");
                    if (cs.Count > 0) withCodes++;
                    // withCodes counts rows, while codeTaken counts each colliding code, so one
                    // row can add several. lGone is reused here only as a scratch out value.
                    foreach (string cc in cs)
                        if (pkgBars.Contains(cc)) { codeTaken++; continue; }
                        else { ProdLite cH = CodeHolderLocked(cc, out lGone); if (cH != null && !cH.Gone) codeTaken++; }   // 活跃才算会撞 — 墓碑的条码空着就能用
                }
            }

            int pkgVale = pk.Lines("vales.jsonl").Count;

            StringBuilder sb = new StringBuilder("{");
            // The customer JSON loses its closing brace so the tallies join the same object:
            // {"n":3} becomes {"n":3,"merged":…,"re":…}.
            sb.Append("\"sup\":").Append(sup).Append(",\"cat\":").Append(cat)
              .Append(",\"cust\":").Append(cust.TrimEnd('}'))
              .Append(",\"merged\":").Append(merged).Append(",\"points\":").Append(withPts)
              .Append(",\"rebate\":").Append(withRebate).Append(",\"debt\":").Append(withDebt)
              .Append(",\"re\":").Append(withRe).Append('}');
            sb.Append(",\"prod\":{\"total\":").Append(total).Append(",\"new\":").Append(isNew)
              .Append(",\"existing\":").Append(existing).Append(",\"skip\":").Append(skip)
              .Append(",\"blocked\":").Append(blocked).Append(",\"withCodes\":").Append(withCodes)
              .Append(",\"codeTaken\":").Append(codeTaken).Append(",\"img\":").Append(img)
              .Append(",\"neg\":").Append(neg).Append(",\"qty\":").Append(BhN(Math.Round(units)))
              .Append(",\"whPrice\":").Append(whP).Append('}');
            // here2 counts the products in the index that are not tombstones, read under the index
            // lock again.
            int here2 = 0;
            lock (_prodIdxLock)
            {
                if (_prodById != null) foreach (ProdLite h in _prodById.Values) if (h != null && !h.Gone) here2++;
            }
            // The "here" object gives current store counts next to the package counts.
            sb.Append(",\"here\":{\"products\":").Append(here2).Append(",\"suppliers\":")
              .Append(BhCount(SuppliersStoreFile(), "suppliers"))
              .Append(",\"customers\":").Append(BhCount(null, "customers"));
            sb.Append("}");
            sb.Append(",\"vales\":").Append(pkgVale);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// For "customers" the count comes from CustomersBootJson and file is ignored. Otherwise it
        /// counts the objects in the file's array whose trimmed code is non-empty and not all
        /// zeros: "0000" is not counted, "0012" is. Any exception gives 0.
        /// </summary>
        private int BhCount(string file, string arr)
        {
            try
            {
                if (arr == "customers")
                {
                    string j = CustomersBootJson(); if (string.IsNullOrEmpty(j)) return 0;
                    return ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(j), "customers").Count;
                }
                if (!File.Exists(file)) return 0;
                int n = 0;
                foreach (string o in ShopTicketSync.ObjectsInArray(File.ReadAllBytes(file), arr))
                {
                    string c8 = (ShopTicketSync.JsonStr(o, "code") ?? "").Trim();
                    if (c8.Length > 0 && c8.Trim('0').Length > 0) n++;
                }
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Overwrites report.json in dir as UTF-8 without a BOM, built from the package manifest,
        /// the import state and the package lines.
        /// </summary>
        private void BhWriteReport(BhPkg pk, BhState st, List<Dictionary<string, object>> custs, string dir)
        {
            StringBuilder sb = new StringBuilder("{");
            Dictionary<string, object> m = pk.Manifest;
            // The code is shown only from index 4 on, after an ellipsis.
            sb.Append("\"pkg\":").Append(BhQ(pk.PkgId))
              .Append(",\"startedAt\":").Append(BhQ(st.StartedAt))
              .Append(",\"finishedAt\":").Append(BhQ(st.FinishedAt))
              .Append(",\"owner\":").Append(BhQ(st.Owner))
              .Append(",\"shop\":").Append(BhQ(BhS(m, "shop")))
              .Append(",\"exportedAt\":").Append(BhQ(BhS(m, "exportedAt")))
              .Append(",\"code\":").Append(BhQ("…" + pk.Code8.Substring(4)))
              .Append(",\"via\":").Append(BhQ(pk.Via));
            bool wh = HostLicense.IsWholesale(_dataDir);
            sb.Append(",\"shopWh\":").Append(wh ? "true" : "false")
              .Append(",\"pkgIndustry\":").Append(BhQ(pk.Industry));
            string bk = Path.Combine(dir, "backup.txt");
            // The contents of backup.txt are included when it exists, and an empty string when it
            // does not.
            sb.Append(",\"backup\":").Append(BhQ(File.Exists(bk) ? File.ReadAllText(bk, Encoding.UTF8).Trim() : ""));
            sb.Append(",\"n\":{");
            int i = 0;
            foreach (KeyValuePair<string, int> kv in st.N)
            {
                if (i++ > 0) sb.Append(',');
                sb.Append(BhQ(kv.Key)).Append(':').Append(kv.Value);
            }
            sb.Append('}');

            // Skips are grouped by "area.reason". n carries the full count per key, but at most
            // 200 rows are written per key.
            Dictionary<string, List<string>> skipsByKey = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string[] sk in st.Skips)
            {
                string k = sk[0] + "." + sk[1];
                List<string> rows;
                if (!skipsByKey.TryGetValue(k, out rows)) { rows = new List<string>(); skipsByKey[k] = rows; }
                rows.Add(sk[2]);
            }
            sb.Append(",\"skips\":[");
            i = 0;
            foreach (KeyValuePair<string, List<string>> kv in skipsByKey)
            {
                if (i++ > 0) sb.Append(',');
                sb.Append("{\"key\":").Append(BhQ(kv.Key)).Append(",\"n\":").Append(kv.Value.Count).Append(",\"rows\":[");
                for (int q = 0; q < kv.Value.Count && q < 200; q++)
                {
                    if (q > 0) sb.Append(',');
                    sb.Append(BhQ(kv.Value[q]));
                }
                sb.Append("]}");
            }
            sb.Append(']');

            sb.Append(",\"custExtra\":[");
            i = 0;
            foreach (Dictionary<string, object> c in custs)
            {
                // A customer goes into custExtra only if it has debt, rebate, ship, phone2, note
                // or group. re and discount count only on a wholesale shop; otherwise they are
                // written as false and 0.
                bool any = BhD(c, "debt") > 0 || BhD(c, "rebate") > 0
                        || (wh && (BhB(c, "re") || BhD(c, "discount") > 0))
                        || BhS(c, "ship").Length > 0 || BhS(c, "phone2").Length > 0 || BhS(c, "note").Length > 0
                        || BhS(c, "group").Length > 0;
                if (!any) continue;
                string nc;
                // The id is the part of the st.Cust mapping before '|'. A customer with no mapping
                // gets an empty id.
                st.Cust.TryGetValue(BhS(c, "bid"), out nc);
                if (i++ > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(BhQ((nc ?? "").Split('|')[0]))
                  .Append(",\"name\":").Append(BhQ(BhS(c, "name")))
                  .Append(",\"nif\":").Append(BhQ(BhS(c, "nif")))
                  .Append(",\"debt\":").Append(BhN(BhD(c, "debt")))
                  .Append(",\"debtDocs\":").Append(BhQ(string.Join("; ", BhL(c, "debtDocs").ToArray())))
                  .Append(",\"rebate\":").Append(BhN(BhD(c, "rebate")))
                  .Append(",\"points\":").Append(BhN(BhD(c, "points")))
                  .Append(",\"re\":").Append(wh && BhB(c, "re") ? "true" : "false")
                  .Append(",\"discount\":").Append(BhN(wh ? BhD(c, "discount") : 0))
                  .Append(",\"ship\":").Append(BhQ(BhS(c, "ship")))
                  .Append(",\"phone2\":").Append(BhQ(BhS(c, "phone2")))
                  .Append(",\"group\":").Append(BhQ(BhS(c, "group")))
                  .Append(",\"note\":").Append(BhQ(BhS(c, "note"))).Append('}');
            }
            sb.Append(']');

            sb.Append(",\"vales\":[");
            i = 0;
            // Vales are listed in package order, while scale lines are only counted.
            foreach (Dictionary<string, object> v in pk.Lines("vales.jsonl"))
            {
                if (i++ > 0) sb.Append(',');
                sb.Append("{\"no\":").Append(BhQ(BhS(v, "no")))
                  .Append(",\"code\":").Append(BhQ(BhS(v, "code")))
                  .Append(",\"amount\":").Append(BhN(BhD(v, "amount")))
                  .Append(",\"expiry\":").Append(BhQ(BhS(v, "expiry"))).Append('}');
            }
            sb.Append(']');
            sb.Append(",\"scale\":").Append(pk.Lines("scale.jsonl").Count);
            sb.Append('}');
            File.WriteAllText(Path.Combine(dir, "report.json"), sb.ToString(), new UTF8Encoding(false));
        }

        // The 32-byte phone key: each 16-byte half is a key part XOR its salt.
        private static byte[] BhPhoneKey()
        {
            // A new array is built on each call, and each of the four source arrays must hold at
            // least 16 bytes.
            byte[] key = new byte[32];
            for (int i = 0; i < 16; i++) key[i] = (byte)(BhK1[i] ^ BhSaltA[i]);
            for (int i = 0; i < 16; i++) key[16 + i] = (byte)(BhK2[i] ^ BhSaltB[i]);
            return key;
        }

        // ── cobros ───────────────────────────────────────────────────

        // Poll key — the client moves on when this changes. Size+mtime flips
        // on every append and on compaction.
        private string WhCobroSig()
        {
            // The key is "length:ticks" from the file's size and UTC write time. A missing file or
            // any error gives an empty string.
            try
            {
                FileInfo fi = new FileInfo(WhCobrosFile());
                if (!fi.Exists) return "";
                return fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        // Warms the debt data once per process, the heavy part on a
        // low-priority background thread, so the first /api/wh/debt?op=list
        // after a restart doesn't have to walk every ticket file alone.
        private void WhDebtWarm()
        {
            // Interlocked.Exchange lets only the first caller through. Later calls return at once,
            // even if the warm-up failed.
            if (System.Threading.Interlocked.Exchange(ref _whDebtWarmed, 1) != 0) return;
            // The due-since step runs synchronously on the caller's thread under _whDebtLock, and
            // its errors are swallowed.
            try { lock (_whDebtLock) { WhDueSinceLocked(); } } catch { }
            try
            {
                new System.Threading.Thread(delegate()
                {
                    try
                    {
                        // The thread waits SlvMirFirstMs before taking the lock. It is a
                        // background thread, so it does not keep the process alive.
                        System.Threading.Thread.Sleep(SlvMirFirstMs);
                        lock (_whDebtLock) { WhDlEnsureLocked(true); WhCbEnsureLocked(); }
                    }
                    catch { }
                }) { IsBackground = true, Priority = System.Threading.ThreadPriority.Lowest, Name = "wh-debt-warm" }.Start();
            }
            catch { }
        }

        private string WhCobrosFile()
        {
            return Path.Combine(StoreDir(), "wh-cobros.jsonl");
        }

        // Local owner PIN check. Body: { pass, what, cid, from, to, user }.
        // Five wrong tries lock it for 60 s; every try is appended to
        // wh-owner-log.jsonl.
        private HttpRes HandleWhOwnerOk(HttpReq req, bool loop)
        {
            // Only loopback callers are allowed; others get 403.
            if (!loop) return Json(403, "{\"ok\":false,\"error\":\"local_only\"}");
            string body = req != null && req.Body != null ? Encoding.UTF8.GetString(req.Body) : "";
            // During a lockout the answer is 200 with error "wait". The pass is not checked and
            // the try is not logged.
            lock (_whOwnerLock) { if (DateTime.UtcNow < _whOwnerLockUntil) return Json(200, "{\"ok\":false,\"error\":\"wait\"}"); }
            string pass = ShopTicketSync.JsonStr(body, "pass") ?? "";
            string who;
            bool ok = LoyAnyOwnerPassOk(pass, out who);
            lock (_whOwnerLock)
            {
                // A success resets the counter. The fifth failure in a row sets a 60-second
                // lockout and zeroes the counter, so five more tries are allowed after it ends.
                if (ok) _whOwnerFails = 0;
                else if (++_whOwnerFails >= 5) { _whOwnerFails = 0; _whOwnerLockUntil = DateTime.UtcNow.AddSeconds(60); }
            }
            // The pass itself is never logged. cid, from and to are read with JsonBare, so bare
            // numbers are kept as text. A failed append is ignored and does not change the answer.
            try {
                string rec = "{\"at\":" + ShopTicketSync.JsonQuote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                    + ",\"ok\":" + (ok ? "true" : "false")
                    + ",\"what\":" + ShopTicketSync.JsonQuote(ShopTicketSync.JsonStr(body, "what") ?? "")
                    + ",\"cid\":" + ShopTicketSync.JsonQuote(ShopTicketSync.JsonBare(body, "cid") ?? "")
                    + ",\"from\":" + ShopTicketSync.JsonQuote(ShopTicketSync.JsonBare(body, "from") ?? "")
                    + ",\"to\":" + ShopTicketSync.JsonQuote(ShopTicketSync.JsonBare(body, "to") ?? "")
                    + ",\"user\":" + ShopTicketSync.JsonQuote(ShopTicketSync.JsonStr(body, "user") ?? "")
                    + "}\n";
                lock (_whOwnerLock)
                {
                    // The append is done under _whOwnerLock so concurrent records do not
                    // interleave.
                    File.AppendAllText(Path.Combine(StoreDir(), "wh-owner-log.jsonl"), rec, new UTF8Encoding(false));
                }
            } catch { }
            return Json(200, ok ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"auth\"}");
        }

        // Wire the debt tab into /api/wh/debt. GET: op=list | cust | rem | pays
        // | due. POST: op=cobro | undo | due-hang | due-lock | due-unlock
        // | reassign.
        private HttpRes HandleWhDebt(string method, HttpReq req)
        {
            string path = req != null ? req.Path : "";
            // op is trimmed and lowercased; an empty op on GET means list.
            string op = (QueryVal(path, "op") ?? "").Trim().ToLowerInvariant();
            try
            {
                if (method == "GET")
                {
                    if (op == "" || op == "list") return Json(200, WhDebtListJson());
                    if (op == "cust") return Json(200, WhDebtCustJson(QueryVal(path, "key") ?? ""));
                    if (op == "rem") return Json(200, WhDebtRemJson(QueryVal(path, "uids") ?? ""));
                    if (op == "pays") return Json(200, WhDebtPaysJson(QueryVal(path, "from") ?? "", QueryVal(path, "to") ?? ""));
                    if (op == "due") return Json(200, WhDueListJson());
                    return Json(400, "{\"ok\":false,\"error\":\"op\"}");
                }
                if (method == "POST")
                {
                    string body = BodyText(req != null ? req.Body : null);
                    // A POST body must be non-empty and at most 262144 characters after UTF-8
                    // decoding.
                    if (body.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                    if (body.Length > 262144) return Json(413, "{\"ok\":false,\"error\":\"too_big\"}");
                    if (op == "cobro") return Json(200, WhDebtCobro(body));
                    if (op == "undo") return Json(200, WhDebtUndo(body));
                    if (op == "due-lock") return Json(200, WhDueLockReq(body));
                    if (op == "due-unlock") return Json(200, WhDueUnlockReq(body));
                    if (op == "due-hang") return Json(200, WhDueHangReq(body));
                    if (op == "reassign") return Json(200, WhReassignReq(body));
                    return Json(400, "{\"ok\":false,\"error\":\"op\"}");
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with its op and answered with 500.
                try { BootLog.Mark("wh-debt " + op + " fail " + ex.Message); } catch { }
                return Json(500, "{\"ok\":false,\"error\":\"fail\"}");
            }
            // Any method other than GET or POST gets 405.
            return Json(405, "{\"ok\":false}");
        }

        /// <summary>
        /// Turns one sale object's JSON into a WhDl, or null. It keeps an entry only if it is an
        /// albarán by wdoc "AL" or by number shape, is not a web sale, and is not voided as "true"
        /// or "1".
        /// </summary>
        private static WhDl WhDlOf(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string no = ShopTicketSync.TopStr(s, "ticket_number");
            string wdoc = ShopTicketSync.TopStr(s, "wdoc");
            bool alCol = string.Equals(wdoc, "AL", StringComparison.OrdinalIgnoreCase) || WhIsAlNo(no);
            if (!alCol) return null;
            if (ShopTicketSync.IsWebSale(s)) return null;   // web sales never enter this list
            string v = ShopTicketSync.JsonBare(s, "voided");
            if (v == "true" || v == "1") return null;
            WhDl d = new WhDl();
            d.Uid = ShopTicketSync.TopStr(s, "uid");
            // A sale without a uid is keyed as "no:" plus its number, so WhDlScan can still
            // deduplicate it.
            if (d.Uid.Length == 0) d.Uid = "no:" + no;
            d.No = no;
            d.At = ShopTicketSync.TopStr(s, "created_at");
            if (d.At.Length == 0) d.At = ShopTicketSync.TopStr(s, "createdAt");
            // Day is the first ten characters of the timestamp, or empty if it is shorter.
            d.Day = d.At.Length >= 10 ? d.At.Substring(0, 10) : "";
            d.Pm = ShopTicketSync.TopStr(s, "payment_method");
            d.Ret = string.Equals(ShopTicketSync.TopStr(s, "doc_type"), "return", StringComparison.OrdinalIgnoreCase);
            double t;
            // A parse failure leaves t at 0. The total is stored unsigned, rounded to two places
            // away from zero (-10.125 becomes 10.13), and the direction lives in Ret.
            double.TryParse(ShopTicketSync.JsonBare(s, "total"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t);
            if (double.IsNaN(t) || double.IsInfinity(t)) t = 0;
            d.Total = Math.Round(Math.Abs(t), 2, MidpointRounding.AwayFromZero);
            string cid = (ShopTicketSync.JsonBare(s, "customer_id") ?? "").Trim().Trim('"');
            // Surrounding quotes are trimmed, and "0" or "null" become an empty customer id.
            d.Cid = cid == "0" || cid == "null" ? "" : cid;
            string cust = ExtractJsonObject(s, "customer");
            if (cust.Length > 0)
            {
                d.Nif = (ShopTicketSync.JsonStr(cust, "nif") ?? "").Trim().ToUpperInvariant();
                d.Name = (ShopTicketSync.JsonStr(cust, "name") ?? "").Trim();
            }
            // If the customer object gives no name, customer_name is used.
            if (d.Name.Length == 0) d.Name = (ShopTicketSync.TopStr(s, "customer_name") ?? "").Trim();
            // OrigNo is filled only for returns.
            d.OrigNo = d.Ret ? ShopTicketSync.TopStr(s, "origin_ticket") : "";
            d.RenumFrom = ShopTicketSync.TopStr(s, "renum_from");
            d.Kind = ShopTicketSync.TopStr(s, "origin_kind");
            d.Dev = ShopTicketSync.TopStr(s, "origin_device");
            string nc = ShopTicketSync.JsonBare(s, "wh_nocol");
            d.NoCol = nc == "1" || nc == "true";
            return d;
        }

        // Albarán numbers: "AL-" + 4 digits + "-" + digits, 9 to 14 chars.
        private static bool WhIsAlNo(string no)
        {
            // "AL-0001-7" has length 9 and passes, "al-0001-12345" passes, and "AL-001-7" fails
            // because index 7 is not '-'.
            if (no == null || no.Length < 9 || no.Length > 14) return false;
            if ((no[0] != 'A' && no[0] != 'a') || (no[1] != 'L' && no[1] != 'l') || no[2] != '-' || no[7] != '-') return false;
            // Index 7 is skipped because it was already checked for '-'.
            for (int i = 3; i < no.Length; i++) { if (i == 7) continue; if (no[i] < '0' || no[i] > '9') return false; }
            return true;
        }

        /// <summary>
        /// Case-insensitive match against "Albaran"; a null pm gives false.
        /// </summary>
        private static bool WhIsAlbaranPm(string pm) {
            return string.Equals(pm, "Albaran", StringComparison.OrdinalIgnoreCase);
        }

        // ── byte-level walk of the sales array ───────────────────────
        //
        // Instead of copying every object, this walks the bytes and parses
        // only the objects that mention "AL- or "wdoc".
        private static Dictionary<string, WhDl> WhDlScan(byte[] data) {
            // Maps uid to WhDl, and the first object with a given uid wins. The walk stops at the
            // first element that is not an object, at an unclosed object, or after 2,000,000
            // steps.
            Dictionary<string, WhDl> outD = new Dictionary<string, WhDl>(StringComparer.Ordinal);
            if (data == null) return outD;
            int start = ShopTicketSync.FindSalesArrayOpen(data);
            if (start < 0) return outD;
            // These byte patterns only prefilter. An object mentioning "AL- in any field is
            // parsed, and WhDlOf still rejects it if it is not an albarán.
            byte[] any = Encoding.ASCII.GetBytes("\"AL-");
            byte[] wdoc = Encoding.ASCII.GetBytes("\"wdoc\"");
            int i = start + 1, guard = 0;
            while (i < data.Length && guard++ < 2000000) {
                while (i < data.Length && (data[i] == ' ' || data[i] == '\r' || data[i] == '\n' || data[i] == '\t' || data[i] == ',')) i++;
                if (i >= data.Length || data[i] != '{') break;
                int j = WhMatchObj(data, i);
                if (j < 0) break;
                if (WhHas(data, i, j, any) || WhHas(data, i, j, wdoc)) {
                    WhDl w = WhDlOf(Encoding.UTF8.GetString(data, i, j - i + 1));
                    if (w != null && !outD.ContainsKey(w.Uid)) outD[w.Uid] = w;
                }
                i = j + 1;
            }
            return outD;
        }

        /// <summary>
        /// Returns the index of the brace that closes the object at open, or -1. Braces inside
        /// strings are ignored, and escaped quotes do not end a string: in {"a":"}"} the result is
        /// the last brace.
        /// </summary>
        private static int WhMatchObj(byte[] d, int open) {
            int depth = 0;
            bool inStr = false, esc = false;
            for (int i = open; i < d.Length; i++) {
                byte b = d[i];
                if (inStr) {
                    if (esc) esc = false;
                    else if (b == '\\') esc = true;
                    else if (b == '"') inStr = false;
                    continue;
                }
                if (b == '"') { inStr = true; continue; }
                if (b == '{') depth++;
                else if (b == '}') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// Checks whether k occurs entirely within d[from..to] inclusive. last is the final start
        /// position from which k still fits before to.
        /// </summary>
        private static bool WhHas(byte[] d, int from, int to, byte[] k) {
            int last = to - k.Length + 1;
            for (int i = from; i <= last; i++) {
                if (d[i] != k[0]) continue;
                int j = 1;
                for (; j < k.Length && d[i + j] == k[j]; j++) { }
                if (j == k.Length) return true;
            }
            return false;
        }
    }
}
