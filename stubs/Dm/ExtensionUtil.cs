// Stand-in for the DM provider's Dm.util helpers (the provider comes with SqlSugarCore, which is not
// served here), written from the program's callers: only the members they call.
namespace Dm.util
{
    /// <summary>
    /// Java-style helpers: text of a value, and substring search on a string.
    /// </summary>
    public static class ExtensionUtil
    {
        /// <summary>
        /// The value's text; null stays null.
        /// </summary>
        public static string toString(this object obj) => obj?.ToString();

        /// <summary>
        /// Whether <paramref name="value"/> occurs in the string (ordinal); a null string holds nothing.
        /// </summary>
        public static bool contains(this string str, string value) => str != null && str.Contains(value, StringComparison.Ordinal);
    }
}
