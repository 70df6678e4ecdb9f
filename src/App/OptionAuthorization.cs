namespace App
{
    /// <summary>
    /// An option's authorisation: Pending (the stored flag decides), Granted.
    /// </summary>
    internal enum OptionAuthorization
    {
        Pending = 0,
        Granted = 1,
    }
}
