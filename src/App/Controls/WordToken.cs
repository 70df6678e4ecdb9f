namespace App.Controls
{
    /// <summary>A word of a text: its UTF-16 span (End exclusive) and its comparison key.</summary>
    internal sealed class WordToken
    {
        public WordToken(int start, int end, string key)
        {
            Start = start;
            End = end;
            Key = key;
        }

        public int Start { get; private set; }
        public int End { get; private set; }
        public string Key { get; private set; }
    }
}
