/*
 * Reports whether the game's selected language is English, and looks up localized text for keys,
 * falling back to the given text when no usable translation exists.
 */
using System;

namespace WiresNotificationOverhaul
{
    internal static class CompactLocalization
    {
        /// <summary>
        /// Counts as English when no Localization instance exists, so the English compact labels
        /// are used before localization is available.
        /// </summary>
        internal static bool IsEnglish
        {
            get
            {
                Localization localization = Localization.instance;
                return localization == null
                    || string.Equals(localization.GetSelectedLanguage(), "English", StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static string NativeToken(string token, string fallback)
        {
            Localization localization = Localization.instance;
            if (localization == null || string.IsNullOrWhiteSpace(token))
            {
                return fallback;
            }

            // A result that is blank, equals the key, or still contains '$' is treated as
            // untranslated.
            string candidate = localization.Localize(token);
            if (string.IsNullOrWhiteSpace(candidate)
                || string.Equals(candidate, token, StringComparison.Ordinal)
                || candidate.IndexOf('$') >= 0)
            {
                return fallback;
            }

            return candidate.Trim();
        }
    }
}
