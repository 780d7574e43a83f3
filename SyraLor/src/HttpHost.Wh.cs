using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== Wholesale: delivery notes, payments, quotes and shares =====

        /// <summary>One delivery note (albarán) or its return, as read from a sale.</summary>
        sealed class WhDl
        {
            public string Uid = "", No = "", At = "", Day = "", Pm = "", Cid = "", Nif = "", Name = "";
            public string OrigNo = "", RenumFrom = "", Kind = "", Dev = "";
            public double Total;
            public bool Ret, NoCol;
        }

        /// <summary>Part of a payment credited to one delivery note.</summary>
        sealed class WhCbAlloc
        {
            public string Uid = "", No = "";
            public double Amt;
        }

        /// <summary>One line of wh-cobros.jsonl: a payment ("cobro") or the undo of one.</summary>
        sealed class WhCb
        {
            public string Raw = "", Uid = "", Kind = "", No = "", At = "", Date = "", Method = "", Note = "";
            public string Cashier = "", Device = "", Ref = "", Reason = "", CashTo = "";
            public string Cid = "", Nif = "", Name = "";
            public double Amt;
            public readonly List<WhCbAlloc> Alloc = new List<WhCbAlloc>();
        }

        /// <summary>The debt of one customer key in the debt list.</summary>
        sealed class WhCustAgg
        {
            public string Key = "", Cid = "", Nif = "", Name = "", NameAt = "", Oldest = "", Last = "";
            public int N;
            public double Debt;
        }

        /// <summary>A device holding due notes for a while (due-lock).</summary>
        sealed class WhDueLock
        {
            public string Dev = "", Name = "", User = "";
            public DateTime Until;
        }

        /// <summary>One reassignment in the ledger: anonymous notes given to a customer.</summary>
        sealed class WhRa
        {
            public string Inv = "", At = "", By = "", Dev = "", Cid = "", Nif = "", Name = "";
            public List<string> Uids = new List<string>();
            public List<string> Nos = new List<string>();
            public double Re;
        }

        /// <summary>
        /// The debt view built under _whDebtLock: every note by uid, returns and payments per note,
        /// and the payments with their undos.
        /// </summary>
        sealed class WhView
        {
            public string Today = "";
            public Dictionary<string, WhDl> All = new Dictionary<string, WhDl>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> NifToCid = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, List<WhDl>> RetList = new Dictionary<string, List<WhDl>>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> Ret = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> Paid = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, WhCb> CbByUid = new Dictionary<string, WhCb>(StringComparer.Ordinal);
            public readonly Dictionary<string, WhCb> UndoOf = new Dictionary<string, WhCb>(StringComparer.Ordinal);
            public readonly List<string> Undone = new List<string>();
        }

        /// <summary>A delivery-note claim for an invoice: the claiming fc and when.</summary>
        sealed class WhAlClaimRec
        {
            public string Fc = "";
            public DateTime At;
        }

        private readonly object _whDebtLock = new object();
        private readonly object _whOwnerLock = new object();
        private DateTime _whOwnerLockUntil = DateTime.MinValue;
        private long _whDlBytes = -1;
        private DateTime _whDlBuiltAt = DateTime.MinValue;
        private long _whCbBytes = -1;
        private long _whDueBytes = -1;
        private long _whRaBytes = -1;
        private readonly Dictionary<string, WhDueLock> _whDueLocks = new Dictionary<string, WhDueLock>(StringComparer.Ordinal);
        private readonly object _whAlClaimLock = new object();
        private readonly Dictionary<string, WhAlClaimRec> _whAlClaims = new Dictionary<string, WhAlClaimRec>(StringComparer.Ordinal);

        // ===== /api/wh-quotes =====

        /// <summary>
        /// GET: the quote list ({rev, items}); rev=N answers same:true when nothing changed, uid=X
        /// returns that quote alone.
        /// </summary>
        private HttpRes WhQuotesGet(HttpReq req)
        {
            string path = req != null ? req.Path : "";
            long rev; bool bad;
            List<string> list = WhQuotesLoad(out rev, out bad);
            if (bad) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
            string uid = (QueryVal(path, "uid") ?? "").Trim();
            if (uid.Length > 0)
            {
                for (int i = 0; i < list.Count; i++)
                    if (WhQuoteUid(list[i]) == uid)
                        return Json(200, "{\"ok\":true,\"rev\":" + rev.ToString(CultureInfo.InvariantCulture) + ",\"quote\":" + list[i] + "}");
                return Json(200, "{\"ok\":false,\"error\":\"not_found\"}");
            }
            long have;
            if (long.TryParse(QueryVal(path, "rev") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out have) && have == rev && rev > 0)
                return Json(200, "{\"ok\":true,\"rev\":" + rev.ToString(CultureInfo.InvariantCulture) + ",\"same\":true}");
            StringBuilder sb = new StringBuilder(256 + list.Count * 256);
            sb.Append("{\"ok\":true,\"rev\":").Append(rev.ToString(CultureInfo.InvariantCulture)).Append(",\"items\":[");
            for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); sb.Append(list[i]); }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// POST: one quote, {"quote":{…}} or {"items":[…]}. A new quote gets a PR number that no
        /// other quote holds; a known one keeps its stored number. A converted or voided quote
        /// never goes back to an earlier state, and an older copy (updMs) never replaces a newer
        /// one. The reply carries the stored version of every posted quote.
        /// </summary>
        private HttpRes WhQuotesPost(HttpReq req)
        {
            byte[] raw = req != null ? req.Body : null;
            if (raw == null || raw.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            // 1 << 23 is 8 MiB.
            if (raw.Length > (1 << 23)) return Json(413, "{\"ok\":false,\"error\":\"too_big\"}");
            string text = Encoding.UTF8.GetString(raw).Trim().TrimStart('\uFEFF');
            // A quote has its own "items" (its lines), so a body with a top-level uid is one quote.
            List<string> inc = new List<string>();
            string one = ShopTicketSync.TopStr(text, "uid").Length > 0 ? text : ExtractJsonObject(text, "quote");
            if (one.Length > 0) inc.Add(one);
            else inc = ShopTicketSync.ObjectsInArray(raw, "items");
            if (inc.Count == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            List<string> back = new List<string>();
            long rev;
            lock (PathWriteLock(WhQuotesFile()))
            {
                bool bad;
                List<string> list = WhQuotesLoad(out rev, out bad);
                if (bad) return Json(503, "{\"ok\":false,\"error\":\"store_read\"}");
                bool changed = false;
                for (int i = 0; i < inc.Count; i++)
                {
                    string q = (inc[i] ?? "").Replace('\r', ' ').Replace('\n', ' ');
                    string uid = SnCleanUid(WhQuoteUid(q));
                    if (uid.Length == 0) continue;
                    int at = -1;
                    for (int k = 0; k < list.Count; k++) if (WhQuoteUid(list[k]) == uid) { at = k; break; }
                    if (at >= 0)
                    {
                        string old = list[at];
                        int ro = WhQuoteStatusRank(old), rn = WhQuoteStatusRank(q);
                        if (rn < ro || (rn == ro && WhQuoteUpd(q) < WhQuoteUpd(old))) { back.Add(old); continue; }
                        string kept = WhQuoteKeepNo(q, old);
                        if (kept != old) { list[at] = kept; changed = true; }
                        back.Add(kept);
                        continue;
                    }
                    string fixedQ = WhQuoteFixNo(q, uid, list);
                    list.Insert(0, fixedQ);
                    changed = true;
                    back.Add(fixedQ);
                }
                if (changed)
                {
                    // The oldest quotes go once the list passes WhQuoteMax.
                    if (list.Count > WhQuoteMax) list.RemoveRange(WhQuoteMax, list.Count - WhQuoteMax);
                    rev++;
                    StringBuilder sb = new StringBuilder(64 + list.Count * 256);
                    sb.Append("{\"rev\":").Append(rev.ToString(CultureInfo.InvariantCulture)).Append(",\"items\":[");
                    for (int k = 0; k < list.Count; k++) { if (k > 0) sb.Append(','); sb.Append(list[k]); }
                    sb.Append("]}");
                    if (!WriteAtomicOk(WhQuotesFile(), Encoding.UTF8.GetBytes(sb.ToString())))
                        return Json(503, "{\"ok\":false,\"error\":\"write\"}");
                }
            }
            StringBuilder o = new StringBuilder();
            o.Append("{\"ok\":true,\"rev\":").Append(rev.ToString(CultureInfo.InvariantCulture)).Append(",\"items\":[");
            for (int i = 0; i < back.Count; i++) { if (i > 0) o.Append(','); o.Append(back[i]); }
            o.Append("]}");
            return Json(200, o.ToString());
        }

        // ===== /api/wh-share =====
        //
        // A shared delivery note (the document a till sends to the customer) is kept in
        // wh-share.jsonl for WhShareKeepMs. Its number follows the host's: a share whose sale the
        // host has not seen yet, or holds under another number, is held back for up to 10 minutes.

        private string WhShareFile()
        {
            return Path.Combine(StoreDir(), "wh-share.jsonl");
        }

        // When the host took the share in (Unix ms); it leads every stored record.
        private static long WhShareAt(string rec)
        {
            long at;
            long.TryParse((ShopTicketSync.JsonBare(rec, "hostAt") ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out at);
            return at;
        }

        /// <summary>
        /// The live shares, newest first, one per uid (the last line of a uid wins), none older than
        /// WhShareKeepMs.
        /// </summary>
        private List<string> WhShareLoad(long now, out int lines)
        {
            lines = 0;
            List<string> outL = new List<string>();
            string f = WhShareFile();
            if (!File.Exists(f)) return outL;
            string[] all = File.ReadAllLines(f, Encoding.UTF8);
            lines = all.Length;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = all.Length - 1; i >= 0; i--)
            {
                string ln = all[i].Trim();
                if (ln.Length < 2 || ln[0] != '{') continue;
                string uid = ShopTicketSync.JsonStr(ln, "uid") ?? "";
                if (uid.Length == 0 || !seen.Add(uid)) continue;
                if (now - WhShareAt(ln) > WhShareKeepMs) continue;
                outL.Add(ln);
            }
            return outL;
        }

        /// <summary>
        /// GET: the shares ready to send, each under the host's number ({items, held}); uid=X
        /// returns that share, with hold:true while it waits for the host; since=ms lists only
        /// newer ones.
        /// </summary>
        private HttpRes WhShareGet(HttpReq req)
        {
            string path = req != null ? req.Path : "";
            long now = InvUidNowMs();
            List<string> list;
            try
            {
                int n;
                lock (PathWriteLock(WhShareFile())) list = WhShareLoad(now, out n);
            }
            catch { return Json(503, "{\"ok\":false,\"error\":\"store_read\"}"); }
            string uid = (QueryVal(path, "uid") ?? "").Trim();
            long since;
            long.TryParse(QueryVal(path, "since") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out since);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true");
            if (uid.Length > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if ((ShopTicketSync.JsonStr(list[i], "uid") ?? "") != uid) continue;
                    string hostNo;
                    string rec = WhShareFixRaw(list[i], ShopTicketSync.JsonStr(list[i], "ticket") ?? "", out hostNo);
                    bool hold = WhShareHold(rec, now, WhShareAt(rec));
                    sb.Append(",\"hold\":").Append(hold ? "true" : "false").Append(",\"share\":").Append(rec).Append('}');
                    return Json(200, sb.ToString());
                }
                return Json(200, "{\"ok\":false,\"error\":\"not_found\"}");
            }
            int held = 0, outN = 0;
            sb.Append(",\"items\":[");
            for (int i = 0; i < list.Count; i++)
            {
                long at = WhShareAt(list[i]);
                if (since > 0 && at <= since) continue;
                string hostNo;
                string rec = WhShareFixRaw(list[i], ShopTicketSync.JsonStr(list[i], "ticket") ?? "", out hostNo);
                if (WhShareHold(rec, now, at)) { held++; continue; }
                if (outN++ > 0) sb.Append(',');
                sb.Append(rec);
            }
            sb.Append("],\"held\":").Append(held).Append(",\"now\":").Append(now.ToString(CultureInfo.InvariantCulture)).Append('}');
            return Json(200, sb.ToString());
        }

        /// <summary>
        /// POST: one share record {uid, ticket, sale, …}. Its number is aligned with the host's
        /// before it is stored; the reply gives the number to send and whether it must wait.
        /// </summary>
        private HttpRes WhSharePost(HttpReq req)
        {
            byte[] raw = req != null ? req.Body : null;
            if (raw == null || raw.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"empty\"}");
            if (raw.Length > WhShareMaxBytes) return Json(413, "{\"ok\":false,\"error\":\"too_big\"}");
            string rec = Encoding.UTF8.GetString(raw).Trim().TrimStart('\uFEFF');
            if (rec.Length < 2 || rec[0] != '{' || rec[rec.Length - 1] != '}') return Json(400, "{\"ok\":false,\"error\":\"bad\"}");
            // Raw line breaks can only sit between tokens, so the record fits on one JSONL line.
            rec = rec.Replace('\r', ' ').Replace('\n', ' ');
            string uid = SnCleanUid(ShopTicketSync.JsonStr(rec, "uid") ?? "");
            if (uid.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"uid\"}");
            long now = InvUidNowMs();
            rec = "{\"hostAt\":" + now.ToString(CultureInfo.InvariantCulture) + "," + rec.Substring(1).TrimStart();
            string ticket = ShopTicketSync.JsonStr(rec, "ticket") ?? "";
            string hostNo;
            rec = WhShareFixRaw(rec, ticket, out hostNo);
            string f = WhShareFile();
            try
            {
                lock (PathWriteLock(f))
                {
                    FileInfo fi = new FileInfo(f);
                    if (fi.Exists && fi.Length + rec.Length > WhShareMaxBytes) WhShareCompactLocked(now);
                    fi = new FileInfo(f);
                    if (fi.Exists && fi.Length + rec.Length > WhShareMaxBytes) return Json(507, "{\"ok\":false,\"error\":\"full\"}");
                    Directory.CreateDirectory(StoreDir());
                    File.AppendAllText(f, rec + "\n", new UTF8Encoding(false));
                }
            }
            catch { return Json(503, "{\"ok\":false,\"error\":\"write\"}"); }
            bool hold = WhShareHold(rec, now, WhShareAt(rec));
            return Json(200, "{\"ok\":true,\"ticket\":" + JsonQuote(WhShareSendTicket(rec, ShopTicketSync.JsonStr(rec, "ticket") ?? ""))
                + ",\"hostNo\":" + JsonQuote(hostNo) + ",\"hold\":" + (hold ? "true" : "false") + "}");
        }

        // Rewrites the share file with only the live shares, oldest first. Caller holds the path lock.
        private void WhShareCompactLocked(long now)
        {
            string f = WhShareFile();
            int lines;
            List<string> keep = WhShareLoad(now, out lines);
            if (lines == keep.Count) return;
            keep.Reverse();
            if (keep.Count == 0) { File.Delete(f); return; }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < keep.Count; i++) sb.Append(keep[i]).Append('\n');
            WriteAtomicOk(f, Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// At start the share file is trimmed of expired and superseded lines, once, a minute
        /// after boot so it stays off the start path.
        /// </summary>
        private void WhShareBootCheck()
        {
            if (_whShareBoot != null || !File.Exists(WhShareFile())) return;
            _whShareBoot = new Timer(delegate
            {
                try
                {
                    lock (PathWriteLock(WhShareFile())) WhShareCompactLocked(InvUidNowMs());
                }
                catch (Exception ex) { try { BootLog.Mark("wh-share compact fail " + ex.Message); } catch { } }
            }, null, 60000, Timeout.Infinite);
        }
    }
}
