using System;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// One member of a JSON object in a settings document: its key and where the key starts,
        /// and the value span [ValStart, ValEnd) in the text.
        /// </summary>
        sealed class DnMember
        {
            public string Key = "";
            public int KeyStart, ValStart, ValEnd;
        }
    }
}
