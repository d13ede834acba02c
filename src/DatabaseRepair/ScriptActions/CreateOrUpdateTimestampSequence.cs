/*
 * Takes the maximum of each given timestamp column in the destination and stores the largest of
 * them as the Timestamp sequence. Each pair's Key is the table and its Value is the column.
 */
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// Sets the Timestamp sequence to the highest value of the given timestamp columns over their
  /// destination tables, 0 when all are empty.
  /// </summary>
  public class CreateOrUpdateTimestampSequence : IRepairScriptAction
  {
    private readonly KeyValuePair<string, string>[] _tableColumns;
    private readonly ILog _log;

    public CreateOrUpdateTimestampSequence(KeyValuePair<string, string>[] tableColumns, ILog log)
    {
      _tableColumns = tableColumns;
      _log = log;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      _log.Add("Setting sequence 'Timestamp' from the tables' timestamps");

      // Starting at 0 means negative timestamps can never lower the result below 0.
      var maxTimestamp = 0;
      foreach (var tableColumn in _tableColumns)
      {
        cancellationToken.ThrowIfCancellationRequested();
        var value = dstTransaction.ExecuteScalar<int?>(string.Format("select max([{1}]) from [{0}]", tableColumn.Key, tableColumn.Value));
        // A NULL max from an empty table compares false with the lifted operator and is skipped.
        // Maxima of 12, NULL and 40 give 40.
        if (value > maxTimestamp)
          maxTimestamp = value.Value;
      }

      SequenceHelper.CreateOrUpdateSequence(dstTransaction, "Timestamp", maxTimestamp, _log);
    }
  }
}
