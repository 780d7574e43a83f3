using System;
using System.Globalization;
using System.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>
        /// Stored user passwords. The page hashes a password before it sends it, and users.json
        /// keeps "pbkdf2$&lt;iterations&gt;$&lt;salt&gt;$&lt;hex&gt;": PBKDF2 with HMAC-SHA256 over the
        /// password and the salt, one 32-byte block, 64 lower-case hex digits (the same derivation
        /// as ChainPbkdf2). Older files may still hold a plain password, which is compared as it
        /// stands.
        /// </summary>
        static class Passwords
        {
            private const string Tag = "pbkdf2";
            private const int MinIter = 1000, MaxIter = 1000000;

            public static bool IsHash(string stored)
            {
                int iter; string salt, hex;
                return Split(stored, out iter, out salt, out hex);
            }

            /// <summary>True when the typed password matches what users.json holds.</summary>
            public static bool Verify(string typed, string stored)
            {
                if (string.IsNullOrEmpty(typed) || string.IsNullOrEmpty(stored)) return false;
                int iter; string salt, hex;
                if (!Split(stored, out iter, out salt, out hex)) return FixedTimeEq(typed, stored);
                byte[] k = ChainPbkdf2(typed, salt, iter);
                var sb = new StringBuilder(64);
                for (int i = 0; i < k.Length; i++) sb.Append(k[i].ToString("x2", CultureInfo.InvariantCulture));
                return FixedTimeEq(sb.ToString(), hex);
            }

            private static bool Split(string stored, out int iter, out string salt, out string hex)
            {
                iter = 0; salt = ""; hex = "";
                if (string.IsNullOrEmpty(stored)) return false;
                string[] p = stored.Split('$');
                if (p.Length != 4 || p[0] != Tag) return false;
                if (!int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out iter)) return false;
                if (iter < MinIter || iter > MaxIter || p[2].Length == 0 || p[3].Length != 64) return false;
                for (int i = 0; i < 64; i++)
                {
                    char c = p[3][i];
                    if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
                }
                salt = p[2];
                hex = p[3];
                return true;
            }
        }
    }
}
