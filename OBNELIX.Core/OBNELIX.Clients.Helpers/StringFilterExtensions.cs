using System.Text.RegularExpressions;

namespace OBNELIX.Clients.Helpers
{
    public static class StringFilterExtensions
    {
        // the text without the parts matching the pattern
        public static string FilterBy(this string value, string regexPattern)
        {
            return Regex.Replace(value, regexPattern, string.Empty, RegexOptions.Singleline);
        }
    }
}
