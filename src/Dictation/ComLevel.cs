/*
 * Declares a five-member enum backed by the integers 0 through 4.
 */
namespace Dictation
{
    internal enum ComLevel
    {
        Level0 = 0,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
    }
}
