/*
 * Saves transcription records and typing statistics in an SQLite file, opening a new connection
 * for each call. The constructor creates the directory, applies the schema and then replays old
 * records into the statistics table, once, in that order. Timestamps are saved as invariant UTC
 * text and parsed back as UTC. Search filters by date in SQL and by text in memory, and TryInsert
 * adds statistics only for records that pass its checks.
 */
namespace App.Controls {
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.Globalization;
    using System.IO;
    using System.Text.RegularExpressions;

    internal sealed class TranscriptionStore {
        private readonly string databasePath;

        private readonly string connectionString;

        /// <summary>
        /// Throws on a blank path. A relative path is resolved against the current directory, so
        /// the file's location is fixed at construction.
        /// </summary>
        public TranscriptionStore(string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                throw new System.ArgumentException(Strings.StringTable.aBM(), Strings.StringTable.aBm());
            }
            databasePath = System.IO.Path.GetFullPath(path);
            string directory = System.IO.Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(directory)) {
                System.IO.Directory.CreateDirectory(directory);
            }
            connectionString = Strings.StringTable.aBN() + databasePath + Strings.StringTable.aBn();
            this.EnsureSchema();
            this.MigrateStatistics();
        }

        public string GetStorePath() => databasePath;

        /// <summary>
        /// The store chooses the id; the record's Id is ignored. Negative durations are stored as
        /// 0, null text and audio path as empty, and the language code is resolved through the
        /// catalog.
        /// </summary>
        public long Insert(TranscriptionRecord record) {
            if (record == null) {
                throw new System.ArgumentNullException(Strings.StringTable.Ym());
            }
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aBO();
                    command.Parameters.AddWithValue(Strings.StringTable.aBo(), FormatTimestamp(record.StartedUtc));
                    command.Parameters.AddWithValue(Strings.StringTable.aBP(), FormatTimestamp(record.FinishedUtc));
                    command.Parameters.AddWithValue(Strings.StringTable.aBp(), App.Licensing.LanguageCatalog.ResolveCode(record.LanguageCode));
                    command.Parameters.AddWithValue(Strings.StringTable.aBQ(), record.Transcript ?? string.Empty);
                    command.Parameters.AddWithValue(Strings.StringTable.aBq(), Math.Max(0L, record.DurationMilliseconds));
                    command.Parameters.AddWithValue(Strings.StringTable.aBR(), Math.Max(0L, record.FinalizationMilliseconds));
                    command.Parameters.AddWithValue(Strings.StringTable.aBr(), string.IsNullOrWhiteSpace(record.Result) ? Strings.StringTable.Tx() : record.Result.Trim());
                    command.Parameters.AddWithValue(Strings.StringTable.aBS(), record.AudioPath ?? string.Empty);
                    // The command returns the new row's id as a scalar, which is converted here to
                    // long.
                    object id = command.ExecuteScalar();
                    return Convert.ToInt64(id, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Either date bound may be null to leave that side open. Every row in the date range is
        /// read and the text filter then drops rows in memory, so a filter never narrows the SQL
        /// query.
        /// </summary>
        public IList<TranscriptionRecord> Search(DateTime? from, DateTime? to, string filter) {
            List<TranscriptionRecord> records = new List<TranscriptionRecord>();
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aBs();
                    if (from.HasValue) {
                        command.CommandText += Strings.StringTable.aBT();
                        command.Parameters.AddWithValue(Strings.StringTable.aBt(), FormatTimestamp(from.Value));
                    }
                    if (to.HasValue) {
                        command.CommandText += Strings.StringTable.aBU();
                        command.Parameters.AddWithValue(Strings.StringTable.aBu(), FormatTimestamp(to.Value));
                    }
                    // The ordering clause must come after any date conditions, so it is appended
                    // last.
                    command.CommandText += Strings.StringTable.aBV();
                    using (SQLiteDataReader reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            TranscriptionRecord record = ReadRecord(reader);
                            if (MatchesFilter(record, filter)) {
                                records.Add(record);
                            }
                        }
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Count is clamped to at least 1, so 0 or -5 still asks for one row.
        /// </summary>
        public IList<TranscriptionRecord> GetRecent(int count) {
            List<TranscriptionRecord> records = new List<TranscriptionRecord>();
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aBv();
                    command.Parameters.AddWithValue(Strings.StringTable.aBW(), Math.Max(1, count));
                    using (SQLiteDataReader reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            records.Add(ReadRecord(reader));
                        }
                    }
                }
            }
            return records;
        }

        public int Count() {
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aBw();
                    return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        public string GetLatestTranscript() {
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aBX();
                    return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Ids of 0 or below return false without opening a connection.
        /// </summary>
        public bool Delete(long id) {
            if (id <= 0L) {
                return false;
            }
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aBx();
                    command.Parameters.AddWithValue(Strings.StringTable.aBY(), id);
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        public int DeleteAll() {
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aBy();
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The first statement must succeed or the constructor throws; an SQLiteException from the
        /// second is ignored, so a database where it cannot run still opens.
        /// </summary>
        private void EnsureSchema() {
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aBZ();
                    command.ExecuteNonQuery();
                    try {
                        command.CommandText = Strings.StringTable.aBz();
                        command.ExecuteNonQuery();
                    } catch (SQLiteException) {
                    }
                }
            }
        }

        private SQLiteConnection OpenConnection() {
            SQLiteConnection connection = new SQLiteConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Columns are read by position 0 to 8, so the query text must select them in this order;
        /// only the audio path may be null.
        /// </summary>
        private static TranscriptionRecord ReadRecord(SQLiteDataReader reader) {
            TranscriptionRecord record = new TranscriptionRecord();
            record.Id = reader.GetInt64(0);
            record.StartedUtc = ParseTimestamp(reader.GetString(1));
            record.FinishedUtc = ParseTimestamp(reader.GetString(2));
            record.LanguageCode = reader.GetString(3);
            record.Transcript = reader.GetString(4);
            record.DurationMilliseconds = reader.GetInt64(5);
            record.FinalizationMilliseconds = reader.GetInt64(6);
            record.Result = reader.GetString(7);
            record.AudioPath = reader.IsDBNull(8) ? string.Empty : reader.GetString(8);
            return record;
        }

        /// <summary>
        /// A blank filter matches everything. Otherwise the trimmed term is matched
        /// case-insensitively in the current culture against the transcript or the language display
        /// name, so "eng" can match a record by its language name alone.
        /// </summary>
        private static bool MatchesFilter(TranscriptionRecord record, string filter) {
            if (string.IsNullOrWhiteSpace(filter)) {
                return true;
            }
            string term = filter.Trim();
            return (record.Transcript ?? string.Empty).IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
                || record.LanguageDisplayName.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Converts to UTC before formatting; a value of Unspecified kind is treated as local time
        /// and shifted.
        /// </summary>
        private static string FormatTimestamp(DateTime value) {
            return value.ToUniversalTime().ToString(Strings.StringTable.abA(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// RoundtripKind keeps the offset or UTC marker written in the text, and the result is then
        /// turned into UTC.
        /// </summary>
        private static DateTime ParseTimestamp(string value) {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
        }

        /// <summary>
        /// Runs once per database: a non-zero scalar means the replay is skipped. Otherwise each
        /// stored record goes through TryInsert, so only records passing its checks are counted,
        /// and a final statement runs after the loop.
        /// </summary>
        private void MigrateStatistics() {
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.aba();
                    command.ExecuteNonQuery();
                    command.CommandText = Strings.StringTable.abB();
                    if (Convert.ToInt32(command.ExecuteScalar()) != 0) {
                        return;
                    }
                    // Search and TryInsert each open a connection of their own while this one
                    // stays open.
                    foreach (TranscriptionRecord record in this.Search(null, null, null)) {
                        this.TryInsert(record.StartedUtc, record.Transcript, record.DurationMilliseconds, record.Result);
                    }
                    command.CommandText = Strings.StringTable.abb();
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns false without touching the database when a check fails. The text is trimmed and
        /// normalized to Unicode form C before both the pattern check and the counts.
        /// </summary>
        public bool TryInsert(DateTime startedUtc, string transcript, long durationMilliseconds, string result) {
            string text = (transcript ?? string.Empty).Trim().Normalize(System.Text.NormalizationForm.FormC);
            if (startedUtc == DateTime.MinValue || result != Strings.StringTable.Tx() || durationMilliseconds <= 0L || !Regex.IsMatch(text, Strings.StringTable.abC())) {
                return false;
            }
            // Counts text elements, not UTF-16 units: a letter with a combining accent or a
            // surrogate-pair emoji counts as one.
            int characters = new StringInfo(text).LengthInTextElements;
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.abc();
                    command.Parameters.AddWithValue(Strings.StringTable.aBY(), FormatTimestamp(startedUtc));
                    command.Parameters.AddWithValue(Strings.StringTable.abD(), characters);
                    // Milliseconds become fractional seconds, e.g. 2500 becomes 2.5.
                    command.Parameters.AddWithValue(Strings.StringTable.abd(), durationMilliseconds / 1000d);
                    // Stores the number of matches of a second pattern in the normalized text.
                    command.Parameters.AddWithValue(Strings.StringTable.abE(), Regex.Matches(text, Strings.StringTable.abe()).Count);
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Reads a single result row of totals by position: characters, seconds, count, and the
        /// match totals summed from TryInsert.
        /// </summary>
        public Whisper.TypingStatistics GetStatistics() {
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.abF();
                    using (SQLiteDataReader reader = command.ExecuteReader()) {
                        reader.Read();
                        Whisper.TypingStatistics statistics = new Whisper.TypingStatistics();
                        statistics.Characters = reader.GetInt64(0);
                        statistics.DictationSeconds = reader.GetDouble(1);
                        statistics.Count = reader.GetInt32(2);
                        statistics.Words = reader.GetInt64(3);
                        return statistics;
                    }
                }
            }
        }

        /// <summary>
        /// Runs a statement with the default country as a parameter before reading, then returns
        /// the country and the hourly wage, which is null when none is stored.
        /// </summary>
        public Whisper.WageEstimator GetCountryWage() {
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.abf();
                    command.Parameters.AddWithValue(Strings.StringTable.abG(), Whisper.CountryWageInfo.DefaultCountry());
                    command.ExecuteNonQuery();
                    command.CommandText = Strings.StringTable.abg();
                    using (SQLiteDataReader reader = command.ExecuteReader()) {
                        reader.Read();
                        Whisper.WageEstimator wage = new Whisper.WageEstimator();
                        wage.Country = reader.GetString(0);
                        wage.CustomHourlyWage = reader.IsDBNull(1) ? (decimal?)null : reader.GetDecimal(1);
                        return wage;
                    }
                }
            }
        }

        /// <summary>
        /// RegionInfo throws ArgumentException for an unknown name and turns a valid one, e.g. "us"
        /// or "en-US", into its two-letter code "US". The wage may be null, which stores a database
        /// null, or from 0 to 1,000,000 inclusive; anything else throws before a connection opens.
        /// </summary>
        public void SetCountryWage(string country, decimal? hourlyWage) {
            country = new RegionInfo(country).TwoLetterISORegionName;
            if (hourlyWage.HasValue) {
                if (hourlyWage.Value < 0m || hourlyWage.Value > 1000000m) {
                    throw new ArgumentOutOfRangeException(Strings.StringTable.abH());
                }
            }
            using (SQLiteConnection connection = this.OpenConnection()) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.CommandText = Strings.StringTable.abh();
                    command.Parameters.AddWithValue(Strings.StringTable.abG(), country);
                    command.Parameters.AddWithValue(Strings.StringTable.abI(), hourlyWage.HasValue ? (object)hourlyWage.Value : DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
