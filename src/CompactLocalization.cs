/*
 * Reports whether the selected game language is English, counting a missing localization instance
 * as English, and resolves single tokens to native text. NativeToken returns the fallback whenever
 * a token can't be resolved: no localization, a blank token, or a result that is blank, unchanged
 * or still holds a '$' marker.
 */
namespace WiresNotificationOverhaul
{
    internal static class CompactLocalization
    {
        internal static bool IsEnglish
        {
            get
            {
                Localization localization = Localization.instance;
                return localization == null || string.Equals(
                    localization.GetSelectedLanguage(), "English", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static string NativeToken(string token, string fallback)
        {
            Localization localization = Localization.instance;
            if (localization == null || string.IsNullOrWhiteSpace(token)) return fallback;
            string value = localization.Localize(token);
            if (string.IsNullOrWhiteSpace(value)
                || string.Equals(value, token, System.StringComparison.Ordinal)
                || value.IndexOf('$') >= 0)
                return fallback;
            return value.Trim();
        }
    }
}
