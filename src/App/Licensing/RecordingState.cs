/*
 * Declares an eight-member enum backed by the integers 0 through 7.
 */
namespace App.Licensing
{
    internal enum RecordingState
    {
        Idle0 = 0,
        Idle1 = 1,
        Idle2 = 2,
        Idle3 = 3,
        Idle4 = 4,
        Idle5 = 5,
        Idle6 = 6,
        Idle7 = 7,
    }
}
