/*
 * Keeps stock movements between headquarters and branches in step. It covers undoing paired
 * inbound entries, and it covers creating, sending, receiving and acknowledging direct deliveries.
 * An inbound undo picks the later of two linked entries in _csInb and zeroes its purchase here
 * through HandlePurchaseFix; at headquarters it can instead ask the owning branch, which runs
 * CsOnInbUndo and reports back. Deliveries are made only at headquarters by CsDlvCreate and kept
 * newest first in _csDlv and chain-dlv.json. CsDlvTick pushes them to branches, CsOnDlv files them
 * there, and the branch's own tick acknowledges each one once its status is "recv". The lists are
 * searched and changed under _csLock, while file writes and network sends run after it is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace SyraLor {
    public sealed partial class HttpHost {
        /// <summary>
        /// Zeroes every still-positive line of one purchase record by building a "fix" request and
        /// passing it in-process to HandlePurchaseFix. It returns a short code: "ok"; "already"
        /// when nothing was left or the record is voided; or a reason such as "missing", "bad_rec",
        /// the handler's error or "fail".
        /// </summary>
        private string CsInbUndoLocal(string rec) {
            rec = (rec ?? "").Trim();
            if (rec.Length == 0) return "no_rec";
            if (rec.StartsWith("D2", StringComparison.Ordinal)) return "dlv"; // 调拨单:本地不可撤
            string gid = rec, csv = "";
            { long _n; if (long.TryParse(rec, NumberStyles.Integer, CultureInfo.InvariantCulture, out _n)) { csv = rec; gid = ""; } }
            byte[] raw;
            lock (_purchaseLogLock) raw = PurchaseLog.One(PurchasesStoreFile(), gid, csv);
            if (raw == null) return "missing";
            var rec2 = WsParse(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>;
            if (rec2 == null) return "bad_rec";
            var lines = WsArr(WsGet(rec2, "items"));
            var fx = new StringBuilder();
            // The fix copies uid, id and rev from the stored record and names the current owner as
            // "by".
            fx.Append("{\"op\":\"fix\",\"uid\":").Append(JsonQuote(WsStr(rec2, "uid")))
              .Append(",\"id\":").Append(JsonQuote(WsS(WsGet(rec2, "id"))))
              .Append(",\"rev\":").Append(((int)WsNum(rec2, "rev")).ToString(CultureInfo.InvariantCulture))
              .Append(",\"by\":").Append(JsonQuote(CsOwnerName()))
              .Append(",\"items\":[");
            bool any = false;
            for (int i = 0; i < lines.Count; i++) {
                var o = lines[i] as Dictionary<string, object>;
                // Non-object lines and lines already at zero are skipped, but i still counts them,
                // so each fix entry keeps the item's position in the stored array.
                if (o == null || WsNum(o, "qty") <= 0) continue;
                if (any) fx.Append(',');
                any = true;
                fx.Append("{\"i\":").Append(i).Append(",\"barcode\":").Append(JsonQuote(WsStr(o, "barcode"))).Append(",\"qty\":0}");
            }
            fx.Append("]}");
            // No positive line is left, so the record counts as already undone and no request is
            // made.
            if (!any) return "already";
            var req = new HttpReq();
            req.Method = "POST"; req.Path = "/api/purchase-log/fix";
            req.Body = Encoding.UTF8.GetBytes(fx.ToString());
            // The request is given a loopback address, as if it came from this machine.
            req.RemoteIp = System.Net.IPAddress.Loopback;
            HttpRes res = null;
            // A thrown handler leaves res null, which gives an empty body and ends as "fail".
            try { res = HandlePurchaseFix(req); } catch { res = null; }
            string body = res != null && res.Body != null ? Encoding.UTF8.GetString(res.Body) : "";
            // Success is detected by finding "ok":true anywhere in the response text.
            if (body.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) return "ok";
            string e = PrinterBridge.JsonStr(body, "error") ?? "";
            if (e == "voided") return "already";
            return e.Length > 0 ? e : "fail";
        }
        /// <summary>
        /// Undoes the later of two linked inbound entries: the one with this id and the one its Sus
        /// names. Only the shop that owns that later entry can zero its purchase. Results are JSON:
        /// 404 "none" when either entry is missing, 503 "net" when the forward fails, otherwise
        /// 200.
        /// </summary>
        private HttpRes CsInbUndoLater(string id) {
            var me = ChainMyShop() ?? "";
            CsInb mine = null, peer = null, back;
            lock (_csLock) {
                CsInbEnsureLoadedLocked();
                foreach (var t in _csInb) if (t.Id == id) mine = t;
                if (mine != null) foreach (var t in _csInb) if (t.Id == mine.Sus) peer = t;
                // Both halves of the pair must exist, because the undo side is chosen by comparing
                // their At values.
                if (mine == null || peer == null) return Json(404, "{\"ok\":false,\"error\":\"none\"}");
                // On equal At values, the entry asked for is the one undone.
                back = mine.At >= peer.At ? mine : peer; // 撤回方
                if (back.Undone) return Json(200, "{\"ok\":true,\"already\":true}");
            }
            // This shop owns the later entry, so the purchase is zeroed here and both entries are
            // closed.
            if (back.Shop == me) {
                var r = CsInbUndoLocal(back.Rec); // 撤不了:回原因
                if (r != "ok" && r != "already") return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(r) + "}");
                var toPush = new List<CsInb>();
                // Only the later entry becomes Undone, but both entries are marked Done, all in
                // one lock so no reader sees half the change.
                lock (_csLock) { back.Undone = true; mine.Done = true; peer.Done = true; toPush.Add(mine); toPush.Add(peer); _csInbDirty = true; }
                CsInbSave();
                // Headquarters broadcasts both entries; a branch sends each one to headquarters as
                // an "inb" message.
                if (CsRole() == "hq") CsInbBroadcast(toPush, null);
                else foreach (var t in toPush) { var sb = new StringBuilder(",\"e\":"); CsInbJson(sb, t, false); CsSendToHq("inb", sb.ToString()); }
                return Json(200, "{\"ok\":true,\"undone\":" + JsonQuote(back.Id) + ",\"shop\":" + JsonQuote(back.ShopName) + "}");
            }
            if (CsRole() != "hq") return Json(200, "{\"ok\":false,\"error\":\"other_shop\"}"); // 只有总部能转给别的店
            var msgs = new List<string[]>();
            msgs.Add(new[] { back.Shop, "inbundo", ",\"id\":" + JsonQuote(back.Id) });
            // CsPushMsgs returns one flag per message, so ok[0] is the result for this single
            // request.
            var ok = CsPushMsgs(msgs);
            if (!ok[0]) return Json(503, "{\"ok\":false,\"error\":\"net\"}");
            // Undone stays false here; it is set by the owning branch in CsOnInbUndo, which sends
            // the entry back.
            lock (_csLock) { back.UndoAsked = true; _csInbDirty = true; }
            CsInbSave();
            return Json(200, "{\"ok\":true,\"sent\":" + JsonQuote(back.ShopName) + "}");
        }
        /// <summary>
        /// Branch side of an "inbundo" message: it zeroes the named purchase here and reports the
        /// entry back. Unknown ids, entries of another shop and entries already undone are ignored.
        /// </summary>
        private void CsOnInbUndo(Dictionary<string, object> p) {
            var id = WsStr(p, "id");
            CsInb mine = null;
            lock (_csLock) { CsInbEnsureLoadedLocked(); foreach (var t in _csInb) if (t.Id == id) mine = t; }
            if (mine == null || mine.Shop != ChainMyShop() || mine.Undone) return;
            var r = CsInbUndoLocal(mine.Rec);
            // On success UndoErr is cleared; otherwise the reason is stored on the entry, so
            // headquarters can see why the undo failed.
            lock (_csLock) { if (r == "ok" || r == "already") { mine.Undone = true; mine.Done = true; mine.UndoErr = ""; } else mine.UndoErr = r; _csInbDirty = true; }
            CsInbSave();
            var sb = new StringBuilder(",\"e\":"); CsInbJson(sb, mine, false);
            // The entry is sent back whether the undo worked or not.
            CsSendToHq("inb", sb.ToString());
        }
        private string CsDlvFile() { return Path.Combine(StoreDir(), "chain-dlv.json"); }
        private void CsDlvEnsureLoadedLocked() {
            // The loaded flag is set once the file has been read: a file that is there but cannot
            // be read now is read again on a later call, and CsDlvSave leaves it alone meanwhile.
            if (_csDlvLoaded) return;
            string f = CsDlvFile(), text = null;
            // A read error returns before the flag is set.
            try { if (File.Exists(f)) text = File.ReadAllText(f, Encoding.UTF8); } catch { return; }
            // A missing file counts as loaded, with an empty list.
            _csDlvLoaded = true;
            Dictionary<string, object> root = null;
            // Parse errors are swallowed and leave root null.
            try { if (text != null) root = MiniJson.Parse(text) as Dictionary<string, object>; } catch { }
            // Deliveries made before the read stay in front of the file's own, newest first.
            _csDlvSeq = Math.Max(_csDlvSeq, (int)WsNum(root, "seq"));
            foreach (var o in WsArr(WsGet(root, "list"))) { var d = CsDlvFrom(o as Dictionary<string, object>); if (d != null) _csDlv.Add(d); }
        }
        /// <summary>
        /// Rebuilds one delivery from parsed JSON. It returns null when the id is empty or no line
        /// has a barcode, and the callers skip such results.
        /// </summary>
        private static CsDlv CsDlvFrom(Dictionary<string, object> o) {
            if (o == null) return null;
            var d = new CsDlv();
            d.Id = WsStr(o, "id"); d.To = WsStr(o, "to"); d.ToName = WsStr(o, "toName"); d.From = WsStr(o, "from"); d.FromName = WsStr(o, "fromName");
            d.Mode = WsStr(o, "mode"); d.Src = WsStr(o, "src"); d.SupC = WsStr(o, "supC"); d.SupN = WsStr(o, "supN"); d.Inv = WsStr(o, "inv"); d.Status = WsStr(o, "status");
            d.By = WsStr(o, "by"); d.Ts = (long)WsNum(o, "ts"); d.RecvAt = (long)WsNum(o, "recvAt"); d.Pushed = WsBool(o, "pushed"); d.Acked = WsBool(o, "acked");
            // A receive cut short by a stop is not running any more, so it can be received again.
            if (d.Status == "recving") d.Status = "wait";
            foreach (var raw in WsArr(WsGet(o, "lines"))) {
                var l = raw as Dictionary<string, object>; if (l == null) continue;
                var k = new CsDlvLine();
                k.I = (int)WsNum(l, "i"); k.B = WsStr(l, "b"); k.N = WsStr(l, "n"); k.Nz = WsStr(l, "nz"); k.Why = WsStr(l, "why"); k.Note = WsStr(l, "note");
                // Rq is -1 when the "rq" key is absent, marking a line not yet counted; CsDlvJson
                // then leaves rq out and CsDlvTick sends it as 0.
                k.Q = WsNum(l, "q"); k.Dp = WsNum(l, "dp"); k.Pk = (int)WsNum(l, "pk"); k.Rq = WsGet(l, "rq") != null ? WsNum(l, "rq") : -1;
                var pr = WsGet(l, "prod");
                // The product object is stored as JSON text, so CsDlvJson can splice it in
                // unquoted.
                if (pr != null) { var sb = new StringBuilder(); WsWrite(sb, pr); k.Prod = sb.ToString(); }
                // Lines without a barcode are dropped.
                if (k.B.Length > 0) d.Lines.Add(k);
            }
            return (d.Id.Length == 0 || d.Lines.Count == 0) ? null : d;
        }
        /// <summary>
        /// Writes one delivery as JSON. local adds the pushed and acked flags, which only the local
        /// file needs. withProd includes each line's product snapshot.
        /// </summary>
        private static void CsDlvJson(StringBuilder sb, CsDlv d, bool local, bool withProd) {
            sb.Append("{\"id\":").Append(JsonQuote(d.Id)).Append(",\"to\":").Append(JsonQuote(d.To)).Append(",\"toName\":").Append(JsonQuote(d.ToName))
              .Append(",\"from\":").Append(JsonQuote(d.From)).Append(",\"fromName\":").Append(JsonQuote(d.FromName)).Append(",\"mode\":").Append(JsonQuote(d.Mode))
              .Append(",\"src\":").Append(JsonQuote(d.Src)).Append(",\"supC\":").Append(JsonQuote(d.SupC)).Append(",\"supN\":").Append(JsonQuote(d.SupN)).Append(",\"inv\":").Append(JsonQuote(d.Inv))
              .Append(",\"status\":").Append(JsonQuote(d.Status)).Append(",\"by\":").Append(JsonQuote(d.By))
              .Append(",\"ts\":").Append(d.Ts.ToString(CultureInfo.InvariantCulture)).Append(",\"recvAt\":").Append(d.RecvAt.ToString(CultureInfo.InvariantCulture));
            if (local) sb.Append(",\"pushed\":").Append(d.Pushed ? "true" : "false").Append(",\"acked\":").Append(d.Acked ? "true" : "false");
            sb.Append(",\"lines\":[");
            for (int i = 0; i < d.Lines.Count; i++) {
                var l = d.Lines[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"i\":").Append(l.I).Append(",\"b\":").Append(JsonQuote(l.B)).Append(",\"n\":").Append(JsonQuote(l.N)).Append(",\"nz\":").Append(JsonQuote(l.Nz))
                  .Append(",\"q\":").Append(CsNum(l.Q)).Append(",\"dp\":").Append(ChainMoney(l.Dp)).Append(",\"pk\":").Append(l.Pk);
                // rq is written only once a line has been counted, so -1 round-trips as an absent
                // key.
                if (l.Rq >= 0) sb.Append(",\"rq\":").Append(CsNum(l.Rq));
                if (l.Why.Length > 0) sb.Append(",\"why\":").Append(JsonQuote(l.Why));
                if (l.Note.Length > 0) sb.Append(",\"note\":").Append(JsonQuote(l.Note));
                if (withProd && l.Prod.Length > 0) sb.Append(",\"prod\":").Append(l.Prod);
                sb.Append('}');
            }
            sb.Append("]}");
        }
        /// <summary>
        /// Builds the whole list's JSON under the lock, then writes the file atomically after
        /// releasing it.
        /// </summary>
        private void CsDlvSave() {
            string json;
            lock (_csLock) {
                CsDlvEnsureLoadedLocked();
                // While the file exists but cannot be read, nothing is written, so the unread
                // entries on disk are not replaced by the shorter list in memory.
                if (!_csDlvLoaded) return;
                var sb = new StringBuilder("{\"v\":1,\"seq\":" + _csDlvSeq + ",\"list\":[");
                for (int i = 0; i < _csDlv.Count; i++) { if (i > 0) sb.Append(','); CsDlvJson(sb, _csDlv[i], true, true); }
                sb.Append("]}"); json = sb.ToString();
            }
            // Write errors are swallowed; the list stays in memory and the next save writes it
            // again.
            try { WriteAtomic(CsDlvFile(), Encoding.UTF8.GetBytes(json)); } catch { }
        }
        /// <summary>
        /// Headquarters only: records a direct delivery to a member shop. Each line takes its name,
        /// pack size, missing price and product snapshot from the local product index, and the new
        /// delivery is queued for CsDlvTick to push.
        /// </summary>
        private HttpRes CsDlvCreate(Dictionary<string, object> body) {
            if (CsRole() != "hq") return Json(409, "{\"ok\":false,\"error\":\"not_hq\"}");
            var to = WsStr(body, "to"); var name = "";
            bool isMem = false;
            // Each member is a pair of code and name; if codes repeat, the last match supplies the
            // name.
            foreach (var m in CsMemberList()) if (m[0] == to) { isMem = true; name = m[1]; }
            if (!isMem) return Json(400, "{\"ok\":false,\"error\":\"to\"}");
            // 先确保物品索引就绪,FindProdLiteLocked 才能补齐物品元数据
            if (!_prodIdxReady) { try { EnsureProductIndex(); } catch { } }
            var d = new CsDlv();
            d.To = to; d.ToName = name; d.From = ChainMyShop() ?? "";
            try { d.FromName = ReadOfficeShopName(); } catch { }
            d.Mode = "direct"; // 只做直拨
            d.Src = CsClip(WsStr(body, "src"), 60); d.SupC = CsClip(WsStr(body, "supC"), 20);
            d.SupN = CsClip(WsStr(body, "supN"), ProdCodeMaxLen); d.Inv = CsClip(WsStr(body, "inv"), 40);
            d.By = CsClip(WsStr(body, "byName"), 40);
            d.Ts = ChainNowMs(); d.Status = "transit";
            { var _lines = WsArr(WsGet(body, "lines"));
            // The product snapshot is written with cost, so the receiving shop gets the cost too.
            bool showCost = true;
            ChSupMap sup = null;
            try { sup = ChSuppliers(); } catch { }
            int seq = 0;
            foreach (var x in _lines) {
                // Each row is a list [code, qty, price?, name?]; rows shorter than two, with a
                // blank code or with qty ≤ 0 are skipped.
                var r = x as List<object>; if (r == null || r.Count < 2) continue;
                var code = WsS(r[0]).Trim(); var q = CsD(r[1]); if (code.Length == 0 || q <= 0) continue;
                var cl = new CsDlvLine(); cl.I = ++seq; cl.B = code; cl.Q = q; cl.Dp = r.Count > 2 ? Math.Round(CsD(r[2]), 4) : 0;
                lock (_prodIdxLock) {
                    var pl = FindProdLiteLocked(code, "");
                    // !(cl.Dp > 0) replaces a zero, negative or NaN price with the product's cost.
                    if (pl != null && !pl.Gone) { cl.N = pl.Name ?? ""; cl.Nz = pl.NameZh ?? ""; cl.Pk = pl.PackQty; if (!(cl.Dp > 0)) cl.Dp = pl.Cost; var pb = new StringBuilder(); CsItemJson(pb, pl, 0, showCost, sup); cl.Prod = pb.ToString(); }
                }
                // The name sent in the fourth column is used only when the index gave none.
                if (cl.N.Length == 0 && r.Count > 3) cl.N = CsClip(WsS(r[3]), 120);
                // At most 2000 lines are kept per delivery.
                d.Lines.Add(cl); if (d.Lines.Count >= 2000) break;
            }
            if (d.Lines.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"lines\"}"); }
            // The id is "D", the local date, a dash and the sequence: seq 41 becomes 42 and the
            // suffix is "-0042". The counter is not reset per day. The list is trimmed to its 3000
            // newest deliveries.
            lock (_csLock) { CsDlvEnsureLoadedLocked(); _csDlvSeq++; d.Id = "D" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-" + _csDlvSeq.ToString("0000", CultureInfo.InvariantCulture); _csDlv.Insert(0, d); if (_csDlv.Count > 3000) _csDlv.RemoveRange(3000, _csDlv.Count - 3000); }
            // The file is saved before _csWake is signalled.
            CsDlvSave(); _csWake.Set();
            // Total quantity for the reply, e.g. lines of 2 and 3.5 give 5.5.
            double qty = 0; foreach (var l in d.Lines) qty += l.Q;
            return Json(200, "{\"ok\":true,\"id\":" + JsonQuote(d.Id) + ",\"lines\":" + d.Lines.Count + ",\"qty\":" + CsNum(qty) + ",\"toName\":" + JsonQuote(name) + "}");
        }
        /// <summary>
        /// Headquarters pushes every delivery not yet pushed; a branch acknowledges every received
        /// delivery not yet acked. Flags change only for sends that succeed, so failures are
        /// retried on a later tick.
        /// </summary>
        private void CsDlvTick(string role) {
            var pending = new List<CsDlv>();
            lock (_csLock) {
                if (!_csDlvLoaded) CsDlvEnsureLoadedLocked();
                foreach (var d in _csDlv) {
                    if (role == "hq" && !d.Pushed) pending.Add(d);
                    if (role == "branch" && d.Status == "recv" && !d.Acked) pending.Add(d);
                }
            }
            if (pending.Count == 0) return;
            bool dirty = false;
            if (role == "hq") {
                var msgs = new List<string[]>();
                // Each message goes to the delivery's To shop and carries it without local flags.
                foreach (var d in pending) { var sb = new StringBuilder(",\"dlv\":"); CsDlvJson(sb, d, false, true); msgs.Add(new[] { d.To, "dlv", sb.ToString() }); }
                var ok = CsPushMsgs(msgs);
                // ok[i] answers pending[i]; deliveries whose push failed stay unpushed.
                lock (_csLock) { for (int i = 0; i < pending.Count; i++) if (ok[i]) { pending[i].Pushed = true; dirty = true; } }
            } else {
                foreach (var d in pending) {
                    var sb = new StringBuilder(",\"id\":" + JsonQuote(d.Id) + ",\"recvAt\":" + d.RecvAt.ToString(CultureInfo.InvariantCulture) + ",\"lines\":[");
                    // For each line the branch reports the received quantity (uncounted -1 sent as
                    // 0), the reason and the note.
                    for (int i = 0; i < d.Lines.Count; i++) { var l = d.Lines[i]; if (i > 0) sb.Append(','); sb.Append("{\"i\":").Append(l.I).Append(",\"rq\":").Append(CsNum(l.Rq < 0 ? 0 : l.Rq)).Append(",\"why\":").Append(JsonQuote(l.Why)).Append(",\"note\":").Append(JsonQuote(l.Note)).Append('}'); }
                    sb.Append(']');
                    if (!CsSendToHq("dlvrcv", sb.ToString())) break; // HQ 不可达:下 tick 再试
                    // Acked is set only after the send succeeds.
                    lock (_csLock) { d.Acked = true; dirty = true; }
                }
            }
            if (dirty) CsDlvSave();
        }
        private void CsOnDlv(Dictionary<string, object> p) { // 分店端:收总部来单 -> 本地建档(幂等按 发货单ID+发货店)
            // Null for an empty or lineless delivery, and deliveries meant for another shop are
            // ignored.
            var d = CsDlvFrom(WsGet(p, "dlv") as Dictionary<string, object>);
            if (d == null || d.To != ChainMyShop()) return;
            // A delivery already held with the same Id and From returns before anything changes. A
            // new one starts as "wait", with Pushed set, at the front of the list.
            lock (_csLock) { CsDlvEnsureLoadedLocked(); foreach (var x in _csDlv) if (x.Id == d.Id && x.From == d.From) return; d.Status = "wait"; d.Pushed = true; _csDlv.Insert(0, d); }
            { var pd = new List<object>();
            foreach (var l in d.Lines) {
                // Lines without a product snapshot cannot add a product.
                if (l.Prod.Length <= 0) continue;
                bool has; lock (_prodIdxLock) { var f = FindProdLiteLocked(l.B, ""); has = f != null && !f.Gone; } // 无有效记录才补(已删除的物品靠来单复活)
                if (has) continue;
                var o = WsParse(l.Prod); if (o != null) pd.Add(o); }
            // Errors in CsApplyProd are swallowed; the delivery is saved either way.
            if (pd.Count > 0) { try { CsApplyProd(pd, false, true); } catch { } }
            CsDlvSave(); }
        }
    }
}
