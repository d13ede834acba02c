using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// Copies GroupList, merging a list whose key conflicts with an earlier list of its timeline into
  /// that list; the merges go into usedUXGroupListKeyIds.
  /// </summary>
  public class CopyGroupListTable : IRepairScriptAction
  {
    private readonly ILog _log;
    private readonly List<UXEntityKeyFixRule> _usedUXGroupListKeyIds;

    public CopyGroupListTable(ILog log, List<UXEntityKeyFixRule> usedUXGroupListKeyIds)
    {
      _log = log;
      _usedUXGroupListKeyIds = usedUXGroupListKeyIds;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      TableCopyHelper.CopyUXEntities(srcConnection, dstTransaction, "GroupList", false, _usedUXGroupListKeyIds, _log, cancellationToken);
    }
  }
}
