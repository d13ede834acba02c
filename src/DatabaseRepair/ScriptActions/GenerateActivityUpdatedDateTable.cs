/*
 * Rebuilds ActivityUpdatedDate entries from the destination's Activity rows. Each activity yields
 * one or more (TimelineId, Date) keys, and each key keeps the largest UpdatedTimestamp of any
 * activity that produces it. The collected entries are then inserted through an updatable result
 * set on the same transaction, and the number of entries is logged. Cancellation is checked for
 * each activity row and before each insert.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  public class GenerateActivityUpdatedDateTable : IRepairScriptAction
  {
    private readonly ILog _log;

    public GenerateActivityUpdatedDateTable(ILog log)
    {
      _log = log;
    }

    public void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
    {
      var dictionaryValues = new Dictionary<KeyValuePair<int, int>, int>();
      var activityValues = dstTransaction.EnumerateValues(@"select [TimelineId], [StartLocalDate], [EndLocalDate], [UpdatedTimestamp] from [Activity]");
      
      foreach (var values in activityValues)
      {
        cancellationToken.ThrowIfCancellationRequested();
        
        var activity = new SimpleActivity(values[0], values[1], values[2], values[3]);
        
        foreach(var key in activity.Keys)
        {
          int updatedTimestamp;
          if (dictionaryValues.TryGetValue(key, out updatedTimestamp))
          {
            // Because the test is >=, the map ends with the maximum in either order: timestamps 5
            // then 3 for one key leave 5, and 3 then 5 also end at 5.
            if (activity.UpdatedTimestamp >= updatedTimestamp)
              dictionaryValues[key] = activity.UpdatedTimestamp;
          }
          else
            dictionaryValues[key] = activity.UpdatedTimestamp;
        }
      }

      UpdateActivityUpdatedDateTableWithDictionaryValues(dstTransaction, dictionaryValues, cancellationToken);
      _log.Add("Generated {0} entries in ActivityUpdatedDate table", dictionaryValues.Count);
    }


    private static void UpdateActivityUpdatedDateTableWithDictionaryValues(SqlCeTransaction transaction, Dictionary<KeyValuePair<int, int>, int> dictionaryValues, CancellationToken cancellationToken)
    {
      using (var command = new SqlCeCommand("select TimelineId, Date, UpdatedTimestamp from ActivityUpdatedDate", transaction.Connection, transaction))
      using (var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable))
      {
        cancellationToken.ThrowIfCancellationRequested();

        // Ordering by TimelineId and then by Date gives a fixed insert order regardless of
        // dictionary order.
        foreach (var kv in dictionaryValues.OrderBy(kv => kv.Key.Key).ThenBy(kv => kv.Key.Value))
        {
          cancellationToken.ThrowIfCancellationRequested();

          var record = resultSet.CreateRecord();
          // Indexes 0, 1 and 2 follow the select list above: TimelineId, Date, UpdatedTimestamp.
          record.SetValue(0, kv.Key.Key);
          record.SetValue(1, kv.Key.Value);
          record.SetValue(2, kv.Value);

          resultSet.Insert(record);
        }
      }
    }

  }
}
