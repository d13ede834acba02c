/*
 * Extension methods that run SQL on an IDbConnection without the caller managing its open state.
 * The executing methods open a closed connection for their work and close it afterwards, but leave
 * an already open connection open. Scalar, non-query, batched, transactional and script calls all
 * go through ExecuteWithOpenConnection, while Enumerate keeps the connection open only while its
 * rows are read. Each command built here gets a 180-second timeout through SetCommandTimeout,
 * which remembers command types whose timeout setter threw ArgumentException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace JalreTor.Infrastructure.DataAccess
{
    public static class IDbConnectionExtensions
    {
        public static TResult ExecuteWithOpenConnection<TResult>(this IDbConnection connection, Func<TResult> action)
        {
            // The closure captures the result, so the value-returning form reuses the open and
            // close handling of the Action overload.
            TResult result = default(TResult);
            connection.ExecuteWithOpenConnection(() => { result = action(); });

            return result;
        }

        public static void ExecuteWithOpenConnection(this IDbConnection connection, Action action)
        {
            // Records whether this call opened the connection. Nested calls, such as an
            // ExecuteScalar inside ExecuteTransaction, then find it open and leave the closing to
            // the outermost call.
            bool wasClosed = false;

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
                wasClosed = true;
            }

            try
            {
                action();
            }
            finally
            {
                // Runs even when the action throws, so the caller gets back the connection state
                // it had.
                if (wasClosed)
                    connection.Close();
            }
        }

        public static void ExecuteTransaction(this IDbConnection connection, Action<IDbTransaction> action)
        {
            connection.ExecuteWithOpenConnection(() =>
            {
                // If the action throws, Commit is skipped, the transaction is disposed uncommitted
                // and the exception propagates.
                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    action(transaction);
                    transaction.Commit();
                }
            });
        }

        public static T ExecuteTransaction<T>(this IDbConnection connection, Func<IDbTransaction, T> action)
        {
            T result = default(T);

            connection.ExecuteTransaction(t => { result = action(t); });

            return result;
        }

        /// <summary>
        /// Holds command types whose CommandTimeout setter threw ArgumentException; only the keys
        /// matter, and as a static field it is shared by all connections and threads.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, bool> _commandTypesWithoutTimeoutSupport = new ConcurrentDictionary<Type, bool>();

        // Connection can be closed, it will be re-opened
        public static TResult ExecuteScalar<TResult>(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            return connection.ExecuteWithOpenConnection(() =>
            {
                // The using block ends inside the lambda, so the command is disposed before the
                // connection is closed.
                using (IDbCommand command = connection.CreateCommand(sql, parameters))
                    return command.ExecuteScalar<TResult>();
            });
        }

        public static int ExecuteNonQuery(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            return connection.ExecuteWithOpenConnection(() =>
            {
                using (IDbCommand command = connection.CreateCommand(sql, parameters))
                    return command.ExecuteNonQuery();
            });
        }

        public static int ExecuteNonQuery(this IDbConnection connection, IEnumerable<string> queries, int maxBatchSize)
        {
            // Joins each group from Batch with newlines into one command text and returns the sum
            // of the counts those commands report; each group opens and closes the connection
            // separately if it starts closed.
            return queries.Batch(maxBatchSize).Sum(batchQueries => connection.ExecuteNonQuery(string.Join(Environment.NewLine, batchQueries)));
        }

        // Connection can be closed, it will be re-opened
        public static IEnumerable<IDataRecord> Enumerate(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            // As an iterator, this runs nothing until the first MoveNext. The connection is opened
            // then and closed by the finally when the rows run out or the enumerator is disposed,
            // as foreach does on an early exit.
            bool wasClosed = false;

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
                wasClosed = true;
            }

            try
            {
                foreach (IDataRecord record in connection.CreateCommand(sql, parameters).Enumerate())
                    yield return record;
            }
            finally
            {
                if (wasClosed)
                    connection.Close();
            }
        }

        public static IEnumerable<object[]> EnumerateValues(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            return connection.EnumerateValues(sql, CancellationToken.None, parameters);
        }

        public static IEnumerable<object[]> EnumerateValues(this IDbConnection connection, string sql, CancellationToken cancellationToken, params KeyValuePair<string, object>[] parameters)
        {
            foreach (var record in connection.Enumerate(sql, parameters))
            {
                // Checked once per row, after the row is read, so a cancel throws
                // OperationCanceledException before that row is returned, and disposing the
                // enumerator closes the connection.
                cancellationToken.ThrowIfCancellationRequested();

                // A fresh array per row lets callers keep earlier rows while enumeration moves on.
                object[] values = new object[record.FieldCount];
                record.GetValues(values);
                yield return values;
            }
        }

        public static IDbCommand CreateCommand(this IDbConnection connection, string sql,
            params KeyValuePair<string, object>[] parameters)
        {
            IDbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // Each command built here asks for a 180-second timeout, which is skipped for command
            // types known to reject it.
            command.SetCommandTimeout(180);

            // A null parameters array passed explicitly just gives a command without parameters.
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.AddParameter(parameter.Key, parameter.Value);
                }
            }

            return command;
        }

        public static IDbCommand CreateCommand(this IDbConnection connection, string sql,
            params Tuple<string, object, DbType?>[] parameters)
        {
            IDbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.SetCommandTimeout(180);

            if (parameters != null)
            {
                foreach (Tuple<string, object, DbType?> parameter in parameters)
                {
                    // Unlike the other overload, this one passes an optional DbType with each
                    // parameter.
                    command.AddParameter(parameter.Item1, parameter.Item2, parameter.Item3);
                }
            }

            return command;
        }

        public static void ExecuteScript(this IDbConnection connection, string script, bool ignoreErrors = false)
        {
            connection.ExecuteWithOpenConnection(() =>
            {
                // The whole script runs in one transaction. With ignoreErrors, failing segments
                // are skipped and the rest is still committed; otherwise the first failure
                // propagates and Commit is skipped.
                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    transaction.ExecuteScript(script, ignoreErrors);
                    transaction.Commit();
                }
            });
        }

        public static void SetCommandTimeout(this IDbCommand command, int timeoutInSeconds)
        {
            // Negative values are rejected before the cache lookup, so they throw even for cached
            // command types.
            if (timeoutInSeconds < 0)
                throw new ArgumentException("Command timeout cannot be less than 0.", "timeoutInSeconds");

            // Types recorded in the cache skip the setter, so the same exception is not raised
            // again for every command.
            if (_commandTypesWithoutTimeoutSupport.ContainsKey(command.GetType()))
                return;

            try { command.CommandTimeout = timeoutInSeconds; }
            catch (ArgumentException)
            {
                // Only an ArgumentException marks the type; the command keeps its existing
                // timeout, and other exceptions propagate.
                _commandTypesWithoutTimeoutSupport.GetOrAdd(command.GetType(), t => true);
            }
        }
    }
}
