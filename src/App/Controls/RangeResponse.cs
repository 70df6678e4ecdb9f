/*
 * Holds the result of one ranged HTTP fetch: the status code, final URI, body stream, length and
 * Content-Range text. It also owns the resources tied to that fetch until it is disposed. The
 * constructor sets every value once, and the private setters keep them fixed from outside. Dispose
 * then releases the body stream, the send resource and the registration, in that order.
 */
namespace App.Controls
{
    using System;
    using System.IO;

    internal sealed class RangeResponse : IDisposable
    {
        /// <summary>
        /// Resources handed over by the caller. This object owns them and releases them in Dispose,
        /// after the content stream.
        /// </summary>
        private readonly IDisposable sendDisposable;
        private readonly IDisposable registrationDisposable;
        private int statusCode;
        private Uri responseUri;
        private System.IO.Stream content;
        private long contentLength;
        private string contentRange;

        public RangeResponse(int statusCode, Uri responseUri, System.IO.Stream content, long contentLength, string contentRange, IDisposable sendDisposable, IDisposable registrationDisposable)
        {
            this.StatusCode = statusCode;
            this.ResponseUri = responseUri;
            this.Content = content;
            this.ContentLength = contentLength;
            // A missing range header becomes an empty string, so readers of ContentRange never get
            // null.
            this.ContentRange = contentRange ?? string.Empty;
            this.sendDisposable = sendDisposable;
            this.registrationDisposable = registrationDisposable;
        }

        public int StatusCode
        {
            get
            {
                return this.statusCode;
            }
            private set
            {
                this.statusCode = value;
            }
        }

        public Uri ResponseUri
        {
            get
            {
                return this.responseUri;
            }
            private set
            {
                this.responseUri = value;
            }
        }

        /// <summary>
        /// The body stream belongs to this object. Callers should read it before calling Dispose,
        /// because Dispose closes it.
        /// </summary>
        public System.IO.Stream Content
        {
            get
            {
                return this.content;
            }
            private set
            {
                this.content = value;
            }
        }

        public long ContentLength
        {
            get
            {
                return this.contentLength;
            }
            private set
            {
                this.contentLength = value;
            }
        }

        public string ContentRange
        {
            get
            {
                return this.contentRange;
            }
            private set
            {
                this.contentRange = value;
            }
        }

        /// <summary>
        /// Each of the three resources is checked for null and disposed independently. A null
        /// stream or a missing resource is simply skipped.
        /// </summary>
        public void Dispose()
        {
            if (this.Content != null)
            {
                this.Content.Dispose();
            }
            if (this.sendDisposable != null)
            {
                this.sendDisposable.Dispose();
            }
            if (this.registrationDisposable != null)
            {
                this.registrationDisposable.Dispose();
            }
        }
    }
}
