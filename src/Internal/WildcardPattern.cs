using System.Text.RegularExpressions;

namespace TorviLor.Internal
{
    internal static class WildcardPattern
    {
        /// <summary>
        /// Whole-name match where '*' stands for any run of characters. Case is ignored, as in
        /// Windows file names.
        /// </summary>
        public static bool IsMatch(string input, string pattern)
        {
            var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(input, regex, RegexOptions.IgnoreCase);
        }
    }
}
