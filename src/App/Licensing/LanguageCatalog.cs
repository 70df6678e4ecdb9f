/*
 * Holds the fixed list of interface languages and maps between locale codes, cultures, display
 * names and dictation codes. FindOption is the central lookup: it trims and matches codes
 * case-insensitively, and builds an entry for the special code from StringTable.Gt().
 * MatchCultureCode picks the best option for a CultureInfo. GetBaseLanguage and GetCulture first
 * resolve the special code through the current UI culture. Several lookups fall back to fixed
 * codes instead of returning null.
 */
using Whisper;
using System.Collections.Generic;
using System.Globalization;
using System;

namespace App.Licensing
{
    internal static class LanguageCatalog
    {
        public const string FrenchLocaleCode = "fr-FR";

        public const string AutoLocaleCode = "auto";
        /// <summary>
        /// Each entry pairs a code with its display name. Array order matters, because FindOption
        /// and the last step of MatchCultureCode return the first match.
        /// </summary>
        private static readonly LanguageOption[] Options = new LanguageOption[]
        {
            new LanguageOption(
                Strings.StringTable.IK(),
                Strings.StringTable.KA()),
            new LanguageOption(
                Strings.StringTable.js(),
                Strings.StringTable.Ka()),
            new LanguageOption(
                Strings.StringTable.GI(),
                Strings.StringTable.KB()),
            new LanguageOption(
                Strings.StringTable.jt(),
                Strings.StringTable.Kb()),
            new LanguageOption(
                Strings.StringTable.jv(),
                Strings.StringTable.KC()),
            new LanguageOption(
                Strings.StringTable.jV(),
                Strings.StringTable.Kc()),
            new LanguageOption(
                Strings.StringTable.KD(),
                Strings.StringTable.Kd()),
            new LanguageOption(
                Strings.StringTable.KE(),
                Strings.StringTable.Ke()),
            new LanguageOption(
                Strings.StringTable.jX(),
                Strings.StringTable.KF()),
            new LanguageOption(
                Strings.StringTable.jx(),
                Strings.StringTable.Kf()),
            new LanguageOption(
                Strings.StringTable.KG(),
                Strings.StringTable.Kg()),
            new LanguageOption(
                Strings.StringTable.KH(),
                Strings.StringTable.Kh()),
            new LanguageOption(
                Strings.StringTable.KI(),
                Strings.StringTable.Ki()),
            new LanguageOption(
                Strings.StringTable.KJ(),
                Strings.StringTable.Kj()),
            new LanguageOption(
                Strings.StringTable.KK(),
                Strings.StringTable.Kk()),
            new LanguageOption(
                Strings.StringTable.KL(),
                Strings.StringTable.Kl()),
            new LanguageOption(
                Strings.StringTable.KM(),
                Strings.StringTable.Km()),
            new LanguageOption(
                Strings.StringTable.KN(),
                Strings.StringTable.Kn()),
            new LanguageOption(
                Strings.StringTable.KO(),
                Strings.StringTable.Ko()),
            new LanguageOption(
                Strings.StringTable.Ip(),
                Strings.StringTable.KP()),
            new LanguageOption(
                Strings.StringTable.Kp(),
                Strings.StringTable.KQ()),
            new LanguageOption(
                Strings.StringTable.Kq(),
                Strings.StringTable.KR()),
            new LanguageOption(
                Strings.StringTable.Kr(),
                Strings.StringTable.KS()),
            new LanguageOption(
                Strings.StringTable.Ks(),
                Strings.StringTable.KT()),
            new LanguageOption(
                Strings.StringTable.Kt(),
                Strings.StringTable.KU()),
            new LanguageOption(
                Strings.StringTable.Ku(),
                Strings.StringTable.KV()),
            new LanguageOption(
                Strings.StringTable.Kv(),
                Strings.StringTable.KW())
        };

        /// <summary>
        /// Compared with == against the trimmed, lowercased input, so an entry matches only in the
        /// exact form it is stored.
        /// </summary>
        private static readonly string[] DictationCodes = new string[]
        {
            Strings.StringTable.Kw(),
            Strings.StringTable.KX(),
            Strings.StringTable.Kx(),
            Strings.StringTable.KY(),
            Strings.StringTable.Ky(),
            Strings.StringTable.KZ(),
            Strings.StringTable.Kz(),
            Strings.StringTable.kA(),
            Strings.StringTable.ka(),
            Strings.StringTable.kB(),
            Strings.StringTable.kb(),
            Strings.StringTable.kC()
        };

        /// <summary>
        /// Read-only view over the same array and option instances, so callers cannot add or
        /// replace entries.
        /// </summary>
        public static IList<LanguageOption> All
        {
            get
            {
                return Array.AsReadOnly(Options);
            }
        }

        /// <summary>
        /// Builds a new list on every call: the entry for the special code first, then every option
        /// in array order.
        /// </summary>
        public static IList<LanguageOption> DictationOptions
        {
            get
            {
                var list = new List<LanguageOption>();
                list.Add(FindOption(Strings.StringTable.Gt()));
                list.AddRange(Options);
                return list.AsReadOnly();
            }
        }

        /// <summary>
        /// Also true for the special code, because FindOption builds an entry for it.
        /// </summary>
        public static bool IsSupported(string code)
        {
            return FindOption(code) != null;
        }

        internal static bool IsDictationCode(string code)
        {
            // Blank or null input is never a dictation code.
            if (string.IsNullOrWhiteSpace(code)) return false;

            var text = code.Trim().ToLowerInvariant();
            foreach (var item in DictationCodes)
            {
                if (text == item) return true;
            }

            return false;
        }

        internal static string NormalizeDictationCode(string code)
        {
            // The two codes checked first are tested before the dictation list and map to Ip().
            // Any other dictation code maps to IK(). Anything else must be a listed code, or the
            // result is null.
            if (string.IsNullOrWhiteSpace(code)) return null;

            var text = code.Trim().ToLowerInvariant();
            if (text == Strings.StringTable.Io() || text == Strings.StringTable.IP())
            {
                return Strings.StringTable.Ip();
            }

            if (IsDictationCode(text))
            {
                return Strings.StringTable.IK();
            }

            var option = FindOption(code);
            return option?.Code;
        }

        /// <summary>
        /// The result comes from MatchCultureCode, which always returns some code.
        /// </summary>
        public static string GetUiCultureCode()
        {
            return MatchCultureCode(CultureInfo.CurrentUICulture);
        }

        internal static string MatchCultureCode(CultureInfo culture)
        {
            if (culture != null)
            {
                // An exact culture name wins first. The branches below then match on the
                // two-letter language alone.
                var option = FindOption(culture.Name);
                if (option != null) return option.Code;

                var text = culture.TwoLetterISOLanguageName;
                var text2 = culture.Name?.ToLowerInvariant() ?? string.Empty;
                if (string.Equals(
                        text,
                        Strings.StringTable.fB(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // For four languages, one specific culture name selects one regional option
                    // and any other region selects the other. For example, the fB() language with
                    // name jS() gives js(), and otherwise IK().
                    return text2 == Strings.StringTable.jS()
                        ? Strings.StringTable.js()
                        : Strings.StringTable.IK();
                }

                if (string.Equals(
                        text,
                        Strings.StringTable.GU(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return text2 == Strings.StringTable.jT()
                        ? Strings.StringTable.jt()
                        : Strings.StringTable.GI();
                }

                if (string.Equals(
                        text,
                        Strings.StringTable.jU(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return text2 == Strings.StringTable.ju()
                        ? Strings.StringTable.jv()
                        : Strings.StringTable.jV();
                }

                if (string.Equals(
                        text,
                        Strings.StringTable.jW(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return text2 == Strings.StringTable.jw()
                        ? Strings.StringTable.jx()
                        : Strings.StringTable.jX();
                }

                if (string.Equals(
                        text,
                        Strings.StringTable.jy(),
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(
                        text,
                        Strings.StringTable.jY(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Either of these two language codes maps to the Ip() option.
                    return Strings.StringTable.Ip();
                }

                // Last resort: the first option whose language part equals the culture's
                // two-letter name.
                foreach (var option2 in Options)
                {
                    if (string.Equals(StripRegion(option2.Code), text, StringComparison.OrdinalIgnoreCase))
                    {
                        return option2.Code;
                    }
                }
            }

            // A null culture, or one with no match, falls back to GI().
            return Strings.StringTable.GI();
        }

        internal static string GetBaseLanguage(string code)
        {
            // The special code is replaced by the UI culture's option before mapping.
            if (string.Equals(code, Strings.StringTable.Gt(), StringComparison.OrdinalIgnoreCase))
            {
                code = GetUiCultureCode();
            }

            // Bare fB() and GU() codes are returned lowercased. Other codes yield their option's
            // language part, and unknown codes give GU().
            if (string.Equals(code, Strings.StringTable.fB(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, Strings.StringTable.GU(), StringComparison.OrdinalIgnoreCase))
            {
                return code.ToLowerInvariant();
            }

            var option = FindOption(code);
            return option != null ? StripRegion(option.Code) : Strings.StringTable.GU();
        }

        /// <summary>
        /// Maps the special code through the UI culture, bare fB() to IK(), bare GU() to GI(),
        /// listed codes to themselves, and anything else to GI(). GetCultureInfo throws
        /// CultureNotFoundException if the resolved name is not a known culture.
        /// </summary>
        internal static CultureInfo GetCulture(string code)
        {
            var text = code;
            if (string.Equals(text, Strings.StringTable.Gt(), StringComparison.OrdinalIgnoreCase))
            {
                text = GetUiCultureCode();
            }

            if (string.Equals(text, Strings.StringTable.fB(), StringComparison.OrdinalIgnoreCase))
            {
                text = Strings.StringTable.IK();
            }
            else if (string.Equals(text, Strings.StringTable.GU(), StringComparison.OrdinalIgnoreCase))
            {
                text = Strings.StringTable.GI();
            }
            else
            {
                var option = FindOption(text);
                text = option?.Code ?? Strings.StringTable.GI();
            }

            return CultureInfo.GetCultureInfo(text);
        }

        /// <summary>
        /// Keeps the part before the first hyphen, lowercased, so "ab-CD" gives "ab". Null gives an
        /// empty string, and a code with no hyphen or with one at index 0 is returned whole,
        /// lowercased.
        /// </summary>
        private static string StripRegion(string code)
        {
            var num = code?.IndexOf('-') ?? -1;
            var text = (num <= 0) ? (code ?? string.Empty) : code.Substring(0, num);
            return text.ToLowerInvariant();
        }

        /// <summary>
        /// Unknown or blank codes fall back to IK().
        /// </summary>
        public static string ResolveCode(string code)
        {
            var option = FindOption(code);
            return option?.Code ?? Strings.StringTable.IK();
        }

        /// <summary>
        /// Unknown codes are shown as themselves, and null as an empty string.
        /// </summary>
        public static string GetDisplayName(string code)
        {
            var option = FindOption(code);
            return option?.DisplayName ?? (code ?? string.Empty);
        }

        /// <summary>
        /// Blank input returns null. Otherwise the input is trimmed and compared ignoring case.
        /// </summary>
        public static LanguageOption FindOption(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;

            if (string.Equals(code.Trim(), Strings.StringTable.Gt(), StringComparison.OrdinalIgnoreCase))
            {
                // A new instance is built on each call with its display name from
                // Localizer.Translate. It is not part of Options, so All never contains it.
                return new LanguageOption(
                    Strings.StringTable.Gt(),
                    Localizer.Translate(Strings.StringTable.jZ(), Strings.StringTable.jz()));
            }

            foreach (var option in Options)
            {
                if (option.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return option;
                }
            }

            return null;
        }
    }
}
