/*
 * Named state values zero to four; zero, Ready, is the enum's default value.
 */
namespace Dictation
{
    internal enum ComLevel
    {
        Ready = 0,
        Busy = 1,
        Offline = 2,
        Unreachable = 3,
        Level4 = 4,
    }
}
