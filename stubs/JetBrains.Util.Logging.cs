// Stand-in for the maker's JetBrains.Util.Logging: a log configured by an XML file whose root
// element names the log file ("file") and the lowest level written ("level").
using System;
using System.IO;
using System.Xml;

namespace JetBrains.Util.Logging
{
    public enum LoggingLevel
    {
        Verbose,
        Info,
        Error
    }

    public sealed class LogSubconfiguration
    {
        public static readonly LogSubconfiguration Default = new LogSubconfiguration();
    }

    public sealed class LogManager
    {
        public static readonly LogManager Instance = new LogManager();

        private readonly object myLock = new object();
        private string myFile;
        private LoggingLevel myLevel;

        /// <summary>
        /// Without the configuration file nothing is written; a relative log file name is taken
        /// from the configuration's folder.
        /// </summary>
        public void Initialize(FileSystemPath configuration, LogSubconfiguration subconfiguration)
        {
            if (!File.Exists(configuration.FullPath))
                return;
            var document = new XmlDocument();
            document.Load(configuration.FullPath);
            var level = document.DocumentElement.GetAttribute("level");
            lock (myLock)
            {
                myLevel = level.Length == 0 ? LoggingLevel.Info : (LoggingLevel) Enum.Parse(typeof(LoggingLevel), level, true);
                myFile = Path.Combine(configuration.Directory.FullPath, document.DocumentElement.GetAttribute("file"));
            }
        }

        internal void Write(LoggingLevel level, string category, string text)
        {
            lock (myLock)
            {
                if (myFile != null && level >= myLevel)
                    File.AppendAllText(myFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}",
                        DateTime.Now, level, category, text, Environment.NewLine));
            }
        }
    }
}
