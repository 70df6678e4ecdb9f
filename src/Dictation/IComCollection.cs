/*
 * COM interop declaration for a native collection that exposes a raw buffer and lets callers step
 * through its entries by length.
 */
using System;
using System.Runtime.InteropServices;

namespace Dictation
{
    /// <summary>
    /// The GUID must match the native interface ID, and the order of the methods must match the
    /// native vtable. Reordering, adding or removing members breaks every call made through this
    /// interface.
    /// </summary>
    [ComImport]
    [Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IComCollection
    {
        /// <summary>
        /// Because of PreserveSig, each method returns the raw HRESULT instead of throwing, so
        /// callers must check the returned int themselves.
        /// </summary>
        [PreserveSig]
        int GetRange(out IntPtr buffer, out int maxLength, out int currentLength);

        [PreserveSig]
        int Begin();

        [PreserveSig]
        int GetNext(out int length);

        [PreserveSig]
        int SkipTo(int length);

        [PreserveSig]
        int PeekNext(out int maxLength);
    }
}
