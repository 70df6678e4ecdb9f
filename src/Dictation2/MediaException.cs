using System;
using App.Licensing;

namespace Dictation2
{
    /// <summary>
    /// A failure to open or decode media. Error tells which stage failed; NativeErrorCode is the
    /// platform's HRESULT, or 0 when there is none.
    /// </summary>
    internal sealed class MediaException : Exception
    {
        public MediaException(RecordingState error, string message, int nativeErrorCode)
            : this(error, message, nativeErrorCode, null)
        {
        }

        public MediaException(RecordingState error, string message, int nativeErrorCode, Exception innerException)
            : base(message, innerException)
        {
            Error = error;
            NativeErrorCode = nativeErrorCode;
        }

        public RecordingState Error { get; private set; }
        public int NativeErrorCode { get; private set; }
    }
}
