using System;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>A catalogue product as the claw machines see it (prize stock and cost).</summary>
        sealed class ClawP
        {
            public string Id = "", Bc = "", Name = "", NameZh = "";
            public double Cost, Price, Stock, Min;
        }

        /// <summary>Points a customer earned in one go: what is left of them and when they expire.</summary>
        sealed class ClawLot
        {
            public string Uid = "", Exp = "";
            public double Rem;
        }

        /// <summary>Every claw read and write runs under this lock.</summary>
        private readonly object _clawLock = new object();
    }
}
