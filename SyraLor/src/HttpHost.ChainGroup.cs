using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---------------- Chain: join, leave and kick (relay channel g/) ----------------

        /// <summary>
        /// A relay call that did not succeed, answered with the relay's own short error code when
        /// it sent one ("relay" for no answer at all).
        /// </summary>
        HttpRes ChainRelayFail(int code, string r)
        {
            string why = ChainErrWhy(r).Trim();
            if (why.Length == 0) why = code == 402 ? "chain_license" : "relay";
            lock (_chainLock) { _chainErr = why; }
            return Json(code, "{\"ok\":false,\"error\":" + JsonQuote(why) + "}");
        }

        // Branch: asks the relay whether head office has answered the pending join request.
        HttpRes ChainJoinWait(bool nohold)
        {
            string jid, gid; byte[] pk;
            lock (_chainLock)
            {
                if (_chainRole.Length > 0 || _chainPendingJid.Length == 0) return Json(200, ChainStateJson(true));
                jid = _chainPendingJid; gid = _chainPendingGid; pk = _chainPendingKey;
            }
            int st;
            string r = ChainCall("joinwait", "{\"gid\":" + JsonQuote(gid) + ",\"jid\":" + JsonQuote(jid) + ",\"hold\":" + (nohold ? "false" : "true") + "}",
                nohold ? SlvMirFirstMs : 40000, out st);
            if (st != 200 || r == null)
            {
                // The relay no longer knows the request (expired or refused): it is dropped here too.
                if (st == 404 || st == 410) { ChainDropPending(); return Json(200, "{\"ok\":false,\"error\":\"expired\"}"); }
                return ChainRelayFail(st >= 400 && st < 500 ? st : 503, r);
            }
            Dictionary<string, object> o = WsParse(r) as Dictionary<string, object>;
            if (o == null) return ChainRelayFail(503, null);
            if (!WsBool(o, "done")) return Json(200, "{\"ok\":true,\"pending\":true}");
            if (!WsBool(o, "accept")) { ChainDropPending(); return Json(200, "{\"ok\":false,\"error\":\"rejected\"}"); }
            // The reply is sealed with the join key, which only a matching invite code and owner
            // password give; any other key cannot open it.
            string plain = ChainOpen('R', pk, WsStr(o, "reply"));
            Dictionary<string, object> rep = plain != null ? MiniJson.Parse(plain) as Dictionary<string, object> : null;
            if (rep == null) { ChainDropPending(); return Json(200, "{\"ok\":false,\"error\":\"bad_password\"}"); }
            string me = ChainMyShop() ?? "";
            if (WsStr(rep, "gid") != gid || WsStr(rep, "to") != me) { ChainDropPending(); return Json(200, "{\"ok\":false,\"error\":\"bad_reply\"}"); }
            if (!WsBool(rep, "ok"))
            {
                ChainDropPending();
                string why = WsStr(rep, "why");
                return Json(200, "{\"ok\":false,\"error\":" + JsonQuote(why.Length > 0 ? why : "rejected") + ",\"hqNif\":" + JsonQuote(WsStr(rep, "hqNif")) + "}");
            }
            byte[] key = ChainB64(WsStr(rep, "key"));
            string hq = WsStr(rep, "hq");
            if (key == null || key.Length != 32 || hq.Length != 8) { ChainDropPending(); return Json(200, "{\"ok\":false,\"error\":\"bad_reply\"}"); }
            lock (_chainLock)
            {
                _chainRole = "branch"; _chainGid = gid; _chainHq = hq; _chainHqName = WsStr(rep, "hqName");
                _chainMyKey = key; _chainInSeq = 0; _chainPrices.Clear();
                _chainPendingJid = ""; _chainPendingGid = ""; _chainPendingKey = null;
                ShopDirPutLocked(hq, _chainHqName, WsStr(rep, "hqAddr"), WsStr(rep, "hqCity"));
                ChainMarkLocked(true, true, false);
            }
            ChainSaveNow(true);
            _chainKick.Set();
            return Json(200, ChainStateJson(true));
        }

        private void ChainDropPending()
        {
            lock (_chainLock)
            {
                _chainPendingJid = ""; _chainPendingGid = ""; _chainPendingKey = null;
                ChainMarkLocked(true, false, false);
            }
            ChainSaveNow(true);
        }

        // Branch: leaves the group. Head office gets "left" through the relay and drops it.
        HttpRes ChainLeave()
        {
            string role, gid;
            lock (_chainLock) { role = _chainRole; gid = _chainGid; }
            if (role.Length == 0)
            {
                // Not in a group: leaving only withdraws a join request still waiting.
                ChainDropPending();
                return Json(200, ChainStateJson(true));
            }
            // Head office ends the group with dissolve, so no branch is left orphaned.
            if (role == "hq") return Json(409, "{\"ok\":false,\"error\":\"is_hq\"}");
            int st;
            string r = ChainCall("leave", "{\"gid\":" + JsonQuote(gid) + "}", SlvMirFirstMs, out st);
            // A group the relay no longer has is left locally all the same.
            if ((st != 200 || r == null) && st != 404 && st != 410) return ChainRelayFail(st == 402 || st == 409 ? st : 503, r);
            lock (_chainLock)
            {
                if (_chainGid == gid) ChainClearGroupLocked();
                _chainErr = "";
            }
            ChainSaveNow(true);
            return Json(200, ChainStateJson(true));
        }

        // Head office: removes a branch; the relay sends it "kicked" with the gid.
        HttpRes ChainKick(string shop)
        {
            shop = (shop ?? "").Trim();
            string gid;
            lock (_chainLock)
            {
                if (_chainRole != "hq") return Json(409, "{\"ok\":false,\"error\":\"not_hq\"}");
                if (!_chainMembers.Exists(delegate (ChainMember m) { return m.Shop == shop; })) return Json(404, "{\"ok\":false,\"error\":\"shop\"}");
                gid = _chainGid;
            }
            int st;
            string r = ChainCall("kick", "{\"gid\":" + JsonQuote(gid) + ",\"shop\":" + JsonQuote(shop) + "}", SlvMirFirstMs, out st);
            if ((st != 200 || r == null) && st != 404) return ChainRelayFail(st == 402 || st == 409 ? st : 503, r);
            lock (_chainLock)
            {
                _chainMembers.RemoveAll(delegate (ChainMember m) { return m.Shop == shop; });
                // With no member left, queued price changes have no recipient.
                if (_chainMembers.Count == 0) _chainOut.Clear();
                _chainErr = "";
                ChainMarkLocked(true, false, true);
            }
            ChainSaveNow(true);
            return Json(200, ChainStateJson(true));
        }

        // Head office: dissolves the group; the relay sends "kicked" to every branch.
        HttpRes ChainDissolve()
        {
            string gid;
            lock (_chainLock)
            {
                if (_chainRole != "hq") return Json(409, "{\"ok\":false,\"error\":\"not_hq\"}");
                gid = _chainGid;
            }
            int st;
            string r = ChainCall("dissolve", "{\"gid\":" + JsonQuote(gid) + "}", SlvMirFirstMs, out st);
            if ((st != 200 || r == null) && st != 404 && st != 410) return ChainRelayFail(st == 402 || st == 409 ? st : 503, r);
            lock (_chainLock)
            {
                if (_chainGid == gid) ChainClearGroupLocked();
                _chainErr = "";
            }
            ChainSaveNow(true);
            return Json(200, ChainStateJson(true));
        }
    }
}
