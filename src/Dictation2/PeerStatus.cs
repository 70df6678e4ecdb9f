/*
 * Declares a three-member enum backed by the integers 0, 1 and 2.
 */
namespace Dictation2
{
    internal enum PeerStatus
    {
        Status0 = 0,
        Status1 = 1,
        Status2 = 2,
    }
}
