/*
 * Ties a child process's lifetime to this program. On Windows, CreateForProcess puts the process
 * into a new job object marked kill-on-close and keeps only the job handle. Elsewhere it keeps the
 * Process itself. Dispose then closes the handle or kills the process, whichever was kept.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dictation
{
    /// <summary>
    /// A job object with kill-on-close holding one child process, so the child ends when the job
    /// is disposed or when this program exits. Where Windows job objects do not exist, Dispose
    /// kills the child instead.
    /// </summary>
    internal sealed class ProcessJob : IDisposable
    {
        /// <summary>
        /// Information class that tells SetInformationJobObject the buffer is the extended limit
        /// structure below.
        /// </summary>
        private const int JobObjectExtendedLimitInformation = 9;
        /// <summary>
        /// Limit flag that makes the system end the job's processes when its last handle closes.
        /// </summary>
        private const uint KillOnJobClose = 0x2000;

        /// <summary>
        /// Guards the swap in Dispose, so concurrent or repeated calls release the handle or kill
        /// the child at most once.
        /// </summary>
        private readonly object gate = new object();
        private IntPtr handle;
        /// <summary>
        /// Set only on the non-Windows path; on Windows the job handle alone decides the child's
        /// lifetime.
        /// </summary>
        private Process process;

        private ProcessJob(IntPtr handle, Process process)
        {
            this.handle = handle;
            this.process = process;
        }

        public static ProcessJob CreateForProcess(Process process)
        {
            if (process == null) throw new ArgumentNullException("process");
            // Without job objects the process is kept, so Dispose can kill it directly.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return new ProcessJob(IntPtr.Zero, process);

            IntPtr job = CreateJobObject(IntPtr.Zero, null);
            // The parameterless Win32Exception reads the last Win32 error, which SetLastError =
            // true on the imports preserves.
            if (job == IntPtr.Zero) throw new Win32Exception();
            try
            {
                var limits = new ExtendedLimitInformation();
                limits.BasicLimitInformation.LimitFlags = KillOnJobClose;
                // Passes the marshalled size of the whole structure. The process is assigned only
                // after the kill-on-close limit is in place.
                if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimitInformation))) ||
                    !AssignProcessToJobObject(job, process.Handle))
                {
                    throw new Win32Exception();
                }
            }
            catch
            {
                // Closes the job on any failure, so the handle does not leak, then rethrows the
                // original exception.
                CloseHandle(job);
                throw;
            }
            return new ProcessJob(job, null);
        }

        /// <summary>
        /// Closing the last job handle ends every process still in the job.
        /// </summary>
        public void Dispose()
        {
            IntPtr job;
            Process child;
            lock (gate)
            {
                job = handle;
                child = process;
                // Because both fields are cleared inside the lock, a second Dispose finds nothing
                // to release.
                handle = IntPtr.Zero;
                process = null;
            }
            if (job != IntPtr.Zero) CloseHandle(job);
            if (child != null)
            {
                // The child can exit between the check and Kill. Those two exception types are
                // swallowed, so Dispose does not throw for them.
                try { if (!child.HasExited) child.Kill(); }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation info, uint length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Sequential layout follows the native basic limit structure. The UIntPtr fields are
        /// pointer-sized, so the total size depends on process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimitInformation
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        /// <summary>
        /// Only BasicLimitInformation.LimitFlags is set by this code; every other member stays zero
        /// when passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimitInformation
        {
            public BasicLimitInformation BasicLimitInformation;
            public IoCounters IoInfo;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }
    }
}
