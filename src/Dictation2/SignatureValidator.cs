/*
 * Turns a failed file length and hash check into an InvalidDataException; a passing check returns
 * with no other effect here.
 */
using System.IO;

namespace Dictation2
{
    internal sealed class SignatureValidator : App.Licensing.IUploadService
    {
        public void Upload(string filePath, long expectedLength, string expectedHash, System.Threading.CancellationToken cancellationToken)
        {
            if (!Dictation.FileHashVerifier.VerifyFile(filePath, expectedLength, expectedHash, cancellationToken))
                throw new InvalidDataException(Strings.StringTable.arh());
        }
    }
}
