/*
 * Keeps one WebSocketSession open to the URL from urlProvider and lends it to one caller at a
 * time. A background monitor loop, started by the constructor, can keep the session warm between
 * uses. AcquireAsync, ReleaseAsync and the monitor each take the single-slot gate before they
 * touch the session, inUse, keepWarm or the retry fields. A failed connect records a status and a
 * retry deadline on the timeSource clock, and later connect attempts check that deadline first.
 * Dispose cancels lifetime, and the monitor then closes the session under the gate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Strings;

namespace Dictation {
internal sealed class SessionManager : IDisposable {
    internal static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(5);
    private readonly Func<string> urlProvider;
    private readonly Func<string, CancellationToken, Task<WebSocketSession>> sessionFactory;
    private readonly Action<string> logOutput;
    private readonly TimeSpan idleTimeout;
    private readonly TimeSpan keepAliveInterval;
    private readonly Func<TimeSpan> timeSource;
    private readonly TimeSpan retryBackoffBase;
    private readonly Func<bool> networkProbe;
    private readonly Action<ServiceFailure> statusChanged;
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Volatile so the Status property can read it without taking the gate.
    /// </summary>
    private volatile ServiceFailure status = new ServiceFailure(ComLevel.Ready, false);
    private DateTime lastActivityUtc = DateTime.UtcNow;
    private DateTime lastKeepAliveUtc = DateTime.MinValue;
    /// <summary>
    /// Deadline on the timeSource clock, not the wall clock: zero means connect at once, MaxValue
    /// blocks until the URL changes.
    /// </summary>
    private TimeSpan retryNotBefore;
    private string sourceAtFailure;
    private WebSocketSession session;
    private bool inUse;
    private bool keepWarm;
    /// <summary>
    /// Set once the monitor sees a session that cannot be reused, after which it stops warming; no
    /// shown code resets it.
    /// </summary>
    private bool reuseUnsupported;
    public ServiceFailure Status { get { return status; } }
    public SessionManager(
        Func<string> urlProvider,
        Func<string, CancellationToken, Task<WebSocketSession>> sessionFactory,
        bool keepWarm,
        Action<string> logOutput,
        TimeSpan? idleTimeout = null,
        TimeSpan? keepAliveInterval = null,
        Action<ServiceFailure> statusChanged = null,
        Func<TimeSpan> timeSource = null,
        TimeSpan? retryBackoffBase = null,
        Func<bool> networkProbe = null) {
        // The default time source reads elapsed time since construction, so retry deadlines are
        // not moved by changes to the system clock.
        var stopwatch = Stopwatch.StartNew();
        this.urlProvider = urlProvider;
        this.sessionFactory = sessionFactory;
        this.logOutput = logOutput;
        this.keepWarm = keepWarm;
        this.idleTimeout = idleTimeout ?? TimeSpan.FromMinutes(15);
        this.keepAliveInterval = keepAliveInterval ?? TimeSpan.FromSeconds(10);
        this.timeSource = timeSource ?? (() => stopwatch.Elapsed);
        this.retryBackoffBase = retryBackoffBase ?? TimeSpan.FromMilliseconds(500);
        this.networkProbe = networkProbe ?? NetworkInterface.GetIsNetworkAvailable;
        this.statusChanged = statusChanged;
        // The monitor runs from construction onward and is not awaited; it ends when lifetime is
        // cancelled.
        Task.Run(() => MonitorAsync());
    }
    private void SetStatus(ServiceFailure next) { status = next; if (statusChanged != null) statusChanged(next); }
    private void CloseSession() { if (session != null) session.Dispose(); session = null; }
    private async Task EstablishSessionAsync(CancellationToken cancellationToken) {
        string url = urlProvider.Invoke();
        if (string.IsNullOrEmpty(url)) throw new IOException(StringTable.MissingUrlMessage());
        // An open session to the same URL is kept as is; a changed URL falls through, and the old
        // session is closed below.
        if (session != null && session.IsOpen && session.Url == url) return;
        // A Level4 block is lifted as soon as the URL differs from the one that failed.
        if (status.Kind == ComLevel.Level4 && url != sourceAtFailure) retryNotBefore = TimeSpan.Zero;
        // Before the deadline, the call fails fast with the stored status and makes no network
        // attempt.
        if (timeSource.Invoke() < retryNotBefore) throw new ServiceException(status, null);
        CloseSession();
        // Busy retries happen only when the previous state was Ready; on recovery from a failed
        // state the idle timer also restarts.
        bool wasNotReady = !status.Ready;
        int attempt = 0;
        while (true) {
            try {
                session = await sessionFactory.Invoke(url, cancellationToken).ConfigureAwait(false);
                lastKeepAliveUtc = DateTime.UtcNow;
                if (wasNotReady) lastActivityUtc = DateTime.UtcNow;
                retryNotBefore = TimeSpan.Zero;
                sourceAtFailure = null;
                SetStatus(new ServiceFailure(ComLevel.Ready, false));
                return;
            } catch (Exception failure) {
                // Cancellation surfaces as OperationCanceledException instead of being classified
                // as a service failure.
                cancellationToken.ThrowIfCancellationRequested();
                ComLevel kind = ServiceFailure.Classify(failure, networkProbe.Invoke());
                // Up to three attempts in all for Busy failures (attempt 0, 1, 2); any other
                // kind fails on the first attempt.
                if (!wasNotReady && kind == ComLevel.Busy && attempt < 2) {
                    SetStatus(new ServiceFailure(kind, true));
                    logOutput(string.Concat(new object[] { StringTable.RetryLogPrefix(), attempt + 1, StringTable.RetryLogSeparator(), ServiceFailure.GetStatusCode(failure) }));
                } else {
                    sourceAtFailure = url;
                    // Level4 blocks with MaxValue until the URL changes; Busy waits ErrorBackoff
                    // (5 minutes) and the rest wait 5 seconds.
                    retryNotBefore = kind == ComLevel.Level4 ? TimeSpan.MaxValue : timeSource.Invoke() + (kind == ComLevel.Busy ? ErrorBackoff : TimeSpan.FromSeconds(5));
                    SetStatus(new ServiceFailure(kind, false));
                    // The trailing number is the wait in seconds, or -1 for the Level4 block.
                    logOutput(string.Concat(new object[] { StringTable.FailureLogPrefix(), kind, StringTable.FailureLogSeparator(), kind == ComLevel.Level4 ? -1 : kind == ComLevel.Busy ? 300 : 5 }));
                    throw new ServiceException(status, failure);
                }
            }
            // Linear backoff: with the 500 ms default, the waits are 500 ms after attempt 0 and
            // 1000 ms after attempt 1.
            await Task.Delay(TimeSpan.FromMilliseconds(retryBackoffBase.TotalMilliseconds * (attempt + 1)), cancellationToken).ConfigureAwait(false);
            attempt++;
        }
    }
    public async Task<WebSocketSession> AcquireAsync(CancellationToken cancellation) {
        // Either the caller's token or Dispose cancels the gate wait and the connect.
        using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,lifetime.Token)){
            await gate.WaitAsync(linked.Token).ConfigureAwait(false);
            try{
                // Only one holder at a time; a second Acquire before Release throws.
                if(inUse) throw new InvalidOperationException(StringTable.AlreadyAcquiredMessage());
                // Acquiring turns warming back on, which an idle timeout may have switched off.
                keepWarm=true; lastActivityUtc=DateTime.UtcNow;
                // Worked out before connecting so the log shows whether an existing session was
                // reused.
                bool wasAlreadyOpen=session!=null&&session.IsOpen&&session.Url==urlProvider.Invoke();
                await EstablishSessionAsync(linked.Token).ConfigureAwait(false);
                inUse=true;
                logOutput(string.Concat((object)StringTable.AcquiredLogPrefix(),(object)wasAlreadyOpen));
                return session;
            }finally{gate.Release();}
        }
    }
    public async Task ReleaseAsync(WebSocketSession released, bool allowReuse) {
        await gate.WaitAsync().ConfigureAwait(false);
        try{
            // A release of a session that has since been replaced does nothing, so inUse stays as
            // it is.
            if(!ReferenceEquals(released,session)) return;
            // The session stays open only if the caller allows reuse, it supports reuse, it is
            // still open and the manager is not being disposed.
            if(released!=null&&(!allowReuse||!released.SupportsReuse||!released.IsOpen||lifetime.IsCancellationRequested)) CloseSession();
            inUse=false;lastActivityUtc=DateTime.UtcNow;
        }finally{gate.Release();}
    }
    private async Task MonitorAsync() {
        try {
            while (!lifetime.IsCancellationRequested) {
                await gate.WaitAsync(lifetime.Token).ConfigureAwait(false);
                bool hadError = false;
                try {
                    try {
                        if (!inUse && keepWarm) {
                            // After idleTimeout (15 minutes by default) with no activity while
                            // Ready, the session is closed and warming stops until the next
                            // Acquire.
                            if (status.Ready && DateTime.UtcNow - lastActivityUtc >= idleTimeout) {
                                CloseSession();
                                keepWarm = false;
                                logOutput(StringTable.IdleClosedLogMessage());
                            } else if (!reuseUnsupported) {
                                await EstablishSessionAsync(lifetime.Token).ConfigureAwait(false);
                                // A session that cannot be reused is closed once, and the flag
                                // prevents reconnecting it on every tick.
                                if (!session.SupportsReuse) {
                                    reuseUnsupported = true;
                                    CloseSession();
                                } else if (DateTime.UtcNow - lastKeepAliveUtc >= keepAliveInterval) {
                                    // Nothing received for 25 seconds counts as a stale session;
                                    // the throw lands in the catch below.
                                    if (DateTime.UtcNow - session.LastReceived > TimeSpan.FromSeconds(25)) throw new IOException(StringTable.StaleSessionMessage());
                                    // The heartbeat send is cut off after 5 seconds, and Dispose
                                    // also cancels it.
                                    using(var heartbeatCts=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)){heartbeatCts.CancelAfter(5000);await session.SendTextAsync(StringTable.KeepAliveMessage(),heartbeatCts.Token).ConfigureAwait(false);}
                                    lastKeepAliveUtc = DateTime.UtcNow;
                                }
                            }
                        }
                    } catch (Exception failure) {
                        CloseSession(); hadError = true;
                        // A ServiceException already set the status and deadline inside
                        // EstablishSessionAsync, and a cancellation caused by Dispose leaves the
                        // status unchanged.
                        if (!(failure is ServiceException) && !lifetime.IsCancellationRequested) {
                            retryNotBefore = timeSource.Invoke() + TimeSpan.FromSeconds(5);
                            SetStatus(new ServiceFailure(ServiceFailure.Classify(failure, networkProbe.Invoke()), false));
                        }
                    }
                } finally { gate.Release(); }
                // After an error the loop waits 5 seconds; otherwise keepAliveInterval is clamped
                // to 50–1000 ms, so the 10-second default polls every 1000 ms.
                int delayMs = hadError ? 5000 : Math.Max(50, Math.Min(1000, (int)keepAliveInterval.TotalMilliseconds));
                await Task.Delay(delayMs, lifetime.Token).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) {
        } finally {
            // A synchronous Wait is used because lifetime is already cancelled, so the token-based
            // wait would throw.
            gate.Wait();
            try { CloseSession(); } finally { gate.Release(); }
        }
    }
    /// <summary>
    /// Cancelling lifetime ends the monitor loop and aborts any Acquire that is waiting on the gate
    /// or connecting.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); }
}
}
