/*
 * Declares a three-member enum backed by the integers 0, 1 and 2.
 */
namespace App.Controls
{
    internal enum TranscriptFormat
    {
        Format0 = 0,
        Format1 = 1,
        Format2 = 2,
    }
}
