/*
 * An IOException subtype carrying only a message, so callers can catch it separately.
 */
namespace App.Controls {
    using System.IO;
    internal sealed class PackageDataException : IOException {
        public PackageDataException(string message) : base(message) {
        }
    }
}
