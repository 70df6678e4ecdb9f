/*
 * Holds the set of enabled dictation language codes and an optional KeySequence, stores them as a
 * three-field text file, and answers language-cycling and shortcut-overlap questions. Every code
 * passes through LanguageCatalog.FindOption, so only codes the catalog knows are kept, in the
 * catalog's own spelling, and the set is never empty. Load falls back to defaults for a malformed
 * or unreadable file and replaces an all-languages list saved under one of its two accepted tags.
 * Save writes a temporary file and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using App.Licensing;

namespace App
{
    /// The dictation languages the user has enabled and the shortcut that
    /// cycles through them, persisted to a small settings file.
    internal sealed class LanguageSettings
    {
        /// <summary>
        /// Case-insensitive set of catalog codes; the constructor guarantees it is never empty.
        /// </summary>
        private readonly HashSet<string> enabledLanguages;

        /// Shortcut that switches to the next enabled dictation language.
        public KeySequence Shortcut { get; private set; }

        public static LanguageSettings CreateDefault(string currentLanguageCode = null)
        {
            List<string> defaults = new List<string>();
            // Defaults are the UI culture's language, one fixed code and the current language if
            // the catalog knows it; the constructor drops duplicates and unknown codes.
            defaults.Add(LanguageCatalog.GetUiCultureCode());
            defaults.Add(Strings.StringTable.GetString640());
            List<string> codes = defaults;
            if (LanguageCatalog.FindOption(currentLanguageCode) != null)
            {
                codes.Add(currentLanguageCode);
            }

            return new LanguageSettings(codes, null);
        }

        public LanguageSettings(IEnumerable<string> enabledLanguageCodes, KeySequence shortcut)
        {
            enabledLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string code in enabledLanguageCodes)
            {
                LanguageOption language = LanguageCatalog.FindOption(code);
                if (language != null)
                {
                    // Stores language.Code rather than the input string, so the set holds the
                    // catalog's spelling.
                    enabledLanguages.Add(language.Code);
                }
            }

            if (enabledLanguages.Count == 0)
            {
                throw new ArgumentException(Strings.StringTable.GetString638());
            }

            // Keeps a clone rather than the caller's instance.
            Shortcut = shortcut == null ? null : shortcut.Clone();
        }


        public System.Collections.Generic.IList<LanguageOption> VisibleLanguages
        {
            get
            {
                // Built fresh on each call in catalog order, not in the order the codes were
                // given; only DictationOptions entries appear.
                List<LanguageOption> visible = new List<LanguageOption>();
                foreach (LanguageOption language in LanguageCatalog.DictationOptions)
                {
                    if (enabledLanguages.Contains(language.Code))
                    {
                        visible.Add(language);
                    }
                }

                return visible.AsReadOnly();
            }
        }

        public bool IsEnabled(string languageCode)
        {
            // A null code is replaced with a fixed string before the lookup.
            return enabledLanguages.Contains(languageCode ?? Strings.StringTable.GetString639());
        }

        public string NextLanguage(string currentCode)
        {
            IList<LanguageOption> visible = VisibleLanguages;
            for (int i = 0; i < visible.Count; i++)
            {
                if (string.Equals(visible[i].Code, currentCode, StringComparison.OrdinalIgnoreCase))
                {
                    // Wraps around, so the first visible language follows the last; a code not in
                    // the list also yields the first.
                    return visible[(i + 1) % visible.Count].Code;
                }
            }

            return visible[0].Code;
        }


        /// Falls back to the defaults when the file is missing, unreadable
        /// or malformed.
        public static LanguageSettings Load(string path, string currentLanguageCode = null)
        {
            try
            {
                // Expected content: a format tag, a shortcut that may be empty and the
                // ';'-separated codes, joined by '|'; the whole file is trimmed first.
                string[] lines = File.ReadAllText(path).Trim().Split('|');
                KeySequence shortcut = null;
                // A wrong field count, an unknown tag or a non-empty shortcut that fails to parse
                // all fall back to the defaults.
                if (lines.Length != 3
                    || (lines[0] != Strings.StringTable.GetString530() && lines[0] != Strings.StringTable.GetString641())
                    || (lines[1].Length > 0 && !KeySequence.TryParse(lines[1], out shortcut)))
                {
                    return CreateDefault(currentLanguageCode);
                }

                LanguageSettings parsed = new LanguageSettings(lines[2].Split(';'), shortcut);
                // Under the first tag, a list that enables every dictation language is replaced by
                // the defaults, while the stored shortcut is kept.
                if (lines[0] == Strings.StringTable.GetString530()
                    && parsed.VisibleLanguages.Count == LanguageCatalog.DictationOptions.Count)
                {
                    List<LanguageOption> migrated = new List<LanguageOption>(
                        CreateDefault(currentLanguageCode).VisibleLanguages);
                    return new LanguageSettings(
                        migrated.ConvertAll<string>(delegate(LanguageOption language) { return language.Code; })
                        , shortcut);
                }

                return parsed;
            }
            catch (IOException)
            {
                return CreateDefault(currentLanguageCode);
            }
            catch (UnauthorizedAccessException)
            {
                return CreateDefault(currentLanguageCode);
            }
            catch (ArgumentException)
            {
                return CreateDefault(currentLanguageCode);
            }
        }


        public void Save(string path)
        {
            // Codes are saved in catalog order.
            List<string> visible = new List<string>();
            foreach (LanguageOption language in VisibleLanguages)
            {
                visible.Add(language.Code);
            }

            string content = Strings.StringTable.GetString642() + (Shortcut == null
                ? Strings.StringTable.GetString639() : Shortcut.Serialize()) + Strings.StringTable.GetString643() + string.Join(Strings.StringTable.GetString644(), visible.ToArray());
            // The content goes to a uniquely named file beside the target and then replaces it in
            // one step with File.Replace, or with File.Move when no target exists yet.
            string temporary = path + Strings.StringTable.GetString62() + Guid.NewGuid().ToString(Strings.StringTable.GetString94())
                + Strings.StringTable.GetString8();
            try
            {
                File.WriteAllText(temporary, content, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                // Removes the temporary file when writing or replacing failed and left it behind.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }



        /// True only when two shortcuts are the same, or when one is
        /// exactly contained in the other. Key order still matters
        /// because those are different shortcuts.
        public static bool ContainsSequence(KeySequence first, KeySequence second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            KeySequence shorter = first.Count <= second.Count ? first : second;
            KeySequence longer = first.Count <= second.Count ? second : first;
            // Slides the shorter sequence over the longer one: lengths 1 and 3 test offsets 0, 1
            // and 2, while equal lengths test only offset 0.
            for (int offset = 0; offset <= longer.Count - shorter.Count; offset++)
            {
                bool contained = true;
                for (int i = 0; i < shorter.Count; i++)
                {
                    if (!KeysMatch(shorter[i], longer[offset + i]))
                    {
                        contained = false;
                        break;
                    }
                }

                if (contained)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool KeysMatch(KeyStroke first, KeyStroke second)
        {
            if (first.Modifiers == second.Modifiers && first.KeyCode == second.KeyCode)
            {
                return true;
            }

            // A stroke that holds only a modifier flag matches a stroke with no modifiers whose
            // key ModifierForKey maps to that flag; the check runs in both directions.
            if (first.KeyCode == 0 && second.Modifiers == 0)
            {
                return first.Modifiers == KeyStroke.ModifierForKey(second.KeyCode);
            }

            return second.KeyCode == 0 && first.Modifiers == 0
                && second.Modifiers == KeyStroke.ModifierForKey(first.KeyCode);
        }
    }
}
