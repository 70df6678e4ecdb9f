/*
 * Keeps at most one BridgeHost and drives its startup. StartListening checks the license, port,
 * configuration, host path, token, acceleration and model, builds a ServerConfig, and launches the
 * host through StartWithConfig. CompleteStart then polls AwaitReady until the host reports a ready
 * or failed State. The runner and clientSettings fields are shared: ReleaseRunner clears both
 * together, and clientSettings is filled only once the host first reports readiness. Getters copy
 * runner into a local before using it, so the null test and the member read always see the same
 * instance, even if runner is replaced in between.
 */
using System;
using System.Threading;
using App.Controls;
using Dictation;
using Whisper;
using Dictation2;
using Strings;

namespace App.Licensing
{
    /// <summary>
    /// Disposal is one-way. After Dispose, StartListening and StartWithConfig throw
    /// ObjectDisposedException, while Stop and the property reads still work.
    /// </summary>
    internal sealed class IntegrationConnection : IDisposable
    {
        #region الحقول والثوابت
        /// <summary>
        /// Length of one wait slice in AwaitReady. Because the wait is on the cancellation handle,
        /// a cancel is noticed within about this many milliseconds.
        /// </summary>
        private const int PollIntervalMs = 50;
        private const int DefaultTimeoutMs = 5000;
        /// <summary>
        /// Null when no host exists. It is assigned only after a host started successfully and
        /// cancellation was rechecked, and it keeps a host that has since completed until
        /// ReleaseRunner runs.
        /// </summary>
        private BridgeHost runner;
        /// <summary>
        /// Cached on the first ready state and cleared together with runner, so it never describes
        /// an earlier host.
        /// </summary>
        private ServerSettings clientSettings;
        private bool disposed;
        #endregion

        #region الخصائص
        /// <summary>
        /// True only while a host exists and has not completed.
        /// </summary>
        public bool Running
        {
            get
            {
                BridgeHost localRunner = runner;
                return localRunner != null && !localRunner.IsCompleted;
            }
        }

        public string ListenPrefix
        {
            get
            {
                BridgeHost localRunner = runner;
                return localRunner != null ? localRunner.ListenPrefix : string.Empty;
            }
        }

        public int State
        {
            get
            {
                BridgeHost localRunner = runner;
                // With no host, State reads 4, which AwaitReady treats as a failure in the same
                // way as 3.
                return localRunner != null ? localRunner.State : 4;
            }
        }

        public string StatusDetail
        {
            get
            {
                BridgeHost localRunner = runner;
                return localRunner != null ? localRunner.StatusDetail : null;
            }
        }

        /// <summary>
        /// Hands out the result of Clone rather than the cached object. With nothing cached, it
        /// returns a fresh empty instance.
        /// </summary>
        public ServerSettings ClientSettings
        {
            get
            {
                if (clientSettings != null)
                {
                    return clientSettings.Clone();
                }
                return ServerSettings.CreateEmpty();
            }
        }

        /// <summary>
        /// Empty unless the host is running and settings were captured. Otherwise it pairs the
        /// host's listen prefix with the captured token.
        /// </summary>
        public ServiceEndpoint ClientAccess
        {
            get
            {
                ServerSettings settings = clientSettings;
                if (!Running || settings == null)
                {
                    return ServiceEndpoint.Empty();
                }
                return ServiceEndpoint.Create(ListenPrefix, settings.Token);
            }
        }
        #endregion

        #region الدوال
        /// <summary>
        /// Needs no instance. It detects acceleration first and throws InvalidOperationException if
        /// none is found. It then downloads the model for the detected key and ensures the Whisper
        /// model, passing progress and cancellation to both calls.
        /// </summary>
        public static void StartLogStream(Action<string> progress, CancellationToken cancellationToken)
        {
            AccelerationInfo acceleration;
            if (!AccelerationDetector.TryDetect(out acceleration))
            {
                throw new InvalidOperationException(Localizer.Translate(StringTable.JU(), StringTable.Ju()));
            }
            cancellationToken.ThrowIfCancellationRequested();
            ModelManager.DownloadModel(acceleration.Key, progress, cancellationToken, null);
            WhisperModelStore.EnsureModel(progress, cancellationToken);
        }

        /// <summary>
        /// Shortcut to StartListening that cannot be cancelled.
        /// </summary>
        public bool Start(int port, out string error)
        {
            return this.StartListening(port, CancellationToken.None, out error);
        }

        internal bool StartListening(int port, CancellationToken cancellationToken, out string error)
        {
            error = null;
            ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();
            // A running host is not launched again, only awaited, so a repeated call returns once
            // that host is ready or has failed.
            if (Running)
            {
                return CompleteStart(cancellationToken, out error);
            }
            // Drops any completed host left from an earlier run, with its cached settings, before
            // the checks begin.
            ReleaseRunner();
            if (!LicenseManager.Current.Snapshot.CanDictate)
            {
                error = Localizer.Translate(StringTable.JV(), StringTable.Jv());
                return false;
            }
            // Accepts only the TCP port range: 0 or 70000 is rejected before any configuration is
            // loaded.
            if (port < 1 || port > 65535)
            {
                error = StringTable.GetString7();
                return false;
            }
            ServerConfig settings;
            try
            {
                settings = ServerConfig.LoadDefault();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            string environmentPath = Environment.GetEnvironmentVariable(StringTable.JW());
            // ParseHost assigns error through its out parameter. A blank result ends the start
            // with that error unchanged.
            string defaultPath = ExitCodeCommands.ParseHost(environmentPath, out error);
            if (string.IsNullOrWhiteSpace(defaultPath))
            {
                return false;
            }
            string currentExeFullPath;
            // The value TryGetToken returns here is passed to StartWithConfig as its
            // executablePath argument.
            if (!LicenseManager.Current.TryGetToken(out currentExeFullPath))
            {
                error = Localizer.Translate(StringTable.JV(), StringTable.Jw());
                return false;
            }
            if (!ExitCodeCommands.CanListen(defaultPath, port, out error))
            {
                return false;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Uses the legacy token from the loaded config. Only when that is blank does it fall
            // back to the stored or newly created application token.
            string tokenValue = string.IsNullOrWhiteSpace(settings.LegacyToken) ? global::App.AppSettings.LoadOrCreateToken() : settings.LegacyToken;
            AccelerationInfo profile;
            if (!AccelerationDetector.TryDetect(out profile))
            {
                error = Localizer.Translate(StringTable.JU(), StringTable.Ju());
                return false;
            }
            string modelPath = WhisperModelStore.FindModelPath();
            if (string.IsNullOrWhiteSpace(modelPath))
            {
                error = Localizer.Translate(StringTable.JX(), StringTable.Jx());
                return false;
            }
            if (!ModelManager.EnsureModelAvailable(profile.Key))
            {
                error = Localizer.Translate(StringTable.JY(), StringTable.Jy());
                return false;
            }
            string modelDirectory = AccelerationDetector.ResolveModelDirectory();
            try
            {
                PackageVerifier.Verify(modelDirectory);
            }
            catch (Exception ex)
            {
                // The message for a failed verification is the acceleration message, followed by
                // the exception text wrapped in two table strings.
                error = Localizer.Translate(StringTable.JU(), StringTable.Ju()) + StringTable.JZ() + ex.Message + StringTable.GetString11();
                return false;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Empty when no model directory was resolved; otherwise a path under that directory.
            string memoriesPath = string.IsNullOrWhiteSpace(modelDirectory) ? string.Empty : System.IO.Path.Combine(modelDirectory, StringTable.eU());
            // Combines the checked host path, port and token with the loaded settings' clients
            // file and idle timeout, and with the provider label of the detected acceleration.
            ServerConfig launchConfig = new ServerConfig(defaultPath, port, tokenValue, settings.ClientsFilePath, memoriesPath, modelPath, WhisperProcess.GetProviderLabel(profile.Provider, false), settings.IdleTimeoutSeconds, StringTable.Jz(), true, AppDataPaths.IntegrationTokensFile, true, true);
            if (!StartWithConfig(launchConfig, currentExeFullPath, cancellationToken, out error))
            {
                return false;
            }
            return CompleteStart(cancellationToken, out error);
        }

        /// <summary>
        /// Turns a launched host into a result. Readiness gives true. A failure or timeout stops
        /// the host and returns false. Any exception, cancellation included, stops the host before
        /// it is rethrown, so runner never keeps a half-started host.
        /// </summary>
        private bool CompleteStart(CancellationToken cancellationToken, out string error)
        {
            try
            {
                if (AwaitReady(cancellationToken, out error))
                {
                    return true;
                }
            }
            catch
            {
                Stop();
                throw;
            }
            Stop();
            return false;
        }

        /// <summary>
        /// Polls State every 50 ms for up to 125 seconds. States 1 and 2 count as ready and capture
        /// client settings. States 3 and 4 fail, using StatusDetail when it is present, else a
        /// formatted message. Passing the deadline gives a timeout message. Cancellation throws
        /// OperationCanceledException.
        /// </summary>
        internal bool AwaitReady(CancellationToken cancellationToken, out string error)
        {
            error = null;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(125000d);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int currentState = State;
                if (currentState == 1 || currentState == 2)
                {
                    CaptureClientSettings();
                    return true;
                }
                if (currentState == 3 || currentState == 4)
                {
                    error = string.IsNullOrWhiteSpace(StatusDetail) ? string.Format(Localizer.Translate(StringTable.jA(), StringTable.ja()), Localizer.Translate(StringTable.jB(), StringTable.jb())) : StatusDetail;
                    return false;
                }
                // WaitOne returns true only when the token is cancelled, so a cancel cuts the
                // sleep short instead of waiting out the full interval.
                if (cancellationToken.WaitHandle.WaitOne(PollIntervalMs))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            error = string.Format(Localizer.Translate(StringTable.jC(), StringTable.jc()), Localizer.Translate(StringTable.jB(), StringTable.jb()));
            return false;
        }

        /// <summary>
        /// Captures only once per host. An existing cache is kept, and nothing is captured when the
        /// host is gone or completed. On capture, the listen prefix, device and model names are
        /// logged.
        /// </summary>
        private void CaptureClientSettings()
        {
            if (clientSettings != null)
            {
                return;
            }
            BridgeHost localRunner = runner;
            if (localRunner == null || localRunner.IsCompleted)
            {
                return;
            }
            ServerConfig config = localRunner.Config;
            clientSettings = ServerSettings.CreateLocal(config.Port, config.LegacyToken);
            Logger.WriteLog(StringTable.jD() + localRunner.ListenPrefix + StringTable.jd() + config.DeviceName + StringTable.jE() + config.ModelName);
        }

        /// <summary>
        /// This overload throws ArgumentException for a blank executable path. The private overload
        /// does not check it.
        /// </summary>
        internal bool StartWithConfig(ServerConfig config, string executablePath, out string error)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                throw new ArgumentException(StringTable.je(), StringTable.jF());
            }
            return StartWithConfig(config, executablePath, CancellationToken.None, out error);
        }

        /// <summary>
        /// Returns true without launching anything when a host is already running, so callers still
        /// have to await readiness. It rejects a null config, a config without the loopback prefix,
        /// and one with a blank legacy token.
        /// </summary>
        private bool StartWithConfig(ServerConfig config, string executablePath, CancellationToken cancellationToken, out string error)
        {
            error = null;
            ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();
            if (Running)
            {
                return true;
            }
            ReleaseRunner();
            if (config == null)
            {
                error = StringTable.jf();
                return false;
            }
            if (!config.IncludeLoopbackPrefix)
            {
                error = StringTable.jG();
                return false;
            }
            if (string.IsNullOrWhiteSpace(config.LegacyToken))
            {
                error = StringTable.jg();
                return false;
            }
            // The new host is not stored in runner until it has started and cancellation has been
            // checked again. If either step fails, it is disposed here.
            BridgeHost newRunner = new BridgeHost(config, FileLogger.ForDirectory(AppDataPaths.DataDirectory), false, executablePath, null);
            cancellationToken.ThrowIfCancellationRequested();
            if (!newRunner.Start(out error))
            {
                newRunner.Dispose();
                return false;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                newRunner.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }
            runner = newRunner;
            return true;
        }

        /// <summary>
        /// Ignored when there is no live host or the message is blank. Otherwise the message goes
        /// to SetModel.
        /// </summary>
        public void SendToHost(string message)
        {
            BridgeHost localRunner = runner;
            if (localRunner != null && !localRunner.IsCompleted && !string.IsNullOrWhiteSpace(message))
            {
                localRunner.SetModel(message);
            }
        }

        /// <summary>
        /// Logs only when there is a host to release. Later calls do nothing.
        /// </summary>
        public void Stop()
        {
            if (runner == null)
            {
                return;
            }
            Logger.WriteLog(StringTable.jH());
            ReleaseRunner();
        }

        /// <summary>
        /// Clears both fields before disposing the old host, so readers see no host while disposal
        /// runs.
        /// </summary>
        private void ReleaseRunner()
        {
            BridgeHost oldRunner = runner;
            runner = null;
            clientSettings = null;
            if (oldRunner != null)
            {
                oldRunner.Dispose();
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.jh());
            }
        }

        /// <summary>
        /// Releases the host once and marks the object, so any later start attempt throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            ReleaseRunner();
        }
        #endregion
    }
}
