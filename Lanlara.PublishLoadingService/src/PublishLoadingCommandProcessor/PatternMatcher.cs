using System.Text.RegularExpressions;

namespace Lanlara.PublishLoadingCommandProcessor
{
    /// <summary>
    /// File name masks ("*.log", "report??.txt") as the publish folder cleaning reads them.
    /// </summary>
    internal static class PatternMatcher
    {
        /// <summary>
        /// True when the whole name matches the mask: '*' stands for any run of characters,
        /// '?' for one; letters match regardless of case, as Windows file names do.
        /// </summary>
        public static bool StrictMatchPattern(string expression, string name)
        {
            var regex = "^" + Regex.Escape(expression).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
