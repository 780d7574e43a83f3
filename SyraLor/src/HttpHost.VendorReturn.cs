using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Devoluciones a proveedor: replies already given per uid (a retried POST is a dup) ----
        private readonly Dictionary<string, string> _vrDoneByUid = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Queue<string> _vrDoneOrder = new Queue<string>();

        /// <summary>
        /// A till takes one held supplier return ({"claim": id or uid}): it leaves the held list
        /// for every till and is answered as {"ok":true,"hold":{…}}. A hold another till took
        /// first answers error "claimed", an unknown one "gone".
        /// </summary>
        private HttpRes ClaimHeldVendorReturn(string claim)
        {
            claim = (claim ?? "").Trim();
            if (claim.Length == 0) return Json(400, "{\"ok\":false,\"error\":\"claim\"}");
            lock (_heldVrLock)
            {
                string raw = HeldVendorReturnsBootJson();
                string wire = raw.Length > 0 && raw[0] == '[' ? "{\"holds\":" + raw + "}" : raw;
                List<string> holds = wire.Length > 0
                    ? ShopTicketSync.ObjectsInArray(Encoding.UTF8.GetBytes(wire), "holds")
                    : new List<string>();
                string hit = null;
                List<string> rest = new List<string>();
                for (int i = 0; i < holds.Count; i++)
                {
                    string h = holds[i];
                    if (string.IsNullOrEmpty(h)) continue;
                    string id = (ShopTicketSync.JsonBare(h, "id") ?? "").Trim().Trim('"');
                    string uid = (ShopTicketSync.JsonStr(h, "uid") ?? "").Trim();
                    if (hit == null && (id == claim || uid == claim)) { hit = h; continue; }
                    rest.Add(h);
                }
                if (hit == null)
                    return Json(200, _heldVrGone.Contains(claim) ? "{\"ok\":false,\"error\":\"claimed\"}" : "{\"ok\":false,\"error\":\"gone\"}");
                // Marked gone first: a stale list from another till can no longer bring it back.
                string hid = (ShopTicketSync.JsonBare(hit, "id") ?? "").Trim().Trim('"');
                string huid = (ShopTicketSync.JsonStr(hit, "uid") ?? "").Trim();
                if (hid.Length > 0 && !_heldVrGone.Contains(hid)) _heldVrGone.Add(hid);
                if (huid.Length > 0 && !_heldVrGone.Contains(huid)) _heldVrGone.Add(huid);
                while (_heldVrGone.Count > 2000) _heldVrGone.RemoveAt(0);
                StringBuilder sb = new StringBuilder("{\"holds\":[");
                for (int i = 0; i < rest.Count; i++) { if (i > 0) sb.Append(','); sb.Append(rest[i]); }
                sb.Append("]}");
                try { WriteHeldVendorReturnsRawLocked(sb.ToString()); } catch { }
                return Json(200, "{\"ok\":true,\"hold\":" + hit + "}");
            }
        }
    }
}
