/*
 * Serves the waste (merma) endpoints and the warehouse and industry helpers. A product is looked
 * up by barcode or id under the product-index lock and copied into a snapshot that is written out
 * as JSON. Recording a waste entry deducts stock and stores the record in an in-memory list, a uid
 * map and the waste log, then copies it into the shared stocktake history; undo adds stock back
 * and appends a separate undo line. Waste handlers hold _mmLock and then take the product-index
 * lock through MermaFind, so they nest the two locks in that order. Warehouse features depend on
 * WhSwitchOn, which caches a flag read from the shop settings file for two seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Returns a snapshot of the matching live product. When a barcode alone matches several
        /// live products, it returns null and fills amb instead. Example: a barcode shared by three
        /// products, one of them Gone, gives amb two snapshots and a null result. If only one
        /// product survives, amb is reset and the lookup falls through to FindProdLiteLocked.
        /// </summary>
        private ProdLiteSnap MermaFind(string bc, string id, out List<ProdLiteSnap> amb)
        {
            amb = null;
            bc = (bc ?? "").Trim();
            id = (id ?? "").Trim();
            // Treating id "0" as absent sends barcode-only requests through the ambiguity check
            // below.
            if (id == "0") id = "";                        // 客端把 id 0/空/null 一律當沒送
            // Fetched once, outside the index lock; each snapshot is marked Kg when its product
            // id, as an invariant-culture string, is in this set.
            var kg = MermaKgSet();
            lock (_prodIdxLock)
            {
                if (bc.Length > 0 && id.Length == 0)       // 按 barcode 找、有多筆（且沒約束 id）→ ambiguous 消歧名單回去
                {
                    var grp = BcGroupLocked(bc);
                    if (grp != null && grp.Count > 1)
                    {
                        amb = new List<ProdLiteSnap>();
                        for (int i = 0; i < grp.Count; i++) if (grp[i] != null && !grp[i].Gone) amb.Add(MermaSnap(grp[i], kg));
                        if (amb.Count > 1) return null;
                        amb = null;                        // 濾掉 Gone 只剩一筆 → 當一般單命中
                    }
                }
                // Reached for a single barcode hit or when an id constrains the search; a Gone
                // product is reported as missing.
                var p = FindProdLiteLocked(bc, id);
                if (p == null || p.Gone) return null;
                var o = MermaSnap(p, kg);
                // Only the single-hit path sets Code, so snapshots in the ambiguity list leave it
                // unset; MermaAdd copies it into the record and MermaUndo reuses it.
                o.Code = bc;                               // 代入時的原始碼（條碼/編號都進這裡）
                return o;
            }
        }
        /// <summary>
        /// Makes a detached copy. Name falls back to NameEs and then NameZh when empty, null
        /// strings become empty, and the category "未分配" becomes blank.
        /// </summary>
        private static ProdLiteSnap MermaSnap(ProdLite p, HashSet<string> kg)
        {
            return new ProdLiteSnap { Id = p.Id, Bc = p.Barcode ?? "",
                Name = string.IsNullOrEmpty(p.Name) ? (string.IsNullOrEmpty(p.NameEs) ? (p.NameZh ?? "") : p.NameEs) : p.Name,
                NameZh = p.NameZh ?? "", Cat = ((p.Category ?? "").Trim() == "未分配" ? "" : (p.Category ?? "").Trim()),
                Stock = p.StockShop, Wh = p.StockWh, Cost = p.Cost, Price = p.Price, Kg = kg != null && kg.Contains(p.Id.ToString(CultureInfo.InvariantCulture)) };
        }
        /// <summary>
        /// nameZh and cat are written only when non-empty, wh only while the warehouse switch is
        /// on, and cost only when the caller passes true. Prices use the format 0.####, so 12.5
        /// prints as 12.5 and 3.14159 as 3.1416.
        /// </summary>
        private static string MermaSnapJson(ProdLiteSnap p, bool cost)
        {
            var o = new StringBuilder();
            o.Append("{\"id\":").Append(p.Id.ToString(CultureInfo.InvariantCulture));
            o.Append(",\"barcode\":").Append(JsonQuote(p.Bc));
            o.Append(",\"name\":").Append(JsonQuote(p.Name));
            if (p.NameZh.Length > 0) o.Append(",\"nameZh\":").Append(JsonQuote(p.NameZh));
            o.Append(",\"stock\":").Append(MmNum(p.Stock));
            if (WhSwitchOn()) o.Append(",\"wh\":").Append(MmNum(p.Wh)); // 關倉庫時不送倉庫數量
            o.Append(",\"price\":").Append(p.Price.ToString("0.####", CultureInfo.InvariantCulture));
            if (cost) o.Append(",\"cost\":").Append(p.Cost.ToString("0.####", CultureInfo.InvariantCulture));
            o.Append(",\"kg\":").Append(p.Kg ? "true" : "false");
            if (p.Cat.Length > 0) o.Append(",\"cat\":").Append(JsonQuote(p.Cat));
            o.Append('}');
            return o.ToString();
        }
        /// <summary>
        /// Lookup endpoint that needs Rec permission and returns 503 until the product index is
        /// ready. Otherwise it answers with an ambiguous candidate list, missing, or the single
        /// product.
        /// </summary>
        private HttpRes MermaProd(HttpReq req, MmWho who)
        {
            if (!who.Rec) return MermaPermRes(who);
            if (!MermaIndexReady()) return Json(503, "{\"ok\":false,\"error\":\"index\"}");
            List<ProdLiteSnap> amb;
            var p = MermaFind(QueryVal(req.Path, "barcode"), QueryVal(req.Path, "id"), out amb);
            if (amb != null)
            {
                var o = new StringBuilder("{\"ok\":false,\"error\":\"ambiguous\",\"list\":[");
                for (int i = 0; i < amb.Count; i++) { if (i > 0) o.Append(','); o.Append(MermaSnapJson(amb[i], who.Cost)); }
                return Json(200, o.Append("]}").ToString());
            }
            if (p == null) return Json(200, "{\"ok\":false,\"error\":\"missing\"}");
            return Json(200, "{\"ok\":true,\"p\":" + MermaSnapJson(p, who.Cost) + "}");
        }
        /// <summary>
        /// Records one waste entry and deducts it from stock. Uid, reason, note and quantity are
        /// checked before the lock. Inside _mmLock the duplicate-uid check runs before any index or
        /// stock work, so a resent request returns the first record without deducting twice.
        /// </summary>
        private HttpRes MermaAdd(Dictionary<string, object> b, MmWho who)
        {
            if (!who.Rec) return MermaPermRes(who);
            string uid = MermaUidOk(WsStr(b, "uid"));
            if (uid.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
            string reason = WsStr(b, "reason").Trim();
            if (!MermaReasonOk(reason)) return Json(200, "{\"ok\":false,\"error\":\"reason\"}");
            // 客端文字正規化：Trim（去首尾空白）+ TrClip(200)（超長截掉）。
            string note = TrClip(WsStr(b, "note").Trim(), 200);
            // A reason of "oth" requires a non-empty note.
            if (reason == "oth" && note.Length == 0) return Json(200, "{\"ok\":false,\"error\":\"note\"}");
            // The negated test !(qty > 0d) below also rejects NaN, which a plain qty <= 0 test
            // would let through.
            double qty = WsNum(b, "qty");
            // 合理上限（BhStockMax）、庫存同款。
            if (!(qty > 0d) || double.IsInfinity(qty) || qty > BhStockMax) return Json(200, "{\"ok\":false,\"error\":\"qty\"}");
            string devName = TrClip(WsStr(b, "devName").Trim(), 60);
            MmRec r; int todayN = 0, todayMine = 0;
            lock (_mmLock) { MermaLoadLocked();
                // 重送同一 uid：回原筆，不重扣。
                MmRec dup; if (_mmByUid.TryGetValue(uid, out dup)) return Json(200, "{\"ok\":true,\"dup\":true,\"rec\":" + MermaRecJson(dup, who) + "}");
                if (!MermaIndexReady()) return Json(503, "{\"ok\":false,\"error\":\"index\"}");  // 商品索引尚未就緒 ⇒ 暫時不可用
                List<ProdLiteSnap> amb; ProdLiteSnap p = MermaFind(WsStr(b, "barcode"), WsStr(b, "id"), out amb);
                if (amb != null) return Json(200, "{\"ok\":false,\"error\":\"ambiguous\"}");
                if (p == null) return Json(200, "{\"ok\":false,\"error\":\"missing\"}");
                // Kg products keep three decimals, so 1.23456 becomes 1.235. Unit products must be
                // whole within 1e-7: 2.00000005 becomes 2, while 2.5 fails with qty_int.
                if (p.Kg) qty = Math.Round(qty, 3, MidpointRounding.AwayFromZero);
                else { if (Math.Abs(qty - Math.Round(qty)) > 1e-7) return Json(200, "{\"ok\":false,\"error\":\"qty_int\"}"); qty = Math.Round(qty); }
                if (!(qty > 0d)) return Json(200, "{\"ok\":false,\"error\":\"qty\"}");  // 3 位捨去 0.0005→0 這種極端補防線
                bool fromWh = WsBool(b, "fromWh"); if (fromWh && !WhSwitchOn()) fromWh = false;  // 關倉庫時當沒 flag
                double before, after; string whe;
                // Deducts qty under the operation key "mm-" plus uid, and receives the stock
                // before and after through out parameters. On failure its error text becomes the
                // error code, and no record is built.
                if (!MermaStockAdd(p, -qty, "mm-" + uid, fromWh, out before, out after, out whe)) return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(whe) + "}");
                r = new MmRec { Uid = uid };
                // The client time is clamped by MermaClientAt; Day is that instant's local date
                // and is used by the today counts and by undo permission.
                DateTime mAt = MermaClientAt(WsStr(b, "at"));
                r.At = mAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); r.Day = mAt.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                r.Pid = p.Id; r.Bc = p.Bc; r.Name = p.Name; r.NameZh = p.NameZh; r.Cat = p.Cat; r.Code = p.Code ?? "";
                r.Qty = qty; r.Unit = p.Kg ? "kg" : "u"; r.Reason = reason; r.Note = note;
                // 單價/售價快照（建立當下）；成本不是正有限數就記 0。
                r.Cost = p.Cost > 0 && !double.IsInfinity(p.Cost) ? p.Cost : 0;
                r.Price = p.Price;
                // For handheld callers (Hh) the user name is stored as the device name in place of
                // the client-sent devName.
                r.User = TrClip(who.User, 60); r.Src = who.Src; r.Dev = TrClip(who.Dev, ProdCodeMaxLen); r.DevName = who.Hh ? who.User : devName;
                r.Before = before; r.After = after; r.Wh = fromWh;
                // The record goes into the list and the uid map before its line is appended to the
                // waste log, all under _mmLock, so a concurrent resend of the same uid finds it.
                _mmList.Add(r); _mmByUid[uid] = r;
                MermaAppendLocked(MermaAddLine(r));
                // 今日筆數（全部 / 本人或本機），最多往回看 3000 筆。
                string today = MmToday(); for (int i = _mmList.Count - 1, k = 0; i >= 0 && k < 3000; i--, k++) { var q = _mmList[i]; if (q.Day != today || q.Undone) continue; todayN++; if (who.Hh ? q.User == who.User : (who.Dev.Length > 0 && q.Dev == who.Dev)) todayMine++; } }
            MermaHistWrite(r);   // 流水帳（失敗不影響回應）
            // Logging sits in its own try so a log failure cannot turn a recorded entry into an
            // error response.
            try { BootLog.Mark("[host] merma add " + r.Uid + " " + r.Bc + " -" + MmNum(r.Qty) + " " + r.Reason + " by " + r.User); } catch { }
            return Json(200, "{\"ok\":true,\"rec\":" + MermaRecJson(r, who) + ",\"todayN\":" + todayN.ToString(CultureInfo.InvariantCulture) + ",\"todayMine\":" + todayMine.ToString(CultureInfo.InvariantCulture) + "}");
        }
        // 用客端時間 at；解析失敗、晚於 now 超過 5s 或早於 3 天前就用伺服器時間。
        private static DateTime MermaClientAt(string raw)
        {
            // Example with now at 12:00:00Z: a client time of 12:00:03Z is accepted and clamped to
            // 12:00:00, while 12:00:10Z is rejected and server time is used. AssumeUniversal reads
            // strings without an offset as UTC.
            DateTime now = DateTime.UtcNow;
            DateTime t;
            if (!string.IsNullOrEmpty(raw) && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t) && t <= now.AddSeconds(5) && t >= now.AddDays(-3)) return t > now ? now : t;  // 夾緊：不晚於 now
            return now;
        }
        private bool MermaCanUndo(MmRec r, MmWho who)
        {
            // 全權者可撤回任何紀錄；其他人只能撤回自己當天的紀錄。
            if (r == null || who == null || r.Undone) return false;
            if (who.All) return true;
            if (r.Day != MmToday()) return false;
            // Handheld users must match the record's user exactly; other callers need a non-empty
            // user name, matched ignoring case.
            if (who.Hh) return who.Rec && string.Equals(r.User, who.User, StringComparison.Ordinal);
            return who.Rec && who.User.Length > 0 && string.Equals(r.User, who.User, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reverses one waste entry by adding back Before minus After of the original deduction,
        /// not its Qty. Example: Before 10 and After 7 restores 3. A NaN or negative difference
        /// becomes 0, and stock is left untouched. Undoing a record that is already undone returns
        /// dup.
        /// </summary>
        private HttpRes MermaUndo(Dictionary<string, object> b, MmWho who)
        {
            string of = MermaUidOk(WsStr(b, "uid"));
            if (of.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
            // Optional; when it is empty the undo log line has no uid field.
            string undoUid = MermaUidOk(WsStr(b, "undoUid"));
            MmRec r;
            lock (_mmLock) { MermaLoadLocked();
                if (!_mmByUid.TryGetValue(of, out r)) return Json(200, "{\"ok\":false,\"error\":\"missing\"}");
                if (r.Undone) return Json(200, "{\"ok\":true,\"dup\":true,\"rec\":" + MermaRecJson(r, who) + "}");
                // Runs after the already-undone check, so repeating an undo still succeeds for a
                // caller who could no longer pass the permission test.
                if (!MermaCanUndo(r, who)) return Json(200, "{\"ok\":false,\"error\":\"undo_perm\"}");
                double add = r.Before - r.After; if (double.IsNaN(add) || add < 0) add = 0;
                double undoBefore = 0, undoAfter = 0;
                // before==after（當時沒扣到庫存）⇒ 不動庫存，只記撤回。
                if (add > 0)
                {
                    if (!MermaIndexReady()) return Json(503, "{\"ok\":false,\"error\":\"index\"}");  // 商品索引尚未就緒、補不回去
                    // Searches by the stored barcode, adding the product id when it is positive.
                    // Without an id, an ambiguous barcode also yields null and is reported as
                    // missing.
                    List<ProdLiteSnap> amb; ProdLiteSnap p = MermaFind(r.Bc, r.Pid > 0 ? r.Pid.ToString(CultureInfo.InvariantCulture) : "", out amb);  // 找不到 ⇒ missing
                    if (p == null) return Json(200, "{\"ok\":false,\"error\":\"missing\"}");
                    p.Code = r.Code ?? "";  // 沿用建立時的原始碼
                    // Adds back to the same side the deduction used (r.Wh), under the key
                    // "mm-undo-" plus the original uid.
                    string whe; if (!MermaStockAdd(p, add, "mm-undo-" + of, r.Wh, out undoBefore, out undoAfter, out whe)) return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(whe) + "}");
                }
                // Undo fields are set only after the stock add succeeds, so every earlier return
                // leaves the record as it was.
                r.UndoAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                r.UndoBy = TrClip(who.User, 60); r.UndoUid = undoUid; r.UndoBefore = undoBefore; r.UndoAfter = undoAfter;
                // The undo is appended as its own line of type undo that refers to the original
                // uid; the original line is not rewritten.
                var ul = new StringBuilder("{\"t\":\"undo\""); ul.Append(",\"of\":").Append(JsonQuote(of));
                if (undoUid.Length > 0) ul.Append(",\"uid\":").Append(JsonQuote(undoUid));
                ul.Append(",\"at\":").Append(JsonQuote(r.UndoAt)).Append(",\"by\":").Append(JsonQuote(r.UndoBy)).Append(",\"src\":").Append(JsonQuote(who.Src));
                if (who.Dev.Length > 0) ul.Append(",\"dev\":").Append(JsonQuote(TrClip(who.Dev, ProdCodeMaxLen)));
                ul.Append(",\"add\":").Append(MmNum(add)).Append(",\"before\":").Append(MmNum(undoBefore)).Append(",\"after\":").Append(MmNum(undoAfter)).Append('}');
                MermaAppendLocked(ul.ToString());
            }
            try { BootLog.Mark("[host] merma undo " + of + " by " + who.User); } catch { }
            return Json(200, "{\"ok\":true,\"rec\":" + MermaRecJson(r, who) + "}");
        }

        // 浪費紀錄寫進盤點歷史 JSONL（與盤點共用同一本帳，uid 以 "mm-" 開頭、"merma":true）。
        // count=1、items[] 帶 merma 詳細欄。失敗不影響回應。
        private void MermaHistWrite(MmRec r)
        { try {
            // The whole body sits in one try, so a failed history write never affects the add
            // response.
            var j = new StringBuilder();
            j.Append("{\"uid\":").Append(JsonQuote("mm-" + r.Uid));
            j.Append(",\"at\":").Append(JsonQuote(r.At));
            j.Append(",\"source\":").Append(JsonQuote(r.Src));
            j.Append(",\"user\":").Append(JsonQuote(r.User));
            if (r.Dev.Length > 0) j.Append(",\"device\":").Append(JsonQuote(r.Dev));
            j.Append(",\"count\":1,\"merma\":true,\"items\":[{\"barcode\":").Append(JsonQuote(r.Bc));
            if (r.Pid > 0L) j.Append(",\"productId\":").Append(r.Pid.ToString(CultureInfo.InvariantCulture));
            j.Append(",\"name\":").Append(JsonQuote(r.Name));
            if (r.NameZh.Length > 0) j.Append(",\"nameZh\":").Append(JsonQuote(r.NameZh));
            j.Append(",\"before\":").Append(MmNum(r.Before));
            // add is After minus Before and is negative for a deduction (10 to 7 gives -3);
            // arriveQty carries -Qty in the same sign.
            j.Append(",\"add\":").Append(MmNum(r.After - r.Before));
            j.Append(",\"after\":").Append(MmNum(r.After));
            j.Append(",\"arriveQty\":").Append(MmNum(-r.Qty));
            j.Append(",\"merma\":{\"reason\":").Append(JsonQuote(r.Reason));
            if (r.Note.Length > 0) j.Append(",\"note\":").Append(JsonQuote(r.Note));
            j.Append(",\"qty\":").Append(MmNum(r.Qty)).Append(",\"unit\":").Append(JsonQuote(r.Unit));
            j.Append(",\"uid\":").Append(JsonQuote(r.Uid)).Append("}}]}");
            byte[] jb = Encoding.UTF8.GetBytes(j.ToString());
            // Append is keyed by "mm-" plus the uid. When it reports a write but no new entry, the
            // same bytes are also passed to QxStkNote.
            bool added; bool written; lock (_stocktakeHistLock) { written = StocktakeHist.Append(StocktakeHistoryFile(), jb, "mm-" + r.Uid, out added);
            if (written && !added) { try { QxStkNote(jb); } catch { } } }
        } catch { } }

        // 盤點歷史列表裡的浪費列（uid 以 "mm-" 開頭）補上 mm 欄：原因、備註、品名、數量、單位、撤回資訊；
        // 有成本權限時再加金額。
        private void MermaHistDecorate(List<string> rows, HttpReq req)
        {
            // The pre-scan lets rows without any waste entry skip permission resolution and the
            // lock entirely.
            if (rows == null || rows.Count == 0) return;
            bool any = false;
            for (int i = 0; i < rows.Count && !any; i++) any = rows[i] != null && rows[i].IndexOf("\"uid\":\"mm-", StringComparison.Ordinal) >= 0;
            if (!any) return;
            bool cost = false;
            { try { var u = req.UserName ?? "";
                var k = req.DeviceKind ?? "";
                var d = req.DeviceId ?? "";
                // Identity comes from request fields, with the query parameters u, kind and d as
                // fallback. For non-loopback requests a key record, when found, overrides the
                // device and, if set, the kind. Any failure leaves cost off.
                if (u.Length == 0) u = QueryVal(req.Path, "u") ?? "";
                if (k.Length == 0) k = QueryVal(req.Path, "kind") ?? "";
                if (d.Length == 0) d = QueryVal(req.Path, "d") ?? "";
                var loop = IsLoopbackIp(req.RemoteIp);
                var kr = loop ? null : KeyRecOf(req);
                if (kr != null) { d = kr.Dev; if (kr.Kind.Length > 0) k = kr.Kind; }
                cost = MermaWhoOf(req, loop, u, k, d).Cost; } catch { cost = false; } }
            lock (_mmLock)
            {
                try { MermaLoadLocked(); } catch { return; }
                for (int i = 0; i < rows.Count; i++)
                {
                    string ln = rows[i]; if (ln == null) continue;
                    int u0 = ln.IndexOf("\"uid\":\"mm-", StringComparison.Ordinal); if (u0 < 0) continue;
                    // s skips the 10 characters of "uid":"mm- and so points at the bare waste uid,
                    // which is the _mmByUid key. e is the closing quote, and an empty uid is
                    // skipped.
                    int s = u0 + 10, e = ln.IndexOf('"', s); if (e <= s) continue;
                    MmRec r; if (!_mmByUid.TryGetValue(ln.Substring(s, e - s), out r)) continue;
                    var m = new StringBuilder(",\"mm\":{\"r\":"); m.Append(JsonQuote(r.Reason));
                    if (r.Note.Length > 0) m.Append(",\"note\":").Append(JsonQuote(r.Note));
                    m.Append(",\"name\":").Append(JsonQuote(r.Name));
                    m.Append(",\"qty\":").Append(MmNum(r.Qty)).Append(",\"unit\":").Append(JsonQuote(r.Unit));
                    // Amount is Qty times the stored unit cost; records saved without a positive
                    // cost show 0.
                    if (cost) m.Append(",\"amt\":").Append(MmMoney(r.Qty * r.Cost));
                    if (r.Undone) m.Append(",\"undone\":{\"at\":").Append(JsonQuote(r.UndoAt))
                                   .Append(",\"by\":").Append(JsonQuote(r.UndoBy)).Append('}'); m.Append('}');
                    // Splices the mm object in before the row's last closing brace, making it a
                    // field of the outer history object.
                    int p = ln.LastIndexOf('}'); if (p > 0) rows[i] = ln.Substring(0, p) + m + ln.Substring(p); } }
        }

        // 記下倉庫開關所在的設定檔路徑（只設一次）。
        private void WhNoteSettingsFile()
        {
            // Set only once. If ShopSettingsFile throws, the path stays null, WhSwitchOn reports
            // off, and a later call tries again.
            if (s_whSetFile != null) return;
            try { s_whSetFile = ShopSettingsFile(); } catch { }
        }
        /// <summary>
        /// Returns the warehouse flag and rereads the settings file at most every 2000 ms. The
        /// stamp combines write time and length (Ticks XOR Length&lt;&lt;20), so the file is parsed
        /// only when one of them changes. long.MinValue means never read; 0 means read while the
        /// file was absent.
        /// </summary>
        internal static bool WhSwitchOn()
        {
            string sf = s_whSetFile; if (sf == null) return false;
            int now = Environment.TickCount;
            // The elapsed >= 0 test makes a negative difference force a recheck instead of serving
            // the cache.
            if (s_whStamp != long.MinValue && now - s_whCheckedAt >= 0 && now - s_whCheckedAt < 2000) return s_whOn;
            lock (s_whLock)
            {
                try
                {
                    s_whCheckedAt = now;
                    var fi = new FileInfo(sf);
                    // If a value was read before and the file is missing here while
                    // StoreFile.Exists still reports it, the last value is kept.
                    if (!fi.Exists && s_whStamp != long.MinValue && StoreFile.Exists(sf)) return s_whOn;
                    if (!fi.Exists) { s_whOn = IndEffBoolS("useWarehouse", false); s_whStamp = 0; return s_whOn; }
                    long st = fi.LastWriteTimeUtc.Ticks ^ (fi.Length << 20);
                    if (st == s_whStamp) return s_whOn;
                    string raw = File.ReadAllText(fi.FullName, Encoding.UTF8);
                    string wr = IndSsGetRaw(raw, "useWarehouse");
                    // Only the exact text "true", after trimming, turns the warehouse on; a
                    // missing key falls back to the industry default.
                    s_whOn = wr != null ? wr.Trim() == "true" : IndEffBoolS("useWarehouse", false);
                    s_whStamp = st;
                }
                catch { }
                // Errors keep the last value, and because s_whCheckedAt was already updated, the
                // next reread waits another 2 seconds.
                return s_whOn;
            }
        }
        private HttpRes HandleHhWh(HttpReq req)
        {
            return Json(200, "{\"ok\":true,\"on\":" + (WhSwitchOn() ? "true" : "false") + "}");
        }

        // 退貨行（數量 < 0）帶 location=warehouse 時，把退回量（最多到現店量）從店面移回倉庫，
        // 並記一筆 ret-wh 庫存流水。
        private void WhReturnMoves(List<string> sales)
        {
            if (sales == null || sales.Count == 0 || !WhSwitchOn()) return;
            string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            for (int i = 0; i < sales.Count; i++)
            {
                string t = sales[i];
                if (string.IsNullOrEmpty(t) || t.IndexOf("\"warehouse\"", StringComparison.Ordinal) < 0) continue;  // 快篩：沒提到倉庫的單跳過
                List<string> its;
                try { its = ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(t), "items"); } catch { continue; }
                if (its == null) continue;
                // The lock is taken per ticket. A null barcode index returns from the whole
                // method, so TouchProdIdxRev is not called.
                lock (_prodIdxLock)
                {
                    if (_prodByBc == null) return;
                    for (int j = 0; j < its.Count; j++)
                    {
                        string item = its[j];
                        if (PrinterBridge.JsonStr(item, "location") != "warehouse") continue;
                        // quantity is used first; when it is 0 or missing, qty is read instead.
                        double qty = ParseNum(JsonNumber(item, "quantity")); if (qty == 0) qty = ParseNum(JsonNumber(item, "qty"));
                        if (qty >= 0) continue;                         // 只有退貨行（負）才回倉庫；正常銷售不動倉庫
                        string bc = PrinterBridge.JsonStr(item, "barcode");
                        string pid = ShopTicketSync.JsonBare(item, "product_id");
                        var p = FindProdLiteLocked(bc, pid);
                        if (p == null || p.Gone) continue;
                        // Example: a return of -5 with shop stock 2 moves 2 to the warehouse; with
                        // shop stock 0 nothing moves.
                        double toWh = Math.Min(-qty, Math.Max(0, p.StockShop));   // 退回倉庫數量 = min(退回量, 現店現有量)
                        if (toWh <= 0) continue;
                        double before = p.StockShop;
                        p.StockShop = p.StockShop - toWh;
                        p.StockWh = p.StockWh + toWh;
                        p.StockUpdatedAt = stamp;
                        // The stock operation records the shop stock before and after under
                        // "ret-wh", tagged with the ticket uid; a failure there does not stop the
                        // move.
                        try { CodeStockOpLocked(p, CodeStockLineCode(item, bc, p), before, p.StockShop, "ret-wh", ShopTicketSync.JsonStr(t, "uid")); } catch { }
                        try { BootLog.Mark("[host] return to warehouse uid=" + ShopTicketSync.JsonStr(t, "uid") + " " + p.Barcode + " " + NumInv(toWh)); } catch { }
                    }
                }
            }
            // Called once after every ticket has been processed.
            TouchProdIdxRev();
        }
        // 倉庫補貨選品清單：倉庫有貨（StockWh>0）且店面低於下限（有設 min 時 ≤ min，否則 ≤ 0）、
        // 且缺量 > 0 的商品。count=1 只回筆數；最多輸出 3000 筆。
        private HttpRes HandleWhPick(HttpReq req)
        {
            // A null request or path is read as an empty path.
            string path = req == null ? "" : (req.Path ?? "");
            bool countOnly = (QueryVal(path, "count") ?? "") == "1";
            if (!WhSwitchOn()) return Json(200, "{\"ok\":true,\"on\":false,\"n\":0,\"items\":[]}");
            var o = new StringBuilder();
            int n = 0;
            lock (_prodIdxLock)
            {
                List<ProdLite> lst = _prodList;
                for (int i = 0; lst != null && i < lst.Count; i++)
                {
                    var p = lst[i]; if (p == null || p.Gone) continue;
                    if (p.StockWh <= 0) continue;                        // 條件一：倉庫庫存 > 0
                    bool low = p.MinStock > 0 ? p.StockShop <= p.MinStock : p.StockShop <= 0;  // 條件二：店面 ≤ 下限（有設時）│ ≤0
                    if (!low) continue;
                    // Examples: min 5, max 20, shop 3 gives 17; min 5, no max, shop 3 gives 2; no
                    // min, shop -2 gives 2; no min, shop 0 gives 0 and is skipped.
                    double shortBy = p.HasMaxStock && p.MaxStock > 0 ? (p.MaxStock - p.StockShop)  // 缺量：補到 max（有設時）│ 補到 min │ 補到 0
                        : (p.MinStock > 0 ? (p.MinStock - p.StockShop) : (-p.StockShop));
                    if (shortBy <= 0) continue;
                    n++;
                    // n counts every match, including those past 3000, so it can exceed the number
                    // of items written.
                    if (countOnly || n > 3000) continue;
                    if (o.Length > 0) o.Append(',');
                    o.Append("{\"id\":").Append(p.Id);
                    o.Append(",\"barcode\":").Append(PrinterBridge.JsonQuote(p.Barcode ?? ""));
                    o.Append(",\"name\":").Append(PrinterBridge.JsonQuote(p.Name ?? ""));
                    o.Append(",\"nameEs\":").Append(PrinterBridge.JsonQuote(p.NameEs ?? ""));
                    o.Append(",\"nameZh\":").Append(PrinterBridge.JsonQuote(p.NameZh ?? ""));
                    o.Append(",\"supplier\":").Append(PrinterBridge.JsonQuote(p.Supplier ?? ""));
                    // The image is included only when it is shorter than 400 characters.
                    if (!string.IsNullOrEmpty(p.Image) && p.Image.Length < 400) o.Append(",\"image\":").Append(PrinterBridge.JsonQuote(p.Image));
                    o.Append(",\"shop\":").Append(NumInv(p.StockShop));
                    o.Append(",\"wh\":").Append(NumInv(p.StockWh));
                    o.Append(",\"min\":").Append(NumInv(p.MinStock));
                    if (p.HasMaxStock) o.Append(",\"max\":").Append(NumInv(p.MaxStock));   // 有設才輸出
                    if (p.PackQty > 1) o.Append(",\"pack\":").Append(p.PackQty.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(p.WhBin)) o.Append(",\"whBin\":").Append(PrinterBridge.JsonQuote(p.WhBin));
                    o.Append('}');
                }
            }
            return Json(200, "{\"ok\":true,\"on\":true,\"n\":" + n.ToString(CultureInfo.InvariantCulture) + ",\"items\":[" + o.ToString() + "]}");
        }

        private string IndFile() { return Path.Combine(StoreDir(), "ind-defaults.json"); }

        // 第一次收到請求時執行一次行業包檢查。
        private void IndBootOnce()
        {
            // The flag is set inside the lock before IndCheck runs, so concurrent and later calls
            // skip it even when the check throws; the failure is only logged.
            if (_indBooted) return;
            lock (_indLock) { if (_indBooted) return; _indBooted = true; s_indHost = this; }
            try { IndCheck(); } catch (Exception ex) { try { BootLog.Mark("[ind] boot check failed: " + ex.Message); } catch { } }
        }

        // ===== 行業包（這台本機的 industry code）=====

        // 這台本機目前的 industry（5s 快取）。slave 問父機的設定；其他讀本機授權。讀失敗 ⇒ "retail"。
        private string IndIndustryNow()
        {
            int now = Environment.TickCount;
            // int.MinValue means nothing is cached yet; a negative elapsed time forces a reload,
            // as in WhSwitchOn.
            if (_indIndAt != int.MinValue && now - _indIndAt >= 0 && now - _indIndAt < 5000) return _indIndCache;
            string ind = "retail";
            if (HubKind() == "slave") ind = IndMasterIndustry();
            else { try { ind = HostLicense.Industry(_dataDir) ?? "retail"; } catch { } }
            _indIndCache = ind; _indIndAt = now;
            return ind;
        }
        private string IndMasterIndustry()
        {
            try
            {
                // Reads kv.json. The value of torrelor_host_industry is itself a JSON string and
                // is parsed a second time. Its ind field, trimmed and lowercased, is kept only if
                // it is listed in IndDefaults.Cols; otherwise "retail" is returned.
                string kp = Path.Combine(StoreDir(), "kv.json");
                string raw = StoreFile.ReadText(kp); if (raw == null) return "retail";
                var o = WsParse(raw) as Dictionary<string, object>;
                string hh = o == null ? null : WsStr(o, "torrelor_host_industry");
                var pr = string.IsNullOrEmpty(hh) ? null : WsParse(hh) as Dictionary<string, object>;
                string ind = pr == null ? "" : (WsStr(pr, "ind") ?? "");
                ind = ind.Trim().ToLowerInvariant();
                return Array.IndexOf(IndDefaults.Cols, ind) >= 0 ? ind : "retail";
            }
            catch { return "retail"; }
        }

        // 把 JSON 值轉成參數文字值（bool → 1／0）
        private static string IndStr(object v)
        {
            // Examples: null gives null, true gives "1", and the number 1.5 gives "1.5" through
            // the round-trip format R; any other value uses its invariant string.
            if (v == null) return null; if (v is bool) return ((bool)v) ? "1" : "0";
            if (v is double || v is int || v is long || v is float) return Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
