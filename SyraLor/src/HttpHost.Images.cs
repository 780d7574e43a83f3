using System.Collections.Generic;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>Size and write time (Unix seconds) of one photo file.</summary>
        struct ImgFileRec { public long Size; public long Mt; }

        /// <summary>One product with a photo in /api/img-list.</summary>
        sealed class ImgListItem
        {
            /// <summary>The normalised barcode, or "~i&lt;id&gt;" without one; the list is sorted by it.</summary>
            public string Key = "";
            public string Bc = "";
            public int Id;
            /// <summary>The cloud copy (yun-img) is the one listed.</summary>
            public bool Yun;
            public long Size;
            public long Mt;
            /// <summary>Set only when the photo was found through the product's image path.</summary>
            public string File = "";
        }

        /// <summary>The photo list of the catalogue as built at BuiltAt (UTC ticks).</summary>
        sealed class ImgListSnap
        {
            public bool YunOn;
            public long BuiltAt;
            public List<ImgListItem> Items = new List<ImgListItem>();
            public int OwnN;
            public int YunN;
            public long Bytes;
        }

        private readonly object _imgListGate = new object();
        private readonly object _imgRmLock = new object();
        /// <summary>Latest removal time in the removal log; -1 until the log was read.</summary>
        private long _imgRmLastAt = -1;

        private readonly object _productSalesLock = new object();
        private string _productSalesJson;
        private string _productSalesKey;
        private long _productSalesBytes;
        private int _productSalesRecentN;
        private string _productSalesRecentHead;
    }
}
