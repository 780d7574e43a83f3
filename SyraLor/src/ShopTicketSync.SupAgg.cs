using System;
using System.Collections.Generic;

namespace SyraLor {
    public static partial class ShopTicketSync {
        /// <summary>
        /// Sales added up by article (key product_id + "\u0001" + lower-case barcode). Each
        /// parallel list has one entry per key, in KeyIdx order; SalePos and SaleNeg hold, per
        /// sale, the indexes of the articles sold or returned.
        /// </summary>
        public sealed class SupSalesAgg {
            public Dictionary<string, int> KeyIdx = new Dictionary<string, int>(StringComparer.Ordinal);
            public List<string> KeyId = new List<string>();
            public List<string> KeyBc = new List<string>();
            public List<string> KeyName = new List<string>();
            public List<double> PosQty = new List<double>();
            public List<double> PosAmt = new List<double>();
            public List<double> NegQty = new List<double>();
            public List<double> NegAmt = new List<double>();
            public List<long> LastMs = new List<long>();
            public List<string> LastAt = new List<string>();
            public List<int[]> SalePos = new List<int[]>();
            public List<int[]> SaleNeg = new List<int[]>();
            /// <summary>Sale uids already counted, so a sale seen twice is added once.</summary>
            public Dictionary<string, bool> Have = new Dictionary<string, bool>(StringComparer.Ordinal);
            public int Scanned;
            public int Docs;
            public long ScanMs;
            /// <summary>Live-sale sequence the aggregate has caught up to.</summary>
            public long PlSeq;
        }
    }
}
