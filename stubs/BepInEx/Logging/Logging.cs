// Stand-in for the mod loader's logging core: levels, log sources, the listener interface and the
// static Logger that hands every logged event to each registered listener.
using System.Collections;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        // One log line, e.g. "[Info   :   HeimKit] Started."
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    // A listener picks which levels it shows; the built-in ones drop levels outside their filter.
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            // Unlike BepInEx, where only sources added to Logger.Sources reach the listeners, this
            // stub hands every event to them directly, even from a source that was never added or
            // is already disposed.
            Logger.Dispatch(this, args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new LockedCollection<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new LockedCollection<ILogSource>();

        static ManualLogSource _loader;
        // The loader's own messages (loading plug-ins, unreadable settings).
        internal static ManualLogSource LoaderSource => _loader ??= CreateLogSource("Loader");

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        // A failing listener does not stop the others or the caller.
        internal static void Dispatch(object sender, LogEventArgs args)
        {
            foreach (ILogListener listener in Listeners)
            {
                try { listener.LogEvent(sender, args); }
                catch (Exception) { }
            }
        }

        // A thread-safe collection whose enumeration walks a snapshot.
        sealed class LockedCollection<T> : ICollection<T>
        {
            readonly List<T> _items = new List<T>();
            public int Count { get { lock (_items) return _items.Count; } }
            public bool IsReadOnly => false;
            public void Add(T item) { lock (_items) _items.Add(item); }
            public void Clear() { lock (_items) _items.Clear(); }
            public bool Contains(T item) { lock (_items) return _items.Contains(item); }
            public void CopyTo(T[] array, int index) { lock (_items) _items.CopyTo(array, index); }
            public bool Remove(T item) { lock (_items) return _items.Remove(item); }
            public IEnumerator<T> GetEnumerator() { T[] copy; lock (_items) copy = _items.ToArray(); return ((IEnumerable<T>)copy).GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
