namespace Dictation2
{
    /// <summary>
    /// The caller a presented token belongs to. The secret itself is never kept here.
    /// </summary>
    internal sealed class LookupResult
    {
        public LookupResult(string principal, string label, bool legacy)
        {
            Principal = principal;
            Label = label;
            Legacy = legacy;
        }

        public string Principal { get; }
        public string Label { get; }

        /// <summary>True for the shared legacy token rather than a per-client entry.</summary>
        public bool Legacy { get; }
    }
}
