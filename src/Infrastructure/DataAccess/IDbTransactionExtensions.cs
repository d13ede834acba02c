/*
 * Runs SQL inside a caller's transaction by creating commands on the transaction's connection and
 * attaching the transaction to each one. ExecuteScript splits a script into segments at lines
 * reading GO and executes them in order. For example, the lines CREATE TABLE T (A int), GO and
 * INSERT INTO T VALUES (1) run as two commands.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace JalreTor.Infrastructure.DataAccess
{
    public static class IDbTransactionExtensions
    {
        public static TResult ExecuteScalar<TResult>(this IDbTransaction transaction, string sql, params KeyValuePair<string, object>[] parameters)
        {
            using (IDbCommand command = transaction.CreateCommand(sql, parameters))
                return command.ExecuteScalar<TResult>();
        }

        public static int ExecuteNonQuery(this IDbTransaction transaction, string sql, params KeyValuePair<string, object>[] parameters)
        {
            using (IDbCommand command = transaction.CreateCommand(sql, parameters))
                return command.ExecuteNonQuery();
        }

        public static IEnumerable<IDataRecord> Enumerate(this IDbTransaction transaction, string sql, params KeyValuePair<string, object>[] parameters)
        {
            return transaction.CreateCommand(sql, parameters).Enumerate();
        }

        public static IEnumerable<object[]> EnumerateValues(this IDbTransaction transaction, string sql, params KeyValuePair<string, object>[] parameters)
        {
            return transaction.CreateCommand(sql, parameters).EnumerateValues();
        }

        public static IDbCommand CreateCommand(this IDbTransaction transaction, string sql, params KeyValuePair<string, object>[] parameters)
        {
            // Building the command through the connection extension gives it the same timeout and
            // parameter handling. Nothing here opens the connection, so the transaction's
            // connection must already be open.
            IDbCommand command = transaction.Connection.CreateCommand(sql, parameters);
            command.Transaction = transaction;
            return command;
        }

        public static void ExecuteScript(this IDbTransaction transaction, string script, bool ignoreErrors = false)
        {
            // Segments run in order; with ignoreErrors, any exception from a segment is swallowed
            // and the next segment still runs.
            foreach (string sql in GetScriptSegments(script))
            {
                try
                {
                    transaction.ExecuteNonQuery(sql);
                }
                catch
                {
                    if (!ignoreErrors) throw;
                }
            }
        }

        private static IEnumerable<string> GetScriptSegments(string script)
        {
            StringBuilder sb = new StringBuilder();
            string[] lines = script.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // A line holding only GO, in any case and with surrounding spaces, ends a segment,
                // while a line with GO plus other text stays in the SQL. Consecutive GO lines
                // yield nothing between them because blank segments are skipped.
                if (string.Compare(line.Trim(), "go", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    string sql = sb.ToString().Trim();
                    if (sql != string.Empty)
                        yield return sql;
                    sb.Length = 0;
                }
                else
                {
                    sb.AppendLine(line);
                }
            }

            // Text after the last GO, or a script with no GO at all, still forms a final segment.
            string lastSql = sb.ToString().Trim();
            if (lastSql != string.Empty)
                yield return lastSql;
        }
    }
}
