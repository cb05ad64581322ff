/*
 * Builds a WCF ServiceHost for the service type T and hooks its lifecycle events, so the
 * process-wide native core, service core, scripting and shared services come up and go down around
 * the hosts. The shared counter Utilities.OpenServiceHosts rises on each Opening and falls on each
 * Closing. An opening host runs setup only while WasCoreInterface.Initialized is false, and the
 * closing that brings the count to zero finalizes. A failure of the native core, service core or
 * shared services ends the process, a scripting failure is only logged, and a fault is only
 * logged.
 */
using System;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Threading;

using Selvano.Utils;

namespace Selvano.WebServices
{
  /// <summary>
  /// T is the type the host instantiates for each session or call; DuplexServiceFactory below fixes
  /// it to DuplexService.
  /// </summary>
  public class ServiceFactory<T> : ServiceHostFactoryBase
      where T : class
  {
    public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
    {
      var host = new ServiceHost(typeof(T), baseAddresses);
      // Opening runs setup before the host accepts calls; the Initialized check makes it run once
      // even when several hosts share the process.
      host.Opening += this.Application_Start;
      // Closing pairs with Opening through the shared counter, and Faulted only writes a log
      // entry.
      host.Closing += this.Application_End;
      host.Faulted += this.Application_Faulted;

      // Registration is optional: with no registration instance set, the host is returned
      // unregistered.
      if (Utilities.ServiceHostRegistrationInstance != null)
      {
        Utilities.ServiceHostRegistrationInstance.RegisterServiceHost(host);
      }

      return host;
    }

    internal void Application_Start(object sender, EventArgs e)
    {
      // The count rises on every opening, even when setup is skipped below, so it stays balanced
      // with the decrement in Application_End.
      Interlocked.Increment(ref Utilities.OpenServiceHosts);
      if (WasCoreInterface.Initialized)
      {
        return;
      }

      Utilities.InitializeEnvironment(true);
      string installationPath = Utilities.InstallationPath();

      string strMessage = string.Format(CultureInfo.InvariantCulture,
                                        "WASCoreDll initialization started in installation directory {0}.",
                                        installationPath);
      Log.WriteLogEntry("Global", strMessage);

      try
      {
        // Both a false return and an exception end the process with exit code -1, and the native
        // log writer is registered only after a successful Initialize.
        if (WasCoreInterface.Initialize())
        {
          WasCoreInterface.RegisterNativeLogWriter();
          Log.WriteLogEntry("Global", "WASCoreDll initialization finished successfully.");
        }
        else
        {
          Log.WriteLogEntry("Global", "WASCoreDll initialization failed.", ErrorCode.Error);
          // A failure of the native core or the shared services ends the process, since the
          // service cannot run without them.
          System.Environment.Exit(-1);
        }
      }
        #pragma warning disable GeneralCatchClause
      catch (Exception E)
      {
        // E is formatted whole, so its ToString puts the exception type, message and stack trace
        // in the log.
        strMessage = string.Format(CultureInfo.InvariantCulture,
                                  "Exception occurred during WASCoreDll initialization. Message: {0}", E);
        Log.WriteLogEntry("Global", strMessage, ErrorCode.FatalError);

        System.Environment.Exit(-1);
      }
      #pragma warning restore GeneralCatchClause

      Log.WriteLogEntry("Global", "Service core initialization started.");
      try
      {
        // This step has no return value to check, so only an exception counts as failure, and that
        // ends the process.
        WebServiceCore.Instance.Initialize();
        Log.WriteLogEntry("Global", "Service core initialization finished successfully.");
      }
      #pragma warning disable GeneralCatchClause
      catch (Exception E)
      {
        strMessage =
          string.Format(CultureInfo.InvariantCulture,
                        "Exception occurred during Service core initialization. Message: {0}", E);
        Log.WriteLogEntry("Global", strMessage, ErrorCode.FatalError);

        System.Environment.Exit(-1);
      }
      #pragma warning restore GeneralCatchClause

      Log.WriteLogEntry("Global", "ScriptManager initialization started.");
      try
      {
        // Script failures are logged but do not stop the service, because scripting is optional.
        if (ScriptManager.Initialize())
        {
          Log.WriteLogEntry("Global", "ScriptManager initialization finished successfully.");
        }
        else
        {
          Log.WriteLogEntry("Global", "ScriptManager initialization failed.", ErrorCode.FatalError);
          // Not crashing with exit.
        }
      }
        #pragma warning disable GeneralCatchClause
      catch (Exception E)
      {
        strMessage = string.Format(CultureInfo.InvariantCulture,
                                  "Exception occurred during ScriptManager initialization. Message: {0}", E);
        Log.WriteLogEntry("Global", strMessage, ErrorCode.FatalError);

        // Not crashing with exit.
      }
      #pragma warning restore GeneralCatchClause

      Log.WriteLogEntry("Global", "Shared service initialization started.");
      try
      {
        // Extension DLLs load before shared services start, which may depend on them.
        Utilities.InitializeExtensionDlls();
        // A throw from the extension DLL load just above lands in the same catch, so it too ends
        // the process.
        if (WasCoreInterface.InitializeSharedServices())
        {
          Log.WriteLogEntry("Global", "Shared service initialization finished successfully.");
        }
        else
        {
          Log.WriteLogEntry("Global", "Shared service initialization failed.", ErrorCode.Error);
          System.Environment.Exit(-1);
        }
      }
        #pragma warning disable GeneralCatchClause
      catch (Exception E)
      {
        strMessage = string.Format(CultureInfo.InvariantCulture,
                                  "Exception occurred during shared service initialization. Message: {0}", E);
        Log.WriteLogEntry("Global", strMessage, ErrorCode.FatalError);

        System.Environment.Exit(-1);
      }
      #pragma warning restore GeneralCatchClause
    }
    /// <summary>
    /// With two hosts open, the first Closing drops the count from 2 to 1 and returns; the second
    /// drops it to 0 and finalizes, but only if the core was initialized.
    /// </summary>
    internal void Application_End(object sender, EventArgs e)
    {
      // Hosts share the core, so the last host that closes finalizes it for the process.
      if (Interlocked.Decrement(ref Utilities.OpenServiceHosts) > 0 || !WasCoreInterface.Initialized)
      {
        return;
      }

      Log.WriteLogEntry("Global", "WASCoreDll finalization started.");
      try
      {
        // A false result is only logged; unlike the startup failures, nothing exits here.
        if (WasCoreInterface.FinalizeDll())
        {
          Log.WriteLogEntry("Global", "WASCoreDll finalization finished successfully.");
        }
        else
        {
          Log.WriteLogEntry("Global", "WASCoreDll finalization failed.", ErrorCode.FatalError);
        }
      }
      catch (Exception ex)
      {
        // Only ex.Message is logged, while the full exception travels on through the rethrow.
        string strMessage = string.Format(CultureInfo.InvariantCulture,
                                          "Exception occurred during WASCoreDll finalization. Message: {0}",
                                          ex.Message);
        Log.WriteLogEntry("Global", strMessage, ErrorCode.FatalError);
        // The rethrow passes the error on to the Closing caller after logging.
        throw;
      }
    }
    /// <summary>
    /// Leaves the open-host count and the core state as they are; the event args are formatted as
    /// they stand, so they add no details about the fault.
    /// </summary>
    internal void Application_Faulted(object sender, EventArgs e)
    {
      string message = string.Format(CultureInfo.InvariantCulture,
                                     "Service {0} failed to initialize: {1}", typeof(T), e);
      Log.WriteLogEntry("Global", message, ErrorCode.FatalError);
    }
  }

  /// <summary>
  /// Closes the generic factory over DuplexService, giving a non-generic factory type with the same
  /// host setup and lifecycle handling.
  /// </summary>
  public sealed class DuplexServiceFactory : ServiceFactory<DuplexService>
  {
  }
}
