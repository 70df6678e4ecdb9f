/*
 * Immutable pair of a language code and its display name; the setters are private, so only the
 * constructor assigns them. ToString returns the display name, which is the text list and combo
 * controls show for the item.
 */
namespace App.Licensing
{
    internal sealed class LanguageOption
    {
        private string code;

        private string displayName;

        public LanguageOption(string code, string displayName)
        {
            Code = code;
            DisplayName = displayName;
        }

        public string Code
        {
            get
            {
                return code;
            }

            private set
            {
                code = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return displayName;
            }

            private set
            {
                displayName = value;
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
