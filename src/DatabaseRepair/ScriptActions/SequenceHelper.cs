/*
 * Sets a named row in the Sequence table to a given current value within the caller's transaction.
 * It inserts the row when none exists and updates it when the stored value differs, logging which
 * case applied.
 */
using System.Collections.Generic;
using System.Data.SqlServerCe;
using JalreTor.Infrastructure.DataAccess;
using JalreTor.Log;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  public static class SequenceHelper
  {
    public static void CreateOrUpdateSequence(SqlCeTransaction transaction, string name, int value, ILog log)
    {
      var nameParameter = new KeyValuePair<string, object>("Name", name);
      var valueParameter = new KeyValuePair<string, object>("Value", value);

      var oldValue = transaction.ExecuteScalar<int?>(@"select CurrentValue from Sequence where Name = @Name", nameParameter);

      // A missing row reads as null, and a null int? never equals an int, so a missing sequence
      // always falls through to the insert.
      if (oldValue == value)
      {
        log.Add("No change needed.");
        return;
      }

      log.Add("Updating sequence '{0}'. Old value: {1}; New value: {2}", name, oldValue, value);

      var query = oldValue == null ? @"insert into Sequence(Name, CurrentValue) values (@Name, @Value)" : @"update Sequence set CurrentValue = @Value where Name = @Name";

      transaction.ExecuteNonQuery(query, nameParameter, valueParameter);

      log.Add("Sequence updated.");
    }
  }

}
