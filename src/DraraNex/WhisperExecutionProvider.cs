/*
 * Names the Whisper execution backends: CPU with value 0 and CUDA with value 2.
 */
namespace DraraNex
{
    internal enum WhisperExecutionProvider
    {
        Cpu = 0,
        Cuda = 2,
    }
}
