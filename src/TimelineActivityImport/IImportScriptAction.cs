/*
 * Contract for an import step that opens source connections through the supplied factory and
 * writes through the destination transaction.
 */
using System;
using System.Data.SqlServerCe;
using System.Threading;

namespace JalreTor.TimelineActivityImport
{
  public interface IImportScriptAction
  {
    void Execute(Func<SqlCeConnection> openSrcConnection, SqlCeTransaction dstTransaction, CancellationToken cancellationToken);
  }
}
