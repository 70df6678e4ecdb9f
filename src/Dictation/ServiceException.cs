using System;
using System.IO;

namespace Dictation {
/// <summary>A connection failure that carries the service status it set.</summary>
internal sealed class ServiceException : Exception {
    public ServiceException(ServiceFailure failure, Exception inner) : base(failure.Message, inner) { }
}

/// <summary>The service is busy or hit a server error; the connection may be retried.</summary>
internal sealed class ServiceUnavailableException : IOException {
    public ServiceUnavailableException(string message) : base(message) { }
}
}
