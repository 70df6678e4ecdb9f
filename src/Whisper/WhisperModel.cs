/*
 * Chooses where Whisper transcription runs and ensures a verified copy of its model files is on
 * disk. AccelerationDetector reads an environment preference and may run a helper process to find
 * a video controller that reports memory, picking CUDA if one is found and CPU otherwise.
 * WhisperModelStore accepts a directory only when every required file matches its expected size
 * and hash. It checks an environment override, the application folder and the data folder, in that
 * order. Otherwise it downloads the missing files one at a time into the data folder under a lock,
 * verifying each before moving it into place.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using App;
using App.Controls;
using App.Licensing;
using Dictation;
using Strings;
using DraraNex;

namespace Whisper
{
    /// <summary>Whisper execution provider selection.</summary>
    internal sealed class AccelerationInfo
    {
        public AccelerationInfo(string key, WhisperExecutionProvider provider, string detail, bool accelerated)
        {
            Key = key;
            Provider = provider;
            Detail = detail;
            Accelerated = accelerated;
        }

        public string Key { get; private set; }
        public WhisperExecutionProvider Provider { get; private set; }
        /// <summary>
        /// Holds display text built from the probe for CUDA decisions, and a localization key for
        /// CPU decisions.
        /// </summary>
        public string Detail { get; private set; }
        public bool Accelerated { get; private set; }
    }

    /// <summary>Selects the native provider and probes video controllers through a helper process.</summary>
    internal static class AccelerationDetector
    {
        /// <summary>Returns the detail text of the detected provider.</summary>
        public static bool TryGetDetail(out string detail)
        {
            // Returns false with an empty detail when detection declines, for example off Windows
            // or when CUDA is required but not found.
            AccelerationInfo decision;
            if (!TryDetect(out decision))
            {
                detail = string.Empty;
                return false;
            }
            detail = decision.Detail;
            return true;
        }

        /// <summary>Chooses CUDA/CPU from the environment preference and GPU state.</summary>
        public static bool TryDetect(out AccelerationInfo decision)
        {
            decision = null;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            // The variable is trimmed and lower-cased. Empty, "auto" and "cuda" probe the GPU; any
            // other value goes straight to the CPU decision.
            var preference = (Environment.GetEnvironmentVariable("DRARANEX_WHISPER_EXECUTION_PROVIDER") ?? string.Empty).Trim().ToLowerInvariant();
            if (preference.Length == 0 || preference == "auto" || preference == "cuda")
            {
                string gpuName, memory;
                if (TryProbeGpu(out gpuName, out memory))
                {
                    decision = new AccelerationInfo("prefer_cuda", WhisperExecutionProvider.Cuda, "CUDA: " + memory + ", " + gpuName, true);
                    return true;
                }
            }
            // An explicit "cuda" request with no GPU found yields no decision rather than a CPU
            // fallback.
            if (preference == "cuda")
            {
                return false;
            }
            // Detail here is a localization key rather than display text.
            decision = new AccelerationInfo("prefer_cuda", WhisperExecutionProvider.Cpu, "media.compute_cpu_detail", false);
            return true;
        }

        /// <summary>Returns the CPU provider for any provider other than the default one (no probing).</summary>
        public static bool TryCreateFallback(WhisperExecutionProvider forced, out AccelerationInfo decision)
        {
            // Nothing is probed. Any provider other than the enum's default value gets the CPU
            // decision, and the default value gets none.
            decision = (forced != default(WhisperExecutionProvider))
                ? new AccelerationInfo("prefer_cuda", WhisperExecutionProvider.Cpu, "media.compute_cpu_detail", false)
                : null;
            return decision != null;
        }

        /// <summary>Reads the first matching video controller entry reported by a helper process.</summary>
        public static bool TryProbeGpu(out string gpuName, out string memory)
        {
            gpuName = string.Empty;
            memory = string.Empty;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            try
            {
                var start = new ProcessStartInfo();
                // The executable path comes from CudaInstaller. The arguments ask for Name,
                // AdapterRAM and PNPDeviceID of each video controller in CSV form.
                start.FileName = CudaInstaller.LocateSystemLibrary();
                start.WorkingDirectory = Path.GetDirectoryName(start.FileName);
                start.Arguments = "path Win32_VideoController get Name,AdapterRAM,PNPDeviceID /format:csv";
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                CudaInstaller.PrepareProcess(start);
                using (var process = Process.Start(start))
                {
                    // Both streams are read asynchronously before waiting, so a full pipe cannot
                    // stall the child while this thread waits for it to exit.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // A child still running after 5 s is killed, and the probe fails.
                    if (!process.WaitForExit(5000))
                    {
                        process.Kill();
                        process.WaitForExit(1000);
                        return false;
                    }
                    if (!outputTask.Wait(1000) || !errorTask.Wait(1000))
                    {
                        return false;
                    }
                    var output = outputTask.Result;
                    foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The CSV columns are Node, AdapterRAM, Name, PNPDeviceID. A positive
                        // AdapterRAM is taken as the match.
                        var parts = line.Split(new[] { ',' }, 4);
                        double memoryBytes;
                        // The header row and rows with empty or zero memory fail this test.
                        // Splitting into at most four parts keeps any commas in the last field
                        // inside that field.
                        if (parts.Length > 1 && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out memoryBytes) && memoryBytes > 0)
                        {
                            // The first qualifying row wins; "&amp;" in its name is turned back
                            // into "&".
                            memory = parts[1].Trim();
                            // When there is no name field, a localization key is used in its
                            // place.
                            gpuName = parts.Length > 2 ? parts[2].Trim().Replace("&amp;", "&") : "transcription.gpu_unknown";
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            // Any failure to start, read or parse the helper leaves both outputs empty and returns
            // false.
            return false;
        }

        /// <summary>Returns the directory named by the environment, otherwise the default model path.</summary>
        internal static string ResolveModelDirectory()
        {
            var explicitDirectory = Environment.GetEnvironmentVariable("DRARANEX_WHISPER_ACCELERATOR_DIR");
            if (!string.IsNullOrWhiteSpace(explicitDirectory))
            {
                // A value naming an existing file is replaced by the folder containing it. An
                // unset or non-existent path falls back to ModelManager's path.
                var candidate = File.Exists(explicitDirectory) ? Path.GetDirectoryName(explicitDirectory) : explicitDirectory;
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
            return ModelManager.GetModelPath();
        }
    }

    /// <summary>Downloads and validates the Faster-Whisper CTranslate2 turbo model.</summary>
    internal static class WhisperModelStore
    {
        public const string ModelRepository = "openai/whisper-large-v3-turbo";
        public const string ModelFileName = "model.bin";

        /// <summary>
        /// Expected name, exact byte length and hash of one model file, all passed to
        /// FileHashVerifier.
        /// </summary>
        private sealed class ModelFile
        {
            public readonly string FileName;
            public readonly long Size;
            public readonly string Hash;
            public ModelFile(string fileName, long size, string hash)
            {
                FileName = fileName;
                Size = size;
                Hash = hash;
            }
        }

        private const string Source = "https://huggingface.co/example-publisher/faster-whisper-large-v3-turbo-ct2/resolve/4df90f75321148c3a29a9e2351b7ddf8f5b115a8/";
        /// <summary>
        /// Every entry must verify for a directory to be accepted, and EnsureModel fetches each
        /// entry that does not.
        /// </summary>
        private static readonly ModelFile[] RequiredFiles =
        {
            new ModelFile("config.json", 2263, "801a8864363480e37fa56767ee6601cf8ddcb00ca9fd070bb817fe3c423ca85e"),
            new ModelFile("model.bin", 1617884929, "08c96b0df354fae9c08e77b2c8cbeaede01a984d50059d1f0b273c85db11d3ab"),
            new ModelFile("preprocessor_config.json", 340, "SHA256_PLACEHOLDER"),
            new ModelFile("tokenizer.json", 2710337, "c31fcd71573cdc104743c0b4a22def5bcbdbfd285b39bfb43d90ec2842d03ed3"),
            new ModelFile("vocabulary.json", 1068114, "4c661127e3d45e835df9c765e917ccb59547ef09733f796cb951ad120605b5a9"),
        };
        /// <summary>
        /// One permit, so only one EnsureModel call in the process downloads at a time.
        /// </summary>
        private static readonly SemaphoreSlim DownloadLock = new SemaphoreSlim(1, 1);

        /// <summary>Returns the model only after all required Whisper files pass integrity verification.</summary>
        public static string FindModelPath()
        {
            return FindExistingModel(CancellationToken.None);
        }

        internal static string FindExistingModel(CancellationToken cancellationToken)
        {
            // Candidates are checked in order and the first fully valid one wins; cancellation is
            // checked before each candidate.
            foreach (var candidate in Candidates())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (HasValidFiles(candidate, cancellationToken))
                {
                    return candidate;
                }
            }
            return null;
        }

        public static string GetDefaultModelDirectory()
        {
            return Path.Combine(AppDataPaths.DataDirectory, "transcription_models", "faster-whisper-large-v3-turbo");
        }

        /// <summary>Returns the installed model, or downloads one raw file at a time.</summary>
        public static string EnsureModel(Action<string> status, CancellationToken cancellationToken)
        {
            // Fast path without the lock when a valid model already exists.
            var existing = FindExistingModel(cancellationToken);
            if (existing != null)
            {
                return existing;
            }
            NetworkBootstrap.ApplyNetworkDefaults();
            DownloadLock.Wait(cancellationToken);
            try
            {
                // Checked again after the lock is taken, since another caller may have finished
                // the download while this one waited.
                existing = FindExistingModel(cancellationToken);
                if (existing != null)
                {
                    return existing;
                }
                var directory = GetDefaultModelDirectory();
                Directory.CreateDirectory(directory);
                foreach (var required in RequiredFiles)
                {
                    var destination = Path.Combine(directory, required.FileName);
                    // Files already valid in the data folder are kept, so a run after an
                    // interruption only fetches what is missing or wrong.
                    if (FileHashVerifier.VerifyFile(destination, required.Size, required.Hash, cancellationToken))
                    {
                        continue;
                    }
                    // Data goes to a .tmp file that replaces the destination only after
                    // verification, so a failed or cancelled download never overwrites a file with
                    // a partial one.
                    var partial = destination + ".tmp";
                    Download(required, partial, status, cancellationToken);
                    Verify(required, partial, cancellationToken);
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }
                    File.Move(partial, destination);
                }
                // Returns the data folder without running it back through FindExistingModel.
                return directory;
            }
            finally
            {
                DownloadLock.Release();
            }
        }

        private static string[] Candidates()
        {
            // An unset environment variable yields null, which HasValidFiles rejects.
            return new[] { Environment.GetEnvironmentVariable("DRARANEX_WHISPER_MODEL_DIR"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "transcription_models", "faster-whisper-large-v3-turbo"), GetDefaultModelDirectory() };
        }

        private static bool HasValidFiles(string directory, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }
            // IO and access errors count as an invalid directory; other exceptions propagate to
            // the caller.
            try
            {
                foreach (var required in RequiredFiles)
                {
                    if (!FileHashVerifier.VerifyFile(Path.Combine(directory, required.FileName), required.Size, required.Hash, cancellationToken))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void Download(ModelFile required, string destination, Action<string> status, CancellationToken cancellationToken)
        {
            // A .tmp file left by an earlier attempt is resumed. One already at or past the
            // expected size is deleted and fetched again.
            var existing = File.Exists(destination) ? new FileInfo(destination).Length : 0;
            if (existing >= required.Size)
            {
                File.Delete(destination);
                existing = 0;
            }
            var request = (HttpWebRequest)WebRequest.Create(Source + required.FileName);
            request.AllowAutoRedirect = true;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = StringTable.GetString65();
            if (existing > 0)
            {
                // Requests only the bytes after those already on disk.
                request.AddRange(existing);
            }
            // Cancelling the token aborts the request in flight.
            using (cancellationToken.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // If the server ignores the range and answers with any status other than 206, the
                // partial file is overwritten from the start.
                var resuming = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!resuming)
                {
                    existing = 0;
                }
                using (var stream = response.GetResponseStream())
                using (var output = new FileStream(destination, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[1024 * 1024];
                    long total = existing;
                    int lastPercent = -1;
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Receiving more data than the expected size stops the download; the
                        // exception message is a localization key.
                        if (total + read > required.Size)
                        {
                            throw new InvalidDataException("transcription.model_size");
                        }
                        output.Write(buffer, 0, read);
                        total += read;
                        // Progress is reported only when the whole percent changes; for example,
                        // 500 of 1000 bytes gives 50.
                        var percent = (int)Math.Min(100, total * 100 / required.Size);
                        if (percent != lastPercent && status != null)
                        {
                            lastPercent = percent;
                            status(string.Format(Localizer.Translate("transcription.model_download", "Downloading model... {0}%"), (object)percent));
                        }
                    }
                }
            }
        }

        private static void Verify(ModelFile required, string partial, CancellationToken cancellationToken)
        {
            // On failure the partial file is deleted, ignoring any deletion error, so the next
            // attempt starts from scratch instead of resuming bad data.
            if (!FileHashVerifier.VerifyFile(partial, required.Size, required.Hash, cancellationToken))
            {
                try
                {
                    File.Delete(partial);
                }
                catch
                {
                }
                throw new InvalidDataException("transcription.model_hash");
            }
        }
    }
}
