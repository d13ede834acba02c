using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  public static class TableCopyHelper
  {
    /// <summary>
    /// Copies the rows of [tableName] from the source into the same table of the destination.
    /// copyRow sees each row's values by column name, may change them, and returns false to leave
    /// the row out. Returns the number of rows copied.
    /// </summary>
    public static int CopyRows(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, string tableName, string orderByColumn, CancellationToken cancellationToken, Func<Dictionary<string, object>, bool> copyRow = null)
    {
      var sql = string.Format("select * from [{0}]", tableName) + (orderByColumn == null ? "" : string.Format(" order by [{0}]", orderByColumn));
      var count = 0;
      string[] columns = null;
      SqlCeResultSet resultSet = null;

      using (var command = new SqlCeCommand(null, dstTransaction.Connection, dstTransaction))
      {
        try
        {
          foreach (IDataRecord record in srcConnection.Enumerate(sql))
          {
            cancellationToken.ThrowIfCancellationRequested();

            // The destination's result set takes the source's columns, in their order.
            if (resultSet == null)
            {
              columns = Enumerable.Range(0, record.FieldCount).Select(record.GetName).ToArray();
              command.CommandText = string.Format("select {0} from [{1}]", string.Join(", ", columns.Select(c => "[" + c + "]")), tableName);
              resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);
            }

            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < columns.Length; i++)
              row[columns[i]] = record[i];

            if (copyRow != null && !copyRow(row))
              continue;

            // Null values are left unset, so they stay NULL.
            var dstRecord = resultSet.CreateRecord();
            for (var i = 0; i < columns.Length; i++)
              if (!row[columns[i]].IsNull())
                dstRecord[i] = row[columns[i]];

            resultSet.Insert(dstRecord);
            count++;
          }
        }
        finally
        {
          if (resultSet != null)
            resultSet.Dispose();
        }
      }

      return count;
    }

    /// <summary>
    /// Copies [tableName] in id order. Within one timeline, an entity that conflicts with one
    /// already copied (same key or same display name, case ignored) is left out, and a rule
    /// pointing it at that entity goes into fixRules.
    /// </summary>
    public static void CopyUXEntities(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, string tableName, bool hasDisplayName, List<UXEntityKeyFixRule> fixRules, ILog log, CancellationToken cancellationToken)
    {
      log.Add("Copying table {0}", tableName);

      var copiedEntities = new Dictionary<int, List<UXEntityIdentifier>>();
      var count = CopyRows(srcConnection, dstTransaction, tableName, tableName + "Id", cancellationToken, row =>
      {
        var entity = new UXEntityIdentifier(row[tableName + "Id"].AsInt32(), row["Key"] as string, hasDisplayName ? row["DisplayName"] as string : null);
        var timelineId = row["TimelineId"].AsInt32();

        List<UXEntityIdentifier> timelineEntities;
        if (!copiedEntities.TryGetValue(timelineId, out timelineEntities))
          copiedEntities.Add(timelineId, timelineEntities = new List<UXEntityIdentifier>());

        var matchingEntity = timelineEntities.FirstOrDefault(e => e.IsConflicting(entity));
        if (matchingEntity != null)
        {
          fixRules.Add(new UXEntityKeyFixRule(entity.EntityId, matchingEntity));
          log.Add("{0} {1} ('{2}') conflicts with {0} {3} ('{4}') and is merged into it", tableName, entity.EntityId, entity.Key, matchingEntity.EntityId, matchingEntity.Key);
          return false;
        }

        timelineEntities.Add(entity);
        return true;
      });

      log.Add("Copied {0} rows", count);
    }
  }
}
