using System;
using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Fidelización (loyalty.json): everything below is guarded by _loyLock ----
        private readonly object _loyLock = new object();
        private readonly Dictionary<int, LoyCust> _loyCust = new Dictionary<int, LoyCust>();
        /// <summary>Sales already counted, by uid, and in the order they were applied.</summary>
        private readonly Dictionary<string, LoySale> _loySales = new Dictionary<string, LoySale>(StringComparer.Ordinal);
        private readonly List<LoySale> _loySaleOrder = new List<LoySale>();
        /// <summary>Compact ticket number → sale uid, for refunds that name only the ticket.</summary>
        private readonly Dictionary<string, string> _loyByTno = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Idempotent requests already answered (request id → reply), oldest first in _loyReqOrder.</summary>
        private readonly Dictionary<string, string> _loyReqDone = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _loyReqOrder = new List<string>();
        /// <summary>Web member tokens to withdraw from the loyalty web on the next push.</summary>
        private readonly List<string> _loyWebDrop = new List<string>();
        private LoySettings _loySet = new LoySettings();
        /// <summary>Next time the point expiry may run again (LoyExpireLocked).</summary>
        private DateTime _loyExpireAt = DateTime.MinValue;

        /// <summary>Sales waiting for LoyTick; guarded by _loyQLock, which also guards the timer.</summary>
        private readonly object _loyQLock = new object();
        private readonly List<string> _loyQ = new List<string>();
        private readonly object _loyWebGate = new object();
        /// <summary>Post credentials registered against a test base of the loyalty web.</summary>
        private string _loyTestShop = "", _loyTestKey = "";

        // ---- Totales de fidelización (LoyStats) ----
        private readonly object _lsGate = new object();
        /// <summary>Stamp of the invoice and customer files at the last rebuild; null before the first.</summary>
        private string _lsFileStamp;

        // ---- Código de socio (YC2) ----
        private readonly object _ycLock = new object();
        /// <summary>Codes already used, with the ticks until which a replay is refused.</summary>
        private readonly Dictionary<string, long> _ycReplay = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>Short-lived cache of who-answers, with the ticks they were stored at.</summary>
        private readonly Dictionary<string, string> _ycAnswer = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _ycAnswerAt = new Dictionary<string, long>(StringComparer.Ordinal);

        // ---- Precios de socio: cached list of the member promo sheets (PromoMemberSnapshot) ----
        private string _promoMemberStamp = "";
        private string _promoMemberRev = "";
        private string _promoMemberBody = "[]";

        /// <summary>
        /// GET /api/promo-prices?member=1: the member prices of the promo sheets still running
        /// ({b,p,f,u,s} per barcode). A client sending the current rev gets only "same".
        /// </summary>
        private HttpRes PromoMemberGet(HttpReq req)
        {
            string rev, body;
            if (!PromoMemberSnapshot(out rev, out body)) return Json(200, "{\"ok\":false,\"error\":\"read\"}");
            string seen = (QueryVal(req != null ? req.Path ?? "" : "", "rev") ?? "").Trim();
            if (seen.Length > 0 && seen == rev)
                return Json(200, "{\"ok\":true,\"same\":true,\"rev\":" + JsonQuote(rev) + "}");
            return Json(200, "{\"ok\":true,\"rev\":" + JsonQuote(rev) + ",\"items\":" + body + "}");
        }
    }
}
