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
      // The lock is taken before StartTransaction; if that throws, the constructor fails and no
      // Dispose call follows, so the lock is released here.
      Monitor.Enter(lockObject);
      this.sessionId = sessionId;
      this.options = options;
      try
      {
        WasCoreInterface.StartTransaction(this.sessionId, triggeringUserId, options);
      }
      catch
      {
        Monitor.Exit(lockObject);
        throw;
      }
    }

    public void Dispose()
    {
      // Disposing without Commit rolls back, and after Commit the rollback is a no-op. The lock is
      // released also when the rollback throws.
      try
      {
        this.Rollback();
      }
      finally
      {
        Monitor.Exit(lockObject);
      }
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
