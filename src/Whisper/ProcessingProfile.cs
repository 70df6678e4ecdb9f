/*
 * Holds an immutable set of processing switches and a buffer size limited to 100–5000, and
 * converts it to and from two serialized forms. Describe writes a six-bit flag mask and the size,
 * and Parse reads a colon-separated token of a prefix, a 0–63 mask and a size using the same bit
 * layout. ToDictionary and TryApplyValues share a keyed dictionary that carries the four base
 * switches and the size. The With methods return modified copies, so Default can be shared.
 */
using System;
using System.Collections.Generic;

namespace Whisper
{
    internal sealed class ProcessingProfile
    {
        public const string ProcessingVersion = "processing-v1";
        public const string UtteranceFinalsVersion = "utterance-finals-v1";
        public const string SegmentFinalsVersion = "segment-finals-v1";
        public readonly bool useTimestamps;
        public readonly bool useSpeakers;
        public readonly bool useRedaction;
        public readonly bool useFiltering;
        public readonly int bufferSize;
        public readonly bool extendedMode;
        public readonly bool reportMode;

        /// <summary>
        /// Four base switches on, buffer 500, extended and report modes off. Sharing one instance
        /// works because every field is readonly.
        /// </summary>
        public static readonly ProcessingProfile Default = new ProcessingProfile(true, true, true, true, 500);

        public ProcessingProfile(
            bool timestamps,
            bool speakers,
            bool redaction,
            bool filtering,
            int size,
            bool extended = false,
            bool report = false)
        {
            // Parse and TryApplyValues check the same range before they construct, so those paths
            // return false instead of throwing.
            if (size < 100 || size > 5000)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.alA());
            }
            useTimestamps = timestamps;
            useSpeakers = speakers;
            useRedaction = redaction;
            useFiltering = filtering;
            bufferSize = size;
            extendedMode = extended;
            reportMode = report;
        }

        public ProcessingProfile WithExtendedMode(bool extended)
        {
            return new ProcessingProfile(
                useTimestamps,
                useSpeakers,
                useRedaction,
                useFiltering,
                bufferSize,
                extended,
                reportMode);
        }

        public ProcessingProfile WithReportMode(bool report)
        {
            return new ProcessingProfile(
                useTimestamps,
                useSpeakers,
                useRedaction,
                useFiltering,
                bufferSize,
                extendedMode,
                report);
        }

        public string Describe()
        {
            // Bit layout: 1 timestamps, 2 speakers, 4 redaction, 8 filtering, 16 extended, 32
            // report. For example, the four base switches plus report mode give 1+2+4+8+32 = 47,
            // and Default gives 15.
            int f = (useTimestamps ? 1 : 0) |
                (useSpeakers ? 2 : 0) |
                (useRedaction ? 4 : 0) |
                (useFiltering ? 8 : 0) |
                (extendedMode ? 16 : 0) |
                (reportMode ? 32 : 0);
            return Strings.StringTable.ala() + f.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) +
                Strings.StringTable.kP() + bufferSize.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool Parse(string token, out ProcessingProfile state)
        {
            // On every failure path state stays Default, so callers still get a usable profile
            // when false is returned.
            state = Default;
            string[] values = (token ?? string.Empty).Split(':');
            int flags;
            int level;
            // Anything other than exactly three parts is rejected. NumberStyles.None refuses signs
            // and whitespace, so "-1" or " 15" fail, and a mask above 63 fails as well.
            if (values.Length != 3 || values[0] != Strings.StringTable.alB() ||
                !int.TryParse(
                    values[1],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out flags) || flags < 0 || flags > 63 ||
                !int.TryParse(
                    values[2],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out level) || level < 100 || level > 5000)
            {
                return false;
            }
            state = new ProcessingProfile(
                (flags & 1) != 0,
                (flags & 2) != 0,
                (flags & 4) != 0,
                (flags & 8) != 0,
                level,
                (flags & 16) != 0,
                (flags & 32) != 0);
            return true;
        }

        /// <summary>
        /// Only the four base switches and the buffer size are included. Extended and report modes
        /// are absent, so TryApplyValues takes them from its expected argument.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>
            {
                { Strings.StringTable.YQ(), useTimestamps },
                { Strings.StringTable.Yq(), useSpeakers },
                { Strings.StringTable.YR(), useRedaction },
                { Strings.StringTable.Yr(), useFiltering },
                { Strings.StringTable.alb(), bufferSize }
            };
        }

        /// <summary>
        /// Overlays raw onto expected's dictionary, and keys absent from raw keep expected's
        /// values. It returns false, leaving restored as expected, on any unknown key, non-bool
        /// switch, non-integer size, or size outside 100–5000. For example, a raw dictionary
        /// holding only the size key with 800L, applied over Default, yields all switches on and
        /// size 800.
        /// </summary>
        public static bool TryApplyValues(object raw, ProcessingProfile expected, out ProcessingProfile restored)
        {
            restored = expected;
            Dictionary<string, object> values = raw as Dictionary<string, object>;
            if (values == null)
            {
                return false;
            }
            Dictionary<string, object> state = expected.ToDictionary();
            foreach (KeyValuePair<string, object> item in values)
            {
                if (!state.ContainsKey(item.Key))
                {
                    return false;
                }
                if (item.Key == Strings.StringTable.alb())
                {
                    // Only a boxed int or long is accepted, so a double such as 800.0 or a numeric
                    // string fails.
                    if (!(item.Value is int || item.Value is long))
                    {
                        return false;
                    }
                    long level = Convert.ToInt64(
                        item.Value,
                        System.Globalization.CultureInfo.InvariantCulture);
                    if (level < 100 || level > 5000)
                    {
                        return false;
                    }
                    // The value is stored as int because the final construction unboxes it with
                    // (int). The range check above keeps the narrowing within bounds.
                    state[item.Key] = (int)level;
                }
                else if (item.Value is bool)
                {
                    state[item.Key] = item.Value;
                }
                else
                {
                    return false;
                }
            }
            restored = new ProcessingProfile(
                (bool)state[Strings.StringTable.YQ()],
                (bool)state[Strings.StringTable.Yq()],
                (bool)state[Strings.StringTable.YR()],
                (bool)state[Strings.StringTable.Yr()],
                (int)state[Strings.StringTable.alb()],
                expected.extendedMode,
                expected.reportMode);
            return true;
        }
    }
}
