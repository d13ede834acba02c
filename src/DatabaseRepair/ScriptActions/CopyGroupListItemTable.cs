using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using JalreTor.Infrastructure;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// Copies GroupListItem. Items of a merged group list are left out, since the list it matched
  /// keeps its own items; a merged group is replaced by the group it matched.
  /// </summary>
  public class CopyGroupListItemTable : IRepairScriptAction
  {
    private readonly ILog _log;
    private readonly List<UXEntityKeyFixRule> _usedUXEntityKeyIds;
    private readonly List<UXEntityKeyFixRule> _usedUXGroupListKeyIds;

    public CopyGroupListItemTable(ILog log, List<UXEntityKeyFixRule> usedUXEntityKeyIds, List<UXEntityKeyFixRule> usedUXGroupListKeyIds)
    {
      _log = log;
      _usedUXEntityKeyIds = usedUXEntityKeyIds;
      _usedUXGroupListKeyIds = usedUXGroupListKeyIds;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      _log.Add("Copying table GroupListItem");

      // Read at execution, after the group and group list copies have filled the rules.
      var mergedGroupListIds = _usedUXGroupListKeyIds.ToHashSet(r => r.ConflictingEntityId);
      var groupIdFixes = _usedUXEntityKeyIds.ToDictionary(r => r.ConflictingEntityId, r => r.MatchingEntity.EntityId);

      var count = TableCopyHelper.CopyRows(srcConnection, dstTransaction, "GroupListItem", null, cancellationToken, row =>
      {
        if (mergedGroupListIds.Contains(row["GroupListId"].AsInt32()))
          return false;

        int matchingGroupId;
        if (groupIdFixes.TryGetValue(row["GroupId"].AsInt32(), out matchingGroupId))
          row["GroupId"] = matchingGroupId;
        return true;
      });

      _log.Add("Copied {0} rows", count);
    }
  }
}
