/*
 * Holds the plain decision rules behind weather protection, the feature's settings bound from the
 * BepInEx config file, and the collector of suppressed pieces for one wear sweep. The static rules
 * take simple values and return verdicts or reason strings, so they hold no state.
 * WeatherGuardWearPass gathers ids during a sweep and hands them out once, when the sweep ends or
 * fails, then resets itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Features.WeatherGuard.Models;

namespace HeimKit.Features.WeatherGuard;

public static class WeatherGuardRules
{
    public const int MaximumRegions = 8;
    public const int MaximumObjects = 32768;
    public const int MaximumProtected = 8192;

    /// <summary>
    /// With both protections on, any native weather is suppressed. Otherwise at least one of
    /// rainWet and underwater must hold, and each condition present must be protected. For example,
    /// protectRain only, with both conditions present, returns false.
    /// </summary>
    public static bool SuppressWeatherDamage(bool nativeWeather, bool protectRain, bool protectUnderwater,
                                             bool rainWet, bool underwater) =>
        nativeWeather && (protectRain && protectUnderwater ||
        (rainWet || underwater) && (!rainWet || protectRain) && (!underwater || protectUnderwater));

    /// <summary>
    /// Splits on commas, trims, and accepts only ASCII letters, digits and underscores, with at
    /// most 1024 distinct names. Empty entries count as rejected. For example, "Wood_wall,
    /// bad-name,,x" yields {Wood_wall, x} with rejected 2.
    /// </summary>
    public static HashSet<string> ParseExcludedPrefabs(string value, out int rejected)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        rejected = 0;
        if (string.IsNullOrWhiteSpace(value)) return result;
        foreach (string raw in value.Split(','))
        {
            string item = raw.Trim();
            bool valid = item.Length > 0 && item.All(c =>
                c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' ||
                c >= '0' && c <= '9' || c == '_');
            // Past the cap, a repeat of a name already stored is still accepted without counting
            // as rejected.
            if (!valid || result.Count >= 1024 && !result.Contains(item)) rejected++;
            else result.Add(item);
        }
        return result;
    }
    /// <summary>
    /// Native reasons other than "eligible" and "world-created" pass through. Next comes a prefab
    /// exclusion, then both protections off, and otherwise the native reason is kept, so an
    /// unexcluded world-created piece stays "world-created".
    /// </summary>
    public static string SelectionReason(string nativeReason, string prefab, HashSet<string> excluded,
                                         bool rain, bool underwater) =>
        nativeReason != "eligible" && nativeReason != "world-created" ? nativeReason :
        excluded.Contains(prefab) ? "excluded_prefab" :
        !rain && !underwater ? "weather_protection_disabled" : nativeReason;

    public static bool Eligible(long creator, bool persistent, bool staticPiece,
                                bool hasWeatherWear, float health, bool buildingCategory,
                                bool container) =>
        Exclusion(creator, persistent, staticPiece, hasWeatherWear, health,
                  buildingCategory, container) == "eligible";

    /// <summary>
    /// The first failing check wins, so a container that is also nonpersistent reports "container".
    /// The zero-creator check comes last, so "world-created" only appears when the piece qualifies
    /// in every other way.
    /// </summary>
    public static string Exclusion(long creator, bool persistent, bool staticPiece,
                                   bool hasWeatherWear, float health, bool buildingCategory,
                                   bool container)
    {
        if (container) return "container";
        if (!buildingCategory) return "non-building category";
        if (!persistent) return "nonpersistent";
        if (!staticPiece) return "moving piece";
        if (!hasWeatherWear) return "weather immune";
        if (health <= 0 || float.IsNaN(health) || float.IsInfinity(health))
            return "dead/invalid health";
        if (creator == 0) return "world-created";
        return "eligible";
    }

    public static bool MayAcquire(bool instanceLoaded, bool terrainReady,
                                  bool surroundingObjectsReady, bool withinCapacity) =>
        instanceLoaded && terrainReady && surroundingObjectsReady && withinCapacity;

    public static bool RequiresContext(int colliders, bool supports, bool shield) =>
        colliders != 0 || supports || shield;

    /// <summary>
    /// A zero mask or a layer outside 0..31 counts as a match. For example, layer 9 with mask 0x200
    /// returns true.
    /// </summary>
    public static bool ColliderUsesContextMask(int layer, int mask) =>
        mask == 0 || layer < 0 || layer > 31 || (mask & (1 << layer)) != 0;

    /// <summary>
    /// Health, snow and fragment RPCs are dropped. An untargeted RPC or one for the server is
    /// forwarded, and any other target is redirected: target 42 with server 1 gives Server.
    /// </summary>
    public static Routing Route(int method, long target, long server)
    {
        if (method == "RPC_HealthChanged".GetStableHashCode() ||
            method == "RPC_SetSnow".GetStableHashCode() ||
            method == "RPC_CreateFragments".GetStableHashCode()) return Routing.Drop;
        return target == 0 || target == server ? Routing.Forward : Routing.Server;
    }

    /// <summary>
    /// When the client's revision is at or ahead of the server's, it returns the client's plus one;
    /// otherwise it keeps the server's. For example, server 10 and client 12 give 13, and client 5
    /// gives 10. It throws when the increment would overflow.
    /// </summary>
    public static (uint Revision, ushort Owner) ReassertRevisions(
        uint serverData, ushort serverOwner, uint clientData, ushort clientOwner)
    {
        if (clientData >= serverData && clientData == uint.MaxValue ||
            clientOwner >= serverOwner && clientOwner == ushort.MaxValue)
            throw new InvalidOperationException("Client revision overflow prevents authoritative handover.");
        return (clientData >= serverData ? clientData + 1u : serverData,
                clientOwner >= serverOwner ? (ushort)(clientOwner + 1) : serverOwner);
    }
}

/// <summary>
/// Every entry is bound once in the constructor, and the descriptions tell users that edits need a
/// restart.
/// </summary>
public sealed class WeatherGuardSettings
{
    public BepInEx.Configuration.ConfigEntry<bool> Enabled { get; }
    public BepInEx.Configuration.ConfigEntry<bool> ProtectRain { get; }
    public BepInEx.Configuration.ConfigEntry<bool> ProtectUnderwater { get; }
    public BepInEx.Configuration.ConfigEntry<string> ExcludedPrefabs { get; }
    public BepInEx.Configuration.ConfigEntry<bool> DebugMode { get; }
    public BepInEx.Configuration.ConfigEntry<bool> GlobalDebugMode { get; }
    public HeimKit.Configuration.DebugLoggingPolicy DebugLogging { get; }
    public BepInEx.Configuration.ConfigEntry<DebugLogLevel> DebugLogLevel { get; }
    public BepInEx.Configuration.ConfigEntry<bool> LogWorldCreatedItems { get; }

    public WeatherGuardSettings(BepInEx.Configuration.ConfigFile config,
                                BepInEx.Logging.ManualLogSource logger = null)
    {
        Enabled = config.Bind("WeatherGuard", "Enabled", true,
            "Enable automatic rain/water-wear protection for player-built structures using server processing. Preserve creators. World-created repair claims are inactive. Restart after edits.");
        ProtectRain = config.Bind("WeatherGuard", "ProtectRain", true,
            "Prevent rain wear on eligible structures. Restart after edits.");
        ProtectUnderwater = config.Bind("WeatherGuard", "ProtectUnderwater", true,
            "Prevent underwater wetness wear on eligible structures. Restart after edits.");
        ExcludedPrefabs = config.Bind("WeatherGuard", "ExcludedPrefabs", "",
            "Comma-separated exact case-sensitive prefab identifiers to leave under native processing; no wildcards. Restart after edits.");
        GlobalDebugMode = HeimKit.Configuration.DiagnosticsSettings.Bind(config);
        DebugMode = config.Bind("WeatherGuard", "DebugMode", false,
            "Enable diagnostics for this feature even when global DebugMode is off. The hidden suppression override still takes precedence. Restart after edits.");
        // Per-feature debug logging is resolved from the global diagnostics flag together with
        // this feature's DebugMode.
        DebugLogging = HeimKit.Configuration.DebugLoggingResolver.Resolve(
            config, "WeatherGuard", GlobalDebugMode, logger, DebugMode);
        DebugLogLevel = config.Bind("WeatherGuard", "DebugLogLevel", Models.DebugLogLevel.Detailed,
            new BepInEx.Configuration.ConfigDescription(
                "DebugMode output: Medium reports the grouped prevention path; Detailed adds native-condition, " +
                "health-anomaly, loading, ownership and support evidence. Restart after edits.",
                new WeatherGuardDebugLogLevelValues()));
        LogWorldCreatedItems = config.Bind("WeatherGuard", "LogWorldCreatedItems", false,
            "Include otherwise qualifying world-created structures in debug logs. Logging only; these structures remain unprotected. Restart after edits.");
    }
}

/// <summary>
/// Deduplicates piece ids within one sweep and keeps the prefab of the first id only.
/// </summary>
public sealed class WeatherGuardWearPass
{
    readonly HashSet<ZDOID> _pieces = new HashSet<ZDOID>();
    ZDOID _firstId;
    string _firstPrefab;

    public void Record(ZDOID id, bool contributionSuppressed, bool nativeWearSucceeded,
                       string prefab = null)
    {
        if (contributionSuppressed && nativeWearSucceeded && _pieces.Add(id) && _pieces.Count == 1)
        {
            _firstId = id; _firstPrefab = prefab;
        }
    }
    /// <summary>
    /// A successful frame in the middle of a sweep keeps the collected pieces. A finished sweep
    /// confirms each one, passing a prefab only for the first. A failure discards them and returns
    /// 0.
    /// </summary>
    public int CompleteFrame(bool succeeded, bool sweepFinished, Action<ZDOID, string> confirmed)
    {
        if (succeeded && !sweepFinished) return 0;
        int count = succeeded ? _pieces.Count : 0;
        if (succeeded) foreach (var id in _pieces)
            confirmed(id, id == _firstId ? _firstPrefab : null);
        _pieces.Clear(); _firstId = ZDOID.None; _firstPrefab = null;
        return count;
    }
    public int Complete(bool succeeded) => Complete(succeeded, out _, out _);
    public int CompleteFrame(bool succeeded, bool sweepFinished, out string singleId,
                             out string singlePrefab)
    {
        if (!succeeded || sweepFinished)
            return Complete(succeeded, out singleId, out singlePrefab);
        singleId = singlePrefab = null;
        return 0;
    }
    /// <summary>
    /// singleId and singlePrefab are filled only when exactly one piece was collected; in every
    /// case the pass is cleared afterwards.
    /// </summary>
    public int Complete(bool succeeded, out string singleId, out string singlePrefab)
    {
        int count = succeeded ? _pieces.Count : 0;
        singleId = count == 1 ? _firstId.ToString() : null;
        singlePrefab = count == 1 ? _firstPrefab : null;
        _pieces.Clear(); _firstId = ZDOID.None; _firstPrefab = null;
        return count;
    }
}
