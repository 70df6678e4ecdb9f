/*
 * Abstracts a cancellable fetch of a URI, optionally starting at a byte offset.
 */
using System;
using System.Threading;

namespace App.Controls
{
    internal interface IFileFetcher
    {
        RangeResponse Fetch(Uri uri, long? offset, CancellationToken cancellationToken);
    }
}
