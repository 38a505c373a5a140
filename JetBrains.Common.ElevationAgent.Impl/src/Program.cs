/*
 * Runs a console host that exposes the agent service on a named pipe until Ctrl-C or an external
 * stop request ends it. Main first logs environment details, with any failure swallowed, and then
 * parses the command-line switches into an Options instance. It either prints usage or sets two
 * process environment variables and builds and opens a ServiceHost through AddServicePoints. It
 * then signals readiness and polls for a stop every 100 ms. The host is tied to the lifetime from
 * Lifetimes.Using, and any exception in that stage is printed and logged, making Main return 1
 * instead of 0.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using JetBrains.Annotations;
using JetBrains.Common.Remotable;
using JetBrains.Common.Remotable.Agent;
using JetBrains.Common.Remotable.Util;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Logging;

// ReSharper disable once CheckNamespace
namespace JetBrains.Common.ElevationAgent.Impl
{
    // ReSharper disable once ArrangeTypeModifiers
    static class Program
    {
        #region Data

        [NotNull] private static readonly ILogger ourLogger = Logger.GetLogger(typeof(Program));

        #endregion


        #region Main entry point

        private static int Main([CanBeNull] string[] args)
        {
            // The diagnostics run inside CatchIgnore, so a failure to set up logging or to read a
            // build property does not prevent the agent from starting.
            ourLogger.CatchIgnore(
                () =>
                    {
                        var dir = FileSystemPath.Parse(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                        // Logging is configured only when the local application data folder
                        // resolves to a non-empty path; otherwise the log configuration file is
                        // never read.
                        if (!dir.IsNullOrEmpty())
                            LogManager.Instance.Initialize(
                                dir / @"JetBrains\RemoteAgent\LogConfiguration.xml",
                                LogSubconfiguration.Default);

                        var asm = typeof(Program).Assembly;
                        ourLogger.Info("WaveMarketingName={0}", asm.GetAssemblyCustomBuildProperty_WaveMarketingName());
                        ourLogger.Info("SemanticVersion={0}", asm.GetAssemblyCustomBuildProperty_SemanticVersion());
                        ourLogger.Info("OsVersion={0}", Environment.OSVersion);
                        ourLogger.Info("ClrVersion={0}", Environment.Version);
                        ourLogger.Info("FrameworkVersion={0}", FrameworkUtil.DetectVersion());
                        // A domain name, when present, is prefixed with a backslash; for example,
                        // domain "CORP" and user "bob" log as "CORP\bob", while an empty domain
                        // logs just "bob".
                        ourLogger.Info(
                            "UserName={0}",
                            Environment.UserDomainName.IsNullOrEmpty()
                                ? Environment.UserName
                                : Environment.UserDomainName + '\\' + Environment.UserName);
                        ourLogger.Info("CommandLine={0}", Environment.CommandLine);
                        ourLogger.Info("ProcessorCount={0}", Environment.ProcessorCount);
                    });

            try
            {
                // ReSharper disable once InconsistentNaming
                var asm = typeof(Program).Assembly;
                Console.WriteLine(@"Profiler Elevation Agent {0} build {1} (C) 2015 JetBrains s.r.o",
                    asm.GetAssemblyCustomBuildProperty_WaveMarketingName(),
                    asm.GetAssemblyCustomBuildProperty_SemanticVersion());

                Lifetimes.Using(
                    lifetime =>
                        {
                            // The returned waiter is signalled by the console cancel handler,
                            // whose registration is bound to the same lifetime as the host.
                            var waiter = ConsoleUtil.AddCancelHandler(lifetime);

                            Options options = new Options();
                            // Each recognized switch sets one Options field, and an unrecognized
                            // switch throws. A non-empty result from Parse is rejected as extra
                            // parameters, so the agent accepts switches only.
                            if (CommandLineParseUtil.Parse(args, option =>
                                {
                                    // ReSharper disable once InconsistentNaming
                                    if (option.MatchIgnoreCase("?", "h", "help"))
                                        options.ShowHelp = option.NoneValue;
                                    else if (option.MatchIgnoreCase("r", "root"))
                                        options.VirtualRoot = RelativePath.Parse(option.StringValue);
                                    else if (option.MatchIgnoreCase("e", "event"))
                                        options.EventName = option.StringValue;
                                    else if (option.MatchIgnoreCase("t", "token"))
                                        options.RequireToken = option.BooleanValue;
                                    else
                                        throw new ApplicationException("Unknown option");
                                }).Length != 0)
                                throw new ApplicationException("No parameters are required");

                            // Returning from the lambda here skips host creation, the ready signal
                            // and the main loop, and Main still returns 0.
                            if (options.ShowHelp)
                            {
                                Console.WriteLine(
                                    "Usage: {0} [options]\n" +
                                    "Available options:\n" +
                                    "/?,/h,/help              - Show help\n" +
                                    "/r=<vpath>,/root=<vpath> - Set virtual root ('{1}' by default)\n" +
                                    "/e=<name>,/event=<name>  - Use control event\n" +
                                    "/t[+/-],/token[+/-]      - Require access token (disabled by default)",
                                    asm.GetPath().Name, "RemoteAgent");
                                return;
                            }
                            else
                            {
                                // Both variables are set on the process before the ServiceHost is
                                // constructed and opened, so anything in this process that reads
                                // them afterwards sees these values.
                                Environment.SetEnvironmentVariable("JETBRAINS_COMMON_REMOTABLE_SINGLE", "7");
                                Environment.SetEnvironmentVariable("JETBRAINS_COMMON_REMOTABLE_CACHE", asm.GetPath().Directory.FullPath);

                                var host = new ServiceHost(typeof(AgentService));
                                // Disposal is registered before AddServicePoints and Open run, so
                                // the host is still released by the lifetime if either of them
                                // throws.
                                lifetime.AddDispose(host);

                                AddServicePoints(host, options);

                                host.Open();

                                // Abort is registered only after Open has succeeded, so a host
                                // that failed to open is only disposed.
                                lifetime.AddAction(() => host.Abort());
                            }

                            // The ready signal is raised only after host.Open has returned, so a
                            // process waiting on the named event is not told the agent is ready
                            // before its endpoints are open.
                            ExternalStopRequestUtil.SetExternalReadySignal(options.EventName);

                            Console.WriteLine("Press Ctrl-C to terminate...");

                            // Main loop
                            for (; ;)
                            {
                                // The 100 ms timeout lets the loop also check for an external stop
                                // request, so either kind of stop is noticed within about 100 ms.
                                if (waiter.WaitOne(100))
                                    break;

                                if (ExternalStopRequestUtil.HasExternalStopRequest(options.EventName))
                                    break;
                            }
                        });

                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: {0}", ex.Message);
                ourLogger.Error(ex);
                return 1;
            }
        }

        /// <summary>
        /// Adds the agent contract endpoint and a metadata exchange endpoint on the named-pipe URI
        /// built from the virtual root, with metadata exchange placed at the "mex" segment below
        /// that URI. When RequireToken is set, both endpoints receive an ElevationEndpointBehavior.
        /// </summary>
        private static void AddServicePoints([NotNull] ServiceHost host, [NotNull] Options options)
        {
            if (options == null)
                throw new ArgumentNullException("options");
            if (host == null)
                throw new ArgumentNullException("host");

            host.GetOrCreate<UseRequestHeadersForMetadataAddressBehavior>();
            var metadataBehavior = host.GetOrCreate<ServiceMetadataBehavior>();
            var debugBehavior = host.GetOrCreate<ServiceDebugBehavior>();

            // ReSharper disable once AssignNullToNotNullAttribute
            var uri = RemoteAgentUtil.MakeNetNamedPipe(options.VirtualRoot.FullPath); // not null

            var serviceEndpoint = host.AddServiceEndpoint(
                typeof(IAgentService),
                new NetNamedPipeBinding("JetBrainsAgentBinding_NetNamedPipe"),
                uri);
            var mexEndpoint = host.AddServiceEndpoint(
                typeof(IMetadataExchange),
                MetadataExchangeBindings.CreateMexNamedPipeBinding(),
                // ReSharper disable once AssignNullToNotNullAttribute
                uri.Combine("mex")); // not null

            if (options.RequireToken)
            {
                serviceEndpoint.Behaviors.Add(new ElevationEndpointBehavior());
                mexEndpoint.Behaviors.Add(new ElevationEndpointBehavior());
            }

            Console.WriteLine("Listening '{0}'", uri);

            // HTTP metadata publishing and the HTTP help page stay enabled only when a URL has
            // already been configured for them, because the endpoints added here use named pipes
            // only.
            if (metadataBehavior.HttpGetUrl == null)
                metadataBehavior.HttpGetEnabled = false;
            if (debugBehavior.HttpHelpPageUrl == null)
                debugBehavior.HttpHelpPageEnabled = false;
        }

        #endregion


        [NotNull]
        private static Uri Combine([NotNull] this Uri uri, [NotNull] string path)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            if (path.IsNullOrEmpty())
                throw new ArgumentNullException("path");

            UriBuilder builder = new UriBuilder(uri);
            if (!builder.Path.EndsWith("/"))
                builder.Path = builder.Path + '/';
            builder.Path += path;
            return builder.Uri;
        }


        #region Command line options

        /// <summary>
        /// The defaults here are a virtual root of "RemoteAgent", no event name, token checking off
        /// and help off; the command-line switches can only overwrite them.
        /// </summary>
        private sealed class Options
        {
            public RelativePath VirtualRoot = (RelativePath)"RemoteAgent";
            public string EventName;
            public bool RequireToken;
            public bool ShowHelp;
        }

        #endregion
    }
}
