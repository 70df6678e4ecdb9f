/*
 * Eight kinds numbered zero to seven; zero, Home, is the default value.
 */
namespace Dictation
{
    internal enum ComStateKind
    {
        Home = 0,
        History = 1,
        AudioFile = 2,
        Book = 3,
        Gear = 4,
        Back = 5,
        Microphone = 6,
        Document = 7,
    }
}
