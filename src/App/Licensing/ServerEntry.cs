/*
 * Describes one selectable server: its URL, display name, backend, authentication mode and service
 * name. The constructors replace nulls and reduce authentication to one of three canonical values,
 * so other code can compare Authentication exactly. RequiresToken and ToString are derived from
 * these fields.
 */
using System;

namespace App.Licensing
{
    internal sealed class ServerEntry
    {
        private string url;

        private string displayName;

        private string backend;

        private string authentication;

        private string serviceName;

        /// <summary>
        /// Defaults authentication to kO() and the service name to empty.
        /// </summary>
        public ServerEntry(string url, string displayName, string backend)
            : this(url, displayName, backend, Strings.StringTable.kO(), string.Empty)
        {
        }

        public ServerEntry(string url, string displayName, string backend, string authentication)
            : this(url, displayName, backend, authentication, string.Empty)
        {
        }

        public ServerEntry(string url, string displayName, string backend, string authentication, string serviceName)
        {
            // A null URL, display name or service name becomes an empty string, and a null backend
            // becomes GY().
            Url = url ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Backend = backend ?? Strings.StringTable.GY();
            // A case-insensitive match to kk() or ko() is stored in canonical casing, and any
            // other value, including null, becomes kO(). ServerPickerForm relies on this when it
            // compares with ==.
            Authentication = string.Equals(
                authentication,
                Strings.StringTable.kk(),
                StringComparison.OrdinalIgnoreCase)
                 ? Strings.StringTable.kk()
                 : string.Equals(
                    authentication,
                    Strings.StringTable.ko(),
                    StringComparison.OrdinalIgnoreCase)
                 ? Strings.StringTable.ko()
                 : Strings.StringTable.kO();
            ServiceName = serviceName ?? string.Empty;
        }

        public string Url
        {
            get
            {
                return url;
            }

            private set
            {
                url = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return displayName;
            }

            private set
            {
                displayName = value;
            }
        }

        public string Backend
        {
            get
            {
                return backend;
            }

            private set
            {
                backend = value;
            }
        }

        public string Authentication
        {
            get
            {
                return authentication;
            }

            private set
            {
                authentication = value;
            }
        }

        public string ServiceName
        {
            get
            {
                return serviceName;
            }

            private set
            {
                serviceName = value;
            }
        }

        /// <summary>
        /// True only for the ko() mode.
        /// </summary>
        public bool RequiresToken
        {
            get
            {
                return string.Equals(
                    Authentication,
                    Strings.StringTable.ko(),
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        public override string ToString()
        {
            // An absolute URL is shown as host, the kP() separator and port; Uri supplies the
            // scheme's default port when none is written. A URL that does not parse is shown as it
            // is.
            var text = Uri.TryCreate(Url, UriKind.Absolute, out var result)
                ? result.Host + Strings.StringTable.kP() + result.Port.ToString(
                      System.Globalization.CultureInfo.InvariantCulture)
                : Url;
            // A non-blank display name is put in front, joined by HC().
            return (!string.IsNullOrWhiteSpace(DisplayName))
                ? DisplayName + Strings.StringTable.HC() + text
                : text;
        }
    }
}
