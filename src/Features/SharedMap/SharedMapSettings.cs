/*
 * Binds the SharedMap options to a BepInEx ConfigFile and exposes each one as a get-only
 * ConfigEntry, so callers read the live Value rather than a copied setting. All entries are
 * created in the constructor under the "SharedMap" section. Float and int entries carry
 * AcceptableValueRange limits, while the boolean and string entries do not.
 * StructureMarkersEnabled and StructurePublicationFilter both combine the five structure toggles.
 * The debug entries are bound last because the DebugLoggingPolicy is resolved from them.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.SharedMap {
    /// <summary>
    /// Each property is assigned exactly once in the constructor and has no setter, so the entry
    /// objects never change; only their Value does.
    /// </summary>
    public sealed class SharedMapSettings {
        /// <summary>
        /// Master switch, default true; nothing in this class reads it, so what turning it off
        /// means is decided by the code that consults it.
        /// </summary>
        public ConfigEntry<bool> Enabled { get; }
        /// <summary>
        /// Reads the five structure toggles once, at call time, and returns a predicate over marker
        /// labels. The predicate keeps those captured values, so a toggle change only affects
        /// filters obtained after the change.
        /// </summary>
        internal System.Func<string, bool> StructurePublicationFilter() {
            bool guardTowers = DvergrGuardTowerMarkerSync.Value;
            bool lighthouses = DvergrLighthouseMarkerSync.Value;
            bool excavations = DvergrExcavationMarkerSync.Value;
            bool villages = FulingVillageMarkerSync.Value;
            bool other = OtherStructureMarkerSync.Value;
            // The four named labels map straight to their own toggle by exact, case-sensitive
            // match. Any other label passes only when OtherStructureMarkerSync was on and
            // SharedMapLandmarkPrefab.AdditionalStructureLabel accepts it. With
            // FulingVillageMarkerSync off and OtherStructureMarkerSync on, "Fuling Village" yields
            // false and never reaches the fallback arm.
            return label => label switch {
                "Dvergr Guard Tower" => guardTowers,
                "Dvergr Lighthouse" => lighthouses,
                "Dvergr Excavation" => excavations,
                "Fuling Village" => villages,
                _ => other && SharedMapLandmarkPrefab.AdditionalStructureLabel(label)
            };
        }
        public ConfigEntry<bool> DebugMode { get; }
        public ConfigEntry<string> PinDebugNameFilter { get; }
        public ConfigEntry<bool> PortalMarkerSync { get; }
        public ConfigEntry<float> PortalClusterDistanceMeters { get; }
        public ConfigEntry<bool> ResourceMarkerSync { get; }
        public ConfigEntry<bool> ResourceDiscoverPreviouslyExplored { get; }
        public ConfigEntry<float> ResourceClusterDistanceMeters { get; }
        public ConfigEntry<float> ResourceMarkerHideDistanceMeters { get; }
        public ConfigEntry<float> SilverDiscoveryRadiusMeters { get; }
        public ConfigEntry<bool> ResourceRemoveDepleted { get; }
        public ConfigEntry<bool> DungeonMarkerSync { get; }
        public ConfigEntry<bool> DungeonDiscoverPreviouslyExplored { get; }
        public ConfigEntry<bool> AllowPlayerMapWrites { get; }
        public ConfigEntry<bool> SharePinCheckmarks { get; }
        public ConfigEntry<bool> DungeonLootProgress { get; }
        public ConfigEntry<bool> RunestoneMarkerSync { get; }
        public ConfigEntry<bool> SpawnerMarkerSync { get; }
        public ConfigEntry<bool> DvergrGuardTowerMarkerSync { get; }
        public ConfigEntry<bool> DvergrLighthouseMarkerSync { get; }
        public ConfigEntry<bool> DvergrExcavationMarkerSync { get; }
        public ConfigEntry<bool> FulingVillageMarkerSync { get; }
        public ConfigEntry<bool> OtherStructureMarkerSync { get; }
        /// <summary>
        /// Read live on every access. When it is false, StructurePublicationFilter rejects every
        /// label, since each arm of its switch depends on one of these five toggles.
        /// </summary>
        internal bool StructureMarkersEnabled => DvergrGuardTowerMarkerSync.Value
            || DvergrLighthouseMarkerSync.Value || DvergrExcavationMarkerSync.Value
            || FulingVillageMarkerSync.Value || OtherStructureMarkerSync.Value;
        public ConfigEntry<float> TableIntervalSeconds { get; }
        public ConfigEntry<int> MaxTablesPerPass { get; }
        public ConfigEntry<float> SaveIntervalSeconds { get; }
        public ConfigEntry<bool> GlobalDebugMode { get; }
        /// <summary>
        /// Resolved once in the constructor and never re-resolved here, unlike the ConfigEntry
        /// properties whose Value can change later.
        /// </summary>
        public DebugLoggingPolicy DebugLogging { get; }
        /// <summary>
        /// Every get-only property is assigned here, so none is null once construction finishes.
        /// Binding order only matters for the debug entries at the end. The optional logger is only
        /// passed on to DebugLoggingResolver.
        /// </summary>
        public SharedMapSettings(ConfigFile config, ManualLogSource logger = null) {
            // Booleans use the plain-string description overload, which attaches no
            // acceptable-value constraint.
            Enabled = config.Bind(
                "SharedMap",
                "Enabled",
                true,
                "Persist community exploration and normalize vanilla table map data, excluding shared death pins. Optionally add player-built portals, outdoor resource deposits and supported dungeon entrances. File edits require a restart. HeimKit Settings applies changes live.");
            PortalMarkerSync = config.Bind(
                "SharedMap",
                "PortalMarkerSync",
                true,
                "Automatically maintain named player-built portal markers in explored terrain. Replace all portal-icon pins from server portal records, blocking stale names and positions. Renamed markers use small persistent offsets to encourage replacement on Read Map; client replacement is not guaranteed. Player hammer pins are preserved. Other icons are preserved except matching portal labels within three metres of a generated marker. Disabling removes generated portal pins while preserving player-owned pins. File edits require a restart. HeimKit Settings applies changes live.");
            // The ConfigDescription overload is used wherever a range is needed. BepInEx clamps
            // out-of-range values to the AcceptableValueRange bounds, so a file value of 150 reads
            // back as 100 and a negative one as 0.
            PortalClusterDistanceMeters = config.Bind(
                "SharedMap",
                "PortalClusterDistanceMeters",
                60f,
                new ConfigDescription(
                    "Group portals within this horizontal distance of a group's first portal into one Multi Portals marker at their centre. Zero shows separate portal markers. Restart after edits.",
                    new AcceptableValueRange<float>(0f, 100f)));
            ResourceMarkerSync = config.Bind(
                "SharedMap",
                "ResourceMarkerSync",
                true,
                "Record outdoor Copper, Tin, Silver, Obsidian, static Flametal deposits, sinking Flametal pillars, Black Marble skull/rib remains with (ST) for observed Soft Tissue and discovered Ancient Roots with sap-reserve percentages and share dot markers through Read Map. Excludes scraps, dungeons, creatures and ordinary stone. Independent of PortalMarkerSync. File edits require a restart. HeimKit Settings applies changes live.");
            ResourceDiscoverPreviouslyExplored = config.Bind(
                "SharedMap",
                "ResourceDiscoverPreviouslyExplored",
                false,
                "Also discover remaining eligible deposits in previously community-explored terrain without a player revisit. False collects only within current player exploration range. Silver always requires mining discovery evidence. Previously recorded discoveries persist either way. File edits require a restart. HeimKit Settings applies changes live.");
            ResourceClusterDistanceMeters = config.Bind(
                "SharedMap",
                "ResourceClusterDistanceMeters",
                30f,
                new ConfigDescription(
                    "Group same-type discoveries within this horizontal distance of a fixed first discovery. Tin groups show remaining discovered node counts; zero disables grouping. Restart after edits.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Zero lies inside the range for the cluster and hide distances; the range only bounds
            // the number, and the meaning of zero is up to the code that reads it.
            ResourceMarkerHideDistanceMeters = config.Bind(
                "SharedMap",
                "ResourceMarkerHideDistanceMeters",
                10f,
                new ConfigDescription(
                    "Hide generated resource markers at or within this horizontal distance of published portal, dungeon, runestone, physical-spawner or structure markers. Compare final publication positions; discoveries and depletion tracking are retained. Personal pins and resource-to-resource grouping are unchanged. Zero disables hiding. Restart after edits.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Unlike the other distance entries, this range starts at 1 rather than 0, so a file
            // value of 0 is clamped to a one-metre radius.
            SilverDiscoveryRadiusMeters = config.Bind(
                "SharedMap",
                "SilverDiscoveryRadiusMeters",
                10f,
                new ConfigDescription(
                    "Reveal only the nearest undiscovered Silver vein within this horizontal distance of an observed player pickaxe impact. A direct pickaxe hit always selects the struck eligible Silver vein. Old explored terrain cannot bypass mining discovery. Restart after edits.",
                    new AcceptableValueRange<float>(1f, 30f)));
            ResourceRemoveDepleted = config.Bind(
                "SharedMap",
                "ResourceRemoveDepleted",
                true,
                "Remove resource nodes only after confirmed terminal destruction or complete depleted health. Missing/unloaded records never establish depletion. False retains historical nodes in markers. File edits require a restart. HeimKit Settings applies changes live.");
            DungeonMarkerSync = config.Bind(
                "SharedMap",
                "DungeonMarkerSync",
                true,
                "Record supported dungeon exterior entrances within native player exploration range and share labeled hammer markers through Read Map. Publish one dungeon anchor within ten horizontal metres and clean nearby uploaded dungeon-labeled hammer copies. Retain independent saved discoveries. Independent of portal and resource markers. Disabling retains discoveries and removes generated dungeon pins during normalization. File edits require a restart. HeimKit Settings applies changes live.");
            DungeonLootProgress = config.Bind(
                "SharedMap",
                "DungeonLootProgress",
                true,
                "Show remaining permanent-pickup percentages after observed entry or verified already-picked items. Supported empty inventories show 0%. Visits persist across restarts. File edits require a restart. HeimKit Settings applies changes live.");
            // Defaults to false, like the two DiscoverPreviouslyExplored entries and DebugMode;
            // every other boolean bound directly in this file defaults to true. Its relation to
            // AllowPlayerMapWrites is not expressed here, since both are independent entries.
            SharePinCheckmarks = config.Bind(
                "SharedMap",
                "SharePinCheckmarks",
                false,
                "Share player X checkmarks through accepted Write Map uploads and Read Map. Requires AllowPlayerMapWrites. False leaves player checkmarks personal. Manual checkmarks do not change dungeon pickup percentages. File edits require a restart. HeimKit Settings applies changes live.");
            DungeonDiscoverPreviouslyExplored = config.Bind(
                "SharedMap",
                "DungeonDiscoverPreviouslyExplored",
                false,
                "Also discover supported placed dungeon entrances in previously community-explored terrain without a revisit. Never reveals entrances in unexplored terrain or generates locations. Existing discoveries persist either way. File edits require a restart. HeimKit Settings applies changes live.");
            AllowPlayerMapWrites = config.Bind(
                "SharedMap",
                "AllowPlayerMapWrites",
                true,
                "Accept player cartography uploads, including exploration and ordinary pins. False rejects incoming map-field changes before importing terrain, retaining server data and Read Map. Vanilla clients still show Write Map and may report success locally. Existing table data and first-run import are retained. File edits require a restart. HeimKit Settings applies changes live.");
            RunestoneMarkerSync = config.Bind(
                "SharedMap",
                "RunestoneMarkerSync",
                true,
                "Record validated placed lore runestones within native exploration range or saved community exploration and share dot markers. Disabling removes generated table pins and retains discovery history. Independent of other marker switches. File edits require a restart. HeimKit Settings applies changes live.");
            SpawnerMarkerSync = config.Bind(
                "SharedMap",
                "SpawnerMarkerSync",
                true,
                "Record visible, player-destructible persistent recurring spawner objects within native exploration range or saved community exploration and share dot markers. Hide confirmed destroyed sources. Excludes invisible spawn points, one-shot sources and unassociated interiors. Independent of other marker switches. File edits require a restart. HeimKit Settings applies changes live.");
            // This and the next four toggles are the inputs read by StructurePublicationFilter and
            // StructureMarkersEnabled. Their binding order differs from the declaration order,
            // which has no effect because each property is assigned independently.
            FulingVillageMarkerSync = config.Bind(
                "SharedMap",
                "FulingVillageMarkerSync",
                true,
                "Share discovered Fuling villages as house pins. File edits require a restart. HeimKit Settings applies changes live.");
            OtherStructureMarkerSync = config.Bind(
                "SharedMap",
                "OtherStructureMarkerSync",
                true,
                "Share discovered Draugr villages, Black Forest towers, Swamp ruins, Mountain cabins, Charred Fortresses and Deep North villages. File edits require a restart. HeimKit Settings applies changes live.");
            DvergrGuardTowerMarkerSync = config.Bind(
                "SharedMap",
                "DvergrGuardTowerMarkerSync",
                true,
                "Record placed Dvergr guard towers, occupied or ruined, within native exploration range or saved community exploration and share labeled house markers. Disabling removes generated table pins and retains discovery history. Independent of other marker switches. File edits require a restart. HeimKit Settings applies changes live.");
            DvergrLighthouseMarkerSync = config.Bind(
                "SharedMap",
                "DvergrLighthouseMarkerSync",
                true,
                "Record placed Dvergr lighthouses, occupied or ruined, within native exploration range or saved community exploration and share labeled house markers. Disabling removes generated table pins and retains discovery history. Independent of other marker switches. File edits require a restart. HeimKit Settings applies changes live.");
            DvergrExcavationMarkerSync = config.Bind(
                "SharedMap",
                "DvergrExcavationMarkerSync",
                true,
                "Record placed Dvergr excavations, occupied or ruined, within native exploration range or saved community exploration and share labeled house markers. Disabling removes generated table pins and retains discovery history. Independent of other marker switches. File edits require a restart. HeimKit Settings applies changes live.");
            // The three scheduling entries have positive lower bounds of 2 seconds, 1 table and 10
            // seconds. After clamping, a zero or negative file value therefore can never yield a
            // zero interval or an empty pass.
            TableIntervalSeconds = config.Bind(
                "SharedMap",
                "TableIntervalSeconds",
                10f,
                new ConfigDescription(
                    "Seconds between nearby table reconciliation passes.",
                    new AcceptableValueRange<float>(2f, 120f)));
            // The default of 1 is also the lowest accepted value; at most 8 tables are allowed.
            MaxTablesPerPass = config.Bind(
                "SharedMap",
                "MaxTablesPerPass",
                1,
                new ConfigDescription(
                    "Maximum table payloads per first-run import tick, periodic reconciliation pass or requested pin-administration tick; incoming writes and new tables are handled at their native event.",
                    new AcceptableValueRange<int>(1, 8)));
            SaveIntervalSeconds = config.Bind(
                "SharedMap",
                "SaveIntervalSeconds",
                60f,
                new ConfigDescription(
                    "Seconds between dirty community-map saves; lifecycle transitions flush without waiting.",
                    new AcceptableValueRange<float>(10f, 600f)));
            // Uses the plain-string overload, so no range or list constraint applies and any text
            // is kept as entered.
            PinDebugNameFilter = config.Bind("SharedMap", "PinDebugNameFilter", "",
                "Limit per-pin Debug detail to this exact case-sensitive label, or leave empty to sample all labels. Summary counts cover all labels. Requires effective Debug logging; does not affect pins or normal output. Restart after edits.");
            // The global debug entry comes from DiagnosticsSettings.Bind on the same ConfigFile
            // instead of a direct Bind call here.
            GlobalDebugMode = DiagnosticsSettings.Bind(config);
            DebugMode = config.Bind(
                "SharedMap", "DebugMode", false,
                "Enable this module's diagnostics even when global DebugMode is off. The hidden suppression override still applies. Restart after edits.");
            // Must stay after both debug binds. Resolve receives GlobalDebugMode and DebugMode,
            // which would still be null if this line ran earlier.
            DebugLogging = DebugLoggingResolver.Resolve(config, "SharedMap", GlobalDebugMode, logger, DebugMode);
        }
    }
}
