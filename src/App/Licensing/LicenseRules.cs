/*
 * Validates license fields from a string-keyed dictionary, then decides a SessionPhase and a day
 * count from a plan string, a flag and epoch-millisecond times. The TryRead helpers accept only a
 * boxed int or long, or a bool for the flag. A missing optional key passes, while a present but
 * null or wrong-typed value fails. TryReadLicenseWindow requires a protocol value of 2 and
 * positive start, end and stamp values. EvaluateLicenseDetailed checks its rules in a fixed order:
 * invalid input, the flag, a missing clock, clock rollback, expiry, and finally days remaining.
 */
using System;
using Strings;

namespace App.Licensing {

    internal static class LicenseRules {
        /// <summary>
        /// 24 × 60 × 60 × 1000 = 86400000 milliseconds in one day.
        /// </summary>
        public const long MillisecondsPerDay = 86400000;

        public static bool TryReadLong(System.Collections.Generic.IDictionary<string, object> values, string key, bool required, out long value) {
            value = 0;
            if (values == null) {
                return false;
            }

            object raw;
            // A missing key succeeds only when it is optional, and value stays 0; callers use
            // ContainsKey to tell that case apart from a stored 0.
            if (!values.TryGetValue(key, out raw)) {
                return !required;
            }
            if (raw == null) {
                return false;
            }

            // Other numeric boxes such as double or short are rejected, not converted.
            if (raw is int) {
                value = (int)raw;
                return true;
            }
            if (raw is long) {
                value = (long)raw;
                return true;
            }
            return false;
        }

        public static bool TryReadLicenseWindow(System.Collections.Generic.IDictionary<string, object> values, out long startValue, out long endValue, out long stampValue, out int machine) {
            startValue = 0;
            endValue = 0;
            stampValue = 0;
            machine = 0;
            long currentProtocol;
            long machineNumber;

            // The protocol is checked before any other key is read. On failure the method returns
            // false even if some out values were already filled in.
            if (!TryReadLong(values, StringTable.mC(), true, out currentProtocol)
                || currentProtocol != 2
                || !TryReadLong(values, StringTable.mc(), true, out startValue)
                || !TryReadLong(values, StringTable.mD(), true, out endValue)
                || !TryReadLong(values, StringTable.md(), true, out stampValue)
                || !TryReadLong(values, StringTable.mE(), false, out machineNumber)
                || startValue <= 0
                || endValue <= 0
                || stampValue <= 0) {
                return false;
            }

            // The optional machine key was read as a long, so when it is present it must fit a
            // positive int: 5 gives machine 5, while 0 or 3000000000 fails the whole window.
            if (values.ContainsKey(StringTable.mE())) {
                if (machineNumber <= 0 || machineNumber > int.MaxValue) {
                    return false;
                }
                machine = (int)machineNumber;
            }

            return true;
        }

        public static bool TryReadFlag(System.Collections.Generic.IDictionary<string, object> values, out bool flag) {
            flag = false;
            if (values == null) {
                return false;
            }
            object raw;
            // A missing key succeeds with flag false, but a present value that is not a bool
            // fails.
            if (!values.TryGetValue(StringTable.me(), out raw)) {
                return true;
            }
            if (!(raw is bool)) {
                return false;
            }
            flag = (bool)raw;
            return true;
        }

        public static bool TryReadOptionalPositive(System.Collections.Generic.IDictionary<string, object> values, out long value) {
            value = 0;
            if (!TryReadLong(values, StringTable.mF(), false, out value)) {
                return false;
            }
            // When the key is absent this succeeds with value 0; when it is present, the value
            // must be above zero.
            return !values.ContainsKey(StringTable.mF()) || value > 0;
        }

        public static bool TryClampPeriodEnd(string plan, bool flag, long periodStart, long periodEnd, out long clampedEnd) {
            clampedEnd = periodEnd;
            if (!flag) {
                return periodEnd > 0;
            }
            // 9223372036768375807 is long.MaxValue minus MillisecondsPerDay, so adding one day to
            // periodStart below cannot overflow.
            if (plan != StringTable.mf()
                || periodStart <= 0
                || periodEnd <= periodStart
                || periodStart > 9223372036768375807L) {
                return false;
            }
            // Caps the period at one day from its start: start 1000 and end 200000000 give
            // 86401000.
            clampedEnd = Math.Min(periodEnd, periodStart + MillisecondsPerDay);
            return clampedEnd > periodStart;
        }

        public static bool IsRecognizedPlan(string plan) {
            return plan == StringTable.mG() || plan == StringTable.mg()
                || plan == StringTable.mH() || plan == StringTable.mh()
                || plan == StringTable.mI() || plan == StringTable.mi()
                || plan == StringTable.mJ();
        }

        public static bool IsWithinPeriod(bool active, long start, long end) {
            // A start of 0 is allowed here, unlike GetCappedDuration, which needs start above 0.
            return active && start >= 0 && end > start;
        }

        public static long GetCappedDuration(long start, long end) {
            if (start <= 0 || end <= start) {
                return 0;
            }
            // Start 1000 and end 5000 give 4000; any span longer than a day gives 86400000.
            return Math.Min(end - start, MillisecondsPerDay);
        }

        public static LicenseEvaluation EvaluateLicense(string plan, bool flag, long periodEnd, long now, long lastSeen, long clockTolerance) {
            // An extendedEnd of 0 means no extension.
            return EvaluateLicenseDetailed(plan, flag, periodEnd, 0, now, lastSeen, clockTolerance);
        }

        public static LicenseEvaluation EvaluateLicenseDetailed(string plan, bool flag, long periodEnd, long extendedEnd, long now, long lastSeen, long clockTolerance) {
            // Every rejection below gives Phase5 with 0 days. Rejected inputs are a plan other
            // than mj or mf, a periodEnd at or below 0, a negative extension, any extension on mf,
            // an mj extension ending before periodEnd, and a negative tolerance.
            if ((plan != StringTable.mj() && plan != StringTable.mf())
                || periodEnd <= 0
                || extendedEnd < 0
                || (plan == StringTable.mf() && extendedEnd != 0)
                || (plan == StringTable.mj() && extendedEnd > 0 && extendedEnd < periodEnd)
                || clockTolerance < 0) {
                return CreateEvaluation(SessionPhase.Phase5, 0);
            }

            if (flag) {
                // When flag is set, no times are checked: mf gives Phase3 and mj gives Phase5.
                return CreateEvaluation((plan == StringTable.mf() ? SessionPhase.Phase3 : SessionPhase.Phase5), 0);
            }

            if (now <= 0) {
                return CreateEvaluation(SessionPhase.Phase5, 0);
            }

            // Clock-rollback check: with lastSeen 10000 and tolerance 500, now 9400 gives Phase4,
            // while 9500 passes.
            if (now + clockTolerance < lastSeen) {
                return CreateEvaluation(SessionPhase.Phase4, 0);
            }

            // For mj, a nonzero extension replaces periodEnd as the end used for the Phase2 check;
            // an mj plan without one returns Phase2 at or after periodEnd.
            long activeEnd = plan == StringTable.mj() && extendedEnd > 0 ? extendedEnd : periodEnd;
            if (plan == StringTable.mj() && now >= activeEnd) {
                return CreateEvaluation(SessionPhase.Phase2, 0);
            }

            // Reached for mf past its end, or for mj when now lies between periodEnd and a later
            // extendedEnd.
            if (now >= periodEnd) {
                return CreateEvaluation(SessionPhase.Phase3, 0);
            }

            if (plan == StringTable.mf()) {
                return CreateEvaluation(SessionPhase.Phase1, 0);
            }

            // Only mj reaches here. Partial days round up, with a minimum of 1: 1.5 days left
            // gives 2, and 1 ms left gives 1.
            int daysRemaining = Math.Max(1, (int)Math.Ceiling((periodEnd - now) / 86400000.0));
            if (extendedEnd > 0) {
                // With an extension, the count runs to extendedEnd instead and replaces the value
                // above.
                daysRemaining = Math.Max(1, (int)Math.Ceiling((activeEnd - now) / 86400000.0));
            }
            return CreateEvaluation(SessionPhase.Phase0, daysRemaining);
        }

        private static LicenseEvaluation CreateEvaluation(SessionPhase phase, int daysRemaining) {
            return new LicenseEvaluation {
                Decision = phase,
                DaysRemaining = daysRemaining
            };
        }
    }

    internal static class FlagChecks {

        public static bool AllFalse(bool first, bool second, bool third) {
            return !first && !second && !third;
        }
    }
}
