/*
 * Reads one column of the current record, by name or by zero-based index, and passes the raw value
 * through ConvertTo to get a T.
 */
using System.Data;

namespace JalreTor.Infrastructure.DataAccess
{
    public static class IDataRecordExtensions
    {
        public static T Get<T>(this IDataRecord dataRecord, string columnName)
        {
            return dataRecord[columnName].ConvertTo<T>();
        }

        public static T Get<T>(this IDataRecord dataRecord, int columnIndex)
        {
            return dataRecord[columnIndex].ConvertTo<T>();
        }
    }
}
