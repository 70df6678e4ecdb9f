namespace App
{
    /// <summary>
    /// Whether recordings are kept (the audio archive); read by WaveFileWriter.Create.
    /// </summary>
    internal static class AudioArchive
    {
        public static bool Enabled { get; set; }
    }
}
