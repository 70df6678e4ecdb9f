namespace Dictation
{
    /// <summary>
    /// Holds back one edit (a segment replacement or a text insertion) so the next one can be
    /// applied after it in order.
    /// </summary>
    internal sealed class InputBuffer
    {
        private bool hasEdit;
        private bool heldIsSegment;
        private string heldText;

        /// <summary>Holds the new edit and hands back the one held before it, if any.</summary>
        public bool Hold(bool isSegment, string text, out bool previousIsSegment, out string previousText)
        {
            bool hadEdit = TryTake(out previousIsSegment, out previousText);
            hasEdit = true;
            heldIsSegment = isSegment;
            heldText = text;
            return hadEdit;
        }

        /// <summary>Takes the held edit out; false when none is held.</summary>
        public bool TryTake(out bool isSegment, out string text)
        {
            isSegment = heldIsSegment;
            text = heldText;
            bool hadEdit = hasEdit;
            Clear();
            return hadEdit;
        }

        public void Clear()
        {
            hasEdit = false;
            heldIsSegment = false;
            heldText = null;
        }
    }
}
