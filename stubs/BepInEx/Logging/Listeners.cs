// Stand-in for the mod loader's two log outputs: the console and LogOutput.log in the loader's folder.
using System.Text;
using BepInEx.Configuration;

namespace BepInEx.Logging
{
    public class ConsoleLogListener : ILogListener
    {
        // [Logging.Console] LogLevels in the loader's settings file, bound by the first listener made.
        // Plug-ins read it by reflection under this name, so the name and type must stay as they are.
        static ConfigEntry<LogLevel> ConfigConsoleDisplayedLevel;
        static readonly object ConsoleLock = new object();

        public ConsoleLogListener()
        {
            ConfigConsoleDisplayedLevel = ConfigFile.CoreConfig.Bind("Logging.Console", "LogLevels",
                LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info,
                "Log levels shown in the console.");
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            LogLevel shown = ConfigConsoleDisplayedLevel?.Value ?? LogLevel.All;
            if ((eventArgs.Level & shown) == 0) return;
            lock (ConsoleLock) Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    public class DiskLogListener : ILogListener
    {
        public LogLevel DisplayedLogLevel { get; set; }
        public TextWriter LogWriter { get; }

        // localPath is taken from Paths.BepInExRootPath; the file is flushed after every line.
        public DiskLogListener(string localPath = "LogOutput.log",
            LogLevel displayedLogLevel = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info,
            bool appendLog = false)
        {
            DisplayedLogLevel = displayedLogLevel;
            string path = Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var stream = new FileStream(path, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            LogWriter = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            LogWriter.WriteLine(eventArgs.ToString());
        }

        public void Dispose() => LogWriter.Dispose();
    }
}
