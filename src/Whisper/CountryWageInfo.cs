using System;
using System.Collections.Generic;
using System.Globalization;

namespace Whisper {
    /// <summary>
    /// Built-in reference wages: a rough average gross hourly wage for each country, in its own
    /// currency.
    /// </summary>
    internal sealed class CountryWageInfo {
        public static readonly Dictionary<string, CountryWageInfo> ByCountry = new Dictionary<string, CountryWageInfo>(StringComparer.OrdinalIgnoreCase) {
            { "US", new CountryWageInfo(35m, "USD") },
            { "CA", new CountryWageInfo(34m, "CAD") },
            { "GB", new CountryWageInfo(19m, "GBP") },
            { "IE", new CountryWageInfo(27m, "EUR") },
            { "FR", new CountryWageInfo(24m, "EUR") },
            { "BE", new CountryWageInfo(26m, "EUR") },
            { "DE", new CountryWageInfo(27m, "EUR") },
            { "AT", new CountryWageInfo(24m, "EUR") },
            { "NL", new CountryWageInfo(26m, "EUR") },
            { "CH", new CountryWageInfo(45m, "CHF") },
            { "ES", new CountryWageInfo(16m, "EUR") },
            { "IT", new CountryWageInfo(17m, "EUR") },
            { "AU", new CountryWageInfo(45m, "AUD") },
        };

        private CountryWageInfo(decimal hourlyWage, string currency) {
            HourlyWage = hourlyWage;
            Currency = currency;
        }

        public decimal HourlyWage { get; private set; }

        public string Currency { get; private set; }

        /// <summary>
        /// The two-letter code of the user's region, or empty where none can be read.
        /// </summary>
        public static string DefaultCountry() {
            try {
                return RegionInfo.CurrentRegion.TwoLetterISORegionName;
            } catch (ArgumentException) {
                return string.Empty;
            }
        }
    }
}
