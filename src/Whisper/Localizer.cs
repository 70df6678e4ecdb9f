using System.Globalization;

namespace Whisper
{
    // The UI language and the lookup of a key's text in it. No language has texts of its own here,
    // so every key shows the text its caller passes for it.
    internal static class Localizer
    {
        public static string CurrentLanguage { get; private set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        public static string Translate(string key, string fallback)
        {
            return fallback ?? key;
        }

        public static void SetLanguage(string language)
        {
            CurrentLanguage = string.IsNullOrWhiteSpace(language) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : language.Trim();
        }
    }
}
