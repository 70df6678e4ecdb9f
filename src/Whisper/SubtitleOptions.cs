/*
 * Public width limits of 20 and 60 characters per line sit beside the settings; the constructor
 * turns timestamps on and defaults to 42 characters per line and two lines per cue.
 */
namespace Whisper
{
    /// Settings that control how a transcript is rendered.
    sealed class SubtitleOptions
    {
        public const int MinSubtitleLineCharacters = 20;
        public const int MaxSubtitleLineCharacters = 60;

        public SubtitleOptions()
        {
            IncludeTimestamps = true;
            SubtitleLineCharacters = 42;
            SubtitleLines = 2;
        }

        public bool IncludeTimestamps { get; set; }
        public int SubtitleLineCharacters { get; set; }
        public int SubtitleLines { get; set; }
    }
}
