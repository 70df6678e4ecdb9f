using System;
using System.Collections.Generic;
using System.Globalization;
using App.Controls;
using Strings;
using Whisper;

namespace Dictation2
{
    // The session settings a dictation client sends as its first message, and the fields of the
    // server's messages that answer them. The server reads and writes the same keys:
    // - greeting settings: AutoLanguageField and SpeakersField (bools it supports);
    // - the request (type RequestType) and the deferred acknowledgement, which echoes
    //   SampleRateField and LanguageField;
    // - results: SpeakerField, StartField, EndField (seconds);
    // - the end message: SpeakersField holds the speaker separation outcome.
    internal static class SettingsPayload
    {
        internal const string RequestType = "session";
        internal const string SampleRateField = "sampleRate";
        internal const string LanguageField = "language";
        internal const string LanguageTagField = "languageTag";
        internal const string FileField = "file";
        internal const string ContinueField = "continue";
        internal const string DeferredField = "deferred";
        internal const string SensitivityField = "sensitivity";
        internal const string SpeakersField = "speakers";
        internal const string SpeakerField = "speaker";
        internal const string StartField = "start";
        internal const string EndField = "end";
        internal const string AutoLanguageField = "autoLanguage";

        // Microphone sessions in the second and third modes wait for the server to acknowledge
        // their settings before sending audio and show only confirmed text; files never do.
        public static bool UsesDeferredMode(TranscriptFormat mode, bool isFile)
        {
            return !isFile && mode != TranscriptFormat.Format0;
        }

        // The greeting says the server detects the language itself.
        public static bool SupportsAutoLanguage(Dictionary<string, object> greeting)
        {
            return ReadFlag(greeting, AutoLanguageField);
        }

        // The greeting says the server can separate speakers.
        public static bool SupportsSpeakerSeparation(Dictionary<string, object> greeting)
        {
            return ReadFlag(greeting, SpeakersField);
        }

        public static object BuildPayload(int sampleRate, string language, bool isFile, bool mayContinue, bool deferred, TranscriptSource source, bool separateSpeakers, string languageTag)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload[StringTable.Yl()] = RequestType;
            payload[SampleRateField] = sampleRate;
            payload[LanguageField] = language;
            payload[LanguageTagField] = languageTag;
            payload[FileField] = isFile;
            payload[ContinueField] = mayContinue;
            payload[DeferredField] = deferred;
            payload[SensitivityField] = (int)source;
            payload[SpeakersField] = separateSpeakers;
            return payload;
        }

        // The base language of a code, lower case ("pt_BR" and "pt-BR" give "pt"), for engines
        // that take no region.
        public static string BaseLanguage(string code)
        {
            string trimmed = code == null ? string.Empty : code.Trim();
            int separator = trimmed.IndexOfAny(new[] { '-', '_' });
            return (separator < 0 ? trimmed : trimmed.Substring(0, separator)).ToLowerInvariant();
        }

        // The acknowledgement must echo the sample rate and language that were asked for.
        public static void ValidateAcknowledgement(Dictionary<string, object> message, int sampleRate, string language)
        {
            object rate;
            object echoed;
            double value;
            if (!message.TryGetValue(SampleRateField, out rate) || !TryReadNumber(rate, out value) || value != sampleRate ||
                !message.TryGetValue(LanguageField, out echoed) || !string.Equals(echoed as string, language, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(Localizer.Translate("session.settings_rejected", "The server did not accept the session settings."));
            }
        }

        // The speaker number and time range of a result, when it carries all three.
        public static bool TryGetSpeakerTiming(Dictionary<string, object> message, out int speaker, out TimeSpan start, out TimeSpan end)
        {
            object value;
            double number, startSeconds, endSeconds;
            speaker = 0;
            start = end = TimeSpan.Zero;
            if (!message.TryGetValue(SpeakerField, out value) || !TryReadNumber(value, out number) || number < 0 || number != Math.Floor(number) || number > int.MaxValue ||
                !message.TryGetValue(StartField, out value) || !TryReadNumber(value, out startSeconds) ||
                !message.TryGetValue(EndField, out value) || !TryReadNumber(value, out endSeconds) ||
                startSeconds < 0 || endSeconds < startSeconds || endSeconds > TimeSpan.MaxValue.TotalSeconds)
            {
                return false;
            }

            speaker = (int)number;
            start = TimeSpan.FromSeconds(startSeconds);
            end = TimeSpan.FromSeconds(endSeconds);
            return true;
        }

        // The speaker separation outcome of the end message, or null.
        public static string GetSpeakerSeparationOutcome(Dictionary<string, object> message)
        {
            object value;
            return message.TryGetValue(SpeakersField, out value) ? value as string : null;
        }

        private static bool ReadFlag(Dictionary<string, object> greeting, string key)
        {
            object value;
            Dictionary<string, object> settings = greeting != null && greeting.TryGetValue(StringTable.Ym(), out value) ? value as Dictionary<string, object> : null;
            return settings != null && settings.TryGetValue(key, out value) && value is bool && (bool)value;
        }

        // JSON numbers arrive as int, long, decimal or double; strings and booleans are not numbers.
        private static bool TryReadNumber(object value, out double number)
        {
            number = 0;
            if (!(value is int || value is long || value is decimal || value is double)) return false;
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return !double.IsNaN(number) && !double.IsInfinity(number);
        }
    }
}
