using System;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// One product of the in-memory catalogue index (_prodById / _prodByBc). FileOff and
        /// FileLen locate its JSON span in the products file; SpanGen is the index generation that
        /// placed it there.
        /// </summary>
        sealed class ProdLite
        {
            public int Id;
            public string Uid, Barcode, ShortCode, Name, NameZh, NameEs;
            public string[] Codes, Zones;
            public string Category, Sub, Supplier, Image, CreatedAt, StockUpdatedAt;
            public string ShopBin, WhBin, NetUnit;
            public double Price, Cost, Discount, StockShop, StockWh, MinStock, MaxStock, NetQty;
            public bool HasMaxStock, NoDiscount, DupBarcode, Gone;
            public int PackQty, ScanQty;
            public int FileOff, FileLen, SpanGen;
        }
    }
}
