/*
 * Flags enum whose members are distinct powers of two, so they can be combined bitwise.
 */
using System;

namespace App.Licensing
{
    [Flags]
    internal enum RecordingOptions
    {
        None = 0,
        Option1 = 1,
        Option2 = 2,
        Option4 = 4,
        Option8 = 8,
    }
}
