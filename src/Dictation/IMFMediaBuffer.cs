/*
 * Declares the Media Foundation IMFMediaBuffer COM interface so managed code can lock a buffer's
 * memory and read or set its valid and maximum lengths.
 */
using System;
using System.Runtime.InteropServices;

namespace Dictation
{
    [ComImport]
    [Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        /// <summary>
        /// PreserveSig hands back the raw HRESULT instead of throwing, so each caller must check
        /// it, and a successful Lock needs a matching Unlock.
        /// </summary>
        [PreserveSig]
        int Lock(out IntPtr buffer, out int maxLength, out int currentLength);

        [PreserveSig]
        int Unlock();

        [PreserveSig]
        int GetCurrentLength(out int length);

        [PreserveSig]
        int SetCurrentLength(int length);

        [PreserveSig]
        int GetMaxLength(out int maxLength);
    }
}
