/*
 * Declares a ten-member enum backed by the integers 0 through 9, with no gaps between values.
 */
namespace App.Licensing
{
    internal enum SessionEvent
    {
        Event0 = 0,
        Event1 = 1,
        Event2 = 2,
        Event3 = 3,
        Event4 = 4,
        Event5 = 5,
        Event6 = 6,
        Event7 = 7,
        Event8 = 8,
        Event9 = 9,
    }
}
