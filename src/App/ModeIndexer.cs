using App.Controls;

namespace App
{
    // Maps a sensitivity to its segment in the selector, which lists them in enum order.
    internal static class ModeIndexer
    {
        public static int ToIndex(TranscriptSource source) { return (int)source; }
    }
}
