/*
 * Validates and holds the settings for one runtime package download: an identifier, a strictly
 * checked HTTPS manifest address, the install folder, an optional target key, optional required
 * relative paths and size limits. All checks run in the constructor, which throws
 * ArgumentException or ArgumentOutOfRangeException on the first bad input. Every property has a
 * private setter, so a constructed instance has already passed validation. The two public
 * constructors chain to the internal one, supplying no required paths and the default limits.
 */
namespace App.Controls {
    using Strings;
    using System;
    using System.Collections.Generic;
    using System.IO;
    internal sealed class UpdatePackageSpec {
        public UpdatePackageSpec(string runtimeId, string manifestUri, string installRoot, string targetKey) : this(runtimeId, manifestUri, installRoot, targetKey, null) {
        }
        /// <summary>
        /// Default limits are 8,589,934,592 bytes (8 GiB) in total and 4,294,967,296 bytes (4 GiB)
        /// per file.
        /// </summary>
        public UpdatePackageSpec(string runtimeId, string manifestUri, string installRoot, string targetKey, IEnumerable<string> requiredRelativePaths) : this(runtimeId, manifestUri, installRoot, targetKey, requiredRelativePaths, 8589934592L, 4294967296L) {
        }
        internal UpdatePackageSpec(string runtimeId, string manifestUri, string installRoot, string targetKey, IEnumerable<string> requiredRelativePaths, long maximumTotalBytes, long maximumFileBytes) {
            if (string.IsNullOrWhiteSpace(runtimeId)) {
                throw new ArgumentException(StringTable.yg(), StringTable.yH());
            }
            Uri value;
            // The address must be absolute HTTPS on port 443, with a host equal to one of two
            // string-table values and a path starting and ending with configured strings. It may
            // contain no user info, query, fragment, percent sign or configured forbidden path
            // substring; checking the escaped path for '%' also rejects characters that need
            // escaping, such as a space, which becomes %20.
            if (manifestUri == null || manifestUri.IndexOf('%') >= 0 || !Uri.TryCreate(manifestUri, UriKind.Absolute, out value) || !string.Equals(value.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || (!string.Equals(value.IdnHost, StringTable.yh(), StringComparison.OrdinalIgnoreCase) && !string.Equals(value.IdnHost, StringTable.yI(), StringComparison.OrdinalIgnoreCase)) || value.Port != 443 || !string.IsNullOrEmpty(value.UserInfo) || !string.IsNullOrEmpty(value.Query) || !string.IsNullOrEmpty(value.Fragment) || !value.AbsolutePath.StartsWith(StringTable.yi(), StringComparison.Ordinal) || !value.AbsolutePath.EndsWith(StringTable.yJ(), StringComparison.Ordinal) || value.GetComponents(UriComponents.Path, UriFormat.UriEscaped).IndexOf('%') >= 0 || value.AbsolutePath.IndexOf(StringTable.lR(), StringComparison.Ordinal) >= 0) {
                throw new ArgumentException(StringTable.yj(), StringTable.yK());
            }
            if (string.IsNullOrWhiteSpace(installRoot)) {
                throw new ArgumentException(StringTable.ls(), StringTable.yk());
            }
            // Both limits must be positive and the per-file limit may not exceed the total; equal
            // values are accepted.
            if (maximumTotalBytes <= 0 || maximumFileBytes <= 0 || maximumFileBytes > maximumTotalBytes) {
                throw new ArgumentOutOfRangeException(StringTable.yL());
            }
            // Relative input is resolved against the current directory, and the root is captured
            // before trailing separators are trimmed.
            string fullPath = Path.GetFullPath(installRoot);
            string pathRoot = Path.GetPathRoot(fullPath);
            fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Rejects paths that begin with a configured prefix, paths with no root, and a bare
            // root: for C:\ both the full path and the root trim to C: and compare equal, ignoring
            // case.
            if (fullPath.StartsWith(StringTable.Lp(), StringComparison.Ordinal) || string.IsNullOrEmpty(pathRoot) || string.Equals(fullPath, pathRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException(StringTable.yl(), StringTable.yk());
            }
            RuntimeId = runtimeId;
            ManifestUri = value;
            BaseUri = new Uri(value, StringTable.GetString62());
            // Stored without trailing separators.
            InstallRoot = fullPath;
            // Blank or whitespace-only keys are normalized to null.
            TargetKey = (string.IsNullOrWhiteSpace(targetKey) ? null : targetKey);
            // Null means no required paths and leaves the property null; an empty sequence is
            // rejected below.
            if (requiredRelativePaths != null) {
                List<string> list = new List<string>();
                HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string current in requiredRelativePaths) {
                    // Entries must be non-blank and unique ignoring case, so a.dll and A.DLL count
                    // as duplicates.
                    if (string.IsNullOrWhiteSpace(current) || !hashSet.Add(current)) {
                        throw new ArgumentException(StringTable.yM(), StringTable.ym());
                    }
                    // Format failures from RuntimeUpdater.ValidateRelativePath are rethrown as
                    // ArgumentException, with the original as the inner exception.
                    try {
                        RuntimeUpdater.ValidateRelativePath(current);
                    }
                    catch (InvalidDataException ex) {
                        throw new ArgumentException(StringTable.lr(), StringTable.ym(), ex);
                    }
                    list.Add(current);
                }
                if (list.Count == 0) {
                    throw new ArgumentException(StringTable.yN(), StringTable.ym());
                }
                // Exposed as a read-only wrapper, so holders of the spec can't alter the validated
                // list.
                RequiredRelativePaths = list.AsReadOnly();
            }
            MaximumTotalBytes = maximumTotalBytes;
            MaximumFileBytes = maximumFileBytes;
        }
        public string RuntimeId {
            get;
            private set;
        }
        public Uri ManifestUri {
            get;
            private set;
        }
        public Uri BaseUri {
            get;
            private set;
        }
        public string InstallRoot {
            get;
            private set;
        }
        public string TargetKey {
            get;
            private set;
        }
        public IList<string> RequiredRelativePaths {
            get;
            private set;
        }
        public long MaximumTotalBytes {
            get;
            private set;
        }
        public long MaximumFileBytes {
            get;
            private set;
        }
    }
}
