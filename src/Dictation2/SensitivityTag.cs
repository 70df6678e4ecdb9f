using App.Controls;

namespace Dictation2
{
    /// <summary>
    /// The speech-sensitivity tag on the local engine's start line.
    /// </summary>
    internal static class SensitivityTag
    {
        public static string Format(TranscriptSource source)
        {
            switch (source)
            {
                case TranscriptSource.Source1: return "sensitivity=high";
                case TranscriptSource.Source2: return "sensitivity=fixed";
                default: return "sensitivity=auto";
            }
        }
    }
}
