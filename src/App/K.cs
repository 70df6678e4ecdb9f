namespace App
{
    /// <summary>
    /// Phases of the foreground monitor: Bg not running, BH listening, Bh stopped, BI status shown.
    /// </summary>
    internal enum K
    {
        Bg = 0,
        BH = 1,
        Bh = 2,
        BI = 3,
    }
}
