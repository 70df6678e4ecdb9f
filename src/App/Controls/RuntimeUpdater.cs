/*
 * Downloads, verifies and installs a set of runtime files described by a JSON manifest into a
 * local install root, and can check whether an existing installation still matches its recorded
 * manifest. ApplyUpdate serialises work on a root with an in-process semaphore and a per-user
 * named mutex, reads the installed and remote manifests, keeps the newer valid one, and returns
 * early when every selected file already has the expected size and SHA-256 digest. Otherwise it
 * prepares directories, downloads each file into a staging directory (whole, resumed by HTTP
 * range, or assembled from layers), moves it into place, re-verifies everything and only then
 * writes the manifest. A thread-static install root, set by the entry points and restored
 * afterwards, tells EnsureDirectory which ancestors it may skip when checking for reparse points.
 * Manifest parsing rejects unknown keys, unsafe relative paths, oversize data and URIs outside the
 * base URI before any file is touched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Dictation2;

namespace App.Controls {
    internal static class RuntimeUpdater {
        /// <summary>
        /// Fetcher used by both public ApplyUpdate overloads; callers inside the assembly can pass
        /// another IFileFetcher to the internal overload instead.
        /// </summary>
        private static readonly IFileFetcher DefaultFetcher = new RangeHttpClient();
        /// <summary>
        /// LockGate guards every read and write of InstallLocks, so two threads asking for the same
        /// root at once still receive one shared semaphore.
        /// </summary>
        private static readonly object LockGate = new object();
        /// <summary>
        /// Maps an install root string, compared case-insensitively, to a one-slot semaphore;
        /// entries are added on first use and never removed.
        /// </summary>
        private static readonly Dictionary<string, SemaphoreSlim> InstallLocks =
            new Dictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Accepts exactly 64 lowercase hex digits, so an uppercase digest is rejected before
        /// GetSha256 lowercases it.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex(@"^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Variant keys start with a letter and are 1 to 32 characters of letters, digits,
        /// underscore or hyphen.
        /// </summary>
        private static readonly Regex VariantKeyPattern = new Regex(@"^[A-Za-z][A-Za-z0-9_-]{0,31}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allowed values of the manifest's variant field: win-x64, win-x86 or win-arm64.
        /// </summary>
        private static readonly Regex VariantPattern = new Regex(
            @"^win-(x64|x86|arm64)$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Three dot-separated runs of digits such as 1.2.3; applied to the variantArchitecture
        /// field.
        /// </summary>
        private static readonly Regex ArchitecturePattern = new Regex(@"^\d+[.]\d+[.]\d+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The literal release/ followed by a three-part number such as 1.2.3; applied to
        /// variantPayloadDigestPolicy.
        /// </summary>
        private static readonly Regex DigestPolicyPattern = new Regex(@"^release/\d+[.]\d+[.]\d+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Windows device names such as CON, NUL, COM1 or LPT9, alone or with any extension such as
        /// nul.txt; a path segment matching this is refused.
        /// </summary>
        private static readonly Regex ReservedSegmentPattern = new Regex(
            @"^(con|prn|aux|nul|com[0-9]|lpt[0-9])([.].*)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Parses a Content-Range value of the form bytes first-last/total, for example bytes
        /// 1000-4999/5000.
        /// </summary>
        private static readonly Regex ContentRangePattern = new Regex(@"^bytes (\d+)-(\d+)/(\d+)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A UTC timestamp: four-digit year, month and day, T, hours, minutes and seconds, optional
        /// fractional seconds, then a literal Z; no other offset is accepted.
        /// </summary>
        private static readonly Regex PublishedPattern = new Regex(
            @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:[.]\d+)?Z$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Size cap for both remote and installed manifests, and the buffer size used for copying,
        /// assembling and hashing files.
        /// </summary>
        private const int OneMebibyte = 1048576;
        /// <summary>
        /// Limit on file entries plus variant layers counted together across the whole manifest,
        /// unselected variants included.
        /// </summary>
        private const int MaxFileCount = 4096;
        private const int MaxLayerCount = 1024;
        private const int MaxRelativePathLength = 512;
        /// <summary>
        /// The manifest name and the staging directory name are reserved: ValidateRelativePath
        /// refuses any entry that would overwrite the manifest or write under staging.
        /// </summary>
        private const string ManifestFileName = "runtime-manifest.json";
        private const string StagingDirectoryName = ".runtime-staging";
        /// <summary>
        /// Normalised install root of the call running on this thread: absolute, with no trailing
        /// separator. Entry points save the previous value and restore it in finally, so it never
        /// outlives the call; EnsureDirectory reads it.
        /// </summary>
        [ThreadStatic]
        private static string activeInstallRoot;

        /// <summary>
        /// Returns true only when both locks are obtained with little or no waiting, the installed
        /// manifest validates against request, and every selected file matches its size and digest.
        /// </summary>
        public static bool VerifyInstallation(UpdatePackageSpec request) {
            if (request == null) { throw new ArgumentNullException("request"); }
            var previousRoot = activeInstallRoot;
            try {
                // Sets the thread's install root before any locking, because EnsureDirectory,
                // reached through ReadInstalledManifest, depends on it.
                activeInstallRoot = Path.GetFullPath(request.InstallRoot).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return VerifyInstallationCore(request);
            } finally { activeInstallRoot = previousRoot; }
        }

        /// <summary>
        /// Waits at most 100 ms for the in-process semaphore and does not wait at all for the mutex
        /// (timeout 0, failOnTimeout false), so a busy mutex yields null and the check reports
        /// false. Any exception inside also becomes false. Release in finally runs only after Wait
        /// succeeded, since a failed Wait returns before the try.
        /// </summary>
        private static bool VerifyInstallationCore(UpdatePackageSpec request) {
            var semaphore = GetInstallSemaphore(request.InstallRoot);
            if (!semaphore.Wait(100)) { return false; }
            try {
                using (var instanceLock = AcquireInstanceLock(request.InstallRoot,
                               CancellationToken.None, 0, false)) {
                    if (instanceLock == null) { return false; }
                    RuntimeManifest installed;
                    // An unreadable or invalid manifest counts as not installed, and so does a
                    // missing one, which ReadInstalledManifest reports as null.
                    try { installed = ReadInstalledManifest(request); } catch { return false; }
                    if (installed == null) { return false; }
                    return IsInstalled(installed.Files, CancellationToken.None);
                }
            } catch { return false; } finally { semaphore.Release(); }
        }

        /// <summary>
        /// Installs or refreshes the runtime with the default fetcher and returns
        /// request.InstallRoot on success; every failure surfaces as an exception.
        /// </summary>
        public static string ApplyUpdate(UpdatePackageSpec request, Action<int> progress, CancellationToken cancellationToken) {
            return ApplyUpdate(request, progress, cancellationToken, null, DefaultFetcher);
        }

        /// <summary>
        /// As above, but mainRuntimeLock is invoked once, only when files must be downloaded, after
        /// directories are prepared and before the first download.
        /// </summary>
        public static string ApplyUpdate(
            UpdatePackageSpec request, Action<int> progress, CancellationToken cancellationToken,
            Action mainRuntimeLock) {
            return ApplyUpdate(request, progress, cancellationToken, mainRuntimeLock, DefaultFetcher);
        }

        /// <summary>
        /// Takes the fetcher explicitly and sets the thread's install root for EnsureDirectory for
        /// the whole call, restoring the previous value afterwards.
        /// </summary>
        internal static string ApplyUpdate(
            UpdatePackageSpec request, Action<int> progress, CancellationToken cancellationToken,
            Action mainRuntimeLock, IFileFetcher downloadAsync) {
            if (request == null) { throw new ArgumentNullException("request"); }
            var previousRoot = activeInstallRoot;
            try {
                activeInstallRoot = Path.GetFullPath(request.InstallRoot).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return ApplyUpdateCore(request, progress, cancellationToken, mainRuntimeLock, downloadAsync);
            } finally { activeInstallRoot = previousRoot; }
        }

        /// <summary>
        /// Uses the same two locks as VerifyInstallation but waits for both without a timeout. Only
        /// a valid manifest that is not older than the installed one is acted on, and the installed
        /// manifest is rewritten last.
        /// </summary>
        private static string ApplyUpdateCore(
            UpdatePackageSpec request, Action<int> progress, CancellationToken cancellationToken,
            Action mainRuntimeLock, IFileFetcher downloadAsync) {
            if (downloadAsync == null) { throw new ArgumentNullException("downloadAsync"); }
            var semaphore = GetInstallSemaphore(request.InstallRoot);
            // Waits without timeout, honouring cancellation; if the wait is cancelled it throws
            // before the try, so no Release follows for a slot never taken.
            semaphore.Wait(cancellationToken);
            try {
                // Timeout -1 waits for the mutex indefinitely, and with failOnTimeout true a null
                // lock can never come back here.
                using (AcquireInstanceLock(request.InstallRoot, cancellationToken, -1, true)) {
                    RuntimeManifest installed = null;
                    // A local manifest failing validation (InvalidDataException) is treated as
                    // absent so a remote one can replace it, while PackageDataException, raised
                    // for reparse points and similar local problems, aborts the update.
                    try { installed = ReadInstalledManifest(request); }
                    catch (PackageDataException) { throw; }
                    catch (InvalidDataException) { }
                    RuntimeManifest remote = null;
                    // Transient host errors (PackageIOException) fall back to the installed
                    // manifest. An invalid remote manifest is tolerated only when an installed one
                    // exists; otherwise it propagates. Exception types not listed here propagate
                    // unchanged.
                    try { remote = DownloadManifest(request, downloadAsync, cancellationToken); }
                    catch (PackageIOException) { }
                    catch (PackageDataException) { throw; }
                    catch (InvalidDataException) { if (installed == null) { throw; } }

                    // Throws PackageDataException when the remote manifest is published earlier
                    // than the installed one, or at the same instant with different JSON text.
                    if (remote != null && installed != null) { EnsureNotOlder(installed, remote); }
                    // The remote manifest wins whenever it was obtained; the installed one is used
                    // only when the remote was unavailable or invalid.
                    var manifest = remote ?? installed;
                    if (manifest == null) { throw new InvalidOperationException("No draranex runtime is available."); }
                    cancellationToken.ThrowIfCancellationRequested();
                    // Fast path: every selected file already matches. The local manifest is
                    // rewritten only when a remote one was obtained and its raw JSON differs byte
                    // for byte from the installed text, or none is installed.
                    if (IsInstalled(manifest.Files, cancellationToken)) {
                        if (remote != null && (installed == null || !string.Equals(
                            installed.RawJson, remote.RawJson, StringComparison.Ordinal))) {
                            WriteInstalledManifest(request, remote, cancellationToken);
                        }
                        CleanupStaging(request);
                        return request.InstallRoot;
                    }

                    // Directories are created and checked before mainRuntimeLock runs, so a target
                    // that is a directory or reparse point fails before the callback is invoked.
                    PrepareDirectories(request, manifest.Files);
                    if (mainRuntimeLock != null) { mainRuntimeLock(); }
                    DownloadFiles(request, manifest.Files, downloadAsync, progress, cancellationToken);
                    // Re-verifies every file after the loop, since DownloadFiles checks each one
                    // only at the moment it is committed.
                    if (!IsInstalled(manifest.Files, cancellationToken)) {
                        throw new InvalidDataException("Downloaded draranex runtime failed size or digest validation.");
                    }
                    // Written only after all files passed; if anything above throws, the previous
                    // manifest stays on disk even though some files may already have been
                    // replaced.
                    WriteInstalledManifest(request, manifest, cancellationToken);
                    CleanupStaging(request);
                    Report(progress, 100);
                    return request.InstallRoot;
                }
            } finally { semaphore.Release(); }
        }

        /// <summary>
        /// The key is the InstallRoot string exactly as given, so two spellings of one directory
        /// get different semaphores; the named mutex, built from the normalised path, still
        /// serialises them against each other.
        /// </summary>
        private static SemaphoreSlim GetInstallSemaphore(string installRoot) {
            lock (LockGate) {
                SemaphoreSlim semaphore;
                if (!InstallLocks.TryGetValue(installRoot, out semaphore)) {
                    semaphore = new SemaphoreSlim(1, 1);
                    InstallLocks.Add(installRoot, semaphore);
                }
                return semaphore;
            }
        }

        /// <summary>
        /// Builds a session-local mutex name from the SHA-256 of the absolute, upper-cased install
        /// root with trailing separators removed, so different spellings or letter cases of one
        /// directory share a 64-hex-digit name.
        /// </summary>
        internal static string GetInstanceMutexName(string installRoot) {
            var normalized = Path.GetFullPath(installRoot).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
            byte[] hash;
            using (var sha = SHA256.Create()) {
                hash = sha.ComputeHash(new UTF8Encoding(false).GetBytes(normalized));
            }
            return "Local\\DraraNexRuntimeManifest-" + BitConverter.ToString(hash).Replace("-", string.Empty);
        }

        /// <summary>
        /// Opens or creates the named mutex with an ACL granting full control only to the current
        /// user, then waits on it together with the cancellation handle. Returns an InstanceLock
        /// that owns the mutex, or null when the wait times out and failOnTimeout is false; on
        /// every other failure the mutex is disposed before the exception leaves.
        /// </summary>
        private static InstanceLock AcquireInstanceLock(string installRoot, CancellationToken cancellation, int millisecondsTimeout,
                       bool failOnTimeout) {
            var mutexName = GetInstanceMutexName(installRoot);
            SecurityIdentifier user;
            using (var identity = WindowsIdentity.GetCurrent()) { user = identity.User; }
            if (user == null) { throw new PackageDataException("Could not determine the current user's local ownership."); }
            var security = new MutexSecurity();
            // Protects the ACL from inheritance and discards inherited rules, leaving only the
            // rule added next.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new MutexAccessRule(user,
                MutexRights.FullControl, AccessControlType.Allow));
            Mutex mutex;
            bool createdNew;
            // If a mutex with this name already exists and the current user cannot open it, the
            // constructor throws UnauthorizedAccessException, which is reported as
            // PackageDataException.
            try { mutex = new Mutex(false, mutexName, out createdNew, security); }
            catch (UnauthorizedAccessException error) {
                throw new PackageDataException("The local runtime mutex belongs to another owner: " + error.Message);
            }
            var acquired = false;
            try {
                int signaled;
                try {
                    // Index 0 is the mutex and index 1 the cancellation handle, so cancelling
                    // interrupts the wait; a timeout of -1 waits forever and 0 only polls.
                    signaled = WaitHandle.WaitAny(new WaitHandle[] { mutex, cancellation.WaitHandle },
                                            millisecondsTimeout);
                    if (signaled == 1) { cancellation.ThrowIfCancellationRequested(); }
                    if (signaled == WaitHandle.WaitTimeout) {
                        if (failOnTimeout) { throw new TimeoutException("Timed out waiting for the local draranex runtime lock."); }
                        mutex.Dispose();
                        return null;
                    }
                    acquired = signaled == 0;
                }
                catch (AbandonedMutexException abandoned) {
                    if (abandoned.MutexIndex != 0 && abandoned.MutexIndex != -1) { throw; }
                    acquired = true;
                }
                // Any wait result other than 0 leaves acquired false and is treated as a failure.
                if (!acquired) { throw new PackageDataException("The local draranex runtime mutex could not be acquired."); }
                return new InstanceLock(mutex);
            } catch { mutex.Dispose(); throw; }
        }

        /// <summary>
        /// Fetches the manifest without a range and maps 5xx, 408 and 429 to PackageIOException so
        /// ApplyUpdateCore can fall back to the installed manifest. Anything else must be status
        /// 200 from exactly the requested URI; the body is capped at one mebibyte, decoded as
        /// strict UTF-8 and parsed. The response is disposed on every path.
        /// </summary>
        private static RuntimeManifest DownloadManifest(
            UpdatePackageSpec request, IFileFetcher downloadAsync, CancellationToken cancellationToken) {
            var response = downloadAsync.Fetch(request.ManifestUri, null, cancellationToken);
            try {
                if (response.StatusCode >= 500 || response.StatusCode == 408 || response.StatusCode == 429) {
                    throw new PackageIOException("The draranex runtime manifest host is temporarily unavailable.", null);
                }
                ValidateManifestResponse(response, request.ManifestUri, 200);
                var bytes = ReadLimited(response.Content, response.ContentLength, OneMebibyte, cancellationToken);
                if (bytes.Length == 0) { throw new InvalidDataException("Draranex runtime manifest is empty."); }
                string json;
                // The second argument true makes malformed UTF-8 throw instead of being silently
                // replaced with U+FFFD.
                try { json = new UTF8Encoding(false, true).GetString(bytes); }
                catch (DecoderFallbackException error) {
                    throw new InvalidDataException("Draranex runtime manifest must be valid UTF-8.", error);
                }
                return ParseManifest(json, request);
            } finally {
                if (response != null) { ((IDisposable) response).Dispose(); }
            }
        }

        /// <summary>
        /// Reads the whole stream into memory and rejects it when either the declared length or the
        /// bytes actually read exceed limit. A declared length of -1 passes the first check, so the
        /// running total enforces the cap. Example: with limit 1048576 and every read filling the
        /// 16384-byte buffer, 64 reads reach exactly the limit and a 65th would total 1064960 and
        /// throw. An empty stream returns an empty array, which callers check.
        /// </summary>
        private static byte[] ReadLimited(
            Stream content, long declared, int limit, CancellationToken cancellationToken) {
            if (content == null) { throw new InvalidDataException("Draranex runtime manifest has no content."); }
            if (declared > limit) { throw new InvalidDataException("Draranex runtime manifest exceeds the size limit."); }
            using (var output = new MemoryStream()) {
                var buffer = new byte[16384];
                int read;
                while ((read = content.Read(buffer, 0, buffer.Length)) > 0) {
                    // Checked after each read and before writing, so cancellation stops the loop
                    // within one buffer.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (output.Length + read > limit) {
                        throw new InvalidDataException("Draranex runtime manifest exceeds the size limit.");
                    }
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Requires the exact status and that the response URI equals the requested one, so a
        /// response reporting any other address is refused.
        /// </summary>
        private static void ValidateManifestResponse(RangeResponse response, Uri expected, int requiredStatusCode) {
            if (response == null || response.StatusCode != requiredStatusCode ||
                response.ResponseUri == null || !response.ResponseUri.Equals(expected)) {
                throw new InvalidDataException("Draranex runtime manifest response metadata is invalid.");
            }
        }

        /// <summary>
        /// Validates in a fixed order: key set, variant policy, runtime identity, schema against
        /// the base URI, timestamp, then file lists, and finally selects the base files plus the
        /// requested variant. Every failure is an InvalidDataException. The raw JSON is kept so
        /// installed and remote manifests can be compared and rewritten exactly.
        /// </summary>
        private static RuntimeManifest ParseManifest(string json, UpdatePackageSpec request) {
            Dictionary<string, object> root;
            try {
                // The top level must be a JSON object; an array or scalar makes the cast null and
                // is rejected just below.
                root = new JavaScriptSerializer().DeserializeObject(json) as
                     Dictionary<string, object>;
            } catch (Exception error) {
                throw new InvalidDataException("Draranex runtime manifest is not valid JSON.", error);
            }
            if (root == null) { throw new InvalidDataException("Draranex runtime manifest is not valid JSON."); }
            // Only these eight top-level keys are permitted, and the first four must be present.
            ValidateKeys((IDictionary<string, object>) root, new[] {
                    "schema", "runtimeId", "minimumGuiVersion", "files"
                }, new[] {
                    "variants", "variant", "variantArchitecture", "variantPayloadDigestPolicy"
                }, "runtime manifest");
            ValidateVariantPolicy((IDictionary<string, object>) root);
            var runtimeId = GetRequiredString((IDictionary<string, object>) root, "runtimeId");
            // Ordinal comparison, so the runtime id must match request.RuntimeId including letter
            // case.
            if (!string.Equals(runtimeId, request.RuntimeId, StringComparison.Ordinal)) {
                throw new InvalidDataException("Draranex runtime identity does not match the current machine.");
            }

            string schema = GetRequiredString((IDictionary<string, object>) root, "schema");
            string baseUri = request.BaseUri.AbsoluteUri;
            string trimmedBaseUri = baseUri.TrimEnd('/');
            if (!string.Equals(schema, baseUri, StringComparison.Ordinal) &&
                !string.Equals(schema, trimmedBaseUri, StringComparison.Ordinal)) {
                throw new InvalidDataException("Draranex runtime manifest schema identity does not match the parser.");
            }

            string publishedText = GetRequiredString((IDictionary<string, object>) root, "minimumGuiVersion");
            DateTimeOffset published;
            // The regex fixes the shape and forbids offsets other than Z; TryParse then checks the
            // values, so a month of 13 fails, and the styles keep the result in UTC.
            if (!PublishedPattern.IsMatch(publishedText) ||
                !DateTimeOffset.TryParse(publishedText, CultureInfo.InvariantCulture,
                                         DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                         out published)) {
                throw new InvalidDataException("Draranex runtime manifest minimum GUI version is invalid.");
            }

            // One counter is shared by the base list, every variant and every layer, so
            // MaxFileCount bounds the manifest as a whole.
            int fileCount = 0;
            var baseFiles = ReadFileList((IDictionary<string, object>) root, "files", request, ref fileCount);
            var variants = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
            object variantsValue;
            if (root.TryGetValue("variants", out variantsValue)) {
                // variants must be a JSON object mapping each variant key to an array of file
                // entries.
                var variantMap = variantsValue as Dictionary<string, object>;
                if (variantMap == null) {
                    throw new InvalidDataException("Draranex runtime variant dispatch is invalid.");
                }
                var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var variant in variantMap) {
                    // seenKeys ignores case, so two JSON keys differing only in case are rejected
                    // here rather than making Add on the case-insensitive variants map throw
                    // ArgumentException.
                    if (!VariantKeyPattern.IsMatch(variant.Key) || !seenKeys.Add(variant.Key)) {
                        throw new InvalidDataException("Draranex runtime variant dispatch has an invalid or duplicate key.");
                    }
                    var variantFiles = ParseFileEntries(variant.Value, request, ref fileCount);
                    if (variantFiles.Count == 0) {
                        throw new InvalidDataException("Draranex runtime variant dispatch has no files.");
                    }
                    variants.Add(variant.Key, variantFiles);
                }
            }
            // Zero means the manifest names no file anywhere; the upper bound is already enforced
            // while counting.
            if (fileCount <= 0 || fileCount > MaxFileCount) {
                throw new InvalidDataException("Draranex runtime manifest file count is invalid.");
            }

            FileSet selected;
            // Without variants the request must name no target and the base list must be
            // non-empty.
            if (variants.Count == 0) {
                if (!string.IsNullOrEmpty(request.TargetKey) || baseFiles.Count == 0) {
                    throw new InvalidDataException("Draranex runtime manifest does not contain the requested target.");
                }
                selected = BuildFileSet(baseFiles, null, request);
            } else {
                // Once variants exist a target key is mandatory, and it must match a variant key
                // ignoring case.
                if (string.IsNullOrEmpty(request.TargetKey)) {
                    throw new InvalidDataException("The local runtime target does not provide native CUDA + cublas64_12.dll + cublasLt64_12.dll evidence.");
                }
                List<FileEntry> targetFiles;
                if (!variants.TryGetValue(request.TargetKey, out targetFiles)) {
                    throw new InvalidDataException("Draranex runtime manifest does not contain the selected target variant.");
                }
                // BuildFileSet runs for every variant, not only the selected one, so a duplicate
                // path or an oversize total in any variant rejects the whole manifest.
                selected = null;
                foreach (var variant in variants) {
                    var candidate = BuildFileSet(baseFiles, variant.Value, request);
                    if (string.Equals(variant.Key, request.TargetKey, StringComparison.OrdinalIgnoreCase)) { selected = candidate; }
                }
                if (selected == null) {
                    throw new InvalidDataException("Draranex runtime manifest does not contain the requested target.");
                }
            }
            ValidateRequiredPaths(selected, request);
            return new RuntimeManifest { RawJson = json, PublishedAt = published, Files = selected };
        }

        /// <summary>
        /// Concatenates base and variant entries, rejects duplicate target paths compared
        /// case-insensitively, and sums sizes with overflow checking against
        /// request.MaximumTotalBytes. Example: base files of 300 and 500 bytes plus a variant file
        /// of 400 give TotalBytes 1200, rejected when the maximum is 1000.
        /// </summary>
        private static FileSet BuildFileSet(
            List<FileEntry> baseFiles, List<FileEntry> variantFiles, UpdatePackageSpec request) {
            var entries = new List<FileEntry>();
            entries.AddRange(baseFiles);
            if (variantFiles != null) { entries.AddRange(variantFiles); }
            if (entries.Count == 0) {
                throw new InvalidDataException("Draranex runtime dispatch has no executable files.");
            }
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var entry in entries) {
                if (!seenPaths.Add(entry.FullPath)) {
                    throw new InvalidDataException("Draranex runtime dispatch contains duplicate file paths.");
                }
                try { total = checked(total + entry.Size); }
                catch (OverflowException error) { throw new InvalidDataException("Draranex runtime selected file sizes overflow.", error); }
                if (total > request.MaximumTotalBytes) {
                    throw new InvalidDataException("Draranex runtime dispatch exceeds the total byte limit.");
                }
            }
            return new FileSet { Entries = entries, TotalBytes = total };
        }

        /// <summary>
        /// When the request lists required paths, the selected set must contain exactly those
        /// relative paths, ignoring case: a missing or extra file fails. Each required path must
        /// pass the manifest path rules and appear once. A null list skips the check; an empty list
        /// rejects every selection, since BuildFileSet never returns an empty set.
        /// </summary>
        private static void ValidateRequiredPaths(FileSet dispatch, UpdatePackageSpec request) {
            if (request.RequiredRelativePaths == null) { return; }
            var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in request.RequiredRelativePaths) {
                ValidateRelativePath(path);
                if (!required.Add(path)) { throw new InvalidDataException("Draranex runtime package identity contains duplicate required paths."); }
            }

            var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in dispatch.Entries) { actual.Add(entry.RelativePath); }
            if (!actual.SetEquals(required)) {
                throw new InvalidDataException("Draranex runtime dispatch does not exactly match the required files.");
            }
        }

        private static List<FileEntry> ReadFileList(
            IDictionary<string, object> manifest, string key, UpdatePackageSpec request, ref int files) {
            object value;
            // A missing key yields an empty list; for files this cannot happen, because
            // ValidateKeys has already required it.
            if (!manifest.TryGetValue(key, out value)) { return new List<FileEntry>(); }
            return ParseFileEntries(value, request, ref files);
        }

        /// <summary>
        /// Turns a JSON array of objects with path, length and sha256, plus optional variantLayers,
        /// into FileEntry values. Strings and dictionaries also implement IEnumerable, so they are
        /// excluded explicitly to insist on a real array.
        /// </summary>
        private static List<FileEntry> ParseFileEntries(object value, UpdatePackageSpec request, ref int files) {
            var items = value as IEnumerable;
            if (items == null || value is string || value is IDictionary) {
                throw new InvalidDataException("Draranex runtime files must be an array.");
            }
            var result = new List<FileEntry>();
            foreach (var item in items) {
                var file = item as Dictionary<string, object>;
                if (file == null) { throw new InvalidDataException("Draranex runtime file entry is invalid."); }
                ValidateKeys(file,
                  new[] { "path", "length", "sha256" },
                  new[] { "variantLayers" },
                  "runtime file entry");
                // Each entry counts once here and each of its layers once more in ParseLayers.
                files++;
                if (files > MaxFileCount) { throw new InvalidDataException("Draranex runtime manifest contains too many files."); }
                var relativePath = GetRequiredString(file, "path");
                var length = GetLength(file, "length");
                if (length > request.MaximumFileBytes) {
                    throw new InvalidDataException("Draranex runtime file exceeds the maximum file size.");
                }
                var digest = GetSha256(file, "sha256");
                // The local path and the download URI come from the same relative path, confined
                // to the install root and the base URI respectively.
                var stagedPath = ResolveLocalPath(request.InstallRoot, relativePath);
                var uri = ResolveRemoteUri(request.BaseUri, relativePath);
                List<DownloadSource> layers = null;
                object layerValue;
                // A layered file is fetched as separate pieces whose lengths must add up exactly
                // to the file length: layers of 600 and 400 bytes fit a length of 1000, layers of
                // 600 and 300 do not. Each layer is also capped by MaximumFileBytes.
                if (file.TryGetValue("variantLayers", out layerValue)) {
                    layers = ParseLayers(layerValue, request, ref files);
                    if (layers.Count == 0) {
                        throw new InvalidDataException("Draranex runtime file has an empty variant layer set.");
                    }
                    long layerTotal = 0;
                    foreach (var layer in layers) {
                        try { layerTotal = checked(layerTotal + layer.ByteCount); }
                        catch (OverflowException error) { throw new InvalidDataException("Draranex runtime layer sizes overflow.", error); }
                    }
                    if (layerTotal != length) {
                        throw new InvalidDataException("Draranex runtime file size is not the exact sum of its layers.");
                    }
                }
                result.Add(new FileEntry {
                    RelativePath = relativePath,
                    FullPath = stagedPath,
                    DownloadUri = uri,
                    Size = length,
                    Sha256 = digest,
                    Sources = layers
                });
            }
            return result;
        }

        /// <summary>
        /// Layers allow no optional keys and each counts toward MaxFileCount, with at most 1024 per
        /// file. Layers of one file must resolve to distinct URIs, compared by their absolute text.
        /// </summary>
        private static List<DownloadSource> ParseLayers(object value, UpdatePackageSpec request, ref int files) {
            var items = value as IEnumerable;
            if (items == null || value is string || value is IDictionary) {
                throw new InvalidDataException("Draranex runtime variant layers must be an array.");
            }
            var result = new List<DownloadSource>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items) {
                // Checked before adding, so the 1025th layer is the first to fail.
                if (result.Count >= MaxLayerCount) { throw new InvalidDataException("Draranex runtime file contains too many variant layers."); }
                var layer = item as Dictionary<string, object>;
                if (layer == null) { throw new InvalidDataException("Draranex runtime variant layer is invalid."); }
                ValidateKeys(layer,
                  new[] { "path", "length", "sha256" },
                  new string[0],
                  "variant layer");
                files++;
                if (files > MaxFileCount) { throw new InvalidDataException("Draranex runtime manifest contains too many files."); }
                var path = GetRequiredString(layer, "path");
                var length = GetLength(layer, "length");
                if (length > request.MaximumFileBytes) {
                    throw new InvalidDataException("Draranex runtime variant layer exceeds the per-file size.");
                }
                var digest = GetSha256(layer, "sha256");
                var uri = ResolveRemoteUri(request.BaseUri, path);
                if (!seen.Add(uri.AbsoluteUri)) {
                    throw new InvalidDataException("A variant file declares the same range source twice.");
                }
                result.Add(new DownloadSource { SourceUri = uri, ByteCount = length, Sha256 = digest });
            }
            return result;
        }

        /// <summary>
        /// A missing key, null, a non-string value and a blank or whitespace-only string all fail,
        /// and the message names the key.
        /// </summary>
        private static string GetRequiredString(IDictionary<string, object> manifest, string key) {
            object value;
            if (manifest.TryGetValue(key, out value)) {
                var text = value as string;
                if (text != null && !string.IsNullOrWhiteSpace(text)) { return text; }
            }
            throw new InvalidDataException("Draranex runtime manifest is missing " + key + ".");
        }

        /// <summary>
        /// Every required key must exist, and any key outside required plus optional, compared
        /// case-sensitively, is rejected, so unexpected or misspelt fields fail instead of being
        /// ignored.
        /// </summary>
        private static void ValidateKeys(
            IDictionary<string, object> actual, string[] required, string[] optional,
            string context) {
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in required) {
                allowed.Add(key);
                if (!actual.ContainsKey(key)) {
                    throw new InvalidDataException(
                        "Draranex " + context + " is missing a required key.");
                }
            }
            foreach (var key in optional) { allowed.Add(key); }
            foreach (var key in actual.Keys) {
                if (!allowed.Contains(key)) {
                    throw new InvalidDataException(
                        "Unsupported draranex " + context + " key: " + key + ".");
                }
            }
        }

        /// <summary>
        /// The three variant policy fields are all-or-nothing: with none present the check passes;
        /// otherwise all three must be non-blank and match their patterns, for example win-x64,
        /// 1.2.3 and release/1.2.3. Any one or two alone fail.
        /// </summary>
        private static void ValidateVariantPolicy(IDictionary<string, object> manifest) {
            var hasVariant = manifest.ContainsKey("variant");
            var hasArchitecture = manifest.ContainsKey("variantArchitecture");
            var hasPolicy = manifest.ContainsKey("variantPayloadDigestPolicy");
            if (!hasVariant && !hasArchitecture && !hasPolicy) { return; }
            if (!hasVariant || !hasArchitecture || !hasPolicy) {
                throw new InvalidDataException(
                    "Draranex runtime variant policy must define variant, variantArchitecture and variantPayloadDigestPolicy together.");
            }
            var variant = GetRequiredString(manifest, "variant");
            var architecture = GetRequiredString(manifest, "variantArchitecture");
            var policy = GetRequiredString(manifest, "variantPayloadDigestPolicy");
            if (!VariantPattern.IsMatch(variant) || !ArchitecturePattern.IsMatch(architecture) ||
                !DigestPolicyPattern.IsMatch(policy)) {
                throw new InvalidDataException(
                    "Draranex runtime variant policy is invalid.");
            }
        }

        /// <summary>
        /// Only boxed int or long values are accepted, so fractional numbers, strings and other
        /// types fail, as do zero and negative lengths; every file therefore has at least one byte.
        /// </summary>
        private static long GetLength(IDictionary<string, object> file, string key) {
            object value;
            if (!file.TryGetValue(key, out value) || value == null ||
                (!(value is int) && !(value is long))) {
                throw new InvalidDataException("Draranex runtime file length is invalid.");
            }
            long length = value is int ? (int) value : (long) value;
            if (length <= 0) { throw new InvalidDataException("Draranex runtime file length is invalid."); }
            return length;
        }

        private static string GetSha256(IDictionary<string, object> file, string key) {
            var digest = GetRequiredString(file, key);
            if (!Sha256Pattern.IsMatch(digest)) {
                throw new InvalidDataException("Draranex runtime file SHA-256 digest is invalid.");
            }
            // Lowercased so the later ordinal comparison with the hex digest from HashMatches
            // works.
            return digest.ToLowerInvariant();
        }

        /// <summary>
        /// Maps a validated slash-separated path under root and rejects any result that does not
        /// start with root plus a separator. The comparison is textual and ignores case, so it
        /// expects root in the absolute form GetFullPath returns, with no trailing separator; for
        /// example root C:\rt and bin/x.dll give C:\rt\bin\x.dll.
        /// </summary>
        private static string ResolveLocalPath(string root, string relativePath) {
            ValidateRelativePath(relativePath);
            string localRelative = relativePath.Replace('/', Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(root, localRelative));
            string rootPrefix = root + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Draranex runtime file path points outside the staging directory.");
            }
            return fullPath;
        }

        private static Uri ResolveRemoteUri(Uri baseUri, string relativePath) {
            ValidateRelativePath(relativePath);
            var segments = relativePath.Split('/');
            var builder = new StringBuilder();
            for (int i = 0; i < segments.Length; i++) {
                if (i > 0) { builder.Append('/'); }
                builder.Append(Uri.EscapeDataString(segments[i]));
            }
            var resolved = new Uri(baseUri, builder.ToString());
            if (!string.Equals(resolved.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(resolved.IdnHost, baseUri.IdnHost, StringComparison.OrdinalIgnoreCase) ||
                resolved.Port != baseUri.Port ||
                !resolved.AbsolutePath.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal)) {
                throw new InvalidDataException("Draranex runtime file URI is outside the manifest base URI.");
            }
            return resolved;
        }

        /// <summary>
        /// Accepts only forward-slash paths that are not rooted, not empty, at most 512 characters,
        /// with no leading or trailing slash. Each segment must be non-empty, not . or .., not end
        /// in a dot or space, not be a device name, and contain no control characters or any of
        /// &lt;&gt;:"\|?*.
        /// </summary>
        internal static void ValidateRelativePath(string relativePath) {
            if (string.IsNullOrWhiteSpace(relativePath) || relativePath.Length > MaxRelativePathLength ||
                relativePath.IndexOf('\\') >= 0 || relativePath.StartsWith("/", StringComparison.Ordinal) ||
                relativePath.EndsWith("/", StringComparison.Ordinal) || Path.IsPathRooted(relativePath)) {
                throw new InvalidDataException("Draranex runtime manifest has an invalid relative path.");
            }
            string[] segments = relativePath.Split('/');
            for (int i = 0; i < segments.Length; i++) {
                string segment = segments[i];
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(".", StringComparison.Ordinal) ||
                    segment.EndsWith(" ", StringComparison.Ordinal) || ReservedSegmentPattern.IsMatch(segment)) {
                    throw new InvalidDataException("Draranex runtime manifest has an invalid relative path.");
                }
                foreach (char ch in segment) {
                    if (ch < 32 || "<>:\"\\|?*".IndexOf(ch) >= 0) {
                        throw new InvalidDataException("Draranex runtime manifest path contains unsafe characters.");
                    }
                }
            }
            // The manifest file itself and anything under the staging directory are reserved for
            // the updater.
            if (string.Equals(relativePath, ManifestFileName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segments[0], StagingDirectoryName, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Draranex runtime manifest path is reserved.");
            }
        }

        /// <summary>
        /// Candidate must be published later, or at the same instant with identical JSON text;
        /// otherwise PackageDataException, which ApplyUpdateCore lets propagate.
        /// </summary>
        private static void EnsureNotOlder(RuntimeManifest current, RuntimeManifest candidate) {
            int order = candidate.PublishedAt.CompareTo(current.PublishedAt);
            if (order < 0 || (order == 0 &&
                !string.Equals(candidate.RawJson, current.RawJson, StringComparison.Ordinal))) {
                throw new PackageDataException("A newer draranex runtime manifest was already installed.");
            }
        }

        /// <summary>
        /// Returns null when the root or manifest file is missing; otherwise checks for reparse
        /// points, enforces the size range, decodes strict UTF-8 and runs the same ParseManifest
        /// validation as a downloaded manifest.
        /// </summary>
        private static RuntimeManifest ReadInstalledManifest(UpdatePackageSpec request) {
            string manifestPath = Path.Combine(request.InstallRoot, ManifestFileName);
            if (!Directory.Exists(request.InstallRoot) ||
                !File.Exists(manifestPath)) {
                return null;
            }

            EnsureNoReparsePoint(request.InstallRoot);
            EnsureNoReparsePoint(manifestPath);
            var info = new FileInfo(manifestPath);
            // Same one-mebibyte cap as the remote manifest, and an empty file is invalid.
            if (info.Length <= 0 || info.Length > 1048576L) {
                throw new InvalidDataException("Installed draranex runtime manifest has an invalid size.");
            }
            byte[] bytes;
            // FileShare.Read lets other readers open the file but blocks writers while it is read.
            using (var stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                bytes = ReadLimited(stream, info.Length, OneMebibyte, CancellationToken.None);
            }
            string json;
            try { json = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException error) {
                throw new InvalidDataException("Installed draranex runtime manifest is not valid UTF-8.", error);
            }
            // Validated against the current request, so a change of runtime id, base URI or target
            // makes the installed copy invalid, and ApplyUpdateCore then treats it as absent.
            return ParseManifest(json, request);
        }

        /// <summary>
        /// Writes the raw JSON to a uniquely named file in staging, flushes it to disk, checks
        /// cancellation, then replaces or creates the manifest through CommitFile. The finally
        /// removes the temporary file only if it is still there, that is, when the commit did not
        /// happen.
        /// </summary>
        private static void WriteInstalledManifest(UpdatePackageSpec request, RuntimeManifest manifest, CancellationToken cancellationToken) {
            EnsureDirectory(request.InstallRoot, true);
            string stagingDirectory = Path.Combine(request.InstallRoot, StagingDirectoryName);
            EnsureDirectory(stagingDirectory, true);
            string tempPath = Path.Combine(
                stagingDirectory, ".draranex-runtime-manifest." + Guid.NewGuid().ToString("N") + ".tmp");
            var bytes = new UTF8Encoding(false).GetBytes(manifest.RawJson);
            try {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                cancellationToken.ThrowIfCancellationRequested();
                string manifestPath = Path.Combine(request.InstallRoot, ManifestFileName);
                CommitFile(tempPath, manifestPath, request.InstallRoot);
            } finally { TryDeleteFile(tempPath); }
        }

        /// <summary>
        /// Removes the staging directory only when it is a real directory under the install root
        /// holding at most 128 plain files; in every other case it leaves everything as it is.
        /// </summary>
        private static void CleanupStaging(UpdatePackageSpec request) {
            string stagingDirectory = Path.GetFullPath(
                Path.Combine(request.InstallRoot, StagingDirectoryName));
            string rootPrefix = Path.GetFullPath(request.InstallRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            if (!stagingDirectory.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(stagingDirectory)) {
                return;
            }
            EnsureNoReparsePoint(stagingDirectory);
            if ((File.GetAttributes(stagingDirectory) & FileAttributes.ReparsePoint) != 0) {
                throw new PackageDataException("The draranex staging directory cannot be a reparse point.");
            }
            string[] entries = Directory.GetFileSystemEntries(stagingDirectory);
            // More than 128 entries, or any subdirectory or reparse point, leaves the directory
            // untouched.
            if (entries.Length > 128) { return; }
            foreach (string entry in entries) {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.Directory) != 0 ||
                    (attributes & FileAttributes.ReparsePoint) != 0) { return; }
            }
            foreach (string entry in entries) { TryDeleteFile(entry); }
            // Non-recursive delete only once the listing is empty; files TryDeleteFile could not
            // remove keep the directory in place.
            if (Directory.GetFileSystemEntries(stagingDirectory).Length != 0) { return; }
            Directory.Delete(stagingDirectory, false);
        }

        /// <summary>
        /// Stops at the first file that is missing or differs in size or digest; a reparse point at
        /// a file path throws instead of returning false.
        /// </summary>
        private static bool IsInstalled(FileSet dispatch, CancellationToken cancellationToken) {
            foreach (var entry in dispatch.Entries) {
                cancellationToken.ThrowIfCancellationRequested();
                if (!HasExpectedContent(entry.FullPath, entry.Size, entry.Sha256, cancellationToken)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Creates the install root, staging directory and each file's parent, checking each
        /// component for reparse points, and fails early if a target path exists as a directory or
        /// reparse point.
        /// </summary>
        private static void PrepareDirectories(UpdatePackageSpec request, FileSet dispatch) {
            EnsureDirectory(request.InstallRoot, true);
            EnsureDirectory(Path.Combine(request.InstallRoot, StagingDirectoryName), true);
            foreach (var entry in dispatch.Entries) {
                string directory = Path.GetDirectoryName(entry.FullPath);
                EnsureDirectory(directory, true);
                FileAttributes attributes;
                if (TryGetAttributes(entry.FullPath, out attributes)) {
                    if ((attributes & FileAttributes.Directory) != 0 ||
                        (attributes & FileAttributes.ReparsePoint) != 0) {
                        throw new PackageDataException("A selected draranex runtime path is a directory or reparse point: " + entry.FullPath);
                    }
                }
            }
        }

        /// <summary>
        /// Processes files in manifest order: files already correct are skipped, others are
        /// downloaded or assembled into staging, moved into place and re-checked at their final
        /// path. Progress is reported as a percentage of TotalBytes after each file and while bytes
        /// arrive.
        /// </summary>
        private static void DownloadFiles(
            UpdatePackageSpec request, FileSet dispatch, IFileFetcher downloadAsync, Action<int> progress,
            CancellationToken cancellationToken) {
            var context = new ProgressContext { Plan = dispatch, OnProgress = progress };
            string stagingDirectory = Path.Combine(request.InstallRoot, StagingDirectoryName);
            EnsureDirectory(stagingDirectory, true);
            long completed = 0;
            foreach (var entry in context.Plan.Entries) {
                Action<long> layeredProgress = null;
                Action<long> directProgress = null;
                var tracker = new FileProgressTracker();
                tracker.Context = context;

                cancellationToken.ThrowIfCancellationRequested();
                // Files already correct on disk are skipped but still counted, so percentages stay
                // relative to the whole plan.
                if (HasExpectedContent(entry.FullPath, entry.Size, entry.Sha256, cancellationToken)) {
                    completed += entry.Size;
                    Report(context.OnProgress, ToPercent(completed, context.Plan.TotalBytes));
                    continue;
                }
                // Per-file progress is added to the bytes of files already finished; with
                // TotalBytes 1000, 400 done and 100 bytes of this file received, 50 is reported.
                tracker.BaseBytes = completed;
                string downloaded;
                if (entry.Sources != null && entry.Sources.Count > 0) {
                    downloaded = AssembleLayeredFile(entry, stagingDirectory, downloadAsync,
                               layeredProgress ?? (layeredProgress = new Action<long>(tracker.ReportLocalProgress)),
                               cancellationToken);
                }
                else {
                    downloaded = DownloadRange(entry.DownloadUri, entry.Size, entry.Sha256,
                               stagingDirectory, directProgress ?? (directProgress = new Action<long>(tracker.ReportDownloadProgress)),
                               downloadAsync, cancellationToken);
                }
                // Moves the staged file into place; the finally deletes it only if the commit did
                // not consume it.
                try { CommitFile(downloaded, entry.FullPath, request.InstallRoot); }
                finally { TryDeleteFile(downloaded); }
                // Checked at the final path after the commit, so a replacement that did not take
                // effect surfaces here.
                if (!HasExpectedContent(entry.FullPath, entry.Size, entry.Sha256, cancellationToken)) {
                    throw new PackageDataException("A draranex runtime file could not be updated because it is locked.");
                }
                completed += entry.Size;
                Report(context.OnProgress, ToPercent(completed, context.Plan.TotalBytes));
            }
        }

        /// <summary>
        /// Downloads every layer into parent, concatenates them in order into a new temporary file,
        /// and verifies the whole file's size and digest. On failure the assembled file is deleted;
        /// the layer files are always deleted once this method leaves.
        /// </summary>
        private static string AssembleLayeredFile(
            FileEntry file, string parent, IFileFetcher downloadAsync, Action<long> progress,
            CancellationToken cancellationToken) {
            var layerPaths = new List<string>();
            long offset = 0;
            var relay = new ProgressRelay();
            relay.OnBytes = progress;
            string assembledPath = Path.Combine(parent, ".draranex-variant." +
                Guid.NewGuid().ToString("N") + ".tmp");
            try {
                foreach (var layer in file.Sources) {
                    // Each layer reports progress shifted by the bytes of earlier layers; with
                    // layers of 600 and 400 bytes, 100 bytes into the second layer report 700.
                    var reporter = new OffsetProgressReporter();
                    reporter.Relay = relay;
                    reporter.Offset = offset;
                    var layerPath = DownloadRange(layer.SourceUri, layer.ByteCount, layer.Sha256, parent,
                    reporter.ReportOffsetProgress,
                    downloadAsync, cancellationToken);
                    layerPaths.Add(layerPath);
                    offset += layer.ByteCount;
                }
                string result;
                using (var output = new FileStream(assembledPath, FileMode.CreateNew, FileAccess.Write,
                                               FileShare.None)) {
                    var buffer = new byte[OneMebibyte];
                    foreach (var layerPath in layerPaths) {
                        EnsureNoReparsePoint(layerPath);
                        using (var input = new FileStream(layerPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                                cancellationToken.ThrowIfCancellationRequested();
                                // Stops as soon as the concatenated layers would exceed the
                                // manifest length.
                                if (output.Length + read > file.Size) {
                                    throw new InvalidDataException("Assembled draranex runtime file length does not match the manifest.");
                                }
                                output.Write(buffer, 0, read);
                            }
                        }
                    }
                    output.Flush(true);
                }
                // Each layer was already verified alone; this checks the concatenation against the
                // file's own digest.
                if (!HasExpectedContent(assembledPath, file.Size, file.Sha256, cancellationToken)) {
                    throw new InvalidDataException("Assembled draranex runtime file failed size or digest validation.");
                }
                result = assembledPath;
                return result;
            } catch {
                TryDeleteFile(assembledPath);
                throw;
            } finally {
                foreach (var layerPath in layerPaths) {
                    if (!string.Equals(layerPath, assembledPath, StringComparison.OrdinalIgnoreCase)) { TryDeleteFile(layerPath); }
                }
            }
        }

        /// <summary>
        /// Returns the path of a new staging file holding exactly length bytes with the expected
        /// digest. A resume file named after the digest and length is reused: complete, it is
        /// copied and verified; partial, only the remaining bytes are requested. Bad data deletes
        /// both files; other failures keep what was received as the new resume file.
        /// </summary>
        private static string DownloadRange(
            Uri uri, long length, string expectedSha256, string parent, Action<long> progress,
            IFileFetcher downloadAsync, CancellationToken cancellationToken) {
            // Named after the expected digest and length, so a partial belonging to a different
            // file never matches.
            string existingPath = Path.Combine(parent, expectedSha256 + "-" +
                                                        length.ToString(CultureInfo.InvariantCulture) + ".tmp");
            long position = 0;
            string stagingPath = null;
            FileAttributes existingAttributes;
            if (TryGetAttributes(existingPath, out existingAttributes)) {
                if ((existingAttributes & FileAttributes.Directory) != 0 ||
                    (existingAttributes & FileAttributes.ReparsePoint) != 0) {
                    throw new PackageDataException("A draranex range path is a directory or reparse point.");
                }
                EnsureNoReparsePoint(existingPath);
                position = new FileInfo(existingPath).Length;
                // A complete resume file is copied into a fresh staging file and verified; if it
                // fails, both are deleted and the download restarts from byte 0.
                if (position == length) {
                    stagingPath = NewStagingPath(parent);
                    try {
                        using (var copy = CreateNewFile(stagingPath)) {
                            CopyExisting(existingPath, copy, position, cancellationToken);
                            copy.Flush(true);
                        }
                        if (HasExpectedContent(stagingPath, length, expectedSha256, cancellationToken)) {
                            DeleteFile(existingPath);
                            if (progress != null) { progress(position); }
                            var success = stagingPath;
                            stagingPath = null;
                            return success;
                        }
                    } finally { TryDeleteFile(stagingPath); }
                    stagingPath = null;
                    DeleteFile(existingPath);
                    position = 0;
                } else if (position <= 0 || position > length) {
                    DeleteFile(existingPath);
                    position = 0;
                }
            }

            try {
                // Requests a range starting at position when a partial exists, otherwise the whole
                // file.
                var response = downloadAsync.Fetch(uri, position > 0 ? position : (long?)null, cancellationToken);
                using (response) {
                    if (response.ResponseUri == null || !response.ResponseUri.Equals(uri)) {
                        throw new InvalidDataException("Draranex runtime file response metadata is invalid.");
                    }
                    // A 206 is accepted only while resuming and must carry a Content-Range that
                    // starts at position and ends at the last byte.
                    bool resumed = position > 0 && response.StatusCode == 206;
                    if (resumed) {
                        ValidateContentRange(response, position, length);
                    } else if (response.StatusCode == 200 && string.IsNullOrEmpty(response.ContentRange)) {
                        position = 0;
                    } else {
                        throw new InvalidDataException("Draranex runtime file HTTP status is invalid.");
                    }
                    long remaining = length - position;
                    // A declared length must equal the bytes still missing; -1 means undeclared
                    // and is checked by counting instead.
                    if (response.ContentLength >= 0 && response.ContentLength != remaining) {
                        throw new InvalidDataException("Draranex runtime file content length is invalid.");
                    }
                    if (response.Content == null) { throw new InvalidDataException("Draranex runtime file response has no content."); }
                    stagingPath = NewStagingPath(parent);
                    using (var output = CreateNewFile(stagingPath)) {
                        // The resumed prefix is copied first so the staging file always starts at
                        // byte 0 of the target.
                        if (position > 0) { CopyExisting(existingPath, output, position, cancellationToken); }
                        var buffer = new byte[OneMebibyte];
                        long written = position;
                        int read;
                        while ((read = response.Content.Read(buffer, 0, buffer.Length)) > 0) {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (written + read > length) {
                                throw new InvalidDataException("Draranex runtime file response exceeds the manifest length.");
                            }
                            output.Write(buffer, 0, read);
                            written += read;
                            // Reports the byte position within the whole file, including any
                            // resumed prefix.
                            if (progress != null) { progress(written); }
                        }
                        output.Flush(true);
                        // A short body throws IOException rather than InvalidDataException, which
                        // routes to TryKeepPartial so the bytes received can be resumed later.
                        if (written != length) {
                            throw new IOException("Draranex runtime file response ended early.");
                        }
                    }
                }
                if (!HasExpectedContent(stagingPath, length, expectedSha256, cancellationToken)) {
                    throw new InvalidDataException("Downloaded draranex runtime file failed size or digest validation.");
                }
                // The resume file is no longer needed once a verified complete copy exists.
                TryDeleteFile(existingPath);
                var result = stagingPath;
                stagingPath = null;
                return result;
            } catch (PackageDataException) { TryDeleteFile(stagingPath); TryDeleteFile(existingPath); throw; }
            catch (InvalidDataException) { TryDeleteFile(stagingPath); TryDeleteFile(existingPath); throw; }
            catch { TryKeepPartial(stagingPath, existingPath, parent, length); throw; }
        }

        /// <summary>
        /// A random name per call keeps repeated or concurrent attempts apart, and CreateNew
        /// refuses to reuse an existing file.
        /// </summary>
        private static string NewStagingPath(string parent) {
            return Path.Combine(parent, ".draranex-runtime." + Guid.NewGuid().ToString("N") + ".tmp");
        }

        private static FileStream CreateNewFile(string path) {
            return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// Copies exactly length bytes from source. The file must have that length when opened and
        /// hold no byte beyond it, so a resume file that changed between the size check and the
        /// copy raises PackageDataException.
        /// </summary>
        private static void CopyExisting(string source, FileStream destination, long length, CancellationToken cancellationToken) {
            EnsureNoReparsePoint(source);
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (input.Length != length) {
                    throw new PackageDataException("The existing draranex runtime range file changed while it was being resumed.");
                }
                var buffer = new byte[OneMebibyte];
                long copied = 0;
                while (copied < length) {
                    cancellationToken.ThrowIfCancellationRequested();
                    int toRead = (int) Math.Min((long) buffer.Length, length - copied);
                    int read = input.Read(buffer, 0, toRead);
                    if (read <= 0) {
                        throw new PackageDataException("The draranex runtime source changed while resuming a file.");
                    }
                    destination.Write(buffer, 0, read);
                    copied += read;
                }
                if (input.ReadByte() != -1) {
                    throw new PackageDataException("The draranex runtime source changed while resuming a file.");
                }
            }
        }

        /// <summary>
        /// Moves a partial staging file over the resume file so the next attempt can continue; for
        /// a 5000-byte file cut off after 3000 bytes, the next request starts at byte 3000. A file
        /// with no usable bytes, or any failure while committing, is simply deleted.
        /// </summary>
        private static void TryKeepPartial(string tempPath, string target, string installRoot, long length) {
            if (string.IsNullOrEmpty(tempPath)) { return; }
            try {
                if (!IsUsablePartial(tempPath, length, true)) { TryDeleteFile(tempPath); return; }
                CommitFile(tempPath, target, installRoot);
            } catch { TryDeleteFile(tempPath); }
        }

        /// <summary>
        /// With partial true the file must hold between 1 and expectedLength-1 bytes; with partial
        /// false exactly expectedLength.
        /// </summary>
        private static bool IsUsablePartial(string path, long expectedLength, bool partial) {
            FileAttributes attributes;
            if (string.IsNullOrEmpty(path) || !TryGetAttributes(path, out attributes) ||
                (attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            EnsureNoReparsePoint(path);
            long actualLength = new FileInfo(path).Length;
            return actualLength > 0 && (partial ? actualLength < expectedLength : actualLength == expectedLength);
        }

        /// <summary>
        /// Every part must agree with the request: resuming at 1000 a 5000-byte file requires bytes
        /// 1000-4999/5000 and, when declared, a content length of 4000.
        /// </summary>
        private static void ValidateContentRange(RangeResponse response, long position, long length) {
            var match = ContentRangePattern.Match(response.ContentRange ?? string.Empty);
            long first, last, total;
            if (!match.Success ||
                !long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out first) ||
                !long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out last) ||
                !long.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out total) ||
                first != position || total != length || last != length - 1 || last < first ||
                (response.ContentLength >= 0 && response.ContentLength != last - first + 1)) {
                throw new InvalidDataException(
                    "Draranex runtime resumed file uses an invalid Content-Range.");
            }
        }

        /// <summary>
        /// Compares the length first so a wrong-sized file is rejected without hashing; a reparse
        /// point throws rather than returning false.
        /// </summary>
        private static bool HasExpectedContent(string path, long expectedLength, string expectedSha256, CancellationToken cancellationToken) {
            if (!File.Exists(path)) { return false; }
            EnsureNoReparsePoint(path);
            var info = new FileInfo(path);
            return info.Length == expectedLength && HashMatches(path, expectedSha256, cancellationToken);
        }

        /// <summary>
        /// Hashes the file in one-mebibyte blocks, checking cancellation between blocks, and
        /// compares the lowercase hex result with the expected digest.
        /// </summary>
        private static bool HashMatches(string path, string expectedSha256, CancellationToken cancellationToken) {
            using (var sha = SHA256.Create()) {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    var buffer = new byte[OneMebibyte];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        cancellationToken.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, read, buffer, 0);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    string actual = BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
                    return string.Equals(actual, expectedSha256, StringComparison.Ordinal);
                }
            }
        }

        /// <summary>
        /// Moves tempPath onto target after confirming target lies under installRoot plus a
        /// separator; an existing regular file is swapped with File.Replace, with no backup, and
        /// otherwise File.Move is used. A directory or reparse point at the target is refused.
        /// </summary>
        private static void CommitFile(string tempPath, string target, string installRoot) {
            EnsureNoReparsePoint(tempPath);
            string directory = Path.GetDirectoryName(target);
            EnsureDirectory(directory, true);
            string fullTarget = Path.GetFullPath(target);
            string rootPrefix = installRoot + Path.DirectorySeparatorChar;
            if (!fullTarget.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) {
                throw new PackageDataException("A draranex runtime file path points outside the installation directory.");
            }
            FileAttributes attributes;
            if (TryGetAttributes(fullTarget, out attributes)) {
                if ((attributes & FileAttributes.Directory) != 0 ||
                    (attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new PackageDataException("A selected draranex runtime path is a directory or reparse point: " + fullTarget);
                }
                EnsureNoReparsePoint(fullTarget);
                File.Replace(tempPath, fullTarget, null);
            } else {
                File.Move(tempPath, fullTarget);
            }
        }

        /// <summary>
        /// Walks a directory path one component at a time, optionally creating missing ones, and
        /// rejects any component that is a file or reparse point. Ancestors of the active install
        /// root are only checked for existence, and a path inside the root is walked starting at
        /// the root itself.
        /// </summary>
        private static void EnsureDirectory(string path, bool create) {
            string fullPath = Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string installRoot = activeInstallRoot;
            // A path that is a proper ancestor of the install root, such as C:\apps for root
            // C:\apps\rt, is only checked or created, without the component walk.
            if (!string.IsNullOrEmpty(installRoot) &&
                installRoot.StartsWith(fullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                if (!Directory.Exists(fullPath)) {
                    if (!create) { throw new DirectoryNotFoundException(fullPath); }
                    Directory.CreateDirectory(fullPath);
                }
                return;
            }
            string current = null;
            // For a path inside the root the walk starts at the root's parent; for root C:\apps\rt
            // and path C:\apps\rt\bin it checks C:\apps\rt and then C:\apps\rt\bin.
            if (!string.IsNullOrEmpty(installRoot) &&
                (string.Equals(fullPath, installRoot, StringComparison.OrdinalIgnoreCase) ||
                 fullPath.StartsWith(installRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) {
                current = Path.GetDirectoryName(installRoot);
            }
            string pathRoot = Path.GetPathRoot(fullPath);
            string remainder;
            // Outside the install root, or with no parent to start from, the walk starts at the
            // drive root and checks every component.
            if (string.IsNullOrEmpty(current)) {
                remainder = fullPath.Substring(pathRoot.Length);
                current = pathRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                        Path.DirectorySeparatorChar;
            } else {
                remainder = fullPath.Substring(current.Length);
            }
            foreach (string component in remainder.Split(new[] {
                                                    Path.DirectorySeparatorChar,
                                                    Path.AltDirectorySeparatorChar
                                                }, StringSplitOptions.RemoveEmptyEntries)) {
                current = Path.Combine(current, component);
                FileAttributes attributes;
                if (TryGetAttributes(current, out attributes)) {
                    if ((attributes & FileAttributes.Directory) == 0 ||
                        (attributes & FileAttributes.ReparsePoint) != 0) {
                        throw new PackageDataException("A draranex runtime directory component is a reparse point or file: " + current);
                    }
                } else {
                    if (!create) { throw new DirectoryNotFoundException(current); }
                    Directory.CreateDirectory(current);
                    // Re-read after creation, so a component that turns out to be a reparse point
                    // is still rejected.
                    attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) {
                        throw new PackageDataException("A draranex runtime directory component is a reparse point or file: " + current);
                    }
                }
            }
        }

        /// <summary>
        /// Requires every parent directory to exist and pass the EnsureDirectory checks, and the
        /// path itself to exist and not be a reparse point; a missing path throws
        /// FileNotFoundException.
        /// </summary>
        private static void EnsureNoReparsePoint(string path) {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory)) { EnsureDirectory(directory, false); }
            FileAttributes attributes;
            if (!TryGetAttributes(fullPath, out attributes)) {
                throw new FileNotFoundException("Required draranex runtime file was not found.", fullPath);
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0) {
                throw new PackageDataException("A draranex runtime directory component is a reparse point or file: " + fullPath);
            }
        }

        /// <summary>
        /// Returns false only for a missing file or directory; access and other I/O errors
        /// propagate.
        /// </summary>
        private static bool TryGetAttributes(string path, out FileAttributes attributes) {
            try { attributes = File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { attributes = 0; return false; }
            catch (DirectoryNotFoundException) { attributes = 0; return false; }
        }

        /// <summary>
        /// A missing file is a no-op; an existing one is checked for reparse points before
        /// deletion.
        /// </summary>
        private static void DeleteFile(string path) {
            if (!File.Exists(path)) { return; }
            EnsureNoReparsePoint(path);
            File.Delete(path);
        }

        /// <summary>
        /// Swallows every failure, including a null path, so it is usable in cleanup blocks.
        /// </summary>
        private static void TryDeleteFile(string path) {
            try { DeleteFile(path); } catch { }
        }

        /// <summary>
        /// Clamped to 0..100 and integer-truncated; 250 of 1000 gives 25, and a zero total gives 0.
        /// </summary>
        private static int ToPercent(long value, long total) {
            if (total <= 0) { return 0; }
            return (int) Math.Min(100, Math.Max(0, value) * 100 / total);
        }

        private static void Report(Action<int> progress, int value) {
            if (progress != null) { progress(value); }
        }

        /// <summary>
        /// RawJson is kept verbatim for exact comparison and for writing the installed copy; Files
        /// is the selected base-plus-variant set.
        /// </summary>
        private sealed class RuntimeManifest {
            public string RawJson;
            public DateTimeOffset PublishedAt;
            public FileSet Files;
        }
        private sealed class FileSet {
            public List<FileEntry> Entries;
            public long TotalBytes;
        }
        /// <summary>
        /// FullPath is the final local path under the install root; Sources is null for a file
        /// downloaded whole and non-empty for one assembled from layers.
        /// </summary>
        private sealed class FileEntry {
            public string RelativePath;
            public string FullPath;
            public Uri DownloadUri;
            public long Size;
            public string Sha256;
            public List<DownloadSource> Sources;
        }
        private sealed class DownloadSource {
            public Uri SourceUri;
            public long ByteCount;
            public string Sha256;
        }
        /// <summary>
        /// Owns the acquired mutex: Dispose releases it and then disposes it, and a second Dispose
        /// does nothing.
        /// </summary>
        private sealed class InstanceLock : IDisposable {
            private Mutex mutex;
            public InstanceLock(Mutex ownedMutex) { mutex = ownedMutex; }
            public void Dispose() {
                if (mutex == null) { return; }
                try { mutex.ReleaseMutex(); } finally {
                    mutex.Dispose();
                    mutex = null;
                }
            }
        }
        private sealed class ProgressContext {
            public FileSet Plan;
            public Action<int> OnProgress;
        }
        /// <summary>
        /// BaseBytes holds the bytes of files finished before this one, so both report methods turn
        /// a per-file byte count into a plan-wide percentage.
        /// </summary>
        private sealed class FileProgressTracker {
            public ProgressContext Context;
            public long BaseBytes;
            public void ReportLocalProgress(long bytes) { RuntimeUpdater.Report(Context.OnProgress, RuntimeUpdater.ToPercent(BaseBytes + bytes, Context.Plan.TotalBytes)); }
            public void ReportDownloadProgress(long bytes) {
                RuntimeUpdater.Report(Context.OnProgress, RuntimeUpdater.ToPercent(BaseBytes + bytes, Context.Plan.TotalBytes));
            }
        }
        private sealed class ProgressRelay {
            public Action<long> OnBytes;
        }

        /// <summary>
        /// Adds Offset, the total length of earlier layers, to a layer's byte count before
        /// forwarding it.
        /// </summary>
        private sealed class OffsetProgressReporter {
            public ProgressRelay Relay;
            public long Offset;
            public void ReportOffsetProgress(long bytes) {
                if (Relay.OnBytes != null) { Relay.OnBytes(Offset + bytes); }
            }
        }
    }
}
