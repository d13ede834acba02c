/*
 * Extension helpers for ADO.NET commands that convert scalar results, stream rows lazily, and
 * build parameters. The two enumerators are iterators, so ExecuteReader runs only when enumeration
 * starts. Their finally blocks run both when the rows run out and when the caller stops early by
 * disposing the enumerator, as a foreach break does. The AddParameter overloads all funnel into
 * CreateParameter.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace JalreTor.Infrastructure.DataAccess
{
    public static class IDbCommandExtensions
    {
        public static TResult ExecuteScalar<TResult>(this IDbCommand command)
        {
            return command.ExecuteScalar().ConvertTo<TResult>();
        }

        /// <summary>
        /// Every item yielded is the same reader object, now positioned on the next row. Callers
        /// must read its values before moving on. The object must not be kept after enumeration,
        /// because the using block disposes it.
        /// </summary>
        public static IEnumerable<IDataRecord> Enumerate(this IDbCommand command)
        {
            using (IDataReader reader = command.ExecuteReader())
            {
                try
                {
                    while (reader.Read())
                        yield return reader;
                }
                finally
                {
                    // Runs before the using block disposes the reader, so an enumeration abandoned
                    // part-way cancels the command.
                    command.CancelCommand();
                }
            }
        }

        public static IEnumerable<object[]> EnumerateValues(this IDbCommand command)
        {
            using (IDataReader reader = command.ExecuteReader())
            {
                try
                {
                    while (reader.Read())
                    {
                        // A new array for each row, so a yielded array keeps its values after the
                        // next Read.
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        yield return values;
                    }
                }
                finally
                {
                    command.CancelCommand();
                }
            }
        }

        private static void CancelCommand(this IDbCommand command)
        {
            // Commands whose runtime type name matches this string skip Cancel and just return.
            if (command.GetType().Name == "SqlCeCommand")
                return;

            command.Cancel();
        }

        public static IDbDataParameter CreateParameter(this IDbCommand command, string name, object value, DbType? type, ParameterDirection direction = ParameterDirection.Input)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // Null is sent as DBNull.Value, which is how ADO.NET represents a database NULL.
            parameter.Value = value ?? DBNull.Value;
            parameter.Direction = direction;

            // With a null type, DbType is left at whatever the provider sets by default.
            if (type != null)
                parameter.DbType = type.Value;

            return parameter;
        }

        public static void AddParameter(this IDbCommand command, string name, object value, ParameterDirection direction = ParameterDirection.Input)
        {
            command.AddParameter(name, value, null, direction);
        }

        public static void AddParameter(this IDbCommand command, string name, object value, DbType? type, ParameterDirection direction = ParameterDirection.Input)
        {
            command.Parameters.Add(command.CreateParameter(name, value, type, direction));
        }
    }
}
