namespace App
{
    /// <summary>
    /// The engine a session resolves to: Cj none, Ci the remote service, CJ the local engine.
    /// </summary>
    internal enum BackendKind
    {
        Cj = 0,
        Ci = 1,
        CJ = 2,
    }
}
