/*
 * Declares a five-member enum backed by the integers 0 through 4.
 */
namespace Whisper
{
    internal enum ChannelKind
    {
        Kind0 = 0,
        Kind1 = 1,
        Kind2 = 2,
        Kind3 = 3,
        Kind4 = 4,
    }
}
