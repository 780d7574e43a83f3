namespace SyraLor
{
    public sealed partial class HttpHost
    {
        // ---- Corrección de entradas del registro de compras (purchase-log fix) ----

        /// <summary>
        /// One line of a purchase record as the fix sees it: its product (Found, PId, PUid) with
        /// cost and stock now, a later fix that blocks it (Later), and what an undo sets back.
        /// </summary>
        sealed class PfItem
        {
            public string Bc = "", Name = "", PUid = "", Later = "";
            public bool Found;
            public int PId;
            public double NowCost, NowStock;
            public bool SetCost, CostChanged;
            public double NewCost;
            public bool QtyChanged;
            public double OldQty, NewQty;
        }
    }
}
