using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// /api/sync-gone: what a peer must drop to match this host. deletedProducts holds the
        /// shop file's product tombstones (id, uid, barcode), suppliers the live supplier list,
        /// and supplierGone the supplier delete register (code to tombstone ms).
        /// </summary>
        private HttpRes HandleSyncGone()
        {
            try
            {
                List<string> tombs = new List<string>();
                byte[] raw = ReadBytesOrNull(ShopFile());
                byte[] shop = raw != null ? ShopTicketSync.UnwrapShopEnvelope(raw) : null;
                // The predicate only collects: it returns false, so nothing is dropped.
                if (shop != null) ShopTicketSync.DropDeletedProductsWhere(shop, delegate(string o) { tombs.Add(o); return false; }, null);
                List<string> suppliers = PhoneSeedSupplierList();
                StringBuilder sb = new StringBuilder("{\"ok\":true,\"deletedProducts\":[");
                SyncGoneAppendDeleted(sb, tombs);
                sb.Append("],\"suppliers\":[");
                SyncGoneAppendSuppliers(sb, suppliers);
                sb.Append(']').Append(SupplierGoneJsonField()).Append('}');
                return Json(200, sb.ToString());
            }
            catch { return Json(200, "{\"ok\":false,\"error\":\"gone\"}"); }
        }
    }
}
