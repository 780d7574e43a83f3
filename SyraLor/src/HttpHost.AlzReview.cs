/*
 * Handles staff review of "loose" AI suggestions kept in an in-memory record store guarded by
 * _alzLock: applying a suggested stock quantity, ignoring a suggestion, undoing an automatic
 * zeroing, switching automatic handling per product, and producing the log and candidate lists as
 * JSON. Set and ignore both check the suggestion record, append an outcome record under a prefixed
 * uid ("st-" or "ig-"), drop the product from the loose and candidate sets, and append a review
 * line to monthly JSONL files in the ai-review directory. Set routes the stock change through the
 * stocktake-apply path under an import id derived from the suggestion, so a repeated call is
 * detected as a duplicate, and adds a stocktake history entry. The Zs helpers build product keys,
 * timestamps and monthly file paths for zero-sold files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text; using System.Xml;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Applies a "sug" record from the body's sid, with qty as the target stock count rather
        /// than a change; every failure is still answered with HTTP 200 and "ok":false plus a short
        /// error code.
        /// </summary>
        private HttpRes AlzSet(HttpReq req, string t)
        {
            string sid = ShopTicketSync.JsonStr(t, "sid").Trim();
            string qs = ShopTicketSync.JsonBare(t, "qty").Trim().Trim('"');
            double qty;
            // Rejects text that does not parse as an invariant-culture float, NaN, infinities,
            // negatives and anything above 1,000,000.
            if (!double.TryParse(qs, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out qty)
                || double.IsNaN(qty) || double.IsInfinity(qty) || qty < 0 || qty > 1000000)
                return Json(200, @"{""ok"":false,""error"":""qty""}");
            // Keeps three decimals, e.g. 2.34567 becomes 2.346.
            qty = Math.Round(qty, 3);
            AlzRec s;
            lock (_alzLock)
            {
                // The uid index is only consulted after AlzLoadLocked succeeds under the same
                // lock.
                if (!AlzLoadLocked()) return Json(200, @"{""ok"":false,""error"":""read""}");
                if (sid.Length == 0 || !_alzByUid.TryGetValue(sid, out s) || s.Act != "sug")
                    return Json(200, @"{""ok"":false,""error"":""none""}");
                AlzRec e;
                // An existing "st-" record means this suggestion was already set, so the stored
                // After value is returned with dup true and nothing is applied twice.
                if (_alzByUid.TryGetValue("st-" + sid, out e))
                    return Json(200, @"{""ok"":true,""dup"":true,""stock"":" + NumInv(e.After) + "}");
                if (_alzByUid.ContainsKey("ig-" + sid))
                    return Json(200, @"{""ok"":false,""error"":""ignored""}");
            }
            // The product lookup runs after _alzLock is released, using the suggestion captured in
            // s.
            ProdLite p = FindProdLite(s.Bc, s.Id);
            if (p == null || p.Gone) return Json(200, @"{""ok"":false,""error"":""product""}");
            string bc = (p.Barcode ?? "").Trim();
            // A barcode is required because the stocktake item is sent keyed by barcode.
            if (bc.Length == 0) return Json(200, @"{""ok"":false,""error"":""nobc""}");
            // 在庫の適用は棚卸確定 (stocktake-apply) の反映ジョブを 差引 / 加算 にかける = 適用の責任をそこへ一本化
            string impId = "ailoose-" + sid;
            double before = 0, after = 0, add = 0;
            bool dupStk = false;
            lock (_stkImportLock)
            {
                if (StkImportDoneLocked(impId) != null) dupStk = true;
                else
                {
                    lock (_prodIdxLock) before = p.StockShop;
                    // The change is the difference to the target: stock 3 with qty 5 gives add 2;
                    // stock 4 with qty 0 gives add -4.
                    add = qty - before;
                    string impItem = "{\"barcode\":" + JsonQuote(bc) + ",\"id\":" +
                        p.Id.ToString(CultureInfo.InvariantCulture) + ",\"add\":" + NumInv(add) + "}";
                    List<string> impItems = new List<string>();
                    impItems.Add(impItem);
                    string impBody = "{\"importId\":" + JsonQuote(impId) + ",\"items\":[" + impItem + "]}";
                    // The stock change itself is done by HandleStocktakeApply; success needs code
                    // 200 and a body containing both "ok":true and "count":1 as plain text.
                    HttpRes rs = HandleStocktakeApply(impBody, impItems, req);
                    string rsS = rs != null && rs.Body != null ? Encoding.UTF8.GetString(rs.Body) : "";
                    if (rs == null || rs.Code != 200 ||
                        rsS.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0 ||
                        rsS.IndexOf("\"count\":1", StringComparison.Ordinal) < 0)
                        return Json(200, @"{""ok"":false,""error"":""stocktake""}");
                    // The import id is remembered only after a successful apply, so a failed one
                    // can be retried with the same sid.
                    StkImportRememberLocked(impId, rsS);
                    // The reported after value is read back from the product once the apply has
                    // run.
                    lock (_prodIdxLock) after = p.StockShop;
                }
            }
            // 棚卸履歴 (何時 / 誰 / 現在量 / 追加量 / 反映後量)
            string by = KbUserCode(KbReqUser(req));
            // History is written only for a fresh apply; on a duplicate, before, after and add are
            // still zero.
            if (!dupStk)
            {
                string rebayById = KbReqUser(req);
                StringBuilder sbHist = new StringBuilder(PlRingN);
                // The entry reuses the import id as its uid and stamps UTC time with milliseconds.
                sbHist.Append("{\"uid\":" + JsonQuote(impId) + ",\"at\":" +
                    JsonQuote(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)) +
                    ",\"source\":\"ai-loose\",\"user\":" + JsonQuote(rebayById) +
                    ",\"count\":1,\"supCode\":\"\",\"supName\":\"\"," +
                    "\"arriveSum\":" + NumInv(add) + ",\"items\":[");
                sbHist.Append("{\"barcode\":" + JsonQuote(bc) + ",\"name\":" + JsonQuote(p.Name ?? "") +
                    ",\"nameZh\":" + JsonQuote(p.NameZh ?? "") + ",\"before\":" + NumInv(before) +
                    ",\"add\":" + NumInv(add) + ",\"after\":" + NumInv(after) +
                    ",\"arriveQty\":" + NumInv(add) + ",\"productId\":" + p.Id.ToString(CultureInfo.InvariantCulture) +
                    "}]}");
                byte[] rec = Encoding.UTF8.GetBytes(sbHist.ToString());
                // If StkHistFixMoment throws, the unmodified bytes are kept.
                try { rec = StkHistFixMoment(rec); } catch { }
                bool appended = false;
                // QxStkNote runs only when Append returns true with appended false, and any
                // exception from it is swallowed.
                lock (_stocktakeHistLock)
                    if (StocktakeHist.Append(StocktakeHistoryFile(), rec, impId, out appended) && !appended)
                    { try { QxStkNote(rec); } catch { } }
            }
            // 送り記録を追記する
            AlzRec rv = new AlzRec();
            rv.Uid = "st-" + sid; rv.Act = "set"; rv.At = AlzNow(); rv.Ref = sid; rv.By = by;
            rv.Id = s.Id; rv.Bc = s.Bc; rv.Name = s.Name;
            // On a duplicate, after was never computed, so the current shop stock is stored
            // instead.
            rv.Before = before; rv.After = dupStk ? p.StockShop : after;
            List<AlzRec> recs = new List<AlzRec>(); recs.Add(rv);
            string akK = AlzKey(s.Bc, s.Id);
            lock (_alzLock)
            {
                // The stock has already changed at this point, so a failed record write still
                // answers ok true with a "write" warning; a later retry finds the import id done
                // and reports dup.
                if (!AlzAppendLocked(recs)) return Json(200, @"{""ok"":true,""stock"":" + NumInv(p.StockShop) + @",""warn"":""write""}");
                // Removing the key from the loose and candidate sets drops the product from the
                // list that AlzListJson builds.
                if (_alzLoose != null) _alzLoose.Remove(akK);
                if (_alzCand != null) _alzCand.Remove(akK);
            }
            // The review line uses verdict "right" and carries rv.After as the human quantity.
            AlzRevRv(s, rv, "right", req);
            KbNoteAi("loose", "set", s.Bc.Length > 0 ? s.Bc : s.Id, req, "ai");
            return Json(200, @"{""ok"":true,""stock"":" + NumInv(p.StockShop) +
                (dupStk ? @",""dup"":true" : "") + "}");
        }
        /// <summary>
        /// Marks a "sug" record as ignored; the checks and the append all happen under one lock, so
        /// a set and an ignore cannot both be recorded for the same sid. A repeat ignore answers ok
        /// with dup, and an already set suggestion answers "done".
        /// </summary>
        private HttpRes AlzIgnore(HttpReq req, string t)
        {
            string sid = ShopTicketSync.JsonStr(t, "sid").Trim();
            AlzRec s;
            AlzRec rv;
            lock (_alzLock)
            {
                if (!AlzLoadLocked()) return Json(200, @"{""ok"":false,""error"":""read""}");
                if (sid.Length == 0 || !_alzByUid.TryGetValue(sid, out s) || s.Act != "sug")
                    return Json(200, @"{""ok"":false,""error"":""none""}");
                if (_alzByUid.ContainsKey("ig-" + sid))
                    return Json(200, @"{""ok"":true,""dup"":true}");
                if (_alzByUid.ContainsKey("st-" + sid))
                    return Json(200, @"{""ok"":false,""error"":""done""}");
                rv = new AlzRec();
                rv.Uid = "ig-" + sid; rv.Act = "ignore"; rv.At = AlzNow(); rv.Ref = sid;
                rv.By = KbUserCode(KbReqUser(req));
                rv.Id = s.Id; rv.Bc = s.Bc; rv.Name = s.Name;
                List<AlzRec> recs = new List<AlzRec>(); recs.Add(rv);
                if (!AlzAppendLocked(recs)) return Json(200, @"{""ok"":false,""error"":""write""}");
                string akK = AlzKey(s.Bc, s.Id);
                if (_alzLoose != null) _alzLoose.Remove(akK);
                if (_alzCand != null) _alzCand.Remove(akK);
            }
            AlzRevRv(s, rv, "wrong", req);
            KbNoteAi("loose", "ignore", s.Bc.Length > 0 ? s.Bc : s.Id, req, "ai");
            return Json(200, @"{""ok"":true}");
        }
        private string AlzRevDir()
        {
            return Path.Combine(StoreDir(), "ai-review");
        }
        /// <summary>
        /// Prefixes the sid with the first 8 hex digits of the device id's SHA-1, or with "host" if
        /// hashing throws.
        /// </summary>
        private string AlzRevUid(string sid)
        {
            string dev = ""; try { dev = Sha1Hex(DeviceId() ?? ""); } catch { }
            return (dev.Length >= 8 ? dev.Substring(0, 8) : "host") + "-host-loose-" + sid;
        }

        /// <summary>
        /// Returns the SHA-1 of the UTF-8 text as 40 lowercase hex digits; null hashes like an
        /// empty string.
        /// </summary>
        private static string Sha1Hex(string s)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder(40);
                for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
        /// <summary>
        /// Reads a local "yyyy-MM-dd HH:mm:ss" stamp and writes it with its UTC offset; text that
        /// does not match exactly is replaced by the current time.
        /// </summary>
        private static string AlzIso(string localAt)
        {
            DateTime dt;
            if (!DateTime.TryParseExact(localAt ?? "", "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
                dt = DateTime.Now;
            return dt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Sends weekly figures only when exactly four are present, and falls back to sold28
        /// otherwise.
        /// </summary>
        private static void AlzRevIn(StringBuilder sb, AlzRec s)
        {
            sb.Append(",\"in\":{\"b\":" + JsonQuote(s.Bc) + ",\"name\":" + JsonQuote(s.Name) +
                      ",\"stock\":" + NumInv(s.Before) +
                      (s.Wk != null && s.Wk.Length == 4
                        ? ",\"wk\":[" + NumInv(s.Wk[0]) + "," + NumInv(s.Wk[1]) + "," + NumInv(s.Wk[2]) + "," + NumInv(s.Wk[3]) + "]"
                        : ",\"sold28\":" + NumInv(s.Sold28)) + "}");
            sb.Append(",\"ai\":{\"loose\":true}");
            sb.Append(",\"why\":[\"stock:" + NumInv(s.Before) + "\",\"sold-every-week:4w\",\"no-intake:30d\"]");
            sb.Append(",\"model\":\"loose-rule@r67\",\"src\":\"AiLoose\",\"ver\":" + JsonQuote("3.9.558.73"));
        }

        /// <summary>
        /// Takes the year and month from characters 0-3 and 5-6 of at, so a "yyyy-MM..." stamp goes
        /// to files named like ev-yyyyMM.jsonl; shorter stamps use the current month.
        /// </summary>
        private void AlzRevWrite(string prefix, string at, string line)
        {
            try
            {
                string ym;
                if (at.Length >= 7) ym = at.Substring(0, 4) + at.Substring(5, 2);
                else { DateTime n = DateTime.Now; ym = n.ToString("yyyyMM", CultureInfo.InvariantCulture); }
                Directory.CreateDirectory(AlzRevDir());
                // Appends go through _alzLock so lines from concurrent requests do not interleave;
                // any I/O error is swallowed and the line is lost.
                lock (_alzLock)
                    File.AppendAllText(Path.Combine(AlzRevDir(), prefix + "-" + ym + ".jsonl"),
                        line + "\n", new UTF8Encoding(false));
            }
            catch { }
        }
        /// <summary>
        /// Writes the "ev" line describing the suggestion as the AI made it, under the same
        /// device-prefixed uid that the review lines use.
        /// </summary>
        private void AlzRevEv(AlzRec s)
        {
            StringBuilder sb = new StringBuilder(PlRingN);
            sb.Append("{\"v\":1,\"uid\":" + JsonQuote(AlzRevUid(s.Uid)) + ",\"kind\":\"loose\",\"dv\":\"host\"");
            sb.Append(",\"aiAt\":" + JsonQuote(AlzIso(s.At)) + ",\"mode\":\"suggest\",\"score\":0.7");
            AlzRevIn(sb, s);
            sb.Append("}");
            AlzRevWrite("ev", s.At, sb.ToString());
        }
        /// <summary>
        /// Writes the "rv" line for a staff decision; the id is a SHA-1 of the review uid, the
        /// action uid and the verdict, so the same action always yields the same id.
        /// </summary>
        private void AlzRevRv(AlzRec s, AlzRec act, string verdict, HttpReq req)
        {
            string u2 = AlzRevUid(s.Uid), by = KbReqUser(req);
            StringBuilder sb = new StringBuilder(640);
            sb.Append("{\"v\":1,\"t\":\"rev\",\"id\":" + JsonQuote(Sha1Hex(u2 + "|" + act.Uid + "|" + verdict)));
            sb.Append(",\"uid\":" + JsonQuote(u2) + ",\"kind\":\"loose\",\"dv\":" + JsonQuote(KbDevTag(req)));
            if (act.By.Length > 0) sb.Append(",\"by\":" + JsonQuote(act.By));
            // An empty request user or one accepted by KbOwnerOk is labelled owner; anyone else is
            // staff.
            sb.Append(",\"role\":" + JsonQuote(by.Length == 0 || KbOwnerOk(by) ? "owner" : "staff"));
            sb.Append(",\"aiAt\":" + JsonQuote(AlzIso(s.At)) + ",\"at\":" + JsonQuote(AlzIso(act.At)));
            sb.Append(",\"mode\":\"suggest\",\"verdict\":" + JsonQuote(verdict) + ",\"score\":0.7");
            AlzRevIn(sb, s);
            if (verdict == "right") sb.Append(",\"human\":{\"qty\":" + NumInv(act.After) + "}");
            sb.Append("}");
            AlzRevWrite("rv", act.At, sb.ToString());
        }
        /// <summary>
        /// Reverses a "zero" record from the body's uid; an already undone record answers ok with
        /// dup.
        /// </summary>
        private HttpRes AlzUndo(HttpReq req, string t)
        {
            string u = ShopTicketSync.JsonStr(t, "uid").Trim();
            AlzRec z = null;
            AlzSt st;
            lock (_alzLock)
            {
                if (!AlzLoadLocked()) return Json(200, @"{""ok"":false,""error"":""read""}");
                if (u.Length > 0) _alzByUid.TryGetValue(u, out z);
                if (z == null || z.Act != "zero") return Json(200, @"{""ok"":false,""error"":""none""}");
                if (z.Undone) return Json(200, @"{""ok"":true,""dup"":true}");
                // 直近の送りが自分の送りである時だけ戻す (あとから別の送りが入っていたら → old)
                if (!_alzSt.TryGetValue(AlzKey(z.Bc, z.Id), out st) || st.ZeroUid != z.Uid)
                    return Json(200, @"{""ok"":false,""error"":""old""}");
            }
            // The product lookup and the stock change run outside _alzLock.
            ProdLite p = FindProdLite(z.Bc, z.Id);
            if (p == null || p.Gone) return Json(200, @"{""ok"":false,""error"":""product""}");
            AlzOp op = new AlzOp();
            op.P = p; op.Uid = "u-" + z.Uid;
            // Adds back exactly what the zeroing removed: a zeroing from 6 to 0 gives +6.
            op.Add = z.Before - z.After; // 反映 1回ぶんだけ戻す = 送り記録の (反映前 − 反映後)
            List<AlzOp> ops = new List<AlzOp>(); ops.Add(op);
            AlzApply(ops);
            string by = KbUserCode(KbReqUser(req));
            List<AlzRec> recs = new List<AlzRec>();
            AlzRec un = new AlzRec();
            un.Uid = op.Uid; un.Act = "undo"; un.At = AlzNow(); un.Ref = z.Uid; un.By = by;
            un.Id = z.Id; un.Bc = z.Bc; un.Name = z.Name;
            // When AlzApply leaves op.Done false, the current stock goes into both before and
            // after.
            un.Before = op.Done ? op.Before : p.StockShop;
            un.After = op.Done ? op.After : p.StockShop;
            recs.Add(un);
            // A "noauto" record is appended in the same call as the undo, under a uid derived from
            // the zero uid.
            AlzRec na = new AlzRec();
            na.Uid = "n-" + z.Uid; na.Act = "noauto"; na.At = un.At;
            na.Id = z.Id; na.Bc = z.Bc; na.Name = z.Name; na.By = by; na.Ref = z.Uid;
            recs.Add(na);
            lock (_alzLock)
            {
                // The stock is already restored when this write fails, so the reply includes the
                // current stock along with the error.
                if (!AlzAppendLocked(recs))
                    return Json(200, @"{""ok"":false,""error"":""write"",""stock"":" + NumInv(p.StockShop) + "}");
                if (_alzLoose != null) _alzLoose.Remove(AlzKey(z.Bc, z.Id));
                if (_alzCand != null) _alzCand.Remove(AlzKey(z.Bc, z.Id));
            }
            KbNoteAi("loose", "undo", z.Bc.Length > 0 ? z.Bc : z.Id, req, "ai");
            return Json(200, @"{""ok"":true,""stock"":" + NumInv(p.StockShop) + "}");
        }
        /// <summary>
        /// Sets (on) or clears automatic handling for one product; on is true unless the body's on
        /// is exactly false or 0, including when it is missing.
        /// </summary>
        private HttpRes AlzNoAuto(HttpReq req, string t)
        {
            string id = ShopTicketSync.JsonStr(t, "id").Trim();
            // The id may come as a JSON string or as a bare number.
            if (id.Length == 0) id = ShopTicketSync.JsonBare(t, "id").Trim().Trim('"');
            string bc = ShopTicketSync.JsonStr(t, "bc").Trim();
            string onS = ShopTicketSync.JsonBare(t, "on").Trim();
            bool on = !(onS == "false" || onS == "0");
            ProdLite p = FindProdLite(bc, id);
            // A found product replaces the given id and barcode, so the key matches the one the
            // rest of the store uses.
            if (p != null) { id = p.Id.ToString(CultureInfo.InvariantCulture); bc = p.Barcode ?? ""; }
            string aKey = AlzKey(bc, id);
            if (aKey.Length == 0) return Json(200, @"{""ok"":false,""error"":""product""}");
            AlzRec na = new AlzRec();
            // Each toggle gets a new uid from the UTC tick count, prefixed n for off and a for on.
            na.Uid = (on ? "n" : "a") + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "-" + id;
            na.Act = on ? "noauto" : "auto"; na.At = AlzNow();
            na.Id = id; na.Bc = bc; na.Name = p != null ? AcName(p) : "";
            na.By = KbUserCode(KbReqUser(req));
            List<AlzRec> recs = new List<AlzRec>(); recs.Add(na);
            lock (_alzLock)
            {
                if (!AlzAppendLocked(recs)) return Json(200, @"{""ok"":false,""error"":""write""}");
                // 切る = 候補から降りる
                if (on) { if (_alzLoose != null) _alzLoose.Remove(aKey); if (_alzCand != null) _alzCand.Remove(aKey); }
            }
            if (!on) _alzLastDay = "";
            return Json(200, @"{""ok"":true,""noauto"":" + (on ? "true" : "false") + "}");
        }
        // 記録全体 (新しい順) + 今は自動で送らない品目 (上限 2000)
        private HttpRes AlzLogJson(HttpReq req)
        {
            // Offset and page size come from the request path, with 200 and 2000 passed to
            // InsPage.
            int off, n;
            InsPage(req != null ? req.Path : "", out off, out n, 200, 2000);
            List<AlzRec> all;
            List<AlzSt> ns = new List<AlzSt>();
            // Maps each product's latest zero uid to its key, so canUndo can only be true for zero
            // records that are still the latest.
            Dictionary<string, string> rev = new Dictionary<string, string>(StringComparer.Ordinal); // zeroUid → key
            lock (_alzLock)
            {
                if (!AlzLoadLocked()) return Json(200, @"{""ok"":false,""error"":""read""}");
                all = new List<AlzRec>();
                // Walks backward for newest first and keeps only zero, undo, set and ignore
                // records.
                for (int i = _alzRecs.Count - 1; i >= 0; i--)
                {
                    AlzRec r = _alzRecs[i];
                    if (r.Act == "zero" || r.Act == "undo" || r.Act == "set" || r.Act == "ignore") all.Add(r);
                }
                foreach (KeyValuePair<string, AlzSt> kv in _alzSt)
                {
                    if (kv.Value.NoAuto) ns.Add(kv.Value);
                    if (kv.Value.ZeroUid.Length > 0) rev[kv.Value.ZeroUid] = kv.Key;
                }
            }
            // With nz=1 the merge happens before paging, so total counts the merged list.
            if (QueryVal(req != null ? req.Path : "", "nz") == "1") all = NzMergeLog(all);
            StringBuilder sb = new StringBuilder(16384);
            sb.Append("{\"ok\":true,\"total\":").Append(all.Count).Append(",\"off\":").Append(off).Append(",\"log\":[");
            // With 450 entries, off 400 and n 200, end is 450 and 50 rows are written.
            int end = Math.Min(all.Count, off + n);
            for (int i = off; i < end; i++)
            {
                AlzRec r = all[i];
                if (i > off) sb.Append(',');
                string j = AlzRecJson(r);
                // Drops the last character of AlzRecJson's output so the undo fields can be added
                // inside the same object.
                sb.Append(j, 0, j.Length - 1); // 閉じの } を外して追記
                if (r.Act == "zero")
                {
                    sb.Append(",\"undone\":").Append(r.Undone ? "true" : "false");
                    sb.Append(",\"canUndo\":").Append((!r.Undone && rev.ContainsKey(r.Uid)) ? "true" : "false");
                }
                sb.Append('}');
            }
            sb.Append("],\"noauto\":[");
            // The noauto list is not paged and stops at 2000 entries.
            for (int i = 0; i < ns.Count && i < 2000; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(JsonQuote(ns[i].Id)).Append(",\"bc\":").Append(JsonQuote(ns[i].Bc))
                  .Append(",\"name\":").Append(JsonQuote(ns[i].Name)).Append('}');
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }
        // 新着候補の一覧 (在庫の少ない順, 上限 500)
        private void AlzListJson(StringBuilder sb)
        {
            List<string> keys;
            Dictionary<string, AlzCand> cand;
            Dictionary<string, AlzSt> sts;
            lock (_alzLock)
            {
                if (!AlzLoadLocked() || _alzLoose == null) keys = new List<string>();
                else keys = new List<string>(_alzLoose);
                cand = _alzCand ?? new Dictionary<string, AlzCand>(StringComparer.Ordinal);
                sts = _alzSt != null
                    ? new Dictionary<string, AlzSt>(_alzSt, StringComparer.Ordinal)
                    : new Dictionary<string, AlzSt>(StringComparer.Ordinal);
            }
            List<KeyValuePair<ProdLite, string>> rows = new List<KeyValuePair<ProdLite, string>>();
            // Stops after 500 products found in set order, so these are the first 500 found and
            // not the 500 lowest in stock.
            for (int i = 0; i < keys.Count && rows.Count < 500; i++)
            {
                ProdLite p = null;
                AlzCand c;
                AlzSt st;
                // The product comes from the candidate entry when there is one, and is otherwise
                // looked up from the stored state.
                if (cand.TryGetValue(keys[i], out c)) p = c.P;
                else if (sts.TryGetValue(keys[i], out st)) p = FindProdLite(st.Bc, st.Id);
                if (p != null && !p.Gone) rows.Add(new KeyValuePair<ProdLite, string>(p, keys[i]));
            }
            // Orders rows by ascending shop stock.
            rows.Sort((a, b) => a.Key.StockShop.CompareTo(b.Key.StockShop));
            sb.Append(",\"loose\":{\"n\":").Append(rows.Count).Append(",\"rows\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                ProdLite p = rows[i].Key;
                if (i > 0) sb.Append(',');
                InsProdHead(sb, p, "");
                sb.Append(",\"stock\":").Append(RptQ(p.StockShop));
                AlzCand c;
                AlzSt st;
                // Prints the four weeks from index 3 down to index 0.
                if (cand.TryGetValue(rows[i].Value, out c))
                    sb.Append(",\"wk\":[").Append(RptQ(c.Wk[3])).Append(',').Append(RptQ(c.Wk[2]))
                      .Append(',').Append(RptQ(c.Wk[1])).Append(',').Append(RptQ(c.Wk[0])).Append(']');
                if (sts.TryGetValue(rows[i].Value, out st) && st.SugUid.Length > 0)
                    sb.Append(",\"sid\":").Append(JsonQuote(st.SugUid))
                      .Append(",\"sugAt\":").Append(JsonQuote(st.SugDn >= 0 ? AirYmd(st.SugDn) : ""));
                // st is null here when no state exists for the key, and a state without a
                // suggestion uid still contributes its zero fields.
                if (st != null && st.ZeroUid.Length > 0)
                    sb.Append(",\"zeroUid\":").Append(JsonQuote(st.ZeroUid))
                      .Append(",\"zeroAt\":").Append(JsonQuote(st.ZeroDn >= 0 ? AirYmd(st.ZeroDn) : ""));
                sb.Append('}');
            }
            sb.Append("]}");
        }
        /// <summary>
        /// A non-empty id other than "0" gives "#" plus the id; otherwise the trimmed lowercase
        /// barcode is used, so id "0" with " ABC " gives "abc", and both empty give "".
        /// </summary>
        private static string ZsKey(string id, string bc)
        {
            id = (id ?? "").Trim();
            if (id.Length > 0 && id != "0") return "#" + id;
            bc = (bc ?? "").Trim().ToLowerInvariant();
            return bc.Length > 0 ? bc : "";
        }
        private static string ZsKeyOf(ProdLite p)
        {
            return p != null ? ZsKey(p.Id.ToString(CultureInfo.InvariantCulture), p.Barcode) : "";
        }
        private static string ZsNow()
        {
            // Local time with milliseconds.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
        private string ZsFile(DateTime d)
        {
            // One zero-sold file per calendar month of d.
            return Path.Combine(StoreDir(), "zero-sold-" + d.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl");
        }
    }
}
