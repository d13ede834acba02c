// Stand-in for SQL Server Compact 4.0's SqlCeCommand, over SQLite (see the README).
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeCommand : DbCommand
    {
        /// <summary>
        /// SQL Server Compact's table hint; SQLite locks the whole file for a write transaction,
        /// so the hint is dropped.
        /// </summary>
        private static readonly Regex UpdLockHint = new Regex(@"\bwith\s*\(\s*updlock\s*\)", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _inner = new SqliteCommand();
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        public SqlCeCommand(string commandText, SqlCeConnection connection, SqlCeTransaction transaction)
        {
            CommandText = commandText;
            _connection = connection;
            _transaction = transaction;
        }

        public override string CommandText
        {
            get { return _inner.CommandText; }
            set { _inner.CommandText = UpdLockHint.Replace(value ?? string.Empty, string.Empty); }
        }

        public override int CommandTimeout
        {
            get { return _inner.CommandTimeout; }
            set { _inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return _inner.CommandType; }
            set { _inner.CommandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return _inner.DesignTimeVisible; }
            set { _inner.DesignTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return _inner.UpdatedRowSource; }
            set { _inner.UpdatedRowSource = value; }
        }

        /// <summary>
        /// Connection and Transaction are read-only here. SqlCeCommand lets both be set, though
        /// they can still be set through the base DbCommand properties.
        /// </summary>
        public new SqlCeConnection Connection
        {
            get { return _connection; }
        }

        public new SqlCeTransaction Transaction
        {
            get { return _transaction; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _inner.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set { _transaction = (SqlCeTransaction)value; }
        }

        public override void Cancel()
        {
            _inner.Cancel();
        }

        protected override DbParameter CreateDbParameter()
        {
            return _inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Bind().ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            return Bind().ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return Bind().ExecuteScalar();
        }

        public override void Prepare()
        {
            Bind().Prepare();
        }

        /// <summary>
        /// Only 'select &lt;columns&gt; from &lt;table&gt;' is supported; its result set inserts rows.
        /// </summary>
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            // The options argument is ignored here. SqlCeCommand uses it to decide whether the
            // result set is updatable, scrollable or sensitive.
            return new SqlCeResultSet(this);
        }

        /// <summary>
        /// The connection is opened after the command may have been made, so the SQLite connection
        /// and transaction are taken at execution.
        /// </summary>
        private SqliteCommand Bind()
        {
            _inner.Connection = _connection.Inner;
            _inner.Transaction = _transaction == null ? null : _transaction.Inner;
            return _inner;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
