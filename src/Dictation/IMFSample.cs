/*
 * Declares the Media Foundation IMFSample COM interface so managed code can read a sample's flags,
 * time and duration and reach its buffers. COM calls go by vtable slot, so the declaration order
 * here must match the native interface exactly. IMFSample inherits the IMFAttributes methods,
 * which come first. Every method keeps the raw HRESULT through PreserveSig.
 */
using System.Runtime.InteropServices;

namespace Dictation
{
    [ComImport]
    [Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample
    {
        /// <summary>
        /// These thirty parameterless entries stand for the inherited IMFAttributes methods, in
        /// order, and reserve their vtable slots so the sample methods below line up.
        /// </summary>
        [PreserveSig]
        int GetItem();

        [PreserveSig]
        int GetItemType();

        [PreserveSig]
        int CompareItem();

        [PreserveSig]
        int Compare();

        [PreserveSig]
        int GetUINT32();

        [PreserveSig]
        int GetUINT64();

        [PreserveSig]
        int GetDouble();

        [PreserveSig]
        int GetGUID();

        [PreserveSig]
        int GetStringLength();

        [PreserveSig]
        int GetString();

        [PreserveSig]
        int GetAllocatedString();

        [PreserveSig]
        int GetBlobSize();

        [PreserveSig]
        int GetBlob();

        [PreserveSig]
        int GetAllocatedBlob();

        [PreserveSig]
        int GetUnknown();

        [PreserveSig]
        int SetItem();

        [PreserveSig]
        int DeleteItem();

        [PreserveSig]
        int DeleteAllItems();

        [PreserveSig]
        int SetUINT32();

        [PreserveSig]
        int SetUINT64();

        [PreserveSig]
        int SetDouble();

        [PreserveSig]
        int SetGUID();

        [PreserveSig]
        int SetString();

        [PreserveSig]
        int SetBlob();

        [PreserveSig]
        int SetUnknown();

        [PreserveSig]
        int LockStore();

        [PreserveSig]
        int UnlockStore();

        [PreserveSig]
        int GetCount();

        [PreserveSig]
        int GetItemByIndex();

        [PreserveSig]
        int CopyAllItems();

        [PreserveSig]
        int GetSampleFlags(out int flags);

        [PreserveSig]
        int SetSampleFlags(int flags);

        /// <summary>
        /// Sample time and duration are in Media Foundation's 100-nanosecond units.
        /// </summary>
        [PreserveSig]
        int GetSampleTime(out long value);

        [PreserveSig]
        int SetSampleTime(long value);

        [PreserveSig]
        int GetSampleDuration(out long value);

        [PreserveSig]
        int SetSampleDuration(long value);

        [PreserveSig]
        int GetBufferCount(out int count);

        [PreserveSig]
        int GetBufferByIndex(int index, out IMFMediaBuffer buffer);

        /// <summary>
        /// Returns one buffer that holds all of the sample's data, so a single Lock covers every
        /// buffer.
        /// </summary>
        [PreserveSig]
        int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    }
}
