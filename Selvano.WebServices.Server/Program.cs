using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Selvano.WebServices.BaseInterface.Model;

namespace Selvano.WebServices.Server
{
    /// <summary>
    /// Records every service host that a factory creates, so that the start closes them at shutdown.
    /// </summary>
    public class ServiceHostRegistration : IServiceHostRegistration
    {
        internal static readonly List<ServiceHostBase> Hosts = new List<ServiceHostBase>();

        public void RegisterServiceHost(ServiceHostBase host)
        {
            lock (Hosts)
                Hosts.Add(host);
        }
    }

    /// <summary>
    /// Mono gives a request's Via as the listener's address; WCF on .NET gives the request URI, whose query
    /// SetBinaryDataAsStream reads. This makes Via the request URI.
    /// </summary>
    internal class RequestUriAsVia : IEndpointBehavior, IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            request.Properties.Via = request.Headers.To;
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>
    /// Mono's duplex client gives an incoming message to the waiting call only when its action is the request's, and
    /// Mono's service sends a declared fault with the fault contract's action. This sends the fault with the request's.
    /// </summary>
    internal class FaultWithRequestAction : IEndpointBehavior, IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            // Under Mono, true would end the session.
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            var faultException = error as FaultException;
            if (faultException != null && OperationContext.Current != null)
                fault = Message.CreateMessage(version, faultException.CreateMessageFault(), OperationContext.Current.IncomingMessageHeaders.Action);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>
    /// The start: opens the main service (SOAP and REST endpoints) and the duplex service at the addresses of the
    /// .config file, runs until Ctrl+C or the end of input, then closes the registered hosts.
    /// </summary>
    public static class Program
    {
        public static void Start()
        {
            // The factories load ServiceHostRegistration through the installation's PATH entries, so they are set first.
            Utilities.InitializeEnvironment(true);
            ServiceHostBase main = new MainServiceFactory().CreateServiceHost("", new Uri[0]);
            // HTTP has no sessions, so each call gets its own service object, as WCF does on .NET; Mono would share one.
            main.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.PerCall;
            foreach (ServiceEndpoint endpoint in main.Description.Endpoints)
                endpoint.Behaviors.Add(new RequestUriAsVia());
            main.Open();
            ServiceHostBase duplex = new DuplexServiceFactory().CreateServiceHost("", new Uri[0]);
            foreach (ServiceEndpoint endpoint in duplex.Description.Endpoints)
                endpoint.Behaviors.Add(new FaultWithRequestAction());
            duplex.Open();
        }

        public static void Stop()
        {
            lock (ServiceHostRegistration.Hosts)
            {
                foreach (ServiceHostBase host in ServiceHostRegistration.Hosts)
                    host.Close();
                ServiceHostRegistration.Hosts.Clear();
            }
        }

        public static void Main()
        {
            Start();
            foreach (ServiceHostBase host in ServiceHostRegistration.Hosts)
                foreach (var endpoint in host.Description.Endpoints)
                    Console.WriteLine("Listening at " + endpoint.Address.Uri);
            Console.WriteLine("Press Ctrl+C or end the input to stop.");
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stopped.Set(); }) { IsBackground = true }.Start();
            stopped.WaitOne();
            Stop();
        }
    }
}
