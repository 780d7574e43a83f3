/*
 * Builds the bootstrap ("seed") responses that a phone or PC client downloads from this host, plus
 * the request guards that keep ordinary web browsers out. Guards run first and return null to let
 * a request continue, or a ready 403 response to stop it. HandlePhoneSeed checks device kind and
 * access, then dispatches on the "part" query value. Each seed builder reads its JSON store from
 * disk, overlays unsaved edits held in the shared _live* lists under _liveLock, and appends raw
 * JSON object strings into one response body. Sales are paged through a per-device cursor kept in
 * _phoneSeedSalesMap under _phoneSeedSalesLock.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security;
using System.ServiceProcess;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Returns null to let the request continue. Only TCP requests to /api/ paths are checked,
        /// and they are refused when Origin or Referer names a web page. The app's own origin is
        /// not counted as a web page, so its calls pass.
        /// </summary>
        private HttpRes TrySlaveBrowserBlock(HttpReq req, string path, string method)
        {
            if (req == null || !req.Tcp) return null;
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                if (IsBrowserPageRef(req.Origin) || IsBrowserPageRef(req.Referer))
                    return Json(403, "{\"ok\":false,\"error\":\"browser\"}");
            }
            return null;
        }

        /// <summary>
        /// The checks run in a fixed order. First, browser navigations and web-page origins are
        /// refused even from loopback. Then loopback callers pass. Then a blocked device id gets
        /// "kicked" before any pairing check can let it through. Last, a paired key or keyed peer
        /// IP passes, and everything else gets "need_pair".
        /// </summary>
        private HttpRes TryImageGuard(HttpReq req, string path)
        {
            if (req == null || !req.Tcp) return null;

            string dest = (req.SecFetchDest ?? "").Trim();
            string mode = (req.SecFetchMode ?? "").Trim();
            // A request counts as a browser navigation when Sec-Fetch-Dest is document or iframe,
            // when Sec-Fetch-Mode is navigate, or when Accept lists XHTML. These are headers that
            // browsers send and plain HTTP clients usually do not.
            bool browserNav = dest.Equals("document", StringComparison.OrdinalIgnoreCase)
                || dest.Equals("iframe", StringComparison.OrdinalIgnoreCase)
                || mode.Equals("navigate", StringComparison.OrdinalIgnoreCase)
                || (req.Accept ?? "").IndexOf("application/xhtml+xml", StringComparison.OrdinalIgnoreCase) >= 0;
            if (browserNav || IsBrowserPageRef(req.Origin) || IsBrowserPageRef(req.Referer))
                return Json(403, "{\"ok\":false,\"error\":\"browser\"}");

            if (IsLoopbackIp(req.RemoteIp)) return null;

            string did = req.DeviceId != null ? req.DeviceId : "";
            string kind = req.DeviceKind != null ? req.DeviceKind : "";
            // Header values take priority, and the "d" and "kind" query values are only fallbacks
            // when the headers are absent or empty.
            if (did.Length == 0) did = QueryVal(req.Path, "d");
            if (kind.Length == 0) kind = QueryVal(req.Path, "kind");
            if (did.Length > 0 && IsBlocked(req, did))
                return Json(403, "{\"ok\":false,\"error\":\"kicked\"}");
            if (KeyPaired(req)) return null;

            if (IsKeyedPeerIp(req.RemoteIp)) return null;
            return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
        }

        private static HttpRes BrowserStaticRes(string path)
        {
            // Page-like paths get the HTML notice: empty, "/", .html or .htm, or any path with no
            // dot at all, such as "/pos". Anything with another extension, such as "/app.js", gets
            // a plain 404 instead.
            if (path == null || path.Length == 0 || path == "/"
                || path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)
                || path.IndexOf('.') < 0)
                return BrowserInfoPage();
            return new HttpRes(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found")) { NoStore = true };
        }

        /// <summary>
        /// Returns true only for http or https URLs other than the app's own https origin. Empty
        /// values and other schemes return false, for example an Origin of "null".
        /// </summary>
        private static bool IsBrowserPageRef(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            v = v.Trim();
            if (v.StartsWith("https://app.torrelor/", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "https://app.torrelor", StringComparison.OrdinalIgnoreCase)) return false;
            return v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static HttpRes BrowserInfoPage()
        {
            const string msg = "<p>请使用 SYRALOR 电脑程序或手机 App，浏览器不能打开收银。</p>"
                + "<p>Utilice el programa de ordenador o la app móvil de SYRALOR. La caja no se puede abrir desde el navegador.</p>"
                + "<p>Utilitzeu el programa d'ordinador o l'app mòbil de SYRALOR. La caixa no es pot obrir des del navegador.</p>";
            string html = "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
                + "<title>SYRALOR</title><link rel=\"icon\" href=\"data:,\">"
                + "<style>body{font-family:sans-serif;background:#f4f6fa;color:#222;margin:0;padding:40px 16px}"
                + "div{max-width:640px;margin:0 auto;background:#fff;border-radius:8px;padding:24px;border-left:6px solid #dc3545}"
                + "p{line-height:1.6;margin:0 0 12px}</style></head><body><div>" + msg + "</div></body></html>";
            // The notice is served with status 403 and NoStore, so the browser gets a refusal
            // rather than a cacheable success page.
            return new HttpRes(403, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html)) { NoStore = true };
        }

        /// <summary>
        /// Loopback callers may fetch only sales, saleuids and salesbyuid. The catalog and
        /// suppliers parts accept kind phone or pc. Every other part, including files and the empty
        /// default, needs kind phone. A missing kind becomes "pc", so a bare request for files is
        /// refused. Example: kind=pc with part=catalog passes to AllowDb, while kind=pc with
        /// part=purchases returns phone_only.
        /// </summary>
        private HttpRes HandlePhoneSeed(HttpReq req)
        {
            if (req == null) return Json(403, "{\"ok\":false,\"error\":\"phone_only\"}");
            string part = QueryVal(req.Path, "part");
            bool needSales = part.Equals("saleuids", StringComparison.OrdinalIgnoreCase)
                || part.Equals("salesbyuid", StringComparison.OrdinalIgnoreCase);
            bool loopPc = IsLoopbackIp(req.RemoteIp)
                && !part.Equals("sales", StringComparison.OrdinalIgnoreCase)
                && !needSales;
            if (loopPc) return Json(403, "{\"ok\":false,\"error\":\"phone_only\"}");
            string kind = req.DeviceKind != null ? req.DeviceKind : "";
            if (kind.Length == 0) kind = QueryVal(req.Path, "kind");
            if (kind.Length == 0) kind = "pc";
            bool salesPart = part.Equals("sales", StringComparison.OrdinalIgnoreCase)
                || needSales;
            bool pcReadPart = part.Equals("catalog", StringComparison.OrdinalIgnoreCase)
                || part.Equals("suppliers", StringComparison.OrdinalIgnoreCase);
            if (!salesPart && !pcReadPart)
            {
                if (!kind.Equals("phone", StringComparison.OrdinalIgnoreCase))
                    return Json(403, "{\"ok\":false,\"error\":\"phone_only\"}");
            }
            else if (!kind.Equals("phone", StringComparison.OrdinalIgnoreCase)
                && !kind.Equals("pc", StringComparison.OrdinalIgnoreCase))
                return Json(403, "{\"ok\":false,\"error\":\"phone_only\"}");
            if (!AllowDb(req))
                return Json(401, "{\"ok\":false,\"error\":\"need access code\"}");
            // Any exception from a builder becomes status 200 with error "seed", not a 5xx. A part
            // that matches no branch falls through to the 400 "part" reply.
            try
            {
                // An empty part is treated the same as "files".
                if (part.Length == 0 || part.Equals("files", StringComparison.OrdinalIgnoreCase))
                    return PhoneSeedFiles();
                if (part.Equals("catalog", StringComparison.OrdinalIgnoreCase))
                    return PhoneSeedCatalog();
                if (part.Equals("suppliers", StringComparison.OrdinalIgnoreCase))
                    return PhoneSeedSuppliers();
                if (part.Equals("purchases", StringComparison.OrdinalIgnoreCase))
                {
                    // Within purchases, list=1 is checked first, then uid, then id. With none of
                    // them, the whole purchases array is returned.
                    string pl = QueryVal(req.Path, "list");
                    if (pl == "1") return PhoneSeedPurchaseList();
                    string uid = QueryVal(req.Path, "uid");
                    if (uid.Length > 0) return PhoneSeedPurchaseOne(uid, "");
                    string pid = QueryVal(req.Path, "id");
                    if (pid.Length > 0) return PhoneSeedPurchaseOne("", pid);
                    return PhoneSeedPurchases();
                }
                if (part.Equals("sales", StringComparison.OrdinalIgnoreCase))
                    return PhoneSeedSales(req);
                if (part.Equals("saleuids", StringComparison.OrdinalIgnoreCase))
                    return PhoneSeedSaleUids(QueryVal(req.Path, "n"));
                if (part.Equals("salesbyuid", StringComparison.OrdinalIgnoreCase))
                    return PhoneSeedSalesByUid(QueryVal(req.Path, "uids"));
            }
            catch { return Json(200, "{\"ok\":false,\"error\":\"seed\"}"); }
            return Json(400, "{\"ok\":false,\"error\":\"part\"}");
        }

        /// <summary>
        /// Returns null for an empty path, a missing file or any read error. Callers treat null as
        /// "no data" and fall back to empty lists or defaults.
        /// </summary>
        private static byte[] ReadBytesOrNull(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                return File.ReadAllBytes(path);
            }
            catch { return null; }
        }

        /// <summary>
        /// Items are written verbatim, so each string must already be a complete JSON value. A null
        /// or empty list yields "[]".
        /// </summary>
        private static void AppendRawObjects(StringBuilder sb, List<string> list)
        {
            sb.Append('[');
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(list[i]);
                }
            }
            sb.Append(']');
        }

        /// <summary>
        /// Unlike AppendRawObjects, each item is quoted through ShopTicketSync.JsonQuote, which
        /// gives an array of JSON strings.
        /// </summary>
        private static void AppendJsonStringArray(StringBuilder sb, List<string> list)
        {
            sb.Append('[');
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(ShopTicketSync.JsonQuote(list[i]));
                }
            }
            sb.Append(']');
        }

        /// <summary>
        /// Builds the identity used to de-duplicate and match suppliers. The "code" field wins over
        /// "name", and both are lower-cased, so matching ignores case. Examples: code "AB1" gives
        /// "c:ab1", and no code with name "Foo" gives "n:foo". Every unassigned code collapses to
        /// "c:0". An empty result means the entry cannot be matched, and callers skip it.
        /// </summary>
        private static string SeedSupplierKey(string obj)
        {
            if (string.IsNullOrEmpty(obj)) return "";
            string code = PrinterBridge.JsonStr(obj, "code").Trim();
            if (code.Length > 0)
            {
                if (ShopTicketSync.IsUnassignedSupplierCode(code)) return "c:0";
                return "c:" + code.ToLowerInvariant();
            }
            string nm = PrinterBridge.JsonStr(obj, "name").Trim();
            if (nm.Length > 0) return "n:" + nm.ToLowerInvariant();
            return "";
        }

        /// <summary>
        /// Linear scan that recomputes each entry's key and returns the first match, or -1.
        /// </summary>
        private static int SeedSupplierIndex(List<string> list, string key)
        {
            if (list == null || string.IsNullOrEmpty(key)) return -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (SeedSupplierKey(list[i]) == key) return i;
            }
            return -1;
        }

        /// <summary>
        /// Applies unsaved supplier edits onto keep in place. The live list is copied under
        /// _liveLock, so the lock is not held while JSON is parsed. Iteration runs from the last
        /// entry to the first, so when two live entries share a key, the one at the lower index is
        /// applied last and decides the result.
        /// </summary>
        private void OverlayLiveSuppliers(List<string> keep)
        {
            if (keep == null) return;
            List<string> snap;
            lock (_liveLock)
            {
                snap = new List<string>(_liveSuppliers);
            }
            if (snap.Count == 0) return;
            for (int i = snap.Count - 1; i >= 0; i--)
            {
                string obj = snap[i];
                if (string.IsNullOrEmpty(obj)) continue;
                string code = PrinterBridge.JsonStr(obj, "code").Trim();
                // Entries with an unassigned code are never overlaid or deleted through the live
                // list.
                if (ShopTicketSync.IsUnassignedSupplierCode(code)) continue;
                string key = SeedSupplierKey(obj);
                if (key.Length == 0) continue;
                string del = ShopTicketSync.JsonBare(obj, "deleted");
                int at = SeedSupplierIndex(keep, key);
                // The deleted flag is read as a bare JSON token, so both true and 1 count. A
                // deletion of a key that is not present does nothing.
                if (del == "true" || del == "1")
                {
                    if (at >= 0) keep.RemoveAt(at);
                    continue;
                }
                if (at >= 0) keep[at] = obj;
                else keep.Add(obj);
            }
        }

        /// <summary>
        /// Reads the supplier store first and falls back to the shop file only when the store gives
        /// no objects. Keeps the first entry for each key, drops entries with no key, and then
        /// overlays live edits.
        /// </summary>
        private List<string> PhoneSeedSupplierList()
        {
            List<string> objs = new List<string>();
            byte[] raw = ReadBytesOrNull(SuppliersStoreFile());
            if (raw != null) objs = ShopTicketSync.ObjectsInArray(raw, "suppliers");
            if (objs.Count == 0)
            {
                byte[] b = ReadBytesOrNull(ShopFile());
                if (b != null) objs = ShopTicketSync.ObjectsInArray(b, "suppliers");
            }
            // Example: two stored entries with codes "X" and "x" share the key "c:x", so only the
            // first one survives.
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            List<string> keep = new List<string>();
            for (int i = 0; i < objs.Count; i++)
            {
                string key = SeedSupplierKey(objs[i]);
                if (key.Length == 0) continue;
                if (seen.ContainsKey(key)) continue;
                seen[key] = true;
                keep.Add(objs[i]);
            }
            OverlayLiveSuppliers(keep);
            return keep;
        }

        /// <summary>
        /// Returns the whole stored purchases array with its count. The live overlay is not applied
        /// here.
        /// </summary>
        private HttpRes PhoneSeedPurchases()
        {
            byte[] raw = ReadBytesOrNull(PurchasesStoreFile());
            List<string> pur = raw != null
                ? ShopTicketSync.ObjectsInArray(raw, "purchases")
                : new List<string>();
            StringBuilder body = new StringBuilder();
            body.Append("{\"ok\":true");
            body.Append(",\"purchaseN\":").Append(pur.Count);
            body.Append(",\"purchases\":");
            AppendRawObjects(body, pur);
            body.Append('}');
            return Json(200, body.ToString());
        }

        /// <summary>
        /// The trimmed "key" string identifies a top-level catalog entry, and matching on it is
        /// case-sensitive.
        /// </summary>
        private static string CatalogSeedKey(string obj)
        {
            if (string.IsNullOrEmpty(obj)) return "";
            return ShopTicketSync.JsonStr(obj, "key").Trim();
        }

        private static bool SeedUnassignedCat(string key)
        {
            // This reserved key is protected: live deletions and renames never remove it from the
            // catalog.
            return key == "未分配";
        }

        private static int SeedCatalogIndex(List<string> catalog, string key)
        {
            if (catalog == null || string.IsNullOrEmpty(key)) return -1;
            for (int i = 0; i < catalog.Count; i++)
            {
                if (CatalogSeedKey(catalog[i]) == key) return i;
            }
            return -1;
        }

        /// <summary>从大类 JSON 里摘掉 subs[] 内指定子类键。</summary>
        private static string DropCatalogSubJson(string folder, string subKey)
        {
            // Returns folder unchanged when it has no "subs" text, no '[' after it, or no matching
            // ']'.
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(subKey)) return folder;
            int pos = folder.IndexOf("\"subs\"", StringComparison.Ordinal);
            if (pos < 0) return folder;
            int ob = folder.IndexOf('[', pos);
            if (ob < 0) return folder;
            int depth = 0;
            bool inStr = false;
            int end = -1;
            // Finds the ']' that closes the subs array by counting brackets and skipping string
            // contents, including escaped quotes. This keeps brackets inside names from ending the
            // scan early.
            for (int i = ob; i < folder.Length; i++)
            {
                char c = folder[i];
                if (inStr)
                {
                    if (c == '\\' && i + 1 < folder.Length) { i++; continue; }
                    if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '[') { depth++; continue; }
                if (c == ']')
                {
                    depth--;
                    if (depth == 0) { end = i; break; }
                }
            }
            if (end < 0) return folder;
            List<string> kept = new List<string>();
            // Walks the array one object at a time. It skips whitespace and commas, finds each
            // object's matching '}' the same way, and keeps every object whose trimmed key differs
            // from subKey.
            int i2 = ob + 1;
            while (i2 < end)
            {
                while (i2 < end && (folder[i2] == ' ' || folder[i2] == '\t' || folder[i2] == '\r' || folder[i2] == '\n' || folder[i2] == ','))
                    i2++;
                if (i2 >= end || folder[i2] != '{') break;
                int d = 0;
                bool s = false;
                int te = -1;
                for (int i = i2; i < end; i++)
                {
                    char c = folder[i];
                    if (s)
                    {
                        if (c == '\\' && i + 1 < end) { i++; continue; }
                        if (c == '"') s = false;
                        continue;
                    }
                    if (c == '"') { s = true; continue; }
                    if (c == '{') { d++; continue; }
                    if (c == '}')
                    {
                        d--;
                        if (d == 0) { te = i; break; }
                    }
                }
                if (te < 0) break;
                string sub = folder.Substring(i2, te - i2 + 1);
                if (ShopTicketSync.JsonStr(sub, "key").Trim() != subKey) kept.Add(sub);
                i2 = te + 1;
            }
            StringBuilder nb = new StringBuilder();
            nb.Append('[');
            for (int i = 0; i < kept.Count; i++)
            {
                if (i > 0) nb.Append(',');
                nb.Append(kept[i]);
            }
            nb.Append(']');
            // Only the array text is replaced, rebuilt without whitespace. Example: subs
            // [{"key":"a"}, {"key":"b"}] with subKey "b" becomes [{"key":"a"}], and the text
            // before and after it stays unchanged.
            return folder.Substring(0, ob) + nb.ToString() + folder.Substring(end + 1);
        }

        /// <summary>
        /// Applies unsaved catalog edits onto catalog in place, working from a snapshot taken under
        /// _liveLock. Each live entry is handled as exactly one of three kinds: a deletion, a
        /// sub-category removal (delSub), or an upsert that may also rename from oldKey.
        /// </summary>
        private void OverlayLiveCatalog(List<string> catalog)
        {
            if (catalog == null) return;
            List<string> snap;
            lock (_liveLock)
            {
                snap = new List<string>(_liveCatalog);
            }
            if (snap.Count == 0) return;
            for (int i = snap.Count - 1; i >= 0; i--)
            {
                string obj = snap[i];
                if (string.IsNullOrEmpty(obj)) continue;
                string key = CatalogSeedKey(obj);
                string oldKey = ShopTicketSync.JsonStr(obj, "oldKey").Trim();
                string delSub = ShopTicketSync.JsonStr(obj, "delSub").Trim();
                string del = ShopTicketSync.JsonBare(obj, "deleted");
                // An entry with neither key nor oldKey cannot be matched to anything, so it is
                // skipped.
                if (key.Length == 0 && oldKey.Length == 0) continue;
                if (del == "true" || del == "1")
                {
                    // For a deletion, key is preferred and oldKey is used when key is empty.
                    string dk = key.Length > 0 ? key : oldKey;
                    if (SeedUnassignedCat(dk)) continue;
                    int dIdx = SeedCatalogIndex(catalog, dk);
                    if (dIdx >= 0) catalog.RemoveAt(dIdx);
                    continue;
                }
                // delSub needs the parent's key. Only the named child is removed from the parent's
                // subs, and the parent entry itself stays.
                if (delSub.Length > 0 && key.Length > 0)
                {
                    int par = SeedCatalogIndex(catalog, key);
                    if (par >= 0) catalog[par] = DropCatalogSubJson(catalog[par], delSub);
                    continue;
                }
                // A rename first removes the entry stored under oldKey, then the upsert below
                // inserts or replaces it under the new key. Example: oldKey "A" with key "B"
                // removes "A" and adds or replaces "B".
                if (oldKey.Length > 0 && oldKey != key && !SeedUnassignedCat(oldKey))
                {
                    int oldAt = SeedCatalogIndex(catalog, oldKey);
                    if (oldAt >= 0) catalog.RemoveAt(oldAt);
                }
                if (key.Length == 0) continue;
                int at = SeedCatalogIndex(catalog, key);
                if (at >= 0) catalog[at] = obj;
                else catalog.Add(obj);
            }
        }

        /// <summary>
        /// Suppliers are built the same way as in the files seed, so both responses agree.
        /// </summary>
        private HttpRes PhoneSeedSuppliers()
        {
            List<string> sups = PhoneSeedSupplierList();
            StringBuilder body = new StringBuilder();
            body.Append("{\"ok\":true,\"suppliers\":");
            AppendRawObjects(body, sups);
            body.Append('}');
            return Json(200, body.ToString());
        }

        private HttpRes PhoneSeedCatalog()
        {
            byte[] raw = ReadBytesOrNull(CatalogStoreFile());
            List<string> catalog = raw != null
                ? ShopTicketSync.ObjectsInArray(raw, "catalog")
                : new List<string>();
            // catalogGone is passed through from the store as it is. The live overlay changes only
            // the catalog list.
            List<string> catGone = raw != null
                ? ShopTicketSync.StringsInArray(raw, "catalogGone")
                : new List<string>();
            OverlayLiveCatalog(catalog);
            StringBuilder body = new StringBuilder();
            body.Append("{\"ok\":true");
            body.Append(",\"catalogN\":").Append(catalog.Count);
            body.Append(",\"catalog\":");
            AppendRawObjects(body, catalog);
            body.Append(",\"catalogGone\":");
            AppendJsonStringArray(body, catGone);
            body.Append('}');
            return Json(200, body.ToString());
        }

        /// <summary>
        /// Builds the full first-sync bundle. Counts are sent next to each payload, and sales are
        /// counted but not included, since they are paged separately through part=sales.
        /// </summary>
        private HttpRes PhoneSeedFiles()
        {
            // Index errors are swallowed here. If the index is still not ready while the shop file
            // exists, the reply is "index", so products are not reported as zero. When there is no
            // shop file, the reply continues with productN 0.
            try { EnsureProductIndex(); } catch { }
            if (!_prodIdxReady && File.Exists(ShopFile()))
                return Json(200, "{\"ok\":false,\"error\":\"index\"}");
            int pn;
            int nid = _shopNextId;
            // The product count is read under _prodIdxLock because the index list can be swapped
            // by other threads.
            lock (_prodIdxLock) { pn = _prodList != null ? _prodList.Count : 0; }
            List<string> suppliers = PhoneSeedSupplierList();
            byte[] catRaw = ReadBytesOrNull(CatalogStoreFile());
            List<string> catalog = catRaw != null
                ? ShopTicketSync.ObjectsInArray(catRaw, "catalog")
                : new List<string>();
            List<string> catGone = catRaw != null
                ? ShopTicketSync.StringsInArray(catRaw, "catalogGone")
                : new List<string>();
            OverlayLiveCatalog(catalog);
            string cust;
            try { cust = CustomersBootJson(); }
            catch { cust = ""; }
            // Boot strings are embedded verbatim, so a leading BOM is trimmed. The first-character
            // check is the only guard: anything that is not an object is replaced with an empty
            // default that keeps the same shape.
            cust = cust == null ? "" : cust.Trim().TrimStart('\uFEFF');
            if (cust.Length == 0 || cust[0] != '{') cust = "{\"customers\":[],\"nextCustomerId\":1}";
            int cn = ShopTicketSync.CountArrayObjects(Encoding.UTF8.GetBytes(cust), "customers");
            string inv;
            try { inv = InvoicesBootJson(); }
            catch { inv = ""; }
            inv = inv == null ? "" : inv.Trim().TrimStart('\uFEFF');
            if (inv.Length == 0 || inv[0] != '{') inv = "{\"invoices\":[]}";
            int invN = ShopTicketSync.CountArrayObjects(Encoding.UTF8.GetBytes(inv), "invoices");
            byte[] vRaw = ReadBytesOrNull(VouchersStoreFile());
            List<string> vouchers = vRaw != null
                ? ShopTicketSync.ObjectsInArray(vRaw, "vouchers")
                : new List<string>();
            byte[] trRaw = ReadBytesOrNull(TransfersStoreFile());
            List<string> transfers = trRaw != null
                ? ShopTicketSync.ObjectsInArray(trRaw, "transfers")
                : new List<string>();
            byte[] verRaw = ReadBytesOrNull(Path.Combine(StoreDir(), "supplier-returns.json"));
            List<string> vendorRetList = verRaw != null
                ? ShopTicketSync.ObjectsInArray(verRaw, "returns")
                : new List<string>();
            string held = "";
            try
            {
                byte[] hb = ReadBytesOrNull(HeldTicketsFile());
                if (hb != null && hb.Length > 0)
                    held = Encoding.UTF8.GetString(hb).Trim().TrimStart('\uFEFF');
            }
            catch { held = ""; }
            // Held tickets may be stored either as an object or as a bare array, and both are
            // accepted.
            if (held.Length == 0 || (held[0] != '{' && held[0] != '['))
                held = "{\"tickets\":[],\"byUser\":{}}";
            int heldN = 0;
            try {
                byte[] hb = Encoding.UTF8.GetBytes(held);
                heldN = ShopTicketSync.CountArrayObjects(hb, "tickets");
                // When the data is a bare array, it is wrapped as {"tickets":...} so the same
                // counting helper can count it.
                if (heldN == 0 && held[0] == '[')
                    heldN = ShopTicketSync.PageArrayObjects(Encoding.UTF8.GetBytes("{\"tickets\":" + held + "}"), "tickets", 0, 0, null); } catch { heldN = 0; }
            string hv = "";
            try { hv = HeldVendorReturnsBootJson(); } catch { hv = ""; }
            if (hv.Length == 0 || (hv[0] != '{' && hv[0] != '[')) hv = "{\"holds\":[]}";
            string series = "";
            try { series = SeriesBootJson(); }
            catch { series = ""; }
            series = series == null ? "" : series.Trim().TrimStart('\uFEFF');
            // The default series object keeps four empty groups under fixed names, so the client
            // always sees those properties.
            if (series.Length == 0 || series[0] != '{') series = "{\"SF\":{},\"FC\":{},\"RC\":{},\"FS\":{}}";
            int sn = 0;
            byte[] salesBytes = PhoneSeedSalesBytes();
            // PageArrayObjects with a zero offset, zero count and no output list is used across
            // this code to get a total count.
            sn = salesBytes != null ? ShopTicketSync.PageArrayObjects(salesBytes, "sales", 0, 0, null) : 0;
            StringBuilder body = new StringBuilder();
            body.Append("{\"ok\":true");
            body.Append(",\"productN\":").Append(pn);
            body.Append(",\"nextId\":").Append(nid);
            body.Append(",\"salesN\":").Append(sn);
            body.Append(",\"supplierN\":").Append(suppliers.Count);
            body.Append(",\"catalogN\":").Append(catalog.Count);
            body.Append(",\"customerN\":").Append(cn);
            body.Append(",\"invoiceN\":").Append(invN);
            body.Append(",\"voucherN\":").Append(vouchers.Count);
            body.Append(",\"heldN\":").Append(heldN);
            body.Append(",\"suppliers\":");
            AppendRawObjects(body, suppliers);
            body.Append(",\"catalog\":");
            AppendRawObjects(body, catalog);
            body.Append(",\"catalogGone\":");
            AppendJsonStringArray(body, catGone);
            body.Append(",\"customersBoot\":").Append(cust);
            body.Append(",\"invoicesBoot\":").Append(inv);
            body.Append(",\"vouchers\":");
            AppendRawObjects(body, vouchers);
            body.Append(",\"transfers\":");
            AppendRawObjects(body, transfers);
            body.Append(",\"vendorReturns\":");
            AppendRawObjects(body, vendorRetList);
            body.Append(",\"held\":").Append(held);
            body.Append(",\"heldVendor\":").Append(hv);
            body.Append(",\"series\":").Append(series);
            body.Append('}');
            return Json(200, body.ToString());
        }

        /// <summary>
        /// Pages the sales array at most 40 per call. Each device keeps a cursor holding the loaded
        /// bytes and a byte position, so consecutive pages continue from where the last one stopped
        /// instead of re-scanning from the start.
        /// </summary>
        private HttpRes PhoneSeedSales(HttpReq req)
        {
            int offset = 0, limit = 40;
            // int.TryParse sets the value to 0 on failure. A missing or bad limit therefore
            // becomes 0 and is then raised to 40, and a bad offset becomes 0.
            int.TryParse(QueryVal(req != null ? req.Path : "", "offset"), out offset);
            int.TryParse(QueryVal(req != null ? req.Path : "", "limit"), out limit);
            if (offset < 0) offset = 0;
            if (limit < 1) limit = 40;
            if (limit > 40) limit = 40;
            string kind = req != null && req.DeviceKind != null ? req.DeviceKind : "";
            if (kind.Length == 0 && req != null) kind = QueryVal(req.Path, "kind");
            if (kind.Length == 0) kind = "pc";
            bool isSeedPhone = kind.Equals("phone", StringComparison.OrdinalIgnoreCase);
            string did = req != null && req.DeviceId != null ? req.DeviceId : "";
            if (did.Length == 0 && req != null) did = QueryVal(req.Path, "d");
            if (did.Length == 0) did = isSeedPhone ? "phone" : "pc";
            // The cursor key combines device kind and id, for example "phone:abc". Callers with no
            // id share one cursor per kind.
            string cursorKey = (isSeedPhone ? "phone:" : "pc:") + did;
            List<string> sales = new List<string>();
            int total;
            long now;
            List<string> staleKeys;
            int ci;
            PhoneSeedSalesCursor cur;
            bool restart;
            int guard;
            List<string> tmpPage;
            int got, outByte, seen;
            int gotLen;
            lock (_phoneSeedSalesLock)
            {
                now = DateTime.UtcNow.Ticks;
                staleKeys = null;
                foreach (KeyValuePair<string, PhoneSeedSalesCursor> kv in _phoneSeedSalesMap)
                {
                    // Ticks are 100-nanosecond units, so 1,800,000,000 ticks is 180 seconds.
                    // Cursors idle longer than that are dropped before use.
                    if (kv.Value == null || now - kv.Value.At > 1800000000L)
                    {
                        if (staleKeys == null) staleKeys = new List<string>();
                        staleKeys.Add(kv.Key);
                    }
                }
                if (staleKeys != null)
                    for (ci = 0; ci < staleKeys.Count; ci++)
                        _phoneSeedSalesMap.Remove(staleKeys[ci]);
                _phoneSeedSalesMap.TryGetValue(cursorKey, out cur);
                // A cursor is reused only when the requested offset equals what it has already
                // delivered. Offset 0 always reloads the sales bytes, so a new sync sees current
                // data.
                restart = offset == 0 || cur == null || cur.Data == null
                    || cur.Seen != offset;
                if (restart)
                {
                    cur = new PhoneSeedSalesCursor();
                    cur.Data = PhoneSeedSalesBytes();
                    cur.Total = cur.Data != null
                        ? ShopTicketSync.PageArrayObjects(cur.Data, "sales", 0, 0, null)
                        : 0;
                    cur.NextByte = -1;
                    cur.Seen = 0;
                    guard = 0;
                    // After a reload at a non-zero offset, the code skips forward in chunks of
                    // min(limit, remaining), capped at 5,000,000 iterations. Example: offset 80
                    // with limit 40 takes two chunks of 40 and then reads the page from item 80.
                    while (cur.Data != null && cur.Seen < offset && guard++ < 5000000)
                    {
                        tmpPage = new List<string>();
                        gotLen = ShopTicketSync.TakeArrayPage(cur.Data, "sales", cur.NextByte,
                            Math.Min(limit, offset - cur.Seen), tmpPage, out outByte);
                        if (gotLen <= 0) break;
                        cur.NextByte = outByte;
                        cur.Seen += gotLen;
                    }
                    _phoneSeedSalesMap[cursorKey] = cur;
                }
                seen = cur.NextByte;
                got = 0;
                // A cursor with Seen 0 starts from -1, the beginning of the array. Otherwise it
                // continues from the saved byte.
                if (cur.Data != null && cur.Seen < cur.Total)
                    got = ShopTicketSync.TakeArrayPage(cur.Data, "sales",
                        cur.Seen == 0 ? -1 : cur.NextByte, limit, sales, out seen);
                cur.NextByte = seen;
                cur.Seen += got;
                cur.At = now;
                total = cur.Total;
                // Once every item has been sent, or there are none, the cursor is removed. The
                // next request then starts fresh.
                if (cur.Seen >= cur.Total || total == 0)
                    _phoneSeedSalesMap.Remove(cursorKey);
            }
            StringBuilder body = new StringBuilder();
            body.Append("{\"ok\":true,\"offset\":").Append(offset);
            body.Append(",\"limit\":").Append(limit);
            body.Append(",\"n\":").Append(sales.Count);
            body.Append(",\"total\":").Append(total);
            body.Append(",\"sales\":");
            AppendRawObjects(body, sales);
            // Only the first page carries the unsaved live sales as "pending", so the client
            // receives them once per sync.
            if (offset == 0)
            {
                bool lockTaken = false;
                List<string> snap;
                try
                {
                    // Monitor.Enter with lockTaken releases _liveLock in finally only if it was
                    // actually acquired.
                    Monitor.Enter(_liveLock, ref lockTaken);
                    snap = new List<string>(_liveSales);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(_liveLock);
                }
                body.Append(",\"pending\":");
                AppendRawObjects(body, snap);
            }
            body.Append('}');
            return Json(200, body.ToString());
        }

        /// <summary>
        /// Precedence is uid first, then id, then the full list, the same order the purchases seed
        /// part uses.
        /// </summary>
        private HttpRes HandlePurchaseLogGet(HttpReq req)
        {
            string pu = QueryVal(req != null ? req.Path : "", "uid");
            if (pu.Length > 0) return PhoneSeedPurchaseOne(pu, "");
            string pid = QueryVal(req != null ? req.Path : "", "id");
            if (pid.Length > 0) return PhoneSeedPurchaseOne("", pid);
            return PhoneSeedPurchaseList();
        }

        /// <summary>
        /// Takes one purchase object out of the request body. The append is serialized under
        /// _purchaseLogLock so that writes to the purchases store do not interleave. Failures are
        /// reported as 200 with ok false.
        /// </summary>
        private HttpRes HandlePurchaseLog(HttpReq req)
        {
            string uid, id;
            byte[] obj = PurchaseLog.SliceObject(req != null ? req.Body : null, out uid, out id);
            if (obj == null) return Json(200, "{\"ok\":false,\"error\":\"bad\"}");
            bool dup;
            bool ok;
            lock (_purchaseLogLock)
            {
                ok = PurchaseLog.Append(PurchasesStoreFile(), obj, uid, id, out dup);
            }
            if (!ok) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
            // A duplicate is not written again. With more=1, PurchaseLogMore handles it instead of
            // the plain dup reply.
            if (dup && QueryVal(req != null ? req.Path : "", "more") == "1")
                return PurchaseLogMore(obj, uid);
            if (dup) return Json(200, "{\"ok\":true,\"dup\":true}");
            // Only a newly appended purchase reaches CiNoteIntakePurchase. Its exceptions are
            // ignored, so the reply stays ok after a successful write.
            try { CiNoteIntakePurchase(obj); } catch { }
            return Json(200, "{\"ok\":true}");
        }


    }
}
