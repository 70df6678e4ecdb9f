/*
 * Splits a stream of two-byte-sample audio chunks into an utterance by RMS level, with thresholds
 * decided by an App.VoiceActivityDetector noise model. Before speech starts, each chunk goes into
 * a bounded pre-buffer and nothing is returned. Two consecutive chunks above the start threshold
 * flip the state and release the whole pre-buffer, so the onset is not clipped. After that, each
 * chunk is returned, and chunks the model does not call speech add to a trailing-silence count
 * that completes the utterance at its limit. Reset prepares for the next utterance.
 */
using System;
using App.Controls;

namespace Whisper
{
    internal sealed class VoiceActivityDetector
    {
        /// <summary>
        /// A loud chunk followed by a quiet one resets the run to zero.
        /// </summary>
        private const int MinimumSpeechChunks = 2;
        private readonly int _trailingSilenceBytes;
        private readonly int _preBufferBytes;
        private readonly App.VoiceActivityDetector _noiseModel;
        private readonly int _bytesPerSecond;
        private int _speechChunks;
        /// <summary>
        /// This and the two voiced counters accumulate byte counts, which the properties below
        /// convert to milliseconds.
        /// </summary>
        private int _trailingSilenceMilliseconds;
        private long _voicedMilliseconds;
        private long _pendingVoicedMilliseconds;
        private double _pendingPeak;
        private bool _speechDetected;
        private double _peakRms;

        public VoiceActivityDetector(int bytesPerSecond)
            : this(bytesPerSecond, TranscriptSource.Source0)
        {
        }

        private readonly System.Collections.Generic.List<byte> _preBuffer = new System.Collections.Generic.List<byte>();

        public VoiceActivityDetector(int bytesPerSecond, TranscriptSource sensitivity)
        {
            if (bytesPerSecond <= 0)
            {
                throw new ArgumentOutOfRangeException("bytesPerSecond");
            }
            _bytesPerSecond = bytesPerSecond;
            _noiseModel = new App.VoiceActivityDetector(sensitivity);
            // Both limits treat bytesPerSecond * 2 as one second, matching the conversions below.
            // With 32000, the limit is 32000*2*800/1000 = 51200 bytes, which
            // TrailingSilenceMilliseconds reports as 800.
            _trailingSilenceBytes =
                Align16BitSample(bytesPerSecond * 2 * 800 / 1000);
            _preBufferBytes =
                Align16BitSample(bytesPerSecond * 2 * 800 / 1000);
        }

        public bool SpeechDetected
        {
            get { return _speechDetected; }
            private set { _speechDetected = value; }
        }

        public bool UtteranceComplete
        {
            get
            {
                // The silence count is capped at the byte limit, so this becomes true exactly when
                // the count reaches it.
                return SpeechDetected && _trailingSilenceMilliseconds >= _trailingSilenceBytes;
            }
        }

        public double PeakRms
        {
            get { return _peakRms; }
            private set { _peakRms = value; }
        }

        public int TrailingSilenceMilliseconds
        {
            get
            {
                if (!SpeechDetected)
                {
                    return 0;
                }
                return (int)(_trailingSilenceMilliseconds * 1000L / (_bytesPerSecond * 2L));
            }
        }
        public string SensitivityDiagnostics
        {
            get
            {
                return "sensitivity=" + _noiseModel.Sensitivity +
                    ", noiseFloorRms=" + _noiseModel.NoiseFloorRms.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) +
                    ", startThreshold=" + _noiseModel.StartThreshold.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) +
                    ", continuationThreshold=" + _noiseModel.ContinuationThreshold.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        public int VoicedMilliseconds
        {
            get
            {
                return (int)(_voicedMilliseconds * 1000L / (_bytesPerSecond * 2L));
            }
        }

        public byte[] ProcessChunk(byte[] chunk)
        {
            // Null or single-byte chunks yield an empty array, and an odd length drops its last
            // byte so samples stay whole.
            if (chunk == null || chunk.Length < 2)
            {
                return new byte[0];
            }

            int byteCount = Align16BitSample(chunk.Length);
            if (byteCount <= 0)
            {
                return new byte[0];
            }

            double rms = App.VoiceActivityDetector.ComputeRms(chunk, byteCount);
            PeakRms = Math.Max(PeakRms, rms);

            if (!SpeechDetected)
            {
                // Every pre-speech chunk is buffered, including those that trigger onset, so the
                // released audio ends with them.
                AppendPreBuffer(_preBuffer, chunk, byteCount, _preBufferBytes);
                if (_noiseModel.IsAboveStartThreshold(rms))
                {
                    _speechChunks++;
                    // Onset bytes and peak stay pending until the run reaches MinimumSpeechChunks
                    // and are then committed; a quiet chunk discards them.
                    _pendingVoicedMilliseconds += byteCount;
                    _pendingPeak = Math.Max(_pendingPeak, rms);
                }
                else
                {
                    _speechChunks = 0;
                    _pendingVoicedMilliseconds = 0;
                    _pendingPeak = 0;
                }

                if (_speechChunks < MinimumSpeechChunks)
                {
                    return new byte[0];
                }

                SpeechDetected = true;
                _trailingSilenceMilliseconds = 0;
                _voicedMilliseconds += _pendingVoicedMilliseconds;
                _pendingVoicedMilliseconds = 0;
                _noiseModel.TrackPeak(_pendingPeak);
                _pendingPeak = 0;
                // Returns at most _preBufferBytes of buffered audio and empties the buffer.
                byte[] utterance = _preBuffer.ToArray();
                _preBuffer.Clear();
                return utterance;
            }

            // Once speaking, IsSpeech decides, and a voiced chunk clears any silence counted so
            // far.
            if (_noiseModel.IsSpeech(rms))
            {
                _voicedMilliseconds += byteCount;
                _trailingSilenceMilliseconds = 0;
                byte[] voiced = new byte[byteCount];
                Buffer.BlockCopy(chunk, 0, voiced, 0, byteCount);
                return voiced;
            }

            // Silence is still returned as audio, but its bytes add to the trailing count, capped
            // at _trailingSilenceBytes.
            _trailingSilenceMilliseconds = Math.Min(
                _trailingSilenceBytes,
                _trailingSilenceMilliseconds + byteCount);

            byte[] trailingSilence = new byte[byteCount];
            Buffer.BlockCopy(chunk, 0, trailingSilence, 0, byteCount);
            return trailingSilence;
        }

        public void Reset()
        {
            SpeechDetected = false;
            PeakRms = 0;
            _voicedMilliseconds = 0;
            _pendingVoicedMilliseconds = 0;
            _pendingPeak = 0;
            _speechChunks = 0;
            _trailingSilenceMilliseconds = 0;
            _preBuffer.Clear();
            _noiseModel.Reset();
        }

        private static int Align16BitSample(int byteCount)
        {
            // Rounds down to an even byte count, so 7 becomes 6.
            return byteCount - (byteCount % 2);
        }

        /// <summary>
        /// Keeps the most recent audio for the speech-start onset.
        /// </summary>
        private static void AppendPreBuffer(
            System.Collections.Generic.List<byte> preBuffer,
            byte[] chunk,
            int byteCount,
            int maximumBytes)
        {
            if (byteCount <= 0 || maximumBytes <= 0)
            {
                return;
            }

            // Keeps only the newest bytes. With a limit of 100, a buffer of 80 and a 40-byte
            // chunk, 20 old bytes are dropped; a 150-byte chunk clears the buffer and keeps its
            // last 100 bytes.
            int retained = Math.Min(byteCount, maximumBytes);
            int sourceOffset = byteCount - retained;
            int overflow = preBuffer.Count + retained - maximumBytes;
            if (overflow > 0)
            {
                preBuffer.RemoveRange(0, overflow);
            }
            for (int i = 0; i < retained; i++)
            {
                preBuffer.Add(chunk[sourceOffset + i]);
            }
        }
    }
}
