/*
 * An IOException subtype that wraps an inner exception under its own message, so callers can catch
 * it separately.
 */
namespace App.Controls {
    using System;
    using System.IO;
    internal sealed class PackageIOException : IOException {
        public PackageIOException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
