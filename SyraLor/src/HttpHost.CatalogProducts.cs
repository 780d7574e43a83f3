using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
#if ENABLE_WEBVIEW2
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
#endif

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        private static string JsonBareOrStr(string json, string key)
        {
            string n = JsonNumber(json, key);
            if (n.Length > 0) return n;
            string s = PrinterBridge.JsonStr(json, key);
            if (s.Length > 0) return s;
            // true / false：JsonStr/JsonNumber 都抓不到，取原始值
            int vs, ve;
            if (!FindJsonValueSpan(json, key, out vs, out ve) || vs < 0 || ve <= vs) return "";
            string raw = json.Substring(vs, ve - vs).Trim();
            return raw;
        }

        /// <summary>店行 JSON：在末尾 } 前插入或覆盖 "key":数字</summary>
        private static string PutJsonNumber(string obj, string key, string num)
        {
            if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(num)) return obj;
            int vs, ve;
            if (FindJsonValueSpan(obj, key, out vs, out ve))
                return obj.Substring(0, vs) + num + obj.Substring(ve);
            int end = obj.LastIndexOf('}');
            if (end < 0) return obj;
            return obj.Substring(0, end) + ",\"" + key + "\":" + num + "}";
        }

        /// <summary>店行 JSON：在末尾 } 前插入或覆盖 "key":"字符串"（自动转义）</summary>
        private static string PutJsonString(string obj, string key, string val)
        {
            if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key)) return obj;
            string q = PrinterBridge.JsonQuote(val == null ? "" : val);
            int vs, ve;
            if (FindJsonValueSpan(obj, key, out vs, out ve))
                return obj.Substring(0, vs) + q + obj.Substring(ve);
            int end = obj.LastIndexOf('}');
            if (end < 0) return obj;
            return obj.Substring(0, end) + ",\"" + key + "\":" + q + "}";
        }

        /// <summary>定位 "key" 的值的字符范围 [start,end)；值是字符串时含两侧引号。</summary>
        private static bool FindJsonValueSpan(string json, string key, out int start, out int end)
        {
            start = -1; end = -1;
            if (json == null || key == null) return false;
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            int colon = json.IndexOf(':', i + pat.Length);
            if (colon < 0) return false;
            int j = colon + 1;
            while (j < json.Length && (json[j] == ' ' || json[j] == '\t' || json[j] == '\r' || json[j] == '\n')) j++;
            if (j >= json.Length) return false;
            start = j;
            if (json[j] == '"')
            {
                j++; // 跳过开引号
                while (j < json.Length)
                {
                    if (json[j] == '\\' && j + 1 < json.Length) { j += 2; continue; }
                    if (json[j] == '"') { end = j + 1; return true; }
                    j++;
                }
                return false;
            }
            int k = j;
            while (k < json.Length && json[k] != ',' && json[k] != '}' && json[k] != ']' && json[k] != ' ' && json[k] != '\r' && json[k] != '\n' && json[k] != '\t') k++;
            end = k;
            return end > start;
        }

        // The '{' that opens the object holding position at: the braces of inner objects met on
        // the way back are skipped.
        private static int EnclosingObjectStart(string s, int at)
        {
            int depth = 0;
            for (int j = at; j >= 0; j--)
            {
                if (s[j] == '}') depth++;
                else if (s[j] == '{') { if (depth == 0) return j; depth--; }
            }
            return -1;
        }

        private static string FindProductObject(string shop, string barcode)
        {
            if (shop == null || barcode == null || barcode.Length == 0) return "";
            string needle = "\"" + barcode.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            int searchFrom = 0;
            while (searchFrom < shop.Length)
            {
                int bi = shop.IndexOf(needle, searchFrom, StringComparison.Ordinal);
                if (bi < 0) break;
                int barcodeKey = shop.LastIndexOf("\"barcode\"", bi, StringComparison.OrdinalIgnoreCase);
                if (barcodeKey < 0 || bi - barcodeKey > 40) { searchFrom = bi + needle.Length; continue; }
                int start = EnclosingObjectStart(shop, bi);
                if (start < 0) { searchFrom = bi + needle.Length; continue; }
                int depth = 0;
                int end = -1;
                for (int i = start; i < shop.Length; i++)
                {
                    char c = shop[i];
                    if (c == '{') depth++;
                    else if (c == '}') { depth--; if (depth == 0) { end = i; break; } }
                }
                if (end > start)
                {
                    string item = shop.Substring(start, end - start + 1);
                    // 商品行有 price；交易记录有 ticket_number，勿误匹配
                    if (item.IndexOf("\"price\"", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        item.IndexOf("\"ticket_number\"", StringComparison.OrdinalIgnoreCase) < 0)
                        return item;
                }
                searchFrom = bi + needle.Length;
            }
            return "";
        }

        private static string JsonNumber(string json, string key)
        {
            if (json == null || key == null) return "";
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            int colon = json.IndexOf(':', i + pat.Length);
            if (colon < 0) return "";
            int j = colon + 1;
            while (j < json.Length && (json[j] == ' ' || json[j] == '\t')) j++;
            if (j >= json.Length) return "";
            if (json[j] == '"') return PrinterBridge.JsonStr(json, key);
            int k = j;
            while (k < json.Length)
            {
                char c = json[k];
                if ((c >= '0' && c <= '9') || c == '.' || c == '-' || c == 'e' || c == 'E' || c == '+') { k++; continue; }
                break;
            }
            return json.Substring(j, k - j);
        }

        /// <summary>商品管理左栏：按供应商汇总库存价值，只回价值数字。</summary>
        private HttpRes HandleSupplierValues()
        {
            EnsureProductIndex();
            if (!_prodIdxReady || _prodList == null) return Json(200, "{\"ok\":false,\"ready\":false}");
            long supTicks = 0;
            long supBytes = -1;
            byte[] supBytesBuf = null;
            try
            {
                string path = SuppliersStoreFile();
                if (File.Exists(path))
                {
                    var fi = new FileInfo(path);
                    supTicks = fi.LastWriteTimeUtc.Ticks;
                    supBytes = fi.Length;
                    supBytesBuf = File.ReadAllBytes(path);
                }
            }
            catch { supBytesBuf = null; }
            lock (_prodIdxLock)
            {
                if (_supValJson != null && _supValJson.Length > 0 &&
                    _supValTicks == _prodIdxTicks && _supValBytes == _prodIdxBytes &&
                    _supValSupTicks == supTicks && _supValSupBytes == supBytes)
                    return Json(200, _supValJson);
                string json = BuildSupplierValuesJsonLocked(supBytesBuf, supTicks, supBytes);
                _supValJson = json;
                _supValTicks = _prodIdxTicks;
                _supValBytes = _prodIdxBytes;
                _supValSupTicks = supTicks;
                _supValSupBytes = supBytes;
                return Json(200, json);
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304", Justification = "culture-specific")]
        [SuppressMessage("Microsoft.Globalization", "CA1305", Justification = "culture-specific")]
        private string BuildSupplierValuesJsonLocked(byte[] supData, long supTicks, long supBytes)
        {
            var byName = new Dictionary<string, string>(StringComparer.Ordinal);
            var byCode = new Dictionary<string, string>(StringComparer.Ordinal);
            FillSupplierCanonMaps(supData, byName, byCode);
            bool hasSupTable = byName.Count > 0 || byCode.Count > 0;
            var rows = new Dictionary<string, SupValBucket>(StringComparer.Ordinal);
            int total = 0, stocked = 0;
            double vOk = 0, vSo = 0, vRs = 0;
            var all = _prodList;
            int n = all != null ? all.Count : 0;
            for (int i = 0; i < n; i++)
            {
                var p = all[i];
                if (p == null) continue;
                double cur = p.StockShop + p.StockWh;
                double val = cur * p.Cost;
                if (StockLinkIsChild(p.Id)) val = CodeR(p.StockWh * p.Cost);
                bool so = ProdLiteIsStockout(p);
                string key = hasSupTable
                    ? CanonSupplierBucket(p.Supplier, byName, byCode)
                    : IsUnassignedSupplierToken(p.Supplier) ? "" : (p.Supplier ?? "").Trim().ToLowerInvariant();
                SupValBucket r;
                if (!rows.TryGetValue(key, out r))
                {
                    r = new SupValBucket();
                    rows[key] = r;
                }
                r.N++;
                total++;
                if (so)
                {
                    r.Stockout++;
                    r.OutVal += val;
                    double rq = SupRestockQty(cur, p.MinStock, p.HasMaxStock, p.MaxStock);
                    double rv = rq * (p.Cost > 0 ? p.Cost : 0);
                    r.RsVal += rv;
                    vRs += rv;
                    stocked++;
                    vSo += val;
                }
                else
                {
                    r.OkVal += val;
                    vOk += val;
                }
            }
            string rev = ProdIdxRevLocked() + ":" + supTicks.ToString(CultureInfo.InvariantCulture) + ":" + supBytes.ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"ready\":true");
            sb.Append(",\"total\":").Append(n);
            sb.Append(",\"n\":").Append(total);
            sb.Append(",\"stockout\":").Append(stocked);
            sb.Append(",\"okVal\":").Append(NumRaw(vOk));
            sb.Append(",\"outVal\":").Append(NumRaw(vSo));
            sb.Append(",\"rsVal\":").Append(NumRaw(vRs));
            sb.Append(",\"rev\":").Append(JsonQuote(rev));
            sb.Append(",\"rows\":[");
            bool first = true;
            foreach (var kv in rows)
            {
                if (!first) sb.Append(',');
                first = false;
                var r = kv.Value;
                sb.Append("{\"k\":").Append(JsonQuote(kv.Key ?? ""));
                sb.Append(",\"n\":").Append(r.N);
                sb.Append(",\"stockout\":").Append(r.Stockout);
                sb.Append(",\"okVal\":").Append(NumRaw(r.OkVal));
                sb.Append(",\"outVal\":").Append(NumRaw(r.OutVal));
                sb.Append(",\"rsVal\":").Append(NumRaw(r.RsVal));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// 库存补货量（只给数字）：有上限进货用「上限−库存」；否则「最低−库存」；
        /// 没有最低时，库存为负则补到 0（返回 |库存|），不为负则 0。
        /// </summary>
        private static double SupRestockQty(double cur, double min, bool hasMax, double max)
        {
            if (double.IsNaN(cur) || double.IsInfinity(cur)) cur = 0;
            if (hasMax && max > 0) return Math.Max(0.0, max - cur);
            if (min > 0) return Math.Max(0.0, min - cur);
            return cur < 0 ? -cur : 0.0;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305", Justification = "invariant")]
        private static string NumRaw(double n)
        {
            if (double.IsNaN(n) || double.IsInfinity(n)) return "0";
            return n.ToString("R", CultureInfo.InvariantCulture);
        }

        private void FillSupplierCanonMaps(byte[] data, Dictionary<string, string> byName, Dictionary<string, string> byCode)
        {
            if (data == null || data.Length == 0) return;
            List<string> objs;
            try { objs = ShopTicketSync.ObjectsInArray(data, "suppliers"); }
            catch { return; }
            if (objs == null) return;
            List<KeyValuePair<string, string>> aliasRows = null;
            for (int i = 0; i < objs.Count; i++)
            {
                string o = objs[i];
                if (string.IsNullOrEmpty(o)) continue;
                if (SupplierRowDeleted(o)) continue;
                string name = PrinterBridge.JsonStr(o, "name").Trim();
                string code = PrinterBridge.JsonStr(o, "code").Trim();
                if (name.Length == 0 || IsUnassignedSupplierToken(code) || IsUnassignedSupplierToken(name)) continue;
                string nk = name.ToLowerInvariant();
                if (!byName.ContainsKey(nk)) byName[nk] = name;
                if (o.IndexOf("\"aliases\"", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (aliasRows == null) aliasRows = new List<KeyValuePair<string, string>>();
                    aliasRows.Add(new KeyValuePair<string, string>(o, name));
                }
                if (code.Length == 0) continue;
                string ck = code.ToLowerInvariant();
                if (!byCode.ContainsKey(ck)) byCode[ck] = name;
                bool allDigits = true;
                for (int j = 0; j < code.Length; j++)
                {
                    if (code[j] < '0' || code[j] > '9') { allDigits = false; break; }
                }
                int codeNum;
                if (allDigits && int.TryParse(code, out codeNum))
                {
                    string nn = codeNum.ToString(CultureInfo.InvariantCulture);
                    if (!byCode.ContainsKey(nn)) byCode[nn] = name;
                    if (nn.Length < 2 && !byCode.ContainsKey("0" + nn)) byCode["0" + nn] = name;
                }
            }
            if (aliasRows != null)
            {
                for (int a = 0; a < aliasRows.Count; a++)
                {
                    var ar = aliasRows[a];
                    AddSupplierAliasNames(ar.Key, ar.Value, byName);
                }
            }
        }

        private static void AddSupplierAliasNames(string obj, string name, Dictionary<string, string> byName)
        {
            int ai = obj.IndexOf("\"aliases\"", StringComparison.OrdinalIgnoreCase);
            if (ai < 0) return;
            int lb = obj.IndexOf('[', ai);
            if (lb < 0) return;
            int depth = 0;
            int rb = -1;
            for (int i = lb; i < obj.Length; i++)
            {
                if (obj[i] == '[') depth++;
                else if (obj[i] == ']') { depth--; if (depth == 0) { rb = i; break; } }
            }
            if (rb < 0) return;
            int p = lb + 1;
            while (p < rb)
            {
                if (obj[p] != '"') { p++; continue; }
                int qs = p + 1;
                int q = qs;
                while (q < rb)
                {
                    if (obj[q] == '\\') { q += 2; continue; }
                    if (obj[q] == '"') break;
                    q++;
                }
                if (q >= rb) break;
                string alias = obj.Substring(qs, q - qs).Trim();
                if (alias.Length > 0)
                {
                    string key = alias.ToLowerInvariant();
                    if (!byName.ContainsKey(key)) byName[key] = name;
                }
                p = q + 1;
            }
        }

        private static string CanonSupplierBucket(string raw, Dictionary<string, string> byName, Dictionary<string, string> byCode)
        {
            if (IsUnassignedSupplierToken(raw)) return "";
            string t = raw.Trim();
            string tl = t.ToLowerInvariant();
            if (byName != null)
            {
                string canon;
                if (byName.TryGetValue(tl, out canon) && !string.IsNullOrEmpty(canon))
                    return canon.ToLowerInvariant();
            }
            if (byCode != null)
            {
                string canon;
                if (byCode.TryGetValue(tl, out canon) && !string.IsNullOrEmpty(canon))
                    return canon.ToLowerInvariant();
                bool digits = t.Length > 0;
                for (int i = 0; i < t.Length; i++)
                {
                    if (t[i] < '0' || t[i] > '9') { digits = false; break; }
                }
                if (digits)
                {
                    int nn;
                    if (int.TryParse(t, out nn))
                    {
                        string nns = nn.ToString(CultureInfo.InvariantCulture);
                        if (byCode.TryGetValue(nns, out canon) && !string.IsNullOrEmpty(canon))
                            return canon.ToLowerInvariant();
                        if (nns.Length < 2 && byCode.TryGetValue("0" + nns, out canon) && !string.IsNullOrEmpty(canon))
                            return canon.ToLowerInvariant();
                    }
                }
            }
            return "";
        }

        private static string WithStockoutCodes(string item, string[] codes)
        {
            if (string.IsNullOrEmpty(item) || codes == null || codes.Length == 0) return item;
            int end = item.LastIndexOf('}');
            if (end < 0) return item;
            string arr = CodesJsonArray(codes);
            return item.Substring(0, end) + ",\"codes\":" + arr + item.Substring(end);
        }

        private string[] StockoutCodesOf(string obj)
        {
            if (string.IsNullOrEmpty(obj)) return null;
            string bc = PrinterBridge.JsonStr(obj, "barcode");
            string id = JsonNumber(obj, "id");
            try
            {
                lock (_prodIdxLock)
                {
                    if (_prodByBc != null || _prodById != null)
                    {
                        ProdLite p = FindProdLiteLocked(bc, id);
                        if (p != null && p.Codes != null) return p.Codes;
                    }
                }
            }
            catch { }
            try { return ParseCodesJson(obj, bc); }
            catch { return null; }
        }

        /// <summary>商品管理侧栏计数：类别→子类别→数量（一次）。</summary>
        private HttpRes HandleCatalogCounts()
        {
            EnsureProductIndex();
            if (!_prodIdxReady || _prodList == null)
                return Json(200, "{\"ok\":false,\"ready\":false}");
            lock (_catCntGate)
            {
                string rev;
                int total;
                lock (_prodIdxLock)
                {
                    rev = ProdIdxRevLocked();
                    total = _prodList != null ? _prodList.Count : 0;
                }
                long now = DateTime.UtcNow.Ticks;
                if (_catCntJson.Length > 0 && _catCntRev == rev && _catCntCount == total &&
                    now - _catCntAt < WhShareQuietTicks)
                    return Json(200, _catCntJson);
                string cj = BuildCatalogCountsJson();
                if (cj == null) return Json(200, "{\"ok\":false,\"ready\":false}");
                _catCntJson = cj;
                _catCntRev = rev;
                _catCntCount = total;
                _catCntAt = now;
                return Json(200, cj);
            }
        }

        private string BuildCatalogCountsJson()
        {
            string[] cats;
            string[] subs;
            int n = 0;
            string rev;
            int total;
            lock (_prodIdxLock)
            {
                var list = _prodList;
                if (list == null) return null;
                total = list.Count;
                cats = new string[total];
                subs = new string[total];
                for (int i = 0; i < total; i++)
                {
                    var p = list[i];
                    if (p == null || p.Gone) continue;
                    cats[n] = p.Category;
                    subs[n] = p.Sub;
                    n++;
                }
                rev = ProdIdxRevLocked();
            }
            return BuildCatalogCountsJson(cats, subs, n, rev);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304")]
        [SuppressMessage("Microsoft.Globalization", "CA1305")]
        [SuppressMessage("Microsoft.Globalization", "CA1307")]
        private static string BuildCatalogCountsJson(string[] cats, string[] subs, int n, string rev)
        {
            var byCat = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            var catOrder = new List<string>();
            for (int i = 0; i < n; i++)
            {
                string cat = cats[i];
                if (string.IsNullOrEmpty(cat)) cat = "未分配";
                string sub = subs[i];
                if (string.IsNullOrEmpty(sub)) sub = "-";
                Dictionary<string, int> subM;
                if (!byCat.TryGetValue(cat, out subM))
                {
                    subM = new Dictionary<string, int>(StringComparer.Ordinal);
                    byCat[cat] = subM;
                    catOrder.Add(cat);
                }
                int c;
                subM.TryGetValue(sub, out c);
                subM[sub] = c + 1;
            }
            var sb = new StringBuilder(4096);
            sb.Append("{\"ok\":true,\"ready\":true,\"total\":").Append(n);
            sb.Append(",\"rev\":").Append(JsonQuote(rev + ":" + n.ToString(CultureInfo.InvariantCulture)));
            sb.Append(",\"rows\":[");
            bool first = true;
            for (int i = 0; i < catOrder.Count; i++)
            {
                string cat = catOrder[i];
                var subM = byCat[cat];
                foreach (var kv in subM)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('[').Append(JsonQuote(cat)).Append(',').Append(JsonQuote(kv.Key))
                      .Append(',').Append(kv.Value).Append(']');
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private HttpRes HandleCatalogProducts(HttpReq req)
        {
            string path = req != null ? req.Path : "";
            string cat = (QueryVal(path, "cat") ?? "").Trim();
            string sub = (QueryVal(path, "sub") ?? "").Trim();
            string q = (QueryVal(path, "q") ?? "").Trim();
            string nl = (QueryVal(path, "nl") ?? "").Trim().ToLowerInvariant();
            if (nl != "es" && nl != "ca") nl = "zh";
            string known = QueryVal(path, "known") ?? "";
            string subs = QueryVal(path, "subs") ?? "";
            int offset = 0, limit = ProdCodeMaxLen;
            int.TryParse(QueryVal(path, "offset"), out offset);
            int.TryParse(QueryVal(path, "limit"), out limit);
            if (offset < 0) offset = 0;
            if (limit < 1) limit = ProdCodeMaxLen;
            if (limit > 400) limit = 400;
            if (cat.Length == 0) cat = "未分配";
            EnsureProductIndex();
            if (!_prodIdxReady || _prodList == null)
                return Json(200, "{\"ok\":false,\"ready\":false}");
            string rev;
            int total;
            lock (_prodIdxLock) { rev = ProdIdxRevLocked(); total = _prodList != null ? _prodList.Count : 0; }
            bool subIsAll = sub.Length == 0;
            bool ucIsUnassigned = string.Equals(cat, "未分配", StringComparison.Ordinal);
            bool subIsUnassigned = sub == "-";
            string knownKey = (subIsAll && ucIsUnassigned) ? known : "";
            string subsKey = subIsUnassigned ? subs : "";
            string ck = cat + "\u0001" + sub + "\u0001" + knownKey + "\u0001" + subsKey + "\u0001" + nl;

            ProdLite[] sorted = null;
            lock (_catProdGate)
            {
                long catNow = DateTime.UtcNow.Ticks;
                if (_catProdRev != rev || _catProdCount != total ||
                    catNow - _catProdAt >= WhShareQuietTicks || _catProdCache.Count > 64)
                {
                    _catProdCache.Clear();
                    _catProdRev = rev;
                    _catProdCount = total;
                    _catProdAt = catNow;
                }
                _catProdCache.TryGetValue(ck, out sorted);
            }
            if (sorted == null)
            {
                int n;
                ProdLite[] arr;
                lock (_prodIdxLock)
                {
                    var all = _prodList;
                    if (all == null) return Json(200, "{\"ok\":false,\"ready\":false}");
                    n = all.Count;
                    arr = new ProdLite[n];
                    all.CopyTo(arr, 0);
                }
                var filtered = FilterCatalogProducts(arr, n, cat, sub,
                    subIsAll && ucIsUnassigned ? SplitCatalogKeys(known) : null,
                    subIsUnassigned ? SplitCatalogKeys(subs) : null);
                sorted = CatSortGroup(filtered, nl);
                lock (_catProdGate)
                {
                    if (_catProdRev == rev && _catProdCount == total)
                        _catProdCache[ck] = sorted;
                }
            }
            ProdLite[] show = sorted;
            if (q.Length > 0)
                show = FilterCatalogProductsByText(sorted, q);
            int tot = show.Length;
            int start = offset > tot ? tot : offset;
            int end = start + limit;
            if (end > tot) end = tot;
            var sb = new StringBuilder(256 + (end - start) * 420);
            sb.Append("{\"ok\":true,\"ready\":true,\"offset\":").Append(start);
            sb.Append(",\"n\":").Append(end - start);
            sb.Append(",\"total\":").Append(tot);
            sb.Append(",\"rev\":").Append(JsonQuote(rev + ":" + total.ToString(CultureInfo.InvariantCulture)));
            sb.Append(",\"products\":[");
            for (int i = start; i < end; i++)
            {
                if (i > start) sb.Append(',');
                sb.Append(ProdLiteObjectJson(show[i]));
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        private static HashSet<string> SplitCatalogKeys(string raw)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw)) return set;
            foreach (string part in raw.Split('\n'))
            {
                if (!string.IsNullOrEmpty(part)) set.Add(part);
            }
            return set;
        }

        private static ProdLite[] FilterCatalogProducts(ProdLite[] all, int n,
            string cat, string sub, HashSet<string> known, HashSet<string> subs)
        {
            bool subIsAll = string.IsNullOrEmpty(sub);
            bool ucIsUnassigned = string.Equals(cat, "未分配", StringComparison.Ordinal);
            bool subIsUnassigned = sub == "-";
            var matched = new List<ProdLite>();
            for (int i = n - 1; i >= 0; i--)
            {
                var p = all[i];
                if (p == null || p.Gone) continue;
                string pc = p.Category;
                if (string.IsNullOrEmpty(pc)) pc = "未分配";
                bool hit;
                if (subIsAll && ucIsUnassigned)
                    hit = string.Equals(pc, "未分配", StringComparison.Ordinal) ||
                          (known != null && known.Count > 0 && !known.Contains(pc));
                else hit = string.Equals(pc, cat, StringComparison.Ordinal);
                if (!hit) continue;
                if (!subIsAll)
                {
                    string ps = p.Sub;
                    if (string.IsNullOrEmpty(ps)) ps = "-";
                    if (subIsUnassigned)
                    {
                        if (ps != "-" && (subs == null || subs.Contains(ps))) continue;
                    }
                    else if (!string.Equals(ps, sub, StringComparison.Ordinal)) continue;
                }
                matched.Add(p);
            }
            return matched.ToArray();
        }

        private static ProdLite[] FilterCatalogProductsByText(ProdLite[] group, string q)
        {
            var sorted = new List<ProdLite>();
            for (int j = 0; j < group.Length; j++)
            {
                ProdLite p = group[j];
                if (p == null) continue;
                if (!TextHas(p.Name, q) && !TextHas(p.NameZh, q) && !TextHas(p.NameEs, q) &&
                    !TextHas(p.Barcode, q) && !TextHas(p.ShortCode, q)) continue;
                sorted.Add(p);
            }
            return sorted.ToArray();
        }

        private static bool TextHas(string s, string q)
        {
            return !string.IsNullOrEmpty(s) && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string CatSortName(ProdLite p, string nl)
        {
            if (p == null) return "";
            string zh = (p.NameZh ?? "").Trim();
            string es = (p.NameEs ?? "").Trim();
            string name = p.Name ?? "";
            if (nl == "zh") return zh.Length > 0 ? zh : name;
            string dn = es.Length > 0 ? es : (name.Trim().Length > 0 ? name : zh);
            return dn ?? "";
        }
    }
}
