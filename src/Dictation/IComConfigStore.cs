/*
 * COM interop declaration for a native store that reads and writes indexed values and entries,
 * describes and selects items by index, and binds them to service interfaces. It links to the
 * other interfaces declared here: Describe hands back an IComPropertyBag, and several methods take
 * ComPropertyKey values passed by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace Dictation
{
    /// <summary>
    /// The IID and the member order mirror the native vtable, so members must keep their current
    /// order.
    /// </summary>
    [ComImport]
    [Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IComConfigStore
    {
        [PreserveSig]
        int GetIndexedValue(int index, out int value);

        [PreserveSig]
        int SetIndexedValue(int index, int value);

        /// <summary>
        /// Entries come back as IMediaType interfaces, which the runtime wraps in callable
        /// wrappers.
        /// </summary>
        [PreserveSig]
        int GetEntry(int index, int entryIndex, out IMediaType entry);

        [PreserveSig]
        int FindEntry(int index, out IMediaType entry);

        [PreserveSig]
        int AddEntry(int index, IntPtr reserved, IMediaType entry);

        [PreserveSig]
        int GetByKey([In] ref Guid key, [In] ref ComPropertyKey value);

        /// <summary>
        /// Along with the property bag, Describe returns several out values: the actual index used,
        /// stream flags and a timestamp.
        /// </summary>
        [PreserveSig]
        int Describe(int index, int flags, out int actualIndex, out int streamFlags, out long timestamp, out IComPropertyBag item);

        [PreserveSig]
        int Select(int index);

        /// <summary>
        /// Bind returns a bare interface pointer rather than a wrapped object, so the caller must
        /// manage its lifetime through Marshal.
        /// </summary>
        [PreserveSig]
        int Bind(int index, [In] ref Guid service, [In] ref Guid interfaceId, out IntPtr instance);

        /// <summary>
        /// The value is passed by ref, so the native side can both read it and write back to the
        /// caller's struct.
        /// </summary>
        [PreserveSig]
        int UpdateEntry(int index, [In] ref Guid key, ref ComPropertyKey value);
    }
}
