/*
 * Hosts one long-lived speech recognition child process and talks to it through line commands on
 * stdin and tagged lines on stdout. Create chooses a thread count. Start launches the executable
 * and blocks until stdout reports the model is loaded. Each utterance then runs
 * BeginTranscription, any number of SendAudio calls, and Finish, while decoded text goes to the
 * caller's handler. Output, error and exit callbacks run on other threads and reach callers
 * through three signals plus a recorded failure message that every wait checks. A license token is
 * sent at launch, before each utterance and on every license state change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using App;
using App.Licensing;
using Strings;
using DraraNex;
using Whisper;

namespace Dictation
{
    /// <summary>Persistent speech process driven over stdin/stdout with Base64 audio payloads.</summary>
    internal sealed class WhisperProcess : IDisposable
    {
        /// <summary>
        /// Both waits are 120000 ms: one covers the model load in Start and one covers the
        /// per-utterance start acknowledgement.
        /// </summary>
        private const int LoadTimeoutMilliseconds = 2 * 60 * 1000;
        private const int StartTimeoutMilliseconds = 2 * 60 * 1000;
        private readonly string displayName;
        private readonly string runtimeEnvironmentVariable;
        private readonly string runtimeSubdirectory;
        private readonly string executableName;
        private readonly int threadCount;
        private readonly string language;
        private readonly WhisperExecutionProvider provider;
        private readonly bool premiumSession;
        /// <summary>
        /// Guards process, job, stdin, onMessage, scriptFailure, disposed and startupTrace, which
        /// the output, error and exit callbacks also touch from other threads.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Kept separate from gate so that a stdin write blocked on a full pipe does not stall
        /// state checks or the output callbacks.
        /// </summary>
        private readonly object stdinGate = new object();
        /// <summary>
        /// Set when stdout reports the model is loaded, or by Fail or Dispose.
        /// </summary>
        private readonly ManualResetEventSlim desktopReady = new ManualResetEventSlim(false);
        /// <summary>
        /// Set when the child acknowledges the start of an utterance, or by Fail or Dispose.
        /// </summary>
        private readonly ManualResetEventSlim desktopStarted = new ManualResetEventSlim(false);
        /// <summary>
        /// Set when the child reports the utterance result is complete, or by Fail or Dispose.
        /// </summary>
        private readonly ManualResetEventSlim desktopResult = new ManualResetEventSlim(false);
        /// <summary>
        /// Holds recent stderr lines so that an unexpected exit can report them.
        /// </summary>
        private readonly StringBuilder startupTrace = new StringBuilder();
        private Process process;
        private ProcessJob job;
        private StreamWriter stdin;
        private Action<string> onMessage;
        /// <summary>
        /// A non-blank value makes the next WaitForProcessSignal throw with this text, even though
        /// the signal was set.
        /// </summary>
        private string scriptFailure;
        private bool disposed;
        /// <summary>
        /// Written by the stdout callback thread and read by the caller in BeginTranscription,
        /// hence volatile.
        /// </summary>
        private volatile bool extendedModeActive;
        /// <summary>
        /// Counts the bytes sent since the last BeginTranscription; Finish sizes its watchdog from
        /// this total.
        /// </summary>
        private long spokenBytes;

        private WhisperProcess(
            string displayName,
            string runtimeEnvironmentVariable,
            string runtimeSubdirectory,
            string executableName,
            int threadCount,
            string language,
            WhisperExecutionProvider provider,
            bool premiumSession)
        {
            this.displayName = displayName;
            this.runtimeEnvironmentVariable = runtimeEnvironmentVariable;
            this.runtimeSubdirectory = runtimeSubdirectory;
            this.executableName = executableName;
            this.threadCount = threadCount;
            this.language = language;
            this.provider = provider;
            this.premiumSession = premiumSession;
            // Dispose removes this subscription again; until then, every license change pushes the
            // new state to the child.
            LicenseManager.Current.StateChanged += OnLicenseStateChanged;
        }

        public static WhisperProcess Create(
            EngineInfo runtime,
            string language,
            WhisperExecutionProvider provider)
        {
            if (runtime == null) throw new ArgumentNullException("runtime");

            // The thread count is the smaller of 8 and the planner's inference threads, unless
            // TALKY_WHISPER_THREADS parses as 1 through 64. For example, 16 planned threads give
            // 8, a setting of "12" gives 12, and "0" or text leaves 8.
            ProcessorInfo hardware = ThreadPlanner.Create();
            int desktopThreads = Math.Min(8, hardware.InferenceThreads);
            bool desktopOverrideActive = false;
            int desktopOverrideThreads;
            if (int.TryParse(Environment.GetEnvironmentVariable("TALKY_WHISPER_THREADS"), out desktopOverrideThreads) &&
                desktopOverrideThreads >= 1 && desktopOverrideThreads <= 64)
            {
                desktopThreads = desktopOverrideThreads;
                desktopOverrideActive = true;
            }

            Logger.WriteLog("DesktopRuntime default threads activity: physical=" +
                hardware.PhysicalCores + ", logical=" +
                hardware.LogicalProcessors + ", runtime=" +
                runtime.Id + ", desktopThreads=" +
                desktopThreads + ", source=" +
                hardware.DetectionSource + ", override=" +
                desktopOverrideActive);

            // Sessions built here always pass true for premiumSession, which adds the
            // vocabulary-file argument at launch and enables the extended-mode context.
            return new WhisperProcess(
                runtime.DisplayName(),
                runtime.RuntimeEnvironmentVariable,
                runtime.RuntimeSubdirectory,
                runtime.ExecutableName,
                desktopThreads,
                LanguageCatalog.ResolveCode(language),
                provider,
                true);
        }

        private string ProviderDisplayName
        {
            get { return GetProviderLabel(provider, true); }
        }

        /// <summary>
        /// Only Cuda has its own label; every other provider value gets the CPU label. The
        /// standalone flag picks the longer form.
        /// </summary>
        internal static string GetProviderLabel(WhisperExecutionProvider provider, bool standalone)
        {
            WhisperExecutionProvider selected = provider;
            if (selected == WhisperExecutionProvider.Cuda) return standalone ? "NVIDIA CUDA" : "CUDA";
            return standalone ? "CPU/Vulkan" : "CPU";
        }

        /// <summary>
        /// Working set of the Whisper process, or zero when it is not running.
        /// </summary>
        public long WorkingSetBytes
        {
            // Refresh is needed because Process caches WorkingSet64 from an earlier snapshot.
            get
            {
                lock (gate)
                {
                    if (process == null || process.HasExited) return 0L;
                    process.Refresh();
                    return process.WorkingSet64;
                }
            }
        }

        public string GetExecutablePath()
        {
            bool standalone;
            return GetExecutablePath(out standalone);
        }

        private string GetExecutablePath(out bool standalone)
        {
            return Path.Combine(DirectoryPath(out standalone), executableName);
        }

        /// <summary>
        /// The search order is: a directory from the runtime's environment variable, then the app
        /// data directory, then the application base directory, then a fallback under the base
        /// directory. Only the data-directory hit sets standalone. The fallback is returned without
        /// an existence check, so StartProcess reports a missing file there.
        /// </summary>
        private string DirectoryPath(out bool standalone)
        {
            standalone = false;
            string overrideDirectory = Environment.GetEnvironmentVariable(runtimeEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(overrideDirectory)) return CudaInstaller.ResolveDirectoryPath(overrideDirectory, executableName);

            string dataPath = Path.Combine(AppDataPaths.DataDirectory, StringTable.ou(), runtimeSubdirectory, executableName);
            if (File.Exists(dataPath))
            {
                standalone = true;
                return Path.GetDirectoryName(dataPath);
            }

            string appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.ou(), runtimeSubdirectory, executableName);
            if (File.Exists(appPath)) return Path.GetDirectoryName(appPath);

            return Path.GetDirectoryName(Path.GetFullPath(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                StringTable.gd(),
                StringTable.oV(),
                runtimeSubdirectory,
                executableName)));
        }

        /// <summary>
        /// Starts the process when it is not running and waits until it reports that the model is loaded.
        /// </summary>
        public void Start(string modelPath, Action<string> progress)
        {
            lock (gate)
            {
                ThrowIfDisposed();
                if (process == null || process.HasExited)
                    StartProcess(modelPath, progress);
            }

            // Waiting happens outside the command gate so Dispose can never
            // block behind a long model load.
            WaitForProcessSignal(desktopReady, LoadTimeoutMilliseconds, string.Format(Localizer.Translate(StringTable.jC(), StringTable.jc()), displayName));
        }

        /// <summary>
        /// Must run under gate, as Start does, because it resets shared state and publishes
        /// process, job and stdin.
        /// </summary>
        private void StartProcess(string modelPath, Action<string> progress)
        {
            bool standalone;
            string licenseToken;
            // The token is checked once before anything is launched; it is read again after launch
            // for the first stdin line.
            if (!LicenseManager.Current.TryGetToken(out licenseToken)) throw new LicenseException();

            string executablePath = GetExecutablePath(out standalone);
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException(
                    string.Format(Localizer.Translate(StringTable.ov(), StringTable.oW()), displayName),
                    executablePath);
            }

            string directory = Path.GetDirectoryName(executablePath);
            if (progress != null)
                progress(string.Format(Localizer.Translate(StringTable.ow(), StringTable.oX()), displayName, ProviderDisplayName));

            // Signals and the failure text are cleared before launch so a leftover signal from an
            // earlier process cannot satisfy the new load wait.
            desktopReady.Reset();
            desktopStarted.Reset();
            desktopResult.Reset();
            scriptFailure = null;
            startupTrace.Clear();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = executablePath;
            // Provider uses the short label here. The language and vocabulary arguments are added
            // only when a language is set or the session is premium.
            startInfo.Arguments = StringTable.ox() + QuoteArgument(modelPath) +
                StringTable.oY() + GetProviderLabel(provider, false) +
                StringTable.oy() + threadCount +
                (string.IsNullOrWhiteSpace(language) ? string.Empty : StringTable.oZ() + QuoteArgument(language)) +
                (premiumSession ? StringTable.oz() + QuoteArgument(AppDataPaths.PremiumVocabularyFile) : string.Empty);
            startInfo.WorkingDirectory = Path.GetDirectoryName(executablePath);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            CudaInstaller.PrepareProcess(startInfo);

            Process child = new Process();
            ProcessJob childJob = null;
            child.StartInfo = startInfo;
            // EnableRaisingEvents is required for Exited to fire. The handlers are attached before
            // Start so that an early exit or output is not missed.
            child.EnableRaisingEvents = true;
            child.OutputDataReceived += OnOutput;
            child.ErrorDataReceived += OnError;
            child.Exited += OnExited;
            bool started = false;
            try
            {
                // PackageVerifier.Verify runs on the executable's folder before launch; any
                // exception from it takes the catch path below.
                PackageVerifier.Verify(directory);
                if (!child.Start())
                    throw new InvalidOperationException(string.Format(Localizer.Translate(StringTable.PA(), StringTable.Pa()), displayName));
                started = true;
                // The job is created right after launch, so a failure from here on has both a
                // child to kill and a job to release.
                childJob = ProcessJob.CreateForProcess(child);

                // Writing through the base stream with UTF8Encoding(false) avoids a byte order
                // mark at the front of the first command. AutoFlush sends each line at once.
                StreamWriter writer = new StreamWriter(child.StandardInput.BaseStream, new UTF8Encoding(false));
                writer.AutoFlush = true;
                string currentToken;
                if (!LicenseManager.Current.TryGetToken(out currentToken)) throw new LicenseException();
                writer.WriteLine(StringTable.PB() + currentToken);

                child.BeginOutputReadLine();
                child.BeginErrorReadLine();
                // Fields are published only after every step succeeded, so a failed start leaves
                // the previous null or exited state in place.
                process = child;
                job = childJob;
                stdin = writer;
                // Ownership moves to the job field, and clearing the local keeps the catch block
                // from disposing a job that is now in use.
                childJob = null;
            }
            catch
            {
                // Handlers are detached first so the kill below does not raise OnExited and record
                // a failure for this abandoned child.
                child.OutputDataReceived -= OnOutput;
                child.ErrorDataReceived -= OnError;
                child.Exited -= OnExited;
                try
                {
                    if (started && !child.HasExited) child.Kill();
                }
                catch
                {
                }
                child.Dispose();
                if (childJob != null)
                {
                    try { childJob.Dispose(); }
                    catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Starts a new desktop utterance using the already resident model.
        /// </summary>
        public void BeginTranscription(Action<string> handler)
        {
            BeginTranscription(handler, string.Empty);
        }

        /// <summary>
        /// Starts a new desktop utterance with optional transient recognition
        /// context for the current utterance.
        /// </summary>
        public void BeginTranscription(Action<string> handler, string context)
        {
            // Throws if the object is disposed, the child is not running, or no token is
            // available; in that last case the unlicensed marker is still written first.
            SendLicenseState(true);
            if (premiumSession && extendedModeActive)
                context = (context ?? string.Empty) + StringTable.GetString61() + ProcessingProfile.Default.WithExtendedMode(true).Describe();
            lock (gate)
            {
                ThrowIfNotRunning();
                // The handler, signals, failure text and byte count are reset together under gate
                // so the stdout thread never sees a mix of two utterances.
                onMessage = handler;
                desktopStarted.Reset();
                desktopResult.Reset();
                scriptFailure = null;
                Interlocked.Exchange(ref spokenBytes, 0L);
            }

            // An empty context sends one command; otherwise a second command prefix is followed by
            // the trimmed context.
            SendCommand(string.IsNullOrWhiteSpace(context) ? StringTable.PC() : StringTable.Pb() + context.Trim());

            // Protocol start confirmation only: this never waits for the
            // spoken result itself.
            WaitForProcessSignal(desktopStarted, StartTimeoutMilliseconds, string.Format(Localizer.Translate(StringTable.Pc(), StringTable.PD()), displayName));
        }

        public void SendAudio(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            // Audio goes as one Base64 line per call. The byte total grows only after the write
            // returned, so a failed write is not counted.
            SendCommand(StringTable.Pd() + Convert.ToBase64String(data));
            Interlocked.Add(ref spokenBytes, data.LongLength);
        }

        public void Finish()
        {
            SendCommand(StringTable.PE());

            // Transcription time depends on model, accelerator and utterance.
            // The size-derived timeout is a watchdog.
            bool cpuOnly = provider == WhisperExecutionProvider.Cpu;
            // For example, 960,000 bytes (30 s) on CPU gives (60 + 360) s = 420000 ms, while the
            // same audio on CUDA gives the 180000 ms computed value.
            int timeout = TimeoutCalculator.ComputeTimeoutMs(Interlocked.Read(ref spokenBytes), cpuOnly);
            WaitForProcessSignal(desktopResult, timeout, string.Format(Localizer.Translate(StringTable.Pe(), StringTable.PF()), displayName));
            // The handler is cleared only after a successful wait; a thrown wait leaves it until
            // the next BeginTranscription replaces it.
            lock (gate) onMessage = null;
        }

        public void Dispose()
        {
            // Unsubscribing comes before the disposed check, so repeat calls repeat only this
            // harmless removal.
            LicenseManager.Current.StateChanged -= OnLicenseStateChanged;
            Process current;
            ProcessJob currentJob;
            StreamWriter writer;
            bool stdinLocked;
            lock (gate)
            {
                if (disposed) return;
                // Setting disposed before teardown makes OnExited return early, so the intended
                // shutdown is not recorded as a crash.
                disposed = true;
                current = process; currentJob = job; writer = stdin;
                job = null;
            }

            if (current != null && writer != null)
            {
                stdinLocked = false;
                try
                {
                    // A blocked stdin writer cannot prevent process teardown.
                    stdinLocked = Monitor.TryEnter(stdinGate, 3000);
                    if (stdinLocked && !current.HasExited)
                    {
                        Logger.WriteLog(StringTable.Pf() + displayName + StringTable.PG());
                        // A shutdown command is sent first so the child can exit on its own within
                        // the 3000 ms wait below; otherwise it is killed.
                        writer.WriteLine(StringTable.Pg());
                    }
                }
                catch
                {
                    // Process teardown below remains sufficient.
                }
                finally
                {
                    if (stdinLocked) Monitor.Exit(stdinGate);
                }
            }

            if (current != null)
            {
                try
                {
                    if (!current.WaitForExit(3000) && !current.HasExited) current.Kill();
                }
                catch
                {
                }
                current.Dispose();
            }

            if (currentJob != null)
            {
                try { currentJob.Dispose(); }
                catch { }
            }

            lock (gate)
            {
                // Any later wait or command then throws with this message instead of waiting
                // forever on signals.
                if (string.IsNullOrWhiteSpace(scriptFailure))
                {
                    scriptFailure = string.Format(
                        Localizer.Translate(StringTable.PH(), StringTable.Ph()),
                        displayName);
                }
            }

            // Waiters are woken before the signals are disposed, and each wakes into the failure
            // recorded above.
            desktopReady.Set();
            desktopStarted.Set();
            desktopResult.Set();

            desktopReady.Dispose();
            desktopStarted.Dispose();
            desktopResult.Dispose();
        }

        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            string line = e.Data;
            // Lines without this prefix are ignored. Every tagged line except text payloads is
            // logged.
            if (string.IsNullOrEmpty(line) || !line.StartsWith(StringTable.PI(), StringComparison.Ordinal)) return;
            if (!line.StartsWith(StringTable.Pi(), StringComparison.Ordinal))
            {
                Logger.WriteLog(StringTable.Pf() + displayName + StringTable.PJ() + line + StringTable.GetString55());
            }

            if (line.StartsWith(StringTable.Pj(), StringComparison.Ordinal))
            {
                // Extended mode is on when any space-separated token of this line equals the
                // marker. There is no return, so the same line is still checked against the rules
                // below.
                extendedModeActive = Array.IndexOf(line.Split(' '), StringTable.PK()) >= 0;
            }
            if (line.StartsWith(StringTable.Pk(), StringComparison.Ordinal))
            {
                desktopReady.Set();
                return;
            }
            if (line == StringTable.PL())
            {
                desktopStarted.Set();
                return;
            }
            if (line == StringTable.Pl())
            {
                desktopResult.Set();
                return;
            }

            if (line.StartsWith(StringTable.Pi(), StringComparison.Ordinal))
            {
                try
                {
                    // The payload is the Base64 text after the first 12 characters. The handler is
                    // read under gate and called after the lock is released, so it never runs
                    // while gate is held.
                    string text = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(12)));
                    Action<string> handler;
                    lock (gate) handler = onMessage;
                    if (handler != null && !string.IsNullOrEmpty(text))
                        handler(text);
                }
                catch (FormatException)
                {
                    // A payload that is not Base64 fails the whole session, waking any pending
                    // wait with an error.
                    Fail(string.Format(
                        Localizer.Translate(StringTable.PM(), StringTable.Pm()),
                        displayName));
                }
                return;
            }

            if (line.StartsWith(StringTable.PN(), StringComparison.Ordinal) ||
                line.StartsWith(StringTable.Pn(), StringComparison.Ordinal))
            {
                // The Base64 message follows the first space at or after index 7. A missing space
                // decodes an empty payload, which Fail replaces with its generic text.
                int separator = line.IndexOf(' ', 7);
                string payload = separator >= 0 ? line.Substring(separator + 1) : string.Empty;
                try { Fail(Encoding.UTF8.GetString(Convert.FromBase64String(payload))); }
                catch { Fail(string.Format(Localizer.Translate(StringTable.PO(), StringTable.Po()), displayName)); }
            }
        }

        private void OnError(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            if (e.Data.StartsWith(StringTable.PP(), StringComparison.Ordinal)) Logger.WriteLog(e.Data);
            lock (gate)
            {
                // Trims the trace once it passes 4096 chars by keeping the last 2048. For example,
                // a length of 5000 drops 2952 chars before the new line is appended.
                if (startupTrace.Length > 4096) startupTrace.Remove(0, startupTrace.Length - 2048);
                startupTrace.AppendLine(e.Data);
            }
        }

        private void OnExited(object sender, EventArgs e)
        {
            string message;
            lock (gate)
            {
                if (disposed) return;
                message = string.Format(
                    Localizer.Translate(StringTable.PH(), StringTable.Ph()),
                    displayName);
                if (startupTrace.Length > 0)
                    message = message + StringTable.Pp() + startupTrace.ToString().Trim();
            }
            // Fail is called after leaving gate, although the lock is re-entrant.
            Fail(message);
        }

        private void Fail(string message)
        {
            lock (gate)
            {
                // A blank message falls back to a generic failure text. All three signals are then
                // set so whichever wait is pending returns and throws.
                scriptFailure = string.IsNullOrWhiteSpace(message) ? string.Format(Localizer.Translate(StringTable.PQ(), StringTable.Pq()), displayName) : message.Trim();
            }
            desktopReady.Set();
            desktopStarted.Set();
            desktopResult.Set();
        }

        /// <summary>
        /// Throws TimeoutException if the signal stays unset. If the signal was set by Fail or
        /// Dispose, or the process has gone, it throws with the recorded failure instead.
        /// </summary>
        private void WaitForProcessSignal(ManualResetEventSlim signal, int timeoutMilliseconds, string timeoutMessage)
        {
            if (!signal.Wait(timeoutMilliseconds)) throw new TimeoutException(timeoutMessage);
            lock (gate)
            {
                if (!string.IsNullOrWhiteSpace(scriptFailure)) throw new InvalidOperationException(scriptFailure);
                ThrowIfNotRunning();
            }
        }

        private void SendCommand(string command)
        {
            StreamWriter writer;
            lock (gate)
            {
                ThrowIfNotRunning();
                // The writer is read under gate, but the write itself happens outside gate under
                // stdinGate only.
                writer = stdin;
            }
            if (writer == null) throw new InvalidOperationException(string.Format(Localizer.Translate(StringTable.jA(), StringTable.ja()), displayName));
            // Audio and license-token commands are left out of the log; all other commands are
            // logged.
            if (!command.StartsWith(StringTable.Pd(), StringComparison.Ordinal) && !command.StartsWith(StringTable.PB(), StringComparison.Ordinal))
            {
                Logger.WriteLog(StringTable.Pf() + displayName + StringTable.PR() + command + StringTable.GetString55());
            }
            // Serializes writes to the process's stdin.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(stdinGate, ref lockTaken);
                writer.WriteLine(command);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(stdinGate);
            }
        }

        private void OnLicenseStateChanged(object sender, EventArgs e)
        {
            try
            {
                // With required false, this returns silently when the session is disposed or not
                // running. Any write error is logged and fails the session so that waiters wake.
                SendLicenseState(false);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.Pr() + displayName + StringTable.PS() + ex.Message);
                Fail(Localizer.Translate(StringTable.JV(), StringTable.Ps()));
            }
        }

        private void SendLicenseState(bool required)
        {
            string token;
            // The token is read before taking gate. Licensed sessions get the token line, and
            // unlicensed ones get a separate marker line.
            bool licensed = LicenseManager.Current.TryGetToken(out token);
            StreamWriter writer;
            Process current;
            lock (gate)
            {
                if (disposed)
                {
                    if (required) ThrowIfDisposed();
                    return;
                }
                writer = stdin;
                current = process;
            }

            if (writer == null || current == null || current.HasExited)
            {
                if (required) throw new InvalidOperationException(Localizer.Translate(StringTable.PT(), StringTable.Pt()));
                return;
            }

            lock (stdinGate)
            {
                writer.WriteLine(licensed
                    ? StringTable.PB() + token
                    : StringTable.PU());
            }
            if (!licensed)
            {
                if (required) throw new InvalidOperationException(Localizer.Translate(StringTable.JV(), StringTable.Ps()));
            }
        }

        private void ThrowIfNotRunning()
        {
            // Callers hold gate, which makes the process and scriptFailure reads consistent. A
            // recorded failure message is preferred over the generic not-running text.
            ThrowIfDisposed();
            if (process == null ||
                process.HasExited)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(scriptFailure)
                    ? string.Format(Localizer.Translate(StringTable.PT(), StringTable.Pu()), displayName)
                    : scriptFailure);
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(StringTable.PV());
        }

        // Arguments use the Windows CreateProcess quotation convention.
        private static string QuoteArgument(string value)
        {
            // Text without space, tab or quote is returned as is. Otherwise backslashes before a
            // quote are doubled plus one and trailing backslashes are doubled, so a"b becomes
            // "a\"b" and C:\My Models\ becomes "C:\My Models\\".
            if (value == null) return StringTable.IH();
            if (value.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return value;

            StringBuilder builder = new StringBuilder();
            builder.Append('"');
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') backslashes++;
                else if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                    backslashes = 0;
                }
                else
                {
                    builder.Append('\\', backslashes);
                    backslashes = 0;
                    builder.Append(c);
                }
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
