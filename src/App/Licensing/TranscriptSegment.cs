using System;

namespace App.Licensing
{
    /// <summary>
    /// Un segmento di trascrizione: testo, parlante e intervallo di tempo.
    /// </summary>
    internal sealed class TranscriptSegment
    {
        /// <summary>
        /// Text of the segment.
        /// </summary>
        public string Payload { get; set; }

        public int Speaker { get; set; }

        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
    }
}
