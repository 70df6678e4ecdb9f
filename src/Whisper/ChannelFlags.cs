/*
 * Flags enum of seven single-bit members plus None; members combine bitwise.
 */
using System;

namespace Whisper
{
    [Flags]
    internal enum ChannelFlags
    {
        None = 0,
        Flag1 = 1,
        Flag2 = 2,
        Flag4 = 4,
        Flag8 = 8,
        Flag16 = 16,
        Flag32 = 32,
        Flag64 = 64,
    }
}
