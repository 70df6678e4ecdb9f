using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using App;
using Strings;
using Whisper;

namespace App.Controls
{
    internal sealed class ServerSettings
    {
        public const string RealtimeUrl = "wss://cloud.speech-service.example/v1/realtime";
        public const string ModelName = "whisper";
        public const string DefaultModel = "whisper";
        public const string SettingsFileName = "server-settings.txt";
        public const string BootstrapFileName = "server-settings.bootstrap.txt";
        /// <summary>
        /// Written and compared as the lan_authorized value and reported as the auth value in
        /// BuildSummary. TryParse accepts only this exact text for true; any other value reads as
        /// false.
        /// </summary>
        private const string LanAuthorizedValue = "1";

        private readonly string url;
        private readonly string token;
        private readonly string displayName;
        private readonly string backend;
        private readonly SpeechModelSize origin;
        private readonly bool allowLanAuthentication;

        /// <summary>
        /// Builds the cloud setting with an empty token. It is treated as configured because its
        /// URL equals RealtimeUrl, so UsesLicenseAuthentication is true.
        /// </summary>
        public static ServerSettings CreateLicensed()
        {
            return new ServerSettings(
                RealtimeUrl,
                string.Empty,
                "DraraNex Cloud",
                DefaultModel,
                SpeechModelSize.Size0,
                false);
        }

        /// <summary>
        /// Ordinal, exact match against RealtimeUrl after NormalizeSetting has trimmed the stored
        /// url. A different case or path makes this false.
        /// </summary>
        public bool UsesLicenseAuthentication
        {
            get { return string.Equals(url, RealtimeUrl, StringComparison.Ordinal); }
        }

        /// <summary>
        /// Every string is normalized, so no field is ever null.
        /// </summary>
        public ServerSettings(string url, string token, string displayName, string backend, SpeechModelSize origin, bool allowLanAuthentication = false)
        {
            this.url = NormalizeSetting(url);
            this.token = NormalizeSetting(token);
            this.displayName = NormalizeSetting(displayName);
            this.backend = NormalizeBackend(backend);
            // An origin value outside the enum's defined members becomes Size1, the same default
            // TryParse uses when no origin key is present.
            this.origin = Enum.IsDefined(typeof(SpeechModelSize), origin) ? origin : SpeechModelSize.Size1;
            // The LAN flag only survives for Size2. For example, passing true with Size0 stores
            // false.
            this.allowLanAuthentication = allowLanAuthentication && this.origin == SpeechModelSize.Size2;
        }

        public string Url
        {
            get { return url; }
        }

        public string Token
        {
            get { return token; }
        }

        public string DisplayName
        {
            get { return displayName; }
        }

        public string Backend
        {
            get { return backend; }
        }

        public SpeechModelSize Origin
        {
            get { return origin; }
        }

        public bool AllowLanAuthentication
        {
            get { return allowLanAuthentication; }
        }

        public bool IsConfigured
        {
            get
            {
                Uri uri;
                return url.Length > 0 &&
                    (UsesLicenseAuthentication ||
                     token.Length > 0 ||
                     (allowLanAuthentication && TryParseUri(url, out uri) && uri.Scheme == "ws" && IsLanHost(uri)));
            }
        }

        public string DisplayLabel
        {
            get
            {
                if (displayName.Length > 0)
                {
                    return displayName;
                }

                Uri uri;
                if (TryParseUri(url, out uri) && uri.Host.Length > 0)
                {
                    return uri.Host;
                }

                return Localizer.Translate("Speech server", "Sprachserver");
            }
        }

        /// <summary>
        /// The settings path under AppDataPaths.DataDirectory; LoadOrDefault and SaveToFile receive
        /// it as their path argument.
        /// </summary>
        public static string SettingsFile
        {
            get { return Path.Combine(AppDataPaths.DataDirectory, SettingsFileName); }
        }

        /// <summary>
        /// An unconfigured value: the empty URL makes IsConfigured false.
        /// </summary>
        public static ServerSettings CreateEmpty()
        {
            return new ServerSettings(string.Empty, string.Empty, string.Empty, DefaultModel, SpeechModelSize.Size0, false);
        }

        public static ServerSettings CreateLocal(int port, string token)
        {
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString6());
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("A local server token is required.", "token");
            }

            return new ServerSettings(
                "ws://127.0.0.1:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/v1/realtime",
                token,
                Environment.MachineName,
                DefaultModel,
                SpeechModelSize.Size2,
                false);
        }

        public static ServerSettings CreateLan(string url, string displayName, string backend)
        {
            ValidateLanUrl(url);
            return new ServerSettings(url, string.Empty, displayName, backend, SpeechModelSize.Size2, true);
        }

        public static ServerSettings CreateRemote(string url, string token, string displayName, string backend)
        {
            ValidateLanUrl(url);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("A token is required for this server.", "token");
            }

            return new ServerSettings(url, token, displayName, backend, SpeechModelSize.Size2, false);
        }

        /// <summary>
        /// When disabled, the arguments are ignored and an empty setting is returned. When enabled,
        /// the URL is not validated and the origin is Size0.
        /// </summary>
        public static ServerSettings CreateConditional(string url, string token, string backend, bool enabled)
        {
            if (!enabled)
            {
                return CreateEmpty();
            }

            return new ServerSettings(url, token, string.Empty, backend, SpeechModelSize.Size0, false);
        }

        /// <summary>
        /// Goes back through the constructor, so the copy is normalized the same way as the source.
        /// </summary>
        public ServerSettings Clone()
        {
            return new ServerSettings(url, token, displayName, backend, origin, allowLanAuthentication);
        }

        private static string NormalizeBackend(string value)
        {
            return DefaultModel;
        }

        /// <summary>
        /// Diagnostic text that never includes the token itself, only whether it is set. auth reads
        /// license, then "1" for the LAN flag, otherwise "0".
        /// </summary>
        public string BuildSummary()
        {
            return "url=" + url +
                ", name=" + displayName +
                ", backend=" + backend +
                ", origin=" + origin.ToString().ToLowerInvariant() +
                ", auth=" + (UsesLicenseAuthentication ? "license" : allowLanAuthentication ? LanAuthorizedValue : "0") +
                ", token=" + (token.Length > 0 ? "set" : "none");
        }

        public override string ToString()
        {
            return BuildSummary();
        }

        /// <summary>
        /// Any exception while reading, parsing or copying the bootstrap file is swallowed, and the
        /// default is used. An empty path skips the first file, and then SaveToFile throws for the
        /// bootstrap copy, so a default is returned.
        /// </summary>
        public static ServerSettings LoadOrDefault(string path, ServerSettings defaultValue)
        {
            try
            {
                ServerSettings loaded;
                if (!string.IsNullOrEmpty(path) && File.Exists(path) && TryParse(File.ReadAllText(path), out loaded))
                {
                    return loaded;
                }

                // The bootstrap file sits beside the executable and is consumed once. After it has
                // been saved to path, it is blanked first and then deleted, so that its contents
                // are gone even when deletion fails. Either step may fail silently.
                string bootstrapPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BootstrapFileName);
                if (File.Exists(bootstrapPath) && TryParse(File.ReadAllText(bootstrapPath), out loaded))
                {
                    loaded.SaveToFile(path);
                    try
                    {
                        try
                        {
                            File.WriteAllText(bootstrapPath, string.Empty);
                        }
                        catch
                        {
                        }

                        File.Delete(bootstrapPath);
                    }
                    catch
                    {
                    }

                    return loaded;
                }
            }
            catch (Exception)
            {
            }

            // Returns a fresh copy of the default rather than the passed instance.
            if (defaultValue != null)
            {
                return defaultValue.Clone();
            }

            return CreateEmpty();
        }

        /// <summary>
        /// Writes to path + ".tmp" first, then swaps that file in, so a failed write leaves any
        /// existing settings file intact. The file is UTF-8 without a byte-order mark.
        /// </summary>
        public void SaveToFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Settings path is required.", "path");
            }

            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, ToFileContent(), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace needs an existing target; the first save uses File.Move instead. No
                // backup file is kept.
                File.Replace(tempPath, path, null);
                return;
            }

            File.Move(tempPath, path);
        }

        /// <summary>
        /// One key per line. NormalizeSetting has already removed line breaks from each value, so
        /// no value can spill into another key. The token is stored only in its TokenProtector
        /// form.
        /// </summary>
        internal string ToFileContent()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("format=").Append("v1").Append(Environment.NewLine);
            builder.Append("origin=").Append(origin.ToString().ToLowerInvariant()).Append(Environment.NewLine);
            builder.Append("realtime_url=").Append(url).Append(Environment.NewLine);
            builder.Append("display_name=").Append(displayName).Append(Environment.NewLine);
            builder.Append("backend=").Append(backend).Append(Environment.NewLine);
            builder.Append("lan_authorized=").Append(allowLanAuthentication ? LanAuthorizedValue : "0").Append(Environment.NewLine);
            builder.Append("access_token=").Append(TokenProtector.Protect(token)).Append(Environment.NewLine);
            return builder.ToString();
        }

        /// <summary>
        /// Returns false for blank content or when the format key is not exactly v1. Missing keys
        /// keep the defaults set below, such as origin Size1 and no LAN flag.
        /// </summary>
        internal static bool TryParse(string content, out ServerSettings settings)
        {
            settings = null;
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            string format = string.Empty;
            string realtimeUrl = string.Empty;
            string accessToken = string.Empty;
            string name = string.Empty;
            string backendName = DefaultModel;
            bool lan = false;
            SpeechModelSize parsedOrigin = SpeechModelSize.Size1;
            // Splitting on both CR and LF with empty entries removed reads CRLF and LF files
            // alike.
            string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                // A line with no '=' or one starting with '=' is skipped. Only the first '='
                // splits, so a value such as a base64 token ending in "==" stays whole.
                int separator = lines[i].IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                // Keys are matched case-insensitively and values are trimmed. A repeated key
                // overwrites the earlier one, and unknown keys are ignored.
                string key = lines[i].Substring(0, separator).Trim().ToLowerInvariant();
                string value = lines[i].Substring(separator + 1).Trim();
                switch (key)
                {
                    case "format":
                        format = value;
                        break;
                    case "realtime_url":
                        realtimeUrl = value;
                        break;
                    case "access_token":
                        accessToken = TokenProtector.Unprotect(value);
                        break;
                    case "display_name":
                        name = value;
                        break;
                    case "backend":
                        backendName = value;
                        break;
                    case "lan_authorized":
                        lan = string.Equals(value, LanAuthorizedValue, StringComparison.OrdinalIgnoreCase);
                        break;
                    case "origin":
                        parsedOrigin = ParseOrigin(value);
                        break;
                }
            }

            if (format != "v1")
            {
                return false;
            }

            // The constructor applies the Size2 rule to the LAN flag, so lan_authorized=1 with
            // another origin loads as false.
            settings = new ServerSettings(realtimeUrl, accessToken, name, backendName, parsedOrigin, lan);
            return true;
        }

        private static bool IsLanHost(Uri uri)
        {
            if (uri == null)
            {
                return false;
            }

            IPAddress address;
            return IPAddress.TryParse(uri.DnsSafeHost, out address) && IsLanAddress(address) && !IPAddress.IsLoopback(address);
        }

        private static void ValidateLanUrl(string url)
        {
            Uri uri;
            if (!TryParseUri(url, out uri) || !string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase) || !IsLanHost(uri))
            {
                throw new ArgumentException("The address must be a ws:// URL with a private LAN IP address.", StringTable.GetString26());
            }
        }

        /// <summary>
        /// Matches the lowercased names ToFileContent writes. Only size0 and size2 are recognized;
        /// anything else, including size1 or an unknown word, gives Size1.
        /// </summary>
        private static SpeechModelSize ParseOrigin(string value)
        {
            string text = value == null ? string.Empty : value.Trim().ToLowerInvariant();
            if (text == "size0")
            {
                return SpeechModelSize.Size0;
            }

            if (text == "size2")
            {
                return SpeechModelSize.Size2;
            }

            return SpeechModelSize.Size1;
        }

        /// <summary>
        /// Accepts only absolute URIs, after trimming. Null or blank text gives false and a null
        /// uri.
        /// </summary>
        public static bool TryParseUri(string value, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri);
        }

        /// <summary>
        /// Returns null when the URL is acceptable, otherwise a translated message; a blank value
        /// or one with no host is reported before the scheme rules are checked.
        /// </summary>
        public static string GetUrlError(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Localizer.Translate(
                    "Make sure the host is reachable on a private network and that LAN use is permitted.",
                    "Stellen Sie sicher, dass der Host in einem privaten Netzwerk erreichbar ist und die LAN-Nutzung erlaubt ist.");
            }

            Uri uri;
            if (!TryParseUri(value, out uri) || uri.Host.Length == 0)
            {
                return Localizer.Translate(
                    "Enter a valid ws:// or wss:// address.",
                    "Geben Sie eine gültige ws://- oder wss://-Adresse ein.");
            }

            return GetUrlProblem(uri);
        }

        public static string GetUrlProblem(Uri uri)
        {
            if (uri == null)
            {
                return Localizer.Translate(
                    "Make sure the host is reachable on a private network and that LAN use is permitted.",
                    "Stellen Sie sicher, dass der Host in einem privaten Netzwerk erreichbar ist und die LAN-Nutzung erlaubt ist.");
            }

            if (string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase))
            {
                return string.Format(
                    Localizer.Translate(
                        "DraraNex supports ws:// only for the same computer and wss:// only for the licensed cloud service. {0} is not a supported connection for microphone capture.",
                        "DraraNex unterstützt ws:// nur für denselben Computer und wss:// nur für den lizenzierten Cloud-Dienst. {0} ist keine unterstützte Verbindung für die Mikrofonaufnahme."),
                    uri.Scheme);
            }

            if (uri.IsLoopback)
            {
                return null;
            }

            IPAddress ip;
            // A host name cannot be judged without DNS. ResolveUrlAsync is the step that resolves
            // such names and checks the addresses.
            if (!IPAddress.TryParse(uri.DnsSafeHost, out ip))
            {
                return null;
            }

            if (IsLanAddress(ip))
            {
                return null;
            }

            return string.Format(
                Localizer.Translate(
                    "Ordinary microphone text must never use unencrypted ws:// outside the same computer. DraraNex will not send any microphone audio until encrypted wss:// is available. {0} is not a private/LAN address.",
                    "Gewöhnlicher Mikrofontext darf unverschlüsseltes ws:// niemals außerhalb desselben Computers verwenden. DraraNex sendet kein Mikrofonaudio, bis verschlüsseltes wss:// verfügbar ist. {0} ist keine private/LAN-Adresse."),
                uri.Host);
        }

        // Resolves the host name and rejects the connection unless every
        // resolved address sits inside a private/LAN range.
        public static async Task<Uri> ResolveUrlAsync(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase))
            {
                return uri;
            }

            if (uri.IsLoopback)
            {
                return uri;
            }

            IPAddress address;
            if (IPAddress.TryParse(uri.DnsSafeHost, out address))
            {
                return uri;
            }

            IPAddress[] addresses;
            try
            {
                // A DNS failure is rethrown as InvalidOperationException with the host in a
                // translated message and the original exception as inner.
                addresses = await Dns.GetHostAddressesAsync(uri.DnsSafeHost);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    string.Format(Localizer.Translate("{0} could not be resolved.", "{0} konnte nicht aufgelöst werden."), uri.Host), exception);
            }

            return WithPreferredAddress(uri, addresses);
        }

        public static Uri WithPreferredAddress(Uri uri, IPAddress[] resolved)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            if (resolved == null || resolved.Length == 0)
            {
                throw new InvalidOperationException(
                    string.Format(Localizer.Translate("{0} could not be resolved.", "{0} konnte nicht aufgelöst werden."), uri.Host));
            }

            for (int i = 0; i < resolved.Length; i++)
            {
                if (!IsLanAddress(resolved[i]))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            Localizer.Translate(
                                "Ordinary microphone text cannot be sent because {0} resolves to {1}. There is no secure cloud endpoint configured.",
                                "Gewöhnlicher Mikrofontext kann nicht gesendet werden, weil {0} zu {1} aufgelöst wird. Es ist kein sicherer Cloud-Endpunkt konfiguriert."),
                            uri.Host,
                            resolved[i]));
                }
            }

            IPAddress declared = resolved[0];
            for (int i = 0; i < resolved.Length; i++)
            {
                if (resolved[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    declared = resolved[i];
                    break;
                }
            }

            // UriBuilder keeps the scheme, port, path and query of the original URI and changes
            // only the host.
            UriBuilder builder = new UriBuilder(uri);
            builder.Host = declared.ToString();
            return builder.Uri;
        }

        public static bool IsLanAddress(IPAddress address)
        {
            if (address == null)
            {
                return false;
            }

            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (bytes[0] == 10 || bytes[0] == 127)
                {
                    return true;
                }

                if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
                {
                    return true;
                }

                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                {
                    return true;
                }

                if (bytes[0] == 192 && bytes[1] == 168)
                {
                    return true;
                }

                if (bytes[0] == 169 && bytes[1] == 254)
                {
                    return true;
                }

                return false;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // fc00::/7 ULA
                if ((bytes[0] & 0xFE) == 0xFC)
                {
                    return true;
                }

                // fe80::/10 link-local
                if (bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Replaces CR, LF and NUL with spaces and then trims, so "a\nb" becomes "a b". This keeps
        /// each value on its own line in the settings file. Null becomes empty.
        /// </summary>
        private static string NormalizeSetting(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string normalized = value.Replace("\r", " ").Replace("\n", " ").Replace("\0", " ");
            return normalized.Trim();
        }
    }

    /// <summary>
    /// Converts a token to and from the prefixed text stored in the access_token line. An empty
    /// token maps to empty text both ways.
    /// </summary>
    internal static class TokenProtector
    {
        public const string DpapiPrefix = "dpapi:";
        public const string ObfuscatedPrefix = "obf1:";
        public const string PlainPrefix = "plain:";

        private static readonly byte[] ObfuscationKey = Encoding.UTF8.GetBytes("OBFUSCATION_KEY_PLACEHOLDER");
        /// <summary>
        /// Extra DPAPI entropy passed to both Protect and Unprotect; data protected with one value
        /// cannot be read with another.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");
        private static readonly object DpapiLock = new object();
        /// <summary>
        /// Set before the reflection lookup is tried, so a failed lookup is not repeated on later
        /// calls; the method fields then stay null.
        /// </summary>
        private static bool dpapiResolved;
        private static MethodInfo protectMethod;
        private static MethodInfo unprotectMethod;
        private static object dpapiScope;

        /// <summary>
        /// Tries DPAPI first and returns "dpapi:" plus base64. If DPAPI cannot be found, throws, or
        /// returns null, it logs once per call and returns "obf1:" plus the base64 of the
        /// XOR-masked UTF-8 bytes.
        /// </summary>
        public static string Protect(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Windows DPAPI is looked up by reflection so that a missing
            // System.Security assembly falls back instead of crashing.
            byte[] plain = Encoding.UTF8.GetBytes(text);
            ResolveDpapi();
            if (protectMethod != null)
            {
                try
                {
                    byte[] protectedBytes = (byte[])protectMethod.Invoke(null, new object[] { plain, Entropy, dpapiScope });
                    if (protectedBytes != null)
                    {
                        return DpapiPrefix + Convert.ToBase64String(protectedBytes);
                    }
                }
                catch (Exception)
                {
                }
            }

            Logger.WriteLog("Windows protected storage was unavailable; using DraraNex transport protection.");
            return ObfuscatedPrefix + Convert.ToBase64String(Obfuscate(plain));
        }

        /// <summary>
        /// Any failure returns an empty token instead of throwing: an unknown prefix, bad base64,
        /// missing DPAPI, or a DPAPI error. A caller cannot tell a failed decode from an absent
        /// token.
        /// </summary>
        public static string Unprotect(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            // Legacy values only; current builds never write this prefix.
            if (trimmed.StartsWith(PlainPrefix, StringComparison.Ordinal))
            {
                return trimmed.Substring(PlainPrefix.Length);
            }

            bool dpapi = trimmed.StartsWith(DpapiPrefix, StringComparison.Ordinal);
            bool obfuscated = trimmed.StartsWith(ObfuscatedPrefix, StringComparison.Ordinal);
            if (!dpapi && !obfuscated)
            {
                return string.Empty;
            }

            byte[] payload;
            try
            {
                payload = Convert.FromBase64String(trimmed.Substring(dpapi ? DpapiPrefix.Length : ObfuscatedPrefix.Length));
            }
            catch (FormatException)
            {
                return string.Empty;
            }

            if (obfuscated)
            {
                return Encoding.UTF8.GetString(Obfuscate(payload));
            }

            ResolveDpapi();
            if (unprotectMethod == null)
            {
                return string.Empty;
            }

            try
            {
                byte[] plain = (byte[])unprotectMethod.Invoke(null, new object[] { payload, Entropy, dpapiScope });
                return plain == null ? string.Empty : Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each byte is XORed with the key byte at i modulo the key length and with i &amp; 0x3F.
        /// For example, at i = 65 the position term is 1, because 65 &amp; 0x3F = 1. Applying the
        /// same XOR twice cancels out, so one method both masks and unmasks.
        /// </summary>
        private static byte[] Obfuscate(byte[] value)
        {
            byte[] output = new byte[value.Length];
            for (int i = 0; i < value.Length; i++)
            {
                output[i] = (byte)(value[i] ^ ObfuscationKey[i % ObfuscationKey.Length] ^ (byte)(i & 0x3F));
            }

            return output;
        }

        /// <summary>
        /// Looks up ProtectedData and DataProtectionScope by name, under a lock, on the first call
        /// only. Scope value 0 is CurrentUser, so protected tokens can be read back only by the
        /// same Windows user.
        /// </summary>
        private static void ResolveDpapi()
        {
            lock (DpapiLock)
            {
                if (dpapiResolved)
                {
                    return;
                }

                dpapiResolved = true;
                try
                {
                    Type type = Type.GetType(
                        "System.Security.Cryptography.ProtectedData, System.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a",
                        false);
                    if (type == null)
                    {
                        return;
                    }

                    Type scopeType = type.Assembly.GetType(
                        "System.Security.Cryptography.DataProtectionScope",
                        false);
                    if (scopeType == null)
                    {
                        return;
                    }

                    dpapiScope = Enum.ToObject(scopeType, 0);
                    Type[] signature = new Type[] { typeof(byte[]), typeof(byte[]), scopeType };
                    protectMethod = type.GetMethod("Protect", signature);
                    unprotectMethod = type.GetMethod("Unprotect", signature);
                }
                catch (Exception)
                {
                    protectMethod = null;
                    unprotectMethod = null;
                }
            }
        }
    }
}
