/*
 * Import script action that adds one to the Timestamp row of the target's Sequence table inside
 * the destination transaction. It does not use the source connection factory or the cancellation
 * token.
 */
using System;
using System.Data.SqlServerCe;
using System.Threading;
using JalreTor.Infrastructure.DataAccess;

namespace JalreTor.TimelineActivityImport.ScriptActions
{
    public class IncrementTimestamp : IImportScriptAction
    {
        public void Execute(Func<SqlCeConnection> openSrcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken)
        {
            dstTransaction.ExecuteNonQuery("update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp'");
        }
    }
}
