// Stand-in for SQL Server Compact (Windows only) over SQLite: the members the console calls, with the
// work handed to Mono.Data.Sqlite.
using System.Data.Common;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe {
    /// <summary>
    /// Runs its text on SQLite after rewriting the T-SQL that SQLite reads otherwise: @@IDENTITY,
    /// TOP(n), Host + Address (string concatenation) and the column Limit (a keyword in SQLite).
    /// Every execution reads the whole result at once, so readers may be left open.
    /// </summary>
    public sealed class SqlCeCommand : DbCommand {
        private static readonly Regex TopRegex = new Regex(@"^\s*SELECT\s+TOP\s*\(\s*(\d+)\s*\)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ConcatRegex = new Regex(@"\b((?:Servers\.)?Host)\s*\+\s*((?:Servers\.)?Address)\b", RegexOptions.IgnoreCase);
        private static readonly Regex LimitRegex = new Regex(@"(?<![@\w\[""])Limit\b(?![\]""])", RegexOptions.IgnoreCase);
        private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();
        private SqlCeTransaction _transaction;
        private string _translatedFrom;
        private string _translated;

        public SqlCeCommand() {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection) {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get { return CommandType.Text; } set { } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlCeConnection Connection { get; set; }
        public new SqlCeParameterCollection Parameters { get { return _parameters; } }

        protected override DbConnection DbConnection {
            get { return Connection; }
            set { Connection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }

        protected override DbTransaction DbTransaction {
            get { return _transaction; }
            set { _transaction = (SqlCeTransaction)value; }
        }

        public new SqlCeDataReader ExecuteReader() {
            return Execute();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
            return Execute();
        }

        public override int ExecuteNonQuery() {
            return Execute().RecordsAffected;
        }

        /// <summary>First column of the first row, or null when there is no row.</summary>
        public override object ExecuteScalar() {
            var reader = Execute();
            return reader.Read() ? reader.GetValue(0) : null;
        }

        public override void Cancel() {
        }

        public override void Prepare() {
        }

        protected override DbParameter CreateDbParameter() {
            return new SqlCeParameter();
        }

        private SqlCeDataReader Execute() {
            if (Connection == null) {
                throw new InvalidOperationException("The command has no connection.");
            }
            if (_translatedFrom != CommandText) {
                _translated = Translate(CommandText);
                _translatedFrom = CommandText;
            }
            // @@IDENTITY comes back as a decimal, as SQL Server Compact gives it.
            bool identity = CommandText.IndexOf("@@IDENTITY", StringComparison.OrdinalIgnoreCase) >= 0;
            return Connection.Execute(_translated, _parameters, _transaction, identity);
        }

        private static string Translate(string sql) {
            sql = LimitRegex.Replace(sql, "[Limit]");
            sql = ConcatRegex.Replace(sql, "$1 || $2");
            sql = Regex.Replace(sql, "@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
            return TopRegex.Replace(sql, "SELECT$2 LIMIT $1");
        }
    }
}
