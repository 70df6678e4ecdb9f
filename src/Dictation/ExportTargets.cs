using System;
using System.Collections.Generic;

using Strings;
using Whisper;

namespace Dictation
{
    /// <summary>
    /// Immutable transcript output request.
    /// Each destination pairs an output format with the file path to write
    /// there. <see cref="Formats" /> is derived from the listed destinations.
    /// <see cref="Export" /> defaults to new export options.
    /// </summary>
    internal sealed class ExportTargets
    {
        /// <summary>
        /// Throws when the destination list is null or empty, so every instance has at least one
        /// destination.
        /// </summary>
        public ExportTargets(IList<KeyValuePair<ChannelFlags, string>> destinations, SubtitleOptions export)
        {
            if (destinations == null || destinations.Count == 0)
            {
                throw new ArgumentException(StringTable.GetString1505(), StringTable.GetString1506());
            }

            // Copies the list so later changes to the caller's list cannot change the destinations
            // or drift from Formats.
            Destinations = new List<KeyValuePair<ChannelFlags, string>>(destinations);
            Export = export ?? new SubtitleOptions();
            foreach (KeyValuePair<ChannelFlags, string> destination in Destinations)
            {
                // Duplicate formats merge harmlessly in the OR, while Destinations keeps every
                // entry, including duplicate formats or paths.
                Formats |= destination.Key;
            }
        }

        public IList<KeyValuePair<ChannelFlags, string>> Destinations { get; private set; }

        /// <summary>
        /// Aggregate operation format set, derived from the destination formats.
        /// </summary>
        public ChannelFlags Formats { get; private set; }

        public SubtitleOptions Export { get; private set; }

        /// <summary>
        /// Whether the recognition path must request word timestamps so the
        /// delivered transcript remains capable of timestamped output.
        /// </summary>
        public bool RequiresTimings
        {
            // Depends on both the combined formats and the export timestamp preference, so
            // changing either can change whether word timings are requested.
            get { return CaptionExporter.IsTimed(Formats, Export.IncludeTimestamps); }
        }

        /// <summary>
        /// Whether timestamps are required for the requested formats regardless
        /// of the export include-timestamps preference.
        /// </summary>
        public bool RequiresCueTimings
        {
            get { return CaptionExporter.HasTimestamps(Formats); }
        }

        /// <summary>
        /// Builds a single transcript output request for <paramref name="path" />
        /// with timestamps excluded.
        /// </summary>
        public static ExportTargets ForSingleDestination(string path)
        {
            // Uses the Flag1 format with timestamps off, which keeps RequiresTimings tied to the
            // format alone.
            return new ExportTargets(new[] {
                new KeyValuePair<ChannelFlags, string>(ChannelFlags.Flag1, path) }, new SubtitleOptions { IncludeTimestamps = false });
        }
    }
}
