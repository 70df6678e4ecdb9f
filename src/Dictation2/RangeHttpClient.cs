/*
 * Issues one HTTP GET, optionally starting at a byte offset, and wraps the reply in a
 * RangeResponse. The RangeResponse takes ownership of the response and the cancellation
 * registration. Error statuses are returned to the caller rather than thrown. If anything fails
 * before the wrapper exists, both resources are released here.
 */
using System;
using System.Net;
using System.Threading;
using App.Controls;
using Strings;

namespace Dictation2
{
    internal sealed class RangeHttpClient : IFileFetcher
    {
        public RangeResponse Fetch(Uri uri, long? offset, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NetworkBootstrap.ApplyNetworkDefaults();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed, so a 3xx reply reaches the caller with its own status
            // code.
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = StringTable.GetString65();
            if (offset.HasValue)
            {
                // A positive offset of 1000 sends "Range: bytes=1000-", which asks for everything
                // from byte 1000 to the end.
                request.AddRange(offset.Value);
            }
            // Cancellation after this point aborts the request that is in flight.
            IDisposable registration = cancellationToken.Register(new Action(request.Abort));
            HttpWebResponse response = null;
            try
            {
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException exception)
                {
                    // Status errors such as 404 carry a response and are returned normally. Only
                    // failures with no response become PackageIOException.
                    response = exception.Response as HttpWebResponse;
                    if (response == null)
                    {
                        throw new PackageIOException(StringTable.asN(), exception);
                    }
                }
                return new RangeResponse((int)response.StatusCode, response.ResponseUri, response.GetResponseStream(), response.ContentLength, response.Headers[StringTable.asn()], response, registration);
            }
            catch
            {
                // This runs for any exception, including one from GetResponseStream. It releases
                // what exists and then rethrows.
                if (response != null)
                {
                    response.Dispose();
                }
                registration.Dispose();
                throw;
            }
        }
    }
}
