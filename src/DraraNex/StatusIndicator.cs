namespace DraraNex
{
    // The logo mark in a title bar, as BadgeControl paints it.
    internal sealed class StatusIndicator : Dictation.BadgeControl
    {
    }
}
