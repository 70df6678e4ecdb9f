using System;
using System.Runtime.InteropServices;

namespace Dictation
{
    /// <summary>
    /// Managed mirror of a PROPVARIANT. The value type is at offset 0, and the value overlaps at
    /// offset 8 so both integer views read the same bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct PropVariant
    {
        [FieldOffset(0)]
        private ushort valueType;

        [FieldOffset(8)]
        private long int64Value;

        [FieldOffset(8)]
        private ulong uint64Value;

        /// <summary>
        /// Pads the structure to the full PROPVARIANT size, 24 bytes in a 64-bit process.
        /// </summary>
        [FieldOffset(8)]
        private PropVariantPadding padding;

        public ushort ValueType
        {
            get { return valueType; }
        }

        public long Int64Value
        {
            get { return int64Value; }
        }

        public ulong UInt64Value
        {
            get { return uint64Value; }
        }
    }
}
