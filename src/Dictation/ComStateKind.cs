/*
 * Declares an eight-member enum backed by the integers 0 through 7.
 */
namespace Dictation
{
    internal enum ComStateKind
    {
        State0 = 0,
        State1 = 1,
        State2 = 2,
        State3 = 3,
        State4 = 4,
        State5 = 5,
        State6 = 6,
        State7 = 7,
    }
}
