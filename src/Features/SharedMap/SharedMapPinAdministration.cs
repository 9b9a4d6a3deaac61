/*
 * Runs administrative pin commands read from a per-world request file and scans cartography table
 * records a little at a time across ticks. Tick polls the file at most once per second while idle.
 * ReadRequest validates a find, remove or allow command, deletes the file, and then either starts
 * a lookup by exact pin name or saves a rule and starts a sweep that passes each table to the
 * reconcile callback. The chunk list, cursor and counters are shared across ticks until Complete
 * or Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;
namespace HeimKit.Features.SharedMap;
/// <summary>Administrative lookup and cleanup of shared pins on cartography tables.</summary>
internal sealed class SharedMapPinAdministration : IDisposable
{
    readonly ZDOMan _world;
    readonly int _size;
    readonly string _request;
    readonly ManualLogSource _logger;
    readonly Func<int> _budget;
    readonly Action<ZDO> _reconcile;
    readonly List<ZDO> _tables = new();
    readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    readonly ScheduleToken _nextPoll = new();
    /// <summary>
    /// _sector is iteration state handed to the world by ref between chunk fetches, _cursor indexes
    /// _tables, and the two counters feed the completion summary.
    /// </summary>
    int _sector, _cursor, _examined, _invalid;
    /// <summary>
    /// _warned keeps a repeatedly failing request to one warning until a poll succeeds.
    /// </summary>
    bool _lastChunk, _sweep, _warned;
    /// <summary>
    /// Non-null means a lookup is running; ReadRequest resets before setting either this or _sweep,
    /// so at most one scan kind runs at a time.
    /// </summary>
    string? _find;
    /// <summary>Gets saved removal rules available to synchronization callers.</summary>
    public SharedMapPinRemovals Removals { get; }
    public SharedMapPinAdministration(ZDOMan world, int size, string directory, long worldId,
        ManualLogSource logger, Func<int> budget, Action<ZDO> reconcile)
    {
        _world=world;_size=size;_logger=logger;_budget=budget;_reconcile=reconcile;
        Removals=new(directory,worldId);Removals.Load();
        // The world id is formatted as 16 invariant hex digits, the same naming scheme the rule
        // file uses.
        _request=Path.Combine(directory,"world-"+worldId.ToString("X16",
            System.Globalization.CultureInfo.InvariantCulture)+".pin-admin.request");
    }
    /// <summary>Processes one scan budget.</summary>
    public void Tick(float now)
    {
        // The poll is postponed before reading, so a bad file is retried at most once per second;
        // a poll that finds no file also counts as success and re-arms the warning.
        if(_find==null&&!_sweep&&_nextPoll.Ready(now))
        { _nextPoll.Postpone(now,1f);try{ReadRequest();_warned=false;}catch(Exception ex){if(!_warned)Write("Could not process pin-administration request: "+
            ex.Message,LogLevel.Warning);_warned=true;} }
        if(_find==null&&!_sweep) return;
        try
        {
            // Once the current chunk is used up, the next one is fetched unless the previous fetch
            // was flagged as the last, in which case the scan ends.
            if(_cursor>=_tables.Count)
            { if(_lastChunk) { Complete();return;} _tables.Clear();_cursor=0;
                _lastChunk=_world.GetAllZDOsWithPrefabIterative("piece_cartographytable",_tables,ref _sector);
                // An oversized chunk throws to the outer catch, which logs an error and resets all
                // scan state.
                if(_tables.Count>65536) throw new InvalidDataException("Cartography scan candidate limit exceeded."); }
            // The budget is read on every iteration; zero or a negative value processes nothing
            // this tick while keeping the scan open.
            for(int n=0;n<_budget()&&_cursor<_tables.Count;n++)
            {   ZDO zdo=_tables[_cursor++];
                // Only valid records with the table prefab are counted as examined.
                if(!zdo.IsValid()||zdo.GetPrefab()!=SharedMapController.TablePrefab) continue;_examined++;
                // Pins are parsed even during a sweep, so a table whose data fails to parse is
                // counted as malformed and is not reconciled. Only IO, invalid-data and argument
                // errors are caught here; anything else stops the whole scan.
                try
                {   IReadOnlyList<MapPin> pins=SharedMapTableData.ReadPins(_size,
                        zdo.GetByteArray(ZDOVars.s_data,null),false);
                    if(_sweep) _reconcile(zdo);
                    else foreach(MapPin pin in pins)
                        if(string.Equals(pin.Name,_find,StringComparison.Ordinal))
                        {   string id=SharedMapPinRemovals.Identity(pin);
                            // Identical pins on several tables share one identity and are reported
                            // once.
                            if(!_reported.Add(id)) continue;
                            // Adding the 65th distinct identity ends the lookup, and Complete caps
                            // the reported count at 64.
                            if(_reported.Count>64)
                            { Write("Pin lookup stopped after 64 distinct results; additional matches exist.",LogLevel.Info);Complete();return; }
                            Write("Table pin "+id+": "+Display(pin.Name)+"; icon "+pin.Icon+"; XYZ "+
                                pin.X.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+", "+
                                pin.Y.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+", "+
                                pin.Z.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"; owner "+
                                pin.Owner.ToString(System.Globalization.CultureInfo.InvariantCulture)+".",LogLevel.Info);
                        }
                }catch(Exception ex) when(ex is IOException or InvalidDataException or ArgumentException) { _invalid++; }
            }
            // This finishes in the same tick that processes the final entries, rather than waiting
            // for the next call.
            if(_lastChunk&&_cursor>=_tables.Count) Complete();
        } catch(Exception ex) { DiagnosticLog.Write(_logger,"SharedMap",
            SharedMapLogTopics.Tables,"Pin administration stopped; saved removal rules are retained.",default,LogLevel.Error,exception:ex);Reset(); }
    }
    /// <summary>Reads and strictly validates one request file.</summary>
    void ReadRequest()
    {
        if(!File.Exists(_request)) return;
        string? value;
        using(FileStream stream=new(_request,FileMode.Open,FileAccess.Read,FileShare.Read))
        {
            // The strict UTF-8 decoder throws on invalid bytes. Any exception escapes to Tick as a
            // warning and leaves the file in place for the next poll.
            if(stream.Length<1||stream.Length>4096) throw new
                InvalidDataException("Request must contain one command of at most 4096 bytes.");
            using StreamReader reader=new(stream,new System.Text.UTF8Encoding(false,true));value=reader.ReadToEnd().Trim();
        }
        int separator=value.IndexOf(' ');
        // After trimming, a single line with a command word before the first space is required;
        // "find" alone fails because it has no space.
        if(separator<1||value.IndexOfAny(new[]{'\r','\n'})>=0) throw new InvalidDataException(
            "Use find <exact label>, remove <pin ID>, or allow <pin ID>.");
        string command=value.Substring(0,separator),argument=value.Substring(separator+1).Trim();
        bool find=command=="find",remove=command=="remove",allow=command=="allow";
        // find accepts any non-empty label, while remove and allow need a full lowercase 64-digit
        // id. For example, "remove ABC" is rejected.
        if(argument.Length==0||!find&&(!remove&&!allow||!SharedMapPinRemovals.ValidId(argument)))
            throw new InvalidDataException("Use find <exact label>, remove <pin ID>, or allow <pin ID>.");
        // The file is deleted before the command acts, so each request runs once; Reset drops any
        // earlier scan state.
        File.Delete(_request);Reset();
        if(find){_find=argument;Write("Looking up table pins named "+Display(argument)+".",LogLevel.Info);return;}
        bool changed=Removals.Set(argument,remove);
        Write((remove?"Removal rule enabled for pin ":"Future uploads allowed for pin ")+argument+
            (changed?".":" (already configured)."),LogLevel.Info);if(remove) _sweep=true;
    }
    /// <summary>
    /// The label is cut to 128 characters, control characters become spaces, and quotes are
    /// escaped. For example, a"b is shown as "a\"b".
    /// </summary>
    static string Display(string value)=>"\""+new string(value.Take(128).Select(c=>
        char.IsControl(c)?' ':c).ToArray()).Replace("\"","\\\"")+"\"";
    void Complete()
    { Write((_sweep?"Selected-pin cleanup sweep completed":
            "Pin lookup completed with "+Math.Min(64,_reported.Count)+" distinct matches")+
            "; examined "+_examined+" table records"+(_invalid==0?".":"; skipped "+_invalid+" malformed tables."),
            LogLevel.Info);Reset(); }
    void Write(string message,LogLevel level=LogLevel.Info)=>DiagnosticLog.Write(_logger,"SharedMap",
        message,level);
    void Reset(){_tables.Clear();_reported.Clear();_find=null;_sweep=_lastChunk=false;_sector=_cursor=_examined=_invalid=0;}
    /// <summary>Releases scan state; saved rules remain on disk.</summary>
    public void Dispose() => Reset();
}
/// <summary>Deterministic pin multiset comparison for separated table rewrites.</summary>
public static class SharedMapPinChanges
{
    /// <summary>Returns additions, removals, and updates without turning a pure reorder into changes.</summary>
    public static MapPinChanges Compare(IReadOnlyList<MapPin> before,IReadOnlyList<MapPin> after)
    {
        // Before-pins are queued by identity plus checked state and author, so several identical
        // pins are matched one for one.
        Dictionary<(string,bool,string),Queue<MapPin>> prior=new();
        foreach(MapPin pin in before)
        { var key=(SharedMapPinRemovals.Identity(pin),pin.Checked,pin.Author);if(!prior.TryGetValue(key,
                out Queue<MapPin>? queue)) prior.Add(key,queue=new());queue.Enqueue(pin); }
        List<(string Identity,MapPin Pin)> unmatched=new();
        // An after-pin consumes an exact match if one remains; otherwise it stays unmatched.
        foreach(MapPin pin in after)
        { string identity=SharedMapPinRemovals.Identity(pin);if(prior.TryGetValue((identity,pin.Checked,pin.Author),out Queue<MapPin>? queue)&&
                queue.Count>0) queue.Dequeue();else unmatched.Add((identity,pin)); }
        // Unconsumed before-pins are regrouped by identity alone, so a pin whose only change is
        // checked state or author can still be paired.
        Dictionary<string,Queue<MapPin>> leftover=new();
        foreach(var entry in prior)
        { if(entry.Value.Count==0) continue;if(!leftover.TryGetValue(entry.Key.Item1,
                out Queue<MapPin>? queue)) leftover.Add(entry.Key.Item1,queue=new());
            foreach(var pin in entry.Value) queue.Enqueue(pin); }
        MapPinChanges changes=new();
        // Example: before [A unchecked], after [A checked] gives one update (A, A checked). Before
        // [A, B], after [B, A] gives no changes.
        foreach((string identity,MapPin pin) in unmatched)
            if(leftover.TryGetValue(identity,out Queue<MapPin>? queue)&&queue.Count>0)
                changes.Updated.Add((queue.Dequeue(),pin));else changes.Added.Add(pin);
        foreach(Queue<MapPin> queue in leftover.Values) changes.Removed.AddRange(queue);return changes;
    }
}
