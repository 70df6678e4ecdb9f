/*
 * Declares the Media Foundation and OLE entry points, the stream-index and attribute-type
 * constants, the attribute key GUIDs and the HRESULT grouping used by the audio reader. Callers
 * must pair a successful MFStartup with one MFShutdown, create a source reader for a local path,
 * and free each PropVariant filled by the platform with PropVariantClear. The two predicates sort
 * a failing HRESULT into a not-found group, an unsupported group or neither, by exact match
 * against fixed private constants.
 */
using System.Runtime.InteropServices;

using Strings;

namespace Dictation
{
    internal static class MediaFoundationNative
    {
        /// <summary>
        /// Passed unchanged as the version argument of MFStartup; StartupFull is the flags argument
        /// of the same call.
        /// </summary>
        internal const int MfVersion = 131184;
        internal const int StartupFull = 0;
        /// <summary>
        /// Negative stream indices are the source reader's special selectors: AnyStreamIndex goes
        /// with SetStreamSelection, FirstAudioStreamIndex with reading and type queries, and
        /// MediaSourceIndex with presentation attributes.
        /// </summary>
        internal const int AnyStreamIndex = -2;
        internal const int FirstAudioStreamIndex = -3;
        internal const int MediaSourceIndex = -1;
        internal const int OneValue = 1;
        internal const int TwoValue = 2;
        /// <summary>
        /// Bit tested in the flags returned by ReadSample; when it is set, the reader checks its
        /// output type again.
        /// </summary>
        internal const int SampleFlagNewStream = 32;
        /// <summary>
        /// PROPVARIANT type tags that GetDuration accepts; any other tag means no duration is
        /// reported.
        /// </summary>
        internal const ushort ValueTypeInt64 = 20;
        internal const ushort ValueTypeUInt64 = 21;

        /// <summary>
        /// Failing HRESULTs grouped by exact value; a code listed here makes IsNotFoundError true
        /// and selects the not-found message in the reader's error factories.
        /// </summary>
        private const int NotFoundResult1 = -1072875852;
        private const int NotFoundResult2 = -1072875842;
        private const int NotFoundResult3 = -1072875837;
        private const int NotFoundResult4 = -1072875836;
        private const int NotFoundResult5 = -1072875792;
        private const int UnsupportedResult1 = -1072875776;
        private const int UnsupportedResult2 = -1072875770;
        private const int NotFoundResult6 = -1072873848;
        private const int NotFoundResult7 = -1072873847;
        private const int NotFoundResult8 = -1072873844;
        private const int NotFoundResult9 = -1072873832;
        private const int NotFoundResult10 = -1072874848;
        private const int UnsupportedResult3 = -1072868847;
        private const int NotFoundResult11 = -1072868846;
        private const int UnsupportedResult4 = -1072860856;
        private const int UnsupportedResult5 = -1072860852;
        private const int UnsupportedResult6 = -1072860795;
        private const int UnsupportedResult7 = -1072860794;

        /// <summary>
        /// Exact match against the eleven not-found constants; success codes and unlisted failures
        /// both return false.
        /// </summary>
        internal static bool IsNotFoundError(int hr)
        {
            return hr == NotFoundResult1 ||
                hr == NotFoundResult2 ||
                hr == NotFoundResult3 ||
                hr == NotFoundResult4 ||
                hr == NotFoundResult5 ||
                hr == NotFoundResult6 ||
                hr == NotFoundResult7 ||
                hr == NotFoundResult8 ||
                hr == NotFoundResult9 ||
                hr == NotFoundResult10 ||
                hr == NotFoundResult11;
        }

        /// <summary>
        /// Exact match against the seven unsupported constants; the reader tests this before
        /// IsNotFoundError, and the two sets share no value.
        /// </summary>
        internal static bool IsUnsupportedError(int hr)
        {
            return hr == UnsupportedResult1 ||
                hr == UnsupportedResult2 ||
                hr == UnsupportedResult3 ||
                hr == UnsupportedResult4 ||
                hr == UnsupportedResult5 ||
                hr == UnsupportedResult6 ||
                hr == UnsupportedResult7;
        }

        /// <summary>
        /// Keys and values are parsed from the string table once, during type initialization, so a
        /// malformed entry makes that initialization throw.
        /// </summary>
        internal static readonly System.Guid DurationKey = new System.Guid(StringTable.GetString1509());
        internal static readonly System.Guid MajorTypeKey = new System.Guid(StringTable.GetString1510());
        internal static readonly System.Guid SubtypeKey = new System.Guid(StringTable.GetString1511());
        internal static readonly System.Guid FixedSizeSamplesKey = new System.Guid(StringTable.GetString1512());
        internal static readonly System.Guid ChannelCountKey = new System.Guid(StringTable.GetString1513());
        internal static readonly System.Guid SampleRateKey = new System.Guid(StringTable.GetString1514());
        internal static readonly System.Guid AvgBytesPerSecondKey = new System.Guid(StringTable.GetString1515());
        internal static readonly System.Guid BlockAlignmentKey = new System.Guid(StringTable.GetString1516());
        internal static readonly System.Guid BitsPerSampleKey = new System.Guid(StringTable.GetString1517());
        internal static readonly System.Guid AudioMajorTypeValue = new System.Guid(StringTable.GetString1518());
        internal static readonly System.Guid PcmSubtypeValue = new System.Guid(StringTable.GetString1519());

        /// <summary>
        /// Must succeed before any other Media Foundation call; each success is balanced by one
        /// MFShutdown.
        /// </summary>
        [DllImport("mfplat.dll", EntryPoint = "MFStartup", ExactSpelling = true)]
        internal static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll", EntryPoint = "MFShutdown", ExactSpelling = true)]
        internal static extern int MFShutdown();

        [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType", ExactSpelling = true)]
        internal static extern int MFCreateMediaType(out IMFMediaType mediaType);

        /// <summary>
        /// Passes the path as a UTF-16 string; the reader always passes null attributes.
        /// </summary>
        [DllImport("mfreadwrite.dll",
            EntryPoint = "MFCreateSourceReaderFromURL",
            ExactSpelling = true,
            CharSet = CharSet.Unicode)]
        internal static extern int MFCreateSourceReaderFromURL([MarshalAs(UnmanagedType.LPWStr)] string url,
            IMFAttributes attributes,
            out IMFSourceReader sourceReader);

        /// <summary>
        /// Frees whatever the PropVariant owns and resets it; GetDuration calls it even when the
        /// attribute read failed.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "PropVariantClear", ExactSpelling = true)]
        internal static extern int PropVariantClear(ref PropVariant value);
    }
}
