/*
 * Exposes the program version as a single compile-time string constant.
 */
namespace SyraLor {
    /// <summary>程序版本号。</summary>
    public static class AppVersion {
        public const string Text = "3.9.558.73";
    }
}
