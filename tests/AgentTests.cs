/*
 * Runs the built agent under mono as a child process and checks its banner, the pipes it listens
 * on, stopping through the control-event file, command line errors and log output. Both output
 * streams feed one locked buffer that the assertions search. Each test instance gets its own temp
 * data folder, passed as XDG_DATA_HOME so the agent's log configuration lives there, and a unique
 * event name. Dispose kills an agent that is still running and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace JetBrains.Tests
{
    /// <summary>
    /// Starts the built agent under Mono, as a user does; the tests of one class run one at a time,
    /// so they don't meet on the default pipe.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// The agent's path is the value of the first AssemblyMetadataAttribute on the test
        /// assembly.
        /// </summary>
        private static readonly string ourAgentExe = typeof(AgentTests).Assembly
            .GetCustomAttribute<AssemblyMetadataAttribute>().Value;

        private readonly string myDataHome = Directory.CreateTempSubdirectory("agent-data").FullName;
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance has its own
        /// event file name in the temp folder.
        /// </summary>
        private readonly string myEventName = "agent-event-" + Guid.NewGuid().ToString("N");
        private readonly StringBuilder myOutput = new StringBuilder();
        private Process myProcess;

        public void Dispose()
        {
            if (myProcess != null && !myProcess.HasExited)
                myProcess.Kill();
            Directory.Delete(myDataHome, true);
        }

        private string LogFile
        {
            get { return Path.Combine(myDataHome, "JetBrains", "RemoteAgent", "agent.log"); }
        }

        private void ConfigureLog()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            // The configuration names the log file relatively, so the log lands next to it as
            // LogFile.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(LogFile), "LogConfiguration.xml"),
                "<configuration file=\"agent.log\" level=\"Info\" />");
        }

        private void Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono") {RedirectStandardOutput = true, RedirectStandardError = true};
            info.ArgumentList.Add(ourAgentExe);
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            // Mono takes LocalApplicationData from here.
            info.Environment["XDG_DATA_HOME"] = myDataHome;
            myProcess = new Process {StartInfo = info};
            // At the end of a stream the data is null, which only appends an empty line.
            myProcess.OutputDataReceived += (sender, e) => Append(e.Data);
            myProcess.ErrorDataReceived += (sender, e) => Append(e.Data);
            myProcess.Start();
            myProcess.BeginOutputReadLine();
            myProcess.BeginErrorReadLine();
        }

        private void Append(string line)
        {
            // The output handlers run on other threads, so every read and write takes the same
            // lock.
            lock (myOutput)
                myOutput.AppendLine(line);
        }

        private string Output
        {
            get
            {
                lock (myOutput)
                    return myOutput.ToString();
            }
        }

        private int Run(params string[] args)
        {
            Start(args);
            // Fails the test if the agent is still running after 30 seconds; the untimed wait that
            // follows also waits for the redirected output to be read to the end, so Output is
            // complete.
            Assert.True(myProcess.WaitForExit(30000));
            myProcess.WaitForExit();
            return myProcess.ExitCode;
        }

        /// <summary>
        /// Starts the agent with the control event and waits until it listens.
        /// </summary>
        private void StartListening(params string[] args)
        {
            // The control event is appended after the caller's options.
            Start([..args, "/e=" + myEventName]);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // Polls every 50 ms for up to 30 seconds for the prompt that the agent prints once it
            // listens.
            while (!Output.Contains("Press Ctrl-C to terminate...") && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            Assert.Contains("Press Ctrl-C to terminate...", Output);
        }

        /// <summary>
        /// The launcher's stop request: deleting the control event's file ends the agent.
        /// </summary>
        private void StopThroughEvent()
        {
            var eventFile = Path.Combine(Path.GetTempPath(), myEventName);
            // The agent creates this file as its ready signal, so it has to exist before it can be
            // deleted.
            Assert.True(File.Exists(eventFile));
            File.Delete(eventFile);
            Assert.True(myProcess.WaitForExit(3000));
            Assert.Equal(0, myProcess.ExitCode);
        }

        private static void AssertAccepts(string pipeName)
        {
            // Connect throws TimeoutException when no pipe server answers within 5 seconds.
            using (var client = new NamedPipeClientStream(".", pipeName))
                client.Connect(5000);
        }

        [Fact]
        public void Help_PrintsBannerAndUsage()
        {
            Assert.Equal(0, Run("/?"));
            Assert.Matches(@"Profiler Elevation Agent 2015 build \d+\.\d+\.\d+ \(C\) 2015 JetBrains s\.r\.o", Output);
            Assert.Contains("Usage: JetBrains.Common.ElevationAgent.Impl.exe [options]", Output);
            Assert.DoesNotContain("Listening", Output);
        }

        [Fact]
        public void DefaultRoot_ListensUntilControlEventGoes()
        {
            StartListening();
            Assert.Contains("Listening 'net.pipe://localhost/RemoteAgent'", Output);
            AssertAccepts("RemoteAgent");
            StopThroughEvent();
            // Once the agent has exited nothing serves the pipe, so the connect times out.
            Assert.Throws<TimeoutException>(() => AssertAccepts("RemoteAgent"));
        }

        [Fact]
        public void VirtualRoot_ListensThere()
        {
            var root = "Agent" + Environment.ProcessId;
            StartListening("/r=" + root);
            Assert.Contains("Listening 'net.pipe://localhost/" + root + "'", Output);
            AssertAccepts(root);
            StopThroughEvent();
        }

        [Fact]
        public void RequireToken_ListensAsWithout()
        {
            StartListening("/t+");
            AssertAccepts("RemoteAgent");
            StopThroughEvent();
        }

        [Fact]
        public void BadCommandLines_FailAndAreLogged()
        {
            ConfigureLog();
            // myProcess is reused by each Run and the buffer is never cleared, so later checks
            // search the output of all earlier runs.
            Assert.Equal(1, Run("/unknown"));
            Assert.Contains("Error: Unknown option", Output);
            Assert.Equal(1, Run("positional"));
            Assert.Contains("Error: No parameters are required", Output);
            // Only the exit codes of these two malformed options are checked.
            Assert.Equal(1, Run("/t=yes"));
            Assert.Equal(1, Run("/r"));
            var log = File.ReadAllText(LogFile);
            // The log lines come out as "Error category: exception type: message".
            Assert.Contains("Error JetBrains.Common.ElevationAgent.Impl.Program: System.ApplicationException: Unknown option", log);
            Assert.Contains("Program: System.ApplicationException: No parameters are required", log);
        }

        [Fact]
        public void StartupDiagnostics_GoToTheConfiguredLog()
        {
            ConfigureLog();
            Assert.Equal(0, Run("/?"));
            var log = File.ReadAllText(LogFile);
            // Each key is expected on its own Info line from the agent's Program category.
            foreach (var key in new[] {"WaveMarketingName=2015", "SemanticVersion=", "OsVersion=", "ClrVersion=",
                         "FrameworkVersion=", "UserName=", "CommandLine=", "ProcessorCount="})
                Assert.Contains(" Info JetBrains.Common.ElevationAgent.Impl.Program: " + key, log);
        }
    }
}
