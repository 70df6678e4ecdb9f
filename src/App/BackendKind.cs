namespace App
{
    /// <summary>
    /// The engine a session resolves to: None when no engine can serve it, Remote the remote
    /// service, Local the local engine.
    /// </summary>
    internal enum BackendKind
    {
        None = 0,
        Remote = 1,
        Local = 2,
    }
}
