/*
 * Builds throwaway databases for the repair and import cases: FromTemplate copies a template into
 * a new temp folder and writes the asked version into DatabaseVersion. Insert and Sequences add
 * rows from anonymous objects, and Rows turns query results into strings. Each call opens its own
 * connection, and each uses the Password property unless a password is given.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using JalreTor.Infrastructure.DataAccess;

namespace JalreTor.Tests
{
    /// <summary>
    /// A database made from the program's template for a version, in a folder of its own.
    /// </summary>
    internal sealed class TestDatabase
    {
        public string Path { get; private set; }

        public string Directory
        {
            get { return System.IO.Path.GetDirectoryName(Path); }
        }

        public string Password { get; set; }

        private TestDatabase(string path)
        {
            Path = path;
        }

        public static TestDatabase FromTemplate(int version)
        {
            // A new GUID folder for each database, so cases never share files and the Temp folder
            // under it belongs to that database alone.
            string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "JalreTor.Tests", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(directory);
            var database = new TestDatabase(System.IO.Path.Combine(directory, "CyveTor.sdf"));
            // Only two templates exist: 16 or 19 copies the version-19 template, 22 copies the
            // version-22 one, and the DatabaseVersion row then holds the asked number.
            File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "DatabaseTemplates", string.Format("CyveTor{0}.sdf", version < 20 ? 19 : 22)), database.Path);
            database.Insert("DatabaseVersion", new { DatabaseVersionId = version });
            return database;
        }

        public string ConnectionString(string password = null)
        {
            var builder = new SqlCeConnectionStringBuilder { DataSource = Path };
            // A password given here wins over the Password property; with neither, the connection
            // string has no password.
            if ((password ?? Password) != null)
                builder.Password = password ?? Password;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Inserts one row whose columns and values are the properties of row.
        /// </summary>
        public void Insert(string table, object row)
        {
            // Each property name becomes both a bracketed column name and a parameter name, so a
            // row like new { GroupId = 1 } gives "insert into [Group] ([GroupId]) values
            // (@GroupId)".
            var values = row.GetType().GetProperties().Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(row))).ToArray();
            string sql = string.Format("insert into [{0}] ({1}) values ({2})", table,
                                       string.Join(", ", values.Select(v => "[" + v.Key + "]")),
                                       string.Join(", ", values.Select(v => "@" + v.Key)));
            using (var connection = new SqlCeConnection(ConnectionString()))
                connection.ExecuteNonQuery(sql, values);
        }

        public void Sequences(params object[] nameValuePairs)
        {
            // Pairs are read two at a time; an odd count throws IndexOutOfRangeException on the
            // last name.
            for (int i = 0; i < nameValuePairs.Length; i += 2)
                Insert("Sequence", new { Name = nameValuePairs[i], CurrentValue = nameValuePairs[i + 1] });
        }

        /// <summary>
        /// Each row's values joined with '|', a NULL as an empty string.
        /// </summary>
        public string[] Rows(string sql)
        {
            using (var connection = new SqlCeConnection(ConnectionString()))
                return connection.EnumerateValues(sql).Select(r => string.Join("|", r.Select(v => v is DBNull ? "" : Convert.ToString(v)))).ToArray();
        }
    }
}
