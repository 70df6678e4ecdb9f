// Stand-in for System.Data.SQLite: the connection, command, parameters, reader and exception that
// TranscriptionStore.cs uses, each handing on to Mono.Data.Sqlite (Mono's GAC).
namespace System.Data.SQLite {
    using Mono.Data.Sqlite;

    public sealed class SQLiteConnection : IDisposable {
        private readonly SqliteConnection inner;

        public SQLiteConnection(string connectionString) {
            inner = new SqliteConnection(connectionString);
        }

        public void Open() {
            SQLiteException.Run(() => { inner.Open(); return 0; });
        }

        public SQLiteCommand CreateCommand() {
            return new SQLiteCommand(inner.CreateCommand());
        }

        public void Dispose() {
            inner.Dispose();
        }
    }

    public sealed class SQLiteCommand : IDisposable {
        private readonly SqliteCommand inner;

        internal SQLiteCommand(SqliteCommand inner) {
            this.inner = inner;
        }

        public string CommandText {
            get { return inner.CommandText; }
            set { inner.CommandText = value; }
        }

        /// <summary>
        /// Each read of Parameters wraps the same Mono collection anew, and the wrapper offers only
        /// AddWithValue, unlike the library's full parameter collection.
        /// </summary>
        public SQLiteParameterCollection Parameters {
            get { return new SQLiteParameterCollection(inner.Parameters); }
        }

        public int ExecuteNonQuery() {
            return SQLiteException.Run(inner.ExecuteNonQuery);
        }

        public object ExecuteScalar() {
            return SQLiteException.Run(inner.ExecuteScalar);
        }

        public SQLiteDataReader ExecuteReader() {
            return new SQLiteDataReader(SQLiteException.Run(inner.ExecuteReader));
        }

        public void Dispose() {
            inner.Dispose();
        }
    }

    public sealed class SQLiteParameterCollection {
        private readonly SqliteParameterCollection inner;

        internal SQLiteParameterCollection(SqliteParameterCollection inner) {
            this.inner = inner;
        }

        public void AddWithValue(string parameterName, object value) {
            inner.AddWithValue(parameterName, value);
        }
    }

    public sealed class SQLiteDataReader : IDisposable {
        private readonly SqliteDataReader inner;

        internal SQLiteDataReader(SqliteDataReader inner) {
            this.inner = inner;
        }

        public bool Read() {
            return SQLiteException.Run(inner.Read);
        }

        public bool IsDBNull(int i) {
            return inner.IsDBNull(i);
        }

        public string GetString(int i) {
            return inner.GetString(i);
        }

        public int GetInt32(int i) {
            return inner.GetInt32(i);
        }

        public long GetInt64(int i) {
            return inner.GetInt64(i);
        }

        public double GetDouble(int i) {
            return inner.GetDouble(i);
        }

        public decimal GetDecimal(int i) {
            return inner.GetDecimal(i);
        }

        public void Dispose() {
            inner.Dispose();
        }
    }

    /// <summary>
    /// Unlike System.Data.SQLite's SQLiteException, this one has no ResultCode and no public
    /// constructor. It keeps Mono's message and holds the Mono exception as InnerException.
    /// </summary>
    public sealed class SQLiteException : Exception {
        private SQLiteException(SqliteException inner)
            : base(inner.Message, inner) {
        }

        internal static T Run<T>(Func<T> action) {
            try {
                return action();
            } catch (SqliteException e) {
                throw new SQLiteException(e);
            }
        }
    }
}
