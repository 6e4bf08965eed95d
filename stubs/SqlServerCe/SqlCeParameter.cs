// Stand-in for SQL Server Compact (Windows only) over SQLite: the members the console calls, with the
// work handed to Mono.Data.Sqlite.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace System.Data.SqlServerCe {
    public sealed class SqlCeParameter : DbParameter {
        public SqlCeParameter() {
            DbType = DbType.String;
            Direction = ParameterDirection.Input;
            SourceVersion = DataRowVersion.Current;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType() {
            DbType = DbType.String;
        }

        /// <summary>
        /// The value as SQLite stores it: a DateTime as fixed-width text, which sorts and compares in
        /// time order (SqlCeDataReader reads it back), and an enum as its name unless the parameter is
        /// an int. Size is not checked.
        /// </summary>
        internal object SqliteValue {
            get {
                if (Value == null) {
                    return DBNull.Value;
                }
                if (Value is DateTime) {
                    return ((DateTime)Value).ToString(SqlCeDataReader.DateTimeFormat, CultureInfo.InvariantCulture);
                }
                if (Value is Enum) {
                    return DbType == DbType.Int32 ? (object)Convert.ToInt32(Value, CultureInfo.InvariantCulture) : Value.ToString();
                }
                return Value;
            }
        }
    }

    public sealed class SqlCeParameterCollection : DbParameterCollection {
        private readonly List<SqlCeParameter> _items = new List<SqlCeParameter>();

        public SqlCeParameter Add(string parameterName, SqlDbType type) {
            return Add(parameterName, type, 0);
        }

        public SqlCeParameter Add(string parameterName, SqlDbType type, int size) {
            var p = new SqlCeParameter { ParameterName = parameterName, Size = size };
            // Only Int, DateTime, Float and Bit get a matching DbType; any other SqlDbType, such
            // as BigInt or Money, becomes String in this stub, whereas SQL Server Compact keeps
            // the named type. Here DbType only changes how an enum value is sent (see
            // SqliteValue); every other value goes to SQLite as it is.
            p.DbType = type == SqlDbType.Int ? DbType.Int32 : type == SqlDbType.DateTime ? DbType.DateTime : type == SqlDbType.Float ? DbType.Double : type == SqlDbType.Bit ? DbType.Boolean : DbType.String;
            _items.Add(p);
            return p;
        }

        public new SqlCeParameter this[string parameterName] {
            get { return (SqlCeParameter)GetParameter(parameterName); }
        }

        public override int Count { get { return _items.Count; } }
        public override object SyncRoot { get { return ((ICollection)_items).SyncRoot; } }

        public override int Add(object value) {
            _items.Add((SqlCeParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values) {
            foreach (object value in values) {
                Add(value);
            }
        }

        public override void Clear() {
            _items.Clear();
        }

        public override bool Contains(object value) {
            return IndexOf(value) >= 0;
        }

        public override bool Contains(string value) {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index) {
            ((ICollection)_items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator() {
            return _items.GetEnumerator();
        }

        public override int IndexOf(object value) {
            return _items.IndexOf(value as SqlCeParameter);
        }

        public override int IndexOf(string parameterName) {
            return _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) {
            _items.Insert(index, (SqlCeParameter)value);
        }

        public override void Remove(object value) {
            _items.Remove((SqlCeParameter)value);
        }

        public override void RemoveAt(int index) {
            _items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName) {
            _items.RemoveAt(IndexOf(parameterName));
        }

        protected override DbParameter GetParameter(int index) {
            return _items[index];
        }

        protected override DbParameter GetParameter(string parameterName) {
            int index = IndexOf(parameterName);
            if (index < 0) {
                throw new IndexOutOfRangeException("The parameter " + parameterName + " is not in this collection.");
            }
            return _items[index];
        }

        protected override void SetParameter(int index, DbParameter value) {
            _items[index] = (SqlCeParameter)value;
        }

        protected override void SetParameter(string parameterName, DbParameter value) {
            _items[IndexOf(parameterName)] = (SqlCeParameter)value;
        }
    }
}
