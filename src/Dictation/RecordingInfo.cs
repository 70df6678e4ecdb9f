/*
 * Plain mutable description of a recording: its source path, optional duration, language, engine
 * and local creation time.
 */
using System;
namespace Dictation
{
    internal sealed class RecordingInfo
    {
        private string sourcePath;
        /// <summary>
        /// Nullable so that a recording whose length is unknown can still be described.
        /// </summary>
        private TimeSpan? duration;
        private string language;
        private string engine;
        private DateTime createdLocal;
        public string SourcePath
        {
            get { return sourcePath; }
            set { sourcePath = value; }
        }
        public TimeSpan? Duration
        {
            get { return duration; }
            set { duration = value; }
        }
        public string Language
        {
            get { return language; }
            set { language = value; }
        }
        public string Engine
        {
            get { return engine; }
            set { engine = value; }
        }
        public DateTime CreatedLocal
        {
            get { return createdLocal; }
            set { createdLocal = value; }
        }
    }
}
