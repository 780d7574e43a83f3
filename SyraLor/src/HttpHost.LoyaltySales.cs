/*
 * Keeps loyalty points for customers. Sales that mention a customer, a return or coupons are
 * queued, then applied in batches on a one-shot timer under _loyLock. Each sale uid is applied
 * once and changes points, spend and visits. Each movement is appended as a JSON line to a log
 * file, and changed state is saved atomically. The /api/loyalty handler serves state behind a
 * cheap revision check, per-customer logs and sales, and POST operations such as settings and
 * redemption; the mutations here bump _loyRev so pollers see the change. Voucher helpers build
 * random codes and reserve the next sequence number from stored, live and recent vouchers plus a
 * persisted hint. Slave hubs neither queue sales nor serve the endpoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ===== Fidelización (puntos de clientes) =====

        private bool LoySaveLockedOk()
        {
            if (!_loyLoaded) return false; // no; crear un estado nuevo vacío borraría puntos
            // Any exception, such as failing to create the store directory, turns into false, so
            // callers decide how to react instead of unwinding.
            try
            {
                Directory.CreateDirectory(StoreDir());
                return WriteAtomicOk(LoyFile(), Encoding.UTF8.GetBytes(LoyStateJsonLocked()));
            }
            catch { return false; }
        }

        private void LoyLog(int cid, string kind, int pts, int bonus, double amt, string tno, int bal, string note)
        {
            // Overload with no originating account: passes null, so the line gets no "by" field.
            LoyLog(cid, kind, pts, bonus, amt, tno, bal, note, null);
        }
        /// <summary>"by" = cuenta que origina el movimiento (opcional).</summary>
        private void LoyLog(int cid, string kind, int pts, int bonus, double amt, string tno, int bal, string note, string by)
        {
            // Builds one JSON object per line (JSON Lines); "note" and "by" are left out when
            // empty, and the amount goes through LoyNum.
            var sb = new StringBuilder();
            sb.Append("{\"time\":").Append(JsonQuote(LoyNow()))
              .Append(",\"cid\":").Append(cid)
              .Append(",\"kind\":").Append(JsonQuote(kind))
              .Append(",\"pts\":").Append(pts)
              .Append(",\"bonus\":").Append(bonus)
              .Append(",\"amt\":").Append(LoyNum(amt))
              .Append(",\"tno\":").Append(JsonQuote(tno ?? ""))
              .Append(",\"bal\":").Append(bal);
            if (!string.IsNullOrEmpty(note)) sb.Append(",\"note\":").Append(JsonQuote(note));
            if (!string.IsNullOrEmpty(by)) sb.Append(",\"by\":").Append(JsonQuote(by));
            sb.Append("}\n");
            try
            {
                Directory.CreateDirectory(StoreDir());
                byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                // Append mode with FileShare.Read lets LoyGetLog read the file, which it opens
                // with ReadWrite sharing, while lines are being added. Flush(true) pushes each
                // movement to disk before returning.
                using (var fs = new FileStream(LoyLogFile(), FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
            }
            catch { /* el log es secundario; no bloquear la venta */ }
        }

        private LoyCust LoyCustGet(int id, bool create)
        {
            // An existing customer is returned whatever create says. A new one is made only when
            // create is true and the id is positive, and it gets a fresh 4-digit key.
            LoyCust c; if (_loyCust.TryGetValue(id, out c)) return c; if (!create || id <= 0) return null;
            c = new LoyCust(); c.Id = id; c.CKey = LoyNewKey(); _loyCust[id] = c; return c;
        }

        /// <summary>4 dígitos 1000–9999 (criptográfico).</summary>
        private static string LoyNewKey()
        {
            var b = new byte[4];
            using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            // Maps a random 32-bit value into 1000–9999, e.g. u = 123456 gives 123456 % 9000 =
            // 6456, plus 1000 = "7456".
            uint u = BitConverter.ToUInt32(b, 0);
            return (1000 + (int)(u % 9000u)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>32 hex minúsculas (16 bytes aleatorios).</summary>
        private static string LoyNewTok()
        {
            var b = new byte[16];
            using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            var sb = new StringBuilder(AiqTokMax);
            // Each of the 16 bytes becomes two lowercase hex digits, giving 32 characters.
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static bool LoyTokOk(string tok)
        {
            // Only lowercase hex digits pass, so a token written in uppercase is rejected and must
            // be compared in its exact stored form.
            if (string.IsNullOrEmpty(tok) || tok.Length != AiqTokMax) return false;
            for (int i = 0; i < tok.Length; i++)
            {
                char ch = tok[i];
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')) continue;
                return false;
            }
            return true;
        }

        /// <summary>Código imprimible de un cliente: "HC{id}K{4dígitos}".</summary>
        private static string LoyCode(LoyCust c)
        {
            // A customer without a key has no printable code. Id 42 with key 7456 gives
            // "HC42K7456".
            if (c == null || c.CKey.Length == 0) return "";
            return "HC" + c.Id.ToString(CultureInfo.InvariantCulture) + "K" + c.CKey;
        }

        /// <summary>Encola las ventas que afectan a la fidelización (cliente, devolución o cupones).</summary>
        private void LoyaltyNoteSales(List<string> sales)
        {
            if (sales == null || sales.Count == 0) return;
            // Slave hubs never queue loyalty work.
            if (HubKind() == "slave") return;
            List<string> pick = null;
            for (int i = 0; i < sales.Count; i++)
            {
                string s = sales[i];
                if (string.IsNullOrEmpty(s)) continue;
                // A cheap substring test on the raw JSON instead of a parse: any sale that merely
                // contains one of the three keys is queued, and LoyApplyOneLocked does the real
                // filtering.
                if (s.IndexOf("\"customer_id\"", StringComparison.Ordinal) < 0
                    && s.IndexOf("\"return\"", StringComparison.Ordinal) < 0
                    && s.IndexOf("\"ci_coupons\"", StringComparison.Ordinal) < 0) continue;
                if (pick == null) pick = new List<string>();
                pick.Add(s);
            }
            if (pick == null) return;
            // The queue is capped at 5000 entries by dropping the oldest first, so a stalled
            // consumer cannot grow memory without limit.
            lock (_loyQLock)
            {
                _loyQ.AddRange(pick);
                while (_loyQ.Count > 5000) _loyQ.RemoveAt(0);
            }
            // Each call pushes the one-shot timer 300 ms ahead, so a burst of sales is applied
            // together in one batch.
            LoySchedule(300);
        }

        private void LoySchedule(int dueMs)
        {
            try
            {
                lock (_loyQLock)
                {
                    // One lazily created one-shot timer (period Infinite). Change reschedules it,
                    // so repeated calls postpone the tick instead of stacking ticks; errors such
                    // as a disposed timer are swallowed.
                    if (_loyTimer == null) _loyTimer = new System.Threading.Timer(LoyTick, null, dueMs, Timeout.Infinite);
                    else _loyTimer.Change(dueMs, Timeout.Infinite);
                }
            }
            catch { }
        }

        private void LoyTick(object state)
        {
            // The interlocked flag lets only one tick apply sales at a time; an overlapping tick
            // just retries 500 ms later.
            if (Interlocked.Exchange(ref _loyBusy, 1) == 1) { LoySchedule(500); return; }
            try
            {
                List<string> batch;
                lock (_loyQLock)
                {
                    // Copy and clear under the queue lock so producers are not blocked while the
                    // batch is applied under _loyLock.
                    batch = new List<string>(_loyQ);
                    _loyQ.Clear();
                }
                if (batch.Count > 0) LoyApplySales(batch);
            }
            catch (Exception ex)
            {
                // Only the exception type is recorded, and the finally block still releases the
                // busy flag.
                try { BootLog.Mark("loyalty error " + ex.GetType().Name); } catch { }
            }
            finally { Interlocked.Exchange(ref _loyBusy, 0); }
            bool more;
            // Sales queued meanwhile, or batches re-queued after a failed load, trigger another
            // tick: 3 s while loading is failing, otherwise 200 ms.
            lock (_loyQLock) more = _loyQ.Count > 0;
            if (more) LoySchedule(_loyLoadBad ? 3000 : 200);
        }

        private void LoyApplySales(List<string> batch)
        {
            bool changed = false;
            bool ciChanged = false;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                // Without loaded state nothing is applied. The batch goes back to the front of the
                // queue, ahead of newer sales, so order is kept for the retry.
                if (!_loyLoaded)
                {
                    lock (_loyQLock) _loyQ.InsertRange(0, batch); // reintentar más tarde
                    LoySchedule(3000);
                    return;
                }
                for (int i = 0; i < batch.Count; i++)
                {
                    // Each sale runs in its own try, so one malformed record does not stop the
                    // rest. Coupons are noted even for sales that loyalty skipped.
                    try { if (LoyApplyOneLocked(batch[i])) changed = true; } catch { }
                    try { if (CiNoteCoupons(batch[i])) ciChanged = true; } catch { }
                }
                // Only point changes bump the revision and save. Coupon-only changes still reach
                // LoyWebTouch below.
                if (changed)
                {
                    _loyRev++;
                    LoySaveLocked();
                }
            }
            if (changed || ciChanged) LoyWebTouch();
            LoyStatsSchedule(3000);
        }

        /// <summary>Aplica una venta o devolución a los puntos del cliente (una sola vez por uid).</summary>
        private bool LoyApplyOneLocked(string sale)
        {
            // The uid is the idempotency key: sales without one, or already in _loySales, return
            // false and change nothing.
            string uid = ShopTicketSync.JsonStr(sale, "uid").Trim();
            if (uid.Length == 0 || _loySales.ContainsKey(uid)) return false;
            // Sales that issue a voucher earn no points.
            if (ShopTicketSync.JsonStr(sale, "vale_issue").Length > 0) return false;
            bool isReturn = ShopTicketSync.JsonStr(sale, "doc_type") == "return";
            int cid = LoyInt(sale, "customer_id", 0);
            string tno = ShopTicketSync.JsonStr(sale, "ticket_number");
            string time = ShopTicketSync.JsonStr(sale, "created_at");
            string day = LoyDay(time);
            // Falls back to today's local date when created_at yields no day.
            if (day.Length == 0) day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The absolute value lets returns carry either sign of total; the return branch
            // negates it itself.
            double total = Math.Abs(LoyDbl(sale, "total", 0d));
            var set = _loySet;
            if (isReturn)
            {
                LoySale orig = null;
                string origTno = ShopTicketSync.JsonStr(sale, "origin_ticket");
                string origUid;
                // The original sale is found through the compacted ticket number in _loyByTno,
                // then its uid in _loySales.
                if (origTno.Length > 0 && _loyByTno.TryGetValue(ShopTicketSync.CompactTicketKey(origTno), out origUid))
                    _loySales.TryGetValue(origUid, out orig);
                // A return without a customer inherits the original sale's customer. An original
                // sale from another customer is ignored, so the flat-rate branch below is used.
                if (cid <= 0 && orig != null) cid = orig.Cid;
                if (cid <= 0) return false;
                if (orig != null && orig.Cid != cid) orig = null;
                LoyCust rc = LoyCustGet(cid, true);
                // Spend goes down by the returned amount but never below zero.
                rc.Spent = Math.Max(0d, Math.Round(rc.Spent - total, 2));
                int baseBack = 0;
                int bonusBack = 0;
                // Proportional clawback. Example: Basis 50, Base 50, Bonus 10, TierMin 40. A
                // return of 15 gives Refunded 15 and due = round(50 × 0.3) = 15, so 15 points come
                // back. The remaining 35 is below 40, so the 10 bonus points are also withdrawn,
                // once only. A later return of 40 is capped at the 35 left, so due = 50 and 35
                // more points come back; the base never goes past Base.
                if (orig != null && orig.Basis > 0.0001)
                {
                    double left = Math.Max(0d, orig.Basis - orig.Refunded);
                    orig.Refunded = Math.Round(orig.Refunded + Math.Min(total, left), 2);
                    int due = (int)Math.Round(orig.Base * Math.Min(1d, orig.Refunded / orig.Basis));
                    baseBack = Math.Max(0, due - orig.BaseBack);
                    orig.BaseBack += baseBack;
                    if (orig.Bonus > 0 && !orig.BonusBack && orig.Basis - orig.Refunded < orig.TierMin - 0.0001)
                    {
                        bonusBack = orig.Bonus; // la venta ya no alcanza el tramo: se retira el bono
                        orig.BonusBack = true;
                    }
                }
                else if (set.On && set.EurPerPt > 0d)
                {
                    // Without a usable original sale, points come back at the current rate: 12.50
                    // at 5 per point gives floor(2.5) = 2. The 1e-9 keeps an exact multiple such
                    // as 10 / 5 from rounding down to 1 through float error.
                    baseBack = (int)Math.Floor(total / set.EurPerPt + 1e-9);
                }
                int take = baseBack + bonusBack;
                int before = rc.Points;
                // The balance never goes negative, so the return's Pts records only what was
                // really removed (before − after), which can be less than take.
                rc.Points = Math.Max(0, rc.Points - take);
                var rs = new LoySale();
                rs.Uid = uid; rs.Cid = cid; rs.Tno = tno; rs.Time = time;
                rs.Total = -total; rs.Refund = true;
                rs.Pts = -(before - rc.Points);
                // The return is indexed under its own uid, so it is never applied twice.
                LoyIndexSale(rs);
                CiNoteSale(sale, uid, cid, day, true);
                // The original ticket number goes in the log note, tying the refund to the sale it
                // reverses.
                if (before != rc.Points || total > 0d)
                    LoyLog(cid, "refund", rc.Points - before, -bonusBack, -total, tno, rc.Points, origTno);
                return true;
            }
            // Ordinary sales without a customer are ignored.
            if (cid <= 0) return false;
            double used = Math.Max(0d, LoyDbl(sale, "voucher_used", 0d));
            // Points are earned on the amount not paid by voucher: total 30 with 10 of voucher
            // gives basis 20.
            double basis = Math.Max(0d, Math.Round(total - used, 2));
            LoyCust c = LoyCustGet(cid, true);
            c.Spent = Math.Round(c.Spent + basis, 2);
            c.Visits++;
            // The "yyyy-MM-dd" layout sorts lexically, so an ordinal compare keeps the latest
            // visit day even when sales arrive out of order.
            if (string.CompareOrdinal(day, c.Last ?? "") > 0) c.Last = day;
            var s = new LoySale();
            s.Uid = uid; s.Cid = cid; s.Tno = tno; s.Time = time;
            s.Total = total; s.Basis = basis;
            // When the program is off or has no rate, the sale still counts for spend and visits
            // but earns 0 points.
            if (set.On && set.EurPerPt > 0d)
            {
                // Basis 20 at 2 per point gives 10 base points. TierMin is stored so a later
                // return can tell whether the sale fell below its bonus tier.
                s.Base = (int)Math.Floor(basis / set.EurPerPt + 1e-9);
                LoyTier tier = LoyPickTier(set, basis, day);
                if (tier != null) { s.Bonus = tier.Bonus; s.TierMin = tier.Min; }
                s.Pts = s.Base + s.Bonus;
                if (s.Pts > 0)
                {
                    c.Points += s.Pts;
                    // PtsAt marks the last point movement, which LoyExpireLocked uses as the
                    // inactivity clock.
                    c.PtsAt = LoyNow();
                    LoyLog(cid, "earn", s.Pts, s.Bonus, basis, tno, c.Points, "");
                }
            }
            LoyIndexSale(s);
            CiNoteSale(sale, uid, cid, day, false);
            return true;
        }

        /// <summary>Tramo de bono vigente ese día con el mínimo más alto que alcanza la base.</summary>
        private static LoyTier LoyPickTier(LoySettings set, double basis, string day)
        {
            LoyTier best = null;
            for (int i = 0; i < set.Tiers.Count; i++)
            {
                LoyTier t = set.Tiers[i];
                // The 0.0001 tolerance lets a basis of 19.99999 still reach a tier with Min 20.
                if (basis + 0.0001 < t.Min) continue;
                // From and To are inclusive day bounds compared as strings, and an empty bound is
                // open.
                if (t.From.Length > 0 && string.CompareOrdinal(day, t.From) < 0) continue;
                if (t.To.Length > 0 && string.CompareOrdinal(day, t.To) > 0) continue;
                // The highest reachable Min wins; on equal Min the earlier tier in the list is
                // kept.
                if (best == null || t.Min > best.Min) best = t;
            }
            return best;
        }

        /// <summary>Caduca los puntos sin movimiento en ExpireMonths meses (como mucho cada 10 minutos).</summary>
        private bool LoyExpireLocked()
        {
            if (!_loySet.On) return false;
            if (_loySet.ExpireMonths <= 0) return false;
            DateTime now = DateTime.Now;
            // Throttled to at most one pass every 10 minutes. Setting _loyExpireAt to MinValue, as
            // LoySetSettings does, forces the next call to run.
            if (now < _loyExpireAt) return false;
            _loyExpireAt = now.AddMinutes(10);
            // Compared ordinally with PtsAt, so both must use this sortable "yyyy-MM-dd HH:mm:ss"
            // layout.
            string cutoff = now.AddMonths(-_loySet.ExpireMonths).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            bool any = false;
            foreach (var c in _loyCust.Values)
            {
                if (c.Points <= 0 || c.PtsAt.Length == 0 || string.CompareOrdinal(c.PtsAt, cutoff) >= 0) continue;
                int lost = c.Points;
                c.Points = 0;
                // Resetting PtsAt stops an emptied balance from being treated as stale again.
                c.PtsAt = LoyNow();
                LoyLog(c.Id, "expire", -lost, 0, 0d, "", 0, "");
                any = true;
            }
            if (any)
            {
                _loyRev++;
                LoySaveLocked();
            }
            return any;
        }

        /// <summary>/api/loyalty — GET consulta (estado, log, ventas, vales); POST operaciones.</summary>
        private HttpRes HandleLoyalty(HttpReq req, string method)
        {
            if (HubKind() == "slave") return Json(200, "{\"ok\":false,\"error\":\"slave\"}");
            var path = req != null ? req.Path : "";
            // Loopback means a local address and not a relayed request; only such callers may list
            // duplicate vouchers or mark them seen.
            bool loopback = req != null && IsLoopbackIp(req.RemoteIp) && !req.Relay;
            if (method == "GET")
            {
                string op = QueryVal(path, "op");
                if (CiIsOp(op)) return HandleCustInsight(req, method, op, "");
                if (op == "log") return LoyGetLog(QueryVal(path, "cid"));
                if (op == "sales") return LoyGetSales(QueryVal(path, "cid"));
                if (op == "cvouch") return CcVouchers(QueryVal(path, "cid"), QueryVal(path, "n"));
                if (op == "vstat") return VdStat(QueryVal(path, "code"));
                if (op == "vdup")
                {
                    if (!loopback) return Json(403, "{\"ok\":false,\"error\":\"local\"}");
                    return VdList();
                }
                // Any other GET op falls through to the state poll.
                return LoyGetState(QueryVal(path, "rev")); // sondeo barato: {"same":true} si no hubo movimientos
            }
            if (method != "POST") return Json(405, "{\"ok\":false}");
            string raw = BodyText(req != null ? req.Body : null);
            // The op is read from bodies up to 512 KiB so customer-insight ops can carry larger
            // payloads; every other op is limited to 32 KiB below.
            string opP = raw.Length > 0 && raw.Length <= 524288 ? ShopTicketSync.JsonStr(raw, "op") : "";
            if (CiIsOp(opP)) return HandleCustInsight(req, method, opP, raw);
            if (raw.Length == 0 || raw.Length > 32768) return Json(400, "{\"ok\":false,\"error\":\"size\"}");
            string op2 = ShopTicketSync.JsonStr(raw, "op");
            if (op2 == "settings") return LoySetSettings(raw);
            if (op2 == "redeem") return LoyRedeem(raw);
            if (op2 == "redeemv") return LoyRedeemVoucher(raw);
            if (op2 == "adjust") return LoyAdjust(raw);
            if (op2 == "renew") return LoyRenew(LoyInt(raw, "cid", 0));
            if (op2 == "custact") return LoyCustAct(raw);
            if (op2 == "code") return LoyEnsureCode(LoyInt(raw, "cid", 0));
            if (op2 == "wa") return LoyWaLink(LoyInt(raw, "cid", 0));
            if (op2 == "print") return LoyPrint(raw);
            if (op2 == "vdupseen")
            {
                if (!loopback) return Json(403, "{\"ok\":false,\"error\":\"local\"}");
                return VdMarkSeen(raw);
            }
            return Json(400, "{\"ok\":false,\"error\":\"op\"}");
        }

        private static void LoyCustJson(StringBuilder sb, LoyCust c)
        {
            sb.Append("{\"id\":").Append(c.Id)
              .Append(",\"spent\":").Append(LoyNum(c.Spent))
              .Append(",\"visits\":").Append(c.Visits)
              .Append(",\"last\":").Append(JsonQuote(c.Last))
              .Append(",\"points\":").Append(c.Points)
              .Append(",\"code\":").Append(JsonQuote(LoyCode(c)))
              .Append(",\"web\":").Append(c.Web.Length > 0 ? "true" : "false")
              .Append('}');
        }

        private HttpRes LoyGetState(string revRaw)
        {
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                // Expiry runs before the revision compare, so a poll that expires points also
                // bumps _loyRev and gets the full state instead of "same".
                LoyExpireLocked();
                long clientRev;
                // An empty or non-numeric rev, as LoySetSettings passes, always returns the full
                // state.
                if (long.TryParse((revRaw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out clientRev) && clientRev == _loyRev)
                    return Json(200, "{\"ok\":true,\"same\":true,\"rev\":" + _loyRev + "}");
                var sb = new StringBuilder();
                sb.Append("{\"ok\":true,\"rev\":").Append(_loyRev);
                sb.Append(",\"settings\":").Append(LoySettingsJson(_loySet));
                sb.Append(",\"customers\":[");
                bool first = true;
                foreach (var c in _loyCust.Values)
                {
                    if (!first) sb.Append(',');
                    first = false; LoyCustJson(sb, c);
                }
                sb.Append("]}");
                return Json(200, sb.ToString());
            }
        }

        /// <summary>Ventas de un cliente, más recientes primero. Recorrido hacia atrás:
        /// cortamos a las 500 en vez de copiar y ordenar todas las ventas.</summary>
        private HttpRes LoyGetSales(string cidRaw)
        {
            int cid; int.TryParse((cidRaw ?? "").Trim(), out cid);
            if (cid <= 0) return Json(400, "{\"ok\":false,\"error\":\"cid\"}");
            // A non-null answer from LoyStatsSalesJson takes precedence over the in-memory list.
            var statsSales = LoyStatsSalesJson(cid);
            if (statsSales != null) return Json(200, statsSales);
            var sb = new StringBuilder("{\"ok\":true,\"sales\":[");
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                int n = 0;
                // _loySaleOrder holds sales oldest first, so walking from the end gives newest
                // first and stops after 500 matches.
                for (int i = _loySaleOrder.Count - 1; i >= 0 && n < 500; i--)
                {
                    var s = _loySaleOrder[i];
                    if (s.Cid != cid) continue;
                    if (n++ > 0) sb.Append(',');
                    sb.Append("{\"uid\":").Append(JsonQuote(s.Uid))
                      .Append(",\"tno\":").Append(JsonQuote(s.Tno))
                      .Append(",\"time\":").Append(JsonQuote(s.Time))
                      .Append(",\"total\":").Append(LoyNum(s.Total))
                      .Append(",\"pts\":").Append(s.Pts)
                      .Append(",\"bonus\":").Append(s.Bonus)
                      .Append(",\"refund\":").Append(s.Refund ? "true" : "false")
                      .Append('}');
                }
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        private HttpRes LoyGetLog(string cidRaw)
        {
            int cid; int.TryParse((cidRaw ?? "").Trim(), out cid);
            if (cid <= 0) return Json(400, "{\"ok\":false,\"error\":\"cid\"}");
            var lines = new List<string>();
            try
            {
                string fp = LoyLogFile();
                if (File.Exists(fp))
                {
                    // The trailing comma stops cid 1 from matching "cid":12; it relies on LoyLog
                    // always writing "kind" right after "cid".
                    string tag = "\"cid\":" + cid.ToString(CultureInfo.InvariantCulture) + ",";
                    // ReadWrite sharing lets this read the file while LoyLog still holds it open
                    // for appending.
                    using (var fs = new FileStream(fp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string ln;
                        while ((ln = sr.ReadLine()) != null)
                        {
                            if (ln.IndexOf(tag, StringComparison.Ordinal) < 0) continue; // contiene la clave: evita un parse por línea
                            lines.Add(ln.Trim());
                            if (lines.Count > 2000) lines.RemoveAt(0); // conservar las últimas 2000 del cliente: acota memoria sin re-recorrer
                        }
                    }
                }
            }
            catch { }
            var sb = new StringBuilder("{\"ok\":true,\"log\":[");
            int n = 0;
            // Newest first, at most 500. Lines that do not start with '{' (blank or truncated
            // ones) are skipped.
            for (int i = lines.Count - 1; i >= 0 && n < 500; i--) // filtrado y corte; no se copia/ordena el log entero
            {
                if (lines[i].Length < 2 || lines[i][0] != '{') continue;
                if (n++ > 0) sb.Append(',');
                sb.Append(lines[i]);
            }
            sb.Append("]}");
            return Json(200, sb.ToString());
        }

        /// <summary>Guarda los ajustes de fidelización; los clientes y sus puntos no se tocan.</summary>
        private HttpRes LoySetSettings(string raw)
        {
            // Finds the "settings" key, then the first '{' after it, and hands the rest of the
            // body to LoyParseSettings.
            int si = raw.IndexOf("\"settings\"", StringComparison.Ordinal);
            if (si < 0) return Json(400, "{\"ok\":false,\"error\":\"settings\"}");
            int oi = raw.IndexOf('{', si);
            if (oi < 0) return Json(400, "{\"ok\":false,\"error\":\"settings\"}");
            string objText = raw.Substring(oi); // LoyParseSettings toma el objeto balanceado
            var parsed = LoyParseSettings(objText);
            parsed.UpdatedAt = LoyNow();
            string json = LoySettingsJson(parsed);
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                try
                {
                    Directory.CreateDirectory(StoreDir());
                    // The settings file is written before the in-memory swap, so a failed write
                    // leaves the old settings active.
                    if (!WriteAtomicOk(LoySettingsFile(), Encoding.UTF8.GetBytes(json)))
                        return Json(200, "{\"ok\":false,\"error\":\"write\"}");
                }
                catch { return Json(200, "{\"ok\":false,\"error\":\"write\"}"); }
                _loySet = parsed;
                _loyExpireAt = DateTime.MinValue; // re-evaluar la caducidad
                _loyRev++;
                LoySaveLocked(); // rev nuevo en el estado
            }
            LoyWebTouch();
            return LoyGetState("");
        }

        /// <summary>Canjeo de puntos (atómico, idempotente por "req" cuando el cliente lo manda).</summary>
        private HttpRes LoyRedeem(string raw)
        {
            int cid = LoyInt(raw, "cid", 0);
            int units = LoyInt(raw, "units", 0);
            string reqId = ShopTicketSync.JsonStr(raw, "req").Trim();
            // The request id is cut to 64 characters before it is used as a replay key.
            if (reqId.Length > 64) reqId = reqId.Substring(0, 64);
            // Between 1 and 1000 units may be redeemed per call.
            if (cid <= 0 || units <= 0 || units > 1000) return Json(400, "{\"ok\":false,\"error\":\"args\"}");
            string resp;
            lock (_loyLock)
            {
                LoyEnsureLoaded();
                string prior;
                // A replayed request id returns the cached response before any other check, even
                // if the program has since been switched off.
                if (reqId.Length > 0 && _loyReqDone.TryGetValue(reqId, out prior)) return Json(200, prior);
                var set = _loySet;
                if (!set.On) return Json(200, "{\"ok\":false,\"error\":\"off\"}");
                LoyExpireLocked();
                LoyCust c = LoyCustGet(cid, false);
                // Three units at 100 points each need 300 points and pay 3 × RedeemEur euros.
                int need = units * set.RedeemPts;
                if (c == null || c.Points < need)
                    return Json(200, "{\"ok\":false,\"error\":\"points\"}");
                // MinPts is checked against the balance before the deduction.
                if (c.Points < set.MinPts) return Json(200, "{\"ok\":false,\"error\":\"min\"}");
                double euros = Math.Round(units * set.RedeemEur, 2);
                c.Points -= need; c.PtsAt = LoyNow();
                LoyLog(cid, "redeem", -need, 0, euros, "", c.Points, reqId);
                _loyRev++;
                LoySaveLocked();
                resp = "{\"ok\":true,\"pts\":" + need + ",\"euros\":" + LoyNum(euros) + ",\"bal\":" + c.Points + ",\"rev\":" + _loyRev + "}";
                if (reqId.Length > 0)
                {
                    // The request-id cache is FIFO: once it passes LoyReqCap, the oldest ids are
                    // forgotten and could be redeemed again.
                    _loyReqDone[reqId] = resp; _loyReqOrder.Add(reqId);
                    while (_loyReqOrder.Count > LoyReqCap) { _loyReqDone.Remove(_loyReqOrder[0]); _loyReqOrder.RemoveAt(0); }
                }
            }
            LoyWebTouch();
            return Json(200, resp);
        }

        // ===== Vales =====
        private static bool LoyReqIdOk(string id)
        {
            // Accepts 6–64 characters of ASCII letters, digits, '-' and '_'.
            if (id.Length < 6 || id.Length > 64) return false;
            for (int i = 0; i < id.Length; i++)
            {
                char ch = id[i];
                bool ok = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                          || ch == '-' || ch == '_';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>"V" + 6 dígitos + 11 caracteres aleatorios del alfabeto sin 0/1/I/O.</summary>
        private static string LoyNewValeCode(int vn)
        {
            var sb = new StringBuilder("V");
            // vn 42 gives "V000042" followed by 11 characters, 18 in total. Numbers above 999999
            // would print more than six digits.
            sb.Append(vn.ToString("000000", CultureInfo.InvariantCulture));
            var rb = new byte[11];
            using (var r = new RNGCryptoServiceProvider()) r.GetBytes(rb);
            for (int i = 0; i < 11; i++)
                sb.Append(LoyValeAbc[rb[i] % LoyValeAbc.Length]);
            return sb.ToString();
        }

        /// <summary>Número de secuencia de un vale: los 6 dígitos de un código V###### (sin '.' ni '+')
        /// o su id (1–999999), el mayor de ambos.</summary>
        private static int LoyVoucherSeqOf(string v)
        {
            if (string.IsNullOrEmpty(v)) return 0;
            int res = 0;
            string cu = (ShopTicketSync.JsonStr(v, "code") ?? "").Trim().ToUpperInvariant();
            // Codes with '.' or '+', or outside 7–24 characters, yield no sequence from the code;
            // the six characters after 'V' must all be digits.
            if (cu.Length >= 7 && cu.Length <= 24 && cu[0] == 'V' && cu.IndexOf('.') < 0 && cu.IndexOf('+') < 0)
            {
                bool dig = true;
                for (int k = 1; k < 7; k++) { if (cu[k] < '0' || cu[k] > '9') { dig = false; break; } }
                int seq;
                if (dig && int.TryParse(cu.Substring(1, 6), NumberStyles.None, CultureInfo.InvariantCulture, out seq) && seq >= 1) res = seq;
            }
            int id = LoyInt(v, "id", 0);
            // The larger of the two wins: code "V000123…" with id 200 gives 200.
            if (id >= 1 && id <= 999999 && id > res) res = id;
            return res;
        }

        /// <summary>Reserva el siguiente número de vale (nextVoucherNum o el máximo existente + 1).
        /// 0 si no se pudo guardar; -1 si no queda ninguno libre.</summary>
        private int LoyAllocHostVoucherNum()
        {
            int maxV = 0;
            var taken = new HashSet<int>();
            try
            {
                // Every sequence already used in the stored file and in the live and recent lists
                // is gathered into maxV and the taken set.
                var vb = ReadBytesOrNull(VouchersStoreFile());
                if (vb != null)
                {
                    var vots = ShopTicketSync.ObjectsInArray(vb, "vouchers");
                    for (int ti = 0; ti < vots.Count; ti++)
                    {
                        int sq = LoyVoucherSeqOf(vots[ti]);
                        if (sq > maxV) maxV = sq;
                        if (sq > 0) taken.Add(sq);
                    }
                }
            }
            catch { }
            lock (_liveLock)
            {
                for (int k = 0; k < _liveVouchers.Count; k++)
                {
                    int sq = LoyVoucherSeqOf(_liveVouchers[k]);
                    if (sq > maxV) maxV = sq;
                    if (sq > 0) taken.Add(sq);
                }
                for (int k = 0; k < _recentVouchers.Count; k++)
                {
                    int sq = LoyVoucherSeqOf(_recentVouchers[k]);
                    if (sq > maxV) maxV = sq;
                    if (sq > 0) taken.Add(sq);
                }
            }
            lock (_seriesLock)
            {
                var map = LoadSeriesLocked();
                // If the series file failed to load, 0 is returned so no number is handed out that
                // cannot be persisted.
                if (_seriesLoadBad) return 0;
                string extra = _seriesExtra ?? "";
                string nvRaw;
                var extraMap = ParseExtraPairs(extra);
                int hint = 0;
                if (extraMap.TryGetValue("nextVoucherNum", out nvRaw) && nvRaw != null)
                    int.TryParse(nvRaw.Trim().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out hint);
                int v = maxV + 1;
                // The persisted hint wins when it is higher: maxV 41 and hint 50 give 50, and 51
                // is saved as the next.
                if (hint > v && hint <= 1000000) v = hint;
                if (v < 1) v = 1;
                // Past 999999 the lowest free number is reused. If all are taken, -1 is returned.
                if (v > 999999) { v = 0; for (int t = 1; t <= 999999; t++) { if (taken.Contains(t)) continue; v = t; break; } if (v == 0) return -1; }
                string mergedExtra = MergeSeriesExtra(extra, "\"nextVoucherNum\":" + (v + 1).ToString(CultureInfo.InvariantCulture));
                string outSeries = SeriesMapJson(map, mergedExtra);
                // The next number is written before returning, and the cached extras change only
                // after the write succeeds.
                try { if (!WriteAtomicOk(SeriesFile(), Encoding.UTF8.GetBytes(outSeries))) return 0; } catch { return 0; }
                _seriesExtra = mergedExtra;
                return v;
            }
        }

        /// <summary>¿Código ya usado por un vale vivo o reciente?</summary>
        private bool LiveVoucherCodeTakenLocked(string code)
        {
            // Both lists are read without taking a lock here, so the caller must hold _liveLock.
            // The compare ignores case, so "v000001abc" clashes with "V000001ABC".
            for (int i = 0; i < _liveVouchers.Count; i++)
            {
                if (string.Equals(ShopTicketSync.JsonStr(_liveVouchers[i], "code"), code, StringComparison.OrdinalIgnoreCase)) return true;
            }
            for (int i = 0; i < _recentVouchers.Count; i++)
            {
                if (string.Equals(ShopTicketSync.JsonStr(_recentVouchers[i], "code"), code, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
