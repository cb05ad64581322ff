using System;
using System.Threading;

namespace Selvano.WebServices
{
  /// <summary>
  /// Serializes all core transactions process-wide: the lock is held from construction until
  /// Dispose, so use this only in a using block on one thread.
  /// </summary>
  public class TransactionProxy : IDisposable
  {
    //  We need a lock because we don't want to allow exposing the variables that are needed by these DT commands.
    private static readonly object lockObject = new object();
    private readonly string sessionId;
    private readonly string options;
    private bool transactionEnded;

    public TransactionProxy(string sessionId, string options, int triggeringUserId = 0)
    {
      // The lock is taken before StartTransaction; if that throws, the constructor fails with the
      // monitor still held and no Dispose call can release it.
      Monitor.Enter(lockObject);
      this.sessionId = sessionId;
      this.options = options;
      WasCoreInterface.StartTransaction(this.sessionId, triggeringUserId, options);
    }

    public void Dispose()
    {
      // Disposing without Commit rolls back, and after Commit the rollback is a no-op.
      this.Rollback();
      Monitor.Exit(lockObject);
    }

    public void Commit()
    {
      if (transactionEnded)
        return;
      WasCoreInterface.EndTransaction(sessionId, true, options);
      transactionEnded = true;
    }

    private void Rollback()
    {
      if (transactionEnded)
        return;
      WasCoreInterface.EndTransaction(this.sessionId, false, null);
      transactionEnded = true;
    }
  }
}
