/*
 * COM interop declaration for a native key-value store whose entries are keyed by GUID. It reads
 * and writes typed values (counts, sizes, scores, identifiers, text, raw buffers and interface
 * objects), enumerates entries by index, and can compare itself with or merge into another
 * instance. Every method keeps its native HRESULT through PreserveSig, and the member order must
 * match the native vtable exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dictation
{
    [ComImport]
    [Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IComQueryService
    {
        /// <summary>
        /// The value is passed by ref, so the caller's ComPropertyKey struct is sent in and may be
        /// filled in place.
        /// </summary>
        [PreserveSig]
        int GetItem([In] ref Guid key, ref ComPropertyKey value);

        [PreserveSig]
        int GetCount([In] ref Guid key, out int count);

        [PreserveSig]
        int FindItem([In] ref Guid key, [In] ref ComPropertyKey value, out int result);

        /// <summary>
        /// The matchType selects how the comparison is made, and the outcome is returned in result
        /// separately from the HRESULT.
        /// </summary>
        [PreserveSig]
        int CompareWith(IComQueryService other, int matchType, out int result);

        [PreserveSig]
        int Validate([In] ref Guid key, out int value);

        [PreserveSig]
        int GetSize([In] ref Guid key, out ulong value);

        [PreserveSig]
        int GetScore([In] ref Guid key, out double value);

        [PreserveSig]
        int GetIdentifier([In] ref Guid key, out Guid value);

        [PreserveSig]
        int GetFlags([In] ref Guid key, out int length);

        /// <summary>
        /// The caller must size the StringBuilder's capacity to at least bufferSize characters. The
        /// marshaller copies the UTF-16 text back, and length reports how much text there is.
        /// </summary>
        [PreserveSig]
        int ReadText([In] ref Guid key, [Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int bufferSize, out int length);

        /// <summary>
        /// OpenHandle and OpenStream return raw pointers with a length, so what they point to is
        /// unmanaged memory that the GC does not track.
        /// </summary>
        [PreserveSig]
        int OpenHandle([In] ref Guid key, out IntPtr value, out int length);

        [PreserveSig]
        int GetStatus([In] ref Guid key, out int size);

        /// <summary>
        /// SeekAt and WriteAt work on a buffer the caller allocated, and bufferSize must not be
        /// larger than that allocation.
        /// </summary>
        [PreserveSig]
        int SeekAt([In] ref Guid key, IntPtr buffer, int bufferSize, out int size);

        [PreserveSig]
        int OpenStream([In] ref Guid key, out IntPtr buffer, out int size);

        [PreserveSig]
        int Resolve([In] ref Guid key, [In] ref Guid interfaceId, out IntPtr instance);

        [PreserveSig]
        int Attach([In] ref Guid key, [In] ref ComPropertyKey value);

        [PreserveSig]
        int Remove([In] ref Guid key);

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int SetCount([In] ref Guid key, int value);

        [PreserveSig]
        int SetSize([In] ref Guid key, ulong value);

        [PreserveSig]
        int SetScore([In] ref Guid key, double value);

        [PreserveSig]
        int Link([In] ref Guid key, [In] ref Guid value);

        /// <summary>
        /// The string is marshalled as a null-terminated UTF-16 pointer for the length of the call.
        /// </summary>
        [PreserveSig]
        int SetText([In] ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);

        [PreserveSig]
        int WriteAt([In] ref Guid key, IntPtr buffer, int bufferSize);

        /// <summary>
        /// The object is passed as a bare IUnknown pointer, so any COM-visible object can be
        /// supplied.
        /// </summary>
        [PreserveSig]
        int SetItem([In] ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);

        [PreserveSig]
        int Close();

        [PreserveSig]
        int Commit();

        [PreserveSig]
        int GetTotal(out int count);

        /// <summary>
        /// Lookup pairs with GetTotal: indexes run from zero to the total minus one, and each
        /// returns its GUID key and value.
        /// </summary>
        [PreserveSig]
        int Lookup(int index, out Guid key, ref ComPropertyKey value);

        /// <summary>
        /// The destination is another instance of this same interface, which receives the entries.
        /// </summary>
        [PreserveSig]
        int Merge(IComQueryService destination);
    }
}
