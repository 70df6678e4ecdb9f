using System.Runtime.InteropServices;

namespace Dictation
{
    /// <summary>
    /// The 16-byte value area of a PROPVARIANT, so PropVariant has the full 24-byte size of a
    /// 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropVariantPadding
    {
        private long first;
        private long second;
    }
}
