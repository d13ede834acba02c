using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// Copies a sequence's current value from the source, or creates the sequence with 0 where the
  /// source has none.
  /// </summary>
  public class CopyOrCreateTableSequence : IRepairScriptAction
  {
    private readonly string _name;
    private readonly ILog _log;

    public CopyOrCreateTableSequence(string name, ILog log)
    {
      _name = name;
      _log = log;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      _log.Add("Copying sequence '{0}'", _name);

      var value = srcConnection.ExecuteScalar<int?>(@"select CurrentValue from Sequence where Name = @Name", new KeyValuePair<string, object>("Name", _name));

      SequenceHelper.CreateOrUpdateSequence(dstTransaction, _name, value ?? 0, _log);
    }
  }
}
