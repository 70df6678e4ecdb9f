using System.Runtime.InteropServices;

namespace Dictation
{
    /// <summary>
    /// COM interface bound by IID. No slot is called through it; callers cast it to
    /// IMFAttributes, whose vtable it begins with.
    /// </summary>
    [ComImport]
    [Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType
    {
    }
}
