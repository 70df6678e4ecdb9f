/*
 * COM interop declaration for a native object with many parameterless operations, followed by
 * accessors for flags and durations, and two methods that return an IComCollection. Any caller
 * must check each returned HRESULT, because PreserveSig stops failures from turning into
 * exceptions.
 */
using System.Runtime.InteropServices;

namespace Dictation
{
    [ComImport]
    [Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IComPropertyBag
    {
        /// <summary>
        /// Each parameterless method still takes up one vtable slot. Deleting or moving any of them
        /// shifts every later slot, and calls would then reach the wrong native function.
        /// </summary>
        [PreserveSig]
        int Initialize();

        [PreserveSig]
        int Shutdown();

        [PreserveSig]
        int Start();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Core();

        [PreserveSig]
        int Pipeline();

        [PreserveSig]
        int Flush();

        [PreserveSig]
        int Rewind();

        [PreserveSig]
        int Open();

        [PreserveSig]
        int CloseStream();

        [PreserveSig]
        int Load();

        [PreserveSig]
        int Unload();

        [PreserveSig]
        int Read();

        [PreserveSig]
        int Write();

        [PreserveSig]
        int Lock();

        [PreserveSig]
        int Unlock();

        [PreserveSig]
        int Enable();

        [PreserveSig]
        int Disable();

        [PreserveSig]
        int Connect();

        [PreserveSig]
        int Disconnect();

        [PreserveSig]
        int Save();

        [PreserveSig]
        int Restore();

        [PreserveSig]
        int Encode();

        [PreserveSig]
        int Decode();

        [PreserveSig]
        int Sort();

        [PreserveSig]
        int Filter();

        [PreserveSig]
        int Grow();

        [PreserveSig]
        int Shrink();

        [PreserveSig]
        int Synchronize();

        [PreserveSig]
        int Unsynchronize();

        /// <summary>
        /// Flags travel as plain 32-bit ints, and durations travel as 64-bit longs.
        /// </summary>
        [PreserveSig]
        int GetFlag(out int flags);

        [PreserveSig]
        int SetFlag(int flags);

        [PreserveSig]
        int GetDuration(out long value);

        [PreserveSig]
        int SetDuration(long value);

        /// <summary>
        /// The Try variants also return an HRESULT rather than a bool, so success still has to be
        /// read from the returned int.
        /// </summary>
        [PreserveSig]
        int TryGetDuration(out long value);

        [PreserveSig]
        int TrySetDuration(long value);

        [PreserveSig]
        int TryGetFlag(out int count);

        /// <summary>
        /// QueryCollection picks a collection by index, while GetCollection takes no index. Both
        /// return the IComCollection declared in this document.
        /// </summary>
        [PreserveSig]
        int QueryCollection(int index, out IComCollection collection);

        [PreserveSig]
        int GetCollection(out IComCollection collection);
    }
}
