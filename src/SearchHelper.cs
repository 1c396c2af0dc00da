using System.Globalization;

namespace PalWorldSettingsDesktop
{
    internal static class SearchHelper
    {
        public static string Normalize(string text)
        {
            return (text ?? string.Empty).Trim().ToLower(CultureInfo.InvariantCulture);
        }

        public static string Compact(string text)
        {
            return Normalize(text).Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
        }
    }
}
