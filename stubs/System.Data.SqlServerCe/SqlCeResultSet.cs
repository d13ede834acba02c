// Stand-in for SQL Server Compact 4.0's SqlCeResultSet, SqlCeUpdatableRecord and
// ResultSetOptions, over SQLite (see the README): an updatable result set that inserts rows.
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    public enum ResultSetOptions
    {
        Updatable = 1
    }

    public class SqlCeResultSet : IDisposable
    {
        private static readonly Regex SelectFromTable = new Regex(@"^\s*select\s+(.+?)\s+from\s+(\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly SqlCeConnection _connection;
        private readonly SqlCeTransaction _transaction;
        private readonly string _table;
        private readonly string[] _columns;

        internal SqlCeResultSet(SqlCeCommand select)
        {
            // Only a plain "select <columns> from <table>" is accepted here, whereas SQL Server
            // Compact's ExecuteResultSet also serves other queries and TableDirect commands.
            Match match = SelectFromTable.Match(select.CommandText);
            if (!match.Success)
                throw new NotSupportedException("Only 'select <columns> from <table>' gives an updatable result set: " + select.CommandText);

            _connection = select.Connection;
            _transaction = select.Transaction;
            _table = match.Groups[2].Value;
            _columns = match.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();
        }

        public SqlCeUpdatableRecord CreateRecord()
        {
            return new SqlCeUpdatableRecord(_columns.Length);
        }

        /// <summary>
        /// Adds a row with the fields that were set, in the order of the select's columns; the
        /// others stay NULL.
        /// </summary>
        public void Insert(SqlCeUpdatableRecord record)
        {
            int[] ordinals = Enumerable.Range(0, _columns.Length).Where(record.IsSet).ToArray();
            string sql = string.Format("insert into {0} ({1}) values ({2})", _table,
                                       string.Join(", ", ordinals.Select(i => _columns[i])),
                                       string.Join(", ", ordinals.Select(i => "@p" + i)));

            using (var command = new SqlCeCommand(sql, _connection, _transaction))
            {
                foreach (int i in ordinals)
                {
                    AddParameter(command, "p" + i, record[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        private static void AddParameter(IDbCommand command, string name, object value)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Empty here; in SQL Server Compact, Dispose closes the result set's open reader.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SqlCeUpdatableRecord
    {
        private readonly object[] _values;
        private readonly bool[] _isSet;

        internal SqlCeUpdatableRecord(int fieldCount)
        {
            _values = new object[fieldCount];
            _isSet = new bool[fieldCount];
        }

        public object this[int ordinal]
        {
            get { return _values[ordinal]; }
            set
            {
                _values[ordinal] = value;
                _isSet[ordinal] = true;
            }
        }

        public void SetValue(int ordinal, object value)
        {
            this[ordinal] = value;
        }

        internal bool IsSet(int ordinal)
        {
            return _isSet[ordinal];
        }
    }
}
