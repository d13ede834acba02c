// Stand-in for SQL Server Compact 4.0's SqlCeConnectionStringBuilder, over SQLite (see the README).
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder()
        {
        }

        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get { return Get("Data Source"); }
            set { this["Data Source"] = value; }
        }

        public int MaxDatabaseSize
        {
            get { return Convert.ToInt32(Get("Max Database Size") ?? "256"); }
            set { this["Max Database Size"] = value; }
        }

        public string Password
        {
            get { return Get("Password"); }
            set { this["Password"] = value; }
        }

        private string Get(string keyword)
        {
            object value;
            return TryGetValue(keyword, out value) ? Convert.ToString(value) : null;
        }

        /// <summary>
        /// The SQLite connection string for the same file and password. A file is opened as it
        /// is, never created, unless create is set; pooling is off, so Close releases the file.
        /// </summary>
        internal string ToSqlite(bool create)
        {
            var builder = new SqliteConnectionStringBuilder
                          {
                              DataSource = DataSource,
                              Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
                              Pooling = false
                          };
            if (!string.IsNullOrEmpty(Password))
                builder.Password = Password;
            return builder.ConnectionString;
        }
    }
}
