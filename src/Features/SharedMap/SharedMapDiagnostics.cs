/*
 * Turns SharedMap events into log entries: a few plain summaries and warnings are written
 * unconditionally, and detailed debug and verbose entries are written only when diagnostics are
 * on. Most debug methods pass two gates: DiagnosticsEnabled, then a reservation from the inherited
 * _budget under a per-event key. Each write is also guarded by DiagnosticLog.DebugAvailable, and
 * the verbose overload adds VerboseEnabled. A few methods keep state between calls to drop
 * repeats: the last dungeon catalog and cleanup values, a rotating portal sample cursor, and
 * capped dictionaries of the last loot and layout result per gateway. The pin-change path decodes
 * two table payloads, compares them, and reports each added, removed and updated pin through a
 * name filter.
 */
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Features.SharedMap.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace HeimKit.Features.SharedMap
{
    /// <summary>
    /// Holds the SharedMap logger and per-feature repeat state; everything else comes from
    /// FeatureDiagnostics, including _budget, DiagnosticsEnabled and VerboseEnabled.
    /// </summary>
    internal sealed class SharedMapDiagnostics : FeatureDiagnostics
    {
        private readonly ManualLogSource _logger;
        private readonly DebugLoggingPolicy _policy;
        /// <summary>
        /// Index into the marker list of the next portal to sample. It persists across
        /// PortalCatalog calls, so successive passes rotate through the whole list instead of
        /// always showing the first few.
        /// </summary>
        private int _portalSampleCursor;
        /// <summary>
        /// Returns the pin name to restrict pin detail entries to. It is read on every call, so a
        /// changed filter takes effect at once. A non-empty value passes only pins whose Name
        /// matches it exactly (ordinal).
        /// </summary>
        private readonly Func<string> _pinNameFilter;
        /// <summary>
        /// Last retrospective flag logged by DungeonCatalog. It starts null, so the lifted !=
        /// comparison differs from any bool on the first call.
        /// </summary>
        private bool? _lastDungeonRetrospective;
        /// <summary>
        /// Last (sources, pins) pair seen by DungeonPinCleanup. It starts null, so the first pair
        /// always counts as new.
        /// </summary>
        private (int, int)? _lastDungeonCleanup;
        /// <summary>
        /// Starts at -1 so that the first catalog count, which is zero or more, always differs and
        /// is logged.
        /// </summary>
        private int _lastDungeonCount = -1;
        /// <summary>
        /// Last (total, picked, reason) per gateway identity, used by NewResult so that unchanged
        /// loot results are not logged again.
        /// </summary>
        private readonly Dictionary<string, (int, int, string)> _dungeonLoot = new(StringComparer.Ordinal);
        /// <summary>
        /// Last (bytes, rooms, valid, reason) per gateway, used the same way for layout results.
        /// </summary>
        private readonly Dictionary<string, (int, int, bool, string)> _dungeonLayouts = new(StringComparer.Ordinal);

        public SharedMapDiagnostics(ManualLogSource logger, DebugLoggingPolicy policy, Func<string> pinNameFilter = null)
        {
            _logger = logger;
            _policy = policy;
            // A lambda is passed rather than the current value, so the base class reads
            // policy.Enabled each time it invokes it.
            ConfigureDiagnostics(() => policy.Enabled, logger, "SharedMap");
            // Without a caller filter, the delegate returns an empty string, and the Length checks
            // in PinDetail and PinStateChanged then let every pin through.
            _pinNameFilter = pinNameFilter ?? (() => "");
        }
        public void StoreOpened(bool loaded, long world, string path, int pixels)
        {
            // This summary is written whether or not diagnostics are enabled; only the storage
            // detail below is gated.
            DiagnosticLog.Write(_logger, "SharedMap", loaded
                ? $"Loaded existing community map with {pixels} explored pixels; first-run table import skipped."
                : "No saved community map found; starting first-run cartography table import before player capture.");
            if (!DiagnosticsEnabled) return;
            if (!DiagnosticLog.DebugAvailable(_logger, "SharedMap")) return;
            // This entry carries the world id and file path, so it is kept out of the
            // unconditional summary above.
            DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Save, "Selected community map storage.",
                new (string, object)[] { ("world_uid", world), ("map_path", path), ("loaded_existing", loaded), ("explored_pixels_loaded", pixels) }, LogLevel.Debug);
        }

        public void LandmarkResults(int runestones, int spawners, int retired, int structures)
        {
            // Runestones and spawners share one line, which appears when either count is positive;
            // each other line appears only when its own count is above zero.
            if (runestones + spawners > 0) DiagnosticLog.Write(_logger, "SharedMap", $"Discovered {runestones} runestones and {spawners} recurring spawner sources.");
            if (structures > 0) DiagnosticLog.Write(_logger, "SharedMap", $"Discovered {structures} structures.");
            if (retired > 0) DiagnosticLog.Write(_logger, "SharedMap", $"Recorded confirmed destruction of {retired} discovered spawner sources.");
        }

        public void DungeonPinCleanup(int sources, int pins)
        {
            // A repeated identical pair returns at once. The stored pair is updated before the
            // enabled and budget checks, so a pair first seen while logging was off or over budget
            // is not logged later until a different pair arrives.
            var current = (sources, pins);
            if (_lastDungeonCleanup == current) return;
            _lastDungeonCleanup = current;
            // A (0, 0) pair is recorded but never logged, since it means nothing was suppressed or
            // obsolete.
            if (sources + pins == 0 || !DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "dungeon_pin_cleanup", 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Dungeons,
                    "Prepared cleanup of obsolete dungeon publications.", new (string, object)[] { ("nearby_sources_suppressed", sources), ("obsolete_uploaded_pins", pins), ("duplicate_distance_m", SharedMapDungeonPins.DuplicateDistanceMeters), ("client_read_confirmed", false) }, LogLevel.Debug);
        }

        public void LandmarkCatalog(int runestones, int spawners, int structures, IReadOnlyList<string> unavailable, bool runestonesEnabled, bool spawnersEnabled, SharedMapSettings settings, int spawnerCandidates, string spawnerRejections)
        {
            // Both warnings are written even with diagnostics off. The spawner warning fires only
            // when spawner markers are enabled and the catalog registered none.
            if (unavailable.Count > 0) DiagnosticLog.Write(_logger, "SharedMap", $"Skipped {unavailable.Count} incompatible runestone prefabs; review the supported game metadata.", LogLevel.Warning);
            if (spawnersEnabled && spawners == 0) DiagnosticLog.Write(_logger, "SharedMap", "Spawner markers are enabled, but no compatible physical spawner types were registered; new spawner discovery is unavailable. Enable SharedMap.DebugMode for catalog rejection details.", LogLevel.Warning);
            if (!DiagnosticsEnabled) return;
            // The audit entry lists every marker-sync setting next to the counts, so one line
            // shows which landmark kinds were active during the audit.
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Landmarks, "Completed the landmark prefab audit.", new (string, object)[] { ("runestone_families", runestones), ("spawner_families", spawners), ("structure_locations", structures),
                    ("fuling_village_marker_sync", settings.FulingVillageMarkerSync.Value), ("other_structure_marker_sync", settings.OtherStructureMarkerSync.Value),
                    ("dvergr_guard_tower_marker_sync", settings.DvergrGuardTowerMarkerSync.Value), ("dvergr_lighthouse_marker_sync", settings.DvergrLighthouseMarkerSync.Value),
                    ("dvergr_excavation_marker_sync", settings.DvergrExcavationMarkerSync.Value), ("runestone_marker_sync", runestonesEnabled), ("spawner_marker_sync", spawnersEnabled),
                    ("spawner_candidates", spawnerCandidates), ("spawner_rejections", spawnerRejections),
                    ("interior_sources", "omitted_without_verified_layout_and_gateway"), ("pin_type", 3) }, LogLevel.Debug);
        }

        public void LandmarkEvidence(string identity, UnityEngine.Vector3 point, string reason, UnityEngine.Vector3? player = null, float? radius = null)
        {
            // The budget key includes the reason, so each reason is rate-limited separately:
            // reason "x_y" reserves under "landmark_x_y" and appears as "x y" in the message.
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "landmark_" + reason, 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Landmarks, "Landmark source " + identity + ": " + reason.Replace('_', ' ') + ".",
                    new (string, object)[] { ("source_id", identity), ("x_m", point.x), ("y_m", point.y), ("z_m", point.z), ("reason", reason), ("sample_x_m", player?.x), ("sample_z_m", player?.z), ("radius_m", radius) }, LogLevel.Debug);
            // The verbose entry adds the horizontal distance from the sample point, using only x
            // and z. A point at (10, _, 0) and a player at (13, _, 4) give sqrt(9 + 16) = 5. It is
            // null when no player sample was given.
            if (VerboseEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap", true))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Landmarks, "Landmark evidence for source " + identity + ".", new (string, object)[] { ("distance_m", player is null ? (double?)null : Math.Sqrt(Math.Pow(point.x - player.Value.x, 2) + Math.Pow(point.z - player.Value.z, 2))), ("client_read_confirmed", false) }, LogLevel.Debug, true);
        }
        public void Bootstrapped(int tables, int imported, int invalid, int pixels)
        {
            // The import summary is unconditional. The warning follows only when some table
            // payloads were invalid, and states that those tables were left unchanged.
            DiagnosticLog.Write(_logger, "SharedMap", $"Initialized community map from {imported} of {tables} existing cartography tables; saved {pixels} explored pixels.");
            if (invalid > 0) DiagnosticLog.Write(_logger, "SharedMap", $"First-run import skipped {invalid} invalid table map payloads; existing tables were preserved. Review their data and supported environment.", LogLevel.Warning);
        }
        public void Changed(int count, int removedDeaths)
        {
            // A pass that changed no tables writes nothing, even when deaths were removed.
            if (count == 0) return;
            // Table and pin nouns are singular only for exactly 1, so 0 reads "tables" and "pins".
            DiagnosticLog.Write(_logger, "SharedMap", $"Updated shared map data for {count} cartography {(count == 1 ? "table" : "tables")}; removed {removedDeaths} shared death {(removedDeaths == 1 ? "pin" : "pins")}.");
        }
        public void InvalidTables(float now, int count, bool incoming)
        {
            // Incoming rejections and local invalid tables reserve under different keys, so one
            // kind cannot use up the budget of the other. A zero count returns before any
            // reservation.
            if (count == 0 || !_budget.Reserve(now, incoming ? "rejected_incoming" : "invalid_tables", 1, false)) return;
            DiagnosticLog.Write(_logger, "SharedMap", incoming
                ? $"Rejected {count} invalid incoming table map {(count == 1 ? "field" : "fields")}; prior data was retained. Review the table data and supported environment."
                : $"Skipped {count} unsupported or invalid cartography {(count == 1 ? "table" : "tables")}; existing data was preserved. Review the table data and supported game environment.", LogLevel.Warning);
        }
        /// <summary>
        /// Takes the time from the caller instead of reading Time.unscaledTime, and the scheduler
        /// supplies it. The debug part describes exploration geometry and table queuing; the
        /// verbose part adds portal and pixel counters.
        /// </summary>
        public void Report(float now, SharedMapExploration exploration, int players, int tables, int prepared, bool markerSync, int portalCount, long playerPixels, long tablePixels)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "summary", 1, false)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", CoreLogTopics.Scope, "Observed community exploration and table scheduling in the last minute.",
                    new (string, object)[] { ("radius_m", exploration.Radius), ("pixel_size_m", exploration.PixelSize), ("grid_size", exploration.Size), ("sample_interval_s", exploration.Interval),
                    ("explored_pixels", exploration.ExploredPixels), ("usable_players", players),
                    ("table_candidates", tables), ("tables_queued", prepared) }, LogLevel.Debug);
            // The verbose overload passes true to both DebugAvailable and Write, which marks the
            // entry as verbose-level for the shared log helpers.
            if (VerboseEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap", true))
                DiagnosticLog.Write(_logger, "SharedMap", CoreLogTopics.Scope, "Exploration and portal marker evidence for the last minute.",
                    new (string, object)[] { ("portal_marker_sync", markerSync),
                    ("eligible_portal_markers", portalCount), ("player_pixels_added_controller", playerPixels), ("table_pixels_added_controller", tablePixels) }, LogLevel.Debug, true);
        }
        public void Saved(float now, int pixels)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "saved", 1, false)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Save, "Saved community terrain.", new (string, object)[] { ("explored_pixels", pixels) }, LogLevel.Debug);
        }

        public void PortalCatalog(int registered, int eligible, IReadOnlyList<MapMarker> markers, float clusterDistance)
        {
            // One reservation covers both the catalog summary and the sample loop below. When it
            // is refused, neither is written and the cursor does not move.
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "portal_catalog", 1, false)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", CoreLogTopics.Scope, "Reconciled the portal catalog this pass.", new (string, object)[] { ("registered_portals", registered),
                    ("eligible_explored_portals", eligible), ("excluded_portals", registered - eligible), ("grouped_markers", markers.Count), ("cluster_distance_m", clusterDistance),
                    ("eligibility_source", "persisted_community_exploration"), ("pin_type", 6), ("pin_type_name", "Icon4") }, LogLevel.Debug);
            // Logs up to six markers per pass, wrapping around the list. With 10 markers and the
            // cursor at 8, it reads indexes 8, 9, 0, 1, 2, 3 and leaves the cursor at 4. An empty
            // list skips the loop, so the modulo never divides by zero.
            for (int i = 0; i < Math.Min(6, markers.Count); i++)
            {
                // The cursor is reduced before each read because the list may have shrunk since
                // the last pass. The cursor advances even when DebugAvailable is false.
                _portalSampleCursor %= markers.Count;
                MapMarker marker = markers[_portalSampleCursor++];
                if (DiagnosticLog.DebugAvailable(_logger, "SharedMap")) DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Portals, "Observed a rotating portal publication sample.",
                    new (string, object)[] { ("marker_id", marker.Identity), ("name", marker.Name),
                    ("published_x_m", marker.X), ("published_z_m", marker.Z), ("pin_type", 6), ("client_read_confirmed", false) }, LogLevel.Debug);
            }
        }

        public void PortalRemoved(string identity, string name)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "portal_removals", 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Portals, "Removed a portal marker from publication state.", new (string, object)[] { ("marker_id", identity), ("old_name", name),
                    ("reason", "no_longer_eligible_or_regrouped"), ("client_read_confirmed", false) }, LogLevel.Debug);
        }

        public void PortalPinConflict(string name, int type, long owner, float x, float z, bool removed)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "portal_pin_conflicts", 6)) return;
            // The message depends on removed: true means the table pin matching a portal was
            // deleted, false means a player's pin was kept that has the same label as a generated
            // portal marker.
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Portals, removed ? "Removed obsolete table pin matching a portal" : "Preserved table pin shares a generated portal label",
                    new (string, object)[] { ("name", name), ("preserved_pin_type", type), ("owner_id", owner), ("x_m", x), ("z_m", z), ("generated_pin_type", 6), ("removed_from_table", removed), ("client_read_confirmed", false) }, LogLevel.Debug);
        }

        public void PortalPublished(MapMarker previous, MapMarker actual, MapMarker published, int slot)
        {
            if (!DiagnosticsEnabled) return;
            float now = UnityEngine.Time.unscaledTime;
            if (!_budget.Reserve(now, "portal_publications", 6)) return;
            // Offsets from the previous position to the published one, widened to double before
            // subtracting. They stay 0 for a new marker and are used only for the verbose
            // distance.
            double dx = previous is null ? 0 : (double)published.X - previous.X, dz = previous is null ? 0 : (double)published.Z - previous.Z;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Portals, "Selected publication of portal marker " + published.Name + ".",
                    new (string, object)[] { ("marker_id", actual.Identity), ("reason", previous is null ? "new_marker" : previous.Name != actual.Name ? "label_changed" : "position_changed"),
                    ("old_name", previous?.Name), ("new_name", published.Name), ("slot", slot),
                    ("actual_x_m", actual.X), ("actual_z_m", actual.Z), ("published_x_m", published.X) }, LogLevel.Debug);
            // The verbose entry adds the horizontal move. Previous (0, 0) and published (3, 4)
            // give previous_distance_m = 5; it is null for new markers.
            if (VerboseEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap", true))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Portals, "Portal marker evidence for " + published.Name + ".", new (string, object)[] { ("published_z_m", published.Z),
                    ("previous_x_m", previous?.X), ("previous_z_m", previous?.Z),
                    ("previous_distance_m", previous is null ? (double?)null : Math.Sqrt(dx * dx + dz * dz)), ("client_read_confirmed", false) }, LogLevel.Debug, true);
        }

        /// <summary>
        /// Matches the enabled and debug gates PinChanges checks after defer, so callers can skip
        /// gathering before/after payloads that would only be discarded.
        /// </summary>
        internal bool WantsPinChanges => DiagnosticsEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap");

        /// <summary>
        /// Compares the pin lists of two payloads for one table and logs a summary plus one detail
        /// per changed pin. When alreadyValidated is true, the validated tables are decoded instead
        /// of the raw bytes, which then serve only for the equality check and the measured size.
        /// </summary>
        public void PinChanges(int size, ZDOID table, uint revision, byte[] before, byte[] after, string stage, long? sender = null, string senderName = "", SharedMapTableData.ValidatedTable validatedBefore = null, SharedMapTableData.ValidatedTable validatedAfter = null, bool alreadyValidated = false, bool defer = false)
        {
            // A deferred call returns before any gate, comparison or budget use.
            if (defer) return;
            // Identical payloads, as judged by SharedMapController.Equal, return before any budget
            // is reserved or any pin decoding is done.
            if (!DiagnosticsEnabled || !DiagnosticLog.DebugAvailable(_logger, "SharedMap") || SharedMapController.Equal(before, after)) return;
            float now = UnityEngine.Time.unscaledTime;
            try
            {
                if (!_budget.Reserve(now, "pin_comparisons", 6)) return;
                // Measures the comparison as a performance stage, sized by the combined byte
                // length with null arrays counting as 0. The using declaration ends the
                // measurement on any exit from the try block, including the early returns.
                using var stageScope = PerformanceStages.Measure("SharedMap", "pin_diagnostics", -1, (before is null ? 0 : before.Length) + (after is null ? 0 : after.Length));
                var changes = SharedMapPinChanges.Compare(alreadyValidated ? SharedMapTableData.ReadValidatedPins(size, validatedBefore) : SharedMapTableData.ReadPins(size, before),
                    alreadyValidated ? SharedMapTableData.ReadValidatedPins(size, validatedAfter) : SharedMapTableData.ReadPins(size, after));
                // Payloads that differ in bytes but decode to the same pins produce no entries.
                if (!changes.Any) return;
                // The summary budget is per stage, so a burst at one stage does not hide the
                // summary of another. Per-pin details below are reserved separately and still run
                // when this reservation fails.
                if (_budget.Reserve(now, "pin_summary_" + stage, 6))
                {
                    if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                        DiagnosticLog.Write(_logger, "SharedMap", CoreLogTopics.Scope, "Observed changes to the table pin list.", new (string, object)[] { ("table_id", table), ("data_revision", revision), ("stage", stage),
                            ("added_pins", changes.Added.Count), ("removed_pins", changes.Removed.Count), ("updated_pins", changes.Updated.Count),
                            ("sender_peer_id", sender), ("sender_character_name", CleanPinText(senderName)) }, LogLevel.Debug);
                    if (VerboseEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap", true))
                        DiagnosticLog.Write(_logger, "SharedMap", CoreLogTopics.Scope, $"Pin list evidence for table {table}.", new (string, object)[] { ("sender_role", sender.HasValue ? "replication_peer" : "unknown"), ("writer_confirmed", false),
                            ("omitted_debug", _budget.TakeOmitted()), ("client_read_confirmed", false) }, LogLevel.Debug, true);
                }
                // The filter is read once per comparison, so every pin in this batch is checked
                // against the same name.
                string nameFilter = _pinNameFilter();
                foreach (var p in changes.Removed)
                    PinDetail(now, table, revision, stage, "removed", p, null, sender, senderName, nameFilter);
                foreach (var p in changes.Added)
                    PinDetail(now, table, revision, stage, "added", p, null, sender, senderName, nameFilter);
                // Each updated entry is a pair; Item2 is reported as the current pin and Item1 as
                // the previous one that the verbose fields compare against.
                foreach (var p in changes.Updated)
                    PinDetail(now, table, revision, stage, "updated", p.Item2, p.Item1, sender, senderName, nameFilter);
            }
            catch (Exception e)
            {
                // Any failure while decoding or comparing is reported once under its own budget
                // key. The inner catch also swallows failures of that report, so the exception
                // does not reach the caller.
                try
                {
                    if (_budget.Reserve(now, "pin_comparison_unavailable", 1)) { if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                        DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Tables, "Could not compare table pins.", new (string, object)[] { ("table_id", table), ("stage", stage), ("error_type", e.GetType().FullName), ("removal_inferred", false) }, LogLevel.Debug);
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Every failure inside is swallowed, so asset preparation code can call this freely.
        /// wait_seconds uses FieldAlways and the other two fields use Field.
        /// </summary>
        internal void AssetPreparation(float now, string name, string outcome, float waitSeconds) { try { if (DiagnosticsEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap") && _budget.Reserve(now, "asset_preparation", 6))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Tables, "Prepared native metadata asset.",
                    new LogField[] { DiagnosticLog.Field("asset_name", name), DiagnosticLog.Field("outcome", outcome), DiagnosticLog.FieldAlways("wait_seconds", waitSeconds) }, LogLevel.Debug); } catch { } }
        /// <summary>
        /// Names the asset "room_" plus the hash, so hash 42 becomes "room_42", and reports it
        /// through AssetPreparation, which checks the gates and the budget again.
        /// </summary>
        internal void RoomPreparation(float now, int hash, string outcome, float waitSeconds) { if (DiagnosticsEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                AssetPreparation(now, "room_" + hash, outcome, waitSeconds); }
        /// <summary>
        /// Keeps at most the first 128 characters and replaces each control character with a space,
        /// so "a\nb" becomes "a b". The input must not be null, since Take would throw.
        /// </summary>
        private static string CleanPinText(string value) => new(value.Take(128).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        /// <summary>
        /// Writes one entry per changed pin. Entries are skipped when the name filter excludes the
        /// pin or when the budget for that stage, action and pin origin is used up.
        /// </summary>
        private void PinDetail(float now, ZDOID table, uint revision, string stage, string action, MapPin pin, MapPin previous, long? sender, string senderName, string filter)
        {
            // A non-empty filter passes only pins whose Name equals it exactly (ordinal,
            // case-sensitive).
            if (filter.Length > 0 && !string.Equals(pin.Name, filter, StringComparison.Ordinal)) return;
            // Pins whose owner the table data treats as managed count as generated; all others
            // count as player pins, which splits both the budget key and the pin_source field.
            bool generated = SharedMapTableData.ManagedOwner(pin.Owner);
            // The key joins stage, action and origin, so stage S with an added player pin reserves
            // "pin_S_added_player". A flood of generated pins therefore cannot use up the player
            // pin budget.
            if (!_budget.Reserve(now, "pin_" + stage + "_" + action + (generated ? "_generated" : "_player"), 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Tables, "Table pin " + pin.Name + " was " + action + ".", new (string, object)[] { ("table_id", table),
                    ("data_revision", revision), ("stage", stage), ("pin_name", CleanPinText(pin.Name)), ("pin_owner_id", pin.Owner),
                    ("pin_type", pin.Icon), ("x_m", pin.X), ("y_m", pin.Y) }, LogLevel.Debug);
            if (VerboseEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap", true))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Tables, $"Pin evidence for {pin.Name} on table {table}.", new (string, object)[] { ("z_m", pin.Z), ("checked", pin.Checked), ("author", CleanPinText(pin.Author)),
                    ("previous_checked", previous?.Checked), ("previous_author", previous == null ? null : CleanPinText(previous.Author)), ("sender_peer_id", sender), ("sender_character_name", CleanPinText(senderName)),
                    ("sender_role", sender.HasValue ? "replication_peer" : "unknown"), ("writer_confirmed", false),
                    ("pin_source", generated ? "generated" : "player"), ("client_read_confirmed", false) }, LogLevel.Debug, true);
        }

        public void TableChanged(float now, ZDOID table, uint? revision, string reason)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "table_fields", 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Tables, "Observed a changed table map field on the server.", new (string, object)[] { ("table_id", table),
                    ("data_revision", revision), ("reason", reason), ("client_read_confirmed", false), ("omitted_debug", _budget.TakeOmitted()) }, LogLevel.Debug);
        }

        public void PortalStateOpened(bool loaded, string path, int count)
        {
            // Opening events are not budgeted; the two gates alone decide whether they are logged.
            if (!DiagnosticsEnabled) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Save, "Selected portal publication state.", new (string, object)[] { ("loaded_existing", loaded), ("state_path", path), ("marker_states_loaded", count) }, LogLevel.Debug);
        }

        public void PortalStateSaved(float now, int count)
        {
            // Save confirmations pass false as the final Reserve argument, like the other
            // summary-style entries in this class.
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "portal_state_saved", 1, false)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Save, "Saved portal publication state.", new (string, object)[] { ("marker_states", count) }, LogLevel.Debug);
        }
        public void UnsupportedResources(IReadOnlyList<string> names)
        {
            // The warning names every excluded prefab in one comma-separated list and is written
            // even with diagnostics off.
            if (names.Count > 0) DiagnosticLog.Write(_logger, "SharedMap", $"Excluded {names.Count} unavailable or incompatible resource prefabs ({string.Join(", ", names)}); other resources remain eligible. Review the supported environment.", LogLevel.Warning);
        }

        public void ResourceResults(int added, int retired)
        {
            // Written when either count is non-zero, so a pass with removals but no discoveries
            // still reports.
            if (added != 0 || retired != 0) DiagnosticLog.Write(_logger, "SharedMap", $"Recorded {added} resource discoveries and {retired} confirmed resource removals.");
        }

        public void ResourceCatalog(float now, int deposits, int markers, bool retrospective)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "resource_catalog", 1, false)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", CoreLogTopics.Scope, "Observed resource discovery and publication scope this pass.", new (string, object)[] { ("discovery_records", deposits),
                    ("resource_markers_last_preparation", markers), ("discover_previously_explored", retrospective), ("pin_type", 3), ("client_read_confirmed", false) }, LogLevel.Debug);
        }

        public void TissueAssociation(int tissue, int? skull, string reason)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "tissue_association", 6)) return;
            // Unlike most debug entries here, this one writes right after the budget check without
            // a DebugAvailable gate. The same holds for the pillar, fracture and refresh entries
            // below.
            DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Resources, "Checked Soft Tissue placement.",
                new (string, object)[] { ("deposit_id", tissue), ("skull_id", skull), ("reason", reason) }, LogLevel.Debug);
        }

        public void PillarChange(ResourceDeposit deposit, ZDOID id, string reason)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "pillar_change", 6)) return;
            DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Resources, "Updated Flametal pillar marker.",
                new (string, object)[] { ("deposit_id", deposit.Identity), ("native_id", id), ("reason", reason), ("x_m", deposit.X), ("y_m", deposit.Y), ("z_m", deposit.Z) }, LogLevel.Debug);
        }

        public void TissueFracture(ZDOID record, int? discovery)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "tissue_fracture", 6)) return;
            DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Resources, "Observed intact tissue removal before mining handoff.",
                new (string, object)[] { ("native_id", record), ("deposit_id", discovery) }, LogLevel.Debug);
        }

        /// <summary>
        /// started must be a Stopwatch.GetTimestamp value taken when the refresh began; the elapsed
        /// time is measured to now.
        /// </summary>
        public void ResourceRefresh(long started, int deposits, int markers)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "resource_refresh", 1)) return;
            // Converts the tick difference to milliseconds. 5,000,000 ticks at a frequency of
            // 10,000,000 per second give 500 ms.
            double elapsed = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Resources, "Prepared resource markers.", new (string, object)[] { ("elapsed_ms", elapsed), ("discovery_records", deposits), ("markers", markers) }, LogLevel.Debug);
        }

        public void ResourcePublished(MapMarker previous, MapMarker actual, MapMarker published, int slot)
        {
            // Unlike PortalPublished, no reason or distance is derived; both positions are logged
            // together in the debug entry.
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "resource_publications", 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Resources, "Selected publication of resource marker " + published.Name + ".",
                    new (string, object)[] { ("marker_id", actual.Identity), ("old_name", previous?.Name), ("new_name", published.Name), ("slot", slot),
                    ("actual_x_m", actual.X), ("actual_z_m", actual.Z), ("published_x_m", published.X), ("published_z_m", published.Z) }, LogLevel.Debug);
            if (VerboseEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap", true))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Resources, "Resource marker evidence for " + published.Name + ".", new (string, object)[] { ("client_read_confirmed", false) }, LogLevel.Debug, true);
        }

        public void ResourceStateOpened(bool discoveriesLoaded, bool publicationsLoaded, int count)
        {
            if (!DiagnosticsEnabled) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Save, "Selected resource storage.", new (string, object)[] { ("loaded_discoveries", discoveriesLoaded),
                    ("loaded_publications", publicationsLoaded), ("discovery_records", count) }, LogLevel.Debug);
        }

        public void ResourceStateSaved(float now, int count)
        {
            // The debug gate sits inside the budget check, so a reservation is used even when
            // debug output is unavailable.
            if (DiagnosticsEnabled && _budget.Reserve(now, "resource_state_saved", 1, false)) { if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Save, "Saved resource state.", new (string, object)[] { ("discovery_records", count) }, LogLevel.Debug); }
        }
        public void UnsupportedDungeons(IReadOnlyList<string> names)
        {
            if (names.Count > 0) DiagnosticLog.Write(_logger, "SharedMap", $"Excluded {names.Count} incompatible dungeon prefabs ({string.Join(", ", names)}); other supported dungeons remain eligible. Review the supported environment.", LogLevel.Warning);
        }

        public void DungeonResults(int added)
        {
            // A negative count also passes this check, since only zero is skipped.
            if (added != 0) DiagnosticLog.Write(_logger, "SharedMap", $"Recorded {added} dungeon entrance discoveries.");
        }

        public void DungeonReady(int prefabs, int gateways, int discoveries, float radius, float interval, bool retrospective, bool allowWrites)
        {
            if (!DiagnosticsEnabled) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Dungeons, "Prepared dungeon discovery metadata.", new (string, object)[] { ("supported_location_prefabs", prefabs),
                    ("validated_exterior_gateways", gateways), ("discovery_records", discoveries), ("radius_m", radius), ("sample_interval_s", interval),
                    ("discover_previously_explored", retrospective), ("allow_player_map_writes", allowWrites), ("pin_type", 2) }, LogLevel.Debug);
        }

        public void DungeonDiscovered(MapMarker marker, string prefab, UnityEngine.Vector3 root, UnityEngine.Vector3? player, float radius)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, "dungeon_discoveries", 6)) return;
            // Horizontal distance from the published marker, not the location root, to the player
            // sample. It is null when the discovery came from saved exploration instead of a live
            // player.
            double? distance = player is null ? null : Math.Sqrt(Math.Pow((double)marker.X - player.Value.x, 2) + Math.Pow((double)marker.Z - player.Value.z, 2));
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Dungeons, "Discovered an exterior dungeon entrance.", new (string, object)[] { ("marker_id", marker.Identity), ("name", marker.Name), ("location_prefab", prefab),
                    ("discovery_source", player is null ? "persisted_community_exploration" : "usable_player_sample"),
                    ("x_m", marker.X), ("y_m", marker.Y), ("z_m", marker.Z), ("location_root_x_m", root.x) }, LogLevel.Debug);
            if (VerboseEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap", true))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Dungeons, "Dungeon entrance evidence for " + marker.Name + ".", new (string, object)[] { ("location_root_y_m", root.y),
                    ("location_root_z_m", root.z), ("sample_player_x_m", player?.x), ("sample_player_y_m", player?.y), ("sample_player_z_m", player?.z),
                    ("sample_distance_m", distance), ("radius_m", radius), ("pin_type", 2), ("client_read_confirmed", false) }, LogLevel.Debug, true);
        }
        public void DungeonCatalog(float now, int count, int pending, bool retrospective)
        {
            // Logs only when the count or the retrospective flag changed since the last logged
            // entry. The pending count alone does not trigger an entry.
            if (DiagnosticsEnabled && (count != _lastDungeonCount || retrospective != _lastDungeonRetrospective) && _budget.Reserve(now, "dungeon_catalog", 1, false))
            {
                // The last values are stored only after the budget granted a reservation, so a
                // refused change is tried again on the next call.
                _lastDungeonCount = count;
                _lastDungeonRetrospective = retrospective;
                if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                    DiagnosticLog.Write(_logger, "SharedMap", CoreLogTopics.Scope, "Observed a changed dungeon discovery scope.", new (string, object)[] { ("discovery_records", count), ("pending_encounters", pending),
                        ("discover_previously_explored", retrospective), ("pin_type", 2), ("client_read_confirmed", false) }, LogLevel.Debug);
            }
        }

        public void DungeonStateOpened(bool loaded, int count)
        {
            if (!DiagnosticsEnabled) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Save, "Selected dungeon storage.", new (string, object)[] { ("loaded_discoveries", loaded), ("discovery_records", count) }, LogLevel.Debug);
        }

        public void DungeonStateSaved(float now, int count)
        {
            if (DiagnosticsEnabled && _budget.Reserve(now, "dungeon_state_saved", 1, false)) { if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Save, "Saved dungeon discoveries.", new (string, object)[] { ("discovery_records", count) }, LogLevel.Debug); }
        }

        public void PlayerWritesRejected(int count)
        {
            // A zero count returns before any reservation. The allow_player_map_writes field below
            // is fixed to false because this path handles writes the policy refused.
            if (count != 0 && DiagnosticsEnabled && _budget.Reserve(UnityEngine.Time.unscaledTime, "player_writes_rejected", 6)) {
                if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                    DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Tables, "Rejected table map-field changes under the player-write policy.", new (string, object)[] { ("rejected_fields", count), ("allow_player_map_writes", false),
                        ("writer_confirmed", false), ("client_read_confirmed", false) }, LogLevel.Debug); }
        }
        /// <summary>
        /// Returns false when key already maps to an equal value. It records the value and returns
        /// true otherwise. When a new key would arrive with 8192 entries already stored, the whole
        /// dictionary is cleared first, so earlier keys can be logged once more.
        /// </summary>
        private static bool NewResult<T>(Dictionary<string, T> seen, string key, T value)
        {
            if (seen.TryGetValue(key, out var old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
            if (seen.Count >= 8192 && !seen.ContainsKey(key)) seen.Clear(); seen[key] = value; return true;
        }
        /// <summary>
        /// Prefixes a known label: label "L" for location "Y" gives "L (Y)". Unknown locations are
        /// returned unchanged.
        /// </summary>
        private static string Dungeon(string location) => SharedMapDungeonPrefab.Labels.TryGetValue(location, out var label) ? label + " (" + location + ")" : location;
        public void DungeonLoot(float now, string identity, string location, UnityEngine.Vector3 position, int total, int picked, bool changed, string reason)
        {
            // NewResult runs before the budget, so a result refused by the budget is still
            // recorded and is not logged again until total, picked or reason changes.
            if (!DiagnosticsEnabled || !NewResult(_dungeonLoot, identity, (total, picked, reason)) || !_budget.Reserve(now, "dungeon_loot", 6)) return;
            // A negative picked count marks progress as unknown; picked_pickups and
            // remaining_percent are then null.
            bool complete = picked >= 0;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Dungeons, Dungeon(location) + " pickups: " + reason.Replace('_', ' ') + ".",
                    new LogField[] { ("location", (object)location), ("gateway", (object)identity), ("pos", (object)position),
                    DiagnosticLog.FieldAlways("total_pickups", total), ("picked_pickups", complete ? DiagnosticLog.Kept(picked) : null),
                    ("remaining_percent", complete ? DiagnosticLog.Kept(total == 0 ? 0 : (int)Math.Ceiling(100.0 * (total - picked) / total)) : null),
                    DiagnosticLog.FieldAlways("changed", changed), ("reason", (object)reason) }, LogLevel.Debug);
        }
        public void DungeonVisited(float now, string location, long peer, int gateways)
        {
            // Shares the "dungeon_visit" key with DungeonPriorVisit, so observed and inferred
            // visits draw on one budget.
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "dungeon_visit", 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Dungeons, "Observed an interior dungeon visit.", new (string, object)[] { ("location", location),
                    ("peer_id", peer), ("visited_gateways", gateways), ("evidence", "unique_saved_location_zone") }, LogLevel.Debug);
        }
        public void DungeonPriorVisit(float now, string gateway, int total, int picked)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "dungeon_visit", 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Dungeons, "Inferred a prior dungeon visit from saved pickup evidence.", new (string, object)[] { ("gateway", gateway), ("total_pickups", total),
                    ("picked_pickups", picked), ("evidence", "matched_saved_pickup_flags") }, LogLevel.Debug);
        }
        public void DungeonLayout(float now, string gateway, string location, UnityEngine.Vector3 position, int bytes, int rooms, bool valid, string reason)
        {
            // Deduplicated per gateway like DungeonLoot, with the same effect when the budget
            // refuses a new result.
            if (!DiagnosticsEnabled || !NewResult(_dungeonLayouts, gateway, (bytes, rooms, valid, reason)) || !_budget.Reserve(now, "dungeon_layout", 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Dungeons, Dungeon(location) + " layout " + (valid ? "is ready" : "was rejected") + " — " + reason.Replace('_', ' ') + ".", new LogField[] { ("location", (object)location), ("gateway", (object)gateway), ("pos", (object)position),
                    DiagnosticLog.FieldAlways("layout_bytes", bytes), DiagnosticLog.FieldAlways("room_count", rooms), ("expected_layout_bytes", (object)(4L + rooms * (long)SharedMapDungeonLayout.RoomBytes)),
                    DiagnosticLog.FieldAlways("layout_valid", valid), ("reason", (object)reason) }, LogLevel.Debug);
        }
        public void DungeonLootResults(int count)
        {
            if (count > 0) DiagnosticLog.Write(_logger, "SharedMap", $"Updated pickup progress for {count} dungeon markers.");
        }
        public void PinStateChanged(string identity, MapPin pin, string reason)
        {
            // The name filter is applied before the enabled check, in the reverse order from
            // PinDetail; the comparison is the same exact ordinal match.
            string filter = _pinNameFilter(); if (filter.Length > 0 && !string.Equals(filter, pin.Name, StringComparison.Ordinal)) return;
            // The reason itself is the budget key, with no prefix, so each reason is limited on
            // its own.
            if (!DiagnosticsEnabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, reason, 6)) return;
            if (DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Tables, "Shared pin " + pin.Name + " changed — " + reason.Replace('_', ' ') + ".",
                    new (string, object)[] { ("identity", identity), ("label", pin.Name), ("owner", pin.Owner), ("checked", pin.Checked), ("x", pin.X), ("y", pin.Y), ("z", pin.Z), ("reason", reason) }, LogLevel.Debug);
        }
        public void CheckmarksAccepted(int count)
        {
            if (count > 0) DiagnosticLog.Write(_logger, "SharedMap", $"Accepted {count} shared pin checkmark changes.");
        }
        public void ProgressReady(bool loot, bool checks, bool uploads)
        {
            // Configuration is logged without a budget, since it only records which progress and
            // checkmark options were loaded.
            if (DiagnosticsEnabled && DiagnosticLog.DebugAvailable(_logger, "SharedMap"))
                DiagnosticLog.Write(_logger, "SharedMap", CoreLogTopics.Config, "Loaded dungeon progress and shared checkmark policy.", new (string, object)[] { ("dungeon_loot_progress", loot), ("share_pin_checkmarks", checks), ("allow_player_map_writes", uploads) }, LogLevel.Debug);
        }
    }
}
