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
    // - greeting settings: AutoLanguageCapabilityKey and PayloadSpeakersKey (bools it supports);
    // - the request (type SessionRequestType) and the deferred acknowledgement, which echoes
    //   PayloadSampleRateKey and PayloadLanguageKey;
    // - results: ResultSpeakerKey, ResultStartKey, ResultEndKey (seconds);
    // - the end message: PayloadSpeakersKey holds the speaker separation outcome.
    internal static class SettingsPayload
    {
        // Microphone sessions in the second and third modes wait for the server to acknowledge
        // their settings before sending audio and show only confirmed text; files never do.
        public static bool NeedsUpdate(TranscriptFormat mode, bool isFile)
        {
            return !isFile && mode != TranscriptFormat.Format0;
        }

        // The greeting says the server detects the language itself.
        public static bool HasOptionalFlag(Dictionary<string, object> greeting)
        {
            return ReadFlag(greeting, StringTable.AutoLanguageCapabilityKey());
        }

        // The greeting says the server can separate speakers.
        public static bool HasRequiredFlag(Dictionary<string, object> greeting)
        {
            return ReadFlag(greeting, StringTable.PayloadSpeakersKey());
        }

        public static object BuildPayload(int sampleRate, string language, bool isFile, bool mayContinue, bool deferred, TranscriptSource source, bool separateSpeakers, string languageTag)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload[StringTable.Yl()] = StringTable.SessionRequestType();
            payload[StringTable.PayloadSampleRateKey()] = sampleRate;
            payload[StringTable.PayloadLanguageKey()] = language;
            payload[StringTable.PayloadLanguageTagKey()] = languageTag;
            payload[StringTable.PayloadFileKey()] = isFile;
            payload[StringTable.PayloadContinueKey()] = mayContinue;
            payload[StringTable.PayloadDeferredKey()] = deferred;
            payload[StringTable.PayloadSensitivityKey()] = (int)source;
            payload[StringTable.PayloadSpeakersKey()] = separateSpeakers;
            return payload;
        }

        // The base language of a code, lower case ("pt_BR" and "pt-BR" give "pt"), for engines
        // that take no region.
        public static string NormalizeBuildTag(string code)
        {
            string trimmed = code == null ? string.Empty : code.Trim();
            int separator = trimmed.IndexOfAny(new[] { '-', '_' });
            return (separator < 0 ? trimmed : trimmed.Substring(0, separator)).ToLowerInvariant();
        }

        // The acknowledgement must echo the sample rate and language that were asked for.
        public static void ValidatePayload(Dictionary<string, object> message, int sampleRate, string language)
        {
            object rate;
            object echoed;
            double value;
            if (!message.TryGetValue(StringTable.PayloadSampleRateKey(), out rate) || !TryReadNumber(rate, out value) || value != sampleRate ||
                !message.TryGetValue(StringTable.PayloadLanguageKey(), out echoed) || !string.Equals(echoed as string, language, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(Localizer.Translate(StringTable.SettingsRejectedKey(), StringTable.SettingsRejectedText()));
            }
        }

        // The speaker number and time range of a result, when it carries all three.
        public static bool TryGetRetryPolicy(Dictionary<string, object> message, out int speaker, out TimeSpan start, out TimeSpan end)
        {
            object value;
            double number, startSeconds, endSeconds;
            speaker = 0;
            start = end = TimeSpan.Zero;
            if (!message.TryGetValue(StringTable.ResultSpeakerKey(), out value) || !TryReadNumber(value, out number) || number < 0 || number != Math.Floor(number) || number > int.MaxValue ||
                !message.TryGetValue(StringTable.ResultStartKey(), out value) || !TryReadNumber(value, out startSeconds) ||
                !message.TryGetValue(StringTable.ResultEndKey(), out value) || !TryReadNumber(value, out endSeconds) ||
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
        public static string GetSelectedMode(Dictionary<string, object> message)
        {
            object value;
            return message.TryGetValue(StringTable.PayloadSpeakersKey(), out value) ? value as string : null;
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
