/*
 * Every line is sent to the log source at Debug level. It is also written straight into each disk
 * listener that filters Debug out, or into the private file when there is no disk listener at all.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace HeimKit.Client;

/// <summary>
/// Uses BepInEx' active disk log when present and otherwise keeps a private
/// asynchronous log file. No C# stream is open while diagnostics are disabled.
/// </summary>
internal sealed class ClientTraceWriter(ManualLogSource log, string file) : IDisposable
{
    private StreamWriter? _fallback;

    internal void Write(string message)
    {
        var entry = new LogEventArgs(message, LogLevel.Debug, log);
        var wrote = false;
        foreach (var listener in Logger.Listeners)
        {
            if (listener is not DiskLogListener disk) continue;
            wrote = true;
            // A disk listener that shows Debug already gets the line from the LogDebug call below,
            // so the line is written directly only when Debug is filtered out.
            if ((disk.DisplayedLogLevel & LogLevel.Debug) == 0)
                disk.LogWriter.WriteLine(entry);
        }
        if (!wrote)
        {
            // Opened in append mode with autoflush, and only once a write finds no disk listener.
            _fallback ??= new(Path.Combine(Paths.BepInExRootPath, file), true)
            {
                AutoFlush = true,
            };
            _fallback.WriteLine(entry);
        }
        log.LogDebug(message);
    }

    public void Dispose()
    {
        _fallback?.Dispose();
        _fallback = null;
    }
}
