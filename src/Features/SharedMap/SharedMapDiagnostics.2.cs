/*
 * Turns SharedMap events into log output through a BepInEx logger. Each public method takes counts
 * or objects from the feature and writes in two tiers. Info and Warning lines are written without
 * consulting DiagnosticsEnabled and, except in InvalidTables, without using the budget. Structured
 * debug records need DiagnosticsEnabled, a slot from the inherited _budget for that event's key,
 * and DiagnosticLog.DebugAvailable, with a second record added when VerboseEnabled also holds.
 * Some methods drop repeats by remembering earlier values: DungeonPinCleanup, DungeonCatalog, and
 * the NewResult dictionaries for loot and layouts. PortalCatalog keeps a cursor across calls so
 * its samples rotate through the marker list.
 */
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Features.SharedMap.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Features.SharedMap
{
    /// <summary>
    /// Relies on _budget, DiagnosticsEnabled and VerboseEnabled from FeatureDiagnostics, which the
    /// constructor sets up through ConfigureDiagnostics before any event method is called.
    /// </summary>
    internal sealed class SharedMapDiagnostics : FeatureDiagnostics
    {
        private readonly ManualLogSource _logger;
        private readonly DebugLoggingPolicy _policy;
        /// <summary>
        /// Index of the next portal marker PortalCatalog samples. It is kept across calls, so
        /// successive passes walk the whole list instead of repeating its first entries.
        /// </summary>
        private int _portalSampleCursor;
        /// <summary>
        /// Supplies the pin name that per-pin records are limited to. It is invoked on every use,
        /// so a changed filter applies from the next event on.
        /// </summary>
        private readonly Func<string> _pinNameFilter;
        public SharedMapDiagnostics(ManualLogSource logger,DebugLoggingPolicy policy,Func<string>? pinNameFilter=null)
        {
            _logger=logger;
            _policy=policy;
            // Passes the base a lambda over policy.Enabled rather than its current value, along
            // with the logger and the feature tag every record carries.
            ConfigureDiagnostics(()=>policy.Enabled,logger,"SharedMap");
            // With no filter supplied the lambda returns a zero-length string, and the Length>0
            // checks in PinDetail and PinStateChanged then let every pin through.
            _pinNameFilter=pinNameFilter??(()=>"");
        }
        /// <summary>
        /// The Info line comes before the DiagnosticsEnabled check, so operators always learn
        /// whether a saved map was loaded or a first-run import begins. The world id, path and
        /// pixel count follow only as a debug record.
        /// </summary>
        public void StoreOpened(bool loaded,long world,string path,int pixels)
        {
            DiagnosticLog.Write(_logger,"SharedMap",loaded
                ?$"Loaded existing community map with {pixels} explored pixels; first-run table import skipped."
                :"No saved community map found; starting first-run cartography table import before player capture." ,LogLevel.Info);
            if(!DiagnosticsEnabled)return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",SharedMapLogTopics.Save,
                "Selected community map storage.",new(string,object)[]{
                    ("world_uid",world),("map_path",path),("loaded_existing",loaded),
                    ("explored_pixels_loaded",pixels)});
        }
        /// <summary>
        /// Each Info line appears only for a nonzero count. For example, 0 runestones, 0 spawners
        /// and 2 retired writes only the destruction line.
        /// </summary>
        public void LandmarkResults(int runestones,int spawners,int retired)
        {
            if(runestones+spawners>0)DiagnosticLog.Write(_logger,"SharedMap",
                $"Discovered {runestones} runestones and {spawners} recurring spawner sources.",LogLevel.Info);
            if(retired>0)DiagnosticLog.Write(_logger,"SharedMap",
                $"Recorded confirmed destruction of {retired} discovered spawner sources.",LogLevel.Info);
        }
        /// <summary>
        /// Last (sources, pins) pair DungeonPinCleanup received. It is null until the first call.
        /// </summary>
        private (int Sources,int Pins)? _lastDungeonCleanup;
        public void DungeonPinCleanup(int sources,int pins)
        {
            var value=(sources,pins);
            // The pair is remembered before the zero, enablement and budget checks. A repeat
            // therefore stays silent even if its first occurrence was dropped. For example, (2,1)
            // refused by the budget and then (2,1) again logs nothing until the pair changes.
            if(_lastDungeonCleanup is{} previous&&previous==value)return;
            _lastDungeonCleanup=value;
            // A (0,0) pair is stored as the last value but never logged.
            if(sources+pins==0||!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,
                "dungeon_pin_cleanup",6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Dungeons,"Prepared cleanup of obsolete dungeon publications.",
                new(string,object)[]{
                    ("nearby_sources_suppressed",sources),("obsolete_uploaded_pins",pins),
                    ("duplicate_distance_m",10f),("client_read_confirmed",false)});
        }
        public void LandmarkCatalog(int runestones,int spawners,IReadOnlyList<string>unavailable,bool runestonesEnabled,
            bool spawnersEnabled,int spawnerCandidates,string spawnerRejections)
        {
            // Both warnings bypass DiagnosticsEnabled, so an incomplete landmark catalog is
            // reported in every mode.
            if(unavailable.Count>0)DiagnosticLog.Write(_logger,"SharedMap",
                $"Skipped {unavailable.Count} incompatible runestone prefabs; review the supported game metadata.",LogLevel.Warning);
            // The spawner warning needs the feature switched on and zero registered spawner
            // families. With spawners disabled, zero families stays silent.
            if(spawnersEnabled&&spawners==0)DiagnosticLog.Write(_logger,"SharedMap",
                "Spawner markers are enabled, but no compatible physical spawner types were registered; new spawner discovery is unavailable. Enable SharedMap.DebugMode for catalog rejection details.",LogLevel.Warning);
            if(!DiagnosticsEnabled)return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",SharedMapLogTopics.Landmarks,
                "Completed the landmark prefab audit.",new(string,object)[]{
                    ("runestone_families",runestones),("spawner_families",spawners),
                    ("runestone_marker_sync",runestonesEnabled),("spawner_marker_sync",spawnersEnabled),
                    ("spawner_candidates",spawnerCandidates),("spawner_rejections",spawnerRejections),
                    ("interior_sources","omitted_without_verified_layout_and_gateway"),("pin_type",3)});
        }
        public void LandmarkEvidence(string identity,UnityEngine.Vector3 point,string reason,UnityEngine.Vector3?player=null,float?radius=null)
        {
            // The budget key includes the reason, so each reason draws on its own allowance
            // instead of one shared landmark key.
            if(!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,"landmark_"+reason,6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",SharedMapLogTopics.Landmarks,
                "Landmark source "+identity+": "+reason.Replace('_',' ')+".",new(string,object)[]{
                    ("source_id",identity),("x_m",point.x),("y_m",point.y),("z_m",point.z),
                    ("reason",reason),("sample_x_m",player?.x),("sample_z_m",player?.z),("radius_m",radius)});
            // distance_m is horizontal only, built from x and z. For example, point (10,_,0) and
            // player (13,_,4) give sqrt(9+16)=5. It is null when no player sample was passed.
            if(VerboseEnabled&&DiagnosticLog.DebugAvailable(_logger,"SharedMap",true))DiagnosticLog.Write(_logger,"SharedMap",SharedMapLogTopics.Landmarks,
                $"Landmark evidence for source {identity}.",new(string,object)[]{
                    ("distance_m",player==null?null:Math.Sqrt(Math.Pow(point.x-player.Value.x,2)+Math.Pow(point.z-player.Value.z,2))),
                    ("client_read_confirmed",false)});
        }
        public void Bootstrapped(int tables,int imported,int invalid,int pixels)
        {
            // The summary is always written. The invalid-payload warning is added only when
            // invalid is positive.
            DiagnosticLog.Write(_logger,"SharedMap",
                $"Initialized community map from {imported} of {tables} existing cartography tables; saved {pixels} explored pixels.",LogLevel.Info);
            if(invalid>0)DiagnosticLog.Write(_logger,"SharedMap",
                $"First-run import skipped {invalid} invalid table map payloads; existing tables were preserved. Review their data and supported environment.",LogLevel.Warning);
        }
        public void Changed(int count,int removedDeaths)
        {
            // With no changed tables nothing is written, even when removedDeaths is nonzero.
            if(count==0)return;
            // Each count picks its own singular or plural noun. For example, count 1 and
            // removedDeaths 3 read "cartography table" and "death pins".
            DiagnosticLog.Write(_logger,"SharedMap",
                $"Updated shared map data for {count} cartography {(count==1?"table":"tables")}; removed {removedDeaths} shared death {(removedDeaths==1?"pin":"pins")}.",LogLevel.Info);
        }
        public void InvalidTables(float now,int count,bool incoming)
        {
            // Gated only by the budget, not by DiagnosticsEnabled. Separate keys throttle incoming
            // rejections and local skips independently.
            if(count==0||!_budget.Reserve(now,incoming?"rejected_incoming":"invalid_tables"))return;
            DiagnosticLog.Write(_logger,"SharedMap",incoming
                ?$"Rejected {count} invalid incoming table map {(count==1?"field":"fields")}; prior data was retained. Review the table data and supported environment."
                :$"Skipped {count} unsupported or invalid cartography {(count==1?"table":"tables")}; existing data was preserved. Review the table data and supported game environment.",LogLevel.Warning);
        }
        public void Report(float now,SharedMapExploration exploration,int players,
            int tables,int prepared,bool markerSync,int portalCount,long playerPixels,
            long tablePixels)
        {
            // One summary per granted "summary" slot. The verbose follow-up adds the portal sync
            // flag and the pixel counts added from players and from tables.
            if(!DiagnosticsEnabled||!_budget.Reserve(now,"summary"))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                CoreLogTopics.Scope,
                "Observed community exploration and table reconciliation in the last minute.",new(string,object)[]{
                    ("radius_m",exploration.Radius),("pixel_size_m",exploration.PixelSize),("grid_size",exploration.Size),
                    ("sample_interval_s",exploration.Interval),("explored_pixels",exploration.ExploredPixels),
                    ("usable_players",players),("table_candidates",tables),
                    ("tables_prepared",prepared)});
            if(VerboseEnabled&&DiagnosticLog.DebugAvailable(_logger,"SharedMap",true))DiagnosticLog.Write(_logger,"SharedMap",
                CoreLogTopics.Scope,
                "Exploration and portal marker evidence for the last minute.",new(string,object)[]{
                    ("portal_marker_sync",markerSync),("eligible_portal_markers",portalCount),
                    ("player_pixels_added_controller",playerPixels),
                    ("table_pixels_added_controller",tablePixels)});
        }
        public void Saved(float now,int pixels)
        {
            if(!DiagnosticsEnabled||!_budget.Reserve(now,"saved"))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Save,"Saved community terrain.",new(string,object)[]{
                    ("explored_pixels",pixels)});
        }
        public void PortalCatalog(int registered,int eligible,IReadOnlyList<MapMarker>markers,float clusterDistance)
        {
            // The catalog record and the rotating samples below share a single "portal_catalog"
            // slot, so a refused slot suppresses both.
            if(!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,"portal_catalog"))return;
            // excluded_portals is derived as registered minus eligible. For example, 12 registered
            // and 9 eligible report 3.
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                CoreLogTopics.Scope,"Reconciled the portal catalog this pass.",new(string,object)[]{
                    ("registered_portals",registered),("eligible_explored_portals",eligible),
                    ("excluded_portals",registered-eligible),("grouped_markers",markers.Count),
                    ("cluster_distance_m",clusterDistance),
                    ("eligibility_source","persisted_community_exploration"),("pin_type",6),
                    ("pin_type_name","Icon4")});
            // At most six markers are sampled per call, and never more than the list holds, so one
            // call repeats no marker. An empty list skips the loop, so the modulo below never
            // divides by zero.
            for(int i=0;i<Math.Min(6,markers.Count);i++)
            {
                // Wrapping the cursor at each step keeps it valid if the list shrank since the
                // last call and makes the walk circular. For example, 10 markers starting at 0
                // sample 0–5 on one call, then 6,7,8,9,0,1 on the next, leaving the cursor at 2.
                _portalSampleCursor%=markers.Count;
                var marker=markers[_portalSampleCursor++];
                if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                    SharedMapLogTopics.Portals,"Observed a rotating portal publication sample.",
                    new(string,object)[]{("marker_id",marker.Identity),
                        ("name",marker.Name),("published_x_m",marker.X),
                        ("published_z_m",marker.Z),("pin_type",6),
                        ("client_read_confirmed",false)});
            }
        }
        public void PortalRemoved(string identity,string name)
        {
            // Each removal gets its own budget key, separate from catalog and publication records.
            if(!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,"portal_removals",6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Portals,"Removed a portal marker from publication state.",
                new(string,object)[]{("marker_id",identity),("old_name",name),
                    ("reason","no_longer_eligible_or_regrouped"),("client_read_confirmed",false)});
        }
        public void PortalPinConflict(string name,int type,long owner,float x,float z,bool removed)
        {
            // The message text and removed_from_table both follow removed. True means a matching
            // table pin was deleted; false means a pin was kept although it shares a generated
            // portal label.
            if(!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,"portal_pin_conflicts",6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Portals,
                removed?"Removed obsolete table pin matching a portal":"Preserved table pin shares a generated portal label",new(string,object)[]{
                    ("name",name),("preserved_pin_type",type),("owner_id",owner),("x_m",x),("z_m",z),
                    ("generated_pin_type",6),("removed_from_table",removed),
                    ("client_read_confirmed",false)});
        }
        public void PortalPublished(MapMarker? previous,MapMarker actual,MapMarker published,int slot)
        {
            if(!DiagnosticsEnabled)return;
            float now=UnityEngine.Time.unscaledTime;
            // The time is read once and used for this reservation.
            if(!_budget.Reserve(now,"portal_publications",6,true))return;
            // Offsets run in double from the previous position to the published one, and are 0 for
            // a new marker. They feed only the verbose previous_distance_m.
            double dx=previous==null?0:(double)published.X-previous.X,dz=previous==null?0:(double)published.Z-previous.Z;
            // The reason compares previous with actual. No previous gives new_marker, a different
            // name gives label_changed, and anything else is reported as position_changed.
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Portals,$"Selected publication of portal marker {published.Name}.",
                new(string,object)[]{("marker_id",actual.Identity),
                    ("reason",previous==null?"new_marker":previous.Name!=actual.Name
                        ?"label_changed":"position_changed"),
                    ("old_name",previous?.Name),("new_name",published.Name),
                    ("slot",slot),("actual_x_m",actual.X),("actual_z_m",actual.Z),
                    ("published_x_m",published.X)});
            // For example, a previous marker 3 m off in x and 4 m in z gives previous_distance_m
            // 5. It is null for a new marker.
            if(VerboseEnabled&&DiagnosticLog.DebugAvailable(_logger,"SharedMap",true))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Portals,$"Portal marker evidence for {published.Name}.",
                new(string,object)[]{("published_z_m",published.Z),("previous_x_m",previous?.X),
                    ("previous_z_m",previous?.Z),
                    ("previous_distance_m",previous==null?null:Math.Sqrt(dx*dx+dz*dz)),
                    ("client_read_confirmed",false)});
        }
        public void PinChanges(int size,ZDOID table,uint revision,byte[]before,byte[]after,string stage,long? sender=null,string senderName="")
        {
            // Payloads that SharedMapController.Equal reports equal return here, before any
            // parsing or use of the budget.
            if(!DiagnosticsEnabled||SharedMapController.Equal(before,after))return;
            float now=UnityEngine.Time.unscaledTime;
            try
            {
                // The comparison itself is budgeted under pin_comparisons before either payload is
                // decoded. A refused slot therefore skips the decoding cost as well as the output.
                if(!_budget.Reserve(now,"pin_comparisons",60,true))return;
                // Both payloads are read with the same size and flag, then
                // SharedMapPinChanges.Compare splits the difference into added, removed and
                // updated pins.
                var changes=SharedMapPinChanges.Compare(SharedMapTableData.ReadPins(size,before,true),
                    SharedMapTableData.ReadPins(size,after,true));
                // A payload change that alters no pin ends here without a record.
                if(!changes.Any)return;
                // The summary has its own key per stage. A refused summary still lets the per-pin
                // details below run under their own keys.
                if(_budget.Reserve(now,"pin_summary_"+stage,6,true))
                {
                    if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                        CoreLogTopics.Scope,
                        "Observed changes to the table pin list.",new(string,object)[]{
                            ("table_id",table),("data_revision",revision),("stage",stage),
                            ("added_pins",changes.Added.Count),("removed_pins",changes.Removed.Count),
                            ("updated_pins",changes.Updated.Count),
                            ("sender_peer_id",sender),("sender_character_name",CleanPinText(senderName))});
                    if(VerboseEnabled&&DiagnosticLog.DebugAvailable(_logger,"SharedMap",true))DiagnosticLog.Write(_logger,"SharedMap",
                        CoreLogTopics.Scope,$"Pin list evidence for table {table}.",
                        new(string,object)[]{("sender_role",sender==null?"unknown":"replication_peer"),
                            ("writer_confirmed",false),("omitted_debug",_budget.TakeOmitted()),
                            ("client_read_confirmed",false)});
                }
                // The filter is read once per comparison, so every pin in the batch is judged
                // against the same name.
                string filter=_pinNameFilter();
                // Details go out in the order removed, added, updated. Each passes through
                // PinDetail's own filter and budget.
                foreach(var pin in changes.Removed)PinDetail(now,table,revision,stage,"removed",pin,null,sender,senderName,filter);
                foreach(var pin in changes.Added)PinDetail(now,table,revision,stage,"added",pin,null,sender,senderName,filter);
                foreach(var change in changes.Updated)PinDetail(now,table,revision,stage,"updated",change.Current,change.Previous,sender,senderName,filter);
            }
            catch(Exception e)
            {
                // Any failure in parsing, comparing or logging becomes one budgeted record naming
                // the exception type. The inner catch discards errors from that record too, so no
                // exception leaves this block.
                try{if(_budget.Reserve(now,"pin_comparison_unavailable",1,true)&&DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                    SharedMapLogTopics.Tables,"Could not compare table pins.",new(string,object)[]{
                        ("table_id",table),("stage",stage),("error_type",e.GetType().FullName),
                        ("removal_inferred",false)});}catch{}
            }
        }
        /// <summary>
        /// Keeps at most the first 128 characters and turns control characters into spaces, so
        /// names, authors and sender names cannot split a record across lines.
        /// </summary>
        static string CleanPinText(string?value)=>new(value!.Take(128).Select(c=>char.IsControl(c)?' ':c).ToArray());
        void PinDetail(float now,ZDOID table,uint revision,string stage,string action,MapPin pin,MapPin?previous,long? sender,string senderName,string filter)
        {
            // A nonempty filter admits only pins whose name matches it exactly, with case
            // sensitivity.
            if(filter.Length>0&&!string.Equals(pin.Name,filter,StringComparison.Ordinal))return;
            // Pins whose owner SharedMapTableData.ManagedOwner accepts count as generated. The
            // flag splits budget keys and fills pin_source.
            bool generated=SharedMapTableData.ManagedOwner(pin.Owner);
            // The key joins stage, action and origin. For example, stage "merge", action "removed"
            // and a player pin give "pin_merge_removed_player", so each combination is throttled
            // separately.
            if(!_budget.Reserve(now,"pin_"+stage+"_"+action+(generated?"_generated":"_player"),6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Tables,$"Table pin {pin.Name} was {action}.",new(string,object)[]{
                    ("table_id",table),("data_revision",revision),("stage",stage),
                    ("pin_name",CleanPinText(pin.Name) ),("pin_owner_id",pin.Owner),
                    ("pin_type",pin.Icon),("x_m",pin.X ),("y_m",pin.Y )});
            // previous is passed only for updates, so previous_checked and previous_author are
            // null for added and removed pins.
            if(VerboseEnabled&&DiagnosticLog.DebugAvailable(_logger,"SharedMap",true))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Tables,$"Pin evidence for {pin.Name} on table {table}.",
                new(string,object)[]{("z_m",pin.Z),("checked",pin.Checked ),
                    ("author",CleanPinText(pin.Author)),("previous_checked",previous?.Checked),
                    ("previous_author",previous==null?null:CleanPinText(previous.Author)),
                    ("sender_peer_id",sender),("sender_character_name",CleanPinText(senderName)),
                    ("sender_role",sender==null?"unknown":"replication_peer"),
                    ("writer_confirmed",false),
                    ("pin_source",generated?"generated":"player"),
                    ("client_read_confirmed",false)});
        }
        public void TableChanged(float now,ZDOID table,uint? revision,string reason)
        {
            // A null revision is logged as null. The record also carries whatever
            // _budget.TakeOmitted returns at this point.
            if(!DiagnosticsEnabled||!_budget.Reserve(now,"table_fields",6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Tables,
                "Observed a changed table map field on the server.",new(string,object)[]{
                    ("table_id",table),("data_revision",revision),("reason",reason),
                    ("client_read_confirmed",false),("omitted_debug",_budget.TakeOmitted())});
        }
        public void PortalStateOpened(bool loaded,string path,int count)
        {if(!DiagnosticsEnabled)return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Save,"Selected portal publication state.",new(string,object)[]{
                    ("loaded_existing",loaded),("state_path",path),
                    ("marker_states_loaded",count)});
        }
        public void PortalStateSaved(float now,int count)
        {if(!DiagnosticsEnabled||!_budget.Reserve(now,"portal_state_saved"))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Save,"Saved portal publication state.",new(string,object)[]{
                    ("marker_states",count)});
        }
        public void UnsupportedResources(IReadOnlyList<string>names)
        {
            // The warning lists every excluded prefab name in one comma-separated line.
            if(names.Count==0)return;
            DiagnosticLog.Write(_logger,"SharedMap",
                $"Excluded {names.Count} unavailable or incompatible resource prefabs ({string.Join(", ",names)}); other resources remain eligible. Review the supported environment.",LogLevel.Warning);
        }
        public void ResourceResults(int added,int retired)
        {
            // Silent only when both counts are zero. Either count alone still produces the line.
            if(added==0&&retired==0)return;
            DiagnosticLog.Write(_logger,"SharedMap",
                $"Recorded {added} resource discoveries and {retired} confirmed resource removals.",LogLevel.Info);
        }
        public void ResourceCatalog(float now,int deposits,int markers,bool retrospective)
        {
            if(!DiagnosticsEnabled||!_budget.Reserve(now,"resource_catalog"))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                CoreLogTopics.Scope,
                "Observed resource discovery and publication scope this pass.",new(string,object)[]{
                    ("discovery_records",deposits),("resource_markers_last_preparation",markers),
                    ("discover_previously_explored",retrospective),
                    ("pin_type",3),("client_read_confirmed",false)});
        }
        public void ResourcePublished(MapMarker? previous,MapMarker actual,MapMarker published,int slot)
        {
            // Unlike PortalPublished, no change reason or distance is derived. The verbose record
            // adds only the confirmation flag.
            if(!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,"resource_publications",6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Resources,$"Selected publication of resource marker {published.Name}.",
                new(string,object)[]{("marker_id",actual.Identity),
                    ("old_name",previous?.Name),("new_name",published.Name),("slot",slot),
                    ("actual_x_m",actual.X),("actual_z_m",actual.Z),("published_x_m",published.X),
                    ("published_z_m",published.Z)});
            if(VerboseEnabled&&DiagnosticLog.DebugAvailable(_logger,"SharedMap",true))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Resources,$"Resource marker evidence for {published.Name}.",
                new(string,object)[]{("client_read_confirmed",false)});
        }
        public void ResourceStateOpened(bool discoveriesLoaded,bool publicationsLoaded,int count)
        {if(!DiagnosticsEnabled)return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Save,"Selected resource storage.",new(string,object)[]{
                    ("loaded_discoveries",discoveriesLoaded),
                    ("loaded_publications",publicationsLoaded),
                    ("discovery_records",count)});
        }
        public void ResourceStateSaved(float now,int count)
        {if(!DiagnosticsEnabled||!_budget.Reserve(now,"resource_state_saved"))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Save,"Saved resource state.",new(string,object)[]{
                    ("discovery_records",count)});
        }
        public void UnsupportedDungeons(IReadOnlyList<string>names)
        {
            if(names.Count==0)return;
            DiagnosticLog.Write(_logger,"SharedMap",
                $"Excluded {names.Count} incompatible dungeon prefabs ({string.Join(", ",names)}); other supported dungeons remain eligible. Review the supported environment.",LogLevel.Warning);
        }
        public void DungeonResults(int added)
        {if(added==0)return;
            DiagnosticLog.Write(_logger,"SharedMap",
                $"Recorded {added} dungeon entrance discoveries.",LogLevel.Info);
        }
        public void DungeonReady(int prefabs,int gateways,int discoveries,float radius,float interval,bool retrospective,
            bool allowWrites)
        {
            // Logs the discovery setup as received, including the radius, interval and
            // player-write switch, under the dungeons topic.
            if(!DiagnosticsEnabled)return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Dungeons,"Prepared dungeon discovery metadata.",new(string,object)[]{
                    ("supported_location_prefabs",prefabs),
                    ("validated_exterior_gateways",gateways),
                    ("discovery_records",discoveries),
                    ("radius_m",radius),("sample_interval_s",interval),
                    ("discover_previously_explored",retrospective),
                    ("allow_player_map_writes",allowWrites),
                    ("pin_type",2)});
        }
        public void DungeonDiscovered(MapMarker marker,string prefab,UnityEngine.Vector3 root,UnityEngine.Vector3?player,float radius)
        {
            // Each discovery competes for the shared "dungeon_discoveries" slots.
            if(!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,"dungeon_discoveries",6,true))return;
            // The distance is horizontal and measured from the marker, not the location root. For
            // example, a marker at (5,_,5) and a player at (2,_,1) give 5. It is null without a
            // player sample.
            double? distance=player is{} p?Math.Sqrt(Math.Pow((double)marker.X-p.x,2)+Math.Pow((double)marker.Z-p.z,2)):null;
            // A null player also selects the persisted-exploration source label instead of the
            // player-sample label.
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Dungeons,"Discovered an exterior dungeon entrance.",new(string,object)[]{
                    ("marker_id",marker.Identity),
                    ("name",marker.Name),
                    ("location_prefab",prefab),
                    ("discovery_source",player==null?"persisted_community_exploration":"usable_player_sample"),
                    ("x_m",marker.X),("y_m",marker.Y),("z_m",marker.Z),
                    ("location_root_x_m",root.x)});
            if(VerboseEnabled&&DiagnosticLog.DebugAvailable(_logger,"SharedMap",true))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Dungeons,$"Dungeon entrance evidence for {marker.Name}.",
                new(string,object)[]{("location_root_y_m",root.y),("location_root_z_m",root.z),
                    ("sample_player_x_m",player?.x),("sample_player_y_m",player?.y),
                    ("sample_player_z_m",player?.z),("sample_distance_m",distance),
                    ("radius_m",radius),("pin_type",2),("client_read_confirmed",false)});
        }
        /// <summary>
        /// Starts at -1 so any non-negative first count differs. _lastDungeonRetrospective starts
        /// null for the same reason.
        /// </summary>
        int _lastDungeonCount=-1;
        bool? _lastDungeonRetrospective;
        public void DungeonCatalog(float now,int count,int pending,bool retrospective)
        {
            // A call with the same count and flag as the last logged one is skipped.
            if(!DiagnosticsEnabled||(count==_lastDungeonCount&&
                _lastDungeonRetrospective==retrospective)||
                !_budget.Reserve(now,"dungeon_catalog"))return;
            // The remembered pair changes only after the budget grants a slot, so a change the
            // budget refused is offered again on the next call.
            _lastDungeonCount=count;_lastDungeonRetrospective=retrospective;
 if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                CoreLogTopics.Scope,
                "Observed a changed dungeon discovery scope.",new(string,object)[]{
                    ("discovery_records",count),("pending_encounters",pending),
                    ("discover_previously_explored",retrospective),
                    ("pin_type",2),("client_read_confirmed",false)});        }
        public void DungeonStateOpened(bool loaded,int count)
        {
            if(!DiagnosticsEnabled)return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Save,"Selected dungeon storage.",new(string,object)[]{
                    ("loaded_discoveries",loaded),
                    ("discovery_records",count)});
        }
        public void DungeonStateSaved(float now,int count)
        {
            if(!DiagnosticsEnabled||!_budget.Reserve(now,"dungeon_state_saved"))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Save,"Saved dungeon discoveries.",new(string,object)[]{
                    ("discovery_records",count)});
        }
        public void PlayerWritesRejected(int count)
        {
            if(count==0||!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,"player_writes_rejected",6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Tables,"Rejected table map-field changes under the player-write policy.",
                new(string,object)[]{("rejected_fields",count),("allow_player_map_writes",false),
                    ("writer_confirmed",false),("client_read_confirmed",false)});
        }
        /// <summary>
        /// Last (total, picked, reason) logged per gateway identity, compared ordinally by
        /// NewResult to skip repeats.
        /// </summary>
        readonly Dictionary<string,(int Total,int Picked,string)> _dungeonLoot=new(StringComparer.Ordinal);
        /// <summary>
        /// Last (bytes, rooms, valid, reason) logged per gateway, used the same way for layout
        /// records.
        /// </summary>
        readonly Dictionary<string,(int Bytes,int Rooms,bool Valid,string Reason)> _dungeonLayouts=new(StringComparer.Ordinal);
        /// <summary>
        /// Returns false when the key already holds an equal value. Otherwise it stores the value
        /// and returns true, so the caller logs only results that changed.
        /// </summary>
        static bool NewResult<T>(Dictionary<string,T>seen,string key,T value)
        {
            if(seen.TryGetValue(key,out var previous)&&EqualityComparer<T>.Default.Equals(previous,value))return false;
            // At 8192 entries a new key clears the whole dictionary rather than evicting one
            // entry. Afterwards every key reports its next result as new.
            if(seen.Count>=8192&&!seen.ContainsKey(key))seen.Clear();
            // The value is stored before the caller's budget check, so a result the budget refuses
            // is not offered again until it changes.
            seen[key]=value;return true;
        }
        /// <summary>
        /// With a label "L" for prefab "P" this returns "L (P)". An unlabelled prefab is returned
        /// as is.
        /// </summary>
        static string Dungeon(string location)=>SharedMapDungeonPrefab.Labels.TryGetValue(location,out var label)
            ?label+" ("+location+")":location;
        public void DungeonLoot(float now,string identity,string location,UnityEngine.Vector3 position,int total,int picked,bool changed,string reason)
        {
            // NewResult runs only after DiagnosticsEnabled passes, so nothing is remembered while
            // diagnostics are off.
            if(!DiagnosticsEnabled||!NewResult(_dungeonLoot,identity,(total,picked,reason))||!_budget.Reserve(now,"dungeon_loot",6,true))return;
            // A negative picked count is treated as unknown, and both picked_pickups and
            // remaining_percent are then logged as null.
            bool known=picked>=0;
            // remaining_percent rounds up: total 3 and picked 1 give ceil(66.7)=67. A total of 0
            // reports 0 instead of dividing by zero.
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",SharedMapLogTopics.Dungeons,
                Dungeon(location)+" pickups: "+reason.Replace('_',' ')+".",new LogField[]{
                ("location",location),("gateway",identity),("pos",position),
                DiagnosticLog.FieldAlways("total_pickups",total),
                ("picked_pickups",known?DiagnosticLog.Kept(picked):null),
                ("remaining_percent",known?DiagnosticLog.Kept(total==0?0:(int)Math.Ceiling(100.0*(total-picked)/total)):null),
                DiagnosticLog.FieldAlways("changed",changed),("reason",reason)});
        }
        public void DungeonVisited(float now,string location,long peer,int gateways)
        {
            // DungeonVisited and DungeonPriorVisit reserve the same "dungeon_visit" key and so
            // draw on one shared allowance.
            if(!DiagnosticsEnabled||!_budget.Reserve(now,"dungeon_visit",6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Dungeons,"Observed an interior dungeon visit.",
                new(string,object)[]{("location",location),("peer_id",peer),("visited_gateways",gateways),
                    ("evidence","unique_saved_location_zone")});
        }
        public void DungeonPriorVisit(float now,string gateway,int total,int picked)
        {
            if(!DiagnosticsEnabled||!_budget.Reserve(now,"dungeon_visit",6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Dungeons,"Inferred a prior dungeon visit from saved pickup evidence.",
                new(string,object)[]{("gateway",gateway),("total_pickups",total),
                    ("picked_pickups",picked),("evidence","matched_saved_pickup_flags")});
        }
        public void DungeonLayout(float now,string gateway,string location,UnityEngine.Vector3 position,int bytes,
            int rooms,bool valid,string reason)
        {
            // Repeats are judged per gateway on all four values, so a new reason alone is enough
            // to log again.
            if(!DiagnosticsEnabled||!NewResult(_dungeonLayouts,gateway,(bytes,rooms,valid,reason))||!_budget.Reserve(now,"dungeon_layout",6,true))return;
            // expected_layout_bytes is 4 plus 28 per room, computed in long so a large room count
            // cannot overflow int. For example, 3 rooms expect 88 bytes, shown beside the actual
            // layout_bytes.
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Dungeons,Dungeon(location)+" layout "+(valid?"is ready":"was rejected")+" — "+reason.Replace('_',' ')+".",
                new LogField[]{("location",location),("gateway",gateway),("pos",position),
                DiagnosticLog.FieldAlways("layout_bytes",bytes),
                DiagnosticLog.FieldAlways("room_count",rooms),
                ("expected_layout_bytes",4L+rooms*28L),
                DiagnosticLog.FieldAlways("layout_valid",valid),("reason",reason)});
        }
        public void DungeonLootResults(int count)
        {if(count>0)DiagnosticLog.Write(_logger,"SharedMap",
                $"Updated pickup progress for {count} dungeon markers.",LogLevel.Info);
        }
        public void PinStateChanged(string identity,MapPin pin,string reason)
        {
            string filter=_pinNameFilter();
            // The name filter is checked before DiagnosticsEnabled, so non-matching pins return
            // first.
            if(filter.Length>0&&!string.Equals(filter,pin.Name,StringComparison.Ordinal))return;
            // The reason string itself is the budget key, with no prefix, so each reason is
            // throttled on its own.
            if(!DiagnosticsEnabled||!_budget.Reserve(UnityEngine.Time.unscaledTime,reason,6,true))return;
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                SharedMapLogTopics.Tables,"Shared pin "+pin.Name+" changed — "+reason.Replace('_',' ')+".",
                new(string,object)[]{
                    ("identity",identity),("label",pin.Name),("owner",pin.Owner),
                    ("checked",pin.Checked),("x",pin.X),("y",pin.Y),("z",pin.Z),("reason",reason)});
        }
        public void CheckmarksAccepted(int count)
        {
            // Like the other result summaries, written only for a positive count and without the
            // diagnostics gate.
            if(count>0)DiagnosticLog.Write(_logger,"SharedMap",
                $"Accepted {count} shared pin checkmark changes.",LogLevel.Info);
        }
        public void ProgressReady(bool loot,bool checks,bool uploads)
        {
            if(!DiagnosticsEnabled)return;
            // Logged under the config topic, recording the three progress and upload switches as
            // passed in.
            if(DiagnosticLog.DebugAvailable(_logger,"SharedMap"))DiagnosticLog.Write(_logger,"SharedMap",
                CoreLogTopics.Config,"Loaded dungeon progress and shared checkmark policy.",
                new(string,object)[]{("dungeon_loot_progress",loot),("share_pin_checkmarks",checks),
                    ("allow_player_map_writes",uploads)});
        }
    }
}
