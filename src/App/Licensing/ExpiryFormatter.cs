/*
 * Turns an expiry value into date text and wraps it in one of two sets of StringTable phrases,
 * chosen by a boolean. The value can be a date string or a count of Unix epoch milliseconds held
 * as an int or long. FormatExpiryText calls FormatDate, which tries string parsing first and falls
 * back to TryReadMilliseconds. Any unusable value gives an empty date, and the text is then built
 * without one. LicenseEvaluation only holds a SessionPhase decision and a day count.
 */
using System;
using System.Globalization;
using Strings;

namespace App.Licensing {

    internal sealed class LicenseEvaluation {
        private SessionPhase decision;
        private int daysRemaining;

        public SessionPhase Decision {
            get { return decision; }
            set { decision = value; }
        }

        public int DaysRemaining {
            get { return daysRemaining; }
            set { daysRemaining = value; }
        }
    }

    internal static class ExpiryFormatter {
        /// <summary>
        /// Upper bound on the epoch milliseconds that TryReadMilliseconds accepts; larger values
        /// are rejected before any conversion is tried.
        /// </summary>
        private const long MaxUnixMilliseconds = 253402300799999L;

        public static bool IsNoExpiryValue(string value) {
            // Exact, case-sensitive equality with one StringTable entry, with no trimming or
            // parsing.
            return value == StringTable.mK();
        }

        public static string FormatExpiryText(object value, bool flag) {
            // An empty result means the value could be neither parsed as a string nor converted
            // from milliseconds.
            string trialEndsAt = FormatDate(value);
            string suffix = flag ? StringTable.mL() : StringTable.mk();
            if (String.IsNullOrEmpty(trialEndsAt)) {
                return suffix + (flag ? StringTable.mM() : StringTable.ml());
            }
            // Both branches end with the same StringTable piece; flag only chooses the leading
            // pieces around the date.
            return suffix + (flag ? StringTable.mN() + trialEndsAt + StringTable.GetString62() : StringTable.mm() + trialEndsAt + StringTable.GetString62());
        }

        private static string FormatDate(object value) {
            string isoValue = value as string;
            DateTimeOffset parsedDate;
            // Only string input is parsed here. AssumeUniversal treats a string with no offset as
            // UTC, and AdjustToUniversal converts one that has an offset, so 10:00 at +02:00
            // formats as 08:00.
            if (!String.IsNullOrWhiteSpace(isoValue)
                && DateTimeOffset.TryParse(
                    isoValue,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowLeadingWhite
                    | DateTimeStyles.AllowTrailingWhite
                    | DateTimeStyles.AllowInnerWhite
                    | DateTimeStyles.AdjustToUniversal
                    | DateTimeStyles.AssumeUniversal,
                    out parsedDate)) {
                DateTime universal = parsedDate.UtcDateTime;
                return universal.ToString(StringTable.mn(), CultureInfo.InvariantCulture);
            }

            long milliseconds;
            // A string that failed to parse also reaches this point and fails, since
            // TryReadMilliseconds accepts only a boxed int or long.
            if (!TryReadMilliseconds(value, out milliseconds)) {
                return string.Empty;
            }

            try {
                // Counts from the UTC epoch; for example, 86400000 ms lands exactly one day after
                // it.
                DateTime converted = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                    .AddMilliseconds(milliseconds);
                return converted.ToString(StringTable.mn(), CultureInfo.InvariantCulture);
            } catch (ArgumentOutOfRangeException) {
                return string.Empty;
            }
        }

        private static bool TryReadMilliseconds(object value, out long milliseconds) {
            milliseconds = 0;
            // Other numeric boxes such as double or short are rejected rather than converted.
            // Negative values, which would fall before the epoch, fail the range check below.
            if (value is int) {
                milliseconds = (int)value;
            } else if (value is long) {
                milliseconds = (long)value;
            } else {
                return false;
            }

            return milliseconds >= 0 && milliseconds <= MaxUnixMilliseconds;
        }
    }
}
