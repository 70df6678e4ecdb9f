/*
 * Declares a three-member enum backed by the integers 0, 1 and 2.
 */
namespace App.Controls
{
    internal enum TranscriptSource
    {
        Source0 = 0,
        Source1 = 1,
        Source2 = 2,
    }
}
