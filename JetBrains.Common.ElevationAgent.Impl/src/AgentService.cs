using System.ServiceModel;
using JetBrains.Annotations;
using JetBrains.Common.Remotable.Agent;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Logging;

// ReSharper disable once CheckNamespace
namespace JetBrains.Common.ElevationAgent.Impl
{
    /// <summary>
    ///     JetBrains Remote Agent Service.
    /// </summary>
    /// <remarks>
    ///     Supported features:
    ///     <list type="bullet">
    ///         <item>
    ///             Uniqueness (one service instance + multiple access clients)
    ///         </item>
    ///     </list>
    /// </remarks>
    [ServiceBehavior(
        Namespace = "http://jetbrains.com/profiler",
        ConfigurationName = "JetBrainsAgentService",
        ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single)]
    [ErrorHandlingBehavior]
    internal sealed class AgentService : BaseAgentService
    {
        [NotNull] private static readonly ILogger ourLogger = Logger.GetLogger(typeof (AgentService));


        /// <summary>
        /// A single instance serves every client call concurrently, so it is built once with a
        /// lifetime that never ends; per-call state must not live in fields without
        /// synchronization.
        /// </summary>
        public AgentService() : base(EternalLifetime.Instance)
        {
            ourLogger.Verbose("Constructed");
        }
    }
}
