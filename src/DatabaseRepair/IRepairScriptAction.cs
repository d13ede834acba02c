/*
 * Contract for one repair step: it reads the source connection, writes through the destination
 * transaction, and receives a cancellation token.
 */
using System.Data.SqlServerCe;
using System.Threading;

namespace JalreTor.DatabaseRepair
{
  public interface IRepairScriptAction
  {
    void Execute(SqlCeConnection srcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken);
  }
}
