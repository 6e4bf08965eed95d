// Stand-in for SQL Server Compact (Windows only) over SQLite: the members the console calls, with the
// work handed to Mono.Data.Sqlite. The database file is a SQLite file.
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe {
    /// <summary>
    /// One SQLite connection, shared by every thread that uses this object: each statement runs under
    /// a lock. SQL Server Compact lets several transactions be open on one connection and runs a
    /// command without a transaction on its own; here the SQLite transaction is begun only when a
    /// command enlisted in a transaction runs, and other threads' commands wait until it ends.
    /// Only Data Source and Default Lock Timeout (milliseconds) are used from the connection string.
    /// </summary>
    public sealed class SqlCeConnection : DbConnection {
        private readonly object _sync = new object();
        private SqliteConnection _db;
        private string _connectionString;
        private string _dataSource = string.Empty;
        private int _lockTimeout = 2000;
        private SqlCeTransaction _active;
        private Thread _activeThread;

        public SqlCeConnection(string connectionString) {
            ConnectionString = connectionString;
        }

        public override string ConnectionString {
            get { return _connectionString; }
            set {
                var builder = new DbConnectionStringBuilder { ConnectionString = value };
                object v;
                _dataSource = builder.TryGetValue("Data Source", out v) ? (string)v : string.Empty;
                _lockTimeout = builder.TryGetValue("Default Lock Timeout", out v) ? int.Parse((string)v, CultureInfo.InvariantCulture) : 2000;
                _connectionString = value;
            }
        }

        public override string Database { get { return string.Empty; } }
        public override string DataSource { get { return _dataSource; } }
        public override string ServerVersion { get { return _db == null ? null : _db.ServerVersion; } }
        public override ConnectionState State { get { return _db == null ? ConnectionState.Closed : ConnectionState.Open; } }

        /// <summary>A missing file is an error; it is never created.</summary>
        public override void Open() {
            string path = Path.DirectorySeparatorChar == '/' ? _dataSource.Replace('\\', '/') : _dataSource;
            if (!File.Exists(path)) {
                throw new FileNotFoundException("The database file cannot be found. Check the path to the database.", path);
            }
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, FailIfMissing = true }.ToString());
            db.Open();
            using (var pragma = new SqliteCommand("PRAGMA busy_timeout=" + _lockTimeout, db)) {
                pragma.ExecuteNonQuery();
            }
            lock (_sync) {
                _db = db;
            }
        }

        public override void Close() {
            lock (_sync) {
                if (_db != null) {
                    _db.Dispose();
                    _db = null;
                }
                _active = null;
                _activeThread = null;
                Monitor.PulseAll(_sync);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                Close();
            }
            base.Dispose(disposing);
        }

        public new SqlCeTransaction BeginTransaction() {
            if (_db == null) {
                throw new InvalidOperationException("BeginTransaction requires an open connection.");
            }
            return new SqlCeTransaction(this);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) {
            return BeginTransaction();
        }

        protected override DbCommand CreateDbCommand() {
            return new SqlCeCommand { Connection = this };
        }

        public override void ChangeDatabase(string databaseName) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs one statement and reads its whole result, so no SQLite statement stays open. While a
        /// transaction of another thread holds the SQLite transaction, waits for it as SQL Server
        /// Compact waits for a lock, at most the lock timeout each time.
        /// </summary>
        internal SqlCeDataReader Execute(string sql, SqlCeParameterCollection parameters, SqlCeTransaction transaction, bool identity) {
            lock (_sync) {
                while (_active != null && _active != transaction && _activeThread != Thread.CurrentThread) {
                    if (!Monitor.Wait(_sync, _lockTimeout)) {
                        throw new InvalidOperationException("SQL Server Compact timed out waiting for a lock.");
                    }
                }
                if (_db == null) {
                    throw new InvalidOperationException("The command requires an open connection.");
                }
                if (transaction != null && _active == null && !transaction.Completed) {
                    Run("BEGIN IMMEDIATE");
                    _active = transaction;
                    _activeThread = Thread.CurrentThread;
                }
                using (var command = new SqliteCommand(sql, _db)) {
                    command.CommandTimeout = Math.Max(1, _lockTimeout / 1000);
                    foreach (SqlCeParameter p in parameters) {
                        command.Parameters.Add(new SqliteParameter(p.ParameterName, p.SqliteValue));
                    }
                    using (var reader = command.ExecuteReader()) {
                        return new SqlCeDataReader(reader, identity);
                    }
                }
            }
        }

        /// <summary>Ends the SQLite transaction if this transaction holds it.</summary>
        internal void End(SqlCeTransaction transaction, bool commit) {
            lock (_sync) {
                if (_active != transaction) {
                    return;
                }
                if (commit) {
                    // A failed COMMIT leaves the transaction open, so the caller's Rollback ends it.
                    Run("COMMIT");
                } else {
                    try {
                        Run("ROLLBACK");
                    } catch (SqliteException) {
                        // SQLite has already rolled back after the error that led here.
                    }
                }
                _active = null;
                _activeThread = null;
                Monitor.PulseAll(_sync);
            }
        }

        private void Run(string sql) {
            using (var command = new SqliteCommand(sql, _db)) {
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Holds the SQLite transaction only from the first enlisted command on. Commit or Rollback of a
    /// transaction that never ran a command, or that has already ended, does nothing.
    /// </summary>
    public sealed class SqlCeTransaction : DbTransaction {
        private SqlCeConnection _connection;

        internal SqlCeTransaction(SqlCeConnection connection) {
            _connection = connection;
        }

        internal bool Completed { get { return _connection == null; } }
        protected override DbConnection DbConnection { get { return _connection; } }
        public override IsolationLevel IsolationLevel { get { return IsolationLevel.ReadCommitted; } }

        public override void Commit() {
            End(true);
        }

        public override void Rollback() {
            End(false);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                End(false);
            }
            base.Dispose(disposing);
        }

        private void End(bool commit) {
            if (_connection != null) {
                _connection.End(this, commit);
                _connection = null;
            }
        }
    }
}
