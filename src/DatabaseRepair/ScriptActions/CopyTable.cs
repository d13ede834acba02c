/*
 * Copies one table's rows as they are and then copies or creates each sequence named for it. The
 * result is the same table and sequence values in the destination transaction.
 */
using System.Data.SqlServerCe;
using System.Threading;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// Copies every row of a table unchanged, then copies or creates the sequences tied to it.
  /// </summary>
  public class CopyTable : IRepairScriptAction
  {
    private readonly string _tableName;
    private readonly ILog _log;
    private readonly string[] _sequenceNames;

    public CopyTable(string tableName, ILog log, string[] sequenceNames)
    {
      _tableName = tableName;
      _log = log;
      _sequenceNames = sequenceNames;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      _log.Add("Copying table {0}", _tableName);
      // There is no order and no row callback, so rows go in as read and NULL values stay NULL.
      var count = TableCopyHelper.CopyRows(srcConnection, dstTransaction, _tableName, null, cancellationToken);
      _log.Add("Copied {0} rows", count);

      // A null array means no sequences. Each sequence takes its CurrentValue from the source's
      // Sequence table, or 0 when it is missing there.
      if (_sequenceNames != null)
        foreach (var sequenceName in _sequenceNames)
          new CopyOrCreateTableSequence(sequenceName, _log).Execute(srcConnection, dstTransaction, cancellationToken);
    }
  }
}
