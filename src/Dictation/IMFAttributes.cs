using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dictation
{
    /// <summary>
    /// COM interface bound by IID; the vtable order of the methods below must match the native
    /// interface exactly, so never reorder, insert or remove members.
    /// </summary>
    [ComImport]
    [Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT instead of throwing; callers must check the result
        /// themselves.
        /// </summary>
        [PreserveSig]
        int GetItem([In] ref Guid key, ref PropVariant value);

        [PreserveSig]
        int GetItemType([In] ref Guid key, out int type);

        [PreserveSig]
        int CompareItem([In] ref Guid key, [In] ref PropVariant value, out int result);

        [PreserveSig]
        int Compare(IMFAttributes other, int matchType, out int result);

        [PreserveSig]
        int GetUINT32([In] ref Guid key, out int value);

        [PreserveSig]
        int GetUINT64([In] ref Guid key, out ulong value);

        [PreserveSig]
        int GetDouble([In] ref Guid key, out double value);

        [PreserveSig]
        int GetGUID([In] ref Guid key, out Guid value);

        [PreserveSig]
        int GetStringLength([In] ref Guid key, out int length);

        /// <summary>
        /// The buffer must hold at least bufferSize wide characters; length reports how many the
        /// native side wrote.
        /// </summary>
        [PreserveSig]
        int GetString([In] ref Guid key, [Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int bufferSize, out int length);

        /// <summary>
        /// The returned pointer is native memory owned by the caller after a successful call.
        /// </summary>
        [PreserveSig]
        int GetAllocatedString([In] ref Guid key, out IntPtr value, out int length);

        [PreserveSig]
        int GetBlobSize([In] ref Guid key, out int size);

        [PreserveSig]
        int GetBlob([In] ref Guid key, IntPtr buffer, int bufferSize, out int size);

        [PreserveSig]
        int GetAllocatedBlob([In] ref Guid key, out IntPtr buffer, out int size);

        [PreserveSig]
        int GetUnknown([In] ref Guid key, [In] ref Guid interfaceId, out IntPtr instance);

        [PreserveSig]
        int SetItem([In] ref Guid key, [In] ref PropVariant value);

        [PreserveSig]
        int DeleteItem([In] ref Guid key);

        [PreserveSig]
        int DeleteAllItems();

        [PreserveSig]
        int SetUINT32([In] ref Guid key, int value);

        [PreserveSig]
        int SetUINT64([In] ref Guid key, ulong value);

        [PreserveSig]
        int SetDouble([In] ref Guid key, double value);

        [PreserveSig]
        int SetGUID([In] ref Guid key, [In] ref Guid value);

        [PreserveSig]
        int SetString([In] ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);

        [PreserveSig]
        int SetBlob([In] ref Guid key, IntPtr buffer, int bufferSize);

        [PreserveSig]
        int SetUnknown([In] ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);

        [PreserveSig]
        int LockStore();

        [PreserveSig]
        int UnlockStore();

        [PreserveSig]
        int GetCount(out int count);

        /// <summary>
        /// Enumerates entries by index from zero up to the count returned by GetCount.
        /// </summary>
        [PreserveSig]
        int GetItemByIndex(int index, out Guid key, ref PropVariant value);

        [PreserveSig]
        int CopyAllItems(IMFAttributes destination);
    }
}
