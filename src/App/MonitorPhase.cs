namespace App
{
    /// <summary>
    /// Phases of the foreground monitor: NotRunning, Listening, Waiting (stopped), ShowingStatus.
    /// </summary>
    internal enum MonitorPhase
    {
        NotRunning = 0,
        Listening = 1,
        Waiting = 2,
        ShowingStatus = 3,
    }
}
