/*
 * Declares a six-member enum backed by the integers 0 through 5.
 */
namespace App.Licensing
{
    internal enum SessionPhase
    {
        Phase0 = 0,
        Phase1 = 1,
        Phase2 = 2,
        Phase3 = 3,
        Phase4 = 4,
        Phase5 = 5,
    }
}
