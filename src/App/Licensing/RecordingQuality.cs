/*
 * Declares a five-member enum backed by the integers 0 through 4.
 */
namespace App.Licensing
{
    internal enum RecordingQuality
    {
        Quality0 = 0,
        Quality1 = 1,
        Quality2 = 2,
        Quality3 = 3,
        Quality4 = 4,
    }
}
