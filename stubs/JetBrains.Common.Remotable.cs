// Stand-in for the maker's JetBrains.Common.Remotable libraries: the agent's service contract and
// base class, its WCF behaviors, and the helpers that the agent's Program calls.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Common.Remotable
{
    public static class RemoteAgentUtil
    {
        public const string Namespace = "http://jetbrains.com/profiler";

        public static Uri MakeNetNamedPipe(string virtualRoot)
        {
            return new Uri("net.pipe://localhost/" + virtualRoot);
        }
    }

    /// <summary>
    /// Its endpoint refuses any call that brings no "AccessToken" message header.
    /// </summary>
    public sealed class ElevationEndpointBehavior : IEndpointBehavior, IDispatchMessageInspector
    {
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            if (request.Headers.FindHeader("AccessToken", RemoteAgentUtil.Namespace) < 0)
                throw new FaultException("Access token required");
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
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
}

namespace JetBrains.Common.Remotable.Agent
{
    [ServiceContract(Namespace = RemoteAgentUtil.Namespace)]
    public interface IAgentService
    {
        /// <summary>
        /// Tells a client which process, and so which shared instance, it reached.
        /// </summary>
        [OperationContract]
        int GetProcessId();
    }

    public abstract class BaseAgentService : IAgentService
    {
        protected readonly Lifetime Lifetime;

        protected BaseAgentService(Lifetime lifetime)
        {
            Lifetime = lifetime;
        }

        public int GetProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }
    }

    /// <summary>
    /// Logs through Logger what any of the service's channel dispatchers fails with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ErrorHandlingBehaviorAttribute : Attribute, IServiceBehavior, IErrorHandler
    {
        private static readonly ILogger ourLogger = Logger.GetLogger(typeof(ErrorHandlingBehaviorAttribute));

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public bool HandleError(Exception error)
        {
            ourLogger.Error(error);
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}

namespace JetBrains.Common.Remotable.Util
{
    public static class ServiceHostExtensions
    {
        /// <summary>
        /// The host's behavior of type T, added when it has none.
        /// </summary>
        public static T GetOrCreate<T>(this ServiceHostBase host) where T : class, IServiceBehavior, new()
        {
            var behavior = host.Description.Behaviors.Find<T>();
            if (behavior == null)
                host.Description.Behaviors.Add(behavior = new T());
            return behavior;
        }
    }

    /// <summary>
    /// The control event of /e, as a file named after it in the temp folder: setting it creates the
    /// file, and the launcher asks for the stop by deleting it. A null name means no event.
    /// </summary>
    public static class ExternalStopRequestUtil
    {
        public static void SetExternalReadySignal(string name)
        {
            if (name != null)
                File.Create(Path.Combine(Path.GetTempPath(), name)).Dispose();
        }

        public static bool HasExternalStopRequest(string name)
        {
            return name != null && !File.Exists(Path.Combine(Path.GetTempPath(), name));
        }
    }
}
