// Stand-in for the maker's JetBrains.Util: paths, assembly and framework facts, the console's
// cancel handler, the command line parser and the loggers, with only what the agent calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.Util.Logging;

namespace JetBrains.Util
{
    public sealed class FileSystemPath
    {
        private FileSystemPath(string fullPath)
        {
            FullPath = fullPath;
        }

        /// <summary>
        /// Absolute, or empty for an empty path.
        /// </summary>
        public string FullPath { get; private set; }

        public string Name
        {
            get { return Path.GetFileName(FullPath); }
        }

        public FileSystemPath Directory
        {
            get { return Parse(Path.GetDirectoryName(FullPath)); }
        }

        public static FileSystemPath Parse(string path)
        {
            return new FileSystemPath(string.IsNullOrEmpty(path) ? "" : Path.GetFullPath(path));
        }

        /// <summary>
        /// The relative part may separate its names with '\' or '/'.
        /// </summary>
        public static FileSystemPath operator /(FileSystemPath path, string relative)
        {
            return Parse(Path.Combine(path.FullPath, RelativePath.Parse(relative).FullPath));
        }
    }

    public sealed class RelativePath
    {
        private RelativePath(string fullPath)
        {
            FullPath = fullPath;
        }

        /// <summary>
        /// The names joined by the platform's separator.
        /// </summary>
        public string FullPath { get; private set; }

        public static RelativePath Parse(string path)
        {
            return new RelativePath(string.Join(Path.DirectorySeparatorChar.ToString(),
                path.Split(new[] {'\\', '/'}, StringSplitOptions.RemoveEmptyEntries)));
        }

        public static explicit operator RelativePath(string path)
        {
            return Parse(path);
        }
    }

    public static class NullOrEmptyExtensions
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool IsNullOrEmpty(this FileSystemPath path)
        {
            return path == null || path.FullPath.Length == 0;
        }
    }

    public static class AssemblyExtensions
    {
        public static FileSystemPath GetPath(this Assembly assembly)
        {
            return FileSystemPath.Parse(assembly.Location);
        }

        public static string GetAssemblyCustomBuildProperty_WaveMarketingName(this Assembly assembly)
        {
            return GetMetadata(assembly, "WaveMarketingName");
        }

        public static string GetAssemblyCustomBuildProperty_SemanticVersion(this Assembly assembly)
        {
            return GetMetadata(assembly, "SemanticVersion");
        }

        /// <summary>
        /// Reads an AssemblyMetadata value that the project stamps at build time.
        /// </summary>
        private static string GetMetadata(Assembly assembly, string key)
        {
            return assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .Cast<AssemblyMetadataAttribute>()
                .Where(attribute => attribute.Key == key)
                .Select(attribute => attribute.Value)
                .FirstOrDefault();
        }
    }

    public static class FrameworkUtil
    {
        /// <summary>
        /// The file version of the running framework's core library.
        /// </summary>
        public static Version DetectVersion()
        {
            var attribute = (AssemblyFileVersionAttribute) Attribute.GetCustomAttribute(
                typeof(object).Assembly, typeof(AssemblyFileVersionAttribute));
            return new Version(attribute.Version);
        }
    }

    public static class ConsoleUtil
    {
        /// <summary>
        /// Ctrl-C sets the returned handle instead of ending the process, until the lifetime ends.
        /// </summary>
        public static WaitHandle AddCancelHandler(Lifetime lifetime)
        {
            var waiter = new ManualResetEvent(false);
            ConsoleCancelEventHandler handler = (sender, args) =>
                {
                    args.Cancel = true;
                    waiter.Set();
                };
            Console.CancelKeyPress += handler;
            lifetime.AddDispose(waiter);
            lifetime.AddAction(() => Console.CancelKeyPress -= handler);
            return waiter;
        }
    }

    public sealed class CommandLineOption
    {
        private readonly string myName;
        private readonly string myValue;
        private readonly char mySuffix;

        internal CommandLineOption(string text)
        {
            int equals = text.IndexOf('=');
            char last = text[text.Length - 1];
            if (equals >= 0)
            {
                myName = text.Substring(0, equals);
                myValue = text.Substring(equals + 1);
            }
            else if (text.Length > 1 && (last == '+' || last == '-'))
            {
                myName = text.Substring(0, text.Length - 1);
                mySuffix = last;
            }
            else
                myName = text;
        }

        public bool NoneValue
        {
            get { return myValue == null && mySuffix == '\0'; }
        }

        public string StringValue
        {
            get
            {
                if (myValue == null)
                    throw new ApplicationException(string.Format("Option '{0}' requires a value", myName));
                return myValue;
            }
        }

        public bool BooleanValue
        {
            get
            {
                if (myValue != null)
                    throw new ApplicationException(string.Format("Option '{0}' takes '+' or '-'", myName));
                return mySuffix != '-';
            }
        }

        public bool MatchIgnoreCase(params string[] names)
        {
            return names.Any(name => string.Equals(name, myName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class CommandLineParseUtil
    {
        /// <summary>
        /// Calls back once per option ('/' first), in order; returns the other arguments.
        /// </summary>
        public static string[] Parse(string[] args, Action<CommandLineOption> callback)
        {
            var rest = new List<string>();
            foreach (var arg in args ?? new string[0])
            {
                if (arg.Length > 1 && arg[0] == '/')
                    callback(new CommandLineOption(arg.Substring(1)));
                else
                    rest.Add(arg);
            }
            return rest.ToArray();
        }
    }

    public interface ILogger
    {
        void Verbose(string text);
        void Info(string format, params object[] args);
        void Error(Exception exception);

        /// <summary>
        /// Runs the action; what it throws is logged and swallowed.
        /// </summary>
        void CatchIgnore(Action action);
    }

    public sealed class Logger : ILogger
    {
        private readonly string myCategory;

        private Logger(string category)
        {
            myCategory = category;
        }

        public static ILogger GetLogger(Type type)
        {
            return new Logger(type.FullName);
        }

        public void Verbose(string text)
        {
            LogManager.Instance.Write(LoggingLevel.Verbose, myCategory, text);
        }

        public void Info(string format, params object[] args)
        {
            LogManager.Instance.Write(LoggingLevel.Info, myCategory, string.Format(format, args));
        }

        public void Error(Exception exception)
        {
            LogManager.Instance.Write(LoggingLevel.Error, myCategory,
                exception.GetType().FullName + ": " + exception.Message);
        }

        public void CatchIgnore(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        }
    }
}
