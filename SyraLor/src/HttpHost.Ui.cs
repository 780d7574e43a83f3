/*
 * Serves the host's local UI and device-name endpoints, building every response as hand-assembled
 * JSON or plain text. Device (till) names live under settings.deviceTills in the shop settings
 * file. A small text scanner reads and edits them: it records member offsets and splices new text
 * in, so the rest of the file keeps its exact characters and order. Reads and writes of that file
 * run under _devNameLock. The UI notification state (sequence number, shop flag, ingest and print
 * lists, last poll tick) is shared under _uiLock between the Queue* producers and the polling
 * HandleUiNotify, and the UI routes answer loopback callers only.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // 雲端備份狀況 JSON：同意狀態、佇列 cand/waiting/sent、最近一次嘗試、伺服器彙總檔（server）
        // 字串一律 JsonQuote 轉義
        private string YsStatusJson() {
            // Builds
            // {"ok":true,"on":..,"agreedAt":..,"terms":..,"host":..,"queue":{..},"server":..}; the
            // queue object is closed right after lastErr, and the outer brace only at the very
            // end.
            YsCfg cfg = YsGetCfg();
            StringBuilder sb = new StringBuilder("{\"ok\":true");
            sb.Append(",\"on\":").Append(cfg.On ? "true" : "false");
            sb.Append(",\"agreedAt\":").Append(JsonQuote(cfg.AgreedAt ?? ""));
            sb.Append(",\"terms\":").Append(JsonQuote(YsTermsVer));
            sb.Append(",\"host\":").Append(YsIsHost() ? "true" : "false");
            int sent = 0;
            // The sent count is recomputed on each call by scanning every state entry under
            // _ysLock and counting those whose second split field is "sent"; cand and waiting are
            // taken from fields as they stand.
            lock (_ysLock) {
                Dictionary<string, string> st = YsStateLocked();
                foreach (string v in st.Values) { if (YsSplit(v)[1] == "sent") sent++; }
            }
            sb.Append(",\"queue\":{\"cand\":").Append(_ysCand.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"waiting\":").Append(_ysWaiting.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"sent\":").Append(sent.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"lastAt\":").Append(JsonQuote(_ysLastAt));
            sb.Append(",\"lastErr\":").Append(JsonQuote(_ysLastErr)).Append('}');
            {
                // The stats file text is inserted verbatim, not quoted, so it is embedded only
                // when YsParse accepts it; a missing, unreadable or unparsable file yields
                // "server":null.
                string server = null;
                try {
                    string f = YsStatsFile();
                    if (File.Exists(f)) {
                        string t = File.ReadAllText(f, Encoding.UTF8).Trim();
                        if (YsParse(t) != null) server = t;
                    }
                } catch {}
                sb.Append(",\"server\":").Append(server ?? "null");
            }
            sb.Append('}');
            return sb.ToString();
        }

        // 終端名稱：loop＝本機，可指定任一 deviceId；否則只能讀寫請求端自身
        private HttpRes HandleDeviceName(HttpReq req, string method, bool loop, string device) {
            // A slave hub refuses both reading and writing names. own is the id the reply reports
            // as "self": the host's own id for loopback callers, otherwise the trimmed device
            // argument.
            if (HubKind() == "slave") return Json(403, "{\"ok\":false,\"error\":\"slave\"}");
            string own = !loop ? (device ?? "").Trim() : (_deviceId ?? "");
            if (method == "GET") {
                Dictionary<string,string> read;
                // GET reads straight from disk under the same lock the POST path holds while it
                // rewrites the file.
                lock (_devNameLock) read = DevNamesOnDisk();
                return Json(200, DevNamesJson(own, read));
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");
            string b = BodyText(req != null ? req.Body : null);
            // The body's deviceId picks the entry to change; a remote caller may only name itself
            // (an empty value counts as itself), and a caller with no device id is told to pair
            // first.
            string id = ShopTicketSync.JsonStr(b, "deviceId").Trim();
            if (!loop) {
                if (own.Length == 0) return Json(403, "{\"ok\":false,\"error\":\"need_pair\"}");
                if (id.Length > 0 && !string.Equals(id, own, StringComparison.Ordinal))
                    return Json(403, "{\"ok\":false,\"error\":\"own_only\"}");
                id = own;                                                                       // 省略/相符＝自身
            }
            // For loopback callers an omitted id falls back to the host's own id; ids containing a
            // quote or backslash are refused with 400 before they could be spliced into the file.
            if (id.Length == 0) id = _deviceId ?? "";
            if (id.Length == 0 || id.Length > StkExtraDays || id.IndexOf('"') >= 0 || id.IndexOf('\\') >= 0)
                return Json(400, "{\"ok\":false,\"error\":\"device\"}");
            // The cleaned name may be empty, which DevSetName treats as removing that id's name.
            string name = DevNameClean(ShopTicketSync.JsonStr(b, "name"));
            Dictionary<string,string> names;
            lock (_devNameLock) {
                string sPath = ShopSettingsFile(), cur;
                // A thrown read gives 500, while a null text from the store gives 503; neither
                // touches the file.
                try { cur = StoreFile.Exists(sPath) ? StoreFile.ReadText(sPath) : ""; }
                catch { return Json(500, "{\"ok\":false,\"error\":\"read\"}"); }
                if (cur == null) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                // The BOM is dropped because the scanner expects the root '{' after whitespace
                // only; the rewritten file is therefore saved without it.
                if (cur.Length > 0 && cur[0] == '\uFEFF') cur = cur.Substring(1);   // 去 BOM 再掃
                // A blank file is treated as an empty settings object so the first name can still
                // be inserted.
                if (cur.Trim().Length == 0) cur = "{\"ok\":true,\"settings\":{}}";
                string next = DevSetName(cur, id, name);
                if (next == null) return Json(500, "{\"ok\":false,\"error\":\"shape\"}");
                // The file is rewritten only when splicing changed the text, so removing a name
                // that does not exist causes no write.
                if (!string.Equals(next, cur, StringComparison.Ordinal) &&
                    !WriteAtomicOk(sPath, Encoding.UTF8.GetBytes(next), true))
                    return Json(500, "{\"ok\":false,\"error\":\"write\"}");
                // The reply is built from the new text rather than re-read from disk, so it shows
                // exactly what was written.
                names = DevNamesOf(next);
            }
            return Json(200, DevNamesJson(own, names));
        }

        // =====================================================================
        // settings.deviceTills（本機終端名稱）。
        //   回應體：{"ok":true,"self":<own>,"names":{<id>:<name>,...}}。
        //   名稱清理：控制字元/HTML 角括號/引號/行分隔號一律剝除→trim→上限 40 字元。
        // =====================================================================
        private static string DevNamesJson(string self, Dictionary<string,string> names) {
            // Keys and names are both passed through JsonQuote, in the dictionary's enumeration
            // order; self "T1" with one name gives {"ok":true,"self":"T1","names":{"T1":"Front"}}.
            StringBuilder sb = new StringBuilder(256);
            sb.Append("{\"ok\":true,\"self\":").Append(JsonQuote(self ?? "")).Append(",\"names\":{");
            bool first = true;
            foreach (KeyValuePair<string,string> kv in names) {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonQuote(kv.Key)).Append(':').Append(JsonQuote(kv.Value));
            }
            sb.Append("}}");
            return sb.ToString();
        }
        private static string DevNameClean(string s) {
            // Null or empty input gives "". Example: "  Till\n<1>\"A\"  " loses the newline, angle
            // brackets and quotes, then trims to "Till1A".
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c < 0x20 || c == 0x7f || (c >= 0x80 && c <= 0x9f)) continue;   // 控制碼（含 \r\n）全剝
                if (c == '<' || c == '>' || c == '"' || c == '\u2028' || c == '\u2029') continue;
                sb.Append(c);
            }
            string t = sb.ToString().Trim();
            // The limit of 40 counts UTF-16 code units; when the 40th unit is the first half of a
            // surrogate pair the cut moves to 39 so no lone half remains, and the shortened text
            // is trimmed again.
            if (t.Length > 40) {
                int n = 40;
                if (char.IsHighSurrogate(t[n - 1])) n--;        // 勿在半個替代對處截
                t = t.Substring(0, n).Trim();
            }
            return t;
        }
        // 自磁碟讀取終端名稱；讀不到或 I/O 錯誤＝空表
        private Dictionary<string,string> DevNamesOnDisk() {
            // Any exception becomes an empty ordinal dictionary, so callers cannot tell an
            // unreadable file from one with no names.
            try { return DevNamesOf(StoreFile.ReadText(ShopSettingsFile())); } catch { return new Dictionary<string,string>(StringComparer.Ordinal); }
        }
        // 以磁碟上的終端名稱為準，合併進 incoming（incoming 可含 BOM；結果不含 BOM）。
        // 回 null＝無須合併或無法合併。
        private byte[] DevKeepNames(byte[] incoming, byte[] disk) {
            // Rewrites the incoming settings text so its device names match the disk copy, leaving
            // the rest of incoming as it is. Inputs under two bytes, a failed decode, or any
            // splice the scanner rejects give null.
            if (incoming == null || incoming.Length < 2 || disk == null || disk.Length < 2) return null;
            string it, dt;
            try { it = Encoding.UTF8.GetString(incoming); dt = Encoding.UTF8.GetString(disk); }
            catch { return null; }
            if (it.Length > 0 && it[0] == '\uFEFF') it = it.Substring(1);
            // Both maps come from DevNamesOf, so comparison is on cleaned names, and entries
            // without a usable name are absent from both.
            Dictionary<string,string> dn = DevNamesOf(dt), ln = DevNamesOf(it);
            string txt = it; bool changed = false;
            // First pass: each disk name that is missing or different in incoming is written into
            // the working text; every splice rescans txt, so offsets from earlier edits never go
            // stale.
            foreach (KeyValuePair<string,string> kv in dn) {              // 磁碟有而 incoming 少/異＝upsert
                string cur; if (ln.TryGetValue(kv.Key, out cur) && cur == kv.Value) continue;
                string n = DevSetName(txt, kv.Key, kv.Value);
                if (n == null) return null;
                txt = n; changed = true;
            }
            // Second pass: names present only in incoming are set to empty, which deletes the name
            // member but keeps that id's object.
            foreach (KeyValuePair<string,string> kv in ln) {              // incoming 有而磁碟無＝已刪，照刪
                if (!dn.ContainsKey(kv.Key)) {
                    string z = DevSetName(txt, kv.Key, "");
                    if (z == null) return null;
                    txt = z; changed = true;
                }
            }
            // Null here means incoming already agrees, so callers keep their own bytes; a non-null
            // result never carries a BOM because it was stripped above.
            if (!changed) return null;         // names 已一致
            return Encoding.UTF8.GetBytes(txt);
        }

        // ---- 微型 JSON 文字掃描（不重序化、不動原文）----
        private static int DnSkipWs(string t, int i) {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\r' || t[i] == '\n')) i++;
            // Skips only the four JSON whitespace characters; returns t.Length when the rest of
            // the text is whitespace.
            return i;
        }
        // i 指向開頭引號；回傳結尾引號之後的位置，未結束＝-1
        private static int DnReadString(string t, int i, out string value) {
            StringBuilder sb = new StringBuilder();
            i++;
            while (i < t.Length) {
                char c = t[i];
                if (c == '"') { value = sb.ToString(); return i + 1; }
                if (c == '\\' && i + 1 < t.Length) {
                    char e = t[i + 1];
                    // The four hex digits must lie inside t; if they do not parse, nothing is
                    // appended but all six characters are still skipped. With fewer than four
                    // left, the else branch keeps a literal u.
                    if (e == 'u' && i + 5 < t.Length) {
                        int code;
                        if (int.TryParse(t.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture, out code))
                            sb.Append((char)code);
                        i += 6;
                    } else {
                        if (e == 'n') sb.Append('\n');
                        else if (e == 't') sb.Append('\t');
                        else if (e == 'r') sb.Append('\r');
                        else if (e == 'b') sb.Append('\b');
                        else if (e == 'f') sb.Append('\f');
                        else sb.Append(e);
                        i += 2;
                    }
                } else {
                    sb.Append(c);
                    i++;
                }
            }
            // Running off the end without a closing quote returns -1, with value holding what was
            // decoded so far.
            value = sb.ToString();
            return -1;
        }
        // 回傳值結尾位置；壞形＝-1
        private static int DnSkipValue(string t, int i) {
            // Strings go to DnReadString; objects and arrays are matched by one depth counter that
            // ignores brackets inside strings, so {"a":[1,"]"]} ends just after its final brace.
            // Any other token ends at the first comma, closing bracket or whitespace.
            if (i >= t.Length) return -1;
            char c = t[i];
            if (c == '"') { string s; return DnReadString(t, i, out s); }
            if (c == '{' || c == '[') {
                int depth = 0;
                bool inStr = false, esc = false;
                for (int k = i; k < t.Length; k++) {
                    char ch = t[k];
                    if (inStr) {
                        if (esc) esc = false;
                        else if (ch == '\\') esc = true;
                        else if (ch == '"') inStr = false;
                    }
                    else if (ch == '"') inStr = true;
                    else if (ch == '{' || ch == '[') depth++;
                    else if (ch == '}' || ch == ']') {
                        depth--;
                        if (depth == 0) return k + 1;
                    }
                }
                // A container still open at the end of the text is malformed and gives -1.
                return -1;
            }
            int j = i;
            while (j < t.Length && t[j] != ',' && t[j] != '}' && t[j] != ']' && t[j] != ' ' &&
                   t[j] != '\r' && t[j] != '\n' && t[j] != '\t') j++;
            return j;
        }
        // open 指向 {；回傳成員表，壞形＝null
        private static List<DnMember> DnMembers(string t, int open) {
            // Reads one object's members without building values: each DnMember keeps the key
            // start, decoded key, and the value's start and end offsets in t, which later splices
            // use directly. Commas are skipped wherever they appear between members.
            List<DnMember> list = new List<DnMember>();
            if (open < 0 || open >= t.Length || t[open] != '{') return null;
            int p = DnSkipWs(t, open + 1);
            while (p < t.Length) {
                if (t[p] == '}') return list;
                if (t[p] == ',') { p = DnSkipWs(t, p + 1); continue; }
                if (t[p] != '"') return null;
                DnMember m = new DnMember();
                m.KeyStart = p;
                string key;
                p = DnReadString(t, p, out key);
                if (p < 0) return null;
                m.Key = key;
                p = DnSkipWs(t, p);
                if (p >= t.Length || t[p] != ':') return null;
                p = DnSkipWs(t, p + 1);
                m.ValStart = p;
                int end = DnSkipValue(t, p);
                if (end < 0) return null;
                m.ValEnd = end;
                list.Add(m);
                p = DnSkipWs(t, end);
            }
            // Reaching the end of text before the closing brace means the object is truncated, so
            // null is returned rather than a partial list.
            return null;
        }
        /// <summary>
        /// Ordinal key match; with duplicate keys the first member wins, and a null list, as
        /// DnMembers returns for bad shape, finds nothing.
        /// </summary>
        private static DnMember DnFind(List<DnMember> l, string key) {
            if (l == null) return null;
            for (int i = 0; i < l.Count; i++) {
                if (string.Equals(l[i].Key, key, StringComparison.Ordinal)) return l[i];
            }
            return null;
        }
        // 於物件尾端（或空物件開頭）插入成員；鍵名經 JsonQuote
        private static string DnInsertMember(string t, int open, List<DnMember> members, string keyJson, string valJson) {
            // keyJson is a raw key and is quoted here, while valJson must already be JSON text. In
            // an empty object the member goes right after the whitespace following '{'.
            if (members.Count == 0) {
                int at = DnSkipWs(t, open + 1);
                return t.Substring(0, at) + JsonQuote(keyJson) + ":" + valJson + t.Substring(at);
            }
            // Otherwise it is appended after the last value with a leading comma, keeping all
            // existing text: inserting b with 2 into {"a":1} gives {"a":1,"b":2}.
            DnMember last = members[members.Count - 1];
            return t.Substring(0, last.ValEnd) + "," + JsonQuote(keyJson) + ":" + valJson + t.Substring(last.ValEnd);
        }
        // 定位 settings 物件（無 settings 物件則用根物件）；回傳其 { 位置，壞形＝-1
        private static int DnSettingsOpen(string t, out List<DnMember> settingsMembers) {
            // The root object must start at the first non-whitespace character. A settings member
            // whose value is an object is used; a settings member of any other type, or none,
            // falls back to the root.
            settingsMembers = null;
            int root = DnSkipWs(t, 0);
            List<DnMember> rm = DnMembers(t, root);
            if (rm == null) return -1;
            DnMember s = DnFind(rm, "settings");
            if (s != null && s.ValStart < t.Length && t[s.ValStart] == '{') {
                settingsMembers = DnMembers(t, s.ValStart);
                // A malformed settings object fails the whole lookup instead of falling back to
                // the root.
                return settingsMembers != null ? s.ValStart : -1;
            }
            settingsMembers = rm;
            return root;
        }
        private static Dictionary<string,string> DevNamesOf(string t) {
            // Expects settings.deviceTills as an object mapping ids to objects with a string name.
            // Bad shape anywhere above the entries yields an empty map, and entries of the wrong
            // shape are skipped.
            Dictionary<string,string> m = new Dictionary<string,string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(t)) return m;
            if (t[0] == '\uFEFF') t = t.Substring(1);
            List<DnMember> sm;
            int so = DnSettingsOpen(t, out sm); if (so < 0) return m;     // 壞形 ＝ 無名稱
            DnMember dn = DnFind(sm, "deviceTills");
            if (dn == null || dn.ValStart >= t.Length || t[dn.ValStart] != '{') return m;
            List<DnMember> lst = DnMembers(t, dn.ValStart);
            if (lst == null) return m;                                    // 壞形 ＝ 無名稱
            for (int i = 0; i < lst.Count; i++) {
                if (t[lst[i].ValStart] != '{') continue;                  // 舊式 string 值 ＝ 無名稱
                List<DnMember> pr = DnMembers(t, lst[i].ValStart);
                DnMember nm = DnFind(pr, "name");
                if (nm == null || t[nm.ValStart] != '"') continue;        // 無 name ＝ 無名稱
                // The stored name is cleaned with the same rules as incoming names, and entries
                // whose cleaned name is empty are left out.
                string raw; DnReadString(t, nm.ValStart, out raw);
                raw = DevNameClean(raw);
                if (raw.Length > 0) m[lst[i].Key] = raw;
            }
            return m;
        }
        // 設定/刪除（name 為空）指定 id 的名稱；壞形＝null
        private static string DevSetName(string t, string id, string name) {
            // Returns the whole text with one splice applied, or t unchanged when an empty name
            // asks to remove something that is not there; null means a needed object could not be
            // scanned.
            List<DnMember> sm;
            int so = DnSettingsOpen(t, out sm); if (so < 0) return null;  // 壞形
            DnMember dn = DnFind(sm, "deviceTills");
            // A missing deviceTills is created at the end of the settings object, holding only
            // this entry.
            if (dn == null) {                                             // 無 deviceTills → 新建
                return name.Length == 0 ? t :
                    DnInsertMember(t, so, sm, "deviceTills",
                        "{" + JsonQuote(id) + ":{\"name\":" + JsonQuote(name) + "}}");
            }
            // A deviceTills of another type is replaced wholesale, discarding its old value.
            if (t[dn.ValStart] != '{') {                                  // 非物件 → 以新物件取代
                return name.Length == 0 ? t :
                    t.Substring(0, dn.ValStart) + "{" + JsonQuote(id) + ":{\"name\":" + JsonQuote(name) + "}}" + t.Substring(dn.ValEnd);
            }
            List<DnMember> lst = DnMembers(t, dn.ValStart);
            if (lst == null) return null;                                 // 壞形
            DnMember pr = DnFind(lst, id);
            if (pr == null) {                                             // 無此 id → 新增
                return name.Length == 0 ? t :
                    DnInsertMember(t, dn.ValStart, lst, id, "{\"name\":" + JsonQuote(name) + "}");
            }
            // An entry that is not an object keeps its old value under n: "T1":"x" becomes
            // "T1":{"n":"x","name":"Front"}.
            if (t[pr.ValStart] != '{') {                                  // 舊式值 → 保留於 n
                if (name.Length == 0) return t;
                string legacy = t.Substring(pr.ValStart, pr.ValEnd - pr.ValStart).Trim();
                return t.Substring(0, pr.ValStart) + "{\"n\":" + legacy + ",\"name\":" + JsonQuote(name) + "}" + t.Substring(pr.ValEnd);
            }
            List<DnMember> lm = DnMembers(t, pr.ValStart);
            if (lm == null) return null;                                  // 壞形
            DnMember nm = DnFind(lm, "name");
            if (nm != null) {                                             // 既有 name ＝ 改值或刪除
                if (name.Length > 0) return t.Substring(0, nm.ValStart) + JsonQuote(name) + t.Substring(nm.ValEnd);
                // Removal takes a separating comma with it: after another member the cut runs from
                // that member's value end, so {"n":1,"name":"A"} becomes {"n":1}; as the first of
                // several it runs to the next key, so {"name":"A","x":2} becomes {"x":2}; alone it
                // leaves {}.
                int ni = lm.IndexOf(nm), cs, ce;                          // 連同分隔逗號一併刪除
                if (ni > 0) { cs = lm[ni - 1].ValEnd; ce = nm.ValEnd; }
                else if (lm.Count > 1) { cs = nm.KeyStart; ce = lm[1].KeyStart; }
                else { cs = nm.KeyStart; ce = nm.ValEnd; }
                return t.Substring(0, cs) + t.Substring(ce);
            }
            // An entry object without name gets one appended at its end; the id's object itself is
            // never removed, even when emptied.
            return name.Length == 0 ? t : DnInsertMember(t, pr.ValStart, lm, "name", JsonQuote(name));  // 物件尾端加 name
        }
        /// <summary>
        /// Returns null for any path outside its list so the caller can try other handlers; listed
        /// paths answer only loopback callers and give 403 otherwise. /api/ui/boot and /api/ui/meta
        /// return the same JSON.
        /// </summary>
        private HttpRes TryHandleUi(HttpReq req, string path, string method) {
            if (path != "/api/ui/boot" && path != "/api/ui/meta" && path != "/api/ui/users" &&
                path != "/api/ui/ticket-layout" && path != "/api/ui/held" && path != "/api/ui/open-cart" &&
                path != "/api/ui/notify" && path != "/api/ui-rpc" && path != "/api/ui/inv-journal") return null;
            if (!IsLoopbackIp(req == null ? null : req.RemoteIp))
                return Json(403, "{\"ok\":false,\"error\":\"host_only\"}");
            if (path == "/api/ui/inv-journal") return HandleInvJournal(method, req);
            if (path == "/api/ui/notify") return HandleUiNotify();
            if (path == "/api/ui-rpc") {
                if (method != "POST") return Json(405, "{\"ok\":false}");
                return HandleUiRpc(req);
            }
            if (path == "/api/ui/meta") {
                return Json(200, "{\"ok\":true,\"port\":" + Port +
                    ",\"role\":" + JsonQuote(DeviceRole()) +
                    ",\"deviceId\":" + JsonQuote(DeviceId()) +
                    ",\"shopBytes\":" + ShopBootBytes() + "}");
            }
            if (path == "/api/ui/users") {
                return Json(200, UsersBootJson());
            }
            if (path == "/api/ui/ticket-layout") {
                string s = TicketLayoutBootJson();
                // These three boot documents are sent as the stored text itself, not wrapped; a
                // null document gives an empty body with a JSON content type.
                return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(s == null ? "" : s));
            }
            if (path == "/api/ui/held") {
                string s = HeldTicketsBootJson();
                return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(s == null ? "" : s));
            }
            if (path == "/api/ui/open-cart") {
                string s = OpenCartBootJson();
                return new HttpRes(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(s == null ? "" : s));
            }
            return Json(200, UiBootJson());
        }

        /// <summary>
        /// shopBytes is appended without quoting, so ShopBootBytes' result goes into the reply as
        /// raw JSON text.
        /// </summary>
        private string UiBootJson() {
            return "{\"ok\":true,\"port\":" + Port +
                ",\"role\":" + JsonQuote(DeviceRole()) +
                ",\"deviceId\":" + JsonQuote(DeviceId()) +
                ",\"shopBytes\":" + ShopBootBytes() + "}";
        }

        // ---- UI 通知佇列（由 /api/ui/notify 輪詢取走）----
        private void QueueUiIngest(string raw) {
            // Empty strings are ignored. Each item bumps the sequence number, and the list keeps
            // the newest 40, dropping the oldest first, so a UI that polls too slowly loses older
            // entries.
            if (string.IsNullOrEmpty(raw)) return;
            lock (_uiLock) {
                _uiSeq++;
                _uiIngest.Add(raw);
                while (_uiIngest.Count > 40) _uiIngest.RemoveAt(0);
            }
        }
        /// <summary>
        /// Only raises a flag, so any number of shop changes between polls reach the UI as one
        /// signal.
        /// </summary>
        private void QueueUiShopChanged() {
            lock (_uiLock) {
                _uiSeq++;
                _uiShopFlag = 1;
            }
        }
        /// <summary>
        /// Same pattern as the ingest queue, but capped at the 8 newest sale entries.
        /// </summary>
        private void QueueUiPrint(string sale) {
            if (string.IsNullOrEmpty(sale)) return;
            lock (_uiLock) {
                _uiSeq++;
                _uiPrint.Add(sale);
                while (_uiPrint.Count > 8) _uiPrint.RemoveAt(0);
            }
        }
        // 2.5 秒內有 UI 輪詢＝UI 在線
        private bool UiRecentlyPolled() {
            // A tick of 0 means no poll yet. Environment.TickCount wraps, so a negative difference
            // counts as offline; a poll at 10000 and now 12000 gives 2000, which is online.
            int now = Environment.TickCount;
            int last;
            lock (_uiLock) last = _uiPollTick;
            if (last == 0) return false;
            int diff = now - last;
            return diff >= 0 && diff < 2500;
        }
        // 純文字回應：seq、shop 旗標、ingest 筆數＋各筆（位元組長度、內容）、print 筆數＋各筆
        private HttpRes HandleUiNotify() {
            // Snapshotting and clearing under one lock hands each queued item to only one poll,
            // and records the poll time UiRecentlyPolled reads; the shop flag is reset here too.
            int seq, shop;
            List<string> ingest, prints;
            lock (_uiLock) {
                _uiPollTick = Environment.TickCount;
                seq = _uiSeq;
                shop = _uiShopFlag;
                _uiShopFlag = 0;
                ingest = new List<string>(_uiIngest);
                _uiIngest.Clear();
                prints = new List<string>(_uiPrint);
                _uiPrint.Clear();
            }
            StringBuilder sb = new StringBuilder();
            // Lines are seq, shop flag, ingest count, then each item's UTF-8 byte length and text,
            // then the same for prints. The length lets the reader take each item whole even if it
            // contains newlines: seq 5, flag 1 and one ingest "ab" give 5, 1, 1, 2, ab, 0 on
            // separate lines.
            sb.Append(seq).Append('\n');
            sb.Append(shop).Append('\n');
            sb.Append(ingest.Count).Append('\n');
            for (int i = 0; i < ingest.Count; i++) {
                string s = ingest[i] == null ? "" : ingest[i];
                sb.Append(Encoding.UTF8.GetBytes(s).Length).Append('\n');
                sb.Append(s).Append('\n');
            }
            sb.Append(prints.Count).Append('\n');
            for (int i = 0; i < prints.Count; i++) {
                string s = prints[i] == null ? "" : prints[i];
                sb.Append(Encoding.UTF8.GetBytes(s).Length).Append('\n');
                sb.Append(s).Append('\n');
            }
            HttpRes res = new HttpRes(200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(sb.ToString()));
            // Marked no-store because each poll drains the queues and returns different content.
            res.NoStore = true;
            return res;
        }
        private HttpRes HandleUiRpc(HttpReq req) {
            // op comes from the query string, and the body is read as text once for every op; any
            // exception thrown by an op becomes a 500 whose error is the exception message.
            string op = QueryVal(req == null ? "" : req.Path, "op");
            if (string.IsNullOrEmpty(op)) return Json(400, "{\"ok\":false,\"error\":\"op\"}");
            string b = BodyText(req == null ? null : req.Body);
            try {
                if (op == "write-shop") { WriteShopRaw(b); return Json(200, "{\"ok\":true}"); }
                if (op == "write-users") { WriteUsersRaw(b); return Json(200, "{\"ok\":true}"); }
                if (op == "write-store") { WriteStoreFile(QueryVal(req.Path, "name"), b); return Json(200, "{\"ok\":true}"); }
                if (op == "write-ticket-layout") { WriteTicketLayoutRaw(b); return Json(200, "{\"ok\":true}"); }
                if (op == "write-held-tickets") { WriteHeldTicketsRaw(b); return Json(200, "{\"ok\":true}"); }
                // The failure flag is read inside the same lock as the write, so it reflects this
                // write and not one from another thread.
                if (op == "write-held-vendor-returns") { bool failed; lock (_heldVrLock) { WriteHeldVendorReturnsRawLocked(b); failed = _heldVrWriteFailed; } return failed ? Json(500, "{\"ok\":false,\"error\":\"write\"}") : Json(200, "{\"ok\":true}"); }
                if (op == "synchost") { SetMasterHost(b); return Json(200, "{\"ok\":true}"); }
                if (op == "net") return Json(200, NetJson());
                if (op == "masterbind") {
                    // Only a body of exactly "clear" after trimming clears the binding; any other
                    // body just reads it back.
                    if ((b ?? "").Trim() == "clear") ClearMasterBind();
                    return Json(200, "{\"ok\":true,\"masterBind\":" + MasterBindJson() + "}");
                }
                if (op == "scan") return Json(200, ScanLanJson());
                if (op == "info") return Json(200, BootInfoJson());
                if (op == "role") {
                    // A non-empty body sets the role; an empty one makes this the same as
                    // role-get.
                    if (!string.IsNullOrEmpty(b)) SetRole(b.Trim());
                    return Json(200, RoleJson());
                }
                if (op == "role-get") return Json(200, RoleJson());
                if (op == "fetch") {
                    // A missing or non-numeric timeoutMs leaves 0 to be passed on.
                    int timeoutMs = 0;
                    int.TryParse(PrinterBridge.JsonStr(b, "timeoutMs"), out timeoutMs);
                    return Json(200, FetchRemoteJson(PrinterBridge.JsonStr(b, "method"), PrinterBridge.JsonStr(b, "url"),
                        PrinterBridge.JsonStr(b, "body"), PrinterBridge.JsonStr(b, "code"), PrinterBridge.JsonStr(b, "device"),
                        PrinterBridge.JsonStr(b, "kind"), PrinterBridge.JsonStr(b, "user"), timeoutMs));
                }
                if (op == "export-shop") return Json(200, ExportShopTo(b));
                if (op == "import-shop") return Json(200, ImportShopFrom(b));
                if (op == "import-shop-zipdev") return Json(200, ImportShopFrom(b, "zip"));
                if (op == "save-image") return Json(200, SaveProductImageJson(PrinterBridge.JsonStr(b, "id"), PrinterBridge.JsonStr(b, "jpeg")));
                if (op == "import-images") return Json(200, ImportProductImagesJson(b));
                if (op == "ensure-shop") { EnsureShopRecovered(); return Json(200, "{\"ok\":true}"); }
                return Json(400, "{\"ok\":false,\"error\":\"unknown\"}");
            } catch (Exception ex) {
                return Json(500, "{\"ok\":false,\"error\":" + JsonQuote(ex.Message) + "}");
            }
        }

        // 將目前 Port 寫入資料夾的 host.port（先寫暫存檔再替換）
        private void WriteHostPortFile() {
            // Writes host.port.tmp first, then swaps it in with File.Replace, or File.Move when no
            // target exists, so the target is replaced as a whole; if the swap throws, it falls
            // back to copy and delete. Every error is swallowed.
            try {
                Directory.CreateDirectory(_dataDir);
                string tmp = Path.Combine(_dataDir, "host.port.tmp");
                string dst = Path.Combine(_dataDir, "host.port");
                File.WriteAllText(tmp, Port.ToString(), Encoding.ASCII);
                if (File.Exists(dst)) {
                    try { File.Replace(tmp, dst, null); }
                    catch {
                        try { File.Copy(tmp, dst, true); File.Delete(tmp); } catch {}
                    }
                } else {
                    try { File.Move(tmp, dst); }
                    catch {
                        try { File.Copy(tmp, dst, true); File.Delete(tmp); } catch {}
                    }
                }
            } catch {}
        }
        /// <summary>
        /// Removes host.port if present; any error is ignored.
        /// </summary>
        private void ClearHostPortFile() {
            try {
                string f = Path.Combine(_dataDir, "host.port");
                if (File.Exists(f)) File.Delete(f);
            } catch {}
        }
    }
}
