using System.Drawing;
using Microsoft.Win32;

namespace App
{
    // Menu colours for the Windows app theme: the light palette, or its night counterpart.
    internal static class ThemeColors
    {
        private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// Windows stores 0 in AppsUseLightTheme when apps should be dark; an absent value or any
        /// failure means light.
        /// </summary>
        public static bool IsDarkModeEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath, false))
                {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    return value is int && (int)value == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        public static Color GetBackgroundColor(bool dark) { return dark ? UiTheme.ColorNight : UiTheme.ColorPaper; }

        public static Color GetForegroundColor(bool dark) { return dark ? UiTheme.ColorMist : UiTheme.ColorInk; }

        public static Color GetMutedTextColor(bool dark) { return dark ? UiTheme.ColorGhost : UiTheme.ColorMutedInk; }

        public static Color GetBorderColor(bool dark) { return dark ? UiTheme.ColorNightSoft : UiTheme.ColorBorderBeige; }

        public static Color GetSeparatorColor(bool dark) { return dark ? UiTheme.ColorNightSoft : UiTheme.ColorTaupe; }
    }
}
