using System;
using System.ServiceModel;

namespace Selvano.WebServices
{
    /// <summary>
    /// One instance per client session, and Reentrant concurrency lets an operation call back into
    /// the client while the call is still running.
    /// </summary>
    [ServiceBehavior(
        Name = "SelvanoDuplexWebServices",
        Namespace = "http://www.selvano.com/ns/",
        IncludeExceptionDetailInFaults = true,
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public sealed class DuplexService : CoreService, BaseInterface.IDuplexService
    {
        /// <summary>The callback that this session subscribed; GetCallbackChannel may give a new proxy on each call.</summary>
        private readonly BaseInterface.IServiceCallback callback;

        protected DuplexService()
        {
            if (OperationContext.Current != null)
            {
                try
                {
                    // GetCallbackChannel throws InvalidCastException when the session's channel
                    // has no callback contract, so only duplex sessions subscribe.
                    this.callback = OperationContext.Current.GetCallbackChannel<BaseInterface.IServiceCallback>();
                    AddSubscriber(callback);
                }
                catch (InvalidCastException)
                {
                    // Cannot get callback channel. This is the case if you use regular web service instead of full duplex.
                    // OperationContext.Current contains no usable data, but this doesn't matter, because this session
                    // will be torn down quickly enough and the code here is ran only if we're using full duplex.
                }
            }
        }

        public override void LogOff(string sessionId)
        {
            Utils.ExceptionHandlers.ExceptionCatcher("DuplexService.LogOff", delegate
                {
                    // Also when the session's channel is closed and disposing this object logs off.
                    RemoveSubscriber(this.callback);
                }, true);
            // Runs after the subscriber is removed, so no notification is sent to a session that
            // is logging off.
            base.LogOff(sessionId);
        }
    }
}
