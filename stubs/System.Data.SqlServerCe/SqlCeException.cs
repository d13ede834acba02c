// Stand-in for SQL Server Compact 4.0's SqlCeException, over SQLite (see the README).
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : DbException
    {
        /// <summary>SSCE_M_FILENOTFOUND: the database file does not exist.</summary>
        internal const int FileNotFound = 25046;

        /// <summary>SSCE_M_DATABASECORRUPTED: the file failed its integrity check.</summary>
        internal const int DatabaseCorrupted = 25017;

        /// <summary>SSCE_M_INVALIDSRCPASSWORD: the password is missing or wrong.</summary>
        internal const int InvalidPassword = 25140;

        public int NativeError { get; private set; }

        public SqlCeException(string message, int nativeError, Exception innerException = null)
            : base(message, innerException)
        {
            NativeError = nativeError;
        }
    }
}
