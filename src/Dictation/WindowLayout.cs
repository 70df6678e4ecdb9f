using System;
using System.Drawing;
namespace Dictation
{
    internal static class WindowLayout
    {
        public const int LayoutWidth = 744;
        public const int LayoutMargin = 12;
        public static readonly Rectangle PrimaryPanelBounds = new Rectangle(180, 250, 384, 88);
        /// <summary>
        /// A null, unparsable or lower version than 1.5.59 is unsupported.
        /// </summary>
        public static bool IsVersionSupported(string version)
        {
            Version parsed;
            return Version.TryParse(version, out parsed) && parsed >= MinimumVersion;
        }
        /// <summary>
        /// Unsupported versions get PrimaryPanelBounds and supported ones FallbackPanelBounds.
        /// </summary>
        public static Rectangle GetLayoutBounds(string version)
        {
        if (!IsVersionSupported(version))
        {
            return PrimaryPanelBounds;
        }
        return FallbackPanelBounds;
        }
        private static readonly Version MinimumVersion = new Version(1, 5, 59);
        public static readonly Rectangle FallbackPanelBounds = new Rectangle(130, 250, 292, 88);
        public static readonly Rectangle SecondaryPanelBounds = new Rectangle(434, 250, 180, 88);
        public static readonly Rectangle BadgeBounds = new Rectangle(434, 224, 176, 26);
        public static readonly Rectangle FooterBounds = new Rectangle(100, 346, 544, 28);
    }
}
