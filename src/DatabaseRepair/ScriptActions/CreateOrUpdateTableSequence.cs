/*
 * Reads the largest id already in a destination table and stores it as the sequence named after
 * that table.
 */
using System.Data.SqlServerCe;
using System.Threading;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// Sets a table's sequence to the highest id in the destination table, 0 when it is empty.
  /// </summary>
  public class CreateOrUpdateTableSequence : IRepairScriptAction
  {
    private readonly string _tableName;
    private readonly ILog _log;

    public CreateOrUpdateTableSequence(string tableName, ILog log)
    {
      _tableName = tableName;
      _log = log;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      _log.Add("Setting sequence '{0}' from the table's ids", _tableName);

      // The id column is the table name plus Id, so Activity gives ActivityId. Max over an empty
      // table is NULL, hence 0. This reads the destination, so it must run after the table's rows
      // are copied.
      var maxId = dstTransaction.ExecuteScalar<int?>(string.Format("select max([{0}Id]) from [{0}]", _tableName));

      SequenceHelper.CreateOrUpdateSequence(dstTransaction, _tableName, maxId ?? 0, _log);
    }
  }
}
