using System;
using System.Runtime.InteropServices;

namespace Dictation
{
    /// <summary>
    /// COM interface bound by IID; member order defines the vtable and must not change.
    /// </summary>
    [ComImport]
    [Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSourceReader
    {
        [PreserveSig]
        int GetStreamSelection(int streamIndex, out int selected);

        [PreserveSig]
        int SetStreamSelection(int streamIndex, int selected);

        [PreserveSig]
        int GetNativeMediaType(int streamIndex, int mediaTypeIndex, out IMFMediaType mediaType);

        [PreserveSig]
        int GetCurrentMediaType(int streamIndex, out IMFMediaType mediaType);

        [PreserveSig]
        int SetCurrentMediaType(int streamIndex, IntPtr reserved, IMFMediaType mediaType);

        [PreserveSig]
        int SetCurrentPosition([In] ref Guid timeFormat, [In] ref PropVariant position);

        /// <summary>
        /// Every out value is meaningful only when the returned HRESULT signals success.
        /// </summary>
        [PreserveSig]
        int ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex, out int streamFlags, out long timestamp, out IMFSample sample);

        [PreserveSig]
        int Flush(int streamIndex);

        [PreserveSig]
        int GetServiceForStream(int streamIndex, [In] ref Guid service, [In] ref Guid interfaceId, out IntPtr instance);

        [PreserveSig]
        int GetPresentationAttribute(int streamIndex, [In] ref Guid attribute, ref PropVariant value);
    }
}
