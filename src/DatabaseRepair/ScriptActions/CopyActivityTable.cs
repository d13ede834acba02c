/*
 * Copies every Activity row from the source into the destination transaction. GroupListId is
 * rewritten through the merge rules in usedUXGroupListKeyIds, so those rules must be filled before
 * Execute runs.
 */
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using JalreTor.Infrastructure;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// Copies Activity; an activity of a merged group list gets the list it matched.
  /// </summary>
  public class CopyActivityTable : IRepairScriptAction
  {
    private readonly ILog _log;
    private readonly List<UXEntityKeyFixRule> _usedUXGroupListKeyIds;

    public CopyActivityTable(ILog log, List<UXEntityKeyFixRule> usedUXGroupListKeyIds)
    {
      _log = log;
      _usedUXGroupListKeyIds = usedUXGroupListKeyIds;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      _log.Add("Copying table Activity");

      // Built at execution, so it sees rules added after construction. ToDictionary throws if two
      // rules share a ConflictingEntityId. With a rule 7 → 3, GroupListId 7 is written as 3.
      var groupListIdFixes = _usedUXGroupListKeyIds.ToDictionary(r => r.ConflictingEntityId, r => r.MatchingEntity.EntityId);

      var count = TableCopyHelper.CopyRows(srcConnection, dstTransaction, "Activity", null, cancellationToken, row =>
      {
        // A NULL GroupListId stays NULL, and an id with no rule stays as it is.
        var groupListId = row["GroupListId"].AsNullableInt32();
        int matchingGroupListId;
        if (groupListId.HasValue && groupListIdFixes.TryGetValue(groupListId.Value, out matchingGroupListId))
          row["GroupListId"] = matchingGroupListId;
        // No row is left out.
        return true;
      });

      _log.Add("Copied {0} rows", count);
    }
  }
}
