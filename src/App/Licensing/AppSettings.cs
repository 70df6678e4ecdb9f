/*
 * Keeps the user's dictation settings as an immutable value and moves them to and from a one-line
 * text file. Every instance comes from the main constructor, which checks the key sequence,
 * silence timeout, dictation language, transcription mode and UI language, and throws on the first
 * failure. The Clone, With*, Copy* and As* methods build their copies through that constructor and
 * then put HistoryEnabled back, because the constructor always sets it to true. Save writes the
 * Serialize output to a temporary file and swaps it into place. Load reads the file back through
 * TryParse and falls back to CreateDefault when anything fails.
 */
using System;
using System.Globalization;
using System.IO;
using Strings;
using DraraNex;
using Whisper;

namespace App.Licensing
{
    /// <summary>
    /// Impostazioni persistite dall'utente: quali tasti usare per dettare,
    /// quanto tollerare di silenzio prima di chiudere da solo, in quale lingua
    /// parlare, se dettare in locale oppure a un server remoto, in quale lingua
    /// è scritta l'interfaccia e se DraraNex deve partire con Windows.
    ///
    /// È un valore immutabile: le modifiche producono copie tramite i metodi <c>With*</c>.
    /// </summary>
    internal sealed class AppSettings
    {
        /// <summary>Soglia predefinita di silenzio prima dello stop in automatico.</summary>
        public const int DefaultSilenceTimeoutMilliseconds = 3000;

        /// <summary>Minimo accettato dalla soglia di silenzio.</summary>
        public const int MinSilenceTimeoutMilliseconds = 250;

        /// <summary>Massimo accettato dalla soglia di silenzio.</summary>
        public const int MaxSilenceTimeoutMilliseconds = 30 * 1000;

        /// <summary>Codice del rilevamento automatico della lingua.</summary>
        public const string AutoLanguageCode = "auto";

        /// <summary>La correzione finale premium è attiva in modo predefinito.</summary>
        public const bool DefaultPremiumFinalCorrectionEnabled = true;

        private const int DoublePressCollectionMilliseconds = 10;

        public ShortcutMode Mode { get; private set; }
        /// <summary>
        /// Always the first stroke of ShortcutSequence, cloned in the constructor; AsToggleMode and
        /// DescribeShortcut depend on the two staying consistent.
        /// </summary>
        public KeyStroke Shortcut { get; private set; }
        public KeySequence ShortcutSequence { get; private set; }
        public int SilenceTimeoutMilliseconds { get; private set; }
        public string LanguageCode { get; private set; }
        public TranscriptionMode TranscriptionMode { get; private set; }
        public string UiLanguage { get; private set; }
        public bool StartWithWindows { get; private set; }
        public bool KeepAudioRecordings { get; private set; }
        /// <summary>
        /// No constructor takes this value; the constructor sets it to true, so each copying method
        /// must assign it again after construction.
        /// </summary>
        public bool HistoryEnabled { get; private set; }
        public bool PremiumFinalCorrectionEnabled { get; private set; }

        // Preserva gli altri campi e cambia solo cronologia e conservazione delle registrazioni.
        internal AppSettings CloneWithHistoryAndRecordings(bool enabled, bool keepAudioRecordings)
        {
            // Goes through the full constructor, so every other field is validated again; an
            // invalid state can't leak into the copy.
            AppSettings settings = new AppSettings(Mode, ShortcutSequence, SilenceTimeoutMilliseconds, LanguageCode, TranscriptionMode, UiLanguage, StartWithWindows, keepAudioRecordings, PremiumFinalCorrectionEnabled);
            settings.HistoryEnabled = enabled;
            return settings;
        }

        /// <summary>
        /// The shorter constructors only fill in defaults and chain down to the main constructor,
        /// which does all the validation.
        /// </summary>
        public AppSettings(ShortcutMode mode, KeyStroke combination)
            : this(mode, combination, DefaultSilenceTimeoutMilliseconds, StringTable.GetString852(), TranscriptionMode.Local)
        {
        }

        public AppSettings(ShortcutMode mode, KeyStroke combination, int silenceTimeoutMilliseconds)
            : this(mode, combination, silenceTimeoutMilliseconds, StringTable.GetString852(), TranscriptionMode.Local)
        {
        }

        public AppSettings(ShortcutMode mode, KeyStroke combination, int silenceTimeoutMilliseconds, string languageCode)
            : this(mode, combination, silenceTimeoutMilliseconds, languageCode, TranscriptionMode.Local)
        {
        }

        public AppSettings(ShortcutMode mode, KeyStroke combination, int silenceTimeoutMilliseconds, string languageCode, TranscriptionMode transcriptionMode)
            : this(mode, combination, silenceTimeoutMilliseconds, languageCode, transcriptionMode, StringTable.GetString663())
        {
        }

        public AppSettings(ShortcutMode mode, KeyStroke combination, int silenceTimeoutMilliseconds, string languageCode, TranscriptionMode transcriptionMode, string uiLanguage)
            : this(mode, combination, silenceTimeoutMilliseconds, languageCode, transcriptionMode, uiLanguage, true)
        {
        }

        public AppSettings(ShortcutMode mode, KeyStroke combination, int silenceTimeoutMilliseconds, string languageCode, TranscriptionMode transcriptionMode, string uiLanguage, bool startWithWindows)
            : this(mode, combination, silenceTimeoutMilliseconds, languageCode, transcriptionMode, uiLanguage, startWithWindows, false)
        {
        }

        public AppSettings(ShortcutMode mode, KeyStroke combination, int silenceTimeoutMilliseconds, string languageCode, TranscriptionMode transcriptionMode, string uiLanguage, bool startWithWindows, bool keepAudioRecordings)
            : this(mode, new KeySequence(combination), silenceTimeoutMilliseconds, languageCode, transcriptionMode, uiLanguage, startWithWindows, keepAudioRecordings)
        {
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws, so a bad key sequence is
        /// reported before a bad timeout or language.
        /// </summary>
        public AppSettings(ShortcutMode mode, KeySequence sequence, int silenceTimeoutMilliseconds, string languageCode, TranscriptionMode transcriptionMode, string uiLanguage, bool startWithWindows, bool keepAudioRecordings, bool premiumFinalCorrectionEnabled = true)
        {
            if (sequence == null || !sequence.IsValid)
            {
                throw new ArgumentException(StringTable.GetString853(), StringTable.GetString854());
            }
            if (!IsValidSilenceTimeout(silenceTimeoutMilliseconds))
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString855());
            }
            if (!LanguageCatalog.IsSupported(languageCode))
            {
                throw new ArgumentException(StringTable.GetString856(), StringTable.GetString857());
            }
            if (!Enum.IsDefined(typeof(TranscriptionMode), transcriptionMode))
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString858());
            }
            string normalizedUiLanguage = NormalizeLanguageCode(uiLanguage);
            if (normalizedUiLanguage == null)
            {
                throw new ArgumentException(StringTable.GetString859(), StringTable.GetString860());
            }

            Mode = mode;
            // Takes its own Clone of the sequence, so this value doesn't share the caller's
            // KeySequence instance.
            ShortcutSequence = sequence.Clone();
            Shortcut = ShortcutSequence[0].Clone();
            SilenceTimeoutMilliseconds = silenceTimeoutMilliseconds;
            LanguageCode = LanguageCatalog.ResolveCode(languageCode);
            // Any mode other than RemoteServer or Cloud is stored as Local, so Automatic never
            // survives construction; for example, TryParse's default of Automatic ends up as
            // Local.
            TranscriptionMode = transcriptionMode == TranscriptionMode.RemoteServer || transcriptionMode == TranscriptionMode.Cloud ? transcriptionMode : TranscriptionMode.Local;
            UiLanguage = normalizedUiLanguage;
            StartWithWindows = startWithWindows;
            KeepAudioRecordings = keepAudioRecordings;
            // Reset here on every construction; callers that copy settings must restore the
            // previous value afterwards.
            HistoryEnabled = true;
            PremiumFinalCorrectionEnabled = premiumFinalCorrectionEnabled;
        }

        /// <summary>Riconosce un codice valido e lo riporta in minuscolo; null altrimenti.</summary>
        internal static string NormalizeLanguageCode(string code)
        {
            if (code == null)
            {
                return null;
            }
            // Trimming and lower-casing happen first, so " IT " and "it" reach the same
            // comparisons below.
            string candidate = code.Trim().ToLowerInvariant();
            if (candidate == StringTable.GetString663() || candidate == StringTable.GetString574() || candidate == StringTable.GetString664())
            {
                return candidate;
            }
            // Two aliases fold onto a single canonical code, so either one is stored the same way.
            if (candidate == StringTable.GetString861() || candidate == StringTable.GetString862())
            {
                return StringTable.GetString863();
            }
            // A code that is valid only as a dictation language maps to the same value the
            // constructors use as their default UI language.
            if (LanguageCatalog.IsDictationCode(candidate))
            {
                return StringTable.GetString663();
            }
            LanguageOption language = LanguageCatalog.FindOption(candidate);
            // A last lookup in the language catalog; null tells the constructor to throw
            // ArgumentException.
            return language == null ? null : language.Code;
        }

        /// <summary>Primo avvio o configurazione corrotta: riparte dalle impostazioni di fabbrica.</summary>
        public static AppSettings CreateDefault()
        {
            // One system culture code serves as both the dictation language and the UI language,
            // and both pass the constructor's checks; a code that LanguageCatalog.IsSupported or
            // NormalizeLanguageCode rejects makes this call throw.
            string systemLanguage = LanguageCatalog.GetUiCultureCode();
            KeyStroke leftControl = new KeyStroke(RecordingOptions.None, 0x0A2);
            // A two-stroke sequence of the same keystroke (key code 0xA2, no modifiers) under
            // Toggle mode; WithNormalizedImplicitDoublePressSequence builds the same sequence for
            // some legacy files.
            KeyStroke[] strokes = new KeyStroke[] { leftControl, leftControl };
            return new AppSettings(ShortcutMode.Toggle, new KeySequence(strokes), DefaultSilenceTimeoutMilliseconds, systemLanguage, TranscriptionMode.Local, systemLanguage, true, false, true);
        }

        public AppSettings Clone()
        {
            AppSettings clone = new AppSettings(Mode, ShortcutSequence, SilenceTimeoutMilliseconds, LanguageCode, TranscriptionMode, UiLanguage, StartWithWindows, KeepAudioRecordings, PremiumFinalCorrectionEnabled);
            // Restored after construction because the constructor always resets it to true.
            clone.HistoryEnabled = HistoryEnabled;
            return clone;
        }

        internal AppSettings WithLanguageCode(string code)
        {
            // The UI language follows the dictation language except when the code equals one
            // particular table value, compared case-insensitively; then only the dictation
            // language changes.
            return CopyWithLanguage(code, !string.Equals(code, StringTable.GetString663(), StringComparison.OrdinalIgnoreCase));
        }

        internal AppSettings CopyWithLanguage(string code, bool alsoUiLanguage = false)
        {
            // When alsoUiLanguage is true the same code must also pass NormalizeLanguageCode,
            // otherwise the constructor throws.
            AppSettings settings = new AppSettings(Mode, ShortcutSequence, SilenceTimeoutMilliseconds, code, TranscriptionMode, alsoUiLanguage ? code : UiLanguage, StartWithWindows, KeepAudioRecordings, PremiumFinalCorrectionEnabled);
            settings.HistoryEnabled = HistoryEnabled;
            return settings;
        }

        internal AppSettings WithSilenceTimeout(int timeoutMilliseconds)
        {
            // A timeout outside 0 or 250–30000 ms throws ArgumentOutOfRangeException here, not
            // when the file is saved.
            AppSettings settings = new AppSettings(Mode, ShortcutSequence, timeoutMilliseconds, LanguageCode, TranscriptionMode, UiLanguage, StartWithWindows, KeepAudioRecordings, PremiumFinalCorrectionEnabled);
            settings.HistoryEnabled = HistoryEnabled;
            return settings;
        }

        internal AppSettings WithTranscriptionMode(TranscriptionMode transcriptionMode)
        {
            AppSettings settings = new AppSettings(Mode, ShortcutSequence, SilenceTimeoutMilliseconds, LanguageCode, transcriptionMode, UiLanguage, StartWithWindows, KeepAudioRecordings, PremiumFinalCorrectionEnabled);
            settings.HistoryEnabled = HistoryEnabled;
            return settings;
        }

        internal AppSettings WithPremiumFinalCorrection(bool premiumFinalCorrectionEnabled)
        {
            AppSettings settings = new AppSettings(Mode, ShortcutSequence, SilenceTimeoutMilliseconds, LanguageCode, TranscriptionMode, UiLanguage, StartWithWindows, KeepAudioRecordings, premiumFinalCorrectionEnabled);
            settings.HistoryEnabled = HistoryEnabled;
            return settings;
        }

        internal bool DiffersInTranscriptionTarget(AppSettings other)
        {
            // A null other counts as different; language codes are compared case-insensitively, so
            // "EN" and "en" match.
            return other == null || other.TranscriptionMode != TranscriptionMode || !string.Equals(other.LanguageCode, LanguageCode, StringComparison.OrdinalIgnoreCase);
        }

        internal AppSettings AsToggleMode()
        {
            if (Mode == ShortcutMode.Toggle)
            {
                // Returns the same instance, not a copy; this is harmless only because the type is
                // immutable.
                return this;
            }
            // A DoublePress setting is rebuilt from its first stroke through KeySequence.Create; a
            // Hold setting keeps its sequence unchanged.
            AppSettings settings = new AppSettings(ShortcutMode.Toggle, Mode == ShortcutMode.DoublePress ? KeySequence.Create(Mode, Shortcut) : ShortcutSequence, SilenceTimeoutMilliseconds, LanguageCode, TranscriptionMode, UiLanguage, StartWithWindows, KeepAudioRecordings, PremiumFinalCorrectionEnabled);
            settings.HistoryEnabled = HistoryEnabled;
            return settings;
        }

        /// <summary>Riga descrittiva del comando: metodo e tasti.</summary>
        public string DescribeShortcut()
        {
            string key = ShortcutSequence.Describe();
            switch (Mode)
            {
                case ShortcutMode.Hold:
                    return string.Format(Localizer.Translate(StringTable.GetString864(), StringTable.GetString865()), key);
                case ShortcutMode.Toggle:
                    return string.Format(Localizer.Translate(StringTable.GetString866(), StringTable.GetString867()), key);
                case ShortcutMode.DoublePress:
                // Any mode value not matched above gets the DoublePress text.
                default:
                    return string.Format(Localizer.Translate(StringTable.GetString868(), StringTable.GetString869()), key);
            }
        }

        internal string Serialize()
        {
            string separator = StringTable.GetString643();
            // The field order must match the indexes LoadSequence reads: 0 header, 1 mode, 2
            // sequence, 3 fixed marker, 4 timeout, 5 language, 6 transcription mode, 7 UI
            // language, 8–11 flags.
            string[] fields = new string[12];
            fields[0] = StringTable.GetString870();
            // Mode and transcription mode are written as numbers with the invariant culture, so
            // saved files read back the same on any system locale.
            fields[1] = ((int)Mode).ToString(CultureInfo.InvariantCulture);
            fields[2] = ShortcutSequence.Serialize();
            fields[3] = StringTable.GetString871();
            fields[4] = SilenceTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture);
            fields[5] = LanguageCode;
            fields[6] = ((int)TranscriptionMode).ToString(CultureInfo.InvariantCulture);
            fields[7] = UiLanguage;
            // bool.ToString gives "True" or "False", which bool.TryParse in LoadSequence reads
            // back.
            fields[8] = StartWithWindows.ToString();
            fields[9] = KeepAudioRecordings.ToString();
            fields[10] = HistoryEnabled.ToString();
            fields[11] = PremiumFinalCorrectionEnabled.ToString();
            return string.Join(separator, fields);
        }

        internal static bool TryParse(string content, out AppSettings settings)
        {
            settings = null;
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }
            string text = content.Trim();
            // The split uses the separator Serialize joins with, so a language code or sequence
            // text containing it would shift every later field.
            string[] parts = text.Split(new string[] { StringTable.GetString643() }, StringSplitOptions.None);
            // Formats with 10, 11 or 12 fields and one of the listed headers hold a full key
            // sequence and go to LoadSequence; && binds tighter than ||, so each length is paired
            // with its own header.
            if (parts.Length == 10 && parts[0] == StringTable.GetString872() || parts.Length == 11 && parts[0] == StringTable.GetString873() || parts.Length == 12 && (parts[0] == StringTable.GetString874() || parts[0] == StringTable.GetString870()))
            {
                return LoadSequence(parts, out settings);
            }
            ShortcutMode mode;
            int modifiers;
            int virtualKeyCode;
            // Defaults for fields that older layouts don't contain; a 4-field file keeps all of
            // them.
            int timeout = DefaultSilenceTimeoutMilliseconds;
            string language = StringTable.GetString852();
            TranscriptionMode transcriptionMode = TranscriptionMode.Automatic;
            string uiLanguage = StringTable.GetString663();
            bool startWithWindows = true;
            bool keepAudioRecordings = false;
            bool basicSettingsValid = parts.Length == 4 && parts[0] == StringTable.GetString530();
            int rawSeconds = 0;
            // In the 5-field layout the timeout is in seconds and must be 0 or 5–120.
            bool timeoutValid = parts.Length == 5 && parts[0] == StringTable.GetString641() && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out rawSeconds) && IsValidSilenceTimeoutSeconds(rawSeconds);
            // Each later check tests the length and header first, so short-circuiting lets only
            // the matching layout write into timeout.
            bool millisecondsValid = parts.Length == 6 && parts[0] == StringTable.GetString875() && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout);
            bool languageValid = parts.Length == 6 && parts[0] == StringTable.GetString876() && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout) && LanguageCatalog.NormalizeDictationCode(parts[5]) != null;
            TranscriptionMode loadedTranscriptionMode = TranscriptionMode.Automatic;
            bool hasTranscriptionMode = false;
            // Field 6 is read only when the array is long enough, so shorter layouts never index
            // past their end.
            if (parts.Length == 7 || parts.Length == 8 || parts.Length == 9 || parts.Length == 10 || parts.Length == 11)
            {
                hasTranscriptionMode = TryParseTranscriptionMode(parts[6], out loadedTranscriptionMode);
            }
            bool transcriptionModeValid = parts.Length == 7 && parts[0] == StringTable.GetString877() && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout) && LanguageCatalog.NormalizeDictationCode(parts[5]) != null && hasTranscriptionMode;
            bool uiLanguageSettingsValid = parts.Length == 8 && parts[0] == StringTable.GetString878() && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout) && LanguageCatalog.NormalizeDictationCode(parts[5]) != null && hasTranscriptionMode && NormalizeLanguageCode(parts[7]) != null;
            bool loadedStartWithWindows = false;
            bool startupSettingsValid = parts.Length == 9 && parts[0] == StringTable.GetString879() && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout) && LanguageCatalog.NormalizeDictationCode(parts[5]) != null && hasTranscriptionMode && NormalizeLanguageCode(parts[7]) != null && bool.TryParse(parts[8], out loadedStartWithWindows);
            bool loadedKeepAudioRecordings = false;
            bool audioSettingsValid = parts.Length == 10 && parts[0] == StringTable.GetString880() && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout) && LanguageCatalog.NormalizeDictationCode(parts[5]) != null && hasTranscriptionMode && NormalizeLanguageCode(parts[7]) != null && bool.TryParse(parts[8], out loadedStartWithWindows) && bool.TryParse(parts[9], out loadedKeepAudioRecordings);
            bool historyEnabled = true;
            bool historySettingsValid = parts.Length == 11 && parts[0] == StringTable.GetString873() && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout) && LanguageCatalog.NormalizeDictationCode(parts[5]) != null && hasTranscriptionMode && NormalizeLanguageCode(parts[7]) != null && bool.TryParse(parts[8], out loadedStartWithWindows) && bool.TryParse(parts[9], out loadedKeepAudioRecordings) && bool.TryParse(parts[10], out historyEnabled);
            if (timeoutValid)
            {
                timeout = rawSeconds == 10 ? DefaultSilenceTimeoutMilliseconds : rawSeconds * 1000;
            }
            if (languageValid)
            {
                language = LanguageCatalog.NormalizeDictationCode(parts[5]);
            }
            if (millisecondsValid)
            {
                // In the 6-field layout with this header, field 5 holds a transcription target,
                // not a language; an unknown value makes the layout invalid.
                if (parts[5].Equals(StringTable.GetString881(), StringComparison.OrdinalIgnoreCase))
                {
                    transcriptionMode = TranscriptionMode.RemoteServer;
                }
                else if (parts[5].Equals(StringTable.GetString882(), StringComparison.OrdinalIgnoreCase))
                {
                    transcriptionMode = TranscriptionMode.Local;
                }
                else
                {
                    millisecondsValid = false;
                }
            }
            if (transcriptionModeValid)
            {
                language = LanguageCatalog.NormalizeDictationCode(parts[5]);
                transcriptionMode = loadedTranscriptionMode;
            }
            if (uiLanguageSettingsValid)
            {
                language = LanguageCatalog.NormalizeDictationCode(parts[5]);
                transcriptionMode = loadedTranscriptionMode;
                uiLanguage = NormalizeLanguageCode(parts[7]);
            }
            if (startupSettingsValid)
            {
                language = LanguageCatalog.NormalizeDictationCode(parts[5]);
                transcriptionMode = loadedTranscriptionMode;
                uiLanguage = NormalizeLanguageCode(parts[7]);
                startWithWindows = loadedStartWithWindows;
            }
            // Later blocks overwrite earlier ones, but only one flag can be true because each
            // pairs a unique length with a header.
            if (audioSettingsValid || historySettingsValid)
            {
                language = LanguageCatalog.NormalizeDictationCode(parts[5]);
                transcriptionMode = loadedTranscriptionMode;
                uiLanguage = NormalizeLanguageCode(parts[7]);
                startWithWindows = loadedStartWithWindows;
                keepAudioRecordings = loadedKeepAudioRecordings;
            }
            // Values above the maximum are capped, not rejected; values from 1 to 249 still fail
            // the range check below.
            timeout = Math.Min(MaxSilenceTimeoutMilliseconds, timeout);
            // Modifiers must fit in the low four bits and the key code must be 0–0xFE; for
            // example, modifiers 16 fail because 16 & ~0xF is 16.
            if (!basicSettingsValid && !timeoutValid && !millisecondsValid && !languageValid && !transcriptionModeValid && !uiLanguageSettingsValid && !startupSettingsValid && !audioSettingsValid && !historySettingsValid || !TryParseMode(parts[1], out mode) || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out modifiers) || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out virtualKeyCode) || !Enum.IsDefined(typeof(ShortcutMode), mode) || modifiers < 0 || (modifiers & ~0xF) != 0 || virtualKeyCode < 0 || virtualKeyCode > 0xFE || !IsValidSilenceTimeout(timeout) || !LanguageCatalog.IsSupported(language))
            {
                return false;
            }
            KeyStroke combination = new KeyStroke((RecordingOptions)modifiers, virtualKeyCode);
            if (!combination.IsValid)
            {
                return false;
            }
            // Legacy DoublePress becomes Toggle with a sequence built by KeySequence.Create;
            // premium final correction is always on, because older layouts don't store it.
            settings = new AppSettings(mode == ShortcutMode.DoublePress ? ShortcutMode.Toggle : mode, KeySequence.Create(mode, combination), timeout, language, transcriptionMode, uiLanguage, startWithWindows, keepAudioRecordings, true).CloneWithHistoryAndRecordings(historyEnabled, keepAudioRecordings);
            // Always treated as legacy, since every layout that reaches this point is an older
            // format.
            settings = WithNormalizedImplicitDoublePressSequence(settings, true);
            return true;
        }

        private static bool LoadSequence(string[] fields, out AppSettings settings)
        {
            settings = null;
            ShortcutMode mode;
            KeySequence sequence;
            int timeout;
            TranscriptionMode transcriptionMode;
            bool startWithWindows;
            bool keepAudioRecordings;
            bool premiumFinalCorrectionEnabled = true;
            // Fields 5 and 7 can be read before any validation because every layout routed here
            // has at least 10 fields.
            string uiLanguage = NormalizeLanguageCode(fields[7]);
            string language = LanguageCatalog.NormalizeDictationCode(fields[5]);
            // Field 3 must equal the fixed marker that Serialize writes, which catches files whose
            // fields have shifted.
            if (!TryParseMode(fields[1], out mode) || !Enum.IsDefined(typeof(ShortcutMode), mode) || !KeySequence.TryParse(fields[2], out sequence) || fields[3] != StringTable.GetString871() || !int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeout) || !IsValidSilenceTimeout(timeout) || language == null || !TryParseTranscriptionMode(fields[6], out transcriptionMode) || uiLanguage == null || !bool.TryParse(fields[8], out startWithWindows) || !bool.TryParse(fields[9], out keepAudioRecordings))
            {
                return false;
            }
            if (mode == ShortcutMode.DoublePress)
            {
                // DoublePress is stored as Toggle with a sequence rebuilt from the first stroke,
                // matching AsToggleMode.
                sequence = KeySequence.Create(mode, sequence[0]);
                mode = ShortcutMode.Toggle;
            }
            // Hold mode accepts only a single-stroke sequence; a longer one rejects the whole
            // file.
            if (mode == ShortcutMode.Hold && sequence.Count != 1)
            {
                return false;
            }
            bool historyEnabled = true;
            // Fields 10 and 11 are optional by length; when they are missing, history and premium
            // correction default to true, but a present and unparsable value fails the load.
            if (fields.Length > 10 && !bool.TryParse(fields[10], out historyEnabled))
            {
                return false;
            }
            if (fields.Length > 11 && !bool.TryParse(fields[11], out premiumFinalCorrectionEnabled))
            {
                return false;
            }
            settings = new AppSettings(mode, sequence, timeout, language, transcriptionMode, uiLanguage, startWithWindows, keepAudioRecordings, premiumFinalCorrectionEnabled).CloneWithHistoryAndRecordings(historyEnabled, keepAudioRecordings);
            // Only files whose header differs from the current one are treated as legacy.
            settings = WithNormalizedImplicitDoublePressSequence(settings, fields[0] != StringTable.GetString870());
            return true;
        }

        private static AppSettings WithNormalizedImplicitDoublePressSequence(AppSettings settings, bool isLegacyFormat)
        {
            // Applies only to legacy Toggle settings with exactly two strokes; anything else is
            // returned unchanged.
            if (!isLegacyFormat || settings == null || settings.Mode != ShortcutMode.Toggle || settings.ShortcutSequence.Count != 2)
            {
                return settings;
            }
            for (int index = 0; index < 2; index++)
            {
                KeyStroke step = settings.ShortcutSequence[index];
                // Both strokes must have only the Option1 modifier and key code 0; any other
                // stroke leaves the settings as they are.
                if (step.Modifiers != RecordingOptions.Option1 || step.KeyCode != 0)
                {
                    return settings;
                }
            }
            KeyStroke combination = new KeyStroke(RecordingOptions.None, 0x0A2);
            KeyStroke[] strokes = new KeyStroke[] { combination, combination };
            // The match is replaced with the same two-stroke sequence that CreateDefault uses, and
            // the history and recording flags are kept.
            return new AppSettings(settings.Mode, new KeySequence(strokes), settings.SilenceTimeoutMilliseconds, settings.LanguageCode, settings.TranscriptionMode, settings.UiLanguage, settings.StartWithWindows, settings.KeepAudioRecordings, settings.PremiumFinalCorrectionEnabled).CloneWithHistoryAndRecordings(settings.HistoryEnabled, settings.KeepAudioRecordings);
        }

        private static bool IsValidSilenceTimeout(int milliseconds)
        {
            // Zero is accepted on its own; otherwise the range 250–30000 is inclusive, so 250
            // passes and 249 fails.
            return milliseconds == 0 || milliseconds >= MinSilenceTimeoutMilliseconds && milliseconds <= MaxSilenceTimeoutMilliseconds;
        }

        internal static bool TryParseTranscriptionMode(string value, out TranscriptionMode transcriptionMode)
        {
            // The output is Automatic on every failure, so callers must check the return value
            // before using it.
            transcriptionMode = TranscriptionMode.Automatic;
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }
            // These first labels are compared case-sensitively; the later ones also accept any
            // casing.
            if (trimmed.Equals(StringTable.GetString883(), StringComparison.Ordinal))
            {
                transcriptionMode = TranscriptionMode.Automatic;
                return true;
            }
            if (trimmed.Equals(StringTable.GetString884(), StringComparison.Ordinal))
            {
                transcriptionMode = TranscriptionMode.Local;
                return true;
            }
            if (trimmed.Equals(StringTable.GetString885(), StringComparison.Ordinal))
            {
                transcriptionMode = TranscriptionMode.RemoteServer;
                return true;
            }
            if (trimmed.Equals(StringTable.GetString886(), StringComparison.Ordinal))
            {
                transcriptionMode = TranscriptionMode.Local;
                return true;
            }
            if (trimmed.Equals(StringTable.GetString887(), StringComparison.OrdinalIgnoreCase) || trimmed == StringTable.GetString888())
            {
                transcriptionMode = TranscriptionMode.Cloud;
                return true;
            }
            if (trimmed.Equals(StringTable.GetString889(), StringComparison.OrdinalIgnoreCase) || trimmed == StringTable.GetString641())
            {
                transcriptionMode = TranscriptionMode.RemoteServer;
                return true;
            }
            int numericTier;
            // A plain number from 0 to 9 counts as Local; -1 or 10 fail.
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out numericTier))
            {
                if (numericTier < 0 || numericTier > 9)
                {
                    return false;
                }
                transcriptionMode = TranscriptionMode.Local;
                return true;
            }
            if (trimmed.Equals(StringTable.GetString890(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString671(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString882(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString891(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString892(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString893(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString894(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString895(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString896(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString897(), StringComparison.OrdinalIgnoreCase) || trimmed.Equals(StringTable.GetString898(), StringComparison.OrdinalIgnoreCase))
            {
                transcriptionMode = TranscriptionMode.Local;
                return true;
            }
            return false;
        }

        private static bool TryParseMode(string value, out ShortcutMode mode)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Equals(StringTable.GetString899(), StringComparison.Ordinal))
            {
                mode = ShortcutMode.Hold;
                return true;
            }
            if (trimmed.Equals(StringTable.GetString900(), StringComparison.Ordinal))
            {
                mode = ShortcutMode.DoublePress;
                return true;
            }
            if (trimmed.Equals(StringTable.GetString901(), StringComparison.Ordinal))
            {
                mode = ShortcutMode.Toggle;
                return true;
            }
            // Enum.TryParse also accepts numeric text such as Serialize writes; IsDefined rejects
            // numbers that have no named member, such as "99".
            if (Enum.TryParse(trimmed, true, out mode) && Enum.IsDefined(typeof(ShortcutMode), mode))
            {
                return true;
            }
            // On failure the output is Toggle, but callers rely on the false return.
            mode = ShortcutMode.Toggle;
            return false;
        }

        private static bool IsValidSilenceTimeoutSeconds(int seconds)
        {
            return seconds == 0 || seconds >= 5 && seconds <= 120;
        }

        /// <summary>Impostazioni salvate; in caso di file mancante o non valido si forniscono quelle di base.</summary>
        public static AppSettings Load(string path)
        {
            try
            {
                AppSettings settings;
                // A missing file, a parse failure, or any exception thrown here, including one
                // from the constructor, leads to CreateDefault.
                if (File.Exists(path) && TryParse(File.ReadAllText(path), out settings))
                {
                    if (!string.Equals(settings.UiLanguage, settings.LanguageCode, StringComparison.OrdinalIgnoreCase))
                    {
                        // The UI language is forced to match the dictation language; if that code
                        // fails NormalizeLanguageCode, the constructor throws and the catch below
                        // returns the defaults.
                        settings = new AppSettings(settings.Mode, settings.ShortcutSequence, settings.SilenceTimeoutMilliseconds, settings.LanguageCode, settings.TranscriptionMode, settings.LanguageCode, settings.StartWithWindows, settings.KeepAudioRecordings, settings.PremiumFinalCorrectionEnabled).CloneWithHistoryAndRecordings(settings.HistoryEnabled, settings.KeepAudioRecordings);
                    }
                    return settings;
                }
            }
            catch
            {
                // Caratteri corrotti, file bloccato e simili: il comportamento predefinito non blocca l'avvio all'utente.
                // Le impostazioni salvate vengono recuperate dal default di fabbrica, senza mostrare un errore.
            }
            return CreateDefault();
        }

        public void Save(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The full text goes to a temporary sibling file first, so a failed write leaves the
            // existing settings file untouched.
            string temp = path + StringTable.GetString8();
            File.WriteAllText(temp, Serialize());
            if (File.Exists(path))
            {
                // File.Replace with no backup swaps in the new content and removes the temporary
                // file; exceptions are not caught and reach the caller.
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
