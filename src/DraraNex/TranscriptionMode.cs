/*
 * Names the transcription backends. Their explicit values are 0, 2, 4 and 20, so casting any other
 * integer gives an unnamed value.
 */
namespace DraraNex
{
    internal enum TranscriptionMode
    {
        Automatic = 0,
        RemoteServer = 2,
        Local = 4,
        Cloud = 20,
    }
}
