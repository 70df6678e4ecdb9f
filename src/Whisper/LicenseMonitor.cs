/*
 * Deadlines are kept in Stopwatch ticks, so changes to the wall clock do not lengthen or shorten
 * them. The worker waits on an auto-reset event for at most one second per pass. Refresh, Expire
 * and Dispose set that event, so the worker rechecks at once. Refresh passes a renewal to the
 * activate delegate and moves the deadline, Expire ends the episode immediately, and Dispose stops
 * the worker. All state is read and written under one lock, and the callback always runs outside
 * it.
 */
using System;
using System.Threading;
using Strings;

namespace Whisper
{
    // Thread-safe owner for one verified paid-license validity episode. A background
    // thread raises the expiry callback once the monotonic lifetime of the active token
    // has run out.
    internal sealed class LicenseMonitor : IDisposable
    {
        private const int PolicyPollMilliseconds = 1000;
        private readonly object sync = new object();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly Action callback;
        private readonly Func<string, string, LicenseToken> activate;
        private readonly string expectedDeviceId;
        private readonly Thread worker;
        private LicenseToken activeState;
        /// <summary>
        /// Deadline in Stopwatch ticks, not milliseconds; long.MaxValue means the lifetime was too
        /// large to represent.
        /// </summary>
        private long hardExpiryTimestamp;
        private bool disposed;
        /// <summary>
        /// Set under the lock by whichever of Expire or the worker gets there first, which keeps
        /// the callback to a single call.
        /// </summary>
        private bool expiryCallbackSent;

        internal LicenseMonitor(LicenseToken initialState, Action callback, Func<string, string, LicenseToken> activate) {
            if (initialState == null) throw new ArgumentNullException("initialState");
            this.activeState = initialState;
            // Refresh passes this same device id to the activate delegate for every renewal.
            this.expectedDeviceId = initialState.DeviceId;
            this.callback = callback;
            this.activate = activate;
            this.hardExpiryTimestamp = ValidityTimestampFromNow(initialState.MonotonicLifetimeMilliseconds);
            this.worker = new Thread(WorkerLoop);
            this.worker.IsBackground = true;
            this.worker.Name = "DraraNex Paid Renewal";
            this.worker.Start();
        }

        /// <summary>
        /// False once disposed or expired, and also once the deadline has passed, even if the
        /// worker has not woken yet.
        /// </summary>
        public bool IsActive {
            get { lock (sync) { return !disposed && !expiryCallbackSent && System.Diagnostics.Stopwatch.GetTimestamp() < hardExpiryTimestamp; } }
        }

        // Verifies the response and installs it as the active token.
        public LicenseToken Refresh(string response) {
            // Verification runs outside the lock, and if it throws, the current token and deadline
            // are unchanged. After expiry or disposal, even a verified token is refused with
            // InvalidOperationException.
            LicenseToken state = activate(response, expectedDeviceId);
            lock (sync) {
                if (disposed || expiryCallbackSent) throw new InvalidOperationException(StringTable.GetString4361());
                activeState = state;
                hardExpiryTimestamp = ValidityTimestampFromNow(state.MonotonicLifetimeMilliseconds);
            }
            // Wakes the worker so that it recomputes its wait against the new deadline.
            wake.Set();
            return state;
        }

        public void Expire() {
            Action notifyExpired = null;
            lock (sync) {
                if (disposed || expiryCallbackSent) return;
                expiryCallbackSent = true;
                notifyExpired = callback;
            }
            // Wakes the worker so that it sees expiryCallbackSent and exits.
            wake.Set();
            NotifyExpired(notifyExpired);
        }

        private void WorkerLoop() {
            while (true) {
                int delay;
                Action notifyExpired = null;
                lock (sync) {
                    if (disposed || expiryCallbackSent) return;
                    long remaining = RemainingMilliseconds(hardExpiryTimestamp, System.Diagnostics.Stopwatch.GetTimestamp());
                    if (remaining <= 0) {
                        expiryCallbackSent = true;
                        notifyExpired = callback;
                        delay = 0;
                    } else {
                        // Example: 2500 ms remaining gives a 1000 ms wait, while 300 ms remaining
                        // gives a 300 ms wait.
                        delay = (int)Math.Min(PolicyPollMilliseconds, remaining);
                    }
                }
                if (notifyExpired != null) {
                    NotifyExpired(notifyExpired);
                    return;
                }
                // WaitOne returns early when Refresh, Expire or Dispose signals the event, and the
                // loop then rechecks state under the lock.
                wake.WaitOne(Math.Max(1, delay));
            }
        }

        /// <summary>
        /// Example: 1500 ms at a frequency of 10,000,000 ticks per second adds 15,000,000 ticks to
        /// now. The result is at least one tick after now, and a value that would overflow yields
        /// long.MaxValue.
        /// </summary>
        private static long ValidityTimestampFromNow(long milliseconds) {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            double ticks = (double)milliseconds * System.Diagnostics.Stopwatch.Frequency / 1000.0;
            if (ticks >= long.MaxValue - now) return long.MaxValue;
            return now + Math.Max(1L, (long)Math.Ceiling(ticks));
        }

        /// <summary>
        /// Rounds up and returns at least 1 while the deadline is ahead. For example, 0.2 ms left
        /// becomes 1, and only a reached deadline reports 0.
        /// </summary>
        private static long RemainingMilliseconds(long timestamp, long now) {
            if (timestamp <= now) return 0;
            double ms = (timestamp - now) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            return Math.Max(1L, (long)Math.Ceiling(ms));
        }

        private static void NotifyExpired(Action action) {
            if (action == null) return;
            // Callback exceptions are swallowed, so they cannot end the worker thread or escape
            // from Expire.
            try { action(); } catch (Exception) { }
        }

        public void Dispose() {
            lock (sync) {
                if (disposed) return;
                disposed = true;
            }
            wake.Set();
            // Skips the join when Dispose runs on the worker itself, for example from the
            // callback, since a thread cannot wait for its own end. Otherwise it waits at most two
            // seconds.
            if (!object.ReferenceEquals(Thread.CurrentThread, worker)) worker.Join(2000);
            wake.Dispose();
        }

        private static LicenseToken Activate(string response, string expectedDeviceId) { return LicenseParser.ParseLicense(response, expectedDeviceId); }
    }
}
