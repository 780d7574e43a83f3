/*
 * Stores promotion price sheets in one JSON file and serves them over HTTP. ReadPromoSheets
 * creates a default sheet when the file is missing and accepts an older single-object file. It
 * also repairs bad or duplicate codes and rewrites the file whenever it repaired something. Every
 * write in this file goes through WritePromoSheets, which prunes unused groups, serialises each
 * sheet with SheetDiskJson and passes the bytes to WriteAtomic. POST handlers take PromoSheetLock,
 * reload the sheets from disk, change them in memory, write them back and answer with the view
 * built by PromoSheetsJson and SheetViewJson. Each sheet holds Barcodes, Prices and Grps as
 * parallel lists indexed by item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Keeps a sheet's item group tags consistent with its Groups list. An item tag that names
        /// no defined group is cleared, and a group that no item still uses is removed. For
        /// example, with Groups A and B and items tagged A, X and "", X becomes "" and B is
        /// dropped, leaving only A. Called on each sheet just before it is written.
        /// </summary>
        private static void PrunePromoGroups(PromoSheet sh) {
            if (sh == null) return;
            if (sh.Groups == null) sh.Groups = new List<PromoCat>();
            if (sh.Grps == null) sh.Grps = new List<string>();
            while (sh.Grps.Count < sh.Barcodes.Count) sh.Grps.Add("");
            // Keys are built with PromoGrpKey from each group's Cat and Sub, the same form stored
            // in Grps, and compared ordinally, so letter case matters.
            var defKeys = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < sh.Groups.Count; i++)
                defKeys.Add(PromoGrpKey(sh.Groups[i].Cat, sh.Groups[i].Sub));
            var kept = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < sh.Barcodes.Count; i++) {
                var g = sh.Grps[i] ?? "";
                if (g.Length == 0) continue;
                if (!defKeys.Contains(g)) sh.Grps[i] = "";
                else kept.Add(g);
            }
            // Builds a new list instead of removing in place, so the surviving groups keep their
            // order.
            var filtered = new List<PromoCat>();
            for (var i = 0; i < sh.Groups.Count; i++)
                if (kept.Contains(PromoGrpKey(sh.Groups[i].Cat, sh.Groups[i].Sub)))
                    filtered.Add(sh.Groups[i]);
            sh.Groups = filtered;
        }

        /// <summary>
        /// Builds a sheet from the text of one JSON object. A field that fails its check keeps the
        /// PromoSheet default instead of failing the whole parse.
        /// </summary>
        private static PromoSheet ParseSheetObject(string obj) {
            var s = new PromoSheet();
            // The code is upper-cased and kept only when PromoCodeLong accepts it. Otherwise it
            // stays unset, and ReadPromoSheets later gives the sheet a fresh code.
            var code = (PrinterBridge.JsonStr(obj, "code") ?? "").Trim().ToUpperInvariant();
            if (PromoCodeLong(code)) s.Code = code;
            var web = (PrinterBridge.JsonStr(obj, "web") ?? "").Trim().ToLowerInvariant();
            if (OfferWebCodeOk(web)) s.Web = web;
            s.From = PromoDiskDay(PrinterBridge.JsonStr(obj, "from"));
            s.Until = PromoDiskDay(PrinterBridge.JsonStr(obj, "until"));
            // Booleans are read as bare tokens. on, list and memberOnly are true only for the
            // literal true, while qr is true unless it is the literal false, so a missing qr means
            // QR printing is on.
            s.On = ShopTicketSync.JsonBare(obj, "on") == "true";
            var min = ShopTicketSync.JsonBare(obj, "min");
            if (min.Length > 0) {
                double mv;
                // Min is accepted only as a finite, non-negative number in invariant culture. For
                // example "-1", "NaN" or "1e400", which parses to infinity, all leave the default.
                if (double.TryParse(min, NumberStyles.Any, CultureInfo.InvariantCulture, out mv)
                    && !double.IsNaN(mv) && !double.IsInfinity(mv) && mv >= 0) s.Min = mv;
            }
            s.Qr = ShopTicketSync.JsonBare(obj, "qr") != "false";
            s.List = ShopTicketSync.JsonBare(obj, "list") == "true";
            // A missing limit falls back to 0 here, while the new-sheet path in
            // HandlePromoPricesPostLocked defaults to 1.
            s.Limit = ResolvePromoLimit(obj, 0);
            s.Note = ResolvePromoNote(obj, "");
            s.Member = ShopTicketSync.JsonBare(obj, "memberOnly") == "true";
            FillSheetItems(obj, s);
            FillSheetCats(obj, s);
            return s;
        }

        /// <summary>
        /// Returns the index of the first sheet whose code matches ignoring case. Returns -1 for a
        /// null list, an empty code or no match.
        /// </summary>
        private static int FindSheet(List<PromoSheet> sheets, string code) {
            if (sheets == null || string.IsNullOrEmpty(code)) return -1;
            for (var i = 0; i < sheets.Count; i++)
                if (sheets[i] != null && string.Equals(sheets[i].Code, code, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        /// <summary>
        /// Loads all sheets from the promo file. It returns false with failed set when the file
        /// cannot be read, is shorter than two bytes, or yields no sheets. Callers in this file
        /// check failed rather than the return value. missing is set only when the file did not
        /// exist.
        /// </summary>
        private bool ReadPromoSheets(out bool missing, out bool failed, out List<PromoSheet> sheets) {
            missing = false;
            failed = false;
            sheets = new List<PromoSheet>();
            var path = PromoFile();
            // A missing file is not an error. A single sheet with a new code and limit 1 is
            // created and written at once, so the file exists afterwards.
            if (!File.Exists(path)) {
                missing = true;
                var d = new PromoSheet();
                d.Code = NewPromoCode();
                d.Limit = 1;
                sheets.Add(d);
                WritePromoSheets(sheets);
                return true;
            }
            byte[] raw;
            try { raw = File.ReadAllBytes(path); }
            catch { failed = true; return false; }
            if (raw == null || raw.Length < 2) { failed = true; return false; }
            string text;
            try { text = Encoding.UTF8.GetString(raw); }
            catch { failed = true; return false; }
            var migrate = false;
            // If the quoted word sheets appears anywhere in the text, the multi-sheet format is
            // used. Otherwise the whole text is parsed as one older sheet object and flagged for
            // migration, so it is rewritten in the array format.
            if (text.IndexOf("\"sheets\"", StringComparison.Ordinal) >= 0) {
                var objs = ShopTicketSync.ObjectsInArray(raw, "sheets");
                for (var i = 0; i < objs.Count; i++) sheets.Add(ParseSheetObject(objs[i]));
            } else {
                sheets.Add(ParseSheetObject(text));
                migrate = true;
            }
            // An empty sheets array counts as a read failure, not as a reason to create the
            // default sheet.
            if (sheets.Count == 0) { failed = true; return false; }
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < sheets.Count; i++) {
                if (sheets[i] == null) sheets[i] = new PromoSheet();
                // Codes must pass PromoCodeLong and be unique ignoring case. For example, with
                // AB12 followed by ab12, the first keeps its code and the second gets a new one.
                // Any reassignment forces a rewrite so the new codes persist.
                if (!PromoCodeLong(sheets[i].Code) || seen.ContainsKey(sheets[i].Code)) {
                    sheets[i].Code = NewPromoCode();
                    migrate = true;
                }
                seen[sheets[i].Code] = i;
                // An invalid web code only triggers the rewrite; SheetDiskJson assigns the
                // replacement web code during that write.
                if (!OfferWebCodeOk(sheets[i].Web)) migrate = true;
            }
            if (migrate) WritePromoSheets(sheets);
            return true;
        }

        /// <summary>
        /// Serialises one sheet for the file. It first normalises the sheet object in place, so the
        /// caller's instance also receives any new code, new web code or empty lists filled in
        /// here.
        /// </summary>
        private string SheetDiskJson(PromoSheet sheet) {
            if (sheet == null) sheet = new PromoSheet();
            if (!PromoCodeLong(sheet.Code)) sheet.Code = NewPromoCode();
            if (!OfferWebCodeOk(sheet.Web)) sheet.Web = NewOfferWebCode();
            if (sheet.Barcodes == null) sheet.Barcodes = new List<string>();
            if (sheet.Prices == null) sheet.Prices = new List<double>();
            if (sheet.From == null) sheet.From = "";
            if (sheet.Until == null) sheet.Until = "";
            if (sheet.Min < 0) sheet.Min = 0;
            var sb = new StringBuilder();
            sb.Append("{\"code\":").Append(JsonQuote(sheet.Code));
            sb.Append(",\"web\":").Append(JsonQuote(sheet.Web));
            sb.Append(",\"from\":").Append(JsonQuote(sheet.From));
            sb.Append(",\"until\":").Append(JsonQuote(sheet.Until));
            sb.Append(",\"on\":").Append(sheet.On ? "true" : "false");
            sb.Append(",\"min\":").Append(NumInv(sheet.Min));
            sb.Append(",\"qr\":").Append(sheet.Qr ? "true" : "false");
            sb.Append(",\"list\":").Append(sheet.List ? "true" : "false");
            // Limits of zero or below are written as 0.
            sb.Append(",\"limit\":").Append(sheet.Limit > 0 ? sheet.Limit : 0);
            sb.Append(",\"note\":").Append(JsonQuote(CleanPromoNote(sheet.Note)));
            // memberOnly is written only when true, and ParseSheetObject reads its absence as
            // false.
            if (sheet.Member) sb.Append(",\"memberOnly\":true");
            sb.Append(",\"items\":[");
            // Only indices present in both Barcodes and Prices are written, so the longer list is
            // cut short on disk. For example, 3 barcodes and 2 prices write 2 items.
            var count = sheet.Barcodes.Count;
            if (sheet.Prices.Count < count) count = sheet.Prices.Count;
            for (var i = 0; i < count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append("{\"barcode\":").Append(JsonQuote(sheet.Barcodes[i]));
                sb.Append(",\"price\":").Append(NumInv(sheet.Prices[i]));
                sb.Append(PromoItemGrpJson(sheet, i));
                sb.Append('}');
            }
            sb.Append(']');
            // cats and groups are left out when empty.
            if (sheet.Cats != null && sheet.Cats.Count > 0)
                sb.Append(",\"cats\":").Append(PromoCatsJson(sheet.Cats));
            if (sheet.Groups != null && sheet.Groups.Count > 0)
                sb.Append(",\"groups\":").Append(PromoCatsJson(sheet.Groups));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Prunes groups on every sheet, then writes them all under one sheets array and calls
        /// OfferWebTouch after the write. A null or empty list writes nothing, so this method never
        /// writes a file with zero sheets.
        /// </summary>
        private void WritePromoSheets(List<PromoSheet> sheets) {
            if (sheets == null || sheets.Count == 0) return;
            for (var i = 0; i < sheets.Count; i++) PrunePromoGroups(sheets[i]);
            var sb = new StringBuilder();
            sb.Append("{\"sheets\":[");
            for (var i = 0; i < sheets.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append(SheetDiskJson(sheets[i]));
            }
            sb.Append("]}");
            var raw = Encoding.UTF8.GetBytes(sb.ToString());
            if (raw.Length == 0) return;
            WriteAtomic(PromoFile(), raw);
            OfferWebTouch();
        }

        private string SheetViewJson(PromoSheet sheet, bool kept) {
            return SheetViewJson(sheet, kept, false);
        }

        /// <summary>
        /// Builds the client view of one sheet. Unlike SheetDiskJson, it does not invent codes. It
        /// adds the web link fields and the item count n, and for each item it adds the name,
        /// retail price, id and image found through FindProdLite.
        /// </summary>
        private string SheetViewJson(PromoSheet sheet, bool kept, bool liteView) {
            var lite = liteView;
            if (sheet == null) sheet = new PromoSheet();
            if (sheet.Barcodes == null) sheet.Barcodes = new List<string>();
            if (sheet.Prices == null) sheet.Prices = new List<double>();
            if (sheet.From == null) sheet.From = "";
            if (sheet.Until == null) sheet.Until = "";
            if (sheet.Min < 0) sheet.Min = 0;
            var sb = new StringBuilder();
            sb.Append("{\"code\":").Append(JsonQuote(sheet.Code ?? ""));
            // Web fields appear only for a valid web code. webUrl is OfferWebBase followed by that
            // code, and webLive is added only when OfferWebIsLive reports true.
            if (OfferWebCodeOk(sheet.Web)) {
                sb.Append(",\"web\":").Append(JsonQuote(sheet.Web));
                sb.Append(",\"webUrl\":").Append(JsonQuote(OfferWebBase + sheet.Web));
                if (OfferWebIsLive(sheet.Web)) sb.Append(",\"webLive\":true");
            }
            sb.Append(",\"from\":").Append(JsonQuote(sheet.From));
            sb.Append(",\"until\":").Append(JsonQuote(sheet.Until));
            sb.Append(",\"on\":").Append(sheet.On ? "true" : "false");
            sb.Append(",\"min\":").Append(NumInv(sheet.Min));
            sb.Append(",\"qr\":").Append(sheet.Qr ? "true" : "false");
            sb.Append(",\"list\":").Append(sheet.List ? "true" : "false");
            sb.Append(",\"limit\":").Append(sheet.Limit > 0 ? sheet.Limit : 0);
            sb.Append(",\"note\":").Append(JsonQuote(CleanPromoNote(sheet.Note)));
            if (sheet.Member) sb.Append(",\"memberOnly\":true");
            if (kept) sb.Append(",\"kept\":true");
            // Unlike the disk form, cats and groups are always present here, even when empty.
            sb.Append(",\"cats\":").Append(PromoCatsJson(sheet.Cats));
            sb.Append(",\"groups\":").Append(PromoCatsJson(sheet.Groups));
            var count = sheet.Barcodes.Count;
            if (sheet.Prices.Count < count) count = sheet.Prices.Count;
            sb.Append(",\"n\":").Append(count);
            sb.Append(",\"items\":[");
            // A lite view of more than 40 items limits product lookups. Grouped items get no
            // lookup, and only the first 40 ungrouped items are looked up. For example, with 100
            // items of which 10 among the first 50 are grouped, lookups run until 40 ungrouped
            // items are done, and every later item is sent bare. Non-lite views, and views of 40
            // items or fewer, look up every item.
            var enrichAll = lite && count > 40;
            var enrichLeft = 0;
            for (var i = 0; i < count; i++) {
                if (i > 0) sb.Append(',');
                var grouped = sheet.Grps != null && i < sheet.Grps.Count && !string.IsNullOrEmpty(sheet.Grps[i]);
                // Despite its name, enrichLeft counts lookups already made, not lookups remaining.
                var skipWork = enrichAll && (grouped || enrichLeft >= 40);
                if (enrichAll && !skipWork) enrichLeft++;
                // A bare item carries only barcode, price and group, so the client gets no name or
                // retail price for it.
                if (skipWork) {
                    sb.Append("{\"barcode\":").Append(JsonQuote(sheet.Barcodes[i]));
                    sb.Append(",\"price\":").Append(NumInv(sheet.Prices[i]));
                    sb.Append(PromoItemGrpJson(sheet, i));
                    sb.Append('}');
                    continue;
                }
                var nm = "";
                double rt = 0;
                var pid = 0;
                var hit = false;
                var imgJson = "";
                // A lookup that throws is ignored. The item is then sent with an empty name,
                // retail 0 and no id, the same as an unknown barcode.
                try {
                    var p = FindProdLite(sheet.Barcodes[i], "");
                    if (p != null) {
                        hit = true;
                        pid = p.Id;
                        nm = p.Name ?? "";
                        rt = p.Price;
                        if (p.Image != null && p.Image.Length > 0) imgJson = p.Image;
                    }
                } catch {
                }
                sb.Append("{\"barcode\":").Append(JsonQuote(sheet.Barcodes[i]));
                sb.Append(",\"price\":").Append(NumInv(sheet.Prices[i]));
                sb.Append(",\"name\":").Append(JsonQuote(nm));
                sb.Append(",\"retail\":").Append(NumInv(rt));
                sb.Append(PromoItemGrpJson(sheet, i));
                if (hit) sb.Append(",\"id\":").Append(pid);
                if (imgJson.Length > 0) sb.Append(",\"image\":").Append(JsonQuote(imgJson));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private string PromoSheetsJson(List<PromoSheet> sheets, string keptCode) {
            return PromoSheetsJson(sheets, keptCode, false);
        }

        /// <summary>
        /// Wraps the sheet views in one object with ok set to true. When keptCode is given, a
        /// top-level kept flag is added, and the sheet whose code matches it, ignoring case, gets
        /// its own kept flag.
        /// </summary>
        private string PromoSheetsJson(List<PromoSheet> sheets, string keptCode, bool lite) {
            if (sheets == null) sheets = new List<PromoSheet>();
            var hasKept = !string.IsNullOrEmpty(keptCode);
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true");
            if (hasKept) sb.Append(",\"kept\":true");
            sb.Append(",\"sheets\":[");
            for (var i = 0; i < sheets.Count; i++) {
                if (i > 0) sb.Append(',');
                var k = hasKept && sheets[i] != null && string.Equals(sheets[i].Code, keptCode, StringComparison.OrdinalIgnoreCase);
                sb.Append(SheetViewJson(sheets[i], k, lite));
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static void ReadPostedItems(byte[] raw, out List<string> barcodes, out List<double> prices) {
            List<string> grps;
            ReadPostedItems(raw, out barcodes, out prices, out grps);
        }

        /// <summary>
        /// Reads the posted items array into parallel barcode, price and group lists. An item is
        /// skipped when its trimmed barcode is empty or longer than 64 characters, or when
        /// TryPromoPrice rejects its price. A repeated barcode, compared ignoring case, overwrites
        /// the price and group at its first position. For example, A at 5, B at 3 and a at 4 give
        /// barcodes A and B with prices 4 and 3.
        /// </summary>
        private static void ReadPostedItems(byte[] raw, out List<string> barcodes, out List<double> prices, out List<string> grps) {
            grps = new List<string>();
            barcodes = new List<string>();
            prices = new List<double>();
            var objs = ShopTicketSync.ObjectsInArray(raw, "items");
            var idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < objs.Count; i++) {
                var b = PrinterBridge.JsonStr(objs[i], "barcode");
                b = (b ?? "").Trim();
                if (b.Length == 0 || b.Length > 64) continue;
                double pr;
                if (!TryPromoPrice(objs[i], out pr)) continue;
                var g = PrinterBridge.JsonStr(objs[i], "grp") ?? "";
                // A group tag is kept only when it contains a tab and is at most 250 characters
                // long; any other value becomes an empty tag.
                if (g.Length > 250 || g.IndexOf('\t') < 0) g = "";
                int at;
                if (idx.TryGetValue(b, out at)) {
                    prices[at] = pr;
                    grps[at] = g;
                    continue;
                }
                idx[b] = barcodes.Count;
                barcodes.Add(b);
                prices.Add(pr);
                grps.Add(g);
            }
        }

        /// <summary>
        /// Returns the grp member with its leading comma for item i, or an empty string when there
        /// is no tag. Callers can therefore append the result without checking.
        /// </summary>
        private static string PromoItemGrpJson(PromoSheet sheet, int i) {
            if (sheet.Grps == null || i >= sheet.Grps.Count) return "";
            var g = sheet.Grps[i] ?? "";
            if (g.Length <= 0) return "";
            return ",\"grp\":" + JsonQuote(g);
        }

        private HttpRes HandlePromoPricesGet() {
            return HandlePromoPricesGet(null);
        }

        /// <summary>
        /// lite=1 in the query selects the lighter view. member=1 hands the request to
        /// PromoMemberGet before any sheets are read.
        /// </summary>
        private HttpRes HandlePromoPricesGet(HttpReq req) {
            var lite = req != null && QueryVal(req.Path ?? "", "lite") == "1";
            if (req != null && QueryVal(req.Path ?? "", "member") == "1")
                return PromoMemberGet(req);
            bool missing, failed;
            List<PromoSheet> sheets;
            ReadPromoSheets(out missing, out failed, out sheets);
            // A read failure answers with status 200 and ok set to false, so clients must check ok
            // rather than the status.
            if (failed) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
            // Full views call EnsureProductIndex before rendering, and any failure of it is
            // ignored; lite views skip the call.
            if (!lite) {
                try { EnsureProductIndex(); } catch { }
            }
            return Json(200, PromoSheetsJson(sheets, "", lite));
        }

        /// <summary>
        /// Applies a percentage discount to every product in a category and optional subcategory of
        /// one sheet. With rule false, it writes per-item prices tagged with the group key and
        /// records the group. With rule true, it stores the percentage as a category rule in Cats
        /// and removes matching items unless keep is set. The answer merges the catAdd counters
        /// into the normal sheets view.
        /// </summary>
        private HttpRes PromoCatAdd(string text, List<PromoSheet> sheets) {
            var pcode = (PrinterBridge.JsonStr(text, "code") ?? "").Trim().ToUpperInvariant();
            var si = FindSheet(sheets, pcode);
            if (si < 0) return Json(200, "{\"ok\":false,\"error\":\"code\"}");
            var cat = (PrinterBridge.JsonStr(text, "cat") ?? "").Trim();
            var sub = (PrinterBridge.JsonStr(text, "sub") ?? "").Trim();
            // cat is required, and the lengths of both cat and sub are capped by StkExtraDays.
            if (cat.Length == 0 || cat.Length > StkExtraDays || sub.Length > StkExtraDays) return Json(200, "{\"ok\":false,\"error\":\"cat\"}");
            // For this fixed category value, sub is forced to empty, so any posted sub is ignored.
            if (cat == "未分配") sub = "";
            double pct;
            var ps = StocktakeNum(text, "pct");
            // The percentage must parse and lie strictly between 0 and 100. It is then rounded to
            // two decimals away from zero; for example, 33.333 becomes 33.33.
            if (ps.Length == 0 || !double.TryParse(ps, NumberStyles.Any, CultureInfo.InvariantCulture, out pct)
                || !(pct > 0 && pct < 100)) return Json(200, "{\"ok\":false,\"error\":\"pct\"}");
            pct = Math.Round(pct, 2, MidpointRounding.AwayFromZero);
            var keep = ShopTicketSync.JsonBare(text, "keep") == "true";
            var rule = ShopTicketSync.JsonBare(text, "rule") == "true";
            try { EnsureProductIndex(); } catch { }
            // Without a ready product index, the request fails with error index instead of
            // reporting zero matches.
            if (!_prodIdxReady) return Json(200, "{\"ok\":false,\"error\":\"index\"}");
            var src = AcSnapshot();
            var sh = sheets[si];
            if (sh.Barcodes == null) sh.Barcodes = new List<string>();
            if (sh.Prices == null) sh.Prices = new List<double>();
            if (sh.Cats == null) sh.Cats = new List<PromoCat>();
            if (sh.Grps == null) sh.Grps = new List<string>();
            while (sh.Grps.Count < sh.Barcodes.Count) sh.Grps.Add("");
            if (sh.Groups == null) sh.Groups = new List<PromoCat>();
            var grpKey = PromoGrpKey(cat, sub);
            // Maps each barcode to its first position in the sheet, counting only positions that
            // also have a price.
            var exist = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var j = 0; j < sh.Barcodes.Count && j < sh.Prices.Count; j++) {
                var k = sh.Barcodes[j] ?? "";
                if (k.Length > 0 && !exist.ContainsKey(k)) exist[k] = j;
            }
            int match = 0, skipped = 0, added = 0, replaced = 0, kept = 0;
            var nb = new List<string>();
            var np = new List<double>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var inCat = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < src.Count; i++) {
                var p = src[i];
                if (!PromoInCat(p, cat, sub)) continue;
                var bc = (p.Barcode ?? "").Trim();
                if (bc.Length == 0 || bc.Length > 64) continue;
                // A barcode already seen on an earlier product in the scan is counted once; later
                // products carrying it are ignored.
                if (!seen.Add(bc)) continue;
                match++;
                // Products marked NoDiscount still count toward match, but are counted as skipped
                // and get no price.
                if (p.NoDiscount) { skipped++; continue; }
                int at;
                var ex = exist.TryGetValue(bc, out at);
                // In rule mode, no per-item price is computed. Existing items in the category are
                // either kept or collected for removal, with replaced counting the removals.
                // Products not already on the sheet are not added.
                if (rule) {
                    if (ex) {
                        if (keep) kept++;
                        else { inCat.Add(bc); replaced++; }
                    }
                    continue;
                }
                var np2 = PromoPctPrice(p.Price, pct);
                if (ex) {
                    if (keep) kept++;
                    else { sh.Prices[at] = np2; sh.Grps[at] = grpKey; replaced++; }
                    continue;
                }
                nb.Add(bc);
                np.Add(np2);
                added++;
            }
            // The 5000-item cap is checked before anything is appended. Prices already replaced
            // above stay only in this in-memory copy, because the write below is never reached.
            if (!rule && sh.Barcodes.Count + nb.Count > 5000)
                return Json(200, "{\"ok\":false,\"error\":\"toomany\",\"max\":" + 5000
                    + ",\"have\":" + sh.Barcodes.Count + ",\"add\":" + nb.Count + "}");
            if (rule) {
                if (inCat.Count > 0) {
                    var rb = new List<string>();
                    var rp = new List<double>();
                    var rg = new List<string>();
                    // Rebuilds all three lists together so they stay aligned by index, dropping
                    // every item whose barcode was collected.
                    for (var i = 0; i < sh.Barcodes.Count && i < sh.Prices.Count; i++) {
                        if (!inCat.Contains(sh.Barcodes[i] ?? "")) {
                            rb.Add(sh.Barcodes[i]); rp.Add(sh.Prices[i]);
                            rg.Add(i < sh.Grps.Count ? (sh.Grps[i] ?? "") : "");
                        }
                    }
                    sh.Barcodes = rb; sh.Prices = rp; sh.Grps = rg;
                }
                // An existing rule for the same cat and sub is updated in place. New rules are
                // limited to 200 per sheet.
                var ci = FindPromoCat(sh.Cats, cat, sub);
                if (ci >= 0) sh.Cats[ci].Pct = pct;
                else {
                    if (sh.Cats.Count >= 200) return Json(200, "{\"ok\":false,\"error\":\"many\"}");
                    var pc = new PromoCat(); pc.Cat = cat; pc.Sub = sub; pc.Pct = pct;
                    sh.Cats.Add(pc);
                }
            } else {
                sh.Barcodes.AddRange(nb);
                sh.Prices.AddRange(np);
                for (var i = 0; i < nb.Count; i++) sh.Grps.Add(grpKey);
                // The group entry is recorded, or its percentage updated, only when an item was
                // added or replaced. PrunePromoGroups removes it at write time if no item carries
                // its key.
                if (added > 0 || replaced > 0) {
                    var gi = FindPromoCat(sh.Groups, cat, sub);
                    if (gi >= 0) sh.Groups[gi].Pct = pct;
                    else {
                        var pc = new PromoCat(); pc.Cat = cat; pc.Sub = sub; pc.Pct = pct;
                        sh.Groups.Add(pc);
                    }
                }
            }
            // Nothing is written when the request changed nothing, for example when every match
            // was kept.
            if (rule || added > 0 || replaced > 0) WritePromoSheets(sheets);
            var vj = PromoSheetsJson(sheets, "");
            var metaJ = new StringBuilder();
            metaJ.Append("{\"catAdd\":{\"match\":").Append(match);
            metaJ.Append(",\"skipped\":").Append(skipped);
            metaJ.Append(",\"added\":").Append(added);
            metaJ.Append(",\"replaced\":").Append(replaced);
            metaJ.Append(",\"kept\":").Append(kept);
            metaJ.Append(",\"rule\":").Append(rule ? "true" : "false");
            metaJ.Append("},");
            // The counters end with a comma and the view starts with a brace, so dropping that
            // brace splices them into one object, such as
            // {"catAdd":{...},"ok":true,"sheets":[...]}.
            return Json(200, metaJ + vj.Substring(1));
        }

        /// <summary>
        /// Removes the rule for cat and sub from the sheet's Cats, and writes only when such a rule
        /// was found. Items and groups are left unchanged.
        /// </summary>
        private HttpRes PromoCatDrop(string text, List<PromoSheet> sheets) {
            var pcode = (PrinterBridge.JsonStr(text, "code") ?? "").Trim().ToUpperInvariant();
            var si = FindSheet(sheets, pcode);
            if (si < 0) return Json(200, "{\"ok\":false,\"error\":\"code\"}");
            var cat = (PrinterBridge.JsonStr(text, "cat") ?? "").Trim();
            var sub = (PrinterBridge.JsonStr(text, "sub") ?? "").Trim();
            var sh = sheets[si];
            var ci = FindPromoCat(sh.Cats, cat, sub);
            if (ci >= 0) { sh.Cats.RemoveAt(ci); WritePromoSheets(sheets); }
            try { EnsureProductIndex(); } catch { }
            return Json(200, PromoSheetsJson(sheets, ""));
        }

        /// <summary>
        /// The body must be 2 bytes to 4 MiB of UTF-8. Failures at this stage answer 400, unlike
        /// later errors, which answer 200 with ok set to false.
        /// </summary>
        private HttpRes HandlePromoPricesPost(HttpReq req) {
            var raw = req != null ? req.Body : null;
            if (raw == null || raw.Length < 2) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            if (raw.Length > 4 * 1024 * 1024) return Json(400, "{\"ok\":false,\"error\":\"large\"}");
            string text;
            try { text = Encoding.UTF8.GetString(raw); }
            catch { return Json(400, "{\"ok\":false,\"error\":\"body\"}"); }
            var catAdd = ShopTicketSync.JsonBare(text, "catAdd") == "true";
            var catDrop = ShopTicketSync.JsonBare(text, "catDrop") == "true";
            // Category requests reload the sheets inside PromoSheetLock, so the read, change and
            // write run as one step with respect to other posts.
            if (catAdd || catDrop) {
                lock (PromoSheetLock) {
                    bool m2, f3;
                    List<PromoSheet> se;
                    ReadPromoSheets(out m2, out f3, out se);
                    if (f3 || se == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
                    return catAdd ? PromoCatAdd(text, se) : PromoCatDrop(text, se);
                }
            }
            lock (PromoSheetLock) return HandlePromoPricesPostLocked(raw, text);
        }

        /// <summary>
        /// Runs with the lock held. drop deletes a sheet, new creates one, and any other body
        /// updates the sheet named by code. Each path reloads from disk, writes back and answers
        /// with the full sheets view.
        /// </summary>
        private HttpRes HandlePromoPricesPostLocked(byte[] raw, string text) {
            var newReq = ShopTicketSync.JsonBare(text, "new") == "true";
            var dropReq = ShopTicketSync.JsonBare(text, "drop") == "true";
            // A plain update must mention items somewhere in its body; new and drop requests do
            // not need it.
            if (!newReq && !dropReq && text.IndexOf("\"items\"", StringComparison.Ordinal) < 0)
                return Json(400, "{\"ok\":false,\"error\":\"items\"}");
            bool miss, fail;
            List<PromoSheet> sheets;
            ReadPromoSheets(out miss, out fail, out sheets);
            if (fail) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
            if (sheets == null) sheets = new List<PromoSheet>();
            var pcode = (PrinterBridge.JsonStr(text, "code") ?? "").Trim().ToUpperInvariant();
            if (dropReq) {
                var di = FindSheet(sheets, pcode);
                if (di >= 0) sheets.RemoveAt(di);
                // The sheet list is never left empty: if it becomes empty, a fresh default sheet
                // with limit 1 is added, as for a missing file. A drop whose code matches nothing
                // still rewrites the file.
                if (sheets.Count == 0) {
                    var nd = new PromoSheet();
                    nd.Code = NewPromoCode();
                    nd.Limit = 1;
                    sheets.Add(nd);
                }
                WritePromoSheets(sheets);
                try { EnsureProductIndex(); } catch { }
                return Json(200, PromoSheetsJson(sheets, ""));
            }
            if (newReq) {
                // Allows at most 40 sheets; a new request beyond that fails with error many.
                if (sheets.Count >= 40) return Json(200, "{\"ok\":false,\"error\":\"many\"}");
                var ns = new PromoSheet();
                ns.Code = NewPromoCode();
                string pf, pu;
                // A new sheet takes its settings from the body, with these defaults: no dates,
                // gate off with min 0, QR on, list off, limit 1 and an empty note.
                ResolvePromoDays(text, "", "", out pf, out pu);
                ns.From = pf ?? ""; ns.Until = pu ?? "";
                bool on;
                double min;
                ResolvePromoGate(text, false, 0, out on, out min);
                ns.On = on; ns.Min = min;
                bool qr2, list2;
                ResolvePromoPrint(text, true, false, out qr2, out list2);
                ns.Qr = qr2; ns.List = list2;
                ns.Limit = ResolvePromoLimit(text, 1);
                ns.Note = ResolvePromoNote(text, "");
                ns.Member = ShopTicketSync.JsonBare(text, "memberOnly") == "true";
                List<string> nbc;
                List<double> npr;
                List<string> ngr;
                ReadPostedItems(raw, out nbc, out npr, out ngr);
                ns.Barcodes = nbc; ns.Prices = npr; ns.Grps = ngr;
                sheets.Add(ns);
                WritePromoSheets(sheets);
                try { EnsureProductIndex(); } catch { }
                return Json(200, PromoSheetsJson(sheets, ""));
            }
            var si = FindSheet(sheets, pcode);
            if (si < 0) return Json(200, "{\"ok\":false,\"error\":\"code\"}");
            var sheet = sheets[si];
            // cleared is found by plain text search, so it must appear exactly as "cleared":true
            // with no space, though letter case may vary.
            var cleared = text.IndexOf("\"cleared\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            List<string> postedBc;
            List<double> postedPr;
            List<string> postedGrp;
            ReadPostedItems(raw, out postedBc, out postedPr, out postedGrp);
            // An update with no valid items and no cleared flag changes nothing, not even the
            // settings. It replies with the kept flag when the sheet still has items, so the
            // client can tell its list was not wiped.
            if (postedBc.Count == 0 && !cleared) {
                try { EnsureProductIndex(); } catch { }
                return Json(200, PromoSheetsJson(sheets, sheet.Barcodes != null && sheet.Barcodes.Count > 0 ? sheet.Code : ""));
            }
            string nf, nu;
            // Each setting falls back to the sheet's current value when the body leaves it out.
            ResolvePromoDays(text, sheet.From, sheet.Until, out nf, out nu);
            bool on2;
            double min2;
            ResolvePromoGate(text, sheet.On, sheet.Min, out on2, out min2);
            sheet.From = nf ?? ""; sheet.Until = nu ?? "";
            sheet.On = on2; sheet.Min = min2;
            // ResolvePromoPrint writes straight into Qr and List. Member and the web code are not
            // changed on update; only the new-sheet path sets Member.
            ResolvePromoPrint(text, sheet.Qr, sheet.List, out sheet.Qr, out sheet.List);
            sheet.Limit = ResolvePromoLimit(text, sheet.Limit);
            sheet.Note = ResolvePromoNote(text, sheet.Note);
            // Items are replaced wholesale by the posted list, so an update must send every item.
            // cleared with no items empties the sheet.
            sheet.Barcodes = postedBc;
            sheet.Prices = postedPr;
            sheet.Grps = postedGrp;
            WritePromoSheets(sheets);
            try { EnsureProductIndex(); } catch { }
            return Json(200, PromoSheetsJson(sheets, ""));
        }
    }
}
