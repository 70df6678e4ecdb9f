/*
 * Contract for uploading a file by path, declared length and content type, with cancellation.
 */
using System.Threading;

namespace App.Licensing
{
    internal interface IUploadService
    {
        void Upload(string path, long length, string contentType, CancellationToken cancellationToken);
    }
}
