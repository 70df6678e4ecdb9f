/*
 * Classifies chunks of 16-bit little-endian PCM audio as speech or silence by comparing their RMS
 * loudness against start and continuation thresholds, and adds small helpers that map dictation
 * modes. ComputeRms turns a byte buffer into a 0..1 loudness value. A caller uses
 * IsAboveStartThreshold to open an utterance, then IsAboveContinuation or IsSpeech on each later
 * chunk. Every rejected value goes into a 50-slot noise ring buffer, and every accepted
 * continuation value can raise the peak; together these move the adaptive thresholds. Reset clears
 * that shared state between sessions.
 */
using System;
using App.Controls;

namespace App
{
    internal sealed class VoiceActivityDetector
    {
        internal const double SensitiveStartFloor = 0.003d;
        internal const double SensitiveContinueFloor = 0.002d;
        internal const double FixedStartThreshold = 0.014d;
        internal const double FixedContinueThreshold = 0.014d;
        private const double DefaultStartThreshold = 0.014d;
        private const double DefaultContinueThreshold = 0.014d;
        private const double NoiseStartMultiplier = 2.2d;
        private const double NoiseContinueMultiplier = 1.35d;
        private const double PeakContinueRatio = 0.05d;
        private const double MaxStartThreshold = 0.025d;
        private const double MaxContinueThreshold = 0.025d;
        private const int NoiseHistoryLength = 50;
        private readonly TranscriptSource selectedSensitivity;
        private int noiseCount;
        private int noiseIndex;
        private double peakRms;
        public VoiceActivityDetector() : this(TranscriptSource.Source0) { }
        private readonly double[] noiseHistory = new double[50];
        /// <summary>
        /// Rejects values outside the enum, so later comparisons only ever see defined members.
        /// </summary>
        public VoiceActivityDetector(TranscriptSource sensitivity)
        {
            if (!Enum.IsDefined(typeof(TranscriptSource), sensitivity))
            {
                throw new ArgumentOutOfRangeException("sensitivity");
            }
            this.selectedSensitivity = sensitivity;
        }
        public TranscriptSource Sensitivity { get { return this.selectedSensitivity; } }
        public double NoiseFloorRms { get { return this.ComputeNoiseFloor(); } }
        /// <summary>
        /// In adaptive mode the threshold is the noise floor times 2.2, kept between 0.003 and
        /// 0.025. A floor of 0.005 gives 0.011, and a floor of 0.02 gives 0.044, which is capped at
        /// 0.025.
        /// </summary>
        public double StartThreshold
        {
            get
            {
                if (this.selectedSensitivity == TranscriptSource.Source1) return SensitiveStartFloor;
                if (this.selectedSensitivity == TranscriptSource.Source2) return FixedStartThreshold;
                if (this.noiseCount == 0) return DefaultStartThreshold;
                return Math.Min(MaxStartThreshold, Math.Max(SensitiveStartFloor, NoiseFloorRms * NoiseStartMultiplier));
            }
        }
        public double ContinuationThreshold
        {
            get
            {
                if (this.selectedSensitivity == TranscriptSource.Source1) return SensitiveContinueFloor;
                if (this.selectedSensitivity == TranscriptSource.Source2) return FixedContinueThreshold;
                // Before any noise has been heard the threshold follows the peak. A peak of 0.4
                // gives 0.02, while a peak of 0.1 gives 0.005, which is raised to the 0.014
                // default.
                if (this.noiseCount == 0) return Math.Min(MaxContinueThreshold, Math.Max(DefaultContinueThreshold, this.peakRms * PeakContinueRatio));
                return Math.Min(MaxContinueThreshold, Math.Max(SensitiveContinueFloor,
                    Math.Max(NoiseFloorRms * NoiseContinueMultiplier, this.peakRms * PeakContinueRatio)));
            }
        }
        public bool IsAboveStartThreshold(double rms)
        {
            bool above = rms >= StartThreshold;
            // Quiet chunks seen while waiting for speech are what the adaptive noise floor learns
            // from.
            if (!above) this.AddNoiseSample(rms);
            return above;
        }
        public bool IsSpeech(double rms) { return this.IsAboveContinuation(rms, 0d); }
        public bool IsAboveContinuation(double rms, double minimumThreshold)
        {
            // The caller's minimum can only raise the threshold, never lower it.
            double threshold = Math.Max(ContinuationThreshold, minimumThreshold);
            if (rms < threshold)
            {
                this.AddNoiseSample(rms);
                return false;
            }
            // Only accepted chunks can raise the peak, so noise never inflates the peak-based
            // continuation threshold.
            this.TrackPeak(rms);
            return true;
        }
        public void TrackPeak(double rms)
        {
            if (rms > this.peakRms) this.peakRms = rms;
        }
        public void Reset()
        {
            this.peakRms = 0d; this.noiseCount = 0; this.noiseIndex = 0;
            Array.Clear(this.noiseHistory, 0, this.noiseHistory.Length);
        }
        private void AddNoiseSample(double rms)
        {
            // NaN, infinite or negative values are dropped so they cannot distort the sorted
            // floor.
            if (double.IsNaN(rms) || double.IsInfinity(rms) || rms < 0d) return;
            this.noiseHistory[this.noiseIndex] = rms;
            // The index wraps so the newest sample overwrites the oldest, and the count stops at
            // the buffer length.
            this.noiseIndex = (this.noiseIndex + 1) % this.noiseHistory.Length;
            if (this.noiseCount < this.noiseHistory.Length) this.noiseCount++;
        }
        private double ComputeNoiseFloor()
        {
            // With no samples the floor is 0; the threshold getters return defaults before
            // reaching this case.
            if (this.noiseCount <= 0) return 0d;
            double[] rms = new double[this.noiseCount];
            Array.Copy(this.noiseHistory, rms, this.noiseCount);
            Array.Sort(rms);
            // Takes a low percentile rather than the minimum. With 50 samples the index is 49/10 =
            // 4, the fifth smallest, and with up to 10 samples it is the smallest.
            int index = Math.Max(0, (rms.Length - 1) / 10);
            return rms[index];
        }
        public static double ComputeRms(byte[] buffer, int count)
        {
            // A null buffer or a count larger than the buffer is clamped, and an odd byte count
            // drops the trailing byte. A count of 5 uses 4 bytes, which is 2 samples.
            int byteCount = Math.Min(buffer == null ? 0 : buffer.Length, count);
            byteCount -= byteCount % 2;
            int sampleCount = byteCount / 2;
            if (sampleCount <= 0) return 0.0;
            double sum = 0.0;
            for (int offset = 0; offset < byteCount; offset += 2)
            {
                // Builds each sample from two little-endian bytes. The pair 0x00, 0x80 becomes
                // -32768, which normalizes to -1.0.
                short sample = (short)(buffer[offset] | (buffer[offset + 1] << 8));
                double normalized = sample / 32768.0;
                sum += normalized * normalized;
            }
            return Math.Sqrt(sum / sampleCount);
        }
    }

    internal static class TranscriptionModeRules
    {
        public static DraraNex.TranscriptionMode ToTranscriptionMode(DictationMode mode, DraraNex.TranscriptionMode fallback)
        {
            return mode == DictationMode.RemoteServer ? DraraNex.TranscriptionMode.RemoteServer : fallback;
        }

        public static bool IsLocalMode(DictationMode mode) { return mode == DictationMode.LocalClient; }

        /// <summary>
        /// Passes the flag through only for remote mode, and is false otherwise.
        /// </summary>
        public static bool RemoteOrDefault(DictationMode mode, bool value) { return mode == DictationMode.RemoteServer && value; }

        /// <summary>
        /// True only when both the current and the desired mode are remote, listening is wanted,
        /// and no start, stop, resume or reconcile step is pending.
        /// </summary>
        public static bool IsRemoteOnlySession(DictationMode current, DictationMode desired, bool listeningDesired,
            bool pendingStop, bool stopReconcilePending,
            bool pendingStart, bool resumePending)
        {
            return current == DictationMode.RemoteServer
                && desired == DictationMode.RemoteServer
                && listeningDesired
                && !pendingStop
                && !stopReconcilePending
                && !pendingStart
                && !resumePending;
        }
    }
}
