using System;
using System.Globalization;
using Strings;

namespace Whisper {
    internal sealed class WageEstimator {

        // Private fields
        private string PT;
        private decimal? Pt;

        // Public API
        public string Country {
            get { return PT; }
            set { PT = value; }
        }

        public decimal? CustomHourlyWage {
            get { return Pt; }
            set { Pt = value; }
        }

        public string Currency {
            get {
                // Entries in CountryWageInfo.ByCountry take precedence over the currency RegionInfo
                // reports for the same country.
                if (CountryWageInfo.ByCountry.TryGetValue(Country, out var countryWageInfo)) {
                    return countryWageInfo.Currency;
                }

                try {
                    return new RegionInfo(Country).ISOCurrencySymbol;
                }
                catch (ArgumentException) {
                    // RegionInfo throws ArgumentException for a name it does not recognise; the
                    // fallback string stands in for the currency instead.
                    return StringTable.Gh();
                }
            }
        }

        public decimal? HourlyWage {
            get {
                // A custom wage always wins over the country wage, even when the country is
                // unknown.
                if (CustomHourlyWage != null) {
                    return CustomHourlyWage;
                }

                if (!CountryWageInfo.ByCountry.TryGetValue(Country, out var countryWageInfo)) {
                    return null;
                }

                return countryWageInfo.HourlyWage;
            }
        }
        /// <summary>
        /// d is elapsed seconds; negative values are clamped to zero, so e.g. 5400 seconds at a
        /// wage of 20 gives 1.5 hours times 20, which is 30.
        /// </summary>
        public string FormatEarnings(double d) {
            // If we don't know the wage or the currency, give a generic text
            if (HourlyWage == null || string.IsNullOrEmpty(Currency)) {
                return StringTable.XL();
            }

            // Calculate their wage since they started
            double Ee = (Math.Max(0, d) / 3600d) * (double)(decimal)HourlyWage;

            // Override the currency symbol on a copy of the current number format
            NumberFormatInfo Fi = (NumberFormatInfo) CultureInfo.CurrentCulture.NumberFormat.Clone();
            // One specific currency code is shown with a different symbol; every other code is
            // used as the symbol directly.
            Fi.CurrencySymbol = Currency == StringTable.aMs() ? StringTable.aMT() : Currency;

            // Format the earnings with the adjusted number format
            return Ee.ToString(StringTable.aMt(), Fi);
        }
    }
}
