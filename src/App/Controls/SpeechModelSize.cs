/*
 * Declares a three-member enum backed by the integers 0, 1 and 2.
 */
namespace App.Controls
{
    internal enum SpeechModelSize
    {
        Size0 = 0,
        Size1 = 1,
        Size2 = 2,
    }
}
