/*
 * Stateless decision functions and limits for WeatherGuard: reuse of cached scene data, whether
 * weather damage is suppressed, parsing of the prefab exclusion list, eligibility of a piece,
 * routing of RPCs aimed at protected pieces, and the revision numbers needed to take ownership
 * back. Each result depends only on the arguments given.
 */
using System;
using System.Collections.Generic;
using HeimKit.Features.WeatherGuard.Models;

namespace HeimKit.Features.WeatherGuard;

public static class WeatherGuardRules
{
    public const int MaximumRegions = 8;
    public const int MaximumObjects = 32768;
    public const int MaximumProtected = 8192;

    /// <summary>
    /// Every condition must hold. For example, with elapsedFrames 3 and reuseFrames 3 the list is
    /// rebuilt, because the test is strictly less than. The distance tuples compare X, Z and Active
    /// member by member.
    /// </summary>
    internal static bool CanReuseSceneList(
        bool enabled,
        bool stale,
        int elapsedFrames,
        int reuseFrames,
        bool worldReady,
        bool indexed,
        bool sameSelection,
        long builtRevision,
        long revision,
        (int X, int Z, bool Active) builtDistance,
        (int X, int Z, bool Active) distance,
        int builtZones,
        int zones) => enabled && !stale && elapsedFrames < reuseFrames &&
        worldReady && indexed && sameSelection && builtRevision == revision &&
        builtDistance == distance && builtZones == zones;

    internal static bool SameSceneZone(Vector2s current,
        Vector2s saved) => current == saved;

    /// <summary>
    /// Reuse needs a valid record, the same ZDOID and the object still in range.
    /// </summary>
    internal static bool CanReuseSceneRecord(bool valid,
        global::ZDOID current, global::ZDOID saved,
        bool inRange) => valid && current == saved && inRange;

    /// <summary>
    /// &amp;&amp; binds tighter than ||. When weather applies and both protections are on, the
    /// result is always true. Otherwise at least one condition must be present and every present
    /// one must be protected. For example, rainWet and underwater with only rain protected gives
    /// false.
    /// </summary>
    public static bool SuppressWeatherDamage(bool nativeWeather,
        bool protectRain, bool protectUnderwater, bool rainWet, bool underwater)
    {
        return nativeWeather && (protectRain && protectUnderwater ||
            (rainWet || underwater) && (!rainWet || protectRain) &&
            (!underwater || protectUnderwater));
    }

    /// <summary>Parses an exact comma-separated denylist without resolving or guessing prefab names.</summary>
    public static HashSet<string> ParseExcludedPrefabs(string? value, out int rejected)
    {
        // Ordinal comparison, so "Wall" and "wall" are different entries.
        HashSet<string> result = new(StringComparer.Ordinal);
        rejected = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return result;
        }

        // "Wood_Wall, bad-name,,Wood_Wall" yields {Wood_Wall} with rejected 2: the hyphenated item
        // and the empty one. A repeated valid name is not counted as rejected.
        foreach (string item in value.Split(','))
        {
            string prefab = item.Trim();
            bool valid = prefab.Length > 0;
            foreach (char character in prefab)
            {
                if (character is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_'))
                {
                    valid = false;
                }
            }
            // At 1024 distinct names, new names are rejected but names already present still pass.
            if (!valid || result.Count >= 1024 && !result.Contains(prefab))
            {
                rejected++;
                continue;
            }

            result.Add(prefab);
        }
        return result;
    }

    /// <summary>Converts an accepted outward reason into an explicit policy reason; rejections remain unchanged.</summary>
    public static string SelectionReason(string nativeReason, string prefab,
        HashSet<string> excluded, bool rain, bool underwater)
    {
        // Only "eligible" and "world-created" can be rewritten. A prefab on the exclusion list
        // wins over disabled weather protection.
        if (nativeReason is not ("eligible" or "world-created"))
        {
            return nativeReason;
        }
        if (excluded.Contains(prefab))
        {
            return "excluded_prefab";
        }
        if (!rain && !underwater)
        {
            return "weather_protection_disabled";
        }
        return nativeReason;
    }

    public static bool Eligible(long creator, bool persistent, bool staticPiece, bool hasWeatherWear, float health, bool buildingCategory, bool container)
    {
        // False for creator 0, since that yields "world-created".
        return Exclusion(creator, persistent, staticPiece, hasWeatherWear, health, buildingCategory, container) == "eligible";
    }

    public static string Exclusion(long creator, bool persistent, bool staticPiece, bool hasWeatherWear, float health, bool buildingCategory, bool container)
    {
        // The first failing check wins, in the order shown. "world-created" is returned only after
        // every other check passes.
        if (container)
        {
            return "container";
        }
        if (!buildingCategory)
        {
            return "non-building category";
        }
        if (!persistent)
        {
            return "nonpersistent";
        }
        if (!staticPiece)
        {
            return "moving piece";
        }
        if (!hasWeatherWear)
        {
            return "weather immune";
        }
        if (health <= 0f || float.IsNaN(health) || float.IsInfinity(health))
        {
            return "dead/invalid health";
        }
        if (creator == 0)
        {
            return "world-created";
        }
        return "eligible";
    }

    public static bool MayAcquire(bool instanceLoaded, bool terrainReady,
        bool surroundingObjectsReady, bool withinCapacity)
    {
        return instanceLoaded && terrainReady && surroundingObjectsReady &&
            withinCapacity;
    }

    public static bool RequiresContext(int colliders, bool supports, bool shield) => colliders != 0 || supports || shield;

    /// <summary>Applies Unity's single-layer collider-query mask; layers beyond this provider's mask are excluded.</summary>
    public static bool ColliderUsesContextMask(int layer, int mask) => mask == 0 || layer < 0 || layer > 31 || (mask & (1 << layer)) != 0;

    public static Routing Route(int method, long target, long server)
    {
        // These three RPCs are always dropped for protected pieces.
        if (method == "RPC_HealthChanged".GetStableHashCode() ||
            method == "RPC_SetSnow".GetStableHashCode() ||
            method == "RPC_CreateFragments".GetStableHashCode())
        {
            return Routing.Drop;
        }
        // A target of 0 or the server is forwarded unchanged. Any other peer is retargeted to the
        // server by Routed.
        if (target == 0 || target == server)
        {
            return Routing.Forward;
        }
        return Routing.Server;
    }

    /// <summary>
    /// The server must claim revisions above the client's. With serverData 10 and clientData 12 the
    /// result is 13; with serverOwner 5 and clientOwner 3 it is 5.
    /// </summary>
    public static (uint Data, ushort Owner) ReassertRevisions(
        uint serverData, ushort serverOwner, uint clientData, ushort clientOwner)
    {
        // Throws when the client is at or ahead of the server and already at the maximum, because
        // adding one would wrap.
        if (clientData >= serverData && clientData == uint.MaxValue ||
            clientOwner >= serverOwner && clientOwner == ushort.MaxValue)
        {
            throw new InvalidOperationException("Client revision overflow prevents authoritative handover.");
        }
        return (clientData >= serverData ? clientData + 1 : serverData,
            clientOwner >= serverOwner ? (ushort)(clientOwner + 1) : serverOwner);
    }
}
