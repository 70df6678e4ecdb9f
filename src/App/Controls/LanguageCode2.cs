namespace App.Controls
{
    /// <summary>
    /// Explicit values; keep them stable.
    /// </summary>
    internal enum LanguageCode2
    {
        Language0 = 0,
        Language1 = 1,
        Language2 = 2,
        Language3 = 3,
    }
}
