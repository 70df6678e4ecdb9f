namespace App.Controls
{
    /// <summary>
    /// The record button's state: idle, recording, processing the stopped recording, or completed
    /// after an automatic recording. Explicit values; keep them stable.
    /// </summary>
    internal enum RecordButtonState
    {
        Idle = 0,
        Recording = 1,
        Processing = 2,
        Completed = 3,
    }
}
