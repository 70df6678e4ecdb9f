/*
 * Records whether a file exists, along with its length and SHA-256 digest, so a later Matches call
 * can tell whether the file on disk is still exactly what was seen earlier. Capture hashes a file
 * on disk and FromBytes fingerprints an in-memory byte array. Matches rehashes the current file
 * through the same streaming ComputeHash and compares length and digest. A fingerprint marked as
 * existing but holding no digest never matches.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace App
{
    /// <summary>
    /// Snapshot of a local file's presence, length and SHA-256 digest, re-checked
    /// immediately before the file is used. Both absent-file proofs and existing-file
    /// streaming hashes share this abstraction.
    /// </summary>
    internal sealed class FileFingerprint
    {
        private const int BufferSize = 1024 * 1024;
        /// <summary>
        /// Capture hashes files up to 16 MiB. A larger file yields a fingerprint marked as existing
        /// with a null digest, which Matches always rejects.
        /// </summary>
        private const long MaxCaptureLength = 16L * 1024 * 1024;

        private readonly byte[] digest;

        private FileFingerprint(string destinationPath, bool existed, long length, byte[] digest)
        {
            DestinationPath = destinationPath;
            Existed = existed;
            Length = length;
            this.digest = digest;
        }

        internal string DestinationPath { get; private set; }
        internal bool Existed { get; private set; }
        internal long Length { get; private set; }

        internal static FileFingerprint Capture(string path, bool readContents = true)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException(Strings.StringTable.GetString90(), Strings.StringTable.GetString91());

            var fullPath = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(fullPath);
            // The parent folder must exist. Only a missing file, not a missing directory, becomes
            // an absent-file fingerprint.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                throw new DirectoryNotFoundException(directory);

            // With readContents false, the file is recorded as absent without being opened,
            // whatever is on disk.
            if (!readContents)
                return new FileFingerprint(fullPath, false, 0, null);

            try
            {
                long length;
                var hash = ComputeHash(fullPath, CancellationToken.None, MaxCaptureLength, out length);
                return new FileFingerprint(fullPath, true, length, hash);
            }
            catch (FileNotFoundException)
            {
                return new FileFingerprint(fullPath, false, 0, null);
            }
        }

        internal bool Matches(string path, CancellationToken cancellationToken)
        {
            // An absent-file fingerprint matches only while no file exists at the path.
            if (!Existed)
                return !File.Exists(path);
            if (digest == null)
                return false;

            try
            {
                long length;
                // The stored Length is passed as the cap. A file that grew since capture therefore
                // returns a null hash, and one that shrank fails the length comparison.
                var hash = ComputeHash(path, cancellationToken, Length, out length);
                return hash != null && length == Length && DigestsEqual(hash, digest);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }

        internal static FileFingerprint FromBytes(string path, byte[] contents)
        {
            using (var sha = SHA256.Create())
            {
                return new FileFingerprint(Path.GetFullPath(path), true, contents.Length, sha.ComputeHash(contents));
            }
        }

        private static byte[] ComputeHash(
            string path,
            CancellationToken cancellationToken,
            long maxLength,
            out long length)
        {
            // FileShare.Read lets other readers open the file but refuses writers while the hash
            // is being computed.
            using (var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BufferSize,
                FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
            {
                length = stream.Length;
                if (length > maxLength)
                    return null;

                var buffer = new byte[BufferSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked after each read of up to 1 MiB, so a cancelled check
                    // stops within one buffer of work.
                    cancellationToken.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                }

                sha.TransformFinalBlock(new byte[0], 0, 0);
                return sha.Hash;
            }
        }

        private static bool DigestsEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null)
                return left == right;

            // Compare the complete digest regardless of the first differing byte while
            // retaining a length-order-independent result for a misbehaving provider.
            var difference = left.Length ^ right.Length;
            // For example, two 32-byte digests that differ only in their last byte still visit all
            // 32 positions, leave a nonzero difference and return false.
            for (int count = Math.Min(left.Length, right.Length), index = 0; index < count; index++)
                difference |= left[index] ^ right[index];

            return difference == 0;
        }
    }
}
