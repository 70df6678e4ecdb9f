/*
 * Builds an immutable notice from a nested dictionary tree and throws InvalidDataException unless
 * every required field is present with the right type and the fields agree with each other. Parse
 * first reads all fields through the Require and GetNullable helpers. It then checks
 * classification, patterns, timestamp bounds, the two accepted hosts, and a notice id derived from
 * version and publish time. Finally it applies the rules that tie classification to automatic
 * install, legacy eligibility and remedy. ResolveState maps a current time and a digest to a
 * ChannelKind, BuildMessage renders French or English text, and IsSameAs compares every field.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Whisper
{
    internal sealed class SecurityNotice
    {
        /// <summary>
        /// Seven days in milliseconds, 604,800,000. This is the smallest gap allowed between
        /// InstallAt and AutomaticInstallAfter.
        /// </summary>
        private const long MinimumAutomaticDelay = 7L * 24L * 60L * 60L * 1000L;
        /// <summary>
        /// This is the last millisecond of year 9999 UTC, the largest value
        /// DateTimeOffset.FromUnixTimeMilliseconds accepts. Keeping timestamps at or below it means
        /// the later formatting calls cannot throw on range.
        /// </summary>
        private const long MaxTimestamp = 253402300799999L;

        public string Version { get; private set; }
        public string Classification { get; private set; }
        public string ReasonCode { get; private set; }
        public string ReasonFrench { get; private set; }
        public string ReasonEnglish { get; private set; }
        public string SummaryFrench { get; private set; }
        public string SummaryEnglish { get; private set; }
        public string ConsequencesFrench { get; private set; }
        public string ConsequencesEnglish { get; private set; }
        public string InstructionsFrench { get; private set; }
        public string InstructionsEnglish { get; private set; }
        /// <summary>
        /// Timestamps are Unix milliseconds, read as UTC by the FromUnixTimeMilliseconds calls.
        /// </summary>
        public long PublishedAt { get; private set; }
        public long InstallAt { get; private set; }
        public long? AutomaticInstallAfter { get; private set; }
        public string NoticeId { get; private set; }
        public string AccountUrl { get; private set; }
        public string RemedyKind { get; private set; }
        public string RollbackVersion { get; private set; }
        public string ResolutionUrl { get; private set; }
        public bool LegacyEligible { get; private set; }

        /// <summary>
        /// Private, so instances come only from Parse and its validation.
        /// </summary>
        private SecurityNotice() { }

        /// <summary>
        /// Never returns null: a missing key, a wrong type or a failed consistency check throws
        /// InvalidDataException. All fields are read before any validation, so a type error is
        /// reported ahead of any semantic one.
        /// </summary>
        public static SecurityNotice Parse(
            Dictionary<string, object> root)
        {
            SecurityNotice notice = new SecurityNotice();
            notice.Version = RequireString(root, Strings.StringTable.aav());
            notice.Classification = RequireString(root, Strings.StringTable.ale());
            notice.ReasonCode = RequireString(root, Strings.StringTable.alF());
            Dictionary<string, object> messageReason = RequireObject(
                root,
                Strings.StringTable.alf());
            Dictionary<string, object> publicSummary = RequireObject(
                root,
                Strings.StringTable.alG());
            Dictionary<string, object> publicImpact = RequireObject(
                root,
                Strings.StringTable.alg());
            Dictionary<string, object> playbook = RequireObject(
                root,
                Strings.StringTable.alH());
            Dictionary<string, object> notification = RequireObject(
                root,
                Strings.StringTable.alh());
            Dictionary<string, object> resolution = RequireObject(
                root,
                Strings.StringTable.alI());
            notice.ReasonFrench = RequireString(messageReason, Strings.StringTable.fB());
            notice.ReasonEnglish = RequireString(messageReason, Strings.StringTable.GU());
            notice.SummaryFrench = RequireString(publicSummary, Strings.StringTable.fB());
            notice.SummaryEnglish = RequireString(publicSummary, Strings.StringTable.GU());
            notice.ConsequencesFrench = RequireString(publicImpact, Strings.StringTable.fB());
            notice.ConsequencesEnglish = RequireString(publicImpact, Strings.StringTable.GU());
            notice.InstructionsFrench = RequireString(playbook, Strings.StringTable.fB());
            notice.InstructionsEnglish = RequireString(playbook, Strings.StringTable.GU());
            notice.PublishedAt = RequireLong(root, Strings.StringTable.ali());
            notice.InstallAt = RequireLong(root, Strings.StringTable.alJ());
            notice.AutomaticInstallAfter = GetNullableLong(root, Strings.StringTable.alj());
            notice.NoticeId = RequireString(notification, Strings.StringTable.Yu());
            notice.AccountUrl = RequireString(notification, Strings.StringTable.alK());
            notice.RemedyKind = RequireString(resolution, Strings.StringTable.alk());
            notice.RollbackVersion = GetNullableString(resolution, Strings.StringTable.alL());
            notice.ResolutionUrl = GetNullableString(resolution, Strings.StringTable.all());
            notice.LegacyEligible = RequireBool(
                root,
                Strings.StringTable.alM());
            // batch is read only so it can be validated: the notice is rejected unless batch is
            // present, integral and exactly 0.
            long batch = RequireLong(
                root,
                Strings.StringTable.alm());
            Uri account;
            // Every condition must hold. The classification must be one of two accepted values,
            // and the reason code and notice id must match their patterns. PublishedAt must lie in
            // (0, MaxTimestamp], and InstallAt must be no earlier than PublishedAt and within
            // range. Any automatic-install time must be within range, and batch must be 0.
            // AccountUrl must be an absolute https URL on one of two hosts, compared
            // case-insensitively.
            bool validStructure = (notice.Classification == Strings.StringTable.alN() ||
                    notice.Classification == Strings.StringTable.aln()) &&
                Regex.IsMatch(notice.ReasonCode, Strings.StringTable.alO()) &&
                Regex.IsMatch(notice.NoticeId, Strings.StringTable.alo()) &&
                notice.PublishedAt > 0 && notice.PublishedAt <= MaxTimestamp &&
                notice.InstallAt >= notice.PublishedAt &&
                notice.InstallAt <= MaxTimestamp &&
                (!notice.AutomaticInstallAfter.HasValue ||
                 notice.AutomaticInstallAfter.Value <= MaxTimestamp) &&
                batch == 0 &&
                Uri.TryCreate(
                    notice.AccountUrl,
                    UriKind.Absolute,
                    out account) &&
                account.Scheme == Uri.UriSchemeHttps &&
                (string.Equals(
                     account.Host,
                     Strings.StringTable.GetString31(),
                     StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(
                     account.Host,
                     Strings.StringTable.GetString32(),
                     StringComparison.OrdinalIgnoreCase));
            if (!validStructure)
            {
                throw new InvalidDataException(
                    Strings.StringTable.alP());
            }
            // The expected id is built from Version and PublishedAt formatted in UTC with the
            // invariant culture. An id taken from another version or publish time therefore fails
            // the ordinal comparison.
            string expectedNotice = Strings.StringTable.alp() + notice.Version +
                Strings.StringTable.GetString47() +
                DateTimeOffset
                    .FromUnixTimeMilliseconds(notice.PublishedAt)
                    .UtcDateTime.ToString(
                        Strings.StringTable.alQ(),
                        CultureInfo.InvariantCulture);
            if (!string.Equals(
                    notice.NoticeId,
                    expectedNotice,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    Strings.StringTable.alq());
            }
            // The second classification may carry neither legacy eligibility nor an automatic
            // install time.
            if (notice.Classification == Strings.StringTable.aln() &&
                (notice.LegacyEligible ||
                 notice.AutomaticInstallAfter.HasValue))
            {
                throw new InvalidDataException(
                    Strings.StringTable.alR());
            }
            // An automatic install time is allowed only for the first classification and must come
            // at least seven days after InstallAt. For example, an InstallAt of 1,000,000,000
            // needs an AutomaticInstallAfter of at least 1,604,800,000.
            if (notice.AutomaticInstallAfter.HasValue &&
                (notice.Classification != Strings.StringTable.alN() ||
                 notice.AutomaticInstallAfter.Value < notice.InstallAt ||
                 notice.AutomaticInstallAfter.Value - notice.InstallAt <
                     MinimumAutomaticDelay))
            {
                throw new InvalidDataException(
                    Strings.StringTable.alr());
            }
            // Legacy eligibility requires the first classification and an automatic install time.
            // Together with the check above, an eligible notice always has the seven-day delay.
            if (notice.LegacyEligible &&
                (notice.Classification != Strings.StringTable.alN() ||
                 !notice.AutomaticInstallAfter.HasValue))
            {
                throw new InvalidDataException(
                    Strings.StringTable.alS());
            }
            // The first classification must use one fixed remedy kind and carry no rollback
            // version or resolution URL.
            if (notice.Classification == Strings.StringTable.alN())
            {
                if (notice.RemedyKind != Strings.StringTable.als() ||
                    notice.RollbackVersion != null ||
                    notice.ResolutionUrl != null)
                {
                    throw new InvalidDataException(
                        Strings.StringTable.alT());
                }
            }
            else
            {
                // For the other classification, the remedy must be one of two kinds with an https
                // resolution URL on the same two hosts as the account URL. One kind requires a
                // non-blank rollback version and the other forbids any rollback version.
                Uri resolutionUri;
                if ((notice.RemedyKind != Strings.StringTable.alt() &&
                         notice.RemedyKind != Strings.StringTable.alU()) ||
                    !Uri.TryCreate(
                        notice.ResolutionUrl,
                        UriKind.Absolute,
                        out resolutionUri) ||
                    resolutionUri.Scheme != Uri.UriSchemeHttps ||
                    (!string.Equals(
                         resolutionUri.Host,
                         Strings.StringTable.GetString31(),
                         StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(
                         resolutionUri.Host,
                         Strings.StringTable.GetString32(),
                         StringComparison.OrdinalIgnoreCase)) ||
                    (notice.RemedyKind == Strings.StringTable.alt() &&
                     string.IsNullOrWhiteSpace(notice.RollbackVersion)) ||
                    (notice.RemedyKind == Strings.StringTable.alU() &&
                     notice.RollbackVersion != null))
                {
                    throw new InvalidDataException(
                        Strings.StringTable.alu());
                }
            }
            return notice;
        }

        /// <summary>
        /// Checks run in priority order. A matching digest on the second classification wins even
        /// before InstallAt. Before InstallAt, everything else is Kind0, and a second digest gives
        /// Kind3. Remaining second-classification notices are Kind2. First-classification notices
        /// become Kind3 once now reaches AutomaticInstallAfter, and Kind1 before that. Example:
        /// with InstallAt 1000 and automatic 2000, now 1500 with an unrelated digest gives Kind1,
        /// and now 2000 gives Kind3.
        /// </summary>
        public ChannelKind ResolveState(long now, string digest)
        {
            if (Classification == Strings.StringTable.aln() &&
                string.Equals(digest, Strings.StringTable.alV(), StringComparison.Ordinal))
            {
                return ChannelKind.Kind4;
            }
            if (now < InstallAt) return ChannelKind.Kind0;
            if (string.Equals(
                    digest,
                    Strings.StringTable.alv(),
                    StringComparison.Ordinal))
            {
                return ChannelKind.Kind3;
            }
            if (Classification == Strings.StringTable.aln()) return ChannelKind.Kind2;
            if (AutomaticInstallAfter.HasValue &&
                now >= AutomaticInstallAfter.Value)
            {
                return ChannelKind.Kind3;
            }
            return ChannelKind.Kind1;
        }

        /// <summary>
        /// True from InstallAt onward, the same boundary ResolveState uses for Kind0.
        /// </summary>
        public bool IsInstalledBy(long now) { return now >= InstallAt; }

        /// <summary>
        /// fr selects the French labels and texts, and false selects English. The automatic-install
        /// line appears only on first-classification notices that have one, and the resolution URL
        /// line only when one was given.
        /// </summary>
        public string BuildMessage(bool fr)
        {
            string heading = Classification == Strings.StringTable.alN()
                ? (fr ? Strings.StringTable.alx() : Strings.StringTable.alX())
                : (fr ? Strings.StringTable.alw() : Strings.StringTable.alW());
            string summary = fr ? SummaryFrench : SummaryEnglish;
            string reason = fr ? ReasonFrench : ReasonEnglish;
            string impact = fr ? ConsequencesFrench : ConsequencesEnglish;
            string directive = fr ? InstructionsFrench : InstructionsEnglish;
            string timing = string.Empty;
            if (Classification == Strings.StringTable.alN() &&
                AutomaticInstallAfter.HasValue)
            {
                timing = Environment.NewLine +
                    (fr ? Strings.StringTable.aly() : Strings.StringTable.alY()) +
                    DateTimeOffset
                        .FromUnixTimeMilliseconds(
                            AutomaticInstallAfter.Value)
                        .UtcDateTime.ToString(
                            Strings.StringTable.alZ(),
                            CultureInfo.InvariantCulture);
            }
            // The first classification gets a fixed line. Otherwise the rollback kind embeds
            // RollbackVersion, which Parse guarantees is non-blank in that case.
            string remedy = Classification == Strings.StringTable.alN()
                ? (fr ? Strings.StringTable.aMC() : Strings.StringTable.aMb())
                : (RemedyKind == Strings.StringTable.alt()
                    ? (fr
                        ? Strings.StringTable.aMB() + RollbackVersion +
                          Strings.StringTable.GetString62()
                        : Strings.StringTable.aMa() + RollbackVersion +
                          Strings.StringTable.GetString62())
                    : (fr ? Strings.StringTable.aMA() : Strings.StringTable.alz()));
            // Dates are formatted in UTC with the invariant culture, so the text does not vary
            // with machine settings.
            return (fr ? Strings.StringTable.aMD() : Strings.StringTable.aMc()) + Version + Environment.NewLine + heading +
                Environment.NewLine + (fr ? Strings.StringTable.aME() : Strings.StringTable.aMd()) + reason + Environment.NewLine +
                (fr ? Strings.StringTable.aMF() : Strings.StringTable.aMe()) +
                DateTimeOffset.FromUnixTimeMilliseconds(InstallAt)
                    .UtcDateTime.ToString(
                        Strings.StringTable.alZ(),
                        CultureInfo.InvariantCulture) +
                timing + Environment.NewLine + Environment.NewLine + summary + Environment.NewLine +
                Environment.NewLine + (fr ? Strings.StringTable.aMG() : Strings.StringTable.aMf()) + impact + Environment.NewLine +
                (fr ? Strings.StringTable.aMH() : Strings.StringTable.aMg()) + directive + Environment.NewLine +
                remedy + Environment.NewLine +
                (fr ? Strings.StringTable.aMI() : Strings.StringTable.aMh()) +
                Environment.NewLine + AccountUrl +
                (ResolutionUrl == null
                    ? string.Empty
                    : Environment.NewLine + ResolutionUrl) +
                Environment.NewLine + Strings.StringTable.aMi() + NoticeId;
        }

        /// <summary>
        /// Compares all twenty properties, ordinally for strings, and returns false for a null
        /// other. AutomaticInstallAfter values compare equal when both are null.
        /// </summary>
        public bool IsSameAs(SecurityNotice other)
        {
            return other != null &&
                string.Equals(Version, other.Version, StringComparison.Ordinal) &&
                string.Equals(Classification, other.Classification, StringComparison.Ordinal) &&
                string.Equals(ReasonCode, other.ReasonCode, StringComparison.Ordinal) &&
                string.Equals(ReasonFrench, other.ReasonFrench, StringComparison.Ordinal) &&
                string.Equals(ReasonEnglish, other.ReasonEnglish, StringComparison.Ordinal) &&
                string.Equals(SummaryFrench, other.SummaryFrench, StringComparison.Ordinal) &&
                string.Equals(SummaryEnglish, other.SummaryEnglish, StringComparison.Ordinal) &&
                string.Equals(ConsequencesFrench, other.ConsequencesFrench, StringComparison.Ordinal) &&
                string.Equals(ConsequencesEnglish, other.ConsequencesEnglish, StringComparison.Ordinal) &&
                string.Equals(InstructionsFrench, other.InstructionsFrench, StringComparison.Ordinal) &&
                string.Equals(InstructionsEnglish, other.InstructionsEnglish, StringComparison.Ordinal) &&
                PublishedAt == other.PublishedAt &&
                InstallAt == other.InstallAt &&
                AutomaticInstallAfter == other.AutomaticInstallAfter &&
                string.Equals(
                    NoticeId,
                    other.NoticeId,
                    StringComparison.Ordinal) &&
                string.Equals(AccountUrl, other.AccountUrl, StringComparison.Ordinal) &&
                string.Equals(RemedyKind, other.RemedyKind, StringComparison.Ordinal) &&
                string.Equals(RollbackVersion, other.RollbackVersion, StringComparison.Ordinal) &&
                string.Equals(ResolutionUrl, other.ResolutionUrl, StringComparison.Ordinal) &&
                LegacyEligible == other.LegacyEligible;
        }

        /// <summary>
        /// The key must hold a nested dictionary. If it is absent or holds any other type, the call
        /// throws with the key name appended.
        /// </summary>
        private static Dictionary<string, object> RequireObject(
            Dictionary<string, object> d,
            string key)
        {
            object raw;
            Dictionary<string, object> child;
            if (!d.TryGetValue(key, out raw) ||
                (child = raw as Dictionary<string, object>) == null)
            {
                throw new InvalidDataException(
                    Strings.StringTable.aMJ() + key);
            }
            return child;
        }

        /// <summary>
        /// A value that is present but null, not a string, empty or whitespace-only is treated as
        /// missing.
        /// </summary>
        private static string RequireString(Dictionary<string, object> d, string key)
        {
            object raw;
            string value;
            if (!d.TryGetValue(key, out raw) ||
                ((value = raw as string) == null ||
                 string.IsNullOrWhiteSpace(value)))
            {
                throw new InvalidDataException(Strings.StringTable.aMJ() + key);
            }
            return value;
        }

        /// <summary>
        /// The key must exist. An explicit null is allowed and returned, while a non-string value
        /// throws with a different message than the missing case.
        /// </summary>
        private static string GetNullableString(
            Dictionary<string, object> d,
            string key)
        {
            object raw;
            if (!d.TryGetValue(key, out raw))
            {
                throw new InvalidDataException(
                    Strings.StringTable.aMJ() + key);
            }
            if (raw == null) return null;
            string value = raw as string;
            if (value == null)
            {
                throw new InvalidDataException(
                    Strings.StringTable.aMj() + key);
            }
            return value;
        }

        /// <summary>
        /// Absent and null both count as missing. A present value of another type, such as a
        /// double, throws the type-error message.
        /// </summary>
        private static long RequireLong(Dictionary<string, object> d, string key)
        {
            object raw;
            if (!d.TryGetValue(key, out raw) || raw == null)
            {
                throw new InvalidDataException(
                    Strings.StringTable.aMJ() + key);
            }
            long value;
            if (!TryGetInteger(raw, out value))
            {
                throw new InvalidDataException(
                    Strings.StringTable.aMK() + key);
            }
            return value;
        }

        /// <summary>
        /// Same as RequireLong except that an explicit null yields null. The key itself must still
        /// exist.
        /// </summary>
        private static long? GetNullableLong(
            Dictionary<string, object> d,
            string key)
        {
            object raw;
            if (!d.TryGetValue(key, out raw))
            {
                throw new InvalidDataException(
                    Strings.StringTable.aMJ() + key);
            }
            if (raw == null) return null;
            long value;
            if (!TryGetInteger(raw, out value))
            {
                throw new InvalidDataException(
                    Strings.StringTable.aMK() + key);
            }
            return value;
        }

        /// <summary>
        /// Only a boxed int or long qualifies, and an int is widened to long. Doubles, decimals and
        /// strings fail even when they hold whole numbers.
        /// </summary>
        private static bool TryGetInteger(object raw, out long value)
        {
            if (raw is int)
            {
                value = (int)raw;
                return true;
            }
            if (raw is long)
            {
                value = (long)raw;
                return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// A missing value and a non-bool value both throw the missing-field message.
        /// </summary>
        private static bool RequireBool(
            Dictionary<string, object> d,
            string key)
        {
            object raw;
            if (!d.TryGetValue(key, out raw) || !(raw is bool))
            {
                throw new InvalidDataException(
                    Strings.StringTable.aMJ() + key);
            }
            return (bool)raw;
        }
    }
}
