/*
 * Records an AudioSource that must already be 16 kHz mono 16-bit into a WAV file inside a newly
 * named lease folder whose ACL grants only the current user, then serves sample-aligned ranges of
 * that file back as new AudioSource readers. Each lease folder holds an exclusively opened guard
 * file for as long as its AudioClip lives, and the sweep and TryDeleteLease treat a guard they
 * cannot open as a live lease and leave it alone. Dispose closes the guard and deletes the folder,
 * or renames it with a second prefix when deletion fails so a later sweep removes it without
 * waiting out the grace period. Every lease creation first sweeps its parent folder, and
 * CleanupDataDirectory runs the same sweep on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace App
{
    /// A mono, 16-kHz, 16-bit PCM WAV recording kept in a private folder on
    /// disk, from which segments can be read back.
    internal sealed class AudioClip : IDisposable
    {
        internal const int SampleRateHz = 16000;
        internal const int MonoChannelCount = 1;
        internal const int BitDepth = 16;
        /// <summary>
        /// Size of the header WriteWaveHeader emits: 12 bytes of RIFF preamble, 24 of fmt chunk and
        /// 8 of data chunk header; SegmentReader skips it to reach the first sample.
        /// </summary>
        internal const int WavHeaderSize = 44;
        /// <summary>
        /// Largest chunk a SegmentReader returns: 65536 bytes, i.e. 32768 samples or 2.048 s at
        /// 32000 bytes per second; being even, it keeps chunks on sample boundaries.
        /// </summary>
        private const int MaximumCopyBytes = 64 * 1024;
        /// <summary>
        /// Cap on directory entries one sweep looks at, whether or not their names match.
        /// </summary>
        private const int MaximumLeaseFolders = 64;
        /// <summary>
        /// Cap on folders one sweep deletes, bounding the time a lease creation spends cleaning up.
        /// </summary>
        private const int MaximumTrashFoldersPerSweep = 16;
        private const string JobPrefix = "job-";
        private const string OrphanPrefix = "orphan-";
        /// <summary>
        /// Lease folder this clip owns and deletes on Dispose.
        /// </summary>
        private readonly string folderPath;
        private readonly string wavePath;
        private readonly string sourcePath;
        /// <summary>
        /// Count of PCM bytes after the 44-byte header; even and above zero, since
        /// CreateInDirectory rejects odd chunks and empty recordings.
        /// </summary>
        private readonly long dataLength;
        /// <summary>
        /// Exclusive handle on the lease's guard file, not on the WAV, held for the clip's lifetime
        /// so TryDeleteLease cannot open it and sweeps leave the folder alone; nulled on Dispose.
        /// </summary>
        private FileStream waveStream;
        /// <summary>
        /// Set to 1 once by Dispose through Interlocked and read by ThrowIfDisposed.
        /// </summary>
        private int disposed;

        private AudioClip(string folderPath, string wavePath, string sourcePath, long dataLength,
            FileStream waveStream)
        {
            this.folderPath = folderPath;
            this.wavePath = wavePath;
            this.sourcePath = sourcePath;
            this.dataLength = dataLength;
            this.waveStream = waveStream;
        }

        internal string WavePath
        {
            get
            {
                ThrowIfDisposed();
                return wavePath;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                // Each sample is 2 bytes and lasts TicksPerSecond / 16000 = 625 ticks, so 32000
                // data bytes give 16000 samples and 10,000,000 ticks, one second. Unlike WavePath
                // this does not check for disposal.
                return TimeSpan.FromTicks(checked((dataLength / 2) * (TimeSpan.TicksPerSecond / SampleRateHz)));
            }
        }


        public static AudioClip Create(AudioSource source, Action<int> progress,
            System.Threading.CancellationToken cancellationToken)
        {
            // Uses the folder from Trash() as the parent of the new lease folder.
            return CreateInDirectory(source, Trash(), progress, cancellationToken);
        }

        internal static AudioClip CreateInDirectory(AudioSource source, string parentDirectory,
            Action<int> progress, System.Threading.CancellationToken cancellationToken)
        {
            if (source == null)
            {
                throw new ArgumentNullException(Strings.StringTable.GetString548());
            }

            // Only the exact format the written header describes is accepted; the source is
            // disposed before throwing, and the finally block disposes it as well.
            if (source.SampleRate != SampleRateHz || source.ChannelCount != 1 || source.BitsPerSample != 16)
            {
                source.Dispose();
                throw new InvalidOperationException(global::Whisper.Localizer.Translate(Strings.StringTable.GetString549(),
                    Strings.StringTable.GetString550()));
            }

            string leasePath = null;
            string wavePath = null;
            FileStream waveStream = null;
            bool completed = false;
            try
            {
                // Creating the lease also sweeps stale folders in the same parent.
                leasePath = CreateLeaseFolder(parentDirectory);
                // Guard file, opened with FileShare.None and a 1-byte buffer; this handle stays
                // open and passes into the clip, which is how sweeps recognise the lease as in
                // use.
                waveStream = new FileStream(Path.Combine(leasePath, Strings.StringTable.GetString551()),
                    FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1,
                    FileOptions.WriteThrough);
                wavePath = Path.Combine(leasePath, Strings.StringTable.GetString552());
                long dataLength = 0;

                // Readers are allowed while writing; this stream is closed before the clip is
                // returned, so later reads go through SegmentReader's own handles.
                using (FileStream visibleWave = new FileStream(wavePath, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
                {
                    // A zero-length placeholder header reserves the 44 bytes; it is rewritten once
                    // the real length is known.
                    WriteWaveHeader(visibleWave, 0);
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A null chunk marks the end of the source; empty chunks are skipped.
                        byte[] chunk = source.ReadChunk(cancellationToken);
                        if (chunk == null)
                        {
                            break;
                        }

                        if (chunk.Length == 0)
                        {
                            continue;
                        }
                        // An odd length would split a 16-bit sample, and the second test keeps
                        // dataLength from overflowing.
                        if ((chunk.Length & 1) != 0
                            || dataLength > long.MaxValue - chunk.Length)
                        {
                            throw new InvalidOperationException(global::Whisper.Localizer.Translate(Strings.StringTable.GetString553(),
                                Strings.StringTable.GetString554()));
                        }

                        visibleWave.Write(chunk, 0, chunk.Length);
                        dataLength += chunk.Length;
                        // Progress is reported only when the source knows a positive total
                        // duration, and is clamped to 0 to 100.
                        if (progress != null && source.Duration.HasValue
                            && source.Duration.Value > TimeSpan.Zero)
                        {
                            progress(Math.Max(0, Math.Min(100, source.ProgressPercent)));
                        }
                    }

                    // An empty recording is an error, which keeps Duration and GetSegment away
                    // from a zero-length clip.
                    if (dataLength == 0)
                    {
                        throw new InvalidOperationException(global::Whisper.Localizer.Translate(Strings.StringTable.GetString555(),
                            Strings.StringTable.GetString556()));
                    }

                    // Rewinds to overwrite the placeholder; above uint.MaxValue - 36 bytes the
                    // zero-length header stays, since WriteWaveHeader would reject the value.
                    visibleWave.Position = 0;
                    // RIFF stores every payload length as a 32-bit value.
                    if (dataLength <= uint.MaxValue - 36L)
                    {
                        WriteWaveHeader(visibleWave, dataLength);
                    }
                    // Flush(true) asks the OS to push the data to disk before the clip is handed
                    // out.
                    visibleWave.Flush(true);
                }

                // A cancel arriving after the last chunk still fails the whole call and removes
                // the lease.
                cancellationToken.ThrowIfCancellationRequested();
                // Set just before the return, so any throw above makes the finally block tear the
                // lease down.
                completed = true;
                if (progress != null)
                {
                    progress(100);
                }

                return new AudioClip(leasePath, wavePath, source.SourcePath, dataLength, waveStream);
            }
            finally
            {
                try
                {
                    // The source is always disposed here, and errors from disposing it are
                    // swallowed so they cannot replace the original exception or a successful
                    // result.
                    source.Dispose();
                }
                catch
                {
                }

                // On failure the guard handle is closed first; while open, TryDeleteLease inside
                // ReleaseFolder could not open it and would keep the folder.
                if (!completed && leasePath != null)
                {
                    if (waveStream != null)
                    {
                        waveStream.Dispose();
                    }

                    ReleaseFolder(leasePath);
                }
            }
        }

        public AudioSource GetSegment(TimeSpan start, TimeSpan end)
        {
            ThrowIfDisposed();
            // The range must satisfy 0 <= start < end <= Duration.
            if (start < TimeSpan.Zero || end <= start || end > Duration)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.GetString557(), Strings.StringTable.GetString558());
            }

            // Ticks times 16000 divided by TicksPerSecond is a sample index, with start rounded
            // down and end rounded up so every touched sample is included. For start 0.5 s
            // (5,000,000 ticks) startSecond is 8000 and for end 1 s endSecondCeil is 16000, giving
            // byte offsets 16000 and 32000.
            long startSample = checked(start.Ticks * SampleRateHz);
            long endSample = checked(end.Ticks * SampleRateHz);
            long startSecond = startSample / TimeSpan.TicksPerSecond;
            long endSecondCeil = (checked(endSample + TimeSpan.TicksPerSecond - 1))
                / TimeSpan.TicksPerSecond;
            // Sample count of the clip; the rounded-up end is clamped to it.
            long totalSeconds = dataLength / 2;
            if (endSecondCeil > totalSeconds)
            {
                endSecondCeil = totalSeconds;
            }

            if (endSecondCeil <= startSecond)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.GetString557());
            }

            // Offsets are sample indices times 2, measured from the end of the header; the caller
            // owns and must dispose the returned reader.
            return new SegmentReader(wavePath, sourcePath,
                startSecond * 2, endSecondCeil * 2);
        }

        public void Dispose()
        {
            // Only the first call proceeds, even across threads.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            // The guard is closed before ReleaseFolder, since while it is open TryDeleteLease
            // treats the folder as live and will not delete it.
            FileStream existing = Interlocked.Exchange(ref waveStream, null);
            if (existing != null)
            {
                existing.Dispose();
            }

            ReleaseFolder(folderPath);
        }


        private static string CreateLeaseFolder(string parentDirectory)
        {
            if (string.IsNullOrWhiteSpace(parentDirectory))
            {
                throw new ArgumentException(Strings.StringTable.GetString559(), Strings.StringTable.GetString560());
            }

            // This absolute path is later compared with each candidate's directory name in
            // VerifyLeaseFolder.
            string fullParent = Path.GetFullPath(parentDirectory);
            Directory.CreateDirectory(fullParent);
            DirectoryInfo parentInfo = new DirectoryInfo(fullParent);
            parentInfo.Refresh();
            // A parent that is a junction or symbolic link is refused, so the lease cannot land
            // somewhere other than the named path.
            if ((parentInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(Strings.StringTable.GetString561());
            }

            DateTime now = DateTime.UtcNow;
            // Each new lease first sweeps up to 16 stale folders in the parent.
            CleanupStaleFolders(fullParent, now);
            SecurityIdentifier owner = WindowsIdentity.GetCurrent().User;
            if (owner == null)
            {
                throw new InvalidOperationException(Strings.StringTable.GetString562());
            }

            // Protected rules with preservation off drop inherited entries, leaving one
            // allow-FullControl entry for the current user that files and subfolders inherit.
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(owner,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));

            // Up to 8 random names are tried; an IOException, including those from
            // VerifyLeaseFolder, moves on to the next name, while UnauthorizedAccessException from
            // the ACL checks ends the call.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                string candidate = Path.Combine(fullParent,
                    Strings.StringTable.GetString563() + Guid.NewGuid().ToString(Strings.StringTable.GetString94()));
                try
                {
                    Directory.CreateDirectory(candidate, security);
                    // CreateDirectory does not fail when the folder already exists, so the result
                    // is checked rather than assumed.
                    VerifyLeaseFolder(candidate, fullParent, owner);
                    return candidate;
                }
                catch (IOException)
                {
                    continue;
                }
            }

            throw new IOException(Strings.StringTable.GetString564());
        }

        private static void VerifyLeaseFolder(string folderPath, string parentDirectory,
            SecurityIdentifier expectedOwner)
        {
            string fullFolder = Path.GetFullPath(folderPath);
            // The folder must sit directly inside the expected parent, compared
            // case-insensitively.
            if (!string.Equals(Path.GetDirectoryName(fullFolder), parentDirectory,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(Strings.StringTable.GetString565());
            }

            DirectoryInfo folder = new DirectoryInfo(fullFolder);
            folder.Refresh();
            DirectoryInfo parent = folder.Parent;
            parent.Refresh();
            // Neither the lease nor its parent may be a reparse point.
            if ((folder.Attributes & FileAttributes.ReparsePoint) != 0
                || (parent.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(Strings.StringTable.GetString566());
            }

            DirectorySecurity actual = folder.GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner);
            // The ACL must block inheritance and name the current user as owner.
            if (!actual.AreAccessRulesProtected
                || !expectedOwner.Equals(actual.GetOwner(typeof(SecurityIdentifier))))
            {
                throw new UnauthorizedAccessException(Strings.StringTable.GetString567());
            }

            bool hasOwnerGrant = false;
            AuthorizationRuleCollection rules = actual.GetAccessRules(
                true, true, typeof(SecurityIdentifier));
            // Every rule, explicit or inherited, must be a non-inherited allow rule for that same
            // user, and any other entry fails the check; at least one must carry full control.
            foreach (AuthorizationRule rule in rules)
            {
                FileSystemAccessRule fileRule = rule as FileSystemAccessRule;
                if (fileRule == null || fileRule.IsInherited || fileRule.AccessControlType
                    != AccessControlType.Allow || !expectedOwner.Equals(fileRule.IdentityReference))
                {
                    throw new UnauthorizedAccessException(Strings.StringTable.GetString567());
                }

                if ((fileRule.FileSystemRights & FileSystemRights.FullControl)
                    == FileSystemRights.FullControl)
                {
                    hasOwnerGrant = true;
                }
            }

            if (!hasOwnerGrant)
            {
                throw new UnauthorizedAccessException(Strings.StringTable.GetString567());
            }
        }

        private static void WriteWaveHeader(Stream stream, long dataLength)
        {
            // 4294967259 is uint.MaxValue - 36, the largest data length whose RIFF size 36 +
            // dataLength still fits in 32 bits.
            if (dataLength < 0 || dataLength > 4294967259L)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.GetString568());
            }

            // leaveOpen is true, so the caller's stream stays open; ASCII writes each tag char as
            // one byte, and numbers go out little-endian as WAV expects.
            BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII, true);
            writer.Write(new char[] { 'R', 'I', 'F', 'F' });
            // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the
            // data.
            writer.Write((uint)(36 + dataLength));
            writer.Write(new char[] { 'W', 'A', 'V', 'E' });
            writer.Write(new char[] { 'f', 'm', 't', ' ' });
            // fmt chunk: 16 bytes long, PCM format 1, 1 channel, 16000 Hz, 32000 bytes per second,
            // 2-byte block align, 16 bits per sample.
            writer.Write((uint)16);
            writer.Write((ushort)1);
            writer.Write((ushort)1);
            writer.Write((uint)SampleRateHz);
            writer.Write((uint)(SampleRateHz * 2));
            writer.Write((ushort)2);
            writer.Write((ushort)16);
            writer.Write(new char[] { 'd', 'a', 't', 'a' });
            writer.Write((uint)dataLength);
            writer.Flush();
        }


        /// <summary>
        /// Runs the stale-folder sweep outside lease creation; a missing folder means nothing to
        /// clean, and a folder that is a reparse point is refused.
        /// </summary>
        internal static void CleanupDataDirectory()
        {
            string root = Trash();
            if (!Directory.Exists(root))
            {
                return;
            }

            DirectoryInfo info = new DirectoryInfo(root);
            info.Refresh();
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(Strings.StringTable.GetString561());
            }

            CleanupStaleFolders(root, DateTime.UtcNow);
        }

        private static string Trash()
        {
            // Full path of the lease parent under the app data directory, shared by Create and
            // CleanupDataDirectory.
            string root = Path.Combine(AppDataPaths.DataDirectory, Strings.StringTable.GetString569(), Strings.StringTable.GetString570());
            return Path.GetFullPath(root);
        }

        /// <summary>
        /// Deletes leftover folders directly under root, touching only names made of a known prefix
        /// plus a 32-character GUID. The prefix ReleaseFolder gives failed deletions is removed at
        /// once, while lease-prefixed folders must first sit unchanged for OrphanGrace. A folder
        /// whose guard is still held, or whose contents are unexpected, survives because
        /// TryDeleteLease declines it.
        /// </summary>
        internal static void CleanupStaleFolders(string root, DateTime now)
        {
            int inspected = 0;
            int trashed = 0;
            foreach (string path in Directory.EnumerateDirectories(root, Strings.StringTable.GetString52(),
                SearchOption.TopDirectoryOnly))
            {
                // The 65th entry, or the 16th deletion, ends the sweep; non-matching entries count
                // as inspected too.
                if (++inspected > MaximumLeaseFolders || trashed >= MaximumTrashFoldersPerSweep)
                {
                    break;
                }

                string name = Path.GetFileName(path);
                bool leftoverLease = HasGuidName(name, Strings.StringTable.GetString571());
                if (leftoverLease || HasGuidName(name, Strings.StringTable.GetString563()))
                {
                    // Errors on one folder are swallowed so the sweep moves on to the next.
                    try
                    {
                        DirectoryInfo folder = new DirectoryInfo(path);
                        folder.Refresh();
                        if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            continue;
                        }
                        // Age is judged by last write time: a lease written 23 hours ago is kept,
                        // one from 25 hours ago is tried.
                        if (!leftoverLease && now - folder.LastWriteTimeUtc < OrphanGrace)
                        {
                            continue;
                        }
                        if (TryDeleteLease(path))
                        {
                            trashed++;
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// True only for the prefix followed by exactly 32 characters that parse as a GUID in the
        /// format lease names are generated with; the prefix match is ordinal, so case matters.
        /// </summary>
        private static bool HasGuidName(string name, string prefix)
        {
            if (string.IsNullOrEmpty(name) || !name.StartsWith(prefix, StringComparison.Ordinal)
                || name.Length != prefix.Length + 32)
            {
                return false;
            }
            Guid ignored;
            return Guid.TryParseExact(name.Substring(prefix.Length), Strings.StringTable.GetString94(), out ignored);
        }

        /// <summary>
        /// Deletes a lease folder only when it looks exactly like one this class creates, returning
        /// true when the folder is gone and false when it is left in place; a missing folder counts
        /// as gone.
        /// </summary>
        private static bool TryDeleteLease(string path)
        {
            FileStream guard = null;
            try
            {
                DirectoryInfo lease = new DirectoryInfo(path);
                lease.Refresh();
                if (!lease.Exists)
                {
                    return true;
                }
                if ((lease.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }

                // Any subfolder means unknown content, so the lease is kept.
                foreach (DirectoryInfo ignored in lease.EnumerateDirectories())
                {
                    return false;
                }

                List<FileInfo> entries = new List<FileInfo>();
                string guardPath = Path.Combine(path, Strings.StringTable.GetString551());
                // Opening the guard exclusively fails while a live clip holds it, marking the
                // lease in use; holding it here also stops another TryDeleteLease from working on
                // the same folder meanwhile.
                if (File.Exists(guardPath))
                {
                    FileInfo guardInfo = new FileInfo(guardPath);
                    guardInfo.Refresh();
                    if ((guardInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        return false;
                    }
                    try
                    {
                        guard = new FileStream(guardPath, FileMode.Open,
                            FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                }

                // Only the WAV file, the guard file and one other known name may be present;
                // anything else, or a reparse point, returns without deleting anything.
                foreach (FileInfo file in lease.EnumerateFiles())
                {
                    file.Refresh();
                    bool allowedName = string.Equals(file.Name, Strings.StringTable.GetString552(),
                        StringComparison.Ordinal)
                        || string.Equals(file.Name, Strings.StringTable.GetString572(),
                            StringComparison.Ordinal)
                        || string.Equals(file.Name, Strings.StringTable.GetString551(),
                            StringComparison.Ordinal);
                    if (!allowedName
                        || (file.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        return false;
                    }
                    entries.Add(file);
                }

                // The guard is closed before deleting, since this handle does not share delete
                // access.
                if (guard != null)
                {
                    guard.Dispose();
                    guard = null;
                }

                foreach (FileInfo file in entries)
                {
                    file.Delete();
                }
                // A non-recursive delete fails if something appeared after the scan, and the
                // IOException then yields false.
                lease.Delete(false);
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
            finally
            {
                if (guard != null)
                {
                    guard.Dispose();
                }
            }
        }

        /// <summary>
        /// Tries to delete the folder and, failing that, renames a lease-named folder to the
        /// leftover prefix so the next sweep removes it regardless of age; IO and access errors are
        /// swallowed.
        /// </summary>
        private static void ReleaseFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return;
            }

            if (TryDeleteLease(folderPath))
            {
                return;
            }

            try
            {
                string name = Path.GetFileName(folderPath);
                if (!HasGuidName(name, Strings.StringTable.GetString563()) || !Directory.Exists(folderPath))
                {
                    return;
                }

                DirectoryInfo info = new DirectoryInfo(folderPath);
                info.Refresh();
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return;
                }

                // The new name stays in the same parent, so a sweep of that parent finds it.
                string stoppedPath = Path.Combine(info.Parent.FullName,
                    Strings.StringTable.GetString571() + Guid.NewGuid().ToString(Strings.StringTable.GetString94()));
                Directory.Move(folderPath, stoppedPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private void ThrowIfDisposed()
        {
            // VolatileRead pairs with the Interlocked write in Dispose so other threads see the
            // flag.
            if (Thread.VolatileRead(ref disposed) != 0)
            {
                throw new ObjectDisposedException(Strings.StringTable.GetString573());
            }
        }


        /// <summary>
        /// Age a lease-named folder must reach before a sweep may delete it.
        /// </summary>
        private static readonly TimeSpan OrphanGrace = TimeSpan.FromHours(24);


        /// <summary>
        /// Reads a fixed byte range of the WAV data as an AudioSource, returning chunks until
        /// endOffset and then null, the same end signal CreateInDirectory looks for.
        /// </summary>
        private sealed class SegmentReader : AudioSource, IDisposable
        {
            private readonly FileStream stream;
            private readonly string sourcePath;
            /// <summary>
            /// Byte offsets into the data after the header; both are even, as GetSegment multiplies
            /// sample indices by 2.
            /// </summary>
            private readonly long startOffset;
            private readonly long endOffset;
            /// <summary>
            /// Next byte to read, moving from startOffset to endOffset.
            /// </summary>
            private long offset;
            private bool disposed;

            public SegmentReader(string wavePath, string sourcePath,
                long startOffset, long endOffset)
            {
                stream = new FileStream(wavePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
                this.sourcePath = sourcePath;
                this.startOffset = startOffset;
                this.endOffset = endOffset;
                this.offset = startOffset;
                // Skips the 44-byte header plus the start offset.
                stream.Position = WavHeaderSize + startOffset;
            }

            public string SourcePath
            {
                get
                {
                    return sourcePath;
                }
            }

            public TimeSpan? Duration
            {
                get
                {
                    // At 32000 bytes per second, a 48000-byte range lasts 1.5 s.
                    return TimeSpan.FromSeconds((endOffset - startOffset) / (double)(SampleRateHz * 2));
                }
            }

            public TimeSpan Position
            {
                get
                {
                    return TimeSpan.FromSeconds((offset - startOffset) / (double)(SampleRateHz * 2));
                }
            }

            public int ProgressPercent
            {
                get
                {
                    long total = endOffset - startOffset;
                    // Integer percent of bytes read; 16000 of 32000 gives 50.
                    return total <= 0 ? 100 : (int)Math.Min(100, (offset - startOffset) * 100 / total);
                }
            }

            public int SampleRate
            {
                get
                {
                    return SampleRateHz;
                }
            }

            public int ChannelCount
            {
                get
                {
                    return 1;
                }
            }

            public int BitsPerSample
            {
                get
                {
                    return 16;
                }
            }

            public bool EndOfStream
            {
                get
                {
                    return offset >= endOffset;
                }
            }

            public byte[] ReadChunk(System.Threading.CancellationToken cancellationToken)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(Strings.StringTable.GetString4483());
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Even offsets and an even MaximumCopyBytes mean each chunk holds whole samples.
                long remaining = endOffset - offset;
                if (remaining <= 0)
                {
                    return null;
                }

                int length = (int)Math.Min(MaximumCopyBytes, remaining);
                byte[] buffer = new byte[length];
                int filled = 0;
                // Stream.Read may return fewer bytes than asked, so this loops; a zero read before
                // the buffer is full means the file is shorter than the range and throws.
                while (filled < length)
                {
                    int read = stream.Read(buffer, filled, length - filled);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException(Strings.StringTable.GetString4484());
                    }

                    filled += read;
                }

                offset += filled;
                return buffer;
            }

            public void Dispose()
            {
                // Repeat calls do nothing.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                stream.Dispose();
            }
        }
    }
}
