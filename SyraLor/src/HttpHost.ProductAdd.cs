/*
 * Adds products and changes single-product discounts for the HTTP host, lists discounted products,
 * and provides helpers for promo-price sheets. Both write handlers follow one path. They parse the
 * JSON body, check that the shop file exists, and build or patch the product row under
 * _shopWriteLock. They then pass that row to PatchProdLites and, under _liveLock, to the live
 * product set. Finally they notify live ingest and, unless HubKind() is "slave", push the same
 * payload to peers on a thread-pool thread. _prodDiscount, guarded by _prodIdxLock, lists rows
 * with a positive discount and no noDiscount flag; it is rebuilt wholesale or adjusted row by row,
 * and the listing endpoint reads it. Each promo Resolve helper merges a posted field with the
 * value already on disk and keeps the disk value when the posted one is missing or invalid.
 */
using System;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Drawing;
using System.Reflection.Emit;
using System.Security;
using System.Security.Principal;
using System.Xml.XPath;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Windows.Forms.VisualStyles;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Creates a product from the posted JSON and returns its API JSON. If the barcode already
        /// exists, it returns the existing product with status 200 and adds no second row. Failures
        /// come back as {ok:false,error:...}: 400 for a missing barcode or name, 404 when the shop
        /// file is absent, and 500 when the index is not ready or the new row cannot be read back.
        /// </summary>
        private HttpRes HandleProductAdd(HttpReq req)
        {
            string bodyJ = BodyText(req != null ? req.Body : null);
            string barcode = PrinterBridge.JsonStr(bodyJ, "barcode");
            // The barcode falls back to a ?barcode= query value only when the body has none; the
            // next line treats a null result as empty before trimming.
            if (barcode.Length == 0) barcode = QueryVal(req != null ? req.Path : "", "barcode");
            barcode = (barcode ?? "").Trim();
            string name = PrinterBridge.JsonStr(bodyJ, "name").Trim();
            // Barcode is checked before name, so a request missing both reports "barcode".
            if (barcode.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"barcode\"}");
            if (name.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"name\"}");

            // Each numeric field defaults to the text "0" when StocktakeNum yields nothing,
            // because these values are later pasted into the row JSON without quotes.
            string price = StocktakeNum(bodyJ, "price");
            if (price.Length == 0) price = "0";
            string cost = StocktakeNum(bodyJ, "cost");
            if (cost.Length == 0) cost = "0";
            // 已有总部价/成本时优先沿用总部
            try
            {
                // A non-null headquarters price or cost text replaces the posted value. If either
                // lookup throws, the posted or default values stay.
                string hqP = CsHqPriceText(barcode);
                if (null != hqP) price = hqP;
                string hqC = CsHqCostText(barcode);
                if (null != hqC) cost = hqC;
            }catch{}
            string shortCode = PrinterBridge.JsonStr(bodyJ, "shortCode").Trim();
            string supplier = PrinterBridge.JsonStr(bodyJ, "supplier").Trim();
            // Supplier tokens that IsUnassignedSupplierToken accepts are stored as an empty
            // supplier.
            if (IsUnassignedSupplierToken(supplier)) supplier = "";
            // noDiscount is read first as a bare JSON value and then as a string, so true, "true",
            // 1 and "1" all switch it on; anything else leaves it off.
            string noDiscStr = ShopTicketSync.JsonBare(bodyJ, "noDiscount");
            if (noDiscStr.Length == 0) noDiscStr = PrinterBridge.JsonStr(bodyJ, "noDiscount");
            bool noDiscount = (noDiscStr == "true" || noDiscStr == "1");
            string discount = StocktakeNum(bodyJ, "discount");
            // A noDiscount product is always saved with discount 0, whatever was posted.
            if (discount.Length == 0 || noDiscount) discount = "0";
            string stock = StocktakeNum(bodyJ, "stock");
            if (stock.Length == 0) stock = "0";
            string shopBin = PrinterBridge.JsonStr(bodyJ, "shopBin").Trim();
            string lowStock = StocktakeNum(bodyJ, "minStock");
            if (lowStock.Length == 0) lowStock = "0";
            // 上限仅在请求带 maxStock 字段时写入
            string maxStock = "";
            // maxStock stays empty unless the field is present, and the row gets a maxStock key
            // only when this leaves it non-empty.
            if (JsonHasField(bodyJ, "maxStock")) maxStock = StocktakeNum(bodyJ, "maxStock");
            string category = PrinterBridge.JsonStr(bodyJ, "category").Trim();
            // An empty category is stored as "未分配", the same label PromoInCat treats as
            // uncategorised.
            if (category.Length == 0) category = "未分配";
            string subcategory = PrinterBridge.JsonStr(bodyJ, "subcategory").Trim();

            string shopPath = ShopFile();
            if (!File.Exists(shopPath)) return Json(404, "{\"ok\":false,\"error\":\"no_shop\"}");

            // The first duplicate check runs before any lock and before the readiness test, so a
            // barcode found here is returned as success even when _prodIdxReady is false.
            EnsureProductIndex();
            ProdLite dup = FindProdLite(barcode, "");
            if (dup != null) return Json(200, ProdLiteApiJson(dup, true));
            if (!_prodIdxReady) return Json(500, "{\"ok\":false,\"error\":\"read\"}");

            string rowJ = "", liveInj = "", conflictJ = "";
            // The second duplicate check, id allocation, index patch and live-set update all run
            // under _shopWriteLock. An add of the same barcode that took the lock first has
            // already patched the index, so FindProdLite sees it here.
            lock (_shopWriteLock)
            {
                // 锁内再查一次（查→写竞态）
                ProdLite dupL = FindProdLite(barcode, "");
                if (dupL != null) return Json(200, ProdLiteApiJson(dupL, true));
                // AllowedShortCode returns null when the posted short code is taken. In that case
                // the reported owner goes into conflictJ and the product is saved with an empty
                // short code, so the add still succeeds. Otherwise the returned value replaces the
                // posted one.
                string sc = AllowedShortCode(shortCode, barcode, null, out ProdLite scOwner);
                if (sc == null)
                {
                    conflictJ = "{\"code\":" + JsonQuoteStr(shortCode) + ",\"ownerId\":" + scOwner.Id + ",\"ownerName\":" + JsonQuoteStr(scOwner.Name ?? "") + "}";
                    shortCode = "";
                }
                else shortCode = sc;
                // uid is "p-" followed by a 32-hex-digit GUID with no dashes; updatedAt is UTC
                // with millisecond precision and a trailing Z.
                int id = AllocNextProductId();
                string updated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                string uid = "p-" + Guid.NewGuid().ToString("N");
                // The row JSON is built by hand. Text fields go through JsonQuote, while price,
                // cost, stock, discount, minStock and maxStock are appended raw and must already
                // be numeric text. name fills both name and nameEs, the posted stock is copied to
                // stockShop, and stockWarehouse starts at 0.
                string outP = "{\"id\":" + id;
                outP += ",\"uid\":" + PrinterBridge.JsonQuote(uid);
                outP += ",\"name\":" + PrinterBridge.JsonQuote(name);
                outP += ",\"nameEs\":" + PrinterBridge.JsonQuote(name);
                outP += ",\"nameZh\":\"\"";
                outP += ",\"barcode\":" + PrinterBridge.JsonQuote(barcode);
                outP += ",\"shortCode\":" + PrinterBridge.JsonQuote(shortCode);
                outP += ",\"price\":" + price;
                outP += ",\"cost\":" + cost;
                outP += ",\"stock\":" + stock;
                outP += ",\"stockShop\":" + stock;
                outP += ",\"stockWarehouse\":0";
                outP += ",\"supplier\":" + PrinterBridge.JsonQuote(supplier);
                outP += ",\"category\":" + PrinterBridge.JsonQuote(category);
                outP += ",\"subcategory\":" + PrinterBridge.JsonQuote(subcategory);
                outP += ",\"image\":\"\"";
                outP += ",\"scanQty\":1";
                outP += ",\"discount\":" + discount;
                // The noDiscount key is written only when true; its absence means false.
                if (noDiscount) outP += ",\"noDiscount\":true";
                outP += ",\"shopBin\":" + PrinterBridge.JsonQuote(shopBin);
                outP += ",\"minStock\":" + lowStock;
                if (maxStock.Length > 0) outP += ",\"maxStock\":" + maxStock;
                outP += ",\"updatedAt\":" + PrinterBridge.JsonQuote(updated);
                outP += ",\"createdAt\":" + PrinterBridge.JsonQuote(NewProductCreatedAt());
                outP += "}";
                rowJ = outP;
                // 上链开启且有条码时投递价格（best-effort）
                try { if (_chainOn && barcode.Length > 0) ChainNotePrice(barcode, name, double.NaN, ParseNum(price), double.NaN); } catch { }

                // The one-element list goes to PatchProdLites and then, under _liveLock, to
                // AdoptLiveProductsLocked before SaveLiveTicketsLocked. A PatchProdLites failure
                // is ignored and is covered by the ParseProdLite fallback further down.
                var addIds0 = new List<string> { rowJ };
                try { PatchProdLites(addIds0, null, null); } catch { }
                bool addLk = false;
                try
                {
                    // Passing the ref flag to Monitor.Enter lets the finally block release
                    // _liveLock only if it was actually taken. Here _liveLock is always taken
                    // inside _shopWriteLock.
                    Monitor.Enter(_liveLock, ref addLk);
                    AdoptLiveProductsLocked(addIds0);
                    SaveLiveTicketsLocked();
                    liveInj = "{\"products\":[" + rowJ + "]}";
                }
                finally { if (addLk) Monitor.Exit(_liveLock); }
            }
            // Live merge, ingest notification and the peer push run after _shopWriteLock is
            // released. The push copies liveInj into a local and runs on the thread pool, so the
            // response does not wait for peers, and its exceptions are swallowed.
            try { ScheduleLiveMerge(true); } catch { }
            NotifyLiveIngest(liveInj);
            if (HubKind() != "slave")
            {
                var push = liveInj;
                ThreadPool.QueueUserWorkItem(_ => { try { PushIngestToPeers(push, ""); } catch { } });
            }
            // The response prefers the indexed row. If the index has no match, the row JSON built
            // above is parsed directly. A 500 write error is returned only if both fail.
            ProdLite p = FindProdLite(barcode, "");
            if (p == null) p = ParseProdLite(rowJ);
            if (p == null) return Json(500, "{\"ok\":false,\"error\":\"write\"}");
            string apiJ2 = ProdLiteApiJson(p, true);
            if (conflictJ.Length > 0)
            {
                // A short-code conflict is spliced in just before the final closing brace, e.g.
                // {...,"shortCodeConflict":{"code":"A1","ownerId":7,"ownerName":"X"}}.
                int cut = apiJ2.LastIndexOf('}');
                if (cut > 0) apiJ2 = apiJ2.Substring(0, cut) + ",\"shortCodeConflict\":" + conflictJ + "}";
            }
            return Json(200, apiJ2);
        }
        // POST /api/products/discount  body: {"barcode":"...","discount":0-100}
        // 改单品折扣 %，写盘 + 内存索引
        private HttpRes HandleProductDiscount(HttpReq req)
        {
            // Reads the barcode the same way as the add handler: body first, then the query
            // string, then trims.
            string bodyJ = BodyText(req != null ? req.Body : null);
            string barcode = PrinterBridge.JsonStr(bodyJ, "barcode");
            if (barcode.Length == 0) barcode = QueryVal(req != null ? req.Path : "", "barcode");
            barcode = (barcode ?? "").Trim();
            if (barcode.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"barcode\"}");
            string discount = StocktakeNum(bodyJ, "discount");
            if (discount.Length == 0) discount = "0";
            double dv = 0;
            // The discount is clamped into 0..100 before writing. For example, -5 becomes 0, 150
            // becomes 100, and text that fails to parse stays 0.
            double.TryParse(discount, NumberStyles.Any, CultureInfo.InvariantCulture, out dv);
            if (dv < 0) dv = 0;
            if (dv > 100) dv = 100;
            discount = NumInv(dv);
            string shopPath = ShopFile();
            if (!File.Exists(shopPath)) return Json(404, "{\"ok\":false,\"error\":\"no_shop\"}");
            EnsureProductIndex();
            string rowJ = "", liveInj = "";
            lock (_shopWriteLock)
            {
                // The first attempt is TryPatchDiscountSpan, whose non-empty result is taken as
                // the updated row JSON. A null result or an exception leaves rowJ empty and
                // triggers the full rewrite below.
                try { rowJ = TryPatchDiscountSpan(shopPath, barcode, discount) ?? ""; }
                catch { rowJ = ""; }
                if (rowJ.Length > 0) liveInj = "{\"products\":[" + rowJ + "]}";
            }
            if (rowJ.Length == 0)
            {
                // The fallback re-reads the whole shop file inside its own lock instead of reusing
                // anything from the first attempt.
                lock (_shopWriteLock)
                {
                    string text;
                    try { text = File.ReadAllText(shopPath, System.Text.Encoding.UTF8); }
                    catch { return Json(500, "{\"ok\":false,\"error\":\"read\"}"); }
                    string obj = FindProductObject(text, barcode);
                    // A barcode with no product object returns status 200 with ok:false and
                    // not_found, not a 4xx.
                    if (string.IsNullOrEmpty(obj)) return Json(200, "{\"ok\":false,\"error\":\"not_found\"}");
                    // noDiscount 商品：折扣强制归零
                    string ndV = ShopTicketSync.JsonBare(obj, "noDiscount");
                    // The flag is read as a bare value, then as a string, so true, "true", 1 and
                    // "1" all count.
                    if (ndV.Length == 0) ndV = PrinterBridge.JsonStr(obj, "noDiscount");
                    bool nd = (ndV == "true" || ndV == "1");
                    if (nd) discount = "0";
                    // On the stored object, only discount and updatedAt change; every other field
                    // is kept as read.
                    obj = PutJsonNumber(obj, "discount", discount);
                    string updated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    obj = PutJsonString(obj, "updatedAt", updated);
                    var arr = new List<string> { obj };
                    // The text goes back to UTF-8 bytes, is merged through UpsertProducts and
                    // written with WriteAtomic. RememberProdSpans and NoteSpanFile then run on the
                    // new bytes, and their failures are ignored.
                    byte[] out0f = System.Text.Encoding.UTF8.GetBytes(text);
                    out0f = ShopTicketSync.UpsertProducts(out0f, arr);
                    WriteAtomic(shopPath, out0f);
                    try { RememberProdSpans(out0f); } catch { }
                    try { NoteSpanFile(shopPath); } catch { }
                    rowJ = obj;
                    liveInj = "{\"products\":[" + obj + "]}";
                }
            }
            // From here both paths share the add handler's tail: index patch, live adoption under
            // _liveLock, save, notify and peer push. Unlike the add handler, this one does not
            // call ScheduleLiveMerge.
            var ids2 = new List<string> { rowJ };
            try { PatchProdLites(ids2, null, null); } catch { }
            bool lk = false;
            try
            {
                Monitor.Enter(_liveLock, ref lk);
                AdoptLiveProductsLocked(ids2);
                SaveLiveTicketsLocked();
            }
            finally { if (lk) Monitor.Exit(_liveLock); }
            NotifyLiveIngest(liveInj);
            if (HubKind() != "slave")
            {
                var push = liveInj;
                ThreadPool.QueueUserWorkItem(_ => { try { PushIngestToPeers(push, ""); } catch { } });
            }
            ProdLite p = FindProdLite(barcode, "");
            if (p == null) p = ParseProdLite(rowJ);
            if (p == null) return Json(500, "{\"ok\":false,\"error\":\"write\"}");
            return Json(200, ProdLiteApiJson(p, true));
        }
        // 把 shop.json 字节中的 nextId 设为指定值：
        // 就地替换或在末尾 } 前插入 "nextId":N（替换优先，避免重复键）
        private static byte[] PutShopNextId(byte[] file, int nextId)
        {
            // Returns the input unchanged for a null file or a non-positive nextId.
            if (file == null || nextId <= 0) return file;
            var key = System.Text.Encoding.ASCII.GetBytes("\"nextId\"");
            // 顶层字段通常在文件尾部，先在尾部 32000 字节内查
            int tail = file.Length > 32000 ? file.Length - 32000 : 0;
            // The backward search finds the last "nextId" at or after the window start. For a
            // 100000-byte file the window starts at 68000; files of 32000 bytes or fewer are
            // searched whole.
            int ni = LastIndexOfBytes(file, key, tail);
            string val = nextId.ToString(CultureInfo.InvariantCulture);
            byte[] vb = System.Text.Encoding.UTF8.GetBytes(val);
            if (ni >= 0)
            {
                int p = ni + key.Length;
                // 键 → 空白 → 冒号 → 空白 → 数字（含可选负号）
                while (p < file.Length && (file[p] == 0x20 || file[p] == 0x09)) p++;
                if (p < file.Length && file[p] == 0x3A) { p++; while (p < file.Length && (file[p] == 0x20 || file[p] == 0x09)) p++; }
                // ds marks the first byte of the value. Replacement happens only if a minus sign
                // or digits were consumed; a key followed by anything else falls through to the
                // insert path.
                int ds = p;
                if (p < file.Length && file[p] == 0x2D) p++;
                while (p < file.Length && file[p] >= 0x30 && file[p] <= 0x39) p++;
                if (p > ds)
                {
                    // For example, with the file ending "nextId": 41} and nextId 100, ds points at
                    // '4' and p stops at '}'. The two bytes "41" become the three bytes "100", so
                    // the array grows by one.
                    byte[] o = new byte[file.Length - (p - ds) + vb.Length];
                    Buffer.BlockCopy(file, 0, o, 0, ds);
                    Buffer.BlockCopy(vb, 0, o, ds, vb.Length);
                    Buffer.BlockCopy(file, p, o, ds + vb.Length, file.Length - p);
                    return o;
                }
            }
            // 未找到：跳过尾部空白（≤0x20）找到最后的 }
            int en = file.Length - 1;
            while (en >= 0 && file[en] <= 0x20) en--;
            // A file that is all whitespace, or does not end with '}' once trailing whitespace is
            // skipped, is returned unchanged.
            if (en < 0 || file[en] != (byte)'}') return file;
            // 插在 } 之前
            string ins = ",\"nextId\":" + val;
            byte[] to = System.Text.Encoding.ASCII.GetBytes(ins);
            // For example, {"a":1} followed by a newline, with nextId 5, becomes
            // {"a":1,"nextId":5} followed by the same newline; trailing bytes after '}' are kept.
            byte[] o2 = new byte[file.Length + to.Length];
            Buffer.BlockCopy(file, 0, o2, 0, en);
            Buffer.BlockCopy(to, 0, o2, en, to.Length);
            Buffer.BlockCopy(file, en, o2, en + to.Length, file.Length - en);
            return o2;
        }
        // 按字节查找 key 在 from 之后最右一次出现的位置（.NET 4.x 无现成 API）
        private static int LastIndexOfBytes(byte[] data, byte[] key, int from)
        {
            // Returns -1 for a null or empty key, or for data shorter than the key. from is
            // clamped into 0..data.Length-key.Length, and start positions are tried from the
            // highest one downward, so the first match is the rightmost start at or after from.
            // For example, "abab" with key "ab" gives 2.
            if (data == null || key == null || key.Length == 0 || data.Length < key.Length) return -1;
            if (from < 0) from = 0;
            int end = data.Length - key.Length;
            if (from > end) from = end;
            for (int i = end; i >= from; i--)
            {
                bool ok = true;
                for (int k = 0; k < key.Length; k++) if (data[i + k] != key[k]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }
        // 重建 _prodDiscount（_prodIdxLock 内调用）：按 _prodList 逆序收集有折扣的行
        private void RebuildDiscountIndexLocked()
        {
            // The reverse walk puts the last rows of _prodList first, the same front-first order
            // NoteDiscountMemberLocked uses when it inserts new members.
            _prodDiscount = new List<ProdLite>();
            if (_prodList == null) return;
            for (int i = _prodList.Count - 1; i >= 0; i--)
            {
                ProdLite p = _prodList[i];
                if (p != null && p.Discount > 0 && !p.NoDiscount)
                    _prodDiscount.Add(p);
            }
        }
        // 单行归属可能变化：在 _prodIdxLock 内调用
        private void NoteDiscountMemberLocked(ProdLite p)
        {
            if (p == null) return;
            if (_prodDiscount == null) _prodDiscount = new List<ProdLite>();
            // Membership is recomputed from the row's current Discount and NoDiscount. A
            // qualifying row not yet listed goes to the front, a listed row that no longer
            // qualifies is removed, and otherwise nothing changes.
            bool should = p.Discount > 0 && !p.NoDiscount;
            int ix = _prodDiscount.IndexOf(p);
            if (should)
            {
                if (ix < 0) _prodDiscount.Insert(0, p);
            }
            else if (ix >= 0) _prodDiscount.RemoveAt(ix);
        }
        // GET /api/products/discount — 有折扣的商品
        // ?codes=1 → 条码数组；缺省 → 分页 { total, products }
        private HttpRes HandleDiscountProducts(HttpReq req)
        {
            // If the product index is not ready, this returns status 200 with ok:false and error
            // index.
            EnsureProductIndex();
            if (!_prodIdxReady) return Json(200, "{\"ok\":false,\"error\":\"index\"}");
            string qp = req != null ? req.Path : "";
            bool codesOnly = QueryVal(qp, "codes") == "1";
            // codes=1 ignores offset and limit and lists every qualifying barcode. Otherwise a
            // negative or unparsable offset becomes 0, and a missing, unparsable, below-1 or
            // over-cap limit becomes ProdCodeMaxLen.
            int offset = 0, limit = ProdCodeMaxLen;
            if (!codesOnly)
            {
                int.TryParse(QueryVal(qp, "offset"), out offset);
                int.TryParse(QueryVal(qp, "limit"), out limit);
                if (offset < 0) offset = 0;
                if (limit < 1) limit = ProdCodeMaxLen;
                if (limit > ProdCodeMaxLen) limit = ProdCodeMaxLen;
            }
            StringBuilder sb = new StringBuilder();
            int total = 0;
            lock (_prodIdxLock)
            {
                // Rows are filtered again while reading (positive discount, no noDiscount,
                // non-empty barcode), so total counts exactly the rows either branch can emit.
                List<ProdLite> disc = _prodDiscount;
                if (disc != null)
                    for (int i = 0; i < disc.Count; i++)
                    {
                        ProdLite p = disc[i];
                        if (p != null && p.Discount > 0 && !p.NoDiscount && (p.Barcode ?? "").Length > 0)
                            total++;
                    }
                if (codesOnly)
                {
                    sb.Append("{\"ok\":true,\"total\":").Append(total).Append(",\"barcodes\":[");
                    int n = 0;
                    if (disc != null)
                        for (int i = 0; i < disc.Count; i++)
                        {
                            ProdLite p = disc[i];
                            if (p == null || p.Discount <= 0 || p.NoDiscount) continue;
                            string bc = p.Barcode ?? "";
                            if (bc.Length == 0) continue;
                            if (n > 0) sb.Append(',');
                            sb.Append(JsonQuote(bc));
                            n++;
                        }
                    sb.Append("]}");
                }
                else
                {
                    sb.Append("{\"ok\":true,\"offset\":").Append(offset);
                    sb.Append(",\"limit\":").Append(limit);
                    sb.Append(",\"total\":").Append(total);
                    sb.Append(",\"products\":[");
                    int skipped = 0, emitted = 0;
                    if (disc != null)
                        for (int i = 0; i < disc.Count; i++)
                        {
                            ProdLite p = disc[i];
                            if (p == null || p.Discount <= 0 || p.NoDiscount) continue;
                            string bc = p.Barcode ?? "";
                            if (bc.Length == 0) continue;
                            // Paging counts only rows that pass the filter. For example, with
                            // offset 2 and limit 3 over five qualifying rows, the first two are
                            // skipped and rows three to five are emitted.
                            if (skipped < offset) { skipped++; continue; }
                            if (emitted >= limit) break;
                            if (emitted > 0) sb.Append(',');
                            sb.Append("{\"id\":").Append(p.Id);
                            sb.Append(",\"name\":").Append(JsonQuote(p.Name ?? ""));
                            sb.Append(",\"barcode\":").Append(JsonQuote(bc));
                            sb.Append(",\"price\":").Append(NumInv(p.Price));
                            sb.Append(",\"discount\":").Append(NumInv(p.Discount));
                            // The image key is written only when the product has a non-empty
                            // image.
                            if (p.Image != null && p.Image.Length > 0)
                                sb.Append(",\"image\":").Append(JsonQuote(p.Image));
                            sb.Append('}');
                            emitted++;
                            skipped++;
                        }
                    sb.Append("]}");
                }
            }
            return Json(200, sb.ToString());
        }

        private string PromoFile() { return Path.Combine(StoreDir(), "promo-prices.json"); }

        // 促销码：固定 YH 开头，其余字符取自 PromoAlphabet（无易混 0/O/1/I）
        private static bool PromoCodeLong(string code)
        {
            // A code is accepted only if its length equals AmKeepReps, it starts with YH, and
            // every later character occurs in PromoAlphabet; null or empty returns false.
            if (string.IsNullOrEmpty(code) || code.Length != AmKeepReps) return false;
            if (code[0] != 'Y' || code[1] != 'H') return false;
            for (int i = 2; i < AmKeepReps; i++)
                if (PromoAlphabet.IndexOf(code[i]) < 0) return false;
            return true;
        }
        private static string NewPromoCode()
        {
            char[] ch = new char[AmKeepReps];
            ch[0] = 'Y'; ch[1] = 'H';
            byte[] rb = new byte[AmKeepReps - 2];
            // Random bytes come from RNGCryptoServiceProvider, with System.Random used if that
            // throws. Each byte, taken modulo the alphabet length, picks one character, so a
            // generated code has the YH prefix, the AmKeepReps length and only PromoAlphabet
            // characters that PromoCodeLong checks.
            try { using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(rb); }
            catch { var r = new Random(); r.NextBytes(rb); }
            for (int i = 0; i < AmKeepReps - 2; i++) ch[i + 2] = PromoAlphabet[rb[i] % PromoAlphabet.Length];
            return new string(ch);
        }
        // 校验日期：空返回 ""；非 yyyy-MM-dd 时置 invalid 并返回 ""
        private static string PromoPostedDay(string raw, out bool invalid)
        {
            invalid = false;
            raw = (raw ?? "").Trim();
            if (raw.Length == 0) return "";
            DateTime d;
            // Parsing is exact and culture-invariant, so a day without zero padding or with a time
            // part is rejected. The returned text is re-formatted from the parsed date.
            if (!DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out d)) { invalid = true; return ""; }
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // 磁盘上的日期：非法按空处理
        private static string PromoDiskDay(string raw)
        {
            bool invalid;
            string d = PromoPostedDay(raw, out invalid);
            return invalid ? "" : d;
        }
        private static void ResolvePromoDays(string text, string diskFrom, string diskUntil,
                                             out string from, out string until)
        {
            // 提交的日期非法时沿用磁盘值；两端都有效且 until < from 时整体沿用磁盘值
            bool invF, invU;
            string postedFrom = PromoPostedDay(PrinterBridge.JsonStr(text, "from"), out invF);
            string postedUntil = PromoPostedDay(PrinterBridge.JsonStr(text, "until"), out invU);
            // The reversed-range test compares yyyy-MM-dd strings ordinally, which follows date
            // order because both sides use the same zero-padded format. A reversed range keeps
            // both disk values, not just one.
            if (!invF && !invU && postedFrom.Length > 0 && postedUntil.Length > 0
                && string.CompareOrdinal(postedUntil, postedFrom) < 0)
            {
                from = diskFrom ?? ""; until = diskUntil ?? "";
                return;
            }
            // Otherwise each end is resolved on its own. An empty posted date is valid and clears
            // that end, while an invalid one keeps the disk value.
            from = !invF ? postedFrom : (diskFrom ?? "");
            until = !invU ? postedUntil : (diskUntil ?? "");
        }
        private static void ResolvePromoGate(string text, bool diskOn, double diskMin,
                                             out bool on, out double min)
        {
            // 门槛开关：true/false = 显式，其他 = 沿用磁盘
            string onS = ShopTicketSync.JsonBare(text, "on");
            if (onS == "true") on = true;
            else if (onS == "false") on = false;
            else on = diskOn;
            // min starts as the disk value and is replaced only by a finite, non-negative number,
            // so an absent or bad min keeps the disk value.
            min = diskMin;
            string minS = ShopTicketSync.JsonBare(text, "min");
            if (minS.Length == 0) return;
            double v;
            if (double.TryParse(minS, NumberStyles.Any, CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0) min = v;
        }
        private static void ResolvePromoPrint(string text, bool diskQr, bool diskList,
                                              out bool qr, out bool list)
        {
            // 打印开关：true/false = 显式，其他 = 沿用磁盘
            string qrS = ShopTicketSync.JsonBare(text, "qr");
            qr = qrS == "true" ? true : (qrS == "false" ? false : diskQr);
            string listS = ShopTicketSync.JsonBare(text, "list");
            list = listS == "true" ? true : (listS == "false" ? false : diskList);
        }
        private static int ResolvePromoLimit(string text, int disk)
        {
            // 限印张数：缺省/非法/负数沿用磁盘值，上限 9999，向下取整
            string s = ShopTicketSync.JsonBare(text, "limit");
            if (s.Length == 0) return disk;
            double v;
            if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)
                || double.IsNaN(v) || double.IsInfinity(v)) return disk;
            if (v < 0) return disk;
            if (v > 9999) v = 9999;
            // For example, 12.7 gives 12, 20000 gives 9999, and -1 or non-numeric text keeps the
            // disk value.
            return (int)Math.Floor(v);
        }
        private static string CleanPromoNote(string raw)
        {
            // 活动文案清洗：统一换行、替换引号与反斜杠、去控制字符，最多 600 字
            if (raw == null) raw = "";
            raw = raw.Replace("\r\n", "\n").Replace('\r', '\n');
            StringBuilder sb = new StringBuilder();
            // The 600 limit is checked on the built text before Trim, so the result can end up
            // shorter. Characters below 32 other than newline and tab are dropped.
            for (int i = 0; i < raw.Length && sb.Length < 600; i++)
            {
                char c = raw[i];
                if (c == '"') sb.Append('”');
                else if (c == '\\') sb.Append('/');
                else if (c == '\t') sb.Append(' ');
                else if (c == '\n') sb.Append(c);
                else if (c >= 32) sb.Append(c);
            }
            return sb.ToString().Trim();
        }
        private static string ResolvePromoNote(string text, string disk)
        {
            // 请求未带 note 字段时沿用磁盘值
            if (string.IsNullOrEmpty(text) || text.IndexOf("\"note\"", StringComparison.Ordinal) < 0)
                return disk ?? "";
            return CleanPromoNote(PrinterBridge.JsonStr(text, "note"));
        }
        private static bool TryPromoPrice(string obj, out double price)
        {
            price = 0;
            // Missing, unparsable, NaN, infinite and negative prices are rejected; zero is
            // accepted.
            string s = StocktakeNum(obj, "price");
            if (s.Length == 0) return false;
            if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out price)) return false;
            if (double.IsNaN(price) || double.IsInfinity(price) || price < 0) return false;
            return true;
        }
        private static void FillSheetCats(string obj, PromoSheet sheet)
        {
            if (sheet.Cats == null) sheet.Cats = new List<PromoCat>();
            // Cats is created when null even if the object has no cats array, so the sheet always
            // ends up with a list.
            if (string.IsNullOrEmpty(obj) || obj.IndexOf("\"cats\"", StringComparison.Ordinal) < 0) return;
            var data = System.Text.Encoding.UTF8.GetBytes(obj);
            List<string> cats = ShopTicketSync.ObjectsInArray(data, "cats");
            // Each entry needs a trimmed cat of 1 to 120 characters, a sub of at most 120, and a
            // pct strictly between 0 and 100; other entries are skipped. A repeated cat and sub
            // pair overwrites the earlier pct, so the last one wins.
            for (int i = 0; i < cats.Count; i++)
            {
                string cat = (PrinterBridge.JsonStr(cats[i], "cat") ?? "").Trim();
                if (cat.Length == 0 || cat.Length > 120) continue;
                string sub = (PrinterBridge.JsonStr(cats[i], "sub") ?? "").Trim();
                if (sub.Length > 120) continue;
                double pct;
                string s = StocktakeNum(cats[i], "pct");
                if (s.Length == 0 || !double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out pct)
                    || pct <= 0 || pct >= 100) continue;
                int j = FindPromoCat(sheet.Cats, cat, sub);
                if (j >= 0) sheet.Cats[j].Pct = pct;
                else sheet.Cats.Add(new PromoCat { Cat = cat, Sub = sub, Pct = pct });
            }
        }
        private static int FindPromoCat(List<PromoCat> cats, string cat, string sub)
        {
            if (cats == null) return -1;
            for (int i = 0; i < cats.Count; i++)
                if (cats[i] != null && cats[i].Cat == cat && (cats[i].Sub ?? "") == (sub ?? "")) return i;
            return -1;
        }
        private static bool PromoInCat(ProdLite p, string cat, string sub)
        {
            if (p == null || p.Gone) return false;
            string pc = (p.Category ?? "").Trim();
            // The label 未分配 matches products with an empty or 未分配 category, and rows marked Gone
            // never match. An empty sub matches every subcategory of the category; otherwise the
            // product's trimmed Sub must equal sub.
            if (cat == "未分配") return pc.Length == 0 || pc == "未分配";
            if (pc != cat) return false;
            if (string.IsNullOrEmpty(sub)) return true;
            return (p.Sub ?? "").Trim() == sub;
        }
        private static double PromoPctPrice(double retail, double pct)
        {
            // 按百分比折扣后的价格，四舍五入保留两位小数
            if (double.IsNaN(retail) || double.IsInfinity(retail) || retail <= 0) return 0;
            // The price is computed in decimal and rounded away from zero. For example, retail
            // 9.99 at pct 15 gives 8.4915, which becomes 8.49, and 2.5 at pct 33 gives 1.675,
            // which becomes 1.68. A pct above 100 yields 0 rather than a negative price.
            decimal v = (decimal)retail * (100 - (decimal)pct) / 100;
            v = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            if (v < 0) v = 0;
            return (double)v;
        }
        private static string PromoCatsJson(List<PromoCat> cats)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            int n = 0;
            if (cats != null)
                for (int i = 0; i < cats.Count; i++)
                {
                    PromoCat pc = cats[i];
                    // Null entries and entries without a Cat are left out, and n counts the
                    // written entries so commas go only between them.
                    if (pc == null || string.IsNullOrEmpty(pc.Cat)) continue;
                    if (n++ > 0) sb.Append(',');
                    sb.Append("{\"cat\":").Append(JsonQuote(pc.Cat));
                    sb.Append(",\"sub\":").Append(JsonQuote(pc.Sub ?? ""));
                    sb.Append(",\"pct\":").Append(NumInv(pc.Pct));
                    sb.Append('}');
                }
            sb.Append(']');
            return sb.ToString();
        }
        private static void FillSheetItems(string obj, PromoSheet sheet)
        {
            if (sheet.Barcodes == null) sheet.Barcodes = new List<string>();
            if (sheet.Prices == null) sheet.Prices = new List<double>();
            List<string> cb; List<double> cp; List<string> cg;
            // The lists read by ReadPostedItems replace the sheet's Barcodes, Prices and Grps
            // outright.
            ReadPostedItems(System.Text.Encoding.UTF8.GetBytes(obj ?? ""), out cb, out cp, out cg);
            sheet.Barcodes = cb; sheet.Prices = cp; sheet.Grps = cg;
            if (string.IsNullOrEmpty(obj) || obj.IndexOf("\"groups\"", StringComparison.Ordinal) < 0) return;
            List<string> glist = ShopTicketSync.ObjectsInArray(System.Text.Encoding.UTF8.GetBytes(obj), "groups");
            // Groups entries follow the cats rules for cat and pct, but sub has no length limit,
            // and a repeated cat and sub pair keeps the first pct instead of overwriting it.
            for (int i = 0; i < glist.Count; i++)
            {
                string cat = (PrinterBridge.JsonStr(glist[i], "cat") ?? "").Trim();
                if (cat.Length == 0 || cat.Length > 120) continue;
                string sub = (PrinterBridge.JsonStr(glist[i], "sub") ?? "").Trim();
                double pct;
                string s = StocktakeNum(glist[i], "pct");
                if (s.Length == 0 || !double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out pct)
                    || pct <= 0 || pct >= 100) continue;
                if (FindPromoCat(sheet.Groups, cat, sub) < 0)
                    sheet.Groups.Add(new PromoCat { Cat = cat, Sub = sub, Pct = pct });
            }
        }
        private static string PromoGrpKey(string cat, string sub)
        {
            // A tab joins the two parts, so cat A with sub B gives "A\tB", and null parts become
            // empty.
            return (cat ?? "") + "\t" + (sub ?? "");
        }
    }
}
