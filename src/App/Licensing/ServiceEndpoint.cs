using System;
using Strings;

namespace App.Licensing
{
    /// <summary>
    /// URL e token del server remoto. È un valore immutabile.
    /// </summary>
    internal sealed class ServiceEndpoint
    {
        /// <summary>Tempo di attesa predefinito.</summary>
        public const int DefaultTimeoutMilliseconds = 30 * 1000;

        private readonly string NormalizedUrl;
        private readonly string Authentication;

        private ServiceEndpoint(string normalizedUrl, string authentication)
        {
            // Null becomes empty, so the Length checks in IsAvailable never see null.
            NormalizedUrl = normalizedUrl ?? string.Empty;
            Authentication = authentication ?? string.Empty;
        }

        /// <summary>URL normalizzato, vuoto se assente o non valido.</summary>
        public string Url
        {
            get { return NormalizedUrl; }
        }

        /// <summary>Token di accesso, vuoto se non configurato.</summary>
        public string Token
        {
            get { return Authentication; }
        }

        /// <summary>Vero quando URL e token sono entrambi presenti.</summary>
        public bool IsAvailable
        {
            get { return NormalizedUrl.Length > 0 && Authentication.Length > 0; }
        }

        /// <summary>Endpoint vuoto, non disponibile.</summary>
        public static ServiceEndpoint Empty()
        {
            return new ServiceEndpoint(string.Empty, string.Empty);
        }

        /// <summary>URL e token vuoti sono accettati e producono un endpoint non disponibile.</summary>
        public static ServiceEndpoint Create(string url, string token)
        {
            // The token is trimmed. A blank or null token becomes empty, which makes the endpoint
            // unavailable.
            return new ServiceEndpoint(NormalizeEndpointUrl(url), string.IsNullOrWhiteSpace(token) ? string.Empty : token.Trim());
        }

        /// <summary>
        /// URL normalizzato, oppure vuoto se non e' una URL assoluta valida o lo schema non e' supportato.
        /// Schema e percorso vengono fissati; eventuali parametri di query/fragment sono sempre scartati.
        /// </summary>
        internal static string NormalizeEndpointUrl(string url)
        {
            Uri parsed;
            // Relative or unparseable input gives an empty URL instead of an exception.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out parsed))
            {
                return string.Empty;
            }

            string scheme;
            if (string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || string.Equals(parsed.Scheme, StringTable.GetString902(), StringComparison.OrdinalIgnoreCase))
            {
                scheme = StringTable.GetString902();
            }
            else if (string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || string.Equals(parsed.Scheme, StringTable.GetString903(), StringComparison.OrdinalIgnoreCase))
            {
                scheme = StringTable.GetString903();
            }
            else
            {
                return string.Empty;
            }

            string normalized;
            try
            {
                UriBuilder builder = new UriBuilder(parsed);
                builder.Scheme = scheme;
                // Any path in the input is replaced, so only scheme, host and port from the input
                // survive.
                builder.Path = StringTable.GetString904();
                builder.Query = string.Empty;
                builder.Fragment = string.Empty;
                // The trailing slash is removed, so callers can append their own path.
                // UriBuilder.Uri can throw, which yields an empty URL.
                normalized = builder.Uri.AbsoluteUri.TrimEnd(new char[] { '/' });
            }
            catch (UriFormatException)
            {
                return string.Empty;
            }
            return normalized;
        }

        /// <summary>Vero se il valore ricevuto non e' vuoto ed e' identico a quello atteso.</summary>
        internal static bool IsMatchingValue(string expected, string response)
        {
            // An empty or null response never matches, even when the expected value is also empty.
            return !string.IsNullOrEmpty(response) && string.Equals(expected, response, StringComparison.Ordinal);
        }
    }
}
