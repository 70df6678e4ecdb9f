namespace App
{
    /// <summary>
    /// Whether dictation runs on this machine or is served to the LAN; stored as 0 and 1.
    /// </summary>
    internal enum DictationMode
    {
        LocalClient = 0,
        RemoteServer = 1,
    }
}
