/*
 * Imports a signed package of suppliers, categories, customers and products into this shop, in
 * resumable steps. BhOpen verifies an uploaded part file through BhPkg.Open, moves it to
 * bohao-<pkg>\package.zip and answers with the plan and any saved state. BhStart checks the
 * package again, claims the single _bhJob slot under _bhIdLock and starts BhRun on a background
 * thread. BhRun does the steps in order and records each finished step in BhState, so a later
 * start skips what is already done. BhSuppliers, BhCatalog and BhCustomers fill st.Sup, st.Cat and
 * st.Cust, which map package ids to shop ids. BhStatus, BhReportGet and BhList read the job, the
 * state and the report back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ================= 博浩导入包：upload 之后的各步 =================
        // imports\upload-<id>.part → open (验签、查看计划) → imports\bohao-<pkg>\package.zip
        // start → 后台线程按步导入，每步做完记入 state.json（可断点续做）→ report.json
        // Steps: 1 backup, 2 suppliers, 3 categories, 4 customers and points, 5 products,
        // 6 extra codes, 7 member prices, 8 opening stock, 9 report.

        /// <summary>Progress of the running (or last) import, shown by status.</summary>
        sealed class BhJob
        {
            /// <summary>
            /// BhStatus reports these job fields only when this Pkg equals the requested package.
            /// </summary>
            public string Pkg = "";
            /// <summary>
            /// BhStart sets this before it publishes the job, and BhRun clears it in its finally
            /// block. A failed run therefore still frees the slot for the next start.
            /// </summary>
            public bool Running;
            /// <summary>
            /// Step carries the number BhRun passes to BhProgress (1 backup … 9 report). Done and
            /// Total count rows within that step.
            /// </summary>
            public int Step;
            public string Name = "";
            public int Done, Total;
            /// <summary>
            /// Holds the message of the exception that stopped BhRun. It stays empty while the run
            /// goes well.
            /// </summary>
            public string Error = "";
            public string StartedAt = "", FinishedAt = "";
        }

        /// <summary>Guards the id block of BhTakeId and the swap of _bhJob.</summary>
        private readonly object _bhIdLock = new object();

        /// <summary>
        /// Public key (CNG ECC blob) of the service that signs "net" export tickets. It is not part
        /// of these sources: while it is empty no "net" package verifies.
        /// </summary>
        private static readonly byte[] BhTicketPub = new byte[0];

        // ---- 包内 JSON 取值 ----

        static string BhS(Dictionary<string, object> o, string k)
        {
            // Strings come back trimmed and numbers are written through BhN, so a numeric code 7
            // reads as "7". A bool, object, array, null or missing key gives "".
            object v = MiniJson.Get(o, k);
            if (v is string) return ((string)v).Trim();
            if (v is double) return BhN((double)v);
            return "";
        }

        /// <summary>
        /// Reads a number leniently. A JSON number is taken as is, and a string is parsed with a
        /// comma read as the decimal point, so "12,5" gives 12.5. Unparseable text, a missing key,
        /// NaN and infinity all give 0.
        /// </summary>
        static double BhD(Dictionary<string, object> o, string k)
        {
            object v = MiniJson.Get(o, k);
            double d = 0;
            if (v is double) d = (double)v;
            else if (v is string) double.TryParse(((string)v).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            // A string such as "NaN" or "Infinity" parses as a non-finite double, and this line
            // turns it into 0 as well.
            return double.IsNaN(d) || double.IsInfinity(d) ? 0 : d;
        }

        /// <summary>
        /// Only a real JSON true counts. The string "true" or the number 1 gives false.
        /// </summary>
        static bool BhB(Dictionary<string, object> o, string k)
        {
            object v = MiniJson.Get(o, k);
            return v is bool && (bool)v;
        }

        /// <summary>A JSON array as trimmed, non-empty strings (numbers written plainly).</summary>
        static List<string> BhL(Dictionary<string, object> o, string k)
        {
            List<string> res = new List<string>();
            List<object> l = MiniJson.Get(o, k) as List<object>;
            if (l == null) return res;
            foreach (object x in l)
            {
                // Elements that are neither strings nor numbers (bools, objects, null) become ""
                // and are dropped together with blank strings.
                string s = x is string ? ((string)x).Trim() : (x is double ? BhN((double)x) : "");
                if (s.Length > 0) res.Add(s);
            }
            return res;
        }

        /// <summary>Invariant number: whole values without decimals, others with up to six.</summary>
        static string BhN(double d)
        {
            // NaN and infinity are written as "0", so the output is always a plain number.
            if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
            // A value within 1e-9 of a whole number prints as that integer, so 4.0000000002 gives
            // "4". The 1e15 bound keeps the cast to long well inside its range.
            if (Math.Abs(d) < 1e15 && Math.Abs(d - Math.Round(d)) < 1e-9) return ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture);
            // Otherwise up to six decimals are written, with trailing zeros dropped: 2.50 gives
            // "2.5" and 1/3 gives "0.333333".
            return d.ToString("0.######", CultureInfo.InvariantCulture);
        }

        static string BhQ(string s)
        {
            // A null string is quoted as "" rather than passed on as null.
            return ShopTicketSync.JsonQuote(s ?? "");
        }

        /// <summary>Wholesale customer type of a package customer: "A", "E" or "".</summary>
        static string BhCtype(Dictionary<string, object> c)
        {
            return MwCtype(MiniJson.Get(c, "ctype"));
        }

        void BhProgress(BhJob job, int step, string name, int done, int total)
        {
            // A null job is ignored, so callers may pass none.
            if (job == null) return;
            // Locks the same object that BhStatus and BhRun lock, so status reads step, name and
            // counts as one set.
            lock (job)
            {
                job.Step = step; job.Name = name ?? ""; job.Done = done; job.Total = total;
            }
        }

        /// <summary>Rows go through the ordinary ingest, as a loopback push from this machine.</summary>
        private HttpRes BhIngest(string json)
        {
            // The request is built in memory and handed straight to HandleIngest, so import rows
            // take the same path as a pushed batch.
            HttpReq fake = new HttpReq();
            fake.Method = "POST"; fake.Path = "/api/ingest";
            fake.Body = Encoding.UTF8.GetBytes(json);
            // The remote address is loopback, which is what a push from this machine would carry.
            fake.RemoteIp = IPAddress.Loopback;
            return HandleIngest(fake);
        }

        static string BhBody(HttpRes r)
        {
            // Only the first 300 characters of the reply body are kept. They go into exception
            // messages when an ingest fails.
            string t = r != null && r.Body != null ? Encoding.UTF8.GetString(r.Body) : "";
            return t.Length > 300 ? t.Substring(0, 300) : t;
        }

        // ---- 供应商 / 分类 / 客户：对上已有的，缺的新建（write=false 只数不写）----

        /// <summary>
        /// Maps each package supplier (bid) to a supplier code of this shop in st.Sup: same name
        /// (or alias) → that supplier; otherwise a new supplier, keeping the package's code when it
        /// is free, else the first free 001…999. Returns {total,new,existing,skip}.
        /// </summary>
        private string BhSuppliers(List<Dictionary<string, object>> rows, BhState st, bool write)
        {
            // If ChSuppliers throws or returns null, the shop is treated as having no suppliers,
            // and every named package supplier becomes new.
            ChSupMap map = null;
            try { map = ChSuppliers(); } catch { }
            if (map == null) map = new ChSupMap();
            // Holds the normalized keys of existing suppliers. Each code assigned below is added
            // at once, so two new suppliers in one run never get the same code.
            HashSet<string> used = new HashSet<string>(map.NameByKey.Keys, StringComparer.Ordinal);
            // Maps a lowercased name to the code given to it in this run.
            Dictionary<string, string> made = new Dictionary<string, string>(StringComparer.Ordinal);
            List<string> newRows = new List<string>(), newBids = new List<string>();
            int total = 0, isNew = 0, existing = 0, skip = 0;
            foreach (Dictionary<string, object> r in rows)
            {
                total++;
                string bid = BhS(r, "bid"), name = BhS(r, "name");
                // Rows without a bid or a name count as skipped. The reason is recorded in the
                // state only when writing.
                if (bid.Length == 0 || name.Length == 0) { skip++; if (write) st.Skip("sup", "noname", bid + " " + name); continue; }
                // On a resumed write, bids mapped by an earlier run are passed over. They count
                // only in total.
                if (write && st.Sup.ContainsKey(bid)) continue;
                // Names match case-insensitively because both sides are lowercased. A match maps
                // to the supplier's code, or to its key when the map has no code for it.
                string nk = name.ToLowerInvariant(), key, code;
                if (map.KeyByName.TryGetValue(nk, out key))
                {
                    existing++;
                    st.Sup[bid] = map.CodeByKey.TryGetValue(key, out code) ? code : key;
                    if (write) st.Add("sup.existing");
                    continue;
                }
                // The same name twice in the package is one supplier.
                if (made.TryGetValue(nk, out code)) { st.Sup[bid] = code; continue; }
                code = BhS(r, "code");
                // The package's own code is kept only if it has at most 20 characters, normalizes
                // to a non-empty key and that key is still free.
                if (code.Length > 20 || ChSupKey(code).Length == 0 || used.Contains(ChSupKey(code))) code = "";
                // Tries "001", "002" … in order and stops at the first free key, because the loop
                // ends once code is set. For example, with 001 and 002 taken, the supplier gets
                // 003.
                for (int i = 1; code.Length == 0 && i < 1000; i++)
                {
                    string c = i.ToString("000", CultureInfo.InvariantCulture);
                    if (!used.Contains(ChSupKey(c))) code = c;
                }
                // When all 999 numbers are taken, the supplier is skipped as "full".
                if (code.Length == 0) { skip++; if (write) st.Skip("sup", "full", bid + " " + name); continue; }
                used.Add(ChSupKey(code));
                made[nk] = code;
                st.Sup[bid] = code;
                newBids.Add(bid);
                isNew++;
                newRows.Add("{\"code\":" + BhQ(code) + ",\"name\":" + BhQ(name) + ",\"phone\":" + BhQ(BhS(r, "phone"))
                    + ",\"email\":" + BhQ(BhS(r, "email")) + ",\"contact\":" + BhQ(BhS(r, "contact")) + ",\"address\":" + BhQ(BhS(r, "address")) + "}");
            }
            // All new suppliers go in one ingest call. Nothing is sent when the call is a dry run
            // or no supplier is new.
            if (write && newRows.Count > 0)
            {
                HttpRes res = BhIngest("{\"suppliers\":[" + string.Join(",", newRows.ToArray()) + "]}");
                if (res == null || res.Code != 200)
                {
                    // Not saved: the step stays open and a rerun creates them again.
                    foreach (string b in newBids) st.Sup.Remove(b);
                    // The exception ends BhRun before "sup" is added to the steps, so the step
                    // runs again on the next start.
                    throw new IOException("suppliers " + BhBody(res));
                }
                st.Add("sup.new", newRows.Count);
            }
            return "{\"total\":" + total + ",\"new\":" + isNew + ",\"existing\":" + existing + ",\"skip\":" + skip + "}";
        }

        /// <summary>
        /// Maps each package category (bid) to a catalog key in st.Cat. The key is the Chinese
        /// name (nameZh), or the Spanish name with o.CatEs or when there is no Chinese one; an
        /// existing key (case aside) is reused, a new one is created with the Spanish name as its
        /// label. Unassigned ones are left out (products then land in 未分配).
        /// </summary>
        private string BhCatalog(List<Dictionary<string, object>> cats, BhState st, BhOpts o, bool write)
        {
            // Lookup is case-insensitive but returns the shop's stored spelling. A package key
            // "bebidas" therefore reuses an existing "Bebidas" exactly as the shop wrote it.
            Dictionary<string, string> have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string k in CsCatalogKeys()) have[k] = k;
            bool es = o != null && o.CatEs;
            List<string> rows = new List<string>(), newBids = new List<string>();
            int total = 0, isNew = 0, existing = 0, skip = 0;
            foreach (Dictionary<string, object> c in cats)
            {
                total++;
                string bid = BhS(c, "bid"), name = BhS(c, "name"), zh = BhS(c, "nameZh");
                // The Chinese name is the key by default. The Spanish name is used when o.CatEs is
                // set or when nameZh is blank.
                string key = es || zh.Length == 0 ? name : zh;
                // Rows without a bid, or whose key KbUnassigned accepts, are counted as skipped.
                if (bid.Length == 0 || KbUnassigned(key)) { skip++; if (write) st.Skip("cat", "noname", bid + " " + key); continue; }
                if (write && st.Cat.ContainsKey(bid)) continue;
                string cur;
                if (have.TryGetValue(key, out cur))
                {
                    existing++;
                    st.Cat[bid] = cur;
                    if (write) st.Add("cat.existing");
                    continue;
                }
                // The new key is registered at once. A second package category with the same key
                // (case aside) then counts as existing and maps to the same key instead of adding
                // a second catalog row.
                have[key] = key;
                st.Cat[bid] = key;
                newBids.Add(bid);
                isNew++;
                // revive: a key the shop once deleted comes back, since products are about to use it.
                rows.Add("{\"key\":" + BhQ(key) + ",\"es\":" + BhQ(name.Length > 0 ? name : key)
                    + ",\"ca\":\"\",\"icon\":\"bi-folder\",\"image\":\"\",\"subs\":[],\"revive\":true}");
            }
            if (write && rows.Count > 0)
            {
                HttpRes res = BhIngest("{\"catalog\":[" + string.Join(",", rows.ToArray()) + "]}");
                if (res == null || res.Code != 200)
                {
                    // Rolls back only the mappings made in this call, so a rerun creates those
                    // categories again. Mappings to existing keys stay.
                    foreach (string b in newBids) st.Cat.Remove(b);
                    throw new IOException("catalog " + BhBody(res));
                }
                st.Add("cat.new", rows.Count);
            }
            return "{\"total\":" + total + ",\"new\":" + isNew + ",\"existing\":" + existing + ",\"skip\":" + skip + "}";
        }

        /// <summary>
        /// Maps each package customer (bid) to a customer id in st.Cust ("id|new" or "id|existing").
        /// A customer with the same NIF, or the same name and phone, is the shop's own card: only
        /// its blank fields are filled (BhFillCustomer). Others become new cards. On a wholesale
        /// shop, unless the package comes from a retail shop, the wholesale type, RE and discount
        /// go along. Returns {total,new,existing,fill,skip}.
        /// </summary>
        private string BhCustomers(List<Dictionary<string, object>> custs, BhState st, bool write, string industry)
        {
            // Wholesale fields are written only on a wholesale shop, and not when the package's
            // industry is "retail".
            bool whType = HostLicense.IsWholesale(_dataDir) && industry != "retail";
            string boot = "";
            // A failure reading the customer file leaves an empty list, so every package customer
            // becomes new.
            try { boot = CustomersBootJson() ?? ""; } catch { boot = ""; }
            List<string> disk = boot.Length > 0 ? ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(boot), "customers") : new List<string>();
            int next = 1, nc;
            // The next id starts at the larger of 1 and the stored nextCustomerId. The loop below
            // raises it past every live id: with nextCustomerId 10 and a card with id 12, new
            // cards start at 13.
            if (int.TryParse(ShopTicketSync.JsonBare(boot, "nextCustomerId"), out nc) && nc > next) next = nc;
            Dictionary<string, string> byNif = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> byNamePhone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string row in disk)
            {
                // Deleted cards and cards with no positive id take part neither in matching nor in
                // raising next.
                if (string.IsNullOrEmpty(row) || CustomerDeleted(row)) continue;
                int id = LoyInt(row, "id", 0);
                if (id <= 0) continue;
                if (id >= next) next = id + 1;
                string nif = MwNifNorm(ShopTicketSync.JsonStr(row, "nif"));
                // For a NIF that appears twice on disk, the first card keeps it. For name and
                // phone, the last card wins.
                if (nif.Length > 0 && !byNif.ContainsKey(nif)) byNif[nif] = row;
                string ph = ShopTicketSync.JsonStr(row, "phone").Trim();
                // The name|phone key uses trimmed values, like the package side, and the
                // dictionary ignores case.
                if (ph.Length > 0) byNamePhone[ShopTicketSync.JsonStr(row, "name").Trim() + "|" + ph] = row;
            }
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            List<string> outRows = new List<string>(), mapped = new List<string>();
            int total = 0, isNew = 0, existing = 0, filled = 0, skip = 0, whN = 0;
            foreach (Dictionary<string, object> c in custs)
            {
                total++;
                string bid = BhS(c, "bid"), name = BhS(c, "name");
                if (bid.Length == 0 || name.Length == 0) { skip++; if (write) st.Skip("cust", "noname", bid + " " + name); continue; }
                // On a resumed write, customers mapped by an earlier run are passed over. They
                // count only in total.
                if (write && st.Cust.ContainsKey(bid)) continue;
                string nif = MwNifNorm(BhS(c, "nif")), phone = BhS(c, "phone"), old = null;
                // NIF is tried first. Name plus phone is tried only when the NIF gives no match.
                if (nif.Length > 0) byNif.TryGetValue(nif, out old);
                if (old == null && phone.Length > 0) byNamePhone.TryGetValue(name + "|" + phone, out old);
                if (old != null)
                {
                    existing++;
                    int cid = LoyInt(old, "id", 0);
                    bool whFilled;
                    // BhFillCustomer returns null when nothing on the existing card needs filling.
                    // In that case no row is written for it.
                    string upd = BhFillCustomer(old, c, now, whType, out whFilled);
                    if (upd != null)
                    {
                        filled++;
                        if (whFilled) whN++;
                        outRows.Add(upd);
                        // The filled row replaces the indexed one, so a later package row with the
                        // same NIF fills against the updated card.
                        if (nif.Length > 0) byNif[nif] = upd;
                    }
                    // The value records the shop id and whether the card was new or existing, e.g.
                    // "42|existing".
                    st.Cust[bid] = cid.ToString(CultureInfo.InvariantCulture) + "|existing";
                    mapped.Add(bid);
                    continue;
                }
                int idNew = next++;
                StringBuilder sb = new StringBuilder();
                // NIF, name and phone are clipped to 20, 60 and 24 characters. The other fields go
                // in as the package gives them.
                sb.Append("{\"id\":").Append(idNew)
                  .Append(",\"nif\":").Append(BhQ(MwClip(nif, 20)))
                  .Append(",\"name\":").Append(BhQ(MwClip(name, 60)))
                  .Append(",\"address\":").Append(BhQ(BhS(c, "address")))
                  .Append(",\"postalCode\":").Append(BhQ(BhS(c, "cp")))
                  .Append(",\"city\":").Append(BhQ(BhS(c, "city")))
                  .Append(",\"province\":").Append(BhQ(BhS(c, "province")))
                  .Append(",\"phone\":").Append(BhQ(MwClip(phone, 24)))
                  .Append(",\"email\":").Append(BhQ(BhS(c, "email")));
                if (whType)
                {
                    string ct = BhCtype(c);
                    object re = MiniJson.Get(c, "re");
                    double disc = BhD(c, "discount");
                    // Without an explicit re, type A carries the recargo and type E does not.
                    if (ct.Length > 0) sb.Append(",\"ctype\":").Append(BhQ(ct)).Append(",\"re\":").Append((re is bool ? (bool)re : ct == "A") ? "true" : "false");
                    // Only a positive discount is written, capped at 100, so 120 gives 100.
                    if (disc > 0) sb.Append(",\"whDisc\":").Append(BhN(Math.Min(100, disc)));
                    // whN counts customers that carried a wholesale type or a discount.
                    if (ct.Length > 0 || disc > 0) whN++;
                }
                sb.Append(",\"country\":\"\",\"source\":\"bohao\",\"createdAt\":").Append(BhQ(now))
                  .Append(",\"updatedAt\":").Append(BhQ(now)).Append('}');
                string rowNew = sb.ToString();
                outRows.Add(rowNew);
                // The new row is indexed too, so a duplicate later in the package is matched as
                // existing and filled instead of becoming a second card.
                if (nif.Length > 0) byNif[nif] = rowNew;
                if (phone.Length > 0) byNamePhone[name + "|" + phone] = rowNew;
                st.Cust[bid] = idNew.ToString(CultureInfo.InvariantCulture) + "|new";
                mapped.Add(bid);
                isNew++;
            }
            if (write)
            {
                // All new and filled rows are written in one call, together with the raised
                // nextCustomerId.
                if (outRows.Count > 0 && !WriteCustomersRawOk("{\"customers\":[" + string.Join(",", outRows.ToArray()) + "],\"nextCustomerId\":" + next + "}"))
                {
                    // Every mapping made in this call is removed, new or existing, so the whole
                    // customer step runs again on the next start.
                    foreach (string b in mapped) st.Cust.Remove(b);
                    throw new IOException("customers write");
                }
                st.Add("cust.new", isNew);
                st.Add("cust.existing", existing);
                st.Add("cust.filled", filled);
                if (whN > 0) st.Add("cust.wh", whN);
            }
            return "{\"total\":" + total + ",\"new\":" + isNew + ",\"existing\":" + existing + ",\"fill\":" + filled + ",\"skip\":" + skip + "}";
        }

        // ---- open / start / status / report / list ----

        private BhPkg BhOpenPkg(string file)
        {
            // A blank phone key (as in this build) is no key: no phone reply can match it.
            byte[] phone = BhPhoneKey();
            bool blank = true;
            foreach (byte b in phone) if (b != 0) { blank = false; break; }
            return BhPkg.Open(file, BhTicketPub, blank ? null : phone);
        }

        /// <summary>
        /// POST open {id}: checks the uploaded package (manifest, file hashes, signature), files it
        /// under its package id and answers with what an import would do (BhPlan) and the state of
        /// an earlier run of the same package.
        /// </summary>
        private HttpRes BhOpen(string raw)
        {
            string id = ShopTicketSync.JsonStr(raw, "id") ?? "";
            // The id is checked before it becomes part of a file path.
            if (!BhIdOk(id)) return Json(400, "{\"ok\":false,\"error\":\"id\"}");
            string part = Path.Combine(BhRoot(), "upload-" + id + ".part");
            // A missing upload is answered with 200 and an error code, like the other refusals
            // below.
            if (!File.Exists(part)) return Json(200, "{\"ok\":false,\"error\":\"nofile\"}");
            BhPkg pk = BhOpenPkg(part);
            // Verification failures return the package's error code and message, and nothing is
            // moved.
            if (pk.Error.Length > 0)
                return Json(200, "{\"ok\":false,\"error\":" + BhQ(pk.Error) + ",\"msg\":" + BhQ(pk.ErrorMsg) + "}");
            if (ChainIsBranchForBh()) return Json(200, "{\"ok\":false,\"error\":\"branch\"}");
            string dir = BhDir(pk.PkgId);
            // Under _bhIdLock the busy check and the file move happen as one unit with BhStart's
            // claim of _bhJob. A package is not replaced while an import is starting or running.
            lock (_bhIdLock)
            {
                if (_bhJob != null && _bhJob.Running) return Json(200, "{\"ok\":false,\"error\":\"busy\",\"pkg\":" + BhQ(_bhJob.Pkg) + "}");
                Directory.CreateDirectory(dir);
                string dest = Path.Combine(dir, "package.zip");
                // An earlier copy of the same package is replaced by the new upload.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
                pk.Path = dest;
            }
            // The state of an earlier run of this package is returned so the caller can see how
            // far it got.
            BhState st = BhState.Load(dir);
            Dictionary<string, object> m = pk.Manifest;
            StringBuilder sb = new StringBuilder("{\"ok\":true");
            sb.Append(",\"pkg\":").Append(BhQ(pk.PkgId))
              .Append(",\"shop\":").Append(BhQ(BhS(m, "shop")))
              .Append(",\"exportedAt\":").Append(BhQ(BhS(m, "exportedAt")))
              .Append(",\"code\":").Append(BhQ("…" + pk.Code8.Substring(4)))
              .Append(",\"via\":").Append(BhQ(pk.Via))
              .Append(",\"pkgIndustry\":").Append(BhQ(pk.Industry))
              .Append(",\"shopWh\":").Append(HostLicense.IsWholesale(_dataDir) ? "true" : "false")
              .Append(",\"plan\":").Append(BhPlan(pk))
              .Append(",\"state\":").Append(st.Exists ? st.SummaryJson() : "null")
              .Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// POST start {pkg, catEs, update, priceOnly, img, blocked, owner, pass}: runs (or resumes)
        /// the import of an opened package on a background thread. The owner's password is needed
        /// only for the points (BhPointsFast checks it).
        /// </summary>
        private HttpRes BhStart(string raw)
        {
            string pkg = ShopTicketSync.JsonStr(raw, "pkg") ?? "";
            if (!BhIdOk(pkg)) return Json(400, "{\"ok\":false,\"error\":\"pkg\"}");
            // The import writes through ingest and the purchase log, which a blocked till refuses.
            string block = ServeBlockReason();
            if (block != null) return Json(403, "{\"ok\":false,\"error\":" + BhQ(block) + "}");
            if (ChainIsBranchForBh()) return Json(200, "{\"ok\":false,\"error\":\"branch\"}");
            string dir = BhDir(pkg), file = Path.Combine(dir, "package.zip");
            // A package must have gone through open first, which places it at this path.
            if (!File.Exists(file)) return Json(200, "{\"ok\":false,\"error\":\"nopkg\"}");
            // The zip is verified again on every start. The id read from it must equal the
            // folder's id.
            BhPkg pk = BhOpenPkg(file);
            if (pk.Error.Length > 0) return Json(200, "{\"ok\":false,\"error\":" + BhQ(pk.Error) + ",\"msg\":" + BhQ(pk.ErrorMsg) + "}");
            if (pk.PkgId != pkg) return Json(200, "{\"ok\":false,\"error\":\"pkg\"}");
            BhState st = BhState.Load(dir);
            // A finished import is not run again. The answer carries its saved summary instead.
            if (st.Finished) return Json(200, "{\"ok\":false,\"error\":\"done\",\"state\":" + st.SummaryJson() + "}");
            BhOpts o = new BhOpts();
            o.CatEs = JsonFlagTrue(raw, "catEs");
            o.Update = JsonFlagTrue(raw, "update");
            o.PriceOnly = JsonFlagTrue(raw, "priceOnly");
            // Images and blocked products come along unless turned off.
            o.Img = ShopTicketSync.JsonBare(raw, "img") != "false";
            o.Blocked = ShopTicketSync.JsonBare(raw, "blocked") != "false";
            // The owner and password go to the points step. They are also kept in the state the
            // first time a run starts.
            o.Owner = (ShopTicketSync.JsonStr(raw, "owner") ?? "").Trim();
            o.Pass = ShopTicketSync.JsonStr(raw, "pass") ?? "";
            BhJob job = new BhJob();
            job.Pkg = pkg; job.Running = true;
            job.StartedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The job is built outside the lock and published inside it. Of two starts at once,
            // only the first finds the slot free.
            lock (_bhIdLock)
            {
                if (_bhJob != null && _bhJob.Running) return Json(200, "{\"ok\":false,\"error\":\"busy\",\"pkg\":" + BhQ(_bhJob.Pkg) + "}");
                _bhJob = job;
            }
            Thread t = new Thread(delegate () { BhRun(pk, o, job); });
            // A background thread does not keep the process alive at shutdown. The lower priority
            // leaves the till responsive during a long import.
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Name = "TORRELOR-BOHAO";
            t.Start();
            // Answers at once. Progress is read through status.
            return Json(200, "{\"ok\":true,\"pkg\":" + BhQ(pkg) + "}");
        }

        void BhRun(BhPkg pk, BhOpts o, BhJob job)
        {
            string dir = BhDir(pk.PkgId);
            // State is reloaded from disk, so a rerun continues after the last saved step.
            BhState st = BhState.Load(dir);
            try
            {
                // StartedAt and Owner are set only on the first run and kept across resumes.
                if (st.StartedAt.Length == 0) { st.StartedAt = job.StartedAt; st.Owner = o.Owner; }
                st.Save();
                BhProgress(job, 1, "backup", 0, 1);
                // The backup is made once per package. A resumed run does not back up the shop
                // again.
                if (!st.Steps.Contains("backup")) { BhBackup(dir); st.Steps.Add("backup"); st.Save(); }
                // The package contents are read only after the backup exists.
                List<Dictionary<string, object>> sups = pk.Lines("suppliers.jsonl"), custs = pk.Lines("customers.jsonl");
                List<Dictionary<string, object>> cats = pk.Categories(), prods = pk.Lines("products.jsonl");
                // Suppliers, categories and customers run before products because they fill
                // st.Sup, st.Cat and st.Cust, which the later steps receive through st. Each step
                // is saved as soon as it is done, so a stop repeats only the open step.
                if (!st.Steps.Contains("sup"))
                {
                    BhProgress(job, 2, "suppliers", 0, sups.Count);
                    BhSuppliers(sups, st, true);
                    st.Steps.Add("sup"); st.Save();
                }
                if (!st.Steps.Contains("cat"))
                {
                    BhProgress(job, 3, "categories", 0, cats.Count);
                    BhCatalog(cats, st, o, true);
                    st.Steps.Add("cat"); st.Save();
                }
                if (!st.Steps.Contains("cust"))
                {
                    BhProgress(job, 4, "customers", 0, custs.Count);
                    BhCustomers(custs, st, true, pk.Industry);
                    st.Steps.Add("cust"); st.Save();
                }
                if (!st.Steps.Contains("pts"))
                {
                    // No progress is reported for points here. The options, with the owner's
                    // password, go straight to BhPointsFast.
                    BhPointsFast(custs, st, o, pk.PkgId);
                    st.Steps.Add("pts"); st.Save();
                }
                if (!st.Steps.Contains("prod"))
                {
                    // The shop file and product index are prepared before products are written.
                    EnsureEmptyShopFileForImport();
                    if (!_prodIdxReady) EnsureProductIndex();
                    BhProducts(pk, prods, st, o, job);
                    st.Steps.Add("prod"); st.Save();
                }
                // BhCodes is called on every run, with no step check at this level.
                BhCodes(prods, st, job);
                if (!st.Steps.Contains("promo"))
                {
                    BhProgress(job, 7, "promos", 0, prods.Count);
                    BhPromos(prods, st);
                    st.Steps.Add("promo"); st.Save();
                }
                if (!st.Steps.Contains("po"))
                {
                    BhProgress(job, 8, "stock", 0, prods.Count);
                    BhPurchase(prods, st, pk);
                    st.Steps.Add("po"); st.Save();
                }
                BhProgress(job, 9, "report", 0, 1);
                // Finished is saved before the report is written, so from here a later start
                // answers "done".
                st.Finished = true;
                st.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                st.Save();
                BhWriteReport(pk, st, custs, dir);
                BhProgress(job, 9, "report", 1, 1);
                try { BootLog.Mark("[bohao] import done " + pk.PkgId + " " + st.SummaryJson()); } catch { }
            }
            catch (Exception ex)
            {
                // The message is kept for status. The steps not yet recorded stay open for the
                // next start.
                lock (job) job.Error = ex.Message ?? "error";
                // Each logging call has its own try, so a failure while logging does not hide the
                // original error or skip the finally block.
                try { st.Skip("run", "error", ex.GetType().Name + " " + ex.Message); st.Save(); } catch { }
                try { BootLog.Mark("[bohao] import stopped " + pk.PkgId + ": " + ex.Message); } catch { }
            }
            finally
            {
                lock (job)
                {
                    // This runs on success and on failure alike, so the job slot is always freed.
                    job.Running = false;
                    job.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// A full copy of the shop before anything is written (an empty-shop copy when there is no
        /// shop.json yet). Its name goes into backup.txt for the report.
        /// </summary>
        void BhBackup(string dir)
        {
            string bd = BackupDir();
            Directory.CreateDirectory(bd);
            // The name carries the restore prefix and a local timestamp to the second.
            string name = BeforeRestorePrefix + "bohao-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";
            // _backupGate keeps this from running at the same time as another backup.
            lock (_backupGate)
            {
                // When MakeRoomForBackup fails, the import stops before anything has been written.
                if (!MakeRoomForBackup(bd, 0)) throw new IOException("disk full");
                // Flushing live data is best effort. A failure still lets the zip be built.
                try { FlushLiveForBackup(); } catch { }
                string dest = Path.Combine(bd, name);
                if (File.Exists(ShopFile())) BuildShopZip(dest, false, CompressionLevel.Fastest);
                else BuildEmptyShopZip(dest);
            }
            // backup.txt is written only after the zip exists, in UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(dir, "backup.txt"), name, new UTF8Encoding(false));
        }

        /// <summary>GET status?pkg=: progress of the job (the running one when pkg is empty) and the saved counts.</summary>
        private HttpRes BhStatus(string pkg)
        {
            pkg = (pkg ?? "").Trim();
            BhJob j = _bhJob;
            // With no package given, the current or last job's package is used.
            if (pkg.Length == 0 && j != null) pkg = j.Pkg;
            if (pkg.Length == 0) return Json(200, "{\"ok\":true,\"running\":false}");
            if (!BhIdOk(pkg)) return Json(400, "{\"ok\":false,\"error\":\"pkg\"}");
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"pkg\":");
            sb.Append(BhQ(pkg));
            // Live job fields appear only when the job belongs to this package. For other
            // packages, running is reported false.
            if (j != null && j.Pkg == pkg)
            {
                lock (j)
                {
                    sb.Append(",\"running\":").Append(j.Running ? "true" : "false")
                      .Append(",\"step\":").Append(j.Step).Append(",\"name\":").Append(BhQ(j.Name))
                      .Append(",\"done\":").Append(j.Done).Append(",\"total\":").Append(j.Total)
                      .Append(",\"error\":").Append(BhQ(j.Error))
                      .Append(",\"jobStartedAt\":").Append(BhQ(j.StartedAt)).Append(",\"jobFinishedAt\":").Append(BhQ(j.FinishedAt));
                }
            }
            else sb.Append(",\"running\":false");
            // State and report come from disk, so a package keeps its status after the job object
            // is gone.
            string dir = BhDir(pkg);
            BhState st = BhState.Load(dir);
            sb.Append(",\"state\":").Append(st.Exists ? st.SummaryJson() : "null");
            sb.Append(",\"report\":").Append(File.Exists(Path.Combine(dir, "report.json")) ? "true" : "false");
            sb.Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>GET report?pkg=: the report.json of a finished import.</summary>
        private HttpRes BhReportGet(string pkg)
        {
            pkg = (pkg ?? "").Trim();
            if (!BhIdOk(pkg)) return Json(400, "{\"ok\":false,\"error\":\"pkg\"}");
            string f = Path.Combine(BhDir(pkg), "report.json");
            if (!File.Exists(f)) return Json(200, "{\"ok\":false,\"error\":\"noreport\"}");
            string rep = File.ReadAllText(f, Encoding.UTF8).Trim();
            // The file is embedded only when it starts with "{". Any other content gives null.
            return Json(200, "{\"ok\":true,\"report\":" + (rep.StartsWith("{") ? rep : "null") + "}");
        }

        /// <summary>GET list: the packages opened on this till, newest first.</summary>
        private HttpRes BhList()
        {
            List<DirectoryInfo> dirs = new List<DirectoryInfo>();
            if (Directory.Exists(BhRoot()))
                foreach (string d in Directory.GetDirectories(BhRoot(), "bohao-*")) dirs.Add(new DirectoryInfo(d));
            // Newest first, by the folder's last write time.
            dirs.Sort(delegate (DirectoryInfo a, DirectoryInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            BhJob j = _bhJob;
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"running\":");
            // running holds the package of the running job, or "" when none runs.
            sb.Append(BhQ(j != null && j.Running ? j.Pkg : "")).Append(",\"items\":[");
            int n = 0;
            foreach (DirectoryInfo d in dirs)
            {
                // Folders whose remainder fails BhIdOk are skipped before the cap, so they do not
                // use up any of the 50 places.
                string pkg = d.Name.Substring("bohao-".Length);
                if (!BhIdOk(pkg)) continue;
                if (n >= 50) break;
                BhState st = BhState.Load(d.FullName);
                // A comma goes before every item except the first that is written.
                if (n++ > 0) sb.Append(',');
                sb.Append("{\"pkg\":").Append(BhQ(pkg))
                  .Append(",\"at\":").Append(BhQ(d.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)))
                  .Append(",\"package\":").Append(File.Exists(Path.Combine(d.FullName, "package.zip")) ? "true" : "false")
                  .Append(",\"report\":").Append(File.Exists(Path.Combine(d.FullName, "report.json")) ? "true" : "false")
                  .Append(",\"state\":").Append(st.Exists ? st.SummaryJson() : "null").Append('}');
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }
    }
}
