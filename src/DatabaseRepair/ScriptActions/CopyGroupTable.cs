using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// Copies [Group], merging a group whose key or display name conflicts with an earlier group of
  /// its timeline into that group; the merges go into usedUXEntityKeyIds.
  /// </summary>
  public class CopyGroupTable : IRepairScriptAction
  {
    private readonly ILog _log;
    private readonly List<UXEntityKeyFixRule> _usedUXEntityKeyIds;

    public CopyGroupTable(ILog log, List<UXEntityKeyFixRule> usedUXEntityKeyIds)
    {
      _log = log;
      _usedUXEntityKeyIds = usedUXEntityKeyIds;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      TableCopyHelper.CopyUXEntities(srcConnection, dstTransaction, "Group", true, _usedUXEntityKeyIds, _log, cancellationToken);
    }
  }
}
