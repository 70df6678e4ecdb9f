/*
 * Holds one stored transcription row as settable properties, plus two read-only values derived
 * from them for display.
 */
namespace App.Controls {
    using System;

    internal sealed class TranscriptionRecord {
        private long id;

        private System.DateTime startedUtc;

        private System.DateTime finishedUtc;

        private string languageCode;

        private string transcript;

        private long durationMilliseconds;

        private long finalizationMilliseconds;

        private string result;

        private string audioPath;

        /// <summary>
        /// Zero until the row is read back from the store; Insert returns the new id instead of
        /// setting it here.
        /// </summary>
        public long Id {
            get {
                return this.id;
            }
            set {
                this.id = value;
            }
        }

        public System.DateTime StartedUtc {
            get {
                return this.startedUtc;
            }
            set {
                this.startedUtc = value;
            }
        }

        public System.DateTime FinishedUtc {
            get {
                return this.finishedUtc;
            }
            set {
                this.finishedUtc = value;
            }
        }

        public string LanguageCode {
            get {
                return this.languageCode;
            }
            set {
                this.languageCode = value;
            }
        }

        public string Transcript {
            get {
                return this.transcript;
            }
            set {
                this.transcript = value;
            }
        }

        public long DurationMilliseconds {
            get {
                return this.durationMilliseconds;
            }
            set {
                this.durationMilliseconds = value;
            }
        }

        public long FinalizationMilliseconds {
            get {
                return this.finalizationMilliseconds;
            }
            set {
                this.finalizationMilliseconds = value;
            }
        }

        /// <summary>
        /// Insert saves a default text when this is null or blank, otherwise the trimmed value;
        /// TryInsert only counts records whose result equals that same default.
        /// </summary>
        public string Result {
            get {
                return this.result;
            }
            set {
                this.result = value;
            }
        }

        /// <summary>
        /// Null is saved as an empty string, and a database null reads back as empty.
        /// </summary>
        public string AudioPath {
            get {
                return this.audioPath;
            }
            set {
                this.audioPath = value;
            }
        }

        /// <summary>
        /// Timestamps read from the store come back as UTC, so this converts them to local time for
        /// display.
        /// </summary>
        public DateTime StartedLocal {
            get {
                return this.StartedUtc.ToLocalTime();
            }
        }

        /// <summary>
        /// Looked up in the language catalog on every read; the store's text filter also matches
        /// against it.
        /// </summary>
        public string LanguageDisplayName {
            get {
                return App.Licensing.LanguageCatalog.GetDisplayName(this.LanguageCode);
            }
        }

    }
}
