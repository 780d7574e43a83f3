/*
 * Guards and serves the JSON store files kept in the store subfolder of the data folder, and
 * handles the user list and login requests. HandleStore and WriteStoreFile both check the name
 * with SafeStoreName and send several names to their own raw or merged writers. For the other
 * names they read the current copy and ask KeepExistingStore whether the incoming bytes look like
 * a lost or emptied version before WriteAtomic replaces the file. Remote store reads are limited
 * to a few read-only views, and store and users POSTs must come from a loopback address. Logins
 * are matched by scanning the users.json text for key strings instead of parsing it, and passwords
 * are blanked before the user list goes to another machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Decides whether the stored copy should be kept instead of written over; true means skip
        /// the write. Each known file name has its own shrink rule, mostly based on the counts
        /// CountArrayObjects returns for one array key, while a name with no rule returns false and
        /// is written as sent.
        /// </summary>
        private static bool KeepExistingStore(string name, byte[] incoming, byte[] disk)
        {
            // A stored copy under two bytes is not protected, so anything may replace it. This
            // check runs before the empty-incoming check, so when both sides are empty the answer
            // is write, and WriteAtomic then skips the empty body.
            if (disk == null || disk.Length < 2) { return false; }
            // Past the previous check the disk holds data, so an empty payload would only erase
            // it.
            if (incoming == null || incoming.Length == 0) { return true; }
            if (name.Equals("kv.json", StringComparison.OrdinalIgnoreCase))
            {
                return KvWriteLooksThin(incoming, disk);
            }
            if (name.Equals("cash-logs.json", StringComparison.OrdinalIgnoreCase))
            {
                int had = ShopTicketSync.CountArrayObjects(disk, "cashLogs");
                int next = ShopTicketSync.CountArrayObjects(incoming, "cashLogs");
                // Keeps the log when the new copy drops to none or to under half. Example: had 10
                // and next 4 gives 8 < 10, so the copy is kept; next 5 gives 10, which is not
                // under 10, so the file is written.
                if (had > 0 && (next == 0 || next * 2 < had)) { return true; }
                return false;
            }
            if (name.Equals("cash-drawer.json", StringComparison.OrdinalIgnoreCase))
            {
                // A payload that is not a braced object naming notes or coins is never written
                // over a stored drawer.
                if (!IsValidCashDrawerJson(incoming)) { return true; }
                // A saved drawer has pieces; an empty copy must not replace it unless it is
                // marked as cleared. Pieces -> cleared is allowed.
                if (CashDrawerJsonHasPieces(disk) && !CashDrawerJsonHasPieces(incoming) && !CashDrawerJsonCleared(incoming)) { return true; }
                return false;
            }
            if (name.Equals("shop-settings.json", StringComparison.OrdinalIgnoreCase))
            {
                // Three separate checks, any one of which keeps the stored settings: the suppliers
                // list going from some to none, the cashLogs list dropping to none or under half,
                // or the shop identity present on disk but missing from the payload.
                int hadS = ShopTicketSync.CountArrayObjects(disk, "suppliers");
                int nextS = ShopTicketSync.CountArrayObjects(incoming, "suppliers");
                if (hadS > 0 && nextS == 0) { return true; }
                int hadL = ShopTicketSync.CountArrayObjects(disk, "cashLogs");
                int nextL = ShopTicketSync.CountArrayObjects(incoming, "cashLogs");
                if (hadL > 0 && (nextL == 0 || nextL * 2 < hadL)) { return true; }
                if (StoreHasShopIdentity(disk) && !StoreHasShopIdentity(incoming)) { return true; }
                return false;
            }
            if (name.Equals("customers.json", StringComparison.OrdinalIgnoreCase))
            {
                int had = ShopTicketSync.CountArrayObjects(disk, "customers");
                int next = ShopTicketSync.CountArrayObjects(incoming, "customers");
                if (had > 0 && next == 0) { return true; }
                return false;
            }
            if (name.Equals("held-tickets.json", StringComparison.OrdinalIgnoreCase))
            {
                List<string> hid = ShopTicketSync.HeldIdList(disk);
                List<string> nid = ShopTicketSync.HeldIdList(incoming);
                // The held count prefers the id list and falls back to CountHeldTickets only when
                // no ids are found, so a file written without ids is still counted.
                int had = hid.Count > 0 ? hid.Count : ShopTicketSync.CountHeldTickets(disk);
                int next = nid.Count > 0 ? nid.Count : ShopTicketSync.CountHeldTickets(incoming);
                // A count that grows or stays the same is always written. Example: had 3, next 3
                // writes.
                if (next >= had) { return false; }
                // Only a drop from two or more to zero is blocked, unless HeldIncomingHostSnap
                // accepts the payload. A drop from 1 to 0, or from 5 to 2, falls through and is
                // written.
                if (had >= 2 && next == 0)
                {
                    if (HeldIncomingHostSnap(incoming)) { return false; }
                    return true;
                }
                if (next > 0 && ShopTicketSync.HeldIdsAreSubset(nid, hid)) { return false; }
                return false;
            }
            if (name.Equals("held-vendor-returns.json", StringComparison.OrdinalIgnoreCase))
            {
                int had = ShopTicketSync.CountArrayObjects(disk, "holds");
                int next = ShopTicketSync.CountArrayObjects(incoming, "holds");
                // Example: had 1, next 0 writes; had 2, next 0 keeps; had 6, next 2 gives 4 < 6
                // and keeps; had 6, next 3 gives 6 and writes.
                if (had >= 2 && next == 0) { return true; }
                if (next > 0 && had > 0 && next * 2 < had) { return true; }
                return false;
            }
            if (name.Equals("invoices.json", StringComparison.OrdinalIgnoreCase))
            {
                int had = ShopTicketSync.CountArrayObjects(disk, "invoices");
                int next = ShopTicketSync.CountArrayObjects(incoming, "invoices");
                // Any shrink keeps the stored invoices. With had 5, next 4 is kept and next 5 is
                // written.
                if (had > 0 && (next == 0 || next < had)) { return true; }
                return false;
            }
            if (name.Equals("supplier-returns.json", StringComparison.OrdinalIgnoreCase))
            {
                int had = ShopTicketSync.CountArrayObjects(disk, "returns");
                int next = ShopTicketSync.CountArrayObjects(incoming, "returns");
                if (had > 0 && (next == 0 || next * 2 < had)) { return true; }
                return false;
            }
            if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase))
            {
                int had = ShopTicketSync.CountArrayObjects(disk, "sales");
                int next = ShopTicketSync.CountArrayObjects(incoming, "sales");
                // Sales replace the stored copy only when the new count is larger, or when nothing
                // was counted on disk. Equal counts keep the file.
                if (had > 0 && next <= had) { return true; }
                return false;
            }
            if (name.Equals("suppliers.json", StringComparison.OrdinalIgnoreCase))
            {
                int had = ShopTicketSync.CountArrayObjects(disk, "suppliers");
                int next = ShopTicketSync.CountArrayObjects(incoming, "suppliers");
                if (had > 0 && next == 0) { return true; }
                return false;
            }
            if (name.Equals("vouchers.json", StringComparison.OrdinalIgnoreCase) || name.Equals("transfers.json", StringComparison.OrdinalIgnoreCase) || name.Equals("purchases.json", StringComparison.OrdinalIgnoreCase))
            {
                // Picks the array key from the file name; the three files share the same
                // none-or-under-half rule.
                string key = name.Equals("vouchers.json", StringComparison.OrdinalIgnoreCase) ? "vouchers" : (name.Equals("transfers.json", StringComparison.OrdinalIgnoreCase) ? "transfers" : "purchases");
                int had = ShopTicketSync.CountArrayObjects(disk, key);
                int next = ShopTicketSync.CountArrayObjects(incoming, key);
                if (had > 0 && (next == 0 || next * 2 < had)) { return true; }
                return false;
            }
            if (name.Equals("catalog.json", StringComparison.OrdinalIgnoreCase))
            {
                int had = ShopTicketSync.CountArrayObjects(disk, "catalog");
                int next = ShopTicketSync.CountArrayObjects(incoming, "catalog");
                if (had > 0 && (next == 0 || next * 2 < had)) { return true; }
                // catalogGone is read as a string list, and a null result counts as zero. A stored
                // list that is not empty, with no list in the payload, keeps the catalog even when
                // the row counts pass.
                var hg = ShopTicketSync.StringsInArray(disk, "catalogGone");
                var ng = ShopTicketSync.StringsInArray(incoming, "catalogGone");
                int kg = hg == null ? 0 : hg.Count;
                int ng2 = ng == null ? 0 : ng.Count;
                if (kg > 0 && ng2 == 0) { return true; }
                return false; // edits to existing rows must still save
            }
            if (IsOpenCartStoreName(name))
            {
                // Open carts, shared or per-user, are checked only for shape, so a well-formed
                // cart that has been emptied still replaces the stored one.
                if (!IsValidOpenCartJson(incoming)) { return true; }
                return false;
            }
            if (name.Equals("memos.json", StringComparison.OrdinalIgnoreCase))
            {
                // An empty notes list only replaces the stored notes when it is marked as cleared.
                int haveM = ShopTicketSync.CountArrayObjects(disk, "notes");
                int nextM = ShopTicketSync.CountArrayObjects(incoming, "notes");
                // The cleared marker is found by plain text search, ignoring case, and must be
                // written exactly as "cleared":true with no space after the colon. The catch
                // leaves empty text, which never matches and so keeps the notes.
                if (haveM > 0 && nextM == 0)
                {
                    string mt;
                    try { mt = Encoding.UTF8.GetString(incoming); } catch { mt = ""; }
                    if (mt != null && mt.IndexOf("\"cleared\":true", StringComparison.OrdinalIgnoreCase) >= 0) { return false; }
                    return true;
                }
                return false;
            }
            if (name.Equals("promo-prices.json", StringComparison.OrdinalIgnoreCase))
            {
                int hadP = ShopTicketSync.CountArrayObjects(disk, "items");
                int nextP = ShopTicketSync.CountArrayObjects(incoming, "items");
                // Same cleared-marker rule as memos.json, applied to the items array.
                if (hadP > 0 && nextP == 0)
                {
                    string pj;
                    try { pj = Encoding.UTF8.GetString(incoming); } catch { pj = ""; }
                    if (pj != null && pj.IndexOf("\"cleared\":true", StringComparison.OrdinalIgnoreCase) >= 0) { return false; }
                    return true;
                }
                return false;
            }
            if (name.Equals("promo-slips.json", StringComparison.OrdinalIgnoreCase))
            {
                int hadS = ShopTicketSync.CountArrayObjects(disk, "slips");
                int nextS = ShopTicketSync.CountArrayObjects(incoming, "slips");
                if (hadS > 0 && nextS == 0) { return true; }
                return false;
            }
            // Names without a rule are written as sent.
            return false;
        }

        /// <summary>open-cart.json or open-cart-{userId}.json.</summary>
        private static bool IsOpenCartStoreName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            if (name.Equals("open-cart.json", StringComparison.OrdinalIgnoreCase)) { return true; }
            // Any name with the open-cart- prefix and the .json suffix counts, e.g.
            // open-cart-7.json. Both tests ignore case.
            return name.StartsWith("open-cart-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts text of at least eight characters, after trimming whitespace and a byte-order
        /// mark, that starts with '{', ends with '}', contains the quoted key items, and has curly
        /// braces that balance outside string literals. Square brackets are not counted. Example:
        /// {"items":[]} is 12 characters; depth goes to 1 and back to 0, so it passes.
        /// </summary>
        private static bool IsValidOpenCartJson(byte[] incoming)
        {
            if (incoming == null || incoming.Length < 8) { return false; }
            string t;
            try { t = Encoding.UTF8.GetString(incoming); } catch { return false; }
            if (t == null) { return false; }
            t = t.Trim().TrimStart('\uFEFF');
            if (t.Length < 8 || t[0] != '{' || t[t.Length - 1] != '}') { return false; }
            if (t.IndexOf("\"items\"", StringComparison.Ordinal) < 0) { return false; }
            int depth = 0;
            bool inStr = false;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (inStr)
                {
                    // Inside a string, a backslash skips the next character, so an escaped quote
                    // does not end the string.
                    if (c == '\\' && i + 1 < t.Length) { i++; continue; }
                    if (c == '"') { inStr = false; }
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') { depth++; continue; }
                // A closing brace with no open brace before it fails at once rather than being
                // balanced by a later opening brace.
                if (c == '}') { depth--; if (depth < 0) { return false; } }
            }
            // Ending inside a string means an unterminated literal, which also fails.
            return depth == 0 && !inStr;
        }

        /// <summary>JSON object that looks like a cash drawer (has notes or coins).</summary>
        private static bool IsValidCashDrawerJson(byte[] incoming)
        {
            if (incoming == null || incoming.Length < 8) { return false; }
            string t;
            try { t = Encoding.UTF8.GetString(incoming); } catch { return false; }
            if (t == null) { return false; }
            t = t.Trim().TrimStart('\uFEFF');
            if (t.Length < 8 || t[0] != '{' || t[t.Length - 1] != '}') { return false; }
            // Either key is enough and its value is not inspected, so {"notes":{}} passes.
            if (t.IndexOf("\"notes\"", StringComparison.Ordinal) < 0 && t.IndexOf("\"coins\"", StringComparison.Ordinal) < 0) { return false; }
            return true;
        }

        /// <summary>True when any value in the drawer JSON is a non-zero count.</summary>
        private static bool CashDrawerJsonHasPieces(byte[] json)
        {
            if (json == null || json.Length < 8) { return false; }
            string t;
            try { t = Encoding.UTF8.GetString(json); } catch { return false; }
            if (string.IsNullOrEmpty(t)) { return false; }
            // Any colon followed by optional whitespace and a digit from 1 to 9 counts, whatever
            // key it belongs to. Example: {"notes":{"50":2}} matches at :2, while
            // {"notes":{"50":0}} does not. A value written with a leading zero, such as :05, does
            // not match.
            return Regex.IsMatch(t, ":\\s*[1-9]");
        }

        private static bool CashDrawerJsonCleared(byte[] json)
        {
            if (json == null) { return false; }
            string t;
            try { t = Encoding.UTF8.GetString(json); } catch { return false; }
            if (string.IsNullOrEmpty(t)) { return false; }
            // Same exact, no-space text match as the other cleared checks.
            return t.IndexOf("\"cleared\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// In-process counterpart of the POST path in HandleStore. It returns nothing and swallows
        /// guard and writer exceptions, so a caller cannot tell a kept or failed write from a
        /// successful one. A name that fails SafeStoreName is dropped without notice.
        /// </summary>
        public void WriteStoreFile(string name, string text)
        {
            if (!SafeStoreName(name)) { return; }
            // These five names go to their own raw writers before any work on the store folder,
            // and KeepExistingStore is not applied to them here.
            if (name.Equals("held-tickets.json", StringComparison.OrdinalIgnoreCase)) { WriteHeldTicketsRaw(text); return; }
            if (name.Equals("held-vendor-returns.json", StringComparison.OrdinalIgnoreCase)) { WriteHeldVendorReturnsRaw(text); return; }
            if (name.Equals("invoices.json", StringComparison.OrdinalIgnoreCase)) { WriteInvoicesRaw(text); return; }
            if (name.Equals("customers.json", StringComparison.OrdinalIgnoreCase)) { WriteCustomersRaw(text); return; }
            if (name.Equals("series.json", StringComparison.OrdinalIgnoreCase)) { WriteSeriesRaw(text); return; }
            string ndir = Path.Combine(_dataDir, "store");
            Directory.CreateDirectory(ndir);
            string npath = Path.Combine(ndir, name);
            // A null text is treated as empty. For names that reach WriteAtomic, an empty payload
            // is never written.
            byte[] incoming = Encoding.UTF8.GetBytes(text ?? "");

            if (name.Equals("sales.json", StringComparison.OrdinalIgnoreCase))
            {
                // Same rule as HandleStore: sales are merged, not replaced.
                try { WriteSalesMerged(incoming); } catch { }
                return;
            }
            if (name.Equals(PendingIngestName, StringComparison.OrdinalIgnoreCase))
            {
                try { WritePendingIngestGuarded(npath, incoming); } catch { }
                return;
            }
            if (name.Equals("catalog.json", StringComparison.OrdinalIgnoreCase))
            {
                try { WriteWholeCatalogGuarded(incoming); } catch { }
                return;
            }
            byte[] existing;
            // When ReadStoreForWrite reports failure, nothing is written. A null existing copy
            // skips the guard and writes directly.
            if (!ReadStoreForWrite(npath, out existing)) { return; }
            if (existing != null)
            {
                try {
                    // An exception inside the guard is swallowed and the write goes ahead.
                    if (KeepExistingStore(name, incoming, existing)) { return; }
                } catch { }
            }
            WriteAtomic(npath, incoming);
        }

        /// <summary>
        /// Fixed path under the store folder; it does not check whether the file exists.
        /// </summary>
        public string HeldTicketsFile()
        {
            return Path.Combine(_dataDir, "store", "held-tickets.json");
        }

        public string InvoicesFile()
        {
            return Path.Combine(_dataDir, "store", "invoices.json");
        }

        public string OpenCartFile()
        {
            return Path.Combine(_dataDir, "store", "open-cart.json");
        }

        /// <summary>Returns cart JSON text, or "" if none / invalid.</summary>
        public string OpenCartBootJson()
        {
            // Reads only the shared open-cart.json, not the per-user carts, and returns the text
            // trimmed and without a byte-order mark. Any read or encoding exception also gives
            // empty text.
            try
            {
                string p = OpenCartFile();
                if (!File.Exists(p)) { return ""; }
                string t = File.ReadAllText(p, Encoding.UTF8);
                if (string.IsNullOrEmpty(t)) { return ""; }
                t = t.Trim().TrimStart('\uFEFF');
                if (t.Length < 8) { return ""; }
                if (t[0] != '{') { return ""; }
                if (t.IndexOf("\"items\"", StringComparison.Ordinal) < 0) { return ""; }
                // Texts over 800000 characters are rejected before the full brace scan.
                if (t.Length > 800000) { return ""; }
                if (!IsValidOpenCartJson(Encoding.UTF8.GetBytes(t))) { return ""; }
                return t;
            }
            catch { return ""; }
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // Two nulls compare equal, one null never equals an array, and arrays are compared
            // byte by byte.
            if (a == null || b == null) { return a == b; }
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        private static bool SafeStoreName(string name)
        {
            // Length is capped by ProdCodeMaxLen. Only ASCII letters, digits, dot, underscore and
            // hyphen pass, so slashes, backslashes and colons are refused. Any double dot is
            // refused too, which rules out names such as ..json.
            if (string.IsNullOrEmpty(name) || name.Length > ProdCodeMaxLen) { return false; }
            foreach (char c in name)
            {
                // Manual [a-zA-Z0-9] plus '.', '_' and '-'.
                if (c >= 'a' && c <= 'z') { continue; }
                if (c >= 'A' && c <= 'Z') { continue; }
                if (c >= '0' && c <= '9') { continue; }
                if (c == '.' || c == '_' || c == '-') { continue; }
                return false;
            }
            if (name.IndexOf("..", StringComparison.Ordinal) >= 0) { return false; }
            return true;
        }

        /// <summary>
        /// Handles GET and POST for the store file named by the f query value. A GET from loopback
        /// returns boot JSON or the raw file, while a GET from elsewhere reaches only read-only
        /// handlers for a few names. POST is host-only, and each special name is checked or merged
        /// before the generic keep-or-write path. Any other method gets 405.
        /// </summary>
        private HttpRes HandleStore(string method, HttpReq req)
        {
            string file = QueryVal(req != null ? req.Path : "", "f");
            if (!SafeStoreName(file))
            {
                return Json(400, "{\"ok\":false,\"error\":\"bad name\"}");
            }
            string ndir = Path.Combine(_dataDir, "store");
            Directory.CreateDirectory(ndir);
            string npath = Path.Combine(ndir, file);

            if (method == "GET")
            {
                // Remote reads are limited to the layout, settings, customers and invoices files
                // and to names IsUiCustomStoreName accepts; anything else gets 403.
                if (req != null && !IsLoopbackIp(req.RemoteIp))
                {
                    if (file.Equals("ticket-layout.json", StringComparison.OrdinalIgnoreCase))
                    {
                        return HandleTicketLayoutReadOnly();
                    }
                    if (file.Equals("shop-settings.json", StringComparison.OrdinalIgnoreCase))
                    {
                        return HandleShopSettingsReadOnly();
                    }
                    if (file.Equals("customers.json", StringComparison.OrdinalIgnoreCase))
                    {
                        return HandleCustomersReadOnly(req);
                    }
                    if (file.Equals("invoices.json", StringComparison.OrdinalIgnoreCase))
                    {
                        return HandleInvoicesReadOnly(req);
                    }
                    if (IsUiCustomStoreName(file))
                    {
                        return HandleUiCustomReadOnly(file);
                    }
                    return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                }
                // Local reads of invoices and customers go through their boot readers and fall
                // back to an empty skeleton when the reader returns nothing.
                if (file.Equals("invoices.json", StringComparison.OrdinalIgnoreCase))
                {
                    string boot = InvoicesBootJson();
                    if (string.IsNullOrEmpty(boot))
                    {
                        boot = "{\"invoices\":[],\"nextOfficialNum\":1}";
                    }
                    return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(boot));
                }
                if (file.Equals("customers.json", StringComparison.OrdinalIgnoreCase))
                {
                    string cboot = CustomersBootJson();
                    if (string.IsNullOrEmpty(cboot))
                    {
                        cboot = "{\"customers\":[],\"nextCustomerId\":1}";
                    }
                    return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(cboot));
                }
                if (file.Equals("series.json", StringComparison.OrdinalIgnoreCase))
                {
                    string sboot = SeriesBootJson();
                    // For series.json a null result gives 503 store_read, while an empty string
                    // gives the empty skeleton.
                    if (sboot == null) { return Json(503, "{\"ok\":false,\"error\":\"store_read\"}"); }
                    if (string.IsNullOrEmpty(sboot)) { sboot = "{\"SF\":{},\"FC\":{},\"RC\":{},\"FS\":{}}"; }
                    return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(sboot));
                }
                byte[] raw = StoreFile.ReadBytes(npath);
                // When ReadBytes returns null the reply is 200 with an empty body, except for
                // kv.json, which gets an empty object. The kv.json comparison is exact and
                // case-sensitive.
                if (raw == null)
                {
                    if (file == "kv.json") { return Json(200, "{}"); }
                    return new HttpRes(200, "application/json; charset=utf-8", new byte[0]);
                }
                return new HttpRes(200, "application/json; charset=utf-8", raw);
            }

            if (method == "POST")
            {
                // Only the host itself may write; remote clients only get the allowlisted GETs above.
                if (req == null || !IsLoopbackIp(req.RemoteIp))
                {
                    return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                }
            }

            if (method == "POST")
            {
                byte[] body = req.Body;
                if (body == null) { body = new byte[0]; }
                // 80 * 1024 * 1024 is 83,886,080 bytes; larger bodies get 413 before any decoding.
                if (body.Length > 80 * 1024 * 1024)
                {
                    return Json(413, "{\"ok\":false,\"error\":\"too large\"}");
                }
                if (file.Equals("held-tickets.json", StringComparison.OrdinalIgnoreCase))
                {
                    string htxt = Encoding.UTF8.GetString(body);
                    string ht = htxt == null ? "" : htxt.Trim().TrimStart('\uFEFF');
                    // A held-ticket payload counts only if, after trimming, it names tickets or
                    // byUser or starts with '['. Anything else keeps an existing file with a kept
                    // reply, or gets 400 when no file exists yet.
                    bool okHtk = ht.Length > 0 && (ht.IndexOf("\"tickets\"", StringComparison.Ordinal) >= 0 || ht.IndexOf("\"byUser\"", StringComparison.Ordinal) >= 0 || ht[0] == '[');
                    if (!okHtk)
                    {
                        if (File.Exists(npath)) { return Json(200, "{\"ok\":true,\"kept\":true}"); }
                        return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                    }
                    // The original text, not the trimmed copy, is what gets written.
                    WriteHeldTicketsRaw(htxt);
                    return Json(200, "{\"ok\":true}");
                }
                if (file.Equals("held-vendor-returns.json", StringComparison.OrdinalIgnoreCase))
                {
                    string vtxt = Encoding.UTF8.GetString(body);
                    string vt = vtxt == null ? "" : vtxt.Trim().TrimStart('\uFEFF');
                    // Same rule for vendor holds, keyed on holds or a leading '['.
                    bool okV = vt.Length > 0 && (vt.IndexOf("\"holds\"", StringComparison.Ordinal) >= 0 || vt[0] == '[');
                    if (!okV)
                    {
                        if (File.Exists(npath)) { return Json(200, "{\"ok\":true,\"kept\":true}"); }
                        return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                    }
                    WriteHeldVendorReturnsRaw(vtxt);
                    return Json(200, "{\"ok\":true}");
                }
                if (file.Equals("invoices.json", StringComparison.OrdinalIgnoreCase))
                {
                    // A false result from the invoices writer is reported as a store read failure
                    // with 503.
                    if (!WriteInvoicesRawOk(Encoding.UTF8.GetString(body)))
                    {
                        return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                    }
                    return Json(200, "{\"ok\":true}");
                }
                if (file.Equals("customers.json", StringComparison.OrdinalIgnoreCase))
                {
                    if (!WriteCustomersRawOk(Encoding.UTF8.GetString(body)))
                    {
                        return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                    }
                    return Json(200, "{\"ok\":true}");
                }
                if (file.Equals("series.json", StringComparison.OrdinalIgnoreCase))
                {
                    // series.json is written without checking a result, so the reply is always ok.
                    WriteSeriesRaw(Encoding.UTF8.GetString(body));
                    return Json(200, "{\"ok\":true}");
                }
                // Malformed carts and drawers never reach the generic guard. They keep an existing
                // file with a kept reply, or get 400 when there is no file.
                if (IsOpenCartStoreName(file) && !IsValidOpenCartJson(body))
                {
                    if (File.Exists(npath)) { return Json(200, "{\"ok\":true,\"kept\":true}"); }
                    return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                }
                if (file.Equals("cash-drawer.json", StringComparison.OrdinalIgnoreCase) && !IsValidCashDrawerJson(body))
                {
                    if (File.Exists(npath)) { return Json(200, "{\"ok\":true,\"kept\":true}"); }
                    return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
                }
                if (file.Equals("sales.json", StringComparison.OrdinalIgnoreCase))
                {
                    bool okSales = false;
                    // The merge writer's result or exception decides between 200 with the byte
                    // count and 500.
                    try { okSales = WriteSalesMerged(body); } catch { okSales = false; }
                    if (!okSales) { return Json(500, "{\"ok\":false,\"error\":\"write\"}"); }
                    return Json(200, "{\"ok\":true,\"bytes\":" + body.Length + "}");
                }
                if (file.Equals(PendingIngestName, StringComparison.OrdinalIgnoreCase))
                {
                    // An empty pending body is answered as kept without calling the writer.
                    if (body.Length == 0) { return Json(200, "{\"ok\":true,\"kept\":true}"); }
                    bool okP = false;
                    try { okP = WritePendingIngestGuarded(npath, body); } catch { okP = false; }
                    if (!okP) { return Json(500, "{\"ok\":false,\"error\":\"write\"}"); }
                    return Json(200, "{\"ok\":true,\"bytes\":" + body.Length + "}");
                }
                if (file.Equals("catalog.json", StringComparison.OrdinalIgnoreCase))
                {
                    bool okC = false;
                    try { okC = WriteWholeCatalogGuarded(body); } catch { okC = false; }
                    if (!okC) { return Json(500, "{\"ok\":false,\"error\":\"write\"}"); }
                    return Json(200, "{\"ok\":true,\"bytes\":" + body.Length + "}");
                }
                if (file.Equals("shop-settings.json", StringComparison.OrdinalIgnoreCase))
                {
                    // Serialized with the device-name lock; values kept from the stored copy are
                    // merged back into the body before it is written.
                    bool gotDevLock = false;
                    try
                    {
                        // The ref flag makes finally release the lock only if it was acquired, and
                        // the early returns inside the try still release it.
                        System.Threading.Monitor.Enter(_devNameLock, ref gotDevLock);
                        byte[] dexist;
                        if (!ReadStoreForWrite(npath, out dexist))
                        {
                            return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                        }
                        // A null stored copy skips all patching and writes the body as sent.
                        if (dexist != null)
                        {
                            try {
                                if (KeepExistingStore(file, body, dexist)) { return Json(200, "{\"ok\":true,\"kept\":true}"); }
                                // Order matters: the keep check runs on the unmodified body, then
                                // DevKeepNames and IndKeepFixed patch it using the stored copy,
                                // with VfsKeepNif between them. Each step replaces the body only
                                // when it returns non-null. An exception in any step stops the
                                // remaining steps, but the write still happens.
                                byte[] dfix = DevKeepNames(body, dexist);
                                if (dfix != null) { body = dfix; }
                                byte[] vfix = VfsKeepNif(body);
                                if (vfix != null) { body = vfix; }
                                byte[] ifix = IndKeepFixed(body, dexist);
                                if (ifix != null) { body = ifix; }
                            } catch { }
                        }
                        WriteAtomic(npath, body);
                    }
                    finally
                    {
                        if (gotDevLock) { System.Threading.Monitor.Exit(_devNameLock); }
                    }
                    // VfsRefreshAsync runs after the lock is released, and its errors are ignored.
                    // The reported byte count is that of the body after any patching.
                    try { VfsRefreshAsync(); } catch { }
                    return Json(200, "{\"ok\":true,\"bytes\":" + body.Length + "}");
                }
                // Generic path: the same keep-or-write guard as WriteStoreFile, except that a
                // failed read answers 503 and a kept copy is reported to the caller.
                byte[] existPost;
                if (!ReadStoreForWrite(npath, out existPost))
                {
                    return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                }
                if (existPost != null)
                {
                    try {
                        if (KeepExistingStore(file, body, existPost)) { return Json(200, "{\"ok\":true,\"kept\":true}"); }
                    } catch { }
                }
                WriteAtomic(npath, body);
                return Json(200, "{\"ok\":true,\"bytes\":" + body.Length + "}");
            }

            return Json(405, "{\"ok\":false}");
        }

        /// <summary>
        /// Atomic replace: only when the new payload is non-empty, so an empty body never
        /// overwrites a good *.json file.
        /// </summary>
        private void WriteAtomic(string file, byte[] body)
        {
            if (body == null || body.Length == 0) { return; }
            WriteAtomicOk(file, body);
        }

        // --- users.json ---
        private HttpRes HandleUsers(string method, HttpReq req)
        {
            string ufile = UsersFile();
            if (method == "GET")
            {
                // With sig=1 the reply is a change signature made of the length and the last-write
                // ticks joined by a hyphen; a 1234-byte file gives 1234- followed by the tick
                // count. A missing file or any error gives "0".
                if (req != null && QueryVal(req.Path, "sig") == "1")
                {
                    string useg = "0";
                    try
                    {
                        FileInfo oinf = new FileInfo(ufile);
                        if (oinf.Exists)
                        {
                            long osl = oinf.Length;
                            useg = osl.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + oinf.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    catch { useg = "0"; }
                    return Json(200, "{\"ok\":true,\"sig\":\"" + useg + "\"}");
                }
                byte[] one = StoreFile.ReadBytes(ufile);
                if (one == null)
                    return Json(200, "{\"ok\":true,\"users\":[]}");
                // Loopback callers get the bytes unchanged, password values included.
                if (req == null || !IsLoopbackIp(req.RemoteIp))
                {
                    // Other machines get the user list without password values; logins are checked here.
                    string utxt = Encoding.UTF8.GetString(one);
                    one = Encoding.UTF8.GetBytes(BlankJsonStrValues(utxt, "password"));
                }
                return new HttpRes(200, "application/json; charset=utf-8", one);
            }
            if (method == "POST")
            {
                if (req == null || !IsLoopbackIp(req.RemoteIp))
                {
                    return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
                }
                byte[] b = req.Body;
                if (b == null || b.Length == 0) { return Json(400, "{\"ok\":false,\"error\":\"empty\"}"); }
                // The users writer's result maps as follows: negative gives 503, positive gives a
                // kept reply, and zero means written.
                int uw = WriteUsersGuarded(b);
                if (uw < 0) { return Json(503, "{\"ok\":false,\"error\":\"store_read\"}"); }
                if (uw > 0) { return Json(200, "{\"ok\":true,\"kept\":true}"); }
                return Json(200, "{\"ok\":true}");
            }
            return Json(405, "{\"ok\":false}");
        }

        private HttpRes HandleLogin(string method, byte[] body, HttpReq req)
        {
            // The username is trimmed but the password is not, so spaces around a password count.
            // A session token is asked for only after a match; if issuing it throws or returns
            // empty, the login still succeeds without sess. NoStore is set on the success reply.
            if (method != "POST") { return Json(405, "{\"ok\":false}"); }
            string t = BodyText(body);
            string u = PrinterBridge.JsonStr(t, "username").Trim();
            string p = PrinterBridge.JsonStr(t, "password");
            if (u.Length == 0 || p.Length == 0)
            { return Json(400, "{\"ok\":false,\"error\":\"empty\"}"); }
            if (UserMatches(u, p))
            {
                string tok = "";
                try { tok = IssueUserSession(req, u); } catch { tok = ""; }
                HttpRes lr = Json(200, tok.Length > 0 ? "{\"ok\":true,\"sess\":" + JsonQuote(tok) + "}" : "{\"ok\":true}");
                lr.NoStore = true;
                return lr;
            }
            return Json(401, "{\"ok\":false,\"error\":\"bad login\"}");
        }
        /// <summary>
        /// Scans the raw users.json text. For each "username" key, found ignoring case, the
        /// password used is the first "password" key after it and before the next username key, so
        /// an entry whose password comes before its username is not paired. The username compare is
        /// ordinal and case-sensitive, and Passwords.Verify gets the supplied and stored values.
        /// Exceptions from reading the file reach the caller.
        /// </summary>
        private bool UserMatches(string user, string pass)
        {
            string f = UsersFile();
            if (!File.Exists(f)) { return false; }
            string t = File.ReadAllText(f, Encoding.UTF8);
            if (t == null || t.Length == 0) { return false; }
            const string ku = "\"username\"";
            const string kp = "\"password\"";
            int start = 0;
            while (start < t.Length)
            {
                int iu = t.IndexOf(ku, start, StringComparison.OrdinalIgnoreCase);
                if (iu < 0) { break; }
                string un = ReadJsonStringAfterKey(t, iu + ku.Length);
                int nextU = t.IndexOf(ku, iu + ku.Length, StringComparison.OrdinalIgnoreCase);
                int ip = t.IndexOf(kp, iu + ku.Length, StringComparison.OrdinalIgnoreCase);
                if (ip >= 0 && (nextU < 0 || ip < nextU))
                {
                    string pw = ReadJsonStringAfterKey(t, ip + kp.Length);
                    if (string.Equals(un, user, StringComparison.Ordinal) && Passwords.Verify(pass, pw))
                    {
                        return true;
                    }
                }
                // Advancing past the key, not past the password, means each username key is
                // visited once.
                start = iu + ku.Length;
            }
            return false;
        }

        /// <summary>Copy of the JSON text with every "key": "..." string value emptied.</summary>
        private static string BlankJsonStrValues(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || key == null) { return json ?? ""; }
            string pat = "\"" + key + "\"";
            StringBuilder o = new StringBuilder(json.Length);
            int start = 0;
            while (start < json.Length)
            {
                int i = json.IndexOf(pat, start, StringComparison.OrdinalIgnoreCase);
                if (i < 0) { break; }
                int k = i + pat.Length;
                while (k < json.Length && char.IsWhiteSpace(json[k])) { k++; }
                // A key match not followed by a colon, e.g. the word inside another string value,
                // is copied through unchanged and scanning resumes after it.
                if (k >= json.Length || json[k] != ':') { o.Append(json, start, k - start); start = k; continue; }
                k++;
                while (k < json.Length && char.IsWhiteSpace(json[k])) { k++; }
                // Values that are not strings, such as null or numbers, are left as they are.
                if (k >= json.Length || json[k] != '"') { o.Append(json, start, k - start); start = k; continue; }
                // Copies up to and including the opening quote, then skips the value; start lands
                // on the closing quote, so the next append restores it. Example:
                // {"password":"ab\"c"} becomes {"password":""}, because the escaped quote is
                // stepped over with the character after the backslash.
                o.Append(json, start, k + 1 - start);
                int j = k + 1;
                for (; j < json.Length; j++)
                {
                    if (json[j] == '\\') { j++; continue; }
                    if (json[j] == '"') { break; }
                }
                // Min keeps start in range when a backslash is the last character and j runs past
                // the end.
                start = Math.Min(j, json.Length);
            }
            o.Append(json, start, json.Length - start);
            return o.ToString();
        }

        /// <summary>
        /// Reads the first quoted string after the first colon found at or after from. A backslash
        /// makes the next character literal, so \" gives a quote but \n gives the letter n. An
        /// unterminated string returns what was read up to the end.
        /// </summary>
        private static string ReadJsonStringAfterKey(string json, int from)
        {
            if (json == null || from < 0 || from >= json.Length) { return ""; }
            int colon = json.IndexOf(':', from);
            if (colon < 0) { return ""; }
            int a = json.IndexOf('"', colon + 1);
            if (a < 0) { return ""; }
            StringBuilder o = new StringBuilder();
            for (int i = a + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length) { o.Append(json[++i]); continue; }
                if (c == '"') { break; }
                o.Append(c);
            }
            return o.ToString();
        }

        /// <summary>All string values for "key": "..." in order.</summary>
        private static List<string> AllJsonStr(string json, string key)
        {
            List<string> o = new List<string>();
            if (json == null || key == null) { return o; }
            string pat = "\"" + key + "\"";
            int start = 0;
            while (start < json.Length)
            {
                int i = json.IndexOf(pat, start, StringComparison.OrdinalIgnoreCase);
                if (i < 0) { break; }
                // Keys are matched ignoring case, and, as in ReadJsonStringAfterKey, the value is
                // the first quoted text after the colon. The loop stops at the first key that has
                // no colon or quote after it.
                start = i + pat.Length;
                int colon = json.IndexOf(':', start);
                if (colon < 0) { break; }
                int q = json.IndexOf('"', colon + 1);
                if (q < 0) { break; }
                int j = q + 1;
                StringBuilder sb = new StringBuilder();
                for (; j < json.Length; j++) {
                    char ch = json[j];
                    if (ch == '\\' && j + 1 < json.Length) { sb.Append(json[++j]); continue; }
                    if (ch == '"') { break; }
                    sb.Append(ch);
                }
                o.Add(sb.ToString());
                // Resuming after the closing quote means a key name inside a collected value is
                // not matched again.
                start = j + 1;
            }
            return o;
        }
    }
}
