namespace App
{
    /// <summary>
    /// An option's authorisation: CF pending (the stored flag decides), Ce granted.
    /// </summary>
    internal enum u
    {
        CF = 0,
        Ce = 1,
    }
}
