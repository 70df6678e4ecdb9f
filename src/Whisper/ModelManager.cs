/*
 * Locates, checks and installs a model directory kept under the application data directory. An
 * environment variable, whose name comes from StringTable, can point to another directory. When it
 * is set, that directory is resolved and passed straight to PackageVerifier, and the package
 * installer is not used. Otherwise CreatePackageSpec builds the spec that RuntimeUpdater uses both
 * to check the installation and to download it, and PackageVerifier then checks the result.
 * IsModelDirectory compares a path only against the default location.
 */
using System;
using System.IO;
using App;
using App.Controls;
using App.Licensing;
using Strings;

namespace Whisper
{
    internal static class ModelManager
    {
        public static string GetModelPath()
        {
            return Path.Combine(AppDataPaths.DataDirectory, StringTable.ou(), StringTable.GZ());
        }

        private static UpdatePackageSpec CreatePackageSpec(string modelName)
        {
            return new UpdatePackageSpec(StringTable.GY(), StringTable.amL(), GetModelPath(), StringTable.ez(), Manifest.ResourceKeys, 4294967296L, 2147483648L);
        }

        public static bool EnsureModelAvailable(string modelName)
        {
            try
            {
                string overridePath = Environment.GetEnvironmentVariable(StringTable.Gy());
                // When the override is set, its directory is resolved from the variable's value.
                // Otherwise the default path from GetModelPath is used.
                string modelPath = string.IsNullOrWhiteSpace(overridePath) ? GetModelPath() : CudaInstaller.ResolveDirectoryPath(overridePath, StringTable.eU());
                // Only the default path gets the RuntimeUpdater installation check; an override
                // path skips it and is only verified.
                if (string.IsNullOrWhiteSpace(overridePath) && !RuntimeUpdater.VerifyInstallation(CreatePackageSpec(modelName)))
                {
                    return false;
                }

                PackageVerifier.Verify(modelPath);
                return true;
            }
            catch
            {
                // Any exception from resolving, checking or verifying becomes false, so callers
                // see the model as unavailable instead of catching an error.
                return false;
            }
        }

        public static string DownloadModel(string modelName, Action<string> progress, System.Threading.CancellationToken cancellationToken, Action callback = null)
        {
            string overridePath = Environment.GetEnvironmentVariable(StringTable.Gy());
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                // In the override branch the token is checked only once, before resolving, because
                // nothing later in that branch takes it.
                cancellationToken.ThrowIfCancellationRequested();
                string resolvedPath = CudaInstaller.ResolveDirectoryPath(overridePath, StringTable.eU());
                PackageVerifier.Verify(resolvedPath);
                return resolvedPath;
            }

            // Each percent value is formatted into a localized message before it reaches the
            // caller; a null progress makes the reports no-ops.
            string installedPath = RuntimeUpdater.ApplyUpdate(CreatePackageSpec(modelName), percent => progress?.Invoke(string.Format(Localizer.Translate(StringTable.aIr(), StringTable.asR()), percent)), cancellationToken, callback);
            // Unlike EnsureModelAvailable, a failure here propagates to the caller.
            PackageVerifier.Verify(installedPath);
            return installedPath;
        }

        internal static bool IsModelDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Both paths are made absolute and lose trailing separators, so "dir\" and "dir"
            // compare equal; the comparison also ignores case.
            string d_norm = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            string current_norm =
                Path.GetFullPath(GetModelPath()).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(d_norm, current_norm, StringComparison.OrdinalIgnoreCase);
        }
    }
}
