/*
 * Serves several host endpoints: a two-step confirmed toggle for voice-allowed settings, a guard
 * that puts indFixed/indSub back to their on-disk values, a bin view over the product index, and a
 * held-stocktake store. Held stocktakes are forwarded to the master when this hub is a slave. On
 * the master, GET lists summaries, and POST with op hold, claim or delete does read, change and
 * atomic rewrite of held-stocktakes.json under _heldStkLock. Holds stay as raw JSON text and are
 * read shallowly through HeldStkTop, HeldStkStr and HeldStkUnquote. The gone list and
 * _heldStkClaimed make re-sends and re-claims answer consistently instead of duplicating or losing
 * a hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---------- 指撥開關：先發確認碼，帶碼再送一次才真正寫入 ----------
        private HttpRes IndToggle(HttpReq req, string method)
        {
            // Slave hubs answer with an error instead of writing, so confirmation tokens and the
            // settings write live only on a non-slave hub.
            if (method != "POST") return Json(405, "{\"ok\":false}");
            if (HubKind() == "slave") return Json(200, "{\"ok\":false,\"error\":\"slave\"}");

            // Anything that does not parse to a JSON object, including a JSON array or a bare
            // value, is rejected with 400.
            var body = WsParse(BodyText(req.Body)) as Dictionary<string, object>;
            if (body == null) return Json(400, "{\"ok\":false,\"error\":\"body\"}");
            if (!CrOwnerAllowed(req, body)) return Json(200, "{\"ok\":false,\"error\":\"perm\"}");

            string key = WsStr(body, "key") ?? "";
            // Only keys in IndDefaults.Voice can be changed through this path; any other key is
            // sent to the settings page via "goto".
            if (!IndDefaults.Voice.Contains(key))
                return Json(200, "{\"ok\":false,\"error\":\"not_allowed\",\"goto\":\"settings\"}");

            // IndTyped converts the raw value to the key's type, and null means it could not.
            // valueStr is the text form that binds a token to this exact value.
            object value = IndTyped(key, WsGet(body, "value"));
            if (value == null) return Json(400, "{\"ok\":false,\"error\":\"value\"}");
            string valueStr = IndStr(value);
            // The authenticated request user wins; the body's "user" field is used only when the
            // request carries no user name.
            string user = string.IsNullOrEmpty(req.UserName) ? (WsStr(body, "user") ?? "") : req.UserName;
            string token = WsStr(body, "confirmToken") ?? "";
            long now = DateTime.UtcNow.Ticks;

            // _indTokens maps token to [key, valueStr, expiry ticks, user] and is touched only
            // inside this lock. Expired entries are pruned on every call before any lookup, so a
            // late token is already gone when it is checked.
            lock (_indTokens)
            {
                var expired = new List<string>();
                foreach (var kv in _indTokens)
                {
                    if (long.Parse(kv.Value[2], CultureInfo.InvariantCulture) < now) expired.Add(kv.Key);
                }
                foreach (var k in expired) _indTokens.Remove(k);

                // First step: with no token, a fresh one is minted and returned together with the
                // current and requested values, and nothing is written.
                if (token.Length == 0)
                {
                    // The 12 random bytes become 24 lowercase hex characters once BitConverter's
                    // dashes are removed.
                    var raw = new byte[12];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
                    string fresh = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
                    // 確認碼 60 秒有效
                    _indTokens[fresh] = new string[] {
                        key, valueStr, (now + 600000000L).ToString(CultureInfo.InvariantCulture), user
                    };
                    // expiresIn 60 matches the stored expiry of now + 600,000,000 ticks at 100 ns
                    // each. "from" is the current effective value typed like the new one, and
                    // "risk" marks keys listed in IndDefaults.Risk.
                    return Json(200, "{\"ok\":true,\"need\":\"confirm\",\"confirmToken\":" + JsonQuote(fresh)
                        + ",\"expiresIn\":60,\"key\":" + JsonQuote(key)
                        + ",\"value\":" + IndJsonOf(value)
                        + ",\"from\":" + IndJsonOf(IndTyped(key, IndEffNow(key)))
                        + ",\"risk\":" + (IndDefaults.Risk.Contains(key) ? "true" : "false") + "}");
                }

                string[] rec;
                // Second step: the token must still exist and must have been issued for the same
                // key and the same value text, so a token minted for one value cannot confirm
                // another.
                if (!_indTokens.TryGetValue(token, out rec) || rec[0] != key || rec[1] != valueStr)
                    return Json(200, "{\"ok\":false,\"error\":\"token\"}");
                // The token is removed before the write, so each token confirms at most one
                // attempt, even if the write below fails.
                _indTokens.Remove(token);
            }

            // A voice-allowed key that is not in InSettings still goes through both steps, but it
            // ends here with go_settings and its token already spent.
            if (!IndDefaults.InSettings.Contains(key))
                return Json(200, "{\"ok\":false,\"error\":\"go_settings\",\"goto\":\"settings\",\"key\":" + JsonQuote(key) + "}");

            // The pre-write value is captured here because the log's "from" must reflect the state
            // before IndSsWrite.
            string before = IndEffNow(key);
            var patch = new Dictionary<string, string>(StringComparer.Ordinal);
            patch[key] = IndJsonOf(value);
            // A failed store write returns 503 and skips the log, so the log records only writes
            // that succeeded.
            if (!IndSsWrite(patch)) return Json(503, "{\"ok\":false,\"error\":\"store_write\"}");

            // Logging is best effort, and any exception is swallowed so the already-saved change
            // is still reported as done. Each entry is one JSON line in UTF-8 without a BOM.
            try
            {
                var log = new Dictionary<string, object>(StringComparer.Ordinal);
                log["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                log["by"] = user;
                log["via"] = "torrelor-ai";
                log["key"] = key;
                log["from"] = IndTyped(key, before);
                log["to"] = value;
                File.AppendAllText(Path.Combine(StoreDir(), "ind-toggle-log.jsonl"), IndJsonOf(log) + "\n", new UTF8Encoding(false));
            }
            catch { }

            return Json(200, "{\"ok\":true,\"done\":true,\"key\":" + JsonQuote(key) + ",\"value\":" + IndJsonOf(value) + "}");
        }

        // 進來的設定檔若改掉 indFixed / indSub，改回磁碟上的值；無需改動回 null
        private byte[] IndKeepFixed(byte[] incoming, byte[] disk)
        {
            try
            {
                // A null buffer, like any exception below, yields null, which means the incoming
                // bytes are used as they are.
                if (incoming == null || disk == null) return null;
                // BOMs are stripped so raw key lookups start at the JSON text.
                string inText = IndStripBom(Encoding.UTF8.GetString(incoming));
                string diskText = IndStripBom(Encoding.UTF8.GetString(disk));
                string diskFixed = IndSsGetRaw(diskText, "indFixed");
                string diskSub = IndSsGetRaw(diskText, "indSub");
                string inFixed = IndSsGetRaw(inText, "indFixed");
                string inSub = IndSsGetRaw(inText, "indSub");
                // If the disk has no indFixed but the incoming text adds a non-empty one, the
                // protected value becomes "{}" and the addition is reset. An incoming "{}" is left
                // alone. indSub follows the same rule with an empty string.
                if (diskFixed == null && inFixed != null && inFixed.Trim() != "{}") diskFixed = "{}";
                if (diskSub == null && inSub != null && inSub.Trim() != "\"\"") diskSub = "\"\"";
                // Nothing is protected when neither field exists on disk and nothing needs
                // resetting.
                if (diskFixed == null && diskSub == null) return null;

                bool changed = false;
                string text = inText;
                // The comparison is on raw text, so a value that differs only in spacing also
                // counts as changed and is replaced by the disk text.
                if (diskFixed != null && inFixed != diskFixed)
                {
                    // A null from IndSsSetRaw means the field could not be set; that field is
                    // skipped and the text stays as it was.
                    string next = IndSsSetRaw(text, "indFixed", diskFixed);
                    if (next != null) { text = next; changed = true; }
                }
                if (diskSub != null && inSub != diskSub)
                {
                    string next = IndSsSetRaw(text, "indSub", diskSub);
                    if (next != null) { text = next; changed = true; }
                }
                // Encoding.UTF8.GetBytes writes no BOM, so a BOM stripped from the incoming text
                // is not restored.
                return changed ? Encoding.UTF8.GetBytes(text) : null;
            }
            catch { return null; }
        }

        // ---------- 儲位：無 bin 參數回各儲位件數；有則列出該儲位商品（最多 500） ----------
        private HttpRes HandleWhBins(HttpReq req)
        {
            string path = req == null ? "" : (req.Path ?? "");
            // The bin and kind come from the query string. kind=wh selects warehouse bins, and any
            // other kind, or none, selects shop bins.
            string bin = (QueryVal(path, "bin") ?? "").Trim();
            bool wh = (QueryVal(path, "kind") ?? "") == "wh";
            // Failures while building the index are ignored here; the readiness check below
            // decides the answer.
            try { EnsureProductIndex(); } catch { }

            ProdLite[] all;
            lock (_prodIdxLock)
            {
                // A snapshot is copied under the lock so the loops below run without holding
                // _prodIdxLock.
                if (!_prodIdxReady || _prodList == null) return Json(200, "{\"ok\":false,\"ready\":false}");
                all = _prodList.ToArray();
            }

            // Count mode: for each bin it counts non-gone products, separately for shop and
            // warehouse. Keys are trimmed and case-insensitive, so "A1" and "a1 " share one count
            // under the spelling seen first.
            if (bin.Length == 0)
            {
                var shopCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var whCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in all)
                {
                    if (p == null || p.Gone) continue;
                    string shopBin = (p.ShopBin ?? "").Trim();
                    string whBin = (p.WhBin ?? "").Trim();
                    int n;
                    // TryGetValue leaves n at 0 for a bin not yet seen, so the first product
                    // stores 1.
                    if (shopBin.Length > 0) { shopCounts.TryGetValue(shopBin, out n); shopCounts[shopBin] = n + 1; }
                    if (whBin.Length > 0) { whCounts.TryGetValue(whBin, out n); whCounts[whBin] = n + 1; }
                }
                var outSb = new StringBuilder("{\"ok\":true,\"shop\":");
                WhBinCountJson(outSb, shopCounts);
                outSb.Append(",\"wh\":");
                WhBinCountJson(outSb, whCounts);
                outSb.Append('}');
                return Json(200, outSb.ToString());
            }

            var items = new StringBuilder();
            int count = 0;
            // List mode scans in index order and stops after 500 matches; later matches are not
            // reported.
            for (int i = 0; i < all.Length && count < 500; i++)
            {
                var p = all[i];
                if (p == null || p.Gone) continue;
                // bin is non-empty here, so products with an empty bin of the chosen kind never
                // match.
                string pBin = ((wh ? p.WhBin : p.ShopBin) ?? "").Trim();
                if (!string.Equals(pBin, bin, StringComparison.OrdinalIgnoreCase)) continue;
                if (count > 0) items.Append(',');
                items.Append("{\"id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture));
                items.Append(",\"barcode\":").Append(JsonQuote(p.Barcode ?? ""));
                // The name falls back to NameEs when Name is empty. nameZh and image are emitted
                // only when present.
                items.Append(",\"name\":").Append(JsonQuote(string.IsNullOrEmpty(p.Name) ? (p.NameEs ?? "") : p.Name));
                if (!string.IsNullOrEmpty(p.NameZh)) items.Append(",\"nameZh\":").Append(JsonQuote(p.NameZh));
                items.Append(",\"shop\":").Append(NumInv(p.StockShop));
                items.Append(",\"wh\":").Append(NumInv(p.StockWh));
                items.Append(",\"shopBin\":").Append(JsonQuote(p.ShopBin ?? ""));
                items.Append(",\"warehouseBin\":").Append(JsonQuote(p.WhBin ?? ""));
                // Image values of 400 characters or more are left out of the item.
                if (!string.IsNullOrEmpty(p.Image) && p.Image.Length < 400) items.Append(",\"image\":").Append(JsonQuote(p.Image));
                items.Append('}');
                count++;
            }
            return Json(200, "{\"ok\":true,\"bin\":" + JsonQuote(bin) + ",\"kind\":\"" + (wh ? "wh" : "shop") + "\",\"items\":[" + items.ToString() + "]}");
        }

        private static void WhBinCountJson(StringBuilder sb, Dictionary<string, int> m)
        {
            // Writes the map as a JSON object of bin to count; an empty map gives "{}".
            sb.Append('{');
            bool first = true;
            foreach (var kv in m)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append('}');
        }

        // ---------- 暫存盤點：副機轉送主機，主機存 held-stocktakes.json ----------
        private string HeldStocktakesFile()
        {
            // Every caller in this file reads or writes this path while holding _heldStkLock.
            return Path.Combine(StoreDir(), "held-stocktakes.json");
        }

        private HttpRes HandleHeldStocktakes(string method, HttpReq req, bool loop, string device, string kind)
        {
            // A slave keeps no held stocktakes: it relays the same method and body to the master,
            // adding the access code, and passes the master's reply through with status 200.
            if (HubKind() == "slave")
            {
                string master = MasterBaseUrl();
                if (master.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"net\"}");
                string code = PeerAccessCode();
                string url = master + "/api/held-stocktakes?" + MasterAuth(code);
                string fwd = method == "POST" ? BodyText(req != null ? req.Body : null) : null;
                // For loop requests the hold is stamped with this slave's id as viaDev, and
                // HeldStkPut on the master records that id instead of the forwarding peer's.
                if (fwd != null && loop) fwd = HeldStkStampFromSlave(fwd, _deviceId ?? "");
                string resp = null;
                try { resp = FetchRemoteJson(method, url, fwd, code, _deviceId, "pc", "", SlvMirFirstMs); }
                catch { resp = null; }
                // No reply or a failed fetch becomes error "net"; this path never returns a
                // partial result.
                if (string.IsNullOrEmpty(resp)) return Json(200, "{\"ok\":false,\"error\":\"net\"}");
                return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(resp));
            }

            // On the master, GET lists held stocktakes and POST dispatches on "op"; other methods
            // get 405.
            if (method == "GET") return HeldStkList();
            if (method != "POST") return Json(405, "{\"ok\":false}");

            byte[] raw = req != null ? req.Body : null;
            if (raw == null || raw.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // 4198400 is 4194304 + 4096: the body may exceed HeldStkPut's 4 MiB per-hold limit by
            // 4 KiB, leaving room for the envelope around "hold".
            if (raw.Length > 4198400) return Json(413, "{\"ok\":false,\"error\":\"too_large\"}");

            // The BOM is trimmed after the whitespace trim, since it may follow leading
            // whitespace.
            string text = BodyText(raw).Trim().TrimStart('\uFEFF');
            var top = HeldStkTop(text);
            if (top == null) return Json(400, "{\"ok\":false,\"error\":\"bad\"}");

            string op = HeldStkStr(top, "op");
            // Loop requests use this host's own id and kind "pc"; other requests use the
            // caller-supplied device and kind.
            string dev = loop ? (_deviceId ?? "") : (device ?? "").Trim();
            if (op == "hold")
            {
                string hold;
                if (!top.TryGetValue("hold", out hold)) return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
                return HeldStkPut(hold, dev, loop ? "pc" : NormalizeKindSafe(kind));
            }
            // claim removes the hold and returns it; delete removes it without returning it.
            if (op == "claim" || op == "delete")
            {
                string uid = HeldStkStr(top, "uid").Trim();
                if (!HeldStkUidOk(uid)) return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
                return HeldStkTake(uid, op == "claim", dev);
            }
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        private static string NormalizeKindSafe(string kind)
        {
            // A null kind becomes empty. Otherwise it is trimmed, lowercased and cut to at most 20
            // characters.
            string k = (kind ?? "").Trim().ToLowerInvariant();
            if (k.Length > 20) k = k.Substring(0, 20);
            return k;
        }

        private static bool HeldStkUidOk(string uid)
        {
            // A valid uid has 1 to 100 characters, all ASCII letters, digits, '-', '_' or '.'. For
            // example "a-1.b" passes and "a b" fails.
            if (string.IsNullOrEmpty(uid) || uid.Length > 100) return false;
            foreach (char c in uid)
            {
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || c == '-' || c == '_' || c == '.';
                if (!ok) return false;
            }
            return true;
        }

        // 副機轉送時在 hold 物件開頭補上 viaDev，主機才記得是哪一台送來的
        private static string HeldStkStampFromSlave(string body, string slaveDev)
        {
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(slaveDev)) return body;
            // This is plain text insertion, not a parse. In {"op":"hold","hold":{"uid":"x"}} the
            // first match is the op value, but the next '{' still opens the hold, which gives
            // {"op":"hold","hold":{"viaDev":"D","uid":"x"}}.
            int at = body.IndexOf("\"hold\"", StringComparison.Ordinal);
            if (at < 0) return body;
            int brace = body.IndexOf('{', at);
            if (brace < 0) return body;
            return body.Substring(0, brace + 1) + "\"viaDev\":" + JsonQuote(slaveDev) + "," + body.Substring(brace + 1);
        }

        // 讀檔失敗或格式壞回 null（不覆寫原檔）；檔案不存在回空清單
        private HeldStkFile HeldStkRead()
        {
            var file = new HeldStkFile();
            string path = HeldStocktakesFile();
            if (!File.Exists(path)) return file;
            byte[] raw;
            try { raw = File.ReadAllBytes(path); }
            catch { return null; }
            // An empty file counts as unreadable (null) rather than as an empty list, so callers
            // refuse to write over it.
            if (raw.Length == 0) return null;

            string text = Encoding.UTF8.GetString(raw).Trim().TrimStart('\uFEFF');
            var top = HeldStkTop(text);
            if (top == null) return null;
            string holds;
            // "holds" must exist and be an array. Its elements are kept as raw JSON text.
            if (!top.TryGetValue("holds", out holds) || holds.Length < 2 || holds[0] != '[') return null;
            file.Holds = HeldStkArrayItems(holds);

            string gone;
            // "gone" is optional. Its entries are quoted uids whose quotes are cut off without
            // unescaping, which is enough because HeldStkUidOk admits no character JSON escapes.
            if (top.TryGetValue("gone", out gone) && gone.Length >= 2 && gone[0] == '[')
            {
                var goneItems = HeldStkArrayItems(gone);
                for (int i = 0; i < goneItems.Count; i++)
                {
                    string uid = goneItems[i].Trim();
                    if (uid.Length >= 2 && uid[0] == '"') uid = uid.Substring(1, uid.Length - 2);
                    if (uid.Length > 0) file.Gone.Add(uid);
                }
            }
            return file;
        }

        private bool HeldStkWrite(HeldStkFile f)
        {
            var sb = new StringBuilder();
            sb.Append("{\"gone\":[");
            // Only the last 500 gone uids are kept. With 503 entries, indices 3 to 502 are written
            // and the three oldest drop off.
            int start = f.Gone.Count > 500 ? f.Gone.Count - 500 : 0;
            for (int i = start; i < f.Gone.Count; i++)
            {
                if (i > start) sb.Append(',');
                sb.Append(JsonQuote(f.Gone[i]));
            }
            sb.Append("],\"holds\":[");
            // Holds are written back verbatim in list order, newest first, because HeldStkPut
            // inserts at index 0.
            for (int i = 0; i < f.Holds.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(f.Holds[i]);
            }
            sb.Append("]}");
            try
            {
                Directory.CreateDirectory(StoreDir());
                // Any failure returns false, and callers answer with error "write".
                return WriteAtomicOk(HeldStocktakesFile(), Encoding.UTF8.GetBytes(sb.ToString()), true);
            }
            catch { return false; }
        }

        private static string HeldStkUidOf(string hold)
        {
            var top = HeldStkTop(hold);
            // An unparsable hold yields "", which never equals a validated uid.
            return top != null ? HeldStkStr(top, "uid").Trim() : "";
        }

        private HttpRes HeldStkList()
        {
            HeldStkFile file;
            // The lock covers only the read; summaries are built afterward from the private
            // snapshot.
            lock (_heldStkLock)
            {
                file = HeldStkRead();
            }
            if (file == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");

            var sb = new StringBuilder();
            // n counts every stored hold, including any whose summary fails to parse and is
            // skipped, so n can exceed the array length.
            sb.Append("{\"ok\":true,\"n\":").Append(file.Holds.Count).Append(",\"holds\":[");
            bool first = true;
            for (int i = 0; i < file.Holds.Count; i++)
            {
                string summary = HeldStkSummary(file.Holds[i]);
                if (summary == null) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(summary);
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        // 清單只回摘要：rows 換成 rowsN / countedN
        private static string HeldStkSummary(string hold)
        {
            var top = HeldStkTop(hold);
            if (top == null) return null;
            var sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            int rowsN = 0, countedN = 0;
            foreach (var kv in top)
            {
                // countedN counts only rows whose "counted" is the literal true. For
                // [{"counted":true},{"counted":false},{}], rowsN is 3 and countedN is 1.
                if (kv.Key == "rows")
                {
                    var rows = HeldStkArrayItems(kv.Value);
                    rowsN = rows.Count;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var row = HeldStkTop(rows[i]);
                        string counted;
                        if (row != null && row.TryGetValue("counted", out counted) && counted.Trim() == "true") countedN++;
                    }
                }
                else if (kv.Key != "rowsN" && kv.Key != "countedN")
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value);
                }
            }
            if (!first) sb.Append(',');
            sb.Append("\"rowsN\":").Append(rowsN).Append(",\"countedN\":").Append(countedN);
            sb.Append('}');
            return sb.ToString();
        }

        private HttpRes HeldStkPut(string hold, string dev, string kind)
        {
            if (hold == null || hold.Length < 2 || hold[0] != '{') return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
            // The limit is 4194304 UTF-8 bytes (4 MiB), measured in bytes rather than characters.
            if (Encoding.UTF8.GetByteCount(hold) > 4194304) return Json(413, "{\"ok\":false,\"error\":\"too_large\"}");
            var top = HeldStkTop(hold);
            if (top == null) return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
            string uid = HeldStkStr(top, "uid").Trim();
            if (!HeldStkUidOk(uid)) return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
            string rowsRaw;
            // rows must be a non-empty array of objects; nothing inside the rows is checked.
            if (!top.TryGetValue("rows", out rowsRaw) || rowsRaw.Length < 2 || rowsRaw[0] != '[')
                return Json(400, "{\"ok\":false,\"error\":\"rows\"}");
            var rows = HeldStkArrayItems(rowsRaw);
            if (rows.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            for (int i = 0; i < rows.Count; i++)
            {
                string row = rows[i].Trim();
                if (row.Length < 2 || row[0] != '{') return Json(400, "{\"ok\":false,\"error\":\"rows\"}");
            }

            // 機號 → 名簿名稱（副機轉送的以 viaDev 為準）
            string devName = "";
            try
            {
                Dictionary<string, string> names;
                lock (_devNameLock)
                {
                    // The device-name map is read under _devNameLock. Any failure in this block
                    // leaves devName empty instead of rejecting the hold.
                    names = DevNamesOnDisk();
                }
                string viaDev = HeldStkStr(top, "viaDev").Trim();
                string lookup = viaDev.Length > 0 ? viaDev : dev;
                if (lookup.Length > 0 && names != null) names.TryGetValue(lookup, out devName);
                // A forwarded hold's viaDev replaces dev as hostDev, but kind stays as the caller
                // computed it.
                if (viaDev.Length > 0) dev = viaDev;
            }
            catch { devName = ""; }

            // hostAt is UTC milliseconds since the Unix epoch.
            long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            var sb = new StringBuilder(hold.Length + 200);
            sb.Append('{');
            bool first = true;
            foreach (var kv in top)
            {
                // Client-supplied host* members are dropped and then appended with the host's own
                // values, so a client cannot set them.
                if (kv.Key == "hostDev" || kv.Key == "hostDevName" || kv.Key == "hostKind" || kv.Key == "hostAt") continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(kv.Key)).Append(':').Append(kv.Value);
            }
            if (!first) sb.Append(',');
            sb.Append("\"hostDev\":").Append(JsonQuote(dev ?? ""));
            sb.Append(",\"hostDevName\":").Append(JsonQuote(devName ?? ""));
            sb.Append(",\"hostKind\":").Append(JsonQuote(kind ?? ""));
            sb.Append(",\"hostAt\":").Append(nowMs.ToString(CultureInfo.InvariantCulture));
            sb.Append('}');
            string stamped = sb.ToString();

            // The hold is stamped outside the lock. Reading, duplicate check, capacity check,
            // insert and write then happen as one step under it.
            lock (_heldStkLock)
            {
                var file = HeldStkRead();
                if (file == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
                // A uid already claimed or deleted is reported as a successful duplicate and is
                // not re-added, so a re-send after a claim cannot bring it back.
                if (file.Gone.Contains(uid))
                    return Json(200, "{\"ok\":true,\"dup\":true,\"gone\":true,\"n\":" + file.Holds.Count + "}");
                long total = 0;
                for (int i = 0; i < file.Holds.Count; i++)
                {
                    // A uid already held keeps its stored copy; the new one is ignored and
                    // reported as dup.
                    if (HeldStkUidOf(file.Holds[i]) == uid)
                        return Json(200, "{\"ok\":true,\"dup\":true,\"n\":" + file.Holds.Count + "}");
                    total += file.Holds[i].Length;
                }
                // The store is full at 200 holds or at 62914560 characters (60 × 1048576) of
                // stored text. String Length counts UTF-16 units, not bytes.
                if (file.Holds.Count >= 200 || total + stamped.Length > 62914560L)
                    return Json(200, "{\"ok\":false,\"error\":\"full\",\"n\":" + file.Holds.Count + "}");
                file.Holds.Insert(0, stamped);
                if (!HeldStkWrite(file)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                return Json(200, "{\"ok\":true,\"n\":" + file.Holds.Count + "}");
            }
        }

        // 取走（claim）或刪除；同一台 10 分鐘內重領回同一份
        private HttpRes HeldStkTake(string uid, bool claim, string dev)
        {
            lock (_heldStkLock)
            {
                var file = HeldStkRead();
                if (file == null) return Json(200, "{\"ok\":false,\"error\":\"read\"}");

                int idx = -1;
                for (int i = 0; i < file.Holds.Count; i++)
                {
                    // The first hold whose uid matches is the one taken.
                    if (HeldStkUidOf(file.Holds[i]) == uid) { idx = i; break; }
                }

                // When the uid is absent, a claim from the same device within 10 minutes gets its
                // cached hold back with again:true, with HeldStkKeepFindLocked as the next lookup.
                // Otherwise a claim fails with "claimed", and a delete succeeds as already gone.
                if (idx < 0)
                {
                    HeldStkClaimRec prev;
                    if (claim && dev.Length > 0 && _heldStkClaimed.TryGetValue(uid, out prev) && prev.Dev == dev
                        && (DateTime.UtcNow - prev.At).TotalMinutes < 10d)
                        return Json(200, "{\"ok\":true,\"again\":true,\"n\":" + file.Holds.Count + ",\"hold\":" + prev.Hold + "}");
                    string kept = claim && dev.Length > 0 ? HeldStkKeepFindLocked(uid, dev) : null;
                    if (kept != null)
                        return Json(200, "{\"ok\":true,\"again\":true,\"n\":" + file.Holds.Count + ",\"hold\":" + kept + "}");
                    if (claim)
                        return Json(200, "{\"ok\":false,\"error\":\"claimed\",\"n\":" + file.Holds.Count + "}");
                    return Json(200, "{\"ok\":true,\"gone\":true,\"n\":" + file.Holds.Count + "}");
                }

                string hold = file.Holds[idx];
                file.Holds.RemoveAt(idx);
                // Remove then Add moves the uid to the end of gone, so it outlasts the 500-entry
                // trim in HeldStkWrite the longest.
                file.Gone.Remove(uid);
                file.Gone.Add(uid);
                // A failed write returns "write" without handing out the hold.
                if (!HeldStkWrite(file)) return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                if (!claim) return Json(200, "{\"ok\":true,\"n\":" + file.Holds.Count + "}");

                // Claims are remembered only for a known device; an anonymous claim cannot be
                // retried.
                if (dev.Length > 0)
                {
                    var stale = new List<string>();
                    foreach (var kv in _heldStkClaimed)
                    {
                        // Entries 10 minutes or older are pruned before the new one is added,
                        // which keeps _heldStkClaimed bounded by recent claims.
                        if ((DateTime.UtcNow - kv.Value.At).TotalMinutes >= 10d) stale.Add(kv.Key);
                    }
                    for (int i = 0; i < stale.Count; i++) _heldStkClaimed.Remove(stale[i]);
                    var rec = new HeldStkClaimRec();
                    rec.Hold = hold;
                    rec.Dev = dev;
                    rec.At = DateTime.UtcNow;
                    _heldStkClaimed[uid] = rec;
                    // This runs while _heldStkLock is still held, as does HeldStkKeepFindLocked
                    // above.
                    HeldStkKeepNoteLocked(uid, dev, hold);
                }
                return Json(200, "{\"ok\":true,\"n\":" + file.Holds.Count + ",\"hold\":" + hold + "}");
            }
        }

        private static string HeldStkStr(Dictionary<string, string> top, string key)
        {
            string v;
            // A missing key or null gives "". A quoted value is unescaped, and any other value
            // comes back as trimmed raw text, so "uid": 42 yields "42".
            if (top == null || !top.TryGetValue(key, out v) || v == null) return "";
            v = v.Trim();
            if (v.Length >= 2 && v[0] == '"') return HeldStkUnquote(v);
            if (v == "null") return "";
            return v;
        }

        private static string HeldStkUnquote(string q)
        {
            var sb = new StringBuilder(q.Length);
            // Walks only the characters between the first and last, assuming q is quoted. A
            // backslash just before the closing quote is kept literally.
            for (int i = 1; i < q.Length - 1; i++)
            {
                char c = q[i];
                if (c != '\\' || i + 1 >= q.Length - 1)
                {
                    sb.Append(c);
                    continue;
                }
                char esc = q[++i];
                switch (esc)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        if (i + 4 < q.Length && int.TryParse(q.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code);
                            i += 4;
                        }
                        break;
                    // Quote, backslash and slash escapes fall through here and keep the escaped
                    // character.
                    default: sb.Append(esc); break;
                }
            }
            return sb.ToString();
        }

        private static int HeldStkSkipWs(string s, int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
            return i;
        }

        // 回傳值最後一個字元的位置；找不到回 -1
        private static int HeldStkValueEnd(string s, int i)
        {
            if (i >= s.Length) return -1;
            char c = s[i];
            // Objects and arrays are delegated to MatchJsonSpan for the matching close.
            if (c == '{' || c == '[') return MatchJsonSpan(s, i);
            if (c == '"')
            {
                // A backslash skips the next character, so an escaped quote does not end the
                // string, and a string that never closes gives -1.
                for (int j = i + 1; j < s.Length; j++)
                {
                    if (s[j] == '\\') j++;
                    else if (s[j] == '"') return j;
                }
                return -1;
            }
            // A bare value such as a number, true or null ends before a delimiter or whitespace.
            // If i is already on a ',' the span is empty and -1 is returned.
            int end = i;
            while (end < s.Length && s[end] != ',' && s[end] != '}' && s[end] != ']'
                && s[end] != ' ' && s[end] != '\n' && s[end] != '\r' && s[end] != '\t') end++;
            if (end <= i) return -1;
            return end - 1;
        }
    }
}
