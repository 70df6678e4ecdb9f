using System;
using System.Net;
using Strings;

namespace App.Controls
{
    /// <summary>
    /// Applies process-wide network defaults once: requests TLS 1.2, and TLS 1.3 where the
    /// framework defines it, and lets the default proxy authenticate with the current
    /// user's network credentials.
    /// </summary>
    internal static class NetworkBootstrap
    {
        private static readonly object SyncRoot = new object();
        private static bool applied;

        public static void ApplyNetworkDefaults()
        {
            lock (SyncRoot)
            {
                // Only the first call in the process applies these defaults; later calls return at
                // once.
                if (applied)
                {
                    return;
                }

                // Set before the work runs, so a call that throws part-way is never retried.
                applied = true;

                try
                {
                    SecurityProtocolType requestedProtocols = SecurityProtocolType.Tls12;
                    SecurityProtocolType tls13 = (SecurityProtocolType)12288;

                    // The value is added only when the framework's enum defines it, so older
                    // frameworks request only TLS 1.2.
                    if (Enum.IsDefined(typeof(SecurityProtocolType), tls13))
                    {
                        requestedProtocols |= tls13;
                    }

                    // This replaces the process-wide protocol set instead of adding to it.
                    ServicePointManager.SecurityProtocol = requestedProtocols;
                }
                catch (Exception ex)
                {
                    // Framework versions without these values keep the application usable.
                    Logger.WriteLog(StringTable.TlsErrorPrefix() + ex.Message);
                }

                // Let the default proxy authenticate with the current user's credentials.
                try
                {
                    // A null default proxy is skipped, leaving no credentials to set.
                    IWebProxy proxy = WebRequest.DefaultWebProxy;
                    if (proxy != null)
                    {
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLog(StringTable.ProxyErrorPrefix() + ex.Message);
                }
            }
        }
    }
}
