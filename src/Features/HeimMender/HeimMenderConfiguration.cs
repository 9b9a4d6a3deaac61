/*
 * Reloads the [HeimMender] section of the BepInEx config file into the bound settings while the
 * game runs. A FileSystemWatcher and a timestamp poll that runs at most once a second both record
 * a change time in _changed. Tick reads the file only once that mark is at least a second old. It
 * parses the section and checks each known key for type and range, then assigns the values only
 * after every one of them has passed. Any error leaves the settings as they were and is logged
 * once per distinct message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Scheduling;
using static HeimKit.Core.Diagnostics.CoreLogTopics;
using static HeimKit.Core.Diagnostics.DiagnosticLog;
using static HeimKit.Core.World.PlayerWorldScope;

namespace HeimKit.Features.HeimMender
{
    internal sealed class HeimMenderConfiguration : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly HeimMenderSettings _settings;
        private readonly ManualLogSource _log;
        private FileSystemWatcher? _watcher;
        /// <summary>
        /// UTC ticks of the latest detected change, with 0 meaning nothing is pending. Watcher
        /// threads write it, so every access goes through Interlocked.
        /// </summary>
        private long _changed;
        private DateTime _stamp;
        private readonly ScheduleToken _nextPoll = new();
        /// <summary>
        /// Holds the last warning so repeats are not logged; a successful reload clears it, so the
        /// same error is reported again if it returns later.
        /// </summary>
        private string _lastError = "";
        public HeimMenderConfiguration(ConfigFile config, HeimMenderSettings settings, ManualLogSource log)
        {
            _config = config; _settings = settings; _log = log;
            // Taken at construction so the first poll does not treat the existing file as changed.
            _stamp = File.GetLastWriteTimeUtc(config.ConfigFilePath);
            try
            {
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(config.ConfigFilePath)!,
                    Path.GetFileName(config.ConfigFilePath));
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
                _watcher.Changed += Changed;
                _watcher.Created += Changed;
                _watcher.Renamed += Renamed;
                // A watcher error also records a change, forcing a re-read so a lost notification
                // cannot hide an edit.
                _watcher.Error += (_, _) => Interlocked.Exchange(ref _changed, DateTime.UtcNow.Ticks);
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception error)
            {
                _watcher?.Dispose();
                _watcher = null;
                Report("File watcher unavailable; timestamp polling remains active: " + error.Message);
            }
        }
        private void Changed(object sender, FileSystemEventArgs args) =>
            Interlocked.Exchange(ref _changed, DateTime.UtcNow.Ticks);
        private void Renamed(object sender, RenamedEventArgs args) => Changed(sender, args);
        public void Tick(float now)
        {
            if (!_nextPoll.Ready(now)) return;
            _nextPoll.Postpone(now, 1f);
            try
            {
                var stamp = File.GetLastWriteTimeUtc(_config.ConfigFilePath);
                // A new timestamp only records the change and returns, so the file is read on a
                // later poll once the mark is at least one second old, which gives the writer time
                // to finish.
                if (stamp != _stamp)
                {
                    _stamp = stamp; Interlocked.Exchange(ref _changed, DateTime.UtcNow.Ticks);
                    return;
                }
                long observed = Interlocked.Read(ref _changed);
                if (observed == 0 || DateTime.UtcNow.Ticks - observed < TimeSpan.TicksPerSecond)
                    return;
                // Clears the mark only if no newer event arrived after the read above; if one did,
                // the reload waits for that event to age.
                if (Interlocked.CompareExchange(ref _changed, 0, observed) != observed) return;
                var fileInfo = new FileInfo(_config.ConfigFilePath);
                if (!fileInfo.Exists || fileInfo.Length > 1048576)
                    throw new InvalidDataException("Config missing or exceeds 1 MiB.");
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                bool section = false;
                // Section headers switch reading on only for [HeimMender]; blank and # lines are
                // skipped. A line is split at its first '=', so values may contain '='. A line
                // with no key before '=' throws, and so does a repeated key.
                foreach (string raw in File.ReadAllLines(fileInfo.FullName))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("["))
                    {
                        section = line == "[HeimMender]"; continue;
                    }
                    if (!section || line.Length == 0 || line.StartsWith("#"))
                        continue;
                    int equals = line.IndexOf('=');
                    if (equals <= 0) throw new InvalidDataException("Malformed HeimMender setting.");
                    string key = line.Substring(0, equals).Trim();
                    if (values.ContainsKey(key))
                        throw new InvalidDataException("Duplicate setting: " + key);
                    values.Add(key, line.Substring(equals + 1).Trim());
                }
                var changes = new List<(ConfigEntryBase Entry, object Value)>();
                // Only keys that match a bound entry are read; unknown keys are ignored. bool and
                // numbers are parsed strictly with the invariant culture, and other types take the
                // raw text. A single bad value rejects the whole reload before anything is
                // assigned.
                foreach (var entry in _settings.Entries)
                    if (values.TryGetValue(entry.Definition.Key, out string? raw))
                    {
                        object parsed;
                        if (entry.SettingType == typeof(bool)) parsed = bool.Parse(raw);
                        else if (entry.SettingType == typeof(int))
                            parsed = int.Parse(raw, CultureInfo.InvariantCulture);
                        else if (entry.SettingType == typeof(float))
                        {
                            var number = float.Parse(raw, CultureInfo.InvariantCulture);
                            if (!Finite(number))
                                throw new FormatException("Nonfinite " + entry.Definition.Key);
                            parsed = number;
                        }
                        else parsed = raw;
                        if (entry.Description.AcceptableValues != null &&
                            !entry.Description.AcceptableValues.IsValid(parsed))
                            throw new FormatException("Out of range: " +
                                entry.Definition.Key);
                        // Only values that differ from the current ones are queued, so the count
                        // logged below counts real changes.
                        if (!Equals(parsed, entry.BoxedValue))
                            changes.Add((entry, parsed));
                    }
                bool saveOnSet = _config.SaveOnConfigSet;
                try
                {
                    // Saving on set is turned off while values are assigned, so the file being
                    // read is not written back, and the setting is restored in finally.
                    _config.SaveOnConfigSet = false;
                    foreach (var (entry, parsed) in changes) entry.BoxedValue = parsed;
                }
                finally { _config.SaveOnConfigSet = saveOnSet; }
                if (changes.Count > 0)
                    Write(_log, "HeimMender","Reloaded " + changes.Count + " settings.", LogLevel.Info);
                _lastError = "";
            }
            catch (Exception error) { Report("Configuration reload rejected; keeping current settings: " + error.Message); }
        }
        private void Report(string message)
        {
            if (message == _lastError) return;
            _lastError = message; Write(_log, "HeimMender",message, LogLevel.Warning);
        }
        /// <summary>
        /// Only the watcher needs releasing; the poll token and the settings belong to nothing else
        /// here.
        /// </summary>
        public void Dispose() { _watcher?.Dispose(); _watcher = null; }
    }
}
