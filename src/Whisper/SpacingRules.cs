/*
 * Decides whether a space belongs between two joined text fragments by looking at the boundary
 * characters, treating CJK and full-width characters differently from the rest.
 */
namespace Whisper
{
    internal static class SpacingRules
    {
        /// <summary>
        /// Two CJK boundary characters give false. A CJK end followed by "a b" gives true, because
        /// the right fragment has a space after its first character. A "." followed by a CJK start
        /// gives true. For other characters, two character lists decide.
        /// </summary>
        public static bool NeedsSpaceBetween(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
            char end = left[left.Length - 1], start = right[0];
            if (char.IsWhiteSpace(end) || char.IsWhiteSpace(start)) return false;
            bool cjkEnd = IsCjkCharacter(end), cjkStart = IsCjkCharacter(start);
            if (cjkEnd && cjkStart) return false;
            if (cjkEnd) return !IsFullWidthForm(end) && right.IndexOf(' ') > 0;
            if (cjkStart) return IsSentenceTerminator(end) || left.IndexOf(' ') > 0;
            return Strings.StringTable.alC().IndexOf(start) < 0 && Strings.StringTable.alc().IndexOf(end) < 0;
        }

        internal static bool IsCjkCharacter(char c)
        {
            return IsFullWidthForm(c) || (c >= '\u3040' && c <= '\u30ff') || (c >= '\u31f0' && c <= '\u31ff') || (c >= '\u3400' && c <= '\u4dbf') || (c >= '\u4e00' && c <= '\u9fff') || (c >= '\uf900' && c <= '\ufaff');
        }

        internal static bool IsFullWidthForm(char c) { return (c >= '\u3000' && c <= '\u303f') || (c >= '\uff00' && c <= '\uffef'); }

        internal static bool IsSentenceTerminator(char c)
        {
            return c == '.' || c == '!' || c == '?' || c == '\u3002' || c == '\uff01' || c == '\uff1f';
        }
    }
}
