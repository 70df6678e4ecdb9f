/*
 * Holds fixed build settings for reaching a server, and derives from the server address whether
 * remote use is on.
 */
using System;
using System.Web.Script.Serialization;

namespace DraraNex
{
    internal static class BuildConfig
    {
        public const string ServerUrl = "";
        public const string ServerToken = "";
        public const string ClientId = "local-client";
        public const string RemoteBackend = "whisper";
        public const string Version = "1.5.119";

        /// <summary>
        /// Set once when the class loads; an address of only whitespace counts as unset.
        /// </summary>
        public static readonly bool RemoteEnabled = !string.IsNullOrWhiteSpace(ServerUrl);
    }
}
