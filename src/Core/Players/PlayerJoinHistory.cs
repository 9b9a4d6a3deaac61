/*
 * Keeps a persistent record of each account that has joined, with its last known name and the UTC
 * ticks of its latest session start, and maps live session objects to the account each one
 * reported. Observe, Depart and ClearOnline change only memory and bump Revision. Flush loads the
 * file once, merging it under what was already observed, then rewrites it through a temp file
 * whenever entries are dirty. Rows reports every known account as online or previous.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HeimKit.Core.Control;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players;

/// <summary>
/// Mod-owned visit history belonging to this server profile. It records who
/// actually joined this server instance, independently of the game's per-world
/// characters, and is never written back to the game's own map or world data.
/// </summary>
internal sealed class PlayerJoinHistory
{
    private readonly string _path;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Keyed by normalized account id; At holds DateTime.UtcNow ticks from the latest session that
    /// mapped to this id.
    /// </summary>
    private readonly Dictionary<string, (string Name, long At)> _visits = new Dictionary<string, (string, long)>(StringComparer.Ordinal);
    /// <summary>
    /// Maps a caller-supplied session object to the account id it last reported, so a blank account
    /// can reuse it and Rows can tell who is online.
    /// </summary>
    private readonly Dictionary<object, string> _online = new Dictionary<object, string>();
    private bool _loaded, _dirty;
    /// <summary>
    /// Earliest time Flush may run after a storage failure; zero at first, so the first Flush is
    /// never delayed.
    /// </summary>
    private float _retry;
    /// <summary>
    /// Incremented whenever Rows could yield different output: visits or online sessions changed,
    /// or the file was loaded.
    /// </summary>
    internal long Revision { get; private set; }

    internal PlayerJoinHistory(string directory, ManualLogSource log)
    {
        _path = Path.Combine(directory, "heimkit.players");
        _log = log;
    }

    internal void Observe(object session, string account, string name)
    {
        _online.TryGetValue(session, out var oldIdentity);
        // A purely decimal id such as "7656" becomes "Steam_7656"; the digit check rejects forms
        // ulong.TryParse accepts, such as a leading plus or surrounding spaces.
        if (ulong.TryParse(account, out _) && account.All(c => c is >= '0' and <= '9'))
        {
            account = "Steam_" + account;
        }

        if (string.IsNullOrWhiteSpace(account))
        {
            // Without an account the session keeps the id it already has, or gets a fresh
            // session-scoped id that CanBan refuses.
            account = oldIdentity ?? "session:" + Guid.NewGuid().ToString("N");
        }
        var sessionChanged = oldIdentity != account;
        _visits.TryGetValue(account, out var visit);
        // Same session and account with an equal or empty name leaves nothing to record, so
        // Revision and the dirty flag stay untouched.
        if (!sessionChanged && (visit.Name == name || name.Length == 0))
        {
            return;
        }

        _online[session] = account;
        // An empty name keeps the stored one, and a new entry's null name becomes empty; the
        // timestamp moves only when the session newly maps to this account, so a rename keeps the
        // join time.
        _visits[account] = (name.Length > 0 ? name : visit.Name ?? "",
            sessionChanged ? DateTime.UtcNow.Ticks : visit.At);
        _dirty = true;
        Revision++;
    }

    internal void Depart(object session)
    {
        if (_online.Remove(session)) Revision++;
    }

    internal void ClearOnline()
    {
        _online.Clear();
        Revision++;
    }

    internal bool CanBan(string id)
        => _visits.ContainsKey(id) && !id.StartsWith("session:", StringComparison.Ordinal);

    internal IEnumerable<ModerationRow> Rows()
    {
        var online = new HashSet<string>(_online.Values, StringComparer.Ordinal);
        foreach (var p in _visits)
        {
            yield return new ModerationRow(
                online.Contains(p.Key) ? RosterGroup.Online : RosterGroup.Previous, p.Key, p.Value.Name);
        }
    }

    internal void Flush(float now)
    {
        // Because && binds before ||, this skips when loaded with nothing to save, and also skips
        // while the retry delay runs, even before the first load.
        if (_loaded && !_dirty || now < _retry) return;
        try
        {
            if (!_loaded)
            {
                if (File.Exists(_path))
                {
                    foreach (var line in File.ReadAllLines(_path))
                    {
                        var fields = line.Split('\t', StringSplitOptions.None);
                        // NumberStyles.None admits only plain digits; any malformed line sends the
                        // whole load to the catch, leaving _loaded false so the file is read again
                        // after the delay.
                        if (fields.Length != 3 || !long.TryParse(fields[2], NumberStyles.None,
                                CultureInfo.InvariantCulture, out var at))
                            throw new InvalidDataException("Invalid player history record.");
                        var id = Decode(fields[0]);
                        var name = Decode(fields[1]);
                        // Entries observed before loading win; the file only fills in a missing
                        // name and never replaces the in-memory join time.
                        if (!_visits.TryGetValue(id, out var existing))
                        {
                            _visits.Add(id, (name, at));
                        }
                        else if (existing.Name.Length == 0)
                        {
                            _visits[id] = (name, existing.At);
                        }
                    }
                }
                _loaded = true;
                Revision++;
            }
            if (!_dirty) return;
            // Writing a temp file and then replacing the real one keeps the previous history
            // intact if the write fails partway.
            var temp = _path + ".tmp";
            File.WriteAllLines(temp,
                _visits.Select(p => Encode(p.Key) + "\t" + Encode(p.Value.Name) + "\t"
                    + p.Value.At.ToString(CultureInfo.InvariantCulture)));
            if (File.Exists(_path)) File.Replace(temp, _path, null);
            else File.Move(temp, _path);
            _dirty = false;
        }
        catch (Exception ex)
        {
            // _dirty stays set, so after sixty seconds the next Flush retries the load or save
            // that failed.
            _retry = now + 60f;
            DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control,
                "Player history storage is unavailable. Retrying in one minute.",
                level: LogLevel.Warning, exception: ex);
        }
    }

    /// <summary>
    /// Base64 keeps tabs and line breaks inside ids or names from breaking the tab-separated,
    /// one-record-per-line format.
    /// </summary>
    private static string Encode(string value)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    private static string Decode(string value)
        => Encoding.UTF8.GetString(Convert.FromBase64String(value));
}
