/*
 * Opens an audio file for recognition with either a PCM reader or an ffmpeg-based reader, and
 * falls back to the other one when the first fails. OpenAudio fills two static opener fields on
 * first use and passes them, with ffmpeg availability, to OpenWithFallback. Without ffmpeg, only
 * the PCM reader is tried. Otherwise the file extension decides which reader goes first.
 * Cancellation always propagates without a retry, and some media errors are rethrown at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App;
using App.Licensing;
using Dictation2;
using Strings;
namespace Dictation
{
    internal static class RecognitionDispatcher
    {
        /// <summary>
        /// Extensions in this set are matched case-insensitively. When ffmpeg is available, files
        /// with these extensions try the PCM reader before ffmpeg.
        /// </summary>
        private static readonly HashSet<string> pcmFirstExtensions = new HashSet<string>(new string[]
        {
            StringTable.GetString534(),
            StringTable.GetString1438(),
            StringTable.GetString1439(),
            StringTable.GetString1440(),
            StringTable.GetString1441(),
            StringTable.GetString1442(),
            StringTable.GetString1443(),
            StringTable.GetString1444(),
            StringTable.GetString1445(),
            StringTable.GetString1446(),
            StringTable.GetString1447(),
            StringTable.GetString1448(),
            StringTable.GetString1449(),
            StringTable.GetString1450()
        }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled lazily on first use; OpenWithFallback takes the openers as parameters so
        /// other openers can be passed in directly.
        /// </summary>
        private static Func<string, CancellationToken, AudioSource> openWithPcmReaderByDefault;
        private static Func<string, CancellationToken, AudioSource> openWithFfmpegByDefault;
        public static AudioSource OpenAudio(string path, CancellationToken cancellationToken)
        {
            // Availability is read on every call, so a change between calls affects the next
            // dispatch.
            bool ffmpegAvailable = FfmpegAudioReader.IsAvailable;
            if (openWithPcmReaderByDefault == null)
            {
                openWithPcmReaderByDefault = OpenWithPcmReader;
            }
            if (openWithFfmpegByDefault == null)
            {
                openWithFfmpegByDefault = OpenWithFfmpeg;
            }
            return OpenWithFallback(path, cancellationToken, ffmpegAvailable, openWithPcmReaderByDefault, openWithFfmpegByDefault);
        }

        internal static AudioSource OpenWithFallback(
            string selectedPath,
            CancellationToken cancellationToken,
            bool ffmpegAvailable,
            Func<string, CancellationToken, AudioSource> openWithPcmReader,
            Func<string, CancellationToken, AudioSource> openWithFfmpeg)
        {
            // With no ffmpeg there is no second attempt, so PCM reader errors reach the caller
            // unchanged.
            if (!ffmpegAvailable)
            {
                return openWithPcmReader(selectedPath, cancellationToken);
            }
            bool pcmFirst = IsPcmFirstExtension(selectedPath);
            // For example, a path whose extension is in the set runs PCM first and then ffmpeg;
            // any other path runs ffmpeg first and then PCM.
            Func<string, CancellationToken, AudioSource> primary = pcmFirst ? openWithPcmReader : openWithFfmpeg;
            Func<string, CancellationToken, AudioSource> secondary = pcmFirst ? openWithFfmpeg : openWithPcmReader;
            Exception firstError;
            try
            {
                return primary(selectedPath, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A plain throw here keeps the original stack trace, and the secondary reader is
                // never tried.
                if (!IsRetryableFailure(ex))
                {
                    throw;
                }
                firstError = ex;
            }
            // If cancellation was requested while the primary attempt was failing, the secondary
            // reader does not start.
            cancellationToken.ThrowIfCancellationRequested();
            // Records which reader failed first, with the exception type name and message.
            Logger.WriteLog(string.Concat(new string[]
            {
                StringTable.GetString1434(),
                pcmFirst ? StringTable.GetString30() : StringTable.GetString1435(),
                StringTable.GetString1436(),
                firstError.GetType().Name,
                StringTable.GetString61(),
                firstError.Message,
                StringTable.GetString11()
            }));
            try
            {
                return secondary(selectedPath, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.GetString1437() + ex.GetType().Name + StringTable.GetString61() + ex.Message);
                // When both readers fail, the error from the ffmpeg attempt is the one thrown: the
                // secondary error if PCM went first, otherwise the stored first error.
                if (pcmFirst)
                {
                    throw;
                }
                throw firstError;
            }
        }

        internal static bool IsPcmFirstExtension(string path)
        {
            string extension;
            // Null is treated as an empty path, and a path that makes GetExtension throw
            // ArgumentException yields false instead of an exception.
            try { extension = Path.GetExtension(path ?? string.Empty); }
            catch (ArgumentException) { return false; }
            return pcmFirstExtensions.Contains(extension);
        }

        private static bool IsRetryableFailure(Exception error)
        {
            MediaException typed = error as MediaException;
            // Any exception that is not a MediaException counts as retryable; a MediaException is
            // retryable unless its Error is Idle1 or Idle5.
            return typed == null || (typed.Error != RecordingState.Idle1 && typed.Error != RecordingState.Idle5);
        }

        private static AudioSource OpenWithPcmReader(string path, CancellationToken cancellationToken)
        {
            return PcmMediaReader.Open(path, cancellationToken);
        }

        private static AudioSource OpenWithFfmpeg(string path, CancellationToken cancellationToken)
        {
            return FfmpegAudioReader.Open(path, cancellationToken);
        }
    }
}
