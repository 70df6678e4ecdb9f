using System;
using System.Globalization;
using App;
using App.Controls;

namespace Dictation2
{
    /// <summary>
    /// Tells when the speaker has been silent for the silence timeout (in milliseconds; 0 turns
    /// it off). Speech is a buffer above the sensitivity's threshold or recognized text. The
    /// timeout is reported once, and again only after new speech. Ticks are Environment.TickCount
    /// values, so differences are taken in 32 bits across its wrap.
    /// </summary>
    internal sealed class SilenceDetector
    {
        private readonly object gate = new object();
        private readonly VoiceActivityDetector voice;
        private readonly bool remote;
        private int timeoutMs;
        private bool started;
        private long lastSpeechTick;
        private long lastTick;
        private bool inSpeech;
        private bool reported;
        private double lastRms;

        public SilenceDetector(int timeoutMs, TranscriptSource sensitivity)
            : this(timeoutMs, sensitivity, false)
        {
        }

        public SilenceDetector(int timeoutMs, TranscriptSource sensitivity, bool remote)
        {
            this.timeoutMs = timeoutMs;
            this.remote = remote;
            voice = new VoiceActivityDetector(sensitivity);
        }

        public string DiagnosticSummary
        {
            get
            {
                lock (gate)
                {
                    return string.Format(CultureInfo.InvariantCulture, " timeout={0}ms silent={1}ms rms={2:0.0000} threshold={3:0.0000} sensitivity={4} remote={5}",
                        timeoutMs, started ? SilentMs(lastTick) : 0, lastRms, voice.StartThreshold, voice.Sensitivity, remote);
                }
            }
        }

        /// <summary>
        /// Feeds one captured PCM16 buffer; true when this buffer reaches the timeout.
        /// </summary>
        public bool Feed(byte[] pcm, long tick)
        {
            double rms = VoiceActivityDetector.ComputeRms(pcm, pcm == null ? 0 : pcm.Length);
            lock (gate)
            {
                Begin(tick);
                lastRms = rms;
                // Speech must pass the start threshold; once in speech the lower continuation
                // threshold keeps it going.
                inSpeech = inSpeech ? voice.IsAboveContinuation(rms, 0d) : voice.IsAboveStartThreshold(rms);
                if (inSpeech)
                {
                    voice.TrackPeak(rms);
                    Speech(tick);
                    return false;
                }
                if (timeoutMs <= 0 || reported || SilentMs(tick) < timeoutMs) return false;
                reported = true;
                return true;
            }
        }

        /// <summary>
        /// Time passes while muted; the muted audio is not heard.
        /// </summary>
        public void FeedMuted(long tick)
        {
            lock (gate)
            {
                Begin(tick);
                inSpeech = false;
            }
        }

        /// <summary>
        /// Sets the silence timeout in milliseconds.
        /// </summary>
        public void SetTimeout(int timeoutMs)
        {
            lock (gate) this.timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Recognized text counts as speech.
        /// </summary>
        public void NoteRecognizedText(int tick)
        {
            lock (gate)
            {
                Begin(tick);
                Speech(tick);
            }
        }

        private void Begin(long tick)
        {
            // The silence clock starts with the first buffer, so a recording where nothing is
            // said also stops after the timeout.
            if (!started)
            {
                started = true;
                lastSpeechTick = tick;
            }
            lastTick = tick;
        }

        private void Speech(long tick)
        {
            lastSpeechTick = tick;
            reported = false;
        }

        private int SilentMs(long tick)
        {
            return Math.Max(0, unchecked((int)tick - (int)lastSpeechTick));
        }
    }
}
