/*
 * Self-updates the app through three processes that share a fixed folder under the data directory.
 * The running app posts its version to an update server, validates the signed notice and manifest
 * it gets back, downloads the package and checks its size and SHA-256. It then copies its own
 * executable into that folder and starts the copy with a handoff of process id, package path,
 * install directory and manifest payload. In that copy, RunInstallerFromArguments validates the
 * manifest again, waits for the old process to exit, installs the files with a backup for rollback
 * and starts the new executable, which then deletes the updater copy through
 * DeleteTempFileFromArguments.
 */
namespace App {
    using Dictation;
    using Whisper;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Web.Script.Serialization;
    using App.Controls;
    using Strings;

    internal static class UpdateManager {
        private const string DefaultBaseUrl = "https://voice-typing.example";
        /// <summary>
        /// Shared client with a 30-second timeout for the small update-check call, kept static so
        /// connections are reused.
        /// </summary>
        private static readonly HttpClient ApiClient = CreateApiClient();
        /// <summary>
        /// A separate client with a ten-minute timeout, because package downloads can take far
        /// longer than API calls.
        /// </summary>
        private static readonly HttpClient DownloadClient = CreateDownloadClient();
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// UTF-8 without a byte-order mark, so evidence files can be read back and compared with
        /// payload strings exactly, byte for byte.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Returns at once when the environment switch is set or the app is packaged; otherwise it
        /// starts a background task and returns without waiting. readyHandle is set only after the
        /// updater process has started, so a waiter is never released when there is no update or
        /// when any step fails.
        /// </summary>
        public static void RunUpdateInBackground(EventWaitHandle readyHandle, bool relaunchLanguagePreview) {
            if (DeveloperMode.IsEnvEnabled(StringTable.GetString9())) {
                return;
            }
            if (PackageInfo.IsPackaged) {
                Logger.WriteLog(StringTable.GetString10() + PackageInfo.PackageFullName + StringTable.GetString11());
                return;
            }
            Task.Run(async delegate {
                try {
                    string manifestPayload = await CheckAndDownloadAsync();
                    // Null or blank means there is no applicable update, so nothing is copied or
                    // started.
                    if (string.IsNullOrWhiteSpace(manifestPayload)) {
                        return;
                    }
                    string updateFolder = Path.Combine(AppDataPaths.DataDirectory, "draranex_webview_win32_x64");
                    string updaterCopy = Path.Combine(updateFolder, "DraraNex.Updater.exe");
                    // The running executable is copied into the data folder and run from there as
                    // the updater, so the installer is not running from the install directory
                    // whose files it overwrites.
                    File.Copy(Application.ExecutablePath, updaterCopy, true);
                    // This must stay the same file name and folder that CheckAndDownloadAsync
                    // writes the download to.
                    string packagePath = Path.Combine(updateFolder, "DraraNex-1.5.119-win32-x64.zip");
                    // Trailing separators are trimmed because a backslash just before the closing
                    // quote would escape that quote in Windows command-line parsing.
                    string installDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = updaterCopy;
                    // RunInstallerFromArguments reads the process id, package path, install
                    // directory and manifest payload from args[1] to args[4] in this order. The
                    // optional relaunch flag comes after them and is found anywhere in the array.
                    startInfo.Arguments = StringTable.GetHandoffPrefix() + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
                        + StringTable.GetString61() + Quote(packagePath)
                        + StringTable.GetString61() + Quote(installDirectory)
                        + StringTable.GetString61() + Quote(manifestPayload)
                        + (relaunchLanguagePreview ? " --relaunch-language-preview" : string.Empty);
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    Process.Start(startInfo);
                    Logger.WriteLog("updater-main: apply started");
                    // Signalled only after the updater has launched and the launch has been
                    // logged.
                    readyHandle.Set();
                } catch (Exception ex) {
                    Logger.WriteLog("updater-main: apply failed " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns false only when the arguments are not an installer handoff (null, fewer than
        /// five, or a first argument that is not the ownership flag), so the caller can go on with
        /// a normal startup. Once the flag matches it always returns true, even after a failure,
        /// which is appended as text beside the updater executable.
        /// </summary>
        public static bool RunInstallerFromArguments(string[] args) {
            if (args == null || args.Length < 5 || !string.Equals(args[0], "--update-ownership", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            try {
                int waitPid = int.Parse(args[1], CultureInfo.InvariantCulture);
                string packagePath = Path.GetFullPath(args[2]);
                string installDirectory = Path.GetFullPath(args[3]);
                Dictionary<string, object> manifest = ReadUpdateManifest(args[4]);
                SecurityNotice notice = SecurityNotice.Parse(manifest);
                // The manifest from the command line is verified again here instead of being
                // trusted. Its version must be strictly newer than the built-in one, and its
                // notice must still be installable at the current time.
                if (CompareVersions(notice.Version, "1.5.119") <= 0 || !notice.IsInstalledBy(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) {
                    throw new InvalidDataException("Updater handoff version did not satisfy the minimum.");
                }
                // Waits before touching any file so the old process has exited and released the
                // files it holds.
                WaitForProcessExit(waitPid);
                // The package is checked against the manifest hash and size again, because it has
                // sat on disk between the two processes.
                VerifyDownload(packagePath, SignedPayloadReader.GetString((IDictionary<string, object>)manifest, "sha256"), SignedPayloadReader.GetLong((IDictionary<string, object>)manifest, "sizeBytes"));
                InstallPackage(packagePath, installDirectory);
                string newExecutable = Path.Combine(installDirectory, "DraraNex.exe");
                if (!File.Exists(newExecutable)) {
                    throw new FileNotFoundException("Updated executable is missing.", newExecutable);
                }
                string updaterPath = Application.ExecutablePath;
                bool relaunchPreview = Array.Exists(args, IsRelaunchPreviewFlag);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = newExecutable;
                // The updater's own path goes to the new app, which deletes this copy through
                // DeleteTempFileFromArguments.
                startInfo.Arguments = "--clean-install-journal " + Quote(updaterPath) + (relaunchPreview ? " --relaunch-language-preview" : string.Empty);
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            } catch (Exception ex) {
                try {
                    File.AppendAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "update-failure.txt"), ex + Environment.NewLine);
                } catch {
                }
            }
            return true;
        }

        /// <summary>
        /// True only when path resolves to exactly the updater-copy location, compared
        /// case-insensitively. A path that makes GetFullPath throw gives false, which limits
        /// cleanup to this one file.
        /// </summary>
        private static bool IsUpdaterCopyPath(string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                return false;
            }
            try {
                string expected = Path.GetFullPath(Path.Combine(AppDataPaths.DataDirectory, "draranex_webview_win32_x64", "DraraNex.Updater.exe"));
                return string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        public static void DeleteTempFileFromArguments(string[] args) {
            // A null args becomes an empty array, so FindIndex returns -1 and the check below
            // returns before args.Length is read.
            int flagIndex = Array.FindIndex(args ?? new string[0], IsCleanJournalFlag);
            // Also returns when the flag is the last argument and no path follows it.
            if (flagIndex < 0 || flagIndex + 1 >= args.Length) {
                return;
            }
            string activeJournal = args[flagIndex + 1];
            // Any other path is logged and left alone.
            if (!IsUpdaterCopyPath(activeJournal)) {
                Logger.WriteLog("updater-journal: cleanup refused " + activeJournal);
                return;
            }
            Task.Run(delegate {
                // Up to 20 attempts 500 ms apart, about 10 seconds, because the updater copy may
                // still be exiting. The loop stops after a successful delete or when the file is
                // already gone.
                for (int attempt = 0; attempt < 20; attempt++) {
                    try {
                        if (File.Exists(activeJournal)) {
                            File.Delete(activeJournal);
                        }
                    } catch {
                        Thread.Sleep(500);
                        continue;
                    }
                    break;
                }
            });
        }

        /// <summary>
        /// Throws when either side fails Version.TryParse. Missing components count as lower than
        /// zero, so "1.5" compares below "1.5.0", and "2.0" against "1.9" gives a positive result.
        /// </summary>
        internal static int CompareVersions(string left, string right) {
            Version leftVersion;
            Version rightVersion;
            if (!Version.TryParse(left, out leftVersion) || !Version.TryParse(right, out rightVersion)) {
                throw new InvalidDataException("An ownership notice version is invalid.");
            }
            return leftVersion.CompareTo(rightVersion);
        }

        /// <summary>
        /// Returns the raw manifest payload only when a strictly newer and still installable update
        /// has been downloaded and verified. It returns null when there is none, and throws on a
        /// non-success HTTP status or a malformed response.
        /// </summary>
        private static async Task<string> CheckAndDownloadAsync() {
            HttpClient client = ApiClient;
            string baseUrl = DeveloperMode.GetEnvOrDefault(StringTable.GetUpdateServerVariable(), StringTable.GetDefaultUpdateServer());
            var serializer = Serializer;
            var payload = new Dictionary<string, object>();
            payload.Add(StringTable.GetVersionRequestKey(), "1.5.119");
            payload.Add("platform", "windows-webview2");
            payload.Add("status", 2);
            string requestBody = serializer.Serialize(payload);
            HttpMethod method = HttpMethod.Post;
            string serverUrl = baseUrl;
            // Trailing slashes are trimmed so a base URL given with or without one yields the same
            // request URL.
            char[] trimChars = new char[1];
            trimChars[0] = '/';
            string trimmedUrl = serverUrl.TrimEnd(trimChars);
            HttpRequestMessage request = new HttpRequestMessage(method, trimmedUrl + StringTable.GetCheckEndpoint());
            try {
                request.Content = new StringContent(requestBody, Encoding.UTF8, StringTable.GetJsonMediaType());
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                try {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) {
                        throw new HttpRequestException("Update request failed with HTTP status " + (int)response.StatusCode + ".");
                    }
                    var responseData = Serializer.DeserializeObject(responseBody) as Dictionary<string, object>;
                    if (responseData == null) {
                        throw new InvalidDataException("Update response was not an object.");
                    }
                    object noticeFlag;
                    object availableFlag;
                    // The notice flag must be present as a JSON boolean; a missing key or any
                    // other type throws.
                    if (!responseData.TryGetValue(StringTable.GetNoticeFlagKey(), out noticeFlag) || !(noticeFlag is bool)) {
                        throw new InvalidDataException("Update response was not an object.");
                    }
                    // A flagged notice is validated and recorded only when it is newer than the
                    // built-in version. With forInstall false, RecordAndCheckNotice only logs it,
                    // and processing continues to the availability check.
                    if ((bool)noticeFlag) {
                        string noticePayload = SignedPayloadReader.GetString(responseData, "mandatoryNotice");
                        Dictionary<string, object> noticeData = ReadNotice(noticePayload);
                        if (CompareVersions(SignedPayloadReader.GetString(noticeData, StringTable.GetVersionKey()), "1.5.119") > 0) {
                            RecordAndCheckNotice(SecurityNotice.Parse(noticeData), noticePayload, false);
                        }
                    }
                    if (!responseData.TryGetValue(StringTable.GetAvailableFlagKey(), out availableFlag) || !(availableFlag is bool)) {
                        throw new InvalidDataException("Update response was not an object.");
                    }
                    if (!(bool)availableFlag) {
                        return null;
                    }
                    string manifestPayload = SignedPayloadReader.GetString(responseData, StringTable.GetManifestKey());
                    Dictionary<string, object> manifest = ReadUpdateManifest(manifestPayload);
                    // The server's availability flag is not enough on its own: a manifest that is
                    // not strictly newer also yields null.
                    if (CompareVersions(SignedPayloadReader.GetString(manifest, StringTable.GetVersionKey()), "1.5.119") <= 0) {
                        return null;
                    }
                    SecurityNotice manifestNotice = SecurityNotice.Parse(manifest);
                    // An expired manifest notice stops the update here, before anything is
                    // downloaded.
                    if (!RecordAndCheckNotice(manifestNotice, manifestPayload, true)) {
                        return null;
                    }
                    string updateFolder = Path.Combine(AppDataPaths.DataDirectory, "draranex_webview_win32_x64");
                    Directory.CreateDirectory(updateFolder);
                    // The fixed file name means each download overwrites the previous one.
                    string downloadPath = Path.Combine(updateFolder, "DraraNex-1.5.119-win32-x64.zip");
                    byte[] packageBytes = await DownloadClient.GetByteArrayAsync(SignedPayloadReader.GetString(manifest, StringTable.GetString26())).ConfigureAwait(false);
                    // The whole package is held in memory as one byte array before it is written.
                    File.WriteAllBytes(downloadPath, packageBytes);
                    // Verification runs before the payload is returned, so the caller starts the
                    // updater only after size and hash match.
                    VerifyDownload(downloadPath, SignedPayloadReader.GetString(manifest, "sha256"), SignedPayloadReader.GetLong(manifest, "sizeBytes"));
                    return manifestPayload;
                } finally {
                    if (response != null) {
                        response.Dispose();
                    }
                }
            } finally {
                if (request != null) {
                    request.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the signed payload, checks its timing through ManifestClock against the current
        /// Unix time in milliseconds, then checks schema, platform, an absolute HTTPS package URL
        /// on one of two allowed hosts (case-insensitive) and the sha256 format. Every failure
        /// throws the same InvalidDataException.
        /// </summary>
        private static Dictionary<string, object> ReadUpdateManifest(string payload) {
            Dictionary<string, object> manifest = SignedPayloadReader.ReadSignedPayload(payload);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ManifestClock.ValidateManifest((IDictionary<string, object>)manifest, now);
            string packageUrl = SignedPayloadReader.GetString(manifest, StringTable.GetString26());
            Uri packageUri;
            if (
                SignedPayloadReader.GetString(manifest, "schemaVersion") != StringTable.GetString28() ||
                SignedPayloadReader.GetString(manifest, "platform") != "windows-webview2" ||
                !Uri.TryCreate(packageUrl, UriKind.Absolute, out packageUri) ||
                packageUri.Scheme != Uri.UriSchemeHttps ||
                (!string.Equals(packageUri.Host, "voice-typing.example", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(packageUri.Host, "www.voice-typing.example", StringComparison.OrdinalIgnoreCase) ||
                 !Regex.IsMatch(SignedPayloadReader.GetString(manifest, "sha256"), StringTable.GetString33()))
            ) {
                throw new InvalidDataException("Update response provenance is invalid.");
            }
            return manifest;
        }

        /// <summary>
        /// Same signed-payload and timing checks as for the manifest, but against the notice schema
        /// value. There are no URL or hash checks.
        /// </summary>
        private static Dictionary<string, object> ReadNotice(string payload) {
            Dictionary<string, object> notice = SignedPayloadReader.ReadSignedPayload(payload);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ManifestClock.ValidateNotice(notice, now);
            if (SignedPayloadReader.GetString(notice, "schemaVersion") != StringTable.GetString35() || SignedPayloadReader.GetString(notice, "platform") != "windows-webview2") {
                throw new InvalidDataException("Ownership notice contains an invalid source or platform.");
            }
            return notice;
        }

        /// <summary>
        /// Evidence is always stored first and can throw. With forInstall false the notice is only
        /// logged and the result is false; otherwise it is true only while
        /// notice.IsInstalledBy(now) holds.
        /// </summary>
        private static bool RecordAndCheckNotice(SecurityNotice notice, string rawPayload, bool forInstall) {
            StoreNoticeEvidence(notice, rawPayload);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!forInstall) {
                Logger.WriteLog("ownership-notice: accepted v" + notice.Version);
                return false;
            }
            if (!notice.IsInstalledBy(now)) {
                Logger.WriteLog("ownership-notice: expired v" + notice.Version);
                return false;
            }
            Logger.WriteLog("ownership-notice: applicable v" + notice.Version);
            return true;
        }

        private static string GetNoticeDirectory() {
            string directory = Path.Combine(AppDataPaths.DataDirectory, "draranex_webview_win32_x64", "ownership");
            // CreateDirectory does nothing when the folder already exists, so this is safe to call
            // on every lookup.
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static string GetNoticePath(SecurityNotice notice, string suffix) {
            return Path.Combine(GetNoticeDirectory(), notice.NoticeId + suffix);
        }

        private static void StoreNoticeEvidence(SecurityNotice notice, string rawPayload) {
            // The responses file must match byte for byte if it already exists, since it is
            // written with mustMatch true.
            string responses = notice.BuildMessage(true) + Environment.NewLine + "---" + Environment.NewLine + notice.BuildMessage(false);
            WriteEvidenceFile(GetNoticePath(notice, ".responses.json"), responses, true);

            string rawPath = GetNoticePath(notice, ".raw.json");
            // The raw payload is written only the first time a notice id is seen, so the first
            // stored payload decides that id.
            if (!File.Exists(rawPath)) {
                WriteEvidenceFile(rawPath, rawPayload, false);
            }
            // What is on disk is re-read, trimmed and parsed again, so a later server response
            // with the same id but different content throws instead of replacing it.
            string storedPayload = File.ReadAllText(rawPath, Utf8NoBom).Trim();
            var storedData = SignedPayloadReader.ReadSignedPayload(storedPayload);
            SecurityNotice storedNotice = SecurityNotice.Parse(storedData);
            if (!storedNotice.IsSameAs(notice)) {
                throw new InvalidDataException("Local ownership evidence does not match the server response.");
            }
        }

        private static void WriteEvidenceFile(string path, string content, bool mustMatch) {
            try {
                // FileMode.CreateNew throws an IOException when the file already exists, and that
                // case is handled below.
                using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                    using (StreamWriter writer = new StreamWriter(stream, Utf8NoBom)) {
                        writer.Write(content);
                        writer.Flush();
                        // Flush(true) pushes the bytes through to disk before the file is closed.
                        stream.Flush(true);
                    }
                }
            } catch (IOException) {
                // After an IOException an existing file is accepted when mustMatch is false, or
                // when its text equals content ordinally. A missing file throws.
                if (!File.Exists(path) || (mustMatch && !string.Equals(File.ReadAllText(path, Utf8NoBom), content, StringComparison.Ordinal))) {
                    throw new InvalidDataException("Ownership evidence already exists with different bytes.");
                }
            }
        }

        private static void VerifyDownload(string path, string expectedSha256, long expectedSize) {
            FileInfo file = new FileInfo(path);
            // Size is checked first, so hashing is skipped when the length is wrong.
            if (!file.Exists || file.Length != expectedSize) {
                throw new InvalidDataException("Downloaded file size is invalid.");
            }
            string actualSha256;
            using (FileStream stream = File.OpenRead(path)) {
                using (SHA256 sha = SHA256.Create()) {
                    // BitConverter gives text such as "AB-CD-…", and this becomes "abcd…", so the
                    // expected value must be lowercase 64-digit hex to compare equal.
                    actualSha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.Ordinal)) {
                throw new CryptographicException("Downloaded file SHA-256 does not match.");
            }
        }

        /// <summary>
        /// Extracts into install-stage next to the package, copies each staged file into the
        /// install directory after backing up any file it overwrites, and on failure restores the
        /// backups of files copied so far before rethrowing.
        /// </summary>
        private static void InstallPackage(string packagePath, string installDirectory) {
            string parentDirectory = Path.GetDirectoryName(packagePath);
            string stageDirectory = Path.Combine(parentDirectory, "install-stage");
            string backupDirectory = Path.Combine(parentDirectory, "install-backup");
            // Leftover stage and backup folders from an earlier run are removed so their files
            // cannot mix into this install.
            DeleteDirectoryIfExists(stageDirectory);
            DeleteDirectoryIfExists(backupDirectory);
            Directory.CreateDirectory(stageDirectory);
            Directory.CreateDirectory(backupDirectory);

            using (ZipArchive archive = ZipFile.OpenRead(packagePath)) {
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // An entry such as "../x" resolves outside the stage folder and throws before
                    // anything is written.
                    string targetPath = ResolveInside(stageDirectory, entry.FullName);
                    // Entries with an empty Name are directory entries, whose full name ends in a
                    // slash.
                    if (string.IsNullOrEmpty(entry.Name)) {
                        Directory.CreateDirectory(targetPath);
                    } else {
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                        entry.ExtractToFile(targetPath, true);
                    }
                }
            }

            string relaunchTarget = Path.Combine(stageDirectory, "DraraNex.exe");
            // The main executable must be at the package root before any installed file is
            // touched.
            if (!File.Exists(relaunchTarget)) {
                throw new InvalidDataException("Update package does not contain DraraNex.exe.");
            }

            List<string> copiedFiles = new List<string>();
            try {
                foreach (string stagedFile in Directory.GetFiles(stageDirectory, "*", SearchOption.AllDirectories)) {
                    // The stage prefix is stripped, so stage\sub\a.dll becomes sub\a.dll for both
                    // the install and backup paths.
                    string relativePath = stagedFile.Substring(stageDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string installedFile = ResolveInside(installDirectory, relativePath);
                    string backupFile = ResolveInside(backupDirectory, relativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(installedFile));
                    if (File.Exists(installedFile)) {
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                        File.Copy(installedFile, backupFile, true);
                    }
                    File.Copy(stagedFile, installedFile, true);
                    // Added only after a successful copy, so rollback restores exactly the files
                    // that were replaced.
                    copiedFiles.Add(relativePath);
                }
            } catch {
                foreach (string relativePath in copiedFiles) {
                    string backupFile = ResolveInside(backupDirectory, relativePath);
                    string installedFile = ResolveInside(installDirectory, relativePath);
                    if (File.Exists(backupFile)) {
                        File.Copy(backupFile, installedFile, true);
                    }
                }
                throw;
            }
            // Cleanup happens only after every file has been copied, and the package itself is
            // deleted as well.
            DeleteDirectoryIfExists(stageDirectory);
            DeleteDirectoryIfExists(backupDirectory);
            File.Delete(packagePath);
        }

        /// <summary>
        /// Requires the full path to start with the root plus one separator, case-insensitively.
        /// The added separator stops a sibling such as "stage2" passing for root "stage", and an
        /// empty relative path, which resolves to the root itself, also throws.
        /// </summary>
        private static string ResolveInside(string rootDirectory, string relativePath) {
            string fullRoot = Path.GetFullPath(rootDirectory);
            string rootPrefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(rootDirectory, relativePath));
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Update package contains a path outside its staging directory.");
            }
            return fullPath;
        }

        private static void WaitForProcessExit(int processId) {
            try {
                using (Process process = Process.GetProcessById(processId)) {
                    // Waits up to 60 seconds; a timeout throws and the update is not applied.
                    if (!process.WaitForExit(60000)) {
                        throw new TimeoutException("DraraNex did not exit; update was not applied.");
                    }
                }
            } catch (ArgumentException) {
            }
        }

        private static void DeleteDirectoryIfExists(string path) {
            if (Directory.Exists(path)) {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Null becomes "", and inner quotes are backslash-escaped, so a"b becomes "a\"b".
        /// </summary>
        private static string Quote(string value) {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        private static HttpClient CreateApiClient() {
            HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.GetString57());
            return client;
        }

        private static HttpClient CreateDownloadClient() {
            HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(10);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.GetString57());
            return client;
        }

        /// <summary>
        /// Case-insensitive match used with Array.Exists to find the relaunch flag anywhere among
        /// the installer's arguments.
        /// </summary>
        internal static bool IsRelaunchPreviewFlag(string argument) {
            return string.Equals(argument, "--relaunch-language-preview", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCleanJournalFlag(string argument) {
            return string.Equals(argument, "--clean-install-journal", StringComparison.OrdinalIgnoreCase);
        }
    }
}
