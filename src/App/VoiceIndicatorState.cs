namespace App
{
    /// <summary>
    /// What the floating microphone shows; the default value, zero, draws no level meter.
    /// </summary>
    internal enum VoiceIndicatorState
    {
        Ready = 1,
        Listening = 2,
        Loading = 3,
    }
}
