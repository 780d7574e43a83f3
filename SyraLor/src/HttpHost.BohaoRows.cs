/*
 * Imports a Bohao export into the host. It fills blank customer contact fields, grants loyalty
 * points, creates or updates products with their images, attaches extra barcodes and builds a
 * member-price promotion sheet. All methods share one BhState: Prod, Cust, Cat and Sup map Bohao
 * ids to local values, and it also holds counters, a skip log and the Steps already finished. It
 * is saved after each batch, so a rerun resumes instead of repeating work. BhProducts must run
 * before BhCodes and BhPromos, which only act on the "id|new" or "id|updated" entries it writes
 * into st.Prod. Product rows are hand-built JSON sent through BhIngest in batches of BhBatch, then
 * checked one by one against the product index under _prodIdxLock.
 */
using System;

using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ComponentModel;
namespace SyraLor
{
    public sealed partial class HttpHost
    {

        /// <summary>
        /// Returns null when no field changed, otherwise the rewritten row with a new updatedAt. A
        /// field is filled only when the row's value is blank and Bohao has a non-empty value, so
        /// existing data is never overwritten.
        /// </summary>
        static string BhFillCustomer(string old, Dictionary<string, object> c, string now, bool whType, out bool whFilled)
        {
            // server 有=server，空=博浩补
            whFilled = false;
            // Pairs of (row key, Bohao key); for example Bohao "cp" fills the row's "postalCode".
            string[,] fm = { { "address", "address" }, { "postalCode", "cp" }, { "city", "city" },
                             { "province", "province" }, { "phone", "phone" }, { "email", "email" } };
            string row = old;
            bool filled = false;
            for (int i = 0; i < fm.GetLength(0); i++)
            {
                string k = fm[i, 0];
                // A missing key and a whitespace-only value both count as empty.
                string have = (ShopTicketSync.JsonStr(row, k) ?? "").Trim();
                string val = BhS(c, fm[i, 1]);
                if (have.Length > 0 || val.Length == 0) continue;
                // Each fill reparses and rewrites the whole row, so later fields see the earlier
                // ones.
                row = BhSetJsonStr(row, k, val);
                filled = true;
            }
            if (whType)
            {
                // 在 blob 里补齐批发客户字段
                var obj = MiniJson.Parse(row) as Dictionary<string, object>;
                if (obj != null)
                {
                    bool dirty = false;
                    string ct = BhCtype(c);
                    // ctype is written only when the blob lacks it, holds a non-string, or holds a
                    // blank string.
                    if (ct.Length > 0 && (!obj.TryGetValue("ctype", out var cur) || !(cur is string s) || s.Trim().Length == 0))
                    { obj["ctype"] = ct; dirty = true; }
                    object re = MiniJson.Get(c, "re");
                    // re is copied only when Bohao's value is a bool and the blob has no bool
                    // there yet.
                    if (re is bool && (!obj.TryGetValue("re", out cur) || !(cur is bool))) { obj["re"] = (bool)re; dirty = true; }
                    double disc = BhD(c, "discount");
                    // Discount is capped at 100 (120 becomes 100) and only set when whDisc is
                    // missing or null.
                    if (disc > 0 && (!obj.TryGetValue("whDisc", out cur) || cur == null))
                    { obj["whDisc"] = Math.Min(100, disc); dirty = true; }
                    // whFilled tells apart changes made to the wholesale fields; the blob is
                    // re-serialized through BhJson.
                    if (dirty) { row = BhJson(obj); filled = true; whFilled = true; }
                }
            }
            if (!filled) return null;
            return BhSetJsonStr(row, "updatedAt", now);
        }

        /// <summary>解析整行，设 key=val 后按字段顺序重写整行；解析不了就原样返回。</summary>
        static string BhSetJsonStr(string row, string key, string val)
        {
            var o = MiniJson.Parse(row) as Dictionary<string, object>;
            if (o == null) return row;
            // Sets or replaces the key, then serializes every entry again, so nested values pass
            // through BhJson.
            o[key] = val;
            var sb = new StringBuilder("{");
            int i = 0;
            foreach (var kv in o)
            {
                if (i++ > 0) sb.Append(',');
                sb.Append(BhQ(kv.Key)).Append(':').Append(BhJson(kv.Value));
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Serializes parsed values back to JSON text: strings, bools, doubles (through BhN), lists
        /// and string-keyed dictionaries, recursively. Any other type, a boxed int included, is
        /// written as null.
        /// </summary>
        static string BhJson(object v)
        {
            if (v == null) return "null";
            if (v is string s) return BhQ(s);
            if (v is bool b) return b ? "true" : "false";
            if (v is double d) return BhN(d);
            if (v is List<object> l)
            {
                var parts = new List<string>();
                foreach (var x in l) parts.Add(BhJson(x));
                return "[" + string.Join(",", parts.ToArray()) + "]";
            }
            if (v is Dictionary<string, object> dd)
            {
                var parts = new List<string>();
                foreach (var kv in dd) parts.Add(BhQ(kv.Key) + ":" + BhJson(kv.Value));
                return "{" + string.Join(",", parts.ToArray()) + "}";
            }
            return "null";
        }

        /// <summary>
        /// Grants imported loyalty points through LoyAdjust for customers already mapped in
        /// st.Cust. The uid comes only from the package id and the customer's bid, so the same
        /// package and customer always give the same uid. Each result is counted as "pts.ok" or
        /// logged as a skip.
        /// </summary>
        void BhPoints(List<Dictionary<string, object>> custs, BhState st, BhOpts o, string pkg)
        {
            foreach (var c in custs)
            {
                // Math.Round uses banker's rounding: 12.5 becomes 12 and 13.5 becomes 14. Zero or
                // negative results are skipped.
                int pt = (int)Math.Round(BhD(c, "points"));
                if (pt <= 0) continue;
                // Customers that were never imported have no st.Cust entry and get no points.
                string cur; if (!st.Cust.TryGetValue(BhS(c, "bid"), out cur)) continue;
                // st.Cust values look like "cid|..."; the cid is inserted unquoted into the
                // request JSON.
                string cid = cur.Split('|')[0];
                var sb = new StringBuilder();
                foreach (char ch in BhS(c, "bid"))
                    if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')) sb.Append(ch);
                // Only ASCII letters and digits of the bid are kept, for example "C-001/a" gives
                // "C001a". The uid is cut to 64 characters.
                string uid = "bhp-" + pkg + "-" + sb; if (uid.Length > 64) uid = uid.Substring(0, 64);
                var r = LoyAdjust("{\"cid\":" + cid + ",\"pts\":" + pt + ",\"uid\":" + BhQ(uid) + ",\"reason\":" + BhQ("博浩导入 / Importado de Bohao") + ",\"user\":" + BhQ(o.Owner) + ",\"pass\":" + BhQ(o.Pass) + "}");
                string json = r != null && r.Body != null ? Encoding.UTF8.GetString(r.Body) : "";
                // Success is detected only by the substring "ok":true in the body. A null response
                // or any other body is logged with the name, points and body.
                if (json.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) st.Add("pts." + "ok");
                else st.Skip("cust", "points", BhS(c, "name") + " " + pt + " " + json);
            }
        }

        /// <summary>
        /// 商店还没有任何商品时 shop.json 不存在：写一份极小的合法 shop.json，
        /// 然后失效商品索引并重建。
        /// </summary>
        void EnsureEmptyShopFileForImport()
        {
            // 写极小的合法 shop.json：products 空、deletedProducts 空、demoCleared false、nextId 1。
            lock (_shopWriteLock)
            {
                string shopFile = ShopFile();
                // An existing shop.json is left alone, and the return also skips the index
                // invalidation below.
                if (File.Exists(shopFile)) return;
                byte[] json = new UTF8Encoding(false).GetBytes("{\"schemaVersion\":8,\"products\":[],\"deletedProducts\":[],\"demoCleared\":false,\"nextId\":1}");
                // The file is written and _shopSplitTried is reset while _shopWriteLock is held,
                // so no other shop write interleaves.
                WriteAtomic(shopFile, json);
                Interlocked.Exchange(ref _shopSplitTried, 0);
                try { BootLog.Mark("[bohao] empty shop: wrote empty shop.json before import"); } catch { }
            }
            // Runs after the lock is released: the index is invalidated and then rebuilt, and
            // rebuild errors are swallowed.
            InvalidateProdIndexAfterShopFile();
            try { EnsureProductIndex(); } catch { }
        }

        /// <summary>空店备份：不含 shop.json，把店铺模块、账号、verifactu 文件、商品图片和设备号打进 zip。</summary>
        void BuildEmptyShopZip(string dest)
        {
            const System.IO.Compression.CompressionLevel level = System.IO.Compression.CompressionLevel.Fastest;
            // A GUID-named scratch folder keeps concurrent exports apart; the finally block
            // deletes it.
            string scratch = Path.Combine(Path.GetTempPath(), "torrelor-exp0-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            // The zip is built as dest + ".part", so a failure never leaves a half-written file at
            // dest. The catch deletes the part file and rethrows.
            string tmpDest = dest + ".part";
            try
            {
                string store = Path.Combine(scratch, "store");
                Directory.CreateDirectory(store);
                // CodeSaveNow runs before the store modules are copied; its errors are ignored.
                try { CodeSaveNow(); } catch { }
                CopyStoreModules(store);
                string usersSrc = null;
                try
                {
                    string f = UsersFile();
                    // users.json is packed only when it is longer than 2 bytes, so a 2-byte "[]"
                    // or "{}" is left out. A failed copy also leaves it out.
                    if (File.Exists(f) && new FileInfo(f).Length > 2) { usersSrc = Path.Combine(scratch, "users.json"); CopySharedRetry(f, usersSrc); }
                }
                catch { usersSrc = null; }
                string vfSrc = Path.Combine(scratch, "verifactu");
                CopyVerifactuFiles(vfSrc);
                // ZipArchiveMode.Create opens the file with CreateNew, which fails if a leftover
                // part file exists.
                if (File.Exists(tmpDest)) File.Delete(tmpDest);
                using (var za = ZipFile.Open(tmpDest, ZipArchiveMode.Create))
                {
                    // A marker entry explains, in three languages, that the backup has no
                    // shop.json, and stamps the local time.
                    var e = za.CreateEntry("empty-shop.txt", level);
                    using (var s = e.Open())
                    {
                        byte[] b = new UTF8Encoding(false).GetBytes(
                            "空店备份：备份时这家店还没有商品（没有 shop.json），单子、发票、账号、设置照常打包。\r\n" +
                            "Copia de tienda vacía: aún no había productos (sin shop.json); tickets, facturas, usuarios y ajustes incluidos.\r\n" +
                            "Còpia de botiga buida: encara no hi havia productes (sense shop.json); tiquets, factures, usuaris i ajustos inclosos.\r\n" +
                            System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n");
                        s.Write(b, 0, b.Length);
                    }
                    AddCopiedStoreToZip(za, store, level);
                    if (usersSrc != null) za.CreateEntryFromFile(usersSrc, "users.json", level);
                    // Only top-level files of the verifactu copy are packed, under "verifactu/".
                    if (Directory.Exists(vfSrc)) foreach (string f in Directory.GetFiles(vfSrc)) za.CreateEntryFromFile(f, "verifactu/" + Path.GetFileName(f), level);
                    AddJpegDirToZip(za, ProductImages.Dir(_dataDir), "images");
                    AddDeviceIdToZip(za, DeviceId(), level);
                }
                // An existing dest is swapped in with File.Replace. If that fails, the part is
                // copied over dest and then deleted. A new dest is simply moved into place.
                if (File.Exists(dest)) { try { File.Replace(tmpDest, dest, null); } catch { File.Copy(tmpDest, dest, true); try { File.Delete(tmpDest); } catch { } } } else File.Move(tmpDest, dest);
                try { BootLog.Mark("[bohao] empty-shop backup (no shop.json) " + Path.GetFileName(dest)); } catch { }
            }
            catch { try { if (File.Exists(tmpDest)) File.Delete(tmpDest); } catch { } throw; }
            finally { try { Directory.Delete(scratch, true); } catch { } }
        }

        /// <summary>
        /// With a wholesale license and a positive wholesale price that price is used; otherwise
        /// retail. For example wh true, wholesale 0 and price 2.5 gives 2.5.
        /// </summary>
        static double BhSellPrice(Dictionary<string, object> p, bool wh)
        {
            double w = BhD(p, "wholesale");
            return wh && w > 0 ? w : BhD(p, "price");
        }

        /// <summary>
        /// Creates or updates products in order. Bids already in st.Prod are skipped, which lets a
        /// rerun resume. Other skip rules apply in this order: blocked, missing barcode or name,
        /// duplicate barcode in this run, then barcode held elsewhere. Rows are flushed every
        /// BhBatch rows, and progress is reported as step 5.
        /// </summary>
        void BhProducts(BhPkg pk, List<Dictionary<string, object>> prods, BhState st, BhOpts o, BhJob job)
        {
            bool wh = HostLicense.IsWholesale(_dataDir);
            // nowIso is UTC with a Z suffix for updatedAt and stockUpdatedAt. nowLocal is only the
            // fallback for createdAt.
            string nowIso = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), nowLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Case-insensitive, so "ABC" and "abc" in one export count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<string>(); var meta = new List<object[]>();
            int done = 0; BhProgress(job, 5, "products", 0, prods.Count);
            foreach (var p in prods)
            {
                done++;
                string bid = BhS(p, "bid"), bc = BhS(p, "barcode"), name = BhS(p, "name");
                if (st.Prod.ContainsKey(bid)) continue;
                // Skipped products still get a "0|..." entry, so a rerun does not reconsider them
                // and later steps ignore them.
                if (BhB(p, "blocked") && !o.Blocked) { st.Prod[bid] = "0|blocked"; st.Skip("prod", "blocked", bid + " " + bc + " " + name); continue; }
                if (bc.Length == 0 || name.Length == 0) { st.Prod[bid] = "0|skip"; st.Skip("prod", "noname", bid + " " + bc); continue; }
                if (!seen.Add(bc)) { st.Prod[bid] = "0|skip"; st.Skip("prod", "dup", bid + " " + bc + " " + name); continue; }
                ProdLite ex; bool self;
                // When a holder is found but self is false, the code is held in a way this product
                // cannot reuse, and it is skipped as "shortcode".
                lock (_prodIdxLock) ex = CodeHolderLocked(bc, out self);
                if (ex != null && ex.Gone) ex = null;    // 已撤墓碑：让路
                if (ex != null && !self) { st.Prod[bid] = "0|skip"; st.Skip("prod", "shortcode", bid + " " + bc + " " + name + " ↔ " + ex.Name); continue; }
                if (ex != null)
                {
                    // Without Update or PriceOnly an existing product is only linked as
                    // "|existing"; no row is sent.
                    if (!o.Update && !o.PriceOnly) { st.Prod[bid] = ex.Id + "|existing"; st.Add("prod." + "existing"); continue; }
                    // PriceOnly takes precedence over Update.
                    rows.Add(o.PriceOnly ? BhPriceRow(p, ex, nowIso, wh) : BhUpdateRow(p, ex, st, nowIso, wh));
                    // meta layout is [bid, barcode, id, image key, action], one entry per row at
                    // the same index. Updates carry no image key, so only new products get images.
                    meta.Add(new object[] { bid, ex.Barcode, ex.Id, "", "updated" });
                }
                else
                {
                    // The id is allocated before ingest so BhFlushProducts can name the image file
                    // after it.
                    int id = BhTakeId();
                    rows.Add(BhNewRow(p, id, pk.PkgId, st, nowIso, nowLocal, wh));
                    if (wh && BhD(p, "wholesale") > 0) st.Add("price.wh");
                    else if (wh) st.Add("price.retailFallback");
                    meta.Add(new object[] { bid, bc, id, o.Img ? BhS(p, "img") : "", "new" });
                }
                // BhFlushProducts clears both lists, so the next batch starts empty.
                if (rows.Count >= BhBatch) { BhFlushProducts(pk, rows, meta, st); BhProgress(job, 5, "products", done, prods.Count); }
            }
            if (rows.Count > 0) BhFlushProducts(pk, rows, meta, st);
            BhProgress(job, 5, "products", prods.Count, prods.Count);
            st.Save();
        }

        /// <summary>
        /// Builds the full JSON for a new product. pkg must be at least 8 characters long for the
        /// uid prefix. Stock goes entirely to the shop, with warehouse stock set to 0.
        /// </summary>
        string BhNewRow(Dictionary<string, object> p, int id, string pkg, BhState st, string nowIso, string nowLocal, bool wh)
        {
            string long_ = BhS(p, "bid");
            var sb = new StringBuilder(); foreach (char c in long_) if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) sb.Append(c);
            double stock = BhD(p, "stock");
            // Negative stock becomes 0 and is counted. Stock above BhStockMax is logged and also
            // set to 0.
            if (stock < 0) { stock = 0; st.Add("stock.neg"); }
            else if (stock > BhStockMax) { st.Skip("stock", "big", long_ + " " + BhS(p, "barcode") + " " + BhS(p, "name") + " · " + BhN(stock)); stock = 0; }
            // An unmapped or empty category falls back to the literal "未分配"; an unmapped supplier
            // becomes "".
            string cat; if (!st.Cat.TryGetValue(BhS(p, "cat"), out cat) || cat.Length == 0) cat = "未分配";
            string sup; if (!st.Sup.TryGetValue(BhS(p, "supplier"), out sup)) sup = "";
            string name = BhS(p, "name");
            var sb2 = new StringBuilder("{\"importUpsert\":true");
            // Discount is 0 when noDiscount is set, otherwise clamped to 0..100: 150 becomes 100
            // and -5 becomes 0.
            sb2.Append(",\"id\":").Append(id)
                .Append(",\"uid\":").Append(BhQ("p-bh-" + pkg.Substring(0, 8) + "-" + sb + "-" + id))
                .Append(",\"name\":").Append(BhQ(name)).Append(",\"nameEs\":").Append(BhQ(name)).Append(",\"nameZh\":").Append(BhQ(BhS(p, "nameZh")))
                .Append(",\"barcode\":").Append(BhQ(BhS(p, "barcode")))
                .Append(",\"price\":").Append(BhN(BhSellPrice(p, wh))).Append(",\"cost\":").Append(BhN(BhD(p, "cost")))
                .Append(",\"stock\":").Append(BhN(stock)).Append(",\"stockShop\":").Append(BhN(stock)).Append(",\"stockWarehouse\":0")
                .Append(",\"stockUpdatedAt\":").Append(BhQ(nowIso))
                .Append(",\"category\":").Append(BhQ(cat)).Append(",\"subcategory\":\"\",\"supplier\":").Append(BhQ(sup))
                .Append(",\"scanQty\":1").Append(",\"discount\":").Append(BhB(p, "noDiscount") ? "0" : BhN(Math.Max(0, Math.Min(100, BhD(p, "discount")))));
            if (BhB(p, "noDiscount")) sb2.Append(",\"noDiscount\":true");
            if (BhS(p, "bin").Length > 0) sb2.Append(",\"shopBin\":").Append(BhQ(BhS(p, "bin")));
            if (BhD(p, "min") > 0) sb2.Append(",\"minStock\":").Append(BhN(BhD(p, "min")));
            if (BhD(p, "max") > 0) sb2.Append(",\"maxStock\":").Append(BhN(BhD(p, "max")));
            int pack = (int)Math.Round(BhD(p, "pack"));
            // Pack is rounded first, so 1.4 becomes 1 and is not written; only packs above 1 are
            // stored.
            if (pack > 1) sb2.Append(",\"packQty\":").Append(pack);
            string created = BhS(p, "createdAt");
            // A createdAt shorter than 10 characters is replaced by the local import time.
            sb2.Append(",\"createdAt\":").Append(BhQ(created.Length >= 10 ? created : nowLocal))
                .Append(",\"updatedAt\":").Append(BhQ(nowIso));
            // The row must end with '}', because BhFlushProducts splices the image field in before
            // it.
            sb2.Append(",\"priceHand\":true,\"noPal\":true}");
            return sb2.ToString();
        }

        /// <summary>
        /// Keeps the existing id, uid and barcode, so the ingest updates that product. Category and
        /// supplier fall back to the current values when unmapped. Stock is not sent. nameZh, bin,
        /// min, max and pack are only sent when present or positive.
        /// </summary>
        string BhUpdateRow(Dictionary<string, object> p, ProdLite h, BhState st, string nowIso, bool wh)
        {
            string cat; if (!st.Cat.TryGetValue(BhS(p, "cat"), out cat) || cat.Length == 0) cat = h.Category;
            string sup; if (!st.Sup.TryGetValue(BhS(p, "supplier"), out sup)) sup = h.Supplier;
            var sb = new StringBuilder("{\"importUpsert\":true");
            sb.Append(",\"id\":").Append(h.Id)
                .Append(",\"uid\":").Append(BhQ(h.Uid)).Append(",\"barcode\":").Append(BhQ(h.Barcode))
                .Append(",\"name\":").Append(BhQ(BhS(p, "name"))).Append(",\"nameEs\":").Append(BhQ(BhS(p, "name")))
                .Append(",\"price\":").Append(BhN(BhSellPrice(p, wh))).Append(",\"cost\":").Append(BhN(BhD(p, "cost")))
                .Append(",\"category\":").Append(BhQ(cat)).Append(",\"supplier\":").Append(BhQ(sup));
            if (BhS(p, "nameZh").Length > 0) sb.Append(",\"nameZh\":").Append(BhQ(BhS(p, "nameZh")));
            if (BhS(p, "bin").Length > 0) sb.Append(",\"shopBin\":").Append(BhQ(BhS(p, "bin")));
            if (BhD(p, "min") > 0) sb.Append(",\"minStock\":").Append(BhN(BhD(p, "min")));
            if (BhD(p, "max") > 0) sb.Append(",\"maxStock\":").Append(BhN(BhD(p, "max")));
            int pack = (int)Math.Round(BhD(p, "pack"));
            if (pack > 1) sb.Append(",\"packQty\":").Append(pack);
            sb.Append(",\"updatedAt\":").Append(BhQ(nowIso));
            sb.Append(",\"priceHand\":true,\"noPal\":true}");
            return sb.ToString();
        }

        string BhPriceRow(Dictionary<string, object> p, ProdLite h, string nowIso, bool wh)
        {
            // 只动价格字段，库存/分类/供应商/条码一律不碰
            var sb = new StringBuilder("{\"importUpsert\":true");
            // id, uid and barcode come from the index entry, which identifies the product being
            // repriced.
            sb.Append(",\"id\":").Append(h.Id)
                .Append(",\"uid\":").Append(BhQ(h.Uid)).Append(",\"barcode\":").Append(BhQ(h.Barcode))
                .Append(",\"price\":").Append(BhN(BhSellPrice(p, wh))).Append(",\"cost\":").Append(BhN(BhD(p, "cost")))
                .Append(",\"updatedAt\":").Append(BhQ(nowIso));
            sb.Append(",\"priceHand\":true,\"noPal\":true}");
            return sb.ToString();
        }

        /// <summary>
        /// Attaches images for the batch, sends all rows in one ingest call, then records each
        /// row's real outcome from the index. rows[i] and meta[i] must describe the same product.
        /// </summary>
        void BhFlushProducts(BhPkg pk, List<string> rows, List<object[]> meta, BhState st)
        {
            // 图片同轮一起进，存不下就跳过；id 已定好才知道图往哪写
            var imgs = new List<string>();
            foreach (var m in meta) if ((string)m[3] != "") imgs.Add((string)m[3]);
            if (imgs.Count > 0)
            {
                // All image keys of the batch are fetched in one call; keys missing from the
                // result are skipped silently.
                var dict = pk.Images(imgs);
                for (int i = 0; i < meta.Count; i++)
                {
                    if ((string)meta[i][3] == "") continue;
                    byte[] b;
                    if (!dict.TryGetValue((string)meta[i][3], out b)) continue;
                    // The image is saved under the pre-allocated id; an empty return means the
                    // save failed.
                    string w = ProductImages.SaveJpeg(_dataDir, ((int)meta[i][2]).ToString(CultureInfo.InvariantCulture), b);
                    if (w.Length == 0) { st.Skip("img", "bad", (string)meta[i][0]); continue; }
                    // Drops the row's final '}' and appends the image field with a new closing
                    // brace.
                    rows[i] = rows[i].Substring(0, rows[i].Length - 1) + ",\"image\":" + BhQ(w) + "}";
                    st.Add("img");
                }
            }
            var r = BhIngest("{\"importUpsert\":true,\"products\":[" + string.Join(",", rows.ToArray()) + "]}");
            // 落库结果以索引为准：逐条回查，没找到的记 notsaved
            string bodyTxt = r != null && r.Body != null ? Encoding.UTF8.GetString(r.Body) : "";
            // A non-200 reply is logged with at most 300 characters, but each row is still
            // checked, since some may have landed.
            if (r == null || r.Code != 200) st.Skip("prod", "ingest", bodyTxt.Length > 300 ? bodyTxt.Substring(0, 300) : bodyTxt);
            for (int i = 0; i < meta.Count; i++)
            {
                string bid = (string)meta[i][0], bc = (string)meta[i][1], act = (string)meta[i][4];
                int id = (int)meta[i][2];
                ProdLite land;
                // Looked up by barcode and id, under the same lock used when building the batch.
                lock (_prodIdxLock) land = FindProdLiteLocked(bc, id.ToString(CultureInfo.InvariantCulture));
                if (land == null || land.Gone) { st.Prod[bid] = "0|skip"; st.Skip("prod", "notsaved", bid + " " + bc); continue; }
                // A new row that landed under a different id is recorded as that product and
                // counted as existing.
                if (act == "new" && land.Id != id) { st.Prod[bid] = land.Id + "|existing"; st.Add("prod."+"existing"); continue; }
                st.Prod[bid] = land.Id + "|" + act;
                st.Add(act=="new"?"prod.new":"prod."+"updated");
            }
            rows.Clear(); meta.Clear();
            st.Save();
        }

        /// <summary>
        /// Adds extra barcodes to products created in this import, sending only the codes that are
        /// free. The "codes" step marker makes it run once per state.
        /// </summary>
        void BhCodes(List<Dictionary<string, object>> prods, BhState st, BhJob job)
        {
            if (st.Steps.Contains("codes")) return;
            var rows = new List<string>();
            int done = 0, added = 0;
            BhProgress(job, 6, "codes", 0, prods.Count);
            foreach (var p in prods)
            {
                done++;
                var codes = BhL(p, "codes");
                if (codes.Count == 0) continue;
                // Only "|new" products get extra codes; updated and existing ones keep theirs.
                string pp; if (!st.Prod.TryGetValue(BhS(p, "bid"), out pp) || !pp.EndsWith("|new")) continue;
                int id = int.Parse(pp.Split('|')[0], CultureInfo.InvariantCulture);
                // 只加主码以外、没被别的商品占用的码
                var add = new List<string>();
                ProdLite h;
                lock (_prodIdxLock)
                {
                    h = FindProdLiteLocked(BhS(p, "barcode"), id.ToString(CultureInfo.InvariantCulture));
                    if (h == null || h.Gone || h.Id != id) continue;    // 刚建的行在索引里找不到自己，说明没落库，别硬加码
                    foreach (string code in codes)
                    {
                        // The primary barcode is dropped case-insensitively; repeats within the
                        // list are dropped by exact match.
                        if (string.Equals(code, h.Barcode, StringComparison.OrdinalIgnoreCase)) continue;
                        if (add.Contains(code)) continue;
                        ProdLite g; bool self;
                        g = CodeHolderLocked(code, out self);
                        // A code held by another live product is logged as taken. One held by this
                        // product or by a removed product is still sent.
                        if (g != null && !g.Gone && g.Id != id) { st.Skip("code", "taken", code + " " + BhS(p, "name") + " ↔ " + g.Name); continue; }
                        add.Add(code);
                    }
                }
                if (add.Count == 0) continue;    // 没有要加的码：不发包
                var codesJ = new List<string>();
                foreach (string code in add) codesJ.Add(BhQ(code));
                rows.Add("{\"importUpsert\":true,\"id\":" + id + ",\"uid\":" + BhQ(h.Uid) + ",\"barcode\":" + BhQ(h.Barcode)
                    + ",\"codes\":[" + string.Join(",", codesJ.ToArray()) + "]}");
                added += add.Count;
                // Progress for this step is reported as step 6.
                if (rows.Count >= BhBatch) { BhFlushCodes(rows, st); BhProgress(job, 6, "codes", done, prods.Count); }
            }
            if (rows.Count > 0) BhFlushCodes(rows, st);
            st.Add("code.ok", added);    // 记发出的码数，跳过/撞车的另记
            // The step is marked only after every batch is flushed, so an interrupted run repeats
            // it.
            st.Steps.Add("codes");
            st.Save();
        }

        /// <summary>
        /// Sends one batch of code rows and counts conflicts reported in the reply. Each occurrence
        /// of "field":"codes" counts once: 3 occurrences add 3 to code.conflict and take 3 from
        /// code.ok.
        /// </summary>
        void BhFlushCodes(List<string> rows, BhState st)
        {
            var r = BhIngest("{\"importUpsert\":true,\"products\":[" + string.Join(",", rows.ToArray()) + "]}");
            string json = r != null && r.Body != null ? Encoding.UTF8.GetString(r.Body) : "";
            if (r == null || r.Code != 200) st.Skip("code", "ingest", json.Length > 300 ? json.Substring(0, 300) : json);
            else if (json.IndexOf("\"conflicts\":[{", StringComparison.Ordinal) >= 0)
            {
                int n = 0, at = 0;
                while ((at = json.IndexOf("\"field\":\"codes\"", at, StringComparison.Ordinal)) >= 0) { n++; at++; }
                if (n > 0)
                {
                    st.Add("code.conflict", n);
                    st.Add("code.ok", -n);    // 冲突的码从 code.ok 里扣回来
                    st.Skip("code", "conflict", n + " (" + (json.Length > 200 ? json.Substring(0, 200) : json) + ")");
                }
            }
            rows.Clear();
            st.Save();
        }

        /// <summary>
        /// Builds one member-price promotion sheet from new or updated products, using each barcode
        /// once. Member prices not below the sell price are counted in promo.memberHigh. Offer
        /// prices below the sell price are only counted in promo.offerSkip.
        /// </summary>
        void BhPromos(List<Dictionary<string, object>> prods, BhState st)
        {
            bool wh = HostLicense.IsWholesale(_dataDir);
            var codes = new List<string>();
            var codesOff = new List<string>();
            var mems = new List<double>();
            var offers = new List<double>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int memHi = 0, offSkip = 0;
            foreach (var p in prods)
            {
                string pp; if (!st.Prod.TryGetValue(BhS(p, "bid"), out pp)) continue;
                if (!pp.EndsWith("|new") && !pp.EndsWith("|updated")) continue;
                string bc = BhS(p, "barcode"); if (bc.Length == 0 || !seen.Add(bc)) continue;
                double price = BhSellPrice(p, wh), mem = BhD(p, "member"), off = BhD(p, "offer");
                if (mem > 0)
                {
                    // The 0.0001 margin ignores float noise. For example price 2.00 and member
                    // 1.80 adds 1.8, while member 2.00 counts as memberHigh.
                    if (mem < price - 0.0001) { codes.Add(bc); mems.Add(Math.Round(mem, 2)); }
                    else memHi++;
                }
                if (off > 0 && off < price - 0.0001) offSkip++;
            }
            st.Add("promo.memberHigh", memHi);
            st.Add("promo.offerSkip", offSkip);
            // Nothing to add means no sheet is read or written.
            if (codes.Count == 0 && codesOff.Count == 0) return;
            lock (PromoSheetLock)
            {
                bool created, readErr;
                List<PromoSheet> sheets;
                ReadPromoSheets(out created, out readErr, out sheets);
                if (readErr || sheets == null) { st.Skip("promo", "read", ""); return; }
                int need = (codes.Count > 0 ? 1 : 0) + (codesOff.Count > 0 ? 1 : 0);
                // The total is limited to 40 sheets; when adding would exceed it, nothing is
                // added.
                if (sheets.Count + need > 40) { st.Skip("promo", "many", sheets.Count.ToString(CultureInfo.InvariantCulture)); return; }
                // The sheet runs from today's local date to the same day one year later.
                string kd = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string kd2 = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (codes.Count > 0) sheets.Add(BhPromoSheet(codes, mems, kd, kd2, true));
                if (codesOff.Count > 0) sheets.Add(BhPromoSheet(codesOff, offers, kd, kd2, false));
                WritePromoSheets(sheets);
            }
            try { EnsureProductIndex(); } catch { }    // 促销改了价，刷新商品索引
            st.Add("promo.member", codes.Count);
            st.Add("promo.offer", codesOff.Count);
        }
    }
}
