/*
 * Names how a shortcut is triggered: hold, double press or toggle.
 */
namespace DraraNex
{
    internal enum ShortcutMode
    {
        Hold = 0,
        DoublePress = 1,
        Toggle = 2,
    }
}
