// Stand-in for SQL Server Compact (Windows only) over SQLite: the members the console calls, with the
// work handed to Mono.Data.Sqlite.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe {
    /// <summary>
    /// The whole result, read when the command ran, with values of the types SQL Server Compact
    /// gives: SQLite's Int64 becomes int (decimal for @@IDENTITY), Single becomes double, and the
    /// date text of an untyped column (MIN/MAX of a DATETIME column) becomes DateTime. Column names
    /// are matched ignoring case.
    /// </summary>
    public sealed class SqlCeDataReader : DbDataReader {
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
        private readonly string[] _names;
        private readonly Dictionary<string, int> _ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly List<object[]> _rows = new List<object[]>();
        private readonly int _recordsAffected;
        private int _row = -1;
        private bool _closed;

        internal SqlCeDataReader(SqliteDataReader reader, bool identity) {
            _names = new string[reader.FieldCount];
            for (int i = 0; i < _names.Length; i++) {
                _names[i] = reader.GetName(i);
                if (!_ordinals.ContainsKey(_names[i])) {
                    _ordinals.Add(_names[i], i);
                }
            }
            while (reader.Read()) {
                var row = new object[_names.Length];
                for (int i = 0; i < row.Length; i++) {
                    row[i] = ToCeValue(reader.GetValue(i), identity, reader.GetDataTypeName(i));
                }
                _rows.Add(row);
            }
            reader.Close();
            _recordsAffected = reader.RecordsAffected;
        }

        private static object ToCeValue(object value, bool identity, string declaredType) {
            DateTime date;
            if (value is long) {
                return identity ? (object)(decimal)(long)value : (int)(long)value;
            }
            if (value is float) {
                return (double)(float)value;
            }
            if (value is string && string.IsNullOrEmpty(declaredType) && DateTime.TryParseExact((string)value, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
                return date;
            }
            return value;
        }

        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return _names.Length; } }
        public override bool HasRows { get { return _rows.Count > 0; } }
        public override bool IsClosed { get { return _closed; } }
        public override int RecordsAffected { get { return _recordsAffected; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        /// <summary>
        /// Read and GetValue keep working after Close in this stub, whereas SQL Server Compact's
        /// reader throws InvalidOperationException once it is closed.
        /// </summary>
        public override bool Read() {
            if (_row < _rows.Count) {
                _row++;
            }
            return _row < _rows.Count;
        }

        public override bool NextResult() {
            return false;
        }

        public override void Close() {
            _closed = true;
        }

        public override object GetValue(int ordinal) {
            if (_row < 0 || _row >= _rows.Count) {
                throw new InvalidOperationException("No data exists for the row/column.");
            }
            return _rows[_row][ordinal];
        }

        public override int GetValues(object[] values) {
            int n = Math.Min(values.Length, _names.Length);
            for (int i = 0; i < n; i++) {
                values[i] = GetValue(i);
            }
            return n;
        }

        public override int GetOrdinal(string name) {
            int ordinal;
            if (!_ordinals.TryGetValue(name, out ordinal)) {
                throw new IndexOutOfRangeException(name);
            }
            return ordinal;
        }

        public override string GetName(int ordinal) { return _names[ordinal]; }
        public override bool IsDBNull(int ordinal) { return GetValue(ordinal) == DBNull.Value; }
        public override bool GetBoolean(int ordinal) { return (bool)GetValue(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return (DateTime)GetValue(ordinal); }
        public override decimal GetDecimal(int ordinal) { return (decimal)GetValue(ordinal); }
        public override double GetDouble(int ordinal) { return (double)GetValue(ordinal); }
        public override int GetInt32(int ordinal) { return (int)GetValue(ordinal); }
        public override string GetString(int ordinal) { return (string)GetValue(ordinal); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        /// <summary>
        /// This getter and the ones below throw NotSupportedException in this stub, whereas SQL
        /// Server Compact's reader returns the column's value, type name or type.
        /// </summary>
        public override byte GetByte(int ordinal) { throw new NotSupportedException(); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
        public override char GetChar(int ordinal) { throw new NotSupportedException(); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
        public override string GetDataTypeName(int ordinal) { throw new NotSupportedException(); }
        public override Type GetFieldType(int ordinal) { throw new NotSupportedException(); }
        public override float GetFloat(int ordinal) { throw new NotSupportedException(); }
        public override Guid GetGuid(int ordinal) { throw new NotSupportedException(); }
        public override short GetInt16(int ordinal) { throw new NotSupportedException(); }
        public override long GetInt64(int ordinal) { throw new NotSupportedException(); }
    }
}
