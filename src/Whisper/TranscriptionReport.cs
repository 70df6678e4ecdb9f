/*
 * Holds the measurements of one transcription run and renders them either as a localized one-line
 * summary or as a dictionary of rounded metadata values, both computing the real-time factor the
 * same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Strings;
using DraraNex;

namespace Whisper
{
    internal sealed class TranscriptionReport
    {
        /// <summary>
        /// Divisor that turns bytes into mebibytes, so 524288000 bytes becomes 500.0.
        /// </summary>
        private const double BytesPerMebibyte = 1048576.0;

        private readonly DateTime _timestamp;
        private readonly string _modelName;
        private readonly string _modelFile;
        private readonly double _audioSeconds;
        private readonly double _processingSeconds;
        private readonly double _loadSeconds;
        private readonly long _peakMemoryBytes;
        private readonly WhisperExecutionProvider _provider;

        public TranscriptionReport(
            string modelName,
            string modelFile,
            WhisperExecutionProvider provider,
            DateTime timestamp,
            double audioSeconds,
            double processingSeconds,
            double loadSeconds,
            long peakMemoryBytes)
        {
            _modelName = modelName;
            _modelFile = modelFile;
            _provider = provider;
            _timestamp = timestamp;
            _audioSeconds = audioSeconds;
            _processingSeconds = processingSeconds;
            _loadSeconds = loadSeconds;
            _peakMemoryBytes = peakMemoryBytes;
        }

        public string FormatSummary()
        {
            // Real-time factor is processing time over audio time, so 6 s to process 30 s of audio
            // gives 0.2. Zero or negative audio length yields 0 rather than a division by zero.
            double realTimeFactor = _audioSeconds > 0 ? _processingSeconds / _audioSeconds : 0;
            CultureInfo culture;
            // Prefers the culture named by the localizer's current language and falls back to the
            // thread's current culture when that name is unknown.
            try
            {
                culture = CultureInfo.GetCultureInfo(Localizer.CurrentLanguage);
            }
            catch (CultureNotFoundException)
            {
                culture = CultureInfo.CurrentCulture;
            }
            // The translated format gets model name, real-time factor and peak MiB as arguments 0,
            // 1 and 2.
            return string.Format(
                culture,
                Localizer.Translate(StringTable.GetSummaryKey(), StringTable.GetSummaryFormat()),
                _modelName,
                realTimeFactor,
                _peakMemoryBytes / BytesPerMebibyte);
        }

        public IDictionary<string, object> ToMetadata()
        {
            double realTimeFactor = _audioSeconds > 0 ? _processingSeconds / _audioSeconds : 0;
            // Dictionary.Add throws on a repeated key, so every StringTable key used below must be
            // distinct.
            Dictionary<string, object> metadata = new Dictionary<string, object>();
            metadata.Add(StringTable.GetTimestampKey(), _timestamp.ToString(StringTable.GetTimestampFormat()));
            metadata.Add(StringTable.GetModelKey(), _modelFile);
            // Only Cuda gets its own name, and every other provider value is recorded under the
            // default name.
            metadata.Add(StringTable.GetProviderKey(),
                _provider == WhisperExecutionProvider.Cuda
                    ? StringTable.GetCudaProviderName()
                    : StringTable.GetDefaultProviderName());
            // Seconds are rounded to 3 decimals, the real-time factor to 4 and memory to 1.
            metadata.Add(StringTable.GetAudioSecondsKey(), Math.Round(_audioSeconds, 3));
            metadata.Add(StringTable.GetProcessingSecondsKey(), Math.Round(_processingSeconds, 3));
            metadata.Add(StringTable.GetRealTimeFactorKey(), Math.Round(realTimeFactor, 4));
            metadata.Add(StringTable.GetLoadSecondsKey(), Math.Round(_loadSeconds, 3));
            metadata.Add(StringTable.GetPeakMemoryKey(), Math.Round(_peakMemoryBytes / BytesPerMebibyte, 1));
            // An unset variable is stored as an empty string, not null.
            metadata.Add(StringTable.GetEnvironmentKey(),
                Environment.GetEnvironmentVariable(StringTable.GetEnvironmentVariableName()) ?? string.Empty);
            metadata.Add(StringTable.GetProcessorCountKey(), Environment.ProcessorCount);
            return metadata;
        }
    }
}
